/*
 * Takes incoming archive files and standalone ES files from a scan directory and copies them into
 * a per-instance cache folder. Each ES name is recorded as a row of s_tmp_delta_arch_foiv_in,
 * keyed by volume and lower-cased name, so an archive entry and a standalone file with the same
 * name meet in one row and reach MERGE state. scan_files drives intake through
 * process_arch_file/db_arch_entry and process_es_file/db_es_file_entry, then logs counts and
 * collected messages. Later, gen_new_completed_archs groups MERGE rows by arch_file_id and checks
 * the cached files on disk, while check_errors_n_send_notifyes reports rows left unmatched or
 * flagged. Static per-volume timestamps shared by all instances throttle cache purging, the
 * completion query and both periodic checks.
 */
using System.Collections.Generic;
using System;
using System.IO;
using Npgsql;
using ICSharpCode.SharpZipLib.GZip;
using ixvobex;

namespace cb_workflow
{
    /// <summary>
    /// One instance serves one volume and owns a fresh pair of cache folders chosen by the
    /// constructor. dir_scan_errors and dir_scan_warnings are never cleared by this class, so every
    /// write_scan_log_errors call logs all messages collected since construction.
    /// </summary>
    public class DeltaArchFilesFactory
    {

        /// <summary>
        /// Static run marks for the 4512 volume, shared by every instance in the process.
        /// DateTime.MinValue means the step has not yet run, and each throttled method decides for
        /// itself whether that first call only arms the timer or also does the work.
        /// </summary>
        protected static DateTime _rt_dt_4512_last_check_incomplete_files = DateTime.MinValue;
        protected static DateTime _rt_dt_4512_last_check_missed_files = DateTime.MinValue;
        protected static DateTime _rt_dt_4512_last_get_complete_archs = DateTime.MinValue;
        protected static DateTime _rt_dt_4512_last_clear_cache_dir = DateTime.MinValue;

        /// <summary>
        /// Same run marks for the 1459 volume, kept apart from the 4512 ones so the two volumes
        /// throttle independently.
        /// </summary>
        protected static DateTime _rt_dt_1459_last_check_incomplete_files = DateTime.MinValue;
        protected static DateTime _rt_dt_1459_last_check_missed_files = DateTime.MinValue;
        protected static DateTime _rt_dt_1459_last_get_complete_archs = DateTime.MinValue;
        protected static DateTime _rt_dt_1459_last_clear_cache_dir = DateTime.MinValue;
        /// <summary>
        /// Time of the latest non-empty gen_new_completed_archs result. It is set by any instance
        /// and reset to MinValue by get_1459_archseries_ready once that reports true.
        /// </summary>
        protected static DateTime _rt_dt_1459_last_was_new_archs = DateTime.MinValue;

        /// <summary>
        /// Supplies the volume_id that every query filters on or writes, the cache subfolder name
        /// and which set of static marks applies. The constructor overwrites this initial value.
        /// </summary>
        protected EDeltaArchVolumeType volume = EDeltaArchVolumeType.DA_VOL_1459_IN;
        /// <summary>
        /// Gives the quoted display name used in log and notification texts. Any value other than
        /// the two known volumes yields the "not available" marker.
        /// </summary>
        public static string EDeltaArchVolTypeToStr(EDeltaArchVolumeType vt)
        {
            if (vt == EDeltaArchVolumeType.DA_VOL_1459_IN) return "\"1459 (входящие)\"";

            if (vt == EDeltaArchVolumeType.DA_VOL_4512_IN) return "\"4512 (входящие)\"";

            return "Н/Д";
        }

        //Выделенные для работы с данным файлов-архивом каталоги
        protected string tmp_cache_es_files_dir = "";
        protected string tmp_cache_arch_files_dir = "";
        /// <summary>
        /// The paths are fixed by init_cahce_dir, but the folders are created lazily by
        /// get_tmp_cache_arch_files_dir and get_tmp_cache_es_files_dir. These flags record that the
        /// folder now exists, so creation runs once per instance.
        /// </summary>
        protected bool tmp_cache_es_files_dir_created = false;
        protected bool tmp_cache_arch_files_dir_created = false;


        //ошибки при сканирования каталогов
        protected List<string> dir_scan_errors = new List<string>();
        //предупреждения при сканирования каталогов
        protected List<string> dir_scan_warnings = new List<string>();
        /// <summary>
        /// Names the extraction subfolders inside the archive cache as six-digit numbers. It starts
        /// at 1 and only grows, so each archive handled by one instance gets its own folder
        /// (000001, 000002, ...).
        /// </summary>
        protected int local_arch_cnt = 1;

        /// <summary>
        /// Supplies the thresholds, periods and try limits read by the checks below. It is built
        /// here with its own settings and is not replaced anywhere in this class.
        /// </summary>
        protected RCDeltaArchConfig conf = new RCDeltaArchConfig();
        protected PsDb db_conn;

        protected RCWorkContext work_context;
        /// <summary>
        /// Recipients for check_errors_n_send_notifyes. While the list stays empty, a found problem
        /// is only logged and no notification goes out.
        /// </summary>
        protected List<RCNotify> notifyes_in_errors = new List<RCNotify>();
        /// <summary>
        /// The volume must be set before init_cahce_dir runs, because the cache subfolder and the
        /// static purge mark both depend on it. The constructor throws if the cache root folder
        /// cannot be created.
        /// </summary>
        public DeltaArchFilesFactory(PsDb _db_conn, string _prog_data_dir, RCWorkContext work_cont, EDeltaArchVolumeType _volume_type)
        {
            this.volume = _volume_type;
            this.db_conn = _db_conn;
            this.work_context = work_cont;
            init_cahce_dir(_prog_data_dir);
        }

