/*
 * Scans a folder of incoming SMEV envelope XML files for notary (234-FZ) requests and reject
 * replies. New requests are copied into numbered cache subfolders, checked, and queued. Rejects
 * are matched to outbound rows in the s_notar234 table, which are then marked. The constructor
 * sorts notifications by subtype and creates a per-instance cache folder. process_es_in_dir then
 * parses each envelope through try_parse_in_cba_file and matches rejects through
 * check_rejects_file_list_on_db. Callers drain the queue with get_next_processed_es and finally
 * call send_notifyes, which logs what was collected and mails subscribers. The warning
 * deduplication caches are static, so they are shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Xml;
using System.IO;
using cb_workflow;
using ixvobex;
using System.Xml.Schema;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.Xml;
using Npgsql;
using ICSharpCode.SharpZipLib.Zip;
using System.Runtime.CompilerServices;


namespace notar_workflow
{
    /// <summary>
    /// Holds the state of one scan pass. It is built once, process_es_in_dir fills its lists, and
    /// send_notifyes reports them.
    /// </summary>
    class Notary234InContext
    {
        protected ixvobex.PsDb db_conn;
        protected ixvobex.RCWorkContext wc_context;
        protected ixvobex.RCSfr2207Config f_conf;
        /// <summary>
        /// Counter behind the numbered subfolders made by create_local_cache_dir. It starts at 0,
        /// so the first folder is 001.
        /// </summary>
        protected int local_cache_cntr;
        protected bool check_sig;
        protected bool copy_sig_to_abs;

        /// <summary>
        /// Static, so entries outlive the instance and repeated copy errors from later scans can be
        /// filtered against earlier ones. The base_utils helpers receive it together with its date
        /// field.
        /// </summary>
        static protected SortedDictionary<string, DateTime> cba_warning_messages_cache = new SortedDictionary<string, DateTime>();
        static protected DateTime cba_warning_messages_cache_dt = DateTime.MinValue;

        /// <summary>
        /// Maps warning text to the time it was last added to warning_messages.
        /// internal_add_warning shows the rule: the cache is cleared on a new calendar day, and the
        /// same text is suppressed for 30 minutes.
        /// </summary>
        static protected SortedDictionary<string, DateTime> warning_messages_cache = new SortedDictionary<string, DateTime>();
        /// <summary>
        /// DateTime.MinValue means the cache has not been used yet.
        /// </summary>
        static protected DateTime warning_messages_cache_dt = DateTime.MinValue;
        

        protected string smev_sys_id = "";
        protected string sess_guid = "";
        protected string base_dir = "";
        /// <summary>
        /// Per-instance folder under base_dir. Its name is in_ followed by a yyyy_MM_dd_HH_mm_ss_
        /// timestamp and a file guid, so two instances never share it.
        /// </summary>
        protected string cache_in_dir = "";
        /// <summary>
        /// Path of the most recently created numbered subfolder of cache_in_dir.
        /// </summary>
        protected string cache_dir_local = "";

        /// <summary>
        /// The three notification lists are filled by the constructor according to not_sub_type,
        /// and send_notifyes uses them to pick recipients.
        /// </summary>
        protected List<notar_workflow.RCNotifyNotar234> notifyes_in_errors = new List<notar_workflow.RCNotifyNotar234>();
        protected List<notar_workflow.RCNotifyNotar234> notifyes_out_errors = new List<notar_workflow.RCNotifyNotar234>();
        protected List<notar_workflow.RCNotifyNotar234> notifyes_in = new List<notar_workflow.RCNotifyNotar234>();

        /// <summary>
        /// Index of the last entry in new_requests not yet handed out; -1 means none.
        /// get_next_processed_es counts it down, so requests come out in reverse order of arrival.
        /// </summary>
        protected int new_requests_idx = -1;

        /// <summary>
        /// Requests that passed parse_and_check_inc_request without a processing error.
        /// </summary>
        protected List<EsNot234SmevData> new_requests = new List<EsNot234SmevData>();
        /// <summary>
        /// Requests whose check produced a non-empty get_proc_error_st; they are reported but never
        /// queued.
        /// </summary>
        protected List<EsNot234SmevData> proc_error_requests = new List<EsNot234SmevData>();
        /// <summary>
        /// Outbound rows that received a reject reply in this pass, each carrying its reject text.
        /// </summary>
        protected List<EsNot234SmevData> out_rejected_es = new List<EsNot234SmevData>();
        /// <summary>
        /// Copy-failure messages that passed the cba cache filter. send_notifyes merges them into
        /// warning_messages.
        /// </summary>
        protected List<string> cba_warning_messages = new List<string>();
        protected List<string> warning_messages = new List<string>();

        // _copy_sig_to_abs - копировать ли файл подписи к файлу эл-та в абсолютную папку 
        public Notary234InContext(ixvobex.PsDb db_c, string prog_dir, ixvobex.RCWorkContext _wc, List<ixvobex.RCNotify> notifyes, bool _check_sig, bool _copy_sig_to_abs)
        {
            // Flags and context are stored first. init_dirs then creates the folders that
            // create_local_cache_dir needs later.
            check_sig = _check_sig;
            copy_sig_to_abs = _copy_sig_to_abs;
            wc_context = _wc;
            
            db_conn = db_c;
            init_dirs(prog_dir);

            // Entries that are not RCNotifyNotar234 fail the as-cast and are skipped, as are
            // entries with any subtype other than the three handled.
            for (int i = 0; i < notifyes.Count; i++) 
            {
                RCNotifyNotar234 n = notifyes[i] as RCNotifyNotar234;

                if (n != null)
                {
                    if (n.not_sub_type == RCNotifyNotar234Type.NOTIFY_NOTAR_234_IN_ERR)
                        notifyes_in_errors.Add(n);
                    else if (n.not_sub_type == RCNotifyNotar234Type.NOTIFY_NOTAR_234_OUT_ERR)
                        notifyes_out_errors.Add(n);
                    else if (n.not_sub_type == RCNotifyNotar234Type.NOTIFY_NOTAR_234_IN_INFO)
                        notifyes_in.Add(n);
                }
            }
        }


        /// <summary>
        /// Creates base_dir if needed and always creates a fresh in_ folder for this instance, then
        /// prunes older in_ folders.
        /// </summary>
        protected void init_dirs(string prog_dir)
        {
            sess_guid = base_utils.create_file_guid();
            
            base_dir = prog_dir + "\\notar_234fz";
            if (!Directory.Exists(base_dir))
                Directory.CreateDirectory(base_dir);

            cache_in_dir = base_dir + "\\in_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_") + base_utils.create_file_guid();
            System.IO.Directory.CreateDirectory(cache_in_dir);

            // Runs after the new folder exists. clear_tmp_files only touches in_ subfolders that
            // the helper judges old enough, using the limit 40.
            clear_tmp_files();
        }


        /// <summary>
        /// Pre-increments the counter, so successive calls give cache_in_dir\001, \002 and so on.
        /// D3 pads to three digits; the 1000th call simply yields 1000.
        /// </summary>
        protected string create_local_cache_dir()
        {
            this.cache_dir_local = cache_in_dir + "\\" + (++local_cache_cntr).ToString("D3");
            System.IO.Directory.CreateDirectory(cache_dir_local);

            return cache_dir_local;
        }

        /// <summary>
        /// Cleanup failure is only logged as a warning, so it never stops construction.
        /// </summary>
        protected void clear_tmp_files()
        {
            string out_deleted_st = "";
            try
            {
                file_utils.clear_subfolder_older(base_dir + "\\", 40, "in_", out out_deleted_st);
            }
            catch (Exception exc)
            {
                new ixvobex.REvent(ixvobex.ELogLevel.UA_LOG_WARN, ixvobex.ELogType.UA_LOGT_SYSTEM, "Ошибка:" + exc.Message, "").log();
            }
        }

        /// <summary>
        /// Returns true in two cases: new_req is set for a well-formed request, or new_resp is set
        /// for a reject. It returns false for an already seen file, a stale message, an incomplete
        /// or unrecognised envelope, or an exception. Only an exception sets was_local_error.
        /// </summary>
        protected bool try_parse_in_cba_file(string full_cba_path, 
                                             out EsNot234SmevData new_req, 
                                             out Cb440InSmevFileEnumerator.CbaRejectResponse new_resp, 
                                             out bool was_local_error, ref bool was_event_context)
        {
            new_req = null;
            new_resp = null;
            was_local_error = false;

            // Files already recorded in the global envelope dictionary are skipped silently, so
            // each envelope is parsed once unless it is removed from that dictionary.
            if (TrGlobal.cba_envelope_dictionary.notar234_in_cba_files_exists(full_cba_path))
                return false;

            string n234_key_word = Path.GetFileName(full_cba_path);
            string reply_to_client_id = "";
            string msg_id = "";
            string smev_client_id = "";
            string send_date_time = "";

            new ixvobex.REventTraceDisk("Notary234InContext - разбор файла " + full_cba_path, true).log();
            try
            {
                XmlDocument xml_doc = new XmlDocument();
                xml_doc.Load(full_cba_path);

                XmlNodeList n_list;
                DateTime send_dt_cba = DateTime.MinValue;

                //уникальный идентификатор заявки, который назначает организация, получающая услугу. ClientId в СМЭВ
                n_list = xml_doc.GetElementsByTagName("replyToClientId", "*");
                if (n_list.Count > 0)
                    reply_to_client_id = n_list[0].InnerText.Trim();

                
                // разбор SMEV Metadata
                n_list = xml_doc.GetElementsByTagName("smevMetadata", "*");
                if (n_list.Count > 0)
                {
                    XmlNode metadataNode = n_list[0];
                    
                    foreach (XmlNode node in metadataNode.ChildNodes)
                    {
                        if (node.NodeType == XmlNodeType.Element)
                        {
                            if (node.LocalName == "MessageId")
                                msg_id = node.InnerText.Trim();
                            if (node.LocalName == "SendingDate")
                            {
                                string s_date = node.InnerText.Trim();
                                // Only a value longer than 10 characters is age-checked, using
                                // just its first 10 characters. A shorter value is kept without
                                // any check.
                                if (s_date.Length > 10)
                                {
                                    send_dt_cba = ixvobex.xml_utils.read_date_time_type3(s_date.Substring(0, 10));

                                    // For example, a message sent 31 days ago is skipped. It
                                    // returns false without an error, so the caller still marks
                                    // the file as seen and it is not read again.
                                    if (send_dt_cba.AddDays(30) < DateTime.Now)
                                    {
                                        new ixvobex.REventTraceDisk("Notary234InContext (" + n234_key_word + ") сообщение устарело, пропускаем", true).log();
                                        return false;
                                    }
                                }
                                
                                // The full original string is kept, not the parsed date.
                                send_date_time = s_date;
                            }
                        }
                    }
                }

                // разбор RequestMetadata
                n_list = xml_doc.GetElementsByTagName("RequestMetadata", "*");
                if (n_list.Count > 0)
                {
                    XmlNode metadataNode = n_list[0];

                    foreach (XmlNode node in metadataNode.ChildNodes)
                    {
                        // Only the first clientId child of RequestMetadata is taken.
                        if (node.NodeType == XmlNodeType.Element && node.LocalName == "clientId")
                        {
                            smev_client_id = node.InnerText.Trim();
                            break;
                        }
                    }
                }


                //перебор attribute для определения - есть ли request
                n_list = xml_doc.GetElementsByTagName("request", "*");
                string cba_body_xml_b64 = "";
                string cba_body_sign = "";
                string cba_body_att = "";
                string cba_recipient = "";
                string credit_org_ns = "";

                // Exactly one request element marks a request envelope. With zero or several, the
                // file is examined as a reject instead.
                if (n_list.Count == 1)
                {
                    foreach (XmlAttribute att in n_list[0].Attributes)
                    {
                        // The last attribute whose value starts with the credit-org envelope
                        // namespace wins. It is recorded only to confirm the envelope type.
                        if (att.Value.Trim().StartsWith("urn://ru.fciit/credit-org-requests-envelope/1."))
                        {
                            credit_org_ns = att.Value.Trim();
                        }
                    }

                    // Each of these lookups takes the first matching element anywhere in the
                    // document, not only inside request.
                    n_list = xml_doc.GetElementsByTagName("request-xml", "*");
                    if (n_list.Count > 0)
                        cba_body_xml_b64 = n_list[0].InnerText.Trim();
                    n_list = xml_doc.GetElementsByTagName("request-xml-signature", "*");
                    if (n_list.Count > 0)
                        cba_body_sign = n_list[0].InnerText.Trim();
                    n_list = xml_doc.GetElementsByTagName("attachment", "*");
                    if (n_list.Count > 0)
                        cba_body_att = n_list[0].InnerText.Trim();
                    
                    n_list = xml_doc.GetElementsByTagName("recipient", "*");
                    if (n_list.Count > 0)
                        cba_recipient = n_list[0].InnerText.Trim();

                    // Namespace, body, signature, message id and client id are all required. The
                    // attachment and recipient may be empty.
                    if (credit_org_ns != "" && cba_body_xml_b64 != "" && cba_body_sign != "" && msg_id != "" && smev_client_id != "")
                    {
                        // S, основной эл-т для разсылки найден, берем AttachmentHeader
                        List<CbaSmevAttHeader> att_list = new List<CbaSmevAttHeader>();

                        n_list = xml_doc.GetElementsByTagName("AttachmentHeader", "*");
                        for (int i = 0; i < n_list.Count; i++)
                        {
                            XmlNode ncur = n_list[i];
                            string sm_att_id = "";
                            string sm_att_path = "";

                            for (int j = 0; j < ncur.ChildNodes.Count; j++)
                            {
                                XmlElement elm = (XmlElement)ncur.ChildNodes[j];
                                if (elm.NodeType == XmlNodeType.Element && elm.LocalName == "Id")
                                {
                                    sm_att_id = elm.InnerText.Trim();
                                }
                                if (elm.NodeType == XmlNodeType.Element && elm.LocalName == "filePath")
                                {
                                    sm_att_path = elm.InnerText.Trim();
                                }
                            }

                            // Headers without a filePath are dropped. A missing Id is kept as an
                            // empty string.
                            if (sm_att_path != "")
                            {
                                att_list.Add(new CbaSmevAttHeader(smev_client_id, sm_att_id, sm_att_path));
                            }
                        }

                        new_req = new EsNot234SmevData(full_cba_path, cba_body_xml_b64, cba_body_sign, cba_body_att, cba_recipient, msg_id, smev_client_id, send_date_time, att_list);
                        new ixvobex.REventTraceDisk("Notary234InContext (" + n234_key_word + ") найден новый запрос msg_id = " + msg_id, true).log();

                        return true;
                    }
                    else if (credit_org_ns != "" && cba_body_xml_b64 == "")
                    {
                        add_critical_err_msg("При сканировании файла конверта " + full_cba_path + ", обнаружен файл Нотариата (234-ФЗ), но в структуре эл-та не найдены важные элементы!", ref was_event_context);
                    }
                }
                else
                {
                    n_list = xml_doc.GetElementsByTagName("rejects", "*");
                    if (n_list.Count > 0)
                    {
                        XmlNode rejnode = n_list[0];
                        string rep_descr = "";
                        string rep_descr2 = "";

                        for (int i = 0; i < rejnode.ChildNodes.Count; i++)
                        {
                            XmlElement elm = (XmlElement)rejnode.ChildNodes[i];
                            // Names are matched with Contains so prefixed element names still
                            // match. If several children match, the last one wins.
                            if (elm.Name.Contains("code"))
                            {
                                rep_descr2 = elm.InnerText.Trim();
                            }
                            if (elm.Name.Contains("description"))
                            {
                                rep_descr = elm.InnerText.Trim();
                                
                            }
                        }

                        // если найдены элементы внутри реджекта
                        string cbr_desc = rep_descr2;
                        if (cbr_desc != "" && rep_descr != "")
                            cbr_desc += " - ";
                        cbr_desc += rep_descr;

                        new_resp = new Cb440InSmevFileEnumerator.CbaRejectResponse(full_cba_path, reply_to_client_id, cbr_desc, send_date_time);

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Marking a local error keeps the caller from recording the file as seen, so it is
                // retried on the next scan.
                was_local_error = true;
                new ixvobex.REvent(ex, full_cba_path).log();
            }

            return false;
        }



        /// <summary>
        /// Matches rejects to outbound rows that are not obsolete, have no ssf_message yet, and
        /// were created in the last 20 days, comparing smev_client_id with the reject's
        /// reply_to_client_id. Every matching row is stored in out_rejected_es and updated. Returns
        /// true if at least one row matched.
        /// </summary>
        protected bool check_rejects_file_list_on_db(SortedList<string, Cb440InSmevFileEnumerator.CbaRejectResponse> in_response_list)
        {
            if (in_response_list.Count == 0)
                return false;

            DateTime min_dt_search = DateTime.Now.AddDays(-20);


            List<int> response_file_ids = new List<int>();
            List<string> response_file_descr = new List<string>();
            NpgsqlDataReader n_data_reader = null;


            db_conn.do_exec_query("SELECT * FROM s_notar234 WHERE io_type =  " + 
                                  0.ToString() +
                                  " AND NOT is_absolete AND ssf_message IS NULL  AND dt_create >  " +
                                  ixvobex.sql_utils.DateTime_ToSqlDateStr_auto(min_dt_search, true) +
                                  " ORDER BY file_id", out n_data_reader, true, true);

            while (n_data_reader.Read())
            {
                string client_id = n_data_reader["smev_client_id"] as string;

                if (in_response_list.ContainsKey(client_id))
                {
                    out_rejected_es.Add(new EsNot234SmevData(n_data_reader));

                    response_file_ids.Add((int)n_data_reader["file_id"]);
                    response_file_descr.Add(in_response_list[client_id].err_st_msg);
                    out_rejected_es.Last().set_ssf_message(in_response_list[client_id].err_st_msg);
                }
            }
            n_data_reader.Close();

            // Related requests are loaded only after the reader is closed, since Npgsql allows one
            // open reader per connection.
            for (int i = 0; i < out_rejected_es.Count; i++)
                out_rejected_es[i].load_related_in_request(db_conn, false);

            for (int i = 0; i < response_file_ids.Count; i++)
            {
                // The reject text is bound as a parameter. The file_id is an int read from the
                // row.
                db_conn.do_command_query_par("UPDATE s_notar234 SET ssf_message=:param01 WHERE file_id = " + response_file_ids[i].ToString(),
                                              new string[] { response_file_descr[i] },
                                              true, true);
            }

            return response_file_ids.Count > 0;
        }

        /// <summary>
        /// Sets the flag even when the deduplication cache suppresses the message.
        /// </summary>
        protected void add_critical_err_msg(string st_message, ref bool was_event_context)
        {
            base_utils.add_cache_str(warning_messages_cache, warning_messages, st_message, ref warning_messages_cache_dt);
            was_event_context = true;
        }

        /// <summary>
        /// Reads envelopes in two phases. First every file is parsed and classified. Then the
        /// database checks, copying and reject matching run. An exception in the first phase ends
        /// the call before any database work.
        /// </summary>
        public void process_es_in_dir(string smev_in_cba_path, string smev_in_att_dir, out bool was_context_events)
        {
            was_context_events = false;

            List<EsNot234SmevData> n234_list = new List<EsNot234SmevData>();
            SortedList<string, Cb440InSmevFileEnumerator.CbaRejectResponse> in_response_list = new SortedList<string, Cb440InSmevFileEnumerator.CbaRejectResponse>();

            string cba_dir = "";
            string att_dir = "";
            string mask_files = "";


            smev_in_cba_path = file_utils.complete_if_directory_name(smev_in_cba_path);
            smev_in_att_dir = file_utils.complete_if_directory_name(smev_in_att_dir);

            // прием
            file_utils.split_long_mask_for_short(smev_in_cba_path, out cba_dir, out mask_files);
            file_utils.split_long_mask_for_short(smev_in_att_dir, out att_dir, out mask_files);

            if (!Directory.Exists(cba_dir))
            {
                add_critical_err_msg("Нет доступа к папке - " + cba_dir + "!", ref was_context_events);
                return;
            }
            if (!Directory.Exists(att_dir))
            {
                add_critical_err_msg("Нет доступа к папке - " + att_dir + "!", ref was_context_events);
                return;
            }

            DateTime dt1 = DateTime.Now;

            string cba_file_curr = "";
            try
            {
                // Scans *.xml in the top folder only, with a cap of 20000 passed to the helper.
                string[] cba_files = file_utils.get_files_in_folder_by_cr_date(cba_dir, "*.xml", System.IO.SearchOption.TopDirectoryOnly, 20000);
                
                for (int i = 0; i < cba_files.Length; i++)
                {
                    cba_file_curr = cba_files[i];

                    Cb440InSmevFileEnumerator.CbaRejectResponse reply_reject = null;
                    EsNot234SmevData new_req = null;
                    bool was_local_error = false;

                    if (try_parse_in_cba_file(cba_files[i], out new_req, out reply_reject, out was_local_error, ref was_context_events))
                    {
                        if (reply_reject != null)
                        {
                            // Rejects are keyed by reply_to_client_id, so a later reject for the
                            // same client id replaces an earlier one.
                            in_response_list[reply_reject.reply_to_client_id] = reply_reject;
                        }
                        else if (new_req != null)
                        {
                            n234_list.Add(new_req);
                        }
                    }

                    // Every file that parsed without an exception is marked as seen, including
                    // stale, incomplete and unrecognised ones.
                    if (!was_local_error)
                        TrGlobal.cba_envelope_dictionary.add_notar234_in_cba_files(cba_files[i]);

                    // ограничение по времени цикла!
                    if ((i % 20 == 0) && i > 0)
                    {
                        TimeSpan el_ts2 = DateTime.Now - dt1;
                        if (el_ts2.TotalSeconds > ixvobex.TrGlobal.cba_scan_timeout_sec)
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                add_critical_err_msg("При сканировании папки входящих конвертов для отбора по Нотариату (234-ФЗ), файл " + cba_file_curr + " произошла ошибка: " + ex.Message, ref was_context_events);
                return;
            }

            try
            {
                for (int i = 0; i < n234_list.Count; i++)
                {
                    // Requests already stored in the database are skipped before any folder is
                    // created for them.
                    if (n234_list[i].check_es_in_db(db_conn))
                        continue;


                    string cp_file_st;
                    // A new numbered folder is created for each request before copying, even if
                    // the copy then fails.
                    if (!n234_list[i].copy_files_to_cache_dir(create_local_cache_dir(), att_dir, out cp_file_st))
                    {
                        // если копирование выдало ошибку, убираем конверт из кеша конвертов, чтобы разобрать его повторно
                        TrGlobal.cba_envelope_dictionary.remove_notar234_in_cba_files(n234_list[i].get_cba_xml_f_path);

                        // The flag is raised only when the helper reports that the message was
                        // actually added.
                        if (base_utils.add_cache_str_no_time_check(cba_warning_messages_cache, cba_warning_messages, cp_file_st, ref cba_warning_messages_cache_dt))
                            was_context_events = true;

                        continue;
                    }

                    n234_list[i].parse_and_check_inc_request(check_sig); // разобрали и проверили эл-т

                    // Any request that got as far as checking counts as an event, whether it
                    // passed or failed.
                    was_context_events = true;

                    if (n234_list[i].get_proc_error_st != "")
                    {
                        proc_error_requests.Add(n234_list[i]);
                        continue;
                    }


                    // эл-т включен в очередь на обработку если без ошибок!
                    new_requests.Add(n234_list[i]);
                    // Keeps the index on the last element so get_next_processed_es can start
                    // there.
                    new_requests_idx++;

                }

                // Runs after the request loop, inside the same try, so an exception in that loop
                // also skips reject matching.
                if (check_rejects_file_list_on_db(in_response_list))
                    was_context_events = true;

            }
            catch (Exception ex)
            {
                add_critical_err_msg("При сканировании папки входящих конвертов произошла ошибка: " + ex.Message, ref was_context_events);
            }

        }

        /// <summary>
        /// Hands out queued requests from the last added to the first. It returns false once the
        /// index reaches -1. The new_requests list itself stays intact for send_notifyes.
        /// </summary>
        public bool get_next_processed_es(out EsNot234SmevData new_req_data)
        {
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
            // Uses the same deduplicating cache as other warnings, so a repeated exception message
            // is not collected again within its suppression window.
            base_utils.add_cache_str(warning_messages_cache, warning_messages, "В процессе сканирования входящей папки возникло не контролируемое исключение: " + exc.Message, ref warning_messages_cache_dt);
        }

        public void internal_add_warning(string error_st)
        {
            // The first call stamps the cache. A call on a later calendar day clears every entry.
            if (warning_messages_cache_dt == DateTime.MinValue)
            {
                warning_messages_cache_dt = DateTime.Now;
            }
            else if (warning_messages_cache_dt.Date != DateTime.Now.Date)
            {
                warning_messages_cache.Clear();
                warning_messages_cache_dt = DateTime.Now;
            }

            bool to_add = true;
            // For example, a text added at 10:00 is ignored at 10:20. At 10:31 the old entry is
            // removed and the text is added again with a new time.
            if (warning_messages_cache.ContainsKey(error_st))
            {
                if (warning_messages_cache[error_st].AddMinutes(30) < DateTime.Now)
                {
                    warning_messages_cache.Remove(error_st);
                }
                else
                {
                    to_add = false;
                }
            }

            if (to_add)
            {
                warning_messages.Add(error_st);
                warning_messages_cache[error_st] = DateTime.Now;
            }
        }

        /// <summary>
        /// Logs collected warnings, rejects and processing errors as context events. It then mails
        /// the matching subscribers, but only if the SMTP notifier is on.
        /// </summary>
        public void send_notifyes()
        {
            if (cba_warning_messages.Count > 0)
            {
                // Copy-failure messages are merged in so that they are counted and mailed together
                // with the other warnings.
                warning_messages.AddRange(cba_warning_messages);
            }

            int count_warn_ = warning_messages.Count;
            if (count_warn_ > 0)
            {
                string base_message = "При сканировании папки входящих конвертов адаптера возникло ошибок - " + count_warn_.ToString() + "!";
                string trace_message = "";

                // Turns the trailing "!" into ":". For example, "...errors - 2!" becomes
                // "...errors - 2:", followed by lines numbered 1 and 2.
                trace_message = base_message.Remove(base_message.Length - 1, 1);
                trace_message += ":";

                for (int i = 0; i < warning_messages.Count; i++)
                {
                    trace_message += "\r\n   " + (i + 1).ToString() + ": " + warning_messages[i];
                }

                new ixvobex.REventContext(wc_context, ixvobex.ELogLevel.UA_LOG_ERROR, base_message, trace_message).log();
            }


            // Each rejected outbound row gets its own warning event, with the short info as the
            // title and the full info as the trace.
            for (int i = 0; i < out_rejected_es.Count; i++)
            {
                string rej_msg_desc = "Response отклонен системой СМЭВ (reject), " + out_rejected_es[i].get_short_es_info();
                string rej_msg_full = out_rejected_es[i].get_full_es_info(true, true);

                new ixvobex.REventContext(wc_context, ixvobex.ELogLevel.UA_LOG_WARN, rej_msg_desc, rej_msg_full).log();
            }

            for (int i = 0; i < proc_error_requests.Count; i++)
            {
                string pe_msg_desc = "Ошибка обработки входящего конверта - " + Path.GetFileName(proc_error_requests[i].get_original_cba_xml_path());
                string pe_msg_full = "Ошибка обработки входящего конверта - " + proc_error_requests[i].get_original_cba_xml_path() + ":\r\n" +  proc_error_requests[i].get_proc_error_st;

                new ixvobex.REventContext(wc_context, ixvobex.ELogLevel.UA_LOG_WARN, pe_msg_desc, pe_msg_full).log();
            }


            // Нотификации
            RCSmtpNoterConfig smtp_conf = (new RCLocalDbConfig(db_conn)).get_current_smtp_noter_config();
            if (!smtp_conf.noter_on)
                return;

            // In-error subscribers receive both warnings and processing errors, out-error
            // subscribers receive rejects, and in-info subscribers receive new requests. Each
            // mailing happens only when its list is non-empty.
            if (warning_messages.Count > 0)
                for (int i = 0; i < notifyes_in_errors.Count; i++)
                    notifyes_in_errors[i].send_on_in_warnings(smtp_conf, warning_messages);

            if (proc_error_requests.Count > 0)
                for (int i = 0; i < notifyes_in_errors.Count; i++)
                    notifyes_in_errors[i].send_on_in_error_processed(smtp_conf, proc_error_requests);


            if (out_rejected_es.Count > 0)
                for (int i = 0; i < notifyes_out_errors.Count; i++)
                    notifyes_out_errors[i].send_on_rejected_responses(smtp_conf, out_rejected_es);


            if (new_requests.Count > 0)
                for (int i = 0; i < notifyes_in.Count; i++)
                    notifyes_in[i].send_on_new_request_received(smtp_conf, new_requests);
        }
    }
}
