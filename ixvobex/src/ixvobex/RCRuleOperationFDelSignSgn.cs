/*
 * Removes signatures from files chosen by a rule: each input file, or each file unpacked from an
 * input ARJ archive when del_in_arj_mode is set, is checked against the contact named by the
 * second parameter. For attached signatures the file is replaced by its unsigned content. try_run
 * drives the work: it fills runtime values, optionally calls unarj_files_to_temp_dir, checks each
 * file, then calls arch_files to pack the processed entries back into the original archive. The
 * constructor's descriptors and the XML and form methods keep del_in_arj_mode in step between
 * saved rule text, the edit form and copies.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Windows.Forms;

namespace ixvobex
{
	internal class RCRuleOperationFDelSignSgn : RCRuleOperationBase
	{
		public bool attached_mode;

		public bool del_in_arj_mode;

		/// <summary>
		/// Only the del_in_arj_mode element is read. A blank value leaves the field unchanged, and
		/// any other text that bool.Parse rejects throws FormatException.
		/// </summary>
		public override void load_xml_process_child_elem(string elem_name, string elem_val)
		{
			if (elem_name == "del_in_arj_mode" && elem_val.Trim() != "")
			{
				del_in_arj_mode = bool.Parse(elem_val.Trim());
			}
		}

		/// <summary>
		/// Writes only del_in_arj_mode; bool.ToString gives "True" or "False", which bool.Parse in
		/// load_xml_process_child_elem reads back.
		/// </summary>
		public override string get_xml_child_elems()
		{
			return "<del_in_arj_mode>" + del_in_arj_mode.ToString() + "</del_in_arj_mode>\r\n";
		}

		public RCRuleOperationFDelSignSgn()
		{
			op_name_idx = 16;
			op_info = "FDelSign_SGN (Сигнатура,Крипто-Про)\r\n - удаление подписи у одного или нескольких файлов\r\nВходные параметры:\r\n параметр 1 - список файлов.\r\n    Тип:Файловый, список.\r\n параметр 2 - абонент СКЗИ\r\n    Тип:СКЗИ.\r\n";
			// Slot 0 is the file list that try_run iterates. The filled text of slot 1 is the
			// lookup code for both kinds of contact in try_run.
			input_params = new RCOpArgDescriptor[2];
			input_params[0] = new RCOpArgDescriptor();
			input_params[0].arg_info = "входной список файлов. (маска)";
			input_params[0].arg_name = "Входной список файлов";
			input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
			input_params[0].is_file_type = true;
			input_params[0].is_list = true;
			input_params[1] = new RCOpArgDescriptor();
			input_params[1].arg_info = "абонент СКЗИ";
			input_params[1].arg_name = "абонент";
			input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_AB_SIGN;
			input_params[1].is_file_type = false;
			input_params[1].is_list = false;
			flag_in_files_removed = false;
			flag_may_block_process = true;
		}

		public override bool is_RO_flag_may_block_process()
		{
			return false;
		}

		public override bool is_RO_flag_in_files_removed()
		{
			return true;
		}

		public override RCRuleOperationBase create_copy()
		{
			// del_in_arj_mode belongs to this class, so it is set here in addition to what
			// copy_base_class_params_from copies.
			RCRuleOperationFDelSignSgn rCRuleOperationFDelSignSgn = new RCRuleOperationFDelSignSgn
			{
				del_in_arj_mode = del_in_arj_mode
			};
			rCRuleOperationFDelSignSgn.copy_base_class_params_from(this);
			return rCRuleOperationFDelSignSgn;
		}

		public override void init_controls(CFormRuleOpEdit op_form)
		{
			op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
			op_form.init_base_geometry(0);
			op_form.fill_extra_params_panel();
			// Parameter 1 goes to row 1 and parameter 2 to row 2. The checkbox on row 5 shows
			// del_in_arj_mode and is read back from the same index by save_from_controls_childs.
			op_form.fill_input_agr_ctrl(input_params[0], 1, false, false, false, null, null);
			op_form.fill_input_agr_ctrl(input_params[1], 2, false, true, false, null, null);
			op_form.fill_input_cb(5, "Снимать КА внутри файлов архива не меняя его стуктуры", del_in_arj_mode, true);
		}

		public override bool save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3, PsDb db_conn, RCRule p_rule)
		{
			// Reads back checkbox 5 filled in init_controls; nothing here reports failure, so the
			// method always returns true.
			op_form.get_input_cb(5, ref del_in_arj_mode);
			return true;
		}


		/// <summary>
		/// Extracts every entry of an ARJ archive into a new folder under
		/// &lt;_prog_data_dir&gt;\fdel_sign_sgn and returns the extracted full paths in archive
		/// order. The folder name combines a timestamp prefix with base_utils.create_file_guid().
		/// Throws SystemException when a folder cannot be created, an entry name resolves outside
		/// that folder, or the archive has no entries. The folder is left in place, because
		/// arch_files later packs from it.
		/// </summary>
		public List<string> unarj_files_to_temp_dir(string _prog_data_dir, string source_full_arch_fname)
		{
			string name = base_utils.create_file_guid();
			string path = _prog_data_dir + "\\fdel_sign_sgn";
			string time_prefix = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_");
			if (!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
				if (!Directory.Exists(path))
				{
					throw new SystemException("Не удалось инициализировать папку \"" + path + "\"");
				}
			}
			string tmp_dir = path + "\\" + time_prefix + name;
			Directory.CreateDirectory(tmp_dir);
			if (!Directory.Exists(tmp_dir))
			{
				throw new SystemException("Не удалось инициализировать папку \"" + tmp_dir + "\"");
			}
			string err_msg = "";
			// Cleanup of older subfolders under the shared parent runs on each call, after the new
			// folder exists. A cleanup problem is only logged as a warning and does not stop
			// extraction.
			file_utils.clear_subfolder_older(path, 20, "", out err_msg);
			if (err_msg != "")
			{
				new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки временной папки для FDEL_SIGN", err_msg);
			}
			CRMyArj arch = new CRMyArj(source_full_arch_fname, true);
			List<string> f_names = new List<string>();
			arch.get_f_names(out f_names, true);
			// The trailing separator makes the prefix test match whole folder names. For a tmp_dir
			// of C:\t\x, an entry resolving to C:\t\x2\a fails the test, whereas without the
			// backslash it would pass.
			string base_full_dir = Path.GetFullPath(tmp_dir + "\\");
			for (int i = 0; i < arch.get_count(); i++)
			{
				string entry_name = f_names[i];
				f_names[i] = tmp_dir + "\\" + entry_name;
				// Each entry path is resolved with Path.GetFullPath before extraction. A name such
				// as ..\a.txt resolves to the parent of tmp_dir and stops the run with an
				// exception before that entry or any later one is written.
				if (!Path.GetFullPath(f_names[i]).StartsWith(base_full_dir, StringComparison.OrdinalIgnoreCase))
				{
					throw new SystemException("Недопустимое имя файла в архиве: \"" + entry_name + "\"");
				}
				arch.extract_file_by_num(i, f_names[i]);
			}
			// The empty check follows the loop, so an empty archive still leaves an empty temp
			// folder behind.
			if (f_names.Count == 0)
			{
				throw new SystemException("архив не содержит файлов");
			}
			return f_names;
		}

		/// <summary>
		/// Runs an external program with a hidden window, waits up to 3600000 ms (one hour) and
		/// kills it if it is still running; returns its exit code, or -1 when it was killed.
		/// </summary>
		protected static int _run_proc(string exe_path, string args)
		{
			Process process = Process.Start(new ProcessStartInfo
			{
				FileName = exe_path,
				Arguments = args,
				WindowStyle = ProcessWindowStyle.Hidden
			});
			process.WaitForExit(3600000);
			if (!process.HasExited)
			{
				process.Kill();
				return -1;
			}
			return process.ExitCode;
		}

		/// <summary>
		/// Rebuilds arj_file from every file with a three-character extension in the folder of the
		/// first entry; the old archive is replaced only when the new one was built.
		/// </summary>
		protected void arch_files(string arj_file, List<string> in_files)
		{
			string arj_dir = CRMyArj.arj_dir;
			if (!File.Exists(arj_dir))
			{
				throw new SystemException("Архиватор ARJ не найден!");
			}
			if (in_files.Count == 0)
			{
				return;
			}
			// Only the folder of the first path is used. The wildcard then picks up every matching
			// file in that folder, not just those listed in in_files.
			string directoryName = Path.GetDirectoryName(in_files[0]);
			// The archive is built into a side file first, so a failed ARJ run leaves the original
			// untouched. A side file left from an earlier run is removed so that the existence
			// check below reflects this run only.
			string text = arj_file + ".new.arj";
			if (File.Exists(text))
			{
				File.Delete(text);
			}
			string text2 = "a -e ";
			text2 = text2 + "\"" + text + "\"";
			text2 = text2 + " \"" + directoryName + "\\*.???\"";
			int exit_code = _run_proc(arj_dir, text2);
			// Success needs both a zero exit code and the new archive on disk. _run_proc returns
			// -1 after a timeout kill, which also lands here.
			if (exit_code != 0 || !File.Exists(text))
			{
				if (File.Exists(text))
				{
					File.Delete(text);
				}
				throw new SystemException("Ошибка архивации файла \"" + arj_file + "\"");
			}
			// The original is deleted before the move because File.Move does not overwrite an
			// existing target.
			File.Delete(arj_file);
			File.Move(text, arj_file);
		}

		/// <summary>
		/// Returns true when every input was processed, or failed only under file-backup mode.
		/// Returns false after a logged error or a SystemException, and on an empty input list
		/// while flag_may_block_process is set. With no inputs and that flag clear, it returns true
		/// without doing anything.
		/// </summary>
		public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
		{
			bool res = false;
			s_proc.reset_for_new_op();
			s_proc.fill_input_runtime_values(input_params, get_op_name(), flag_in_files_removed, flag_may_block_process, f_recvr);
			string[] values = null;
			input_params[0].get_rt_values(out values);
			if (values != null && values.Length > 0)
			{
				try
				{
					// res is carried across inputs. A failure either resets it to true in backup
					// mode or ends the loop, so each input starts with res true.
					res = true;
					for (int i = 0; i < values.Length; i++)
					{
						List<string> files = new List<string>();
						string arg_in_file = "";
						// Archive mode applies only when the extension is .ARJ in any letter case
						// and del_in_arj_mode is on. Otherwise arg_in_file stays empty, which
						// later decides whether arch_files runs.
						if (Path.GetExtension(values[i]).ToUpper() == ".ARJ" && del_in_arj_mode)
						{
							arg_in_file = values[i];
							files = unarj_files_to_temp_dir(TrGlobal.ProgDataAppDir, arg_in_file);
						}
						else
						{
							files.Add(values[i]);
						}
						RCfData dataContainer = context.get_f_data();
						string err_msg = "";
						// The same parameter text is looked up twice. A signature-contact match
						// takes priority over a crypto contact, and with neither match each file
						// fails.
						RCCryptoContact crypto_contact_by_strcode = dataContainer.get_crypto_contact_by_strcode(input_params[1].get_filled_text());
						RCSignaConf s_conf_ptr = null;
						RCSignaContact contact_by_strcode = dataContainer.get_scontact_by_strcode(input_params[1].get_filled_text());
						// The inner loop stops at the first file whose check fails, so later
						// entries of the same archive are not processed.
						for (int j = 0; j < files.Count && res; j++)
						{
							if (contact_by_strcode != null)
							{
								contact_by_strcode.cache_s_conf(dataContainer);
								s_conf_ptr = contact_by_strcode.get_s_conf_ptr();
								RCSignaContext sign_context = new RCSignaContext();
								// Input and output are the same path, so the file is processed in
								// place.
								res = sign_context.check_file_KA_proxy(out err_msg, files[j], files[j], s_conf_ptr, out string _, out string _, out DateTime _);
							}
							else if (crypto_contact_by_strcode != null)
							{
								crypto_contact_by_strcode.cache_s_conf(dataContainer);
								string extension = Path.GetExtension(files[j]).ToLower();
								bool check_attached = false;
								// If a .sign or .sig file has its data file beside it, it is a
								// detached signature and is skipped here; the data file's own pass
								// looks for it. For example, a.xml.sign (10 characters) minus 5
								// gives a.xml. With no data file, the .sign or .sig file is
								// treated as carrying an attached signature.
								if (extension == ".sign" || extension == ".sig")
								{
									string data_file = files[j];
									if (extension == ".sign")
									{
										data_file = data_file.Substring(0, data_file.Length - 5);
									}
									else
									{
										data_file = data_file.Substring(0, data_file.Length - 4);
									}
									if (File.Exists(data_file))
									{
										continue;
									}
									check_attached = true;
								}
								if (!check_attached)
								{
									// For an ordinary file, a companion a.xml.sign is preferred
									// over a.xml.sig. If neither exists, the file itself is
									// assumed to carry the signature.
									string sign_file_name = files[j] + ".sign";
									if (!File.Exists(sign_file_name))
									{
										sign_file_name = files[j] + ".sig";
										if (!File.Exists(sign_file_name))
										{
											sign_file_name = "";
										}
									}
									if (sign_file_name != "")
									{
										// A detached signature is only verified: the data file is
										// not rewritten, and the signature file name is added to
										// the result statistics.
										res = RCCryptoContext.VerifySignFile_no_exc(sign_file_name, out err_msg);
										if (res)
										{
											s_proc.add_result_stat(sign_file_name);
										}
									}
									else
									{
										check_attached = true;
									}
								}
								if (check_attached)
								{
									// The attached check writes the unsigned content to a fresh
									// temp file, which then replaces the original. A reported
									// success without that file is turned into a failure.
									string tempFileName = Path.GetTempFileName();
									res = RCCryptoContext.VerifySignFile_no_exc_attached(files[j], tempFileName, out err_msg);
									if (res)
									{
										if (File.Exists(tempFileName))
										{
											file_utils.safely_move_file(tempFileName, files[j]);
										}
										else
										{
											res = false;
											err_msg = "Ошибка выполнения - не найден файл результата";
										}
									}
								}
							}
							else
							{
								res = false;
								err_msg = "Не могу найти связанного абонента в настройках СКЗИ RCollector!";
							}
						}
						// In backup mode a failure is logged and the run moves on to the next
						// input with res reset to true, skipping the archive rebuild and result
						// stats for that input. Otherwise the error becomes the rule result and no
						// further inputs are processed.
						if (!res)
						{
							new REventRuleFileError(f_recvr, context, err_msg, values[i]).log();
							if (context.get_rule_use_file_backup())
							{
								res = true;
								continue;
							}
							context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, err_msg);
							break;
						}
						// The archive is rebuilt only after all its extracted files passed.
						// files.Count is at least one here, because unarj_files_to_temp_dir throws
						// on an empty archive.
						if (arg_in_file != "" && files.Count > 0)
						{
							arch_files(arg_in_file, files);
						}
						REventOp op_event = new REventOp(context, this, REventOp.EOpEvenType.Op1on1);
						op_event.set_step_num(i);
						op_event.log();
						// When input removal is on, backup mode routes the delete through
						// f_recvr.make_safe_delete instead of File.Delete.
						if (flag_in_files_removed)
						{
							if (context.get_rule_use_file_backup())
							{
								f_recvr.make_safe_delete(values[i]);
							}
							else
							{
								File.Delete(values[i]);
							}
						}
						s_proc.add_result_stat(values[i]);
					}
				}
				catch (SystemException ex)
				{
					new RexBaseException(ex);
					res = false;
					f_recvr.set_input_rule_files_reason_text(ex.Message);
					context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, ex.Message);
				}
			}
			else if (flag_may_block_process)
			{
				res = false;
				context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
			}
			else
			{
				res = true;
			}
			s_proc.end_op();
			return res;
		}
	}
}
