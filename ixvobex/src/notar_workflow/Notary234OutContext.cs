/*
 * Handles one pass of sending outgoing responses to notary requests through a file-exchange
 * adapter, then reports on the pass by mail. The constructor creates a timestamped session cache
 * folder, and get_new_es_cache_dir gives each response its own numbered subfolder inside it. In
 * that subfolder, process_es_out copies and signs a source file, while process_es_out_emul builds
 * an emulated reply; either one then places the envelope in the adapter's outgoing folder. Later,
 * scan_cba_sent_dir matches envelopes found in the adapter's sent folder to database rows and
 * stores their message ids. Successes and error texts collect in instance lists, which
 * send_notifyes_on_processed mails to the recipients that set_notifyes sorted.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ServiceProcess;

using System.IO;

using System.Xml;


using Npgsql;

using ixvobex;

namespace notar_workflow
{
    class Notary234OutContext
    {

        public const bool create_out_zip_ref_attachment = true;

        /// <summary>
        /// Loads every incoming row that is flagged as an emulation test and is not obsolete,
        /// ordered by file_id, and wraps each row as EsNot234SmevData.
        /// </summary>
        public static List<EsNot234SmevData> find_emul_requests(DateTime dt_margin_start, PsDb db_c)
        {

            List<EsNot234SmevData> ret_list = new List<EsNot234SmevData>();

            NpgsqlDataReader nsq_rdr = null;

            db_c.do_exec_query("SELECT * FROM s_notar234 WHERE is_emul_test AND is_absolete=false AND io_type = " + ((int)(EDocIOType.DOC_IN)).ToString()
                                    + " ORDER BY file_id", out nsq_rdr, true, true);

            while (nsq_rdr.Read())
            {
                ret_list.Add(new EsNot234SmevData(nsq_rdr));
            }
            nsq_rdr.Close();

            return ret_list;
        }

        /// <summary>
        /// Filled by set_notifyes. Error-type recipients get the exception, processing-error and
        /// warning mails, and info-type recipients get the sent-response reports.
        /// </summary>
        protected List<RCNotifyNotar234> notifyes_out = new List<RCNotifyNotar234>();
        protected List<RCNotifyNotar234> notifyes_out_errors = new List<RCNotifyNotar234>();

        /// <summary>
        /// succ_response_list gathers the responses built during this pass. succ_response_list_sent
        /// is replaced on each scan_cba_sent_dir call and then holds the responses whose adapter
        /// message id was just recorded.
        /// </summary>
        protected List<EsNot234SmevData> succ_response_list = new List<EsNot234SmevData>();
        protected List<EsNot234SmevData> succ_response_list_sent = new List<EsNot234SmevData>();

        /// <summary>
        /// Error texts from this instance, mailed as warnings by send_notifyes_on_processed.
        /// </summary>
        protected List<string> internal_errors = new List<string>();


        /// <summary>
        /// These are static, so every instance in the process shares them; they are passed together
        /// with internal_errors to base_utils.add_cache_str, and the timestamp is passed by ref.
        /// </summary>
        protected static SortedDictionary<string, DateTime> internal_errors_cache = new SortedDictionary<string, DateTime>();
        protected static DateTime internal_errors_cache_dt = DateTime.MinValue;


        protected string sess_guid = "";
        protected bool rename_files;

        protected string cache_out_dir = "";
        /// <summary>
        /// Number of the next subfolder for get_new_es_cache_dir; because it starts at 1, the first
        /// folder is 00001.
        /// </summary>
        protected int sub_dir_idx = 1;

        protected PsDb db_conn;

        protected RCSfr2207Config f_conf;
        protected RCWorkContext wc_context;

        /// <summary>
        /// Calls init_dirs, so constructing an instance creates folders on disk and clears older
        /// out_ folders under prog_dir\notar_234fz.
        /// </summary>
        public Notary234OutContext(PsDb db_c, string prog_dir, RCWorkContext _wc, bool _rename_files)
        {
            rename_files = _rename_files;

            wc_context = _wc;

            db_conn = db_c;

            init_dirs(prog_dir);
        }

        /// <summary>
        /// Keeps only RCNotifyNotar234 items and sorts them into two lists by sub type; other
        /// notifier types and other sub types are dropped. Each call appends, so a recipient passed
        /// in twice gets every mail twice.
        /// </summary>
        public void set_notifyes(List<RCNotify> not_list)
        {
            for (int i = 0; i < not_list.Count; i++)
            {
                RCNotifyNotar234 npss = not_list[i] as RCNotifyNotar234;
                if (npss != null)
                {
                    if (npss.not_sub_type == RCNotifyNotar234Type.NOTIFY_NOTAR_234_OUT_ERR)
                    {
                        notifyes_out_errors.Add(npss);
                    }
                    else if (npss.not_sub_type == RCNotifyNotar234Type.NOTIFY_NOTAR_234_OUT_INFO)
                    {
                        notifyes_out.Add(npss);
                    }
                }
            }
        }

        /// <summary>
        /// Selects outgoing rows from the last 14 days that have an envelope path but no adapter
        /// message id and no ssf_message, ordered so that rows checked the fewest times come first.
        /// For each row it looks for a file of the same name in sent_dir_path. Returns true when it
        /// recorded something or when internal_errors holds any text, including errors from earlier
        /// steps.
        /// </summary>
        public bool scan_cba_sent_dir(string sent_dir_path)
        {
            succ_response_list_sent = new List<EsNot234SmevData>();
            DateTime dt_min = DateTime.Now.AddDays(-14);

            try
            {
                if (!Directory.Exists(sent_dir_path))
                {
                    throw new Exception("Путь для папки сканирования отправленных - не доступен: " + sent_dir_path);
                }

                // All rows are read into three parallel lists first, so the reader is closed
                // before the per-row UPDATE and SELECT queries run.
                List<int> file_ids = new List<int>();
                List<string> cba_msg_full_f_paths = new List<string>();
                List<string> smev_client_ids = new List<string>();

                NpgsqlDataReader nsq_rdr = null;

                db_conn.do_exec_query("SELECT file_id, smev_client_id, cba_msg_full_f_path FROM s_notar234 WHERE io_type = " + 
                            ((int)(EDocIOType.DOC_OUT)).ToString() +
                            " AND smev_msg_id IS NULL AND NOT is_absolete" + 
                            " AND ssf_message IS NULL AND dt_create > " + sql_utils.DateTime_ToSqlDateStr(dt_min, true) +
                            " AND cba_msg_full_f_path IS NOT NULL ORDER BY dt_last_check_smev_msg_id_count ", 
                            out nsq_rdr, true, true);

                while (nsq_rdr.Read())
                {
                    file_ids.Add((int)nsq_rdr["file_id"]);
                    cba_msg_full_f_paths.Add(nsq_rdr["cba_msg_full_f_path"] as string);
                    smev_client_ids.Add(nsq_rdr["smev_client_id"] as string);
                }
                nsq_rdr.Close();

                DateTime dt_start = DateTime.Now;
                for (int i = 0; i < file_ids.Count; i++)
                {
                    // Only the file name of the stored envelope path is used; the file is looked
                    // for in sent_dir_path.
                    string sn_f_name = Path.GetFileName(cba_msg_full_f_paths[i]);
                    string sn_full_path = Path.Combine(sent_dir_path, sn_f_name);

                    string smev_mes_id = "";

                    string tmp_sm_cl_id = "";

                    if (File.Exists(sn_full_path))
                    {
                        get_cba_out_smev_paramters(sn_full_path, out tmp_sm_cl_id, out smev_mes_id);
                    }

                    // The message id is stored only when the client id read from the envelope
                    // equals the row's smev_client_id. Otherwise, including when the file is
                    // missing or unreadable, only the check counter goes up, which moves the row
                    // later in the next scan's ordering.
                    if (smev_mes_id != "" && smev_client_ids[i] == tmp_sm_cl_id)
                    {
                        db_conn.do_command_query_par("UPDATE s_notar234 SET smev_msg_id=:param01, dt_last_check_smev_msg_id_count=dt_last_check_smev_msg_id_count+1 WHERE file_id = " + file_ids[i].ToString(), 
                            new string[] { smev_mes_id }, true, true);

                        db_conn.do_exec_query("SELECT * FROM s_notar234 WHERE file_id =  " + file_ids[i].ToString(), out nsq_rdr, true, true);
                        if (nsq_rdr.Read())
                        {
                            succ_response_list_sent.Add(new EsNot234SmevData(nsq_rdr));
                        }
                        nsq_rdr.Close();
                    }
                    else
                    {
                        db_conn.do_command_query("UPDATE s_notar234 SET dt_last_check_smev_msg_id_count=dt_last_check_smev_msg_id_count+1 WHERE file_id = " + file_ids[i].ToString(), true, true);
                    }

                    // The loop has a 15-second time budget. Rows it does not reach keep their
                    // counter, so on the next scan they sort ahead of the rows just incremented.
                    if ((DateTime.Now - dt_start).TotalSeconds > 15)
                    {
                        break;
                    }
                }

                // Each recorded response is linked to its incoming request and a log event is
                // written for it.
                for (int i = 0; i < succ_response_list_sent.Count; i++)
                {
                    succ_response_list_sent[i].load_related_in_request(db_conn, false);
                    succ_response_list_sent[i].generate_log_event(wc_context, true);
                }

            }
            catch (Exception ex)
            {
                // Any failure, including a missing sent folder, is logged and its message added to
                // internal_errors. Rows updated before the failure keep their updates.
                new REvent(ex).log();

                base_utils.add_cache_str(internal_errors_cache, internal_errors, ex.Message, ref internal_errors_cache_dt);
            }

            return succ_response_list_sent.Count > 0 || internal_errors.Count > 0;
        }

        /// <summary>
        /// Loads the envelope XML and takes the trimmed text of the first MessageId child of the
        /// first smevMetadata element, in any namespace, and likewise the first clientId child of
        /// the first ResponseMetadata element. If a value is missing or loading fails, it resets
        /// both outputs to empty, logs the error, adds it to internal_errors and returns false
        /// instead of throwing.
        /// </summary>
        protected bool get_cba_out_smev_paramters(string cba_full_path, out string smev_client_id, out string smev_msg_id)
        {
            smev_client_id = "";
            smev_msg_id = "";

            try
            {
                XmlDocument xdoc = new XmlDocument();
                xdoc.Load(cba_full_path);

                XmlNodeList nl = xdoc.GetElementsByTagName("smevMetadata", "*");

                if (nl.Count > 0)
                {
                    foreach (XmlNode node in nl[0].ChildNodes)
                    {
                        if (node.NodeType == XmlNodeType.Element && node.LocalName == "MessageId")
                        {
                            smev_msg_id = node.InnerText.Trim();
                            break;
                        }
                    }
                }

                if (smev_msg_id == "")
                {
                    throw new Exception("Не можем найти smevMetadata.MessageId в файле конверта - " + cba_full_path);
                }

                nl = xdoc.GetElementsByTagName("ResponseMetadata", "*");

                if (nl.Count > 0)
                {
                    foreach (XmlNode node in nl[0].ChildNodes)
                    {
                        if (node.NodeType == XmlNodeType.Element && node.LocalName == "clientId")
                        {
                            smev_client_id = node.InnerText.Trim();
                            break;
                        }
                    }
                }

                if (smev_client_id == "")
                {
                    throw new Exception("Не можем найти ResponseMetadata.ClientId в файле конверта - " + cba_full_path);
                }
            }
            catch (Exception ex)
            {
                smev_client_id = "";
                smev_msg_id = "";

                new REvent(ex).log();

                base_utils.add_cache_str(internal_errors_cache, internal_errors, ex.Message, ref internal_errors_cache_dt);
                
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the SMTP settings from the database on every call and sends nothing while noter_on
        /// is off.
        /// </summary>
        public void send_notify_on_base_exception(Exception exc)
        {

            RCSmtpNoterConfig snnc = (new RCLocalDbConfig(db_conn)).get_current_smtp_noter_config();

            // технический перерыв для конфига
            if (!snnc.noter_on)
            {
                return;
            }

            for (int i = 0; i < notifyes_out_errors.Count; i++)
            {
                notifyes_out_errors[i].send_on_out_exception_error(snnc, exc);
            }
        }

        public void send_notifyes_on_proc_errors(List<REventRuleFileError> errors_list)
        {

            RCSmtpNoterConfig snnc = (new RCLocalDbConfig(db_conn)).get_current_smtp_noter_config();

            // технический перерыв для конфига
            if (!snnc.noter_on)
            {
                return;
            }

            for (int i = 0; i < notifyes_out_errors.Count; i++)
            {
                notifyes_out_errors[i].send_on_out_response_errors(snnc, errors_list);
            }
        }

        /// <summary>
        /// First mails the internal_errors texts to error recipients. Then each info recipient gets
        /// two reports: the responses built in this pass (true) and the responses confirmed by the
        /// sent-folder scan (false).
        /// </summary>
        public void send_notifyes_on_processed()
        {
            RCSmtpNoterConfig snnc = (new RCLocalDbConfig(db_conn)).get_current_smtp_noter_config();

            // технический перерыв для конфига
            if (!snnc.noter_on)
            {
                return;
            }

            for (int i = 0; i < notifyes_out_errors.Count; i++)
            {
                notifyes_out_errors[i].send_on_out_warnings(snnc, internal_errors);
            }

            for (int i = 0; i < notifyes_out.Count; i++)
            {
                notifyes_out[i].send_on_out_response_sent(snnc, succ_response_list, true);

                notifyes_out[i].send_on_out_response_sent(snnc, succ_response_list_sent, false);
            }
        }

        /// <summary>
        /// Builds an emulated reply to a stored request in a new cache subfolder, writes its
        /// envelope, copies it to the adapter folder and only then calls set_emul_request_absolete.
        /// On any failure it logs a warning, adds the text to internal_errors and returns false,
        /// with out_responce left null.
        /// </summary>
        public bool process_es_out_emul(EsNot234SmevData source_req, string id_sys, string cba_msg_out_dir, out EsNot234SmevData out_responce)
        {
            out_responce = null;

            string err_txt1 = "";

            string es_cache_dir = get_new_es_cache_dir();
            

            try
            {
                EsNot234SmevData emul_resp = EsNot234SmevData.create_emul_response_by_req(source_req, es_cache_dir);

                emul_resp.create_out_cache_cba_file(es_cache_dir, true, id_sys, "");

                emul_resp.copy_cba_file_to_adapter_dir(cba_msg_out_dir);

                emul_resp.set_emul_request_absolete(db_conn);

                succ_response_list.Add(emul_resp);

                out_responce = emul_resp;

                return true;
            }
            catch (Exception ex)
            {
                err_txt1 = "Ошибка на этапе подготовки сообщения-эмуляционного ответа: " + ex.Message;

                new REventContext(wc_context, ELogLevel.UA_LOG_WARN, "Ошибка на этапе подготовки сообщения-эмуляционного ответа...", err_txt1).log();

                base_utils.add_cache_str(internal_errors_cache, internal_errors, err_txt1, ref internal_errors_cache_dt);

                return false;
            }
        }

        /// <summary>
        /// Turns one response file into an adapter envelope. Without cp_from, a signature must
        /// already exist beside the source as &lt;name&gt;.sig, and its path is returned in
        /// added_input_att_f_path; with cp_from, the copy in the cache subfolder is signed here.
        /// Errors come back through err_txt1 with a false result rather than as exceptions, and
        /// unlike process_es_out_emul this method does not add them to internal_errors.
        /// </summary>
        public bool process_es_out(string source_f_path, RCCryptoContact cp_from, bool use_cp_instead, 
            out string added_input_att_f_path,
            string id_sys, 
            string att_dir_f_path, string att_loc_pref,
            string cba_msg_out_dir, out EsNot234SmevData out_responce, out string err_txt1)
        {
            added_input_att_f_path = "";
            out_responce = null;
            err_txt1 = "";

            bool sig_with_cp = false;

            string sig_f_path = "";

            if (cp_from == null)
            {
                sig_f_path = source_f_path + ".sig";

                // This check runs before any cache folder is created, so a missing signature does
                // not use up a subfolder number.
                if (!File.Exists(sig_f_path))
                {
                    err_txt1 = "Не можем найти файл подписи в исходной папке - " + Path.GetFileName(sig_f_path);
                    return false;
                }

                added_input_att_f_path = sig_f_path;
            }

            string es_cache_dir = get_new_es_cache_dir();

            try
            {
                string tmp_es_f_path = Path.Combine(es_cache_dir, Path.GetFileName(source_f_path));
                string tmp_es_f_sig_path = Path.Combine(es_cache_dir, Path.GetFileName(source_f_path) + ".sig");

                File.Copy(source_f_path, tmp_es_f_path);

                // sig_f_path is non-empty exactly when cp_from is null, so one of the two branches
                // always runs.
                if (sig_f_path != "")
                {
                    File.Copy(sig_f_path, tmp_es_f_sig_path);
                }
                else if (cp_from != null)
                {
                    // sig_with_cp is true only while signing runs, so the catch labels only
                    // exceptions from signing as signature errors.
                    sig_with_cp = true;

                    if (use_cp_instead)
                    {
                        RCCryptoContext.SignFile_crypt_cp(tmp_es_f_path, tmp_es_f_sig_path, true, cp_from, false, es_cache_dir);
                    }
                    else
                    {
                        RCCryptoContext.SignFile(tmp_es_f_path, cp_from, true, ref tmp_es_f_sig_path, cp_from.get_sign_mode());
                    }

                    sig_with_cp = false;
                }

                EsNot234SmevData smev_resp_1 = new EsNot234SmevData(tmp_es_f_path, tmp_es_f_sig_path);

                // A non-empty get_proc_error_st counts as a rejection, and its text is returned as
                // err_txt1.
                if (smev_resp_1.get_proc_error_st != "")
                {
                    err_txt1 = smev_resp_1.get_proc_error_st;
                    return false;
                }

                if (!smev_resp_1.load_related_in_request(db_conn, true))
                {
                    err_txt1 = "Не найдены данные исходного запроса Нотариата по параметру RequestId!";
                    return false;
                }

                // The file is renamed before attachments are copied and before the envelope is
                // written, and create_out_cache_cba_file receives the inverse of rename_files as
                // its second argument.
                if (rename_files)
                {
                    smev_resp_1.rename_file_unique();
                }

                smev_resp_1.copy_att_response_files_to_cba_data_storage(att_dir_f_path, true);

                smev_resp_1.create_out_cache_cba_file(es_cache_dir, !rename_files, id_sys, att_loc_pref);

                smev_resp_1.copy_cba_file_to_adapter_dir(cba_msg_out_dir);

                succ_response_list.Add(smev_resp_1);

                out_responce = smev_resp_1;

                return true;
            }
            catch (Exception ex)
            {
                if (sig_with_cp)
                {
                    err_txt1 = "Ошибка на этапе подписи файла ответа: " + ex.Message;
                }
                else
                {
                    err_txt1 = "Ошибка на этапе подготовки сообшения: " + ex.Message;
                }

                return false;
            }
        }

        /// <summary>
        /// Creates prog_dir\notar_234fz if needed, then a session folder named out_ plus a
        /// timestamp and a GUID inside it. Only after that does it pass the base folder to
        /// clear_subfolder_older with the "out_" prefix and the argument 20.
        /// </summary>
        protected void init_dirs(string prog_dir)
        {
            sess_guid = base_utils.create_file_guid();

            string cur_f_base_dir = prog_dir + "\\notar_234fz";

            if (!Directory.Exists(cur_f_base_dir))
            {
                Directory.CreateDirectory(cur_f_base_dir);
            }

            cache_out_dir = cur_f_base_dir + "\\out_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_") + base_utils.create_file_guid();
            Directory.CreateDirectory(cache_out_dir);

            clear_tmp_files(cur_f_base_dir);
        }

        /// <summary>
        /// Each call returns the next zero-padded subfolder; for example, the third call gives
        /// cache_out_dir\00003.
        /// </summary>
        protected string get_new_es_cache_dir()
        {
            string es_cache_dir = cache_out_dir + "\\" + sub_dir_idx.ToString("D5");

            Directory.CreateDirectory(es_cache_dir);

            sub_dir_idx++;

            return es_cache_dir;
        }

        /// <summary>
        /// Cleanup failures are only reported as warnings and never thrown, so old folders cannot
        /// make construction fail.
        /// </summary>
        protected void clear_tmp_files(string base_dir)
        {
            try
            {
                string err_txt = "";
                file_utils.clear_subfolder_older(base_dir + "\\", 20, "out_", out err_txt);

                if (err_txt != "")
                {
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки папки кэша для нотариата 234ФЗ", err_txt);
                }
            }
            catch (Exception ex)
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка:" + ex.Message, "").log();
            }
        }
    }
}
