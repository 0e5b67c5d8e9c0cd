/*
 * Implements the toolbar and context-menu actions for the outgoing message list of the main form,
 * plus the list search box and a few small handlers. The bulk 4512 actions (send archives, delete
 * archives, delete documents) read every element of msg_out_cache and refuse to run while a text
 * search is active or rows are selected. They then show a CForm4512Confirmation dialog, and only
 * after OK do they fetch a database connection and call Doc4512DbFactory. The context-menu actions
 * work on the selected rows instead and also handle R1459ListElem items through Doc1459DbFactory.
 * tool_buttons_update_state fills tool_buttons_handles from the first cached element's filter
 * type, tool_buttons_and_sbar_reflect_on_state maps that list onto the three toolBtnEx buttons,
 * and each button's click handler calls the handle at its own position.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using RcTranCore;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
namespace ixvobex
{
    partial class CFormIxvoBex : Form
    {
        /*******************************************************************/
        protected void on_tool_btn_4512_send_archives()
        {
            // Collects every transport element in the cached list and groups their ids by
            // transport type. It then takes up to the configured maximum in the preferred type
            // order, asks the user to confirm and saves an upload request in the database. An
            // empty cache returns at once without a message.
            RMessageList msg_list = msg_out_cache;
            if (msg_list.get_count() == 0)
                return;
            // The connection is checked before any work because the pending-document count further
            // down already needs it.
            PsDb db_connect = TrGlobal.get_int_db_conn();
            if (db_connect == null)
            {
                base_utils.ShowErrorMessage("Нет соединения с БД!", "");
                return;
            }
            // The action works on the whole cache, so it refuses to run while a text search is
            // active or while any row is selected, each case with its own error message.
            RCMFilterBase fb = TrGlobal.global_options.get_actual_msg_list_filter();
            if (fb != null && fb.text_search_is_using_now())
            {
                base_utils.ShowErrorMessage("При активном текстовом поиске действие не доступно!", "");
                return;
            }
            if (MsgListOut.SelectedIndices.Count > 0)
            {
                base_utils.ShowErrorMessage("При выбранных элементах списка - действие не доступно!", "");
                return;
            }
            // MinValue marks that no document date has been taken yet; the first transport element
            // sets it and every later one must fall on the same calendar day.
            DateTime doc_dt = DateTime.MinValue;
            // All four transport types are pre-seeded with empty lists because the indexer read
            // below throws KeyNotFoundException for a type with no entry, so an element with any
            // other transport type ends the method with an exception.
            SortedList<ETran4512Type, List<long>> type_ids_array = new SortedList<ETran4512Type, List<long>>();
            type_ids_array[ETran4512Type.TRAN_TYPE_4512_DCEI] = new List<long>();
            type_ids_array[ETran4512Type.TRAN_TYPE_4512_DCKR] = new List<long>();
            type_ids_array[ETran4512Type.TRAN_TYPE_4512_PSEI] = new List<long>();
            type_ids_array[ETran4512Type.TRAN_TYPE_4512_PSKR] = new List<long>();
            // Maps each element id to its short file name so the names can be listed in the same
            // order as the ids chosen later; a repeated id overwrites its earlier name.
            SortedList<long, string> select_fnames = new SortedList<long, string>();
            int tran_items_count = 0;
            for (int i = 0; i < msg_list.get_count(); i++)
            {
                // An element that is not an R4512ListElem ends the whole action silently: nothing
                // is sent and no message is shown.
                R4512ListElem elem = msg_list.get_item_by_num(i) as R4512ListElem;
                if (elem == null)
                    return;
                // Only transport elements take part; document rows in the same list are skipped.
                if (elem.get_is_tran_elem == false)
                    continue;
                tran_items_count++;
                elem.get_elem_base_filter_type();
                type_ids_array[elem.get_out_tran_type].Add(elem.get_id());
                select_fnames[elem.get_id()] = elem.get_short_f_name;
                // Only the Date parts are compared, so different times on one day pass. An element
                // from another day stops the action with an error before any dialog is shown.
                if (doc_dt == DateTime.MinValue)
                    doc_dt = elem.get_dt_doc;
                else
                {
                    if (doc_dt.Date != elem.get_dt_doc.Date)
                    {
                        base_utils.ShowErrorMessage("В списке отображены элементы за разные даты формирования.\r\nСледует выбрать конкретный день формирования!", "");
                        return;
                    }
                }
            }
            // If the list held no transport elements, nothing is shown.
            if (tran_items_count <= 0)
                return;
            // соберём общие счетчики документов
            string check_preattention_str = "";
            int warnings_count = 1;

            // Building archives on the current day adds a numbered warning. warnings_count starts
            // at 1 and is post-incremented, so the first warning added is numbered 1 and the next
            // one 2.
            if (doc_dt.Date == DateTime.Now.Date)
                check_preattention_str += "\r\n\r\nПРЕДУПРЕЖДЕНИЕ (" + (warnings_count++).ToString() + "): согласно норм.акту выгружать архивы на отправку необходимо на след.рабочий день после загрузки файлов\r\nв данный момент вы пытаетесь выгрузить на отправку архивы, сформированные за текущие сутки!";
            DateTime work_date = doc_dt.Date;
            // Counts documents still in the to-send state for the same day. A positive count adds
            // a warning that is shown in the confirmation dialog but does not block it.
            Doc4512DbFactory to_send_docs = new Doc4512DbFactory(db_connect, EDocIOType.DOC_OUT, null);
            int presend_count = to_send_docs.get_to_send_state_doc_count(work_date);
            if (presend_count > 0)
            {
                check_preattention_str += "ПРЕДУПРЕЖДЕНИЕ (" + (warnings_count++).ToString() + "): в разделе \"На отправку\" остались не обработанные файлы (" + presend_count.ToString() + " - документов) за " + work_date.ToShortDateString() + ".\r\nСледует отменить данную операцию и выполнить её после обработки указанных файлов!";
            }

            // соберём массив отправляемых архивов строки
            string select_window_infolines = "";
            // Archives are taken type by type in the order from get_preferred_tran_send_order
            // until the total reaches max_upload_count from the local 4512 configuration. Example:
            // with a maximum of 5, three ids of the first type and four of the second, all three
            // of the first and the two smallest ids of the second are taken, and the rest are not
            // sent.
            List<ETran4512Type> preffered_send_order = Doc4512DbFactory.get_preferred_tran_send_order();
            RCLocalDbConfig local_db_conf = new RCLocalDbConfig(db_connect);
            int max_upload_count = local_db_conf.get_current_fns4512_config().get_max_upload_arch_count();
            List<long> final_export_tran_ids = new List<long>();
            List<string> final_export_tran_fnames = new List<string>();
            int non_zero_types_count = 0;
            for (int i = 0; i < preffered_send_order.Count; i++)
            {
                // Stops before starting a new type once the limit is reached; the inner loop
                // checks the same limit for each id. A maximum of zero or less selects nothing.
                if (final_export_tran_ids.Count >= max_upload_count)
                    break;
                // Each type in the preferred order must be one of the four seeded keys, otherwise
                // the indexer throws.
                List<long> ids_array = type_ids_array[preffered_send_order[i]];
                if (ids_array.Count == 0)
                    continue;
                // Ids within one type are sorted ascending, so the smallest ids are taken first
                // when the limit cuts a type short.
                long[] array_ids = ids_array.ToArray();
                Array.Sort(array_ids);
                int add_ids_count = 0;
                for (int k = 0; k < array_ids.Length; k++)
                {
                    if (final_export_tran_ids.Count >= max_upload_count)
                        break;
                    final_export_tran_ids.Add(array_ids[k]);
                    // The file name list is filled in step with the id list, so position k of both
                    // lists describes the same archive.
                    final_export_tran_fnames.Add(select_fnames[array_ids[k]]);
                    add_ids_count++;
                }
                if (add_ids_count == 0) 
                    continue;
                // Only types that contributed at least one id are counted and listed. The first
                // listed type starts on a new line and later ones follow after a comma.
                non_zero_types_count++;
                if (select_window_infolines == "")
                    select_window_infolines += "\r\n";
                else
                {
                    select_window_infolines += ",";
                }
                select_window_infolines += Doc4512DbFactory.ETran4512TypeToShortStr(preffered_send_order[i]);
                // Russian noun form for the count: 1 takes 'файл', 2 or 3 take 'файла', and any
                // other count takes 'файлов'. For three ids of one type, the line reads that
                // type's short name followed by ' (3 файла)'.
                if (add_ids_count == 1)
                {
                    select_window_infolines += " (" + add_ids_count.ToString() + " файл)";
                }
                else if (add_ids_count == 2 || add_ids_count == 3)
                {
                    select_window_infolines += " (" + add_ids_count.ToString() + " файла)";
                }
                else
                {
                    select_window_infolines += " (" + add_ids_count.ToString() + " файлов)";
                }
            }
            select_window_infolines += ".\r\n";
            // A grand total is appended only when more than one type contributed.
            if (non_zero_types_count > 1)
            {
                select_window_infolines += "Всего - " + final_export_tran_ids.Count + " файлов. ";
            }
            // The dialog receives the summary text, the chosen file names and the warning text;
            // any result other than OK cancels without touching the database.
            CForm4512Confirmation confirm_form = new CForm4512Confirmation("Вы собираетесь выложить на отправку архивные файлы следующих типов:" + select_window_infolines + "Дата формирования архивов - " + doc_dt.ToShortDateString(), final_export_tran_fnames, check_preattention_str);
            if (confirm_form.ShowDialog() != DialogResult.OK)
                return;
            // открываем новое соединение с БД
            db_connect = TrGlobal.get_int_db_conn();
            if (db_connect == null)
            {
                base_utils.ShowErrorMessage("Нет соединения с БД!", "");
                return;
            }
            // Wraps the chosen ids in an upload request whose title carries their count. A failure
            // while saving it to the database is shown as a warning and ends the action.
            RCUserReq new_req = new RCUserReq("Выгрузка на отправку " + final_export_tran_ids.Count + " архивных файлов", new RCUserReq4512UploadArch(final_export_tran_ids));
            try
            {
                new_req.save_db(db_connect);
            }
            catch (Exception e)
            {
                base_utils.ShowInfoWarnMessage(e.Message, "");
                return;
            }
            // The request's event list is shown modally only after a successful save.
            CFormEvtList req_evt_list = new CFormEvtList(new_req);
            req_evt_list.ShowDialog();
        }
        /*******************************************************************/
        protected void on_tool_btn_4512_delete_all_archives()
        {
            // Deletes every transport element of the cached list after confirmation. fb keeps the
            // filter type of the last transport element seen and is passed to the removal call; if
            // there are no transport elements, the method returns before that call.
            EFilterBaseType? fb = null;
            RMessageList msg_list = msg_out_cache;
            if (msg_list.get_count() == 0)
                return;
            // Same guards as the send action: no active text search and no selected rows.
            RCMFilterBase filter = TrGlobal.global_options.get_actual_msg_list_filter();
            if (filter != null && filter.text_search_is_using_now())
            {
                base_utils.ShowErrorMessage("При активном текстовом поиске действие не доступно!", "");
                return;
            }
            if (MsgListOut.SelectedIndices.Count > 0)
            {
                base_utils.ShowErrorMessage("При выбранных элементах списка - действие не доступно!", "");
                return;
            }
            // As in the send action, all transport elements must share one formation day, and a
            // mismatch stops the action before any dialog.
            DateTime doc_dt = DateTime.MinValue;
            List<string> select_fnames = new List<string>();
            List<long> delete_ids_array = new List<long>();
            for (int i = 0; i < msg_list.get_count(); i++)
            {
                R4512ListElem elem = msg_list.get_item_by_num(i) as R4512ListElem;
                // A non-4512 element anywhere in the cache ends the action silently.
                if (elem == null)
                    return;
                if (elem.get_is_tran_elem == false)
                    continue;
                fb = elem.get_elem_base_filter_type();
                delete_ids_array.Add(elem.get_id());
                select_fnames.Add(elem.get_short_f_name);
                if (doc_dt == DateTime.MinValue)
                    doc_dt = elem.get_dt_doc;
                else
                {
                    if (doc_dt.Date != elem.get_dt_doc.Date)
                    {
                        base_utils.ShowErrorMessage("В списке отображены элементы за разные даты формирования.\r\nСледует выбрать конкретный день формирования!", "");
                        return;
                    }
                }
            }
            // With nothing to delete, no dialog is shown.
            if (delete_ids_array.Count <= 0)
                return;
            // Unlike the send action, no warning text is passed, and the count is always followed
            // by 'файлов'.
            CForm4512Confirmation confirm_form = new CForm4512Confirmation(
                "Вы собираетесь удалить " + delete_ids_array.Count + " архивных файлов." 
                + "\r\n\r\nПодтвердите действие...",
                select_fnames);
            if (confirm_form.ShowDialog() != DialogResult.OK)
                return;
            // выполняем необходимые действия
            PsDb db_connect = TrGlobal.get_int_db_conn();
            if (db_connect == null)
            {
                base_utils.ShowErrorMessage("Нет соединения с БД!", "");
                return;
            }
            {
                Doc4512DbFactory doc_proc = new Doc4512DbFactory(db_connect, EDocIOType.DOC_OUT, null);
                string error_str = "";
                // Removal reports problems through error_str rather than by throwing; a non-empty
                // string is shown as an information message.
                doc_proc.remove_tran_files_by_ids(delete_ids_array, fb, out error_str);
                if (error_str != "")
                {
                    base_utils.ShowInfoMessage(error_str, "");
                }
            }
        }
        /// <summary>
        /// Deletes the document rows (neither spacer nor transport) of the cached list by their
        /// head document ids after confirmation. The dialog summarises the document types and the
        /// range of creation days.
        /// </summary>
        protected void on_tool_btn_4512_delete_all_messages()
        {
            EFilterBaseType? fb = null;
            RMessageList msg_list = msg_out_cache;
            if (msg_list.get_count() == 0)
                return;
            RCMFilterBase filter = TrGlobal.global_options.get_actual_msg_list_filter();
            if (filter != null && filter.text_search_is_using_now())
            {
                base_utils.ShowErrorMessage("При активном текстовом поиске действие не доступно!", "");
                return;
            }
            if (MsgListOut.SelectedIndices.Count > 0)
            {
                base_utils.ShowErrorMessage("При выбранных элементах списка - действие не доступно!", "");
                return;
            }
            // манипуляции с сортед листами для создания перечня типов удаляемых документов на отправку
            SortedList<int, string> doc_delete_types = new SortedList<int, string>();
            // Both lists are keyed by document type code: doc_delete_types holds the display name
            // and doc_delete_counters the number to report. SortedList keeps the types in
            // ascending code order for the dialog text.
            SortedList<int, int> doc_delete_counters = new SortedList<int, int>();
            // first starts at MaxValue and last at MinValue, so the first document processed sets
            // both; after the loop they hold the earliest and latest creation times.
            DateTime doc_dt_create_first = DateTime.MaxValue;
            DateTime doc_dt_create_last = DateTime.MinValue;
            List<long> delete_head_doc_ids = new List<long>();
            for (int i = 0; i < msg_list.get_count(); i++)
            {
                R4512ListElem elem = msg_list.get_item_by_num(i) as R4512ListElem;
                if (elem == null)
                    return;
                // Spacer and transport rows are skipped; every other row contributes its head id.
                if (elem.get_is_space_elem || elem.get_is_tran_elem)
                    continue;
                // Type code 0 is neither listed nor counted, though its head id is still collected
                // below.
                if (elem.get_out_doc_type != 0)
                {
                    fb = elem.get_elem_base_filter_type();
                    if (!doc_delete_types.ContainsKey(elem.get_out_doc_type))
                    {
                        doc_delete_types[elem.get_out_doc_type] = EDoc4512Type.EDoc4512TypeToFilterStr(elem.get_out_doc_type);
                        doc_delete_counters[elem.get_out_doc_type] = 0;
                    }
                    // Only rows that are not sub-files raise the counter, while sub-file rows
                    // still add their head ids.
                    if (elem.get_is_sub_file == false)
                        doc_delete_counters[elem.get_out_doc_type]++;
                }
                // Head ids are added once per row without checking for duplicates, so rows that
                // share a head id add it once each.
                delete_head_doc_ids.Add(elem.get_head_doc_id);
                // Bit 0 of the processing status, which the message reports as the 'temporary'
                // flag, blocks the whole action as soon as any row has it, even if earlier rows
                // were already collected.
                if ((elem.get_doc_proc_status & 1u) > 0)
                {
                    base_utils.ShowErrorMessage("Один или несколько документов на отправку имеют флаг 'Временный'.\r\nВозможно система в данный момент обрабатывает файлы на отправку и необходимо дождаться окончания процесса.", "");
                    return;
                }
                if (elem.get_dt_create < doc_dt_create_first)
                    doc_dt_create_first = elem.get_dt_create;
                if (elem.get_dt_create > doc_dt_create_last)
                    doc_dt_create_last = elem.get_dt_create;
            }
            // With no document rows, the method ends without a message.
            if (delete_head_doc_ids.Count > 0)
            {
                // строки для диалогового окна
                string select_window_infolines = "";
                string timestr = "";
                for (int i = 0; i < doc_delete_types.Keys.Count; i++)
                {
                    if (select_window_infolines == "")
                        select_window_infolines += "\r\n";
                    else
                    {
                        select_window_infolines += ",";
                    }
                    // Each type appears as its filter name, a dash and its counter followed by
                    // 'файлов', with commas between types.
                    select_window_infolines += doc_delete_types[doc_delete_types.Keys[i]] + "-" + doc_delete_counters[doc_delete_types.Keys[i]] + " файлов";
                }
                select_window_infolines += ".";
                timestr = "\r\nзагруженные за ";
                // A single creation day is shown once; otherwise the first and last days are
                // joined by a dash.
                if (doc_dt_create_first.Date == doc_dt_create_last.Date)
                {
                    timestr += doc_dt_create_last.Date.ToShortDateString();
                }
                else
                {
                    timestr += doc_dt_create_first.ToShortDateString() + "-" + doc_dt_create_last.ToShortDateString();
                }
                CForm4512Confirmation confirm_form = new CForm4512Confirmation(
                    "Вы собираетесь удалить файлы эл.документов типа " + select_window_infolines
                    + timestr);
                if (confirm_form.ShowDialog() != DialogResult.OK)
                    return;
                // выполняем необходимые действия
                PsDb db_connect = TrGlobal.get_int_db_conn();
                if (db_connect == null)
                {
                    base_utils.ShowErrorMessage("Нет соединения с БД!", "");
                    return;
                }
                {
                    Doc4512DbFactory doc_proc = new Doc4512DbFactory(db_connect, EDocIOType.DOC_OUT, null);
                    string error_str = "";
                    // fb is the filter type of the last row with a non-zero type code, or null if
                    // every row had type code 0.
                    doc_proc.remove_docs_by_head_ids(delete_head_doc_ids, fb, out error_str);
                    if (error_str != "")
                    {
                        base_utils.ShowInfoMessage(error_str, "");
                    }
                }
            }
        }
        /// <summary>
        /// Moves the selected rows to the closed state. The selection is sorted into three id lists
        /// (1459 transport items, 4512 transport elements and 4512 head documents), and
        /// select_infolines collects the matching display names.
        /// </summary>
        private void ctxMsgItem4512MoveClosedMessages_Click(object sender, EventArgs e)
        {
            PsDb db_connect = TrGlobal.get_int_db_conn();
            if (db_connect == null)
            {
                base_utils.ShowErrorMessage("Нет соединения с БД!", "");
                return;
            }
            RMessageList list = this.msg_out_cache;
            List<long> select_head_doc_ids = new List<long>();
            List<long> select_tran_ids = new List<long>();
            List<long> select_kesdt_ids = new List<long>();
            List<string> select_infolines = new List<string>();
            for (int idx = 0; idx < MsgListOut.SelectedIndices.Count; idx++)
            {
                int elem_idx = MsgListOut.SelectedIndices[idx];
                // The same row is cast to both element types; rows of any other type are ignored.
                R4512ListElem elem_4512 = list.get_item_by_num(elem_idx) as R4512ListElem;
                R1459ListElem elem1459 = list.get_item_by_num(elem_idx) as R1459ListElem;
                if (elem_4512 != null || elem1459 != null)
                {
                    // A 1459 item counts only when is_kesdt_tran_item is true, and each id is
                    // added once.
                    if (elem1459 != null && elem1459.is_kesdt_tran_item() == true && !select_kesdt_ids.Contains(elem1459.get_id()))
                    {
                        select_kesdt_ids.Add(elem1459.get_id());
                        select_infolines.Add(elem1459.get_short_f_name);
                    }
                    if (elem_4512 != null && elem_4512.get_is_space_elem == false)
                    {
                        // 4512 transport ids are added without a duplicate check, while each head
                        // id is added once and shown by the head element's file name.
                        if (elem_4512.get_is_tran_elem == true)
                        {
                            select_tran_ids.Add(elem_4512.get_id());
                            select_infolines.Add(elem_4512.get_short_f_name);
                        }
                        else if (!select_head_doc_ids.Contains(elem_4512.get_head_doc_id))
                        {
                            select_head_doc_ids.Add(elem_4512.get_head_doc_id);
                            select_infolines.Add(elem_4512.get_head_elem_fname());
                        }
                    }
                }
            }
            // 1459 items take precedence: if any were selected, only they are moved, and the
            // dialog receives the whole select_infolines list.
            if (select_kesdt_ids.Count > 0)
            {
                string FormHeaderString = "Вы собираетесь переместить в \"завершенные\" - " + select_kesdt_ids.Count + " архивов:";
                CForm4512Confirmation confirm_form = new CForm4512Confirmation(FormHeaderString, select_infolines);
                if (confirm_form.ShowDialog() == DialogResult.OK)
                {
                    Doc1459DbFactory doc_proc = new Doc1459DbFactory(db_connect, EDocIOType.DOC_OUT);
                    doc_proc.move_to_closed_by_kesdt_ids(select_kesdt_ids);
                }
            }
            else if (select_tran_ids.Count > 0 && select_head_doc_ids.Count > 0)
            {
                // Mixing 4512 transport elements with 4512 documents is refused with an error and
                // nothing is moved.
                base_utils.ShowErrorMessage("Вы выбрали обьекты разнородных типов - как транспортные файлы так и сами сообщения!\r\nМожно переместить в \"завершенные\" только либо сами файлы ЭС, либо транспортные архивы (и входящие в них файлы).", "");
                return;
            }
            else if (select_head_doc_ids.Count > 0)
            {
                string FormHeaderString = "";
                List<string> assist_string_array = new List<string>();
                // The header uses 'документ' for exactly one item and 'документов' otherwise.
                if (select_head_doc_ids.Count == 1)
                {
                    FormHeaderString = "Вы собираетесь переместить в \"завершенные\" - " + select_head_doc_ids.Count + " документ:";
                }
                else
                {
                    FormHeaderString = "Вы собираетесь переместить в \"завершенные\" - " + select_head_doc_ids.Count + " документов:";
                }
                // In this branch no transport or 1459 item was selected, so select_infolines holds
                // only the head documents' names; they are copied into a new list for the dialog.
                for (int i = 0; i < select_infolines.Count; i++)
                {
                    assist_string_array.Add(select_infolines[i]);
                }
                CForm4512Confirmation confirm_form = new CForm4512Confirmation(FormHeaderString, assist_string_array);
                if (confirm_form.ShowDialog() == DialogResult.OK)
                {
                    Doc4512DbFactory doc_proc = new Doc4512DbFactory(db_connect, EDocIOType.DOC_OUT, null);
                    doc_proc.move_closed_docs_by_head_ids(select_head_doc_ids);
                }
            }
            else if (select_tran_ids.Count > 0)
            {
                // For transport archives alone, the header uses 'архив' for exactly one and
                // 'архивов' otherwise, and after confirmation the selected ids go to
                // move_closed_trans_by_head_ids.
                string FormHeaderString = "";
                if (select_tran_ids.Count == 1)
                {
                    FormHeaderString = "Вы собираетесь переместить в \"завершенные\" - " + select_tran_ids.Count + " архив:";
                }
                else
                {
                    FormHeaderString = "Вы собираетесь переместить в \"завершенные\" - " + select_tran_ids.Count + " архивов:";
                }
                List<string> assist_string_array = new List<string>();
                for (int i = 0; i < select_infolines.Count; i++)
                {
                    assist_string_array.Add(select_infolines[i]);
                }
                CForm4512Confirmation confirm_form = new CForm4512Confirmation(FormHeaderString, assist_string_array);
                if (confirm_form.ShowDialog() == DialogResult.OK)
                {
                    Doc4512DbFactory doc_proc = new Doc4512DbFactory(db_connect, EDocIOType.DOC_OUT, null);
                    doc_proc.move_closed_trans_by_head_ids(select_tran_ids);
                }
            }
        }
        private void ctxMsgItem4512ClearMessages_Click(object sender, EventArgs e)
        {
            // Clears error flags on the selected rows without a confirmation dialog. fb keeps the
            // filter type of the last 4512 row that qualified.
            EFilterBaseType? fb=null;
            RMessageList list = this.msg_out_cache;
            List<long> select_head_doc_ids = new List<long>();
            List<long> select_head_doc_ids_1459 = new List<long>();
            for (int d = 0; d < MsgListOut.SelectedIndices.Count; d++)
            {
                int elem_idx = MsgListOut.SelectedIndices[d];
                R4512ListElem elem_4512 = list.get_item_by_num(elem_idx) as R4512ListElem;
                R1459ListElem elem_1459 = list.get_item_by_num(elem_idx) as R1459ListElem;
                if (elem_4512 != null || elem_1459 != null)
                {
                    // Every non-spacer 1459 row is collected by id, with no status check and no
                    // duplicate check.
                    if (elem_1459 != null  && !elem_1459.get_is_space_element() ) {
                        select_head_doc_ids_1459.Add(elem_1459.get_id());
                    }
                    if (elem_4512 != null && elem_4512.get_is_space_elem == false)
                    {
                        // Any selected 4512 row with status bit 0 set aborts the whole action
                        // before the database is touched, even if 1459 rows were selected too.
                        if ((elem_4512.get_doc_proc_status & 1u) > 0)
                        {
                            base_utils.ShowErrorMessage("Один или несколько выбранных документов имеют \"временное\" состояние.\r\nДождитесь завершения операции либо обратитесь к администратору системы", "");
                            return;
                        }
                        // Only 4512 rows with status bit 1 set are passed on, each head id once;
                        // other rows are ignored silently.
                        if ((elem_4512.get_doc_proc_status & 2u) > 0)
                        {
                            fb = elem_4512.get_elem_base_filter_type();
                            if (!select_head_doc_ids.Contains(elem_4512.get_head_doc_id))
                            {
                                select_head_doc_ids.Add(elem_4512.get_head_doc_id);
                            }
                        }
                    }
                }
            }
            // If nothing qualifies, there is no message and no connection is fetched.
            if (select_head_doc_ids.Count == 0 && select_head_doc_ids_1459.Count == 0)
                return;
            PsDb db_connect = TrGlobal.get_int_db_conn();
            if (db_connect == null)
            {
                base_utils.ShowErrorMessage("Нет соединения с БД!", "");
                return;
            }
            // The two groups are cleared independently, and only the 1459 call reports errors,
            // through error_str.
            if (select_head_doc_ids.Count > 0)
            {
                Doc4512DbFactory doc_proc = new Doc4512DbFactory(db_connect, EDocIOType.DOC_OUT, null);
                doc_proc.clear_docs_err_flags_by_head_ids(select_head_doc_ids, fb);
            }
            if (select_head_doc_ids_1459.Count > 0)
            {
                Doc1459DbFactory doc_proc = new Doc1459DbFactory(db_connect, EDocIOType.DOC_OUT);
                string error_str = "";
                doc_proc.clear_err_flags_by_all_list_id(select_head_doc_ids_1459, out error_str);
                if (error_str != "")
                {
                    base_utils.ShowErrorMessage(error_str, "");
                }
            }
        }
        // настроить доступность кнопок 
        private void tool_buttons_update_state(bool clear_all = false)
        {
            // Only the filter type of the first cached element decides which buttons are offered;
            // for an empty cache it is null and only the 5930 tab-mode button can appear.
            RMessageListElemBase first_item = this.msg_out_cache.get_first_elem_or_null();
            // The handle list is replaced on every call, so clear_all leaves it empty and the
            // toolbar sync then hides all three extra buttons.
            tool_buttons_handles = new List<CToolBtnHandle>();
            if (clear_all == true)
            {
                return;
            }
            // The 5930 outgoing tab mode offers its send button whatever the list holds, even when
            // the cache is empty.
            if (TrGlobal.global_options.get_tab_mode(CRIntOptions.EnMainTabSection.TAB_SECTION_MESSAGES) == CRIntOptions.EnMainTabMode.TAB_MODE_5930_OUT)
            {
                tool_buttons_handles.Add(new CToolBtnHandle("Отправить ЭС", pFormIxvoBex.on_tool_btn_5930_send_files, "Выбрать новый файл ЭС на отправку"));
            }
            else if (first_item != null)
            {
                // PRESEND yields two handles (make archives, delete documents) and SENDING yields
                // two (send archives, delete archives); the else branch below is reached only for
                // PRESEND.
                if (first_item.get_elem_base_filter_type() == EFilterBaseType.MSG_FILTER_4512_PRESEND || first_item.get_elem_base_filter_type() == EFilterBaseType.MSG_FILTER_4512_SENDING)
                {
                    if (first_item.get_elem_base_filter_type() == EFilterBaseType.MSG_FILTER_4512_PRESEND)
                    {
                        tool_buttons_handles.Add(new CToolBtnHandle("Сформировать архивы", pFormIxvoBex.on_tool_btn_4512_make_archives, "Сформировать архивы на отправку из показанных в списке эл.документов"));
                    }
                    if (first_item.get_elem_base_filter_type() == EFilterBaseType.MSG_FILTER_4512_SENDING)
                    {
                        tool_buttons_handles.Add(new CToolBtnHandle("Выложить на отправку", pFormIxvoBex.on_tool_btn_4512_send_archives, "Выложить архивы из списка в папку транспорта для отправки"));
                    }
                    if (first_item.get_elem_base_filter_type() == EFilterBaseType.MSG_FILTER_4512_SENDING)
                    {
                        tool_buttons_handles.Add(new CToolBtnHandle("Удалить архивы", pFormIxvoBex.on_tool_btn_4512_delete_all_archives, "Удалить все архивы списка"));
                    }
                    else
                    {
                        tool_buttons_handles.Add(new CToolBtnHandle("Удалить документы", pFormIxvoBex.on_tool_btn_4512_delete_all_messages, "Удалить все файлы эл.документов из списка"));
                    }
                }
                // The 1459 inbox and outgoing filters each add one handle, so no path adds more
                // than two, within the three toolbar slots.
                if (first_item.get_elem_base_filter_type() == EFilterBaseType.MSG_FILTER_1459_INBOX)
                {
                    tool_buttons_handles.Add(new CToolBtnHandle("Выгрузить на обработку", pFormIxvoBex.on_tool_btn_1459_unpack_ft_archives, "Выгрузить файлы деклараций ФТС для последующей обработки"));
                }
                if (first_item.get_elem_base_filter_type() == EFilterBaseType.MSG_FILTER_1459_ABS_OUT)
                {
                    tool_buttons_handles.Add(new CToolBtnHandle("Отправить квитанции", pFormIxvoBex.on_tool_btn_1459_send_ko_kvits, "Сформировать исходящие архивы с квитанциями и выложить на отправку в ЦБ"));
                }
            }
        }
        // настроить панель инструментов и текст строки
        private void tool_buttons_and_sbar_reflect_on_state()
        {
            // работа с функциональными кнопками разреза
            if (tabWOH_right.SelectedIndex != 1)
            {
                // Outside tab index 1, all three extra buttons and the export button are hidden
                // and the status text is reset, regardless of tool_buttons_handles.
                toolBtnEx1.Visible = false;
                toolBtnEx2.Visible = false;
                toolBtnEx3.Visible = false;
                this.SbLabelSBarRight.Text = RCTagListInfo.EmptyText;
                this.tool_btn_list_export.Visible = false;
            }
            else
            {
                // Export is offered only when the cache has elements.
                if (msg_out_cache.get_count() == 0)
                {
                    this.tool_btn_list_export.Visible = false;
                }
                else
                {
                    this.tool_btn_list_export.Visible = true;
                }
                // Handle i drives button i+1; handles beyond the third get no button and are
                // ignored here.
                for (int i = 0; i < tool_buttons_handles.Count; i++)
                {
                    ToolStripButton btn = null;
                    if (i == 0) btn = toolBtnEx1;
                    if (i == 1) btn = toolBtnEx2;
                    if (i == 2) btn = toolBtnEx3;
                    if (btn != null)
                    {
                        btn.Visible = true;
                        btn.Text = tool_buttons_handles[i].get_caption;
                        btn.ToolTipText = tool_buttons_handles[i].get_tool_tip_caption;
                    }
                }
                // скрываем остальные кнопки
                for (int i = tool_buttons_handles.Count; i < 3; i++)
                {
                    // Slots from the handle count up to three are hidden. Because i stays below 3,
                    // btn is always one of the three buttons.
                    ToolStripButton btn = null;
                    if (i == 0) btn = toolBtnEx1;
                    if (i == 1) btn = toolBtnEx2;
                    if (i == 2) btn = toolBtnEx3;
                    btn.Text = "__";
                    btn.Visible = false;
                }
                // строка статистики
                if (status_bar_msglist_info == null)
                {
                    // A missing or empty status_bar_msglist_info both fall back to
                    // RCTagListInfo.EmptyText.
                    this.SbLabelSBarRight.Text = RCTagListInfo.EmptyText;
                }
                else if (status_bar_msglist_info.get_is_empty == true)
                {
                    this.SbLabelSBarRight.Text = RCTagListInfo.EmptyText;
                }
                else
                {
                    this.SbLabelSBarRight.Text = status_bar_msglist_info.get_msg_sbar_text();
                }
            }

        }
        /***********************************************************************/
        private void tree_4512_elem_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
        {
            // While _not_accept_tree_events is true, selection changes leave both text panels as
            // they are.
            if (_not_accept_tree_events == true)
                return;
            // The tree is told about the new node first, because both panels are filled from its
            // summary and file info.
            tree_4512.on_new_node_select(e.Node);
            string heading_info;
            string select_info_all = tree_4512.get_summary_info(out heading_info);
            // An empty summary clears both panels; otherwise the properties panel shows the
            // heading, a colon, a blank line and the summary.
            if (select_info_all == "")
            {
                tb4512DocProp.Text = "";
                tb4512FileBody.Text = "";
            }
            else
            {
                tb4512DocProp.Text = heading_info + ":" + "\r\n" + "\r\n" + select_info_all;
                tb4512FileBody.Text = tree_4512.get_file_info(out heading_info);
            }
        }
        private void toolBtnEx1_Click(object sender, EventArgs e)
        {
            // Each button calls the handle at its own position; the count check makes a click on a
            // slot without a handle do nothing.
            if (tool_buttons_handles.Count > 0)
                tool_buttons_handles[0].on_click();
        }

        private void toolBtnEx2_Click(object sender, EventArgs e)
        {
            if (tool_buttons_handles.Count > 1)
                tool_buttons_handles[1].on_click();
        }

        private void toolBtnEx3_Click(object sender, EventArgs e)
        {
            if (tool_buttons_handles.Count > 2)
                tool_buttons_handles[2].on_click();
        }
        public void clear_msg_list_text_search()
        {
            // flag_text_search_update makes edtMsgListTextSearch_TextChanged return early, so the
            // box is cleared without applying an empty search to the current filter. The flag must
            // be reset afterwards, or later typing would be ignored.
            flag_text_search_update = true;
            edtMsgListTextSearch.Text = "";
            flag_text_search_update = false;
        }
        private void edtMsgListTextSearch_TextChanged(object sender, EventArgs e)
        {
            // Typing is applied only when the database is active, a current filter exists and that
            // filter supports text search.
            if (flag_text_search_update == true)
                return;
            if (TrGlobal.app_stater.is_db_active() == false)
            {
                return;
            }
            RCMFilterBase fb = TrGlobal.global_options.get_actual_msg_list_filter();
            if (fb == null)
                return;
            if (fb.text_search_is_avail() == false)
                return;
            // When text_search_set_curr_val returns true, the filter is handed back to global
            // options through the setter for its family. Each cast expects the filter object to
            // match its base type, and a mismatch throws InvalidCastException. Base types not
            // listed here reach no setter.
            if (fb.text_search_set_curr_val(edtMsgListTextSearch.Text) == true)
            {
                if (fb.get_filter_base_type() == EFilterBaseType.MSG_FILTER_PIF_OUT)
                {
                    TrGlobal.global_options.set_new_pif_filter((RCPifFilter)fb);
                }
                if (fb.get_filter_base_type() == EFilterBaseType.MSG_FILTER_OUT)
                {
                    TrGlobal.global_options.set_new_msg_out_filter((RCMFilter)fb);
                }
                if (fb.get_filter_base_type() == EFilterBaseType.MSG_FILTER_IN)
                {
                    TrGlobal.global_options.set_new_msg_in_filter((RCMFilter)fb);
                }
                if (
                fb.get_filter_base_type() == EFilterBaseType.MSG_FILTER_311_IN ||
                fb.get_filter_base_type() == EFilterBaseType.MSG_FILTER_311_OUT ||
                fb.get_filter_base_type() == EFilterBaseType.MSG_FILTER_440_IN ||
                fb.get_filter_base_type() == EFilterBaseType.MSG_FILTER_440_OUT
                )
                {
                    TrGlobal.global_options.set_new_fns_filter((RCFnsFilter)fb);
                }
                if (
                fb.get_filter_base_type() == EFilterBaseType.MSG_FILTER_4512_ARCHIVE ||
                fb.get_filter_base_type() == EFilterBaseType.MSG_FILTER_4512_INWORK ||
                fb.get_filter_base_type() == EFilterBaseType.MSG_FILTER_4512_PRESEND ||
                fb.get_filter_base_type() == EFilterBaseType.MSG_FILTER_4512_SENDING
                )
                {
                    TrGlobal.global_options.set_new_4512_filter((RC4512Filter)fb);
                }
                if (
                fb.get_filter_base_type() == EFilterBaseType.MSG_FILTER_1459_INBOX ||
                fb.get_filter_base_type() == EFilterBaseType.MSG_FILTER_1459_TR_OUT ||
                fb.get_filter_base_type() == EFilterBaseType.MSG_FILTER_1459_ABS_OUT ||
                fb.get_filter_base_type() == EFilterBaseType.MSG_FILTER_1459_ARCHIVE
                )
                {
                    TrGlobal.global_options.set_new_1459_filter((RC1459Filter)fb);
                }
                if (
                fb.get_filter_base_type() == EFilterBaseType.MSG_FILTER_KYC_IN ||
                fb.get_filter_base_type() == EFilterBaseType.MSG_FILTER_KYC_OUT
                )
                {
                    TrGlobal.global_options.set_new_kyc_filter((RCKycFilter)fb);
                }
                if (
                fb.get_filter_base_type() == EFilterBaseType.MSG_FILTER_5930_IN ||
                fb.get_filter_base_type() == EFilterBaseType.MSG_FILTER_5930_OUT
                )
                {
                    TrGlobal.global_options.set_new_5930_filter((RC5930Filter)fb);
                }
            }
        }
        private void btnMsgTextSearchClear_Click(object sender, EventArgs e)
        {
            // Unlike clear_msg_list_text_search, this does not raise the flag, so the resulting
            // TextChanged event applies the empty search to the filter.
            edtMsgListTextSearch.Text = "";
        }
        private void ctxMsgItemSelectAll_Click(object sender, EventArgs e)
        {
            // An empty list does nothing.
            if (MsgListOut.Items.Count == 0)
                return;
            // msg_sel_index_begin_update stays true while every index is added and is cleared
            // before a single preview refresh through update_msg_list_previev(true).
            msg_sel_index_begin_update = true;

            for (int i = 0; i < MsgListOut.Items.Count; i++)
            {
                MsgListOut.SelectedIndices.Add(i);
            }
            // After selecting all rows, the list scrolls back to the first one.
            MsgListOut.EnsureVisible(0);
            msg_sel_index_begin_update = false;
            update_msg_list_previev(true);
        }
        private void MsgListOut_MouseDown(object sender, MouseEventArgs e)
        {
        }

        private void tab_main_tree_Selecting(object sender, TabControlCancelEventArgs e)
        {
            int new_idx = e.TabPageIndex;

        }
        private void rbRuleUseWorkCal_Click(object sender, EventArgs e)
        {
            sched_panel_update_checks();
        }

        private void split_main_SplitterMoved(object sender, SplitterEventArgs e)
        {

        }

        private void btnTimeRuleClearTime_Click(object sender, EventArgs e)
        {
            // Removes only the selected time entry; with no selection SelectedIndex is -1 and
            // nothing changes.
            if (cbRuleTimeList.Items.Count == 0)
                return;
            if (cbRuleTimeList.SelectedIndex >= 0)
                cbRuleTimeList.Items.RemoveAt(cbRuleTimeList.SelectedIndex);
        }
    }
}
