/*
 * Scans the outgoing-message fault folder set for FNS or SFR mode and parses each fault XML file
 * into a request id and an archive name. It then matches these against recent rows of s_fns_files,
 * sets smev_send_fault on matched rows, and reports each match to the event log and the error
 * notifiers. The constructor reads the folder settings once and chooses the warning-event keys.
 * The notifier list starts empty, so set_notify_list must run before scan_out_msg_dir for any
 * notice to go out. Warnings about an unreadable folder are throttled through static timestamps
 * shared by all instances.
 */
using System;
using System.Collections.Generic;

using System.Windows.Forms;

namespace cb_workflow
{
    /// <summary>
    /// Nothing from a scan is kept in the instance, so repeated scans rely on the smev_send_fault
    /// flag in the database to avoid reporting the same archive twice.
    /// </summary>
    class Cb311OutSmevFaultContext
    {

        protected ixvobex.PsDb db_conn;
        protected ixvobex.RCFnsConfig fns_config;
        protected ixvobex.RCSmev311Config smev_311_config;
        /// <summary>
        /// Holds only entries of the 311 out-error sub type, as filled by set_notify_list; while it
        /// is empty, send_error_in_notifyes neither logs nor sends anything.
        /// </summary>
        protected List<ixvobex.RCNotifyFns311> notifyes_on_error = new List<ixvobex.RCNotifyFns311>();

        /// <summary>
        /// Warning-event keys for the folder-overflow check. The constructor may switch them to the
        /// shared SMEV key or to the FNS key, so that modes scanning the same folder share one key
        /// and therefore one 24-hour suppression window.
        /// </summary>
        private EnWeElType we_scan_dir_type_fns = EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV311FNS_SMEV_INT_MSG_DIR_SIZE;
        private EnWeElType we_scan_dir_type_sfr = EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV311SFR_SMEV_INT_MSG_DIR_SIZE;
       



        public Cb311OutSmevFaultContext( ixvobex.PsDb _db)
        {
            db_conn = _db;

            // Both config objects are fetched once here and reused by every later scan of this
            // instance.
            fns_config = (new ixvobex.RCLocalDbConfig(db_conn)).get_current_fns311440_config();

            smev_311_config = (new ixvobex.RCLocalDbConfig(db_conn)).get_current_smev_311_config(false);

            string fns_rep_dir = "";
            string exs311f_rep_dir = "";
            string sfr_rep_dir = "";

            fns_rep_dir = fns_config.smev_cba_out_msg_dir;

            exs311f_rep_dir = smev_311_config.get_fns_cba_out_msg_dir;
                sfr_rep_dir = smev_311_config.get_sfr_cba_out_msg_dir;
            

            // fns_rep_dir comes from the FNS config and exs311f_rep_dir from the SMEV config;
            // whether they are equal decides whether the FNS key becomes the shared SMEV key.
            if (fns_rep_dir != "")
            {
                // Same folder in both configs: the FNS scan reports under the shared SMEV key, and
                // SFR uses it too when its folder is that same folder. Example: all three dirs set
                // to one path give both keys the shared value; an empty SFR dir leaves SFR at its
                // default key.
                if (exs311f_rep_dir == fns_rep_dir)
                {
                    we_scan_dir_type_fns = EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV_SMEV_INT_MSG_DIR_SIZE;

                    if (sfr_rep_dir != "")
                    {
                        if (sfr_rep_dir != exs311f_rep_dir)
                        {
                            we_scan_dir_type_sfr = EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV311SFR_SMEV_INT_MSG_DIR_SIZE;
                        }
                        else
                        {
                            we_scan_dir_type_sfr = EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV_SMEV_INT_MSG_DIR_SIZE;
                        }
                    }
                }
                else
                {
                    // Different folders: FNS keeps its own key, and an SFR folder equal to the
                    // SMEV FNS folder borrows the FNS key so both scans of that folder share one
                    // event.
                    we_scan_dir_type_fns = EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV311FNS_SMEV_INT_MSG_DIR_SIZE;

                    if (sfr_rep_dir != "")
                    {

                        if (sfr_rep_dir == exs311f_rep_dir)
                            {
                                we_scan_dir_type_sfr = EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV311FNS_SMEV_INT_MSG_DIR_SIZE;
                            }
                        else
                            {
                                we_scan_dir_type_sfr = EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV311SFR_SMEV_INT_MSG_DIR_SIZE;
                            }
                    }
                }             
           
            }
            else
            {
                // No folder in the FNS config: the FNS key keeps its default, and SFR borrows it
                // only when the SFR folder equals the SMEV FNS folder.
                if (exs311f_rep_dir != "")
                {
                    if (sfr_rep_dir == exs311f_rep_dir)
                    {
                        we_scan_dir_type_sfr = EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV311FNS_SMEV_INT_MSG_DIR_SIZE;
                    }
                    else
                    {
                        we_scan_dir_type_sfr = EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV311SFR_SMEV_INT_MSG_DIR_SIZE;
                    }
                }
            }

        }


