/*
 * Gives each test its own copy of the shipped sample: a temporary folder with erp.xml and a SQLite
 * file built from schema.sql and sample.sql, with CFGToPCServer pointed at that folder. Path and
 * terminal are static fields of cDatabase that every Ambiente overwrites, so tests run one at a
 * time as the assembly attribute sets. Dispose closes the session and deletes the folder.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Mono.Data.Sqlite;
using MSSDatabase;
using MSSDriver;
using Xunit;
using ZalnoLin;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalnoLin.Tests
{
    // A fresh copy of the shipped sample (field-sales database and ERP data file) in a temporary
    // folder, with the session opened as the start opens it.
    public sealed class Ambiente : IDisposable
    {
        public static readonly string Raiz = Raizes(AppDomain.CurrentDomain.BaseDirectory);
        public readonly string Pasta = Path.Combine(Path.GetTempPath(), "zalnolin-" + Guid.NewGuid().ToString("N"));
        public string Erro;

        /// <summary>
        /// Climbs from BaseDirectory until a folder holds ZalnoLin.slnx; TrimEnd makes the first
        /// step reach the parent rather than only drop the trailing slash, and at the filesystem
        /// root GetDirectoryName gives null and Path.Combine throws.
        /// </summary>
        private static string Raizes(string s) => File.Exists(Path.Combine(s, "ZalnoLin.slnx")) ? s : Raizes(Path.GetDirectoryName(s.TrimEnd('/')));

        public Ambiente(string sSql = "", bool bAbrir = true)
        {
            Directory.CreateDirectory(Pasta);
            File.Copy(Path.Combine(Raiz, "example/sample/erp.xml"), Path.Combine(Pasta, "erp.xml"));
            cDatabase.sDatabasePath = Path.Combine(Pasta, "mss.db");
            cDatabase.iSyncTerminal = 1;
            // The caller's sSql runs last, so it can change sample rows; this connection creates
            // mss.db on first open, unlike the FailIfMissing one in cDatabase.
            Sql(File.ReadAllText(Path.Combine(Raiz, "stubs/MSS/schema.sql")) + File.ReadAllText(Path.Combine(Raiz, "example/sample/sample.sql"))
                + "update MSPAR set PARVAL = '" + Pasta + "' where PARNOM = 'CFGToPCServer';" + sSql);
            // bAbrir false lets a test change erp.xml with EditaErp before calling Abre itself.
            if (bAbrir)
                Abre();
        }

        /// <summary>
        /// Fails the test with pInitAPI's message when the session does not open; section "1"
        /// unless given.
        /// </summary>
        public void Abre(string sSeccao = "1") => Assert.True(cEticadata19.pInitAPI(sSeccao, out Erro), Erro);

        public void Sql(string sSql)
        {
            using (SqliteConnection c = new SqliteConnection("Data Source=" + cDatabase.sDatabasePath))
            using (SqliteCommand cmd = new SqliteCommand(sSql, c))
            {
                c.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Only the value has its quotes doubled.
        /// </summary>
        public void Par(string sNome, string sValor) => Sql("insert or replace into MSPAR values ('" + sNome + "', '" + sValor.Replace("'", "''") + "');");

        public DataTable Tabela(string sTabela, string sWhere = "1 = 1")
        {
            // Ordering by rowid gives rows in insert order; a failing query returns null, and
            // setting TableName then throws NullReferenceException.
            DataTable dt = cDatabase.BO_RunQryWithResult("select * from " + sTabela + " where " + sWhere + " order by rowid", out string sMsg);
            dt.TableName = sTabela;
            return dt;
        }

        public DataRow[] Linhas(string sTabela, string sWhere = "1 = 1") => Tabela(sTabela, sWhere).Select();

        /// <summary>
        /// First throws InvalidOperationException when no row matches.
        /// </summary>
        public DataRow Linha(string sTabela, string sWhere = "1 = 1") => Linhas(sTabela, sWhere).First();

        /// <summary>
        /// Re-reads the salesman of terminal 1 on each access, so later MSUSR updates are seen.
        /// </summary>
        public DataRow Vendedor => cDriver.pLoadSalesmanSync(out string sMsg);

        // A record of the ERP data file as the driver left it.
        public XElement Erp(string sTabela, string sChave) =>
            XDocument.Load(Path.Combine(Pasta, "erp.xml")).Root.Element(sTabela)?.Elements().FirstOrDefault(e => (string)e.Attribute("Chave") == sChave);

        /// <summary>
        /// Loads erp.xml, lets the caller change its root and saves it back in place.
        /// </summary>
        public void EditaErp(Action<XElement> fEdita)
        {
            XDocument d = XDocument.Load(Path.Combine(Pasta, "erp.xml"));
            fEdita(d.Root);
            d.Save(Path.Combine(Pasta, "erp.xml"));
        }

        /// <summary>
        /// Joins with the ACL separator '\a': Acl("", "4") gives "\a4".
        /// </summary>
        public static string Acl(params string[] aCampos) => string.Join("\a", aCampos);

        /// <summary>
        /// The session is closed before its folder is deleted.
        /// </summary>
        public void Dispose()
        {
            cEticadata19.pDisposeAPI();
            Directory.Delete(Pasta, true);
        }
    }
}