        /// <summary>
        /// Stores the caller's list object itself rather than a copy, so later additions to that
        /// list are seen by check_errors_n_send_notifyes.
        /// </summary>
        public void set_notifications(List<RCNotify> not_list)
        {
            notifyes_in_errors = not_list;
        }
        /// <summary>
        /// Builds
        /// &lt;prog_data_dir&gt;\delta_in_cache\&lt;1459|4512&gt;\in_arch\&lt;time&gt;_&lt;guid&gt;
        /// and the matching in_es path for this instance. Separately, it purges old subfolders of
        /// in_arch and in_es at most once per 60 minutes per volume.
        /// </summary>
        protected void init_cahce_dir(string _prog_data_dir)
        {

            int max_cache_dir_lifetime_min = 60;

            bool need_files_clear = false;

            // The first instance of a volume in the process only sets the mark, and a later
            // instance purges once 60 minutes have passed. Example: the first instance at 10:00
            // sets the mark, one at 10:30 does nothing, and one at 11:01 purges and moves the mark
            // to 11:01.
            if (volume == EDeltaArchVolumeType.DA_VOL_1459_IN)
            {
                if (_rt_dt_1459_last_clear_cache_dir != DateTime.MinValue)
                {
                    if (_rt_dt_1459_last_clear_cache_dir.AddMinutes(max_cache_dir_lifetime_min) < DateTime.Now)
                    {
                        need_files_clear = true;
                        _rt_dt_1459_last_clear_cache_dir = DateTime.Now;
                    }
                }
                else
                {
                    _rt_dt_1459_last_clear_cache_dir = DateTime.Now;
                }
            }
            else if (volume == EDeltaArchVolumeType.DA_VOL_4512_IN)
            {
                if (_rt_dt_4512_last_clear_cache_dir != DateTime.MinValue)
                {
                    if (_rt_dt_4512_last_clear_cache_dir.AddMinutes(max_cache_dir_lifetime_min) < DateTime.Now)
                    {
                        need_files_clear = true;
                        _rt_dt_4512_last_clear_cache_dir = DateTime.Now;
                    }
                }
                else
                {
                    _rt_dt_4512_last_clear_cache_dir = DateTime.Now;
                }
            }


            // The GUID keeps two instances created within the same second from sharing a folder.
            // The time prefix orders the folders by creation time.
            string rnd_guid_id = base_utils.create_file_guid();

            string main_path = _prog_data_dir + "\\delta_in_cache";

            if (!System.IO.Directory.Exists(main_path))
            {
                Directory.CreateDirectory(main_path);
                if (!System.IO.Directory.Exists(main_path)) throw new SystemException("Не удалось инициализировать папку \"" + main_path + "\"");
            }

            // A volume other than 1459 or 4512 gets no subfolder, so its in_arch and in_es sit
            // directly under delta_in_cache.
            if (volume == EDeltaArchVolumeType.DA_VOL_1459_IN)
            {
                main_path += "\\1459";
            }

            if (volume == EDeltaArchVolumeType.DA_VOL_4512_IN)
            {
                main_path += "\\4512";
            }

            if (!System.IO.Directory.Exists(main_path))
            {
                Directory.CreateDirectory(main_path);
                if (!System.IO.Directory.Exists(main_path)) throw new SystemException("Не удалось инициализировать папку \"" + main_path + "\"");
            }

            string dt_pref = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_");

            // Only path strings are assigned here. Nothing under in_arch or in_es is created until
            // the first get_tmp_cache_*_dir call.
            tmp_cache_arch_files_dir = main_path + "\\in_arch\\" + dt_pref + rnd_guid_id;
            tmp_cache_es_files_dir = main_path + "\\in_es\\" + dt_pref + rnd_guid_id;


            // This is the age limit handed to clear_subfolder_older. This instance's own folders
            // do not exist yet at this point, so the purge cannot remove them.
            int min_life_time_cache_hours = 60;
            if (need_files_clear)
            {
                string err = "";
                // A failed purge is only logged as a warning, and construction continues.
                file_utils.clear_subfolder_older(main_path + "\\in_arch\\", min_life_time_cache_hours, "", out err);
                if (err != "") new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки временной папки для DeltaArchFactory", err).log();
                err = "";

                file_utils.clear_subfolder_older(main_path + "\\in_es\\", min_life_time_cache_hours, "", out err);
                if (err != "") new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки временной папки для DeltaArchFactory", err).log();
            }
        }

        /// <summary>
        /// Registers one ES name found inside an archive. If no row has this name, a new row is
        /// inserted in ARCH state. If the row is in FILE state, meaning the standalone file came
        /// first, the archive is attached and the row moves to MERGE. In any other state, the row
        /// is re-pointed at this archive, err_flag_arch_missing is cleared and dt_create is reset,
        /// while the state, dt_warning and warn_try_count stay as they are.
        /// </summary>
        protected void db_arch_entry(string source_dir, string arch_full_path, string short_es_file_name, Int64 arch_file_id, DateTime dt_n)
        {
            // This is the earliest moment the incomplete-files check may report the row. Example:
            // dt_n 10:00 with a threshold of 120 minutes gives 12:00.
            DateTime dt_warn = dt_n.AddMinutes(conf.incomplete_files_warn_treshold_min);

            // Matching uses the lower-cased name, so A.XML inside an archive and a.xml loaded
            // alone end up in the same row.
            string short_es_file_name_lc = short_es_file_name.ToLower();

            int file_id = 0;
            NpgsqlDataReader dr = null;
            db_conn.do_exec_query_par("SELECT file_id, state, arch_short_name FROM s_tmp_delta_arch_foiv_in " +
                "WHERE volume_id= " + ((int)volume).ToString() + " AND es_short_name_lc= :param01 ORDER BY file_id", new string[] { short_es_file_name_lc }, out dr);

            // The state stays NONE only when the query returns no row, and that is what selects
            // the insert branch.
            EDeltaArchElemState elem_state = EDeltaArchElemState.DA_STATE_TYPE_NONE;

            // When several rows share the name, the loop keeps overwriting, so the last row read,
            // which has the highest file_id, decides the branch.
            while (dr.Read())
            {
                elem_state = (EDeltaArchElemState)((int)dr["state"]);
                file_id = (int)dr["file_id"];
            }
            dr.Close();

            if (elem_state == EDeltaArchElemState.DA_STATE_TYPE_NONE)
            {
                // Row ids are drawn from the same sequence that process_arch_file uses for
                // arch_file_id values.
                file_id = (int)db_conn.get_seq_and_incr("s_tmp_delta_arch_foiv_in_seq", true);

                // arch_file_id ties together every ES name from one archive.
                // gen_new_completed_archs later groups rows by this value, and
                // db_arch_write_counters updates by it.
                db_conn.do_command_query_par("INSERT INTO s_tmp_delta_arch_foiv_in" +
                    "(file_id, arch_file_id, dt_create, dt_warning, volume_id, \"state\", es_short_name, es_short_name_lc, " +
                    " arch_short_name, arch_full_path, source_dir_path) " +
                    " VALUES(" + file_id.ToString() + "," + arch_file_id.ToString() + "," +
                    sql_utils.DateTime_ToSqlDateTimeStr(dt_n) + "," + sql_utils.DateTime_ToSqlDateTimeStr(dt_warn) + ","
                    + ((int)volume).ToString() + "," + ((int)EDeltaArchElemState.DA_STATE_TYPE_ARCH) + ",:param01, :param02, :param03, :param04, :param05)",
                    new string[] { short_es_file_name, short_es_file_name.ToLower(), Path.GetFileName(arch_full_path), arch_full_path, source_dir });
            }
            else if (elem_state == EDeltaArchElemState.DA_STATE_TYPE_FILE)
            {
                // Both halves are now present, so the row becomes MERGE, the only state
                // gen_new_completed_archs selects. The archive-missing flag is cleared so that an
                // earlier cache failure no longer excludes the row.
                db_conn.do_command_query_par("UPDATE s_tmp_delta_arch_foiv_in SET arch_file_id = " + arch_file_id.ToString() +
                    ",arch_short_name = :param01, arch_full_path = :param02, \"state\" = " + ((int)EDeltaArchElemState.DA_STATE_TYPE_MERGE).ToString() +
                    ", source_dir_path = :param03, err_flag_arch_missing=false, dt_create= " +
                    sql_utils.DateTime_ToSqlDateTimeStr(dt_n) + " WHERE file_id =" + file_id.ToString(),
                    new string[] { Path.GetFileName(arch_full_path), arch_full_path, source_dir }, false, false);
            }
            else
            {
                // The same name has arrived in another archive. Only the archive link, source
                // folder and dt_create move to the new archive.
                db_conn.do_command_query_par("UPDATE s_tmp_delta_arch_foiv_in SET arch_file_id = " + arch_file_id.ToString() +
                   ",arch_short_name = :param01, arch_full_path = :param02, source_dir_path = :param03, err_flag_arch_missing=false,  dt_create= " +
                    sql_utils.DateTime_ToSqlDateTimeStr(dt_n) + " WHERE file_id =" + file_id.ToString(),
                    new string[] { Path.GetFileName(arch_full_path), arch_full_path, source_dir }, false, false);
            }

        }

        /// <summary>
        /// Writes the total entry count and the count of mask-matching entries onto every row of
        /// the archive. check_arch_files_on_cache compares arch_es_f_count with the number of MERGE
        /// rows it actually grouped.
        /// </summary>
        protected void db_arch_write_counters(Int64 arch_file_id, int all_f_count, int all_es_count)
        {
            db_conn.do_command_query("UPDATE s_tmp_delta_arch_foiv_in SET arch_f_count=" + all_f_count.ToString() +
                ", arch_es_f_count = " + all_es_count.ToString() +
                " WHERE arch_file_id = " + arch_file_id.ToString());
        }

