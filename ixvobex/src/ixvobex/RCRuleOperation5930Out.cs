/*
 * Defines a workflow rule operation that packages 5930 files into a transport envelope and sends
 * them, together with the descriptor type that holds each operation argument. On the edit form,
 * the operation reads a test-flow checkbox and validates the account mappings. Before it can be
 * selected and before each run, it checks the license key. At run time, try_run expands the first
 * argument into a list of files and resolves the second argument to a crypto contact. It then
 * hands each file to Cb5930OutContext.process_es_out and deletes the processed inputs. Failures
 * are reported through rule-end results, logged events and SMTP notifiers. RCOpArgDescriptor
 * stores the configured text of an argument, serializes it to and from XML, and collects the
 * runtime values that the string processor expands into.
 */
using System;
using System.Collections.Generic;

using lkcb_workflow;

namespace ixvobex {
    class RCRuleOperation5930Out : RCRuleOperationBase {
        /// <summary>
        /// Static, so it is shared by every instance of this operation. It records the last time
        /// the license warning was logged so that check_auth can throttle that warning.
        /// DateTime.MinValue means the warning has never been logged.
        /// </summary>
        public static DateTime dt_warn_auth = DateTime.MinValue;

        /// <summary>
        /// Copied into op_name_idx by the constructor.
        /// </summary>
        public const int OP_NAME_INDEX = 38;

        /// <summary>
        /// Persisted through the is_test_flow XML element. It is passed to the file enumerator, the
        /// transport context and the notifiers so that they work on the test flow.
        /// </summary>
        protected bool is_test_flow;

        /// <summary>
        /// Describes two inputs: a file-mask list at index 0 and an encryption contact at index 1.
        /// try_run reads them by those indexes.
        /// </summary>
        public RCRuleOperation5930Out() {
            op_name_idx = OP_NAME_INDEX;
            op_info = "5930_OUT\r\n - упаковка 5930 файла в транспортный конверт и отправка\r\n" +
                "Входные параметры:\r\n параметр 1 - список файлов.\r\n    Тип:Файловый, список.\r\n" +
                 " параметр 2 - сертификат отправителя.\r\n    Тип:Контакт\r\n";

            input_params = new RCOpArgDescriptor[2];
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

            flag_in_files_removed = true;
            flag_may_block_process = true;
        }

        /// <summary>
        /// Returns a constant and does not read flag_may_block_process. The same holds for the next
        /// override and flag_in_files_removed.
        /// </summary>
        public override bool is_RO_flag_may_block_process() {
            return true;
        }

        public override bool is_RO_flag_in_files_removed() {
            return false;
        }

        /// <summary>
        /// The base parameters are copied first, and then the one field specific to this subclass
        /// is copied.
        /// </summary>
        public override RCRuleOperationBase create_copy() {
            RCRuleOperation5930Out _pc =  new RCRuleOperation5930Out();
            _pc.copy_base_class_params_from(this);

            _pc.is_test_flow = is_test_flow;

            return _pc;
        }

