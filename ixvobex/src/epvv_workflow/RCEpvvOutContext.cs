/*
 * Packages outgoing files into messages and records each batch as a send request in the database.
 * A caller builds the context, which prepares the shared cache folder and keeps the error
 * notifications. The caller may then call set_correlation_guid_search_mask to fix a correlation
 * GUID, or a file holding one, before calling process_files_out. That method copies the inputs
 * into a fresh cache folder, then either wraps an existing .rc.env message or builds a new
 * envelope, and passes the result to add_files_to_epvv, which inserts a tr_requests row. Failures
 * return false with a message, and most of them also go through process_error to send
 * notifications.
 */
using ixvobex;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using RcTranCore;
using System.Xml.Serialization;
using rc_tran;

namespace epvv_workflow
{
    class RCEpvvOutContext
    { 
        protected PsDb db_conn;
        protected RCWorkContext work_context;
        /// <summary>
        /// Holds only the notifications whose sub type is NOTIFY_EPVV_OUT_BASIC_ERROR, picked out
        /// in the constructor; process_error sends through each of them.
        /// </summary>
        protected List<RCNotifyEpvv> err_send_epvv_notifyes = new List<RCNotifyEpvv>();      

        /// <summary>
        /// Node name used when a send request gives no node of its own; it is also passed to error
        /// notifications.
        /// </summary>
        protected string      base_acc_name = "";
        
        /// <summary>
        /// Set by set_correlation_guid_search_mask; add_files_to_epvv falls back to it when the
        /// caller passes an empty correlation value.
        /// </summary>
        protected string      found_correlation_id = "";
        /// <summary>
        /// Non-empty once the correlation mask could not be resolved; process_files_out then fails
        /// the whole batch before doing any work.
        /// </summary>
        protected string      was_found_correlation_id_error_message = "";
        /// <summary>
        /// Path of the file whose content gave the correlation GUID; process_files_out leaves this
        /// file out of the message.
        /// </summary>
        protected string      was_found_correlation_id_file = "";

        protected string base_cache_dir = "";
        /// <summary>
        /// Folder made for the current call by create_new_cache_dir; the envelope and input-file
        /// subfolders are created inside it.
        /// </summary>
        protected string out_cache_dir = "";

        /// <summary>
        /// Static, so the hourly clean-up of the cache root is shared by every instance in the
        /// process rather than done per context.
        /// </summary>
        static protected DateTime base_cache_dir_clear_last_time = DateTime.MinValue;

        /// <summary>
        /// Construction already touches the file system: init_dirs creates the cache root and may
        /// clear it, and it throws if the root cannot be created.
        /// </summary>
        public RCEpvvOutContext(PsDb _db_c, string _prog_dir, RCWorkContext _wc, string _acc_name, List<RCNotify> _notifications)
        {
            db_conn = _db_c;
            work_context = _wc;
            base_acc_name = _acc_name;
            init_dirs(_prog_dir);

            for (int i = 0; i < _notifications.Count; i++)
            {
                RCNotifyEpvv en = _notifications[i] as RCNotifyEpvv;
                if (en != null)
                {
                    if (en.not_sub_type == RCNotifyEpvvType.NOTIFY_EPVV_OUT_BASIC_ERROR)
                        err_send_epvv_notifyes.Add(en);
                }
            }
        }

        protected string create_new_cache_dir()
        {
            // The folder name joins a timestamp with one-second resolution and the
            // create_file_guid value, so two calls in the same second differ only by that value.
            string st_number = base_utils.create_file_guid();
            string st_dt = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_");

            out_cache_dir = base_cache_dir + "\\" + st_dt + st_number;
            Directory.CreateDirectory(out_cache_dir);

            // Checking existence after creation turns a silent failure into an exception, which
            // process_files_out reports for all files.
            if (!Directory.Exists(out_cache_dir))
                                throw new SystemException("Не удалось инициализировать папку \"" + out_cache_dir + "\"");

            return out_cache_dir;
        }

