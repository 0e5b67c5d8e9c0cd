/*
 * Runs the application's main worker thread. It logs a start event, then loops once a second until
 * the shared app state asks it to stop. In the client build each pass only keeps the database
 * connection open, registers the session in s_closing_commands once, and polls that table for a
 * remote close request. In the service build each pass checks the license and signing
 * configurations, runs the incoming rules and then the outgoing rules, and runs one cleaner pass.
 * Each rule block turns exceptions into switching rule sets off and sending an error notice. After
 * the loop it sets the global stop flag, waits for the other threads to report THREAD_ENDED, and
 * in the client has the main form close itself on its UI thread.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using Npgsql;
using System.IO;

namespace ixvobex
{
    /// <summary>
    /// поток, управляющий потоком обработки файлов - основной рабочий поток приложения...
    /// </summary>
    class RCWorkerTr
    {
        /// <summary>
        /// Created and started by start; a Thread is foreground by default, so the process stays
        /// alive until th_main returns.
        /// </summary>
        protected Thread p_thread;
        protected EThreadState curr_state;
        /// <summary>
        /// Bound to the main form's FormFinalClose at the end of th_main, and only in the client
        /// build.
        /// </summary>
        protected DelegateFormFinalClose d_form_close;

        /// <summary>
        /// Created in th_main only in the service build, which is also the only path that calls
        /// run_iter, so it is set before any use.
        /// </summary>
        protected RCDbCleaner db_cleaner;
        /// <summary>
        /// Hash of the license configuration as check_auth last saw it. It starts empty, so the
        /// first call whose hash is not empty counts as first_time without logging a "changed"
        /// message.
        /// </summary>
        protected string auth_hash = "";
        /// <summary>
        /// MinValue means "never checked", which makes the first check_signaturas call run at once.
        /// </summary>
        protected DateTime last_sign_check = DateTime.MinValue;

        public RCWorkerTr()
        {
           
        }

        /// <summary>
        /// запустить поток работы с БД и файлами
        /// </summary>
        public void start()
        {
            // Each pass of th_main sleeps first, so the first database work happens about two
            // seconds after start: one second after the start event and one more at the top of the
            // loop.
            p_thread = new Thread(th_main);
            p_thread.Start();
        }

        /// <summary>
        /// Inserts this session's guid and name into s_closing_commands. check_is_to_stop later
        /// looks for a row with the same guid whose to_close is set, so this row is what a remote
        /// close request targets.
        /// </summary>
        protected void add_sess_guid(PsDb db_conn)
        {
            // The values in the array are bound to :param01 and :param02 in order.
            db_conn.do_command_query_par("INSERT INTO s_closing_commands(user_guid, user_name) VALUES (:param01,:param02)", new string[] { TrGlobal.user_sess_guid, TrGlobal.user_sess_name }, true, true);
        }

        /// <summary>
        /// Returns true when at least one s_closing_commands row for this session's guid has
        /// to_close set. It writes the stop file first. An empty session guid returns false without
        /// any query.
        /// </summary>
        protected bool check_is_to_stop(PsDb db_conn)
        {
            if (TrGlobal.user_sess_guid == "") return false;

            // Single quotes are doubled before concatenation so the guid stays one SQL string
            // literal. For example, ab'c becomes 'ab''c'.
            long lCount = db_conn.do_scalar_query("SELECT COUNT(*) FROM s_closing_commands WHERE user_guid='" + TrGlobal.user_sess_guid.Replace("'", "''") + "' AND to_close", true, true);
            if (lCount > 0) {
                // The stop file is written before returning, so a client started within the next
                // two minutes sees it in check_stop_file and comes up stopped.
                create_stop_file();
                return true;
            }
            return false;
        }

        
        /// <summary>
        /// Reports whether a recent stop flag file exists. A file written within the last two
        /// minutes counts. An older one is deleted and treated as absent, so a stale flag never
        /// blocks a later start.
        /// </summary>
        protected bool check_stop_file()
        {
            string flag_file = TrGlobal.ProgDataAppDir + "\\rc_stop.tmp";
            if (File.Exists(flag_file))
            {
                FileInfo f_info = new FileInfo(flag_file);
                // Example: a file written 90 seconds ago gives true; one written 3 minutes ago is
                // deleted and gives false.
                if (f_info.LastWriteTime.AddMinutes(2) < DateTime.Now)
                {
                    File.Delete(flag_file);
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Deleting before writing gives the file a fresh LastWriteTime, which restarts the
        /// two-minute window in check_stop_file. File.Delete does not fail when the file is
        /// missing.
        /// </summary>
        protected void create_stop_file()
        {
            string flag_file = TrGlobal.ProgDataAppDir + "\\rc_stop.tmp";

            File.Delete(flag_file);
            File.WriteAllText(flag_file, "quit");
        }

        /// <summary>
        /// функция рабочего потока - обработка файлов
        /// </summary>
        protected void th_main()
        {
            int iModeEnabled = 0;

            // One RCfData is reused for every pass. Each reload is bracketed by begin_db_work and
            // end_db_work, and the finally blocks call try_end_db_work when that bracket was not
            // closed.
            RCfData cfdo = new RCfData();
            REvent levt2;
            // The service logs through REventServMain. The client logs through REventSess, whose
            // force_write_db returns true.
            if (TrGlobal.app_type == RCollProgType.RC_TYPE_SC_SERVICE)
            {
                levt2 = new REventServMain(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, "ЗАПУСК СЛУЖБЫ " + TrGlobal.GetMainAppName().ToUpper(), "ЗАПУСК СЛУЖБЫ " + TrGlobal.GetMainAppName().ToUpper() + " " + base_utils.get_platform_ver());
            }
            else
            {
                levt2 = new REventSess(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, TrGlobal.user_sess_name + " - ЗАПУСК " + TrGlobal.GetMainAppName().ToUpper(), TrGlobal.user_sess_name + " - ЗАПУСК " + TrGlobal.GetMainAppName().ToUpper() + " " + base_utils.get_platform_ver());
            }
            levt2.log();
            Thread.Sleep(1000);


            // One connection lives for the whole thread; each pass reconnects through is_connected
            // and connect when the link was lost.
            PsDb db_conn = new PsDb();

            // Stays empty unless a remote close request was found. It is handed to FormFinalClose
            // when the client shuts down.
            string exit_type = ""; 
            if (TrGlobal.app_type == RCollProgType.RC_TYPE_SC_SERVICE)
            {
                // Done once at service startup: output directories are set and temporary files
                // cleared before any rule runs.
                RCXmlOutDocument.init_dirs(TrGlobal.StrExeDir);
                RCXmlOutDocument.clear_temp_files();
                db_cleaner = new RCDbCleaner();
            }

            if (TrGlobal.app_type != RCollProgType.RC_TYPE_SC_SERVICE)
            {
                //проверить и выставить флаг остановки... для того, чтобы запущенный клиент
                //засек поток в состоянии "стоп..."
                if (check_stop_file())
                {
                    if (TrGlobal.app_stater != null)
                    {
                        TrGlobal.app_stater.set_stop_working();
                    }
                }
            }

            // True means the session row has already been inserted. It is set only after
            // add_sess_guid succeeds, so an insert that throws is retried on the next pass.
            bool need_session_start = false;
            //выполнять всегда - мониторить!
            while (!(TrGlobal.app_stater.is_to_stop_working()))
            {
                //сделал её в начале, потому что есть 'continue'
                Thread.Sleep(1000);

                ulong db_active;

                // Client branch. It always ends in continue, so everything below this block,
                // including rule processing, runs only in the service build.
                if (TrGlobal.app_type != RCollProgType.RC_TYPE_SC_SERVICE)
                {
                    /*
                 * клиенту - необходмо понимать - нормально ли выставлены все параметры,
                 * чтобы он пытался присоединиться!
                 */
                    if (TrGlobal.app_stater.is_db_active(out db_active))
                    {
                        try
                        {
                            // Connect first, then register the session once, then poll for a close
                            // request. Polling needs the registered row to exist.
                            if (!db_conn.is_connected(db_active))
                            {
                                RPsDbConfig o_opt = TrGlobal.global_options.get_current_db_config();
                                db_conn.connect(o_opt, true, db_active);
                            }

                            if (!need_session_start)
                            {
                                add_sess_guid(db_conn);
                                need_session_start = true;
                            }

                            // A remote close request only prepares closing and records exit_type.
                            // The loop itself keeps running until the app state reports
                            // stop-working.
                            if (check_is_to_stop(db_conn))
                            {
                                TrGlobal.prepare_closing_by_remote();
                                exit_type = "=====";
                            }
                        }
                        catch (RexDbException)
                        {
                            //не делаем ничего... после переподключения - все нормально...
                        }
                    }

                    continue;
                }

                TrGlobal.logger.do_routines();

                // h_to_go_next and f_to_go_next mark the incoming and outgoing sides as idle this
                // pass, because their rules are off or the database is inactive. When both are
                // set, WerbaContext.close_all runs at the end of the pass.
                bool h_to_go_next = false;
                bool f_to_go_next = false;
                // Makes the cleaner run at most once per pass. Whichever of the incoming or
                // outgoing blocks reaches its cleaner call first runs it.
                bool clean_to_go_next = false;
                CRMyArj.set_arj_dir(TrGlobal.global_options.get_arj_app_path());

                if (TrGlobal.app_stater.is_db_active(out db_active))
                {
                    // need_err_set stays true until the rule reload finishes. A failure before
                    // that point also switches the outgoing rules off and logs a second warning.
                    // For example, an exception in try_full_reload disables both sides, while one
                    // inside make_step disables only the incoming rules.
                    bool need_err_set = false;
                    bool need_global_err = false;
                    bool in_rules_ended = false;
                    // Holds end_db_work's result. The finally block calls try_end_db_work unless
                    // end_db_work was reached and returned true.
                    bool was_end_work_call = false;
                    RCLocalDbConfig tmp_local_conf = null;
                    try
                    {
                        need_err_set = true;

                        RCXmlOutDocument.init_dirs(TrGlobal.StrExeDir);

                        if (!db_conn.is_connected(db_active))
                        {
                            RPsDbConfig o_opt = TrGlobal.global_options.get_current_db_config();
                            db_conn.connect(o_opt, true, db_active);
                        }

                        // The local configuration is reread each pass, so rule on/off flags
                        // changed in the database take effect on the next pass.
                        tmp_local_conf = new RCLocalDbConfig(db_conn);
                        // Both checks run before the incoming rules on every pass.
                        // check_signaturas limits itself to once per 30 minutes, while check_auth
                        // reads the license each time.
                        check_auth(db_conn);
                        check_signaturas(db_conn);

                        if (tmp_local_conf.get_is_inrules_active()) /*ВХОДЯЩИЕ*/
                        {
                            // Both index objects are reloaded after every step and passed to
                            // what_next, which decides whether to keep stepping.
                            RCfData_Indexes rch_ex = new RCfData_Indexes(EnRuleType.RULE_TYPE_IN, false); //load_extended_irule_info
                            RCfData_Indexes rchnm = new RCfData_Indexes(EnRuleType.RULE_TYPE_NONE, true); //no reload - just read


                            cfdo.begin_db_work(db_conn, 0);
                            cfdo.try_full_reload(false, true);
                            was_end_work_call = cfdo.end_db_work();
                            need_err_set = false;

                            RCWorkContext work_i = new RCWorkContext(cfdo, db_conn, EnRuleType.RULE_TYPE_IN);

                            // Neither current nor future work exists. The incoming rules are
                            // switched off with false, where the error paths below pass true.
                            if (!work_i.has_to_do() && !work_i.has_to_do_future())
                            {
                                REvent levt = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, "Нет правил для выполнения (входящие).");
                                levt.log();

                                tmp_local_conf.set_inrules_active_off(false);
                                in_rules_ended = true;
                            }
                            else
                            {
                                // Here STEP_RES_GLOBAL_STOP switches the incoming rules off but
                                // does not leave the loop; stepping goes on until has_to_do is
                                // false or what_next returns STEP_RES_NEXT_ITERATION. The outgoing
                                // loop breaks on both.
                                while (work_i.has_to_do())
                                {
                                    work_i.make_step();

                                    rch_ex.reload(db_conn);
                                    rchnm.reload(db_conn);
                                    RCWorkContext.EContWhatNext what_next = work_i.what_next(rch_ex, rchnm);
                                    if (what_next == RCWorkContext.EContWhatNext.STEP_RES_GLOBAL_STOP)
                                    {
                                        tmp_local_conf.set_inrules_active_off(false);
                                        in_rules_ended = true;
                                    }
                                    else if (what_next == RCWorkContext.EContWhatNext.STEP_RES_NEXT_ITERATION)
                                    {
                                        // Leaves the remaining steps for a later pass of the outer
                                        // loop.
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            new REventTraceDisk("Входящие правила - выключены");
                            // Disabled incoming rules count as idle for the close_all check at the
                            // end of the pass.
                            h_to_go_next = true;
                        }
                        
                        if (!clean_to_go_next)
                        {
                            // This sits after the rules inside the try. If the incoming block
                            // throws first, the outgoing block gets the chance to run the cleaner.
                            db_cleaner.run_iter(db_conn, 5000);
                            clean_to_go_next = true;
                        }
                       
                    }
                    
                    //тут ловим именно исключения, связанные с работой файловых данных...
                    catch (RexDbException db_ex)
                    {
                        // Only the database-exception path calls set_db_off. All three catches
                        // disable the incoming rules, disable the outgoing rules too if the reload
                        // had not finished, and send an error notice.
                        TrGlobal.app_stater.set_db_off();
                        if (tmp_local_conf != null)
                        {
                            tmp_local_conf.set_inrules_active_off(true);
                            if (need_err_set)
                            {
                                tmp_local_conf.set_outrules_active_off(true);    
                            }
                        }
                        need_global_err = true;
                        cfdo.try_send_base_error_notify(db_ex.get_long_message(), true);
                    }
                    catch (RexBaseException bas_ex)
                    {
                        if (tmp_local_conf != null)
                        {
                            tmp_local_conf.set_inrules_active_off(true);
                            if (need_err_set)
                            {
                                tmp_local_conf.set_outrules_active_off(true);
                            }
                        }
                        need_global_err = true;
                        cfdo.try_send_base_error_notify(bas_ex.get_long_message(), true);
                    }
                    catch (Exception ex)
                    {
                        if (tmp_local_conf != null)
                        {
                            tmp_local_conf.set_inrules_active_off(true);
                            if (need_err_set)
                            {
                                tmp_local_conf.set_outrules_active_off(true);
                            }
                        }
                        // The short text keeps at most the first 20 characters of the message. For
                        // example, a 50-character message gives its first 20 plus "...", and a
                        // 12-character one is used whole; Math.Min keeps Substring in range.
                        REvent evt_data_nf = new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_USER, "Возникла системная ошибка:" + ex.Message.Substring(0, Math.Min(20, ex.Message.Length)) + "...", "Текст исключения: " + ex.Message + " Источник:" + ex.Source);
                        evt_data_nf.log();
                        need_global_err = true;
                        cfdo.try_send_base_error_notify(ex.Message, true);
                    }
                    finally
                    {
                        // Closes the RCfData work bracket on every path, including exceptions
                        // thrown between begin_db_work and end_db_work.
                        if (!was_end_work_call)
                        {
                            cfdo.try_end_db_work();
                        }
                    }

                    //если была глобальная ошибка - то в любом случае - не обрабатываем следующую сессию
                    if (need_global_err)
                    {
                        REvent levt11 = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Выполнение правил (входящие) будет остановлено!");
                        levt11.log();

                        // The outgoing warning is logged only when the error hit before the reload
                        // finished, which is when the catch blocks also switched the outgoing
                        // rules off.
                        if (need_err_set)
                        {
                            REvent levt12 = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Выполнение правил (исходящие) будет остановлено!");
                            levt12.log();
                        }
                    }

                    if (in_rules_ended)
                    {
                        REvent levt_2 = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, "Выполнение правил (входящие) закончено.");
                        levt_2.log();
                    }
                }
                else
                {
                    h_to_go_next = true;
                }

                // Checked between the two rule blocks, so a stop request does not wait for the
                // outgoing rules.
                if (TrGlobal.app_stater.is_to_stop_working())
                {
                    break;
                }
                
                // The outgoing block mirrors the incoming one. The database state is read again
                // because the incoming block may have called set_db_off.
                if (TrGlobal.app_stater.is_db_active(out db_active))
                {
                    /* 
                     * перечитываем конфигурацию БД файла - может что-то изменилось - например, признак 
                     * включения/выключения правила - или местоположения файлов каталога 
                     */
                    RCLocalDbConfig tmp_local_conf2 = null;
                    bool out_rules_ended = false;
                    bool need_global_err = false;
                    // Same role as need_err_set, with the directions reversed: an early failure
                    // here also switches the incoming rules off.
                    bool need_ern_set = false;
                    bool was_end_work_call = false;

                    try
                    {
                        need_ern_set = true;

                        RCXmlOutDocument.init_dirs(TrGlobal.StrExeDir);

                        if (!db_conn.is_connected(db_active))
                        {
                            RPsDbConfig o_opt = TrGlobal.global_options.get_current_db_config();
                            db_conn.connect(o_opt, true, db_active);
                        }

                        tmp_local_conf2 = new RCLocalDbConfig(db_conn);
                        if (tmp_local_conf2.get_is_outrules_active()) /*ИСХОДЯЩИЕ*/
                        {
                            RCfData_Indexes rch_ex = new RCfData_Indexes(EnRuleType.RULE_TYPE_OUT, false); //load_extended_irule_info
                            RCfData_Indexes rchnm = new RCfData_Indexes(EnRuleType.RULE_TYPE_NONE, true); //no reload - just read

                            cfdo.begin_db_work(db_conn, 0);
                            cfdo.try_full_reload(false, true);
                            was_end_work_call = cfdo.end_db_work();
                            need_ern_set = false;

                            RCWorkContext work_o = new RCWorkContext(cfdo, db_conn, EnRuleType.RULE_TYPE_OUT);

                            if (!work_o.has_to_do() && !work_o.has_to_do_future())
                            {
                                REvent levt = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, "Нет правил для выполнения (исходящие).");
                                levt.log();
                                tmp_local_conf2.set_outrules_active_off(false);
                                out_rules_ended = true;
                            }
                            else
                            {
                                while (work_o.has_to_do())
                                {
                                    // One step, then index reload, then what_next. That decision
                                    // is always made on indexes read after the step.
                                    work_o.make_step();

                                    rch_ex.reload(db_conn);
                                    rchnm.reload(db_conn);
                                    RCWorkContext.EContWhatNext what_next = work_o.what_next(rch_ex, rchnm);
                                    if (what_next == RCWorkContext.EContWhatNext.STEP_RES_GLOBAL_STOP)
                                    {
                                        tmp_local_conf2.set_outrules_active_off(false);
                                        out_rules_ended = true;
                                        break; /*внешний цикл while закончен из-за запроса...*/
                                    }
                                    else if (what_next == RCWorkContext.EContWhatNext.STEP_RES_NEXT_ITERATION)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            new REventTraceDisk("Исходящие правила - выключены");
                            f_to_go_next = true;
                        }

                        // Runs the cleaner only if the incoming block did not. That happens when
                        // it threw first, when its database was inactive, or when the stop check
                        // let the pass continue.
                        if (!clean_to_go_next)
                        {
                            db_cleaner.run_iter(db_conn, 5000);
                            clean_to_go_next = true;
                        }
                     
                    }
                    //тут ловим именно исключения, связанные с работой файловых данных...
                    catch (RexDbException db_ex)
                    {
                        // As in the incoming block, only the database exception marks the database
                        // off. The rules of this direction are always disabled, and the other
                        // direction's rules only before the reload finished.
                        TrGlobal.app_stater.set_db_off();

                        if (tmp_local_conf2 != null)
                        {
                            tmp_local_conf2.set_outrules_active_off(true);
                            if (need_ern_set)
                            {
                                tmp_local_conf2.set_inrules_active_off(true);
                            }
                        }
                        need_global_err = true;
                        cfdo.try_send_base_error_notify(db_ex.get_long_message(), true);
                    }
                    catch (RexBaseException bas_ex)
                    {
                        if (tmp_local_conf2 != null)
                        {
                            tmp_local_conf2.set_outrules_active_off(true);
                            if (need_ern_set)
                            {
                                tmp_local_conf2.set_inrules_active_off(true);
                            }
                        }
                        need_global_err = true;
                        cfdo.try_send_base_error_notify(bas_ex.get_long_message(), true);
                    }
                    catch (Exception ex)
                    {
                        if (tmp_local_conf2 != null)
                        {
                            tmp_local_conf2.set_outrules_active_off(true);
                            if (need_ern_set)
                            {
                                tmp_local_conf2.set_inrules_active_off(true);
                            }
                        }
                        REvent evt_data_nf = new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_USER,
                    "Возникла системная ошибка:" + ex.Message.Substring(0, Math.Min(20, ex.Message.Length)) + "...", "Текст исключения: " + ex.Message + " Источник:" + ex.Source);
                        evt_data_nf.log();
                        need_global_err = true;
                        cfdo.try_send_base_error_notify(ex.Message, true);
                    }
                    finally
                    {
                        if (!was_end_work_call)
                        {
                            cfdo.try_end_db_work();
                        }
                    }

                    //если была глобальная ошибка - то в любом случае - не обрабатываем следующую сессию
                    if (need_global_err)
                    {
                        REvent levt11 = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Выполнение правил (исходящие) будет остановлено!");
                        levt11.log();

                        if (need_ern_set)
                        {
                            REvent levt12 = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Выполнение правил (входящие) будет остановлено!");
                            levt12.log();
                        }
                    }

                    if (out_rules_ended)
                    {
                        REvent levt_2 = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, "Выполнение правил (исходящие) закончено.");
                        levt_2.log();
                    }
                }
                else
                {
                    f_to_go_next = true;
                }

                // Both sides were idle this pass, so WerbaContext.close_all is called. The
                // non-short-circuit & gives the same result as && on these two bools.
                if (h_to_go_next & f_to_go_next)
                {
                    WerbaContext wx = new WerbaContext();
                    wx.close_all();
                }
                
            }

            
            // The stop event goes through REventServMain in the service build and REventSess in
            // the client build, like the start event.
            if (TrGlobal.app_type == RCollProgType.RC_TYPE_SC_SERVICE)
            {
                new REventServMain(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, "ОСТАНОВ СЛУЖБЫ RCOLLECTOR...", "").log();
            }
            else
            {
                new REventSess(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, TrGlobal.user_sess_name + " - ЗАВЕРШЕНИЕ РАБОТЫ " + TrGlobal.GetMainAppName().ToUpper(), TrGlobal.user_sess_name + " - ЗАВЕРШЕНИЕ РАБОТЫ " + TrGlobal.GetMainAppName().ToUpper()).log();
            }

            //устанавливаем после приглашения - т.к. форма главная - пока не закроется - процесс не завершится
            TrGlobal.app_stater.set_to_stop();
            new REventTraceDisk("RCWorkerTr - begin to close.");
            
            // Each wait polls every 130 ms with no timeout, so shutdown waits as long as a thread
            // has not reported THREAD_ENDED. The RCTimerTr loops end only after
            // app_stater.is_to_stop() is true, which is why set_to_stop comes first.
            while (TrGlobal.timer_tr.get_thread_state() != EThreadState.THREAD_ENDED)
            {
                Thread.Sleep(130);
            }
            new REventTraceDisk("RCWorkerTr - ending 1");

            if (TrGlobal.app_type != RCollProgType.RC_TYPE_SC_SERVICE)
            {
                // The second timer thread exists only in the client build. not_tr, pifs_tr and
                // p5updater_tr are waited on only in the service, and the last two only when they
                // were created.
                while (TrGlobal.mtimer_tr.get_thread_state() != EThreadState.THREAD_ENDED)
                {
                    Thread.Sleep(130);
                }
            }
            new REventTraceDisk("RCWorkerTr - ending 2");

            while (TrGlobal.db_eventer_tr.get_thread_state() != EThreadState.THREAD_ENDED)
            {
                Thread.Sleep(130);
            }
            new REventTraceDisk("RCWorkerTr - ending 3");

            if (TrGlobal.app_type == RCollProgType.RC_TYPE_SC_SERVICE)
            {
                while (TrGlobal.not_tr.get_thread_state() != EThreadState.THREAD_ENDED)
                {
                    Thread.Sleep(130);
                }
            }

            if ((TrGlobal.app_type == RCollProgType.RC_TYPE_SC_SERVICE) && (TrGlobal.pifs_tr != null))
            {
                while (TrGlobal.pifs_tr.get_thread_state() != EThreadState.THREAD_ENDED)
                {
                    Thread.Sleep(130);
                }
            }

            if ((TrGlobal.app_type == RCollProgType.RC_TYPE_SC_SERVICE) && (TrGlobal.p5updater_tr != null))
            {
                while (TrGlobal.p5updater_tr.get_thread_state() != EThreadState.THREAD_ENDED)
                {
                    Thread.Sleep(130);
                }
            }
            new REventTraceDisk("RCWorkerTr - ending 4");
            // Set only after every wait above has finished.
            TrGlobal.is_worker_ended = true;

            // Client only: FormFinalClose must run on the form's UI thread, so it is called
            // through Invoke with exit_type.
            if (TrGlobal.app_type != RCollProgType.RC_TYPE_SC_SERVICE)
            {
                //при вызове func_ending - делаем вызов в whi-thread-е 
                d_form_close = new DelegateFormFinalClose(CFormIxvoBex.pFormIxvoBex.FormFinalClose);

                new REventTraceDisk("RCWorkerTr::stop_command " + iModeEnabled.ToString()); 

                Thread.Sleep(1000);

                new REventTraceDisk("RCWorkerTr - everithing has been closed correctly");

                new REventTraceDisk("RCWorkerTr - th-main-ending");
                // Invoke blocks this thread until FormFinalClose returns on the UI thread.
                CFormIxvoBex.pFormIxvoBex.Invoke(d_form_close, new object[] { exit_type });
            }
        }

        /// <summary>
        /// Runs at most once per 30 minutes: on the first call, or when more than 30 minutes have
        /// passed. It lists the s_wconfs rows with skzi_type 1 that lack the silent-load flag and
        /// logs one warning naming them. The timestamp is updated before the query, so a failed
        /// query is not retried for another 30 minutes.
        /// </summary>
        protected void check_signaturas(PsDb dbc)
        {
            TimeSpan ts = DateTime.Now - last_sign_check;

            if (ts.TotalMinutes > 30 || last_sign_check == DateTime.MinValue)
            {
                last_sign_check = DateTime.Now;
            }
            else return;

            string all_keys = "";
            NpgsqlDataReader reader = null;
            // 1.ToString() yields "1", so the filter is skzi_type=1, ordered by wconf_id so the
            // names keep a stable order.
            dbc.do_exec_query("SELECT * FROM s_wconfs WHERE skzi_type=" + 1.ToString() + " ORDER BY wconf_id",
                out reader, true, true);
            while (reader.Read())
            {
                RCSignaConf tmp = new RCSignaConf(reader);
                if (!tmp.get_silent_load_flag())
                {
                    // Builds a comma-separated list. For example, two flagged configs A and B give
                    // "A, B".
                    if (all_keys != "") all_keys += ", ";
                    all_keys += tmp.get_name();
                }
            }
            reader.Close();

            if (all_keys != "")
            {
                REvent new_evt = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                    "Для следующих конфигураций СКЗИ необходимо поставить флаг тихой загрузки: " + all_keys,
                    "Для следующих конфигураций СКЗИ необходимо поставить флаг тихой загрузки:" + all_keys + "!\r\nЭто влияет на корректную работу сервиса");
                new_evt.log();
            }
        }

        /// <summary>
        /// Compares the current license configuration's hash with the cached one; a change sets
        /// first_time and, after the first run, logs that it changed. The key is accepted when it
        /// decodes, the CRC of LicensedTo matches the CRC stored in the key, and the current time
        /// is before the expiry date. Feature and result messages are logged only when first_time
        /// is set. The signing permission is set on every successful check.
        /// </summary>
        protected void check_auth(PsDb dbc)
        {
            bool was_recognized = false;
            // A fresh RCLocalDbConfig is read on each call, so edits to the license in the
            // database are seen on the next pass.
            RCAuthConfig auth_conf = new RCLocalDbConfig(dbc).get_current_auth_config();
            bool first_time = false;
            
            //если даже ошибка - то всегда - выставляем для логгера свойства после последнего получения доступа к локальной БД
            if (auth_conf.get_hash() != auth_hash)
            {
                if (auth_hash != "")
                {
                    REvent evt_data_ch = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, "Параметры ключа лицензии - были изменены.");
                    evt_data_ch.log();
                }

                auth_hash = auth_conf.get_hash();
                first_time = true;
            }

            if ((auth_conf.EncodedKey != "") && (auth_conf.LicensedTo != ""))
            {
                byte[] user_name_crc = null;
               

                byte[] code_crc = null;
                DateTime d_valid_to = DateTime.MinValue;
                byte features1 = 0;
                byte features2 = 0;
                byte features3 = 0;

                // A key that fails to decode, or an empty key or licensee name, leaves
                // was_recognized false.
                if (CRAuthModel.decode_key2(auth_conf.EncodedKey, out code_crc, out d_valid_to, out features1, out features2, out features3))
                {
                    CRAuthModel.my_crc32(auth_conf.LicensedTo, out user_name_crc);

                    if (CRAuthModel.compare_crc(user_name_crc, code_crc) && DateTime.Now < d_valid_to)
                    {
                        if (first_time)
                        {
                            was_recognized = true;

                            REvent evt_data_ch = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, "Пользователь продукта -'" + auth_conf.LicensedTo + "'", "");
                            evt_data_ch.log();

                            // Only bit 1 of features1 starts the text without a comma, so other
                            // combinations begin with ", ". For example, features1 = 6 (bits 2 and
                            // 4) gives text starting with a comma.
                            string str_m = "";
                            if ((features1 & 1) == 1)
                            {
                                str_m = "Расширенные функции - поддержка СКЗИ \"Сигнатура\"";
                            }
                            if ((features1 & 2) == 2)
                            {
                                str_m += ", поддержка \"Календаря\"";
                            }
                            if ((features1 & 4) > 0)
                            {
                                str_m += ", поддержка \"П311,440\"";
                            }
                            if ((features1 & 32) > 0)
                            {
                                str_m += ", поддержка \"4512-У\"";
                            }
                            if ((features1 & 64) > 0)
                            {
                                str_m += ", поддержка \"1459\"";
                            }
                            if ((features1 & 128) > 0)
                            {
                                str_m += ", поддержка \"ПЗСК\"";
                            }
                            if ((features1 & 16) > 0)
                            {
                                str_m += ", поддержка \"ПИФ\"";
                            }
                            if ((features2 & 1) > 0)
                            {
                                str_m += ", поддержка \"СМЭВ-ЕНС\"";
                            }
                            if ((features2 & 64) > 0)
                            {
                                str_m += ", поддержка отчетности \"ВБК-181\"";
                            }
                            if ((features2 & 8) > 0)
                            {
                                str_m += ", поддержка отчетностей ЕПВВ";
                            }
                            if ((features2 & 128) > 0)
                            {
                                str_m += ", поддержка отчетности \"Активы-КО,5930\"";
                            }
                            if ((features2 & 4) > 0)
                            {
                                str_m += ", поддержка отчетности \"ЦБ-запросы выписок\"";
                            }
                            if ((features2 & 16) > 0)
                            {
                                str_m += ", поддержка отчетности \"НБКИ\"";
                            }
                            if ((features2 & 32) > 0)
                            {
                                str_m += ", поддержка отчетности \"" + CRAuthModel.ERCollOption2ToStr(CRAuthModel.ERCollOption2.RC_FEATURE_BYTE2_FNS211) + "\"";
                            }
                            if ((features3 & 1) > 0)
                            {
                                str_m += ", поддержка отчетности \"" + CRAuthModel.ERCollOption3ToStr(CRAuthModel.ERCollOption3.RC_FEATURE_BYTE3_NOTAR234) + "\"";
                            }
                            if (str_m != "")
                            {
                                REvent evt_data_k = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, str_m);
                                evt_data_k.log();
                            }   
                        }

                        // Checked on every valid call, not only on first_time. This method only
                        // ever sets sgn_allowed to true and never clears it.
                        if ((features1 & 1) == 1)
                        {
                            RCSignaContext.sgn_allowed = true;
                        }
                    }
                }
            }

            // was_recognized is set only when first_time is set, so the failure message appears
            // once per hash change and is not repeated on later passes.
            if (!was_recognized)
            {
                if (first_time)
                {
                    REvent evt_data_ch = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, "ПРОВЕРКА АКТИВАЦИИ ЗАВЕРШИЛАСЬ НЕУДАЧНО!", "");
                    evt_data_ch.log();
                }
            }
        }
    }

    /// <summary>
    /// An REvent whose force_write_db always returns true. th_main uses it for the client's session
    /// start and stop events.
    /// </summary>
    public class REventSess : REvent
    {
        public REventSess(ELogLevel lvl, ELogType e_type, string short_info, string full_info)
            : base(lvl, e_type, short_info, full_info)
        {
        }

        public override bool force_write_db()
        {
            return true;
        }
    }
}
