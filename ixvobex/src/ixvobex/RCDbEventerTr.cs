/*
 * Runs a background thread that tries to bring the database link up while the global options ask
 * for it, and sets the application's DB-on flag once a check succeeds. start() launches th_main.
 * In service mode th_main first probes the database up to five times and stops the service if none
 * succeeds. The main loop ticks about once a second and spaces real attempts using
 * temporary_count, which reset_tcount can zero under _lock. After a successful check it opens a
 * short connection, lets on_preconnect seed and read s_options, and then raises the DB-on flag.
 */
using System;
using System.Threading;
using Npgsql;

namespace ixvobex
{
    class RCDbEventerTr
    {
        /// <summary>
        /// Guards temporary_count, which reset_tcount may change while th_main is running.
        /// </summary>
        protected RLocker _lock = new RLocker("RCDbEventerTr");

        protected Thread p_thread;
        /// <summary>
        /// Volatile so get_thread_state can read the value th_main writes without taking a lock.
        /// </summary>
        protected volatile EThreadState curr_state;
        /// <summary>
        /// Counts consecutive loop ticks that saw the same DB config without connecting; it paces
        /// the attempts, and is parked at 10000 to stop them.
        /// </summary>
        protected int temporary_count;

        public RCDbEventerTr()
        {
        }

        /// <summary>
        /// After a reset, the next tick with an unchanged config increments the counter to 1, so
        /// the next attempt comes at count 3; a reset also lifts the 10000 park.
        /// </summary>
        public void reset_tcount()
        {
            lock (_lock)
            {
                temporary_count = 0;
            }
        }


        /// <summary>
        /// Creates a new thread for th_main on each call; p_thread holds only the latest one.
        /// </summary>
        public void start()
        {
            p_thread = new Thread(th_main);
            p_thread.Start();
        }


        /// <summary>
        /// Runs on a freshly opened connection before the DB-on flag is raised: it fills option
        /// rows that are still NULL, loads option 12 into REventBase.db_serv_dt, and in client mode
        /// stores the current auth and notifier configs. A RexDbException at any step is swallowed
        /// and the later steps are skipped.
        /// </summary>
        protected void on_preconnect(PsDb temp_dbc)
        {
            try
            {
                // COUNT(*) == 1 means the row for option 50 exists with a NULL value; only then is
                // it stamped with the current time, so an existing value is never overwritten.
                if (temp_dbc.do_scalar_query("SELECT COUNT(*) As s1 FROM s_options WHERE opt_id = " + 50 + " AND opt_val IS NULL ", true, true) == 1)
                {
                    temp_dbc.do_command_query("UPDATE s_options SET opt_val=" + sql_utils.DateTime_ToSqlDateTimeStr(DateTime.Now, true) + " WHERE opt_id=" + 50, true, true);
                }

                if (TrGlobal.app_type == RCollProgType.RC_TYPE_SC_SERVICE)
                {
                    if (temp_dbc.do_scalar_query("SELECT COUNT(*) As s1 FROM s_options WHERE opt_id = " + 12 + " AND opt_val IS NULL ", true, true) == 1)
                    {
                        // The service stamps option 12 five seconds in the past, e.g. a current
                        // time of 12:00:05 is stored as 12:00:00.
                        temp_dbc.do_command_query("UPDATE s_options SET opt_val=" + sql_utils.DateTime_ToSqlDateTimeStr(DateTime.Now - new TimeSpan(0, 0, 0, 5), true) + " WHERE opt_id=" + 12, true, true);
                    }
                }

                NpgsqlDataReader ndr = null;
                // Reads back whatever option 12 now holds; a missing row or a NULL value leaves
                // was_ok false, and db_serv_dt becomes DateTime.MinValue.
                temp_dbc.do_exec_query("SELECT opt_val FROM s_options WHERE opt_id = " + 12, out ndr, true, true);
                bool was_ok = false;
                if (ndr.Read() && ndr["opt_val"] != System.DBNull.Value)
                {
                    REventBase.db_serv_dt = sql_utils.str_to_date_time(ndr["opt_val"] as string);
                    was_ok = true;
                }
                ndr.Close();

                if (!was_ok)
                {
                    REventBase.db_serv_dt = DateTime.MinValue;
                }


                if (TrGlobal.app_type == RCollProgType.RC_TYPE_SC_CLIENT)
                {
                    // Пишем параметры в варианте клиентов ...
                    //
                    bool upd_conf = false;
                    bool upd_noter = false;

                    if (temp_dbc.do_scalar_query("SELECT COUNT(*) As s1 FROM s_options WHERE opt_id = " + 1 + " AND opt_val IS NULL ", true, true) == 1)
                    {
                        bool gl_is_ok = false;
                        RCAuthConfig auth_conf = TrGlobal.global_options.get_current_auth_config_for_db_opt_update(out gl_is_ok);
                        // The XML is written only when the out flag comes back false; upd_conf
                        // then tells clear_auth_and_note_conf which config was stored.
                        if (!gl_is_ok)
                        {
                            temp_dbc.do_command_query_par("UPDATE s_options SET opt_val=:param01 WHERE opt_id=" + 1, new string[] { auth_conf.get_xml() }, true, true);
                            upd_conf = true;
                        }
                    }

                    if (temp_dbc.do_scalar_query("SELECT COUNT(*) As s1 FROM s_options WHERE opt_id = " + 2 + " AND opt_val IS NULL ", true, true) == 1)
                    {
                        bool gl_is_ok = false;
                        RCSmtpNoterConfig noter_config = TrGlobal.global_options.get_current_smtp_noter_config_for_db_opt_update(out gl_is_ok);

                        if (!gl_is_ok)
                        {
                            temp_dbc.do_command_query_par("UPDATE s_options SET opt_val=:param01 WHERE opt_id=" + 2, new string[] { noter_config.get_xml() }, true, true);
                            upd_noter = true;
                        }
                    }

                    // Tells the global options which configs were just written, and only when at
                    // least one was.
                    if (upd_noter || upd_conf)
                    {
                        TrGlobal.global_options.clear_auth_and_note_conf(upd_conf, upd_noter);
                    }

                }

            }
            catch(RexDbException)
            {
            }            
        }

