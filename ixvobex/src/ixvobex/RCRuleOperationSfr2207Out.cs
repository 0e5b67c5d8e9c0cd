 /*
  * Defines a rule operation that processes responses to statement requests under SFR 2207. The
  * constructor declares five inputs, a result folder and a backup path mask; init_controls shows
  * them in the edit form, and save_from_controls_childs validates them. At run time try_run
  * expands the input mask into XML files and passes each one to Sfr2207OutContext.process_es_out,
  * then backs up, records, logs and deletes the processed files. When no input file is found and a
  * sent folder is set, RCSmevInReqDispatcher decides whether that folder is scanned instead.
  * Notifications go out in a finally block whenever the processing context was created.
  */
 using System;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;


using Npgsql;

namespace ixvobex
{
    class RCRuleOperationSfr2207Out : RCRuleOperationBase
    {
        public const int OP_NAME_INDEX = 54;

        public RCRuleOperationSfr2207Out()
            : base()
        {
            this.op_name_idx = OP_NAME_INDEX;
            this.op_info = "SFR_2207_OUT\r\n - обработка ответов на запросы выписок по СФР.2207-п";

            // try_run reads positions 0 to 4 as the input file mask, the system mnemonic, the
            // attachment folder, the local outgoing archive path and the sent folder. The
            // constructor, init_controls and try_run must keep this order.
            this.input_params = new RCOpArgDescriptor[5];

            this.input_params[0] = new RCOpArgDescriptor();
            this.input_params[0].arg_info = "Входной список файлов. (маска)";
            this.input_params[0].arg_name = "Входной список файлов";
            this.input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            this.input_params[0].is_file_type = true;
            this.input_params[0].is_list = true;

            this.input_params[1] = new RCOpArgDescriptor();
            this.input_params[1].arg_info = "Мнемоника инф. системы";
            this.input_params[1].arg_name = "Мнемоника инф. системы";
            this.input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            this.input_params[1].is_file_type = false;
            this.input_params[1].is_list = false;

            this.input_params[2] = new RCOpArgDescriptor();
            this.input_params[2].arg_info = "Папка вложений адаптера Минкомсвязи";
            this.input_params[2].arg_name = "Папка вложений адаптера Минкомсвязи";
            this.input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            this.input_params[2].is_file_type = false;
            this.input_params[2].is_list = false;

            this.input_params[3] = new RCOpArgDescriptor();
            this.input_params[3].arg_info = "Локальный путь исходящих архивов";
            this.input_params[3].arg_name = "Локальный путь исходящих архивов";
            this.input_params[3].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            this.input_params[3].is_file_type = false;
            this.input_params[3].is_list = false;

            this.input_params[4] = new RCOpArgDescriptor();
            this.input_params[4].arg_info = "Папка отправленных (/out/sent) адаптера Минкомсвязи";
            this.input_params[4].arg_name = "Папка отправленных (/out/sent) адаптера Минкомсвязи";
            this.input_params[4].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            this.input_params[4].is_file_type = false;
            this.input_params[4].is_list = false;


            // At run time this expands to exactly one path, and its directory becomes the envelope
            // output folder passed to process_es_out.
            this.result = new RCOpArgDescriptor();
            this.result.arg_info = "Папка исходящих конвертов адаптера Минкомсвязи";
            this.result.arg_name = "Папка исходящих конвертов адаптера Минкомсвязи";
            this.result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            this.result.is_list = true;

            // Optional mask; when filled, it is expanded once for each received file to give that
            // file's backup path.
            this.result_secondary = new RCOpArgDescriptor();
            this.result_secondary.arg_info = "Бэкап полученных файлов, маска пути файлов";
            this.result_secondary.arg_name = "Бэкап полученных файлов, маска пути для сохранения отправляемых файлов";
            this.result_secondary.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            this.result_secondary.is_list = true;

            // The two overrides below return true whatever these fields hold.
            this.flag_in_files_removed = true;
            this.flag_may_block_process = true;
        }

        public override bool is_RO_flag_may_block_process()
        {
            return true;
        }

        public override bool is_RO_flag_in_files_removed()
        {
            return true;
        }