        protected void init_dirs(string _prog_data_dir)
        {
            base_cache_dir = _prog_data_dir + "\\vpbr_out_msg_cache";
            if (!Directory.Exists(base_cache_dir))
            {
                Directory.CreateDirectory(base_cache_dir);
            }

            if (!Directory.Exists(base_cache_dir))
                throw new SystemException("Не удалось инициализировать папку \"" + base_cache_dir + "\"");

            // Clean-up runs for the first context in the process and afterwards at most once per
            // hour. For example, after a clear at 10:00, a context built at 10:30 skips it and one
            // built at 11:01 runs it.
            bool bl_to_clear = false;
            if (base_cache_dir_clear_last_time == DateTime.MinValue)
            {
                bl_to_clear = true;
            }
            else if ((base_cache_dir_clear_last_time.AddHours(1)) < DateTime.Now)
            {
                bl_to_clear = true;
            }
            
            if (bl_to_clear)
            {
                // The time is recorded before clearing, so a failed clean-up is not retried until
                // the next hour.
                base_cache_dir_clear_last_time = DateTime.Now;

                string st_er = "";
                //очищаем папку кэша, но оставляем ее последние 20 подпапок
                file_utils.clear_subfolder_older(base_cache_dir + "\\", 20, "", out st_er);

                // A clean-up error is only logged as a warning, and construction continues.
                if (st_er != "")
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки временной папки для vpbr_out_msg_cache", st_er);
            }
        }

        //------------------------------
        static public bool is_st_guid(string st_mask)
        {
            // Counts letters and digits and skips whitespace; any other character except '-'
            // rejects the string at once. The result is true only for exactly 32 counted
            // characters. '3f2504e0-4f89-11d3-9a0c-0305e82c3301' passes with 32 plus four hyphens,
            // and so would the same digits without hyphens. Hyphen positions are not checked, and
            // any letter counts, not just hex ones. Null or empty input gives a count of 0 and
            // false.
            int i_count = 0;

            if (!string.IsNullOrEmpty(st_mask))
            {
                for (int i = 0; i < st_mask.Length; i++)
                {
                    if (char.IsWhiteSpace(st_mask[i]) == false)
                    {
                        if (char.IsLetterOrDigit(st_mask[i]) == false &&
                            st_mask[i] != '-')
                        {
                            return false;
                        }
                        else if (char.IsLetterOrDigit(st_mask[i]))
                        {
                            i_count++;
                        }
                    }
                }
            }

            if (i_count == 32)
                return true;

            return false;
        }

        //--------------------------------------
        static public bool is_correlation_guid_is_file_mask(string st_mask)
        {
            // Counts as a file mask when it holds a dot or a backslash, or both '<' and '>'. So
            // 'corr.txt' qualifies, while 'abc' or a lone '<' does not.
            if (string.IsNullOrEmpty(st_mask))
                return false;

            bool bl_dot = false;
            bool bl_back_slash = false;
            bool bl_open = false;
            bool bl_close = false;

            for (int i = 0; i < st_mask.Length; i++)
            {
                if (st_mask[i] == '.') bl_dot = true;
                if (st_mask[i] == '<') bl_open = true;
                if (st_mask[i] == '>') bl_close = true;
                if (st_mask[i] == '\\') bl_back_slash = true;
            }
            if (((bl_close && bl_open)) || bl_dot || bl_back_slash)
                return true;

            return false;
        }

        //--------------------------------------------------
        protected string read_guid_from_txt_file (string f_path)
        {
            // The whole file is read and trimmed, so surrounding spaces or blank lines are
            // allowed. Letter case is kept, unlike a GUID passed directly, which is lower-cased.
            string content = File.ReadAllText(f_path);

            content = content.Trim();
            if (!is_st_guid(content))
                throw new Exception("содержимое не является GUID");

            return content;
        }

        //--------------------------------------------------
        public void set_correlation_guid_search_mask(string st_mask)
        {
            // There are three outcomes. A GUID string is stored directly, a file mask is resolved
            // to a file whose content is the GUID, and anything else, including null or empty
            // input, records an error. Errors are stored rather than thrown and surface on the
            // next process_files_out call.
            if (!is_st_guid(st_mask))
            {
                if (is_correlation_guid_is_file_mask(st_mask))
                {
                    //это маска какого-то файла
                    //этапы: 1 поиск по маске 2 загрузка содержимого

                    bool bl_have_search_file = false;
                    
                    try
                    {
                        // Date/time variables in the mask are substituted before the file search.
                        st_mask = RCStrProcessor.apply_date_time_vars_in_mask(st_mask, null, -1, default(DateTime?));

                        string[] arr__res_files = file_utils.search_files_mask_light(st_mask);
                        if (arr__res_files.Length == 0)
                            throw new Exception("не найдено файлов по маске - " + st_mask);

                        // Set only once a file is found, so the catch can tell a search failure
                        // from a read or format failure.
                        bl_have_search_file = true;
                        // When several files match the mask, only the first one is read.
                        found_correlation_id = read_guid_from_txt_file(arr__res_files[0]);
                        was_found_correlation_id_file = arr__res_files[0];
                    }
                    catch (Exception ex)
                    {
                        if(!bl_have_search_file)
                        {
                            was_found_correlation_id_error_message = "Ошибка поиска файла ID связанной цепочки - " + ex.Message;
                        }
                        else
                        {
                            was_found_correlation_id_error_message = "Ошибка чтения файла ID связанной цепочки или его формата - " + ex.Message;
                        }
                    }
                }
                else
                {
                    was_found_correlation_id_error_message = "параметр -ID связанной цепочки сообщений - неизвестный формат.";
                }
            }
            else
            {
                // Only this direct path lower-cases the GUID.
                found_correlation_id = st_mask.ToLower().Trim();
            }
        }

