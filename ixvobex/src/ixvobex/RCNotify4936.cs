/*
 * Composes and emails notification texts about outgoing archive runs: a summary of the archives
 * placed in the output folder, a report of an exception, or a list of rejected files. Each of the
 * three send methods first builds a plain-text body, then, only when the SMTP config has noter_on
 * set, sends it through an SmtpClient configured from RCSmtpNoterConfig. On failure it adds an
 * RCSendMail to a global queue and logs a warning. The sub-type, delay, recipient override and
 * subject override are stored as XML by get_xml_val and read back by unpack_from_xml. Static
 * helpers map the sub-type enum to display strings and back.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using System.Net.Mail;
using Npgsql;
using cb_workflow;

namespace ixvobex
{
    /// <summary>
    /// Notification of type NOTIFY_TYPE_4936; to_addr, to_subj and name come from the RCNotify base
    /// and are shared by the XML and send methods.
    /// </summary>
    public class RCNotify4936:RCNotify
    {
        /// <summary>
        /// Selects which display name sub_type_to_str gives in the success log line; it is written
        /// to and read from XML as its integer value.
        /// </summary>
        public RCNotify4936Type  not_sub_type = RCNotify4936Type.NOTIFY_KYC_OUT_REPORT;

        /// <summary>
        /// Stored and round-tripped through XML only; no code in this class reads it for timing.
        /// </summary>
        public int               delay_period_min = 2;

        /// <summary>
        /// Passes the fixed notify type and false to the base, so callers only choose the name, id
        /// and sub-type.
        /// </summary>
        public RCNotify4936(string _name,int _id, RCNotify4936Type not_fns_type) : base(RCNotifyType.NOTIFY_TYPE_4936,false, _id, _name)
        {
            not_sub_type = not_fns_type;
        }

        /// <summary>
        /// Copies the base state first, then the two fields this subclass adds; a new field here
        /// must also be copied or clones will lose it.
        /// </summary>
        public RCNotify4936(RCNotify4936 _other): base(_other)
        {
            not_sub_type = _other.not_sub_type;
            delay_period_min = _other.delay_period_min;
        }

        public override int get_tab_panel_index()
        {
            return 10;
        }

        /// <summary>
        /// Emits the sub-type as its integer value, so renumbering RCNotify4936Type would change
        /// the meaning of saved XML. The to and subj elements are written only when non-blank,
        /// which means unpack_from_xml leaves those fields untouched for them.
        /// </summary>
        public override string get_xml_val()
        {
            string ret = "<RCNotify4936>\r\n";

            ret += "<not_sub_type>";
            ret += ((int)not_sub_type).ToString();
            ret += "</not_sub_type>\r\n";

            ret += "<delay_period_min>";
            ret += delay_period_min.ToString();
            ret += "</delay_period_min>\r\n";

            if (to_addr.Trim() != "")
            {
                ret += "<to>";
                ret += xml_utils.str_to_xml(to_addr);
                ret += "</to>\r\n";
            }

            if (to_subj.Trim() != "")
            {
                ret += "<subj>";
                ret += xml_utils.str_to_xml(to_subj);
                ret += "</subj>\r\n";
            }

            ret += "</RCNotify4936>\r\n";

            return ret;
        }

        /// <summary>
        /// An empty list returns before any text is built, so no mail is sent for a run that
        /// produced no archives.
        /// </summary>
        public void try_send_out_arch_info(RCSmtpNoterConfig smtpc, List<RCRosFin4936OutData> out_arch_data)
        {
            if (out_arch_data.Count == 0)
            {
                return;
            }

            // Sums the ES count across archives, e.g. two archives reporting 3 and 5 give all_cnt
            // 8 while the text says 2 archives.
            int all_cnt = 0;

            for (int i=0;i< out_arch_data.Count;i++)
            {
                all_cnt += out_arch_data[i].get_es_count();
            }

            // The output folder is taken from the first archive only, so all entries are assumed
            // to share one path.
            string ms = "Уважаемый сотрудник банка, данное уведомление сформировано по результатам формирования на отправку архивов по \"4936\".\r\n" +
                "Обработано входных ЭС - " + all_cnt.ToString() + " штук, в папке \r\n" + out_arch_data[0].get_out_path() + 
                " \r\nбыло выложено - " + out_arch_data.Count.ToString() + " архивов:\r\n";

            // Numbers archives from 1, with each line's text supplied by get_text_info.
            for (int i=0;i< out_arch_data.Count;i++)
            {
                ms += "   " + (i+1).ToString() + ". " + out_arch_data[i].get_text_info();
            }

            ms += "\r\nСведения по содержимому архивов приведены без учета файлов УКЭП.";

            ms += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();


            // With the notifier off, the body is built but neither sent nor queued.
            if (smtpc.noter_on)
            {
                bool is_sended = false;
                // Stays null until the RCSendMail is built just before Send, so the retry queue
                // gets whatever value was reached when the exception occurred.
                RCSendMail smail = null;
                string to_s = "";

                try
                {
                    MailMessage mail = new MailMessage();
                    SmtpClient SmtpServer = new SmtpClient();

                    SmtpServer.Port = smtpc.smtp_port;
                    SmtpServer.EnableSsl = smtpc.enable_ssl;
                    SmtpServer.Host = smtpc.smtp_host;
                    SmtpServer.Timeout = smtpc.time_out_ms;
                    SmtpServer.DeliveryMethod = SmtpDeliveryMethod.Network;

                    // A blank login switches to the process's default credentials instead of an
                    // explicit user and password.
                    if (smtpc.user_name_login.Trim() != "")
                    {
                        SmtpServer.UseDefaultCredentials = false;
                        SmtpServer.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                    {
                        SmtpServer.UseDefaultCredentials = true;
                    }

                    // The notification's own to_addr, when non-blank, replaces the config's
                    // default recipient list entirely rather than adding to it.
                    to_s = smtpc.user_to;
                    if (to_addr.Trim() != "")
                    {
                        to_s = to_addr;
                    }

                    mail.From = new MailAddress(smtpc.user_from);

                    List<string> l_to = null;
                    // The recipient string is split into separate addresses; each is parsed by
                    // MailAddress, so one malformed entry throws and sends nothing.
                    base_utils.extract_to_list(to_s, out l_to);

                    for (int i = 0; i < l_to.Count; i++)
                    {
                        mail.To.Add(new MailAddress(l_to[i]));
                    }

                    // Default subject, replaced by to_subj when it is non-blank.
                    mail.Subject = "SVK_Client_notification";

                    if (to_subj.Trim() != "")
                    {
                        mail.Subject = to_subj;
                    }

                    mail.Body = ms;
                    mail.BodyEncoding = System.Text.Encoding.UTF8;
                    mail.SubjectEncoding = System.Text.Encoding.UTF8;


                    // The text logged on success names the recipients and the sub-type's display
                    // string; it is also stored in the RCSendMail for a later retry.
                    string ss = "На адрес(а) " + to_s + " направлено уведомление \"" + sub_type_to_str(not_sub_type) + "\"";

                    // Built before Send so that a failed send has a message ready for the retry
                    // queue; it is given to_subj as stored, even when blank.
                    smail = new RCSendMail(ms, to_subj, to_s, ss, name, smtpc);

                    SmtpServer.Send(mail);

                    // Set only after Send returns, so any exception from configuration, address
                    // parsing or sending leaves it false.
                    is_sended = true;

                    SmtpServer.Dispose();

                    REvent ev = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, ss);
                    ev.log();
                }
                catch (SystemException se)
                {
                    RexBaseException be = new RexBaseException(se);
                }
                catch (Exception e)
                {
                    RexBaseException be = new RexBaseException(e.Message, e.Message, true, false);

                }

                // On failure the message is handed to the global RCSendMail queue and a
                // system-level warning names this notification and its recipients.
                if (!is_sended)
                {
                    RCSendMail.add_global_queue(smail);

                    REvent ev = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                         "Ошибка отправки email уведомления '" + this.name + "' пользователю " + to_s);

                    ev.log();
                }
            }
        }

        /// <summary>
        /// Reports one exception's message, stating that the files present at that time were
        /// reserved on the server. The send path matches try_send_out_arch_info.
        /// </summary>
        public void try_send_notify_out_err_msg_file(RCSmtpNoterConfig smtpc, Exception exc)
        {
            string ms = "Уважаемый сотрудник банка, данное уведомление сформировано по результатам формирования на отправку архивов по \"4936\".\r\n" +
                "При обработке файлов на отправку возникла ошибка, вследствие чего все находивщиеся в момент файлы были зарезервированы на сервере.\r\n";

            ms += "Текст исключения: "+ exc.Message+"\r\n";
            ms += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();

            if (smtpc.noter_on)
            {
                bool is_sended = false;
                RCSendMail smail = null;
                string to_s = "";

                try
                {
                    MailMessage mail = new MailMessage();
                    SmtpClient SmtpServer = new SmtpClient();

                    SmtpServer.Port = smtpc.smtp_port;
                    SmtpServer.EnableSsl = smtpc.enable_ssl;
                    SmtpServer.Host = smtpc.smtp_host;
                    SmtpServer.Timeout = smtpc.time_out_ms;
                    SmtpServer.DeliveryMethod = SmtpDeliveryMethod.Network;

                    if (smtpc.user_name_login.Trim() != "")
                    {
                        SmtpServer.UseDefaultCredentials = false;
                        SmtpServer.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                    {
                        SmtpServer.UseDefaultCredentials = true;
                    }

                    to_s = smtpc.user_to;
                    if (to_addr.Trim() != "")
                    {
                        to_s = to_addr;
                    }

                    mail.From = new MailAddress(smtpc.user_from);

                    List<string> l_to = null;
                    base_utils.extract_to_list(to_s, out l_to);

                    for (int i = 0; i < l_to.Count; i++)
                    {
                        mail.To.Add(new MailAddress(l_to[i]));
                    }

                    mail.Subject = "SVK_Client_notification";

                    if (to_subj.Trim() != "")
                    {
                        mail.Subject = to_subj;
                    }

                    mail.Body = ms;
                    mail.BodyEncoding = System.Text.Encoding.UTF8;
                    mail.SubjectEncoding = System.Text.Encoding.UTF8;

                    string ss = "На адрес(а) " + to_s + " направлено уведомление \"" + sub_type_to_str(not_sub_type) + "\"";
                    smail = new RCSendMail(ms, to_subj, to_s, ss, name, smtpc);

                    SmtpServer.Send(mail);


                    is_sended = true;

                    SmtpServer.Dispose();

                    REvent ev = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, ss);
                    ev.log();
                }
                catch (SystemException se)
                {
                    RexBaseException be = new RexBaseException(se);
                }
                catch (Exception e)
                {
                    RexBaseException be = new RexBaseException(e.Message, e.Message, true, false);

                }

                if (!is_sended)
                {
                    RCSendMail.add_global_queue(smail);

                    REvent ev = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                         "Ошибка отправки email уведомления '" + this.name + "' пользователю " + to_s);

                    ev.log();
                }
            }
        }


        /// <summary>
        /// Expects err_file_names to be indexed in parallel with err_messages, and at least as
        /// long. An empty name means no file is shown for that entry.
        /// </summary>
        public void try_send_notify_out_err_msg_file(RCSmtpNoterConfig smtpc,List<string> err_file_names,List<string> err_messages,string backup_dir)
        {
            string ms = "Уважаемый сотрудник банка, данное уведомление сформировано по результатам формирования на отправку архивов по \"4936\".\r\n" +
                "При обработке файлов на отправку было отклонено "+ err_messages.Count.ToString() + " файлов:\r\n";


            // Counts entries that had a file name. E.g. names ["a.xml", "", "b.xml"] give lines
            // "1. a.xml: …", "2. …", "3. b.xml: …" and a moved_cnt of 2.
            int moved_cnt = 0;

            for (int i=0;i< err_messages.Count;i++)
            {
                ms += "   "+ (i+1).ToString() + ". ";

                if (err_file_names[i] != "")
                {
                    ms += err_file_names[i] + ": ";
                    moved_cnt++;
                }

                ms += err_messages[i]+"\r\n" ;
            }

            // The moved-files sentence appears only when at least one named file exists and a
            // backup folder was supplied.
            if (moved_cnt > 0 && backup_dir != "")
            {
                ms += "\r\n" + moved_cnt.ToString() + " файлов было перенесено в папку " + backup_dir + "\r\n";
            }

            ms += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();

            // Same send, fallback-queue and logging sequence as the other two send methods.
            if (smtpc.noter_on)
            {
                bool is_sended = false;
                RCSendMail smail = null;
                string to_s = "";

                try
                {
                    MailMessage mail = new MailMessage();
                    SmtpClient SmtpServer = new SmtpClient();

                    SmtpServer.Port = smtpc.smtp_port;
                    SmtpServer.EnableSsl = smtpc.enable_ssl;
                    SmtpServer.Host = smtpc.smtp_host;
                    SmtpServer.Timeout = smtpc.time_out_ms;
                    SmtpServer.DeliveryMethod = SmtpDeliveryMethod.Network;

                    if (smtpc.user_name_login.Trim() != "")
                    {
                        SmtpServer.UseDefaultCredentials = false;
                        SmtpServer.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                    {
                        SmtpServer.UseDefaultCredentials = true;
                    }

                    to_s = smtpc.user_to;
                    if (to_addr.Trim() != "")
                    {
                        to_s = to_addr;
                    }

                    mail.From = new MailAddress(smtpc.user_from);

                    List<string> l_to = null;
                    base_utils.extract_to_list(to_s, out l_to);

                    for (int i = 0; i < l_to.Count; i++)
                    {
                        mail.To.Add(new MailAddress(l_to[i]));
                    }

                    mail.Subject = "SVK_Client_notification";

                    if (to_subj.Trim() != "")
                    {
                        mail.Subject = to_subj;
                    }

                    mail.Body = ms;
                    mail.BodyEncoding = System.Text.Encoding.UTF8;
                    mail.SubjectEncoding = System.Text.Encoding.UTF8;

                    string ss = "На адрес(а) " + to_s + " направлено уведомление \"" + sub_type_to_str(not_sub_type) + "\"";
                    smail = new RCSendMail(ms, to_subj, to_s, ss, name, smtpc);

                    SmtpServer.Send(mail);


                    is_sended = true;

                    SmtpServer.Dispose();

                    REvent ev = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, ss);
                    ev.log();
                }
                catch (SystemException se)
                {
                    RexBaseException be = new RexBaseException(se);
                }
                catch (Exception e)
                {
                    RexBaseException be = new RexBaseException(e.Message, e.Message, true, false);

                }

                if (!is_sended)
                {
                    RCSendMail.add_global_queue(smail);

                    REvent ev = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                         "Ошибка отправки email уведомления '" + this.name + "' пользователю " + to_s);

                    ev.log();
                }
            }
        }


        /// <summary>
        /// A fixed sentinel value returns before parsing, leaving every field as it was.
        /// </summary>
        public override void  unpack_from_xml(string _xml_data)
        {
            if (_xml_data == "aaaaaaaaa")
            {
                return;
            }

            XmlDocument doc = new XmlDocument();

            StringReader sr = new StringReader(_xml_data);

            doc.Load(sr);

            // Takes the first RCNotify4936 element anywhere in the document. When there is none,
            // the indexer yields null and the fields keep their current values.
            XmlNode root_node = doc.GetElementsByTagName("RCNotify4936")[0];

            if (root_node == null)
            {
                return;
            }

            // Elements are matched by name, and unknown names are skipped, so the element order
            // written by get_xml_val does not matter.
            for (int i = 0; i < root_node.ChildNodes.Count; i++)
            {
                XmlElement ell = (XmlElement)(root_node).ChildNodes[i];
                string s_value = ell.InnerText;

                if (ell.Name == "not_sub_type")
                {
                    // Int32.Parse throws on non-numeric text, and the number is cast without a
                    // range check.
                    not_sub_type = (RCNotify4936Type)Int32.Parse (s_value);
                }

                if (ell.Name == "to")
                {
                    to_addr = s_value;
                }

                if (ell.Name == "subj")
                {
                    to_subj = s_value;
                }

                if (ell.Name == "delay_period_min")
                {
                    // TryParse writes 0 on failure, so unparsable text such as "x" sets
                    // delay_period_min to 0 rather than keeping 2.
                    Int32.TryParse(s_value.Trim(),out delay_period_min);
                }

            }
        }

        /// <summary>
        /// Display strings used in log text and as list entries. Any other enum value returns an
        /// empty string.
        /// </summary>
        public static String sub_type_to_str(RCNotify4936Type _nt)
        {
            if (_nt == RCNotify4936Type.NOTIFY_KYC_OUT_CHECK_ERROR)
            {
                return "Ошибка обработки исходящих";
            }

            if (_nt == RCNotify4936Type.NOTIFY_KYC_OUT_REPORT)
            {
                return "Отправка отчетности";
            }

            return "";
        }

        /// <summary>
        /// Order is error first, then report; sub_type_from_str maps these same strings back.
        /// </summary>
        public static List<string> enum_all_sub_types_to_strlist()
        {
            List<string> ret = new List<string> {
                sub_type_to_str(RCNotify4936Type.NOTIFY_KYC_OUT_CHECK_ERROR),
                sub_type_to_str(RCNotify4936Type.NOTIFY_KYC_OUT_REPORT)
            };

            return ret;
        }

        /// <summary>
        /// Matches the exact display strings. Any other input, including an empty string, falls
        /// back to NOTIFY_KYC_OUT_REPORT.
        /// </summary>
        public static RCNotify4936Type sub_type_from_str(string _st)
        {
            if (_st == sub_type_to_str(RCNotify4936Type.NOTIFY_KYC_OUT_CHECK_ERROR))
            {
                return RCNotify4936Type.NOTIFY_KYC_OUT_CHECK_ERROR;
            }

            if (_st == sub_type_to_str(RCNotify4936Type.NOTIFY_KYC_OUT_REPORT))
            {
                return RCNotify4936Type.NOTIFY_KYC_OUT_REPORT;
            }

            return RCNotify4936Type.NOTIFY_KYC_OUT_REPORT;
        }
    }
}
