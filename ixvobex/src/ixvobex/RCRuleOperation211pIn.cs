/*
 * Defines a rule operation with two file-list inputs and two path-mask outputs, and at run time
 * collects incoming responses read from an SMEV folder. try_run builds an InSmevFileEnumerator
 * from local database settings, lets the string processor resolve inputs through it, and goes on
 * only if the enumerator reports it was called. A Cb211pContext then processes the input directory
 * and, when needed, reject responses; each response it yields is parsed, its extracted file copied
 * to the result directory and optionally a backup directory, written to the database and reported
 * to notificators. reset_for_new_op and end_op bracket the run.
 */
using System.Collections.Generic;
using cb_workflow;

namespace ixvobex
{
    internal class RCRuleOperation211pIn : RCRuleOperationBase
    {
        /// <summary>
        /// Value the constructor writes into op_name_idx.
        /// </summary>
        public const int OP_NAME_INDEX = 48;
        public RCRuleOperation211pIn()
        {
            op_name_idx = OP_NAME_INDEX;
            op_info = "FNS_ED_1_1468_IN\r\n -  прием ответов по СМЭВ на запросы по пр.ФНС ЕД1-1468a в адаптере Минкомсвязи\r\n\r\nВходные параметры:\r\n параметр 1 - список файлов.\r\n    Тип:Файловый, список.\r\n";
            // Only the filled text of input 0 is read in try_run; input 1 is shown in the editor
            // at position 2.
            input_params = new RCOpArgDescriptor[2]
            {
                new RCOpArgDescriptor(),
                new RCOpArgDescriptor()
            };
            input_params[0].arg_info = "путь у папке транспорта, входящих xml конвертов. (маска)";
            input_params[0].arg_name = "Входной список файлов";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[0].is_file_type = true;
            input_params[0].is_list = true;
            input_params[1].arg_info = "путь к папке messages адаптера Минкомсвязи";
            input_params[1].arg_name = "путь к папке messages адаптера Минкомсвязи";
            input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[1].is_file_type = true;
            input_params[1].is_list = true;
            result = new RCOpArgDescriptor();
            result.arg_info = "маска пути файлов назначения";
            result.arg_name = "маска пути файлов назначения - задайте маску пути для АБС";
            result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result.is_list = true;
            result_secondary = new RCOpArgDescriptor();
            result_secondary.arg_info = "бэкап полученных файлов-ответов, маска пути файлов";
            result_secondary.arg_name = "бэкап полученных файлов-ответов, маска пути файлов";
            result_secondary.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result_secondary.is_list = true;
            // try_run passes these fields to the string processor and tests flag_may_block_process
            // in its no-input branch; the two overrides below return fixed values independently of
            // them.
            flag_in_files_removed = true;
            flag_may_block_process = true;
        }
        /// <summary>
        /// Returns true whatever flag_may_block_process holds.
        /// </summary>
        public override bool is_RO_flag_may_block_process()
        {
            return true;
        }
        /// <summary>
        /// Returns false whatever flag_in_files_removed holds; try_run itself never deletes input
        /// files.
        /// </summary>
        public override bool is_RO_flag_in_files_removed()
        {
            return false;
        }