        /// <summary>
        /// Registers a standalone ES file that has already been copied into the ES cache, keyed
        /// like db_arch_entry with the last matching row winning. With no row, it inserts one in
        /// FILE state with dt_warning set. An ARCH row gets the file path, moves to MERGE and has
        /// the ES-missing flag cleared. Any other state only refreshes the path and source folder,
        /// keeping the state and dt_create.
        /// </summary>
        protected void db_es_file_entry(DateTime dtn, string source_dir, string full_es_cache_path)
        {
            // Example: a file loaded at 09:00 with a 60-minute threshold may first be reported as
            // waiting for its archive at 10:00.
            DateTime dt_warn = dtn.AddMinutes(conf.incomplete_files_warn_treshold_min);

            string es_name = Path.GetFileName(full_es_cache_path);
            string es_name_lc = es_name.ToLower();

            int file_id = 0;
            NpgsqlDataReader dr = null;
            db_conn.do_exec_query_par("SELECT file_id, state, arch_short_name FROM s_tmp_delta_arch_foiv_in " +
                "WHERE volume_id= " + ((int)volume).ToString() + " AND es_short_name_lc= :param01 ORDER BY file_id", new string[] { es_name_lc }, out dr);

            EDeltaArchElemState elem_state = EDeltaArchElemState.DA_STATE_TYPE_NONE;

            while (dr.Read())
            {
                elem_state = (EDeltaArchElemState)((int)dr["state"]);
                file_id = (int)dr["file_id"];
            }
            dr.Close();

            if (elem_state == EDeltaArchElemState.DA_STATE_TYPE_NONE)
            {

                file_id = (int)db_conn.get_seq_and_incr("s_tmp_delta_arch_foiv_in_seq", true);

                db_conn.do_command_query_par("INSERT INTO s_tmp_delta_arch_foiv_in" +
                    "(file_id,  dt_create, dt_warning, volume_id, \"state\", es_short_name, es_short_name_lc, es_full_path, source_dir_path) " +
                    " VALUES(" + file_id.ToString() + "," +
                    sql_utils.DateTime_ToSqlDateTimeStr(dtn) + "," + sql_utils.DateTime_ToSqlDateTimeStr(dt_warn) + ","
                    + ((int)volume).ToString() + "," + ((int)EDeltaArchElemState.DA_STATE_TYPE_FILE) + ",:param01, :param02, :param03, :param04)",
                    new string[] { es_name, es_name_lc, full_es_cache_path, source_dir });
            }
            else if (elem_state == EDeltaArchElemState.DA_STATE_TYPE_ARCH)
            { //есть архив без файла

                // The archive was registered first, so attaching the file completes the pair.
                db_conn.do_command_query_par("UPDATE s_tmp_delta_arch_foiv_in SET es_full_path  = :param01" +
                    ", \"state\" = " + ((int)EDeltaArchElemState.DA_STATE_TYPE_MERGE).ToString() +
                    ", source_dir_path = :param02, err_flag_es_missing = false" +
                    " WHERE file_id =" + file_id.ToString(), new string[] { full_es_cache_path, source_dir }, false, false);
            }
            else
            {
                db_conn.do_command_query_par("UPDATE s_tmp_delta_arch_foiv_in SET es_full_path= :param01, " +
                    " source_dir_path= :param02, err_flag_es_missing=false " +
                    " WHERE file_id =" + file_id.ToString(), new string[] { full_es_cache_path, source_dir }, false, false);
            }


        }

        /// <summary>
        /// Handles one archive. It locks the source, copies it into the archive cache, extracts
        /// every entry into a numbered subfolder, and then, in one transaction, registers each
        /// top-level extracted file matching an ES mask under a single new arch_file_id. An
        /// exception before the commit rolls the rows back, leaves the source in place, records the
        /// message in dir_scan_errors and returns false.
        /// </summary>
        protected bool process_arch_file(string full_arch_path, List<string> es_files_masks)
        {
            // One timestamp is used for all rows of this archive, so they share the same dt_create
            // and dt_warning.
            DateTime dtn = DateTime.Now;
            bool ret_ok = false;

            NpgsqlTransaction trans = null;

            try
            {
                String source_dir = Path.GetDirectoryName(full_arch_path);
                String source_file_name = Path.GetFileName(full_arch_path);

                string short_arch_path = Path.Combine(get_tmp_cache_arch_files_dir(), source_file_name);

                // If the source cannot be locked, for example because another process still holds
                // it, the archive is reported as busy and retried on a later scan.
                if (!file_utils.try_block_file(full_arch_path, 6))
                {
                    throw new SystemException("Файл " + full_arch_path + " занят другим процессом!");
                }

                // File.Copy without overwrite throws when the cache folder already holds a file of
                // that name. A second archive with the same name in one instance therefore ends in
                // an error entry.
                System.IO.File.Copy(full_arch_path, short_arch_path);

                // The post-increment means the first archive uses 000001 and leaves the counter at
                // 2.
                string tmp_files_path = get_tmp_cache_arch_files_dir() +
                   "\\" + this.local_arch_cnt++.ToString("D6");


                System.IO.Directory.CreateDirectory(tmp_files_path);

                var arch_reader = new CRMyArj(short_arch_path, true);

                List<string> file_names_inside;
                arch_reader.get_f_names(out file_names_inside, true);

                // An archive with no entries counts as an error rather than a warning, and nothing
                // reaches the database.
                if (file_names_inside.Count == 0)
                {
                    throw new Exception("Архив не содержит внутри файлов!");
                }

                int inside_files_cnt = file_names_inside.Count;
                int inside_es_files_cnt = 0;

                for (int i = 0; i < file_names_inside.Count; i++)
                {
                    // Entries are extracted by position, matching the order of the name list. Each
                    // destination comes from get_extract_dest_path, which throws for a name
                    // resolving outside tmp_files_path.
                    string dest_file = get_extract_dest_path(tmp_files_path, file_names_inside[i]);
                    arch_reader.extract_file_by_num(i, dest_file);
                }

                arch_reader.dispose();

                // The rows and counters written for this archive are committed together. The
                // finally block rolls back whenever trans is still set.
                trans = db_conn.begin_transaction(false);

                // One sequence value identifies the whole archive and is stored as arch_file_id on
                // every row it produces.
                Int64 arch_entry_id = db_conn.get_seq_and_incr("s_tmp_delta_arch_foiv_in_seq", true);

                for (int f_m = 0; f_m < es_files_masks.Count; f_m++)
                {

                    // Masks are applied only to the top level of the extraction folder. Entries
                    // extracted into subfolders are neither registered nor counted as ES.
                    String[] target_es_files = Directory.GetFiles(tmp_files_path, es_files_masks[f_m], SearchOption.TopDirectoryOnly);

                    for (int i = 0; i < target_es_files.Length; i++)
                    {
                        db_arch_entry(source_dir, short_arch_path,
                            Path.GetFileName(target_es_files[i]), arch_entry_id, dtn);
                        ++inside_es_files_cnt;
                    }
                }

                // With no matching ES entries, no row exists to hold the counters, so a warning is
                // recorded instead. The archive still counts as processed, and its source is
                // deleted after the commit.
                if (inside_es_files_cnt > 0)
                {
                    db_arch_write_counters(arch_entry_id, inside_files_cnt, inside_es_files_cnt);
                }
                else
                {
                    dir_scan_warnings.Add(DateTime.Now.ToShortTimeString() + " в архивном файле " + Path.GetFileName(full_arch_path) +
                        " - не найдены ЭС, удовлетворящие условиям обработки " + EDeltaArchVolTypeToStr(volume) +
                        ", полный путь к файлу:\r\n   " + full_arch_path);
                }


                db_conn.commit_transaction(trans);
                // trans is cleared right after the commit so that the finally block does not try
                // to roll back a committed transaction.
                trans = null;

                // The source is removed only after the commit. If this delete or the folder delete
                // below throws, the rows stay committed but the method returns false.
                File.Delete(full_arch_path);

                // Only the extraction folder is removed. The cached archive copy stays, because
                // its path is stored in the rows as arch_full_path.
                System.IO.Directory.Delete(tmp_files_path, true);


                ret_ok = true;

            }
            catch (Exception err)
            {
                // Only the time of day and the exception message are kept for the scan log.
                dir_scan_errors.Add(DateTime.Now.ToShortTimeString() + " ошибка обработки файла " + full_arch_path + ":\r\n    " + err.Message);
            }
            finally
            {
                if (trans != null)
                    db_conn.rollback_transaction(trans, true);
            }

            return ret_ok;
        }



