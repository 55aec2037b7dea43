/*
 * Tests the receipt and expense exports against the test environment. Each test builds an
 * Ambiente, edits the sample tables with SQL or parameters, and calls pRecibo through Recibo or
 * calls pDespesa directly. It then reads back what the ERP side stored and checks its attributes.
 * DuasFaturas depends on VendasTests.Documento and has to run before Recibo, so that both invoices
 * the receipt settles already exist. Gravado returns null when no receipt was stored, which the
 * failure cases assert.
 */
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using static ZalnoLin.Tests.VendasTests;

namespace ZalnoLin.Tests
{
    // The shipped sample's receipt RC A/1 settles invoice FT A/1 (41.22) in cash; its expense
    // D/1 of 15.50 is paid to supplier 50.
    public class RecibosDespesasTests
    {
        private static bool Recibo(Ambiente a)
        {
            // Takes the receipt header row and all of its line and payment rows. A false return
            // leaves the message in a.Erro, and each Assert.True shows that message as its failure
            // text.
            return cEticadata19.pRecibo(a.Linha("RCC"), a.Linhas("RCL"), a.Linhas("RCP"), null, a.Vendedor, "EUR", "", out a.Erro);
        }

        private static XElement Gravado(Ambiente a) => a.Erp("Liquidacoes", "REC|2026|A|1");

        // Saves the sample invoice as FT A/1 and as FT A/2.
        private static void DuasFaturas(Ambiente a)
        {
            Assert.True(Documento(a, "FT"), a.Erro);
            // Renumbers every FT row in the four document tables from 1 to 2 after the first save,
            // so the second Documento call reads the same sample rows as document 2.
            a.Sql("update DCC set DCCNDC = '2' where DCCTPD = 'FT'; update DCP set DCPNDC = '2' where DCPTPD = 'FT';" +
                  "update DCL set DCLNDC = '2' where DCLTPD = 'FT'; update DCT set DCTNDC = '2' where DCTTPD = 'FT';");
            Assert.True(Documento(a, "FT", "2"), a.Erro);
            // The sample receipt settles only FT A/1. This extra line claims FT A/2 for the full
            // 41.22, so RC A/1 settles 82.44 in all.
            a.Sql("insert into RCL (RCLTPD, RCLSER, RCLNDC, RCLDOT, RCLDOS, RCLDON, RCLDOE, RCLDDO, RCLVLO, RCLVLR) values ('RC', 'A', '1', 'FT', 'A', '2', '2026', '20260110', '41.22', '41.22');");
        }

        /// <summary>
        /// Runs the same receipt with the multi-company display parameter at "0" and at "1"; the
        /// stored lines and payments are expected to be identical both ways.
        /// </summary>
        [Theory]
        [InlineData("0")]
        [InlineData("1")]
        public void pRecibo_LiquidaDuasFaturasComPagamentos(string sMultiEmpresa)
        {
            using (Ambiente a = new Ambiente())
            {
                a.Par("CFGModoMultiEmpresaDisplay", sMultiEmpresa);
                DuasFaturas(a);
                // Sets the existing payment to 50 and adds a cheque of 32.44. Together they make
                // 82.44, which equals the two settled invoices of 41.22 each.
                a.Sql("update RCP set RCPVLD = '50'; insert into RCP (RCPTPD, RCPSER, RCPNDC, RCPTIP, RCPVLC, RCPBAN, RCPNMC) values ('RC', 'A', '1', 'CHQ', '32.44', 'BPI', '77');");
                Assert.True(Recibo(a), a.Erro);
                XElement r = Gravado(a);
                // The invoice type reaches the ERP as FAC rather than FT, and each line is
                // expected to settle its invoice in full.
                Assert.Equal("FAC 1:41.22,FAC 2:41.22", string.Join(",", LinhasDe(r).Select(l => (string)l.Attribute("AbrevTpDocPend") + " " + (string)l.Attribute("NumeroPend") + ":" + (string)l.Attribute("Atribuido"))));
                Assert.Equal("CX:50,CHQ:32.44", string.Join(",", LinhasDe(r, "LinesPag").Select(p => (string)p.Attribute("CodContaTes") + ":" + (string)p.Attribute("Valor"))));
                Assert.Equal("1", (string)r.Element("Cabecalho").Attribute("TpCalcular"));
            }
        }