        /// <summary>
        /// Reads checkbox slot 1, the slot that init_controls fills, into is_test_flow. Only when
        /// the test flow is on does it check the account map for type code 4002. A missing client
        /// account is reported ahead of a missing test mapping. After showing the error, it returns
        /// false. func1 to func3 and p_rule are not read.
        /// </summary>
        public override bool save_from_controls_childs(CFormRuleOpEdit op_form,
                                                        byte func1, byte func2, byte func3,
                                                        PsDb db_conn, RCRule p_rule) {
            op_form.get_input_cb(1, ref is_test_flow);
            if (is_test_flow) {
                String err_msg = "";
                var _p5_acc_map = (new RCLocalDbConfig(db_conn)).get_current_p5_acc_map_config();
                bool missAccAB = false;
                bool missAccTest = false;

                // Both out flags are reset before the call, so an error comes only from what this
                // lookup reports.
                _p5_acc_map.get_node_id_for_otch_type(db_conn, 4002u, out missAccTest, out missAccAB, true);
                if (missAccAB) {
                    err_msg = "В ВПБР клиенте не настроены учетные записи для работы с порталом ЕПВВ!";
                }
                else if (missAccTest) {
                    err_msg = "Необходимо назначить соответствие потока 5930 и тестовой УЗ ЕПВВ в настройках RCollector!";
                }
                if (err_msg != "") {
                    base_utils.ShowErrorMessage(err_msg, "");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true only when all of these hold: the database is given, the key decodes with
        /// bit 128 of plugin_code set, the CRC of LicensedTo matches the key's CRC, the key is not
        /// expired, the transport module exists in the database, and the client accounts are
        /// mapped. In this method auth_ok ends as true when the feature is not granted. A null db
        /// therefore falls through to the unsupported-license message.
        /// </summary>
        public override bool check_after_select(out String err_msg, PsDb db) {
            err_msg = "";
            bool auth_ok = true;
            if (db != null) {
                RCAuthConfig cfg = (new RCLocalDbConfig(db)).get_current_auth_config();
                if (cfg.EncodedKey != "") {
                    Byte[] code_crc = null;
                    DateTime _dt_end;
                    Byte a, plugin_code, bmod;
                    if (CRAuthModel.decode_key2(cfg.EncodedKey, out code_crc, out _dt_end,
                                                out a, out plugin_code, out bmod)) {
                        // Bit 128 clears auth_ok, which marks the feature as granted. The CRC and
                        // expiry test that follows can set it back.
                        if ((plugin_code & 128) > 0) {
                            auth_ok = false;
                        }
                    }

                    Byte[] out_crc = null;
                    CRAuthModel.my_crc32(cfg.LicensedTo, out out_crc);
                    
                    // This runs whether or not decoding succeeded. A CRC mismatch, or a current
                    // time at or past _dt_end, sets the flag back to "not granted".
                    if (!CRAuthModel.compare_crc(out_crc, code_crc) || DateTime.Now >= _dt_end) auth_ok = true;
                }
                if (!auth_ok) {
                    if (!RCP5UpdaterTr.is_rc_tran_module_exists(db, false)) {
                        err_msg = "База данных не обновлена для работы с транспортным модулем!";
                        return false;
                    }
                    var _p5_acc_map = (new RCLocalDbConfig(db)).get_current_p5_acc_map_config();
                    bool missAccTest = false;
                    bool missAccAB = false;
                    // The last argument here is false, while save_from_controls_childs passes
                    // true. Only missAccAB is checked at this point.
                    _p5_acc_map.get_node_id_for_otch_type(db, 4002u, out missAccTest, out missAccAB, false);
                    if (missAccAB) {
                        err_msg = "Необходимо настроить учетные записи ВПБР-клиента!";
                        return false;
                    }
                }
            }
            if (auth_ok) {
                err_msg = "Не поддерживается для данного типа лицензии";
                return false;
            }
            return true;
        }

        /// <summary>
        /// The checkbox uses slot 1, which matches get_input_cb(1) in save_from_controls_childs.
        /// The file list goes to control position 1 and the sender contact to position 2.
        /// </summary>
        public override void init_controls(CFormRuleOpEdit op_form) {
            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
            op_form.init_base_geometry(0);
            op_form.fill_extra_params_panel();
            op_form.fill_input_cb(1, "Тестовый поток", is_test_flow, true);
            op_form.fill_input_agr_ctrl(input_params[0], 1, false, false, false);
            op_form.fill_input_agr_ctrl(input_params[1], 2, false, true, true);
        }

        /// <summary>
        /// Repeats the key test from check_after_select but inverts the result. It returns true
        /// when the license grants the feature. When the feature is not granted, it logs a warning
        /// at most once every 30 minutes. For example, if the warning was logged at minute 0, a run
        /// at minute 20 logs nothing and a run at minute 31 logs again.
        /// </summary>
        protected bool check_auth(PsDb db_con) {
            bool auth_ok = true;
            RCAuthConfig cfg = (new RCLocalDbConfig(db_con)).get_current_auth_config();

            if (cfg.EncodedKey != "") {

                Byte[] code_crc = null;
                DateTime _dt_end;
                Byte a, plugin_code, bmod;
                if (CRAuthModel.decode_key2(cfg.EncodedKey, out code_crc, out _dt_end,
                                            out a, out plugin_code, out bmod))
                {
                    if ((plugin_code & 128) > 0) {
                        auth_ok = false;
                    }
                }
                    Byte[] out_crc = null;
                CRAuthModel.my_crc32(cfg.LicensedTo, out out_crc);

                if (!CRAuthModel.compare_crc(out_crc, code_crc) || DateTime.Now >= _dt_end) auth_ok = true;
            }

            if (auth_ok) {
                bool need_log = false;

                // MinValue means no warning has been logged since the process started, so the
                // first failed check always logs.
                if (dt_warn_auth == DateTime.MinValue) need_log = true;
                else if (dt_warn_auth.AddMinutes(30) < DateTime.Now) need_log = true;

                if (need_log) {
                    (new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                                "Ключ лицензии не поддерживает работу с 5930!", "")).log();
                    dt_warn_auth = DateTime.Now;
                }
            }

            return !auth_ok;
        }

        /// <summary>
        /// An empty or whitespace value leaves is_test_flow unchanged. bool.Parse accepts "True" or
        /// "False" in any letter case and throws on any other text.
        /// </summary>
        public override void load_xml_process_child_elem(String elem_name, String elem_val) {
            if (elem_name == "is_test_flow") {
                if (elem_val.Trim() != "") {
                    is_test_flow = bool.Parse(elem_val.Trim());
                }
            }
        }

        /// <summary>
        /// bool.ToString writes "True" or "False", which load_xml_process_child_elem reads back
        /// with bool.Parse.
        /// </summary>
        public override String get_xml_child_elems() {
            string xml = "<is_test_flow>" + is_test_flow.ToString() + "</is_test_flow>\r\n";
            return xml;
        }

        /// <summary>
        /// Re-reads the SMTP notifier configuration on every call. Nothing is sent while the
        /// notifier is off. Each notifier receives the whole list of file errors with the outgoing
        /// document direction.
        /// </summary>
        protected void send_notifyes_on_evt_erros(List<RCNotify5930> notifyes, PsDb dbc,
                                                  List<REventRuleFileError> events_error,
                                                  bool is_test_flow) {
            RCSmtpNoterConfig smtp_noter_cfg = (new RCLocalDbConfig(dbc)).get_current_smtp_noter_config();
            var smtp_noter_on = smtp_noter_cfg.noter_on;

            if (!smtp_noter_on) return;

            int not_count = notifyes.Count;

            for (int i = 0; i < not_count; i++) {
                notifyes[i].try_send_notify_basic_error_files(smtp_noter_cfg, events_error, EDocIOType.DOC_OUT, is_test_flow);
            }
        }

        /// <summary>
        /// Uses the instance is_test_flow field, because there is no parameter for it. Like the
        /// method above, it returns early when SMTP notification is off.
        /// </summary>
        protected void send_notify_on_exception(List<RCNotify5930> notifyes, PsDb dbc, SystemException exc) {
            RCSmtpNoterConfig smtp_noter_cfg = (new RCLocalDbConfig(dbc)).get_current_smtp_noter_config();
            var smtp_noter_on = smtp_noter_cfg.noter_on;

            if (!smtp_noter_on) return;

            int not_count = notifyes.Count;
            for (int i = 0; i < not_count; i++) {
                notifyes[i].try_send_notify_basic_error_exc(smtp_noter_cfg, exc, is_test_flow);
            }
        }

        /// <summary>
        /// Returns true when every file was processed. It also returns true when failures happened
        /// but the rule uses file backup, and when there was no input and the process may not
        /// block. It returns false on an error that stops processing, on an exception, and on empty
        /// input when flag_may_block_process is set. That flag is set in the constructor, so in the
        /// shipped configuration empty input returns false with NO_NEW_OP.
        /// </summary>
        public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode) {
            s_proc.reset_for_new_op();
            PsDb dbc = context.get_db_con();
            var fe = new Cb5930OutFileEnumerator(dbc, is_test_flow);

            // Runtime values for the inputs are filled only when check_auth confirms the license.
            // Without that, arr_params holds only what the descriptor already contains.
            if (check_auth(dbc))
                s_proc.fill_input_runtime_values(input_params, get_op_name(),
                                              flag_in_files_removed, flag_may_block_process,
                                              f_recvr, null, fe, null);

            string[] arr_params = null;
            input_params[0].get_rt_values(out arr_params);
            RCfData _f_data = context.get_f_data();
            RCCryptoContact crypto_signer_contact = null;

            // The sender is resolved from the stored text of argument 2. A null result is not
            // raised until inside the try block, so that failure takes the exception path.
            crypto_signer_contact = _f_data.get_crypto_contact_by_strcode(input_params[1].get_filled_text());

            var notify_list = new List<RCNotify5930>();
            var events_error_list = new List<REventRuleFileError>();
            Cb5930OutContext tran_context = null;

            bool rule_res = false;
            if (arr_params != null && arr_params.Length > 0) {
                try {
                    if (!RCP5UpdaterTr.is_rc_tran_module_exists(dbc, false)) {
                        throw new SystemException("БД не обновлена для работы с транспортным модулем");
                    }
                    List<RCNotify> notifyes = null;
                    _f_data.get_active_notificators(out notifyes, RCNotifyType.NOTIFY_TYPE_5930);
                    
                    // Only notifiers of the basic-error subtype go into notify_list, which both
                    // error senders use. The transport context gets the full unfiltered list.
                    for (int i = 0; i < notifyes.Count; i++) {
                        RCNotify5930 _t = notifyes[i] as RCNotify5930;
                        if (_t != null && _t.not_sub_type == RCNotify5930Type.NOTIFY_5930_OUT_BASIC_ERROR) {
                            notify_list.Add(_t);
                        }
                    }

                    // The success counter is incremented and the virtual events are flushed before
                    // the sender is checked and before any file is processed.
                    context.inc_succ_op_count();
                    context.flush_virtual_events();
                    if (crypto_signer_contact == null)
                        throw new SystemException("Не удаётся идентифицировать отправителя получателя в имеющихся СКЗИ.");

                    tran_context = new Cb5930OutContext(dbc, TrGlobal.ProgDataAppDir, context, is_test_flow);
                    tran_context.set_notify_list(notifyes);

                    // Each file is processed independently. The backup file name that
                    // process_es_out reports is added to f_to_ev, so that it is named in error
                    // events and deleted along with the input.
                    for (int i = 0; i < arr_params.Length; i++)
                    {
                        string err_msg = "";
                        List<string> f_to_ev = new List<string>();
                        f_to_ev.Add(arr_params[i]);

                        string filename_backup_file = "";
                        bool is_processed = tran_context.process_es_out(arr_params[i], crypto_signer_contact, out err_msg, out filename_backup_file);

                        if (filename_backup_file != "") {
                            f_to_ev.Add(filename_backup_file);
                        }

                        if (!is_processed) {
                            REventRuleFileError evt = new REventRuleFileError(f_recvr, context, err_msg, f_to_ev);
                            evt.log();
                            events_error_list.Add(evt);
                            // With file backup enabled, a failed file is logged and skipped, and
                            // the loop continues with rule_res true. Without backup, the first
                            // failure ends the loop and records the error as the rule's end
                            // result.
                            if (context.get_rule_use_file_backup()) {
                                rule_res = true;
                                continue;
                            } else {
                                rule_res = false;
                                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR,
                                                              err_msg);
                                break;
                            }
                        }

                        // Deletion runs only for files that were processed. When backup is in use,
                        // make_safe_delete on the recoverer is used instead of a direct delete.
                        // Every deletion is logged as a file-delete event.
                        for (int j = 0; j < f_to_ev.Count; j++)
                        {
                            if (flag_in_files_removed)
                            {
                                if (context.get_rule_use_file_backup())
                                    f_recvr.make_safe_delete(f_to_ev[j]);
                                else System.IO.File.Delete(f_to_ev[j]);

                                new REventFileDel(f_to_ev[j], context).log();
                            }
                        }
                        rule_res = true;
                    }
                }
                catch (SystemException exc) {
                    new RexBaseException(exc);
                    rule_res = false;
                   
                    f_recvr.set_input_rule_files_reason_text(exc.Message);
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, exc.Message);
                    send_notify_on_exception(notify_list, dbc, exc);
                }
                finally {
                    if (events_error_list.Count > 0)
                        send_notifyes_on_evt_erros(notify_list, dbc, events_error_list, is_test_flow);
                }
            } else if (flag_may_block_process) {
                rule_res = false;
                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
            }
            else rule_res = true;

