// Stand-in for the field-sales system's MSSDriver library: document types (MSDOC), the salesman
// of the sync terminal (MSUSR) and the user-field maps (MSFMP), read from the SQLite database.
using System.Data;
using MSSDatabase;
using MSSDUtils;

namespace MSSDriver
{
    public static class cDriver
    {
        private static DataRow drSalesmanSync = null;
        private static DataTable dtFieldMaps = null;

        public static DataRow pGetDocumentByMSSCode(string sCode, out string sMsg)
        {
            return pGetDocument("DOCMSS", sCode, out sMsg);
        }

        public static DataRow pGetDocumentByERPCode(string sCode, out string sMsg)
        {
            return pGetDocument("DOCERP", sCode, out sMsg);
        }

        private static DataRow pGetDocument(string sField, string sCode, out string sMsg)
        {
            DataTable dt = cDatabase.BO_RunQryWithResult("select * from MSDOC where " + sField + " = " + cStrings.sysQuotedStr(sCode), out sMsg);
            if (dt != null && dt.Rows.Count > 0)
                return dt.Rows[0];
            if (sMsg == "")
                sMsg = "Tipo de documento " + sCode + " não configurado";
            return null;
        }

        // Loads the salesman of the sync terminal; it stays in drSalesmanSync.
        public static DataRow pLoadSalesmanSync(out string sMsg)
        {
            DataTable dt = cDatabase.BO_RunQryWithResult("select * from MSUSR where USRTER = " + cDatabase.iSyncTerminal, out sMsg);
            drSalesmanSync = dt != null && dt.Rows.Count > 0 ? dt.Rows[0] : null;
            if (drSalesmanSync == null && sMsg == "")
                sMsg = "Vendedor do terminal " + cDatabase.iSyncTerminal + " não existe";
            return drSalesmanSync;
        }

        public static void pLoadFieldMaps(string sVersion, cDatabase.ERPs eERP, bool bReload)
        {
            if (dtFieldMaps == null || bReload)
                dtFieldMaps = cDatabase.BO_RunQryWithResult("select * from MSFMP where FMERP = " + cStrings.sysQuotedStr(eERP.ToString()), out string sMsg);
        }

        public static DataRow[] pGetCamposUtilizadorTable(string sTable, out string sMsg)
        {
            sMsg = dtFieldMaps == null ? "Mapas de campos não carregados" : "";
            return dtFieldMaps?.Select("FMTable = " + cStrings.sysQuotedStr(sTable));
        }

        // The map may name the column with or without the table prefix ("SU1" or "CLISU1").
        public static string pGetMSSField(DataRow drMap, string sTable)
        {
            string sField = drMap["FMField"].ToString();
            return sField.StartsWith(sTable) ? sField : sTable + sField;
        }
    }
}
