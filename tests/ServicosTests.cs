/*
 * Tests the service order export. Servico passes the SRV header row, the SEQ and SIT rows of order
 * ORC.A1 number 1 in exercise 1, and the whole SMT and SLN tables. Gravado reads back the repair
 * stored under A1|ORC|1|1. Tests adjust the sample with SQL, export once or twice, and check the
 * equipment, header, activities, materials and user fields. The repeated exports check that a
 * second save updates the same order without adding its materials again.
 */
using System.Linq;
using System.Xml.Linq;
using Xunit;
using static ZalnoLin.Tests.VendasTests;

namespace ZalnoLin.Tests
{
    // The shipped sample's service order ORC.A1 1: customer 1, new equipment EQ1, activity 1
    // with 2 x A1 (serial SN-001, lot LT1), activity 2 with 1.5 x the service SRV1.
    public class ServicosTests
    {
        private static bool Servico(Ambiente a)
        {
            // The {0} placeholder takes the table prefix, and the prefix is also prepended to the
            // whole string. For SEQ this gives "SEQEXR = '1' and SEQSER = 'ORC.A1' and SEQNDC =
            // '1'".
            string sDoc = "EXR = '1' and {0}SER = 'ORC.A1' and {0}NDC = '1'";
            return cEticadata19.pServicos(a.Linha("SRV"), a.Linhas("SEQ", "SEQ" + string.Format(sDoc, "SEQ")), a.Linhas("SIT", "SIT" + string.Format(sDoc, "SIT")),
                                          a.Tabela("SMT"), a.Tabela("SLN"), a.Vendedor, new SQLiteUtils.cSQLiteDatabase(), "", 1, out a.Erro);
        }

        private static XElement Gravado(Ambiente a) => a.Erp("Reparacoes", "A1|ORC|1|1");

        [Fact]
        public void pServicos_GravaANovaOrdemComEquipamentoActividadesEMateriais()
        {
            using (Ambiente a = new Ambiente())
            {
                Assert.True(Servico(a), a.Erro);
                // The new equipment in the sample is created in the ERP, with its code also stored
                // as the first serial number.
                Assert.Equal("EQ1", (string)a.Erp("Equipamentos", "EQ1").Attribute("NumSerie1"));
                XElement r = Gravado(a);
                XElement c = r.Element("Cabecalho");
                // Expected header: entity 1, equipment key EQ1, state ABE and department OF.
                Assert.Equal("1|EQ1|ABE|OF", string.Join("|", new[] { "CodEntidade", "ChaveEquipamento", "CodEstado", "CodDepartamento" }.Select(s => (string)c.Attribute(s))));
                // Only activities whose parent node is 1 are compared; activity 1 maps to MAN and
                // activity 2 to INT.
                Assert.Equal("1:MAN,2:INT", string.Join(",", LinhasDe(r, "Actividades").Where(x => (string)x.Attribute("NodoPai") == "1").Select(x => (string)x.Attribute("IdNumLinha") + ":" + (string)x.Attribute("CodTipoActividade"))));
                XElement[] l = LinhasDe(r, "LinhasMateriais");
                // The article becomes an Intervencao line with warehouse A1 and lot LT1. The
                // service becomes a LinhaServico line with empty warehouse and lot.
                Assert.Equal("A1:Intervencao:A1:LT1,SRV1:LinhaServico::", string.Join(",", l.Select(x => string.Join(":", new[] { "CodArtigo", "TipoLinhaOR", "CodArmazem", "CodLote" }.Select(s => (string)x.Attribute(s))))));
                Assert.Equal("SN-001", (string)l[0].Element("LinhasNrSerie").Element("Item").Attribute("NrSerie1"));
            }
        }

