// Stand-in for the ERP's SDK (Eticadata): receipts that settle saved sales documents, and
// treasury movements.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using static Eticadata.ERP.EtiEnums;

namespace Eticadata.ERP
{
    public class MovLiquidacaoCab : RegistoEti
    {
        public string AbrevTpDoc { get; set; } = "";
        public string AbrevTpDocEncargos { get; set; } = "";
        public bool AplicarJurosMora { get; set; }
        public bool Anulado { get; set; }
        public int CodEntidade { get; set; }
        public string CodExercicio { get; set; } = "";
        public string CodSeccao { get; set; } = "";
        public int CodSitua { get; set; }
        public DateTime Data { get; set; }
        public double Desconto { get; set; }
        public int Direccao { get; set; }
        public int Numero { get; set; }
        public string NumeroStr { get; set; } = "";
        public string Obs { get; set; } = "";
        public int TpCalcular { get; set; }
        public string AbrevMoeda { get; set; } = "";
    }

    public class MovLiquidacaoLin : RegistoEti
    {
        public bool Anulado { get; set; }
        public byte TipoEntidade { get; set; }
        public int CodEntidade { get; set; }
        public string CodExercicioPend { get; set; } = "";
        public string CodSeccaoPend { get; set; } = "";
        public string AbrevTpDocPend { get; set; } = "";
        public int NumeroPend { get; set; }
        public double Original { get; set; }
        public double Atribuido { get; set; }
        public double Descontos { get; set; }
        public DateTime Data { get; set; }
        public double IRSRetido { get; set; }
    }

    public class MovLiquidacaoLinPend
    {
        public string CodSeccaoPend { get; set; } = "";
        public string AbrevTpDocPend { get; set; } = "";
        public string CodExercicioPend { get; set; } = "";
        public int NumeroPend { get; set; }
        public double ValorPendente { get; set; }
        public double Juros { get; set; }
    }

    // Receipt lines: reading line i creates the lines up to i.
    public class LinhasRecibo : List<MovLiquidacaoLin>
    {
        public new MovLiquidacaoLin this[int i]
        {
            get
            {
                while (Count < i)
                    Add(new MovLiquidacaoLin());
                return base[i - 1];
            }
        }
    }

    public class MovLiquidacao : RegistoEti
    {
        public MovLiquidacaoCab Cabecalho { get; set; } = new MovLiquidacaoCab();
        public LinhasRecibo Lines { get; } = new LinhasRecibo();
        public Linhas<MovDocLinPag> LinesPag { get; } = new Linhas<MovDocLinPag>();
        [XmlIgnore] public string DocDescricao { get; set; } = "";
        [XmlIgnore] public bool NumPreObtido { get; set; }

        public void AlteraMoeda(string sMoeda, bool b) => Cabecalho.AbrevMoeda = sMoeda;
        public void AlteraEntidade(int iCodigo, bool b) => Cabecalho.CodEntidade = iCodigo;

        // The customer's saved sales documents still to pay, one line each.
        public void FindDocs(int i1, int i2, int i3, int i4)
        {
            Lines.Clear();
            foreach (MovVenda v in MovLiquidacoes.Vendas().Where(v => v.Cab.CodEntidade == Cabecalho.CodEntidade && !v.Cab.Anulado))
            {
                double dPendente = MovLiquidacoes.Pendente(v.Cab);
                if (dPendente > 0)
                    Lines.Add(new MovLiquidacaoLin { CodEntidade = v.Cab.CodEntidade, AbrevTpDocPend = v.Cab.AbrevTpDoc, CodExercicioPend = v.Cab.CodExercicio, CodSeccaoPend = v.Cab.CodSeccao, NumeroPend = v.Cab.Numero, Original = v.Cab.Total, Data = v.Cab.Data });
            }
        }

        public void AddLinPag(ref int i)
        {
            LinesPag.Add(new MovDocLinPag());
            i = LinesPag.Count;
        }

        public void AlteraPagamConta(int i, string sConta) => LinesPag[i].CodContaTes = sConta;
        public void AlteraPagamValor(int i, double dValor) => LinesPag[i].Valor = dValor;

        public MovLiquidacaoLinPend GetLinhaOfPendente(string sSeccao, string sTpDoc, string sExercicio, int iNumero)
        {
            MovVenda v = Dados.Ler<MovVenda>("Vendas", Dados.Chave(sTpDoc, sExercicio, sSeccao, iNumero));
            return new MovLiquidacaoLinPend { CodSeccaoPend = sSeccao, AbrevTpDocPend = sTpDoc, CodExercicioPend = sExercicio, NumeroPend = iNumero, ValorPendente = v == null ? 0 : MovLiquidacoes.Pendente(v.Cab) };
        }

        // Interest on what is pending at the given rate (percent).
        public void CalculaJuros(MovLiquidacaoLinPend oPendente, double dTaxa, double d2, double d3, double d4)
        {
            oPendente.Juros = Math.Round(oPendente.ValorPendente * dTaxa / 100, 2);
        }

