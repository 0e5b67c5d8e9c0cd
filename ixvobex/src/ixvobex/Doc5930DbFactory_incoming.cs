/*
 * Takes one incoming 5930 message file, which may be a ZIP, and picks out the ES XML whose name
 * fits the incoming naming rule. It parses that file into an ActiveKoReq and links it to its root
 * ES, using the transport file id or the referenced ED number, author and date. C208 results are
 * pushed up to that parent row. The ES and its attachment are copied into the configured receive
 * folder, and the ES, signature and attachment are backed up. Finally the row is inserted inside a
 * transaction. Repeats are skipped, whether by receipt GUID or by name, size and header fields.
 */
using RcTranCore;
using ICSharpCode.SharpZipLib.Zip;
using lkcb_workflow;
using Npgsql;
using System;
using System.Collections.Generic;
using System.IO;

namespace ixvobex
{
    public partial class Doc5930DbFactory : DocP5DbFactoryBase
    {
        /// <summary>
        /// Returns true when the document was registered, or when it was found already registered
        /// (then only the transport params are written). Unpack, parse, attachment and copy
        /// failures return false with proc_err set. A known receipt GUID or no qualifying file
        /// returns false with proc_err empty. doc_req is assigned once parsing starts, so it can be
        /// non-null even when the result is false.
        /// </summary>
        public bool ProcessIncomingEsDoc(string source_msg_path, P5MsgParams p5_msg_params, long root_tr_file, out ActiveKoReq doc_req, out string proc_err, string root_es_f_name, DateTime rcpt_kvit_date_time, string rcpt_file_guid = "")
        {
            doc_req = null;
            List<string> names = new List<string>();
            proc_err = "";
            // An empty GUID skips the receipt-level repeat check. A non-empty GUID already present
            // in s_5930_files ends processing before anything is unpacked.
            if (rcpt_file_guid != "")
            {
                long s_cnt = this.db_conn.do_scalar_query(@"SELECT COUNT(*) FROM s_5930_files WHERE receipt_files_guid = " + sql_utils.StrVal(rcpt_file_guid));
                if (s_cnt > 0)
                {
                    new REventTraceDisk("АКТИВЫ КО - файл " + System.IO.Path.GetFileName(source_msg_path) + " с rcpt_file_guid=" + rcpt_file_guid + " уже был загружен ранее - пропускаем обработку!");
                    return false;
                }
            }

            // A ZIP is unpacked into a fresh folder made for this call, and each entry path goes
            // through get_unpack_entry_path so extraction stays inside that folder.
            if (System.IO.Path.GetExtension(source_msg_path).ToUpper() == ".ZIP")
            {
                // clear_proc is false, so older cache folders are not pruned here.
                var unpack_cache_dir = init_in_tran_cahce_dir(TrGlobal.ProgDataAppDir, false);
                try
                {
                    CRMyArj cur_zip = new CRMyArj(source_msg_path, true, null);
                    cur_zip.get_f_names(out names);
                    // names comes from get_f_names and is indexed in step with the archive entry
                    // numbers. Each name is replaced by its absolute target path before
                    // extraction, so the loops below work with real file paths.
                    for (int i = 0; i < cur_zip.get_count(); i++)
                    {
                        names[i] = get_unpack_entry_path(unpack_cache_dir, names[i]);
                        cur_zip.extract_file_by_num(i, names[i]);
                    }
                    // The empty check runs after the loop, so an archive with no entries goes
                    // through the same catch as an extraction error.
                    if (names.Count == 0) throw new Exception("архив не содержит файлов");
                }
                catch (Exception ex)
                {
                    new REvent(ex).log();
                    proc_err = "ошибка распаковки " + System.IO.Path.GetFileName(source_msg_path) + ": " + ex.Message;
                    return false;
                }
            }
            else
            {
                names.Add(source_msg_path);
            }
            string fullEsPath = "";
            // If several files qualify, the last one in list order becomes the ES. No error is
            // raised for more than one candidate.
            for (int i = 0; i < names.Count; i++)
            {
                if (is_es_fname_valid_5930(names[i], EDocIOType.DOC_IN))
                {
                    fullEsPath = names[i];
                }
            }
            // A message with no qualifying name is only traced; proc_err stays empty.
            if (fullEsPath == "")
            {
                new REventTraceDisk("файл " + System.IO.Path.GetFileName(source_msg_path) + " не удовлетворяет критериям регламента АКТИВЫ-КО");
                return false;
            }
            doc_req = new ActiveKoReq(fullEsPath, DateTime.Now, EDocIOType.DOC_IN);
            doc_req.set_test_flow(is_test_flow);
            // A non-empty parse check error stops processing, and its text becomes proc_err.
            if (doc_req.get_parse_check_error() != "")
            {
                proc_err = "Ошибка первичного разбора ЭС - " + doc_req.get_parse_check_error();
                return false;
            }
            doc_req.set_rcpt_file_guid(rcpt_file_guid);
            // A detached signature is looked for next to the ES with a .sig suffix. Its absence is
            // not an error; it only skips the signature backup later.
            string fullSigPath = fullEsPath + ".sig";
            if (!System.IO.File.Exists(fullSigPath))
                fullSigPath = "";
            string att_short_f_name = "";
            // Message id 0 resolves the attachment to the bare DocFileName in the ES's own folder.
            // Only C106 and C206 documents yield a name, so for other types the path is empty and
            // the check is skipped. A named attachment that is missing fails the message.
            string fullAttPath = get_attachment_full_f_path(fullEsPath, 0, out att_short_f_name);
            if (fullAttPath != "")
            {
                if (!System.IO.File.Exists(fullAttPath))
                {
                    proc_err = "Среди файлов сообщения отсутствует вложение " + att_short_f_name;
                    return false;
                }
                else
                {
                    doc_req.set_attached_doc_cache_path(fullAttPath);
                }
            }

            // Documents that are not initial are tied to a root ES. The row registered for the
            // transport file is a preferred root that get_root_es_id_by_ref_doc_params keeps even
            // when the ref_ed_no, author and date search disagrees. The search result is used only
            // when no preferred root exists.
            if (!doc_req.get_is_cb_initial())
            {
                string is_incoming_link_warn_msg = "";
                long db_root_es_id = this.get_es_id_by_tr_id(root_tr_file);
                long finded_f_id = this.get_root_es_id_by_ref_doc_params(doc_req.get_ref_ed_no, doc_req.get_ref_ed_author, doc_req.get_ref_ed_doc_date, db_root_es_id, out is_incoming_link_warn_msg);
                // When a root is found, its name and type are set on the child. The parent row is
                // updated with C208 results and the latest answer name before the child itself is
                // registered.
                if (finded_f_id > 0)
                {
                    string src_root_es_name = get_es_fname_by_id(finded_f_id);
                    EDoc5930InternalType root_txt = get_es_root_cf_by_id(finded_f_id);
                    doc_req.set_root_doc_params(finded_f_id, src_root_es_name, root_txt);
                    adwise_parent_es_on_child(finded_f_id, doc_req);
                }
                // Link warnings do not stop processing; they are stored on the document.
                if (is_incoming_link_warn_msg != "")
                    doc_req.set_incoming_check_warning(is_incoming_link_warn_msg);
            }
            // tr_dt_send feeds the backup folder template. Transport params take precedence over
            // the receipt date, and with neither it stays DateTime.MinValue.
            DateTime tr_dt_send = DateTime.MinValue;
            if (p5_msg_params != null)
            {
                doc_req.set_tran_msg_params(p5_msg_params.tr_file_id, p5_msg_params.tr_file_name, p5_msg_params.tr_file_count, p5_msg_params.tr_dt_send, p5_msg_params.tr_file_guid, p5_msg_params.reg_num);
                tr_dt_send = p5_msg_params.tr_dt_send;
            }
            else if (rcpt_kvit_date_time != DateTime.MinValue)
            {
                tr_dt_send = rcpt_kvit_date_time;
                doc_req.set_tr_dt_send(tr_dt_send);
            }
            string str_warn_preambula = "";
            if (is_test_flow)
                str_warn_preambula = "[ТЕСТОВЫЙ ЕПВВ] ";
            // A repeat of an already registered incoming ES is not copied or backed up again. It
            // is logged and pointed at the earlier row via set_es_pred_file_id; with transport
            // params only those are written. It then reports success.
            long prev_file_id = this.find_same_es_in_db(doc_req, EDocIOType.DOC_IN);
            if (prev_file_id > 0)
            {
                string dt_short = str_warn_preambula + "Активы КО (5930) - входящий поток, обработано ранее принятое ЭС - " + doc_req.get_short_info(false);
                string dt_full = str_warn_preambula + "Активы КО (5930) - входящий поток, обработано ЭС:\r\n";
                dt_full += "   Имя файла: " + doc_req.get_short_f_name() + "\r\n";
                dt_full += "   Реквизиты ЭС: " + doc_req.get_long_info(false) + "ЭС не будет выгружено, так как сообщение было обработано ранее!";
                new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, dt_short, dt_full).log();
                doc_req.set_es_pred_file_id(prev_file_id);
                if (p5_msg_params != null)
                    doc_req.write_db_p5_tran_msg_params(this.db_conn);
                return true;
            }
            NpgsqlTransaction trans = null;
            try
            {

                string fName = System.IO.Path.GetFileName(fullEsPath);
                DateTime doc_root_otch_date = doc_req.get_root_otch_date();
                DateTime otch_date = doc_req.get_otch_date();
                string root_es_f_name_woe = doc_req.get_root_es_f_name_woe();
                string root_cf = ActiveKoReq.DocIntTypeToStrShort(doc_req.get_root_cf());
                string cf = ActiveKoReq.DocIntTypeToStrShort(doc_req.get_cf());
                // The runtime store carries the file name, root name, root and own type codes and
                // report dates that RCStrProcessor substitutes into the folder template.
                RCRuntimeStore m = new RCRuntimeStore(fName, root_es_f_name_woe, root_cf, doc_root_otch_date, "");
                m.set_5930_cf_doc_date(cf, otch_date);
                string full_p5_receive_dir = "";
                // The folder templates are static and shared by all factory instances, so they are
                // read under p5_5930_dirs_locker. Initial documents and replies use different
                // templates, and test flow uses the test_ variants.
                lock (p5_5930_dirs_locker)
                {
                    if (doc_req.get_is_cb_initial())
                    {
                        if (get_dir_5930_in_init_path() != "") full_p5_receive_dir = file_utils.get_directory_name(RCStrProcessor.fill_res_value_mini_n_x(get_dir_5930_in_init_path(), m));
                    }
                    else
                    {
                        if (get_dir_5930_in_rep_path() != "") full_p5_receive_dir = file_utils.get_directory_name(RCStrProcessor.fill_res_value_mini_n_x(get_dir_5930_in_rep_path(), m));
                    }
                }
                if (full_p5_receive_dir != "")
                {
                    // The resolved folder must exist. Otherwise an exception aborts the message
                    // before any copy or database write.
                    if (!System.IO.Directory.Exists(full_p5_receive_dir))
                    {
                        throw new Exception("Ошибка создания директории:" + full_p5_receive_dir);
                    }
                    string destFileName = System.IO.Path.Combine(full_p5_receive_dir, fName);
                    // A failed copy returns false with proc_err filled by safe_copy_file. This
                    // path skips the catch, and no transaction has been opened yet.
                    if (!file_utils.safe_copy_file(fullEsPath, destFileName, out proc_err)) return false;

                    if (fullAttPath != "")
                    {
                        if (!file_utils.safe_copy_file(fullAttPath, System.IO.Path.Combine(full_p5_receive_dir, att_short_f_name), out proc_err)) return false;
                    }
                    doc_req.set_abs_actual_path(full_p5_receive_dir);
                    string dt_short = str_warn_preambula + "Активы КО (5930) - входящий поток, обработано новое ЭС - " + doc_req.get_short_info(false);
                    string dt_full = str_warn_preambula + "Активы КО (5930) - входящий поток, обработано новое ЭС:\r\n";
                    dt_full += "   Имя файла: " + doc_req.get_short_f_name() + "\r\n";
                    dt_full += "   Реквизиты ЭС: " + doc_req.get_long_info(false) + "   ЭС выложено для дальнейшей обработки по пути: ";
                    dt_full += System.IO.Path.GetDirectoryName(full_p5_receive_dir) + "\r\n";
                    if (root_es_f_name != "")
                    {
                        dt_full += "   ЭС загружено при изменении статуса ранее отправленного на ЕПВВ файла - " + root_es_f_name;
                    }
                    new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, dt_short, dt_full).log();
                }
                else
                {
                    // With no receive folder configured, the document is still backed up and
                    // registered; only a warning is logged.
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                       "Входная папка для выгрузки ЭС для АБС по задаче \"Активы-КО\" - не задана!", "").log();
                }
                // Backups run before the insert, so the ES and attachment backup paths are already
                // set on doc_req when register_db runs.
                backup_in_file(fullEsPath, doc_req, tr_dt_send, 0);
                if (fullSigPath != "") backup_in_file(fullSigPath, doc_req, tr_dt_send, 1);
                if (fullAttPath != "") backup_in_file(fullAttPath, doc_req, tr_dt_send, 2);
                // Registration is the only step inside the transaction. trans is nulled after
                // commit, so the finally block rolls back only when register_db or the commit
                // threw.
                trans = db_conn.begin_transaction(false);
                doc_req.register_db(db_conn);
                db_conn.commit_transaction(trans); trans = null;
            }
            catch (Exception ex)
            {
                new REvent(ex).log();
                proc_err = @"Ошибка копирования файлов ЭС в результирующую папку: " + ex.Message;
                return false;
            }
            finally
            {
                if (trans != null) db_conn.rollback_transaction(trans, true);
            }
            
            return true;
        }
        /// <summary>
        /// Resolves an archive entry name against the unpack folder and throws for any entry that
        /// lands outside it. The base gets exactly one trailing separator so that a sibling folder
        /// sharing the prefix fails the StartsWith check. Example: base C:\cache\a\ with entry
        /// ..\ab\x.xml resolves to C:\cache\ab\x.xml and throws, where C:\cache\a without the
        /// separator would have matched. The comparison ignores case.
        /// </summary>
        private static string get_unpack_entry_path(string unpack_dir, string entry_name)
        {
            string base_full = Path.GetFullPath(unpack_dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string entry_full = Path.GetFullPath(Path.Combine(base_full, entry_name));
            if (!entry_full.StartsWith(base_full, StringComparison.OrdinalIgnoreCase))
                throw new Exception("недопустимое имя файла в архиве: " + entry_name);
            return entry_full;
        }
        /// <summary>
        /// Returns a fragment that begins with AND, to be appended right after another condition.
        /// It limits a query to this factory's flow: test_flow rows in test mode, the other rows
        /// otherwise.
        /// </summary>
        protected string get_and_sql_prefix_test_flow()
        {
            string rez = " AND ";
            if (this.is_test_flow) rez += "test_flow"; else rez += "NOT test_flow";
            return rez;
        }

        /// <summary>
        /// Looks for an earlier row in the current flow with the same short name, size, ED number,
        /// author, receiver and direction. Rows are ordered by file_id, so the loop leaves the
        /// highest id; 0 means no match.
        /// </summary>
        public long find_same_es_in_db(ActiveKoReq es_doc, EDocIOType io_type)
        {
            long rez = 0;
            NpgsqlDataReader dr = null;
            db_conn.do_exec_query_par("SELECT file_id FROM s_5930_files WHERE f_short_name= :param01 AND f_size=" + es_doc.get_f_size.ToString() +
                                      " AND ed_no = :param02 AND ed_author=:param03 AND ed_receiver=:param04 AND io_type =" + ((int)io_type).ToString() + this.get_and_sql_prefix_test_flow() + " ORDER BY file_id",
                                      new string[] { es_doc.get_short_f_name(), es_doc.get_es_edno, es_doc.get_es_author, es_doc.get_es_receiver }, out dr);
            while (dr.Read())
            {
                rez = (int)dr["file_id"];
            }
            dr.Close();
            return rez;
        }
        /// <summary>
        /// Updates the parent row after a child arrives. For a C208 child with a non-zero result
        /// code, the code is written, plus the annotation when it is non-empty; an empty annotation
        /// leaves the stored one unchanged. Every child, whatever its type, writes its
        /// get_f_name_woe value into last_es_answer_fname.
        /// </summary>
        public void adwise_parent_es_on_child(long parent_es_id, ActiveKoReq child_es)
        {
            if (child_es.get_cf() == EDoc5930InternalType.DOC_TYPE_5930_C208 && child_es.get_c208_res_code() != 0)
            {
                string c208_res_annotation = child_es.get_c208_annotation();
                if (c208_res_annotation == "")
                {
                    db_conn.do_command_query("UPDATE s_5930_files SET c208_res=" + child_es.get_c208_res_code().ToString() + " WHERE file_id=" + parent_es_id.ToString() + "");
                }
                else
                {
                    db_conn.do_command_query_par("UPDATE s_5930_files SET c208_res=" + child_es.get_c208_res_code().ToString() + ", c208_res_annotation = :param01 WHERE file_id=" + parent_es_id.ToString() + "", new string[] { c208_res_annotation });
                }

            }
            db_conn.do_command_query_par("UPDATE s_5930_files SET last_es_answer_fname= :param01 WHERE file_id=" + parent_es_id.ToString() + "", new string[] { child_es.get_f_name_woe() });
        }

        /// <summary>
        /// Picks the root ES id for a child. A positive adwise_root_id always wins: the query only
        /// checks whether it is among the rows matching author, document date and ED number, and a
        /// mismatch sets a warning. Without it, the highest matching file_id is returned, or 0 with
        /// a warning. Example: with matches 5 and 9, adwise 5 returns 5 with no warning, while
        /// adwise 0 returns 9.
        /// </summary>
        public long get_root_es_id_by_ref_doc_params(string ref_ed_no, string ref_ed_author, DateTime ref_ed_doc_date, long adwise_root_id, out string warn_txt)
        {
            warn_txt = "";
            // For this reference number, no query runs: the preferred id is returned as is, with a
            // warning.
            if(ref_ed_no == "000000000")
            {
                warn_txt = "В связанном дочернем ЭС неправильно проставлен ссылочный ref_ed_no.";
                return adwise_root_id;
            }
            NpgsqlDataReader dr = null;
            db_conn.do_exec_query("SELECT file_id FROM s_5930_files WHERE ed_author=" + sql_utils.StrVal(ref_ed_author) + " AND date(doc_date)= " + sql_utils.DateTime_ToSqlDateStr(ref_ed_doc_date, true) + " AND ed_no=" + sql_utils.StrVal(ref_ed_no) + this.get_and_sql_prefix_test_flow() + " ORDER BY file_id", out dr);
            long rez = 0;
            while (dr.Read())
            {
                rez = (int)dr["file_id"];
                if (rez == adwise_root_id) break;
            }
            dr.Close();
            if (adwise_root_id > 0)
            {
                if (rez != adwise_root_id)
                    warn_txt = "Связывание по ref_edno,date,author не сработало в БД. Документ связан по статусам ЭДО ЕПВВ";
                return adwise_root_id;
            }
            if (rez == 0)
                warn_txt = "Не удалось связать документ в цепочку ЭДО по ref_edno,date,author - не найдено в БД";
            return rez;
        }
        /// <summary>
        /// Zero returns 0 without a query. Otherwise the highest file_id registered for that
        /// transport file is returned.
        /// </summary>
        public long get_es_id_by_tr_id(long tr_file_id)
        {
            if (tr_file_id == 0) return 0;
            long rez = 0;
            NpgsqlDataReader dr = null;
            db_conn.do_exec_query("SELECT file_id FROM s_5930_files WHERE tr_file_id =" + tr_file_id.ToString() + " ORDER BY file_id", out dr);
            while (dr.Read())
            {
                rez = (int)dr["file_id"];
            }
            dr.Close();
            return rez;
        }

        /// <summary>
        /// Returns DOC_TYPE_5930_NOT_SET when the id has no row.
        /// </summary>
        public EDoc5930InternalType get_es_root_cf_by_id(long es_id)
        {
            EDoc5930InternalType rez = EDoc5930InternalType.DOC_TYPE_5930_NOT_SET;
            NpgsqlDataReader dr = null;
            db_conn.do_exec_query("SELECT doc_internal_type FROM s_5930_files WHERE file_id=" + es_id.ToString(), out dr);
            if (dr.Read())
            {
                rez = (EDoc5930InternalType)(int)dr["doc_internal_type"];
            }
            dr.Close();
            return rez;
        }
        /// <summary>
        /// Returns the stored short name without its extension, or empty when no row exists.
        /// </summary>
        public string get_es_fname_by_id(long es_id)
        {
            string rez = "";
            NpgsqlDataReader dr = null;
            db_conn.do_exec_query("SELECT f_short_name FROM s_5930_files WHERE file_id=" + es_id.ToString(), out dr);
            if (dr.Read())
            {
                rez = dr["f_short_name"] as string;
            }
            dr.Close();
            if (rez.Trim() != "")
                rez = System.IO.Path.GetFileNameWithoutExtension(rez);
            return rez;
        }
        /// <summary>
        /// Reads the newest row (highest file_id) for a transport file. With no row it returns
        /// false, the date stays MinValue and the name empty, and root_cf is still set from
        /// NOT_SET.
        /// </summary>
        public bool get_root_doc_params_by_tr_id(long tr_file_id_msg, out string root_es_f_name_woe, out DateTime root_doc_dt, out string root_cf)
        {
            bool rez = false;
            root_es_f_name_woe = "";
            root_doc_dt = DateTime.MinValue;
            root_cf = "";
            EDoc5930InternalType tmp_cf = EDoc5930InternalType.DOC_TYPE_5930_NOT_SET;
            NpgsqlDataReader dr = null;
            db_conn.do_exec_query("SELECT f_short_name, doc_internal_type, doc_date FROM s_5930_files WHERE tr_file_id=" + tr_file_id_msg.ToString() + " ORDER BY file_id DESC ", out dr);
            if (dr.Read())
            {
                root_doc_dt = (DateTime)dr["doc_date"];
                root_es_f_name_woe = dr["f_short_name"] as string;
                tmp_cf = (EDoc5930InternalType)(int)dr["doc_internal_type"];
                rez = true;
            }
            dr.Close();
            root_cf = ActiveKoReq.DocIntTypeToStrShort(tmp_cf);
            if (root_es_f_name_woe != "")
                root_es_f_name_woe = System.IO.Path.GetFileNameWithoutExtension(root_es_f_name_woe);
            return rez;
        }

        /// <summary>
        /// Copies one file of an incoming message into a backup folder built from the initial or
        /// reply backup template. It uses the same runtime store fields as the receive folder, plus
        /// the message date. An empty template, a missing folder or a failed copy each return
        /// empty. A missing backup folder only warns, so processing goes on, unlike the receive
        /// folder.
        /// </summary>
        protected string backup_in_file(string source_file_path, ActiveKoReq es_doc, DateTime msg_date_time, int file_type)
        {
            DateTime doc_root_otch_date = es_doc.get_root_otch_date();
            DateTime otch_date = es_doc.get_otch_date();
            string root_es_f_name_woe = es_doc.get_root_es_f_name_woe();
            string root_cf = ActiveKoReq.DocIntTypeToStrShort(es_doc.get_root_cf());
            string cf = ActiveKoReq.DocIntTypeToStrShort(es_doc.get_cf());
            string backParam = "";
            if (es_doc.get_is_cb_initial())
            {
                backParam = f_config.get_dir_in_msg_initial_backup;
            }
            else
            {
                backParam = f_config.get_dir_in_msg_backup;
            }
            if (backParam == "") return "";
            string fName = System.IO.Path.GetFileName(source_file_path);
            RCRuntimeStore m = new RCRuntimeStore(fName, root_es_f_name_woe, root_cf, doc_root_otch_date, "");
            m.set_p5_msg_date_time(msg_date_time);
            m.set_5930_cf_doc_date(cf, otch_date);
            string backupDir = file_utils.get_directory_name(RCStrProcessor.fill_res_value_mini_n_x(backParam, m));
            if (!System.IO.Directory.Exists(backupDir))
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                    @"Ошибка создания директории:" + backupDir, "").log();
                return "";
            }
            string destFileName = System.IO.Path.Combine(backupDir, fName);
            if (file_utils.safe_copy_file(source_file_path, destFileName, 3))
            {
                // file_type chooses what is recorded on the document: 0 sets the ES backup path
                // and 2 the attachment backup path. Other values, such as the signature's 1, are
                // only copied.
                if (file_type == 0)
                    es_doc.set_backup_es_f_path(destFileName);
                if (file_type == 2)
                    es_doc.set_attached_doc_backup_full_f_path(destFileName);
                return destFileName;
            }
            else
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "5930 - ошибка копирования файла в папку бекапа...",
                         "5930 - ошибка копирования файла в папку бекапа - " + destFileName).log();
            }
            return "";
        }

    }
}
