using System;
using System.Collections.Generic;
using System.Threading;

using Npgsql;

using EsodHttpClient;

namespace ixvobex
{
    /// <summary>
    /// Background worker that sends pending fund report files, polls their receipts, stores
    /// statuses, emails subscribers about changes and sends the daily and intraday reports. One
    /// instance owns one thread and one database connection.
    /// </summary>
    class RCPifSenderTr
    {
        /// <summary>
        /// Rebuilt from s_notifications by th_main whenever s_notifications_state_seq grows;
        /// daily-report subscriptions go to note_daily_rep instead of this list.
        /// </summary>
        protected List<RCNotifyPifNewStatus> notifs = new List<RCNotifyPifNewStatus>();
        /// <summary>
        /// Stays null until the notification list is loaded or when no active daily-report
        /// subscription exists, and then check_daily_rep_for_send does nothing.
        /// </summary>
        private RCNotifyPifNewStatus note_daily_rep = null;

        public void start()
        {
            // The thread runs until app_stater asks to stop; callers watch it through
            // get_thread_state rather than holding the Thread object.
            Thread thr = new Thread(th_main);
            thr.Start();
        }

        /// <summary>
        /// Volatile because th_main writes it on the worker thread while get_thread_state reads it
        /// from another thread.
        /// </summary>
        private volatile EThreadState curr_state;
        public EThreadState get_thread_state()
        {
            return curr_state;
        }

        // экранирование строкового значения для вставки в SQL-литерал
        protected static string sql_esc(string s)
        {
            // Null becomes an empty string, so a null GUID yields a literal of '' rather than the
            // text null.
            if (s == null) return "";
            return s.Replace("'", "''");
        }

