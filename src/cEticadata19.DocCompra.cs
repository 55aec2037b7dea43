/*
 * Imports one purchase document, held as MSS rows, into an Eticadata ERP purchase movement, or
 * cancels an existing one. It finds or optionally creates the supplier and resolves the ERP
 * document type, then loads the document by exercise, type, number and section. It fills the
 * header and rebuilds the lines through pAddLinhaCompra, checks the ERP total against the MSS
 * total, and rebuilds the payment lines before validating and saving. State is shared through
 * static class fields (EtiFornecedor, EtiCompra, EtiCompraCab, Order, bSTKImpeditivo), and the
 * finally block clears some of them after every call. Errors become exceptions inside the method
 * and leave it as the text in sMsg.
 */
using Eticadata.ERP;
using static Eticadata.ERP.EtiEnums;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using MSSDUtils;
using MSSDatabase;
using SQLiteUtils;
using MSSDriver;
using static MSSDriver.cDriver;
using static MSSDatabase.cDatabase;

namespace ZalnoLin
{
    public partial class cEticadata19
    {
        /// <summary>
        /// Takes the header row dtDCC, its lines dtDCL, extra per-line rows dtDCT, payment rows
        /// dtDCP and the salesman row that supplies zones and treasury accounts. It returns true
        /// only when the document was saved and the API restart reported no message; otherwise it
        /// returns false with the reason in sMsg.
        /// </summary>
        public static bool pDocCompra(DataRow dtDCC, DataRow[] dtDCL, DataTable dtDCT, DataTable dtDCG, DataRow[] dtDCP, DataRow drCurrentSalesman, string sMSSProductVersion, out string sMsg)
        {
            DataRow drDCT = null;
            // sCodEx is the ERP exercise code built from the configuration and the document year;
            // sDocsRef and the two id strings are filled by pAddLinhaCompra across lines.
            string sCodEx, sDocsRef = "";
            string sIdCabs = "", sIdDocs = "";
            // Set by pAddLinhaCompra; when true after all lines, an extra text line naming the
            // order is appended.
            bool bAddDescEncomenda = false;
            string sDocOrigem = "";
            int i;

            sMsg = "";

            List<camposUtilizador> ltCamposUti = new List<camposUtilizador>();
            List<camposUtilizador> ltCamposUtiPag = new List<camposUtilizador>();

            // Company and the other shared fields are read and written by the helper methods of
            // this class, so they must be set before the lines are added.
            Company = EtiApp.ActiveEmpresa;

            // The counter is raised before the try block, so a failed document is counted too.
            iTotalDocs += 1;
            try
            {
                // A header coming from the receipt table is refused at once, before any ERP object
                // is loaded.
                if (dtDCC.Table.TableName == "RCC")
                {
                    throw new Exception("Erro de conferência de categoria de documento. Existem recibos configurados com categoria diferente de Recibo");
                }

                // The exercise code joins part 1 of CFGExercicio, the first four characters of
                // DCCDTA and part 3; with parts "A" and "B" and a date starting "2024" it becomes
                // "A2024B".
                sCodEx = cStrings.sysExtractString(cDatabase.pGetParValue("CFGExercicio"), 1, cStrings.sMSSSEP2) + cStrings.sysLeft(dtDCC["DCCDTA"].ToString(), 4) +
                        cStrings.sysExtractString(cDatabase.pGetParValue("CFGExercicio"), 3, cStrings.sMSSSEP2);
                string strCodEnt = dtDCC["DCCCLI"].ToString();
                // A supplier code prefixed with "F." has the prefix removed before being parsed as
                // a number. A code that is not numeric after stripping throws and is reported
                // through sMsg.
                if (strCodEnt.Length >= 2 && strCodEnt.Substring(0, 2).ToUpper() == "F.")
                {
                    strCodEnt = strCodEnt.Substring(2, strCodEnt.Length - 2);
                }
                // Find is given the numeric code; a supplier not yet in the ERP comes back with
                // IsNew set, which the next test uses.
                EtiFornecedor = EtiApp.Tabelas.Fornecedores.Find(int.Parse(strCodEnt));
                // Only when CFGCriaCliDoc is "1" is an unknown supplier created from the header,
                // with name cut to 50 characters and address fields to 80.
                if (cDatabase.pGetParValue("CFGCriaCliDoc") == "1" && EtiFornecedor.IsNew == true)
                {
                    EtiFornecedor.Nome = cStrings.sysLeft(dtDCC["DCCNOM"].ToString(), 50);
                    EtiFornecedor.MoradaLin1 = cStrings.sysLeft(dtDCC["DCCMOR"].ToString(), 80);
                    EtiFornecedor.Localidade = cStrings.sysLeft(dtDCC["DCCLOC"].ToString(), 80);
                    EtiFornecedor.Postal = cStrings.sysLeft(dtDCC["DCCCPT"].ToString(), 80);
                    EtiFornecedor.NumContrib = dtDCC["DCCNCT"].ToString();
                    if (EtiFornecedor.AbrevSubZona == "")
                        EtiFornecedor.AbrevSubZona = drCurrentSalesman["USRSubZona"].ToString();
                    if (EtiFornecedor.AbrevZona == "")
                        EtiFornecedor.AbrevZona = drCurrentSalesman["USRZona"].ToString();
                    // A supplier that fails ERP validation stops the import with the ERP error
                    // code and description.
                    if (EtiFornecedor.Validate())
                    {
                        EtiApp.Tabelas.Fornecedores.Update(EtiFornecedor);
                    }
                    else
                    {
                        sMsg = EtiFornecedor.EtiErrorCode + " - " + EtiFornecedor.EtiErrorDescription;
                        throw new Exception(sMsg);
                    }
                }

                // The MSS document type is mapped to an ERP type through DOCERP; sMsg may be
                // overwritten here and is reset again by later calls.
                DataRow drTpDoc = cDriver.pGetDocumentByMSSCode(dtDCC["DCCTPD"].ToString(), out sMsg);

                // The purchase is looked up by ERP type, exercise, number DCCNDC and section
                // DCCSER, so a repeated import reaches the same ERP document.
                EtiCompra = EtiApp.Movimentos.MovCompras.Find(drTpDoc["DOCERP"].ToString(), sCodEx, int.Parse(dtDCC["DCCNDC"].ToString()), dtDCC["DCCSER"].ToString());
                // An empty description means the ERP has no such document type, and the import
                // stops.
                if (EtiCompra.DocDescricao == "")
                {
                    throw new Exception("Documento " + drTpDoc["DOCERP"].ToString() + " não existe no ERP");
                }

                EtiCompraCab = EtiCompra.Cabecalho();
                // Because && binds before ||, this is true for a new document, or for an existing
                // one whose DCCANU is "N"; an existing document with any other DCCANU skips
                // header, lines and payments and only reaches the cancellation step.
                if (EtiCompraCab.IsNew == false && dtDCC["DCCANU"].ToString() == "N" || EtiCompraCab.IsNew == true)
                {
                    #region set_cabecalho

                    EtiCompraCab.CodSeccao = dtDCC["DCCSER"].ToString();

                    #region set_cliente

                    EtiCompraCab.CodExercicio = sCodEx;
                    EtiCompraCab.CodEntidade = int.Parse(strCodEnt);

                    // The entity is switched to the supplier after the header code is set, so the
                    // ERP loads the supplier's data into the document.
                    EtiCompra.AlteraEntidade(TpEntidade.Fornecedor, int.Parse(strCodEnt), true, true);

                    #endregion set_cliente

                    EtiCompraCab.AbrevMoeda = cDatabase.pGetParValue("CFGMoedaDefault");

                    #region set_info_carga

                    // For type "G", the load date and time come from fields 21 and 22 of DCCACL,
                    // the load place from the header address cut to 50 characters, and the unload
                    // place is fixed text.
                    if (dtDCC["DCCTIP"].ToString() == "G")
                    {
                        EtiCompraCab.Viatura = dtDCC["DCCVIA"].ToString();
                        EtiCompraCab.DataCarga = cConversions.sysMSSDateToDateTime(cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 21, cStrings.sMSSSEPACL));
                        EtiCompraCab.HoraCarga = cConversions.sysMSSTimeFormated(cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 22, cStrings.sMSSSEPACL), true);
                        EtiCompraCab.LocalCarga = cStrings.sysLeft(dtDCC["DCCMOR"].ToString() + ", " + dtDCC["DCCCPT"].ToString() + " " + dtDCC["DCCLOC"].ToString(), 50);
                        EtiCompraCab.LocalDescarga = "Mercadoria com destino diverso";
                    }
                    else if (cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 15, cStrings.sMSSSEPACL) != "")
                    {
                        // Otherwise, a non-empty field 15 of DCCACL switches on an additional load
                        // address built from fields 15 to 19.
                        EtiCompraCab.CargaEnderecoAdicional = true;
                        EtiCompraCab.LocalCarga = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 15, cStrings.sMSSSEPACL);
                        EtiCompraCab.CargaMorada = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 16, cStrings.sMSSSEPACL);
                        EtiCompraCab.CargaLocalidade = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 17, cStrings.sMSSSEPACL);
                        EtiCompraCab.CargaCodigoPostal = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 18, cStrings.sMSSSEPACL);
                        EtiCompraCab.CargaCodPais = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 19, cStrings.sMSSSEPACL);
                        EtiCompraCab.DataCarga = cConversions.sysMSSDateToDateTime(cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 21, cStrings.sMSSSEPACL));
                        EtiCompraCab.HoraCarga = cConversions.sysMSSTimeFormated(cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 22, cStrings.sMSSSEPACL), true);
                    }
                    else
                    {
                        // With neither case, load date and time are the document's own date and
                        // time.
                        EtiCompraCab.DataCarga = cConversions.sysMSSDateToDateTime(dtDCC["DCCDTA"].ToString());
                        EtiCompraCab.HoraCarga = cConversions.sysMSSTimeFormated(dtDCC["DCCHOR"].ToString(), true);
                        // The unload place is set only when DCCEMO differs from the header address
                        // and both DCCEMO and DCCLCE are filled.
                        if (dtDCC["DCCMOR"].ToString() != dtDCC["DCCEMO"].ToString() && dtDCC["DCCEMO"].ToString() != "" && dtDCC["DCCLCE"].ToString() != "")
                        {
                            EtiCompraCab.LocalDescarga = dtDCC["DCCEMO"].ToString();
                        }
                    }

                    // Field 26 of DCCACL equal to "S" sets this flag, which is handed to every
                    // pAddLinhaCompra call.
                    bool bDocEntregaGUIC = false;
                    if (cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 26, cStrings.sMSSSEPACL) == "S")
                    {
                        bDocEntregaGUIC = true;
                    }

                    // Field 13 of DCCACL, when present, is copied as the document code ID.
                    if (cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 13, cStrings.sMSSSEPACL) != "")
                    {
                        EtiCompraCab.ATDocCodeID = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 13, cStrings.sMSSSEPACL);
                    }

                    #endregion set_info_carga

                    #region set_info_pagamento

                    // An empty or EOT payment condition falls back to the supplier's condition,
                    // then to CFGCondVendDefault.
                    if (dtDCC["DCCCVD"].ToString() == "" || dtDCC["DCCCVD"].ToString() == null || dtDCC["DCCCVD"].ToString() == cStrings.sEOT)
                    {
                        if (EtiFornecedor.CodCondPag != "")
                        {
                            EtiCompraCab.CodCondPag = EtiFornecedor.CodCondPag;
                        }
                        else
                        {
                            EtiCompraCab.CodCondPag = cDatabase.pGetParValue("CFGCondVendDefault");
                        }
                    }
                    else
                    {
                        EtiCompraCab.CodCondPag = dtDCC["DCCCVD"].ToString();
                    }

                    // Without a due date in DCCDTV, the document date is used as the due date.
                    if (dtDCC["DCCDTV"].ToString() == "")
                    {
                        EtiCompraCab.DataVencimento = cConversions.sysMSSDateToDateTime(dtDCC["DCCDTA"].ToString());
                    }
                    else
                    {
                        EtiCompraCab.DataVencimento = cConversions.sysMSSDateToDateTime(dtDCC["DCCDTV"].ToString());
                    }
                    #endregion set_info_pagamento

                    // For types "S" and "G", an empty tax number is filled from the supplier and
                    // written back into the caller's row, so the next line reads the filled value.
                    if (dtDCC["DCCTIP"].ToString() == "S" || dtDCC["DCCTIP"].ToString() == "G") //Tipo Simplificada ou Guia transporte
                    {
                        if (dtDCC["DCCNCT"].ToString() == "")
                            dtDCC["DCCNCT"] = EtiFornecedor.NumContrib;
                    }
                    // Any other type keeps DCCNCT as it is, even when empty.
                    EtiCompraCab.FCDNumContrib = dtDCC["DCCNCT"].ToString();

                    EtiCompraCab.DescontoCab = cConversions.sysStringToDouble(dtDCC["DCCDCG"].ToString());
                    EtiCompraCab.DescontoFin = cConversions.sysStringToDouble(dtDCC["DCCDPP"].ToString());

                    EtiCompraCab.AbrevSubZona = EtiFornecedor.AbrevSubZona;
                    // Only the three listed markets are copied; any other supplier market leaves
                    // the header market unchanged.
                    switch (EtiFornecedor.MercadoSubZona)
                    {
                        case TpMercado.Nacional:
                            EtiCompraCab.Mercado = TpMercado.Nacional;
                            break;
                        case TpMercado.Intracomunitário:
                            EtiCompraCab.Mercado = Eticadata.ERP.EtiEnums.TpMercado.Intracomunitário;
                            break;

                        case TpMercado.Extracomunitário:
                            EtiCompraCab.Mercado = Eticadata.ERP.EtiEnums.TpMercado.Extracomunitário;
                            break;
                    }

                    EtiCompraCab.Data = cConversions.sysMSSDateToDateTime(dtDCC["DCCDTA"].ToString());
                    EtiCompraCab.DataAbertura = cConversions.sysMSSDateToDateTime(dtDCC["DCCDTA"].ToString());
                    EtiCompraCab.DataAlteracao = cConversions.sysMSSDateToDateTime(dtDCC["DCCDTA"].ToString());

                    // The number comes from the MSS document, and the flag set below follows this
                    // assignment.
                    EtiCompraCab.Numero = int.Parse(dtDCC["DCCNDC"].ToString());
                    EtiCompraCab.NumExterno = dtDCC["DCCRQC"].ToString();
                    EtiCompraCab.Obs = dtDCC["DCCOBS"].ToString();
                    EtiCompra.NumPreObtido = true;

                    // User fields for the header are built from the DCC row; any message from that
                    // helper aborts the import.
                    ltCamposUti = pPreencheCamposUtilizador(dtDCC, "DCC", sMSSProductVersion, out sMsg);

                    if (sMsg != "")
                    {
                        throw new Exception("Erro Campos de Utilizador: " + sMsg);
                    }
                    // Header user fields are set by field name, while payment fields further down
                    // are set by numeric index.
                    for (i = 0; i < ltCamposUti.Count; i++)
                    {
                        EtiCompraCab.set_CampoAdicional(ltCamposUti[i].sCampo, ltCamposUti[i].sValue);
                    }

                    #endregion set_cabecalho

                    #region set_linhas

                    // Lines of an existing document are deleted first, so a repeated import
                    // replaces the lines instead of adding to them.
                    if (EtiCompraCab.IsNew == false)
                    {
                        EtiCompra.DelLinhas();
                    }

                    int lin = 0;

                    // Matches extra rows to one MSS line by exercise, type, series, number and
                    // line number.
                    string sWhereLin = "DCTEXR = '{0}' AND DCTTPD = '{1}' AND DCTSER = '{2}' AND DCTNDC = '{3}' AND DCTLIN = '{4}'";
                    DataRow[] drExtra = null;
                    foreach (DataRow dtLin in dtDCL)
                    {
                        drDCT = null;
                        // With no extra table, or no match, the line is added with a null extra
                        // row.
                        if (dtDCT != null)
                        {
                            drExtra = dtDCT.Select(string.Format(sWhereLin, dtLin["DCLEXR"].ToString(), dtLin["DCLTPD"].ToString(), dtLin["DCLSER"].ToString(), dtLin["DCLNDC"].ToString(), dtLin["DCLLIN"].ToString()));

                            if (drExtra.Length != 0)
                            {
                                // Exactly one extra row is passed with the line.
                                if (drExtra.Length == 1)
                                {
                                    drDCT = drExtra[0];
                                    #region linha doc Compra
                                    // The line counter, the pre-sale references, the origin
                                    // document and the order flag are passed by reference so they
                                    // carry over from line to line.
                                    pAddLinhaCompra(dtDCC, dtLin, drDCT, drTpDoc, drCurrentSalesman, bDocEntregaGUIC, ref lin, ref sIdCabs, ref sIdDocs, ref sDocsRef, ref sDocOrigem, ref bAddDescEncomenda, sMSSProductVersion);
                                    #endregion linha doc Compra
                                }
                                else if (drExtra.Length > 1)
                                {
                                    // Several extra rows for one line are allowed only when
                                    // CFGUmLoteLinha is "1"; each one then becomes its own ERP
                                    // line.
                                    if (cDatabase.pGetParValue("CFGUmLoteLinha") != "1")
                                    {
                                        throw new Exception("Erro de configurações do MSS, deve ter configurado nas opções avançadas de documentos o parametro 'Um lote por linha' = Sim");
                                    }
                                    // Every matching extra row calls pAddLinhaCompra with the same
                                    // MSS line, so lin grows once per extra row.
                                    foreach (DataRow dtrExtra in drExtra)
                                    {
                                        #region linha doc Compra
                                        pAddLinhaCompra(dtDCC, dtLin, dtrExtra, drTpDoc, drCurrentSalesman, bDocEntregaGUIC, ref lin, ref sIdCabs, ref sIdDocs, ref sDocsRef, ref sDocOrigem, ref bAddDescEncomenda, sMSSProductVersion);
                                        #endregion linha doc Compra
                                    }
                                }
                            }
                            else
                            {
                                #region linha doc Compra
                                // No matching extra row: the line is added with drDCT still null.
                                pAddLinhaCompra(dtDCC, dtLin, drDCT, drTpDoc, drCurrentSalesman, bDocEntregaGUIC, ref lin, ref sIdCabs, ref sIdDocs, ref sDocsRef, ref sDocOrigem, ref bAddDescEncomenda, sMSSProductVersion);
                                #endregion linha doc Compra
                            }
                        }
                        else
                        {
                            #region linha doc Compra
                            // No extra table at all: the line is added with drDCT null.
                            pAddLinhaCompra(dtDCC, dtLin, drDCT, drTpDoc, drCurrentSalesman, bDocEntregaGUIC, ref lin, ref sIdCabs, ref sIdDocs, ref sDocsRef, ref sDocOrigem, ref bAddDescEncomenda, sMSSProductVersion);
                            #endregion linha doc Compra
                        }
                    }

                    // When any line set the order flag, a non-stock text line is appended
                    // that refers to the order's section, exercise, type and number.
                    if (bAddDescEncomenda)
                    {
                        // lin holds the last line index, so it is raised before AddLin to place
                        // the new line after it.
                        lin++;
                        EtiCompra.AddLin(ref lin);
                        // The text reads the shared Order header, which must be loaded whenever
                        // the flag was set.
                        EtiCompra.Lines[lin].DescArtigo = "Reg. encomenda : Sec. " + Order.Cabecalho.CodSeccao + " - " + Order.Cabecalho.CodExercicio +
                                                    " - " + Order.Cabecalho.AbrevTpDoc + " - " + Order.Cabecalho.NumeroStr;
                        EtiCompra.Lines[lin].CodArmazem = "";
                        EtiCompra.Lines[lin].NaoMovimentaStk = true;
                        EtiCompra.CalculaDesconto(lin, true);
                        EtiCompra.CalculaTotal(lin);
                    }

                    // Totals are computed after every line, including the order text line, before
                    // the comparison with the MSS total.
                    EtiCompra.CalculaTotais();

                    double dDifTot = 0;

                    // The MSS total DCCTDC and the ERP total are compared after rounding their
                    // difference to two decimals.
                    if (Math.Round(cConversions.sysStringToDouble(dtDCC["DCCTDC"].ToString()) - EtiCompraCab.Total, 2) != 0)
                    {
                        
                        // For example, MSS 100.00 against ERP 99.98 gives 0.02; MSS 100.00 against
                        // ERP 100.03 gives -0.03.
                        dDifTot = cConversions.sysStringToDouble(dtDCC["DCCTDC"].ToString()) - EtiCompraCab.Total;
                        dDifTot = Math.Round(dDifTot, 2);

                        // An adjustment line is added only when CFGLinhaAcerto is "1" and the
                        // absolute difference is within CFGLinhaAcertoMargem; any other difference
                        // stops the import with both totals.
                        if (cDatabase.pGetParValue("CFGLinhaAcerto") == "1" && Math.Abs(dDifTot) <= cConversions.sysStringToDouble(cDatabase.pGetParValue("CFGLinhaAcertoMargem")))
                        {
                            lin++;
                            EtiCompra.AddLin(ref lin);
                            //Adicionada linha de ACERTOS
                            if (dDifTot > 0)
                            {
                                // A positive difference gets quantity 1, so 0.02 becomes one unit
                                // at 0.02.
                                EtiCompra.AlteraTipoLinha(lin, TpLinha.Artigo_Acerto_Diversos, 1, false);
                            }
                            else
                            {
                                // A negative difference is made positive and given quantity -1, so
                                // -0.03 becomes minus one unit at 0.03.
                                dDifTot *= -1;
                                EtiCompra.AlteraTipoLinha(lin, TpLinha.Artigo_Acerto_Diversos, -1, false);
                            }
                            // Line total and document totals are recalculated so the adjustment is
                            // part of the total that gets saved.
                            EtiCompra.AlteraPrecoUnitario(lin, dDifTot);                            
                            EtiCompra.CalculaTotal(lin);
                            EtiCompra.CalculaTotais();
                        }
                        else
                        {
                            throw new Exception("Erro de validação do total do documento. Total MSS = " + dtDCC["DCCTDC"].ToString()
                                + ", total no Eticadata = " + EtiCompraCab.Total.ToString());
                        }
                    }

                    #endregion set_linhas

                    #region set_pagamentos

                    int p = 1;

                    // Payments are touched only when payment rows exist; otherwise those of an
                    // existing document stay as they are.
                    if (dtDCP != null && dtDCP.Length != 0)
                    {
                        // An existing document's payment lines are cleared and their totals
                        // recalculated before the MSS payments are written.
                        if (EtiCompraCab.IsNew == false)
                        {
                            EtiCompra.DelLinhasPag();
                            EtiCompra.CalculaTotaisPag();
                        }
                        foreach (DataRow dtPag in dtDCP)
                        {
                            if (p > 1)
                            {
                                EtiCompra.AddLinPag(ref p);
                            }
                            EtiCompra.LinhaPag(p).AbrevTpMovPagTes = dtPag["DCPTIP"].ToString();
                            EtiCompra.LinhaPag(p).DataMov = cConversions.sysMSSDateToDateTime(dtDCC["DCCDTA"].ToString());
                            // Only one amount field is used per payment: DCPVLC if positive, else
                            // DCPVLD if positive, else DCPVLO.
                            if (cConversions.sysStringToDouble(dtPag["DCPVLC"].ToString()) > 0)
                            {
                                // The salesman's USRCaixa account, when set, is used for every
                                // kind of payment; otherwise the account follows the amount field.
                                if (drCurrentSalesman["USRCaixa"].ToString() != "")
                                {
                                    EtiCompra.LinhaPag(p).CodContaTes = drCurrentSalesman["USRCaixa"].ToString();
                                }
                                else
                                {
                                    EtiCompra.LinhaPag(p).CodContaTes = drCurrentSalesman["USRContaCheque"].ToString();
                                }
                                EtiCompra.LinhaPag(p).AbrevBanco = dtPag["DCPBAN"].ToString();
                                if (dtPag["DCPDTC"].ToString() != "")
                                {
                                    EtiCompra.LinhaPag(p).DataValor = cConversions.sysMSSDateToDateTime(dtPag["DCPDTC"].ToString());
                                }
                                EtiCompra.LinhaPag(p).Documento = dtPag["DCPNMC"].ToString();
                                EtiCompra.LinhaPag(p).Valor = cConversions.sysStringToDouble(dtPag["DCPVLC"].ToString());
                            }
                            else
                            {
                                // Payments without a DCPVLC amount take the document date as value
                                // date.
                                EtiCompra.LinhaPag(p).DataValor = cConversions.sysMSSDateToDateTime(dtDCC["DCCDTA"].ToString());
                                // A DCPVLD payment uses USRContaNumer when no USRCaixa account is
                                // set.
                                if (cConversions.sysStringToDouble(dtPag["DCPVLD"].ToString()) > 0)
                                {
                                    if (drCurrentSalesman["USRCaixa"].ToString() != "")
                                    {
                                        EtiCompra.LinhaPag(p).CodContaTes = drCurrentSalesman["USRCaixa"].ToString();
                                    }
                                    else
                                    {
                                        EtiCompra.LinhaPag(p).CodContaTes = drCurrentSalesman["USRContaNumer"].ToString();
                                    }
                                    EtiCompra.LinhaPag(p).Valor = cConversions.sysStringToDouble(dtPag["DCPVLD"].ToString());
                                }
                                else
                                {
                                    // Remaining payments use USRContaOutros and the DCPVLO amount,
                                    // even when that amount is zero.
                                    if (drCurrentSalesman["USRCaixa"].ToString() != "")
                                    {
                                        EtiCompra.LinhaPag(p).CodContaTes = drCurrentSalesman["USRCaixa"].ToString();
                                    }
                                    else
                                    {
                                        EtiCompra.LinhaPag(p).CodContaTes = drCurrentSalesman["USRContaOutros"].ToString();
                                    }
                                    EtiCompra.LinhaPag(p).Valor = cConversions.sysStringToDouble(dtPag["DCPVLO"].ToString());
                                }
                            }
                            // Payment user fields are built from each payment row; any message
                            // from the helper aborts the import.
                            ltCamposUtiPag = pPreencheCamposUtilizador(dtPag, "DCP", sMSSProductVersion, out sMsg);
                            if (sMsg != "")
                                throw new Exception("Erro Campos de Utilizador: " + sMsg);

                            for (i = 0; i < ltCamposUtiPag.Count; i++)
                            {
                                // sIndica is turned into a short and used as the field index on
                                // the payment line.
                                EtiCompra.LinhaPag(p).set_CampoAdicional((short)cConversions.sysStringToInt(ltCamposUtiPag[i].sIndica), ltCamposUtiPag[i].sValue);
                            }
                            
                            p++;
                        }
                        // Payment totals are recalculated once after the last payment line.
                        EtiCompra.CalculaTotaisPag();
                    }

                    #endregion set_pagamentos

                }

                #region anulação
                // Cancellation runs after the header test, so an existing document can be
                // cancelled without its contents being rebuilt.
                if (dtDCC["DCCANU"].ToString() == "S")
                {
                    bool bAlteraStkOK= false;
                    // The stock result of the cancellation is passed by reference.
                    EtiCompra.AlteraStatusAnulado(true, ref bAlteraStkOK);

                }
                #endregion anulação

                // Saving happens only after ERP validation passes; a failed validation reports the
                // ERP error or a generic message.
                if (EtiCompra.Validate(false) == true)
                {
                    //Ler inf. de certificação de SW do MSS
                    if (EtiCompraCab.IsNew == false && dtDCC["DCCANU"].ToString() == "N" || EtiCompraCab.IsNew == true)
                    {
                        // Certification data is written only when a signature DCCSIG is present.
                        if (dtDCC["DCCSIG"].ToString() != "")
                        {
                            // Field 2 of DCCACL, when filled, replaces this default program
                            // number.
                            string sProgramPNumber = "0240";
                            if (cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 2, cStrings.sMSSSEPACL) != "")
                            {
                                sProgramPNumber = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 2, cStrings.sMSSSEPACL);
                            }
                            // The reference passed is built as type, space, series, slash, number,
                            // for example "FC A/15".
                            EtiCompra.AlteraInfoCertificacao(sProgramPNumber, dtDCC["DCCSIV"].ToString(), dtDCC["DCCSIG"].ToString(), dtDCC["DCCTPD"].ToString() + " " + dtDCC["DCCSER"].ToString() + "/" + dtDCC["DCCNDC"].ToString());
                        }
                        System.Threading.Thread.Sleep(100);
                        // bSTKImpeditivo is a shared field passed by reference to the save.
                        EtiApp.Movimentos.MovCompras.Update(ref EtiCompra, ref bSTKImpeditivo);
                    }
                    else
                    {
                        // The cancellation path saves without certification data or pause.
                        EtiApp.Movimentos.MovCompras.Update(ref EtiCompra, ref bSTKImpeditivo);
                    }

                    // The ERP reports a failed save through its error code, which is turned into
                    // an exception.
                    if (EtiCompra.EtiErrorCode != "")
                    {
                        sMsg = EtiCompra.EtiErrorCode + " - " + EtiCompra.EtiErrorDescription;
                        throw (new Exception(sMsg));
                    }
                }
                else
                {
                    // A failed validation with an ERP error code reports that code and
                    // description.
                    if (EtiCompra.EtiErrorCode != "")
                    {
                        sMsg = EtiCompra.EtiErrorCode + " - " + EtiCompra.EtiErrorDescription;
                        throw (new Exception(sMsg));
                    }
                    // A failed validation without an ERP error code reports a generic message.
                    sMsg = "Erro desconhecido";
                    throw (new Exception(sMsg));
                }

                // The API restart runs only after a successful save; a message from it turns the
                // whole call into a failure.
                pRestartAPI(out sMsg);
                if (sMsg != "")
                    throw (new Exception(sMsg));

                // sMsg is empty when this line is reached, so the result is true.
                return sMsg == "";
            }
            catch (Exception ex)
            {
                // Every failure inside the try, ERP errors included, ends here with its message
                // copied to sMsg.
                sMsg = ex.Message;
                return sMsg == "";
            }
            finally
            {
                // The shared supplier, supplier order and purchase fields are cleared on both
                // success and failure, so the next call finds them again.
                if (EtiFornecedor != null)
                    EtiFornecedor = null;
                if (supplierOrder != null)
                    supplierOrder = null;
                if (EtiCompra != null)
                    EtiCompra = null;
            }
        }
    }
}
