// Stand-in for the ERP's fuel-tax extension (customisation 748): it keeps the fuel-tax lines and
// their information lines it is given on the sales document.
using System.Collections.Generic;
using Eticadata.ERP;

namespace EC748.CombustiveisInfConsumidor.Models
{
    public class ISPCombustivel
    {
        public string ISPCateg { get; set; } = "";
        public double ISPTaxa { get; set; }
        public double ISPUnid { get; set; }
        public double Quantidade { get; set; }
        public double TaxaCalculada { get; set; }
        public string TipoComb { get; set; } = "";
    }

    public class ISPCombustivelInfo
    {
        public string EmissaoUnidade { get; set; } = "";
        public double EmissaoCO2 { get; set; }
        public double FossilPerc { get; set; }
        public string ISPCategoria { get; set; } = "";
        public string ISPNomenclatura { get; set; } = "";
        public double RenovavelPerc { get; set; }
        public double SobreCusto { get; set; }
        public string tpCombustivel { get; set; } = "";
    }
}

namespace EC748.CombustiveisInfConsumidor.Extensions
{
    public static class MovVendaExtensions
    {
        public static void AddISPLines(this MovVenda oVenda, List<Models.ISPCombustivel> lstLinhas) => oVenda.LinhasISP.AddRange(lstLinhas);
        public static void AddISPInfoLines(this MovVenda oVenda, List<Models.ISPCombustivelInfo> lstLinhas) => oVenda.LinhasISPInfo.AddRange(lstLinhas);
    }
}
