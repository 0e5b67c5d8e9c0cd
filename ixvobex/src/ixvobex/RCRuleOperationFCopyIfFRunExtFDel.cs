/*
 * Defines three rule operations that share one run pattern: a conditional file copy, a launcher
 * for external programs, and a file delete. Each try_run calls s_proc.reset_for_new_op, fills
 * input runtime values, does its file or process work, and logs one REventOp per step. On an
 * exception it records the error in the context and in f_recvr, then calls s_proc.end_op. The copy
 * operation also keeps an RCOpFlags object that it writes to and reads from XML and edits through
 * the form's checkboxes. The delete class also has a routine that fills database tables with
 * generated file and link rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Xml;
using ZstdSharp;

namespace ixvobex
{
    /// <summary>
    /// Copy operation that writes each input file to its own result path. Macros in a path can be
    /// filled from a form that the source document selects. The inputs are optionally deleted after
    /// copying, and RCOpFlags supplies the filtering and form lookups.
    /// </summary>
    class RCRuleOperationFCopyIf : RCRuleOperationBase
    {
		/// <summary>
		/// Holds the checkbox flags and the runtime lookup data. It is rebuilt by load_from_xml and
		/// copied in create_copy, so both must stay in step with any new state added here.
		/// </summary>
		private RCOpFlags op_flags;

		public RCRuleOperationFCopyIf()
		{
			op_name_idx = 13;
			op_info = "FCOPY_F\r\n - копирование одного или нескольких файлов\r\nВходные параметры:\r\n параметр 1 - список файлов.\r\n    Тип:Файловый, список.\r\n флаги, при соблюдени которых отрабатывается процедура.\r\nРезультат:\r\n    Тип:Файловый, список.\r\n  путь назначения. задаётся\r\n  через <RES_NAME>,<RES_EXT>";
			input_params = new RCOpArgDescriptor[1];

			input_params[0] = new RCOpArgDescriptor();
			input_params[0].arg_info = "входной список файлов. (маска)";
			input_params[0].arg_name = "Входной список файлов";
			input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
			input_params[0].is_file_type = true;
			input_params[0].is_list = true;

			result = new RCOpArgDescriptor();
			result.arg_info = "маска файла пути назначения ";
			result.arg_name = "маска файла пути назначения";

			result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
			result.is_list = true;


			// These defaults mean the inputs are removed after copying and an empty input list
			// blocks the rule; both can be overridden from XML.
			flag_in_files_removed = true;
			flag_may_block_process = true;

			op_flags = new RCOpFlags();



		}


		/// <summary>
		/// Writes elements in this order: the two bool flags, the RCOpFlags block, each input
		/// descriptor tagged input_params, then the result tagged result. load_from_xml matches
		/// these names, so they must be changed together.
		/// </summary>
		public override string pack_to_xml(bool hash_mode = false)
		{
			string result = "";

			result = "<" + get_real_type_name() + ">\r\n";


			// bool.ToString gives "True" or "False", and load_from_xml compares against "True"
			// exactly.
			result += "<flag_in_files_removed>" + flag_in_files_removed.ToString() + "</flag_in_files_removed>\r\n";
			result += "<flag_may_block_process>" + flag_may_block_process.ToString() + "</flag_may_block_process>\r\n";

			result += op_flags.get_xml();


			if (input_params != null)
			{
				for (int i = 0; i < input_params.Length; i++)
				{
					result += input_params[i].pack_to_xml("input_params", hash_mode);
					result += "\r\n";
				}
			}

			if (this.result != null)
			{
				result += this.result.pack_to_xml("result", hash_mode);
				result += "\r\n";
			}

			result = result + "</" + get_real_type_name() + ">\r\n";
			return result;
		}


		/// <summary>
		/// Both descriptor fields are cleared first, so an empty string or a missing root element
		/// leaves input_params and result null. Input descriptors are appended in document order,
		/// so two input_params elements give an array of length 2.
		/// </summary>
		public override void load_from_xml(string xml_str)
		{

			this.result = null;
			input_params = null;

			if (xml_str.Trim() == "")
				return;

			XmlDocument doc = new XmlDocument();
			System.IO.StringReader sr = new System.IO.StringReader(xml_str);
			doc.Load(sr);

			// Only the first element with this type name is read; when there is none, indexing
			// yields null and the method returns.
			XmlNode node = doc.GetElementsByTagName(get_real_type_name())[0];


			if (node == null)
			{
				return;
			}


			System.Xml.XmlElement ele = null;
			for (int i = 0; i < node.ChildNodes.Count; i++)
			{


				ele = (System.Xml.XmlElement)node.ChildNodes[i];


				if (ele.Name == "flag_in_files_removed")
				{
					this.flag_in_files_removed = ele.InnerText == "True";

				}
				if (ele.Name == "flag_may_block_process")
				{
					this.flag_may_block_process = ele.InnerText == "True";

				}

				//op_flags
				if (ele.Name == "RCOpFlags")
				{
					this.op_flags = new RCOpFlags();
					this.op_flags.load_from_xml(ele.OuterXml);
				}
				

				if (ele.Name == "RCOpArgDescriptor")
				{
					//это наверное параметры входные

					if (ele.GetAttribute("field_name") == "input_params")
					{
						RCOpArgDescriptor cur_m = null;
						cur_m = new RCOpArgDescriptor(ele.OuterXml);

						if (input_params == null)
						{
							input_params = new RCOpArgDescriptor[1];
							input_params[0] = cur_m;

						}
						else
						{
							// Grows the array by one for each input_params element, copying the
							// earlier entries across.
							RCOpArgDescriptor[] new_a = new RCOpArgDescriptor[input_params.Length + 1];
							for (int m = 0; m < input_params.Length; m++)
							{
								new_a[m] = input_params[m];
							}
							new_a[input_params.Length] = cur_m;
							input_params = new_a;
						}

					}
					if (ele.GetAttribute("field_name") == "result")
					{
						result = new RCOpArgDescriptor(ele.OuterXml);
					}

				}
			}
		}



		public override bool is_RO_flag_may_block_process()
		{
			return false;
		}

		public override bool is_RO_flag_in_files_removed()
		{
			return false;
		}


		/// <summary>
		/// The base parameters are copied by copy_base_class_params_from; op_flags is rebuilt from
		/// this instance's flags so the copy gets its own object.
		/// </summary>
		public override RCRuleOperationBase create_copy()
		{
			RCRuleOperationFCopyIf result = new RCRuleOperationFCopyIf();
			result.copy_base_class_params_from(this);
			result.op_flags = new RCOpFlags(this.op_flags);
			return result;
		}





		/// <summary>
		/// Checkbox indices 1 to 6 must match the order used in init_controls. When
		/// check_validation fails, the error text is shown and false is returned, so the caller
		/// gets false and the edit is not accepted.
		/// </summary>
		public override bool save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3, PsDb db_conn, RCRule p_rule)
		{
			op_form.get_input_cb(1, ref op_flags.arch_flag_RAR);
			op_form.get_input_cb(2, ref op_flags.arch_flag_ARJ);
			op_form.get_input_cb(3, ref op_flags.ies_txt_flag);
			op_form.get_input_cb(4, ref op_flags.ies_xml_flag);
			op_form.get_input_cb(5, ref op_flags.xml_flag);
			op_form.get_input_cb(6, ref op_flags.txt_flag);
			string st_e = "";
			bool b_end = op_flags.check_validation(out st_e);
            if (!b_end)
            {
				base_utils.ShowErrorMessage(st_e);
            }
			return b_end;
		}





		public override void init_controls(CFormRuleOpEdit op_form)
		{
			op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
			op_form.init_base_geometry(4);

			op_form.fill_extra_params_panel();

			op_form.fill_input_agr_ctrl(this.input_params[0], 1, false, false, false, null, null);
			op_form.fill_input_cb(1, "Архивные файлы RAR", op_flags.arch_flag_RAR, false);
			op_form.fill_input_cb(2, "Архивные файлы ARJ", op_flags.arch_flag_ARJ, false);
			op_form.fill_input_cb(3, "ИЭС1,2-текстовые", op_flags.ies_txt_flag, false);
			op_form.fill_input_cb(4, "ИЭС1,2,ТКвит (xml)", op_flags.ies_xml_flag, false);
			op_form.fill_input_cb(5, "xml документ", op_flags.xml_flag, false);
			op_form.fill_input_cb(6, "текстовый документ", op_flags.txt_flag, false);
			op_form.fill_result_panel(result);

		}






		/// <summary>
		/// Returns true when every copy succeeded, or when there were no inputs and the operation
		/// does not block. Returns false after a copy failure without backup, an exception, or
		/// empty input on a blocking operation.
		/// </summary>
		public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
		{
			bool b_res = false;
			s_proc.reset_for_new_op();
			// Clears runtime data left in op_flags by an earlier run before the input values are
			// filled again, because op_flags is passed into fill_input_runtime_values.
			op_flags.clear_rt_data();
			s_proc.fill_input_runtime_values(this.input_params, get_op_name(), this.flag_in_files_removed, this.flag_may_block_process, f_recvr, op_flags);



			string[] file_names = null;
			input_params[0].get_rt_values(out file_names);

			if (file_names != null && file_names.Length > 0)
			{
				try
				{
					List<string> strs_to_del = new List<string>();
					bool b_copy_failed = false;
					// The success count is raised before any file is copied, so it is already
					// counted if a copy later fails.
					context.inc_succ_op_count();
					context.flush_virtual_events();

					string[] st_paths_res = null;
					// N_ON_N mode is expected to give one result path per input file. The length
					// check below turns any mismatch into an exception, which is caught at the end
					// of this method.
					s_proc.fill_res_value(this.result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_N, 0, null, true);

					this.result.get_rt_values(out st_paths_res);

					if (file_names.Length != st_paths_res.Length)
					{
						throw new System.SystemException("Внутрення ошибка выполнения правила");
					}

					for (int i = 0; i < st_paths_res.Length; i++)
					{
						// Only paths that contain form macros go through substitution. The form is
						// found by the code that get_mpso_params returns for the source document
						// of this input.
						if (RCRuntimeStore.check_form_macroses(st_paths_res[i]))
                        {
							string str_mpso = "";
							bool b_need_MPSO = false;

							RCRuntimeStore rt_stor = null;
							string st_fnm_doc = this.op_flags.get_source_doc_for(file_names[i]);
							if (op_flags.get_mpso_params(st_fnm_doc, out str_mpso, out b_need_MPSO))
                            {
								RCFormTag frm_tag = context.get_f_data().get_form_tags(false).get_tag_by_okud(str_mpso);
								if (frm_tag != null)
								{
									rt_stor = new RCRuntimeStore(frm_tag);
								}
							}

							// When no form tag was found, an empty RCRuntimeStore is still used
							// for the replacement. The warning is logged only when get_mpso_params
							// left b_need_MPSO false.
							if (rt_stor == null)
                            {
								if (!b_need_MPSO)
                                {
									string st_mess1 = "Значения для подстановки макросов не найдены в исходном документе, либо в системе не добавлена форма с соотв. кодом!\r\nВходящий файл: " + file_names[i] + "\r\nФайл пути результата: " + st_paths_res[i];
									new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Для входящего файла " + System.IO.Path.GetFileName(file_names[i]) + " не сработали подстановки макросов, связанных с формой отчетности!", "").log();
                                }

								rt_stor = new RCRuntimeStore();
							
							}

							st_paths_res[i] = rt_stor.replace_form_macroses(st_paths_res[i]);
						
						}

						// The finished path is written back into the result descriptor at the same
						// index, so later steps see the substituted value.
						st_paths_res[i] = RCOpArgDescriptor.complete_dir(st_paths_res[i]);
						this.result.replace_rt_val(st_paths_res[i], i);

						// This reset matters only for the backup branch below, which sets it to
						// true. The final value is set after the loop from b_copy_failed.
						b_res = false;
						try
						{
							// Copying a file onto itself is only logged, and the file is kept off
							// the delete list below, so the only copy is never removed.
							if (file_names[i] != st_paths_res[i])
							{
								// The third argument true lets File.Copy overwrite an existing
								// destination file.
								System.IO.File.Copy(file_names[i], st_paths_res[i], true);
							}
							else
							{
								new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Копирование файла самого в себя!", file_names[i]).log();
							}
						}
						catch (System.Exception ea)
						{
							string st_err1 = ea.Message;
							try
							{
								// Removes any partial destination file. A failure of this delete
								// is ignored so that the original copy error is the one reported.
								System.IO.File.Delete(st_paths_res[i]);

							}
							catch (System.Exception)
							{

							}
							new REventRuleFileError(f_recvr, context, st_err1, file_names[i]).log();
							// With file backup on, a failed file is skipped: it is not added to
							// the delete list or the stats, and the loop goes on. Without backup,
							// the rule is marked as failed and the loop stops. Files copied before
							// the failure still reach the deletion loop.
							if (context.get_rule_use_file_backup())
							{
								b_res = true;
								continue;
							}
							else
							{
								context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, st_err1);
								b_copy_failed = true;
								break;
							}
						}

						REventOp ee1 = new REventOp(context, this, REventOp.EOpEvenType.Op1on1);
						ee1.set_step_num(i);
						ee1.log();
						if (file_names[i] != st_paths_res[i])
							strs_to_del.Add(file_names[i]);

						s_proc.add_result_stat(st_paths_res[i]);
					}


					// Deletion runs after all copies, so no input is removed while a later copy
					// could still fail. With backup on, the file goes through
					// f_recvr.make_safe_delete instead of File.Delete.
					for (int i = 0; i < strs_to_del.Count; i++)
					{


						if (this.flag_in_files_removed)
						{
							if (context.get_rule_use_file_backup())
							{
								f_recvr.make_safe_delete(strs_to_del[i]);
							}
							else
							{

								System.IO.File.Delete(strs_to_del[i]);
							}

							new REventFileDel(strs_to_del[i], context).log();
						}

					}



					b_res = !b_copy_failed;
				}
				catch (System.SystemException a)
				{
					// Any SystemException in the block lands here, including the length-mismatch
					// exception. The rule is then marked as an error and the message is passed to
					// f_recvr.
					new RexBaseException(a);
					b_res = false;
					f_recvr.set_input_rule_files_reason_text(a.Message);
					context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, a.Message);
				}
			}
			else
			{
				//файлов на входе от операции не оказалось
				if (this.flag_may_block_process)
				{
					// An empty input list stops the rule with a NO_NEW_OP result only when the
					// operation is set to block.
					b_res = false;
					context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP);
				}
				else
				{
					//если это некритично -  возвращаем true что бы не свалиться преждевременно

					b_res = true;
				}

			}
			s_proc.end_op();

			return b_res;
		}


	}

	/// <summary>
	/// Runs one or more external commands built from the first parameter. Each command is started
	/// in turn and waited on, and the second parameter sets the timeout in seconds.
	/// </summary>
	class RCRuleOperationFRunExt : RCRuleOperationBase
	{
		public RCRuleOperationFRunExt()
		{
			op_name_idx = 14;
			op_info = "FRUNEXT\r\n - запуск внешнего приложения\r\nВходные параметры:\r\n параметр 1 - строка запуска.\r\n    Тип:строка.\r\n параметр 2 - таймаут в секундах.\r\n    Тип:целочисленный.\r\n";
			input_params = new RCOpArgDescriptor[2];

			input_params[0] = new RCOpArgDescriptor();
			input_params[0].arg_info = "строка запуска внешнего приложения";
			input_params[0].arg_name = "строка запуска внешнего приложения";
			input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
			input_params[0].is_file_type = true;
			input_params[0].is_list = true;

			input_params[1] = new RCOpArgDescriptor();
			input_params[1].arg_info = "Таймаут ожидания завершения (сек.)";
			input_params[1].arg_name = "Таймаут ожидания завершения (сек.)";
			input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_NUMBER;
			input_params[1].is_file_type = true;
			input_params[1].is_list = true;



			flag_in_files_removed = false;
			flag_may_block_process = false;
		}



		/// <summary>
		/// Both flags are reported with constant values here, and the constructor sets both to
		/// false.
		/// </summary>
		public override bool is_RO_flag_may_block_process()
		{
			return true;
		}

		public override bool is_RO_flag_in_files_removed()
		{
			return true;
		}

		/// <summary>
		/// Descriptors loaded with a single input get a second timeout parameter added here, filled
		/// with 120.
		/// </summary>
		public override void post_load_xml()
		{
			//из-за добавления второго входного параметра приходится
			//отсекать этот случай
			//если его нет - то добавляем таймаут здесь
			if (this.input_params.Length == 1)
			{
				RCOpArgDescriptor[] cur_m = new RCOpArgDescriptor[2];
				cur_m[0] = this.input_params[0];
				cur_m[1] = null;
				this.input_params = cur_m;

				input_params[1] = new RCOpArgDescriptor();
				input_params[1].arg_info = "Таймаут ожидания завершения (сек.)";
				input_params[1].arg_name = "Таймаут ожидания завершения (сек.)";
				input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_NUMBER;
				input_params[1].is_file_type = true;
				input_params[1].is_list = true;
				input_params[1].fill_param_value("120");

			}
		}



		public override RCRuleOperationBase create_copy()
		{
			RCRuleOperationFRunExt result = new RCRuleOperationFRunExt();
			result.copy_base_class_params_from(this);
			return result;
		}


		public override void init_controls(CFormRuleOpEdit op_form)
		{
			op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
			op_form.init_base_geometry(0);

			op_form.fill_extra_params_panel();

			op_form.fill_input_agr_ctrl(this.input_params[0], 1, false, false, false, null, null);
			op_form.fill_input_agr_ctrl(this.input_params[1], 2, false, false, false, null, null);
		}




		/// <summary>
		/// Splits one command line into a program and its arguments. A leading quote means the
		/// program runs to the next quote and the rest, trimmed, is the arguments: "\"my app.exe\"
		/// /q" gives "my app.exe" and "/q". Otherwise the split is at the first space: "a.exe -x y"
		/// gives "a.exe" and "-x y". A string starting with a space has n == 0 and is taken whole
		/// as the program.
		/// </summary>
		protected void get_exec_params(string in_st, out string st_exe, out string st_params)
		{
			st_exe = "";
			st_params = "";
			if (in_st.Length == 0)
			{
				throw new System.SystemException("Пустой параметр для запуска внешнего приложения");

			}

				//значит имя файла начинается с ковыки от файла до ковычки - имя файла
				//всё после - параметры
			if (in_st[0] == '\"')
			{
				// Searching from index 1 skips the opening quote; with no closing quote an
				// exception is thrown.
				int n__end_n = in_st.IndexOf('\"', 1);
				if (n__end_n == -1)
				{
					throw new System.SystemException("Не найдена закрывающая ковычка в имени файла для запуска вн.приложения");
				}
				st_exe = in_st.Substring(1, n__end_n - 1);
				st_params = in_st.Substring(n__end_n + 1).Trim();
			}
			else
			{
				//имя файла до первого пробела - всё остальное - параметры
				int n = in_st.IndexOf(' ');
				if (n > 0)
				{
					st_exe = in_st.Substring(0, n);
					st_params = in_st.Substring(n + 1);
				}
				else
				{
					st_exe = in_st;
				
				}
			}

		}


		/// <summary>
		/// Returns true only when every command ran. The first exception stops the remaining
		/// commands, but any programs already started stay started.
		/// </summary>
		public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
		{
			bool b_res = false;
			s_proc.reset_for_new_op();
			try
			{

				// The default is 60 seconds. A second parameter of "30" gives 30, so the wait is
				// 30000 ms; "0", "-5" or text that does not parse keeps 60.
				int n_timeout_s = 60;

				if (input_params == null || input_params.Length == 0 || input_params[0].get_filled_text() == "")
				{
					throw new System.SystemException("Внутрення ошибка выполнения правила");
				}


				string st_exe = this.input_params[0].get_filled_text();
				if (input_params.Length > 1)
				{
					//если что-то нелогичное или конвертация не прошла - то оставляем в 60 
					//при успешном значении перезаписывается значением секунд
					int n_parsed_s;
					if (int.TryParse(this.input_params[1].get_filled_text(), out n_parsed_s) && n_parsed_s > 0)
					{
						n_timeout_s = n_parsed_s;
					}
				}

				List<string> list_exe_st;
				// The filled text can expand into several command strings, and each one becomes a
				// separate step.
				s_proc.parse_app_exec_str(st_exe, out list_exe_st);


				for (int i = 0; i < list_exe_st.Count; i++)
				{
					string exe_prog, exe_params;
					string cur_str = list_exe_st[i];
					get_exec_params(cur_str, out exe_prog, out exe_params);
					
					// The program path must name an existing file before Process.Start is called;
					// otherwise this step throws.
					if (!System.IO.File.Exists(exe_prog))
					{
						throw new System.SystemException("Не могу найти файл: "+exe_prog);
					}

					System.Diagnostics.Process pss = System.Diagnostics.Process.Start(exe_prog, exe_params);
					//ждём тайм-аут
					bool b_All_End = true;
					if (pss != null)
					{
						// WaitForExit returns false when the timeout runs out. The process is then
						// killed and a warning is logged, but the step still counts as done and
						// the loop goes on.
						b_All_End = pss.WaitForExit(1000 * n_timeout_s);

						if (!b_All_End)
						{
							pss.Kill();
						}
					}
					else
                    {
						// A null process from Process.Start is treated as a launch failure and
						// throws.
						throw new System.SystemException("Не могу запустить процесс: " + exe_prog + ",\r\n с параметрами:"+exe_params);
                    }
					if (!b_All_End)
					{
						new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Дочерний процесс был принудительно завершен по таймауту", "Вызов '" + exe_prog + "' принудительно завершен по таймауту").log();
					}

					REventOp ee1 = new REventOp(context, this, REventOp.EOpEvenType.Op1on1);
					ee1.str_exec = cur_str;
					ee1.full_step_count = list_exe_st.Count;

					ee1.set_step_num(i);
					ee1.log();
				}

				// The success count and the flush of virtual events happen only after all commands
				// have been handled.
				context.inc_succ_op_count();
				context.flush_virtual_events();

				b_res = true;
			}
			catch (System.SystemException a)
			{
				new RexBaseException(a);
				b_res = false;
				f_recvr.set_input_rule_files_reason_text(a.Message);
				context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, a.Message);
			}

			s_proc.end_op();

			return b_res;
		}

	}

	/// <summary>
	/// Deletes every file in the input list. An empty list blocks the rule by default.
	/// </summary>
	class RCRuleOperationFDel : RCRuleOperationBase
	{
		public RCRuleOperationFDel()
		{
			op_name_idx = 15;
			op_info = "FDel\r\n - удаление одного или нескольких файлов\r\nВходные параметры:\r\n параметр 1 - список файлов.\r\n    Тип:Файловый, список.\r\n";
			input_params = new RCOpArgDescriptor[1];

			input_params[0] = new RCOpArgDescriptor();
			input_params[0].arg_info = "входной список файлов. (маска)";
			input_params[0].arg_name = "Входной список файлов";
			input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
			input_params[0].is_file_type = true;
			input_params[0].is_list = true;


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
			RCRuleOperationFDel result = new RCRuleOperationFDel();
			result.copy_base_class_params_from(this);
			return result;
		}





		public override void init_controls(CFormRuleOpEdit op_form)
		{
			op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
			op_form.init_base_geometry(0);

			op_form.fill_extra_params_panel();

			op_form.fill_input_agr_ctrl(this.input_params[0], 1, false, false, false, null, null);
		}



		/// <summary>
		/// Fills the database with generated rows. It writes 30000 s_files rows (600 × 50), with
		/// every third index (i % 3 == 0) marked by the "G-" prefix and "K-" otherwise. It then
		/// writes 600 s_tr_files rows and links each one to 50 file ids. Informational events are
		/// logged at the start and the end.
		/// </summary>
		public void test_flush_msg_files(PsDb db)
		{

			new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, "Заполняем MSG начало", "").log();
			System.Random r = new System.Random();
			int n_ins_tr_s = 600;
			List<int> n_files_all = new System.Collections.Generic.List<int>(); 
			// Starts at 30000 and goes up by one per file row; "D6" formats it to six digits, for
			// example 030000.
			int n_tg = 30000;
			for (int i = 0; i < n_ins_tr_s * 50; i++)
            {
				bool b_out = false;
				if (i % 3 == 0)
					b_out = true;
				int file_id = (int)db.get_seq_and_incr("s_files_file_id_seq");
				n_files_all.Add(file_id);
				System.DateTime date_new = DateTime.UtcNow + TimeSpan.FromSeconds(i);
				string st_doc_nom;
				if (b_out)
					st_doc_nom = "G-";
				else
					st_doc_nom = "K-";

				st_doc_nom += "0409101";

				string st_q1 = "INSERT INTO s_files(file_id, dt_create, f_short_name, f_path, doc_date, str_doc_req,doc_internal_type, tag_id, str_proc_res, proc_status, s_rule_id,s_rule_str_name, io_type,file_guid) VALUES (" + file_id.ToString()
					+ ", " + sql_utils.DateTime_ToSqlDateTimeStr(DateTime.UtcNow, true) + ",:param01,:param02,"
					+ sql_utils.DateTime_ToSqlDateTimeStr(date_new, true) + ",'" + st_doc_nom + "',  " + (101).ToString() + ",24,NULL," + ((int)0).ToString() + ",NULL,NULL,0,'" + (n_tg).ToString("D6") + "')";

				//IOType: 0-err, 1 out, -1 inp

				string st_param2;
				if (b_out)
					st_param2 = ".G" + (i % 10).ToString() + "1";
				else
					st_param2 = ".K" + (i % 10).ToString() + "1";
				// The two strings fill :param01 and :param02 in that order, which is the short
				// name and then the path.
				db.do_command_query_par(st_q1, new string[] { "230" + file_id.ToString() + st_param2, @"C:\12temp_" + file_id.ToString() }, true, true);
				n_tg++;

			}
			for (int j = 0; j < n_ins_tr_s; j++)
			{
				int tf_id = (int)db.get_seq_and_incr("s_files_file_id_seq");
				System.DateTime date_new = DateTime.UtcNow + TimeSpan.FromSeconds(j);

				string st_q1 = "INSERT INTO  s_tr_files(tr_file_id, crea_time, crea_time_rex, evt_time, deliv_status, rex_addr, f_path, f_short_name, rex_message_id, io_type, s_rule_id, s_rule_str_name, rex_from, rex_sb)  VALUES ("
				 + tf_id.ToString() + "," + sql_utils.DateTime_ToSqlDateTimeStr(date_new, true)
				+ ",NULL,NULL,"  + ((int)0).ToString() + ",NULL,:param01,:param02,NULL,0,NULL,NULL,NULL,NULL)";
				db.do_command_query_par(st_q1, new string[] { @"C:\temp" + tf_id.ToString(), @"fc0900_"+tf_id.ToString() + ".bin" }, true, true);

				// Each link takes a random id from the pool and removes it, so no file id is
				// linked twice. 600 × 50 uses up all 30000 ids exactly. When the pool holds two or
				// fewer ids, index 0 is taken.
				for (int k = 0; k < 50; k++)
                {
					int n_rnd_idx = -1;

					int n_3 = 0;
					if (n_files_all.Count > 2)
						n_3 = r.Next(0, n_files_all.Count);
					n_rnd_idx = n_files_all[n_3];
					n_files_all.RemoveAt(n_3);

					st_q1 = "INSERT INTO s_files2tr(file_id, tr_file_id) VALUES (" + n_rnd_idx.ToString() + "," + tf_id.ToString() + ")";

					db.do_command_query(st_q1, true, true);

				}
			}

			int n_qrsync = (int)db.get_seq_and_incr("files_state_seq");


			new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, "Заполняем MSG конец", "").log();

		}
	
	/// <summary>
	/// Unlike the copy operation, this passes no RCOpFlags to fill_input_runtime_values.
	/// </summary>
	public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
	{
		bool b_res = false;
		s_proc.reset_for_new_op();

		s_proc.fill_input_runtime_values(this.input_params, get_op_name(), this.flag_in_files_removed, this.flag_may_block_process, f_recvr);

		string[] file_names = null;
		input_params[0].get_rt_values(out file_names);

		if (file_names != null && file_names.Length > 0)
		{
			try
			{
				// The result is set to true before the loop. An exception in any delete stops the
				// loop, sets it back to false, and leaves the files already deleted removed.
				b_res = true;
				for (int i = 0; i < file_names.Length; i++)
				{

					// File.Delete does not throw when the file does not exist, so a path that is
					// already gone still counts as a step and is added to the stats.
					System.IO.File.Delete(file_names[i]);


					REventOp ee1 = new REventOp(context, this, REventOp.EOpEvenType.Op1on1);
					ee1.set_step_num(i);
					ee1.log();
					s_proc.add_result_stat(file_names[i]);
				}


			}
			catch (System.SystemException a)
			{
				new RexBaseException(a);
				b_res = false;
				f_recvr.set_input_rule_files_reason_text(a.Message);
				context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, a.Message);
			}

		}
		else
		{
			//файлов на входе от операции не оказалось
			if (this.flag_may_block_process)
			{
				b_res = false;
				context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP);
			}
			else
			{
				//если это некритично -  возвращаем true что бы не свалиться преждевременно

				b_res = true;
			}

		}
		s_proc.end_op();

		return b_res;
	}

	}
}
