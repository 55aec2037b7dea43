/*
 * Checks how customers, suppliers, contacts and delivery addresses reach the ERP file: each test
 * writes CLI, CNT or LCE rows, passes the row, and for most calls the sync terminal's salesman, to
 * a cEticadata19 method, then reads the record from erp.xml by its key. A second send of the same
 * key must update the record, and a refused send must leave no record.
 */
using System.Xml.Linq;
using Xunit;

namespace ZalnoLin.Tests
{
    public class EntidadesTests
    {
        /// <summary>
        /// Empties CLI first so Linha("CLI") picks the row just inserted; the error text lands in
        /// a.Erro for the assertions.
        /// </summary>
        private static bool Cliente(Ambiente a, string sCampos, string sValores)
        {
            a.Sql("delete from CLI; insert into CLI (" + sCampos + ") values (" + sValores + ");");
            bool bOk = cEticadata19.pCliente(a.Linha("CLI"), a.Vendedor, "", out a.Erro);
            return bOk;
        }

        [Fact]
        public void pCliente_CriaEActualizaMantendoZonaEVendedor()
        {
            using (Ambiente a = new Ambiente())
            {
                // CLIACL is built with char(7), the '\a' separator, so its tenth field is 4; NIF
                // 501234567 must give ConsumidorFinal False.
                Assert.True(Cliente(a, "CLICOD, CLINOM, CLINCT, CLIACL", "'7', 'Novo', '501234567', replace('|||||||||4', '|', char(7))"), a.Erro);
                // After creation the salesman's zone becomes S/S1 and the tenth ACL field 9, yet
                // the update must keep zone N, subzone N1 and salesman 4 while taking the new
                // name.
                a.Sql("update MSUSR set USRZona = 'S', USRSubZona = 'S1'");
                Assert.True(Cliente(a, "CLICOD, CLINOM, CLINCT, CLIACL", "'7', 'Mudado', '501234567', replace('|||||||||9', '|', char(7))"), a.Erro);
                XElement c = a.Erp("Clientes", "7");
                Assert.Equal("Mudado", (string)c.Attribute("Nome"));
                Assert.Equal("N", (string)c.Attribute("AbrevZona"));
                Assert.Equal("N1", (string)c.Attribute("AbrevSubZona"));
                Assert.Equal("4", (string)c.Attribute("CodigoVendedor"));
                Assert.Equal("False", (string)c.Attribute("ConsumidorFinal"));
            }
        }

        /// <summary>
        /// An empty NIF and 999999990 must both mark the customer as final consumer.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("999999990")]
        public void pCliente_ConsumidorFinal(string sNif)
        {
            using (Ambiente a = new Ambiente())
            {
                Assert.True(Cliente(a, "CLICOD, CLINOM, CLINCT", "'8', 'Balcão', '" + sNif + "'"), a.Erro);
                Assert.Equal("True", (string)a.Erp("Clientes", "8").Attribute("ConsumidorFinal"));
            }
        }

        [Fact]
        public void pCliente_VendedorPorCFGNovoCliVend()
        {
            using (Ambiente a = new Ambiente())
            {
                // With CFGNovoCliVend 2 the salesman comes from CLISU1 (12) ahead of the 4 in the
                // ACL; with 20 and no ACL the code must be 0.
                a.Par("CFGNovoCliVend", "2");
                Assert.True(Cliente(a, "CLICOD, CLINOM, CLISU1, CLIACL", "'9', 'X', '12', replace('|||||||||4', '|', char(7))"), a.Erro);
                Assert.Equal("12", (string)a.Erp("Clientes", "9").Attribute("CodigoVendedor"));
                a.Par("CFGNovoCliVend", "20");
                Assert.True(Cliente(a, "CLICOD, CLINOM, CLISU1", "'10', 'Y', '12'"), a.Erro);
                Assert.Equal("0", (string)a.Erp("Clientes", "10").Attribute("CodigoVendedor"));
            }
        }

        [Fact]
        public void pCliente_TipoDeEntidadeECampoDeUtilizador()
        {
            using (Ambiente a = new Ambiente())
            {
                // With CFGCampoMSS_TPEntidade 12 the entity type must come from CLISU2 (REV), and
                // the CLI map SU3 to 5.CDU_Segmento adds the field CDU_Segmento holding CLISU3's
                // value Ouro.
                a.Par("CFGCampoMSS_TPEntidade", "12");
                a.Sql("insert into MSFMP (FMTable, FMField, FMDefValue) values ('CLI', 'SU3', '5.CDU_Segmento');");
                Assert.True(Cliente(a, "CLICOD, CLINOM, CLISU2, CLISU3", "'11', 'Z', 'REV', 'Ouro'"), a.Erro);
                XElement c = a.Erp("Clientes", "11");
                Assert.Equal("REV", (string)c.Attribute("CodigoTpEntidade"));
                Assert.Equal("Ouro", (string)c.Element("CamposAdicionais").Element("Campo").Attribute("Valor"));
                Assert.Equal("CDU_Segmento", (string)c.Element("CamposAdicionais").Element("Campo").Attribute("Nome"));
            }
        }

