/*
 * Ingests incoming transport archives for the 1459 exchange, loads their contents into the
 * database through Doc1459DbFactory, and collects logging and e-mail notification data for the
 * run. A caller builds one instance per run, which creates fresh working folders, registers
 * subscribers with set_notify_list, and then calls process_next_arch for each archive file or
 * cached delta entry. process_next_arch either unpacks a transport archive and sends each inner
 * file to process_in_esdt or process_in_uv, or hands a cached delta entry straight to
 * process_in_esdt. Those methods fill the instance's lists of events, errors, receipt messages and
 * archive names, and set two change flags. After processing, final_check bumps database sequences
 * for the flagged changes, send_notifications sends what was collected, and clear_tmp_dirs removes
 * the per-run temporary folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography.X509Certificates;

using Npgsql;
using ixvobex;

namespace cb_workflow
{
    /// <summary>
    /// Holds per-run state: working folder paths, the accumulated notification lists and the change
    /// flags, so one instance should serve one scan run.
    /// </summary>
    class Cb1459InContextScan
    {
        /// <summary>
        /// Used in two ways below: as the largest number of per-file errors an archive may have and
        /// still be loaded, and as the offset and length used when cutting a date out of an archive
        /// name.
        /// </summary>
        public const int DT_ARCH_MARGIN_NUMBER = 10;
        
        /// <summary>
        /// Set by process_in_uv when a loaded receipt has bit 1024 or 2048 set and a non-zero
        /// emsg_root_id; read by final_check to bump the closed and tr_out sequences.
        /// </summary>
        protected bool change_tr_out_closed_state; 
        /// <summary>
        /// Set by process_in_esdt after archive files are recorded; read by final_check to bump the
        /// inbox sequence.
        /// </summary>
        protected bool change_inbox_state; 
        protected PsDb db_conn;
        protected RCFts1459Config f_conf;
        protected Doc1459DbFactory db_factory;

        protected RCWorkContext wc;
        /// <summary>
        /// Passed unchanged to db_load_cb_uv for each receipt this instance loads.
        /// </summary>
        protected uint in_epvv_mode;

        /// <summary>
        /// For each line of the list file, copies the template XML into the target folder under the
        /// name "SF" plus the line from its third character on, e.g. "AB123" gives "SF123".
        /// File.Copy is called without overwrite, so an existing target name throws, and a line
        /// shorter than two characters throws in Substring.
        /// </summary>
        public static void generate_sf_files()
        {
            string[] guids = File.ReadAllLines(@"D:\temp\sf_source\files.txt");
            string dir = @"D:\1459work\_from_fts_source\source_dt\001_sf\";
            string template_f_path = @"d:\temp\sf_source\SF10005030_140122_3016734_2_3292_0000_220000008598.xml";
            for(int i = 0; i < guids.Length; i++)
            {
                string n_fn = "SF" + guids[i].Substring(2);
                File.Copy(template_f_path, Path.Combine(dir, n_fn));
            }
        }

        protected string dir_dt_in = "";
        protected string dir_tmp_tran_in = "";
        
        /// <summary>
        /// Reads the current 1459 configuration, which controls archive signature checking, before
        /// creating the working folders and the factory for incoming documents.
        /// </summary>
        public Cb1459InContextScan(PsDb db_c, string prog_dir, RCWorkContext _wc, uint _inv_epvv_mode)
        {
            wc = _wc;
            db_conn = db_c;
            f_conf = new RCLocalDbConfig(db_c).get_current_fts1459_config();

            init_dirs(prog_dir);
            db_factory = new Doc1459DbFactory(db_conn, EDocIOType.DOC_IN);
            
            in_epvv_mode = _inv_epvv_mode;
        }
        
        /// <summary>
        /// Creates "&lt;prog dir&gt;\1459" plus two folders for this run, each named with a
        /// timestamp and a fresh file guid so repeated or parallel runs do not share extraction
        /// space. in_dt receives archive contents; _tmp_tran_in_ receives copies of transport
        /// archives and their extracted entries. Each creation is followed by an existence check
        /// that throws SystemException, so the constructor fails rather than continuing without
        /// folders.
        /// </summary>
        protected void init_dirs(string _prog_data_dir)
        {
            string guid_str = base_utils.create_file_guid();
            string base_dir = _prog_data_dir + "\\1459";
            string date_str = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_");
            if (!Directory.Exists(base_dir))
                Directory.CreateDirectory(base_dir);

            if (!Directory.Exists(base_dir))
                throw new SystemException("Не удалось инициализировать папку \"" + base_dir + "\"");

            dir_dt_in = base_dir + @"\in_dt\" + date_str + guid_str;
            dir_tmp_tran_in = base_dir + @"\_tmp_tran_in_" + date_str + guid_str;
            Directory.CreateDirectory(dir_dt_in);
            Directory.CreateDirectory(dir_tmp_tran_in);

            if (!Directory.Exists(dir_dt_in))
                throw new SystemException("Не удалось инициализировать папку \"" + dir_dt_in + "\"");
            if (!Directory.Exists(dir_tmp_tran_in))
                throw new SystemException("Не удалось инициализировать временную папку \"" + dir_tmp_tran_in + "\"");


            // Only subfolders of in_dt are aged out here; the _tmp_tran_in_ folder is removed by
            // clear_tmp_dirs instead.
            check_and_clear_old_cache_dirs(base_dir);
        }

        /// <summary>
        /// Passes 20 as the age limit to file_utils.clear_subfolder_older; a non-empty report is
        /// logged as a warning and never aborts initialisation.
        /// </summary>
        static protected void check_and_clear_old_cache_dirs(string base_dir)
        {
            string report;
            file_utils.clear_subfolder_older(base_dir + @"\in_dt\", 20, "", out report);
            if (report != "")
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки временной папки для 1459", report).log();
        }

        /// <summary>
        /// Deletes this run's transport folder recursively, including extracted entries; the in_dt
        /// folder is left for the age cleanup of later runs.
        /// </summary>
        public void clear_tmp_dirs()
        {
            Directory.Delete(dir_tmp_tran_in, true);
        }

        /// <summary>
        /// Rejects archive entry names that resolve outside base_dir. The base gets exactly one
        /// trailing separator so a sibling such as "in_dt_x" cannot pass the prefix test. Example:
        /// base "C:\w\in", entry "..\a.xml" resolves to "C:\w\a.xml", which does not start with
        /// "C:\w\in\", so it throws.
        /// </summary>
        private static void check_extract_path(string base_dir, string dest_path, string entry_name)
        {
            string base_full = Path.GetFullPath(base_dir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string dest_full = Path.GetFullPath(dest_path);
            if (!dest_full.StartsWith(base_full, StringComparison.OrdinalIgnoreCase))
                throw new Exception("Недопустимое имя файла внутри архива: " + entry_name);
        }

        /// <summary>
        /// Runs Doc1459FindEmptys over the window from one month before now to one day after now.
        /// </summary>
        public static void run_alg_db_emptyes(PsDb db_conn)
        {
            DateTime dtFrom = DateTime.Now;
            DateTime dtTo = DateTime.Now;

            dtFrom = dtFrom.AddMonths(-1);
            dtTo = dtTo.AddDays(1);

            Doc1459FindEmptys check_empty_algo = new Doc1459FindEmptys(dtFrom, dtTo, db_conn);
            check_empty_algo.run_alg();
        }

        ///////////////////
        /////////////// Final actions !
        public void final_check()
        {
            // Call after all archives are processed; each flag only marks that at least one change
            // happened, so every sequence is incremented at most once per call.
            if (change_inbox_state) db_conn.get_seq_and_incr("s_1459_inbox_state_seq", true);
            if (change_tr_out_closed_state)
            {
                db_conn.get_seq_and_incr("s_1459_closed_state_seq", true);
                db_conn.get_seq_and_incr("s_1459_tr_out_state_seq", true);
            }
        }

        /// <summary>
        /// When notifications are switched off it logs one warning and returns before anything
        /// else, so the collected archive events are not logged either.
        /// </summary>
        public void send_notifications()
        {
            RCSmtpNoterConfig smtp_conf = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();
            if (!smtp_conf.noter_on)
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_USER, "Не можем отправить уведомление, так как отправка уведомлений выключена", "").log();

                return;
            }

            // The scan events gathered by process_in_esdt are logged here, at notification time,
            // rather than as each archive loads.
            for (int i = 0; i < all_in_arch_events.Count; i++)
                all_in_arch_events[i].log();
            // Error subscribers are only called when signal_note_err recorded at least one entry;
            // receipt subscribers below are called every time, even with empty lists.
            if (errors_data.Count > 0)
            {
                for (int i = 0; i < notyfies.Count; i++)
                    if (notyfies[i].not_sub_type == RCNotify1459Type.NOTIFY_FTS_1459_IN_ERR)
                        notyfies[i].try_send_notify(smtp_conf, errors_data);
            }

            for (int i = 0; i < notyfies.Count; i++)
                if (notyfies[i].not_sub_type == RCNotify1459Type.NOTIFY_FTS_1459_IN_KVIT_INFO)
                {
                    notyfies[i].try_send_notify(smtp_conf, in_uv_messages, in_uv_was_error_flags);
                    notyfies[i].try_send_notify_closed_fts_archs(smtp_conf, uv_closed_fts_arch_names);
                }

            // Notify
            if (in_fts_arch_names.Count > 0)
            {
                for (int i = 0; i < notyfies_in_fts_archs.Count; i++)
                    notyfies_in_fts_archs[i].try_send_notify(smtp_conf, in_fts_arch_names, in_fts_arch_es_counts);
            }
        }

        

        /// <summary>
        /// Loads one archive's DT/SF files either from a cached delta entry (delta_arch_elem
        /// non-null, files already prepared, no signature, decrypt or unzip steps) or from an
        /// archive file that is checked, unpacked and decrypted here. Returns false with err_msg
        /// when the archive is rejected as a whole; individual file failures up to
        /// DT_ARCH_MARGIN_NUMBER are logged and noted against svk_arch_name while the rest still
        /// loads. On success esdt_id receives the database id and the run's event and archive-name
        /// lists are extended.
        /// </summary>
        protected bool process_in_esdt(string source_f_name,
                                        DeltaArchElem delta_arch_elem,
                                         RCSignaContext sgn_context, RCSignaConf s_conf, out string err_msg, out long esdt_id, DateTime load_date_time, string svk_arch_name)
        {
            esdt_id = 0;
            err_msg = "";

            string src_arch_fn = "";
            List<string> es_pathes = new List<string>();
            // Maps an upper-case data file name to its detached signature path; a data file found
            // in this map skips the attached-signature check below.
            SortedList <string, string> sing_pathes_by_es = new SortedList<string, string>();

            if (delta_arch_elem != null)
            {
                // In delta mode the cached archive path replaces source_f_name, so that path is
                // what gets recorded in the database.
                source_f_name = delta_arch_elem.arch_cache_path;
                src_arch_fn = delta_arch_elem.arch_short_f_name;

                for (int i = 0; i < delta_arch_elem.es_files_pathes.Count; i++)
                {
                    // One missing cached file rejects the whole delta entry and marks it through
                    // set_error_missing_flags.
                    if (!File.Exists(delta_arch_elem.es_files_pathes[i]))
                    {
                        delta_arch_elem.set_error_missing_flags(db_conn);

                        err_msg = "Не найден файл в локальном кэше - " + delta_arch_elem.es_files_pathes[i];
                        return false;
                    }

                    // Signature names map to their data file name: "DT1.sign" becomes "DT1", which
                    // has no extension and so becomes "DT1.XML"; "DT1.XML.sig" becomes "DT1.XML".
                    if (Path.GetExtension(delta_arch_elem.es_files_pathes[i]).ToLower() == ".sign" || Path.GetExtension(delta_arch_elem.es_files_pathes[i]).ToLower() == ".sig")
                    {
                        string base_fn = Path.GetFileNameWithoutExtension(delta_arch_elem.es_files_pathes[i]).ToUpper();
                        if (string.IsNullOrEmpty(Path.GetExtension(base_fn)))
                            base_fn += ".XML";
                        sing_pathes_by_es[base_fn] = delta_arch_elem.es_files_pathes[i];
                        continue;
                    }

                    es_pathes.Add(delta_arch_elem.es_files_pathes[i]);
                }

            }
            else
            {
                src_arch_fn = Path.GetFileName(source_f_name);

                //////////////////////////////////////
                /// check fts arch sign
                /// 
                string tmp_f_path = "";
                {
                    try
                    {
                        // Works on a sibling copy named "<name>_000<ext>": check_file_KA writes
                        // the checked output there, or the archive is copied unchanged when the
                        // configuration turns the archive signature check off. The original file
                        // is never modified.
                        tmp_f_path = Path.Combine(Path.GetDirectoryName(source_f_name), Path.GetFileNameWithoutExtension(source_f_name) + "_000" + Path.GetExtension(source_f_name));
                        File.Delete(tmp_f_path);
                        if (f_conf.check_in_fts_arch_signature_sign)                                
                            sgn_context.check_file_KA(source_f_name, tmp_f_path, s_conf);
                        else
                            File.Copy(source_f_name, tmp_f_path);
                    }
                    catch (SystemException ex)
                    {
                        err_msg = "Ошибка проверки КА " + src_arch_fn + " - " + ex.Message;
                        return false;
                    }
                }

                try
                {
                    // Entries are extracted into this run's in_dt folder; a name already present
                    // there is placed in a new guid-named subfolder instead of overwriting, and
                    // both candidate paths go through check_extract_path.
                    CRMyArj arj = new CRMyArj(tmp_f_path, true);
                    List<string> arch_fnames;
                    arj.get_f_names(out arch_fnames, true);
                    if (arch_fnames.Count == 0)
                        throw new Exception("Архив не содержит внутри файлов!");

                    for (int i = 0; i < arch_fnames.Count; i++)
                    {
                        string dest_e_fpath = dir_dt_in + "\\" + arch_fnames[i];
                        check_extract_path(dir_dt_in, dest_e_fpath, arch_fnames[i]);
                        if (File.Exists(dest_e_fpath))
                        {
                            dest_e_fpath = dir_dt_in + "\\" + base_utils.create_file_guid();
                            Directory.CreateDirectory(dest_e_fpath);
                            dest_e_fpath = dest_e_fpath + "\\" + arch_fnames[i];
                            check_extract_path(dir_dt_in, dest_e_fpath, arch_fnames[i]);
                        }

                        arj.extract_file_by_num(i, dest_e_fpath);

                        // Same signature-name mapping as in the delta branch, applied to the
                        // extracted path.
                        if (Path.GetExtension(arch_fnames[i]).ToLower() == ".sign" || Path.GetExtension(arch_fnames[i]).ToLower() == ".sig")
                        {
                            string base_fn = Path.GetFileNameWithoutExtension(arch_fnames[i]).ToUpper();
                            if (string.IsNullOrEmpty(Path.GetExtension(base_fn)))
                                base_fn += ".XML";
                            sing_pathes_by_es[base_fn] = dest_e_fpath;
                            continue;
                        }

                        es_pathes.Add(dest_e_fpath);
                    }
                    // dispose is only reached on success; any exception above jumps to the catch
                    // that rejects the archive.
                    arj.dispose();
                }
                catch (Exception ex)
                {
                    err_msg = "Ошибка распаковки архива " + src_arch_fn + " - " + ex.Message;
                    return false;
                }
            }

            List<REvent> new_events = new List<REvent>();
            List<string> tr_errors = new List<string>();
            int es_counter = 0;

            // Only names recognised as DT or SF count toward es_counter and get decrypt and gunzip
            // in place; other files are kept without those steps. es_counter is incremented before
            // any check, so a DT file that later fails still counts.
            for (int i = 0; i < es_pathes.Count; i++)
            {
                string es_ext = Path.GetExtension(es_pathes[i]).ToUpper();
                string es_short_name = Path.GetFileName(es_pathes[i]).ToUpper();
                bool need_es_decr_unzip = false;
                if (Doc1459DbFactory.is_file_input_DT(es_short_name) ||
                    Doc1459DbFactory.is_file_input_SF(es_short_name))
                {
                    es_counter++;
                    need_es_decr_unzip = true;
                }

                string err_in_file = "";

                //////// decrypt
                ///
                if (delta_arch_elem != null)
                    need_es_decr_unzip = false;
                if (need_es_decr_unzip)
                {
                    if (!sgn_context.decrypt_file_sconf_no_exc(out err_in_file, es_pathes[i], es_pathes[i], s_conf))
                    {
                        string msg = "В процессе обработки файла " + Path.GetFileName(es_pathes[i]) + " из архивного файла " + src_arch_fn + " произошла ошибка";
                        string msg_long_in_file = msg + ": " + err_in_file;
                        tr_errors.Add(msg_long_in_file);
                        new_events.Add(new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, msg, msg_long_in_file));
                        // RemoveAt with i-- keeps the loop index on the next element after the
                        // failed path is dropped.
                        es_pathes.RemoveAt(i--);
                        continue;
                    }

                    ///////// unpack GZIP
                    ///
                    if (!RCRuleOperationGUNZIP.gzip_unpack_msg(es_pathes[i], es_pathes[i], ref err_in_file))
                    {
                        string msg = "В процессе обработки файла " + Path.GetFileName(es_pathes[i]) + " из архивного файла " + src_arch_fn + " произошла ошибка";
                        string msg_long_in_file = msg + ": " + err_in_file;
                        tr_errors.Add(msg_long_in_file);
                        new_events.Add(new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, msg, msg_long_in_file));
                        es_pathes.RemoveAt(i--);
                        continue;
                    }
                }

                // A file without a detached signature must carry its own, which
                // check_file_KA_no_exc verifies in place; delta entries skip this check.
                bool need_es_decr_check = false;
                string es_file_base_name = Path.GetFileNameWithoutExtension(es_short_name);
                if (!sing_pathes_by_es.ContainsKey(es_short_name))
                {
                    need_es_decr_check = true;
                }

                if (delta_arch_elem != null)
                {
                    need_es_decr_check = false;
                }

                if (need_es_decr_check && !sgn_context.check_file_KA_no_exc(out err_in_file, es_pathes[i], es_pathes[i], s_conf))
                {
                    // A RES file that fails this check is neither removed nor recorded as an
                    // error, so it is still loaded below.
                    if (!es_short_name.StartsWith("RES"))    //// Хак для кривой sign RES
                    {
                        string msg = "В процессе обработки файла " + Path.GetFileName(es_pathes[i]) + " из архивного файла " + src_arch_fn + " произошла ошибка";
                        string msg_long_in_file = msg + ": " + err_in_file;
                        tr_errors.Add(msg_long_in_file);
                        new_events.Add(new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, msg, msg_long_in_file));
                        es_pathes.RemoveAt(i--);
                    }
                }
            }

            // More than DT_ARCH_MARGIN_NUMBER failed files (11 or more) rejects the archive with
            // the first error; an archive with no DT/SF names at all is rejected even if nothing
            // failed. Example: 3 DT files with 1 decrypt failure gives 1 error and es_counter 3,
            // so loading continues with the other 2.
            if (tr_errors.Count > DT_ARCH_MARGIN_NUMBER || es_counter == 0)
            {
                if (tr_errors.Count > 0)
                {
                    err_msg = tr_errors[0];
                    return false;
                }
                else
                {
                    err_msg = "В архивном файле " + src_arch_fn + " не было найдено ЭС(DT) файлов!";
                    return false;
                }
            }

            // new_events and tr_errors are always appended together, so index i refers to the same
            // failure in both.
            for (int i = 0; i < new_events.Count; i++)
            {
                new_events[i].log();
                signal_note_err(tr_errors[i], svk_arch_name);
            }

            ///////////////////////////////
            /// АРХИВ 
            List<Doc1459Requistes> esdt_info = new List<Doc1459Requistes>();
            List<Doc1459Requistes> sf_info = new List<Doc1459Requistes>();
            
            // Each remaining file is paired with its detached signature path, or "" when it has
            // none.
            for (int i = 0; i < es_pathes.Count; i++)
            {
                string short_fname = Path.GetFileName(es_pathes[i]).ToUpper();
                string sing_path = "";
                if (sing_pathes_by_es.ContainsKey(short_fname))
                    sing_path = sing_pathes_by_es[short_fname];
                esdt_info.Add(new Doc1459Requistes(es_pathes[i], sing_path));
            }

            // The transaction is committed even when db_load_arch_files returns 0; setting t to
            // null after commit means the finally block only rolls back when an exception is
            // thrown before the commit, and that exception still propagates to the caller.
            NpgsqlTransaction t = db_conn.begin_transaction(false);
            bool result = true;
            try
            {

                esdt_id = db_factory.db_load_arch_files(esdt_info,
                                                         sf_info,
                                                         source_f_name,
                                                         load_date_time); 


                if (esdt_id == 0)
                {
                    err_msg = "Ошибка добавления в БД архива " + Path.GetFileName(source_f_name);
                    result = false;
                }

                db_conn.commit_transaction(t);
                t = null;
                ////////////// Добавляем события
                int dt_fts_cnt = 0;

                // For each list, one scan event is added listing every file (with its backup
                // folder when set); the event gets the error flag when any file's proc_status has
                // bit 2 or 4 set. dt_fts_cnt takes the first non-zero tr_fts_cnt across both
                // lists.
                if (result && esdt_info.Count > 0)
                {
                    string[] arch_short_n = new string[esdt_info.Count];
                    bool was_any_error = false;
                    for (int i = 0; i < esdt_info.Count; i++)
                    {
                        if (dt_fts_cnt == 0)
                            dt_fts_cnt = esdt_info[i].tr_fts_cnt;

                        if (esdt_info[i].f_path_backup != "")
                            arch_short_n[i] = Path.Combine(esdt_info[i].f_path_backup, esdt_info[i].short_f_name);
                        else
                            arch_short_n[i] = esdt_info[i].short_f_name;

                        if ((esdt_info[i].proc_status & 2u) > 0 ||
                            (esdt_info[i].proc_status & 4u) > 0)
                            was_any_error = true;
                    }
                    all_in_arch_events.Add(new REvent1459ScanIn(arch_short_n, Path.GetFileName(source_f_name), wc));
                    if (was_any_error)
                        all_in_arch_events[all_in_arch_events.Count - 1].set_err_flag();
                    all_in_arch_events[all_in_arch_events.Count - 1].is_dt_files = true;


                    change_inbox_state = true;
                }

                // sf_info starts empty here; this block only adds an event when entries are
                // present after db_load_arch_files returns.
                if (result && sf_info.Count > 0)
                {
                    string[] arch_short_n = new string[sf_info.Count];
                    bool was_any_error = false;
                    for (int i = 0; i < sf_info.Count; i++)
                    {
                        if (dt_fts_cnt == 0)
                            dt_fts_cnt = sf_info[i].tr_fts_cnt;

                        if (sf_info[i].f_path_backup != "")
                            arch_short_n[i] = Path.Combine(sf_info[i].f_path_backup, sf_info[i].short_f_name);
                        else
                            arch_short_n[i] = sf_info[i].short_f_name;
                        if ((sf_info[i].proc_status & 2u) > 0 ||
                            (sf_info[i].proc_status & 4u) > 0)
                            was_any_error = true;
                    }

                    all_in_arch_events.Add(new REvent1459ScanIn(arch_short_n, Path.GetFileName(source_f_name), wc));
                    if (was_any_error)
                        all_in_arch_events[all_in_arch_events.Count - 1].set_err_flag();
                    all_in_arch_events[all_in_arch_events.Count - 1].is_sf_files = true;

                    change_inbox_state = true;
                }

                // The archive is announced to archive-info subscribers only when some file
                // reported a non-zero tr_fts_cnt.
                if (dt_fts_cnt > 0)
                {
                    in_fts_arch_names.Add(src_arch_fn);
                    in_fts_arch_es_counts.Add(dt_fts_cnt);
                }
            }
            finally { if (t != null) db_conn.rollback_transaction(t, true); }
            return result;
        }

        
        /// <summary>
        /// Keeps only RCNotifyFts1459 entries and sorts them by subtype: error and receipt
        /// subscribers into notyfies, archive-info subscribers into notyfies_in_fts_archs. Other
        /// types and subtypes are skipped, and each call appends, so calling twice registers
        /// subscribers twice.
        /// </summary>
        public void set_notify_list(List<RCNotify> not_list)
        {
            for (int i = 0; i < not_list.Count; i++)
            {
                RCNotifyFts1459 cur_rep = not_list[i] as RCNotifyFts1459;

                if (cur_rep != null)
                {
                    if (cur_rep.not_sub_type == RCNotify1459Type.NOTIFY_FTS_1459_IN_ERR ||
                        cur_rep.not_sub_type == RCNotify1459Type.NOTIFY_FTS_1459_IN_KVIT_INFO)
                        notyfies.Add(cur_rep);
                    if (cur_rep.not_sub_type == RCNotify1459Type.NOTIFY_FTS_1459_IN_DT_INFO)
                        notyfies_in_fts_archs.Add(cur_rep);

                }
            }
        }

        


        /// <summary>
        /// Loads one receipt file: verifies its signature unless skipped, copies it to the DT or SF
        /// output folder by document type, stores it in the database and records the message for
        /// receipt notifications. Returns false with err_msg on a signature or database failure.
        /// </summary>
        protected bool process_in_uv(string source_f_name,
                                         RCSignaContext sgn_context, RCSignaConf s_conf, out string err_msg, out long doc_id, string dest_dir_dt, string dest_dir_sf)
        {
            doc_id = 0;
            err_msg = "";

            string base_name = Path.GetFileName(source_f_name);
            {
                // step 2 - check sign
                try
                {
                    string sign_file = source_f_name + ".sign";
                    string sign_file_2 = source_f_name + ".sig";

                    bool need_check_sign = true;

                    // A detached .sign or .sig next to the file, or a missing signing context or
                    // configuration, skips the attached-signature check. Note that the existence
                    // test uses the lower-cased path.
                    if (File.Exists(sign_file.ToLower())) need_check_sign = false;
                    if (File.Exists(sign_file_2.ToLower())) need_check_sign = false;
                    if (s_conf == null || sgn_context==null) need_check_sign = false;

                    if (need_check_sign &&
                        !sgn_context.check_file_KA(source_f_name, source_f_name, s_conf))
                        throw new SystemException("сертификат не найден в справочнике либо файл не подписан!");
                }
                catch (SystemException ex)
                {
                    err_msg = "Ошибка проверки КА " + base_name + " - " + ex.Message;
                    return false;
                }
            }

            // step 1 - load and prepare from metadata
            Doc1459Requistes uv_info = new Doc1459Requistes(source_f_name, "");

            // A copy goes only to the folder matching the type, and only when that folder argument
            // is non-empty.
            if (uv_info.doc_type == EDoc1459InternalType.DOC_TYPE_1459_UV_CB_TRAN)
                if (dest_dir_dt != "")
                    file_utils.safe_copy_file_to_dir_warn(source_f_name, dest_dir_dt, 1, false);
            if (uv_info.doc_type == EDoc1459InternalType.DOC_TYPE_1459_UV_CB_TRAN_SF)
                if (dest_dir_sf != "")
                    file_utils.safe_copy_file_to_dir_warn(source_f_name, dest_dir_sf, 1, false);



            // step 2 - load to database
            string generated_f_path = "";
            List<string> affected_fts_arch_names = new List<string>();
            // On success the factory also returns the name of the outgoing archive this receipt
            // answers and the incoming archive names it completes.
            if (!db_factory.db_load_cb_uv(uv_info, out err_msg, out doc_id, out generated_f_path, out affected_fts_arch_names, in_epvv_mode))
            {
                err_msg = base_name + " - " + err_msg;
                return false;
            }


            string info_msg = "Получено уведомление Банка России на отправленный ранее архив - " +
                              generated_f_path + ", результат: " +
                              uv_info.precheck_short;
            // The receipt counts as negative only when proc_status equals exactly 2048; that same
            // test chooses the warning or info log below.
            signal_note_in_kvit(uv_info.f_path_backup, info_msg, uv_info.proc_status == 2048u);
            signal_note_fts_archs_completed(affected_fts_arch_names);

            if ((uv_info.proc_status & 2048u) > 0 && uv_info.emsg_root_id > 0)
                change_tr_out_closed_state = true;
            if ((uv_info.proc_status & 1024u) > 0 && uv_info.emsg_root_id > 0)
                change_tr_out_closed_state = true;

            if (uv_info.proc_status == 2048u)
                new REventContext(wc, ELogLevel.UA_LOG_WARN, "1459: Получено отрицательное уведомление на архив - " + generated_f_path, info_msg).log();
            else
                new REventContext(wc, ELogLevel.UA_LOG_INFO, "1459: Получено положительное уведомление на архив - " + generated_f_path, info_msg).log();

            return true;
        }

        /// <summary>
        /// Parallel lists: in_fts_arch_names[i] pairs with in_fts_arch_es_counts[i], and
        /// in_uv_messages[i] with in_uv_was_error_flags[i]; each pair is appended together so the
        /// indexes stay aligned for send_notifications.
        /// </summary>
        protected List<string> in_fts_arch_names = new List<string>();
        protected List<int> in_fts_arch_es_counts = new List<int>();
        protected List<string> in_uv_messages = new List<string>();
        protected List<bool> in_uv_was_error_flags = new List<bool>();
        protected List<string> uv_closed_fts_arch_names = new List<string>();

        /// <summary>
        /// Error text grouped by upper-cased source file name, filled by signal_note_err.
        /// </summary>
        protected SortedList<string, string> errors_data = new SortedList<string, string>(); 
        /// <summary>
        /// Several errors for the same file are joined with CRLF under one key. Example: "A.ARJ"
        /// then "a.arj" both map to "A.ARJ" and give "err1\r\nerr2".
        /// </summary>
        public void signal_note_err(string error_report, string source_in_file)
        {
            source_in_file = source_in_file.ToUpper();
            if (errors_data.ContainsKey(source_in_file))
            {
                errors_data[source_in_file] = errors_data[source_in_file] + "\r\n" + error_report;
            }
            else
                errors_data[source_in_file] = error_report;
        }

        public void signal_note_fts_archs_completed(List<string> fts_arch_names)
        {
            for (int i = 0; i < fts_arch_names.Count; i++)
                uv_closed_fts_arch_names.Add(fts_arch_names[i]);
        }

        /// <summary>
        /// The backup path is appended to the message only when one is known; the message and its
        /// error flag are stored at the same index.
        /// </summary>
        public void signal_note_in_kvit(string backup_full_f_path, string info_msg, bool was_error_kvit)
        {
            if (backup_full_f_path != "")
                info_msg = info_msg + "\r\nфайл квитанции выложен по пути: " + backup_full_f_path;

            in_uv_messages.Add(info_msg);
            in_uv_was_error_flags.Add(was_error_kvit);
        }

        protected List<RCNotifyFts1459> notyfies = new List<RCNotifyFts1459>();
        protected List<RCNotifyFts1459> notyfies_in_fts_archs = new List<RCNotifyFts1459>();

        protected List<REvent1459ScanIn> all_in_arch_events = new List<REvent1459ScanIn>();

        /// <summary>
        /// Finds a date in an archive name without extension and returns it, or DateTime.Now when
        /// no candidate is found. It scans each position that leaves at least 9 characters for
        /// "_20" or ".20". First it tries the 8 characters after the separator with
        /// read_date_time_type4; if that fails, it tries 10 characters with read_date_time_type3.
        /// After a successful date it reads an HHmm time starting DT_ARCH_MARGIN_NUMBER (8-char
        /// date) or 12 (10-char date) characters after the separator, i.e. skipping one more
        /// character. Example: "ARC_20240115_1030" matches at index 3; if type4 accepts "20240115",
        /// the time comes from index 13, "1030", giving 10:30.
        /// </summary>
        protected DateTime get_load_dt_from_fts_arch(string short_name_woe)
        {
            DateTime load_dt = DateTime.Now;
            for (int i = 0; i <= short_name_woe.Length - 9; i++)
            {
                string rest_name = short_name_woe.Substring(i);
                if (rest_name.Length >= 9)
                {
                    if (rest_name.StartsWith("_20") || rest_name.StartsWith("."+"20"))
                    {
                        string dt1 = rest_name.Substring(1, 8);
                        string dt2 = "";
                        if (rest_name.Length >= DT_ARCH_MARGIN_NUMBER + 1)
                            dt2 = rest_name.Substring(1, DT_ARCH_MARGIN_NUMBER);
                        int year_tmp = 0;
                        if (int.TryParse(dt1.Substring(0, 4), out year_tmp))
                        {
                            load_dt = xml_utils.read_date_time_type4(dt1);
                            if (load_dt != DateTime.MinValue &&
                                        i + DT_ARCH_MARGIN_NUMBER < short_name_woe.Length)
                            {
                                 // Попытаемся отрезать время
                                 string tm = short_name_woe.Substring(i + DT_ARCH_MARGIN_NUMBER);
                                 // Only the first four characters are tried; a time needs hh < 24
                                 // and mm < 60, otherwise the scan continues and a later match may
                                 // replace load_dt.
                                 if (tm.Length > 4)
                                     tm = tm.Substring(0, 4);
                                 if (tm.Length == 4)
                                 {
                                     int hh = 0; int mm = 0;
                                     if (int.TryParse(tm.Substring(0, 2), out hh) &&
                                         int.TryParse(tm.Substring(2, 2), out mm) &&
                                         hh < 24 && mm < 60)
                                     {
                                         load_dt += new TimeSpan(hh, mm, 0);
                                         return load_dt;
                                     }
                                 }
                            }
                            else if (load_dt == DateTime.MinValue && dt2.Length >= DT_ARCH_MARGIN_NUMBER)
                            {
                                // Reached only when the 8-character parse failed; if this one also
                                // fails, load_dt stays at that failed result unless a later
                                // position overwrites it.
                                load_dt = xml_utils.read_date_time_type3(dt2);
                                if (load_dt != DateTime.MinValue &&
                                            i + 12 < short_name_woe.Length)
                                {
                                    // Попытаемся отрезать время

                                    string tm = short_name_woe.Substring(i + 12);
                                    if (tm.Length > 4)
                                        tm = tm.Substring(0, 4);
                                    if (tm.Length == 4)
                                    {
                                        int hh = 0; int mm = 0;
                                        if (int.TryParse(tm.Substring(0, 2), out hh) &&
                                            int.TryParse(tm.Substring(2, 2), out mm) &&
                                            hh < 24 && mm < 60)
                                        {
                                            load_dt += new TimeSpan(hh, mm, 0);
                                            return load_dt;
                                        }
                                    }
                                }

                            }
                        }
                    }
                }
            }
            return load_dt;
        }


        /// <summary>
        /// Handles a cached delta entry: archives of either recognised name format go to
        /// process_in_esdt with no signing context, and any other name is logged as unknown. Errors
        /// are only logged and noted; the entry is removed from the database in every case and the
        /// method always returns true.
        /// </summary>
        public bool process_next_arch(DeltaArchElem delta_arch, out string critical_error_txt)
        {
            critical_error_txt = "";

            List<long> dt_arch_ids = new List<long>();
            List<long> sf_arch_ids = new List<long>();
            int init_rep_count = all_in_arch_events.Count;
            List<string> arch_short_n = new List<string>();
            DateTime dt_creation = delta_arch.dt_create;

            if (Doc1459DbFactory.is_file_input_arch(Path.GetFileName(delta_arch.arch_short_f_name)) || 
                Doc1459DbFactory.is_file_input_arch_2024(Path.GetFileName(delta_arch.arch_short_f_name)))
            {
                long esdt_id;
                if (!process_in_esdt("", delta_arch, null, null, out critical_error_txt, out esdt_id, dt_creation, delta_arch.arch_short_f_name))
                {
                }
            }
            else
            {
                {
                    critical_error_txt = "Внутри тр.архива обнаружен файл неизвестного формата: " + Path.GetFileName(delta_arch.arch_short_f_name);
                    new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, critical_error_txt, critical_error_txt).log();
                }
            }

            if (critical_error_txt != "")
            {
                new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, "В процессе обработки " + delta_arch.arch_short_f_name + " произошла ошибка",
                                                                            "В процессе обработки " + delta_arch.arch_short_f_name + " произошла ошибка:" + critical_error_txt).log();
                signal_note_err(critical_error_txt, delta_arch.arch_short_f_name);
            }

            delta_arch.delete_entry_form_db(db_conn);

            return true;
        }

        /// <summary>
        /// Processes one transport archive from disk: copies it to the run's temporary folder,
        /// unpacks it when a signing context is given, and sends each inner file to process_in_esdt
        /// or process_in_uv. On success the source is deleted only if its size is unchanged since
        /// the copy. Returns false only when loading failed and the source is unchanged, so the
        /// source stays in place; in the other cases it returns true, logging or noting errors as
        /// needed.
        /// </summary>
        public bool process_next_arch(string full_arch_path, RCSignaContext sgn_context, RCSignaConf s_conf, 
                                        out string critical_error_txt, 
                                        string _dest_dir_dt, string _dest_dir_sf)
        {
            critical_error_txt = "";
            bool was_load_error = false;

            string base_file_name = Path.GetFileName(full_arch_path);
            string base_file_name_woe = Path.GetFileNameWithoutExtension(base_file_name);
            string base_file_name_ext = Path.GetExtension(base_file_name);

            DateTime dt_creation = get_load_dt_from_fts_arch(base_file_name_woe);

            // A guid is added to the temporary copy's name only when unpacking will follow;
            // without a signing context the copy keeps the source name, because that copy itself
            // is processed as the single file.
            string tmp_guid_to_add = base_utils.create_file_guid();
            if (sgn_context == null || s_conf == null)
                tmp_guid_to_add = "";

            string tmp_cache_full_path = dir_tmp_tran_in + "\\" + base_file_name_woe + tmp_guid_to_add + base_file_name_ext;

            long arch_check_size_1 = 0;
            {
                // One retry after 5 seconds; a second failure is logged and the method returns
                // true without noting an error.
                for (int i = 0; i < 2; i++)
                {
                    try
                    {
                        File.Copy(full_arch_path, tmp_cache_full_path, true);
                    }
                    catch (Exception ex)
                    {
                        if (i == 0)
                        {
                            System.Threading.Thread.Sleep(5000);
                        }
                        else
                        {
                            string short_f_name = Path.GetFileName(full_arch_path);

                            string msg = "Входной архив " + short_f_name + " не удалось копировать во временную папку (возможно файл был удален)";
                            string msg_long_in_file = msg + "\r\n";
                            msg_long_in_file += "Текст ошибки:" + ex.Message;
                            new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, msg, msg_long_in_file).log();

                            return true;
                        }
                        continue;
                    }
                    break;
                }

                // The size of the copy is compared later with the source's size to detect that the
                // source was replaced during processing.
                arch_check_size_1 = (new FileInfo(tmp_cache_full_path)).Length;
            }

            List<string> es_pathes = new List<string>();



            if (sgn_context == null || s_conf == null)
            {
                es_pathes.Add(tmp_cache_full_path);
            }
            else
            {
                try
                {
                    CRMyArj arj = new CRMyArj(tmp_cache_full_path, true);
                    List<string> arch_fnames;
                    arj.get_f_names(out arch_fnames, true);
                    if (arch_fnames.Count == 0)
                        throw new Exception("Архив не содержит внутри файлов!");

                    for (int i = 0; i < arch_fnames.Count; i++)
                    {
                        // Same extraction rules as in process_in_esdt, but into the temporary
                        // transport folder.
                        string dest_e_fpath = dir_tmp_tran_in + "\\" + arch_fnames[i];
                        check_extract_path(dir_tmp_tran_in, dest_e_fpath, arch_fnames[i]);
                        if (File.Exists(dest_e_fpath))
                        {
                            dest_e_fpath = dir_tmp_tran_in + "\\" + base_utils.create_file_guid();
                            Directory.CreateDirectory(dest_e_fpath);
                            dest_e_fpath = dest_e_fpath + "\\" + arch_fnames[i];
                            check_extract_path(dir_tmp_tran_in, dest_e_fpath, arch_fnames[i]);
                        }

                        arj.extract_file_by_num(i, dest_e_fpath);
                        es_pathes.Add(dest_e_fpath);
                    }
                    arj.dispose();
                }
                catch (Exception ex)
                {
                    was_load_error = true;

                    critical_error_txt = "Ошибка распаковки архива " + base_file_name + ": " + ex.Message;
                }
            }

            ///////////////////////////////////////////

            List<long> dt_arch_ids = new List<long>();
            List<long> sf_arch_ids = new List<long>();
            int init_rep_count = all_in_arch_events.Count;
            if (!was_load_error)
            {
                int cnt_ok = 0;
                string err_msg = "";
                List<string> err_msgs = new List<string>();
                // Names are tested in this order: input archive, receipt, then input archive 2024,
                // so a name accepted by more than one test takes the first. The ids of loaded
                // items are kept so the load can be undone if the source cannot be deleted.
                for (int i = 0; i < es_pathes.Count; i++)
                {
                    string es_ext = Path.GetExtension(es_pathes[i]).ToLower();
                    if (es_ext == ".sign" || es_ext == ".sig")
                        continue;

                    if (Doc1459DbFactory.is_file_input_arch(Path.GetFileName(es_pathes[i])))
                    {
                        long esdt_info;
                        if (process_in_esdt(es_pathes[i], null, sgn_context, s_conf, out err_msg, out esdt_info, dt_creation, base_file_name))
                        {
                            dt_arch_ids.Add(esdt_info);
                            cnt_ok++;
                        }
                        else
                            err_msgs.Add(err_msg);
                    }
                    else if (Doc1459DbFactory.is_file_input_uv(Path.GetFileName(es_pathes[i])))
                    {
                        long uv_id;
                        if (process_in_uv(es_pathes[i], sgn_context, s_conf, out err_msg, out uv_id, _dest_dir_dt, _dest_dir_sf))
                        {
                            sf_arch_ids.Add(uv_id);
                            cnt_ok++;
                        }
                        else
                            err_msgs.Add(err_msg);
                    }
                    else if (Doc1459DbFactory.is_file_input_arch_2024(Path.GetFileName(es_pathes[i])))
                    {
                        long esdt_info;
                        if (process_in_esdt(es_pathes[i], null, sgn_context, s_conf, out err_msg, out esdt_info, dt_creation, base_file_name))
                        {
                            dt_arch_ids.Add(esdt_info);
                            cnt_ok++;
                        }
                        else
                            err_msgs.Add(err_msg);
                    }
                    else
                    {
                        {
                            err_msg = "Внутри тр.архива обнаружен файл неизвестного формата: " + Path.GetFileName(es_pathes[i]);
                            new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, err_msg, err_msg).log();

                            err_msgs.Add(err_msg);
                        }
                    }
                }

                if (cnt_ok == 0)
                {
                    // es_pathes also counts skipped signature files, so the file's own error
                    // becomes the message only when it was the single extracted entry; otherwise
                    // the generic text carries the last error.
                    if (es_pathes.Count == 1 && err_msg != "")
                        critical_error_txt = err_msg;
                    else
                    {
                        critical_error_txt = "Ни один файл не был успешно обработан!";
                        if (err_msg != "")
                            critical_error_txt += " Крайнее сообщение об ошибке: " + err_msg;
                    }
                    was_load_error = true;
                }
                else if (err_msgs.Count > 0)
                {
                    for (int i = 0; i < err_msgs.Count; i++)
                    {
                        new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, "В процессе обработки " + base_file_name + " произошла ошибка",
                                                                                "В процессе обработки " + base_file_name + " произошла ошибка:" + err_msgs[i]).log();
                        signal_note_err(err_msgs[i], base_file_name);
                    }
                }
            }

            long arch_check_size_2 = 0;
            try
            {
                // Stays 0 when the source can no longer be read, which both branches below treat
                // as a changed file.
                arch_check_size_2 = (new FileInfo(full_arch_path)).Length;
            }
            catch (Exception)
            {

            }

            if (was_load_error)
            {
                // An unchanged source that failed is left in place, noted, and reported as false.
                if (arch_check_size_2 > 0 && arch_check_size_2 == arch_check_size_1)
                {
                    signal_note_err(critical_error_txt, base_file_name);
                    return false;
                }
                else
                {
                    {
                        string msg = "Входной файл " + base_file_name + " - критическая ошибка обработки.";
                        string msg_long_in_file = msg + "\r\n";
                        msg_long_in_file += "Текст ошибки: " + critical_error_txt;
                        new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, msg, msg_long_in_file).log();

                        signal_note_err(critical_error_txt, base_file_name);
                    }
                }

            }
            else
            {
                if (arch_check_size_2 > 0 && arch_check_size_2 == arch_check_size_1)
                {
                    // One retry after 2 seconds. If deletion still fails and the file remains, the
                    // database records and scan events added by this call are removed, while the
                    // archive stays on disk, and the method returns true after logging.
                    for (int i = 0; i < 2; i++)
                        try
                        {
                            File.Delete(full_arch_path);
                            break;
                        }
                        catch (Exception ex)
                        {
                            if (i == 0)
                            {
                                System.Threading.Thread.Sleep(2000);
                            }
                            else
                            {

                                if (File.Exists(full_arch_path))
                                {
                                    for (int k = 0; k < dt_arch_ids.Count; k++)
                                        db_factory.remove_arch_from_db_by_fts_id(dt_arch_ids[k]);
                                    for (int k = 0; k < sf_arch_ids.Count; k++)
                                        db_factory.remove_doc_from_db(sf_arch_ids[k]);

                                    // Only events appended during this call, from index
                                    // init_rep_count onward, are removed, walking backwards so the
                                    // indexes stay valid.
                                    for (int k = all_in_arch_events.Count - 1; k >= init_rep_count; k--)
                                        all_in_arch_events.RemoveAt(k);
                                }



                                string msg = "Входной архив " + base_file_name + " не удалось переместить во временную папку (возможно занят другим процессом)";
                                string msg_long_in_file = msg + "\r\n";
                                msg_long_in_file += "Текст ошибки: " + ex.Message;
                                new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, msg, msg_long_in_file).log();
                                return true;
                            }
                            continue;
                        }
                }
                else
                {
                    // A source whose size changed is not deleted and what was loaded from it is
                    // kept; only a warning is logged.
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                                                                "Файл " + Path.GetFileName(full_arch_path) + " был удален/заменен пользователем или внешним процессом.",
                                                                "Файл \"" + full_arch_path + "\" был удален/заменен пользователем или внешним процессом.").log();
                }
            }

            return true;
        }
    }
}
