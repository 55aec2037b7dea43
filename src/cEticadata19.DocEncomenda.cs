/*
 * Turns one mobile source document into a customer order in the ERP and saves it, returning true
 * on success or false with the reason in sMsg. The caller passes a header row (DCC), its line rows
 * (DCL), an optional table of lot rows (DCT) and the current salesman row. The header step
 * resolves the client, creating it if configured, then fills the order header from DCC and the
 * document configuration. Each DCL row then becomes an order line, using a matching DCT row for
 * lot and quantity when there is one. Totals are then checked against the source total, and the
 * order is validated, saved and followed by pRestartAPI. The method works through shared
 * class-level members (Company, EtiCliente, Order, orderHeader and several stock and margin
 * flags), so calls must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Eticadata;
using Eticadata.ERP;
using MSSDUtils;


namespace ZalnoLin
{

    public partial class cEticadata19
    {

        /// <summary>
        /// dtDCC is the document header row; dtDCL holds that document's lines in import order;
        /// dtDCT may be null, and when present it is searched per line for a lot row; dtDCG is not
        /// read here. sMsg is empty on success and holds the first error message otherwise.
        /// </summary>
        public static bool pDocEncomenda(
            DataRow dtDCC,
            DataRow[] dtDCL,
            DataTable dtDCT,
            DataTable dtDCG,
            DataRow drCurrentSalesman,
            string sMSSProductVersion,
            out string sMsg)
        {
            // Lot row matched to the current line; reset to null at the start of every iteration
            // so a previous line's lot never carries over.
            DataRow drDCT = null;

            // ERP line index, 1-based: it is incremented before each AddLin, so the first line is
            // 1, and it is incremented again for the adjustment line.
            int iIndexLin = 0;
            EtiEnums.TpProcuraArtigo tpProcuraArt = EtiEnums.TpProcuraArtigo.tpNormal;
            sMsg = "";

            string sExercicio;
            string sFiltro;
            double dDesconto1;
            DataRow[] dtrDCT;
            double dQuantity;
            int iWrongFormulaCase;
            string sFormula;
            // User fields for the header, filled from DCC and written by field name.
            List<camposUtilizador> lsCAE = new List<camposUtilizador>();
            // Reused for the DCT and then the DCL user fields of each line; these are written by
            // numeric index (sIndica) instead of by name.
            List<camposUtilizador> lsCAT = new List<camposUtilizador>();

            // Signed gap between the source total and the ERP total, rounded to 2 decimals; stays
            // 0 when the totals agree.
            double dDiferencaTotais;
            double dMedida1;
            double dMedida2;
            double dMedida3;
            string sFieldMedida;

            // Assigned outside the try block, so an exception here reaches the caller instead of
            // being turned into sMsg.
            Company = EtiApp.ActiveEmpresa;

            try
            {

                // A row from the RCC table means a receipt was routed to the order import, and the
                // document is rejected.
                if (dtDCC.Table.TableName == "RCC")
                    throw new Exception("Erro de conferência de categoria de documento. Existem recibos configurados com categoria diferente de Recibo");

                // The exercise code is built from part 1 of CFGExercicio, then the first four
                // characters of DCCDTA (the year of its yyyyMMdd value), then part 3 of
                // CFGExercicio, with parts split on sMSSSEP2.
                sExercicio = MSSDatabase.cDatabase.pGetParValue("CFGExercicio").sysExtractString(1, MSSDUtils.cStrings.sMSSSEP2) + dtDCC["DCCDTA"].ToString().sysLeft(4) + MSSDatabase.cDatabase.pGetParValue("CFGExercicio").sysExtractString(3, MSSDUtils.cStrings.sMSSSEP2);

                // int.Parse throws on an empty or non-numeric DCCCLI, and the catch block turns
                // that into the returned message.
                EtiCliente = EtiApp.Tabelas.Clientes.Find(int.Parse(dtDCC["DCCCLI"].ToString()));

                // The client is created from document data only when CFGCriaCliDoc is "1" and the
                // lookup produced a record still marked IsNew.
                if (MSSDatabase.cDatabase.pGetParValue("CFGCriaCliDoc") == "1" && EtiCliente.IsNew == true)
                {
                    // Values are cut to 50 characters for the name and 80 for address, locality
                    // and postal code before they are assigned.
                    EtiCliente.Nome = dtDCC["DCCNOM"].ToString().sysLeft(50);
                    EtiCliente.MoradaLin1 = dtDCC["DCCMOR"].ToString().sysLeft(80);
                    EtiCliente.Localidade = dtDCC["DCCLOC"].ToString().sysLeft(80);
                    EtiCliente.Postal = dtDCC["DCCCPT"].ToString().sysLeft(80);

                    EtiCliente.NumContrib = dtDCC["DCCNCT"].ToString();

                    // An empty tax number or either of the two listed values marks the new client
                    // as a final consumer.
                    if (dtDCC["DCCNCT"].ToString() == "" || dtDCC["DCCNCT"].ToString() == "123456789" || dtDCC["DCCNCT"].ToString() == "999999990")
                    {
                        EtiCliente.ConsumidorFinal = true;
                    }

                    // Zone and sub-zone come from the salesman row only when the client has none,
                    // so existing values are kept.
                    if (EtiCliente.AbrevSubZona == "")
                    {
                        EtiCliente.AbrevSubZona = drCurrentSalesman["USRSubZona"].ToString();
                    }

                    if (EtiCliente.AbrevZona == "")
                    {
                        EtiCliente.AbrevZona = drCurrentSalesman["USRZona"].ToString();
                    }

                    // The salesman code is field 38 of DCCACL, split on sMSSSEPACL, with sMSSETX
                    // characters removed. int.Parse throws if the result is empty.
                    EtiCliente.CodigoVendedor = int.Parse(dtDCC["DCCACL"].ToString().sysExtractString(38, MSSDUtils.cStrings.sMSSSEPACL).Replace(MSSDUtils.cStrings.sMSSETX.ToString(), ""));  //  Atribuição Vendedor Responsável = Vendedor RCC
                    // A client that fails validation aborts the import with the ERP error code and
                    // description.
                    if (EtiCliente.Validate())
                    {
                        EtiApp.Tabelas.Clientes.Update(ref EtiCliente);
                    }
                    else
                    {
                        sMsg = EtiCliente.EtiErrorCode + " - " + EtiCliente.EtiErrorDescription;
                        throw new Exception(sMsg);
                    }
                }

                /////
                /// VALIDAÇÃO DE CLIENTE JÁ SE ENCONTRAR PREENCHIDO NA CRIAÇÃO DO CLIENTE
                if (EtiCliente == null || EtiCliente.IsNew == true)
                {
                    throw new Exception("É necessário uma entidade");
                }




                // Maps the source document type (DCCTPD) to its configuration row; DOCERP in that
                // row names the ERP document, and DOCVndCli, DOCArmazem and DOCDirection steer the
                // choices made below.
                DataRow drDocCfg = MSSDriver.cDriver.pGetDocumentByMSSCode(dtDCC["DCCTPD"].ToString(), out sMsg);

                Order = EtiApp.Movimentos.MovEncomendasCli.GetNew(drDocCfg["DOCERP"].ToString());

                // An empty description on the new order is taken to mean the ERP document code is
                // unknown.
                if (Order.DocDescricao == "")
                {
                    throw new Exception("Documento " + drDocCfg["DOCERP"].ToString() + " não existe no ERP");
                }


                // Counted before anything is saved, so documents that fail later are included in
                // iTotalDocs.
                iTotalDocs += 1;

                Order.OrigemAutoPreVenda = true;

                orderHeader = Order.Cabecalho;
                orderHeader.CodSeccao = dtDCC["DCCSER"].ToString();
                orderHeader.CodExercicio = sExercicio;
                orderHeader.CodEntidade = int.Parse(dtDCC["DCCCLI"].ToString());
                // The header fields assigned after this call take precedence over any value the
                // entity change sets, because they are written later.
                Order.AlteraEntidade(EtiEnums.TpEntidade.tpCliente, int.Parse(dtDCC["DCCCLI"].ToString()), true);
                orderHeader.AbrevMoeda = MSSDatabase.cDatabase.pGetParValue("CFGMoedaDefault");
                orderHeader.cambio = 1.0;
                orderHeader.NumRequisicao = dtDCC["DCCRQC"].ToString();

                // Payment condition priority: DCCCVD from the document unless it is empty or the
                // sEOT marker, then the client's condition, then CFGCondVendDefault.
                if (dtDCC["DCCCVD"].ToString() == "" || dtDCC["DCCCVD"].ToString() == null || dtDCC["DCCCVD"].ToString() == MSSDUtils.cStrings.sEOT)
                {
                    if (EtiCliente.CodCondPag != "")
                    {
                        orderHeader.CodCondPag = EtiCliente.CodCondPag;
                    }
                    else
                    {
                        orderHeader.CodCondPag = MSSDatabase.cDatabase.pGetParValue("CFGCondVendDefault");
                    }
                }
                else
                {
                    orderHeader.CodCondPag = dtDCC["DCCCVD"].ToString();
                }

                // DCCLCE is the delivery address number. An empty or non-numeric value falls back
                // to 0.
                if(int.TryParse(dtDCC["DCCLCE"].ToString(), out int iLocalEntrega))
                {
                    orderHeader.Direccao = iLocalEntrega;
                }
                else
                {
                    orderHeader.Direccao = 0;
                }

                // Second fallback: it also covers a condition code taken from the document or the
                // client that came through empty.
                if (orderHeader.CodCondPag == "" || orderHeader.CodCondPag == null)
                {
                    orderHeader.CodCondPag = MSSDatabase.cDatabase.pGetParValue("CFGCondVendDefault");
                }

                 

                // Due date and delivery date (below) are both read from DCCDTE.
                orderHeader.DataVencimento = MSSDUtils.cConversions.sysMSSDateToDateTime(dtDCC["DCCDTE"].ToString());

                orderHeader.DescontoCab = MSSDUtils.cConversions.sysStringToDouble(dtDCC["DCCDCG"].ToString());

                orderHeader.DescontoFin = MSSDUtils.cConversions.sysStringToDouble(dtDCC["DCCDPP"].ToString());

                orderHeader.AbrevSubZona = EtiCliente.AbrevSubZona;

                // Only the three listed markets are copied. Any other value leaves the header's
                // market as it is.
                switch (EtiCliente.MercadoSubZona)
                {
                    case EtiEnums.TpMercado.tpNac:
                        orderHeader.Mercado = EtiEnums.TpMercado.tpNac;
                        break;
                    case EtiEnums.TpMercado.tpCEE:
                        orderHeader.Mercado = EtiEnums.TpMercado.tpCEE;
                        break;
                    case EtiEnums.TpMercado.tpEst:
                        orderHeader.Mercado = EtiEnums.TpMercado.tpEst;
                        break;
                }

                // DOCVndCli "1" assigns the client's own salesman. Otherwise field 38 of DCCACL is
                // used, read with sysStringToInt instead of int.Parse as in client creation.
                if (drDocCfg["DOCVndCli"].ToString() == "1")
                {
                    Order.AlteraVendedor(EtiCliente.CodigoVendedor, 1);
                }
                else
                {
                    Order.AlteraVendedor(
                            dtDCC["DCCACL"].ToString().sysExtractString(38, MSSDUtils.cStrings.sMSSSEPACL).Replace(MSSDUtils.cStrings.sMSSETX.ToString(), "").sysStringToInt()
                            , 1);
                }

                // Document, opening and change dates all come from DCCDTA.
                orderHeader.Data = dtDCC["DCCDTA"].ToString().sysMSSDateToDateTime();
                orderHeader.DataAbertura = dtDCC["DCCDTA"].ToString().sysMSSDateToDateTime();
                // The delivery date is set only when DCCDTE is present, so an empty value leaves
                // whatever the order already holds.
                if (dtDCC["DCCDTE"].ToString() != "")
                    orderHeader.DataEntrega = dtDCC["DCCDTE"].ToString().sysMSSDateToDateTime();
                orderHeader.DataAlteracao = dtDCC["DCCDTA"].ToString().sysMSSDateToDateTime();
                // The source document number becomes both the ERP number and the external number.
                // NumPreObtido is set below so the ERP keeps this number.
                orderHeader.Numero = int.Parse(dtDCC["DCCNDC"].ToString());
                orderHeader.NumExterno = dtDCC["DCCNDC"].ToString();
                orderHeader.Obs = dtDCC["DCCOBS"].ToString();

                // Origin warehouse: DOCArmazem "2" takes DCCARO from the document when it is not
                // blank. Otherwise DOCDirection "2" takes field 4 of the salesman's USRACL and "3"
                // takes field 3. In any other case the header keeps its default.
                if (drDocCfg["DOCArmazem"].ToString() == "2")
                {

                    if (dtDCC["DCCARO"].ToString().TrimStart() != "")
                    {
                        orderHeader.ArmazemOrigem = dtDCC["DCCARO"].ToString();
                    }
                }
                else if (drDocCfg["DOCDirection"].ToString() == "2") // DIREÇÂO S
                {
                    orderHeader.ArmazemOrigem = drCurrentSalesman["USRACL"].ToString().sysExtractString(4, MSSDUtils.cStrings.sMSSSEPACL);
                }
                else if (drDocCfg["DOCDirection"].ToString() == "3") // DIREÇÂO E
                {
                    orderHeader.ArmazemOrigem = drCurrentSalesman["USRACL"].ToString().sysExtractString(3, MSSDUtils.cStrings.sMSSSEPACL);
                }

                Order.NumPreObtido = true;

                ////// FIELDS ADICIONAIS DO CABEÇALHO
                lsCAE = pPreencheCamposUtilizador(dtDCC, "DCC", sMSSProductVersion, out sMsg);
                // pPreencheCamposUtilizador reports failure through sMsg, and a non-empty sMsg
                // aborts the import.
                if (sMsg != "")
                {
                    throw new Exception("Erro Campos de Utilizador: " + sMsg);
                }
                for (int i = 0; i < lsCAE.Count; i++)
                {
                    orderHeader.set_CampoAdicional(lsCAE[i].sCampo, lsCAE[i].sValue);
                }

                // DataTable.Select template: the five key columns of a DCL row locate its lot rows
                // in DCT.
                sFiltro = "DCTEXR = '{0}' AND DCTTPD = '{1}' AND DCTSER = '{2}' AND DCTNDC = '{3}' AND DCTLIN = '{4}'";
                iIndexLin = 0;
                foreach (DataRow dtrDCL in dtDCL)
                {
                    drDCT = null;
                    string sArtigo = dtrDCL["DCLART"].ToString();
                    // Formula lines build the article code from DCLACL fields 16, 20 and 18 as
                    // field16 + "." + field20 + field18. For example "AB", "X" and "01" give
                    // "AB.X01".
                    if (dtrDCL["DCLACL"].ToString().sysExtractString(15, MSSDUtils.cStrings.sMSSSEPACL) == "F") // Fórmulas
                    {
                        sArtigo = dtrDCL["DCLACL"].ToString().sysExtractString(16, MSSDUtils.cStrings.sMSSSEPACL) + "." + dtrDCL["DCLACL"].ToString().sysExtractString(20, MSSDUtils.cStrings.sMSSSEPACL) + dtrDCL["DCLACL"].ToString().sysExtractString(18, MSSDUtils.cStrings.sMSSSEPACL);
                    }

                    if (dtDCT != null)
                    {
                        // Exactly one DCT match gives a lot row. No match leaves drDCT null, so
                        // quantity comes from DCL and the lot is cleared. More than one match
                        // aborts, because only one lot per line is supported.
                        dtrDCT = dtDCT.Select(string.Format(sFiltro,
                                                                            dtrDCL["DCLEXR"].ToString(),
                                                                            dtrDCL["DCLTPD"].ToString(),
                                                                            dtrDCL["DCLSER"].ToString(),
                                                                            dtrDCL["DCLNDC"].ToString(),
                                                                            dtrDCL["DCLLIN"].ToString()));
                        if (dtrDCT != null)
                        {
                            if (dtrDCT.Length == 1)
                                drDCT = dtrDCT[0];
                            else if (dtrDCT.Length > 1)
                                throw new Exception("Erro de configurações do MSS, deve ter configurado nas opções avançadas de documentos o parametro 'Um lote por linha' = Sim");

                        }
                    }

                    ///VALIDAÇÃO PARA CRIAÇÃO DE LOTE DE PRODUTO
                    if (MSSDatabase.cDatabase.pGetParValue("CFGCriaLoteDoc") == "1" && drDCT != null)
                    {
                        try
                        {
                            string sData_prov = drDCT["DCTDTL"].ToString();
                            if (sData_prov == "")
                                sData_prov = dtDCC["DCCDTA"].ToString();
                            DateTime Dtdata = DateTime.ParseExact(sData_prov, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                            if (drDCT["DCTDVL"].ToString() == "")
                            {
                                // The lot description is article + "-" + lot; for example article
                                // "A1" and lot "L7" give "A1-L7". Dates are passed as
                                // current-culture short date strings.
                                EtiApp.Tabelas.Artigos.GravaLote(sArtigo, drDCT["DCTLOT"].ToString(), sArtigo + "-" + drDCT["DCTLOT"].ToString(), Dtdata.ToShortDateString(), null, "", "", "", "", "");
                            }
                            else
                            {
                                DateTime DtdataV = DateTime.ParseExact(drDCT["DCTDVL"].ToString(), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                                EtiApp.Tabelas.Artigos.GravaLote(sArtigo, drDCT["DCTLOT"].ToString(), sArtigo + "-" + drDCT["DCTLOT"].ToString(), Dtdata.ToShortDateString(), DtdataV.ToShortDateString(), "", "", "", "", "");

                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    ///
                    iIndexLin += 1;
                    // AddLin receives the index by ref, so the line used afterwards is at whatever
                    // index it leaves. A line that already exists at this index is reused.
                    if (Order.ExisteLinha(iIndexLin) == false)
                    {
                        Order.AddLin(ref iIndexLin);
                    }

                    // Base quantity: the lot row's DCTQTD when there is one, otherwise DCLQTD. The
                    // formula branch may override or multiply it.
                    if (drDCT != null)
                    {
                        dQuantity = MSSDUtils.cConversions.sysStringToDouble(drDCT["DCTQTD"].ToString());
                    }
                    else
                    {
                        dQuantity = MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLQTD"].ToString());
                    }

                    //////////// Formulas
                    int iArtigoComFormula = EtiApp.Tabelas.Unidades.Find(dtrDCL["DCLUN2"].ToString()).Medidas;
                    sFormula = EtiApp.Tabelas.Unidades.Find(dtrDCL["DCLUN2"].ToString()).Formula;

                    // Selects the article on the line, using the shared search and stock flags by
                    // ref.
                    Order.AlteraArtigo(iIndexLin, ref sArtigo, ref bAfectaOutrasLinhas, ref bAssociacoesFixas, ref bAssociacoesLivres, ref tpProcuraArt, bVerificaStock, ref bStockDisponivel, ref bFamPararPreco, ref bFamPararQtd);

                    if (iArtigoComFormula > 0)
                        Order.Lines[iIndexLin].TipoLinha = EtiEnums.TpLinha.tpFormula;

                    sFieldMedida = "";
                    dMedida1 = 0;
                    dMedida2 = 0;
                    dMedida3 = 0;

                    // Each configured parameter (CFGFieldQtdVarA/B/C) names a column of the DCL
                    // table to read the measure from. If no such column exists, the parameter text
                    // itself is converted as a constant. Any non-empty parameter counts as found.
                    if (iArtigoComFormula > 0)
                    {
                        bool bFoundSize = false;

                        // 1ª Medida
                        sFieldMedida = MSSDatabase.cDatabase.pGetParValue("CFGFieldQtdVarA");
                        if (sFieldMedida != "")
                        {
                            if (dtrDCL.Table.Columns.IndexOf(sFieldMedida) >= 0)
                            {
                                dMedida1 = MSSDUtils.cConversions.sysStringToDouble(dtrDCL[sFieldMedida].ToString());
                            }
                            else
                            {
                                dMedida1 = MSSDUtils.cConversions.sysStringToDouble(sFieldMedida);
                            }
                            bFoundSize = true;
                        }

                        // 2ª Medida
                        sFieldMedida = MSSDatabase.cDatabase.pGetParValue("CFGFieldQtdVarB");
                        if (sFieldMedida != "")
                        {
                            if (dtrDCL.Table.Columns.IndexOf(sFieldMedida) >= 0)
                            {
                                dMedida2 = MSSDUtils.cConversions.sysStringToDouble(dtrDCL[sFieldMedida].ToString());
                            }
                            else
                            {
                                dMedida2 = MSSDUtils.cConversions.sysStringToDouble(sFieldMedida);
                            }
                            bFoundSize = true;
                        }

                        // 3ª Medida
                        sFieldMedida = MSSDatabase.cDatabase.pGetParValue("CFGFieldQtdVarC");
                        if (sFieldMedida != "")
                        {
                            if (dtrDCL.Table.Columns.IndexOf(sFieldMedida) >= 0)
                            {
                                dMedida3 = MSSDUtils.cConversions.sysStringToDouble(dtrDCL[sFieldMedida].ToString());
                            }
                            else
                            {
                                dMedida3 = MSSDUtils.cConversions.sysStringToDouble(sFieldMedida);
                            }
                            bFoundSize = true;
                        }


                        // Quantidade
                        sFieldMedida = MSSDatabase.cDatabase.pGetParValue("CFGFieldQuantidade");
                        if (sFieldMedida != "")
                        {
                            if (dtrDCL.Table.Columns.IndexOf(sFieldMedida) >= 0)
                            {
                                dQuantity = MSSDUtils.cConversions.sysStringToDouble(dtrDCL[sFieldMedida].ToString());
                            }
                            else
                            {
                                dQuantity = MSSDUtils.cConversions.sysStringToDouble(sFieldMedida);
                            }
                        }


                        // Fallback when no measure parameter is set: the calculation technique in
                        // DCLTCL chooses columns through codes 2 = DCLCMP, 3 = DCLLGR, 4 = DCLALT
                        // (volume only). Any other code sets an error case.
                        if (bFoundSize == false)
                        {
                            iWrongFormulaCase = 0;

                            // Area multiplies the quantity by both measures. For example quantity
                            // 2 with DCLCMP 1.5 and DCLLGR 0.8 becomes 2 × 1.2 = 2.4.
                            if (dtrDCL["DCLTCL"].ToString() == "A") /* AREA */
                            {
                                switch (MSSDatabase.cDatabase.pGetParValue("CFGPRICodVarAArea").sysStringToInt())
                                {
                                    case 2:
                                        dMedida1 = MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLCMP"].ToString());
                                        break;
                                    case 3:
                                        dMedida1 = MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLLGR"].ToString());
                                        break;
                                    default:
                                        iWrongFormulaCase = 1;
                                        break;
                                }
                                switch (MSSDatabase.cDatabase.pGetParValue("CFGPRICodVarBArea").sysStringToInt())
                                {
                                    case 2:
                                        dMedida2 = MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLCMP"].ToString());
                                        break;
                                    case 3:
                                        dMedida2 = MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLLGR"].ToString());
                                        break;
                                    default:
                                        iWrongFormulaCase = 1;
                                        break;
                                }
                                if (iWrongFormulaCase != 1)
                                {
                                    dQuantity *= (dMedida1 * dMedida2);
                                }
                            }
                            else if (dtrDCL["DCLTCL"].ToString() == "V") /* VOLUME */
                            {
                                // Volume reads its first two measures from the same area
                                // parameters (A and B) and its third from CFGPRICodVarCVolume,
                                // then multiplies the quantity by all three.
                                switch (MSSDatabase.cDatabase.pGetParValue("CFGPRICodVarAArea").sysStringToInt())
                                {
                                    case 2:
                                        dMedida1 = MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLCMP"].ToString());
                                        break;
                                    case 3:
                                        dMedida1 = MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLLGR"].ToString());
                                        break;
                                    case 4:
                                        dMedida1 = MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLALT"].ToString());
                                        break;
                                    default:
                                        iWrongFormulaCase = 2;
                                        break;
                                }
                                switch (MSSDatabase.cDatabase.pGetParValue("CFGPRICodVarBArea").sysStringToInt())
                                {
                                    case 2:
                                        dMedida2 = MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLCMP"].ToString());
                                        break;
                                    case 3:
                                        dMedida2 = MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLLGR"].ToString());
                                        break;
                                    case 4:
                                        dMedida2 = MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLALT"].ToString());
                                        break;
                                    default:
                                        iWrongFormulaCase = 2;
                                        break;
                                }
                                switch (MSSDatabase.cDatabase.pGetParValue("CFGPRICodVarCVolume").sysStringToInt())
                                {
                                    case 2:
                                        dMedida3 = MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLCMP"].ToString());
                                        break;
                                    case 3:
                                        dMedida3 = MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLLGR"].ToString());
                                        break;
                                    case 4:
                                        dMedida3 = MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLALT"].ToString());
                                        break;
                                    default:
                                        iWrongFormulaCase = 2;
                                        break;
                                }
                                if (iWrongFormulaCase != 2)
                                {
                                    dQuantity *= (dMedida1 * dMedida2 * dMedida3);
                                }
                            }
                            // Peso
                            else if (dtrDCL["DCLTCL"].ToString() == "P") /* PESO */
                            {
                                // Weight supports only code 2 (DCLPES) as the single multiplier.
                                if (MSSDatabase.cDatabase.pGetParValue("CFGPRICodVarAPESO").sysStringToInt() == 2)
                                {
                                    dMedida1 = MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLPES"].ToString());
                                }
                                else
                                {
                                    iWrongFormulaCase = 4;
                                }
                                if (iWrongFormulaCase != 4)
                                {
                                    dQuantity *= dMedida1;
                                }
                            }
                            else // SEM Tecnica de calculo
                            {
                                iWrongFormulaCase = 3;
                            }

                            // A non-zero case aborts the whole document with a message for the
                            // technique. Case 0 means the quantity was adjusted successfully.
                            switch (iWrongFormulaCase)
                            {
                                case 1:
                                    throw new Exception("Artigo de fórmula. Configuração incorreta no driver para fórmulas de área!");
                                case 2:
                                    throw new Exception("Artigo de fórmula. Configuração incorreta no driver para fórmulas de volume!");
                                case 3:
                                    throw new Exception("Artigo de fórmula. Fórmula não foi configurada no driver!");
                                case 4:
                                    throw new Exception("Artigo de fórmula. Configuração incorreta no driver para fórmulas de peso!");
                            }

                        }

                    }

                    // Only positive measures are written, so zero or negative values leave the
                    // line's defaults in place.
                    if (dMedida1 > 0)
                    {
                        Order.Lines[iIndexLin].Medida1 = dMedida1;
                    }

                    if (dMedida2 > 0)
                    {
                        Order.Lines[iIndexLin].Medida2 = dMedida2;
                    }

                    if (dMedida3 > 0)
                    {
                        Order.Lines[iIndexLin].Medida3 = dMedida3;
                    }

                    // MedidaQtd comes from DCLQT2 and the unit's formula text is attached only
                    // when at least one measure was set.
                    if (dMedida1 + dMedida2 + dMedida3 > 0)
                    {
                        Order.Lines[iIndexLin].MedidaQtd = MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLQT2"].ToString());
                        Order.Lines[iIndexLin].Formula = sFormula;
                    }

                    // Calls run in this order: quantity, then unit price from DCLPRU, then VAT,
                    // then discounts. Each uses the shared flags by ref.
                    Order.AlteraQuantidade(iIndexLin, dQuantity, ref bAfectaOutrasLinhas, bVerificaStock, ref bInStockDisponivel);

                    Order.AlteraPrecoUnitario(iIndexLin, MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLPRU"].ToString()), ref bMargemValida);

                    // VAT-exempt clients get the code in CFGDefaultCodIVACli instead of the line's
                    // DCLIVA. int.Parse throws on either value when it is empty.
                    if (EtiCliente.IsentoIVA == true)
                    {
                        Order.AlteraTaxaIVA(iIndexLin, int.Parse(MSSDatabase.cDatabase.pGetParValue("CFGDefaultCodIVACli")));
                    }
                    else
                    {
                        Order.AlteraTaxaIVA(iIndexLin, int.Parse(dtrDCL["DCLIVA"].ToString()));
                    }
                    Order.Lines[iIndexLin].DescArtigo = dtrDCL["DCLDSA"].ToString();

                    // Percentage discounts 1 to 3 come from DCLTDC, DCLTD2 and DCLTD3.
                    Order.AlteraDesconto(1, iIndexLin, MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLTDC"].ToString()));
                    Order.AlteraDesconto(2, iIndexLin, MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLTD2"].ToString()));
                    Order.AlteraDesconto(3, iIndexLin, MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLTD3"].ToString()));

                    dDesconto1 = MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLVD1"].ToString());

                    // The value discount is applied when positive. It is also applied when it is 0
                    // and the line already carries a unit value discount, which resets that
                    // discount to 0. CFGDesc1ValUnit "1" sends it to slot 5, otherwise slot 4.
                    if (dDesconto1 > 0 || (Order.Lines[iIndexLin].DescontoValorUnit > 0 && dDesconto1 == 0))
                    {
                        if (MSSDatabase.cDatabase.pGetParValue("CFGDesc1ValUnit") == "1")
                        {
                            Order.AlteraDesconto(5, iIndexLin, dDesconto1);
                        }
                        else
                        {
                            Order.AlteraDesconto(4, iIndexLin, dDesconto1);  // Valor unitário de desconto
                        }
                    }

                    // DCLSTM "0" means the line moves no stock: the warehouse is cleared and the
                    // line is flagged NaoMovimentaStk.
                    if (dtrDCL["DCLSTM"].ToString() != "0")
                    {
                        string sArmazem = "";

                        // Line warehouse: DOCArmazem "1" takes field 4 of the salesman's USRACL.
                        // Otherwise DCCARD is used if set, else DCCARO.
                        if (drDocCfg["DOCArmazem"].ToString() == "1") // Utilizador
                        {
                            sArmazem = drCurrentSalesman["USRACL"].ToString().sysExtractString(4, MSSDUtils.cStrings.sMSSSEPACL);
                        }
                        else
                        {
                            if (dtDCC["DCCARD"].ToString() != "")
                            {
                                sArmazem = dtDCC["DCCARD"].ToString();
                            }
                            else
                            {
                                sArmazem = dtDCC["DCCARO"].ToString(); // no Auto-Pré-venda so existe um armazem. O de origem
                            }
                        }

                        // The warehouse is applied only to articles that move stock. For other
                        // articles the line keeps the warehouse it already has.
                        if (EtiApp.Tabelas.Artigos.Find(sArtigo).NaoMovStk == false)
                        {
                            Order.AlteraArmazem(iIndexLin, sArmazem, false, ref bInStockDisponivel);
                        }
                    }
                    else
                    {
                        Order.Lines[iIndexLin].CodArmazem = "";
                        Order.Lines[iIndexLin].NaoMovimentaStk = true;
                    }

                    // Warehouses with locations take the salesman's default location.
                    if (Order.Lines[iIndexLin].ArmGeraLocalizacoes == true)
                        Order.Lines[iIndexLin].Localizacao = drCurrentSalesman["USRLocalizacao"].ToString();

                    // Lot from the matched DCT row, otherwise explicitly empty.
                    if (drDCT != null)
                    {
                        Order.Lines[iIndexLin].Lote = drDCT["DCTLOT"].ToString();
                    }
                    else
                    {
                        Order.Lines[iIndexLin].Lote = "";
                    }

                    // The stock movement class (DCLMTD) is copied only when CFGClassificaLinhas is
                    // "1".
                    if (MSSDatabase.cDatabase.pGetParValue("CFGClassificaLinhas") == "1")
                        Order.Lines[iIndexLin].CodClassMovStk = dtrDCL["DCLMTD"].ToString();

                    ////////     TRATAMENTO DOS CONTADORES (MAQUINAS)        -------------------
                    if (MSSDatabase.cDatabase.pGetParValue("CFGContadoresFlag") == "1")
                    {
                        if (int.Parse(MSSDatabase.cDatabase.pGetParValue("CFGIdxCmpAdiContAct")) > 0)
                            Order.Lines[iIndexLin].set_CampoAdicional(short.Parse(MSSDatabase.cDatabase.pGetParValue("CFGIdxCmpAdiContAct")), dtDCC["DCCCTA"].ToString());
                        if (int.Parse(MSSDatabase.cDatabase.pGetParValue("CFGIdxCmpAdiUltCont")) > 0)
                            Order.Lines[iIndexLin].set_CampoAdicional(short.Parse(MSSDatabase.cDatabase.pGetParValue("CFGIdxCmpAdiUltCont")), dtDCC["DCCUCT"].ToString());
                    }

                    // The reservation line number equals the ERP line index.
                    Order.Lines[iIndexLin].NumLinhaReserva = iIndexLin;

                    Order.Lines[iIndexLin].DataEntrega = dtrDCL["DCLDTE"].ToString().sysMSSDateToDateTime();

                    Order.Lines[iIndexLin].Obs = dtrDCL["DCLOBS"].ToString();

                    // For articles subject to eco-values, each positive DCLI1V/2V/3V amount is
                    // matched by exact equality against the article's batteries, tyres, oils and
                    // WEEE amounts, in that order. The first match wins, and an unmatched amount
                    // goes to EVUnitNaoDefinido. For example, if the tyres amount is 0.5, a DCLI2V
                    // of 0.5 sets EVUnitPneus.
                    if (EtiApp.Tabelas.Artigos.Find(sArtigo).EVSujeito == true)
                    {
                        double dPilhas = 0;
                        double dPneus = 0;
                        double dOleos = 0;
                        double dREEE = 0;
                        double dServicos = 0;
                        double dPilhasEst = 0;
                        double dPneusEst = 0;
                        double dREEEEst = 0;

                        EtiApp.Tabelas.Artigos.GetArtigoEcovalores(sArtigo, ref dPilhas, ref dPneus, ref dOleos, ref dREEE, ref dServicos, ref dPilhasEst, ref dPneusEst, ref dREEEEst);

                        if (MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLI1V"].ToString()) > 0)
                        {
                            if (MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLI1V"].ToString()) == dPilhas)
                            {
                                Order.Lines[iIndexLin].EVUnitPilhas = MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLI1V"].ToString());
                            }
                            else if (MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLI1V"].ToString()) == dPneus)
                            {
                                Order.Lines[iIndexLin].EVUnitPneus = MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLI1V"].ToString());
                            }
                            else if (MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLI1V"].ToString()) == dOleos)
                            {
                                Order.Lines[iIndexLin].EVUnitOleos = MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLI1V"].ToString());
                            }
                            else if (MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLI1V"].ToString()) == dREEE)
                            {
                                Order.Lines[iIndexLin].EVUnitREEE = MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLI1V"].ToString());
                            }
                            else
                            {
                                Order.Lines[iIndexLin].EVUnitNaoDefinido = MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLI1V"].ToString());
                            }
                        }
                        // A later slot with a value equal to an earlier one writes the same
                        // property again, overwriting it with the same amount.
                        if (MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLI2V"].ToString()) > 0)
                        {
                            if (MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLI2V"].ToString()) == dPilhas)
                            {
                                Order.Lines[iIndexLin].EVUnitPilhas = MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLI2V"].ToString());
                            }
                            else if (MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLI2V"].ToString()) == dPneus)
                            {
                                Order.Lines[iIndexLin].EVUnitPneus = MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLI2V"].ToString());
                            }
                            else if (MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLI2V"].ToString()) == dOleos)
                            {
                                Order.Lines[iIndexLin].EVUnitOleos = MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLI2V"].ToString());
                            }
                            else if (MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLI2V"].ToString()) == dREEE)
                            {
                                Order.Lines[iIndexLin].EVUnitREEE = MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLI2V"].ToString());
                            }
                            else
                            {
                                Order.Lines[iIndexLin].EVUnitNaoDefinido = MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLI2V"].ToString());
                            }
                        }
                        if (MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLI3V"].ToString()) > 0)
                        {
                            if (MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLI3V"].ToString()) == dPilhas)
                            {
                                Order.Lines[iIndexLin].EVUnitPilhas = MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLI3V"].ToString());
                            }
                            else if (MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLI3V"].ToString()) == dPneus)
                            {
                                Order.Lines[iIndexLin].EVUnitPneus = MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLI3V"].ToString());
                            }
                            else if (MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLI3V"].ToString()) == dOleos)
                            {
                                Order.Lines[iIndexLin].EVUnitOleos = MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLI3V"].ToString());
                            }
                            else if (MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLI3V"].ToString()) == dREEE)
                            {
                                Order.Lines[iIndexLin].EVUnitREEE = MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLI3V"].ToString());
                            }
                            else
                            {
                                Order.Lines[iIndexLin].EVUnitNaoDefinido = MSSDUtils.cConversions.sysStringToDouble(dtrDCL["DCLI3V"].ToString());
                            }
                        }
                    }

                    ////// CAMPOS ADICIONAIS TORRE DE CONTROLO -> RCP de Auto-Pré-venda
                    if (MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCLSU1") != "" && dtrDCL["DCLSU1"].ToString() != "")
                        Order.Lines[iIndexLin].set_CampoAdicional(short.Parse(MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCLSU1")), dtrDCL["DCLSU1"].ToString());
                    if (MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCLSU2") != "" && dtrDCL["DCLSU2"].ToString() != "")
                        Order.Lines[iIndexLin].set_CampoAdicional(short.Parse(MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCLSU2")), dtrDCL["DCLSU2"].ToString());
                    if (MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCLSU3") != "" && dtrDCL["DCLSU3"].ToString() != "")
                        Order.Lines[iIndexLin].set_CampoAdicional(short.Parse(MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCLSU3")), dtrDCL["DCLSU3"].ToString());

                    ////// CAMPOS ADICIONAIS LOTES E STOCK(SERIAIS/ATIVO FIXO) -> RCP de Auto-Pré-venda
                        
                    // LOTES
                    if (MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCTSU1") != "" && drDCT != null && drDCT["DCTACL"].ToString().sysExtractString(2, MSSDUtils.cStrings.sMSSSEPACL) != "")
                        Order.Lines[iIndexLin].set_CampoAdicional(short.Parse(MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCTSU1")), drDCT["DCTACL"].ToString().sysExtractString(2, MSSDUtils.cStrings.sMSSSEPACL));
                    if (MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCTSU2") != "" && drDCT != null && drDCT["DCTACL"].ToString().sysExtractString(3, MSSDUtils.cStrings.sMSSSEPACL) != "")
                        Order.Lines[iIndexLin].set_CampoAdicional(short.Parse(MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCTSU2")), drDCT["DCTACL"].ToString().sysExtractString(3, MSSDUtils.cStrings.sMSSSEPACL));
                    if (MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCTSU3") != "" && drDCT != null && drDCT["DCTACL"].ToString().sysExtractString(4, MSSDUtils.cStrings.sMSSSEPACL) != "")
                        Order.Lines[iIndexLin].set_CampoAdicional(short.Parse(MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCTSU3")), drDCT["DCTACL"].ToString().sysExtractString(4, MSSDUtils.cStrings.sMSSSEPACL));
                    ////

                    ////// CAMPOS DE UTILIZADOR LINHAS -> RCP de Auto-Pré-venda
                    if (drDCT != null)
                    {
                        lsCAT = pPreencheCamposUtilizador(drDCT, "DCT", sMSSProductVersion, out sMsg);
                        if (sMsg != "")
                        {
                            throw new Exception("Erro Campos de Utilizador: " + sMsg);
                        }
                        for (int i = 0; i < lsCAT.Count; i++)
                        {
                            Order.Lines[iIndexLin].set_CampoAdicional((short)MSSDUtils.cConversions.sysStringToInt(lsCAT[i].sIndica), lsCAT[i].sValue);
                        }
                    }

                    /////// CAMPOS ADICIONAIS DRIVER
                    lsCAT = pPreencheCamposUtilizador(dtrDCL, "DCL", sMSSProductVersion, out sMsg);
                    if (sMsg != "")
                    {
                        throw new Exception("Erro Campos de Utilizador: " + sMsg);
                    }
                    for (int i = 0; i < lsCAT.Count; i++)
                    {
                        Order.Lines[iIndexLin].set_CampoAdicional((short)MSSDUtils.cConversions.sysStringToInt(lsCAT[i].sIndica), lsCAT[i].sValue);
                    }
                    

                    // Each line total is computed as the line is finished. CalculaTotais then
                    // rolls them into the header total that the check below compares.
                    Order.CalculaTotal(iIndexLin, ref bRecalcComissoes);
                }

                Order.CalculaTotais();

                // A compensação foi adicionada porque estava instalado um reporting deferido que comparava valores de totais no relatório com o apurado no documento instantaneamente
                // como o Import Do MSS não faz i eliminado, compensa-se com a linha de acerto.
                dDiferencaTotais = 0;
                // The ERP total is compared with the total captured on the source document. When
                // they differ by a cent or more, the gap is rounded to 2 decimals and either
                // absorbed by an adjustment line or the import fails. Example: source 100.00 and
                // ERP 99.98 give a difference of +0.02.
                if (Math.Round(MSSDUtils.cConversions.sysStringToDouble(dtDCC["DCCTDC"].ToString()) - orderHeader.Total, 2) != 0)
                {
                    dDiferencaTotais = Math.Round(MSSDUtils.cConversions.sysStringToDouble(dtDCC["DCCTDC"].ToString()) - orderHeader.Total, 2);

                    // With CFGLinhaAcerto "1" and the gap within CFGLinhaAcertoMargem, a financial
                    // discount line absorbs it. Otherwise the import fails, quoting both totals.
                    if (MSSDatabase.cDatabase.pGetParValue("CFGLinhaAcerto") == "1" && Math.Abs(dDiferencaTotais) <= MSSDUtils.cConversions.sysStringToDouble(MSSDatabase.cDatabase.pGetParValue("CFGLinhaAcertoMargem")))
                    {
                        iIndexLin += 1;
                        Order.AddLin(ref iIndexLin);

                        // The sign goes in the line type call and the price is always positive.
                        // For example a gap of −0.03 with margin 0.05 gives sign −1 and price
                        // 0.03.
                        if (dDiferencaTotais > 0)
                        {
                            Order.AlteraTipoLinha(iIndexLin, EtiEnums.TpLinha.tpDescontoFinan, 1, false);
                        }
                        else
                        {
                            dDiferencaTotais = dDiferencaTotais * -1;
                            Order.AlteraTipoLinha(iIndexLin, EtiEnums.TpLinha.tpDescontoFinan, -1, false);
                        }
                        Order.AlteraPrecoUnitario(iIndexLin, dDiferencaTotais, ref bMargemValida);
                        Order.CalculaTotal(iIndexLin, ref bRecalcComissoes);

                        // Totals are recomputed so the saved header includes the adjustment line.
                        Order.CalculaTotais();
                    }
                    else
                    {
                        sMsg = "Erro de validação do total do documento. Total MSS = " + dtDCC["DCCTDC"].ToString() + ", total no Eticadata = " + orderHeader.Total.ToString();
                        throw new Exception(sMsg);
                    }
                }

                // Cancellation is set before validation so the saved order is stored as cancelled.
                if (dtDCC["DCCANU"].ToString() == "S") // User wants to cancel this doc, on export to eticadata
                {
                    Order.AlteraStatusAnulado(true);
                }
                

                // Attached just before validation and saving so ERP message boxes raised during
                // them go to Mensagens_MostraMsgBox. The finally block detaches it.
                EtiApp.Mensagens.MostraMsgBox += new Mensagens.MostraMsgBoxEventHandler(Mensagens_MostraMsgBox);

                // Even when Update returns, a non-empty EtiErrorCode counts as a failed save. A
                // failed validation with no error code is reported as an unknown error.
                if (Order.Validate(false))
                {
                    EtiApp.Movimentos.MovEncomendasCli.Update(ref Order);
                    if (Order.EtiErrorCode != "")
                    {
                        sMsg = Order.EtiErrorCode + " - " + Order.EtiErrorDescription;
                        throw new Exception(sMsg);
                    }
                }
                else
                {
                    if (Order.EtiErrorCode != "")
                    {
                        sMsg = Order.EtiErrorCode + " - " + Order.EtiErrorDescription;
                        throw new Exception(sMsg);
                    }
                    else
                    {
                        sMsg = "Erro desconhecido";
                        throw new Exception(sMsg);
                    }
                }

                // Runs only after a successful save. Its message becomes the method's result.
                pRestartAPI(out sMsg);
                if (sMsg != "")
                {
                    throw new Exception(sMsg);
                }
            }
            catch (Exception ex)
            {
                // Every failure inside the try ends here, so the caller sees a message instead of
                // an exception.
                sMsg = ex.Message;
            }
            finally
            {
                // Clears the shared client and order so no state from this document remains for
                // the next call.
                if (EtiCliente != null)
                    EtiCliente = null;
                if (Order != null)
                    Order = null;

                EtiApp.Mensagens.MostraMsgBox -= new Mensagens.MostraMsgBoxEventHandler(Mensagens_MostraMsgBox);
            }

            // True only when no step left a message in sMsg.
            return sMsg == "";

        }


    }
}