            s_proc.end_op();
            
            return rule_res;
        }
    }

    /// <summary>
    /// Holds the definition of one operation argument (type, file and list flags, name, info), its
    /// configured text, and the list of runtime values that the text expands into. Runtime values
    /// are never serialized, and the copy constructor clears them.
    /// </summary>
    public class RCOpArgDescriptor {
        public RCOpArgType arg_type;
        public bool is_file_type;
        public bool is_list;
        public String arg_name;
        public String arg_info;

        protected String param_value;
        protected bool is_filled;
        
        //в хэшах певой записи xml запись литерала param_value не меняется, чтобы не менялась контрольная сумма xml.
        //раньше так как параметры могли фильтроваться и проходить через замену макросов, хэш менялся при каждой записи xml вне зависиимости
        //менялся ли параметр, что приводило к бесконечной перезаписи записей
        String _param_value_cached = "";

        /// <summary>
        /// Filled through rt_value_add_as_input and the rt_value_add_v2 variants, and read by
        /// index. replace_rt_val uses the index those add methods return.
        /// </summary>
        protected List<string> rt_values = new List<string>();

        public RCOpArgDescriptor() {
            param_value = "";
            is_filled = false;
        }

        /// <summary>
        /// Copies the definition, the configured value and the cached hash value. The runtime
        /// values are replaced with an empty list, so a copy never carries expanded results.
        /// </summary>
        public RCOpArgDescriptor(RCOpArgDescriptor _other) {
            this.arg_type = _other.arg_type;
            this.is_file_type = _other.is_file_type;
            this.is_list = _other.is_list;
            this.arg_name = _other.arg_name;
            this.arg_info = _other.arg_info;
            this.param_value = _other.param_value;
            this.is_filled = _other.is_filled;
            
            _param_value_cached = _other._param_value_cached;
            clear_rt_values();
        }

        /// <summary>
        /// Blank input returns at once, leaving the field defaults unchanged. The boolean elements
        /// count as true only for the exact text "True", which is what pack_to_xml writes. Only the
        /// first RCOpArgDescriptor element in the XML is read.
        /// </summary>
        public RCOpArgDescriptor(string xml_str) {
            if (xml_str.Trim() == "")
                return;

            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            System.IO.StringReader sr = new System.IO.StringReader(xml_str);
            doc.Load(sr);
            System.Xml.XmlNode rt_node = doc.GetElementsByTagName("RCOpArgDescriptor")[0];

            if (rt_node == null) return;

            System.Xml.XmlElement rt_node_xml = null;

            for (int i = 0; i < rt_node.ChildNodes.Count; i++) {
                rt_node_xml = (System.Xml.XmlElement)rt_node.ChildNodes[i];

                if (rt_node_xml.Name == "arg_name")
                    this.arg_name = rt_node_xml.InnerText.Trim();

                if (rt_node_xml.Name == "arg_info")
                    this.arg_info = xml_utils.xml_to_str(rt_node_xml.InnerText.Trim());

                if (rt_node_xml.Name == "param_value")
                    this.param_value = xml_utils.xml_to_str(rt_node_xml.InnerText.Trim());

                if (rt_node_xml.Name == "arg_type")
                    this.arg_type = (RCOpArgType)Int32.Parse(rt_node_xml.InnerText);

                if (rt_node_xml.Name == "is_file_type")
                    this.is_file_type = rt_node_xml.InnerText == "True" ? true : false;

                if (rt_node_xml.Name == "is_filled")
                    this.is_filled = rt_node_xml.InnerText == "True" ? true : false;

                if (rt_node_xml.Name == "is_list")
                    this.is_list = rt_node_xml.InnerText == "True" ? true : false;

            }
            clear_rt_values();
            // The cache is taken before the UNC conversion below. Hash mode therefore writes the
            // path as it was stored, even when the service rewrites it.
            _param_value_cached = param_value;
          
            if (arg_type == RCOpArgType.OP_ARG_TYPE_FILE)
            {
                if (TrGlobal.app_type == RCollProgType.RC_TYPE_SC_SERVICE)
                {
                    param_value = RCNetDrives.GetUNCPath2(param_value, true); //Convert path E:\ to \\<network_name>\E$\.
                }
            }
        }

        /// <summary>
        /// In hash_mode the cached value is written under the same param_value tag, so the XML of a
        /// descriptor whose stored text has not changed stays the same. arg_info and param_value
        /// are escaped with str_to_xml, but arg_name is written as it is.
        /// </summary>
        public String pack_to_xml(String field_n, bool hash_mode = false) {
            String res = "<RCOpArgDescriptor field_name=\"" + field_n + "\">\r\n";
            res += "<arg_info>" + xml_utils.str_to_xml(this.arg_info) + "</arg_info>\r\n";
            res += "<arg_name>" + this.arg_name + "</arg_name>\r\n";
            res += "<arg_type>" + ((int)this.arg_type).ToString() + "</arg_type>\r\n";
            res += "<is_file_type>" + this.is_file_type.ToString() + "</is_file_type\r\n>";
            res += "<is_filled>" + this.is_filled.ToString() + "</is_filled>\r\n";
            res += "<is_list>" + this.is_list.ToString() + "</is_list>\r\n";
            if (hash_mode) {
                //для хэшей - название узла  <param_value>
                //не заменяется на  <param_value_t>, так как при сохзранении ключей в БД первая запись не
                //заменяется(чтобы хэш не менялся), и поэтому мы используем param_value_cached.
                res += "<param_value>" + xml_utils.str_to_xml(this._param_value_cached) + "</param_value>\r\n";
            } else {
                res += "<param_value>" + xml_utils.str_to_xml(this.param_value) + "</param_value>\r\n";
            }

            res += "</RCOpArgDescriptor>\r\n";

            return res;
        }

        /// <summary>
        /// Setting a value marks the descriptor as filled. clear_param_value reverses both the
        /// value and the flag.
        /// </summary>
        public void fill_param_value(String st_val) {
            this.is_filled = true;
            this.param_value = st_val;
        }

        public void clear_param_value() {
            this.is_filled = false;
            this.param_value = "";
        }

        public void clear_rt_values() {
            rt_values = new List<string>();
        }

        public void rt_value_add_as_input(String rt_val) {
            rt_values.Add(rt_val);
        }

        /// <summary>
        /// Scans backslashes from the end of the string and records the last one. It stops at the
        /// deepest prefix that exists as a directory. If that prefix ends before the last
        /// backslash, some directory levels are missing, and they are created up to the last
        /// backslash with the characters &lt; &gt; * | removed. Example: for "C:\a\b\f.txt", where
        /// only C:\a exists, the last backslash is at index 6 and the existing prefix ends at index
        /// 4, so "C:\a\b\" is created. The same four characters are then removed from the returned
        /// value.
        /// </summary>
        public static String complete_dir(String rt_val)
        {
            int last_char_idx = -1;
            bool direct_exist = false;

            for (int i = rt_val.Length - 1; i >= 2; i--)
            {
                if (rt_val[i] == '\\')
                {
                    if (last_char_idx == -1) last_char_idx = i; //searching of min invalid path character in the end.

                    if (System.IO.Directory.Exists(rt_val.Substring(0, i)))
                    {
                        // If the deepest existing directory ends at the last backslash itself, the
                        // directory is already present and nothing is created.
                        if (i < last_char_idx) direct_exist = true;
                        else direct_exist = false;
                        break;
                    }
                }
            }

            int pos_for_cut = -1;
            if (direct_exist)
            {
                String dest_path = rt_val.Substring(0, last_char_idx + 1); //с слешем.
                while ((pos_for_cut = dest_path.IndexOfAny(new char[] { '<', '>', '*', '|' })) > -1) dest_path = dest_path.Remove(pos_for_cut, 1);

                System.IO.Directory.CreateDirectory(dest_path);
            }

            while ((pos_for_cut = rt_val.IndexOfAny(new char[] { '<', '>', '*', '|' })) > -1) rt_val = rt_val.Remove(pos_for_cut, 1);
            return rt_val;
        }

        /// <summary>
        /// Returns the index of the added value, for use with replace_rt_val. With create_dir set,
        /// the value is first passed through complete_dir, so the stored value has &lt; &gt; * |
        /// removed.
        /// </summary>
        public int rt_value_add_v2(String rt_val, bool create_dir) {
            if (!create_dir) {
                rt_values.Add(rt_val);
                return rt_values.Count - 1;
            }

            rt_val = complete_dir(rt_val);
            rt_values.Add(rt_val);

            return rt_values.Count - 1;
        }

        /// <summary>
        /// Same as rt_value_add_v2, except that the cleaned path is also written back to the
        /// caller's variable.
        /// </summary>
        public int rt_value_add_v2_ref(ref String rt_val, bool create_dir)
        {
            if (!create_dir)
            {
                rt_values.Add(rt_val);
                return rt_values.Count - 1;
            }

            rt_val = complete_dir(rt_val);
            rt_values.Add(rt_val);

            return rt_values.Count - 1;
        }

        public void replace_rt_val(String new_val, int _idx) {
            if (this.rt_values == null) return;
            if (_idx < 0 || _idx >= this.rt_values.Count) return;

            this.rt_values[_idx] = new_val;
        }

        /// <summary>
        /// Unlike get_rt_single_value, this throws when there is no first value or when that value
        /// is empty.
        /// </summary>
        public void get_rt0_value(out String _new_val) {
            _new_val = "";
            if (this.rt_values != null && this.rt_values.Count > 0) {
                _new_val = this.rt_values[0];
            }

            if (_new_val == "") {
                throw new SystemException("Результат для процедуры не был вычислен!");
            }
        }

        /// <summary>
        /// Copies the values into a new array, so changes the caller makes to the array do not
        /// affect rt_values.
        /// </summary>
        public void get_rt_values(out String[] new_values) {
            new_values = null;
            if (this.rt_values == null) return;
            new_values = new string[this.rt_values.Count];

            for (int i = 0; i < this.rt_values.Count; i++) new_values[i] = this.rt_values[i];
        }

        //returns single value from rt_values
        public void get_rt_single_value(out String new_value) {
            new_value = "";
            if (this.rt_values == null) return;

            if (this.rt_values.Count > 0) new_value = this.rt_values[0];
        }

        public int get_rt_values_count() {
            if (this.rt_values == null) return 0;
            else return this.rt_values.Count;
        }

        public bool is_have_otch_date() {
            return RCStrProcessor.st_contains_OTCH_DATE_MACROS(this.get_filled_text());
        }

        public String get_filled_text() {
            return this.param_value;
        }

        /// <summary>
        /// For signature or encryption contact arguments, returns the contact alias in brackets,
        /// otherwise the raw value. All three contact lookups run under the global data lock. A
        /// Werba contact takes priority over a Signa contact, and a Signa contact over a crypto
        /// contact. If the matching contact's configuration is not found, the raw value is
        /// returned.
        /// </summary>
        public String get_filled_info_text() {
            string res = this.param_value;
            lock (TrGlobal.f_data_global_locker) {
                if (this.param_value != "") {
                    if (this.arg_type == RCOpArgType.OP_ARG_TYPE_AB_SIGN || this.arg_type == RCOpArgType.OP_ARG_TYPE_AB_CRYPT) {
                        RCWerbaContact cont_w = TrGlobal.f_data_global.get_wcontact_by_strcode(this.param_value);
                        RCSignaContact cont_s = TrGlobal.f_data_global.get_scontact_by_strcode(this.param_value);
                        RCCryptoContact cont_c = TrGlobal.f_data_global.get_crypto_contact_by_strcode(this.param_value);

                        if (cont_w != null) {
                            RCWerbaConf wcfg = TrGlobal.f_data_global.get_wconf_by_id(cont_w.get_parent_conf_id());
                            if (wcfg != null) {
                                string t = cont_w.get_alias(wcfg.get_name(), this.arg_type == RCOpArgType.OP_ARG_TYPE_AB_CRYPT, this.arg_type == RCOpArgType.OP_ARG_TYPE_AB_SIGN);
                                res = "[" + t + "]";
                            }
                        }
                        else if (cont_s != null) {
                            RCSignaConf scfg = TrGlobal.f_data_global.get_sconf_by_id(cont_s.get_parent_conf_id());
                            if (scfg != null)
                            {
                                string t = cont_s.get_alias(scfg.get_name());
                                res = "[" + t + "]";
                            }
                        } else if (cont_c != null) {
                            RCCryptoConf scfg = TrGlobal.f_data_global.get_crypto_conf_by_id(cont_c.get_parent_conf_id());
                            if (scfg != null) {
                                string t = cont_c.get_alias(scfg.get_name(), false);
                                res = "[" + t + "]";
                            }
                        }
                    }
                }
            }
        
            return res;
        }

        public bool get_is_filled() {
            return this.is_filled;
        }
    }
}
