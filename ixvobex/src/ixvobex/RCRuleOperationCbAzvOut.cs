/*
 * Packages outgoing response files into transport envelopes and sends them through
 * CbAzvOutContext, as a configurable rule operation. The form methods fill and validate five
 * positional parameters and a test-flow checkbox. That flag is persisted as an XML child element
 * and copied with the operation. check_after_select and check_auth gate the operation on the
 * license key and, for check_after_select, on database and account-mapping state. try_run groups
 * the matched files by a partner name read from each file and sends each group with the same
 * sender code, contacts and algorithm. It deletes inputs after success, logs failures, and in its
 * finally block mails error and warning reports to the active notifiers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using lkcb_workflow;
using cb_azv;


namespace ixvobex
{
    class RCRuleOperationCbAzvOut : RCRuleOperationBase
    {
        public const int OP_NAME_INDEX = 41;
        /// <summary>
        /// Set from checkbox 7 in save_from_controls_childs and stored as the is_test_flow XML
        /// element. It is passed to CbAzvOutContext and to every notification call. When true,
        /// saving also requires a stream mapping check to pass.
        /// </summary>
        protected bool is_test_flow;
        public RCRuleOperationCbAzvOut()
        {
            op_name_idx = OP_NAME_INDEX;
            op_info = "CB_AZV_OUT\r\n - упаковка ответов КО в транспортный конверт и отправка по задаче ЦБ-АЗВ\r\n" + "Входные параметры:\r\n параметр 1 - список файлов.\r\n    Тип:Файловый, список.\r\n параметр 2 - сертификат отправителя.\r\n" + "    Тип:Контакт\r\n";
            // Parameters are used by position everywhere: 0 is the file mask, 1 is the sender code
            // (length-checked on save), 2 and 3 are the sender and recipient contacts, and 4 is an
            // algorithm name chosen from RCCryptoContext.get_avail_crypto_algs.
            input_params = new RCOpArgDescriptor[5];
            input_params[0] = new RCOpArgDescriptor();
            input_params[0].arg_info = "входной список файлов. (маска)";
            input_params[0].arg_name = "Входной список файлов";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[0].is_file_type = true;
            input_params[0].is_list = true;
            input_params[1] = new RCOpArgDescriptor();
            input_params[1].arg_info = "код отправителя";
            input_params[1].arg_name = "код отправителя";
            input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[1].is_file_type = false;
            input_params[1].is_list = false;
            input_params[2] = new RCOpArgDescriptor();
            input_params[2].arg_info = "абонент-отправитель";
            input_params[2].arg_name = "абонент-отправитель";
            input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            input_params[2].is_file_type = false;
            input_params[2].is_list = false;
            input_params[3] = new RCOpArgDescriptor();
            input_params[3].arg_info = "абонент-получатель";
            input_params[3].arg_name = "абонент-получатель";
            input_params[3].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            input_params[3].is_file_type = false;
            input_params[3].is_list = false;
            input_params[4] = new RCOpArgDescriptor();
            input_params[4].arg_info = "алгоритм шифрования";
            input_params[4].arg_name = "алгоритм шифрования";
            input_params[4].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[4].is_file_type = true;
            input_params[4].is_list = true;
            // With this set, try_run deletes each input file after its group is processed
            // successfully.
            flag_in_files_removed = true;
            // можно отключить для версии без транспортного модуля
            flag_may_block_process = true;
        }
        /// <summary>
        /// Returns a constant, independent of the flag_may_block_process field set in the
        /// constructor.
        /// </summary>
        public override bool is_RO_flag_may_block_process()
        {
            return true;
        }
        /// <summary>
        /// Returns a constant, independent of the flag_in_files_removed field, which the
        /// constructor sets to true.
        /// </summary>
        public override bool is_RO_flag_in_files_removed()
        {
            return false;
        }
        /// <summary>
        /// copy_base_class_params_from covers only base-class state. is_test_flow must be copied
        /// separately, or a copied operation would silently revert to a non-test flow.
        /// </summary>
        public override RCRuleOperationBase create_copy()
        {
            RCRuleOperationCbAzvOut ret_obj = new RCRuleOperationCbAzvOut();
            ret_obj.copy_base_class_params_from(this);
            ret_obj.is_test_flow = this.is_test_flow;
            return ret_obj;
        }
        /// <summary>
        /// Validates the edited form in a fixed order and returns false at the first failure, after
        /// showing a message box. The order is: input-mask delay, then the test-flow stream
        /// mapping, then the sender code length.
        /// </summary>
        public override bool save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3, PsDb db_conn, RCRule p_rule)
        {
            // извлечь значения элементов управления в переменные
            string err_msg = "";
            string err_xml = "";
            // проверить на соответствие условиям
            if (!op_form.check_delay_input_mask(20, out err_xml))
            {
                base_utils.ShowErrorMessage("В маске пути входных файлов необходимо задать задержку не менее 20 сек.\r\n" + "Например: C\\temp\\* << 30 sec", "");
                return false;
            }

            // The checkbox value is written into the field before the remaining checks, so the
            // field holds the new value even when save returns false.
            op_form.get_input_cb(7, ref is_test_flow);
            if (is_test_flow)
            {
                // если фоаг тестового потока, то проверим, есть ли настройки назначения соответствия потоков
                RCLocalDbConfig local_db = new RCLocalDbConfig(db_conn);
                RCP5AccMapConfig acc_map_config = local_db.get_current_p5_acc_map_config();
                bool was_warn = false;
                bool was_error = false;
                // The last argument is true here, while check_after_select passes false. Here, a
                // warning from the lookup blocks saving just like an error does.
                acc_map_config.get_node_id_for_otch_type(db_conn, 5002u, out was_warn, out was_error, true);
                if (was_error || was_warn)
                {
                    err_msg = "Необходимо назначить соответствие потока ЦБ-АЗВ и УЗ ЕПВВ в настройках RCollector!";
                }
                if (err_msg != "")
                {
                    base_utils.ShowErrorMessage(err_msg, "");
                    return false;
                }
            }
            // Only the length is compared: a seven-character value such as 1234567 passes, and
            // 123456 is rejected.
            if (input_params[1].get_filled_text().Length != 7)
            {
                base_utils.ShowErrorMessage("код отправителя (3-9 разряды БИК) - должен быть из 7 цифр!", "");
                return false;
            }
            return true;
        }
        /// <summary>
        /// check_flag set to true means the operation is not allowed. Because it starts true, a
        /// null db or an empty EncodedKey ends in the license error. It becomes false only when
        /// decode_key2 succeeds with the 4 bit set in warn_supported_flags. It is forced back to
        /// true when the CRC of LicensedTo differs from the decoded checksum or the expiry time edt
        /// has passed.
        /// </summary>
        public override bool check_after_select(out String err_msg, PsDb db)
        {
            err_msg = "";
            bool check_flag = true;
            if (db != null)
            {
                // проверим ключ авторизации (лицензию)
                RCLocalDbConfig auth_db = new RCLocalDbConfig(db);
                RCAuthConfig auth_cfg = auth_db.get_current_auth_config();
                if (auth_cfg.EncodedKey != "")
                {
                    byte[] read_chk;
                    DateTime edt;
                    Byte supported_flags = 0;
                    Byte warn_supported_flags = 0;
                    Byte check_supported_flags = 0;
                    if (CRAuthModel.decode_key2(auth_cfg.EncodedKey, out read_chk, out edt, out supported_flags, out warn_supported_flags, out check_supported_flags) == true)
                    {
                        if ((warn_supported_flags & 4) > 0)
                        { check_flag = false; }
                    }
                    byte[] key_crc;
                    CRAuthModel.my_crc32(auth_cfg.LicensedTo, out key_crc);
                    // For example, a key whose edt is already in the past is rejected here even
                    // though its warn flags have the 4 bit set.
                    if ((CRAuthModel.compare_crc(key_crc, read_chk) == false) || (DateTime.Now >= edt))
                    {
                        check_flag = true;
                    }
                }
                // Once the license passes, the database must also contain the transport module and
                // an account mapping. Only was_error matters here; was_warn is ignored.
                if (!check_flag)
                {
                    if (!RCP5UpdaterTr.is_rc_tran_module_exists(db, false))
                    {
                        err_msg = "База данных не обновлена для работы с транспортным модулем!";
                        return false;
                    }
                    RCLocalDbConfig local_db = new RCLocalDbConfig(db);
                    RCP5AccMapConfig acc_map_config = local_db.get_current_p5_acc_map_config();
                    bool was_warn = false;
                    bool was_error = false;
                    acc_map_config.get_node_id_for_otch_type(db, 5002u, out was_warn, out was_error, false);
                    // если неважно какой поток, достаточно просто наличие любой настройки
                    if (was_error)
                    {
                        err_msg = "Необходимо настроить учетные записи ВПБР-клиента!";
                        return false;
                    }
                }
            }
            // Also reached when db is null, which leaves check_flag at its initial true.
            if (check_flag)
            {
                err_msg = "Не поддерживается для данного типа лицензии";
                return false;
            }
            return true;
        }
        /// <summary>
        /// The control positions must match those read back on save: checkbox 7 is the one read by
        /// get_input_cb(7), and parameters 0 to 4 go to positions 1 to 5.
        /// </summary>
        public override void init_controls(CFormRuleOpEdit op_form)
        {
            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
            op_form.init_base_geometry(0);
            op_form.fill_extra_params_panel();
            op_form.fill_input_cb(7, "Тестовый поток", is_test_flow, true);
            op_form.fill_input_agr_ctrl(input_params[0], 1, false, false, false);
            op_form.fill_input_agr_ctrl(input_params[1], 2, false, false, false);
            // Positions 3 and 4 are the contact parameters and are the only ones filled with true
            // for the last two boolean arguments.
            op_form.fill_input_agr_ctrl(input_params[2], 3, false, true, true, null, null);
            op_form.fill_input_agr_ctrl(input_params[3], 4, false, true, true, null, null);
            List<String> algs_name_list = RCCryptoContext.get_avail_crypto_algs();
            op_form.fill_input_agr_ctrl(input_params[4], 5, false, false, false, algs_name_list, null);
        }

        /// <summary>
        /// Static, so one timestamp is shared by every instance of this operation in the process.
        /// MinValue means the warning has not been logged yet.
        /// </summary>
        public static DateTime dt_warn_auth = DateTime.MinValue;

        /// <summary>
        /// Applies the same key test as check_after_select but without the database checks, and
        /// returns true when the license allows the operation. On refusal it logs a system warning
        /// at most once per 30 minutes. For example, after a warning at 10:00, a refusal at 10:20
        /// logs nothing and one at 10:31 logs again and resets the timestamp.
        /// </summary>
        protected bool check_auth(PsDb db_con)
        {
            bool check_flag = true;
            RCLocalDbConfig auth_db = new RCLocalDbConfig(db_con);
            RCAuthConfig auth_cfg = auth_db.get_current_auth_config();
            if (auth_cfg.EncodedKey != "")
            {
                byte[] read_chk;
                DateTime edt;
                Byte supported_flags = 0;
                Byte warn_supported_flags = 0;
                Byte check_supported_flags = 0;
                if (CRAuthModel.decode_key2(auth_cfg.EncodedKey, out read_chk, out edt, out supported_flags, out warn_supported_flags, out check_supported_flags) == true)
                {
                    if ((warn_supported_flags & 4) > 0)
                    { check_flag = false; }
                }
                byte[] key_crc;
                CRAuthModel.my_crc32(auth_cfg.LicensedTo, out key_crc);
                if ((CRAuthModel.compare_crc(key_crc, read_chk) == false) || (DateTime.Now >= edt))
                {
                    check_flag = true;
                }
            }
            if (check_flag)
            {
                bool need_log = false;
                if (dt_warn_auth == DateTime.MinValue)
                {
                    need_log = true;
                }
                else
                {
                    if (dt_warn_auth.AddMinutes(30) < DateTime.Now)
                    {
                        need_log = true;
                    }
                }
                if (need_log)
                {
                    REvent new_evt2 = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ключ лицензии не поддерживает работу с ЦБ-АЗВ!", "");
                    new_evt2.log();
                    dt_warn_auth = DateTime.Now;
                }
            }
            return !check_flag;
        }

        /// <summary>
        /// Only the is_test_flow element is handled. An empty or whitespace value keeps the current
        /// flag, and any text Boolean.Parse does not accept throws a FormatException.
        /// </summary>
        public override void load_xml_process_child_elem(string elem_name, string elem_val)
        {
            if (elem_name == "is_test_flow")
            {
                if (elem_val.Trim() != "")
                {
                    this.is_test_flow = Boolean.Parse(elem_val.Trim());
                }
            }
        }
        public override String get_xml_child_elems()
        {
            StringBuilder op_elem_sb = new StringBuilder();
            // bool.ToString writes True or False, which Boolean.Parse in
            // load_xml_process_child_elem reads back.
            op_elem_sb.Append("<is_test_flow>" + this.is_test_flow.ToString() + "</is_test_flow>\r\n");
            return op_elem_sb.ToString();
        }

        /// <summary>
        /// Does nothing when the SMTP noter is switched off. Otherwise it hands the exception to
        /// every basic-error notifier, in list order.
        /// </summary>
        protected void send_notify_on_exception(List<RCNotifyAZV> notifyes, PsDb dbc, System.SystemException exc)
        {
            RCSmtpNoterConfig n_conf = new RCLocalDbConfig(dbc).get_current_smtp_noter_config();
            if (!n_conf.noter_on)
            {
                return;
            }
            for (int i = 0; i < notifyes.Count; i++)
            {
                notifyes[i].try_send_notify_basic_error_exc(n_conf, exc, is_test_flow);
            }
        }
        /// <summary>
        /// The is_test_flow parameter hides the field of the same name; try_run passes the field
        /// itself.
        /// </summary>
        protected void send_notifyes_on_evt_erros(List<RCNotifyAZV> notifyes, PsDb dbc, List<REventRuleFileError> events_error, bool is_test_flow)
        {
            RCSmtpNoterConfig n_conf = new RCLocalDbConfig(dbc).get_current_smtp_noter_config();
            if (!n_conf.noter_on)
            {
                return;
            }
            for (int i = 0; i < notifyes.Count; i++)
            {
                notifyes[i].try_send_notify_basic_error_files(n_conf, events_error, is_test_flow);
            }
        }
        /// <summary>
        /// Unlike the error variant, this one checks for an empty message list itself, so try_run
        /// calls it unconditionally.
        /// </summary>
        protected void send_notifyes_on_infos(List<RCNotifyAZV> notifyes, PsDb dbc, List<String> info_msg, bool test_flow_status)
        {
            RCSmtpNoterConfig n_conf = new RCLocalDbConfig(dbc).get_current_smtp_noter_config();
            if (!n_conf.noter_on)
            { return; }
            if (info_msg.Count == 0)
            { return; }
            for (int i = 0; i < notifyes.Count; i++)
            {
                notifyes[i].try_send_notify_out_msg_report(n_conf, info_msg, test_flow_status);
            }
        }

        /// <summary>
        /// Returns false when a group fails without file backup, when an exception is caught, or
        /// when no files match and the operation may block. It returns true when the last processed
        /// group succeeded, or failed with file backup on.
        /// </summary>
        public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
        {
            bool res = false;
            s_proc.reset_for_new_op();
            PsDb db_con = context.get_db_con();
            // The enumerator is configured from the allow_attach_free_bvd setting and is passed to
            // fill_input_runtime_values for matching the input files.
            CbAzvOutFileEnumerator er = new CbAzvOutFileEnumerator(new RCLocalDbConfig(db_con).get_current_azv_config().allow_attach_free_bvd);
            // Runtime parameter values are filled from the mask only when check_auth returns true.
            // The rest of try_run runs in either case.
            if (check_auth(db_con))
            {
                s_proc.fill_input_runtime_values(input_params, get_op_name(), flag_in_files_removed, flag_may_block_process, f_recvr, null, er, null);
            }

            string[] input_files = null;
            input_params[0].get_rt_values(out input_files);
            RCfData f_data = context.get_f_data();
            String source_code = input_params[1].get_filled_text();
            RCCryptoContact sender_cont = null;
            RCCryptoContact recipent_cont = null;
            // по пустящей отправляем пакеты получателю - этот параметр - правый контакт 
            sender_cont = f_data.get_crypto_contact_by_strcode(input_params[2].get_filled_text());
            recipent_cont = f_data.get_crypto_contact_by_strcode(input_params[3].get_filled_text());
            String used_alg = input_params[4].get_filled_text();
            // Error notifiers go to notifyes and report notifiers to report_notifyes. Both are
            // filled inside the try, so an exception thrown before that loop, such as the
            // transport-module check, leaves them empty and no mail is sent.
            List<RCNotifyAZV> notifyes = new List<RCNotifyAZV>();
            List<RCNotifyAZV> report_notifyes = new List<RCNotifyAZV>();
            List<REventRuleFileError> events_error = new List<REventRuleFileError>();
            List<String> info_msg = new List<String>();
            CbAzvOutContext pkcb001_context1 = null;

            if (input_files != null && input_files.Length != 0)
            {
                try
                {
                    if (!RCP5UpdaterTr.is_rc_tran_module_exists(db_con, false))
                    {
                        throw new System.SystemException("БД не обновлена для работы с транспортным модулем");
                    }
                    List<RCNotify> notify_list = null;
                    f_data.get_active_notificators(out notify_list, RCNotifyType.NOTIFY_TYPE_AZV);
                    for (int i = 0; i < notify_list.Count(); i++)
                    {
                        RCNotifyAZV azv_notify = notify_list[i] as RCNotifyAZV;
                        if (azv_notify != null)
                        {
                            if (azv_notify.not_sub_type == RCNotifyAZVType.NOTIFY_AZV_OUT_BASIC_ERROR)
                            {
                                notifyes.Add(azv_notify);
                            }
                            if (azv_notify.not_sub_type == RCNotifyAZVType.NOTIFY_AZV_OUT_REPORT)
                            {
                                report_notifyes.Add(azv_notify);
                            }
                        }
                    }
                    // Once there are input files, the operation count is raised and virtual events
                    // are flushed before the sender check.
                    context.inc_succ_op_count();
                    context.flush_virtual_events();
                    // партнер не идентифицирован
                    if (sender_cont == null)
                    {
                        throw new System.SystemException("Не удаётся идентифицировать отправителя получателя в имеющихся СКЗИ.");
                    }
                    // One context instance serves every group sent in this run.
                    pkcb001_context1 = new CbAzvOutContext(db_con, TrGlobal.ProgDataAppDir, context, is_test_flow);
                    // разделим файлы для которых не удаётся определить имя партнера
                    List<String> unknown_p_fname_list = new List<string>();
                    SortedList<String, List<String>> known_names_paths = new SortedList<string, List<string>>();
                    // Files with an empty extracted partner name are sent one by one. The others
                    // are grouped per name in a list sorted by key. For example, a and b naming X
                    // plus an unnamed c give one call with [c], then one with [a, b].
                    for (int i = 0; i < input_files.Length; i++)
                    {
                        String p_name = DocCbAzvDbFactory.extract_p_name_from_vipisk(input_files[i], EDocAZVInternalType.DOC_TYPE_AZV_BVS);
                        if (p_name == "")
                        {
                            unknown_p_fname_list.Add(input_files[i]);
                            continue;
                        }
                        if (!known_names_paths.ContainsKey(p_name))
                        {
                            known_names_paths.Add(p_name, new List<String>());
                        }
                        known_names_paths[p_name].Add(input_files[i]);
                    }
                    for (int i = 0; i < unknown_p_fname_list.Count; i++)
                    {
                        List<String> paths = new List<string>();
                        paths.Add(unknown_p_fname_list[i]);
                        string stream_key = "";
                        string warn_msg2 = "";
                        // stream_key comes back from the send and labels the error event and the
                        // last-rule result. A non-empty warn_msg2 is queued for the report mail
                        // even when the send succeeds.
                        bool is_processed = pkcb001_context1.process_es_out(paths, sender_cont, recipent_cont, source_code, used_alg, out stream_key, s_proc, out warn_msg2);
                        if (warn_msg2 != "")
                        {
                            info_msg.Add(warn_msg2);
                        }
                        if (!is_processed)
                        {
                            // запись неудачной обработки документов в журнал
                            REventRuleFileError fe_evt = new REventRuleFileError(f_recvr, context, stream_key, paths);
                            fe_evt.log();
                            events_error.Add(fe_evt);
                            // With file backup on, the failure is logged and the loop moves on
                            // with res set to true. Without it, the last-rule result is marked as
                            // an error and break leaves this loop only, so the named groups below
                            // are still sent and can set res back to true.
                            if (context.get_rule_use_file_backup())
                            {
                                res = true;
                                continue;
                            }
                            else
                            {
                                res = false;
                                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, stream_key);
                                break;
                            }
                        }
                        // Files are deleted only after a successful send. With backup on they go
                        // through f_recvr.make_safe_delete; otherwise they are removed directly.
                        for (int j = 0; j < paths.Count; j++)
                        {
                            // если при удачной обработке получили запрос на удаление входных файлов, сработаем этот елемент
                            // надо удалять файлы, обработанные по указанной маске в пакете :
                            if (this.flag_in_files_removed)
                            {
                                if (context.get_rule_use_file_backup())
                                {
                                    f_recvr.make_safe_delete(paths[j]);
                                }
                                else
                                {
                                    File.Delete(paths[j]);
                                }
                            }
                        }
                        // The file-deletion event is generated for the group whether or not
                        // flag_in_files_removed caused a deletion.
                        REventFileDel.REventFileDel_generate(paths.ToArray(), context, "");
                        res = true;
                    }
                    // SortedList.Keys is an indexable IList, so the groups are visited in key
                    // order.
                    IList<String> k_keys = known_names_paths.Keys;
                    for (int i = 0; i < k_keys.Count; i++)
                    {
                        string key_name = k_keys[i];
                        List<string> n_paths = known_names_paths[key_name];
                        string stream_key = "";
                        string warn_msg2 = "";

                        // The same send, error and deletion steps as for the unnamed files above,
                        // applied to a whole group at once.
                        bool is_processed = pkcb001_context1.process_es_out(n_paths, sender_cont, recipent_cont, source_code, used_alg, out stream_key, s_proc, out warn_msg2);
                        if (warn_msg2 != "")
                        {
                            info_msg.Add(warn_msg2);
                        }
                        if (!is_processed)
                        {
                            // запись неудачной обработки документов в журнал
                            REventRuleFileError fe_evt = new REventRuleFileError(f_recvr, context, stream_key, n_paths);
                            fe_evt.log();
                            events_error.Add(fe_evt);
                            if (context.get_rule_use_file_backup())
                            {
                                res = true;
                                continue;
                            }
                            else
                            {
                                res = false;
                                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, stream_key);
                                break;
                            }
                        }
                        for (int j = 0; j < n_paths.Count; j++)
                        {
                            // если при удачной обработке получили запрос на удаление входных файлов, сработаем этот елемент
                            // надо удалять файлы, обработанные по указанной маске в пакете :
                            if (this.flag_in_files_removed)
                            {
                                if (context.get_rule_use_file_backup())
                                {
                                    f_recvr.make_safe_delete(n_paths[j]);
                                }
                                else
                                {
                                    File.Delete(n_paths[j]);
                                }
                            }
                        }
                        REventFileDel.REventFileDel_generate(n_paths.ToArray(), context, "");
                        res = true;
                    }
                }
                catch (System.SystemException exc)
                {
                    new RexBaseException(exc);
                    res = false;
                    f_recvr.set_input_rule_files_reason_text(exc.Message);
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, exc.Message);
                    send_notify_on_exception(notifyes, db_con, exc);
                }
                finally
                {
                    // Runs after both success and failure, so errors and warnings gathered before
                    // an exception are still mailed.
                    if (events_error.Count > 0)
                    {
                        send_notifyes_on_evt_erros(notifyes, db_con, events_error, is_test_flow);
                    }
                    send_notifyes_on_infos(report_notifyes, db_con, info_msg, is_test_flow);
                }
            }
            else
            {
                // No matched files: a blocking operation reports that there was nothing new and
                // returns false, while a non-blocking one returns true.
                if (this.flag_may_block_process)
                {
                    res = false;
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
                }
                else
                {
                    res = true;
                }
            }

            // Pairs with reset_for_new_op at the top, and is reached on every path because
            // exceptions are caught above.
            s_proc.end_op();
            return res;
        }
    };
}
