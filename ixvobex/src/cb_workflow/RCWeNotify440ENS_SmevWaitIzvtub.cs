/*
 * Watches outgoing volume-440 archives sent outside SMEV and raises a notification when, wait_min
 * minutes after sending, their proc_status still has neither the OK nor the BAD flag set. inspect
 * selects such archives from the last five days, drops those already recorded under its element
 * type, and looks up each send time through RCWeNotify440ENS_SmevWaitSend.get_rex_send_arch_time.
 * It marks the overdue ones and hands them to notify_user, which logs or mails a numbered report.
 * The settings round-trip through get_xml_val and unpack_from_xml under an element named after the
 * class.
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
    public class RCWeNotify440ENS_SmevWaitIzvtub : RCWeNotify
    {
		/// <summary>
		/// When true, each reported archive is followed by its file names, cut off after 101
		/// entries.
		/// </summary>
		public bool show_files_list = false;
		/// <summary>
		/// Timeout in minutes with a default of 20; an unparsable stored value becomes 10 in
		/// unpack_from_xml, not 20.
		/// </summary>
		public int wait_min = 20;

		public RCWeNotify440ENS_SmevWaitIzvtub(string _name, int _id)
			:base(EnWeType.EN_WE_TYPE_440ENS_440_WAIT_UV_IN, _id ,_name)
        {
		}

        public RCWeNotify440ENS_SmevWaitIzvtub(NpgsqlDataReader dr)
			:base(dr)
        {
                
        }

        /// <summary>
        /// Copies only the two settings declared here; the rest is up to the base copy constructor.
        /// </summary>
        public RCWeNotify440ENS_SmevWaitIzvtub(RCWeNotify440ENS_SmevWaitIzvtub _other)
			:base(_other)
		{
            this.wait_min = _other.wait_min;
            this.show_files_list = _other.show_files_list;
        }

        public override int get_tab_panel_index()
        {
            return (int)EnVisControlsTabsIndexes.EN_VCTI_440TAB;
        }

        /// <summary>
        /// Unlike the acknowledgement check, this one has no configuration precondition and is
        /// always available.
        /// </summary>
        protected override bool check_ability(PsDb db_conn)
        {
            return true;  	
        }



        /// <summary>
        /// One check pass. The five-day window is measured from the current moment, and the timeout
        /// cutoff below uses the current moment too.
        /// </summary>
        public override void inspect(PsDb db_conn, RCSmtpNoterConfig smtpc)
        {
            DateTime from_date = DateTime.Now.AddDays(-5);

            // Parallel lists: entry i of each belongs to the same archive, so they are always
            // added to and removed from together.
            List<int> unp_files_ids = new List<int>();
            List<string> unp_arch_names = new List<string>();

            {
                NpgsqlDataReader dr = null;
                // This query compares dt_create directly rather than date(dt_create), and it sets
                // only a lower bound. It takes rows not sent over SMEV whose proc_status has
                // neither the OK nor the BAD bit. ANDing with the combined mask and requiring 0
                // means a row with either bit set is excluded.
                db_conn.do_exec_query("SELECT _tr_file_id, tr_short_name FROM s_fns_files WHERE volume_id=" + ((int)EFnsVolumeType.FNS_VOLUME_440).ToString()
					+ " AND io_type = B'" + ((int)EDocIOType.DOC_OUT).ToString()
                    + "' AND dt_create >= " + sql_utils.DateTime_ToSqlDateStr(from_date, true)
                    + " AND NOT is_smev AND _tr_file_id IS NOT NULL AND tr_short_name IS NOT NULL "
					+ " AND (proc_status & " + (CEFnsDocProcStatus.TK_PROC_STATUS_OK | CEFnsDocProcStatus.TK_PROC_STATUS_BAD).ToString() + ") = 0"
					+ " ORDER BY _tr_file_id", out dr);

                // Tracks the previous id so that repeated rows of one archive, which arrive
                // together because of the ORDER BY, add it just once.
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

            // Skips archives already noted for this element type. The index steps back after each
            // removal so that no element is missed when the list shifts.
            for (int i = 0; i < unp_files_ids.Count; i++)
            {
                if (this.is_exist_we_event_by_int_key(EnWeElType.EN_WE_EL_TYPE_440ENS_440_WAIT_UV_IN, unp_files_ids[i], db_conn))
                {
                    unp_files_ids.RemoveAt(i);
                    unp_arch_names.RemoveAt(i);
                    i--;
                }
            }

            // With the default wait_min of 20 and a current time of 10:00, the cutoff is 09:40: a
            // send time of 09:30 is overdue, and 09:45 is not yet.
            double min_max_send_time = wait_min * (-1.0);

            List<DateTime> res_dt_send = new List<DateTime>();
            List<string> res_arch_names = new List<string>();
            List<int> res_arch_ids = new List<int>();

            for (int i = 0; i < unp_files_ids.Count; i++)
            {
                // The send time is looked up through the SMEV waiting class's helper.
                // DateTime.MinValue is taken to mean no time is available, and such archives are
                // left for a later pass.
                DateTime dt_send = RCWeNotify440ENS_SmevWaitSend.get_rex_send_arch_time(unp_files_ids[i], db_conn);
                if (dt_send != DateTime.MinValue)
                {
                    if (dt_send < DateTime.Now.AddMinutes(min_max_send_time))
                    {
                        res_dt_send.Add(dt_send);
                        res_arch_names.Add(unp_arch_names[i]);

                        // Marks the archive under the same element type checked above, so it is
                        // not reported again on later passes.
                        this.update_we_event_by_int_key(EnWeElType.EN_WE_EL_TYPE_440ENS_440_WAIT_UV_IN, unp_files_ids[i], true, db_conn);
                        res_arch_ids.Add(unp_files_ids[i]);
                    }
                }
            }

            // Nothing is logged or mailed when no archive is overdue.
            if (res_dt_send.Count > 0)
            {
                this.notify_user(smtpc, res_dt_send, res_arch_names, res_arch_ids, db_conn);
            }

        }

        /// <summary>
        /// Assembles the numbered report from the equal-length lists, adds the timeout and a
        /// timestamp, and then either only logs it when the notifier is off or mails it. A failed
        /// send falls back to the global queue and warning log entries.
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
                plus_text += ") Исходящий архив " +  arch_name[i] + ", сформированный на отправку по 440-П " + initial_dt_send[i].ToString() 
                    + " - на данный момент не получил извещения ТУ Банка России (IZVTUB_...)." + "\r\n";

                if (this.show_files_list)
                {
                    // The database connection is needed only to list the files belonging to each
                    // archive.
                    List<string> file_list = get_files_list_in_afn_by_tr_id(arch_ids[i], db_conn);
                    plus_text += "Список файлов:\r\n";
                    for (int f = 0; f < file_list.Count; f++)
                    {
                        // With 120 files, names 0 to 100 are written, then the note at f = 101
                        // says 19 more.
                        if (f > 100)
                        {
                            plus_text += "...а также ещё " + (file_list.Count - f).ToString() + " файлов..." + "\r\n";
                            break;
                        }                            
                        plus_text += file_list[f] + "\r\n";
                    }
                }
            }

            plus_text += "\r\n" + "Время ожидания извещения превысило заданный таймаут - " 
                + this.wait_min.ToString() + " мин.)." + "\r\n";

            

            string body = "Уважаемый сотрудник банка, данное уведомление сформировано по результатам контроля отправки ЭС в рамках обмена по 440-П." 
                + "\r\n\r\n" +  plus_text;

            body += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();            

            string notify_des = "Обнаружены исходящие архивы по 440-П, на которые не пришло извещение IZVTUB_...";

            // When mailing is disabled, the report is written only to the system log, and the
            // method returns.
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

                // A non-blank login switches the client to the configured user name and password;
                // otherwise default credentials are used.
                if (smtpc.user_name_login.Trim() != "")
                {
                    smtpClient.UseDefaultCredentials = false;
                    smtpClient.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                }
                else
                    smtpClient.UseDefaultCredentials = true;

                rcpts = smtpc.user_to;
                // A non-blank to_addr overrides the configured recipients.
                if (this.to_addr.Trim() != "")
                    rcpts = this.to_addr;

                eMail.From = new MailAddress(smtpc.user_from);

                List<string> to_list = null;
                // The recipient string is split into individual addresses. A malformed one makes
                // MailAddress throw, which routes the message to the failure branch.
                base_utils.extract_to_list(rcpts, out to_list);

                for (int i = 0; i < to_list.Count; i++)
                {
                    eMail.To.Add(new MailAddress(to_list[i]));
                }

				eMail.Subject = "SVK_Client_notification";
                if (this.to_subj.Trim() != "")
                    eMail.Subject = this.to_subj;

                eMail.Body = body;

                eMail.BodyEncoding = Encoding.UTF8; // cyr
                eMail.SubjectEncoding = Encoding.UTF8; // cyr

                string rep1 = "На адрес(а) " + rcpts + " направлено уведомление по результатам ожидания \""
                    + RCWeNotify.WeTypeToStr(this.n_type) + "\"";

                // Built before Send so that it is available to queue if sending throws.
                sendmail = new RCSendMail(body, to_subj, rcpts, rep1, this.name, smtpc);
                smtpClient.Send(eMail);
                sendmail_ok = true;

                // Only reached after a successful Send, as is the success log entry.
                smtpClient.Dispose();

				REvent event1 = new REvent(ELogLevel.UA_LOG_WARN,
					ELogType.UA_LOGT_SYSTEM,
					rep1,
					plus_text);
				event1.log();
            }
            catch (SystemException smEx)
            {
                // Neither catch sets sendmail_ok, so the queue-and-log branch below handles every
                // failure.
                RexBaseException ex = new RexBaseException(smEx);
            }
            catch (Exception Ex)
            {
                RexBaseException ex = new RexBaseException(Ex.Message, Ex.Message, true);
            }

            // Queues the message with RCSendMail and logs two warnings: the failed recipients, and
            // the report text itself.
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
            return "Данный тип контролируемого события ожидает получения извещения ТУ Банка России (IZVTUB_...) "
                + "на отправленный ранее архив банка в рамках обмена по 440-П. При отсутствии прихода"
                + " извещения более заданного интервала - формируется соответствующее уведомление";
        }

        /// <summary>
        /// Reads settings from the element named after this class; if it is absent, the method
        /// returns without changing anything. The recipient and subject overrides are blanked
        /// first, since get_xml_val leaves them out when empty.
        /// </summary>
        protected override void unpack_from_xml(string _xml_data)
        {
            XmlDocument doc = new XmlDocument();
            StringReader _reader = new StringReader(_xml_data);
            doc.Load(_reader);

            XmlNode main_node_root = doc.GetElementsByTagName("RCWeNotify440ENS_SmevWaitIzvtub")[0];

            if (main_node_root == null)
                return;

            this.to_addr = "";
            this.to_subj = "";

            for (int i = 0; i < main_node_root.ChildNodes.Count; i++)
            {
                // Assumes every child node is an element; a comment node would make this cast
                // throw.
                XmlElement el = (XmlElement)(main_node_root.ChildNodes[i]);
                string sval = el.InnerText;

                if (el.Name == "wait_min")
                {
                    // A failed TryParse yields 0, which is replaced by 10.
                    if (!Int32.TryParse(sval.Trim(), out this.wait_min))
                        this.wait_min = 10;
                }

                if (el.Name == "show_files_list")
                {
                    // Accepts True or False in any case, as written by get_xml_val; any other text
                    // throws.
                    this.show_files_list = Boolean.Parse(sval.Trim());
                }

                if (el.Name == "to")
                    this.to_addr = sval;

                if (el.Name == "subj")
                    this.to_subj = sval;
            }
        }

        /// <summary>
        /// Produces the XML that unpack_from_xml reads. to and subj are escaped and are omitted
        /// when blank.
        /// </summary>
        public override string get_xml_val()
        {
            string res_xml = "<RCWeNotify440ENS_SmevWaitIzvtub>\r\n";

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

            res_xml += "</RCWeNotify440ENS_SmevWaitIzvtub>\r\n";

            return res_xml;
        }


    }
}
