/*
 * Defines a workflow rule operation that sends credit-history and scam-info electronic messages to
 * NBKI and collects the bureau's receipts. The constructor declares six inputs (file mask, user
 * name, send mode, sender and receiver certificates, receipt export path) and two results. XML
 * load/save and the edit-form methods persist and validate three flags: the two flows and
 * signing/zipping of input files. At run time try_run turns the mode and flags into flow types,
 * gathers and filters the input files and resolves both crypto contacts. It then either checks
 * receipts for earlier sends or sends each file, backs it up and deletes the inputs, and sends
 * notifications in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ixvobex;

namespace nbki_workflow
{
	internal class RCRuleOperationNbkiOut : RCRuleOperationBase
	{
		public const int OP_NAME_INDEX = 57;

		/// <summary>
		/// When true, a credit-history flow type (0 in test mode, 1 in live mode) is added to the
		/// flows used at run time.
		/// </summary>
		private bool use_cred_history_flow;

		/// <summary>
		/// When true, a scam-info flow type (2 in test mode, 3 in live mode) is added to the flows
		/// used at run time.
		/// </summary>
		private bool use_scam_info_flow;

		/// <summary>
		/// Passed to the out context and file enumerator, and decides which signed-file check is
		/// applied when filtering inputs.
		/// </summary>
		private bool sign_and_zip_in_files;

		public RCRuleOperationNbkiOut()
		{
			op_name_idx = 57;
			op_info = "NBKI_OUT\r\n - отправка файлов кредитной истории и др.ЭС в НБКИ\r\nВходные параметры:\r\n параметр 1 - Входная папка для исходных ЭС.\r\n параметр 2 - Имя пользователя\r\n параметр 3 - Режим отправки (боевой/тестовый)\r\n параметр 4 - Сертификат отправителя - используется для расшифровки входящих квитанций\r\n параметр 5 - Сертификат получателя - используется для шифрования исходящих архивов\r\n    Тип:список.\r\nРезультат:\r\n 1 - Путь бэкапа исходяищих ЭС и архивов\r\n 2 - Путь выгрузки принятых квитанций";
			input_params = new RCOpArgDescriptor[6];
			input_params[0] = new RCOpArgDescriptor();
			input_params[0].arg_info = "входной список файлов. (маска)";
			input_params[0].arg_name = "Входной список файлов";
			input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
			input_params[0].is_file_type = true;
			input_params[0].is_list = true;
			input_params[1] = new RCOpArgDescriptor();
			input_params[1].arg_info = "Имя пользователя";
			input_params[1].arg_name = "Имя пользователя";
			input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
			input_params[1].is_file_type = false;
			input_params[1].is_list = false;
			input_params[2] = new RCOpArgDescriptor();
			input_params[2].arg_info = "Режим отправки";
			input_params[2].arg_name = "Режим отправки";
			input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
			input_params[2].is_file_type = false;
			input_params[2].is_list = false;
			// New operations default to test mode; try_run treats any other trimmed value, such as
			// "Боевой", as live mode.
			input_params[2].fill_param_value("Тестовый");
			input_params[3] = new RCOpArgDescriptor();
			input_params[3].arg_info = "сертификат-отправителя";
			input_params[3].arg_name = "Сертификат-отправителя";
			input_params[3].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
			input_params[3].is_file_type = false;
			input_params[3].is_list = false;
			input_params[4] = new RCOpArgDescriptor();
			input_params[4].arg_info = "сертификат-получателя";
			input_params[4].arg_name = "Сертификат-получателя";
			input_params[4].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
			input_params[4].is_file_type = false;
			input_params[4].is_list = false;
			input_params[5] = new RCOpArgDescriptor();
			input_params[5].arg_info = "Путь выгрузки квитанций о принятии";
			input_params[5].arg_name = "Путь выгрузки квитанций о принятии";
			input_params[5].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
			input_params[5].is_list = false;
			result = new RCOpArgDescriptor();
			result.arg_info = "Путь бэкапа исходящих ЭС и архивов";
			result.arg_name = "Путь бэкапа исходящих ЭС и архивов";
			result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
			result.is_list = true;
			result_secondary = new RCOpArgDescriptor();
			result_secondary.arg_info = "Путь бэкапа квитанций о получении и принятии";
			result_secondary.arg_name = "Путь бэкапа квитанций о получении и принятии";
			result_secondary.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
			result_secondary.is_list = true;
			flag_in_files_removed = true;
			flag_may_block_process = true;
		}

		public override void post_load_xml()
		{
			// Saved configurations with fewer than six inputs get a sixth file parameter appended,
			// so later code can index input_params[5].
			if (input_params.Length < 6)
			{
				RCOpArgDescriptor[] new_params = new RCOpArgDescriptor[6];
				for (int i = 0; i < 5; i++)
				{
					new_params[i] = input_params[i];
				}
				new_params[5] = new RCOpArgDescriptor();
				new_params[5].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
				new_params[5].is_list = true;
				input_params = new_params;
			}
			// Names are reassigned after loading, so the values read from XML are replaced for
			// this input and the secondary result.
			input_params[5].arg_info = "Путь выгрузки квитанций о принятии";
			input_params[5].arg_name = "Путь выгрузки квитанций о принятии";
			result_secondary.arg_info = "Путь бэкапа квитанций о получении и принятии";
			result_secondary.arg_name = "Путь бэкапа квитанций о получении и принятии";
			List<RCNbkiFlowType> flow_types = new List<RCNbkiFlowType>();
			input_params[1].get_filled_text();
			string send_mode = input_params[2].get_filled_text();
			bool is_test_mode = false;
			if (send_mode.Trim() == "Тестовый")
			{
				is_test_mode = true;
			}
			if (is_test_mode)
			{
				if (use_cred_history_flow)
				{
					flow_types.Add(new RCNbkiFlowType(0u));
				}
				if (use_scam_info_flow)
				{
					flow_types.Add(new RCNbkiFlowType(2u));
				}
			}
			else
			{
				if (use_cred_history_flow)
				{
					flow_types.Add(new RCNbkiFlowType(1u));
				}
				if (use_scam_info_flow)
				{
					flow_types.Add(new RCNbkiFlowType(3u));
				}
			}
		}

		public override bool is_background_mode_supported()
		{
			return true;
		}

		public override bool is_RO_flag_may_block_process()
		{
			return true;
		}

		public override bool is_RO_flag_in_files_removed()
		{
			return false;
		}

		/// <summary>
		/// The base copy does not carry the three subclass flags, so they are copied here by hand.
		/// </summary>
		public override RCRuleOperationBase create_copy()
		{
			RCRuleOperationNbkiOut copy = new RCRuleOperationNbkiOut();
			copy.copy_base_class_params_from(this);
			copy.use_cred_history_flow = use_cred_history_flow;
			copy.use_scam_info_flow = use_scam_info_flow;
			copy.sign_and_zip_in_files = sign_and_zip_in_files;
			return copy;
		}

		public override void load_xml_process_child_elem(string elem_name, string elem_val)
		{
			// Empty or whitespace values leave the field unchanged; any other text that bool.Parse
			// rejects throws FormatException.
			if (elem_name == "use_cred_history_flow" && elem_val.Trim() != "")
			{
				use_cred_history_flow = bool.Parse(elem_val.Trim());
			}
			if (elem_name == "use_scam_info_flow" && elem_val.Trim() != "")
			{
				use_scam_info_flow = bool.Parse(elem_val.Trim());
			}
			if (elem_name == "sign_and_zip_in_files" && elem_val.Trim() != "")
			{
				sign_and_zip_in_files = bool.Parse(elem_val.Trim());
			}
		}

		public override string get_xml_child_elems()
		{
			// bool.ToString writes "True" or "False", which bool.Parse reads back in
			// load_xml_process_child_elem.
			return "<use_cred_history_flow>" + use_cred_history_flow.ToString() + "</use_cred_history_flow>\r\n<sign_and_zip_in_files>" + sign_and_zip_in_files.ToString() + "</sign_and_zip_in_files>\r\n<use_scam_info_flow>" + use_scam_info_flow.ToString() + "</use_scam_info_flow>";
		}

		public override void init_controls(CFormRuleOpEdit op_form)
		{
			op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
			op_form.init_base_geometry(0);
			op_form.fill_extra_params_panel();
			op_form.fill_input_agr_ctrl(input_params[0], 1, false, false, false);
			op_form.fill_input_agr_ctrl(input_params[1], 2, false, false, false);
			op_form.fill_input_agr_ctrl(input_params[2], 3, false, false, false, new List<string>
			{
				"Тестовый",
				"Боевой"
			});
			// Both certificate inputs are set up with the same option flags, which differ from
			// those used for the plain inputs.
			op_form.fill_input_agr_ctrl(input_params[3], 4, false, true, true);
			op_form.fill_input_agr_ctrl(input_params[4], 5, false, true, true);
			op_form.fill_input_agr_ctrl(input_params[5], 6, true, false, false);
			// Checkbox labels come from the live flow types (1 and 3) no matter which mode is
			// currently selected.
			RCNbkiFlowType cred_history_flow = new RCNbkiFlowType(1u);
			RCNbkiFlowType scam_info_flow = new RCNbkiFlowType(3u);
			// Checkbox ids 9, 10 and 8 must match the ids read back in save_from_controls_childs.
			op_form.fill_input_cb(9, cred_history_flow.to_str(), use_cred_history_flow);
			op_form.fill_input_cb(10, scam_info_flow.to_str(), use_scam_info_flow);
			op_form.fill_input_cb(8, "Подписывать и сжимать(ZST) входные файлы", sign_and_zip_in_files);
			op_form.fill_result_panel(result);
			op_form.fill_result_secondary_panel(result_secondary);
		}

		public override bool save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3, PsDb db_conn, RCRule p_rule)
		{
			// Each check below shows an error and returns false, so the form is not saved until
			// all pass.
			if (!RCNbkiOutContext.check_nkbi_service_active_db(db_conn))
			{
				base_utils.ShowErrorMessage("БД RCollector не обновлена для работы с НБКИ-сервисом !");
				return false;
			}
			bool license_missing = true;
			// Saving needs a non-null connection with bit 0x10 set in func2; otherwise the
			// license-type error is shown.
			if (db_conn != null && (func2 & 0x10) > 0)
			{
				license_missing = false;
			}
			if (license_missing)
			{
				base_utils.ShowErrorMessage("Не поддерживается для данного типа лицензии");
				return false;
			}
			string mask_error = "";
			// The input mask must carry a delay of at least 20 seconds, as in the example in the
			// message.
			if (!op_form.check_delay_input_mask(20, out mask_error))
			{
				base_utils.ShowErrorMessage("В маске пути входных файлов необходимо задать задержку не менее 20 сек.\r\nНапример: C\\temp\\* << 20 sec");
				return false;
			}
			op_form.get_input_cb(9, ref use_cred_history_flow);
			op_form.get_input_cb(10, ref use_scam_info_flow);
			op_form.get_input_cb(8, ref sign_and_zip_in_files);
			// Saving with both flows unchecked is refused, so a saved rule has at least one flow
			// selected.
			if (!use_cred_history_flow && !use_scam_info_flow)
			{
				base_utils.ShowErrorMessage("Необходимо выставить хотя-бы один из потоков для отправки!");
				return false;
			}
			return true;
		}

		public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
		{
			bool run_result = false;
			s_proc.reset_for_new_op();
			PsDb db_con = context.get_db_con();
			List<RCNbkiFlowType> flow_types = new List<RCNbkiFlowType>();
			string user_name = input_params[1].get_filled_text();
			string send_mode = input_params[2].get_filled_text();
			bool is_test_mode = false;
			// Mode mapping example: "Тестовый" with both flags gives flows [0, 2], and "Боевой"
			// with only the scam flag gives [3].
			if (send_mode.Trim() == "Тестовый")
			{
				is_test_mode = true;
			}
			if (is_test_mode)
			{
				if (use_cred_history_flow)
				{
					flow_types.Add(new RCNbkiFlowType(0u));
				}
				if (use_scam_info_flow)
				{
					flow_types.Add(new RCNbkiFlowType(2u));
				}
			}
			else
			{
				if (use_cred_history_flow)
				{
					flow_types.Add(new RCNbkiFlowType(1u));
				}
				if (use_scam_info_flow)
				{
					flow_types.Add(new RCNbkiFlowType(3u));
				}
			}
			RcNbkiOutFileEnumerator nbkiOutFileEnumerator = new RcNbkiOutFileEnumerator(flow_types, user_name, sign_and_zip_in_files, context);
			// In foreground mode the runtime values come from the string processor, with the
			// enumerator passed along; background mode clears the inputs instead.
			if (!is_background_mode)
			{
				s_proc.fill_input_runtime_values(input_params, get_op_name(), flag_in_files_removed, flag_may_block_process, f_recvr, null, nbkiOutFileEnumerator);
			}
			else
			{
				clear_input_params();
			}
			input_params[0].get_rt_values(out var rt_vals_str);
			// A null runtime list is normalised to empty so the length checks below can run
			// without null tests.
			if (rt_vals_str == null)
			{
				rt_vals_str = new string[0];
			}
			// Filtering runs only when the enumerator reports it was not called. A file is kept if
			// it passes the credit-history check or the signed scam-info check, which gets the
			// negated sign_and_zip_in_files flag.
			if (rt_vals_str.Length != 0 && !nbkiOutFileEnumerator.get_was_called_status())
			{
				List<string> files_list = rt_vals_str.ToList();
				for (int i = 0; i < files_list.Count; i++)
				{
					if (!RCNbkiOutContext.check_is_file_cr_history(files_list[i], user_name) && !RCNbkiOutContext.check_is_scam_info_signed_file(files_list[i], user_name, !sign_and_zip_in_files))
					{
						// RemoveAt(i--) holds the index at the element that shifted into place:
						// for [a, b] with a dropped, i goes 0 → -1 → 0 and b is checked next.
						files_list.RemoveAt(i--);
					}
				}
				rt_vals_str = files_list.ToArray();
			}
			RCfData f_data = context.get_f_data();
			RCCryptoContact sender_contact = null;
			sender_contact = f_data.get_crypto_contact_by_strcode(input_params[3].get_filled_text());
			RCCryptoContact receiver_contact = null;
			receiver_contact = f_data.get_crypto_contact_by_strcode(input_params[4].get_filled_text());
			// Contacts are only cached here; a missing contact raises an exception inside the try
			// block, so it is reported as a rule error.
			if (receiver_contact != null)
			{
				receiver_contact.cache_s_conf(f_data);
			}
			if (sender_contact != null)
			{
				sender_contact.cache_s_conf(f_data);
			}
			bool start_clearance = false;
			List<RCNbkiOutResultData> forgotten_out_data = new List<RCNbkiOutResultData>();
			// With no new files the run either starts receipt clearance or resends data left over
			// from earlier runs of this rule.
			if (rt_vals_str.Length == 0)
			{
				if (db_con != null)
				{
					RCNbkiConfig current_nbki_config = new RCLocalDbConfig(db_con).get_current_nbki_config();
					start_clearance = RCNbkiRuntimeData.get_start_clearance_for_rule_id(context.get_curr_rule_id());
					if (!start_clearance)
					{
						// The age limit is the configured status update delay plus 10; for
						// example, a delay of 15 gives 25.
						forgotten_out_data = RCNbkiRuntimeData.get_forgotten_out_data(context.get_curr_rule_id(), current_nbki_config.status_update_delay_min + 10);
					}
				}
				else
				{
					start_clearance = false;
				}
			}
			RCNbkiOutContext out_context = null;
			RCNBkiOutStatusContext status_context = null;
			List<REventRuleFileError> file_errors = new List<REventRuleFileError>();
			// Nothing to send and nothing to clear: a blocking operation returns false and marks
			// the end as no new operation, while a non-blocking one returns true.
			if (rt_vals_str.Length == 0 && !start_clearance && forgotten_out_data.Count <= 0)
			{
				if (flag_may_block_process)
				{
					run_result = false;
					context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
				}
				else
				{
					run_result = true;
				}
				s_proc.end_op();
				return run_result;
			}
			try
			{
				f_data.get_active_notificators(out var all_notifyes, RCNotifyType.NOTIFY_TYPE_NBKI);
				if (receiver_contact == null)
				{
					throw new SystemException("Не удаётся идентифицировать получателя в имеющихся СКЗИ.");
				}
				if (sender_contact == null)
				{
					throw new SystemException("Не удаётся идентифицировать отправителя в имеющихся СКЗИ.");
				}
				// Receipt checking counts as a successful operation only when kvit_processed
				// reports that a receipt was handled.
				if (start_clearance)
				{
					bool kvit_processed = false;
					status_context = new RCNBkiOutStatusContext(context, flow_types, db_con, all_notifyes, sender_contact, context.get_curr_rule_id());
					status_context.check_kvit_flows(out kvit_processed);
					if (kvit_processed)
					{
						context.inc_succ_op_count();
						context.flush_virtual_events();
					}
				}
				else if (rt_vals_str.Length != 0 || forgotten_out_data.Count > 0)
				{
					context.inc_succ_op_count();
					context.flush_virtual_events();
					out_context = new RCNbkiOutContext(TrGlobal.ProgDataAppDir, context, user_name, flow_types, db_con, all_notifyes, result_secondary.get_filled_text(), input_params[5].get_filled_text(), sign_and_zip_in_files, context.get_curr_rule_id());
				}
				for (int j = 0; j < rt_vals_str.Length; j++)
				{
					string error_text = "";
					RCNbkiOutResultData packetData = null;
					List<string> processed_files = new List<string>();
					bool processed_ok = out_context.process_es_out(rt_vals_str[j], out processed_files, sender_contact, receiver_contact, out error_text, out packetData);
					// The source file goes first, so error reports and deletion cover it together
					// with any files produced from it.
					processed_files.Insert(0, rt_vals_str[j]);
					if (!processed_ok)
					{
						REventRuleFileError file_error = new REventRuleFileError(f_recvr, context, error_text, processed_files);
						file_error.log();
						file_errors.Add(file_error);
						// With file backup enabled, a failed file is logged and skipped and the
						// run still succeeds; otherwise the error is recorded and the loop stops.
						if (context.get_rule_use_file_backup())
						{
							run_result = true;
							continue;
						}
						run_result = false;
						context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, error_text);
						break;
					}
					packetData.get_files_to_initial_backup(out var filesToBackup, out var destDirName);
					for (int k = 0; k < filesToBackup.Count; k++)
					{
						RCRuntimeStore store = new RCRuntimeStore(Path.GetFileName(filesToBackup[k]), "", "", DateTime.Now, destDirName);
						// The result descriptor turns each backup file name into one destination
						// path; any other count is treated as an internal error and caught below.
						s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, store, add_files: false);
						result.get_rt_values(out var backup_paths);
						if (backup_paths.Length != 1)
						{
							throw new SystemException("Внутрення ошибка выполнения правила");
						}
						new REventTraceDisk("RCRuleOperationNbkiOut, копирование в бэкап - " + backup_paths[0], true);
						// An existing backup with the same path is overwritten.
						File.Copy(filesToBackup[k], backup_paths[0], overwrite: true);
						packetData.add_backup_initial_files_stat(backup_paths[0]);
						s_proc.add_result_stat(backup_paths[0]);
					}
					packetData.update_report_to_cache();
					packetData.race_event(context);
					// Input deletion goes through the file recoverer when file backup is on, so
					// deleted inputs can be restored.
					if (flag_in_files_removed)
					{
						for (int l = 0; l < processed_files.Count; l++)
						{
							if (File.Exists(processed_files[l]))
							{
								new REventTraceDisk("RCRuleOperationNbkiOut, удаляем входной файл - " + processed_files[l], true);
								if (context.get_rule_use_file_backup())
								{
									f_recvr.make_safe_delete(processed_files[l]);
								}
								else
								{
									File.Delete(processed_files[l]);
								}
							}
						}
						REventFileDel.REventFileDel_generate(processed_files.ToArray(), context);
					}
					run_result = true;
				}
			}
			catch (SystemException ex)
			{
				new RexBaseException(ex);
				run_result = false;
				f_recvr.set_input_rule_files_reason_text(ex.Message);
				context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, ex.Message);
			}
			finally
			{
				// Notifications, including the per-file errors collected above, are sent even when
				// the loop stopped early or threw.
				if (out_context != null)
				{
					out_context.send_notifyes_on_out_proc_errors(input_params[0].get_filled_text(), file_errors, is_test_mode);
					out_context.send_notifyes(is_test_mode, forgotten_out_data);
				}
				if (status_context != null)
				{
					status_context.send_notifyes(is_test_mode);
				}
			}
			s_proc.end_op();
			return run_result;
		}
	}
}
