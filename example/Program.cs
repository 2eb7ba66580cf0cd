// Runs both reports as a calling program does: connection string, firm number, financial year (2026-2027),
// end date (2026-12-10), and optionally real family names separated by commas and a family ward code.
using System;
using System.Data;
using System.Globalization;

using Ldcommon;
using Oracle.ManagedDataAccess.Client;
using Realglobalreports;

// Needs at least the connection string, firm number, financial year and end date; with fewer it
// prints usage and exits with code 1.
if (args.Length < 4)
{
    Console.WriteLine("usage: Example <connection string> <firm number> <financial year> <end date> [real family names] [family ward]");
    return 1;
}

ldclasslibrary loLdcommon = new ldclasslibrary();
loLdcommon.gcFirmnumber = args[1];
loLdcommon.gcBranchid = "HO";
loLdcommon.gcFinancialyear = args[2];
// The date must be exactly yyyy-MM-dd, for example 2026-12-10; any other form, such as 10-12-2026,
// throws FormatException.
DateTime ldEnddate = DateTime.ParseExact(args[3], "yyyy-MM-dd", CultureInfo.InvariantCulture);
string lcRealfamilyfilter = args.Length > 4 ? args[4] : string.Empty;
// With no family names the clause prefix stays empty, so no family condition is added; otherwise
// the report gets the names together with this IN prefix.
string lcMainString = string.IsNullOrWhiteSpace(lcRealfamilyfilter) ? string.Empty : " AND REAL_FAMILY_NAME IN ";

using (Realglobaldetails loReport = new Realglobaldetails())
{
    loLdcommon.gcConn = new OracleConnection(args[0]);
    loLdcommon.gcConn.Open();
    // The values 1, false, 0, 1, empty exchange code and 1 match the test helper's defaults, which
    // cover all exchanges and products.
    Print(loReport.getRealfamilybalance(ldEnddate, 1, lcRealfamilyfilter, loLdcommon, false, 0, 1, string.Empty, 1, lcMainString), loLdcommon);

    // The tests show the balance report leaves gcConn null, so a fresh connection is made and
    // opened before the second report.
    loLdcommon.gcConn = new OracleConnection(args[0]);
    loLdcommon.gcConn.Open();
    Print(loReport.getRealfamilydetails(1, 0, loLdcommon, args.Length > 5 ? args[5] : string.Empty), loLdcommon);
}
return 0;

static void Print(DataTable toData, ldclasslibrary toLdcommon)
{
    // The error message comes first: a row count such as RecordCount: 4, or the failure text when
    // the report returns null.
    Console.WriteLine(toLdcommon.gcErrormessage);
    if (toData == null)
    {
        Console.WriteLine("The report returned null.");
        return;
    }
    foreach (DataRow loRow in toData.Rows)
    {
        Console.WriteLine(string.Join(" | ", loRow.ItemArray));
    }
}