        //--------------------------------------------------------
        public string get_correlation_guid_file()
        {
            // Empty unless a mask resolved to a file whose content was a valid GUID.
            return was_found_correlation_id_file;
        }

        //-----------------------------------------------------------------------------
        protected long add_files_to_epvv(List<string> file_pathes,
                                  string _subj, string _task, string local_node, string local_corr_guid,
                                  out string info_report)
        {
            info_report = "";
            long i_req_id = -1;
            // A task like '[T123] Send report' is cut to 'T123': IndexOf("] ") gives 5, and
            // Substring(1, 4) takes the text between the brackets. Text that does not start with
            // '[' is used whole, and '[]' leaves an empty task, which throws below.
            _task = _task.Trim();
            int i = _task.IndexOf("] ");
            if (i == -1) i = _task.IndexOf("]");
            if (i > 0 && _task.StartsWith("["))
            {
                _task = _task.Substring(1, i - 1); //выделяем код задачи при необходимости
            }

            if (_task == "")
                throw new SystemException("Не правильно задан параметр - задача!");

            string st_node_name = "";
            if (local_node != "")
                st_node_name = local_node;
            else
                st_node_name = base_acc_name;

            //название ячейки состоит из ВПБР-агента и рабочего места, отделяем код ВПБР-агента
            i = st_node_name.IndexOf(" (");
            // For example, 'AGENT1 (desk 3)' becomes 'AGENT1'. A name that begins with ' (' is
            // kept whole, because the cut needs i above 0.
            if (i > 0)
                st_node_name = st_node_name.Substring(0, i);
            if (st_node_name == "")
                throw new SystemException("Не правильно задан параметр - учетн.запись");

            Message2Send tmp_msg = new Message2Send();

            // Single quotes are doubled because the name is concatenated into the SQL text; the
            // same escaped value is reused in the INSERT.
            string st_node_name_sql = st_node_name.Replace("'", "''");
            // The node must already exist in tr_nodes; this check runs before the file-count
            // check.
            if (db_conn.do_scalar_query("SELECT COUNT(*) FROM tr_nodes WHERE id='" + st_node_name_sql + "'", true, true) == 0)
            {
                throw new SystemException("Не можем найти указанную в параметрах учетную запись, введите настройки процедуры - заново");
            }

            if (file_pathes.Count == 0)
                throw new SystemException("Нет файлов для отправки!");

            tmp_msg.FilePaths = file_pathes.ToArray();
            tmp_msg.Title = _subj;
            tmp_msg.TaskName = _task;

            string st_corr_guid = "";
            // The value 'empty' comes from the envelope path and means no correlation ID; it
            // blocks the fallback to found_correlation_id. An empty string falls back to the GUID
            // found from the mask instead.
            if (local_corr_guid != "")
            {
                if (local_corr_guid != "empty")
                {
                    tmp_msg.CorrelationId = local_corr_guid;
                    st_corr_guid = local_corr_guid;
                }
            }
            else if (found_correlation_id != "")
            {
                tmp_msg.CorrelationId = found_correlation_id;
                st_corr_guid = found_correlation_id;
            }

            // The request parameters are this serialized XML: file paths, title, task and the
            // optional correlation ID.
            XmlSerializer xs1 = new XmlSerializer(tmp_msg.GetType());
            TextWriter tw = new StringWriterUtf8();
            xs1.Serialize(tw, tmp_msg);

            // The request ID is taken from the sequence before the insert, then returned and
            // listed in info_report.
            i_req_id = db_conn.get_seq_and_incr("tr_requests_id_seq", true);
            info_report = "   Задача: " + _task + "\r\n";
            info_report += "   Тема: " + _subj + "\r\n";
            if (st_corr_guid != "")
            {
                info_report += "   Corr.ID: " + st_corr_guid + "\r\n";
            }
            info_report += "   ID заявки ВПБР-агента: " + i_req_id.ToString() + "\r\n";

            // регистрация запроса в базе
            db_conn.do_command_query_par("INSERT INTO tr_requests(\"id\",\"state\", tr_node_id, tr_type, t_params) " +
                    "VALUES(" + i_req_id.ToString() + ",1,'" + st_node_name_sql + "',1, :param01)", new string[] { tw.ToString() }, true, true);
            return i_req_id;
        }