        [Fact]
        public void pRecibo_DescontoRepartidoAUltimaLinhaLevaORestante()
        {
            using (Ambiente a = new Ambiente())
            {
                DuasFaturas(a);
                // Puts a 10 rate and an 8.25 discount value on the receipt header, to be split
                // over the two settled lines.
                a.Sql("update RCC set RCCTXD = '10', RCCVLD = '8.25'");
                Assert.True(Recibo(a), a.Erro);
                XElement[] l = LinhasDe(Gravado(a));
                // Attributes are written with a dot decimal separator, so they are parsed with the
                // invariant culture regardless of the machine's locale.
                double Valor(XElement e, string s) => double.Parse((string)e.Attribute(s), CultureInfo.InvariantCulture);
                // Half of 8.25 is 4.125. The first line gets 4.12, and the last line takes the
                // remainder 8.25 - 4.12 = 4.13, so no cent is lost. The settled amounts follow:
                // 41.22 - 4.12 = 37.10 and 41.22 - 4.13 = 37.09.
                Assert.Equal(4.12, Valor(l[0], "Descontos"), 6);
                Assert.Equal(37.10, Valor(l[0], "Atribuido"), 6);
                Assert.Equal(4.13, Valor(l[1], "Descontos"), 6);
                Assert.Equal(37.09, Valor(l[1], "Atribuido"), 6);
            }
        }

        /// <summary>
        /// When the receipt's own flag is set, it decides TpCalcular: S gives 1 and N gives 2. When
        /// the flag is empty, the terminal's TERVAL decides in the same way.
        /// </summary>
        [Theory]
        [InlineData("S", "N", "1")]
        [InlineData("N", "S", "2")]
        [InlineData("", "S", "1")]
        [InlineData("", "N", "2")]
        public void pRecibo_ImpostosIncluidosPeloReciboOuPeloTerminal(string sAcl, string sDvs, string sTpCalcular)
        {
            using (Ambiente a = new Ambiente())
            {
                Assert.True(Documento(a, "FT"), a.Erro);
                // Twelve separators turned into char(7) place sAcl in the thirteenth ACL field and
                // leave every earlier field empty.
                a.Sql("update RCC set RCCACL = replace('||||||||||||" + sAcl + "', '|', char(7)); update MSTER set TERVAL = '" + sDvs + "';");
                Assert.True(Recibo(a), a.Erro);
                Assert.Equal(sTpCalcular, (string)Gravado(a).Element("Cabecalho").Attribute("TpCalcular"));
            }
        }

        /// <summary>
        /// Covers two cases, a receipt line pointing at invoice 9, which was never saved, and an
        /// invoice saved for customer 2. Both must give the same message and store no receipt.
        /// </summary>
        [Theory]
        [InlineData("update RCL set RCLDON = '9'")]
        [InlineData("update DCC set DCCCLI = '2' where DCCTPD = 'FT'")]
        public void pRecibo_DocumentoOrigemQueNaoExisteOuEDeOutroCliente(string sSql)
        {
            using (Ambiente a = new Ambiente(bAbrir: false))
            {
                // The ERP data can only be edited before Abre, hence bAbrir false. Customer 2 is
                // added so that the invoice with DCCCLI 2 can itself be saved.
                a.EditaErp(r => r.Element("Clientes").Add(new XElement("Cliente", new XAttribute("Chave", "2"), new XAttribute("Codigo", "2"), new XAttribute("Nome", "Outro"))));
                a.Abre();
                a.Sql(sSql);
                Assert.True(Documento(a, "FT"), a.Erro);
                Assert.False(Recibo(a));
                Assert.Equal("O documento origem não existe", a.Erro);
                Assert.Null(Gravado(a));
            }
        }

