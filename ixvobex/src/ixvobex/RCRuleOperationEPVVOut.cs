/*
 * Sends input files as messages to ЕПВВ through an epvv_workflow.RCEpvvOutContext, either one
 * message per input file or one message for the whole batch. The constructor describes six
 * positional input parameters and a file-mask result. init_controls and save_from_controls_childs
 * move these and the envelope settings between the edit form and the object, and the XML methods
 * persist envelope_params. At run time try_run fills runtime values through the string processor,
 * sends the files, deletes the sent inputs, copies the produced message files to the result
 * directory and logs events. Its finally block removes any correlation-ID file the context left
 * behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ixvobex
{
    class RCRuleOperationEPVVOut : RCRuleOperationBase
    {
        /// <summary>
        /// Assigned to op_name_idx in the constructor to identify this operation's name.
        /// </summary>
        public const int        OP_NAME_INDEX   = 37;
        /// <summary>
        /// Envelope packing settings passed to every process_files_out call; XML loading, form
        /// saving and copying replace the object instead of changing it in place.
        /// </summary>
        public epvv_workflow.RCEpvvOutEnvelopeParams envelope_params      = new epvv_workflow.RCEpvvOutEnvelopeParams();

        protected static DateTime dt_warn_auth = DateTime.MinValue;

        public RCRuleOperationEPVVOut()
        {
            op_name_idx = OP_NAME_INDEX;

            op_info = @"EPVV_OUT
 - отправка файла(ов) на ЕПВВ через ВПБР-агент
Входные параметры:
 параметр 1 - список файлов.
    Тип:Файловый, список.
Результат:
    Тип:Файловый, список.
  путь назначения. задаётся
  через <RES_NAME>,<RES_EXT>";

            // Parameters by position: 0 input file mask, 1 files per message, 2 subject, 3 task, 4
            // account, 5 correlation chain ID. try_run and save_from_controls_childs read them by
            // these indices, so reordering breaks both.
            input_params = new RCOpArgDescriptor[6];
            input_params[0] = new RCOpArgDescriptor();
            input_params[0].arg_info = "входной список файлов. (маска)";
            input_params[0].arg_name = "Входной список файлов";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[0].is_file_type = true;
            input_params[0].is_list = true;

            input_params[1] = new RCOpArgDescriptor();
            input_params[1].arg_info = "Кол-во файлов на 1 сообщение";
            input_params[1].arg_name = "Файлов на сообщение";
            input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_NUMBER;
            input_params[1].is_file_type = true;
            input_params[1].is_list = true;

            input_params[2] = new RCOpArgDescriptor();
            input_params[2].arg_info = "Тема сообщения";
            input_params[2].arg_name = "Тема сообщения";
            input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_P5_SUBJ;
            input_params[2].is_file_type = true;
            input_params[2].is_list = true;

            input_params[3] = new RCOpArgDescriptor();
            input_params[3].arg_info = "Задача";
            input_params[3].arg_name = "Задача";
            input_params[3].arg_type = RCOpArgType.OP_ARG_TYPE_P5_TASKS;
            input_params[3].is_file_type = true;
            input_params[3].is_list = true;

            input_params[4] = new RCOpArgDescriptor();
            input_params[4].arg_info = "Учетн.запись";
            input_params[4].arg_name = "Учетн.запись";
            input_params[4].arg_type = RCOpArgType.OP_ARG_TYPE_NUMBER;
            input_params[4].is_file_type = true;
            input_params[4].is_list = true;

            input_params[5] = new RCOpArgDescriptor();
            input_params[5].arg_info = "ID связанной цепочки сообщений (или имя файла, содержащего ID)";
            input_params[5].arg_name = "ID связанной цепочки сообщений";
            input_params[5].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[5].is_file_type = true;
            input_params[5].is_list = true;

            result = new RCOpArgDescriptor();
            result.arg_info = "маска файла пути назначения (путь бэкапа файлов сообщения)";
            result.arg_name = "маска файла пути назначения (путь бэкапа файлов сообщения)";
            result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result.is_list = true;

            // Both flags are also passed to fill_input_runtime_values in try_run;
            // flag_in_files_removed decides whether sent inputs are deleted after a successful
            // send.
            flag_in_files_removed     = true;
            flag_may_block_process    = true;
        }

        /// <summary>
        /// Both flag queries return true unconditionally, whatever the fields hold.
        /// </summary>
        public override bool is_RO_flag_may_block_process()    { return true; }
        public override bool is_RO_flag_in_files_removed()     { return true; }

        /// <summary>
        /// Upgrades an array with exactly five entries, which has no correlation ID parameter, to
        /// six. It reuses entries 0–4 and appends a new sixth descriptor, so try_run's read of
        /// input_params[5] stays in range. Arrays of any other length are left as they are.
        /// </summary>
        public override void post_load_xml()
        {
            //Добавляем в конец список параметр
            if (input_params.Length == 5)
            {
                RCOpArgDescriptor[] new_input_params = new RCOpArgDescriptor[6];
                new_input_params[0] = input_params[0];
                new_input_params[1] = input_params[1];
                new_input_params[2] = input_params[2];
                new_input_params[3] = input_params[3];
                new_input_params[4] = input_params[4];

                new_input_params[5] = new RCOpArgDescriptor();
                new_input_params[5].arg_info = "ID.связанной цепочки сообщений (либо маска файла с ID)";
                new_input_params[5].arg_name = "ID.связанной цепочки сообщений";
                new_input_params[5].arg_type = RCOpArgType.OP_ARG_TYPE_NUMBER;
                new_input_params[5].is_file_type = true;
                new_input_params[5].is_list = true;

                input_params = new_input_params;
            }
        }

        /// <summary>
        /// Builds a fresh operation and copies the base-class settings, then constructs a new
        /// envelope params object from this one's instead of sharing the reference.
        /// </summary>
        public override RCRuleOperationBase create_copy()
        {
            RCRuleOperationEPVVOut cln = new RCRuleOperationEPVVOut();

            cln.copy_base_class_params_from(this);

            cln.envelope_params = new epvv_workflow.RCEpvvOutEnvelopeParams(this.envelope_params);

            return cln;
        }

        /// <summary>
        /// Only a non-empty RCEpvvOutEnvelopeParams element replaces envelope_params, parsed from
        /// the trimmed text; other elements and blank values keep the current settings.
        /// </summary>
        public override void load_xml_process_child_elem_outer(string elem_name, string elem_val)
        {
            if ((elem_name == "RCEpvvOutEnvelopeParams") && (elem_val.Trim() != ""))
            {
                envelope_params = new epvv_workflow.RCEpvvOutEnvelopeParams(elem_val.Trim());
            }
        }

        /// <summary>
        /// The envelope settings are the only child XML this operation writes;
        /// load_xml_process_child_elem_outer is the matching reader.
        /// </summary>
        public override string get_xml_child_elems()
        {
            return envelope_params.get_xml();
        }

        /// <summary>
        /// Returns false after showing an error in three cases: files-per-message is not one of the
        /// two choices offered in init_controls, any of parameters 0–4 is blank after trimming, or
        /// a non-empty correlation ID passes neither epvv_workflow check. On success it takes the
        /// envelope settings from the form.
        /// </summary>
        public override bool save_from_controls_childs(
                                                CFormRuleOpEdit op_form,
                                                byte func1, byte func2, byte func3,
                                                PsDb db_conn, RCRule p_rule)
        {
            // Compared before trimming, so a value with surrounding spaces is rejected here even
            // though it would pass the emptiness test below.
            string s_tyz = input_params[1].get_filled_text();
            if ((s_tyz != "1") && (s_tyz != "множество"))
            {
                base_utils.ShowErrorMessage("Недопустимое значение параметра (Файлов на сообщение)");
                return false;
            }

            string s_files = input_params[0].get_filled_text().Trim();
            string s_cnt = input_params[1].get_filled_text().Trim();
            string s_subj = input_params[2].get_filled_text().Trim();
            string s_tasks = input_params[3].get_filled_text().Trim();
            string s_acc = input_params[4].get_filled_text().Trim();

            if ((s_files == "") || (s_cnt == "") || (s_subj == "") || (s_tasks == "") || (s_acc == ""))
            {
                base_utils.ShowErrorMessage("Не все параметры заданы");
                return false;
            }

            // The correlation ID is optional: an empty value skips both format checks, while a set
            // one must be a file mask or a GUID.
            string s_cid = input_params[5].get_filled_text().Trim();
            if (s_cid != "")
            {
                if (!epvv_workflow.RCEpvvOutContext.is_correlation_guid_is_file_mask(s_cid) &&
                    !epvv_workflow.RCEpvvOutContext.is_st_guid(s_cid))
                {
                    base_utils.ShowErrorMessage("Параметр \"ID связанной цепочки сообщений\" - либо GUID либо маска поиска файла");
                    return false;
                }
            }

            envelope_params = new epvv_workflow.RCEpvvOutEnvelopeParams(op_form.epvv_envelope_params);

            return true;
        }

        /// <summary>
        /// With a database, the transport module must exist and at least one account must be
        /// configured; with a null db both checks are skipped and the result is true.
        /// </summary>
        public override bool check_after_select(out string err_msg, PsDb db)
        {
            err_msg = "";
            if (db != null)
            {
                if (!RCP5UpdaterTr.is_rc_tran_module_exists(db, false))
                {
                    err_msg = "База данных не обновлена для работы с транспортным модулем!";
                    return false;
                }

                List<string> accs = load_acc_for_list(db);
                if (accs.Count == 0)
                {
                    err_msg = "Необходимо настроить учетные записи через VPBR-Agent config";
                    return false;
                }

            }
            return true;
        }

        /// <summary>
        /// Pairs nodes[i] with accnames[i] into display entries; for example, node N1 and account
        /// acc give "N1 (acc)". accnames must hold at least as many items as nodes.
        /// </summary>
        protected List<string> load_acc_for_list(PsDb db_conn)
        {
            List<string> accs = new List<string>();

            List<string> nodes = new List<string>();
            List<string> accnames = new List<string>();

            lkcb_workflow.RCP5AccMapConfig.enum_nodes_and_acc_names(db_conn, nodes, accnames);

            for (int i = 0; i < nodes.Count; i++)
            {
                accs.Add(nodes[i] + " (" + accnames[i] + ")");
            }
            return accs;
        }

        /// <summary>
        /// Places the six parameters at form positions 1–6, the envelope editor at 7, then the
        /// result panel.
        /// </summary>
        public override void init_controls(
            CFormRuleOpEdit op_form)
        {
            PsDb db_conn = op_form.get_db_conn();

            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);

            op_form.init_base_geometry(0);
            op_form.fill_extra_params_panel();

            op_form.fill_input_agr_ctrl(this.input_params[0], 
                    1, false, false, false, null, null);

            List<string> l = new List<string>()
            {
                "1",
                "множество"
            };
            // Loaded before the controls are filled. An empty list is turned into null below, so
            // the account control gets no preset choices rather than an empty list.
            List<string> as_list = load_acc_for_list(db_conn);
            op_form.fill_input_agr_ctrl(this.input_params[1],
                    2, false, false, false, l, null);

            op_form.fill_input_agr_ctrl(this.input_params[2],
                    3, false, false, false, null, null);

            op_form.fill_input_agr_ctrl(this.input_params[3],
                    4, false, false, false, null, null);

            if (as_list.Count == 0) as_list = null;
            op_form.fill_input_agr_ctrl(this.input_params[4],
                    5, false, false, false, as_list, null);

            // The correlation ID control is the only one in this method passed true as the first
            // flag, and it gets an empty choice list.
            op_form.fill_input_agr_ctrl(this.input_params[5],
                    6, true, false, false, new List<string>(), null);


            // The envelope descriptor is temporary and not part of input_params, so it has no
            // runtime value. The edited settings come back through op_form.epvv_envelope_params in
            // save_from_controls_childs.
            RCOpArgDescriptor tmpd = new RCOpArgDescriptor();
            tmpd.arg_type = RCOpArgType.OP_ARG_TYPE_P5_OUT_ENV;
            tmpd.arg_info = "Параметры упаковки сообщения для отправки на ЕПВВ";
            tmpd.arg_name = "Параметры упаковки сообщения для отправки на ЕПВВ";

            op_form.fill_input_agr_ctrl(tmpd,
                    7, false, false, false, null, this.envelope_params);

            op_form.fill_result_panel(this.result);
        }

        /// <summary>
        /// Logs one context event: a short summary plus a long text listing the input files, the
        /// produced message files and addition_info, which try_run fills with the snils_err output
        /// of process_files_out.
        /// </summary>
        protected void add_send_msg_info(
                            RCWorkContext       _wc,
                            List<string>        input_files,
                            List<string>        out_files,
                            string              addition_info)
        {
            string small_data   = "Сформировано новое сообщение для отправки на ЕПВВ (через ВПБР-агент)...";
            string large_data   = "Сформировано новое сообщение для отправки на ЕПВВ (через ВПБР-агент):\r\n";
            large_data          = large_data + "Входные файлы, обработанные при формировании сообщения:\r\n";
            for (int i = 0; i < input_files.Count; i++)
            {
                large_data          = large_data + "   " + input_files[i] + "\r\n";
            }
            large_data          = large_data + "Файлы сформированного сообщения (кэш):\r\n";
            for (int i = 0; i < out_files.Count; i++)
            {
                large_data = large_data + "   " + out_files[i] + "\r\n";
            }

            large_data = large_data + "Реквизиты сформированного сообщения:\r\n";
            large_data = large_data + addition_info;

            new REventContext(_wc, small_data, large_data).log();
        }

        /// <summary>
        /// Returns true when the run counts as done, including failures tolerated while file backup
        /// is on. Returns false on an error without backup, on a SystemException, or when there is
        /// no input and blocking is set; the cause is recorded through set_last_rule_end_res.
        /// </summary>
        public override bool try_run(
            RCWorkContext   context,
            RCStrProcessor  s_proc,
            RCFileRecoverer f_recvr,
            bool            is_background_mode)
        {
            bool            bRes        = false;

            // reset_for_new_op here and end_op at the bottom bracket the run; both the input
            // branch and the empty-input branch fall through to end_op.
            s_proc.reset_for_new_op();

            PsDb ps_db  = context.get_db_con();

            // Resolves the parameter masks into runtime values; after this, input_params[0] holds
            // the matched file paths read just below.
            s_proc.fill_input_runtime_values(input_params, get_op_name(), 
                                             flag_in_files_removed, flag_may_block_process, f_recvr, null, null, null);

            string[] input_res;
            input_params[0].get_rt_values(out input_res);

            bool      output_per_one_msg    = false;

            string    subj_val              = input_params[2].get_filled_text();
            string    task_val              = input_params[3].get_filled_text();
            string    acc_n_val             = input_params[4].get_filled_text();
            string    cid_val               = input_params[5].get_filled_text();


            // Only the exact text "1" selects one message per file; the other accepted value sends
            // all inputs in one message.
            if (input_params[1].get_filled_text() == "1")
            {
                output_per_one_msg = true;
            }

            RCfData f_data = context.get_f_data();
            epvv_workflow.RCEpvvOutContext epvv_context     = null;

            // A null or empty match list skips sending and goes to the no-input branch at the end.
            if ((input_res != null) && (input_res.Length > 0))
            {
                try
                {
                    context.inc_succ_op_count();
                    context.flush_virtual_events();

                    List<RCNotify> not_v = null;
                    f_data.get_active_notificators(out not_v,
                        RCNotifyType.NOTIFY_TYPE_EPVV_BASE);

                    string src_dir      = TrGlobal.ProgDataAppDir;

                    // Created with the selected account text and the active EPVV notificators. It
                    // is kept in epvv_context so the finally block can clean up its correlation-ID
                    // file.
                    epvv_context        = new epvv_workflow.RCEpvvOutContext(ps_db,
                                                                                src_dir,
                                                                                context,
                                                                                acc_n_val,
                                                                                not_v);
                    // The correlation ID parameter, a GUID or a file mask, is handed to the
                    // context only when it is set.
                    if (!string.IsNullOrEmpty(cid_val))
                    {
                        epvv_context.set_correlation_guid_search_mask(cid_val);
                    }

                    // all_in_files starts with every input and loses each file once it is sent, so
                    // on error it names the files still pending.
                    List<string>    all_in_files            = new List<string>();
                    for (int i = 0; i < input_res.Length; i++)
                    {
                        all_in_files.Add(input_res[i]);
                    }
                    string err_msg1                         = "";
                    bool err_is_error_per_msg = false;
                    // Runs only when output_per_one_msg is true; otherwise the condition fails at
                    // once and the batch branch below handles the files.
                    for (int i = 0; i < input_res.Length && output_per_one_msg; i++)
                    {
                        string snils_err;
                        List<string> to_res               = new List<string>();

                        //выполняется для каждого входного файла отдельно
                        if (!epvv_context.process_files_out(
                                        new List<string>() { input_res[i] },
                                         out to_res,
                                        task_val,
                                        subj_val,
                                        envelope_params,
                                        out err_msg1, out snils_err, out err_is_error_per_msg ))
                        {
                            // When err_is_error_per_msg is false, the error is logged for this one
                            // file here. When it is true, logging is left to the block after the
                            // loops, which covers every still-pending file.
                            if (!err_is_error_per_msg)
                                new REventRuleFileError(f_recvr, context, err_msg1, new List<string>() { input_res[i] }).log();
                            // With file backup on, a failure still leaves bRes true: a single-file
                            // error moves to the next file and a per-message error stops the loop.
                            // Without backup, the rule ends with an error and stops.
                            if (context.get_rule_use_file_backup())
                            {
                                bRes = true;
                                if (!err_is_error_per_msg)
                                    continue;
                                else
                                    break;
                            }
                            else
                            {
                                bRes = false;
                                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, err_msg1);
                                break;
                            }
                        }

                        // Reached only after a successful send, so the file leaves the pending
                        // list before it is deleted.
                        all_in_files.Remove(input_res[i]);
                        //очистка проводится везде ниже, сразу после присвоения успешного результата
                        if (flag_in_files_removed)
                        {
                            if (context.get_rule_use_file_backup())
                            {
                                f_recvr.make_safe_delete(input_res[i]);
                            }
                            else
                            {
                                System.IO.File.Delete(input_res[i]);
                            }

                            new REventFileDel(input_res[i], context).log();
                        }

                        // Each produced file is copied into the directory of the evaluated result
                        // mask under its own name. For example, a result path C:\out\x.dat and a
                        // produced file D:\cache\m1.xml give C:\out\m1.xml. fill_res_value must
                        // yield exactly one path, and a missing directory throws into the catch
                        // below.
                        for (int result_file_n = 0; result_file_n < to_res.Count; result_file_n++)
                        {
                            RCRuntimeStore r_val = new RCRuntimeStore();
                            s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, r_val, false);
                            string[] r_files;
                            result.get_rt_values(out r_files);

                            if (r_files.Length != 1)
                                throw new SystemException("Внутрення ошибка выполнения правила");

                            string file_n = r_files[0];
                            string todir = file_utils.get_directory_name(file_n);

                            if (!Directory.Exists(todir))
                                throw new SystemException("Путь для выгрузки файлов не найден (проверте правильность указания папок выгрузки):" + todir);

                            string fn_wex = Path.GetFileName(to_res[result_file_n]);

                            file_utils.safe_copy_file_warn(
                                    to_res[result_file_n],
                                    Path.Combine(todir, fn_wex), 1, false);
                        }
                        if (to_res.Count > 0)
                        {
                            add_send_msg_info(context,
                                 new List<string>() { input_res[i] }, to_res, snils_err);
                        }

                        bRes = true;
                    }

                    // Batch mode sends all inputs in one process_files_out call. On failure
                    // err_is_error_per_msg is forced true, so the whole batch is logged as an
                    // error after this branch.
                    if (!output_per_one_msg)
                    {
                        string snils_err;
                        List<string> to_res = new List<string>();

                        if (!epvv_context.process_files_out(
                                            all_in_files,
                                             out to_res,
                                            task_val,
                                            subj_val,
                                            envelope_params,
                                            out err_msg1, out snils_err, out err_is_error_per_msg))
                        {
                            err_is_error_per_msg = true;
                            if (context.get_rule_use_file_backup())
                            {
                                bRes = true;
                            }
                            else
                            {
                                bRes = false;
                                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, err_msg1);
                            }
                        }
                        else
                        {
                            bRes = true;

                            // On success every input is deleted, directly or through the recoverer
                            // when backup is on, and one combined delete event covers the whole
                            // array.
                            if (flag_in_files_removed)
                            {
                                for (int i = 0; i < input_res.Length; i++)
                                {
                                    if (context.get_rule_use_file_backup())
                                    {
                                        f_recvr.make_safe_delete(input_res[i]);
                                    }
                                    else
                                    {
                                        System.IO.File.Delete(input_res[i]);
                                    }
                                }

                                REventFileDel.REventFileDel_generate(input_res.ToArray(), context, "");
                            }

                            for (int result_file_n = 0; result_file_n < to_res.Count; result_file_n++)
                            {
                                RCRuntimeStore r_val = new RCRuntimeStore();
                                s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, r_val, false);
                                string[] r_files;
                                result.get_rt_values(out r_files);

                                if (r_files.Length != 1)
                                    throw new SystemException("Внутрення ошибка выполнения правила");

                                string file_n = r_files[0];
                                string todir = file_utils.get_directory_name(file_n);

                                if (!Directory.Exists(todir))
                                    throw new SystemException("Путь для выгрузки файлов не найден (проверте правильность указания папок выгрузки):" + todir);

                                string fn_wex = Path.GetFileName(to_res[result_file_n]);

                                file_utils.safe_copy_file_warn(
                                        to_res[result_file_n],
                                        Path.Combine(todir, fn_wex), 1, false);
                            }
                            if (to_res.Count > 0)
                            {
                                add_send_msg_info(context,
                                     all_in_files, to_res, snils_err);
                            }

                        }
                    }

                    // Logged once for all pending files. In batch mode, an existing correlation-ID
                    // file from the context is added to the list unless it is already there.
                    if (err_is_error_per_msg)
                    {
                        if (!output_per_one_msg)
                        {
                            string correl_fn = epvv_context.get_correlation_guid_file();
                            if (correl_fn != "" && File.Exists(correl_fn) && !all_in_files.Contains(correl_fn))
                            {
                                all_in_files.Add(correl_fn);
                            }
                        }
                        new REventRuleFileError(f_recvr, context, err_msg1, all_in_files).log();
                    }

                }
                catch (SystemException ex)
                {
                    // Any SystemException ends the run with an error, including the two thrown
                    // while copying results; the message is attached to the rule's input files.
                    new RexBaseException(ex);

                    bRes = false;
                    f_recvr.set_input_rule_files_reason_text(ex.Message);
                    
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, ex.Message);
                }
                finally
                {
                    // Runs on success and failure alike: if the context reports a correlation-ID
                    // file that still exists, it is deleted with safe_del_file and a delete event
                    // with a reason is logged.
                    if (epvv_context != null)
                    {
                        string correl_fn    = epvv_context.get_correlation_guid_file();
                        if (correl_fn != "" && File.Exists(correl_fn))
                        {
                            file_utils.safe_del_file(correl_fn, 3);
                            REventFileDel evn = new REventFileDel(correl_fn, context);
                            evn.set_reason("файл с CorrelationID");
                            evn.log();
                        }
                    }
                }
            }
            else
            {
                // No inputs: bRes is still false here, so with flag_may_block_process set the run
                // returns false with LAST_RULE_RES_NO_NEW_OP; with the flag cleared it reports
                // true.
                if (flag_may_block_process && !bRes)
                {
                    bRes = false;
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
                }
                else
                {
                    bRes = true;
                }
            }
            s_proc.end_op();

            return bRes;
        }
    }
}
