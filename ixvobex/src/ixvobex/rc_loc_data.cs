/*
 * Reads and writes the application's XML configuration. RCLocalServConfig takes the database
 * connection settings from the active IxvoBexDbProperties elements of a file and reports load
 * errors through an out string. RCLocalConfig loads a main configuration file and keeps most
 * sections as raw OuterXml strings. It builds RPsDbConfig, RCSmtpNoterConfig, RCAuthConfig or
 * RCPrinterConfig objects from those strings only when asked, and lets callers replace some of the
 * strings. save_config copies the file to a backup and then rebuilds it from the strings.
 */
using System;
using System.IO;
using System.Xml;

namespace ixvobex
{
    /// <summary>
    /// Класс описывает конфигурационный файл приложения
    /// </summary>
    class RCLocalServConfig
    {
        protected RPsDbConfig db_conf; // конфигурация подключения к БД

        /// <summary>
        /// Any exception while loading, including a missing tag, is caught and turned into err_msg.
        /// The object is still built, with db_conf holding whatever was read before the failure,
        /// and set_canonical is skipped.
        /// </summary>
        public RCLocalServConfig(string full_f_path, out string err_msg)
        {
            db_conf = new RPsDbConfig();
            err_msg = "";

            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(full_f_path);
                XmlNodeList db_props_nodes = xDoc.GetElementsByTagName("IxvoBexDbProperties");
                if (db_props_nodes.Count <= 0)
                {
                    throw (new SystemException("В файле " + Path.GetFileName(full_f_path) + " не найден тэг \"IxvoBexDbProperties\""));
                }

                // Every element whose is_active attribute is exactly "true" is read in document
                // order, so with several active elements later values overwrite earlier ones. If
                // none is active, db_conf keeps its defaults.
                for (int i = 0; i < db_props_nodes.Count; ++i)
                {
                    if (db_props_nodes[i].Attributes["is_active"] != null &&
                        db_props_nodes[i].Attributes["is_active"].Value == "true")
                    {
                        XmlNode db_props_root = db_props_nodes[i];
                        for (int k = 0; k < db_props_root.ChildNodes.Count; ++k)
                        {
                            // Each child is cast to XmlElement, so a comment or text node among
                            // the children raises an InvalidCastException that ends up in err_msg.
                            XmlElement curr_child = (XmlElement)db_props_root.ChildNodes[k];
                            string curr_child_val = "";
                            if (curr_child.HasChildNodes && curr_child.ChildNodes[0].NodeType == XmlNodeType.Text)
                                curr_child_val = curr_child.ChildNodes[0].Value.Trim();

                            // RexServUser is handled before the empty-value check because its data
                            // sits in the login attribute and a pwd child, not in its own text. A
                            // missing login attribute or pwd element throws, and the error is
                            // reported through err_msg.
                            if (curr_child.Name == "RexServUser")
                            {
                                db_conf.user_str = curr_child.Attributes["login"].Value;
                                // The pwd element's inner text is passed through
                                // CRAuthModel.Rex322Pwd before it is stored.
                                db_conf.pwd_str = CRAuthModel.Rex322Pwd(curr_child.GetElementsByTagName("pwd")[0].InnerText);
                            }

                            // Children with no leading text, or only whitespace, leave their field
                            // at its default value.
                            if (curr_child_val == "")
                                continue;
                            if (curr_child.Name == "DbName")
                            {
                                db_conf.db_str = curr_child_val;
                            }

                            if (curr_child.Name == "DbHostAddr")
                            {
                                db_conf.ip_str = curr_child_val;
                            }

                            if (curr_child.Name == "DbPort")
                            {
                                db_conf.port_str = curr_child_val;
                            }

                            if (curr_child.Name == "ClientEncoding")
                            {
                                db_conf.encoding_str = curr_child_val;
                            }

                            if (curr_child.Name == "SslMode")
                            {
                                db_conf.ssl_str = curr_child_val;
                            }
                        }
                    }
                }

                db_conf.set_canonical();
            }
            catch (System.Exception e)
            {
                err_msg = "Ошибка загрузки конфиг-файла:" + e.Message;
            }


        }

