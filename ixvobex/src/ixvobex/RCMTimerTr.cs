/*
 * Polls message data on a worker thread and pushes it to the main form. Each pass waits 250 ms and
 * checks for an application stop. Then, while the messages section of the main tab is active, it
 * reads the current tab mode and that mode's filter from TrGlobal.global_options. It loads
 * messages through the shared RCmData object with an index object kept for that mode. It hands
 * either the new list or an error to the form through two delegates. Finally it reports the filter
 * back to the options so the next pass starts from the updated filter state.
 */
using System.Threading;
using System.Diagnostics;

namespace ixvobex
{
	class RCMTimerTr
	{
		// Thread
		protected Thread p_thread;
		/// <summary>
		/// Written only by the worker thread through set_new_state and read by other threads
		/// through get_thread_state; volatile makes each read see the latest state written.
		/// </summary>
		private volatile EThreadState curr_state;

		/// <summary>
		/// Both delegates are created in start() before the thread exists, so th_main can use them
		/// from its first pass without a null check.
		/// </summary>
		private DelegateFormReloadMsgOut d_update_msg_out;
		private DelegateFormReloadMsgError d_update_msg_error;

		/// <summary>
		/// One RCmData instance serves every tab mode; in this class it is used only from th_main,
		/// so all loads run one after another on the worker thread.
		/// </summary>
		protected RCmData mdata = new RCmData();

		public RCMTimerTr()
		{
		}

		/// <summary>
		/// Must run after CFormIxvoBex.pFormIxvoBex exists, since both delegates are bound to that
		/// form's methods before the thread starts.
		/// </summary>
		public void start()
		{
			d_update_msg_out = new DelegateFormReloadMsgOut(CFormIxvoBex.pFormIxvoBex.FormReloadMsgOut);
			d_update_msg_error = new DelegateFormReloadMsgError(CFormIxvoBex.pFormIxvoBex.FormReloadMsgError);

			// A new Thread is a foreground thread by default, so the process stays alive until
			// th_main returns; the only exit shown is the is_to_stop check inside the sleep loop.
			p_thread = new Thread(th_main);
			p_thread.Start();
		}


