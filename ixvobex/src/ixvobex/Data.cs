/*
 * Events produced in the process are gathered from a global event buffer into a private linked
 * list. That list is written to PostgreSQL through PsDb whenever the application state reports the
 * database active, and events are read back for a GUI through an RCFilter. RChData_Indexes is the
 * caller's memory between reads: it records which connection, sequence value and last event id the
 * previous result came from. With that, a timer-driven call can fetch only newer rows or report
 * that nothing changed. When the database cannot be used, get_events answers the same filter from
 * the unsent list. flush_events, get_events_gui_req and get_events each run under the same
 * RLocker.
 */
using System;
using Npgsql;
using System.Runtime.ExceptionServices;

namespace ixvobex
{
    /// <summary>
    /// A snapshot the caller passes back into RChData's read methods. It starts with -1 and false
    /// everywhere, and a false connected flag makes those methods do a full read instead of
    /// extending a previous result.
    /// </summary>
    class RChData_Indexes
    {
        // общие параметры инкапсулирующие сос-ние бд на текущий момент времени
        protected int db_conn_state;
        protected bool is_db_connected;
        /// <summary>
        /// The value of the event id sequence at the last database read. An unchanged value lets a
        /// timer call skip the query altogether.
        /// </summary>
        protected long hdata_state;

        // индекс последнего события (максимальный ид) на текущий момент времени
        protected long last_max_id;
        // переменная используемая для того что бы записать индекс события на который необходимо переместиться, в случае если вкл/откл таймер
        protected long last_max_id_grayed;

        public RChData_Indexes()
        {
            db_conn_state = -1;
            is_db_connected = false;
            hdata_state = -1;
            last_max_id = -1;
            last_max_id_grayed = -1;
        }

        /// <summary>
        /// Copies all five fields from _other, which must not be null.
        /// </summary>
        public void copy_from(RChData_Indexes _other)
        {
            db_conn_state = _other.db_conn_state;
            is_db_connected = _other.is_db_connected;
            hdata_state = _other.hdata_state;
            last_max_id = _other.last_max_id;
            last_max_id_grayed = _other.last_max_id_grayed;
        }

        public bool get_is_db_connected()
        {
            return is_db_connected;
        }

        /// <summary>
        /// Marking the snapshot connected discards the cache position in last_max_id_grayed, so a
        /// later fallback to the cache starts from the beginning. Disconnecting keeps that
        /// position, so repeated offline timer calls can continue from it.
        /// </summary>
        public void set_is_db_connected(Boolean is_conn)
        {
            if (is_conn)
            {
                is_db_connected = true;
                last_max_id_grayed = -1;
            }
            else
            {
                is_db_connected = false;
            }
        }

        public int get_db_conn_state()
        {
            return db_conn_state;
        }

        public void set_db_conn_state(int _new_db_conn_st)
        {
            db_conn_state = _new_db_conn_st;
        }

        public long get_hdata_state()
        {
            return hdata_state;
        }

        public void set_hdata_state(long _new_h_data_state)
        {
            hdata_state = _new_h_data_state;
        }

        public long get_last_max_id()
        {
            return last_max_id;
        }

        public void set_last_max_id(long _new_last_max_id)
        {
            last_max_id = _new_last_max_id;
        }

        public void set_last_max_id_grayed(long _new_last_max_id_grayed)
        {
            last_max_id_grayed = _new_last_max_id_grayed;
        }

        public long get_last_max_id_grayed()
        {
            return last_max_id_grayed;
        }

        /// <summary>
        /// Returns the snapshot to its constructor state. get_events does this when the cache
        /// cannot serve the filter, and the next call then does a full read.
        /// </summary>
        public void set_to_error()
        {
            db_conn_state = -1;
            is_db_connected = false;
            hdata_state = -1;
            last_max_id = -1;
            last_max_id_grayed = -1;
        }
    }

    /// <summary>
    /// Owns the database connection and the list of events not yet written. It also serves filtered
    /// event lists from the database or, failing that, from the unsent list.
    /// </summary>
    class RChData
    {
        /// <summary>
        /// The single connection used by every method. flush_events and get_events connect it on
        /// demand, and it is disconnected when the application state reports the database inactive.
        /// </summary>
        protected PsDb db_conn;