        /// <summary>
        /// Handles one standalone ES file: lock it, copy it into the ES cache, register it through
        /// db_es_file_entry, then delete the source. There is no transaction, and the cached copy
        /// remains as the row's es_full_path. dt_n comes from scan_files, so all files of one pass
        /// share the same dt_create.
        /// </summary>
        protected bool process_es_file(DateTime dt_n, string full_es_path)
        {
            bool ret_ok = false;
            try
            {

                String source_dir = Path.GetDirectoryName(full_es_path);
                String source_file_name = Path.GetFileName(full_es_path);
                string short_es_path = Path.Combine(get_tmp_cache_es_files_dir(), source_file_name);

                if (!file_utils.try_block_file(full_es_path, 6))
                {
                    throw new SystemException("Файл " + full_es_path + " занят другим процессом!");
                }

                // As with archives, a second file of the same name within one instance fails here,
                // because the copy does not overwrite.
                System.IO.File.Copy(full_es_path, short_es_path);

                db_es_file_entry(dt_n, source_dir, short_es_path);

                // The source is removed only after its row is written. A failure before this point
                // leaves the file for the next scan.
                File.Delete(full_es_path);
                ret_ok = true;

            }
            catch (Exception err)
            {
                dir_scan_errors.Add(DateTime.Now.ToShortTimeString() + " ошибка обработки файла " + full_es_path + ":\r\n    " + err.Message);
            }
            return ret_ok;
        }

        /// <summary>
        /// One intake pass over a directory. Archives matching arch_files_prefixes are processed
        /// first, then standalone files matching es_files_masks, and then files matching
        /// es_del_files_masks are deleted without any record. Finally the success counts and all
        /// collected messages are logged.
        /// </summary>
        public void scan_files(string source_dir0, List<string> arch_files_prefixes, List<string> es_files_masks, List<string> es_del_files_masks)
        {

            string long_dir_str = "";
            string mask = "";
            // All three scans below search long_dir_str, the directory part split out of
            // source_dir0.
            file_utils.split_long_mask_for_short(source_dir0, out long_dir_str, out mask);

            int local_arch_count = 0;
            int local_es_count = 0;

            for (int m = 0; m < arch_files_prefixes.Count; m++)
            {
                String[] target_files = new string[0];
                // A missing directory yields an empty list instead of an exception, so that step
                // simply finds nothing.
                if (Directory.Exists(long_dir_str)) target_files = Directory.GetFiles(long_dir_str, arch_files_prefixes[m], SearchOption.TopDirectoryOnly);

                if (target_files.Length > 0)
                {
                    // local_arch_count counts only archives for which process_arch_file returned
                    // true.
                    for (int f_n = 0; f_n < target_files.Length; f_n++)
                        if (process_arch_file(target_files[f_n], es_files_masks)) local_arch_count++;
                }
            }

            // One timestamp is taken for every standalone file of this pass.
            DateTime dtn = DateTime.Now;
            for (int f_m = 0; f_m < es_files_masks.Count; f_m++)
            {
                String[] target_files = new string[0];
                if (Directory.Exists(long_dir_str)) target_files = Directory.GetFiles(long_dir_str, es_files_masks[f_m], SearchOption.TopDirectoryOnly);

                if (target_files.Length > 0)
                {
                    for (int f_n = 0; f_n < target_files.Length; f_n++)
                        if (process_es_file(dtn, target_files[f_n])) local_es_count++;
                }
            }


            for (int m = 0; m < es_del_files_masks.Count; m++)
            {
                String[] target_files = new string[0];
                if (Directory.Exists(long_dir_str)) target_files = Directory.GetFiles(long_dir_str, es_del_files_masks[m], SearchOption.TopDirectoryOnly);

                if (target_files.Length > 0)
                {
                    // These files leave no database trace. A delete failure here is not caught and
                    // escapes scan_files, which skips the log calls below.
                    for (int f_n = 0; f_n < target_files.Length; f_n++) File.Delete(target_files[f_n]);
                }
            }

            write_scan_log_report(local_arch_count, local_es_count);

            // Errors and warnings are written after the summary, in batches of at most 21 messages
            // each.
            write_scan_log_errors();
        }


        //проверяет наличие кэш файлов
        //ставит флаг ошибки для файла в бд
        protected bool check_arch_files_on_cache(DeltaArchElem arch_elem, bool write_log)
        {
            // Decides whether a grouped archive can be handed out. Its expected ES count must
            // equal the grouped rows and be non-zero, and the cached archive and every ES cache
            // file must exist. On any failure it returns false; on a file failure or an old count
            // mismatch it also flags all rows of the archive with dt_warning set 24 hours back.
            string arch_cache_path = arch_elem.arch_cache_path;

            bool take_anyway = false;
            bool take_anyway_with_flag = false;

            // take_anyway does not accept the archive. After three days a count mismatch flags the
            // rows, while a younger archive simply waits for more rows. Example: dt_create Monday
            // 10:00 is flagged from Thursday 10:00 on.
            if (arch_elem.dt_create != DateTime.MinValue && arch_elem.dt_create.AddDays(3) < DateTime.Now)
            {
                take_anyway = true; //принимаем в обработку не смотря на ошибки после 3-х дней ожидания
            }

            // A mismatch means that some names of the archive are not yet among the unflagged
            // MERGE rows, for instance because their standalone files have not arrived.
            if (arch_elem.num_elems_de_juro != arch_elem.es_files_ids.Count)
            {
                if (write_log)
                {
                    new REventTraceDisk("DELTA_CHECK - не соотв количества эл-тов в архиве, " + arch_cache_path, true);
                }
                if (take_anyway == false) return false;
                else
                {
                    take_anyway_with_flag = true;
                }
            }

            // A zero expected count is held back the same way as a mismatch, including the
            // three-day flagging.
            if (arch_elem.num_elems_de_juro == 0)
            {
                if (write_log)
                {
                    new REventTraceDisk("DELTA_CHECK - не соотв количества эл-тов в архиве, " + arch_cache_path, true);
                }
                if (take_anyway == false) return false;

                else
                {
                    take_anyway_with_flag = true;
                }
            }

            //Ставим флаг в бд об ошибке количества элементов в заархивированной выгрузке от Дельты
            if (take_anyway_with_flag)
            {
                // Setting dt_warning 24 hours in the past puts it below any current time, so the
                // next missing-files check picks these rows up at once.
                DateTime dt_warning = DateTime.Now.AddHours(-24);
                if (write_log)
                {
                    new REventTraceDisk("DELTA_CHECK - не соотв количества эл-тов в архиве - СТАВИМ флаг ошибки, " + arch_cache_path, true);
                }
                
                // Flagging every row of the archive removes the whole archive from the MERGE
                // selection in gen_new_completed_archs until a later intake clears the flag.
                db_conn.do_command_query("UPDATE s_tmp_delta_arch_foiv_in SET err_flag_arch_missing=true, dt_warning=" + sql_utils.DateTime_ToSqlDateTimeStr(dt_warning) +
                    " WHERE arch_file_id=" + arch_elem.arch_file_id, true, true);

                // The archive is still refused. The flag only stops it from being selected again
                // and lets it be reported.
                return false;
            }

            //проверим наличие на диске файлов
            bool was_arch_err = false;
            bool was_es_err = false;


            //check arch
            if (arch_elem.arch_cache_path == "")
            {
                was_arch_err = true;
            }
            else
            {
                try
                {
                    // An exception from the existence test is logged and treated the same as a
                    // missing archive.
                    if (!File.Exists(arch_elem.arch_cache_path))
                    {
                        was_arch_err = true; //ставим временный флаг отсутствия архива
                    }
                }
                catch (Exception ferr)
                {
                    new REvent(ferr).log();
                    was_arch_err = true;
                }
            }

            // ES files are checked only when the archive exists, so each call sets at most one of
            // the two flags.
            if (!was_arch_err)
            {

                //check content
                for (int f_n = 0; f_n < arch_elem.es_files_ids.Count; f_n++)
                {
                    try
                    {
                        // An empty path means no es_full_path was stored for that row.
                        if (arch_elem.es_files_pathes[f_n] != "")
                        {
                            if (!File.Exists(arch_elem.es_files_pathes[f_n]))
                            {
                                was_es_err = true; //ставим временный флаг отсутствия файла ЭС
                            }
                        }
                        else
                        {
                            was_es_err = true; //не внесен в список или пути к файлу
                        }
                    }
                    catch (Exception ferr)
                    {
                        new REvent(ferr).log();
                        was_es_err = true;
                    }

                    // The scan stops at the first missing ES file, since one is enough to flag the
                    // archive.
                    if (was_es_err)
                        break;
                }

            }

            if (was_arch_err || was_es_err)
            {
                if (write_log)
                {
                    new REventTraceDisk("DELTA_CHECK - не найдены файлы в кэше, " + arch_cache_path, true);
                }
                // The 24-hour backdating matches the count-mismatch branch, so flagged archives
                // are reported by the next check_location_missed_files_n_archs run.
                DateTime dt_warning = DateTime.Now.AddHours(-24);
                if (was_arch_err) db_conn.do_command_query("UPDATE s_tmp_delta_arch_foiv_in SET err_flag_arch_missing=true, dt_warning=" + sql_utils.DateTime_ToSqlDateTimeStr(dt_warning) +
                    " WHERE arch_file_id=" + arch_elem.arch_file_id, true, true);
                if (was_es_err) db_conn.do_command_query("UPDATE s_tmp_delta_arch_foiv_in SET err_flag_es_missing=true, dt_warning=" + sql_utils.DateTime_ToSqlDateTimeStr(dt_warning) +
                    " WHERE arch_file_id=" + arch_elem.arch_file_id, true, true);
                return false;
            }
            else
            {
                return true;
            }
        }


