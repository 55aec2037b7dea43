/*
 * Checks how purchases, supplier orders and stock transfers reach the ERP file: each test starts a
 * fresh Ambiente, adjusts sample rows with SQL, runs VendasTests.Documento for one document type,
 * which leaves any error in a.Erro, and reads the written record back by a key such as
 * "VFA|2026|A|1", taking lines and payments through LinhasDe.
 */
using System.Linq;
using System.Xml.Linq;
using Xunit;
using static ZalnoLin.Tests.VendasTests;

namespace ZalnoLin.Tests
{
    // The shipped sample's purchase CP A/1 (5 x A1 at 6, lot LC1, cash 36.90), supplier order
    // EF A/1 (10 x A1 at 6, lot LF1) and stock transfer TS A/1 (4 x A1, lot L9, A1 to A2).
    public class ComprasStockTests
    {
        [Fact]
        public void pDocCompra_GravaEReenviadoSubstituiLinhasEPagamentos()
        {
            using (Ambiente a = new Ambiente())
            {
                Assert.True(Documento(a, "CP"), a.Erro);
                // The second send carries a total with float noise; the record must then show
                // 36.9, one line and one payment, so a resend replaces lines and payments instead
                // of adding to them.
                a.Sql("update DCC set DCCTDC = '36.900000000000006' where DCCTPD = 'CP'");
                Assert.True(Documento(a, "CP"), a.Erro);
                XElement d = a.Erp("Compras", "VFA|2026|A|1");
                Assert.Equal("36.9", (string)d.Element("Cab").Attribute("Total"));
                Assert.Equal("50", (string)d.Element("Cab").Attribute("CodEntidade"));
                Assert.Equal("A1:LC1", string.Join(",", LinhasDe(d).Select(l => (string)l.Attribute("CodArtigo") + ":" + (string)l.Attribute("Lote"))));
                Assert.Equal("CX:36.9", string.Join(",", LinhasDe(d, "LinesPag").Select(p => (string)p.Attribute("CodContaTes") + ":" + (string)p.Attribute("Valor"))));
            }
        }

        [Fact]
        public void pDocCompra_AnuladaComDCCANU()
        {
            using (Ambiente a = new Ambiente())
            {
                // DCCANU 'S' must set Anulado on the ERP header.
                a.Sql("update DCC set DCCANU = 'S' where DCCTPD = 'CP'");
                Assert.True(Documento(a, "CP"), a.Erro);
                Assert.Equal("True", (string)a.Erp("Compras", "VFA|2026|A|1").Element("Cab").Attribute("Anulado"));
            }
        }

        [Fact]
        public void pDocCompra_CamposDeUtilizadorDoCabecalhoLinhaEPagamento()
        {
            using (Ambiente a = new Ambiente())
            {
                // Each FMDefValue reads "index.name": the header field is named by the part after
                // the dot (CDU_Obra), while the line and payment fields are named by the index (4
                // and 3); R1 is the sample payment's own NMC value, as the test does not set it.
                a.Sql("insert into MSFMP (FMTable, FMField, FMDefValue) values ('DCC', 'SU1', '2.CDU_Obra'), ('DCL', 'SU1', '4.CDU_Palete'), ('DCP', 'NMC', '3.CDU_Recibo');" +
                      "update DCC set DCCSU1 = 'OB7' where DCCTPD = 'CP'; update DCL set DCLSU1 = 'P2' where DCLTPD = 'CP';");
                Assert.True(Documento(a, "CP"), a.Erro);
                XElement d = a.Erp("Compras", "VFA|2026|A|1");
                // Reads only the first Campo under CamposAdicionais.
                string Campo(XElement e) => (string)e.Element("CamposAdicionais").Element("Campo").Attribute("Nome") + "=" + (string)e.Element("CamposAdicionais").Element("Campo").Attribute("Valor");
                Assert.Equal("CDU_Obra=OB7", Campo(d.Element("Cab")));
                Assert.Equal("4=P2", Campo(LinhasDe(d)[0]));
                Assert.Equal("3=R1", Campo(LinhasDe(d, "LinesPag")[0]));
            }
        }

