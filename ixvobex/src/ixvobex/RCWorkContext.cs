using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Npgsql;


namespace ixvobex
{
    /*!
     * \brief Контекст текущей работы.
     */
    public class RCWorkContext
    {   /*    Дополнительная инициализация контекста рабочего цикла может быть произведена
     *  в конструкторе класса RCWorkContext */
        public enum EContWhatNext
        {
            STEP_RES_GLOBAL_STOP = 1,     //глобальный стоп без ошибk
            STEP_RES_NEXT_ITERATION = 2,     //следующая итерация рабочего цикла
            STEP_RES_NEXT_STEP = 3      //следующий шаг в рамках текущей итерации
        };

        public enum ELastRuleEndRes
        {
            LAST_RULE_RES_MAX_COUNT = 1,
            LAST_RULE_RES_NO_NEW_OP = 2,
            LAST_RULE_RES_WAS_ERROR = 100,
        };

        //------------------------------------------------------------------ Переменные (протектед)
        protected static DateTime last_activity_time = DateTime.MinValue; //время последнего обращения

        protected PsDb db_conn;           /*!< соедиенние к БД. */

        protected RCfData_Indexes initial_indexes;     /*!< Текущие индексы объектов по которым нужно отслеживать изменения. */
        protected RCfData_Indexes initial_windexes;    /*!< Текущие индексы процедур в БД, по которым нужно отслеживать изменения. */

        protected EnRuleType op_type;     /*!< Тип правила. */

        //---- Рабочие процедуры (актуальное состояние на старте контекста) ----
        protected RCRule[] rules_order; /*!< Массив правил расположенных в порядке поступления. */
        protected bool[] rules_order_backgound; /*!< Массив правил (расположенных в порядке поступления), необходимость исполнения на старте не зависимо от расписания. */
        private RCfData p_fdata;
        protected int rule_count;       /*!< Количество ожидающих исполнения правил правил. */
        protected int all_rule_count;   /*!< Количество ВСЕХ ожидающих исполнения правила. Шире, чем rule_count. Т.к. включает в себя правила, которые не нужно исполнять сейчас (по расписанию например.) */

        protected int current_pos;      /*!< Текущая позиция (выолняемого в данный момент правила) в массиве правил. */
        protected int current_op_pos;   /* Номер последней операции это правила будет одной из нескольких (приводящих к реактивации других) */

        protected int succesfull_op_count;  /* Сколько файлов было успешно обработано по текущему правилу */

        protected RCFileRecovererConfig f_recvr_conf; /*!< Текущая конфигурация восстановителя. */