        /// <summary>
        /// Sends every unblocked file that has no file_guid yet, newest first, and stores the
        /// returned GUID. Any send error throws RexBaseException, so the files after the failing
        /// one wait for a later pass. was_oper is only ever set to true here, never reset.
        /// </summary>
        protected void check_new_for_send(PsDb db_conn,ref bool was_oper)
        {
            RCLocalDbConfig dbc = new RCLocalDbConfig(db_conn);
            RCPifSenderConfig opt = dbc.get_current_pif_send_config();
            // An inactive sender leaves was_oper untouched and sends nothing.
            if (!opt.sender_active) return;

            NpgsqlDataReader rdr = null;
            // Получаем список пифов к отправке
            List<int> all_files_gids = new List<int>();
            List<string> all_full_paths = new List<string>();
            
            // The file list is read in full and the reader is closed before any HTTP call, so the
            // connection is free for the UPDATE statements inside the loop.
            db_conn.do_exec_query("SELECT pif_file_id,cache_full_path "+
                                  "FROM s_pif_files " +
                                  "WHERE NOT flag_blocked AND file_guid IS NULL "+
                                  "ORDER BY date_cr DESC",out rdr,true,true);
            while (rdr.Read())
            {
                all_files_gids.Add((int)rdr["pif_file_id"]);
                all_full_paths.Add(rdr["cache_full_path"] as string);
            }
            rdr.Close();

            // Подключаемся к серверу
            SoapHttpClient http_client = new SoapHttpClient(opt.soap_url,
                                                            opt.user_name_login,opt.user_name_pwd);
            // Для каждого пифа вызываем метод отправки
            for (int ifiles = 0; ifiles < all_files_gids.Count; ifiles++)
            {
                // The stop check is skipped for the first file, so at least one file is sent once
                // a pass has started.
                if (ifiles > 0 && TrGlobal.app_stater.is_to_stop()) break;

                // The config is re-read before each file, so turning the sender off stops a long
                // batch between two files.
                opt= dbc.get_current_pif_send_config();
                if (!opt.sender_active) break;
                
                EsodResult rez = null;

                // The returned string is the GUID the service gave the file; it becomes file_guid,
                // and only rows with a null file_guid are picked up again.
                string srez = http_client.sendMessage(all_full_paths[ifiles], "",out rez);
                if (!rez.isOk())
                {
                    throw new RexBaseException(rez.message, rez.messageEx, true, false);
                }

                // Если все нормально, то получаем результат (это GUID пифа), заносим в базу

                DateTime conf_dt = DateTime.Now;

                // Setting file_guid takes the row out of the send query. Setting date_send puts it
                // into th_main's last-hour receipt poll. All three timestamps get the same
                // instant.
                db_conn.do_command_query("UPDATE s_pif_files SET file_guid='" +
                                         sql_esc(srez) +"', date_send="+
                                         sql_utils.DateTime_ToSqlDateTimeStr(conf_dt, true)+
                                         ", last_note_send = " +
                                         sql_utils.DateTime_ToSqlDateTimeStr(conf_dt, true) +
                                         ", date_last_conn=" +
                                         sql_utils.DateTime_ToSqlDateTimeStr(conf_dt, true) +
                                         ", flag_readed=false WHERE pif_file_id=" + all_files_gids[ifiles].ToString(), true, true);
            }
            // Bumping pif_files_state_seq marks a change in s_pif_files; it happens once per
            // batch, not once per file.
            if (all_files_gids.Count > 0)
            {
                db_conn.get_seq_and_incr(@"pif_files_state_seq",true);
                was_oper = true;
            }

        }
        /// <summary>
        /// Looks up the report date, fund code, destination path and registration number of the
        /// file with this GUID. When no row is found the outputs keep their placeholders: MinValue,
        /// "&lt;не найдено&gt;" and an empty regn.
        /// </summary>
        protected void get_msg_pif_reqs(PsDb db_conn, string msg_guid, out DateTime otch_dt, out string pif_req, out string pif_path,out string old_regn)
        {
            old_regn = "";
            otch_dt = DateTime.MinValue;
            pif_req = "<не найдено>";
            pif_path = "<не найдено>";

            NpgsqlDataReader rdr = null;
            db_conn.do_exec_query("SELECT pif_code, otch_date, dest_full_path, regn "+
                                  "FROM s_pif_files " +
                                  "WHERE file_guid='" + 
                                  sql_esc(msg_guid)+"'",out rdr,true,true);
            if (rdr.Read())
            {
                otch_dt = (DateTime)rdr["otch_date"];
                pif_req = rdr["pif_code"] as string;
                pif_path = rdr["dest_full_path"] as string;
                // A null regn stays as an empty string; check_qvits_for_msg relies on that when it
                // decides whether a new number must be stored.
                if (rdr["regn"] != System.DBNull.Value)
                {
                    old_regn = rdr["regn"] as string;
                }
            }
            rdr.Close();
        }
        /// <summary>
        /// Sort key used when some receipt has a confirmed SENT or RECEIVED time. A receipt without
        /// a status time sorts as MinValue, so it goes before the timed ones.
        /// </summary>
        protected DateTime get_actual_time_status_priority(Receipt r)
        {
            DateTime dt_s = r.StatusTime;

            if (r.StatusTime != DateTime.MinValue)
            {
                return r.StatusTime;
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Sort key used when no receipt is confirmed: the time the document showed up on the
        /// service side.
        /// </summary>
        protected DateTime get_actual_time_receive_priority(Receipt r)
        {
            DateTime dt_r = r.ReceiveTime;
            
            return r.ReceiveTime;
        }

        /// <summary>
        /// Sends two e-mail reports. The intraday one covers today's files once the operating day
        /// has been open long enough. The daily one covers files whose receipt info changed since
        /// the last send and is sent at the configured hour and minute.
        /// </summary>
        protected void check_daily_rep_for_send(PsDb db_conn)
        {
            DateTime dt_now = DateTime.Now;

            RCLocalDbConfig dbc = new RCLocalDbConfig(db_conn);
            RCSmtpNoterConfig smtpc = dbc.get_current_smtp_noter_config();
            if (!smtpc.noter_on) return;

            if (note_daily_rep == null) return;
            if (!note_daily_rep.is_active) return;


            // вот тут надо проверять переполнение суток и отсравлять промежуточный отчет (не чаще заданного интервала)
            int dd = 0;
            int mm = 0;
            NpgsqlDataReader rdr = null;
            // dd and mm become the hours and minutes of a TimeSpan (new TimeSpan(dd, mm, 0)), so
            // dd counts hours despite its name.
            if (note_daily_rep.get_daily_delta_params(out dd, out mm))
            {
                DateTime first_oper_dt = DateTime.MinValue;
                db_conn.do_exec_query("SELECT min(date_cr) as c1 "+
                                      "FROM s_pif_files " +
                                      "WHERE date(date_cr) = "+ sql_utils.DateTime_ToSqlDateStr(dt_now,true), out rdr, true, true);
                if (rdr.Read())
                {
                    if (rdr["c1"] != System.DBNull.Value)
                    {
                        first_oper_dt = (DateTime)rdr["c1"];
                    }
                }
                rdr.Close();

                if (first_oper_dt != DateTime.MinValue)
                {// в этот день уже были операции
                    // The window runs from the first file of the day plus dd:mm to one hour later.
                    // Example: first file at 09:10, dd=8, mm=0 gives a window from 17:10 to 18:10.
                    if(first_oper_dt + (new TimeSpan(dd,mm,0))<dt_now && first_oper_dt + (new TimeSpan(dd+1, mm, 0))>dt_now)
                    {// период операционных суток выбран верно

                        DateTime last_date_send = DateTime.MinValue;
                        rdr = null;
                        db_conn.do_exec_query("SELECT last_pif_delta_report_send "+
                                              "FROM rfindexes " +
                                              "WHERE last_pif_delta_report_send IS NOT NULL", out rdr, true, true);
                        if (rdr.Read())
                        {
                            last_date_send = (DateTime)rdr["last_pif_delta_report_send"];
                        }
                        rdr.Close();

                        // Only the date is compared, so the intraday report goes out at most once
                        // per calendar day.
                        if (last_date_send.Date != dt_now.Date)
                        {// очень простая проверка - если в дату отправки, игнорируем функционал 
                            // уведомления о текущем состоянии

                            // запрашиваем список ппек с изменениями статусов после даты предыдущей отправки (или все, которые принадисежат текущим суткам (если это первая)
                            // и отправляем запррос
                            db_conn.do_exec_query("SELECT source_fname, dest_full_path, otch_date,pif_code,date_send,regn,date_last_status,status_txt_long, size_dest "+
                                                  "FROM s_pif_files " +
                                                  "WHERE "+
                                                  "date(date_cr) = "+sql_utils.DateTime_ToSqlDateStr(dt_now,true)+
                                                  " ORDER BY date_cr ASC", out rdr, true, true);
                            // The stamp is written only when the send succeeds; a failed send is
                            // retried on the next pass while the window is still open.
                            if (note_daily_rep.try_send_report(rdr, smtpc, true))
                            {
                                db_conn.do_command_query("UPDATE rfindexes SET last_pif_delta_report_send = " +
                                                         sql_utils.DateTime_ToSqlDateTimeStr(dt_now, true), true, true);
                            }
                        }
                    }
                }
            }
            

            // если время еще не пришло - выходим
            DateTime dt_proc = new DateTime(dt_now.Year, dt_now.Month, dt_now.Day, note_daily_rep.pif_daily_rep_hh, note_daily_rep.pif_daily_rep_mm, 0);
            // Before today's configured hour and minute, nothing more is done.
            if (dt_proc > DateTime.Now) return;


            // Теперь проверяем: вычисляем дату +время последней отправки
            DateTime last_daily_date_send = DateTime.MinValue;
            rdr = null;
            db_conn.do_exec_query("SELECT last_pif_daily_report_send " +
                                  "FROM rfindexes " +
                                  "WHERE last_pif_daily_report_send IS NOT NULL", out rdr, true, true);
            if (rdr.Read())
            {
                last_daily_date_send = (DateTime)rdr["last_pif_daily_report_send"];
            }
            rdr.Close();

            // At most one daily report per calendar date, whatever the time of the last send.
            if (last_daily_date_send.Date == dt_now.Date) 
            {
                return;// если сегодня уже была отправка в это время, выходим
            }

            // The range starts at yesterday's report time, or at the last send if that was later,
            // so the same change is not reported twice. Example: report time 18:00 and last send
            // yesterday at 18:05 gives a range that starts yesterday at 18:05.
            DateTime yest_dt = dt_proc - (new TimeSpan(1, 0, 0, 0, 0));
            if (last_daily_date_send > yest_dt)
            {
                yest_dt = last_daily_date_send;
            }

            // запрашиваем список ппек с изменениями статусов после даты предыдущей отправки (или все, которые принадисежат текущим суткам (если это первая)
            // и отправляем запррос
            db_conn.do_exec_query("SELECT source_fname, dest_full_path, otch_date,pif_code,date_send,regn,date_last_status,status_txt_long, size_dest " +
                                  "FROM s_pif_files " +
                                  "WHERE date_qvit_info_changed >" + sql_utils.DateTime_ToSqlDateTimeStr(yest_dt, true) +
                                  " AND date_qvit_info_changed <= " + sql_utils.DateTime_ToSqlDateTimeStr(dt_now, true) +
                                  " ORDER BY date_last_status DESC ", out rdr, true, true);

            // The send stamp moves only on success. A failed send leaves the range open, and the
            // next pass covers the same changes again.
            if (note_daily_rep.try_send_report(rdr, smtpc, false))
            {
                db_conn.do_command_query("UPDATE rfindexes SET last_pif_daily_report_send = " +
                                         sql_utils.DateTime_ToSqlDateTimeStr(dt_now, true),true, true);
            }
        }
        /// <summary>
        /// Emails the subscribers of this file's fund code about its receipts. It only does so
        /// while was_new_qvit is set and the last note is older than the configured minutes, and
        /// afterwards it clears the flag and restamps last_note_send.
        /// </summary>
        protected void check_notes_for_send(PsDb db_conn, string msg_guid, RCSmtpNoterConfig smtpc)
        {
            // считаем, что дата последнего подтверждения есть, так как без этогот не будет никаких уведомлений

            // читаем время проверки статуса до уведомления
            int ns_time = smtpc.get_pif_status_upd_time();
            // ns_time is in minutes. Example: 15 lets a file send a note again only after 15 quiet
            // minutes since the last one.
            DateTime upd_time = DateTime.Now - (new TimeSpan(0, 0, ns_time, 0));

            // Проверяем - а надо ли вообще отсылать уведомления
            long ckeck_note = db_conn.do_scalar_query("SELECT COUNT(*) as C1 "+
                                                      "FROM s_pif_files " +
                                                      "WHERE file_guid='" + sql_esc(msg_guid) + "' " +
                                                      "AND was_new_qvit AND last_note_send <" + sql_utils.DateTime_ToSqlDateTimeStr(upd_time,true), true, true);
            // A file with no last_note_send never matches the < comparison, so it gets no notes;
            // check_new_for_send fills that field when it sends the file.
            if (ckeck_note == 0) return;// Уведомлять еще не пора - время или состояния не пришли
    
            // берем дату оригинала
            // запрашиваем по одной записи на новый статус квтитанции - есть признак в таблице
            //  для каждого провереяем состояние уведомления - оно может быть один раз на статус 
            //      при этом перебираем все подписки уведомления - проверяем - нужны ли уведомления? если уже было, то пропускаем в подписке
            //      в дальнейшем использовании, функция уведомления будет сохранять дату последнего уведомления нового статуса в таблице квитанций
            //       и выполнять проверку на достижение срока для уведомления этого статуса

            DateTime rep_dt = DateTime.MinValue;
            string pif_short_name = "";
            string pif_full_path = "";
            string regn = "";
            get_msg_pif_reqs(db_conn, msg_guid, out rep_dt, out pif_short_name, out pif_full_path,out regn);

            List<string> new_status = new List<string>();
            List<string> new_status_txt = new List<string>();
            List<DateTime> new_status_times = new List<DateTime>(); 
            
            // вычитываем квитанции
            // запрашиваем по одной записи на новый статус квтитанции - есть признак в таблице
            NpgsqlDataReader rdr = null;
            db_conn.do_exec_query("SELECT  qvit_status_txt, qvit_status_msg, qvit_time_status "+
                                  "FROM s_pif_qvits " +
                                  "WHERE pif_file_guid='" +
                                  sql_esc(msg_guid)+"'  ORDER BY qvit_idx", out rdr, true, true);
            // The three lists are filled in the same order (qvit_idx), so the same index in each
            // refers to the same receipt.
            while (rdr.Read())
            {
                new_status_times.Add( (DateTime)rdr["qvit_time_status"]);
                string s_txt = rdr["qvit_status_txt"] as string;
                new_status_txt.Add(s_txt);

                string s_msg = "";
                if (rdr["qvit_status_msg"] !=System.DBNull.Value)
                {
                    s_msg = rdr["qvit_status_msg"] as string;
                }
                
                // When a receipt has its own message, new_status gets that message in place of the
                // short status text; new_status_txt always keeps the short text.
                if (s_msg != "")
                {
                    s_txt = s_msg;
                }
                new_status.Add(s_txt);
            }
            rdr.Close();
            // для каждого провереяем состояние уведомления - оно может быть один раз на статус 
            //      при этом перебираем все подписки уведомления - проверяем - нужны ли уведомления? если уже было, то пропускаем в подписке
            //      в дальнейшем использовании, функция уведомления будет сохранять дату последнего уведомления нового статуса в таблице квитанций
            //       и выполнять проверку на достижение срока для уведомления этого статуса

            for (int i = 0; i < notifs.Count; i++)
            {
                RCNotifyPifNewStatus curr_ns = notifs[i];
                // Subscriptions for other fund codes are skipped.
                if (!curr_ns.check_for_pif_code(pif_short_name)) continue;

                curr_ns.try_send_notify(smtpc, rep_dt,pif_short_name,pif_full_path,new_status_txt,new_status,new_status_times,regn);
            }

            // устанавливаем дату последней отправки для записи
            db_conn.do_command_query("UPDATE s_pif_files SET was_new_qvit =false, last_note_send=" + sql_utils.DateTime_ToSqlDateTimeStr(DateTime.Now, true) +
                                     " WHERE file_guid = '" + sql_esc(msg_guid) + "' ", true, true);
        }
        /// <summary>
        /// Fetches the receipts of one sent file from the REST service. If any receipt is new, the
        /// stored set is replaced by the full new set and the file's summary status is updated. A
        /// newly issued registration number is stored as well. The notification check always runs
        /// at the end.
        /// </summary>
        protected void check_qvits_for_msg(PsDb db_conn, string msg_guid,ref bool was_oper)
        {
            // запрашиваем список от сервера
            // считаем, что если отсутствуют квтитации, то дата добавления - это есть дата последнего статуса, которую проставляет этот метод
            // если квтитации есть, то заполняем для них даты и после вставки дату последнего обновления и сбрасываем признак новой квтитанции, если все получается
            // сбрасывать признак новой квитанции, только после рассылки уведомлений последней, если уведомления не нужно слать,то можно сбрасывать сразу

            // urls, login, pwd
            RCLocalDbConfig dbc = new RCLocalDbConfig(db_conn);
            RCPifSenderConfig opt = dbc.get_current_pif_send_config();
            // When the sender is turned off, no receipts are fetched and no notes are sent.
            if (!opt.sender_active) return;

            RCSmtpNoterConfig smtpc = dbc.get_current_smtp_noter_config();
            List<string> old_qvit_guids = new List<string>();
            
            // вычитываем квитанции
            // запрашиваем по одной записи на новый статус квтитанции - есть признак в таблице
            NpgsqlDataReader rdr = null;
            db_conn.do_exec_query("SELECT qvit_guid " +
                                  "FROM s_pif_qvits " +
                                  "WHERE pif_file_guid='" +
                                  sql_esc(msg_guid)+"'", out rdr, true, true);
            while (rdr.Read())
            {
                old_qvit_guids.Add( rdr["qvit_guid"] as string);
            }
            rdr.Close();

            
            EsodResult rez;
            EsodHttpClient.RestHttpClient http_client = new RestHttpClient(opt.rest_url,
                                                                           opt.user_name_login, opt.user_name_pwd);
            Message msg = http_client.getMessageInfo(msg_guid,out rez);
            // A service error or a missing message throws, and th_main then backs off for 300
            // seconds.
            if (!rez.isOk())
            {
                throw new RexBaseException(rez.message, rez.messageEx, true, false);
            }

            if (msg == null)
            {
                throw new RexBaseException("Ошибка вызова GetMessageInfo - result=NULL", true, false);
            }



            DateTime otch_date = DateTime.MinValue;
            string pif_code = "";
            string pif_full_path = "";
            string old_regn = "";
            get_msg_pif_reqs(db_conn,msg_guid, out otch_date,out pif_code, out pif_full_path, out old_regn);

            string new_regn = "";
            if (msg.RegNumber != null) new_regn = msg.RegNumber;
            bool flag_set_new_regn = false;
            // Only a first registration number is stored; once regn is set it is never replaced.
            if (new_regn.Trim() != "" && old_regn == "") flag_set_new_regn = true;
        
            Receipt[] rs = msg.Receipts;
            // проверяем - если есть статус SENT на получении, то дата обработки является приориетной записью
            // если нет, то мы считаем, что это - соответствующая квитанция
            bool was_ss_sent = false;
            // If any SENT or RECEIVED receipt has a status time, all receipts are ordered by
            // status time; otherwise they are ordered by receive time.
            if (rs != null)
            {
                for (int ii = 0; ii < rs.Length; ii++)
                {
                    Receipt ress = rs[ii];
                    if (ress.Status != null && ress.Status != "")
                    {
                        EsodStatus stat = new EsodStatus(ress.Status);
                        // наличие даты у полной обработки является признаков обновления и перехода в это состояние
                        if (stat.getStatusKey() == StatusKey.delivered || stat.getStatusKey() == StatusKey.sent)
                        {
                            if (ress.StatusTime != DateTime.MinValue)
                            {
                                was_ss_sent = true;
                                break;
                            }
                        }
                    }
                }
            }

            // Сортируем полученные результаты по дате прменения ("SS_SENT-SS_RECEIPT"  или "SS_RECEIVE) с конца
            List<Receipt> sorted_rs = new List<Receipt>();
            if (rs != null)
            {
                // Insertion sort, ascending. The strict < keeps equal keys in the order the
                // service sent them, and the last element becomes the file's current status.
                for (int ii = 0; ii < rs.Length; ii++)
                {
                    // вставляем элементы в том порядке, в котором необходимо сортировать
                    Receipt insert_r = rs[ii];
                    int iii = 0;
                    for (; iii < sorted_rs.Count; iii++)
                    {
                        // перывая проверка выполняется, если есть квитанции об обработке, в этом случае
                        // проверяем, что мы вставляем запись ПОЗЖЕ (в поседнюю очередь)
                        if (was_ss_sent)
                        {
                            if (get_actual_time_status_priority(insert_r) < get_actual_time_status_priority(sorted_rs[iii]))
                            {
                                break;
                            }
                        }
                        else
                        {// подтвержденных состояний нет - ориентируемся на время проявления документа в базе УДБО

                            if (get_actual_time_receive_priority(insert_r) < get_actual_time_receive_priority(sorted_rs[iii]))
                            {
                                break;
                            }
                        }
                    }
                    sorted_rs.Insert(iii, insert_r);
                }
            }

            // если хоть одна новая квитация существует, то - удаляем все старые квитанции, вставляем новые
            // для каждой квитанции вставляем данные из пришедшей обертки, остальные поля после добавления - обновляем из записи последней квитанции
            bool is_need_check = false;
            if (sorted_rs.Count > 0)
            {
                bool has_new_qvits = false;
                // Having no stored receipts counts as news. Otherwise news means at least one
                // receipt Id that is not stored yet. A changed status under a known Id is not
                // detected.
                if (old_qvit_guids.Count == 0)
                {
                    has_new_qvits = true;// в старых небыло - а в новых есть
                    // Печатаем в логи с тупо пришедшими статусами
                    for (int i = 0; i < sorted_rs.Count; i++)
                    {
                        new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM,
                                   "Новые квитанции для сообщения " + msg_guid,
                                    "Обнаружена новая квитанция для сообщения "+ msg_guid+", статус обработки:" + EsodStatus.getDescription(sorted_rs[i].Status)).log();
                    }
                }
                else
                {// проверяем старые и новые квитанции - ищем хоть одну которая не из старых
                    for (int i = 0; i < sorted_rs.Count; i++)
                    {
                        if (!old_qvit_guids.Contains(sorted_rs[i].Id))
                        {
                            has_new_qvits = true; 
                            new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM,
                                   "Новые квитанции для сообщения " + msg_guid,
                                    "Обнаружена новая квитанция для сообщения " + msg_guid + ", статус обработки:" + EsodStatus.getDescription(sorted_rs[i].Status)).log();
                        }
                    }
                }

                string last_short_status = "";
                string last_full_status = "";
                DateTime last_it_status = DateTime.Now;
                DateTime last_it_status_status = DateTime.Now;
                DateTime last_it_status_status_status = DateTime.Now;

                string last_status_txt = "";
                StatusKey last_status_key = default(StatusKey);


                if (has_new_qvits)// есть новые данные, добавлются и выполняем первичные уведомления
                {
                    // The delete and the inserts are committed together, so readers never see a
                    // half-replaced receipt set.
                    using (NpgsqlTransaction tran_del = db_conn.begin_transaction(false))
                    {
                        // стираем патомка - квитанции для сообщения
                        db_conn.do_command_query("DELETE FROM s_pif_qvits WHERE pif_file_guid='" +
                                                 sql_esc(msg_guid) + "'", true, true);


                        for (int i = 0; i < sorted_rs.Count; i++)
                        {
                            Receipt r = sorted_rs[i];
                            // OK, вставляем квитанцию (Время получения)
                            last_status_key = (new EsodStatus(r.Status)).getStatusKey();
                            last_short_status = EsodStatus.getDescription(r.Status);
                            string next_add_txt = "";
                            if (r.Message != null)
                            {
                                next_add_txt = r.Message;
                            }

                            last_status_txt = "";
                            if (last_short_status != "")
                            {
                                last_status_txt = last_short_status;
                            }

                            if (next_add_txt != "")
                            {
                                if (last_status_txt != "")
                                {
                                    // Avoids a doubled prefix such as "ошибка:ошибка..." when the
                                    // message already starts with the status word; the message is
                                    // then used alone.
                                    if (last_status_txt.Trim().ToLower() == "ошибка" && next_add_txt.Trim().ToLower().IndexOf("ошибка") == 0)
                                    {// не бывает ошибка: ошибка: - а ошибка: все равно написано
                                        last_status_txt = next_add_txt;
                                    }
                                    else
                                    {
                                        last_status_txt = last_status_txt + ":" + next_add_txt;
                                    }
                                }
                                else
                                {
                                    last_status_txt = next_add_txt;
                                }
                            }

                            // установка времен в таблицу их квитанций  - это, на самом деле, нам не нужно - ебо мы ориентируемся на их последнюю информацию 
                            last_it_status = DateTime.MinValue;
                            if (r.ReceiveTime != DateTime.MinValue) last_it_status = (DateTime)r.ReceiveTime;
                            // The service times are converted to local time; a MinValue input is
                            // left as is, so the checks below still detect it.
                            if (last_it_status != DateTime.MinValue) last_it_status = last_it_status.ToLocalTime();
                            last_it_status_status = DateTime.MinValue;
                            if (r.StatusTime != DateTime.MinValue) last_it_status_status = (DateTime)r.StatusTime;
                            if (last_it_status_status != DateTime.MinValue) last_it_status_status = last_it_status_status.ToLocalTime();

                            // The file's last-status time is the status time, or the receive time
                            // if that is missing, or now if both are missing.
                            if (last_it_status_status != DateTime.MinValue) last_it_status_status_status = last_it_status_status;
                            else if (last_it_status != DateTime.MinValue) last_it_status_status_status = last_it_status;
                            else last_it_status_status_status = DateTime.Now;

                            // на всякий случай - для полного корректоного сохороения типов - преобразуем даты в стринги (если они пустые - то мы подставим в них содержимое c# now
                            if (last_it_status == DateTime.MinValue) last_it_status = DateTime.Now;
                            if (last_it_status_status == DateTime.MinValue) last_it_status_status = DateTime.Now;
                            // Status texts are passed as parameters because they come from the
                            // service as free text; qvit_idx keeps the sorted order that
                            // check_notes_for_send reads back.
                            db_conn.do_command_query_par("INSERT INTO s_pif_qvits(pif_file_guid, qvit_idx, qvit_time, qvit_time_status, qvit_status_i, "
                                                         + "qvit_status_txt, qvit_status_msg, qvit_guid) VALUES('" + sql_esc(msg_guid) + "'," + i.ToString() + ","
                                                         + sql_utils.DateTime_ToSqlDateTimeStr(last_it_status, true) + ", "
                                                         + sql_utils.DateTime_ToSqlDateTimeStr(last_it_status_status, true) + ","
                                                         + ((int)last_status_key).ToString() + ", :param01, :param02,'" + sql_esc(r.Id) + "' )",
                                                         new string[2] { last_short_status, next_add_txt }, true, true);
                        }
                        // The summary UPDATE runs after the commit, so if it fails the receipts
                        // are stored but the summary is not.
                        db_conn.commit_transaction(tran_del);

                        // вносим данные с общим состоянием в основную таблицу

                        db_conn.do_command_query_par("UPDATE s_pif_files SET date_last_status = " +
                                                     sql_utils.DateTime_ToSqlDateTimeStr(last_it_status_status_status, true) +
                                                     ", date_qvit_info_changed = " + sql_utils.DateTime_ToSqlDateTimeStr(DateTime.Now, true) + 
                                                     ", date_last_conn=" +
                                                     sql_utils.DateTime_ToSqlDateTimeStr(DateTime.Now, true) +
                                                     ", status_i=" +
                                                     ((int)last_status_key).ToString() +
                                                     ", status_txt_short = :param01,status_txt_long= :param02, flag_readed = false, "+
                                                     " was_new_qvit=true, regn=:param03 WHERE file_guid='" +
                                                     sql_esc(msg_guid) + "'", new string[3] { last_short_status, last_status_txt, flag_set_new_regn ? new_regn : old_regn}, true, true);
                        new REventTraceDisk("Date last status 1");

                        is_need_check = true;// считаем, что квитанции обновлены под уведомление (даты оновлены)
                        // вторичные уведомления здесь делать не нужно, так как это - новые квитанции
                        // и нам нужно дождаться проверки еще нескольких, после чего - только разослать 1 уведомление
                        db_conn.get_seq_and_incr(@"pif_files_state_seq", true);
                        was_oper = true;
                    }
                }
            }
            // When nothing new arrived, only the time of the last contact moves forward. A first
            // registration number also counts as a state change.
            if (!is_need_check)
            {
                if (flag_set_new_regn)
                {
                    // тут и время последней проверки/доставки
                    db_conn.do_command_query_par("UPDATE s_pif_files SET date_last_conn = " +
                                                 sql_utils.DateTime_ToSqlDateTimeStr(DateTime.Now, true) +
                                                 ", date_qvit_info_changed = " + sql_utils.DateTime_ToSqlDateTimeStr(DateTime.Now, true) + 
                                                 ", date_last_status = " + sql_utils.DateTime_ToSqlDateTimeStr(DateTime.Now, true) + 
                                                 ", regn=:param01 WHERE file_guid = '" + sql_esc(msg_guid) + "'", new string[1] { new_regn}, true, true);
                    db_conn.get_seq_and_incr(@"pif_files_state_seq", true);
                    was_oper = true;
                }
                else
                {
                    // В этом варианте - просто обновляем данные последнего подключения и все
                    db_conn.do_command_query("UPDATE s_pif_files SET date_last_conn = " +
                                             sql_utils.DateTime_ToSqlDateTimeStr(DateTime.Now, true) +
                                              " WHERE file_guid = '" + sql_esc(msg_guid) + "'", true, true);
                }
            }

            // Runs after every poll, so notes held back by the minutes delay go out on later polls
            // even when no new receipts come in.
            check_notes_for_send(db_conn,msg_guid,smtpc);
        }






