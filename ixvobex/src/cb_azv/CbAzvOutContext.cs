/*
 * Builds and queues an outgoing AZV reply package. process_es_out checks the transport settings
 * and copies the outgoing documents into a fresh working subfolder. There they are zipped, the zip
 * is signed, the zip and its signature are zipped again, and that outer archive is encrypted for
 * both sender and receiver. It then checks that every document may be sent and answers one and the
 * same CB request, backs up the inner archive and registers the transport file. In a single
 * database transaction it stores the documents and queues a transport request through send_vpbr.
 * The working folder and the AZV configuration are set up once in the constructor, and each later
 * call takes its own numbered subfolder.
 */
using RcTranCore;
using lkcb_workflow;
using Npgsql;
using rc_tran;
using ixvobex;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using ICSharpCode.SharpZipLib.Zip;
using static ixvobex.RCCryptoContext;

namespace cb_azv;


internal class CbAzvOutContext
{
    /// <summary>
    /// AZV configuration read once in the constructor; backup_archive and the PB1 ordering check
    /// both use it.
    /// </summary>
    protected RCAzvConfig f_conf;
    protected bool is_test_flow;
    protected PsDb db_conn;
    protected RCWorkContext wc;
    /// <summary>
    /// Per-instance output folder, named by start time and a GUID so that two instances get
    /// different folders.
    /// </summary>
    protected string dir_tmp_out = "";
    protected int dir_subd_counter = 1;
    List<RCNotifyAZV> notifyes_out = new List<RCNotifyAZV>();


    public CbAzvOutContext(PsDb db_c, string prog_dir, RCWorkContext _wc, bool _is_test_flow)
    {
        is_test_flow = _is_test_flow;
        wc = _wc;
        db_conn = db_c;
        f_conf = new RCLocalDbConfig(db_conn).get_current_azv_config();
        init_dirs(prog_dir);
    }

    /// <summary>
    /// Same numbering as the inbound context: 000001, 000002 and so on under dir_tmp_out.
    /// </summary>
    string create_local_subdir()
    {
        string res = dir_tmp_out + "\\" + (dir_subd_counter++).ToString("D6");
        Directory.CreateDirectory(res);
        return res;
    }
    /// <summary>
    /// Creates &lt;prog_dir&gt;\cbazv and a new out\&lt;yyyy_MM_dd_HH_mm_ss_&gt;&lt;guid&gt;
    /// folder, throwing if either still does not exist afterwards. It then clears older subfolders
    /// of out with a limit of 20; clean-up problems only produce warning text and do not stop
    /// construction.
    /// </summary>
    protected void init_dirs(string _prog_data_dir)
    {
        string guid_dir = base_utils.create_file_guid();
        string d_top_srting = _prog_data_dir + "\\cbazv";
        string now_s = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_");
        if (!Directory.Exists(d_top_srting))
        {
            Directory.CreateDirectory(d_top_srting);
        }
        if (!Directory.Exists(d_top_srting))
        {
            throw new SystemException("Не удалось инициализировать папку \"" + d_top_srting + "\"");
        }
        dir_tmp_out = d_top_srting + "\\out\\" + now_s + guid_dir;
        Directory.CreateDirectory(dir_tmp_out);
        if (!Directory.Exists(dir_tmp_out))
        {
            throw new SystemException("Не удалось инициализировать папку \"" + dir_tmp_out + "\"");
        }
        string warns = "";
        file_utils.clear_subfolder_older(d_top_srting + "\\out\\", 20, "", out warns);
        if (warns != "")
        {
            new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки временной папки для 5930", warns);
        }
    }

