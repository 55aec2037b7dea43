// Stand-in for the field-sales system's MSSDatabase library: one SQLite database (schema.sql)
// stands in for the SQL Server that holds the field-sales back office and the ERP's tables.
// The host names the file in sDatabasePath.
using System;
using System.Data;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace MSSDatabase
{
    public static class cDatabase
    {
        public enum ERPs { Eticadata }

        public static string sDatabasePath = "";
        public static int iSyncTerminal = 0;
        public static string sEncryptionPassword = "";

        public static string pGetParValue(string sName)
        {
            DataTable dt = BO_RunQryWithResult("select PARVAL from MSPAR where PARNOM = " + MSSDUtils.cStrings.sysQuotedStr(sName), out string sMsg);
            return dt != null && dt.Rows.Count > 0 ? dt.Rows[0][0].ToString() : "";
        }

        public static bool pGetModoMultiEmpresaDisplay()
        {
            return pGetParValue("CFGModoMultiEmpresaDisplay") == "1";
        }

        public static DataTable BO_RunQryWithResult(string sQry, out string sMsg)
        {
            return pRun(sQry, out sMsg);
        }

        public static DataTable ERP_RunQryWithResult(string sQry, out string sMsg)
        {
            return pRun(sQry, out sMsg);
        }

        private static DataTable pRun(string sQry, out string sMsg)
        {
            sMsg = "";
            try
            {
                // Any SQL Server WITH (NOLOCK) hint is cut from each query before it runs, as
                // SQLite does not accept that syntax; both BO_ and ERP_ queries go through here.
                using (SqliteConnection oCon = new SqliteConnection("Data Source=" + sDatabasePath + ";Version=3;FailIfMissing=True"))
                using (SqliteCommand oCmd = new SqliteCommand(Regex.Replace(sQry, @"with\s*\(\s*nolock\s*\)", "", RegexOptions.IgnoreCase), oCon))
                {
                    oCon.Open();
                    DataTable dt = new DataTable();
                    using (IDataReader oRd = oCmd.ExecuteReader())
                        dt.Load(oRd);
                    return dt;
                }
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                return null;
            }
        }
    }
}
