/*
 * Persists the state of one outgoing send to an XML cache file and restores it. That state covers
 * the envelope file, the backup and result directory templates, and lists of backed-up, delivered
 * and already processed receipt files. A new record comes from create_new and reaches disk only
 * when save runs; an existing record is read back through the path constructor, which calls
 * load_existing. The two receipt backup methods copy a receipt once per file name and append the
 * destination to an in-memory list, so save must follow them for that list to survive a restart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ixvobex;
using System.Xml;
using System.IO;

namespace nbki_workflow
{
    public class RCNbkiCachedResultData
    {
        /// <summary>
        /// Name of the cache file that create_new places inside the directory it is given.
        /// </summary>
        public const string RC_FILE_NAME = "_rc_cache_data.xml";

        public RCNbkiFlowType flow_tp;
        public UInt32 request_id;
        /// <summary>
        /// Full path of the cache XML, set by create_new or by the loading constructor and used by
        /// both save and load_existing.
        /// </summary>
        protected string rc_file_full_f_path = "";
        public string source_es_dir_path = "";

        public string envelope_msg_file = "";
        public string nbki_fname = "";
        /// <summary>
        /// save writes each list as one repeated element per entry, and load_existing rebuilds it
        /// by appending each such element in document order.
        /// </summary>
        public List<string> backuped_files_list = new List<string>();
        public string backup_param_res_dir = "";
        public string abs_param_res_dir = "";
        public List<string> backuped_kvit_files_list = new List<string>();
        public List<string> abs_kvit_files_list = new List<string>();
        /// <summary>
        /// Entries are compared by file name only, ignoring case, in was_kvit_name_processed, so
        /// they may hold full paths.
        /// </summary>
        public List<string> processed_kvits = new List<string>();

        /// <summary>
        /// Builds a record whose cache file is dir_path joined with RC_FILE_NAME; all lists start
        /// empty and nothing is read from or written to disk here.
        /// </summary>
        public static RCNbkiCachedResultData create_new(string dir_path, string _source_dir_path, string _nbki_f_name, string backup_param, string abs_kvit_path, string envelope_msg_path, RCNbkiFlowType ft,
                                                        UInt32 _req_id)
        {
            RCNbkiCachedResultData new_cache_result = new RCNbkiCachedResultData();
            new_cache_result.rc_file_full_f_path = Path.Combine(dir_path, RC_FILE_NAME);
            new_cache_result.nbki_fname = _nbki_f_name;
            new_cache_result.backup_param_res_dir = backup_param;
            new_cache_result.source_es_dir_path = _source_dir_path;
            new_cache_result.abs_param_res_dir = abs_kvit_path;
            new_cache_result.envelope_msg_file = envelope_msg_path;
            new_cache_result.flow_tp = new RCNbkiFlowType(ft);
            new_cache_result.request_id = _req_id;
            return new_cache_result;
        }

        /// <summary>
        /// Matches on the file name part only, ignoring directories and letter case, so
        /// "C:\in\K1.XML" counts as processed when the list holds "d:\cache\k1.xml"; an empty list
        /// returns false.
        /// </summary>
        public bool was_kvit_name_processed(string native_kvit_name)
        {
            for (int i = 0; i < processed_kvits.Count; ++i)
            {
                if (Path.GetFileName(processed_kvits[i]).ToLower() == Path.GetFileName(native_kvit_name).ToLower())
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Lets create_new build an empty record without touching the disk.
        /// </summary>
        protected RCNbkiCachedResultData() { }

        /// <summary>
        /// Loads the record at once; load_existing catches nothing, so a missing file, malformed
        /// XML or a non-numeric id throws out of this constructor.
        /// </summary>
        public RCNbkiCachedResultData(string full_f_path)
        {
            rc_file_full_f_path = full_f_path;
            load_existing();
        }

        /// <summary>
        /// Strips up to two extensions from nbki_fname: "data.xml.sig" becomes "data.xml" and then
        /// "data", while "data.xml" becomes "data" and stops because no extension remains. Both
        /// backup methods pass the result into RCRuntimeStore.
        /// </summary>
        public string get_param_es_fname()
        {
            string tck_es_fname = Path.GetFileNameWithoutExtension(nbki_fname);
            if (Path.GetExtension(tck_es_fname) != "")
                tck_es_fname = Path.GetFileNameWithoutExtension(tck_es_fname);
            return tck_es_fname;
        }


        protected void load_existing()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(rc_file_full_f_path);
            // The root is found by local name in any namespace and at any depth; only the first
            // match is read, and a file without it leaves every field at its default.
            XmlNodeList root_odelists = doc.GetElementsByTagName("RCNbkiSendData", "*");
            if (root_odelists.Count > 0)
            {
                foreach (XmlNode childnode in root_odelists[0].ChildNodes)
                {
                    // Only element children count; text, whitespace and comments between them are
                    // skipped, and each value is trimmed.
                    if (childnode.NodeType != XmlNodeType.Element)
                        continue;
                    string innertext = childnode.InnerText.Trim();

                    // Scalar tags overwrite, so if one repeats the last occurrence wins; list tags
                    // append one entry per occurrence, and tags not named here are ignored.
                    if (childnode.LocalName == "envelope_msg_file")
                    {
                        envelope_msg_file = innertext;
                        continue;
                    }
                    if (childnode.LocalName == "nbki_fname")
                    {
                        nbki_fname = innertext;
                        continue;
                    }
                    if (childnode.LocalName == "req_id")
                    {
                        // UInt32.Parse throws on empty or non-numeric text, which aborts the whole
                        // load.
                        request_id = UInt32.Parse(innertext);
                        continue;
                    }
                    if (childnode.LocalName == "flow_tp")
                    {
                        // save stores flow_tp as its numeric val, and this rebuilds it from that
                        // number.
                        flow_tp = new RCNbkiFlowType(UInt32.Parse(innertext));
                        continue;
                    }
                    if (childnode.LocalName == "backuped_files_list")
                    {
                        backuped_files_list.Add(innertext);
                        continue;
                    }
                    if (childnode.LocalName == "backup_param_res_dir")
                    {
                        backup_param_res_dir = innertext;
                        continue;
                    }
                    if (childnode.LocalName == "source_es_dir_path")
                    {
                        source_es_dir_path = innertext;
                        continue;
                    }
                    if (childnode.LocalName == "abs_param_res_dir")
                    {
                        abs_param_res_dir = innertext;
                        continue;
                    }
                    if (childnode.LocalName == "backuped_kvit_files_list")
                    {
                        backuped_kvit_files_list.Add(innertext);
                        continue;
                    }
                    if (childnode.LocalName == "abs_kvit_files_list")
                    {
                        abs_kvit_files_list.Add(innertext);
                        continue;
                    }
                    if (childnode.LocalName == "processed_kvits")
                    {
                        processed_kvits.Add(innertext);
                        continue;
                    }
                }
            }
        }

        public bool save()
        {
            string saved_path = "";
            return save(out saved_path);
        }

        public void backup_new_kvit_files_list(string new_kvit_file, string ticket_f_name)
        {
            // Names are compared lower-cased and without directories, so a receipt already copied
            // under any path is skipped before any copy happens.
            List<string> bkvit_names = new List<string>();
            for (int i=0; i<backuped_kvit_files_list.Count; ++i)
                bkvit_names.Add(Path.GetFileName(backuped_kvit_files_list[i]).ToLower());
            // An empty backup directory template makes the method do nothing.
            if (backup_param_res_dir != "")
            {
                string aaa = Path.GetFileName(new_kvit_file).ToLower();
                if (bkvit_names.Contains(aaa))
                    return;

                // The destination comes from the directory template. RCRuntimeStore carries the
                // receipt file name, the current time, the stripped send name and the ticket name,
                // and RCStrProcessor.fill_res_value_mini_n_x fills the template from it.
                // file_utils.get_directory_name then takes the directory of that string, and the
                // receipt file name is appended.
                RCRuntimeStore param_data = new RCRuntimeStore(Path.GetFileName(new_kvit_file), "", "", DateTime.Now, get_param_es_fname());
                param_data.set_nbki_ticket_fname(ticket_f_name);
                string back_path = file_utils.get_directory_name(RCStrProcessor.fill_res_value_mini_n_x(backup_param_res_dir, param_data));
                back_path = Path.Combine(back_path, Path.GetFileName(new_kvit_file));
                new REventTraceDisk("RCNbkiOutStatusContext.check_and_process_ticket_kvit копируем файл квитации в папку результата - " + back_path, true);
                // Overwrites any file already at back_path; the path is recorded only after the
                // copy returns, so a copy that throws leaves the list unchanged.
                File.Copy(new_kvit_file, back_path, true);
                backuped_kvit_files_list.Add(back_path);
            }
        }

        /// <summary>
        /// Same copy-once routine as backup_new_kvit_files_list, but for abs_param_res_dir and
        /// abs_kvit_files_list. Here the duplicate check runs first, and a template of only
        /// whitespace counts as empty.
        /// </summary>
        public void backup_new_kvit_file_to_abs(string kvit_cache_path, string ticket_f_name)
        {
            string file_name_lw = Path.GetFileName(kvit_cache_path).ToLower();
            for (int i=0; i< abs_kvit_files_list.Count; ++i)
            {
                if (Path.GetFileName(abs_kvit_files_list[i]).ToLower() == file_name_lw)
                    return;
            }
            if (abs_param_res_dir.Trim() != "")
            {
                RCRuntimeStore param_data = new RCRuntimeStore(Path.GetFileName(kvit_cache_path), "", "", DateTime.Now, get_param_es_fname());
                param_data.set_nbki_ticket_fname(ticket_f_name);
                string back_path = file_utils.get_directory_name(RCStrProcessor.fill_res_value_mini_n_x(abs_param_res_dir, param_data));
                back_path = Path.Combine(back_path, Path.GetFileName(kvit_cache_path));
                new REventTraceDisk("RCNbkiOutStatusContext.check_and_process_ticket_kvit копируем файл квитации в папку результата - " + back_path, true);
                File.Copy(kvit_cache_path, back_path, true);
                abs_kvit_files_list.Add(back_path);
            }
        }

        public bool save(out string saved_full_f_path)
        {
            // The out path is set before anything can fail, so callers get it even when false is
            // returned.
            saved_full_f_path = rc_file_full_f_path;
            try
            {
                // The previous file is copied to a ".old" sibling and deleted before writing, so
                // if writing fails the prior contents remain only in the ".old" copy.
                if (File.Exists(rc_file_full_f_path))
                {
                    File.Copy(rc_file_full_f_path, rc_file_full_f_path + ".old", true);
                    File.Delete(rc_file_full_f_path);
                }

                XmlWriterSettings wr_sett = new XmlWriterSettings();
                // UTF-8 without a byte order mark.
                wr_sett.Encoding = new UTF8Encoding(false);
                wr_sett.CloseOutput = true;
                wr_sett.Indent = true;
                XmlWriter xwriter = XmlWriter.Create(rc_file_full_f_path, wr_sett);
                xwriter.WriteStartDocument();
                xwriter.WriteStartElement("RCNbkiSendData");

                // Element order does not matter to load_existing, which dispatches by tag name.
                xwriter.WriteElementString("envelope_msg_file", envelope_msg_file);
                xwriter.WriteElementString("nbki_fname", nbki_fname);
                xwriter.WriteElementString("backup_param_res_dir", backup_param_res_dir);
                xwriter.WriteElementString("source_es_dir_path", source_es_dir_path);
                xwriter.WriteElementString("abs_param_res_dir", abs_param_res_dir);
                xwriter.WriteElementString("flow_tp", flow_tp.val.ToString());
                xwriter.WriteElementString("req_id", request_id.ToString());
                for (int i = 0; i < processed_kvits.Count; ++i) xwriter.WriteElementString("processed_kvits", processed_kvits[i]);
                for (int i = 0; i < backuped_files_list.Count; ++i) xwriter.WriteElementString("backuped_files_list", backuped_files_list[i]);
                for (int i = 0; i < abs_kvit_files_list.Count; ++i) xwriter.WriteElementString("abs_kvit_files_list", abs_kvit_files_list[i]);
                for (int i = 0; i < backuped_kvit_files_list.Count; ++i) xwriter.WriteElementString("backuped_kvit_files_list", backuped_kvit_files_list[i]);

                xwriter.WriteEndElement();
                xwriter.Flush();
                xwriter.Close();
                xwriter.Dispose();
            }
            catch (Exception ex)
            {
                // Any I/O or XML error is logged through REvent and reported as false instead of
                // being thrown.
                new REvent(ex).log();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Puts indent spaces before each heading and twice that before each list item: with indent
        /// 3, headings get 3 spaces and items 6. Empty lists are left out entirely, processed
        /// receipts are shown by file name only, and nbki_fname and the result directories are not
        /// included.
        /// </summary>
        public string get_long_info_text(int indent = 0)
        {
            string info = "";
            string indent_str = "";
            for (int i = 0; i < indent; ++i)
                indent_str += " ";
            info += (indent_str + "Поток: " + flow_tp.to_str() + "\r\n");
            info += (indent_str + "Путь к файлу на отправку: " + envelope_msg_file + "\r\n");
            if (backuped_files_list.Count > 0)
            {
                info += (indent_str + "Список путей файлов бэкапа при отправке:\r\n");
                for (int i = 0; i < backuped_files_list.Count; ++i)
                {
                    info += (indent_str + indent_str + backuped_files_list[i] + "\r\n");
                }
            }

            if (processed_kvits.Count > 0)
            {
                info += (indent_str + "Список обработанных квитанций:\r\n");
                for (int i = 0; i < processed_kvits.Count; ++i)
                {
                    info += (indent_str + indent_str + Path.GetFileName(processed_kvits[i]) + "\r\n");
                }
            }

            if (abs_kvit_files_list.Count > 0)
            {
                info += (indent_str + "Список путей файлов квитанций, выложенных для АБС:\r\n");
                for (int i = 0; i < abs_kvit_files_list.Count; ++i)
                {
                    info += (indent_str + indent_str + abs_kvit_files_list[i] + "\r\n");
                }
            }
            if (backuped_kvit_files_list.Count > 0)
            {
                info += (indent_str + "Список путей файлов бэкапа квитанций:\r\n");
                for (int i = 0; i < backuped_kvit_files_list.Count; ++i)
                {
                    info += (indent_str + indent_str + backuped_kvit_files_list[i] + "\r\n");
                }
            }
            return info;
        }
    }
}