    /// <summary>
    /// Writes a short title and a full report to the work-context event log, and returns the
    /// report, which process_es_out hands back as info_msg.
    /// </summary>
    protected string race_info_send_evt(List<CbAzvReq> docs, string msg_file_name)
    {
        string fname = Path.GetFileName(msg_file_name);
        string taskn = DocCbAzvDbFactory.get_task_name(false) + " ";
        if (is_test_flow)
        {
            taskn += "(ТЕСТОВЫЙ ПОТОК) ";
        }
        string req_exam_msg = taskn + ": обработано файлов на отправку - " + docs.Count.ToString() + " шт.," +
            "  сформирован архивный файл для отправки на ЕПВВ...";

        string report = taskn + ": обработано файлов на отправку - " + docs.Count.ToString() + " шт.,\r\n" +
            "Сформирован архивный файл для отправки на ЕПВВ - " + fname + ", содержащий:\r\n";
        CbAzvReq root_doc_q = null;
        int bvd_count = 0;
        // The listed BVS and PB1 entries are numbered from 1, while BVD files are only counted and
        // summed up in one closing line. E.g. [BVS, BVD, BVD, PB1] gives items 1 and 2, followed
        // by a line for 2 extra files.
        int cred_count = 1;
        for (int i = 0; i < docs.Count; i++)
        {
            if (docs[i].get_doc_int_type == EDocAZVInternalType.DOC_TYPE_AZV_BVS)
            {
                report += "    " + (cred_count++).ToString() + ". файл(ов) осн.раздела выписок " + docs[i].get_short_f_name + "\r\n";
            }
            if (docs[i].get_doc_int_type == EDocAZVInternalType.DOC_TYPE_AZV_BVD)
            {
                bvd_count++;
            }
            if (docs[i].get_doc_int_type == EDocAZVInternalType.DOC_TYPE_AZV_PB1)
            {
                report += "    " + (cred_count++).ToString() + ". файл(ов) подтверждения банка " + docs[i].get_short_f_name + "\r\n";
            }
            // Overwritten for each document, so the request details come from the last document in
            // the list and are left out when it has none.
            root_doc_q = docs[i].get_related_root_doc();
        }
        if (bvd_count > 0)
        {
            report += "    а  также " + bvd_count.ToString() + " файл(ов) доп.раздела выписок.";
        }
        if (root_doc_q != null)
        {
            report += "\r\nДанные по исходному запросу ЦБ:\r\n" + root_doc_q.get_long_info(true);
        }
        new REventContext(wc, req_exam_msg,
                                        report).log();
        return report;
    }

    /// <summary>
    /// Copies the archive into a folder built from the configured backup template, filled with the
    /// request id, root document, dates and test-flow flag. Returns the copied path, or "" when no
    /// template is set, when the resolved folder does not exist (it is not created here) or when
    /// the copy fails. Callers store the result as is.
    /// </summary>
    public string backup_archive(
        string arch_full_f_path,
        DateTime root_msg_date,
        string req_id,
        string root_doc,
        string arch_f_name,
        DateTime dt_send
    )
    {
        string backup_file_path = "";
        string backup_dir = f_conf.get_dir_out_msg_backup;
        if (backup_dir == "")
        {
            return "";
        }
        RCRuntimeStore store = new RCRuntimeStore(Path.GetFileName(arch_full_f_path), root_doc, "", root_msg_date, arch_f_name);
        store.set_azv_test_flow_status(is_test_flow);
        store.set_azv_req_id(req_id);
        store.set_p5_msg_date_time(dt_send);
        string full_file_path = RCStrProcessor.fill_res_value_mini_n_x(backup_dir, store);
        string backup_dir_test = file_utils.get_directory_name(full_file_path);
        if (!Directory.Exists(backup_dir_test))
        {
            new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка создания директории:" + backup_dir_test).log();
            return "";
        }
        string file_to_copy = Path.Combine(backup_dir_test, Path.GetFileName(arch_full_f_path));
        if (file_utils.safe_copy_file(arch_full_f_path, file_to_copy, 3))
        {
            backup_file_path = file_to_copy;
        }
        return backup_file_path;
    }

