// Stand-in for the ERP's SDK (Eticadata): commercial documents (sales, customer and supplier
// orders, purchases, stock), kept in the data file under (type, exercise, series, number).
// One plain engine serves them all: lines are 1-based, a line's total is quantity x unit price
// less its discounts plus its VAT, and the document total is the sum of the lines less the header
// and financial discounts, rounded to 2 decimals.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using static Eticadata.ERP.EtiEnums;

namespace Eticadata.ERP
{
    /// <summary>
    /// Documents here are saved as XML elements in the data file through Dados, keyed by type,
    /// exercise, section and number, instead of in the ERP's SQL Server database.
    /// </summary>
    public class MovDocCab : RegistoEti
    {
        public string AbrevTpDoc { get; set; } = "";
        public string CodExercicio { get; set; } = "";
        public string CodSeccao { get; set; } = "";
        public int Numero { get; set; }
        public string NumeroStr => Numero.ToString();
        public int IdMov { get; set; }
        public string NumExterno { get; set; } = "";
        public string NumRequisicao { get; set; } = "";
        public string Obs { get; set; } = "";
        public TpEntidade TipoEntidade { get; set; }
        public int CodEntidade { get; set; }
        public string Nome { get; set; } = "";
        public int CodVendedor { get; set; }
        public string AbrevMoeda { get; set; } = "";
        public double Cambio { get; set; }
        [XmlIgnore] public double cambio { get => Cambio; set => Cambio = value; }
        public string CodCondPag { get; set; } = "";
        public int Direccao { get; set; }
        public DateTime Data { get; set; }
        public DateTime DataAbertura { get; set; }
        public DateTime DataAlteracao { get; set; }
        public DateTime DataAlteracaoEstado { get; set; }
        public DateTime DataEntrega { get; set; }
        public DateTime DataVencimento { get; set; }
        public DateTime DataCarga { get; set; }
        public DateTime DataDescarga { get; set; }
        public string Hora { get; set; } = "";
        public string HoraCarga { get; set; } = "";
        public string HoraDescarga { get; set; } = "";
        public double DescontoCab { get; set; }
        public double DescontoFin { get; set; }
        public string AbrevSubZona { get; set; } = "";
        public TpMercado Mercado { get; set; }
        public string ArmazemOrigem { get; set; } = "";
        public string Viatura { get; set; } = "";
        public string LocalCarga { get; set; } = "";
        public string LocalDescarga { get; set; } = "";
        public bool CargaEnderecoAdicional { get; set; }
        public string CargaMorada { get; set; } = "";
        public string CargaLocalidade { get; set; } = "";
        public string CargaCodigoPostal { get; set; } = "";
        public string CargaCodPais { get; set; } = "";
        public string DescargaMorada { get; set; } = "";
        public string DescargaLocalidade { get; set; } = "";
        public string DescargaCodigoPostal { get; set; } = "";
        public string DescargaCodPais { get; set; } = "";
        public string ATDocCodeID { get; set; } = "";
        public string CVDNumContrib { get; set; } = "";
        public string CVDNome { get; set; } = "";
        public string CVDMorada { get; set; } = "";
        public string CVDLocalidade { get; set; } = "";
        public string CVDCodPostal { get; set; } = "";
        public string FCDNumContrib { get; set; } = "";
        public double EVTotal { get; set; }
        public double Total { get; set; }
        public double TotalPago { get; set; }
        public bool Anulado { get; set; }
        public string CertPrograma { get; set; } = "";
        public string CertVersao { get; set; } = "";
        public string Assinatura { get; set; } = "";
        public string CertDocumento { get; set; } = "";
    }

    public class MovVendaCab : MovDocCab { }
    public class MovCompraCab : MovDocCab { }
    public class MovEncomendaCab : MovDocCab { }
    public class MovStockCab : MovDocCab { }

