/*
 * Checks the status of outgoing requests in the nbki_requests table, one flow at a time, processes
 * their ticket files into XML receipts, and sends notifications from the results. check_kvit_flows
 * calls check_kvit_flow for each configured flow. That method selects the pending requests that
 * belong to the current rule and passes each one to check_status_on_req. check_status_on_req loads
 * the cache data for the request, reads its status row and resolves the ticket paths. It then
 * hands each ticket to check_and_process_ticket_kvit, which decrypts, unzips, verifies or
 * decompresses the ticket until a native XML file exists, and parses it. The results go into
 * per-flow lists keyed by the flow value, so send_notifyes only has something to report after
 * check_kvit_flows has run on the same instance.
 */
using Npgsql;
using ixvobex;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using ZstdSharp;

namespace nbki_workflow
{
    /// <summary>
    /// Nothing in this class empties the per-flow result lists, so repeated check_kvit_flows calls
    /// on one instance add to what the next send_notifyes reports.
    /// </summary>
    internal class RCNBkiOutStatusContext
    {
        /// <summary>
        /// Connection used for every nbki_requests query and for the config reads in the
        /// constructor and in send_notifyes.
        /// </summary>
        protected PsDb db_conn;

        /// <summary>
        /// Notifiers of subtype NOTIFY_NBKI_OUT_ERR whose send_on_proc_kvit_error is set; they
        /// receive both structured and plain-text errors for a flow.
        /// </summary>
        protected List<RCNotifyNbki> notifyes_out_errors = new List<RCNotifyNbki>();
        /// <summary>
        /// Notifiers of subtype NOTIFY_NBKI_OUT_INFO; they receive every processed status for a
        /// flow.
        /// </summary>
        protected List<RCNotifyNbki> notifyes_out_info = new List<RCNotifyNbki>();
        /// <summary>
        /// Notifiers of subtype NOTIFY_NBKI_OUT_TICKET2_WARN; they are fed through
        /// send_on_kvit_proc_error with only the ticket-2 warning list.
        /// </summary>
        protected List<RCNotifyNbki> notifyes_out_tick2_warns = new List<RCNotifyNbki>();



        protected List<RCNbkiFlowType> flow_types; // по каким потокам обрабатываем
        /// <summary>
        /// Passed to race_event for each status object built in check_status_on_req.
        /// </summary>
        protected RCWorkContext work_context;
        /// <summary>
        /// Used to decrypt .enc/.p7m tickets, and registered per flow through
        /// update_decr_cert_for_flow in the constructor.
        /// </summary>
        protected RCCryptoContact ct_from;
        /// <summary>
        /// Read once in the constructor; status_update_delay_min and stop_on_critical_exception
        /// come from it.
        /// </summary>
        protected RCNbkiConfig nbki_config;
        /// <summary>
        /// Rule id that selects this instance's requests by the "rc_rl_id_&lt;id&gt;_" part of the
        /// request file name; -1 until the constructor sets it.
        /// </summary>
        protected int current_rule_id = -1;

        // потоко-ориентированные списки с ошибками
        protected SortedList<uint, List<RCNbkiStatusInfo>> fl_kvit_errors;
        /// <summary>
        /// Plain-text errors for a flow, used when an exception occurs before a status object
        /// exists.
        /// </summary>
        protected SortedList<uint, List<string>> fl_kvit_st_errors;
        /// <summary>
        /// Every status object built for a flow, whether or not it has errors.
        /// </summary>
        protected SortedList<uint, List<RCNbkiStatusInfo>> fl_kvit_infos;
        /// <summary>
        /// Status objects for a flow whose ticket 2 produced warnings.
        /// </summary>
        protected SortedList<uint, List<RCNbkiStatusInfo>> fl_kvit_tick2_warns;



