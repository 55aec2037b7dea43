// Stand-in for the ERP's SDK (Eticadata): master data (customers, suppliers, contacts, delivery
// addresses, articles and their lots, units, VAT rates, document types, employees, equipment).
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using static Eticadata.ERP.EtiEnums;

namespace Eticadata.ERP
{
    public abstract class TabelaEti<T> where T : RegistoEti, new()
    {
        private readonly string sNome;

        protected TabelaEti(string sNome)
        {
            this.sNome = sNome;
        }

        // The stored record (a copy), or null.
        protected T Le(string sChave) => Dados.Ler<T>(sNome, sChave);

        // The stored record (a copy), or a new one with its key set when there is none.
        protected T Procura(string sChave, Action<T> fNovo)
        {
            T r = Le(sChave);
            if (r == null)
                fNovo(r = new T());
            return r;
        }

        protected void Grava(string sChave, T r)
        {
            Dados.Guardar(sNome, sChave, r);
            r.IsNew = false;
        }

        protected IEnumerable<T> Todos()
        {
            return Dados.Registos(sNome).Select(e => (T)Xml.Ler(e, typeof(T)));
        }
    }

    public class Tabelas
    {
        public Clientes Clientes { get; } = new Clientes();
        public Fornecedores Fornecedores { get; } = new Fornecedores();
        public Contactos Contactos { get; } = new Contactos();
        public Direccoes Direccoes { get; } = new Direccoes();
        public Artigos Artigos { get; } = new Artigos();
        public Unidades Unidades { get; } = new Unidades();
        public TiposDocumentos TiposDocumentos { get; } = new TiposDocumentos("TiposDocumentos");
        public TiposDocumentos TiposDocumentosLiq { get; } = new TiposDocumentos("TiposDocumentosLiq");
    }

    public abstract class Entidade : RegistoEti
    {
        public int Codigo { get; set; }
        public string Nome { get; set; } = "";
        public string MoradaLin1 { get; set; } = "";
        public string Localidade { get; set; } = "";
        public string Postal { get; set; } = "";
        public string NumContrib { get; set; } = "";
        public string Telefone { get; set; } = "";
        public string Fax { get; set; } = "";
        public string CodCondPag { get; set; } = "";
        public string Email { get; set; } = "";
        public string Obs { get; set; } = "";
        public double Desconto { get; set; }
        public string ContaBanc { get; set; } = "";
        public string Internet { get; set; } = "";
        public string AbrevZona { get; set; } = "";
        public string AbrevSubZona { get; set; } = "";
        public string CodigoTpEntidade { get; set; } = "";
        public TpMercado MercadoSubZona { get; set; }

        public bool Validate()
        {
            return Nome.Trim() == "" ? Erro("ENT001", "O nome da entidade é obrigatório") : Ok();
        }
    }

    public class Cliente : Entidade
    {
        public bool ConsumidorFinal { get; set; }
        public double CCPlafond { get; set; }
        public string Telemovel { get; set; } = "";
        public int NumPrecos { get; set; }
        public int CodigoVendedor { get; set; }
        public string Empresa { get; set; } = "";
        public bool IsentoIVA { get; set; }
    }

    public class Fornecedor : Entidade
    {
    }

    public class Clientes : TabelaEti<Cliente>
    {
        public Clientes() : base("Clientes") { }
        public Cliente Find(int iCodigo) => Procura(iCodigo.ToString(), c => c.Codigo = iCodigo);
        public void Update(ref Cliente c) => Grava(c.Codigo.ToString(), c);
    }

    public class Fornecedores : TabelaEti<Fornecedor>
    {
        public Fornecedores() : base("Fornecedores") { }
        public Fornecedor Find(int iCodigo) => Procura(iCodigo.ToString(), f => f.Codigo = iCodigo);
        public void Update(Fornecedor f) => Grava(f.Codigo.ToString(), f);
    }

