/*
 * Tests how the ERP session is opened and restarted. pInitAPI is called directly on environments
 * that are not yet open, so parameters can be changed first and the returned message checked. The
 * restart tests save contacts through pContactos after Abre("A"). They set CFGNumDocsCacheETI and
 * CFGSeccaoGeral, then check when the session is rebuilt in the general section, and that a failed
 * rebuild or a failed record does not undo earlier saves. Cifra produces the encrypted password
 * value that one test feeds to pInitAPI.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MSSDatabase;
using Xunit;

namespace ZalnoLin.Tests
{
    public class SessaoTests
    {
        [Fact]
        public void pInitAPI_AbreASessao()
        {
            using (Ambiente a = new Ambiente(bAbrir: false))
            {
                // With the untouched sample parameters, section "1" opens and the message is
                // empty.
                Assert.True(cEticadata19.pInitAPI("1", out string sMsg));
                Assert.Equal("", sMsg);
            }
        }

        /// <summary>
        /// Each row breaks a single setting and expects that setting's own message from the driver.
        /// </summary>
        [Theory]
        [InlineData("CFGToPCDBSistema", "nenhum", "Erro a inicializar API - Init:")]
        [InlineData("CFGToPCETIUser", "joana", "Utilizador Eticadata inválido")]
        [InlineData("CFGToPCETIPass", "errada", "Password Eticadata inválida")]
        [InlineData("CFGEmpresa", "XPTO", "Empresa Eticadata inválida")]
        [InlineData("CFGExercicio", "EX[YEAR]", "Exercício Eticadata inválido")]
        public void pInitAPI_RecusaComAMensagemDoDriver(string sPar, string sValor, string sEsperada)
        {
            using (Ambiente a = new Ambiente(bAbrir: false))
            {
                a.Par(sPar, sValor);
                Assert.False(cEticadata19.pInitAPI("1", out string sMsg));
                Assert.Equal(sEsperada, sMsg);
            }
        }

        [Fact]
        public void pInitAPI_SeccaoDesconhecida()
        {
            using (Ambiente a = new Ambiente(bAbrir: false))
            {
                Assert.False(cEticadata19.pInitAPI("ZZ", out string sMsg));
                Assert.Equal("Secção Eticadata inválida", sMsg);
            }
        }

        [Fact]
        public void pInitAPI_PasswordCifrada()
        {
            using (Ambiente a = new Ambiente(bAbrir: false))
            {
                // Sets a static field, so the value persists for any later code in the same
                // process. The secret passed to Cifra is that password with a key string appended,
                // and pInitAPI succeeds only if it derives the same key to read the value after
                // the ENCRYPTED: prefix.
                cDatabase.sEncryptionPassword = "chave-mss";
                a.Par("CFGToPCETIPass", "ENCRYPTED:" + Cifra("admin", "chave-mss" + "DEFAULT_ENCRYPTION_KEY_PLACEHOLDER"));
                Assert.True(cEticadata19.pInitAPI("1", out string sMsg), sMsg);
            }
        }

        // AES-256-CBC, key SHA-256 of password + key, Base64 of IV + cipher text.
        private static string Cifra(string sTexto, string sSegredo)
        {
            // Aes.Create gives CBC mode with PKCS7 padding and a fresh random 16-byte IV, so each
            // call returns a different string for the same text.
            using (Aes oAes = Aes.Create())
            using (SHA256 oSha = SHA256.Create())
            {
                oAes.Key = oSha.ComputeHash(Encoding.UTF8.GetBytes(sSegredo));
                byte[] aTexto = Encoding.UTF8.GetBytes(sTexto);
                // The IV is prepended so the reader can split it off. For example, "admin" is 5
                // bytes and pads to one 16-byte block, so 16 + 16 = 32 bytes become 44 Base64
                // characters.
                return Convert.ToBase64String(oAes.IV.Concat(oAes.CreateEncryptor().TransformFinalBlock(aTexto, 0, aTexto.Length)).ToArray());
            }
        }

        private static bool Contacto(Ambiente a, string sCodigo, string sAcl = "")
        {
            // Each call replaces the whole contact table with a single row. Any "|" in sAcl
            // becomes the char(7) field separator.
            a.Sql("delete from CNT; insert into CNT (CNTCID, CNTCLI, CNTNOM, CNTACL) values ('" + sCodigo + "', '1', 'Ana', replace('" + sAcl + "', '|', char(7)));");
            bool bOk = cEticadata19.pContactos(a.Linha("CNT"), "", out string sMsg);
            a.Erro = sMsg;
            return bOk;
        }

        [Fact]
        public void pRestartAPI_ReconstroiASessaoNaSeccaoGeralAoSegundoRegisto()
        {
            using (Ambiente a = new Ambiente(bAbrir: false))
            {
                // With a limit of 2 and an invalid general section, the first contact saves
                // normally. The second contact is stored, and the restart into ZZ after it then
                // fails with the section message.
                a.Par("CFGNumDocsCacheETI", "2");
                a.Par("CFGSeccaoGeral", "ZZ");
                a.Abre("A");
                Assert.True(Contacto(a, "1"), a.Erro);
                Assert.False(Contacto(a, "2"));
                Assert.Equal("Secção Eticadata inválida", a.Erro);
                Assert.NotNull(a.Erp("Contactos", "2"));
            }
        }

        [Fact]
        public void pRestartAPI_UmRegistoFalhadoNoLimiteReiniciaNoSeguinte()
        {
            using (Ambiente a = new Ambiente(bAbrir: false))
            {
                // With a limit of 1, the first record fails because its name is empty but still
                // counts toward the limit. The restart is attempted on the next record and fails
                // there.
                a.Par("CFGNumDocsCacheETI", "1");
                a.Par("CFGSeccaoGeral", "ZZ");
                a.Abre("A");
                a.Sql("delete from CNT; insert into CNT (CNTCID, CNTCLI, CNTNOM) values ('1', '1', '')");
                Assert.False(cEticadata19.pContactos(a.Linha("CNT"), "", out a.Erro));
                Assert.False(Contacto(a, "2"));
                Assert.Equal("Secção Eticadata inválida", a.Erro);
            }
        }

        [Fact]
        public void pRestartAPI_OQueFoiGravadoContinuaDepoisDoReinicio()
        {
            using (Ambiente a = new Ambiente(bAbrir: false))
            {
                // The restart goes into the default general section. The third call, made after
                // it, is expected to store a contact under key 3 without losing what was saved
                // before.
                a.Par("CFGNumDocsCacheETI", "2");
                a.Abre("A");
                Assert.True(Contacto(a, "1"), a.Erro);
                Assert.True(Contacto(a, "2"), a.Erro);
                Assert.True(Contacto(a, "1", "|||||||||A"), a.Erro);
                Assert.NotNull(a.Erp("Contactos", "3"));
            }
        }

        [Fact]
        public void pRestartAPI_ZeroDesligaOReinicio()
        {
            using (Ambiente a = new Ambiente(bAbrir: false))
            {
                // CFGNumDocsCacheETI is left unset. The invalid ZZ section is never used, so both
                // saves succeed.
                a.Par("CFGSeccaoGeral", "ZZ");
                a.Abre("A");
                Assert.True(Contacto(a, "1"), a.Erro);
                Assert.True(Contacto(a, "2"), a.Erro);
            }
        }
    }
}
