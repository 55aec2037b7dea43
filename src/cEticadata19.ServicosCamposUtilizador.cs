/*
 * Imports one service order into the ERP as a workshop repair document and reports success through
 * its return value and an error message. pServicos takes the header row, equipment rows and item
 * rows, plus tables of materials and serial numbers or lots. It finds the repair document by
 * series, type, terminal and number, or creates it. It then fills the header, maps the row status
 * to status codes read from parameters, and writes user fields built by pPreencheCamposUtilizador.
 * Next it registers or attaches equipment, matches or creates one activity per item, and adds
 * material lines for newly created activities. Finally it totals, validates and saves the document
 * and restarts the API. It shares static state with the rest of the class: EtiApp, Company,
 * EtiCliente and the counter iTotalDocs.
 */
using System;                               // IntPtr
using System.Windows.Forms;                 // Messagebox e Application
using System.Data;                         // Datatable, Datarow, Bibliotecas  IDataReader DataTable
using System.Collections.Generic;          // List<> (Bibliotecas adicionadas por defeito pelo Visual Studio)
using System.Linq;
using SQLiteUtils;
using MSSDUtils;

//---------------------------------------------------------------------
using Eticadata.ERP;                        // Mostra a lista das classes do Eticadata ERP
using MSSDriver;

namespace ZalnoLin
{
    public partial class cEticadata19
    {
        /// <summary>Integração de Serviços - Integração Single Row</summary>
        /// <param name="dtSRV">Linha DataRow da Tabela de Cabec</param>
        /// <param name="dtSEQ">Linha DataRow da Tabela de Equips</param>
        /// <param name="dtSIT">Linha DataRow da Tabela de Itens</param>
        /// <param name="sMsg">Texto de saída de erros</param>
        /// <returns>True ou false com o conteudo da exportação</returns>
        public static bool pServicos(DataRow dtSRV, DataRow[] dtSEQ, DataRow[] dtSIT, DataTable dtSMT, DataTable dtSLN, DataRow drCurrentSalesman, cSQLiteDatabase srv_database, string sMSSProductVersion, int iTerminal, out string sMsg)
        {
            // Receives the messages produced by the Validate calls on the equipment and the
            // document; nothing in this method reads the list afterwards.
            List<string> lstErros = new List<string>();
            // The method's result is whether this string is still empty at the end, so every
            // failure path puts its text here, mostly by throwing into the catch below.
            sMsg = "";

            MovAPVReparacao oApvRep = null;
            APVEquipamento Equip = null;
            MovAPVReparacaoItensActividade Act = null;
            MovAPVReparacaoLin Lin = null;
            MovAPVReparacaoLinNrSerie linNumSer = null;
            Funcionario objFunc = null;
            List<camposUtilizador> arrCampos = new List<camposUtilizador>();
            // Incremented before any validation, so the shared counter includes orders that later
            // fail.
            iTotalDocs++;

            try
            {
                // Used as the document type whenever the series field carries no type prefix.
                string tipoDoc = "SRVC";
                string serieDoc = dtSRV["SRVSER"].ToString();
                int numeroDoc = cConversions.sysStringToInt(dtSRV["SRVNDC"].ToString());
                string terminalDoc = dtSRV["SRVEXR"].ToString();

                // A series such as "ORC.A1" is split at its first dot into type "ORC" and series
                // "A1", and "X.Y.Z" gives type "X" and series "Y.Z". With no dot, or a dot in the
                // first position, the type stays "SRVC" and the series is left whole.
                if (serieDoc.IndexOf(".") > 0)
                {
                    tipoDoc = serieDoc.Substring(0, serieDoc.IndexOf("."));
                    serieDoc = serieDoc.Substring(serieDoc.IndexOf(".") + 1, serieDoc.Length - (serieDoc.IndexOf(".") + 1));
                }
                // Stores the active company in a class-level field shared with other members of
                // the class.
                Company = EtiApp.ActiveEmpresa;

                // Set only when the document is created here; the item loop uses it to clear the
                // activities that the defaults create before the first item is matched.
                bool bIsNew = false;
                if (dtSRV != null)
                {
                    // The technician code of the current salesman selects the employee whose
                    // department is copied onto the header, every activity and every material
                    // line.
                    objFunc = EtiApp.TabelasAutoGest.Funcionarios.Find(cConversions.sysStringToInt(drCurrentSalesman["USRTecnico"].ToString()));
                    // Find is expected to return an object even when nothing exists; a header
                    // number of 0 is what marks the document as not found.
                    oApvRep = EtiApp.MovimentosAPV.MovAPVReparacoes.Find(serieDoc, tipoDoc, terminalDoc, numeroDoc);
                    if (oApvRep.Cabecalho.Numero == 0)
                    {
                        // Only a newly created document gets its header filled from the row, so
                        // re-importing an existing document keeps its client, dates and address.
                        oApvRep = EtiApp.MovimentosAPV.MovAPVReparacoes.GetNew(serieDoc, tipoDoc, terminalDoc);
                        oApvRep.SetDefaultValues();
                        // The client must exist in the ERP; if it does not, the exception below
                        // ends the import with that message and nothing is saved.
                        EtiCliente = EtiApp.Tabelas.Clientes.Find(cConversions.sysStringToInt(dtSRV["SRVCLI"].ToString()));
                        if (EtiCliente == null)
                        {
                            // Caught by the handler at the end of the method, which turns the text
                            // into the returned error message.
                            throw new Exception("Cliente " + dtSRV["SRVCLI"].ToString() + " não encontrado na base de dados");

                        }

                        oApvRep.Cabecalho.Numero = numeroDoc;
                        oApvRep.Cabecalho.NumeroStr = numeroDoc.ToString();
                        // For example, type "SRVC" and number 15 give the internal reference "SRVC
                        // 15".
                        oApvRep.Cabecalho.DocumReparacaoInterna = tipoDoc + " " + numeroDoc.ToString();

                        oApvRep.Cabecalho.CodTipoAPV = dtSRV["SRVSTP"].ToString();
                        oApvRep.Cabecalho.Descricao = dtSRV["SRVDPB"].ToString();
                        // The opening date comes from SRVDTR, while the entry date and the
                        // movement date both come from SRVDTA.
                        oApvRep.Cabecalho.DataAbertura = cConversions.sysMSSDateToDateTime(dtSRV["SRVDTR"].ToString());
                        oApvRep.Cabecalho.DataEntrada = cConversions.sysMSSDateToDateTime(dtSRV["SRVDTA"].ToString());
                        oApvRep.Cabecalho.HoraEntrada = cConversions.sysMSSTimeFormated(dtSRV["SRVHRA"].ToString(), true);
                        oApvRep.Cabecalho.DataMov = cConversions.sysMSSDateToDateTime(dtSRV["SRVDTA"].ToString());
                        oApvRep.Cabecalho.CodDepartamento = objFunc.CodDepartamento;
                        oApvRep.Cabecalho.CodFuncionario = cConversions.sysStringToInt(drCurrentSalesman["USRTecnico"].ToString());
                        oApvRep.Cabecalho.NomeContacto = "";
                        oApvRep.Cabecalho.NomeFornecedorCmpDef = "";
                        oApvRep.Cabecalho.CodEntidade = cConversions.sysStringToInt(dtSRV["SRVCLI"].ToString());
                        // The contact fields below are assigned after AlteraCliente, so they
                        // overwrite whatever that call leaves in them with the values from the
                        // service row.
                        oApvRep.AlteraCliente(cConversions.sysStringToInt(dtSRV["SRVCLI"].ToString()), true);
                        // The delivery address index is set only when the row provides one;
                        // otherwise the value left by AlteraCliente stays.
                        if (dtSRV["SRVLCE"].ToString() != "")
                        {
                            oApvRep.Cabecalho.Direccao = cConversions.sysStringToInt(dtSRV["SRVLCE"].ToString());
                        }

                        oApvRep.Cabecalho.CVDCodPostal = dtSRV["SRVCPT"].ToString();
                        oApvRep.Cabecalho.CVDEmail = dtSRV["SRVCEM"].ToString();
                        oApvRep.Cabecalho.CVDLocalidade = dtSRV["SRVLOC"].ToString();
                        oApvRep.Cabecalho.CVDMorada = dtSRV["SRVMOR"].ToString();
                        oApvRep.Cabecalho.CVDNome = dtSRV["SRVNOM"].ToString();
                        oApvRep.Cabecalho.CVDNumContrib = dtSRV["SRVNCT"].ToString();
                        oApvRep.Cabecalho.CVDTelefone = dtSRV["SRVCTM"].ToString();
                        bIsNew = true;
                    }

                    // Applies to new and existing documents alike: the ready date and time are
                    // recorded only when the order is closed ("F") and carries an end date.
                    if (dtSRV["SRVDTF"].ToString() != "" && dtSRV["SRVSTS"].ToString() == "F")
                    {
                        oApvRep.Cabecalho.DataPronto = cConversions.sysMSSDateToDateTime(dtSRV["SRVDTF"].ToString());
                        oApvRep.Cabecalho.HoraPronto = cConversions.sysMSSTimeFormated(dtSRV["SRVHRF"].ToString(), true);
                    }

                    // An empty observation in the row leaves any existing observation on the
                    // document untouched.
                    if (dtSRV["SRVOBS"].ToString() != "")
                    {
                        oApvRep.Cabecalho.Obs = dtSRV["SRVOBS"].ToString();
                    }

                    // 7522 - Estados de Tratamento - 22-05-2017 -> Estado Fechado do MSS passa a Estado definido no PAR
                    //        CFGFieldCodEstFechadoETI do Eticadata
                    switch (dtSRV["SRVSTS"].ToString())
                    {
                        // Fechado
                        case "F":
                            // Each status case copies a status code from its own parameter and
                            // stamps today's date as the change date. An empty parameter leaves
                            // the current status unchanged, and a status outside "F", "P" and "A"
                            // changes nothing.
                            if (MSSDatabase.cDatabase.pGetParValue("CFGFieldCodEstFechadoETI") != "")
                            {
                                oApvRep.Cabecalho.CodEstado = MSSDatabase.cDatabase.pGetParValue("CFGFieldCodEstFechadoETI");
                                oApvRep.Cabecalho.DataAlteracaoEstado = DateTime.Today;
                            }
                            else if (dtSRV["SRVDTF"].ToString() != "")
                            {
                                oApvRep.Cabecalho.DataPronto = cConversions.sysMSSDateToDateTime(dtSRV["SRVDTF"].ToString());
                                oApvRep.Cabecalho.HoraPronto = cConversions.sysMSSTimeFormated(dtSRV["SRVHRF"].ToString(), true);
                            }
                            break;
                        // Pendente
                        case "P":
                            if (MSSDatabase.cDatabase.pGetParValue("CFGFieldCodEstPendenteETI") != "")
                            {
                                oApvRep.Cabecalho.CodEstado = MSSDatabase.cDatabase.pGetParValue("CFGFieldCodEstPendenteETI");
                                oApvRep.Cabecalho.DataAlteracaoEstado = DateTime.Today;
                            }
                            break;
                        // Em Execução Aberto
                        case "A":
                            if (MSSDatabase.cDatabase.pGetParValue("CFGFieldCodEstAbertoETI") != "")
                            {
                                oApvRep.Cabecalho.CodEstado = MSSDatabase.cDatabase.pGetParValue("CFGFieldCodEstAbertoETI");
                                oApvRep.Cabecalho.DataAlteracaoEstado = DateTime.Today;
                            }
                            break;
                    }

                    // Se se trata de uma anulação e existe um estado criado no PAR então colocar o doc. com esse estado.
                    // Caso contrário colocar o Cabec->Anulado = True
                    if (dtSRV["SRVANU"].ToString() == "S")
                    {

                        // For a cancelled order, the configured status replaces whatever the
                        // switch above set; without that parameter the document is instead flagged
                        // as cancelled.
                        if (MSSDatabase.cDatabase.pGetParValue("CFGFieldCodEstAnuladoETI") != "")
                        {
                            oApvRep.Cabecalho.CodEstado = MSSDatabase.cDatabase.pGetParValue("CFGFieldCodEstAnuladoETI");
                            oApvRep.Cabecalho.DataAlteracaoEstado = DateTime.Today;
                        }
                        else
                        {
                            // Inside this branch SRVANU is always "S", so the flag is always set
                            // to true here.
                            oApvRep.Cabecalho.Anulado = dtSRV["SRVANU"].ToString() == "S";
                        }
                    }

                    // Existing documents without a technician get the current salesman's
                    // technician code.
                    if (oApvRep.Cabecalho.CodFuncionario == 0)
                        oApvRep.Cabecalho.CodFuncionario = cConversions.sysStringToInt(drCurrentSalesman["USRTecnico"].ToString());

                    // The repair report becomes the solution text only on closed orders.
                    if (dtSRV["SRVRPT"].ToString() != "" && dtSRV["SRVSTS"].ToString() == "F")
                    {
                        oApvRep.Cabecalho.Solucao = dtSRV["SRVRPT"].ToString();
                    }

                    // Campos de utilizador
                    arrCampos = pPreencheCamposUtilizador(dtSRV, "SRV", sMSSProductVersion, out sMsg);
                    // The helper returns null and sets the message when it fails, so this check
                    // must come before the loop below uses the list.
                    if (sMsg != "")
                    {
                        throw new Exception("Erro Campos de Utilizador: " + sMsg);

                    }

                    // Each pair is written as an additional header field by name and value; the
                    // index that the helper also stores is not used here.
                    for (int i = 0; i < arrCampos.Count; i++)
                    {
                        oApvRep.set_CampoAdicionalCab(arrCampos[i].sCampo, arrCampos[i].sValue);
                    }

                    // Equipment rows with a blank key are skipped.
                    if (dtSEQ != null)
                    {
                        foreach (DataRow dtEquip in dtSEQ)
                        {
                            if (dtEquip["SEQEQP"].ToString() != "")
                            {
                                // A key unknown to the ERP yields an object flagged IsNew, which
                                // is filled and saved before it is attached to the document.
                                Equip = EtiApp.TabelasAPV.Equipamentos.Find(dtEquip["SEQEQP"].ToString());
                                if (Equip.IsNew == true)
                                {
                                    Equip.Chave = dtEquip["SEQEQP"].ToString();
                                    Equip.NumSerie1 = dtEquip["SEQESN"].ToString();

                                    // When the row has no serial number, the equipment key doubles
                                    // as its first serial number.
                                    if (Equip.NumSerie1 == "")
                                        Equip.NumSerie1 = Equip.Chave;

                                    // Caso a data de abertura do equipamento estiver preenchida atribui-se ao equipamento.
                                    if (dtEquip["SEQEDI"].ToString() != "")
                                    {
                                        Equip.DataAbertura = cConversions.sysMSSDateTimeToDateTime(dtEquip["SEQEDI"].ToString());
                                    }
                                    // Type, brand and model are not in the row; they come from
                                    // configuration parameters, and the type is converted to an
                                    // integer.
                                    Equip.TipoEquipamento = cConversions.sysStringToInt(MSSDatabase.cDatabase.pGetParValue("CFGFieldCodTipoEquiETI"));
                                    Equip.CodMarca = MSSDatabase.cDatabase.pGetParValue("CFGFieldCodMarcaEquiETI");
                                    Equip.CodModelo = MSSDatabase.cDatabase.pGetParValue("CFGFieldCodModeloEquiETI");
                                    // Validation must pass before Update. An error code reported
                                    // by either step is raised as an exception that aborts the
                                    // whole order.
                                    if (Equip.Validate(ref lstErros))
                                    {
                                        // Fix 3-Sep micro-sleep to prevent deadlock. No adverse behaviours have been spotted.
                                        System.Threading.Thread.Sleep(100);
                                        EtiApp.TabelasAPV.Equipamentos.Update(ref Equip);
                                        if (Equip.EtiErrorCode != "")
                                        {
                                            throw new Exception(Equip.EtiErrorCode + " - " + Equip.EtiErrorDescription);
                                        }
                                    }
                                    else
                                    {
                                        if (Equip.EtiErrorCode != "")
                                        {
                                            throw new Exception(Equip.EtiErrorCode + " - " + Equip.EtiErrorDescription);
                                        }

                                        // Validation failed without the ERP supplying an error
                                        // code.
                                        throw new Exception("Erro desconhecido");
                                    }

                                    // Only equipment that was saved without error reaches this
                                    // point and gets attached.
                                    oApvRep.AlteraEquipamento(Equip.Chave);
                                }
                                else if (oApvRep.Cabecalho.ChaveEquipamento.Trim().ToUpper() != dtEquip["SEQEQP"].ToString().Trim().ToUpper())
                                {
                                    // Known equipment is attached only when its key differs from
                                    // the one already on the header, compared after trimming and
                                    // ignoring case.
                                    oApvRep.AlteraEquipamento(dtEquip["SEQEQP"].ToString());
                                    // If the document has no client at this point, the client and
                                    // contact fields are filled from the row exactly as for a new
                                    // document.
                                    if (oApvRep.Cabecalho.CodEntidade == 0)
                                    {
                                        oApvRep.Cabecalho.CodEntidade = cConversions.sysStringToInt(dtSRV["SRVCLI"].ToString());
                                        oApvRep.AlteraCliente(cConversions.sysStringToInt(dtSRV["SRVCLI"].ToString()), true);
                                        if (dtSRV["SRVLCE"].ToString() != "")
                                        {
                                            oApvRep.Cabecalho.Direccao = cConversions.sysStringToInt(dtSRV["SRVLCE"].ToString());
                                        }

                                        oApvRep.Cabecalho.CVDCodPostal = dtSRV["SRVCPT"].ToString();
                                        oApvRep.Cabecalho.CVDEmail = dtSRV["SRVCEM"].ToString();
                                        oApvRep.Cabecalho.CVDLocalidade = dtSRV["SRVLOC"].ToString();
                                        oApvRep.Cabecalho.CVDMorada = dtSRV["SRVMOR"].ToString();
                                        oApvRep.Cabecalho.CVDNome = dtSRV["SRVNOM"].ToString();
                                        oApvRep.Cabecalho.CVDNumContrib = dtSRV["SRVNCT"].ToString();
                                        oApvRep.Cabecalho.CVDTelefone = dtSRV["SRVCTM"].ToString();
                                    }
                                }
                            }
                        }
                    }

                    // Each item row maps to one activity: it is either matched to an existing
                    // activity or a new one is created. Only new activities receive materials.
                    if (dtSIT != null)
                    {
                        bool bAddNewActivity = false;
                        bool bFirstLineIsZero = false;
                        bool bFuncionarioActivity = false;
                        foreach (DataRow dtAct in dtSIT)
                        {
                            // These flags are reset for each item.
                            bFirstLineIsZero = false;
                            // True means "no existing activity matched this item yet"; the search
                            // loop sets it to false on a match, and otherwise a new activity is
                            // created.
                            bFuncionarioActivity = true;
                            bAddNewActivity = false;

                            // Ticket #28840
                            if (bIsNew == true && dtAct == dtSIT[0])
                            {
                                // On a new document, any activities created by defaults are wiped
                                // before the first item is matched.
                                oApvRep.Actividades.RemoveAll();
                            }

                            // Counts the child activities, those with NodoPai not 0. An item line
                            // number at or beyond that count is searched for or created; a smaller
                            // number indexes the activity list directly. With two child
                            // activities, SITLIN 2 takes this branch and SITLIN 1 reads
                            // Actividades[1].
                            if (cConversions.sysStringToInt(dtAct["SITLIN"].ToString()) >= (from n in oApvRep.Actividades where n.NodoPai != 0 select n).Count())
                            {
                                // No ERP existe o item do acto não se tem o cabeçalho. Serão sempre adicionadas linhas sem cabeçalho.
                                // Percorrer as linhas e se não for valida adicionar uma nova.

                                // Criar uma nova actividade de RT para a data porque com base no nr da linha não existe.
                                if ((from n in oApvRep.Actividades where n.NodoPai != 0 select n).Count() == 0)
                                {
                                    // With no child activities, the list is rebuilt with a single
                                    // new activity that is flagged to become the root node.
                                    oApvRep.Actividades.Clear();
                                    oApvRep.Actividades.Add(oApvRep.Actividades.CreateNew());
                                    bFirstLineIsZero = true;
                                }

                                foreach (MovAPVReparacaoItensActividade ActDoc in oApvRep.Actividades)
                                {
                                    // The root takes Nodo 1, NodoPai 0 and Componente "MSS". The
                                    // flag stays true, so the item still gets its own child
                                    // activity below.
                                    if (ActDoc.NumLinha == 1 && bFirstLineIsZero == true)
                                    {
                                        Act = ActDoc;
                                        Act.Nodo = 1;
                                        Act.NodoPai = 0;
                                        Act.Componente = "MSS";
                                    }
                                    else if (ActDoc.IdNumLinha == cConversions.sysStringToInt(dtAct["SITLIN"].ToString()))
                                    {
                                        // A child whose IdNumLinha equals the item line number is
                                        // reused, and its type, node and technician are refreshed.
                                        Act = ActDoc;
                                        Act.IdNumLinha = cConversions.sysStringToInt(dtAct["SITLIN"].ToString());
                                        // The activity type is the sixth field of SITACL split on
                                        // the separator; when that field is empty, the type comes
                                        // from the configured default.
                                        string sTipoActividade = cStrings.sysExtractString(dtAct["SITACL"].ToString(), 6, cStrings.sMSSSEPACL);
                                        if (sTipoActividade != "")
                                            Act.CodTipoActividade = sTipoActividade;
                                        else
                                            Act.CodTipoActividade = MSSDatabase.cDatabase.pGetParValue("CFGFieldCodTipoIntervencao");
                                        // Node 0 with parent 1 attaches the activity as a child of
                                        // the root activity.
                                        Act.Nodo = 0;
                                        Act.NodoPai = 1;
                                        if (Act.Nodo == 0)
                                        {
                                            Act.CodFuncionario = cConversions.sysStringToInt(drCurrentSalesman["USRTecnico"].ToString());
                                            Act.TpEntidadeActividade = 0;
                                        }

                                        // A matched existing activity leaves bAddNewActivity
                                        // false, so its materials are not added again.
                                        bFuncionarioActivity = false;
                                        break;
                                    }
                                }

                                // No matching child was found, so a new one is appended and marked
                                // so that its times and materials are imported.
                                if (bFuncionarioActivity == true)
                                {
                                    oApvRep.Actividades.Add(oApvRep.Actividades.CreateNew());
                                    // The new activity is the last one in the list, just after
                                    // Add.
                                    Act = oApvRep.Actividades.Last();
                                    Act.IdNumLinha = cConversions.sysStringToInt(dtAct["SITLIN"].ToString());
                                    bAddNewActivity = true;
                                    string sTipoActividade = cStrings.sysExtractString(dtAct["SITACL"].ToString(), 6, cStrings.sMSSSEPACL);
                                    if (sTipoActividade != "")
                                        Act.CodTipoActividade = sTipoActividade;
                                    else
                                        Act.CodTipoActividade = MSSDatabase.cDatabase.pGetParValue("CFGFieldCodTipoIntervencao");
                                    Act.Nodo = 0;
                                    Act.NodoPai = 1;
                                    if (Act.Nodo == 0)
                                    {
                                        Act.CodFuncionario = cConversions.sysStringToInt(drCurrentSalesman["USRTecnico"].ToString());
                                        Act.TpEntidadeActividade = 0;
                                    }
                                }
                            }
                            else
                            {
                                // Direct positional lookup: the item line number is used as the
                                // index into the activity list, and materials are not imported for
                                // it.
                                Act = oApvRep.Actividades[cConversions.sysStringToInt(dtAct["SITLIN"].ToString())];
                                bAddNewActivity = false;
                            }

                            // From here on the steps apply to the matched, indexed and new
                            // activities alike.
                            Act.CodDepartamento = objFunc.CodDepartamento;
                            // A four-digit start time such as "0930" gets "00" seconds appended,
                            // so the date plus time forms the full date-time string; any other
                            // length is appended as it is.
                            if (dtAct["SITHRI"].ToString().Length == 4)
                                Act.DataInicio = cConversions.sysMSSDateTimeToDateTime(dtAct["SITDTI"].ToString() + dtAct["SITHRI"].ToString() + "00");
                            else
                                Act.DataInicio = cConversions.sysMSSDateTimeToDateTime(dtAct["SITDTI"].ToString() + dtAct["SITHRI"].ToString());

                            Act.HoraInicio = cConversions.sysMSSTimeFormated(dtAct["SITHRI"].ToString(), true);

                            string sActDescr = dtAct["SITDSC"].ToString();

                            // The description falls back to SITRLI when SITDSC is empty; if both
                            // are empty, the observation is left empty.
                            if (sActDescr == "")
                                if (dtAct["SITRLI"].ToString() != "")
                                    sActDescr = dtAct["SITRLI"].ToString();

                            Act.ObsActividade = sActDescr;
                            Act.Solicitado = true;
                            // Times and materials are imported only for activities created for
                            // this item, so repeated imports do not duplicate material lines on
                            // existing activities.
                            if (bAddNewActivity)
                            {
                                // Both times are set only when the item has an end date that
                                // differs from the constant compared here.
                                if (dtAct["SITDTF"].ToString() != "" && dtAct["SITDTF"].ToString() != "19000101")
                                {
                                    // Fields 9 and 10 of SITACL are divided by 60, so 90 becomes
                                    // 1.5. double.Parse uses the current culture, and a
                                    // non-numeric field throws, aborting the order.
                                    Act.TempoPrevisto = double.Parse(cStrings.sysExtractString(dtAct["SITACL"].ToString(), 9, cStrings.sMSSSEPACL)) / 60;
                                    Act.TempoReal = double.Parse(cStrings.sysExtractString(dtAct["SITACL"].ToString(), 10, cStrings.sMSSSEPACL)) / 60;
                                    Act.Efectuado = true;
                                }

                                // 26-05-2017 - Colocar os materiais igual ao ERP
                                int iNrMaterial = oApvRep.LinhasMateriais.Count;


                                string WhChave;
                                // The fourth field of the salesman's USRACL is used as both
                                // warehouse and location for the stock lines below.
                                WhChave = cStrings.sysExtractString(drCurrentSalesman["USRACL"].ToString(), 4, cStrings.sMSSSEPACL);
                                // Filter template in which {0} is the column prefix. Terminal,
                                // series and number are quoted as text, while the item line LEQ is
                                // compared as a number.
                                string Where = @"{0}EXR = '{1}' AND {0}SER = '{2}' AND {0}NDC = '{3}' AND {0}LEQ = {4}";
                                DataRow[] drEach;

                                drEach = null;
                                if (dtSMT != null)
                                {
                                    // Selects the material rows that belong to this item, matched
                                    // on terminal, series, document number and item line.
                                    drEach = dtSMT.Select(string.Format(Where, "SMT", dtAct["SITEXR"].ToString(), dtAct["SITSER"].ToString(), dtAct["SITNDC"].ToString(), dtAct["SITLIN"].ToString()));
                                }
                                

                                if (drEach != null)
                                {
                                    int rowId = 0;
                                    bool bIsServico = false;
                                    foreach (DataRow dtMat in drEach)
                                    {
                                        // Counts every matched row, including skipped ones. With 2
                                        // existing lines and rows 1 and 3 imported, the line ids
                                        // become 3 and 5.
                                        rowId += 1;

                                        // OIE include only materials (>9000 is a SMT service)
                                        if (cConversions.sysStringToInt(dtMat["SMTLIN"].ToString()) <= 9000)
                                        {
                                            // Only articles flagged DispAPV become lines; the
                                            // Servico flag decides between a service line and an
                                            // intervention line.
                                            bool bIsDispAPV = EtiApp.Tabelas.Artigos.Find(dtMat["SMTART"].ToString()).DispAPV;
                                            bIsServico = EtiApp.Tabelas.Artigos.Find(dtMat["SMTART"].ToString()).Servico;

                                            if (bIsDispAPV)
                                            {
                                                // Set as soon as at least one material of this
                                                // activity is turned into a line.
                                                Act.Gerado = true;

                                                if (bIsServico == true)
                                                {
                                                    Lin = oApvRep.NovaLinha(EtiEnums.TpLinhaOficinas.LinhaServico, false);
                                                }
                                                else
                                                {
                                                    Lin = oApvRep.NovaLinha(EtiEnums.TpLinhaOficinas.Intervencao, false);
                                                }

                                                // Both flags are cleared before any article field is
                                                // assigned to the line.
                                                Lin.QuietModeSetInfo = false;
                                                Lin.PrecoCustoLin = false;

                                                string sCodArtigo = dtMat["SMTART"].ToString();
                                                Lin.CodArtigo = sCodArtigo;
                                                Lin.CodDepartamento = objFunc.CodDepartamento;
                                                Lin.CodEntPagador = 0;
                                                Lin.CodFuncionario = cConversions.sysStringToInt(drCurrentSalesman["USRTecnico"].ToString());
                                                Lin.CodTaxaIVA = EtiApp.Tabelas.Artigos.Find(dtMat["SMTART"].ToString()).CodigoTaxaIvaVenda;
                                                Lin.TaxaIVA = EtiApp.Tabelas.Artigos.Find(dtMat["SMTART"].ToString()).TaxaIVAVenda;
                                                Lin.TipoCusto = Eticadata.ERP.AutoGestEnums.eTpCustoLinhaOR.PrecoMedioFixo;
                                                // Price, discounts and quantities are parsed with
                                                // double.Parse in the current culture; a value that
                                                // fails to parse throws and aborts the whole order.
                                                Lin.PrecoUnitario = double.Parse(dtMat["SMTPUN"].ToString());
                                                // The same time-length rule as for the activity
                                                // applies, and start and end are both set to the
                                                // item's start.
                                                if (dtAct["SITHRI"].ToString().Length == 4)
                                                {
                                                    Lin.DataInicio = cConversions.sysMSSDateTimeToDateTime(dtAct["SITDTI"].ToString() + dtAct["SITHRI"].ToString() + "00");
                                                    Lin.DataFim = cConversions.sysMSSDateTimeToDateTime(dtAct["SITDTI"].ToString() + dtAct["SITHRI"].ToString() + "00");
                                                }
                                                else
                                                {
                                                    Lin.DataInicio = cConversions.sysMSSDateTimeToDateTime(dtAct["SITDTI"].ToString() + dtAct["SITHRI"].ToString());
                                                    Lin.DataFim = cConversions.sysMSSDateTimeToDateTime(dtAct["SITDTI"].ToString() + dtAct["SITHRI"].ToString());
                                                }

                                                Lin.NaoSujDescontoCab = true;
                                                Lin.Desconto1 = double.Parse(dtMat["SMTTD1"].ToString());
                                                Lin.Desconto2 = double.Parse(dtMat["SMTTD2"].ToString());
                                                Lin.Desconto3 = double.Parse(dtMat["SMTTD3"].ToString());
                                                // Quantity, planned quantity and real quantity all
                                                // take the same SMTQT2 value.
                                                Lin.Quantidade = double.Parse(dtMat["SMTQT2"].ToString());
                                                Lin.QuantidadePrevista = double.Parse(dtMat["SMTQT2"].ToString());
                                                Lin.QuantidadeReal = double.Parse(dtMat["SMTQT2"].ToString());
                                                Lin.SujeitoRetIRS = EtiApp.Tabelas.Artigos.Find(dtMat["SMTART"].ToString()).RetencaoIRS;
                                                Lin.TpEntPagador = EtiEnums.TpPagadorOficinas.Cliente;
                                                // Links the line to its activity through the
                                                // activity's line id.
                                                Lin.IdActividade = Act.IdNumLinha;
                                                Lin.IdNumLinha = iNrMaterial + rowId;

                                                // Warehouse, location, stock flag and serial numbers
                                                // apply only to non-service articles.
                                                if (bIsServico == false)
                                                {
                                                    Lin.CodArmazem = WhChave;
                                                    Lin.CodLocalizacao = WhChave;
                                                    Lin.NaoMovStk = EtiApp.Tabelas.Artigos.Find(dtMat["SMTART"].ToString()).NaoMovStk;

                                                    // Same filter as for materials, extended with the
                                                    // material line number LIN.
                                                    string WhereNS = @"{0}EXR = '{1}' AND {0}SER = '{2}' AND {0}NDC = '{3}' AND {0}LEQ = {4} AND {0}LIN = {5}";
                                                    DataRow[] drEachNS;
                                                    drEachNS = null;
                                                    if (dtSLN != null)
                                                    {
                                                        // Serial and lot rows are matched on the material
                                                        // row's own key fields, not on the item's.
                                                        drEachNS = dtSLN.Select(string.Format(WhereNS, "SLN", dtMat["SMTEXR"].ToString(), dtMat["SMTSER"].ToString(), dtMat["SMTNDC"].ToString(), dtMat["SMTLEQ"].ToString(),
                                                                                                        dtMat["SMTLIN"].ToString()));
                                                    }
                                                    if (drEachNS != null)
                                                    {
                                                        foreach (DataRow drSLN in drEachNS)
                                                        {
                                                            // A row with a serial number adds a serial-number
                                                            // line; a row without one supplies the lot code
                                                            // instead, and with several such rows the last one
                                                            // wins.
                                                            if (drSLN["SLNNSR"].ToString() != "")
                                                            {
                                                                linNumSer = Lin.LinhasNrSerie.CreateNew();
                                                                linNumSer.NrSerie1 = drSLN["SLNNSR"].ToString();
                                                                linNumSer.NumLinha = Lin.IdNumLinha;
                                                                // The serial line points back to its material line
                                                                // by IdNumLinha and keeps its own number from
                                                                // SLNLIL.
                                                                linNumSer.NumLinhaNS = cConversions.sysStringToInt(drSLN["SLNLIL"].ToString());
                                                                linNumSer.TipoLinhaOR = (int)Lin.TipoLinhaOR;
                                                                Lin.LinhasNrSerie.Add(linNumSer);
                                                                linNumSer = null;
                                                            }
                                                            else
                                                            {
                                                                Lin.CodLote = drSLN["SLNLOT"].ToString();
                                                            }
                                                        }
                                                    }
                                                }

                                                // Line totals are computed once all fields,
                                                // including serials and lot, are set.
                                                oApvRep.CalculaTotaisLinha(Lin);
                                            }
                                        }
                                    }
                                }
                            }

                        }
                    }



                    // Document totals are recalculated before validation, then the document is
                    // saved only if Validate passes.
                    if (oApvRep != null)
                    {
                        // 18/09/2017 - Erro na API
                        oApvRep.CalculaTotais();
                        // Validar o documento e daí proceder a gravação
                        if (oApvRep.Validate(ref lstErros))
                        {
                            // Call this routine to save the data to the database.
                            // If you don't do this, it is not saved.
                            EtiApp.MovimentosAPV.MovAPVReparacoes.Update(oApvRep, false, true);
                            // Update reports failure through EtiErrorCode instead of throwing, so
                            // the code is checked and turned into an exception.
                            if (oApvRep.EtiErrorCode != "")
                            {
                                throw new Exception(oApvRep.EtiErrorCode + " - " + oApvRep.EtiErrorDescription);
                            }
                        }
                        else
                        {
                            if (oApvRep.EtiErrorCode != "")
                            {
                                throw new Exception(oApvRep.EtiErrorCode + " - " + oApvRep.EtiErrorDescription);
                            }

                            // Validation failed without the ERP supplying an error code.
                            throw new Exception("Erro desconhecido");
                        }
                    }
                }

                // Runs after the save; a message it returns is treated as a failure of this order
                // even though the document has already been updated.
                pRestartAPI(out sMsg);
                if (sMsg != "")
                {
                    throw new Exception(sMsg);
                }

                // Reaching this point means success, so the message is cleared for the return
                // check.
                sMsg = "";
            }
            catch (Exception ex)
            {
                // Every failure is reported through the message; nothing is rethrown to the
                // caller.
                sMsg = ex.Message;
            }
            finally
            {
                // Also clears the shared client field so it holds no value between calls.
                if (oApvRep != null)
                    oApvRep = null;
                if (EtiCliente != null)
                    EtiCliente = null;
            }

            // True only when no step left a message.
            return sMsg == "";
        }

#pragma warning disable S3267 // Loops should be simplified with "LINQ" expressions
        /// <summary>
        /// Builds name, value and index triples for user fields by reading the field map for the
        /// given table prefix and taking the values from the row. It returns null with sMsg set
        /// when anything throws.
        /// </summary>
        private static List<camposUtilizador> pPreencheCamposUtilizador(DataRow linhadados, string sTable, string sMSSProductVersion, out string sMsg)
        {
            sMsg = "";
            List<camposUtilizador> arrCampos = new List<camposUtilizador>();

            try
            {
                // Salesman sync and field maps are loaded before the map is read. The message from
                // the first call is overwritten by the next call that sets sMsg.
                cDriver.pLoadSalesmanSync(out sMsg);
                cDriver.pLoadFieldMaps(sMSSProductVersion, MSSDatabase.cDatabase.ERPs.Eticadata, true);
                DataRow[] dtExtraFieldsMap = cDriver.pGetCamposUtilizadorTable(sTable, out sMsg);
                // A null or empty map yields an empty list and no message.
                if (dtExtraFieldsMap != null && dtExtraFieldsMap.Length > 0)
                {
                    string sMSSField = "";
                    foreach (DataRow drExtraFieldsMap in dtExtraFieldsMap)
                    {
                        // Resolves which column of the row feeds this mapped field.
                        sMSSField = cDriver.pGetMSSField(drExtraFieldsMap, sTable);
                        string sFMDefValue = drExtraFieldsMap["FMDefValue"].ToString();
                        string sAtribute = "";
                        int iIndex = 0;

                        // Possivel Campo de Utilizador
                        // O valor padrão contem o indicador de campo de utilizador
                        if ((sFMDefValue != "") && (sFMDefValue.IndexOf(".") > 0) && (linhadados[sMSSField].ToString() != ""))
                        {
                            // Counts the separator characters in the default value; a nonzero
                            // count means the row value packs several user fields.
                            int nFields = sFMDefValue.Count(o => o == cStrings.sMSSSEPACL);

                            if (nFields > 0) // Sepcial Actividades que tem separador
                            {
                                // Piece j of the default value names the field, and piece j of the
                                // row value gives its value, so both must be in the same order.
                                for (int j = 1; j <= nFields; j++)
                                {
                                    // Pieces without a dot after the first character are skipped
                                    // without error.
                                    sAtribute = cStrings.sysExtractString(sFMDefValue, j, cStrings.sMSSSEPACL);
                                    // Campo de Utilizador
                                    if (sAtribute != "" && sAtribute.IndexOf(".") > 0)
                                    {
                                        // O valor do Indice do campo vem do Eticadata nas 3 primeiras Pos.
                                        iIndex = cConversions.sysStringToInt(sAtribute.Substring(0, sAtribute.IndexOf(".")));
                                        // "12.Nome" yields index 12 and name "Nome"; any ´
                                        // characters are removed from the name.
                                        sAtribute = sAtribute.Substring(sAtribute.IndexOf(".") + 1, sAtribute.Length - (sAtribute.IndexOf(".") + 1)).Replace("´", "");
                                        // set_CampoAdicional(sNomeCampo, sValor)
                                        arrCampos.Add(new camposUtilizador(sAtribute, cStrings.sysExtractString(linhadados[sMSSField].ToString(), j, cStrings.sMSSSEPACL), iIndex.ToString()));
                                    }
                                }
                            }
                            else // Válido para todos outros uso normal
                            {
                                // Se o valor por omissão existe e contem o separador '.'
                                // O valor do Indice do campo vem do Eticadata nas 3 primeiras Pos.
                                iIndex = cConversions.sysStringToInt(sFMDefValue.Substring(0, sFMDefValue.IndexOf(".")));
                                // With no separator, "7.Campo" yields index 7 and name "Campo",
                                // and the whole row value becomes the field value.
                                sFMDefValue = sFMDefValue.Substring(sFMDefValue.IndexOf(".") + 1, sFMDefValue.Length - (sFMDefValue.IndexOf(".") + 1)).Replace("´", "");
                                // set_CampoAdicional(sNomeCampo, sValor)
                                arrCampos.Add(new camposUtilizador(sFMDefValue, linhadados[sMSSField].ToString(), iIndex.ToString()));
                            }
                        }
                        else if (sFMDefValue.Trim() != "" && linhadados[sMSSField].ToString().Trim() != "" && sFMDefValue.Replace("´", "").Replace(cStrings.sMSSSEPACL.ToString(), "").Trim() != "")
                        {
                            // A non-empty default and row value with text left after removing ´
                            // and separators, but no index before a dot, is rejected: for example,
                            // "Campo" on its own throws.
                            throw new Exception("Tem de indicar o número do indice do campo");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the caller receives null with the message, and it must check the
                // message before using the list.
                arrCampos = null;
                sMsg = ex.Message;
            }
            // Entries appear in map order and, within a packed field, in piece order.
            return arrCampos;
        }
#pragma warning restore S3267 // Loops should be simplified with "LINQ" expressions
    }
}
