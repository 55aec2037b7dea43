// Stand-in for the ERP's SDK (Eticadata): service (repair) orders, kept in the data file under
// (series, type, terminal, number), and the equipment they are made for.
using System;
using System.Collections.Generic;
using System.Linq;
using Eticadata.ERP.AutoGestEnums;
using static Eticadata.ERP.EtiEnums;

namespace Eticadata.ERP
{
    /// <summary>
    /// Orders and equipment here are read from and written to the XML data file rather than to the
    /// ERP's SQL Server database.
    /// </summary>
    public class MovAPVReparacaoCab : RegistoEti
    {
        public string CodSerie { get; set; } = "";
        public string CodTipo { get; set; } = "";
        public string Terminal { get; set; } = "";
        public int Numero { get; set; }
        public string NumeroStr { get; set; } = "";
        public string DocumReparacaoInterna { get; set; } = "";
        public string CodTipoAPV { get; set; } = "";
        public string Descricao { get; set; } = "";
        public DateTime DataAbertura { get; set; }
        public DateTime DataEntrada { get; set; }
        public string HoraEntrada { get; set; } = "";
        public DateTime DataMov { get; set; }
        public DateTime DataPronto { get; set; }
        public string HoraPronto { get; set; } = "";
        public DateTime DataAlteracaoEstado { get; set; }
        public string CodDepartamento { get; set; } = "";
        public int CodFuncionario { get; set; }
        public string NomeContacto { get; set; } = "";
        public string NomeFornecedorCmpDef { get; set; } = "";
        public int CodEntidade { get; set; }
        public int Direccao { get; set; }
        public string CVDCodPostal { get; set; } = "";
        public string CVDEmail { get; set; } = "";
        public string CVDLocalidade { get; set; } = "";
        public string CVDMorada { get; set; } = "";
        public string CVDNome { get; set; } = "";
        public string CVDNumContrib { get; set; } = "";
        public string CVDTelefone { get; set; } = "";
        public string ChaveEquipamento { get; set; } = "";
        public string CodEstado { get; set; } = "";
        public bool Anulado { get; set; }
        public string Obs { get; set; } = "";
        public string Solucao { get; set; } = "";
        public double Total { get; set; }
    }

    public class MovAPVReparacaoItensActividade
    {
        public int NumLinha { get; set; }
        public int IdNumLinha { get; set; }
        public int Nodo { get; set; }
        public int NodoPai { get; set; }
        public string Componente { get; set; } = "";
        public string CodTipoActividade { get; set; } = "";
        public int CodFuncionario { get; set; }
        public int TpEntidadeActividade { get; set; }
        public string CodDepartamento { get; set; } = "";
        public DateTime DataInicio { get; set; }
        public string HoraInicio { get; set; } = "";
        public string ObsActividade { get; set; } = "";
        public bool Solicitado { get; set; }
        public bool Efectuado { get; set; }
        public bool Gerado { get; set; }
        public double TempoPrevisto { get; set; }
        public double TempoReal { get; set; }
    }

    public class Actividades : List<MovAPVReparacaoItensActividade>
    {
        public MovAPVReparacaoItensActividade CreateNew() => new MovAPVReparacaoItensActividade { NumLinha = Count + 1 };
        public void RemoveAll() => Clear();
    }

    public class MovAPVReparacaoLinNrSerie
    {
        public string NrSerie1 { get; set; } = "";
        public int NumLinha { get; set; }
        public int NumLinhaNS { get; set; }
        public int TipoLinhaOR { get; set; }
    }

    public class LinhasNrSerie : List<MovAPVReparacaoLinNrSerie>
    {
        public MovAPVReparacaoLinNrSerie CreateNew() => new MovAPVReparacaoLinNrSerie();
    }

    public class MovAPVReparacaoLin
    {
        public TpLinhaOficinas TipoLinhaOR { get; set; }
        public bool QuietModeSetInfo { get; set; }
        public bool PrecoCustoLin { get; set; }
        public string CodArtigo { get; set; } = "";
        public string CodDepartamento { get; set; } = "";
        public int CodEntPagador { get; set; }
        public int CodFuncionario { get; set; }
        public int CodTaxaIVA { get; set; }
        public double TaxaIVA { get; set; }
        public eTpCustoLinhaOR TipoCusto { get; set; }
        public double PrecoUnitario { get; set; }
        public DateTime DataInicio { get; set; }
        public DateTime DataFim { get; set; }
        public bool NaoSujDescontoCab { get; set; }
        public double Desconto1 { get; set; }
        public double Desconto2 { get; set; }
        public double Desconto3 { get; set; }
        public double Quantidade { get; set; }
        public double QuantidadePrevista { get; set; }
        public double QuantidadeReal { get; set; }
        public bool SujeitoRetIRS { get; set; }
        public TpPagadorOficinas TpEntPagador { get; set; }
        public int IdActividade { get; set; }
        public int IdNumLinha { get; set; }
        public string CodArmazem { get; set; } = "";
        public string CodLocalizacao { get; set; } = "";
        public bool NaoMovStk { get; set; }
        public string CodLote { get; set; } = "";
        public double Total { get; set; }
        public LinhasNrSerie LinhasNrSerie { get; } = new LinhasNrSerie();
    }

