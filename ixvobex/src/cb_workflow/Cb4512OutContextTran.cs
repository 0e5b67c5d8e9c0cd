/*
 * Builds outgoing 4512-U transport archives from document files in the to-send state, either fresh
 * for a load date or by rebuilding one existing transfer. The constructor reads the request and
 * configuration and creates the working folders. prepare selects and locks the file rows and fills
 * one list per document type, or a single rebuild list. arch_tran_tmp consumes those lists: each
 * call packs the next slice into one ARJ archive, optionally compresses, encrypts and signs it,
 * and records it in the database, while is_ended reports when every list is drained. Per-type
 * counters, timestamped messages and the error flag are shared state that post_operation and
 * send_autogen_notifyes report from, and clear_block_flags undoes the row locks that prepare sets.
 */
using epvv_workflow;
using lkcb_workflow;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using ixvobex;
using ICSharpCode.SharpZipLib.Zip;

namespace cb_workflow
{
    /// <summary>
    /// Holds one archive-building run: the request parameters, the selected file lists and their
    /// read positions, and the statistics and messages collected while archives are produced.
    /// </summary>
    class Cb4512OutContextTran
    {
        /// <summary>
        /// SVK/EPVV configuration; arch_tran_tmp asks it whether the "tz" chapter is enabled, which
        /// decides whether a signed archive in SVK mode is wrapped in a zip.
        /// </summary>
        RCSvkRFoivConfig svk_epvv_conf;
        /// <summary>
        /// Set to the current time at the start of each arch_tran_tmp call, so it shows when
        /// archive work last began.
        /// </summary>
        public DateTime _rt_last_operation_time = DateTime.Now;
        /// <summary>
        /// 4512-U configuration loaded in the constructor; it supplies the preview folder, the
        /// per-type pre-archive folders and the flags for mapped archives and uncrypted copies.
        /// </summary>
        RCFns4512Config f_conf;
        /// <summary>
        /// Request identifier attached to every REventReq written by this run and returned by
        /// get_rguid.
        /// </summary>
        protected string      rguid = "";
        PsDb          db_conn;
        /// <summary>
        /// base_tran_dir is &lt;prog_dir&gt;\4512U\out_tran; dir_doc_tran_outgoing is a new
        /// subfolder of it for this run, where archives are written; dir_tran_preview stays empty
        /// unless a preview folder is configured.
        /// </summary>
        string      base_tran_dir ="", dir_doc_tran_outgoing="", dir_tran_preview="";
        /// <summary>
        /// Load date whose files are selected. It starts as the requested date, and in rebuild mode
        /// prepare replaces it with the creation date of the rebuilt transfer's rows. If it is
        /// still MinValue after that lookup, the rows were not found.
        /// </summary>
        DateTime gen_date = DateTime.MinValue;

        /// <summary>
        /// gen_types_order holds the requested types in the fixed order PSEI, PSKR, DCEI, DCKR.
        /// real_gen_types collects only the types whose rows prepare has already locked, so
        /// clear_block_flags unlocks exactly those.
        /// </summary>
        List<int> gen_types_order = new List<int>(), real_gen_types = new List<int>();

        /// <summary>
        /// Codes placed in archive names after the type prefix and also passed to the tz archive
        /// name and the sending call.
        /// </summary>
        string bk_code = "", f_code = "";
        Doc4512DbFactory db_factory;
        /// <summary>
        /// Inclusive file_id range fixed by the request. Only rows inside it are locked and packed,
        /// and a matching row above max_f_id found by prepare aborts the run.
        /// </summary>
        long max_f_id, min_f_id;
        /// <summary>
        /// Delivery mode. It filters the selected rows, picks the test or normal encryption
        /// contact, and decides between zip wrapping plus sending and the plain ARJ path for SVK.
        /// Rebuild mode overwrites it from the stored rows.
        /// </summary>
        uint epvv_send_mode;
        /// <summary>
        /// Number of archives built per transport type. Together with stat_file_counts (files
        /// packed per type) it feeds the summary lines of post_operation.
        /// </summary>
        SortedList<ETran4512Type, int> stat_arch_counts = new SortedList<ETran4512Type, int>();
        SortedList<ETran4512Type, int> stat_file_counts = new SortedList<ETran4512Type, int>();
        /// <summary>
        /// Files to pack for each type. prepare fills them, and arch_tran_tmp consumes them from
        /// the front through the matching index fields.
        /// </summary>
        RFile4512Info[] v_esvt_files = new RFile4512Info[0], v_eskr_files = new RFile4512Info[0],  v_ekvt_files = new RFile4512Info[0],  v_ekkr_files = new RFile4512Info[0];
        /// <summary>
        /// Files of the transfer being rebuilt. arch_tran_tmp packs all of them into one archive
        /// and then empties the array, which is how is_ended sees the rebuild as finished.
        /// </summary>
        RFile4512Info[] v_reform_files = new RFile4512Info[0];
        /// <summary>
        /// Autogen report recipients chosen by set_notify_list and notified by
        /// send_autogen_notifyes.
        /// </summary>
        List<RCNotifyFns4512> notifyes_autogen = new List<RCNotifyFns4512>();

        /// <summary>
        /// Read positions into the four type arrays. Each grows by the number of files in the
        /// archive a call builds, and a type is finished once its index reaches its array length.
        /// </summary>
        int v_esvt_f_index, v_eskr_f_index, v_ekvt_f_index, v_ekkr_f_index;

        /// <summary>
        /// Zero for a normal run. Otherwise it is the id of the transfer to rebuild, which switches
        /// prepare, arch_tran_tmp, clear_block_flags and post_operation to their rebuild branches.
        /// </summary>
        long tran_reform_id;
        /// <summary>
        /// Transport type of the rebuilt transfer, read from s_4512_tr_files in prepare; the
        /// default only stands until that read succeeds.
        /// </summary>
        ETran4512Type reform_out_mode = ETran4512Type.TRAN_TYPE_4512_DCKR;
        /// <summary>
        /// Transport folder used only in rebuild mode, where the new archive replaces the old file
        /// of the same name.
        /// </summary>
        string out_tran_dir = "";



        /// <summary>
        /// Copies the request into fields and loads configuration. f_conf is loaded before
        /// init_dirs because init_dirs reads the preview folder setting from it. The type list is
        /// filled by testing each known type in turn, so request order and duplicates don't matter:
        /// a request of DCKR and PSEI gives [PSEI, DCKR], and other values are dropped.
        /// </summary>
        public Cb4512OutContextTran(PsDb db_c,    string prog_dir, RCUserReq4512MakeArch _user_req_param, string _rguid, string _bk_code, string _f_code, string _out_tran_dir)
        {
            out_tran_dir = _out_tran_dir;
            tran_reform_id = _user_req_param.reform_tran_id;
            if (_user_req_param.gen_type.Contains((int)ETran4512Type.TRAN_TYPE_4512_PSEI)) gen_types_order.Add((int)ETran4512Type.TRAN_TYPE_4512_PSEI);
            if (_user_req_param.gen_type.Contains((int)ETran4512Type.TRAN_TYPE_4512_PSKR)) gen_types_order.Add((int)ETran4512Type.TRAN_TYPE_4512_PSKR);
            if (_user_req_param.gen_type.Contains((int)ETran4512Type.TRAN_TYPE_4512_DCEI)) gen_types_order.Add((int)ETran4512Type.TRAN_TYPE_4512_DCEI);
            if (_user_req_param.gen_type.Contains((int)ETran4512Type.TRAN_TYPE_4512_DCKR)) gen_types_order.Add((int)ETran4512Type.TRAN_TYPE_4512_DCKR);

            gen_date = _user_req_param.gen_dt;
            rguid = _rguid;
            db_conn = db_c;
            f_conf = new RCLocalDbConfig(db_c).get_current_fns4512_config();
            svk_epvv_conf = new RCLocalDbConfig(db_c).get_current_svk_foiv_config();
            init_dirs(prog_dir);
            // The factory is bound to the requested date here; prepare rebinds it with
            // set_new_actual_dt when rebuild mode finds the stored date.
            db_factory = new Doc4512DbFactory(db_conn, EDocIOType.DOC_OUT, gen_date);
            bk_code = _bk_code;
            f_code = _f_code;
            max_f_id = _user_req_param.max_file_id;
            min_f_id = _user_req_param.min_file_id;
            autogen_mode = _user_req_param.autogen_mode;
            epvv_send_mode = _user_req_param.epvv_mode;
        }

