/*
 * Sends outgoing documents of one stream to the portal, one source file per call of
 * process_es_out. The constructor creates a new cache folder for this context and prunes old
 * folders beside it. Each call copies the document and its optional attachment into its own
 * numbered subfolder, parses and checks them, and signs them. It can then pack them into a zip
 * envelope, back them up, and in one database transaction register them and queue a request for
 * the transport module. Logic errors in a document also go to the notifiers kept by
 * set_notify_list, and they must be set before the documents are processed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using lkcb_workflow;
using Npgsql;
using RcTranCore;

namespace ixvobex
{
    /// <summary>
    /// Отправка ЭС ЭДО "Активы" (5930) на ЕПВВ: проверка ЭС, подпись (ЭС.sig, вложение.sig),
    /// при настройке - конверт zip, резервное копирование, регистрация в БД и постановка сообщения
    /// в очередь транспортного модуля.
    /// </summary>
    class Cb5930OutContext
    {
        protected PsDb db_conn;
        protected RC5930Config f_conf;
        protected RCWorkContext wc;
        protected bool is_test_flow;
        protected string dir_tran_out = "";
        /// <summary>
        /// Advanced once per processed file, so each message gets its own subfolder: the first is
        /// 000001, the seventh 000007.
        /// </summary>
        protected int dir_subd_counter = 1;
        /// <summary>
        /// Holds only notifiers for outgoing logic errors; set_notify_list filters them.
        /// </summary>
        protected List<RCNotify5930> notyfies = new List<RCNotify5930>();

        /// <summary>
        /// Throws when the cache folder cannot be created. A failed cleanup is only logged as a
        /// warning.
        /// </summary>
        public Cb5930OutContext(PsDb db_c, string prog_dir, RCWorkContext _wc, bool _is_test_flow)
        {
            db_conn = db_c;
            wc = _wc;
            is_test_flow = _is_test_flow;
            // Read once, so config changes made after the context is built are not seen by it.
            f_conf = new RCLocalDbConfig(db_conn).get_current_5930_config();

            string cache_dir_parent = prog_dir + @"\5930";
            // The timestamp has one-second resolution; the appended guid keeps two contexts
            // created in the same second apart.
            dir_tran_out = cache_dir_parent + @"\out_tran\" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_") + base_utils.create_file_guid();
            Directory.CreateDirectory(dir_tran_out);
            if (!Directory.Exists(dir_tran_out))
            {
                throw new SystemException(@"Не удалось инициализировать папку """ + dir_tran_out + @"""");
            }
            string loc_err_msg = "";
            file_utils.clear_subfolder_older(cache_dir_parent + @"\out_tran\", 20, "", out loc_err_msg);
            if (loc_err_msg != "")
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки временной папки для 5930", loc_err_msg).log();
            }
        }

        /// <summary>
        /// Skips items of other types and other sub-types. Each call appends without clearing, so a
        /// second call adds its notifiers again.
        /// </summary>
        public void set_notify_list(List<RCNotify> not_list)
        {
            for (int i = 0; i < not_list.Count; i++)
            {
                RCNotify5930 notn = not_list[i] as RCNotify5930;
                if (notn != null && notn.not_sub_type == RCNotify5930Type.NOTIFY_5930_OUT_LOGIC_ERROR)
                {
                    notyfies.Add(notn);
                }
            }
        }

        /// <summary>
        /// The SMTP settings are read on every call; when notification is off, nothing is sent.
        /// Only parse, check and missing-attachment errors come here. Copy, signing, zip and
        /// database errors are returned to the caller only.
        /// </summary>
        protected void note_logic_error(string es_f_name, string err_txt)
        {
            RCSmtpNoterConfig smtp_cnf = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();
            if (!smtp_cnf.noter_on)
            {
                return;
            }
            for (int i = 0; i < notyfies.Count; i++)
            {
                notyfies[i].try_send_notify_out_logic_error_files(smtp_cnf, es_f_name, err_txt, is_test_flow);
            }
        }

        /// <summary>
        /// Отправка одного ЭС. att_source_path - путь вложения ЭС (С106), удаляемого вместе с ЭС,
        /// либо "".
        /// </summary>
        public bool process_es_out(string source_es_path, RCCryptoContact c_signer, out string critical_error_txt, out string att_source_path)
        {
            // On false, critical_error_txt holds the reason. att_source_path is set only once the
            // attachment has been found and copied. The source files are only read here.
            critical_error_txt = "";
            att_source_path = "";
            string short_f_name = Path.GetFileName(source_es_path);

            RCP5AccMapConfig acc_conf_map = new RCLocalDbConfig(db_conn).get_current_p5_acc_map_config();
            bool no_tr_node = false;
            bool no_list = false;
            // Resolved before any file work, so a missing transport setting fails without creating
            // a subfolder.
            string node_id = acc_conf_map.get_node_id_for_otch_type(db_conn, EDocP5TranType.P5_TRAN_CB5930_OUT, out no_tr_node, out no_list, is_test_flow);
            if (node_id == "" || no_list)
            {
                critical_error_txt = "Транспортные настройки для работы с порталом - не заданы!";
                return false;
            }
            // A missing node only fails the test flow; the production flow goes on.
            if (is_test_flow && no_tr_node)
            {
                critical_error_txt = "Для тестового потока 5930 не задана соотв. уч.запись в ВПБР-агенте!";
                return false;
            }

            DateTime msg_dt = DateTime.Now;
            // Postfix increment: the first call in a context uses 1, giving the subfolder 000001.
            string tmp_dir = dir_tran_out + "\\" + (dir_subd_counter++).ToString("D6");
            Directory.CreateDirectory(tmp_dir);

            string cache_es_path = Path.Combine(tmp_dir, short_f_name);
            // Every later step, including signing and zipping, works on this copy.
            if (!file_utils.safe_copy_file(source_es_path, cache_es_path, out critical_error_txt))
            {
                return false;
            }

            Doc5930DbFactory doc_fact = new Doc5930DbFactory(db_conn, is_test_flow);
            ActiveKoReq doc_req = new ActiveKoReq(cache_es_path, msg_dt, EDocIOType.DOC_OUT);
            doc_req.set_test_flow(is_test_flow);
            // Errors found while parsing are reported before the schema and logic check runs.
            if (doc_req.get_parse_check_error() != "")
            {
                critical_error_txt = doc_req.get_parse_check_error();
                note_logic_error(short_f_name, critical_error_txt);
                return false;
            }
            // Fails before the attachment is looked up, so a rejected document never touches its
            // attachment.
            if (!doc_fact.check_out_es_for_send(doc_req, out critical_error_txt, new RCXsdChecker5930()))
            {
                note_logic_error(short_f_name, critical_error_txt);
                return false;
            }

            List<string> msg_files = new List<string>();
            msg_files.Add(cache_es_path);

            string att_f_name = "";
            // Only the attachment at index 0 is looked up. An empty path means the document has
            // none, and the message then holds only the document.
            string att_path = Doc5930DbFactory.get_attachment_full_f_path(source_es_path, 0, out att_f_name);
            if (att_path != "")
            {
                if (!File.Exists(att_path))
                {
                    critical_error_txt = "Не найден вложенный к ЭС файл - " + att_f_name;
                    note_logic_error(short_f_name, critical_error_txt);
                    return false;
                }
                string cache_att_path = Path.Combine(tmp_dir, att_f_name);
                if (!file_utils.safe_copy_file(att_path, cache_att_path, out critical_error_txt))
                {
                    return false;
                }
                doc_req.set_attached_doc_cache_path(cache_att_path);
                msg_files.Add(cache_att_path);
                att_source_path = att_path;
            }

            // подпись ЭС и вложения
            int signed_count = msg_files.Count;
            // The count is captured before the loop because each pass appends a signature path.
            // Comparing against msg_files.Count would sign the signatures too. With an attachment,
            // two files are signed and the list ends with four entries.
            for (int i = 0; i < signed_count; i++)
            {
                string sig_path = "";
                try
                {
                    RCCryptoContext.SignFile(msg_files[i], c_signer, true, ref sig_path, RCCryptoContext.ERCSignCryptoMode.RC_SIGN_NONE);
                }
                catch (Exception ex)
                {
                    critical_error_txt = ex.Message;
                    return false;
                }
                // The signature path comes back through the ref argument of SignFile.
                msg_files.Add(sig_path);
            }

            // Both signed files and their signatures go into the envelope.
            if (f_conf.create_envelope_zip_for_send)
            {
                string envelope_path = Path.Combine(tmp_dir, doc_req.get_internal_envelope_zip_f_name());
                try
                {
                    file_utils.make_out_zip_file(msg_files, envelope_path);
                }
                catch (Exception ex)
                {
                    critical_error_txt = "Ошибка создания архива " + Path.GetFileName(envelope_path) + ": " + ex.Message;
                    return false;
                }
                // From here the zip is the only message file, so the backup, the registration and
                // the queued request all refer to the zip alone.
                msg_files = new List<string>() { envelope_path };
            }

            string msg_backup_path = "";
            // The backup is made before the transaction, so it stays on disk even when the
            // registration later rolls back.
            doc_fact.backup_out_procedure(doc_req, msg_files, out msg_backup_path, f_conf);

            long tr_file_id = 0;
            // Registering the file, registering the document and queuing the request commit
            // together or not at all.
            NpgsqlTransaction tr = db_conn.begin_transaction(false);
            try
            {
                doc_fact.register_tr_file_db_out(msg_files, msg_dt, node_id, EDocP5TranType.P5_TRAN_CB5930_OUT, msg_backup_path, out tr_file_id);
                doc_req.set_tran_msg_params(tr_file_id, Path.GetFileName(msg_files[0]), msg_files.Count, msg_dt, "", "");
                doc_req.register_db(db_conn);
                send_vpbr(tr_file_id, doc_req.get_msg_title(), msg_files, node_id);
                db_conn.commit_transaction(tr);
                // Clearing tr tells the finally block that the commit succeeded; otherwise, even
                // after the catch has returned false, the finally rolls back.
                tr = null;
            }
            catch (Exception ex)
            {
                critical_error_txt = ex.Message;
                return false;
            }
            finally
            {
                if (tr != null)
                {
                    db_conn.rollback_transaction(tr, true);
                }
            }

            // Reached only after a successful commit, so the monitor and the counter never see a
            // rolled-back message.
            if (TrGlobal.get_user_data().is_p5_features_enables())
            {
                RCP5UpdaterTr.stat_monitor.signal_new_msg_out(tr_file_id);
            }
            doc_fact.incr_msg_state_counter(EDocIOType.DOC_OUT);

            // The log lists the final message files: the zip alone when an envelope was made.
            string nlog_i = "Обработан файл на отправку - " + short_f_name + " (" + doc_req.get_short_info(false) + ")";
            string nlog_i_full = nlog_i + "\r\nФайлы сообщения:";
            for (int i = 0; i < msg_files.Count; i++)
            {
                nlog_i_full += "\r\n   " + Path.GetFileName(msg_files[i]);
            }
            nlog_i_full += "\r\nвыложены на отправку в портал ЕПВВ";
            new REventContext(wc, nlog_i, nlog_i_full).log();
            return true;
        }

        /// <summary>
        /// Runs inside the caller's transaction, so both writes roll back with it. The request id
        /// comes from a sequence. The message description is XML-serialized into t_params, and the
        /// transport file row is then pointed at the new request.
        /// </summary>
        protected void send_vpbr(long tr_file_id, string msg_title, List<string> msg_files, string st_node_id)
        {
            long mess_tr_id = db_conn.get_seq_and_incr("tr_requests_id_seq", true);
            Message2Send msg_2_send = new Message2Send();
            msg_2_send.Title = msg_title;
            msg_2_send.TaskName = RP5Helper.p5_task_5930_name_send;
            msg_2_send.FilePaths = msg_files.ToArray();

            XmlSerializer serializer = new XmlSerializer(msg_2_send.GetType());
            TextWriter txt_st = new rc_tran.StringWriterUtf8();
            serializer.Serialize(txt_st, msg_2_send);

            // Values are passed as string parameters and cast to integer in SQL.
            db_conn.do_command_query_par("INSERT INTO tr_requests(\"id\",\"state\", tr_node_id, tr_type, t_params) " +
                "VALUES(CAST(:param01 AS integer), 1, :param02, 1, :param03)",
                new string[] { mess_tr_id.ToString(), st_node_id, txt_st.ToString() }, true, false);
            // Links the registered transport file to the queued request by its id.
            db_conn.do_command_query_par("UPDATE s_p5_tr_files SET rc_tr_out_request_id = CAST(:param01 AS integer) WHERE tr_file_id = CAST(:param02 AS integer)",
                new string[] { mess_tr_id.ToString(), tr_file_id.ToString() }, true, false);
        }
    }
}
