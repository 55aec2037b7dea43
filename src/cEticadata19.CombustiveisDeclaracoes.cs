/*
 * Adds fuel tax data to a sales document that is held in static fields of this partial class.
 * Combustiveis reads fuel attributes for the given article codes. It totals the matching document
 * lines by ISP category and rate, then passes ISP lines and emission info lines to the static
 * EtiVenda. The other members are static document, entity and flag fields shared by all code of
 * the class, plus a small holder of three strings.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Windows.Forms;

using MSSDatabase;
using SQLiteUtils;

using Eticadata.ERP; 

using MSSDUtils;

using EC748.CombustiveisInfConsumidor.Extensions;

namespace ZalnoLin
{
    public partial class cEticadata19
    {
        /// <summary>
        /// Returns true only when the query yields rows and every line was added. sRefComb is
        /// placed into the SQL IN list as given, so it must already be valid list text. dtDCL needs
        /// a string column DCLSU4 and decimal columns DCLSU9, DCLQTM and DCLSU8.
        /// </summary>
        private static bool Combustiveis(string sRefComb, DataRow[] dtDCL, out string sMsg)
        {
            bool boRes = false;

            try
            {
                // GROUP BY over every selected column removes duplicate attribute rows, and ORDER
                // BY 1 sorts by category so that each category's rows come together.
                DataTable dtCombustivel = cDatabase.ERP_RunQryWithResult("select strISPCategoria,fltISPValor,fltISPUnidValor,strTpCombustivel,strEmissaoUnid,fltEmissaoCO2,fltPercFossil,strNomenclatura,fltPercRenovavel,fltSobrecustoBio from Tbl_Gce_Artigos_Combustiveis with (nolock) where strCodigoArt IN(" + sRefComb + ") GROUP BY strISPCategoria,fltISPValor,fltISPUnidValor,strTpCombustivel,strEmissaoUnid,fltEmissaoCO2,fltPercFossil,strNomenclatura,fltPercRenovavel,fltSobrecustoBio ORDER BY 1", out sMsg);

                // A non-empty query message becomes an exception, so the catch replaces sMsg with
                // this fixed text.
                if (sMsg != "")
                    throw new Exception("Erro ao ler os dados dos combustiveis!");

                // A null or empty result leaves boRes false and sMsg empty.
                if (dtCombustivel != null && dtCombustivel.Rows.Count > 0)
                {
                    // A category's ISP lines are added once, for the first of its rows.
                    HashSet<string> hsCategorias = new HashSet<string>();
                    foreach (DataRow dtrowt in dtCombustivel.Rows)
                    {
                        // Keeps the document rows of this category and sums them per rate. For
                        // example, rows (QTM 2, SU8 10, SU9 0.5) and (QTM 1, SU8 5, SU9 0.5) form
                        // one group with QTD 2*10+1*5 = 25 and TOTAL 25*0.5 = 12.5.
                        var agrupado = dtDCL.Where(x => x.Field<string>("DCLSU4") == dtrowt[0].ToString())
                                            .Select(x => new {
                                                DCLSU4 = x.Field<string>("DCLSU4"),
                                                DCLSU9 = x.Field<decimal>("DCLSU9"),
                                                DCLQTM = x.Field<decimal>("DCLQTM"),
                                                DCLSU8 = x.Field<decimal>("DCLSU8")
                                            }).GroupBy(x => new { x.DCLSU4, x.DCLSU9 }).Select(g => new
                                            {
                                                g.Key,
                                                QTD = g.Sum(x => x.DCLQTM * x.DCLSU8),
                                                TOTAL = g.Sum(x => x.DCLQTM * x.DCLSU8 * x.DCLSU9)
                                            }).ToList();

                        // Add returns false for a category already seen. A category with several
                        // attribute rows therefore gets its ISP lines only once, taking the unit
                        // and fuel type from its first row.
                        if (hsCategorias.Add(dtrowt[0].ToString()))
                            EtiVenda.AddISPLines(
                                agrupado.Select(g =>
                                        new EC748.CombustiveisInfConsumidor.Models.ISPCombustivel() {
                                            ISPCateg         = g.Key.DCLSU4,
                                            ISPTaxa          = Convert.ToDouble(g.Key.DCLSU9),
                                            ISPUnid          = cConversions.sysStringToDouble(dtrowt[2].ToString()),
                                            Quantidade       = Convert.ToDouble(g.QTD),
                                            TaxaCalculada    = Convert.ToDouble(g.TOTAL),
                                            TipoComb         = dtrowt[3].ToString()
                                        }
                                ).ToList());

                        // One info line is added for every attribute row, even when its category
                        // repeats. ISPCategoria is read from the first group, which always carries
                        // this row's category because of the filter above.
                        EtiVenda.AddISPInfoLines(
                            new List<EC748.CombustiveisInfConsumidor.Models.ISPCombustivelInfo>()
                            {
                                new EC748.CombustiveisInfConsumidor.Models.ISPCombustivelInfo()
                                {
                                    EmissaoUnidade     = dtrowt[4].ToString(),
                                    EmissaoCO2         = cConversions.sysStringToDouble(dtrowt[5].ToString()),
                                    FossilPerc         = cConversions.sysStringToDouble(dtrowt[6].ToString()),
                                    ISPCategoria       = agrupado[0].Key.DCLSU4,
                                    ISPNomenclatura    = dtrowt[7].ToString(),
                                    RenovavelPerc      = cConversions.sysStringToDouble(dtrowt[8].ToString()),
                                    SobreCusto         = cConversions.sysStringToDouble(dtrowt[9].ToString()),
                                    tpCombustivel      = dtrowt[3].ToString()
                                }
                            }
                        );
                    }

                    boRes = true;
                }
            }
            catch (Exception ex)
            {
                // An exception with an empty message gets a generic text, so a false result after
                // an exception always comes with a message.
                if (ex.Message == "")
                    sMsg = "Erro ao inserir os dados referentes aos combustiveis!";
                else
                    sMsg = ex.Message;
            }

            return boRes;
        }

        public cEticadata19()
        {
        }

        /// <summary>
        /// Static state shared by every method of the class. Combustiveis calls through EtiVenda,
        /// so it must refer to a document first; a null value throws inside the try, and the
        /// exception's text ends up in sMsg.
        /// </summary>
        private static Cliente EtiCliente = null;
        private static Fornecedor EtiFornecedor = null;
        private static MovVenda EtiVenda = null;
        private static MovVenda EtiVendaOrigem = null;
        private static MovVendaCab EtiVendaCab = null;
        private static MovCompra EtiCompra = null;
        private static MovCompraCab EtiCompraCab = null;
        private static MovEncomenda Order = null;
        private static MovEncomenda supplierOrder = null;
        private static MovEncomendaCab orderHeader = null;
        private static MovEncomendaCab supplierOrderHeader = null;
        private static MovStock EtiStock = null;
        private static MovStockCab EtiStockCab = null;
        private static MovLiquidacao EtiRec = null;
        private static MovLiquidacaoCab EtiRecCab = null;
        private static MovLiquidacaoLin EtiRecLin = null;
        private static MovLiquidacaoLinPend EtiRecLinPend = null;
        private static MovTesPrevReal EtiDespesa = null;
        private static Empresa Company = null;
        private static Direccao EtiDireccao = null;
        private static Contacto EtiContacto = null;

        /// <summary>
        /// Flags and counters keep these values until code assigns them. bVerificaStock,
        /// bStockDisponivel, bMargemValida and bRecalcComissoes start true, and the other flags
        /// start false.
        /// </summary>
        private static bool bAfectaOutrasLinhas = false;
        private static bool bAssociacoesFixas = false;
        private static bool bAssociacoesLivres = false;
        private static bool bVerificaStock = true;
        private static bool bStockDisponivel = true;
        private static bool bFamPararQtd = false;
        private static bool bFamPararPreco = false;
        private static bool bMargemValida = true;
        private static bool bRecalcComissoes = true;
        private static bool bInStockDisponivel = false;
        private static bool bSTKImpeditivo = false;
        private static int iTotalDocs = 0;
        private static int iTotalDocsCache = 0;
        private static string sRefComb = "";

        /// <summary>
        /// Keeps a field name, a value and a third string together, all set through the constructor
        /// and open to change through the public setters.
        /// </summary>
        private class camposUtilizador
        {
            public camposUtilizador(string sCampo, string sValue, string sIndica)
            {
                this.sCampo = sCampo;
                this.sValue = sValue;
                this.sIndica = sIndica;
            }

            public string sCampo { get; set; }
            public string sValue { get; set; }
            public string sIndica { get; set; }
        }
    }
}
