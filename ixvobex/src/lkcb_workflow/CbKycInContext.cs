/*
 * Processes incoming KYC envelopes listed in tr_msg_in. Each attachment is copied into a
 * per-instance working folder, an .enc envelope is decrypted and its detached signature is
 * checked, and the archive inside is unpacked. The extracted documents are copied to dest_dir, all
 * records are registered in one database transaction, and the files are then backed up. The
 * long-id process_new_zip_file drives one message and calls the string overload once per envelope
 * attachment. Errors go through signal_in_proc_error, which logs them and also queues them for
 * send_notifications. The constructor loads the KYC config and creates the working folders, and
 * set_notify_list fills the recipient lists that both notification paths read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Npgsql;
using System.Data.Common;
using ixvobex;



namespace lkcb_workflow
{
    /// <summary>
    /// State for one processing run. The error queue and the recipient lists fill up across every
    /// envelope this instance handles, and nothing here ever empties them.
    /// </summary>
    class CbKycInContext
    {
        /// <summary>
        /// The connection used for all queries, sequences and the registration transaction; the
        /// caller supplies it and this class never closes it.
        /// </summary>
        protected PsDb db_conn = null;
        protected RCWorkContext wc;
        /// <summary>
        /// The KYC config is read once in the constructor, so config changes made later are not
        /// seen by this instance.
        /// </summary>
        protected RCKycConfig f_conf;


        /// <summary>
        /// This is the target folder for extracted documents. It is also quoted in the log text
        /// that reports where files were placed.
        /// </summary>
        protected string dest_dir = "";
        /// <summary>
        /// A unique folder for this instance, created by init_dirs. Each envelope gets its own guid
        /// subfolder inside it.
        /// </summary>
        protected string dir_tran_in = "";
        protected string dir_tmp = "";



        /// <summary>
        /// Recipients of error notifications. set_notify_list fills this from entries whose sub
        /// type is the check-error type.
        /// </summary>
        protected List<RCNotifyKyc> notifyes_in_errors = new List<RCNotifyKyc>();
        protected List<RCNotifyKyc> notifyes_in = new List<RCNotifyKyc>();
        /// <summary>
        /// in_error_tks and in_error_messages are parallel lists. Entry i of one belongs to entry i
        /// of the other, and signal_in_proc_error always appends to both together.
        /// </summary>
        List<DocP5TranReq> in_error_tks = new List<DocP5TranReq>();
        List<string> in_error_messages = new List<string>();




        public CbKycInContext(PsDb db_c, string prog_dir, RCWorkContext _wc,
                                                    string _dest_dir)
        {
            // init_dirs runs before dest_dir is assigned. It only uses prog_dir, so the order does
            // not matter for it.
            wc = _wc;
            db_conn = db_c;
            f_conf = new RCLocalDbConfig(db_c).get_current_kyc_config();
            init_dirs(prog_dir); // очистка ниже
            dest_dir = _dest_dir;
        }

        //---------------------------------------------------------------------
        public void process_new_zip_file(long rc_tr_msg_in_id, out List<string> res_list_path, RCCryptoContact c_ab_to)
        {

            // Paths of the documents that were copied to dest_dir successfully are collected here,
            // across all attachments of the message.
            res_list_path = new List<string>();

            /////////////////////////////////////
            // зачитываем время сообщения          
            DateTime rc_dt_send = DateTime.MinValue;
            // These defaults stay in effect when no tr_msg_in row matches the id: a freshly
            // generated guid, an empty registration number and DateTime.MinValue as the send time.
            string rc_tr_guid = base_utils.create_file_guid();
            string rc_regnum = "";
            NpgsqlDataReader rd = null;

            db_conn.do_exec_query("SELECT date_msg, date_recv, guid, reg_number " +
                                            "FROM tr_msg_in WHERE \"id\"=" +
                               rc_tr_msg_in_id.ToString(), out rd, true, true);
            if (rd.Read())
            {
                rc_tr_guid = rd["guid"] as string;
                if (rd["reg_number"] != DBNull.Value)
                    rc_regnum = rd["reg_number"] as string;
                // The message date is converted to local time. When it is NULL, date_recv is used
                // as stored, with no conversion.
                if (rd["date_msg"] != DBNull.Value)
                {
                    rc_dt_send = (DateTime)rd["date_msg"];
                    rc_dt_send = rc_dt_send.ToLocalTime();
                }
                else
                    rc_dt_send = (DateTime)rd["date_recv"];
            }
            rd.Close();

            /////////////////////////////////////
            // зачитываем имена файлов           
            List<string> inc_files = new List<string>();
            rd = null;

            db_conn.do_exec_query("SELECT name_full " +
                                         "FROM tr_msg_in_files WHERE msg_id=" +
                               rc_tr_msg_in_id.ToString(), out rd, true, true);
            // Every attachment name of the message is read before any processing starts. This
            // closes the reader before the DELETE and the per-file work reuse the connection.
            while (rd.Read())
            {
                inc_files.Add(rd["name_full"] as string);
            }
            rd.Close();

            // обязательно удаляем файлы сообщения из БД (на случай повторного запуска и ошибки обработки)
            if (rc_tr_guid != "") db_conn.do_command_query_par("DELETE FROM s_p5_tr_files WHERE tr_file_guid=:param01",
                                                                                                  new string[] { rc_tr_guid }, true, true);


            // обработка файлов внутри сообщения 
            for (int ika = 0; ika < inc_files.Count; ika++)
            {
                // The extension is lowercased, so ".ENC" and ".enc" are handled the same way.
                // Signature files are skipped here because the string overload picks up the
                // signature that sits next to each envelope.
                string extens = Path.GetExtension(inc_files[ika]).ToLower();
                if (extens == ".enc" || extens == ".zip")
                {
                    process_new_zip_file(inc_files[ika], res_list_path, rc_dt_send, rc_tr_guid, rc_regnum, c_ab_to);
                }
                else if (extens == ".sign" || extens == ".sig")
                    continue;
                else
                {
                    // Unsupported attachments are only logged as a warning and do not stop the
                    // remaining files.
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                        "Обработка входящих ПЗСК :" + Path.GetFileName(inc_files[ika]) + " - тип расширения не поддерживается:" + extens,
                            "Обработка входящих ПЗСК - тип расширения не поддерживается:" + extens +
                            "\r\nИмя файла вложения:" + Path.GetFileName(inc_files[ika]) +
                            "\r\nGuid входящего сообщения: " + rc_tr_guid +
                            "\r\nДата сообщения: " + base_utils.date_time_to_string_ai(rc_dt_send) +
                            "\r\nРег. номер:" + rc_regnum).log();
                }
            }
            // The message is marked as no longer new only after every attachment has been handled.
            // If the overload throws, for example from the registration transaction, this line is
            // not reached.
            db_conn.do_command_query("UPDATE tr_msg_in SET is_new=false WHERE \"id\"=" + rc_tr_msg_in_id.ToString(), true, true);
            db_conn.get_seq_and_incr("s_kyc_inbox_state_seq", true);
        }
        //----------------------------------------------
        protected void backup_files(List<DocKycReq> docs, DocP5TranReq tran_req, DateTime es_date)
        {
            // Transport records of the TO_KO type are dropped first, so they are never backed up.
            // The `i--` keeps the index on the element that moves into the freed slot. The
            // caller's list is changed in place.
            for (int i = 0; i < docs.Count; i++)
            {
                if (docs[i].get_type == EDocKycInternalType.DOC_TYPE_KYC_TRANSP_FILE_TO_KO)
                {
                    docs.RemoveAt(i--);
                }
            }

            string orig_file_name = tran_req.get_short_f_name;

            // Up to two extensions are stripped. For example, "abc.zip.enc" becomes "abc.zip" and
            // then "abc", and that name is passed into the path template.
            if (Path.GetFileNameWithoutExtension(orig_file_name) != orig_file_name)
                orig_file_name = Path.GetFileNameWithoutExtension(orig_file_name);
            if (Path.GetFileNameWithoutExtension(orig_file_name) != orig_file_name)
                orig_file_name = Path.GetFileNameWithoutExtension(orig_file_name);

            DateTime df_msg_dt = tran_req.get_dt_create;


            string backup_path_d = "";
            string file_backup_path = "";

            // полный бэкап

            
            if (f_conf.get_dir_zip_in_backup() != "" && f_conf.zip_in_incl_enc && Path.GetExtension (tran_req.get_cache_f_path ).ToLower ()==".enc" )
            {
                backup_path_d = f_conf.get_dir_zip_in_backup();
                try
                {
                    string file_name = Path.GetFileName(tran_req.get_cache_f_path);
                    RCRuntimeStore rt_store = new RCRuntimeStore(file_name, "", "", es_date, orig_file_name);
                    rt_store.set_p5_msg_date_time(df_msg_dt);
                    // The configured path is a template filled from rt_store (file name, report
                    // date, original name, message time). Only the directory part of the filled
                    // result is used as the target folder.
                    string path_to_dest = file_utils.get_directory_name(RCStrProcessor.fill_res_value_mini_n_x(backup_path_d, rt_store));

                    if (!Directory.Exists(path_to_dest))
                    {
                        new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                            "Ошибка создания директории:" + path_to_dest, "").log();
                        // A missing target folder ends the whole method here, so none of the
                        // per-document backups below run either.
                        return;
                    }

                    file_backup_path = Path.Combine(path_to_dest, file_name);
                    // Any file already at the backup path is removed first, because File.Copy
                    // without overwrite would throw on an existing file.
                    file_utils.waitable_del_file_blocking(file_backup_path, 10);
                    File.Copy(tran_req.get_cache_f_path, file_backup_path);
                    // The backup path is bound as a parameter, while the id is concatenated into
                    // the SQL text.
                    db_conn.do_command_query_par("UPDATE s_p5_tr_files SET f_path_backup=:param01 " +
                                     "WHERE tr_file_id=" + tran_req.get_tr_file_id.ToString(),
                            new string[] { file_backup_path }, true, true);
                }
                catch (Exception eE)
                {
                    new REvent(eE).log();
                }
            }



            for (int i = 0; i < docs.Count; i++)
            {
                bool is_zip_backup = false;

                // The target folder is chosen by record type. Extracted documents go to the KYC
                // backup folder. The decrypted .zip (type NOT_SET) and signature files go to the
                // zip backup folder, and signature files only when zip_in_incl_sig is set. Every
                // other type, and any type whose folder is empty, is skipped.
                if (docs[i].get_type == EDocKycInternalType.DOC_TYPE_KYC_IN_DOC)
                {
                    if (f_conf.get_dir_kyc_in_backup() != "")
                        backup_path_d = f_conf.get_dir_kyc_in_backup();
                    else continue;
                }
                else if (docs[i].get_type == EDocKycInternalType.DOC_TYPE_KYC_NOT_SET &&
                                               Path.GetExtension(docs[i].get_short_f_name).ToLower() == ".zip")
                {
                    if (f_conf.get_dir_zip_in_backup() != "")
                    {
                        backup_path_d = f_conf.get_dir_zip_in_backup();
                        is_zip_backup = true;
                    }
                    else continue;
                }
                else if (docs[i].get_type == EDocKycInternalType.DOC_TYPE_KYC_TRANSP_FILE_SIG)
                {
                    if (f_conf.get_dir_zip_in_backup() != "" && f_conf.zip_in_incl_sig)
                        backup_path_d = f_conf.get_dir_zip_in_backup();
                    else continue;
                }
                else continue;

                try
                {
                    string file_name = Path.GetFileName(docs[i].get_cache_f_path);
                    RCRuntimeStore rt_store = new RCRuntimeStore(file_name, "", "", es_date, orig_file_name);
                    rt_store.set_p5_msg_date_time(df_msg_dt);
                    string path_to_dest = file_utils.get_directory_name(RCStrProcessor.fill_res_value_mini_n_x(backup_path_d, rt_store));

                    if (!Directory.Exists(path_to_dest))
                    {
                        new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                            "Ошибка создания директории:" + path_to_dest, "").log();
                        // Unlike the envelope backup, a missing folder here stops only the
                        // remaining documents; the method then returns normally.
                        break;
                    }

                    file_backup_path = Path.Combine(path_to_dest, file_name);
                    file_utils.waitable_del_file_blocking(file_backup_path, 10);
                    File.Copy(docs[i].get_cache_f_path, file_backup_path);
                    db_conn.do_command_query_par("UPDATE s_kyc_files SET f_path_backup=:param01 " +
                                     "WHERE file_id =" + docs[i].get_id.ToString(),
                            new string[] { file_backup_path }, true, true);
                    // The decrypted archive's backup path is also stored on the envelope row, so
                    // it replaces any .enc backup path written above.
                    if (is_zip_backup)
                        db_conn.do_command_query_par("UPDATE s_p5_tr_files SET f_path_backup=:param01 " +
                                     "WHERE tr_file_id=" + tran_req.get_tr_file_id.ToString(),
                            new string[] { file_backup_path }, true, true);
                }
                catch (Exception eE)
                {
                    new REvent(eE).log();
                }
            }

        }
        //----------------------------------------------
        public bool process_new_zip_file(string source_zip, List<string> res_list_path,
                                                     DateTime rc_dt_send, string rc_tr_guid,
                                                              string rc_regnum, RCCryptoContact c_ab_decr)
        {

            bool result = false;

            string fext = Path.GetExtension(source_zip).ToLower();
            // Because of this check, the method returns false both for signature files and for any
            // call that throws. It returns true once registration commits, even when errors were
            // signalled.
            if (fext == ".sig" || fext == ".sign") return false; // подписи мы сюда не пихаем

            string file_name_in = Path.GetFileName(source_zip);

            DateTime dt_1_in = DateTime.Now;

            // The guid subfolder isolates each envelope. Files with the same name from different
            // envelopes cannot collide, and the archive path check below uses this folder as its
            // boundary.
            string dir_guid = dir_tran_in + "\\" + base_utils.create_file_guid();
            string file_tran = dir_guid;
             Directory.CreateDirectory(dir_guid);

            string file_sign = dir_guid;

            file_tran = file_tran + "\\" + file_name_in;

            File.Copy(source_zip, file_tran);

            // файл подписи
            string candid_sig2 = source_zip.Substring(0, source_zip.Length - 4) + ".sig";
            // Cutting the last 4 characters assumes a four-character extension such as ".enc".
            // "x.enc" gives the candidates "x.sig" and "x.sign", and ".sig" wins when both exist.
            string candid_sig1 = source_zip.Substring(0, source_zip.Length - 4) + ".sign";

            if (File.Exists(candid_sig2))
            {
                file_sign = file_sign + "\\" + Path.GetFileName(candid_sig2);
                File.Copy(candid_sig2, file_sign);
            }
            else if (File.Exists(candid_sig1))
            {
                file_sign = file_sign + "\\" + Path.GetFileName(candid_sig1);
                File.Copy(candid_sig1, file_sign);
            }
            else file_sign = "";

            // The envelope id and every DocKycReq id below come from the same sequence,
            // s_p5_file_id_seq.
            long tr_id_new = db_conn.get_seq_and_incr("s_p5_file_id_seq", true); ;
 
            DocP5TranReq tran_rs = new DocP5TranReq(tr_id_new,
                                                       dt_1_in, rc_dt_send, file_tran, rc_tr_guid, 1002u,
                                                                                                                              rc_regnum);


            // Only the latest error code and description are kept. Each later failure overwrites
            // them, while last_error_count counts all of them.
            string last_error_descr = "";
            uint last_error_code = 0;
            int last_error_count = 0;

            List<DocKycReq> cons_res = new List<DocKycReq>();
            List<DocKycReq> cons_res_3 = new List<DocKycReq>();
            string decr_tmp_f_path = "";

            // Only .enc envelopes are processed further. A plain .zip attachment from the caller
            // falls into the else branch and is recorded with code 8.
            if (fext == ".enc")
            {
                // The decrypted output path is the envelope path minus its last 4 characters, so
                // "a.zip.enc" decrypts to "a.zip". It is passed by ref, so the decrypt call may
                // replace it.
                decr_tmp_f_path = file_tran.Substring(0, file_tran.Length - 4);
                string during_err = "";
                if(!RCCryptoContext.DecryptFile_no_exc(file_tran, ref decr_tmp_f_path, c_ab_decr, out during_err, false))
                {
                    last_error_descr = during_err;
                    last_error_code = 16u;

                    // НЕКРИТИЧНА в ПЗСК кладём файл вложения исходного сообщения
                    cons_res.Add(new DocKycReq(tr_id_new, db_conn.get_seq_and_incr("s_p5_file_id_seq", true), dt_1_in, DateTime.MinValue,
                        rc_tr_guid, EDocKycInternalType.DOC_TYPE_KYC_TRANSP_FILE_TO_KO,  EDocIOType.DOC_IN, file_tran));
                    cons_res.Last().compose_err_message(last_error_code, last_error_descr);
                    signal_in_proc_error(tran_rs, last_error_descr);
                    last_error_count++;
                }
                else
                {
                    cons_res.Add(new DocKycReq(tr_id_new, db_conn.get_seq_and_incr("s_p5_file_id_seq", true), dt_1_in, DateTime.MinValue,
                        "", EDocKycInternalType.DOC_TYPE_KYC_NOT_SET, EDocIOType.DOC_IN, decr_tmp_f_path));
                }
            }
            else
            {
                last_error_descr = "Не распознан тип входящего файла-конверта ЛКЦБ";
                last_error_code = 8u;

                // НЕКРИТИЧНА в ПЗСК кладём файл вложения исходного сообщения
                cons_res.Add(new DocKycReq(tr_id_new, db_conn.get_seq_and_incr("s_p5_file_id_seq", true), dt_1_in, DateTime.MinValue,
                    rc_tr_guid, EDocKycInternalType.DOC_TYPE_KYC_TRANSP_FILE_TO_KO, EDocIOType.DOC_IN, file_tran));
                cons_res.Last().compose_err_message(last_error_code, last_error_descr);
                signal_in_proc_error(tran_rs, last_error_descr);
                last_error_count++;
            }

            //-------------------
            // делаем проверки
            if (!CEKycInMsgProcStatus.is_in_proc_error_critical(last_error_code))
            {
                if (file_sign != "")
                {
                    cons_res.Add(new DocKycReq(tr_id_new, db_conn.get_seq_and_incr("s_p5_file_id_seq", true), dt_1_in, DateTime.MinValue, "",
                                                    EDocKycInternalType.DOC_TYPE_KYC_TRANSP_FILE_SIG, EDocIOType.DOC_IN, file_sign));

                    string during_criptoerr_err = "";
                    // The signature record is added before verification, so it is registered
                    // whether or not the check passes.
                    if (!RCCryptoContext.VerifySignFile_no_exc(file_sign, out during_criptoerr_err))
                    {
                        last_error_code = 2u;
                        last_error_descr = "Ошибка проверки подписи - " + during_criptoerr_err;
                        signal_in_proc_error(tran_rs, last_error_descr);
                        last_error_count++;
                    }
                }
                else
                {
                    last_error_code = 4u;
                    last_error_descr = "В сообщении не найден файл подписи - " + Path.GetFileName(candid_sig2);
                    signal_in_proc_error(tran_rs, last_error_descr);
                    last_error_count++;
                }

                // After the checks, every record collected so far carries the same final code and
                // description.
                for (int i = 0; i < cons_res.Count; i++)
                {
                    cons_res[i].compose_err_message(last_error_code, last_error_descr);
                }
            }


            //----------------
            DateTime major_rep_date = DateTime.MinValue;

            bool is_main_vis_set = false;

            // decr_tmp_f_path is set only in the .enc branch, so envelopes of any other type never
            // reach unpacking.
            if (!CEKycInMsgProcStatus.is_in_proc_error_critical(last_error_code) && decr_tmp_f_path != "")
            {
                try
                {
                    List<string> inzipfanmes = new List<string>();
                    CRMyArj zip_reader = new CRMyArj(decr_tmp_f_path, true);

                    zip_reader.get_f_names(out inzipfanmes, true);

                    // The trailing separator keeps the prefix check from accepting a sibling
                    // folder. For example, "...\guidX\f" must not pass as lying inside "...\guid".
                    string dir_guid_full = Path.GetFullPath(dir_guid).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

                    for (int zik = 0; zik < zip_reader.get_count(); zik++)
                    {
                        string entry_name = inzipfanmes[zik];
                        inzipfanmes[zik] = dir_guid + "\\" + entry_name;
                        // An entry that is rooted, or that resolves outside the envelope folder
                        // (such as "..\x.txt"), throws before anything is extracted for it. The
                        // catch below then marks every record with code 32.
                        if (Path.IsPathRooted(entry_name) ||
                            !Path.GetFullPath(inzipfanmes[zik]).StartsWith(dir_guid_full, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new Exception("недопустимое имя файла в архиве: " + entry_name);
                        }
                        zip_reader.extract_file_by_num(zik, inzipfanmes[zik]);

                        DocKycReq tmp1 = new DocKycReq(tr_id_new, db_conn.get_seq_and_incr("s_p5_file_id_seq", true), dt_1_in, EDocKycInternalType.DOC_TYPE_KYC_IN_DOC,
                                                                inzipfanmes[zik]);

                        cons_res.Add(tmp1);
                        cons_res_3.Add(tmp1);

                        // The report date of the first extracted document that has one becomes the
                        // date used for registration and for backup paths.
                        if (tmp1.get_otch_date != DateTime.MinValue && major_rep_date == DateTime.MinValue)
                            major_rep_date = tmp1.get_otch_date;

                        // A parse error reported by a document is signalled and counted, but the
                        // document still stays in both lists.
                        string last_doc_error = tmp1.get_proc_error_msg;
                        if (last_doc_error != "")
                        {
                            signal_in_proc_error(tran_rs, last_doc_error);
                            last_error_count++;
                        }
                        cons_res.Last().compose_err_message(last_error_code, last_error_descr);
                        cons_res.Last().set_visible();
                        is_main_vis_set = true;
                    }

                    // This is checked after the loop, so an archive with no entries is treated as
                    // an unpacking error.
                    if (inzipfanmes.Count == 0)
                    {
                        throw new Exception("архив не содержит файлов");
                    }

                    // dispose is reached only when unpacking succeeds; an exception skips it.
                    zip_reader.dispose();
                }
                catch (Exception eE)
                {
                    // The unpacking error replaces the code on every record, including the
                    // envelope and signature records. last_error_code itself is left unchanged.
                    last_error_descr = "Ошибка распаковки .zip - " + eE.Message;

                    for (int i = 0; i < cons_res.Count; i++)
                    {
                        cons_res[i].compose_err_message(32u, last_error_descr);
                    }

                    last_error_count++;
                    signal_in_proc_error(tran_rs, last_error_descr);
                }
            }


            // When no document was extracted, the first record is made visible instead, so the
            // envelope has at least one visible entry whenever any record exists.
            if (!is_main_vis_set)
            {
                if (cons_res.Count > 0)
                    cons_res[0].set_visible();
            }



            // Only extracted documents are copied to dest_dir. A failed copy is counted and
            // signalled, but the document is still registered below.
            for (int i = 0; i < cons_res_3.Count; i++)
            {
                string copy_err = "";

                if (!cons_res_3[i].copy_dest_path(dest_dir, out copy_err))
                {
                    last_error_count++;
                    signal_in_proc_error(tran_rs, copy_err);
                }
                else
                {
                    res_list_path.Add(cons_res_3[i].get_copyed_f_path);
                }
            }

            //----------------------------------------------
            NpgsqlTransaction tran = db_conn.begin_transaction(false);
            // The envelope and all its records are registered together. If any registration
            // throws, the finally block rolls everything back and the exception propagates to the
            // caller.
            try
            {
                tran_rs.register_db(db_conn);

                for (int i = 0; i < cons_res.Count; i++)
                {
                    cons_res[i].register_db(db_conn, tran_rs, major_rep_date);
                }

                db_conn.commit_transaction(tran);

                // Backup runs after the commit, so backup failures, which are caught and logged
                // inside, never undo the registration.
                backup_files(cons_res, tran_rs, major_rep_date);

                result = true;
                tran = null;
            }
            finally
            {
                if (tran != null)
                {
                    db_conn.rollback_transaction(tran, true);
                }
            }


            // The summary reads like "Обработан конверт a.zip.enc: ошибок - 2, 3 файлов ЭС
            // (ПЗСК)." The error part appears only when the count is above zero, and the file part
            // only when something was extracted.
            string talert_msg = "Обработан конверт " + file_name_in + ": ";

            if (last_error_count > 0)
            {
                talert_msg += "ошибок - " + last_error_count.ToString();
                if (cons_res_3.Count > 0) talert_msg += ", ";
                else talert_msg += ".";
            }
            if (cons_res_3.Count > 0)
            {
                if (cons_res_3.Count == 1)
                {
                    talert_msg += cons_res_3[0].get_short_f_name + " (" + cons_res_3[0].get_short_info(false) + ").";
                }
                else
                {
                    talert_msg += cons_res_3.Count.ToString() + " файлов ЭС (ПЗСК).";
                }

                // The new-message notification goes out only when at least one document was
                // extracted.
                signal_new_message(tran_rs, cons_res_3, last_error_count);
            }

            string long_msg = talert_msg;
            if (cons_res_3.Count == 1)
            {
                long_msg += "\r\nФайл выложен в папку: " + dest_dir;
            }

            if (cons_res_3.Count > 1)
            {
                long_msg += "\r\nФайлы выложены в папку " + dest_dir + ":";

                for (int i = 0; i < cons_res_3.Count; i++)
                {
                    long_msg += "\r\n   " + cons_res_3[i].get_short_f_name + " (" + cons_res_3[i].get_short_info(false) + ")";
                }

            }

            // The short and long texts are logged through the work context, whatever the outcome.
            new REventContext(wc, talert_msg, long_msg).log();

            return result;
        }
        //---------------------------------------------------------------------
        public void init_dirs(string prog_dir)
        {
            string guid = base_utils.create_file_guid();

            // All working folders live under prog_dir\kyc, and a failure to create it stops
            // construction with an exception.
            string upper_wait_dir = prog_dir + "\\kyc";
            string date_str = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_");

            if (!Directory.Exists(upper_wait_dir))
            {
                Directory.CreateDirectory(upper_wait_dir);
            }

            if (!Directory.Exists(upper_wait_dir))
            {
                throw new SystemException("Не удалось инициализировать папку \"" + upper_wait_dir + "\"");
            }


            // The timestamp plus a guid makes dir_tran_in unique for each instance. dir_tmp has
            // only the timestamp appended directly after "_tmp_out", so instances created in the
            // same second share it.
            dir_tran_in = upper_wait_dir + "\\in_tran\\" + date_str + guid;

            dir_tmp = upper_wait_dir + "\\_tmp_out" + date_str;


            Directory.CreateDirectory(dir_tran_in);
            if (!Directory.Exists(dir_tmp))
            {
                Directory.CreateDirectory(dir_tmp);
            }




            if (!Directory.Exists(dir_tran_in))
            {
                throw new SystemException("Не удалось инициализировать папку \"" + dir_tran_in + "\"");
            }

            if (!Directory.Exists(dir_tmp))
            {
                throw new SystemException("Не удалось инициализировать временную папку \"" + dir_tmp + "\"");
            }

            string errtmp = "";
            // Old per-instance folders under in_tran are removed here, keeping the folder just
            // created since it is new. A cleanup failure is only logged.
            file_utils.clear_subfolder_older(upper_wait_dir + "\\in_tran\\", 20, "", out errtmp);
            if (errtmp != "")
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки временной папки для KYC",
                    errtmp).log();
        }
        //------------------
        public void set_notify_list(List<RCNotify> not_list)
        {
            // Only entries of type RCNotifyKyc are kept. Each one is sorted by sub type into the
            // error list or the report list, and other entries are ignored.
            for (int stcnt = 0; stcnt < not_list.Count; stcnt++)
            {
                RCNotifyKyc ne = not_list[stcnt] as RCNotifyKyc;
                if (ne != null)
                {
                    if (ne.not_sub_type == RCNotifyKycType.NOTIFY_KYC_IN_CHECK_ERROR)
                    {
                        notifyes_in_errors.Add(ne);
                    }

                    if (ne.not_sub_type == RCNotifyKycType.NOTIFY_KYC_IN_REPORT)
                    {
                        notifyes_in.Add(ne);
                    }
                }
            }
        }
        //------------------
        public void clear_tmp_dirs()
        {
            // Only dir_tmp is deleted recursively; dir_tran_in and its extracted files stay until
            // a later init_dirs cleans them as old.
            Directory.Delete(dir_tmp, true);
        }
        //------------------
        protected void signal_in_proc_error(DocP5TranReq tran_req, string err_msg)
        {
            // The error is logged at once, and a copy of the envelope plus the message is queued
            // so that send_notifications can group them per envelope later.
            string are1 = "В процессе обработки входящего конверта ПЗСК " + tran_req.get_short_f_name + " возникла ошибка";

            string arrem = are1 + ":\r\n" + err_msg + "\r\n\r\nДанные конверта:\r\n" + tran_req.get_info_multyline();

            new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM,
                are1, arrem).log();

            in_error_tks.Add(new DocP5TranReq(tran_req));
            in_error_messages.Add(err_msg);
        }
        //------------------
        protected void signal_new_message(DocP5TranReq tran_req, List<DocKycReq> es_docs, int proc_err_c)
        {
            // The SMTP config is re-read on every call. When the notifier is off, nothing is sent.
            RCSmtpNoterConfig not_cfg = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();

            if (!not_cfg.noter_on) return;


            for (int stcnt = 0; stcnt < notifyes_in.Count; stcnt++)
            {
                notifyes_in[stcnt].try_send_notify_in_msg(not_cfg, tran_req, es_docs, proc_err_c);
            }

        }
        //------------------
        public void send_notifications()
        {
            RCSmtpNoterConfig not_cfg = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();

            if (!not_cfg.noter_on) return;

            long last_src_id = -1;
            List<string> talert_msg = new List<string>();

            // Consecutive errors with the same envelope id are batched into one message. For ids
            // [5,5,7] with messages m1,m2,m3, it sends (envelope 5, [m1,m2]) and then (envelope 7,
            // [m3]). Only consecutive runs merge, so ids [5,7,5] produce three sends.
            for (int i = 0; i < in_error_tks.Count; i++)
            {
                if (in_error_tks[i].get_tr_file_id != last_src_id && i > 0 && talert_msg.Count > 0)
                {
                    for (int stcnt = 0; stcnt < notifyes_in_errors.Count; stcnt++)
                    {
                        // When the id changes, the batch is sent with the previous entry's
                        // envelope, i - 1, because the batch belongs to it and not to the entry
                        // that just changed.
                        notifyes_in_errors[stcnt].try_send_notify_in_err_msg(not_cfg, in_error_tks[i - 1], talert_msg);
                    }

                    talert_msg = new List<string>();
                }

                last_src_id = in_error_tks[i].get_tr_file_id;
                talert_msg.Add(in_error_messages[i]);
            }

            // The final batch has no following id change, so it is sent here with the last queued
            // envelope.
            if (talert_msg.Count > 0)
            {
                for (int stcnt = 0; stcnt < notifyes_in_errors.Count; stcnt++)
                {
                    notifyes_in_errors[stcnt].try_send_notify_in_err_msg(not_cfg, in_error_tks.Last(), talert_msg);
                }
            }
        }
    }
}