    public class EncomIntegr
    {
        public int NumLinha { get; set; }
        public int NumLinhaIntegr { get; set; }
        public string EncomCodSeccao { get; set; } = "";
        public string EncomAbrevTpDoc { get; set; } = "";
        public string EncomCodExercicio { get; set; } = "";
        public int EncomNumero { get; set; }
        public int EncomNumLinha { get; set; }
        public int AnularEditado { get; set; }
        public double QtdSatisf { get; set; }
        public double QtdAnular { get; set; }
        public double QtdPendente { get; set; }
    }

    public class DocAssociado
    {
        public string DocAssocAbrevTpDoc { get; set; } = "";
        public string DocAssocCodExercicio { get; set; } = "";
        public string DocAssocCodSeccao { get; set; } = "";
        public int DocAssocNumero { get; set; }
        public string DocAssocNumeroExt { get; set; } = "";
        public int DocAssocNumLinha { get; set; }
        public double ValorAPagarFactura { get; set; }
        public double ValorCompensado { get; set; }
    }

    public class Componente
    {
        public string CodArtigo { get; set; } = "";
        public string CodArmazem { get; set; } = "";
    }

    public class Armazem : RegistoEti
    {
        public string Codigo { get; set; } = "";
        public bool GeraLocalizacoes { get; set; }
    }

    public class MovDocLin : RegistoEti
    {
        public string CodArtigo { get; set; } = "";
        public string DescArtigo { get; set; } = "";
        public TpLinha TipoLinha { get; set; }
        public double Quantidade { get; set; }
        public double QtdOferta { get; set; }
        public double PrecoUnitario { get; set; }
        public int CodTaxaIVA { get; set; }
        public double TaxaIVA { get; set; }
        public double Desconto1 { get; set; }
        public double Desconto2 { get; set; }
        public double Desconto3 { get; set; }
        public double DescontoValor { get; set; }
        public double DescontoValorUnit { get; set; }
        public double ValorMercadoria { get; set; }
        public double ValorMercadoriaCIVA { get; set; }
        public double ValorAPagar { get; set; }
        public double TotalCompensado { get; set; }
        public double CustoUnitario { get; set; }
        public string CodArmazem { get; set; } = "";
        public bool NaoMovimentaStk { get; set; }
        public string Localizacao { get; set; } = "";
        public string Lote { get; set; } = "";
        public string Formula { get; set; } = "";
        public string CodClassMovStk { get; set; } = "";
        public double Medida1 { get; set; }
        public double Medida2 { get; set; }
        public double Medida3 { get; set; }
        public double MedidaQtd { get; set; }
        public string MotivoIsencaoIVA { get; set; } = "";
        public string MotivoIsencaoIVACodOfi { get; set; } = "";
        public double EVUnitPilhas { get; set; }
        public double EVUnitPneus { get; set; }
        public double EVUnitOleos { get; set; }
        public double EVUnitREEE { get; set; }
        public double EVUnitNaoDefinido { get; set; }
        public int NumLinhaReserva { get; set; }
        public DateTime DataEntrega { get; set; }
        public string Obs { get; set; } = "";
        public double QuantidadePend { get; set; }
        public double QuantidadeSatisf { get; set; }
        public List<string> NumerosSerie { get; } = new List<string>();
        public Linhas<Componente> Composition { get; } = new Linhas<Componente>();
        public List<EncomIntegr> Integracoes { get; } = new List<EncomIntegr>();
        public List<DocAssociado> DocsAssociados { get; } = new List<DocAssociado>();
        public List<string> DocsAssociadosExternos { get; } = new List<string>();

        public bool ArmGeraLocalizacoes => Dados.Ler<Armazem>("Armazens", CodArmazem)?.GeraLocalizacoes ?? false;

        public void set_NumSerie1(short iIndice, string sNumSerie)
        {
            while (NumerosSerie.Count < iIndice)
                NumerosSerie.Add("");
            NumerosSerie[iIndice - 1] = sNumSerie;
        }

        public EncomIntegr EncomIntegr(int iIndice) => Integracoes[iIndice - 1];

        public void SetDocsAssociados(List<DocAssociado> lstDocs) => DocsAssociados.AddRange(lstDocs);