        /// <summary>
        /// Turns one batch of files handed back for reprocessing into a single temporary rule and
        /// appends it to TrGlobal.temporary_rules. The batch is all-or-nothing: a missing file, a
        /// file without a rule context, or a context that differs from the previous file's aborts
        /// the whole batch, and nothing is added.
        /// </summary>
        private void analyze_repeated_files(RCFileRecovererConfig fc, RCfData f_data, List<RCBackupedFile> backup_files)
        {
            if (fc == null)
                return;

            List<String> files_arr = new List<String>();
            List<String> files_arr_orig = new List<String>();
            List<RCRuleContext> rc_list = new List<RCRuleContext>();

            RCRuleContext c_rc = null;
            //Проверим список обработанных или перемешенных в порченные файлов на предмет того, что они имеются в наличии
            for (int i = 0; i < backup_files.Count; i++)
            {
                RCBackupedFile bf = backup_files[i];
                // The stored backup name is taken as relative to the recoverer's recovery
                // directory, joined with a Windows separator.
                string asser_name = fc.recovery_dir + "\\" + bf.get_backup_fname();

                if (File.Exists(asser_name))
                {
                    RCRuleContext rc = bf.get_rule_context();
                    if (rc == null)
                    {
                        new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, "Хотя бы один или более файл из списка нельзя повтроно обработать", "Хотя бы один или более файл из списка нельзя повтроно обработать,\r\nтак как конфигурация правила не предполагает обработку зарезервированных файлов.\r\n").log();
                        return;//Проверяем только правильные файлы.
                    }

                    // c_rc is null on the first file, so the first context is always accepted and
                    // each later file is compared with the one before it.
                    if ((!rc.is_same_ws(c_rc)) && c_rc != null)
                    {
                        new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, "Можно предоставить к повторной обработке ТОЛЬКО ошибочно обработанные...", "Можно предоставить к повторной обработке ТОЛЬКО ошибочно обработанные\r\nфайлы с одного цикла обработки обного правила и с одной процедуры.").log();
                        return;//Проверяем только правильные файлы.
                    }

                    // Only the first context is kept; since every context had to match its
                    // predecessor, it stands for the whole batch.
                    if ((rc != null) && (rc_list.Count == 0))
                        rc_list.Add(rc);

                    c_rc = rc;

                    files_arr.Add(asser_name);
                    files_arr_orig.Add(bf.get_source_full_path(true));
                }
                else
                {
                    new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, @"Не найден файл " + asser_name, @"").log();
                    return;//Проверяем только правильные файлы.
                }
            }//for (int i = 0; i < backup_files.Count; i++) { 

            if (rc_list.Count > 0)
            {//Добавляем временное правило на повторную обработку файлов.
             //Получим правиьл,о которое создало обработчик

                List<String> how_many_null = new List<String>();
                RCRule wt_level = null;//Получим общего родителя для обработчика и для всех файлов

                // The parent rule is looked up by the id saved in the context. If it no longer
                // exists or cannot produce a temporary rule, the batch is dropped and an error is
                // logged.
                RCRule r_parent = f_data.get_rule_by_id(rc_list[0].rule_id);
                if (r_parent != null)
                    wt_level = r_parent.create_temporary_on_op(rc_list[0]);//Создаме временное правило, исполяемое на текущую дату

                if (wt_level == null)
                    how_many_null.Add(rc_list[0].rule_old_name);

                if (wt_level != null)
                    for (int i = 0; i < files_arr.Count; i++)
                    {//Создаем для временного правила временные правила для файл, которые требуется проанализировать.
                        // files_arr and files_arr_orig were filled in step, so index i pairs a
                        // recovery copy with its original source path.
                        wt_level.add_temp_file(files_arr[i], files_arr_orig[i]);
                    }

                if (wt_level == null)
                {
                    new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM,
                               @"Правило """ + how_many_null[0] + @""" не может быть запущено на повторную обработку.",
                               @"Правило """ + how_many_null[0] + "\" не может быть запущено на повторную обработку.\r\n" +
                               @"Т.К. оно было изменено либо удалено пользователем либо контекст правила не был сохранен.").log();
                    return;
                }

                lock (TrGlobal.temp_rules_locker)
                {
                    TrGlobal.temporary_rules.Add(wt_level);
                }
            }
        }


        /// <summary>
        /// Takes one request file from the to_repeat folder per call. The file is deleted before
        /// its age is checked, so every call uses up one file whether or not it is stale. A request
        /// older than one hour is logged and dropped. Null means the folder is missing, empty, or
        /// the file was unusable.
        /// </summary>
        private List<RCBackupedFile> get_repeat_backup_files()
        {
            String folder = TrGlobal.ProgDataAppDir + @"\to_repeat\";
            if (!Directory.Exists(folder))
                return null;

            String[] fls = null;

            try
            {
                fls = Directory.GetFiles(folder, "*.xml");
                if (fls.Length > 0)
                {
                    DateTime dt;
                    List<RCBackupedFile> fc = RCBackupedFile.load_files_from_xml(fls[0], out dt);
                    // The deletion is what lets the constructor's loop end: each call removes the
                    // file it read, and once the folder is empty the result is null.
                    File.Delete(fls[0]);
                    // The age is measured with the local clock against the time stored in the
                    // file. For example, a request written at 10:00 is used until 10:59:59 and
                    // discarded from 11:00.
                    if (DateTime.Now - dt < new TimeSpan(1, 0, 0))
                        return fc;
                    else
                        throw new Exception("Файлы, представленные на повторную обработку - устарели. Попробуйте заново.");
                }

            }
            catch (Exception e)
            {
                new REvent(e).log();
                try { if ((fls != null) && (fls.Length > 0)) File.Delete(fls[0]); } catch (Exception) { }
                return null;
            }

            return null;
        }

        private Dictionary<long, string> scheds_str = new Dictionary<long, string>();
        private Dictionary<long, string> scheds_str_names = new Dictionary<long, string>();

        protected string curr_sess_id = ""; //Текущая сессия - меняется при каждом успешном запуске процедуры

        protected ELastRuleEndRes last_rule_end_res = ELastRuleEndRes.LAST_RULE_RES_MAX_COUNT;
        protected string last_rule_end_res_msg = "";

        private List<REvent> virtual_events = new List<REvent>();

        protected string last_pr_name = "";//Имя, того, что мы делали последний раз

        //! Конструктор рабочего контекста.
        /*!
         * \param _f_data     Структура, по которой будет сформирован рабочий контекст.
         * \param _db         PostgreSql connection..
         * \param _rule_type  Тип обрабтываемого правила.
         */
        public RCWorkContext(RCfData _f_data, PsDb _db, EnRuleType _rule_type)
        {
            RCWorkCalendar work_cal = TrGlobal.get_work_calendar();
            db_conn = _db;
            f_recvr_conf = (new RCLocalDbConfig(db_conn)).get_current_frecoverer_config();

            //Определяем начальное состояние контекста
            initial_indexes = _f_data.get_indexes(_rule_type);
            initial_windexes = _f_data.get_windexes();

            //Копируем данные о состоянии контекста (для определения необходимости пересоздания контекста)
            op_type = _rule_type;
            current_pos = 0;


            RCRule[] rr = null;
            if (op_type == EnRuleType.RULE_TYPE_IN)
            {
                all_rule_count = _f_data.load_active_in_rules_list(out rr);
            }
            else
            {
                all_rule_count = _f_data.load_active_out_rules_list(out rr);
            }

            //Готовим список рабочих файлов
            List<RCRule> rr_list = new List<RCRule>();
            List<bool> rr_list_backgr = new List<bool>();


            //Добавлем правила на повторную обработку зарезервированных файлов при необходимости
            List<RCBackupedFile> r_r_files;
            // Repeats until get_repeat_backup_files returns null. A stale or unreadable file also
            // yields null, which stops the loop and leaves any remaining files for the next
            // context.
            while ((r_r_files = get_repeat_backup_files()) != null)
            {
                analyze_repeated_files(f_recvr_conf, _f_data, r_r_files);
            }

            //Добавляем, сгенерированные операцией правила 
            lock (TrGlobal.temp_rules_locker)
            {
                // Temporary rules go into the list before the scheduled rules, so they run first
                // within the iteration. Each is copied through new RCRule, so the run does not
                // hold the object kept in the shared list.
                for (int i = 0; i < TrGlobal.temporary_rules.Count; i++)
                {//Временные правила - всегда выполняются - нет никакого резона не выполнять их
                    rr_list.Add(new RCRule(TrGlobal.temporary_rules[i]));
                    rr_list_backgr.Add(false);
                    all_rule_count++;
                }
            }

            scheds_str = new Dictionary<long, string>();
            scheds_str_names = new Dictionary<long, string>();

            // Each active rule is added at most once. It is added as a normal entry when it has no
            // schedule or is inside its schedule window. Otherwise it is added as a background
            // entry (flag true), but only if it needs background mode.
            for (int i = 0; i < rr.Length; i++)
            {
                RCSchedule sc = rr[i].get_schedule();
                bool IS_TO_BACK = false;
                if (sc == null)
                {
                    rr_list.Add(rr[i]);
                    rr_list_backgr.Add(false);
                    IS_TO_BACK = true;
                }
                else
                {
                    String sched_str;
                    bool r_single_call = false;
                    // is_actual only says the rule is inside a window. Whether this window was
                    // already served is decided below from s_rules_sched_stat.
                    if (sc.is_actual(out sched_str, work_cal, out r_single_call)) //Правило попало в окно, выполнять или нет - решается дальше
                    {
                        if (sched_str != "")
                        {//Для некоторых расписаний - sched_str всегда пустая строчка и запрос в базу далеко не всегда производится
                            // A non-empty sched_str names the current window. If a row for this
                            // rule and window already exists, the window was finished earlier and
                            // the rule is skipped, so a window is served once even across
                            // restarts. The row is written only later, by
                            // flush_sched_str_for_rule.
                            if (db_conn.do_scalar_query("SELECT rule_id FROM s_rules_sched_stat WHERE rule_id=" + rr[i].get_id().ToString() + " AND sched_str='" + sched_str.Replace("'", "''") + "'", true, true) == 0)
                            {
                                // Dictionary.Add throws on a duplicate key, so each rule id may
                                // appear only once among the loaded active rules.
                                scheds_str.Add(rr[i].get_id(), sched_str); //Добавляем строку, которую надо будет добавить в базу, если правило отработает нормально
                                scheds_str_names.Add(rr[i].get_id(), rr[i].get_name());
                                rr_list.Add(rr[i]);


                                if (r_single_call)
                                    rr_list.Last<RCRule>().set_single_call();


                                rr_list_backgr.Add(false);
                                IS_TO_BACK = true;
                            }
                        }
                        else
                        {
                            // An empty sched_str means no stored window record, so the rule runs
                            // on every iteration while is_actual holds.
                            rr_list.Add(rr[i]);
                            if (r_single_call)
                                rr_list.Last<RCRule>().set_single_call();

                            rr_list_backgr.Add(false);
                            IS_TO_BACK = true;
                        }
                    }
                }

                if (!IS_TO_BACK && rr[i].need_background_mode())
                {
                    rr_list.Add(rr[i]);
                    rr_list_backgr.Add(true);
                }
            }


            // rules_order and rules_order_backgound are parallel arrays; index i of one matches
            // index i of the other. Both lists grew in step, one entry each per added rule.
            rules_order = new RCRule[rr_list.Count];
            rules_order_backgound = new bool[rr_list_backgr.Count];

            for (int i = 0; i < rr_list.Count; i++)
            {
                rules_order[i] = rr_list[i];
            }

            for (int i = 0; i < rr_list_backgr.Count; i++)
            {
                rules_order_backgound[i] = rr_list_backgr[i];
            }

            // rule_count counts only the entries that will run now. all_rule_count also counts
            // active rules whose window is not open, which is what has_to_do_future reports.
            rule_count = rr_list.Count;
            p_fdata = _f_data;
        }

        /// <summary>
        /// Records that the rule has finished its current schedule window, so later contexts skip
        /// it until the window changes. The entry is removed afterwards, so a second call for the
        /// same rule does nothing. Rules without a window string have no entry and are ignored.
        /// </summary>
        protected void flush_sched_str_for_rule(long r_id)
        {
            if (scheds_str.ContainsKey(r_id))
            {
                String sc = scheds_str[r_id];
                db_conn.do_command_query("INSERT INTO s_rules_sched_stat(rule_id, sched_str)  VALUES (" + r_id.ToString() + ",'" + sc.Replace("'", "''") + "')", true, true);
                String nm = scheds_str_names[r_id];

                String c_sett = scheds_str[r_id];
                scheds_str.Remove(r_id);
                scheds_str_names.Remove(r_id);
                new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, @"Правило '" + nm + @"' отработало назначенное время для расписания: " + c_sett, @"").log();
            }
        }

        public RCfData get_f_data()
        { return p_fdata; }

        //! Функция, определяющая, имеет ли текущий контекст еще какие-либо действия по исполнению выполнения.
        /*!
         * \return   TRUE  Есть действия, которые можно выполнить \n 
         *           FALSE Действий больше не осталось. 
         */
        public bool has_to_do()
        {
            if (current_pos < rule_count)
                return true;

            return false;
        }

        public bool has_to_do_future()
        { //есть ли еще в запасе правила на исполнение
            if (all_rule_count > 0)
                return true;

            return false;
        }

        /// <summary>
        /// Returns false before the first operation, since current_op_pos is -1 after make_step
        /// resets it. At operation 0 a saved context is copied when the rule has one. Otherwise a
        /// new context is built from the rule and the current session id.
        /// </summary>
        public bool is_rule_backapable_from_current(out RCRuleContext _rc)
        {//Правило типа BACKABLE_FROM_CURRENT
            _rc = null;
            if (current_op_pos < 0)
                return false;

            RCRule r = rules_order[current_pos];
            if (r.is_reenterable_from(current_op_pos))
            {/*Создаем обяъект контекста исполнения*/
                if ((current_op_pos == 0) && (r.get_saved_context() != null))
                {
                    _rc = new RCRuleContext(r.get_saved_context());
                }
                else
                {
                    _rc = new RCRuleContext();
                    _rc.rule_id = r.get_id();
                    _rc.rule_hash = r.get_hash();
                    _rc.op_num = current_op_pos;
                    _rc.sess_id = get_sess_id();
                    _rc.rule_old_name = r.get_name();
                }
                return true;
            }

            return false;
        }

        //Функция обновления активности сервиса в отношении получения user_req запросов
        public static void update_activity_time()
        {
            last_activity_time = DateTime.Now; //время последнего обращения
        }

        /// <summary>
        /// Allows polling the user request queue once at least three minutes have passed since
        /// update_activity_time. For example, after activity at 10:00 it returns false until 10:03
        /// and true after that. It also returns true if no activity was ever recorded.
        /// </summary>
        public static bool check_activity_clearance()
        {  //Разрешен механизм опроса очереди запросов пользователя
            if (last_activity_time == DateTime.MinValue)//Никогда не опрашивали
                return true;

            if (last_activity_time.AddMinutes(3) > DateTime.Now)
                return false;

            return true; //давно не обращались, то разрешаем обращаться
        }


        /// <summary>
        /// True as soon as one request of the given type, or of either type, is younger than the
        /// lifetime from RCWorkBalancing. Age is counted against the database's now(), so the
        /// service's own clock plays no part. Nothing is deleted here.
        /// </summary>
        public static bool check_user_req_queue(PsDb db_conn, RCUserReqType ur_type, RCUserReqType ur_type2 = RCUserReqType.RC_USER_REQ_UNDEFINED)
        {
            NpgsqlDataReader reader = null;
            if (ur_type2 == RCUserReqType.RC_USER_REQ_UNDEFINED)
            { //РЕЖИМ С ОДНИМ ОПРЕДЕЛЕННЫМ ТИПОМ
                // The cast to an integer type id goes straight into the SQL text; only enum values
                // are put in, never user strings.
                db_conn.do_exec_query("SELECT req_id, req_id_type, req_id_category, req_time, str_params, req_guid, now()::timestamp without time zone as currdt " +
                " FROM s_user_reqs WHERE req_id_type =" + ((int)(ur_type)).ToString() + " ORDER BY req_id DESC", out reader, true, true);
            }
            else
            { //РЕЖИМ С ДВУМЯ ОПРЕДЕЛЕННЫМИ ТИПАМИ
                db_conn.do_exec_query("SELECT req_id, req_id_type, req_id_category, req_time, str_params, req_guid, now()::timestamp without time zone as currdt " +
                " FROM s_user_reqs WHERE req_id_type =" + ((int)(ur_type)).ToString() + " OR req_id_type = " + ((int)(ur_type2)).ToString()
                + " ORDER BY req_id DESC", out reader, true, true);
            }

            Boolean retv = false;
            while (reader.Read())
            {
                // The casts require req_id to be read as a 32-bit integer and req_id_type as a
                // 16-bit integer; other column types would throw InvalidCastException.
                Int32 user_req_id = (Int32)reader["req_id"];
                DateTime req_time = (DateTime)reader["req_time"];
                DateTime currdt = (DateTime)reader["currdt"];
                Int16 req_id_type = (Int16)reader["req_id_type"];

                if ((currdt - req_time).TotalMinutes < RCWorkBalancing.get_req_life_min())
                {
                    retv = true;
                    break;
                }
            }
            reader.Close();
            return retv;
        }

        /// <summary>
        /// Only the newest request (highest req_id) can be returned, and it is always deleted,
        /// whether it is stale or taken. Older rows are deleted only when stale; fresh older ones
        /// stay for later calls. Returns null when the table has no row of this type or the newest
        /// one has expired.
        /// </summary>
        public static RCUserReq get_last_user_req_db_conn(PsDb _db_conn, RCUserReqType ur_type)
        {

            RCUserReq user_req = null;
            List<long> to_del_list = new List<long>();

            NpgsqlDataReader reader = null;
            _db_conn.do_exec_query("SELECT req_id, req_id_type, req_id_category, req_time, str_params, req_guid, now()::timestamp without time zone as currdt " +
                " FROM s_user_reqs WHERE req_id_type =" + ((int)(ur_type)).ToString() + " ORDER BY req_id DESC", out reader, true, true);

            String wtsy = "Сканируем запрос вида - " + ur_type.ToString();
            new REventTraceDisk(wtsy, true);

            bool not_any = false;
            bool is_first = true;
            while (reader.Read())
            {
                not_any = true;
                // The request object is built from the first row only, since rows come in
                // descending req_id order.
                if (is_first)
                {
                    user_req = new RCUserReq(reader);
                }
                Int32 user_req_id = (Int32)reader["req_id"];
                DateTime req_time = (DateTime)reader["req_time"];
                DateTime currdt = (DateTime)reader["currdt"];
                Int16 req_id_type = (Int16)reader["req_id_type"];


                TimeSpan ff = currdt - req_time;
                String rr = "";

                rr = "ОБНАРУЖЕН ЗАПРОС ПОЛЬЗОВАТЕЛЯ ТИПА " + RCUserReqParamsBase.int_to_user_req_name(req_id_type) + ", время создания " + req_time.ToString() + ", total_minutes = " + ff.ToString();

                // Age is measured against the database's now(). An age exactly equal to the
                // lifetime is neither stale here nor counted as fresh by check_user_req_queue.
                if (ff.TotalMinutes > RCWorkBalancing.get_req_life_min())
                {
                    to_del_list.Add(user_req_id);
                    if (is_first)
                        user_req = null;
                    rr += ", запрос устарел! (будет удален)";
                }
                else
                {
                    if (is_first)
                    {
                        to_del_list.Add(user_req_id);
                        rr += ", запрос передан на выполнение!";
                    }
                }

                is_first = false;
                new REventTraceDisk(rr);
            }
            reader.Close();
            if (!not_any)
            {
                new REventTraceDisk(wtsy + " - ничего не найдено", true);
            }


            // The deletes run only after the reader is closed, because the connection cannot run a
            // command while a data reader is still open on it.
            for (int i = 0; i < to_del_list.Count; i++)
            {
                _db_conn.do_command_query("DELETE FROM s_user_reqs WHERE req_id = " + to_del_list[i].ToString(), true, true);
            }
            return user_req;
        }


        public RCUserReq get_last_user_req(RCUserReqType ur_type)
        {
            return get_last_user_req_db_conn(db_conn, ur_type);
        }

        //! Отрабаывание одного шага цикла (исполнение одного правила из списка).
        public void make_step()
        {
            if (current_pos < rule_count)
            {
                on_new_rule_step();
                // The id is taken before run, because run may change rule state and current_pos is
                // advanced right after.
                long curr_rule_id = rules_order[current_pos].get_id();//Время вызова должно определяться после выполнения
                current_op_pos = -1;

                // A temporary rule is removed from the shared list before it runs, so it will not
                // be picked up again even if the run fails or throws.
                if (rules_order[current_pos].get_is_temporary())
                {
                    TrGlobal.del_temp_rule_by_id(rules_order[current_pos].get_id());//после этого правило уаляется из списка временных
                }

                bool res = false;
                // In this flag, res false means the rule finished without error; only then is the
                // schedule window recorded.
                rules_order[current_pos].run(this, out res, rules_order_backgound[current_pos]);
                current_pos++;

                // The window is recorded when the rule did not end with WAS_ERROR, or when it uses
                // file backup, in which case failed files are kept for reprocessing and the window
                // counts as served.
                if ((!(last_rule_end_res == ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR)) || rules_order[current_pos - 1].get_use_file_backup())
                {
                    if (!res) //закончилось без ошибок проверку можно не проводить
                    {   //записываем информацию о том, что правило отработало успешно.
                        flush_sched_str_for_rule(curr_rule_id);
                    }
                }
            }
        }

        /// <summary>
        /// Resets the per-rule state before each rule runs. Each run gets a fresh session id, which
        /// repeat contexts built in is_rule_backapable_from_current carry.
        /// </summary>
        public void on_new_rule_step()
        {
            set_last_rule_end_res(ELastRuleEndRes.LAST_RULE_RES_MAX_COUNT, "");
            succesfull_op_count = 0;
            virtual_events.Clear();
            curr_sess_id = Guid.NewGuid().ToString();
        }

        public void inc_succ_op_count()
        {
            succesfull_op_count++;
        }

        public int get_succ_op_count()
        {
            return succesfull_op_count;
        }

        public void set_last_rule_end_res(ELastRuleEndRes new_res, string res_msg = "")
        { /*Устанавливает результат последнего правила*/
            last_rule_end_res = new_res;
            last_rule_end_res_msg = res_msg;
        }

        public ELastRuleEndRes get_last_rule_end_res()
        {
            return last_rule_end_res;
        }

        public string get_last_rule_end_msg()
        {
            return last_rule_end_res_msg;
        }

        public int get_curr_rule_tag_id()
        { //DEPR
            return -1; // на текущее правило
        }

        public void get_curr_rule_tags_ids(out List<int> rule_tags)
        {
            rule_tags = new List<int>();
            if ((current_pos < rule_count) && (current_pos >= 0))
                rules_order[current_pos].load_tags_to_list(rule_tags);
        }

        public RCFileRecovererConfig get_f_recvr_cfg()
        { //Чтение конфигурации восстановителя файлов
            return f_recvr_conf;
        }

        public int get_curr_rule_id()
        {
            if ((current_pos < rule_count) && (current_pos >= 0))
                return (int)(rules_order[current_pos].get_id());
            else
                return -1;
        }

        public long get_curr_rule_id_long()
        {
            if ((current_pos < rule_count) && (current_pos >= 0))
                return rules_order[current_pos].get_id();
            else
                return -1;
        }

        public string get_curr_rule_guid_st()
        {
            if ((current_pos < rule_count) && (current_pos >= 0))
                return rules_order[current_pos].get_guid();
            else
                return "";
        }

        public string get_curr_rule_name()
        {
            if ((current_pos < rule_count) && (current_pos >= 0))
                return rules_order[current_pos].get_name();
            else
                return "";
        }

        public string get_curr_rule_proc_name()
        {
            return last_pr_name;
        }

        public void set_curr_rule_proc_name(String _pr_name)
        {//Сферическая функция монитора хз, что мы там обрабатывали последний раз, имени файла в общем случае недостаточно
         /*Короче - при резервации имя пишем в лог файла, для контакса лог вызова контакса, для пейджинга
         * логи операций Phone Call/ Send SMS, для остального имя входной процедуры*/

            last_pr_name = _pr_name;
        }

        //! Возвращает признак того, что текущее правило использует механизм архивирования.
        public bool get_rule_use_file_backup()
        {
            if ((current_pos < rule_count) && (current_pos >= 0))
                return rules_order[current_pos].get_use_file_backup();
            else
                return false;
        }

        public bool get_rule_is_temporary()
        { //Временное правило - при навершении удаляется ссылка на него!
            if ((current_pos < rule_count) && (current_pos >= 0))
                return rules_order[current_pos].get_is_temporary();
            else
                return false;
        }

        public bool get_rule_is_single_call()
        { //Устаревшее правило SINGLE_CALL
            if ((current_pos < rule_count) && (current_pos >= 0))
                return rules_order[current_pos].get_is_single_call();
            else
                return false;
        }


        /*!
         * \param indexes   Загруженные актуальные индексы объектов БД. 
         * \param w_indexes Загруженные актуальные индексы объектов БД. 
         * \return STEP_RES_GLOBAL_STOP  Требуется явная остановка выполнения к анализу и обработке файлов. \n
         *         STEP_RES_NEXT_ITERATION Сменились настройки - следует запросить новые и комит не нужен. \n
         *         STEP_RES_NEXT_STEP      Нужна новая итерация (начать связноготока выполнения с индексом 1.
         */
        public EContWhatNext what_next(RCfData_Indexes indexes, RCfData_Indexes w_indexes)
        {
            // A missing starting snapshot stops the whole service instead of letting it run
            // without change tracking.
            if (initial_indexes == null)
            {
                new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, " EContWhatNext:what_next initial_indexes = null", "").log();
                return EContWhatNext.STEP_RES_GLOBAL_STOP;
            }


            if (initial_windexes == null)
            {
                new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, " EContWhatNext:what_next initial_windexes = null", "").log();
                return EContWhatNext.STEP_RES_GLOBAL_STOP;
            }


            // When object or procedure indexes differ from the snapshot taken at construction, the
            // result is NEXT_ITERATION, so the context is rebuilt with the new settings.
            if ((!initial_indexes.is_equal(indexes)) || (!initial_windexes.is_equal(w_indexes)))
                return EContWhatNext.STEP_RES_NEXT_ITERATION;

            if (current_pos < rule_count)
                return EContWhatNext.STEP_RES_NEXT_STEP;

            // Reached only when the indexes are unchanged and every rule in rules_order has run.
            return EContWhatNext.STEP_RES_NEXT_ITERATION;
        }
        public PsDb get_db_con()
        {
            return db_conn;
        }


        public string get_sess_id()
        {
            return curr_sess_id;
        }

        public void flush_virtual_events()
        {
            for (int i = 0; i < virtual_events.Count; i++)
                virtual_events[i].log();
            virtual_events.Clear();
        }

        /// <summary>
        /// The argument must be an REvent, or the cast throws InvalidCastException. Queued events
        /// are written only by flush_virtual_events, and on_new_rule_step discards any that were
        /// not flushed.
        /// </summary>
        public void add_virtual_event(Object e1)
        {
            virtual_events.Add((REvent)e1);
        }

        public void inc_op_pos()
        {
            current_op_pos++;
        }

    }

    //! xml-запрос к дополнительным данным.
    public class RCXmlOutDbReq
    {
        public EDocType doc_type;

        public DateTime get_dt_key_date()
        {
            return base_utils.otch_str_date_to_date(key_date);
        }

        public string get_doc_req()
        {
            return key_okud + " " + st_period;
        }


        public void set_tk_part_index(int _ni)
        {
            _tk_doc_index = _ni;
        }

        public int get_tk_part_index()
        {
            return _tk_doc_index;
        }


        public string key_okud = ""; //!< ОКУД.
        public string key_date = ""; //!< Дата отчета.
        public DateTime dt_doc_date = DateTime.MinValue; //!< Дата документа.
        public string body_long = "";       //!< тело документа
        public string short_f_name = "";
        public string long_f_name = "";
        public string file_guid = "";
        public string file_guid2 = "";
        public string db_key_str = "";
        protected int _tk_doc_index = -1;

        public string st_period = "";

        public RCXmlOutDbReq()
        {

        }

    }//public class RCXmlOutDbReq



}
