// Stand-in for the ERP's SDK (Eticadata): the enumerations the driver names. Several names stand
// for one value where the driver's files use different names for it.
namespace Eticadata.ERP
{
    public static class EtiEnums
    {
        public enum TpProcuraArtigo { Encontrou, ByCode, Todas, tpNormal, NaoEncontrou }

        public enum TpLinha
        {
            Artigo = 1, Produto = 2, MecMaisOuMenos = 4, tpLinSegmento = 8, tpFormula = 16,
            Servicos = 32, Descricao = 64, tpDescontoFinan = 128, Artigo_Acerto_Diversos = 256
        }

        public enum TpEntidade { Cliente = 0, tpCliente = 0, Fornecedor = 1, Fornecedor1 = 1 }

        public enum TpMercado : byte
        {
            Nacional = 0, MercadoInterno = 0, EM = 0, tpNac = 0,
            Extracomunitário = 1, MercadoExternoForaEU = 1, EC = 1, tpEst = 1,
            Intracomunitário = 2, MercadoExternoIntraEU = 2, EE = 2, tpCEE = 2
        }

        public enum TpLigacaoExtra { Nenhuma, PreVendas, ChamadoPorOutraTransacao }

        public enum TpTESDocumentoOrigem { Documento }

        public enum TpLinhaOficinas { Intervencao, LinhaServico }

        public enum TpPagadorOficinas { Cliente }
    }
}

namespace Eticadata.ERP.AutoGestEnums
{
    public enum eTpCustoLinhaOR { PrecoMedioFixo }
}
