/*
 * Rule operation that receives incoming archives and acknowledgements. try_run resolves the input
 * file list (through RFoivInDirEnumerator in non-SVK modes), finds the sender's crypto contact,
 * and hands each file to Cb407InContext.process_in_arch. It then copies each produced file to the
 * result mask and optionally to a backup mask, logs an operation event and removes the input. Its
 * two options are stored as XML child elements and edited as checkboxes 4 and 5 of the rule form.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;

using lkc_wf = lkcb_workflow;
using epvv_wf = epvv_workflow;

namespace ixvobex
{
   class RCRuleOperationFsfm407In : RCRuleOperationBase
   {
      public const int OP_NAME_INDEX = 52;
      /// <summary>
      /// Passed to process_in_arch and kept in sync with checkbox 5 and the put_fsfm_uv_in_arcs XML
      /// element.
      /// </summary>
      private bool put_fsfm_uv_in_arcs = false;
      /// <summary>
      /// When false, result items whose is_uv_tu() is true are not copied to the result folder;
      /// they are still copied to the backup folder.
      /// </summary>
      private bool save_uv_arch_res = true;

      public RCRuleOperationFsfm407In() : base()
      {
         op_name_idx = RCRuleOperationFsfm407In.OP_NAME_INDEX;

         op_info = "FSFM_407_IN\r\n - обработка входящих ахривов ФСФМ и Ув.о приеме отправленных по 407-п\r\n" +
                              "Входные параметры:\r\n" +
                              " параметр 1 - список файлов.\r\n    Тип:Файловый, список.\r\n" +
                              " параметр 2 - СКЗИ-сертификат отправителя.\r\n" +
                              " параметр 3 - режим приема.\r\n" +
                              "Результат:\r\n    Тип:Файловый, список.\r\n" +
                              "  путь назначения. задаётся\r\n" +
                              "  через <RES_NAME>,<RES_EXT>";
         // try_run reads these by position: 0 is the file list, 1 is the sender certificate code
         // and 2 is the receive mode.
         input_params = new RCOpArgDescriptor[3];
         input_params[0] = new RCOpArgDescriptor();
         input_params[0].arg_info = "входной список файлов. (маска)";
         input_params[0].arg_name = "Входной список файлов";
         input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
         input_params[0].is_file_type = true;
         input_params[0].is_list = true;

         input_params[1] = new RCOpArgDescriptor();
         input_params[1].arg_info = "Сертификат-отправителя";
         input_params[1].arg_name = "Сертификат-отправителя";
         input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
         input_params[1].is_file_type = false;
         input_params[1].is_list = false;

         input_params[2] = new RCOpArgDescriptor();
         input_params[2].arg_info = "Режим приема";
         input_params[2].arg_name = "Режим приема";
         input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
         input_params[2].is_file_type = false;
         input_params[2].is_list = false;
         // The receive mode defaults to the SVK flow name.
         input_params[2].fill_param_value(lkc_wf.EDocRFoivWorkFlowType.str_flow_name(lkc_wf.EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_SVK));

         result = new RCOpArgDescriptor();
         result.arg_info = "маска файла пути назначения ";
         result.arg_name = "маска файла пути назначения";
         result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
         result.is_list = true;

         result_secondary = new RCOpArgDescriptor();
         result_secondary.arg_info = "бэкап полученных файлов, маска пути файлов";
         result_secondary.arg_name = "бэкап полученных файлов, маска пути для сохранения полученных входных файлов";
         result_secondary.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
         result_secondary.is_list = true;

         // try_run reads these fields directly, not the overrides below.
         flag_in_files_removed = true;
         flag_may_block_process = true;
      }

      public override bool is_RO_flag_may_block_process()
      {
         return true;
      }
      public override bool is_RO_flag_in_files_removed()
      {
         return false;
      }
      public override RCRuleOperationBase create_copy()
      {
         // Any new option field must be copied here as well as in the XML and form methods, or
         // copied rules lose it.
         RCRuleOperationFsfm407In res_op = new RCRuleOperationFsfm407In();
         res_op.copy_base_class_params_from(this);
         res_op.save_uv_arch_res = save_uv_arch_res;
         res_op.put_fsfm_uv_in_arcs = put_fsfm_uv_in_arcs;

         return res_op;
      }
      public override void load_xml_process_child_elem(string elem_name, string elem_val)
      {
         // Boolean.Parse accepts "True" or "False" in any case and throws FormatException on other
         // text; an empty value keeps the default.
         if (elem_name == "save_uv_arch_res" && elem_val.Trim() != "")
            save_uv_arch_res = Boolean.Parse(elem_val.Trim());
		 if (elem_name == "put_fsfm_uv_in_arcs" && elem_val.Trim() != "")
            put_fsfm_uv_in_arcs = Boolean.Parse(elem_val.Trim());	
      }
      public override string get_xml_child_elems()
      {
         // bool.ToString writes "True" or "False", which load_xml_process_child_elem parses back.
         return "<save_uv_arch_res>" + save_uv_arch_res.ToString() + "</save_uv_arch_res>\r\n" +
			 "<put_fsfm_uv_in_arcs>" + put_fsfm_uv_in_arcs.ToString() + "</put_fsfm_uv_in_arcs>";
      }
      public override void init_controls(CFormRuleOpEdit op_form)
      {
         op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
         op_form.init_base_geometry(0);

         op_form.fill_extra_params_panel();

         op_form.fill_input_agr_ctrl(input_params[0], 1, false, false, false, null, null);
         op_form.fill_input_agr_ctrl(input_params[1], 2, false, false, false, null, null);
         op_form.fill_input_agr_ctrl(input_params[2], 3, false, false, false, lkc_wf.EDocRFoivWorkFlowType.get_st_flow_list(), null);
         // Checkbox indexes 4 and 5 must match the get_input_cb calls in
         // save_from_controls_childs.
         op_form.fill_input_cb(4, "Выгружать в папку результата увед.о приеме отправленных архивов (от ТУ БР)", save_uv_arch_res, true);
		 op_form.fill_input_cb(5, "Выгружать в папку результата квит.ФСФМ в виде архивов ФСФМ (со снятым КА)", put_fsfm_uv_in_arcs, true);
         op_form.fill_result_panel(result);
         op_form.fill_result_secondary_panel(result_secondary);
      }
      /// <summary>
      /// For a non-SVK mode, incoming rules for the fz chapter are checked and updated first; if
      /// that fails, an error is shown and the save stops with both options unchanged.
      /// </summary>
      public override bool save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3, PsDb db_conn, RCRule p_rule)
      {
         if (input_params[2].get_filled_text() != lkc_wf.EDocRFoivWorkFlowType.str_flow_name(lkc_wf.EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_SVK))
         {
            bool is_emu = false;
            if (input_params[2].get_filled_text() == lkc_wf.EDocRFoivWorkFlowType.str_flow_name(lkc_wf.EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_EPVV_TEST))
               is_emu = true;
            string err_msg = "";
            if (!epvv_wf.RCRFoivFactory.check_and_update_in_rules_for_rfoiv(db_conn, new epvv_workflow.EnRFoivCharterType("fz"), is_emu, out err_msg))
            {
               base_utils.ShowErrorMessage(err_msg, "");
               return false;
            }
         }

         op_form.get_input_cb(4, ref save_uv_arch_res);
		 op_form.get_input_cb(5, ref put_fsfm_uv_in_arcs);
         return true;
      }
      public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
      {
         bool res = false;
         s_proc.reset_for_new_op();
         PsDb db_conn = context.get_db_con();

         RCFileEnumerator in_files = null;
         // The mode is parsed from the parameter text; for SVK in_files stays null when passed to
         // fill_input_runtime_values.
         uint cur_rfoiv_tr_direct = lkc_wf.EDocRFoivWorkFlowType.str_to_uint(input_params[2].get_filled_text());
         if (cur_rfoiv_tr_direct != lkc_wf.EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_SVK)
         {
            if (cur_rfoiv_tr_direct == lkc_wf.EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_EPVV_TEST)
               in_files = new RFoivInDirEnumerator(db_conn, new epvv_workflow.EnRFoivCharterType("fz"), true);
            else
               in_files = new RFoivInDirEnumerator(db_conn, new epvv_workflow.EnRFoivCharterType("fz"), false);
         }

         s_proc.fill_input_runtime_values(input_params, get_op_name(),
              flag_in_files_removed, flag_may_block_process,
              f_recvr, null, in_files, null);
         string[] in_files_paths = null;
         input_params[0].get_rt_values(out in_files_paths);

         RCfData f_data = context.get_f_data();
         RCSignaContact sc_the_recv = null;
         sc_the_recv = f_data.get_scontact_by_strcode(input_params[1].get_filled_text());
         if (sc_the_recv != null)
         {
            // The signing configuration is cached on the contact before use.
            sc_the_recv.cache_s_conf(f_data);
         }
         Cb407InContext cb_407_in_рcontext = null;

         if (in_files_paths != null && in_files_paths.Length > 0)
         {
            try
            {
               // The success count and pending events are flushed before any file is processed.
               context.inc_succ_op_count();
               context.flush_virtual_events();

               // A missing sender is reported only when there are files to process, through the
               // catch below.
               if (sc_the_recv == null)
                  throw new SystemException("Не удаётся идентифицировать отправителя получателя в имеющихся СКЗИ.");
               cb_407_in_рcontext = new Cb407InContext(TrGlobal.ProgDataAppDir, db_conn, context);

               for (int i = 0; i < in_files_paths.Length; i++)
               {
                  string msg_err = "";
                  List<Cb407InContext.Cb407InResultInfo> backup_dir_file_paths_new = null;

                  // On failure with file backup enabled, the error is logged, the input file is
                  // left in place and the loop continues; otherwise processing stops with an error
                  // result.
                  if (!cb_407_in_рcontext.process_in_arch(in_files_paths[i], out msg_err, sc_the_recv, put_fsfm_uv_in_arcs, out backup_dir_file_paths_new))
                  {
                     new REventRuleFileError(f_recvr, context, msg_err, in_files_paths[i]).log();

                     if (context.get_rule_use_file_backup())
                     {
                        res = true;
                        continue;
                     }
                     else
                     {
                        res = false;
                        context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, msg_err);
                        break;
                     }
                  }

                  for (int hc = 0; hc < backup_dir_file_paths_new.Count; hc++)
                  {
                     if (save_uv_arch_res || !backup_dir_file_paths_new[hc].is_uv_tu())
                     {
                        RCRuntimeStore se = new RCRuntimeStore(Path.GetFileName(backup_dir_file_paths_new[hc].get_cached_es_f_path()), "", "", DateTime.Now, "");
                        // The result mask is filled from the file name and must resolve to exactly
                        // one path; otherwise an internal error is thrown. The copy overwrites an
                        // existing file.
                        s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, se, false);
                        string[] result_res_f_path = null;
                        result.get_rt_values(out result_res_f_path);
                        if (result_res_f_path.Length != 1)
                           throw new SystemException("Внутрення ошибка выполнения правила");
                        File.Copy(backup_dir_file_paths_new[hc].get_cached_es_f_path(), result_res_f_path[0], true);
                        backup_dir_file_paths_new[hc].set_result_f_path(result_res_f_path[0]);
                        s_proc.add_result_stat(result_res_f_path[0]);
                     }
                  }

                  //backup папка
                  if (result_secondary.get_filled_text() != "")
                  {
                     for (int hc = 0; hc < backup_dir_file_paths_new.Count; hc++)
                     {
                        // Unlike the result copy, the backup path also receives the root archive
                        // name as the fifth RCRuntimeStore value.
                        RCRuntimeStore se = new RCRuntimeStore(Path.GetFileName(backup_dir_file_paths_new[hc].get_cached_es_f_path()), "", "", DateTime.Now, backup_dir_file_paths_new[hc].get_root_fsfm_arch_name());
                        s_proc.fill_res_value(result_secondary, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, se, false);
                        string[] result_secondary_res_f_path = null;
                        result_secondary.get_rt_values(out result_secondary_res_f_path);
                        if (result_secondary_res_f_path.Length != 1)
                        {
                           throw new SystemException("Внутрення ошибка выполнения правила");
                        }
                        File.Copy(backup_dir_file_paths_new[hc].get_cached_es_f_path(), result_secondary_res_f_path[0], true);
                        backup_dir_file_paths_new[hc].set_backup_f_path(result_secondary_res_f_path[0]);
                     }
                  }

                  // Runs after both copies, so the event can include the result and backup paths
                  // stored on each item.
                  Cb407InContext.Cb407InResultInfo.generate_op_event(context, backup_dir_file_paths_new);

                  if (flag_in_files_removed)
                  {
                     // With file backup enabled, the input goes through f_recvr.make_safe_delete;
                     // otherwise it is deleted directly.
                     if (context.get_rule_use_file_backup())
                        f_recvr.make_safe_delete(in_files_paths[i]);
                     else
                        File.Delete(in_files_paths[i]);
                     new REventFileDel(in_files_paths[i], context).log();
                  }

                  res = true;
               }

            }
            catch (SystemException es)
            {
               // Any SystemException, including a missing sender or an internal error, stops the
               // remaining files and records the message as the rule's end reason.
               RexBaseException bass = new RexBaseException(es);
               res = false;

               f_recvr.set_input_rule_files_reason_text(es.Message);
               context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, es.Message);
            }
         }
         else
         {
            // With no input files, the blocking flag (set in the constructor) makes the run return
            // false with NO_NEW_OP.
            if (flag_may_block_process)
            {
               res = false;
               context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
            }
            else
               res = true;
         }

         // Reached on every path where no exception escapes, including the error and no-input
         // paths.
         s_proc.end_op();
         return res;
      }
   }
}
