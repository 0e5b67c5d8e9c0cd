/*
 * Receives incoming 181-I transport archives and delivers their contents. For each input file, a
 * copy goes into a per-run cache folder, every entry is extracted and its signature checked, and
 * files inside a nested DFMVK archive are first decrypted and gunzipped when their names match vbk
 * plus eight digits. CbVbk181InContext owns the run folder and the signature context, and keeps
 * one CbVbk181InResultOpInfoBase per archive that unpacks successfully.
 * RCRuleOperationVbk181In.try_run drives the loop, copies the recorded files to the result mask
 * and the optional backup mask, logs a summary and removes the input. At the end it lets the
 * context send e-mail notices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using ixvobex;
using lkcb_workflow;
using epvv_workflow;

namespace cb_workflow
{
    /// <summary>
    /// Collects what one incoming archive produced. process_in_arch fills it through
    /// add_cached_in_transfer_file and add_cached_in_dfmv_file. try_run reads the files back
    /// through get_cached_files and then adds the destination paths it wrote. get_long_info renders
    /// everything for the log event.
    /// </summary>
    public class CbVbk181InResultOpInfoBase
    {
        /// <summary>
        /// Flow type value 1 changes the wording of the source-archive line and suppresses file
        /// contents in get_long_info.
        /// </summary>
        protected RCVbk181FlowType vbk_flow_name; 
       
        /// <summary>
        /// Holds only the file name of the input archive, with no directory, and appears in the
        /// short info line.
        /// </summary>
        protected string in_rfoiv_arch_f_name = ""; 
        /// <summary>
        /// Full path of the copy kept in the run folder, shown as the cache path in the long info.
        /// </summary>
        protected string cache_rfoiv_arch_f_name = ""; 
        /// <summary>
        /// Notification files: UVUKVBK entries and names starting with notification_. Their
        /// lowercased prefixes are matched in add_cached_in_transfer_file.
        /// </summary>
        protected List<string> local_uv_files = new List<string>();
        /// <summary>
        /// Receipts and messages: entries with a .kvt* extension plus every file taken from the
        /// nested DFMVK archive.
        /// </summary>
        protected List<string> local_es_files = new List<string>();
        /// <summary>
        /// Archive name the received files relate to. It is overwritten by each matching file, so
        /// the last one processed wins; nested files replace it with the DFMVK name.
        /// </summary>
        protected string source_arch_f_name = ""; 
        /// <summary>
        /// Trimmed REZ_ARH text of the UVUKVBK notification; it stays empty when parsing fails.
        /// </summary>
        protected string ukvbk_text_result = ""; 

        /// <summary>
        /// Non-empty only when a nested DFMVK archive was processed. It adds a phrase to the
        /// long-info header and hides the source-archive line.
        /// </summary>
        protected string dfmv_arch_f_name = "";

        /// <summary>
        /// Destinations written to the result folder, appended by try_run after each copy, listed
        /// from 1 in get_long_info.
        /// </summary>
        protected List<string> res_abs_files = new List<string>();
        protected List<string> res_backup_files = new List<string>();


        public CbVbk181InResultOpInfoBase(RCVbk181FlowType _flow_type)
        {
            vbk_flow_name = new RCVbk181FlowType(_flow_type);
        }


        /// <summary>
        /// Called once per file from the nested archive. Both name fields are set to the DFMVK
        /// name, so from then on get_inc_arch_short_fname yields the nested archive name for
        /// destination masks.
        /// </summary>
        public void add_cached_in_dfmv_file(string _in_cached_file, string dfmv_arch_file_name)
        {
            local_es_files.Add(_in_cached_file);
            source_arch_f_name = dfmv_arch_file_name;
            dfmv_arch_f_name = dfmv_arch_file_name;
        }

        /// <summary>
        /// Loads the file as XML and takes the trimmed text of the first REZ_ARH element. A missing
        /// element or a load/parse error (all SystemException types) is logged through REvent, and
        /// res_uv_text keeps its empty value.
        /// </summary>
        protected bool parse_uv_cb(string full_f_path, out string res_uv_text)
        {
            res_uv_text = "";

            bool is_succ = false;
            try
            {
                XmlDocument err_doc = new XmlDocument();
                err_doc.Load(full_f_path);
                XmlNodeList notify_id_res_tag_nodes = null;
                notify_id_res_tag_nodes = err_doc.GetElementsByTagName("REZ_ARH");
                if (notify_id_res_tag_nodes.Count > 0)
                {
                    res_uv_text = notify_id_res_tag_nodes[0].InnerText.Trim();
                }
                else
                {
                    throw new SystemException("В уведомлении ЦБ не найден элемент REZ_ARH!");
                }
            }
            catch (SystemException e)
            {
                new REvent(e).log();
                is_succ = false;
            }

            return is_succ;
        }


        /// <summary>
        /// Routes one outer-archive entry by name and extension. A UVUKVBK file is handled
        /// completely by the first branch. A .txt whose name does not start with notification_ ends
        /// up in neither list.
        /// </summary>
        public void add_cached_in_transfer_file(string _in_cached_uv_file)
        {
            string f_name_trimmed = Path.GetFileNameWithoutExtension(_in_cached_uv_file).ToLower();

            // Example: UVUKVBK_A1.xml gives source archive UKVBK_A1.arj. The first two characters
            // are cut from the name in its original case. The early return keeps it out of the
            // receipt list.
            if (f_name_trimmed.StartsWith("uvukvbk"))
            {
                this.source_arch_f_name = Path.GetFileNameWithoutExtension(_in_cached_uv_file).Substring(2) + ".arj";
                local_uv_files.Add(_in_cached_uv_file);
                this.parse_uv_cb(_in_cached_uv_file, out ukvbk_text_result);
                return;
            }

            if (f_name_trimmed.StartsWith("notification_"))
            {
                local_uv_files.Add(_in_cached_uv_file);
            }

            // StartsWith lets extensions such as .kvt1 match. A notification_ file with a .kvt
            // extension is put in both lists.
            if (Path.GetExtension(_in_cached_uv_file).ToLower().StartsWith(".kvt"))
            {
                local_es_files.Add(_in_cached_uv_file);
            }
            
            // The name must be longer than 34 characters. Example: notification_ plus a
            // 32-character tail (45 characters) gives TRANSFER_ plus that lowercased tail plus
            // .arj.
            if (f_name_trimmed.StartsWith("notification_") && f_name_trimmed.Length > 34)
            {
                source_arch_f_name = "TRANSFER_" + f_name_trimmed.Substring(f_name_trimmed.Length - 32, 32) + ".arj";
            }
        }

        public void set_in_rfoiv_arch_name(string fname)
        {
            in_rfoiv_arch_f_name = Path.GetFileName(fname);
        }

        public void set_cache_rfoiv_arch_name(string fname)
        {
            cache_rfoiv_arch_f_name = fname;
        }

        /// <summary>
        /// Fills new lists by copying the current entries, so callers can iterate them while
        /// add_res_abs_file_path and add_backup_file_path keep appending elsewhere.
        /// </summary>
        public void get_cached_files(out List<string> uv_arch_to_backup, out List<string> kvit_es_to_backup)
        {
            kvit_es_to_backup = new List<string>();
            uv_arch_to_backup = new List<string>();
            for (int i = 0; i < local_es_files.Count; i++)
            {
                kvit_es_to_backup.Add(local_es_files[i]);
            }
            for (int i = 0; i < local_uv_files.Count; i++)
            {
                uv_arch_to_backup.Add(local_uv_files[i]);
            }
        }

        public void add_backup_file_path(string _st_full_f_path)
        {
            res_backup_files.Add(_st_full_f_path);
        }

        public void add_res_abs_file_path(string _st_full_f_path)
        {
            res_abs_files.Add(_st_full_f_path);
        }

        /// <summary>
        /// Example: with source TRANSFER_x.arj, the default returns TRANSFER_x.arj and false
        /// returns TRANSFER_x. An empty source yields an empty string either way.
        /// </summary>
        public string get_inc_arch_short_fname(bool include_extension = true)
        {
            if (include_extension)
            {
                return Path.GetFileName(source_arch_f_name);
            }
            else
            {
                return Path.GetFileNameWithoutExtension(source_arch_f_name);
            }
        }


        /// <summary>
        /// The trailing "..." is part of the contract: get_long_info cuts those three characters
        /// off before appending details.
        /// </summary>
        private string get_short_info()
        {
            string flow_name = "";
            if (vbk_flow_name != null)
            {
                flow_name = vbk_flow_name.to_str();
            }

            return "Отчетность \"" + flow_name + "\"-входящие (181-И), обработан входной транспортный архив " +
                in_rfoiv_arch_f_name + "...";
        }

        /// <summary>
        /// Compares file names only, ignoring directories and case. It searches receipts first,
        /// then notifications, and reads the first match whole using code page 866. Returns an
        /// empty string when nothing matches.
        /// </summary>
        public string get_kvit_file_text_by_fname(string f_name)
        {
            for (int i = 0; i < local_es_files.Count; i++)
            {
                string curr_fname = Path.GetFileName(local_es_files[i]);
                string src_fname = Path.GetFileName(f_name);
                if (curr_fname.ToLower() == src_fname.ToLower())
                    return File.ReadAllText(local_es_files[i], Encoding.GetEncoding(866));
            }
            for (int i = 0; i < local_uv_files.Count; i++)
            {
                string curr_fname = Path.GetFileName(local_uv_files[i]);
                string src_fname = Path.GetFileName(f_name);
                if (curr_fname.ToLower() == src_fname.ToLower())
                    return File.ReadAllText(local_uv_files[i], Encoding.GetEncoding(866));
            }
            
            return "";
        }

        /// <summary>
        /// Builds the multi-line report: header, numbered notification and receipt files, cache
        /// path, source archive, then result and backup destinations. File contents are appended
        /// only on request and for flows other than 1.
        /// </summary>
        public string get_long_info(bool incl_uv_kvit_text = false)
        {
            string info = get_short_info();

            // Removes the three-character "..." ending of the short info so the nested-archive
            // phrase and a colon can follow.
            string res = info.Substring(0, info.Length - 3);
            if (dfmv_arch_f_name != "")
            {
                res += " с вложенным архивом " + dfmv_arch_f_name;
            }
            res += ":\r\n";

            // One counter runs across both lists, so receipts continue the numbering after the
            // notifications (for example 1, 2 for notifications, then 3 for the first receipt).
            int counter = 1;
            for (int i = 0; i < local_uv_files.Count; i++)
            {
                res += "   " + counter++ + ") " + Path.GetFileName(local_uv_files[i]) + "\r\n";

                // Contents are embedded only when requested, the flow value is not 1, and the file
                // is not .xml. The text comes from get_kvit_file_text_by_fname.
                if (incl_uv_kvit_text && vbk_flow_name.val != 1u &&
                    Path.GetExtension(local_uv_files[i]).ToLower() != ".xml")
                {
                    res += "=================== содержимое файла ====================\r\n";
                    res += get_kvit_file_text_by_fname(local_uv_files[i]);
                    res += "\r\n=======================================================\r\n\r\n";
                }

                // UVUKVBK notifications get an extra line with the REZ_ARH result captured when
                // the file was added.
                if (Path.GetFileNameWithoutExtension(local_uv_files[i]).ToLower().StartsWith("uvukvbk"))
                {
                    res += "    Результат обработки согласно уведомлению: " + this.ukvbk_text_result + "\r\n\r\n";
                }
            }

            for (int i = 0; i < local_es_files.Count; i++)
            {
                res += "   " + counter++ + ") " + Path.GetFileName(local_es_files[i]) + "\r\n";
                
                if (incl_uv_kvit_text && vbk_flow_name.val != 1u &&
                    Path.GetExtension(local_es_files[i]).ToLower() != ".xml")
                {
                    res += "=================== содержимое файла ====================\r\n";
                    res += get_kvit_file_text_by_fname(local_es_files[i]);
                    res += "\r\n=======================================================\r\n\r\n";
                }
            }

            res += "Путь к файлу транспортного архива (кэш RCollector): " + cache_rfoiv_arch_f_name + "\r\n";
            // Shown only for archives without a nested DFMVK archive and when a source name was
            // derived. Flow 1 and the other flows use different labels.
            if (dfmv_arch_f_name == "" && source_arch_f_name != "")
            {
                if (vbk_flow_name.val == 1u)
                {
                    res += "Имя архива КО с запросами, на который пришло уведомление: " + source_arch_f_name + "\r\n";
                }
                else
                {
                    res += "Имя трансфер-архива, на который пришли квитанции: " + source_arch_f_name + "\r\n";
                }
            }


            // Each destination list is numbered from 1 on its own, unlike the shared counter
            // above.
            if (res_abs_files.Count > 0)
            {
                res += "Выложены в папку АБС следующие файлы:\r\n";
                for (int i = 0; i < res_abs_files.Count; i++)
                {
                    res += "   " + (i + 1) + ") " + res_abs_files[i] + "\r\n";
                }
            }


            if (res_backup_files.Count > 0)
            {
                res += "Выложены в папку бэкапа следующие файлы:\r\n";
                for (int i = 0; i < res_backup_files.Count; i++)
                {
                    res += "   " + (i + 1) + ") " + res_backup_files[i] + "\r\n";
                }
            }

            return res;
        }

        /// <summary>
        /// Logs one info-level event using the short text as headline and the long text, without
        /// file contents, as details.
        /// </summary>
        public void race_event(RCWorkContext _wc)
        {
            string inf_short = get_short_info();
            string inf_long = get_long_info();

            new REventContext(_wc, ELogLevel.UA_LOG_INFO, inf_short, inf_long).log();
        }
    }


   

    /// <summary>
    /// Per-run state for unpacking archives. The constructor creates a unique temp folder and sorts
    /// the notifiers. process_in_arch may be called once per archive and stores successful results.
    /// send_notifyes is meant to run after all archives to mail those results.
    /// </summary>
    class CbVbk181InContext
    {
        /// <summary>
        /// Feeds create_local_subdir, which names folders 000000, 000001 and so on by zero-padding
        /// to six digits.
        /// </summary>
        protected int dir_subd_counter = 0;
        protected PsDb db_conn;
        /// <summary>
        /// Unique run folder created by init_dirs; the cache copies and all extracted entries are
        /// placed directly in it.
        /// </summary>
        protected string dir_tmp_in = ""; 
        protected RCWorkContext wc;
        protected RCVbk181FlowType flow_type; 

        /// <summary>
        /// Notifiers of the informational subtype; only these are used by send_notifyes.
        /// </summary>
        private List<RCNotifyVbk181> in_notifyes_info = new List<RCNotifyVbk181>();
        private List<RCNotifyVbk181> in_notifyes_errors = new List<RCNotifyVbk181>();
        /// <summary>
        /// Results of archives that unpacked without error, in processing order.
        /// </summary>
        private List<CbVbk181InResultOpInfoBase> in_results = new List<CbVbk181InResultOpInfoBase>();

        /// <summary>
        /// Folders are created before anything else, so a failure in init_dirs aborts construction.
        /// </summary>
        public CbVbk181InContext(string prog_dir, RCWorkContext work_context,
            RCVbk181FlowType ft, PsDb _db_conn, List<RCNotify> notifyes)
        {
            db_conn = _db_conn;
            init_dirs(prog_dir);
            wc = work_context;
            flow_type = new RCVbk181FlowType(ft);

            for (int i = 0; i < notifyes.Count; i++)
            {
                // The as cast yields null for notifiers of other classes, which are skipped.
                // Subtypes other than ERR and INFO are dropped as well.
                RCNotifyVbk181 curr_nvbk181 = notifyes[i] as RCNotifyVbk181;
                if (curr_nvbk181 != null)
                {
                    if (curr_nvbk181.not_sub_type == RCNotifyVbk181Type.NOTIFY_VBK181_IN_ERR)
                    {
                        in_notifyes_errors.Add(curr_nvbk181);
                    }
                    else if (curr_nvbk181.not_sub_type == RCNotifyVbk181Type.NOTIFY_VBK181_IN_INFO)
                    {
                        in_notifyes_info.Add(curr_nvbk181);
                    }
                }
            }

        }

        /// <summary>
        /// Maps an archive entry name to a path inside the run folder. It throws when the resolved
        /// full path falls outside it; for example, an entry named ..\x.txt fails the prefix test.
        /// </summary>
        private string get_extract_path(string entry_name)
        {
            // The appended separator keeps a sibling such as in_x2 from passing the prefix test
            // meant for in_x.
            string base_full = Path.GetFullPath(dir_tmp_in).TrimEnd(Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string extr_f_path = Path.Combine(dir_tmp_in, entry_name);
            if (!Path.GetFullPath(extr_f_path).StartsWith(base_full, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("Недопустимое имя файла в архиве - " + entry_name);
            }
            return extr_f_path;
        }

        string create_local_subdir()
        {
            string f_name = dir_tmp_in + "\\" + (dir_subd_counter++).ToString("D6");
            Directory.CreateDirectory(f_name);
            return f_name;
        }

        /// <summary>
        /// Reads the current SMTP notifier configuration from the local database. Nothing is sent
        /// when notification is switched off or no archive succeeded; otherwise every informational
        /// notifier gets the full result list.
        /// </summary>
        public void send_notifyes()
        {
            RCLocalDbConfig lcl_db_conf = new RCLocalDbConfig(db_conn);
            RCSmtpNoterConfig smtp_noter_conf = lcl_db_conf.get_current_smtp_noter_config();

            if (smtp_noter_conf.noter_on == false)
            {
                return;
            }

            if (this.in_results.Count > 0)
            {
                for (int i = 0; i < in_notifyes_info.Count; i++)
                {
                    in_notifyes_info[i].send_on_new_archs_received(smtp_noter_conf, this.flow_type, this.in_results);
                }
            }
        }

        /// <summary>
        /// Layout: &lt;data dir&gt;\vbk181\in_&lt;timestamp&gt;_&lt;guid&gt;. The GUID keeps two
        /// runs started in the same second apart.
        /// </summary>
        protected void init_dirs(string _prog_data_dir)
        {
            string trans_uid = base_utils.create_file_guid();
            string base_dir = _prog_data_dir + "\\vbk181";
            string add_suff = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_");

            if (!System.IO.Directory.Exists(base_dir))
                System.IO.Directory.CreateDirectory(base_dir);

            dir_tmp_in = base_dir + @"\in_" + add_suff + trans_uid;

            Directory.CreateDirectory(dir_tmp_in);

            string unused = "";
            // Prunes earlier in_ run folders under vbk181 through file_utils; the message it
            // returns is ignored.
            file_utils.clear_subfolder_older(base_dir + "\\", 20, "in_", out unused);
        }
        
        /// <summary>
        /// res_info is created before any work, so it is non-null even on failure. Errors inside
        /// the try become false plus err_msg. A missing signature configuration throws before the
        /// try and reaches the caller as a SystemException.
        /// </summary>
        public bool process_in_arch(string source_arhc_path, RCSignaContact sc_to,
            out string err_msg, out CbVbk181InResultOpInfoBase res_info)
        {
            bool res = true;
            err_msg = "";
            res_info = new CbVbk181InResultOpInfoBase(flow_type);
            RCSignaConf sc_conf = null;
            RCSignaContext sign_cont = null;
            List<string> temp_res = new List<string>();
            string add_params = "";

            sc_conf = sc_to.get_s_conf_ptr();

            if (sc_conf == null)
                throw new SystemException("arch_tran_tmp - NULL pointer SC-conf");

            sign_cont = new RCSignaContext();
            sign_cont.init_sign_local(sc_conf, out add_params);


            try
            {
                // File.Copy without overwrite: a second input with the same file name in one run
                // throws here and fails that archive.
                string arch_r_coll_cache_path = Path.Combine(dir_tmp_in, Path.GetFileName(source_arhc_path));
                File.Copy(source_arhc_path, arch_r_coll_cache_path);
                res_info.set_in_rfoiv_arch_name(source_arhc_path);
                res_info.set_cache_rfoiv_arch_name(arch_r_coll_cache_path);

                // Entries are read from the original input path, not from the cache copy.
                CRMyArj my_arj = new CRMyArj(source_arhc_path, true, null);
                List<string> in_f_list;
                my_arj.get_f_names(out in_f_list, true);
                if (in_f_list.Count == 0)
                {
                    throw new Exception("Архив не содержит внутри файлов!");
                }
                string int_dfmv_arj_path = "";
                for (int i = 0; i < in_f_list.Count; i++)
                {
                    // Every entry lands flat in the run folder. The existing file is deleted first
                    // so extraction never meets a leftover of the same name.
                    string extr_f_path = get_extract_path(in_f_list[i]);
                    File.Delete(extr_f_path);
                    my_arj.extract_file_by_num(i, extr_f_path);
                    temp_res.Add(extr_f_path);
                    // The signature is checked with the same path as input and output, so the file
                    // is processed in place.
                    if (!sign_cont.check_file_KA(extr_f_path, extr_f_path, sc_conf))
                    {
                        throw new SystemException("Результат проверки подписи - отрицательный, файл - " + Path.GetFileName(extr_f_path));
                    }
                    string short_fname_to_up = Path.GetFileNameWithoutExtension(extr_f_path).ToUpper();
                    string ext = Path.GetExtension(extr_f_path).ToUpper();

                    // Accepted entries are UVUKVBK .xml notifications, .txt files and .kvt*
                    // receipts; names are upper-cased for the test.
                    if ((ext == ".XML" && short_fname_to_up.StartsWith("UVUKVBK")) || ext == ".TXT" || ext.StartsWith(".KVT"))
                    {
                        res_info.add_cached_in_transfer_file(extr_f_path);
                    }
                    else if (ext == ".ARJ" && short_fname_to_up.StartsWith("DFMVK"))
                    {
                        // If the archive holds several DFMVK archives, only the last one seen is
                        // processed.
                        int_dfmv_arj_path = extr_f_path;
                    }
                    else 
                    {
                        // Any unrecognised entry fails the whole archive, even after earlier
                        // entries were accepted.
                        throw new Exception("Имя файла не распознано по регламенту - " + Path.GetFileName(extr_f_path));
                    }
                }
                my_arj.dispose();
                List<string> int_dfmv_files_extrs = new List<string>();
                if (int_dfmv_arj_path != "")
                {
                    string int_dfmv_fname = Path.GetFileName(int_dfmv_arj_path);
                    CRMyArj int_dfmv_arch = new CRMyArj(int_dfmv_arj_path, true, null);
                    List<string> int_dfmv_files;
                    int_dfmv_arch.get_f_names(out int_dfmv_files, true);
                    if (int_dfmv_files.Count == 0)
                    {
                        throw new Exception("Архив не содержит внутри файлов!");
                    }
                    for (int i = 0; i < int_dfmv_files.Count; i++)
                    {
                        // Nested entries share the flat run folder. One whose name equals an outer
                        // entry deletes that earlier extracted file before overwriting it.
                        string extr_f_path = get_extract_path(int_dfmv_files[i]);
                        File.Delete(extr_f_path);
                        int_dfmv_arch.extract_file_by_num(i, extr_f_path);
                        int_dfmv_files_extrs.Add(extr_f_path);
                    }

                    for (int i = 0; i < int_dfmv_files_extrs.Count; i++)
                    {
                        // Holds the lowercased name. Example: vbk12345678_x has 13 characters,
                        // characters 3–10 parse as 12345678, and the vbk prefix matches, so the
                        // file is decrypted and unpacked.
                        string upper_fname = Path.GetFileNameWithoutExtension(int_dfmv_files_extrs[i]).ToLower();
                        
                        if (upper_fname.Length > 11)
                        {
                            long code_file_num = 0;
                            if (long.TryParse(upper_fname.Substring(3, 8), out code_file_num) && upper_fname.StartsWith("vbk"))
                            {
                                string outp_mess = "";
                                // Decrypts in place with the recipient contact and then gunzips in
                                // place. Only the gunzip result is checked here.
                                sign_cont.decrypt_file(out outp_mess, int_dfmv_files_extrs[i],
                                    int_dfmv_files_extrs[i], sc_to);
                                if (!RCRuleOperationGUNZIP.gzip_unpack_msg(int_dfmv_files_extrs[i], 
                                    int_dfmv_files_extrs[i], ref outp_mess))
                                {
                                    throw new Exception("Ошибка распаковки GZIP - " +
                                        Path.GetFileName(int_dfmv_files_extrs[i]));

                                }
                            }
                        }

                        // Every nested file is signature-checked, after decryption and unpacking
                        // when those applied.
                        if (!sign_cont.check_file_KA(int_dfmv_files_extrs[i],
                                int_dfmv_files_extrs[i], sc_conf))
                        {
                            throw new SystemException(
                                "Результат проверки подписи - отрицательный, файл - " +
                                Path.GetFileName(int_dfmv_files_extrs[i]));
                        }
                        res_info.add_cached_in_dfmv_file(int_dfmv_files_extrs[i], int_dfmv_fname);
                    }
                }
                // Reached only when every step succeeded, so send_notifyes reports only fully
                // unpacked archives.
                this.in_results.Add(res_info);
            }
            catch (Exception e)
            {
                // Only the message is kept; the caller logs it against the source file.
                err_msg = e.Message;
                res = false;
            }
            finally
            {
                if (sign_cont != null)
                {
                    sign_cont.close_all();
                    sign_cont = null;
                }
            }

            return res;
        }
    }
    
    /// <summary>
    /// Rule operation VBK_181_IN. Its parameters are the input file list, the recipient crypto
    /// contact, the reporting type and the receive mode. The primary result mask receives the
    /// files, and the secondary mask optionally backs them up.
    /// </summary>
    class RCRuleOperationVbk181In : RCRuleOperationBase
    {
        public const int OP_NAME_INDEX = 56;

        /// <summary>
        /// Both flags default to true, are persisted through the XML child elements, and
        /// save_from_controls_childs requires at least one of them.
        /// </summary>
        bool save_uv_arch_res = true;
        bool save_es_kvit_res = true;

        public override bool is_RO_flag_may_block_process()
        {
            return true;
        }

        public override bool is_RO_flag_in_files_removed()
        {
            return false;
        }

        /// <summary>
        /// Copies the shared rule settings through copy_base_class_params_from, then this
        /// operation's two delivery flags.
        /// </summary>
        public override RCRuleOperationBase create_copy()
        {
            RCRuleOperationVbk181In copy_to_return = new RCRuleOperationVbk181In();
            copy_to_return.copy_base_class_params_from(this);

            copy_to_return.save_uv_arch_res = save_uv_arch_res;
            copy_to_return.save_es_kvit_res = save_es_kvit_res;


            return copy_to_return;
        }

        /// <summary>
        /// Defaults: reporting type set to the name of value 2, receive mode to the name of value
        /// 0. Mode 0 is rejected on save, so it must be changed before the rule can be stored.
        /// </summary>
        public RCRuleOperationVbk181In()
        {
            op_name_idx = OP_NAME_INDEX;
            op_info = "VBK_181_IN\r\n" +
                    " - распаковка транспортного конверта ВБК-181 (ИТВ tr,yz)\r\n" +
                    "Входные параметры:\r\n" +
                    " параметр 1 - Входная папка для выгрузки транспортных архивов.\r\n" +
                    "    Тип:Файловый, список.\r\n" +
                    " параметр 2 - Сертификат КО (получателя)\r\n" +
                    "    Тип:СКЗИ абонент.\r\n" +
                    " параметр 3 - тип отчетности\r\n" +
                    "    Тип:список.\r\n" +
                    " параметр 4 - режим приема\r\n" +
                    "    Тип:список.\r\n" +
                    "Результат:\r\n" +
                    "    Тип:Файловый, список.\r\n" +
                    "  путь назначения. задаётся\r\n" +
                    "  через <RES_NAME>,<RES_EXT>";

            input_params = new RCOpArgDescriptor[4];
            input_params[0] = new RCOpArgDescriptor();
            input_params[0].arg_info = "входной список файлов. (маска)";
            input_params[0].arg_name = "Входной список файлов";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[0].is_file_type = true;
            input_params[0].is_list = true;

            input_params[1] = new RCOpArgDescriptor();
            input_params[1].arg_info = "сертификат-получателя";
            input_params[1].arg_name = "Сертификат-получателя";
            input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            input_params[1].is_file_type = false;
            input_params[1].is_list = false;

            input_params[2] = new RCOpArgDescriptor();
            input_params[2].arg_info = "тип отчетности";
            input_params[2].arg_name = "тип отчетности";
            input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[2].is_file_type = false;
            input_params[2].is_list = false;
            input_params[2].fill_param_value(RCVbk181FlowType.FromIntToStr(2u));

            input_params[3] = new RCOpArgDescriptor();
            input_params[3].arg_info = "режим приема";
            input_params[3].arg_name = "режим приема";
            input_params[3].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            input_params[3].is_file_type = false;
            input_params[3].is_list = false;
            input_params[3].fill_param_value(EDocRFoivWorkFlowType.str_flow_name(0u));


            result = new RCOpArgDescriptor();
            result.arg_info = "маска файла пути назначения ";
            result.arg_name = "маска файла пути назначения";
            result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result.is_list = true;

            result_secondary = new RCOpArgDescriptor();
            result_secondary.arg_info = "бэкап полученных файлов, маска пути файлов";
            result_secondary.arg_name = "бэкап полученных файлов, маска пути для сохранения полученных входных файлов";
            result_secondary.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result_secondary.is_list = true;

            flag_in_files_removed = true;
            flag_may_block_process = true;
        }


        /// <summary>
        /// Picks the file enumerator from the reporting type and receive mode, resolves input files
        /// and the recipient, then processes each archive. Returns true after a successful pass or
        /// a skipped failure in backup mode. Returns false on a stopping error or when no input
        /// exists.
        /// </summary>
        public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
        {
            bool res = false;
            s_proc.reset_for_new_op();
            PsDb db_con = context.get_db_con();
            RCVbk181FlowType flow_type = new RCVbk181FlowType(input_params[2].get_filled_text());
            RCFileEnumerator s_files_enumerator = null;

            uint rfoiv_flow_type = EDocRFoivWorkFlowType.str_to_uint(input_params[3].get_filled_text());
            EnRFoivCharterType rfoiv_charter = null;
            // Flow value 1 selects charter yz; every other value selects tr.
            if (flow_type.val == 1u)
            {
                rfoiv_charter = new EnRFoivCharterType("yz");
            }
            else
            {
                rfoiv_charter = new EnRFoivCharterType("tr");
            }
            // Receive mode 2 passes true to the enumerator; any other mode passes false.
            if (rfoiv_flow_type == 2u)
            {
                s_files_enumerator = new RFoivInDirEnumerator(db_con, rfoiv_charter, true);
            }
            else
            {
                s_files_enumerator = new RFoivInDirEnumerator(db_con, rfoiv_charter, false);
            }
            s_proc.fill_input_runtime_values(input_params, get_op_name(), flag_in_files_removed,
                flag_may_block_process, f_recvr, null, s_files_enumerator);
           
            string[] src_file_paths = null;
            input_params[0].get_rt_values(out src_file_paths);

            RCfData cf_data = context.get_f_data();
            RCSignaContact sc_to_cont = null;
            // The recipient is looked up by the code in parameter 2. A null result is only
            // reported once inputs exist, inside the try below.
            sc_to_cont = cf_data.get_scontact_by_strcode(input_params[1].get_filled_text());

            if (sc_to_cont != null)
            {
                sc_to_cont.cache_s_conf(cf_data);
            }

            CbVbk181InContext vb_cont = null;
            if (src_file_paths != null && src_file_paths.Length > 0)
            {
                try
                {
                    List<RCNotify> inf_notificators = null;
                    cf_data.get_active_notificators(out inf_notificators, RCNotifyType.NOTIFY_TYPE_CB_VBK181);
                    // The operation is counted and virtual events flushed before the recipient
                    // check, so this also happens when that check then fails.
                    context.inc_succ_op_count();
                    context.flush_virtual_events();

                    if (sc_to_cont == null)
                    {
                        throw new SystemException("Не удаётся идентифицировать отправителя получателя в имеющихся СКЗИ.");
                    }

                    vb_cont = new CbVbk181InContext(TrGlobal.ProgDataAppDir, context,
                        flow_type, db_con, inf_notificators);
                    for (int i = 0; i < src_file_paths.Length; i++)
                    {
                        string err_msg = "";
                        CbVbk181InResultOpInfoBase res_info = null;
                        // A failing archive is logged against its source file. With file backup
                        // enabled the loop moves on and res stays true; otherwise the rule ends
                        // with an error and later archives are not processed.
                        if (!vb_cont.process_in_arch(src_file_paths[i], sc_to_cont, out err_msg, out res_info))
                        {
                            new REventRuleFileError(f_recvr, context, err_msg, src_file_paths[i]).log();
                            if (context.get_rule_use_file_backup() == true)
                            {
                                res = true;
                                continue;
                            }
                            else
                            {
                                res = false;
                                context.set_last_rule_end_res(
                                    RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, err_msg);
                                break;
                            }
                        }
                        List<string> uv_c_backup;
                        List<string> kvit_es_to_backup;
                        res_info.get_cached_files(out uv_c_backup, out kvit_es_to_backup);


                        // The flag is part of the loop condition, so a cleared flag skips the
                        // whole list.
                        for (int j = 0; j < uv_c_backup.Count && save_uv_arch_res; j++)
                        {
                            RCRuntimeStore curr_uv_wa = new RCRuntimeStore(Path.GetFileName(uv_c_backup[j]),
                                 "", "", DateTime.Now, res_info.get_inc_arch_short_fname(false));

                            s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X,
                               0, curr_uv_wa);

                            string[] p_destin_paths_uv = null;
                            result.get_rt_values(out p_destin_paths_uv);
                            // The mask must expand to exactly one path per file; anything else
                            // aborts the remaining archives through the SystemException handler.
                            if (p_destin_paths_uv.Length != 1)
                            {
                                throw new SystemException("Внутрення ошибка выполнения правила");
                            }

                            // Overwrites an existing destination and records it both in the result
                            // info and in the processor statistics.
                            File.Copy(uv_c_backup[j], p_destin_paths_uv[0], true);
                            res_info.add_res_abs_file_path(p_destin_paths_uv[0]);
                            s_proc.add_result_stat(p_destin_paths_uv[0]);
                        }

                        for (int j = 0; j < kvit_es_to_backup.Count && save_es_kvit_res; j++)
                        {
                            RCRuntimeStore curr_kvit_es_wa = new RCRuntimeStore(
                                 Path.GetFileName(kvit_es_to_backup[j]),
                                 "", "", DateTime.Now, res_info.get_inc_arch_short_fname(false));

                            s_proc.fill_res_value(result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X,
                                0, curr_kvit_es_wa);

                            string[] p_destin_paths_kvit_es = null;
                            result.get_rt_values(out p_destin_paths_kvit_es);
                            if (p_destin_paths_kvit_es.Length != 1)
                            {
                                throw new SystemException("Внутрення ошибка выполнения правила");
                            }

                            File.Copy(kvit_es_to_backup[j], p_destin_paths_kvit_es[0], true);
                            res_info.add_res_abs_file_path(p_destin_paths_kvit_es[0]);
                            s_proc.add_result_stat(p_destin_paths_kvit_es[0]);
                        }

                        // The secondary copy runs only when a backup mask was entered, and it uses
                        // the same flags as the primary copy.
                        if (result_secondary.get_filled_text() != "")
                        {
                            for (int j = 0; j < uv_c_backup.Count && save_uv_arch_res; j++)
                            {
                                RCRuntimeStore curr_uv_wa = new RCRuntimeStore(Path.GetFileName(
                                    uv_c_backup[j]), "", "", DateTime.Now, res_info.get_inc_arch_short_fname(false));
                                s_proc.fill_res_value(result_secondary, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X,
                                    0, curr_uv_wa);

                                string[] p_destin_paths_uv = null;
                                result_secondary.get_rt_values(out p_destin_paths_uv);
                                if (p_destin_paths_uv.Length != 1)
                                {
                                    throw new SystemException("Внутрення ошибка выполнения правила");
                                }

                                File.Copy(uv_c_backup[j], p_destin_paths_uv[0], true);
                                res_info.add_backup_file_path(p_destin_paths_uv[0]);
                                s_proc.add_result_stat(p_destin_paths_uv[0]);
                            }

                            for (int j = 0; j < kvit_es_to_backup.Count && save_es_kvit_res; j++)
                            {
                                RCRuntimeStore curr_kvit_es_wa = new RCRuntimeStore(
                                    Path.GetFileName(kvit_es_to_backup[j]),
                                    "", "", DateTime.Now, res_info.get_inc_arch_short_fname(false));

                                s_proc.fill_res_value(result_secondary, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X,
                                    0, curr_kvit_es_wa);

                                string[] p_destin_paths_kvit_es = null;
                                result_secondary.get_rt_values(out p_destin_paths_kvit_es);
                                if (p_destin_paths_kvit_es.Length != 1)
                                {
                                    throw new SystemException("Внутрення ошибка выполнения правила");
                                }


                                File.Copy(kvit_es_to_backup[j], p_destin_paths_kvit_es[0], true);
                                res_info.add_backup_file_path(p_destin_paths_kvit_es[0]);
                                s_proc.add_result_stat(p_destin_paths_kvit_es[0]);
                            }
                        }
                        
                        // Logged after all copies, so the event lists every destination written.
                        res_info.race_event(context);

                        // Deletion happens only after successful delivery. In backup mode the file
                        // recoverer removes it; otherwise it is deleted outright.
                        if (flag_in_files_removed)
                        {
                            if (context.get_rule_use_file_backup())
                            {
                                f_recvr.make_safe_delete(src_file_paths[i]);
                            }
                            else
                            {
                                File.Delete(src_file_paths[i]);
                            }

                            new REventFileDel(src_file_paths[i], context).log();
                        }

                        res = true;
                    }
                  
                }
                catch (SystemException e)
                {
                    var s_e = new RexBaseException(e);
                    // Any SystemException escaping the loop, including I/O errors from copying,
                    // marks the rule failed and stores the message as the input-files reason.
                    res = false;
                    f_recvr.set_input_rule_files_reason_text(e.Message);
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, e.Message);
                }
                finally
                {
                    // Runs after errors too, so archives finished before a failure are still
                    // reported.
                    if (vb_cont != null)
                    {
                        vb_cont.send_notifyes();
                    }
                }

            }
            else
            {
                // With no input files and blocking enabled (the constructor enables it), the rule
                // reports no new operation and returns false.
                if (flag_may_block_process)
                {
                    res = false;
                    context.set_last_rule_end_res(
                        RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
                }
                else
                {
                    res = true;
                }
            }

            s_proc.end_op();
            return res;
        }

        /// <summary>
        /// Empty values keep the current setting. Text that bool.Parse does not accept throws.
        /// </summary>
        public override void load_xml_process_child_elem(string elem_name, string elem_val)
        {
            if (elem_name == "save_uv_arch_res" && elem_val.Trim() != "")
            {
                save_uv_arch_res = bool.Parse(elem_val.Trim());
            }
            if (elem_name == "save_es_kvit_res" && elem_val.Trim() != "")
            {
                save_es_kvit_res = bool.Parse(elem_val.Trim());
            }
        }

        /// <summary>
        /// Writes True/False as produced by bool.ToString, which load_xml_process_child_elem reads
        /// back through bool.Parse.
        /// </summary>
        public override string get_xml_child_elems()
        {
            return "<save_uv_arch_res>" + save_uv_arch_res.ToString() + "</save_uv_arch_res>\r\n" +
                "<save_es_kvit_res>" + save_es_kvit_res.ToString() + "</save_es_kvit_res>";

        }

        /// <summary>
        /// Parameters 3 and 4 get drop-down lists; the two delivery flags sit in checkbox slots 5
        /// and 7, matching save_from_controls_childs.
        /// </summary>
        public override void init_controls(CFormRuleOpEdit op_form)
        {
            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
            op_form.init_base_geometry(0);
            op_form.fill_extra_params_panel();

            op_form.fill_input_agr_ctrl(input_params[0], 1);
            op_form.fill_input_agr_ctrl(input_params[1], 2);
            op_form.fill_input_agr_ctrl(input_params[2], 3, false, false,
                false, RCVbk181FlowType.enum_str_values(true));
            op_form.fill_input_agr_ctrl(input_params[3], 4, false, false,
                false, EDocRFoivWorkFlowType.get_st_flow_list());

            op_form.fill_input_cb(5, "Выгружать в папку результата уведомления " +
                "о приеме архивов", save_uv_arch_res, true);
            op_form.fill_input_cb(7, "Выгружать в папку результата квитанции и входящие ЭС", save_es_kvit_res, true);

            op_form.fill_result_panel(result);
            op_form.fill_result_secondary_panel(result_secondary);
        }


        /// <summary>
        /// Rejects receive mode 0. For the other modes it updates input rules for the tr charter,
        /// with automatic mode on only for mode 2, then reads the checkboxes. Returns false and
        /// shows a message on any failure.
        /// </summary>
        public override bool save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3,
            PsDb db_conn, RCRule p_rule)
        {
            RCVbk181FlowType flow_check = new RCVbk181FlowType(input_params[2].get_filled_text());
            if (input_params[3].get_filled_text() != EDocRFoivWorkFlowType.str_flow_name(0u))
            {
                bool auto_on = false;
                if (input_params[3].get_filled_text() == EDocRFoivWorkFlowType.str_flow_name(2u))
                {
                    auto_on = true;
                }

                string err_msg = "";
                // The charter passed here is always tr, whatever reporting type is selected.
                if (!RCRFoivFactory.check_and_update_in_rules_for_rfoiv(db_conn,
                    new EnRFoivCharterType("tr"), auto_on, out err_msg))
                {
                    base_utils.ShowErrorMessage(err_msg, "");
                    return false;
                }
            }
            else
            {
                base_utils.ShowErrorMessage("Режим приема \"СВК\" не предусмотрен в данной процедуре", "");
                return false;
            }

            op_form.get_input_cb(5, ref save_uv_arch_res);
            op_form.get_input_cb(7, ref save_es_kvit_res);

            // At least one delivery flag must stay set; otherwise nothing would reach the result
            // folder.
            if (!save_uv_arch_res && !save_es_kvit_res)
            {
                base_utils.ShowErrorMessage("Необходимо выставить хотя-бы одну галку для выгрузки в папку результата!", "");
                return false;
            }

            return true;
        }
    }
}
