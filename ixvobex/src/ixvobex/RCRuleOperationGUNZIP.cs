/*
 * Decompresses GZIP files. try_run maps each input path to an output path built from the result
 * mask, then gzip_unpack writes each output through a temporary file. Output names come from the
 * string processor in N-on-N mode, optionally fed with per-file report dates, and must match the
 * inputs one to one. A failed file is logged and skipped in file-backup mode; otherwise the run
 * stops with an error. Successful inputs are removed when flag_in_files_removed is set, which the
 * constructor does. gzip_unpack_msg decompresses the same way but reports failure through a return
 * value and message instead of an exception.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Collections.Generic;
using System.IO.Compression;

namespace ixvobex
{
	internal class RCRuleOperationGUNZIP : RCRuleOperationBase
	{
		public RCRuleOperationGUNZIP()
		{
			op_name_idx = 18;
			op_info = "GZIP_UNPACK\r\n - расжатие (GZIP) одного или нескольких файлов\r\nВходные параметры:\r\n параметр 1 - список файлов.\r\n    Тип:Файловый, список.\r\nРезультат:\r\n    Тип:Файловый, список.\r\n  путь назначения. задаётся\r\n  через <RES_NAME>,<RES_EXT>";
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
			RCRuleOperationGUNZIP rCRuleOperationGUNZIP = new RCRuleOperationGUNZIP();
			rCRuleOperationGUNZIP.copy_base_class_params_from(this);
			return rCRuleOperationGUNZIP;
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
		/// Reads the whole compressed file into memory and inflates it in 1024-byte chunks into a
		/// temp file. f_out is replaced only after that, so a decoding error leaves f_out as it
		/// was. Any error is rethrown as SystemException with the original message appended.
		/// </summary>
		public static void gzip_unpack(string f_in, string f_out)
		{
			string tempFileName = Path.GetTempFileName();
			// Path.GetTempFileName creates an empty file. It is deleted so that FileMode.CreateNew
			// below, which fails on an existing file, can create it again.
			if (File.Exists(tempFileName))
			{
				File.Delete(tempFileName);
			}

			try
			{
				Stream stream = new MemoryStream(File.ReadAllBytes(f_in));
				using (FileStream fileStream = new FileStream(tempFileName, FileMode.CreateNew))
				{
					using (GZipStream gZipStream = new GZipStream(stream, CompressionMode.Decompress, leaveOpen: false))
					{
						byte[] buffer = new byte[1024];
						int num;
						while ((num = gZipStream.Read(buffer, 0, buffer.Length)) > 0)
						{
							fileStream.Write(buffer, 0, num);
						}
					}
					fileStream.Flush();
				}
				// File.Move does not overwrite, so an existing output is deleted first;
				// File.Delete does nothing when the file is absent.
				File.Delete(f_out);
				File.Move(tempFileName, f_out);
			}
			catch (Exception ex)
			{
				throw new SystemException("Ошибка распаковки файла GZIP:" + ex.Message);
			}
			finally
			{
				// This also runs on success, but by then the move has taken the temp file away; it
				// only matters after a failure.
				if (File.Exists(tempFileName))
				{
					File.Delete(tempFileName);
				}
			}
		}

		/// <summary>
		/// Follows the same steps as gzip_unpack, but resets err_msg to empty at the start, then
		/// returns false and fills err_msg instead of throwing.
		/// </summary>
		public static bool gzip_unpack_msg(string f_in, string f_out, ref string err_msg)
		{
			err_msg = "";
			bool result = false;
			string tempFileName = Path.GetTempFileName();
			if (File.Exists(tempFileName))
			{
				File.Delete(tempFileName);
			}

			try
			{
				Stream stream = new MemoryStream(File.ReadAllBytes(f_in));
				using (FileStream fileStream = new FileStream(tempFileName, FileMode.CreateNew))
				{
					using (GZipStream gZipStream = new GZipStream(stream, CompressionMode.Decompress, leaveOpen: false))
					{
						byte[] buffer = new byte[1024];
						int num;
						while ((num = gZipStream.Read(buffer, 0, buffer.Length)) > 0)
						{
							fileStream.Write(buffer, 0, num);
						}
					}
					fileStream.Flush();
				}
				File.Delete(f_out);
				File.Move(tempFileName, f_out);
				result = true;
			}
			catch (Exception ex)
			{
				err_msg = "Ошибка распаковки файла GZIP:" + ex.Message;
			}
			finally
			{
				if (File.Exists(tempFileName))
				{
					File.Delete(tempFileName);
				}
			}

			return result;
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
					// The success counter is raised before any file is unpacked, so it counts even
					// if every file later fails.
					context.inc_succ_op_count();
					context.flush_virtual_events();
					List<KeyValuePair<int, DateTime>> list = new List<KeyValuePair<int, DateTime>>();
					// Report dates are read only when the result mask needs them. Each list entry
					// pairs an input index with the date found for it, for example (0, date of
					// values[0]).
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
					// N-on-N mode yields one output name per input. The length check below turns
					// any mismatch into a SystemException handled by the outer catch.
					s_proc.fill_res_value(this.result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_N, 0, rCRuntimeStore);
					this.result.get_rt_values(out values2);
					if (values.Length != values2.Length)
					{
						throw new SystemException("Внутрення ошибка выполнения правила");
					}
					for (int j = 0; j < values2.Length; j++)
					{
						flag = false;
						try
						{
							gzip_unpack(values[j], values2[j]);
						}
						catch (Exception ex2)
						{
							// A partial or stale output is removed. A failure to delete it is
							// ignored, so the unpack error is the one that gets logged.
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
								flag = true;
								continue;
							}
							// Without backup mode the method returns here, after closing the
							// operation with end_op, instead of reaching flag = true.
							context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, failure_reason);
							s_proc.end_op();
							return false;
						}
						REventOp rEventOp = new REventOp(context, this, REventOp.EOpEvenType.Op1on1);
						rEventOp.set_step_num(j);
						rEventOp.log();
						// Removal uses f_recvr.make_safe_delete in backup mode and File.Delete
						// otherwise, and is logged either way. The output name then goes to the
						// result statistics.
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
					// Reached only when no file stopped the run, so failures skipped in backup
					// mode still yield success.
					flag = true;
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
