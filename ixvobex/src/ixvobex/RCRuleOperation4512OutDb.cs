/*
 * Two rule operations for outgoing 4512 data. RCRuleOperation4512OutDb expands a file mask, loads
 * each matching file into the database through Cb4512OutContextScan, logs the result and stamps
 * the shared static last_db_load_time. RCRuleOperation4512OutDbTran takes pending user requests
 * and either uploads archives or builds them in time-limited slices. A partly built archive job is
 * parked in a static field, so a later run can resume it. When autogen is on and no request is
 * pending, it creates new requests, waiting for a configured delay after the last database load.
 * Both operations refuse to run unless the stored licence key passes the same check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using lkcb_workflow;
using cb_workflow;

namespace ixvobex
{
    /// <summary>
    /// Rule operation with three positional inputs: the file mask list at 0, the signing contact
    /// code at 1 and the send mode name at 2. The form code, the save check and try_run all read
    /// them by these indices.
    /// </summary>
    class RCRuleOperation4512OutDb: RCRuleOperationBase
    {
        /// <summary>
        /// Holds DateTime.Now only after a try_run that got through loading and logging without an
        /// exception. The Tran operation reads it to delay automatic archive generation. MinValue
        /// means no load has happened in this process, and the Tran operation then skips its delay
        /// check.
        /// </summary>
        public static DateTime last_db_load_time = DateTime.MinValue;

        public RCRuleOperation4512OutDb()
        {
            op_name_idx = 26;
            op_info = "4512_OUT_DB\r\n"
                +" - сканирование и обработка файлов по 4512-У на отправку, загрузка файлов в БД\r\n"
                + "Входные параметры:\r\n"
                + " параметр 1 - список файлов.\r\n"
                + "    Тип:Файловый, список.\r\n";

            // The array length and positions must match post_load_xml, which rebuilds arrays saved
            // with fewer entries into this same three-slot layout.
            input_params=new RCOpArgDescriptor[3];

            input_params[0] = new RCOpArgDescriptor();
            input_params[0].arg_info = "входной список файлов. (маска)";
            input_params[0].arg_name = "Входной список файлов";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[0].is_file_type = true;
            input_params[0].is_list = true;

            input_params[1] = new RCOpArgDescriptor();
            input_params[1].arg_info = "Подписывать сертификатом УКЭП"; 
            input_params[1].arg_name = "Подписывать сертификатом УКЭП";
            input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_AB_SIGN;
            input_params[1].is_file_type = false;
            input_params[1].is_list = false;

            input_params[2] = new RCOpArgDescriptor();
            input_params[2].arg_info = "Режим отправки";
            input_params[2].arg_name = "Режим отправки";
            input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[2].is_file_type = false;
            input_params[2].is_list = false;
            // The default mode is the name of flow 0. save_from_controls_childs skips the
            // contact-node check only while the mode text still equals this name.
            input_params[2].fill_param_value(EDocRFoivWorkFlowType.str_flow_name(0u));

            // These fields are saved with the rule, but the two is_RO_flag overrides below return
            // true whatever they hold.
            flag_in_files_removed = true;
            flag_may_block_process = true;
        }

        /// <summary>
        /// Upgrades a descriptor array loaded from an older save to three entries. An array with
        /// one entry becomes [old 0, new signing descriptor, new mode]. An array with two entries
        /// becomes [old 0, old 1, new mode]. At least one entry must exist, because index 0 is
        /// always copied.
        /// </summary>
        public override void post_load_xml()
        {
            int old_l = input_params.Length;
            // An array that already has three or more entries is left as loaded, including any
            // entries past index 2.
            if (old_l >= 3)
            {
                return;
            }

            RCOpArgDescriptor[] new_input_params = new RCOpArgDescriptor[3];

            new_input_params[0] = input_params[0];


            if (input_params.Length < 2)
            {
                new_input_params[1] = new RCOpArgDescriptor();
                new_input_params[1].arg_info = "Подписывать сертификатом УКЭП";
                new_input_params[1].arg_name = "Подписывать сертификатом УКЭП";
                new_input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_AB_SIGN;
                new_input_params[1].is_file_type = false;
                new_input_params[1].is_list = false;
            }
            else
            {
                new_input_params[1] = input_params[1];
            }
            
            // Slot 2 never came from the old array at this point, so it is rebuilt with the same
            // default mode the constructor uses.
            new_input_params[2] = new RCOpArgDescriptor();
            new_input_params[2].arg_info = "Режим отправки";
            new_input_params[2].arg_name = "Режим отправки";
            new_input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            new_input_params[2].is_file_type = false;
            new_input_params[2].is_list = false;
            new_input_params[2].fill_param_value(EDocRFoivWorkFlowType.str_flow_name(0u));

            input_params = new_input_params;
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
        /// Only base-class state is copied, because this class adds no instance fields of its own.
        /// </summary>
        public override RCRuleOperationBase create_copy()
        {
            RCRuleOperation4512OutDb op = new RCRuleOperation4512OutDb();
            op.copy_base_class_params_from(this);
            return op;
        }

        /// <summary>
        /// Builds the edit form rows in the same order as input_params. Row 3 offers the flow names
        /// from get_st_flow_list, so a chosen value is one that str_to_uint in try_run is expected
        /// to map back to a subtype.
        /// </summary>
        public override void init_controls(CFormRuleOpEdit op_form)
        {
            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
            op_form.init_base_geometry(0);

            //блок добавки для спец
            op_form.fill_extra_params_panel();

            op_form.fill_input_agr_ctrl(input_params[0], 1, false, false, false);

            op_form.fill_input_agr_ctrl(input_params[1], 2, true, true, true);

            List<string> makers = EDocRFoivWorkFlowType.get_st_flow_list();
            op_form.fill_input_agr_ctrl(input_params[2], 3, false, false, false, makers);
        }

        /// <summary>
        /// Shared check that the contact nodes for sending are configured. It fails with a message
        /// when the database lacks the transport module tables or when the node lookup for the
        /// fixed report code reports either node empty. test_mode is passed straight to the lookup
        /// to select the test-circuit nodes.
        /// </summary>
        public static bool check_out_nodes_active_for_epvv(PsDb db, bool test_mode, out string err_msg)
        {
            err_msg = "";
            if (!RCP5UpdaterTr.is_rc_tran_module_exists(db, false))
            {
                err_msg = "База данных не обновлена для работы с транспортным модулем!";
                return false;
            }

            //чтение станций контакта для отправки
            RCP5AccMapConfig rc_conf = new RCLocalDbConfig(db).get_current_p5_acc_map_config();
            // Both flags start false and are overwritten through the out parameters of
            // get_node_id_for_otch_type.
            bool is_collector_node_empty = false;
            bool is_epvv_node_empty = false;

            rc_conf.get_node_id_for_otch_type(db, 6002u, out is_epvv_node_empty,
                out is_collector_node_empty, test_mode);
            
            // Either empty node is enough to fail, and the message covers both cases.
            if (is_collector_node_empty || is_epvv_node_empty)
            {
                err_msg = "Необходимо настроить учетные записи ВПБР-агента и(или) соответствие потокам RCollector и ВПБР-агента!";
                return false;
            }
        
            return true;
        }

        /// <summary>
        /// Licence gate run after the operation is chosen. The result is "unsupported" unless the
        /// key decodes, the bitwise AND of its flag byte with 32 is non-zero, the CRC of LicensedTo
        /// matches the key hash, and the expiry time is still in the future. For example, flags
        /// 0x21 pass the bit test, but an expired key still fails. A null db or an empty EncodedKey
        /// also fails.
        /// </summary>
        public override bool check_after_select(out string err_msg, PsDb db)
        {
            err_msg = "";
            bool is_unsup = true;
            if (db != null)
            {
                RCAuthConfig auth_conf = new RCLocalDbConfig(db).get_current_auth_config();
                if (auth_conf.EncodedKey != "")
                {
                    byte[] key_hash = null;
                    DateTime expired_time;
                    byte key_flags = 0;
                    if (CRAuthModel.decode_key(auth_conf.EncodedKey, out key_hash, out expired_time, out key_flags))
                    {
                        if ((key_flags & 32) != 0)
                        {
                            is_unsup = false;
                        }
                    }
                    byte[] licto_crc;
                    CRAuthModel.my_crc32(auth_conf.LicensedTo, out licto_crc);
                    // This runs after the flag test and can only set the result back to
                    // unsupported. A key that failed to decode is already unsupported, so the
                    // outcome stays the same.
                    if (!CRAuthModel.compare_crc(licto_crc, key_hash) || DateTime.Now >= expired_time)
                    {
                        is_unsup = true;
                    }
                }
            }



            if (is_unsup)
            {
                err_msg = "Не поддерживается для данного типа лицензии";
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Runs when the form is saved. With the default mode, flow 0, nothing is checked. With any
        /// other mode, the contact nodes must be configured. Flow 2 checks the test-circuit nodes,
        /// and every other mode checks the regular ones. On failure the message is shown and false
        /// is returned.
        /// </summary>
        public override bool save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3, PsDb db_conn, RCRule p_rule)
        {
            if (input_params[2].get_filled_text() != EDocRFoivWorkFlowType.str_flow_name(0u))
            {
                bool test_mode_nodes = false;
                if (input_params[2].get_filled_text() ==  EDocRFoivWorkFlowType.str_flow_name(2u))
                {
                    test_mode_nodes = true;
                }

                string err_msg = "";
                if (!check_out_nodes_active_for_epvv(db_conn, test_mode_nodes, out err_msg))
                {
                    base_utils.ShowErrorMessage(err_msg);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// One run: resolve the mask to a file list, check the licence, add each file to a scan
        /// context, sort and load, log success, error and warning events, then optionally notify
        /// about files that were rejected. With no files, it reports "no new operation" instead.
        /// </summary>
        public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
        {
            bool rc = false;

            // The processor is reset before it is filled with this operation's runtime values, so
            // values from an earlier operation do not leak in.
            s_proc.reset_for_new_op();
            PsDb db = context.get_db_con();
            
            // The enumerator is handed to fill_input_runtime_values. Its global_alarm_files,
            // collected while the mask is expanded, are later added to the scan context.
            var file_enumerator = new Cb4512OutFileEnumeratorScan(db);

            s_proc.fill_input_runtime_values(input_params, get_op_name(), flag_in_files_removed,
                flag_may_block_process, f_recvr, null, file_enumerator);
            
            string[] files_to_enumerate;

            input_params[0].get_rt_values(out files_to_enumerate);

            // The mode text from slot 2 selects the subtype given to Cb4512OutContextScan.
            uint subtype = EDocRFoivWorkFlowType.str_to_uint(input_params[2].get_filled_text());
                     
            RCfData data_conf = context.get_f_data();
            RCCryptoContact sel_contact = null;
            
            // With an empty signing parameter, sel_contact stays null and is passed as null to
            // every add_source_doc_file call.
            if (input_params[1].get_filled_text() != "")
            {
                sel_contact = data_conf.get_crypto_contact_by_strcode(input_params[1].get_filled_text());
            }

            // This static flag on Cb4512InContext is cleared at the start of every run of this
            // operation.
            Cb4512InContext.suspend_kvit_no_db_warning = false;

            // Same licence evaluation as check_after_select. It is computed here but acted on
            // inside the try, so a failing licence goes through the normal error path in the
            // catch.
            bool is_unsup = true;

            if (db != null)
            {
                RCAuthConfig auth_conf = new RCLocalDbConfig(db).get_current_auth_config();
                if (auth_conf.EncodedKey != "")
                {
                    byte[] key_hash = null;
                    DateTime expired_time;
                    byte key_flags = 0;
                    if (CRAuthModel.decode_key(auth_conf.EncodedKey, out key_hash, out expired_time, out key_flags))
                    {
                        if ((key_flags & 32) != 0)
                        {
                            is_unsup = false;
                        }
                    }
                    byte[] licto_crc;
                    CRAuthModel.my_crc32(auth_conf.LicensedTo, out licto_crc);
                    if (!CRAuthModel.compare_crc(licto_crc, key_hash) || DateTime.Now >= expired_time)
                    {
                        is_unsup = true;
                    }
                }
            }


            // Despite its name, this list collects the input files that add_source_doc_file
            // rejected, and only when error notifiers exist. input_errors holds the matching error
            // text at the same index.
            List<string> input_files_succ = new List<string>();
            //имена входных файлов в случае ошибки
            List<string> input_errors = new List<string>();
            //тексты соответствующих ошибок

            if (files_to_enumerate != null && files_to_enumerate.Length > 0)
            {
                try
                {
                    // The operation counter is raised before any work, so a run that then fails is
                    // still counted.
                    context.inc_succ_op_count();
                    context.flush_virtual_events();

                    f_recvr.exclude_all_inputs();

                    // Thrown as a SystemException so that the catch below records the licence
                    // message as the rule's error result.
                    if (is_unsup)
                    {
                        throw new SystemException("Не поддерживается для данного типа лицензии!");
                    }
                    
                    List<RCNotify> nots = null;
                    List<RCNotifyFns4512> local_err_levels = new List<RCNotifyFns4512>();

                    // Only active notifiers of the 4512 type are fetched. The whole list goes to
                    // the scan context, and the loop below picks out the error notifiers.
                    data_conf.get_active_notificators(out nots, RCNotifyType.NOTIFY_TYPE_FNS_4512);              

                    // Copies every active notifier that is an OUT_ERR subtype with a non-empty
                    // backup_dir. Whether this list is empty decides how per-file failures are
                    // handled further down.
                    for (int cn = 0; cn < nots.Count; cn++)
                    {
                        var n_fns4512 = nots[cn] as RCNotifyFns4512;
                        if (n_fns4512 != null && n_fns4512.not_sub_type == RCNotify4512Type.NOTIFY_FNS_4512_OUT_ERR
                            && n_fns4512.backup_dir != "")
                        {
                            local_err_levels.Add(new RCNotifyFns4512(n_fns4512));
                        }              
                    }

                    var outcon = new Cb4512OutContextScan(subtype, db, TrGlobal.ProgDataAppDir);

                    outcon.set_notify_list(nots);
                    // Alarm files found by the enumerator are added before the source documents.
                    for(int j=0;j< file_enumerator.global_alarm_files.Count;j++)
                    {
                        outcon.add_alarm_file(file_enumerator.global_alarm_files[j]);
                    }

                    // For each file that fails to add, exactly one of two things happens. If error
                    // notifiers exist, the file is queued for the notification step. Otherwise a
                    // file error event is logged at once.
                    for (int i = 0; i < files_to_enumerate.Length; i++)
                    {
                        string err_text;
                        if (!outcon.add_source_doc_file(files_to_enumerate[i], sel_contact, out err_text))
                        {
                            if (local_err_levels.Count > 0)
                            {
                                input_files_succ.Add(files_to_enumerate[i]);
                                input_errors.Add(err_text);
                            }
                            else
                            {
                                new REventRuleFileError(f_recvr, context, err_text, files_to_enumerate[i]).log();
                            }
                        }
                    }

                    // Sorting and loading happen only after every file has been offered, and the
                    // statistics are read only after that.
                    outcon.check_and_sort(context, f_recvr);

                    List<string> succ_names;
                    List<string> err_names;
                    List<int> t_succ;
                    List<string> warnings;

                    outcon.get_succ_and_error_stat(out succ_names, out err_names, out t_succ, out warnings);

                    // Builds a comma-joined list of filter strings, one per entry of t_succ, in
                    // order. Two entries give "f1,f2", where each part is EDoc4512TypeToFilterStr
                    // of that entry. No entries give an empty string.
                    string filter_str="";
                    for (int i = 0; i < t_succ.Count; i++)
                    {
                        if(filter_str!="")
                            filter_str+=",";
                        filter_str+=EDoc4512Type.EDoc4512TypeToFilterStr(t_succ[i]);
                    }

                    // The same filter string goes into both events. The final argument is false
                    // for the successful names and true for the failed ones.
                    REvent4512ScanOut.REvent4512ScanOut_generate(succ_names, filter_str, context, false);

                    REvent4512ScanOut.REvent4512ScanOut_generate(err_names, filter_str, context, true);

                    //warnings
                    foreach (string warn_text in warnings)
                    {
                        new REventContext(context, ELogLevel.UA_LOG_WARN, warn_text, warn_text).log();
                    }

                    // Reached only after the load and its logging succeeded. A run that throws
                    // earlier leaves the previous timestamp in place.
                    last_db_load_time = DateTime.Now;

                    // Set before the notifications, so an exception while sending still turns the
                    // result into false through the catch.
                    rc = true;

                    // The message quotes only the first queued error as an example. Each copied
                    // error notifier backs up the full list of rejected files and then tries to
                    // send with the current SMTP settings.
                    if (input_files_succ.Count > 0)
                    {
                        RCSmtpNoterConfig conf_noter = new RCLocalDbConfig(db).get_current_smtp_noter_config();

                        string main_text = "Обнаружена одна или более ошибок, к примеру: " + input_errors[0];

                        for (int cn = 0; cn < local_err_levels.Count; cn++)
                        {
                            local_err_levels[cn].backup_files_list(input_files_succ, main_text, "", "", true);
                            local_err_levels[cn].try_send_notify(conf_noter);
                        }
                    }
                }
                catch (SystemException ex)
                {
                    
                    new RexBaseException(ex);
                    // On any SystemException, the message becomes the reason text for the input
                    // files and the rule's last result is marked as an error.
                    rc = false;
                    f_recvr.set_input_rule_files_reason_text(ex.Message);
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, ex.Message);

                }
            }
            else
            {
                //set flag about no ops
                if (flag_may_block_process)
                {
                    // An empty file list counts as "nothing to do". With the blocking flag set it
                    // returns false and records NO_NEW_OP. Otherwise it returns true.
                    rc = false;
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP);
                }
                else
                {
                    rc = true;
                }
            }

            // Reached after both the processed and the empty-list paths, so the processor's
            // operation is closed before returning.
            s_proc.end_op();

            return rc;
        }
    }
    
    /// <summary>
    /// Handles 4512 make-archive and upload-archive user requests. Archive building can span
    /// several runs through the static context below. When autogen is on and no request or paused
    /// job exists, it generates new requests itself.
    /// </summary>
    class RCRuleOperation4512OutDbTran : RCRuleOperationBase
    {
        /// <summary>
        /// Archive-building job kept between runs after it ran out of its time slice. The next
        /// try_run of any instance resumes it instead of taking a new request. It is cleared when
        /// the job finishes, when an exception occurs, or when it has been idle longer than the
        /// configured lifetime.
        /// </summary>
        private static Cb4512OutContextTran fns_context_last_op = null;
        /// <summary>
        /// Set when check_es_to_upload reports a created batch. It enforces at least one minute
        /// between automatic uploads.
        /// </summary>
        protected static DateTime last_db_autoupload_time = DateTime.MinValue;

        protected PsDb db_conn;


        /// <summary>
        /// These two flags are saved by pack_to_xml, restored by load_from_xml, set from form
        /// checkboxes 6 and 7, and copied by create_copy.
        /// </summary>
        bool autogen;
        bool delta_mode;

        public RCRuleOperation4512OutDbTran()
        {
            op_name_idx = 27;
            op_info = "4512_OUT_DB_TRAN\r\n"
                +" - формирование архивов 4512У на отправку по запросу из БД\r\n"
                + "Входные параметры:\r\n"
                + " параметр 1 - получатель СКЗИ-абонент (Валютн.контроль).\r\n"
                + "    Тип:Контакт\r\n"
                + " параметр 2 - рег-но банка (4 цифры).\r\n"
                + "    Тип:строковый.\r\n"
                + " параметр 3 - рег-но филиала (4 цифры).\r\n"
                + "    Тип:строковый. "
                + " параметр 4 - получатель СКЗИ-абонент для тестового контура.\r\n"
                + "    Тип:Контакт\r\n"
                + "Результат:\r\n"
                + "    Тип:Файловый - путь выгрузки архивных файлов на отправку.";

            // Five positional inputs: encryption contact, bank code, branch code, files per
            // archive and test encryption contact. try_run and the form code address them by these
            // indices.
            input_params=new RCOpArgDescriptor[5];

            input_params[0] = new RCOpArgDescriptor();
            input_params[0].arg_info = "абонент-получатель для шифрования";
            input_params[0].arg_name = "абонент-получатель для шифрования";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            input_params[0].is_file_type = false;
            input_params[0].is_list = false;

            input_params[1] = new RCOpArgDescriptor();
            input_params[1].arg_info = "регистрац.номер банка (4 цифр.)";
            input_params[1].arg_name = "код банка";
            input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[1].is_file_type = false;
            input_params[1].is_list = false;

            input_params[2] = new RCOpArgDescriptor();
            input_params[2].arg_info = "номер филиала (4 цифр.)";
            input_params[2].arg_name = "номер филиала";
            input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[2].is_file_type = false;
            input_params[2].is_list = false;

            
            input_params[3] = new RCOpArgDescriptor();
            // Parsed as Int32 by save_from_controls_childs, and passed by try_run as the
            // per-archive file count to arch_tran_tmp.
            input_params[3].arg_info = "Максимальное количество файлов на один архивный файл (не более чем).";
            input_params[3].arg_name = "Количество файлов на архив";
            input_params[3].arg_type = RCOpArgType.OP_ARG_TYPE_NUMBER;
            input_params[3].is_file_type = false;
            input_params[3].is_list = true;

            

            input_params[4] = new RCOpArgDescriptor();
            input_params[4].arg_info = "абонент-получатель для шифрования (тест)";
            input_params[4].arg_name = "абонент-получатель для шифрования (тест)";
            input_params[4].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            input_params[4].is_file_type = false;
            input_params[4].is_list = false;
            
            // Destination path mask. try_run resolves it to one path and uses that path's
            // directory as the output folder.
            result = new RCOpArgDescriptor();
            result.arg_info = "маска пути файлов назначения";
            result.arg_name = "маска пути файлов назначения - задайте маску пути для конечных файлов отправки";
            result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result.is_list = true;

            flag_in_files_removed = true;
            flag_may_block_process = true;
        }

        /// <summary>
        /// Upgrades a four-entry array from an older save by appending a default test-contact
        /// descriptor at index 4. Indices 0 to 3 are copied as they are, so the old array must hold
        /// at least four entries.
        /// </summary>
        public override void post_load_xml()
        {
            int old_l = input_params.Length;
            if (old_l >= 5)
            {
                return;
            }

            if (old_l < 5)
            {
                RCOpArgDescriptor[] new_input_params = new RCOpArgDescriptor[5];
                for (int i = 0; i < 5; i++)
                {
                    if (i < 4)
                    {
                        new_input_params[i] = input_params[i];
                    }
                    else if (i == 4)
                    {
                        new_input_params[4] = new RCOpArgDescriptor();
                        new_input_params[4].arg_info = "абонент-получатель для шифрования (тест)";
                        new_input_params[4].arg_name = "абонент-получатель для шифрования (тест)";
                        new_input_params[4].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
                        new_input_params[4].is_file_type = false;
                        new_input_params[4].is_list = false;
                    }
                }

                input_params = new_input_params;
                return;
            }
        }


        public override bool is_RO_flag_may_block_process()
        {
            return true;
        }

        public override bool is_RO_flag_in_files_removed()
        {
            return true;
        }

        public override bool check_after_select(out string err_msg, PsDb db)
        {
            err_msg = "";
            bool is_unsup = true;
            if (db != null)
            {
                RCAuthConfig auth_conf = new RCLocalDbConfig(db).get_current_auth_config();
                if (auth_conf.EncodedKey != "")
                {
                    byte[] key_hash = null;
                    DateTime expired_time;
                    byte key_flags = 0;
                    if (CRAuthModel.decode_key(auth_conf.EncodedKey, out key_hash, out expired_time, out key_flags))
                    {
                        if ((key_flags & 32) != 0)
                        {
                            is_unsup = false;
                        }
                    }
                    byte[] licto_crc;
                    CRAuthModel.my_crc32(auth_conf.LicensedTo, out licto_crc);
                    if (!CRAuthModel.compare_crc(licto_crc, key_hash) || DateTime.Now >= expired_time)
                    {
                        is_unsup = true;
                    }
                }
            }

            if (is_unsup)
            {
                err_msg = "Не поддерживается для данного типа лицензии";
                return false;
            }

            return true;
        }


        /// <summary>
        /// Besides the base-class copy, the two own flags are copied explicitly so the copy keeps
        /// the same autogen and delta settings.
        /// </summary>
        public override RCRuleOperationBase create_copy()
        {
            RCRuleOperation4512OutDbTran op = new RCRuleOperation4512OutDbTran();
            op.copy_base_class_params_from(this);

            op.autogen = autogen;
            op.delta_mode = delta_mode;

            return op;
        }


        /// <summary>
        /// load_from_xml resets result to null and restores it only from a result element, so a
        /// rule saved without one arrives here with no destination mask. A default one is built so
        /// the result panel and try_run have a descriptor.
        /// </summary>
        public override void init_controls(CFormRuleOpEdit op_form)
        {
            //новый параметр - без него старые правила неработоспособны
            if(result==null)
            {
                result = new RCOpArgDescriptor();
                result.arg_info="маска пути файлов назначения";
                result.arg_name = "маска пути файлов назначения - задайте маску пути для конечных файлов отправки";
                result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
                result.is_list=true;
                
            }

            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
            op_form.init_base_geometry(0);

            //блок добавки для спец
            op_form.fill_extra_params_panel();

            op_form.fill_input_agr_ctrl(input_params[0], 1, false, false, false);

            op_form.fill_input_agr_ctrl(input_params[1], 2, false, false, false);

            op_form.fill_input_agr_ctrl(input_params[2], 3, false, false, false);

            op_form.fill_input_agr_ctrl(input_params[3], 4, false, false, false);

            op_form.fill_input_agr_ctrl(input_params[4], 5, true, false, false);

            // The checkbox indices 6 and 7 must match the get_input_cb calls in
            // save_from_controls_childs.
            op_form.fill_input_cb(6, "Автоматическое формирование архивов на отправку", autogen, false);
            op_form.fill_input_cb(7, "Режим совместимости Дельта", delta_mode, true);
            op_form.fill_result_panel(result);
        }

        /// <summary>
        /// Writes the type-named root element, the four flags as bool.ToString text ("True" or
        /// "False"), then each input descriptor in array order, then result and result_secondary if
        /// present. load_from_xml relies on this format: the order of input elements rebuilds the
        /// indices. For example, delta_mode true is written as
        /// &lt;delta_mode&gt;True&lt;/delta_mode&gt;.
        /// </summary>
        public override string pack_to_xml(bool hash_mode=false)
        {
            string str_xml="";
            str_xml="<"+get_real_type_name()+">\r\n";
            str_xml+="<flag_in_files_removed>"+flag_in_files_removed.ToString()+"</flag_in_files_removed>\r\n";
            str_xml+="<flag_may_block_process>" + flag_may_block_process.ToString() + "</flag_may_block_process>\r\n";
            str_xml+="<delta_mode>" + delta_mode.ToString() + "</delta_mode>\r\n";
            str_xml+="<autogen>" + autogen.ToString() + "</autogen>\r\n";

            if(input_params!=null)
            {
                for(int i=0;i<input_params.Length;i++)
                {
                    str_xml += input_params[i].pack_to_xml("input_params", hash_mode);
                    str_xml+="\r\n";
                }
            }

            if(result!=null)
            {
                str_xml += result.pack_to_xml("result", hash_mode);
                str_xml+="\r\n";
            }

            if(result_secondary!=null)
            {
                str_xml += result_secondary.pack_to_xml("result_secondary", hash_mode);
                str_xml+="\r\n";
            }

            str_xml+="</"+get_real_type_name()+">\r\n";

            return str_xml;
        }

        /// <summary>
        /// Rebuilds the operation from its XML. result and input_params are cleared first, so a
        /// blank string leaves both null. Only the first element named after the type is read.
        /// </summary>
        public override void load_from_xml(string xml_str)
        {
            result = null;
            input_params = null;

            if (xml_str.Trim() == "")
            {
                return;
            }
            
            System.Xml.XmlDocument xmldoc = new System.Xml.XmlDocument();
            System.IO.StringReader sr = new System.IO.StringReader(xml_str);
            xmldoc.Load(sr);

            System.Xml.XmlNode nodeWork = xmldoc.GetElementsByTagName(get_real_type_name())[0];
            if (nodeWork == null)
            {
                return;
            }

            System.Xml.XmlElement xenode=null;
            for(int i=0;i<nodeWork.ChildNodes.Count;i++)
            {
                // Every child of the root must be an element, because this cast throws
                // InvalidCastException on any other node type.
                xenode = (System.Xml.XmlElement)nodeWork.ChildNodes[i];
                if (xenode.Name == "flag_in_files_removed")
                {
                    // The two base flags compare exactly with "True", so any other text becomes
                    // false. delta_mode and autogen use bool.Parse, which ignores case but throws
                    // FormatException on anything else.
                    flag_in_files_removed = xenode.InnerText == "True";
                }
                if (xenode.Name == "delta_mode")
                {
                    delta_mode = bool.Parse(xenode.InnerText.Trim());
                }
                if (xenode.Name == "flag_may_block_process")
                {
                    flag_may_block_process = xenode.InnerText == "True";
                }
                if (xenode.Name == "autogen")
                {
                    autogen = bool.Parse(xenode.InnerText.Trim());
                }

                if (xenode.Name == "RCOpArgDescriptor")
                {
                    
                    // Input descriptors are appended in document order. The array grows by one and
                    // is recopied for each element, so the element order in the file fixes the
                    // parameter indices.
                    if (xenode.GetAttribute("field_name") == "input_params")
                    {
                        RCOpArgDescriptor rc1 = null;
                        rc1 = new RCOpArgDescriptor(xenode.OuterXml);
                        if (input_params == null)
                        {
                            input_params = new RCOpArgDescriptor[1];
                            input_params[0] = rc1;
                        }
                        else
                        {
                            RCOpArgDescriptor[] temp_rules = new RCOpArgDescriptor[input_params.Length + 1];
                            for (int j = 0; j < input_params.Length; j++)
                            {
                                temp_rules[j] = input_params[j];
                            }
                            temp_rules[input_params.Length] = rc1;
                            input_params = temp_rules;
                        }
                    }

                    if (xenode.GetAttribute("field_name") == "result")
                    {
                        result = new RCOpArgDescriptor(xenode.OuterXml);
                    }

                    if (xenode.GetAttribute("field_name") == "result_secondary")
                    {
                        if (result_secondary != null)
                        {
                            result_secondary = new RCOpArgDescriptor(xenode.OuterXml);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Validates in order and stops at the first failure with a message. Bank and branch texts
        /// must be exactly four characters long, and the files-per-archive text must parse as
        /// Int32. For example, "0012" passes and "12345" fails. The checkboxes are read only after
        /// every check passes, so a rejected save leaves autogen and delta_mode unchanged.
        /// </summary>
        public override bool save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3, PsDb db_conn, RCRule p_rule)
        {
            if (input_params[1].get_filled_text().Length != 4)
            {
                base_utils.ShowErrorMessage("код банка должен быть из 4 цифр");
                return false;
            }
            if (input_params[2].get_filled_text().Length != 4)
            {
                base_utils.ShowErrorMessage("код филиала банка должен быть из 4 цифр");
                return false;
            }
            int iapc=0;
            if (!Int32.TryParse(input_params[3].get_filled_text(), out iapc))
            {
                base_utils.ShowErrorMessage("Параметр максимального количества файлов задан неверно!");
                return false;
            }

            op_form.get_input_cb(6, ref autogen);
            op_form.get_input_cb(7, ref delta_mode);

            return true;
        }

        /// <summary>
        /// Three paths in priority order. First, resume a paused archive job or handle the latest
        /// request, returning straight after. Second, if autogen is on, create new archive and
        /// upload requests. Third, report that there was no new operation.
        /// </summary>
        public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
        {
            bool rc = false;

            s_proc.reset_for_new_op();
            
            PsDb db = context.get_db_con();

            RCUserReq cur_req = null;

            //отработка текущей выгрузки - остановленной 
            if (fns_context_last_op != null)
            {
                // A paused job is dropped when it has been idle longer than the lifetime limit.
                // For example, with a 30-minute limit and a last operation 45 minutes ago, it is
                // discarded and a fresh request is fetched below.
                TimeSpan not_pres_ts = DateTime.Now - fns_context_last_op._rt_last_operation_time;
                if (not_pres_ts.TotalMinutes > RCWorkBalancing.get_context_max_lifetime_min())
                {
                    fns_context_last_op = null;
                    new REventTraceDisk("Контекст, который ранее выполнялся - устарел и приостановлен!");
                }
            }

            // A new request is fetched only when no job is paused. A pending make-archive request
            // is preferred over an upload request.
            if (fns_context_last_op == null)
            {
                cur_req = context.get_last_user_req(RCUserReqType.RC_USER_REQ_4512_MAKE_ARCH);
                if (cur_req == null)
                {
                    cur_req = context.get_last_user_req(RCUserReqType.RC_USER_REQ_4512_UPLOAD_ARCH);
                }
            }

            if (cur_req != null || fns_context_last_op!=null)
            {
                // Declared outside the try so that the catch and finally blocks can read them.
                bool upload_type = false;
                bool is_blocking_proc = false;
                try
                {
                    context.inc_succ_op_count();
                    context.flush_virtual_events();

                    f_recvr.exclude_all_inputs();
                                       
                    // The destination mask is resolved to a single value. Its directory must
                    // exist, and an empty path is rejected the same way.
                    s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0);
                    
                    string str_folder = "";
                    result.get_rt_single_value(out str_folder);

                    string p_fld = file_utils.get_directory_name(str_folder);
                    if (!Directory.Exists(p_fld) || str_folder == "")
                    {
                        throw new SystemException("Путь для выгрузки файлов - не найден (проверте правильность указания папок выгрузки):" + p_fld);
                    }

                    // Only a live upload request takes the upload branch. A resumed job has
                    // cur_req null and always continues in the archive branch.
                    if (cur_req != null && cur_req.req_params.req_type == RCUserReqType.RC_USER_REQ_4512_UPLOAD_ARCH)
                    {
                        upload_type = true;
                    }

                    string target_bank = input_params[1].get_filled_text();
                    string target_branch = input_params[2].get_filled_text();



                    if (upload_type)
                    {
                        // Uploads one transfer per call until upload_next_tran returns false, then
                        // runs post_operation. Collected errors are turned into an exception only
                        // when autogen is on. If prepare returns false, nothing is uploaded and
                        // the run still returns true.
                        var ocupload = new Cb4512OutContextUpload(db, (RCUserReq4512UploadArch)cur_req.req_params,
                            cur_req.req_guid, p_fld, target_bank, target_branch);
                        if (ocupload.prepare())
                        {
                            while (ocupload.upload_next_tran())
                            {
                            }
                            ocupload.post_operation();
                            if (autogen && ocupload.was_errors())
                            {
                                throw new SystemException(ocupload.get_formatted_errors());
                            }
                        }
                    }
                    else
                    {
                        int allow_per_count = 2000;
                        Int32.TryParse(input_params[3].get_filled_text(), out allow_per_count);

                        RCfData data_conf = context.get_f_data();

                        RCSignaContact sel_contact = null;
                        RCSignaContact sel_contact_test = null;

                        // In delta mode no contacts are looked up. Both stay null and the
                        // missing-contact check below is skipped.
                        if (!delta_mode)
                        {
                            sel_contact = data_conf.get_scontact_by_strcode(input_params[0].get_filled_text());
                            if (sel_contact != null)
                            {
                                sel_contact.cache_s_conf(data_conf);
                            }

                            //абонент "тестовый контур" - если пусто - используем один абонент - и этот абонент более не проверяем
                            if (input_params[4].get_filled_text() != "")
                            {
                                sel_contact_test = data_conf.get_scontact_by_strcode(input_params[4].get_filled_text());
                                if (sel_contact_test != null)
                                {
                                    sel_contact_test.cache_s_conf(data_conf);
                                }
                            }
                        }
                        

                        // Outside delta mode the main contact is required. The test contact may
                        // stay null.
                        if (sel_contact == null && !delta_mode)
                        {
                            throw new SystemException("Не удаётся идентифицировать получателя в имеющихся СКЗИ.");
                        }

                        // Start of this run's time slice for the archive loop.
                        DateTime start_arch_time = DateTime.Now;

                        // A new job is built only when none is paused. In that case cur_req is
                        // non-null, because of the outer condition, and this is not an upload, so
                        // its parameters are cast to the make-archive type. prepare must run
                        // before the first arch_tran_tmp call.
                        if (fns_context_last_op == null)
                        {
                            List<RCNotify> nots = null;

                            data_conf.get_notificators(out nots, RCNotifyType.NOTIFY_TYPE_FNS_4512);

                            //составля контекст ET4 с линком на архивацию
                            fns_context_last_op = new Cb4512OutContextTran(db, TrGlobal.ProgDataAppDir,
                                (RCUserReq4512MakeArch)cur_req.req_params,
                                cur_req.req_guid, target_bank, target_branch, p_fld);
                            fns_context_last_op.set_notify_list(nots);
                            fns_context_last_op.prepare();                            
                        }
                        else
                        {
                            // A resumed job logs against its original request guid instead of
                            // building a new context.
                            new REventReq(ELogLevel.UA_LOG_INFO, "4512_OUT_DB_TRAN (возобновление задачи)...",
                                fns_context_last_op.get_rguid).log();
                        }



                        // Each arch_tran_tmp call advances the job and returns true while more
                        // work remains. If the slice exceeds get_iter_sec seconds, the loop breaks
                        // and is_blocking_proc is set. For example, with 20 seconds, a step ending
                        // at 21 seconds pauses the job in the static field for the next run.
                        while (fns_context_last_op.arch_tran_tmp(sel_contact, sel_contact_test,
                            allow_per_count, 5L))
                        {
                            if ((DateTime.Now - start_arch_time).TotalSeconds > RCWorkBalancing.get_iter_sec())
                            {
                                is_blocking_proc = true;
                                break;
                            }
                        }

                        //блокировать планировщик в связи с занятостью ресурсов
                        if (!is_blocking_proc || fns_context_last_op.is_ended())
                        {
                            // The job is finished only when the loop ended on its own or the
                            // context reports it has ended. It then runs post_operation and sends
                            // notifications, and the static field is cleared. Otherwise the job
                            // stays parked for the next run.
                            fns_context_last_op.post_operation();
                            fns_context_last_op.send_autogen_notifyes();
                            fns_context_last_op = null;
                        }
                        
                    }


                    // True even when the job was only paused.
                    rc = true;
                }
                catch (SystemException ex)
                {

                    new RexBaseException(ex);

                    // With a live job, the error is logged against its request guid and added to
                    // the job. The job's block flags are cleared and notifications are sent before
                    // the job is discarded.
                    if (fns_context_last_op != null)
                    {
                        new REventReq(ELogLevel.UA_LOG_ERROR, ex.Message,
                            fns_context_last_op.get_rguid, true).log();
                    }

                    if (fns_context_last_op != null)
                    {
                        fns_context_last_op.add_error_msg(ex.Message);
                        fns_context_last_op.clear_block_flags();
                        fns_context_last_op.send_autogen_notifyes();
                    }
                    if (fns_context_last_op != null)
                    {
                        if (upload_type)
                        {
                            new REventReq(ELogLevel.UA_LOG_WARN, "Некоторые архивы могли быть не выгружены!",
                                fns_context_last_op.get_rguid).log();
                        }
                        else
                        {
                            new REventReq(ELogLevel.UA_LOG_WARN, "Некоторые архивы не были сформированы!",
                                fns_context_last_op.get_rguid).log();
                        }
                    }
                   
                    rc = false;
                    f_recvr.set_input_rule_files_reason_text(ex.Message);
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, ex.Message);
                    // The static job is dropped so the next run starts from a fresh request rather
                    // than the failed one.
                    fns_context_last_op = null;
                }
                finally
                {
                    if (fns_context_last_op != null && !is_blocking_proc)
                    {                       
                        fns_context_last_op.clear_block_flags();
                        fns_context_last_op.send_autogen_notifyes();
                    }

                    if (rc == false)
                    {
                        fns_context_last_op = null;
                    }
                }

                // Once a request or paused job has been handled, this run returns here and the
                // autogen section below is skipped.
                s_proc.end_op();

                return rc;
            }

            // Automatic generation runs in two independent phases. The first creates archive
            // batches, and is subject to the post-load delay and the one-minute upload gap. The
            // second creates upload batches for a list of days. Both phases require
            // check_user_req_queue for the two request types to return false and
            // check_activity_clearance to return true.
            if (autogen)
            {
                //операция разворота автоматического создания архивов на отправку

                RCFns4512Config conf_f4512 = new RCLocalDbConfig(db).get_current_fns4512_config();

                RCfData data_conf = context.get_f_data();

                List<RCNotify> nots = null;

                data_conf.get_notificators(out nots, RCNotifyType.NOTIFY_TYPE_FNS_4512);

                //проверка времени приостановления между заливкой в базу и созданием пачек
                bool is_can_suspend = true;

                // Example with a 10-minute delay and a last load at 10:00: at 10:05 generation
                // waits, and at 10:11 it may proceed. If the last automatic upload was at
                // 10:10:30, it waits again until 10:11:30. With no load recorded yet, both checks
                // are skipped and generation may proceed.
                if (RCRuleOperation4512OutDb.last_db_load_time != DateTime.MinValue)
                {
                    if (DateTime.Now > RCRuleOperation4512OutDb.last_db_load_time.AddMinutes(conf_f4512.get_autogen_delay_min()))
                    {
                        is_can_suspend = true;
                    }
                    else
                    {
                        is_can_suspend = false;
                    }

                    //дополнительный период не менее 1 минуты между автовыгрузками - для обеспечения работы
                    //обработчиков отправки данных во внешний контур
                    if (is_can_suspend && last_db_autoupload_time != DateTime.MinValue)
                    {
                        if (DateTime.Now < last_db_autoupload_time.AddMinutes(1))
                        {
                            is_can_suspend = false;
                        }
                    }
                }

                if (is_can_suspend && (!RCWorkContext.check_user_req_queue(db,RCUserReqType.RC_USER_REQ_4512_MAKE_ARCH,
                    RCUserReqType.RC_USER_REQ_4512_UPLOAD_ARCH)) && RCWorkContext.check_activity_clearance())
                {
                    Cb4512ReqGenerator req_g = new Cb4512ReqGenerator(db);
                    req_g.set_not_list(nots);

                    //создание пачек на архивацию и выгрузку
                    string info_str = "";
                    // The generator's info text is logged only when check_es_to_generate returns
                    // true.
                    if (req_g.check_es_to_generate(DateTime.Now, out info_str))
                    {
                        new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, info_str).log();
                    }

                }
                // The upload phase does not depend on is_can_suspend. It re-checks the queue
                // because the first phase may just have added requests.
                if ((!RCWorkContext.check_user_req_queue(db, RCUserReqType.RC_USER_REQ_4512_MAKE_ARCH,
                    RCUserReqType.RC_USER_REQ_4512_UPLOAD_ARCH)) && RCWorkContext.check_activity_clearance())
                {
                    Cb4512ReqGenerator req_g = new Cb4512ReqGenerator(db);

                    string info_str = "";

                    List<DateTime> temp_days_list = new List<DateTime>();


                    // In next-day mode, days are collected only when the configuration allows it
                    // now and today is not a holiday. The calendar is asked about today at 12:00.
                    if (conf_f4512.get_next_day_auto_upload_mode())
                    {
                        var wc = TrGlobal.get_work_calendar();
                        if (conf_f4512.is_next_day_auto_upload_allowed_now() && (!wc.is_holiday(DateTime.Now)))
                        {
                            DateTime cur_date = DateTime.Now.Date + new TimeSpan(12, 0, 0);
                            DateTime prev_day;
                            DateTime prev_day_hols;
                            wc.prev_work_day_and_holydays(cur_date, out prev_day, out prev_day_hols);

                            // When prev_day_hols is set, every day from prev_day through
                            // prev_day_hols is added, stepping one day at a time. For example,
                            // prev_day a Friday and prev_day_hols the next Sunday give three
                            // dates. Otherwise only prev_day is added, if it is set.
                            if (prev_day_hols != DateTime.MinValue)
                            {
                                for (; prev_day.Date <= prev_day_hols.Date; prev_day = prev_day + new TimeSpan(1, 0, 0, 0))
                                {
                                    temp_days_list.Add(prev_day);
                                }
                            }
                            else if (prev_day != DateTime.MinValue)
                            {
                                temp_days_list.Add(prev_day);
                            }
                        }
                    }
                    else
                    {
                        // Without next-day mode, the list is today and the 14 days before it,
                        // newest first, so 15 dates.
                        DateTime temp_day = DateTime.Now.Date;
                        for (int p = 0; p < 15; p++)
                        {
                            temp_days_list.Add(temp_day);
                            temp_day = temp_day.AddDays(-1);
                        }
                    }

                    // The first day for which check_es_to_upload returns true ends the loop, so at
                    // most one upload batch is created per run. Its time also starts the
                    // one-minute gap.
                    for (int p = 0; p < temp_days_list.Count; p++)
                    {
                        //создание пачек на архивацию и выгрузку
                        if (req_g.check_es_to_upload(temp_days_list[p], out info_str))
                        {
                            new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, info_str).log();

                            last_db_autoupload_time = DateTime.Now;

                            break;
                        }
                    }
                }
            }

            //set flag about no ops
            if (flag_may_block_process)
            {
                // Reached when no request or paused job was handled, even if autogen created
                // requests. With the blocking flag, the rule reports NO_NEW_OP and returns false.
                rc = false;
                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP);
            }
            else
            {
                rc = true;
            }



            // Closes the operation opened by reset_for_new_op on the no-request path. The request
            // path closed it before its own return.
            s_proc.end_op();

            return rc;
        }
    }
}