        /// <summary>
        /// Worker loop. It reconnects when the connection id changes and checks the license flag.
        /// The first poll is for files sent in the last hour. The second is for the 20 active files
        /// with the oldest last contact. After that come the reports and a pause.
        /// </summary>
        protected void th_main()
        {
            curr_state = EThreadState.THREAD_RUNNING;
            Thread.Sleep(1000);

            PsDb db_conn = new PsDb();
            
            // последнее прочитанное значение счетчика изменений уведомлений
            ulong last_up_upper_slow = 0;

            NpgsqlDataReader rdr = null;

            bool was_exc = false;
            while (!TrGlobal.app_stater.is_to_stop())
            {
                Thread.Sleep(1000);

                ulong curr_db_conn_id;
                // No database yet: the loop polls again every second.
                if (!TrGlobal.app_stater.is_db_active(out curr_db_conn_id)) continue;

                bool is_lic_ok = false;
                if (!db_conn.is_connected(curr_db_conn_id))
                {
                    RPsDbConfig db_config = TrGlobal.global_options.get_current_db_config();

                    bool cres = db_conn.connect(db_config, true, curr_db_conn_id);
                    if (!cres)
                    {
                        continue;
                    }
                }
                RCAuthConfig auth_opt = null;
                RCLocalDbConfig cfg_db = null;
                try
                {
                    cfg_db = new RCLocalDbConfig(db_conn);
                    auth_opt = cfg_db.get_current_auth_config();
                }catch(RexDbException exx)
                {
                    // A config read failure just retries on the next one-second tick.
                    continue;
                }
                if (auth_opt != null)
                {
                    byte inf = 0;
                    bool lic_chk = false;
                    if (auth_opt.EncodedKey != "" && auth_opt.LicensedTo != "")
                    {
                        byte[] llm; DateTime exxp;
                          CRAuthModel.decode_key(auth_opt.EncodedKey, out llm, out exxp, out inf);
                        lic_chk = true;
                    }

                    // Bit 16 of the license info byte turns the fund features on; inf stays 0 when
                    // no key is loaded.
                    if ((inf & 16) > 0)
                    {
                        is_lic_ok = true;
                    }
                    else if (lic_chk)
                    {
                        new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                                                    @"Текущая лицензия не поддерживает работу с ПИФ!",
                                                    @"Текущая лицензия не поддерживает работу с ПИФ! код - "+inf.ToString()).log();
                    }
                    else
                    {
                        new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, @"Поддержка работы с ПИФ неактивна, так как ключ лицензии не загружен", "").log();
                    }
                }