        [Fact]
        public void pRecibo_OrigemAnuladaELiquidadaEContinuaAnulada()
        {
            using (Ambiente a = new Ambiente())
            {
                // Marks the invoice annulled and adds a receipt line for invoice 9, which does not
                // exist, so the first Recibo call fails.
                a.Sql("update DCC set DCCANU = 'S' where DCCTPD = 'FT';" +
                      "insert into RCL (RCLTPD, RCLSER, RCLNDC, RCLDOT, RCLDOS, RCLDON, RCLDOE, RCLDDO, RCLVLO, RCLVLR) values ('RC', 'A', '1', 'FT', 'A', '9', '2026', '20260110', '5', '5');");
                Assert.True(Documento(a, "FT"), a.Erro);
                Assert.False(Recibo(a));
                // Shows that the failed receipt left the invoice's annulled flag untouched.
                Assert.Equal("True", (string)a.Erp("Vendas", "FAC|2026|A|1").Element("Cab").Attribute("Anulado"));
                a.Sql("delete from RCL where RCLDON = '9'");
                // With the bad line removed, the receipt settles the annulled invoice, and the
                // invoice is still expected to stay annulled afterwards.
                Assert.True(Recibo(a), a.Erro);
                Assert.NotNull(Gravado(a));
                Assert.Equal("True", (string)a.Erp("Vendas", "FAC|2026|A|1").Element("Cab").Attribute("Anulado"));
            }
        }

        [Fact]
        public void pRecibo_TipoComJurosDeMoraLevaODocumentoDeEncargos()
        {
            using (Ambiente a = new Ambiente())
            {
                Assert.True(Documento(a, "FT"), a.Erro);
                // Maps the RC type to RCJ. The receipt is then stored under the RCJ key, and its
                // header names NDJ as the charges document type.
                a.Sql("update MSDOC set DOCERP = 'RCJ' where DOCMSS = 'RC'");
                Assert.True(Recibo(a), a.Erro);
                Assert.Equal("NDJ", (string)a.Erp("Liquidacoes", "RCJ|2026|A|1").Element("Cabecalho").Attribute("AbrevTpDocEncargos"));
            }
        }

        [Fact]
        public void pDespesa_MovimentoDeSaidaNaCaixaDoVendedor()
        {
            using (Ambiente a = new Ambiente())
            {
                // The sample expense of 15.50 becomes a movement with sign -1 on cash account CX,
                // for entity 50, with the document text "D / 1".
                Assert.True(cEticadata19.pDespesa(a.Linha("DPS"), a.Vendedor, "EUR", "", out a.Erro), a.Erro);
                XElement m = a.Erp("MovTesReais", "1");
                Assert.Equal("-1|CX|15.5|50|D / 1", string.Join("|", new[] { "TpSinal", "CodigoContaTes", "Valor", "CodigoEntidade", "Documento" }.Select(s => (string)m.Attribute(s))));
                Assert.Equal(new System.DateTime(2026, 1, 11), (System.DateTime)m.Attribute("DataValor"));
                // The year is taken from today, so the expense date stays in the future whichever
                // year the test runs in.
                int iAno = System.DateTime.Today.Year + 1;
                a.Sql("update DPS set DPSDTA = '" + iAno + "0301'");
                Assert.True(cEticadata19.pDespesa(a.Linha("DPS"), a.Vendedor, "EUR", "", out a.Erro), a.Erro);
                // For an expense dated in March of that future year, the value date is expected to
                // be the last day of the same year.
                Assert.Equal(new System.DateTime(iAno, 12, 31), (System.DateTime)a.Erp("MovTesReais", "2").Attribute("DataValor"));
            }
        }

        [Fact]
        public void pDespesa_FornecedorNaoNumerico()
        {
            using (Ambiente a = new Ambiente())
            {
                // Puts "F.50" in the second ACL field. Parsing it as a number fails, and the
                // exception message comes back as the error, so the expected text assumes an
                // English runtime message. No movement is stored.
                a.Sql("update DPS set DPSACL = replace('|F.50', '|', char(7))");
                Assert.False(cEticadata19.pDespesa(a.Linha("DPS"), a.Vendedor, "EUR", "", out a.Erro));
                Assert.Equal("Input string was not in a correct format.", a.Erro);
                Assert.Null(a.Erp("MovTesReais", "1"));
            }
        }
    }
}
