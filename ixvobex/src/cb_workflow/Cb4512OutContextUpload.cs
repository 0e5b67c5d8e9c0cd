/*
 * Exports transport archives, each given by a tr_file_id, to an upload directory or sends them
 * through send_rfoiv_vpbr, then tracks the result in s_4512_files. prepare first checks every
 * archive and ORs a lock flag onto its document rows. upload_next_tran is then called repeatedly,
 * handling one archive per call. Each call copies or sends the archive, moves its documents to
 * DOC_PROC_STATE_TR_OUT and backs up the archive and its documents. Errors collect in
 * error_messages for get_formatted_errors. post_operation logs the count and bumps two sequences.
 */
using epvv_workflow;
using Npgsql;
using ixvobex;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;


namespace cb_workflow
{
    class Cb4512OutContextUpload
    {
        /// <summary>
        /// Fixes the configuration when the object is built, so a config change made mid-run does
        /// not affect this upload.
        /// </summary>
        RCFns4512Config f_conf;

        PsDb db_conn;

        

        Doc4512DbFactory db_factory;

        /// <summary>
        /// Position of the next archive in tran_ids. It advances before an archive is processed, so
        /// after a failure it already points past the failed one.
        /// </summary>
        int curr_idx = 0;
        protected List<long> tran_ids = new List<long>();
        /// <summary>
        /// Counts archives that reach the end of the upload step. A send through send_rfoiv_vpbr
        /// that reports failure is still counted.
        /// </summary>
        int succ_count = 0;
        string rguid = "";
        string saved_out_dir = "";
        /// <summary>
        /// Set only when a file is actually copied into saved_out_dir. post_operation names the
        /// folder only if this is non-empty.
        /// </summary>
        string saved_out_dir_after = "";
        string bk_code = "";
        string f_code = "";

        List<string> error_messages = new List<string>();

        public Cb4512OutContextUpload(PsDb db_c, RCUserReq4512UploadArch _user_req_param,string _rguid, string upload_dir,string _bk_code, string _f_code)
        {
            db_conn = db_c;            
            rguid = _rguid;
            // Loaded once per object. backup_tran_file and backup_tr_files read their backup
            // directories and the uncrypted flag from this config.
            f_conf = new RCLocalDbConfig(db_c).get_current_fns4512_config();
            db_factory = new Doc4512DbFactory(db_conn, EDocIOType.DOC_OUT);

            // Copies the ids into this object's own list, so a later change to the request's list
            // does not alter what gets processed.
            for (int i = 0; i < _user_req_param.tr_ids.Count; i++)
            {
                tran_ids.Add(_user_req_param.tr_ids[i]);
            }
            saved_out_dir = upload_dir;
            bk_code = _bk_code;
            f_code = _f_code;
        }
        /// <summary>
        /// This is all or nothing. If any archive has no document in DOC_PROC_STATE_TR_CREATED, it returns
        /// false before any row is marked as sending.
        /// </summary>
        public bool prepare()
        {
            for (int i = 0; i < tran_ids.Count; i++)
            {
                var cnt_files = db_conn.do_scalar_query("SELECT COUNT(*) FROM s_4512_files  WHERE _4512_tr_file_id =" + tran_ids[i].ToString()
                    + " AND doc_internal_state = " + ((uint)CE4512DocState.DOC_PROC_STATE_TR_CREATED).ToString(), true,true);
                if (cnt_files == 0)
                {
                    return false;
                }
            }
            // This loop runs only after every archive passed the check above. The flag is ORed
            // onto all rows of the archive, not only rows in DOC_PROC_STATE_TR_CREATED.
            for (int i = 0; i < tran_ids.Count; i++)
            {
                db_conn.do_command_query("UPDATE s_4512_files SET doc_proc_status = doc_proc_status | " + (CE4512DocProcStatus.DOC4512_IS_FILE_LOCKED).ToString()
                   + " WHERE _4512_tr_file_id = " + tran_ids[i].ToString(), true, true);
            }
            return true;
        }

        public bool was_errors()
        {
            if (error_messages.Count > 0) return true;
            return false;
        }

