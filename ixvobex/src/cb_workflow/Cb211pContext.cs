/*
 * Handles one request and response flow in two directions. Outgoing request files are copied into
 * a per-session out cache, parsed, written as an envelope file to an output folder, stored in the
 * database and collected for success notices. Incoming envelope XML files are scanned and split
 * into responses, keyed by request id, and rejects, keyed by reply-to client id. Responses whose
 * root request is in the database are copied to the in cache and handed out one at a time by
 * get_next_processed_es. process_reject_responces reads the reject map that process_es_in_dir
 * fills, so it must run after a scan. Every notifier reads the SMTP config first and returns at
 * once when it is off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ixvobex;
using Npgsql;


namespace cb_workflow
{
   /// <summary>
   /// An instance works for one session: the constructor creates fresh in_ and out_ cache folders
   /// for it. The static proc_errors cache is shared by all instances.
   /// </summary>
   public class Cb211pContext
   {
      public const string flow_name_short = "ФНС ЕД-1-14/68@ (СМЭВ)";
      public const string flow_name_full = "ФНС ЕД-1-14/68@ (СМЭВ)";
      /// <summary>
      /// Used in three roles: the age in days after which an incoming envelope is skipped by its
      /// sending date, the age passed to clear_subfolder_older for cache cleanup, and the
      /// file-count step between elapsed-time checks in the folder scan.
      /// </summary>
      protected const int cba_kvit_20_days_active = 20;

      // для уведомлений об ошибках
      protected static SortedDictionary<string, System.DateTime>  proc_errors = new SortedDictionary<string, System.DateTime>();
      /// <summary>
      /// Passed by ref, together with the static proc_errors, to add_cache_str in the error
      /// notifiers. The dictionary spans all instances, but this timestamp belongs to one instance.
      /// </summary>
      protected DateTime                                          proc_errors_dt = System.DateTime.MinValue;

      protected RCWorkContext   wc;
      /// <summary>
      /// Used for the SMTP config reads, the duplicate and root checks on responses, and the s_211p
      /// queries and updates.
      /// </summary>
      protected PsDb            db_conn;
      protected RC211Config   f_conf;

      /// <summary>
      /// These four lists stay empty until set_notify_list fills them. Until then, every send loop
      /// below runs zero times.
      /// </summary>
      protected List<RCNotifyFns211> notifyes_in_errors = new List<RCNotifyFns211>();
      protected List<RCNotifyFns211> notifyes_out_errors = new List<RCNotifyFns211>();
      protected List<RCNotifyFns211> notifyes_in_info = new List<RCNotifyFns211>();
      protected List<RCNotifyFns211> notifyes_out_info = new List<RCNotifyFns211>();


      /// <summary>
      /// Puts each entry into one of the four lists by its sub-type. Calling this again appends
      /// again, so an entry passed twice sits in a list twice and gets each notice twice.
      /// </summary>
      public void set_notify_list(List<RCNotify> notifyes)
      {
         for (int i = 0; i < notifyes.Count; i++)
            {
            // The as cast gives null for notify entries of other types, so those are skipped.
            RCNotifyFns211 notify_entry = notifyes[i] as RCNotifyFns211;
            if (notify_entry != null)
               {
               if (notify_entry.not_sub_type == RCNotifyFns211Type.NOTIFY_FNS_211_IN_ERR)
                  notifyes_in_errors.Add(notify_entry);

               if (notify_entry.not_sub_type == RCNotifyFns211Type.NOTIFY_FNS_211_IN_INFO)
                  notifyes_in_info.Add(notify_entry);

               if (notify_entry.not_sub_type == RCNotifyFns211Type.NOTIFY_FNS_211_OUT_ERR)
                  notifyes_out_errors.Add(notify_entry);
               if (notify_entry.not_sub_type == RCNotifyFns211Type.NOTIFY_FNS_211_OUT_INFO)
                  notifyes_out_info.Add(notify_entry);
               }
            }
      }


      /// <summary>
      /// in_req_raw_list holds every response parsed in the last scan. in_req_new_cache_list holds
      /// only those that passed the database checks and were copied to the in cache.
      /// process_es_in_dir replaces both at its start.
      /// </summary>
      protected List<Es211pInSmevResp> in_req_raw_list = new List<Es211pInSmevResp>();
      protected List<Es211pInSmevResp> in_req_new_cache_list = new List<Es211pInSmevResp>();
     
      public void send_notifyes_on_out_proc_errors(List<REventRuleFileError> errors_list)
      {
         // The config is read fresh on every call, so turning the noter off takes effect without
         // rebuilding the context.
         RCSmtpNoterConfig sc = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();
         if (sc.noter_on == false)
            return;

         for (int i = 0; i < notifyes_out_errors.Count; i++)
            {
            notifyes_out_errors[i].send_on_out_request_errors(sc, errors_list);
            }
      }


      /// <summary>
      /// Grows with each successful process_es_out, and nothing in this class clears it. The method
      /// below therefore sends every request processed since construction.
      /// </summary>
      protected List<Es211pOutSmevReq> out_succ_responses = new List<Es211pOutSmevReq>();
      public void send_notifyes_on_out_processed()
      {
         RCSmtpNoterConfig sc = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();
         if (sc.noter_on == false)
            return;

         for (int i = 0; i < notifyes_out_info.Count; i++)
            {
            notifyes_out_info[i].send_on_out_request_sent(sc, out_succ_responses);
            }
      }

      protected string     sess_guid = "";
      /// <summary>
      /// base_dir is prog_dir plus \p211. The two cache folders below it get a timestamp and a guid
      /// per instance, as set in init_dirs.
      /// </summary>
      protected string     base_dir = "";
      protected string     cache_in_dir = "";
      protected string     cache_out_dir = "";

      /// <summary>
      /// init_dirs runs here, so the cache folders exist before any process call. If a folder
      /// cannot be created, the constructor throws.
      /// </summary>
      public Cb211pContext(
         PsDb                         db_c,
         string                       prog_dir, // папка в которой располагается .exe файл программы
         RCWorkContext                _wc
         )
      {
         this.wc = _wc;
         this.db_conn = db_c;

         f_conf = new RC211Config();

         init_dirs(prog_dir);
      }


      /// <summary>
      /// Returns true when the envelope is written and the data is stored. Any exception is caught
      /// and turned into file_proc_error text with false: a missing output folder, a copy failure,
      /// or a parse or envelope error. On failure, info_msg stays empty and was_emul stays false.
      /// </summary>
      public bool process_es_out(
         string         source_es_path, 
         string         id_system, 
         string         res_dir_path, 
         out bool       was_emul, 
         out string     info_msg,
         out string     file_proc_error)
      {
         bool            ret_value = false;
         was_emul = false;
         string          file_name = System.IO.Path.GetFileName(source_es_path);
         string          tmp_src_path = System.IO.Path.Combine(this.cache_out_dir, file_name);
         info_msg = "";
         // The path is normalized before the existence check, and the same normalized form is what
         // make_cba_file receives.
         res_dir_path = file_utils.complete_dir_path(res_dir_path);
         try
            {
            if (!Directory.Exists(res_dir_path))
               throw new Exception("Путь к папке выгрузки конверта сообщения - не доступен: " + res_dir_path);

            // The parse works on a copy in this session's out cache. A same-named file from
            // earlier in the session is overwritten.
            File.Copy(source_es_path, tmp_src_path, true);
            Es211pOutSmevReq  es_out = new Es211pOutSmevReq(tmp_src_path);
            string            emsg;
            if (es_out.parse_es_data(out emsg) == false)
               throw new Exception(emsg);

            // The steps run in a fixed order: copy, parse, create id, write envelope, store in
            // database. A failure stops the later steps. If flush_db_data throws, the envelope
            // file has already been written to res_dir_path.
            es_out.create_smev_id();

            if (es_out.make_cba_file(res_dir_path, id_system, out emsg) == false)
               throw new Exception(emsg);

            es_out.flush_db_data(this.db_conn);

            // Set here after the database write and in the catch, so every path assigns the out
            // parameter.
            file_proc_error = "";
            if (es_out.is_emulation_test_file() == true)
               {
               was_emul = true;
               info_msg = "Обработан тестовый эмуляционный запрос " + flow_name_short + " (ZAPRAVKRequest) " + file_name + ".\r\n" +
                  "Файл конверта выложен по пути: " + es_out.smev_cba_path;
               }
            else
               info_msg = "Обработан файл запроса " + flow_name_short + "  " + file_name + ".\r\n" +
                  "Файл конверта выложен по пути: " + es_out.smev_cba_path;

            // Only successful requests are added, emulation test files included.
            out_succ_responses.Add(es_out);

            ret_value = true;
            }
         catch (Exception exc)
            {
            file_proc_error = "Ошибка обработки входного файла " + file_name + ": " + exc.Message;
            ret_value = false;
            }
         return ret_value;
      }

      /// <summary>
      /// Returns entries in the order they were queued during the last process_es_in_dir, removing
      /// each one. When the queue is empty it returns false with es null.
      /// </summary>
      public bool get_next_processed_es(out Es211pInSmevResp es)
      {
         es = null;
         if (this.in_req_new_cache_list.Count > 0)
            {
            es = in_req_new_cache_list[0];
            in_req_new_cache_list.RemoveAt(0);
            return true;
            }
         return false;
      }

      /// <summary>
      /// Keyed by reply_to_client_id. A later reject file with the same key overwrites the earlier
      /// one, so only one reject per client id is kept.
      /// </summary>
      protected SortedList<string, Cb440InSmevFileEnumerator.CbaRejectResponse>   in_response_list = new SortedList<string, Cb440InSmevFileEnumerator.CbaRejectResponse>();

      /// <summary>
      /// Returns true with in_es_uv set for a response, or true with reject_response set for a
      /// reject. It returns false otherwise, including when the XML fails to load; that exception
      /// is logged. Both outputs stay null on false.
      /// </summary>
      protected bool try_parse_in_cba_file(string in_cba_path, out Es211pInSmevResp in_es_uv, out Cb440InSmevFileEnumerator.CbaRejectResponse reject_response)
      {
         in_es_uv = null;
         reject_response = null;

         string            zapros_id = "";
         string            response_date_s = "";
         string            response_num = "";

         string            temp_client_id = "";
         string            smev_client_id = "";
         string            smev_message_id = "";
         string            smev_sending_date = "";


         try
            {
            System.Xml.XmlDocument tmp = new System.Xml.XmlDocument();
            tmp.Load(in_cba_path);

            DateTime msg_send_date = DateTime.MinValue;

            // A file with no replyToClientId element is dropped before any other check.
            System.Xml.XmlNodeList xnl = tmp.GetElementsByTagName("replyToClientId", "*");
            if (xnl.Count > 0)
               smev_client_id = xnl[0].InnerText.Trim();
            else
               return false;

            xnl = tmp.GetElementsByTagName("clientId", "*");
            if (xnl.Count > 0)
               temp_client_id = xnl[0].InnerText.Trim();

            // Only the direct element children of the first smevMetadata are searched.
            // smev_message_id stays empty if MessageId is absent.
            xnl = tmp.GetElementsByTagName("smevMetadata", "*");
            if (xnl.Count > 0)
               {
               foreach (System.Xml.XmlNode xn in xnl[0].ChildNodes)
                  {
                  if (xn.NodeType == System.Xml.XmlNodeType.Element)
                     {
                     if (xn.LocalName == "MessageId")
                        smev_message_id = xn.InnerText.Trim();
                     }
                  }
               }

            // Only the first 10 characters are read as a date, and only when the text is longer
            // than 10. Example: a sending date of the 1st plus 20 days is the 21st; if now is
            // later, the file returns false. A SendingDate of 10 characters or fewer skips the age
            // check, but its text is still stored.
            xnl = tmp.GetElementsByTagName("SendingDate", "*");
            if (xnl.Count > 0)
               {
               string smev_sending_date_str = xnl[0].InnerText.Trim();
               if (smev_sending_date_str.Length > 10)
                  {
                  msg_send_date = xml_utils.read_date_time_type3(smev_sending_date_str.Substring(0, 10));
                  if (msg_send_date.AddDays(cba_kvit_20_days_active) < DateTime.Now)
                     return false;
                  }
               smev_sending_date = smev_sending_date_str;
               }
            else
               return false;


            // Exactly one response element leads to the response branch. If it lacks the namespace
            // value or the request id, execution falls through to the final return false, and
            // rejects are not checked.
            xnl = tmp.GetElementsByTagName("ZAPRAVKResponse", "*");
            string res_name = "";
            if (xnl.Count == 1)
               {
               foreach (System.Xml.XmlAttribute xa in xnl[0].Attributes)
                  {
                  // res_name only needs to be non-empty: any attribute value with this prefix,
                  // such as a namespace declaration, satisfies it.
                  if (xa.Value.Trim().StartsWith("urn://x-artefacts-fns-zapravk/root/314-07/"))
                        res_name = xa.Value.Trim();
                  // Both the local and the qualified attribute name are compared, so prefixed and
                  // unprefixed attributes match.
                  if (xa.LocalName == "ИдЗапрос" || xa.Name == "ИдЗапрос")
                     zapros_id = xa.Value.Trim();
                  if (xa.LocalName == "ДатаОтв" || xa.Name == "ДатаОтв")
                     response_date_s = xa.Value.Trim();
                  if (xa.LocalName == "НомОтв" || xa.Name == "НомОтв")
                     response_num = xa.Value.Trim();
                  }
               if (res_name != "" && zapros_id != "")
                  {
                  in_es_uv = new Es211pInSmevResp(
                     in_cba_path, smev_client_id, temp_client_id, smev_message_id, smev_sending_date, zapros_id);
                  // doc_dt is set only when the response date attribute is present; otherwise it
                  // keeps whatever the constructor gave it.
                  if (response_date_s != "")
                     in_es_uv.doc_dt = xml_utils.read_date_time_type1(response_date_s);
                  in_es_uv.num_response = response_num;
                  return true;
                  }
               }
            else
               {
               //<rejects>
               //	<code>014640011</code>
               //	<description>Получен невалидный запрос в СМЭВ</description>
               //</rejects>
               xnl = tmp.GetElementsByTagName("rejects", "*");
               // Rejects are looked for only when there are zero or several response elements.
               if (xnl.Count > 0)
                  {
                  System.Xml.XmlNode reject_node = xnl[0];
                  string err_st_descr = "";
                  string err_st_code = "";
                  for (int i = 0; i < reject_node.ChildNodes.Count; i++)
                     {
                     // A child of rejects that is not an element, such as a comment, makes this
                     // cast throw. The catch below logs it, and the file counts as unparsed.
                     System.Xml.XmlElement child_entry = (System.Xml.XmlElement) reject_node.ChildNodes[i];
                     // Contains also matches prefixed names such as ns:code. If several children
                     // match, the last one wins.
                     if (child_entry.Name.Contains("code") == true)
                        err_st_code = child_entry.InnerText.Trim();
                     if (child_entry.Name.Contains("description") == true)
                        err_st_descr = child_entry.InnerText.Trim();
                     }
                  // Example: code X and description Y give "X - Y". With only one of them present,
                  // the text is that one alone; with neither, it is empty.
                  string    err_st_msg = err_st_code;
                  if (err_st_msg != "" && err_st_descr != "")
                     err_st_msg += " - ";
                  err_st_msg += err_st_descr;

                  reject_response = new Cb440InSmevFileEnumerator.CbaRejectResponse(
                     in_cba_path, smev_client_id, err_st_msg, smev_sending_date);
                  return true;
                  }
               return false;
               }
            }
         catch (Exception exc)
            {
            // Exceptions are logged and not rethrown, so one bad file does not stop the scan.
            new REvent(exc).log();
            }
         return false;
      }

      /// <summary>
      /// Returns true only if at least one new response was cached. It also returns false on a
      /// critical error, so callers must check critical_msg to tell the two apart. Warnings go to
      /// warn_msg_list.
      /// </summary>
      public bool process_es_in_dir(
         string                     in_cba_path,
         out List<string>           warn_msg_list,
         out string                 critical_msg)
      {
         bool                 have_new_res = false;
         warn_msg_list = new List<string>();

         critical_msg = "";
         // All three collections are reset, so the results describe only this scan. If the folder
         // is missing, they stay empty.
         in_req_raw_list = new List<Es211pInSmevResp>();
         in_req_new_cache_list = new List<Es211pInSmevResp>();
         in_response_list = new SortedList<string, Cb440InSmevFileEnumerator.CbaRejectResponse>();

         string      local_mask = "";
         string      net_in_cba_path = "";
         // Only the folder part is used afterwards. The scan itself always uses the *.xml mask at
         // the top level.
         file_utils.split_long_mask_for_short(in_cba_path, out net_in_cba_path, out local_mask);

         in_cba_path = net_in_cba_path;
         if (!Directory.Exists(in_cba_path))
            {
            critical_msg = "Нет доступа к папке - " + in_cba_path + "!";
            return false;
            }

         DateTime                 start_time = DateTime.Now;
         try
            {
            
            // Files are scanned in the order returned by get_files_in_folder_by_cr_date.
            string[]          full_path_list = file_utils.get_files_in_folder_by_cr_date(in_cba_path, "*.xml", SearchOption.TopDirectoryOnly, 20000);
            for (int i = 0; i < full_path_list.Length; i++)
               {
               Cb440InSmevFileEnumerator.CbaRejectResponse    reject_response = null;
               Es211pInSmevResp                               in_es_res = null;

               if (try_parse_in_cba_file(full_path_list[i], out in_es_res, out reject_response) == true)
                  {
                  if (reject_response != null)
                     in_response_list[reject_response.reply_to_client_id] = reject_response;
                  else if(in_es_res != null)
                     in_req_raw_list.Add(in_es_res);
                  }
               // The elapsed time is checked at i = 20, 40 and so on, never at 0. Once
               // TrGlobal.cba_scan_timeout_sec is exceeded, the loop stops, and unread files wait
               // for a later scan.
               if ((i % cba_kvit_20_days_active) == 0 && i > 0)
                  {
                  if ((DateTime.Now - start_time).TotalSeconds > TrGlobal.cba_scan_timeout_sec) 
                     break;
                  }
               }
            }
            catch (Exception exc)
            {
            // Partial results are dropped, so a failed scan hands nothing to get_next_processed_es
            // or process_reject_responces.
            in_req_raw_list = new List<Es211pInSmevResp>();
            in_req_new_cache_list = new List<Es211pInSmevResp>();
            in_response_list = new SortedList<string, Cb440InSmevFileEnumerator.CbaRejectResponse>();
            critical_msg = "При сканировании папки входящих конвертов произошла ошибка: " + exc.Message;
            return false;
            }

         DateTime       end_time = DateTime.Now;
         System.TimeSpan  ts = end_time - start_time;
        
         bool              create_mess;
         // The scan time is recorded in the shared statistics, and create_mess decides whether the
         // cleanup warning is added.
         TrGlobal.dir_check_stat_data.add_cba_in_dir_211_statistics(ts.TotalSeconds, out create_mess);
         if (create_mess)
            warn_msg_list.Add("Папка расположенная по адресу " + in_cba_path + " требует очистки - удалите наиболее " +
               " старые по дате создания файлы");

         try
            {
            // Each parsed response takes one of three paths. If it is already in the database, it
            // is skipped silently. If it is new and its root request is found, it is copied to the
            // in cache and queued. If it is new and its root is missing, it gets an error message
            // and a notice.
            foreach (Es211pInSmevResp zpr in in_req_raw_list)
               {
               if (zpr.check_es_in_db(db_conn) == false)
                  {
                  if (zpr.check_root_es_in_db(db_conn) == true)
                     {
                     have_new_res = true;
                     string msg_file_name = System.IO.Path.GetFileName(zpr.smev_tran_cba_path);
                     zpr.tmp_cache_f_path = System.IO.Path.Combine(this.cache_in_dir, msg_file_name);
                     // The copy overwrites a same-named file already in the in cache. Consumers
                     // read tmp_cache_f_path, not the network path.
                     File.Copy(zpr.smev_tran_cba_path, zpr.tmp_cache_f_path, true);
                     in_req_new_cache_list.Add(zpr);
                     }
                  else
                     {
                     string err_msg = "Обнаружен входящий ответ по СМЭВ " + flow_name_short + ", но исходный запрос не найден в БД - " + zpr.zapros_id;
                     zpr.proc_in_error_msg = err_msg;
                     // The response is not queued. It is parsed again on later scans while the
                     // file stays and is under 20 days old; whether another mail goes out then
                     // depends on add_cache_str.
                     notify_entry_on_new_error_response(zpr, err_msg);
                     }
                  }
               }
            }
         catch (Exception exc)
            {
            // Queued entries are dropped here, but files already copied into the in cache stay on
            // disk.
            in_req_raw_list = new List<Es211pInSmevResp>();
            in_req_new_cache_list = new List<Es211pInSmevResp>();
            in_response_list = new SortedList<string, Cb440InSmevFileEnumerator.CbaRejectResponse>();
            critical_msg = "При сканировании папки входящих конвертов произошла ошибка: " + exc.Message;
            return false;
            }
         return have_new_res;
      }


      /// <summary>
      /// неожиданное исключение - отдельное письмо, уведомление о соощении с провайдера, прочтение 
      /// сообщений (провайдер, исходящее письмо) - одно письмо 
      /// ошибка выгрузки клиента, ошибка выгрузки позиции в клиентской выгрузке - одно письмо
      /// </summary>
      /// <param name="exc"></param>
      public void notify_entry_on_error_exception(System.Exception exc)
      {
         // The message includes the full exc.ToString() text, and that text is the cache key given
         // to add_cache_str. Mail goes out only when add_cache_str returns true.
         RCSmtpNoterConfig sc = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();
         if (sc.noter_on == false)
            return;

         List<string>      messages = new List<string>();
         string            msg_with_excep = "Возникло исключение - " + exc.Message + "\r\nПолный дамп исключения: " + exc.ToString();
         messages.Add(msg_with_excep);

         if (base_utils.add_cache_str(proc_errors, msg_with_excep, ref proc_errors_dt) == true)
            {
            for (int i = 0; i < notifyes_in_errors.Count; i++)
               notifyes_in_errors[i].send_on_in_warnings(sc, messages);
            }
      }

      public void notify_entry_on_out_base_exception(System.Exception exc)
      {
         // There is no add_cache_str gate here, so each call sends. Each recipient receives the
         // exception object itself.
         RCSmtpNoterConfig sc = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();
         if (sc.noter_on == false)
            return;

         List<string>      messages = new List<string>();
         string            msg_with_excep = "Возникло исключение - " + exc.Message + "\r\nПолный дамп исключения: " + exc.ToString();
         messages.Add(msg_with_excep);

         for (int i = 0; i < notifyes_out_errors.Count; i++)
            notifyes_out_errors[i].send_on_out_exception_error(sc, exc);
      }



      public void notify_entry_on_error_message(string err_msg)
      {
         RCSmtpNoterConfig sc = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();
         if (sc.noter_on == false)
            return;

         // This uses the same shared cache gate as the exception notifier, keyed by the raw error
         // text.
         if (base_utils.add_cache_str(proc_errors, err_msg, ref proc_errors_dt) == true)
            {
            List<string> messages = new List<string>();
            messages.Add(err_msg);

            for (int i = 0; i < notifyes_in_errors.Count; i++)
               notifyes_in_errors[i].send_on_in_warnings(sc, messages);
            }
      }

      public void notify_entry_on_new_response(Es211pInSmevResp new_response_message)
      {
         // No cache gate: each call sends to every in-info recipient.
         RCSmtpNoterConfig sc = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();
         if (sc.noter_on == false)
            return;

         for (int i = 0; i < notifyes_in_info.Count; i++)
            notifyes_in_info[i].send_on_new_response_received(sc, new_response_message);
      }

      public void notify_entry_on_new_error_response(Es211pInSmevResp new_response_message, string err_msg)
      {
         // The warning below is logged only after the config check, so with the noter off nothing
         // is logged either.
         RCSmtpNoterConfig sc = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();
         if (sc.noter_on == false)
            return;

         string            log_msg = "При обработке ответа " + new_response_message.get_short_es_info() + " возника ошибка: " + err_msg;
         string            notify_msg = "При обработке ответа возникла ошибка:\r\n " + new_response_message.get_full_es_info();
         new REventContext(this.wc, ELogLevel.UA_LOG_WARN, log_msg, notify_msg).log();

         // The cache key is notify_msg, built from the full response info, so different responses
         // with the same error text are gated separately.
         if (base_utils.add_cache_str(proc_errors, notify_msg, ref proc_errors_dt) == true)
            {
            for (int i = 0; i < notifyes_in_errors.Count; i++)
               notifyes_in_errors[i].send_on_in_error(sc, new_response_message);
            }
      }


      /// <summary>
      /// Called only from process_reject_responces, once per request it has just marked as faulted.
      /// </summary>
      protected void notify_entry_on_reject(Es211pOutSmevReq rejected_req)
      {
         RCSmtpNoterConfig sc = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();
         if (sc.noter_on == false)
            return;

         for (int i = 0; i < notifyes_out_errors.Count; i++)
            notifyes_out_errors[i].send_on_rejected_responses(sc, rejected_req);
      }

      /// <summary>
      /// Must run after process_es_in_dir, and returns false at once when that scan found no
      /// rejects. Every outgoing request matched by a reject is flagged as faulted in s_211p, then
      /// reloaded and announced to the out-error recipients.
      /// </summary>
      public bool process_reject_responces(out List<string>      warn_msg_list)
      {
         List<int>            rejected_es = new List<int>();
         warn_msg_list = new List<string>();
         List<string>         rejected_msgs = new List<string>();
         List<string>         rejected_pathes = new List<string>();
         bool rj = false;

         if (this.in_response_list.Count == 0)
            return false;

         // The window is compared by date: strictly after 20 days ago, up to and including today.
         // Example: on the 21st, a request created on the 1st is excluded and one created on the
         // 2nd is included.
         DateTime             start_out_dt = DateTime.Now.AddDays(-20);
         NpgsqlDataReader     rdr_raw = null;
         // NOT smev_send_fault excludes requests marked in earlier runs. Calling this again after
         // the same scan therefore finds no new matches.
         db_conn.do_exec_query("SELECT doc_date, es_id, id_zapros, smev_client_id " +
            " FROM s_211p WHERE es_type = " + ((int)Es211pOutSmevReq.EsTypeEnumerator.RequestOut).ToString() +
            " AND Date(dt_create) > " + sql_utils.DateTime_ToSqlDateStr(start_out_dt, true) +
            " AND Date(dt_create) <= " + sql_utils.DateTime_ToSqlDateStr(DateTime.Now, true) +
            " AND NOT smev_send_fault" +
            " ORDER BY es_id", out rdr_raw, true, true);

         while (rdr_raw.Read())
            {
            int       es_id = (int)rdr_raw["es_id"];
            string         smev_client_id = rdr_raw["smev_client_id"] as string;

            string        zapros_id = rdr_raw["id_zapros"] as string;
            DateTime          doc_date = (DateTime) rdr_raw["doc_date"];
            // A match means the request's smev_client_id equals the reply-to client id of a reject
            // file.
            if (this.in_response_list.ContainsKey(smev_client_id))
               {
               // rejected_es, rejected_msgs and rejected_pathes are filled together, so index i
               // refers to the same request in all three.
               rejected_es.Add(es_id);
               warn_msg_list.Add("Запрос от " + doc_date.ToShortDateString() + " с ИдЗапрос='" + zapros_id + "' от " + doc_date.ToShortDateString() +
                  "  получил СМЭВ RejectResponse: " + in_response_list[smev_client_id].err_st_msg);
               rejected_msgs.Add(in_response_list[smev_client_id].err_st_msg);
               rejected_pathes.Add(in_response_list[smev_client_id].full_response_path);

               rj = true;
               }
            }
         rdr_raw.Close();

         // The updates run only after the reader is fully read and closed.
         for (int i = 0; i < rejected_es.Count; i++)
            db_conn.do_command_query("UPDATE s_211p SET smev_send_fault=true WHERE es_id=" + rejected_es[i].ToString(), true, true);

         List<Es211pOutSmevReq>    rejected_reqs = new List<Es211pOutSmevReq>();
         for (int i = 0; i < rejected_es.Count; i++)
            {
            rdr_raw = null;
            // Each flagged row is reread whole to build the request object. A row that is no
            // longer found is skipped, but the index i still pairs the message with the right
            // es_id.
            db_conn.do_exec_query("SELECT * FROM s_211p WHERE es_id=" + rejected_es[i].ToString(), out rdr_raw, true, true);
            if (rdr_raw.Read())
               {
               rejected_reqs.Add(new Es211pOutSmevReq(rdr_raw));
               rejected_reqs.Last()._rejected_error_msg = rejected_msgs[i];
               rejected_reqs.Last()._rejected_full_response_path = rejected_pathes[i];
               }
            rdr_raw.Close();
            }

         for (int i = 0; i < rejected_reqs.Count; i++)
            this.notify_entry_on_reject(rejected_reqs[i]);
         return rj;
      }

      /// <summary>
      /// Example: for prog_dir C:\app, base_dir becomes C:\app\p211, with subfolders named in_ or
      /// out_ plus a yyyy_MM_dd_HH_mm_ss_ timestamp and a guid. The base folder is created when it
      /// does not exist, and the two cache folders are new each time.
      /// </summary>
      protected void init_dirs(string prog_dir)
      {
         // для отдельной сессии создаётся свой каталог!
         this.sess_guid = base_utils.create_file_guid();

         this.base_dir = prog_dir + "\\p211";

         if (!Directory.Exists(this.base_dir))
            Directory.CreateDirectory(this.base_dir);

         this.cache_in_dir = this.base_dir + "\\in_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_") + base_utils.create_file_guid();
         Directory.CreateDirectory(this.cache_in_dir);

         this.cache_out_dir = this.base_dir + "\\out_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_") + base_utils.create_file_guid();
         Directory.CreateDirectory(this.cache_out_dir);

         // Cleanup runs right after this session's folders are created, so it sees them too. Any
         // clear_tmp_files failure is logged, not thrown.
         this.clear_tmp_files();
      }


      public void clear_tmp_files()
      {
         try
            {
            string      fs_emsg = "";
            // Both calls use the same age of 20 and differ only in the in_ or out_ prefix of the
            // subfolders they target.
            file_utils.clear_subfolder_older(this.base_dir + "\\", cba_kvit_20_days_active, "in_", out fs_emsg);
            if (fs_emsg != "")
               new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки папки кэша для " + Cb211pContext.flow_name_short, fs_emsg);

            file_utils.clear_subfolder_older(this.base_dir + "\\", cba_kvit_20_days_active, "out_", out fs_emsg);
            if (fs_emsg != "")
               new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки папки кэша для " + Cb211pContext.flow_name_short, fs_emsg);
            }
         catch (Exception es)
            {
            // Any exception during cleanup is logged as a system warning, so cleanup never stops
            // the constructor.
            new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка:" + es.Message, "").log();
            }
      }
   }
}