        //++++++++++++++++++++++++++++++++++++++++++++

        private Cb311OutMsgFaultFile compose_out_file_item(string source_xml_path, bool fns_mode, bool sfr_mode)
        {


            // Returns one fault record, or null when the file fails to load, has no single request
            // element carrying an id, has no attachment element, or is rejected by is_complete.
            // With both flags set, the SFR tag name wins because its assignment comes second.
            string xml_tag_search_name = "";

            if (fns_mode)
                xml_tag_search_name = "nst:SVSCH86Request";

            if (sfr_mode)
                xml_tag_search_name = "nst:Request";


            string id_zapr = "";

            Cb311OutMsgFaultFile file_item = null;

            try
            {
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.Load(source_xml_path);

                //Собственно был запрос или нет ?
                System.Xml.XmlNodeList nl = doc.GetElementsByTagName(xml_tag_search_name);
                // Exactly one request element is required; zero or several elements mean the file
                // is not taken as the fault of a single request.
                if (nl.Count == 1)
                {
                                   
                    System.Xml.XmlNode node_zapros = nl[0];

                    // The id comes from whichever of the two attribute spellings is present,
                    // checked in this order, and is trimmed; it later pairs the file with
                    // smev_zapros_id in the database.
                    if (node_zapros.Attributes["ИдЗапрос"] != null)
                    {

                        id_zapr = node_zapros.Attributes["ИдЗапрос"].Value.Trim();
                    }
                    else if (node_zapros.Attributes["ИдЗапроса"] != null)
                    {
                        id_zapr = node_zapros.Attributes["ИдЗапроса"].Value.Trim();
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }


                //++++++++++++++++++++++++

                if (sfr_mode)
                {
                    // Only the first attachment element is read. Its child elements supply the
                    // file kind and the archive name, and scan_out_msg_dir later compares that
                    // name with tr_short_name. Without an attachment, file_item stays null and
                    // null is returned.
                    nl = doc.GetElementsByTagName("iis:Вложение");
                    if (nl.Count > 0)
                    {
                        System.Xml.XmlNode vl_node = nl[0];
                        file_item = new Cb311OutMsgFaultFile();
                        file_item.id_zapr = id_zapr;
                        file_item.error_kvit_file_path = source_xml_path;


                        for (int i = 0; i < vl_node.ChildNodes.Count; i++)
                        {
                            System.Xml.XmlElement el_loc = (System.Xml.XmlElement)(vl_node.ChildNodes[i]);
                            if (el_loc.NodeType == System.Xml.XmlNodeType.Element)
                            {

                                string el_value = el_loc.InnerText.Trim();
                                if (el_loc.Name == "iis:ВидФайла")
                                {

                                    file_item.file_vid = el_value;
                                }
                                if (el_loc.Name == "iis:ИмяАрхива")
                                {

                                    file_item.file_arch_name = el_value;
                                }

                            }

                        } //for
                    }
                    
                }

                //++++++++++++++++++++++++
                if (fns_mode)
                {
                    // Same extraction as the SFR branch, using the fns prefix on the element
                    // names.
                    nl = doc.GetElementsByTagName("fns:Вложение");
                    if (nl.Count > 0)
                    {
                        System.Xml.XmlNode vl_node = nl[0];
                        file_item = new Cb311OutMsgFaultFile();
                        file_item.id_zapr = id_zapr;
                        file_item.error_kvit_file_path = source_xml_path;


                        for (int i = 0; i < vl_node.ChildNodes.Count; i++)
                        {
                            System.Xml.XmlElement el_loc = (System.Xml.XmlElement)(vl_node.ChildNodes[i]);
                            if (el_loc.NodeType == System.Xml.XmlNodeType.Element)
                            {

                                string el_value = el_loc.InnerText.Trim();
                                if (el_loc.Name == "fns:ВидФайла")
                                {

                                    file_item.file_vid = el_value;
                                }
                                if (el_loc.Name == "fns:ИмяАрхива")
                                {

                                    file_item.file_arch_name = el_value;
                                }

                            }



                        } //for
                    }
                    
                }

                //++++++++++++++++++++++++


            }
            catch (Exception e_loc)
            {
                // Any load, parse or cast failure is treated as "not a fault record", so one bad
                // file does not stop the scan of the others.
                return null;
            }

            if ((file_item != null) && (file_item.is_complete()))
            {
                return file_item;
            }

            return null;
        }


        //++++++++++++++++++++++++++++++++++++++++

        public void set_notify_list(List<ixvobex.RCNotify> not_list)
        {
            // Each call replaces the previous list. Only entries whose sub type is the 311
            // out-error type are kept; the other notifiers are ignored.
            notifyes_on_error = new List<ixvobex.RCNotifyFns311>();

            for (int i = 0; i < not_list.Count; i++)
            {
                ixvobex.RCNotifyFns311 loc_fns_not = not_list[i] as ixvobex.RCNotifyFns311;
                if (loc_fns_not.not_sub_type == ixvobex.RCNotifyFnsType.NOTIFY_FNS_311_OUT_ERR)
                {
                    notifyes_on_error.Add(loc_fns_not);
                }
            }
        }


        /// <summary>
        /// Проверить файлы - note в папке ответов ФНС на предмет файлов, переполняющих папку
        /// </summary>
        public void scan_out_msg_dir(int rule_id, bool is_fns_mode, bool is_sfr_mode)
        {
            // If both flags are set, the SFR folder is used because its assignment comes second.
            // An unset folder ends the call with no work done.
            string files_dir = "";

            if (is_fns_mode)
                files_dir = smev_311_config.get_fns_cba_out_msg_dir;

            if (is_sfr_mode)
                files_dir = smev_311_config.get_sfr_cba_out_msg_dir;

            if (String.IsNullOrEmpty(files_dir))
            {
                return;
            }

            bool MonitoringCheck = ixvobex.RCLocalDbConfig.get_smev_req_disp_evt_monitoring_on(db_conn);
            string CurrentProcess = "";

            if (is_fns_mode)
                CurrentProcess = "311-П ФНС папка /messages*-{SendRequestRequest}-{FAULT}.xml";
            else if (is_sfr_mode)
                CurrentProcess = "311-П СФР папка /messages*-{SendRequestRequest}-{FAULT}.xml";

            // The scan runs only when try_run_smev_by_rule_id returns true for this rule id, scan
            // period and process label; otherwise the call does nothing.
            if (ixvobex.RCSmevInReqDispatcher.try_run_smev_by_rule_id(MonitoringCheck, fns_config.ex_sett_smev_in_scan_period_sec, rule_id, CurrentProcess))
            {
                   
                string file_mask = "*-{SendRequestRequest}-{FAULT}.xml";            

                // Reading the last character depends on the empty check above, which already
                // returned for an empty path.
                if (files_dir[files_dir.Length - 1] != '\\')
                {
                    files_dir += "\\";
                }

                string[] list_of_file = new string[0];

                DateTime scan_start_dt = DateTime.Now;

                try
                {
                    if (System.IO.Directory.Exists(files_dir))
                    {
                        // Asks for top-folder matches of the fault mask, passing 10000 as the
                        // limit argument.
                        list_of_file = ixvobex.file_utils.get_files_in_folder_by_cr_date(files_dir, file_mask, System.IO.SearchOption.TopDirectoryOnly, 10000);
                    }
                    else
                    {
                        // A missing folder is turned into an exception so it takes the same path
                        // as a listing failure. That path gives an empty list plus a warning
                        // through add_warn_exc, and the scan then ends at the empty-result check
                        // below.
                        throw new SystemException("Папка для сканирования ошибок отправки адаптера Минкомсвязи - не доступна для проверки!");
                    }
                }
                catch (Exception ex)
                {
                    list_of_file = new string[0];

                    add_warn_exc(ex, is_fns_mode, is_sfr_mode);
                }

                // Keyed by request id. A later file with the same id overwrites the earlier entry,
                // so each request keeps the last file in listed order.
                SortedList<string, Cb311OutMsgFaultFile> fs_2140_files_list = new SortedList<string, Cb311OutMsgFaultFile>();

                for (int i = 0; i < list_of_file.Length; i++)
                {
                    // Elapsed time is checked at i = 20, 40, 60 and so on, and parsing stops once
                    // more than 15 seconds have passed. Example: if 15.2 s have passed at i = 60,
                    // files 60 onward are not parsed in this call.
                    if (((i % 20) == 0) && (i > 0))
                    {
                        TimeSpan ts_loc = DateTime.Now - scan_start_dt;

                        if (ts_loc.TotalSeconds > 15)
                        {
                            break;
                        }
                    } //if

                    Cb311OutMsgFaultFile file_item = compose_out_file_item(list_of_file[i], is_fns_mode, is_sfr_mode);
                    if (file_item != null)
                    {
                        fs_2140_files_list[file_item.id_zapr] = file_item;
                    }

                }

                // With no fault records the call ends before the folder statistics and the
                // database step, so scan time is recorded only for scans that found faults.
                if (fs_2140_files_list.Count == 0)
                {
                    return;
                }

                //++++++++++++++++++++++++++++
                //контроль переполнения

                TimeSpan ts_1 = DateTime.Now - scan_start_dt;

                bool is_log_event = false;
                
                
                
                if (is_fns_mode)
                {
                    // The elapsed scan time feeds the folder statistics, which report through
                    // is_log_event whether to warn.
                    ixvobex.TrGlobal.dir_check_stat_data.add_fns311_int_msg_dir_statistics(ts_1.TotalSeconds, out is_log_event);
                }

                if (is_sfr_mode)
                {
                    ixvobex.TrGlobal.dir_check_stat_data.add_sfr311_int_msg_dir_statistics(ts_1.TotalSeconds, out is_log_event);
                }

                //+
                if (is_log_event)
                {
                    string warn_text1 = "Папка адаптера СМЭВ Минкомсвязи, расположенная по адресу " +
                        files_dir + " требует очистки.  удалите наиболее старые по дате создания файлы.";

                    bool we_was_exist1 = false;

                    bool need_log_we = true;

                    // The shared key is only a fallback; either mode flag replaces it with the key
                    // the constructor chose for that mode.
                    EnWeElType loc_we_scan_dir_type = EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV_SMEV_INT_MSG_DIR_SIZE;
                    if (is_fns_mode)
                    {
                        loc_we_scan_dir_type = we_scan_dir_type_fns;
                    }
                    if (is_sfr_mode)
                    {
                        loc_we_scan_dir_type = we_scan_dir_type_sfr;
                    }

                    DateTime loc_last_we_dt = RCWeNotify.get_last_event_time_by_int_key(loc_we_scan_dir_type, db_conn, out we_was_exist1);

                    // A warning is stored and logged only when none exists for this key or the
                    // last one is at least 24 hours old. Example: a last event 20 hours ago
                    // suppresses it; at 25 hours both the stored event and the log entry are
                    // written.
                    if (loc_last_we_dt != DateTime.MinValue)
                    {
                        if ((DateTime.Now - loc_last_we_dt).TotalHours < 24)
                        {
                            need_log_we = false;
                        }
                    }
                    
                    if (need_log_we)
                    {
                        RCWeNotify.update_we_event_by_int_key_and_text(loc_we_scan_dir_type, false, warn_text1, db_conn);

                        //++ event log
                        (new ixvobex.REvent(ixvobex.ELogLevel.UA_LOG_WARN, ixvobex.ELogType.UA_LOGT_SYSTEM, "Контроль переполнения папок адаптера", warn_text1)).log();
                    }
                    
                }

                //Выбираем из БД наши файлы
                SortedList<string, Cb311OutMsgFaultFile> our_db_faults = new SortedList<string, Cb311OutMsgFaultFile>();

                Npgsql.NpgsqlDataReader rdr = null;

                // The database match looks back seven days from the current time.
                var dt_from = DateTime.Now - (new TimeSpan(7, 0, 0, 0, 0));

                string and_tag_id_filter = "";

                // In SFR mode rows are also limited to fns_tag_id 3000; FNS mode adds no tag
                // filter.
                if (is_sfr_mode)
                {
                    and_tag_id_filter = " AND fns_tag_id= " + 3000.ToString();
                }
                                
                // Rows need volume_id 2, io_type bit 0, a request id, a file id and a short name,
                // no smev_send_fault flag, and a dt_create date after dt_from's date and up to
                // today. Ordering by _tr_file_id means the lowest id wins when several rows share
                // a request id.
                db_conn.do_exec_query("SELECT dt_create, smev_zapros_id, tr_short_name, _tr_file_id "+
                 " FROM s_fns_files "+
                 " WHERE volume_id = " + 2.ToString() +
                 " AND io_type = B'" + 0.ToString() + "'" +
                 " AND Date(dt_create) > " + ixvobex.sql_utils.DateTime_ToSqlDateStr(dt_from, true) +
                 " AND Date(dt_create) <= " + ixvobex.sql_utils.DateTime_ToSqlDateStr(DateTime.Now, true) +
                 and_tag_id_filter +
                 " AND smev_zapros_id IS NOT NULL" + 
                 " AND NOT smev_send_fault " +

                " AND _tr_file_id IS NOT NULL " +
                                  
                 " AND tr_short_name IS NOT NULL "+
                 " ORDER BY _tr_file_id"
                 , out rdr, true, true);
                
                while (rdr.Read())
                {
                    int _tr_file_id = (int)rdr["_tr_file_id"];
                    string smev_zapros_id = (rdr["smev_zapros_id"]) as string;
                    string tr_short_name = (rdr["tr_short_name"]) as string;

                    // A row is taken only when the folder holds a fault for its request id, no
                    // earlier row has matched that id, and the archive names are equal ignoring
                    // case. Its file id and creation time are then written into the same fault
                    // record.
                    if (fs_2140_files_list.ContainsKey(smev_zapros_id))
                    {
                        if (!our_db_faults.ContainsKey(smev_zapros_id))
                        {
                            Cb311OutMsgFaultFile file_item = fs_2140_files_list[smev_zapros_id];
                            if (file_item.file_arch_name.ToLower() == tr_short_name.ToLower())
                            {
                                file_item.tr_file_id = _tr_file_id;
                                file_item.arch_cr_dt = (DateTime)rdr["dt_create"];
                                our_db_faults[smev_zapros_id] = file_item;
                            }
                        }
                    }
                }
                rdr.Close();

                // Nothing matched: no update, no sequence change and no notification.
                if (our_db_faults.Count == 0)
                {
                    return;
                }

                //++++++++++++++++
                //Обновляем данные в БД
                IList<string> idz_list = our_db_faults.Keys;

                // Each matched archive is flagged by file id; the NOT smev_send_fault condition
                // then keeps it out of later scans.
                for (int i = 0; i < idz_list.Count; i++)
                {
                    Cb311OutMsgFaultFile del_item = our_db_faults[idz_list[i]];

                        db_conn.do_command_query("UPDATE s_fns_files SET smev_send_fault=true" +
                        " WHERE _tr_file_id = " + del_item.tr_file_id.ToString(), true, true);

                     }

                // Called once after all updates, whatever their count.
                db_conn.get_seq_and_incr("fns311_state_seq", false);


                // The aggregator is optional; when it is unset, only the notifications follow.
                if (ixvobex.TrGlobal.Fns311440StatNotesAgregator != null)
                {
                    ixvobex.TrGlobal.Fns311440StatNotesAgregator.check_smev_faults311_data(our_db_faults);
                }

                //Узнаем плохие пакеты - сообщим их по ящикам
                send_error_in_notifyes(our_db_faults);

            } //if     smev_in_dir_check_period_expared
            
        }



        //++++++++++++++++++++++++++++++++++++++++++++

        protected void send_error_in_notifyes(SortedList<string, Cb311OutMsgFaultFile> db_faults)
        {
            
            // The SMTP settings are read once and shared by every notification of this call.
            ixvobex.RCSmtpNoterConfig cur_smtp_noter_cfg = (new ixvobex.RCLocalDbConfig(db_conn)).get_current_smtp_noter_config();
           
                        
            IList<string> keys = db_faults.Keys;
            for (int i = 0; i < keys.Count; i++)
            {

                Cb311OutMsgFaultFile fault_info = db_faults[keys[i]];
                
                // Each fault is logged and sent once per error notifier. With no notifiers nothing
                // is logged; with three, the same warning is logged three times.
                for (int k = 0; k < notifyes_on_error.Count; k++)
                {
                    string info_notify_body = "Транспортный архив " + fault_info.file_arch_name +
                        " (311-П) выложенный к отравке ранее " + fault_info.arch_cr_dt.ToString() +
                        " - вызвал ошибку отправки адаптера Минкомсвязи и был помечен как ошибочный." +
                        "\r\nПуть к файлу, содержащему сведения об ошибке: " + fault_info.error_kvit_file_path;

                    string info_notify_title = "Архив " + fault_info.file_arch_name + " - вызвал ошибку отправки";

                    (new ixvobex.REvent(ixvobex.ELogLevel.UA_LOG_WARN, ixvobex.ELogType.UA_LOGT_SYSTEM,
                            info_notify_title, info_notify_body)).log();
                    
                    notifyes_on_error[k].try_send_notify_on_error_smev_adapter_resp(
                        info_notify_body, info_notify_title, cur_smtp_noter_cfg);
                }
            }

        }


        //+++++++++++++++++++++++++++++++++++++++++++

        protected static DateTime last_warn_msg_time_fns = DateTime.MinValue;
        /// <summary>
        /// Time of the last logged folder warning per mode. These fields are static, so all
        /// instances share them; MinValue means no warning has been logged yet.
        /// </summary>
        protected static DateTime last_warn_msg_time_sfr = DateTime.MinValue;

        /// <summary>
        /// Logs e1 unless a warning for the same mode was logged in the last 30 minutes. Example:
        /// with the last FNS warning at 10:00, a call at 10:20 has a limit of 09:50, so it returns;
        /// at 10:31 the limit is 10:01 and the warning is logged. With neither flag set, every call
        /// logs. With both flags set, a recent FNS warning returns before the SFR time is checked.
        /// </summary>
        protected static void add_warn_exc(Exception e1, bool is_fns, bool is_sfr)
        {
            double save_period_min = -30;
            if (is_fns)
            {
                if (last_warn_msg_time_fns != DateTime.MinValue)
                {
                    if (last_warn_msg_time_fns > DateTime.Now.AddMinutes(save_period_min))
                        return;
                }
                last_warn_msg_time_fns = DateTime.Now;
            }


            if (is_sfr)
            {
                if (last_warn_msg_time_sfr != DateTime.MinValue)
                {
                    if (last_warn_msg_time_sfr > DateTime.Now.AddMinutes(save_period_min))
                        return;
                }
                last_warn_msg_time_sfr = DateTime.Now;
            }


            (new ixvobex.REvent(e1)).log();
        }


    }


}
