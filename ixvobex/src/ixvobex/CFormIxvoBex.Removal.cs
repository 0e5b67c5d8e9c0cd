/*
 * Handles the form's removal actions. These delete the selected rows of the outgoing message list
 * across several document kinds, delete selected event records, and delete user filters from the
 * event and message trees; the file also holds a few small view and checkbox handlers. The main
 * removal handler reads each selected row's cached element, sorts it by runtime type into id and
 * file-name lists, then acts on just one category, checked in a fixed order, and returns. Each
 * record deletion asks the user for confirmation and runs through the internal database connection
 * from TrGlobal, either via per-kind factory classes or direct DELETE commands. Filter removals
 * update the filter object, its tree node and the global options, then write the configuration to
 * disk.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;


using Npgsql;

using System.Xml.Serialization;

namespace ixvobex
{
    partial class CFormIxvoBex
    {
        /// <summary>
        /// Removes the rows selected in MsgListOut. The first pass classifies every selected
        /// element. The second stage handles only the first non-empty category, in this order:
        /// transport/FNS elements, KYC, 1459, 5930, 4512, then plain messages and PIF files. Each
        /// category branch ends with return, so a mixed selection acts on the earliest category
        /// alone. For example, selecting one KYC row and two plain messages removes only the KYC
        /// transport file.
        /// </summary>
        private void btn_msg_remove_Click(object sender, EventArgs e)
        {
            // Overwritten on every loop pass, so after the loop it holds the filter type of the
            // last selected element; the KYC and 1459 branches pass it on and assume all selected
            // rows come from the same view.
            EFilterBaseType? filter_type = null;

            // Without an internal connection nothing can be deleted, so the handler exits silently
            // before any dialog is shown.
            PsDb dbconn = TrGlobal.get_int_db_conn();
            if (dbconn == null)
                return;

            // An empty selection also exits early, so every later branch can assume at least one
            // row was selected.
            if (this.MsgListOut.SelectedIndices.Count == 0)
                return;

            // Plain message ids; the final branch deletes these from s_files.
            List<Int64> msg_ids_out = new List<Int64>();
            // Transport-file ids, filled both by rex-flagged plain messages and by 4512 transport
            // elements; deleted from s_tr_files in the final branch or via the 4512 factory.
            List<Int64> msg_ids_4512_tran = new List<Int64>();
            List<Int64> msg_ids_1459 = new List<Int64>();
            List<Int64> msg_ids_kyc = new List<Int64>();
            // Kept index-aligned with msg_ids_kyc: a name is added only together with its id, so
            // the confirmation dialog lists one name per transport file.
            List<string> kyc_tran_f_names = new List<string>();

            // Distinct head document ids of selected non-transport 4512 rows; the 4512 branch
            // removes whole documents by these heads rather than single rows.
            List<Int64> msg_ids_4512_heads = new List<Int64>();

            List<R4512ListElem> ird_4512_msgs = new List<R4512ListElem>();

            List<Int64> pif_ids = new List<Int64>();
            List<string> pif_file_guids = new List<string>();

            List<RFnsListElem> fns_msgs = new List<RFnsListElem>();
            List<lkcb_workflow.ActiveKoReq> cb_msgs = new List<lkcb_workflow.ActiveKoReq>();

            // Ids of 1459 rows that are not document items; they are removed as FTS transport
            // archives, separately from msg_ids_1459.
            List<Int64> outgoing_1459_archive_ids = new List<Int64>();
            // Short file names of every selected non-space 1459 row outside the outgoing-archive
            // view, both documents and archives; shown in whichever 1459 confirmation dialog is
            // used.
            List<string> outgoing_1459_archive_paths = new List<string>();

            // Set when any selected 1459 row belongs to the outgoing-archive view; the 1459 branch
            // then refuses the whole deletion.
            bool is_out_1459_arch_selected = false;

            // First pass: classify each selected row. No database work happens here, so the user
            // can still cancel afterwards.
            for (int i = 0; i < MsgListOut.SelectedIndices.Count; i++)
            {
                int idx = MsgListOut.SelectedIndices[i];

                // The list shows rows by index from msg_out_cache, so the selected index maps
                // straight to the cached element.
                RMessageListElemBase elem_base = this.msg_out_cache.get_item_by_num(idx);
                // Only the first matching type in the else-if chain below is used, so the order of
                // these checks decides the category when an element matches more than one cast.
                RMessageListElem elem = elem_base as RMessageListElem;
                RPifListElem pif_elem = elem_base as RPifListElem;
                RFnsListElem ann_elem = elem_base as RFnsListElem;
                R4512ListElem ird_elem = elem_base as R4512ListElem;
                R1459ListElem report1459_elem = elem_base as R1459ListElem;
                RKycListElem kyc_elem = elem_base as RKycListElem;
                R5930ListElem cb_elem = elem_base as R5930ListElem;

                // Assigned before the type checks, so space rows and rows of unlisted types still
                // change filter_type.
                filter_type = elem_base.get_elem_base_filter_type();
                if (elem != null)
                {
                    // Rex-flagged messages are treated as transport files and go to the s_tr_files
                    // path instead of s_files.
                    if (elem.is_rex_item)
                        msg_ids_4512_tran.Add(elem.get_id());
                    else
                        msg_ids_out.Add(elem.get_id());
                }
                else if (pif_elem != null)
                {
                    pif_ids.Add(pif_elem.get_id());
                   
                    // PIF rows with an empty guid still have their file row deleted, but no
                    // s_pif_qvits rows are removed for them.
                    if (pif_elem.st_guid != "")
                        pif_file_guids.Add(pif_elem.st_guid);
                }
                else if (ann_elem != null)
                {
                    fns_msgs.Add(ann_elem);
                }
                else if (ird_elem != null)
                {
                    // Space rows are skipped entirely; they add nothing to any list, including
                    // ird_4512_msgs.
                    if (!ird_elem.get_is_space_elem)
                    {
                        if (!ird_elem.get_is_tran_elem)
                        {
                            // Several rows can share one head document, so the head id is added
                            // once. Two rows of head 7 plus one of head 9 give [7, 9].
                            if (!msg_ids_4512_heads.Contains(ird_elem.get_head_doc_id))
                                msg_ids_4512_heads.Add(ird_elem.get_head_doc_id);
                        }
                        // Every non-space 4512 row, transport or not, is kept as a new
                        // R4512ListElem; the 4512 branch reads the doc IO type, filter type and
                        // file names from these.
                        ird_4512_msgs.Add(new R4512ListElem(ird_elem));

                        // The same 4512 row also goes into one of the two id lists, so the
                        // mixed-type check in the 4512 branch can compare the two list counts.
                        if (ird_elem.get_is_tran_elem)
                            msg_ids_4512_tran.Add(ird_elem.get_id());
                        else
                            msg_ids_out.Add(ird_elem.get_id());
                    }
                }
                else if (report1459_elem != null)
                {
                    // Space rows in the 1459 list are skipped, like in the 4512 list.
                    if (!report1459_elem.get_is_space_element())
                    {
                        // A row from the outgoing-archive view is only flagged, not collected,
                        // since that view refuses deletion later.
                        if (report1459_elem.get_view_style == E1459DocViewStyle.DOC_VIEW_STYLE_1459_OUT_ARCH)
                        {
                            is_out_1459_arch_selected = true;
                        }
                        else
                        {
                            // Document items and archive items go to separate lists because they
                            // are removed by different factory methods and may not be mixed.
                            if (report1459_elem.is_doc_item())
                            {
                                msg_ids_1459.Add(report1459_elem.get_id());
                            }
                            else
                            {
                                outgoing_1459_archive_ids.Add(report1459_elem.get_id());
                            }

                            // Added for both kinds, so the list always matches the union of the
                            // two 1459 id lists.
                            outgoing_1459_archive_paths.Add(report1459_elem.get_short_f_name);
                        }
                    }
                }
                else if (kyc_elem != null)
                {
                    if (!kyc_elem.get_is_space_element())
                    {
                        // KYC rows are grouped by their transport file id; deletion works on whole
                        // transport files rather than single messages.
                        Int64 tr_id = kyc_elem.get_tr_file_id;
                        // Ids of -1 are ignored, and a transport file shared by several selected
                        // rows is added once. Rows with tr ids 5, 5 and -1 give msg_ids_kyc = [5].
                        if (!msg_ids_kyc.Contains(tr_id) && tr_id > -1)
                        {
                            msg_ids_kyc.Add(tr_id);
                            kyc_tran_f_names.Add(kyc_elem.get_tran_file_name);
                        }
                    }
                }
                else if (cb_elem != null)
                {
                    // Stores the workflow element taken from the 5930 row, which is what
                    // Doc5930DbFactory.remove_messages accepts.
                    cb_msgs.Add(cb_elem.get_es_element());
                }
            }

            // Transport/FNS branch. Runs first, so any FNS row in the selection takes precedence
            // over every other kind.
            if (fns_msgs.Count > 0)
            {
                bool fns_311 = false;
                bool fns_440 = false;
                List<Int64> fns_ids = new List<Int64>();
                for (int i = 0; i < fns_msgs.Count; i++)
                {
                    // Rows with id -1 are skipped for both the type flags and fns_ids.
                    if (fns_msgs[i].get_id() != -1)
                    {
                        // The four transport-file document types set fns_311; every other FNS type
                        // sets fns_440. The two flags therefore mean "transport file" and "message
                        // file" for both the 311 and 440 volumes.
                        if (fns_msgs[i].get_doc_int_type() == EDocFoivType.DOC_TYPE_311_TRANSP_FILE_FROM_KO ||
                            fns_msgs[i].get_doc_int_type() == EDocFoivType.DOC_TYPE_311_TRANSP_FILE_TO_KO ||
                            fns_msgs[i].get_doc_int_type() == EDocFoivType.DOC_TYPE_440_TRANSP_FILE_FROM_KO ||
                            fns_msgs[i].get_doc_int_type() == EDocFoivType.DOC_TYPE_440_TRANSP_FILE_TO_KO)
                        {
                            fns_311 = true;
                        }
                        else
                        {
                            fns_440 = true;
                        }
                        fns_ids.Add(fns_msgs[i].get_id());
                    }
                }

                // Every FNS row had id -1, so there is nothing to delete.
                if (!fns_311 && !fns_440)
                    return;

                // Transport files and message files must be removed by different factory calls, so
                // a selection containing both is rejected before any confirmation.
                if (fns_311 & fns_440)
                {
                    base_utils.ShowErrorMessage("Вы выбрали обьекты разнородных типов - как транспортные файлы так и сами сообщения!\r\nМожно удалить только либо сами файлы документов, либо транспортные архивы (и входящие в них файлы).", "");
                    return;
                }

                FnsDbFactory dbf_fns = null;

                // The count shown is fns_msgs.Count, which also includes rows with id -1 that are
                // not in fns_ids.
                if (new CForm4512Confirmation("Вы действительно хотите удалить " + fns_msgs.Count.ToString() + " елементов?").ShowDialog() != DialogResult.OK)
                    return;

                // The factory's volume and direction come from the first FNS row's filter type;
                // the four checks are exclusive because each compares against a different value.
                if (fns_msgs[0].get_elem_base_filter_type() == EFilterBaseType.MSG_FILTER_311_IN)
                    dbf_fns = new FnsDbFactory(dbconn, EFnsVolumeType.FNS_VOLUME_311, EDocIOType.DOC_IN);

                if (fns_msgs[0].get_elem_base_filter_type() == EFilterBaseType.MSG_FILTER_311_OUT)
                    dbf_fns = new FnsDbFactory(dbconn, EFnsVolumeType.FNS_VOLUME_311, EDocIOType.DOC_OUT);

                if (fns_msgs[0].get_elem_base_filter_type() == EFilterBaseType.MSG_FILTER_440_IN)
                    dbf_fns = new FnsDbFactory(dbconn, EFnsVolumeType.FNS_VOLUME_440, EDocIOType.DOC_IN);

                if (fns_msgs[0].get_elem_base_filter_type() == EFilterBaseType.MSG_FILTER_440_OUT)
                    dbf_fns = new FnsDbFactory(dbconn, EFnsVolumeType.FNS_VOLUME_440, EDocIOType.DOC_OUT);

                // Only one of these two calls runs, since the mixed case returned above; both
                // receive the same fns_ids list.
                if (fns_311)
                    dbf_fns.remove_tran_files(fns_ids);

                if (fns_440)
                    dbf_fns.remove_msg_files(fns_ids, true);

                return;
            }

            // KYC branch. Reached only when no FNS rows were selected.
            if (msg_ids_kyc.Count > 0)
            {
                if (new CForm4512Confirmation("Удалить " + msg_ids_kyc.Count.ToString() + " сообщений ПЗСК?", kyc_tran_f_names, "").ShowDialog() == DialogResult.OK)
                {
                    // The direction comes from filter_type, the last selected row's filter: KYC_IN
                    // gives DOC_IN and any other value gives DOC_OUT.
                    DocKycDbFactory dbf = new DocKycDbFactory(dbconn, (filter_type == EFilterBaseType.MSG_FILTER_KYC_IN) ? EDocIOType.DOC_IN : EDocIOType.DOC_OUT);
                    dbf.remove_messages_by_tr_file_ids(msg_ids_kyc);
                }

                return;
            }

            // 1459 branch. It is entered for the outgoing-archive flag even when both id lists are
            // empty, so the warning below can be shown.
            if (msg_ids_1459.Count + outgoing_1459_archive_ids.Count > 0 || is_out_1459_arch_selected)
            {
                bool delete_approved = false;

                // Checked before the mixed-type check, so a selection with any outgoing-archive
                // row shows only this warning.
                if (is_out_1459_arch_selected)
                {
                    base_utils.ShowInfoWarnMessage("Удалять ЭС и архивные файлы можно только в представлении по входящим ФТС архивам!", "");
                    return;
                }

                // Documents and archives cannot be removed together, because they use different
                // factory methods.
                if (msg_ids_1459.Count > 0 && outgoing_1459_archive_ids.Count > 0)
                {
                    base_utils.ShowErrorMessage("Вы выбрали обьекты разнородных типов - как транспортные файлы так и сами сообщения!\r\nМожно удалить только либо сами файлы документов, либо транспортные архивы (и входящие в них файлы).", "");
                    return;
                }

                if (msg_ids_1459.Count > 0)
                {
                    string operation_msg = "Удалить " + msg_ids_1459.Count.ToString() + " файлов ЭС? *";

                    // For more than 20 files a plain yes/no question replaces the dialog that
                    // lists every file name; exactly 20 still gets the list.
                    if (msg_ids_1459.Count > 20)
                    {
                        delete_approved = base_utils.ShowUserQuestion(operation_msg, true);
                    }
                    else
                    {
                        delete_approved = new CForm4512Confirmation(operation_msg, outgoing_1459_archive_paths,
                            "*Счетчики файлов в соответствующих архивных файлах - будут скорректированы.").ShowDialog() == DialogResult.OK;
                    }
                }

                // At most one of the two ask blocks runs, because the mixed case returned earlier,
                // so delete_approved is set only once.
                if (outgoing_1459_archive_ids.Count > 0)
                {
                    string operation_msg = "Удалить " + outgoing_1459_archive_ids.Count.ToString() + " архивных файлов ФТС?";

                    if (outgoing_1459_archive_ids.Count > 20)
                    {
                        delete_approved = base_utils.ShowUserQuestion(operation_msg, true);
                    }
                    else
                    {
                        delete_approved = new CForm4512Confirmation(operation_msg, outgoing_1459_archive_paths, "").ShowDialog() == DialogResult.OK;
                    }
                }

                // Filled through the out parameter of whichever removal runs; stays empty when the
                // user declined, so no message is shown then.
                string warn = "";
                if (msg_ids_1459.Count > 0 && delete_approved)
                {
                    Doc1459DbFactory doc_f_1459 = new Doc1459DbFactory(dbconn, EDocIOType.DOC_OUT);
                    doc_f_1459.user_remove_docs_from_db_by_ids(msg_ids_1459, out warn, filter_type);
                }

                if (outgoing_1459_archive_ids.Count > 0 && delete_approved)
                {
                    Doc1459DbFactory doc_f_1459 = new Doc1459DbFactory(dbconn, EDocIOType.DOC_OUT);
                    doc_f_1459.user_remove_fts_trans_from_db_by_ids(outgoing_1459_archive_ids, out warn, filter_type);
                }

                if (warn != "")
                {
                    base_utils.ShowInfoMessage(warn, "");
                }
                return;
            }

            // 5930 branch. It builds a short log title and a detailed log text listing every
            // element.
            if (cb_msgs.Count > 0)
            {
                List<string> fnames = new List<string>();
                
                // ddepstr is the short event text and ddesstr the long one. For two files a.xml
                // and b.xml ddesstr ends with "   1: a.xml\r\n   2: b.xml\r\n".
                string ddepstr = TrGlobal.user_sess_name + " - удаление " + cb_msgs.Count + " элементов...";
                string ddesstr = TrGlobal.user_sess_name + " - удаление " + cb_msgs.Count + " элементов:\r\n";

                for (int i = 0; i < cb_msgs.Count; i++)
                {
                    fnames.Add(cb_msgs[i].get_short_f_name());
                    ddesstr += "   " + (i + 1).ToString() + ": " + cb_msgs[i].get_short_f_name() + "\r\n";
                }

                if (new CForm4512Confirmation("Удалить " + cb_msgs.Count + " ЭС/сообщений?", fnames, "").ShowDialog() == DialogResult.OK)
                {
                    Doc5930DbFactory doc_f_5930 = new Doc5930DbFactory(dbconn, false);
                    string warning_val = "";

                    {
                        // The event is logged before remove_messages runs, so it is recorded even
                        // if the removal then reports warnings.
                        REventSess evt_val = new REventSess(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, ddepstr, ddesstr);
                        evt_val.log();
                    }

                    // delete_result is shown only when no warning came back; with a warning, the
                    // warning text replaces the count.
                    int delete_result = doc_f_5930.remove_messages(cb_msgs, out warning_val);

                    if (warning_val != "")
                    {
                        if (warning_val != "")
                        {
                            base_utils.ShowInfoWarnMessage(warning_val, "Удаление элементов...");
                        }
                    }
                    else
                    {
                        base_utils.ShowInfoMessage("Удалено - " + delete_result.ToString() + " элементов!", "");
                    }
                }

                return;
            }

            // 4512 branch. It splits into removing whole documents by head id or removing
            // transport archives by id.
            if (ird_4512_msgs.Count > 0)
            {
                // msg_ids_out and msg_ids_4512_tran may also hold ids of plain or rex messages, so
                // this check rejects any mix of document rows and transport rows in the selection.
                if (msg_ids_out.Count > 0 && msg_ids_4512_tran.Count > 0)
                {
                    base_utils.ShowErrorMessage("Вы выбрали обьекты разнородных типов - как транспортные файлы так и сами сообщения!\r\nМожно удалить только либо сами файлы документов, либо транспортные архивы (и входящие в них файлы).", "");
                    return;
                }

                if (msg_ids_out.Count > 0)
                {
                    // In the sending view only whole archives may be removed, so a selection of
                    // document rows there is refused.
                    if (ird_4512_msgs[0].get_elem_base_filter_type() == EFilterBaseType.MSG_FILTER_4512_SENDING)
                    {
                        base_utils.ShowErrorMessage("В разделе 'Исходящие архивы' можно удалять только архивы целиком!\r\nУдаление отдельных файлов-документов не предусмотрено...", "");
                        return;
                    }
                    // Doc IO type and filter type are taken from the first 4512 row, assuming the
                    // selection comes from one view.
                    Doc4512DbFactory doc_4512_f = new Doc4512DbFactory(dbconn, ird_4512_msgs[0].get_doc_io_type,
                        null);

                    List<string> to_remove_f_names = new List<string>();

                    // Gathers the file names of every document under each selected head into one
                    // list, so the dialog shows the total number of files to be removed, not just
                    // the number of selected rows.
                    for (int i = 0; i < msg_ids_4512_heads.Count; i++)
                    {
                        doc_4512_f.get_all_doc_f_names_by_head_id(msg_ids_4512_heads[i], to_remove_f_names);
                    }

                    if (new CForm4512Confirmation("Вы собираетесь удалить файлы - " + msg_ids_4512_heads.Count + " документов,\r\nфайлов к удалению: " + to_remove_f_names.Count.ToString(),
                        to_remove_f_names, "").ShowDialog() == DialogResult.OK)
                    {
                        string ret_warn = "";
                        // Removal goes by head id, so every file of a document is removed even if
                        // only one of its rows was selected.
                        doc_4512_f.remove_docs_by_head_ids(msg_ids_4512_heads, ird_4512_msgs[0].get_elem_base_filter_type(), out ret_warn);

                        if (ret_warn != "")
                        {
                            base_utils.ShowInfoMessage(ret_warn, "");
                        }
                    }
                }
                else if (msg_ids_4512_tran.Count > 0)
                {
                    List<string> files_for_remove = new List<string>();

                    string message_back = "Вы собираетесь удалить архивные файлы:\r\n";

                    // Lists the short names of all selected transport rows for the confirmation
                    // dialog.
                    for (int i = 0; i < ird_4512_msgs.Count; i++)
                    {
                        files_for_remove.Add(ird_4512_msgs[i].get_short_f_name);
                    }

                    if (new CForm4512Confirmation(message_back, files_for_remove, "").ShowDialog() == DialogResult.OK)
                    {
                        Doc4512DbFactory doc_4512_f = new Doc4512DbFactory(dbconn, ird_4512_msgs[0].get_doc_io_type,
                            null);

                        string warn = "";
                        doc_4512_f.remove_tran_files_by_ids(msg_ids_4512_tran, ird_4512_msgs[0].get_elem_base_filter_type(), out warn);

                        if (warn != "")
                        {
                            base_utils.ShowInfoMessage(warn, "");
                        }
                    }
                }
                return;
            }

            // Final branch for plain messages, rex transport messages and PIF files, which are
            // deleted with direct SQL commands.
            int count_all = msg_ids_out.Count + msg_ids_4512_tran.Count + pif_ids.Count;
            if (count_all == 0)
                return;

            string ask_message = "Вы действительно хотите удалить " + count_all.ToString() + " сообщений?";
            // A single item gets a singular question instead of a count.
            if (count_all == 1)
                ask_message = "Вы действительно хотите удалить сообщение?";

            if (new CForm4512Confirmation(ask_message).ShowDialog() == DialogResult.OK)
            {
                // For each message, the MPSO out-context step runs before its s_files row is
                // deleted.
                for (int i = 0; i < msg_ids_out.Count; i++)
                {
                    lkcb_workflow.CbMpsoDeltaOutContext.adwise_delete_mpso_out_msg_by_id(dbconn,msg_ids_out[i]);

                    dbconn.do_command_query(" DELETE FROM s_files WHERE file_id = " + msg_ids_out[i] + "", true, true);
                }

                for (int i = 0; i < msg_ids_4512_tran.Count; i++)
                {
                    // Transport ids get the matching MPSO step, keyed by transport id, before
                    // their s_tr_files row is deleted.
                    lkcb_workflow.CbMpsoDeltaOutContext.adwise_delete_mpso_out_msg_by_tran_id(dbconn, msg_ids_4512_tran[i]);

                    dbconn.do_command_query("DELETE FROM s_tr_files WHERE tr_file_id = " + msg_ids_4512_tran[i] + "", true, true);
                }

                // PIF receipt rows are removed by file guid before the PIF file rows themselves
                // are removed by id.
                for (int i = 0; i < pif_file_guids.Count; i++)
                {
                    // Doubling single quotes keeps the guid inside the SQL string literal.
                    dbconn.do_command_query("DELETE FROM s_pif_qvits WHERE pif_file_guid = '" + pif_file_guids[i].Replace("'", "''") + "'", true, true);
                }

                for (int i = 0; i < pif_ids.Count; i++)
                {
                    dbconn.do_command_query("DELETE FROM s_pif_files WHERE pif_file_id = " + pif_ids[i] + "", true, true);
                }

                // The state sequence is advanced once per batch, not once per deleted row, and
                // only when the file tables were touched.
                if (msg_ids_out.Count > 0 || msg_ids_4512_tran.Count > 0)
                    dbconn.get_seq_and_incr("files_state_seq", true);

                // The PIF state sequence is advanced separately, and only when PIF rows were
                // deleted.
                if (pif_ids.Count > 0)
                    dbconn.get_seq_and_incr("pif_files_state_seq", true);
            }
        }

        /// <summary>
        /// Menu entry sharing the button's removal logic, so both paths classify and confirm the
        /// same way.
        /// </summary>
        private void удалитьСообщенияToolStripMenuItem_Click(object sender, EventArgs e)
        {
            btn_msg_remove_Click(sender, e);
        }

        /// <summary>
        /// Double-clicking an operation opens the same editor as the edit toolbar button.
        /// </summary>
        private void listOperations_DoubleClick(object sender, EventArgs e)
        {
            rule_edt_tbtnOpEdit_Click(sender, e);
        }

        /// <summary>
        /// Deletes the events selected in MainEvtList after a yes/no question, then resets the
        /// event filter's confirmed state and stores it back in the global options.
        /// </summary>
        private void ctxItemRemoveEvents_Click(object sender, EventArgs e)
        {
            if (MainEvtList.SelectedIndices.Count > 0)
            {
                // Ids are collected before the connection check, so the buffer is read even when
                // the method then exits for lack of a connection.
                List<Int64> evt_ids = new List<Int64>();

                for (int i = 0; i < MainEvtList.SelectedIndices.Count; i++)
                {
                    int idx = MainEvtList.SelectedIndices[i];
                    REventMini evt = this.main_evt_buffer.get_evt(idx);

                    // Indices for which the buffer returns no event are skipped, so the count in
                    // the question can be smaller than the selection.
                    if (evt != null)
                    {
                        evt_ids.Add(evt.get_id());
                    }
                }

                PsDb dbconn = TrGlobal.get_int_db_conn();
                if (dbconn == null)
                    return;

                string ask_message = "Вы действительно хотите удалить " + evt_ids.Count.ToString() + " сообытий?";
                if (evt_ids.Count == 1)
                    ask_message = "Вы действительно хотите удалить сообытие?";

                if (base_utils.ShowUserQuestion(ask_message, false))
                {
                    // Each event's own row and its linked file rows are deleted with separate
                    // commands, one pair per id.
                    for (int i = 0; i < evt_ids.Count; i++)
                    {
                        dbconn.do_command_query(" DELETE FROM s_events WHERE evt_id = " + evt_ids[i] + "", true, true);
                        dbconn.do_command_query(" DELETE FROM s_events_files WHERE evt_id = " + evt_ids[i] + "", true, true);
                    }

                    // After deletion the event filter is fetched, its confirmed state reset and
                    // passed back via set_evt_filter1_new_state.
                    RCFilter flt = TrGlobal.global_options.get_evt_filter1();
                    flt.reset_confirmed();
                    TrGlobal.global_options.set_evt_filter1_new_state(flt);
                }
            }
        }


        /// <summary>
        /// Toolbar button sharing the context menu's event-removal logic.
        /// </summary>
        private void btn_evt_remove_Click(object sender, EventArgs e)
        {
            ctxItemRemoveEvents_Click(sender, e);
        }

        private void ctxMenuTreeEvents_Opening(object sender, CancelEventArgs e)
        {

        }


        /// <summary>
        /// Removes the user filter named by ctxMenuTreeEvents_sel_str from the event filter and
        /// from the event tree, then saves the configuration.
        /// </summary>
        private void удалитьФильтрToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // An empty name means no tree node was recorded for the menu, so nothing is done.
            if (this.ctxMenuTreeEvents_sel_str != "")
            {
                CREvtTreeElem el = root_events.find_node_by_text(this.ctxMenuTreeEvents_sel_str, CREvtTreeElem.EnEvtTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER);

                if (el == null)
                    return;

                RCFilter filter = TrGlobal.global_options.get_evt_filter1();

                if (filter == null)
                    return;

                bool skip_warn = false;

                // On failure skip_warn tells why: true means a default filter, which gets an error
                // message; false returns silently. The tree is left unchanged in both cases.
                if (!filter.remove_user_filter_by_name(this.ctxMenuTreeEvents_sel_str, out skip_warn))
                {
                    if (skip_warn)
                    {
                        base_utils.ShowErrorMessage("Нельзя удалить один из фильтров 'по умолчанию'", "");
                    }
                    return;
                }

                // The tree node is removed only after the filter object accepted the removal, so
                // tree and filter stay in step.
                el.parent.remove_child_node(el);
                el.parent.update_int();

                // The changed filter is stored with set_new_evt_filter1 and only then written to
                // disk, so the saved configuration no longer contains the removed filter.
                filter.reset_confirmed();
                TrGlobal.global_options.set_new_evt_filter1(filter);

                TrGlobal.global_options.flush_config_on_disk("");
            }
        }

        /// <summary>
        /// Removes a user filter from the message-tree context menu. It finds the tree node in the
        /// root matching the context filter type, fetches the matching filter object, removes the
        /// filter by name, updates the tree and options, then saves the configuration.
        /// </summary>
        private void удалитьФильтрToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            // One error text serves every filter kind, shown when removal fails with skip_warn
            // set.
            string err_message = "Невозможно удалить \"системный\" фильтр";

            if (this.ctxMenuTreeMsg_sel_str != "")
            {
                CRMsgTreeElem el = null;

                // Roots are searched in a fixed order, each only when el is still null, the root
                // exists and the context type belongs to that root. The first node found is used.
                if (root_messages != null)
                {
                    if (ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_IN || ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_OUT)
                    {
                        el = root_messages.find_node_by_text(this.ctxMenuTreeMsg_sel_str, CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER, ctxMenuTreeMsgContextFilterType);
                    }
                }

                if (el == null && root_311_messages != null)
                {
                    if (ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_311_OUT || ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_311_IN)
                    {
                        el = root_311_messages.find_node_by_text(this.ctxMenuTreeMsg_sel_str, CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER, ctxMenuTreeMsgContextFilterType);
                    }
                }

                if (el == null && root_440_messages != null)
                {
                    if (ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_440_OUT || ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_440_IN)
                    {
                        el = root_440_messages.find_node_by_text(this.ctxMenuTreeMsg_sel_str, CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER, ctxMenuTreeMsgContextFilterType);
                    }
                }

                if (el == null && root_4512_messages != null)
                {
                    if (ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_4512_ARCHIVE || ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_4512_INWORK ||
                        ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_4512_PRESEND || ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_4512_SENDING)
                    {
                        el = root_4512_messages.find_node_by_text(this.ctxMenuTreeMsg_sel_str, CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER, ctxMenuTreeMsgContextFilterType);
                    }
                }

                if (el == null && root_1459_messages != null)
                {
                    if (ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_1459_INBOX || ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_1459_TR_OUT ||
                        ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_1459_ARCHIVE || ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_1459_ABS_OUT)
                    {
                        el = root_1459_messages.find_node_by_text(this.ctxMenuTreeMsg_sel_str, CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER, ctxMenuTreeMsgContextFilterType);
                    }
                }

                if (el == null && root_kyc_messages != null)
                {
                    if (ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_KYC_IN || ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_KYC_OUT)
                    {
                        el = root_kyc_messages.find_node_by_text(this.ctxMenuTreeMsg_sel_str, CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER, ctxMenuTreeMsgContextFilterType);
                    }
                }

                if (el == null && root_5930_messages != null)
                {
                    if (ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_5930_IN || ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_5930_OUT)
                    {
                        el = root_5930_messages.find_node_by_text(this.ctxMenuTreeMsg_sel_str, CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER, ctxMenuTreeMsgContextFilterType);
                    }
                }


                // Without a matching tree node nothing is removed, so the filter object is never
                // touched.
                if (el == null)
                    return;

                // Exactly one of these is fetched below, chosen by the context type, and the
                // else-if chain further down acts on the first non-null one.
                RCMFilter flt = null;
                RCFnsFilter fns_filter = null;
                RC4512Filter f_4512_filter = null;
                RC1459Filter f_1459_filter = null;
                RCKycFilter f_kyc_filter = null;
                RC5930Filter f_5930_filter = null;


                // The plain-message kind covers three filter types (IN, OUT, CB4_IN) with one
                // RCMFilter variable. The later store step must use the same type so the filter
                // goes back to the right slot.
                if (ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_IN)
                    flt = TrGlobal.global_options.get_msg_in_filter();
                if (ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_OUT)
                    flt = TrGlobal.global_options.get_msg_out_filter();
                if (ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_CB4_IN)
                    flt = TrGlobal.global_options.get_msg_in_cb4_filter();

                if (ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_311_IN)
                    fns_filter = TrGlobal.global_options.get_fns_311_in_filter();
                if (ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_311_OUT)
                    fns_filter = TrGlobal.global_options.get_fns_311_out_filter();
                if (ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_440_IN)
                    fns_filter = TrGlobal.global_options.get_fns_440_in_filter();
                if (ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_440_OUT)
                    fns_filter = TrGlobal.global_options.get_fns_440_out_filter();

                if (ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_4512_ARCHIVE)
                    f_4512_filter = TrGlobal.global_options.get_f_4512_archive_filter();
                if (ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_4512_INWORK)
                    f_4512_filter = TrGlobal.global_options.get_f_4512_inwork_filter();
                if (ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_4512_PRESEND)
                    f_4512_filter = TrGlobal.global_options.get_f_4512_presend_filter();
                if (ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_4512_SENDING)
                    f_4512_filter = TrGlobal.global_options.get_f_4512_sending_filter();

                if (ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_1459_INBOX)
                    f_1459_filter = TrGlobal.global_options.get_f_1459_inbox_filter();
                if (ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_1459_ABS_OUT)
                    f_1459_filter = TrGlobal.global_options.get_f_1459_absout_filter();
                if (ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_1459_TR_OUT)
                    f_1459_filter = TrGlobal.global_options.get_f_1459_trout_filter();
                if (ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_1459_ARCHIVE)
                    f_1459_filter = TrGlobal.global_options.get_f_1459_archive_filter();

                if (ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_KYC_IN)
                    f_kyc_filter = TrGlobal.global_options.get_f_kyc_in_filter();
                if (ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_KYC_OUT)
                    f_kyc_filter = TrGlobal.global_options.get_f_kyc_out_filter();

                if (ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_5930_IN)
                    f_5930_filter = TrGlobal.global_options.get_5930_in_filter();
                if (ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_5930_OUT)
                    f_5930_filter = TrGlobal.global_options.get_5930_out_filter();


                // Shared out value for whichever filter kind runs below; true marks a filter that
                // may not be removed.
                bool skip_warn = false;

                // Each kind follows the same order: remove by name, drop the tree node, refresh
                // the parent, reset confirmed state, clear text search, clear the list search,
                // then store the filter back in the global options.
                if (flt != null)
                {
                    if (!flt.remove_user_filter_by_name(this.ctxMenuTreeMsg_sel_str, out skip_warn))
                    {
                        if (skip_warn)
                        {
                            base_utils.ShowErrorMessage(err_message, "");
                        }
                        return;
                    }

                    el.parent.remove_child_node(el);
                    el.parent.update_int();

                    flt.reset_confirmed();
                    // The text search value is cleared on both the filter and the message list, so
                    // the list is not left filtered by a search from the removed filter.
                    flt.text_search_set_curr_val("");

                    clear_msg_list_text_search();

                    // The filter is stored with the setter for its own type; the three checks are
                    // exclusive.
                    if (ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_IN)
                        TrGlobal.global_options.set_new_msg_in_filter(flt);
                    if (ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_OUT)
                        TrGlobal.global_options.set_new_msg_out_filter(flt);
                    if (ctxMenuTreeMsgContextFilterType == EFilterBaseType.MSG_FILTER_CB4_IN)
                        TrGlobal.global_options.set_new_msg_in_cb4_filter(flt);

                }
                else if (fns_filter != null)
                {
                    if (!fns_filter.remove_user_filter_by_name(this.ctxMenuTreeMsg_sel_str, out skip_warn))
                    {
                        if (skip_warn)
                        {
                            base_utils.ShowErrorMessage(err_message, "");
                        }
                        return;
                    }

                    el.parent.remove_child_node(el);
                    el.parent.update_int();

                    fns_filter.reset_confirmed();
                    fns_filter.text_search_set_curr_val("");

                    clear_msg_list_text_search();

                    // All four FNS variants are stored through one setter, which takes the filter
                    // object itself.
                    TrGlobal.global_options.set_new_fns_filter(fns_filter);
                }
                else if (f_4512_filter != null)
                {
                    if (!f_4512_filter.remove_user_filter_by_name(this.ctxMenuTreeMsg_sel_str, out skip_warn))
                    {
                        if (skip_warn)
                        {
                            base_utils.ShowErrorMessage(err_message, "");
                        }
                        return;
                    }

                    el.parent.remove_child_node(el);
                    el.parent.update_int();

                    f_4512_filter.reset_confirmed();
                    f_4512_filter.text_search_set_curr_val("");

                    clear_msg_list_text_search();

                    TrGlobal.global_options.set_new_4512_filter(f_4512_filter);
                }
                else if (f_1459_filter != null)
                {
                    if (!f_1459_filter.remove_user_filter_by_name(this.ctxMenuTreeMsg_sel_str, out skip_warn))
                    {
                        if (skip_warn)
                        {
                            base_utils.ShowErrorMessage(err_message, "");
                        }
                        return;
                    }

                    el.parent.remove_child_node(el);
                    el.parent.update_int();

                    f_1459_filter.reset_confirmed();
                    f_1459_filter.text_search_set_curr_val("");
                    clear_msg_list_text_search();

                    TrGlobal.global_options.set_new_1459_filter(f_1459_filter);
                }
                else if (f_kyc_filter != null)
                {
                    if (!f_kyc_filter.remove_user_filter_by_name(this.ctxMenuTreeMsg_sel_str, out skip_warn))
                    {
                        if (skip_warn)
                        {
                            base_utils.ShowErrorMessage(err_message, "");
                        }
                        return;
                    }

                    el.parent.remove_child_node(el);
                    el.parent.update_int();

                    f_kyc_filter.reset_confirmed();
                    f_kyc_filter.text_search_set_curr_val("");
                    clear_msg_list_text_search();

                    TrGlobal.global_options.set_new_kyc_filter(f_kyc_filter);
                }
                else if (f_5930_filter != null)
                {
                    if (!f_5930_filter.remove_user_filter_by_name(this.ctxMenuTreeMsg_sel_str, out skip_warn))
                    {
                        if (skip_warn)
                        {
                            base_utils.ShowErrorMessage(err_message, "");
                        }
                        return;
                    }

                    el.parent.remove_child_node(el);
                    el.parent.update_int();

                    f_5930_filter.reset_confirmed();
                    f_5930_filter.text_search_set_curr_val("");
                    clear_msg_list_text_search();

                    TrGlobal.global_options.set_new_5930_filter(f_5930_filter);
                }

                // Runs after whichever branch succeeded; the failure paths above return before it,
                // so a refused removal never rewrites the configuration.
                TrGlobal.global_options.flush_config_on_disk("");
            }
        }


        /// <summary>
        /// Opens the selected message's document externally, using the temporary XML folder;
        /// without a selection nothing happens.
        /// </summary>
        private void btnViewDoc_Click(object sender, EventArgs e)
        {
            if (this.msg_selected == null)
                return;

            // The two boolean arguments here are true, false; the "view all" handler below passes
            // false, true, which is the only difference between the two calls.
            this.msg_selected.view_doc_external(RCXmlOutDocument.xml_tmp_dir, "", true, false);
        }

        private void btnViewAllDoc_Click(object sender, EventArgs e)
        {
            if (this.msg_selected == null)
                return;

            // Same call as the single-document view but with the boolean flags swapped.
            this.msg_selected.view_doc_external(RCXmlOutDocument.xml_tmp_dir, "", false, true);
        }

        private void treeMessages_AfterExpand(object sender, TreeViewEventArgs e)
        {

        }

        /// <summary>
        /// Each change of the checkbox refreshes the 4512 counters via update_ird_counters_state.
        /// </summary>
        private void cbIRD_CheckedChanged(object sender, EventArgs e)
        {
            update_ird_counters_state();
        }
    }
}