        [Fact]
        public void pDocCompra_FornecedorDeUmDigito()
        {
            using (Ambiente a = new Ambiente(bAbrir: false))
            {
                // The supplier is renamed to 7 in erp.xml before the session is opened with Abre;
                // the purchase then names supplier 7, which must be written as 7 unchanged.
                a.EditaErp(r => r.Element("Fornecedores").Element("Fornecedor").SetAttributeValue("Chave", "7"));
                a.Abre();
                a.Sql("update DCC set DCCCLI = '7' where DCCTPD = 'CP'");
                Assert.True(Documento(a, "CP"), a.Erro);
                Assert.Equal("7", (string)a.Erp("Compras", "VFA|2026|A|1").Element("Cab").Attribute("CodEntidade"));
            }
        }

        [Fact]
        public void pDocEncomendaFornecedor_GravaComUmLotePorLinha()
        {
            using (Ambiente a = new Ambiente())
            {
                // Same float-noise check as for CP: 73.80000000000001 must be written as 73.8.
                a.Sql("update DCC set DCCTDC = '73.80000000000001' where DCCTPD = 'EF'");
                Assert.True(Documento(a, "EF"), a.Erro);
                XElement d = a.Erp("EncomendasFor", "EFO|2026|A|1");
                Assert.Equal("73.8", (string)d.Element("Cab").Attribute("Total"));
                Assert.Single(LinhasDe(d));
                Assert.Equal("LF1", (string)LinhasDe(d)[0].Attribute("Lote"));
            }
        }

        [Fact]
        public void pDocEncomendaFornecedor_DoisLotesNaMesmaLinha()
        {
            using (Ambiente a = new Ambiente())
            {
                a.Sql("insert into DCT (DCTEXR, DCTTPD, DCTSER, DCTNDC, DCTLIN, DCTLOT, DCTQTD) values ('2026', 'EF', 'A', '1', '1', 'LF2', '1');");
                Assert.False(Documento(a, "EF"));
                Assert.Equal("Erro de configurações do LORREVEX, deve ter configurado nas opções avançadas de documentos o parametro 'Um lote por linha' = Sim", a.Erro);
                Assert.Null(a.Erp("EncomendasFor", "EFO|2026|A|1"));
            }
        }

        /// <summary>
        /// Origin and line warehouse of TS A/1 come from MSDOC: DOCArmazem 2 or DOCDirection 2 give
        /// origin A1 and line A2, while DOCDirection 3 swaps them to origin A2 and line A1; lot L9
        /// and quantity 4 stay the same in every case.
        /// </summary>
        [Theory]
        [InlineData("2", "", "A1", "A2")]
        [InlineData("", "2", "A1", "A2")]
        [InlineData("", "3", "A2", "A1")]
        public void pDocStock_ArmazensPelaConfiguracaoDoDocumento(string sArmazem, string sDireccao, string sOrigem, string sLinha)
        {
            using (Ambiente a = new Ambiente())
            {
                // Both fields are written in every case, the empty string clearing the one a case
                // does not use.
                a.Sql("update MSDOC set DOCArmazem = '" + sArmazem + "', DOCDirection = '" + sDireccao + "' where DOCMSS = 'TS'");
                Assert.True(Documento(a, "TS"), a.Erro);
                XElement d = a.Erp("Stocks", "TRF|2026|A|1");
                Assert.Equal(sOrigem, (string)d.Element("Cab").Attribute("ArmazemOrigem"));
                XElement l = LinhasDe(d).Single();
                Assert.Equal(sLinha + ":L9:4", (string)l.Attribute("CodArmazem") + ":" + (string)l.Attribute("Lote") + ":" + (string)l.Attribute("Quantidade"));
            }
        }
    }
}