        public void SetDocAssociadoExterno(string sDocumento, string sTipo) => DocsAssociadosExternos.Add(sTipo + ": " + sDocumento);
    }

    public class MovDocLinPag : RegistoEti
    {
        public string AbrevTpMovPagTes { get; set; } = "";
        public DateTime DataMov { get; set; }
        public DateTime DataValor { get; set; }
        public string CodContaTes { get; set; } = "";
        public string AbrevBanco { get; set; } = "";
        public string Documento { get; set; } = "";
        public double Valor { get; set; }
    }

    // The document's own helpers (EtiVenda.MovDoc).
    public class MovDocAuxiliar
    {
        public double GetCustoUnit(int iLinha, string sArtigo, double dQuantidade, bool bKit)
        {
            return Dados.Ler<Artigo>("Artigos", sArtigo)?.PrecoCusto ?? 0;
        }
    }

    public abstract class MovDocumento<TCab> : RegistoEti where TCab : MovDocCab, new()
    {
        public TCab Cab { get; set; } = new TCab();
        public Linhas<MovDocLin> Lines { get; } = new Linhas<MovDocLin>();
        public Linhas<MovDocLinPag> LinesPag { get; } = new Linhas<MovDocLinPag>();
        [XmlIgnore] public string DocDescricao { get; set; } = "";
        [XmlIgnore] public bool NumPreObtido { get; set; }
        [XmlIgnore] public bool OrigemAutoPreVenda { get; set; }
        [XmlIgnore] public bool IsDocExterno { get; set; }
        [XmlIgnore] public bool ControlaPlafond { get; set; } = true;
        [XmlIgnore] public bool ImportacaoSAFT { get; set; }
        [XmlIgnore] public MovDocAuxiliar MovDoc { get; } = new MovDocAuxiliar();
        public bool IntegrAnulPend { get; set; }

        public bool ExisteLinha(int i) => i >= 1 && i <= Lines.Count;

        public void AddLin(ref int i)
        {
            Lines.Add(new MovDocLin());
            i = Lines.Count;
        }

        public void AlteraArtigo(int i, ref string sArtigo, ref bool b1, ref bool b2, ref bool b3, ref TpProcuraArtigo eProcura, bool bVerificaStock, ref bool bStock)
        {
            MovDocLin l = Lines[i];
            Artigo a = Dados.Ler<Artigo>("Artigos", sArtigo);
            l.CodArtigo = sArtigo;
            eProcura = a == null ? TpProcuraArtigo.NaoEncontrou : TpProcuraArtigo.Encontrou;
            if (a == null)
                return;
            l.DescArtigo = a.Descricao;
            l.PrecoUnitario = Cab is MovCompraCab ? a.PrecoCusto : a.PrecoVenda;
            l.CodTaxaIVA = a.CodigoTaxaIvaVenda;
            l.TaxaIVA = a.TaxaIVAVenda;
            if (l.CodArmazem == "")
                l.CodArmazem = a.CodArmazem;
            l.TipoLinha = TpLinha.Artigo;
            l.Composition.Clear();
            if (a.TipoComposicao == 1)
                l.Composition.AddRange(a.Componentes.Select(c => new Componente { CodArtigo = c, CodArmazem = a.CodArmazem }));
        }

        public void AlteraArtigo(int i, ref string sArtigo, ref bool b1, ref bool b2, ref bool b3, ref TpProcuraArtigo eProcura, bool bVerificaStock, ref bool bStock, ref bool bPararPreco, ref bool bPararQtd)
        {
            AlteraArtigo(i, ref sArtigo, ref b1, ref b2, ref b3, ref eProcura, bVerificaStock, ref bStock);
        }

        public void AlteraQuantidade(int i, double dQtd, ref bool b1, bool bVerificaStock, ref bool bStock) => Lines[i].Quantidade = dQtd;
        public void AlteraPrecoUnitario(int i, double dPreco) => Lines[i].PrecoUnitario = dPreco;
        public void AlteraPrecoUnitario(int i, double dPreco, ref bool bMargem) => Lines[i].PrecoUnitario = dPreco;
        public void AlteraArmazem(int i, string sArmazem, bool b, ref bool bStock) => Lines[i].CodArmazem = sArmazem;
        public void AlteraVendedor(int iVendedor, int iOrdem) => Cab.CodVendedor = iVendedor;

