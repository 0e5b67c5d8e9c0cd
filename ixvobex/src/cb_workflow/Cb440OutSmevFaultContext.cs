/*
 * Finds SMEV adapter fault files for outgoing 440 archives, marks the matching database rows as
 * failed and reports them. The constructor picks one message directory and an alarm key from the
 * current config and the 403/6952 mode flags. scan_out_msg_dir reads the fault files, parses each
 * with the parser for the mode, and matches them by request id and archive name against recent
 * outgoing rows. It then sets smev_send_fault on the matches and passes them to the stats
 * aggregator and to the notifiers. Notifiers come only from set_notify_list; without that call
 * none are sent.
 */
using System;
using System.Collections;
using System.IO;
using System.ServiceProcess;
using System.Xml;
using System.Collections.Generic;
using System.Xml.Schema;
using System.Security.Cryptography.Xml;
using System.Timers;
using System.Security.Cryptography.X509Certificates;
using ixvobex;

using Npgsql;

namespace cb_workflow
{
	// факт наличия ФНС ошибки по выложенному файлу
	public class Cb440OutMsgFaultFile
	{
		/// <summary>
		/// Stays 0 until a database row matches; the row's _tr_file_id is then used for the update.
		/// </summary>
		public int tr_file_id      = 0;

		public string id_zapr      = "";
		public string file_name    = "";
        public string file_vid     = "";
		public string file_type    = "";
		public string file_format  = "";
		public string file_arch_name  = "";

		/// <summary>
		/// Creation time of the matched database row, shown in the notification text.
		/// </summary>
		public DateTime arch_cr_dt = DateTime.MinValue;

		/// <summary>
		/// Path of the fault file this record was parsed from, quoted in notifications.
		/// </summary>
		public string error_kvit_file_path = "";

		/// <summary>
		/// True only when all six text fields are non-empty. compose_out_file_item relies on it,
		/// while the 403 and 6952 parsers return records without this check.
		/// </summary>
		public bool is_complete()
		{
			if (id_zapr != "" && file_name != "" && file_vid != "" && file_type != "" && file_format != "" && file_arch_name != "")
			{
				return true;
			}

			return false;
		}
	}

	// факт наличия ФНС ошибки по выложенному файлу
	public class Cb311OutMsgFaultFile
	{
		public int tr_file_id = 0;

		public string id_zapr = "";
		public string file_vid = "";
		public string file_arch_name = "";

		public DateTime arch_cr_dt = DateTime.MinValue;

		public string error_kvit_file_path = "";

		/// <summary>
		/// Same completeness rule, reduced to this record's three text fields.
		/// </summary>
		public bool is_complete()
		{
			if (id_zapr != "" && file_vid != "" && file_arch_name != "")
			{
				return true;
			}

			return false;
		}
	}

	// 440-П (2.x.x)
	internal class Cb440OutSmevFaultContext
	{
		protected PsDb db_conn;
        /// <summary>
        /// Read from config in the constructor and passed, with the rule id, to
        /// try_run_smev_by_rule_id, which decides whether a scan runs.
        /// </summary>
        protected Int32 smev_in_scan_period_sec;

        protected bool is_ens_403_mode = false;
        protected bool is_6952_mode    = false;

		/// <summary>
		/// Holds only NOTIFY_FNS_440_OUT_ERR notifiers set by set_notify_list; it is empty until
		/// then.
		/// </summary>
		protected List<RCNotifyFns440> notifyes_on_error = new List<RCNotifyFns440>();

		/// <summary>
		/// Static, so the 30-minute throttle in add_warn_exc is shared by every instance.
		/// </summary>
		protected static DateTime last_warn_msg_time = DateTime.MinValue;

		protected string msg_dir_to_check = "";

		/// <summary>
		/// Key of the alarm event raised when the folder statistics flag the directory. It defaults
		/// to the general SMEV key and the constructor changes it per mode.
		/// </summary>
		protected EnWeElType  we_el_type = EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV_SMEV_INT_MSG_DIR_SIZE;

