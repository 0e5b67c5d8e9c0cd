/*
 * Copies the cached files of incoming FTS 1459 archives, one archive (tr_fts_id) at a time, from
 * the server cache into the DT and SF output folders, then marks their rows in s_1459_files as
 * handed out. The constructor loads the config, set_notifyes picks the notifications, and prepare
 * checks the folders and the request and builds the queue of archive IDs, locking each one. The
 * caller then calls oper until is_ended is true, followed by clean_up to unlock leftovers and send
 * reports, and post_operation to log totals. These steps share init_error, tran_ids_to_upload,
 * info_messages and error_flag. Separate static helpers rewrite date and file-name tags in XML
 * receipt files.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.IO.Compression;

using Npgsql;
using ZstdSharp;
using ICSharpCode.SharpZipLib.Zip;
using System.Linq;

using ixvobex;

namespace cb_workflow
{
    class Cb1459InContextUpload
    {
        /// <summary>
        /// Connection for every query and update in this class, including transactions in
        /// update_we_check.
        /// </summary>
        protected PsDb db_conn;
        //-----------------------
        private RCUserReq1459ToAbs user_req;
        /// <summary>
        /// Used as the logging context for REventContext events when the request is automatic.
        /// </summary>
        private RCWorkContext work_context;
        /// <summary>
        /// Set by prepare on any failed check; once true, oper copies nothing, is_ended returns
        /// true and post_operation logs a warning instead of totals.
        /// </summary>
        private bool init_error = false;
        /// <summary>
        /// Running total of copied files across all archives, reported by post_operation.
        /// </summary>
        private int succ_count = 0;
        /// <summary>
        /// Loaded once in the constructor; prepare reads its check_out_dt_dir only for automatic
        /// requests.
        /// </summary>
        private RCFts1459Config f_conf;
        /// <summary>
        /// Set only by add_error_msg; decides whether the report file is saved and whether
        /// notifications are sent as error reports.
        /// </summary>
        private bool error_flag = false;

        /// <summary>
        /// Rewrites, in place, every top-level .xml file in dir_path. Each line that starts with
        /// the DATE_KVIT_ESDT_BNK tag is replaced by a whole new line holding proc_date as
        /// dd/MM/yyyy. A tag preceded by whitespace is not matched, and anything else on a matched
        /// line is lost.
        /// </summary>
        public static void change_ko_proc_date(string dir_path, System.DateTime proc_date)
        {
            string[] fff = System.IO.Directory.GetFiles(dir_path, "*.xml", SearchOption.TopDirectoryOnly);
            for (int i = 0; i < fff.Length; i++)
            {
                // The same Encoding.Default is used to read and write, so unchanged lines keep the
                // bytes of that code page.
                string[] ffc = System.IO.File.ReadAllLines(fff[i], Encoding.Default);
                for (int j = 0; j < ffc.Length; j++)
                {
                    if (ffc[j].StartsWith("<DATE_KVIT_ESDT_BNK>"))
                    {
                        ffc[j] = "<DATE_KVIT_ESDT_BNK>" + proc_date.ToString("dd") + "/" + proc_date.ToString("MM") + "/" + proc_date.ToString("yyyy") + "</DATE_KVIT_ESDT_BNK>";
                    }
                }
                System.IO.File.WriteAllLines(fff[i], ffc, Encoding.Default);
            }
        }


        /// <summary>
        /// Builds one receipt from a template: it copies every line of source_kvit_file_path, swaps
        /// in dt_kvit for the DATE_KVIT_ESSF_BNK line and ref_doc_f_name for the NFILE_ESSF line,
        /// and writes the result to out_kvit_file_path. The template itself is left untouched.
        /// </summary>
        protected static void generate_kvit(string out_kvit_file_path, string source_kvit_file_path, DateTime dt_kvit, string ref_doc_f_name)
        {
            string[] src_content = System.IO.File.ReadAllLines(source_kvit_file_path, Encoding.Default);
            for (int i = 0; i < src_content.Length; i++)
            {
                if (src_content[i].StartsWith("<DATE_KVIT_ESSF_BNK>"))
                {
                    src_content[i] = "<DATE_KVIT_ESSF_BNK>" + dt_kvit.ToString("dd") + "/" + dt_kvit.ToString("MM") + "/" + dt_kvit.ToString("yyyy") + "</DATE_KVIT_ESSF_BNK>";
                }
                if (src_content[i].StartsWith("<NFILE_ESSF>"))
                {
                    src_content[i] = "<NFILE_ESSF>" + ref_doc_f_name + "</NFILE_ESSF>";
                }
            }
            System.IO.File.WriteAllLines(out_kvit_file_path, src_content, Encoding.Default);
        }

        /// <summary>
        /// Writes one receipt into out_kvit_dir for each top-level SF*.xml in sf_files_dir, using
        /// the same template each time.
        /// </summary>
        public static void generate_kvits_by_sf_files_dir(string sf_files_dir, string kvit_file_source_path, string out_kvit_dir)
        {
            // Every receipt generated by this call gets this same fixed date.
            DateTime dt = new DateTime(2023, 5, 27);
            string[] all_sf_in_dir = System.IO.Directory.GetFiles(sf_files_dir, "SF*.xml", SearchOption.TopDirectoryOnly);
            foreach (string spath in all_sf_in_dir)
            {
                string fname = System.IO.Path.GetFileName(spath);

                // The output name drops the first character and prefixes F, so SF_A.xml yields
                // FF_A.xml. The NFILE_ESSF tag keeps the original name SF_A.xml.
                generate_kvit(System.IO.Path.Combine(out_kvit_dir, "F" + fname.Substring(1)), kvit_file_source_path, dt, fname);
            }
        }

        //! дополнительные поля запроса ручной обработки нотификации
        // ------------------------------------------------
        public System.DateTime _rt_last_operation_time = System.DateTime.Now;

        /// <summary>
        /// Request id used when logging through REventReq for manual requests; it is also exposed
        /// by get_rguid.
        /// </summary>
        protected string rguid = "";
        /// <summary>
        /// Target folder for DT documents, and the fallback SF folder when dest_dir_sf is empty.
        /// </summary>
        protected string dest_dir = "";
        protected string dest_dir_sf = "";
        //!
        // ------------------------------------------------

        protected string actual_dest_dir_dt = "";
        /// <summary>
        /// Set in oper only when an SF file is actually queued for copying, so post_operation names
        /// only the folders that were really used; actual_dest_dir_dt works the same way.
        /// </summary>
        protected string actual_dest_dir_sf = "";
        /// <summary>
        /// Filled by set_notifyes; read when the automatic run sends its report.
        /// </summary>
        protected List<RCNotifyFts1459> inc_notifyes = new List<RCNotifyFts1459>();
        /// <summary>
        /// Name of the archive being copied; oper sets it after reading the rows and clears it only
        /// after success, so after an exception it still names the failed archive.
        /// </summary>
        private string current_arch_file = "";
        /// <summary>
        /// When init_error is true but this is empty, post_operation logs the generic warning that
        /// document states changed.
        /// </summary>
        private string init_error_msg = "";
        /// <summary>
        /// Archive IDs locked by prepare in date order. oper removes the head only after it
        /// succeeds, and clean_up unlocks whatever is left.
        /// </summary>
        private List<long> tran_ids_to_upload = new List<long>();
        /// <summary>
        /// Timestamped lines collected by add_info_msg and add_error_msg; they become the saved
        /// report and the notification body.
        /// </summary>
        private List<string> info_messages = new List<string>();

        /// <summary>
        /// Only stores its arguments, but it also runs a database read through RCLocalDbConfig to
        /// fetch the current FTS 1459 config.
        /// </summary>
        public Cb1459InContextUpload(PsDb db_c, RCWorkContext wc, string prog_dir, RCUserReq1459ToAbs _user_req, string _rguid, string _dest_dir, string _dest_dir_sf)
        {
            work_context = wc;
            rguid = _rguid;

            db_conn = db_c;
            user_req = _user_req;
            dest_dir = _dest_dir;
            dest_dir_sf = _dest_dir_sf;
            f_conf = new RCLocalDbConfig(db_c).get_current_fts1459_config(); 
        }

        /// <summary>
        /// Builds the doc_type filter for selecting work: both incoming types, only DT, or only SF,
        /// depending on the request flags. With neither flag set it returns an empty string.
        /// </summary>
        protected string get_doc_table_predicate_to_work()
        {
            if ((user_req.have_dt_docs == true) && (user_req.have_sf_docs == true))
            {
                return " (doc_type = " + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC).ToString() + " OR doc_type =" + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF).ToString() + ") ";
            }

            if (user_req.have_dt_docs == true)
            {
                return " doc_type = " + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC).ToString() + " ";
            }
            if (user_req.have_sf_docs == true)
            {
                return " doc_type = " + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF).ToString() + " ";
            }
            return "";
        }

        /// <summary>
        /// Like get_doc_table_predicate_to_work, but it also matches the matching confirmation
        /// types. This lets error checks and the state update cover confirmations together with
        /// their documents.
        /// </summary>
        protected string get_doc_table_predicate_to_change_state()
        {
            if ((user_req.have_dt_docs == true) && (user_req.have_sf_docs == true))
            {
                return " (doc_type = " + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC).ToString() + " OR doc_type =" + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF).ToString()
                    +" OR doc_type =" + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_CONFIRM).ToString() + " OR doc_type =" + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF_CONFIRM).ToString() + ") ";
            }
            if (user_req.have_dt_docs == true)
            {
                return " (doc_type = " + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC).ToString() + " OR doc_type= " + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_CONFIRM).ToString() + ") ";
            }
            if (user_req.have_sf_docs == true)
            {
                return " (doc_type = " + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF).ToString() + " OR doc_type= " + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF_CONFIRM).ToString() + ") ";
            }
            return "";
        }

        /// <summary>
        /// Keeps only the entries that cast to RCNotifyFts1459 with the incoming-DT-info subtype.
        /// Entries of other types become null through as and are skipped. Repeated calls append, so
        /// the list can gain duplicates.
        /// </summary>
        public void set_notifyes(List<RCNotify> not_list)
        {
            for (int i = 0; i < not_list.Count; i++)
            {
                RCNotifyFts1459 ti = not_list[i] as RCNotifyFts1459;
                if ((ti != null) && (ti.not_sub_type == RCNotify1459Type.NOTIFY_FTS_1459_IN_DT_INFO))
                {
                    inc_notifyes.Add(ti);
                }
            }
        }

        /// <summary>
        /// Checks that the output folders are empty, collects the archive IDs to process grouped by
        /// creation date, makes sure none of them has check errors, and then locks them. Any
        /// failure sets init_error and stops before anything is locked.
        /// </summary>
        public void prepare()
        {
            bool proc_out_dt_dir = user_req.check_out_dt_dir;
            // For automatic runs the stored config decides whether folders are checked, overriding
            // the request.
            if (user_req.auto_gen == true)
            {
                proc_out_dt_dir = f_conf.check_out_dt_dir;
            }
            
            SortedList<DateTime, List<long>> doc_to_work = new SortedList<DateTime, List<long>>();
            NpgsqlDataReader reader = null;
            int all_es_count = 0;
            string check_dir = dest_dir;
            // A trailing separator is added only to a non-empty path; an empty dest_dir is left
            // empty.
            if (check_dir.Length > 0)
                if ((check_dir.Last() != '\\') && (check_dir.Last() != '/'))
                {
                    check_dir += "\\";
                }

            try {
                if (proc_out_dt_dir == true)
                {
                    // Any file at the top level makes the run fail. A missing folder throws
                    // DirectoryNotFoundException, which the catch below turns into init_error with
                    // its message.
                    if ((user_req.have_dt_docs == true) && (new System.IO.DirectoryInfo(check_dir).GetFiles("*.*", System.IO.SearchOption.TopDirectoryOnly).Length != 0))
                    {
                        init_error = true;
                        init_error_msg = "Папка для выгрузки файлов ЭС (DT..) - не пуста, операция не будет выполнена!";
                    }
                }

                // When dest_dir_sf is empty this resolves to dest_dir, so the same folder can be
                // checked twice.
                check_dir = get_actual_dest_dir_sf();
                if (check_dir.Length > 0)
                {
                    if ((check_dir.Last() != '\\') && (check_dir.Last() != '/') )
                    {
                        check_dir += "\\";
                    }

                    // If both folders fail the check, this SF message overwrites the DT message.
                    if ((user_req.have_sf_docs == true) && (proc_out_dt_dir == true) && (new System.IO.DirectoryInfo(check_dir).GetFiles("*.*", System.IO.SearchOption.TopDirectoryOnly).Length != 0))
                    {
                        init_error = true;
                        init_error_msg = "Папка для выгрузки файлов ЭС (SF..) - не пуста, операция не будет выполнена!";
                    }
                }
            }
            catch (System.SystemException e)
            {
                init_error = true;
                init_error_msg = "Ошибка на этапе подготовки папки выгрузки - " + e.Message;
            }

            // Automatic mode: each requested archive ID is looked up and filed under its creation
            // date. For example, IDs 10 and 11 created on the same day end up as one key holding
            // [10, 11].
            if ((user_req.fts_arhc_last_ids.Count > 0) && (init_error == false) && (user_req.auto_gen == true)) // Если это автомат - то делать отбор - иначе принять конкретные id из user_req
            {
                for (int j = 0; j < user_req.fts_arhc_last_ids.Count; j++)
                {
                    db_conn.do_exec_query("SELECT date(dt_create) as dt1 FROM s_1459_files WHERE tr_fts_id = " + user_req.fts_arhc_last_ids[j].ToString(), out reader, true, true);
                    // If several rows match, the last non-null date read wins.
                    DateTime key_date = DateTime.MinValue;  // Для пакета из более чем поной даты - будут устанавливаться все архивы на указанные даты
                    List<long> key_values = new List<long>();
                    while (reader.Read())
                    {
                        if (reader["dt1"] != DBNull.Value)
                        {
                            key_date = (DateTime)reader["dt1"];
                        }
                    }
                    reader.Close();

                    // An ID with no row, or with only null dates, aborts the whole selection.
                    if (key_date != DateTime.MinValue)
                    {
                        if (doc_to_work.ContainsKey(key_date) == false)
                        {
                            doc_to_work[key_date] = new List<long>();
                        }
                        doc_to_work[key_date].Add(user_req.fts_arhc_last_ids[j]);
                    }
                    else
                    {
                        init_error = true;
                        init_error_msg = "Некоторые архивы из запроса - небыли найдены в БД!";
                        break;
                    }
                }
            }

            // Manual mode: for each requested date it selects every inbox archive of the requested
            // types created that day and adds up their document counts.
            if ((user_req.fts_arch_load_dates.Count > 0) && (init_error == false) && (user_req.auto_gen == false))
            { // РУЧНОЙ ВЫБОР !!!
                for (int j = 0; j < user_req.fts_arch_load_dates.Count; j++)
                {
                    db_conn.do_exec_query("SELECT tr_fts_id, tr_fts_count FROM s_1459_files WHERE tr_fts_id IS NOT NULL AND date("+
                        "dt_create)= " +sql_utils.DateTime_ToSqlDateStr(user_req.fts_arch_load_dates[j], true)+
                        " AND doc_state=" + ((int)CE1459DocState.DOC_PROC_STATE_INBOX).ToString() + 
                        " AND " + this.get_doc_table_predicate_to_work() + " ORDER BY tr_fts_id", out reader, 
                        true, true);
                    // The query returns one row per file, so an archive ID repeats. Because of the
                    // ORDER BY, repeats are adjacent and only the first row of each ID is kept and
                    // counted. Rows 5, 5, 7 give [5, 7] plus the counts from the first row of 5
                    // and of 7.
                    long check_tr = 0; // Проверка уникальности ID в архиве - т.к. в одном tr_fts_id - получаем несколько записей с кол-во ЭС в каждом файле
                    List<long> key_values = new List<long>();
                    while (reader.Read())
                    {
                        // The column is read as int and then widened to long.
                        long _tr = (int)reader["tr_fts_id"];
                        if (_tr != check_tr)
                        {
                            key_values.Add(_tr);
                            all_es_count += (int)reader["tr_fts_count"];
                        }
                        check_tr = _tr;
                    }
                    reader.Close();

                    // The last ID found for a date must equal the entry at the same index in
                    // fts_arhc_last_ids, so the two request lists are parallel. A newer archive
                    // arriving since the request changes the last ID and fails the run without a
                    // message.
                    if (check_tr == user_req.fts_arhc_last_ids[j])
                    {
                        // SortedList.Add throws ArgumentException if the same date appears twice
                        // in fts_arch_load_dates.
                        doc_to_work.Add(user_req.fts_arch_load_dates[j], key_values);
                    }
                    else
                    {
                        init_error = true;
                        break;
                    }
                }
                // The total document count must equal the count given in the request; a mismatch
                // fails without a message, so post_operation logs the state-changed warning.
                if (all_es_count != user_req.es_count)
                {
                    init_error = true;
                }
            }

            // Manual mode for one archive picked by ID. The document count in the database must
            // match the request before the ID is queued.
            if ((user_req.fts_arch_id > 0) && (init_error == false) && (user_req.auto_gen == false))
            {
                db_conn.do_exec_query("SELECT dt_create, tr_fts_count FROM s_1459_files WHERE tr_fts_id = " + user_req.fts_arch_id.ToString(), out reader, true, true);
                DateTime key_date = DateTime.MinValue;
                List<long> key_values = new List<long>();
                key_values.Add(user_req.fts_arch_id);
                // If no row is found, all_es_count keeps its earlier value and key_date stays
                // MinValue, so the count check decides alone.
                if (reader.Read())
                {
                    key_date = (DateTime)reader["dt_create"];
                    if (reader["tr_fts_count"] != DBNull.Value)
                    {
                        all_es_count = (int)reader["tr_fts_count"];
                    }
                }
                reader.Close();
                if (all_es_count != user_req.es_count)
                {
                    init_error = true;
                }
                else
                {
                    // Only the date part is used as the key, like the date() keys in the other
                    // branches.
                    doc_to_work.Add(key_date.Date, key_values);
                }
            }

            // Returning here leaves nothing locked, since locking happens only below.
            if (init_error == true) return;

            // The first pass checks every archive for the check-error bit before any lock is set.
            // One bad archive therefore aborts the run with nothing locked.
            for (int i = 0; i < doc_to_work.Keys.Count; i++)
            {
                DateTime dt = doc_to_work.Keys[i];
                List<long> val_g = doc_to_work[dt];
                for (int j = 0; j < val_g.Count; j++)
                {
                    // Check тут на имеющиеся ошибки парсера или контроля формата - если в одном из архивов из набора - есть - то сообщаем об этом - и уходим
                    if (db_conn.do_scalar_query("SELECT COUNT(*) FROM s_1459_files WHERE tr_fts_id=" + val_g[j].ToString() + " AND " + this.get_doc_table_predicate_to_change_state() + " AND (doc_proc_status & " + ((uint)CE1459DocProcStatus.PROC_STATUS_MASK_CHECK_ERROR).ToString() + ") > 0",
                        true, true) > 0)
                    {
                        init_error = true;
                        init_error_msg = "Во входящих ЭС есть ошибки контроля!Снимите флаг ошибки либо удалите их и повторите операцию.";
                        return;
                    }
                }
            }

            // The second pass sets the lock bit and queues the IDs. SortedList keys ascend, so
            // oper handles the oldest dates first.
            for (int i = 0; i < doc_to_work.Keys.Count; i++)
            {
                DateTime dt = doc_to_work.Keys[i];
                List<long> val_g = doc_to_work[dt];

                //Перед тем как помечать tran_ids_to_upload - помечаем всем - что они в операции !
                for (int j = 0; j < val_g.Count; j++)
                {

                    db_conn.do_command_query("UPDATE s_1459_files SET doc_proc_status= doc_proc_status | " + ((uint)CE1459DocProcStatus.DOC1459_IS_FILE_LOCKED).ToString() +
                        " WHERE tr_fts_id=" + val_g[j].ToString(), true, true);
                    tran_ids_to_upload.Add(val_g[j]);
                }
            }

            // Logs the start of an automatic run; when both flags are set, the SF text replaces
            // the DT text.
            if (user_req.auto_gen == true)
            {
                string msg_str = "";
                if (user_req.have_dt_docs)
                {
                    msg_str = "Начало обработки принятых архивов ФТС (ESDT*) за " + user_req.we_margin_date.ToShortDateString() + " (и ранее)...";
                }
                if (user_req.have_sf_docs)
                {
                    msg_str = "Начало обработки принятых архивов ФТС (ESSF*) за " + user_req.we_margin_date.ToShortDateString() + " (и ранее)...";
                }
                new REventContext(work_context, msg_str, msg_str).log();
                add_info_msg(msg_str);
            }
        }

        /// <summary>
        /// True after an init error or once oper has taken every queued archive.
        /// </summary>
        public bool is_ended()
        {
            if (init_error == true) return true;
            return (tran_ids_to_upload.Count == 0); 
        }

        /// <summary>
        /// Handles the archive at the head of the queue. It collects source and target paths,
        /// copies all of them, and only then updates the state and unlocks the archive. It returns
        /// true after handling an archive and false when there is nothing to do or init failed.
        /// </summary>
        public bool oper()
        {
            List<string> from_files = new List<string>();
            List<string> to_files = new List<string>();

            if (init_error == true) return false;

            //! минимаскировка таймера для обработки AUTOGEN
            // -------------------------
            _rt_last_operation_time = DateTime.Now;
            //!
            //------------------------

            if (tran_ids_to_upload.Count > 0)
            {
                RCWorkContext.update_activity_time();

                string arh_name = "";
                // The head is removed only at the end, so an exception leaves this ID queued and
                // locked until clean_up clears the lock.
                long cur_trans_id = tran_ids_to_upload[0];
                int succ_c = 0;// Для отката при ошибке
                NpgsqlDataReader rd2 = null;
                bool final_guard = false;
                try
                {
                        // Reads only inbox files of the requested types, ordered by file_id, so
                        // from_files and to_files stay index-aligned.
                        db_conn.do_exec_query("SELECT tr_fts_name, f_short_name, f_path_cache, doc_type FROM s_1459_files WHERE tr_fts_id=" + cur_trans_id.ToString() +
                            " AND " + this.get_doc_table_predicate_to_work() + " AND doc_state=" + ((int)CE1459DocState.DOC_PROC_STATE_INBOX).ToString() + " ORDER BY file_id", out rd2,
                            true, true);
                        while (rd2.Read())
                        {
                            // The archive name comes from the last row that has one.
                            if (rd2["tr_fts_name"] != DBNull.Value)
                            {
                                arh_name = rd2["tr_fts_name"] as string;
                            }
                            string orig_f_name = rd2["f_short_name"] as string;

                            string f_path = "";
                            if (rd2["f_path_cache"] != DBNull.Value)
                            {
                                f_path = rd2["f_path_cache"] as string;
                            }
                            // A null or empty cache path aborts before any copy starts.
                            if (f_path == "")
                            {
                                throw new Exception("Файл - " + orig_f_name + " не найден в кэше сервера!");
                            }

                            int doc_type = (int)rd2["doc_type"];
                            from_files.Add(f_path);
                            // SF documents go to the SF folder (or dest_dir when none is set), and
                            // every other type goes to dest_dir. Each choice also records the
                            // folder for post_operation.
                            if (doc_type == (int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF)
                            {
                                actual_dest_dir_sf = get_actual_dest_dir_sf();
                                to_files.Add(System.IO.Path.Combine(get_actual_dest_dir_sf(), orig_f_name));
                            }
                            else
                            {
                                actual_dest_dir_dt = dest_dir;
                                to_files.Add(System.IO.Path.Combine(dest_dir, orig_f_name));
                            }
                        }
                        rd2.Close();
                        rd2 = null;

                        current_arch_file = arh_name;

                    // Copies in order and stops at the first missing source or failed copy, so
                    // succ_c is always the number of leading targets written.
                    for (int i = 0; i < from_files.Count; i++)
                    {
                        if (System.IO.File.Exists(from_files[i]) == false)
                        {
                            throw new SystemException("Файл - "+System.IO.Path.GetFileName(from_files[i])+" не найден в кэше сервера!");
                        }
                        if (file_utils.safe_copy_file(from_files[i], to_files[i], 3) == true)
                        {
                            succ_c++;
                        }
                        else
                        {
                            throw new SystemException("Ошибка выгрузки файла " + System.IO.Path.GetFileName(from_files[i]) +" в папку для АБС!");
                        }
                    }
                    // Reached only when every file was copied.
                    final_guard = true;
                }
                finally
                {
                    // On an exception it deletes the first succ_c targets so no partial archive is
                    // left in the folder. The exception still propagates, skipping the state
                    // update below.
                    if (final_guard == false)
                    {  //Was some error while copy. Clean up what was done.
                        for (int i = 0; i < succ_c; i++)
                        {
                            file_utils.safe_del_file(to_files[i], 2);
                        }

                    }
                    // Covers an exception raised while the reader was still open.
                    if (rd2 != null) rd2.Close();
                }
                
                // Moves every row of the archive, confirmations included, to ABS_OUT with the
                // request's processing and upload dates. There is no doc_state filter here.
                db_conn.do_command_query("UPDATE s_1459_files SET doc_state= " + ((int)CE1459DocState.DOC_PROC_STATE_ABS_OUT).ToString() + ", proc_date = " +
                    sql_utils.DateTime_ToSqlDateStr(user_req.proc_date, true) + ", upload_date = " + sql_utils.DateTime_ToSqlDateStr( user_req.upload_date, true) + " WHERE tr_fts_id=" + cur_trans_id.ToString() + " AND " + 
                    get_doc_table_predicate_to_change_state(), true, true);

                // Builds the document-type label for the per-archive message: a combined label
                // when both types were requested, otherwise the short name of the one type.
                string msg_str = "";
                if ((user_req.have_dt_docs) && (user_req.have_sf_docs))
                {
                    msg_str = "(ЭС)";
                }
                else
                {
                    if (user_req.have_dt_docs)
                    {
                        msg_str = "("+EDoc1459Helper.EDoc1459InternalTypeToStrShort(EDoc1459InternalType.DOC_TYPE_1459_IN_DOC)+")";
                    }
                    if (user_req.have_sf_docs)
                    {
                        msg_str = "("+EDoc1459Helper.EDoc1459InternalTypeToStrShort(EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF)+")";
                    }
                }

                msg_str = arh_name + ": выгружено в папку для АБС - " + succ_c.ToString() + " файлов " + msg_str;
                // Manual requests log through REventReq under rguid; automatic runs log through
                // the work context.
                if (user_req.auto_gen == false)
                {
                    new REventReq(ELogLevel.UA_LOG_INFO, msg_str, rguid, false).log();
                }
                else
                {
                    new REventContext(work_context, msg_str, msg_str).log();
                }
                succ_count += succ_c;
                add_info_msg(msg_str);
                // Clears only the lock bit, using AND with its complement, and leaves the other
                // status bits intact.
                db_conn.do_command_query("UPDATE s_1459_files SET doc_proc_status= doc_proc_status & (~" + ((uint)CE1459DocProcStatus.DOC1459_IS_FILE_LOCKED).ToString() + " ) WHERE tr_fts_id = " +
                    cur_trans_id.ToString(), true, true);
                tran_ids_to_upload.RemoveAt(0);
                current_arch_file = "";
                return true;
            }
            return false;
        }


        /// <summary>
        /// Unlocks every archive still queued, which is anything left after an exception or an
        /// early stop. Automatic runs then record the check date, unless in continuous mode, and
        /// send the report.
        /// </summary>
        public void clean_up()
        {// Сброс флагов операции у необработанных архивов
            for (int i = 0; i < tran_ids_to_upload.Count; i++)
            {
                db_conn.do_command_query("UPDATE s_1459_files SET doc_proc_status= doc_proc_status & (~" + ((uint)CE1459DocProcStatus.DOC1459_IS_FILE_LOCKED).ToString() + ")  WHERE tr_fts_id=" + tran_ids_to_upload[i].ToString(), true, true);
            }

            if (user_req.auto_gen == true)
            {
                if (user_req.continius_mode == false)
                {
                    update_we_check(user_req.we_margin_date, user_req.have_dt_docs, user_req.have_sf_docs);
                }

                // Отсылаем примечания + сохраняем отчет о работе
                send_notify_report_and_save_file(user_req.have_dt_docs, user_req.have_sf_docs);
            }
        }

        /// <summary>
        /// For each requested type it replaces the single s_we_events row inside its own
        /// transaction, deleting and then inserting, so each type keeps exactly one row holding
        /// last_work_dat.
        /// </summary>
        protected void update_we_check(System.DateTime last_work_dat, bool is_dt, bool is_sf)
        {
            if (is_dt == true)
            {
                NpgsqlTransaction tr_check = db_conn.begin_transaction(false);
                db_conn.do_command_query("DELETE FROM s_we_events WHERE en_we_type_id=" + ((int)EnWeElType.EN_WE_EL_TYPE_1459_IN_AUTOGEN_CHECK_DT).ToString(), true, true);
                db_conn.do_command_query("INSERT INTO s_we_events(en_we_type_id, last_check_dt) VALUES(" + ((int)EnWeElType.EN_WE_EL_TYPE_1459_IN_AUTOGEN_CHECK_DT).ToString() + "," +
                    sql_utils.DateTime_ToSqlDateStr(last_work_dat, true) + ")", true, true);
                db_conn.commit_transaction(tr_check);
            }
            if (is_sf == true)
            {
                NpgsqlTransaction tr_check = db_conn.begin_transaction(false);
                db_conn.do_command_query("DELETE FROM s_we_events WHERE en_we_type_id=" + ((int)EnWeElType.EN_WE_EL_TYPE_1459_IN_AUTOGEN_CHECK_SF).ToString(), true, true);
                db_conn.do_command_query("INSERT INTO s_we_events(en_we_type_id, last_check_dt) VALUES(" + ((int)EnWeElType.EN_WE_EL_TYPE_1459_IN_AUTOGEN_CHECK_SF).ToString() + "," +
                    sql_utils.DateTime_ToSqlDateStr(last_work_dat, true) + ")", true, true);
                db_conn.commit_transaction(tr_check);
            }
        }

        /// <summary>
        /// Decides the report path from the notifications, saves info_messages there when there
        /// were no errors, and sends the notifications. When any note-enabled notification exists,
        /// it sends to those alone; otherwise it sends to all, but only after an error.
        /// </summary>
        protected void send_notify_report_and_save_file(bool dt_flag, bool sf_flag) //Отсылаем примечания !!!!! + Сохраняем отчет о работе !!!
        {
            string notify_save_mask = "";
            bool had_notifies = false;
            RCSmtpNoterConfig noter_conf = new RCLocalDbConfig(this.db_conn).get_current_smtp_noter_config();
            // When the SMTP noter is off, had_notifies stays false, so the method goes on only if
            // an error was recorded.
            if (noter_conf.noter_on == true)
            {
                for (int i = 0; i < this.inc_notifyes.Count; i++)
                {

                    // The last matching notification's mask wins; when both flags are set, the SF
                    // mask overrides the DT mask.
                    if (((this.inc_notifyes[i].generate_note_if_auto_extract == true) && (inc_notifyes[i].save_auto_extract_report_mask_dt != "")) && (dt_flag == true))
                    {
                        notify_save_mask = inc_notifyes[i].save_auto_extract_report_mask_dt;
                    }

                    if (((this.inc_notifyes[i].generate_note_if_auto_extract == true) && (inc_notifyes[i].save_auto_extract_report_mask_sf != "")) && (sf_flag == true))
                    {
                        notify_save_mask = inc_notifyes[i].save_auto_extract_report_mask_sf;
                    }

                    if (inc_notifyes[i].generate_note_if_auto_extract == true)
                    {
                        had_notifies = true;
                    }
                }
            }
            // Stops when there is nothing to report: no error and no notification that asks for
            // notes.
            if ((error_flag == false) && (had_notifies == false)) return;   // Значит пока - стоп ---
            if (info_messages.Count == 0)
                return;


            // The report file is written only for an error-free run that has a mask.
            if ((this.error_flag == false) && (notify_save_mask != ""))     // Для пользователя - папки выгрузки отчетов
            { // Надо сохранить сообщения в отчет !
                try
                {
                    // Expands the mask into a path. The target folder must already exist, because
                    // it is not created here.
                    string current_m_str = RCStrProcessor.fill_res_value_mini_n_x(notify_save_mask, null);
                    if (Directory.Exists(Path.GetDirectoryName(current_m_str)) == false)
                    {
                        throw new SystemException("ошибка создания папки для формирования отчета - "+current_m_str);
                    }
                    // The saved-path line is added after writing, so the file never contains its
                    // own location.
                    File.WriteAllLines(current_m_str, info_messages.ToArray());
                    string rm = "Файл отчета об обработке входящих сохранен по пути - " + current_m_str;
                    add_info_msg(rm);
                    new REventContext(this.work_context, ELogLevel.UA_LOG_INFO, rm, rm).log();
                }
                catch (SystemException e)
                {
                    string rm = "Ошибка сохранения файла отчета об операции - по пути "+notify_save_mask+",\r\n" + e.Message;
                    add_error_msg(rm);
                    new REventContext(this.work_context, ELogLevel.UA_LOG_ERROR, "Ошибка сохранения файла отчета об операции - по пути...", rm).log();
                }
            }

            // Each notification flagged for automatic notes gets the collected messages and the
            // error flag.
            bool gen_note_set = false;
            for (int i = 0; i < inc_notifyes.Count; i++)
            {
                if (inc_notifyes[i].generate_note_if_auto_extract == true)
                {
                    inc_notifyes[i].try_send_notify_autogen_extract(noter_conf, info_messages, error_flag);
                    gen_note_set = true;
                }
            }

            // If no notification was flagged but an error occurred, every notification receives
            // the report anyway.
            if ((gen_note_set == false) && (error_flag == true))
            { // Если не было автоматических уведомлений и была ошибка - то послать все запрошенные уведомления - все равно по ошибкам.2023-06-26
                for (int i = 0; i < inc_notifyes.Count; i++)
                {
                    inc_notifyes[i].try_send_notify_autogen_extract(noter_conf, info_messages, error_flag);
                }
            }


        }


        /// <summary>
        /// Logs the outcome of the run. On an init error it logs the stored message, or the generic
        /// state-changed warning when there is none. Otherwise it logs the folders used and the
        /// total file count and advances two sequences.
        /// </summary>
        public void post_operation()
        {
            if (init_error == true)
            {// Была ошибка - если есть - то вывести сообщение
                if (init_error_msg != "")
                {
                    if (user_req.auto_gen == false)
                    {
                        new REventReq(ELogLevel.UA_LOG_WARN, init_error_msg, rguid, true).log();
                    }
                    else
                    {
                        new REventContext(work_context, ELogLevel.UA_LOG_WARN, init_error_msg, init_error_msg).log();
                    }
                    add_error_msg(init_error_msg);
                    return;
                }

                if (user_req.auto_gen == false)
                {
                    new REventReq(ELogLevel.UA_LOG_WARN, "С момента создания запроса выгрузки некотрые ЭС изменили своё состояние. Повторите операцию.", rguid, true).log();
                }
                else
                {
                    new REventContext(work_context, ELogLevel.UA_LOG_WARN, "С момента создания запроса выгрузки некотрые ЭС изменили своё состояние. Повторите операцию.", "С момента создания запроса выгрузки некотрые ЭС изменили своё состояние. Повторите операцию.").log();
                }
                add_error_msg("С момента создания запроса выгрузки некотрые ЭС изменили своё состояние. Повторите операцию.");
                return;
            }

            string msg = "";
            // Empty when no DT file was copied, so no folder line is logged.
            if (actual_dest_dir_dt != "")
            {
               msg = "Папка выгрузки (для DT..) - " + actual_dest_dir_dt;
               if (user_req.auto_gen == false)
               {
                   new REventReq(ELogLevel.UA_LOG_INFO, msg, rguid, true).log();
               }
               else
               {
                   new REventContext(work_context, ELogLevel.UA_LOG_INFO, msg, msg).log();
               }
               add_info_msg(msg);
            }
            if (actual_dest_dir_sf != "")
            {
                msg = "Папка выгрузки (для SF..) - " + actual_dest_dir_sf;
                if (user_req.auto_gen == false)
                {
                    new REventReq(ELogLevel.UA_LOG_INFO, msg, rguid, true).log();
                }
                else
                {
                    new REventContext(work_context, ELogLevel.UA_LOG_INFO, msg, msg).log();
                }
                add_info_msg(msg);
            }


            msg = "Всего выгружено файлов ЭС - " + succ_count.ToString() + " штук.";
            if (user_req.auto_gen == false)
            {
                new REventReq(ELogLevel.UA_LOG_INFO, msg, rguid, true).log();
            }
            else
            {
                new REventContext(work_context, ELogLevel.UA_LOG_INFO, msg, msg).log();
            }
            add_info_msg(msg);
            
            // Advances s_1459_inbox_state_seq and s_1459_abs_out_state_seq after every run that
            // passed preparation, even if nothing was copied.
            db_conn.get_seq_and_incr("s_1459_inbox_state_seq", true);
            db_conn.get_seq_and_incr("s_1459_abs_out_state_seq", true);
        }

        /// <summary>
        /// An empty dest_dir_sf means SF files share the DT folder.
        /// </summary>
        protected string get_actual_dest_dir_sf()
        {
            if (dest_dir_sf != "")
                return dest_dir_sf;
            return dest_dir;
        }

        /// <summary>
        /// Prefixes the local time, so a message becomes something like "14:05:09 text".
        /// </summary>
        public void add_info_msg(string st)
        {
            string add_to = System.DateTime.Now.ToString("HH:mm:ss ");
            info_messages.Add(add_to + st);
        }

        /// <summary>
        /// Besides adding an [ERROR] tag, it sets error_flag, which blocks saving the report and
        /// makes notifications go out as error reports.
        /// </summary>
        public void add_error_msg(string st)
        {
            string add_to = System.DateTime.Now.ToString("HH:mm:ss ") + "[ERROR] ";
            info_messages.Add(add_to + st);
            error_flag = true;
        }

        //! сервисные функции
        // ------------------------------------------------

        public string get_rguid
        {
            get
            {
                return rguid;
            }
        }

        /// <summary>
        /// Non-empty only while an archive is being processed, or after oper failed on one.
        /// </summary>
        public string get_last_oper_arch
        {
            get
            {
                return current_arch_file;
            }
        }
        //!
        // ------------------------------------------------
    }
}
