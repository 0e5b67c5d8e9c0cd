/*
 * Receives incoming messages picked up by the VPBR agent for one rule, and stores the agent-side
 * settings that tell the agent what to pick up. On save, the account, subject and task parameters
 * are written as a row in the tr_rules table. That row's name comes from get_vpbr_in_rule_name,
 * and try_run passes the same name to the directory enumerator, so a rule must be saved before a
 * run can find its files. try_run groups the input files by the ipk parsed from each file name and
 * processes each group through RCEpvvInContext. It copies the resulting files to the result mask
 * and can copy a zip backup to the secondary mask. It then removes the inputs and sends SMTP
 * notifications for errors and for new messages.
 */
using RcTranCore;
using Npgsql;
using epvv_workflow;
using lkcb_workflow;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ixvobex
{
    /// <summary>
    /// Rule operation whose settings are the four input parameters, the two result masks and
    /// do_skzi_steps; only do_skzi_steps is serialized by this class itself, through
    /// get_xml_child_elems and load_xml_process_child_elem.
    /// </summary>
    internal class RCRuleOperationEPVVIn : RCRuleOperationBase
    {
        public const int OP_NAME_INDEX = 43;

        /// <summary>
        /// try_run replaces &lt;PROG_DATA&gt; with TrGlobal.ProgDataAppDir and &lt;RULE_ID&gt; with
        /// the rule id padded to five digits, so rule id 7 gives a folder ending in
        /// vpbr_in_msg_rule_00007\.
        /// </summary>
        public const string default_tmp_epvv_in_dir = "<PROG_DATA>\\vpbr_in_msg_rule_<RULE_ID>\\";

        /// <summary>
        /// Passed to process_msg_files for every message group; the form edits it through checkbox
        /// 5, and it is persisted as the do_skzi_steps XML element.
        /// </summary>
        public bool do_skzi_steps = true;


        public RCRuleOperationEPVVIn()
            : base()
        {
            op_name_idx = OP_NAME_INDEX;

            op_info = "EPVV_IN" + "\r\n" +
                " - прием и обработка сообщений от ЕПВВ через ВПБР-агент" + "\r\n" +
                "Входные параметры:" + "\r\n" +
                " параметр 1 - список файлов." + "\r\n" +
                "    Тип:Файловый, список." + "\r\n" +
                "Результат:" + "\r\n" +
                "    Тип:Файловый, список." + "\r\n" +
                "  путь назначения. задаётся" + "\r\n" +
                "  через <RES_NAME>,<RES_EXT>";

            // Index 0 is the working folder, 1 the account, 2 the message subject and 3 the task;
            // try_run and save_from_controls_childs read them by these fixed positions.
            input_params = new RCOpArgDescriptor[4];
            input_params[0] = new RCOpArgDescriptor();
            input_params[0].arg_info = "Папка для промежуточной обработки";
            input_params[0].arg_name = "Папка для промежуточной обработки";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[0].is_file_type = true;
            input_params[0].is_list = true;
            // The stored value keeps the placeholders; they are resolved only at run time, so the
            // same default works for every rule.
            input_params[0].fill_param_value(default_tmp_epvv_in_dir + "*.*");

            input_params[1] = new RCOpArgDescriptor();
            input_params[1].arg_info = "Учетн.запись";
            input_params[1].arg_name = "Учетн.запись";
            input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_NUMBER;
            // Its text is later expected in the form "node (account)", which
            // check_and_update_in_rules_for_epvv_in splits at " (" to get the node.
            input_params[1].is_file_type = true;
            input_params[1].is_list = true;

            input_params[2] = new RCOpArgDescriptor();
            input_params[2].arg_info = "Тема сообщения";
            input_params[2].arg_name = "Тема сообщения";
            input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[2].is_file_type = true;
            input_params[2].is_list = true;
            // An empty subject is also turned into "*" before it reaches get_in_rule_parameters,
            // so "*" and blank produce the same tr_rules row.
            input_params[2].fill_param_value("*");
            
            input_params[3] = new RCOpArgDescriptor();
            input_params[3].arg_info = "Задача";
            input_params[3].arg_name = "Задача";
            input_params[3].arg_type = RCOpArgType.OP_ARG_TYPE_P5_TASKS;
            input_params[3].is_file_type = true;
            input_params[3].is_list = true;
            // Task text may carry a bracketed prefix; only the text inside the brackets is sent to
            // the agent rule.
            input_params[3].fill_param_value("*");

            // At run time this mask is filled once per message and must resolve to exactly one
            // path, whose directory must already exist.
            result = new RCOpArgDescriptor();
            result.arg_info = "маска файла пути назначения (путь выгрузки файлов сообщения)";
            result.arg_name = "маска файла пути назначения (путь выгрузки файлов сообщения)";
            result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result.is_list = true;

            // Optional; when its text is non-empty, try_run asks process_msg_files for a zip, and
            // save requires the mask to end in .zip.
            result_secondary = new RCOpArgDescriptor();
            result_secondary.arg_info = "Бэкап обработанных файлов в виде .zip-архива, маска пути для файла-архива";
            result_secondary.arg_name = "Бэкап обработанных файлов в виде .zip-архива, маска пути для файла-архива";
            result_secondary.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result_secondary.is_list = true;
            
            // flag_in_files_removed gates deletion of input files after a message succeeds;
            // flag_may_block_process makes a run with no input files return false and report
            // LAST_RULE_RES_NO_NEW_OP.
            flag_in_files_removed = true;
            flag_may_block_process = true;
        }

        /// <summary>
        /// try_run reads result_secondary.get_filled_text() without a null check, so a rule loaded
        /// without this descriptor gets the same empty default the constructor builds.
        /// </summary>
        public override void post_load_xml()
        {
            if (result_secondary == null)
            {
                result_secondary = new RCOpArgDescriptor();
                result_secondary.arg_info = "Бэкап обработанных файлов в виде .zip-архива, маска пути для файла-архива";
                result_secondary.arg_name = "Бэкап обработанных файлов в виде .zip-архива, маска пути для файла-архива";
                result_secondary.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
                result_secondary.is_list = true;
            }
        } // post_load_xml ...

        /// <summary>
        /// Returns true whatever flag_may_block_process holds.
        /// </summary>
        public override bool is_RO_flag_may_block_process()
        {
            return true;
        } // is_RO_flag_may_block_process ...

        /// <summary>
        /// Returns true whatever flag_in_files_removed holds.
        /// </summary>
        public override bool is_RO_flag_in_files_removed()
        {
            return true;
        } // is_RO_flag_in_files_removed ...


        public override bool is_result_epvv_in_mode_supported()
        {
            return true;
        } // is_result_epvv_in_mode_supported ...

        /// <summary>
        /// Only the do_skzi_steps element is handled; other child elements are ignored here.
        /// </summary>
        public override void load_xml_process_child_elem(string elem_name, string elem_val)
        {
            // A blank value keeps the current setting; Boolean.Parse accepts "True"/"False" in any
            // letter case, the form get_xml_child_elems writes, and throws FormatException on
            // anything else.
            if (elem_name == "do_skzi_steps" && elem_val.Trim() != "")
            {
                do_skzi_steps = Boolean.Parse(elem_val.Trim());
            }
        } // load_xml_process_child_elem ...

        public override string get_xml_child_elems()
        {
            return "<do_skzi_steps>" + do_skzi_steps.ToString() + "</do_skzi_steps>\r\n";
        } // get_xml_child_elems ...

        /// <summary>
        /// The constructor rebuilds default descriptors, so the base parameters are copied over
        /// them and then the one field this class adds.
        /// </summary>
        public override RCRuleOperationBase create_copy()
        {
            RCRuleOperationEPVVIn r_op_new = new RCRuleOperationEPVVIn();
            r_op_new.copy_base_class_params_from((RCRuleOperationBase)this);
            r_op_new.do_skzi_steps = do_skzi_steps;
            return r_op_new;
        } // create_copy

        /// <summary>
        /// With a null db both checks are skipped and the selection is accepted; otherwise it needs
        /// the transport tables and at least one configured node/account pair.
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
                if (load_acc_for_list(db).Count == 0)
                {
                    err_msg = "Необходимо настроить учетные записи через VPBR-Agent config";
                    return false;
                }
            }
            return true;
        } // check_after_select ...

        /// <summary>
        /// Pairs node_list[i] with acc_list[i] into one display string, so node "N1" with account
        /// "acc" becomes "N1 (acc)"; the pairing assumes acc_list is at least as long as node_list.
        /// </summary>
        protected List<string> load_acc_for_list(PsDb db_conn)
        {
            List<string> acc_name_list = new List<string>();
            List<string> node_list = new List<string>();
            List<string> acc_list = new List<string>();

            RCP5AccMapConfig.enum_nodes_and_acc_names(db_conn, node_list, acc_list);
            for (int i = 0; i < node_list.Count; i++)
            {
                acc_name_list.Add(node_list[i] + " (" + acc_list[i] + ")");
            }
            return acc_name_list;
        } // load_acc_for_list() ...

        /// <summary>
        /// Controls go in positions 1 to 5 in parameter order, with the checkbox last;
        /// save_from_controls_childs reads the checkbox back by the same position 5.
        /// </summary>
        public override void init_controls(CFormRuleOpEdit op_form)
        {
            PsDb db_conn = op_form.get_db_conn();

            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);

            op_form.init_base_geometry((int)0);
            op_form.fill_extra_params_panel();
            op_form.fill_input_agr_ctrl(input_params[0], (int)1, (bool)false, (bool)false, (bool)false, (List<string>)null, (epvv_workflow.RCEpvvOutEnvelopeParams)null);
            // An empty account list is passed as null rather than as an empty list.
            List<string> acc_name_list = load_acc_for_list(db_conn);
            if (acc_name_list.Count == 0)
            {
                acc_name_list = null;
            }
            op_form.fill_input_agr_ctrl(input_params[1], (int)2, (bool)false, (bool)false, (bool)false, (List<string>)acc_name_list, (epvv_workflow.RCEpvvOutEnvelopeParams)null);
            op_form.fill_input_agr_ctrl(input_params[2], (int)3, (bool)false, (bool)false, (bool)false, (List<string>)null, (epvv_workflow.RCEpvvOutEnvelopeParams)null);
            op_form.fill_input_agr_ctrl(input_params[3], (int)4, (bool)false, (bool)false, (bool)false, (List<string>)null, (epvv_workflow.RCEpvvOutEnvelopeParams)null);
            op_form.fill_input_cb((int)5, "Выполнять расшифровку/проверку УКЭП", (bool)this.do_skzi_steps, (bool)true);
            op_form.fill_result_panel(result);
            op_form.fill_result_secondary_panel(result_secondary);
        } // init_controls ...

        /// <summary>
        /// Upserts the agent-side tr_rules row for this rule. Problems are reported only through
        /// err_msg, left empty on success, because every exception inside the try block is turned
        /// into a message.
        /// </summary>
        protected void check_and_update_in_rules_for_epvv_in(string acc_name, string subj_name, string task_name, 
            long rc_rule_id, PsDb db_conn, out string err_msg)
        {
            err_msg = "";

            // Strips a bracketed prefix: "[ABC] text" becomes "ABC". Text without a leading "[" or
            // a later "]" is kept whole, and "[]" yields "", which then becomes "*".
            task_name = task_name.Trim();
            int tmp_pref_pos = task_name.IndexOf("]");
            if(tmp_pref_pos > 0 && task_name.StartsWith("["))
            {
                task_name = task_name.Substring(1, tmp_pref_pos - 1);
            }
            if (task_name == "")
            {
                task_name = "*";
            }

            string acc_node = "";
            // "N1 (acc)" gives node "N1"; a value without " (", or one starting with it (spl 0),
            // is rejected before any database work.
            int spl = acc_name.IndexOf(" (");
            if (spl > 0)
            {
                acc_node = acc_name.Substring(0, spl);
            }
            else
            {
                err_msg = "Не правильно задан параметр - учетн.запись";
                return;
            }

            subj_name = subj_name.Trim();
            if (subj_name == "")
            {
                subj_name = "*";
            }

            // The same name is given to the directory enumerator in try_run, which ties this row
            // to the files a run receives.
            string rule_name = get_vpbr_in_rule_name(rc_rule_id);
            try
            {
                List<string> node_list = new List<string>();
                List<string> acc_list = new List<string>();
                RCP5AccMapConfig.enum_nodes_and_acc_names(db_conn, node_list, acc_list);
                // The node is checked against the current agent configuration, not against the
                // saved text, so a removed node makes saving fail.
                if (!node_list.Contains(acc_node))
                {
                    throw new Exception("В настройках ВПБР-Агента не найдена учетная запись - " + acc_node + "!");
                }

                string str_action_param = "";
                string str_filter_params = "";
                RCP5TranInterHelper.get_in_rule_parameters(task_name, subj_name, out str_action_param, out str_filter_params);
                NpgsqlDataReader dr = null;
                dr = null;
                int rule_qqid = -1;
                // Looks for an existing incoming row (io_type 0) with this rule's name, so
                // repeated saves update one row instead of adding duplicates.
                db_conn.do_exec_query("SELECT \"id\" FROM tr_rules WHERE name = '" + rule_name + "' AND io_type=0 " + "",
                                    out dr, (bool)true, (bool)true);
                if (dr.Read())
                {
                    rule_qqid = (int)dr["id"];
                }
                dr.Close();

                // No row found: a new id is taken from tr_rules_id_seq. Both branches write
                // pr=1000, active=true and io_type 0, so an existing row is reactivated on every
                // save.
                if (rule_qqid < 0)
                {
                    long r_qqid = db_conn.get_seq_and_incr("tr_rules_id_seq", (bool)true);
                    db_conn.do_command_query_par(
                        "INSERT INTO tr_rules(id, tr_node_id,  action_param, pr,  active,name,filter_param,io_type) VALUES("
                            + r_qqid.ToString() + ", :param01, :param02, 1000, true, :param03 , :param04,0 )",
                        new string[] { acc_node, str_action_param, rule_name, str_filter_params }, (bool)true, (bool)true);
                }
                else
                {
                    db_conn.do_command_query_par("UPDATE tr_rules SET tr_node_id=:param01,  action_param=:param02, pr=1000,  active=true,name=:param03,filter_param=:param04,io_type=0 WHERE id ="
                        + rule_qqid.ToString(), new string[] { acc_node, str_action_param, rule_name, str_filter_params }, (bool)true, (bool)true);
                }
            }
            catch (Exception exc)
            {
                // Exceptions from the node check, the lookup or the write all end up here as text
                // for the caller's error dialog.
                err_msg = "Возникла ошибка: " + exc.Message;
                return;
            }
        } // check_and_update_in_rules_for_epvv_in ...

        /// <summary>
        /// Each check that fails shows a dialog and returns false. The tr_rules row is written
        /// before the compatibility and zip-mask checks, so a save rejected by those checks has
        /// already changed that row.
        /// </summary>
        public override bool save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3, PsDb db_conn, RCRule p_rule)
        {

            // try_run writes the resolved path back into input_params[0], so resetting it here
            // keeps the placeholders in what is saved.
            if (input_params.Length > 1)
            {
                input_params[0].fill_param_value(default_tmp_epvv_in_dir + "*.*");
            }

            op_form.get_input_cb((int)5, ref do_skzi_steps);


            // The display text is read, so the account keeps its "node (account)" form for the
            // split in check_and_update_in_rules_for_epvv_in.
            string acc_name = input_params[1].get_filled_info_text();
            string subj_name = input_params[2].get_filled_info_text();
            string task_name = input_params[3].get_filled_info_text();

            long rc_rule_id = p_rule.get_id();

            // A run needs the result mask to resolve a folder for the message files, so an empty
            // mask is refused before anything reaches the database.
            if (result.get_filled_text() == "")
            {
                base_utils.ShowErrorMessage("Введите путь для выгрузки файлов сообщений!", "Ошибка сохранения правила");
                return false;
            }
            string err_msg = "";
            check_and_update_in_rules_for_epvv_in(acc_name, subj_name, task_name, rc_rule_id, db_conn, out err_msg);
            if(err_msg != "")
            {
                base_utils.ShowErrorMessage(err_msg, "Ошибка сохранения правила");
                return false;
            }

            if (!RCP5UpdaterTr.is_rc_tran_module_compatible_epvv_in(db_conn))
            {
                base_utils.ShowErrorMessage("Обновите VPBRAgent до версии не менее 1.1.13!", "Версия VPBRAgent");
                return false;
            }

            if (result_secondary != null)
            {
                string res_sec_value = result_secondary.get_filled_text().Trim();
                // ToLower lets ".ZIP" pass as well; an empty mask means no backup and is accepted.
                if(res_sec_value != "" && !res_sec_value.ToLower().EndsWith(".zip"))
                {
                    base_utils.ShowErrorMessage("Маска сохранения пути архива должна заканчиваться на .zip!", "");
                    return false;
                }
            }

            return true;
        } // save_from_controls_childs ...

        /// <summary>
        /// Format D6 pads to six digits, so rule id 42 gives "__$rc_vpbr_in_000042"; longer ids are
        /// not cut.
        /// </summary>
        public static string get_vpbr_in_rule_name(long _rc_rule_id)
        {
            return "__$rc_vpbr_in_" + _rc_rule_id.ToString("D6");
        } // get_vpbr_in_rule_name ...

        /// <summary>
        /// The SMTP settings are read on each call; when noter_on is false nothing is sent,
        /// otherwise each error notifier gets the exception text with the rule name.
        /// </summary>
        protected void send_notify_on_exception(List<RCNotifyEpvv> notifyes, PsDb dbc, Exception exc, string rule_name)
        {
            RCSmtpNoterConfig smpt_note_config = new RCLocalDbConfig(dbc).get_current_smtp_noter_config();
            
            if (!smpt_note_config.noter_on)
            {
                return;
            }
            for (int i=0; i < notifyes.Count; i++)
            {
                notifyes[i].try_send_notify_in_msg_error(smpt_note_config, exc.Message, rule_name);
            }
        } // send_notify_on_exception ...

        /// <summary>
        /// Same gate as send_notify_on_exception, but each notifier receives the full message info,
        /// including the error text and backup flag set by try_run.
        /// </summary>
        protected void send_notify_error_warning(RCEpvvInMsgInfo msg_info, List<RCNotifyEpvv> err_notifyes, PsDb db_conn)
        {
            RCSmtpNoterConfig smpt_note_config = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();

            if (!smpt_note_config.noter_on)
            {
                return;
            }
            for (int i = 0; i < err_notifyes.Count; i++)
            {
                err_notifyes[i].try_send_notify_in_msg_error(smpt_note_config, msg_info);
            }
        } // send_notify_error_warning


        /// <summary>
        /// A notifier with get_att_zip_files gets one mail per message, the others one mail listing
        /// all messages; with 3 messages and 2 notifiers, one of each kind, 3 + 1 = 4 mails go out.
        /// </summary>
        protected void send_notify_on_new_msg(List<RCEpvvInMsgInfo> msg_infos, List<RCNotifyEpvv> info_notifyes, PsDb db_conn)
        {
            if (msg_infos.Count == 0)
            {
                return;
            }

            RCSmtpNoterConfig smpt_note_config = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();

            if (!smpt_note_config.noter_on)
            {
                return;
            }
            for (int i = 0; i < info_notifyes.Count; i++)
            {
                if (info_notifyes[i].get_att_zip_files)
                { // send one msg on each message
                    for (int j = 0; j < msg_infos.Count; j++)
                    {
                        info_notifyes[i].try_send_notify_in_msg_infos(smpt_note_config, new List<RCEpvvInMsgInfo>(){ msg_infos[j]}); 
                    }
                }
                else
                {
                    info_notifyes[i].try_send_notify_in_msg_infos(smpt_note_config, msg_infos);
                }
            }
        } // send_notify_on_new_msg ...

        /// <summary>
        /// Returns true when at least one message group was handled and the rule was not stopped by
        /// an error. It returns false on a stopping error, a caught SystemException, or an empty
        /// input list when flag_may_block_process is set.
        /// </summary>
        public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
        {
            bool res = false;
            s_proc.reset_for_new_op();
            PsDb pgdb = context.get_db_con();
            long rc_rule_id = context.get_curr_rule_id_long();
            string rc_rule_guid = context.get_curr_rule_guid_st();

            // The enumerator is keyed by the agent rule name that save wrote to tr_rules; it is
            // handed to fill_input_runtime_values below.
            CbP5_EPVVInDirEnumerator cache_dir_enumerator = new CbP5_EPVVInDirEnumerator(pgdb, new string[] {get_vpbr_in_rule_name(rc_rule_id) });

            // input parameter adaptor
            bool was_tmp_input_params_dir_err = false;

            if (input_params.Length > 0 && input_params[0] != null)
            {
                string tmp_proc_path = input_params[0].get_filled_text();
                // After the first run the resolved path is stored back into the parameter, so
                // later runs on the same object find no placeholders and skip this block.
                if (tmp_proc_path.Contains("<RULE_ID>") || tmp_proc_path.Contains("<PROG_DATA>"))
                {
                    tmp_proc_path = tmp_proc_path.Replace("<PROG_DATA>", TrGlobal.ProgDataAppDir);
                    string rule_id_val = "00000";
                    // A negative rule id falls back to "00000" instead of formatting a minus sign
                    // into the folder name.
                    if (context.get_curr_rule_id_long() >= 0)
                    {
                        rule_id_val = context.get_curr_rule_id_long().ToString("D5");
                    }
                    tmp_proc_path = tmp_proc_path.Replace("<RULE_ID>", rule_id_val);
                    input_params[0].fill_param_value(tmp_proc_path);
                    try
                    {
                        // The mask ends in "*.*", so GetDirectoryName returns the folder itself,
                        // which is created if missing.
                        string tmp_proc_path_dir = Path.GetDirectoryName(tmp_proc_path);
                        if (!Directory.Exists(tmp_proc_path_dir))
                        {
                            Directory.CreateDirectory(tmp_proc_path_dir);
                        }
                    }
                    catch (Exception exc_x)
                    {
                        // The error is logged and the run goes on, but runtime input values are
                        // not filled for this run.
                        was_tmp_input_params_dir_err = true;
                        new REvent(exc_x).log();
                    }
                }
            }

            // last input parameter adaptor
            if (!was_tmp_input_params_dir_err)
            {
                s_proc.fill_input_runtime_values(input_params, get_op_name(), flag_in_files_removed, flag_may_block_process, f_recvr, null, cache_dir_enumerator, null);
            }

            string[] in_file_names = null;
            input_params[0].get_rt_values(out in_file_names);

            RCfData f_data = context.get_f_data();

            List<RCNotifyEpvv> err_notifyes = new List<RCNotifyEpvv>();
            List<RCNotifyEpvv> info_notifyes = new List<RCNotifyEpvv>();

            RCEpvvInContext epvv_in_context = null;
            

            // Everything below handles at least one input file; the else branch only sets the
            // result for an empty run.
            if (in_file_names != null && in_file_names.Length > 0)
            {
                List<RCEpvvInMsgInfo> new_msg_infos = new List<RCEpvvInMsgInfo>();

                try
                {
                    // Thrown as SystemException so the catch below records it as the rule's end
                    // result and notifies error subscribers.
                    if (!RCP5UpdaterTr.is_rc_tran_module_exists(pgdb, false))
                    {
                        throw new SystemException("БД не обновлена для работы с транспортным модулем");
                    }

                    List<RCNotify> notificators = null;
                    // Error notifiers are kept whatever their rule list holds; new-message
                    // notifiers only when they list this rule's guid.
                    f_data.get_active_notificators(out notificators, RCNotifyType.NOTIFY_TYPE_EPVV_BASE);
                    for (int i = 0; i < notificators.Count(); i++)
                    {
                        RCNotifyEpvv notify_epvv = notificators[i] as RCNotifyEpvv;
                        if (notify_epvv != null)
                        {
                            if (notify_epvv.not_sub_type == RCNotifyEpvvType.NOTIFY_EPVV_IN_ERROR)
                            {
                                err_notifyes.Add(notify_epvv);
                            }
                            if (notify_epvv.not_sub_type == RCNotifyEpvvType.NOTIFY_EPVV_IN_NEW && notify_epvv.contains_rule_guid(rc_rule_guid))
                            {
                                info_notifyes.Add(notify_epvv);
                            }
                        }
                    }

                    context.inc_succ_op_count();
                    context.flush_virtual_events();

                    epvv_in_context = new RCEpvvInContext(pgdb, TrGlobal.ProgDataAppDir, context);

                    // Files are grouped by the ipk parsed from each name, and SortedList orders
                    // the groups: files with ipk 17, 17 and 5 give group 5 first, then one group
                    // of two files for 17.
                    SortedList<long, List<string>> ipk_to_msg_files = new SortedList<long, List<string>>();
                    for (int i = 0; i < in_file_names.Length; i++)
                    {
                        long e_ipk = 0;
                        DocP5DbFactoryBase.get_short_file_name_wop5_pref(in_file_names[i], out e_ipk);
                        if (!ipk_to_msg_files.ContainsKey(e_ipk))
                        {
                            ipk_to_msg_files.Add(e_ipk, new List<string>());
                        }
                        ipk_to_msg_files[e_ipk].Add(in_file_names[i]);
                    }


                    IList<long> ipk_list = ipk_to_msg_files.Keys;
                    for (int ipk_id = 0; ipk_id < ipk_list.Count; ipk_id++)
                    {
                        List<string> msg_files = ipk_to_msg_files[ipk_list[ipk_id]];

                        // Reset for each group, so one handled group is enough for the run to
                        // report success unless a later stopping error sets it false.
                        res = true;

                        string dst_path_file_zip = "";
                        List<string> tmp_msg_files = new List<string>();

                        RCEpvvInMsgInfo msg_info = new RCEpvvInMsgInfo();

                        string msg_guid = "";
                        string msg_reg_num = "";
                        string msg_subj = "";
                        string msg_zadacha = "";
                        DateTime msg_dt = DateTime.MinValue;
                        // Date, guid, registration number, subject and task come from the database
                        // by ipk, not from the files.
                        DocP5DbFactoryBase.get_p5_msg_params(pgdb, ipk_list[ipk_id], out msg_guid, out msg_reg_num, out msg_subj, out msg_dt, out msg_zadacha);
                        msg_info.msg_dt = msg_dt;
                        msg_info.msg_guid = msg_guid;
                        msg_info.reg_num = msg_reg_num;
                        msg_info.subj = msg_subj;
                        msg_info.zadacha = msg_zadacha;
                        msg_info.processed_rc_rule_name = context.get_curr_rule_name();
                        msg_info.set_original_files_list(msg_files);

                        // A zip is requested only when a backup mask is set; the processed copies
                        // come back in tmp_msg_files and any error text goes straight into the
                        // message info.
                        res = epvv_in_context.process_msg_files(msg_info, msg_files, do_skzi_steps, out tmp_msg_files, (result_secondary.get_filled_text() != ""), out dst_path_file_zip, out msg_info.proc_error_msg);
                        msg_info.proc_log_msg = epvv_in_context.last_proc_log;
                        if (!res)
                        { // serious error
                            // Input files of a failed group are never deleted here; with file
                            // backup on, the loop moves on to the next group, otherwise it stops
                            // the run.
                            new REventRuleFileError(f_recvr, context, msg_info.proc_error_msg, msg_files).log();

                            //send notify error is needed
                            msg_info.was_error_backuped = true;
                            send_notify_error_warning(msg_info, err_notifyes, pgdb);

                            if (!context.get_rule_use_file_backup())
                            { // stoping rule on error
                                res = false;
                                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, msg_info.proc_error_msg);
                                break;
                            }
                            else
                            {
                                //can continue to process other ipk
                                res = true;
                            }
                        }
                        else
                        {
                            // Only reached when processing succeeded, so the cache list always
                            // describes usable files.
                            msg_info.set_cache_files_list(tmp_msg_files);

                            // Processing can succeed and still report errors; a warning is logged
                            // only when both the error and the log text are non-empty.
                            if(msg_info.proc_error_msg != "" && msg_info.proc_log_msg != "")
                            {
                                new REventContext(context, ELogLevel.UA_LOG_WARN, "При обработке входящего сообщения с ЕПВВ возникли ошибки...", msg_info.proc_log_msg).log();
                            }

                            // Carries the message metadata that fill_res_value uses to resolve the
                            // result mask for this one message.
                            RCRuntimeStore rt_out = new RCRuntimeStore();
                            rt_out.set_p5_msg_date_time(msg_dt);
                            rt_out.set_p5_msg_guid(msg_guid);
                            rt_out.set_p5_msg_subj(msg_subj);
                            rt_out.set_p5_regn(msg_reg_num);
                            rt_out.set_p5_ipk(ipk_list[ipk_id]);
                            rt_out.set_p5_msg_epvv_in_flag();

                            s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, rt_out, false);

                            string[] dst_file_names = null;
                            result.get_rt_values(out dst_file_names);
                            // Any count other than one throws; the catch then ends the run, so
                            // later groups are not processed.
                            if (dst_file_names.Length != 1)
                            {
                                throw new SystemException("Внутрення ошибка выполнения правила");
                            }
                            string res_dir_move_files = file_utils.get_directory_name(dst_file_names[0]);
                            // The target folder is not created; a missing folder throws and ends
                            // the whole run.
                            if (!Directory.Exists(res_dir_move_files))
                            {
                                throw new SystemException("Путь для выгрузки файлов не найден (проверте правильность указания папок выгрузки):" + res_dir_move_files);
                            }

                            // ------------------ процедура копирования--------------------
                            epvv_in_context.add_log_st("Копирование файла сообщения в папку результата... " + res_dir_move_files);
                            string err_copy_res_files = "";
                            // Each file keeps its own name in the target folder. The loop stops at
                            // the first failed copy, and files already copied stay there.
                            for (int j = 0; j < tmp_msg_files.Count; j++)
                            {
                                string copy_res_file = Path.Combine(res_dir_move_files, Path.GetFileName(tmp_msg_files[j]));
                                if (!file_utils.safe_copy_file_warn(tmp_msg_files[j], copy_res_file, 4, false))
                                {
                                    err_copy_res_files = "ошибка копирования файла в папку - " + copy_res_file;
                                    break; //stop copy files
                                }

                                msg_info.add_result_file_path(copy_res_file);
                                s_proc.add_result_stat(copy_res_file);
                                epvv_in_context.add_log_st("   скопирован файл сообщения - " + Path.GetFileName(tmp_msg_files[j]));
                            }
                            // Handled like a processing failure: the error is logged and notified,
                            // then the loop continues or stops according to file backup.
                            if (err_copy_res_files != "")
                            {
                                new REventRuleFileError(f_recvr, context, err_copy_res_files, msg_files).log();

                                //send notify error is needed
                                msg_info.add_proc_error_msg("ошибка копирования файлов сообщения в папку выгрузки - " + err_copy_res_files);
                                msg_info.was_error_backuped = true;
                                send_notify_error_warning(msg_info, err_notifyes, pgdb);

                                if (!context.get_rule_use_file_backup())
                                { // stoping rule on error
                                    res = false;
                                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, msg_info.proc_error_msg);
                                    break;
                                }
                                else
                                {
                                    //can continue to process other ipk
                                    res = true;
                                }
                            }
                            else
                            {// if all success copy zip-file
                                // The zip is copied only after every message file copied and only
                                // if process_msg_files returned a zip path.
                                if (result_secondary.get_filled_text() != "" && dst_path_file_zip != "")
                                {
                                    // The zip's file name seeds the runtime store, so the
                                    // secondary mask can build on it together with the message
                                    // metadata.
                                    rt_out = new RCRuntimeStore(Path.GetFileName(dst_path_file_zip), (RCFormTag)null);
                                    rt_out.set_p5_msg_date_time(msg_dt);
                                    rt_out.set_p5_msg_guid(msg_guid);
                                    rt_out.set_p5_msg_subj(msg_subj);
                                    rt_out.set_p5_regn(msg_reg_num);
                                    rt_out.set_p5_ipk(ipk_list[ipk_id]);
                                    rt_out.set_p5_msg_epvv_in_flag();

                                    s_proc.fill_res_value(result_secondary, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 0, rt_out, false);

                                    string[] dst_file_names_zip = null;
                                    result_secondary.get_rt_values(out dst_file_names_zip);
                                    if (dst_file_names_zip.Length != 1)
                                    {
                                        throw new SystemException("Внутрення ошибка выполнения правила");
                                    }


                                    if (!file_utils.safe_copy_file_warn(dst_path_file_zip, dst_file_names_zip[0], 4, false))
                                    {
                                        err_copy_res_files = "ошибка копирования файла по пути - " + dst_file_names_zip[0];
                                        // This break leaves the ipk loop, not an inner loop, so
                                        // the remaining messages in this run are skipped. The
                                        // input files of this message are not removed, the run
                                        // ends with an error and an error notice is sent for it.
                                        new REventRuleFileError(f_recvr, context, err_copy_res_files, msg_files).log();
                                        msg_info.add_proc_error_msg(err_copy_res_files);
                                        msg_info.was_error_backuped = true;
                                        send_notify_error_warning(msg_info, err_notifyes, pgdb);
                                        res = false;
                                        context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, msg_info.proc_error_msg);
                                        break;
                                    }

                                    // Recorded only after a successful copy, so the info passed to
                                    // notifiers lists only existing backups.
                                    msg_info.add_backup_zip_file_path(dst_file_names_zip[0]);

                                    epvv_in_context.add_log_st("   скопирован zip-файл сообщения - " + Path.GetFileName(dst_file_names_zip[0]));

                                }

                                // Only fully successful messages reach new_msg_infos and so the
                                // new-message notifications.
                                new_msg_infos.Add(msg_info);
                                new REventContext(context, "Принято новое сообщение ЕПВВ -" + msg_info.get_short_msg_info(false), msg_info.get_long_msg_info(true)).log();

                                // if all success then remove input files
                                    for (int j = 0; j < msg_files.Count; j++)
                                {
                                    // With file backup the recoverer deletes the file; otherwise
                                    // it is removed permanently, and files already gone are
                                    // skipped.
                                    if (flag_in_files_removed)
                                    {
                                        if (File.Exists(msg_files[j]))
                                        {
                                            if (context.get_rule_use_file_backup())
                                            {
                                                f_recvr.make_safe_delete(msg_files[j]);
                                            }
                                            else
                                            {
                                                File.Delete(msg_files[j]);
                                            }
                                        }                                        
                                    }
                                } // for ...
                            }
                        }
                    } // for..

                }
                catch (SystemException exc2)
                {
                    RexBaseException exc3 = new RexBaseException(exc2);
                    res = false;
                    f_recvr.set_input_rule_files_reason_text(exc2.Message);
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, exc2.Message);
                    send_notify_on_exception(err_notifyes, pgdb, exc2, context.get_curr_rule_name());
                }
                finally
                {
                    // Runs even after a caught failure, so messages handled before the failure are
                    // still announced.
                    send_notify_on_new_msg(new_msg_infos, info_notifyes, pgdb);
                }
            }
            else
            {
                // No new files: with the blocking flag the run reports no new operation and
                // returns false.
                if (flag_may_block_process)
                {
                    res = false;
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
                }
                else
                {
                    res = true;
                }
            }
            // Closes the string-processor operation opened by reset_for_new_op at the start.
            s_proc.end_op();
            return res;
        } // try_run ...

    } // class RCRuleOperationEPVVIn ...

} // namespace ixvobex ...