        public Cb440OutSmevFaultContext(PsDb _db, bool ens_403_mode, bool mode_6952)
        {
            db_conn = _db;
            is_ens_403_mode = ens_403_mode;
			is_6952_mode    = mode_6952;
			
			RCFnsConfig curr_vol_keys = new RCLocalDbConfig(db_conn).get_current_fns311440_config();
            smev_in_scan_period_sec =  curr_vol_keys.ex_sett_smev_in_scan_period_sec;

			string smev_cba_out_msg_dir = curr_vol_keys.smev_cba_out_msg_dir;
			string smev_ens403_cba_out_msg_dir = curr_vol_keys.smev_ens403_cba_out_msg_dir;
			string smev_sov6952_cba_out_msg_dir = curr_vol_keys.get_smev_6952_cba_out_msg_dir;

			// Directory and key selection. In 6952 mode the 6952 directory is scanned, normally
			// under the 6952 key. If the 403 directory equals it and is non-empty, the key becomes
			// the general one when the 403 directory also equals the general directory, and the
			// 403 key otherwise. In 403 mode the 403 directory and key are used only when that
			// directory is set and differs from the general one. If both flags are set, the 403
			// step runs last and overrides when its condition holds.
			msg_dir_to_check = smev_cba_out_msg_dir;

			
			if (is_6952_mode)
			{
				msg_dir_to_check = smev_sov6952_cba_out_msg_dir;
				we_el_type = EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV6952_SMEV_INT_MSG_DIR_SIZE;

				if (smev_ens403_cba_out_msg_dir == msg_dir_to_check && msg_dir_to_check != "")
				{
					if (smev_ens403_cba_out_msg_dir == smev_cba_out_msg_dir)
					{
						we_el_type = EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV_SMEV_INT_MSG_DIR_SIZE;
                    }
                    else
					{
                        we_el_type = EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV403_SMEV_INT_MSG_DIR_SIZE;
					}
                }
			}
			
			if (is_ens_403_mode)
			{
				if (smev_ens403_cba_out_msg_dir != smev_cba_out_msg_dir && smev_ens403_cba_out_msg_dir != "")
				{
					msg_dir_to_check = smev_ens403_cba_out_msg_dir;
					we_el_type = EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV403_SMEV_INT_MSG_DIR_SIZE;   
				}
			}

        }

