/*
 * Refreshes the form's event journal, message list, status bar and detail panes from data passed
 * in by the worker threads. The journal is a virtual list backed by main_evt_buffer.
 * main_evt_index records where the shown batch came from, a database connection or the memory
 * cache, so the next batch can be appended or can replace it. The message list is rebuilt from
 * msg_out_cache while the selection is kept by id, with msg_sel_index_begin_update raised during
 * the rebuild. Detail panes that read linked rows over the internal database connection ignore
 * RexDbException and show whatever was read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Npgsql;

namespace ixvobex
{
    /// <summary>
    /// Form callbacks that the worker threads invoke on the UI thread, and the loaders of the
    /// detail panes of the message list.
    /// </summary>
    partial class CFormIxvoBex
    {
        //-------------------------------------------------------
        // Журнал событий (RCTimerTr)
        //-------------------------------------------------------

        /// <summary>
        /// Takes a batch of events read by the timer thread. The batch is appended when the reader
        /// continued from the position of the previous batch (same connection, or still the cache),
        /// otherwise it replaces the whole list.
        /// </summary>
        public void FormReloadEvents1(REventMini[] evts, ListViewItem[] items, bool force_full_update, RChData_Indexes d_index, RCFilter filter)
        {
            // The columns follow the filter's row layout (icon column first).
            filter.check_col_header(MainEvtList.Columns);
            // Decides between appending and replacing. A database batch is appended only if the
            // shown list also came from the database with the same connection state value; for
            // example, shown state 3 and new state 3 append, new state 4 replaces. A cache batch
            // is appended only if the shown list also came from the cache and its last grayed max
            // id is above zero.
            bool append;
            if (d_index.get_is_db_connected())
            {
                append = main_evt_index.get_is_db_connected() &&
                         main_evt_index.get_db_conn_state() == d_index.get_db_conn_state();
            }
            else
            {
                append = !main_evt_index.get_is_db_connected() && main_evt_index.get_last_max_id_grayed() > 0;
            }
            // A forced full update overrides the decision above and always replaces.
            if (force_full_update)
            {
                append = false;
            }

            // A null batch means no events: when appending, the list is kept as it is; when
            // replacing, the list is emptied.
            if (evts == null)
            {
                if (!append)
                {
                    main_evt_buffer.clear_all();
                }
            }
            else if (append)
            {
                main_evt_buffer.add_events(evts, items);
            }
            else
            {
                main_evt_buffer.replace_events(evts, items);
            }
            // The index is copied only after the decision, so the next call compares against the
            // source of this batch. Copying it earlier would make the check compare d_index with
            // itself.
            main_evt_index.copy_from(d_index);

            // After a replace, the old selected indices may refer to other events, so the
            // selection is dropped; an append keeps it.
            if (!append)
            {
                MainEvtList.SelectedIndices.Clear();
            }
            show_evt_list_size();
        }

        /// <summary>
        /// Replaces the journal with the given events; the rows are built by the filter.
        /// </summary>
        public void FormReloadEvents2(REventMini[] evts, RCFilter filter)
        {
            // Unlike FormReloadEvents1, the rows are built here, and main_evt_index is left
            // unchanged.
            filter.check_col_header(MainEvtList.Columns);
            if (evts == null)
            {
                main_evt_buffer.clear_all();
            }
            else
            {
                // One row per event, so the event and row arrays passed to the buffer have the
                // same length.
                ListViewItem[] items = new ListViewItem[evts.Length];
                for (int i = 0; i < evts.Length; i++)
                {
                    items[i] = filter.create_list_view_item(evts[i]);
                }
                main_evt_buffer.replace_events(evts, items);
            }
            MainEvtList.SelectedIndices.Clear();
            show_evt_list_size();
        }

        protected void show_evt_list_size()
        {
            int cnt = main_evt_buffer.get_count();
            // In virtual mode the list takes its rows from the buffer on demand. Invalidate
            // repaints the visible rows, whose contents at the same index may have changed.
            MainEvtList.VirtualListSize = cnt;
            MainEvtList.Invalidate();
            // Events read from the memory cache (no database) are shown grayed.
            MainEvtList.ForeColor = main_evt_buffer.get_is_gray() ? Color.Gray : SystemColors.WindowText;
            // While the "last" button is checked, the list follows the newest event. The count
            // check avoids EnsureVisible(-1) on an empty list.
            if (btn_evt_last.Checked && cnt > 0)
            {
                MainEvtList.EnsureVisible(cnt - 1);
            }
            // Resets the red colour left by an earlier error. For example, 25 events give the
            // caption "Журнал событий (25)".
            lbEventsCaption.ForeColor = SystemColors.ControlText;
            lbEventsCaption.Text = "Журнал событий (" + cnt.ToString() + ")";
        }

        public void FormShowEventsError1(string err_msg)
        {
            // The error text stays red until the next successful reload calls show_evt_list_size,
            // which resets the colour and the text.
            lbEventsCaption.ForeColor = Color.Red;
            lbEventsCaption.Text = err_msg;
        }

        public void FormShowEventsError2(string err_msg)
        {
            // Same display as FormShowEventsError1: the error replaces the caption in red.
            lbEventsCaption.ForeColor = Color.Red;
            lbEventsCaption.Text = err_msg;
        }

        private void MainEvtList_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Losing the selection clears the detail pane.
            if (MainEvtList.SelectedIndices.Count == 0)
            {
                update_mini_evt_info(null);
                return;
            }
            // A row picked by the user stops the list from following the newest event.
            btn_evt_last.Checked = false;
            // With several rows selected, only the first selected index is shown.
            update_mini_evt_info(main_evt_buffer.get_evt(MainEvtList.SelectedIndices[0]));
        }

        /// <summary>
        /// Shows one event in the detail pane, with the backed-up files linked to it. Null clears
        /// the pane.
        /// </summary>
        public void update_mini_evt_info(REventMini em)
        {
            // The file list is recreated before any early return, so the files of the previously
            // shown event never remain.
            evt_backup_files = new List<RCBackupedFile>();
            EvtFileList.Items.Clear();
            if (em == null)
            {
                edt_evt_date_time.Text = "";
                edt_evt_level.Text = "";
                edt_evt_user.Text = "";
                edt_evt_tag.Text = "";
                edt_evt_full_info.Text = "";
                edt_evt_icon.Image = null;
                return;
            }
            edt_evt_date_time.Text = em.get_date_time().ToString();
            edt_evt_level.Text = REventBase.ELogLevelToStr(em.get_level());
            edt_evt_user.Text = em.get_disp_usr_name();
            edt_evt_tag.Text = em.get_disp_rule_name();
            string info = em.get_short_message();
            // The long message is added after a blank line only if it is non-empty and not equal
            // to the short one. For example, short "A" and long "A" show just "A".
            if (em.get_long_message() != "" && em.get_long_message() != info)
            {
                info += Environment.NewLine + Environment.NewLine + em.get_long_message();
            }
            edt_evt_full_info.Text = info;
            // Errors and warnings get their own icons; any other level shows the information icon.
            if (em.get_level() == ELogLevel.UA_LOG_ERROR)
                edt_evt_icon.Image = SystemIcons.Error.ToBitmap();
            else if (em.get_level() == ELogLevel.UA_LOG_WARN)
                edt_evt_icon.Image = SystemIcons.Warning.ToBitmap();
            else
                edt_evt_icon.Image = SystemIcons.Information.ToBitmap();

            // Linked files are looked up only for events carrying the combined input/runtime file
            // error flag mask.
            if (!em.check_ex_evt_flags(CEExEventFlag.EVT_TYPE_IN_FILE_ERR | CEExEventFlag.EVT_TYPE_RUNT_FILE_ERR))
            {
                return;
            }
            // Without the internal database connection, the event fields stay filled and the file
            // list stays empty.
            PsDb pd = TrGlobal.get_int_db_conn();
            if (pd == null)
            {
                return;
            }
            NpgsqlDataReader rdr = null;
            try
            {
                // The id is passed as a string parameter and cast to bigint in SQL. The rows come
                // back ordered by short_name, and that order gives the numbering below.
                pd.do_exec_query_par("SELECT * FROM s_events_files WHERE evt_id = CAST(:param01 AS bigint) ORDER BY short_name",
                    new string[] { em.get_id().ToString() }, out rdr, true);
                while (rdr.Read())
                {
                    evt_backup_files.Add(new RCBackupedFile(em.get_id(), rdr));
                }
            }
            catch (RexDbException)
            {
            }
            finally
            {
                // The reader is closed even after a RexDbException. That exception is swallowed,
                // so files read before a failure are still listed.
                if (rdr != null) rdr.Close();
            }
            for (int i = 0; i < evt_backup_files.Count; i++)
            {
                // The first column is the 1-based position in the list, not a database value.
                ListViewItem item = new ListViewItem((i + 1).ToString());
                item.SubItems.Add(evt_backup_files[i].get_backup_fname());
                item.SubItems.Add(evt_backup_files[i].get_source_fname());
                item.SubItems.Add(evt_backup_files[i].get_source_fpath());
                EvtFileList.Items.Add(item);
            }
        }

        //-------------------------------------------------------
        // Список сообщений (RCMTimerTr)
        //-------------------------------------------------------

        /// <summary>
        /// Shows a message list read by the message timer thread. The selected rows are kept by id;
        /// the preview is reloaded only when the selection was lost or the database was switched.
        /// </summary>
        public void FormReloadMsgOut(RMessageList msgs, RCMFilterBase f1, bool db_reset, RCTagListInfo l_info, RCMFilterUpdateOptions update_opts)
        {
            // Selected ids are read from the old cache before it is replaced. After a database
            // reset the old ids have no meaning, so none are kept.
            List<long> sel_ids = new List<long>();
            if (!db_reset)
            {
                for (int i = 0; i < MsgListOut.SelectedIndices.Count; i++)
                {
                    RMessageListElemBase el = msg_out_cache.get_item_by_num(MsgListOut.SelectedIndices[i]);
                    if (el != null) sel_ids.Add(el.get_id());
                }
            }

            // An empty result comes as null; append(null) leaves an empty list.
            if (msgs != null)
            {
                msgs.cache_items_for_list(f1);
            }
            // The flag is raised for the whole rebuild, including the clear and the reselection,
            // and is lowered in finally even if a step throws.
            msg_sel_index_begin_update = true;
            // BeginUpdate suspends repainting while all rows are cleared and re-added.
            MsgListOut.BeginUpdate();
            try
            {
                f1.check_col_header_and_img_list(MsgListOut);
                MsgListOut.Items.Clear();
                msg_out_cache.append(msgs);
                ListViewItem[] items = new ListViewItem[msg_out_cache.get_count()];
                for (int i = 0; i < items.Length; i++)
                {
                    // Rows are added in cache order, so row n is cache item n. The reselection
                    // below relies on this through get_num_by_id.
                    items[i] = msg_out_cache.get_item_by_num(i).getListViewItem();
                }
                MsgListOut.Items.AddRange(items);
                for (int i = 0; i < sel_ids.Count; i++)
                {
                    int n = msg_out_cache.get_num_by_id(sel_ids[i]);
                    // An id that is no longer in the new list gives a negative number and is
                    // skipped. For example, if two of three selected messages remain, the counts
                    // differ and the preview is reloaded below.
                    if (n >= 0) MsgListOut.Items[n].Selected = true;
                }
            }
            finally
            {
                MsgListOut.EndUpdate();
                msg_sel_index_begin_update = false;
            }
            // After a minimize/maximize click the rows move, so the selected row is brought back
            // into view.
            if (update_opts != null && MsgListOut.SelectedIndices.Count > 0)
            {
                MsgListOut.EnsureVisible(MsgListOut.SelectedIndices[0]);
            }

            lbMessageCaption.Text = f1.get_caption();
            edtMsgListTextSearch.Enabled = f1.text_search_is_avail();
            edtMsgListTextSearch.ToolTipText = f1.text_search_get_hint();
            status_bar_msglist_info = l_info;
            tool_buttons_update_state();
            tool_buttons_and_sbar_reflect_on_state();

            // The preview stays as it is when every previously selected message was found again in
            // the same database.
            if (db_reset || MsgListOut.SelectedIndices.Count != sel_ids.Count)
            {
                update_msg_list_previev(false);
            }
        }

        /// <summary>
        /// The list could not be read (no database): the list and the preview are emptied.
        /// </summary>
        public void FormReloadMsgError(string err_msg, RCMFilterBase f1)
        {
            // An empty error text falls back to the filter caption.
            lbMessageCaption.Text = (err_msg != "") ? err_msg : f1.get_caption();
            // The thread repeats the call on every pass while the database is down; the list is
            // emptied only once.
            if (MsgListOut.Items.Count == 0 && msg_out_cache.get_count() == 0)
            {
                return;
            }
            // The flag is raised around Clear, as in FormReloadMsgOut, because clearing drops the
            // selection.
            msg_sel_index_begin_update = true;
            MsgListOut.Items.Clear();
            msg_sel_index_begin_update = false;
            // append(null) empties the cache, which matches the cleared list.
            msg_out_cache.append(null);
            status_bar_msglist_info = null;
            tool_buttons_update_state(true);
            tool_buttons_and_sbar_reflect_on_state();
            update_msg_list_previev(false);
        }

        //-------------------------------------------------------
        // Флаги правил и состояние службы (RCIntTr)
        //-------------------------------------------------------

        /// <summary>
        /// Shows the service state and the in/out rule flags, and the messages the worker threads
        /// left for the user.
        /// </summary>
        public void FormRuleFlagsReload()
        {
            // Any state other than active or stopped is shown as unknown.
            if (RCIntTr.serv_state == ERcServiceState.RC_SERVICE_ACTIVE)
                SbLabelRight.Text = "Служба: работает";
            else if (RCIntTr.serv_state == ERcServiceState.RC_SERVICE_STOPPED)
                SbLabelRight.Text = "Служба: остановлена";
            else
                SbLabelRight.Text = "Служба: состояние неизвестно";

            PsDb db = TrGlobal.get_int_db_conn();
            if (db != null)
            {
                try
                {
                    // If reading the configuration throws RexDbException, both rule buttons keep
                    // their previous state.
                    RCLocalDbConfig cfg = new RCLocalDbConfig(db);
                    set_inrules_btn_state(cfg.get_is_inrules_active());
                    set_outrules_btn_state(cfg.get_is_outrules_active());
                }
                catch (RexDbException)
                {
                }
            }

            // The messages are copied and the shared list is cleared under the lock, so each
            // message is shown once. They are shown after the lock is released, so threads adding
            // messages do not wait while they are displayed.
            List<string> msgs = null;
            lock (TrGlobal.locker_sys_messages)
            {
                if (TrGlobal.sys_messages.Count > 0)
                {
                    msgs = new List<string>(TrGlobal.sys_messages);
                    TrGlobal.sys_messages.Clear();
                }
            }
            if (msgs != null)
            {
                for (int i = 0; i < msgs.Count; i++)
                {
                    base_utils.ShowInfoWarnMessage(msgs[i], "");
                }
            }
        }

        /// <summary>
        /// No database connection: the service state is unknown and no rule set counts as active.
        /// </summary>
        public void FormRuleClearAll()
        {
            SbLabelRight.Text = "Служба: состояние неизвестно";
            set_inrules_btn_state(false);
            set_outrules_btn_state(false);
        }

        /// <summary>
        /// Called by the worker thread when it has stopped: the form is closed for good.
        /// </summary>
        public void FormFinalClose(string err_msg)
        {
            // The flag is set before Close so that it is already true when the closing events run.
            close_from_outside = true;
            Close();
        }

        //-------------------------------------------------------
        // Панели просмотра выбранного сообщения
        //-------------------------------------------------------

        /// <summary>
        /// The attachments page is shown only for messages that have attached files.
        /// </summary>
        protected void UpdateMpsoAttsFilesTabPage(bool has_files)
        {
            // A non-null saved_atts_file_tab_page means the page is currently removed. Re-adding
            // puts it last among the tabs, and repeated calls with the same value change nothing.
            if (has_files)
            {
                if (saved_atts_file_tab_page != null)
                {
                    FPropTab.TabPages.Add(saved_atts_file_tab_page);
                    saved_atts_file_tab_page = null;
                }
            }
            else if (saved_atts_file_tab_page == null)
            {
                saved_atts_file_tab_page = TabAttachments;
                FPropTab.TabPages.Remove(TabAttachments);
            }
        }

        protected void on_pif_selected_load(RPifListElem msg_pif)
        {
            // The receipt list is cleared first, so an early return below leaves it empty.
            PifQvitList.Items.Clear();
            string props = "ПИФ: " + msg_pif.str_code_pif;
            // Without a tag, the quoted alias is left out of the first line.
            if (msg_pif.pif_tag != null)
            {
                props += " \"" + msg_pif.pif_tag.get_alias() + "\"";
            }
            props += "\r\nДата загрузки файла: " + msg_pif.str_dt_create;
            props += "\r\nОтчетная дата: " + msg_pif.str_otch_date;
            props += "\r\nИмя файла: " + msg_pif.source_fname_short;
            props += "\r\nИмя файла (отпр.): " + msg_pif.dest_fname_short;
            props += "\r\nРазмер исх./зашифр.: " + msg_pif.size_source.ToString() + " / " + msg_pif.size_dest.ToString();
            props += "\r\nСтатус: " + msg_pif.st_col_status;
            props += "\r\nВремя изменения статуса: " + msg_pif.st_time_last_status;
            props += "\r\nРег. номер: " + msg_pif.st_regn;
            props += "\r\nИдентификатор: " + msg_pif.st_guid;
            MemoPifProps.Text = props;

            // Receipts exist only for files that were sent (they have a guid).
            PsDb db = TrGlobal.get_int_db_conn();
            // Without a database connection, only the properties text is shown.
            if (db == null || msg_pif.st_guid == "")
            {
                return;
            }
            NpgsqlDataReader rdr = null;
            try
            {
                // Receipts come in qvit_idx order, one row each: the status time, the status text,
                // and the message, where NULL is shown as an empty string.
                db.do_exec_query_par("SELECT qvit_time_status, qvit_status_txt, qvit_status_msg FROM s_pif_qvits WHERE pif_file_guid = :param01 ORDER BY qvit_idx",
                    new string[] { msg_pif.st_guid }, out rdr, true);
                while (rdr.Read())
                {
                    ListViewItem item = new ListViewItem(((DateTime)rdr["qvit_time_status"]).ToString());
                    item.SubItems.Add(rdr["qvit_status_txt"] as string);
                    item.SubItems.Add(rdr["qvit_status_msg"] != DBNull.Value ? rdr["qvit_status_msg"] as string : "");
                    PifQvitList.Items.Add(item);
                }
            }
            catch (RexDbException)
            {
            }
            finally
            {
                if (rdr != null) rdr.Close();
            }
        }

        protected void on_fns_selected_load(PsDb db, RFnsListElem msg_fns)
        {
            // The element is loaded before the tree is rebuilt from it, and the summary below is
            // read from the same loaded element.
            fns_selected.on_load_elem(msg_fns, db);
            fns_selected.reload_tree(tree_fns_elem);

            string file_name;
            string body = fns_selected.get_summary_info(out file_name);
            // An empty summary clears both text boxes but leaves the tab captions as they were for
            // the previous message.
            if (body == "")
            {
                tbFnsDocProp.Clear();
                tbFnsFileBody.Clear();
                return;
            }
            tbFnsDocProp.Text = file_name + ":\r\n\r\n" + body;
            // The second call overwrites file_name with the name returned for the file contents,
            // and both tab captions use that name.
            tbFnsFileBody.Text = fns_selected.get_file_info(out file_name);
            fnsPropTab.Text = "Свойства файла: " + file_name;
            fnsFileTab.Text = "Содержимое файла: " + file_name;
        }

        protected void on_4512_selected_load(PsDb db, R4512ListElem msg_4512)
        {
            // Same load-then-rebuild order as the FNS pane. Here an empty summary blanks both
            // boxes, and the tab captions are not changed.
            tree_4512.on_load_elem(msg_4512, db);
            tree_4512.reload_tree(tree_4512_elem);

            string heading_info;
            string select_info_all = tree_4512.get_summary_info(out heading_info);
            if (select_info_all == "")
            {
                tb4512DocProp.Text = "";
                tb4512FileBody.Text = "";
                return;
            }
            tb4512DocProp.Text = heading_info + ":" + "\r\n" + "\r\n" + select_info_all;
            tb4512FileBody.Text = tree_4512.get_file_info(out heading_info);
        }

        protected void on_1459_selected_load(PsDb db, R1459ListElem msg_1459)
        {
            // Same pattern as the 4512 pane, except that the file text is returned without a
            // caption.
            tree_1459.on_load_elem(msg_1459, db);
            tree_1459.reload_tree(tree_1459_elem);

            string doc_caption;
            string doc_text = tree_1459.get_summary_info(out doc_caption);
            if (doc_text == "")
            {
                tb1459DocProp.Text = "";
                tb1459FileBody.Text = "";
                return;
            }
            tb1459DocProp.Text = doc_caption + ":\r\n\r\n" + doc_text;
            tb1459FileBody.Text = tree_1459.get_file_info();
        }

        protected void on_kyc_selected_load(PsDb db, RKycListElem msg_kyc)
        {
            // Only the properties box is filled for this type; the pane has no file body.
            tree_kyc.on_load_elem(msg_kyc, db);
            tree_kyc.reload_tree(tree_kyc_elem);

            string doc_caption;
            string doc_text = tree_kyc.get_summary_info(out doc_caption);
            if (doc_text == "")
            {
                tbKycDocProp.Text = "";
                return;
            }
            // An empty caption leaves out the heading. For example, caption "" and text "abc" give
            // just "abc".
            tbKycDocProp.Text = (doc_caption != "") ? doc_caption + ":\r\n\r\n" + doc_text : doc_text;
        }

        protected void on_5930_selected_load(PsDb db, R5930ListElem msg_5930)
        {
            tree_5930.on_load_elem(msg_5930, db);
            tree_5930.reload_tree(tree_5930_elem);

            tb5930DocProp.Text = tree_5930.get_summary_info();
            // The file body is filled only when the summary is not empty. The absolute-path button
            // is set on every call, whatever the summary.
            tb5930FileBody.Text = (tb5930DocProp.Text == "") ? "" : tree_5930.get_file_info();
            btn5930AbsPath.Enabled = tree_5930.have_abs_path();
        }
    }
}