        [Fact]
        public void pCliente_CampoDeUtilizadorSemIndiceFalha()
        {
            using (Ambiente a = new Ambiente())
            {
                // The map names the column with its CLI prefix, which pGetMSSField accepts, but
                // FMDefValue lacks the "index." part, so the send must fail with that message and
                // write nothing.
                a.Sql("insert into MSFMP (FMTable, FMField, FMDefValue) values ('CLI', 'CLISU3', 'CDU_Segmento');");
                Assert.False(Cliente(a, "CLICOD, CLINOM, CLISU3", "'12', 'Z', 'Ouro'"));
                Assert.Equal("Erro Campos de Utilizador: Tem de indicar o número do indice do campo", a.Erro);
                Assert.Null(a.Erp("Clientes", "12"));
            }
        }

        [Fact]
        public void pCliente_RecusadoPeloERP()
        {
            using (Ambiente a = new Ambiente())
            {
                // An empty name is refused by the ERP, and its ENT001 message must come back
                // unchanged in a.Erro.
                Assert.False(Cliente(a, "CLICOD, CLINOM", "'13', ''"));
                Assert.Equal("ENT001 - O nome da entidade é obrigatório", a.Erro);
                Assert.Null(a.Erp("Clientes", "13"));
            }
        }

        [Fact]
        public void pFornecedor_GravaOFornecedorSemOPrefixo()
        {
            using (Ambiente a = new Ambiente())
            {
                // CLICOD F.123 must reach the ERP as supplier 123.
                a.Sql("insert into CLI (CLICOD, CLINOM) values ('F.123', 'Fornecedor Lda');");
                Assert.True(cEticadata19.pFornecedor(a.Linha("CLI", "CLICOD = 'F.123'"), a.Vendedor, "", out string sMsg), sMsg);
                Assert.Equal("Fornecedor Lda", (string)a.Erp("Fornecedores", "123").Attribute("Nome"));
            }
        }

        [Fact]
        public void pContactos_NovoEProximoNumeroLivre()
        {
            using (Ambiente a = new Ambiente())
            {
                // Both contacts claim CNTCID 5 for customer 1; rows come in insert order, so Rui
                // takes 5 and Eva, whose tenth ACL field is A, must go to the next free number, 6.
                a.Sql("insert into CNT (CNTCID, CNTCLI, CNTNOM) values ('5', '1', 'Rui');" +
                      "insert into CNT (CNTCID, CNTCLI, CNTNOM, CNTACL) values ('5', '1', 'Eva', replace('|||||||||A', '|', char(7)));");
                string sMsg;
                foreach (System.Data.DataRow dr in a.Linhas("CNT"))
                    Assert.True(cEticadata19.pContactos(dr, "", out sMsg), sMsg);
                Assert.Equal("Rui", (string)a.Erp("Contactos", "5").Attribute("Nome"));
                Assert.Equal("Eva", (string)a.Erp("Contactos", "6").Attribute("Nome"));
            }
        }

        [Fact]
        public void pLocaisEntrega_NovoEActualizacao()
        {
            using (Ambiente a = new Ambiente())
            {
                string sMsg;
                // Sent twice: the first send creates the address and the second must rename it to
                // Loja, under key "0|1|2" with CodEntidade 1 from LCECOD and Numero 2 from LCELCE.
                a.Sql("insert into LCE (LCECOD, LCELCE, LCENOM) values ('1', '2', 'Armazém');");
                Assert.True(cEticadata19.pLocaisEntrega(a.Linha("LCE", "LCELCE = '2'"), a.Vendedor, "", out sMsg), sMsg);
                a.Sql("update LCE set LCENOM = 'Loja' where LCELCE = '2'");
                Assert.True(cEticadata19.pLocaisEntrega(a.Linha("LCE", "LCELCE = '2'"), a.Vendedor, "", out sMsg), sMsg);
                XElement d = a.Erp("Direccoes", "0|1|2");
                Assert.Equal("Loja", (string)d.Attribute("Nome"));
                Assert.Equal("2", (string)d.Attribute("Numero"));
                Assert.Equal("1", (string)d.Attribute("CodEntidade"));
            }
        }
    }
}