        // локальный буфер событий который сбрасывается в базу
        // при первом его успешном подключении
        private REvent evt_buffer;
        /// <summary>
        /// The length of the evt_buffer chain. It grows by evt_num on each append and is reset to
        /// zero together with evt_buffer after a complete write.
        /// </summary>
        private int evt_buffer_count;

        /// <summary>
        /// The lock shared by flush_events, get_events_gui_req and get_events. push_serv_time_stamp
        /// takes no lock itself and is reached here from inside flush_events.
        /// </summary>
        private RLocker _lock = new RLocker("RChData");

        // после загрузки базы с параметрами, обновляется время запуска сервера, теперь это время, если система работает это время не должно меняться
        private bool b_was_opt_param_check;

        public RChData()
        {
            db_conn = new PsDb();
            evt_buffer = null;
            evt_buffer_count = 0;
        }

        // сброс времени запуска сервиса в базу
        public void push_serv_time_stamp()
        {
            if (db_conn == null)
                return;
            // Only the service process records its start time; other application types return
            // without touching the database.
            if (TrGlobal.app_type != RCollProgType.RC_TYPE_SC_SERVICE)
                return;

            // The existence check and the possible INSERT run once per RChData instance. The flag
            // is also set when the row already existed, and after that each call only runs the
            // UPDATE.
            if (!b_was_opt_param_check)
            {
                if (db_conn.do_scalar_query("SELECT COUNT(*) as c1 FROM s_options WHERE opt_id = "
                    + 10, true, true) == 0)
                    db_conn.do_command_query("INSERT INTO s_options(opt_id, opt_val) VALUES ("
                                             + 10 + ","
                                             + sql_utils.DateTime_ToSqlDateTimeStr(DateTime.Now, true) +
                                             ")", true, true);
                b_was_opt_param_check = true;
            }

            // The UPDATE runs on every call, including the first one, so a freshly inserted row is
            // immediately overwritten with a second reading of DateTime.Now.
            db_conn.do_command_query(
                "UPDATE s_options SET opt_val=" + sql_utils.DateTime_ToSqlDateTimeStr(DateTime.Now, true) + " WHERE opt_id="
                + 10, true, true);
        }

        /// <summary>
        /// Moves newly produced events into the private list, then writes the whole list to the
        /// database when the database is active and a connection can be made.
        /// </summary>
        public void flush_events()
        {
            lock (_lock)
            {
                int evt_num = 0;
                // The returned chain is linked through __ex_ptr_next and holds evt_num events;
                // with evt_num 0 the list is left as it is.
                REvent cur_ev = TrGlobal.ebuffer.get_events_and_flush(out evt_num);
                // 1. Записываем события из буфера в таблицу событий
                if (evt_num > 0)
                {
                    if (evt_buffer == null)
                    {
                        evt_buffer = cur_ev;
                        evt_buffer_count = evt_num;
                    }
                    else
                    {
                        // New events are appended at the tail after walking the whole list, so
                        // unsent events keep their order. For example, 3 buffered events plus 2
                        // new ones give a 5-element list with the new ones last.
                        REvent ep = evt_buffer;
                        while (ep.__ex_ptr_next != null)
                        {
                            ep = ep.__ex_ptr_next;
                        }

                        ep.__ex_ptr_next = cur_ev;
                        evt_buffer_count += evt_num;
                    }
                }

                ulong state = 0;
                // is_db_active also yields a state value, which is then passed to is_connected and
                // connect.
                if (TrGlobal.app_stater.is_db_active(out state))
                {
                    int tmp_evt_counter = 0;
                    try
                    {
                        bool b_not_valid_conf = false;
                        // An invalid configuration skips both connecting and writing, but
                        // push_serv_time_stamp still runs afterwards.
                        if (!db_conn.is_connected(state))
                        {
                            RPsDbConfig c = TrGlobal.global_options.get_current_db_config();
                            if (c.is_valid())
                            {
                                db_conn.connect(c, true, state);
                            }
                            else
                            {
                                b_not_valid_conf = true;
                            }
                        }

                        if (!b_not_valid_conf)
                        {
                            if (evt_buffer_count > 0)
                            {
                                REvent cev = evt_buffer;
                                while (cev != null)
                                {
                                    cev.write_to_db(db_conn);
                                    cev = cev.__ex_ptr_next;
                                    tmp_evt_counter++;
                                }
                                // The list is dropped only after write_to_db has returned for
                                // every element. If one write throws, the whole list, including
                                // events already written, stays for the next call.
                                evt_buffer = null;
                                evt_buffer_count = 0;
                            }
                        }

                        push_serv_time_stamp();
                    }
                    catch (RexDbException e)
                    {
                        // A RexDbException is logged as a system error event and not rethrown;
                        // exceptions of any other type pass to the caller.
                        REvent cEv = new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, e.Message, "");
                        cEv.log();
                    }
                }
                else
                {
                    // While the database is inactive the connection is closed, and events keep
                    // accumulating in evt_buffer.
                    db_conn.disconnect();
                }
            }
        }