    /// <summary>
    /// Returns true only after the database transaction commits. Validation and packaging failures
    /// are caught and return false with critical_error_txt set. Exceptions inside the transaction
    /// block roll it back and propagate. Every file in vip_files must be an outgoing AZV document,
    /// and all of them must answer one CB request.
    /// </summary>
    public bool process_es_out(
        List<string> vip_files,
        RCCryptoContact c_from,
        RCCryptoContact c_to,
        string sender_code,
        string crypt_alg_name,
        out string critical_error_txt,
        RCStrProcessor str_proc,
        out string info_msg
    )
    {
        info_msg = "";
        bool res = false;
        string rc = "";
        critical_error_txt = "";
       
        RCP5AccMapConfig acc_conf_map = new RCLocalDbConfig(db_conn).get_current_p5_acc_map_config();
        bool no_list = false;
        bool no_tr_node = false;
        // Resolves the transport node configured for outgoing type 5002u; no_list and no_tr_node
        // report which settings are missing.
        string node_id = acc_conf_map.get_node_id_for_otch_type(db_conn, 5002u, out no_tr_node,out no_list, is_test_flow);
        if(node_id=="" || no_list)
        {
            critical_error_txt = "Транспортные настройки для работы с порталом - не заданы!";
            return false;
        }
        // In the test flow a missing node account is also fatal, while the production flow goes on
        // as long as a node id was found.
        if(is_test_flow && no_tr_node)
        {
            critical_error_txt = "Для тестового потока " + DocCbAzvDbFactory.get_task_name_qt(false)+" не задана соотв. уч.запись в ВПБР-агенте!";
            return false;
        }

        // One timestamp is shared by the archive name, every document, the backup and the
        // transport registration.
        DateTime msg_dt_send = DateTime.Now;
        string tmp_dir = create_local_subdir();
        
        string in_container_dir = tmp_dir + "\\source_files";
        Directory.CreateDirectory(in_container_dir);

        List<string> in_containers_list = new List<string>();
        List<string> docs_primary_names = new List<string>();
        List<CbAzvReq> eddocs = new List<CbAzvReq>();

        DocCbAzvDbFactory babd = new DocCbAzvDbFactory(db_conn, is_test_flow);

        long tr_file_id = 0;
        string container_file_enc_dest = "";
        string root_msg_id = "";
        try
        {
            for (int i = 0; i < vip_files.Count; i++)
            {
                string fname = Path.GetFileName(vip_files[i]);
                string to_copy = Path.Combine(in_container_dir, fname);
                // Each file must be recognised by name and be of an outgoing type; the first
                // failing file aborts the whole package through the outer catch.
                if(EDocAZVInternalType.DOC_TYPE_AZV_NOT_SET == DocCbAzvDbFactory.is_es_f_name_valid(vip_files[i]))
                {
                    throw new SystemException("Входной файл " + fname+" - не распознан по имени для отчетности ЦБ-АЗВ!");
                }
                if (EDocIOType.DOC_OUT != DocCbAzvDbFactory.get_prior_direction(DocCbAzvDbFactory.is_es_f_name_valid(vip_files[i])))
                {
                    throw new SystemException("Входной файл " + fname + " - не является файлом для отправки от КО по отчетности ЦБ-АЗВ!");
                }
                if (!file_utils.safe_copy_file(vip_files[i], to_copy,
                       out rc))
                {
                    throw new SystemException("Ошибка копирования файла во врем. папку - " + fname);
                }
                in_containers_list.Add(to_copy);
                docs_primary_names.Add(fname);
                eddocs.Add(new CbAzvReq(to_copy, msg_dt_send, EDocIOType.DOC_OUT));
                eddocs.Last().set_test_flow(is_test_flow);
            }

            // The archive name comes from the sender code, the send time and the string processor.
            // container_file_1st keeps this inner archive, and it is the file that gets backed up.
            string new_list_arch_name = babd.get_next_arch_f_name(sender_code, msg_dt_send, str_proc);
            string container_file = in_container_dir + "\\" + new_list_arch_name;
            string container_file_1st = container_file;
            // make_out_zip_file reports failure through rc, and a non-empty rc is the test used
            // here.
            make_out_zip_file(in_containers_list, container_file, out rc);
            if (rc != "")
            {
                critical_error_txt = "Ошибка создания архива " + new_list_arch_name + ": " + rc;
                return false;
            }

            string sig_path = "";        
            try
            {
                // Produces a separate signature file and returns its path in sig_path; the next
                // step packs it next to the archive.
                RCCryptoContext.SignFile(container_file, c_from, true, ref sig_path, RCCryptoContext.ERCSignCryptoMode.RC_SIGN_NONE);
            }
            catch (Exception ex)
            {
                critical_error_txt = ex.Message;
                return false;
            }

            List<string> list2_files = new List<string>();
            list2_files.Add(container_file);
            list2_files.Add(sig_path);
            
            // The outer archive keeps the base name and adds .tpt.zip, e.g. "ABC.zip" gives
            // "ABC.tpt.zip"; it holds the inner archive and its signature.
            container_file = in_container_dir + "\\" +
                Path.GetFileNameWithoutExtension(new_list_arch_name) + ".tpt.zip";
            make_out_zip_file(list2_files, container_file, out rc);
            if (rc != "")
            {
                critical_error_txt = "Ошибка создания архива " + new_list_arch_name + ": " + rc;
                return false;
            }

            List <RCCryptoContact> c_receivers = new List<RCCryptoContact>();
            // The sender is listed among the recipients along with the receiver, so either key can
            // decrypt the package.
            c_receivers.Add(c_from);
            c_receivers.Add(c_to);
            // The encrypted file is written to tmp_dir itself, outside source_files; only this
            // file is registered and sent.
            container_file_enc_dest = tmp_dir + "\\" +
                Path.GetFileNameWithoutExtension(new_list_arch_name) + ".tpt.zip.enc";

            try 
            {
                EncryptFile(container_file, container_file_enc_dest, c_receivers,
                    get_crypto_alg_oid_by_st(crypt_alg_name));
            }
            catch (Exception ex)
            {
                critical_error_txt = ex.Message;
                return false;
            }

            string root_p_name = "";
            string root_id_zapr = "";
            DateTime root_msg_dt = DateTime.MinValue;
            bool is_vipisk = false;
            string vipisk_p_name = "";
            // Document checks run after packaging, and a rejected type, a missing root request or
            // a second root request aborts before transport registration. is_vipisk and
            // vipisk_p_name keep the values of the last document, e.g. [BVS, PB1] ends with
            // is_vipisk false.
            for (var nn=0; nn< eddocs.Count; nn++)
            {
                if(!eddocs[nn].is_accepted_to_send())
                {
                    critical_error_txt = "тип документа(ЭС) не разрашен к отправке для данного вида отчетности - " + eddocs[nn].get_short_f_name_woe;
                    return false;
                }
                babd.process_es_in_db(eddocs[nn], 0);
                if (eddocs[nn].get_doc_int_type == EDocAZVInternalType.DOC_TYPE_AZV_BVD ||
                    eddocs[nn].get_doc_int_type == EDocAZVInternalType.DOC_TYPE_AZV_BVS)
                {
                    is_vipisk = true;
                    vipisk_p_name = DocCbAzvDbFactory.extract_p_name_from_vipisk(eddocs[nn].get_cache_f_path, eddocs[nn].get_doc_int_type);
                }
                else
                {
                    is_vipisk = false;
                }
                string doc_root_msg_id = eddocs[nn].get_root_doc_id_msg_id();
                root_msg_dt = eddocs[nn].get_root_doc_p5msg_dt();
                root_p_name = eddocs[nn].get_p_name;
                root_id_zapr = eddocs[nn].get_id_zapr;
                if (doc_root_msg_id == "")
                {
                    critical_error_txt = "В БД RCollector не найдены данные по исходному запросу ЦБ - " + eddocs[nn].get_short_f_name_woe;
                    return false;
                }
                // root_msg_id starts empty, so the comparison is skipped for the first document;
                // every later document must then match it.
                if (doc_root_msg_id != root_msg_id && nn > 0)
                {
                    critical_error_txt = "Обнаружены разные запросы ЦБ для одного пакета данных на отправку, попробуйте разделить данные на отправку " + eddocs[nn].get_short_f_name_woe;
                    return false;
                }
                root_msg_id = doc_root_msg_id;
            }
            // When the configuration requires it, statement files may go out only after a PB1
            // reply for the same request has been recorded.
            if (f_conf.check_pb1_out_first && is_vipisk && !babd.check_was_pb1_on_p_name(vipisk_p_name))
            {
                critical_error_txt = "По регламенту в первую очередь нужно отправить PB1-ответ на запрос " + vipisk_p_name + "!";
                return false;
            }

            string backup_file_path = backup_archive(container_file_1st, root_msg_dt,
                root_id_zapr, root_p_name, Path.GetFileNameWithoutExtension(new_list_arch_name), msg_dt_send);
            // A zero id is possible: the documents then get no transport parameters and send_vpbr
            // is skipped, yet they are still registered below.
            babd.register_tr_file_db_out(new List<string>() { container_file_enc_dest }, msg_dt_send,
                                 node_id, 5002u, backup_file_path, out tr_file_id);
            if (tr_file_id != 0)
            {
                for (var nn = 0; nn < eddocs.Count; nn++)
                {
                    eddocs[nn].set_tran_msg_params(tr_file_id, Path.GetFileName(container_file_enc_dest), eddocs.Count, msg_dt_send, "", "");
                    eddocs[nn].set_backup_path(backup_file_path);
                }
            }
        }
        catch (Exception ex)
        {
            critical_error_txt = ex.Message;
            return false;
        }

        // Document rows and the transport request are written in one transaction. tr is set to
        // null after the commit, so the finally block rolls back only when an exception occurs
        // before that point.
        NpgsqlTransaction tr = db_conn.begin_transaction(false);
        try
        {
            for (var nn = 0; nn < eddocs.Count; nn++)
            {
                eddocs[nn].register_db(db_conn);
            }
            if (tr_file_id != 0)
            {
                send_vpbr(tr_file_id, root_msg_id, new List<string>() { container_file_enc_dest }, node_id);
            }
            db_conn.commit_transaction(tr);
            // The monitor is signalled only after the commit and only when P5 features are
            // enabled.
            if (TrGlobal.get_user_data().is_p5_features_enables())
            {
                RCP5UpdaterTr.stat_monitor.signal_new_msg_out(tr_file_id);
            }

            info_msg = race_info_send_evt(eddocs, container_file_enc_dest);
            tr = null;
            res = true;
        }
        finally
        {
            if (tr != null)
            {
                db_conn.rollback_transaction(tr, true);
            }
        }
        return res;
    }