        //-------------------------------------------------------
        protected void process_error(List<string> input_files, string err_msg)
        {
            // The config is read from the database on every error; while the noter is off, nothing
            // is sent.
            RCSmtpNoterConfig nt_config = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();

            if (!nt_config.noter_on)
            {
                return;
            }

            // Each collected notification gets the input files, the message, the current rule name
            // and the account name.
            for (int i = 0; i < err_send_epvv_notifyes.Count; i++)
            {
                err_send_epvv_notifyes[i].try_send_notify_basic_error_files(nt_config, input_files, err_msg, work_context.get_curr_rule_name(), base_acc_name);
            }
        }

        //--------------------------------------------------------------------
        
        public bool process_files_out(List<string> input_files,
                        out List<string> msg_files,
                        string task_name, string subject,
                        RCEpvvOutEnvelopeParams envelope_params,
                        out string err_msg,
                        out string info_report,
                        out bool error_all_files_flag)
        {
            // Returns true once one send request is registered. error_all_files_flag is set only
            // for the correlation error, a cache-folder failure or a database registration
            // failure; every other failure leaves it false.
            error_all_files_flag = false;
            err_msg = "";
            info_report = "";
            msg_files = new List<string>();

            //-подготовка
            //- убрать из списка файлов с correlation guid
            //- создать кэш папку
            //- создать внутри нее кэш папку для входящих файлов
            //- скопировать входящие файлы (кроме файла с correlation guid) в кэш папку
            //- создать кэш папку для формирования сообщений

            if (was_found_correlation_id_error_message != "")
            {
                error_all_files_flag = true;
                err_msg = was_found_correlation_id_error_message;
                process_error(input_files, err_msg);
                return false;
            }

            if (input_files.Count == 0)
            {
                err_msg = "Список входных файлов - пустой!";
                process_error(input_files, err_msg);
                return false;
            }
           

            string st_cache_env_dir = "";
            string st_cache_input_files_dir = "";
            try
            {
                // Each call gets its own cache folder, with in_msg_files for the copies and
                // envelope_cache for envelope building.
                create_new_cache_dir();

                st_cache_env_dir = this.out_cache_dir + "\\envelope_cache";

                st_cache_input_files_dir = this.out_cache_dir + "\\in_msg_files";
                Directory.CreateDirectory(st_cache_input_files_dir);

                Directory.CreateDirectory(st_cache_env_dir);
                
            }
            catch (Exception ex)
            {
                err_msg = "ошибка создания папок кэша - " + ex.Message;
                error_all_files_flag = true;
                process_error(input_files, err_msg);
                return false;
            }

            string st_rand_special_dir_for_existing = "";
            List<string> files_to_send = new List<string>();
            for (int i = 0; i < input_files.Count; i++)
            {
                // Computed for every input, including the skipped correlation file, so it ends up
                // as the folder name taken from the last input's directory.
                st_rand_special_dir_for_existing = file_utils.get_dir_name_right(Path.GetDirectoryName(input_files[i]));

                // The correlation file only supplied the GUID and is not sent.
                if (!(was_found_correlation_id_file != "" && input_files[i] == was_found_correlation_id_file))
                {
                    // Copies keep only the file name, so inputs from different folders land side
                    // by side in in_msg_files.
                    string st_new_in_file_copy = Path.Combine(st_cache_input_files_dir, Path.GetFileName(input_files[i]));
                    // err_msg comes from safe_copy_file, and one failed copy stops the whole call.
                    if (!file_utils.safe_copy_file(input_files[i], st_new_in_file_copy, out err_msg))
                    {
                        process_error(input_files, err_msg);
                        return false;
                    }

                    files_to_send.Add(st_new_in_file_copy);
                }
            }

            if (files_to_send.Count == 0)
            {
                err_msg = "Не найдено файлов для формирования сообщения!";
                process_error(input_files, err_msg);
                return false;
            }

            RCEpvvSaddOutMsg inc_msgs = null;
            //ищем  файл сообщения
            for (int i = 0; i < files_to_send.Count; i++)
            {
                // Only the first file ending in '.rc.env', in any letter case, is loaded as a
                // ready message; the loop breaks after it.
                string l_f_name = Path.GetFileName(files_to_send[i]).ToLower();
                if (l_f_name.EndsWith(".rc.env"))
                {
                    try
                    {
                        inc_msgs = new RCEpvvSaddOutMsg(files_to_send[i], true);
                        // A non-empty integrity result is rethrown so that the catch reports it
                        // together with the file name.
                        if (inc_msgs.get_last_integraty_check() != "")
                        {
                            throw new Exception(inc_msgs.get_last_integraty_check());
                        }
                    }
                    catch (Exception ex)
                    {
                        err_msg = "Ошибка загрузки или проверки целостности файла сообщения - " + l_f_name + ": " + ex.Message;
                        process_error(input_files, err_msg);
                        return false;
                    }
                          
                    break;
                }
            }


            if (inc_msgs != null)
            {
                // Removes the files the message describes from files_to_send. Anything left over
                // is treated as an error before the message is registered.
                inc_msgs.exclude_own_files_from_list(files_to_send);
                if (files_to_send.Count > 0)
                {
                    err_msg = "Часть входных файлов остались не обработанными в результате отправки сообщения!";
                    return false;
                }

                // Subject and task come from the loaded message, not from the caller's parameters.
                string st_msg_subj = inc_msgs.get_recommended_subject();
                string st_task_name = inc_msgs.get_recommended_task_name();
                if (envelope_params.make_sadd_envelope(inc_msgs, st_cache_env_dir, out_cache_dir, st_rand_special_dir_for_existing, work_context, out err_msg, out msg_files))
                {
                    try
                    {
                        string st_corr_guid = inc_msgs.get_correlation_guid;
                        // An empty GUID becomes 'empty', so add_files_to_epvv registers no
                        // correlation ID instead of using the one from the mask.
                        if (st_corr_guid == "")
                        {
                            st_corr_guid = "empty";
                        }
                            // The sending node named in the message is used, and add_files_to_epvv
                            // falls back to base_acc_name only when it is empty.
                            add_files_to_epvv(msg_files, st_msg_subj, st_task_name, inc_msgs.get_sending_node_name, st_corr_guid, out info_report);
                    }
                    catch (Exception ex)
                    {
                        err_msg = "Ошибка регистрации файлов сообщений на отправку в БД - " + ex.Message;
                        error_all_files_flag = true;
                        process_error(input_files, err_msg);
                        return false;
                    }
                }
                else
                {
                    err_msg = "Ошибка формирования сообщения - " + err_msg;
                    process_error(input_files, err_msg);
                    return false;
                }
            }

            if (files_to_send.Count > 0 && inc_msgs != null)
            {
                // нонсенс, ругаемся                
                err_msg = "Часть входных файлов остались не обработанными в результате отправки сообщения!";
                return false;
            }
            
            // The list is empty here only after the .rc.env path succeeded, because all of that
            // message's files were removed and any leftover already returned false. The plain path
            // reaches this point with at least one file.
            if (files_to_send.Count == 0)
                return true;

            // Plain path: the copied files are wrapped into a new envelope, and msg_files receives
            // the envelope's output files.
            if (envelope_params.make_msg_envelope(files_to_send, st_cache_env_dir, out_cache_dir, st_rand_special_dir_for_existing, work_context, out err_msg, out msg_files))
            {
                try
                {
                    // Subject and task are checked after the envelope is built and inside the try,
                    // so a missing value counts as a registration failure and sets
                    // error_all_files_flag.
                    if (subject == "" || task_name == "")
                        throw new Exception("Для входных файлов не указаны паметры subject или task_name!");

                    // Empty node and correlation arguments make add_files_to_epvv use
                    // base_acc_name and found_correlation_id.
                    add_files_to_epvv(msg_files, subject, task_name, "", "", out info_report);
                }
                catch (Exception ex)
                {
                    err_msg = "Ошибка регистрации файлов сообщений на отправку в БД - " + ex.Message;
                    error_all_files_flag = true;
                    process_error(input_files, err_msg);
                    return false;
                }

                return true;
            }

            // Reached only when make_msg_envelope fails; its message gets a prefix and is
            // reported.
            err_msg = "Ошибка формирования сообщения - " + err_msg;
            process_error(input_files, err_msg);
            return false;
        }
    }
}
