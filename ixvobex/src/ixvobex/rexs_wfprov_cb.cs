/*
 * Defines two rule operations: one packs outgoing 4512 document files into encrypted transport
 * archives and copies them under a destination mask, and the other unpacks incoming transport
 * files and routes the extracted files to one of two output paths. In each class, the constructor
 * describes the parameters, init_controls binds them to the edit form, and
 * save_from_controls_childs and check_after_select validate them. try_run does the actual work.
 * Both try_run methods reset the string processor, resolve the runtime input files and drive a
 * workflow context object. They then log events, delete or back up the inputs only on success, and
 * end with s_proc.end_op(). A SystemException raised inside the main block becomes a failed rule
 * result instead of propagating.
 */
namespace ixvobex
{    
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Outgoing operation with five inputs (file list, encryption recipient contact, bank code,
    /// branch code, maximum files per archive) and one result mask for the produced transport
    /// files. Its check_after_select always refuses and points to other outgoing operations.
    /// </summary>
    internal class RCRuleOperation4512Out : RCRuleOperationBase
    {     
        public RCRuleOperation4512Out()
        {
            op_name_idx = 24;
            op_info = "4512_OUT\r\n - обработка файлов по 4512У на отправку\r\n" +
                "Входные параметры:\r\n параметр 1 - список файлов.\r\n    " +
                "Тип:Файловый, список.\r\n параметр 2 - получатель СКЗИ-абонент (Валютн.контроль).\r\n    " +
                "Тип:Контакт\r\n параметр 3 - рег-но банка (4 цифры).\r\n    " +
                "Тип:строковый.\r\n параметр 4 - рег-но филиала (4 цифры).\r\n    " +
                "Тип:строковый.\r\n" +
                "Результат:\r\n    " +
                "Тип:Файловый, список.\r\n" +
                "  путь назначения. задаётся" + "\r\n" +
                "  через <RES_NAME>,<RES_EXT>";
            // The array order fixes the positions used elsewhere: index 2 and 3 are read as bank
            // and branch codes, index 4 as the archive file limit, and init_controls binds index i
            // to form position i+1.
            input_params = new RCOpArgDescriptor[5];
            input_params[0] = new RCOpArgDescriptor();
            input_params[0].arg_info = "входной список файлов. (маска)";
            input_params[0].arg_name = "Входной список файлов";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[0].is_file_type = true;
            input_params[0].is_list = true;
            input_params[1] = new RCOpArgDescriptor();
            input_params[1].arg_info = "абонент-получатель для шифрования";
            input_params[1].arg_name = "абонент-получатель для шифрования";
            input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            input_params[1].is_file_type = false;
            input_params[1].is_list = false;
            input_params[2] = new RCOpArgDescriptor();
            input_params[2].arg_info = "регистрац.номер банка (4 цифр.)";
            input_params[2].arg_name = "код банка";
            input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[2].is_file_type = false;
            input_params[2].is_list = false;
            input_params[3] = new RCOpArgDescriptor();
            input_params[3].arg_info = "номер филиала (4 цифр.)";
            input_params[3].arg_name = "номер филиала";
            input_params[3].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[3].is_file_type = false;
            input_params[3].is_list = false;
            input_params[4] = new RCOpArgDescriptor();
            input_params[4].arg_info = "Максимальное количество файлов на один архивный файл (не более чем).";
            input_params[4].arg_name = "Количество файлов на архив";
            input_params[4].arg_type = RCOpArgType.OP_ARG_TYPE_NUMBER;
            input_params[4].is_file_type = false;
            input_params[4].is_list = true;

            // try_run expands this mask to exactly one path, and the directory part of that path
            // must already exist.
            result = new RCOpArgDescriptor();
            result.arg_info = "маска пути файлов назначения";
            result.arg_name = "маска пути файлов назначения - задайте маску пути для конечных файлов отправки";
            result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result.is_list = true;

            // try_run reads flag_in_files_removed to decide whether inputs are deleted after
            // success. It reads flag_may_block_process to choose the result when no input files
            // are found.
            flag_in_files_removed = true;
            flag_may_block_process = true;
        }
        /// <summary>
        /// Both overrides return fixed values that do not depend on the flag fields set in the
        /// constructor.
        /// </summary>
        public override bool is_RO_flag_may_block_process()
        {
            return false;
        }
        public override bool is_RO_flag_in_files_removed()
        {
            return false;
        }
        /// <summary>
        /// Builds a fresh instance so the constructor's descriptors exist, then overlays this
        /// instance's base class parameters; this class adds no fields of its own to copy.
        /// </summary>
        public override RCRuleOperationBase create_copy()
        {
            RCRuleOperation4512Out rop = new RCRuleOperation4512Out();
            rop.copy_base_class_params_from(this);
            return rop;
        }
        /// <summary>
        /// Form positions 1 to 5 follow the input_params order, and the result panel is filled
        /// last.
        /// </summary>
        public override void init_controls(CFormRuleOpEdit op_form)
        {
            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);

            op_form.init_base_geometry(0);
            op_form.fill_extra_params_panel();
            op_form.fill_input_agr_ctrl(input_params[0], 1, false, false, false, null, null);
            op_form.fill_input_agr_ctrl(input_params[1], 2, false, false, false, null, null);
            op_form.fill_input_agr_ctrl(input_params[2], 3, false, false, false, null, null);
            op_form.fill_input_agr_ctrl(input_params[3], 4, false, false, false, null, null);
            op_form.fill_input_agr_ctrl(input_params[4], 5, false, false, false, null, null);
            op_form.fill_result_panel(result);
        }
        /// <summary>
        /// Always returns false and sets err_msg to a message recommending other outgoing
        /// operations; _db is not used.
        /// </summary>
        public override bool check_after_select(out string err_msg, PsDb _db)
        {
            err_msg = "На данный момент процедура устарела. Рекомендуется использовать 4512_OUT_DB,4512_OUT_DB_TRAN.";
            return false;
        }
        /// <summary>
        /// Checks the bank code, then the branch code, then the file limit, and stops at the first
        /// failure with a message box. Only the length of the codes is checked, so "12AB" passes
        /// and "123" fails. The limit only has to parse as an int, so "0" or "-5" are accepted.
        /// </summary>
        public override bool save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3, PsDb db_conn, RCRule p_rule)
        {            
            if (input_params[2].get_filled_text().Length != 4)
            {
                base_utils.ShowErrorMessage(@"код банка должен быть из 4 цифр", "");
                return false;
            }

            if (input_params[3].get_filled_text().Length != 4)
            {
                base_utils.ShowErrorMessage(@"код филиала банка должен быть из 4 цифр", "");
                return false;
            }

            int op_val = 0;
            if (!int.TryParse(input_params[4].get_filled_text(), out op_val))
            {
                base_utils.ShowErrorMessage(@"Параметр максимального количества файлов задан неверно!", "");
                return false;
            }

            return true;
        }
        /// <summary>
        /// Resolves the inputs through a dedicated enumerator, then picks an error notifier. It
        /// stops with a notification if the enumerator raised an alarm. Otherwise it registers each
        /// source document, sorts them and packs them into archives for the recipient. It copies
        /// the archives under the result mask, persists state and logs events. It returns true on
        /// success, or when there are no inputs and blocking is off.
        /// </summary>
        public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
        {
            bool f_ret = false;
            s_proc.reset_for_new_op();
            PsDb db = context.get_db_con();

            int max_files_in_arch = 2000;
            int.TryParse(input_params[4].get_filled_text(), out max_files_in_arch);

            // The enumerator gets the file limit and is handed to fill_input_runtime_values. After
            // that, its global_alarm_err_text, global_alarm_files and source_dir are read by the
            // failure paths below.
            cb_workflow.Cb4512OutFileEnumerator f_enum = new cb_workflow.Cb4512OutFileEnumerator(max_files_in_arch);
            // параммеры, пришедшие через UI
            s_proc.fill_input_runtime_values(input_params, get_op_name(), flag_in_files_removed,
                                             flag_may_block_process, f_recvr, null, f_enum, null);
            string[] in_f_names = null;
            // in_f_names stays null or empty when nothing matched, which sends control to the else
            // branches at the end.
            input_params[0].get_rt_values(out in_f_names);
            string bank_code = input_params[2].get_filled_text();
            string filial_code = input_params[3].get_filled_text();
            RCfData fd = context.get_f_data();
            RCSignaContact src_sc = null;
            // Looks up the recipient contact by the code in parameter 2 and caches its
            // configuration. A null result is not an error here, but it makes the main block throw
            // before any file is registered.
            if ((src_sc = fd.get_scontact_by_strcode(input_params[1].get_filled_text())) != null)
                src_sc.cache_s_conf(fd);

            //список нотификаций
            List<RCNotify> notify_list = null;
            // Takes the first active 4512 notifier of sub-type OUT_ERR and works on a new
            // RCNotifyFns4512 built from it. If none matches, global_not stays null and both
            // failure paths skip moving files and notifying.
            fd.get_active_notificators(out notify_list, RCNotifyType.NOTIFY_TYPE_FNS_4512);
            RCNotifyFns4512 global_not = null;
            for (int npos = 0; npos < notify_list.Count; npos++)
            {
                RCNotifyFns4512 tmp_not = notify_list[npos] as RCNotifyFns4512;
                if (tmp_not.not_sub_type == RCNotify4512Type.NOTIFY_FNS_4512_OUT_ERR)
                {
                    global_not = new RCNotifyFns4512(tmp_not);
                    break;
                }
            }

            if (in_f_names != null && in_f_names.Length > 0)
            {
                try
                {
                    // The success counter and event flush run before any check, so they happen
                    // even when the alarm or a missing recipient aborts the run right after.
                    context.inc_succ_op_count();
                    context.flush_virtual_events();
                    // A non-empty alarm text from the enumerator stops the run. If an OUT_ERR
                    // notifier exists and SMTP notification is on, the alarm files and the inputs
                    // are moved using the source directory. A notification is then sent, and a
                    // note about the move is appended before the text is thrown.
                    if (f_enum.global_alarm_err_text != "")
                    {
                        if (global_not != null)
                        {
                            //перемещаем исходные файлы
                            List<string> tmp_for_move = new List<string>();
                            for (int npos = 0; npos < in_f_names.Length; npos++)
                            {
                                tmp_for_move.Add(in_f_names[npos]);
                            }
                            RCSmtpNoterConfig ncfg;
                            ncfg = new RCLocalDbConfig(db).get_current_smtp_noter_config();
                            if (ncfg.noter_on)
                            {
                                global_not.move_files_list(f_enum.global_alarm_files, tmp_for_move,
                                    f_enum.global_alarm_err_text, f_enum.source_dir);
                                global_not.try_send_notify(ncfg);
                                f_enum.global_alarm_err_text += "\r\n" + @"Входные файлы перенесены в папку для пересортировки.";
                            }
                        }
                        throw new System.SystemException(f_enum.global_alarm_err_text);
                    }
                    if (src_sc == null)
                        throw new System.SystemException(@"Не удаётся идентифицировать получателя в имеющихся СКЗИ.");
                    // The workflow context receives all active 4512 notifiers, not only the
                    // OUT_ERR one chosen above.
                    cb_workflow.Cb4512OutContext cb_proc_con = new cb_workflow.Cb4512OutContext(db, TrGlobal.ProgDataAppDir);
                    cb_proc_con.set_notify_list(notify_list);
                    List<REventRuleFileError> err_files = new List<REventRuleFileError>();
                    string[] res_path = null;
                    //регистрация исходных файлов:
                    for (int npos = 0; npos < in_f_names.Length; npos++)
                    {
                        string errt;
                        bool ret = cb_proc_con.add_source_doc_file(in_f_names[npos], out errt);
                        f_ret = true;
                        if (!ret)
                        {
                            err_files.Add(new REventRuleFileError(f_recvr, context, errt, in_f_names[npos]));
                            if (!context.get_rule_use_file_backup())
                            {
                                f_ret = false;
                                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, errt);
                                break;
                            }
                        }
                    }                    
                    // пути результатов
                    s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, null, false);
                    result.get_rt_values(out res_path);
                    if (res_path.Length != 1)
                        throw new System.SystemException("Внутрення ошибка выполнения правила");
                    // проверка существования директории назначения для файлов выгрузки
                    string res_mask = res_path[0];
                    string res_dir = file_utils.get_directory_name(res_mask);
                    if (!Directory.Exists(res_dir))
                        throw new System.SystemException("Путь для выгрузки файлов не найден (проверте правильность указания папок выгрузки):" + res_dir);
                    // check_and_sort receives err_files, the same list that is logged after the
                    // output state has been saved.
                    cb_proc_con.check_and_sort(context, f_recvr, err_files);

                    //упаковка временных файлов в  res_path
                    List<cb_workflow.CbDocEvtParams> gen_evts = null;
                    // Each true return from arch_tran_tmp yields one batch of document events,
                    // which is logged at once; the recipient, codes and file limit go into every
                    // call. The loop ends when the call returns false.
                    while (cb_proc_con.arch_tran_tmp(src_sc, bank_code, filial_code, max_files_in_arch, 5242880L, out gen_evts, s_proc))
                    {
                        //регистрация события
                        new REventFnsFileOut(context, this, gen_evts).log();
                    }

                    //копирование готовых файлов транспортировального контейнера в выходную директорию
                    List<REvent> res_evts = new List<REvent>();
                    string fn_tmp;
                    // Each true return copies one finished transport file under the mask and gives
                    // its name. Its event is held in res_evts and logged only after save_out_table
                    // has run.
                    while (cb_proc_con.copy_tran_res(res_mask, out fn_tmp))
                    {
                        //регистрация события
                        res_evts.Add(new REventFnsFileOut(context, this, fn_tmp, null));
                    }
                    //регистрация сгенерированных файлов
                    for (int npos = 0; npos < cb_proc_con.result_files.Count; npos++)
                    {
                        s_proc.add_result_stat(cb_proc_con.result_files[npos]);
                    }

                    string serv_res_fn1 = "";
                    // A true return means the context found an error for the whole run, and
                    // serv_res_fn1 holds its text. The move-and-notify handling mirrors the alarm
                    // case, but only the inputs are passed to move_files_list. Temporary files are
                    // cleared before the throw.
                    if (cb_proc_con.get_global_err_status(out serv_res_fn1))
                    {
                        //отсылка нотификаций
                        if (global_not != null)
                        {
                            List<string> tmp_for_move = new List<string>();
                            for (int npos = 0; npos < in_f_names.Length; npos++)
                            {
                                tmp_for_move.Add(in_f_names[npos]);
                            }
                            RCSmtpNoterConfig ncfg;
                            ncfg = new RCLocalDbConfig(db).get_current_smtp_noter_config();
                            if (ncfg.noter_on)
                            {
                                global_not.move_files_list(tmp_for_move, serv_res_fn1, f_enum.source_dir);
                                global_not.try_send_notify(ncfg);
                                serv_res_fn1 += "\r\n" + @"Входные файлы перенесены в папку для пересортировки.";
                            }
                        }
                        cb_proc_con.clear_tmp_files();
                        throw new System.SystemException(serv_res_fn1);
                    }
                    // These four steps run only when no global error was reported. Temporary files
                    // are cleared only after all of them have run.
                    cb_proc_con.save_out_table();               //сохраняем состояние отправленных файлов в базу                    
                    cb_proc_con.send_error_notifyes();          //отправка нотификаций об ошибках архива сортировки                    
                    cb_proc_con.backup_error_files();           //резервное копированеи файлов с ошибками
                    cb_proc_con.backup_to_cache_source_files(); //беркап ВФ в кэш директорию для обработки дубликатов                    
                    //регистрация ошибочных файлов
                    for (int eft_pos = 0; eft_pos < err_files.Count; eft_pos++)
                        err_files[eft_pos].log();
                    //регистрация сгенерированных событий по файлам транспортных архивов
                    for (int ev_pos = 0; ev_pos < res_evts.Count; ev_pos++)
                        res_evts[ev_pos].log();

                    cb_proc_con.clear_tmp_files();

                    //обработка исходных файлов
                    if (f_ret)
                    {
                        // Runs only when registration did not stop early. Each input that still
                        // exists is removed through the file recoverer when rule file backup is
                        // on, or deleted directly otherwise.
                        for (int rpos = 0; rpos < in_f_names.Length; rpos++)
                        {
                            if (flag_in_files_removed && File.Exists(in_f_names[rpos]))
                            {
                                if (context.get_rule_use_file_backup())
                                {
                                    f_recvr.make_safe_delete(in_f_names[rpos]);
                                }
                                else
                                {
                                    File.Delete(in_f_names[rpos]);
                                }
                            }
                        }
                        // The deletion event lists every input name once the removal loop has run.
                        if (flag_in_files_removed)
                            REventFileDel.REventFileDel_generate(in_f_names, context, "");
                    }
                    // Reaching this line means success, even if registration errors were tolerated
                    // under file backup.
                    f_ret = true;
                }
                catch (System.SystemException se)
                {
                    // The message becomes both the input files' reason text and the rule's error
                    // result, and try_run returns false.
                    RexBaseException rb_e = new RexBaseException(se);
                    f_ret = false;
                    f_recvr.set_input_rule_files_reason_text(se.Message);
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, se.Message);
                }
            }
            else if (flag_may_block_process)
            {
                // No input files: with flag_may_block_process set, the operation returns false
                // with a no-new-operation result and empty text. Otherwise it returns true.
                f_ret = false;
                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
            }
            else
            {
                f_ret = true;
            }
            // end_op runs on every path that reaches it, including after a caught SystemException.
            s_proc.end_op();
            return f_ret;
        }
    }

    /// <summary>
    /// Incoming operation with three inputs: file list, recipient contact, and a reception mode
    /// picked from the workflow type list. Its results split between a main path and a secondary
    /// path for transport receipts. delta_mode switches to processing that can scan a directory for
    /// completed archive sets and does not use the recipient contact.
    /// </summary>
    internal class RCRuleOperation4512In : RCRuleOperationBase
    {
        /// <summary>
        /// Saved and loaded through the XML child element methods, copied by create_copy and set
        /// from checkbox position 3 of the edit form.
        /// </summary>
        protected bool delta_mode;
        
        public RCRuleOperation4512In()
        {
            op_name_idx = 25;
            op_info = "4512_IN\r\n - обработка файлов по 4512У на прием (предв.извл.из ARJ)\r\n" +
                "Входные параметры:\r\n параметр 1 - список файлов.\r\n    " +
                "Тип:Файловый, список.\r\n параметр 2 - банк получатель СКЗИ-абонент.\r\n    " +
                "Тип:Контакт\r\n" +
                "Результат:\r\n    " +
                "Тип:Файловый, список.\r\n" +
                "  путь назначения. задаётся" + "\r\n" +
                "  через <RES_NAME>,<RES_EXT>";
            input_params = new RCOpArgDescriptor[3];
            input_params[0] = new RCOpArgDescriptor();
            input_params[0].arg_info = "входной список файлов. (маска)";
            input_params[0].arg_name = "Входной список файлов";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[0].is_file_type = true;
            input_params[0].is_list = true;
            input_params[1] = new RCOpArgDescriptor();
            input_params[1].arg_info = "абонент-получатель";
            input_params[1].arg_name = "абонент-получатель";
            input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            input_params[1].is_file_type = false;
            input_params[1].is_list = false;
            input_params[2] = new RCOpArgDescriptor();
            input_params[2].arg_info = "Режим приема";
            input_params[2].arg_name = "Режим приема";
            input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[2].is_file_type = false;
            input_params[2].is_list = false;
            // The mode defaults to the name of workflow type 0, which save_from_controls_childs
            // accepts without extra rule checks.
            input_params[2].fill_param_value(lkcb_workflow.EDocRFoivWorkFlowType.str_flow_name(0u));

            result = new RCOpArgDescriptor();
            result.arg_info = "Путь выгрузки квитанций по контрактам";
            result.arg_name = "Путь выгрузки файлов квитанций по отправленным документам ФТС,ФНС";
            result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result.is_list = true;

            // Files whose names start with UVPS, UVDC, ERRDC or ERRPS go to this path in try_run;
            // all other result files go to result.
            result_secondary = new RCOpArgDescriptor();
            result_secondary.arg_info = "Путь выгрузки квитанций по трансп.файлам";
            result_secondary.arg_name = "Путь выгрузки квитанций UVDC,UVPS,ERR";
            result_secondary.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result_secondary.is_list = true;

            flag_in_files_removed = true;
            flag_may_block_process = true;
        }
        /// <summary>
        /// Upgrades parameter arrays loaded with fewer than three entries. It keeps the first two
        /// entries and appends the mode parameter with its default, so later code can index
        /// input_params[2]. It expects at least two entries, and arrays of three or more are left
        /// untouched.
        /// </summary>
        public override void post_load_xml()
        {
            if (input_params.Length >= 3)
                return;
            RCOpArgDescriptor[] new_input_params = new RCOpArgDescriptor[3];
            new_input_params[0] = input_params[0];
            new_input_params[1] = input_params[1];
            new_input_params[2] = new RCOpArgDescriptor();
            new_input_params[2].arg_info = "Режим приема";
            new_input_params[2].arg_name = "Режим приема";
            new_input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            new_input_params[2].is_file_type = false;
            new_input_params[2].is_list = false;
            new_input_params[2].fill_param_value(lkcb_workflow.EDocRFoivWorkFlowType.str_flow_name(0u));
            input_params = new_input_params;
        }
        public override bool is_RO_flag_may_block_process()
        {
            return false;
        }
        /// <summary>
        /// Returns true, while the outgoing operation's override returns false.
        /// </summary>
        public override bool is_RO_flag_in_files_removed()
        {
            return true;
        }
        /// <summary>
        /// delta_mode belongs to this class, so it is copied explicitly after the base parameters.
        /// </summary>
        public override RCRuleOperationBase create_copy()
        {
            RCRuleOperation4512In rop = new RCRuleOperation4512In();
            rop.copy_base_class_params_from(this);
            rop.delta_mode = delta_mode;
            return rop;
        }
        /// <summary>
        /// Only the delta_mode element is handled. A blank or whitespace value leaves the current
        /// value. Any other value goes to bool.Parse, which accepts "True" or "False" in any letter
        /// case and throws on anything else.
        /// </summary>
        public override void load_xml_process_child_elem(string elem_name, string elem_val)
        {
            switch (elem_name)
            {
                case "delta_mode":
                    {
                        if (elem_val.Trim() != "")
                            delta_mode = bool.Parse(elem_val.Trim());
                    } break;
            }
        }
        public override string get_xml_child_elems()
        {
            string ret = "";

            // bool.ToString writes "True" or "False", which load_xml_process_child_elem reads
            // back.
            ret += @"<delta_mode>" + delta_mode.ToString() + "</delta_mode>\r\n";
            return ret;
        }
        /// <summary>
        /// Reads the delta checkbox first, then checks the mode. Any mode other than type 0 cannot
        /// be combined with delta mode. For such a mode, the inbound rules are checked and updated
        /// for charter type "tz", in automatic mode when the mode is type 2. A failure shows the
        /// returned text and refuses the save, while type 0 saves without these checks.
        /// </summary>
        public override bool save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3, PsDb db_conn, RCRule p_rule)
        {
            op_form.get_input_cb(3, ref delta_mode);
            string wf_nm = input_params[2].get_filled_text();
            if (wf_nm != lkcb_workflow.EDocRFoivWorkFlowType.str_flow_name(0u))
            {
                if (delta_mode) // совместимость с дельтой нельзя использовать с РФ ОИВ
                {
                    base_utils.ShowErrorMessage(@"Режим приема, отличный от ""СВК"" и ""режим совместимости Дельта"" - нельзя использовать одновременно!", "");
                    return false;
                }
                bool auto_mode = false;
                if (wf_nm == lkcb_workflow.EDocRFoivWorkFlowType.str_flow_name(2u))
                    auto_mode = true; // используются данные таблиц db_workflow по РФОИВ без ввода вручную
                string urules_change_txt = "";
                if (!epvv_workflow.RCRFoivFactory.check_and_update_in_rules_for_rfoiv(db_conn, new epvv_workflow.EnRFoivCharterType("tz"), 
                    auto_mode, out urules_change_txt))
                {
                    base_utils.ShowErrorMessage(urules_change_txt, "");
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Position 3 offers the workflow type list as choices and also carries the delta checkbox
        /// that save_from_controls_childs reads back from position 3.
        /// </summary>
        public override void init_controls(CFormRuleOpEdit op_form)
        {
            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);

            op_form.init_base_geometry(0);
            op_form.fill_extra_params_panel();
            op_form.fill_input_agr_ctrl(input_params[0], 1, false, false, false, null, null);
            op_form.fill_input_agr_ctrl(input_params[1], 2, false, false, false, null, null);
            op_form.fill_input_agr_ctrl(input_params[2], 3, false, false, false, lkcb_workflow.EDocRFoivWorkFlowType.get_st_flow_list(), null);
            op_form.fill_input_cb(3, "Режим совместимости Дельта", delta_mode, false);
            op_form.fill_result_panel(result);
            op_form.fill_result_secondary_panel(result_secondary);
        }
        /// <summary>
        /// Selection is allowed only when all of these hold: db is given, a stored key exists and
        /// decodes with bit 0x20 set in its property byte, the CRC of the licensee name matches the
        /// decoded bytes, and the end time is still ahead. Any other case, including a null db or
        /// an empty key, leaves reject_mode true and returns false with a message.
        /// </summary>
        public override bool check_after_select(out string err_msg, PsDb db)
        {
            err_msg = "";
            bool reject_mode = true;
            if (db != null)
            {
                //проверка лицензии
                RCAuthConfig ac = new RCLocalDbConfig(db).get_current_auth_config();
                if (ac.EncodedKey != "")
                {
                    byte[] tosh1 = null;
                    System.DateTime lic_end;
                    byte lic_prop = 0;
                    if (CRAuthModel.decode_key(ac.EncodedKey, out tosh1, out lic_end, out lic_prop) &&
                        ((lic_prop & 0x20) > 0))//РФ-ОИВ
                        reject_mode = false;
                    byte[] crc2 = null;
                    CRAuthModel.my_crc32(ac.LicensedTo, out crc2);
                    // This check can only set reject_mode back to true, so a matching property bit
                    // alone does not allow selection.
                    if ((!CRAuthModel.compare_crc(crc2, tosh1)) || (System.DateTime.Now >= lic_end))
                    {
                        reject_mode = true;
                    }
                }
            }
            if (reject_mode == true)
            {
                err_msg = @"Не поддерживается для данного типа лицензии";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Picks an enumerator by mode and resolves the inputs. In delta mode with no inputs, it
        /// scans for completed archive sets instead. It registers and unpacks the transport files
        /// and delta archives, then copies every result file to the main or secondary path. Finally
        /// it logs errors, sends notifications, and removes the inputs once at least one file has
        /// been copied.
        /// </summary>
        public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr,
            bool is_background_mode)
        {
            bool f_ret = false;
            s_proc.reset_for_new_op();
            PsDb db = context.get_db_con();
            RCFileEnumerator f_enum = null;
            // Enumerator choice: delta mode uses the delta enumerator. Otherwise type 0 leaves
            // f_enum null, type 2 uses RFoivInDirEnumerator with true, and any other type uses it
            // with false.
            uint input_mode = lkcb_workflow.EDocRFoivWorkFlowType.str_to_uint(input_params[2].get_filled_text());
            if (delta_mode)
            {
                f_enum = new cb_workflow.Cb4512InFileEnumerator(delta_mode);
            }
            else
            {
                if (input_mode != 0u)
                {
                    if (input_mode == 2u)
                        f_enum = new RFoivInDirEnumerator(db, new epvv_workflow.EnRFoivCharterType("tz"), true); //проверка txt после дешифровки - через ограничение доступа эцп
                    else
                        f_enum = new RFoivInDirEnumerator(db, new epvv_workflow.EnRFoivCharterType("tz"), false);//проверка txt до дешифровки - по данным файлового журнала
                }
            }
            s_proc.fill_input_runtime_values(input_params, get_op_name(), flag_in_files_removed,
                                             flag_may_block_process, f_recvr, null, f_enum, null);
            // A null list is replaced by an empty array so the Length checks and loops below need
            // no null test.
            string[] in_f_names = null;
            input_params[0].get_rt_values(out in_f_names);
            if (in_f_names == null)
            {
                in_f_names = new string[0];
            }            
            cb_workflow.DeltaArchFilesFactory da_factory = null;
            List<cb_workflow.DeltaArchElem> arch_tran_for_cons = new List<cb_workflow.DeltaArchElem>();
            //сканирование директории входных файлов в режиме Дельта
            if (in_f_names.Length == 0 && delta_mode)
            {
                List<string> masks_1 = new List<string>();
                List<string> masks_2 = new List<string>();
                List<string> masks_3 = new List<string>();

                masks_1.Add(@"FNSPS*.arj");
                masks_1.Add(@"FTSPS*.arj");
                masks_2.Add(@"ERRDC*.xml");
                masks_2.Add(@"ERRPS*.xml");
                masks_2.Add(@"FC*.xml");
                masks_2.Add(@"EC*.xml");
                masks_2.Add(@"FS*.xml");
                masks_2.Add(@"ES*.xml");
                masks_2.Add(@"NS*.xml");
                masks_2.Add(@"NC*.xml");
                da_factory = new cb_workflow.DeltaArchFilesFactory(db, TrGlobal.ProgDataAppDir, context,
                    cb_workflow.EDeltaArchVolumeType.DA_VOL_4512_IN);
                da_factory.scan_files(input_params[0].get_filled_text(), masks_1, masks_2, masks_3);
                arch_tran_for_cons = da_factory.gen_new_completed_archs(200);
            }

            RCfData fd = context.get_f_data();
            RCSignaContact con_sc = null;
            // The recipient contact is looked up only outside delta mode. In delta mode con_sc and
            // s_con stay null.
            if (!delta_mode)
            {
                if ((con_sc = fd.get_scontact_by_strcode(input_params[1].get_filled_text())) != null)
                    con_sc.cache_s_conf(fd);
            }
            RCSignaContext s_con = null;

            //список нотификаций
            List<RCNotify> notify_list = null;
            // In delta mode the factory gets copies of the IN_ERR notifiers only, skipping entries
            // that are not RCNotifyFns4512. Its error check and notifications run before the main
            // block, so they happen even when nothing is unpacked.
            fd.get_active_notificators(out notify_list, RCNotifyType.NOTIFY_TYPE_FNS_4512);
            if (da_factory != null)
            {
                List<RCNotify> tmp_notify_list = new List<RCNotify>();
                for (int npos = 0; npos < notify_list.Count; npos++)
                {
                    RCNotifyFns4512 tmp_not = notify_list[npos] as RCNotifyFns4512;
                    if ((tmp_not != null) && tmp_not.not_sub_type == RCNotify4512Type.NOTIFY_FNS_4512_IN_ERR)
                    {
                        tmp_notify_list.Add(new RCNotifyFns4512(tmp_not));
                    }
                }
                da_factory.set_notifications(tmp_notify_list);
            }

            //отправка нотификаций об ошибках файлов в архивах дельты
            if (da_factory != null)
                da_factory.check_errors_n_send_notifyes();

            List<REventRuleFileError> err_files = new List<REventRuleFileError>();
            List<REventRuleFileError> err_files_tmp = new List<REventRuleFileError>();

            // The main block runs when there are resolved input files or completed delta archives.
            if ((in_f_names.Length > 0) || (arch_tran_for_cons.Count > 0))
            {
                try
                {
                    // Inputs that fail registration are collected here. They are kept on disk
                    // during the removal step and are passed to get_runtime_errors.
                    List<string> def_serv_list = new List<string>(); // сюда сгенерированные файлы с ошибками
                    context.inc_succ_op_count();
                    context.flush_virtual_events();
                    if (con_sc == null && (!delta_mode))
                        throw new System.SystemException(@"Не удаётся идентифицировать получателя в имеющихся СКЗИ.");
                    cb_workflow.Cb4512InContext ic_proc_con = new cb_workflow.Cb4512InContext(db,
                        TrGlobal.ProgDataAppDir, context);
                    ic_proc_con.set_notify_list(notify_list);

                    // Outside delta mode, a signing context is opened from the recipient's
                    // configuration, and a null configuration aborts the run. The context is
                    // closed in the finally block.
                    if (!delta_mode)
                    {
                        string serr_signa = "";
                        RCSignaConf sconf = con_sc.get_s_conf_ptr();
                        if (sconf == null)
                            throw new System.SystemException("arch_tran_tmp - NULL pointer SC-conf");
                        s_con = new RCSignaContext();
                        s_con.init_sign_local(sconf, out serr_signa);
                    }

                    string[] res_path = null;
                    // Unlike the outgoing operation, a registration failure never stops the loop.
                    // Each failed file becomes an error event and is added to def_serv_list.
                    for (int npos = 0; npos < in_f_names.Length; npos++)
                    {
                        string errt;
                        bool ret = ic_proc_con.add_source_file(in_f_names[npos], out errt);
                        if (!ret)
                        {
                            REventRuleFileError f_err = new REventRuleFileError(f_recvr, context, errt, in_f_names[npos]);
                            err_files.Add(f_err);
                            def_serv_list.Add(in_f_names[npos]);
                        }
                    }

                    //разбор транспортного файла и перемещение извлеченных данных с учетом маршрутизации +регистрация событий
                    List<cb_workflow.CbDocEvtParams> gen_evts = new List<cb_workflow.CbDocEvtParams>();
                    // unpack_tran is called until it returns false, and each non-empty event batch
                    // is logged. It receives s_con and con_sc, both null in delta mode.
                    while (ic_proc_con.unpack_tran(s_con, con_sc, out gen_evts, context))
                    {
                        if (gen_evts.Count > 0)
                        {
                            new REventFnsFileOut(context, this, gen_evts).log();
                        }
                    }

                    //обработка архивов через  механизм дельты                    
                    if (da_factory != null)
                    {
                        // Each completed delta archive is unpacked and its table entry deleted
                        // afterwards. If unpacking throws, that entry and all later ones stay in
                        // the table.
                        for (int apos = 0; apos < arch_tran_for_cons.Count; apos++)
                        {
                            ic_proc_con.unpack_tran_DA(arch_tran_for_cons[apos], out gen_evts, context);
                            if (gen_evts.Count > 0)
                            {
                                new REventFnsFileOut(context, this, gen_evts).log();
                            }
                            //удаляем из таблицы в случае успеха
                            arch_tran_for_cons[apos].delete_entry_form_db(db);
                        }
                    }

                    //вычитка копирование в выходные директории извлеченных данных из транспортного архива
                    ic_proc_con.post_operation();
                    
                    List<string> tmp_rn = new List<string>();
                    // Each result file is routed by name prefix. For example, "uvdc01.xml"
                    // upper-cased starts with "UVDC" and goes to result_secondary. A file whose
                    // target descriptor text is empty is skipped without copying.
                    ic_proc_con.get_result_files(out tmp_rn);
                    for (int rnpos = 0; rnpos < tmp_rn.Count; rnpos++)
                    {
                        string fpath = tmp_rn[rnpos];
                        string fname = Path.GetFileName(fpath);
                        RCOpArgDescriptor res_arg = result;
                        bool proc_as_secondary = false;
                        //признаки квитанций об отправке транспортных файлов RFoiv
                        if ((fname.ToUpper().IndexOf("UVPS") == 0) || (fname.ToUpper().IndexOf("UVDC") == 0) ||
                            (fname.ToUpper().IndexOf("ERRDC") == 0) || (fname.ToUpper().IndexOf("ERRPS") == 0))
                        {
                            res_arg = result_secondary;
                            proc_as_secondary = true;
                        }
                        if ((res_arg != null) && (res_arg.get_filled_text() != ""))
                        {
                            // The receipt category derived from the name is stored as <ES_CAT> in
                            // a runtime store built from the file name, so the mask can use it.
                            // The expansion must yield one path whose directory exists, or the run
                            // fails.
                            string es4_cat = cb_workflow.Cb4512InContext.get_es4_type_by_kvit_uv(fname);
                            RCRuntimeStore st_store = new RCRuntimeStore(fname, "", "", System.DateTime.MinValue, "");

                            st_store.set_val("<ES_CAT>", es4_cat);
                            s_proc.fill_res_value(res_arg, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, st_store, false);
                            res_arg.get_rt_values(out res_path);
                            if (res_path.Length != 1)
                                throw new System.SystemException("Внутрення ошибка выполнения правила");
                            // проверка существования директории назначения для файлов выгрузки
                            string res_dir = file_utils.get_directory_name(res_path[0]);
                            if (!Directory.Exists(res_dir))
                            {
                                throw new System.SystemException("Путь для выгрузки файлов не найден (проверте правильность указания папок выгрузки):" + res_dir);
                            }
                            // The context is told the target directory before the copy, using the
                            // name as it was before any renaming below.
                            ic_proc_con.advise_out_dir_for_file(res_dir, fname);
                            string out_path = System.IO.Path.Combine(res_dir, fname);
                            try
                            {
                                string name_wo_ext = Path.GetFileNameWithoutExtension(out_path);
                                string dir_wo_fname = Path.GetDirectoryName(out_path);
                                string fext = Path.GetExtension(out_path);
                                int fext_pos = 0;

                                // Adds a three-digit counter before the extension until the name
                                // is free, logging a warning each time. For example, if "KV.xml"
                                // and "KV.001.xml" exist, the copy goes to "KV.002.xml". Past 999
                                // the counter grows to four digits.
                                while (File.Exists(out_path))
                                {
                                    fname = name_wo_ext + "." + (++fext_pos).ToString("D3") + fext;
                                    out_path = Path.Combine(dir_wo_fname, fname);
                                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Файл " + name_wo_ext + fext +
                                        " уже существует!", "").log();
                                }
                                // The copy overwrites. Any exception is logged and rethrown as a
                                // SystemException, so the outer catch treats it as a rule failure.
                                File.Copy(fpath, out_path, true);
                                new REventContext(context, @"4512_IN: входной файл " + fname + @" выгружен.", @"4512_IN: входной файл " +
                                                                                                             fname +
                                                                                                             " выгружен в " +
                                                                                                             res_dir).log();

                            }
                            catch (System.Exception ee)
                            {
                                new REvent(ee).log();
                                throw new System.SystemException(ee.Message, ee);
                            }
                            // Only main-path files count in the result statistics. f_ret becomes
                            // true once any file is copied, and that is the condition for removing
                            // inputs below.
                            if (out_path != "" && !proc_as_secondary)
                                s_proc.add_result_stat(out_path); // добавляем статистику в  старый механизм обработки             
                            f_ret = true;
                        }
                    }


                    // Runtime errors go into a separate list, built with def_serv_list.
                    // Registration errors are logged first, then these, and notifications follow.
                    ic_proc_con.get_runtime_errors(context, f_recvr, out err_files_tmp, def_serv_list);

                    for (int eft_pos = 0; eft_pos < err_files.Count; eft_pos++)
                        err_files[eft_pos].log();
                    for (int eft_pos = 0; eft_pos < err_files_tmp.Count; eft_pos++)
                        err_files_tmp[eft_pos].log();

                    //рассылка нотификаций
                    ic_proc_con.send_notifyes();

                    //обработка входных файлов
                    if (f_ret)
                    {
                        // Removal runs only if at least one result file was copied. Files listed
                        // in def_serv_list are kept, and the rest go through the file recoverer
                        // when backup is on or are deleted directly otherwise.
                        for (int rpos = 0; rpos < in_f_names.Length; rpos++)
                        {
                            if (flag_in_files_removed && !def_serv_list.Contains(in_f_names[rpos]))
                            {
                                if (context.get_rule_use_file_backup())
                                {
                                    f_recvr.make_safe_delete(in_f_names[rpos]);
                                }
                                else
                                {
                                    File.Delete(in_f_names[rpos]);
                                }
                            }
                        }
                        // The deletion event covers the whole input list whenever it is non-empty.
                        if (in_f_names.Length > 0)
                            REventFileDel.REventFileDel_generate(in_f_names, context, "");
                    }
                    // Reaching this line means success, even if no result file was copied.
                    f_ret = true;
                }
                catch (System.SystemException se)
                {
                    // The message becomes both the input files' reason text and the rule's error
                    // result, and try_run returns false.
                    RexBaseException rb_e = new RexBaseException(se);
                    f_ret = false;
                    f_recvr.set_input_rule_files_reason_text(se.Message);
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, se.Message);
                }
                finally
                {
                    //закрытие контекста ЭЦП
                    if (s_con != null)
                    {
                        // The signing context is closed on every exit from the main block,
                        // including a caught failure, and the reference is cleared.
                        s_con.close_all();
                        s_con = null;
                    }
                }
            }
            else if (flag_may_block_process)
            {
                // No inputs and no completed archives: with flag_may_block_process set, the
                // operation returns false with a no-new-operation result. Otherwise it returns
                // true.
                f_ret = false;
                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
            }
            else
            {
                f_ret = true;
            }

            // end_op runs on every path that reaches it, after the finally block has closed the
            // signing context.
            s_proc.end_op();
            return f_ret;
        }
    }
}