        public void AlteraTaxaIVA(int i, int iCodigo)
        {
            Lines[i].CodTaxaIVA = iCodigo;
            Lines[i].TaxaIVA = TaxaIVA.TaxaDe(iCodigo);
        }

        // Slots 1-3 are percentages, 4 a value on the line, 5 a value per unit.
        public void AlteraDesconto(int iSlot, int i, double dValor)
        {
            MovDocLin l = Lines[i];
            switch (iSlot)
            {
                case 1: l.Desconto1 = dValor; break;
                case 2: l.Desconto2 = dValor; break;
                case 3: l.Desconto3 = dValor; break;
                case 4: l.DescontoValor = dValor; break;
                case 5: l.DescontoValorUnit = dValor; break;
            }
        }

        // The sign of an adjustment line is its quantity.
        public void AlteraTipoLinha(int i, TpLinha eTipo, int iSinal, bool b)
        {
            Lines[i].TipoLinha = eTipo;
            Lines[i].Quantidade = iSinal;
            Lines[i].CodTaxaIVA = 0;
            Lines[i].TaxaIVA = 0;
        }

        public void CalculaDesconto(int i, bool b) => CalculaTotal(i);
        public void CalculaTotal(int i, ref bool bComissoes) => CalculaTotal(i);

        public void CalculaTotal(int i)
        {
            MovDocLin l = Lines[i];
            l.ValorMercadoria = l.Quantidade * l.PrecoUnitario * (1 - l.Desconto1 / 100) * (1 - l.Desconto2 / 100) * (1 - l.Desconto3 / 100)
                                - l.DescontoValor - l.DescontoValorUnit * l.Quantidade;
            l.ValorMercadoriaCIVA = l.ValorMercadoria * (1 + l.TaxaIVA / 100);
            l.ValorAPagar = l.ValorMercadoriaCIVA;
        }

        public void CalculaTotais()
        {
            for (int i = 1; i <= Lines.Count; i++)
                CalculaTotal(i);
            Cab.Total = Math.Round(Lines.Sum(l => l.ValorMercadoriaCIVA) * (1 - Cab.DescontoCab / 100) * (1 - Cab.DescontoFin / 100), 2);
        }

        public void AlteraStatusAnulado(bool bAnulado) => Cab.Anulado = bAnulado;

        public void AlteraStatusAnulado(bool bAnulado, ref bool bStockOk)
        {
            Cab.Anulado = bAnulado;
            bStockOk = true;
        }

        public void AlteraEntidade(TpEntidade eTipo, int iCodigo, bool b1) => AlteraEntidade(eTipo, iCodigo, b1, true);

        // Loads the entity's defaults onto the header.
        public void AlteraEntidade(TpEntidade eTipo, int iCodigo, bool b1, bool b2)
        {
            Cab.TipoEntidade = eTipo;
            Cab.CodEntidade = iCodigo;
            Entidade e = eTipo == TpEntidade.Cliente ? (Entidade)Dados.Ler<Cliente>("Clientes", iCodigo.ToString()) : Dados.Ler<Fornecedor>("Fornecedores", iCodigo.ToString());
            if (e == null)
                return;
            Cab.Nome = e.Nome;
            Cab.CodCondPag = e.CodCondPag;
            Cab.AbrevSubZona = e.AbrevSubZona;
            Cab.Mercado = e.MercadoSubZona;
            if (e is Cliente c)
                Cab.CodVendedor = c.CodigoVendedor;
        }

        public void AlteraDireccao(int iEntidade, int iDireccao, ref bool bAlterou)
        {
            Cab.Direccao = iDireccao;
            Direccao d = Dados.Ler<Direccao>("Direccoes", Dados.Chave(0, iEntidade, iDireccao));
            bAlterou = d != null;
            if (d == null)
                return;
            Cab.DescargaMorada = d.MoradaLin1;
            Cab.DescargaLocalidade = d.Localidade;
            Cab.DescargaCodigoPostal = d.Postal;
        }