		// Поток
		protected void th_main()
		{
			bool b_statistics = false;
			// The thread marks itself running before any waiting or loading, so a caller polling
			// get_thread_state sees THREAD_RUNNING as soon as the loop is entered.
			set_new_state(EThreadState.THREAD_RUNNING);

			// Each tab mode gets its own index object, created once and kept for the thread's
			// whole life, so whatever get_messages stores in it between passes is never shared
			// between modes; irdata_m5_out serves the PIF5 mode and irdata_5930_out the 5930
			// outbound mode.
			RCmData_Indexes irdata_msg_out = new RCmData_Indexes();
			RCmData_Indexes irdata_msg_in = new RCmData_Indexes();
			RCmData_Indexes irdata_5930_out = new RCmData_Indexes();

			RCmData_Indexes irdata_4512_presend = new RCmData_Indexes();
			RCmData_Indexes irdata_4512_sending = new RCmData_Indexes();
			RCmData_Indexes irdata_4512_inwork = new RCmData_Indexes();
			RCmData_Indexes irdata_4512_archive = new RCmData_Indexes();

			RCmData_Indexes irdata_1459_inbox = new RCmData_Indexes();
			RCmData_Indexes irdata_1459_absout = new RCmData_Indexes();
			RCmData_Indexes irdata_1459_trout = new RCmData_Indexes();
			RCmData_Indexes irdata_1459_archive = new RCmData_Indexes();

			RCmData_Indexes irdata_fns_311_in = new RCmData_Indexes();
			RCmData_Indexes irdata_fns_311_out = new RCmData_Indexes();

			RCmData_Indexes irdata_fns_440_in = new RCmData_Indexes();
			RCmData_Indexes irdata_fns_440_out = new RCmData_Indexes();

			RCmData_Indexes irdata_kyc_in = new RCmData_Indexes();
			RCmData_Indexes irdata_kyc_out = new RCmData_Indexes();

			RCmData_Indexes irdata_5930_in = new RCmData_Indexes();

			RCmData_Indexes irdata_m5_out = new RCmData_Indexes();

			// Filter references start as null and are replaced from the global options on every
			// pass through the messages section, so a filter object swapped in the options takes
			// effect on the next pass.
			RCMFilter out_filter = null;
			RCMFilter in_filter = null;

			RCPifFilter pif_out_filter = null;

			RCFnsFilter fns_311_in_filter = null;
			RCFnsFilter fns_311_out_filter = null;

			RCFnsFilter fns_440_in_filter = null;
			RCFnsFilter fns_440_out_filter = null;

			RC4512Filter f_4512_presend_filter = null;
			RC4512Filter f_4512_sending_filter = null;
			RC4512Filter f_4512_inwork_filter = null;
			RC4512Filter f_4512_archive_filter = null;

			RC1459Filter f_1459_inbox_filter = null;
			RC1459Filter f_1459_absout_filter = null;
			RC1459Filter f_1459_trout_filter = null;
			RC1459Filter f_1459_archive_filter = null;

			RCKycFilter f_kyc_in_filter = null;
			RCKycFilter f_kyc_out_filter = null;

			RC5930Filter f_5930_in_filter = null;
			RC5930Filter f_5930_out_filter = null;

			// Сообщения
			bool b;
			// These outputs are shared by all modes and are overwritten by every get_messages
			// call; only the values from the call in the current pass are passed to the form.
			bool b_not_changed = false;
			RMessageList messages = null;
			RCTagListInfo taglist = null;

			// Seeded before the loop so the first pass does not count as a mode change; only a
			// later switch of tab mode sets mode_changed.
			CRIntOptions.EnMainTabMode cur_mode = TrGlobal.global_options.get_tab_mode(CRIntOptions.EnMainTabSection.TAB_SECTION_MESSAGES);

			while (true)
			{
				// The section is read before the wait, so a section change made during the 250 ms
				// sleep is acted on only in the following pass.
				CRIntOptions.EnMainTabSection section = TrGlobal.global_options.get_tab_main_section();


				// Тайм-аут 250 мс
				int nsleep_count = 1;
				// With nsleep_count at 1, each pass waits a single 250 ms slice; a larger count
				// would stretch the polling interval while still checking for stop after every
				// slice.
				for (int i = 0; i < nsleep_count; i++)
				{
					Thread.Sleep(250);

					// Проверочка на внезапный выход
					if (TrGlobal.app_stater.is_to_stop())
					{
						// The state is set to ended before the trace entry is written and the
						// method returns, so a caller waiting on get_thread_state sees
						// THREAD_ENDED even if tracing is slow.
						set_new_state(EThreadState.THREAD_ENDED);
						new REventTraceDisk("RCMTimerTr - Thread ended.");
						return;
					}
				}


				// Outside the messages section nothing is loaded; the loop only sleeps and checks
				// for stop, and cur_mode stays frozen.
				if (section == CRIntOptions.EnMainTabSection.TAB_SECTION_MESSAGES)
				{
					CRIntOptions.EnMainTabMode mode = TrGlobal.global_options.get_tab_mode(CRIntOptions.EnMainTabSection.TAB_SECTION_MESSAGES);
					bool mode_changed = false;
					// cur_mode is updated only here, so a mode switch made while another section
					// is shown is seen on the first pass back; for example OUT to IN makes that
					// first IN pass report mode_changed true.
					if (mode != cur_mode)
					{
						mode_changed = true;
						cur_mode = mode;
					}

					// Reset to null each pass, then set from the filter of the block that matches
					// the mode.
					var update_options = (RCMFilterUpdateOptions)null;

					// All filters are fetched on every pass, though only the one matching the
					// current mode is used below.
					out_filter = TrGlobal.global_options.get_msg_out_filter();
					in_filter = TrGlobal.global_options.get_msg_in_filter();

					pif_out_filter = TrGlobal.global_options.get_pif_out_filter();

					fns_311_in_filter = TrGlobal.global_options.get_fns_311_in_filter();
					fns_311_out_filter = TrGlobal.global_options.get_fns_311_out_filter();
					fns_440_in_filter = TrGlobal.global_options.get_fns_440_in_filter();
					fns_440_out_filter = TrGlobal.global_options.get_fns_440_out_filter();

					f_4512_presend_filter = TrGlobal.global_options.get_f_4512_presend_filter();
					f_4512_sending_filter = TrGlobal.global_options.get_f_4512_sending_filter();
					f_4512_inwork_filter = TrGlobal.global_options.get_f_4512_inwork_filter();
					f_4512_archive_filter = TrGlobal.global_options.get_f_4512_archive_filter();

					f_1459_inbox_filter = TrGlobal.global_options.get_f_1459_inbox_filter();
					f_1459_absout_filter = TrGlobal.global_options.get_f_1459_absout_filter();
					f_1459_trout_filter = TrGlobal.global_options.get_f_1459_trout_filter();
					f_1459_archive_filter = TrGlobal.global_options.get_f_1459_archive_filter();

					f_kyc_in_filter = TrGlobal.global_options.get_f_kyc_in_filter();
					f_kyc_out_filter = TrGlobal.global_options.get_f_kyc_out_filter();

					f_5930_in_filter = TrGlobal.global_options.get_5930_in_filter();
					f_5930_out_filter = TrGlobal.global_options.get_5930_out_filter();

					// Every block below repeats one pattern against the same mode value read once
					// per pass: take update options, note the connection state, load, compare the
					// state, then tell the form and write the filter back.
					if (mode == CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_OUT)
					{
						// The options are taken before get_messages runs, so the form receives
						// what the filter held at the start of this pass.
						update_options = out_filter.get_update_options();

						// The connection state is sampled before the load so that a connect,
						// disconnect or reconnect done inside get_messages can be spotted by
						// comparison afterwards.
						int db_state_before = irdata_msg_out.get_db_conn_state();
						Stopwatch sw = null;
						if (b_statistics)
							sw = Stopwatch.StartNew();

						// b reports whether the load succeeded; b_not_changed, messages and
						// taglist are the outputs the branches below act on.
						b = mdata.get_messages(out_filter, irdata_msg_out, out messages, out b_not_changed, out taglist);

						if (b_statistics)
						{
							sw.Stop();
						}

						var dbstate_changed = false;
						// dbstate_changed is true when the index object reports a different
						// connection state after the load, or when mode_changed is true; for
						// example a state that goes from one value to another during the call
						// gives true even without a mode switch.
						if (db_state_before != irdata_msg_out.get_db_conn_state())
						{
							dbstate_changed = true;
						}
						dbstate_changed |= mode_changed;

						// Three outcomes: a failed load sends an empty string and the filter to
						// the error delegate; a successful load with b_not_changed true calls
						// nothing on the form; only a successful load with a change sends the
						// list.
						if (!b)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_error, "", out_filter);
						}
						else if (!b_not_changed)
						{
							if (b_statistics)
							{
								string s_time = sw.Elapsed.TotalSeconds.ToString("00.000") + " sec";
								new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, "MSG_DB_RELOAD_TIME=" + s_time, "").log();
							}

							// The list, the filter, the combined change flag, the tag info and the
							// update options taken earlier all go through d_update_msg_out.
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_out, messages, out_filter,
								dbstate_changed, taglist, update_options);
						}
						// Runs after every load in this mode, whether it failed, changed or did
						// not change, so the options always hold the filter as used in the latest
						// pass.
						TrGlobal.global_options.set_messages_filter_new_state(out_filter);
					}

