/*
 * Packages outgoing files into transport envelopes one file at a time through CbKycOutContext, as
 * a configurable rule operation with four positional parameters. post_load_xml upgrades a loaded
 * three-parameter configuration by appending the algorithm descriptor. check_after_select gates
 * the operation on the license key flags and on the database state. try_run resolves both
 * contacts, sends each matched file, deletes it after success when deletion is enabled, and always
 * clears the context's temporary directories at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;

using lkcb_workflow;


namespace ixvobex
{
    class RCRuleOperationKYCOut : RCRuleOperationBase
    {
        public const int OP_NAME_INDEX = 32;
        public RCRuleOperationKYCOut()
        {
            op_name_idx = OP_NAME_INDEX;
            op_info = "KYC_OUT\r\n - упаковка KYC файла в транспортный конверт и отправка\r\n" + "Входные параметры:\r\n параметр 1 - список файлов.\r\n    Тип:Файловый, список.\r\n параметр 2 - сертификат отправителя.\r\n" + "    Тип:Контакт\r\n параметр 3 - сертификат получателя (ЦБРФ).\r\n    Тип:Контакт\r\n";
            // Parameters are used by position: 0 is the file mask, 1 and 2 are the sender and
            // recipient contacts, and 3 is the algorithm name. init_controls places them at
            // positions 1 to 4.
            input_params = new RCOpArgDescriptor[4];
            input_params[0] = new RCOpArgDescriptor();
            input_params[0].arg_info = "входной список файлов. (маска)";
            input_params[0].arg_name = "Входной список файлов";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[0].is_file_type = true;
            input_params[0].is_list = true;
            input_params[1] = new RCOpArgDescriptor();
            input_params[1].arg_info = "абонент-отправитель";
            input_params[1].arg_name = "абонент-отправитель";
            input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            input_params[1].is_file_type = false;
            input_params[1].is_list = false;
            input_params[2] = new RCOpArgDescriptor();
            input_params[2].arg_info = "абонент-получатель";
            input_params[2].arg_name = "абонент-получатель";
            input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            input_params[2].is_file_type = false;
            input_params[2].is_list = false;
            input_params[3] = new RCOpArgDescriptor();
            input_params[3].arg_info = "алгоритм шифрования";
            input_params[3].arg_name = "алгоритм шифрования";
            input_params[3].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[3].is_file_type = true;
            input_params[3].is_list = true;
            flag_in_files_removed = true;
            // можно отключить для версии без транспортного модуля
            flag_may_block_process = true;
        }
        /// <summary>
        /// Configurations already holding four or more descriptors are left unchanged. For a loaded
        /// array of three, entries 0 to 2 are copied into a new array of four and index 3 receives
        /// a fresh algorithm descriptor. The copy relies on the first three entries being present.
        /// </summary>
        public override void post_load_xml()
        {
            int need_count = 4;
            if (this.input_params.Length >= need_count)
            {
                return;
            }
            RCOpArgDescriptor[] n_input_params = new RCOpArgDescriptor[need_count];
            for (int i = 0; i < need_count; i++)
            {
                if (i < need_count - 1)
                {
                    n_input_params[i] = this.input_params[i];
                    continue;
                }
                n_input_params[need_count - 1] = new RCOpArgDescriptor();
                n_input_params[need_count - 1].arg_info = "алгоритм шифрования";
                n_input_params[need_count - 1].arg_name = "алгоритм шифрования";
                n_input_params[need_count - 1].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
                n_input_params[need_count - 1].is_file_type = true;
                n_input_params[need_count - 1].is_list = true;
            }
            this.input_params = n_input_params;
        }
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
        /// This class adds no fields of its own, so the base-class copy is the whole copy.
        /// </summary>
        public override RCRuleOperationBase create_copy()
        {
            RCRuleOperationKYCOut ret_obj = new RCRuleOperationKYCOut();
            ret_obj.copy_base_class_params_from(this);
            return ret_obj;
        }
        /// <summary>
        /// Follows the same flow as the other outgoing operation, but decodes with decode_key and
        /// needs the 128 bit in supported_flags. A mismatched CRC or a passed expiry time still
        /// refuses the key, and a null db or empty key leaves check_flag true.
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
                    if (CRAuthModel.decode_key(auth_cfg.EncodedKey, out read_chk, out edt, out supported_flags) == true)
                    {
                        if ((supported_flags & 128) > 0)
                        { check_flag = false; }
                    }
                    byte[] key_crc;
                    CRAuthModel.my_crc32(auth_cfg.LicensedTo, out key_crc);
                    if ((CRAuthModel.compare_crc(key_crc, read_chk) == false) || (DateTime.Now >= edt))
                    {
                        check_flag = true;
                    }
                }
                // Once the license passes, the transport module must exist and the account-mapping
                // lookup must not report an error; warnings are ignored.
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
                    // KYC_CLASS = 1001
                    acc_map_config.get_node_id_for_otch_type(db, 1001, out was_warn, out was_error, false);
                    // если неважно какой поток, достаточно просто наличие любой настройки
                    if (was_error)
                    {
                        err_msg = "Необходимо настроить учетные записи ВПБР-клиента!";
                        return false;
                    }
                }
            }
            if (check_flag)
            {
                err_msg = "Не поддерживается для данного типа лицензии";
                return false;
            }
            return true;
        }
        public override void init_controls(CFormRuleOpEdit op_form)
        {
            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
            op_form.init_base_geometry(0);
            op_form.fill_extra_params_panel();

            op_form.fill_input_agr_ctrl(input_params[0], 1, false, false, false);
            op_form.fill_input_agr_ctrl(input_params[1], 2, false, true, true, null, null);
            op_form.fill_input_agr_ctrl(input_params[2], 3, false, true, true, null, null);
            // The algorithm list comes from RCCryptoContext and is offered for parameter 3 at
            // position 4.
            List<String> algs_name_list = RCCryptoContext.get_avail_crypto_algs();
            op_form.fill_input_agr_ctrl(input_params[3], 4, false, false, false, algs_name_list, null);
        }

        public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
        {
            bool res = false;
            s_proc.reset_for_new_op();
            PsDb db_con = context.get_db_con();
            // Runtime values are filled unconditionally here, and no file enumerator is supplied.
            s_proc.fill_input_runtime_values(input_params, get_op_name(), flag_in_files_removed, flag_may_block_process, f_recvr, null, null, null);

            string[] input_files = null;
            input_params[0].get_rt_values(out input_files);
            RCfData f_data = context.get_f_data();
            RCCryptoContact sender_cont = null;
            RCCryptoContact recipent_cont = null;
            sender_cont = f_data.get_crypto_contact_by_strcode(input_params[1].get_filled_text());
            recipent_cont = f_data.get_crypto_contact_by_strcode(input_params[2].get_filled_text());
            String used_alg = input_params[3].get_filled_text();
            // Contact configuration is cached only when both contacts resolve. If either is
            // missing and there are input files, the null check inside the try throws.
            if (sender_cont != null && recipent_cont != null)
            {
                sender_cont.cache_s_conf(f_data);
                recipent_cont.cache_s_conf(f_data);
            }
            lkcb_workflow.CbKycOutContext pkcb001_context1 = null;
            if (input_files != null && input_files.Length != 0)
            {
                try
                {
                    if (!RCP5UpdaterTr.is_rc_tran_module_exists(db_con, false))
                    {
                        throw new System.SystemException("БД не обновлена для работы с транспортным модулем");
                    }
                    List<RCNotify> notify_list = null;
                    // All active KYC notifiers are handed to the context as they are, through
                    // set_notify_list.
                    f_data.get_active_notificators(out notify_list, RCNotifyType.NOTIFY_TYPE_KYC);
                    context.inc_succ_op_count();
                    context.flush_virtual_events();
                    // партнер не идентифицирован
                    if (sender_cont == null || recipent_cont == null)
                    {
                        throw new System.SystemException("Не удаётся идентифицировать отправителя получателя в имеющихся СКЗИ.");
                    }
                    pkcb001_context1 = new CbKycOutContext(db_con, TrGlobal.ProgDataAppDir, context);
                    pkcb001_context1.set_notify_list(notify_list);
                    // Each file is sent on its own, and its stream_key labels the error event when
                    // the send fails.
                    for (int i = 0; i < input_files.Length; i++)
                    {
                        string stream_key = "";
                        if (
                            !pkcb001_context1.process_es_out(input_files[i], sender_cont, recipent_cont, out stream_key,used_alg))
                        {
                            // запись неудачной обработки документов в журнал
                            new REventRuleFileError(f_recvr, context, stream_key, input_files[i]).log();
                            // With file backup on, a failed file is logged and skipped with res
                            // set to true. Without it, break ends all processing, because this is
                            // the only loop.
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
                        // если при удачной обработке получили запрос на удаление входных файлов, сработаем этот елемент
                        // надо удалять файлы, обработанные по указанной маске в пакете :
                        if (this.flag_in_files_removed)
                        {
                            if (context.get_rule_use_file_backup())
                            {
                                f_recvr.make_safe_delete(input_files[i]);
                            }
                            else
                            {
                                File.Delete(input_files[i]);
                            }
                            new REventFileDel(input_files[i], context).log();
                        }
                        res = true;
                    }
                }
                catch (System.SystemException exc)
                {
                    // Only SystemException is caught. No notifications are sent here; the message
                    // becomes the input files' reason text and the last-rule error text.
                    new RexBaseException(exc);
                    res = false;
                    f_recvr.set_input_rule_files_reason_text(exc.Message);
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, exc.Message);
                }
                finally
                {
                    // The context is null if an exception came before it was created, so temporary
                    // directories are cleared only when it exists.
                    if (pkcb001_context1 != null)
                    {
                        pkcb001_context1.clear_tmp_dirs();
                    }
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
            s_proc.end_op();
            return res;
        }
    };
}