        /// <summary>
        /// Every per-flow map gets an empty list for each flow value in fts before any lookup
        /// happens. All later access uses flow_types entries, so each key is present. A duplicate
        /// flow value simply replaces its lists with fresh ones. Notifiers are sorted once into the
        /// three output lists.
        /// </summary>
        public RCNBkiOutStatusContext(RCWorkContext _work_context, List<RCNbkiFlowType> fts, PsDb _db_conn, List<RCNotify> notifyes, RCCryptoContact _ct_from, int __rule_id)
        {
            // config
            RCLocalDbConfig cfg_db = new RCLocalDbConfig(_db_conn);
            // The config is taken at construction time, so later changes to the delay or the stop
            // setting only apply to new instances.
            nbki_config = cfg_db.get_current_nbki_config();
            current_rule_id = __rule_id;

            fl_kvit_tick2_warns = new SortedList<uint, List<RCNbkiStatusInfo>>();
            fl_kvit_errors = new SortedList<uint, List<RCNbkiStatusInfo>>();
            fl_kvit_st_errors = new SortedList<uint, List<string>>();
            fl_kvit_infos = new SortedList<uint, List<RCNbkiStatusInfo>>();
            // The maps are indexed by ft.val in check_status_on_req and send_notifyes, which would
            // throw KeyNotFoundException for a flow missing here.
            for (int i = 0; i < fts.Count; i++)
            {
                fl_kvit_errors[fts[i].val] = new List<RCNbkiStatusInfo>();
                fl_kvit_st_errors[fts[i].val] = new List<string>();
                fl_kvit_infos[fts[i].val] = new List<RCNbkiStatusInfo>();
                fl_kvit_tick2_warns[fts[i].val] = new List<RCNbkiStatusInfo>();
            }
            //local
            work_context = _work_context;
            db_conn = _db_conn;
            ct_from = _ct_from;
            flow_types = fts;
            // Each handled flow is registered with ct_from through RCNbkiRuntimeData before any
            // ticket is processed.
            for (int i = 0; i < flow_types.Count; i++)
                RCNbkiRuntimeData.update_decr_cert_for_flow(flow_types[i].val, ct_from);

            // first - distribute notifyes
            for (int i = 0; i < notifyes.Count; i++)
            {
                // Entries that are not RCNotifyNbki are skipped, as are those whose
                // check_flow_on_list rejects these flows. The else-if chain puts each notifier
                // into at most one list.
                RCNotifyNbki ntfr = notifyes[i] as RCNotifyNbki;
                if (ntfr == null)
                    continue;
                if (ntfr.check_flow_on_list(flow_types))
                {
                    // An OUT_ERR notifier without send_on_proc_kvit_error falls through the
                    // remaining branches and is not kept.
                    if (ntfr.not_sub_type == RCNotifyNbkiType.NOTIFY_NBKI_OUT_ERR && ntfr.send_on_proc_kvit_error)
                        notifyes_out_errors.Add(ntfr);
                    else if (ntfr.not_sub_type == RCNotifyNbkiType.NOTIFY_NBKI_OUT_INFO)
                        notifyes_out_info.Add(ntfr);
                    else if (ntfr.not_sub_type == RCNotifyNbkiType.NOTIFY_NBKI_OUT_TICKET2_WARN)
                        notifyes_out_tick2_warns.Add(ntfr);
                }
            }
        }


        /// <summary>
        /// Builds the expected native receipt path: the ticket name with up to two extensions
        /// stripped, plus ".xml", inside cache_dir. For example, "t1.xml.zip" becomes "t1.xml" and
        /// then "t1", giving cache_dir\t1.xml. A name with a single extension, such as "t1.p7m",
        /// gives cache_dir\t1.xml.
        /// </summary>
        protected string get_original_kvit_fname(string kvit_nbki_fname, string cache_dir)
        {
            string fn = Path.GetFileNameWithoutExtension(kvit_nbki_fname);
            if(Path.GetExtension(fn)!="")
                fn = Path.GetFileNameWithoutExtension(kvit_nbki_fname);
            if (Path.GetExtension(fn) != "")
                fn = Path.GetFileNameWithoutExtension(fn);
            return Path.Combine(cache_dir, fn + ".xml");
        }