        /// <summary>
        /// Returns up to arch_limit archives for this volume whose rows are all MERGE and
        /// unflagged. Rows are grouped by arch_file_id in ascending id order, and groups failing
        /// check_arch_files_on_cache are dropped. The query runs at most every 30 seconds per
        /// volume, and a throttled call returns an empty list. For 1459, the first call in the
        /// process only sets the mark and returns empty. For 4512, the first call sets the mark and
        /// proceeds.
        /// </summary>
        public List<DeltaArchElem> gen_new_completed_archs(int arch_limit)
        {
            List<DeltaArchElem> task_packs = new List<DeltaArchElem>();

            if (volume == EDeltaArchVolumeType.DA_VOL_1459_IN)
            {
                if (_rt_dt_1459_last_get_complete_archs != DateTime.MinValue)
                {
                    // Example: a run at 10:00:00 blocks further calls until 10:00:30. A call at
                    // 10:00:31 runs and moves the mark to that time.
                    if (_rt_dt_1459_last_get_complete_archs.AddSeconds(30) > DateTime.Now)
                    {
                        return task_packs;
                    }
                    else
                    {
                        _rt_dt_1459_last_get_complete_archs = DateTime.Now;//не чаще раза в 30 секунд
                    }
                }
                else
                {
                    _rt_dt_1459_last_get_complete_archs = DateTime.Now;//не чаще раза в 30 секунд
                    return task_packs;
                }
            }

            if (volume == EDeltaArchVolumeType.DA_VOL_4512_IN)
            {
                if (_rt_dt_4512_last_get_complete_archs != DateTime.MinValue)
                {
                    if (_rt_dt_4512_last_get_complete_archs.AddSeconds(30) > DateTime.Now)
                    {
                        return task_packs;
                    }
                    else
                    {
                        _rt_dt_4512_last_get_complete_archs = DateTime.Now;//не чаще раза в 30 секунд
                    }
                }
                else
                {
                    _rt_dt_4512_last_get_complete_archs = DateTime.Now;//не чаще раза в 30 секунд
                }
            }
            DateTime max_dt = DateTime.MinValue;

            NpgsqlDataReader dr = null;
            // Ordering by arch_file_id keeps each archive's rows adjacent, which the grouping loop
            // below relies on.
            db_conn.do_exec_query("SELECT * FROM s_tmp_delta_arch_foiv_in " +
                "WHERE \"state\"=" + ((int)EDeltaArchElemState.DA_STATE_TYPE_MERGE).ToString() + " AND " +
                " (NOT err_flag_es_missing) AND (NOT err_flag_arch_missing) AND volume_id = " + ((int)volume).ToString() + " AND arch_file_id IS NOT NULL" +
                " ORDER BY arch_file_id, file_id", out dr, true, true);

            // last_arch_file_id starts at 0, so the first row with a non-zero id opens the first
            // group.
            Int64 last_arch_file_id = 0;
            Int64 arch_file_id = 0;
            DeltaArchElem darch_work_elem = null;

            while (dr.Read())
            {
                arch_file_id = (int)dr["arch_file_id"];
                // On an id change, the finished group is added if there is room. Once arch_limit
                // groups are held, the loop stops and discards the finished group. Example with
                // limit 2 and ids 5,7,9,11: group 5 is added at 7, group 7 at 9, and at 11 the
                // loop breaks, dropping 9.
                if (arch_file_id != last_arch_file_id)
                {
                    if (darch_work_elem != null)
                    {
                        if (task_packs.Count < arch_limit)
                        {
                            task_packs.Add(darch_work_elem);
                        }
                        else
                        {
                            break;
                        }
                    }

                    darch_work_elem = new DeltaArchElem();
                }


                if (darch_work_elem != null)
                {

                    darch_work_elem.arch_file_id = arch_file_id;
                    // The archive-level fields are overwritten by every row of the group, so the
                    // last row's values remain. max_dt ends as the dt_create of the last row read
                    // and is used only in the trace line.
                    darch_work_elem.dt_create = (DateTime)dr["dt_create"];
                    max_dt = darch_work_elem.dt_create;

                    if (dr["arch_short_name"] != DBNull.Value) darch_work_elem.arch_short_f_name = dr["arch_short_name"] as string;
                    if (dr["arch_full_path"] != DBNull.Value) darch_work_elem.arch_cache_path = dr["arch_full_path"] as string;

                    // The count is assigned only when the column holds a value. Otherwise
                    // num_elems_de_juro keeps whatever the new element started with.
                    if (dr["arch_es_f_count"] != DBNull.Value) darch_work_elem.num_elems_de_juro = (int)dr["arch_es_f_count"];

                    string es_f_name = dr["es_short_name"] as string;
                    string es_cached_f_name_path = "";
                    Int64 file_id = ((int)dr["file_id"]);
                    if (dr["es_full_path"] != DBNull.Value) es_cached_f_name_path = dr["es_full_path"] as string;

                    // These three lists stay index-aligned. check_arch_files_on_cache walks
                    // es_files_pathes using the indexes of es_files_ids.
                    darch_work_elem.es_files_ids.Add(file_id);
                    darch_work_elem.es_files_pathes.Add(es_cached_f_name_path);
                    darch_work_elem.es_files_short_names.Add(es_f_name);
                }


                last_arch_file_id = arch_file_id;
            }
            dr.Close();

            // The group still open when the rows ran out is added here, subject to the same limit.
            if (darch_work_elem != null && task_packs.Count < arch_limit)
            {
                task_packs.Add(darch_work_elem);
            }

            int cnt_errs = 0;
            for (int t = 0; t < task_packs.Count; t++)
            {
                // A failed archive is replaced by null and compacted out below. Disk trace logging
                // in the check is switched on only for the 4512 volume.
                if (!check_arch_files_on_cache(task_packs[t], volume == EDeltaArchVolumeType.DA_VOL_4512_IN))
                {
                    task_packs[t] = null;
                    cnt_errs++;
                }
            }

            if (volume == EDeltaArchVolumeType.DA_VOL_4512_IN)
                new REventTraceDisk("DELTA_CHECK - найдено структур " + task_packs.Count.ToString() + ", ошибок - " + cnt_errs.ToString() + " last_date_time=" + max_dt.ToString(), true);

            List<DeltaArchElem> nl = new List<DeltaArchElem>();

            // When every archive failed, an empty list returns early and the completion mark is
            // not touched. With only some failures, the nulls are filtered out.
            if (cnt_errs == task_packs.Count && cnt_errs > 0)
            {
                return nl;
            }
            else if (cnt_errs > 0)
            {
                for (int t = 0; t < task_packs.Count; t++)
                {
                    if (task_packs[t] != null) nl.Add(task_packs[t]);
                }
                task_packs = nl;
            }




            //пишем признак того, что выгрузка вида deta in uploaded
            add_completed_archs_results_statistics(task_packs.Count > 0, volume);

            return task_packs;
        }



