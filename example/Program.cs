// The start: does the field-sales system's part and no more. Given the SQLite database and a job
// name, it opens the ERP session, hands the driver every header row of that job's table with its
// child rows, prints one line per record and closes the session.
using System;
using System.Data;
using System.Linq;
using MSSDatabase;
using MSSDriver;
using SQLiteUtils;
using ZalnoLin;

/// <summary>
/// Runs one export job of the field-sales data into the ERP and reports the result. The command
/// line sets the SQLite path and the sync terminal, and MSS_ENCRYPTION_PASSWORD supplies the
/// encryption password. The salesman row is then loaded and the ERP API initialised before the job
/// is chosen by name. Each job reads its source table in rowid order, fetches child rows through
/// Filhos and Ler, calls the matching cEticadata19 method and hands the outcome to Mostra, which
/// prints it and returns 1 to add to the failure count. The exit code is 2 for bad usage, 1 if
/// setup fails or any record or the job name fails, and 0 otherwise.
/// </summary>
class Program
{
    const string sVersao = "";

    /// <summary>
    /// The table is named after the source table because Filhos builds the header's column names
    /// from drCab.Table.TableName. A null query result becomes an exception carrying the returned
    /// message, and Main does not catch it.
    /// </summary>
    static DataTable Ler(string sQry, string sTabela)
    {
        DataTable dt = cDatabase.BO_RunQryWithResult(sQry, out string sMsg) ?? throw new Exception(sMsg);
        dt.TableName = sTabela;
        return dt;
    }

    // The rows of a child table that belong to a header, matched on the columns named.
    static DataRow[] Filhos(string sTabela, DataRow drCab, params string[] aColunas)
    {
        // Example: Filhos("DCL", a DCC row, "EXR", "TPD") builds "DCLEXR = <DCCEXR quoted> and
        // DCLTPD = <DCCTPD quoted>", with each value quoted by sysQuotedStr. The child rows come
        // back in rowid order.
        string sWhere = string.Join(" and ", aColunas.Select(c => sTabela + c + " = " + MSSDUtils.cStrings.sysQuotedStr(drCab[drCab.Table.TableName + c].ToString())));
        return Ler("select * from " + sTabela + " where " + sWhere + " order by rowid", sTabela).Select();
    }

