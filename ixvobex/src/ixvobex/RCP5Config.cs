/*
 * Runs a polling loop on its own thread that checks a PostgreSQL database through PsDb. Each round
 * it confirms that the tr_params table exists with db_version '2' and keeps a cached list of
 * active outgoing-report notifications. For every report output whose send status changed, it logs
 * an event and, when the SMTP notifier is on, passes the output to the notification objects chosen
 * by its message type. Static helpers read sc_version and db_version from tr_params to gate
 * features, and is_rc_tran_module_exists caches its versioned result in a static field that the
 * GUI helper and the loop's wait step read. The same file holds a collection of code/alias/folder
 * tags that stays unique and sorted as tags are added, and a sender settings class that
 * round-trips through XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Npgsql;

namespace ixvobex {
    //фоновый поток контроля изменения статуса выхода отчетов
    //также работает с уведомлениями о событиях
    class RCP5UpdaterTr {
        //для получения был ли модификаы в модуле ВПБР
        public static volatile int is_rc_tran_module_exists_last_res = -1;
        /// <summary>
        /// Not assigned anywhere in this file. th_main skips all database work while this is false,
        /// so until it becomes true the loop keeps waiting.
        /// </summary>
        public static volatile bool was_rules_loaded = false;
        //--
        public static lkcb_workflow.RCP5TranStatusMonitor stat_monitor = new lkcb_workflow.RCP5TranStatusMonitor();
        
        /// <summary>
        /// Static, so the 30-minute throttle in check_wrong_tran_db_version is shared by all
        /// instances. DateTime.MinValue means no check has run yet, which forces the first one.
        /// </summary>
        private static DateTime start_time = DateTime.MinValue; //время последенй проверки БД
        /// <summary>
        /// Written by the worker thread: THREAD_RUNNING on entry to th_main and THREAD_ENDED after
        /// its loop. get_thread_state reads it from other threads, and volatile makes those reads
        /// see the latest write.
        /// </summary>
        private volatile EThreadState curr_state;
        //--
        public void start() {
            // Runs th_main on this instance in a new foreground thread. The loop inside ends only
            // when TrGlobal.app_stater reports a stop.
            Thread th = new Thread(th_main);
            th.Start();
        }
        //--
        public EThreadState get_thread_state() {
            // Before th_main starts, this returns the enum's default value, not THREAD_RUNNING.
            return curr_state;
        }
        //проверяет уведомления на выход
        protected bool check_notifyes_for_update(List<RCNotify> notifyes, ref ulong not_state, PsDb db_conn) {
            bool b_res = false;
            // The sequence value works as a change counter. The list is reloaded only on the first
            // call (not_state 0) or when the sequence has moved past the stored value. For
            // example, with not_state 5 and a sequence value of 5, the method returns false and
            // leaves the list alone; a value of 7 reloads the list and stores 7.
            ulong new_ug = (ulong)db_conn.get_seq_val("s_notifications_state_seq");
            if (not_state == 0 || new_ug > not_state) {
                not_state = new_ug;
                // Cleared before refilling so that deactivated or deleted notifications drop out.
                // The caller's list object is kept, so th_main sees the new contents without
                // taking a return value.
                notifyes.Clear();
                NpgsqlDataReader notify_reader = null;
                // Ordering by not_id gives a stable order, which th_main later follows when it
                // sends notifications.
                db_conn.do_exec_query("SELECT * FROM s_notifications WHERE is_active = true ORDER BY not_id", out notify_reader);
                while (notify_reader.Read()) {
                    // Of all active rows, only the outgoing-report subtype of five notification
                    // types is kept; every other row is read and dropped.
                    RCNotify not_tag = RCNotify.create_from_db(notify_reader);
                    //КУС
                    if (not_tag.get_n_type() == RCNotifyType.NOTIFY_TYPE_KYC) {
                        // The cast relies on create_from_db returning the subclass that matches
                        // get_n_type for that row.
                        RCNotifyKyc not = not_tag as RCNotifyKyc;
                        if (not.not_sub_type == RCNotifyKycType.NOTIFY_KYC_OUT_REPORT) {
                            notifyes.Add(not);
                        }
                    }
                    //--отчёт по сделкам
                    if (not_tag.get_n_type() == RCNotifyType.NOTIFY_TYPE_DELTA) {
                        RCNotifyDelta not = not_tag as RCNotifyDelta;
                        if (not.not_sub_type == RCNotifyDeltaType.NOTIFY_DELTA_OUT_REPORT) {
                            notifyes.Add(not);
                        }
                    }
                    //--
                    if (not_tag.get_n_type() == RCNotifyType.NOTIFY_TYPE_5930) {
                        RCNotify5930 not = not_tag as RCNotify5930;
                        if (not.not_sub_type == RCNotify5930Type.NOTIFY_5930_OUT_REPORT) {
                            notifyes.Add(not);
                        }
                    }
                    //--
                    if (not_tag.get_n_type() == RCNotifyType.NOTIFY_TYPE_AZV) {
                        //анализ АЗВ
                        var not = not_tag as RCNotifyAZV;
                        if (not.not_sub_type == RCNotifyAZVType.NOTIFY_AZV_OUT_REPORT) {
                            notifyes.Add(not);
                        }
                    }
                    //--
                    if (not_tag.get_n_type() == RCNotifyType.NOTIFY_TYPE_RFOIV) {
                        //анализ, Потоковая отчетность из внешней системы РДО на ИВ
                        var not = not_tag as RCNotifyRFoiv;
                        if (not.not_sub_type == RCNotifyRFoivType.NOTIFY_RVOIV_OUT_REPORT) {
                            notifyes.Add(not);
                        }
                    }
                    
                }
                // true means the list was reloaded this call; th_main does not use the return
                // value.
                notify_reader.Close();
                b_res = true;
            }
            return b_res;
        }
        //есть ли расширение для модуля
        public static bool is_db_extension_enabled(PsDb db_conn, bool update_if_not_enabled = false) {
            // The mere presence of the db_extension_version key is the marker; its value is never
            // read.
            if (db_conn.do_scalar_query("SELECT COUNT(*) FROM tr_params WHERE param_key=" + sql_utils.StrVal("db_extension_version")) != 0) {
                return true;
            } else {
                // With update enabled, the marker row is written and the table is created, but
                // this call still returns false; the next call finds the row and returns true.
                if (update_if_not_enabled) {
                    //создаем таблицу для хранения данных о новых заявках
                    db_conn.do_command_query("INSERT INTO tr_params(param_key, param_value) VALUES('db_extension_version', '1')");
                    
                    // IF NOT EXISTS keeps this step harmless when the table is already there
                    // without the marker row. Each row links an incoming message to a rule, with
                    // is_new defaulting to true, and both foreign keys cascade so that deleting a
                    // message or a rule removes its links.
                    db_conn.do_scalar_query(@"CREATE TABLE IF NOT EXISTS s_tr_msg_in_rules(
   msg_in_id integer NOT NULL,
   tr_rule_id integer NOT NULL,
   is_new boolean NOT NULL DEFAULT true,
   cr_date timestamp with time zone NOT NULL DEFAULT now(),
   CONSTRAINT pk_s_tr_msg_in_rules PRIMARY KEY(msg_in_id, tr_rule_id),
   CONSTRAINT fk_s_tr_msg_in_rules_msg_in_id FOREIGN KEY(msg_in_id)
      REFERENCES tr_msg_in(id) MATCH SIMPLE
      ON UPDATE CASCADE ON DELETE CASCADE,
   CONSTRAINT fk_s_tr_msg_in_rules_tr_rule_id FOREIGN KEY(tr_rule_id)
      REFERENCES tr_rules(id) MATCH SIMPLE
      ON UPDATE CASCADE  ON DELETE CASCADE)");
                }
                return false;
            }
        }
        //на версии 0.13 поддерживает ЕПВВ (можно сказать, ПИФ)
        public static bool is_rc_tran_module_compatible_epvv_in(PsDb db_conn) {
            NpgsqlDataReader vers_reader = null;
            // Only the first row is read. A missing key or a NULL value leaves the string empty,
            // which makes the method return false.
            db_conn.do_exec_query("SELECT param_value FROM tr_params WHERE param_key = 'sc_version'", out vers_reader);
            string loc_version_str = "";
            if (vers_reader.Read() && vers_reader["param_value"] != DBNull.Value) {
                loc_version_str = vers_reader["param_value"] as string;
            }
            vers_reader.Close();
            //проверка, что 1.0.2.13, то есть, >= 13, это версия ВПБР
            if (loc_version_str != "") {
                int ls = loc_version_str.LastIndexOf(".");
                if (ls > -1) {
                    loc_version_str = loc_version_str.Substring(ls + 1);
                    int tm_v = 0;
                    if (int.TryParse(loc_version_str, out tm_v) && tm_v >= 13) {
                        return true;
                    }
                }
            }
            return false;
        }
        //на версии 0.18 поддерживает отображение маски файла (05.04.2021)
        public static bool is_rc_tran_module_compatible_file_filter_mask(PsDb db_conn) {
            NpgsqlDataReader vers_reader = null;
            db_conn.do_exec_query("SELECT param_value FROM tr_params WHERE param_key = 'sc_version'", out vers_reader);
            string loc_version_str = "";
            if (vers_reader.Read() && vers_reader["param_value"] != DBNull.Value) {
                loc_version_str = vers_reader["param_value"] as string;
            }
            vers_reader.Close();
            //проверка, что 1.0.2.18, то есть, >= 18, это версия ВПБР
            if (loc_version_str != "") {
                int ls = loc_version_str.LastIndexOf(".");
                if (ls > -1) {
                    loc_version_str = loc_version_str.Substring(ls + 1);
                    int tm_v = 0;
                    if (int.TryParse(loc_version_str, out tm_v) && tm_v >= 18) {
                        return true;
                    }
                }
            }
            return false;
        }
        //на версии 0.11 поддерживает ОВ
        public static bool is_rc_tran_module_compatible_5930(PsDb db_conn) {
            NpgsqlDataReader vers_reader = null;
            db_conn.do_exec_query("SELECT param_value FROM tr_params WHERE param_key = 'sc_version'", out vers_reader);
            string loc_version_str = "";
            if (vers_reader.Read() && vers_reader["param_value"] != DBNull.Value) {
                loc_version_str = vers_reader["param_value"] as string;
            }
            vers_reader.Close();
            //проверка, что 1.0.2.12, то есть, 12 и больше - версия ВПБР
            if (loc_version_str != "") {
                int ls = loc_version_str.LastIndexOf(".");
                if (ls > -1) {
                    loc_version_str = loc_version_str.Substring(ls + 1);
                    int tm_v = 0;
                    if (int.TryParse(loc_version_str, out tm_v) && tm_v > 11) {
                        return true;
                    }
                }
            }
            return false;
        }
        //нет необходимости делать проверку каждую секунду потока проверяющего завершение заявок
        public static bool is_rc_tran_module_exists_for_gui(PsDb db_conn) {
            // A cached 1 from the last versioned check is trusted without touching the database.
            // Otherwise only the table check runs, with check_db_version false, which leaves the
            // cache unchanged.
            if (is_rc_tran_module_exists_last_res == 1) {
                return true;
            } else {
                return RCP5UpdaterTr.is_rc_tran_module_exists(db_conn, false);
            }
        }
        //возвращает, "доступна ли" БД для работы с ПИФ (например, этим может быть грязная версия ВПБР, которую не следует обновлять, если уже установлен RCollector)
        public static bool is_rc_db_absolete_besides_vpbr(PsDb db_conn) {
            NpgsqlDataReader vers_reader = null;
            db_conn.do_exec_query("SELECT param_value FROM tr_params WHERE param_key = 'db_version'", out vers_reader);
            string loc_version_str = "";
            if (vers_reader.Read() && vers_reader["param_value"] != DBNull.Value) {
                loc_version_str = vers_reader["param_value"] as string;
            }
            vers_reader.Close();
            int ver = 0;
            // db_version must parse as an integer above 2: '3' returns true, while '2', an empty
            // value, NULL or non-numeric text returns false.
            if (int.TryParse(loc_version_str, out ver) && ver > 2) {
                return true;
            } else {
                return false;
            }
        }
        //проверяет может ли БД нормально работать
        public static bool is_rc_tran_module_exists(PsDb db_conn, bool check_db_version = false) {
            DateTime start_UTC = DateTime.Now;
            REventTraceDisk flColTrEvent = new REventTraceDisk("проверка БД на наличие обновления по ВПБР...");
            //--
            bool b_res = false;
            // Creating the table if missing and then dropping it when empty leaves a database
            // without tr_params as it was, so only a table that has rows counts as present. An
            // existing but empty tr_params is dropped as well.
            db_conn.do_command_query(@"CREATE TABLE IF NOT EXISTS tr_params 
(
   param_key character varying(20) NOT NULL,
   param_value character varying,
   CONSTRAINT tr_params_pkey_234234 PRIMARY KEY (param_key)
)", false);

            if (db_conn.do_scalar_query("SELECT COUNT(*) FROM tr_params") == 0) {
                db_conn.do_command_query("DROP TABLE tr_params");

            } else {
                b_res = true;
            }
            // The versioned check needs db_version to equal the string '2' exactly; '02' or '2 '
            // fails, as does a missing row.
            if (b_res && check_db_version) {
                NpgsqlDataReader vers_reader = null;
                db_conn.do_exec_query("SELECT param_value FROM tr_params WHERE param_key = 'db_version'", out vers_reader);
                string loc_version_str = "";
                if (vers_reader.Read() && vers_reader["param_value"] != DBNull.Value) {
                    loc_version_str = vers_reader["param_value"] as string;
                }
                vers_reader.Close();
                //статика-рабство!
                if (loc_version_str != 2.ToString()) {
                    b_res = false;
                }
            }
            //--
            if (check_db_version) {
                // Only versioned calls update the shared cache. A 0 stored here makes th_main wait
                // 60 s, and a 1 lets the GUI helper skip the database.
                if (b_res) {
                    is_rc_tran_module_exists_last_res = 1;
                } else {
                    is_rc_tran_module_exists_last_res = 0;
                }
            }
            return b_res;
        }
        //--
        //проверить неправильную базу для ВПБР
        protected void check_wrong_tran_db_version(PsDb db_conn) {
            //кидаем в генератор ошибки или в лог ошибку?
            //факт, если БД с ПИФ не рабочая, то кинуть ошибку и предложить обновиться
            bool b_do_check = true;
            // The first call always checks because start_time is still MinValue. Later calls check
            // only when more than 30 minutes have passed since the last check, so the warnings
            // below appear at most twice an hour.
            if (start_time != DateTime.MinValue) {
                b_do_check = false;
                if ((DateTime.Now - start_time).TotalMinutes > 30) {//для достижения спама - интервал в полчаса
                    b_do_check = true;
                }
            }
            if (b_do_check) {
                // The timestamp is set before the queries, so the 30-minute hold-off starts even
                // if a query throws.
                start_time = DateTime.Now;
                // th_main calls this only after the versioned check failed. If tr_params has rows,
                // db_version is therefore not '2', and the warning logged depends on whether that
                // value is above 2. If tr_params is absent or empty, nothing is logged.
                if (RCP5UpdaterTr.is_rc_tran_module_exists(db_conn, false)) {//если модуль есть, но БД неправильная?
                    if (RCP5UpdaterTr.is_rc_db_absolete_besides_vpbr(db_conn)) {
                        new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                            "RCollector не поддерживает БД VPBRAgent, обновите RCollector.", "RCollector не поддерживает БД VPBRAgent, обновите RCollector.").log();

                    } else {
                        string ltk = "Трубуемая версия БД ВПБР-агента - " + 2.ToString();
                        new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                            "Рекомендуется обновить ВПБР-агента до версии 1.2.14!",
                            "Рекомендуется обновить ВПБР-агента до версии 1.2.14!\r\nhttps://vendor-support.example/?page_id=2659").log();
                    }
                }
            }
        }
        
        //функция потока
        protected void th_main() {
            curr_state = EThreadState.THREAD_RUNNING;
            //--ждем, пока "всплывет" местный конфиг
            Thread.Sleep(1000);
            //--поток для работы с БД
            var db_conn = new PsDb();
            // was_err makes the next wait 300 s. last_not_state 0 makes the first
            // check_notifyes_for_update call load the list. b_first_step002 keeps the 2 s step
            // until the database first becomes usable.
            bool was_err = false;
            List<RCNotify> curr_notifyes_set = new List<RCNotify>();
            ulong last_not_state = 0;
            bool b_first_step002 = true;
            //--
            while (!TrGlobal.app_stater.is_to_stop()) {
                bool b_reconn_town_11 = false;
                //--обновление
                int rep_db_time_step_sec = 10;//основной шаг работы.
                // Step priority is: 300 s after an error; otherwise 60 s if the last versioned
                // check failed; otherwise 2 s while still waiting for the first usable database;
                // otherwise 10 s. For example, with no error and a cached 0, the wait is 60
                // one-second sleeps.
                if (was_err) {//проверяем при любом маймере реальную БД
                    rep_db_time_step_sec = 300;
                    // Cleared here so that one error causes only one 300 s pause.
                    was_err = false;
                } else if (is_rc_tran_module_exists_last_res == 0) {
                    rep_db_time_step_sec = 60;
                } else if (b_first_step002) {
                    rep_db_time_step_sec = 2;
                }
                //--цикл ожидания следующего шага
                for (int en = 0; en < rep_db_time_step_sec; en++) {
                    // Sleeping in one-second slices lets a stop request end the wait within about
                    // a second instead of after the whole step.
                    Thread.Sleep(1000);
                    if (TrGlobal.app_stater.is_to_stop()) {
                        b_reconn_town_11 = true;
                        break;
                    }
                }
                //--
                if (b_reconn_town_11) {
                    break;//если КС остановится в процессе проверки АЗВ, то вылезет ошибка, но она и так не пишется никуда. P5 - фоновый процесс.
                }
                //--сама работа: проверка состояния отправки ПИФ по сигналу от БД
                //проверка ошибки дб
                ulong db_state = 0;
                // Work runs only when app_stater reports the database as active and the rules have
                // been loaded. db_state is handed to is_connected and connect, so the connection
                // is rebuilt with the current database config when is_connected returns false.
                if (TrGlobal.app_stater.is_db_active(out db_state) && RCP5UpdaterTr.was_rules_loaded) {
                    // From here on, the default wait is 10 s instead of 2 s.
                    b_first_step002 = false;//другой шаг проверки, более быстрый

                    if (!db_conn.is_connected(db_state)) {//нужно переподключиться?
                        var db_conf = TrGlobal.global_options.get_current_db_config();
                        if (!db_conn.connect(db_conf, true/*критически*/, db_state)) {
                            // A failed connect skips this round's work and goes back to the wait
                            // at the current step.
                            continue;//чтобы не начинать полный цикл, нужно просто покрутиться
                        }
                    }
                   
                    try {
                        //--проверка существования версии
                        if (!RCP5UpdaterTr.is_rc_tran_module_exists(db_conn, true)) {
                            Thread.Sleep(2000);
                            check_wrong_tran_db_version(db_conn);
                            continue;
                        }
                        //--проверка существования схемы БД, и всякие другие вещи по мелочи, которые скорее всего не нужны
                        RCP5UpdaterTr.is_db_extension_enabled(db_conn, true);
                        //--проверяем, а не был ли обновлен список уведомлений
                        check_notifyes_for_update(curr_notifyes_set, ref last_not_state, db_conn);

                        //---
                        List<lkcb_workflow.RCP5OutMessageInfo> outs_updated_statuses;
                        // Fills outs_updated_statuses with the report outputs whose send status
                        // changed.
                        RCP5UpdaterTr.stat_monitor.check_out_status_updated(db_conn, out outs_updated_statuses);
                        // SMTP notifier settings are read again every round, so changes take
                        // effect on the next pass.
                        var set_not = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();
                        //--цикл обработки всех выходов отчетов с измененным статусом
                        for (int ti = 0; ti < outs_updated_statuses.Count; ti++) {
                            lkcb_workflow.RCP5OutMessageInfo lll = outs_updated_statuses[ti];
                            //залогировать изменение в любом случае
                            string noti_name = "";
                            // Every status change is logged at INFO before the notifier switch is
                            // checked, so changes are recorded even when no mail can go out.
                            string log_tt = lll.get_long_info_notify_text(out noti_name);
                            new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, 
                                       "По потоку \"" + noti_name +"\" зафиксировано изменение статуса отправки ЕПВВ...", 
                                        "Поток: " + noti_name + "\r\n" + log_tt).log();
                            //--
                            if (set_not.noter_on) {
                                //проверяем, что для данного МСГ тип есть уведомление
                                if (lll.get_p5_tran_msg_type == 1001u) {
                                    //запускаем отослать
                                    foreach (var not in curr_notifyes_set) {
                                        RCNotifyKyc cnot_kyc = not as RCNotifyKyc;
                                        if (cnot_kyc != null && cnot_kyc.not_sub_type == RCNotifyKycType.NOTIFY_KYC_OUT_REPORT) {
                                            // Every cached notification of the matching family and
                                            // subtype gets the chance to send for this output, in
                                            // not_id order.
                                            cnot_kyc.try_send_notify_out_msg_report(set_not, lll);
                                            
                                        }
                                        //--
                                        if (TrGlobal.app_stater.is_to_stop()) {
                                            break;
                                        }
                                    }
                                    //--
                                    if (TrGlobal.app_stater.is_to_stop()) {
                                        break;
                                    }
                                }
                                if (lll.get_p5_tran_msg_type == 2002u
                                    || lll.get_p5_tran_msg_type == 3002u) {
                                    //Заявка на выгрузку сделок из системы QUIK, ВУ, ИУ
                                    //запускаем отослать
                                    foreach (var not in curr_notifyes_set) {
                                        RCNotifyDelta cnot_kyc = not as RCNotifyDelta;
                                        if (cnot_kyc != null && cnot_kyc.not_sub_type == RCNotifyDeltaType.NOTIFY_DELTA_OUT_REPORT) {
                                            cnot_kyc.try_send_notify_out_msg_report(set_not, lll);
                                        }
                                        //--
                                        if (TrGlobal.app_stater.is_to_stop()) {
                                            break;
                                        }
                                    }
                                    //--
                                    if (TrGlobal.app_stater.is_to_stop()) {
                                        break;
                                    }
                                }
                                //--
                                if (lll.get_p5_tran_msg_type == 4002u) {
                                    //Заявка на выгрузку РБА
                                    //запускаем отослать
                                    foreach (var not in curr_notifyes_set) {
                                        RCNotify5930 cnot_kyc = not as RCNotify5930;
                                        if (cnot_kyc != null && cnot_kyc.not_sub_type == RCNotify5930Type.NOTIFY_5930_OUT_REPORT) {
                                            cnot_kyc.try_send_notify_out_msg_report(set_not, lll);
                                        }
                                        //--
                                        if (TrGlobal.app_stater.is_to_stop()) {
                                            break;
                                        }
                                    }
                                    //--
                                    if (TrGlobal.app_stater.is_to_stop()) {
                                        break;
                                    }
                                }
                                //--
                                if (lll.get_p5_tran_msg_type == 5002u) {
                                    //Заявка на выгрузку АЗВ
                                    //запускаем отослать
                                    foreach (var not in curr_notifyes_set) {
                                        RCNotifyAZV cnot_kyc = not as RCNotifyAZV;
                                        if (cnot_kyc != null && cnot_kyc.not_sub_type == RCNotifyAZVType.NOTIFY_AZV_OUT_REPORT) {
                                            cnot_kyc.try_send_notify_out_msg_report(set_not, lll);
                                        }
                                        //--
                                        if (TrGlobal.app_stater.is_to_stop()) {
                                            break;
                                        }
                                    }
                                    //--
                                    if (TrGlobal.app_stater.is_to_stop()) {
                                        break;
                                    }
                                }
                                //--
                                if (lll.get_p5_tran_msg_type == 6002u) {
                                    //Заявка на выгрузку РДФОИВ
                                    //запускаем отослать
                                    foreach (var not in curr_notifyes_set) {
                                        RCNotifyRFoiv cnot_kyc = not as RCNotifyRFoiv;
                                        if (cnot_kyc != null && cnot_kyc.not_sub_type == RCNotifyRFoivType.NOTIFY_RVOIV_OUT_REPORT) {
                                            cnot_kyc.try_send_notify_out_msg_report(set_not, lll);
                                        }
                                        //--
                                        if (TrGlobal.app_stater.is_to_stop()) {
                                            break;
                                        }
                                    }
                                    //--
                                    if (TrGlobal.app_stater.is_to_stop()) {
                                        break;
                                    }
                                }
                            }

                        }
                    } catch (RexDbException) {
                        // Database and application exceptions only set was_err, which makes the
                        // next wait 300 s; they are not logged here.
                        was_err = true;
                    } catch (RexBaseException) {
                        was_err = true;
                    } catch (System.Exception ex) {
                        was_err = true;
                        // A message longer than 20 characters is cut to its first 20 for the short
                        // log text, and '...' is appended either way. The full message goes into
                        // the details.
                        string short_msg = ex.Message.Length > 20 ? ex.Message.Substring(0, 20) : ex.Message;
                        new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_USER, "Возникла системная ошибка:" + short_msg + "...",
                                                         "Текст исключения: " + ex.Message).log();
                    }
                }
            }//while (!TrGlobal.app_stater.is_to_stop())
            //--устанавливам состояние потока в завершено
            this.curr_state = EThreadState.THREAD_ENDED;
        }//th_main
    }

    //----------------
    //коллекция ПИФов для конфигурации
    public class RCPifCollection {
        /// <summary>
        /// internal_add_pif inserts in ascending string.CompareTo order of the code. set_from_list
        /// and the copy constructor keep the order they are given, and replace_tag keeps the
        /// replaced tag's position.
        /// </summary>
        protected List<RCPifTag> pifs = new List<RCPifTag>();
        //--
        //конструктор по умолчанию
        public RCPifCollection() {
           
        }
        //--
        public void set_from_list(List<RCPifTag> new_pifs) {
            // Each tag is copied with RCPifTag's copy constructor, so later edits to the caller's
            // tags do not reach this collection.
            pifs = new List<RCPifTag>();
            for (int ti = 0; ti < new_pifs.Count; ti++) {
                pifs.Add(new RCPifTag(new_pifs[ti]));
            }
        }
        //конструктор копирования
        public RCPifCollection(RCPifCollection _other) {
            // Copies each tag, as set_from_list does, so the two collections can be edited
            // independently.
            pifs = new List<RCPifTag>();
            for (int ti = 0; ti < _other.pifs.Count; ti++) {
                pifs.Add(new RCPifTag(_other.pifs[ti]));
            }
        }
        //колич. тегов
        public int get_count() {
            return pifs.Count;
        }
        //получить тег по id типа ПИФа
        public RCPifTag get_tag_by_str_id(string id) {
            // Linear search by code that returns the first match, or null when no tag has that
            // code.
            for (int ti = 0; ti < pifs.Count; ti++) {
                if (pifs[ti].get_str_id() == id) {
                    return pifs[ti];
                }
            }
            return null;
        }
        //получить тег по ИНДЕКСУ
        public RCPifTag get_tag_by_num(int num) {
            // Returns null for num equal to or beyond the count.
            if (num < pifs.Count) {
                return pifs[num];
            }
            return null;
        }
        //замена тега
        public bool replace_tag(RCPifTag tag, out string err_msg) {
            // Runs in two passes. The first rejects the tag when any other tag (one with a
            // different code) already uses the same alias or the same destination folder. The
            // second puts the tag in place of the one with the same code. For example, with
            // A(alias x, folder d1) and B(alias y, folder d2), replacing A with alias y fails,
            // while alias z with folder d1 succeeds. The method returns false with an empty
            // err_msg when no tag has that code. The object passed in is stored as given, not
            // copied.
            err_msg = "";
            for (int ti = 0; ti< pifs.Count; ti++) {
                var ptt = pifs[ti];
                if (ptt.get_str_id() != tag.get_str_id()) {
                    if (ptt.get_alias() == tag.get_alias() || ptt.get_dest_folder() == tag.get_dest_folder()) {
                        err_msg = "В системе уже есть обьект-ПИФ с таким псевдонимом и/или папкой выгрузки!";
                        return false;
                    }
                }
            }
            for (int ti = 0; ti < pifs.Count; ti++) {
                if (pifs[ti].get_str_id() == tag.get_str_id()) {
                    pifs[ti] = tag;
                    return true;
                }
            }
            return false;
        }
        //--
        public void internal_del_by_id(string st_id) {
            // Removes the first tag with this code; a code that is absent leaves the collection
            // unchanged.
            for (int ti = 0; ti < pifs.Count; ti++) {
                if (pifs[ti].get_str_id() == st_id) {
                    pifs.RemoveAt(ti);
                    break;
                }
            }
        }
        //--
        //добавление тега
        public bool internal_add_pif(RCPifTag new_tag) {
            // Rejects a duplicate alias or a duplicate code. Unlike replace_tag, the destination
            // folder is not checked here.
            for (int ti = 0; ti < pifs.Count;ti++) {
                if (pifs[ti].get_alias() == new_tag.get_alias()
                    ||  pifs[ti].get_str_id() == new_tag.get_str_id()) { 
                    return false;
                }
            }
            //--поиск позиции для вставки для сортировки
            int ins_pos = 0;
            // Stops at the first existing code that is not less than the new one. For example,
            // with codes 'A', 'C' and 'E', adding 'D' passes 'A' and 'C' (ins_pos 2) and stops at
            // 'E', which gives A, C, D, E.
            for (int ti = 0; ti < pifs.Count; ti++) {
                string st_comp = pifs[ti].get_str_id();
                if (new_tag.get_str_id().CompareTo(st_comp) <= 0) {
                    break;
                }
                ins_pos++;
            }
            pifs.Insert(ins_pos, new_tag);
            return true;
        }
    }//class RCPifCollection

    /// <summary>
    /// Stores a tag code with an alias and a destination folder. The XML holds only the alias and
    /// folder; the reader constructor takes the code from a separate pif_code column.
    /// </summary>
    public class RCPifTag {
        protected string code = "";
        protected string alias = "";
        protected string dest_dir = "";

        public RCPifTag(NpgsqlDataReader reader) {
            code = reader["pif_code"] as string;
            load_from_xml(reader["xml_val"] as string);
        }
        //конструктор копирования
        public RCPifTag(RCPifTag _o) {
            this.code = _o.code;
            this.alias = _o.alias;
            this.dest_dir = _o.dest_dir;
        }
        //--
        public RCPifTag(string _code, string _alias) {
            // Leaves dest_dir as the empty string.
            code = _code;
            alias = _alias;
        }
        //--
        public RCPifTag(string _code, string _alias, string _dir) {
            code = _code;
            alias = _alias;
            dest_dir = _dir;
        }
        //--
        public void set_folder(string new_fold) {
            dest_dir = new_fold;
        }
        //--
        public void set_alias(string new_alias) {
            alias = new_alias;
        }
        //--
        public string get_tree_display_name() {
            // For example, code 'P1' and alias 'Main' give 'P1 Main'.
            return code + " " + alias;
        }
        //--
        public string get_alias() {
            return alias;
        }
        //--
        public string get_dest_folder() {
            return dest_dir;
        }
        //--
        public string get_str_id() {
            return code;
        }
        //--
        //функция упаковки в XML
        public string get_xml_str() {
            // Alias and folder pass through sql_utils.SQLStrTob64, and load_from_xml reverses them
            // with SQLb64ToStr. The code is not part of this string.
            return "<RCPifTag>\r\n" 
                        + "<alias>" + sql_utils.SQLStrTob64(alias) + "</alias>\r\n"
                        + "<folder>" + sql_utils.SQLStrTob64(dest_dir) + "</folder>\r\n"
                        + "</RCPifTag>\r\n";
        }
        //--
        //разбор xml строки
        public void load_from_xml(string xml_st) {
            //--разбор данных из xml
            if (xml_st != "") {
                // An empty string leaves the fields unchanged. Every child of the root must be an
                // element, because each one is cast to XmlElement.
                XmlDocument doc = new XmlDocument();
                StringReader sreader = new StringReader(xml_st);
                doc.Load(sreader);
                XmlNodeList tstn = doc.GetElementsByTagName("RCPifTag");
                // The XmlNodeList indexer returns null when the RCPifTag element is absent; the
                // next check turns that into a quiet return.
                XmlNode stn = tstn[0];
                if (stn == null) {
                    return;
                }
                for (int ti = 0; ti < stn.ChildNodes.Count; ti++) {
                    XmlElement el = (XmlElement)stn.ChildNodes[ti];
                    // Child names are matched by prefix and unknown children are ignored. If a
                    // name appears twice, the later element wins.
                    if (el.Name.StartsWith("alias")) {
                        alias = sql_utils.SQLb64ToStr(el.InnerText);
                    }
                    if (el.Name.StartsWith("folder")) {
                        dest_dir = sql_utils.SQLb64ToStr(el.InnerText);
                    }

                }
                //--
            }
        }//load_from_xml
    }//class RCPifTag

    //--//отправитель отчетов для ПИФ
    public class RCPifSenderConfig {
        public bool sender_active = false;//отправка активна?
        public string soap_url = "https://portal5test.cbr.ru/service-reporting-api/ReportService.asmx";//soap путь
        public string rest_url = "https://portal5test.cbr.ru/back/rapi2";//REST путь
        public string user_name_login = "";//логин ВПИ
        public string user_name_pwd = "";//пароль ВПИ
        /// <summary>
        /// Written as an attribute and read back with int.Parse, so a missing or non-numeric
        /// attribute makes the XML constructor throw.
        /// </summary>
        public int active_day_time = 14;//в сутках для очистки автомата
        //--
        public RCPifSenderConfig() {    
        }
        //--
        //конструктор из xml строки
        public RCPifSenderConfig(string _xml_str) {
            // Login and password start empty, while both URLs keep their defaults unless the XML
            // supplies the elements. A document without the root element returns with these
            // values.
            user_name_login = "";
            user_name_pwd = "";
            XmlDocument doc = new XmlDocument();
            StringReader sreader = new StringReader(_xml_str);
            doc.Load(sreader);
            XmlNodeList tstn = doc.GetElementsByTagName("RCPifSenderConfig");
            XmlNode stn = tstn[0];
            if (stn == null) {
                return;
            }
            //--атрибуты
            if (((XmlElement)stn).GetAttribute("sender_active").ToString() == "true") {
                sender_active = true;
            } else {
                sender_active = false;
            }
            active_day_time = int.Parse(((XmlElement)stn).GetAttribute("active_day_time").ToString());
            //--
            XmlElement el = null;
            // Children are matched by exact name. The URLs are read as trimmed plain text, and the
            // credentials go through SQLb64ToStr, mirroring get_xml.
            for (int ti = 0; ti < stn.ChildNodes.Count; ti++) {
                el = (XmlElement)stn.ChildNodes[ti];
                if (el.Name == "rest_url") {
                    rest_url = el.InnerText.Trim();
                }
                if (el.Name == "soap_url") {
                    soap_url = el.InnerText.Trim();
                }
                if (el.Name == "user_name_login") {
                    user_name_login = sql_utils.SQLb64ToStr(el.InnerText);
                }
                if (el.Name == "user_name_pwd") {
                    user_name_pwd = sql_utils.SQLb64ToStr(el.InnerText);
                }
            }
        }

        //--получить xml для БД
        public string get_xml() {
            // The attributes hold only a bool and an int, so they are written without escaping.
            // The URLs go through xml_utils.str_to_xml, and the credentials through SQLStrTob64.
            string res = "<RCPifSenderConfig ";
            res += "sender_active=\"";
            res += sender_active ? "true" : "false";
            res += "\" active_day_time=\"";
            res += active_day_time.ToString();
            res += "\" >\r\n";

            res += "\r\n<rest_url>";
            res += xml_utils.str_to_xml(rest_url);
            res += "</rest_url>";
            //--
            res += "\r\n<soap_url>";
            res += xml_utils.str_to_xml(soap_url);
            res += "</soap_url>";
            //--
            if (user_name_login.Trim() != "") {
                res += "\r\n<user_name_login>";
                res += sql_utils.SQLStrTob64(user_name_login);
                res += "</user_name_login>";
            }
            //--
            if (user_name_pwd.Trim() != "") {
                res += "\r\n<user_name_pwd>";
                res += sql_utils.SQLStrTob64(user_name_pwd);
                res += "</user_name_pwd>";
            }
            res += "\r\n</RCPifSenderConfig>";//--
            return res;
        }//get_xml;

        public bool check(out string err_st) {
            err_st = "";
            // An inactive sender always passes, whatever the other fields hold.
            if (sender_active == false) {
                return true;
            }
            //--
            if (soap_url.Trim() == "" || rest_url.Trim() == "" || user_name_login.Trim() == "" || user_name_pwd.Trim() == "") {
                err_st = "Не все поля заполнены для корректной работы с ПИФ отчетами!";
                return false;
            }
            return true;
        }
    }//class RCPifSenderConfig
}