        // получение записей из базы для обновления по сигналу таймера
        public bool get_events_gui_req(out REventMini[] ev_to_show, RCFilter filter, RChData_Indexes last_index)
        {
            // Reads filtered events for the GUI without touching the event buffer and without
            // connecting. If the database is active but not connected, nothing is read. The method
            // returns true in every case, with ev_to_show left null when nothing was read.
            bool op_ret = true;
            bool no_updated = false;

            ev_to_show = null;

            lock (_lock)
            {
                // The flag is read before set_confirmed marks it, so the check reflects the state
                // left by the previous caller. get_events can clear it again through
                // reset_confirmed.
                bool need_check_last_index = filter.is_confirmed(); // если флаг подтверждения фильтра установлен - значит это запрос по таймеру
                // - возможно ничего не изменилось и нужно сделать проверку
                filter.set_confirmed();

                ulong state = 0;
                if (TrGlobal.app_stater.is_db_active(out state))
                {
                    // A true value selects the incremental path. It requires a confirmed filter, a
                    // previous snapshot taken while connected, and the same connection state index
                    // as now.
                    bool need_full_update = false; // признак того что нужно что то делать - обновлять инфу или чистить
                    int cur_state_index = db_conn.get_conn_state_index();
                    if (last_index != null)
                    {
                        need_full_update = need_check_last_index && last_index.get_is_db_connected() &&
                                           last_index.get_db_conn_state() == cur_state_index;
                    }

                    if (db_conn.is_connected(state))
                    {
                        long todo_next_hdata_state = -1;
                        long todo_next_last_max_id = -1;

                        try
                        {
                            // Фиксируем максимальное значение id события в бд
                            todo_next_hdata_state = db_conn.get_seq_val("s_events_evt_id_seq", true);

                            // если состояние бд не отличается от последнего - заменяем таблицу событий, иначе обновляем его с учетом текущих фильтров
                            if (need_full_update)
                            {
                                // Example: with a stored hdata_state of 120 and a sequence value
                                // now of 125, rows are fetched starting from the stored
                                // last_max_id, which fill_records_from_db may advance through ref.
                                // If the sequence is still 120, there is no query, ev_to_show
                                // stays null and no_updated is set.
                                if (todo_next_hdata_state != last_index.get_hdata_state())
                                {
                                    REventMini[] id_to_show = null;
                                    todo_next_last_max_id = last_index.get_last_max_id();
                                    filter.fill_records_from_db(out id_to_show, db_conn, ref todo_next_last_max_id);
                                    ev_to_show = id_to_show;
                                }
                                else
                                {
                                    no_updated = true;
                                }
                            }
                            else
                            {
                                REventMini[] id_to_show = null;
                                // A starting id of -1 replaces the caller's table instead of
                                // extending it. This happens on the first call, after the filter
                                // was not confirmed, or after a reconnection.
                                todo_next_last_max_id = -1;
                                filter.fill_records_from_db(out id_to_show, db_conn, ref todo_next_last_max_id);
                                ev_to_show = id_to_show;
                            }

                            // The snapshot is updated only after the queries succeed. A
                            // RexDbException leaves it untouched and is dropped without logging.
                            if (last_index != null)
                            {
                                last_index.set_db_conn_state(cur_state_index);
                                last_index.set_hdata_state(todo_next_hdata_state);
                                last_index.set_is_db_connected(true);

                                if (!no_updated) // если таблица не обновлена - не нужно обновлять индекс
                                    last_index.set_last_max_id(todo_next_last_max_id);
                            }
                        }
                        catch (RexDbException)
                        {

                        }

                    }
                }
                else if (last_index != null)
                {
                    // With the database inactive, only the connected flag is cleared. The other
                    // fields stay for comparison, but the cleared flag alone forces the next
                    // database read to be a full one.
                    last_index.set_is_db_connected(false);
                }


            }

            return op_ret;
        }