    /// <summary>
    /// Queues a transport request. It takes the next tr_requests id and serialises a Message2Send
    /// with the correlation id and file paths to UTF-8 XML, which is passed as a parameter of the
    /// insert. It then links that request id to the transport file row. It runs inside the
    /// transaction opened by process_es_out.
    /// </summary>
    protected void send_vpbr(long tr_file_id, string corr_msg_id, List<string> msg_files, string st_node_id)
    {
        long mess_tr_id = db_conn.get_seq_and_incr("tr_requests_id_seq", true);
        Message2Send msg_2_send = new Message2Send();
        msg_2_send.Title = "Данные о платежах в ответах КО";
        msg_2_send.TaskName = "Zadacha_221";
        msg_2_send.CorrelationId = corr_msg_id;
        msg_2_send.FilePaths = msg_files.ToArray();

        XmlSerializer serializer = new XmlSerializer(msg_2_send.GetType());
        TextWriter txt_st = new rc_tran.StringWriterUtf8();
        serializer.Serialize(txt_st, msg_2_send);
        string get_file_param = txt_st.ToString();

        // Single quotes in the node id are doubled because the id is placed in the SQL text as a
        // quoted literal; a null id becomes an empty string.
        string safe_node_id = (st_node_id ?? "").Replace("'", "''");
        db_conn.do_command_query_par("INSERT INTO tr_requests(\"id\",\"state\", tr_node_id, tr_type, t_params) " +
            "VALUES(" + mess_tr_id.ToString() + ",1,'" + safe_node_id + "',1, :param01)", new string[] {
                get_file_param},
            true, false);
        db_conn.do_command_query("UPDATE s_p5_tr_files SET rc_tr_out_request_id=" + mess_tr_id.ToString() + " WHERE tr_file_id = " + tr_file_id.ToString(),
            true, true);
    }
    public void set_notifyes(List<RCNotifyAZV> nots)
    {
        notifyes_out = nots;
    }

    /// <summary>
    /// Writes each file as a root-level entry named by its bare file name, with Zip64 turned off.
    /// On any exception it returns false and sets err_msg, which is what the callers check.
    /// </summary>
    protected bool make_out_zip_file(List<string> files, string dest_file, out string err_msg)
    {
        err_msg = "";
        try
        {
            FileStream fsOut = new FileStream(dest_file, FileMode.Create, FileAccess.Write, FileShare.Read);
            ZipOutputStream zipStream = new ZipOutputStream(fsOut);
            zipStream.UseZip64 = UseZip64.Off;

            for (var i = 0; i < files.Count; i++)
            {
                byte[] content = System.IO.File.ReadAllBytes(files[i]);
                ZipEntry newEntry = new ZipEntry(Path.GetFileName(files[i]));
                zipStream.PutNextEntry(newEntry);
                zipStream.Write(content, 0, content.Length);
                zipStream.CloseEntry();
            }
            fsOut.Flush();
            // Closing the zip stream finishes the archive by writing its central directory, so the
            // file is not a complete zip before this call.
            zipStream.Close();
        }
        catch(Exception ex)
        {
            err_msg = "Ошибка упакавки в zip: "+ex.Message;
            return false;
        }
        return true;
    }


}
