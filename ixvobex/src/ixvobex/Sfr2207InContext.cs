/*
 * Scans an incoming SMEV envelope folder for operation-information requests and rejection
 * envelopes, registers new requests and marks rejected outgoing responses in the database, then
 * reports the outcome. The constructor sorts notification subscribers and prepares per-session
 * cache folders. process_es_in_dir classifies each XML file through try_parse_in_cba_file, stores
 * new requests in the cache folder and in new_requests, and matches rejections against s_sfr_2207
 * through check_rejects_file_list_on_db. Callers then drain new_requests with
 * get_next_processed_es and call send_notifyes to log and mail the collected errors, rejections
 * and new requests. Context-level warnings pass through a static cache that all instances share.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using Npgsql;

namespace ixvobex
{
    class Sfr2207InContext
    {
        /// <summary>
        /// Connection used for duplicate checks, reject lookups and updates, and for reading the
        /// current configurations.
        /// </summary>
        protected PsDb db_conn;
        protected RCWorkContext wc_context;
        protected RCSfr2207Config f_conf;

        // парсинг конверта - консолидированное сообщение об операциях (es_mvv_fr_oper_info)
        protected bool try_parse_in_cba_file( string full_cba_path, out Es2207InSmevRequest new_req, 
                                              out cb_workflow.Cb440InSmevFileEnumerator.CbaRejectResponse new_resp, out bool was_local_error)
        {
            // Returns true with new_req set for a valid request, true with new_resp set for a
            // rejection, and false otherwise. was_local_error becomes true only when loading or
            // parsing threw, and that tells the caller not to record the file as seen.
            new_req = null;
            new_resp = null;
            was_local_error = false;

            // Files already recorded in the global envelope dictionary are skipped without being
            // opened again.
            if (TrGlobal.cba_envelope_dictionary.sfr2207_in_cba_files_exists(full_cba_path))
                return false;

            string cba_file_name = Path.GetFileName(full_cba_path);

            bool found_number = false;
            bool found_date = false;

            string reply_to_client_id = "";
            string msg_msg_id = "";
            string msg_client_id = "";

            string gen_date = "";
            string gen_date_st = "";

            new REventTraceDisk("Sfr2207InContext - разбор файла " + full_cba_path, true).log();

            // новый запрос или отклонение запроса - проверяем ?
            try
            {
                System.Xml.XmlDocument doc_tx = new System.Xml.XmlDocument();

                doc_tx.Load(full_cba_path);

                DateTime send_date_time = DateTime.MinValue;

                // найдем шапку (и получим reply_to_client_id)
                // эта секция должна быть везде - и в рекве и в респонсе
                XmlNodeList nnl = doc_tx.GetElementsByTagName("replyToClientId", "*");
                // Only the first replyToClientId is used. It becomes the key that links a
                // rejection to an earlier outgoing response.
                if (nnl.Count > 0)
                    reply_to_client_id = nnl[0].InnerText.Trim();

                nnl = doc_tx.GetElementsByTagName("smevMetadata", "*");
                if (nnl.Count > 0)
                {
                    // Only the direct element children of the first smevMetadata are inspected.
                    // MessageId and SendingDate are matched by local name, so any namespace prefix
                    // is accepted.
                    foreach (XmlNode nn_s in nnl[0].ChildNodes)
                    {
                        if (nn_s.NodeType == XmlNodeType.Element)
                        {
                            if(nn_s.LocalName == "MessageId")
                                msg_msg_id = nn_s.InnerText.Trim();

                            if (nn_s.LocalName == "SendingDate")
                            {
                                string sdt = nn_s.InnerText.Trim();
                                // Only the first ten characters, the date part, are parsed. A
                                // value of ten characters or fewer is not checked for age, but it
                                // is still kept as gen_date.
                                if (sdt.Length > 10)
                                {
                                    send_date_time = xml_utils.read_date_time_type3(sdt.Substring(0, 10));
                                    // A message sent more than 60 days ago returns false without
                                    // an error. The caller then still records it as seen, so it is
                                    // not parsed again; a SendingDate 61 days before now is
                                    // skipped this way.
                                    if (send_date_time.AddDays(60) < DateTime.Now)
                                    {
                                        new REventTraceDisk("Sfr2207InContext (" + cba_file_name + ") сообщение устарело, пропускаем", true).log();
                                        return false;
                                    }
                                }

                                gen_date = sdt;
                            }
                        }
                    }
                }

                // Найдем ClientID отправителя
                nnl = doc_tx.GetElementsByTagName("RequestMetadata", "*");
                // clientId is taken from the first RequestMetadata only, and the search stops at
                // the first match.
                if (nnl.Count > 0)
                {
                    foreach (XmlNode nn_s in nnl[0].ChildNodes)
                    {
                        if (nn_s.NodeType == XmlNodeType.Element)
                        {
                            if (nn_s.LocalName == "clientId")
                            {
                                msg_client_id = nn_s.InnerText.Trim();
                                break;
                            }
                        }
                    }
                }

                // ответ или нет - отличается наличием тега Request
                nnl = doc_tx.GetElementsByTagName("Request", "*");
                string app_data_xmlns = "";
                // Exactly one Request element marks an incoming request. Zero or several Request
                // elements send the file to the rejection check instead.
                if (nnl.Count == 1)
                {
                    XmlNode nn1 = nnl[0];

                    foreach (XmlAttribute attrib in nn1.Attributes)
                    {
                        // Any attribute whose value begins with this URN is accepted, including
                        // longer values. If several attributes match, the last one wins.
                        if (attrib.Value.Trim().StartsWith("urn://iis.ecp.ru/fl-banking-operations-info/1.0.1"))
                            app_data_xmlns = attrib.Value.Trim();
                    }

                    // RequestNumber and RequestDate must each occur exactly once anywhere in the
                    // document.
                    nnl = doc_tx.GetElementsByTagName("RequestNumber", "*");
                    found_number = (nnl.Count == 1);

                    nnl = doc_tx.GetElementsByTagName("RequestDate", "*");
                    found_date = (nnl.Count == 1);

                    // If any of the five conditions fails, control falls through to the final
                    // return false with no error, so the caller still marks the file as seen.
                    if (app_data_xmlns != "" && found_number && found_date && msg_msg_id != "" && msg_client_id != "")
                    {
                        new_req = new Es2207InSmevRequest(full_cba_path, msg_msg_id, msg_client_id, gen_date);

                        new REventTraceDisk("Sfr2207InContext (" + cba_file_name + ") найден новый запрос msg_id = " + msg_msg_id, true).log();

                        return true;
                    }
                }
                else
                {
                    // может отклонение - проверяем
                    nnl = doc_tx.GetElementsByTagName("rejects", "*");
                    // Only the first rejects element is read. Its code and description children
                    // are found by a substring of the qualified name, so prefixed names such as
                    // ns:code also match.
                    if (nnl.Count > 0)
                    {
                        XmlNode nn_root = nnl[0];
                        String reject_code = "";
                        String reject_desc = "";

                        for (int idx = 0; idx < nn_root.ChildNodes.Count; idx++)
                        {
                            XmlElement nn_s = (XmlElement)nn_root.ChildNodes[idx];

                            if (nn_s.Name.Contains("code"))
                                reject_code = nn_s.InnerText.Trim();
                            if (nn_s.Name.Contains("description"))
                                reject_desc = nn_s.InnerText.Trim();
                        }

                        String rejResult = reject_code;
                        // The separator is added only when both parts are present. Code E1 with
                        // description bad gives "E1 - bad", while an empty code gives just "bad".
                        if (rejResult != "" && reject_desc != "")
                            rejResult += " - ";

                        rejResult += reject_desc;

                        new_resp = new cb_workflow.Cb440InSmevFileEnumerator.CbaRejectResponse(full_cba_path, reply_to_client_id, rejResult, gen_date);
                        return true;
                    }

                    // The file is neither a request nor a rejection, so it is ignored without an
                    // error.
                    return false;
                }
            }
            catch (Exception e)
            {
                // Flagging the error keeps the caller from marking the file as seen, so the file
                // is parsed again on the next scan.
                was_local_error = true;

                new REvent(e, full_cba_path).log();
            }

            return false;
        }

        /// <summary>
        /// Passed through to request file generation for each new request.
        /// </summary>
        protected String smev_sys_id = "";
        protected String sess_guid = "";

        // папки для работы с входящими конвертами
        protected String base_dir = "";
        /// <summary>
        /// Per-session folders created by init_dirs. Envelopes of new requests are copied into
        /// cache_in_dir.
        /// </summary>
        protected String cache_in_dir = "";
        protected String cache_out_dir = "";

        /// <summary>
        /// Subscribers are split by subtype in the constructor into three groups: input errors,
        /// output rejections and new-request information.
        /// </summary>
        protected List<RCNotifySfr2207> notifyes_in_errors = new List<RCNotifySfr2207>();
        protected List<RCNotifySfr2207> notifyes_out_errors = new List<RCNotifySfr2207>();
        protected List<RCNotifySfr2207> notifyes_in = new List<RCNotifySfr2207>();

        // ошибки на уровне контекста, не связанные с обработкой конкретного запроса
        protected static SortedDictionary<String, DateTime> warning_messages_cache = new SortedDictionary<String, DateTime>();
        /// <summary>
        /// Static like the cache above, so both are shared by every instance. internal_add_warning
        /// uses this timestamp to clear the cache when the day changes.
        /// </summary>
        protected static DateTime warning_messages_cache_dt = DateTime.MinValue;

        /// <summary>
        /// Messages collected by this instance and reported by send_notifyes.
        /// </summary>
        protected List<String> warning_messages = new List<String>();

        /// <summary>
        /// Holds the index of the last element of new_requests, or -1 when the list is empty.
        /// get_next_processed_es counts it down, so requests come out in reverse order of
        /// discovery.
        /// </summary>
        protected int new_requests_idx = -1;
        protected List<Es2207pSmevData> new_requests = new List<Es2207pSmevData>();

        protected List<Es2207pSmevData> parse_erorr_requests = new List<Es2207pSmevData>();
        protected List<Es2207pSmevData> out_rejected_es = new List<Es2207pSmevData>();

        /// <summary>
        /// Notifications that are not RCNotifySfr2207, or whose subtype is none of the three
        /// handled ones, are ignored.
        /// </summary>
        public Sfr2207InContext(PsDb db_c, String prog_dir, RCWorkContext _wc, List<RCNotify> notifyes, String _smev_sys_id)
        {
            wc_context = _wc;
            db_conn = db_c;
            smev_sys_id = _smev_sys_id;

            init_dirs(prog_dir);

            for (int idx = 0; idx < notifyes.Count; idx++)
            {
                RCNotifySfr2207 xx = notifyes[idx] as RCNotifySfr2207;
                if (xx != null)
                {
                    if (xx.not_sub_type == RCNotifySfr2207Type.NOTIFY_SFR_2207_IN_ERR)
                        notifyes_in_errors.Add(xx);
                    else if (xx.not_sub_type == RCNotifySfr2207Type.NOTIFY_SFR_2207_OUT_ERR)
                        notifyes_out_errors.Add(xx);
                    else if (xx.not_sub_type == RCNotifySfr2207Type.NOTIFY_SFR_2207_IN_INFO)
                        notifyes_in.Add(xx);
                }
            }
        }

        /// <summary>
        /// Creates the base folder if it is missing, then two new session folders named from the
        /// current time plus a new GUID, so each session gets its own folders. Older session
        /// folders are pruned afterwards.
        /// </summary>
        protected void init_dirs(String prog_dir)
        {
            sess_guid = base_utils.create_file_guid();

            base_dir = prog_dir + "\\sfr2207";
            if (!Directory.Exists(base_dir))
                Directory.CreateDirectory(base_dir);

            cache_in_dir = base_dir + "\\in_" +  DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_") +  base_utils.create_file_guid();
            Directory.CreateDirectory(cache_in_dir);

            cache_out_dir = base_dir + "\\out_" +  DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_") +  base_utils.create_file_guid();
            Directory.CreateDirectory(cache_out_dir);

            clear_tmp_files();
        }

        /// <summary>
        /// Looks up outgoing rows (io_type 0, not obsolete, created within the last 20 days,
        /// ssf_message still empty) whose smev_client_id equals the reply_to_client_id of a
        /// rejection. Each match is collected in out_rejected_es with the reject text, which is
        /// then written back. Returns true when any row matched.
        /// </summary>
        protected bool check_rejects_file_list_on_db(SortedList<String, cb_workflow.Cb440InSmevFileEnumerator.CbaRejectResponse> in_response_list)
        {
            // An empty list returns false without touching the database.
            if (in_response_list.Count == 0)
                return false;

            DateTime check_dt = DateTime.Now.AddDays(-20);

            NpgsqlDataReader qr_reader = null;
            db_conn.do_exec_query("SELECT * FROM s_sfr_2207 WHERE io_type =  "+0.ToString()+" AND NOT is_absolete AND ssf_message IS NULL "
                                                                     +" AND dt_create >  " + sql_utils.DateTime_ToSqlDateStr_auto(check_dt, true)+" ORDER BY file_id", out qr_reader, true, true);

            List<int> file_rec_ids = new List<int>();
            List<String> file_rec_err_txt = new List<string>();

            while (qr_reader.Read())
            {
                int f_id = (int)qr_reader["file_id"];
                String smv_cl_id = qr_reader["smev_client_id"] as String;
                // Rows are matched by exact key, so one rejection can mark several rows that share
                // the same client id.
                if (in_response_list.ContainsKey(smv_cl_id))
                {
                    out_rejected_es.Add(new Es2207pSmevData(qr_reader));
                    file_rec_ids.Add(f_id);
                    file_rec_err_txt.Add(in_response_list[smv_cl_id].err_st_msg);
                    out_rejected_es.Last().set_ssf_message(in_response_list[smv_cl_id].err_st_msg);
                }
            }

            qr_reader.Close();

            // Related requests are loaded only after the reader is closed, because the follow-up
            // queries use the same connection.
            for (int idx = 0; idx < out_rejected_es.Count; idx++)
                out_rejected_es[idx].load_related_in_request(db_conn);

            for (int idx = 0; idx < file_rec_ids.Count; idx++)
            {
                // отметим файл как отклоненный
                db_conn.do_command_query_par("UPDATE s_sfr_2207 SET ssf_message=:param01 WHERE file_id = "+file_rec_ids[idx].ToString(),
                                                          new string[] { file_rec_err_txt[idx] }, true, true);
            }

            return file_rec_ids.Count > 0;
        }

        /// <summary>
        /// Adds the message through the shared cache helper and sets the caller's flag, so the
        /// caller knows the context produced an event.
        /// </summary>
        protected void add_critical_err_msg(String st_message, ref bool was_event_context)
        {
            base_utils.add_cache_str(warning_messages_cache, warning_messages, st_message, ref warning_messages_cache_dt);
            was_event_context = true;
        }

        /// <summary>
        /// Runs in three stages: it scans and classifies the files, registers new requests that are
        /// not yet in the database, and then applies rejections. was_context_events becomes true
        /// when anything new or any context error is found. Repeated calls on the same instance
        /// keep appending to the request and error lists.
        /// </summary>
        public void process_es_in_dir(String smev_in_cba_path, out bool was_context_events)
        {
            was_context_events = false;

            List<Es2207InSmevRequest> found_requests = new List<Es2207InSmevRequest>();
            SortedList<String, cb_workflow.Cb440InSmevFileEnumerator.CbaRejectResponse> in_response_list = new SortedList<string, cb_workflow.Cb440InSmevFileEnumerator.CbaRejectResponse>();

            String folder_part = "";
            String mask_part = "";

            file_utils.split_long_mask_for_short(smev_in_cba_path, out folder_part, out mask_part);

            // проверим, что папка доступна
            if (!Directory.Exists(folder_part))
            {
                // An unreachable folder aborts the whole scan and is reported as a context error.
                add_critical_err_msg("Нет доступа к папке - " + folder_part + "!", ref was_context_events);
                return;
            }

            DateTime start_dt = DateTime.Now;
            String scan_file_path = "";

            // отсканируем папку, чтобы найти входящие запросы
            try
            {
                String[] in_file_list = file_utils.get_files_in_folder_by_cr_date(folder_part, "*.xml", SearchOption.TopDirectoryOnly, 20000);

                for (int idx_file = 0; idx_file < in_file_list.Length; idx_file++)
                {
                    scan_file_path = in_file_list[idx_file];

                    cb_workflow.Cb440InSmevFileEnumerator.CbaRejectResponse in_response = null;
                    Es2207InSmevRequest new_r = null;
                    bool was_critical_error = false;

                    if (try_parse_in_cba_file(in_file_list[idx_file], out new_r, out in_response, out was_critical_error))
                    {
                        if (in_response != null)
                        {
                            // Rejections are keyed by reply_to_client_id, so a later file with the
                            // same key replaces an earlier one within this scan.
                            in_response_list[in_response.reply_to_client_id] = in_response;
                        }
                        else if (new_r != null)
                        {
                            found_requests.Add(new_r);
                        }
                    }

                    if (!was_critical_error)
                    {
                        // Every file that parsed without an exception is remembered, including
                        // outdated and unrecognised ones. Only files that threw are read again on
                        // later scans.
                        TrGlobal.cba_envelope_dictionary.add_sfr2207_in_cba_files(in_file_list[idx_file]);
                    }

                    // Elapsed time is checked after every 20 files, at indices 20, 40 and so on.
                    // Once it exceeds the configured timeout the loop stops. The files not yet
                    // scanned were never remembered, so a later run reads them.
                    if ((idx_file % 20) == 0 && idx_file > 0)
                    {
                        TimeSpan delta_ts = DateTime.Now - start_dt;

                        if (delta_ts.TotalSeconds > TrGlobal.cba_scan_timeout_sec)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Requests and rejections collected so far in this scan are dropped. Files already
                // remembered are not read again.
                add_critical_err_msg("При сканировании папки входящих конвертов для отбора по СФР-2207 (файл " + scan_file_path + ") произошла ошибка: " + e.Message, ref was_context_events);
                return;
            }

            // посчитаем, сколько времени на это ушло
            TimeSpan nvp_sts = DateTime.Now - start_dt;
            bool was_long_op = false;
            // Records the scan duration in the shared statistics. was_long_op is not used
            // afterwards.
            TrGlobal.dir_check_stat_data.add_cba_in_dir_sfr_2207_statistics(nvp_sts.TotalSeconds, out was_long_op);

            // добавим новые запросы
            try
            {
                foreach (var req in found_requests)
                {
                    // Only requests that check_es_in_db reports as unknown are copied, parsed and
                    // queued.
                    if (!req.check_es_in_db(db_conn))
                    {
                        // нет в базе
                        was_context_events = true;

                        // скопируем созданный конверт
                        req.copy_to_cache_dir(cache_in_dir);
                        // и получим msg_id
                        Es2207pSmevData es_d = new Es2207pSmevData(req);
                        // A non-empty parse error sends the request to parse_erorr_requests
                        // instead of to request file generation.
                        if (es_d.get_es_parse_error != "")
                        {
                            parse_erorr_requests.Add(es_d);
                        }
                        else
                        {
                            // The current SFR-2207 configuration is read from the database for
                            // each new request.
                            es_d.produce_req_file_in_cache(new RCLocalDbConfig(db_conn).get_current_sfr2207_config(), smev_sys_id);
                            new_requests.Add(es_d);
                            // Keeps new_requests_idx equal to new_requests.Count - 1.
                            new_requests_idx++;
                        }
                    }
                }

                // теперь поищем запросы с таким reply_to - они отвергнуты
                if (check_rejects_file_list_on_db(in_response_list))
                {
                    was_context_events = true;
                }
            }
            catch (Exception e)
            {
                add_critical_err_msg("При сканировании папки входящих конвертов произошла ошибка: " + e.Message, ref was_context_events);
            }
        }

        // получить очередной обработанный запрос
        public bool get_next_processed_es(out Es2207pSmevData new_req_data)
        {
            // Pops from the end: with three new requests it returns indices 2, 1 and 0, then
            // false. The list itself is not cleared, so send_notifyes still sees every request.
            if (new_requests_idx >= 0)
            {
                new_req_data = new_requests[new_requests_idx];
                new_requests_idx--;

                return true;
            }

            new_req_data = null;
            return false;
        }

        public void advise_exception(Exception exc)
        {
            // Routes an exception raised outside this class into the same warning cache, so it is
            // reported by send_notifyes.
            base_utils.add_cache_str(warning_messages_cache, warning_messages, "В процессе сканирования входящей папки возникло не контролируемое исключение: " + exc.Message, ref warning_messages_cache_dt);
        }

        /// <summary>
        /// Suppresses repeated messages. The cache is cleared when the date changes, and a message
        /// already cached is ignored until more than 30 minutes have passed. For example, a message
        /// added at 10:00 is suppressed at 10:20 and added again at 10:31 with a renewed timestamp.
        /// </summary>
        protected void internal_add_warning(String error_st)
        {
            // очистим кеш по новому дню
            if (warning_messages_cache_dt == DateTime.MinValue)
                warning_messages_cache_dt = DateTime.Now;
            else
            {
                if (warning_messages_cache_dt.Date != DateTime.Now.Date)
                {
                    warning_messages_cache.Clear();
                    warning_messages_cache_dt = DateTime.Now;
                }
            }

            if (warning_messages_cache.ContainsKey(error_st))
            {
                if (warning_messages_cache[error_st].AddMinutes(30) < DateTime.Now)
                    warning_messages_cache.Remove(error_st);
                else
                    return;
            }

            warning_messages.Add(error_st);
            warning_messages_cache[error_st] = DateTime.Now;
        }

        /// <summary>
        /// Always logs the collected context errors, rejections and parse errors as context events.
        /// Mail goes out only when the SMTP notifier is switched on, and each subscriber group
        /// receives only its own kind of list.
        /// </summary>
        public void send_notifyes()
        {
            int notf_count = warning_messages.Count;

            if (notf_count > 0)
            {
                String head_str = "При сканировании папки входящих конвертов адаптера возникло ошибок - " + notf_count.ToString() + "!";

                String full_info = "";
                // The trailing "!" of the header becomes ":" to introduce the numbered list. With
                // two errors, the header ending "- 2!" becomes "- 2:" followed by the lines "1:
                // ..." and "2: ...".
                full_info = head_str.Remove(head_str.Length - 1, 1);
                full_info += ":";

                for (int idx = 0; idx < warning_messages.Count; idx++)
                {
                    full_info += "\r\n   " + (idx + 1).ToString() + ": " + warning_messages[idx];
                }

                new REventContext(wc_context, ELogLevel.UA_LOG_ERROR, head_str, full_info).log();
            }

            for (int idx = 0; idx < out_rejected_es.Count; idx++)
            {
                // One warning event is logged per rejected outgoing row, with its short info in
                // the header and the full info in the body.
                String head_msg = "Response отклонен системой СМЭВ (reject), " + out_rejected_es[idx].get_short_es_info();
                String full_i = out_rejected_es[idx].get_full_es_info(true);

                new REventContext(wc_context, ELogLevel.UA_LOG_WARN, head_msg, full_i).log();
            }

            for (int idx = 0; idx < parse_erorr_requests.Count; idx++)
            {
                String head_msg = "Ошибка разбора файла конверта - " + System.IO.Path.GetFileName(parse_erorr_requests[idx].get_original_cba_xml_path());
                String full_i = "Ошибка разбора файла конверта - " + parse_erorr_requests[idx].get_original_cba_xml_path() + ":\r\n"
                                           + parse_erorr_requests[idx].get_es_parse_error;

                new REventContext(wc_context, ELogLevel.UA_LOG_WARN, head_msg, full_i).log();
            }

            // The SMTP configuration is read from the database on every call.
            RCSmtpNoterConfig c_smtp_cfg = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();

            if (!c_smtp_cfg.noter_on)
                return;

            if (warning_messages.Count > 0)
            {
                // Context warnings are mailed only to subscribers of input errors.
                for (int idx = 0; idx < notifyes_in_errors.Count; idx++)
                {
                    notifyes_in_errors[idx].send_on_in_warnings(c_smtp_cfg, warning_messages);
                }
            }

            if (parse_erorr_requests.Count > 0)
            {
                for (int idx = 0; idx < notifyes_in_errors.Count; idx++)
                {
                    notifyes_in_errors[idx].send_on_in_error_parse(c_smtp_cfg, parse_erorr_requests);
                }
            }

            if (out_rejected_es.Count > 0)
            {
                // Rejected responses are mailed only to subscribers of output errors.
                for (int idx = 0; idx < notifyes_out_errors.Count; idx++)
                {
                    notifyes_out_errors[idx].send_on_rejected_responses(c_smtp_cfg, out_rejected_es);
                }
            }

            if (new_requests.Count > 0)
            {
                for (int idx = 0; idx < notifyes_in.Count; idx++)
                {
                    // Subscribers of new-request information receive the full new_requests list,
                    // whether or not it was drained through get_next_processed_es.
                    notifyes_in[idx].send_on_new_request_received(c_smtp_cfg, new_requests);
                }
            }
        }

        /// <summary>
        /// Removes older in_ and out_ session subfolders under base_dir. Failures are only logged,
        /// so init_dirs and the constructor still complete.
        /// </summary>
        protected void clear_tmp_files()
        {
            try
            {
                String clear_err_st = "";

                file_utils.clear_subfolder_older(base_dir+"\\", 20, "in_", out clear_err_st);
                if (clear_err_st != "")
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки папки кэша для 2207-п", clear_err_st).log();

                file_utils.clear_subfolder_older(base_dir+ "\\", 20, "out_", out clear_err_st);
                if (clear_err_st != "")
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки папки кэша для 2207-п", clear_err_st).log();
            }
            catch (Exception e)
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка:" + e.Message, "").log();
            }
        }
    }
}
