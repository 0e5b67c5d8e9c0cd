/*
 * Builds and queues an outgoing KYC electronic message. It copies the source message into a fresh
 * work folder, zips it, signs the zip and encrypts it for the sender and recipient contacts. It
 * then registers the transport file and three document rows in one database transaction, queues
 * them for the portal node and backs up the produced files. The constructor must run first: it
 * loads the KYC config and creates the folders that process_es_out writes into. set_notify_list
 * fills the notifier list that both note_err_msg overloads use to report failures.
 */
using System;
using System.Collections.Generic;
using ixvobex;
using System.IO;


namespace lkcb_workflow {
    class CbKycOutContext
    {

        /// <summary>
        /// Used for config loads, sequence values, queries and the registration transaction; it is
        /// not owned or closed here.
        /// </summary>
        protected PsDb db_conn;

        /// <summary>
        /// Loaded once in the constructor. Backup folders, the enc/sig backup flags and the
        /// uniqueness check are read from this snapshot, so later config changes are not seen by
        /// this instance.
        /// </summary>
        protected RCKycConfig f_conf;

        public const bool mcd_test = false;

        /// <summary>
        /// Per-instance folder under kyc\out_tran; process_es_out adds a guid subfolder for each
        /// message.
        /// </summary>
        protected string dir_tran_out = "";

        protected RCWorkContext wc;

        protected string dir_tmp = "";

        /// <summary>
        /// Filled only by set_notify_list; while it is empty, error notes send nothing.
        /// </summary>
        protected List<RCNotifyKyc> notyfies = new List<RCNotifyKyc>();

        /// <summary>
        /// Order matters: db_conn and f_conf are set before init_dirs, and init_dirs may throw,
        /// which aborts construction.
        /// </summary>
        public CbKycOutContext(PsDb db_c, string prog_dir, RCWorkContext _wc) 
        {
            wc = _wc;
            this.db_conn = db_c;
            this.f_conf = (new RCLocalDbConfig(db_c)).get_current_kyc_config();
            init_dirs(prog_dir);

        }

        protected void init_dirs(string _prog_data_dir)
        {
            // A guid appended to a second-resolution timestamp keeps folder names distinct even
            // when two instances start in the same second; the timestamp format ends with an
            // underscore, so the guid follows it directly.
            string dir_time_id = base_utils.create_file_guid();
            string work_dir = _prog_data_dir + "\\kyc";
            string tmp_dt_path = System.DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_");
            if (!System.IO.Directory.Exists(work_dir))
            {
                System.IO.Directory.CreateDirectory(work_dir);
            }
            // Checked again after creation, so a folder that still does not exist raises a
            // SystemException instead of failing later on a write.
            if (!System.IO.Directory.Exists(work_dir)) {
                throw new SystemException("Не удалось инициализировать папку \"" + work_dir + "\"");
            }
            dir_tran_out = work_dir + "\\out_tran\\" + tmp_dt_path + dir_time_id;
            // "_tmp_out" is joined to the timestamp with no separator, so this folder sits
            // directly in work_dir beside out_tran, not inside it.
            dir_tmp = work_dir + "\\_tmp_out" + tmp_dt_path + dir_time_id;
            // CreateDirectory also creates the intermediate out_tran folder when it is missing.
            System.IO.Directory.CreateDirectory(dir_tran_out);
            if (!System.IO.Directory.Exists(dir_tmp)) {
                System.IO.Directory.CreateDirectory(dir_tmp);
            }
            if (!System.IO.Directory.Exists(dir_tran_out))
            {
                throw new SystemException("Не удалось инициализировать папку \"" + dir_tran_out + "\"");
            }
            if (!System.IO.Directory.Exists(dir_tmp))
            {
                throw new SystemException("Не удалось инициализировать временную папку \"" + dir_tmp + "\"");
            }
            string err_mx = "";
            // Clears old subfolders of out_tran using the argument 20 and an empty third argument;
            // any error text only produces a warning event, and construction continues.
            file_utils.clear_subfolder_older(work_dir + "\\out_tran\\", 20, "", out err_mx);
            if (err_mx != "") {
                new REvent(ELogLevel.UA_LOG_WARN,ELogType.UA_LOGT_SYSTEM,"Ошибка очистки временной папки для KYC",err_mx);
            }

        }

