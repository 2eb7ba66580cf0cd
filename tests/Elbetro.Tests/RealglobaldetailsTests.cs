/*
 * Checks the two Realglobaldetails reports against a fixed dataset. Before each test the
 * constructor truncates the tables and reseeds them through Npgsql, because xUnit builds a new
 * instance for every test. Each report call gets its own session from Session, since the balance
 * report leaves gcConn null. The tests compare returned rows, gcErrormessage, the null result on
 * failure and the error log entry.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;

using Ldcommon;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using Realglobalreports;
using Xunit;

namespace Elbetro.Tests
{
    public class RealglobaldetailsTests
    {
        /// <summary>
        /// Points at a local database named backend, where every table truncated below must already
        /// exist.
        /// </summary>
        private const string gcConnectionstring = "Host=localhost;Username=postgres;Password=postgres;Database=backend";

        // Families: C1 Sharma (W1), C2 Anand (W2), C3 Anand but a margin account, C4 Gupta (W3).
        // Wrap ledger: C1 and C3 under 101 and broker ward W1 (family ward FW1, branch BR1), C2 under 102 and W2 (FW2, BR2).
        public RealglobaldetailsTests()
        {
            using (NpgsqlConnection loConn = new NpgsqlConnection(gcConnectionstring))
            {
                loConn.Open();
                // Runs as one batch. The UPDATE fills CLIENTMASTER columns the INSERT leaves out;
                // C2 goes under 102 and W2, every other client under 101 and W1. The branch key is
                // stored padded to 15 characters.
                new NpgsqlCommand(@"
                    TRUNCATE BROKERMASTER, USERS, SCRIPGROUP, OVERALLWRAPLEDGER, EXCHANGEMASTER, SUBCATEGORYMASTER, OTHER_INFO, CLIENTMASTER, DEALERACCOUNTING, DEALERFOACCOUNTING, DEALERCOACCOUNTING;
                    INSERT INTO EXCHANGEMASTER VALUES ('F1','NSE'), ('F1','FO'), ('F1','MCX');
                    INSERT INTO SUBCATEGORYMASTER VALUES (50,'I1');
                    INSERT INTO OTHER_INFO VALUES ('F1','W1','W','Sharma family'), ('F1','W2','W','Anand family'), ('F1','W3','W','Gupta family'),
                        ('F1','FW1','F','Ward one'), ('F1',RPAD('101',15),'B','Branch 101');
                    INSERT INTO CLIENTMASTER (FIRMNUMBER, CLIENTCODE, INTRODUCER_CODE, REAL_FAMILY_WARD, MARGIN_ACCOUNT)
                        VALUES ('F1','C1','I1','W1',0), ('F1','C2','I1','W2',0), ('F1','C3','I1','W2',1), ('F1','C4','I1','W3',0);
                    INSERT INTO DEALERACCOUNTING VALUES
                        (1,'A','2026-01-01','C1','NSE','EQ','INFY','2026-04-01','2026-04-30',10,20,30),
                        (2,'A','2026-01-01','C1','NSE','EQ','TCS','2026-12-11','2026-12-31',1,2,3),
                        (3,'X','2026-01-01','C2','NSE','EQ','TCS','2026-05-01','2026-05-31',1,2,3),
                        (4,'A','2026-01-01','C3','NSE','EQ','TCS','2026-05-01','2026-05-31',1,2,3),
                        (7,'A','2026-01-01','C4','NSE','EQ','ITC','2026-08-01','2026-08-31',4,5,6);
                    UPDATE CLIENTMASTER SET FIRM_NUMBER = 'F1', BROKER_TYPE = 'D', CLIENT_TYPE = 'D',
                        REPORT_UNDER = CASE CLIENTCODE WHEN 'C2' THEN 102 ELSE 101 END, BROKER_WARD = CASE CLIENTCODE WHEN 'C2' THEN 'W2' ELSE 'W1' END;
                    INSERT INTO BROKERMASTER VALUES ('F1','BR1',101,'W1','D','FW1'), ('F1','BR2',102,'W2','D','FW2');
                    INSERT INTO USERS VALUES ('U1','F1','BR1','FW1'), ('U2','F1','BR2','FW2');
                    INSERT INTO SCRIPGROUP VALUES ('F1','NSE','EQ','INFY','Infosys'), ('F1','NSE','EQ','TCS','Tata Consultancy');
                    INSERT INTO OVERALLWRAPLEDGER VALUES ('F1','C1','NSE','EQ','INFY',100,30), ('F1','C3','NSE','EQ','INFY',50,0), ('F1','C2','NSE','EQ','TCS',20,5);
                    INSERT INTO DEALERFOACCOUNTING VALUES (5,'A','2026-01-01','C2','FO','FUT','NIFTY','2026-06-01','2026-06-30',5,6,7);
                    INSERT INTO DEALERCOACCOUNTING VALUES (6,'A','2026-01-01','C2','MCX','COM','GOLD','2026-07-01','2026-07-31',8,9,10);", loConn).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Passing false leaves the connection closed, which the failure test needs.
        /// </summary>
        private static ldclasslibrary Session(bool tlOpen)
        {
            ldclasslibrary loLdcommon = new ldclasslibrary();
            loLdcommon.gcFirmnumber = "F1";
            loLdcommon.gcBranchid = "HO";
            loLdcommon.gcFinancialyear = "2026-2027";
            loLdcommon.gcConn = new OracleConnection(gcConnectionstring);
            if (tlOpen)
            {
                loLdcommon.gcConn.Open();
            }
            return loLdcommon;
        }

        private static DataTable Balance(ldclasslibrary toLdcommon, int tnEntireexchange, string tcExchangecode, int tnEntireproduct,
                                         string tcRealfamilyfilter, string tcMainString)
        {
            using (Realglobaldetails loReport = new Realglobaldetails())
            {
                // Every balance check uses 2026-12-10 as the end date. Seeded serial 2 starts on
                // 2026-12-11.
                return loReport.getRealfamilybalance(new DateTime(2026, 12, 10), 1, tcRealfamilyfilter, toLdcommon, false, 0,
                                                     tnEntireexchange, tcExchangecode, tnEntireproduct, tcMainString);
            }
        }

        private static string[] Column(DataTable toData, string tcColumn)
        {
            // Convert.ToString turns DBNull into an empty string, so null cells compare as "".
            return toData.Rows.Cast<DataRow>().Select(loRow => Convert.ToString(loRow[tcColumn])).ToArray();
        }

        [Fact]
        public void getRealfamilybalance_gives_the_valid_rows_of_all_three_tables_by_real_family()
        {
            ldclasslibrary loLdcommon = Session(true);
            DataTable loData = Balance(loLdcommon, 1, string.Empty, 1, string.Empty, string.Empty);

            // Client order is checked exactly as returned. The seeded rows left out are serial 2
            // (starts after the end date), serial 3 (status X) and serial 4 (margin account C3).
            Assert.Equal(new[] { "C2", "C2", "C4", "C1" }, Column(loData, "clientcode"));
            // Serials come from all three accounting tables, 1 and 7 from equity, 5 from FO and 6
            // from commodities, and are compared after a string sort.
            Assert.Equal(new[] { "1", "5", "6", "7" }, Column(loData, "serial_number").OrderBy(lcSerial => lcSerial));
            Assert.Equal("RecordCount: 4", loLdcommon.gcErrormessage);
            // The report leaves the session without a connection.
            Assert.Null(loLdcommon.gcConn);
        }

        [Fact]
        public void getRealfamilybalance_options_limit_exchanges_products_and_families()
        {
            // Exchange flag 0 with the list 'Z' returns only the FO row, serial 5.
            DataTable loData = Balance(Session(true), 0, "'Z'", 1, string.Empty, string.Empty);
            Assert.Equal(new[] { "5" }, Column(loData, "serial_number"));

            loData = Balance(Session(true), 1, string.Empty, 0, string.Empty, string.Empty);
            Assert.Equal(4, loData.Rows.Count);
            // With product flag 0, all four rows come back, with the cells at positions 4 and 5
            // empty or null.
            Assert.All(loData.Rows.Cast<DataRow>(), loRow => Assert.Equal(string.Empty, loRow[4].ToString() + loRow[5]));

            // Naming the Sharma and Anand families drops C4 of the Gupta family.
            loData = Balance(Session(true), 1, string.Empty, 1, "Sharma family, Anand family", " AND REAL_FAMILY_NAME IN ");
            Assert.Equal(new[] { "C2", "C2", "C1" }, Column(loData, "clientcode"));
        }

        [Fact]
        public void getRealfamilydetails_gives_the_ledger_values_of_family_wards_by_angle()
        {
            using (Realglobaldetails loReport = new Realglobaldetails())
            {
                ldclasslibrary loLdcommon = Session(true);
                DataTable loData = loReport.getRealfamilydetails(1, 0, loLdcommon, "FW1");
                Assert.Equal("RecordCount: 1", loLdcommon.gcErrormessage);
                // 120.00 matches 100 minus 30 plus 50 minus 0 from the INFY ledger rows of C1 and
                // C3, both under 101. Ward one and Branch 101 come from OTHER_INFO.
                Assert.Equal("Infosys U1 120.00 FW1 Branch 101 Ward one", string.Join(" ", loData.Rows[0].ItemArray));

                // For FW2, 15.00 matches C2's TCS row, 20 minus 5.
                loData = loReport.getRealfamilydetails(2, 0, Session(true), "FW2");
                Assert.Equal(new[] { "Tata Consultancy U2 15.00" }, loData.Rows.Cast<DataRow>().Select(loRow => string.Join(" ", loRow.ItemArray)));

                // A comma list of two wards returns both scrips.
                loData = loReport.getRealfamilydetails(3, 0, Session(true), "FW1, FW2");
                Assert.Equal(new[] { "Tata Consultancy", "Infosys" }, Column(loData, "scrip_desc"));
            }
        }

        [Fact]
        public void getRealfamilydetails_limits_a_branch_login_to_its_sub_branches_and_filter()
        {
            ldclasslibrary loLdcommon = Session(true);
            // A sub-branch login with sub-branch HO list BR1, BR2 and family-filter codes 101,
            // 103. Only 101 matches a seeded report-under, so C2's TCS row under 102 drops out.
            loLdcommon.gcBranchid = "S1";
            loLdcommon.gnSubho = 1;
            loLdcommon.gaSubbranchho = new[] { "BR1", "BR2" };
            loLdcommon.gnFamilyfilter = 1;
            loLdcommon.gaSubbranchcode = new[] { "101", "103" };
            using (Realglobaldetails loReport = new Realglobaldetails())
            {
                // The ward argument is empty here, so only the branch settings limit the rows.
                Assert.Equal(new[] { "Infosys" }, Column(loReport.getRealfamilydetails(3, 0, loLdcommon, string.Empty), "scrip_desc"));
            }
        }

        [Fact]
        public void reports_return_null_with_the_error_when_the_connection_or_the_query_fails()
        {
            ldclasslibrary loLdcommon = Session(false);
            using (Realglobaldetails loReport = new Realglobaldetails())
            {
                // With an unopened connection the report returns null instead of throwing.
                Assert.Null(loReport.getRealfamilydetails(1, 0, loLdcommon, "W1"));
            }
            Assert.Equal("System could not open connection with server.", loLdcommon.gcErrormessage);

            string lcErrorlog = Path.Combine(AppContext.BaseDirectory, "Errorlog.txt");
            // The log size is taken first, so only text appended by this call is searched below.
            long lnLogsize = File.Exists(lcErrorlog) ? new FileInfo(lcErrorlog).Length : 0;
            loLdcommon = Session(true);
            // An extra condition naming an unknown column makes the query fail; the report returns
            // null, stores the database error text and logs an entry naming
            // getRealfamilybalance_rpt.
            Assert.Null(Balance(loLdcommon, 1, string.Empty, 1, string.Empty, " AND NO_SUCH_COLUMN = 1"));
            Assert.StartsWith("ERROR:", loLdcommon.gcErrormessage);
            Assert.Contains("getRealfamilybalance_rpt", File.ReadAllText(lcErrorlog).Substring((int)lnLogsize));
        }
    }
}