        // Every settled line needs a saved, not cancelled sales document of the customer.
        public bool Validate()
        {
            List<MovLiquidacaoLin> lstLinhas = Lines.Where(l => l.Atribuido + l.Descontos != 0).ToList();
            if (lstLinhas.Count == 0)
                return Erro("LIQ001", "O recibo não liquida nenhum documento");
            foreach (MovLiquidacaoLin l in lstLinhas)
            {
                MovVenda v = Dados.Ler<MovVenda>("Vendas", Dados.Chave(l.AbrevTpDocPend, l.CodExercicioPend, l.CodSeccaoPend, l.NumeroPend));
                if (v == null || v.Cab.CodEntidade != Cabecalho.CodEntidade)
                    return Erro("LIQ002", "O documento " + l.AbrevTpDocPend + " " + l.NumeroPend + " não está pendente");
                if (v.Cab.Anulado)
                    return Erro("LIQ003", "O documento " + l.AbrevTpDocPend + " " + l.NumeroPend + " está anulado");
            }
            return Ok();
        }
    }

    public class MovLiquidacoes
    {
        internal static IEnumerable<MovVenda> Vendas() => Dados.Registos("Vendas").Select(e => (MovVenda)Xml.Ler(e, typeof(MovVenda)));

        // A sales document's total less what saved receipts settled of it.
        internal static double Pendente(MovVendaCab c)
        {
            double dLiquidado = Dados.Registos("Liquidacoes").Select(e => (MovLiquidacao)Xml.Ler(e, typeof(MovLiquidacao)))
                .SelectMany(r => r.Lines)
                .Where(l => l.AbrevTpDocPend == c.AbrevTpDoc && l.CodExercicioPend == c.CodExercicio && l.CodSeccaoPend == c.CodSeccao && l.NumeroPend == c.Numero)
                .Sum(l => l.Atribuido + l.Descontos);
            return Math.Round(c.Total - dLiquidado, 2);
        }

        public MovLiquidacao GetNew(string sTpDoc, string sSeccao)
        {
            TipoDocumento t = Dados.Ler<TipoDocumento>("TiposDocumentosLiq", sTpDoc);
            MovLiquidacao r = new MovLiquidacao { DocDescricao = t?.Descricao ?? "" };
            r.Cabecalho.AbrevTpDoc = sTpDoc;
            r.Cabecalho.CodSeccao = sSeccao;
            r.Cabecalho.AplicarJurosMora = t != null && t.JurosMora;
            r.LinesPag.Add(new MovDocLinPag());
            return r;
        }

        // Keeps the lines that settle something.
        public void Update(ref MovLiquidacao r)
        {
            r.Lines.RemoveAll(l => l.Atribuido + l.Descontos == 0);
            MovLiquidacaoCab c = r.Cabecalho;
            Dados.Guardar("Liquidacoes", Dados.Chave(c.AbrevTpDoc, c.CodExercicio, c.CodSeccao, c.Numero), r);
            r.IsNew = c.IsNew = false;
        }
    }

    public class MovTesPrevReal : RegistoEti
    {
        public int Numero { get; set; }
        public bool MovPrevReal { get; set; }
        public string CodigoContaTes { get; set; } = "";
        public string CodigoExercicio { get; set; } = "";
        public string CodigoSeccao { get; set; } = "";
        public string AbrevMoeda { get; set; } = "";
        public double Cambio { get; set; }
        public DateTime DataMov { get; set; }
        public DateTime DataValor { get; set; }
        public double Valor { get; set; }
        public int TpSinal { get; set; }
        public string Documento { get; set; } = "";
        public string Descricao { get; set; } = "";
        public TpTESDocumentoOrigem TpDocumento { get; set; }
        public string CodigoRubrica { get; set; } = "";
        public string AbrevTpMovPag { get; set; } = "";
        public TpEntidade TpEntidade { get; set; }
        public int CodigoEntidade { get; set; }

        public bool Validate()
        {
            if (CodigoContaTes == "")
                return Erro("TES001", "A conta de tesouraria é obrigatória");
            if (Valor <= 0)
                return Erro("TES002", "O valor tem de ser positivo");
            if (TpEntidade == TpEntidade.Fornecedor && Dados.Procurar("Fornecedores", CodigoEntidade.ToString()) == null)
                return Erro("TES003", "O fornecedor " + CodigoEntidade + " não existe");
            return Ok();
        }
    }

    public class MovTesReais
    {
        public MovTesPrevReal GetNew() => new MovTesPrevReal();

        public void Update(ref MovTesPrevReal m, ref bool bPerguntar)
        {
            if (m.Numero == 0)
                m.Numero = Dados.Registos("MovTesReais").Count() + 1;
            Dados.Guardar("MovTesReais", m.Numero.ToString(), m);
            m.IsNew = false;
        }
    }
}