        /// <summary>
        /// Moves _rt_dt_1459_last_was_new_archs to now when a result was non-empty. An empty result
        /// leaves the mark unchanged.
        /// </summary>
        protected static void add_completed_archs_results_statistics(bool was_new_archs, EDeltaArchVolumeType _vol_type)
        {

            if (was_new_archs) _rt_dt_1459_last_was_new_archs = DateTime.Now;
        }




        /// <summary>
        /// Reports true once results have stopped arriving for
        /// get_complete_archs_period_wait_ok_min minutes, then resets the mark so the next true
        /// needs new archives. Example with a 10-minute wait: last archives at 12:00, calls at
        /// 12:05 get false, a call at 12:11 gets true, and later calls get false.
        /// </summary>
        public bool get_1459_archseries_ready()
        {
            if (_rt_dt_1459_last_was_new_archs == DateTime.MinValue)
            {
                return false; //no new packs
            }
            else if (_rt_dt_1459_last_was_new_archs.AddMinutes(conf.get_complete_archs_period_wait_ok_min) > DateTime.Now)
            {
                return false; //wait more
            }

            _rt_dt_1459_last_was_new_archs = DateTime.MinValue;//сбросили признак (single shot)
            return true;
        }

        //формирует текст о проблемах
        protected string get_scan_missing_error_string(List<DateTime> dt_arch_loads, List<string> arch_names)
        {

            // Builds the notification body for archives whose cached files were missing, one
            // numbered line per archive with its load time. dt_arch_loads and arch_names are read
            // pairwise by index.
            string s = "Уважаемый сотрудник банка. В рамках обработки отчетности " + EDeltaArchVolTypeToStr(volume) + " при сканировании файлов ЭС а также архивных файлов " +
                "выгруженных из ПО \"Дельта\" были обнаружены ошибки:\r\n";
            int err_indx = 1;

            for (int i = 0; i < arch_names.Count; i++)
            {
                s = s + "   " + (err_indx++) + ": архивный файл " + arch_names[i] +
                    " (дата загрузки в систему " + dt_arch_loads[i].ToString("yyyy-MM-dd HH:mm:ss") +
                    ") не может быть обработан - не найдены файлы в кэше на диске;\r\n";
            }

            return s;
        }

        protected string get_scan_error_string(List<DateTime> dt_arch_loads, List<string> arch_names, List<DateTime> dt_es_loads, List<string> es_names)
        {

            // Builds the body for unmatched rows. Archives waiting for their ES files come first,
            // then standalone ES files waiting for their archive, with numbering continuing across
            // both parts.
            string s = "Уважаемый сотрудник банка. В рамках обработки отчетности " + EDeltaArchVolTypeToStr(volume) + " при сканировании файлов ЭС а также архивных файлов " +
                "выгруженных из ПО \"Дельта\" были обнаружены ошибки:\r\n";

            int err_indx = 1;

            for (int i = 0; i < arch_names.Count; i++)
            {
                s = s + "   " + (err_indx++) + ": архивный файл " + arch_names[i] +
                    " (дата загрузки в систему " + dt_arch_loads[i].ToString("yyyy-MM-dd HH:mm:ss") +
                    ") до сих пор ожидает загрузки связанных с ним файлов ЭС (в виде отдельных файлов)!\r\n";
            }

            if (es_names.Count > 0)
            {
                // The heading starts with "also" only when archive lines were already written
                // above it.
                if (arch_names.Count > 0)
                {
                    s = s + "\r\nТакже обнаружены отдельно загруженные файлы ЭС, для которых не были загружены связанные архивные файлы:\r\n";
                }
                else
                {
                    s = s + "\r\nОбнаружены отдельно загруженные файлы ЭС, для которых не были загружены связанные архивные файлы:\r\n";
                }


                int not_to_write = 0;
                // At most 200 ES lines are written. Example: 250 names give 200 lines plus a
                // closing note about 50 more.
                if (es_names.Count > 200)
                {
                    not_to_write = es_names.Count - 200;
                }


                for (int i = 0; i < es_names.Count - not_to_write; i++)
                {
                    s = s + "   " + (err_indx++) + ": файл ЭС " + es_names[i] +
                        " (дата загрузки в систему " + dt_es_loads[i].ToString("yyyy-MM-dd HH:mm:ss") + ") до сих пор ожидает загрузки связанныго с ним архивного файла!\r\n";
                }

                if (not_to_write > 0)
                {
                    s += "Также обнаружено ещё " + not_to_write.ToString() + " подобных ошибок...";
                }
            }


            return s;
        }


        //метод отправки почты
        public void check_errors_n_send_notifyes()
        {
            // Runs both periodic checks. Each one that finds rows builds a message, sends it to
            // every recipient when the SMTP notifier is on, and always logs it as a warning. The
            // lists are shared, but each check clears the lists it fills before reading, and the
            // lists are only used when that check returns true.
            List<DateTime> dt_arch_loads = new List<DateTime>();
            List<DateTime> dt_es_loads = new List<DateTime>();
            List<string> archs_names = new List<string>();
            List<string> es_names = new List<string>();

            if (check_incomplete_files_n_archs(dt_arch_loads, archs_names, dt_es_loads, es_names))
            {
                string msg = get_scan_error_string(dt_arch_loads, archs_names, dt_es_loads, es_names);

                //отправим уведомление
                RCSmtpNoterConfig noter_conf = (new RCLocalDbConfig(db_conn).get_current_smtp_noter_config());
                // The notifier configuration is read anew for each message. When notifications are
                // off, only the "cannot send" warning and the message itself are logged.
                if (!noter_conf.noter_on)
                {
                    new REventContext(work_context, ELogLevel.UA_LOG_WARN, "Не можем отправить уведомление, так как отправка уведомлений выключена", "Не можем отправить уведомление, так как отправка уведомлений выключена").log();
                }
                else
                {
                    for (int i = 0; i < notifyes_in_errors.Count; i++)
                    {
                        notifyes_in_errors[i].try_send_basic_notify(noter_conf, msg);
                    }

                }

                new REventContext(work_context, ELogLevel.UA_LOG_WARN,
                    EDeltaArchVolTypeToStr(volume) + ": обнаружены ошибки обработки входных файлов...", msg).log();
            }

            if (check_location_missed_files_n_archs(dt_arch_loads, archs_names))
            {
                string msg = get_scan_missing_error_string(dt_arch_loads, archs_names);

                //отправим уведомление
                RCSmtpNoterConfig noter_conf = (new RCLocalDbConfig(db_conn).get_current_smtp_noter_config());

                if (!noter_conf.noter_on)
                {
                    new REventContext(work_context, ELogLevel.UA_LOG_WARN, "Не можем отправить уведомление, так как отправка уведомлений выключена", "Не можем отправить уведомление, так как отправка уведомлений выключена").log();
                }
                else
                {
                    for (int i = 0; i < notifyes_in_errors.Count; i++)
                    {
                        notifyes_in_errors[i].try_send_basic_notify(noter_conf, msg);
                    }

                }

                new REventContext(work_context, ELogLevel.UA_LOG_WARN,
                    EDeltaArchVolTypeToStr(volume) + ": обнаружены ошибки обработки входных файлов...", msg).log();
            }
        }