        /// <summary>
        /// Removes old subfolders of the transfer folder, passing the age argument 7. It runs once
        /// with an empty filter and once with "_db_tmp_", the prefix arch_tran_tmp gives its
        /// temporary folders. A reported cleanup error is only logged as a warning and does not
        /// stop the run.
        /// </summary>
        protected static void check_and_clear_old_cache_dirs(string base_dir)
        {
            string err_msg = "";
            file_utils.clear_subfolder_older(base_dir + @"\", 7, "", out err_msg);
            {
                if (err_msg != "")
                {
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки временной папки по 4512-У", err_msg);
                }
            }

            file_utils.clear_subfolder_older(base_dir + @"\", 7, "_db_tmp_", out err_msg);
            {
                if (err_msg != "")
                {
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки временной папки по 4512-У", err_msg);
                }
            }
        }

        /// <summary>
        /// Creates &lt;prog_dir&gt;\4512U and its out_tran subfolder, throwing if either still
        /// doesn't exist afterwards. It then builds a per-run folder name from the current time in
        /// the pattern yyyy_MM_dd_HH_mm_ss_ followed by a value from create_file_guid. Old cache
        /// folders are cleaned last, after the new folder exists.
        /// </summary>
        protected void init_dirs(string prog_dir)
        {
            string sguid = base_utils.create_file_guid();
            string prog_work_dir = prog_dir + @"\4512U";
            base_tran_dir        = prog_dir + @"\4512U\out_tran";

            if (!Directory.Exists(prog_work_dir)) Directory.CreateDirectory(prog_work_dir);
            if (!Directory.Exists(prog_work_dir)) throw new SystemException("Не удалось инициализировать временную папку \"" + prog_work_dir + "\"");

            if (!Directory.Exists(base_tran_dir)) Directory.CreateDirectory(base_tran_dir);
            if (!Directory.Exists(base_tran_dir)) throw new SystemException("Не удалось инициализировать временную папку \"" + base_tran_dir + "\"");

            DateTime now_date = DateTime.Now;

            dir_doc_tran_outgoing = base_tran_dir + @"\" + now_date.ToString(@"yyyy_MM_dd_HH_mm_ss_") + sguid;

            // The preview path is a configured template. It is expanded, reduced to its directory
            // part, stripped of a trailing backslash so later code can append "\name", and created
            // when missing. Any failure is logged and turned into one SystemException naming the
            // configured value.
            if (f_conf.get_dir_outgoing_tran_preview() != "")
            {
                try
                {
                    dir_tran_preview = file_utils.get_directory_name(RCStrProcessor.fill_res_value_mini_n_x(f_conf.get_dir_outgoing_tran_preview(), null));
                    if (dir_tran_preview.Length > 0)
                    {
                        if (dir_tran_preview[dir_tran_preview.Length - 1] == '\\') dir_tran_preview = dir_tran_preview.Substring(0, dir_tran_preview.Length - 1);
                    }
                    if (!Directory.Exists(dir_tran_preview)) Directory.CreateDirectory(dir_tran_preview);
                }
                catch (Exception e)
                {
                    new REvent(e).log();
                    throw new SystemException("Ошибка инициализации папки '" + f_conf.get_dir_outgoing_tran_preview() + "'\r\nВозможно к ней нет доступа или неправильно указан путь...");
                }
            }

            Directory.CreateDirectory(dir_doc_tran_outgoing);
            check_and_clear_old_cache_dirs(base_tran_dir);
        }

        /// <summary>
        /// Writes the closing summary to the log and the message list. A normal run emits one line
        /// per transport type from the statistics (e.g. DCKR, 2 archives, 15 files), a total only
        /// when more than one type was built, the preview folder if any, and the success line. A
        /// rebuild only gets the success line.
        /// </summary>
        public void post_operation()
        {
            if (tran_reform_id == 0)
            {
                string dbg_res_str = "";
                int r_count = 0;
                // SortedList keeps the keys ordered by enum value, so the lines come out in that
                // order. stat_file_counts has the same keys because arch_tran_tmp updates both
                // together.
                for (int i = 0; i < stat_arch_counts.Keys.Count; i++)
                {
                    dbg_res_str = "Сформировано архивов " + Doc4512DbFactory.ETran4512TypeToShortStr(stat_arch_counts.Keys[i]) + " - " + stat_arch_counts[stat_arch_counts.Keys[i]] + " c общим количеством файлов - " + stat_file_counts[stat_arch_counts.Keys[i]];
                    new REventReq(ELogLevel.UA_LOG_INFO, dbg_res_str, rguid, false).log();
                    add_info_msg(dbg_res_str);
                    r_count += stat_arch_counts[stat_arch_counts.Keys[i]];
                }
                if (r_count > 0)
                {
                    dbg_res_str = "Всего сформировано архивов - " + r_count;
                    if (stat_arch_counts.Keys.Count > 1)
                    {
                        new REventReq(ELogLevel.UA_LOG_INFO, dbg_res_str, rguid, true).log();
                        add_info_msg(dbg_res_str);
                    }
                }

                if (dir_tran_preview != "")
                {
                    new REventReq(ELogLevel.UA_LOG_INFO, "Файлы сохранены в папку предпросмотра:\r\n" + dir_tran_preview, rguid, false).log();
                    add_info_msg("Файлы сохранены в папку предпросмотра:\r\n" + dir_tran_preview);
                }

                new REventReq(ELogLevel.UA_LOG_INFO, "Процесс завершен успешно...", rguid, true).log();
                add_info_msg("Процесс завершен успешно...");
            }
            else
            {
                new REventReq(ELogLevel.UA_LOG_INFO, "Процесс завершен успешно...", rguid, true).log();
                add_info_msg("Процесс завершен успешно...");
            }
        }

        /// <summary>
        /// Does nothing outside autogen mode. When an error message was recorded, it pushes
        /// RCRuleOperation4512OutDb.last_db_load_time 30 minutes ahead and adds a sentence saying
        /// the next automatic attempt is at least 30 minutes away. If SMTP notifications are on, it
        /// then hands the collected messages, the error flag and that sentence to each autogen
        /// recipient.
        /// </summary>
        public void send_autogen_notifyes()
        {
            if (!autogen_mode) return;

            string plan_string = "";
            if (error_flag)
            {
                RCRuleOperation4512OutDb.last_db_load_time = DateTime.Now.AddMinutes(30);
                plan_string = "Следующая попытка автоматического формирования исходящих архивов произойдет не ранее чем через 30 минут.";
            }

            RCSmtpNoterConfig cfg = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();
            if (cfg.noter_on)
            {
                for (int i = 0; i < notifyes_autogen.Count; i++)
                {
                    notifyes_autogen[i].try_send_notify_autogen_arch(cfg, info_messages, error_flag, plan_string);
                }
            }
        }
        /// <summary>
        /// Undoes the row locks from prepare by ANDing doc_proc_status with del_flag_mask, which
        /// clears every bit absent from the mask. In rebuild mode every row of that transfer is
        /// unlocked. Otherwise the filter repeats prepare's selection for each type in
        /// real_gen_types, so types never locked are left alone. Rows already packed have left the
        /// to-send state in arch_tran_tmp, so only rows still waiting are touched.
        /// </summary>
        public void clear_block_flags()
        {
            uint del_flag_mask = 0x0ffffff7;
            if (tran_reform_id != 0)
            {
                db_conn.do_command_query(@"UPDATE s_4512_files SET doc_proc_status = doc_proc_status & " + del_flag_mask + " WHERE _4512_tr_file_id= " + tran_reform_id, true, true);
            }
            else
            {
                for (int i = 0; i < real_gen_types.Count; i++)
                {
                    db_conn.do_command_query(@"UPDATE s_4512_files SET doc_proc_status = doc_proc_status & "
                                                        + del_flag_mask + " WHERE date(dt_create) = " + sql_utils.DateTime_ToSqlDateStr(gen_date, true)
                                                      + " AND doc_internal_state=" + (uint)CE4512DocState.DOC_PROC_STATE_TO_SEND
                                                      + " AND io_type = " + (int)EDocIOType.DOC_OUT
                                                      + " AND doc_type =" + real_gen_types[i]
                                                      + " AND  (doc_proc_status & 3) = 0 AND file_id >= " + min_f_id + " AND file_id <= " + max_f_id +" AND epvv_send_mode = " + epvv_send_mode, true, true);
                }
            }
        }

        /// <summary>
        /// Selects the files to pack, locks their rows and fills the arrays arch_tran_tmp reads.
        /// Errors are collected in err_flag and err_msg instead of being thrown on the spot, so the
        /// locks taken so far can be released by clear_block_flags before the single
        /// SystemException at the end. On success it logs and records a summary of what will be
        /// packed.
        /// </summary>
        public void prepare()
        {
            // With archive mapping on, each outgoing file must be assigned to a named archive
            // through this factory; null means mapping is off.
            CbArchEsMapFactory cb_map_fac = null;
            if (f_conf.load_out_es_inside_archs)
            {
                cb_map_fac = new CbArchEsMapFactory(db_conn);
            }

            NpgsqlDataReader dr;
            bool err_flag = false;
            string err_msg = "";
            
            string arch_name = "";
            string dt_string;
            if (tran_reform_id != 0) // режим переформирования передачи
            {
                // Reads the load date, stored archive name and send mode from the rows of the
                // transfer being rebuilt. Only the first row is used, and with no rows gen_date
                // stays MinValue, which is caught below.
                db_conn.do_exec_query(" SELECT date(dt_create) as d1, tr_short_name,epvv_send_mode FROM s_4512_files WHERE _4512_tr_file_id= " + tran_reform_id, out dr, true, true);
                if (dr.Read())
                {
                    gen_date = (DateTime)dr["d1"];
                    gen_date = gen_date.Date;
                    if(dr["tr_short_name"] != DBNull.Value) arch_name = dr["tr_short_name"] as string;
                    if(dr["epvv_send_mode"] != DBNull.Value) epvv_send_mode = (uint)(int)dr["epvv_send_mode"];
                }
                dr.Close();

                // The transfer record gives the type the rebuilt archive keeps; a missing record
                // is treated as deleted source files.
                db_conn.do_exec_query("SELECT tran_type FROM s_4512_tr_files WHERE tr_file_id = " + tran_reform_id, out dr, true, true);
                if (dr.Read())
                {
                    reform_out_mode = (ETran4512Type)(Int16)dr["tran_type"];
                }
                else
                {
                    err_flag = true; err_msg = "Файлы исходного архива были удалены из БД!";
                }
                dr.Close();

                if (gen_date == DateTime.MinValue)
                {
                    err_flag = true; err_msg = "Файлы исходного архива были удалены из БД!";
                }
                else
                {
                    db_factory.set_new_actual_dt(gen_date);
                }

                HashSet<string> file_name_set = new HashSet<string>();

                // Every row of the transfer is locked before reading, whatever its current status.
                db_conn.do_command_query(@"UPDATE s_4512_files SET doc_proc_status = doc_proc_status | " + CE4512DocProcStatus.DOC4512_IS_FILE_LOCKED + @" WHERE _4512_tr_file_id = " + tran_reform_id, true, true);
                List<RFile4512Info> tmp_files = new List<RFile4512Info>();
                // Rows are read in file_id order. Names are compared uppercased, so A.xml and
                // a.XML count as duplicates, since all files are later copied by short name into
                // one folder. Reading stops at the first problem. A row whose file is absent from
                // the cache folder is still added to the list before the error is set.
                db_conn.do_exec_query("SELECT file_id, f_short_name, f_path_cache, f_size FROM s_4512_files WHERE _4512_tr_file_id = " + tran_reform_id + "  ORDER BY file_id ", out dr, true, true);
                while (dr.Read() && !err_flag)
                {
                    string fd_str = dr["f_short_name"] as string;
                    fd_str = fd_str.ToUpper();
                    if (file_name_set.Contains(fd_str))
                    {
                        err_flag = true;
                        err_msg = "Обнаружено дублирование по имени файла - " + fd_str + ", не возможно продолжить процесс формирования архивов!";
                    }
                    else
                    {
                        file_name_set.Add(fd_str);
                    }

                    string cur_file_path = (dr["f_path_cache"] as string) + @"\" + (dr["f_short_name"] as string);
                    long cur_file_size = (int)dr["f_size"];
                    long cur_file_id = (int)dr["file_id"];
                    RFile4512Info cur_file_info = new RFile4512Info(cur_file_path, cur_file_size);
                    cur_file_info._f_id = cur_file_id;

                    tmp_files.Add(cur_file_info);
                    if (!File.Exists(cur_file_path))
                    {
                        err_msg = "Файл " + cur_file_info.f_name_short + " не найден в папке кеша...";
                        err_flag = true;
                    }
                }
                dr.Close();
                if (tmp_files.Count > 0)
                {
                    v_reform_files = tmp_files.ToArray();
                }
            }
            else
            {
                // Each requested type is processed in the fixed order, and the loop stops at the
                // first error.
                for (int i = 0; i < gen_types_order.Count && !err_flag; i++)
                {
                    List<string> related_arch_names = new List<string>();
                    // Guards against rows added after the request by comparing the current largest
                    // matching file_id with the request's max_f_id. For example, if the request
                    // had max 500 and a new row 501 now matches, the run is refused instead of
                    // packing a set that differs from the request. The lock status is not part of
                    // this filter.
                    long max_q = db_conn.do_scalar_query("SELECT max(file_id)::bigint as c1 FROM s_4512_files WHERE  date(dt_create) = " + sql_utils.DateTime_ToSqlDateStr(gen_date, true) + " AND doc_internal_state=" + (uint)CE4512DocState.DOC_PROC_STATE_TO_SEND + " AND io_type = " + (int)EDocIOType.DOC_OUT + " AND doc_type =" + gen_types_order[i] + " AND epvv_send_mode = " + epvv_send_mode, true, true);
                    if (max_q > max_f_id)
                    {
                        err_flag = true;
                        err_msg = "За время запроса на формирования архивов в БД были добавлены новые файлы! Повторите запрос позже.";
                        break;
                    }

                    HashSet<string> file_name_set = new HashSet<string>();

                    // Locks the matching rows by OR-ing the lock bit into doc_proc_status. The
                    // same filter, including the two low status bits being clear, is used by the
                    // SELECT below and by clear_block_flags, so a change to one must go to all
                    // three.
                    db_conn.do_command_query(@"UPDATE s_4512_files SET doc_proc_status = doc_proc_status | " + CE4512DocProcStatus.DOC4512_IS_FILE_LOCKED +
                        @" WHERE date(dt_create) = " + sql_utils.DateTime_ToSqlDateStr(gen_date, true) + " AND doc_internal_state=" + (uint)CE4512DocState.DOC_PROC_STATE_TO_SEND
                        + " AND io_type = " + (int)EDocIOType.DOC_OUT + " AND doc_type =" + gen_types_order[i] + " AND  (doc_proc_status & 3) = 0" +
                        " AND file_id >= " + min_f_id + " AND file_id <= " + max_f_id+" AND epvv_send_mode = " + epvv_send_mode, true, true);
                    // Recorded right after locking, so an error later in this type or another one
                    // still unlocks these rows.
                    real_gen_types.Add(gen_types_order[i]);
                    List<RFile4512Info> tmp_files = new List<RFile4512Info>();
                    db_conn.do_exec_query("SELECT file_id, f_short_name, f_path_cache, f_size FROM s_4512_files WHERE date(dt_create) = "
                        + sql_utils.DateTime_ToSqlDateStr(gen_date, true) + " AND doc_internal_state=" +
                        (uint)CE4512DocState.DOC_PROC_STATE_TO_SEND
                        + " AND io_type = " + (int)EDocIOType.DOC_OUT + " AND doc_type =" + gen_types_order[i]
                        + " AND  (doc_proc_status & 3) = 0" +
                        "  AND file_id >= " + min_f_id + " AND file_id <= " + max_f_id
                        + " AND epvv_send_mode = " + epvv_send_mode
                        + "  ORDER BY file_id ", out dr, true, true);
                    while (dr.Read() && !err_flag)
                    {
                        string fd_str = dr["f_short_name"] as string;
                        fd_str = fd_str.ToUpper();
                        if (file_name_set.Contains(fd_str))
                        {
                            err_flag = true;
                            err_msg = "Обнаружено дублирование по имени файла - " + fd_str + ", не возможно продолжить процесс формирования архивов!";
                        }
                        else
                        {
                            file_name_set.Add(fd_str);
                        }

                        string cur_file_path = (dr["f_path_cache"] as string) + @"\" + (dr["f_short_name"] as string);
                        long   cur_file_size = (int)dr["f_size"];
                        long   cur_file_id = (int)dr["file_id"];
                        RFile4512Info cur_file_info = new RFile4512Info(cur_file_path, cur_file_size);
                        cur_file_info._f_id = cur_file_id;
                        tmp_files.Add(cur_file_info);
                        if (!File.Exists(cur_file_path))
                        {
                            err_msg   = "Файл " + cur_file_info.f_name_short + " не найден в папке кеша...";
                            err_flag = true;
                        }
                    }
                    dr.Close();
                    // Assigns each file its target archive by its name. The first file without a
                    // mapping stops the run. Distinct archive names are kept in order of first
                    // appearance.
                    if (cb_map_fac != null)
                    {
                        foreach(RFile4512Info item in tmp_files)
                        {
                            item.related_arch_short_name = cb_map_fac.get_arch_by_native_UK_name(item.f_name_short_UK);
                            if (item.related_arch_short_name == "")
                            {
                                err_msg = "Для файла " + item.f_name_short + " не найдено соответствие по имени архива!";
                                err_flag = true;
                                break;
                            }
                            else
                            {
                                if (!related_arch_names.Contains(item.related_arch_short_name))
                                {
                                    related_arch_names.Add(item.related_arch_short_name);
                                }
                            }
                        }
                    }

                    if (tmp_files.Count > 0)
                    {
                        // Regroups files so all files of one archive are adjacent, because
                        // arch_tran_tmp cuts a mapped archive at the first change of name. Inside
                        // a group the file_id order is kept: files A→x, B→y, C→x become A, C, B.
                        if (cb_map_fac != null)
                        {
                            List<RFile4512Info> tmp_files_sorted = new List<RFile4512Info>();
                            for (int asi = 0; asi < related_arch_names.Count; asi++)
                            {
                                for (int asj = 0; asj < tmp_files.Count; asj++)
                                {
                                    if (tmp_files[asj].related_arch_short_name == related_arch_names[asi])
                                    {
                                        tmp_files_sorted.Add(tmp_files[asj]);
                                    }
                                }
                            }
                            tmp_files = tmp_files_sorted;
                        }

                        if (gen_types_order[i] == (int)ETran4512Type.TRAN_TYPE_4512_PSEI) v_esvt_files = tmp_files.ToArray();
                        if (gen_types_order[i] == (int)ETran4512Type.TRAN_TYPE_4512_PSKR) v_eskr_files = tmp_files.ToArray();
                        if (gen_types_order[i] == (int)ETran4512Type.TRAN_TYPE_4512_DCEI) v_ekvt_files = tmp_files.ToArray();
                        if (gen_types_order[i] == (int)ETran4512Type.TRAN_TYPE_4512_DCKR) v_ekkr_files = tmp_files.ToArray();
                    }
                }
            }


            // Selecting nothing, with no other error, is also a failure and gets its own message.
            if (v_esvt_files.Length + v_eskr_files.Length + v_ekkr_files.Length + v_ekvt_files.Length + v_reform_files.Length == 0 && (!err_flag))
            {
                err_flag = true;
                err_msg = "Нет файлов для формирования архивов!";
            }
            // On failure the type lists are cleared, the locks released and the most recent error
            // message thrown.
            if (err_flag)
            {
                v_esvt_files = new RFile4512Info[0];
                v_eskr_files = new RFile4512Info[0];
                v_ekvt_files = new RFile4512Info[0];
                v_ekkr_files = new RFile4512Info[0];
                clear_block_flags();
                throw new SystemException(err_msg);
            }
            else
            {
                // Builds the start-of-run message. It holds either the rebuilt archive name with
                // its file count, or each type's filter name followed by a dash and its file
                // count. The load date follows, and for a non-zero send mode the delivery channel
                // name.
                dt_string = "";
                if(arch_name != "")
                {
                    dt_string = "4512-У, Переформирование-переотправка архива:\r\n  " + arch_name + " (";
                    dt_string += v_reform_files.Length + " файлов)";
                }
                else
                {
                    dt_string = "4512-У, формируем архивы из документов:\r\n";
                }
                for (int i = 0; i < gen_types_order.Count; i++)
                {
                    if (i > 0) dt_string = dt_string + ", ";
                    dt_string = dt_string + EDoc4512Type.EDoc4512TypeToFilterStr(gen_types_order[i]);
                    if (gen_types_order[i] == (int)ETran4512Type.TRAN_TYPE_4512_PSEI)
                    {
                        dt_string = dt_string + "-";
                        dt_string = dt_string + v_esvt_files.Length + " файлов";
                    }

                    if (gen_types_order[i] == (int)ETran4512Type.TRAN_TYPE_4512_PSKR)
                    {
                        dt_string = dt_string + "-";
                        dt_string = dt_string + v_eskr_files.Length + " файлов";
                    }

                    if (gen_types_order[i] == (int)ETran4512Type.TRAN_TYPE_4512_DCEI)
                    {
                        dt_string = dt_string + "-";
                        dt_string = dt_string + v_ekvt_files.Length + " файлов";
                    }
                    if (gen_types_order[i] == (int)ETran4512Type.TRAN_TYPE_4512_DCKR)
                    {
                        dt_string = dt_string + "-";
                        dt_string = dt_string + v_ekkr_files.Length + " файлов";
                    }
                }
                dt_string = dt_string + "\r\n  с датой загрузки " + gen_date.ToShortDateString();
                if(epvv_send_mode != 0)
                {
                    dt_string = dt_string + " для отправки на " + EDocRFoivWorkFlowType.str_flow_name(epvv_send_mode);
                }
                dt_string += "... ";
                new REventReq(ELogLevel.UA_LOG_INFO, dt_string, rguid, false).log();
                add_info_msg(dt_string);
            }

        }

        /// <summary>
        /// Copies with overwrite, reporting failure instead of throwing. On failure the message is
        /// added as an error, which sets error_flag, the exception is logged and false is returned.
        /// arch_tran_tmp uses it for the preview copy, so a preview problem doesn't abort the
        /// archive.
        /// </summary>
        protected bool safe_copy(string source, string dest)
        {
            try
            {
                File.Copy(source, dest, true);
                return true;
            }
            catch (Exception e)
            {
                add_error_msg(e.Message);
                new REvent(e).log();
            }
            return false;
        }

        /// <summary>
        /// True once every type index has reached its array length and the rebuild list is empty.
        /// After a failed prepare the type arrays are empty, so they count as finished.
        /// </summary>
        public bool is_ended()
        {
            if(v_esvt_f_index >= v_esvt_files.Length && v_eskr_f_index >= v_eskr_files.Length && v_ekvt_f_index >= v_ekvt_files.Length && v_ekkr_f_index >= v_ekkr_files.Length && v_reform_files.Length == 0) return true;
            return false;
        }

        /// <summary>
        /// Writes a zip holding one entry, named after the source file without its folder; the
        /// whole file is read into memory first. Errors are returned through err_msg, which the
        /// caller checks, instead of being thrown.
        /// </summary>
        protected bool make_out_zip_file(string source_file, string dest_file, out string err_msg)
        {
            err_msg = "";
            try
            {
                FileStream zip_stream = new FileStream(dest_file, FileMode.Create, FileAccess.Write, FileShare.Read);
                byte[] file_data = File.ReadAllBytes(source_file);
                ZipOutputStream out_stream = new ZipOutputStream(zip_stream);
                ZipEntry out_entry = new ZipEntry(Path.GetFileName(source_file));
                out_stream.PutNextEntry(out_entry);
                out_stream.Write(file_data, 0, file_data.Length);
                out_stream.CloseEntry();
                zip_stream.Flush();
                out_stream.Close();
            }
            catch (Exception e)
            {
                err_msg = "Ошибка упакавки в zip: " + e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds one archive from the next unfinished list and records it. It returns false when
        /// nothing is left, true after building an archive, and throws on failure. The steps run in
        /// order: choose the list and slice, prepare each file, run ARJ, sign, wrap, copy to
        /// preview, then write the transfer and file rows in one transaction. max_arch_count limits
        /// the file count and max_arch_fsize, in megabytes, limits the summed input size; neither
        /// limits mapped archives.
        /// </summary>
        public bool arch_tran_tmp(RCSignaContact sc_to, RCSignaContact sc_to_test, int max_arch_count, long max_arch_fsize)
        {
            bool exit_flag = true;
            DateTime n = DateTime.Now;
            string   ts = base_utils.create_file_guid();
            string   ts1 = base_utils.create_file_guid();
            // Two fresh temporary folders under base_tran_dir: one receives the prepared files
            // that go into the archive, the other plain copies when uncrypted archives are kept.
            // Their _db_tmp_ prefix is what check_and_clear_old_cache_dirs filters on.
            string   db_user_tmp = base_tran_dir + @"\_db_tmp_" + n.ToString("yyyy_MM_dd_HH_mm_ss_") + ts;
            string   db_user_tmp_uncrypted = base_tran_dir + @"\_db_tmp_" + n.ToString("yyyy_MM_dd_HH_mm_ss_") + ts1;
            bool     is_directory_prepared = false;
            ETran4512Type tran_out_type = ETran4512Type.TRAN_TYPE_4512_DCKR;
            RCSignaConf rc_sign_conf_item = null;
            _rt_last_operation_time = DateTime.Now;

            // Picks the encryption and signing setup. In EPVV test mode the test contact is used
            // and is mandatory; otherwise the normal contact is used and may be null. With no
            // setup, files are neither encrypted nor signed.
            if (epvv_send_mode != (uint)EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_EPVV_TEST)
            {
                if (sc_to != null)
                {
                    rc_sign_conf_item = sc_to.get_s_conf_ptr();
                    if (rc_sign_conf_item == null) throw new SystemException("arch_tran_tmp - NULL pointer SC-conf");
                }
            }
            else
            {
                if (sc_to_test != null)
                {
                    rc_sign_conf_item = sc_to_test.get_s_conf_ptr();
                    if (rc_sign_conf_item == null) throw new SystemException("arch_tran_tmp - NULL pointer SC-conf");
                }
                else
                {
                    throw new SystemException("Не заданы параметры шифрования для тестового режима!");
                }
            }

            // ARJ must exist before anything is packed, because it runs as an external process.
            string arj_path = CRMyArj.arj_dir;
            if (!File.Exists(arj_path)) throw new SystemException("Архиватор ARJ не найден!");

            RFile4512Info[]         iter_files = null;
            int                     iter_f_index = 0;
            string                  root_out_dir = "";

            // Lists are served in the fixed order PSEI, PSKR, DCEI, DCKR, so one type is drained
            // before the next starts; the rebuild list is used only when all four are empty. Each
            // branch also picks that type's configured folder for copies of the prepared files,
            // and a rebuild has none.
            if(v_esvt_f_index < v_esvt_files.Length)
            {
                tran_out_type    = ETran4512Type.TRAN_TYPE_4512_PSEI;
                iter_files      = v_esvt_files;
                iter_f_index    = v_esvt_f_index;
                root_out_dir     = f_conf.es_outgoing_esvt_before_arch;
            }
            else if (v_eskr_f_index < v_eskr_files.Length)
            {
                tran_out_type    = ETran4512Type.TRAN_TYPE_4512_PSKR;
                iter_files      = v_eskr_files;
                iter_f_index    = v_eskr_f_index;
                root_out_dir     = f_conf.es_outgoing_eskr_before_arch;
            }
            else if (v_ekvt_f_index < v_ekvt_files.Length)
            {
                tran_out_type    = ETran4512Type.TRAN_TYPE_4512_DCEI;
                iter_files      = v_ekvt_files;
                iter_f_index    = v_ekvt_f_index;
                root_out_dir     = f_conf.es_outgoing_ekvt_before_arch;
            }
            else if (v_ekkr_f_index < v_ekkr_files.Length)
            {
                tran_out_type    = ETran4512Type.TRAN_TYPE_4512_DCKR;
                iter_files      = v_ekkr_files;
                iter_f_index    = v_ekkr_f_index;
                root_out_dir     = f_conf.es_outgoing_ekkr_before_arch;
            }
            else if(v_reform_files.Length != 0)
            {
                // A rebuild packs every file into one archive, so the count limit is raised to the
                // file count.
                max_arch_count   = v_reform_files.Length;
                tran_out_type       = reform_out_mode;
                iter_files         = v_reform_files;
                iter_f_index       = 0;
            }
            else
            {
                return false;
            }

            if(root_out_dir != "") root_out_dir = file_utils.complete_dir_path(root_out_dir);

            RCWorkContext.update_activity_time();

            string  tran_out_type_str = Doc4512DbFactory.ETran4512TypeToShortStr(tran_out_type) + "_";
            // Converts the size limit from megabytes to bytes: 20 becomes 20 × 1048576 = 20971520.
            max_arch_fsize *= 1048576;
            // The buffers hold twice the file limit because one archive can go over
            // max_arch_count. A signature pair is forced in first, and in reform mode every file
            // is taken at once. The buffers are never shorter than the file list, so a mapped
            // archive of any size also fits.
            int buf_len = Math.Max(max_arch_count * 2, iter_files.Length);
            // Parallel arrays indexed by position in the archive: prepared file path, plain copy
            // path, source path, extension and row id.
            string[] tmp_fnames = new string[buf_len];
            string[] arch_fpathes = new string[buf_len];
            string[] arch_fpathes_uncrypted = new string[buf_len];
            string[] arch_fexts = new string[buf_len];
            Int64[] arch_f_ids = new long[buf_len];
            int arch_files_count = 0;

            long tmp_arch_size = 0;
            string arch_es_name = "";
            // Mapped mode takes consecutive files that share the first file's archive name, with
            // no count or size limit, and that name later replaces the generated archive name.
            // prepare grouped them adjacently, so one call packs exactly one mapped archive.
            if (f_conf.load_out_es_inside_archs && tran_reform_id == 0)
            {
                if (iter_f_index < iter_files.Length)
                {
                    arch_es_name = iter_files[iter_f_index].related_arch_short_name;
                }
                while (iter_f_index < iter_files.Length)
                {
                    if(iter_files[iter_f_index].related_arch_short_name != arch_es_name) break;
                    tmp_arch_size += iter_files[iter_f_index].f_size;
                    arch_fpathes_uncrypted[arch_files_count] = iter_files[iter_f_index].f_name_full;
                    arch_fexts[arch_files_count] = iter_files[iter_f_index].f_extension;
                    arch_f_ids[arch_files_count] = iter_files[iter_f_index]._f_id;
                    arch_fpathes[arch_files_count] = db_user_tmp_uncrypted + @"\" + iter_files[iter_f_index].f_name_short;
                    tmp_fnames[arch_files_count++] =  db_user_tmp + @"\" + iter_files[iter_f_index++].f_name_short;
                }
            }
            else
            {
                // Count- and size-limited mode. Files are taken in groups of consecutive files
                // with the same name-derived key; in a rebuild the whole remainder is one group.
                // For each group the inner loop sums its files and size, and fit_file_index marks
                // how far the group would fit into the current archive.
                while (iter_f_index < iter_files.Length)
                {
                    string new_UK = iter_files[iter_f_index].f_name_short_UK;
                    int next_file_index = iter_f_index;
                    int fit_file_index = iter_f_index;
                    bool sign_file_flag = false;
                    long next_arch_fsize = 0;
                    int next_files_count = 0;
                    while (next_file_index < iter_files.Length)
                    {
                        if (iter_files[next_file_index].f_name_short_UK != new_UK && tran_reform_id == 0) break;
                        if (iter_files[next_file_index].f_extension == ".SIGN" || iter_files[next_file_index].f_extension == ".SIG") sign_file_flag = true;
                        next_arch_fsize += iter_files[next_file_index].f_size;
                        ++next_files_count;
                        ++next_file_index;
                        if (arch_files_count + next_files_count <= max_arch_count && tmp_arch_size + next_arch_fsize <= max_arch_fsize) ++fit_file_index;
                    }

                    // A group that overflows the limits is split only when it starts an empty
                    // archive; if the archive already has files, it is closed and the group waits
                    // for the next call. In an empty archive, a group containing a .SIGN or .SIG
                    // file has its first two files forced in, then as many as fit. Example: limit
                    // 3, group of 5 with a .SIG: two are forced, one fits, and the next pass stops
                    // with 3.
                    if((arch_files_count + next_files_count > max_arch_count || tmp_arch_size + next_arch_fsize > max_arch_fsize) && tran_reform_id <= 0)
                    {
                        if (arch_files_count != 0) break;

                        if(sign_file_flag == true && next_files_count >= 2)
                        {
                            for(int i = 0; i < 2; ++i)
                            {
                                tmp_arch_size += iter_files[iter_f_index].f_size;
                                arch_fpathes_uncrypted[arch_files_count] = iter_files[iter_f_index].f_name_full;
                                arch_fexts[arch_files_count] = iter_files[iter_f_index].f_extension;
                                arch_f_ids[arch_files_count] = iter_files[iter_f_index]._f_id;
                                arch_fpathes[arch_files_count] = db_user_tmp_uncrypted + @"\" + iter_files[iter_f_index].f_name_short;
                                tmp_fnames[arch_files_count++] =  db_user_tmp + @"\" + iter_files[iter_f_index++].f_name_short;
                            }
                        }

                        // If nothing has been taken and not even the first file fits, one file is
                        // taken anyway. Without this an oversized file would add nothing and the
                        // loop would repeat the same state forever.
                        if (arch_files_count == 0 && fit_file_index == iter_f_index) ++fit_file_index;
                        while (iter_f_index < fit_file_index)
                        {
                            tmp_arch_size += iter_files[iter_f_index].f_size;
                            arch_fpathes_uncrypted[arch_files_count] = iter_files[iter_f_index].f_name_full;
                            arch_fexts[arch_files_count] = iter_files[iter_f_index].f_extension;
                            arch_f_ids[arch_files_count] = iter_files[iter_f_index]._f_id;
                            arch_fpathes[arch_files_count] = db_user_tmp_uncrypted + @"\" + iter_files[iter_f_index].f_name_short;
                            tmp_fnames[arch_files_count++] =  db_user_tmp + @"\" + iter_files[iter_f_index++].f_name_short;
                        }
                        // Loops again, so the group's remaining files are re-examined against the
                        // now non-empty archive.
                        continue;
                    }

                    // The whole group fits, so it is appended and the next group is tried.
                    while (iter_f_index < next_file_index)
                    {
                        tmp_arch_size += iter_files[iter_f_index].f_size;
                        arch_fpathes_uncrypted[arch_files_count] = iter_files[iter_f_index].f_name_full;
                        arch_fexts[arch_files_count] = iter_files[iter_f_index].f_extension;
                        arch_f_ids[arch_files_count] = iter_files[iter_f_index]._f_id;
                        arch_fpathes[arch_files_count] = db_user_tmp_uncrypted + @"\" + iter_files[iter_f_index].f_name_short;
                        tmp_fnames[arch_files_count++] =  db_user_tmp + @"\" + iter_files[iter_f_index++].f_name_short;
                    }
                }
            }

            // Advances the chosen list by the files just taken. The rebuild list has no index; it
            // is emptied after its archive is recorded.
            if(tran_out_type == ETran4512Type.TRAN_TYPE_4512_PSEI) v_esvt_f_index +=arch_files_count;
            else if(tran_out_type == ETran4512Type.TRAN_TYPE_4512_DCEI) v_ekvt_f_index +=arch_files_count;
            else if(tran_out_type == ETran4512Type.TRAN_TYPE_4512_PSKR) v_eskr_f_index +=arch_files_count;
            else if(tran_out_type == ETran4512Type.TRAN_TYPE_4512_DCKR) v_ekkr_f_index +=arch_files_count;

            string              sign_err = "";
            RCSignaContext      sign_cont = null;

            // The signing context is opened only when a signing setup exists, and the finally
            // block closes it.
            if (rc_sign_conf_item != null)
            {
                sign_cont = new RCSignaContext();

                if (!is_directory_prepared)
                {
                    sign_cont.init_sign_local(rc_sign_conf_item, out sign_err);
                }
            }

            string  arch_file_name = "";
            string  full_arj_cmd = "";
            NpgsqlTransaction tr = null;

            try
            {
                // The folders are recreated empty so that the ARJ wildcard only picks up this
                // archive's files.
                if (Directory.Exists(db_user_tmp)) Directory.Delete(db_user_tmp, true);
                if (Directory.Exists(db_user_tmp_uncrypted)) Directory.Delete(db_user_tmp_uncrypted, true);
                Directory.CreateDirectory(db_user_tmp);
                Directory.CreateDirectory(db_user_tmp_uncrypted);
                // The daily counter for this type and date becomes the archive number, printed
                // with three digits: 7 gives "007". In a rebuild with mapping on, 700 is added, so
                // 7 gives "707". A value of 1000 or more has four digits and is rejected as an
                // overflowed counter.
                long inc_val = db_factory.get_tran_counter_next(tran_out_type, gen_date);
                string s_inc_val = inc_val.ToString("D3");
                if(tran_reform_id > 0 && f_conf.load_out_es_inside_archs)
                {
                    s_inc_val = (inc_val + 700).ToString("D3");
                }
                if (s_inc_val.Length > 3) throw new SystemException("Дневой счётчик для архивов типа " + tran_out_type_str + " переполнился!");
                // The archive name joins the type short name, bank code, file code, load date as
                // yyyyMMdd and the counter with underscores, then adds ".arj". A mapped archive
                // uses its mapped name instead.
                tran_out_type_str = tran_out_type_str + bk_code + "_" + f_code + "_" + gen_date.ToString("yyyyMMdd") + "_" + s_inc_val;
                tran_out_type_str = tran_out_type_str + ".arj";

                if(arch_es_name != "")
                {
                    tran_out_type_str = arch_es_name;
                }

                // Name of the outer tz container. It is produced here so the same value serves the
                // zip, the database row, the rebuild copy and the log line.
                string out_tz_arch_name = RCRFoivFactory.make_new_tr_arch_name(new EnRFoivCharterType("tz"), bk_code, f_code);
                bool need_encrypt_flag = false;

                for (int i = 0; i < arch_files_count; i++)
                {
                    if (File.Exists(tmp_fnames[i]))
                    {
                        File.Delete(tmp_fnames[i]);
                    }

                    // Signature files (.SIGN, .SIG) are copied unchanged. Other files are
                    // gzip-compressed into the temporary folder and encrypted in place for the
                    // contact of the current mode. Without a signing setup every file is copied.
                    need_encrypt_flag = arch_fexts[i] != ".SIGN" && arch_fexts[i] != ".SIG";
                    if (rc_sign_conf_item == null) need_encrypt_flag = false;
                    if (is_directory_prepared) need_encrypt_flag = false;
                    if (need_encrypt_flag)
                    {
                        gzip_pack(arch_fpathes_uncrypted[i], tmp_fnames[i]);

                        if (epvv_send_mode != (uint)EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_EPVV_TEST)
                        {
                            sign_cont.encrypt_file(out sign_err, tmp_fnames[i], tmp_fnames[i], sc_to);
                        }
                        else
                        {
                            sign_cont.encrypt_file(out sign_err, tmp_fnames[i], tmp_fnames[i], sc_to_test);
                        }
                    }
                    else
                    {
                        File.Copy(arch_fpathes_uncrypted[i], tmp_fnames[i]);
                    }
                    // Copies each prepared file to the type's pre-archive folder when one is
                    // configured.
                    if(root_out_dir != "")
                    {
                        file_utils.safe_copy_file(tmp_fnames[i], Path.Combine(root_out_dir, Path.GetFileName(tmp_fnames[i])), 2);
                    }

                    // Keeps a plain copy for the optional uncrypted archive built next.
                    if(f_conf.save_out_archs_uncrypted)
                    {
                        File.Copy(arch_fpathes_uncrypted[i], arch_fpathes[i], true);
                    }
                }
                arch_file_name = dir_doc_tran_outgoing + @"\" + tran_out_type_str;

                // Runs ARJ to add the prepared files of the temporary folder to an archive in this
                // run's outgoing folder. _run_proc doesn't check the exit code, so success is
                // judged by the existence check after the temporary files are deleted.
                full_arj_cmd = @"a -e ";
                full_arj_cmd  = full_arj_cmd + "\"" + arch_file_name + "\"";
                full_arj_cmd  = full_arj_cmd + " \"" + db_user_tmp + @"\*.???" + "\"";

                _run_proc(arj_path, full_arj_cmd);

                // A second archive with the suffix .uncrypted holds the plain copies.
                if(f_conf.save_out_archs_uncrypted)
                {
                    full_arj_cmd = @"a -e ";
                    full_arj_cmd  = full_arj_cmd + "\"" + (arch_file_name + ".uncrypted") + "\"";
                    full_arj_cmd  = full_arj_cmd + " \"" + db_user_tmp_uncrypted + @"\*.???" + "\"";

                    _run_proc(arj_path, full_arj_cmd);
                }

                for (int i = 0; i < arch_files_count; i++)
                {
                    File.Delete(tmp_fnames[i]);
                }
                if(!File.Exists(arch_file_name)) throw new SystemException("Ошибка создания результирующего файла - " + arch_file_name);
                long svk_epvv_size = 0;
                long svt_general_size = 0;
                string arch_res_path = "";
                // Hash of the uppercased archive name without extension, stored with the transfer
                // row.
                int  arch_file_hash32 = FnsDbFactoryBase._hash32(Path.GetFileNameWithoutExtension(arch_file_name).ToUpper());

                bool enc_flag = false, ms_flag = false;
                if (rc_sign_conf_item != null)
                {
                    // The archive is signed into a new file with "_" appended, and that file then
                    // replaces the original under the original name.
                    if (!is_directory_prepared)
                    {
                        sign_cont.sign_file(out sign_err, arch_file_name, arch_file_name + "_", rc_sign_conf_item, false);
                        file_utils.del_file_delay(arch_file_name);
                        File.Move(arch_file_name + "_", arch_file_name);
                    }

                    // Outside SVK mode, or in SVK mode with the tz chapter enabled, the signed
                    // archive is zipped into the tz container and the zip becomes the result. In
                    // that case svt_general_size keeps the inner archive's size and svk_epvv_size
                    // the zip's. In SVK mode without the tz chapter, the signed archive is put
                    // into another ARJ archive that takes over the original name.
                    enc_flag = svk_epvv_conf.check_out_chapter_enabled("tz");
                    if (epvv_send_mode   != (uint)EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_SVK || enc_flag)
                    {
                        arch_res_path = dir_doc_tran_outgoing + @"\" + out_tz_arch_name;
                        string zipped_err_msg = "";
                        svt_general_size = file_utils.get_file_size(arch_file_name, true, false);
                        make_out_zip_file(arch_file_name, arch_res_path, out zipped_err_msg);
                        if (zipped_err_msg != "")
                        {
                            throw new SystemException("Ошибка архивации результирующего файла - " + zipped_err_msg);
                        }
                        arch_file_name = arch_res_path;
                        svk_epvv_size = new FileInfo(arch_file_name).Length;
                    }
                    else
                    {
                        string arch_dbg_path = dir_doc_tran_outgoing + @"\" + "_arch.arj";

                        full_arj_cmd = @"a -e ";
                        full_arj_cmd  = full_arj_cmd + "\"" + arch_dbg_path + "\"";
                        full_arj_cmd  = full_arj_cmd + " \"" + arch_file_name + "\"";

                        _run_proc(arj_path, full_arj_cmd);
                        file_utils.del_file_delay(arch_file_name);
                        if (!File.Exists(arch_dbg_path)) throw new SystemException("Ошибка архивации результирующего файла - " + arch_file_name);
                        svk_epvv_size = new FileInfo(arch_dbg_path).Length;
                        File.Move(arch_dbg_path, arch_file_name);
                    }
                }
                else
                {
                    // Unsigned archives are used as built; only their size is taken.
                    svk_epvv_size = new FileInfo(arch_file_name).Length;
                }

                ms_flag = false;
                // The preview copy replaces a file of the same name and is skipped if the old file
                // can't be removed. A failed copy is only recorded as an error message, so the
                // archive is still registered. The copy keeps the ARJ archive name even when the
                // result is the tz zip.
                if (dir_tran_preview != "")
                {
                    string path1 = dir_tran_preview + @"\" + tran_out_type_str;
                    if (file_utils.waitable_del_file_blocking_no_exc(path1, 5))
                    {
                        ms_flag = safe_copy(arch_file_name, path1);
                    }
                }

                // The new transfer id comes from the files id sequence before the transaction
                // starts.
                long nx_id = db_conn.get_seq_and_incr("s_4512_files_id_seq", true);

                // Everything up to the commit runs in one transaction: the transfer row, its
                // optional preview path and tz name, and the update of each packed file row. If
                // anything throws, finally rolls it back and the file rows keep their previous
                // state, while files already written to disk remain.
                tr = db_conn.begin_transaction(false);
                db_conn.do_command_query_par("INSERT INTO s_4512_tr_files(tr_file_id, crea_time, otch_date, f_path_cache, f_short_name, _fname_hash32, io_type, cntr, tran_type) VALUES( "
                    + nx_id + ", " + sql_utils.DateTime_ToSqlDateTimeStr(DateTime.Now, true)  + ",  "
                    + sql_utils.DateTime_ToSqlDateStr(gen_date, true) +  ", :param01, :param02, "
                    + arch_file_hash32 +"," + (int)EDocIOType.DOC_OUT + ", "+inc_val + "," + (int)tran_out_type +  ")",  new string[] {dir_doc_tran_outgoing, tran_out_type_str}, true, false);

                if (ms_flag)
                {
                    db_conn.do_command_query_par("UPDATE s_4512_tr_files SET f_path_backup = :param01 WHERE tr_file_id =" + nx_id, new string[] { dir_tran_preview }, true, false);
                }
                if (epvv_send_mode != (uint)EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_SVK || enc_flag)
                {
                    db_conn.do_command_query_par("UPDATE s_4512_tr_files SET epvv_tr_file_name = :param01 WHERE tr_file_id =" + nx_id, new string[] { out_tz_arch_name }, true, false);
                }

                // Each packed row is linked to the new transfer and marked as transfer created. It
                // also gets doc_proc_status 0, which clears prepare's lock, so later
                // clear_block_flags calls no longer match these rows.
                for (int i = 0; i < arch_files_count; i++)
                {
                    db_conn.do_command_query_par(@"UPDATE s_4512_files SET tr_f_count = "
                    + arch_files_count + ", tr_short_name = :param01, _4512_tr_file_id = "
                    + nx_id + ", doc_internal_state = " + (uint)CE4512DocState.DOC_PROC_STATE_TR_CREATED + ", doc_proc_status = 0," +
    @" str_proc_status = NULL, str_proc_status_long = NULL " +
          @"  WHERE file_id = " + arch_f_ids[i], new string[] { tran_out_type_str }, true, false);
                }

                // Rebuild only. The archive replaces the file of the same name in the transport
                // folder and is copied there only in SVK mode. Its rows move straight to the
                // transfer-out state and a backup is made. Outside SVK mode the archive is sent at
                // once with a tz description, and the result is logged at info or warning level.
                if (tran_reform_id > 0)
                {
                    string outp_arch_name = Path.Combine(out_tran_dir, tran_out_type_str);
                    file_utils.waitable_del_file_blocking(outp_arch_name, 10);

                    if (epvv_send_mode == (uint)EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_SVK)
                    {
                        if (enc_flag)
                        {
                            outp_arch_name = Path.Combine(out_tran_dir, out_tz_arch_name);
                            file_utils.waitable_del_file_blocking(outp_arch_name, 10);
                        }
                        File.Copy(arch_file_name, outp_arch_name);
                    }

                    db_conn.do_command_query(@"UPDATE s_4512_files SET doc_internal_state= " + (uint)CE4512DocState.DOC_PROC_STATE_TR_OUT + @" WHERE _4512_tr_file_id = " + nx_id, true, true);

                    string out_file_name = Path.GetFileNameWithoutExtension(tran_out_type_str).ToUpper();
                    string backup_file_path = Cb4512OutContextUpload.backup_tran_file(arch_file_name, out out_file_name, f_conf);

                    if (backup_file_path != "")
                    {
                        db_conn.do_command_query_par("UPDATE s_4512_tr_files SET f_path_backup = :param01 WHERE tr_file_id =" + nx_id, new string[] { backup_file_path }, true, true);
                    }

                    if (epvv_send_mode != (uint)EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_SVK)
                    {
                        string res_msg = "";
                        RCRFoivExArchInfo x_info = new RCRFoivExArchInfo();
                        x_info.chapter_type     = new EnRFoivCharterType("tz");
                        x_info.enclosed_arch_fname  = tran_out_type_str;
                        x_info.dt_otch          = gen_date;
                        x_info.file_numb        = arch_files_count;
                        x_info.is_test          = false;
                        if(epvv_send_mode == (uint)EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_EPVV_TEST) x_info.is_test = true;
                        x_info.internal_size    = svt_general_size;


                        if (RCRFoivFactory.send_rfoiv_vpbr(db_conn, arch_file_name, x_info, bk_code, f_code, epvv_send_mode, out res_msg))
                        {
                            new REventReq(ELogLevel.UA_LOG_INFO, res_msg, rguid, false).log();
                        }
                        else
                        {
                            new REventReq(ELogLevel.UA_LOG_WARN, res_msg, rguid, false).log();
                        }

                        add_info_msg(res_msg);
                    }
                    else
                    {
                        new REventReq(ELogLevel.UA_LOG_INFO, "Новый архив выгружен в папку транспорта - " + tran_out_type_str, rguid, false).log();
                        add_info_msg("Новый архив выгружен в папку транспорта - " + tran_out_type_str);
                    }
                    // Emptying the rebuild list makes is_ended report the run as finished, and the
                    // next call returns false.
                    v_reform_files = new RFile4512Info[0];
                    db_conn.get_seq_and_incr("f4512_inwork_state_seq", false);
                }
                // Sequence bumped inside the transaction after every archive; the rebuild path
                // bumps a second one as well.
                db_conn.get_seq_and_incr("f4512_sending_state_seq", false);

                db_conn.commit_transaction(tr);
                tr = null;
                if (tran_reform_id == 0)
                {
                    string epvv_pri_str = "";
                    if (epvv_send_mode   != (uint)EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_SVK) epvv_pri_str = @"/" + out_tz_arch_name;
                    new REventReq(ELogLevel.UA_LOG_INFO, "Сформирован " + tran_out_type_str + epvv_pri_str + " (" + arch_files_count + " файлов, " + svk_epvv_size + " байт)", rguid, false).log();
                    add_info_msg("Сформирован " + tran_out_type_str + epvv_pri_str + " (" + arch_files_count + " файлов, " + svk_epvv_size + " байт)");
                }

                // Per-type counts for post_operation: archives built and files packed, starting
                // from 1 and from this archive's file count.
                if(!stat_arch_counts.ContainsKey(tran_out_type))
                {
                    stat_arch_counts[tran_out_type] = 1;
                }
                else
                {
                    ++stat_arch_counts[tran_out_type];
                }

                if(!stat_file_counts.ContainsKey(tran_out_type))
                {
                    stat_file_counts[tran_out_type] = arch_files_count;
                }
                else
                {
                    stat_file_counts[tran_out_type] += arch_files_count;
                }
                if (Directory.Exists(db_user_tmp)) Directory.Delete(db_user_tmp, true);
                if (Directory.Exists(db_user_tmp_uncrypted)) Directory.Delete(db_user_tmp_uncrypted, true);
            }
            finally
            {
                // Runs on both success and failure. The signing context is closed, and a
                // transaction still open means the commit wasn't reached, so it is rolled back.
                if (sign_cont != null) sign_cont.close_all();     sign_cont = null;
                if (tr != null) db_conn.rollback_transaction(tr, true);
            }

            return exit_flag;
        }

        /// <summary>
        /// Compresses one file into a new gzip file, reading the input entirely into memory. The
        /// target is deleted first because CreateNew fails on an existing file. On error any
        /// partial output is removed and a SystemException with the cause is thrown.
        /// </summary>
        protected static void gzip_pack(string f_in, string f_out)
        {
            if (File.Exists(f_out)) File.Delete(f_out);
            try
            {
                byte[] bufer = File.ReadAllBytes(f_in);
                using (FileStream fw = new FileStream(f_out, FileMode.CreateNew))
                {
                    using (var zip_stream = new System.IO.Compression.GZipStream(fw, System.IO.Compression.CompressionMode.Compress, false))
                    {
                        zip_stream.Write(bufer, 0, bufer.Length);
                        zip_stream.Flush();
                    }
                }
            }
            catch (Exception e)
            {
                if (File.Exists(f_out)) File.Delete(f_out);
                throw new SystemException("Ошибка сжатия файла GZIP:" + e.Message);
            }
        }

        /// <summary>
        /// Starts the program with a hidden window and waits up to 3600000 ms (one hour). A process
        /// still running after that is killed.
        /// </summary>
        protected static void _run_proc(string exe_path, string args)
        {
            Process proc_item = Process.Start(new ProcessStartInfo { FileName = exe_path, Arguments = args, WindowStyle = ProcessWindowStyle.Hidden });
            proc_item.WaitForExit(3600000);
            if (!proc_item.HasExited)
            {
                proc_item.Kill();
            }
        }
        public string get_rguid { get { return rguid; } }

        /// <summary>
        /// Set from the request; send_autogen_notifyes returns at once when it is false.
        /// </summary>
        bool autogen_mode;
        /// <summary>
        /// Set only by add_error_msg. It drives the 30-minute delay and is passed to the
        /// notifications.
        /// </summary>
        bool error_flag;
        /// <summary>
        /// The run's timestamped messages in order, shared by add_info_msg and add_error_msg and
        /// sent with autogen notifications.
        /// </summary>
        List<string> info_messages = new List<string>();
        /// <summary>
        /// Keeps only the 4512 notifications of the autogen report subtype; other entries and nulls
        /// are skipped. Calling it again appends, so the same recipient can be added twice.
        /// </summary>
        public void set_notify_list(List<RCNotify> n_list)
        {
            for (int i = 0; i < n_list.Count; i++)
            {
                RCNotifyFns4512 item = n_list[i] as RCNotifyFns4512;
                if (item != null && item.not_sub_type == RCNotify4512Type.NOTIFY_FNS_4512_OUT_AUTOGEN_REPORT)
                {
                    notifyes_autogen.Add(item);
                }
            }
        }

        /// <summary>
        /// Prefixes the message with the local time, e.g. "14:05:09 text".
        /// </summary>
        public void add_info_msg(string st)
        {
            string tmp_st = DateTime.Now.ToString("HH:mm:ss ");
            info_messages.Add(tmp_st + st);
        }
        /// <summary>
        /// Uses the same format with "[ERROR] " after the time, and marks the run as failed for
        /// send_autogen_notifyes.
        /// </summary>
        public void add_error_msg(string st)
        {
            string tmp_st = DateTime.Now.ToString("HH:mm:ss ") + "[ERROR] ";
            info_messages.Add(tmp_st + st);
            error_flag = true;
        }

    }
}
