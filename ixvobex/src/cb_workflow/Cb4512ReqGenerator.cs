/*
 * Builds automatic archive-making and archive-upload requests for the 4512 electronic messages
 * stored in the s_4512_files table, and warns users when messages of a given creation date block
 * that work. check_es_to_generate is the main entry point for archive generation: it is throttled
 * through shared static time stamps, looks first for rows with error or lock status bits, and
 * sends warnings through add_error_user_msg_* to the notify recipients that set_not_list sorted by
 * sub-type. Only when a day has no such rows does it collect categories and a file id range per
 * send mode and save one RCUserReq. check_es_to_upload separately gathers ready archive ids for a
 * date, caps their count and saves one upload request.
 */
using Npgsql;
using ixvobex;
using System;
using System.Collections.Generic;
using System.Data.OleDb;

namespace cb_workflow
{
    // обработчик запросов автоформирования запросов на обработку ЭС 4512-у
    internal class Cb4512ReqGenerator
    {
        /// <summary>
        /// Static, so the 30-minute warning throttle is shared by every instance and by both
        /// add_error_user_msg_* methods; MinValue means no warning has been issued yet.
        /// </summary>
        static protected DateTime last_msg_error_added = DateTime.MinValue;
        /// <summary>
        /// Static time of the last accepted check_es_to_generate scan, shared across instances;
        /// MinValue lets the first call through.
        /// </summary>
        static protected DateTime last_called_time_scan_gen = DateTime.MinValue;

        protected PsDb db_conn;

        protected RCWorkContext work_context;

        /// <summary>
        /// Recipients for error notices; add_error_user_msg_* uses them only when
        /// notifyes_out_autogen is empty.
        /// </summary>
        protected List<RCNotifyFns4512> notifyes_out_errors = new List<RCNotifyFns4512>();
        /// <summary>
        /// Recipients for auto-generation notices; when any are registered they receive warnings
        /// instead of the error recipients.
        /// </summary>
        protected List<RCNotifyFns4512> notifyes_out_autogen = new List<RCNotifyFns4512>();
        
        public Cb4512ReqGenerator(PsDb _db_c)
        {
            this.db_conn = _db_c;
        }

        /// <summary>
        /// Sorts incoming notify entries by sub-type and appends them to the two lists. Entries
        /// that are not RCNotifyFns4512 are ignored. The lists are never cleared here, so calling
        /// this again appends the same recipients a second time.
        /// </summary>
        public void set_not_list(List<RCNotify> not_list)
        {
            for (int i = 0; i < not_list.Count; i++)
            {
                RCNotifyFns4512 not_4512 = not_list[i] as RCNotifyFns4512;
                if (not_4512 != null)
                {
                    if (not_4512.not_sub_type == RCNotify4512Type.NOTIFY_FNS_4512_OUT_ERR)
                    {
                        this.notifyes_out_errors.Add(not_4512);
                    }
                    if (not_4512.not_sub_type == RCNotify4512Type.NOTIFY_FNS_4512_OUT_AUTOGEN_REPORT)
                    {
                        this.notifyes_out_autogen.Add(not_4512);
                    }

                }
            }
        }

        /// <summary>
        /// Logs a warning event and emails the file names with their error texts, at most once per
        /// 30 minutes. For example, after a warning at 10:00, a call at 10:20 does nothing and a
        /// call at 10:31 sends. f_names and err_msgs are passed on as parallel lists.
        /// </summary>
        protected void add_error_user_msg_file_errors(DateTime dt_create, List<string> f_names, List<string> err_msgs)
        {
            string search_date_descr = "для ЭС по 4512-у, загруженных " + dt_create.ToString("yyyy-MM-dd") + ",";

            bool need_to_add = true;
            if (last_msg_error_added != DateTime.MinValue)
            {
                if (last_msg_error_added.AddMinutes(30) > DateTime.Now)
                {
                    need_to_add = false;
                }
            }
            // формируем новое уведомление
            if (need_to_add)
            {
                string err_msg = "Автоматическое формирование архивов " + search_date_descr + " отклонено.";
                // The time stamp is set before the SMTP config is read, so even a call that sends
                // no mail, because mail is off or there are no recipients, restarts the 30-minute
                // quiet period.
                last_msg_error_added = DateTime.Now;
                string err_msg_plus = err_msg + "\r\nОбнаружены ЭС, которые требуют контроля пользователя.";
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, err_msg, err_msg_plus).log();

                // уведомление на почту
                RCSmtpNoterConfig noter_cfg = new RCLocalDbConfig(this.db_conn).get_current_smtp_noter_config();
                if (noter_cfg.noter_on == true)
                {
                    // уведомление пользователя
                    if (this.notifyes_out_autogen.Count > 0)
                    {
                        for (int i = 0; i < this.notifyes_out_autogen.Count; i++)
                        {
                            this.notifyes_out_autogen[i].try_send_notify_out_error_pre_autogen(noter_cfg, err_msg_plus, f_names, err_msgs);
                        }
                        // Returning here keeps the error recipients from also getting the message
                        // when auto-generation recipients exist.
                        return;
                    }
                    for (int i = 0; i < this.notifyes_out_errors.Count; i++)
                    {
                        this.notifyes_out_errors[i].try_send_notify_out_error_pre_autogen(noter_cfg, err_msg_plus, f_names, err_msgs);
                    }
                }
            }
        }

