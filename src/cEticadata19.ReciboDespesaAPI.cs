/*
 * Converts receipt rows (header, settled-document lines, payment lines) and expense rows from the
 * MSS tables into Eticadata ERP settlements and treasury movements, and manages the ERP session
 * they are written through. pInitAPI must run first: it builds the static EtiApp session and
 * resets the shared document counter. pRecibo and pDespesa each increment that counter, fill and
 * validate one ERP document through the shared static objects, and then call pRestartAPI.
 * pRestartAPI uses pDisposeAPI and pInitAPI to rebuild the session once enough documents have been
 * written. Each public method reports failure as a false return with the reason in sMsg instead of
 * throwing.
 */
using Eticadata.ERP;
using MSSDatabase;
using MSSDriver;
using MSSDUtils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;
using static Eticadata.ERP.EtiAplicacao;
using static MSSDriver.cDriver;

namespace ZalnoLin
{
    public partial class cEticadata19
    {
        /// <summary>
        /// Sets the result to Yes whatever is passed in, and shows no dialog.
        /// </summary>
        static void Mensagens_MostraMsgBox(string Pergunta, string TituloPergunta, MessageBoxButtons Botoes, MessageBoxIcon BotoesIcon, MessageBoxDefaultButton BotoesDefault, ref DialogResult ResultadoPergunta)
        {
            ResultadoPergunta = DialogResult.Yes;
        }