        /// <summary>
        /// Finds rows still waiting for their other half: ARCH rows, reported once per
        /// arch_file_id, and FILE rows, each reported individually. A row qualifies when its
        /// dt_warning has passed and its warn_try_count is below max_warning_notify_count. Every
        /// reported row then gets dt_warning pushed forward and warn_try_count raised, so each row
        /// is reported at most max_warning_notify_count times. The check runs at most every
        /// check_incomplete_files_period_min per volume, and the first call only arms the timer.
        /// </summary>
        protected bool check_incomplete_files_n_archs(List<DateTime> dt_arch_loads, List<string> archs_names, List<DateTime> dt_es_loads, List<string> es_names)
        {
            bool found_things = false;

            if (volume == EDeltaArchVolumeType.DA_VOL_1459_IN)
            {
                if (_rt_dt_1459_last_check_incomplete_files != DateTime.MinValue)
                {
                    if (_rt_dt_1459_last_check_incomplete_files.AddMinutes(conf.check_incomplete_files_period_min) > DateTime.Now)
                    {
                        return false;
                    }
                    else
                    {
                        _rt_dt_1459_last_check_incomplete_files = DateTime.Now;
                    }
                }
                else
                {
                    _rt_dt_1459_last_check_incomplete_files = DateTime.Now;
                    return false;
                }
            }
            else if (volume == EDeltaArchVolumeType.DA_VOL_4512_IN)
            {
                if (_rt_dt_4512_last_check_incomplete_files != DateTime.MinValue)
                {
                    if (_rt_dt_4512_last_check_incomplete_files.AddMinutes(conf.check_incomplete_files_period_min) > DateTime.Now)
                    {
                        return false;
                    }
                    else
                    {
                        _rt_dt_4512_last_check_incomplete_files = DateTime.Now;
                    }
                }
                else
                {
                    _rt_dt_4512_last_check_incomplete_files = DateTime.Now;
                    return false;
                }
            }

            // The lists are cleared only when the check actually runs, so a throttled call leaves
            // them as they were but returns false.
            dt_arch_loads.Clear();
            archs_names.Clear();
            dt_es_loads.Clear();
            es_names.Clear();

            NpgsqlDataReader dr = null;
            DateTime dt_next_warning = DateTime.Now;
            db_conn.do_exec_query("SELECT arch_file_id, arch_short_name, dt_create, dt_warning FROM s_tmp_delta_arch_foiv_in " +
                "WHERE \"state\"=" + ((int)EDeltaArchElemState.DA_STATE_TYPE_ARCH).ToString() + " AND dt_warning < " + sql_utils.DateTime_ToSqlDateTimeStr(dt_next_warning) +
                " AND volume_id=" + ((int)volume).ToString() + " AND warn_try_count < " + conf.max_warning_notify_count.ToString() +
                " AND arch_file_id IS NOT NULL AND arch_short_name IS NOT NULL " +
                " ORDER BY arch_file_id   ", out dr, true, true);

            List<Int64> archs_to_upd = new List<long>();
            Int64 last_id = 0;
            Int64 cur_id = 0;

            // Archive rows are reduced to one entry per arch_file_id by comparing with the
            // previous id, which relies on the ORDER BY. The update below still reaches every row
            // of the archive, because it filters by arch_file_id.
            while (dr.Read())
            {
                cur_id = (int)dr["arch_file_id"];
                if (cur_id != last_id)
                {
                    archs_to_upd.Add(cur_id);

                    dt_arch_loads.Add((DateTime)dr["dt_create"]);
                    archs_names.Add(dr["arch_short_name"] as string);
                    found_things = true;
                }
                last_id = cur_id;
            }
            dr.Close();

            List<Int64> files_to_upd = new List<long>();
            db_conn.do_exec_query("SELECT file_id, es_short_name, dt_create FROM s_tmp_delta_arch_foiv_in " +
               " WHERE \"state\"=" + ((int)EDeltaArchElemState.DA_STATE_TYPE_FILE).ToString() + " AND dt_warning < " + sql_utils.DateTime_ToSqlDateTimeStr(dt_next_warning) +
               " AND volume_id=" + ((int)volume).ToString() + " AND warn_try_count < " + conf.max_warning_notify_count.ToString() +
               "  ORDER BY file_id    ", out dr, true, true);

            while (dr.Read())
            {
                files_to_upd.Add((int)dr["file_id"]);

                dt_es_loads.Add((DateTime)dr["dt_create"]);
                es_names.Add(dr["es_short_name"] as string);
                found_things = true;
            }
            dr.Close();

            //обновляем счетчики

            dt_next_warning = dt_next_warning.AddHours(conf.incomplete_files_warn_period_hour);
            // Ids are updated only after both readers are closed. Example: with
            // incomplete_files_warn_period_hour 24, a row reported at 09:00 can appear again no
            // earlier than 09:00 the next day.
            for (int i = 0; i < archs_to_upd.Count; i++)
            {
                db_conn.do_command_query("UPDATE s_tmp_delta_arch_foiv_in SET dt_warning = " +
                    sql_utils.DateTime_ToSqlDateTimeStr(dt_next_warning) + ", warn_try_count = warn_try_count+1 WHERE arch_file_id = " + archs_to_upd[i].ToString(), true, true);
            }

            for (int i = 0; i < files_to_upd.Count; i++)
            {
                db_conn.do_command_query("UPDATE s_tmp_delta_arch_foiv_in SET dt_warning = " +
                    sql_utils.DateTime_ToSqlDateTimeStr(dt_next_warning) + ", warn_try_count = warn_try_count+1 WHERE  file_id = " + files_to_upd[i].ToString(), true, true);
            }

            return found_things;
        }

