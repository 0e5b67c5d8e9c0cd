/*
 * Provides the SADD variant of the EPVV send operation and a file enumerator that lists its
 * inputs. The enumerator lists matching files in the mask's directory. Before listing, it may ask
 * RDbFilesFactory for a new file group for the SADD EPVV sender in that directory; this happens at
 * most once a minute, with the timing shared by all instances. The operation sends each .rc.env
 * envelope together with the files that epvv_workflow.RCEpvvSaddOutMsg associates with it, deletes
 * the sent files, copies the results and reports any inputs left unreferenced. A license-key check
 * gates input filling in try_run and comes first in check_after_select.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace ixvobex
{
    /// <summary>
    /// File enumerator whose listing may be preceded by a database pull; db_conn is used only for
    /// that pull.
    /// </summary>
    class CbEpvvOutSaddFileEnumerator : RCFileEnumerator
    {
        protected PsDb db_conn;

        public CbEpvvOutSaddFileEnumerator(PsDb _db_conn)
        {
            db_conn     = _db_conn;
        }

        /// <summary>
        /// Shared by every instance. The first call only records the time, so no pull happens until
        /// a later call comes more than a minute after the recorded time.
        /// </summary>
        public static DateTime last_db_scan      = DateTime.MinValue;

        /// <summary>
        /// Returns true on every path; f_mas stays empty when the mask's base directory does not
        /// exist.
        /// </summary>
        public override bool enum_files_by_mask(
                out string[] f_mas,
                string mask,
                string[] exclude_files,
                bool inversion_flag)
        {
            f_mas        = new string[0];
            was_called  = true;

            string base_dir;
            string f_filter;

            // base_dir serves both as the directory passed to the pull and as the directory listed
            // below.
            file_utils.split_long_mask_for_short(mask, out base_dir, out f_filter);

            if (!Directory.Exists(base_dir))
                return true;

            bool    need_scan                   = false;

            if (last_db_scan == DateTime.MinValue)
            {
                last_db_scan    = DateTime.Now;
            }else
            if (last_db_scan.AddMinutes(1) < DateTime.Now)
            {
                need_scan       = true;
                last_db_scan    = DateTime.Now;
            }

            if (need_scan)
            {
                RDbFilesFactory db_fact = new RDbFilesFactory(db_conn);
                List<string>        res = null;
                string           err_msg  = "";
                RDbFilesFactory.EDbFileAbonents db_abon_id = RDbFilesFactory.EDbFileAbonents.DB_FILE_AB_SADD_EPVV_SENDER;
                // res and err_msg are not read afterwards; the listing below reads the directory
                // itself.
                db_fact.get_new_f_group(db_abon_id, out res, "", base_dir, out err_msg);
            }


            // GetFiles with a pattern lists only the top level of base_dir.
            FileInfo[] files    = new DirectoryInfo(base_dir).GetFiles(f_filter);

            // Sorted by upper-cased name, so the order does not depend on letter case or
            // file-system order.
            files   = files.OrderBy( p => p.Name.ToUpper()).ToArray();

            List<string>    res_strs         = new List<string>();

            for (int i = 0; i < files.Length; i++)
            {
                string r_ext    = Path.GetExtension(files[i].Name).ToUpper();
                bool  not_exc    = false;

                // A file is dropped when its full path equals any exclude entry, ignoring case;
                // not_exc marks such a match.
                for (int j = 0; j < exclude_files.Length; j++)
                {
                    if (exclude_files[j].ToLower() == files[i].FullName.ToLower())
                    { 
                        not_exc     = true; break;
                    }
                }
                if (!not_exc)
                {
                    res_strs.Add(files[i].FullName);
                }
            }
            f_mas       = res_strs.ToArray();

            return true;
        }

    }

    /// <summary>
    /// Single-parameter send operation driven by envelope files; it passes task, subject and
    /// account to the context and to process_files_out as empty strings.
    /// </summary>
    class RCRuleOperationEPVVSaddOut : RCRuleOperationBase
    {
        public const int        OP_NAME_INDEX = 44;

        public epvv_workflow.RCEpvvOutEnvelopeParams envelope_params = new epvv_workflow.RCEpvvOutEnvelopeParams();

        public RCRuleOperationEPVVSaddOut()
        {
            op_name_idx = OP_NAME_INDEX;

            op_info = @"EPVV_SADD_OUT
 - отправка файла(ов) на ЕПВВ через ВПБР-агент
Входные параметры:
 параметр 1 - список файлов.
    Тип:Файловый, список.
Результат:
    Тип:Файловый, список.
  путь назначения. задаётся
  через <RES_NAME>,<RES_EXT>";

            // Only the input mask is a parameter; the envelope editor shown in init_controls is
            // not part of input_params.
            input_params = new RCOpArgDescriptor[1];
            input_params[0] = new RCOpArgDescriptor();
            input_params[0].arg_info = "входной список файлов. (маска)";
            input_params[0].arg_name = "Входной список файлов";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[0].is_file_type = true;
            input_params[0].is_list = true;

            result = new RCOpArgDescriptor();
            result.arg_info = "маска файла пути назначения (путь бэкапа файлов сообщения)";
            result.arg_name = "маска файла пути назначения (путь бэкапа файлов сообщения)";
            result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result.is_list = true;

            flag_in_files_removed = true;
            flag_may_block_process = true;
        }

        public override bool is_RO_flag_may_block_process() { return true; }
        public override bool is_RO_flag_in_files_removed() { return true; }


        public override RCRuleOperationBase create_copy()
        {
            RCRuleOperationEPVVSaddOut cln = new RCRuleOperationEPVVSaddOut();

            cln.copy_base_class_params_from(this);

            cln.envelope_params = new epvv_workflow.RCEpvvOutEnvelopeParams(this.envelope_params);
            
            return cln;
        }

        public override void load_xml_process_child_elem_outer(string elem_name, string elem_val)
        {
            if ((elem_name == "RCEpvvOutEnvelopeParams") && (elem_val.Trim() != ""))
            {
                envelope_params = new epvv_workflow.RCEpvvOutEnvelopeParams(elem_val.Trim());
            }
        }

        public override string get_xml_child_elems()
        {
            return envelope_params.get_xml();
        }

        public override bool save_from_controls_childs(
                                                CFormRuleOpEdit op_form, 
                                                byte func1, byte func2, byte func3,
                                                PsDb db_conn, RCRule p_rule)
        {
            // Only the input mask is required; the envelope settings are then taken from the form.
            string s_files = input_params[0].get_filled_text().Trim();
            if ((s_files == "")) 
            {
                base_utils.ShowErrorMessage("Не все параметры заданы");
                return false;
            }

            envelope_params = new epvv_workflow.RCEpvvOutEnvelopeParams(op_form.epvv_envelope_params);

            return true;
        }

        /// <summary>
        /// The license check runs first, so its failure message is returned before the module and
        /// account checks run; a null db skips all three.
        /// </summary>
        public override bool check_after_select(out string err_msg, PsDb db)
        {
            err_msg = "";
            if (db != null)
            {
                if (!check_auth(db))
                {
                    err_msg = "Не поддерживается для данного типа лицензии";
                    return false;
                }

                if (!RCP5UpdaterTr.is_rc_tran_module_exists(db,false))
                {
                    err_msg = "База данных не обновлена для работы с транспортным модулем!";
                    return false;
                }

                List<string> accs = load_acc_for_list(db);
                if (accs.Count == 0)
                {
                    err_msg = "Необходимо настроить учетные записи через VPBR-Agent Config";
                    return false;
                }

            }
            return true;
        }

        /// <summary>
        /// Builds "node (account)" entries, e.g. "N1 (acc)". In this class it is used only to
        /// confirm that at least one account exists, and accnames must be at least as long as
        /// nodes.
        /// </summary>
        protected List<string> load_acc_for_list(PsDb db_conn)
        {
            List<string> accs   = new List<string>();

            List<string> nodes      = new List<string>();
            List<string> accnames   = new List<string>();

            lkcb_workflow.RCP5AccMapConfig.enum_nodes_and_acc_names(db_conn, nodes, accnames);

            for (int i = 0; i < nodes.Count; i++)
            {
                accs.Add(nodes[i] + " (" + accnames[i] + ")");
            }
            return accs;
        }

        public override void init_controls(
            CFormRuleOpEdit op_form)
        {
            PsDb db_conn = op_form.get_db_conn();

            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);

            op_form.init_base_geometry(0);
            op_form.fill_extra_params_panel();

            op_form.fill_input_agr_ctrl(this.input_params[0],
                    1, false, false, false, null, null);

            RCOpArgDescriptor tmpd = new RCOpArgDescriptor();
            tmpd.arg_type = RCOpArgType.OP_ARG_TYPE_P5_OUT_ENV;
            tmpd.arg_info = "Параметры упаковки сообщения для отправки на ЕПВВ";
            tmpd.arg_name = "Параметры упаковки сообщения для отправки на ЕПВВ";

            // The envelope editor goes to position 3; this method fills no control at position 2.
            op_form.fill_input_agr_ctrl(tmpd,
                    3, false, false, false, null, this.envelope_params);

            op_form.fill_result_panel(this.result);
        }

        /// <summary>
        /// Called after a successful send, with the envelope's files as input_files and the
        /// snils_err output as addition_info.
        /// </summary>
        protected void add_send_msg_info(
                            RCWorkContext _wc,
                            List<string> input_files,
                            List<string> out_files,
                            string addition_info)
        {
            string small_data = "Сформировано новое сообщение для отправки на ЕПВВ (через ВПБР-агент)...";
            string large_data = "Сформировано новое сообщение для отправки на ЕПВВ (через ВПБР-агент):\r\n";
            large_data = large_data + "Входные файлы, обработанные при формировании сообщения:\r\n";
            for (int i = 0; i < input_files.Count; i++)
            {
                large_data = large_data + "   " + input_files[i] + "\r\n";
            }
            large_data = large_data + "Файлы сформированного сообщения (кэш):\r\n";
            for (int i = 0; i < out_files.Count; i++)
            {
                large_data = large_data + "   " + out_files[i] + "\r\n";
            }

            large_data = large_data + "Реквизиты сформированного сообщения:\r\n";
            large_data = large_data + addition_info;

            new REventContext(_wc, small_data, large_data).log();
        }


        /// <summary>
        /// Shared time of the last license warning, used to limit that warning to once per 30
        /// minutes.
        /// </summary>
        protected static DateTime dt_warn_auth   = DateTime.MinValue;
        /// <summary>
        /// Returns true only when an encoded key is present and decodes, bit 3 of k2 is set,
        /// compare_crc accepts the CRC32 of LicensedTo against k_array, and the expiry time is
        /// still ahead. Any failure logs a warning at most every 30 minutes: warned at minute 0,
        /// failures at 20 and 29 log nothing, and a failure at 31 logs again.
        /// </summary>
        protected  bool check_auth(PsDb db_con)
        {
            bool auth_was_ok    = false;

            RCAuthConfig ac     = new RCLocalDbConfig(db_con).get_current_auth_config();
            if (ac.EncodedKey != "")
            {
                byte[] k_array;
                DateTime Exp;
                byte k1; // Вспомогательные ключи
                byte k2;// Вспомогательные ключи
                byte ext_k3;// Вспомогательные ключи

                if (CRAuthModel.decode_key2(ac.EncodedKey, out k_array, out Exp,
                                   out k1, out k2, out ext_k3))
                {
                    if ((k2 & (1 << 3)) > 0)
                    {
                        auth_was_ok = true;
                    }
                }

                byte[] key_fn_crc;
                CRAuthModel.my_crc32(ac.LicensedTo, out key_fn_crc);
                if (!(CRAuthModel.compare_crc(key_fn_crc, k_array)))
                {
                    auth_was_ok = false;
                }

                if (DateTime.Now >= Exp)
                {
                    auth_was_ok = false;
                }
            }

            if (!auth_was_ok)
            {
                bool warn_as_need     = false;

                if (dt_warn_auth == DateTime.MinValue)
                {
                    warn_as_need        = true;
                }
                else
                if (dt_warn_auth.AddMinutes(30) < DateTime.Now)
                {
                    warn_as_need        = true;
                }

                if (warn_as_need)
                {
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ключ лицензии не поддерживает работу с процедурами EPVV!", "").log();
                    dt_warn_auth        = DateTime.Now;
                }
            }

            return auth_was_ok;
        }


        /// <summary>
        /// Returns true when done or when a failure is tolerated with file backup on. Returns false
        /// on an error without backup, on a SystemException, or when there is no input and blocking
        /// is set.
        /// </summary>
        public override bool try_run(
            RCWorkContext context,
            RCStrProcessor s_proc,
            RCFileRecoverer f_recvr,
            bool is_background_mode)
        {
            bool            bRes        = false;

            s_proc.reset_for_new_op();

            PsDb ps_db      = context.get_db_con();

            CbEpvvOutSaddFileEnumerator sadd_enu    = new CbEpvvOutSaddFileEnumerator(ps_db);

            // The SADD enumerator and the runtime filling are used only when the license check
            // passes; otherwise this call does not fill input_params[0].
            if (check_auth(ps_db))
            {
                s_proc.fill_input_runtime_values(input_params, get_op_name(),
                                      flag_in_files_removed, flag_may_block_process, f_recvr, null, sadd_enu, null);
            }

            string[] input_res;
            input_params[0].get_rt_values(out input_res);


            RCfData f_data = context.get_f_data();
            epvv_workflow.RCEpvvOutContext epvv_context     = null;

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

                    // Created with an empty account text and no correlation-ID mask; the finally
                    // block still removes any correlation file the context reports.
                    epvv_context        = new epvv_workflow.RCEpvvOutContext(ps_db,
                                                                                src_dir, 
                                                                                context, 
                                                                                "", 
                                                                                not_v);

                    List<string> to_work_list   = new List<string>();
                    List<string> referenced_lst = new List<string>();

                    // referenced_lst starts with every input. to_work_list keeps only names ending
                    // in .rc.env, compared in lower case: A.RC.ENV is an envelope, A.xml is not.
                    for (int i = 0; i < input_res.Length; i++)
                    {
                        referenced_lst.Add(input_res[i]);

                        string fn   = Path.GetFileName(input_res[i]).ToLower();
                        if (fn.EndsWith(".rc.env"))
                        {
                            to_work_list.Add(input_res[i]);
                        }
                    }

                    string err_msg1                         = "";
                    bool is_file_error                      = false;

                    for (int i = 0; i < to_work_list.Count; i++)
                    {
                        string snils_err                  = "";
                        List<string> to_res               = new List<string>();
                        bool is_sent                      = false;

                        List<string>    files_for_sending = epvv_workflow.RCEpvvSaddOutMsg.load_envelope_files_and_check_from_list(
                                                                    to_work_list[i],
                                                                    referenced_lst);

                        // An envelope that yields no files is handled as a failed send of the
                        // envelope itself, with a fixed message, and is_sent stays false.
                        if (files_for_sending.Count == 0)
                        {
                            files_for_sending.Add(to_work_list[i]);
                            err_msg1        = "Ошибка чтения/загрузки файла конверта сообщения!";
                        }
                        else
                        {
                            is_sent = epvv_context.process_files_out(
                                            files_for_sending,
                                             out to_res,
                                            "",
                                            "",
                                            envelope_params,
                                            out err_msg1, out snils_err, out is_file_error);
                        }

                        // After a file error the files stay in referenced_lst, so they appear in
                        // the final report instead of a per-envelope error.
                        if (!is_file_error)
                        {
                            for (int j = 0; j < files_for_sending.Count; j++)
                            {
                                referenced_lst.Remove(files_for_sending[j]);
                            }
                        }

                        // With backup on, a failure without a file error skips to the next
                        // envelope and one with a file error stops the loop; without backup the
                        // rule ends with an error and stops.
                        if (!is_sent)
                        {
                            if (!is_file_error)
                            {
                                new REventRuleFileError(
                                    f_recvr, context, err_msg1,
                                    files_for_sending).log();
                            }

                            if (context.get_rule_use_file_backup())
                            {
                                bRes = true;
                                if (!is_file_error)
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

                        //очистка проводится везде ниже, сразу после присвоения успешного результата
                        for (int j = 0; j < files_for_sending.Count; j++)
                        {
                            // Reached only after a successful send; files are deleted directly, or
                            // through the recoverer when backup is on.
                            if (flag_in_files_removed)
                            {
                                if (context.get_rule_use_file_backup())
                                {
                                    f_recvr.make_safe_delete(files_for_sending[j]);
                                }
                                else
                                {
                                    System.IO.File.Delete(files_for_sending[j]);
                                }
                            }

                            REventFileDel ev = new REventFileDel(files_for_sending[j], context);
                            ev.log();
                        }


                        // Each produced file goes to the directory of the single evaluated result
                        // path under its own name; a missing directory throws into the catch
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

                        // The log entry is written only when the send produced message files.
                        if (to_res.Count > 0)
                        {
                            add_send_msg_info(context,
                                 files_for_sending, to_res, snils_err);
                        }

                        bRes = true;
                    }

                    // Reports the inputs that no sent envelope claimed, or that remain after a
                    // file error; the default message is used only when no earlier error text
                    // exists.
                    if (is_file_error || referenced_lst.Count > 0)
                    {
                        if (err_msg1 == "")
                            err_msg1    = "Во входной папке процедуры остались файлы, которые небыли привязаны ни к одному сообщению!";
                        new REventRuleFileError(f_recvr, context, err_msg1, referenced_lst).log();
                    }

                }
                catch (SystemException ex)
                {
                    // Exceptions, including those from result copying, end the run with an error
                    // and attach the message to the input files.
                    new RexBaseException(ex);

                    bRes = false;
                    f_recvr.set_input_rule_files_reason_text(ex.Message);

                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, ex.Message);
                }
                finally 
                {
                    // Runs on every exit from the try block, removing any existing correlation-ID
                    // file the context reports and logging the deletion.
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
                // returns false with LAST_RULE_RES_NO_NEW_OP.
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