        /// <summary>
        /// Thread body: it returns early only when the service-mode probe fails; otherwise it loops
        /// until app_stater asks it to stop, then marks itself ended.
        /// </summary>
        protected void th_main()
        {
            set_new_state(EThreadState.THREAD_RUNNING);

            RPsDbConfig last_db_config = null;
            int connect_ctr = 0;
            bool was_nw_db_warning = false;

            lock (_lock)
            {
                temporary_count = 0;
            }

            connect_ctr = 0;


            if (TrGlobal.app_type == RCollProgType.RC_TYPE_SC_SERVICE)
            {
                // в случае запуска сервиса делаем опробование того, что 
                // мы можем подключится к базе данных...
                bool try_connect_ok = false;

                // Забираем конфигурацию подключений к базе данных ...
                RPsDbConfig db_config = TrGlobal.global_options.get_current_db_config();

                if ((db_config != null) && db_config.is_valid())
                {
                    bool not_do_repeat = false;
                    // Up to five probes with a 3 s sleep before each retry, so at most about 12 s
                    // of waiting; the out flag from check_connection ends the retries early.
                    for (int nt_nt = 0; nt_nt < 5; nt_nt++)
                    {
                        if (nt_nt > 0)
                        {
                            Thread.Sleep(3000);
                        }

                        if (PsDb.check_connection(db_config, true, out not_do_repeat))
                        {
                            try_connect_ok = true;
                            break;
                        }

                        if (not_do_repeat)
                        {
                            break;
                        }
                    }
                }

                // All probes failed, or none ran because the config was missing or invalid: the
                // thread ends and the service is stopped.
                if (!try_connect_ok)
                {
                    REvent evst = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, "Служба будет остановлена, так как не удалось подключится к БД!", "");
                    // - чтобы он не пытался записать ...
                    evst.disable_db_logging();
                    evst.log();
                    set_new_state(EThreadState.THREAD_ENDED);
                    new REventTraceDisk("RCDbEventerTr - Thread ended.");
                    TrGlobal.p_serv_base.Stop();
                    return;
                }
            }


