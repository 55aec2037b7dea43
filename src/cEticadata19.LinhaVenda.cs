/*
 * Builds one line of the shared ERP sale `EtiVenda` from a source line row (`dtLinha`), an
 * optional lot row (`dtLote`), the document header row (`dtDCC`), the document configuration row
 * and the salesman row. It works through a series of driver parameters read with `pGetParValue` in
 * this order: lot creation, item and quantity resolution, measure formulas, offers, VAT, price,
 * discounts, warehouse, serials, cost, origin-document links, extra fields, eco-values, kits, fuel
 * references and associated lines. State shared with the rest of the partial class includes
 * `EtiVenda`, `Order`, `EtiVendaOrigem`, `sRefComb` and the ERP flag fields passed by ref.
 * Failures are not thrown to the caller but returned as text in `sMsg`, so the caller must check
 * it after every call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using Eticadata.ERP;

namespace ZalnoLin
{
	public partial class cEticadata19
	{
		/// <summary>
		/// Adds exactly one ERP line through `AddLin` and fills it, plus any lines placed after it.
		/// On return `iLinha` holds the index of the last line touched, so the next call appends
		/// after it. `sIdCabs`, `sIdDocs`, `sDocsRef` and `sDocOrigem` are only appended to or
		/// overwritten here, never reset. `bAddDescEncomenda` is only ever set to true.
		/// </summary>
		private static void pAddLinha(DataRow dtDCC, DataRow dtLinha, DataRow dtLote, DataRow CurrentDocument, DataRow drCurrentSalesman, Boolean bDocEntregaGUIC, ref int iLinha, ref string sIdCabs, ref string sIdDocs, ref string sDocsRef, ref string sDocOrigem, ref Boolean bAddDescEncomenda, string sMSSProductVersion, out string sMsg)
		{
			sMsg = "";
			string sDocODoc;
			string sRefDocs = "<Venda  strabrevtpdoc=\"{0}\" intnumero=\"{1}\" strcodseccao=\"{2}\" strcodexercicio=\"{3}\" />";
			EtiEnums.TpProcuraArtigo sTpProcuraArtigo = EtiEnums.TpProcuraArtigo.Encontrou;
			List<camposUtilizador> arrCamposUser = new List<camposUtilizador>();

			try
			{
				// By default the item code is `DCLART`. When field 15 of `DCLACL` (split on
				// `sMSSSEPACL`) is "F", the code is rebuilt as field16 + "." + field20 + field18.
				// For example, "AB", "12" and "X" give "AB.12X".
				string sArtigo = dtLinha["DCLART"].ToString();
				if (MSSDUtils.cStrings.sysExtractString(dtLinha["DCLACL"].ToString(), 15, MSSDUtils.cStrings.sMSSSEPACL) == "F")
				{
					sArtigo = MSSDUtils.cStrings.sysExtractString(dtLinha["DCLACL"].ToString(), 16, MSSDUtils.cStrings.sMSSSEPACL) + "." + MSSDUtils.cStrings.sysExtractString(dtLinha["DCLACL"].ToString(), 20, MSSDUtils.cStrings.sMSSSEPACL) + MSSDUtils.cStrings.sysExtractString(dtLinha["DCLACL"].ToString(), 18, MSSDUtils.cStrings.sMSSSEPACL);
				}
				
				double dQuantidade;
				if (dtLote != null)
				{
					dQuantidade = MSSDUtils.cConversions.sysStringToDouble(dtLote["DCTQTD"].ToString());
				}
				else
				{
					dQuantidade = MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLQTD"].ToString());
				}

				#region LOT
				// Lots are only registered in the ERP when `CFGCriaLoteDoc` is "1" and a lot row
				// was supplied.
				if (MSSDatabase.cDatabase.pGetParValue("CFGCriaLoteDoc") == "1" && dtLote != null)
				{
					try
					{
						string sDataLote = dtLote["DCTDTL"].ToString();
						// A lot without its own date falls back to the header date `DCCDTA`.
						// Either value must be exactly yyyyMMdd, otherwise `ParseExact` throws and
						// the whole line ends in `sMsg`.
						if (sDataLote == "")
						{
							sDataLote = dtDCC["DCCDTA"].ToString();
						}

						DateTime dPrd = DateTime.ParseExact(sDataLote, "yyyyMMdd", CultureInfo.InvariantCulture);
						// Without an expiry date `DCTDVL` the expiry is passed as null. Dates go
						// to `GravaLote` as `ToShortDateString`, so their text follows the current
						// culture. The lot description is item + "-" + lot, for example "A1-L7".
						if (dtLote["DCTDVL"].ToString() == "")
						{
							EtiApp.Tabelas.Artigos.GravaLote(sArtigo, dtLote["DCTLOT"].ToString(), sArtigo + "-" + dtLote["DCTLOT"].ToString(), dPrd.ToShortDateString(), null, "", "", "", "", "");
						}
						else
						{
							DateTime dPv = DateTime.ParseExact(dtLote["DCTDVL"].ToString(), "yyyyMMdd", CultureInfo.InvariantCulture);
							EtiApp.Tabelas.Artigos.GravaLote(sArtigo, dtLote["DCTLOT"].ToString(), sArtigo + "-" + dtLote["DCTLOT"].ToString(), dPrd.ToShortDateString(), dPv.ToShortDateString(), "", "", "", "", "");
						}
					}
					catch (Exception ex)
					{
						// Only the message is kept. The outer catch turns it into `sMsg`.
						throw (new Exception(ex.Message));
					}
				}
				#endregion LOT

				string sArmazem = "";
				int iUN = 0;
				int iEncomAssoc = 1;
				int iLinVenda = 1;
				// The caller's `iLinha` is the last existing line, so it is advanced before
				// `AddLin`, which also takes it by ref.
				iLinha = iLinha + 1;
				EtiVenda.AddLin(ref iLinha);
				int iTipoComposicao = EtiApp.Tabelas.Artigos.Find(sArtigo).TipoComposicao;
				int iLinOrig = 0;

				EtiVenda.AlteraArtigo(iLinha, ref sArtigo, ref bAfectaOutrasLinhas, ref bAssociacoesFixas, ref bAssociacoesLivres, ref sTpProcuraArtigo, bVerificaStock, ref bStockDisponivel, ref bFamPararPreco, ref bFamPararQtd);

                //Linhas de segmento
                EtiVenda.Lines[iLinha].TipoLinha = EtiEnums.TpLinha.tpLinSegmento;

                //Calculos de medidas
                string sArtigoFMedida = "";
				double dMed1 = 0, dMed2 = 0, dMed3 = 0;
				int iUnF = EtiApp.Tabelas.Unidades.Find(dtLinha["DCLUN2"].ToString()).Medidas;

				if (iUnF > 0)
				{
					Boolean bDefBD = false;

					#region VAR A
					// Each of the `CFGFieldQtdVar` parameters either names a column of `dtLinha`,
					// which is read, or, if no such column exists, its own text is parsed as a
					// constant. For example, "DCLCMP" reads that column, while "2.5" yields 2.5.
					sArtigoFMedida = MSSDatabase.cDatabase.pGetParValue("CFGFieldQtdVarA");
					if (sArtigoFMedida != "")
					{
						if (dtLinha.Table.Columns.IndexOf(sArtigoFMedida) >= 0)
						{
							dMed1 = MSSDUtils.cConversions.sysStringToDouble(dtLinha[sArtigoFMedida].ToString());
						}
						else
						{
							dMed1 = MSSDUtils.cConversions.sysStringToDouble(sArtigoFMedida);
						}

						// Any configured VarA/VarB/VarC parameter sets `bDefBD`, which skips the
						// default association below even if the other measures stay 0.
						bDefBD = true;
					}
					#endregion VAR A

					#region VAR B
					sArtigoFMedida = MSSDatabase.cDatabase.pGetParValue("CFGFieldQtdVarB");
					if (sArtigoFMedida != "")
					{
						if (dtLinha.Table.Columns.IndexOf(sArtigoFMedida) >= 0)
						{
							dMed2 = MSSDUtils.cConversions.sysStringToDouble(dtLinha[sArtigoFMedida].ToString());
						}
						else
						{
							dMed2 = MSSDUtils.cConversions.sysStringToDouble(sArtigoFMedida);
						}

						bDefBD = true;
					}
					#endregion VAR B

					#region VAR C
					sArtigoFMedida = MSSDatabase.cDatabase.pGetParValue("CFGFieldQtdVarC");
					if (sArtigoFMedida != "")
					{
						if (dtLinha.Table.Columns.IndexOf(sArtigoFMedida) >= 0)
						{
							dMed3 = MSSDUtils.cConversions.sysStringToDouble(dtLinha[sArtigoFMedida].ToString());
						}
						else
						{
							dMed3 = MSSDUtils.cConversions.sysStringToDouble(sArtigoFMedida);
						}

						bDefBD = true;
					}
					#endregion VAR C

					#region QUANTIDADE
					// Replaces the quantity in the same column-or-constant way. It does not set
					// `bDefBD`, so the default association can still multiply this value.
					sArtigoFMedida = MSSDatabase.cDatabase.pGetParValue("CFGFieldQuantidade");
					if (sArtigoFMedida != "")
					{
						if (dtLinha.Table.Columns.IndexOf(sArtigoFMedida) >= 0)
						{
							dQuantidade = MSSDUtils.cConversions.sysStringToDouble(dtLinha[sArtigoFMedida].ToString());
						}
						else
						{
							dQuantidade = MSSDUtils.cConversions.sysStringToDouble(sArtigoFMedida);
						}
					}
					#endregion QUANTIDADE

					#region Associação por defeito
					// Default association chosen by `DCLTCL`: "A" multiplies quantity by two
					// measures, "V" by three, "P" by weight; any other value is error 3. For
					// example, with "A", VarAArea=2 and VarBArea=3, quantity 2 × `DCLCMP` 1.5 ×
					// `DCLLGR` 0.8 gives 2.4.
					if (bDefBD == false)
					{
						int iError = 0;

						if (dtLinha["DCLTCL"].ToString() == "A")
						{
							switch (MSSDUtils.cConversions.sysStringToInt(MSSDatabase.cDatabase.pGetParValue("CFGPRICodVarAArea")))
							{
								case 2:	// Comprimento
									dMed1 = MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLCMP"].ToString());
									break;
								case 3:	// Largura
									dMed1 = MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLLGR"].ToString());
									break;
								default:
									iError = 1;
									break;
							}

							switch (MSSDUtils.cConversions.sysStringToInt(MSSDatabase.cDatabase.pGetParValue("CFGPRICodVarBArea")))
							{
								case 2:	// Comprimento
									dMed2 = MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLCMP"].ToString());
									break;
								case 3:	// Largura
									dMed2 = MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLLGR"].ToString());
									break;
								default:
									iError = 1;
									break;
							}

							// The quantity changes only when both area measures resolved.
							if (iError != 1)
							{
								dQuantidade = dQuantidade * dMed1 * dMed2;
							}
						}
						else if (dtLinha["DCLTCL"].ToString() == "V")
						{
							switch (MSSDUtils.cConversions.sysStringToInt(MSSDatabase.cDatabase.pGetParValue("CFGPRICodVarAArea")))
							{
								case 2:	// Comprimento
									dMed1 = MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLCMP"].ToString());
									break;
								case 3:	// Largura
									dMed1 = MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLLGR"].ToString());
									break;
								case 4:	// Altura
									dMed1 = MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLALT"].ToString());
									break;
								default:
									iError = 2;
									break;
							}

							switch (MSSDUtils.cConversions.sysStringToInt(MSSDatabase.cDatabase.pGetParValue("CFGPRICodVarBArea")))
							{
								case 2:	// Comprimento
									dMed2 = MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLCMP"].ToString());
									break;
								case 3:	// Largura
									dMed2 = MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLLGR"].ToString());
									break;
								case 4:	// Altura
									dMed2 = MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLALT"].ToString());
									break;
								default:
									iError = 2;
									break;
							}

							switch (MSSDUtils.cConversions.sysStringToInt(MSSDatabase.cDatabase.pGetParValue("CFGPRICodVarCVolume")))
							{
								case 2:	// Comprimento
									dMed3 = MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLCMP"].ToString());
									break;
								case 3:	// Largura
									dMed3 = MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLLGR"].ToString());
									break;
								case 4:	// Altura
									dMed3 = MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLALT"].ToString());
									break;
								default:
									iError = 2;
									break;
							}

							if (iError != 2)
							{
								dQuantidade = dQuantidade * dMed1 * dMed2 * dMed3;
							}
						}
						else if (dtLinha["DCLTCL"].ToString() == "P")
						{
							// Weight only accepts parameter value 2, read from `DCLPES`. Anything
							// else is error 4.
							if (MSSDUtils.cConversions.sysStringToInt(MSSDatabase.cDatabase.pGetParValue("CFGPRICodVarAPESO")) == 2) // Peso
							{
								dMed1 = MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLPES"].ToString());
							}
							else
							{
								iError = 4;
							}

							if (iError != 4)
							{
								dQuantidade = dQuantidade * dMed1;
							}
						}
						else
						{
							iError = 3;
						}

						// `iError` 0 falls through with no exception. Measures already read are
						// discarded along with the line when an error throws.
						switch (iError)
						{
							case 1:
								throw (new Exception("Artigo de fórmula. Configuração incorreta no driver para fórmulas de área!"));

							case 2:
								throw (new Exception("Artigo de fórmula. Configuração incorreta no driver para fórmulas de volume!"));

							case 3:
								throw (new Exception("Artigo de fórmula. Fórmula não foi configurada no driver!"));

							case 4:
								throw (new Exception("Artigo de fórmula. Configuração incorreta no driver para fórmulas de peso!"));
						}
					}
					#endregion
				}

				//********* Faz contagem de Ofertas **********
				double dQtdAtribuir = dQuantidade;
				// `int.Parse` throws on a non-numeric parameter. When the parameter is empty or
				// "1", offer lines are charged like normal lines.
				if (MSSDatabase.cDatabase.pGetParValue("CFGNaoIntegraOfertaEmOfertas") != "" && int.Parse(MSSDatabase.cDatabase.pGetParValue("CFGNaoIntegraOfertaEmOfertas")) != 1)
				{
					//Linhas de oferta 
					if (dtLinha["DCLTPL"].ToString() == "B" || dtLinha["DCLTPL"].ToString() == "O")
					{
						EtiVenda.Lines[iLinha].QtdOferta = dQuantidade;
						dQtdAtribuir -= dQuantidade;
					}
				}

				//--- Medidas ---
				if (dMed1 > 0)
				{
					// Only positive measures are written, so a measure left at 0 keeps the ERP's
					// value.
					EtiVenda.Lines[iLinha].Medida1 = dMed1;
				}

				if (dMed2 > 0)
				{
					EtiVenda.Lines[iLinha].Medida2 = dMed2;
				}

				if (dMed3 > 0)
				{
					EtiVenda.Lines[iLinha].Medida3 = dMed3;
				}

				if (dMed1 + dMed2 + dMed3 > 0)
				{
					EtiVenda.Lines[iLinha].MedidaQtd = MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLQT2"].ToString());

					EtiVenda.Lines[iLinha].Formula = EtiApp.Tabelas.Unidades.Find(dtLinha["DCLUN2"].ToString()).Formula;
				}

				//--- lote de retorno ---
				if (dtLote != null)
				{
					// The lot is written before quantity and warehouse are set on the line.
					EtiVenda.Lines[iLinha].Lote = dtLote["DCTLOT"].ToString();
				}

				//-- iva isento na entidade
				if (EtiCliente.IsentoIVA)
				{
					//Aplica outro iva ao cliente
					EtiVenda.AlteraTaxaIVA(iLinha, int.Parse(MSSDatabase.cDatabase.pGetParValue("CFGDefaultCodIVACli")));
				}
				else
				{
					// The line's own VAT code is used unless the client is VAT-exempt. `int.Parse`
					// throws on an empty or non-numeric code.
					EtiVenda.AlteraTaxaIVA(iLinha, int.Parse(dtLinha["DCLIVA"].ToString()));
				}
				// Applied after the VAT code. It uses `dQtdAtribuir`, which is 0 for offer lines
				// counted above.
				EtiVenda.AlteraQuantidade(iLinha, dQtdAtribuir, ref bAfectaOutrasLinhas, bVerificaStock, ref bInStockDisponivel);

                //-- Valor atribuido do movimento
                if (EtiVenda.Lines[iLinha].PrecoUnitario != MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLPRU"].ToString()))
				{
					// An equal price leaves the price the ERP computed untouched. Otherwise
					// `DCLPRU` replaces it.
					EtiVenda.AlteraPrecoUnitario(iLinha, MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLPRU"].ToString()), ref bMargemValida);
				}

				//-- Descrição do artigo 
				EtiVenda.Lines[iLinha].DescArtigo = dtLinha["DCLDSA"].ToString();

				EtiVenda.AlteraDesconto(1, iLinha, MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLTDC"].ToString()));
				EtiVenda.AlteraDesconto(2, iLinha, MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLTD2"].ToString()));
				EtiVenda.AlteraDesconto(3, iLinha, MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLTD3"].ToString()));

                //-- Se o desconto for maior que zero
                //-- ou o desconto em valor unitário for maior que zero e o valor do desconto for zero.
                double dDesconto1 = MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLVD1"].ToString());
				// Applies `DCLVD1` when it is positive. When it is 0 but the line already carries
				// a unit-value discount, applying it resets that discount to 0. `CFGDesc1ValUnit`
				// "1" selects slot 5, otherwise slot 4.
				if (dDesconto1 > 0 || (EtiVenda.Lines[iLinha].DescontoValorUnit > 0 && dDesconto1 == 0))
				{
					if (MSSDatabase.cDatabase.pGetParValue("CFGDesc1ValUnit") == "1")
					{
						EtiVenda.AlteraDesconto(5, iLinha, dDesconto1);
					}
					else
					{
						EtiVenda.AlteraDesconto(4, iLinha, dDesconto1);
						
					}
				}

				//-- Me Param - Não Stock
				if (dtLinha["DCLSTM"].ToString() != "0")
				{
					// When `DOCArmazem` is "1", the warehouse is field 4 of the salesman's
					// `USRACL`.
					if (CurrentDocument["DOCArmazem"].ToString() == "1")
					{
						///*- Armazém inicio*/ 
						sArmazem = MSSDUtils.cStrings.sysExtractString(drCurrentSalesman["USRACL"].ToString(), 4, MSSDUtils.cStrings.sMSSSEPACL);
					}
					else
					{
						TipoDocumento tDocErp = EtiApp.Tabelas.TiposDocumentos.Find(CurrentDocument["DOCERP"].ToString());
						// An ERP doc type with `DispVendas` and `Tipos` 2 requires the destination
						// warehouse `DCCARD`. Other types take `DCCARO` and fall back to `DCCARD`.
						if (!(tDocErp == null) && tDocErp.DispVendas && tDocErp.Tipos == 2)
						{
							sArmazem = dtDCC["DCCARD"].ToString();
							if (sArmazem == "")
							{
								throw (new Exception("Documento do tipo transferência. O campo DCCARD deve estar preenchido e diferente do campo DCCARO"));
							}
						}
						else
						{
							sArmazem = dtDCC["DCCARO"].ToString();
							if (sArmazem == "")
							{
								sArmazem = dtDCC["DCCARD"].ToString();
							}
						}
					}

					//-- Se continua no branco, Armazem do Utilizador
					if (sArmazem == "")
					{
						// Last resort for any branch that left the warehouse empty.
						sArmazem = MSSDUtils.cStrings.sysExtractString(drCurrentSalesman["USRACL"].ToString(), 4, MSSDUtils.cStrings.sMSSSEPACL);
					}

                    // Items flagged `NaoMovStk` keep whatever warehouse the ERP set.
                    if (!EtiApp.Tabelas.Artigos.Find(sArtigo).NaoMovStk)
                    {
                        EtiVenda.AlteraArmazem(iLinha, sArmazem, false, ref bInStockDisponivel);
                    }
                }
				else
				{
					EtiVenda.Lines[iLinha].CodArmazem = "";
					EtiVenda.Lines[iLinha].NaoMovimentaStk = true;
				}
				

                //-- Lotes e n Series
                if (dtLote != null && dtLote["DCTNSR"].ToString() != "")
				{
					// Only one serial number per line is supported: the count is set to 1 and
					// serial 1 is filled from the lot's `DCTNSR`.
					EtiVenda.SetCountLinNumSerie(iLinha, 1);
					EtiVenda.Lines[iLinha].set_NumSerie1(1, dtLote["DCTNSR"].ToString());
				}
				// Uses the untouched `dQuantidade`, not `dQtdAtribuir`, so offer lines are still
				// costed. The last argument is true only for kits.
				EtiVenda.Lines[iLinha].CustoUnitario = EtiVenda.MovDoc.GetCustoUnit(iLinha, sArtigo, dQuantidade, iTipoComposicao == 1);
                //-- Documentos de origem (NCs / NDs) e GUIAs de consignação regularizadas

                string exercicio = MSSDUtils.cStrings.sysExtractString(MSSDatabase.cDatabase.pGetParValue("CFGExercicio"), 1, MSSDUtils.cStrings.sMSSSEP2);
                // Fields 1 and 3 of `CFGExercicio` (split on `sMSSSEP2`) act as prefix and suffix
                // of the origin exercise code. With prefix "EX" and suffix "S", a `DCLOEX` of "07"
                // becomes "EX07S", while "EX07S" is kept as is.
                string sCodEx = MSSDUtils.cStrings.sysExtractString(MSSDatabase.cDatabase.pGetParValue("CFGExercicio"), 3, MSSDUtils.cStrings.sMSSSEP2);
                string sCodExercicio = "";

                //testa se ja tem o exercicio concatenado
                if (dtLinha["DCLOEX"].ToString() != "")
                {
                    string sNomeDoc = "";
                    if ((dtLinha["DCLOEX"].ToString().ToUpper().IndexOf(exercicio.ToUpper()) > -1) && exercicio.Trim() != "")
                    {
                        sNomeDoc = dtLinha["DCLOEX"].ToString();
                    }
                    else if (exercicio.Trim() != "")
                    {
                        sNomeDoc = exercicio + dtLinha["DCLOEX"].ToString();
                    }
                    else
                    {
                        sNomeDoc = dtLinha["DCLOEX"].ToString();
                    }
                    //*-- Concatena com a variável do exercicio
                    if ((dtLinha["DCLOEX"].ToString().IndexOf(sCodEx) == -1) && sCodEx.Trim() != "")
                    {
                        sNomeDoc = sNomeDoc + sCodEx;
                    }
                    sCodExercicio = sNomeDoc;

                }


                // The origin document code is tried first as an MSS code, then as an ERP code. If
                // neither matches, the raw `DCLOTP` is used as the ERP abbreviation.
                if (dtLinha["DCLOTP"].ToString() != "")
				{
					DataRow tDoc = MSSDriver.cDriver.pGetDocumentByMSSCode(dtLinha["DCLOTP"].ToString(), out sMsg);
					if (tDoc == null)
					{
						tDoc = MSSDriver.cDriver.pGetDocumentByERPCode(dtLinha["DCLOTP"].ToString(), out sMsg);
					}
					if (tDoc != null)
					{
						sDocODoc = tDoc["DOCERP"].ToString();
					}
					else
					{
						sDocODoc = dtLinha["DCLOTP"].ToString();
					}
					if (tDoc != null)
					{
						// Category "2" origins are looked up as client orders by abbreviation,
						// exercise, number `DCLOND` and section `DCLOSR`. `bAddDescEncomenda` is
						// set even when the order is not found.
						if (tDoc["DOCCateg"].ToString() == "2")
						{
							bAddDescEncomenda = true;
							Order = EtiApp.Movimentos.MovEncomendasCli.Find(sDocODoc, sCodExercicio, int.Parse(dtLinha["DCLOND"].ToString()), dtLinha["DCLOSR"].ToString());
							if (Order != null)
							{
								// An order returned with an empty `DocDescricao` is treated as
								// nonexistent and aborts the line.
								if (Order.DocDescricao == "")
								{
									throw (new Exception("Documento regularizado com código " + sDocODoc + " não existe no ERP"));
								}
								// Scans order lines from 1 while they exist, for the one whose
								// `NumLinhaReserva` equals `DCLOLN`. If none matches, `iLinOrig`
								// stays 0.
								for (iLinVenda = 1; Order.ExisteLinha(iLinVenda); iLinVenda++)
								{
									if (Order.Lines[iLinVenda].NumLinhaReserva == int.Parse(dtLinha["DCLOLN"].ToString()))
									{
										iLinOrig = Order.Lines[iLinVenda].NumLinhaReserva;
										break;
									}
								}
								EtiVenda.SetCountLinEncomIntegr(ref iLinha, ref iEncomAssoc);
								EtiVenda.Lines[iLinha].EncomIntegr(iEncomAssoc).NumLinha = iLinha;
								EtiVenda.Lines[iLinha].EncomIntegr(iEncomAssoc).NumLinhaIntegr = 1;
								EtiVenda.Lines[iLinha].EncomIntegr(iEncomAssoc).EncomCodSeccao = dtLinha["DCLOSR"].ToString();
								EtiVenda.Lines[iLinha].EncomIntegr(iEncomAssoc).EncomAbrevTpDoc = sDocODoc;
								EtiVenda.Lines[iLinha].EncomIntegr(iEncomAssoc).EncomCodExercicio = sCodExercicio;
								EtiVenda.Lines[iLinha].EncomIntegr(iEncomAssoc).EncomNumero = int.Parse(dtLinha["DCLOND"].ToString());
								EtiVenda.Lines[iLinha].EncomIntegr(iEncomAssoc).EncomNumLinha = iLinOrig;
								EtiVenda.Lines[iLinha].EncomIntegr(iEncomAssoc).AnularEditado = 1;
								// Rule "2" satisfies at most what is still pending and cancels
								// nothing. For example, 4 pending and quantity 6 gives `QtdSatisf`
								// 4.
								if (tDoc["DOCRegulDoc"].ToString() == "2")
								{
									//completa documento sem anular pendente
									if (Order.Lines[iLinVenda].QuantidadePend < dQuantidade)
									{
										EtiVenda.Lines[iLinha].EncomIntegr(iEncomAssoc).QtdSatisf = Order.Lines[iLinVenda].QuantidadePend;
									}
									else
									{
										EtiVenda.Lines[iLinha].EncomIntegr(iEncomAssoc).QtdSatisf = dQuantidade;
									}
									EtiVenda.Lines[iLinha].EncomIntegr(iEncomAssoc).QtdAnular = 0;
								}
								else if (tDoc["DOCRegulDoc"].ToString() == "3")
								{
									//completa documento com anular pendente
									EtiVenda.Lines[iLinha].EncomIntegr(iEncomAssoc).QtdPendente = 0;
									// Rule "3" adds to what is already satisfied and cancels the
									// rest of the pending quantity. For example, satisfied 2,
									// pending 5 and quantity 3 gives `QtdSatisf` 5 and `QtdAnular`
									// 2. When pending is below the quantity, all pending is
									// satisfied and 0 is cancelled.
									if (Order.Lines[iLinVenda].QuantidadePend < dQuantidade)
									{
										EtiVenda.Lines[iLinha].EncomIntegr(iEncomAssoc).QtdSatisf = Order.Lines[iLinVenda].QuantidadeSatisf + Order.Lines[iLinVenda].QuantidadePend;
										EtiVenda.Lines[iLinha].EncomIntegr(iEncomAssoc).QtdAnular = 0;
									}
									else
									{
										EtiVenda.Lines[iLinha].EncomIntegr(iEncomAssoc).QtdSatisf = Order.Lines[iLinVenda].QuantidadeSatisf + dQuantidade;
										EtiVenda.Lines[iLinha].EncomIntegr(iEncomAssoc).QtdAnular = Order.Lines[iLinVenda].QuantidadePend - dQuantidade;
									}
								}
                                // Called once the slot is fully filled, with the same slot index.
                                EtiVenda.SetIntegrAnulPend(ref iEncomAssoc);
							}
						}
						else if (tDoc["DOCCateg"].ToString() == "3")
						{
                            // The exercise code is rebuilt here without the empty-`DCLOEX` guard.
                            // An empty `DCLOEX` with prefix "EX" and suffix "S" gives "EXS".
                            exercicio = MSSDUtils.cStrings.sysExtractString(MSSDatabase.cDatabase.pGetParValue("CFGExercicio"), 1, MSSDUtils.cStrings.sMSSSEP2);
                            sCodEx = MSSDUtils.cStrings.sysExtractString(MSSDatabase.cDatabase.pGetParValue("CFGExercicio"), 3, MSSDUtils.cStrings.sMSSSEP2);

                            sCodExercicio = "";
                            //testa se ja tem o exercicio concatenado
                            string sNomeDoc = "";
                            if ((dtLinha["DCLOEX"].ToString().ToUpper().IndexOf(exercicio.ToUpper()) > -1) && exercicio.Trim() != "")
                            {
                                sNomeDoc = dtLinha["DCLOEX"].ToString();
                            }
                            else if (exercicio.Trim() != "")
                            {
                                sNomeDoc = exercicio + dtLinha["DCLOEX"].ToString();
                            }
                            else
                            {
                                sNomeDoc = dtLinha["DCLOEX"].ToString();
                            }
                            //*-- Concatena com a variável do exercicio
                            if ((dtLinha["DCLOEX"].ToString().IndexOf(sCodEx) == -1) && sCodEx.Trim() != "")
                            {
                                sNomeDoc = sNomeDoc + sCodEx;
                            }
                            sCodExercicio = sNomeDoc;
                            //Carregar o artigo a integrar
                            EtiVendaOrigem = EtiApp.Movimentos.MovVendas.Find(sDocODoc, sCodExercicio, int.Parse(dtLinha["DCLOND"].ToString()), dtLinha["DCLOSR"].ToString());
							// Category "3" origins are looked up as sales documents with the code
							// just built.
							if (EtiVendaOrigem != null)
							{
								MovVenda oVenda = EtiVendaOrigem;
								if (!oVenda.IsNew)
								{
									// Unless the header `DCCTSF` is "NC" or "ND", or field 27 of
									// `DCCACL` is "S", the origin is only recorded in the
									// accumulators. `sIdCabs` keeps a trailing comma ("12,34,"),
									// `sIdDocs` does not ("12,34"), and `sDocsRef` joins
									// references with CRLF.
									if (dtDCC["DCCTSF"].ToString() != "NC" && dtDCC["DCCTSF"].ToString() != "ND" && MSSDUtils.cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 27, MSSDUtils.cStrings.sMSSSEPACL) != "S")
									{
										sIdCabs = sIdCabs + oVenda.Cabecalho.IdMov + ",";

										if (sIdDocs != "")
										{
											sIdDocs = sIdDocs + ",";
										}
										sIdDocs = sIdDocs + oVenda.Cabecalho.IdMov;

										if (sDocsRef != "")
										{
											sDocsRef = sDocsRef + "\r\n";
										}
										sDocsRef = sDocsRef + string.Format(sRefDocs, sDocODoc, dtLinha["DCLOND"].ToString(), dtLinha["DCLOSR"].ToString(), sCodExercicio);
									}
									else
									{
										//*- Valor de apuramento de comissões
										sDocOrigem = sCodExercicio + " " + sDocODoc + " " + dtLinha["DCLOSR"].ToString() + "/" + dtLinha["DCLOND"].ToString();
										// For credit or debit notes, or field 27 "S", the line is
										// linked to a specific origin line only if that line
										// exists, is above 0 and carries the same item. Every
										// other case gets a text reference labelled "Rapel".
										if (oVenda.ExisteLinha(int.Parse(dtLinha["DCLOLN"].ToString())))
										{
											if (int.Parse(dtLinha["DCLOLN"].ToString()) > 0)
											{
												if (oVenda.Lines[int.Parse(dtLinha["DCLOLN"].ToString())].CodArtigo == sArtigo)
												{
													double dValorCompensado = EtiVenda.Lines[iLinha].ValorMercadoriaCIVA;
													if (oVenda.Lines[int.Parse(dtLinha["DCLOLN"].ToString())].ValorAPagar < oVenda.Lines[int.Parse(dtLinha["DCLOLN"].ToString())].TotalCompensado + EtiVenda.Lines[iLinha].ValorMercadoriaCIVA)
													{
														dValorCompensado = oVenda.Lines[int.Parse(dtLinha["DCLOLN"].ToString())].ValorAPagar - oVenda.Lines[int.Parse(dtLinha["DCLOLN"].ToString())].TotalCompensado;
													}
													EtiVenda.Lines[iLinha].SetDocsAssociados(new List<DocAssociado>() { new DocAssociado() { DocAssocAbrevTpDoc = oVenda.Cabecalho.AbrevTpDoc, DocAssocCodExercicio = oVenda.Cabecalho.CodExercicio, DocAssocCodSeccao = oVenda.Cabecalho.CodSeccao, DocAssocNumero = oVenda.Cabecalho.Numero, DocAssocNumeroExt = oVenda.Cabecalho.NumeroStr, DocAssocNumLinha = int.Parse(dtLinha["DCLOLN"].ToString()), ValorAPagarFactura = EtiVenda.Lines[iLinha].ValorMercadoriaCIVA, ValorCompensado = dValorCompensado } });
												}
												else
												{
													EtiVenda.Lines[iLinha].SetDocAssociadoExterno(sCodExercicio + " " + sDocODoc + " " + dtLinha["DCLOSR"].ToString() + "/" + dtLinha["DCLOND"].ToString(), "Rapel");
												}
											}
											else
											{
												EtiVenda.Lines[iLinha].SetDocAssociadoExterno(sCodExercicio + " " + sDocODoc + " " + dtLinha["DCLOSR"].ToString() + "/" + dtLinha["DCLOND"].ToString(), "Rapel");
											}
										}
										else
										{
											EtiVenda.Lines[iLinha].SetDocAssociadoExterno(sCodExercicio + " " + sDocODoc + " " + dtLinha["DCLOSR"].ToString() + "/" + dtLinha["DCLOND"].ToString(), "Rapel");
										}
									}
								}
								else if (dtDCC["DCCTSF"].ToString() == "NC" || dtDCC["DCCTSF"].ToString() == "ND")
								{
									//*- Em vendas a documento inexistente aceita
									sDocOrigem = sCodExercicio + " " + sDocODoc + " " + dtLinha["DCLOSR"].ToString() + "/" + dtLinha["DCLOND"].ToString();
									EtiVenda.Lines[iLinha].SetDocAssociadoExterno(sCodExercicio + " " + sDocODoc + " " + dtLinha["DCLOSR"].ToString() + "/" + dtLinha["DCLOND"].ToString(), "Rapel");
								}
							}
							else if (dtDCC["DCCTSF"].ToString() == "NC" || dtDCC["DCCTSF"].ToString() == "ND")
							{
								//*- Em vendas a documento inexistente aceita
								sDocOrigem = sCodExercicio + " " + sDocODoc + " " + dtLinha["DCLOSR"].ToString() + "/" + dtLinha["DCLOND"].ToString();
								EtiVenda.Lines[iLinha].SetDocAssociadoExterno(sCodExercicio + " " + sDocODoc + " " + dtLinha["DCLOSR"].ToString() + "/" + dtLinha["DCLOND"].ToString(), "Rapel");
							}
						}
					}
					else
					{
						//*- Em vendas a documento inexistente aceita
						if (dtDCC["DCCTSF"].ToString() == "NC" || MSSDUtils.cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 27, MSSDUtils.cStrings.sMSSSEPACL) != "S" || dtDCC["DCCTSF"].ToString() == "ND")
						{
							sDocOrigem = sCodExercicio + " " + sDocODoc + " " + dtLinha["DCLOSR"].ToString() + "/" + dtLinha["DCLOND"].ToString();
							EtiVenda.Lines[iLinha].SetDocAssociadoExterno(sCodExercicio + " " + sDocODoc + " " + dtLinha["DCLOSR"].ToString() + "/" + dtLinha["DCLOND"].ToString(), "Rapel");
						}
					}
				}

				if (bDocEntregaGUIC)
				{
					// Delivery of consignment guides always adds a further text reference built
					// from `DCCEGC`, field 23 of `DCCACL`, `DCCSGC` and `DCCNGC` as "exercise type
					// section/number".
					EtiVenda.Lines[iLinha].SetDocAssociadoExterno(dtDCC["DCCEGC"].ToString() + " " + MSSDUtils.cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 23, MSSDUtils.cStrings.sMSSSEPACL) + " " + dtDCC["DCCSGC"].ToString() + "/" + dtDCC["DCCNGC"].ToString(), "Rapel");
				}
                //Inserção do código de localização
				if (EtiVenda.Lines[iLinha].ArmGeraLocalizacoes)
				{
                    // The location is the salesman's, only when the line's warehouse generates
                    // locations.
                    EtiVenda.Lines[iLinha].Localizacao = drCurrentSalesman["USRLocalizacao"].ToString();
                }
				EtiVenda.Lines[iLinha].MotivoIsencaoIVA = dtLinha["DCLPLI"].ToString();
				// The exemption text comes from `DCLPLI` and its official code from field 12 of
				// `DCLACL`.
				EtiVenda.Lines[iLinha].MotivoIsencaoIVACodOfi = MSSDUtils.cStrings.sysExtractString(dtLinha["DCLACL"].ToString(), 12, MSSDUtils.cStrings.sMSSSEPACL);

				//-- Obter classificação da linha
				if (MSSDatabase.cDatabase.pGetParValue("CFGClassificaLinhas") == "1")
				{
					// The stock movement class is copied from `DCLMTD` only when
					// `CFGClassificaLinhas` is "1".
					EtiVenda.Lines[iLinha].CodClassMovStk = dtLinha["DCLMTD"].ToString();
				}

                //Add Value Cntr
                if (MSSDatabase.cDatabase.pGetParValue("CFGContadoresFlag") == "1")
				{
					// With counters on, both index parameters must be numeric or `int.Parse`
					// throws. An index of 0 or below skips that field.
					if (int.Parse(MSSDatabase.cDatabase.pGetParValue("CFGIdxCmpAdiContAct")) > 0)
					{
						EtiVenda.Lines[iLinha].set_CampoAdicional(Int16.Parse(MSSDatabase.cDatabase.pGetParValue("CFGIdxCmpAdiContAct")), dtDCC["DCCCTA"].ToString());
					}

					if (int.Parse(MSSDatabase.cDatabase.pGetParValue("CFGIdxCmpAdiUltCont")) > 0)
					{
						EtiVenda.Lines[iLinha].set_CampoAdicional(Int16.Parse(MSSDatabase.cDatabase.pGetParValue("CFGIdxCmpAdiUltCont")), dtDCC["DCCUCT"].ToString());
					}
				}

				// Each of `DCLI1V` to `DCLI3V` that is above 0 is matched by exact equality
				// against the item's eco-values, in the order pilhas, pneus, oleos, REEE. The
				// first match wins and unmatched values are ignored. For example, 0.5 with pilhas
				// 0.2 and pneus 0.5 sets `EVUnitPneus`.
				if (EtiApp.Tabelas.Artigos.Find(sArtigo).EVSujeito)
				{
					double dEcoPilha, dEcoPneus, dEcoOleos, dEcoREEE, dEcoServicos, dEcoPilhasEst, dEcoPneusEst, dEcoREEEEst;
					dEcoPilha = dEcoPneus = dEcoOleos = dEcoREEE = dEcoServicos = dEcoPilhasEst = dEcoPneusEst = dEcoREEEEst = 0;
					EtiApp.Tabelas.Artigos.GetArtigoEcovalores(sArtigo, ref dEcoPilha, ref dEcoPneus, ref dEcoOleos, ref dEcoREEE, ref dEcoServicos, ref dEcoPilhasEst, ref dEcoPneusEst, ref dEcoREEEEst);

					if (MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLI1V"].ToString()) > 0)
					{
						if (MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLI1V"].ToString()) == dEcoPilha)
						{
							EtiVenda.Lines[iLinha].EVUnitPilhas = MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLI1V"].ToString());
						}
						else if (MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLI1V"].ToString()) == dEcoPneus)
						{
							EtiVenda.Lines[iLinha].EVUnitPneus = MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLI1V"].ToString());
						}
						else if (MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLI1V"].ToString()) == dEcoOleos)
						{
							EtiVenda.Lines[iLinha].EVUnitOleos = MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLI1V"].ToString());
						}
						else if (MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLI1V"].ToString()) == dEcoREEE)
						{
							EtiVenda.Lines[iLinha].EVUnitREEE = MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLI1V"].ToString());
						}
					}

					if (MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLI2V"].ToString()) > 0)
					{
						if (MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLI2V"].ToString()) == dEcoPilha)
						{
							EtiVenda.Lines[iLinha].EVUnitPilhas = MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLI2V"].ToString());
						}
						else if (MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLI2V"].ToString()) == dEcoPneus)
						{
							EtiVenda.Lines[iLinha].EVUnitPneus = MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLI2V"].ToString());
						}
						else if (MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLI2V"].ToString()) == dEcoOleos)
						{
							EtiVenda.Lines[iLinha].EVUnitOleos = MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLI2V"].ToString());
						}
						else if (MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLI2V"].ToString()) == dEcoREEE)
						{
							EtiVenda.Lines[iLinha].EVUnitREEE = MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLI2V"].ToString());
						}
					}

					if (MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLI3V"].ToString()) > 0)
					{
						if (MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLI3V"].ToString()) == dEcoPilha)
						{
							EtiVenda.Lines[iLinha].EVUnitPilhas = MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLI3V"].ToString());
						}
						else if (MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLI3V"].ToString()) == dEcoPneus)
						{
							EtiVenda.Lines[iLinha].EVUnitPneus = MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLI3V"].ToString());
						}
						else if (MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLI3V"].ToString()) == dEcoOleos)
						{
							EtiVenda.Lines[iLinha].EVUnitOleos = MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLI3V"].ToString());
						}
						else if (MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLI3V"].ToString()) == dEcoREEE)
						{
							EtiVenda.Lines[iLinha].EVUnitREEE = MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLI3V"].ToString());
						}
					}
				}

				//Picking-Putaway-Triagem
				if (MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCLSU1") != "" && dtLinha["DCLSU1"].ToString() != "")
				{
					EtiVenda.Lines[iLinha].set_CampoAdicional(Int16.Parse(MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCLSU1")), dtLinha["DCLSU1"].ToString());
				}

				if (MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCLSU2") != "" && dtLinha["DCLSU2"].ToString() != "")
				{
					EtiVenda.Lines[iLinha].set_CampoAdicional(Int16.Parse(MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCLSU2")), dtLinha["DCLSU2"].ToString());
				}

				if (MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCLSU3") != "" && dtLinha["DCLSU3"].ToString() != "")
				{
					EtiVenda.Lines[iLinha].set_CampoAdicional(Int16.Parse(MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCLSU3")), dtLinha["DCLSU3"].ToString());
				}

                //inserção dos cx adicionais dos lotes
                if (MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCTSU1") != "" && dtLote != null && MSSDUtils.cStrings.sysExtractString(dtLote["DCTACL"].ToString(), 2, MSSDUtils.cStrings.sMSSSEPACL) != "")
                {
                    EtiVenda.Lines[iLinha].set_CampoAdicional(Int16.Parse(MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCTSU1")), MSSDUtils.cStrings.sysExtractString(dtLote["DCTACL"].ToString(), 2, MSSDUtils.cStrings.sMSSSEPACL));
                }
                if (MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCTSU2") != "" && dtLote != null && MSSDUtils.cStrings.sysExtractString(dtLote["DCTACL"].ToString(), 3, MSSDUtils.cStrings.sMSSSEPACL) != "")
                {
                    EtiVenda.Lines[iLinha].set_CampoAdicional(Int16.Parse(MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCTSU2")), MSSDUtils.cStrings.sysExtractString(dtLote["DCTACL"].ToString(), 3, MSSDUtils.cStrings.sMSSSEPACL));
                }
                if (MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCTSU3") != "" && dtLote != null && MSSDUtils.cStrings.sysExtractString(dtLote["DCTACL"].ToString(), 4, MSSDUtils.cStrings.sMSSSEPACL) != "")
                {
                    EtiVenda.Lines[iLinha].set_CampoAdicional(Int16.Parse(MSSDatabase.cDatabase.pGetParValue("CFGCmpAdiDCTSU3")), MSSDUtils.cStrings.sysExtractString(dtLote["DCTACL"].ToString(), 4, MSSDUtils.cStrings.sMSSSEPACL));
                }

                //campos de utilizador da linha
				arrCamposUser = pPreencheCamposUtilizador(dtLinha, "DCL", sMSSProductVersion, out sMsg);

				// User fields of the line are written first and those of the lot afterwards, so a
				// lot field with the same `sIndica` index overwrites the line's value.
				if (sMsg != "")
				{
					throw (new Exception("Erro Campos de Utilizador: " + sMsg));
				}
				else
				{
					for (int iCpoUti = 0; iCpoUti < arrCamposUser.Count; iCpoUti++)
					{
						EtiVenda.Lines[iLinha].set_CampoAdicional((short)MSSDUtils.cConversions.sysStringToInt(arrCamposUser[iCpoUti].sIndica), arrCamposUser[iCpoUti].sValue);
					}
				}

				if (dtLote != null)
				{
					//campos de utilizador do lote
					arrCamposUser = pPreencheCamposUtilizador(dtLote, "DCT", sMSSProductVersion, out sMsg);
					if (sMsg != "")
					{
						throw (new Exception("Erro Campos de Utilizador: " + sMsg));
					}
					else
					{
						for (int iCpoUti = 0; iCpoUti < arrCamposUser.Count; iCpoUti++)
						{
							EtiVenda.Lines[iLinha].set_CampoAdicional((short)MSSDUtils.cConversions.sysStringToInt(arrCamposUser[iCpoUti].sIndica), arrCamposUser[iCpoUti].sValue);
						}
					}
				}

				// Totals are recalculated after every value of this line is set. The kit
				// warehouses and associated-line prices below come after it.
				EtiVenda.CalculaTotal(iLinha, ref bRecalcComissoes);

				/* Kits */
				if (iTipoComposicao == 1)
				{
					if (sArmazem == "")
					{
						if (CurrentDocument["DOCArmazem"].ToString() == "1")
						{
							///*- Armazém inicio*/ 
							sArmazem = MSSDUtils.cStrings.sysExtractString(drCurrentSalesman["USRACL"].ToString(), 4, MSSDUtils.cStrings.sMSSSEPACL);
						}
						else
						{
							sArmazem = dtDCC["DCCARO"].ToString();
							if (sArmazem == "")
							{
								sArmazem = dtDCC["DCCARD"].ToString();
							}
						}
					}

					// Components are numbered from 1 up to the number of rows `GetComponents`
					// returns, and every one gets the same warehouse.
					int iComponentes = EtiApp.Tabelas.Artigos.GetComponents(sArtigo).Rows.Count;
					for (iUN = 1; iUN <= iComponentes; iUN++)
					{
						EtiVenda.Lines[iLinha].Composition[iUN].CodArmazem = sArmazem;
					}
				}

				//Regista os artigos de combustiveis
				if (dtLinha["DCLSU4"].ToString() != "")
				{
					// `DCLSU4` marks a possible fuel item. Quotes in the item code are doubled
					// before the query. A read error aborts the line.
					DataTable dtCampos = MSSDatabase.cDatabase.ERP_RunQryWithResult(@"select strISPCategoria from Tbl_Gce_Artigos_Combustiveis with (nolock) where strCodigoArt = '" + sArtigo.Replace("'", "''") + "'", out sMsg);
					if (sMsg != "")
					{
						throw (new Exception("Erro ao ler os dados dos combustiveis referentes ao artigo " + sArtigo + "!"));
					}
					if (dtCampos != null && dtCampos.Rows.Count > 0)
					{
						if (sRefComb != "")
						{
							sRefComb = sRefComb + ",";
						}

						// Items that have a fuel category are appended quoted to the class-level
						// `sRefComb`, comma-separated.
						sRefComb = sRefComb + MSSDUtils.cStrings.sysQuotedStr(sArtigo);
					}
				}

				if (EtiVenda.Lines.Count > iLinha)
				{
					int iLinhaAssociada = iLinha;
					while (EtiVenda.Lines.Count > iLinhaAssociada)
					{
						iLinhaAssociada = iLinhaAssociada + 1;

						if (EtiVenda.Lines[iLinhaAssociada].CodArtigo == sArtigo)
						{
							EtiVenda.Lines[iLinhaAssociada].PrecoUnitario = MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLPRU"].ToString());

							EtiVenda.AlteraDesconto(1, iLinhaAssociada, MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLTDC"].ToString()));
							EtiVenda.AlteraDesconto(2, iLinhaAssociada, MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLTD2"].ToString()));
							EtiVenda.AlteraDesconto(3, iLinhaAssociada, MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLTD3"].ToString()));																	
							dDesconto1 = MSSDUtils.cConversions.sysStringToDouble(dtLinha["DCLVD1"].ToString());	
							if (dDesconto1 > 0 || (EtiVenda.Lines[iLinhaAssociada].DescontoValorUnit > 0 && dDesconto1 == 0))
							{
								if (MSSDatabase.cDatabase.pGetParValue("CFGDesc1ValUnit") == "1")
								{
									EtiVenda.AlteraDesconto(5, iLinhaAssociada, dDesconto1);
								}
								else
								{
									EtiVenda.AlteraDesconto(4, iLinhaAssociada, dDesconto1);
								}
							}

						}
					}

					// Leaves `iLinha` on the last line, 7 in that example, so the caller's next
					// line is appended after the associated ones.
					iLinha = iLinhaAssociada;
				}
			}
			catch (Exception ex)
			{
				// Every failure ends here as text. The line `AddLin` already created stays in
				// `EtiVenda`, with whatever values were set before the error.
				sMsg = ex.Message;
			}
		}
	}
}