        /// <summary>
        /// Builds its own RPsDbConfig through the copy constructor, and keeps null as null.
        /// </summary>
        public RCLocalServConfig(RCLocalServConfig _other)
        {
            if (_other.db_conf != null)
                db_conf = new RPsDbConfig(_other.db_conf);
            else
                db_conf = null;
        }

        public RPsDbConfig get_db_config()
        {
            return db_conf;
        }

        public string get_arj_app_path()
        {
            // A fixed path under the executable directory; unlike RCLocalConfig, no configuration
            // value changes it.
            return TrGlobal.StrExeDir + "\\ARJ\\arj.exe";
        }
    }

    class RCLocalConfig
    {
        protected string full_f_cfg_path;
        /// <summary>
        /// Each section string holds a whole element's OuterXml, or "" when the section is absent.
        /// save_config writes these strings back verbatim.
        /// </summary>
        protected string log_xml_config;
        protected string db_xml_config_string;
        protected string tree_filters_xml_str; // фильтры загруженные в дерево в формате xml
        protected string printer_xml_config;
        protected string smptnoter_xml_config;
        protected string auth_xml_config;
        protected string arj_app_path = "";
        protected string f_recoverer_xml_config = "";
        public bool InRulesActive; // флаг активности глобал рулесов на входящие
        public bool OutRulesActive; // флаг активности глобал рулесов на исходящие

        /// <summary>
        /// Zero means unset: save_config then writes no GUIConfig section.
        /// </summary>
        public int panel_split_width;

        /// <summary>
        /// Copies every field of other, the same set that copy_from copies.
        /// </summary>
        public RCLocalConfig(RCLocalConfig other)
        {
            full_f_cfg_path = other.full_f_cfg_path;
            db_xml_config_string = other.db_xml_config_string;
            tree_filters_xml_str = other.tree_filters_xml_str;
            log_xml_config = other.log_xml_config;
            smptnoter_xml_config = other.smptnoter_xml_config;
            f_recoverer_xml_config = other.f_recoverer_xml_config;
            arj_app_path = other.arj_app_path;
            InRulesActive = other.InRulesActive;
            OutRulesActive = other.OutRulesActive;
            printer_xml_config = other.printer_xml_config;
            auth_xml_config = other.auth_xml_config;
            panel_split_width = other.panel_split_width;
        }

        /// <summary>
        /// An emptied section is left out of the next save_config, and the matching
        /// get_..._for_db_opt_update call then reports was_new as true.
        /// </summary>
        public void clear_auth_and_note_conf(bool clear_auth, bool clear_noter)
        {
            if (clear_auth)
                auth_xml_config = "";
            if (clear_noter)
                smptnoter_xml_config = "";
        }

        public void copy_from(RCLocalConfig other)
        {
            full_f_cfg_path = other.full_f_cfg_path;
            db_xml_config_string = other.db_xml_config_string;
            tree_filters_xml_str = other.tree_filters_xml_str;

            log_xml_config = other.log_xml_config;
            smptnoter_xml_config = other.smptnoter_xml_config;
            f_recoverer_xml_config = other.f_recoverer_xml_config;
            InRulesActive = other.InRulesActive;
            OutRulesActive = other.OutRulesActive;
            arj_app_path = other.arj_app_path;
            printer_xml_config = other.printer_xml_config;
            auth_xml_config = other.auth_xml_config;
            panel_split_width = other.panel_split_width;
        }

        /// <summary>
        /// dir_path must not be empty, since its last character is read. A trailing backslash is
        /// added when missing. If the directory does not exist, the path stays null and
        /// load_from_config throws its file-not-found RexBaseException.
        /// </summary>
        public RCLocalConfig(string short_name, string dir_path)
        {
            string dir_path_forced = dir_path;
            if (dir_path_forced[dir_path_forced.Length - 1] != '\\')
                dir_path_forced += "\\";
            if (Directory.Exists(dir_path_forced))
            {
                full_f_cfg_path = dir_path_forced + short_name;
            }

            load_from_config();
        }

        public void load_from_config()
        {
            // A missing file raises RexBaseException before the try block, so that case skips the
            // logging and message box below.
            if (!File.Exists(full_f_cfg_path))
                throw new RexBaseException("Файл '" + full_f_cfg_path + "' не найден!", true, false);

            try
            {
                XmlDocument xDoc = new XmlDocument();
                FileStream m_fs = new FileStream(full_f_cfg_path, FileMode.Open);
                xDoc.Load(m_fs);
                m_fs.Close();

                // Each section takes only the first element with its tag anywhere in the document.
                // An absent tag sets that string to "" rather than keeping the value from a
                // previous load.
                XmlNode dbXml_nodes = xDoc.GetElementsByTagName("IxvoBexDbProperties")[0];
                if (dbXml_nodes != null)
                {
                    db_xml_config_string = dbXml_nodes.OuterXml;
                }
                else
                {
                    db_xml_config_string = "";
                }

                XmlNodeList tree_filter_nodes = xDoc.GetElementsByTagName("TreeFilters");
                tree_filters_xml_str = "";
                if (tree_filter_nodes != null && tree_filter_nodes.Count > 0)
                {
                    XmlNode p_flt_nodes = tree_filter_nodes[0];
                    tree_filters_xml_str = p_flt_nodes.OuterXml;
                }

                tree_filter_nodes = xDoc.GetElementsByTagName("IxvoBexLogProperties");
                log_xml_config = "";
                if (tree_filter_nodes != null && tree_filter_nodes.Count > 0)
                {
                    XmlNode log_conf_nodes = tree_filter_nodes[0];
                    log_xml_config = log_conf_nodes.OuterXml;
                }

                tree_filter_nodes = xDoc.GetElementsByTagName("RCSmtpNoterConfig");
                smptnoter_xml_config = "";
                if (tree_filter_nodes != null && tree_filter_nodes.Count > 0)
                {
                    XmlNode smtp_conf_nodes = tree_filter_nodes[0];
                    smptnoter_xml_config = smtp_conf_nodes.OuterXml;
                }

                f_recoverer_xml_config = "";
                tree_filter_nodes = xDoc.GetElementsByTagName("RCFileRecovererConfig");
                if (tree_filter_nodes != null && tree_filter_nodes.Count > 0)
                {
                    XmlNode f_recoverer_conf = tree_filter_nodes[0];
                    f_recoverer_xml_config = f_recoverer_conf.OuterXml;
                }

                printer_xml_config = "";
                tree_filter_nodes = xDoc.GetElementsByTagName("RCPrinterConfig");
                if (tree_filter_nodes != null && tree_filter_nodes.Count > 0)
                {
                    XmlNode prt_conf_nodes = tree_filter_nodes[0];
                    printer_xml_config = prt_conf_nodes.OuterXml;
                }

                auth_xml_config = "";
                tree_filter_nodes = xDoc.GetElementsByTagName("RCAuthConfig");
                if (tree_filter_nodes != null && tree_filter_nodes.Count > 0)
                {
                    XmlNode auth_conf_nodes = tree_filter_nodes[0];
                    auth_xml_config = auth_conf_nodes.OuterXml;
                }

                arj_app_path = "";
                tree_filter_nodes = xDoc.GetElementsByTagName("ARJConfig");
                if (tree_filter_nodes != null && tree_filter_nodes.Count > 0)
                {
                    XmlNode auth_conf_nodes = tree_filter_nodes[0];

                    for (int k = 0; k < auth_conf_nodes.ChildNodes.Count; ++k)
                    {
                        XmlElement curr_child = (XmlElement)auth_conf_nodes.ChildNodes[k];
                        string curr_child_val = "";
                        if (curr_child.HasChildNodes && curr_child.ChildNodes[0].NodeType == XmlNodeType.Text)
                            curr_child_val = curr_child.ChildNodes[0].Value.Trim();

                        if (curr_child.Name == "app_path")
                        {
                            arj_app_path = curr_child_val;
                        }
                    }
                }
                // The path falls back to the ARJ folder under the executable directory when it is
                // empty or names a file that does not exist, so after loading it is never empty.
                if (arj_app_path == "")
                {
                    arj_app_path = TrGlobal.StrExeDir + "\\ARJ\\arj.exe";
                }
                else if (!File.Exists(arj_app_path))
                {
                    arj_app_path = TrGlobal.StrExeDir + "\\ARJ\\arj.exe";
                }

                // Both flags are reset first and become true only for a trimmed value of exactly
                // "true"; values such as "True" or "1" leave them false.
                InRulesActive = false;
                OutRulesActive = false;
                tree_filter_nodes = xDoc.GetElementsByTagName("GlobalRulesConfig");
                if (tree_filter_nodes != null && tree_filter_nodes.Count > 0)
                {
                    XmlNode rule_conf_nodes = tree_filter_nodes[0];

                    for (int k = 0; k < rule_conf_nodes.ChildNodes.Count; ++k)
                    {
                        XmlElement curr_child = (XmlElement)rule_conf_nodes.ChildNodes[k];
                        string curr_child_val = "";
                        if (curr_child.HasChildNodes && curr_child.ChildNodes[0].NodeType == XmlNodeType.Text)
                            curr_child_val = curr_child.ChildNodes[0].Value.Trim();

                        if (curr_child.Name == "InRulesActive")
                        {
                            if (curr_child_val == "true")
                                InRulesActive = true;
                        }

                        if (curr_child.Name == "OutRulesActive")
                        {
                            if (curr_child_val == "true")
                                OutRulesActive = true;
                        }
                    }

                }

                tree_filter_nodes = xDoc.GetElementsByTagName("GUIConfig");
                if (tree_filter_nodes != null && tree_filter_nodes.Count > 0)
                {
                    XmlNode rule_conf_nodes = tree_filter_nodes[0];

                    for (int k = 0; k < rule_conf_nodes.ChildNodes.Count; ++k)
                    {
                        XmlElement curr_child = (XmlElement)rule_conf_nodes.ChildNodes[k];
                        string curr_child_val = "";
                        if (curr_child.HasChildNodes && curr_child.ChildNodes[0].NodeType == XmlNodeType.Text)
                            curr_child_val = curr_child.ChildNodes[0].Value.Trim();

                        if (curr_child.Name == "LeftPanelSplitWidth")
                        {
                            // Unlike the other settings, panel_split_width is not reset when the
                            // section is absent or its value is not a valid integer, so a reload
                            // keeps the earlier value.
                            int out_ps_width = 0;
                            if (int.TryParse(curr_child_val.Trim(), out out_ps_width))
                                panel_split_width = out_ps_width;
                        }
                    }
                }
            }
            catch (SystemException e)
            {
                // записывает ошибку в лог сообщений
                REvent cEv = new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, e.Message, e.Message);
                // Only SystemException-derived failures, such as XmlException or IOException,
                // reach this handler. They are logged, shown to the user, and rethrown wrapped in
                // RexBaseException.
                cEv.log();

                base_utils.ShowErrorMessage("Возникла ошибка при загрузки конфигурационного файла.\r\n" +
                                            "Если в вашей системе включен UAC, пожалуйста поставте в свойствах запуска программы - режим запуска от администратора!", "");
                throw new RexBaseException(e);
            }
        }

        /// <summary>
        /// Copies the current file to a backup, then rewrites the file from the in-memory strings.
        /// The file at full_f_cfg_path must exist, or File.Copy throws before anything is written.
        /// </summary>
        public void save_config(string post_fix = "")
        {
            string backup_f_name = "";
            if (post_fix == "")
            {
                backup_f_name = full_f_cfg_path + ".bak";
            }
            else
            {
                // With a postfix, the first free name from .1.bak to .9.bak is used, and if all
                // nine exist the loop ends on .9.bak, which is then overwritten. Example: for
                // cfg.xml with postfix _old and cfg.xml_old.1.bak present, the backup is
                // cfg.xml_old.2.bak.
                for (int k = 1; k < 10; ++k)
                {
                    backup_f_name = full_f_cfg_path + post_fix + "." + k.ToString() + ".bak";
                    if (!File.Exists(backup_f_name))
                        break;
                }
            }

            File.Copy(full_f_cfg_path, backup_f_name, true);
            // FileMode.Create truncates the file, so until Write and Close finish the previous
            // content exists only in the backup.
            StreamWriter sw = new StreamWriter(new FileStream(full_f_cfg_path, FileMode.Create));
            // Sections are written under a new IxvoBexMainConfig root in a fixed order, each one
            // only when its string is non-empty.
            string to_save_str = "<IxvoBexMainConfig>\r\n";
            if (log_xml_config != "")
            {
                to_save_str += log_xml_config + "\r\n";
            }

            if (db_xml_config_string != "")
            {
                to_save_str += db_xml_config_string + "\r\n";
            }

            if (tree_filters_xml_str != "")
            {
                to_save_str += tree_filters_xml_str + "\r\n";
            }
            if (smptnoter_xml_config != "")
            {
                to_save_str += smptnoter_xml_config + "\r\n";
            }

            if (arj_app_path != "")
            {
                // The ARJ path is rebuilt as an element, with the stored path escaped through
                // xml_utils.str_to_xml.
                to_save_str += "<ARJConfig>\r\n";
                to_save_str += "<app_path>";
                to_save_str += xml_utils.str_to_xml(arj_app_path);
                to_save_str += "</app_path>\r\n";
                to_save_str += "</ARJConfig>\r\n";
            }

            if (f_recoverer_xml_config != "")
            {
                to_save_str += f_recoverer_xml_config + "\r\n";
            }

            if (printer_xml_config != "")
            {
                to_save_str += printer_xml_config + "\r\n";
            }

            if (auth_xml_config != "")
            {
                to_save_str += auth_xml_config + "\r\n";
            }
            // GlobalRulesConfig is always written, so after any save both flags appear explicitly
            // in the file.
            to_save_str += "<GlobalRulesConfig>\r\n";
            to_save_str += "<InRulesActive>";
            if (InRulesActive)
                to_save_str += "true";
            else
                to_save_str += "false";
            to_save_str += "</InRulesActive>\r\n";
            to_save_str += "<OutRulesActive>";
            if (OutRulesActive)
                to_save_str += "true";
            else
                to_save_str += "false";
            to_save_str += "</OutRulesActive>\r\n";
            to_save_str += "</GlobalRulesConfig>\r\n";

            if (panel_split_width != 0)
            {
                to_save_str += "<GUIConfig>\r\n";
                to_save_str += "<LeftPanelSplitWidth>";
                to_save_str += panel_split_width.ToString();
                to_save_str += "</LeftPanelSplitWidth>\r\n";
                to_save_str += "</GUIConfig>\r\n";
            }

            to_save_str += "</IxvoBexMainConfig>";
            sw.Write(to_save_str);
            sw.Close();
        }

        public string get_tree_filter_xml()
        {
            return tree_filters_xml_str;
        }

        public string get_arj_app_path()
        {
            return arj_app_path;
        }

        /// <summary>
        /// Each call returns a new RPsDbConfig, parsed from the stored string or left at defaults
        /// when the section was absent.
        /// </summary>
        public RPsDbConfig get_db_xml_config()
        {
            if (db_xml_config_string != "")
                return new RPsDbConfig(db_xml_config_string);
            return new RPsDbConfig();
        }

        /// <summary>
        /// was_new tells the caller that the section was absent and a default RCSmtpNoterConfig was
        /// created instead.
        /// </summary>
        public RCSmtpNoterConfig get_smtpnoter_config_for_db_opt_update(out bool was_new)
        {
            was_new = false;
            if (smptnoter_xml_config != "")
                return new RCSmtpNoterConfig(smptnoter_xml_config);
            was_new = true;
            return new RCSmtpNoterConfig();
        }

        /// <summary>
        /// Same as the SMTP getter: was_new is true when no RCAuthConfig section was loaded or it
        /// was cleared.
        /// </summary>
        public RCAuthConfig get_auth_config_for_db_opt_update(out bool was_new)
        {
            was_new = false;
            if (auth_xml_config != "")
                return new RCAuthConfig(auth_xml_config);
            was_new = true;
            return new RCAuthConfig();
        }

        public RCPrinterConfig get_printer_config()
        {
            if (printer_xml_config != "")
                return new RCPrinterConfig(printer_xml_config);
            return new RCPrinterConfig();
        }

        /// <summary>
        /// The setters store the string without checking it. Because save_config concatenates it
        /// into the file, it needs to be one complete XML element, or "" to leave the section out.
        /// </summary>
        public void set_printer_xml_config(string _xml)
        {
            printer_xml_config = _xml;
        }

        public void set_log_xml_str(string _xml)
        {
            log_xml_config = _xml;
        }

        public void set_db_xml_config(string _xml)
        {
            db_xml_config_string = _xml;
        }

        public void set_tree_filters_xml(string _xml)
        {
            tree_filters_xml_str = _xml;
        }
    }
}