                // No license: a 20-second pause. After an exception: a 300-second pause that can
                // be cut short by a stop request. was_exc is reset, so one failure causes only one
                // long pause.
                if (!is_lic_ok || was_exc)
                {
                    int chk_cnt = 20;
                    if (was_exc) chk_cnt = 300;
                    was_exc = false;

                    while (!TrGlobal.app_stater.is_to_stop() && chk_cnt-- > 0)
                    {
                        Thread.Sleep(1000);
                    }
                    continue;
                }

                try
                {
                    RCPifSenderConfig opt = cfg_db.get_current_pif_send_config();
                    if (!opt.sender_active) continue;
                

                    // либо в начале каждой минуты, либо по прерыванию - если данные изменились, проверяем
                    // - получаем список новых пифов к отправке и отправляем их в ЕСЕД, если это успешно, то только после этого обрабатываем статусы
                    bool was_oper = false;
                    // Nothing is done from 00:00 to 04:59 local time; Hour is never above 23, so
                    // only the < 5 test has effect.
                    if (System.DateTime.Now.Hour > 23 || System.DateTime.Now.Hour < 5) continue;

                    check_new_for_send(db_conn,ref was_oper);

                    // Проверяем, не изменилась ли база извещений - если изменилась - перегружаемся
                    ulong new_h = (ulong)db_conn.get_seq_val(@"s_notifications_state_seq",true);
                    // On the first pass the value is 0, so the notifications always load once.
                    // After that they reload only when the sequence grows.
                    if (last_up_upper_slow == 0 || new_h > last_up_upper_slow)
                    {
                        last_up_upper_slow = new_h;

                        notifs.Clear();

                        note_daily_rep = null;

                        NpgsqlDataReader not_rdr = null;
                        db_conn.do_exec_query("SELECT * "+
                                              "FROM s_notifications " +
                                              "WHERE is_active = true "+
                                              "ORDER BY not_id",out not_rdr,true,true);

                        while (not_rdr.Read())
                        {
                            RCNotify inot = RCNotify.create_from_db(not_rdr);
                            if (inot.get_n_type() == RCNotifyType.NOTIFY_TYPE_PIF_NEW_STATUS)
                            {
                                RCNotifyPifNewStatus inot_nstat = inot as RCNotifyPifNewStatus;
                                if (inot_nstat.not_sub_type == RCNotifyPifSubType.NOTIFY_PIF_SUBT_STATUS)
                                {

                                    if (!inot_nstat.is_daily_rep_type())
                                    {
                                        notifs.Add(inot_nstat);
                                    }
                                    else
                                    {
                                        // Only one daily-report subscription is kept; if several
                                        // are active, the one with the highest not_id wins.
                                        note_daily_rep = inot_nstat;
                                    }
                                }
                            }
                        }
                        not_rdr.Close();

                    }


                    // Сначала проверяем все файлы, отправленные за последний час
                    List<string> msg_files_gids = new List<string>();
                    // Files sent within the last hour are polled every pass, so fresh submissions
                    // get their first receipts quickly.
                    DateTime today_last = DateTime.Now-(new TimeSpan(1,0,0));
                    db_conn.do_exec_query("SELECT file_guid "+
                                          "FROM s_pif_files " +
                                          "WHERE NOT flag_blocked AND "+
                                          "date_send >" +sql_utils.DateTime_ToSqlDateTimeStr(today_last,true) +
                                          " ORDER BY date_cr", out rdr, true, true);
                    while (rdr.Read())
                    {
                        msg_files_gids.Add(rdr["file_guid"] as string);
                    }
                    rdr.Close();

                    // Асинхронные сигналы; обрабатываем все ... потом запускаем надо вызывать, после метода, позволяющего перегрузку настроек (он сам вызовет)
                    bool is_was_proc_intervention = false;
                    for (int i = 0; i < msg_files_gids.Count; i++)
                    {
                        // Stop is checked every two files; an interrupted pass restarts the loop,
                        // where the loop condition then ends it.
                        if ((i % 2) == 0 && i > 0)
                        {// проверки на асинхронный вызов выполняем каждый раз, когда обработали 2 файла
                            // останавливаемся прямо здесь
                            if (TrGlobal.app_stater.is_to_stop())
                            {
                                is_was_proc_intervention = true;
                                break;
                            }
                        }
                        // получаем квитанции по каждому сообещиню и обновляем состояния
                        check_qvits_for_msg(db_conn,msg_files_gids[i],ref was_oper);
                        Thread.Sleep(1000);// между каждым файлом - более длительный интервал проверки стоп-сигнала

                        // проверяем нет ли файлов к отправке - их надо отправлять в момент получения квитанций
                        check_new_for_send(db_conn,ref was_oper);
                    }
                    if(is_was_proc_intervention)continue;

                    // теперь - обновляем статуы последний активных (сегодня была проверка или они не определены)
                    msg_files_gids.Clear();
                    // active_day_time is in days. Ordering by date_last_conn with LIMIT 20 rotates
                    // through the older files, 20 at a time.
                    today_last = DateTime.Now - (new TimeSpan(opt.active_day_time, 0, 0, 0, 0));
                    db_conn.do_exec_query("SELECT file_guid " +
                                          "FROM s_pif_files " +
                                          "WHERE NOT flag_blocked AND " +
                                          "date_send >" + sql_utils.DateTime_ToSqlDateTimeStr(today_last, true) +
                                           " ORDER BY date_last_conn LIMIT 20", out rdr, true, true);
                    while (rdr.Read())
                    {
                        msg_files_gids.Add(rdr["file_guid"] as string);
                    }
                    rdr.Close();

                    // Асинхронные сигналы; обрабатываем все ... потом запускаем надо вызывать, после метода, позволяющего перегрузку настроек (он сам вызовет)
                    is_was_proc_intervention = false;
                    for (int i = 0; i < msg_files_gids.Count; i++)
                    {
                        if ((i % 2) == 0 && i > 0)
                        {// проверки на асинхронный вызов выполняем каждый раз, когда обработали 2 файла
                            // останавливаемся прямо здесь
                            if (TrGlobal.app_stater.is_to_stop())
                            {
                                is_was_proc_intervention = true;
                                break;
                            }
                        }
                        // получаем квитанции по каждому сообещиню и обновляем состояния
                        check_qvits_for_msg(db_conn, msg_files_gids[i], ref was_oper);
                        Thread.Sleep(1000);// между каждым файлом - более длительный интервал проверки стоп-сигнала

                        // проверяем нет ли файлов к отправке - их надо отправлять в момент получения квитанций
                        check_new_for_send(db_conn,ref was_oper);
                    }
                    if (is_was_proc_intervention) continue;

                    check_daily_rep_for_send(db_conn);

                    // После получения всех новых квитанций ждем 5-30 секунд перед новой проверкой
                    int chk_cnt = 30;
                    // A pass that changed data waits 5 seconds instead of 30, so polling runs
                    // faster while receipts are arriving.
                    if (was_oper)
                    {// если получили вообще какие-нибудь новые данные - то ускоряем переход в дежурный режим работы - чтобы интенсивнее получать данные
                        chk_cnt = 5;
                    }
                    while (!TrGlobal.app_stater.is_to_stop() && chk_cnt-- > 0)
                    {
                        Thread.Sleep(1000);
                    }
                    if (TrGlobal.app_stater.is_to_stop()) break;
                }
                catch (RexDbException ex)
                {
                    was_exc = true;
                    continue;
                }
                catch (RexBaseException exx)
                {
                    was_exc = true;
                    continue;
                }
                catch (Exception ex)
                {
                    was_exc = true;
                    // Only the first 20 characters go into the event title; the full text goes
                    // into the details.
                    string short_msg = ex.Message.Length > 20 ? ex.Message.Substring(0, 20) : ex.Message;
                    new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_USER, "Возникла системная ошибка:" + 
                                                                              short_msg + "...","Текст исключения: " + ex.Message).log();
                }
            }

            curr_state = EThreadState.THREAD_ENDED;
        }
    }
}