        /// <summary>
        /// The class adds no fields of its own, so copying the base-class parameters reproduces the
        /// whole operation.
        /// </summary>
        public override RCRuleOperationBase create_copy()
        {
            RCRuleOperation211pIn op_copy = new RCRuleOperation211pIn();
            op_copy.copy_base_class_params_from(this);
            return op_copy;
        }
        /// <summary>
        /// Inputs go to form positions 1 and 2 in array order; only position 2 passes true as its
        /// first flag.
        /// </summary>
        public override void init_controls(CFormRuleOpEdit op_form)
        {
            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
            op_form.init_base_geometry(0);
            op_form.fill_extra_params_panel();
            op_form.fill_input_agr_ctrl(input_params[0], 1, false, false, false, null, null);
            op_form.fill_input_agr_ctrl(input_params[1], 2, true, false, false, null, null);
            op_form.fill_result_panel(result);
            op_form.fill_result_secondary_panel(result_secondary);
        }
        public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
        {
            bool run_result = false;
            s_proc.reset_for_new_op();
            PsDb db_con = context.get_db_con();
            // The monitoring switch and scan period come from the local database configuration and
            // are passed, together with the current rule id and the "211-П" label, to the
            // enumerator.
            bool v_usemonitor = RCLocalDbConfig.get_smev_req_disp_evt_monitoring_on(db_con);
            int evt_monitor_period = new RCLocalDbConfig(db_con).get_current_fns311440_config().ex_sett_smev_in_scan_period_sec;
            InSmevFileEnumerator file_enum = new InSmevFileEnumerator(v_usemonitor, context.get_curr_rule_id(), "211-П", evt_monitor_period);
            s_proc.fill_input_runtime_values(input_params, get_op_name(), flag_in_files_removed, flag_may_block_process, f_recvr, null, file_enum);
            RCfData r_cfdata = context.get_f_data();
            Cb211pContext ctx_211p = null;
            // A false status means nothing was enumerated; the outcome then depends on
            // flag_may_block_process alone.
            if (file_enum.get_was_called_status())
            {
                try
                {
                    string v_inp_path = input_params[0].get_filled_text();
                    s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X);
                    string[] r = null;
                    // The result mask must resolve to exactly one path; only its directory part is
                    // used, as the common destination for every extracted response file.
                    result.get_rt_values(out r);
                    if (r.Length != 1)
                    {
                        throw new System.SystemException("Внутрення ошибка выполнения правила");
                    }
                    string tmp_result_dir_path = file_utils.get_directory_name(r[0]);
                    List<RCNotify> v_notify_list;
                    r_cfdata.get_active_notificators(out v_notify_list, RCNotifyType.NOTIFY_TYPE_FNS_211);
                    ctx_211p = new Cb211pContext(db_con, TrGlobal.ProgDataAppDir, context);
                    // Notificators of type NOTIFY_TYPE_FNS_211 are attached before any processing
                    // so every later notify_entry_* call can reach them.
                    ctx_211p.set_notify_list(v_notify_list);
                    string v_err_msg = "";
                    List<string> v_tmp_events = new List<string>();
                    List<string> v_tmp_events2 = new List<string>();
                    // Fills v_tmp_events with warning texts and v_err_msg with an error text; both
                    // are logged only after all responses are handled.
                    run_result = ctx_211p.process_es_in_dir(v_inp_path, out v_tmp_events, out v_err_msg);

                    // Reject responses are processed only when the main pass returned false with
                    // no error message, and their result replaces run_result; otherwise
                    // v_tmp_events2 stays empty.
                    if (!run_result && v_err_msg == "")
                    {
                        run_result = ctx_211p.process_reject_responces(out v_tmp_events2);
                    }

                    // The operation counts as done when anything happened: for example run_result
                    // false and no warnings, but v_err_msg "x", still counts.
                    if (run_result || v_tmp_events.Count != 0 || v_tmp_events2.Count != 0 || v_err_msg != "")
                    {
                        context.inc_succ_op_count();
                        context.flush_virtual_events();
                    }

                    Es211pInSmevResp v_msg_obj = null;

                    // Drains every response the context processed in this run; a parse failure
                    // skips the copy and database write and only sends an error notification.
                    while (ctx_211p.get_next_processed_es(out v_msg_obj))
                    {
                        string v_err_msg2 = "";
                        if (v_msg_obj.parse_es_data(out v_err_msg2))
                        {
                            string v_extracted_fpath = "";
                            // Emulation test responses are logged and stored without copying any
                            // file, so dest_abs_path and backup_abs_path are not set for them.
                            if (v_msg_obj.is_emulation_test_file())
                            {
                                new REventContext(context, "Обработан новый эмуляционный ответ по потоку ФНС ЕД-1-14/68@ (СМЭВ) СМЭВ...", "Обработан новый эмуляционный ответ по потоку ФНС ЕД-1-14/68@ (СМЭВ) СМЭВ, ИдЗапрос=" + v_msg_obj.zapros_id + "\r\nРезультат обработки:" + v_msg_obj.get_st_short_res()).log();
                            }
                            else
                            {
                                v_extracted_fpath = v_msg_obj.extract_uv_out_file();
                                string v_extracted_fname = System.IO.Path.GetFileName(v_extracted_fpath);
                                if (!System.IO.Directory.Exists(tmp_result_dir_path))
                                {
                                    // Thrown inside the drain loop, so the catch below stops
                                    // handling of the remaining responses and skips the warning
                                    // and error logging after the loop.
                                    throw new System.SystemException("Не доступна папка - " + tmp_result_dir_path);
                                }

                                string v_dest_fpath = System.IO.Path.Combine(tmp_result_dir_path, v_extracted_fname);
                                if (!file_utils.safe_copy_file(v_extracted_fpath, v_dest_fpath, 1))
                                {
                                    throw new System.SystemException("Не можем скопировать файл по пути - " + v_dest_fpath);
                                }
                                string v_backup_fname = "";
                                // The backup mask is resolved per file with a runtime store
                                // holding the extracted file name, so name placeholders expand to
                                // that file; it too must yield exactly one path, of which only the
                                // directory is used.
                                if (result_secondary.get_filled_text() != "")
                                {
                                    RCRuntimeStore v_store2 = new RCRuntimeStore(System.IO.Path.GetFileName(v_extracted_fpath), "", "", System.DateTime.MinValue, "");
                                    s_proc.fill_res_value(result_secondary, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, v_store2);
                                    result_secondary.get_rt_values(out r);
                                    if (r.Length != 1)
                                    {
                                        throw new System.SystemException("Внутренняя ошибка выполнения правила");
                                    }
                                    v_backup_fname = file_utils.get_directory_name(r[0]);
                                    v_backup_fname = System.IO.Path.Combine(v_backup_fname, v_extracted_fname);
                                    // overwrite: true lets a response with a repeated name replace
                                    // the earlier backup copy.
                                    System.IO.File.Copy(v_extracted_fpath, v_backup_fname, overwrite: true);
                                }

                                string v_tmp_str = "Результат обработки ФНС: ";
                                v_tmp_str += v_msg_obj.get_st_short_res();
                                string v_msg = "Принят ответ на запрос c ИД=" + v_msg_obj.zapros_id + "\r\n" + v_tmp_str + "\r\nФайл ответа " + v_extracted_fname + " выгружен по пути: " + v_dest_fpath;
                                if (v_backup_fname != "")
                                {
                                    v_msg = v_msg + "\r\nПуть бэкапа: " + v_backup_fname;
                                }

                                // Set before flush_db_data so the stored record carries where the
                                // file went.
                                v_msg_obj.dest_abs_path = v_dest_fpath;
                                v_msg_obj.backup_abs_path = v_backup_fname;
                                new REventContext(context, "Обработан новый ответ по потоку ФНС ЕД-1-14/68@ (СМЭВ) СМЭВ...", v_msg).log();
                            }

                            v_msg_obj.flush_db_data(db_con);
                            ctx_211p.notify_entry_on_new_response(v_msg_obj);
                            // Skips the error notification meant for responses that failed to
                            // parse.
                            continue;
                        }

                        ctx_211p.notify_entry_on_new_error_response(v_msg_obj, v_err_msg2);
                    }

                    for (int i = 0; i < v_tmp_events.Count; i++)
                    {
                        new REventContext(context, ELogLevel.UA_LOG_WARN, v_tmp_events[i], v_tmp_events[i]).log();
                    }

                    for (int j = 0; j < v_tmp_events2.Count; j++)
                    {
                        new REventContext(context, ELogLevel.UA_LOG_WARN, v_tmp_events2[j], v_tmp_events2[j]).log();
                    }

                    if (v_err_msg != "")
                    {
                        new REventContext(context, ELogLevel.UA_LOG_ERROR, v_err_msg, v_err_msg).log();
                        ctx_211p.notify_entry_on_error_message(v_err_msg);
                    }
                }
                catch (System.SystemException excp)
                {
                    // Only SystemException and its subclasses reach this handler; ctx_211p is
                    // still null when the failure came before the context was built, for example
                    // from the result-mask check.
                    if (ctx_211p != null)
                    {
                        ctx_211p.notify_entry_on_error_exception(excp);
                    }

                    // The exception object is only constructed here, not thrown.
                    new RexBaseException(excp);
                    run_result = false;
                    // The message is handed to the file recoverer and the rule result marked as an
                    // error.
                    f_recvr.set_input_rule_files_reason_text(excp.Message);
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, excp.Message);
                }
            }
            else if (flag_may_block_process)
            {
                // No input: a blocking operation reports false with LAST_RULE_RES_NO_NEW_OP, a
                // non-blocking one reports true.
                run_result = false;
                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP);
            }
            else
            {
                run_result = true;
            }

            // Reached from every branch that does not throw.
            s_proc.end_op();
            return run_result;
        }
    }
}
