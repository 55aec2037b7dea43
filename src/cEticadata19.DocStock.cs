/*
 * Turns one document read from MSS into an Eticadata stock movement and saves it through the ERP
 * API. The header row sets the section, exercise, number, dates, notes and default warehouse, and
 * the document type mapping decides which warehouse fields are used. Each line row adds one ERP
 * line with its article, warehouse, quantity, optional lot and user fields, and the line's lot can
 * first be registered in the article table. The movement is kept in the shared static EtiStock and
 * EtiStockCab fields and is validated and saved only after every line is filled. Success is
 * reported as an empty sMsg.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Eticadata.ERP;
using SQLiteUtils;
using MSSDUtils;

namespace ZalnoLin
{
    /// <summary>
    /// Documentos de stock
    /// </summary>
    public partial class cEticadata19
    {
        #region Métodos Públicos e Propriedades

        /// <summary>
        /// Cria o documento de stock no Eticadata a partir dos dados do documento no MSS
        /// </summary>
        /// <param name="sMsg">Mensagem de erro a ser retornada</param>
        /// <param name="drCurrentSalesman">Datarow do utilizador no motor</param>
        /// <returns></returns>
        public static bool pDocStock(DataRow dtDCC, DataRow[] dtDCL, DataTable dtDCT, DataTable dtDCG, DataRow drCurrentSalesman, string sMSSProductVersion, out string sMsg)
        {
            DataRow drDCT = null;
            // An empty sMsg is the success signal: every later check and the final return compare
            // it with "", so any step that fills it fails the whole call.
            sMsg = "";
            string sNumExercicio = "";
            List<camposUtilizador> lCamposUtilizadorCab = new List<camposUtilizador>();
            List<camposUtilizador> lCamposUtilizadorLin = new List<camposUtilizador>();
            Company = EtiApp.ActiveEmpresa; 

            try
            {
                // Documents whose header table is RCC are rejected before anything is created, and
                // the error reaches the caller through the catch block.
                if (dtDCC.Table.TableName == "RCC")
                {
                    throw new System.Exception("Erro de conferência de categoria de documento. Existem recibos configurados com categoria diferente de Recibo");
                }
                
                // The counter is raised before any ERP call, so it also counts documents that fail
                // later.
                iTotalDocs++;

                // The exercise code is built from three parts: field 1 of CFGExercicio, then the
                // first four characters of the document date, then field 3. DCCDTA is parsed
                // elsewhere in this method as yyyyMMdd, so the middle part is the document's year.
                sNumExercicio = MSSDUtils.cStrings.sysExtractString(MSSDatabase.cDatabase.pGetParValue("CFGExercicio"), 1, MSSDUtils.cStrings.sMSSSEP2) + MSSDUtils.cStrings.sysLeft(dtDCC["DCCDTA"].ToString(), 4) + MSSDUtils.cStrings.sysExtractString(MSSDatabase.cDatabase.pGetParValue("CFGExercicio"), 3, MSSDUtils.cStrings.sMSSSEP2);

                // The MSS document type gives the ERP document code (DOCERP) and the DOCArmazem
                // and DOCDirection flags used below. The message this call writes to sMsg is
                // overwritten by later steps.
                DataRow dtDoc = MSSDriver.cDriver.pGetDocumentByMSSCode(dtDCC["DCCTPD"].ToString(), out sMsg);

                EtiStock = EtiApp.Movimentos.MovStocks.GetNew(dtDoc["DOCERP"].ToString(), dtDCC["DCCSER"].ToString());

                EtiStockCab = EtiStock.Cabecalho;
                EtiStockCab.CodSeccao = dtDCC["DCCSER"].ToString();
                EtiStockCab.CodExercicio = sNumExercicio;

                // Define o Armazém default consoante a direção do documento
                if (dtDoc["DOCArmazem"].ToString() == "2")
                {
                    // When DOCArmazem is "2", the header origin comes from DCCARO, and DCCARD is
                    // used only if DCCARO is empty.
                    EtiStockCab.ArmazemOrigem = dtDCC["DCCARO"].ToString();
                    if (EtiStockCab.ArmazemOrigem == "")
                    {
                        EtiStockCab.ArmazemOrigem = dtDCC["DCCARD"].ToString();
                    }
                }
                else if (dtDoc["DOCDirection"].ToString() == "2")
                {
                    // For direction "2" the header origin is field 4 of the salesman's USRACL. The
                    // lines further down use field 3 in this case.
                    EtiStockCab.ArmazemOrigem = MSSDUtils.cStrings.sysExtractString(drCurrentSalesman["USRACL"].ToString(), 4, MSSDUtils.cStrings.sMSSSEPACL);
                }
                else if (dtDoc["DOCDirection"].ToString() == "3")
                {
                    // For direction "3" the header origin is field 3 of USRACL. If no branch
                    // matches, the origin keeps whatever GetNew set.
                    EtiStockCab.ArmazemOrigem = MSSDUtils.cStrings.sysExtractString(drCurrentSalesman["USRACL"].ToString(), 3, MSSDUtils.cStrings.sMSSSEPACL);
                }
                
                EtiStockCab.Data = MSSDUtils.cConversions.sysMSSDateToDateTime(dtDCC["DCCDTA"].ToString());
                EtiStockCab.HoraCarga = MSSDUtils.cConversions.sysMSSTimeFormated(dtDCC["DCCHOR"].ToString(), true);

                EtiStockCab.DataAbertura = MSSDUtils.cConversions.sysMSSDateToDateTime(dtDCC["DCCDTA"].ToString());
                EtiStockCab.DataAlteracao = MSSDUtils.cConversions.sysMSSDateToDateTime(dtDCC["DCCDTA"].ToString());

                // int.Parse throws on an empty or non-numeric DCCNDC, and the outer catch turns
                // that into the returned message.
                EtiStockCab.Numero = int.Parse(dtDCC["DCCNDC"].ToString());

                EtiStockCab.Obs = dtDCC["DCCOBS"].ToString();

                // The lot row for a line is found by matching its exercise, type, series, document
                // number and line number. The values are put between quotes inside the Select
                // filter.
                string sFiltroTabela = "DCTEXR = '{0}' AND DCTTPD = '{1}' AND DCTSER = '{2}' AND DCTNDC = '{3}' AND DCTLIN = '{4}'";
                int iIndLinha = 0;
                DataRow[] drDCTs = null;
                foreach (DataRow drDCL in dtDCL)
                {
                    drDCT = null;

                    string sCodArtigo = drDCL["DCLART"].ToString();
                    // When field 15 of the line's DCLACL is "F", the article code is built from
                    // field 16, a dot, field 20 and field 18, in that order, instead of DCLART.
                    if (MSSDUtils.cStrings.sysExtractString(drDCL["DCLACL"].ToString(), 15, MSSDUtils.cStrings.sMSSSEPACL) == "F")
                    {
                        sCodArtigo = MSSDUtils.cStrings.sysExtractString(drDCL["DCLACL"].ToString(), 16, MSSDUtils.cStrings.sMSSSEPACL) + "."
                                + MSSDUtils.cStrings.sysExtractString(drDCL["DCLACL"].ToString(), 20, MSSDUtils.cStrings.sMSSSEPACL) + MSSDUtils.cStrings.sysExtractString(drDCL["DCLACL"].ToString(), 18, MSSDUtils.cStrings.sMSSSEPACL);
                    }

                    // Valida lote do artigo

                    if (dtDCT != null)
                    {
                        drDCTs = dtDCT.Select(string.Format(sFiltroTabela, drDCL["DCLEXR"].ToString(), drDCL["DCLTPD"].ToString(), drDCL["DCLSER"].ToString(), drDCL["DCLNDC"].ToString(), drDCL["DCLLIN"].ToString()));
                        if (drDCTs != null)
                        {
                            // Exactly one lot row gives the line a lot, and no match leaves drDCT
                            // null so the line gets no lot. More than one match aborts the
                            // document.
                            if (drDCTs.Count() == 1)
                            {
                                drDCT = drDCTs[0];
                            }
                            else if (drDCTs.Count() > 1)
                            {
                                throw new System.Exception("Erro de configurações do MSS, deve ter configurado nas opções avançadas de documentos o parametro 'Um lote por linha' = Sim");
                            }
                        }
                    }


                    // A lot is registered in the article table only when CFGCriaLoteDoc is "1" and
                    // the line has a lot row. The lot description is the article code, a dash and
                    // the lot code.
                    if (MSSDatabase.cDatabase.pGetParValue("CFGCriaLoteDoc") == "1" && drDCT != null)
                    {
                        try
                        {
                            string sDtaProdu = drDCT["DCTDTL"].ToString();
                            // If the lot has no production date, the document date is used in its
                            // place. Both are expected in yyyyMMdd form for ParseExact.
                            if (sDtaProdu == "") { sDtaProdu = dtDCC["DCCDTA"].ToString(); }

                            DateTime dtDtaProdu = System.DateTime.ParseExact(sDtaProdu, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);

                            // A lot without DCTDVL is saved with a null expiry date. Otherwise the
                            // expiry date is parsed the same way as the production date.
                            if (drDCT["DCTDVL"].ToString() == "")
                            {
                                EtiApp.Tabelas.Artigos.GravaLote(sCodArtigo, drDCT["DCTLOT"].ToString(), sCodArtigo + "-" + drDCT["DCTLOT"].ToString(), dtDtaProdu.ToShortDateString(), null, "", "", "", "", "");
                            }
                            else
                            {
                                string sDtaVal = drDCT["DCTDVL"].ToString();
                                DateTime dtDtaVali = System.DateTime.ParseExact(sDtaVal, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);

                                EtiApp.Tabelas.Artigos.GravaLote(sCodArtigo, drDCT["DCTLOT"].ToString(), sCodArtigo + "-" + drDCT["DCTLOT"].ToString(), dtDtaProdu.ToShortDateString(), dtDtaVali.ToShortDateString(), "", "", "", "", "");
                            }
                        }
                        catch { }
                    }

                    // ERP line indexes start at 1 and go up by one for each MSS line. AddLin runs
                    // only when that index does not exist yet, and gets the index by ref.
                    iIndLinha = iIndLinha + 1;
                    if (EtiStock.ExisteLinha(iIndLinha) == false)
                    {
                        EtiStock.AddLin(ref iIndLinha);
                    }
               
                    // The line warehouse is chosen differently from the header: DCCARD when
                    // DOCArmazem is "2", field 3 of USRACL for direction "2", and field 4 for
                    // every other direction.
                    if (dtDoc["DOCArmazem"].ToString() == "2")
                    {
                        EtiStock.AlteraArmazem(iIndLinha, dtDCC["DCCARD"].ToString(), false, ref bInStockDisponivel);
                    }
                    else
                    {
                        if (dtDoc["DOCDirection"].ToString() == "2")
                        {
                            EtiStock.AlteraArmazem(iIndLinha, MSSDUtils.cStrings.sysExtractString(drCurrentSalesman["USRACL"].ToString(), 3, MSSDUtils.cStrings.sMSSSEPACL), false, ref bInStockDisponivel);
                        }
                        else
                        {
                            EtiStock.AlteraArmazem(iIndLinha, MSSDUtils.cStrings.sysExtractString(drCurrentSalesman["USRACL"].ToString(), 4, MSSDUtils.cStrings.sMSSSEPACL), false, ref bInStockDisponivel);
                        }
                    }
                    
                    Eticadata.ERP.EtiEnums.TpProcuraArtigo eTpProcuraArtigo = new Eticadata.ERP.EtiEnums.TpProcuraArtigo();
                    // Both stock flags are cleared before the article is set, so a value left by
                    // the warehouse change or by the previous line is not carried into
                    // AlteraArtigo.
                    bStockDisponivel = false;
                    bInStockDisponivel = false;
                    // The article code is passed by ref, so the ERP may replace it. The warehouse
                    // is set before the article and the quantity after it.
                    EtiStock.AlteraArtigo(iIndLinha, ref sCodArtigo, ref bAfectaOutrasLinhas, ref bAssociacoesFixas, ref bAssociacoesLivres, ref eTpProcuraArtigo, bStockDisponivel, ref bInStockDisponivel);

                    if (EtiStock.Lines[iIndLinha].ArmGeraLocalizacoes == true)
                    {
                        // A location is given only when the line's warehouse generates locations,
                        // and it is always the salesman's USRLocalizacao.
                        EtiStock.Lines[iIndLinha].Localizacao = drCurrentSalesman["USRLocalizacao"].ToString();
                    }
                    EtiStock.AlteraQuantidade(iIndLinha, MSSDUtils.cConversions.sysStringToDouble(drDCL["DCLQTD"].ToString()), ref bAfectaOutrasLinhas, bVerificaStock, ref bInStockDisponivel);

                    if (drDCT != null)
                    {
                        // The lot row's user fields are applied before the line's own DCL fields,
                        // so a DCL field with the same index overwrites the DCT value.
                        EtiStock.Lines[iIndLinha].Lote = drDCT["DCTLOT"].ToString();
                        lCamposUtilizadorLin = pPreencheCamposUtilizador(drDCT, "DCT", sMSSProductVersion, out sMsg);
                        if (sMsg != "")
                        {
                            throw new System.Exception("Erro Campos de Utilizador: " + sMsg);
                        }
                        for (int i = 0; i < lCamposUtilizadorLin.Count; i++)
                        {
                            // Line user fields are addressed by the numeric index in sIndica, cast
                            // to short.
                            EtiStock.Lines[iIndLinha].set_CampoAdicional((short)MSSDUtils.cConversions.sysStringToInt(lCamposUtilizadorLin[i].sIndica), lCamposUtilizadorLin[i].sValue);
                        }
                    }
                    else
                    {
                        // Lines without a lot row get an empty lot code.
                        EtiStock.Lines[iIndLinha].Lote = "";
                    }

                    EtiStock.Lines[iIndLinha].Formula = "1";

                    lCamposUtilizadorLin = pPreencheCamposUtilizador(drDCL, "DCL", sMSSProductVersion, out sMsg);
                    if (sMsg != "")
                    {
                        throw new System.Exception("Erro Campos de Utilizador: " + sMsg);
                    }
                    for (int i = 0; i < lCamposUtilizadorLin.Count; i++)
                    {
                        EtiStock.Lines[iIndLinha].set_CampoAdicional((short)MSSDUtils.cConversions.sysStringToInt(lCamposUtilizadorLin[i].sIndica), lCamposUtilizadorLin[i].sValue);
                    }

                    // Totals are recalculated for each line after its quantity and fields are set.
                    EtiStock.CalculaTotal(iIndLinha);
                }

                // The header number was already taken from DCCNDC above, and this flag marks it as
                // obtained.
                EtiStock.NumPreObtido = true;

                // A DCCANU value of "S" saves the movement with cancelled status.
                if (dtDCC["DCCANU"].ToString() == "S") { EtiStock.AlteraStatusAnulado(true); }

                lCamposUtilizadorCab = pPreencheCamposUtilizador(dtDCC, "DCC", sMSSProductVersion, out sMsg);
                if (sMsg != "")
                {
                    throw new System.Exception("Erro Campos de Utilizador: " + sMsg);
                }
                for (int i = 0; i < lCamposUtilizadorCab.Count; i++)
                {
                    // Header user fields are addressed by field name in sCampo, while line fields
                    // use the numeric index.
                    EtiStockCab.set_CampoAdicional(lCamposUtilizadorCab[i].sCampo, lCamposUtilizadorCab[i].sValue);
                }
                
                // Update runs only after Validate passes. Even then, a non-empty EtiErrorCode
                // after Update counts as a failure.
                if (EtiStock.Validate(false))
                {
                    EtiApp.Movimentos.MovStocks.Update(ref EtiStock, ref bSTKImpeditivo, true);
                    if (EtiStock.EtiErrorCode != "")
                    {
                        sMsg = EtiStock.EtiErrorCode + " - " + EtiStock.EtiErrorDescription;
                        throw new System.Exception(sMsg);
                    }
                }
                else
                {
                    if (EtiStock.EtiErrorCode != "")
                    {
                        sMsg = EtiStock.EtiErrorCode + " - " + EtiStock.EtiErrorDescription;
                        throw new System.Exception(sMsg);
                    }
                    else
                    {
                        // A failed validation that gives no ERP error code is still reported, with
                        // a generic message.
                        sMsg = "Erro desconhecido";
                        throw new System.Exception(sMsg);
                    }
                }

                // The API is restarted only after a successful save. A message from the restart
                // makes the call return false even though the movement is already stored.
                pRestartAPI(out sMsg);
                if (sMsg != "")
                {
                    throw new System.Exception(sMsg);

                }
            }
            catch (System.Exception ex)
            {
                // Every exception raised above ends here, so the method never throws and reports
                // the failure only through sMsg.
                sMsg = ex.Message;
            }
            finally
            {
                if (EtiStock != null)
                {
                    // The shared movement is cleared on both success and failure.
                    EtiStock = null;
                }
            }

            // True only when no step left a message in sMsg.
            return sMsg == "";
        }
        #endregion
    }
}
