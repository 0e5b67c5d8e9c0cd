/*
 * Takes one incoming message file per call and prepares it for
 * DocCbAzvDbFactory.ProcessIncomingEsDoc. The file and any detached .sig beside it are copied into
 * a fresh numbered subfolder of the inbound cache, .enc containers are decrypted, and .zip
 * archives are unpacked so the request XML can be picked out. That XML goes to
 * ProcessIncomingEsDoc together with the transport message details. Failures become text blocks in
 * err_info_messages instead of being sent at once, so one instance can gather errors from many
 * calls and send them together through send_err_notifyes. Successful documents trigger the
 * new-message notifications straight away. set_notify_list must run before processing, because it
 * is the only code that fills the two recipient lists.
 */
using rc_tran;
using ixvobex;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Schema;

namespace cb_azv;

internal class CbAzvInContext
{
    protected PsDb db_conn;
    protected RCWorkContext wc;
    protected bool is_test_flow;
    /// <summary>
    /// Captured once when the context is built, and passed as the creation time for every transport
    /// file this instance registers.
    /// </summary>
    protected DateTime initial_dt_create = DateTime.Now;
    protected string dir_tran_in = "";
    /// <summary>
    /// Numbers the per-message working subfolders; see create_local_subdir.
    /// </summary>
    private int dir_subd_counter = 1;

    /// <summary>
    /// Formatted error blocks gathered by add_err_notify_info until send_err_notifyes runs; nothing
    /// in this class clears them.
    /// </summary>
    protected List<string> err_info_messages = new List<string>();
    protected List<RCNotifyAZV> notyfies_errors = new List<RCNotifyAZV>();
    protected List<RCNotifyAZV> notyfies_info = new List<RCNotifyAZV>();

    /// <summary>
    /// The inbound cache directory is prepared once here through init_in_tran_cahce_dir, and every
    /// message later gets its own subfolder beneath it.
    /// </summary>
    public CbAzvInContext(PsDb db_c, string prog_dir, RCWorkContext _wc, bool _is_test_flow)
    {
        is_test_flow = _is_test_flow;
        wc = _wc;
        db_conn = db_c;
        dir_tran_in = DocCbAzvDbFactory.init_in_tran_cahce_dir(prog_dir, true);
    }