        public void AddLinPag(ref int i)
        {
            LinesPag.Add(new MovDocLinPag());
            i = LinesPag.Count;
        }

        public MovDocLinPag LinhaPag(int i) => LinesPag[i];

        public void CalculaTotaisPag() => Cab.TotalPago = LinesPag.Sum(p => p.Valor);

        public void AlteraInfoCertificacao(string sPrograma, string sVersao, string sAssinatura, string sDocumento)
        {
            Cab.CertPrograma = sPrograma;
            Cab.CertVersao = sVersao;
            Cab.Assinatura = sAssinatura;
            Cab.CertDocumento = sDocumento;
        }

        public void SetCountLinNumSerie(int i, int iQuantos)
        {
            while (Lines[i].NumerosSerie.Count < iQuantos)
                Lines[i].NumerosSerie.Add("");
        }

        public void SetCountLinEncomIntegr(ref int i, ref int iIndice)
        {
            Lines[i].Integracoes.Add(new EncomIntegr());
            iIndice = Lines[i].Integracoes.Count;
        }

        public void SetIntegrAnulPend(ref int iIndice) => IntegrAnulPend = true;

        // Fails where the ERP lacks what the document needs: lines, the entity, the articles.
        public bool Validate(bool bPerguntas)
        {
            if (Lines.Count == 0)
                return Erro("DOC001", "O documento não tem linhas");
            string sTabela = Cab.TipoEntidade == TpEntidade.Cliente ? "Clientes" : "Fornecedores";
            if (!(Cab is MovStockCab) && Dados.Procurar(sTabela, Cab.CodEntidade.ToString()) == null)
                return Erro("DOC002", "A entidade " + Cab.CodEntidade + " não existe");
            for (int i = 1; i <= Lines.Count; i++)
                if (Lines[i].CodArtigo != "" && Dados.Procurar("Artigos", Lines[i].CodArtigo) == null)
                    return Erro("DOC003", "O artigo " + Lines[i].CodArtigo + " da linha " + i + " não existe");
            return Ok();
        }
    }

    public class MovVenda : MovDocumento<MovVendaCab>
    {
        public MovVendaCab Cabecalho => Cab;
        public string XmlLigacao { get; set; } = "";
        public List<EC748.CombustiveisInfConsumidor.Models.ISPCombustivel> LinhasISP { get; } = new List<EC748.CombustiveisInfConsumidor.Models.ISPCombustivel>();
        public List<EC748.CombustiveisInfConsumidor.Models.ISPCombustivelInfo> LinhasISPInfo { get; } = new List<EC748.CombustiveisInfConsumidor.Models.ISPCombustivelInfo>();
    }

    public class MovCompra : MovDocumento<MovCompraCab>
    {
        public MovCompraCab Cabecalho() => Cab;
        public void DelLinhas() => Lines.Clear();

        public void DelLinhasPag()
        {
            LinesPag.Clear();
            LinesPag.Add(new MovDocLinPag());
        }
    }

    public class MovEncomenda : MovDocumento<MovEncomendaCab>
    {
        public MovEncomendaCab Cabecalho => Cab;
    }

    public class MovStock : MovDocumento<MovStockCab>
    {
        public MovStockCab Cabecalho => Cab;
    }

    // Where a kind of document is kept, under (type, exercise, series, number).
    public class ColeccaoDocs<TDoc, TCab> where TDoc : MovDocumento<TCab>, new() where TCab : MovDocCab, new()
    {
        private readonly string sTabela;
        private readonly Mensagens oMensagens;

        internal ColeccaoDocs(string sTabela, Mensagens oMensagens)
        {
            this.sTabela = sTabela;
            this.oMensagens = oMensagens;
        }

        private static string Chave(MovDocCab c) => Dados.Chave(c.AbrevTpDoc, c.CodExercicio, c.CodSeccao, c.Numero);