    static int Main(string[] args)
    {
        // Job name and database path are required and the terminal is optional; missing arguments
        // give exit code 2 before anything is opened.
        if (args.Length < 2)
        {
            Console.Error.WriteLine("uso: example <base de dados> <job> [terminal]");
            return 2;
        }
        cDatabase.sDatabasePath = args[0];
        // Defaults to terminal 1; a third argument that is not a whole number makes int.Parse
        // throw.
        cDatabase.iSyncTerminal = args.Length > 2 ? int.Parse(args[2]) : 1;
        // An unset variable becomes an empty password.
        cDatabase.sEncryptionPassword = Environment.GetEnvironmentVariable("MSS_ENCRYPTION_PASSWORD") ?? "";
        string sJob = args[1];

        // A missing salesman ends the run with code 1 before the API is initialised, so
        // pDisposeAPI is not called.
        DataRow drVendedor = cDriver.pLoadSalesmanSync(out string sMsg);
        if (drVendedor == null)
        {
            Console.WriteLine(sMsg);
            return 1;
        }
        // The API is opened with the CFGSeccaoGeral parameter; on failure the run returns 1
        // without pDisposeAPI.
        if (!cEticadata19.pInitAPI(cDatabase.pGetParValue("CFGSeccaoGeral"), out sMsg))
        {
            Console.WriteLine("pInitAPI: " + sMsg);
            return 1;
        }
        Console.WriteLine("pInitAPI: OK");
        // Only pRecibo and pDespesa receive the currency.
        string sMoeda = cDatabase.pGetParValue("CFGMoedaDefault");
        // These columns tie a document header to its lines and payments; with table DCL they match
        // DCLEXR to DCCEXR, and so on.
        string[] aDoc = { "EXR", "TPD", "SER", "NDC" };
        string[] aCategorias = { "pDocEncomenda", "pDocVenda", "pDocStock", "pDocCompra", "pDocEncomendaFornecedor" };
        // Counts failed records, plus one for an unknown job name.
        int iFalhas = 0;

        switch (sJob)
        {
            // These jobs do nothing between the initialise and dispose calls, so they test the
            // session alone.
            case "pInitAPI":
            case "pDisposeAPI":
                break;
            case "pCliente":
            case "pFornecedor":
                // Customers and suppliers share CLI. A code starting with "F." in any case (for
                // example "f.12") is a supplier, and each job takes only its own kind.
                foreach (DataRow dr in Ler("select * from CLI order by rowid", "CLI").Rows)
                {
                    bool bFornecedor = dr["CLICOD"].ToString().ToUpper().StartsWith("F.");
                    if (bFornecedor == (sJob == "pFornecedor"))
                        iFalhas += Mostra(dr["CLICOD"], bFornecedor
                            ? cEticadata19.pFornecedor(dr, drVendedor, sVersao, out sMsg)
                            : cEticadata19.pCliente(dr, drVendedor, sVersao, out sMsg), sMsg);
                }
                break;
            case "pContactos":
                foreach (DataRow dr in Ler("select * from CNT order by rowid", "CNT").Rows)
                    iFalhas += Mostra(dr["CNTCID"], cEticadata19.pContactos(dr, sVersao, out sMsg), sMsg);
                break;
            case "pLocaisEntrega":
                foreach (DataRow dr in Ler("select * from LCE order by rowid", "LCE").Rows)
                    iFalhas += Mostra(dr["LCECOD"] + "/" + dr["LCELCE"], cEticadata19.pLocaisEntrega(dr, drVendedor, sVersao, out sMsg), sMsg);
                break;
            case "pDocEncomenda":
            case "pDocVenda":
            case "pDocStock":
            case "pDocCompra":
            case "pDocEncomendaFornecedor":
                // Each kind of document goes to its job by the category of its document type.
                DataTable dtDCT = Ler("select * from DCT order by rowid", "DCT");
                // The category is the job's position in aCategorias plus 2: pDocEncomenda gives
                // "2", pDocStock "4" and pDocEncomendaFornecedor "6".
                string sCateg = (Array.IndexOf(aCategorias, sJob) + 2).ToString();
                // Only headers whose type (DCCTPD = DOCMSS) has this category in MSDOC are sent.
                foreach (DataRow dr in Ler("select DCC.* from DCC join MSDOC on DOCMSS = DCCTPD where DOCCateg = '" + sCateg + "' order by DCC.rowid", "DCC").Rows)
                {
                    DataRow[] aDCL = Filhos("DCL", dr, aDoc);
                    bool bOk;
                    // Only sales and purchases also receive the payment rows from DCP.
                    if (sJob == "pDocVenda")
                        bOk = cEticadata19.pDocVenda(dr, aDCL, dtDCT, null, Filhos("DCP", dr, aDoc), drVendedor, sVersao, out sMsg);
                    else if (sJob == "pDocCompra")
                        bOk = cEticadata19.pDocCompra(dr, aDCL, dtDCT, null, Filhos("DCP", dr, aDoc), drVendedor, sVersao, out sMsg);
                    else if (sJob == "pDocEncomenda")
                        bOk = cEticadata19.pDocEncomenda(dr, aDCL, dtDCT, null, drVendedor, sVersao, out sMsg);
                    else if (sJob == "pDocStock")
                        bOk = cEticadata19.pDocStock(dr, aDCL, dtDCT, null, drVendedor, sVersao, out sMsg);
                    else
                        bOk = cEticadata19.pDocEncomendaFornecedor(dr, aDCL, dtDCT, null, drVendedor, sVersao, out sMsg);
                    iFalhas += Mostra(dr["DCCTPD"] + " " + dr["DCCSER"] + "/" + dr["DCCNDC"], bOk, sMsg);
                }
                break;
            case "pRecibo":
                // Receipt lines and payments are matched on type, series and number only, without
                // the exercise.
                foreach (DataRow dr in Ler("select * from RCC order by rowid", "RCC").Rows)
                    iFalhas += Mostra(dr["RCCTPD"] + " " + dr["RCCSER"] + "/" + dr["RCCNDC"],
                        cEticadata19.pRecibo(dr, Filhos("RCL", dr, "TPD", "SER", "NDC"), Filhos("RCP", dr, "TPD", "SER", "NDC"), null, drVendedor, sMoeda, sVersao, out sMsg), sMsg);
                break;
            case "pDespesa":
                foreach (DataRow dr in Ler("select * from DPS order by rowid", "DPS").Rows)
                    iFalhas += Mostra(dr["DPSSER"] + "/" + dr["DPSNUM"], cEticadata19.pDespesa(dr, drVendedor, sMoeda, sVersao, out sMsg), sMsg);
                break;
            case "pServicos":
                // SMT and SLN are read whole once and shared by every service. Each service gets
                // its own SEQ and SIT rows, matched on exercise, series and number, and a new
                // cSQLiteDatabase.
                DataTable dtSMT = Ler("select * from SMT order by rowid", "SMT");
                DataTable dtSLN = Ler("select * from SLN order by rowid", "SLN");
                foreach (DataRow dr in Ler("select * from SRV order by rowid", "SRV").Rows)
                    iFalhas += Mostra(dr["SRVSER"] + "/" + dr["SRVNDC"],
                        cEticadata19.pServicos(dr, Filhos("SEQ", dr, "EXR", "SER", "NDC"), Filhos("SIT", dr, "EXR", "SER", "NDC"), dtSMT, dtSLN, drVendedor, new cSQLiteDatabase(), sVersao, cDatabase.iSyncTerminal, out sMsg), sMsg);
                break;
            // An unknown job counts as a failure, but the session is still disposed and the run
            // exits with 1.
            default:
                Console.WriteLine("Job desconhecido: " + sJob);
                iFalhas++;
                break;
        }

        cEticadata19.pDisposeAPI();
        Console.WriteLine("pDisposeAPI: OK");
        return iFalhas == 0 ? 0 : 1;
    }

    /// <summary>
    /// Prints the key with OK or the returned message. The 0 or 1 it returns lets callers add up
    /// failures.
    /// </summary>
    static int Mostra(object oChave, bool bOk, string sMsg)
    {
        Console.WriteLine(oChave + ": " + (bOk ? "OK" : sMsg));
        return bOk ? 0 : 1;
    }
}