        public string get_formatted_errors()
        {
            string res = "";
            // With one message the text is returned unnumbered. With three messages the result is
            // "   1. a\r\n   2. b\r\n   3. c\r\n".
            if (error_messages.Count == 1)
            {
                return error_messages[0];
            }
            if (error_messages.Count == 0)
            {
                return "";
            }
            for (int i = 0; i < error_messages.Count; i++)
            {
                res += "   " + (i + 1).ToString() + ". " + error_messages[i] + "\r\n";
            }
            return res;
        }
        public static string backup_tran_file(string source_f_path, out string req_root_doc_name, RCFns4512Config f_conf)
        {
            // Assigned before any early return, so callers always receive the upper-cased base
            // name. For a source path ending in "abc.zip" this gives "ABC".
            req_root_doc_name = Path.GetFileNameWithoutExtension(source_f_path).ToUpper();
            string search_target_name = Path.GetFileName(source_f_path);
            // An empty backup setting turns archive backup off, and the method returns "" without
            // copying.
            if (f_conf.get_dir_backup_out_archs() == "")
            {
                return "";
            }

            var f_date = Doc4512DbFactory.read_tran_file_date_by_name(search_target_name);
            // MinValue means no date could be read from the file name. The name-based path
            // template then cannot be filled, so the backup is skipped.
            if (f_date == DateTime.MinValue)
            {
                return "";
            }

            string target_path = "";

            try
            {
                RCRuntimeStore store = new RCRuntimeStore(search_target_name, "", "", f_date, req_root_doc_name);
                // The configured path template is filled from the file name, date and root name.
                // Only the directory part of the result is used as the target.
                target_path = ixvobex.file_utils.get_directory_name(ixvobex.RCStrProcessor.fill_res_value_mini_n_x
                   (f_conf.get_dir_backup_out_archs(), store));
                // The method only checks that the directory exists; it never creates it. A missing
                // directory is logged as a warning and yields "".
                if (!Directory.Exists(target_path))
                {
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка создания директории:" + target_path, "").log();
                    return "";
                }

                string target_f_path = Path.Combine(target_path, search_target_name);

                if (f_conf.save_out_archs_uncrypted)
                {
                    // When the config asks for uncrypted archives and a ".uncrypted" file sits
                    // beside the source, that file is copied instead. It is stored under the
                    // original name.
                    string source_crypt_file = source_f_path + ".uncrypted";
                    if (File.Exists(source_crypt_file))
                    {
                        source_f_path = source_crypt_file;
                    }
                }
                // Overwrites any earlier backup with the same name. Any I/O failure goes to the
                // catch, which logs it and returns "".
                File.Copy(source_f_path, target_f_path, true);
            }
            catch (Exception ex)
            {
                new REvent(ex).log();
                return "";
            }
            return target_path;
        }
        /// <summary>
        /// Backs up each document file listed in files_ids. The archive's root name is used in the
        /// path template, so documents are grouped by their archive.
        /// </summary>
        void backup_tr_files(List<long> files_ids, string arch_f_name)
        {
            if (f_conf.get_dir_backup_out_docs() == "")
            {
                return;
            }
            string f_cache = "";
            string f_short = "";
            DateTime f_date = DateTime.MinValue;
            string req_root_name = "";

            NpgsqlDataReader dr = null;

            // The four fields are reset on each pass so values from the previous row cannot leak
            // into a row that is missing.
            for (int i = 0; i < files_ids.Count; i++)
            {
                f_cache = "";
                f_short = "";
                f_date = DateTime.MinValue;
                req_root_name = "";
                db_conn.do_exec_query("SELECT str_doc_req,f_short_name,f_path_cache,doc_date FROM s_4512_files WHERE file_id = " + files_ids[i].ToString(), out dr, true, true);

                if (dr.Read())
                {
                    if (dr["f_path_cache"] != DBNull.Value)
                    {
                        f_cache = dr["f_path_cache"] as string;
                    }
                    f_short = dr["f_short_name"] as string;
                    if (dr["str_doc_req"] != DBNull.Value)
                    {
                        req_root_name = dr["str_doc_req"] as string;
                    }
                    f_date = (DateTime)dr["doc_date"];
                }
                dr.Close();

                // A row lacking a cache path, name, request name or date is skipped silently. The
                // remaining files are still processed.
                if (f_cache == "" || f_short == "" || req_root_name == "" || f_date == DateTime.MinValue)
                {
                    continue;
                }

                // Slashes in the request name would add directory levels once the name is placed
                // in the path template. Replacing them with "_" keeps it one path segment.
                req_root_name = req_root_name.Replace('\\', '_');
                req_root_name = req_root_name.Replace('/', '_');

                try
                {
                    RCRuntimeStore store = new RCRuntimeStore(f_short, "", req_root_name, f_date, arch_f_name);
                    var target_path = ixvobex.file_utils.get_directory_name(ixvobex.RCStrProcessor.fill_res_value_mini_n_x
                            (f_conf.get_dir_backup_out_docs(), store));
                    if (!Directory.Exists(target_path))
                    {
                        new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка создания директории:" + target_path, "").log();
                        // Returns instead of continuing, so a missing target directory stops
                        // backup of every remaining document in this archive.
                        return;
                    }

                    string target_f_path = Path.Combine(target_path, f_short);
                    string real_doc_path = Path.Combine(f_cache, f_short);
                    if (File.Exists(real_doc_path))
                    {
                        File.Copy(real_doc_path, target_f_path, true);
                    }
                    // The backup path is stored even when the cached file did not exist and
                    // nothing was copied.
                    db_conn.do_command_query_par("UPDATE s_4512_files SET f_path_backup = :param01 WHERE file_id =" + files_ids[i].ToString(),
                        new string[] { target_path }, 
                        true, true);

                }
                catch (Exception ex)
                {
                    new REvent(ex).log();
                    // One failure ends backup for the rest of the list. It is not added to
                    // error_messages, so it does not fail the upload.
                    return;
                }
            }
        }