        // получение записей из базы и кэша для отображения в GUI
        public bool get_events(out REventMini[] ev_to_show, RCFilter filter, RChData_Indexes last_index, out bool no_updated)
        {
            // Combines the buffering and writing of flush_events with the read of
            // get_events_gui_req. When the database cannot be used, it falls back to the unsent
            // list, and it returns false only when that fallback cannot serve the filter.
            bool ret = true;
            no_updated = false; // признак не обновления таблицы - для того что бы при получении текста события не слетал список

            ev_to_show = null;

            lock (_lock)
            {
                int evt_num = 0;
                // The same tail append as in flush_events, so both methods feed one list in
                // arrival order.
                REvent cur_ev = TrGlobal.ebuffer.get_events_and_flush(out evt_num);
                // 1. Записываем события из буфера в таблицу событий
                if (evt_num > 0)
                {
                    if (evt_buffer == null)
                    {
                        evt_buffer = cur_ev;
                        evt_buffer_count = evt_num;
                    }
                    else
                    {
                        REvent ep = evt_buffer;
                        while (ep.__ex_ptr_next != null)
                        {
                            ep = ep.__ex_ptr_next;
                        }

                        ep.__ex_ptr_next = cur_ev;
                        evt_buffer_count += evt_num;
                    }
                }

                bool need_check_last_index = filter.is_confirmed(); // если флаг подтверждения фильтра установлен - значит это запрос по таймеру
                // - возможно ничего не изменилось и нужно сделать проверку
                filter.set_confirmed();

                // b_reloaded marks every case that is answered from evt_buffer: an inactive
                // database, an invalid configuration, or a RexDbException while connecting or
                // writing.
                bool b_reloaded = false;
                ulong state = 0;
                if (TrGlobal.app_stater.is_db_active(out state))
                {
                    int tmp_evt_counter = 0;
                    try
                    {
                        if (!db_conn.is_connected(state))
                        {
                            RPsDbConfig c = TrGlobal.global_options.get_current_db_config();
                            if (c.is_valid())
                            {
                                db_conn.connect(c, true, state);
                            }
                            else
                            {
                                b_reloaded = true;
                            }
                        }

                        if (!b_reloaded)
                        {
                            if (evt_buffer_count > 0)
                            {
                                REvent cev = evt_buffer;
                                while (cev != null)
                                {
                                    cev.write_to_db(db_conn);
                                    cev = cev.__ex_ptr_next;
                                    tmp_evt_counter++;
                                }

                                evt_buffer = null;
                                evt_buffer_count = 0;
                            }
                        }
                    }
                    catch (RexDbException)
                    {
                        // A failure while connecting or writing keeps the list intact and switches
                        // to the cache path; the database read below is skipped.
                        b_reloaded = true;
                    }

                    bool need_full_update = false; // признак того что нужно что то делать - обновлять инфу или чистить
                    int cur_state_index = db_conn.get_conn_state_index();
                    if (last_index != null)
                    {
                        need_full_update = need_check_last_index && last_index.get_is_db_connected() &&
                                           last_index.get_db_conn_state() == cur_state_index;
                    }

                    if (!b_reloaded)
                    {
                        long todo_next_hdata_state = -1;
                        long todo_next_last_max_id = -1;

                        try
                        {
                            // Фиксируем максимальное значение id события в бд
                            todo_next_hdata_state = db_conn.get_seq_val("s_events_evt_id_seq", true);

                            // если состояние бд не отличается от последнего - заменяем таблицу событий, иначе обновляем его с учетом текущих фильтров
                            if (need_full_update)
                            {
                                if (todo_next_hdata_state != last_index.get_hdata_state())
                                {
                                    REventMini[] id_to_show = null;
                                    todo_next_last_max_id = last_index.get_last_max_id();
                                    filter.fill_records_from_db(out id_to_show, db_conn, ref todo_next_last_max_id);
                                    ev_to_show = id_to_show;
                                }
                                else
                                {
                                    no_updated = true;
                                }
                            }
                            else
                            {
                                REventMini[] id_to_show = null;
                                todo_next_last_max_id = -1;
                                filter.fill_records_from_db(out id_to_show, db_conn, ref todo_next_last_max_id);
                                ev_to_show = id_to_show;
                            }

                            if (last_index != null)
                            {
                                last_index.set_db_conn_state(cur_state_index);
                                last_index.set_hdata_state(todo_next_hdata_state);
                                last_index.set_is_db_connected(true);

                                if (!no_updated) // если таблица не обновлена - не нужно обновлять индекс
                                    last_index.set_last_max_id(todo_next_last_max_id);
                            }
                        }
                        catch (RexDbException)
                        {
                            // If this call already wrote events before the read failed, the
                            // filter's confirmed flag is reset, which the next call reads into
                            // need_check_last_index.
                            if (tmp_evt_counter > 0)
                                filter.reset_confirmed();

                            // b_reloaded stays false here, so the cache path does not run and the
                            // caller keeps its current table.
                            no_updated = true;
                        }
                    }
                }
                else
                {
                    db_conn.disconnect();
                    // With the database inactive the connection is closed and the answer comes
                    // from the unsent list.
                    b_reloaded = true;
                }

                if (b_reloaded)
                {
                    // If the filter is not current, the snapshot is reset to its error state and
                    // false is returned with ev_to_show null.
                    if (!filter.is_current())
                    {
                        ret = false;
                        if (last_index != null)
                            last_index.set_to_error();
                        return ret;
                    }

                    bool need_move_to_gray_index = false;
                    if (last_index != null)
                    {
                        // The remembered cache position is reused only on a confirmed call, when
                        // the previous call was also answered from the cache and left a positive
                        // id.
                        need_move_to_gray_index =
                            need_check_last_index && !last_index.get_is_db_connected() && last_index.get_last_max_id_grayed() > 0;
                    }

                    long todo_next_last_max_id_grayed = -1;
                    // ситуация когда в можно перейти к ранее выбранному событию - если оно есть
                    if (need_move_to_gray_index)
                    {
                        todo_next_last_max_id_grayed = last_index.get_last_max_id_grayed();
                        REvent rc_ev = evt_buffer;
                        // Example: with list ids 4, 5, 6 and a remembered id of 6, the id is the
                        // last element, so nothing is newer and no_updated skips the refill. With
                        // a remembered id of 5, or an id not found in the list, the cache is
                        // refilled from 5 through ref.
                        while (rc_ev != null && todo_next_last_max_id_grayed > -1)
                        {
                            if (rc_ev.get_id() == todo_next_last_max_id_grayed)
                            {
                                if (rc_ev.__ex_ptr_next == null)
                                    no_updated = true;
                                break;
                            }
                            rc_ev = rc_ev.__ex_ptr_next;
                        }

                        if (!no_updated)
                        {
                            REventMini[] id_to_show = null;
                            filter.fill_records_from_cache(out id_to_show, evt_buffer, ref todo_next_last_max_id_grayed);
                            ev_to_show = id_to_show;
                        }
                    }
                    else
                    {
                        REventMini[] id_to_show = null;
                        // Without a usable position, the cache is read starting from -1, which
                        // replaces the caller's table.
                        filter.fill_records_from_cache(out id_to_show, evt_buffer, ref todo_next_last_max_id_grayed);
                        ev_to_show = id_to_show;
                    }

                    if (last_index != null)
                    {
                        // The snapshot is marked disconnected even when nothing changed, so the
                        // next database read is a full one.
                        last_index.set_is_db_connected(false);
                        if (!no_updated) // если таблица не обновлена - не нужно обновлять индекс
                            last_index.set_last_max_id_grayed(todo_next_last_max_id_grayed);
                    }
                }
            }

            return ret;
        }
    }
}