        /// <summary>
        /// The new instance gets the constructor's descriptors, then copy_base_class_params_from
        /// carries over this instance's base-class settings.
        /// </summary>
        public override RCRuleOperationBase create_copy()
        {
            RCRuleOperationSfr2207Out result_op = new RCRuleOperationSfr2207Out();
            result_op.copy_base_class_params_from(this);
            return result_op;
        }

        public override void init_controls(CFormRuleOpEdit op_form)
        {
            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
            op_form.init_base_geometry(0);
            op_form.fill_extra_params_panel();


            // Positions 1 to 5 follow the order of input_params.
            op_form.fill_input_agr_ctrl(this.input_params[0], 1, false, false, false, null, null); 
            op_form.fill_input_agr_ctrl(this.input_params[1], 2, false, false, false, null, null);
            op_form.fill_input_agr_ctrl(this.input_params[2], 3, false, false, false, null, null);
            op_form.fill_input_agr_ctrl(this.input_params[3], 4, false, false, false, null, null);
            op_form.fill_input_agr_ctrl(this.input_params[4], 5, false, false, false, null, null);

            op_form.fill_result_panel(this.result);
            op_form.fill_result_secondary_panel(this.result_secondary);
        }

        /// <summary>
        /// Accepts the settings only when every check passes: a database connection with the 32 bit
        /// set in func2, a non-empty mnemonic and attachment folder, an input mask with a delay of
        /// at least 20 seconds, and an input mask ending in .xml. Each failure shows a message and
        /// returns false.
        /// </summary>
        public override bool save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3, PsDb db_conn, RCRule p_rule)
        {
            bool is_exp = true;
            if (db_conn != null)
            {
                if ((func2 & 32) > 0)
                {
                    is_exp = false;
                }
            }

            if (is_exp)
            {
                base_utils.ShowErrorMessage("Не поддерживается для данного типа лицензии", "");
                return false;
            }

            if (this.input_params[1].get_filled_text() == "" || this.input_params[2].get_filled_text() == "")
            {
                base_utils.ShowErrorMessage("Значения полей не должны быть пустыми!", "");
                return false;
            }

            string err_msg = "";
            if (!op_form.check_delay_input_mask(20, out err_msg))
            {
                base_utils.ShowErrorMessage("В маске пути входных файлов необходимо задать задержку не менее 20 сек.\r\nНапример: C\\temp\\* << 20 sec", "");
                return false;
            }

            // The out value of check_delay_input_mask must end in .xml, compared
            // case-insensitively.
            if (!err_msg.ToLower().EndsWith(".xml"))
            {
                base_utils.ShowErrorMessage("В маску пути входных файлов необходимо задать с расширением *.xml!\r\nНапример: C\\temp\\*.xml << 20 sec", "");
                return false;
            }

            return true;
        }

