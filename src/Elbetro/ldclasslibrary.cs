/*
 * Holds the session state that a caller fills in before running a report: connection, firm,
 * branch, financial year and filter settings. Reports write gcErrormessage back into it.
 * Inputstringsplitter turns a delimited list into a quoted SQL IN list. WriteToErrorLog appends a
 * failure record to a text file in the program's base directory.
 */
using System;
using System.IO;
using System.Linq;

using Oracle.ManagedDataAccess.Client;

namespace Ldcommon
{
    public class ldclasslibrary
    {
        /// <summary>
        /// The reports use this connection as given; the tests show that an unopened one makes a
        /// report return null with an error message.
        /// </summary>
        public OracleConnection gcConn;
        public OracleDataAdapter moDataadapter;

        public string gcErrormessage, gcFirmnumber, gcUserid, gcBranchid, gcBranchcode, gcFinancialyear;

        public int gnSubho, gnIndividuallogin, gnFamilyfilter, gnSubFamilyfilter, gnDealerfilter, gnTeamleaderfilter,
                   gnIntroducerfilter, gnRelationshipfilter, gnCurDealerfilter, gnCrossdealerfilter;

        public string[] gaSubbranchho, gaSubbranchcode;

        public string Inputstringsplitter(string tcInputstring, int tnDelimiter)
        {
            // Null, empty or whitespace input gives an empty string, not an empty pair of
            // brackets.
            if (string.IsNullOrWhiteSpace(tcInputstring))
            {
                return string.Empty;
            }

            // The delimiter is a character code. With 44, "Sharma family, O'Neil,," becomes
            // ('Sharma family','O''Neil'): pieces are trimmed, empty ones dropped and single
            // quotes doubled.
            string[] laItems = tcInputstring.Split((char)tnDelimiter)
                                            .Select(lcItem => lcItem.Trim())
                                            .Where(lcItem => lcItem != string.Empty)
                                            .Select(lcItem => "'" + lcItem.Replace("'", "''") + "'")
                                            .ToArray();

            // If every piece was blank, the result is empty as well.
            return laItems.Length == 0 ? string.Empty : "(" + string.Join(",", laItems) + ")";
        }

        public void WriteToErrorLog(string tcTitle, string tcStacktrace, string tcMessage, string tcFirmnumber, string tcProgram, string tcQuery)
        {
            // Each entry records local time, title, firm, program, message, stack trace and query,
            // and ends with a line of 40 dashes.
            string lcEntry = "Time: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine
                             + "Title: " + tcTitle + Environment.NewLine
                             + "Firm: " + tcFirmnumber + Environment.NewLine
                             + "Program: " + tcProgram + Environment.NewLine
                             + "Message: " + tcMessage + Environment.NewLine
                             + "Stacktrace: " + tcStacktrace + Environment.NewLine
                             + "Query: " + tcQuery + Environment.NewLine
                             + new string('-', 40) + Environment.NewLine;

            // AppendAllText creates the file if it is missing; any IO exception goes to the
            // caller.
            File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "Errorlog.txt"), lcEntry);
        }
    }
}
