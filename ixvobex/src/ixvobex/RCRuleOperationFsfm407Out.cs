/*
 * Packs outgoing 407-P reply files into transport archives for a chosen recipient contact.
 * Optionally it backs up the inputs and the archives, delivers the archives and deletes the
 * inputs. The constructor and post_load_xml set up four positional input parameters plus a primary
 * and a secondary result mask. init_controls and save_from_controls_childs move five mode flags
 * between the edit form and the fields, and load_xml_process_child_elem and get_xml_child_elems
 * store the same flags as XML. At run time try_run groups the files picked by a
 * Cb407OutFileEnumerator by archive key and hands each group to Fsfm407OutContext.arch_new_files
 * before copying, logging and deleting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using lkcb_workflow;

namespace ixvobex
{
	internal class RCRuleOperationFsfm407Out : RCRuleOperationBase
	{
		public const int OP_NAME_INDEX = 42;

		/// <summary>
		/// These flags are edited through checkbox rows 5 to 9, stored as XML child elements and
		/// passed to arch_new_files; mode_201 also goes to the file enumerator and makes try_run
		/// pack unattached files.
		/// </summary>
		private bool mode_3digit;
		private bool mode_101;
		private bool mode_201;
		/// <summary>
		/// enclose_arch and add_arch_backup start true, so a saved configuration whose XML lacks or
		/// leaves blank these elements keeps them switched on.
		/// </summary>
		private bool enclose_arch = true;
		private bool add_arch_backup = true;

		public RCRuleOperationFsfm407Out() : base()
		{
			op_name_idx = OP_NAME_INDEX;
			op_info = "FSFM_407_OUT\r\n" +
				" - упаковка ответов 407п в транспортный конверт\r\n" +
				"Входные параметры:\r\n" +
				" параметр 1 - список файлов.\r\n" +
				"    Тип:Файловый, список.\r\n" +
				" параметр 2 -  код отправителя bbbbbbbbb/nnnn/ffff (9+4+4 цифр).\r\n" +
				"    Тип:Строка\r\n" +
				" параметр 3 - сертификат получателя.\r\n" +
				"    Тип:Контакт\r\n" +
				" параметр 4 - режим отправки.\r\n" +
				"    Тип:Контакт\r\n";

			// Slots are positional: 0 is the file list, 1 the sender code, 2 the recipient
			// contact, 3 the send mode; init_controls, save_from_controls_childs and try_run all
			// read them by these indices.
			input_params = new RCOpArgDescriptor[4];
			for (int i = 0; i < 4; i++)
			{
				input_params[i] = new RCOpArgDescriptor();
			}
			input_params[0].arg_info = "входной список файлов. (маска)";
			input_params[0].arg_name = "Входной список файлов";
			input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
			input_params[0].is_file_type = true;
			input_params[0].is_list = true;
			input_params[1].arg_info = "Код отправителя:бик/номер КО/филиал(9+4+4 цифр) bbbbbbbbb/nnnn/ffff";
			input_params[1].arg_name = "Код отправителя:бик/номер КО/филиал(9+4+4 цифр) bbbbbbbbb/nnnn/ffff";
			input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
			input_params[1].is_file_type = false;
			input_params[1].is_list = false;
			input_params[2].arg_info = "абонент-получатель (ФСФМ)";
			input_params[2].arg_name = "абонент-получатель (ФСФМ)";
			input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
			input_params[2].is_file_type = false;
			input_params[2].is_list = false;
			input_params[3].arg_info = "режим отправки";
			input_params[3].arg_name = "режим отправки";
			input_params[3].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
			input_params[3].is_file_type = false;
			input_params[3].is_list = false;
			// The send mode defaults to the SVK flow name; try_run turns this text into a flow
			// type, and only SVK copies finished archives into the result folder.
			input_params[3].fill_param_value(EDocRFoivWorkFlowType.str_flow_name(EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_SVK));

			result = new RCOpArgDescriptor();
			result.arg_info = "маска пути файлов назначения";
			result.arg_name = "маска пути файлов назначения - задайте маску пути для конечных файлов отправки";
			result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
			result.is_list = true;

			// The secondary result is optional: when its filled text is empty, try_run makes no
			// backup copies at all.
			result_secondary = new RCOpArgDescriptor();
			result_secondary.arg_info = "бэкап исходных файлов, маска пути файлов";
			result_secondary.arg_name = "бэкап исходных файлов, маска пути для сохранения файлов перед упаковкой в тр.архивы";
			result_secondary.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
			result_secondary.is_list = true;

			// With flag_in_files_removed set, try_run deletes each input after a successful pack;
			// with flag_may_block_process set, an empty input list ends as "no new operation"
			// instead of success.
			flag_in_files_removed = true;
			flag_may_block_process = true;
		}

		/// <summary>
		/// Brings a loaded configuration with fewer than four parameters up to four: the first
		/// three descriptors are kept, the sender-code texts are refreshed and a send-mode
		/// parameter defaulting to SVK is added; with four or more it returns untouched.
		/// </summary>
		public override void post_load_xml()
		{
			if (input_params.Length >= 4)
			{
				return;
			}

			RCOpArgDescriptor[] input_params_new = new RCOpArgDescriptor[4];
			input_params_new[0] = input_params[0];
			input_params_new[1] = input_params[1];
			input_params_new[2] = input_params[2];

			input_params_new[1].arg_info = "Код отправителя:бик/номер КО/филиал(9+4+4 цифр) bbbbbbbbb/nnnn/ffff";
			input_params_new[1].arg_name = "Код отправителя:бик/номер КО/филиал(9+4+4 цифр) bbbbbbbbb/nnnn/ffff";

			input_params_new[3] = new RCOpArgDescriptor();
			input_params_new[3].arg_info = "Режим отправки";
			input_params_new[3].arg_name = "Режим отправки";
			input_params_new[3].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
			input_params_new[3].is_file_type = false;
			input_params_new[3].is_list = false;
			input_params_new[3].fill_param_value(EDocRFoivWorkFlowType.str_flow_name(EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_SVK));

			input_params = input_params_new;
		}

		public override RCRuleOperationBase create_copy()
		{
			// A freshly constructed instance supplies the constructor defaults, then the base
			// settings and the five mode flags are copied over them.
			RCRuleOperationFsfm407Out op = new RCRuleOperationFsfm407Out();

			op.copy_base_class_params_from(this);
			op.mode_3digit = mode_3digit;
			op.mode_101 = mode_101;
			op.mode_201 = mode_201;
			op.enclose_arch = enclose_arch;
			op.add_arch_backup = add_arch_backup;

			return op;
		}

		public override void init_controls(CFormRuleOpEdit op_form)
		{
			op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
			op_form.init_base_geometry();
			op_form.fill_extra_params_panel();

			// Rows 1 to 4 hold the input parameters; only the send-mode row gets a choice list,
			// the flow names from get_st_flow_list.
			op_form.fill_input_agr_ctrl(input_params[0], 1, false, false, false, null);
			op_form.fill_input_agr_ctrl(input_params[1], 2, false, false, false, null);
			op_form.fill_input_agr_ctrl(input_params[2], 3, false, false, false, null);
			op_form.fill_input_agr_ctrl(input_params[3], 4, false, false, false, EDocRFoivWorkFlowType.get_st_flow_list());

			// Checkbox rows 5 to 9 must stay in step with the row numbers read back by
			// get_input_cb in save_from_controls_childs, otherwise flags would be saved into the
			// wrong fields.
			op_form.fill_input_cb(5, "3 символа счетчика архива", mode_3digit, true);
			op_form.fill_input_cb(6, "переотправка при непринятии ЭС", mode_101, false);
			op_form.fill_input_cb(7, "переотправка при непринятии вложения", mode_201, true);
			op_form.fill_input_cb(8, "повторная архивация", enclose_arch, false);
			op_form.fill_input_cb(9, "добавлять в бэкап сформированные архивы", add_arch_backup, true);
			op_form.fill_result_panel(result);
			op_form.fill_result_secondary_panel(result_secondary);
		}

		public override bool save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3, PsDb db_conn, RCRule p_rule)
		{
			string ko_line = input_params[1].get_filled_text();

			string ko_numb = "";
			string ko_regn = "";
			string ko_fil = "";

			// The sender code has to parse as the nine/four/four-digit pattern before anything is
			// saved; otherwise the format is shown and the edit is rejected.
			if (!Fsfm407OutContext.parse_ko_numb_bik_regn4_fil4(ko_line, out ko_numb, out ko_regn, out ko_fil))
			{
				base_utils.ShowErrorMessage("Задайте код отправителя в виде " +
					"bbbbbbbbb/nnnn/ffff\r\nbbbbbbbbb - бик(9 цифр)\r\n" +
					"nnnn - рег.номер\r\nffff - номер филиала!");
				return false;
			}

			// Any flow other than SVK needs active outgoing nodes; the EPVV test flow is checked
			// with is_контр set, every other non-SVK flow with it cleared.
			if (input_params[3].get_filled_text() != EDocRFoivWorkFlowType.str_flow_name(EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_SVK))
			{
				bool is_контр = false;
				if (input_params[3].get_filled_text() == EDocRFoivWorkFlowType.str_flow_name(EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_EPVV_TEST))
				{
					is_контр = true;
				}

				string err_mess = "";
				if (!RCRuleOperation4512OutDb.check_out_nodes_active_for_epvv(db_conn, is_контр, out err_mess))
				{
					base_utils.ShowErrorMessage(err_mess);
					return false;
				}
			}

			op_form.get_input_cb(5, ref mode_3digit);
			op_form.get_input_cb(6, ref mode_101);
			op_form.get_input_cb(7, ref mode_201);
			op_form.get_input_cb(8, ref enclose_arch);
			op_form.get_input_cb(9, ref add_arch_backup);

			// The two resend sub-modes exclude each other; this check runs after the form values
			// were already written into the fields.
			if (mode_101 && mode_201)
			{
				base_utils.ShowErrorMessage("Нельзя задействовать одновременно разные под-режимы отправки!");
				return false;
			}

			return true;
		}

		/// <summary>
		/// The result is that of the last processed group, with a failed group counted as true
		/// while rule file backup is on; an empty input list gives false with
		/// LAST_RULE_RES_NO_NEW_OP when flag_may_block_process is set.
		/// </summary>
		public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
		{
			bool res = false;
			s_proc.reset_for_new_op();

			PsDb db_conn = context.get_db_con();
			RCFileEnumerator file_enum = null;
			// The enumerator is passed to fill_input_runtime_values for file selection and later
			// reports, through get_not_attached_files, the inputs that are handled apart from the
			// normal grouping.
			Cb407OutFileEnumerator z_enum = new Cb407OutFileEnumerator(mode_201);
			file_enum = z_enum;

			s_proc.fill_input_runtime_values(input_params, get_op_name(), flag_in_files_removed, flag_may_block_process, f_recvr, null, file_enum, null);

			string[] in_files = null;
			input_params[0].get_rt_values(out in_files);

			RCfData f_data = context.get_f_data();

			// The flow type decides below whether archives are copied into the result folder.
			uint f_type = EDocRFoivWorkFlowType.str_to_uint(input_params[3].get_filled_text());

			if (in_files != null && in_files.Length > 0)
			{
				try
				{
					string ko_bik = "";
					string ko_numb = "";
					string ko_filial = "";

					// On a parse failure the whole trimmed text goes into ko_filial and the other
					// two parts stay empty; all three values feed the context or arch_new_files.
					if (!Fsfm407OutContext.parse_ko_numb_bik_regn4_fil4(input_params[1].get_filled_text(), out ko_filial, out ko_bik, out ko_numb))
					{
						ko_filial = input_params[1].get_filled_text().Trim();
					}

					RCSignaContact sContact = null;

					sContact = f_data.get_scontact_by_strcode(input_params[2].get_filled_text());
					if (sContact != null)
					{
						sContact.cache_s_conf(f_data);
					}

					Fsfm407OutContext fsfm407_out = new Fsfm407OutContext(TrGlobal.ProgDataAppDir, db_conn, ko_bik, ko_numb, context);

					List<string> unattached_files = z_enum.get_not_attached_files();

					// The success counter and the event flush run before the contact check, so
					// they happen even when a missing contact then aborts the run through the
					// catch below.
					context.inc_succ_op_count();
					context.flush_virtual_events();

					if (sContact == null)
					{
						throw new SystemException("Не удаётся идентифицировать отправителя получателя в имеющихся СКЗИ.");
					}

					List<string> di_issue = new List<string>();
					SortedList<string, List<string>> sorted_files = new SortedList<string, List<string>>();

					// Each remaining input is grouped with its attachments under the file name
					// without extension, or under the subdirectory archive name when that is
					// non-empty. For example, a.xml with attachments b.pdf and c.pdf forms group
					// "a" = [a.xml, b.pdf, c.pdf], and two inputs sharing a subdirectory archive
					// name go into one group and so one archive.
					for (int i = 0; i < in_files.Length; i++)
					{
						if (!unattached_files.Contains(in_files[i]))
						{
							bool is_issue_found = false;
							List<string> attFiles = Cb407OutFileEnumerator.get_att_files_for_DI_file(in_files[i], out is_issue_found, false);
							// An input whose attachment lookup reports an issue joins no group and
							// is only listed for the error event.
							if (is_issue_found)
							{
								di_issue.Add(in_files[i]);
							}
							else
							{
								string k = Path.GetFileNameWithoutExtension(in_files[i]);
								string si_path = Cb407OutFileEnumerator.get_subdir_arch_f_name_from_input_file(in_files[i]);
								if (si_path != "")
								{
									k = si_path;
								}

								if (!sorted_files.ContainsKey(k))
								{
									sorted_files[k] = new List<string>();
								}
								sorted_files[k].Add(in_files[i]);
								for (int j = 0; j < attFiles.Count; j++)
								{
									sorted_files[k].Add(attFiles[j]);
								}
							}
						}
					}

					// Unattached files are packed only in mode_201, grouped under "_" unless they
					// have a subdirectory archive name; in other modes they are neither packed nor
					// deleted here.
					if (unattached_files.Count > 0 && mode_201)
					{
						for (int i = 0; i < unattached_files.Count; i++)
						{
							string custom_key = "_";

							string si_path = Cb407OutFileEnumerator.get_subdir_arch_f_name_from_input_file(unattached_files[i]);
							if (si_path != "")
							{
								custom_key = si_path;
							}

							if (!sorted_files.ContainsKey(custom_key))
							{
								sorted_files[custom_key] = new List<string>();
							}
							sorted_files[custom_key].Add(unattached_files[i]);
						}
					}

					if (di_issue.Count > 0)
					{
						string mess_issue = "Обнаружены файлы, в которых возникли ошибки первичной обработки (407-п)";
						REventRuleFileError eiss = new REventRuleFileError(f_recvr, context, mess_issue, di_issue);
						eiss.log();
						// Without rule file backup, any issue file fails the whole run: the groups
						// are cleared so nothing is packed. With backup the other groups still go
						// ahead.
						if (!context.get_rule_use_file_backup())
						{
							res = false;
							context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, mess_issue);
							sorted_files.Clear();
						}
					}

					// SortedList keeps its keys ordered, so the groups are archived in key order.
					IList<string> wk = sorted_files.Keys;

					for (int wk_i = 0; wk_i < wk.Count; wk_i++)
					{
						List<string> current_list = sorted_files[wk[wk_i]];

						string enclosure_subdir = "";

						if (current_list.Count > 0)
						{
							// The subdirectory archive name comes from the group's first file,
							// which for an attached input is the main file added before its
							// attachments.
							enclosure_subdir = Cb407OutFileEnumerator.get_subdir_arch_f_name_from_input_file(current_list[0]);
						}

						string packed_file_name = "";
						List<string> outFiles = new List<string>();
						string transFileMiddleName = "";
						string transSubDir = "";

						if (!fsfm407_out.arch_new_files(current_list, sContact, ko_filial, s_proc, mode_101, mode_201, mode_3digit,
									enclose_arch, enclosure_subdir, out packed_file_name, out outFiles, out transSubDir, out transFileMiddleName, f_type))
						{
							REventRuleFileError erfe = new REventRuleFileError(f_recvr, context, packed_file_name, current_list);
							erfe.log();

							// With backup a failed group counts as handled and the loop moves on;
							// without it the run stops at the first failed group, and later groups
							// stay unpacked and undeleted.
							if (context.get_rule_use_file_backup())
							{
								res = true;
							}
							else
							{
								res = false;
								context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, packed_file_name);
								break;
							}
						}
						else
						{
							string[] file_dirs = null;

							// For each backup file the secondary mask is filled from its name and
							// the archive's middle name and subdirectory. It must resolve to
							// exactly one path in an existing folder, or the exception ends the
							// run; a failed copy is only logged.
							if (result_secondary.get_filled_text() != "")
							{
								List<string> backup_files = new List<string>();
								backup_files.AddRange(current_list);
								if (add_arch_backup)
								{
									backup_files.AddRange(outFiles);
								}
								for (int bkp_i = 0; bkp_i < backup_files.Count; bkp_i++)
								{
									string bkp_path = backup_files[bkp_i];
									RCRuntimeStore rt_data_store = new RCRuntimeStore(Path.GetFileName(bkp_path), transFileMiddleName,
										transSubDir, DateTime.MinValue, transFileMiddleName);
									s_proc.fill_res_value(result_secondary, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, rt_data_store, false);
									result_secondary.get_rt_values(out file_dirs);
									if (file_dirs.Length != 1)
									{
										throw new SystemException("Внутренняя ошибка выполнения правила");
									}
									string exportDir = file_utils.get_directory_name(file_dirs[0]);
									if (!Directory.Exists(exportDir))
									{
										throw new SystemException("Путь для выгрузки файлов не найден (проверте правильность указания папок выгрузки):" + exportDir);
									}
									string fullOutFileName = Path.Combine(exportDir, Path.GetFileName(bkp_path));
									try
									{
										File.Copy(bkp_path, fullOutFileName, true);
									}
									catch (Exception ex)
									{
										new REvent(ex).log();
									}
								}
							}

							string export_dir = "";
							// For SVK the result mask must resolve to one existing folder and each
							// archive part is copied there; other flows only record the archive
							// paths as arch_new_files produced them.
							if (f_type == EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_SVK)
							{
								s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, null, false);
								result.get_rt_values(out file_dirs);

								if (file_dirs.Length != 1)
								{
									throw new SystemException("Внутрення ошибка выполнения правила");
								}
								export_dir = file_utils.get_directory_name(file_dirs[0]);
								if (!Directory.Exists(export_dir))
								{
									throw new SystemException("Путь для выгрузки файлов не найден (проверте правильность указания папок выгрузки):" + export_dir);
								}

								for (int oi = 0; oi < outFiles.Count; oi++)
								{
									string f_path_out = Path.Combine(export_dir, Path.GetFileName(outFiles[oi]));
									file_utils.safe_copy_file(outFiles[oi], f_path_out, 3);
									s_proc.add_result_stat(f_path_out);
								}
							}
							else
							{
								for (int oi = 0; oi < outFiles.Count; oi++)
								{
									s_proc.add_result_stat(outFiles[oi]);
								}
							}

							// With three inputs and an archive split into two parts, this yields
							// "обработано 3 файлов, сформирован архив <name>.arj (2 частей)", and
							// the extra text lists both sets of file names.
							string whole_file_mess = "407-П на отправку: " +
								"обработано " + current_list.Count + " файлов, сформирован архив " +
								transFileMiddleName + ".arj";

							if (outFiles.Count > 1)
							{
								whole_file_mess += " (" + outFiles.Count.ToString() + " частей)";
							}

							string whole_file_mess_extra = whole_file_mess + ":\r\n" +
									"Список входных файлов:\r\n";

							for (int t = 0; t < current_list.Count; t++)
							{
								whole_file_mess_extra += "   " + (t + 1).ToString() + ". " + Path.GetFileName(current_list[t]) + "\r\n";
							}

							whole_file_mess_extra += "Архивный файл на отправку " + transFileMiddleName +
									" состоит из конечных файлов:\r\n";
							for (int t = 0; t < outFiles.Count; t++)
							{
								whole_file_mess_extra += "   " + (t + 1).ToString() + ", " +
									Path.GetFileName(outFiles[t]) + "\r\n";
							}
							if (export_dir != "")
							{
								whole_file_mess_extra += "выложены в выходную папку: " + export_dir;
							}

							REventContext re = new REventContext(context, ELogLevel.UA_LOG_INFO,
									whole_file_mess, whole_file_mess_extra);
							re.log();

							// Inputs, attachments included, are removed only after a successful
							// pack: through the recoverer's make_safe_delete when backup is on,
							// otherwise with File.Delete.
							for (int iw = 0; iw < current_list.Count; iw++)
							{
								if (flag_in_files_removed)
								{
									if (context.get_rule_use_file_backup())
									{
										f_recvr.make_safe_delete(current_list[iw]);
									}
									else
									{
										File.Delete(current_list[iw]);
									}
								}
							}

							REventFileDel.REventFileDel_generate(current_list.ToArray(), context);

							res = true;
						}
					}
				}
				catch (SystemException ex)
				{
					// Only SystemException-derived errors are caught here; their message becomes
					// the recoverer's reason text and the rule's error result.
					new RexBaseException(ex);
					res = false;
					f_recvr.set_input_rule_files_reason_text(ex.Message);
					context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, ex.Message);
				}
			}
			else
			{
				// No input files is not an error; the flag only chooses between reporting no new
				// operation and plain success.
				if (flag_may_block_process)
				{
					res = false;
					context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
				}
				else
				{
					res = true;
				}
			}

			s_proc.end_op();
			return res;
		}


		/// <summary>
		/// Blank values leave a flag as it is; other text goes through bool.Parse, which accepts
		/// True or False in any case and throws on anything else.
		/// </summary>
		public override void load_xml_process_child_elem(string elem_name, string elem_val)
		{
			if (elem_name == "mode_3digit" && elem_val.Trim() != "")
			{
				mode_3digit = bool.Parse(elem_val.Trim());
			}
			if (elem_name == "mode_101" && elem_val.Trim() != "")
			{
				mode_101 = bool.Parse(elem_val.Trim());
			}
			if (elem_name == "mode_201" && elem_val.Trim() != "")
			{
				mode_201 = bool.Parse(elem_val.Trim());
			}
			if (elem_name == "enclose_arch" && elem_val.Trim() != "")
			{
				enclose_arch = bool.Parse(elem_val.Trim());
			}
			if (elem_name == "add_arch_backup" && elem_val.Trim() != "")
			{
				add_arch_backup = bool.Parse(elem_val.Trim());
			}
		}

		/// <summary>
		/// bool.ToString writes True or False, which load_xml_process_child_elem reads back
		/// unchanged.
		/// </summary>
		public override string get_xml_child_elems()
		{
			return "<mode_3digit>" + mode_3digit.ToString() + "</mode_3digit>\r\n" +
				"<mode_101>" + mode_101.ToString() + "</mode_101>\r\n" +
				"<mode_201>" + mode_201.ToString() + "</mode_201>\r\n" +
				"<enclose_arch>" + enclose_arch.ToString() + "</enclose_arch>\r\n" +
				"<add_arch_backup>" + add_arch_backup.ToString() + "</add_arch_backup>\r\n";
		}
	}
}
