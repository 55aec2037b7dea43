/*
 * Builds one line of the purchase document held in the class-level EtiCompra from a source line
 * row (DCL columns), an optional lot row (DCT columns) and the header row (DCC columns). When
 * configured, it first registers the lot in the ERP. It then appends a line and sets its article,
 * quantity, price, discounts, warehouse, serial number, lot and additional fields, and
 * recalculates the line last. The caller's line counter advances by one through iLinha. The
 * article, stock and flag variables passed to the ERP calls are class-level fields shared with the
 * rest of the class.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using System.Globalization;
using MSSDUtils;
using MSSDatabase;
using SQLiteUtils;
using MSSDriver;
using Eticadata.ERP;

namespace ZalnoLin
{
    public partial class cEticadata19
    {
        /// <summary>
        /// When dtLote is given, its quantity and lot number are used instead of the line's own,
        /// and its extra and user fields are written as well. A user-field error throws after the
        /// line has already been appended and partly filled.
        /// </summary>
        private static void pAddLinhaCompra(DataRow dtDCC, DataRow dtLinha,
                                            DataRow dtLote, DataRow CurrentDocument, DataRow drCurrentSalesman,
                                            bool bDocEntregaGUIC, ref int iLinha, ref string sIdCabs, ref string sIdDocs, ref string sDocsRef, ref string sDocOrigem, ref bool bAddDescEncomenda, string sMSSProductVersion)
        {
            string sMsg = "";
            double fQtd;
            EtiEnums.TpProcuraArtigo TipoProcura = EtiEnums.TpProcuraArtigo.ByCode;
            string sArmazem = "";

            List<camposUtilizador> cmpUser = new List<camposUtilizador>();

            string sArtigo = dtLinha["DCLART"].ToString();
            // When the 15th separated field of DCLACL is "F", the article code is rebuilt as
            // field16 + "." + field20 + field18; for example "AB", "01" and "X" give "AB.01X".
            // Otherwise DCLART is used as is.
            if (cStrings.sysExtractString(dtLinha["DCLACL"].ToString(), 15, cStrings.sMSSSEPACL) == "F")
                sArtigo = cStrings.sysExtractString(dtLinha["DCLACL"].ToString(), 16, cStrings.sMSSSEPACL) + "." + cStrings.sysExtractString(dtLinha["DCLACL"].ToString(), 20, cStrings.sMSSSEPACL) + cStrings.sysExtractString(dtLinha["DCLACL"].ToString(), 18, cStrings.sMSSSEPACL);
            if (dtLote != null)
                fQtd = cConversions.sysStringToDouble(dtLote["DCTQTD"].ToString());
            else
                fQtd = cConversions.sysStringToDouble(dtLinha["DCLQTD"].ToString());

            // The lot is only written when CFGCriaLoteDoc is "1" and a lot row exists. Dates are
            // read in yyyyMMdd form and passed on as current-culture short date strings. Any parse
            // or save failure is swallowed, and the line is still added.
            if (cDatabase.pGetParValue("CFGCriaLoteDoc") == "1" && dtLote != null)
            {
                //criar os lotes se tiver sido criado na MSS e năo existir
                try
                {

                    string sDtFabric = (dtLote["DCTDTL"].ToString());
                    // An empty manufacture date falls back to the header date DCCDTA.
                    if (sDtFabric == "")
                        sDtFabric = dtDCC["DCCDTA"].ToString();

                    DateTime dtFabric = DateTime.ParseExact(sDtFabric, "yyyyMMdd", CultureInfo.InvariantCulture);
                    // Without an expiry date the lot is saved with a null expiry.
                    if (dtLote["DCTDVL"].ToString() == "")
                        EtiApp.Tabelas.Artigos.GravaLote(sArtigo, dtLote["DCTLOT"].ToString(), sArtigo + "-" + dtLote["DCTLOT"].ToString(),
                                   dtFabric.ToShortDateString(), null, "", "", "", "", "");
                    else
                    {
                        DateTime dtValidade = DateTime.ParseExact(dtLote["DCTDVL"].ToString(), "yyyyMMdd", CultureInfo.InvariantCulture);
                        EtiApp.Tabelas.Artigos.GravaLote(sArtigo, dtLote["DCTLOT"].ToString(), sArtigo + "-" + dtLote["DCTLOT"].ToString(),
                                   dtFabric.ToShortDateString(), dtValidade.ToShortDateString(), "", "", "", "", "");
                    }
                }
                catch
                { }
            }

            // The counter is advanced before AddLin and passed by reference, so the resulting
            // index is the one every following call addresses and the one the caller keeps for its
            // next line.
            iLinha = iLinha + 1;
            EtiCompra.AddLin(ref iLinha);

            // sArtigo is passed by reference, so a code changed by the lookup is the one later
            // checked for NaoMovStk.
            EtiCompra.AlteraArtigo(iLinha, ref sArtigo, ref bAfectaOutrasLinhas, ref bAssociacoesFixas, ref bAssociacoesLivres, ref TipoProcura, bVerificaStock, ref bStockDisponivel);          //editar
            EtiCompra.Lines[iLinha].TipoLinha = EtiEnums.TpLinha.Artigo;
            EtiCompra.AlteraQuantidade(iLinha, fQtd, ref bAfectaOutrasLinhas, bVerificaStock, ref bInStockDisponivel);
            EtiCompra.AlteraPrecoUnitario(iLinha, cConversions.sysStringToDouble(dtLinha["DCLPRU"].ToString()));
            EtiCompra.Lines[iLinha].DescArtigo = dtLinha["DCLDSA"].ToString();
            // Discount slots 1 to 3 take DCLTDC, DCLTD2 and DCLTD3 in that order.
            EtiCompra.AlteraDesconto(1, iLinha, cConversions.sysStringToDouble(dtLinha["DCLTDC"].ToString()));
            EtiCompra.AlteraDesconto(2, iLinha, cConversions.sysStringToDouble(dtLinha["DCLTD2"].ToString()));
            EtiCompra.AlteraDesconto(3, iLinha, cConversions.sysStringToDouble(dtLinha["DCLTD3"].ToString()));
            double fVLD1 = cConversions.sysStringToDouble(dtLinha["DCLVD1"].ToString());
            // A value discount is applied when the source gives a positive value. It is also
            // applied when the source gives zero while the line already carries a unit value
            // discount, so that the zero is written over it; for example an existing 2.5 with
            // DCLVD1 of 0 sends 0. Negative values are never applied.
            if (fVLD1 > 0 || (EtiCompra.Lines[iLinha].DescontoValorUnit > 0 && fVLD1 == 0))
            {
                if (cDatabase.pGetParValue("CFGDesc1ValUnit") == "1")         //o valor lido é unitário e năo total da linha
                    EtiCompra.AlteraDesconto(5, iLinha, fVLD1);
                else
                    EtiCompra.AlteraDesconto(4, iLinha, fVLD1);
            }
            // DCLSTM "0" marks a line without stock movement: the warehouse is cleared and the
            // line flagged NaoMovimentaStk. Any other value picks a warehouse.
            if (dtLinha["DCLSTM"].ToString() != "0")
            {
                if (CurrentDocument["DOCArmazem"].ToString() == "1")       //no caso do documento ter raiz no Armazém o armazém do movimento é o do utilizador
                    sArmazem = cStrings.sysExtractString(drCurrentSalesman["USRACL"].ToString(), 4, cStrings.sMSSSEPACL);
                else
                {
                    sArmazem = dtDCC["DCCARO"].ToString();             //origem se năo existir é o destino
                    if (sArmazem == "")
                        sArmazem = dtDCC["DCCARD"].ToString();
                }
                // The warehouse is only set when the article itself moves stock.
                if (!EtiApp.Tabelas.Artigos.Find(sArtigo).NaoMovStk)
                    EtiCompra.AlteraArmazem(iLinha, sArmazem, false, ref bInStockDisponivel);
            }
            else
            {
                EtiCompra.Lines[iLinha].CodArmazem = "";
                EtiCompra.Lines[iLinha].NaoMovimentaStk = true;
            }
            // A lot row with a serial number gets exactly one serial slot, filled at position 1.
            if (dtLote != null && dtLote["DCTNSR"].ToString() != "")
            {
                EtiCompra.SetCountLinNumSerie(iLinha, 1);
                EtiCompra.Lines[iLinha].set_NumSerie1(1, dtLote["DCTNSR"].ToString());
            }

            if (dtLinha["DCLOTP"].ToString() != "")
            {
                DataRow drDocCab = cDriver.pGetDocumentByMSSCode(dtLinha["DCLOTP"].ToString(), out sMsg);
                if (drDocCab == null)
                    drDocCab = cDriver.pGetDocumentByERPCode(dtLinha["DCLOTP"].ToString(), out sMsg);
            }
            // The user's location is only set when the line's warehouse generates locations.
            if (EtiCompra.Lines[iLinha].ArmGeraLocalizacoes)
            {
                EtiCompra.Lines[iLinha].Localizacao = drCurrentSalesman["USRLocalizacao"].ToString();
            }
            if (dtLote != null)
                EtiCompra.Lines[iLinha].Lote = dtLote["DCTLOT"].ToString();
            else
                EtiCompra.Lines[iLinha].Lote = "";
            EtiCompra.Lines[iLinha].Formula = "1";          //colocar sempre a 1

            if (cDatabase.pGetParValue("CFGClassificaLinhas") == "1")
                EtiCompra.Lines[iLinha].CodClassMovStk = dtLinha["DCLMTD"].ToString();

            // With counters enabled, these parameters hold additional-field indexes parsed with
            // int.Parse, so an empty or non-numeric value throws. An index of zero or less skips
            // that field.
            if (cDatabase.pGetParValue("CFGContadoresFlag") == "1")
            {
                if (int.Parse(cDatabase.pGetParValue("CFGIdxCmpAdiContAct")) > 0)
                    EtiCompra.Lines[iLinha].set_CampoAdicional(short.Parse(cDatabase.pGetParValue("CFGIdxCmpAdiContAct")), dtDCC["DCCCTA"].ToString());
                if (int.Parse(cDatabase.pGetParValue("CFGIdxCmpAdiUltCont")) > 0)
                    EtiCompra.Lines[iLinha].set_CampoAdicional(short.Parse(cDatabase.pGetParValue("CFGIdxCmpAdiUltCont")), dtDCC["DCCUCT"].ToString());
            }

            // Each CFGCmpAdi parameter holds the additional-field index for one source column. The
            // field is written only when both the index and the value are non-empty, and
            // short.Parse throws on a non-numeric index.
            if (cDatabase.pGetParValue("CFGCmpAdiDCLSU1") != "" && dtLinha["DCLSU1"].ToString() != "")
                EtiCompra.Lines[iLinha].set_CampoAdicional(short.Parse(cDatabase.pGetParValue("CFGCmpAdiDCLSU1")), dtLinha["DCLSU1"].ToString());
            if (cDatabase.pGetParValue("CFGCmpAdiDCLSU2") != "" && dtLinha["DCLSU2"].ToString() != "")
                EtiCompra.Lines[iLinha].set_CampoAdicional(short.Parse(cDatabase.pGetParValue("CFGCmpAdiDCLSU2")), dtLinha["DCLSU2"].ToString());
            if (cDatabase.pGetParValue("CFGCmpAdiDCLSU3") != "" && dtLinha["DCLSU3"].ToString() != "")
                EtiCompra.Lines[iLinha].set_CampoAdicional(short.Parse(cDatabase.pGetParValue("CFGCmpAdiDCLSU3")), dtLinha["DCLSU3"].ToString());

            // Lot extras come from fields 2, 3 and 4 of DCTACL.
            if (cDatabase.pGetParValue("CFGCmpAdiDCTSU1") != "" && dtLote != null && cStrings.sysExtractString(dtLote["DCTACL"].ToString(), 2, cStrings.sMSSSEPACL) != "")
                EtiCompra.Lines[iLinha].set_CampoAdicional(short.Parse(cDatabase.pGetParValue("CFGCmpAdiDCTSU1")), cStrings.sysExtractString(dtLote["DCTACL"].ToString(), 2, cStrings.sMSSSEPACL));
            if (cDatabase.pGetParValue("CFGCmpAdiDCTSU2") != "" && dtLote != null && cStrings.sysExtractString(dtLote["DCTACL"].ToString(), 3, cStrings.sMSSSEPACL) != "")
                EtiCompra.Lines[iLinha].set_CampoAdicional(short.Parse(cDatabase.pGetParValue("CFGCmpAdiDCTSU2")), cStrings.sysExtractString(dtLote["DCTACL"].ToString(), 3, cStrings.sMSSSEPACL));
            if (cDatabase.pGetParValue("CFGCmpAdiDCTSU3") != "" && dtLote != null && cStrings.sysExtractString(dtLote["DCTACL"].ToString(), 4, cStrings.sMSSSEPACL) != "")
                EtiCompra.Lines[iLinha].set_CampoAdicional(short.Parse(cDatabase.pGetParValue("CFGCmpAdiDCTSU3")), cStrings.sysExtractString(dtLote["DCTACL"].ToString(), 4, cStrings.sMSSSEPACL));

            // The user-field loader reports errors through sMsg. A non-empty sMsg aborts the line
            // with an exception, after its other fields have already been set.
            cmpUser = pPreencheCamposUtilizador(dtLinha, "DCL", sMSSProductVersion, out sMsg);
            if (sMsg != "")
                throw new Exception("Erro Campos de Utilizador: " + sMsg);
            // Each user field's sIndica is converted to an additional-field index. A later write
            // to the same index replaces the earlier one, so lot user fields applied below take
            // precedence over line ones and over the fixed mappings above.
            for (int i = 0; i < cmpUser.Count; i++)
                EtiCompra.Lines[iLinha].set_CampoAdicional((short)cConversions.sysStringToInt(cmpUser[i].sIndica), cmpUser[i].sValue);

            if (dtLote != null)
            {
                cmpUser = pPreencheCamposUtilizador(dtLote, "DCT", sMSSProductVersion, out sMsg);
                if (sMsg != "")
                    throw new Exception("Erro Campos de Utilizador: " + sMsg);
                for (int i = 0; i < cmpUser.Count; i++)
                    EtiCompra.Lines[iLinha].set_CampoAdicional((short)cConversions.sysStringToInt(cmpUser[i].sIndica), cmpUser[i].sValue);

            }

            // Totals are recalculated last so they reflect the quantity, price and discounts set
            // above.
            EtiCompra.CalculaTotal(iLinha);
        }


    }
}