    public class MovAPVReparacao : RegistoEti
    {
        public MovAPVReparacaoCab Cabecalho { get; set; } = new MovAPVReparacaoCab();
        public Actividades Actividades { get; } = new Actividades();
        public List<MovAPVReparacaoLin> LinhasMateriais { get; } = new List<MovAPVReparacaoLin>();

        // Today's dates and one default activity.
        public void SetDefaultValues()
        {
            Cabecalho.DataAbertura = DateTime.Today;
            Cabecalho.DataMov = DateTime.Today;
            Actividades.Add(Actividades.CreateNew());
        }

        public void AlteraCliente(int iCliente, bool b)
        {
            Cliente c = Dados.Ler<Cliente>("Clientes", iCliente.ToString());
            Cabecalho.CodEntidade = iCliente;
            Cabecalho.CVDNome = c?.Nome ?? "";
            Cabecalho.CVDMorada = c?.MoradaLin1 ?? "";
            Cabecalho.CVDNumContrib = c?.NumContrib ?? "";
        }

        public void AlteraEquipamento(string sChave) => Cabecalho.ChaveEquipamento = sChave;

        public void set_CampoAdicionalCab(string sNome, string sValor) => Cabecalho.set_CampoAdicional(sNome, sValor);

        // A new material or service line, added to the order's lines.
        public MovAPVReparacaoLin NovaLinha(TpLinhaOficinas eTipo, bool b)
        {
            MovAPVReparacaoLin l = new MovAPVReparacaoLin { TipoLinhaOR = eTipo };
            LinhasMateriais.Add(l);
            return l;
        }

        public void CalculaTotaisLinha(MovAPVReparacaoLin l)
        {
            l.Total = l.Quantidade * l.PrecoUnitario * (1 - l.Desconto1 / 100) * (1 - l.Desconto2 / 100) * (1 - l.Desconto3 / 100) * (1 + l.TaxaIVA / 100);
        }

        public void CalculaTotais()
        {
            LinhasMateriais.ForEach(CalculaTotaisLinha);
            Cabecalho.Total = Math.Round(LinhasMateriais.Sum(l => l.Total), 2);
        }

        // The customer and every line's article must exist in the ERP.
        public bool Validate(ref List<string> lstErros)
        {
            if (Dados.Procurar("Clientes", Cabecalho.CodEntidade.ToString()) == null)
                lstErros.Add("O cliente " + Cabecalho.CodEntidade + " não existe");
            lstErros.AddRange(LinhasMateriais.Where(l => Dados.Procurar("Artigos", l.CodArtigo) == null).Select(l => "O artigo " + l.CodArtigo + " não existe"));
            return lstErros.Count == 0 ? Ok() : Erro("APV001", string.Join("; ", lstErros));
        }
    }

    public class MovimentosAPV
    {
        public MovAPVReparacoes MovAPVReparacoes { get; } = new MovAPVReparacoes();
    }

    public class MovAPVReparacoes
    {
        // The stored order, or an empty one whose Cabecalho.Numero is 0.
        public MovAPVReparacao Find(string sSerie, string sTipo, string sTerminal, int iNumero)
        {
            return Dados.Ler<MovAPVReparacao>("Reparacoes", Dados.Chave(sSerie, sTipo, sTerminal, iNumero)) ?? new MovAPVReparacao();
        }

        public MovAPVReparacao GetNew(string sSerie, string sTipo, string sTerminal)
        {
            MovAPVReparacao r = new MovAPVReparacao();
            r.Cabecalho.CodSerie = sSerie;
            r.Cabecalho.CodTipo = sTipo;
            r.Cabecalho.Terminal = sTerminal;
            return r;
        }

        public void Update(MovAPVReparacao r, bool b1, bool b2)
        {
            MovAPVReparacaoCab c = r.Cabecalho;
            Dados.Guardar("Reparacoes", Dados.Chave(c.CodSerie, c.CodTipo, c.Terminal, c.Numero), r);
            r.IsNew = c.IsNew = false;
        }
    }

    public class APVEquipamento : RegistoEti
    {
        public string Chave { get; set; } = "";
        public string NumSerie1 { get; set; } = "";
        public DateTime DataAbertura { get; set; }
        public int TipoEquipamento { get; set; }
        public string CodMarca { get; set; } = "";
        public string CodModelo { get; set; } = "";

        public bool Validate(ref List<string> lstErros)
        {
            if (Chave.Trim() == "")
                lstErros.Add("A chave do equipamento é obrigatória");
            return lstErros.Count == 0 ? Ok() : Erro("EQP001", string.Join("; ", lstErros));
        }
    }

    public class TabelasAPV
    {
        public Equipamentos Equipamentos { get; } = new Equipamentos();
    }

    public class Equipamentos : TabelaEti<APVEquipamento>
    {
        public Equipamentos() : base("Equipamentos") { }
        public APVEquipamento Find(string sChave) => Procura(sChave, e => e.Chave = sChave);
        public void Update(ref APVEquipamento e) => Grava(e.Chave, e);
    }
}
