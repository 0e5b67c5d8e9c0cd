/*
 * Watches outgoing archives sent over SMEV and raises a notification when no send result has been
 * recorded within wait_min minutes of sending. inspect gathers candidate rows from s_fns_files for
 * volumes 440 and 311 over the last five days, drops archives already recorded under its element
 * type, and gets each send time from RCWeNotify440ENS_SmevWaitSend.get_rex_send_arch_time. It
 * marks the overdue archives and passes them to notify_user, which either only logs the report or
 * mails it by SMTP, queuing an RCSendMail and logging warnings when sending fails. The settings
 * round-trip through get_xml_val and unpack_from_xml.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Xml;
using Npgsql;
using ixvobex;

namespace cb_workflow
{
    public class RCWeNotify440ENS_SmevWaitAck : RCWeNotify
    {
		/// <summary>
		/// When true, notify_user lists the file names of each reported archive, at most 101 per
		/// archive, below its entry.
		/// </summary>
		public bool show_files_list = false;
		/// <summary>
		/// Timeout in minutes: an archive whose send time is older than now minus this value is
		/// reported. unpack_from_xml sets it to 10 when the stored text is not an integer.
		/// </summary>
		public int wait_min = 180;

		public RCWeNotify440ENS_SmevWaitAck(string _name, int _id)
			:base(EnWeType.EN_WE_TYPE_440ENS_SMEV_WAIT_ARCH_SMEV_SEND_KVIT, _id ,_name)
        {
		}

        public RCWeNotify440ENS_SmevWaitAck(NpgsqlDataReader dr)
			:base(dr)
        {
                
        }

        /// <summary>
        /// Copies the two settings declared in this class; all other state is left to the base copy
        /// constructor.
        /// </summary>
        public RCWeNotify440ENS_SmevWaitAck(RCWeNotify440ENS_SmevWaitAck _other)
			:base(_other)
		{
            this.wait_min = _other.wait_min;
            this.show_files_list = _other.show_files_list;
        }

        public override int get_tab_panel_index()
        {
            return (int)EnVisControlsTabsIndexes.EN_VCTI_304NO_TAB;
        }

        /// <summary>
        /// Returns true as soon as any of four configuration cases holds, checked in this order: a
        /// 440 output directory is set and the SMEV archive mode is CBA; a 6952 output directory is
        /// set without zip transfer; the 311 configuration has an FNS output directory without zip
        /// mode; or it has an SFR output directory without zip mode.
        /// </summary>
        protected override bool check_ability(PsDb db_conn)
        {
            RCFnsConfig fnc_config = (new RCLocalDbConfig(db_conn)).get_current_fns311440_config();
            {
                // Either directory being non-empty is enough here, but the archive mode must also
                // match, or the check falls through to the 6952 case.
                if (fnc_config.get_cba_xml_out_dir() != "" || fnc_config.get_smev_403_cba_xml_out_dir() != "")
                {
                    if (fnc_config.smev_out_arch_mode == EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_CBA)
                    {
                        return true;
                    }
                }
            }

            {
                if (fnc_config.get_smev_6952_cba_out_xml != "" && fnc_config.get_smev_6952_zip_transfer == false)
                {
                    return true;
                }
            }

            // The 311 configuration is read only when neither FNS configuration case above
            // returned true.
            RCSmev311Config smev_311_config = (new RCLocalDbConfig(db_conn)).get_current_smev_311_config(false);
            {
                if (smev_311_config.get_fns_cba_out_xml != "" && smev_311_config.get_fns_zip_mode == false)
                {
                    return true;
                }
            }

            {
                if (smev_311_config.get_sfr_cba_out_xml != "" && smev_311_config.get_sfr_zip_mode == false)
                {
                    return true;
                }    
            }

            return false;
        }

        /// <summary>
        /// Candidates come only from the last five days. An overdue archive that was never marked
        /// and has passed that window is no longer picked up. Each run uses the current time for
        /// both the window and the timeout cutoff.
        /// </summary>
        public override void inspect(PsDb db_conn, RCSmtpNoterConfig smtpc)
        {
            //сначала рассмотрим ФНС
            DateTime from_date = DateTime.Now.AddDays(-5);

            // These are parallel lists: index i in both describes the same archive, so every add
            // and remove must touch both.
            List<int> unp_files_ids = new List<int>();
            List<string> unp_arch_names = new List<string>();

            {
                NpgsqlDataReader dr = null;
                // Selects outgoing volume-440 rows sent over SMEV that carry client and request
                // ids and a short name, with no send fault and no send result yet. Ordering by
                // _tr_file_id keeps the rows of one archive together, which the duplicate skip
                // below relies on.
                db_conn.do_exec_query("SELECT _tr_file_id, tr_short_name FROM s_fns_files WHERE volume_id=" + ((int)EFnsVolumeType.FNS_VOLUME_440).ToString()
					+ " AND io_type = B'" + ((int)EDocIOType.DOC_OUT).ToString()
                    + "' AND date(dt_create) >= " + sql_utils.DateTime_ToSqlDateStr(from_date, true)
                    + " AND date(dt_create) <=  " + sql_utils.DateTime_ToSqlDateStr(DateTime.Now, true)
                    + " AND is_smev AND smev_client_id IS NOT NULL AND smev_zapros_id IS NOT NULL "
                    + " AND _tr_file_id IS NOT NULL "
                    + " AND (NOT smev_send_fault) AND smev_send_res IS NULL "
					+ " AND tr_short_name IS NOT NULL "
					+ " ORDER BY _tr_file_id", out dr);

                // Remembers the previous row's id so that consecutive rows for the same archive
                // add it only once; for example, ids 7, 7, 9 add 7 and 9.
                int last_tr_file_id = 0;
                while (dr.Read())
                {
                    int tr_file_id = (int)dr["_tr_file_id"];
                    if (tr_file_id != last_tr_file_id)
                    {
                        unp_files_ids.Add(tr_file_id);
                        unp_arch_names.Add(dr["tr_short_name"] as string);
                    }
                    last_tr_file_id = tr_file_id;
                }

                dr.Close();
            }

            {
                NpgsqlDataReader dr = null;
                // Same selection for volume 311. Its rows are appended after the 440 rows in the
                // same two lists.
                db_conn.do_exec_query("SELECT _tr_file_id, tr_short_name FROM s_fns_files WHERE volume_id=" + ((int)EFnsVolumeType.FNS_VOLUME_311).ToString()
					+ " AND io_type = B'" + ((int)EDocIOType.DOC_OUT).ToString()
                    + "' AND date(dt_create) >= " + sql_utils.DateTime_ToSqlDateStr(from_date, true)
                    + " AND date(dt_create) <=  " + sql_utils.DateTime_ToSqlDateStr(DateTime.Now, true)
                    + " AND is_smev AND smev_client_id IS NOT NULL AND smev_zapros_id IS NOT NULL "
                    + " AND _tr_file_id IS NOT NULL "
                    + " AND (NOT smev_send_fault) AND smev_send_res IS NULL "
					+ " AND tr_short_name IS NOT NULL "
					+ " ORDER BY _tr_file_id", out dr);

                int last_tr_file_id = 0;
                while (dr.Read())
                {
                    int tr_file_id = (int)dr["_tr_file_id"];
                    if (tr_file_id != last_tr_file_id)
                    {
                        unp_files_ids.Add(tr_file_id);
                        unp_arch_names.Add(dr["tr_short_name"] as string);
                    }
                    last_tr_file_id = tr_file_id;
                }

                dr.Close();
            }

            // Removes archives already recorded under this element type. After RemoveAt, i is
            // decremented so that the item which shifted into slot i is checked as well.
            for (int i = 0; i < unp_files_ids.Count; i++)
            {
                if (this.is_exist_we_event_by_int_key(EnWeElType.EN_WE_EL_TYPE_440ENS_SMEV_WAIT_ARCH_SMEV_SEND_KVIT, unp_files_ids[i], db_conn))
                {
                    unp_files_ids.RemoveAt(i);
                    unp_arch_names.RemoveAt(i);
                    i--;
                }
            }

            // Negative offset for AddMinutes. With wait_min 180 and a current time of 12:00, the
            // cutoff is 09:00: a send time of 08:30 is overdue, and 09:30 is not yet.
            double min_max_send_time = wait_min * (-1.0);

            List<DateTime> res_dt_send = new List<DateTime>();
            List<string> res_arch_names = new List<string>();
            List<int> res_arch_ids = new List<int>();

            for (int i = 0; i < unp_files_ids.Count; i++)
            {
                 // A result of DateTime.MinValue is treated as having no send time, and the
                 // archive is skipped this run; it can be checked again next run.
                 DateTime dt_send = RCWeNotify440ENS_SmevWaitSend.get_rex_send_arch_time(unp_files_ids[i], db_conn);
                 if (dt_send != DateTime.MinValue)
                 {
                     if (dt_send < DateTime.Now.AddMinutes(min_max_send_time))
                     {
                         res_dt_send.Add(dt_send);
                         res_arch_names.Add(unp_arch_names[i]);

                         // Records the id under the same element type that the existence check
                         // above uses. Later runs therefore drop this archive, and it is reported
                         // only once.
                         this.update_we_event_by_int_key(EnWeElType.EN_WE_EL_TYPE_440ENS_SMEV_WAIT_ARCH_SMEV_SEND_KVIT, unp_files_ids[i], true, db_conn);
                         res_arch_ids.Add(unp_files_ids[i]);
                     }
                 }
            }

            // When nothing is overdue, neither mail nor a log entry is produced.
            if (res_dt_send.Count > 0)
            {
                this.notify_user(smtpc, res_dt_send, res_arch_names, res_arch_ids, db_conn);
            }
        }

        /// <summary>
        /// Builds a numbered report from the three parallel lists, which must be the same length,
        /// adds the timeout and a creation timestamp, and then logs or mails it.
        /// </summary>
        protected void notify_user(RCSmtpNoterConfig smtpc, 
                                    List<DateTime> initial_dt_send,
                                    List<string> arch_name, 
                                    List<int> arch_ids,
									PsDb db_conn)
        {
            string plus_text = "";

            for (int i = 0; i < initial_dt_send.Count; i++)
            {
                plus_text += "     " + (i + 1).ToString();
                plus_text += ") Исходящий архив " +  arch_name[i] + ", сформированный на отправку " + initial_dt_send[i].ToString() 
                    + " - на данный момент не получил ответа (подтверждения) на запрос о передаче по СМЭВ (Response)." + "\r\n";

                if (this.show_files_list)
                {
                    // db_conn is used only here, to fetch the names of the files inside the
                    // archive.
                    List<string> file_list = get_files_list_in_afn_by_tr_id(arch_ids[i], db_conn);
                    plus_text += "Список файлов:\r\n";
                    for (int f = 0; f < file_list.Count; f++)
                    {
                        // Caps the listing: with 150 files, indexes 0 to 100 are written (101
                        // names), and at f = 101 a line reports the remaining 49 before the loop
                        // stops.
                        if (f > 100)
                        {
                            plus_text += "...а также ещё " + (file_list.Count - f).ToString() + " файлов..." + "\r\n";
                            break;
                        }                            
                        plus_text += file_list[f] + "\r\n";
                    }
                }
            }

            plus_text += "\r\n" + "Время ожидания ответа (подтверждения) превысило заданный таймаут - " 
                + this.wait_min.ToString() + " мин.)." + "\r\n";

            

            string body = "Уважаемый сотрудник банка, данное уведомление сформировано по результатам контроля отправки ЭС в рамках ЕНС,6952-у,311-П по СМЭВ." 
                + "\r\n\r\n" +  plus_text;

            body += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();            

            string notify_des = "Обнаружены сообщения по СМЭВ на которые не пришло подтверждение СМЭВ(Response)";

            // With the notifier switched off, no mail is attempted; the report is only written to
            // the system log as a warning.
            if (!smtpc.noter_on)
            {
                REvent event_err = new REvent(ELogLevel.UA_LOG_WARN,
                            ELogType.UA_LOGT_SYSTEM,
                            notify_des,
                            plus_text);
                event_err.log();
                return;
            }

            bool sendmail_ok = false;
            // Declared outside the try so that the failure branch below can pass it to the global
            // queue.
            RCSendMail sendmail = null;
            string rcpts = "";

            try
            {
                MailMessage eMail = new MailMessage();
                SmtpClient smtpClient = new SmtpClient();

                smtpClient.Port = smtpc.smtp_port; // default is 25
                smtpClient.EnableSsl = smtpc.enable_ssl;
                smtpClient.Host = smtpc.smtp_host;
                smtpClient.Timeout = smtpc.time_out_ms;
                smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;

                // A blank login means the client uses default credentials instead of the
                // configured user and password.
                if (smtpc.user_name_login.Trim() != "")
                {
                    smtpClient.UseDefaultCredentials = false;
                    smtpClient.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                }
                else
                    smtpClient.UseDefaultCredentials = true;

                // A non-blank to_addr on this notification replaces the configured recipients
                // entirely rather than adding to them.
                rcpts = smtpc.user_to;
                if (this.to_addr.Trim() != "")
                    rcpts = this.to_addr;

                eMail.From = new MailAddress(smtpc.user_from);

                List<string> to_list = null;
                // base_utils.extract_to_list splits the recipient string into separate addresses.
                // Each one becomes a To entry, and a malformed address makes MailAddress throw, so
                // the message is not sent.
                base_utils.extract_to_list(rcpts, out to_list);

                for (int i = 0; i < to_list.Count; i++)
                {
                    eMail.To.Add(new MailAddress(to_list[i]));
                }

				// This default subject is used unless to_subj is non-blank.
				eMail.Subject = "SVK_Client_notification";
                if (this.to_subj.Trim() != "")
                    eMail.Subject = this.to_subj;

                eMail.Body = body;

                eMail.BodyEncoding = Encoding.UTF8; // cyr
                eMail.SubjectEncoding = Encoding.UTF8; // cyr

                string rep1 = "На адрес(а) " + rcpts + " направлено уведомление по результатам ожидания \""
                    + RCWeNotify.WeTypeToStr(this.n_type) + "\"";

                // Created before Send so that, if Send throws, the failure branch has the prepared
                // message to queue.
                sendmail = new RCSendMail(body, to_subj, rcpts, rep1, this.name, smtpc);
                smtpClient.Send(eMail);
                sendmail_ok = true;

                // Disposal and the success log entry are reached only when Send returned without
                // throwing.
                smtpClient.Dispose();

				REvent event1 = new REvent(ELogLevel.UA_LOG_WARN,
					ELogType.UA_LOGT_SYSTEM,
					rep1,
					plus_text);
				event1.log();
            }
            catch (SystemException smEx)
            {
                // Both catches leave sendmail_ok false, so the failure branch below runs. The
                // first takes SystemException, the second any other exception.
                RexBaseException ex = new RexBaseException(smEx);
            }
            catch (Exception Ex)
            {
                RexBaseException ex = new RexBaseException(Ex.Message, Ex.Message, true);
            }

            // On failure, the message goes to RCSendMail's global queue and two warnings are
            // logged: one naming the recipients, one carrying the report text.
            if (!sendmail_ok)
            {
				RCSendMail.add_global_queue(sendmail);

				REvent event_err = new REvent(ELogLevel.UA_LOG_WARN,
                            ELogType.UA_LOGT_SYSTEM,
                            "Ошибка отправки email уведомления '" + this.name + "' пользователю " + rcpts,
                            "");
                event_err.log();

				REvent event11 = new REvent(ELogLevel.UA_LOG_WARN,
					ELogType.UA_LOGT_SYSTEM,
					notify_des,
					plus_text);
				event11.log();
            }
        }

        public override string get_user_description()
        {
            return "Данный тип контролируемого события ожидает получения ответа (подтверждения) СМЭВ на запрос"
                + " на передачу архива от банка (Response), отправленного через СМЭВ"
                + " адаптером СМЭВ Минкомсвязи - в течении заданного в минутах интервала. При отсутствии подтверждения"
                + " более заданного интервала - формируется соответствующее уведомление";
        }

        /// <summary>
        /// Reads settings from the element named after this class; if that element is absent,
        /// nothing changes. to_addr and to_subj are cleared first because get_xml_val omits them
        /// when blank. wait_min and show_files_list keep their current values when their elements
        /// are missing.
        /// </summary>
        protected override void unpack_from_xml(string _xml_data)
        {
            XmlDocument doc = new XmlDocument();
            StringReader _reader = new StringReader(_xml_data);
            doc.Load(_reader);

            XmlNode main_node_root = doc.GetElementsByTagName("RCWeNotify440ENS_SmevWaitAck")[0];

            if (main_node_root == null)
                return;

            this.to_addr = "";
            this.to_subj = "";

            for (int i = 0; i < main_node_root.ChildNodes.Count; i++)
            {
                // Every child must be an element; any other node type, such as an XML comment,
                // makes this cast throw.
                XmlElement el = (XmlElement)(main_node_root.ChildNodes[i]);
                string sval = el.InnerText;

                if (el.Name == "wait_min")
                {
                    // TryParse leaves 0 when it fails, so the fallback sets 10 instead; for
                    // example, "abc" gives 10 and " 45 " gives 45.
                    if (!Int32.TryParse(sval.Trim(), out this.wait_min))
                        this.wait_min = 10;
                }

                if (el.Name == "show_files_list")
                {
                    // Boolean.Parse accepts True or False in any letter case, which matches what
                    // get_xml_val writes, and it throws on any other text.
                    this.show_files_list = Boolean.Parse(sval.Trim());
                }

                if (el.Name == "to")
                    this.to_addr = sval;

                if (el.Name == "subj")
                    this.to_subj = sval;
            }
        }

        /// <summary>
        /// Writes settings in the form unpack_from_xml reads. to and subj are escaped with
        /// xml_utils.str_to_xml and are written only when non-blank.
        /// </summary>
        public override string get_xml_val()
        {
            string res_xml = "<RCWeNotify440ENS_SmevWaitAck>\r\n";

            res_xml += "<wait_min>";
            res_xml += this.wait_min.ToString();
            res_xml += "</wait_min>\r\n";
            res_xml += "<show_files_list>";
            res_xml += this.show_files_list.ToString();
            res_xml += "</show_files_list>\r\n";

            if (this.to_addr.Trim() != "")
            {
                res_xml += "<to>";
                res_xml += xml_utils.str_to_xml(this.to_addr);
                res_xml += "</to>\r\n";
            }

            if (this.to_subj.Trim() != "")
            {
                res_xml += "<subj>";
                res_xml += xml_utils.str_to_xml(this.to_subj);
                res_xml += "</subj>\r\n";
            }

            res_xml += "</RCWeNotify440ENS_SmevWaitAck>\r\n";

            return res_xml;
        }

  
    }
}