        /// <summary>
        /// Same throttle and recipient choice as add_error_user_msg_file_errors, but without a file
        /// list. tmp_flag picks the wording between the "temporary" state and the locked state, and
        /// the notify calls receive null for both lists.
        /// </summary>
        protected void add_error_user_msg_file_locked(DateTime dt_create, bool tmp_flag = false)
        {
            string search_date_descr = "для ЭС по 4512-у, загруженных " + dt_create.ToString("yyyy-MM-dd") + ",";

            bool need_to_add = true;
            if (last_msg_error_added != DateTime.MinValue)
            {
                if (last_msg_error_added.AddMinutes(30) > DateTime.Now)
                {
                    need_to_add = false;
                }
            }
            // формируем новое уведомление
            if (need_to_add)
            {
                string err_msg = "Автоматическое формирование архивов " + search_date_descr + " отклонено.";
                string err_msg_plus = "";
                last_msg_error_added = DateTime.Now;
                if (tmp_flag == true)
                {
                    err_msg_plus = err_msg + "\r\nОбнаружены ЭС, которые находятся в состоянии \"ВРЕМЕННЫЙ\".";
                }
                else
                {
                    err_msg_plus = err_msg + "\r\nОбнаружены ЭС, которые находятся в состоянии блокировки.";
                }
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, err_msg, err_msg_plus).log();

                // уведомление на почту
                RCSmtpNoterConfig noter_cfg = new RCLocalDbConfig(this.db_conn).get_current_smtp_noter_config();
                if (noter_cfg.noter_on == true)
                {
                    // уведомление пользователя
                    if (this.notifyes_out_autogen.Count > 0)
                    {
                        for (int i = 0; i < this.notifyes_out_autogen.Count; i++)
                        {
                            this.notifyes_out_autogen[i].try_send_notify_out_error_pre_autogen(noter_cfg, err_msg_plus, null, null);
                        }
                        return;
                    }
                    for (int i = 0; i < this.notifyes_out_errors.Count; i++)
                    {
                        this.notifyes_out_errors[i].try_send_notify_out_error_pre_autogen(noter_cfg, err_msg_plus, null, null);
                    }
                }
            }
        }

        // метод возвращает данные о документах, которые не прошли проверки
        public void get_precheck_errors_list(DateTime dt_create, out List<string> f_names, out List<string> err_message)
        {
            // Both lists are created even when no row matches, so callers always get non-null,
            // index-aligned lists.
            f_names = new List<string>();
            err_message = new List<string>();

            NpgsqlDataReader rdr = null;
            // Selects rows with doc_internal_state 1 for the calendar day of dt_create that have
            // bit 2 of doc_proc_status set and doc_internal_type 10, ordered by file_id so the
            // message list follows insertion order.
            this.db_conn.do_exec_query("SELECT f_short_name, str_proc_status, str_proc_status_long FROM s_4512_files WHERE doc_internal_state = " + 1u.ToString() + " AND DATE(dt_create) = " + sql_utils.DateTime_ToSqlDateStr(dt_create, true) + " AND " + " ( doc_proc_status &  " + 2u.ToString() + ") > 0 " + "AND doc_internal_type =" + 10.ToString() + " ORDER BY file_id ", out rdr, true, true);
            while (rdr.Read() == true)
            {
                string f_short_name = rdr["f_short_name"] as string;

                string str_proc_status = "";
                string str_proc_status_long = "";
                if (rdr["str_proc_status"] != System.DBNull.Value)
                {
                    str_proc_status = rdr["str_proc_status"] as string;
                }
                if (rdr["str_proc_status_long"] != System.DBNull.Value)
                {
                    str_proc_status_long = rdr["str_proc_status_long"] as string;
                }
                // The long status text falls back to the short one. A row with neither text is
                // left out of both lists, so a flagged row can still yield no entry.
                if (str_proc_status_long == "" && str_proc_status != "")
                {
                    str_proc_status_long = str_proc_status;
                }
                if (str_proc_status_long != "")
                {
                    f_names.Add(f_short_name);
                    err_message.Add(str_proc_status_long);
                }
            }
            rdr.Close();
        }

        // список архивов, ожидающих выгрузки на СВК
        protected List<long> get_tran_files_ids_to_upload(DateTime cr_date)
        {
            // Returns distinct, non-null archive ids in ascending order for rows in state 8
            // created on cr_date. check_es_to_upload relies on that order when it trims the list.
            List<long> res = new List<long>();
            NpgsqlDataReader rdr = null;
            this.db_conn.do_exec_query("SELECT DISTINCT _4512_tr_file_id FROM s_4512_files WHERE " + " doc_internal_state = " + 8u.ToString() + " AND _4512_tr_file_id IS NOT NULL" + " AND DATE(dt_create) = " + sql_utils.DateTime_ToSqlDateStr(cr_date, true) + " ORDER BY " + " _4512_tr_file_id ", out rdr, true, true);
            while (rdr.Read() == true)
            {
                res.Add(Convert.ToInt64(rdr["_4512_tr_file_id"]));
            }
            rdr.Close();
            return res;
        }

        // поиск в БД ЭС с ошибками и уведомление пользователя
        protected bool check_if_have_4512_errors_for_send(DateTime dt_create)
        {
            bool res = false;

            // Mask 11 covers bits 1, 2 and 8, so any of those bits on a state-1 row of that day
            // counts as a blocking problem and makes the method return true.
            if (this.db_conn.do_scalar_query("SELECT COUNT(*) FROM s_4512_files WHERE " + " doc_internal_state = " + 1u.ToString() + " AND DATE(dt_create) = " + sql_utils.DateTime_ToSqlDateStr(dt_create, true) + " AND " + " ( doc_proc_status &  " + 11u.ToString() + ") > 0 ", true, true) > 0)
            {
                res = true;
                // выталкиваем данные о файлах-ошибках
                if (this.db_conn.do_scalar_query("SELECT COUNT(*) FROM s_4512_files WHERE " + " doc_internal_state = " + 1u.ToString() + " AND DATE(dt_create) = " + sql_utils.DateTime_ToSqlDateStr(dt_create, true) + " AND " + " ( doc_proc_status &  " + 2u.ToString() + ") > 0 ", true, true) > 0)
                {
                    List<string> f_names = new List<string>();
                    List<string> err_message = new List<string>();
                    this.get_precheck_errors_list(dt_create, out f_names, out err_message);
                    this.add_error_user_msg_file_errors(dt_create, f_names, err_message);
                }
                else if (this.db_conn.do_scalar_query("SELECT COUNT(*) FROM s_4512_files WHERE " + " doc_internal_state = " + 1u.ToString() + " AND DATE(dt_create) = " + sql_utils.DateTime_ToSqlDateStr(dt_create, true) + " AND " + " ( doc_proc_status &  " + 8u.ToString() + ") > 0 ", true, true) > 0)
                {
                    this.add_error_user_msg_file_locked(dt_create);
                }
                else
                {
                    // This is reached only when bit 1 is the flagged bit, because mask 11 minus
                    // bits 2 and 8 leaves bit 1, and it sends the "temporary" wording.
                    this.add_error_user_msg_file_locked(dt_create, true);  
                }
            }
            return res;
        }

        /// <summary>
        /// Scans the state-1 rows of one send mode and day, gathering the distinct doc_type values
        /// and the smallest and largest file_id. It returns true only if at least one row exists
        /// and none carries a mask-11 bit. With no rows it returns false, and both ids stay -1.
        /// </summary>
        protected bool get_user_req_params(uint send_mode, DateTime dt_create, out List<int> categoryes, out long min_f_id, out long max_f_id)
        {
            categoryes = new List<int>();
            min_f_id = -1;
            max_f_id = -1;

            NpgsqlDataReader rdr = null;
            bool res = false;
            this.db_conn.do_exec_query("SELECT file_id, doc_type, doc_proc_status FROM s_4512_files " + " WHERE epvv_send_mode = " + send_mode.ToString() + " AND " + " doc_internal_state = " + 1u.ToString() + " AND DATE(dt_create) = " + sql_utils.DateTime_ToSqlDateStr(dt_create, true), out rdr, true, true);
            while (rdr.Read() == true)
            {
                res = true;
                int file_id = Convert.ToInt32(rdr["file_id"]);
                // The -1 sentinel takes the first id. For ids 7, 3, 9, min goes 7 then 3, and max
                // goes from -1 to 7 and then 9.
                if (min_f_id == -1)
                {
                    min_f_id = file_id;
                }
                else if (file_id < min_f_id)
                {
                    min_f_id = file_id;
                }
                if (file_id > max_f_id)
                {
                    max_f_id = file_id;
                }
                int doc_type = 0;
                // A NULL doc_type is recorded as category 0.
                if (rdr["doc_type"] != System.DBNull.Value)
                {
                    doc_type = Convert.ToInt32(rdr["doc_type"]);
                }
                if (categoryes.Contains(doc_type) == false)
                {
                    categoryes.Add(doc_type);
                }
                // есть ли ошибка?
                if (((uint)Convert.ToInt32(rdr["doc_proc_status"]) & 11u) > 0)
                {
                    res = false;
                    break;
                }
            }
            rdr.Close();

            return res;
        }

        /// <summary>
        /// Lets a scan through only if 240 seconds have passed since the last accepted one. Only
        /// accepted calls update the time stamp, so calls rejected during the wait do not push the
        /// next allowed time further out.
        /// </summary>
        protected bool is_ready_to_scan_gen_mode()
        {
            // чтобы проверка не выполнилась повторно через короткий период времени
            bool res = true;
            if (last_called_time_scan_gen != DateTime.MinValue)
            {
                int span_sec = 240;

                // с периодом 4 минуты достаточно
                if (last_called_time_scan_gen.AddSeconds(span_sec) > DateTime.Now)
                {
                    res = false;
                }
            }
            if (res == true)
            {
                last_called_time_scan_gen = DateTime.Now;
            }
            return res;
        }

        /// <summary>
        /// Checks cr_dt and then the day before it. For each day, errors come first: if
        /// check_if_have_4512_errors_for_send reports problems, that day gets warnings and no
        /// request. Otherwise send modes 0, 1 and 2 are tried in that order. The first mode with
        /// clean rows gets one saved RCUserReq and the method returns at once, so each call creates
        /// at most one request.
        /// </summary>
        public bool check_es_to_generate(DateTime cr_dt, out string info_msg)
        {
            info_msg = "";
            bool res = false;

            const int max_back_days = 2;

            // When throttled, the method returns false with an empty info_msg, the same result as
            // when nothing was found.
            if (this.is_ready_to_scan_gen_mode() == true)
            {
                // проверяем ошибки, ... за текущий день и за прошедший
                for (int i = 0; i < max_back_days; i++)
                {
                    // формируем уведомление об ошибках (если они есть)
                    if (this.check_if_have_4512_errors_for_send(cr_dt) == false)
                    {
                        List<int> categoryes;
                        long min_f_id;
                        long max_f_id;

                        // есть ли ЭС по 4512-у для формирования архивов обработки-выгрузки (СВК)
                        bool have_4512_for_generation = this.get_user_req_params(0, cr_dt, out categoryes, out min_f_id, out max_f_id);
                        if (have_4512_for_generation == true)
                        {
                            // The request gets the send mode, the date without its time part, the
                            // collected categories, and the file id bounds in max, min order. Its
                            // title carries the date and a label for the mode.
                            RCUserReq new_user_req = new RCUserReq(("Формирование архивов за " + cr_dt.ToShortDateString() + " (СВК)"), new RCUserReq4512MakeArch(0, cr_dt.Date, categoryes, max_f_id, min_f_id, true));
                            new_user_req.save_db(this.db_conn);
                            info_msg = "Сформирован новый запрос на формирование архивов для 4512-у...";
                            res = true;
                            // поиск ЭС/запросов только за 1 день
                            return res;
                        }

                        // есть ли ЭС по 4512-у для формирования архивов обработки-выгрузки (ЕПВВ)
                        have_4512_for_generation = this.get_user_req_params(1, cr_dt, out categoryes, out min_f_id, out max_f_id);
                        if (have_4512_for_generation == true)
                        {
                            RCUserReq new_user_req = new RCUserReq(("Формирование архивов за " + cr_dt.ToShortDateString() + " (ЕПВВ)"), new RCUserReq4512MakeArch(1, cr_dt.Date, categoryes, max_f_id, min_f_id, true));
                            new_user_req.save_db(this.db_conn);
                            if (info_msg != "")
                            {
                                info_msg = info_msg + "\r\n";
                            }
                            info_msg = "Сформирован новый запрос на формирование архивов для 4512-у...";
                            res = true;
                            // поиск ЭС/запросов только за 1 день
                            return res;
                        }

                        // есть ли ЭС по 4512-у для формирования архивов обработки-выгрузки (ЕПВВ-ТЕСТ)
                        have_4512_for_generation = this.get_user_req_params(2, cr_dt, out categoryes, out min_f_id, out max_f_id);
                        if (have_4512_for_generation == true)
                        {
                            RCUserReq new_user_req = new RCUserReq(("Формирование архивов за " + cr_dt.ToShortDateString() + " (ЕПВВ-тест)"), new RCUserReq4512MakeArch(2, cr_dt.Date, categoryes, max_f_id, min_f_id, true));
                            new_user_req.save_db(this.db_conn);
                            if (info_msg != "")
                            {
                                info_msg = info_msg + "\r\n";
                            }
                            info_msg = "Сформирован новый запрос на формирование архивов для 4512-у...";
                            res = true;
                            // поиск ЭС/запросов только за 1 день
                            return res;
                        }




                    }
                    // Steps back one day after a day yields no request, whether errors blocked it
                    // or no mode had rows. With max_back_days 2, a call for the 15th looks at the
                    // 15th and then the 14th.
                    cr_dt = cr_dt.AddDays(-1);

                }
            }
            return res;
        }




        /// <summary>
        /// Builds at most one upload request for the archives found for cr_dt and logs a trace line
        /// with the count found. It returns true with a message when a request was saved, and false
        /// with an empty message when no archive ids were found.
        /// </summary>
        public bool check_es_to_upload(DateTime cr_dt, out string info_msg)
        {
            info_msg = "";

            // поиск уже сформированных архивов, требующих выгрузки
            List<long> arch_ids_to_upload = this.get_tran_files_ids_to_upload(cr_dt);

            RCLocalDbConfig cfg_lc = new RCLocalDbConfig(this.db_conn);
            // The per-request archive limit is read from the current local config on every call.
            int max_arch_to_up = cfg_lc.get_current_fns4512_config().get_max_upload_arch_count();

            new REventTraceDisk("4512:check_es_to_upload для даты - " + cr_dt.ToString() + ", найдено архивов - " + arch_ids_to_upload.Count.ToString());

            // есть архивов для выгрузки
            if (arch_ids_to_upload.Count > 0)
            {
                if (arch_ids_to_upload.Count > max_arch_to_up)
                {
                    // Keeps the first max_arch_to_up ids, which are the smallest because of the
                    // ascending sort. For example, 12 ids with a limit of 10 drop the two largest.
                    // The rest are left for a later call.
                    arch_ids_to_upload.RemoveRange(max_arch_to_up, arch_ids_to_upload.Count - max_arch_to_up);
                }
                // The title and info_msg report the count after trimming, not the number
                // originally found.
                RCUserReq new_user_req = new RCUserReq("Выгрузка архивов за " + cr_dt.ToShortDateString() + " (" + arch_ids_to_upload.Count.ToString() + " штук)", new RCUserReq4512UploadArch(arch_ids_to_upload));
                new_user_req.save_db(this.db_conn);
                info_msg = "Сформирован новый запрос на выгрузку архивов для 4512-у (" + arch_ids_to_upload.Count.ToString() + " штук)";
                return true;
            }
            return false;
        }

    }
}
