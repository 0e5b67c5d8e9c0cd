/*
 * Handles the main form's message-list context menu, tree selection and export actions, turning
 * the user's selection into requests saved in the database. The resend, acknowledgement and PB1
 * handlers share one pattern. Each gets the internal database connection, sorts the selected rows
 * or the errors_440_pb1 entries, and rejects mixed or unsupported selections. It then asks for
 * confirmation in a modal dialog, saves an RCUserReq and opens CFormEvtList on that request. The
 * export handlers read msg_out_cache and refuse to export unless every cached item matches the
 * active list filter, and the tree handlers copy the selected node's summary into text boxes
 * unless _not_accept_tree_events is set.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;

namespace ixvobex
{
    partial class CFormIxvoBex
    {
        /// <summary>
        /// Resends the outgoing items selected in MsgListOut. One pass sorts the selection into
        /// three groups, and only one group is then handled, in this priority: any KESDT archive
        /// item first, then 4512 archives, then SMEV transport items. Rows of lower groups are
        /// ignored once a higher group is present. Each path ends by saving one RCUserReq and
        /// showing its event list, or returns early on an error or a cancelled confirmation.
        /// </summary>
        void ctxMsgItemResend_Click(object sender, EventArgs e)
        {
            // Without a connection nothing can be saved, so the handler stops before looking at
            // the selection.
            PsDb db_conn = TrGlobal.get_int_db_conn();
            if (db_conn == null)
            {
                base_utils.ShowErrorMessage("Нет соединения с БД!");
                return;
            }
                // Per-flow counters for SMEV items; they choose the request type below and detect
                // selections that mix flows.
                int cnt_flag_440_6952 = 0;
                int cnt_flag_440_403 = 0;
                int cnt_flag_440_ens = 0;
                int cnt_smev_311_fns = 0;
                int cnt_smev_311_sfr = 0;
                // id_list_m and id_list_kesdt hold row ids for archive rebuilds; f_list_m collects
                // file names for the confirmation dialog and is shared by both groups.
                List<long> id_list_m = new List<long>();
                List<long> id_list_kesdt = new List<long>();
                List<string> f_list_m = new List<string>();
                List<long> id_list_smev = new List<long>();
                List<string> smev_f_list = new List<string>();
                for (int i = 0; i < MsgListOut.SelectedIndices.Count; i++)
                {
                    int SelectedIdx = MsgListOut.SelectedIndices[i];
                    
                    // The same cache entry is tried as each of the three element types; a failed
                    // cast leaves that variable null, and that group's check skips the row.
                    RFnsListElem fnsmsg = msg_out_cache.get_item_by_num(SelectedIdx) as RFnsListElem;
                    R4512ListElem msg4512 = msg_out_cache.get_item_by_num(SelectedIdx) as R4512ListElem;
                    R1459ListElem msg1459 = msg_out_cache.get_item_by_num(SelectedIdx) as R1459ListElem;

                    // Only items that report they can be resent join the SMEV list. An item is
                    // added even if no flow type below matches it, which can leave the request
                    // type undefined and reject the selection later.
                    if (fnsmsg != null && fnsmsg.is_smev_tran_can_be_resended())
                    {
                        id_list_smev.Add(fnsmsg.get_id());
                        smev_f_list.Add(fnsmsg.doc_file_name);
                        if (fnsmsg.get_out_440_smev_flow_type() == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL)
                        {
                            cnt_flag_440_ens++;
                        }
                        else if (fnsmsg.get_out_440_smev_flow_type() == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403)
                        {
                            cnt_flag_440_403++;
                        }
                        else if (fnsmsg.get_out_440_smev_flow_type() == EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY)
                        {
                            cnt_flag_440_6952++;
                        }
                        // The 311 counters are checked separately from the 440 chain, so one item
                        // can be counted in both.
                        if (fnsmsg.get_out_311_smev_flow_type() == EFns311OptOutEsSorting.FNS_OUT_311_SMEV_FNS_ONLY)
                        {
                            cnt_smev_311_fns++;
                        }
                        if (fnsmsg.get_out_311_smev_flow_type() == EFns311OptOutEsSorting.FNS_OUT_311_SMEV_SFR_ONLY)
                        {
                            cnt_smev_311_sfr++;
                        }
                    }

                    if (msg4512 != null || msg1459 != null)
                    {
                        // The Contains check keeps one id per archive when several selected rows
                        // share it.
                        if (msg1459 != null && msg1459.is_kesdt_tran_item() && !id_list_kesdt.Contains(msg1459.get_id()))
                        {
                            id_list_kesdt.Add(msg1459.get_id());
                        f_list_m.Add(msg1459.get_short_f_name);
                    }
                        // Only transport rows of the in-work 4512 filter qualify; space rows and
                        // rows from other filters are skipped without a message.
                        if (msg4512 != null && !msg4512.get_is_space_elem && msg4512.get_is_tran_elem)
                        {
                            if (msg4512.get_elem_base_filter_type() == EFilterBaseType.MSG_FILTER_4512_INWORK)
                            {
                                id_list_m.Add(msg4512.get_id());
                                f_list_m.Add(msg4512.get_short_f_name);
                            }
                        }
                    }
                }
                // Archive rebuild from KESDT items; a request may cover only a single archive, so
                // more than one is refused.
                if (id_list_kesdt.Count > 0)
                    {
                    if (id_list_kesdt.Count > 1)
                    {
                        base_utils.ShowInfoWarnMessage("Переотправка нескольких архивов - не разрешена, процесс следует запустить по очереди для каждого архива");
                        return;
                    }
                    Doc1459DbFactory fact_1459_db = new Doc1459DbFactory(db_conn, EDocIOType.DOC_OUT);
                    string first_msg = "";
                    // The factory validates the archive and fills first_msg, which is shown as the
                    // error when the check fails.
                    if (!fact_1459_db.check_fts_arch_for_gen_kesdt_by_kesd_id(id_list_kesdt, out first_msg))
                    {
                        base_utils.ShowErrorMessage(first_msg);
                        return;
                    }
                    // The archive's generation count is passed into the reload request; the
                    // confirmation text tells the user that the rebuilt archive gets a new name.
                    int next_gen_id = fact_1459_db.get_gen_count_for_arch(id_list_kesdt[0]);
                    string descr = $"{"Переотправка исходящего архива"}";
                    CForm4512Confirmation form_c = new CForm4512Confirmation("Вы собираетесь повторно сформировать и выгрузить архивы с квитанциями банка, исходный архив:", f_list_m,
                         "Архив будет сформирован с новым именем");
                    if (form_c.ShowDialog() == DialogResult.OK)
                    {
                        // The connection is fetched again after the modal confirmation returns and
                        // checked for null once more before saving.
                        db_conn = TrGlobal.get_int_db_conn();
                        if (db_conn == null)
                        {
                            base_utils.ShowErrorMessage("Нет соединения с БД!");
                            return;
                        }
                        RCUserReq user_req = new RCUserReq(descr,
                            new RCUserReq1459ReloadArch(id_list_kesdt[0], next_gen_id, true));
                        // A failed save is shown as a warning, and the event list is not opened.
                        try
                        {
                            user_req.save_db(db_conn);
                        }
                        catch (Exception err_save)
                        {
                            base_utils.ShowInfoWarnMessage(err_save.Message);
                            return;
                        }
                        CFormEvtList form_v = new CFormEvtList(user_req);
                        form_v.ShowDialog();
                    }
                    return;
                }
                      
                // 4512 archive path: exactly one in-work archive is rebuilt, and more than one is
                // refused in the else branch.
                if (id_list_m.Count == 1)
                {
                    string msginf_1 = "";
                    // The note added to the prompt says that the resent archive gets a new file
                    // name based on gross daily numbering.
                    string postf_add = "\r\n\r\nПРИМЕЧАНИЕ* переотправка архива предполагает новое имя архивного файла с учетом валовой дневной нумерации.";
                    if (id_list_m.Count == 1)
                    {
                        msginf_1 = "Вы собираетесь переформировать и переотправить архив:";
                    }
                    else
                    {
                        msginf_1 = "Вы собираетесь переформировать и переотправить  - " + id_list_m.Count + " архивов:";
                    }
                    msginf_1 += postf_add;
                    CForm4512Confirmation form1 = new CForm4512Confirmation(msginf_1, f_list_m, "");
                    if (form1.ShowDialog() == DialogResult.OK)
                    {
                        // Only the first id is sent, matching the single-archive rule checked
                        // above.
                        RCUserReq user_req = new RCUserReq("Переотправка архивов",
                            new RCUserReq4512MakeArch(id_list_m[0]));
                        try
                        {
                            user_req.save_db(db_conn);
                        }
                        catch (Exception err_save)
                        {
                            base_utils.ShowInfoWarnMessage(err_save.Message);
                            return;
                        }
                        CFormEvtList form_v = new CFormEvtList(user_req);
                        form_v.ShowDialog();
                    }
                    return;
                }
                else if (id_list_m.Count > 1)
                {
                    base_utils.ShowInfoWarnMessage("Переотправка нескольких архивов - не разрешена, процесс следует запустить по очереди для каждого архива");
                    return;
                }
                
                // SMEV resend path. The request type comes from a chain of ifs in which later
                // matches overwrite earlier ones: 6952, then ENS, then 403, then 311 FNS, then 311
                // SFR. Example: two ENS items and one 403 item give cnt_flag_440_ens = 2 and
                // cnt_flag_440_403 = 1. The ENS block sets the mix flag because the 403 count is
                // not zero, so the selection is rejected.
                if (id_list_smev.Count > 0)
                {
                    bool is_mix_resend_type = false;
                    RCUserReqType use_req_type = RCUserReqType.RC_USER_REQ_UNDEFINED;
                    if (cnt_flag_440_6952 > 0)
                    {
                        use_req_type = RCUserReqType.RC_USER_REQ_6952_RESEND_OUT_SMEV;
                        if (cnt_flag_440_403 > 0 || cnt_flag_440_ens > 0)
                        {
                            is_mix_resend_type = true;
                        }
                    }
                    if (cnt_flag_440_ens > 0)
                    {
                        use_req_type = RCUserReqType.RC_USER_REQ_440_RESEND_OUT_SMEV;
                        if (cnt_flag_440_403 > 0 || cnt_flag_440_6952 > 0)
                        {
                            is_mix_resend_type = true;
                        }
                    }
                    if (cnt_flag_440_403 > 0)
                    {
                        use_req_type = RCUserReqType.RC_USER_REQ_403_RESEND_OUT_SMEV;
                        if (cnt_flag_440_ens > 0 || cnt_flag_440_6952 > 0)
                        {
                            is_mix_resend_type = true;
                        }
                    }
                    
                    // A 311 count overrides any 440 type chosen above. A mix of 440 and 311 items
                    // is not flagged here, so the selection becomes a 311 request.
                    if (cnt_smev_311_fns > 0)
                    {
                        use_req_type = RCUserReqType.RC_USER_REQ_311_FNS_RESEND_OUT_SMEV;
                    }
                    if (cnt_smev_311_sfr > 0)
                    {
                        use_req_type = RCUserReqType.RC_USER_REQ_311_SFR_RESEND_OUT_SMEV;
                    }

                    if (cnt_smev_311_fns > 0 && cnt_smev_311_sfr > 0)
                    {
                        is_mix_resend_type = true;
                    }
                    
                    // Mixed flows, or items with no recognised flow type, stop the resend with an
                    // error.
                    if (is_mix_resend_type || use_req_type == RCUserReqType.RC_USER_REQ_UNDEFINED)
                    {
                        base_utils.ShowErrorMessage("Переотправка по разным ВС не предусмотрена!");
                        return;
                    }

                    string msginf_1 = "";
                    // The prompt differs only by count; smev_f_list supplies the file names shown
                    // in the dialog.
                    if (id_list_smev.Count == 1)
                    {
                        msginf_1 = "Вы собираетесь повторно отправить архив через СМЭВ-адаптер:";
                    }
                    else
                    {
                        msginf_1 = "Вы собираетесь повторно отправить через СМЭВ-адаптер: " + id_list_smev.Count + " архивов:";
                    }
                    CForm4512Confirmation form1 = new CForm4512Confirmation(msginf_1, smev_f_list, "");
                if (form1.ShowDialog() == DialogResult.OK)
                {
                    RCUserReq user_req = null;
                    // Any 311 count selects the 311 request class; otherwise the 440 class is
                    // built with the same ids and type.
                    if (cnt_smev_311_fns > 0 || cnt_smev_311_sfr > 0)
                    {
                        user_req = new RCUserReq("Формирование исходящих архивов для СМЭВ-адаптера", new RCUserReq311ResendSmev(id_list_smev, false, true,use_req_type));
                    }
                    else
                    {
                        user_req = new RCUserReq("Формирование исходящих архивов для СМЭВ-адаптера", new RCUserReq440ResendSmev(id_list_smev, false, true, use_req_type));
                    }
                        
                        try
                        {
                            user_req.save_db(db_conn);
                        }
                        catch (Exception err_save)
                        {
                            base_utils.ShowInfoWarnMessage(err_save.Message);
                            return;
                        }
                        CFormEvtList form_v = new CFormEvtList(user_req);
                        form_v.ShowDialog();
                    }
                }
            }
        
        /// <summary>
        /// Shows the summary and file info of the node selected in the 1459 tree.
        /// </summary>
        void tree_1459_elem_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // While _not_accept_tree_events is set, selection changes are ignored, and the text
            // boxes keep their current content.
            if (_not_accept_tree_events)
                return;
            // The tree object learns about the new node first, because the summary and file info
            // below are read from its current selection.
            tree_1459.on_new_node_select(e.Node);
            string doc_caption;
            string doc_text=tree_1459.get_summary_info(out doc_caption);
            // An empty summary clears both text boxes rather than leaving the previous node's
            // text.
            if (doc_text == "")
            {
                tb1459DocProp.Text = "";
                tb1459FileBody.Text = "";
                return;
            }
            tb1459DocProp.Text = doc_caption + ":\r\n\r\n" + doc_text;
            tb1459FileBody.Text = tree_1459.get_file_info();
        }

        /// <summary>
        /// Same flow as the 1459 handler, for the KYC tree, which has only a properties box.
        /// </summary>
        void tree_kyc_elem_AfterSelect(object sender, TreeViewEventArgs e)
        {
            if (_not_accept_tree_events)
                return;
            tree_kyc.on_new_node_select(e.Node);
            string doc_caption;
            string doc_text = tree_kyc.get_summary_info(out doc_caption);
            if (doc_text == "")
            {
                tbKycDocProp.Text = "";
                return;
            }
            // The caption and a blank line are added in front only when a caption exists;
            // otherwise the summary is shown alone.
            if (doc_caption != "")
            {
                tbKycDocProp.Text = doc_caption + ":\r\n\r\n" + doc_text;
            }
            else
            {
                tbKycDocProp.Text = doc_text;
            }
        }
        
        void tool_btn_list_export_Click(object sender, EventArgs e)
        {
            
        }

        /// <summary>
        /// Exports every cached outgoing message to Excel, using the list's column titles as
        /// headers.
        /// </summary>
        void экспортВExcelToolStripMenuItem_Click(object sender, EventArgs e)
        {
            List<string> headers = new List<string>();
            for (int k = 0; k < MsgListOut.Columns.Count; k++)
            {
                headers.Add(MsgListOut.Columns[k].Text);
            }

            // With no active filter there is nothing to compare the cache against, so the export
            // does nothing.
            RCMFilterBase cur_msg_list_filter = TrGlobal.global_options.get_actual_msg_list_filter();
            if (cur_msg_list_filter == null)
                return;
            bool is_not_up = false;
            List<ListViewItem> list_for_export = new List<ListViewItem>();
            // Each cached item must have the same filter base type and state index as the active
            // filter. The first mismatch means the cache still holds data from an earlier filter,
            // and the export is refused. Example: with a filter state index of 2, an item with
            // index 1 stops the loop at that item.
            for (int i = 0; i < msg_out_cache.get_count(); i++)
            {
                RMessageListElemBase item1 = msg_out_cache.get_item_by_num(i);
                EFilterBaseType? local_filter_type = item1.get_elem_base_filter_type();
                int state_idx = item1.get_filter_state_idx();
                if (cur_msg_list_filter.get_filter_base_type() != local_filter_type || state_idx != cur_msg_list_filter.get_state_index())
                {
                    is_not_up = true;
                    break;
                }
                list_for_export.Add(item1.getListViewItem());
            }
            if (is_not_up)
            {
                base_utils.ShowErrorMessage("Данные пока не обновлены, повторите позже.");
                return;
            }
            // An empty cache exports nothing; export errors are shown with a caption instead of
            // being passed up.
            if (list_for_export.Count > 0)
            {
                try
                {
                    RCExcellExport.export_list(list_for_export,headers);
                }
                catch (Exception err1)
                {
                    base_utils.ShowErrorMessage(err1.Message, "ошибка экспорта данных");
                }
            }
        }

        /// <summary>
        /// CSV version of the Excel export, with the same freshness check plus a save dialog.
        /// </summary>
        void экспортВcsvToolStripMenuItem_Click(object sender, EventArgs e)
        {
            List<string> headers = new List<string>();
            for (int k = 0; k < MsgListOut.Columns.Count; k++)
            {
                headers.Add(MsgListOut.Columns[k].Text);
            }
            
            RCMFilterBase cur_msg_list_filter= TrGlobal.global_options.get_actual_msg_list_filter();
            if (cur_msg_list_filter == null)
                return;
            bool is_not_up = false;
            List<ListViewItem> list_for_export = new List<ListViewItem>();
            for (int i = 0; i < msg_out_cache.get_count(); i++)
            {
                RMessageListElemBase item1 = msg_out_cache.get_item_by_num(i);
                EFilterBaseType? local_filter_type = item1.get_elem_base_filter_type();
                int state_idx = item1.get_filter_state_idx();
                if (cur_msg_list_filter.get_filter_base_type() != local_filter_type || state_idx!= cur_msg_list_filter.get_state_index())
                {
                    is_not_up = true;
                    break;
                }
                list_for_export.Add(item1.getListViewItem());
            }
            if (is_not_up)
            {
                base_utils.ShowErrorMessage("Данные пока не обновлены, повторите позже.");
                return;
            }

            // When the cache is empty, nothing is exported and no dialog opens.
            if(list_for_export.Count==0)
                return;
            SaveFileDialog saveFileDialog1 = new SaveFileDialog();
            saveFileDialog1.Title = "Задайте имя файла для экспорта настроек";
            // The default file name contains the local time as yyyyMMdd_HHmmss, placed after a
            // doubled underscore.
            saveFileDialog1.FileName = "rc_export_"+DateTime.Now.ToString("_yyyyMMdd_HHmmss")+".csv";

            saveFileDialog1.DefaultExt = "csv";
            saveFileDialog1.Filter = "CSV files (*.csv)|*.csv";

            if (saveFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    // An existing file is deleted before writing, so old content is never kept.
                    // Errors here and in the export reach the same catch.
                    if (File.Exists(saveFileDialog1.FileName))
                    {
                        File.Delete(saveFileDialog1.FileName);
                    }
                    // The column count is passed to export_list_csv along with the headers.
                    RCExcellExport.export_list_csv(list_for_export,headers,saveFileDialog1.FileName, MsgListOut.Columns.Count);
                    base_utils.ShowInfoMessage("Файл сохранен - "+ saveFileDialog1.FileName);
                }
                catch (Exception err1)
                {
                    base_utils.ShowErrorMessage(err1.Message, "ошибка экспорта данных");
                }
            }
        }
        
        /// <summary>
        /// Resends acknowledgements for selected incoming SMEV items. Only items that report an
        /// acknowledgement can be resent are collected. Their incoming 440 and 311 flow types are
        /// counted and also set use_req_type. When matches occur, the last one wins, in the fixed
        /// order ENS, 403, 6952, 311 FNS, 311 SFR.
        /// </summary>
        private void ctxMsgItemSmevAckResend_Click(object sender, EventArgs e)
        {
            PsDb db_conn = TrGlobal.get_int_db_conn();
            if (db_conn == null)
            {
                base_utils.ShowErrorMessage("Нет соединения с БД!");
                return;
            }
            List<long> row_id_list = new List<long>();
            List<string> f_name_list = new List<string>();

            int cnt_flag_440_6952 = 0;
            int cnt_flag_440_403 = 0;
            int cnt_flag_440_ens = 0;
            int cnt_smev_311_fns = 0;
            int cnt_smev_311_sfr = 0;
            RCUserReqType use_req_type = RCUserReqType.RC_USER_REQ_UNDEFINED;

            for (int i = 0; i < MsgListOut.SelectedIndices.Count; i++)
            {
                int SelectedIdx = MsgListOut.SelectedIndices[i];
                RFnsListElem fnsmsg = msg_out_cache.get_item_by_num(SelectedIdx) as RFnsListElem;
                if (fnsmsg != null && fnsmsg.is_smev_tran_can_ack_resended())
                {
                    if (fnsmsg.get_in_440_smev_flow_type() == EFns440OptInArchSorting.FNS_IN_SORT_SMEV)
                    {
                        use_req_type = RCUserReqType.RC_USER_REQ_440_RESEND_OUT_SMEV;
                        cnt_flag_440_ens++;
                    }
                    if (fnsmsg.get_in_440_smev_flow_type() == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403)
                    {
                        use_req_type = RCUserReqType.RC_USER_REQ_403_RESEND_OUT_SMEV;
                        cnt_flag_440_403++;
                    }
                    if (fnsmsg.get_in_440_smev_flow_type() == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952)
                    {
                        use_req_type = RCUserReqType.RC_USER_REQ_6952_RESEND_OUT_SMEV;
                        cnt_flag_440_6952++;
                    }
                    if (fnsmsg.get_in_311_smev_flow_type() == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS)
                    {
                        use_req_type = RCUserReqType.RC_USER_REQ_311_FNS_RESEND_OUT_SMEV;
                        cnt_smev_311_fns++;
                    }
                    if (fnsmsg.get_in_311_smev_flow_type() == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR)
                    {
                        use_req_type = RCUserReqType.RC_USER_REQ_311_SFR_RESEND_OUT_SMEV;
                        cnt_smev_311_sfr++;
                    }
                    row_id_list.Add(fnsmsg.get_id());
                    f_name_list.Add(fnsmsg.doc_file_name);
                }

            }
            // If no row qualifies, the lists stay empty and the handler ends without a message.
            if (row_id_list.Count > 0)
            {
                bool is_mix_resend_type = false;
                // Any two different 440 flows, or both 311 flows, count as a mix; the three 440
                // checks are symmetric, so their order does not matter.
                if (cnt_flag_440_6952 > 0)
                {
                    if (cnt_flag_440_403 > 0 || cnt_flag_440_ens > 0)
                    {
                        is_mix_resend_type = true;
                    }
                }
                if (cnt_flag_440_403 > 0)
                {
                    if (cnt_flag_440_6952 > 0 || cnt_flag_440_ens > 0)
                    {
                        is_mix_resend_type = true;
                    }
                }
                if (cnt_flag_440_ens > 0)
                {
                    if (cnt_flag_440_403 > 0 || cnt_flag_440_6952 > 0)
                    {
                        is_mix_resend_type = true;
                    }
                }
                if (cnt_smev_311_fns > 0 && cnt_smev_311_sfr > 0)
                {
                    is_mix_resend_type = true;
                }
                // The type stays undefined only when no collected item matched any of the five
                // flow values; that case is rejected with the mix case.
                if (is_mix_resend_type || use_req_type == RCUserReqType.RC_USER_REQ_UNDEFINED)
                {
                    base_utils.ShowErrorMessage("Нельзя отправить Response по разным ВС!");
                    return;
                }
                string msginf_1 = "";
                if (row_id_list.Count == 1)
                {
                    msginf_1 = "Вы собираетесь повторно отправить подтверждение о приеме архива через СМЭВ-адаптер:";
                }
                else
                {
                    msginf_1 = "Вы собираетесь повторно отправить подтверждения о приеме архивов через СМЭВ-адаптер:";
                }
                CForm4512Confirmation form1 = new CForm4512Confirmation(msginf_1, f_name_list,"");
                if (form1.ShowDialog() == DialogResult.OK)
                {
                    RCUserReq user_req = null;
                    // As in the archive resend, any 311 count picks the 311 request class; the two
                    // boolean arguments are passed in the opposite order to the archive resend
                    // above.
                    if (cnt_smev_311_fns > 0 || cnt_smev_311_sfr>0)
                    {
                        user_req = new RCUserReq("Формирование подтверждений",
                            new RCUserReq311ResendSmev(row_id_list, true,false, use_req_type));
                    }
                    else
                    {
                        user_req = new RCUserReq("Формирование подтверждений",
                            new RCUserReq440ResendSmev(row_id_list, true,false, use_req_type));
                    }
                    
                    try
                    {
                        user_req.save_db(db_conn);
                    }
                    catch (Exception err_save)
                    {
                        base_utils.ShowInfoWarnMessage(err_save.Message);
                        return;
                    }
                    CFormEvtList form_v = new CFormEvtList(user_req);
                    form_v.ShowDialog();
                }
            }
        }
        
        /// <summary>
        /// Builds PB1 non-acceptance confirmations from the errors_440_pb1 field, which the SMEV
        /// response handlers below also use. Nothing happens when that list is empty.
        /// </summary>
        private void ctxItemGeneratePb1_Click(object sender, EventArgs e)
        {
            PsDb db_conn = TrGlobal.get_int_db_conn();
            if (db_conn == null)
            {
                base_utils.ShowErrorMessage("Нет соединения с БД!");
                return;
            }
            if (errors_440_pb1.Count > 0)
            {
                RCLocalDbConfig conf = new RCLocalDbConfig(db_conn);
                int kwtfcb_c = 0;
                // Sums the KWTFCB file counts of all entries to decide whether the user has to be
                // asked about them.
                for (int i = 0; i < errors_440_pb1.Count; i++)
                {
                    kwtfcb_c += errors_440_pb1[i].get_kwtfcb_count();
                }
                bool remove_from_list = false;
                if (kwtfcb_c > 0)
                {
                    // The question is worded so that Yes keeps these files; the negation makes
                    // remove_from_list true only on No.
                    remove_from_list = !base_utils.ShowUserQuestion("Среди файлов, по которым нужно формировать подтверждения о неприеме обнаружены файлы\r\nслужебного типа (KWTFCB) на которые согласно регламенту формировать подтверждения не обязательно.\r\nнажмите:\r\n  ДА - чтобы оставить эти файлы среди прочих,\r\n  НЕТ - исключить их из списка");
                }
                if (remove_from_list)
                {
                    // Walks backwards so that RemoveAt does not shift entries not yet visited. An
                    // entry is dropped when clear_kwtfcb returns false, which changes the
                    // errors_440_pb1 list itself.
                    for (int i = errors_440_pb1.Count - 1; i >= 0; i--)
                    {
                        if (!errors_440_pb1[i].clear_kwtfcb())
                        {
                            errors_440_pb1.RemoveAt(i);
                        }
                    }
                }
                if (errors_440_pb1.Count == 0)
                {
                    base_utils.ShowInfoWarnMessage("Нет файлов для формирования подтверждений о неприеме (PB1)");
                    return;
                }
                // The PB settings come from the current 311/440 configuration, read through the
                // local database config.
                CFormPbSend form_pb_send = new CFormPbSend(errors_440_pb1, conf.get_current_fns311440_config().pb_settings);
                if (form_pb_send.ShowDialog() == DialogResult.OK)
                {
                    int pb_smev_cnt = form_pb_send.result_pb_list_smev.Count;
                    int pb_svk_cnt = form_pb_send.result_pb_list_svk.Count;
                    // The form splits its result into an SMEV list and an SVK list; if both are
                    // empty, there is nothing to send.
                    if (pb_smev_cnt + pb_svk_cnt == 0)
                    {
                        base_utils.ShowInfoWarnMessage("Нет ЭС не отправку!");
                        return;
                    }

                    // Example: 3 SMEV and 2 SVK entries give a question naming 3 confirmations
                    // over SMEV (ENS), the joining word, then 2 under 440-P, ending with a
                    // question mark.
                    string msg1 = "Согласны сформировать на отправку ";
                    if (pb_smev_cnt > 0)
                    {
                        msg1 += (pb_smev_cnt + " подтверждений по каналу СМЭВ (ЕНС)");
                    }
                    if (pb_svk_cnt > 0)
                    {
                        if (pb_smev_cnt > 0)
                        {
                            msg1 += " и ";
                        }
                        msg1 += (pb_svk_cnt + " подтверждений по 440-П");
                    }
                    msg1 += "?";
                    if (base_utils.ShowUserQuestion(msg1))
                    {
                        RCUserReq user_req1 = null;
                        // When both lists have entries, two requests are made that share one
                        // req_guid. The SMEV request is marked no_terminate, both are saved with
                        // the SMEV request first, and the event list opens only on the SMEV
                        // request.
                        if (form_pb_send.result_pb_list_smev.Count > 0)
                        {
                            RCUserReqPbSend param_smev = new RCUserReqPbSend(form_pb_send.result_pb_list_smev, true);
                            if (form_pb_send.result_pb_list_svk.Count > 0)
                            {
                                param_smev.no_terminate = true;
                            }
                            string datg1 = "Формирование исходящих потдверждений (PB1) - СМЭВ";
                            if (form_pb_send.result_pb_list_svk.Count > 0)
                            {
                                datg1 = "Формирование исходящих потдверждений (PB1) - СМЭВ,440-П";
                            }
                            RCUserReq user_req_smev = new RCUserReq(datg1, param_smev);
                            if (form_pb_send.result_pb_list_svk.Count > 0)
                            {
                                user_req1 = new RCUserReq(datg1,
                                    new RCUserReqPbSend(form_pb_send.result_pb_list_svk, false));
                                user_req1.req_guid = user_req_smev.req_guid;
                            }
                            // If saving the SMEV request fails, the handler returns, so the SVK
                            // request is not saved either.
                            try
                            {
                                user_req_smev.save_db(db_conn);
                                if (user_req1 != null)
                                {
                                    user_req1.save_db(db_conn);
                                }
                            }
                            catch (Exception err_save)
                            {
                                base_utils.ShowInfoWarnMessage(err_save.Message);
                                return;
                            }
                            CFormEvtList form_v = new CFormEvtList(user_req_smev);
                            form_v.ShowDialog();
                        }
                        // SVK-only case: user_req1 is still null because there was no SMEV list,
                        // so the SVK request is built and saved on its own.
                        if (form_pb_send.result_pb_list_svk.Count > 0 && user_req1 == null)
                        {
                            user_req1 = new RCUserReq("Формирование исходящих потдверждений (PB1) - 440-П",
                                new RCUserReqPbSend(form_pb_send.result_pb_list_svk, false));
                            try
                            {
                                user_req1.save_db(db_conn);
                            }
                            catch (Exception err_save)
                            {
                                base_utils.ShowInfoWarnMessage(err_save.Message);
                                return;
                            }

                            CFormEvtList form_v = new CFormEvtList(user_req1);
                            form_v.ShowDialog();
                        }
                    }
                    
                }
            }
        }

        /// <summary>
        /// Opens the support page by starting a process whose file name is a web address, in a
        /// maximized window.
        /// </summary>
        private void webподдержкаsvkclientruToolStripMenuItem_Click(object sender, EventArgs e)
        {
        System.Diagnostics.Process process1 = new System.Diagnostics.Process();
            process1.StartInfo.FileName = "http://support-portal.example/?page_id=1685";
            process1.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Maximized;
            process1.Start();
		}

        /// <summary>
        /// Shows the license form modally.
        /// </summary>
        private void лицензионныйДоговорToolStripMenuItem_Click(object sender, EventArgs e)
        {
            CFormLicense form_c = new CFormLicense();
            form_c.ShowDialog();
        }

        /// <summary>
        /// The 5930 tree's version of the 1459 handler; its summary has no caption and is shown as
        /// it is.
        /// </summary>
        void tree_5930_elem_AfterSelect(object sender, TreeViewEventArgs e)
        {
            if (_not_accept_tree_events)
                return;
            tree_5930.on_new_node_select(e.Node);
            string doc_text = tree_5930.get_summary_info();
            if (doc_text == "")
            {
                tb5930DocProp.Text = "";
                tb5930FileBody.Text = "";
                return;
            }
            tb5930DocProp.Text = doc_text;
            tb5930FileBody.Text = tree_5930.get_file_info();
        }

        /// <summary>
        /// The three 5930 buttons forward to the tree object, which acts on its current selection.
        /// </summary>
        void btn5930OpenFile_Click(object sender, EventArgs e)
        {
            tree_5930.try_open_document();
        }

        void btn5930OpenFolder_Click(object sender, EventArgs e)
        {
            tree_5930.try_open_folder();
        }

        void btn5930AbsPath_Click(object sender, EventArgs e)
        {
            tree_5930.try_open_abs_path();
        }

        /// <summary>
        /// Opens the file-sending form for the 5930 sender abonent type, passing the connection and
        /// a true flag.
        /// </summary>
        protected void on_tool_btn_5930_send_files()
        {
            RCMFilterBase cur_msg_list_filter = TrGlobal.global_options.get_actual_msg_list_filter();
            // The action is refused while text search is active in the message list filter.
            if (cur_msg_list_filter != null && cur_msg_list_filter.text_search_is_using_now())
            {
                base_utils.ShowErrorMessage("При активном текстовом поиске действие не доступно!");
                return;
            }

            PsDb db_conn = null;
            
            db_conn = TrGlobal.get_int_db_conn();
            if (db_conn == null)
            {
                base_utils.ShowErrorMessage("Нет соединения с БД!");
                return;
            }
            CFormSendFiles fsm = new CFormSendFiles(RDbFilesFactory.EDbFileAbonents.DB_FILE_AB_5930_KO_SENDER, db_conn, true);
            fsm.ShowDialog();
        }
        
        /// <summary>
        /// Opens the SMEV response form in 6952 mode, but only when errors_440_pb1 holds exactly
        /// one entry; otherwise nothing happens.
        /// </summary>
        private void ctxItemMakeResponseSmev6952_Click(object sender, EventArgs e)
        {
            PsDb db_conn = TrGlobal.get_int_db_conn();
            if (db_conn == null)
            {
                base_utils.ShowErrorMessage("Нет соединения с БД!");
                return;
            }
            if (errors_440_pb1.Count == 1)
            {
                CFormSmevRespSend form_smev = new CFormSmevRespSend();
                // Uses the first file name of that single entry, along with its client and request
                // ids.
                form_smev.smev_arch_f_name = errors_440_pb1[0].get_f_names()[0];
                form_smev.smev_client_id = errors_440_pb1[0].get_smev_client_id;
                form_smev.smev_zapr_id = errors_440_pb1[0].get_smev_zapr_id;
                form_smev.mode_6952 = true;
                form_smev.db_conn = db_conn;
                form_smev.ShowDialog();
            }
        }

        /// <summary>
        /// Same as the 6952 handler, except that it sets the ENS 403 mode flag.
        /// </summary>
        private void ctxItemMakeResponseSmev403_Click(object sender, EventArgs e)
        {

            PsDb db_conn = TrGlobal.get_int_db_conn();
            if (db_conn == null)
            {
                base_utils.ShowErrorMessage("Нет соединения с БД!");
                return;
            }
            if (errors_440_pb1.Count == 1)
            {
                CFormSmevRespSend form_smev = new CFormSmevRespSend();
                form_smev.smev_arch_f_name = errors_440_pb1[0].get_f_names()[0];
                form_smev.smev_client_id = errors_440_pb1[0].get_smev_client_id;
                form_smev.smev_zapr_id = errors_440_pb1[0].get_smev_zapr_id;
                form_smev.mode_ens_403 = true;
                form_smev.db_conn = db_conn;
                form_smev.ShowDialog();
            }
        }

        /// <summary>
        /// Disposes the designer components container only when disposing is true, then lets the
        /// base form release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