        /// <summary>
        /// Parses a general-mode fault file. Exactly one DOCVZBANKRequest element in any namespace,
        /// with an ИдЗапрос attribute, is required. Child elements of the first element whose
        /// qualified name is fnst:Вложение then fill the record, so the prefix must be exactly
        /// fnst. Any exception while loading or walking the document, a missing element, or an
        /// incomplete record yields null.
        /// </summary>
        private Cb440OutMsgFaultFile compose_out_file_item(string source_xml_path)
        {
            
            // 440-П (2.x.x)
            Cb440OutMsgFaultFile ret_val = null;
            String id_zapr = "";

            try
            {
                XmlDocument c_doc = new XmlDocument();
                c_doc.Load(source_xml_path);

                XmlNodeList c_n_list;

                c_n_list = c_doc.GetElementsByTagName("DOCVZBANKRequest", "*");
                if (c_n_list.Count == 1)
                {
                    XmlNode c_node = c_n_list[0];
                    if (c_node.Attributes["ИдЗапрос"] != null)
                    {
                        id_zapr = c_node.Attributes["ИдЗапрос"].Value.Trim();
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
                c_n_list = c_doc.GetElementsByTagName("fnst:Вложение");

                if (c_n_list.Count > 0)
                {
                    XmlNode c_node = c_n_list[0];

                    ret_val = new Cb440OutMsgFaultFile();
                    ret_val.id_zapr = id_zapr;
                    ret_val.error_kvit_file_path = source_xml_path;

                    for (int c_idx = 0; c_idx < c_node.ChildNodes.Count; c_idx++)
                    {
                        XmlElement c_child_node = (XmlElement)c_node.ChildNodes[c_idx];

                        if (c_child_node.NodeType == XmlNodeType.Element)
                        {
                            string cb_packet_node_value = c_child_node.InnerText.Trim();

                            if (c_child_node.Name == "fnst:ИмяФайла")
                            {
                                ret_val.file_name = cb_packet_node_value;
                            }

                            if (c_child_node.Name == "fnst:ВидФайла")
                            {
                                ret_val.file_vid = cb_packet_node_value;
                            }

                            if (c_child_node.Name == "fnst:ТипФайла")
                            {
                                ret_val.file_type = cb_packet_node_value;
                            }

                            if (c_child_node.Name == "fnst:ФорматФайла")
                            {
                                ret_val.file_format = cb_packet_node_value;
                            }

							// выяснили имя паковщика нередко отличается 
							if (c_child_node.Name == "fnst:ИмяАрхива")
							{
								ret_val.file_arch_name = cb_packet_node_value;
							}
						}
                    }
                }
            }
            catch (Exception )
            {
                return null;
            }

            if (ret_val != null && ret_val.is_complete())
            {
                return ret_val;
            }

            return null;
        }
		/// <summary>
		/// 6952 variant: requires one DOCBNK440PRequest element and reads the first Вложение
		/// element in any namespace. Its ИмяАрхива attribute goes into both file_arch_name and
		/// file_name, so matching compares the database short name with the archive name. No
		/// completeness check is made.
		/// </summary>
		private Cb440OutMsgFaultFile compose_out_file_item_6952(string source_xml_path)
		{

			// 440-П (2.x.x)
			Cb440OutMsgFaultFile ret_val = null;
			String id_zapr = "";

			try
			{
				XmlDocument c_doc = new XmlDocument();
				c_doc.Load(source_xml_path);

				XmlNodeList c_n_list;

				c_n_list = c_doc.GetElementsByTagName("DOCBNK440PRequest", "*");
				if (c_n_list.Count == 1)
				{
					XmlNode c_node = c_n_list[0];
					if (c_node.Attributes["ИдЗапрос"] != null)
					{
						id_zapr = c_node.Attributes["ИдЗапрос"].Value.Trim();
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
				c_n_list = c_doc.GetElementsByTagName("Вложение", "*");

				if (c_n_list.Count > 0)
				{
					XmlNode c_node = c_n_list[0];
					if (c_node.Attributes["ИмяАрхива"] != null)
					{
						ret_val = new Cb440OutMsgFaultFile();
						ret_val.id_zapr = id_zapr;
						ret_val.error_kvit_file_path = source_xml_path;
						ret_val.file_arch_name = c_node.Attributes["ИмяАрхива"].Value.Trim();
						ret_val.file_name = c_node.Attributes["ИмяАрхива"].Value.Trim();
					}
				}
			}
			catch (Exception)
			{
				return null;
			}

			if (ret_val != null)
			{
				return ret_val;
			}

			return null;
		}
		
		/// <summary>
		/// 403 variant: same root element as the general parser, but the archive name comes from
		/// the ИмяАрхива attribute, as in the 6952 parser.
		/// </summary>
		private Cb440OutMsgFaultFile compose_out_file_item_403(string source_xml_path)
        {

            // 440-П (2.x.x)
            Cb440OutMsgFaultFile ret_val = null;
            String id_zapr = "";

            try
            {
                XmlDocument c_doc = new XmlDocument();
                c_doc.Load(source_xml_path);

                XmlNodeList c_n_list;

                c_n_list = c_doc.GetElementsByTagName("DOCVZBANKRequest", "*");
                if (c_n_list.Count == 1)
                {
                    XmlNode c_node = c_n_list[0];
                    if (c_node.Attributes["ИдЗапрос"] != null)
                    {
                        id_zapr = c_node.Attributes["ИдЗапрос"].Value.Trim();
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
                c_n_list = c_doc.GetElementsByTagName("Вложение", "*");

                if (c_n_list.Count > 0)
                {
                    XmlNode c_node = c_n_list[0];

					if (c_node.Attributes["ИмяАрхива"] != null)
					{
                        ret_val = new Cb440OutMsgFaultFile();
                        ret_val.id_zapr = id_zapr;
                        ret_val.error_kvit_file_path = source_xml_path;
                        ret_val.file_arch_name = c_node.Attributes["ИмяАрхива"].Value.Trim();
                        ret_val.file_name = c_node.Attributes["ИмяАрхива"].Value.Trim();
					}
                }
            }
            catch (Exception )
            {
                return null;
            }

            if (ret_val != null)
            {
                return ret_val;
            }

            return null;
        }

        /// <summary>
        /// Replaces any earlier list, keeping only the 440 outgoing-error notifiers from not_list.
        /// </summary>
        public void set_notify_list(List<RCNotify> not_list)
		{
            notifyes_on_error = new List<RCNotifyFns440>();

            for (int c_not_idx = 0; c_not_idx < not_list.Count; c_not_idx++)
			{
				RCNotifyFns440 c_not_itm = not_list[c_not_idx] as RCNotifyFns440;

				if (c_not_itm.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_440_OUT_ERR)
				{
					notifyes_on_error.Add(c_not_itm);
				}
			}
		}

		// AKA check_smev_out_messages_dir
		public void scan_out_msg_dir(int rule_id)
        {
			// An empty directory setting disables the scan entirely.
			string msg_dir = msg_dir_to_check;
			
			if (string.IsNullOrEmpty(msg_dir))
			{
				return;
			}

			// file_filter is used only in the dispatcher call below, together with the scan period
			// and rule id; if that call returns false the scan is skipped. The pattern actually
			// used to list files is fault_req_file_filter.
			string file_filter = @"440-П папка /messages - ЕНС(4.0.2)*-{SendRequestRequest}-{FAULT}.xml";

			if (is_ens_403_mode)
			{
				file_filter = @"440-П папка /messages - ЕНС(4.0.3)*-{SendRequestRequest}-{FAULT}.xml";
			} else if (is_6952_mode)
			{
				file_filter = @"440-П папка /messages - 6952-у*-{SendRequestRequest}-{FAULT}.xml";
			}

			if (!RCSmevInReqDispatcher.try_run_smev_by_rule_id(RCLocalDbConfig.get_smev_req_disp_evt_monitoring_on(db_conn), smev_in_scan_period_sec, rule_id, file_filter))
			{
				return;
			}

			// The path was checked non-empty above, so reading its last character is in range.
			if (msg_dir[msg_dir.Length - 1] != '\\')
			{
				msg_dir = msg_dir + @"\";
			}

			string fault_req_file_filter = "*-{SendRequestRequest}-{FAULT}.xml";

			string[] fault_resp_files = new string[0];

			// визуализация
			DateTime t_start = DateTime.Now;
			try
            {
				if (System.IO.Directory.Exists(msg_dir))
				{
					// A missing directory is raised as an exception, so it takes the same
					// throttled warning path as read errors and leaves the file list empty.
					fault_resp_files = file_utils.get_files_in_folder_by_cr_date(msg_dir, fault_req_file_filter, SearchOption.TopDirectoryOnly, 10000);
				}
				else
				{
					throw new SystemException("Папка для сканирования ошибок отправки адаптера Минкомсвязи - не доступна для проверки!");
				}
            }
            catch (Exception exc)
            {
                fault_resp_files = new string[0];
                add_warn_exc(exc);
            }

            // Keyed by request id, so a later fault file with the same id replaces an earlier one
            // in the order returned by get_files_in_folder_by_cr_date.
            SortedList<string, Cb440OutMsgFaultFile> out_cb440_fault_files_list = new SortedList<string, Cb440OutMsgFaultFile>();

            for (int file_num = 0; file_num < fault_resp_files.Length; file_num++)
            {
				// Защита от отвала Zabbix-процессов длительным перебором списка
				if (file_num % 20 == 0 && file_num > 0)
				{
					// The elapsed time is checked every 20 files; after 15 seconds the remaining
					// files are skipped, and only the faults parsed so far go on to matching.
					TimeSpan c_span_for_breve = DateTime.Now - t_start;
					if (c_span_for_breve.TotalSeconds > 15)
					{
						break;
					}
				}

                Cb440OutMsgFaultFile file_el = null;

                // Parser choice follows the mode, with 403 taking precedence over 6952, as in the
                // constructor.
                if (is_ens_403_mode)
                {
                    file_el = compose_out_file_item_403(fault_resp_files[file_num]);
                } else if (is_6952_mode)
				{
					file_el = compose_out_file_item_6952(fault_resp_files[file_num]);
				}
				else
                {
                    file_el = compose_out_file_item(fault_resp_files[file_num]);
                }

                if (file_el != null)
                {
                    out_cb440_fault_files_list[file_el.id_zapr] = file_el;
                }
            }

			// визуализация мощности сканирования 
			TimeSpan d_sc_interval = DateTime.Now - t_start;
			// Elapsed scan seconds go to the per-mode statistics, which set c_no_more_1hour. When
			// it is set, a warning asking for the folder to be cleaned is raised under we_el_type.
			Boolean c_no_more_1hour = false;
			if (is_ens_403_mode)
			{
                TrGlobal.dir_check_stat_data.add_int_403_msg_dir_statistics(d_sc_interval.TotalSeconds, out c_no_more_1hour);
            }
			else if (is_6952_mode)
            {
                TrGlobal.dir_check_stat_data.add_int_6952_msg_dir_statistics(d_sc_interval.TotalSeconds, out c_no_more_1hour);
            }
            else
            {
                TrGlobal.dir_check_stat_data.add_int_msg_dir_statistics(d_sc_interval.TotalSeconds, out c_no_more_1hour);
            }
            if (c_no_more_1hour)
			{
				string ev_message = "Папка адаптера СМЭВ Минкомсвязи, расположенная по адресу " + msg_dir + " требует очистки.  удалите наиболее старые по дате создания файлы."; 
                Boolean is_ever_alarmed = false;
                Boolean check_time_alarm = true;
                // DateTime.MinValue means no earlier event with this key, so the alarm is raised.
                // Otherwise it is raised only if the last event is at least 24 hours old.
                DateTime last_evt_time = RCWeNotify.get_last_event_time_by_int_key(this.we_el_type, db_conn, out is_ever_alarmed);
                if (last_evt_time != DateTime.MinValue)
				{
					// если hour diff > 24 (avoid the timer gain effect )
					if ((DateTime.Now - last_evt_time).TotalHours < 24)
					{
						check_time_alarm = false;
                    }
				}

				if (check_time_alarm)
				{
					RCWeNotify.update_we_event_by_int_key_and_text(
						we_el_type, false, ev_message, db_conn);
					
					(new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Контроль переполнения папок адаптера", ev_message)).log();
                }
			}

			if (out_cb440_fault_files_list.Count == 0)
			{
				return;
			}

			SortedList<string, Cb440OutMsgFaultFile> needSetFaultDBItems = new SortedList<string, Cb440OutMsgFaultFile>();

			NpgsqlDataReader dr = null;

			// Only rows from the last seven days that are not yet marked with smev_send_fault are
			// read, so each row is flagged once. The date bounds compare only the date part of
			// dt_create.
			DateTime max_dt = DateTime.Now - new TimeSpan(7, 0, 0, 0, 0);

			db_conn.do_exec_query(
				"SELECT " +
				"dt_create, smev_zapros_id, tr_short_name, " +
				"_tr_file_id " +
				"FROM s_fns_files " +
				"WHERE " +
				"volume_id = 1 " +
				"AND io_type = B'0' " +
				"AND Date(dt_create) > " + sql_utils.DateTime_ToSqlDateStr(max_dt, true) + " " +
				"AND Date(dt_create) <= " + sql_utils.DateTime_ToSqlDateStr(DateTime.Now, true) + " " +
				"AND smev_zapros_id IS NOT NULL " +
				"AND NOT smev_send_fault " +   //read only NOT checked
				" AND _tr_file_id IS NOT NULL  " +  //!!!! KLUDGE: FNS skip unr.data
				"  AND tr_short_name IS NOT NULL " +
				"ORDER BY _tr_file_id",
				out dr, true, true);

			// Rows arrive ordered by _tr_file_id, so repeats of one id are adjacent and only the
			// first is used.
			int last_seq_tr_file_id = 0;
			int tr_file_id = 0;
			while (dr.Read())
			{
				tr_file_id = (int)dr["_tr_file_id"];

				if (tr_file_id != last_seq_tr_file_id)
				{
					last_seq_tr_file_id = tr_file_id;
				}
				else
				{
					continue;
				}

				string smev_zapros_id = dr["smev_zapros_id"] as string;
				string file_name = dr["tr_short_name"] as string;

				// A row matches when its smev_zapros_id equals a fault's request id and its
				// tr_short_name equals the fault's file_name, ignoring case. Only the first
				// matching row per request id is kept.
				if (out_cb440_fault_files_list.ContainsKey(smev_zapros_id) && !needSetFaultDBItems.ContainsKey(smev_zapros_id))
				{
					Cb440OutMsgFaultFile checked_item = out_cb440_fault_files_list[smev_zapros_id];

					if (checked_item.file_name.ToLower() == file_name.ToLower())
					{
						checked_item.tr_file_id = (int)dr["_tr_file_id"];
						checked_item.arch_cr_dt = (DateTime)dr["dt_create"];
						needSetFaultDBItems[smev_zapros_id] = checked_item;
					}
				}
			}

			dr.Close();

			if (needSetFaultDBItems.Count == 0)
			{
				return;
			}

			// Each matched row is flagged by its own _tr_file_id. fns440_state_seq is then
			// advanced once for the whole set.
			IList<string> keys = needSetFaultDBItems.Keys;

			for (int item_idx = 0; item_idx < keys.Count; item_idx++)
			{
				Cb440OutMsgFaultFile cb440_fault_oper = needSetFaultDBItems[keys[item_idx]];

				db_conn.do_command_query("UPDATE s_fns_files SET smev_send_fault=true WHERE _tr_file_id = " + cb440_fault_oper.tr_file_id, true, true);
			}

			db_conn.get_seq_and_incr("fns440_state_seq", false);

            if (TrGlobal.Fns311440StatNotesAgregator != null)
            {
                TrGlobal.Fns311440StatNotesAgregator.check_smev_faults_data(needSetFaultDBItems);
            }

			send_error_in_notifyes(needSetFaultDBItems);
		}

		
		/// <summary>
		/// Builds, for each fault and each notifier, a message from the matched file name, creation
		/// time and fault file path, logs it as a warning and sends it with the current SMTP
		/// config. The event is logged inside the notifier loop, so with no notifiers nothing is
		/// logged, and with several it is logged once per notifier.
		/// </summary>
		protected void send_error_in_notifyes(SortedList<string, Cb440OutMsgFaultFile> db_faults)
		{
			RCSmtpNoterConfig noter_config = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();

			IList<string> keys = db_faults.Keys;
			for (int item_idx = 0; item_idx < keys.Count; item_idx++)
			{
				Cb440OutMsgFaultFile smev_fault_oper = db_faults[keys[item_idx]];

				for (int not_idx = 0; not_idx < notifyes_on_error.Count; not_idx++)
				{
					String msg_body = "Транспортный архив " + smev_fault_oper.file_name + " (440-П/ЕНС) выложенный к отравке ранее " +
						smev_fault_oper.arch_cr_dt.ToString() +
						" - вызвал ошибку отправки адаптера Минкомсвязи и был помечен как ошибочный.\r\n" +
						"Путь к файлу, содержащему сведения об ошибке: " + smev_fault_oper.error_kvit_file_path;

					string msg_subj = "Архив " + smev_fault_oper.file_name + " - вызвал ошибку отправки";

					new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, msg_subj, msg_body).log();

					notifyes_on_error[not_idx].try_send_notify_on_error_smev_adapter_resp(msg_body, msg_subj, noter_config);
				}
			}
		}

		/// <summary>
		/// Logs an exception at most once per 30 minutes across all instances. Example: one logged
		/// at 10:00 sets last_warn_msg_time, one at 10:20 is dropped, and one at 10:31 is logged
		/// and resets the time. Dropped exceptions do not move the timestamp.
		/// </summary>
		protected static void add_warn_exc(Exception e1)
		{
			double msgs_interlock_t = 30;

			if (last_warn_msg_time != DateTime.MinValue)
			{
				if (last_warn_msg_time > DateTime.Now.AddMinutes((-1) * msgs_interlock_t))
				{
					return;
				}
			}

			last_warn_msg_time = DateTime.Now;

			(new REvent(e1)).log();
		}
	}
}
