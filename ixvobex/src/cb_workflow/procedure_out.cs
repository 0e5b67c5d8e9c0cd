/*
 * Packs outgoing XML documents into signed, zipped and encrypted archives, and reports the results
 * by mail. RosFin4936OutEnumerator lists candidate files from a folder, sorts them and cuts the
 * list into name groups within count and size limits. RosFin4936OutContext accepts files through
 * add_es_doc, which rejects bad names and sizes. Its arch_tran_out turns one group per call into
 * an archive until it returns false. Per-run state lives in a private temp folder: queued files,
 * error copies with parallel messages, and data on each archive. set_notify_list must precede
 * send_all_notifyes, and send_all_notifyes must precede clear_tmp_files, because it moves error
 * copies out of the folder that clear_tmp_files deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using ixvobex;

namespace cb_workflow
{
    /// <summary>
    /// Per-run state for one outgoing pass: the queue of accepted files, the rejected files with
    /// their messages, the produced archives, and the notifiers that report on them.
    /// </summary>
    class RosFin4936OutContext
    {
        /// <summary>
        /// A config object built by this class from the one passed in; its size and count limits
        /// and backup templates drive validation, batching and backups.
        /// </summary>
        protected RC4936Config f_conf;
        protected PsDb db_conn;
        protected Doc4936DbFactory dbf;

        /// <summary>
        /// dest_arch_dir receives the finished .enc archives; tmp_dir holds the files of this run
        /// only and is created by init_dirs.
        /// </summary>
        protected String dest_arch_dir = "";
        protected String tmp_dir = "";

        /// <summary>
        /// These two lists run in parallel by index: entry i of the messages describes entry i of
        /// the local copies, and a local entry of "" means there is no file to attach for that
        /// message.
        /// </summary>
        protected List<string> in_error_files_local = new List<string>();
        protected List<string> in_error_files_messages = new List<string>();
        /// <summary>
        /// Filled by set_notify_list; error notifiers get rejected files, report notifiers get
        /// archive data.
        /// </summary>
        protected List<RCNotify4936> out_notitfyes = new List<RCNotify4936>();
        protected List<RCNotify4936> out_err_notifyes = new List<RCNotify4936>();
        protected List<RCRosFin4936OutData> out_archs_data = new List<RCRosFin4936OutData>();
        /// <summary>
        /// initial_input_count is the number of files accepted by add_es_doc, and
        /// input_files_processed_counter is the running position; both go into every document event
        /// as progress.
        /// </summary>
        private int initial_input_count = 0;
        private int input_files_processed_counter = 0;

        public RosFin4936OutContext(PsDb _db_conn, string prog_dir, RCWorkContext _wc,  string _dest_dir, RC4936Config rosfin4936_conf)
        {
            // Runs first, so a folder that cannot be created throws before any other field is set
            // and no context is returned.
            init_dirs(prog_dir);
            db_conn = _db_conn;
            f_conf = new RC4936Config(rosfin4936_conf);
            dbf = new Doc4936DbFactory(db_conn, EDocIOType.DOC_OUT);
            dest_arch_dir = _dest_dir;
        }

        /// <summary>
        /// Ensures prog_dir\4936 exists, then creates a fresh temp folder inside it for this run.
        /// Each step is checked afterwards and throws SystemException if the folder is still
        /// missing.
        /// </summary>
        protected void init_dirs(string prog_dir)
        {
            string guid_id = base_utils.create_file_guid();
            



            string root_out_dir = prog_dir + @"\4936";
            // The timestamp ends with an underscore so the GUID follows it directly; together they
            // keep the temp folder name unique for each context.
            string ncrn_date = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_");

            if (!Directory.Exists(root_out_dir))
            { 
                Directory.CreateDirectory(root_out_dir);
            }

            if (!Directory.Exists(root_out_dir)) throw new SystemException("Не удалось инициализировать папку \"" + root_out_dir + "\"");

            tmp_dir = root_out_dir + @"\_tmp_" + ncrn_date + guid_id;
            Directory.CreateDirectory(tmp_dir);

            if (!Directory.Exists(tmp_dir)) throw new SystemException("Не удалось инициализировать папку \"" + tmp_dir + "\"");
        }
        
        public static void gen_test()
        {
        }
        

   
        /// <summary>
        /// Validates one input file and queues it for archiving. A rejected file is copied, not
        /// moved, into tmp_dir, and its copy and message are recorded for the error mail. The
        /// original stays in place and the method returns false with err_msg set.
        /// </summary>
        public bool add_es_doc(String source_doc_full_f_path, out string err_msg)
        {
            err_msg = "";
            
            // Upper-casing makes the prefix checks below case-insensitive; the extension is
            // ignored for both length and prefix.
            string shot_name =  Path.GetFileNameWithoutExtension(source_doc_full_f_path).ToUpper();
            string dest_f_path;

            // Only names of exactly 34 or 37 characters, without extension, pass.
            if (shot_name.Length != 34 && shot_name.Length != 37)
            {
                dest_f_path = Path.Combine(tmp_dir, Path.GetFileName(source_doc_full_f_path));
                // File.Copy without overwrite throws IOException if tmp_dir already holds a file
                // of that name, so the same name rejected twice in one run raises an exception
                // instead of returning false.
                File.Copy(source_doc_full_f_path, dest_f_path);
                err_msg = "Имя файла " + Path.GetFileName(source_doc_full_f_path) + " - не соответствует нормативу";
                in_error_files_local.Add(dest_f_path);
                this.in_error_files_messages.Add(err_msg);
                return false;
            }
            if (!shot_name.StartsWith("SKO4077U") &&
                !shot_name.StartsWith("SKO115FZ"))
            {
                dest_f_path = Path.Combine(tmp_dir, Path.GetFileName(source_doc_full_f_path));
                File.Copy(source_doc_full_f_path, dest_f_path);
                err_msg = "Имя файла " + Path.GetFileName(source_doc_full_f_path) + " - не соответствует нормативу";
                in_error_files_local.Add(dest_f_path);
                this.in_error_files_messages.Add(err_msg);
                return false;
            }

            long fsize = file_utils.get_file_size(source_doc_full_f_path);
            // An empty file and a file above max_xml_size_bytes are both rejected; a file exactly
            // at the limit passes.
            if (fsize == 0 || fsize > f_conf.max_xml_size_bytes)
            {
                dest_f_path = Path.Combine(tmp_dir, Path.GetFileName(source_doc_full_f_path));
                File.Copy(source_doc_full_f_path, dest_f_path);
                err_msg = "Размер входного файла " + Path.GetFileName(source_doc_full_f_path) + 
                    " (" + fsize.ToString() + " б.) не соответствует нормативу";
                in_error_files_local.Add(dest_f_path);
                this.in_error_files_messages.Add(err_msg);
                return false;
            }
            // Files keep the order of the calls; arch_tran_out needs that order sorted so that
            // files of one name group sit next to each other.
            ordered_files.Add(source_doc_full_f_path);
            this.initial_input_count++;
            return true;
        }
        
        /// <summary>
        /// Queue of accepted source paths; arch_tran_out removes each batch it has processed from
        /// the front.
        /// </summary>
        protected List<string> ordered_files = new List<string>();

        /// <summary>
        /// Keeps only RCNotify4936 entries and sorts them by sub type into the error and report
        /// lists; other entries and other sub types are dropped. Each call adds to the lists, so a
        /// notifier passed twice is notified twice.
        /// </summary>
        public void set_notify_list(List<RCNotify> all_notifyes)
        {
            for (int i = 0; i < all_notifyes.Count; i++)
            {
                RCNotify4936 cur = all_notifyes[i] as RCNotify4936;
                if (cur !=null)
                {
                    if (cur.not_sub_type == RCNotify4936Type.NOTIFY_KYC_OUT_CHECK_ERROR)
                    {
                        out_err_notifyes.Add(cur);
                    }

                    if (cur.not_sub_type == RCNotify4936Type.NOTIFY_KYC_OUT_REPORT)
                    {
                        out_notitfyes.Add(cur);
                    }

                }
            }
        }
        /// <summary>
        /// Copies each XML and, if configured, its signature file into a backup folder built from a
        /// template filled with the file name and the date read from the XML file name. Any
        /// exception is logged and not rethrown, so a failed backup never stops archiving.
        /// </summary>
        protected void backup_es_sig_files(List<string> es_files, List<string> sign_files)
        {
            string backup_dir = f_conf.get_dir_backup_out_xml();
            // An empty template turns backup off.
            if (backup_dir == "")
            {
                return;
            }
            try
            {

                for (int i = 0; i < es_files.Count; i++)
                {


                    DateTime file_date = Doc4936DbFactory.get_date_from_es_file(es_files[i]);
                    string shot_name = Path.GetFileName(es_files[i]);
                    RCRuntimeStore addit = new RCRuntimeStore(shot_name, "", "", file_date, "");

                    string backup_dir_cur = file_utils.get_directory_name(RCStrProcessor.fill_res_value_mini_n_x(backup_dir, addit));

                    // A missing folder logs a warning and ends the whole method, so the rest of
                    // the files are not backed up.
                    if (!Directory.Exists(backup_dir_cur))
                    {

                        new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                            "Ошибка создания директории:" + backup_dir_cur, "").log();
                        return;
                    }

                    string new_path = Path.Combine(backup_dir_cur, shot_name);

                    



                    // An existing backup file of the same name is deleted first, because File.Copy
                    // here does not overwrite.
                    file_utils.waitable_del_file_blocking(new_path, 10);
                    File.Copy(es_files[i], new_path);

                    // sign_files[i] must belong to es_files[i]; arch_tran_out builds both lists in
                    // step.
                    if (f_conf.xml_out_incl_sig)
                    {
                        shot_name = Path.GetFileName(sign_files[i]);
                        addit = new RCRuntimeStore(shot_name, "", "", file_date, "");

                        backup_dir_cur = file_utils.get_directory_name(RCStrProcessor.fill_res_value_mini_n_x(backup_dir, addit));

                        if (!Directory.Exists(backup_dir_cur))
                        {

                            new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                                "Ошибка создания директории:" + backup_dir_cur, "").log();
                            return;
                        }
                        new_path = Path.Combine(backup_dir_cur, shot_name);
                        
                        file_utils.waitable_del_file_blocking(new_path, 10);
                        File.Copy(sign_files[i], new_path);
                    }

                }


            }
            catch (Exception ex)
            {
                new REvent(ex).log();
            }
 
        }

        /// <summary>
        /// Backs up the plain zip and, if zip_out_incl_enc is set, the encrypted archive, with each
        /// target folder built from the template. Both use the date taken from the plain zip's
        /// name.
        /// </summary>
        protected void backup_arch_files(string full_path_zip, string full_path_zip_enc)
        {            
            string backup_dir = f_conf.get_dir_backup_out_zip();
            if (backup_dir == "")
            {
                return;
            }
            
            // Outside the try blocks, so an exception while reading the date reaches the caller.
            DateTime file_date = Doc4936DbFactory.get_date_from_arch_file(full_path_zip);

            try
            {                
                string shot_name = Path.GetFileName(full_path_zip);
                RCRuntimeStore addit = new RCRuntimeStore(shot_name, "", "", file_date, "");

                string backup_dir_cur = file_utils.get_directory_name(RCStrProcessor.fill_res_value_mini_n_x(backup_dir, addit));

                // This return also skips the encrypted archive's backup.
                if (!Directory.Exists(backup_dir_cur))
                {

                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                        "Ошибка создания директории:" + backup_dir_cur, "").log();
                    return;
                }
                string new_path = Path.Combine(backup_dir_cur, shot_name);

                file_utils.waitable_del_file_blocking(new_path, 10);

                File.Copy(full_path_zip, new_path);


            }
            catch (Exception ex)
            {
                new REvent(ex).log();
            }



            // The encrypted copy has its own try, so a failure on the plain zip does not block it.
            if (f_conf.zip_out_incl_enc)
            {
                try
                {

                    string shot_name = Path.GetFileName(full_path_zip_enc);
                    RCRuntimeStore addit = new RCRuntimeStore(shot_name, "", "", file_date, "");
                    String backup_dir_cur = file_utils.get_directory_name(RCStrProcessor.fill_res_value_mini_n_x(backup_dir, addit));

                    if (!Directory.Exists(backup_dir_cur))
                    {
                        new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                            "Ошибка создания директории: " + backup_dir_cur, "").log();
                        return;
                    }
                    string new_path = Path.Combine(backup_dir_cur, shot_name);
                    file_utils.waitable_del_file_blocking(new_path, 10);
                    File.Copy(full_path_zip_enc, new_path);
                }
                catch (Exception ex)
                {
                    new REvent(ex).log();
                }
            }


        }
        /// <summary>
        /// Writes every file of files and then every file of files2 into a new zip at dest_file.
        /// Each entry is named by the file name only, so two inputs with the same name in different
        /// folders end up as duplicate entries.
        /// </summary>
        protected void make_out_zip_file(List<string> files, List<string> files2, string dest_file)
        {
            FileStream z_file = new FileStream(dest_file, FileMode.Create, FileAccess.Write, FileShare.Read);
            ICSharpCode.SharpZipLib.Zip.ZipOutputStream output = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(z_file);

            for (int i = 0; i < files.Count; i++)
            {
                byte[] cur_bytes = System.IO.File.ReadAllBytes(files[i]);
                ICSharpCode.SharpZipLib.Zip.ZipEntry entry1 = new ICSharpCode.SharpZipLib.Zip.ZipEntry(Path.GetFileName(files[i]));
                output.PutNextEntry(entry1);
                output.Write(cur_bytes, 0, cur_bytes.Length);
                output.CloseEntry();
            }
            for (int i = 0; i < files2.Count; i++)
            {
                byte[] cur_bytes = System.IO.File.ReadAllBytes(files2[i]);
                ICSharpCode.SharpZipLib.Zip.ZipEntry entry1 = new ICSharpCode.SharpZipLib.Zip.ZipEntry(Path.GetFileName(files2[i]));
                output.PutNextEntry(entry1);
                output.Write(cur_bytes, 0, cur_bytes.Length);
                output.CloseEntry();
            }
            z_file.Flush();
            // Closing the zip stream writes the zip directory; until then the file is not a
            // complete archive.
            output.Close();
        }

        /// <summary>
        /// Builds one archive from the head of ordered_files and moves it, encrypted, to
        /// dest_arch_dir. Returns true whenever the queue was not empty on entry, so callers loop
        /// until false. For example, with three queued files the first call archives all three and
        /// returns true, and the second finds the queue empty and returns false.
        /// </summary>
        public bool arch_tran_out(RCCryptoContact sc_from, RCCryptoContact sc_to,
            string bk_code,out List<CbDocEvtParams> _docs, out List<string> in_files_to_del, 
            out string full_res_arch_f_path, string crypt_alg)
        {

            full_res_arch_f_path = "";
            _docs = new List<CbDocEvtParams>();

            in_files_to_del = new List<string>();

            List<string> files_local_emuls = new List<string>();
            List<string> enc_sign_files = new List<string>();
            List<string> in_files_added = new List<string>();
            int cur_arch_size = 0;

            string curfile_dir = "";

            // A batch holds at most max_arch_quant_xml files.
            for (int i = 0; i < f_conf.max_arch_quant_xml && i < ordered_files.Count; i++)
            {
                // Stops at the first file whose sorted name starts a new group, so one archive
                // never mixes groups; that file stays queued for the next call.
                if (i > 0 && Doc4936DbFactory.check_4936_sorted_name_changed(Path.GetFileNameWithoutExtension(ordered_files[i - 1]).ToLower(), Path.GetFileNameWithoutExtension(ordered_files[i]).ToLower()))
                {
                    break;
                }
                string err_text = "";

                string curfile_short = Path.GetFileName(ordered_files[i]);
                string tmp_put = Path.Combine(tmp_dir, curfile_short);

                // Moves the source into tmp_dir; from here on the source folder no longer holds a
                // file that moved.
                file_utils.safely_move_file_vs_error(ordered_files[i], tmp_put, out err_text);

                curfile_dir = Path.GetDirectoryName(ordered_files[i]);
                // A failed move adds a message with an empty local entry, keeping the two error
                // lists aligned.
                if (err_text != "")
                {
                    in_error_files_messages.Add("Ошибка обработки входящего файла " + curfile_short + ": " + err_text);
                    in_error_files_local.Add("");
                }
                else
                {
                    in_files_added.Add(ordered_files[i]);
                    files_local_emuls.Add(tmp_put);
                }
                // Added whether or not the move succeeded.
                in_files_to_del.Add(ordered_files[i]);

                cur_arch_size++;
            }

            bool cont_flag = (ordered_files.Count > 0);
            // Removes every file that was looked at, including failed moves, so a failed file is
            // not retried in this context.
            ordered_files.RemoveRange(0, cur_arch_size);

            if (files_local_emuls.Count > 0)
            {
                
                bool file_added_list_copied = false;
                try
                {
                    // The archive name comes from the first file of the batch and bk_code.
                    string dest_arch_by_es_name = dbf.get_next_arch_f_name_by_es(
                        Path.GetFileNameWithoutExtension(files_local_emuls[0]).ToLower()
                        , bk_code);


                    for (int i = 0; i < files_local_emuls.Count; i++)
                    {
                        string out_file = "";
                        // Signs each XML with the sender's certificate; out_file receives the path
                        // of the produced signature file.
                        RCCryptoContext.SignFile(files_local_emuls[i], sc_from, true, ref out_file,
                            RCCryptoContext.ERCSignCryptoMode.RC_SIGN_NONE
                            );

                        // The signature file gets an "n" appended to its name, and that renamed
                        // path is what goes into the zip and the backup.
                        File.Move(out_file, out_file + "n");

                        enc_sign_files.Add(out_file + "n");
                    }

                    backup_es_sig_files(files_local_emuls, enc_sign_files);


                    string dest_arch = Path.Combine(this.tmp_dir, dest_arch_by_es_name);

                    string enc_arch_file = dest_arch + ".enc";
                    string enc_arch_file_shot = Path.GetFileName(enc_arch_file);

                    // The zip holds the XML files first, then their signatures.
                    make_out_zip_file(files_local_emuls, enc_sign_files, dest_arch);


                    List<RCCryptoContact> rec = new List<RCCryptoContact>();
                    // Both sender and recipient are listed, so either certificate can decrypt the
                    // archive.
                    rec.Add(sc_from);
                    rec.Add(sc_to);
                    
                    RCCryptoContext.EncryptFile(dest_arch,
                        enc_arch_file,rec, RCCryptoContext.get_crypto_alg_oid_by_st(crypt_alg));

                    // The size is read before the move, while the file is still in tmp_dir.
                    long arch_size = file_utils.get_file_size(enc_arch_file);

                    backup_arch_files(dest_arch, enc_arch_file);

                    string final_enc = Path.Combine(dest_arch_dir, enc_arch_file_shot);


                    string err_mes = "";
                    // A failed move throws here, which leads the finally block to put the files
                    // back.
                    file_utils.safely_move_file_vs_error(enc_arch_file, final_enc, out err_mes);
                    if (err_mes != "")
                    {
                        throw new Exception("Ошибка копирования архива в выходную папку: " + err_mes);
                    }

                    for (int i = 0; i<in_files_added.Count; i++)
                    {
                        // Each successfully moved input gets one event with the archive name and
                        // its position out of initial_input_count, for example 3 of 10.
                        _docs.Add(new CbDocEvtParams(in_files_added[i],"", enc_arch_file_shot, EDocIOType.DOC_OUT,-1, -1, ++this.input_files_processed_counter, this.initial_input_count));

                    }

                    full_res_arch_f_path = final_enc;

                    out_archs_data.Add(new RCRosFin4936OutData(files_local_emuls, enc_arch_file, this.dest_arch_dir, arch_size));

                    // Set only after every step has succeeded; any earlier exception leaves it
                    // false.
                    file_added_list_copied = true;
                }
                finally
                {
                    // On failure the temp copies are copied back into the folder of the last file
                    // in the batch under their original names, and the exception then reaches the
                    // caller. Index i matches in both lists because they were filled together.
                    if (file_added_list_copied == false)
                    {                        
                        for (int i = 0; i < in_files_added.Count; i++)
                        {
                            file_utils.safe_copy_file(files_local_emuls[i], Path.Combine(curfile_dir, Path.GetFileName(in_files_added[i])), 3);                            
                        }
                    }
                }
            }



        
            return cont_flag;
        }

        /// <summary>
        /// Deletes the whole temp folder with everything in it; a failure is only logged as a
        /// warning.
        /// </summary>
        public void clear_tmp_files()
        {
            try
            {
                System.IO.Directory.Delete(this.tmp_dir, true);
            }
            catch (Exception ex)
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                    "Ошибка:" + ex.Message, "").log();
            }
        }

        /// <summary>
        /// Does nothing when the SMTP notifier is off, in which case error copies stay in tmp_dir.
        /// Otherwise it moves error copies into a backup folder, mails them to every error
        /// notifier, and mails archive data to every report notifier.
        /// </summary>
        public void send_all_notifyes()
        {
            RCSmtpNoterConfig l_smtp = new RCLocalDbConfig(this.db_conn).get_current_smtp_noter_config();
            if (l_smtp.noter_on == false) return;
            string backup_dir = f_conf.get_dir_backup_error_xml();
            if (backup_dir != "" && this.in_error_files_local.Count>0)
            {
                if (!file_utils.contains_date_macroses(backup_dir))
                {
                    // A template without date macros gets a per-minute subfolder appended, so runs
                    // at different minutes do not mix.
                    backup_dir += "<yyyy-MM-dd_HH-mm>\\";
                }
                // If the resolved folder does not exist, backup_dir is cleared and the files are
                // reported without being moved.
                backup_dir = file_utils.get_directory_name(RCStrProcessor.fill_res_value_mini_n_x(backup_dir, null));

                if (!Directory.Exists(backup_dir))
                {
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                        "Ошибка создания директории:" + backup_dir, "").log();
                    backup_dir = "";
                }
            }


            // Each entry is replaced by a short file name for the mail. A file that failed to move
            // becomes "" and is listed without an attachment.
            for (int i = 0; i < this.in_error_files_local.Count; i++)
            {
                if (this.in_error_files_local[i] != "")
                {
                    if (backup_dir != "")
                    {
                        string new_path = Path.Combine(backup_dir, Path.GetFileName(this.in_error_files_local[i]));

                        string res_mes = "";
                        file_utils.safely_move_file_vs_error(this.in_error_files_local[i], new_path, out res_mes);



                        if (res_mes == "")
                        {
                            this.in_error_files_local[i] = Path.GetFileName(this.in_error_files_local[i]);
                        }
                        else
                        {
                            this.in_error_files_local[i] = "";
                        }
                    }
                    else
                    {
                        this.in_error_files_local[i] = Path.GetFileName(this.in_error_files_local[i]);
                    }
                }
            }

            
            if (this.in_error_files_local.Count>0)
            {
                for (int i = 0; i < this.out_err_notifyes.Count; i++)
                {
                    this.out_err_notifyes[i].try_send_notify_out_err_msg_file(l_smtp, this.in_error_files_local, this.in_error_files_messages, backup_dir);
                }
            }
            

            // Archive data goes out in batches of at most 100 per notifier; for example, 250
            // archives give mails of 100, 100 and 50, because the last index always flushes the
            // remainder.
            List<RCRosFin4936OutData> cur_100_elements = new List<RCRosFin4936OutData>();
            for (int i = 0; i < this.out_notitfyes.Count; i++)
            {
                for (int j = 0; j < this.out_archs_data.Count; j++)
                {                    
                    cur_100_elements.Add(this.out_archs_data[j]);
                    if (cur_100_elements.Count == 100 || j== this.out_archs_data.Count-1)
                    {
                        this.out_notitfyes[i].try_send_out_arch_info(l_smtp, cur_100_elements);
                        cur_100_elements = new List<RCRosFin4936OutData>();
                    }
                    
                }
            }
        }

        /// <summary>
        /// Sends one exception to every error notifier, if the SMTP notifier is on.
        /// </summary>
        public void send_general_input_error_not(Exception exc)
        {
            RCSmtpNoterConfig l_smtp = new RCLocalDbConfig(this.db_conn).get_current_smtp_noter_config();
            if (l_smtp.noter_on == false) return;

            for (int i = 0; i < this.out_err_notifyes.Count; i++)
            {
               out_err_notifyes[i].try_send_notify_out_err_msg_file(l_smtp, exc);
            }
            
        }
    }
    /// <summary>
    /// Lists files for the outgoing pass in archive-ready order, limiting one enumeration to about
    /// 100 MB and about 500 files, whole blocks only.
    /// </summary>
    class RosFin4936OutEnumerator : RCFileEnumerator
    {
        public const long max_size_block_mb = 100;
        public const long max_es_quant = 500;

        RC4936Config conf;

        public RosFin4936OutEnumerator(RC4936Config rosfin4936_conf)
            : base()
        {
            conf = new RC4936Config(rosfin4936_conf);
        }

        /// <summary>
        /// Returns true when every matching file was returned, and false when limits cut the list
        /// short so another pass is needed.
        /// </summary>
        public override bool enum_files_by_mask(out string[] f_mas, string mask, string[] exclude_files, bool inversion_flag)
        {
            string curDir, curFileName;
            // The mask is split into a folder and a file pattern; only the top folder is searched,
            // and a missing folder yields an empty result.
            file_utils.split_long_mask_for_short(mask, out curDir, out curFileName);



            string[] f_masTmp = new string[0];
            if (System.IO.Directory.Exists(curDir))
            {
                f_masTmp = System.IO.Directory.GetFiles(curDir, curFileName, System.IO.SearchOption.TopDirectoryOnly);
            }

            if (f_masTmp.Length == 0)
            {
                f_mas = new string[0];
                return true;
            }

            List<string> f_sorted = new List<string>();

            long quantity = 0;

            List<string> ignored_files = new List<string>();
            for (int i = 0; i < f_masTmp.Length; i++)
            {
                bool is_excluded = false;
                if (exclude_files != null)
                {
                    for (int j = 0; j < exclude_files.Length; j++)
                    {
                        // Exact, case-sensitive comparison of full paths, so a path written
                        // differently is not excluded.
                        if (exclude_files[j] == f_masTmp[i])
                        {
                            is_excluded = true;
                            break;
                        }
                    }
                }

                if (is_excluded)
                {
                    continue;
                }
                
                // Only names accepted by check_short_file_name_is_4936 count toward quantity, so
                // other files matched by the mask never cause a false result.
                if (Doc4936DbFactory.check_short_file_name_is_4936(Path.GetFileName(f_masTmp[i]).ToUpper()))
                {
                    quantity++;
                    // Files above max_xml_size_bytes are kept out of the blocks but still
                    // returned, so add_es_doc, which applies the same limit, can reject and report
                    // them.
                    if (new FileInfo(f_masTmp[i]).Length > this.conf.max_xml_size_bytes)
                    {
                        ignored_files.Add(f_masTmp[i]);
                    }
                    else
                    {
                        f_sorted.Add(f_masTmp[i]);
                    }

                }
            }

            // Sorting puts files of one name group next to each other, which the block cutting
            // here and in arch_tran_out relies on.
            f_sorted.Sort();

            List<string> f4936_list = new List<string>();
            long cur_sum_size = 0;

            List<string> of_block = new List<string>();
            for (int i = 0; i < f_sorted.Count; i++)
            {
                bool form_cur_block = false;
                if (i > 0)
                {
                    form_cur_block = Doc4936DbFactory.check_4936_sorted_name_changed
                        (Path.GetFileNameWithoutExtension(f_sorted[i - 1]).ToLower(), Path.GetFileNameWithoutExtension(f_sorted[i]).ToLower());
                }


                // A block closes when the name group changes or it reaches max_arch_quant_xml
                // files; the current file then opens the next block.
                if (form_cur_block || of_block.Count == this.conf.max_arch_quant_xml)
                {
                    for (int j = 0; j< of_block.Count; j++)
                    {
                        f4936_list.Add(of_block[j]);
                    }
                    of_block = new List<string>();
                    // The limits are checked only after a whole block is flushed, so the result
                    // can go past them by up to one block. For example, 700 files with blocks of
                    // 100 stop at 600, since 600 > 500; the file that opened the next block is not
                    // added.
                    if (cur_sum_size > max_size_block_mb * 1024 * 1024 || f4936_list.Count > max_es_quant)
                    {
                        break;
                    }
                }
                

                cur_sum_size += file_utils.get_file_size(f_sorted[i]);

                of_block.Add(f_sorted[i]);


            }

            
            // After a break this block has just been reset and adds nothing; after a full loop it
            // adds the last block.
            for (int j = 0; j < of_block.Count; j++)
            {
                f4936_list.Add(of_block[j]);
            }

            for (int j = 0; j < ignored_files.Count; j++)
            {
                // Inserting each at index 0 puts the oversized files first, in reverse order of
                // discovery.
                f4936_list.Insert(0, ignored_files[j]);
            }

            if (f4936_list.Count > 0)
            {
                f_mas = f4936_list.ToArray();
                // With the 700-file example above, 600 of 700 are returned and the result is
                // false.
                return f_mas.Length == quantity;
            }
            else
            {
                f_mas = new string[0];
                return true;
            }
        }

        


    }
}
