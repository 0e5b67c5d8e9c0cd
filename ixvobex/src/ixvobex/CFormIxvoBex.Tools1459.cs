/*
 * Event handlers of the main form for several actions. One handler resets sequence-backed counters
 * for the selected rule. Others supply rows to a virtual event list, save message attachments to
 * disk from database OIDs, open a calendar dialog gated by a licence-key bit, and show details of
 * a tree node. The bulk actions scan every item in msg_out_cache and reject the run when a text
 * search is active, when list rows are selected or when the filter is unsuitable. They then ask
 * for confirmation in CForm4512Confirmation, store an RCUserReq through save_db and open
 * CFormEvtList for it. Each action fetches a connection from TrGlobal.get_int_db_conn and fetches
 * it again after the modal confirmation before writing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using EsodHttpClient;
using System.Security.Cryptography.X509Certificates;
using Npgsql;

namespace ixvobex
{
    partial class CFormIxvoBex : Form
    {
		/// <summary>
		/// Writes up to four user-entered counter values into database sequences after the user
		/// confirms. Each ticked counter is handled on its own, and one info event summarising
		/// every change is logged afterwards. With no connection the user gets a warning. With no
		/// selected rule or an inactive database the method returns without any message.
		/// </summary>
		private void btnSaveCounters_Click(object sender, EventArgs e)
        {
            PsDb db = TrGlobal.get_int_db_conn();
            if (db == null)
            {
                base_utils.ShowInfoWarnMessage("Значения счётчиков небыли изменены так как в данный момент нет соединения с БД!", "");
                return;
            }
            if (rule_selected.rule == null)
            {
                return;
            }
            if (!TrGlobal.app_stater.is_db_active())
            {
                return;
            }
            long rule_id = rule_selected.rule.get_id();
            string prev_date = "";
            string date_today = DateTime.Now.Date.ToShortDateString();
            string counters_log = "";
            // The rule must already have a row in s_rules, so an unsaved rule can't have its
            // counters reset. The else branch tells the user to save the rule first.
            if (db.do_scalar_query("SELECT COUNT(*) FROM s_rules WHERE rule_id =" + rule_id.ToString(),true,true)>0)
            {
                if (base_utils.ShowUserQuestion("Сброс счётчиков в установленные пользователем значения, может повлиять\r\n на уникальность имён отправляемых файлов, обработываемых ЦИТ БР, ФНС и др.ФОИВ!\r\nВы согласны?",true))
                {
                    // Loop index i selects the counter: 0, 1 and 2 map to edtIRD, edtIRD2 and
                    // edtIRD3, and 3 maps to edt440Out. A counter whose checkbox is cleared is
                    // skipped, so its sequence and date row stay untouched.
                    for (int i = 0; i < 4; i++)
                    {
                        int new_val = 1;
                        if ((i == 0 && !cbIRD.Checked)||
                            (i == 1 && !cbIRD2.Checked)||
                            (i == 2 && !cbIRD3.Checked)||
                            (i == 3 && !cb440Out.Checked)
                            )
                        {
                            continue;
                        }
                        if (i == 0)
                        {
                            new_val = (int)edtIRD.Value;
                        }
                        if (i == 1)
                        {
                            new_val = (int)edtIRD2.Value;
                        }
                        if (i == 2)
                        {
                            new_val = (int)edtIRD3.Value;
                        }
                        if (i == 3)
                        {
                            new_val = (int)edt440Out.Value;
                        }

                        string seq_name = RCRule.get_seq_IRD_name(rule_id, i);
                        NpgsqlDataReader table = null;
                        prev_date = "";
                        // Rule-bound counters are keyed in s_rules_indexes by the rule id and c_id
                        // 100 + i, so i = 0, 1, 2 give 100, 101, 102.
                        int c_id = i + 100;
                        string sel_rule_id = rule_id.ToString();
                        // The fourth counter doesn't depend on the selected rule. It uses rule id
                        // 999999 and c_id 1000 for both its s_rules_indexes row and its sequence
                        // name, so every rule shares the same counter.
                        if (i == 3)
                        {
                            sel_rule_id = 999999.ToString();
                            c_id = 1000;
                            seq_name = RCRule.get_seq_IRD_name(999999, 1000);
                        }
                        // Reads the date string stored for this counter. prev_date was reset to ""
                        // above, so it stays "" when no row exists.
                        db.do_exec_query("SELECT val FROM  s_rules_indexes WHERE rule_id = " + sel_rule_id+" AND c_id=" + c_id.ToString(), out table, true, true);
                        if (table.Read())
                        {
                            prev_date = table["val"] as string;
                        }
                        table.Close();
                        // No stored date means the counter was never set up. Any old sequence is
                        // dropped and a new one is created starting at 1 before its value is set.
                        if (prev_date == "")
                        {
                            db.do_command_query("DROP SEQUENCE IF EXISTS "+ seq_name, true, true);
                            db.do_command_query("CREATE SEQUENCE "+ seq_name +" INCREMENT 1  MINVALUE 1  MAXVALUE 9223372036854775807  START 1  CACHE 1 ", true, true);
                        }
                        // The stored date is replaced by today's short date string whenever the
                        // two differ. Deleting before inserting keeps a single row per rule_id and
                        // c_id pair.
                        if (date_today != prev_date)
                        {
                            db.do_command_query("DELETE FROM  s_rules_indexes WHERE rule_id = " + sel_rule_id + " AND c_id=" + c_id.ToString(),true,true);
                            db.do_command_query("INSERT INTO s_rules_indexes(rule_id, c_id, val)  VALUES (" + sel_rule_id + "," + c_id.ToString() + "," + sql_utils.StrOrNull(date_today) + ")", true, true);
                        }
                        // With is_called = false, PostgreSQL's setval makes the next nextval
                        // return new_val itself. For example, new_val 5 makes the next generated
                        // number 5, not 6.
                        db.do_command_query("SELECT setval('" + seq_name + "'::regclass," + new_val.ToString() + ", false)",true,true );

                        // Label used only in the log text. Index 0 keeps the default "IRD".
                        string id_str = "IRD";
                        if (i == 1)
                        {
                            id_str = "IRD2";
                        }
                        else if (i == 2)
                        {
                            id_str = "IRD3";
                        }
                        else if (i == 3)
                        {
                            id_str = "440P_OUT";
                        }
                        // Entries are joined with ". ", so two changed counters give "…IRD… .
                        // …IRD2…" in one log line.
                        if (counters_log.Length>0)
                        {
                            counters_log += ". ";
                        }
                        counters_log += "Значение счётчика "+ id_str +" установлено в " + new_val.ToString();
                    }
                    // The event is logged only when at least one counter was set. If every box is
                    // cleared, nothing is written. The rule name is prefixed so the log entry
                    // names its rule.
                    if (counters_log.Length>0)
                    {
                        counters_log = "Правило '" + rule_selected.rule.get_name() + "': " + counters_log;
                        new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, counters_log, "").log();
                    }
                }
            }
            else
            {
                base_utils.ShowInfoWarnMessage("Для вновь создаваемого правила нельзя сбросить счётчики. Сохраните правило и повторите попытку.", "");
                return;
            }
        }
        /// <summary>
        /// Toggling the 440 checkbox refreshes the counter controls through
        /// update_ird_counters_state.
        /// </summary>
        private void cb440Out_CheckedChanged(object sender, EventArgs e)
        {
            update_ird_counters_state();
        }
        private void btn_evt_down_Click(object sender, EventArgs e)
        {

        }
		/// <summary>
		/// Virtual-mode callback that fetches row e.ItemIndex from main_evt_buffer. When the buffer
		/// has no item for that index, it returns a blank row holding one empty string per column,
		/// so e.Item is always set and matches the column count.
		/// </summary>
		private void MainEvtList_RetrieveVirtualItem(object sender, RetrieveVirtualItemEventArgs e)
        {
			int columns_count = MainEvtList.Columns.Count;
            ListViewItem lvi = main_evt_buffer.get_item(e.ItemIndex);
            if (lvi == null)
            {
                string[] Lbi = new string[columns_count];
                for (int i = 0; i < columns_count; i++)
                {
                    Lbi[i] = "";
                }
                e.Item = new ListViewItem(Lbi);
                return;
            }
            e.Item = lvi;
        }

        /// <summary>
        /// Saves the selected attachments of msg_selected into one folder by loading each file from
        /// its database OID. The folder dialog appears only when the first valid index is reached,
        /// and cancelling it stops the whole batch.
        /// </summary>
        private void btnSaveMpsoAtt_Click(object sender, EventArgs e)
        {
            if (MpsoAttsList.SelectedIndices.Count == 0)
            {
                base_utils.ShowInfoWarnMessage("Выберите элемент из списка!", "");
                return;
            }

            string path_to_dir = "";
            for (int i = 0; i < MpsoAttsList.SelectedIndices.Count; i++)
            {
                int index = MpsoAttsList.SelectedIndices[i];
                // A selected index past the end of attached_files is skipped without a message.
                if (index < msg_selected.m_elem.attached_files.Length)
                {
                    string fname = msg_selected.m_elem.attached_files[index].get_short_fname();
                    uint oid = msg_selected.m_elem.attached_files[index].get_oid();
                    // path_to_dir is "" only until the first folder is chosen, so the user is
                    // asked for a folder once per click.
                    if (path_to_dir == "")
                    {
                        FolderBrowserDialog fbd = new FolderBrowserDialog();
                        fbd.Description = "Укажите папку для сохранения:";
                        fbd.SelectedPath = TrGlobal.StrExeDir; ;
                        fbd.ShowNewFolderButton = true;
                        if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            path_to_dir = fbd.SelectedPath;
                        }
                        else
                            return;
                    }
                    // The target name is the attachment's short file name inside the chosen
                    // folder.
                    fname = Path.Combine(path_to_dir, fname);
                    // The connection is fetched for each file. If it is lost partway through, the
                    // remaining files are not written, while files already saved stay on disk.
                    PsDb db = TrGlobal.get_int_db_conn();
                    if (db == null)
                    {
                        base_utils.ShowErrorMessage("Нет соединения с БД!", "");
                        return;
                    }
                    // Declining to overwrite stops the whole batch, not just this file. Agreeing
                    // deletes the old file before load_oid_to_file writes the new one.
                    if (File.Exists(fname))
                    {
                        if (!base_utils.ShowUserQuestion("Файл '" + fname + "' уже существует, перезаписать?", false))
                        {
                            return;
                        }
                        File.Delete(fname);
                    }
                    if (!db.load_oid_to_file(oid, fname))
                    {
                        base_utils.ShowErrorMessage("Ошибка выгрузки файла из БД!", "");
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// Opens the CFormListBefore dialog on the current connection. When an auth config exists,
        /// the dialog is allowed only if bit value 2 is set in key_pak. If EncodedKey or LicensedTo
        /// is empty, key_pak stays 0 and the action is refused. With no auth config at all, the
        /// check is skipped.
        /// </summary>
        private void tool_btn_calendar_Click(object sender, EventArgs e)
        {
            PsDb db = TrGlobal.get_int_db_conn();
            if (db == null)
            {
                base_utils.ShowErrorMessage("Нет соединения с БД!", "");
                return;
            }
            RCAuthConfig AuthConf = new RCLocalDbConfig(db).get_current_auth_config();
            if (AuthConf != null)
            {
                byte key_pak = 0;
                if (AuthConf.EncodedKey != "" && AuthConf.LicensedTo != "")
                {
                    byte[] raw_key = null;
                    DateTime key_exp_time = DateTime.MinValue;
                    CRAuthModel.decode_key(AuthConf.EncodedKey, out raw_key, out key_exp_time, out key_pak);
                }
                if ((key_pak & 2) == 0)
                {
                    base_utils.ShowErrorMessage("Не поддерживается для вашего ключа лицензии.", "");
                    return;
                }
            }
            CFormListBefore calend_dialog = new CFormListBefore();
            calend_dialog.db_conn = db;
            calend_dialog.ShowDialog();
        }

        private void dtPifQvitList_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {

        }
        /// <summary>
        /// Updates the two FNS detail text boxes for the newly selected node. While
        /// _not_accept_tree_events is set, selection changes are ignored.
        /// </summary>
        private void tree_fns_elem_AfterSelect(object sender, TreeViewEventArgs e)
        {
            if (_not_accept_tree_events)
                return;

            fns_selected.on_new_node_select(e.Node);
            
            string summary_title, body;
            body = fns_selected.get_summary_info(out summary_title);
            // Summary text is laid out as the title, a blank line and then the body.
            tbFnsDocProp.Text = summary_title + ":\r\n\r\n" + body;

            // get_file_info overwrites summary_title, but only its return value is shown.
            tbFnsFileBody.Text = fns_selected.get_file_info(out summary_title);
        }

		/// <summary>
		/// Builds a request to generate outgoing archives with bank receipts for every archive item
		/// listed under the 1459 outgoing filter, not for selected rows. The steps are: validate
		/// the filter and selection, collect processing dates and file counts for each archive,
		/// check the archives, confirm, store the request and show its event list.
		/// </summary>
		protected void on_tool_btn_1459_send_ko_kvits()
        {
            if (msg_out_cache.get_count() == 0)
            {
                return;
            }
            RCMFilterBase flt = TrGlobal.global_options.get_actual_msg_list_filter();
            if (flt != null && flt.text_search_is_using_now())
            {
                base_utils.ShowErrorMessage("При активном текстовом поиске действие не доступно!", "");
                return;
            }

            // With no active filter, or a filter of another type, the action does nothing.
            if (flt == null || flt.get_filter_base_type() != EFilterBaseType.MSG_FILTER_1459_ABS_OUT)
            {
                return;
            }
            // A filter of the right base type that is not an RC1459Filter also ends the action
            // silently.
            RC1459Filter f1459 = flt as RC1459Filter;
            if (f1459 == null)
            {
                return;
            }
            bool without_doc, f1459_support_types_loaded_with_sf, f1459_support_types_loaded_with_dt;
            without_doc = f1459_support_types_loaded_with_sf = f1459_support_types_loaded_with_dt = false;
            // Besides allowing or refusing generation, this reports without_doc, which drives the
            // warning text below, and whether documents of the SF and DT subtypes are loaded.
            if (!f1459.is_kesdt_generation_allowed(out without_doc, out f1459_support_types_loaded_with_sf, out f1459_support_types_loaded_with_dt))
            {
                base_utils.ShowErrorMessage("Необходимо снять под-фильтры в данной папке!", "");
                return;
            }
            // The action always covers the whole list, so any selected row blocks it.
            if (MsgListOut.SelectedIndices.Count>0)
            {
                base_utils.ShowErrorMessage("При выбранных элементах списка - действие не доступно!", "");
                return;
            }
            PsDb db = TrGlobal.get_int_db_conn();
            if (db == null)
            {
                base_utils.ShowErrorMessage("Нет соединения с БД!", "");
                return;
            }
            // Receipts for both subtypes can't be produced in one run. The user must narrow the
            // filter to one subtype.
            if (f1459_support_types_loaded_with_sf && f1459_support_types_loaded_with_dt)
            {
                base_utils.ShowErrorMessage("Необходимо выбрать в фильтре один из под-типов документов:\r\nлибо - \""+
                    EDoc1459Helper.EDoc1459InternalTypeToStrShort(EDoc1459InternalType.DOC_TYPE_1459_IN_DOC) + 
                    "\"\r\nлибо - \""+
                    EDoc1459Helper.EDoc1459InternalTypeToStrShort(EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF)+
                    "\"",
                    "");
                return;

            }
            Doc1459DbFactory df = new Doc1459DbFactory(db, EDocIOType.DOC_OUT);
            SortedList<DateTime, long> arch_date_buffer = new SortedList<DateTime, long>();
            List<string> arch_key_list = new List<string>();
            List<long> tr_ids = new List<long>();
            int file_count = 0;
            List<DateTime> proc_dates = new List<DateTime>();
            List<int> ids = new List<int>();
            // An item that isn't an R1459ListElem aborts the whole action silently. Space items
            // and document items are skipped, so only archive-level items are counted.
            for (int i = 0; i < msg_out_cache.get_count(); i++)
            {
                R1459ListElem item = msg_out_cache.get_item_by_num(i) as R1459ListElem;
                if (item == null)
                {
                    return;
                }
                if (item.get_is_space_element() || item.is_doc_item())
                {
                    continue;
                }
                // Adds the returned file count and fills proc_dates and ids, which the loop below
                // reads as index-aligned lists.
                file_count += (int)df.get_arch_proc_dates_for_fts_id(item.get_id(), proc_dates, ids, f1459_support_types_loaded_with_sf, f1459_support_types_loaded_with_dt);
                arch_key_list.Add(item.get_short_f_name);
                tr_ids.Add(item.get_id());
                // Values from ids are summed for each processing date, and MinValue dates are
                // ignored. For example, two archives giving 3 and 4 for the same date leave 7
                // under that date.
                for (int j = 0; j < proc_dates.Count; j++)
                {
                    DateTime itm_date = proc_dates[j];
                    if (itm_date == DateTime.MinValue)
                    {
                        continue;
                    }
                    if (arch_date_buffer.ContainsKey(itm_date))
                    {
                        long prev_val = arch_date_buffer[itm_date];
                        arch_date_buffer[itm_date] = prev_val + ids[j];
                    }
                    else
                    {
                        arch_date_buffer[itm_date] = ids[j];
                    }
                }
            }
            string _debug_info = "";
            // An empty buffer means no dated receipts were found, so there is nothing to generate.
            if (arch_date_buffer.Keys.Count == 0)
            {
                _debug_info = "Не найдено квитированных ЭС. Загрузите ответные квитанции КО для формирования исходящих архивов.";
                base_utils.ShowErrorMessage(_debug_info, "");
                return;
            }
            if (f1459_support_types_loaded_with_sf && f1459_support_types_loaded_with_dt)
            {
                _debug_info = "Необходимо выбрать под-тип в фильтре документов.\r\nФормирование исходящих архивов с квитанциями на разные типы входных документов (SF и DT) за одну операцию - не предусмотрено!";
                base_utils.ShowErrorMessage(_debug_info, "");
                return;


            }
            // Validates the collected archives for generation. On refusal, _debug_info carries the
            // reason shown to the user.
            if (!df.check_fts_arch_for_gen_kesdt(tr_ids, out _debug_info, f1459_support_types_loaded_with_sf, f1459_support_types_loaded_with_dt))
            {
                base_utils.ShowErrorMessage(_debug_info, "");
                return;
            }
            // Names are sorted for display. SortedList keys are in ascending order, so Keys[0] is
            // the earliest processing date and Last() is the latest.
            arch_key_list.Sort();
            DateTime min_date = arch_date_buffer.Keys[0];
            DateTime max_date = arch_date_buffer.Keys.Last();
            string warn_text = "";
            if (without_doc)
            {
                warn_text = "В папке выбраны фильтры по дате загрузки - могут быть показаны не все элементы!";
            }
            string evt_name = "Формирование исходящих архивов с датой " + min_date.ToShortDateString();
            string msg_desc = "Вы собираетесь сформировать и выгрузить архивы с квитанциями банка, дата обработки: " + min_date.ToShortDateString();
            // A range is shown only when the dates differ. For example, dates 03 and 05 give "03 -
            // 05", while a single day shows once.
            if (max_date.Date != min_date.Date)
            {
                evt_name += " - " + max_date.ToShortDateString();
                msg_desc += " - " + max_date.ToShortDateString();
            }
            msg_desc += " (на ЭС из " + arch_key_list.Count().ToString() + " ФТС архивов, " + file_count.ToString() + " файлов квитанций)";
            CForm4512Confirmation cf = new CForm4512Confirmation(msg_desc, arch_key_list, warn_text);
            if (cf.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The connection is checked again after the modal dialog, so the request is saved
                // on a live connection.
                db = TrGlobal.get_int_db_conn();
                if (db == null)
                {
                    base_utils.ShowErrorMessage("Нет соединения с БД!", "");
                    return;
                }
                // The request carries the per-date sums and the subtype flags. A save_db exception
                // is shown as a warning and aborts. Otherwise CFormEvtList is opened for the saved
                // request.
                RCUserReq1459UploadArch usr_params = new RCUserReq1459UploadArch(arch_date_buffer, f1459_support_types_loaded_with_sf, f1459_support_types_loaded_with_dt);
                RCUserReq req = new RCUserReq(evt_name, usr_params);
                try
                {
                    req.save_db(db);
                }
                catch (Exception exc)
                {
                    base_utils.ShowInfoWarnMessage(exc.Message, "");
                    return;
                }
                CFormEvtList frm_evt_res = new CFormEvtList(req);
                frm_evt_res.ShowDialog();
                return;

            }
        }
        /// <summary>
        /// Reloads the messages behind the selected rows. Only RKycListElem rows that are not space
        /// items and have a transport file id of at least 0 count. Each id is kept once together
        /// with its file name, so two rows from one file give one entry. After confirmation,
        /// re_receive_by_tr_file_ids is called with the collected ids. If nothing was collected,
        /// the dialog still appears with a count of 0.
        /// </summary>
        private void ctxMsgItemRecvAgain_Click(object sender, EventArgs e)
        {
            PsDb db = TrGlobal.get_int_db_conn();
            if (db == null)
            {
                base_utils.ShowErrorMessage("Нет соединения с БД!", "");
                return;
            }
            List<long> tr_ids_list = new List<long>();
            List<string> tr_filenames_list = new List<string>();
            for (int i = 0; i < MsgListOut.SelectedIndices.Count; i++)
            {
                int elem_num = MsgListOut.SelectedIndices[i];
                RKycListElem rmsg = msg_out_cache.get_item_by_num(elem_num) as RKycListElem;
                if (rmsg == null)
                {
                    continue;
                }
                if (rmsg.get_is_space_element())
                {
                    continue;
                }
                long act_tr_file_id = rmsg.get_tr_file_id;
                if (!tr_ids_list.Contains(act_tr_file_id) && act_tr_file_id > -1)
                {
                    tr_ids_list.Add(act_tr_file_id);
                    tr_filenames_list.Add(rmsg.get_tran_file_name);
                }
            }
            if (new CForm4512Confirmation("Повторно загрузить " + tr_ids_list.Count.ToString() + " сообщений ПЗСК?", tr_filenames_list, "Текущие (выбранные) сообщения будут удалены, вместо них будут загружены новые").ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                DocKycDbFactory df_kyc = new DocKycDbFactory(db, EDocIOType.DOC_IN);
                df_kyc.re_receive_by_tr_file_ids(tr_ids_list);
            }
        }

        /// <summary>
        /// Requests extraction of documents from exactly one FTS archive chosen through the
        /// selected rows. Only non-space R1459ListElem rows that are FTS transport items count.
        /// </summary>
        private void ctxMsgItem1459AbsOut_Click(object sender, EventArgs e)
        {
            PsDb db = TrGlobal.get_int_db_conn();
            if (db == null)
            {
                base_utils.ShowErrorMessage("Нет соединения с БД!", "");
                return;
            }
            List<long> tr_ids_list = new List<long>();
            List<string> tr_filenames_list = new List<string>();
            int total_files_cnt = 0;
            for (int i = 0; i < MsgListOut.SelectedIndices.Count; i++)
            {
                int elem_num = MsgListOut.SelectedIndices[i];
                R1459ListElem rmsg = msg_out_cache.get_item_by_num(elem_num) as R1459ListElem;
                if (rmsg == null)
                {
                    continue;
                }
                if (rmsg.get_is_space_element() || !rmsg.is_fts_tran_item())
                {
                    continue;
                }
                // Ids are deduplicated, but a file name is added for every matching row, so the
                // confirmation lists one name per row.
                long act_tr_file_id = rmsg.get_id();
                if (!tr_ids_list.Contains(act_tr_file_id))
                {
                    tr_ids_list.Add(act_tr_file_id);
                }
                tr_filenames_list.Add(rmsg.get_short_f_name);
                // Holds the file count of the last matching row.
                total_files_cnt = rmsg.get_tr_f_count();
            }
            // Rows from more than one archive are refused with a message. An empty selection
            // returns silently.
            if (tr_ids_list.Count>1)
            {
                base_utils.ShowErrorMessage("Вы выбрали ЭС из нескольких входящих архивов ФТС\r\nВ текущей версии действие можно выполнить только для одного архива ФТС!", "");
                return;
            }
            if (tr_ids_list.Count==0)
            {
                return;
            }
            RCMFilterBase flt = TrGlobal.global_options.get_actual_msg_list_filter();
            if (flt != null && flt.text_search_is_using_now())
            {
                base_utils.ShowErrorMessage("При активном текстовом поиске действие не доступно!", "");
                return;
            }
            RC1459Filter f1459 = flt as RC1459Filter;
            // A missing filter or one that isn't an RC1459Filter passes. An RC1459Filter must be
            // compatible with extraction when called with true.
            if (f1459 != null && !f1459.is_compatible_to_extract_fts_archs(true))
            {
                base_utils.ShowErrorMessage("Необходимо снять фильтры - под-типы документов.", "");
                return;
            }
            string evt_name = "Выгрузка ЭС из архива";
            string msg_desc = "Вы собираетесь выгрузить для обработки ЭС из архива ФТС:";
            string _debug_info = "";
            Doc1459DbFactory df = new Doc1459DbFactory(db, EDocIOType.DOC_OUT);
            if (!df.check_fts_arch_for_extract(tr_ids_list, out _debug_info))
            {
                base_utils.ShowErrorMessage(_debug_info, "");
                return;
            }
            // The fts1459 config supplies the initial state of the dialog's folder-check box. The
            // dialog is also given a caption for leaving the processing date unset.
            RCFts1459Config Conf = new RCLocalDbConfig(db).get_current_fts1459_config();
            CForm4512Confirmation cf = new CForm4512Confirmation(msg_desc, tr_filenames_list, "");
            cf.set_proc_date_and_label_active("Проверка папки перед выгрузкой", Conf.check_out_dt_dir, 
                "Не задавать дату обработки (брать дату обработки из ответных квитанций КО)"
                );

            if (cf.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                db = TrGlobal.get_int_db_conn();
                if (db == null)
                {
                    base_utils.ShowErrorMessage("Нет соединения с БД!", "");
                    return;
                }
                // After OK, the box state and cf.selected_date go into the request together with
                // the single archive id and its file count.
                bool check_files_w_doc_contains_link_to_this_file = cf.get_check_box_initial_state;

                RCUserReq1459ToAbs usr_params = new RCUserReq1459ToAbs(tr_ids_list[0], total_files_cnt, cf.selected_date, check_files_w_doc_contains_link_to_this_file);
                RCUserReq req = new RCUserReq(evt_name, usr_params);
                try
                {
                    req.save_db(db);
                }
                catch (Exception exc)
                {
                    base_utils.ShowInfoWarnMessage(exc.Message, "");
                    return;
                }

                CFormEvtList frm_evt_res = new CFormEvtList(req);
                frm_evt_res.ShowDialog();
                return;
            }
        }
        /// <summary>
        /// Requests extraction of documents from every archive item listed in the outgoing list,
        /// grouped by the day each archive was created. When an RC1459Filter is active, it must be
        /// compatible with extraction when called with false. It also records which of the two
        /// input subtypes the filter selects, and those flags are passed on in the request.
        /// </summary>
        protected void on_tool_btn_1459_unpack_ft_archives()
        {
            if (msg_out_cache.get_count() == 0)
            {
                return;
            }
            RCMFilterBase flt = TrGlobal.global_options.get_actual_msg_list_filter();
            if (flt != null && flt.text_search_is_using_now())
            {
                base_utils.ShowErrorMessage("При активном текстовом поиске действие не доступно!", "");
                return;
            }
            bool in_doc_filter_used = false;
            bool sf_doc_filter_used = false;
            RC1459Filter f1459 = flt as RC1459Filter;
            if (f1459!=null)
            {
                if (!f1459.is_compatible_to_extract_fts_archs(false))
                {
                    base_utils.ShowErrorMessage("Необходимо выбрать в фильтре один из под-типов документов:\r\nлибо - \"" +
                        EDoc1459Helper.EDoc1459InternalTypeToStrShort(EDoc1459InternalType.DOC_TYPE_1459_IN_DOC) +
                        "\"\r\nлибо - \"" +
                        EDoc1459Helper.EDoc1459InternalTypeToStrShort(EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF) +
                        "\"",
                        "");
                    return;
                }
                List<int> sel_types = new List<int>();
                f1459.get_selected_docs(sel_types);
                if (sel_types.Contains((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC))
                {
                    in_doc_filter_used = true;
                }
                if (sel_types.Contains((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF))
                {
                    sf_doc_filter_used = true;
                }
            }
            if (MsgListOut.SelectedIndices.Count > 0)
            {
                base_utils.ShowErrorMessage("При выбранных элементах списка - действие не доступно!", "");
                return;
            }
            PsDb db = TrGlobal.get_int_db_conn();
            if (db == null)
            {
                base_utils.ShowErrorMessage("Нет соединения с БД!", "");
                return;
            }
            SortedList<DateTime, long> arch_date_buffer = new SortedList<DateTime, long>();
            List<string> arch_key_list = new List<string>();
            List<long> tr_ids = new List<long>();
            int file_count=0;
            for (int i = 0; i < msg_out_cache.get_count(); i++)
            {
                // An item that isn't an R1459ListElem aborts silently. Space items and document
                // items are skipped.
                R1459ListElem item = msg_out_cache.get_item_by_num(i) as R1459ListElem;
                if (item == null)
                {
                    return;
                }
                if (item.get_is_space_element() || item.is_doc_item())
                {
                    continue;
                }
                // The file count is the sum of get_tr_f_count over the counted archives and is
                // used only in the confirmation text.
                file_count += item.get_tr_f_count();
                arch_key_list.Add(item.get_short_f_name);
                tr_ids.Add(item.get_id());
                // Unlike the receipt action, the buffer here keeps the largest archive id for each
                // creation day rather than a sum. For example, ids 10 and 12 created on the same
                // day leave 12.
                DateTime itm_date = item.dt_create.Date;
                if (arch_date_buffer.ContainsKey(itm_date))
                {
                    if (arch_date_buffer[itm_date] < item.get_id())
                    {
                        arch_date_buffer[itm_date] = item.get_id();
                    }
                }
                else
                {
                    arch_date_buffer[itm_date] = item.get_id();
                }

            }
            // No archives listed means nothing to extract, so the method returns without a
            // message.
            if (arch_date_buffer.Keys.Count == 0)
            {
                return;
            }
            arch_key_list.Sort();
            Doc1459DbFactory df = new Doc1459DbFactory(db, EDocIOType.DOC_OUT);
            DateTime min_date = arch_date_buffer.Keys[0];
            DateTime max_date = arch_date_buffer.Keys.Last();
            string evt_name = "Выгрузка ЭС из архивов за " + min_date.ToShortDateString();
            string msg_desc = "Вы собираетесь выгрузить для обработки ЭС из архивов ФТС, загруженных за " + min_date.ToShortDateString();
            if (max_date.Date != min_date.Date)
            {
                evt_name += " - " + max_date.ToShortDateString();
                msg_desc += " - " + max_date.ToShortDateString();
            }
            msg_desc += " (" + arch_key_list.Count().ToString() + " архивов, "+ file_count.ToString() +" файла ЭС)";
            string _debug_info = "";
            // Archive checks run before the confirmation is shown. A refusal reason from
            // check_fts_arch_for_extract is displayed as is.
            if (!df.check_fts_arch_for_extract(tr_ids, out _debug_info))
            {
                base_utils.ShowErrorMessage(_debug_info, "");
                return;
            }
            RCFts1459Config Conf = new RCLocalDbConfig(db).get_current_fts1459_config();
            CForm4512Confirmation cf = new CForm4512Confirmation(msg_desc, arch_key_list, "");
            cf.set_proc_date_and_label_active("Проверка папки перед выгрузкой", Conf.check_out_dt_dir,
                "Не задавать дату обработки"
                );

            if (cf.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                db = TrGlobal.get_int_db_conn();
                if (db == null)
                {
                    base_utils.ShowErrorMessage("Нет соединения с БД!", "");
                    return;
                }
                // The buffer is unrolled into two index-aligned lists of equal length in ascending
                // date order: each day and its largest archive id.
                List<long> tr_ids_list = new List<long>();
                List<DateTime> dates_list = new List<DateTime>();
                for (int i = 0; i < arch_date_buffer.Keys.Count; i++)
                {
                    dates_list.Add(arch_date_buffer.Keys[i]);
                    tr_ids_list.Add(arch_date_buffer[arch_date_buffer.Keys[i]]);
                }
                bool check_files_w_doc_contains_link_to_this_file = cf.get_check_box_initial_state;
                RCUserReq req = new RCUserReq(evt_name, new RCUserReq1459ToAbs(dates_list, tr_ids_list, file_count, cf.selected_date, check_files_w_doc_contains_link_to_this_file, 
                    in_doc_filter_used, sf_doc_filter_used
                    
                    ));
                try
                {
                    req.save_db(db);
                }
                catch (Exception exc)
                {
                    base_utils.ShowInfoWarnMessage(exc.Message, "");
                    return;
                }
                CFormEvtList frm_evt_res = new CFormEvtList(req);
                frm_evt_res.ShowDialog();
                return;
            }

        }
        /// <summary>
        /// Requests archive generation for all outgoing documents listed. Every eligible document
        /// is checked first. All must share one send mode, have no error or temporary flag, have a
        /// known type and share a creation date. The first failing document shows a message and
        /// ends the action.
        /// </summary>
        protected void on_tool_btn_4512_make_archives()
        {
            if (msg_out_cache.get_count() == 0)
            {
                return;
            }
            RCMFilterBase flt = TrGlobal.global_options.get_actual_msg_list_filter();
            if (flt != null && flt.text_search_is_using_now())
            {
                base_utils.ShowErrorMessage("При активном текстовом поиске действие не доступно!", "");
                return;
            }
            SortedList<int, string> arch_types = new SortedList<int, string>();
            SortedSet<long> vvv_ids = new SortedSet<long>();
            DateTime arch_date = DateTime.MinValue;
            int checked_elems_count =0;
            long max_id = 0;
            long min_id = -1;
            // prev_epvv_mode stays null until the first eligible document. A later document with a
            // different mode sets use_different_epvv_modes, which stops the action further down
            // the same iteration.
            uint? prev_epvv_mode = null;
            bool use_different_epvv_modes = false;
            
            for (int i=0; i < msg_out_cache.get_count() ; i++)
            {
                R4512ListElem item = msg_out_cache.get_item_by_num(i) as R4512ListElem;
                if (item == null)
                {
                    return;
                }
                // Space, transport and signature items are not documents to archive, so they are
                // skipped.
                if (item.get_is_space_elem || item.get_is_space_elem || item.get_is_tran_elem || item.get_is_sig_file())
                {
                    continue;
                }
                if (prev_epvv_mode.HasValue)
                {
                    if (item.epvv_send_mode!= prev_epvv_mode)
                    {
                        use_different_epvv_modes = true;
                        
                    }
                }
                prev_epvv_mode = item.epvv_send_mode;
                // Archive types are keyed by document type. SortedList keeps them in ascending
                // order, and that order is used when the names are joined for the dialog.
                if (!arch_types.ContainsKey(item.get_out_doc_type))
                {
                    arch_types.Add(item.get_out_doc_type, EDoc4512Type.EDoc4512TypeToFilterStr(item.get_out_doc_type));
                }
                // Tracks the smallest and largest document id seen. min_id uses -1 to mean "not
                // set yet".
                if (item.get_id()>max_id)
                {
                    max_id = item.get_id();
                }
                if (min_id == -1)
                {
                    min_id = item.get_id();
                } else if (item.get_id() < min_id)
                {
                    min_id = item.get_id();
                }
                // A set of head document ids, whose size gives the number of distinct documents
                // named in the confirmation.
                vvv_ids.Add(item.get_head_doc_id);
                if (use_different_epvv_modes)
                {
                    base_utils.ShowErrorMessage("На отправку выбраны документы разных потоков (СВК,ЕПВВ...)!\r\nМожно формировать архивы в рамках одного потока!", "");
                    return;
                }
                // Processing status is a bit set. Any document with the precheck-error or
                // temporary bit set blocks the whole run.
                if ((item.get_doc_proc_status & CE4512DocProcStatus.DOC4512_IS_PRECHECK_ERROR) > 0)
                {
                    base_utils.ShowErrorMessage("Один или несколько документов на отправку имеют флаг ошибки.\r\nНеобходимо либо удалить их либо снять флаг.", "");
                    return;
                }
                if ((item.get_doc_proc_status & CE4512DocProcStatus.DOC4512_IS_TEMPORARY) > 0)
                {
                    base_utils.ShowErrorMessage("Один или несколько документов на отправку имеют флаг 'Временный'.\r\nВозможно система в данный момент обрабатывает файлы на отправку и необходимо дождаться окончания процесса.", "");
                    return;
                }
                if (item.get_out_doc_type == EDoc4512Type.DOC_TYPE_NOT_SET)
                {
                    base_utils.ShowErrorMessage("Один или несколько документов имеют неизвестный тип.\r\n(" + item.get_short_f_name + ")", "");
                    return;
                }
                // The first document fixes arch_date. Every later one must have the same calendar
                // date, although times of day may differ.
                if (arch_date == DateTime.MinValue)
                {
                    arch_date = item.get_dt_create;                    
                } else if (arch_date.Date != item.get_dt_create.Date)
                {
                    base_utils.ShowErrorMessage("В списке отображены элементы за разные даты формирования.\r\nСледует выбрать дату формирования.", "");
                    return;
                }
                checked_elems_count++;
            }
            // If no eligible document was found, the method does nothing.
            if (checked_elems_count > 0)
            {

                if (MsgListOut.SelectedIndices.Count > 0)
                {
                    base_utils.ShowErrorMessage("При выбранных элементах списка - действие не доступно!", "");
                    return;
                }
                string arch_names = "";
                for (int i = 0; i < arch_types.Keys.Count; i++)
                {
                    if (arch_names!="")
                    {
                        arch_names += ",";
                    }
                    arch_names += arch_types[arch_types.Keys[i]];
                }
                // The confirmation lists the type names joined with commas, the number of distinct
                // head documents and the archive date.
                CForm4512Confirmation cf = new CForm4512Confirmation("Вы собираетесь сформировать архивы из эл.документов следующих типов:\r\n" + arch_names + " из файлов составляющих " + vvv_ids.Count.ToString() +" отправляемых документов." 
                    + "\r\nДата формирования архивов: " + arch_date.ToShortDateString()
                    );
                if (cf.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    PsDb db = TrGlobal.get_int_db_conn();
                    if (db == null)
                    {
                        base_utils.ShowErrorMessage("Нет соединения с БД!", "");
                        return;
                    }
                    string evt_name = "Формирование архивов " + arch_names + " - " + arch_date.ToShortDateString();
                    Doc4512DbFactory df = new Doc4512DbFactory(db, EDocIOType.DOC_OUT, null);
                    // Each bound is replaced by the value the factory returns for the group of
                    // that id before the request is built.
                    max_id = df.get_max_id_from_group_by_id(max_id);
                    min_id = df.get_min_id_from_group_by_id(min_id);
                    // Every counted document set prev_epvv_mode, so on this path it always has a
                    // value and the 0 fallback isn't used.
                    uint epvv_mode = 0;
                    if (prev_epvv_mode.HasValue)
                    {
                        epvv_mode = prev_epvv_mode.Value;
                    }
                    // The request carries the send mode, the archive date without time, the sorted
                    // type keys and the id range.
                    RCUserReq req = new RCUserReq(evt_name, new RCUserReq4512MakeArch(epvv_mode, arch_date.Date, arch_types.Keys, max_id, min_id, false ));
                    try
                    {
                        req.save_db(db);
                    }
                    catch (Exception exc)
                    {
                        base_utils.ShowInfoWarnMessage(exc.Message, "");
                        return;
                    }
                    CFormEvtList frm_evt_res = new CFormEvtList(req);
                    frm_evt_res.ShowDialog();
                    return;
                }

            }

        }


    }
}
