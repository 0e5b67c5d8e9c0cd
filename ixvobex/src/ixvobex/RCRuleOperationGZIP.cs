/*
 * Compresses files with GZIP, mirroring the unpack operation. try_run derives one output path per
 * input from the result mask, gzip_pack writes each output through a temporary file, and each
 * input may then be removed. Failures are logged per file. In file-backup mode the failed file is
 * skipped; otherwise the loop stops and stopped_on_error makes the run report an error.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Collections.Generic;
using System.IO.Compression;

namespace ixvobex
{
	internal class RCRuleOperationGZIP : RCRuleOperationBase
	{
		public RCRuleOperationGZIP()
		{
			op_name_idx = 17;
			op_info = "GZIP_PACK\r\n - сжатие (GZIP) одного или нескольких файлов\r\nВходные параметры:\r\n параметр 1 - список файлов.\r\n    Тип:Файловый, список.\r\nРезультат:\r\n    Тип:Файловый, список.\r\n  путь назначения. задаётся\r\n  через <RES_NAME>,<RES_EXT>";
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
			flag_in_files_removed = true;
			flag_may_block_process = true;
		}

		public override bool is_RO_flag_may_block_process()
		{
			return false;
		}

		public override bool is_RO_flag_in_files_removed()
		{
			return false;
		}

		public override RCRuleOperationBase create_copy()
		{
			RCRuleOperationGZIP rCRuleOperationGZIP = new RCRuleOperationGZIP();
			rCRuleOperationGZIP.copy_base_class_params_from(this);
			return rCRuleOperationGZIP;
		}

		public override void init_controls(CFormRuleOpEdit op_form)
		{
			op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
			op_form.init_base_geometry(0);
			op_form.fill_extra_params_panel();
			op_form.fill_input_agr_ctrl(input_params[0], 1, false, false, false, null, null);
			op_form.fill_result_panel(result);
		}

		/// <summary>
		/// Reads the entire input into memory and writes it through a GZipStream into a temp file,
		/// then replaces f_out. Errors are rethrown as SystemException carrying the original
		/// message, and the finally block removes any leftover temp file.
		/// </summary>
		protected static void gzip_pack(string f_in, string f_out)
		{
			string tempFileName = Path.GetTempFileName();
			// The temp file created by Path.GetTempFileName is removed so that FileMode.CreateNew
			// can create it again.
			if (File.Exists(tempFileName))
			{
				File.Delete(tempFileName);
			}

			try
			{
				byte[] array = File.ReadAllBytes(f_in);
				using (FileStream fileStream = new FileStream(tempFileName, FileMode.CreateNew))
				{
					// Disposing the GZipStream with leaveOpen false writes the final compressed
					// block and closes the file stream before the move below.
					using (GZipStream gZipStream = new GZipStream(fileStream, CompressionMode.Compress, leaveOpen: false))
					{
						gZipStream.Write(array, 0, array.Length);
						gZipStream.Flush();
					}
				}
				// File.Move will not replace an existing target, so the old output is deleted
				// first.
				File.Delete(f_out);
				File.Move(tempFileName, f_out);
			}
			catch (Exception ex)
			{
				throw new SystemException("Ошибка сжатия файла GZIP:" + ex.Message);
			}
			finally
			{
				if (File.Exists(tempFileName))
				{
					File.Delete(tempFileName);
				}
			}
		}

		public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
		{
			bool flag = false;
			s_proc.reset_for_new_op();
			s_proc.fill_input_runtime_values(input_params, get_op_name(), flag_in_files_removed, flag_may_block_process, f_recvr);
			string[] values = null;
			input_params[0].get_rt_values(out values);
			if (values != null && values.Length > 0)
			{
				try
				{
					// As in the unpack operation, the success counter rises before any file is
					// compressed.
					context.inc_succ_op_count();
					context.flush_virtual_events();
					List<KeyValuePair<int, DateTime>> list = new List<KeyValuePair<int, DateTime>>();
					// Per-input report dates are gathered only when the result mask refers to
					// them, and are passed to the string processor through an RCRuntimeStore.
					if (result.is_have_otch_date())
					{
						for (int i = 0; i < values.Length; i++)
						{
							DateTime outDateTime = DateTime.MinValue;
							RCFileAnalyzer.check_file_otch_date(values[i], out outDateTime);
							list.Add(new KeyValuePair<int, DateTime>(i, outDateTime));
						}
					}
					string[] values2 = null;
					RCRuntimeStore rCRuntimeStore = null;
					if (result.is_have_otch_date())
					{
						rCRuntimeStore = new RCRuntimeStore();
						rCRuntimeStore.set_doc_otch_date_list(list);
					}
					s_proc.fill_res_value(this.result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_N, 0, rCRuntimeStore);
					this.result.get_rt_values(out values2);
					// One output per input is required. A mismatch throws into the outer catch
					// before anything is compressed.
					if (values.Length != values2.Length)
					{
						throw new SystemException("Внутрення ошибка выполнения правила");
					}
					// Breaking out of the loop keeps the single end_op call at the end; the
					// returned flag is then taken from stopped_on_error.
					bool stopped_on_error = false;
					for (int j = 0; j < values2.Length; j++)
					{
						flag = false;
						try
						{
							gzip_pack(values[j], values2[j]);
						}
						catch (Exception ex2)
						{
							// The output path may hold a partial or earlier file. Deletion errors
							// are swallowed so that the compression error is the one logged.
							string failure_reason = ex2.Message;
							try
							{
								File.Delete(values2[j]);
							}
							catch (Exception)
							{
							}
							new REventRuleFileError(f_recvr, context, failure_reason, values[j]).log();
							if (context.get_rule_use_file_backup())
							{
								// In backup mode the failing file is skipped: its input stays in
								// place and the loop goes on.
								flag = true;
								continue;
							}
							context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, failure_reason);
							stopped_on_error = true;
							break;
						}
						REventOp rEventOp = new REventOp(context, this, REventOp.EOpEvenType.Op1on1);
						rEventOp.set_step_num(j);
						rEventOp.log();
						// The input is removed only after a successful compress. Backup mode
						// passes it to f_recvr.make_safe_delete and otherwise File.Delete is used;
						// both are logged as a file deletion.
						if (flag_in_files_removed)
						{
							if (context.get_rule_use_file_backup())
							{
								f_recvr.make_safe_delete(values[j]);
							}
							else
							{
								File.Delete(values[j]);
							}
							new REventFileDel(values[j], context).log();
						}
						s_proc.add_result_stat(values2[j]);
					}
					flag = !stopped_on_error;
				}
				catch (SystemException ex3)
				{
					new RexBaseException(ex3);
					flag = false;
					f_recvr.set_input_rule_files_reason_text(ex3.Message);
					context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, ex3.Message);
				}
			}
			else if (flag_may_block_process)
			{
				flag = false;
				context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
			}
			else
			{
				flag = true;
			}
			s_proc.end_op();
			return flag;
		}
	}
}