        public TDoc GetNew(string sTpDoc) => GetNew(sTpDoc, "");

        public TDoc GetNew(string sTpDoc, string sSeccao)
        {
            TDoc d = new TDoc();
            d.Cab.AbrevTpDoc = sTpDoc;
            d.Cab.CodSeccao = sSeccao;
            d.DocDescricao = TipoDocumento.DescricaoDe("TiposDocumentos", sTpDoc);
            d.LinesPag.Add(new MovDocLinPag());
            return d;
        }

        public TDoc Find(string sTpDoc, string sExercicio, int iNumero, string sSeccao)
        {
            TDoc d = Dados.Ler<TDoc>(sTabela, Dados.Chave(sTpDoc, sExercicio, sSeccao, iNumero));
            if (d != null)
            {
                d.DocDescricao = TipoDocumento.DescricaoDe("TiposDocumentos", sTpDoc);
                return d;
            }
            d = GetNew(sTpDoc, sSeccao);
            d.Cab.CodExercicio = sExercicio;
            d.Cab.Numero = iNumero;
            return d;
        }

        public void Update(ref TDoc d)
        {
            Cliente c = d.Cab.TipoEntidade == TpEntidade.Cliente ? Dados.Ler<Cliente>("Clientes", d.Cab.CodEntidade.ToString()) : null;
            if (d.ControlaPlafond && c != null && c.CCPlafond > 0 && d.Cab.Total > c.CCPlafond
                && oMensagens.Pergunta("O total do documento excede o plafond do cliente (" + c.CCPlafond + "). Deseja continuar?", "Plafond") != DialogResult.Yes)
            {
                d.EtiErrorCode = "DOC004";
                d.EtiErrorDescription = "Plafond do cliente excedido";
                return;
            }
            if (d.Cab.IdMov == 0)
                d.Cab.IdMov = Dados.Registos(sTabela).Count() + 1;
            if (d.Cab is MovEncomendaCab)
                foreach (MovDocLin l in d.Lines)
                    l.QuantidadePend = l.Quantidade - l.QuantidadeSatisf;
            Dados.Guardar(sTabela, Chave(d.Cab), d);
            d.IsNew = d.Cab.IsNew = false;
            d.EtiErrorCode = "";
        }

        public void Update(ref TDoc d, ref bool bStock) => Update(ref d);
        public void Update(ref TDoc d, ref bool bStock, bool b) => Update(ref d);
    }

    public class MovVendas : ColeccaoDocs<MovVenda, MovVendaCab>
    {
        internal MovVendas(Mensagens m) : base("Vendas", m) { }

        public void Update(ref MovVenda d, ref bool bStock, bool b, TpLigacaoExtra eLigacao, string sXml)
        {
            d.XmlLigacao = sXml;
            Update(ref d);
        }
    }

    public class Movimentos
    {
        public MovVendas MovVendas { get; }
        public ColeccaoDocs<MovEncomenda, MovEncomendaCab> MovEncomendasCli { get; }
        public ColeccaoDocs<MovEncomenda, MovEncomendaCab> MovEncomendasFor { get; }
        public ColeccaoDocs<MovCompra, MovCompraCab> MovCompras { get; }
        public ColeccaoDocs<MovStock, MovStockCab> MovStocks { get; }
        public MovLiquidacoes MovLiquidacoes { get; } = new MovLiquidacoes();
        public MovTesReais MovTesReais { get; } = new MovTesReais();

        internal Movimentos(Mensagens m)
        {
            MovVendas = new MovVendas(m);
            MovEncomendasCli = new ColeccaoDocs<MovEncomenda, MovEncomendaCab>("EncomendasCli", m);
            MovEncomendasFor = new ColeccaoDocs<MovEncomenda, MovEncomendaCab>("EncomendasFor", m);
            MovCompras = new ColeccaoDocs<MovCompra, MovCompraCab>("Compras", m);
            MovStocks = new ColeccaoDocs<MovStock, MovStockCab>("Stocks", m);
        }
    }
}
