/*
 * Tests the sales, order, purchase and stock document exports, and shares Documento and LinhasDe
 * with the receipt and service tests. Documento reads one document's header, lines and payments by
 * type and number, adds every DCT row, and picks the export function from the type. Tests change
 * the sample with SQL or a.Par, export, and read back the ERP record. They cover totals and
 * adjustment lines, lots, fuel tax lines, order settlement and links to earlier invoices.
 */
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace ZalnoLin.Tests
{
    // The shipped sample's invoice FT A/1 (41.22: A1 2 x 10 at 23% less 10%, B2 20 at 6% less
    // 2.00, lot L1, cash 20 and a cheque of 21.22) and order EC A/1 (3 x A1 = 36.90).
    public class VendasTests
    {
        internal static bool Documento(Ambiente a, string sTpd, string sNdc = "1")
        {
            // For FT with number 1, the DCC filter becomes "DCCTPD = 'FT' and DCCNDC = '1'".
            // Series and exercise are not filtered, so each type and number must be unique in the
            // data.
            string sDoc = "TPD = '" + sTpd + "' and {0}NDC = '" + sNdc + "'";
            System.Data.DataRow dcc = a.Linha("DCC", "DCC" + string.Format(sDoc, "DCC"));
            System.Data.DataRow[] dcl = a.Linhas("DCL", "DCL" + string.Format(sDoc, "DCL"));
            System.Data.DataRow[] dcp = a.Linhas("DCP", "DCP" + string.Format(sDoc, "DCP"));
            // Lot rows are passed for the whole table, whichever document they belong to.
            System.Data.DataTable dct = a.Tabela("DCT");
            switch (sTpd)
            {
                // Only sales and purchases receive payment rows; order and stock exports get none.
                case "FT": return cEticadata19.pDocVenda(dcc, dcl, dct, null, dcp, a.Vendedor, "", out a.Erro);
                case "EC": return cEticadata19.pDocEncomenda(dcc, dcl, dct, null, a.Vendedor, "", out a.Erro);
                case "CP": return cEticadata19.pDocCompra(dcc, dcl, dct, null, dcp, a.Vendedor, "", out a.Erro);
                case "EF": return cEticadata19.pDocEncomendaFornecedor(dcc, dcl, dct, null, a.Vendedor, "", out a.Erro);
                // Any type not listed, including an unknown one, goes to the stock export.
                default: return cEticadata19.pDocStock(dcc, dcl, dct, null, a.Vendedor, "", out a.Erro);
            }
        }

        /// <summary>
        /// Throws a NullReferenceException when the document has no element with that list name.
        /// </summary>
        internal static XElement[] LinhasDe(XElement d, string sLista = "Lines") => d.Element(sLista).Elements().ToArray();

        [Fact]
        public void pDocVenda_GravaCabecalhoLinhasTotaisPagamentosEAssinatura()
        {
            using (Ambiente a = new Ambiente())
            {
                Assert.True(Documento(a, "FT"), a.Erro);
                // The ERP key for FT A/1 is the translated type FAC, then the exercise, section
                // and number.
                XElement d = a.Erp("Vendas", "FAC|2026|A|1");
                Assert.Equal("41.22", (string)d.Element("Cab").Attribute("Total"));
                Assert.Equal("1", (string)d.Element("Cab").Attribute("CodEntidade"));
                Assert.Equal("QUJD", (string)d.Element("Cab").Attribute("Assinatura"));
                XElement[] l = LinhasDe(d);
                Assert.Equal(new[] { "A1", "B2" }, l.Select(x => (string)x.Attribute("CodArtigo")));
                Assert.Equal("L1", (string)l[0].Attribute("Lote"));
                // The second line's 2.00 discount arrives as a value discount written "2".
                Assert.Equal("2", (string)l[1].Attribute("DescontoValor"));
                XElement[] p = LinhasDe(d, "LinesPag");
                Assert.Equal(new[] { "CX:20", "CHQ:21.22" }, p.Select(x => (string)x.Attribute("CodContaTes") + ":" + (string)x.Attribute("Valor")));
                Assert.Equal("BCP", (string)p[1].Attribute("AbrevBanco"));
            }
        }

        [Fact]
        public void pDocVenda_DiferencaDeTotalLinhaDeAcertoOuErro()
        {
            using (Ambiente a = new Ambiente())
            {
                // A header total of 41.25 against the ERP's 41.22 differs by 0.03, which is
                // refused.
                a.Sql("update DCC set DCCTDC = '41.25' where DCCTPD = 'FT'");
                Assert.False(Documento(a, "FT"));
                Assert.Equal("Erro de validação do total do documento. Total MSS = 41.25, total no Eticadata = 41.22", a.Erro);
                a.Par("CFGLinhaAcerto", "1");
                a.Par("CFGLinhaAcertoMargem", "0.02");
                // Even with adjustment lines enabled, the 0.03 difference is still refused because
                // it exceeds the 0.02 margin.
                Assert.False(Documento(a, "FT"));
                a.Sql("update DCC set DCCTDC = '41.2' where DCCTPD = 'FT'");
                // At 41.2 the difference is 0.02, within the margin. The document is saved with a
                // last line of quantity -1 at 0.02, and 41.22 - 0.02 = 41.20.
                Assert.True(Documento(a, "FT"), a.Erro);
                XElement d = a.Erp("Vendas", "FAC|2026|A|1");
                Assert.Equal("41.2", (string)d.Element("Cab").Attribute("Total"));
                XElement acerto = LinhasDe(d).Last();
                Assert.Equal("-1", (string)acerto.Attribute("Quantidade"));
                Assert.Equal("0.02", (string)acerto.Attribute("PrecoUnitario"));
            }
        }

        [Fact]
        public void pDocVenda_CargaNaDataDoACLEDescargaNaDataDoDocumento()
        {
            using (Ambiente a = new Ambiente())
            {
                // Builds a 38-field ACL with field 21 as the load date, 22 as time 0800, and
                // values in fields 27 and 38; all other fields are empty.
                string sAcl = Ambiente.Acl(Enumerable.Range(1, 38).Select(i => i == 21 ? "20260109" : i == 22 ? "0800" : i == 27 ? "S" : i == 38 ? "3" : "").ToArray());
                a.Sql("update DCC set DCCACL = '" + sAcl + "' where DCCTPD = 'FT'");
                Assert.True(Documento(a, "FT"), a.Erro);
                XElement c = a.Erp("Vendas", "FAC|2026|A|1").Element("Cab");
                // Loading takes its date and time from the ACL, while unloading uses the
                // document's own date with 10:30.
                Assert.Equal(new System.DateTime(2026, 1, 9), (System.DateTime)c.Attribute("DataCarga"));
                Assert.Equal("08:00:00", (string)c.Attribute("HoraCarga"));
                Assert.Equal(new System.DateTime(2026, 1, 10), (System.DateTime)c.Attribute("DataDescarga"));
                Assert.Equal("10:30:00", (string)c.Attribute("HoraDescarga"));
            }
        }

        [Fact]
        public void pDocVenda_DocumentoJaExistenteERecusado()
        {
            using (Ambiente a = new Ambiente())
            {
                Assert.True(Documento(a, "FT"), a.Erro);
                // Saving the same document a second time is refused with the "already exists"
                // message.
                Assert.False(Documento(a, "FT"));
                Assert.Equal("Erro documento já existe, não é possível re-integrar documento!", a.Erro);
            }
        }

        [Fact]
        public void pDocVenda_ArtigoQueOERPNaoTemDevolveOErroDoERP()
        {
            using (Ambiente a = new Ambiente())
            {
                a.Sql("update DCL set DCLART = 'ZZ' where DCLTPD = 'FT' and DCLLIN = '2'");
                Assert.False(Documento(a, "FT"));
                Assert.Equal("DOC003 - O artigo ZZ da linha 2 não existe", a.Erro);
                Assert.Null(a.Erp("Vendas", "FAC|2026|A|1"));
            }
        }

        [Fact]
        public void pDocVenda_CriaOClienteDesconhecidoEGravaAnulado()
        {
            using (Ambiente a = new Ambiente())
            {
                // With customer creation on, the unknown customer 77 is created under the
                // document's name, and the S annulled flag makes the invoice Anulado True.
                a.Par("CFGCriaCliDoc", "1");
                a.Sql("update DCC set DCCCLI = '77', DCCNOM = 'Cliente Novo', DCCANU = 'S' where DCCTPD = 'FT'");
                Assert.True(Documento(a, "FT"), a.Erro);
                Assert.Equal("Cliente Novo", (string)a.Erp("Clientes", "77").Attribute("Nome"));
                XElement c = a.Erp("Vendas", "FAC|2026|A|1").Element("Cab");
                Assert.Equal("77", (string)c.Attribute("CodEntidade"));
                Assert.Equal("True", (string)c.Attribute("Anulado"));
            }
        }

        [Fact]
        public void pDocVenda_VariosLotesPorLinha()
        {
            using (Ambiente a = new Ambiente())
            {
                a.Sql("update DCT set DCTQTD = '0.1'; insert into DCT (DCTEXR, DCTTPD, DCTSER, DCTNDC, DCTLIN, DCTLOT, DCTQTD, DCTDVL) values ('2026', 'FT', 'A', '1', '1', 'L2', '0.2', '20271231');" +
                      "update DCL set DCLQTD = '0.3' where DCLTPD = 'FT' and DCLLIN = '1'; update DCC set DCCTDC = '22.4' where DCCTPD = 'FT';");
                Assert.False(Documento(a, "FT"));
                // Several lots on one line are refused until both lot parameters below are set.
                Assert.StartsWith("Erro de configurações do MSS, deve ter configurado", a.Erro);
                a.Par("CFGUmLoteLinha", "1");
                a.Par("CFGCriaLoteDoc", "1");
                Assert.True(Documento(a, "FT"), a.Erro);
                XElement[] l = LinhasDe(a.Erp("Vendas", "FAC|2026|A|1"));
                // Each lot becomes its own ERP line, and L2 is created for article A1.
                Assert.Equal(new[] { "A1:L1:0.1", "A1:L2:0.2", "B2::1" }, l.Select(x => (string)x.Attribute("CodArtigo") + ":" + (string)x.Attribute("Lote") + ":" + (string)x.Attribute("Quantidade")));
                Assert.NotNull(a.Erp("Lotes", "A1|L2"));
            }
        }

        [Fact]
        public void pDocVenda_LinhasDeImpostoDosCombustiveis()
        {
            using (Ambiente a = new Ambiente())
            {
                // Adds fuel data for both articles and gives each line a GAS category, a rate, a
                // quantity and a factor.
                a.Sql("insert into Tbl_Gce_Artigos_Combustiveis values ('A1', 'GAS', 0.5, 1, 'Gasóleo', 'g/MJ', 90, 93, '27101943', 7, 0.01), ('B2', 'GAS', 0.5, 1, 'Gasóleo', 'g/MJ', 80, 93, '27101944', 7, 0.01);" +
                      "update DCL set DCLSU4 = 'GAS', DCLSU9 = 0.5, DCLQTM = 2, DCLSU8 = 1 where DCLTPD = 'FT' and DCLLIN = '1';" +
                      "update DCL set DCLSU4 = 'GAS', DCLSU9 = 0.6, DCLQTM = 1, DCLSU8 = 1 where DCLTPD = 'FT' and DCLLIN = '2';");
                Assert.True(Documento(a, "FT"), a.Erro);
                XElement d = a.Erp("Vendas", "FAC|2026|A|1");
                // The calculated tax equals rate times quantity: 0.5 x 2 = 1 and 0.6 x 1 = 0.6.
                // The info lines carry one nomenclature per article.
                Assert.Equal("GAS:0.5:2:1,GAS:0.6:1:0.6", string.Join(",", LinhasDe(d, "LinhasISP").Select(x => string.Join(":", new[] { "ISPCateg", "ISPTaxa", "Quantidade", "TaxaCalculada" }.Select(s => (string)x.Attribute(s))))));
                Assert.Equal("27101943,27101944", string.Join(",", LinhasDe(d, "LinhasISPInfo").Select(x => (string)x.Attribute("ISPNomenclatura")).OrderBy(x => x)));
            }
        }

        /// <summary>
        /// The invoice line takes 2 of the order's 3 units. With DOCRegulDoc at 2, nothing is
        /// cancelled. With 3, the remaining 3 - 2 = 1 is expected in QtdAnular.
        /// </summary>
        [Theory]
        [InlineData("2", "2", "0")]
        [InlineData("3", "2", "1")]
        public void pDocVenda_RegularizaALinhaDaEncomenda(string sRegul, string sSatisf, string sAnular)
        {
            using (Ambiente a = new Ambiente())
            {
                a.Sql("update MSDOC set DOCRegulDoc = '" + sRegul + "' where DOCMSS = 'EC';" +
                      "update DCL set DCLOTP = 'EC', DCLOEX = '2026', DCLOSR = 'A', DCLOND = '1', DCLOLN = '1' where DCLTPD = 'FT' and DCLLIN = '1';");
                Assert.True(Documento(a, "EC"), a.Erro);
                Assert.True(Documento(a, "FT"), a.Erro);
                XElement[] l = LinhasDe(a.Erp("Vendas", "FAC|2026|A|1"));
                XElement i = l[0].Element("Integracoes").Element("Item");
                Assert.Equal("ECL|1|1", (string)i.Attribute("EncomAbrevTpDoc") + "|" + (string)i.Attribute("EncomNumero") + "|" + (string)i.Attribute("EncomNumLinha"));
                Assert.Equal(sSatisf + "|" + sAnular, (string)i.Attribute("QtdSatisf") + "|" + (string)i.Attribute("QtdAnular"));
                // A description line naming the settled order is appended after the article lines.
                Assert.Equal("Reg. encomenda : Sec. A - 2026 - ECL - 1", (string)l.Last().Attribute("DescArtigo"));
            }
        }

        [Fact]
        public void pDocVenda_ReferenciaAFaturaPassaOXmlDePreVenda()
        {
            using (Ambiente a = new Ambiente())
            {
                Assert.True(Documento(a, "FT"), a.Erro);
                a.Sql("update DCC set DCCNDC = '2' where DCCTPD = 'FT'; update DCP set DCPNDC = '2' where DCPTPD = 'FT';" +
                      "update DCL set DCLNDC = '2' where DCLTPD = 'FT'; update DCT set DCTNDC = '2' where DCTTPD = 'FT';" +
                      "update DCL set DCLOTP = 'FT', DCLOEX = '2026', DCLOSR = 'A', DCLOND = '1', DCLOLN = '1' where DCLTPD = 'FT' and DCLLIN = '1';");
                Assert.True(Documento(a, "FT", "2"), a.Erro);
                string sXml = (string)a.Erp("Vendas", "FAC|2026|A|2").Attribute("XmlLigacao");
                // The link XML written on invoice 2 is expected to name invoice FAC 1 of section
                // A.
                Assert.StartsWith("<Vendas idcabs=\"1,\" iddocs=\"1\">", sXml);
                Assert.Contains("strabrevtpdoc=\"FAC\" intnumero=\"1\" strcodseccao=\"A\" strcodexercicio=\"2026\"", sXml);
            }
        }

        [Fact]
        public void pDocEncomenda_GravaAEncomendaComPendentes()
        {
            using (Ambiente a = new Ambiente())
            {
                Assert.True(Documento(a, "EC"), a.Erro);
                XElement d = a.Erp("EncomendasCli", "ECL|2026|A|1");
                // 3 x 10 at 23% is 36.90, stored without the trailing zero.
                Assert.Equal("36.9", (string)d.Element("Cab").Attribute("Total"));
                // A new order line keeps all 3 units pending.
                Assert.Equal("3", (string)LinhasDe(d)[0].Attribute("QuantidadePend"));
                Assert.Equal("Artigo", (string)LinhasDe(d)[0].Attribute("TipoLinha"));
            }
        }

        [Fact]
        public void pDocEncomenda_TipoDeDocumentoQueOERPNaoTem()
        {
            using (Ambiente a = new Ambiente())
            {
                // Maps EC to a type the ERP lacks, and the export fails with that type in the
                // message.
                a.Sql("update MSDOC set DOCERP = 'XYZ' where DOCMSS = 'EC'");
                Assert.False(Documento(a, "EC"));
                Assert.Equal("Documento XYZ não existe no ERP", a.Erro);
            }
        }

        [Fact]
        public void pDocEncomenda_AcimaDoPlafondEGravadaPorqueODriverRespondeSim()
        {
            using (Ambiente a = new Ambiente(bAbrir: false))
            {
                // Sets the customer's credit limit to 30, below the order's 36.90. The order is
                // still expected to be stored.
                a.EditaErp(r => r.Element("Clientes").Element("Cliente").SetAttributeValue("CCPlafond", "30"));
                a.Abre();
                Assert.True(Documento(a, "EC"), a.Erro);
                Assert.NotNull(a.Erp("EncomendasCli", "ECL|2026|A|1"));
            }
        }
    }
}
