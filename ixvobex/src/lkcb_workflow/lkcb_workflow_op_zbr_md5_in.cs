/*
 * Defines two workflow rule operations, one for decoding incoming files and one for encoding
 * outgoing files, which differ mainly in how many crypto contacts they take and in the
 * CbZbrMd5Context call they make. In each one, try_run first resets the string processor and fills
 * the runtime values of the input descriptors, then reads the input file paths and looks up the
 * crypto contacts by their configured text. Next it collects the active notifiers and counts the
 * operation as successful. It then groups the paths by base short name and hands each group to one
 * shared CbZbrMd5Context. After a group succeeds, its input files are deleted; a failure either
 * skips to the next group or stops the run, depending on file backup. Any SystemException becomes
 * an error result plus e-mail notices through send_notify_on_exception.
 */
using ixvobex;
using System;
using System.Collections.Generic;
using System.Linq;

namespace lkcb_workflow
{
    /// <summary>
    /// Decoding operation: takes a file-list mask and a recipient contact, and writes its results
    /// to the path given in the result descriptor.
    /// </summary>
    internal class RCRuleOperationZBRMD5In : RCRuleOperationBase
    {
        /// <summary>
        /// Assigned to op_name_idx in the constructor; the encoding class uses 46, so each
        /// operation has its own index.
        /// </summary>
        public const int OP_NAME_INDEX = 45;

        public RCRuleOperationZBRMD5In() : base()
        { 
            this.op_name_idx = RCRuleOperationZBRMD5In.OP_NAME_INDEX;
            this.op_info = "ZBR_MD5_IN\r\n - расшифровка и снятие подписи ЗБР.md5\r\n" +
                "Входные параметры:\r\n параметр 1 - список файлов.\r\n    Тип:Файловый, список.\r\n";
            // try_run reads these descriptors by index: 0 gives the file paths and 1 gives the
            // recipient's code text.
            this.input_params = new RCOpArgDescriptor[2];
            this.input_params[0] = new RCOpArgDescriptor();
            this.input_params[0].arg_info = "Входной список файлов. (маска)";
            this.input_params[0].arg_name = "Входной список файлов";
            this.input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            this.input_params[0].is_file_type = true;
            this.input_params[0].is_list = true;

            this.input_params[1] = new RCOpArgDescriptor();
            this.input_params[1].arg_info = "Абонент-получатель";
            this.input_params[1].arg_name = "Абонент-получатель";
            this.input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            this.input_params[1].is_file_type = false;
            this.input_params[1].is_list = false;

            this.result = new RCOpArgDescriptor();
            this.result.arg_info = "Путь для выгрузки файлов (Запросы)";
            this.result.arg_name = "Путь для выгрузки файлов (Запросы)";
            this.result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            this.result.is_list = true;
            // Both flags start out true, and the two overrides below report true whatever these
            // fields hold.
            this.flag_in_files_removed = true;
            this.flag_may_block_process = true;
        }

        /// <summary>
        /// Returns a constant true; it does not read flag_may_block_process.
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
        /// The new instance gets its descriptors from its own constructor, and
        /// copy_base_class_params_from then copies the base-class settings from this one.
        /// </summary>
        public override RCRuleOperationBase create_copy()
        {
            RCRuleOperationZBRMD5In cp_op = new RCRuleOperationZBRMD5In();

            cp_op.copy_base_class_params_from(this);

            return cp_op;
        }

        public override void init_controls(CFormRuleOpEdit op_form)
        {
            op_form.Text = this.get_sdt_form_capture(op_form.op_n_pos);

            //Инициализируем базовые элементы формы
            op_form.init_base_geometry(0);

            //Панель дополнительных параметров
            op_form.fill_extra_params_panel();

            //Добавляем элементы управления для настройки входных параметров
            op_form.fill_input_agr_ctrl(input_params[0], 1, false, false, false, null, null);
            // The position argument is the descriptor index plus one, matching the numbering in
            // op_info.
            op_form.fill_input_agr_ctrl(input_params[1], 2, false, true, true, null, null);

            //Добавляем элементы управления для настройки выходных параметров
            op_form.fill_result_panel(result);
        }