        /// <summary>
        /// Appends and never clears, so calling it twice stores matching notifiers twice. Entries
        /// that are not RCNotifyKyc are skipped because the as-cast yields null; only the
        /// NOTIFY_KYC_OUT_CHECK_ERROR subtype is kept.
        /// </summary>
        public void set_notify_list(List<RCNotify> not_list)
        {
            for (int i = 0; i < not_list.Count; i++) {
                RCNotifyKyc kyc_not = not_list[i] as RCNotifyKyc;
                if (kyc_not == null) continue;
                if (kyc_not.not_sub_type == RCNotifyKycType.NOTIFY_KYC_OUT_CHECK_ERROR) notyfies.Add(kyc_not);
            }
        }

        /// <summary>
        /// Recursive delete of the whole temp folder; Directory.Delete throws if the folder is
        /// already gone.
        /// </summary>
        public void clear_tmp_dirs() {
            System.IO.Directory.Delete(dir_tmp, true);
        }

        /// <summary>
        /// Reads the whole source into memory and writes it as a single entry named by the source
        /// file name without its folder. FileMode.Create overwrites an existing destination. Any
        /// exception becomes a false return with a prefixed message.
        /// </summary>
        protected bool make_out_zip_file(string source_file, string dest_file, out string err_msg) {
            err_msg = "";
            try
            {
                System.IO.FileStream foutput = new System.IO.FileStream(dest_file, FileMode.Create, FileAccess.Write, FileShare.Read);
                byte[] zf_b = System.IO.File.ReadAllBytes(source_file);
                ICSharpCode.SharpZipLib.Zip.ZipOutputStream zipout = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(foutput);
                ICSharpCode.SharpZipLib.Zip.ZipEntry newEntry = new ICSharpCode.SharpZipLib.Zip.ZipEntry(Path.GetFileName(source_file));
                zipout.PutNextEntry(newEntry);
                zipout.Write(zf_b, 0, zf_b.Length);
                zipout.CloseEntry();
                foutput.Flush();
                // Closing the zip stream finishes the archive and closes the underlying file
                // stream as well.
                zipout.Close();

            }
            catch (Exception ex)
            {
                err_msg = "Ошибка упакавки в zip: " + ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rereads the SMTP notifier config on every call; when the notifier is off nothing is
        /// sent, otherwise each stored notifier is tried with the parsed document.
        /// </summary>
        protected void note_err_msg(DocKycReq source_es_doc, string err_txt) {
            RCSmtpNoterConfig noter_config = (new RCLocalDbConfig(db_conn)).get_current_smtp_noter_config();
            if (!noter_config.noter_on)
            {
                return;
            }
            for (int i = 0; i < notyfies.Count; i++) {
                notyfies[i].try_send_notify_out_err_msg(noter_config, source_es_doc, err_txt);
            }

        }

        /// <summary>
        /// Overload for failures that happen before a DocKycReq exists, such as the initial copy,
        /// so only the source path can be reported.
        /// </summary>
        protected void note_err_msg(string source_f_path, string err_txt)
        {
            RCSmtpNoterConfig noter_config = (new RCLocalDbConfig(db_conn)).get_current_smtp_noter_config();
            if (!noter_config.noter_on)
            {
                return;
            }
            for (int i = 0; i < notyfies.Count; i++)
            {
                notyfies[i].try_send_notify_out_err_msg_file(noter_config, source_f_path, err_txt);
            }

        }

        protected void backup_files(List<DocKycReq> docs, DocP5TranReq tran_req, DateTime otch_dt) {
            //получим нормальный код отчета
            string f_code = tran_req.get_short_f_name;
            // Stripping the extension twice handles a double extension: "ABC.zip.enc" becomes
            // "ABC.zip", then "ABC"; a name without an extension is left unchanged.
            if (Path.GetFileNameWithoutExtension(f_code) != f_code) f_code = Path.GetFileNameWithoutExtension(f_code);
            if (Path.GetFileNameWithoutExtension(f_code) != f_code) f_code = Path.GetFileNameWithoutExtension(f_code);

            //сделаем бэкапы
            DateTime dt_create_part = tran_req.get_dt_create;

            string trans_backup_dir = "";
            string backup_file = "";

            // The encrypted transport file is backed up only when a zip backup folder is set,
            // zip_out_incl_enc is on and the cached path ends in ".enc", compared
            // case-insensitively.
            if (f_conf.get_dir_zip_out_backup() != "" && f_conf.zip_out_incl_enc && Path.GetExtension(tran_req.get_cache_f_path).ToLower() == ".enc")
            {
                trans_backup_dir = f_conf.get_dir_zip_out_backup();
                try
                {
                    string sfname = Path.GetFileName(tran_req.get_cache_f_path);
                    RCRuntimeStore svs = new RCRuntimeStore(sfname, "", "", otch_dt, f_code);
                    svs.set_p5_msg_date_time(dt_create_part);
                    // The backup template is filled from the file name, report date, report code
                    // and message time, and its folder part is taken. That folder is not created
                    // here; if it is missing, a warning is logged and the whole method returns,
                    // which skips the document backups as well.
                    string tmp_dir = file_utils.get_directory_name(RCStrProcessor.fill_res_value_mini_n_x(trans_backup_dir, svs));
                    if (!Directory.Exists(tmp_dir))
                    {
                        new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка создания директории:" + tmp_dir, "").log();
                        return;
                    }

                    backup_file = Path.Combine(tmp_dir, sfname);

                    //на всякий случай отработаем и блокировку + в цикле - если файл с блокировкой - подождем 10 секунд
                    file_utils.waitable_del_file_blocking(backup_file, 10);

                    File.Copy(tran_req.get_cache_f_path, backup_file);
                    db_conn.do_command_query_par("UPDATE s_p5_tr_files SET f_path_backup=:param01 WHERE tr_file_id="+tran_req.get_tr_file_id.ToString(), new string[] { backup_file }, true);

                }
                catch (Exception ex)
                {
                    // Failures here are only logged; the document backups below still run.
                    new REvent(ex).log();
                }

            }


            // Chooses a target per document type: the outgoing document goes to the KYC backup
            // folder, a ".zip" container with no set type goes to the zip folder, and the
            // signature goes to the zip folder only if zip_out_incl_sig is on. Any other type, or
            // an empty folder setting, is skipped.
            for (int i = 0; i < docs.Count; i++)
            {
                bool zip_update_allow = false;
                if (docs[i].get_type == EDocKycInternalType.DOC_TYPE_KYC_OUT_DOC)
                {
                    if (f_conf.get_dir_kyc_out_backup() == "") continue;
                    trans_backup_dir = f_conf.get_dir_kyc_out_backup();
                }
                else if ( docs[i].get_type == EDocKycInternalType.DOC_TYPE_KYC_NOT_SET && Path.GetExtension(docs[i].get_short_f_name).ToLower() == ".zip")
                {
                    if (f_conf.get_dir_zip_out_backup() == "") continue;
                    trans_backup_dir = f_conf.get_dir_zip_out_backup();
                    // The zip's backup path is also written to the transport row. Because this
                    // loop runs after the enc backup, it replaces the path stored there earlier.
                    zip_update_allow = true;

                }
                else if (docs[i].get_type == EDocKycInternalType.DOC_TYPE_KYC_TRANSP_FILE_SIG)
                {
                    if (f_conf.get_dir_zip_out_backup() == "" || !f_conf.zip_out_incl_sig) continue;
                    trans_backup_dir = f_conf.get_dir_zip_out_backup();
                }
                else {
                    continue;
                }
                try {
                    string sfname = Path.GetFileName(docs[i].get_cache_f_path);
                    RCRuntimeStore svs = new RCRuntimeStore(sfname, "", "", otch_dt, f_code);
                    svs.set_p5_msg_date_time(dt_create_part);
                    string tmp_dir = file_utils.get_directory_name(RCStrProcessor.fill_res_value_mini_n_x(trans_backup_dir,svs));
                    if (!Directory.Exists(tmp_dir)) {
                        new REvent(ELogLevel.UA_LOG_WARN,ELogType.UA_LOGT_SYSTEM,"Ошибка создания директории:"+tmp_dir,"").log();
                        // break ends the loop, so the documents that follow are not backed up
                        // either.
                        break;
                    }

                    backup_file = Path.Combine(tmp_dir, sfname);

                    //на всякий случай отработаем и блокировку + в цикле - если файл с блокировкой - подождем 10 секунд
                    file_utils.waitable_del_file_blocking(backup_file, 10);

                    File.Copy(docs[i].get_cache_f_path, backup_file);
                    // Records the backup location on the document's own s_kyc_files row, keyed by
                    // its id.
                    db_conn.do_command_query_par("UPDATE s_kyc_files SET f_path_backup=:param01 WHERE file_id =" + docs[i].get_id.ToString(), new string[] { backup_file }, true);

                    if (zip_update_allow) {
                        db_conn.do_command_query_par("UPDATE s_p5_tr_files SET f_path_backup=:param01 WHERE tr_file_id=" + tran_req.get_tr_file_id.ToString(), new string[] { backup_file }, true);
                    }


                }
                catch (Exception ex)
                {
                    new REvent(ex).log();
                }


            }


        }

        /// <summary>
        /// Returns false without querying when the uniqueness check is off. A null name is treated
        /// as empty, and single quotes are doubled before the name is embedded in the SQL. ILIKE
        /// matches without regard to case, and only outgoing KYC document rows count.
        /// </summary>
        protected bool check_was_out_earlyer(string short_f_name, out DateTime was_dt_time) {
            was_dt_time = DateTime.MinValue;
            if (!f_conf.check_out_es_uniqueness) return false;
            string sql_f_name = (short_f_name ?? "").Replace("'", "''");
            if (db_conn.do_scalar_query("SELECT COUNT(*) FROM s_kyc_files WHERE f_short_name ILIKE '" + sql_f_name + "' AND doc_internal_type=" + ((int)EDocKycInternalType.DOC_TYPE_KYC_OUT_DOC).ToString() + " AND io_type = " + ((int)EDocIOType.DOC_OUT).ToString()) == 0) return false;
            Npgsql.NpgsqlDataReader reader = null;
            db_conn.do_exec_query("SELECT dt_create FROM s_kyc_files WHERE f_short_name ILIKE '" + sql_f_name + "' AND doc_internal_type=" + ((int)EDocKycInternalType.DOC_TYPE_KYC_OUT_DOC).ToString() + " AND io_type = " + ((int)EDocIOType.DOC_OUT).ToString() + " ORDER BY dt_create ", out reader);
            // Rows come in ascending dt_create order and each one overwrites the value, so
            // was_dt_time ends as the most recent send time.
            while (reader.Read())
            {
                was_dt_time = (DateTime)reader["dt_create"];
            }
            reader.Close();

            return true;
        }


        /// <summary>
        /// Returns true once the message is committed and queued. On any handled failure it returns
        /// false with critical_error_txt set. Exceptions thrown during registration propagate after
        /// the rollback.
        /// </summary>
        public bool process_es_out(string source_es_path, RCCryptoContact c_cont_from, RCCryptoContact c_cont_to, out string critical_error_txt, string crypt_alg_name) {
            critical_error_txt = "";
            //выясним сперва - рабочие ли настройки для работы с порталом
            RCP5AccMapConfig acm_conf = (new RCLocalDbConfig(db_conn)).get_current_p5_acc_map_config();
            bool m_errs;
            bool m_was;
            // Resolves the portal node for the KYC outgoing type; an empty node or a mapping error
            // fails before any file or database work.
            string nrsp_node = acm_conf.get_node_id_for_otch_type(db_conn, (uint)EDocP5TranType.P5_TRAN_KYC_OUT, out m_was, out m_errs);
            if (nrsp_node == "" || m_errs)
            {
                critical_error_txt = "Транспортные настройки для работы с порталом - не заданы!";
                return false;
            }

            //а может файл с таким именем уже был отправлен?
            string short_f_name = Path.GetFileName(source_es_path);
            DateTime was_dt = DateTime.MinValue;
            // The duplicate check runs before anything is copied, so a rejected name leaves no
            // work folder behind.
            if (check_was_out_earlyer(short_f_name, out was_dt)) {
                critical_error_txt = "ЭС '"+short_f_name+"' было отправлено ранее, крайний раз - "+was_dt.ToString("dd.MM.yyyy HH:mm");
                return false;
            }
		
            DateTime cur_datetime = DateTime.Now; 
			
            // A guid subfolder per message keeps the working copies of concurrent or repeated
            // calls apart.
            string factory_id = dir_tran_out + "\\"+base_utils.create_file_guid();
			
            System.IO.Directory.CreateDirectory(factory_id);
            //копируем, чтобы не работать с оригиналом

            string factory_source_es_file = factory_id+"\\"+short_f_name;

            string op_error = "";
            // The copy fails before any document is parsed, so the path-based note_err_msg
            // overload reports it.
            if (!file_utils.safe_copy_file(source_es_path, factory_source_es_file, out op_error))
            {
                critical_error_txt = op_error;
                note_err_msg(source_es_path, critical_error_txt);
                return false;

            }

            //берем идентификатор оберточного файла транспортного конверта
            long _tr_file_id = db_conn.get_seq_and_incr("s_p5_file_id_seq");

            //это ES док + заодно источник остальных файлов
            DocKycReq es_init_doc = new DocKycReq(_tr_file_id, db_conn.get_seq_and_incr("s_p5_file_id_seq"), cur_datetime, EDocKycInternalType.DOC_TYPE_KYC_OUT_DOC, factory_source_es_file);
            // Parse problems come back through get_proc_error_msg instead of an exception; a
            // non-empty message aborts the send.
            if (es_init_doc.get_proc_error_msg != "")
            {
                critical_error_txt = es_init_doc.get_proc_error_msg;
                note_err_msg(es_init_doc, critical_error_txt);
                return false;
            }
            //задать видимость объекта - документу
            es_init_doc.set_visible();
            //получаем имя будущего zip-файла
            string zip_short_name = es_init_doc.get_preffered_out_zip_container_name();
            string zip_cache = factory_id + "\\" + zip_short_name;
			
            // On failure the zip error text has already been placed in critical_error_txt through
            // the out parameter.
            if (!make_out_zip_file(factory_source_es_file, zip_cache, out critical_error_txt))
            {
				
                note_err_msg(es_init_doc, critical_error_txt);
                return false;
            }

            //сделали zip
            DocKycReq zip_mask = new DocKycReq(_tr_file_id, db_conn.get_seq_and_incr("s_p5_file_id_seq"), cur_datetime,System.DateTime.MinValue,"", EDocKycInternalType.DOC_TYPE_KYC_NOT_SET,EDocIOType.DOC_OUT , zip_cache);

            //подпишем zip
            string err_sig = "";
            DocKycReq zip_sig_doc = null;
            try
            {
                // err_sig is passed by ref and is then used as the file path argument of the
                // signature document below.
                RCCryptoContext.SignFile(zip_cache, c_cont_from, true, ref err_sig, RCCryptoContext.ERCSignCryptoMode.RC_SIGN_NONE);

            }
            catch (Exception ex)
            {
                critical_error_txt = ex.Message;
                note_err_msg(es_init_doc, critical_error_txt);
                return false;

            }
            zip_sig_doc = new DocKycReq(_tr_file_id, db_conn.get_seq_and_incr("s_p5_file_id_seq"), cur_datetime, System.DateTime.MinValue, "", EDocKycInternalType.DOC_TYPE_KYC_TRANSP_FILE_SIG, EDocIOType.DOC_OUT, err_sig);

            string enc_cache = zip_cache+".enc";
			
            //шифруем zip
            List<RCCryptoContact> conts = new List<ixvobex.RCCryptoContact>();

            // Both the sender and the recipient contacts are passed as encryption recipients.
            conts.Add(c_cont_from);

            conts.Add(c_cont_to);
            try
            {
                // The algorithm name is turned into an OID before encryption; any exception aborts
                // with its message.
                RCCryptoContext.EncryptFile(zip_cache, enc_cache, conts, RCCryptoContext.get_crypto_alg_oid_by_st(crypt_alg_name));
            }
            catch (Exception ex)
            {
                critical_error_txt = ex.Message;
                note_err_msg(es_init_doc, critical_error_txt);
                return false;
            }

            //транспортный файл
            DocP5TranReq tran_req = new DocP5TranReq(_tr_file_id, cur_datetime, enc_cache, (uint)(EDocP5TranType.P5_TRAN_KYC_OUT));

            //регистрация в БД

            Npgsql.NpgsqlTransaction trans = db_conn.begin_transaction();

            // The transport row, the three document rows and the queue registration are committed
            // together or not at all.
            try
            {

                //собственно транспортный файл
                tran_req.register_db(db_conn);

                //три файла - документ, zip и его sign - регистрация в s_kyc_files


                es_init_doc.register_db(db_conn, tran_req, es_init_doc.get_otch_date);

                zip_mask.register_db(db_conn, tran_req, es_init_doc.get_otch_date);

                zip_sig_doc.register_db(db_conn, tran_req, es_init_doc.get_otch_date);

                //постановка в транспортную очередь
                string sstate = "";
                if (!tran_req.rc_tran_register_out(db_conn, nrsp_node ,out sstate))
                {
                    db_conn.rollback_transaction(trans);
                    // Setting trans to null stops the finally block from rolling back a second
                    // time.
                    trans = null;
                    critical_error_txt = sstate;
                    note_err_msg(es_init_doc, sstate);
                    return false;

                }

                db_conn.commit_transaction(trans);
                trans = null;
                // The monitor is signalled only after a successful commit, and only when P5
                // features are enabled.
                if (TrGlobal.get_user_data().is_p5_features_enables())
                {
                    RCP5UpdaterTr.stat_monitor.signal_new_msg_out(_tr_file_id);

                }

            }
            finally
            {
                // Rolls back only when an exception escaped before commit; the exception still
                // reaches the caller.
                if (trans != null) db_conn.rollback_transaction(trans);
            }

            //бэкап файлов

            //файлы для backup - 
            List<DocKycReq> back_files = new List<DocKycReq>();
            // Backups run after the commit; their failures are only logged and do not change the
            // return value.
            back_files.Add(es_init_doc);
            back_files.Add(zip_mask);
            back_files.Add(zip_sig_doc);
            backup_files(back_files, tran_req, es_init_doc.get_otch_date);


            string nlog_i = "Обработан файл на отправку - "+short_f_name+" ("+es_init_doc.get_short_info(false)+")";
            string nlog_i_full = nlog_i+"\r\nФайлы сообщения:";
            nlog_i_full +="\r\n   "+tran_req.get_short_f_name;
            nlog_i_full +="\r\n   "+zip_sig_doc.get_short_f_name;
            nlog_i_full += "\r\nвыложены на отправку в портал ЕПВВ";

            // The success event is tied to the work context given at construction.
            new REventContext(this.wc, nlog_i , nlog_i_full).log();


            //сдвинем счетчик состояния исходящих KYC
            db_conn.get_seq_and_incr("s_kyc_out_state_seq");
            return true;
        }



    }
}
