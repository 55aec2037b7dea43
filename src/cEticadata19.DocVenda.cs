/*
 * Turns one sales document, given as rows from the source tables, into a new sales document in the
 * ERP and saves it. The header row fills in the customer, addresses, warehouse, payment terms,
 * taxpayer data and extra fields. Each line row, with its lot rows if any, goes to pAddLinha,
 * which adds the ERP lines and adds to several ref accumulators. Then come fuel data, a rappel
 * text line, a check of the total with an optional adjustment line, and the payment lines. The
 * method works through shared static objects (EtiVenda, EtiVendaCab, EtiCliente, Order, sRefComb),
 * which it resets at the start and clears at the end. Every error ends as a message in sMsg rather
 * than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;

using Eticadata.ERP;

using System.Threading;
using System.Linq.Expressions;

using MSSDriver;
using MSSDatabase;
using MSSDUtils;

namespace ZalnoLin
{
    public partial class cEticadata19
    {
        /// <summary>
        /// Imports one document. dtDCC is the header row, dtDCL its line rows, dtDCT the lot rows
        /// matched to lines by filter, dtDCP the payment rows, and drCurrentSalesman supplies
        /// zones, warehouses and cash accounts. Returns true only when sMsg is empty. sMsg holds
        /// the first error message, taken from any exception thrown inside.
        /// </summary>
        public static bool pDocVenda(
            DataRow dtDCC,
            DataRow[] dtDCL,
            DataTable dtDCT,
            DataTable dtDCG,
            DataRow[] dtDCP,
            DataRow drCurrentSalesman,
            string sMSSProductVersion,
            out string sMsg)
        {
            DataRow drDCT = null;
            int iIndex = 0;
            // sIdCabs, sCabsPVA and sDocsPVA are passed by ref to every pAddLinha call and only
            // read at save time, where they build the XML link payload when sCabsPVA is non-empty.
            string sExercicio, sIdCabs = "", sCabsPVA = "", sDocsPVA = "", sXML = "";
            int iLinhaPag = 0;
            // Set through ref by pAddLinha. When true after all lines, a text-only order-reference
            // line is added at the end.
            bool bItensRappel = false;

            string strTmp = "";
            List<cEticadata19.camposUtilizador> dcc = new List<cEticadata19.camposUtilizador>();
            List<cEticadata19.camposUtilizador> dcp = new List<cEticadata19.camposUtilizador>();

            sMsg = "";

            // sRefComb is a shared static field. It is cleared here so that only a value set while
            // this document's lines are added can trigger the fuel step.
            sRefComb = "";

            Company = EtiApp.ActiveEmpresa;

            // Filled by pAddLinha through ref. When non-empty it links the total-adjustment line
            // to an external associated document.
            String strEnc = "";
            // Taken from DCCACL field 26 once the header is filled, and passed to every pAddLinha
            // call.
            bool bDocEntregaGUIC = false;

            try
            {
                // Rows from a table named "RCC" are rejected at once, so a receipt row cannot be
                // imported as a sales document.
                if (dtDCC.Table.TableName == "RCC")
                {
                    throw new Exception("Erro de conferência de categoria de documento. Existem recibos configurados com categoria diferente de Recibo");
                }

                // The exercise code is field 1 of the CFGExercicio parameter, then the first four
                // characters of DCCDTA, then field 3 of the parameter. For example, parts "X" and
                // "Z" around a date string starting "ABCD" give "XABCDZ".
                sExercicio = cStrings.sysExtractString(cDatabase.pGetParValue("CFGExercicio"), 1, cStrings.sMSSSEP2) + cStrings.sysLeft(dtDCC["DCCDTA"].ToString(), 4) + cStrings.sysExtractString(cDatabase.pGetParValue("CFGExercicio"), 3, cStrings.sMSSSEP2);

                // int.Parse throws on a non-numeric DCCCLI, and that ends up as the returned
                // message. The found object's IsNew shows whether the customer already exists.
                EtiCliente = EtiApp.Tabelas.Clientes.Find(int.Parse(dtDCC["DCCCLI"].ToString()));

                // A missing customer is created from the header only when CFGCriaCliDoc is "1".
                // Name is cut to 50 characters and address, locality and postal code to 80.
                if (cDatabase.pGetParValue("CFGCriaCliDoc") == "1" && EtiCliente.IsNew)
                {
                    EtiCliente.Nome = cStrings.sysLeft(dtDCC["DCCNOM"].ToString(), 50);
                    EtiCliente.MoradaLin1 = cStrings.sysLeft(dtDCC["DCCMOR"].ToString(), 80);
                    EtiCliente.Localidade = cStrings.sysLeft(dtDCC["DCCLOC"].ToString(), 80);
                    EtiCliente.Postal = cStrings.sysLeft(dtDCC["DCCCPT"].ToString(), 80);
                    EtiCliente.NumContrib = dtDCC["DCCNCT"].ToString();

                    // An empty DCCNCT, or either of the two fixed values tested here, marks the
                    // new customer as a final consumer.
                    if (dtDCC["DCCNCT"].ToString() == "" || dtDCC["DCCNCT"].ToString() == "123456789" || dtDCC["DCCNCT"].ToString() == "999999990")
                    {
                        EtiCliente.ConsumidorFinal = true;
                    }
                    // Empty zone and sub-zone are taken from the current salesman row, so the new
                    // customer gets the salesman's area.
                    if (EtiCliente.AbrevSubZona == "")
                    {
                        EtiCliente.AbrevSubZona = drCurrentSalesman["USRSubZona"].ToString();
                    }
                    if (EtiCliente.AbrevZona == "")
                    {
                        EtiCliente.AbrevZona = drCurrentSalesman["USRZona"].ToString();
                    }
                    // The salesman code is field 38 of DCCACL with ETX characters removed.
                    // int.Parse throws if what is left is not an integer.
                    EtiCliente.CodigoVendedor = int.Parse(cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 38, cStrings.sMSSSEPACL).Replace(cStrings.sMSSETX.ToString(), ""));

                    // A customer that fails validation stops the import with the ERP error code
                    // and description. Only a valid customer is saved before the document is
                    // built.
                    if (EtiCliente.Validate())
                    {
                        EtiApp.Tabelas.Clientes.Update(ref EtiCliente);
                    }
                    else
                    {
                        sMsg = EtiCliente.EtiErrorCode + " - " + EtiCliente.EtiErrorDescription;
                        throw (new Exception(sMsg));
                    }
                }

                // drDoc maps the document type to its ERP code and carries the per-type settings
                // (DOCArmazem, DOCDirection, DOCVndCli) read below.
                DataRow drDoc = cDriver.pGetDocumentByMSSCode(dtDCC["DCCTPD"].ToString(), out sMsg);
                // The sale is looked up by ERP type, exercise code, document number and series. A
                // document that already exists comes back with IsNew false.
                EtiVenda = EtiApp.Movimentos.MovVendas.Find(drDoc["DOCERP"].ToString(), sExercicio, int.Parse(dtDCC["DCCNDC"].ToString()), dtDCC["DCCSER"].ToString());

                // An empty description means the document type itself is not set up in the ERP.
                if (EtiVenda.DocDescricao == "")
                {
                    throw new Exception("Documento " + drDoc["DOCERP"].ToString() + " não existe no ERP");
                }

                EtiVendaCab = EtiVenda.Cabecalho;

                // Documents already in the ERP are rejected, so each source document can be
                // imported only once.
                if (!EtiVendaCab.IsNew)
                {
                    throw (new Exception("Erro documento já existe, não é possível re-integrar documento!"));
                }

                // Counted only after the checks above pass, so a document that fails later is
                // still counted.
                iTotalDocs++;

                if ((!EtiVendaCab.IsNew && dtDCC["DCCANU"].ToString() == "N") || EtiVendaCab.IsNew)
                {
                    // Marks the document as external and as coming from pre-sale before any header
                    // field is set.
                    EtiVenda.IsDocExterno = true;
                    EtiVenda.OrigemAutoPreVenda = true;

                    EtiVendaCab.CodSeccao = dtDCC["DCCSER"].ToString();

                    EtiVendaCab.CodExercicio = sExercicio;

                    // The entity is set unless the customer is a final consumer and DCCTSF is
                    // "FS". A non-final-consumer always gets it, and so does a final consumer on
                    // any other DCCTSF.
                    if (!EtiCliente.ConsumidorFinal || (dtDCC["DCCTSF"].ToString() != "FS" && EtiCliente.ConsumidorFinal))
                    {
                        EtiVendaCab.CodEntidade = int.Parse(dtDCC["DCCCLI"].ToString());
                        EtiVenda.AlteraEntidade(EtiEnums.TpEntidade.Cliente, int.Parse(dtDCC["DCCCLI"].ToString()), true, true);
                    }

                    // The currency is always the configured default with exchange rate 1, so
                    // source amounts are taken as already in that currency.
                    EtiVendaCab.AbrevMoeda = cDatabase.pGetParValue("CFGMoedaDefault");
                    EtiVendaCab.Cambio = 1;

                    // The loading address is chosen in this order: for type "G", the customer
                    // address with a fixed unloading text. Then, when ACL field 27 is "S", the
                    // alternative address (DCCEMO...) if it differs, otherwise the customer
                    // address. Then, when field 16 is set and field 27 is "N", the additional
                    // address in ACL fields 15 to 19. With none of these, the loading date and
                    // time are the document's own (DCCDTA, DCCHOR).
                    EtiVendaCab.DataCarga = cConversions.sysMSSDateToDateTime(dtDCC["DCCDTA"].ToString());
                    // These defaults stay only when none of the branches below apply. Every branch
                    // replaces them with DCCACL fields 21 and 22.
                    EtiVendaCab.HoraCarga = cConversions.sysMSSTimeFormated(dtDCC["DCCHOR"].ToString(), true);
                    if (dtDCC["DCCTIP"].ToString() == "G")
                    {
                        EtiVendaCab.Viatura = dtDCC["DCCVIA"].ToString();
                        // For type "G" the vehicle comes from DCCVIA and the loading place is the
                        // customer address cut to 50 characters.
                        EtiVendaCab.DataCarga = cConversions.sysMSSDateToDateTime(cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 21, cStrings.sMSSSEPACL));
                        EtiVendaCab.HoraCarga = cConversions.sysMSSTimeFormated(cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 22, cStrings.sMSSSEPACL), true);
                        EtiVendaCab.LocalCarga = cStrings.sysLeft(dtDCC["DCCMOR"].ToString() + ", " + dtDCC["DCCCPT"].ToString() + " " + dtDCC["DCCLOC"].ToString(), 50);
                        EtiVendaCab.LocalDescarga = "Mercadoria com destino diverso";
                    }
                    else if (cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 27, cStrings.sMSSSEPACL) == "S")
                    {
                        // The alternative address counts only when it is non-empty and differs
                        // from DCCMOR. Otherwise the customer address fills the loading fields.
                        if (dtDCC["DCCEMO"].ToString() != "" && dtDCC["DCCEMO"].ToString() != dtDCC["DCCMOR"].ToString())
                        {
                            EtiVendaCab.LocalCarga = cStrings.sysLeft(dtDCC["DCCEMO"].ToString() + ", " + dtDCC["DCCECP"].ToString() + ", " + dtDCC["DCCELO"].ToString(), 50);
                            EtiVendaCab.CargaMorada = dtDCC["DCCEMO"].ToString();
                            EtiVendaCab.CargaLocalidade = dtDCC["DCCELO"].ToString();
                            EtiVendaCab.CargaCodigoPostal = dtDCC["DCCECP"].ToString();
                            EtiVendaCab.CargaCodPais = dtDCC["DCCEPA"].ToString();
                            EtiVendaCab.DataCarga = cConversions.sysMSSDateToDateTime(cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 21, cStrings.sMSSSEPACL));
                            EtiVendaCab.HoraCarga = cConversions.sysMSSTimeFormated(cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 22, cStrings.sMSSSEPACL), true);
                        }
                        else
                        {
                            EtiVendaCab.LocalCarga = cStrings.sysLeft(dtDCC["DCCMOR"].ToString() + ", " + dtDCC["DCCCPT"].ToString() + ", " + dtDCC["DCCLOC"].ToString(), 50);
                            EtiVendaCab.CargaMorada = dtDCC["DCCMOR"].ToString();
                            EtiVendaCab.CargaLocalidade = dtDCC["DCCLOC"].ToString();
                            EtiVendaCab.CargaCodigoPostal = dtDCC["DCCCPT"].ToString();
                            EtiVendaCab.CargaCodPais = dtDCC["DCCPAI"].ToString();
                            EtiVendaCab.DataCarga = cConversions.sysMSSDateToDateTime(cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 21, cStrings.sMSSSEPACL));
                            EtiVendaCab.HoraCarga = cConversions.sysMSSTimeFormated(cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 22, cStrings.sMSSSEPACL), true);
                        }
                    }
                    else if (cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 16, cStrings.sMSSSEPACL) != "" && cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 27, cStrings.sMSSSEPACL) == "N")
                    {
                        // The additional address in ACL fields 15 to 19 is used only when field 27
                        // is "N" and field 16 is non-empty. An empty field 16 leaves the defaults.
                        EtiVendaCab.CargaEnderecoAdicional = true;
                        EtiVendaCab.LocalCarga = cStrings.sysLeft(cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 15, cStrings.sMSSSEPACL), 50);
                        EtiVendaCab.CargaMorada = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 16, cStrings.sMSSSEPACL);
                        EtiVendaCab.CargaLocalidade = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 17, cStrings.sMSSSEPACL);
                        EtiVendaCab.CargaCodigoPostal = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 18, cStrings.sMSSSEPACL);
                        EtiVendaCab.CargaCodPais = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 19, cStrings.sMSSSEPACL);
                        EtiVendaCab.DataCarga = cConversions.sysMSSDateToDateTime(cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 21, cStrings.sMSSSEPACL));
                        EtiVendaCab.HoraCarga = cConversions.sysMSSTimeFormated(cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 22, cStrings.sMSSSEPACL), true);
                    }
                    // Every unloading branch below sets the unloading date and time to the
                    // document's own (DCCDTA, DCCHOR).
                    if (cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 27, cStrings.sMSSSEPACL) == "S")
                    {
                        // With field 27 "S", unloading uses ACL fields 16, 18 and 17 in the order
                        // address, postal code, locality for the 50-character summary. Loading in
                        // that case used the customer or alternative address.
                        EtiVendaCab.LocalDescarga = cStrings.sysLeft(cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 16, cStrings.sMSSSEPACL) + ", " + cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 18, cStrings.sMSSSEPACL) + ", " + cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 17, cStrings.sMSSSEPACL), 50);
                        EtiVendaCab.DescargaMorada = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 16, cStrings.sMSSSEPACL);
                        EtiVendaCab.DescargaLocalidade = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 17, cStrings.sMSSSEPACL);
                        EtiVendaCab.DescargaCodigoPostal = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 18, cStrings.sMSSSEPACL);
                        EtiVendaCab.DescargaCodPais = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 19, cStrings.sMSSSEPACL);
                        EtiVendaCab.DataDescarga = cConversions.sysMSSDateToDateTime(dtDCC["DCCDTA"].ToString());
                        EtiVendaCab.HoraDescarga = cConversions.sysMSSTimeFormated(dtDCC["DCCHOR"].ToString(), true);
                    }
                    else if (dtDCC["DCCEMO"].ToString() != "" && dtDCC["DCCEMO"].ToString() != dtDCC["DCCMOR"].ToString())
                    {
                        // Same alternative-address test as for loading: DCCEMO must be non-empty
                        // and differ from DCCMOR.
                        EtiVendaCab.LocalDescarga = cStrings.sysLeft(dtDCC["DCCEMO"].ToString() + ", " + dtDCC["DCCECP"].ToString() + ", " + dtDCC["DCCELO"].ToString(), 50);
                        EtiVendaCab.DescargaMorada = dtDCC["DCCEMO"].ToString();
                        EtiVendaCab.DescargaLocalidade = dtDCC["DCCELO"].ToString();
                        EtiVendaCab.DescargaCodigoPostal = dtDCC["DCCECP"].ToString();
                        EtiVendaCab.DescargaCodPais = dtDCC["DCCEPA"].ToString();
                        EtiVendaCab.DataDescarga = cConversions.sysMSSDateToDateTime(dtDCC["DCCDTA"].ToString());
                        EtiVendaCab.HoraDescarga = cConversions.sysMSSTimeFormated(dtDCC["DCCHOR"].ToString(), true);
                    }
                    else
                    {
                        EtiVendaCab.LocalDescarga = cStrings.sysLeft(dtDCC["DCCMOR"].ToString() + ", " + dtDCC["DCCCPT"].ToString() + ", " + dtDCC["DCCLOC"].ToString(), 50);
                        EtiVendaCab.DescargaMorada = dtDCC["DCCMOR"].ToString();
                        EtiVendaCab.DescargaLocalidade = dtDCC["DCCLOC"].ToString();
                        EtiVendaCab.DescargaCodigoPostal = dtDCC["DCCCPT"].ToString();
                        EtiVendaCab.DescargaCodPais = dtDCC["DCCPAI"].ToString();
                        EtiVendaCab.DataDescarga = cConversions.sysMSSDateToDateTime(dtDCC["DCCDTA"].ToString());
                        EtiVendaCab.HoraDescarga = cConversions.sysMSSTimeFormated(dtDCC["DCCHOR"].ToString(), true);
                    }

                    // Origin warehouse: DOCArmazem "2" takes DCCARO, or DCCARD when DCCARO is
                    // empty. Otherwise DOCDirection "2" or "3" takes the salesman's ACL field 4 or
                    // 3. Any other case leaves the ERP default.
                    if (drDoc["DOCArmazem"].ToString() == "2")
                    {
                        EtiVendaCab.ArmazemOrigem = dtDCC["DCCARO"].ToString();
                        if (EtiVendaCab.ArmazemOrigem == "")
                        {
                            EtiVendaCab.ArmazemOrigem = dtDCC["DCCARD"].ToString();
                        }
                    }
                    else if (drDoc["DOCDirection"].ToString() == "2")
                    {
                        EtiVendaCab.ArmazemOrigem = cStrings.sysExtractString(drCurrentSalesman["USRACL"].ToString(), 4, cStrings.sMSSSEPACL);
                    }
                    else if (drDoc["DOCDirection"].ToString() == "3")
                    {
                        EtiVendaCab.ArmazemOrigem = cStrings.sysExtractString(drCurrentSalesman["USRACL"].ToString(), 3, cStrings.sMSSSEPACL);
                    }
                    bDocEntregaGUIC = (cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 26, cStrings.sMSSSEPACL) == "S");

                    if (cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 13, cStrings.sMSSSEPACL) != "")
                    {
                        // The AT document code is set only when field 13 is present, so an empty
                        // value never overwrites what the ERP prepared.
                        EtiVendaCab.ATDocCodeID = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 13, cStrings.sMSSSEPACL);
                    }

                    // A numeric DCCLCE picks a customer delivery address. Its name then replaces
                    // the LocalDescarga set above, because this step runs after the unloading
                    // block. A non-numeric or empty value sets direction 0.
                    if (int.TryParse(dtDCC["DCCLCE"].ToString(), out iIndex))
                    {
                        bool _bAlterou = false;
                        EtiVenda.AlteraDireccao(EtiVendaCab.CodEntidade, iIndex, ref _bAlterou);

                        // The key is "0", the customer number and the address number. The
                        // temporary reference is cleared after use.
                        EtiDireccao = EtiApp.Tabelas.Direccoes.Find(new string[] { "0", dtDCC["DCCCLI"].ToString(), dtDCC["DCCLCE"].ToString() });

                        if (!EtiDireccao.IsNew)
                            EtiVendaCab.LocalDescarga = EtiDireccao.Nome;

                        EtiDireccao = null;
                    }
                    else
                    {
                        EtiVendaCab.Direccao = 0;
                    }

                    // Payment condition: DCCCVD when it is given and is not EOT, otherwise the
                    // customer's own condition, otherwise CFGCondVendDefault.
                    if (dtDCC["DCCCVD"].ToString() == "" || dtDCC["DCCCVD"].ToString() == null || dtDCC["DCCCVD"].ToString() == cStrings.sEOT)
                    {
                        if (EtiCliente.CodCondPag != "")
                        {
                            EtiVendaCab.CodCondPag = EtiCliente.CodCondPag;
                        }
                        else
                        {
                            EtiVendaCab.CodCondPag = cDatabase.pGetParValue("CFGCondVendDefault");
                        }
                    }
                    else
                    {
                        EtiVendaCab.CodCondPag = dtDCC["DCCCVD"].ToString();
                    }

                    // With no DCCDTV the due date is the document date.
                    if (dtDCC["DCCDTV"].ToString() == "")
                    {
                        EtiVendaCab.DataVencimento = cConversions.sysMSSDateToDateTime(dtDCC["DCCDTA"].ToString());
                    }
                    else
                    {
                        EtiVendaCab.DataVencimento = cConversions.sysMSSDateToDateTime(dtDCC["DCCDTV"].ToString());
                    }

                    // For types "S" and "G" with no taxpayer number, the customer's number is
                    // written back into the caller's header row. The comparison below then treats
                    // them as equal.
                    if ((dtDCC["DCCTIP"].ToString() == "S" || dtDCC["DCCTIP"].ToString() == "G") && dtDCC["DCCNCT"].ToString() == "")
                    {
                        dtDCC["DCCNCT"] = EtiCliente.NumContrib;
                    }

                    // Final-consumer test, with && binding before ||: (field 48 is "PT" or field
                    // 26 is empty) and DCCNCT is empty or the first fixed value, or else field 48
                    // is "AO" and DCCNCT is the second fixed value.
                    if (dtDCC["DCCTSF"].ToString() != "FS")
                    {
                        // A taxpayer number that differs from the customer's is either replaced by
                        // the final-consumer label or copied with name and address as one-off
                        // buyer data.
                        if (dtDCC["DCCNCT"].ToString() != EtiCliente.NumContrib)
                        {
                            if ((cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 48, cStrings.sMSSSEPACL) == "PT" || cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 26, cStrings.sMSSSEPACL) == "") && (dtDCC["DCCNCT"].ToString() == "" || dtDCC["DCCNCT"].ToString() == "999999990") || (cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 48, cStrings.sMSSSEPACL) == "AO" && dtDCC["DCCNCT"].ToString() == "999999999"))
                            {
                                EtiVendaCab.CVDNumContrib = "CONSUMIDOR FINAL";
                                EtiVendaCab.CVDNome = "CONSUMIDOR FINAL";
                            }
                            else
                            {
                                EtiVendaCab.CVDNumContrib = dtDCC["DCCNCT"].ToString();
                                EtiVendaCab.CVDNome = dtDCC["DCCNOM"].ToString();
                                EtiVendaCab.CVDMorada = dtDCC["DCCMOR"].ToString();
                                EtiVendaCab.CVDLocalidade = dtDCC["DCCLOC"].ToString();
                                EtiVendaCab.CVDCodPostal = dtDCC["DCCCPT"].ToString();
                            }
                        }
                        else if ((cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 48, cStrings.sMSSSEPACL) == "PT" || cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 26, cStrings.sMSSSEPACL) == "") && (dtDCC["DCCNCT"].ToString() == "" || dtDCC["DCCNCT"].ToString() == "999999990") || (cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 48, cStrings.sMSSSEPACL) == "AO" && dtDCC["DCCNCT"].ToString() == "999999999"))
                        {
                            EtiVendaCab.CVDNumContrib = "CONSUMIDOR FINAL";
                            EtiVendaCab.CVDNome = "CONSUMIDOR FINAL";
                        }
                    }
                    else if ((cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 48, cStrings.sMSSSEPACL) == "PT" || cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 26, cStrings.sMSSSEPACL) == "") && (dtDCC["DCCNCT"].ToString() == "" || dtDCC["DCCNCT"].ToString() == "999999990") || (cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 48, cStrings.sMSSSEPACL) == "AO" && dtDCC["DCCNCT"].ToString() == "999999999"))
                    {
                        EtiVendaCab.CVDNumContrib = "CONSUMIDOR FINAL";
                    }
                    else
                    {
                        EtiVendaCab.CVDNumContrib = dtDCC["DCCNCT"].ToString();
                    }

                    // Header and early-payment discounts are parsed from strings with
                    // sysStringToDouble.
                    EtiVendaCab.DescontoCab = cConversions.sysStringToDouble(dtDCC["DCCDCG"].ToString());
                    EtiVendaCab.DescontoFin = cConversions.sysStringToDouble(dtDCC["DCCDPP"].ToString());
                    EtiVendaCab.NumRequisicao = dtDCC["DCCRQC"].ToString();
                    EtiVendaCab.AbrevSubZona = EtiCliente.AbrevSubZona;

                    // Market follows the customer's sub-zone market: 0 internal, 1 outside EU, 2
                    // intra-EU. Any other value leaves Mercado as it was.
                    switch ((byte)EtiCliente.MercadoSubZona)
                    {
                        case 0: EtiVendaCab.Mercado = EtiEnums.TpMercado.MercadoInterno; break;
                        case 1: EtiVendaCab.Mercado = EtiEnums.TpMercado.MercadoExternoForaEU; break;
                        case 2: EtiVendaCab.Mercado = EtiEnums.TpMercado.MercadoExternoIntraEU; break;
                    }

                    if (drDoc["DOCVndCli"].ToString() == "1")
                    {
                        // DOCVndCli "1" takes the customer's salesman. Otherwise DCCACL field 38
                        // is parsed again, as for new customers.
                        EtiVenda.AlteraVendedor(EtiCliente.CodigoVendedor, 1);
                    }
                    else
                    {
                        EtiVenda.AlteraVendedor(int.Parse(cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 38, cStrings.sMSSSEPACL).Replace(cStrings.sMSSETX.ToString(), "")), 1);
                    }

                    EtiVendaCab.Data = cConversions.sysMSSDateToDateTime(dtDCC["DCCDTA"].ToString());
                    EtiVendaCab.DataAbertura = cConversions.sysMSSDateToDateTime(dtDCC["DCCDTA"].ToString());
                    if (dtDCC["DCCDTE"].ToString() != "")
                    {
                        // Delivery date falls back to the document date when DCCDTE is empty.
                        EtiVendaCab.DataEntrega = cConversions.sysMSSDateToDateTime(dtDCC["DCCDTE"].ToString());
                    }
                    else
                    {
                        EtiVendaCab.DataEntrega = cConversions.sysMSSDateToDateTime(dtDCC["DCCDTA"].ToString());
                    }
                    EtiVendaCab.DataAlteracao = cConversions.sysMSSDateToDateTime(dtDCC["DCCDTA"].ToString());

                    // int.Parse throws on a non-numeric DCCNDC. NumExterno may be replaced below
                    // by a DCCSU field mapped to "3".
                    EtiVendaCab.Numero = int.Parse(dtDCC["DCCNDC"].ToString());
                    EtiVendaCab.NumExterno = dtDCC["DCCNDC"].ToString();

                    EtiVendaCab.Obs = dtDCC["DCCOBS"].ToString();
                    EtiVendaCab.Hora = cConversions.sysMSSTimeFormated(dtDCC["DCCHOR"].ToString(), false);
                    // The external total is the sum of DCCI1V, DCCI2V and DCCI3V.
                    EtiVendaCab.EVTotal = cConversions.sysStringToDouble(dtDCC["DCCI1V"].ToString()) + cConversions.sysStringToDouble(dtDCC["DCCI2V"].ToString()) + cConversions.sysStringToDouble(dtDCC["DCCI3V"].ToString());
                    EtiVendaCab.DataAlteracaoEstado = DateTime.Now;
                    // Credit limit checking is off for imported documents, and the number counts
                    // as already obtained, so the ERP keeps DCCNDC.
                    EtiVenda.ControlaPlafond = false;
                    EtiVenda.NumPreObtido = true;

                    // Each of DCCSU1 to DCCSU3 goes where its own parameter says: "2" vehicle (not
                    // for type "G"), "3" external number, "4" sub-zone (only when non-empty).
                    // Later fields win on the same target. If SU1 and SU3 both map to "3",
                    // NumExterno ends as DCCSU3.
                    strTmp = dtDCC["DCCSU1"].ToString();
                    string stMSSCmpAdi = cDatabase.pGetParValue("CFGCmpAdiDCCSU1");
                    switch (stMSSCmpAdi)
                    {
                        case "2": if (dtDCC["DCCTIP"].ToString() != "G") { EtiVendaCab.Viatura = strTmp; } break;
                        case "3": EtiVendaCab.NumExterno = strTmp; break;
                        case "4": if (strTmp != "") { EtiVendaCab.AbrevSubZona = strTmp; } break;
                    }

                    strTmp = dtDCC["DCCSU2"].ToString();
                    stMSSCmpAdi = cDatabase.pGetParValue("CFGCmpAdiDCCSU2");
                    switch (stMSSCmpAdi)
                    {
                        case "2": if (dtDCC["DCCTIP"].ToString() != "G") { EtiVendaCab.Viatura = strTmp; } break;
                        case "3": EtiVendaCab.NumExterno = strTmp; break;
                        case "4": if (strTmp != "") { EtiVendaCab.AbrevSubZona = strTmp; } break;
                    }

                    strTmp = dtDCC["DCCSU3"].ToString();
                    stMSSCmpAdi = cDatabase.pGetParValue("CFGCmpAdiDCCSU3");
                    switch (stMSSCmpAdi)
                    {
                        case "2": if (dtDCC["DCCTIP"].ToString() != "G") { EtiVendaCab.Viatura = strTmp; } break;
                        case "3": EtiVendaCab.NumExterno = strTmp; break;
                        case "4": if (strTmp != "") { EtiVendaCab.AbrevSubZona = strTmp; } break;
                    }

                    // Header user fields come back as a list. Any message aborts the import before
                    // the fields are applied.
                    dcc = pPreencheCamposUtilizador(dtDCC, "DCC", sMSSProductVersion, out sMsg);
                    if (sMsg != "")
                    {
                        throw (new Exception("Erro Campos de Utilizador: " + sMsg));
                    }

                    //  Campos adicionais do documento
                    for (int i = 0; i < dcc.Count; i++)
                    {
                        // Header fields are set by their sCampo name. Payment lines below use the
                        // numeric sIndica instead.
                        EtiVendaCab.set_CampoAdicional(dcc[i].sCampo, dcc[i].sValue);
                    }

                    if (!EtiVendaCab.IsNew)
                    {
                        EtiVenda.Lines.Clear();
                    }

                    // One filter picks the lot rows for a line by exercise, type, series, number
                    // and line number, filled with string.Format per line.
                    String sFiltro = "DCTEXR = '{0}' AND DCTTPD = '{1}' AND DCTSER = '{2}' AND DCTNDC = '{3}' AND DCTLIN = '{4}'";

                    int iLinha = 0;
                    double dQtdLote = 0;
                    DataRow[] rTmpDCT = null;

                    // Each line row makes one pAddLinha call, or one per lot. No lot table or no
                    // matching lot row passes a null lot row. iLinha and the accumulators go by
                    // ref, so the line numbering continues across calls.
                    foreach (DataRow dtLin in dtDCL)
                    {
                        drDCT = null;

                        if (dtDCT != null)
                        {
                            rTmpDCT = dtDCT.Select(string.Format(sFiltro, dtLin["DCLEXR"].ToString(), dtLin["DCLTPD"].ToString(), dtLin["DCLSER"].ToString(), dtLin["DCLNDC"].ToString(), dtLin["DCLLIN"].ToString()));

                            if (rTmpDCT.Length != 0)
                            {
                                // With exactly one lot row, that lot's quantity is kept for the
                                // quantity check below.
                                if (rTmpDCT.Length == 1)
                                {
                                    drDCT = rTmpDCT[0];

                                    pAddLinha(
                                        dtDCC,
                                        dtLin,
                                        drDCT,
                                        drDoc,
                                        drCurrentSalesman,
                                        bDocEntregaGUIC,
                                        ref iLinha,
                                        ref sIdCabs,
                                        ref sDocsPVA,
                                        ref sCabsPVA,
                                        ref strEnc,
                                        ref bItensRappel,
                                        sMSSProductVersion,
                                        out sMsg);

                                    if (sMsg != "")
                                    {
                                        throw (new Exception(sMsg));
                                    }
                                    dQtdLote = cConversions.sysStringToDouble(drDCT["DCTQTD"].ToString());
                                }
                                else if (rTmpDCT.Length > 1)
                                {
                                    // Several lot rows for one line are accepted only when
                                    // CFGUmLoteLinha is "1". Then each lot becomes its own ERP
                                    // line.
                                    if (cDatabase.pGetParValue("CFGUmLoteLinha") != "1")
                                    {
                                        throw (new Exception("Erro de configurações do MSS, deve ter configurado nas opções avançadas de documentos o parametro 'Um lote por linha' = Sim"));
                                    }
                                    else
                                    {
                                        dQtdLote = 0;
                                        foreach (DataRow rtmpDCT1 in rTmpDCT)
                                        {
                                            pAddLinha(
                                                dtDCC,
                                                dtLin,
                                                rtmpDCT1,
                                                drDoc,
                                                drCurrentSalesman,
                                                bDocEntregaGUIC,
                                                ref iLinha,
                                                ref sIdCabs,
                                                ref sDocsPVA,
                                                ref sCabsPVA,
                                                ref strEnc,
                                                ref bItensRappel,
                                                sMSSProductVersion,
                                                out sMsg);

                                            if (sMsg != "")
                                            {
                                                throw (new Exception(sMsg));
                                            }
                                            // Lot quantities are summed here. Lots 2.5 and 1.5 on
                                            // a line with DCLQTD 4 pass the check below, but on
                                            // DCLQTD 3 they fail.
                                            dQtdLote += cConversions.sysStringToDouble(rtmpDCT1["DCTQTD"].ToString());
                                        }
                                    }
                                }
                                // The lot quantities must add up to the line's DCLQTD, to 6
                                // decimals so that floating residue in the sum does not count.
                                // With one lot, its quantity must equal the line quantity. With
                                // several lots, their sum must. This check is skipped when no lot
                                // rows match the line.
                                if (Math.Round(dQtdLote - cConversions.sysStringToDouble(dtLin["DCLQTD"].ToString()), 6) != 0)
                                {
                                    throw (new Exception("Erro de configurações do MSS - Quantidade do lote diferente da quantidade da linha, deve ter configurado no separador stock do documento o parametro 'Controla stock em lotes' = Sim"));
                                }
                            }
                            else
                            {
                                pAddLinha(
                                    dtDCC,
                                    dtLin,
                                    drDCT,
                                    drDoc,
                                    drCurrentSalesman,
                                    bDocEntregaGUIC,
                                    ref iLinha,
                                    ref sIdCabs,
                                    ref sDocsPVA,
                                    ref sCabsPVA,
                                    ref strEnc,
                                    ref bItensRappel,
                                    sMSSProductVersion,
                                    out sMsg);

                                if (sMsg != "")
                                {
                                    throw (new Exception(sMsg));
                                }
                            }
                        }
                        else
                        {
                            pAddLinha(
                                    dtDCC,
                                    dtLin,
                                    drDCT,
                                    drDoc,
                                    drCurrentSalesman,
                                    bDocEntregaGUIC,
                                    ref iLinha,
                                    ref sIdCabs,
                                    ref sDocsPVA,
                                    ref sCabsPVA,
                                    ref strEnc,
                                    ref bItensRappel,
                                    sMSSProductVersion,
                                    out sMsg);

                            if (sMsg != "")
                            {
                                throw (new Exception(sMsg));
                            }
                        }
                    }

                    // Fuel data is written once, after all lines are in, using the whole line set.
                    if (sRefComb != "")
                    {
                        // A false return and a non-empty message are both fatal, and the false
                        // return has its own fixed message.
                        if (!Combustiveis(sRefComb, dtDCL, out sMsg))
                        {
                            throw new Exception("Erro ao inserir os dados relativos aos combustiveis!");
                        }
                        else if (sMsg != "")
                        {
                            throw new Exception(sMsg);
                        }
                    }


                    // The rappel reference line is a text line after the last item. It has no
                    // warehouse and moves no stock, and its description is built from the shared
                    // Order header.
                    if (bItensRappel)
                    {
                        iLinha = iLinha + 1;
                        EtiVenda.AddLin(ref iLinha);
                        EtiVenda.Lines[iLinha].DescArtigo = "Reg. encomenda : Sec. " + Order.Cabecalho.CodSeccao + " - " + Order.Cabecalho.CodExercicio + " - " + Order.Cabecalho.AbrevTpDoc + " - " + Order.Cabecalho.NumeroStr;
                        EtiVenda.Lines[iLinha].CodArmazem = "";
                        EtiVenda.Lines[iLinha].NaoMovimentaStk = true;
                        EtiVenda.CalculaDesconto(iLinha, true);
                        EtiVenda.CalculaTotal(iLinha, ref bRecalcComissoes);
                    }

                    // Totals are computed here before the total check, so the check compares
                    // against the ERP's own total.
                    EtiVenda.CalculaTotais();

                    double dTotDif = 0;

                    if (dtDCC["DCCTIP"].ToString() != "G") // Nas guias de transporte não é feita esta validação, a razão é que nas guias o valor do documento é sempre 0
                    {
                        // An exact mismatch is first rounded to 2 decimals. A difference under
                        // half a cent rounds to 0 and is accepted with no adjustment.
                        if (EtiVendaCab.Total != cConversions.sysStringToDouble(dtDCC["DCCTDC"].ToString()))
                        {
                            dTotDif = Math.Round(cConversions.sysStringToDouble(dtDCC["DCCTDC"].ToString()) - EtiVendaCab.Total, 2);
                            if (dTotDif != 0)
                            {
                                // An adjustment line is added only when CFGLinhaAcerto is "1" and
                                // the absolute difference is within CFGLinhaAcertoMargem. Any
                                // other difference aborts with both totals in the message.
                                if (cDatabase.pGetParValue("CFGLinhaAcerto") == "1" && Math.Abs(dTotDif) <= cConversions.sysStringToDouble(cDatabase.pGetParValue("CFGLinhaAcertoMargem")))
                                {
                                    iLinha = iLinha + 1;
                                    EtiVenda.AddLin(ref iLinha);
                                    // The sign goes in the quantity and the price stays positive.
                                    // A source total 100.00 against 99.98 gives quantity 1 at
                                    // 0.02, and 99.98 against 100.00 gives quantity -1 at 0.02.
                                    if (dTotDif > 0)
                                    {
                                        EtiVenda.AlteraTipoLinha(iLinha, EtiEnums.TpLinha.Servicos, 1, false);
                                    }
                                    else
                                    {
                                        dTotDif = dTotDif * -1;
                                        EtiVenda.AlteraTipoLinha(iLinha, EtiEnums.TpLinha.Servicos, -1, false);
                                    }

                                    EtiVenda.AlteraPrecoUnitario(iLinha, dTotDif, ref bMargemValida);
                                    if (strEnc != "")
                                    {
                                        EtiVenda.Lines[iLinha].SetDocAssociadoExterno(strEnc, "Rapel");
                                    }
                                    // Line total and document totals are computed again so the
                                    // saved total includes the adjustment.
                                    EtiVenda.CalculaTotal(iLinha, ref bRecalcComissoes);
                                    EtiVenda.CalculaTotais();
                                }
                                else
                                {
                                    throw (new Exception(string.Concat("Erro de validação do total do documento. Total MSS = ", dtDCC["DCCTDC"].ToString(), ", total no Eticadata = ", EtiVendaCab.Total.ToString())));
                                }
                            }
                        }
                    }

                    // Pagamentos
                    iLinhaPag = 1;
                    if (dtDCP != null && dtDCP.Length != 0)
                    {
                        if (!EtiVendaCab.IsNew)
                        {
                            EtiVenda.LinesPag.Clear();
                            EtiVenda.CalculaTotaisPag();
                        }

                        foreach (DataRow drDCP in dtDCP)
                        {
                            if (iLinhaPag > 1)
                            {
                                EtiVenda.AddLinPag(ref iLinhaPag);
                            }

                            EtiVenda.LinhaPag(iLinhaPag).AbrevTpMovPagTes = drDCP["DCPTIP"].ToString();
                            EtiVenda.LinhaPag(iLinhaPag).DataMov = cConversions.sysMSSDateToDateTime(dtDCC["DCCDTA"].ToString());

                            #region Registo Cheque
                            // A positive cheque amount makes a cheque payment. Otherwise a
                            // positive DCPVLD makes a cash payment, and anything else is recorded
                            // with DCPVLO. In all three, USRCaixa is used first, then the
                            // salesman's account for that kind.
                            if (cConversions.sysStringToDouble(drDCP["DCPVLC"].ToString()) > 0)
                            {
                                if (drCurrentSalesman["USRCaixa"].ToString() != "")
                                {
                                    EtiVenda.LinhaPag(iLinhaPag).CodContaTes = drCurrentSalesman["USRCaixa"].ToString();
                                }
                                else
                                {
                                    EtiVenda.LinhaPag(iLinhaPag).CodContaTes = drCurrentSalesman["USRContaCheque"].ToString();
                                }
                                EtiVenda.LinhaPag(iLinhaPag).AbrevBanco = drDCP["DCPBAN"].ToString();

                                // Cheque value date is set only when DCPDTC is present. Cash and
                                // other payments always take the document date.
                                if (drDCP["DCPDTC"].ToString() != "")
                                {
                                    EtiVenda.LinhaPag(iLinhaPag).DataValor = cConversions.sysMSSDateToDateTime(drDCP["DCPDTC"].ToString());
                                }

                                EtiVenda.LinhaPag(iLinhaPag).Documento = drDCP["DCPNMC"].ToString();
                                EtiVenda.LinhaPag(iLinhaPag).Valor = cConversions.sysStringToDouble(drDCP["DCPVLC"].ToString());
                            }
                            #endregion
                            #region Registo Dinheiro
                            else
                            {
                                EtiVenda.LinhaPag(iLinhaPag).DataValor = cConversions.sysMSSDateToDateTime(dtDCC["DCCDTA"].ToString());

                                if (cConversions.sysStringToDouble(drDCP["DCPVLD"].ToString()) > 0)
                                {
                                    if (drCurrentSalesman["USRCaixa"].ToString() != "")
                                    {
                                        EtiVenda.LinhaPag(iLinhaPag).CodContaTes = drCurrentSalesman["USRCaixa"].ToString();
                                    }
                                    else
                                    {
                                        EtiVenda.LinhaPag(iLinhaPag).CodContaTes = drCurrentSalesman["USRContaNumer"].ToString();
                                    }
                                    EtiVenda.LinhaPag(iLinhaPag).Valor = cConversions.sysStringToDouble(drDCP["DCPVLD"].ToString());
                                }
                                else
                                {
                                    if (drCurrentSalesman["USRCaixa"].ToString() != "")
                                    {
                                        EtiVenda.LinhaPag(iLinhaPag).CodContaTes = drCurrentSalesman["USRCaixa"].ToString();
                                    }
                                    else
                                    {
                                        EtiVenda.LinhaPag(iLinhaPag).CodContaTes = drCurrentSalesman["USRContaOutros"].ToString();
                                    }
                                    EtiVenda.LinhaPag(iLinhaPag).Valor = cConversions.sysStringToDouble(drDCP["DCPVLO"].ToString());
                                }
                            }
                            #endregion

                            // User fields are read for each payment row, and any message aborts
                            // the import.
                            dcp = pPreencheCamposUtilizador(drDCP, "DCP", sMSSProductVersion, out sMsg);
                            if (sMsg != "")
                            {
                                throw (new Exception("Erro Campos de Utilizador: " + sMsg));
                            }

                            for (int iCampoAdicional = 0; iCampoAdicional < dcp.Count; iCampoAdicional++)
                            {
                                // sIndica is converted to a number and cast to short to pick the
                                // additional field slot on the payment line.
                                EtiVenda.LinhaPag(iLinhaPag).set_CampoAdicional((short)cConversions.sysStringToInt(dcp[iCampoAdicional].sIndica), dcp[iCampoAdicional].sValue);
                            }

                            iLinhaPag++;
                        }

                        // Payment totals are computed once, after all payment rows are filled.
                        EtiVenda.CalculaTotaisPag();
                    }
                }

                // DCCANU "S" saves the document as cancelled. It is still validated and saved
                // below.
                if (dtDCC["DCCANU"].ToString() == "S")
                {
                    EtiVenda.AlteraStatusAnulado(true);
                }

                // Saving happens only after ERP validation passes. A failed validation with no ERP
                // error code becomes "Erro desconhecido".
                if (EtiVenda.Validate(false))
                {
                    // parametro que valida se o documento existe ou não
                    if ((!EtiVendaCab.IsNew && dtDCC["DCCANU"].ToString() == "N") || EtiVendaCab.IsNew)
                    {
                        // A non-empty DCCSIG marks the document as a SAF-T import and passes its
                        // signature data. The indicator is "0240" unless DCCACL field 2 gives one.
                        if (dtDCC["DCCSIG"].ToString() != "")
                        {
                            EtiVenda.ImportacaoSAFT = true;

                            string strIndicador = "0240";

                            if (cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 2, cStrings.sMSSSEPACL) != "")
                            {
                                strIndicador = cStrings.sysExtractString(dtDCC["DCCACL"].ToString(), 2, cStrings.sMSSSEPACL);
                            }

                            // The fourth argument reads as type, space, series, slash and number,
                            // e.g. "FT A/15" for type FT, series A, number 15.
                            EtiVenda.AlteraInfoCertificacao(strIndicador, dtDCC["DCCSIV"].ToString(), dtDCC["DCCSIG"].ToString(), dtDCC["DCCTPD"].ToString() + " " + dtDCC["DCCSER"].ToString() + "/" + dtDCC["DCCNDC"].ToString());
                        }

                        // Pauses 100 ms before each save.
                        Thread.Sleep(100);

                        // When pAddLinha gathered pre-sale data, the save goes with an XML
                        // wrapper. The wrapper has idcabs and iddocs attributes and the collected
                        // sCabsPVA content inside a Vendas element.
                        if (sCabsPVA != "")
                        {
                            sXML = "<Vendas idcabs=\"" + sIdCabs + "\" iddocs=\"" + sDocsPVA + "\">";
                            sXML += "\r\n";
                            sXML += sCabsPVA;
                            sXML += "\r\n";
                            sXML += "</Vendas>";

                            EtiApp.Movimentos.MovVendas.Update(ref EtiVenda, ref bSTKImpeditivo, true, EtiEnums.TpLigacaoExtra.PreVendas, sXML);
                        }
                        else
                        {
                            EtiApp.Movimentos.MovVendas.Update(ref EtiVenda, ref bSTKImpeditivo, true);
                        }
                    }
                    else
                    {
                        EtiApp.Movimentos.MovVendas.Update(ref EtiVenda, ref bSTKImpeditivo, true);
                    }

                    // Update reports problems through the error code, not by throwing, so a
                    // non-empty code is turned into an exception here.
                    if (EtiVenda.EtiErrorCode != "")
                    {
                        sMsg = string.Concat(EtiVenda.EtiErrorCode, " - ", EtiVenda.EtiErrorDescription);
                        throw (new Exception(sMsg));
                    }
                }
                else
                {
                    if (EtiVenda.EtiErrorCode != "")
                    {
                        sMsg = string.Concat(EtiVenda.EtiErrorCode, " - ", EtiVenda.EtiErrorDescription);
                        throw (new Exception(sMsg));
                    }
                    sMsg = "Erro desconhecido";
                    throw (new Exception(sMsg));
                }

                // The API is restarted after every saved document. A message from the restart
                // makes the method return false even though the document has already been saved.
                pRestartAPI(out sMsg);
                if (sMsg != "")
                {
                    throw (new Exception(sMsg));
                }
            }
            catch (Exception e)
            {
                // Every failure above, including parse errors and ERP errors, ends here as the
                // returned message, and no exception leaves the method.
                sMsg = e.Message;
            }
            finally
            {
                // The shared customer, order and sale objects are always cleared, so the next call
                // starts without leftover state even after a failure.
                EtiCliente = null;
                Order = null;
                EtiVenda = null;
            }

            // Success is judged only by an empty message.
            return sMsg == "";
        }
    }
}