    public class Contacto : RegistoEti
    {
        public int Codigo { get; set; }
        public string ChaveEntidade { get; set; } = "";
        public string Nome { get; set; } = "";
        public string Cargo { get; set; } = "";
        public string TelefoneEmpresa { get; set; } = "";
        public string Telemovel { get; set; } = "";
        public string Fax { get; set; } = "";
        public string Email1 { get; set; } = "";
        public string Observacoes { get; set; } = "";
        public int TipoEntidade { get; set; }
        public bool Sincronizado { get; set; }
        public bool Inactivo { get; set; }

        public bool Validate(ref List<string> lstEmFalta)
        {
            if (Nome.Trim() == "")
                lstEmFalta.Add("Nome");
            return lstEmFalta.Count > 0 ? Erro("CNT001", "Campos obrigatórios: " + string.Join(", ", lstEmFalta)) : Ok();
        }
    }

    public class Contactos : TabelaEti<Contacto>
    {
        public Contactos() : base("Contactos") { }
        public Contacto Find(string sCodigo) => Procura(sCodigo, c => c.Codigo = MSSCodigo(sCodigo));
        public bool Exists(string[] aChaves) => Dados.Procurar("Contactos", aChaves[0]) != null;
        public void Update(Contacto c) => Grava(c.Codigo.ToString(), c);

        // One row per contact: code, name, entity.
        public DataView GetLista()
        {
            DataTable dt = new DataTable("Contactos");
            dt.Columns.Add("Codigo");
            dt.Columns.Add("Nome");
            dt.Columns.Add("ChaveEntidade");
            foreach (Contacto c in Todos())
                dt.Rows.Add(c.Codigo.ToString(), c.Nome, c.ChaveEntidade);
            return dt.DefaultView;
        }

        private static int MSSCodigo(string s) => int.TryParse(s, out int i) ? i : 0;
    }

    public class Direccao : RegistoEti
    {
        public int TpEntidade { get; set; }
        public int CodEntidade { get; set; }
        public int Numero { get; set; }
        public string Nome { get; set; } = "";
        public string MoradaLin1 { get; set; } = "";
        public string Localidade { get; set; } = "";
        public string Postal { get; set; } = "";
        public string Telefone { get; set; } = "";
        public string AbrevZona { get; set; } = "";
        public string AbrevSubZona { get; set; } = "";

        public bool Validate()
        {
            if (TpEntidade == 0 && Dados.Procurar("Clientes", CodEntidade.ToString()) == null)
                return Erro("DIR001", "O cliente " + CodEntidade + " não existe");
            return Ok();
        }
    }

    public class Direccoes : TabelaEti<Direccao>
    {
        public Direccoes() : base("Direccoes") { }

        // Keys: entity type, entity code, address number.
        public Direccao Find(string[] aChaves)
        {
            return Procura(string.Join("|", aChaves), d =>
            {
                d.TpEntidade = int.Parse(aChaves[0]);
                d.CodEntidade = int.TryParse(aChaves[1], out int i) ? i : 0;
                d.Numero = int.TryParse(aChaves[2], out i) ? i : 0;
            });
        }

        public void Update(Direccao d) => Grava(Dados.Chave(d.TpEntidade, d.CodEntidade, d.Numero), d);
    }

    public class Artigo : RegistoEti
    {
        public string Codigo { get; set; } = "";
        public string Descricao { get; set; } = "";
        public double PrecoVenda { get; set; }
        public double PrecoCusto { get; set; }
        public int CodigoTaxaIvaVenda { get; set; }
        public string CodArmazem { get; set; } = "";
        public bool NaoMovStk { get; set; }
        public int TipoComposicao { get; set; }
        public bool EVSujeito { get; set; }
        public double EcoPilhas { get; set; }
        public double EcoPneus { get; set; }
        public double EcoOleos { get; set; }
        public double EcoREEE { get; set; }
        public bool DispAPV { get; set; }
        public bool Servico { get; set; }
        public bool RetencaoIRS { get; set; }
        public List<string> Componentes { get; } = new List<string>();

