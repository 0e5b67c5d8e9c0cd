/*
 * Runs a worker thread that, while the application database is active and the decoded
 * authorization byte has bit value 2 set, loads notification definitions from PostgreSQL tables
 * and sends due reminders by email. start launches th_main, which polls about once a second and
 * reconnects when needed. Each pass reloads the workflow, 5930, 311/440 and before-deadline
 * notifications together with the calendar form tags, then walks each before-deadline
 * notification's tags and records sends and failures in s_noty_before_stat. Between passes it
 * waits up to five minutes, checking every fourth second for table changes that cut the wait
 * short. While waiting it keeps driving the shared 311/440 statistics aggregator, the daily 440
 * check and the self-throttled workflow and 5930 inspections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Npgsql;

using cb_workflow;

namespace ixvobex
{
    /// <summary>
    /// Owns one worker thread; its instance fields hold the throttle timestamps for the workflow
    /// and 5930 checks and the state that other threads read.
    /// </summary>
    class RCNotifierTr
    {
        ///<summary>Запуск потока</summary>
        public void start()
        {
            // IsBackground is left false, so the thread is a foreground thread and the process
            // keeps running until th_main sees the stop request and returns.
            Thread thr = new Thread(th_main);
            thr.Start();
        }

        //-----------------------------------------------------------------------
        /// <summary>Возвращает состояние потока-сборщика сообщений</summary>
        public EThreadState get_thread_state()
        {
            // curr_state is written only by th_main, RUNNING on entry and ENDED after the loop
            // exits; before start has run it holds the default value of EThreadState.
            return curr_state;
        }


        /// <summary>
        /// Counts one failed send for a (not_id, tag_id, per_id, otch_dt) key. It inserts a row
        /// with succ_cnt 0 and bad_cnt 1 when the caller found none, and otherwise increments
        /// bad_cnt. rec_exists must come from the caller's own COUNT query on the same key. Once
        /// bad_cnt reaches 3, the pre-send queries in th_main match the row and stop retrying that
        /// key.
        /// </summary>
        static protected void write_error_2_not_stat(PsDb db_conn, int not_id, int tag_id
                                        , int per_id, DateTime otch_dt, bool rec_exists)
        {
            if (!rec_exists)
            {
                db_conn.do_command_query("INSERT INTO public.s_noty_before_stat(not_id, tag_id"
                                            + ", per_id, otch_dt, succ_cnt, bad_cnt) VALUES("
                                            + not_id.ToString() + "," + tag_id.ToString() + ","
                                            + per_id.ToString() + "," + sql_utils.DateTime_ToSqlDateStr(otch_dt)
                                            + ",0,1)"
                                            , true, true);
            }
            else
            {
                db_conn.do_command_query("UPDATE s_noty_before_stat SET bad_cnt = bad_cnt+1"
                                        + " WHERE not_id=" + not_id.ToString()
                                        + " AND tag_id=" + tag_id.ToString()
                                        + " AND per_id = " + per_id.ToString()
                                        + " AND otch_dt=" + sql_utils.DateTime_ToSqlDateStr(otch_dt)
                                        , true, true);
            }
        }

        /// <summary>Смотрит в очередь сообщений событий 5930 и отправляет сообщения</summary>
        protected void check_5930_in_msg_events(List<RCNotify5930> act_notifyes
                                               , PsDb db_conn, RCSmtpNoterConfig smtpc)
        {
            // An empty list returns before the timestamp is touched, so a list that later becomes
            // non-empty is inspected on its first call without waiting.
            if (act_notifyes.Count == 0)
                return;

            // Runs at most once per five minutes, and MinValue means no run yet, so the first call
            // passes. Example: after a run at 10:00, a call at 10:03 returns, while a call at
            // 10:05:01 proceeds.
            if (last_5930_inspect_time != DateTime.MinValue)
            {
                if (last_5930_inspect_time > DateTime.Now.AddMinutes(-5))
                    return;
            }
            // The stamp is set before inspecting, so a pass that throws still counts as a run. The
            // exception reaches th_main's handlers, and the next attempt waits the full five
            // minutes.
            last_5930_inspect_time = DateTime.Now;

            for (int i = 0; i < act_notifyes.Count; i++)
            {
                act_notifyes[i].inspect_new_incoming_es(db_conn, smtpc);
                // The stop flag is checked between items so shutdown is not held up by a long
                // list; the items left over wait for the next allowed run.
                if (TrGlobal.app_stater.is_to_stop())
                    break;
            }
        }

        /// <summary>Смотрит в очередь сообщений на отправку и отправляет сообщения</summary>
        protected void check_we_events(List<RCWeNotify> we_notifyes, PsDb db_conn, RCSmtpNoterConfig smptc)
        { 
            // Uses the same throttle pattern as the 5930 check, but with a two-minute window and
            // no empty-list return, so even an empty list stamps the time.
            if (last_we_inspect_time != DateTime.MinValue)
            {
                if(last_we_inspect_time > DateTime.Now.AddMinutes(-2) )
                    return;
            }
            last_we_inspect_time = DateTime.Now;

            for (int i = 0; i < we_notifyes.Count; i++)
            {
                // Each workflow notification reads and sends through the shared connection and
                // SMTP settings passed in; an exception here ends the current pass in th_main.
                we_notifyes[i].inspect(db_conn, smptc);
                if (TrGlobal.app_stater.is_to_stop())
                    break;
            }
        }

        protected void shrink_closing_commands_table(PsDb db_conn)
        {
        }

        /// <summary>Основной цикл</summary>
        protected void th_main()
        {
            // Published before the first sleep, so get_thread_state reports RUNNING as soon as the
            // thread is alive.
            curr_state = EThreadState.THREAD_RUNNING;
            Thread.Sleep(1000);
            PsDb db = new PsDb();
            // These lists live for the whole thread. They are replaced or cleared only in the
            // reload branch, and between reloads the send loop and the wait loop use the last
            // loaded copies.
            List<RCNotify> not_tags = new List<RCNotify>();
            List<RCFormTag> tags = new List<RCFormTag>();
            List<RCNotify> not_all311440 = new List<RCNotify>();
            List<RCNotify5930> not_all5930 = new List<RCNotify5930>();
            RCNotifyFns440 not_fns440 = null;
            List<RCWeNotify> we_notifyes = new List<RCWeNotify>();

            // This is both the time of the last statistics save and a flag: MinValue means
            // statistics were never loaded, which blocks the periodic save and the final save.
            DateTime next_get_forms_dt = DateTime.MinValue;
            // Set once the aggregator's load_from_db succeeds and never reset, so loading is
            // retried on each pass until it works once.
            bool can_load311_440_stats = false;
            // Filled by is_db_active and then handed to is_connected and connect, in the main loop
            // and again in the final save check.
            ulong prev_db_id = 0;
            while (!TrGlobal.app_stater.is_to_stop())
            {
                Thread.Sleep(1000);
                // Both counters are declared inside the loop, so they start at 0 on every pass.
                // The comparisons below therefore always set set_changed. The wait loop compares
                // the sequences against the values read in this pass.
                ulong state_no = 0;
                long TAGS_state_no = 0;
                // ждем загрузки БД
                if (TrGlobal.app_stater.is_db_active(out prev_db_id))
                {
                    // если нет активированной авторизации, то ждем,
                    // чтобы при деактивации могли захватить мьютексы БД
                    // и прчитать лиц. ключ
                    bool need_auth = false;
                    RCAuthConfig ac;
                    // A missing connection triggers a connect with the current config. A failed
                    // connect skips the pass, which is retried after the next one-second sleep.
                    if (!db.is_connected(prev_db_id))
                    {
                        RPsDbConfig dbcfg = TrGlobal.global_options.get_current_db_config();
                        if (!db.connect(dbcfg, true, prev_db_id))
                            continue;
                    }

                    ac = null;
                    RCLocalDbConfig dbconfigs = null;
                    try
                    {
                        // Config reads can throw RexDbException; the pass is then skipped without
                        // logging, and ac stays null or unchanged for this pass only.
                        dbconfigs = new RCLocalDbConfig(db);
                        ac = dbconfigs.get_current_auth_config();
                    }
                    catch (RexDbException)
                    {
                        continue;
                    }
                    if (ac != null)
                    {
                        // decode_key runs only when both strings are non-empty; otherwise law
                        // stays 0 and need_auth stays false.
                        byte law = 0;
                        if (ac.EncodedKey != "" && ac.LicensedTo != "")
                        {
                            byte[] key;
                            DateTime valid_thru;
                            CRAuthModel.decode_key(ac.EncodedKey, out key, out valid_thru, out law);
                        }
                        // Only bit value 2 of the decoded byte enables the work below; any other
                        // value leaves the thread idling.
                        if ((law & 2) == 2)
                            need_auth = true;
                    }

                    if (!need_auth)
                    {
                        // Without it, the thread idles about 20 seconds in one-second steps and
                        // lets the aggregator work with sending off (false, null). It then
                        // restarts the outer loop, so a changed license or database is seen on the
                        // next pass.
                        int tos = 20;
                        while (!TrGlobal.app_stater.is_to_stop() && tos-- > 0)
                        {
                            Thread.Sleep(1000);
                            if (TrGlobal.Fns311440StatNotesAgregator != null)
                                TrGlobal.Fns311440StatNotesAgregator.try_work(false, null);
                        }
                        continue;
                    }
                    shrink_closing_commands_table(db);

                    // Statistics are loaded from the database once. Setting next_get_forms_dt to
                    // now starts the five-minute save clock.
                    if (!can_load311_440_stats && TrGlobal.Fns311440StatNotesAgregator != null)
                    {
                        if (TrGlobal.Fns311440StatNotesAgregator.load_from_db(db))
                        {
                            next_get_forms_dt = DateTime.Now;
                            can_load311_440_stats = true;
                        }
                    }
                    // Saves aggregator statistics at most every five minutes. Example: after a
                    // load at 09:00, the first save happens on the first pass after 09:05, and the
                    // clock then restarts from that save.
                    if (next_get_forms_dt != DateTime.MinValue && next_get_forms_dt.AddMinutes(5) < DateTime.Now
                        && can_load311_440_stats && TrGlobal.Fns311440StatNotesAgregator != null)
                    {
                        TrGlobal.Fns311440StatNotesAgregator.save_to_db(db);
                        next_get_forms_dt = DateTime.Now;
                    }

                    bool shifted = false;
                    // When work_cal_check_data reports a shifted working calendar, this pass only
                    // runs the aggregator, forced when noter_on is true. It then restarts, so
                    // reminders wait for a later pass.
                    TrGlobal.work_cal_check_data(out shifted);
                    if (shifted)
                    {
                        try
                        {
                            RCSmtpNoterConfig smptc = dbconfigs.get_current_smtp_noter_config();
                            if (smptc.noter_on)
                            {
                                // принудительно смотрим статистику
                                if (TrGlobal.Fns311440StatNotesAgregator != null)
                                    TrGlobal.Fns311440StatNotesAgregator.try_work(true, smptc);
                            }
                            else
                            {
                                if (TrGlobal.Fns311440StatNotesAgregator != null)
                                    TrGlobal.Fns311440StatNotesAgregator.try_work(false, null);
                            }
                        }
                        catch (RexDbException)
                        {
                        }
                        catch (RexBaseException)
                        {
                        }
                        catch (Exception ex)
                        {
                            // The short text keeps only the first 20 characters and the detail
                            // keeps the whole message. Math.Min keeps Substring from throwing on
                            // shorter messages.
                            string erm = "Текст исключения: " + ex.Message;
                            string etext = "Возникла системная ошибка:" + ex.Message.Substring(0, Math.Min(20, ex.Message.Length)) + "...";
                            REvent ev = new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_USER,
                                                    etext, erm);
                            ev.log();
                        }
                        // Reached both after normal work and after a caught exception, so a
                        // calendar shift never falls through to sending in the same pass.
                        continue;
                    }
                    try
                    {
                        // SMTP settings are re-read on every pass. Switching noter_on off stops
                        // all sending from the next pass, and only the aggregator keeps running,
                        // with sending off.
                        RCSmtpNoterConfig smptc = dbconfigs.get_current_smtp_noter_config();
                        if (!smptc.noter_on)
                        {
                            if (TrGlobal.Fns311440StatNotesAgregator != null)
                                TrGlobal.Fns311440StatNotesAgregator.try_work(false, null);
                            continue;
                        }

                        bool set_changed = false;
                        // get_seq_val returns a long that is cast to ulong for comparison with
                        // state_no. A greater value, or a state_no of 0, marks the notification
                        // set as changed; s_forms_state_seq is checked the same way for tags.
                        ulong n = (ulong)db.get_seq_val("s_notifications_state_seq");
                        if (state_no == 0 || n > state_no)
                        {
                            state_no = n;
                            set_changed = true;
                        }
                        long TAGS_state_no_local = db.get_seq_val("s_forms_state_seq");
                        if (TAGS_state_no_local > TAGS_state_no || TAGS_state_no == 0)
                        {
                            TAGS_state_no = TAGS_state_no_local;
                            set_changed = true;
                        }

                        // Builds fresh 311/440 and 5930 lists and clears the others, so
                        // deactivated rows drop out. not_fns440 is cleared so that only a
                        // currently active daily 440 entry is kept.
                        if (set_changed)
                        {
                            // загружаем
                            not_all311440 = new List<RCNotify>();
                            not_all5930 = new List<RCNotify5930>();
                            not_fns440 = null;
                            NpgsqlDataReader dr = null;
                            ixvobex.RCFormTagCalendarInfo.check_and_load_initial_opt_work_date(db);
                            // workflow
                            we_notifyes.Clear();
                            // Loads only active workflow notifications, ordered by not_id. A row
                            // that create_from_db turns into null is logged as a warning and
                            // skipped, not treated as an error.
                            db.do_exec_query("SELECT * FROM s_we_notifications WHERE is_active = true ORDER BY not_id"
                                , out dr, true);
                            while (dr.Read())
                            {
                                RCWeNotify n_new = cb_workflow.RCWeNotify.create_from_db(dr);
                                if (n_new != null)
                                {
                                    we_notifyes.Add(n_new);
                                }
                                else
                                {
                                    REvent ev = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                                        "RcWeNotify - загрузка обьекта выдала null", "");
                                    ev.log();
                                }
                            }
                            dr.Close();

                            // напоминания
                            db.do_exec_query("SELECT * FROM s_notifications WHERE is_active = true ORDER BY not_id"
                                , out dr, true);
                            not_tags.Clear();
                            while (dr.Read())
                            {
                                // One row can feed several lists by its type. MPSO-before rows go
                                // into not_tags and 311 or 440 rows into not_all311440. 5930 rows
                                // go into not_all5930 only with the two incoming sub-types, and a
                                // daily 440 sub-type becomes not_fns440. Other types are ignored.
                                // With several daily 440 rows, the last one by not_id wins.
                                RCNotify not_new = RCNotify.create_from_db(dr);
                                if (not_new.get_n_type() == RCNotifyType.NOTIFY_TYPE_MPSO_BEFORE)
                                    not_tags.Add(not_new);
                                if (not_new.get_n_type() == RCNotifyType.NOTIFY_TYPE_FNS_311 ||
                                    not_new.get_n_type() == RCNotifyType.NOTIFY_TYPE_FNS_440)
                                    not_all311440.Add(not_new);
                                if(not_new.get_n_type() == RCNotifyType.NOTIFY_TYPE_5930)
                                {
                                    RCNotify5930 n_5930 = not_new as RCNotify5930;
                                    if (n_5930 != null)
                                    {
                                        if (n_5930.not_sub_type == RCNotify5930Type.NOTIFY_5930_IN_CB_NEW
                                            || n_5930.not_sub_type == RCNotify5930Type.NOTIFY_5930_IN_REVERSE_NEW)
                                            not_all5930.Add(n_5930);
                                    }
                                }
                                if (not_new.get_n_type() == RCNotifyType.NOTIFY_TYPE_FNS_440)
                                {
                                    RCNotifyFns440 n_dayly = not_new as RCNotifyFns440;
                                    if (n_dayly != null
                                      && n_dayly.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_440_IN_DAYLLY)
                                        not_fns440 = n_dayly;
                                }
                            }
                            dr.Close();

                            // теги
                            db.do_exec_query("SELECT not_id, tag_id FROM s_notifications_tags ORDER BY not_id, tag_id "
                                    , out dr, true);
                            // All (not_id, tag_id) pairs are read once, and each before-deadline
                            // notification picks out its own pairs through add_tag_info.
                            List<KeyValuePair<int, int>> tags_infos = new List< KeyValuePair<int, int> >();
                            while (dr.Read())
                            {
                                int not_id = (int)dr["not_id"];
                                int tag_id = (int)dr["tag_id"];
                                tags_infos.Add(new KeyValuePair<int, int>(not_id, tag_id));
                            }
                            for (int i = 0; i < not_tags.Count; i++)
                            {
                                not_tags[i].add_tag_info(tags_infos);
                            }
                            dr.Close();
                            // формы
                            db.do_exec_query("SELECT * FROM s_tags WHERE (cal_info IS NOT NULL) and (cal_info != '') " +
                                             " ORDER BY okud"
                                    , out dr, true);
                            // Only tags with non-empty cal_info are kept, ordered by okud; these
                            // are the only tags the send loop can match by id.
                            tags.Clear();
                            while (dr.Read())
                            {
                                tags.Add(new RCFormTag(dr));
                            }
                            dr.Close();

                            // Hands the reloaded 311/440 list to the shared aggregator, which
                            // try_work drives throughout this loop.
                            if (TrGlobal.Fns311440StatNotesAgregator != null)
                                TrGlobal.Fns311440StatNotesAgregator.update_notifies(not_all311440);
                        }

                        // Both checks throttle themselves, so calling them here and again in the
                        // loops below still inspects workflow at most every two minutes and 5930
                        // at most every five.
                        check_we_events(we_notifyes, db, smptc);

                        check_5930_in_msg_events(not_all5930, db, smptc);

                        // если ночь - смотрим статистику отправки и выходим
                        if( DateTime.Now.Hour > 22)
                        {
                            // Reached only during hour 23 (Hour > 22). No before-deadline
                            // reminders are sent; only the aggregator and the daily 440 check run,
                            // and the pass restarts after the one-second sleep.
                            if (TrGlobal.Fns311440StatNotesAgregator != null)
                                TrGlobal.Fns311440StatNotesAgregator.try_work(true, smptc);
                            if (not_fns440 != null)
                                not_fns440.check_dayly_in_statistics(db, smptc);
                            continue;
                        }

                        List<int> tag_ids;
                        // иначе юзаем каждый за раз по циклу
                        bool someone_error = false;
                        int tinter = 0;
                        for (int i = 0; i < not_tags.Count; i++)
                        {
                            // Pauses two seconds (8 x 250 ms) before each notification, checking
                            // the stop flag in each step so shutdown is not delayed.
                            tinter = 8;
                            while (!TrGlobal.app_stater.is_to_stop() && tinter-- > 0)
                                Thread.Sleep(250);

                            // Runs the aggregator and the daily 440 check before each
                            // notification, so they keep working while a long notification list is
                            // processed.
                            if (TrGlobal.Fns311440StatNotesAgregator != null)
                                TrGlobal.Fns311440StatNotesAgregator.try_work(true, smptc);
                            if (not_fns440 != null)
                                not_fns440.check_dayly_in_statistics(db, smptc);
                            if (TrGlobal.app_stater.is_to_stop())
                                break;

                            check_we_events(we_notifyes, db, smptc);

                            // The cast relies on not_tags holding only NOTIFY_TYPE_MPSO_BEFORE
                            // entries. An object of another class would throw
                            // InvalidCastException, which the generic handler below logs, ending
                            // the pass.
                            RCNotifyMpsoBefore not = (RCNotifyMpsoBefore)not_tags[i];

                            // day_before_margin is narrowed to short when it is passed to
                            // need_notify.
                            int per_before = not.day_before_margin;

                            not.get_tag_ids(out tag_ids);
                            for (int j = 0; j < tag_ids.Count; j++)
                            {
                                RCFormTag tag = null;
                                // Linear search of the loaded tags by id. A tag id with no loaded
                                // tag, such as one without cal_info, is skipped silently.
                                for (int k = 0; k < tags.Count; k++)
                                {
                                    if (tags[k].get_id() == tag_ids[j])
                                    {
                                        tag = tags[k];
                                        break;
                                    }
                                }
                                if (tag != null)
                                {
                                    if (TrGlobal.app_stater.is_to_stop())
                                        break;
                                    RCWorkCalendar cal = TrGlobal.get_work_calendar();
                                    List<RCFormNotifyInfo> notnfos = new List<RCFormNotifyInfo>();
                                    // need_notify fills notnfos with the periods that need a
                                    // notice. The repeat flag is true only for a positive
                                    // otch_repeat_period, and the working calendar is fetched
                                    // again for each tag.
                                    tag.need_notify(db, (short)per_before
                                                    , notnfos, not.otch_repeat_period > 0, false, cal);
                                    for (int ii = 0; ii < notnfos.Count; ii++)
                                    {
                                        // ONCE entries are sent at most once per key. The first
                                        // query treats a key as done when its row was sent with no
                                        // last_send_dt, is flagged was_first, or has failed three
                                        // or more times.
                                        if (notnfos[ii].not_type == ENotifyFormType.FORM_NOT_TYPE_ONCE)
                                        {
                                            // был ли отправлен?
                                            if (db.do_scalar_query("SELECT COUNT(*) AS e1 FROM s_noty_before_stat WHERE not_id="
                                                            + not.id.ToString() + " AND tag_id=" + tag.get_id().ToString()
                                                            + " AND per_id = " + notnfos[ii]._per_id.ToString()
                                                            + " AND otch_dt=" + sql_utils.DateTime_ToSqlDateStr(notnfos[ii]._otch_date_raw)
                                                            + " AND ( (succ_cnt > 0 AND last_send_dt IS NULL) OR was_first OR bad_cnt >= 3)"
                                                            , true) == 0)
                                            {
                                                // проверим - может это в этот день уже посылали?
                                                if (db.do_scalar_query("SELECT COUNT(*) AS e1 FROM s_noty_before_stat WHERE not_id="
                                                           + not.id.ToString() + " AND tag_id=" + tag.get_id().ToString()
                                                           + " AND per_id = " + notnfos[ii]._per_id.ToString()
                                                           + " AND otch_dt=" + sql_utils.DateTime_ToSqlDateStr(notnfos[ii]._otch_date_raw)
                                                           + " AND ( last_send_dt = " + sql_utils.DateTime_ToSqlDateStr(DateTime.Now) + " )"
                                                           , true) > 0)
                                                {
                                                    // да - кнопка не удалена при удалении значения в форме сегодня - прощедшей датой
                                                    db.do_command_query("UPDATE s_noty_before_stat set was_first = true WHERE not_id="
                                                                        + not.id.ToString() + " AND tag_id=" + tag.get_id().ToString()
                                                                        + " AND per_id = " + notnfos[ii]._per_id.ToString()
                                                                        + " AND otch_dt=" + sql_utils.DateTime_ToSqlDateStr(notnfos[ii]._otch_date_raw)
                                                                        , true, true);
                                                }
                                                else
                                                {
                                                    // Reached when no finished record exists and no row
                                                    // has today's last_send_dt. A row already sent today
                                                    // is instead marked was_first, so it counts as done
                                                    // without a resend.
                                                    bool all_us = not.try_send_notify(notnfos[ii], smptc);

                                                    // Existence is checked after the send, whatever the
                                                    // success and failure counts, so the INSERT or
                                                    // UPDATE choice also covers keys that failed before.
                                                    bool rec_exists = false;
                                                    if (db.do_scalar_query("SELECT COUNT(*) AS e1 FROM s_noty_before_stat WHERE not_id="
                                                            + not.id.ToString() + " AND tag_id=" + tag.get_id().ToString()
                                                            + " AND per_id = " + notnfos[ii]._per_id.ToString()
                                                            + " AND otch_dt=" + sql_utils.DateTime_ToSqlDateStr(notnfos[ii]._otch_date_raw)
                                                            , true) > 0)
                                                        rec_exists = true;
                                                    // On success, a new row starts with succ_cnt 1,
                                                    // bad_cnt 0, today's last_send_dt and was_first
                                                    // true. An existing row gets succ_cnt+1, today's
                                                    // date and was_first true, so the first query
                                                    // matches it from then on.
                                                    if (all_us)
                                                    {
                                                        if (!rec_exists)
                                                        {
                                                            db.do_command_query("INSERT INTO public.s_noty_before_stat(not_id, tag_id"
                                                                        + ", per_id, otch_dt, succ_cnt, bad_cnt, last_send_dt, was_first) VALUES("
                                                                        + not.id.ToString() + "," + tag.get_id().ToString() + ","
                                                                        + notnfos[ii]._per_id.ToString() + "," + sql_utils.DateTime_ToSqlDateStr(notnfos[ii]._otch_date_raw)
                                                                        + ",1,0," + sql_utils.DateTime_ToSqlDateStr(DateTime.Now) + ",true)"
                                                                        , true, true);
                                                        }
                                                        else
                                                        {
                                                            db.do_command_query("UPDATE s_noty_before_stat SET succ_cnt = succ_cnt+1"
                                                                                + ", last_send_dt=" + sql_utils.DateTime_ToSqlDateStr(DateTime.Now)
                                                                                + ", was_first=true"
                                                                                + " WHERE not_id=" + not.id.ToString()
                                                                                + " AND tag_id=" + tag.get_id().ToString()
                                                                                + " AND per_id = " + notnfos[ii]._per_id.ToString()
                                                                                + " AND otch_dt=" + sql_utils.DateTime_ToSqlDateStr(notnfos[ii]._otch_date_raw)
                                                                                , true, true);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Marks the pass for the short wait.
                                                        // write_error_2_not_stat raises bad_cnt, and after
                                                        // the third failure this key is no longer tried.
                                                        someone_error = true;
                                                        // ошибка - запишем в статистику
                                                        write_error_2_not_stat(db, not.id, tag.get_id(), notnfos[ii]._per_id, notnfos[ii]._otch_date_raw, rec_exists);
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // For repeating notices, max_send_date is today minus
                                            // (otch_repeat_period - 1) days, and a notice goes out
                                            // only if nothing was sent on or after that date.
                                            // Example: period 3 on the 10th gives the 8th, so a
                                            // send on the 8th, 9th or 10th blocks it and the next
                                            // goes out on the 11th. A period of 1 or less means
                                            // once per day.
                                            DateTime max_send_date = DateTime.Now;
                                            if (not.otch_repeat_period > 1)
                                                max_send_date -= new TimeSpan(not.otch_repeat_period - 1, 0, 0, 0);
                                            string dr_to_check = sql_utils.DateTime_ToSqlDateStr(max_send_date);
                                            // было ли отправлено за этот день?
                                            if (db.do_scalar_query("SELECT COUNT(*) AS e1 FROM s_noty_before_stat WHERE not_id="
                                                            + not.id.ToString() + " AND tag_id=" + tag.get_id().ToString()
                                                            + " AND per_id = " + notnfos[ii]._per_id.ToString()
                                                            + " AND otch_dt=" + sql_utils.DateTime_ToSqlDateStr(notnfos[ii]._otch_date_raw)
                                                            + " AND (last_send_dt >= " + dr_to_check + "   OR bad_cnt >= 3)"
                                                            , true) == 0)
                                            {
                                                // bad_cnt >= 3 in the query above also stops retries
                                                // here, however long ago the last send was.
                                                bool all_us = not.try_send_notify(notnfos[ii], smptc);

                                                bool rec_exists = false;
                                                if (db.do_scalar_query("SELECT COUNT(*) AS e1 FROM s_noty_before_stat WHERE not_id="
                                                        + not.id.ToString() + " AND tag_id=" + tag.get_id().ToString()
                                                        + " AND per_id = " + notnfos[ii]._per_id.ToString()
                                                        + " AND otch_dt=" + sql_utils.DateTime_ToSqlDateStr(notnfos[ii]._otch_date_raw)
                                                        , true) > 0)
                                                    rec_exists = true;
                                                if (all_us)
                                                {
                                                    // Unlike the ONCE path, new rows here get was_first
                                                    // false and updates leave was_first unchanged; only
                                                    // succ_cnt and last_send_dt move.
                                                    if (!rec_exists)
                                                    {
                                                        db.do_command_query("INSERT INTO public.s_noty_before_stat(not_id, tag_id"
                                                                    + ", per_id, otch_dt, succ_cnt, bad_cnt, last_send_dt, was_first) VALUES("
                                                                    + not.id.ToString() + "," + tag.get_id().ToString() + ","
                                                                    + notnfos[ii]._per_id.ToString() + "," + sql_utils.DateTime_ToSqlDateStr(notnfos[ii]._otch_date_raw)
                                                                    + ",1,0," + sql_utils.DateTime_ToSqlDateStr(DateTime.Now) + ",false)"
                                                                    , true, true);
                                                    }
                                                    else
                                                    {
                                                        db.do_command_query("UPDATE s_noty_before_stat SET succ_cnt = succ_cnt+1"
                                                                            + ", last_send_dt=" + sql_utils.DateTime_ToSqlDateStr(DateTime.Now)
                                                                            + " WHERE not_id=" + not.id.ToString()
                                                                            + " AND tag_id=" + tag.get_id().ToString()
                                                                            + " AND per_id = " + notnfos[ii]._per_id.ToString()
                                                                            + " AND otch_dt=" + sql_utils.DateTime_ToSqlDateStr(notnfos[ii]._otch_date_raw)
                                                                            , true, true);
                                                    }
                                                }
                                                else
                                                {
                                                    someone_error = true;
                                                    // ошибка - запишем в статистику
                                                    write_error_2_not_stat(db, not.id, tag.get_id(), notnfos[ii]._per_id, notnfos[ii]._otch_date_raw, rec_exists);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // подождем 5 мин, если не было ошибок и 10 сек - если были
                        int max_intervals = 60;
                        if (someone_error)
                            max_intervals = 2;
                        // tinter counts one-second sleeps down from 300 without errors or from 10
                        // with them; the trailing comment's concern is the periodic list check
                        // below.
                        tinter = max_intervals * 5; // надо, чтобы опрашивало список напоминаний
                        while (!TrGlobal.app_stater.is_to_stop() && tinter-- > 0)
                        {
                            Thread.Sleep(1000);
                            // Runs every fourth second (tinter 296, 292, ..., 0, or 8, 4, 0 for
                            // the short wait). The background checks run, then the sequences are
                            // compared, and any change ends the wait early so the next pass
                            // reloads.
                            if (tinter % 4 == 0)
                            {
                                if (TrGlobal.Fns311440StatNotesAgregator != null)
                                    TrGlobal.Fns311440StatNotesAgregator.try_work(true, smptc);
                                if (not_fns440 != null)
                                    not_fns440.check_dayly_in_statistics(db, smptc);

                                check_we_events(we_notifyes, db, smptc);

                                check_5930_in_msg_events(not_all5930, db, smptc);

                                // When the connection is lost or tied to another id, the sequences
                                // are not read and the wait runs to its end.
                                if (db.is_connected(prev_db_id) &&
                                   ((ulong)db.get_seq_val("s_notifications_state_seq") != state_no
                                   || db.get_seq_val("s_forms_state_seq")
                                   != TAGS_state_no))
                                    break;
                            }
                        }

                        // получение предупреждений СКЗИ
                        check_skzi_notifyes();
                        // отправка отложенных сообщений, если есть
                        check_deferred_mails();

                        if (TrGlobal.app_stater.is_to_stop())
                            break;
                    }
                    catch (RexDbException dbe)
                    {
                        // Database errors are logged with their exception and RexBaseException is
                        // ignored. Anything else becomes a user-level error with a shortened
                        // message. In every case the outer loop continues after its one-second
                        // sleep.
                        REvent ev = new REvent((Exception) dbe);
                        ev.log();
                    }
                    catch (RexBaseException)
                    {
                    }
                    catch (Exception ex)
                    {
                        string erm = "Текст исключения: " + ex.Message;
                        string etext = "Возникла системная ошибка:"
                                        + ex.Message.Substring(0, Math.Min(20, ex.Message.Length)) + "...";
                        REvent ev = new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_USER,
                                                etext, erm);
                        ev.log();
                    }
                }
                else
                {
                    // While the database is inactive, only the aggregator runs, with sending off.
                    if (TrGlobal.Fns311440StatNotesAgregator != null)
                        TrGlobal.Fns311440StatNotesAgregator.try_work(false, null);
                }
            }

            // если работаем с БД - запишем статистику
            if (TrGlobal.app_stater.is_db_active(out prev_db_id) 
                && db.is_connected(prev_db_id)
                && next_get_forms_dt != DateTime.MinValue && can_load311_440_stats
                    && TrGlobal.Fns311440StatNotesAgregator != null)
                TrGlobal.Fns311440StatNotesAgregator.save_to_db(db);

            // The final statistics save above runs only when still connected and when statistics
            // were loaded; ENDED is then published for get_thread_state.
            curr_state = EThreadState.THREAD_ENDED;
        }
        /// <summary>
        /// Sends the mails popped from the shared queue and reports each outcome back by guid.
        /// maxdt fixes the start time, so the loop stops once five minutes have passed. Messages
        /// after that point in the popped list get neither a success nor a failure report.
        /// </summary>
        protected void check_deferred_mails()
        {
            if (TrGlobal.send_mail_queue == null)
                return;

            List<RCSendMail> mailes = TrGlobal.send_mail_queue.pop_messages();
            DateTime maxdt = DateTime.Now;
            for (int i = 0; i < mailes.Count; i++)
            {
                if (maxdt.AddMinutes(5) < DateTime.Now)
                    break;
                if (mailes[i].send_mail())
                    TrGlobal.send_mail_queue.set_send_success(mailes[i].get_guid);
                else
                    TrGlobal.send_mail_queue.set_send_fail(mailes[i].get_guid);
            }
        }

        /// <summary>
        /// Logs each warning from RCSignaContext.extract_warn_messages as a separate system warning
        /// with a fixed title, using the warning text as the detail; th_main calls it once per pass
        /// after the wait.
        /// </summary>
        protected void check_skzi_notifyes()
        {
            List<string> warnings = RCSignaContext.extract_warn_messages();
            for (int i = 0; i < warnings.Count; i++)
            {
                REvent ev = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                                        "Предупреждение - контроль сертификатов СКЗИ!", 
                                        warnings[i]);
                ev.log();
            }
        }

        
        protected DateTime last_shrink_closing_ct = DateTime.MinValue;

        /// <summary>
        /// Throttle stamps for check_we_events and check_5930_in_msg_events. MinValue means not yet
        /// run, and each is set to local DateTime.Now when its check proceeds.
        /// </summary>
        private DateTime last_we_inspect_time = DateTime.MinValue;
        private DateTime last_5930_inspect_time = DateTime.MinValue;
        /// <summary>
        /// Volatile because the worker thread writes it and callers of get_thread_state read it on
        /// other threads.
        /// </summary>
        private volatile EThreadState curr_state;
    }
}