        /// <summary>
        /// A trailing separator is appended to the normalized base, so "C:\cache2\a" does not count
        /// as being inside "C:\cache". The comparison ignores case, and an empty or null dir means
        /// the current directory.
        /// </summary>
        private static bool is_path_inside_dir(string path, string dir)
        {
            string base_full = Path.GetFullPath(string.IsNullOrEmpty(dir) ? "." : dir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(base_full, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// If no row matches req_id, the status stays -1 with an empty description and is still
        /// passed to set_nkbi_status_info.
        /// </summary>
        protected void read_nbki_status(int req_id, RCNbkiStatusInfo status_info)
        {
            NpgsqlDataReader dr = null;
            string nbki_desc = "";
            short state_code = -1;
            db_conn.do_exec_query("SELECT state, send_info FROM nbki_requests WHERE id = " + req_id.ToString(), out dr);
            if (dr.Read())
            {
                if (dr["send_info"] != DBNull.Value)
                    nbki_desc = dr["send_info"] as string;
                // The value is unboxed straight to short, so the state column must be a non-null
                // smallint or the cast throws.
                state_code = (short)dr["state"];
            }
            dr.Close();
            new REventTraceDisk("RCNbkiOutStatusContext.read_nbki_status - статус от НБКИ-сервис = " + state_code.ToString(), true);
            new REventTraceDisk("RCNbkiOutStatusContext.read_nbki_status - пояснение от НБКИ-сервис = \"" + nbki_desc + "\"", true);
            status_info.set_nkbi_status_info(state_code, nbki_desc);
        }


        /// <summary>
        /// All outputs default to empty strings and DateTime.MinValue when no row exists. A NULL
        /// ticket column stays an empty string, which callers treat as "no ticket".
        /// </summary>
        protected void get_file_pathes_by_req_id(int req_id, out string es_f_path, out string ticket1_path, out string ticket2_path, out DateTime req_created)
        {
            req_created = DateTime.MinValue;

            NpgsqlDataReader dr = null;
            es_f_path = "";
            ticket1_path = "";
            ticket2_path = "";
            db_conn.do_exec_query("SELECT request_fn, ticket_1_fn, ticket_2_fn, ts_created FROM nbki_requests WHERE " +
                "id = " + req_id.ToString(), out dr);
            if (dr.Read())
            {
                req_created = (DateTime)dr["ts_created"];
                // request_fn is read with "as string" and no DBNull check, so a NULL column yields
                // null rather than an empty string.
                es_f_path = dr["request_fn"] as string;
                if (dr["ticket_1_fn"] != DBNull.Value)
                    ticket1_path = dr["ticket_1_fn"] as string;
                if (dr["ticket_2_fn"] != DBNull.Value)
                    ticket2_path = dr["ticket_2_fn"] as string;
            }
            dr.Close();
            new REventTraceDisk("RCNbkiOutStatusContext.check_status_on_req - ticked1_initial_f_path = " + ticket1_path, true);
            new REventTraceDisk("RCNbkiOutStatusContext.check_status_on_req - ticked2_initial_f_path = " + ticket2_path, true);
            new REventTraceDisk("RCNbkiOutStatusContext.check_status_on_req - es_f_path = " + es_f_path, true);
        }

        // распаковывает при возможности
        protected void check_and_process_ticket_kvit(string ticket_initial_path, string ticket_native_path, RCNbkiStatusInfo status_info, bool save_to_abs_path)
        {
            // The native path without its extension is the key under which every intermediate file
            // of this ticket is recorded by backup_new_kvit_files_list.
            string ticket_fn_without_ext = System.IO.Path.GetFileNameWithoutExtension(ticket_native_path);

            string dir_path = System.IO.Path.GetDirectoryName(ticket_native_path);
            status_info.add_ticket_initial_path(ticket_initial_path);
            new REventTraceDisk(@"RCNbkiOutStatusContext.check_and_process_ticket_kvit обр.файла тикета " + System.IO.Path.GetFileName(ticket_initial_path), true);
            new REventTraceDisk("RCNbkiOutStatusContext.check_and_process_ticket_kvit ожидаемый файл тикета " + ticket_native_path, true);
            // The raw ticket is recorded before any conversion. Each later step records its own
            // output under the same key.
            status_info.get_cached_res_data.backup_new_kvit_files_list(ticket_initial_path, ticket_fn_without_ext);
            // When the native XML already exists, all conversion is skipped and the file is parsed
            // directly.
            if (!System.IO.File.Exists(ticket_native_path))
            {
                bool was_native_already = false;

                // This branch runs before the is_scam_info_type branch. If a flow type satisfies
                // both checks, the path rewritten here is what the second branch inspects.
                if (status_info.get_cached_res_data.flow_tp.is_history_info_type())
                {
                    // check w_2_0_0 formats (.p7m) - decrypt
                    string _ext_lc = System.IO.Path.GetExtension(ticket_initial_path).ToLower();
                    if (_ext_lc == ".enc" || _ext_lc == ".p7m")
                    {
                        // Strips the four-character ".enc"/".p7m" suffix, so "t2.xml.p7m" decrypts
                        // to "t2.xml". Any existing file at that name is deleted first.
                        string _newpath = ticket_initial_path.Substring(0, ticket_initial_path.Length - 4);
                        string _err = "";
                        System.IO.File.Delete(_newpath);
                        new REventTraceDisk("RCNbkiOutStatusContext.check_and_process_ticket_kvit расшифровка... ", true);
                        // A decryption failure is raised as an exception carrying the error text.
                        // check_status_on_req catches it and records it on the status object.
                        if(!RCCryptoContext.DecryptFile_no_exc(ticket_initial_path, ref _newpath, ct_from, out _err, true))
                            throw new Exception(_err);
                        new REventTraceDisk("RCNbkiOutStatusContext.check_and_process_ticket_kvit расшифровка - ОК", true);
                        ticket_initial_path = _newpath;
                        _ext_lc = System.IO.Path.GetExtension(ticket_initial_path).ToLower();
                        status_info.get_cached_res_data.backup_new_kvit_files_list(ticket_initial_path, ticket_fn_without_ext);
                    }
                    // The zip extension is only reached when the ticket came in as .zip, or when
                    // decryption produced a .zip file.
                    if (_ext_lc == ".zip")
                    {
                        new REventTraceDisk("RCNbkiOutStatusContext.check_and_process_ticket_kvit UNZIP...", true);
                        CRMyArj arj = new CRMyArj(ticket_initial_path, true);
                        List<string> fnames;
                        arj.get_f_names(out fnames);
                        for (int i = 0; i < arj.get_count(); i++)
                        {
                            // Entry names are joined to the directory of the native path with a
                            // backslash, so they are extracted next to the expected receipt.
                            fnames[i] = dir_path + "\\" + fnames[i];
                            new REventTraceDisk("RCNbkiOutStatusContext.check_and_process_ticket_kvit файл внутри .zip - " + fnames[i], true);
                            // Any entry that resolves outside the extraction directory, for
                            // example through "..", stops the ticket with a local error. Entries
                            // before it have already been extracted.
                            if (!is_path_inside_dir(fnames[i], dir_path))
                            {
                                status_info.add_local_error("Архив содержит файл вне папки распаковки - " + System.IO.Path.GetFileName(ticket_native_path));
                                return;
                            }
                            // Each target is deleted before extraction, so an old file of the same
                            // name cannot survive.
                            File.Delete(fnames[i]);
                            arj.extract_file_by_num(i, fnames[i]);
                            // An entry whose file name equals the native receipt's name counts as
                            // the receipt itself, and no later copy is needed.
                            if (Path.GetFileName(fnames[i].ToLower()).Trim() == System.IO.Path.GetFileName(ticket_native_path).ToLower().Trim())
                                was_native_already = true;
                            if (System.IO.Path.GetExtension(fnames[i]).ToLower() == ".sig")
                            {
                                status_info.get_cached_res_data.backup_new_kvit_files_list(fnames[i], ticket_fn_without_ext);
                            }
                        }
                        // The empty-archive check comes after the loop, which does nothing when
                        // there are no entries.
                        if (fnames.Count == 0)
                        {
                            status_info.add_local_error("Архив не содержит файлов - " + System.IO.Path.GetFileName(ticket_native_path));
                            return;
                        }
                        new REventTraceDisk("RCNbkiOutStatusContext.check_and_process_ticket_kvit UNZIP - OK", true);
                    }
                    // A plain XML ticket is copied over the native path, unless its path already
                    // is the native path (compared ignoring case).
                    if (_ext_lc == ".xml")
                    {
                        if(!was_native_already)
                        {
                            if(ticket_initial_path.ToLower()!=ticket_native_path.ToLower())
                                System.IO.File.Copy(ticket_initial_path, ticket_native_path, true);
                            was_native_already = true;
                        }
                    }
                }
                // Handles signed and ZSTD-compressed tickets. A .sig/.p7s file is unwrapped first,
                // and the output name decides whether the .zst and .xml steps run.
                if (status_info.get_cached_res_data.flow_tp.is_scam_info_type())
                {
                    // check sign
                    string _ext_lc = System.IO.Path.GetExtension(ticket_initial_path).ToLower();
                    if (_ext_lc == ".sig" || _ext_lc == ".p7s")
                    {
                        new REventTraceDisk("RCNbkiOutStatusContext.check_and_process_ticket_kvit снимаем подпись - " + System.IO.Path.GetFileName(ticket_initial_path), true);
                        // Drops the four-character signature suffix, so "t2.zst.sig" yields
                        // "t2.zst", which the next check then decompresses.
                        string _newpath = ticket_initial_path.Substring(0, ticket_initial_path.Length - 4);
                        System.IO.File.Delete(_newpath);
                        RCCryptoContext.VerifySignFileAttached(ticket_initial_path, _newpath);
                        new REventTraceDisk("RCNbkiOutStatusContext.check_and_process_ticket_kvit снимаем подпись - ОК", true);
                        ticket_initial_path = _newpath;
                        _ext_lc = System.IO.Path.GetExtension(ticket_initial_path).ToLower();
                        status_info.get_cached_res_data.backup_new_kvit_files_list(ticket_initial_path, ticket_fn_without_ext);
                    }
                    if (_ext_lc == ".zst")
                    {
                        // decompress ZSTD
                        try
                        {
                            new REventTraceDisk("RCNbkiOutStatusContext.check_and_process_ticket_kvit распаковка ZST - " + System.IO.Path.GetFileName(ticket_initial_path), true);
                            // The output replaces the four-character ".zst" with ".xml", so
                            // "t2.zst" becomes "t2.xml" in the same folder.
                            string _newpath = ticket_initial_path.Substring(0, ticket_initial_path.Length - 4) + ".xml";
                            System.IO.FileStream infi = System.IO.File.OpenRead(ticket_initial_path);
                            System.IO.FileStream outfi = System.IO.File.OpenWrite(_newpath);
                            using (var decompressionStream = new DecompressionStream(infi))
                            {
                                decompressionStream.CopyTo(outfi);
                            }
                            infi.Close();
                            infi.Dispose();
                            outfi.Flush();
                            outfi.Close();
                            outfi.Dispose();
                            ticket_initial_path = _newpath;
                            _ext_lc = System.IO.Path.GetExtension(ticket_initial_path).ToLower();
                            new REventTraceDisk("RCNbkiOutStatusContext.check_and_process_ticket_kvit распаковка ZST - ОК, конечный файл - " + ticket_initial_path, true);
                            if (ticket_native_path.ToLower().Trim() == ticket_initial_path.ToLower().Trim())
                                was_native_already = true;
                        }
                        catch (Exception _e)
                        {
                            // A decompression failure does not propagate. It becomes a local error
                            // on the status object, and the ticket is left unparsed.
                            new REventTraceDisk("RCNbkiOutStatusContext.check_and_process_ticket_kvit распаковка ZST ошибка, " + _e.Message, true);
                            new REvent(_e).log();
                            status_info.add_local_error("Не смогли извлечь файл квитанции из " + System.IO.Path.GetFileName(ticket_initial_path));
                            return;
                        }
                    }
                    if (_ext_lc == ".xml")
                    {
                        if (!was_native_already)
                        {
                            if (ticket_initial_path.ToLower() != ticket_native_path.ToLower())
                                System.IO.File.Copy(ticket_initial_path, ticket_native_path, true);
                            was_native_already = true;
                        }
                    }
                }

                // If no branch produced the native file, the ticket is reported as not
                // extractable, and nothing is parsed or marked as processed.
                if (!was_native_already)
                {
                    status_info.add_local_error("Не смогли извлечь файл квитанции из " + System.IO.Path.GetFileName(ticket_initial_path));
                    return;
                }
            }
            else
            {
                new REventTraceDisk("RCNbkiOutStatusContext.check_and_process_ticket_kvit найден готовый файл квитанции: " + System.IO.Path.GetFileName(ticket_initial_path), true);
            }
            // Parsing happens only once the native XML is present. Adding it to processed_kvits
            // lets was_kvit_name_processed skip it on later runs after crd.save().
            status_info.add_and_parse_ticket_native_path(ticket_native_path);
            status_info.get_cached_res_data.processed_kvits.Add(ticket_native_path);
            status_info.get_cached_res_data.backup_new_kvit_files_list(ticket_native_path, ticket_fn_without_ext);
            if(save_to_abs_path)
                status_info.get_cached_res_data.backup_new_kvit_file_to_abs(ticket_native_path, ticket_fn_without_ext);
        }



        /// <summary>
        /// Processes one request: loads its cache data, reads its status, converts and parses any
        /// unprocessed tickets, and files the status object into this flow's lists.
        /// was_critical_error is set only when an exception occurs during ticket handling and the
        /// config has stop_on_critical_exception set. On success, or on a non-critical failure,
        /// check_cnt is moved to update_counter_val, so the request is not selected again until
        /// update_cnt grows.
        /// </summary>
        protected void check_status_on_req(RCNbkiFlowType ft, int req_id, int update_counter_val, out bool was_critical_error)
        {
            was_critical_error = false;
            bool kvit_processed_success = true;

            RCNbkiStatusInfo nsi = null;
            try
            {
                string es_f_path;
                string ticket1_path;
                string ticket2_path;
                DateTime req_created;
                get_file_pathes_by_req_id(req_id, out es_f_path, out ticket1_path, out ticket2_path, out req_created);
                // The cache folder is the folder of the request file. The cache data file and
                // relative ticket names are resolved against it.
                string cache_dir = Path.GetDirectoryName(es_f_path);
                if (!Directory.Exists(cache_dir))
                    throw new Exception("Не найдена папка с кешем RCollector - " + cache_dir);
                string cache_data_path = Path.Combine(cache_dir, "_rc_cache_data.xml");
                if (!File.Exists(cache_data_path))
                    throw new Exception("Не найден файл статистики RCollector - " + cache_data_path);
                new REventTraceDisk("RCNbkiOutStatusContext.check_status_on_req - файл кэша RC = " + cache_data_path, true);
                RCNbkiCachedResultData crd = new RCNbkiCachedResultData(cache_data_path);
                nsi = new RCNbkiStatusInfo(crd, req_created);


                read_nbki_status(req_id, nsi);
                if (ticket1_path!="")
                {
                    // A ticket stored as a bare file name is looked up in the cache folder. A
                    // missing ticket file aborts the request with an exception.
                    if (Path.GetDirectoryName(ticket1_path) == "")
                        ticket1_path = Path.Combine(cache_dir, ticket1_path);
                    if (!File.Exists(ticket1_path))
                        throw new Exception("Не найден файл квитанции " + ticket1_path);
                }
                if (ticket2_path != "")
                {
                    if (Path.GetDirectoryName(ticket2_path) == "")
                        ticket2_path = Path.Combine(cache_dir, ticket2_path);
                    if (!File.Exists(ticket2_path))
                        throw new Exception("Не найден файл квитанции " + ticket2_path);
                }
                string native_ticket1_path = "";
                string native_ticket2_path = "";
                if (ticket1_path != "")
                    native_ticket1_path = get_original_kvit_fname(ticket1_path, cache_dir);
                if (ticket2_path != "")
                    native_ticket2_path = get_original_kvit_fname(ticket2_path, cache_dir);
                // kvit_processed_success is still true before this line. An exception raised
                // earlier, such as a missing cache folder or ticket file, is therefore never
                // critical and still updates the counter.
                kvit_processed_success = false;
                // Tickets whose native receipt is already listed as processed are skipped. The
                // cache data is saved after each ticket, so a later failure does not lose the
                // first ticket's state. Only ticket 2 is also saved to the absolute path.
                if (ticket1_path != "" && !crd.was_kvit_name_processed(native_ticket1_path))
                {
                    check_and_process_ticket_kvit(ticket1_path, native_ticket1_path, nsi, false);
                    crd.save();
                }
                if (ticket2_path != "" && !crd.was_kvit_name_processed(native_ticket2_path))
                {
                    check_and_process_ticket_kvit(ticket2_path, native_ticket2_path, nsi, true);
                    crd.save();
                }

                // check_and_get_out_proc_data_by_req_id decides whether this status gets the
                // first-out-info flag.
                if (RCNbkiRuntimeData.check_and_get_out_proc_data_by_req_id(req_id))
                    nsi.set_first_out_info_flag();
                // Every status reaches the info list; it is added to the error and warning lists
                // as well when it has errors or ticket-2 warnings.
                fl_kvit_infos[ft.val].Add(nsi);
                if (nsi.get_was_any_error)
                    fl_kvit_errors[ft.val].Add(nsi);
                if (nsi.get_was_any_ticket2_warnings())
                    fl_kvit_tick2_warns[ft.val].Add(nsi);
                kvit_processed_success = true;
            }
            catch (Exception ex)
            {
                new REventTraceDisk("RCNbkiOutStatusContext.check_status_on_req - EXCEPTION = " + ex.Message, true);
                new REvent(ex).log();
                // When the config does not stop on critical exceptions, the failure is treated as
                // handled. The counter is then still updated and the request is not retried.
                if (!nbki_config.stop_on_critical_exception)
                    kvit_processed_success = true;

                if (!kvit_processed_success)
                    was_critical_error = true;
                // If the exception came after the status object was built, the message is attached
                // to it. Otherwise only a plain-text line is kept for the flow.
                if (nsi != null)
                {
                    nsi.set_was_exception_error(ex.Message);
                    fl_kvit_errors[ft.val].Add(nsi);
                }
                else
                    fl_kvit_st_errors[ft.val].Add("Возникло исключение: " + ex.Message);
            }


            // race_event runs whether or not an exception occurred, as long as a status object
            // exists.
            if (nsi != null)
                nsi.race_event(work_context);


            // When the failure is critical, the counter is left unchanged, so the same request is
            // selected again on the next run.
            if (kvit_processed_success)
            {
                // update signal
                new REventTraceDisk("RCNbkiOutStatusContext.check_status_on_req - обновляем счетчик статуса для req_id=" + req_id.ToString(), true);
                db_conn.do_command_query("UPDATE nbki_requests SET check_cnt = " + update_counter_val.ToString() +
                    " WHERE id = " + req_id.ToString(), true, true);
            }
        }

        // потоковый метод
        protected void check_kvit_flow(RCNbkiFlowType ft, out bool was_local_changes)
        {
            // was_local_changes becomes true as soon as any matching request is found, even if the
            // time budget stops processing before that request is reached.
            was_local_changes = false;
            new REventTraceDisk("RCNbkiOutStatusContext.check_kvit_flow - поиск изменений статуса от модуля НБКИ-сервис для потока - " + ft.to_str(), true);
            // A stop flag set by an earlier critical error skips this flow entirely. The flag is
            // recomputed at the end of each run that gets past this check.
            if (RCNbkiRuntimeData.get_stop_flag_for_flow(ft.val))
            {
                new REventTraceDisk("RCNbkiOutStatusContext.check_kvit_flow - поиск изменений статуса - выставлен временный стоп-флаг!", true);
                return;
            }
            // Only requests created in the last 7 days are considered. Active requests must also
            // be older than status_update_delay_min minutes; with a delay of 10, an active request
            // created 5 minutes ago waits.
            DateTime start_ct = DateTime.Now.AddDays(-7);
            DateTime now_minus_delay = DateTime.Now.AddMinutes((-1) * nbki_config.status_update_delay_min);
            string check_delay_desc = " AND (active=0 OR (active = 1 AND ts_created < " + sql_utils.DateTime_ToSqlDateTimeStr(now_minus_delay, true) + ") )";
            bool was_critical_error = false;
            
            List<int> req_ids = new List<int>();
            List<int> update_cnts = new List<int>(); // если был обнаружен квиток - будем обновлять счетчик обновления

            // Several rules can share the table. A request belongs to this rule only if its file
            // name contains "rc_rl_id_<rule id>_" (the cache folder always goes on with "_"), so
            // rule 5 does not take rule 50's requests.
            string sys_id_part = "rc_rl_id_" + current_rule_id.ToString() + "_";

            NpgsqlDataReader dr = null;
            // Only requests with update_cnt greater than check_cnt are selected, meaning their
            // status changed since it was last handled. They are read in id order.
            db_conn.do_exec_query("SELECT id, update_cnt, request_fn FROM nbki_requests WHERE stream = " + ft.val.ToString() + 
                " AND update_cnt > check_cnt AND " + "ts_created > " + sql_utils.DateTime_ToSqlDateStr(start_ct, true) + check_delay_desc + " ORDER BY id", out dr);
            while (dr.Read())
            {
                string filename_stored = dr["request_fn"] as  string;
                // запрос был создан агентом, который привязывает RLID к имени файла запроса
                if (!filename_stored.Contains(sys_id_part))
                    continue;

                req_ids.Add((int)dr["id"]);
                // update_cnt is unboxed as short, then widened to int for the later check_cnt
                // update.
                update_cnts.Add((int)(short)dr["update_cnt"]);
                was_local_changes = true; // квитки, возможно, появятся
            }
            dr.Close(); dr = null;

            DateTime info_msg_proc_st_time = DateTime.Now;

            for (int i = 0; i < req_ids.Count; i++)
            {
                new REventTraceDisk("RCNbkiOutStatusContext.check_kvit_flow - обнаружено изменение статуса по заданию ИД=" + req_ids[i].ToString(), true);
                check_status_on_req(ft, req_ids[i], update_cnts[i], out was_critical_error);
                // Processing stops at the first critical error, or once 15 seconds have passed
                // since the loop started. Requests left unprocessed keep their old check_cnt and
                // come back next run.
                if (was_critical_error || (info_msg_proc_st_time.AddSeconds(15) < DateTime.Now))
                    break;
            }
            // The flag is cleared when this run had no critical error, so a flow resumes after a
            // clean pass.
            RCNbkiRuntimeData.set_stop_flag_for_flow(ft.val, was_critical_error);
        }

        /// <summary>
        /// was_changes is true if any flow found at least one request for this rule.
        /// </summary>
        public void check_kvit_flows(out bool was_changes)
        {
            was_changes = false;
            for (int i = 0; i < flow_types.Count; i++)
            {
                bool was_local_flow_changes = false;
                check_kvit_flow(flow_types[i], out was_local_flow_changes);
                if (was_local_flow_changes)
                    was_changes = true;
            }
        }




        /// <summary>
        /// Sends nothing when the SMTP noter is switched off. For each flow, a notifier group fires
        /// only when its list for that flow is non-empty. was_test is passed through to every send
        /// call.
        /// </summary>
        public void send_notifyes(bool was_test)
        {
            RCLocalDbConfig ldbc = new RCLocalDbConfig(db_conn);
            RCSmtpNoterConfig snc = ldbc.get_current_smtp_noter_config();
            if (!snc.noter_on)
                return;
            for (int i = 0; i < flow_types.Count; i++)
            {
                RCNbkiFlowType ft = flow_types[i];
                // Error notifiers fire when either structured errors or plain-text errors exist,
                // and they receive both lists.
                if (fl_kvit_errors[ft.val].Count > 0 || fl_kvit_st_errors[ft.val].Count > 0)
                {
                    for (int j = 0; j < notifyes_out_errors.Count; j++)
                        notifyes_out_errors[j].send_on_kvit_proc_error(ft, snc, fl_kvit_errors[ft.val], fl_kvit_st_errors[ft.val], was_test);
                }
                if (fl_kvit_infos[ft.val].Count > 0)
                {
                    for (int j = 0; j < notifyes_out_info.Count; j++)
                        notifyes_out_info[j].send_on_new_kvit_info(ft, snc, fl_kvit_infos[ft.val], was_test);
                }
                if (fl_kvit_tick2_warns[ft.val].Count > 0)
                {
                    // Ticket-2 warnings reuse the error sender with an empty plain-text list.
                    for (int j = 0; j < notifyes_out_tick2_warns.Count; j++)
                        notifyes_out_tick2_warns[j].send_on_kvit_proc_error(ft, snc, fl_kvit_tick2_warns[ft.val], new List<string>(), was_test);
                }
            }
        }




    }
}
