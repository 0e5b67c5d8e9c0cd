/*
 * Parses incoming SMEV envelope XML files from an adapter folder and matches each one to its
 * attachment file in a storage folder. process_es_in_dir must run first: it clears all state,
 * parses the folder's *.xml files with try_parse_in_cba_file and keeps the accepted envelopes in
 * xml_msg_list, keyed by clientId. process_in_storage_dir then walks those keys, skips envelopes
 * that already have a processed marker file, searches a few directory layouts for the attachment
 * and queues each match in new_msg_list. get_next_processed_es reads the queue one message at a
 * time. BaseSmevIncMessageInfo can copy or unzip the found attachment and, through finalize, write
 * the marker that makes later scans skip that clientId.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace ixvobex
{
    /// <summary>
    /// Holds one parsed envelope: the identifiers read from its XML, the envelope's own path, and
    /// two fields that process_in_storage_dir fills in once the attachment is found.
    /// </summary>
    public class BaseSmevIncMessageInfo
    {
        public string client_id = "";
        public string msg_id = "";
        public string attach_id = "";
        /// <summary>
        /// Full path of the envelope XML file; finalize copies this file.
        /// </summary>
        public string cba_path = "";

        /// <summary>
        /// Holds the filePath element from AttachmentHeader, used as a file name relative to the
        /// search folders.
        /// </summary>
        public string attachment_name = "";
        /// <summary>
        /// Parsed SendingDate, or DateTime.MinValue when the envelope has no SendingDate element.
        /// </summary>
        public DateTime smev_send_dt = DateTime.MinValue;

        /// <summary>
        /// Full path of the located attachment, empty until process_in_storage_dir finds it; the
        /// copy, extract and name methods read this field, not attachment_name.
        /// </summary>
        public string attachment_name_found = "";
        /// <summary>
        /// Path of the _rc_processed2.&lt;clientId&gt;.xml marker; once finalize copies the
        /// envelope there, later storage scans skip this clientId.
        /// </summary>
        public string cba_proc_dest_path = "";

        public BaseSmevIncMessageInfo(string _cba_path, string _client_id, 
            string _msg_id, string _attachment_name, string att_id, DateTime smev_dt)
        {
            this.attach_id = att_id;
            this.cba_path = _cba_path;
            this.client_id = _client_id;
            this.msg_id = _msg_id;
            this.attachment_name = _attachment_name;
            this.smev_send_dt = smev_dt;
        }

        /// <summary>
        /// Writes the marker by copying the envelope over any existing file; it does nothing unless
        /// both paths are set, so calling it before a storage match has no effect.
        /// </summary>
        public void finalize()
        {
            if (this.cba_path != "" && this.cba_proc_dest_path != "")
            {
                System.IO.File.Copy(this.cba_path, this.cba_proc_dest_path, true);
            }
        }

        /// <summary>
        /// With extr_zip set and a .zip attachment (extension compared case-insensitively, so .ZIP
        /// counts too), the loop overwrites res_name on each pass, so the name of the last listed
        /// entry is returned, or an empty string when get_count is zero. Any other case returns the
        /// attachment's own file name.
        /// </summary>
        public string get_real_file_name(bool extr_zip)
        {
            if (Path.GetExtension(this.attachment_name_found).ToLower() == ".zip" && extr_zip)
            {
                string res_name = "";
                CRMyArj arj_ext = new CRMyArj(this.attachment_name_found, true, null);
                List<string> found_names_arr = new List<string>();
                arj_ext.get_f_names(out found_names_arr, true);

                for (int zi = 0; zi < arj_ext.get_count(); zi++)
                {
                    res_name = Path.GetFileName(found_names_arr[zi]);
                }

                return res_name;
            }
            else
            {
                return Path.GetFileName(this.attachment_name_found);
            }
        }

        /// <summary>
        /// Uses the same zip rule as get_real_file_name: a .zip with the flag set is unpacked entry
        /// by entry into dest_f_path, and any exception becomes false with its message in err_msg;
        /// any other case goes to file_utils.safe_copy_file, whose result and message are passed
        /// through.
        /// </summary>
        public bool extract_zip_to_f_path(bool extr_zip_flag, string dest_f_path, out string err_msg)
        {
            err_msg = "";
            if (Path.GetExtension(this.attachment_name_found).ToLower() == ".zip" && extr_zip_flag)
            {
                try
                {
                    CRMyArj arj_ext = new CRMyArj(this.attachment_name_found, true, null);
                    List<string> found_names_arr = new List<string>();
                    arj_ext.get_f_names(out found_names_arr, true);

                    for (int zi = 0; zi < arj_ext.get_count(); zi++)
                    {
                        arj_ext.extract_file_by_num(zi, dest_f_path);
                    }
                }
                catch (System.Exception ex)
                {
                    err_msg = ex.Message;
                    return false;
                }
                return true;
            }
            else
            {
                return file_utils.safe_copy_file(this.attachment_name_found, dest_f_path, out err_msg);
            }
        }
    }

    /// <summary>
    /// Базовый класс для разбора входящих конвертов СМЭВ 3 (из папки адаптера)  в общую папку по способу хранения
    /// </summary>
    public class CbSmevInContext
    {
        /// <summary>
        /// Age limit in days: try_parse_in_cba_file rejects envelopes whose SendingDate plus 20
        /// days is before now. process_es_in_dir also uses it as the number of files between
        /// timeout checks.
        /// </summary>
        protected const int cba_kvit_20_days_active = 20;
        //  список разбираемых xml/cba файлов требующих обработки в каталоге /out/in
        protected int new_msg_list_idx;
        protected RCWorkContext wc;

        /// <summary>
        /// Envelopes accepted by process_es_in_dir, keyed by clientId; a later file with the same
        /// clientId replaces the earlier entry.
        /// </summary>
        protected SortedList<string, BaseSmevIncMessageInfo> xml_msg_list = new SortedList<string, BaseSmevIncMessageInfo>();
        /// <summary>
        /// Envelopes whose attachment was found, in the order process_in_storage_dir added them.
        /// </summary>
        protected List<BaseSmevIncMessageInfo> new_msg_list = new List<BaseSmevIncMessageInfo>();
        /// <summary>
        /// An envelope is accepted only if it has exactly one element with this local name,
        /// carrying an attribute whose value equals request_ns_name; both values are trimmed in the
        /// constructor.
        /// </summary>
        protected string request_elem_name = "";
        protected string request_ns_name = "";

        protected string sess_guid = "";
        protected string base_dir = "";
        protected string cache_in_dir = "";
        protected string cache_out_dir = "";

        public CbSmevInContext(RCWorkContext _wc, string _elem_name, string _ns_name)
        {
            this.wc = _wc;
            this.request_elem_name = _elem_name.Trim();
            this.request_ns_name = _ns_name.Trim();
        }

        /// <summary>
        /// Returns true with in_es_uv set only when every check passes, in this order: a clientId
        /// element exists; SendingDate, if present, is at most 20 days old; an AttachmentHeader
        /// element exists; a MessageId element exists; the request element check succeeds. Elements
        /// are matched by local name in any namespace, and the first match is used. Any exception,
        /// such as unreadable XML, is logged and yields false.
        /// </summary>
        protected bool try_parse_in_cba_file(string in_cba_path, out BaseSmevIncMessageInfo in_es_uv)
        {
            in_es_uv = null;
            string msg_id = "";
            string client_id = "";
            string f_path = "";
            string att_id = "";
            DateTime cba_create_dt = DateTime.MinValue; 
            try
            {
                //  и попытаемся разобрать
                XmlDocument xml_doc = new XmlDocument();
                xml_doc.Load(in_cba_path);
                //  найдём теги
                XmlNodeList l_nodes = null;
                l_nodes = xml_doc.GetElementsByTagName("clientId", "*");
                if (l_nodes.Count > 0)
                {
                    client_id = l_nodes[0].InnerText.Trim();
                }
                else
                {
                    return false;
                }
                //  извлечём действие с датой по настройке конвертов не старше 20 дней
                l_nodes = xml_doc.GetElementsByTagName("SendingDate", "*");
                if (l_nodes.Count > 0)
                {
                    cba_create_dt = xml_utils.read_date_time_xml_smev(l_nodes[0].InnerText.Trim());
                    // Example: a SendingDate ten days ago plus 20 days lies in the future, so it
                    // passes; one 25 days ago plus 20 lies five days in the past, so the file is
                    // rejected.
                    if (cba_create_dt.AddDays(cba_kvit_20_days_active) < DateTime.Now)
                    {
                        return false;
                    }
                }
                l_nodes = xml_doc.GetElementsByTagName("AttachmentHeader", "*");
                if (l_nodes.Count > 0)
                {
                    System.Xml.XmlNode att_header = l_nodes[0];
                    System.Xml.XmlElement elem;
                    // Scans the header's direct children for Id and filePath and stops once both
                    // are non-empty; if either is absent the loop simply ends and the empty value
                    // is kept.
                    for (int node_k = 0; node_k < att_header.ChildNodes.Count; node_k++)
                    {
                        elem = (System.Xml.XmlElement)att_header.ChildNodes[node_k];
                        if (elem.NodeType == System.Xml.XmlNodeType.Element && elem.Name == "Id")
                        {
                            att_id = elem.InnerText.Trim();
                        }
                        if (elem.NodeType == System.Xml.XmlNodeType.Element && elem.Name == "filePath")
                        {
                            f_path = elem.InnerText.Trim();
                        }
                        if (att_id != "" && f_path != "")
                        {
                            break;
                        }
                    }
                }
                else
                {
                    return false;
                }
                l_nodes = xml_doc.GetElementsByTagName("MessageId", "*");
                if (l_nodes.Count > 0)
                {
                    msg_id = l_nodes[0].InnerText.Trim();
                }
                else
                {
                    return false;
                }
                //  здесь нужно задавать название корневого тега файла, и место хранения в ПСА нужного нам вложения
                l_nodes = null;
                l_nodes = xml_doc.GetElementsByTagName(this.request_elem_name, "*");
                // Zero or several matches reject the envelope. Only attribute values are compared,
                // so any attribute with the wanted value is enough, for example an xmlns
                // declaration.
                if (l_nodes.Count == 1)
                {
                    bool inv_ns_flag = false;
                    foreach (System.Xml.XmlAttribute att in l_nodes[0].Attributes)
                    {
                        string now_ns = att.Value;
                        if (now_ns.Trim() == this.request_ns_name)
                        {                          
                            in_es_uv = new BaseSmevIncMessageInfo(in_cba_path, client_id, msg_id, f_path, att_id, cba_create_dt);
                            inv_ns_flag = true;
                            break;
                        }
                    }
                    if (inv_ns_flag)
                    {
                        return true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                new REvent(ex).log();
            }
            return false;
        }

        /// <summary>
        /// Rebuilds the parse state from scratch. Returns true when at least one envelope was
        /// accepted. Returns false when none was accepted, when the folder is missing, or when the
        /// scan threw; the last two cases also set critical_msg.
        /// </summary>
        public bool process_es_in_dir(string in_cba_path, out List<string> warn_msg_list, out string critical_msg)
        {
            bool res = false;

            warn_msg_list = new List<string>();
            critical_msg = "";
            this.xml_msg_list = new SortedList<string, BaseSmevIncMessageInfo>();
            this.new_msg_list = new List<BaseSmevIncMessageInfo>();
            this.new_msg_list_idx = 0;
            string dest_path = "";
            string dest_mask = "";

            // The path may carry a mask; only the directory part is kept, since the scan below
            // always uses *.xml.
            in_cba_path = file_utils.complete_if_directory_name(in_cba_path);
            file_utils.split_long_mask_for_short(in_cba_path, out dest_path, out dest_mask);
            in_cba_path = dest_path;

            if (!System.IO.Directory.Exists(in_cba_path))
            {
                critical_msg = "Нет доступа к папке - " + in_cba_path + "!";
                return false;
            }

            DateTime check_dt = DateTime.Now;
            try
            {
                // получим все файлы в каталоге
                string[] in_cba_files = file_utils.get_files_in_folder_by_cr_date(
                    in_cba_path, "*.xml", System.IO.SearchOption.TopDirectoryOnly, 10000);
                // Files are taken from the top directory only, in the order
                // get_files_in_folder_by_cr_date returns them.
                for (int f_ind = 0; f_ind < in_cba_files.Length; f_ind++)
                {
                    BaseSmevIncMessageInfo msg_info = null;
                    if (try_parse_in_cba_file(in_cba_files[f_ind], out msg_info))
                    {
                        //  выполнили разбор файла
                        res = true;
                        // If two envelopes share a clientId, the one parsed later wins.
                        this.xml_msg_list[msg_info.client_id] = msg_info;
                    }

                    // At every 20th file (f_ind 20, 40, ...) the elapsed time is compared with
                    // TrGlobal.cba_scan_timeout_sec. Once the limit is passed the scan stops early
                    // and keeps what it has parsed so far.
                    if (f_ind % cba_kvit_20_days_active == 0 && f_ind > 0)
                    {
                        TimeSpan check_cba_elapsed = DateTime.Now - check_dt;
                        if (check_cba_elapsed.TotalSeconds > TrGlobal.cba_scan_timeout_sec)
                        {
                            break;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // A failed scan discards partial results, so process_in_storage_dir then finds
                // nothing.
                this.xml_msg_list = new SortedList<string, BaseSmevIncMessageInfo>();
                critical_msg = "При сканировании папки входящих конвертов произошла ошибка: " + ex.Message;
                return false;
            }

            // Total scan time goes into global statistics, which may ask for a warning that the
            // folder needs cleaning.
            TimeSpan check_cba_elapsed_dt = DateTime.Now - check_dt;
            bool warn_disk_q_events = false;
            TrGlobal.dir_check_stat_data.add_cba_in_smev_zip_statistics(
                check_cba_elapsed_dt.TotalSeconds, out warn_disk_q_events);
            if (warn_disk_q_events)
            {
                warn_msg_list.Add("Папка расположенная по адресу " + in_cba_path + " требует очистки - удалите наиболее  старые по дате создания файлы");
            }
            return res;
        }

        /// <summary>
        /// Must run after process_es_in_dir, because it iterates xml_msg_list. A match records the
        /// marker and attachment paths on the message and appends it to new_msg_list, which is not
        /// cleared here; a miss becomes a warning. Returns true when at least one attachment
        /// matched; an exception clears both lists and sets critical_msg.
        /// </summary>
        public bool process_in_storage_dir(string in_storage_path,out List<string> warn_msg_list, out string critical_msg)
        {
            bool res = false;
            warn_msg_list = new List<string>();
            critical_msg = "";

            try
            {
                in_storage_path = file_utils.complete_if_directory_name(in_storage_path);
                string dest_path = "";
                string dest_mask = "";
                file_utils.split_long_mask_for_short(in_storage_path, out dest_path, out dest_mask);
                // далее пытаемся найти вложенный файл, 
                // последовательно перебираем каталоги в папке - проверяем нужная ли папка (содержит в имени clientId) + msgId
                foreach (string now_clId in this.xml_msg_list.Keys)
                {
                    //  сообщение ранее не обработанное
                    string check_inner_processed2_f_path = Path.Combine(
                        dest_path, "_rc_processed2." + now_clId + ".xml");

                    // finalize writes this marker, so its presence means the clientId was already
                    // handled, and the envelope is skipped without a warning.
                    if (!System.IO.File.Exists(check_inner_processed2_f_path))
                    {
                        BaseSmevIncMessageInfo now_msg = this.xml_msg_list[now_clId];
                        //  кандидат на обработку
                        string in_att_proc_path = System.IO.Path.Combine(dest_path, now_msg.client_id);
                        string in_att_test_path = System.IO.Path.Combine(in_att_proc_path, now_msg.msg_id);
                        string real_att_path = "";

                        if (System.IO.Directory.Exists(in_att_proc_path))
                        {
                            string in_real_att_path = System.IO.Path.Combine(in_att_proc_path, now_msg.attachment_name);
                            if (!System.IO.File.Exists(in_real_att_path))
                            {
                                // если не найдено в основном каталоге, то в поддиректории в имени содержащей msgId
                                if (System.IO.Directory.Exists(in_att_test_path))
                                {
                                    in_real_att_path = System.IO.Path.Combine(in_att_test_path, now_msg.attachment_name);
                                    if (System.IO.File.Exists(in_real_att_path))
                                    {
                                        real_att_path = in_real_att_path;
                                        //  найден файл содержащий вложение
                                    }
                                }
                            }
                            else
                            {
                                real_att_path = in_real_att_path;
                            }
                        }
                        else
                        {
                            new REventTraceDisk("CbSmevInContext(1) - не найден путь " + in_att_proc_path);
                        }
                        //  запасной вариант
                        //  попытка в папку *attach_Id*/*(guid)clientid*/*attachment_name*
                        if (real_att_path == "")
                        {
                            in_att_proc_path = System.IO.Path.Combine(dest_path, now_msg.attach_id);
                            in_att_test_path = System.IO.Path.Combine(in_att_proc_path, now_msg.client_id);

                            if (System.IO.Directory.Exists(in_att_proc_path))
                            {
                                string in_real_att_path = System.IO.Path.Combine(in_att_proc_path, now_msg.attachment_name);
                                if (!System.IO.File.Exists(in_real_att_path))
                                {
                                    // если не найдено в основном каталоге, то в поддиректории в имени содержащей clientId
                                    if (System.IO.Directory.Exists(in_att_test_path))
                                    {
                                        in_real_att_path = System.IO.Path.Combine(in_att_test_path, now_msg.attachment_name);
                                        if (System.IO.File.Exists(in_real_att_path))
                                        {
                                            real_att_path = in_real_att_path;
                                            //  найдены файл
                                        }
                                        else
                                        {
                                            new REventTraceDisk("CbSmevInContext(4) - не найден путь " + in_real_att_path);
                                        }
                                    }
                                    else
                                    {
                                        new REventTraceDisk("CbSmevInContext(3) - не найден путь " + in_att_test_path);
                                    }
                                }
                                else
                                {
                                    //  найден файл содержащий вложение
                                    real_att_path = in_real_att_path;
                                }
                            }
                            else
                            {
                                new REventTraceDisk("CbSmevInContext(2) - не найден путь " + in_att_proc_path);
                            }
                        }
            
                        // The names come from the envelope XML. Both the found attachment and the
                        // marker must therefore resolve inside the storage folder; a value such as
                        // ..\x that leads outside it is handled like a missing attachment.
                        if (real_att_path != "" && is_path_within(dest_path, real_att_path)
                            && is_path_within(dest_path, check_inner_processed2_f_path))
                        {
                            now_msg.cba_proc_dest_path = check_inner_processed2_f_path;
                            now_msg.attachment_name_found = real_att_path;
                            this.new_msg_list.Add(now_msg);
                            res = true;
                        }
                        else
                        {
                            //  по кандидату на обработку из xml файла не найден соответствующий файл в папке attach
                            warn_msg_list.Add("Не нашли вложение в папке адаптера для входящего ЭС -" + System.IO.Path.GetFileName(now_msg.cba_path));
                        }

                    }
                }
            }
            catch (System.Exception ex)
            {
                this.xml_msg_list = new SortedList<string, BaseSmevIncMessageInfo>();
                this.new_msg_list = new List<BaseSmevIncMessageInfo>();
                res = false;
                critical_msg = "В процессе сканирования папки вложений адаптера возникла ошибка: " + ex.Message;
            }
            return res;
        }

        /// <summary>
        /// Resolves both paths to full form and compares them as prefixes, ignoring case. A
        /// separator is appended to the folder so that C:\a does not match C:\ab\f, while C:\a\f
        /// does match. An empty folder means the current directory.
        /// </summary>
        private static bool is_path_within(string dir_path, string f_path)
        {
            string full_dir = Path.GetFullPath(string.IsNullOrEmpty(dir_path) ? "." : dir_path);
            if (!full_dir.EndsWith(Path.DirectorySeparatorChar.ToString()) && !full_dir.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                full_dir += Path.DirectorySeparatorChar;
            string full_path = Path.GetFullPath(f_path);
            return full_path.StartsWith(full_dir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns each found envelope once, in the order found, and null after the last. The index
        /// is reset when process_es_in_dir rebuilds the lists.
        /// </summary>
        public BaseSmevIncMessageInfo get_next_processed_es(
            out BaseSmevIncMessageInfo new_es_info)
        {
            new_es_info = null;
            if (this.new_msg_list_idx >= this.new_msg_list.Count)
            {
                return null;
            }
            // The post-increment moves the cursor on, and the same object is both returned and
            // placed in new_es_info.
            return new_es_info = this.new_msg_list[this.new_msg_list_idx++];
        }
    }
}