        /// <summary>
        /// Reports archives whose MERGE rows carry either missing-file flag and whose dt_warning
        /// has passed. It uses the same once-per-id grouping, try-count limit and dt_warning push
        /// as check_incomplete_files_n_archs, with missing_files_warn_period_hour as the push and
        /// check_missing_files_period_min as the throttle. The first call per volume only arms the
        /// timer.
        /// </summary>
        protected bool check_location_missed_files_n_archs(List<DateTime> dt_arch_loads, List<string> archs_names)
        {
            bool found_things = false;

            if (volume == EDeltaArchVolumeType.DA_VOL_1459_IN)
            {
                if (_rt_dt_1459_last_check_missed_files != DateTime.MinValue)
                {
                    if (_rt_dt_1459_last_check_missed_files.AddMinutes(conf.check_missing_files_period_min) > DateTime.Now)
                    {
                        return false;
                    }
                    else
                    {
                        _rt_dt_1459_last_check_missed_files = DateTime.Now;
                    }
                }
                else
                {
                    _rt_dt_1459_last_check_missed_files = DateTime.Now;
                    return false;
                }
            }

            else if (volume == EDeltaArchVolumeType.DA_VOL_4512_IN)
            {
                if (_rt_dt_4512_last_check_missed_files != DateTime.MinValue)
                {
                    if (_rt_dt_4512_last_check_missed_files.AddMinutes(conf.check_missing_files_period_min) > DateTime.Now)
                    {
                        return false;
                    }
                    else
                    {
                        _rt_dt_4512_last_check_missed_files = DateTime.Now;
                    }
                }
                else
                {
                    _rt_dt_4512_last_check_missed_files = DateTime.Now;
                    return false;
                }

            }

            dt_arch_loads.Clear();
            archs_names.Clear();
            NpgsqlDataReader dr = null;
            // The current time serves both as the cutoff for dt_warning and as the base for the
            // next warning time.
            DateTime dt_next_warning = DateTime.Now;
            db_conn.do_exec_query("SELECT arch_file_id, arch_short_name, dt_create, dt_warning FROM s_tmp_delta_arch_foiv_in " +
                " WHERE \"state\"=" + ((int)EDeltaArchElemState.DA_STATE_TYPE_MERGE).ToString() +
                " AND dt_warning < " + sql_utils.DateTime_ToSqlDateTimeStr(dt_next_warning) +
                " AND arch_file_id IS NOT NULL AND arch_short_name IS NOT NULL AND (err_flag_arch_missing OR err_flag_es_missing) AND volume_id=" + ((int)volume).ToString() +
                " AND warn_try_count < " + conf.max_warning_notify_count.ToString() +
                "  ORDER BY arch_file_id   ", out dr, true, true);

            List<Int64> archs_to_upd = new List<long>();
            Int64 last_id = 0;
            Int64 cur_id = 0;

            while (dr.Read())
            {
                cur_id = (int)dr["arch_file_id"];
                if (cur_id != last_id)
                {
                    archs_to_upd.Add(cur_id);

                    dt_arch_loads.Add((DateTime)dr["dt_create"]);
                    archs_names.Add(dr["arch_short_name"] as string);
                    found_things = true;
                }
                last_id = cur_id;
            }
            dr.Close();

            //обновляем счетчики
            dt_next_warning = dt_next_warning.AddHours(conf.missing_files_warn_period_hour);
            // Every row of a reported archive gets the new dt_warning and a higher try count,
            // including rows without a flag.
            for (int i = 0; i < archs_to_upd.Count; i++)
            {
                db_conn.do_command_query("UPDATE s_tmp_delta_arch_foiv_in SET dt_warning = " +
                    sql_utils.DateTime_ToSqlDateTimeStr(dt_next_warning) + ", warn_try_count = warn_try_count+1 WHERE arch_file_id = " + archs_to_upd[i].ToString(), true, true);
            }
            return found_things;
        }

        /// <summary>
        /// Logs one summary event per scan, and only when at least one archive or standalone file
        /// was processed successfully.
        /// </summary>
        protected void write_scan_log_report(int arch_cnt, int es_cnt)
        {
            if ((arch_cnt + es_cnt) > 0)
            {
                string ts = "Обработаны новые файлы в режиме совместимости Дельта, поток - " + EDeltaArchVolTypeToStr(volume);
                string msg = ts + "\r\n" + "Обработано архивных файлов со снятым КА - " + arch_cnt.ToString() + " шт.\r\n";
                msg += "Обработано одиночных файлов ЭС - " + es_cnt.ToString();
                new REventContext(work_context, ts + "...", msg).log();
            }
        }

        /// <summary>
        /// Logs one warning event holding a numbered list of the given messages. An empty list logs
        /// nothing.
        /// </summary>
        protected void write_scan_log_errors(List<string> local_errors)
        {
            if (local_errors.Count == 0) return;

            string ts = "При обработке файлов в режиме совм.Дельта возникли ошибки - " + local_errors.Count.ToString();
            string msg = ts + "\r\n" + "Входной поток - " + EDeltaArchVolTypeToStr(volume) + "\r\n";

            for (int i = 0; i < local_errors.Count; i++)
            {
                msg += "    " + (i + 1).ToString() + "  " + local_errors[i] + "\r\n";
            }

            new REventContext(work_context, ELogLevel.UA_LOG_WARN, ts + "...", msg).log();
        }


        /// <summary>
        /// Same layout as the error overload, with a warnings title.
        /// </summary>
        protected void write_scan_log_warnings(List<string> local_errors)
        {
            if (local_errors.Count == 0) return;

            string ts = "При обработке файлов в режиме совм.Дельта возникли предупреждения - " + local_errors.Count.ToString();
            string msg = ts + "\r\n" + "Входной поток - " + EDeltaArchVolTypeToStr(volume) + "\r\n";

            for (int i = 0; i < local_errors.Count; i++)
            {
                msg += "    " + (i + 1).ToString() + "  " + local_errors[i] + "\r\n";
            }

            new REventContext(work_context, ELogLevel.UA_LOG_WARN, ts + "...", msg).log();
        }

        /// <summary>
        /// Splits the collected messages into events of at most 21 lines, because a batch is
        /// flushed when it already holds more than 20 before the next add. Example: 45 errors give
        /// batches of 21, 21 and 3.
        /// </summary>
        protected void write_scan_log_errors()
        {
            List<string> ls = new List<string>();
            List<string> lw = new List<string>();

            for (int i = 0; i < dir_scan_errors.Count; i++)
            {
                if (ls.Count > 20)
                {
                    write_scan_log_errors(ls);
                    ls = new List<string>();
                }
                ls.Add(dir_scan_errors[i]);
            }
            write_scan_log_errors(ls);

            for (int i = 0; i < dir_scan_warnings.Count; i++)
            {
                if (lw.Count > 20)
                {
                    write_scan_log_warnings(lw);
                    lw = new List<string>();
                }
                lw.Add(dir_scan_warnings[i]);
            }
            write_scan_log_warnings(lw);
        }

        /// <summary>
        /// Resolves an archive entry name under base_dir and rejects any result outside it.
        /// Example: "sub\x.xml" returns base_dir\sub\x.xml, while "..\x.xml" or an absolute name
        /// throws. The trailing separator keeps a sibling folder such as base_dir2 from passing the
        /// prefix test.
        /// </summary>
        private static string get_extract_dest_path(string base_dir, string entry_name)
        {
            string base_full = Path.GetFullPath(base_dir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string dest = Path.GetFullPath(Path.Combine(base_full, entry_name));
            // The comparison ignores case, so a difference only in letter case does not reject an
            // entry.
            if (!dest.StartsWith(base_full, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("Недопустимое имя файла в архиве: " + entry_name);
            }
            return dest;
        }

        /// <summary>
        /// Creates the folder only on the first request. CreateDirectory also builds the missing
        /// in_arch parent and any folders above it.
        /// </summary>
        protected string get_tmp_cache_arch_files_dir()
        {
            if (tmp_cache_arch_files_dir_created == false)
            {
                System.IO.Directory.CreateDirectory(tmp_cache_arch_files_dir);
                tmp_cache_arch_files_dir_created = true;
            }

            return tmp_cache_arch_files_dir;
        }

        /// <summary>
        /// Same lazy creation for the ES cache folder, including its in_es parent.
        /// </summary>
        protected string get_tmp_cache_es_files_dir()
        {
            if (tmp_cache_es_files_dir_created == false)
            {
                System.IO.Directory.CreateDirectory(tmp_cache_es_files_dir);
                tmp_cache_es_files_dir_created = true;
            }

            return tmp_cache_es_files_dir;
        }


    }//клас
}//neamespace