					// The inbound mode follows the outbound pattern and shares the same
					// d_update_msg_out delegate; only the filter and index object differ.
					if (mode == CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_IN)
					{
						update_options = in_filter.get_update_options();

						int db_state_before = irdata_msg_in.get_db_conn_state();
						Stopwatch sw = null;
						if (b_statistics)
							sw = Stopwatch.StartNew();

						b = mdata.get_messages(in_filter, irdata_msg_in, out messages, out b_not_changed, out taglist);

						if (b_statistics)
						{
							sw.Stop();
						}

						var dbstate_changed = false;
						if (db_state_before != irdata_msg_in.get_db_conn_state())
						{
							dbstate_changed = true;
						}
						dbstate_changed |= mode_changed;

						if (!b)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_error, "", in_filter);
						}
						else if (!b_not_changed)
						{
							if (b_statistics)
							{
								string s_time = sw.Elapsed.TotalSeconds.ToString("00.000") + " sec";
								new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, "MSG_DB_RELOAD_TIME=" + s_time, "").log();
							}

							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_out, messages, in_filter,
								dbstate_changed, taglist, update_options);
						}
						TrGlobal.global_options.set_messages_filter_new_state(in_filter);
					}

					// The PIF5 outbound mode pairs pif_out_filter with irdata_m5_out, the only
					// case where the index name differs from the filter name.
					if (mode == CRIntOptions.EnMainTabMode.TAB_MODE_PIF5_OUT)
					{
						update_options = pif_out_filter.get_update_options();

						int db_state_before = irdata_m5_out.get_db_conn_state();

						b = mdata.get_messages(pif_out_filter, irdata_m5_out, out messages, out b_not_changed, out taglist);

						var dbstate_changed = false;
						if (db_state_before != irdata_m5_out.get_db_conn_state())
						{
							dbstate_changed = true;
						}
						dbstate_changed |= mode_changed;

						if (!b)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_error, "", pif_out_filter);
						}
						else if (!b_not_changed)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_out, messages, pif_out_filter,
								dbstate_changed, taglist, update_options);
						}
						TrGlobal.global_options.set_messages_filter_new_state(pif_out_filter);
					}

					// The four FNS modes (311 and 440, inbound and outbound) each use their own
					// filter and index object.
					if (mode == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_IN)
					{
						update_options = fns_311_in_filter.get_update_options();
						int db_state_before = irdata_fns_311_in.get_db_conn_state();

						b = mdata.get_messages(fns_311_in_filter, irdata_fns_311_in, out messages, out b_not_changed, out taglist);

						var dbstate_changed = false;
						if (db_state_before != irdata_fns_311_in.get_db_conn_state())
						{
							dbstate_changed = true;
						}
						dbstate_changed |= mode_changed;

						if (!b)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_error, "", fns_311_in_filter);
						}
						else if (!b_not_changed)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_out, messages, fns_311_in_filter,
								dbstate_changed, taglist, update_options);
						}
						TrGlobal.global_options.set_messages_filter_new_state(fns_311_in_filter);
					}

					if (mode == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_OUT)
					{
						update_options = fns_311_out_filter.get_update_options();

						int db_state_before = irdata_fns_311_out.get_db_conn_state();

						b = mdata.get_messages(fns_311_out_filter, irdata_fns_311_out, out messages, out b_not_changed, out taglist);

						var dbstate_changed = false;
						if (db_state_before != irdata_fns_311_out.get_db_conn_state())
						{
							dbstate_changed = true;
						}
						dbstate_changed |= mode_changed;

						if (!b)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_error, "", fns_311_out_filter);
						}
						else if (!b_not_changed)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_out, messages, fns_311_out_filter,
								dbstate_changed, taglist, update_options);
						}
						TrGlobal.global_options.set_messages_filter_new_state(fns_311_out_filter);
					}

					if (mode == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_IN)
					{
						update_options = fns_440_in_filter.get_update_options();

						int db_state_before = irdata_fns_440_in.get_db_conn_state();
						b = mdata.get_messages(fns_440_in_filter, irdata_fns_440_in, out messages, out b_not_changed, out taglist);

						var dbstate_changed = false;
						if (db_state_before != irdata_fns_440_in.get_db_conn_state())
						{
							dbstate_changed = true;
						}
						dbstate_changed |= mode_changed;

						if (!b)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_error, "", fns_440_in_filter);
						}
						else if (!b_not_changed)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_out, messages, fns_440_in_filter,
								dbstate_changed, taglist, update_options);
						}
						TrGlobal.global_options.set_messages_filter_new_state(fns_440_in_filter);
					}

					if (mode == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_OUT)
					{
						update_options = fns_440_out_filter.get_update_options();

						int db_state_before = irdata_fns_440_out.get_db_conn_state();
						b = mdata.get_messages(fns_440_out_filter, irdata_fns_440_out, out messages, out b_not_changed, out taglist);

						var dbstate_changed = false;
						if (db_state_before != irdata_fns_440_out.get_db_conn_state())
						{
							dbstate_changed = true;
						}
						dbstate_changed |= mode_changed;

						if (!b)
						{
							// This call passes the same two arguments as the other error calls.
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_error, "", fns_440_out_filter);
						}
						else if (!b_not_changed)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_out, messages, fns_440_out_filter,
								dbstate_changed, taglist, update_options);
						}
						TrGlobal.global_options.set_messages_filter_new_state(fns_440_out_filter);
					}

					// The four 4512 modes, presend, sending, in work and archive, each keep a
					// separate index object, so moving between them does not carry one stage's
					// load state into another.
					if (mode == CRIntOptions.EnMainTabMode.TAB_MODE_4512_PRESEND)
					{
						update_options = f_4512_presend_filter.get_update_options();

						int db_state_before = irdata_4512_presend.get_db_conn_state();

						b = mdata.get_messages(f_4512_presend_filter, irdata_4512_presend, out messages, out b_not_changed, out taglist);

						var dbstate_changed = false;
						if (db_state_before != irdata_4512_presend.get_db_conn_state())
						{
							dbstate_changed = true;
						}
						dbstate_changed |= mode_changed;

						if (!b)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_error, "", f_4512_presend_filter);
						}
						else if (!b_not_changed)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_out, messages, f_4512_presend_filter,
								dbstate_changed, taglist, update_options);
						}
						TrGlobal.global_options.set_messages_filter_new_state(f_4512_presend_filter);
					}

					if (mode == CRIntOptions.EnMainTabMode.TAB_MODE_4512_SENDING)
					{
						update_options = f_4512_sending_filter.get_update_options();

						int db_state_before = irdata_4512_sending.get_db_conn_state();

						b = mdata.get_messages(f_4512_sending_filter, irdata_4512_sending, out messages, out b_not_changed, out taglist);

						var dbstate_changed = false;
						if (db_state_before != irdata_4512_sending.get_db_conn_state())
						{
							dbstate_changed = true;
						}
						dbstate_changed |= mode_changed;

						if (!b)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_error, "", f_4512_sending_filter);
						}
						else if (!b_not_changed)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_out, messages, f_4512_sending_filter,
								dbstate_changed, taglist, update_options);
						}
						TrGlobal.global_options.set_messages_filter_new_state(f_4512_sending_filter);
					}

					if (mode == CRIntOptions.EnMainTabMode.TAB_MODE_4512_INWORK)
					{
						update_options = f_4512_inwork_filter.get_update_options();

						int db_state_before = irdata_4512_inwork.get_db_conn_state();

						b = mdata.get_messages(f_4512_inwork_filter, irdata_4512_inwork, out messages, out b_not_changed, out taglist);

						var dbstate_changed = false;
						if (db_state_before != irdata_4512_inwork.get_db_conn_state())
						{
							dbstate_changed = true;
						}
						dbstate_changed |= mode_changed;

						if (!b)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_error, "", f_4512_inwork_filter);
						}
						else if (!b_not_changed)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_out, messages, f_4512_inwork_filter,
								dbstate_changed, taglist, update_options);
						}
						TrGlobal.global_options.set_messages_filter_new_state(f_4512_inwork_filter);
					}

					if (mode == CRIntOptions.EnMainTabMode.TAB_MODE_4512_ARCHIVE)
					{
						update_options = f_4512_archive_filter.get_update_options();

						int db_state_before = irdata_4512_archive.get_db_conn_state();

						b = mdata.get_messages(f_4512_archive_filter, irdata_4512_archive, out messages, out b_not_changed, out taglist);

						var dbstate_changed = false;
						if (db_state_before != irdata_4512_archive.get_db_conn_state())
						{
							dbstate_changed = true;
						}
						dbstate_changed |= mode_changed;

						if (!b)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_error, "", f_4512_archive_filter);
						}
						else if (!b_not_changed)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_out, messages, f_4512_archive_filter,
								dbstate_changed, taglist, update_options);
						}
						TrGlobal.global_options.set_messages_filter_new_state(f_4512_archive_filter);
					}

					// The four 1459 modes, inbox, abs out, tr out and archive, follow the same
					// steps with their own filters and index objects.
					if (mode == CRIntOptions.EnMainTabMode.TAB_MODE_1459_INBOX)
					{
						update_options = f_1459_inbox_filter.get_update_options();

						int db_state_before = irdata_1459_inbox.get_db_conn_state();

						b = mdata.get_messages(f_1459_inbox_filter, irdata_1459_inbox, out messages, out b_not_changed, out taglist);

						var dbstate_changed = false;
						if (db_state_before != irdata_1459_inbox.get_db_conn_state())
						{
							dbstate_changed = true;
						}
						dbstate_changed |= mode_changed;

						if (!b)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_error, "", f_1459_inbox_filter);
						}
						else if (!b_not_changed)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_out, messages, f_1459_inbox_filter,
								dbstate_changed, taglist, update_options);
						}
						TrGlobal.global_options.set_messages_filter_new_state(f_1459_inbox_filter);
					}

					if (mode == CRIntOptions.EnMainTabMode.TAB_MODE_1459_ABS_OUT)
					{
						update_options = f_1459_absout_filter.get_update_options();

						int db_state_before = irdata_1459_absout.get_db_conn_state();

						b = mdata.get_messages(f_1459_absout_filter, irdata_1459_absout, out messages, out b_not_changed, out taglist);

						var dbstate_changed = false;
						if (db_state_before != irdata_1459_absout.get_db_conn_state())
						{
							dbstate_changed = true;
						}
						dbstate_changed |= mode_changed;

						if (!b)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_error, "", f_1459_absout_filter);
						}
						else if (!b_not_changed)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_out, messages, f_1459_absout_filter,
								dbstate_changed, taglist, update_options);
						}
						TrGlobal.global_options.set_messages_filter_new_state(f_1459_absout_filter);
					}

					if (mode == CRIntOptions.EnMainTabMode.TAB_MODE_1459_TR_OUT)
					{
						update_options = f_1459_trout_filter.get_update_options();

						int db_state_before = irdata_1459_trout.get_db_conn_state();

						b = mdata.get_messages(f_1459_trout_filter, irdata_1459_trout, out messages, out b_not_changed, out taglist);

						var dbstate_changed = false;
						if (db_state_before != irdata_1459_trout.get_db_conn_state())
						{
							dbstate_changed = true;
						}
						dbstate_changed |= mode_changed;

						if (!b)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_error, "", f_1459_trout_filter);
						}
						else if (!b_not_changed)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_out, messages, f_1459_trout_filter,
								dbstate_changed, taglist, update_options);
						}
						TrGlobal.global_options.set_messages_filter_new_state(f_1459_trout_filter);
					}

					if (mode == CRIntOptions.EnMainTabMode.TAB_MODE_1459_ARCHIVE)
					{
						update_options = f_1459_archive_filter.get_update_options();

						int db_state_before = irdata_1459_archive.get_db_conn_state();

						b = mdata.get_messages(f_1459_archive_filter, irdata_1459_archive, out messages, out b_not_changed, out taglist);

						var dbstate_changed = false;
						if (db_state_before != irdata_1459_archive.get_db_conn_state())
						{
							dbstate_changed = true;
						}
						dbstate_changed |= mode_changed;

						if (!b)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_error, "", f_1459_archive_filter);
						}
						else if (!b_not_changed)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_out, messages, f_1459_archive_filter,
								dbstate_changed, taglist, update_options);
						}
						TrGlobal.global_options.set_messages_filter_new_state(f_1459_archive_filter);
					}

					// The KYC inbound and outbound modes follow the same steps.
					if (mode == CRIntOptions.EnMainTabMode.TAB_MODE_KYC_IN)
					{
						update_options = f_kyc_in_filter.get_update_options();
						int db_state_before = irdata_kyc_in.get_db_conn_state();

						b = mdata.get_messages(f_kyc_in_filter, irdata_kyc_in, out messages, out b_not_changed, out taglist);

						var dbstate_changed = false;
						if (db_state_before != irdata_kyc_in.get_db_conn_state())
						{
							dbstate_changed = true;
						}
						dbstate_changed |= mode_changed;

						if (!b)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_error, "", f_kyc_in_filter);
						}
						else if (!b_not_changed)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_out, messages, f_kyc_in_filter,
								dbstate_changed, taglist, update_options);
						}
						TrGlobal.global_options.set_messages_filter_new_state(f_kyc_in_filter);
					}

					if (mode == CRIntOptions.EnMainTabMode.TAB_MODE_KYC_OUT)
					{
						update_options = f_kyc_out_filter.get_update_options();

						int db_state_before = irdata_kyc_out.get_db_conn_state();

						b = mdata.get_messages(f_kyc_out_filter, irdata_kyc_out, out messages, out b_not_changed, out taglist);

						var dbstate_changed = false;
						if (db_state_before != irdata_kyc_out.get_db_conn_state())
						{
							dbstate_changed = true;
						}
						dbstate_changed |= mode_changed;

						if (!b)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_error, "", f_kyc_out_filter);
						}
						else if (!b_not_changed)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_out, messages, f_kyc_out_filter,
								dbstate_changed, taglist, update_options);
						}
						TrGlobal.global_options.set_messages_filter_new_state(f_kyc_out_filter);
					}

					// The 5930 inbound mode uses irdata_5930_in; the outbound one below uses
					// irdata_5930_out.
					if (mode == CRIntOptions.EnMainTabMode.TAB_MODE_5930_IN)
					{
						update_options = f_5930_in_filter.get_update_options();
						int db_state_before = irdata_5930_in.get_db_conn_state();

						b = mdata.get_messages(f_5930_in_filter, irdata_5930_in, out messages, out b_not_changed, out taglist);

						var dbstate_changed = false;
						if (db_state_before != irdata_5930_in.get_db_conn_state())
						{
							dbstate_changed = true;
						}
						dbstate_changed |= mode_changed;

						if (!b)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_error, "", f_5930_in_filter);
						}
						else if (!b_not_changed)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_out, messages, f_5930_in_filter,
								dbstate_changed, taglist, update_options);
						}
						TrGlobal.global_options.set_messages_filter_new_state(f_5930_in_filter);
					}

					if (mode == CRIntOptions.EnMainTabMode.TAB_MODE_5930_OUT)
					{
						update_options = f_5930_out_filter.get_update_options();

						int db_state_before = irdata_5930_out.get_db_conn_state();

						b = mdata.get_messages(f_5930_out_filter, irdata_5930_out, out messages, out b_not_changed, out taglist);

						var dbstate_changed = false;
						if (db_state_before != irdata_5930_out.get_db_conn_state())
						{
							dbstate_changed = true;
						}
						dbstate_changed |= mode_changed;

						if (!b)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_error, "", f_5930_out_filter);
						}
						else if (!b_not_changed)
						{
							CFormIxvoBex.pFormIxvoBex.Invoke(d_update_msg_out, messages, f_5930_out_filter,
								dbstate_changed, taglist, update_options);
						}
						// The last mode block; after it the loop returns to read the section and
						// sleep again.
						TrGlobal.global_options.set_messages_filter_new_state(f_5930_out_filter);
					}
				}
			} // while (true)
		}


		/// <summary>
		/// The only writer of curr_state; called from th_main, once at start and once on exit.
		/// </summary>
		protected void set_new_state(EThreadState est)
		{
			curr_state = est;
		}

		/// <summary>
		/// Safe to poll from any thread because curr_state is volatile; before start() it returns
		/// the field's default enum value.
		/// </summary>
		public EThreadState get_thread_state()
		{
			return curr_state;
		}
	}
}
