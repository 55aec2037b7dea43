/*
 * Pushes customers, suppliers, contacts and delivery addresses from source DataRows into the
 * Eticadata ERP through the static EtiApp object, one row per call. Each public method counts the
 * call in iTotalDocs, then loads or creates the ERP record by key and copies row columns onto it.
 * Configuration values read through cDatabase.pGetParValue choose optional mappings, and
 * user-defined fields come from pPreencheCamposUtilizador before the record is validated and
 * saved. The record objects being filled are class-level state reassigned on every call, so calls
 * must not overlap. Each method returns true with an empty out message on success, or false with
 * the ERP or exception text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Eticadata.ERP;
using MSSDatabase;
using MSSDUtils;

namespace ZalnoLin {
	public partial class cEticadata19 {

		#region Declarations

		/// <summary>
		/// Only read here, so it must be assigned before any method runs; if it is null, each
		/// method ends in its catch and returns false.
		/// </summary>
		private static EtiAplicacao EtiApp;
		#endregion Declarations

		#region Clientes

		/// <summary>
		/// Inserts or updates the customer whose numeric code is in CLICOD; returns true only when
		/// the ERP validated and saved it.
		/// </summary>
		public static bool pCliente(DataRow drCLI, DataRow drCurrentSalesman, String sMSSProductVersion, out string sMsg) {
			sMsg = "";
			List<camposUtilizador> lstCamposUtilizador = new List<camposUtilizador>();

			// Counted before the try, so rows that fail are counted too.
			iTotalDocs++;

			try {

				EtiCliente = EtiApp.Tabelas.Clientes.Find(cConversions.sysStringToInt(drCLI["CLICOD"].ToString()));

				// Captured before any field is set, because the seller assignment further down
				// must run only for customers that did not exist yet.
				Boolean _flagNOVOCLIENTE = EtiCliente.IsNew;

				EtiCliente.Nome = cStrings.sysLeft(drCLI["CLINOM"].ToString(), 50);
				EtiCliente.MoradaLin1 = cStrings.sysLeft(drCLI["CLIMOR"].ToString(), 80);
				EtiCliente.Localidade = cStrings.sysLeft(drCLI["CLILOC"].ToString(), 80);
				EtiCliente.Postal = cStrings.sysLeft(drCLI["CLICPT"].ToString(), 80);
				EtiCliente.NumContrib = drCLI["CLINCT"].ToString();
				// An empty tax number or either of the two fixed values marks the customer as a
				// final consumer; otherwise the flag is left as loaded, so an existing customer
				// keeps its earlier value.
				if ((drCLI["CLINCT"].ToString()==String.Empty)
					|| (drCLI["CLINCT"].ToString() == "123456789")
					|| (drCLI["CLINCT"].ToString() == "999999990")) {
					EtiCliente.ConsumidorFinal = true;
				}
				EtiCliente.CCPlafond = cConversions.sysStringToDouble(drCLI["CLIPLA"].ToString());
				EtiCliente.Telemovel = drCLI["CLITLM"].ToString();


				// An empty price-list column defaults to list 1; any other text goes through
				// int.Parse, so a non-numeric value throws and the method returns false.
				if (drCLI["CLIPRC"].ToString() == String.Empty){
					EtiCliente.NumPrecos = 1;
				}else {
					EtiCliente.NumPrecos = int.Parse(drCLI["CLIPRC"].ToString());

				}

				EtiCliente.Telefone = cStrings.sysLeft(drCLI["CLITEL"].ToString(), 40);
				EtiCliente.Fax = cStrings.sysLeft(drCLI["CLIFAX"].ToString(), 40);
				EtiCliente.CodCondPag = drCLI["CLICVD"].ToString();
				EtiCliente.Email = cStrings.sysLeft(drCLI["CLIEML"].ToString(), 80);
				EtiCliente.Obs = drCLI["CLIOBS"].ToString();
				EtiCliente.Desconto = cConversions.sysStringToDouble(drCLI["CLITDC"].ToString());
				EtiCliente.ContaBanc = drCLI["CLINIB"].ToString();
				// Takes entry 12 of the separated CLIACL string and strips every sMSSETX character
				// from it.
				EtiCliente.Internet = cStrings.sysExtractString(drCLI["CLIACL"].ToString(), 12, cStrings.sMSSSEPACL).Replace(cStrings.sMSSETX.ToString(), "");
				// Zone and sub-zone come from the current salesman's row only when the record has
				// none, so values already set in the ERP are never overwritten.
				if (EtiCliente.AbrevSubZona == "") {
					EtiCliente.AbrevSubZona = drCurrentSalesman["USRSubZona"].ToString();
				}

				if (EtiCliente.AbrevZona == "") {
					EtiCliente.AbrevZona = drCurrentSalesman["USRZona"].ToString();
				}

				if (_flagNOVOCLIENTE) {
					int iVendedor = 0;
					// CFGNovoCliVend picks the column that holds the seller code. 1 and any
					// unlisted value use entry 10 of CLIACL. 2 to 19 use the user columns CLISU1
					// to CLIS18 in order, so 4 reads CLISU3.
					switch (cConversions.sysStringToInt(cDatabase.pGetParValue("CFGNovoCliVend"))) {
						case 1:
							iVendedor = cConversions.sysStringToInt(cStrings.sysExtractString(drCLI["CLIACL"].ToString(), 10, cStrings.sMSSSEPACL).Replace(cStrings.sMSSETX.ToString(), ""));
							break;
						case 2:
							iVendedor = cConversions.sysStringToInt(drCLI["CLISU1"].ToString());
							break;
						case 3:
							iVendedor = cConversions.sysStringToInt(drCLI["CLISU2"].ToString());
							break;
						case 4:
							iVendedor = cConversions.sysStringToInt(drCLI["CLISU3"].ToString());
							break;
						case 5:
							iVendedor = cConversions.sysStringToInt(drCLI["CLISU4"].ToString());
							break;
						case 6:
							iVendedor = cConversions.sysStringToInt(drCLI["CLISU5"].ToString());
							break;
						case 7:
							iVendedor = cConversions.sysStringToInt(drCLI["CLISU6"].ToString());
							break;
						case 8:
							iVendedor = cConversions.sysStringToInt(drCLI["CLISU7"].ToString());
							break;
						case 9:
							iVendedor = cConversions.sysStringToInt(drCLI["CLISU8"].ToString());
							break;
						case 10:
							iVendedor = cConversions.sysStringToInt(drCLI["CLISU9"].ToString());
							break;
						case 11:
							iVendedor = cConversions.sysStringToInt(drCLI["CLIS10"].ToString());
							break;
						case 12:
							iVendedor = cConversions.sysStringToInt(drCLI["CLIS11"].ToString());
							break;
						case 13:
							iVendedor = cConversions.sysStringToInt(drCLI["CLIS12"].ToString());
							break;
						case 14:
							iVendedor = cConversions.sysStringToInt(drCLI["CLIS13"].ToString());
							break;
						case 15:
							iVendedor = cConversions.sysStringToInt(drCLI["CLIS14"].ToString());
							break;
						case 16:
							iVendedor = cConversions.sysStringToInt(drCLI["CLIS15"].ToString());
							break;
						case 17:
							iVendedor = cConversions.sysStringToInt(drCLI["CLIS16"].ToString());
							break;
						case 18:
							iVendedor = cConversions.sysStringToInt(drCLI["CLIS17"].ToString());
							break;
						case 19:
							iVendedor = cConversions.sysStringToInt(drCLI["CLIS18"].ToString());
							break;
						case 20:
							// -99 is a marker meaning no seller is assigned, so the ERP's own
							// default stays.
							iVendedor = -99;
							break;
						default:
							iVendedor = cConversions.sysStringToInt(cStrings.sysExtractString(drCLI["CLIACL"].ToString(), 10, cStrings.sMSSSEPACL).Replace(cStrings.sMSSETX.ToString(), ""));
							break;
					}
					if (iVendedor != -99) { 
						EtiCliente.CodigoVendedor = iVendedor;
					}
				}

				String _marcaTpEntidade = cDatabase.pGetParValue("CFGCampoMSS_TPEntidade");


				// CFGCampoMSS_TPEntidade is matched as text. "2" to "10" read CLICT1 to CLICT9,
				// and "11" to "28" read CLISU1 to CLIS18, so "12" reads CLISU2. Any other value,
				// including empty, leaves the entity type untouched.
				switch (_marcaTpEntidade) {
					case "2":
						EtiCliente.CodigoTpEntidade = drCLI["CLICT1"].ToString();
						break;
					case "3":
						EtiCliente.CodigoTpEntidade = drCLI["CLICT2"].ToString();
						break;
					case "4":
						EtiCliente.CodigoTpEntidade = drCLI["CLICT3"].ToString();
						break;
					case "5":
						EtiCliente.CodigoTpEntidade = drCLI["CLICT4"].ToString();
						break;
					case "6":
						EtiCliente.CodigoTpEntidade = drCLI["CLICT5"].ToString();
						break;
					case "7":
						EtiCliente.CodigoTpEntidade = drCLI["CLICT6"].ToString();
						break;
					case "8":
						EtiCliente.CodigoTpEntidade = drCLI["CLICT7"].ToString();
						break;
					case "9":
						EtiCliente.CodigoTpEntidade = drCLI["CLICT8"].ToString();
						break;
					case "10":
						EtiCliente.CodigoTpEntidade = drCLI["CLICT9"].ToString();
						break;
					case "11":
						EtiCliente.CodigoTpEntidade = drCLI["CLISU1"].ToString();
						break;
					case "12":
						EtiCliente.CodigoTpEntidade = drCLI["CLISU2"].ToString();
						break;
					case "13":
						EtiCliente.CodigoTpEntidade = drCLI["CLISU3"].ToString();
						break;
					case "14":
						EtiCliente.CodigoTpEntidade = drCLI["CLISU4"].ToString();
						break;
					case "15":
						EtiCliente.CodigoTpEntidade = drCLI["CLISU5"].ToString();
						break;
					case "16":
						EtiCliente.CodigoTpEntidade = drCLI["CLISU6"].ToString();
						break;
					case "17":
						EtiCliente.CodigoTpEntidade = drCLI["CLISU7"].ToString();
						break;
					case "18":
						EtiCliente.CodigoTpEntidade = drCLI["CLISU8"].ToString();
						break;
					case "19":
						EtiCliente.CodigoTpEntidade = drCLI["CLISU9"].ToString();
						break;
					case "20":
						EtiCliente.CodigoTpEntidade = drCLI["CLIS10"].ToString();
						break;
					case "21":
						EtiCliente.CodigoTpEntidade = drCLI["CLIS11"].ToString();
						break;
					case "22":
						EtiCliente.CodigoTpEntidade = drCLI["CLIS12"].ToString();
						break;
					case "23":
						EtiCliente.CodigoTpEntidade = drCLI["CLIS13"].ToString();
						break;
					case "24":
						EtiCliente.CodigoTpEntidade = drCLI["CLIS14"].ToString();
						break;
					case "25":
						EtiCliente.CodigoTpEntidade = drCLI["CLIS15"].ToString();
						break;
					case "26":
						EtiCliente.CodigoTpEntidade = drCLI["CLIS16"].ToString();
						break;
					case "27":
						EtiCliente.CodigoTpEntidade = drCLI["CLIS17"].ToString();
						break;
					case "28":
						EtiCliente.CodigoTpEntidade = drCLI["CLIS18"].ToString();
						break;
				}

				// The counter value in CLIUCT is written only when the flag is "1" and
				// CFGContadoresMarca names the additional field to receive it.
				if (cDatabase.pGetParValue("CFGContadoresFlag") == "1" && cDatabase.pGetParValue("CFGContadoresMarca") != "") {
					String _NomeCampo = cDatabase.pGetParValue("CFGContadoresMarca");
					EtiCliente.set_CampoAdicional(_NomeCampo, drCLI["CLIUCT"].ToString());
				}

				if (cDatabase.pGetParValue("CFGIntegraCLINM2Empresa") == "1") {
				EtiCliente.Empresa = cStrings.sysLeft(drCLI["CLINM2"].ToString(), 50);
				}

				// Campos Personalizados
				lstCamposUtilizador = pPreencheCamposUtilizador(drCLI, "CLI", sMSSProductVersion, out sMsg);

				// Any message from the user-field step aborts the save before the record is
				// validated.
				if (sMsg != "") {
					throw new System.Exception("Erro Campos de Utilizador: " + sMsg);
				}

				for (int i = 0; i < lstCamposUtilizador.Count; i++) {
					EtiCliente.set_CampoAdicional(lstCamposUtilizador[i].sCampo, lstCamposUtilizador[i].sValue);
				}

				// After a successful Update, sMsg is still empty here, so this throw only jumps to
				// the catch. The catch copies the empty message back, and the method returns true.
				if (EtiCliente.Validate()) {
					EtiApp.Tabelas.Clientes.Update(ref EtiCliente);
					throw new System.Exception(sMsg);
				}

				// The message always contains " - ", so it is never empty and the method reports
				// failure.
				sMsg = EtiCliente.EtiErrorCode + " - " + EtiCliente.EtiErrorDescription;
				throw new System.Exception(sMsg);


			} catch (Exception ex) {
				// Every outcome passes through here; the exception text becomes the result
				// message.
				sMsg = ex.Message;

			}

			return sMsg == "";
		}

		#endregion Clientes

		#region Fornecedores

		/// <summary>
		/// Inserts or updates a supplier from a row in the customer layout, with the same CLI
		/// columns and the "CLI" user-field prefix, and returns true only when the supplier was
		/// validated and saved.
		/// </summary>
		public static bool pFornecedor(DataRow dtFor, DataRow drCurrentSalesman, String sMSSProductVersion, out string sMsg) {
			sMsg = "";
			List<camposUtilizador> lstCamposUtilizador = new List<camposUtilizador>();

			iTotalDocs++;

			try {

				string sCodigo = dtFor["CLICOD"].ToString();
				// A leading "F." in either case is removed before the code is parsed, so "f.123"
				// looks up supplier 123. The length check keeps codes shorter than two characters
				// from throwing in Substring.
				if (sCodigo.Length >= 2 && sCodigo.Substring(0, 2).ToUpper() == "F.") {
					sCodigo = sCodigo.Substring(2, sCodigo.Length - 2);
				}

				EtiFornecedor = EtiApp.Tabelas.Fornecedores.Find(cConversions.sysStringToInt(sCodigo));

				EtiFornecedor.Nome = cStrings.sysLeft(dtFor["CLINOM"].ToString(), 50);
				EtiFornecedor.MoradaLin1 = cStrings.sysLeft(dtFor["CLIMOR"].ToString(), 80);
				EtiFornecedor.Localidade = cStrings.sysLeft(dtFor["CLILOC"].ToString(), 80);
				EtiFornecedor.Postal = cStrings.sysLeft(dtFor["CLICPT"].ToString(), 80);
				EtiFornecedor.NumContrib = dtFor["CLINCT"].ToString();

				EtiFornecedor.Telefone = cStrings.sysLeft(dtFor["CLITEL"].ToString(), 40);
				EtiFornecedor.Fax = cStrings.sysLeft(dtFor["CLIFAX"].ToString(), 40);
				EtiFornecedor.CodCondPag = dtFor["CLICVD"].ToString();
				EtiFornecedor.Email = cStrings.sysLeft(dtFor["CLIEML"].ToString(), 80);
				EtiFornecedor.Obs = dtFor["CLIOBS"].ToString();
				EtiFornecedor.Desconto = cConversions.sysStringToDouble(dtFor["CLITDC"].ToString());
				EtiFornecedor.ContaBanc = dtFor["CLINIB"].ToString();
				EtiFornecedor.Internet = cStrings.sysExtractString(dtFor["CLIACL"].ToString(), 12, cStrings.sMSSSEPACL).Replace(cStrings.sMSSETX.ToString(), "");
				// As with customers, zone and sub-zone fall back to the salesman's values only
				// when the record has none.
				if (EtiFornecedor.AbrevSubZona == "") {
					EtiFornecedor.AbrevSubZona = drCurrentSalesman["USRSubZona"].ToString();
				}
				if (EtiFornecedor.AbrevZona == "") {
					EtiFornecedor.AbrevZona = drCurrentSalesman["USRZona"].ToString();
				}

				String _marcaTpEntidade = cDatabase.pGetParValue("CFGCampoMSS_TPEntidade");


				// Same text mapping as for customers: "2" to "10" read CLICT1 to CLICT9, "11" to
				// "28" read CLISU1 to CLIS18, and other values change nothing.
				switch (_marcaTpEntidade) {
					case "2":
						EtiFornecedor.CodigoTpEntidade = dtFor["CLICT1"].ToString();
						break;
					case "3":
						EtiFornecedor.CodigoTpEntidade = dtFor["CLICT2"].ToString();
						break;
					case "4":
						EtiFornecedor.CodigoTpEntidade = dtFor["CLICT3"].ToString();
						break;
					case "5":
						EtiFornecedor.CodigoTpEntidade = dtFor["CLICT4"].ToString();
						break;
					case "6":
						EtiFornecedor.CodigoTpEntidade = dtFor["CLICT5"].ToString();
						break;
					case "7":
						EtiFornecedor.CodigoTpEntidade = dtFor["CLICT6"].ToString();
						break;
					case "8":
						EtiFornecedor.CodigoTpEntidade = dtFor["CLICT7"].ToString();
						break;
					case "9":
						EtiFornecedor.CodigoTpEntidade = dtFor["CLICT8"].ToString();
						break;
					case "10":
						EtiFornecedor.CodigoTpEntidade = dtFor["CLICT9"].ToString();
						break;
					case "11":
						EtiFornecedor.CodigoTpEntidade = dtFor["CLISU1"].ToString();
						break;
					case "12":
						EtiFornecedor.CodigoTpEntidade = dtFor["CLISU2"].ToString();
						break;
					case "13":
						EtiFornecedor.CodigoTpEntidade = dtFor["CLISU3"].ToString();
						break;
					case "14":
						EtiFornecedor.CodigoTpEntidade = dtFor["CLISU4"].ToString();
						break;
					case "15":
						EtiFornecedor.CodigoTpEntidade = dtFor["CLISU5"].ToString();
						break;
					case "16":
						EtiFornecedor.CodigoTpEntidade = dtFor["CLISU6"].ToString();
						break;
					case "17":
						EtiFornecedor.CodigoTpEntidade = dtFor["CLISU7"].ToString();
						break;
					case "18":
						EtiFornecedor.CodigoTpEntidade = dtFor["CLISU8"].ToString();
						break;
					case "19":
						EtiFornecedor.CodigoTpEntidade = dtFor["CLISU9"].ToString();
						break;
					case "20":
						EtiFornecedor.CodigoTpEntidade = dtFor["CLIS10"].ToString();
						break;
					case "21":
						EtiFornecedor.CodigoTpEntidade = dtFor["CLIS11"].ToString();
						break;
					case "22":
						EtiFornecedor.CodigoTpEntidade = dtFor["CLIS12"].ToString();
						break;
					case "23":
						EtiFornecedor.CodigoTpEntidade = dtFor["CLIS13"].ToString();
						break;
					case "24":
						EtiFornecedor.CodigoTpEntidade = dtFor["CLIS14"].ToString();
						break;
					case "25":
						EtiFornecedor.CodigoTpEntidade = dtFor["CLIS15"].ToString();
						break;
					case "26":
						EtiFornecedor.CodigoTpEntidade = dtFor["CLIS16"].ToString();
						break;
					case "27":
						EtiFornecedor.CodigoTpEntidade = dtFor["CLIS17"].ToString();
						break;
					case "28":
						EtiFornecedor.CodigoTpEntidade = dtFor["CLIS18"].ToString();
						break;
				}

				if (cDatabase.pGetParValue("CFGContadoresFlag") == "1" && cDatabase.pGetParValue("CFGContadoresMarca") != "") {
					String _NomeCampo = cDatabase.pGetParValue("CFGContadoresMarca");
					EtiFornecedor.set_CampoAdicional(_NomeCampo, dtFor["CLIUCT"].ToString());
				}
				// Campos Personalizados
				lstCamposUtilizador = pPreencheCamposUtilizador(dtFor, "CLI", sMSSProductVersion, out sMsg);

				// A user-field error stops the supplier before validation.
				if (sMsg != "") {
					throw new System.Exception("Erro Campos de Utilizador: " + sMsg);
				}

				for (int i = 0; i < lstCamposUtilizador.Count; i++) {
					EtiFornecedor.set_CampoAdicional(lstCamposUtilizador[i].sCampo, lstCamposUtilizador[i].sValue);
				}

				// With sMsg empty at this point, the throw after Update leads to an empty message
				// and a true result.
				if (EtiFornecedor.Validate()) {
					EtiApp.Tabelas.Fornecedores.Update(EtiFornecedor);
					throw new System.Exception(sMsg);
				}

				// This message always contains " - ", so a failed validation returns false.
				sMsg = EtiFornecedor.EtiErrorCode + " - " + EtiFornecedor.EtiErrorDescription;
				throw new System.Exception(sMsg);


			} catch (Exception ex) {
				sMsg = ex.Message;

			}

			return sMsg == "";
		}

		#endregion Fornecedores

		#region Contactos

		/// <summary>
		/// Inserts or updates a contact keyed by CNTCID and attaches it to the entity in CNTCLI. It
		/// can give the contact a fresh code when the source asks for a new record and the code is
		/// already taken.
		/// </summary>
		public static bool pContactos(DataRow dtCNT, String sMSSProductVersion, out string sMsg) {
			sMsg = "";
			int iCodigo = 0;
			string[] keys = new string[1];

			List<camposUtilizador> lstCamposUtilizador = new List<camposUtilizador>();

			iTotalDocs++;

			try {

				string sCodigo = dtCNT["CNTCID"].ToString();

				EtiContacto = EtiApp.Tabelas.Contactos.Find(sCodigo);
				
				keys[0] = sCodigo;

				// Renumbering happens only when entry 10 of CNTACL is "A" and a contact with this
				// code already exists. In every other case the code is parsed from CNTCID and the
				// record found by that code is updated.
				if ((cStrings.sysExtractString(dtCNT["CNTACL"].ToString(), 10, cStrings.sMSSSEPACL) == "A") 
					&& EtiApp.Tabelas.Contactos.Exists(keys)) {

					// Scans the first column of every listed contact for the highest numeric code.
					foreach (DataRow dr in EtiApp.Tabelas.Contactos.GetLista().Table.Rows) {
						if (cConversions.sysStringToInt(dr[0].ToString()) > iCodigo) {
							iCodigo = cConversions.sysStringToInt(dr[0].ToString());
						}
					}

					// One past the highest code: with existing codes 3, 7 and 12 the new contact
					// gets 13, and it is then looked up by that code.
					iCodigo = iCodigo + 1;

					EtiContacto = EtiApp.Tabelas.Contactos.Find(iCodigo.ToString());
				}else {

					iCodigo = cConversions.sysStringToInt(sCodigo);
				}


			// Set on both paths, so the record always carries the code chosen above.
			EtiContacto.Codigo = iCodigo;

				EtiContacto.ChaveEntidade = dtCNT["CNTCLI"].ToString();
				EtiContacto.Nome = dtCNT["CNTNOM"].ToString();
				EtiContacto.Cargo = dtCNT["CNTCRG"].ToString();
				EtiContacto.TelefoneEmpresa = dtCNT["CNTTEL"].ToString();
				EtiContacto.Telemovel = dtCNT["CNTTLM"].ToString();
				EtiContacto.Fax = dtCNT["CNTFAX"].ToString();
				EtiContacto.Email1 = dtCNT["CNTEML"].ToString();
				EtiContacto.Observacoes = dtCNT["CNTOBS"].ToString();
				// These three values are forced on every save, whatever the record held before.
				EtiContacto.TipoEntidade = 1;
				EtiContacto.Sincronizado = false;
				EtiContacto.Inactivo = false;

				// Campos Personalizados
				lstCamposUtilizador = pPreencheCamposUtilizador(dtCNT, "CNT", sMSSProductVersion, out sMsg);

				if (sMsg != "") {
					throw new System.Exception("Erro Campos de Utilizador: " + sMsg);
				}

				for (int i = 0; i < lstCamposUtilizador.Count; i++) {
					EtiContacto.set_CampoAdicional(lstCamposUtilizador[i].sCampo, lstCamposUtilizador[i].sValue);
				}

				List<string> fieldsMissing = new List<string>();

				// Unlike customers and suppliers, success falls through without a throw, so the
				// restart check below still runs.
				if (EtiContacto.Validate(ref fieldsMissing)) {
					EtiApp.Tabelas.Contactos.Update(EtiContacto);
				}else {
					sMsg = EtiContacto.EtiErrorCode + " - " + EtiContacto.EtiErrorDescription;
					throw new System.Exception(sMsg);
				} 

				// A message from pRestartAPI turns a contact that was already saved into a false
				// result.
				pRestartAPI(out sMsg);

				if (sMsg != "") {
					throw new System.Exception(sMsg);
				}

			}catch (Exception ex) {
				sMsg = ex.Message;
			}

			return sMsg == "";
		}

		#endregion Contactos

		#region Locais de Entrega
		/// <summary>
		/// Inserts or updates a delivery address keyed by entity type 0, the LCECOD entity code and
		/// the LCELCE address number. Returns true only when the address was saved and pRestartAPI
		/// reported no message.
		/// </summary>
		public static bool pLocaisEntrega(DataRow dtLCE, DataRow drCurrentSalesman, String sMSSProductVersion, out string sMsg) {
			sMsg = "";

			List<camposUtilizador> lstCamposUtilizador = new List<camposUtilizador>();

			iTotalDocs++;

			try {

				string sCodigo = dtLCE["LCECOD"].ToString();
				string sLocal = dtLCE["LCELCE"].ToString();

				string[] keys = new string[3];

				// The key order is type, entity code, then address number; a LCECOD of "12" with
				// LCELCE "3" finds address 3 of entity 12.
				keys[0] = "0";
				keys[1] = sCodigo;
				keys[2] = sLocal;

				EtiDireccao = EtiApp.Tabelas.Direccoes.Find(keys);

				// The address number is written only for new records; existing ones keep theirs.
				if (EtiDireccao.IsNew) {
					EtiDireccao.Numero = cConversions.sysStringToInt(sLocal);
				}
				// Kept equal to the "0" used as the first lookup key, so the saved record matches
				// the key it was found by.
				EtiDireccao.TpEntidade = 0;
				EtiDireccao.Nome = dtLCE["LCENOM"].ToString();
				EtiDireccao.MoradaLin1 = dtLCE["LCEMOR"].ToString();
				EtiDireccao.Localidade = dtLCE["LCELOC"].ToString();
				EtiDireccao.Postal = dtLCE["LCECPT"].ToString();
				EtiDireccao.Telefone = dtLCE["LCETEL"].ToString();
				// Zone and sub-zone fall back to the current salesman's values only when empty.
				if (EtiDireccao.AbrevSubZona == "") {
					EtiDireccao.AbrevSubZona = drCurrentSalesman["USRSubZona"].ToString();
				}
				if (EtiDireccao.AbrevZona == "") {
					EtiDireccao.AbrevZona = drCurrentSalesman["USRZona"].ToString();
				}

				// Campos Personalizados
				lstCamposUtilizador = pPreencheCamposUtilizador(dtLCE, "LCE", sMSSProductVersion, out sMsg);

				if (sMsg != "") {
					throw new System.Exception("Erro Campos de Utilizador: " + sMsg);
				}

				for (int i = 0; i < lstCamposUtilizador.Count; i++) {
					EtiDireccao.set_CampoAdicional(lstCamposUtilizador[i].sCampo, lstCamposUtilizador[i].sValue);
				}

				// Failure builds a message with " - " in it, so the method returns false.
				if (EtiDireccao.Validate()) {
					EtiApp.Tabelas.Direccoes.Update(EtiDireccao);
				} else {
					sMsg = EtiDireccao.EtiErrorCode + " - " + EtiDireccao.EtiErrorDescription;
					throw new System.Exception(sMsg);
				}

				// Runs only after a successful Update; any message it returns turns the result to
				// false even though the address is already saved.
				pRestartAPI(out sMsg);

				if (sMsg != "") {
					throw new System.Exception(sMsg);
				}
			} catch (Exception ex) {
				sMsg = ex.Message;
			}

			return sMsg == "";
		}
		#endregion Locais de Entrega
	}
}