        /// <summary>
        /// Reads the SMTP noter settings from the local database on each call; when they are off it
        /// returns without using the list, otherwise each collected notifier gets the exception
        /// message tagged as a decoding error.
        /// </summary>
        protected void send_notify_on_exception(List<RCNotifyZBRBraririo> notifyes, PsDb dbc, System.SystemException exc)
        {
            RCSmtpNoterConfig noter_cfg = (new RCLocalDbConfig(dbc)).get_current_smtp_noter_config();

            if (noter_cfg.noter_on == false)
                return;

            for (int i = 0; i < notifyes.Count; i++)
            {
                notifyes[i].try_send_notify_in_basic_error(noter_cfg, exc.Message, CbZbrMd5Context.EZBRMd5OpType.ZBR_MD5_DECR);
            }
        }

        public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
        {
            bool res = false;
            // Clears the processor's state from the previous operation before this operation's
            // inputs are filled.
            s_proc.reset_for_new_op();

            PsDb dbc = context.get_db_con();

            //Подготовка входных значений
            s_proc.fill_input_runtime_values(input_params, get_op_name(), flag_in_files_removed, flag_may_block_process, f_recvr, null, new ZbrMd5InFileEnumerator(), null);

            //-----------------------------------------------------------------------------------------
            //Перепишем входные данные
            string[] f_names;
            // These are the paths the processor resolved from the mask; a null or empty result
            // takes the no-input branch at the bottom.
            input_params[0].get_rt_values(out f_names);

            //Считаем входные данные
            RCfData fData = context.get_f_data();

            RCCryptoContact recipient = null;
            // The lookup may yield null; that is checked only inside the try, so a missing
            // recipient goes through the error path.
            recipient = fData.get_crypto_contact_by_strcode(input_params[1].get_filled_text());

            //Собираем оповещения
            List<RCNotifyZBRBraririo> notifyes = new List<RCNotifyZBRBraririo>();

            //Цикл по всем входным файлам
            if (f_names != null && f_names.Length > 0)
            {
                try
                {
                    // Throwing here lands in the catch below while notifyes is still empty, so a
                    // missing recipient sets the error result and reason text but sends no
                    // notices.
                    if (recipient == null)
                        throw new System.SystemException("Не удаётся идентифицировать отправителя получателя в имеющихся СКЗИ.");

                    List<RCNotify> notifs;
                    fData.get_active_notificators(out notifs, RCNotifyType.NOTIFY_TYPE_ZBR_BRARIRIO);

                    // Only notifiers that are RCNotifyZBRBraririo are kept. Any other kind in the
                    // list is skipped and gets no error notice.
                    for (int i = 0; i < notifs.Count(); i++)
                    {
                        RCNotifyZBRBraririo notifysettings = (notifs[i] as RCNotifyZBRBraririo);

                        if (notifysettings == null)
                            continue;

                        notifyes.Add(notifysettings);
                    }

                    // Counted before any group is processed, so the success count rises even when
                    // every group later fails.
                    context.inc_succ_op_count();
                    context.flush_virtual_events();

                    // One context is shared by all groups and carries the notifier list collected
                    // above.
                    CbZbrMd5Context operativeContext = new CbZbrMd5Context(dbc, TrGlobal.ProgDataAppDir, context, CbZbrMd5Context.EZBRMd5OpType.ZBR_MD5_DECR);
                    operativeContext.set_notify_list(notifyes);

                    // 09.11.23. Готовим сгрупированные по полному имени файлы для обработки:
                    SortedList<string, List<string>> shNamesList = new SortedList<string, List<string>>();
                    // Each path goes into exactly one group, keyed by its base short name; two
                    // paths with the same base name are handed over together, and groups run in
                    // sorted key order.
                    for (int c_f_idx = 0; c_f_idx < f_names.Length; c_f_idx++)
                    {
                        string baseShFname = ZbrMd5Factory.get_base_short_fname_from_fpath(f_names[c_f_idx]);

                        if (!shNamesList.ContainsKey(baseShFname))
                        {
                            shNamesList.Add(baseShFname, new List<string>());
                        }

                        shNamesList[baseShFname].Add(f_names[c_f_idx]);
                    }

                    // 09.11.23. Сгрупированные в списки по идентификаторам архивов ПДО с именами ES файлы обрабатываем:
                    for (int shn_idx = 0; shn_idx < shNamesList.Keys.Count; shn_idx++)
                    {
                        List<string> srtArchFileNames = shNamesList[shNamesList.Keys[shn_idx]];
                        string ext_op_file_out_path = "";

                        // On failure, ext_op_file_out_path holds whatever the context set, and it
                        // is logged together with the group's input paths.
                        if (!operativeContext.process_es_in(srtArchFileNames, out ext_op_file_out_path, recipient, result.get_filled_text()))
                        {
                            // Ошибка обработки, обработанный файл 0 размера неоходимо перенести в папку ошибок
                            new REventRuleFileError(f_recvr, context, ext_op_file_out_path, srtArchFileNames).log();
                            // With file backup on, the failed group's inputs are left on disk,
                            // because continue skips the deletion loop, and the run goes on to the
                            // next group.
                            if (context.get_rule_use_file_backup())
                            {
                                res = true;
                                continue;
                            }
                            else
                            {
                                // With file backup off, the first failed group ends the loop, and
                                // any groups after it are not processed.
                                res = false;
                                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, ext_op_file_out_path);
                                break;
                            }
                        }

                        // 09.11.23. Удаляем входные файлы, если в настройках этой операции задан признак удаления обработанных входных файлов
                        for (int d_f_idx = 0; d_f_idx < srtArchFileNames.Count; d_f_idx++)
                        {
                            // Deletion happens only when flag_in_files_removed is set, which the
                            // constructor does; paths that no longer exist are skipped.
                            if (this.flag_in_files_removed == true)
                            {
                                if (System.IO.File.Exists(srtArchFileNames[d_f_idx]) == true)
                                {
                                    // Under backup the file goes through the recoverer's
                                    // make_safe_delete; otherwise File.Delete removes it
                                    // permanently.
                                    if (context.get_rule_use_file_backup() == true)
                                        f_recvr.make_safe_delete(srtArchFileNames[d_f_idx]);
                                    else
                                        System.IO.File.Delete(srtArchFileNames[d_f_idx]);
                                }
                            }
                        }
                        // res reflects the last group handled: a group that fails under backup and
                        // is followed by a successful one still leaves true.
                        res = true;
                    }
                }
                catch (System.SystemException exc)
                {
                    new RexBaseException(exc);

                    res = false;
                    // Only SystemException is caught; the message becomes the reason text for the
                    // input files, the last-rule error text, and the body of the notices.
                    f_recvr.set_input_rule_files_reason_text(exc.Message);

                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, exc.Message);

                    send_notify_on_exception(notifyes, dbc, exc);
                }
            }
            else
            {
                // No input files: with the blocking flag set, the run reports false with
                // LAST_RULE_RES_NO_NEW_OP instead of an error.
                if (this.flag_may_block_process == true)
                {
                    res = false;

                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
                }
                else
                    res = true;
            }

