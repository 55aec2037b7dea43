// Stand-in for the ERP's SDK (Eticadata): the session (data file, login, company, exercise,
// section) and the entry points to its tables and movements.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Eticadata.ERP
{
    /// <summary>
    /// The session opens a local XML file named from the server and database arguments, and checks
    /// logins, companies, exercises and sections against its records. InitializeEtiApp ignores the
    /// mode, the SQL user and password and the remaining arguments, whereas the ERP's own SDK
    /// connects to its SQL Server database.
    /// </summary>
    public class EtiAplicacao : IDisposable
    {
        public enum LoginResult { Ok, InvalidUser, InvalidPassword }

        private XElement eEmpresa;

        public Empresa ActiveEmpresa { get; private set; }
        public Tabelas Tabelas { get; } = new Tabelas();
        public Movimentos Movimentos { get; }
        public MovimentosAPV MovimentosAPV { get; } = new MovimentosAPV();
        public TabelasAPV TabelasAPV { get; } = new TabelasAPV();
        public TabelasAutoGest TabelasAutoGest { get; } = new TabelasAutoGest();
        public Mensagens Mensagens { get; } = new Mensagens();

        public EtiAplicacao()
        {
            Movimentos = new Movimentos(Mensagens);
        }

        public bool InitializeEtiApp(string sModo, string sServidor, string sBaseDados, string sUtilizadorSQL, string sPasswordSQL,
                                     string s1, string s2, string s3, string s4, string s5, bool b1, string s6, string s7)
        {
            return Dados.Carregar(Path.Combine(sServidor, sBaseDados + ".xml"));
        }

        public LoginResult Login(string sUtilizador, string sPassword)
        {
            XElement e = Dados.Registos("Utilizadores").FirstOrDefault(u => (string)u.Attribute("Codigo") == sUtilizador);
            if (e == null)
                return LoginResult.InvalidUser;
            return (string)e.Attribute("Password") == sPassword ? LoginResult.Ok : LoginResult.InvalidPassword;
        }

        public bool OpenEmpresa(string sCodigo)
        {
            eEmpresa = Dados.Registos("Empresas").FirstOrDefault(e => (string)e.Attribute("Codigo") == sCodigo);
            ActiveEmpresa = eEmpresa == null ? null : new Empresa { Codigo = sCodigo, Nome = (string)eEmpresa.Attribute("Nome") ?? "" };
            return eEmpresa != null;
        }

        public bool OpenExercicio(string sCodigo)
        {
            return Existe("Exercicio", sCodigo);
        }

        public bool OpenSeccao(string sCodigo)
        {
            return Existe("Seccao", sCodigo);
        }

        private bool Existe(string sElemento, string sCodigo)
        {
            return eEmpresa != null && eEmpresa.Elements(sElemento).Any(e => (string)e.Attribute("Codigo") == sCodigo);
        }

        public void CloseEmpresa()
        {
            eEmpresa = null;
            ActiveEmpresa = null;
        }

        public void Dispose()
        {
            CloseEmpresa();
        }
    }

    public class Empresa
    {
        public string Codigo { get; set; }
        public string Nome { get; set; }
    }

    // Questions the ERP asks while saving; the host answers them through MostraMsgBox.
    public class Mensagens
    {
        public delegate void MostraMsgBoxEventHandler(string Pergunta, string TituloPergunta, MessageBoxButtons Botoes, MessageBoxIcon BotoesIcon, MessageBoxDefaultButton BotoesDefault, ref DialogResult ResultadoPergunta);

        public event MostraMsgBoxEventHandler MostraMsgBox;

        internal DialogResult Pergunta(string sPergunta, string sTitulo)
        {
            DialogResult eResposta = DialogResult.No;
            MostraMsgBox?.Invoke(sPergunta, sTitulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2, ref eResposta);
            return eResposta;
        }
    }
}