        /// <summary>
        /// F maps to FEC and P to PEN. An annulled A maps to ANU while CFGFieldCodEstAnuladoETI
        /// exists. Without it, the state stays ABE and only the Anulado flag turns True.
        /// </summary>
        [Theory]
        [InlineData("F", "N", "FEC", "False")]
        [InlineData("P", "N", "PEN", "False")]
        [InlineData("A", "S", "ANU", "False")]
        [InlineData("A", "S", "", "True")]
        public void pServicos_ReimportarActualizaOEstadoSemDuplicarMateriais(string sEstado, string sAnulado, string sCodEstado, string sAnuladoErp)
        {
            using (Ambiente a = new Ambiente())
            {
                Assert.True(Servico(a), a.Erro);
                a.Sql("update SRV set SRVSTS = '" + sEstado + "', SRVANU = '" + sAnulado + "'");
                if (sCodEstado == "")
                    a.Sql("delete from MSPAR where PARNOM = 'CFGFieldCodEstAnuladoETI'");
                Assert.True(Servico(a), a.Erro);
                XElement r = Gravado(a);
                Assert.Equal(sCodEstado == "" ? "ABE" : sCodEstado, (string)r.Element("Cabecalho").Attribute("CodEstado"));
                Assert.Equal(sAnuladoErp, (string)r.Element("Cabecalho").Attribute("Anulado"));
                // After the second export the order still holds exactly the two sample materials.
                Assert.Equal(2, LinhasDe(r, "LinhasMateriais").Length);
            }
        }

        [Fact]
        public void pServicos_MateriaisNumeradosPorLinhaSemOsServicosDaActividade()
        {
            using (Ambiente a = new Ambiente())
            {
                a.Sql("insert into SMT (SMTEXR, SMTSER, SMTNDC, SMTLEQ, SMTLIN, SMTART, SMTPUN, SMTQT2) values ('1', 'ORC.A1', '1', 1, 2, 'A1', '10', '1'), ('1', 'ORC.A1', '1', 1, 9001, 'SRV1', '25', '1');");
                Assert.True(Servico(a), a.Erro);
                XElement[] l = LinhasDe(Gravado(a), "LinhasMateriais");
                // Material lines are numbered 1, 2, 3 in the stored order instead of keeping
                // source line numbers such as 9001. The serial number of the first line refers to
                // NumLinha 1.
                Assert.Equal("A1:1,A1:2,SRV1:3", string.Join(",", l.Select(x => (string)x.Attribute("CodArtigo") + ":" + (string)x.Attribute("IdNumLinha"))));
                Assert.Equal("1", (string)l[0].Element("LinhasNrSerie").Element("Item").Attribute("NumLinha"));
            }
        }

        [Fact]
        public void pServicos_ActividadeNovaAntesDeUmaExistenteNaoDuplicaMateriais()
        {
            using (Ambiente a = new Ambiente())
            {
                a.Sql("update SIT set SITLIN = '5' where SITLIN = '2'; update SMT set SMTLEQ = 5 where SMTLEQ = 2;");
                Assert.True(Servico(a), a.Erro);
                // A new activity 7 is added, and activity 5 is given rowid 100 so that it now
                // comes after the new row in table order.
                a.Sql("insert into SIT (SITEXR, SITSER, SITNDC, SITLIN, SITDSC, SITDTI, SITHRI) values ('1', 'ORC.A1', '1', '7', 'Limpeza', '20260116', '0900');" +
                      "update SIT set rowid = 100 where SITLIN = '5';");
                Assert.True(Servico(a), a.Erro);
                XElement r = Gravado(a);
                // The expected set 1, 5, 7 is sorted as strings, which matches numeric order only
                // because every value has one digit.
                Assert.Equal("1,5,7", string.Join(",", LinhasDe(r, "Actividades").Where(x => (string)x.Attribute("NodoPai") == "1").Select(x => (string)x.Attribute("IdNumLinha")).OrderBy(x => x)));
                Assert.Equal(2, LinhasDe(r, "LinhasMateriais").Length);
            }
        }

        [Fact]
        public void pServicos_CampoDeUtilizadorNoCabecalho()
        {
            using (Ambiente a = new Ambiente())
            {
                // The field map sends SRVOBS to "1.CDU_Nota", and the header is expected to carry
                // it as an additional field with the SRV value.
                a.Sql("insert into MSFMP (FMTable, FMField, FMDefValue) values ('SRV', 'SRVOBS', '1.CDU_Nota'); update SRV set SRVOBS = 'Urgente';");
                Assert.True(Servico(a), a.Erro);
                XElement f = Gravado(a).Element("Cabecalho").Element("CamposAdicionais").Element("Campo");
                Assert.Equal("CDU_Nota=Urgente", (string)f.Attribute("Nome") + "=" + (string)f.Attribute("Valor"));
            }
        }
    }
}