    /// <summary>
    /// Returns true only when ProcessIncomingEsDoc accepts the request document. On failure
    /// critical_error_txt holds the reason, and in most branches a matching block is queued in
    /// err_info_messages. Unsupported extensions and unrecognised file names return false with
    /// nothing queued.
    /// </summary>
    public bool process_es_in(                
        string source_es_path_actual,                
        out string critical_error_txt,
        int msg_fcount,
        RCCryptoContact ab_recv,
        bool api_decr)
    {
        critical_error_txt = "";
        long tr_file_id = 0;
        // Strips the transport prefix from the name and yields the transport file id carried in
        // it; 0 means there is no id, and registration below is then skipped.
        string container_fname = DocP5DbFactoryBase.get_short_file_name_wop5_pref(source_es_path_actual, out tr_file_id);
        string container_ext = Path.GetExtension(container_fname).ToUpper();
        // ToUpper makes the test case-insensitive: "a.Zip" passes, while "a.txt" returns false
        // with no error message recorded.
        if (container_ext != ".XML" && container_ext != ".ZIP" && container_ext != ".ENC")
        {
            return false;
        }

        DocCbAzvDbFactory babd = new DocCbAzvDbFactory(db_conn, is_test_flow);
        // A fresh subfolder for each call keeps the files of different messages apart, even when
        // they share names.
        string tmp_dir = create_local_subdir();


        string to_copy = Path.Combine(tmp_dir, container_fname);
        string rc = "";
        string arch_file_path = "";
        if (!file_utils.safe_copy_file(source_es_path_actual, to_copy,
            out critical_error_txt))
        {
            add_err_notify_info(tr_file_id, container_fname, critical_error_txt);
            return false;
        }
        // Remembers the copied original container; registration below uses this path even after
        // decryption or unpacking have moved on to other files.
        string es_file_name = to_copy;

        //копировать подпись
        string src_sig_path = source_es_path_actual + ".sig";
        // The signature is optional and is copied only when it sits next to the source; a failed
        // copy aborts the message.
        if (File.Exists(src_sig_path))
        {
            if (!file_utils.safe_copy_file(src_sig_path, Path.Combine(tmp_dir, container_fname+".sig"),
               out rc))
            {
                critical_error_txt = rc;
                add_err_notify_info(tr_file_id, container_fname, critical_error_txt);
                return false;
            }
        }        

        if (container_ext == ".ENC")
        {
            // Decrypted output goes next to the copy with the last extension removed, e.g.
            // "x.zip.enc" becomes "x.zip", so the checks below see the inner type.
            string out_dec_by_receiver = Path.Combine(tmp_dir, Path.GetFileNameWithoutExtension(container_fname));
            if (!RCCryptoContext.DecryptFile_no_exc(to_copy, ref out_dec_by_receiver, ab_recv, out critical_error_txt, api_decr))
            {
                add_err_notify_info(tr_file_id, container_fname, critical_error_txt);
                return false;
            }
            to_copy = out_dec_by_receiver;
            container_fname = Path.GetFileName(to_copy);
        }

        // A file that is not an archive must be recognised by name as an AZV document; otherwise
        // the call ends with false and no error block.
        if (Path.GetExtension(to_copy).ToLower() != ".zip")
        {
            if (DocCbAzvDbFactory.is_es_f_name_valid(to_copy) == EDocAZVInternalType.DOC_TYPE_AZV_NOT_SET)
            {
                return false;
            }
        }

        if (Path.GetExtension(to_copy).ToLower() == ".zip")
        {
            arch_file_path = to_copy;
            to_copy = "";
            CRMyArj arj = null;
            List<string> err_files = null;
            try
            {
                arj = new CRMyArj(arch_file_path, true);
                arj.get_f_names(out err_files, true);
                // Normalised to end with exactly one separator, so the prefix test below cannot
                // match a sibling folder whose name merely begins with the same text.
                string tmp_dir_full = Path.GetFullPath(tmp_dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                for (int i = 0; i < arj.get_count(); i++)
                {
                    string entry_name = err_files[i];
                    err_files[i] = tmp_dir + "\\" + entry_name;
                    // Each entry's resolved path must stay inside the working subfolder; an entry
                    // such as "..\x.xml" resolves outside it and aborts the whole archive.
                    if (!Path.GetFullPath(err_files[i]).StartsWith(tmp_dir_full, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new Exception("недопустимое имя файла в архиве: " + entry_name);
                    }
                    arj.extract_file_by_num(i, err_files[i]);
                }
                // An empty archive is handled like an unpacking failure and reported through the
                // same catch.
                if (err_files.Count == 0)
                {
                    throw new Exception("архив не содержит файлов");
                }
            }
            catch (Exception ex)
            {
                new REvent(ex).log();
                critical_error_txt = "ошибка распаковки " + Path.GetFileName(arch_file_path) + ": " + ex.Message;
                add_err_notify_info(tr_file_id, container_fname, critical_error_txt);
                return false;
            }

            // Encrypted entries are replaced in the list by their decrypted paths, so the search
            // below sees the decrypted names.
            for (var i=0; i< err_files.Count; i++)
            {
                if (Path.GetExtension(err_files[i]).ToLower() == ".enc")
                {
                    string out_dec_by_receiver = Path.Combine(tmp_dir, Path.GetFileNameWithoutExtension(err_files[i]));
                    if (!RCCryptoContext.DecryptFile_no_exc(err_files[i], ref out_dec_by_receiver, ab_recv, out critical_error_txt, api_decr))
                    {
                        add_err_notify_info(tr_file_id, container_fname, critical_error_txt);
                        return false;
                    }
                    err_files[i] = out_dec_by_receiver;
                }
            }

            // Picks the entry whose name starts with "zbr_" and ends in .xml; when several match,
            // the last one in archive order wins.
            for (var i = 0; i < err_files.Count; i++)
            {
                string lc_fn = Path.GetFileName(err_files[i]).ToLower();
                if (lc_fn.StartsWith("zbr_") && Path.GetExtension(err_files[i]).ToLower() == ".xml")
                {
                    to_copy = err_files[i];
                }
            }
            if (to_copy == "")
            {
                critical_error_txt = "В архиве сообщения не найден файл запроса выписок!";
                add_err_notify_info(tr_file_id, container_fname, critical_error_txt);
                return false;
            }
        }

        long reg_tr_file_id = 0;
        string p5_reg_num = "";
        string p5_guid = "";
        DateTime p5_rece_date = DateTime.MinValue;
        DocP5DbFactoryBase.P5MsgParams p5_msg_p = null;
        // Transport details are looked up and a transport file record is registered only when the
        // name carried an id; otherwise ProcessIncomingEsDoc receives null parameters.
        if (tr_file_id > 0)
        {
            p5_msg_p = new DocP5DbFactoryBase.P5MsgParams();
            babd.get_p5_msg_params(tr_file_id, out p5_guid, out p5_reg_num, out p5_rece_date);
            reg_tr_file_id = babd.register_tr_file_db(es_file_name, 5001u, initial_dt_create, p5_rece_date, p5_guid, p5_reg_num);            
            p5_msg_p.tr_file_id = reg_tr_file_id;
            p5_msg_p.tr_file_count = msg_fcount;
            p5_msg_p.tr_file_name = Path.GetFileName(es_file_name);
            p5_msg_p.tr_file_guid = p5_guid;
            p5_msg_p.tr_dt_send = p5_rece_date;
            p5_msg_p.reg_num = p5_reg_num;
        }

        string warn_msg = "";
        List<CbAzvReq> res_docs = new List<CbAzvReq>();
        if (!babd.ProcessIncomingEsDoc(to_copy,
                                                         p5_msg_p, 0,
                                                         out warn_msg,
                                                         "", DateTime.MinValue,
                                                        "",out res_docs, ""))
        {
            // Text precedence: archives first get a fixed text, a non-empty warn_msg then replaces
            // it, and if the text is still empty no error block is queued.
            if (arch_file_path != "")
            {
                critical_error_txt = "В архиве сообщения не найден файл запроса выписок!";
            }
            if (warn_msg != "")
            {
                critical_error_txt = warn_msg;
            }
            if (critical_error_txt != "")
            {
                add_err_notify_info(tr_file_id, container_fname, critical_error_txt);
            }
            return false;
        }
        send_info_notifyes(res_docs);
        return true;
    }
    /// <summary>
    /// Sends nothing when no errors were queued or the SMTP notifier is off; otherwise each error
    /// subscriber receives the whole accumulated list.
    /// </summary>
    public void send_err_notifyes()
    {
        if (err_info_messages.Count > 0)
        {            
            RCSmtpNoterConfig yes_noter_conf = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();
            if (!yes_noter_conf.noter_on)
            {
                return;
            }
            for (var i = 0; i < notyfies_errors.Count; i++)
            {
                notyfies_errors[i].try_send_notify_in_basic_errors_messages(yes_noter_conf,
                    err_info_messages, is_test_flow);
            }
        }
    }

    /// <summary>
    /// Called only after a successful message, with the documents it produced; returns early on an
    /// empty list or a disabled notifier.
    /// </summary>
    protected void send_info_notifyes(List<CbAzvReq> docs)
    {
        if (docs.Count == 0)
        {
            return;
        }
        RCSmtpNoterConfig yes_noter_conf = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();
        if (!yes_noter_conf.noter_on)
        {
            return;            
        }
        for (var i = 0; i < notyfies_info.Count; i++)
        {
            notyfies_info[i].try_send_notify_on_new_messages_inc(yes_noter_conf,
                docs,
                is_test_flow);
        }
    }

    /// <summary>
    /// Builds one indented plain-text block: error text, bare file name and, when get_p5_msg_params
    /// finds the transport message, its GUID, registration number and date, plus a marker line for
    /// the test flow. A blank registration number or a DateTime.MinValue date is left out.
    /// </summary>
    protected void add_err_notify_info(
        long rc_tran_msg_id,
        string es_file_name,
        string critical_error)
    {
        DocCbAzvDbFactory gba = new DocCbAzvDbFactory(db_conn, is_test_flow);

        string err_sms = "    Текст ошибки: " + critical_error + "\r\n";
        err_sms += "    Файл сообщения: " + Path.GetFileName(es_file_name) + "\r\n";

        DateTime p5_rece_date = DateTime.MinValue;
        string p5_guid = "";
        string p5_reg_num = "";
        if (gba.get_p5_msg_params(rc_tran_msg_id, out p5_guid, out p5_reg_num, out p5_rece_date))
        {
            err_sms += "   Данные о входящем сообщении:\r\n";
            if (is_test_flow)
            {
                err_sms += "       принято на ТЕСТОВОМ ЕПВВ\r\n";
            }
            err_sms += "       GUID - "+ p5_guid +"\r\n";
            if (p5_reg_num !="")
            {
                err_sms += "       рег.ном.: " + p5_reg_num + "\r\n";
            }
            if(p5_rece_date!=DateTime.MinValue)
            {
                err_sms += "       дата сообщения: " + p5_rece_date.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n";
            }
        }

        err_info_messages.Add(err_sms);

    }
    /// <summary>
    /// List variant of the same block, in which the file names are shown without their transport
    /// prefix.
    /// </summary>
    public void add_err_notify_info(
            long rc_tran_msg_id,
            List<string> files_list,
            string critical_error)
    {
        DocCbAzvDbFactory gba = new DocCbAzvDbFactory(db_conn, is_test_flow);
        string err_sms = "    Текст ошибки: " + critical_error + "\r\n";
        err_sms += "    Файлы сообщения ("+ files_list.Count.ToString() + "):\r\n";
        for (var i=0; i<files_list.Count; i++)
        {
            long tr_file_id = 0;
            string container_file_n_ok = DocP5DbFactoryBase.get_short_file_name_wop5_pref(files_list[i], out tr_file_id);
            err_sms += "       " + container_file_n_ok + "\r\n";
            // The check runs after a name is appended, so at most twelve names are listed; with
            // twelve or more files the twelfth (index 11) is followed by "...".
            if (i > 10)
            {
                err_sms += "       ...\r\n";
                break;
            }
        }
        DateTime p5_rece_date = DateTime.MinValue;
        string p5_guid = "";
        string p5_reg_num = "";
        if (gba.get_p5_msg_params(rc_tran_msg_id, out p5_guid, out p5_reg_num, out p5_rece_date))
        {
            err_sms += "   Данные о входящем сообщении:\r\n";
            if (is_test_flow)
            {
                err_sms += "       принято на ТЕСТОВОМ ЕПВВ\r\n";
            }
            err_sms += "       GUID - " + p5_guid + "\r\n";
            if (p5_reg_num != "")
            {
                err_sms += "       рег.ном.: " + p5_reg_num + "\r\n";
            }
            if (p5_rece_date != DateTime.MinValue)
            {
                err_sms += "       дата сообщения: " + p5_rece_date.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n";
            }
        }
        err_info_messages.Add(err_sms);
    }

    /// <summary>
    /// Names are the counter in six digits: the first call gives dir_tran_in\000001 and the next
    /// 000002; CreateDirectory also succeeds when the folder already exists.
    /// </summary>
    private string create_local_subdir()
    {
        string res = dir_tran_in + "\\" + (dir_subd_counter++).ToString("D6");
        Directory.CreateDirectory(res);
        return res;
    }

    /// <summary>
    /// Sorts subscriptions by sub-type: only RCNotifyAZV entries of NOTIFY_AZV_IN_ERROR or
    /// NOTIFY_AZV_IN_CB_NEW are kept, and all others are ignored. Each call appends to the lists
    /// and does not replace them.
    /// </summary>
    public void set_notify_list(List<RCNotify> not_list)
    {
        for (var i = 0; i < not_list.Count; i++)
        {
            RCNotifyAZV fnoth = not_list[i] as RCNotifyAZV;
            if (fnoth != null)
            {
                if (fnoth.not_sub_type == RCNotifyAZVType.NOTIFY_AZV_IN_ERROR)
                {
                    notyfies_errors.Add(fnoth);
                }
                if (fnoth.not_sub_type == RCNotifyAZVType.NOTIFY_AZV_IN_CB_NEW)
                {
                    notyfies_info.Add(fnoth);
                }
            }
        }
    }
}