        /// <summary>
        /// Writes one receipt into the ERP: header from dtRCC, one settlement line per dtRCL row,
        /// one payment line per dtRCP row, then Validate and Update. Returns true only when sMsg
        /// ends empty; every failure is caught and its message is returned in sMsg. Origin sales
        /// documents found cancelled are reactivated so they can be settled, and are cancelled
        /// again on every exit path after they were touched.
        /// </summary>
        public static bool pRecibo(DataRow dtRCC, DataRow[] dtRCL, DataRow[] dtRCP, DataTable dtRCI, DataRow drCurrentSalesman, String sMoeda, String sMSSProductVersion, out String sMsg)
        {
            String sExercicioEti;
            String sExercicioMSS;
            String sAntExercicioEti;

            double dValorDS;

            sMsg = "";

            // Header discount total (RCCVLD), used up line by line in the discount split below so
            // the last line receives whatever is left.
            dValorDS = cConversions.sysStringToDouble(dtRCC["RCCVLD"].ToString());

            int iCurrentLine;
            int iCurrentLine_Pag;

            List<camposUtilizador> oCamposUtilizador_RCC_arr = new List<camposUtilizador>();
            List<camposUtilizador> oCamposUtilizador_REC_arr = new List<camposUtilizador>();
            // Passed by ref to every MovVendas.Update call in this method.
            bool FinalAliquidacao = false;
            // Keys (exercise, type, series, number) of origin documents this method reactivated;
            // each restore path clears it so the catch block does not cancel them a second time.
            DataTable DocsAAnular = null;

            try
            {
                // A header coming from the DCC table is a document of another category, so the
                // receipt is refused before anything is created.
                if (dtRCC.Table.TableName == "DCC")
                    throw new Exception("Erro de conferência de categoria de documento. Existem documentos configurados com categoria de Recibo");

                // Counted before any ERP work, so a failed receipt still moves pRestartAPI toward
                // its limit.
                iTotalDocs++;
                iCurrentLine = 1;
                iCurrentLine_Pag = 1;

                // CFGExercicio holds sMSSSEP2-separated parts; parts 1 and 3 are placed around the
                // receipt's own year, while pInitAPI opens the exercise for the current year
                // instead.
                sExercicioEti = cStrings.sysExtractString(cDatabase.pGetParValue("CFGExercicio"), 1, cStrings.sMSSSEP2);
                sAntExercicioEti = cStrings.sysExtractString(cDatabase.pGetParValue("CFGExercicio"), 3, cStrings.sMSSSEP2);

                // For example, with parts "A" and "B" and an RCCDTA whose first four characters
                // are a year YYYY, the exercise code is "AYYYYB".
                sExercicioMSS = sExercicioEti + cStrings.sysLeft(dtRCC["RCCDTA"].ToString(), 4) + sAntExercicioEti;
                DataRow drDocERP = pGetDocumentByMSSCode(dtRCC["RCCTPD"].ToString(), out sMsg);
                // The MSS document code is mapped to the ERP type; an empty DocDescricao on the
                // new object is taken to mean that type does not exist in the ERP.
                EtiRec = EtiApp.Movimentos.MovLiquidacoes.GetNew(drDocERP["DOCERP"].ToString(), dtRCC["RCCSER"].ToString());
                System.Threading.Thread.Sleep(100);
                if (EtiRec.DocDescricao == "")
                {
                    throw new Exception("Recibo " + drDocERP["DOCERP"].ToString() + " não existe no ERP");
                }

                EtiRecCab = EtiRec.Cabecalho;

                // A header cancelled in MSS (RCCANU "S") marks both the header and each line below
                // as cancelled.
                if (dtRCC["RCCANU"].ToString() == "S")
                    EtiRecCab.Anulado = true;
                // A situation code is set only when RCCSUS is present and greater than zero;
                // otherwise the ERP default stays.
                if ((dtRCC["RCCSUS"].ToString() != "") && cConversions.sysStringToInt(dtRCC["RCCSUS"].ToString()) > 0) EtiRecCab.CodSitua = cConversions.sysStringToInt(dtRCC["RCCSUS"].ToString());
                EtiRecCab.CodSeccao = dtRCC["RCCSER"].ToString();
                // Int32.Parse throws on a non-numeric number; the catch block turns that into
                // sMsg.
                EtiRecCab.Numero = Int32.Parse(dtRCC["RCCNDC"].ToString());
                EtiRecCab.NumeroStr = dtRCC["RCCNDC"].ToString();
                // The currency and the entity are applied through AlteraMoeda and AlteraEntidade
                // as well as through the plain fields.
                EtiRec.AlteraMoeda(sMoeda, true);
                EtiRecCab.Data = cConversions.sysMSSDateToDateTime(dtRCC["RCCDTA"].ToString());
                EtiRecCab.CodEntidade = Int32.Parse(dtRCC["RCCCLI"].ToString());
                EtiRec.AlteraEntidade(Int32.Parse(dtRCC["RCCCLI"].ToString()), true);
                EtiRecCab.CodExercicio = sExercicioMSS;
                // MSS line separators become CRLF before the text goes through sysBreakString with
                // a length of 3900.
                EtiRecCab.Obs = cStrings.sysBreakString(dtRCC["RCCOBS"].ToString().Replace(cStrings.sMSSSEPNRLIN.ToString(), "\r\n"), 3900, 1);

                // FindDocs and NumPreObtido are applied only when multi-company display mode is
                // off.
                if (!cDatabase.pGetModoMultiEmpresaDisplay())
                {
                    EtiRec.FindDocs(0, 0, 0, 0);
                    EtiRec.NumPreObtido = true;
                }

                // Impostos incluídos
                string sInfo = cStrings.sysExtractString(dtRCC["RCCACL"].ToString(), 13, cStrings.sMSSSEPACL);
                // Field 13 of RCCACL selects how the discount is calculated: "S" gives TpCalcular
                // 1 and "N" gives 2; any other value falls back to the DVS parameter of the sync
                // terminal.
                switch (sInfo)
                {
                    case "S": { EtiRecCab.TpCalcular = 1; break; }
                    case "N": { EtiRecCab.TpCalcular = 2; break; }
                    default:
                        DataTable dtParamsMST;
                        // A query error or a null result aborts the receipt rather than guessing
                        // the discount mode.
                        dtParamsMST = cDatabase.BO_RunQryWithResult("SELECT TERVAL" +
                                                               " FROM MSTER" +
                                                               " WHERE TERTER = " + cDatabase.iSyncTerminal.ToString() +
                                                               " AND TERPAR = 'DVS'", out sMsg);
                        if (sMsg != "")
                            throw new Exception(sMsg);

                        if (dtParamsMST != null)
                        {
                            // Only the first row is read; a terminal with no DVS row applies the
                            // discount to the total.
                            sInfo = dtParamsMST.Rows.Count > 0 ? dtParamsMST.Rows[0][0].ToString() : "";
                            if (sInfo == "S")
                            {
                                EtiRecCab.TpCalcular = 1; // Impostos Incluídos - Aplica o desconto no Valor sem IVA
                            }
                            else
                            {
                                EtiRecCab.TpCalcular = 2; // Impostos NÃO Incluídos - Aplica o desconto no Total
                            }
                        }
                        else
                        {
                            throw new Exception("Erro ao verificar se o desconto é para aplicar ao valor sem iva!");
                        }
                        break;
                }

                // Only a positive percentage is copied; zero or a negative value leaves the header
                // discount untouched.
                if (cConversions.sysStringToDouble(dtRCC["RCCTXD"].ToString()) > 0)
                { EtiRecCab.Desconto = cConversions.sysStringToDouble(dtRCC["RCCTXD"].ToString()); }

                // Read once from the header; it decides whether interest is calculated per line
                // and whether the charges document type is set after the loop.
                Boolean bAplicaJurosMora;
                bAplicaJurosMora = EtiRec.Cabecalho.AplicarJurosMora;

                // Header user fields are set by field name (sCampo); the line and payment fields
                // below are set by numeric index (sIndica).
                oCamposUtilizador_RCC_arr = pPreencheCamposUtilizador(dtRCC, "RCC", sMSSProductVersion, out sMsg);
                if (sMsg != "")
                    throw new Exception("Erro Campos de Utilizador: " + sMsg);
                for (int x = 0; x < oCamposUtilizador_RCC_arr.Count; x++)
                    EtiRecCab.set_CampoAdicional(oCamposUtilizador_RCC_arr[x].sCampo, oCamposUtilizador_RCC_arr[x].sValue);

                // Columns hold the key of each reactivated origin document, in the order used by
                // MovVendas.Find later.
                DocsAAnular = new DataTable();
                DocsAAnular.Clear();
                DocsAAnular.Columns.Add("EXR");
                DocsAAnular.Columns.Add("TPD");
                DocsAAnular.Columns.Add("SER");
                DocsAAnular.Columns.Add("NDC");

                // iCurrentLine counts from 1 and addresses EtiRec.Lines in step with the dtRCL
                // rows.
                foreach (DataRow drRCL in dtRCL)
                {
                    {
                        // Field 6 of RCLACL carries a delivery address; the first positive one
                        // sets Direccao, and later lines cannot change it once it is non-zero.
                        if (cStrings.sysExtractString(drRCL["RCLACL"].ToString(), 6, cStrings.sMSSSEPACL) != "")
                        {
                            int iEntity = cConversions.sysStringToInt(cStrings.sysExtractString(drRCL["RCLACL"].ToString(), 6, cStrings.sMSSSEPACL));
                            if ((iEntity > 0) && (EtiRecCab.Direccao == 0))
                                EtiRecCab.Direccao = iEntity;
                        }
                    }

                    // Field 5 of RCLACL, when present, is the origin key as
                    // "exercise;series;type;number" and overrides the RCLDO* columns.
                    string sInfoRCL = cStrings.sysExtractString(drRCL["RCLACL"].ToString(), 5, cStrings.sMSSSEPACL);
                    string sRCLExercicio;
                    string sRCLTipoDoc;
                    string sRCLSerie;
                    string sNumber;
                    // The order inside field 5 differs from the Find call: series is the second
                    // field and type the third.
                    if (sInfoRCL != "")
                    {
                        sRCLExercicio = cStrings.sysExtractString(sInfoRCL, 1, ";");
                        sRCLSerie = cStrings.sysExtractString(sInfoRCL, 2, ";");
                        sRCLTipoDoc = cStrings.sysExtractString(sInfoRCL, 3, ";");
                        sNumber = cStrings.sysExtractString(sInfoRCL, 4, ";");
                    }
                    else
                    {
                        // Without field 5 the key is rebuilt from the line's own columns.
                        sRCLExercicio = drRCL["RCLDOE"].ToString();
                        // An empty exercise, or one that does not contain the configured prefix,
                        // is rebuilt from the year of the origin document date (RCLDDO), the same
                        // way as the header exercise.
                        if (sRCLExercicio.IndexOf(sExercicioEti) == -1 || sRCLExercicio == "")
                            sRCLExercicio = sExercicioEti + cStrings.sysLeft(drRCL["RCLDDO"].ToString(), 4) + sAntExercicioEti;

                        sRCLSerie = drRCL["RCLDOS"].ToString();

                        // When the MSS type has no ERP mapping, the raw MSS code is used as the
                        // ERP type.
                        DataRow drDocPesq = pGetDocumentByMSSCode(drRCL["RCLDOT"].ToString(), out sMsg);

                        if (drDocPesq != null)
                            sRCLTipoDoc = drDocPesq["DOCERP"].ToString();
                        else
                            sRCLTipoDoc = drRCL["RCLDOT"].ToString();

                        // The number stays a string here; it is converted for Find and parsed
                        // again for NumeroPend.
                        sNumber = drRCL["RCLDON"].ToString();
                    }


                    // Clears the message left by the type lookup above, whose miss is already
                    // covered by the raw-code fallback.
                    sMsg = "";

                    // The origin must exist (non-zero entity) and belong to the receipt's
                    // customer; otherwise the whole receipt is aborted.
                    EtiVendaOrigem = EtiApp.Movimentos.MovVendas.Find(sRCLTipoDoc, sRCLExercicio, cConversions.sysStringToInt(sNumber), sRCLSerie);
                    if (EtiVendaOrigem.Cabecalho.CodEntidade == 0 || EtiVendaOrigem.Cabecalho.CodEntidade != EtiRecCab.CodEntidade)
                    {
                        throw new Exception("O documento origem não existe");
                    }

                    // A cancelled origin is reactivated and saved before it is settled, and its
                    // key is recorded first so every exit path can cancel it again.
                    if (EtiVendaOrigem.Cabecalho.Anulado)
                    {
                        DocsAAnular.Rows.Add(sRCLExercicio, sRCLTipoDoc, sRCLSerie, sNumber);
                        EtiVendaOrigem.Cabecalho.Anulado = false;
                        EtiVendaOrigem.AlteraStatusAnulado(false);
                        // Called as part of another transaction (ChamadoPorOutraTransacao) and
                        // passes FinalAliquidacao by reference.
                        EtiApp.Movimentos.MovVendas.Update(ref EtiVendaOrigem, ref FinalAliquidacao, true, EtiEnums.TpLigacaoExtra.ChamadoPorOutraTransacao, "");
                    }

                    double dValor;
                    double dValorDSLinia;

                    // RCCTXD is a percentage applied to each line value (RCLVLR) and rounded to 2
                    // decimals.
                    if (cConversions.sysStringToDouble(dtRCC["RCCTXD"].ToString()) > 0)
                    {
                        // For example, with RCCVLD 1.00, 10% and lines of 3.33, 3.33 and 3.34, the
                        // first two lines get 0.33 each.
                        dValor = Math.Round(cConversions.sysStringToDouble(drRCL["RCLVLR"].ToString()) * (cConversions.sysStringToDouble(dtRCC["RCCTXD"].ToString()) / 100), 2);
                        // All lines but the last subtract their share from dValorDS; the last line
                        // takes the remainder (1.00 - 0.66 = 0.34 in the example) instead of its
                        // own rounded 0.33, so the line discounts add up to RCCVLD exactly.
                        if (iCurrentLine < dtRCL.Count())
                        {
                            dValorDS = dValorDS - dValor;
                        }
                        else
                            dValor = dValorDS;

                        // The amount assigned is the line value less its discount, for example
                        // 3.34 - 0.34 = 3.00 on the last line.
                        dValorDSLinia = cConversions.sysStringToDouble(drRCL["RCLVLR"].ToString()) - dValor;
                    }
                    else
                    {
                        dValorDSLinia = cConversions.sysStringToDouble(drRCL["RCLVLR"].ToString());
                        dValor = 0;
                    }

                    // Lines are reached by index from 1 up; the loop does not add lines to EtiRec.
                    EtiRecLin = EtiRec.Lines[iCurrentLine];

                    if (dtRCC["RCCANU"].ToString() == "S")
                        EtiRecLin.Anulado = true;
                    // The settled entity is always a customer and always the header customer,
                    // regardless of the line data.
                    EtiRecLin.TipoEntidade = (byte)EtiEnums.TpEntidade.Cliente;
                    EtiRecLin.CodEntidade = Int32.Parse(dtRCC["RCCCLI"].ToString());
                    EtiRecLin.CodExercicioPend = sRCLExercicio;
                    EtiRecLin.CodSeccaoPend = sRCLSerie;
                    EtiRecLin.AbrevTpDocPend = sRCLTipoDoc;
                    EtiRecLin.NumeroPend = Int32.Parse(sNumber);
                    // double.Parse uses the current culture and throws on an unreadable RCLVLO;
                    // the catch block reports it.
                    EtiRecLin.Original = double.Parse(drRCL["RCLVLO"].ToString());
                    EtiRecLin.Atribuido = dValorDSLinia;
                    EtiRecLin.Descontos = dValor;
                    EtiRecLin.Data = cConversions.sysMSSDateToDateTime(drRCL["RCLDDO"].ToString());
                    EtiRecLin.IRSRetido = 0;

                    // Line user fields come from the RCL row and are set by the numeric index in
                    // sIndica.
                    oCamposUtilizador_REC_arr = pPreencheCamposUtilizador(drRCL, "RCL", sMSSProductVersion, out sMsg);
                    if (sMsg != "")
                        throw new Exception("Erro Campos de Utilizador: " + sMsg);
                    for (int x = 0; x < oCamposUtilizador_REC_arr.Count; x++)
                        EtiRecLin.set_CampoAdicional((short)cConversions.sysStringToInt(oCamposUtilizador_REC_arr[x].sIndica), oCamposUtilizador_REC_arr[x].sValue);

                    // Interest is calculated on the pending line that matches this origin key.
                    if (bAplicaJurosMora)
                    {
                        EtiRecLinPend = EtiRec.GetLinhaOfPendente(sRCLSerie, sRCLTipoDoc, sRCLExercicio, cConversions.sysStringToInt(sNumber));
                        EtiRec.CalculaJuros(EtiRecLinPend, 0, 0, 0, 0);
                    }
                    iCurrentLine++;
                } // End -> foreach (DataRow drRCL in dtRCL) 

                // Payments are optional; with none, the receipt is saved without payment lines.
                if (dtRCP != null && dtRCP.Length != 0)
                {
                    foreach (DataRow drRCP in dtRCP)
                    {
                        // The first payment uses the line that already exists; each later one adds
                        // a line through AddLinPag, which takes the index by reference.
                        if (iCurrentLine_Pag > 1)
                            EtiRec.AddLinPag(ref iCurrentLine_Pag);
                        // The movement date of every payment line is the receipt date, not a
                        // payment date.
                        EtiRec.LinesPag[iCurrentLine_Pag].AbrevTpMovPagTes = drRCP["RCPTIP"].ToString();
                        EtiRec.LinesPag[iCurrentLine_Pag].DataMov = cConversions.sysMSSDateToDateTime(dtRCC["RCCDTA"].ToString());
                        // A positive RCPVLC is handled as a cheque payment and takes precedence
                        // over RCPVLD and RCPVLO.
                        if (cConversions.sysStringToDouble(drRCP["RCPVLC"].ToString()) > 0)
                        {
                            // The salesman's cash account (USRCaixa) is used whenever it is filled
                            // in; otherwise the account depends on the payment kind.
                            if (drCurrentSalesman["USRCaixa"].ToString() != "")
                            {
                                EtiRec.AlteraPagamConta(iCurrentLine_Pag, drCurrentSalesman["USRCaixa"].ToString());
                            }
                            else
                            {
                                EtiRec.AlteraPagamConta(iCurrentLine_Pag, drCurrentSalesman["USRContaCheque"].ToString());
                            }

                            EtiRec.LinesPag[iCurrentLine_Pag].AbrevBanco = drRCP["RCPBAN"].ToString();
                            // The value date is set from RCPDTC only when one is given; otherwise
                            // it keeps whatever the line already had.
                            if (drRCP["RCPDTC"].ToString() != "")
                                EtiRec.LinesPag[iCurrentLine_Pag].DataValor = cConversions.sysMSSDateToDateTime(drRCP["RCPDTC"].ToString());
                            EtiRec.LinesPag[iCurrentLine_Pag].Documento = drRCP["RCPNMC"].ToString();
                            // The amount is set through AlteraPagamValor after the account is
                            // chosen.
                            EtiRec.AlteraPagamValor(iCurrentLine_Pag, cConversions.sysStringToDouble(drRCP["RCPVLC"].ToString()));
                        }
                        else
                        {
                            // Non-cheque payments take the receipt date as their value date.
                            EtiRec.LinesPag[iCurrentLine_Pag].DataValor = cConversions.sysMSSDateToDateTime(dtRCC["RCCDTA"].ToString());
                            // A positive RCPVLD goes to USRContaNumer, or to USRCaixa when that is
                            // set.
                            if (cConversions.sysStringToDouble(drRCP["RCPVLD"].ToString()) > 0)
                            {
                                if (drCurrentSalesman["USRCaixa"].ToString() != "")
                                {
                                    EtiRec.AlteraPagamConta(iCurrentLine_Pag, drCurrentSalesman["USRCaixa"].ToString());
                                }
                                else
                                {
                                    EtiRec.AlteraPagamConta(iCurrentLine_Pag, drCurrentSalesman["USRContaNumer"].ToString());
                                }
                                EtiRec.AlteraPagamValor(iCurrentLine_Pag, cConversions.sysStringToDouble(drRCP["RCPVLD"].ToString()));
                            }
                            else
                            {
                                // With neither RCPVLC nor RCPVLD positive, the amount is RCPVLO
                                // and the fallback account is USRContaOutros.
                                if (drCurrentSalesman["USRCaixa"].ToString() != "")
                                {
                                    EtiRec.AlteraPagamConta(iCurrentLine_Pag, drCurrentSalesman["USRCaixa"].ToString());
                                }
                                else
                                {
                                    EtiRec.AlteraPagamConta(iCurrentLine_Pag, drCurrentSalesman["USRContaOutros"].ToString());
                                }
                                EtiRec.AlteraPagamValor(iCurrentLine_Pag, cConversions.sysStringToDouble(drRCP["RCPVLO"].ToString()));
                            }
                        }

                        // Payment user fields are read from the RCP row and set on the current
                        // payment line by index.
                        oCamposUtilizador_REC_arr = pPreencheCamposUtilizador(drRCP, "RCP", sMSSProductVersion, out sMsg);
                        if (sMsg != "")
                            throw new Exception("Erro Campos de Utilizador: " + sMsg);
                        for (int x = 0; x < oCamposUtilizador_REC_arr.Count; x++)
                            EtiRec.LinesPag[iCurrentLine_Pag].set_CampoAdicional((short)cConversions.sysStringToInt(oCamposUtilizador_REC_arr[x].sIndica), oCamposUtilizador_REC_arr[x].sValue);

                        iCurrentLine_Pag++;
                    }
                }

                // The receipt type's AbrevTpDocSupDeb is used below as the document type for
                // interest charges.
                TipoDocumento oTipoDoc = EtiApp.Tabelas.TiposDocumentosLiq.Find(EtiRec.Cabecalho.AbrevTpDoc);

                if (bAplicaJurosMora)
                {
                    EtiRec.Cabecalho.AbrevTpDocEncargos = oTipoDoc.AbrevTpDocSupDeb;
                }

                // Validate failing goes to the else branch; Update can still fail, and that is
                // detected by a non-empty EtiErrorCode afterwards.
                if (EtiRec.Validate())
                {
                    EtiApp.Movimentos.MovLiquidacoes.Update(ref EtiRec);

                    // On a failed update the reactivated origins are cancelled again and the rows
                    // cleared before the error is thrown, so the catch block finds nothing left to
                    // restore.
                    if (EtiRec.EtiErrorCode != "")
                    {
                        if (DocsAAnular != null && DocsAAnular.Rows.Count > 0)
                        { // Documentos que estavam anulados e não foram atualizados por causa do update de recibo
                            foreach (DataRow dr in DocsAAnular.Rows)
                            {
                                EtiVendaOrigem = EtiApp.Movimentos.MovVendas.Find(dr["TPD"].ToString(), dr["EXR"].ToString(), cConversions.sysStringToInt(dr["NDC"].ToString()), dr["SER"].ToString());
                                EtiVendaOrigem.Cabecalho.Anulado = true;
                                EtiVendaOrigem.AlteraStatusAnulado(true);
                                EtiApp.Movimentos.MovVendas.Update(ref EtiVendaOrigem, ref FinalAliquidacao, true, EtiEnums.TpLigacaoExtra.ChamadoPorOutraTransacao, "");
                            }
                            DocsAAnular.Clear();
                        }

                        // The message is the error code, plus " - " and the description when the
                        // description is not blank.
                        throw new Exception(EtiRec.EtiErrorCode + (!string.IsNullOrWhiteSpace(EtiRec.EtiErrorDescription) ? " - " + EtiRec.EtiErrorDescription : ""));
                    }
                }
                else
                {
                    // Same restore as after a failed update, done before throwing so the origins
                    // are not left active.
                    if (DocsAAnular != null && DocsAAnular.Rows.Count > 0)
                    { // Documentos que estavam anulados e não foram atualizados por causa do update de recibo
                        foreach (DataRow dr in DocsAAnular.Rows)
                        {
                            EtiVendaOrigem = EtiApp.Movimentos.MovVendas.Find(dr["TPD"].ToString(), dr["EXR"].ToString(), cConversions.sysStringToInt(dr["NDC"].ToString()), dr["SER"].ToString());
                            EtiVendaOrigem.Cabecalho.Anulado = true;
                            EtiVendaOrigem.AlteraStatusAnulado(true);
                            EtiApp.Movimentos.MovVendas.Update(ref EtiVendaOrigem, ref FinalAliquidacao, true, EtiEnums.TpLigacaoExtra.ChamadoPorOutraTransacao, "");
                        }
                        DocsAAnular.Clear();
                    }

                    // Validation failed without an error code, so a generic message is used.
                    if (EtiRec.EtiErrorCode != "")
                        throw new Exception(EtiRec.EtiErrorCode + (!string.IsNullOrWhiteSpace(EtiRec.EtiErrorDescription) ? " - " + EtiRec.EtiErrorDescription : ""));
                    else
                        throw new Exception("Erro desconhecido");
                }

                // After a successful save the reactivated origins are cancelled again; the receipt
                // remains linked to them.
                if (DocsAAnular != null && DocsAAnular.Rows.Count > 0)
                {
                    foreach (DataRow dr in DocsAAnular.Rows)
                    { // Documentos que estavam anulados e não foram atualizados por causa do update de recibo
                        EtiVendaOrigem = EtiApp.Movimentos.MovVendas.Find(dr["TPD"].ToString(), dr["EXR"].ToString(), cConversions.sysStringToInt(dr["NDC"].ToString()), dr["SER"].ToString());
                        EtiVendaOrigem.Cabecalho.Anulado = true;
                        EtiVendaOrigem.AlteraStatusAnulado(true);
                        EtiApp.Movimentos.MovVendas.Update(ref EtiVendaOrigem, ref FinalAliquidacao, true, EtiEnums.TpLigacaoExtra.ChamadoPorOutraTransacao, "");
                    }

                    DocsAAnular.Clear();
                }
                // Runs only after a successful save; a restart failure throws into the catch block
                // below and becomes the returned message.
                pRestartAPI(out sMsg);
                if (sMsg != "")
                    throw new Exception(sMsg);
            }
            catch (Exception exc)
            {
                // Every exception, from parsing, lookups or the ERP calls, ends here, so callers
                // see only false and sMsg.
                sMsg = exc.Message;
                // A failure before the restores above (a later line or payment) cancels the
                // reactivated origin documents again; the restores above leave no rows.
                if (DocsAAnular != null && DocsAAnular.Rows.Count > 0)
                {
                    foreach (DataRow dr in DocsAAnular.Rows)
                    {
                        EtiVendaOrigem = EtiApp.Movimentos.MovVendas.Find(dr["TPD"].ToString(), dr["EXR"].ToString(), cConversions.sysStringToInt(dr["NDC"].ToString()), dr["SER"].ToString());
                        EtiVendaOrigem.Cabecalho.Anulado = true;
                        EtiVendaOrigem.AlteraStatusAnulado(true);
                        EtiApp.Movimentos.MovVendas.Update(ref EtiVendaOrigem, ref FinalAliquidacao, true, EtiEnums.TpLigacaoExtra.ChamadoPorOutraTransacao, "");
                    }
                }
            }
            finally { 
                // Clears the shared static objects so the next document starts from fresh ERP
                // objects.
                if (EtiRec != null) { EtiRec = null; }
                if (EtiVenda != null) { EtiVenda = null; }
                if (EtiRecLinPend != null) { EtiRecLinPend = null; }
            }

            // True only when no step left a message.
            return (sMsg == "");
        }



