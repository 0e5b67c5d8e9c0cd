/*
 * Handles restoring and reprocessing backed-up files tied to selected journal events, shows or
 * hides context-menu items to match the current event or message selection, toggles collapsible
 * filter groups in the message list, and prints the text of the active property tab. The restore
 * handlers share one flow: collect the ids of selected events that carry a given flag, load their
 * s_events_files rows into RCBackupedFile objects, and pass the list to try_repeat_in_files or
 * try_repeat_backuped_files. The remote variant runs only when the local pass sets its out flag.
 * Printing is split in two: btnPrintDoc_Click fills prn_all_lines through format_print_str, then
 * PD_PrintPage takes rows from the front of that list, one page at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Security.Cryptography;
using Npgsql;

namespace ixvobex
{
	partial class CFormIxvoBex : Form
	{
		/// <summary>
		/// Restores the files picked in EvtFileList, whose selected indices are used directly as
		/// positions in evt_backup_files, so the list view and that collection must stay in the
		/// same order. A missing config returns silently. An empty evt_backup_files does nothing
		/// and shows no message. Files with no selection show an error. The final argument true
		/// differs from the context-menu restore handlers, which pass false.
		/// </summary>
		private void tbtnEvtFileRestore_Click(object sender, EventArgs e)
		{
			bool shown = false;
			RCFileRecovererConfig local_config = (new RCLocalDbConfig(TrGlobal.get_int_db_conn()).get_current_frecoverer_config());
			if (local_config == null) return;
			List<RCBackupedFile> to_rep = new List<RCBackupedFile>();
			if (evt_backup_files.Count > 0)
			{
				if (EvtFileList.SelectedIndices.Count > 0)
				{
					for (int i = 0; i < EvtFileList.SelectedIndices.Count; i++)
					{
						int num = EvtFileList.SelectedIndices[i];
						to_rep.Add(evt_backup_files[num]);
					}
					// The remote attempt depends only on the out flag set by the local pass; when
					// it stays false, no remote restore is tried.
					try_repeat_in_files(to_rep, local_config, out shown, true);
					if (shown) try_repeat_in_files_remote(to_rep);
					// Clearing the selection afterwards means a second click must pick files again
					// instead of restoring the same ones twice.
					EvtFileList.SelectedIndices.Clear();
				}
				else
				{
					base_utils.ShowErrorMessage("Необходимо выбрать файлы в списке!");
				}
			}
		}

		/// <summary>
		/// Only shows help text for the backup-files checkbox; no form state changes.
		/// </summary>
		private void BtnHelpUseBackupFiles_Click(object sender, EventArgs e)
		{
			base_utils.ShowInfoMessage(@"Данный флажок определяет механизм обработки ошибок, при выполнении правила.
Если он не активен, то при возникновении любой ошибки обработки входного файла, выполнение правила прерывается,
а через некоторое время правило выполняется заново с теми же входными данными. 

Если флаг активен, то правило будет выполнятся игнорируя возникающие ошибки и соответствующие входные файлы,
передавая на вход следующей процедуры только удачно обработанные файлы.
Неудачно обработанные, отдельные файлы переносятся в папку резерва, или /и
в случае более серьезных ошибок резервируются все исходные файлы (для первой процедуры), выполняемого правила.
Сохраненные файлы, можно извлечь/восстановить в соответсвующей вкладке при просмотре события журнала.");
		}

		// Алгоритм обработки пользовательских контекстных меню.
		private void contextMenuEvents_Opening(object sender, CancelEventArgs e)
		{	
			// Reset before the selection check, so a cancelled menu on an empty selection leaves
			// an empty list rather than results from an earlier selection.
			errors_440_pb1 = new List<REventRuleFileErrorFns440In>();
			if (MainEvtList.SelectedIndices.Count > 0)
			{
				List <long>evt_ids = new List<long>();
				PsDb pd = TrGlobal.get_int_db_conn();

				int evt_part = 0;
				int evt_all = 0;
				for (int i = 0; i < MainEvtList.SelectedIndices.Count; ++i)
				{
					int num = MainEvtList.SelectedIndices[i];
					REventMini em = main_evt_buffer.get_evt(num);
					if (em != null)
					{
						// One event can raise both counters if both flags are set. For example,
						// three selected events where two carry only the runtime flag give
						// evt_part = 2 and evt_all = 0. The group is then enabled, the input-file
						// restore item is hidden, and the repeat and runtime-restore items are
						// shown.
						if (em.check_ex_evt_flags((uint)CEExEventFlag.EVT_TYPE_RUNT_FILE_ERR)) ++evt_part;
						if (em.check_ex_evt_flags((uint)CEExEventFlag.EVT_TYPE_IN_FILE_ERR)) ++evt_all;
						evt_ids.Add(em.get_id());
					}
				}

				if (evt_all == 0 && evt_part == 0) ctxItemEvtGr1.Enabled = false;
				else
				{
					ctxItemEvtGr1.Enabled = true; CtxItemRestoreInFiles.Visible = (evt_all > 0);
					CtxItemRepeatFiles.Visible = (evt_part > 0); CtxItemRestoreRtFiles.Visible = (evt_part > 0);
				}

				// The 440 error lookup runs only when the user data allows it; otherwise the list
				// stays empty, which hides the Pb1 item below.
				if (TrGlobal.get_user_data().is_440_avail())
				{
					FnsDbFactory fdf_loc = new FnsDbFactory(pd, EFnsVolumeType.FNS_VOLUME_440, EDocIOType.DOC_OUT);
					errors_440_pb1 = fdf_loc.get_440_error_file_list_by_evts(evt_ids);
				}
				else errors_440_pb1 = new List<REventRuleFileErrorFns440In>();

				ctxItemGeneratePb1.Visible = (errors_440_pb1.Count > 0);
				ctxItemMakeResponseSmev6952.Visible = false;
				ctxItemMakeResponseSmev403.Visible = false;
				// The reply items are considered only when exactly one 440 error was found. If
				// both archive checks pass, both reply items show and Pb1 is hidden.
				if (errors_440_pb1.Count == 1)
				{
					if (errors_440_pb1[0].is_evt_6952_arch_error())
					{
						ctxItemMakeResponseSmev6952.Visible = true;
						ctxItemGeneratePb1.Visible = false;
					}

					if (errors_440_pb1[0].is_evt_ens403_arch_error())
					{
						ctxItemMakeResponseSmev403.Visible = true;
						ctxItemGeneratePb1.Visible = false;
					}
				}
			}
			else
			{
				// Cancelling stops the menu from appearing when no event is selected.
				e.Cancel = true;
			}
		}

		private void toolStripOperations_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
		{

		}

       #region Сообщения
		/// <summary>
		/// Reprocesses the backed-up files of selected events flagged with runtime-file errors,
		/// using try_repeat_backuped_files rather than try_repeat_in_files. When no selected event
		/// carries the flag, an empty list is still passed on.
		/// </summary>
		private void повторноОбработатьОшибочныеФайлыToolStripMenuItem_Click(object sender, EventArgs e)
		{
			PsDb pd = TrGlobal.get_int_db_conn();
			if (MainEvtList.SelectedIndices.Count > 0)
			{
				bool bShownAbsentMsg = false;
				List<long> evt_ids = new List<long>();
				for (int i = 0; i < MainEvtList.SelectedIndices.Count; ++i)
				{
					int num = MainEvtList.SelectedIndices[i];
					REventMini em = main_evt_buffer.get_evt(num);
					if (em != null && em.check_ex_evt_flags((uint)CEExEventFlag.EVT_TYPE_RUNT_FILE_ERR))
						evt_ids.Add(em.get_id());
				}
				List<RCBackupedFile> to_rep = new List<RCBackupedFile>();
				NpgsqlDataReader rdr_tmp;

				for (int i = 0; i < evt_ids.Count; ++i)
				{
					long evt_id = evt_ids[i];
					// An id of -1 is skipped, so no query is run for it.
					if (evt_id != -1)
					{
						// Loads every backed-up file row for the event, ordered by short_name, and
						// builds one RCBackupedFile per row.
						pd.do_exec_query("SELECT * FROM s_events_files WHERE evt_id=" + evt_id.ToString()+" ORDER BY evt_id,short_name",
								out rdr_tmp, true);
						while (rdr_tmp.Read())
						{
							RCBackupedFile f = new RCBackupedFile(evt_id, rdr_tmp);
							to_rep.Add(f);
						}
						// The reader is closed inside the loop, before the next event's query is
						// issued.
						rdr_tmp.Close();
					}
				}

				RCFileRecovererConfig local_config = (new RCLocalDbConfig(pd).get_current_frecoverer_config());
				try_repeat_backuped_files(to_rep, local_config, out bShownAbsentMsg);
				// The warning depends only on the out flag returned by the reprocessing call.
				if (bShownAbsentMsg) base_utils.ShowInfoWarnMessage("Не найдены, файлы, которые ранее были зарезервированы!");
			}
		}
        #endregion Сообщения

		/// <summary>
		/// Процедура вывода текста на печать. 
		/// </summary>
		private void PD_PrintPage(object sender, System.Drawing.Printing.PrintPageEventArgs e)
		{
			// A null list means nothing was formatted, so the job ends after this page.
			if (prn_all_lines == null)
			{ e.HasMorePages = false; return; }

			string out_str = "";
			// Takes up to prn_row_per_page rows from the front of prn_all_lines and joins them
			// with CRLF. With 130 rows and 60 per page, the pages get 60, 60 and 10 rows, and
			// HasMorePages is true after the first two. On a short last page, one extra CRLF is
			// appended before the loop breaks.
			for (int i = 0; i < prn_row_per_page; ++i)
			{

				if (i > 0)
					out_str += "\r\n";

				string row_level_out = "";
				if (prn_all_lines.Count > 0)
				{
					row_level_out = prn_all_lines[0];
					prn_all_lines.RemoveAt(0);
				}
				else break;

				out_str += row_level_out;

			}

			if (prn_all_lines.Count > 0)
				e.HasMorePages = true;
			else
				e.HasMorePages = false;


			// HasMorePages is already set at this point, so a blank page still lets printing
			// continue when rows remain. Nothing is drawn on the blank page itself.
			if (out_str.Trim() == "")
			{
				return;
			}

            // The text is drawn in 3 mm Times New Roman at (40, 40) in the page graphics' current
            // units, as one string; DrawString does not wrap it, so rows must already be cut to
            // width.
            System.Drawing.Font prnFont = new System.Drawing.Font("Times New Roman", 3, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Millimeter);
			e.Graphics.DrawString(out_str, prnFont, System.Drawing.Brushes.Black, 40, 40);
		}

		protected void reset_printing_setup()
		{
		}

		/// <summary>
		/// Replaces prn_all_lines with the rows of str_to_print. It splits on '\n', drops every
		/// '\r', and cuts any row once it reaches prn_max_row_count characters. With a limit of 5,
		/// "abcdefg\r\nhi" becomes "abcde", "fg" and "hi". A row exactly at the limit followed by
		/// '\n' yields an extra empty row. Blank rows in the middle are kept, but a trailing
		/// whitespace-only row is dropped.
		/// </summary>
		private void format_print_str(string str_to_print, int row_per_page = 0)
		{
			if (row_per_page == 0)
				row_per_page = prn_row_per_page;
			prn_all_lines = new List<string>();

			string one_row = "";
			// Splitting. 
			for (int i = 0; i < str_to_print.Length; ++i)
			{
				bool row_ended = false;
				if (str_to_print[i] == '\n')
					row_ended = true;
				if (str_to_print[i] != '\r')
				{
					if (row_ended)
					{
						prn_all_lines.Add(one_row);
						one_row = "";
					}
					else
					{
						one_row += str_to_print[i].ToString();
						if (one_row.Length >= prn_max_row_count)
						{
							prn_all_lines.Add(one_row);
							one_row = "";
						}
					}
				}
			}

			// Если в конце что-то есть.
			if (one_row.Trim().Length > 0)
				prn_all_lines.Add(one_row);
		}

		/// <summary>
		/// Picks what to print by comparing the selected tab's caption text, so renaming a tab
		/// changes which flag is passed to print_message_info. When print_message_info returns
		/// false, an error is shown and nothing is printed.
		/// </summary>
		private void btnPrintDoc_Click(object sender, EventArgs e)
		{
			// Печать текущего документа.
			string prn_level_out = "";
			bool is_sqepr_text_active = false;
			bool is_dec_active = false;
			bool is_status_text_active = false;

			if (FPropTab.SelectedTab.Text == "Свойства")
				is_sqepr_text_active = true;


			if (FPropTab.SelectedTab.Text == "Содержимое файла")
				is_status_text_active = true;

			if (FPropTab.SelectedTab.Text == "Квитанции")
				is_dec_active = true;


			if (!print_message_info(is_dec_active, is_sqepr_text_active, is_status_text_active, out prn_level_out))
			{
				prn_level_out = ""; base_utils.ShowErrorMessage("нет информации для печати!");
				return;
			}

			// prn_all_lines must be filled before Print is called, because PD_PrintPage reads only
			// that list.
			format_print_str(prn_level_out);

			RCPrinterConfig cur_prn_config = TrGlobal.global_options.get_current_printer_config();

			List<string> installed_printer_nms = new List<string>();
			// The configured printer name must match an installed printer name exactly, character
			// for character.
			for (int i = 0; i < System.Drawing.Printing.PrinterSettings.InstalledPrinters.Count; ++i)
				installed_printer_nms.Add((System.Drawing.Printing.PrinterSettings.InstalledPrinters[i]));

			bool is_found_printer = false;
			if (cur_prn_config.curr_printer_name != "")
			{
				for (int i = 0; i < installed_printer_nms.Count; ++i)
					if (installed_printer_nms[i] == cur_prn_config.curr_printer_name)
					{
						is_found_printer = true;
					}
			}

			// If the configured printer is not installed, its name is cleared on the config
			// object, so the next check reports that no printer is selected.
			if (!is_found_printer)
				cur_prn_config.curr_printer_name = "";
			if (cur_prn_config.curr_printer_name == "")
			{
				base_utils.ShowErrorMessage("Не выбран принтер для печати. Пожалуйста выберите принтер в окне настроек."); return;
			}

			System.Drawing.Printing.PrintDocument pd = new System.Drawing.Printing.PrintDocument();
			string curr_printer = cur_prn_config.curr_printer_name;
			System.Drawing.Printing.PrinterSettings ps = new System.Drawing.Printing.PrinterSettings();
			ps.PrinterName = curr_printer;
			pd.PrinterSettings = ps;

			// PD_PrintPage runs once per page until it sets HasMorePages to false.
			pd.PrintPage += new System.Drawing.Printing.PrintPageEventHandler(PD_PrintPage);
			pd.Print();			
		}

		private void menuStrip1_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
		{
		}

		private void toolStripMenuItem1_Click(object sender, EventArgs e)
		{
		}

        /// <summary>
        /// Restores input files for selected events flagged EVT_TYPE_IN_FILE_ERR. A missing config
        /// returns before the selection is checked, and the file rows are loaded the same way as in
        /// the runtime handlers.
        /// </summary>
        private void CtxItemRestoreInFiles_Click(object sender, EventArgs e)
        {
            bool shown = false;
            PsDb pdb = TrGlobal.get_int_db_conn();
            RCFileRecovererConfig local_config = (new RCLocalDbConfig(pdb).get_current_frecoverer_config());
            if (local_config == null) return;
            if (MainEvtList.SelectedIndices.Count > 0)
            {
                List<long> evt_ids = new List<long>();
                for (int i = 0; i < MainEvtList.SelectedIndices.Count; ++i)
                {
                    int num = MainEvtList.SelectedIndices[i];
                    REventMini em = main_evt_buffer.get_evt(num);
                    if (em != null && em.check_ex_evt_flags((uint)CEExEventFlag.EVT_TYPE_IN_FILE_ERR))
                        evt_ids.Add(em.get_id());
                }
                List<RCBackupedFile> to_rep = new List<RCBackupedFile>();
                NpgsqlDataReader rdr_tmp;
                for (int i = 0; i < evt_ids.Count; ++i)
                {
                    long evt_id = evt_ids[i];
                    if (evt_id != -1)
                    {
                        pdb.do_exec_query("SELECT * FROM s_events_files WHERE evt_id=" + evt_id.ToString()+" ORDER BY evt_id,short_name",
                       out rdr_tmp, true);

                        while (rdr_tmp.Read())
                        {
                            RCBackupedFile f = new RCBackupedFile(evt_id, rdr_tmp);
                            to_rep.Add(f);
                        }
                        rdr_tmp.Close();
                    }
                }

                // false is passed here as the last argument, unlike the file-list restore button,
                // which passes true.
                try_repeat_in_files(to_rep, local_config, out shown, false);
                if (shown) try_repeat_in_files_remote(to_rep);
            }
        }

        /// <summary>
        /// Same flow as the input-file restore, but it selects events flagged
        /// EVT_TYPE_RUNT_FILE_ERR. It uses the same event set as the reprocess item while routing
        /// the files through try_repeat_in_files.
        /// </summary>
        private void CtxItemRestoreRtFiles_Click(object sender, EventArgs e)
        {
            bool shown = false;
            PsDb pdb = TrGlobal.get_int_db_conn();
            RCFileRecovererConfig local_config = (new RCLocalDbConfig(pdb).get_current_frecoverer_config());
            if (MainEvtList.SelectedIndices.Count > 0)
            {
                List<long> evt_ids = new List<long>();
                for (int i = 0; i < MainEvtList.SelectedIndices.Count; ++i)
                {
                    int num = MainEvtList.SelectedIndices[i];
                    REventMini em = main_evt_buffer.get_evt(num);
                    if (em != null && em.check_ex_evt_flags((uint)CEExEventFlag.EVT_TYPE_RUNT_FILE_ERR))
                        evt_ids.Add(em.get_id());
                }
                List<RCBackupedFile> to_rep = new List<RCBackupedFile>();
                NpgsqlDataReader rdr_tmp;
                for (int i = 0; i < evt_ids.Count; ++i)
                {
                    long evt_id = evt_ids[i];
                    if (evt_id != -1)
                    {
                        pdb.do_exec_query("SELECT * FROM s_events_files WHERE evt_id=" + evt_id.ToString()+ " ORDER BY evt_id,short_name", out rdr_tmp, true);
                        while (rdr_tmp.Read())
                        {
                            RCBackupedFile f = new RCBackupedFile(evt_id, rdr_tmp);
                            to_rep.Add(f);
                        }
                        rdr_tmp.Close();
                    }
                }

                try_repeat_in_files(to_rep, local_config, out shown, false);
                if (shown) try_repeat_in_files_remote(to_rep);
            }
        }

        /// <summary>
        /// A left click on an item's image toggles the collapsed state of the matching filter
        /// group. A right click opens the message menu, but only when something is selected. Clicks
        /// outside an item, or while the database is inactive, are ignored.
        /// </summary>
        private void MsgListOut_MouseUp(object sender, MouseEventArgs e)
        {
            ListViewHitTestInfo hInfo = MsgListOut.HitTest(e.Location);
            if (hInfo.Item == null) return;
            if (!TrGlobal.app_stater.is_db_active()) return;

            if (e.Button == MouseButtons.Left)
            {
                if (hInfo.Location == ListViewHitTestLocations.Image)
                {
                    int idx = hInfo.Item.Index;
                    // The hit item's index is checked against msg_out_cache, because the list view
                    // and the cache can hold different counts.
                    if (idx < 0 || idx >= msg_out_cache.get_count()) return;
                    RMessageListElemBase elem = msg_out_cache.get_item_by_num(idx);
                    if (elem.get_is_min_max_element())
                    {
                        EFilterBaseType? fb_type = elem.get_elem_base_filter_type();
                        int fb_idx = elem.get_filter_state_idx();

                        RCMFilterBase f = TrGlobal.global_options.get_actual_msg_list_filter();
                        if (f == null) return;

                        // The toggle applies only when the active filter's base type and state
                        // index match the clicked element and the filter is minimizable, so an
                        // element left from another filter cannot toggle the current one.
                        if (f.get_filter_base_type() != fb_type || f.get_state_index() != fb_idx || !f.is_minimizible()) return;
                        f.process_min_max_click();

                        // After the toggle, the filter is stored back through the setter for its
                        // family, with a cast chosen by base type. A base type outside these five
                        // groups is toggled but not stored.
                        if (f.get_filter_base_type() == EFilterBaseType.MSG_FILTER_311_IN ||
                            f.get_filter_base_type() == EFilterBaseType.MSG_FILTER_311_OUT ||
                            f.get_filter_base_type() == EFilterBaseType.MSG_FILTER_440_IN ||
                            f.get_filter_base_type() == EFilterBaseType.MSG_FILTER_440_OUT)
                        {
                            TrGlobal.global_options.set_new_fns_filter((RCFnsFilter)f);
                        }

                        if (f.get_filter_base_type() == EFilterBaseType.MSG_FILTER_4512_ARCHIVE ||
                            f.get_filter_base_type() == EFilterBaseType.MSG_FILTER_4512_INWORK ||
                            f.get_filter_base_type() == EFilterBaseType.MSG_FILTER_4512_PRESEND ||
                            f.get_filter_base_type() == EFilterBaseType.MSG_FILTER_4512_SENDING)
                        {
                            TrGlobal.global_options.set_new_4512_filter((RC4512Filter)f);
                        }

                        if (f.get_filter_base_type() == EFilterBaseType.MSG_FILTER_1459_INBOX ||
 f.get_filter_base_type() == EFilterBaseType.MSG_FILTER_1459_TR_OUT ||
            f.get_filter_base_type() == EFilterBaseType.MSG_FILTER_1459_ABS_OUT || 
                            f.get_filter_base_type() == EFilterBaseType.MSG_FILTER_1459_ARCHIVE)
                        {
                            TrGlobal.global_options.set_new_1459_filter((RC1459Filter)f);
                        }

                        if (f.get_filter_base_type() == EFilterBaseType.MSG_FILTER_KYC_IN ||
f.get_filter_base_type() == EFilterBaseType.MSG_FILTER_KYC_OUT )
                        {
                            TrGlobal.global_options.set_new_kyc_filter((RCKycFilter)f);
                        }

                        if (f.get_filter_base_type() == EFilterBaseType.MSG_FILTER_5930_IN ||
f.get_filter_base_type() == EFilterBaseType.MSG_FILTER_5930_OUT)
                        {
                            TrGlobal.global_options.set_new_5930_filter((RC5930Filter)f);
                        }
                    }
                }
            }

            // The right-click menu needs a selection, because its items all act on selected
            // messages.
            if (e.Button == MouseButtons.Right)
            {
                if (MsgListOut.SelectedIndices.Count == 0) return;
                ctxMenuMessages.Show(MsgListOut, e.Location);
            }
        }

        /// <summary>
        /// Decides which message-menu items are visible from the selected elements, counting them
        /// in item_count. The menu is cancelled when the cache is empty, no database connection
        /// exists, or no item ends up visible.
        /// </summary>
        private void ctxMenuMessages_Opening(object sender, CancelEventArgs e)
        {
            PsDb pdb = TrGlobal.get_int_db_conn();
            if (msg_out_cache.get_count() == 0 || pdb == null)
            {
                e.Cancel = true;
                return;
            }

            bool ok_to_repeat = false;
            bool ok_4512_msg_to_clear_with_files = false;
            bool ok_1459_tr_msg_to_clear_with_files = false;
            bool ok_1459_abn_msg_to_clear_with_files = false;
            bool ok_to_delete = false;
            bool ok_to_select_all = true;
            bool ok_to_recv_again = false;
            bool can_ack_resend = false;
            bool can_not_resend = false;
            bool can_resend = false;

            if (MsgListOut.SelectedIndices.Count > 0)
                ok_to_delete = true;

            // The filter type of element 0 sets list-wide rules: a 1459 outgoing-transit list
            // forbids delete and select-all, and a KYC incoming list always offers receive-again.
            if (msg_out_cache.get_item_by_num(0).get_elem_base_filter_type() == EFilterBaseType.MSG_FILTER_1459_TR_OUT )
            {
                ok_to_delete = false; ok_to_select_all = false;
            }

            if (msg_out_cache.get_item_by_num(0).get_elem_base_filter_type() == EFilterBaseType.MSG_FILTER_KYC_IN)
            {
                ok_to_recv_again = true;
            }
            RCMFilterBase f = TrGlobal.global_options.get_actual_msg_list_filter();
            // Select-all is also hidden while a text search is active.
            if (f != null && f.text_search_is_using_now()) ok_to_select_all = false;
            // The selected indices are copied into a buffer of at least 10000 slots, and at most
            // 10000 of them are examined further below.
            int[] selected_list_items = new int[Math.Max(10000, MsgListOut.SelectedIndices.Count)];
            MsgListOut.SelectedIndices.CopyTo(selected_list_items, 0);
            int count_selected = MsgListOut.SelectedIndices.Count;
            if (count_selected > 10000)
            {
                count_selected = 10000;
                ok_to_select_all = false;
            }
            // Hidden when everything is already selected. Above 10000 selections, select-all was
            // already turned off by the cap.
            if( count_selected == msg_out_cache.get_count() )
                ok_to_select_all = false;

            int real_curr_sel_count = 0;
            bool can_resend_priority_only = false;

            for (int i = 0; i < count_selected; ++i)
            {
                int item_idx = selected_list_items[i];
                RMessageListElemBase cur_index_element = msg_out_cache.get_item_by_num(item_idx);
                // Spacer elements are skipped and not counted, so a selection made only of spacers
                // leaves real_curr_sel_count at 0 and hides Delete.
                if (cur_index_element != null && !cur_index_element.get_is_space_element())
                {
                    real_curr_sel_count++;
                    R4512ListElem r4512_item = cur_index_element as R4512ListElem;
                    R1459ListElem r1459_item = cur_index_element as R1459ListElem;
                    RFnsListElem fns_item = cur_index_element as RFnsListElem;
                    if (r4512_item != null)
                    {
                        // A 4512 presend element with a precheck error allows the repeat action.
                        // Any in-work 4512 element allows the move-closed action.
                        if (r4512_item.get_elem_base_filter_type() == EFilterBaseType.MSG_FILTER_4512_PRESEND &&
                            (r4512_item.get_doc_proc_status & CE4512DocProcStatus.DOC4512_IS_PRECHECK_ERROR) > 0)
                            ok_to_repeat = true;
                        if (r4512_item.get_elem_base_filter_type() == EFilterBaseType.MSG_FILTER_4512_INWORK)
                            ok_4512_msg_to_clear_with_files = true;
                        // In-work transit elements enable the resend flag, while any other in-work
                        // element sets can_resend_priority_only, which later cancels that flag. A
                        // mixed selection therefore does not get Resend through this path.
                        if (r4512_item.get_elem_base_filter_type() == EFilterBaseType.MSG_FILTER_4512_INWORK && !r4512_item.get_is_space_elem)
                        {
                            if (r4512_item.get_is_tran_elem)
                                ok_1459_tr_msg_to_clear_with_files = true;
                            else
                                can_resend_priority_only = true;
                        }
                    }
                    if (r1459_item != null)
                    {
                        if (r1459_item.get_elem_base_filter_type() == EFilterBaseType.MSG_FILTER_1459_INBOX)
                        {
                            // Repeat is offered for inbox items with either kind of precheck
                            // error, and the transit-out clear is offered for inbox transit items.
                            if ((r1459_item.get_doc_proc_status & (uint)(CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR | CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR_ARCH)) > 0)
                                ok_to_repeat = true;
                            if (r1459_item.is_tran_item())
                                ok_1459_abn_msg_to_clear_with_files = true;
                        }

                        if (r1459_item.get_elem_base_filter_type() ==EFilterBaseType.MSG_FILTER_1459_TR_OUT)
                        {
                            ok_4512_msg_to_clear_with_files = true;
                            ok_1459_tr_msg_to_clear_with_files = true;
                        }
                        
                    }

                    if (fns_item != null)
                    {
                        // Each FNS element lands in exactly one bucket, and the first test that
                        // passes wins, so an element that is both resendable and ack-resendable
                        // counts as resendable.
                        if (fns_item.is_smev_tran_can_be_resended())
                            can_resend = true;
                        else if (fns_item.is_smev_tran_can_ack_resended())
                            can_ack_resend = true;
                        else
                            can_not_resend = true;
                    }
                }
            }

            // One non-resendable FNS element hides both SMEV resend options for the whole
            // selection. Two resendable elements plus one that cannot be resent show neither
            // option, unless the transit flag still enables Resend.
            if (can_not_resend == true)
            {
                can_ack_resend = false;
                can_resend = false;
            }



            if (can_resend_priority_only == true)
                ok_1459_tr_msg_to_clear_with_files = false;

            // item_count tracks the visible items. It controls the separator above Select All and
            // whether the menu is cancelled.
            int item_count = 0;
            if (ok_to_recv_again)
            {
                item_count++;
                ctxMsgItemRecvAgain.Visible = true;
            }
            else ctxMsgItemRecvAgain.Visible = false;

            if (ok_1459_abn_msg_to_clear_with_files)
            {
                item_count++;
                ctxMsgItem1459TrAbsOut.Visible = true;
            }
            else ctxMsgItem1459TrAbsOut.Visible = false;

            // Resend appears for transit clearing or for SMEV resend, so either rule alone is
            // enough to show it.
            if (ok_1459_tr_msg_to_clear_with_files || can_resend)
            {
                item_count++;
                ctxMsgItemResend.Visible = true;
            }
            else ctxMsgItemResend.Visible = false;

            if (can_ack_resend) 
            {
                item_count++;
                ctxMsgItemSmevAckResend.Visible = true;
            }
            else ctxMsgItemSmevAckResend.Visible = false;

            if (ok_to_repeat)
            {
                item_count++;
                ctxMsgItem4512ClearMessages.Visible = true;
            }
            else ctxMsgItem4512ClearMessages.Visible = false;

            if (ok_4512_msg_to_clear_with_files)
            {
                ctxMsgItem4512MoveClosed.Visible = true; item_count++;
            }
            else ctxMsgItem4512MoveClosed.Visible = false;


            // Delete needs at least one real element, not just a selection that allows deletion.
            if (ok_to_delete && real_curr_sel_count > 0)
            {
                ctxMsgItemDeleteMessages.Visible = true;
                item_count++;
            }
            else ctxMsgItemDeleteMessages.Visible = false;

            if (ok_to_select_all)
            {
                // The separator shows only when another item sits above Select All, so the menu
                // never opens with a leading separator.
                if (item_count == 0) ctxMsgSeparator.Visible = false;
                else ctxMsgSeparator.Visible = true;
                ++item_count;
                ctxMsgItemSelectAll.Visible = true;
            }
            else
            {
                ctxMsgSeparator.Visible = false;
                ctxMsgItemSelectAll.Visible = false;
            }


            // With nothing visible, the menu is cancelled instead of opening empty.
            if (item_count == 0) e.Cancel = true;
        }
    }
}
