/*
 * Runs two Oracle report queries against a caller-supplied ldclasslibrary session object. Each
 * method first checks that the session's connection is open and that the process is 64-bit
 * whenever the OS is. It then builds SQL text by concatenating its arguments with session fields,
 * fills a new DataTable through an OracleDataAdapter and returns that table. A failure returns
 * null with the reason in gcErrormessage, while a success leaves a record count there. On every
 * exit the finally block disposes the adapter parked in moDataadapter and gcConn and sets both to
 * null, so each call uses up the connection and the next call needs a newly opened one assigned
 * first.
 */
using Ldcommon;
using BLL;
using System;
using System.Data;
using System.Text.RegularExpressions;

using Oracle.ManagedDataAccess.Client;
using System.Reflection;

namespace Realglobalreports
{
    /// <summary>
    /// Holds no state of its own; each query reads everything it needs from the ldclasslibrary
    /// argument, and the methods replace and clear that object's adapter and connection fields.
    /// </summary>
    public class Realglobaldetails : BllDisposable
    {
        public Realglobaldetails()
        {

        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a single-quoted SQL literal, e.g.
        /// O'Brien becomes O''Brien; null comes back as null. It is applied to tcClientcode in the
        /// angle 1 and angle 2 queries, while the other concatenated values are inserted as they
        /// come.
        /// </summary>
        private static string EscapeSqlLiteral(string tcValue)
        {
            return tcValue == null ? null : tcValue.Replace("'", "''");
        }

        /// <summary>
        /// tnAngleselection picks the query. 1 sums ledger values per scrip and user for one family
        /// ward. 2 runs a wider grouped query for one ward inside an outer DISTINCT that keeps
        /// non-zero values. Any other value, 3 included, covers the whole firm and orders by
        /// DISPLAY_ORDER. The branch scoping built from the session flags is added to whichever
        /// query runs.
        /// </summary>
        public DataTable getRealfamilydetails(int tnAngleselection, int tnDatasessionid, ldclasslibrary loLdcommon, string tcClientcode)
        {
            // Declared outside the try so the catch block can hand the SQL built so far to the
            // error log.
            string lcSPstring = string.Empty;
            try
            {
                // The connection must already be open on entry. The method never opens it, and
                // gcConn must not be null, because it is dereferenced here and again in the catch
                // and finally blocks.
                if (loLdcommon.gcConn.State != ConnectionState.Open)
                {
                    loLdcommon.gcErrormessage = "System could not open connection with server.";
                    return null;
                }
                else
                {
                    // Only a 32-bit process on a 64-bit OS is rejected; a 64-bit process and a
                    // 32-bit OS both pass. The finally block still disposes the connection after
                    // this return.
                    if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
                    {
                        loLdcommon.gcErrormessage = "This process requires 64-bit execution. Please kindly switch the host machine to 64-bit mode and retry the operation.";

                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                            loLdcommon.gcConn.Close();

                        return null;
                    }
                    else
                    {
                        // lcSession collects the extra conditions that start with " and" and are
                        // appended after a WHERE clause in each query; lcSessionfilter holds the
                        // REPORT_UNDER list before it is merged into lcSession.
                        string lcSession = "";
                        string lcSessionfilter = "";

                        // Branch scoping applies only when gcBranchid starts with "S" and is not
                        // exactly "Sub_Branch"; otherwise lcSession stays empty. An empty
                        // gcBranchid makes Substring throw, which lands in the catch block and
                        // returns null.
                        if ((loLdcommon.gcBranchid.Substring(0, 1) == "S"))
                        { if ((loLdcommon.gcBranchid != "Sub_Branch"))
                            { if ((loLdcommon.gnSubho == 1))
                                {
                                    int lnJ = 0;
                                    // Uses the non-short-circuit | so both sides are evaluated. An
                                    // explicit branch list is built when gaSubbranchho has at most
                                    // 75 entries or the login is individual; otherwise the else
                                    // branch restricts by a subquery over the user's branches.
                                    if (((loLdcommon.gaSubbranchho.Length <= 75)) | (loLdcommon.gnIndividuallogin == 1))
                                    {
                                        lcSession = " and B.BRANCHCODE in ( ";

                                        for (lnJ = 0; (lnJ <= (loLdcommon.gaSubbranchho.Length - 1)); lnJ++)
                                        {
                                            lcSession = ((lcSession + " '") + loLdcommon.gaSubbranchho[lnJ]) + "' ";

                                            if (((lnJ + 1) <= (loLdcommon.gaSubbranchho.Length - 1)))
                                            {
                                                if (loLdcommon.gaSubbranchho[(lnJ + 1)].Trim() != string.Empty)
                                                {
                                                    lcSession = (lcSession + ",");
                                                }
                                                else
                                                {
                                                    lcSession = lcSession + " ) ";
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                lcSession = lcSession + " ) ";
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Beyond 75 sub-branches, the list is replaced by a firm
                                        // match plus every branch code that the users table
                                        // records for gcUserid.
                                        lcSession = " and a.firmnumber =";
                                        lcSession = ((((((lcSession + " ") + loLdcommon.gcFirmnumber) + " and   ")
                                                        + " B.BRANCHCODE in ( select distinct branchcode from users  where user_id ='")
                                                        + loLdcommon.gcUserid)
                                                        + "' ) "

                                        );
                                        lcSession = (lcSession + " ");
                                    }
                                    // Any one of the eight filter flags switches on a REPORT_UNDER
                                    // list that always starts with the literal 1, so the IN clause
                                    // is never empty even when the first code is followed by a
                                    // blank.
                                    if (((((((((loLdcommon.gnFamilyfilter == 1) | (loLdcommon.gnSubFamilyfilter == 1))
                                                    | (loLdcommon.gnDealerfilter == 1))
                                                    | (loLdcommon.gnTeamleaderfilter == 1))
                                                    | (loLdcommon.gnIntroducerfilter == 1))
                                                    | (loLdcommon.gnRelationshipfilter == 1))
                                                    | (loLdcommon.gnCurDealerfilter == 1))
                                                    | (loLdcommon.gnCrossdealerfilter == 1)))
                                    {
                                        lnJ = 0;
                                        lcSessionfilter = (lcSessionfilter + " and A.REPORT_UNDER in (1");
                                        // Every flag appends the code unquoted in the same way,
                                        // and the relationship flag reaches the final else. The
                                        // cross-dealer flag also adds a quoted '!'-prefixed copy,
                                        // but only when the family, sub-family, dealer and
                                        // current-dealer flags are all off. With codes
                                        // {"10","20",""} and the family flag on, the result is "
                                        // and A.REPORT_UNDER in (1,10,20 ) ".
                                        for (lnJ = 0; (lnJ <= (loLdcommon.gaSubbranchcode.Length - 1)); lnJ++)
                                        {
                                            if ((loLdcommon.gnFamilyfilter == 1))
                                            {
                                                lcSessionfilter = ((lcSessionfilter + ",") + loLdcommon.gaSubbranchcode[lnJ]) + "";
                                            }
                                            else
                                            {
                                                if ((loLdcommon.gnSubFamilyfilter == 1))
                                                {
                                                    lcSessionfilter = ((lcSessionfilter + ",") + loLdcommon.gaSubbranchcode[lnJ]) + "";
                                                }
                                                else
                                                {
                                                    if ((loLdcommon.gnDealerfilter == 1))
                                                    {
                                                        lcSessionfilter = ((lcSessionfilter + ",") + loLdcommon.gaSubbranchcode[lnJ]) + "";
                                                    }
                                                    else
                                                    {
                                                        if ((loLdcommon.gnCurDealerfilter == 1))
                                                        {
                                                            lcSessionfilter = ((lcSessionfilter + ",") + loLdcommon.gaSubbranchcode[lnJ]) + "";
                                                        }
                                                        else
                                                        {
                                                            if ((loLdcommon.gnCrossdealerfilter == 1))
                                                            {
                                                                lcSessionfilter = ((lcSessionfilter + ",") + loLdcommon.gaSubbranchcode[lnJ]) + "";
                                                                lcSessionfilter = (((lcSessionfilter + ", '!")
                                                                                + loLdcommon.gaSubbranchcode[lnJ])
                                                                                + "'");
                                                            }
                                                            else
                                                            {
                                                                if ((loLdcommon.gnTeamleaderfilter == 1))
                                                                {
                                                                    lcSessionfilter = ((lcSessionfilter + ",") + loLdcommon.gaSubbranchcode[lnJ]) + "";
                                                                }
                                                                else
                                                                {
                                                                    if ((loLdcommon.gnIntroducerfilter == 1))
                                                                    {
                                                                        lcSessionfilter = ((lcSessionfilter + ",") + loLdcommon.gaSubbranchcode[lnJ]) + "";
                                                                    }
                                                                    else
                                                                    {
                                                                        lcSessionfilter = ((lcSessionfilter + ",") + loLdcommon.gaSubbranchcode[lnJ]) + "";
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            // Stops at the first blank code and closes the
                                            // parenthesis. Unlike the branch loop, nothing is
                                            // appended between codes here because each code
                                            // carries its own leading comma.
                                            if (((lnJ + 1) <= (loLdcommon.gaSubbranchcode.Length - 1)))
                                            {
                                                if (loLdcommon.gaSubbranchcode[(lnJ + 1)].Trim() == string.Empty)
                                                {
                                                    lcSessionfilter = lcSessionfilter + " ) ";
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                lcSessionfilter = lcSessionfilter + " ) ";
                                            }
                                        }
                                        lcSession = lcSession + lcSessionfilter;
                                    }

                                }
                                else
                                {
                                    // Without the sub-HO flag, the report is scoped to the single
                                    // branch code quoted from gcBranchcode.
                                    lcSession = ((" and A.REPORT_UNDER = '" + loLdcommon.gcBranchcode) + "'");
                                }
                            }
                        }
                        // The family-ward list filter applies only to angle 3, so it lands in the
                        // firm-wide query of the final else. The result of Inputstringsplitter
                        // follows "in" directly, so it has to be a parenthesised list.
                        if (tnAngleselection == 3 & !string.IsNullOrWhiteSpace(tcClientcode))
                        {
                            string modifiedinputstrings = loLdcommon.Inputstringsplitter(tcClientcode, 44);
                            lcSession = lcSession + " and B.FAMILY_WARD in " + modifiedinputstrings;
                        }
                        if ((tnAngleselection == 1))
                        {
                            // Angle 1: VALUE is the grouped sum of AMOUNT_CLIENT1 minus
                            // AMOUNT_CLIENT2, and the family and ward names come from
                            // GET_OTHER_INFO. The LEFT JOIN to USERS keeps rows with no matching
                            // user, leaving USER_ID null.
                            lcSPstring = (lcSPstring
                                            + " select c.scripdesc ,E.USER_ID, SUM(CB.AMOUNT_CLIENT1-CB.AMOUNT_CLIENT2) AS VALUE,B. FAMILY_WARD  ");
                            lcSPstring = (lcSPstring
                                            + " ,GET_OTHER_INFO(A.FIRM_NUMBER,RPAD(A.REPORT_UNDER,15,' ')) FAMILY_NAME , GET_OTHER_INFO(A.FIRM_NUMBER,B.FAMILY_WARD) WARD_NAME  ");
                            lcSPstring = lcSPstring + "  from OVERALLWRAPLEDGER cb " + "   inner join clientmaster a on a.firmnumber='" +
                                                loLdcommon.gcFirmnumber + "'";
                            lcSPstring = (lcSPstring
                                            + " and a.clientcode=cb.clientcode and cb.firmnumber=a.firmnumber inner join BROKERMASTER B on A.BROKER_WARD=B.BROKER_WARD ");
                            lcSPstring = (lcSPstring
                                            + " and A.REPORT_UNDER=B.BROKER_UNDER  and A.BROKER_TYPE = B.BROKER_TYPE  ");
                            lcSPstring = (lcSPstring
                                            + " LEFT JOIN   USERS E ON   B.FAMILY_WARD=E.WARD AND B.FIRM_NUMBER=E.FIRM_NUMBER  AND E.BRANCHCODE=B.BRANCHCODE ");
                            lcSPstring = (lcSPstring
                                            + " inner join scripgroup c on cb.firmnumber=c.firmnumber and cb.exchangecode=c.exchangecode ");
                            lcSPstring = (lcSPstring
                                            + " and cb.scripcode =c.scripcode and c.productcode = cb.productcode  ");
                            lcSPstring = (lcSPstring +
                                " WHERE B.FAMILY_WARD='" + EscapeSqlLiteral(tcClientcode) + "'");
                            // lcSession begins with " and", so it must follow the WHERE clause
                            // above. The GROUP BY lists FIRM_NUMBER and REPORT_UNDER because the
                            // selected GET_OTHER_INFO expressions use them.
                            lcSPstring = (lcSPstring + " " + lcSession + "   " +
                                " GROUP BY c.scripdesc,E.USER_ID,B. FAMILY_WARD,A.FIRM_NUMBER,A.REPORT_UNDER ");
                        }
                        else
                        {
                            if ((tnAngleselection == 2))
                            {
                                // Angle 2: the outer DISTINCT keeps only scrip, user and value.
                                // Rows that differ only in the branch, ward or name columns
                                // computed inside therefore collapse into one.
                                lcSPstring = (lcSPstring
                                                + " select DISTINCT SCRIP_DESC , USER_ID , VALUE  ");
                                lcSPstring = (lcSPstring +
                                                " FROM (select   c.scripdesc scrip_desc ,E.USER_ID, SUM(CB.AMOUNT_CLIENT1-CB.AMOUNT_CLIENT2) AS VALUE ");
                                lcSPstring = (lcSPstring + " ,B.BROKER_UNDER BRANCH_UNDER ");
                                lcSPstring = (lcSPstring
                                                + " ,B.BROKER_WARD FAMILY_WARD ,GET_OTHER_INFO(A.FIRM_NUMBER,RPAD(A.REPORT_UNDER,15)) BRANCH_UNDER_NAME ");
                                lcSPstring = (lcSPstring +
                                                " ,GET_OTHER_INFO(A.FIRM_NUMBER,RPAD(A.REPORT_UNDER,15,' ')) WARD_NAME,           "
                                + " GET_OTHER_INFO(A.FIRM_NUMBER,A.BROKER_WARD) DISPLAY_ORDER");
                                lcSPstring = (lcSPstring + "  from OVERALLWRAPLEDGER cb " + "   inner join clientmaster a on a.firmnumber='" +
                                loLdcommon.gcFirmnumber + "' ");
                                // Unlike angles 1 and 3, this join also matches A.CLIENT_TYPE to
                                // B.BROKER_TYPE, so clients whose type differs from their broker
                                // type drop out.
                                lcSPstring = (lcSPstring
                                                + " and a.clientcode=cb.clientcode and cb.firmnumber=a.firmnumber inner join BROKERMASTER B on A.CLIENT_TYPE=B.BROKER_TYPE ");
                                lcSPstring = (lcSPstring
                                                + " and A.BROKER_WARD=B.BROKER_WARD and A.REPORT_UNDER=B.BROKER_UNDER  and A.BROKER_TYPE = B.BROKER_TYPE  ");
                                lcSPstring = (lcSPstring
                                                + " LEFT JOIN   USERS E ON   B.FAMILY_WARD=E.WARD AND B.FIRM_NUMBER=E.FIRM_NUMBER  AND E.BRANCHCODE=B.BRANCHCODE ");
                                lcSPstring = (lcSPstring
                                                + " inner join scripgroup c on cb.firmnumber=c.firmnumber and cb.exchangecode=c.exchangecode ");
                                lcSPstring = (lcSPstring
                                                + " and cb.scripcode =c.scripcode and c.productcode = cb.productcode  ");
                                lcSPstring = (lcSPstring + "  WHERE B.FIRM_NUMBER='" + loLdcommon.gcFirmnumber + "'");
                                lcSPstring = (lcSPstring + " and B.FAMILY_WARD='" + EscapeSqlLiteral(tcClientcode) + "'");
                                lcSPstring = (lcSPstring + " " + lcSession + "   ");
                                // Oracle requires every non-aggregate select expression to appear
                                // in the GROUP BY, which is why each GET_OTHER_INFO call from the
                                // inner select is repeated here.
                                lcSPstring = (lcSPstring + " GROUP BY B.BROKER_UNDER,GET_OTHER_INFO(A.FIRM_NUMBER,A.BROKER_WARD),A.BROKER_WARD, ");
                                lcSPstring = (lcSPstring + " GET_OTHER_INFO(A.FIRM_NUMBER,RPAD(A.REPORT_UNDER,15,' ')),GET_OTHER_INFO(A.FIRM_NUMBER,RPAD(A.REPORT_UNDER,15)), ");
                                lcSPstring = (lcSPstring + " B.BROKER_UNDER,B.BROKER_WARD, ");
                                lcSPstring = (lcSPstring + "c.scripdesc,E.USER_ID,B. FAMILY_WARD,A.FIRM_NUMBER,A.REPORT_UNDER ");
                                // Filters on the aggregated VALUE alias, which is only possible
                                // because the grouping sits inside the subquery aliased E.
                                lcSPstring = lcSPstring + " ) E WHERE VALUE <>0 ";
                            }
                            else
                            {
                                // Every other angle, 3 included: no single-ward filter and no
                                // non-zero filter. DISPLAY_ORDER is kept in the output so the
                                // outer query can sort by it.
                                lcSPstring = (lcSPstring
                                                + " select DISTINCT SCRIP_DESC , USER_ID , VALUE , DISPLAY_ORDER ");
                                lcSPstring = (lcSPstring +
                     " FROM (select c.scripdesc scrip_desc ,E.USER_ID, SUM(CB.AMOUNT_CLIENT1-CB.AMOUNT_CLIENT2) AS VALUE,B.BROKER_UNDER BRANCH_UNDER                 "

                                );
                                lcSPstring = (lcSPstring + " ,GET_OTHER_INFO(A.FIRM_NUMBER, A.BROKER_WARD) DISPLAY_ORDER ");
                                lcSPstring = lcSPstring + "  from OVERALLWRAPLEDGER cb " + "   inner join clientmaster a on a.firmnumber='" +
                                loLdcommon.gcFirmnumber + "'";
                                lcSPstring = (lcSPstring
                                            + " and a.clientcode=cb.clientcode and cb.firmnumber=a.firmnumber inner join BROKERMASTER B on A.BROKER_WARD=B.BROKER_WARD ");
                                lcSPstring = (lcSPstring
                                                + " and A.REPORT_UNDER=B.BROKER_UNDER  and A.BROKER_TYPE = B.BROKER_TYPE  ");
                                lcSPstring = (lcSPstring
                                                + " LEFT JOIN   USERS E ON   B.FAMILY_WARD=E.WARD AND B.FIRM_NUMBER=E.FIRM_NUMBER  AND E.BRANCHCODE=B.BRANCHCODE ");
                                // The scrip join here omits the productcode match used by angles 1
                                // and 2, so one ledger row can pair with every scripgroup row
                                // sharing its firm, exchange and scrip code.
                                lcSPstring = (lcSPstring
                                                + " inner join scripgroup c on cb.firmnumber=c.firmnumber and cb.exchangecode=c.exchangecode "
                                                + " and cb.scripcode =c.scripcode ");
                                lcSPstring = (lcSPstring + "  WHERE B.FIRM_NUMBER='" + loLdcommon.gcFirmnumber + "'");
                                lcSPstring = (lcSPstring + " " + lcSession + "   ");
                                lcSPstring = (lcSPstring + " GROUP BY B.BROKER_UNDER,GET_OTHER_INFO(A.FIRM_NUMBER,A.BROKER_WARD),A.BROKER_WARD, ");
                                lcSPstring = (lcSPstring + " c.scripdesc,E.USER_ID,B. FAMILY_WARD,A.FIRM_NUMBER,A.REPORT_UNDER, ");
                                lcSPstring = (lcSPstring + " B.BROKER_UNDER  ,GET_OTHER_INFO(A.FIRM_NUMBER, A.BROKER_WARD) ");
                                lcSPstring = (lcSPstring + " ) E ");
                                lcSPstring = lcSPstring + "  ORDER BY DISPLAY_ORDER";
                            }
                        }

                        DataTable loFamilydetails;
                        // The adapter is stored on the shared session object so the finally block
                        // can dispose it whichever path the method takes.
                        loLdcommon.moDataadapter = new OracleDataAdapter(lcSPstring, loLdcommon.gcConn);
                        loFamilydetails = new System.Data.DataTable();

                        loLdcommon.moDataadapter.Fill(loFamilydetails);
                        // On success gcErrormessage holds "RecordCount: n", so callers cannot
                        // treat a non-empty message as a failure; the null return is the failure
                        // signal.
                        loLdcommon.gcErrormessage = "RecordCount: " + Convert.ToString(loFamilydetails.Rows.Count);

                        // Closing here comes before the finally block disposes the connection and
                        // clears gcConn.
                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                            loLdcommon.gcConn.Close();

                        lcSPstring = null;

                        return loFamilydetails;
                    }
                }
            }
            catch (Exception loException)
            {
                // If the stack trace has a digit after its first character, the text starting six
                // characters past the first "LN" is parsed as a whole. lnLineNumber stays 0 unless
                // that entire remainder reads as an integer. Without "LN", IndexOf returns -1 and
                // parsing starts at index 5.
                int lnLineNumber = 0;

                if (Regex.IsMatch(loException.StackTrace, @"\d"))
                    if (Regex.Match(loException.StackTrace, @"\d").Index > 0)
                        int.TryParse(loException.StackTrace.Substring(loException.StackTrace.IndexOf("LN", 0) + 6), out lnLineNumber);

                // MethodInfo.GetCurrentMethod().Name gives the running method's name, so the
                // message names getRealfamilydetails.
                loLdcommon.gcErrormessage = "ERROR: " + loException.Message + Environment.NewLine
                                            + "EXECUTING PROGRAM: " + MethodInfo.GetCurrentMethod().Name
                                            + "LineNumber: " + lnLineNumber.ToString();

                // Logs the stack trace, the composed message, the firm, a fixed label and the SQL
                // text reached before the failure, which may be partial or empty.
                loLdcommon.WriteToErrorLog("Reports->Error", loException.StackTrace,
                                            loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, "Sp_Getfamilydetails_rpt", lcSPstring);

                if (loLdcommon.gcConn.State == ConnectionState.Open)
                    loLdcommon.gcConn.Close();

                return null;

            }
            finally
            {
                // Runs after every return above, early ones included. The adapter is disposed only
                // if one was created, while the connection is disposed unconditionally. Both
                // fields are cleared, so loLdcommon cannot reuse them.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;
                loLdcommon.gcConn.Dispose();
                loLdcommon.gcConn = null;
            }
        }

        /// <summary>
        /// Returns dealer accounting rows for the financial year in gcFinancialyear that are valid
        /// and start on or before tdEnddate. They can be narrowed by margin-account level, exchange
        /// list, caller-supplied tcMainString and a real-family list, and are sorted by real family
        /// name.
        /// </summary>
        public DataTable getRealfamilybalance(DateTime tdEnddate, int tnAngleselection,
        string tcRealfamilyfilter, ldclasslibrary loLdcommon, bool tlMobile, int tnIncludemarginaccount, int tnEntireexchange, string tcExchangecode,
        int tnEntireproduct, string tcMainString)
        {
            string lcSPstring = string.Empty;

            try
            {
                if (loLdcommon.gcConn.State != ConnectionState.Open)
                {

                    loLdcommon.gcErrormessage = "System could not open connection with server.";
                    return null;
                }

                else
                {
                    if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
                    {
                        loLdcommon.gcErrormessage = "This process requires 64-bit execution. Please kindly switch the host machine to 64-bit mode and retry the operation.";
                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                            loLdcommon.gcConn.Close();

                        return null;
                    }
                    else
                    {

                        string lcMargin = string.Empty;
                        string lcExchange = "";

                        // Built before anything else and appended at the very end of the WHERE
                        // clause, directly after tcMainString with nothing between them.
                        string lcRealfamilyfilter = loLdcommon.Inputstringsplitter(tcRealfamilyfilter, 44);

                        DataTable loOwledgerdata = new DataTable();

                        // When tnEntireexchange is 0, tcExchangecode must already be a
                        // comma-separated list of quoted codes, and each 'Z' becomes 'FO'. For
                        // example, "'A','Z'" gives " and df.EXCHANGECODE in ('A','FO') ". Any
                        // other value adds no exchange condition.
                        if (tnEntireexchange == 0)
                        {
                            lcExchange = " and df.EXCHANGECODE in (" + tcExchangecode.Replace("'Z'", "'FO'") + ") ";
                        }


                        lcSPstring = (lcSPstring
                                        + " SELECT SERIAL_NUMBER, "
                                        + "    VALIDITY,  ");
                        lcSPstring = (lcSPstring
                                        + "    PAYOUT_PERIOD, "
                                        + "    DF.CLIENTCODE,  ");
                        // With tnEntireproduct 1, the product and scrip codes are returned.
                        // Otherwise empty literals, which Oracle treats as NULL, fill those
                        // positions. That changes the column names and count of the DataTable, so
                        // consumers depend on this flag.
                        if ((tnEntireproduct == 1))
                        {
                            lcSPstring = (lcSPstring + "    PRODUCTCODE,  ");
                            lcSPstring = (lcSPstring + "    DF.SCRIPCODE,  ");
                        }
                        else
                        {
                            lcSPstring = (lcSPstring + "    '','', ");
                            lcSPstring = (lcSPstring + "    '', ");
                        }

                        lcSPstring = (lcSPstring
                                        + "    DF.FROMDATE,  ");
                        lcSPstring = (lcSPstring +
                                        "    DF.TODATE,  ");
                        lcSPstring = (lcSPstring +
                                        "    PREVIOUS_FDAY_CLOSING,  ");
                        lcSPstring = (lcSPstring +
                                        "    CURRENT_FDAY_CLOSING,  ");
                        lcSPstring = (lcSPstring +
                                        "    FINAL_AMT  ");
                        lcSPstring = (lcSPstring +
                                        " FROM  ");
                        // UNION ALL over three SELECT * queries needs the three tables to share
                        // one column layout, and it keeps duplicate rows.
                        lcSPstring = (lcSPstring +
                                        " (select * from dealeraccounting ");
                        lcSPstring = (lcSPstring +
                                        " union all select * from dealerFOaccounting ");
                        lcSPstring = (lcSPstring +
                                        " union all select * from dealerCOaccounting )DF ");
                        // Includes clients whose MARGIN_ACCOUNT is at most tnIncludemarginaccount:
                        // 0 keeps values of 0 or less, while 1 also admits 1. REAL_FAMILY_NAME is
                        // computed here so the final ORDER BY can use it.
                        lcSPstring = (lcSPstring +
                                        "    INNER JOIN  (SELECT CLIENTCODE,INTRODUCER_CODE,TRIM(NVL(GET_OTHER_INFO(FIRMNUMBER,REAL_FAMILY_WARD,'W'),'')) REAL_FAMILY_NAME FROM CLIENTMASTER WHERE MARGIN_ACCOUNT <= " + tnIncludemarginaccount.ToString() + " )D  ");
                        lcSPstring = (lcSPstring +
                                        "     ON DF.clientcode=D.clientcode ");
                        lcSPstring = (lcSPstring +
                                        "    INNER JOIN  SUBCATEGORYMASTER S  ");
                        // The inner join drops clients without a SUBCATEGORYMASTER row of
                        // CATEGORYTYPECODE 50 whose code equals their introducer code.
                        lcSPstring = (lcSPstring +
                                        "    ON S.CATEGORYTYPECODE=50  AND S.SUBCATEGORYCODE=D.INTRODUCER_CODE  ");
                        // Also an inner join, so ledger rows whose exchange has no EXCHANGEMASTER
                        // entry for gcFirmnumber are excluded.
                        lcSPstring = (lcSPstring +
                                        "    inner join EXCHANGEMASTER EM on EM.FIRMNUMBER='" + loLdcommon.gcFirmnumber + "'");
                        // tdEnddate is formatted as a two-digit day, culture-dependent abbreviated
                        // month and four-digit year. Oracle parses it with DD/MON/YYYY under the
                        // session's date language, so the two must agree.
                        lcSPstring = (lcSPstring +
                                        " AND  df.exchangecode=EM.EXCHANGECODE    WHERE VALIDITY='A' AND FROMDATE<=TO_DATE('" + tdEnddate.ToString("dd/MMM/yyyy") + "','DD/MON/YYYY')  ");
                        // Uses the first four characters of gcFinancialyear as the year, and a
                        // shorter value throws. With only a year given, Oracle supplies the month
                        // from the current date and day 1, and PAYOUT_PERIOD must equal that
                        // value.
                        lcSPstring = (lcSPstring +
                                        "    AND PAYOUT_PERIOD=TO_DATE('" + loLdcommon.gcFinancialyear.Substring(0, 4) + "','yyyy')  ");
                        // Each piece lands after the WHERE conditions with no connector added, so
                        // every non-empty piece must start with its own " and". tcMainString is
                        // inserted as given.
                        lcSPstring = (lcSPstring + "  " + lcMargin + lcExchange + tcMainString + lcRealfamilyfilter);
                        // Sorts by the subquery's REAL_FAMILY_NAME even though it is not selected.
                        // When products are not broken out, fromdate is added as a secondary sort
                        // key.
                        lcSPstring = (lcSPstring +
                                        "    ORDER BY Real_Family_Name ");
                        if ((tnEntireproduct == 0))
                        {
                            lcSPstring = (lcSPstring +
                                        "    ,fromdate ");
                        }
                        lcSPstring = (lcSPstring + " ");

                        // The adapter goes on the shared object for disposal in finally. On
                        // success gcErrormessage again carries the record count rather than an
                        // error.
                        loLdcommon.moDataadapter = new OracleDataAdapter(lcSPstring, loLdcommon.gcConn);
                        loLdcommon.moDataadapter.Fill(loOwledgerdata);
                        loLdcommon.gcErrormessage = "RecordCount: " + loOwledgerdata.Rows.Count.ToString();
                        lcSPstring = null;

                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                            loLdcommon.gcConn.Close();

                        return loOwledgerdata;
                    }
                }
            }
            catch (Exception loException)
            {
                // Same stack-trace parse as in getRealfamilydetails: the value stays 0 unless the
                // text after the "LN" offset parses wholly as an integer.
                int lnLineNumber = 0;
                if (Regex.IsMatch(loException.StackTrace, @"\d"))
                    if (Regex.Match(loException.StackTrace, @"\d").Index > 0)
                        int.TryParse(loException.StackTrace.Substring(loException.StackTrace.IndexOf("LN", 0) + 6), out lnLineNumber);
                loLdcommon.gcErrormessage = "ERROR: " + loException.Message + Environment.NewLine
                                            + "EXECUTING PROGRAM: " + MethodInfo.GetCurrentMethod().Name
                                            + "LineNumber: " + lnLineNumber.ToString();
                // Logged under the label "getRealfamilybalance_rpt" with whatever SQL text was
                // built before the failure.
                loLdcommon.WriteToErrorLog("Reports->Error", loException.StackTrace,
                                            loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, "getRealfamilybalance_rpt", lcSPstring);
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                    loLdcommon.gcConn.Close();

                return null;
            }
            finally
            {
                // Runs on every exit, so after this method returns, loLdcommon has no connection
                // or adapter until the caller assigns new ones.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;
                loLdcommon.gcConn.Dispose();
                loLdcommon.gcConn = null;
            }
        }
    }
}
