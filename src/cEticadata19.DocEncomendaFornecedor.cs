/*
 * Turns one purchase document held in data rows (a header row, its line rows and an optional lot
 * table) into a new Eticadata supplier order and saves it. The supplier is looked up first, and
 * optionally created, then the order header is filled from the header row. The line rows are then
 * walked in order: each is matched to at most one lot row, the lot is optionally registered, and
 * article, quantity, price, VAT, discounts, warehouse and additional fields are set. After the
 * totals are computed, a gap against the expected total is either absorbed by an adjustment line
 * or rejected. State is shared with the rest of the partial class through EtiFornecedor,
 * supplierOrder, supplierOrderHeader, iTotalDocs and the boolean fields passed by ref, and errors
 * raised inside the main block come back as a message rather than as an exception.
 */
using System;

namespace ZalnoLin
{
    public partial class cEticadata19
    {
        #region /* Documentos de compra */

        /// <summary>
        /// Returns true only when sMsg ends empty. dtDCT may be null, in which case no line gets a
        /// lot. drCurrentSalesman supplies the zone, subzone, warehouse, location and user field
        /// values used below.
        /// </summary>
        public static bool pDocEncomendaFornecedor(System.Data.DataRow dtDCC, System.Data.DataRow[] dtDCL, System.Data.DataTable dtDCT, System.Data.DataTable dtDCG, System.Data.DataRow drCurrentSalesman, string sLORREVEXProductVersion, out string sMsg)
        {
            System.Data.DataRow dtDCTCurr = null;
            int iDirec;
            sMsg = "";
            Eticadata.ERP.EtiEnums.TpProcuraArtigo eTpProcuraArtigo = Eticadata.ERP.EtiEnums.TpProcuraArtigo.Todas;
            string sExercicio;
            System.Collections.Generic.List<camposUtilizador> miCampos = new System.Collections.Generic.List<camposUtilizador>();
            System.Collections.Generic.List<camposUtilizador> miCamposLinha = new System.Collections.Generic.List<camposUtilizador>();
            // iTotalDocs is incremented before the try block, so it counts every call, including
            // calls that fail.
            Company = EtiApp.ActiveEmpresa;
            iTotalDocs++;

            try
            {
                // The fiscal year code is built from part 1 of CFGExercicio, the first four
                // characters of DCCDTA (the year, since DCCDTA is parsed as yyyyMMdd further down)
                // and part 3 of CFGExercicio. For example, parts "A" and "B" give "A", then the
                // year, then "B".
                sExercicio = MSSDUtils.cStrings.sysExtractString(MSSDatabase.cDatabase.pGetParValue("CFGExercicio"), 1, MSSDUtils.cStrings.sMSSSEP2)
                                + MSSDUtils.cStrings.sysLeft(dtDCC["DCCDTA"].ToString(), 4)
                                + MSSDUtils.cStrings.sysExtractString(MSSDatabase.cDatabase.pGetParValue("CFGExercicio"), 3, MSSDUtils.cStrings.sMSSSEP2);
                // The "F." prefix is stripped in any letter case, so "F.123" or "f.123" becomes
                // "123". A code that is still not numeric makes int.Parse throw, and the catch
                // block turns that into sMsg.
                string sCodFornecedor = dtDCC["DCCCLI"].ToString();
                if (sCodFornecedor.ToUpper().StartsWith("F."))
                    sCodFornecedor = sCodFornecedor.Substring(2, sCodFornecedor.Length - 2);

                // Supplier data is written from the header row only when CFGCriaCliDoc is "1" and
                // the lookup returned a new record. Otherwise the found record is used as it is.
                EtiFornecedor = EtiApp.Tabelas.Fornecedores.Find(int.Parse(sCodFornecedor));
                if (MSSDatabase.cDatabase.pGetParValue("CFGCriaCliDoc") == "1" && EtiFornecedor.IsNew)
                {
                    // sysLeft cuts each value to the field length, 50 characters for the name and
                    // 80 for the address fields.
                    EtiFornecedor.Nome = MSSDUtils.cStrings.sysLeft(dtDCC["DCCNOM"].ToString(), 50);
                    EtiFornecedor.MoradaLin1 = MSSDUtils.cStrings.sysLeft(dtDCC["DCCMOR"].ToString(), 80);
                    EtiFornecedor.Localidade = MSSDUtils.cStrings.sysLeft(dtDCC["DCCLOC"].ToString(), 80);
                    EtiFornecedor.Postal = MSSDUtils.cStrings.sysLeft(dtDCC["DCCCPT"].ToString(), 80);
                    EtiFornecedor.NumContrib = dtDCC["DCCNCT"].ToString();

                    // Zone and subzone come from the salesman row only when the supplier record
                    // has none, so existing values are kept.
                    if (EtiFornecedor.AbrevSubZona == "")
                        EtiFornecedor.AbrevSubZona = drCurrentSalesman["USRSubZona"].ToString();
                    if (EtiFornecedor.AbrevZona == "")
                        EtiFornecedor.AbrevZona = drCurrentSalesman["USRZona"].ToString();

                    // A supplier that fails validation aborts the import, with the ERP error code
                    // and description as the message.
                    if (EtiFornecedor.Validate())
                        EtiApp.Tabelas.Fornecedores.Update(EtiFornecedor);
                    else
                    {
                        sMsg = EtiFornecedor.EtiErrorCode + " - " + EtiFornecedor.EtiErrorDescription;
                        throw new Exception(sMsg);
                    }
                }


                // verifica se existe o documento
                System.Data.DataRow dtDocumento = MSSDriver.cDriver.pGetDocumentByMSSCode(dtDCC["DCCTPD"].ToString(), out sMsg);

                // Encomendas de fornecedores
                supplierOrder = EtiApp.Movimentos.MovEncomendasFor.GetNew(dtDocumento["DOCERP"].ToString());
                // Verificação do ERP real
                if (supplierOrder.DocDescricao == "") 
                {
                    // GetNew is given the ERP document code mapped from DCCTPD. An empty
                    // DocDescricao is treated as meaning that document type does not exist in the
                    // ERP.
                    throw new Exception("Documento " + dtDocumento["DOCERP"].ToString() + " não existe no ERP");
                }

                supplierOrder.OrigemAutoPreVenda = true;
                // supplierOrderHeader holds the order's Cabecalho, so every header assignment
                // below goes to supplierOrder.
                supplierOrderHeader = supplierOrder.Cabecalho;

                supplierOrderHeader.CodSeccao = dtDCC["DCCSER"].ToString();
                supplierOrderHeader.CodExercicio = sExercicio;
                supplierOrderHeader.CodEntidade = int.Parse(sCodFornecedor);
                // The entity is set twice: directly on the header and through AlteraEntidade.
                // Currency, exchange rate and payment terms are assigned after this call.
                supplierOrder.AlteraEntidade(Eticadata.ERP.EtiEnums.TpEntidade.Fornecedor1, int.Parse(sCodFornecedor), true);
                supplierOrderHeader.AbrevMoeda = MSSDatabase.cDatabase.pGetParValue("CFGMoedaDefault");
                supplierOrderHeader.cambio = 1D;

                // Payment terms are chosen in this order: DCCCVD when it holds a value, then the
                // supplier's own terms, then CFGCondVendDefault.
                if (dtDCC["DCCCVD"].ToString() == "" || dtDCC["DCCCVD"].ToString() == null || dtDCC["DCCCVD"].ToString() == MSSDUtils.cStrings.sEOT)
                {
                    if (EtiFornecedor.CodCondPag != "")
                        supplierOrderHeader.CodCondPag = EtiFornecedor.CodCondPag;
                    else
                        supplierOrderHeader.CodCondPag = MSSDatabase.cDatabase.pGetParValue("CFGCondVendDefault");
                }
                else
                    supplierOrderHeader.CodCondPag = dtDCC["DCCCVD"].ToString();

                // DCCLCE becomes the delivery address number. Any value that does not parse as an
                // integer gives 0.
                if (int.TryParse(dtDCC["DCCLCE"].ToString(), out iDirec))
                    supplierOrderHeader.Direccao = iDirec;
                else
                    supplierOrderHeader.Direccao = 0;

                // Ensures the header never keeps empty payment terms, whichever branch above ran.
                if (supplierOrderHeader.CodCondPag == "" || supplierOrderHeader.CodCondPag == null)
                    supplierOrderHeader.CodCondPag = MSSDatabase.cDatabase.pGetParValue("CFGCondVendDefault");

                supplierOrderHeader.DataVencimento = MSSDUtils.cConversions.sysMSSDateToDateTime(dtDCC["DCCDTE"].ToString());
                supplierOrderHeader.DescontoCab = MSSDUtils.cConversions.sysStringToDouble(dtDCC["DCCDCG"].ToString());
                supplierOrderHeader.DescontoFin = MSSDUtils.cConversions.sysStringToDouble(dtDCC["DCCDPP"].ToString());
                supplierOrderHeader.AbrevSubZona = EtiFornecedor.AbrevSubZona;
                // MercadoSubZona values 0, 1 and 2 map to EM, EC and EE. Any other value leaves
                // Mercado as it was.
                switch ((byte)EtiFornecedor.MercadoSubZona)
                {
                    case 0: supplierOrderHeader.Mercado = Eticadata.ERP.EtiEnums.TpMercado.EM; break;
                    case 1: supplierOrderHeader.Mercado = Eticadata.ERP.EtiEnums.TpMercado.EC; break;
                    case 2: supplierOrderHeader.Mercado = Eticadata.ERP.EtiEnums.TpMercado.EE; break;
                    default: break;
                }

                // DCCDTA fills the document date, opening date and change date alike.
                supplierOrderHeader.Data = MSSDUtils.cConversions.sysMSSDateToDateTime(dtDCC["DCCDTA"].ToString());
                supplierOrderHeader.DataAbertura = MSSDUtils.cConversions.sysMSSDateToDateTime(dtDCC["DCCDTA"].ToString());
                supplierOrderHeader.DataAlteracao = MSSDUtils.cConversions.sysMSSDateToDateTime(dtDCC["DCCDTA"].ToString());
                // The document number is taken from DCCNDC, and int.Parse throws on a non-numeric
                // value. NumPreObtido is set right after the number is assigned.
                supplierOrderHeader.Numero = int.Parse(dtDCC["DCCNDC"].ToString());
                supplierOrderHeader.NumExterno = dtDCC["DCCRQC"].ToString();
                supplierOrderHeader.Obs = dtDCC["DCCOBS"].ToString();

                supplierOrder.NumPreObtido = true;

                // Campos de utilizador do cabecalho
                miCampos = pPreencheCamposUtilizador(dtDCC, "DCC", sLORREVEXProductVersion, out sMsg);
                // A non-empty message from the user field reader aborts the import before any line
                // is added.
                if (sMsg != "")
                    throw new Exception("Erro Campos de Utilizador: " + sMsg);

                // Header user fields are keyed by sCampo, while the line and lot fields further
                // down are keyed by sIndica converted to a short.
                for (int v = 0; v < miCampos.Count; v++)
                {
                    supplierOrderHeader.set_CampoAdicional(miCampos[v].sCampo, miCampos[v].sValue);
                }

                // The filter matches lot rows to the current line on year, type, series, number
                // and line. The line row's values are substituted into it for each row.
                string sCondicaoSQLlote = "DCTEXR = '{0}' AND DCTTPD = '{1}' AND DCTSER = '{2}' AND DCTNDC = '{3}' AND DCTLIN = '{4}'";
                // iLinha is the ERP line number. It goes up by one per source row, so lines are
                // numbered 1..n in row order whatever DCLLIN holds.
                int iLinha = 0;
                System.Data.DataRow[] drLotes = null;
                foreach (System.Data.DataRow drDCL in dtDCL)
                {
                    // Reset for each row so a lot matched for an earlier row is not reused.
                    dtDCTCurr = null;
                    // For a supplier article (field 15 of DCLACL is "F"), the code is rebuilt from
                    // fields 16, 20 and 18 as field16 + "." + field20 + field18.
                    string sArticle = drDCL["DCLART"].ToString();

                    // se for um artigo de fornecedor, não pode ser o código real do nosso artigo, mas o código do artigo do fornecedor na ficha de cliente
                    if (MSSDUtils.cStrings.sysExtractString(drDCL["DCLACL"].ToString(), 15, MSSDUtils.cStrings.sMSSSEPACL) == "F")
                        sArticle = MSSDUtils.cStrings.sysExtractString(drDCL["DCLACL"].ToString(), 16, MSSDUtils.cStrings.sMSSSEPACL)
                                 + "." + MSSDUtils.cStrings.sysExtractString(drDCL["DCLACL"].ToString(), 20, MSSDUtils.cStrings.sMSSSEPACL)
                                 + MSSDUtils.cStrings.sysExtractString(drDCL["DCLACL"].ToString(), 18, MSSDUtils.cStrings.sMSSSEPACL);

                    if (dtDCT != null)
                    {
                        // Exactly one matching lot row is used. No match leaves the line without a
                        // lot, and more than one match aborts the whole document.
                        drLotes = dtDCT.Select(string.Format(sCondicaoSQLlote, drDCL["DCLEXR"].ToString(),
                                                                                    drDCL["DCLTPD"].ToString(),
                                                                                    drDCL["DCLSER"].ToString(),
                                                                                    drDCL["DCLNDC"].ToString(),
                                                                                    drDCL["DCLLIN"].ToString()));
                        if (drLotes != null)
                        {
                            if (drLotes.Length == 1)
                                dtDCTCurr = drLotes[0];
                            else if (drLotes.Length > 1)
                                throw new Exception("Erro de configurações do LORREVEX, deve ter configurado nas opções avançadas de documentos o parametro 'Um lote por linha' = Sim");
                        }
                    }

                    // A lot is registered only when CFGCriaLoteDoc is "1" and this line has a lot
                    // row.
                    if (MSSDatabase.cDatabase.pGetParValue("CFGCriaLoteDoc") == "1" && dtDCTCurr != null)
                    {
                        try
                        {
                            // The lot's creation date falls back to the header date. Both are
                            // parsed as yyyyMMdd.
                            string sDataCriaçao = dtDCTCurr["DCTDTL"].ToString();
                            if (sDataCriaçao == "")
                                sDataCriaçao = dtDCC["DCCDTA"].ToString();

                            System.DateTime oDataCriaçao = System.DateTime.ParseExact(sDataCriaçao, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);

                            // Without DCTDVL the lot is saved with a null expiry. Its description
                            // is the article and lot joined by "-", so article "A1" and lot "L7"
                            // give "A1-L7".
                            if (dtDCTCurr["DCTDVL"].ToString() == "")
                            {
                                EtiApp.Tabelas.Artigos.GravaLote(sArticle, dtDCTCurr["DCTLOT"].ToString(), sArticle + "-" + dtDCTCurr["DCTLOT"].ToString(), oDataCriaçao.ToShortDateString(), null, "", "", "", "", "");
                            }
                            else
                            {
                                string sDataValidade = dtDCTCurr["DCTDVL"].ToString();
                                System.DateTime oDataValidade = System.DateTime.ParseExact(sDataValidade, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);

                                EtiApp.Tabelas.Artigos.GravaLote(sArticle, dtDCTCurr["DCTLOT"].ToString(), sArticle + "-" + dtDCTCurr["DCTLOT"].ToString(), oDataCriaçao.ToShortDateString(), oDataValidade.ToShortDateString(), "", "", "", "", "");
                            }
                        }
                        catch { }
                    }

                    iLinha++;
                    // A line is added only when the order does not already have one with this
                    // number.
                    if (!(supplierOrder.ExisteLinha(iLinha)))
                        supplierOrder.AddLin(ref iLinha);

                    double dQtd;

                    // The lot row's quantity takes precedence over the line row's quantity.
                    if (dtDCTCurr != null)
                        dQtd = MSSDUtils.cConversions.sysStringToDouble(dtDCTCurr["DCTQTD"].ToString());
                    else
                        dQtd = MSSDUtils.cConversions.sysStringToDouble(drDCL["DCLQTD"].ToString());

                    // The article is set first, then quantity and unit price. The boolean
                    // arguments are class fields that these ERP calls share across lines.
                    supplierOrder.AlteraArtigo(iLinha, ref sArticle, ref bAfectaOutrasLinhas, ref bAssociacoesFixas, ref bAssociacoesLivres, ref eTpProcuraArtigo, bVerificaStock, ref bStockDisponivel, ref bFamPararPreco, ref bFamPararQtd);
                    supplierOrder.AlteraQuantidade(iLinha, dQtd, ref bAfectaOutrasLinhas, bVerificaStock, ref bInStockDisponivel);
                    supplierOrder.AlteraPrecoUnitario(iLinha, MSSDUtils.cConversions.sysStringToDouble(drDCL["DCLPRU"].ToString()), ref bMargemValida);
                    supplierOrder.Lines[iLinha].TipoLinha = Eticadata.ERP.EtiEnums.TpLinha.Produto | Eticadata.ERP.EtiEnums.TpLinha.MecMaisOuMenos;
                    // int.Parse on DCLIVA throws on a non-integer rate, which aborts the document.
                    supplierOrder.AlteraTaxaIVA(iLinha, int.Parse(drDCL["DCLIVA"].ToString()));
                    supplierOrder.Lines[iLinha].DescArtigo = drDCL["DCLDSA"].ToString();
                    // Discount kinds 1 to 3 take the percentage discounts DCLTDC, DCLTD2 and
                    // DCLTD3.
                    supplierOrder.AlteraDesconto(1, iLinha, MSSDUtils.cConversions.sysStringToDouble(drDCL["DCLTDC"].ToString()));
                    supplierOrder.AlteraDesconto(2, iLinha, MSSDUtils.cConversions.sysStringToDouble(drDCL["DCLTD2"].ToString()));
                    supplierOrder.AlteraDesconto(3, iLinha, MSSDUtils.cConversions.sysStringToDouble(drDCL["DCLTD3"].ToString()));
                    double dDesconto1 = MSSDUtils.cConversions.sysStringToDouble(drDCL["DCLVD1"].ToString());
                    // DCLVD1 is applied when it is positive, or when it is zero but the line
                    // already has a unit value discount, so a zero from the source replaces that
                    // value. CFGDesc1ValUnit chooses kind 5 or kind 4.
                    if (dDesconto1 > 0 || (supplierOrder.Lines[iLinha].DescontoValorUnit > 0 && dDesconto1 == 0))
                    {
                        if (MSSDatabase.cDatabase.pGetParValue("CFGDesc1ValUnit") == "1")
                            supplierOrder.AlteraDesconto(5, iLinha, dDesconto1);
                        else
                            supplierOrder.AlteraDesconto(4, iLinha, dDesconto1);
                    }

                    string sArmazemEntrada_Linha;
                    // DCLSTM "0" clears the warehouse and marks the line as not moving stock. Any
                    // other value picks a warehouse.
                    if (drDCL["DCLSTM"].ToString() != "0")
                    {
                        // With DOCArmazem "1" the warehouse is field 4 of the salesman's USRACL.
                        // Otherwise it is DCCARO, or DCCARD when DCCARO is empty.
                        if (dtDocumento["DOCArmazem"].ToString() == "1")
                        {
                            sArmazemEntrada_Linha = MSSDUtils.cStrings.sysExtractString(drCurrentSalesman["USRACL"].ToString(), 4, MSSDUtils.cStrings.sMSSSEPACL);
                        }
                        else
                        {
                            sArmazemEntrada_Linha = dtDCC["DCCARO"].ToString();
                            if (sArmazemEntrada_Linha == "")
                                sArmazemEntrada_Linha = dtDCC["DCCARD"].ToString();
                        }

                        // Articles flagged NaoMovStk skip AlteraArmazem, so they keep whatever
                        // warehouse the line already has.
                        if (!(EtiApp.Tabelas.Artigos.Find(sArticle).NaoMovStk))
                        {
                            supplierOrder.AlteraArmazem(iLinha, sArmazemEntrada_Linha, false, ref bInStockDisponivel);
                        }
                    }
                    else
                    {
                        supplierOrder.Lines[iLinha].CodArmazem = "";
                        supplierOrder.Lines[iLinha].NaoMovimentaStk = true;
                    }
                    // The location comes from the salesman row only for warehouses that generate
                    // locations.
                    if (supplierOrder.Lines[iLinha].ArmGeraLocalizacoes)
                        supplierOrder.Lines[iLinha].Localizacao = drCurrentSalesman["USRLocalizacao"].ToString();

                    // lote atribui simplismente o numero de lote
                    if (dtDCTCurr != null)
                        supplierOrder.Lines[iLinha].Lote = dtDCTCurr["DCTLOT"].ToString();
                    else
                        supplierOrder.Lines[iLinha].Lote = "";
                    // Each imported line gets Formula "1".
                    supplierOrder.Lines[iLinha].Formula = "1";

                    // The stock movement class comes from DCLMTD only when CFGClassificaLinhas is
                    // "1".
                    if (MSSDatabase.cDatabase.pGetParValue("CFGClassificaLinhas") == "1")
                        supplierOrder.Lines[iLinha].CodClassMovStk = drDCL["DCLMTD"].ToString();
                    // With counters on, each counter value is written only when its configured
                    // field index is above 0. The index is parsed as a short.
                    if (MSSDatabase.cDatabase.pGetParValue("CFGContadoresFlag") == "1")
                    {
                        if (int.Parse(MSSDatabase.cDatabase.pGetParValue("CFGIdxCmpAdiContAct")) > 0)
                            supplierOrder.Lines[iLinha].set_CampoAdicional(short.Parse(MSSDatabase.cDatabase.pGetParValue("CFGIdxCmpAdiContAct")), dtDCC["DCCCTA"].ToString());
                        if (int.Parse(MSSDatabase.cDatabase.pGetParValue("CFGIdxCmpAdiUltCont")) > 0)
                            supplierOrder.Lines[iLinha].set_CampoAdicional(short.Parse(MSSDatabase.cDatabase.pGetParValue("CFGIdxCmpAdiUltCont")), dtDCC["DCCUCT"].ToString());
                    }
                    // The reservation line number mirrors the ERP line number.
                    supplierOrder.Lines[iLinha].NumLinhaReserva = iLinha;
                    supplierOrder.Lines[iLinha].DataEntrega = MSSDUtils.cConversions.sysMSSDateToDateTime(drDCL["DCLDTE"].ToString());
                    // Each DCL or DCT supplementary value is written only when both its index
                    // parameter and the value are non-empty. The DCT values come from fields 2, 3
                    // and 4 of DCTACL.
                    if (MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCLSU1") != "" && (drDCL["DCLSU1"].ToString()) != "")
                        supplierOrder.Lines[iLinha].set_CampoAdicional(short.Parse(MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCLSU1")), drDCL["DCLSU1"].ToString());
                    if (MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCLSU2") != "" && (drDCL["DCLSU2"].ToString()) != "")
                        supplierOrder.Lines[iLinha].set_CampoAdicional(short.Parse(MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCLSU2")), drDCL["DCLSU2"].ToString());
                    if (MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCLSU3") != "" && (drDCL["DCLSU3"].ToString()) != "")
                        supplierOrder.Lines[iLinha].set_CampoAdicional(short.Parse(MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCLSU3")), drDCL["DCLSU3"].ToString());
                    if (MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCTSU1") != "" && dtDCTCurr != null && MSSDUtils.cStrings.sysExtractString(dtDCTCurr["DCTACL"].ToString(), 2, MSSDUtils.cStrings.sMSSSEPACL) != "")
                        supplierOrder.Lines[iLinha].set_CampoAdicional(short.Parse(MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCTSU1")), MSSDUtils.cStrings.sysExtractString(dtDCTCurr["DCTACL"].ToString(), 2, MSSDUtils.cStrings.sMSSSEPACL));
                    if (MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCTSU2") != "" && dtDCTCurr != null && MSSDUtils.cStrings.sysExtractString(dtDCTCurr["DCTACL"].ToString(), 3, MSSDUtils.cStrings.sMSSSEPACL) != "")
                        supplierOrder.Lines[iLinha].set_CampoAdicional(short.Parse(MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCTSU2")), MSSDUtils.cStrings.sysExtractString(dtDCTCurr["DCTACL"].ToString(), 3, MSSDUtils.cStrings.sMSSSEPACL));
                    if (MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCTSU3") != "" && dtDCTCurr != null && MSSDUtils.cStrings.sysExtractString(dtDCTCurr["DCTACL"].ToString(), 4, MSSDUtils.cStrings.sMSSSEPACL) != "")
                        supplierOrder.Lines[iLinha].set_CampoAdicional(short.Parse(MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCTSU3")), MSSDUtils.cStrings.sysExtractString(dtDCTCurr["DCTACL"].ToString(), 4, MSSDUtils.cStrings.sMSSSEPACL));

                    // Campos de utilizador da linha
                    miCamposLinha = pPreencheCamposUtilizador(drDCL, "DCL", sLORREVEXProductVersion, out sMsg);
                    // A user field error on any line aborts the whole document. Lines already
                    // built are not saved.
                    if (sMsg != "")
                        throw new Exception("Erro Campos de Utilizador: " + sMsg);
                    // colocar os campos de utilizador no correspondente nas linhas
                    for (int v = 0; v < miCamposLinha.Count; v++)
                    {
                        // Each value goes to the line field whose index is sIndica, converted to
                        // an int and then to a short.
                        supplierOrder.Lines[iLinha].set_CampoAdicional((short)MSSDUtils.cConversions.sysStringToInt(miCamposLinha[v].sIndica), miCamposLinha[v].sValue);
                    }

                    // Campos de utilizador do Lote
                    if (dtDCTCurr != null)
                    {
                        // Lot user fields are written after the line's user fields, so where both
                        // use the same index the lot value wins.
                        miCamposLinha = pPreencheCamposUtilizador(dtDCTCurr, "DCT", sLORREVEXProductVersion, out sMsg);
                        if (sMsg != "")
                            throw new Exception("Erro Campos de Utilizador: " + sMsg);
                        // colocar os campos de utilizador no correspondente nas linhas
                        for (int v = 0; v < miCamposLinha.Count; v++)
                        {
                            supplierOrder.Lines[iLinha].set_CampoAdicional((short)MSSDUtils.cConversions.sysStringToInt(miCamposLinha[v].sIndica), miCamposLinha[v].sValue);
                        }

                    }



                    // The line total is computed only after all of the line's fields are set.
                    supplierOrder.CalculaTotal(iLinha, ref bRecalcComissoes);
                }
                // Order totals are recomputed over all lines before the header Total is compared.
                supplierOrder.CalculaTotais();
                double dDiferenca = 0;
                // Compares to DCCTDC to the cent, the gap rounded to 2 decimals. E.g. 100.00
                // expected against 99.97 gives 0.03, which is added as a positive line of 0.03.
                if (Math.Round(MSSDUtils.cConversions.sysStringToDouble(dtDCC["DCCTDC"].ToString()) - supplierOrderHeader.Total, 2) != 0)
                {
                    // The signed gap is expected total minus ERP total, so a positive value means
                    // the ERP total is short.
                    dDiferenca = Math.Round((MSSDUtils.cConversions.sysStringToDouble(dtDCC["DCCTDC"].ToString()) - supplierOrderHeader.Total), 2);

                    // An adjustment line is added only when CFGLinhaAcerto is "1" and the gap is
                    // within CFGLinhaAcertoMargem. With a margin of 0.05, a gap of -0.03 adds a
                    // line, while a gap of 0.10 throws with both totals.
                    if (MSSDatabase.cDatabase.pGetParValue("CFGLinhaAcerto") == "1" && Math.Abs(dDiferenca) <= MSSDUtils.cConversions.sysStringToDouble(MSSDatabase.cDatabase.pGetParValue("CFGLinhaAcertoMargem")))
                    {
                        iLinha++;
                        supplierOrder.AddLin(ref iLinha);
                        // The sign goes into the line type's third argument (1 or -1), so the unit
                        // price set below is always the absolute gap.
                        if (dDiferenca > 0)
                        {
                            supplierOrder.AlteraTipoLinha(iLinha, Eticadata.ERP.EtiEnums.TpLinha.Descricao, 1, false);
                        }
                        else
                        {
                            dDiferenca *= -1;
                            supplierOrder.AlteraTipoLinha(iLinha, Eticadata.ERP.EtiEnums.TpLinha.Descricao, -1, false);
                        }
                        supplierOrder.AlteraPrecoUnitario(iLinha, dDiferenca, ref bMargemValida);
                        // The new line and the order totals are recalculated so the saved total
                        // includes the adjustment.
                        supplierOrder.CalculaTotal(iLinha, ref bRecalcComissoes);
                        supplierOrder.CalculaTotais();
                    }
                    else
                        throw new Exception("Erro de validação do total do documento. Total LORREVEX = " + dtDCC["DCCTDC"].ToString() + ", total no Eticadata = " + supplierOrderHeader.Total);
                }

                // DCCANU "S" saves the order as cancelled.
                if (dtDCC["DCCANU"].ToString() == "S")
                    supplierOrder.AlteraStatusAnulado(true);

                // The message box handler is attached before validation and saving, and is removed
                // in finally whatever the outcome.
                EtiApp.Mensagens.MostraMsgBox += new Eticadata.ERP.Mensagens.MostraMsgBoxEventHandler(Mensagens_MostraMsgBox);

                // Validate(false) must pass before Update. An error code left after Update is
                // still treated as a failure.
                if (supplierOrder.Validate(false))
                {
                    EtiApp.Movimentos.MovEncomendasFor.Update(ref supplierOrder);
                    if (supplierOrder.EtiErrorCode != "")
                    {
                        sMsg = supplierOrder.EtiErrorCode + " - " + supplierOrder.EtiErrorDescription;
                        throw new Exception(sMsg);
                    }
                }
                else
                {
                    // A failed validation without an error code is reported as "Erro
                    // desconhecido".
                    if (supplierOrder.EtiErrorCode != "")
                    {
                        sMsg = supplierOrder.EtiErrorCode + " - " + supplierOrder.EtiErrorDescription;
                        throw new Exception(sMsg);
                    }
                    else
                    {
                        sMsg = "Erro desconhecido";
                        throw new Exception(sMsg);
                    }
                }

                // pRestartAPI runs only after a successful save. A message from it makes the call
                // return false even though the order was saved.
                pRestartAPI(out sMsg);
                if (sMsg != "")
                    throw new Exception(sMsg);

            }
            catch (Exception ex)
            {
                // Every exception from the try block ends here, so callers see failure only
                // through sMsg and the false return.
                sMsg = ex.Message;
            }
            finally
            {
                // The shared supplier and order fields are cleared so the next call starts from
                // fresh objects.
                if (EtiFornecedor != null)
                    EtiFornecedor = null;
                if (supplierOrder != null)
                    supplierOrder = null;
                EtiApp.Mensagens.MostraMsgBox -= new Eticadata.ERP.Mensagens.MostraMsgBoxEventHandler(Mensagens_MostraMsgBox);
            }
            // Success means no step left a message.
            return (sMsg == "");
        }

        #endregion
    }
}
