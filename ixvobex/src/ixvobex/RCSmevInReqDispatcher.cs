/*
 * Rations scans of adapter output folders so that, across all registered folders, at most one scan
 * is granted per period and the folder that ran least recently gets the next turn.
 * refine_out_scan_dirs_list gives each folder path a numeric id, try_run_smev_by_dir_path maps a
 * path to that id, and try_run_smev_by_rule_id decides using two static time tables keyed by that
 * id. All state is static and shared by every caller. clear_all must have run at least once before
 * any scan is granted, and a full period must pass after it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.Xsl;
using System.Xml.Schema;


namespace ixvobex
{
    public class RCSmevInReqDispatcher
    {
        // создаем локальный сорт лист id таска, врем.вызова и выполнения

        protected static System.Collections.Generic.SortedList<string, long> out_dirs_strings_map = new System.Collections.Generic.SortedList<string, long>();
        protected static long last_start_dir_id = 1000000;
        /// <summary>
        /// Rule id to the time of its latest request; entries idle for over 20 minutes are pruned
        /// together with their worked time.
        /// </summary>
        protected static System.Collections.Generic.SortedList<long, System.DateTime> last_called_times = new System.Collections.Generic.SortedList<long, System.DateTime>();
        /// <summary>
        /// Rule id to the time of its latest granted scan, DateTime.MinValue meaning never granted.
        /// </summary>
        protected static System.Collections.Generic.SortedList<long, System.DateTime> last_worked_times = new System.Collections.Generic.SortedList<long, System.DateTime>();
        /// <summary>
        /// Stays MinValue until clear_all runs, and while it does every grant is refused.
        /// </summary>
        protected static DateTime last_init_time = System.DateTime.MinValue;
        /// <summary>
        /// Resets timing only; folder ids are kept, and the new last_init_time starts a fresh
        /// waiting period before any grant.
        /// </summary>
        public static void clear_all() {
            new REventTraceDisk ( "Сканирование папок адапт.СМЭВ - RESET");
            last_called_times = new System.Collections.Generic.SortedList<long, System.DateTime>();
            last_worked_times = new System.Collections.Generic.SortedList<long, System.DateTime>();
            last_init_time = System.DateTime.Now;
        }
        // если какого-то из ключей не осталось - то переинициализируем
        public static void refine_out_scan_dirs_list ( List<string> out_scan_dirs_list)
        {
            if ( out_dirs_strings_map.Count == 0) // просто новая инициализация
            {
                for ( int k1 = 0; k1 < out_scan_dirs_list.Count; k1++ ) {
                    string tkey = out_scan_dirs_list [k1];
                    if (! out_dirs_strings_map.ContainsKey ( tkey ) ) {
                        out_dirs_strings_map [ tkey ] = last_start_dir_id++;
                    }
                }
                return;
            }
            // If any known path is missing from the new list, all ids and timing are dropped and
            // ids are reassigned: with {A, B} known and [A, C] given, B is missing, so A and C get
            // fresh ids such as 1000002 and 1000003. Merely adding paths keeps all timing.
            bool rebuild_all = false;
            foreach (string st_src_dir in out_dirs_strings_map.Keys) {
                if (!out_scan_dirs_list.Contains(st_src_dir)) {
                    rebuild_all = true;
                    break;
                }
            }
            if (rebuild_all) {
                out_dirs_strings_map.Clear();
                clear_all();
            }

            for ( int k1 = 0; k1 < out_scan_dirs_list.Count; k1++ ) {
                string tkey = out_scan_dirs_list [k1];
                if (! out_dirs_strings_map.ContainsKey ( tkey ) ) {
                    out_dirs_strings_map [ tkey ] = last_start_dir_id++;
                }
            }

        }
        /// <summary>
        /// Latest granted time across all rules, skipping MinValue entries; returns MinValue when
        /// no rule has been granted yet.
        /// </summary>
        protected static System.DateTime get_last_working_time()
        {
            System.DateTime st_res = System.DateTime.MinValue;
            for ( int k1 = 0; k1 < last_worked_times.Keys.Count; k1++ ) {
                long i_key = last_worked_times.Keys [ k1 ];
                if ( last_worked_times [ i_key ] == System.DateTime.MinValue )
                    continue;
                 if ( st_res == System.DateTime.MinValue ) {
                    st_res = last_worked_times [ i_key ];
                    continue;
                }
                if ( last_worked_times [ i_key ] > st_res)
                    st_res = last_worked_times [ i_key ];
            }
            return st_res;
        }
        /// <summary>
        /// Forgets rules whose last request is over 20 minutes old, e.g. called at 10:00 and
        /// checked at 10:21. Keys are collected first because removing inside the index loop would
        /// shift the remaining keys.
        /// </summary>
        protected static void refine_called_time_statuses() {
            int use_work_timeout_min = 20;
            List<long> key_to_del = new List<long>();
            for ( int k1 = 0; k1 < last_called_times.Keys.Count; k1++ ) {
                long i_key = last_called_times.Keys [ k1 ];
                if (  last_called_times[i_key].AddMinutes(use_work_timeout_min) < System.DateTime.Now)
                    key_to_del.Add( i_key );
            }
            for ( int k1 = 0; k1 < key_to_del.Count; k1++ )
            {
                last_called_times.Remove( key_to_del[k1] );
                last_worked_times.Remove( key_to_del[k1] );
            }
        }
        public static bool try_run_smev_by_dir_path(bool show_events, int work_in_smev_period_sec, string st_out_dir_param)
        {
            // Unknown paths are never scanned; refine_out_scan_dirs_list must have registered them
            // first.
            if (out_dirs_strings_map.ContainsKey(st_out_dir_param))
            {
                long i_ui_key_id = out_dirs_strings_map[st_out_dir_param];
                string st_task_name = "Анализ папки отправленных сообщ.адаптера - " + st_out_dir_param;
                return try_run_smev_by_rule_id(show_events, work_in_smev_period_sec, i_ui_key_id, st_task_name);
            }
            return false;
        }
        public static bool try_run_smev_by_rule_id( bool show_events, int work_in_smev_period_sec, long rule_id, string task_name ) {
            //проверка на интервал работы брокера
            if ( last_init_time == System.DateTime.MinValue )
            {
                return false;
            }
            // A positive CompareTo means the period end is still in the future, e.g. with 60 s
            // after a reset at 10:00:00 nothing is granted before 10:01:00.
            if ( last_init_time.AddSeconds ( work_in_smev_period_sec ).CompareTo(System.DateTime.Now) > 0)
            {
                return false;
            }

            // проверка на отлип + самоинициализация ключей и +/- всех маркеров активности
            refine_called_time_statuses();

            // собственно регистрация вызова...
            last_called_times [ rule_id ] = System.DateTime.Now;
            // A new rule starts as never granted, which lets it pass the fairness check below.
            if (! last_worked_times.ContainsKey ( rule_id ) )
                last_worked_times [ rule_id ] = System.DateTime.MinValue;
            // The newest grant of any rule sets a shared cooldown: nothing is granted until the
            // period has passed after it.
            System.DateTime st_max_last_working_time = get_last_working_time();

            // если это реально 1й запуск - то стартуем и все
            if ( st_max_last_working_time == System.DateTime.MinValue )
            {
                // First grant ever: neither the cooldown nor the fairness check applies.
                last_worked_times [ rule_id ] = System.DateTime.Now;
                if ( show_events )
                    new REvent ( ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, "Сканирование папок адапт.СМЭВ - " + task_name, "").log();
                else
                    new REventTraceDisk ( "Сканирование папок адапт.СМЭВ - " + task_name );
                return true;
            }
            //  и если таймаут с момента последнего запуска перекрыл время ожидания вызов выходим
            if ( st_max_last_working_time.AddSeconds ( work_in_smev_period_sec ).CompareTo( System.DateTime.Now ) > 0 )
                return false;

            // ищем все маркеры вызовов, кроме нашего
            System.DateTime st_self_last_working_marker = last_worked_times[rule_id];
            // Any other rule whose last grant is older, or which never ran, takes precedence. With
            // A granted at 10:00, B at 10:00:30, a 60 s period and now 10:02, B is refused and A
            // is granted; a rule that has never run skips this loop.
            if ( st_self_last_working_marker != System.DateTime.MinValue )
                for ( int k1 = 0; k1 < last_worked_times.Keys.Count; k1++ ) {
                    long i_key = last_worked_times.Keys [ k1 ];
                    if (i_key == rule_id)
                        continue;
                    if ( last_worked_times [ i_key ].CompareTo(st_self_last_working_marker) < 0)
                        return false; // раз есть обработчик запущенный позднее - то запускать его еще раз по его идеологии не имеет никакого смысла - нам все равно надо будет мало-мало подождать период
                }

            // регистрация запуска
            last_worked_times [ rule_id ] = System.DateTime.Now;
            // The grant was recorded before logging, so other callers in the same period are
            // refused. With show_events the message goes through REvent at info level, otherwise
            // only through REventTraceDisk.
            if ( show_events )
                new REvent ( ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, "Сканирование папок адапт.СМЭВ - " + task_name, "").log();
            else
                new REventTraceDisk ( "Сканирование папок адапт.СМЭВ - " + task_name );
            return true;
        }

    }
}
