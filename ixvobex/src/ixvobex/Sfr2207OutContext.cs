/*
 * Turns outgoing 2207 response files into envelopes and later matches sent envelopes back to their
 * database rows. The constructor loads the config and makes this session's cache folders. Each
 * process_es_out call copies one response into its own numbered subfolder, builds and uploads its
 * envelope, and adds it to succ_response_list. scan_cba_sent_dir fills succ_response_list_sent
 * from rows that gain a message id. Both also add to internal_errors, which
 * send_notifyes_on_processed reports through the notifiers given to set_notifyes, so those calls
 * should come first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Npgsql;
using System.Xml;
using System.IO;

namespace ixvobex
{
    class Sfr2207OutContext
    {
        /// <summary>
        /// Static, so it is shared by every instance in the process and outlives each context;
        /// base_utils.add_cache_str gets it with the instance's internal_errors and the timestamp
        /// by ref.
        /// </summary>
        protected static SortedDictionary<string, DateTime> internal_errors_cache = new SortedDictionary<string, DateTime>();
        protected static DateTime internal_errors_cache_dt = DateTime.MinValue;

        protected PsDb db_conn;
        protected RCSfr2207Config f_conf;
        protected RCWorkContext wc_context;

        /// <summary>
        /// Filled only by set_notifyes: these get success reports, and notifyes_out_errors get
        /// exceptions, processing errors and warnings.
        /// </summary>
        protected List<RCNotifySfr2207> notifyes_out = new List<RCNotifySfr2207>();
        protected List<RCNotifySfr2207> notifyes_out_errors = new List<RCNotifySfr2207>();

        /// <summary>
        /// Only responses that got all the way through process_es_out, uploads included.
        /// </summary>
        protected List<Es2207pSmevData> succ_response_list = new List<Es2207pSmevData>();
        /// <summary>
        /// Replaced on every scan_cba_sent_dir call, so it holds only the latest scan's matches.
        /// </summary>
        protected List<Es2207pSmevData> succ_response_list_sent = new List<Es2207pSmevData>();
        /// <summary>
        /// Error texts caught in the scan and envelope parsing; send_notifyes_on_processed sends
        /// them as warnings.
        /// </summary>
        protected List<string> internal_errors = new List<string>();

        protected string sess_guid = "";
        protected string base_dir = "";
        protected string cache_in_dir = "";
        protected string cache_out_dir = "";
        /// <summary>
        /// Numbers the per-response cache subfolders; it starts at 1, so the first is "00001".
        /// </summary>
        protected int sub_dir_idx = 1;

        public Sfr2207OutContext(PsDb db_c, string prog_dir, RCWorkContext _wc)
        {
            wc_context = _wc;
            db_conn = db_c;

            // The config is read once, so later changes are not seen by this instance.
            f_conf = new RCLocalDbConfig(db_conn).get_current_sfr2207_config();

            init_dirs(prog_dir);
        }

        /// <summary>
        /// Appends without clearing, so a second call adds duplicates; items that are not
        /// RCNotifySfr2207, or have any other subtype, are skipped.
        /// </summary>
        public void set_notifyes(List<RCNotify> not_list)
        {
            for (int i = 0; i < not_list.Count; i++)
            {
                RCNotifySfr2207 not = not_list[i] as RCNotifySfr2207;
                if (not != null)
                {
                    if (not.not_sub_type == RCNotifySfr2207Type.NOTIFY_SFR_2207_OUT_ERR)
                    {
                        notifyes_out_errors.Add(not);
                    }
                    else if (not.not_sub_type == RCNotifySfr2207Type.NOTIFY_SFR_2207_OUT_INFO)
                    {
                        notifyes_out.Add(not);
                    }
                }
            }
        }

        /// <summary>
        /// Checks outgoing rows that still lack a SMEV message id against envelopes in the sent
        /// folder. A message id is stored only when the envelope's clientId equals the row's.
        /// Returns true when something was matched or errors are recorded.
        /// </summary>
        public bool scan_cba_sent_dir(string sent_dir_path)
        {
            succ_response_list_sent = new List<Es2207pSmevData>();

            // Only rows created in the last 14 days are read.
            DateTime dt_step = DateTime.Now.AddDays(-14);

            try
            {
                if (!Directory.Exists(sent_dir_path))
                {
                    throw new Exception("Путь для папки сканирования отправленных - не доступен: " + sent_dir_path);
                }

                List<int> xids = new List<int>();
                List<string> xso_msg_f_paths = new List<string>();
                List<string> xclient_codes = new List<string>();
                List<DateTime> xdts_out = new List<DateTime>();

                NpgsqlDataReader set = null;
                // Ascending check count puts rows checked least often first, so the 15-second cap
                // below does not always cut off the same rows.
                db_conn.do_exec_query("SELECT file_id, smev_client_id, cba_msg_full_f_path, smev_msg_dt_out FROM s_sfr_2207 " +
                    "WHERE io_type = " + (int)EDocIOType.DOC_OUT + " AND smev_msg_id IS NULL AND NOT is_absolete AND ssf_message IS NULL " +
                    "AND dt_create > " + sql_utils.DateTime_ToSqlDateStr(dt_step, true) + " " + 
                    "ORDER BY dt_last_check_smev_msg_id_count ", out set, true, true);
                // All rows are read into lists and the reader is closed before the loop, because
                // the loop runs more commands and reuses set.
                while (set.Read())
                {
                    xids.Add((int)set["file_id"]);
                    xso_msg_f_paths.Add(set["cba_msg_full_f_path"] as string);
                    xclient_codes.Add(set["smev_client_id"] as string);
                    // A NULL out date is kept as DateTime.MinValue, which marks that the out date
                    // still has to be set.
                    if (set["smev_msg_dt_out"] != DBNull.Value)
                    {
                        xdts_out.Add((DateTime)set["smev_msg_dt_out"]);
                    }
                    else
                    {
                        xdts_out.Add(DateTime.MinValue);
                    }
                }
                set.Close();

                DateTime dt_step2 = DateTime.Now;
                for (int i = 0; i < xids.Count; i++)
                {
                    // Only the stored file name is used: a stored path ending in a.xml is looked
                    // up as sent_dir_path\a.xml.
                    string so_msg_f_name = Path.GetFileName(xso_msg_f_paths[i]);
                    string so_msg_f_path = Path.Combine(sent_dir_path, so_msg_f_name);

                    string p_smev_msg_id = "";
                    string p_smev_client_id = "";

                    if (File.Exists(so_msg_f_path))
                    {
                        // The return value is ignored; parse errors are already recorded, and the
                        // values stay "" unless parsing filled them.
                        get_cba_out_smev_paramters(so_msg_f_path, out p_smev_client_id, out p_smev_msg_id);
                    }

                    // A missing file, empty id or different client only counts as one more check.
                    if (p_smev_msg_id != "" && xclient_codes[i] == p_smev_client_id)
                    {
                        db_conn.do_command_query_par("UPDATE s_sfr_2207 SET smev_msg_id=:param01, dt_last_check_smev_msg_id_count=dt_last_check_smev_msg_id_count+1, " +
                            "dt_last_check_smev_msg_id=" + sql_utils.DateTime_ToSqlDateTimeStr(DateTime.Now, true) + " WHERE file_id = " + xids[i].ToString(),
                            new string[] { p_smev_msg_id }, true, true);
                        // The out date is written only once, on the first match.
                        if (xdts_out[i] == DateTime.MinValue)
                        {
                            db_conn.do_command_query("UPDATE s_sfr_2207 SET smev_msg_dt_out=" + sql_utils.DateTime_ToSqlDateTimeStr(DateTime.Now, true) +
                                " WHERE file_id = " + xids[i].ToString(), true, true);
                        }
                        // The row is read again after the updates so the new data object holds the
                        // stored message id.
                        db_conn.do_exec_query("SELECT * FROM s_sfr_2207 WHERE file_id =  " + xids[i].ToString(), out set, true, true);
                        if (set.Read())
                        {
                            succ_response_list_sent.Add(new Es2207pSmevData(set));
                        }
                        set.Close();
                    }
                    else
                    {
                        db_conn.do_command_query("UPDATE s_sfr_2207 SET dt_last_check_smev_msg_id_count=dt_last_check_smev_msg_id_count+1, " +
                            "dt_last_check_smev_msg_id=" + sql_utils.DateTime_ToSqlDateTimeStr(DateTime.Now, true) + " WHERE file_id = " + xids[i].ToString(),
                            true, true);
                    }

                    // The time is measured from the loop start; rows not reached wait for the next
                    // scan.
                    if ((DateTime.Now - dt_step2).TotalSeconds > 15)
                    {
                        break;
                    }
                }

                // Runs after the time cap, once per matched row; an exception earlier skips it for
                // all of them.
                for (int i = 0; i < succ_response_list_sent.Count; i++)
                {
                    succ_response_list_sent[i].load_related_in_request(db_conn);
                    succ_response_list_sent[i].generate_log_event_sent(wc_context, EDocIOType.DOC_OUT);
                }
            }
            catch (Exception e)
            {
                // Any exception, such as a missing folder, is logged and added to internal_errors
                // instead of being thrown.
                new REvent(e).log();
                base_utils.add_cache_str(internal_errors_cache,
                        internal_errors, e.Message, ref internal_errors_cache_dt);
            }

            // internal_errors is not cleared here, so errors from earlier calls can also make this
            // true.
            return (succ_response_list_sent.Count > 0 || internal_errors.Count > 0);
        }

        /// <summary>
        /// Reads the first MessageId child of the first smevMetadata element, then the first
        /// clientId child of the first ResponseMetadata element. Either one missing throws, is
        /// caught here, and returns false. The message id may already be set when the client id is
        /// missing.
        /// </summary>
        protected bool get_cba_out_smev_paramters(string cba_full_path,
            out string smev_client_id, out string smev_msg_id)
        {
            smev_client_id = "";
            smev_msg_id = "";
            try
            {
                XmlDocument xdoc = new XmlDocument();
                // With no resolver, no external DTDs or entities are fetched while loading.
                xdoc.XmlResolver = null;
                xdoc.Load(cba_full_path);

                // The "*" namespace matches elements by local name in any namespace.
                XmlNodeList cba_doc_node_list = xdoc.GetElementsByTagName("smevMetadata", "*");
                if (cba_doc_node_list.Count > 0)
                {
                    XmlNodeList child_list = cba_doc_node_list[0].ChildNodes;
                    foreach (XmlNode nd1 in child_list)
                    {
                        if (nd1.NodeType == XmlNodeType.Element && nd1.LocalName == "MessageId")
                        {
                            smev_msg_id = nd1.InnerText.Trim();
                            break;
                        }
                    }
                }
                if (smev_msg_id == "")
                {
                    throw new Exception("Не можем найти smevMetadata.MessageId в файле конверта - " + cba_full_path);
                }

                cba_doc_node_list = xdoc.GetElementsByTagName("ResponseMetadata", "*");
                if (cba_doc_node_list.Count > 0)
                {
                    XmlNodeList child_list = cba_doc_node_list[0].ChildNodes;
                    foreach (XmlNode nd1 in child_list)
                    {
                        if (nd1.NodeType == XmlNodeType.Element && nd1.LocalName == "clientId")
                        {
                            smev_client_id = nd1.InnerText.Trim();
                            break;
                        }
                    }
                }
                if (smev_client_id == "")
                {
                    throw new Exception("Не можем найти ResponseMetadata.ClientId в файле конверта - " + cba_full_path);
                }
            }
            catch (Exception e)
            {
                new REvent(e).log();
                base_utils.add_cache_str(internal_errors_cache,
                        internal_errors, e.Message, ref internal_errors_cache_dt);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The SMTP config is read on each call; when the noter is off, nothing is sent.
        /// </summary>
        public void send_notify_on_base_exception(Exception exc)
        {
            RCSmtpNoterConfig noter_conf = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();
            if (!noter_conf.noter_on)
            {
                return;
            }

            for (int i = 0; i < notifyes_out_errors.Count; i++)
            {
                notifyes_out_errors[i].send_on_out_exception_error(noter_conf, exc);
            }
        }

        public void send_notifyes_on_proc_errors(List<REventRuleFileError> errors_list)
        {
            RCSmtpNoterConfig noter_conf = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();
            if (!noter_conf.noter_on)
            {
                return;
            }

            for (int i = 0; i < notifyes_out_errors.Count; i++)
            {
                notifyes_out_errors[i].send_on_out_response_errors(noter_conf, errors_list);
            }
        }

        /// <summary>
        /// Sends internal_errors to error subscribers. Each info subscriber can get two reports:
        /// the processed list with true and the sent list with false.
        /// </summary>
        public void send_notifyes_on_processed()
        {
            RCSmtpNoterConfig noter_conf = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();
            if (!noter_conf.noter_on)
            {
                return;
            }

            for (int i = 0; i < notifyes_out_errors.Count; i++)
            {
                notifyes_out_errors[i].send_on_out_warnings(noter_conf, internal_errors);
            }

            for (int i = 0; i < notifyes_out.Count; i++)
            {
                if (notifyes_out[i].send_on_msg_out_state)
                {
                    notifyes_out[i].send_on_out_response_sent(noter_conf, succ_response_list, true);
                }
                if (notifyes_out[i].send_on_msg_sent_state)
                {
                    notifyes_out[i].send_on_out_response_sent(noter_conf, succ_response_list_sent, false);
                }
            }
        }

        /// <summary>
        /// Reads the file as code page 1251. If the first line is an XML declaration with an
        /// encoding attribute, it is replaced by a UTF-8 declaration and the lines are written back
        /// as UTF-8, so the declaration matches the bytes. Files of one line are left as they are.
        /// </summary>
        protected void exchange_response_encoding_to_1251(string dest_es_native_cache_path)
        {
            string[] lines = File.ReadAllLines(dest_es_native_cache_path, Encoding.GetEncoding(1251));
            if (lines.Length > 1)
            {
                string first_str = lines[0];
                if (first_str.IndexOf("<?xml version=") >= 0 &&
                    first_str.IndexOf("encoding=\"") > 1)
                {
                    first_str = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
                    lines[0] = first_str;
                    // The original is kept beside the new file with ".old" added.
                    File.Move(dest_es_native_cache_path, dest_es_native_cache_path + ".old");
                    File.WriteAllLines(dest_es_native_cache_path, lines, Encoding.UTF8);
                }
            }
        }

        /// <summary>
        /// Returns false with err_txt1 at the first failing step, and true after the upload.
        /// added_input_att_f_path names the external attachment used, if any. Ack responses are
        /// returned at once, without a database check or envelope, and are not added to
        /// succ_response_list.
        /// </summary>
        public bool process_es_out(string source_f_path,
            out string added_input_att_f_path,
            string id_sys, string att_dir_f_path, string att_loc_pref,
            string cba_msg_out_dir,
            out Es2207pSmevData out_responce,
            out string err_txt1)
        {
            added_input_att_f_path = "";
            out_responce = null;
            err_txt1 = "";

            // A new numbered subfolder is made for each call, even if the call fails.
            string es_sess_cache = get_new_es_cache_dir();

            try
            {
                string dest_es_native_cache_path = Path.Combine(es_sess_cache, Path.GetFileName(source_f_path));

                string input_att_f_path = "";
                File.Copy(source_f_path, dest_es_native_cache_path);
                // The re-encoding needs both flags.
                if (f_conf.assume_response_encoding_as_1251 && f_conf.enable_sov_sys_integration)
                {
                    exchange_response_encoding_to_1251(dest_es_native_cache_path);
                }

                Es2207pSmevData a24pd = new Es2207pSmevData(dest_es_native_cache_path);
                if (a24pd.get_es_parse_error != "")
                {
                    err_txt1 = "Ошибка разбора файла ответа: " + a24pd.get_es_parse_error;
                    return false;
                }

                if (a24pd.is_cft_ack_request_response)
                {
                    out_responce = a24pd;
                    return true;
                }

                if (a24pd.has_attachment() && !a24pd.has_internal_attachment())
                {
                    // An external attachment must sit next to the source file under the
                    // attachment's short name.
                    input_att_f_path = Path.Combine(Path.GetDirectoryName(source_f_path), a24pd.get_att_short_f_name);
                    if (!File.Exists(input_att_f_path))
                    {
                        err_txt1 = "Не можем найти файл вложения - " + input_att_f_path;
                        return false;
                    }

                    added_input_att_f_path = input_att_f_path;
                }

                // check_response_on_db fills err_txt1 itself when it fails.
                if (!a24pd.check_response_on_db(db_conn, out err_txt1))
                {
                    return false;
                }

                a24pd.load_related_in_request(db_conn);

                string att_f_cache_path = "";
                // With no attachment att_f_cache_path stays "", and that empty path is given to
                // set_abs_cache_f_path_and_att_cache_f_path.
                if (input_att_f_path != "" || a24pd.has_internal_attachment())
                {
                    att_f_cache_path = Path.Combine(es_sess_cache, a24pd.get_att_short_f_name);
                    if (a24pd.has_internal_attachment())
                    {
                        a24pd.extract_internal_attachment_to(att_f_cache_path);
                    }
                    else
                    {
                        File.Copy(input_att_f_path, att_f_cache_path);
                    }

                }

                // An attachment always has a cache path here, because a missing external file has
                // already returned false.
                if (a24pd.has_attachment() && f_conf.generate_response_att_uniq_names)
                {
                    // The format gives "operations_" plus a 20-digit stamp down to millionths of a
                    // second. The 100 ms sleep makes the next call in this thread get a different
                    // stamp.
                    string att_uniq_name = "operations_" + DateTime.Now.ToString("yyyyMMddHHmmssffffff") + ".zip";
                    System.Threading.Thread.Sleep(100);
                    string new_att_f_cache_path = Path.Combine(es_sess_cache, att_uniq_name);
                    File.Move(att_f_cache_path, new_att_f_cache_path);
                    att_f_cache_path = new_att_f_cache_path;
                    a24pd.change_att_f_name(att_uniq_name);
                }

                a24pd.set_abs_cache_f_path_and_att_cache_f_path(dest_es_native_cache_path, att_f_cache_path);

                string err_txt2 = "";
                if (!a24pd.create_envelope_out_data(id_sys,
                    att_loc_pref, att_dir_f_path, out err_txt2))
                {
                    err_txt1 = "Ошибка формирования исходящего конверта: " + err_txt2;
                    return false;
                }

                string err_txt3 = "";
                if (!a24pd.upload_to_adapter_dirs(cba_msg_out_dir, out err_txt3))
                {
                    err_txt1 = "Ошибка выгрузки данных сообщения в папки адаптера Минкомсвязи: " + err_txt3;
                    return false;
                }

                succ_response_list.Add(a24pd);
                out_responce = a24pd;

                return true;
            }
            catch (System.Exception e)
            {
                err_txt1 = "Ошибка копирования исходных файлов в кэш -" + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Makes prog_dir\sfr2207 if needed, then new in_ and out_ folders named by time and GUID,
        /// then runs the cleanup.
        /// </summary>
        protected void init_dirs(string prog_dir)
        {
            sess_guid = base_utils.create_file_guid();
            base_dir = prog_dir + "\\sfr2207";
            if (!Directory.Exists(base_dir))
            {
                Directory.CreateDirectory(base_dir);
            }
            cache_in_dir = base_dir + "\\in_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_") + base_utils.create_file_guid();
            Directory.CreateDirectory(cache_in_dir);
            cache_out_dir = base_dir + "\\out_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_") + base_utils.create_file_guid();
            Directory.CreateDirectory(cache_out_dir);
            clear_tmp_files();
        }

        /// <summary>
        /// D5 pads to five digits; from 100000 on the names simply get longer.
        /// </summary>
        protected string get_new_es_cache_dir()
        {
            string dir_path = cache_out_dir + "\\" + sub_dir_idx.ToString("D5");
            Directory.CreateDirectory(dir_path);
            sub_dir_idx++;
            return dir_path;
        }

        /// <summary>
        /// Cleanup errors are only logged as warnings and never stop construction.
        /// </summary>
        protected void clear_tmp_files()
        {
            try
            {
                string err_files = "";
                // 20 is passed as the age limit for folders whose names start with "in_"; the
                // "out_" folders get the same call below.
                file_utils.clear_subfolder_older(base_dir + "\\", 20, "in_", out err_files);

                if (err_files != "")
                {
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки папки кэша для 2207-п", err_files).log();
                }

                file_utils.clear_subfolder_older(base_dir + "\\", 20, "out_", out err_files);

                if (err_files != "")
                {
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки папки кэша для 2207-п", err_files).log();
                }

            }
            catch (Exception e)
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка:" + e.Message, "").log();
            }
        }
    }
}