            // Reached on every path that does not throw past the catch, so it closes the
            // processor's operation opened by reset_for_new_op.
            s_proc.end_op();

            return res;
        }
    }

    /// <summary>
    /// Encoding operation: takes a file-list mask, sender and recipient contacts and an algorithm
    /// name, and passes them to CbZbrMd5Context.process_es_out.
    /// </summary>
    internal class RCRuleOperationZBRMD5Out : RCRuleOperationBase
    {
        /// <summary>
        /// Assigned to op_name_idx; it differs from the 45 used by the decoding operation.
        /// </summary>
        public const int OP_NAME_INDEX = 46;

        public RCRuleOperationZBRMD5Out() : base()
        { 
            this.op_name_idx = RCRuleOperationZBRMD5Out.OP_NAME_INDEX;
            this.op_info = "ZBR_MD5_OUT\r\n - шифрование и подписи архивов ЗБР.md5\r\n" +
                "Входные параметры:\r\n параметр 1 - список файлов.\r\n    Тип:Файловый, список.\r\n";
            // try_run reads these by index: 0 gives the paths, 1 the sender, 2 the recipient and 3
            // the algorithm name.
            this.input_params = new RCOpArgDescriptor[4];
            this.input_params[0] = new RCOpArgDescriptor();
            this.input_params[0].arg_info = "Входной список файлов. (маска)";
            this.input_params[0].arg_name = "Входной список файлов";
            this.input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            this.input_params[0].is_file_type = true;
            this.input_params[0].is_list = true;

            this.input_params[1] = new RCOpArgDescriptor();
            this.input_params[1].arg_info = "абонент-отправитель";
            this.input_params[1].arg_name = "абонент-отправитель";
            this.input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            this.input_params[1].is_file_type = false;
            this.input_params[1].is_list = false;

            this.input_params[2] = new RCOpArgDescriptor();
            this.input_params[2].arg_info = "абонент-получатель";
            this.input_params[2].arg_name = "абонент-получатель";
            this.input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            this.input_params[2].is_file_type = false;
            this.input_params[2].is_list = false;

            this.input_params[3] = new RCOpArgDescriptor();
            this.input_params[3].arg_info = "алгоритм шифрования";
            this.input_params[3].arg_name = "алгоритм шифрования";
            this.input_params[3].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            this.input_params[3].is_file_type = true;
            this.input_params[3].is_list = true;

            this.result = new RCOpArgDescriptor();
            this.result.arg_info = "Путь для выгрузки файлов";
            this.result.arg_name = "Путь для выгрузки файлов";
            this.result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            this.result.is_list = true;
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

        public override RCRuleOperationBase create_copy()
        {
            RCRuleOperationZBRMD5Out cp_op = new RCRuleOperationZBRMD5Out();

            cp_op.copy_base_class_params_from(this);

            return cp_op;
        }

        public override void init_controls(CFormRuleOpEdit op_form)
        {
            op_form.Text = this.get_sdt_form_capture(op_form.op_n_pos);

            //Инициализируем базовые элементы формы
            op_form.init_base_geometry(0);

            //Панель дополнительных параметров
            op_form.fill_extra_params_panel();

            //Добавляем элементы управления для настройки входных параметров
            op_form.fill_input_agr_ctrl(input_params[0], 1, false, false, false, null, null);
            op_form.fill_input_agr_ctrl(input_params[1], 2, false, true, true, null, null);
            op_form.fill_input_agr_ctrl(input_params[2], 3, false, true, true, null, null);

            List<string> avlCryptoAlgs = RCCryptoContext.get_avail_crypto_algs();
            // The fourth control receives the list returned by
            // RCCryptoContext.get_avail_crypto_algs; the other three get null in that argument.
            op_form.fill_input_agr_ctrl(input_params[3], 4, false, false, false, avlCryptoAlgs, null);

            //Добавляем элементы управления для настройки выходных параметров
            op_form.fill_result_panel(result);
        }

        /// <summary>
        /// Same as the decoding variant, except that each notice is tagged as an encoding error.
        /// </summary>
        protected void send_notify_on_exception(List<RCNotifyZBRBraririo> notifyes, PsDb dbc, System.SystemException exc)
        {
            RCSmtpNoterConfig noter_cfg = (new RCLocalDbConfig(dbc)).get_current_smtp_noter_config();

            if (noter_cfg.noter_on == false)
                return;

            for (int i = 0; i < notifyes.Count; i++)
            {
                notifyes[i].try_send_notify_in_basic_error(noter_cfg, exc.Message, CbZbrMd5Context.EZBRMd5OpType.ZBR_MD5_ENCR);
            }
        }

        public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
        {
            bool res = false;
            // Clears the processor's state before this operation's runtime values are filled.
            s_proc.reset_for_new_op();

            PsDb dbc = context.get_db_con();

            //Подготовка входных значений
            s_proc.fill_input_runtime_values(input_params, get_op_name(), flag_in_files_removed, flag_may_block_process, f_recvr, null, 
                new ZbrMd5OutFileEnumerator(), null);

            //-----------------------------------------------------------------------------------------
            //Перепишем входные данные
            string[] f_names;
            // A null or empty path array takes the no-input branch; otherwise the paths are
            // grouped below.
            input_params[0].get_rt_values(out f_names);

            //Считаем входные данные
            RCfData fData = context.get_f_data();

            RCCryptoContact sender = null, recipient = null;
            sender = fData.get_crypto_contact_by_strcode(input_params[1].get_filled_text());
            // Both lookups run before any check, and either one may yield null.
            recipient = fData.get_crypto_contact_by_strcode(input_params[2].get_filled_text());
            // The algorithm name is passed to process_es_out as it stands; this method does not
            // check it against the available list.
            string algName = input_params[3].get_filled_text();

            List<RCNotifyZBRBraririo> notifyes = new List<RCNotifyZBRBraririo>();

            //Цикл по всем входным файлам
            if (f_names != null && f_names.Length > 0)
            {
                try
                {
                    // Either missing contact throws the same message into the catch while notifyes
                    // is still empty, so no notices go out.
                    if (sender == null)
                        throw new System.SystemException("Не удаётся идентифицировать отправителя получателя в имеющихся СКЗИ.");
                    if (recipient == null)
                        throw new System.SystemException("Не удаётся идентифицировать отправителя получателя в имеющихся СКЗИ.");

                    List<RCNotify> notifs;
                    fData.get_active_notificators(out notifs, RCNotifyType.NOTIFY_TYPE_ZBR_BRARIRIO);

                    // Notifiers that are not RCNotifyZBRBraririo are skipped and get no error
                    // notice.
                    for (int i = 0; i < notifs.Count(); i++)
                    {
                        RCNotifyZBRBraririo notifysettings = (notifs[i] as RCNotifyZBRBraririo);

                        if (notifysettings == null)
                            continue;

                        notifyes.Add(notifysettings);
                    }

                    // Counted as successful before any group is processed, just as in the decoding
                    // operation.
                    context.inc_succ_op_count();
                    context.flush_virtual_events();
                    
                    // One encoding context serves every group and carries the collected notifiers.
                    CbZbrMd5Context operativeContext = new CbZbrMd5Context(dbc, TrGlobal.ProgDataAppDir, context, CbZbrMd5Context.EZBRMd5OpType.ZBR_MD5_ENCR);
                    operativeContext.set_notify_list(notifyes);

                    // 09.11.23. Готовим сгрупированные по полному имени файлы для обработки:
                    SortedList<string, List<string>> shNamesList = new SortedList<string, List<string>>();
                    // Groups the paths by base short name, so all paths sharing that name are
                    // encoded in one process_es_out call, in sorted key order.
                    for (int c_f_idx = 0; c_f_idx < f_names.Length; c_f_idx++)
                    {
                        string baseShFname = ZbrMd5Factory.get_base_short_fname_from_fpath(f_names[c_f_idx]);

                        if (!shNamesList.ContainsKey(baseShFname))
                        {
                            shNamesList.Add(baseShFname, new List<string>());
                        }

                        shNamesList[baseShFname].Add(f_names[c_f_idx]);
                    }

                    // 09.11.23. Сгрупированные в списки по идентификаторам архивов ПДО с именами ES файлы обрабатываем:
                    for (int shn_idx = 0; shn_idx < shNamesList.Keys.Count; shn_idx++)
                    {
                        List<string> srtArchFileNames = shNamesList[shNamesList.Keys[shn_idx]];
                        string ext_op_file_out_path = "";

                        // Takes the group, the contacts, the output path text and the algorithm
                        // name; on false, ext_op_file_out_path is logged with the group's paths.
                        if(!operativeContext.process_es_out(srtArchFileNames, out ext_op_file_out_path, sender, 
                            recipient, sender, result.get_filled_text(), algName))
                        {
                            // Ошибка обработки, обработанный файл 0 размера неоходимо перенести в папку ошибок
                            new REventRuleFileError(f_recvr, context, ext_op_file_out_path, srtArchFileNames).log();
                            // With file backup on, the failed group's inputs stay in place and the
                            // next group is tried.
                            if (context.get_rule_use_file_backup())
                            {
                                res = true;
                                continue;
                            }
                            else
                            {
                                // Without backup, the first failure stops the loop and records the
                                // output path as the error text.
                                res = false;
                                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, ext_op_file_out_path);
                                break;
                            }
                        }

                        // 09.11.23. Удаляем входные файлы, если в настройках этой операции задан признак удаления обработанных входных файлов
                        for (int d_f_idx = 0; d_f_idx < srtArchFileNames.Count; d_f_idx++)
                        {
                            // Each input of a successful group is removed when the flag is set,
                            // through the recoverer if backup is on.
                            if (this.flag_in_files_removed == true)
                            {
                                if (System.IO.File.Exists(srtArchFileNames[d_f_idx]) == true)
                                {
                                    if (context.get_rule_use_file_backup() == true)
                                        f_recvr.make_safe_delete(srtArchFileNames[d_f_idx]);
                                    else
                                        System.IO.File.Delete(srtArchFileNames[d_f_idx]);
                                }
                            }
                        }
                        // A success after an earlier failure under backup leaves true, since only
                        // the last handled group sets res.
                        res = true;
                    }
                }
                catch (System.SystemException exc)
                {
                    new RexBaseException(exc);

                    res = false;
                    // The message is recorded as the reason for the input files and as the
                    // last-rule error, then the notices are sent.
                    f_recvr.set_input_rule_files_reason_text(exc.Message);

                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, exc.Message);

                    send_notify_on_exception(notifyes, dbc, exc);
                }
            }
            else
            {
                // No input files: with the blocking flag set, the result is false with
                // LAST_RULE_RES_NO_NEW_OP.
                if (this.flag_may_block_process == true)
                {
                    res = false;

                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
                }
                else
                    res = true;
            }

            // Closes the operation started by reset_for_new_op on every path that returns
            // normally.
            s_proc.end_op();

            return res;
        }
    }
}