        /// <summary>
        /// Writes one expense row (DPS) as an ERP treasury movement with a negative sign, posted to
        /// the salesman's cash account against a supplier. Returns true only when sMsg ends empty;
        /// all exceptions are caught into sMsg.
        /// </summary>
        public static Boolean pDespesa(DataRow dtDPS, DataRow drCurrentSalesman, String sMoeda, String sMSSProductVersion, out String sMsg)
        {
            sMsg = "";

            // Passed by reference to MovTesReais.Update.
            Boolean bPerguntar = false;
            List<camposUtilizador> oCamposUtilizador_DPS_arr = new List<camposUtilizador>();

            // Same exercise code pattern as in pRecibo: parts 1 and 3 of CFGExercicio around the
            // year of DPSDTA.
            String sExercicioEti = cStrings.sysExtractString(cDatabase.pGetParValue("CFGExercicio"), 1, cStrings.sMSSSEP2) +
                            cStrings.sysLeft(dtDPS["DPSDTA"].ToString(), 4) +
                            cStrings.sysExtractString(cDatabase.pGetParValue("CFGExercicio"), 3, cStrings.sMSSSEP2);

            // Incremented before the try, so a failed expense still counts toward the restart
            // limit.
            iTotalDocs++;

            try
            {
                EtiDespesa = EtiApp.Movimentos.MovTesReais.GetNew();

                EtiDespesa.MovPrevReal = true;

                // USRCaixa is preferred; otherwise the account comes from USRS50CCodCaixa.
                if (drCurrentSalesman["USRCaixa"].ToString() != "")
                {
                    EtiDespesa.CodigoContaTes = drCurrentSalesman["USRCaixa"].ToString();
                }
                else
                {
                    EtiDespesa.CodigoContaTes = drCurrentSalesman["USRS50CCodCaixa"].ToString();
                }
                // The exercise follows the expense date, not the exercise opened by pInitAPI.
                EtiDespesa.CodigoExercicio = sExercicioEti;
                EtiDespesa.CodigoSeccao = dtDPS["DPSSER"].ToString();
                EtiDespesa.AbrevMoeda = sMoeda;
                EtiDespesa.Cambio = 1;
                EtiDespesa.DataMov = cConversions.sysMSSDateToDateTime(dtDPS["DPSDTA"].ToString());
                // A movement dated after today gets a value date of 31 December of its own year,
                // the year of the exercise code built above.
                if (cConversions.sysMSSDateToDateTime(dtDPS["DPSDTA"].ToString()) > DateTime.Now)
                {
                    EtiDespesa.DataValor = cConversions.sysMSSDateToDateTime(cStrings.sysLeft(dtDPS["DPSDTA"].ToString(), 4) + "1231");
                }
                else
                {
                    EtiDespesa.DataValor = cConversions.sysMSSDateToDateTime(dtDPS["DPSDTA"].ToString());
                }
                // DPSVLT is stored as read; the sign comes from TpSinal below.
                EtiDespesa.Valor = cConversions.sysStringToDouble(dtDPS["DPSVLT"].ToString());
                EtiDespesa.TpSinal = -1; // Tipos de despesa sao sempre negativos
                // The document reference is built as "series / number" from DPSSER and DPSNUM.
                EtiDespesa.Documento = dtDPS["DPSSER"].ToString() + " / " + dtDPS["DPSNUM"].ToString();
                EtiDespesa.Descricao = dtDPS["DPSDSC"].ToString();
                EtiDespesa.TpDocumento = EtiEnums.TpTESDocumentoOrigem.Documento;
                EtiDespesa.CodigoRubrica = dtDPS["DPSTDP"].ToString();
                EtiDespesa.AbrevTpMovPag = cDatabase.pGetParValue("CFGFormaPagDefault");
                EtiDespesa.TpEntidade = EtiEnums.TpEntidade.Fornecedor;
                // The supplier code is field 2 of DPSACL with sMSSETX characters removed; a
                // non-numeric value makes Int32.Parse throw, which is reported through sMsg.
                EtiDespesa.CodigoEntidade = Int32.Parse(cStrings.sysExtractString(dtDPS["DPSACL"].ToString(), 2, cStrings.sMSSSEPACL).Replace(cStrings.sMSSETX.ToString(), ""));

                // User fields are set by name (sCampo), as on the receipt header.
                oCamposUtilizador_DPS_arr = pPreencheCamposUtilizador(dtDPS, "DPS", sMSSProductVersion, out sMsg);
                if (sMsg != "")
                    throw new Exception("Erro Campos de Utilizador: " + sMsg);
                for (int x = 0; x < oCamposUtilizador_DPS_arr.Count; x++)
                    EtiDespesa.set_CampoAdicional(oCamposUtilizador_DPS_arr[x].sCampo, oCamposUtilizador_DPS_arr[x].sValue);

                // The validate and update pattern matches pRecibo: an error code after Update, or
                // a failed Validate, becomes the thrown message.
                if (EtiDespesa.Validate())
                {
                    // Update can still fail; that is detected by the EtiErrorCode check that
                    // follows.
                    EtiApp.Movimentos.MovTesReais.Update(ref EtiDespesa, ref bPerguntar);
                    if (EtiDespesa.EtiErrorCode != "")
                        throw new Exception(EtiDespesa.EtiErrorCode + (!string.IsNullOrWhiteSpace(EtiDespesa.EtiErrorDescription) ? " - " + EtiDespesa.EtiErrorDescription : ""));
                }
                else
                {
                    if (EtiDespesa.EtiErrorCode != "")
                        throw new Exception(EtiDespesa.EtiErrorCode + (!string.IsNullOrWhiteSpace(EtiDespesa.EtiErrorDescription) ? " - " + EtiDespesa.EtiErrorDescription : ""));
                    else
                        throw new Exception("Erro desconhecido");
                }

                // The restart check runs only after a successful save.
                pRestartAPI(out sMsg);
                if (sMsg != "")
                    throw new Exception(sMsg);
            }
            catch (Exception exc)
            {
                // Any exception, parsing errors included, becomes the returned message.
                sMsg = exc.Message;
            }
            finally
            {
                // Clears the shared expense object so the next call starts from a new one.
                if (EtiDespesa != null) { EtiDespesa = null; }
            }

            return (sMsg == "");
        }