            // Each pass sleeps one second, so temporary_count roughly counts the seconds spent
            // waiting on one config, plus any time spent inside check_connection.
            while (!TrGlobal.app_stater.is_to_stop())
            {
                bool to_db_active = TrGlobal.global_options.get_db_active_status();

                // to_db_active was read before this sleep, so the decision below uses a value up
                // to a second old.
                Thread.Sleep(1000);

                // DB not wanted: forget the config and the counters so that a later switch back
                // starts fresh, and drop the DB-on flag.
                if (!to_db_active)
                {
                    last_db_config = null;

                    lock (_lock)
                    {
                        temporary_count = 0;
                    }

                    connect_ctr = 0;

                    if (TrGlobal.app_stater.is_db_active())
                    {
                        TrGlobal.app_stater.set_db_off();
                    }
                    continue;
                }
                else
                {
                    // Already connected: nothing to do, but keep the counters cleared so that a
                    // later loss of connection starts as a new config.
                    if (TrGlobal.app_stater.is_db_active())
                    {
                        last_db_config = null;
                        lock (_lock)
                        {
                            temporary_count = 0;
                        }

                        connect_ctr = 0;

                        continue;
                    }


                    // Не в активном состоянии - такой случай, когда мы хотим подключиться... 
                    //
                    // Забираем конфигурацию подключений к базе данных ...
                    RPsDbConfig db_config = TrGlobal.global_options.get_current_db_config();
                    // An absent or invalid config warns only once; was_nw_db_warning is cleared
                    // only after a valid config has been seen again.
                    if ((db_config == null) || !db_config.is_valid())
                    {
                        lock (_lock)
                        {
                            temporary_count = 0;
                        }
                        connect_ctr = 0;
                        last_db_config = null;

                        if (!was_nw_db_warning)
                        {
                            was_nw_db_warning = true;
                            new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Неправильно задана конфигурация подключения к БД..", "").log();
                        }

                        continue;
                    }

                    was_nw_db_warning = false;


                    // Конфигурация подключения есть - настало время подключится к базе...
                    // Заходим в работу....
                    // Есть нужная нам конфигурация => значим...
                    // Сначала - посмотрим на её изменения...

                    bool will_log_connect = true;
                    bool will_try_to_connect = false;

                    lock (_lock)
                    {

                        // Same content as last tick: count up. A different config, or the first
                        // one after last_db_config was cleared, restarts at 0, and the older
                        // object stays stored on repeat ticks.
                        if (last_db_config != null && db_config.is_equal(last_db_config))
                        {
                            // опрашиваются одинаковые конфигурации - ок.
                            temporary_count++;
                        }
                        else
                        {
                            // Новая конфигурация - логиним это...
                            temporary_count = 0;
                            last_db_config = db_config;
                            connect_ctr = 0;
                        }

                        // Первые 10 попыток будем мучится - через каждую секунду, затем - через 3...
                        if (temporary_count < 100)
                        {
                            // With one unchanged config, checks fall on counts 0, 3, 6 and 9, then
                            // 20, 30 … 90, then every 30 from 120 on; counts 10–19 are all
                            // skipped.
                            if (temporary_count > 10)
                            {
                                if ((temporary_count % 10) != 0)
                                	will_log_connect = false;
                            }
                            else
                            {
                                // Count 0 passes this test, so a new config is checked on its very
                                // first tick.
                                if ((temporary_count % 3) != 0)
                                	will_log_connect = false;
                            }
                        }
                        else
                        {
                            if ((temporary_count % 30) != 0)
                            	will_log_connect = false;
                        }

                        // Если длинный "простой" , то мы начинаем откладывать логирование...

                    	if (temporary_count > 9999)
                    	{
                        	// Above 9999 no check passes. The 10000 set after a failed check uses
                        	// this to stop retries until the config changes, the DB is switched
                        	// off, or reset_tcount runs.
                        	will_log_connect = false;
                    	}

                        // Если хоть один раз была конфигурация - то не напрягаемся, чтобы не было излишних сообщений в начале.
                        if (temporary_count > 0)
                        {
                            // Tests the stored object, which on a repeat tick is the one kept from
                            // an earlier tick rather than the db_config just fetched.
                            if ((last_db_config == null) || (!last_db_config.is_valid()))
                            	will_log_connect = false;
                        }

                        if (temporary_count > 0)
                        {
                            // will_try_to_connect only controls the numbered "attempt" log line;
                            // count 0 still checks the connection below, just without that line.
                            will_try_to_connect = true;
                        }

                    } // lock (_lock)...


                    // connect_ctr is bumped only when this line is logged, so the numbers count
                    // logged attempts, not all checks.
                    if (will_try_to_connect && will_log_connect)
                    {
                        new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, "попытка соединения с базой данных № " + (++connect_ctr).ToString() + " (" + last_db_config.get_short_str() + ")", "").log();
                    }

                    // Despite its name, will_log_connect gates the connection check itself;
                    // skipped ticks do no database work.
                    if (will_log_connect)
                    {
                        bool do_repeat_loop = false;
                        // The out flag here is the same one the service probe treats as a reason
                        // to stop retrying.
                        if (PsDb.check_connection(last_db_config, true, out do_repeat_loop))
                        {
                            PsDb nw_dbc = new PsDb();

                            // This connection is used only by on_preconnect and is closed before
                            // the DB-on flag is raised.
                            nw_dbc.connect(last_db_config, false, 100);

                            on_preconnect(nw_dbc);

                            nw_dbc.disconnect();

                            // Raised after on_preconnect, so db_serv_dt and the seeded options are
                            // already in place when the DB-on flag is set.
                            TrGlobal.app_stater.set_db_on();

                            new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, "Подключено к БД " + last_db_config.get_short_str(), "").log();

                            lock (_lock)
                            {
                                temporary_count = 0;
                            }

                            connect_ctr = 0;
                            last_db_config = null;
                        }
                        else
                        {
                            if (do_repeat_loop)
                            {
                                // Если есть конфигурация - то паралельно с ошибками будет что-то проходить, но сильно
                                // не на долго...
                                lock (_lock)
                                {
                                    // Parks the counter above 9999 so that no further checks run
                                    // for this config; see the >9999 test above.
                                    temporary_count = 10000;
                                }
                            }
                        }
                    }


                } // else (to_db_active)...

            } // while...


            // Reached only after app_stater requests a stop.
            set_new_state(EThreadState.THREAD_ENDED);
            new REventTraceDisk("RCDbEventerTr - Thread ended.");
        }

        protected void set_new_state(EThreadState est)
        {
            curr_state = est;
        }

        public EThreadState get_thread_state()
        {
            return curr_state;
        }

    }
}