        /// <summary>
        /// Returns false when no archives remain or after a failure. It returns true otherwise,
        /// including when the archive has no DOC_PROC_STATE_TR_CREATED documents and is skipped
        /// without counting.
        /// </summary>
        public bool upload_next_tran()
        {
            if (curr_idx >= tran_ids.Count)
            {
                return false;
            }
            RCWorkContext.update_activity_time();
            long tran_file_id = tran_ids[curr_idx++];

            List<long> doc_files = new List<long>();

            NpgsqlDataReader dr = null;
            uint expvv_mode = 0;
            DateTime send_extract_time = DateTime.MinValue;
            
            db_conn.do_exec_query("SELECT file_id, epvv_send_mode FROM s_4512_files WHERE _4512_tr_file_id =" + tran_file_id.ToString() +
                " AND doc_internal_state= " + ((uint)CE4512DocState.DOC_PROC_STATE_TR_CREATED).ToString() +
                " ORDER BY file_id", out dr, true, true);

            while (dr.Read())
            {
                // The column is read as int and widened to long. The cast throws if the provider
                // returns any other type.
                doc_files.Add((long)(int)dr["file_id"]);

                if (dr["epvv_send_mode"]!=DBNull.Value)
                {
                    // Every row overwrites the value, so the last non-null mode in file_id order
                    // wins. 0 copies the archive to the upload directory; 2 sends it as a test.
                    expvv_mode = (uint)(int)dr["epvv_send_mode"];
                }
            }
            dr.Close();


            if (doc_files.Count == 0)
            {
                return true;
            }

            string f_short_name = "";
            string f_path_cache = "";
            // Used in the AND on doc_proc_status. It clears bit 3 (value 8) and bits 28–31 and
            // keeps all other bits.
            uint doc_proc_mask = 0x0FFFFFF7u;

            try
            {
                db_conn.do_exec_query("SELECT f_short_name,f_path_cache,epvv_tr_file_name,otch_date FROM s_4512_tr_files WHERE tr_file_id =" + tran_file_id.ToString(), out dr,true,true);

                string epvv_tr_file_name = "";
                while (dr.Read())
                {
                    f_short_name = dr["f_short_name"] as string;
                    f_path_cache = dr["f_path_cache"] as string;
                    send_extract_time = (DateTime)dr["otch_date"];
                    if (dr["epvv_tr_file_name"] != DBNull.Value)
                    {
                        epvv_tr_file_name= dr["epvv_tr_file_name"] as string;
                    }
                }
                dr.Close();

                // A missing s_4512_tr_files row leaves both names empty. It is turned into an
                // exception so the catch below releases this archive and the rest.
                if (f_short_name == "" || f_path_cache == "")
                {
                    throw new SystemException("Файл транспортного архива ID=" + tran_file_id.ToString() + " не найден в БД!");
                }

                string epvv_tr_file = "";
                if (epvv_tr_file_name!="")
                {
                    epvv_tr_file = Path.Combine(f_path_cache, epvv_tr_file_name);
                }

                string save_file_path2 = Path.Combine(saved_out_dir, f_short_name);
                string f_short_path = Path.Combine(f_path_cache, f_short_name);

                // Removes a file left in the upload directory under the archive's name before the
                // copy.
                ixvobex.file_utils.waitable_del_file_blocking(save_file_path2, 10);

                if (expvv_mode == 0)
                {
                    // In mode 0 the epvv archive, when one is recorded, is copied instead of the
                    // plain one, under its own name. f_short_path then points at it, so the backup
                    // below also uses it.
                    if (epvv_tr_file != "")
                    {
                        f_short_path = epvv_tr_file;
                        save_file_path2 = Path.Combine(saved_out_dir, epvv_tr_file_name);
                    }
                    File.Copy(f_short_path, save_file_path2, true);
                    saved_out_dir_after = saved_out_dir;
                }

                // Only documents still in DOC_PROC_STATE_TR_CREATED move to DOC_PROC_STATE_TR_OUT.
                // Every row of the archive has its flags masked, whatever its state.
                db_conn.do_command_query("UPDATE s_4512_files SET doc_proc_status = doc_proc_status & " + doc_proc_mask.ToString()
                    + ", doc_internal_state= CASE WHEN doc_internal_state = " + ((uint)CE4512DocState.DOC_PROC_STATE_TR_CREATED).ToString()
                    + " THEN " + ((uint)CE4512DocState.DOC_PROC_STATE_TR_OUT).ToString() + " ELSE doc_internal_state END"
                    + " WHERE _4512_tr_file_id = " + tran_file_id.ToString(), true, true);

                string tr_f_req_name = "";
                // Runs after the state update, so a backup failure is only logged and never undoes
                // the upload.
                string arch_path = backup_tran_file(f_short_path, out tr_f_req_name, f_conf);
                if (arch_path != "")
                {
                    db_conn.do_command_query_par("UPDATE s_4512_tr_files SET f_path_backup = :param01 WHERE tr_file_id =" + tran_file_id.ToString(),
                        new string[] { arch_path },
                        true, true);
                }
                // Receives the upper-cased archive name set by backup_tran_file, even when that
                // backup itself was skipped.
                backup_tr_files(doc_files, tr_f_req_name);
              
                succ_count++;
                // A non-zero mode without an epvv file sends nothing and only logs the archive as
                // uploaded.
                if(expvv_mode != 0 && epvv_tr_file != "")
                {
                    string answer = "";
                    RCRFoivExArchInfo exext = new RCRFoivExArchInfo();
                    exext.chapter_type = new EnRFoivCharterType("tz");
                    exext.dt_otch = send_extract_time;
                    exext.enclosed_arch_fname = f_short_name;
                    if (expvv_mode == 2)
                    {
                        exext.is_test = true;
                    }
                    // Reports the number of documents that were in DOC_PROC_STATE_TR_CREATED for
                    // this archive.
                    exext.file_numb = doc_files.Count;
                    if (RCRFoivFactory.send_rfoiv_vpbr(db_conn, epvv_tr_file, exext,
                        bk_code, f_code, expvv_mode, out answer))
                    {
                        new REventReq(ELogLevel.UA_LOG_INFO, answer, rguid, false).log();
                    }
                    else
                    {
                        new REventReq(ELogLevel.UA_LOG_WARN, answer, rguid, false).log();
                    }
                }
                else
                {
                    new REventReq(ELogLevel.UA_LOG_INFO, "выгружен - " + f_short_name, rguid, false).log();
                }
            }
            catch (Exception ex)
            {
                error_messages.Add(ex.Message);
                // On failure this archive's rows are masked without a state change. The loop below
                // does the same for all archives not yet reached, because returning false ends the
                // run.
                db_conn.do_command_query("UPDATE s_4512_files SET doc_proc_status = doc_proc_status & " + doc_proc_mask.ToString()
                   + " WHERE _4512_tr_file_id = " + tran_file_id.ToString(), true, true);

                new REventReq(ELogLevel.UA_LOG_ERROR, ex.Message, rguid,true).log();

                for (int i = curr_idx; i < tran_ids.Count; i++)
                {
                    db_conn.do_command_query("UPDATE s_4512_files SET doc_proc_status = doc_proc_status & " + doc_proc_mask.ToString()
                        + " WHERE _4512_tr_file_id = " + tran_ids[i].ToString(), true, true);
                }
                return false;
            }
            return true;
        }

        public void post_operation()
        {
            string msg = "";
            if (saved_out_dir_after != "")
            {
                msg = "Всего выгружено архивов - " + succ_count.ToString()+" штук.\r\nПапка выгрузки - " + saved_out_dir_after;
            }
            else
            {
                msg = "Всего выгружено архивов - " + succ_count.ToString() + " штук.";
            }
            new REventReq(ELogLevel.UA_LOG_INFO, msg, rguid,true).log();

            // Each sequence is advanced once at the end of a run.
            db_conn.get_seq_and_incr("f4512_sending_state_seq", false);
            db_conn.get_seq_and_incr("f4512_inwork_state_seq", false);
        }
    }
}