        public double TaxaIVAVenda => TaxaIVA.TaxaDe(CodigoTaxaIvaVenda);
    }

    public class Lote : RegistoEti
    {
        public string Artigo { get; set; }
        public string Codigo { get; set; }
        public string Descricao { get; set; }
        public string DataFabrico { get; set; }
        public string DataValidade { get; set; }
    }

    public class Artigos : TabelaEti<Artigo>
    {
        public Artigos() : base("Artigos") { }
        public Artigo Find(string sCodigo) => Procura(sCodigo, a => a.Codigo = sCodigo);

        public void GravaLote(string sArtigo, string sLote, string sDescricao, string sDataFabrico, string sDataValidade,
                              string s1, string s2, string s3, string s4, string s5)
        {
            Dados.Guardar("Lotes", Dados.Chave(sArtigo, sLote), new Lote { Artigo = sArtigo, Codigo = sLote, Descricao = sDescricao, DataFabrico = sDataFabrico, DataValidade = sDataValidade ?? "" });
        }

        public void GetArtigoEcovalores(string sArtigo, ref double dPilhas, ref double dPneus, ref double dOleos, ref double dREEE,
                                        ref double dServicos, ref double dPilhasEst, ref double dPneusEst, ref double dREEEEst)
        {
            Artigo a = Find(sArtigo);
            dPilhas = a.EcoPilhas;
            dPneus = a.EcoPneus;
            dOleos = a.EcoOleos;
            dREEE = a.EcoREEE;
        }

        // One row per kit component: its article code.
        public DataTable GetComponents(string sArtigo)
        {
            DataTable dt = new DataTable("Componentes");
            dt.Columns.Add("Artigo");
            foreach (string s in Find(sArtigo).Componentes)
                dt.Rows.Add(s);
            return dt;
        }
    }

    public class Unidade : RegistoEti
    {
        public string Codigo { get; set; } = "";
        public int Medidas { get; set; }
        public string Formula { get; set; } = "";
    }

    public class Unidades : TabelaEti<Unidade>
    {
        public Unidades() : base("Unidades") { }
        public Unidade Find(string sCodigo) => Procura(sCodigo, u => u.Codigo = sCodigo);
    }

    public class TaxaIVA : RegistoEti
    {
        public int Codigo { get; set; }
        public double Taxa { get; set; }

        internal static double TaxaDe(int iCodigo) => Dados.Ler<TaxaIVA>("TaxasIVA", iCodigo.ToString())?.Taxa ?? 0;
    }

    public class TipoDocumento : RegistoEti
    {
        public string Abrev { get; set; } = "";
        public string Descricao { get; set; } = "";
        public bool DispVendas { get; set; }
        public int Tipos { get; set; }
        public bool JurosMora { get; set; }
        public string AbrevTpDocSupDeb { get; set; } = "";

        internal static string DescricaoDe(string sTabela, string sAbrev) => Dados.Ler<TipoDocumento>(sTabela, sAbrev)?.Descricao ?? "";
    }

    public class TiposDocumentos : TabelaEti<TipoDocumento>
    {
        public TiposDocumentos(string sTabela) : base(sTabela) { }
        public TipoDocumento Find(string sAbrev) => Le(sAbrev);
    }

    public class Funcionario : RegistoEti
    {
        public int Codigo { get; set; }
        public string CodDepartamento { get; set; } = "";
    }

    public class TabelasAutoGest
    {
        public Funcionarios Funcionarios { get; } = new Funcionarios();
    }

    public class Funcionarios : TabelaEti<Funcionario>
    {
        public Funcionarios() : base("Funcionarios") { }
        public Funcionario Find(int iCodigo) => Le(iCodigo.ToString());
    }
}