        /// <summary>
        /// result becomes true after each handled file, and after a failed file when file backup is
        /// on. A failure without backup sets it false and stops the loop, and a caught exception
        /// also leaves it false. s_proc.end_op runs on every path, because the method has no early
        /// return.
        /// </summary>
        public override bool try_run(ixvobex.RCWorkContext context, ixvobex.RCStrProcessor s_proc,
     ixvobex.RCFileRecoverer f_recvr, bool is_background_mode)
        {
            bool result = false;

            s_proc.reset_for_new_op();
            ixvobex.PsDb db_conn = context.get_db_con();

            s_proc.fill_input_runtime_values(this.input_params, get_op_name(), this.flag_in_files_removed, this.flag_may_block_process,
                f_recvr, null, null, null);

            string[] found_files = null;
            this.input_params[0].get_rt_values(out found_files);
            // A null expansion counts as no files.
            if (found_files == null)
                found_files = new string[0];

            RCfData p_data = context.get_f_data();

            string sys_name = this.input_params[1].get_filled_text();
            string dest_f_path = file_utils.complete_dir_path(this.input_params[2].get_filled_text().Trim());
            string f_name_mask = this.input_params[3].get_filled_text().Trim();
            string sent_dir_mask = file_utils.complete_dir_path(this.input_params[4].get_filled_text().Trim());

            List<REventRuleFileError> err_events = new List<REventRuleFileError>();

            Sfr2207OutContext es_out_proc = null;
            bool is_cba_sent_run = false;

            // With no input files, a non-empty sent folder lets RCSmevInReqDispatcher decide
            // whether a sent-folder scan runs now. It decides from the monitoring flag, the
            // configured scan period and the current rule id.
            if (found_files.Length == 0)
            {
                if (sent_dir_mask != "")
                {
                    bool flag = RCLocalDbConfig.get_smev_req_disp_evt_monitoring_on(db_conn);
                    int new_inc_relax_time = new RCLocalDbConfig(db_conn).get_current_fns311440_config().ex_sett_smev_in_scan_period_sec;
                    is_cba_sent_run = RCSmevInReqDispatcher.try_run_smev_by_rule_id(
                        flag, new_inc_relax_time, context.get_curr_rule_id(),
                        "СФР-2207, по отправленным ранее");
                }
            }

            // Processing starts when files were found or the sent-folder scan was allowed;
            // otherwise control goes to the no-new-operation branch at the end.
            if (found_files.Length != 0 || is_cba_sent_run)
            {
                try
                {
                    List<RCNotify> notifyes = null;
                    p_data.get_active_notificators(out notifyes, RCNotifyType.NOTIFY_TYPE_SFR_2207);
                    es_out_proc = new Sfr2207OutContext(db_conn,
                        ixvobex.TrGlobal.ProgDataAppDir, context);
                    es_out_proc.set_notifyes(notifyes);

                    // In the sent-folder case the success counter moves only if scan_cba_sent_dir
                    // returns true. With input files it moves before any file is processed.
                    if (is_cba_sent_run)
                    {
                        //  особый вариант, ищем в файлах sents
                        if (es_out_proc.scan_cba_sent_dir(sent_dir_mask))
                        {
                            context.inc_succ_op_count();
                            context.flush_virtual_events();
                        }
                    }
                    else 
                    {
                        context.inc_succ_op_count();
                        context.flush_virtual_events();
                    }
                    s_proc.fill_res_value(this.result, ixvobex.RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, null, false);
                    string[] res_path = null;
                    this.result.get_rt_values(out res_path);
                    // Exactly one expanded result path is required. Otherwise a SystemException is
                    // thrown, which the catch below handles like any other failure.
                    if (res_path.Length != 1)
                        throw new SystemException("Внутрення ошибка выполнения правила");

                    string cba_dest_dir_path = file_utils.get_directory_name(res_path[0]);
                    for (int i = 0; i < found_files.Length; i++)
                    {
                        string err_msg = "";
                        Es2207pSmevData in_es_info = null;
                        string cba_now_path;

                        // cba_now_path is an out value, so it is set even when processing fails;
                        // when non-empty it joins the error's file list.
                        if (!es_out_proc.process_es_out(found_files[i], out cba_now_path,
                            sys_name, dest_f_path, f_name_mask, cba_dest_dir_path, out in_es_info, out err_msg))
                        {
                            List<string> f_list = new List<string>();
                            f_list.Add(found_files[i]);
                            if (cba_now_path != "")
                                f_list.Add(cba_now_path);
                            REventRuleFileError err_ev = new REventRuleFileError(f_recvr, context,
                                err_msg, f_list);

                            err_ev.log();
                            err_events.Add(err_ev);

                            // With file backup on, the failure is recorded and the loop moves to
                            // the next file. Without backup the rule ends with an error result and
                            // the remaining files stay unprocessed.
                            if (context.get_rule_use_file_backup())
                            {

                                result = true;
                                continue;

                            }
                            else
                            {
                                result = false;
                                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, err_msg);
                                break;
                            }
                        }

                        // Responses flagged is_cft_ack_request_response are neither counted in the
                        // result statistics nor backed up. They are still written to the database,
                        // logged and deleted below.
                        if (!in_es_info.is_cft_ack_request_response)
                        {
                            s_proc.add_result_stat(in_es_info.get_cache_es_f_path());
                            if (in_es_info.has_attachment())
                                s_proc.add_result_stat(in_es_info.get_cache_att_f_path());
                        }

                        //  обработать бэкап полученных файлов
                        if (this.result_secondary.get_filled_text() != "" && !in_es_info.is_cft_ack_request_response)
                        {
                            // The backup mask is expanded with a runtime store named after the
                            // cached file, so that file name can feed the mask, and it must yield
                            // one path. When the copy reports failure, no backup path is recorded
                            // and processing of the file goes on.
                            ixvobex.RCRuntimeStore tmp_store = new ixvobex.RCRuntimeStore(Path.GetFileName(in_es_info.get_cache_es_f_path()), "", "", DateTime.Now, "");
                            s_proc.fill_res_value(this.result_secondary, ixvobex.RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, tmp_store, false);
                            string[] tmp_arr_num = null;
                            this.result_secondary.get_rt_values(out tmp_arr_num);
                            if (tmp_arr_num.Length != 1)
                                throw new SystemException("Внутрення ошибка выполнения правила");

                            if (file_utils.safe_copy_file_warn(
                                in_es_info.get_cache_es_f_path(), tmp_arr_num[0], 1, false))
                            {
                                in_es_info.set_extract_backup_es_path(tmp_arr_num[0]);
                            }

                            // The attachment, if any, gets its own backup path by expanding the
                            // same mask with the attachment's file name.
                            if (in_es_info.has_attachment())
                            {
                                //  получим имя вложения
                                tmp_store = new ixvobex.RCRuntimeStore(
                                    Path.GetFileName(in_es_info.get_cache_att_f_path()), "", "", DateTime.Now, "");
                                s_proc.fill_res_value(this.result_secondary, ixvobex.RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, tmp_store, false);
                                string[] tmp_arr_att = null;
                                this.result_secondary.get_rt_values(out tmp_arr_att);
                                if (tmp_arr_att.Length != 1)
                                    throw new SystemException("Внутрення ошибка выполнения правила");

                                if (file_utils.safe_copy_file_warn(
                                     in_es_info.get_cache_att_f_path(), tmp_arr_att[0], 1, false))
                                {
                                    in_es_info.set_extract_backup_att_path(tmp_arr_att[0]);
                                }
                            }
                        }

                        // Each processed file is written to the database and logged as an outgoing
                        // document before its inputs are deleted.
                        in_es_info.write_to_db(db_conn);
                        in_es_info.generate_log_event(context, EDocIOType.DOC_OUT);
                        // flag_in_files_removed is set true in the constructor. The cba_now_path
                        // file is deleted directly, while the input file goes through f_recvr when
                        // file backup is on; both names appear in one deletion event.
                        if (this.flag_in_files_removed)
                        {
                            List<string> f_names_list = new List<string>();
                            f_names_list.Add(found_files[i]);
                            if (cba_now_path != "")
                            {
                                f_names_list.Add(cba_now_path);
                                System.IO.File.Delete(cba_now_path);
                            }

                            if (context.get_rule_use_file_backup())
                                f_recvr.make_safe_delete(found_files[i]);
                            else
                                System.IO.File.Delete(found_files[i]);

                            REventFileDel.REventFileDel_generate(f_names_list.ToArray(), context, "");
                        }

                        result = true;
                    }
                }
                catch (SystemException base_ex)
                {
                    // An exception from setup or from the loop ends the whole run with an error
                    // result. Its message goes to the file recoverer and, when the context exists,
                    // into a notification.
                    new ixvobex.RexBaseException(base_ex);
                    result = false;
                    f_recvr.set_input_rule_files_reason_text(base_ex.Message);
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, base_ex.Message);
                    if (es_out_proc != null)
                        es_out_proc.send_notify_on_base_exception(base_ex);
                }
                finally
                {
                    //  формирование оповещения по ошибкам или по всем файлам
                    if (es_out_proc != null)
                    {
                        // Runs after success, failure or exception alike: collected per-file
                        // errors are reported first, then the processed-files notification is
                        // sent.
                        if (err_events.Count > 0)
                        {
                            es_out_proc.send_notifyes_on_proc_errors(err_events);
                        }
                        es_out_proc.send_notifyes_on_processed();
                    }
                }
            }
            else
            {
                // Nothing to process: with the block flag set, the rule reports no new operations
                // and returns false.
                if (this.flag_may_block_process)
                {
                    result = false;
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
                }
                else
                {
                    result = true;
                }
            }

            s_proc.end_op();
            return result;
        }

    }
}