        /// <summary>
        /// Builds the ERP session in a fixed order: create EtiAplicacao, initialize the SQL
        /// connection, log in, then open the company, the exercise and the section. It stops at the
        /// first failure with false and a message, which may be empty when the login result is
        /// neither Ok nor one of the two known failures. Also resets the document counter used by
        /// pRestartAPI.
        /// </summary>
        public static Boolean pInitAPI(string sSeccao, out string sMsg)
        {
            sMsg = "";
            // Resetting the counter here means every session, including one rebuilt by
            // pRestartAPI, starts counting from 0.
            iTotalDocs = 0;

            // The restart limit is re-read from configuration on each initialization.
            iTotalDocsCache = cConversions.sysStringToInt(cDatabase.pGetParValue("CFGNumDocsCacheETI"));

            try
            {
                // Creating the application object is guarded separately, so a failure here returns
                // before any configuration is read.
                EtiApp = new EtiAplicacao();
            }
            catch (Exception exc)
            {
                sMsg = exc.Message;
                return false;
            }

            // SQL connection settings for the ERP system database.
            string sServer = cDatabase.pGetParValue("CFGToPCServer");
            string sDB = cDatabase.pGetParValue("CFGToPCDBSistema");
            string sUserName = cDatabase.pGetParValue("CFGToPCUserName");

            try
            {
                string sPasswordSQL = "";
                // A value starting with "ENCRYPTED:" is decrypted from the text after that prefix;
                // any other value is used as the password itself.
                string sReferencePassW = cDatabase.pGetParValue("CFGToPCPassword");
                // Decrypt_MSS writes its own message into sMsg; unless a later step overwrites it,
                // that message is still there when pInitAPI returns.
                if (cStrings.sysLeft(sReferencePassW, "ENCRYPTED:".Length) == "ENCRYPTED:")
                {
                    cEncryption.Decrypt_MSS(cStrings.sysMiddle(sReferencePassW, "ENCRYPTED:".Length), cDatabase.sEncryptionPassword, "DEFAULT_ENCRYPTION_KEY_PLACEHOLDER", out sPasswordSQL, out sMsg);
                }
                else
                    sPasswordSQL = sReferencePassW;

                // "Back" and the empty strings and false are passed through as the remaining
                // initialization arguments; a false return gives the fixed message below.
                if (!EtiApp.InitializeEtiApp("Back",
                                                sServer,
                                                sDB,
                                                sUserName,
                                                sPasswordSQL,
                                                "",
                                                "",
                                                "",
                                                "",
                                                "",
                                                false,
                                                "",
                                                ""))
                {
                    sMsg = "Erro a inicializar API - Init:";
                    return false;
                }
            }
            catch (Exception exc)
            {
                sMsg = exc.Message;
                return false;
            }

            // The ERP user password follows the same "ENCRYPTED:" convention as the SQL password.
            string sPasswordETI = "";
            try
            {
                string sUtilizador = cDatabase.pGetParValue("CFGToPCETIUser");
                string sReferencePassW = cDatabase.pGetParValue("CFGToPCETIPass");
                if (cStrings.sysLeft(sReferencePassW, "ENCRYPTED:".Length) == "ENCRYPTED:")
                {
                    cEncryption.Decrypt_MSS(cStrings.sysMiddle(sReferencePassW, "ENCRYPTED:".Length), cDatabase.sEncryptionPassword, "DEFAULT_ENCRYPTION_KEY_PLACEHOLDER", out sPasswordETI, out sMsg);
                }
                else
                    sPasswordETI = sReferencePassW;

                // Only InvalidUser and InvalidPassword get their own message; any other result
                // that is not Ok returns false with sMsg left as it was.
                LoginResult btLogin_ret = EtiApp.Login(sUtilizador, sPasswordETI);
                if (btLogin_ret == LoginResult.InvalidUser)
                {
                    sMsg = "Utilizador Eticadata inválido";
                }
                else
                    if (btLogin_ret == LoginResult.InvalidPassword)
                {
                    sMsg = "Password Eticadata inválida";
                }

                // The session continues only on LoginResult.Ok.
                if (btLogin_ret != LoginResult.Ok)
                {
                    return false;
                }
            }
            catch (Exception exc)
            {
                sMsg = exc.Message;
                return false;
            }

            String sEmpresa;
            try
            {
                // The company code comes from CFGEmpresa; a false from OpenEmpresa gives a fixed
                // message.
                sEmpresa = cDatabase.pGetParValue("CFGEmpresa");

                if (!EtiApp.OpenEmpresa(sEmpresa))
                {
                    sMsg = "Empresa Eticadata inválida";
                    return false;
                }
            }
            catch (Exception exc)
            {
                sMsg = exc.Message;
                return false;
            }

            try
            {
                // Unlike pRecibo and pDespesa, the whole CFGExercicio value is used here with its
                // separators removed.
                String sExercicio = cDatabase.pGetParValue("CFGExercicio");

                sExercicio = sExercicio.Replace(cStrings.sMSSSEP2.ToString(), "");
                // The [YEAR] token is replaced by the first four characters of today's date stamp,
                // so the session opens the current year's exercise.
                sExercicio = sExercicio.Replace("[YEAR]", cStrings.sysLeft(cConversions.sysDateToStringStamp(DateTime.Now, false), 4));

                if (!EtiApp.OpenExercicio(sExercicio))
                {
                    sMsg = "Exercício Eticadata inválido";
                    return false;
                }
            }
            catch (Exception exc)
            {
                sMsg = exc.Message;
                return false;
            }

            try
            {
                // The section comes from the caller; pRestartAPI passes CFGSeccaoGeral.
                if (!EtiApp.OpenSeccao(sSeccao))
                {
                    sMsg = "Secção Eticadata inválida";
                    return false;
                }
            }
            catch (Exception exc)
            {
                sMsg = exc.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Drops the references to the shared ERP objects, then closes the company and disposes the
        /// application; pInitAPI must run again before any document can be written.
        /// </summary>
        public static void pDisposeAPI()
        {
            if (EtiCliente != null) { EtiCliente = null; }
            if (EtiStock != null) { EtiStock = null; }
            if (Order != null) { Order = null; }
            if (EtiRec != null) { EtiRec = null; }
            if (EtiVenda != null) { EtiVenda = null; }
            if (EtiDespesa != null) { EtiDespesa = null; }
            if (Company != null) { Company = null; }
            // The company is closed before Dispose, and EtiApp is set to null afterwards so a
            // second call skips this block.
            if (EtiApp != null)
            {
                EtiApp.CloseEmpresa();
                EtiApp.Dispose();
                EtiApp = null;
            }
        }

        /// <summary>
        /// Called after each successfully saved document; on a restart failure it throws, so
        /// pRecibo and pDespesa report the failure through their catch blocks.
        /// </summary>
        public static void pRestartAPI(out string sMsg)
        {
            sMsg = "";
            // Restarts once the counter reaches the limit; a document that failed at the limit
            // leaves the restart to the next one. The counter is reset to 0 by pInitAPI, so a
            // session is rebuilt after every CFGNumDocsCacheETI documents. A limit of 0 or less
            // turns restarting off.
            if (iTotalDocsCache > 0 && iTotalDocs >= iTotalDocsCache)
            {
                // The session is torn down before re-initializing; pInitAPI then resets iTotalDocs
                // to 0.
                pDisposeAPI();
                // A false return with no message, for example from an unrecognised login result,
                // is turned into a generic restart error so the failure is not lost.
                if (!pInitAPI(cDatabase.pGetParValue("CFGSeccaoGeral"), out sMsg) && sMsg == "")
                    sMsg = "Erro a reiniciar API";
                if (sMsg != "")
                    throw new Exception(sMsg);
            }
        }

    }
}
