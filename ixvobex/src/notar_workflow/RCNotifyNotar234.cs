/*
 * Holds one configured email notification for the notary request flow: a sub-type chosen from four
 * kinds, plus the recipient, subject and name fields inherited from RCNotify. The settings persist
 * through get_xml_val and unpack_from_xml. The static helpers turn sub-types into display labels
 * and back, so a label list can drive a selector and the chosen label can be stored as the enum.
 * Each send_on_* method builds a plain-text body from its input, then sends it at once through a
 * fresh SmtpClient configured from an RCSmtpNoterConfig. A failed send is logged, and the
 * RCSendMail built from the same data is passed to RCSendMail.add_global_queue.
 */
using ixvobex;
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;


namespace notar_workflow
{
    /// <summary>
    /// Adds only not_sub_type to the inherited state. get_xml_val and every send method call Trim
    /// on to_addr and to_subj, so those must not be null when they run.
    /// </summary>
    public class RCNotifyNotar234 : RCNotify
    {
        /// <summary>
        /// Both constructors overwrite this initial value. IN_INFO is also what sub_type_from_str
        /// returns for a label it does not recognise.
        /// </summary>
        public RCNotifyNotar234Type not_sub_type = RCNotifyNotar234Type.NOTIFY_NOTAR_234_IN_INFO;

        /// <summary>
        /// Passes this flow's fixed RCNotifyType to the base, along with the given id and name, and
        /// then stores the sub-type.
        /// </summary>
        public RCNotifyNotar234(string _name, int _id, RCNotifyNotar234Type _not_sub_type) : base(RCNotifyType.NOTIFY_TYPE_NOTAR_234, false, _id, _name)
        {
            not_sub_type = _not_sub_type;
        }

        /// <summary>
        /// The base constructor copies the inherited state. The sub-type is an enum value, so it is
        /// assigned directly.
        /// </summary>
        public RCNotifyNotar234(RCNotifyNotar234 _other) : base(_other)
        {
            not_sub_type = _other.not_sub_type;
        }

        /// <summary>
        /// Returns a constant index for this override. Nothing in this class reads it.
        /// </summary>
        public override int get_tab_panel_index()
        {
            return 22;
        }
        /// <summary>
        /// The Russian flow title begins get_default_subject and appears in quotes in the first
        /// line of every email body built below.
        /// </summary>
        public string get_flow_name()
        {
            return "Запросы Нотариата, 234-ФЗ (СМЭВ)";
        }

        /// <summary>
        /// Writes the settings as a small XML fragment that unpack_from_xml reads back. The to and
        /// subj elements are written only when non-blank after Trim, and their text is escaped with
        /// xml_utils.str_to_xml. not_sub_type is always written. With a blank address and subject,
        /// the fragment holds only not_sub_type, and reading it back leaves to_addr and to_subj at
        /// whatever the instance already had.
        /// </summary>
        public override String get_xml_val()
        {
            String res_val = "<RCNotifyNotar234>\r\n";

            if (to_addr.Trim() != "")
            {
                res_val += "<to>";
                res_val += xml_utils.str_to_xml(to_addr);
                res_val += "</to>\r\n";
            }

            if (to_subj.Trim() != "")
            {
                res_val += "<subj>";
                res_val += xml_utils.str_to_xml(to_subj);
                res_val += "</subj>\r\n";
            }

            // Stored as the enum's integer value rather than its label, so the saved data does not
            // depend on the texts in sub_type_to_str.
            res_val += "<not_sub_type>";
            res_val += ((int)not_sub_type).ToString();
            res_val += "</not_sub_type>";


            res_val += "</RCNotifyNotar234>\r\n";

            return res_val;
        }


        /// <summary>
        /// Maps each of the four sub-types to its Russian label. sub_type_from_str matches against
        /// these same texts, so editing a label changes both directions at once.
        /// </summary>
        public static string sub_type_to_str(RCNotifyNotar234Type _nt)
        {
            if (_nt == RCNotifyNotar234Type.NOTIFY_NOTAR_234_IN_ERR)
                return "Ошибка обработки входящих запросов";

            if (_nt == RCNotifyNotar234Type.NOTIFY_NOTAR_234_OUT_ERR)
                return "Ошибка отправки исходящих ответов";

            if (_nt == RCNotifyNotar234Type.NOTIFY_NOTAR_234_IN_INFO)
                return "Прием новых запросов";

            if (_nt == RCNotifyNotar234Type.NOTIFY_NOTAR_234_OUT_INFO)
                return "Формирование и отправка ответа";

            // Any value outside the four gives an empty string. get_default_subject would then end
            // in ", ".
            return "";
        }

        /// <summary>
        /// Returns the labels in the order IN_ERR, IN_INFO, OUT_ERR, OUT_INFO. Callers should
        /// convert a chosen entry back through sub_type_from_str rather than by list position,
        /// because nothing here ties positions to enum values.
        /// </summary>
        public static List<string> enum_all_sub_types_to_strlist()
        {
            List<string> res_lst = new List<string>
            {
                sub_type_to_str(RCNotifyNotar234Type.NOTIFY_NOTAR_234_IN_ERR),
                sub_type_to_str(RCNotifyNotar234Type.NOTIFY_NOTAR_234_IN_INFO),
                sub_type_to_str(RCNotifyNotar234Type.NOTIFY_NOTAR_234_OUT_ERR),
                sub_type_to_str(RCNotifyNotar234Type.NOTIFY_NOTAR_234_OUT_INFO)
            };

            return res_lst;
        }


        /// <summary>
        /// Reverses sub_type_to_str by exact, case-sensitive comparison against each label in turn.
        /// Any text that matches none of them, including an empty string, gives IN_INFO, so a
        /// misspelt label looks the same as a real IN_INFO choice.
        /// </summary>
        public static RCNotifyNotar234Type sub_type_from_str(String _st)
        {
            if (_st == sub_type_to_str(RCNotifyNotar234Type.NOTIFY_NOTAR_234_IN_ERR))
                return RCNotifyNotar234Type.NOTIFY_NOTAR_234_IN_ERR;

            if (_st == sub_type_to_str(RCNotifyNotar234Type.NOTIFY_NOTAR_234_IN_INFO))
                return RCNotifyNotar234Type.NOTIFY_NOTAR_234_IN_INFO;

            if (_st == sub_type_to_str(RCNotifyNotar234Type.NOTIFY_NOTAR_234_OUT_ERR))
                return RCNotifyNotar234Type.NOTIFY_NOTAR_234_OUT_ERR;

            if (_st == sub_type_to_str(RCNotifyNotar234Type.NOTIFY_NOTAR_234_OUT_INFO))
                return RCNotifyNotar234Type.NOTIFY_NOTAR_234_OUT_INFO;

            return RCNotifyNotar234Type.NOTIFY_NOTAR_234_IN_INFO;
        }

        /// <summary>
        /// Joins the flow title and the sub-type label with ", ". The send methods in this class do
        /// not call it; they use to_subj or a fixed text instead.
        /// </summary>
        public override String get_default_subject()
        {
            return get_flow_name() + ", " + sub_type_to_str(not_sub_type);
        }

        /// <summary>
        /// Restores settings written by get_xml_val. It uses the first element named
        /// RCNotifyNotar234 anywhere in the document; if there is none, the indexer yields null and
        /// the method returns with nothing changed. Each child is cast to XmlElement, so the
        /// fragment must hold only element children. Unknown tags are skipped, and a repeated tag
        /// overwrites the earlier one. Malformed XML (from Load) or a non-integer not_sub_type
        /// (from int.Parse) throws out of this method, possibly after earlier children were already
        /// applied.
        /// </summary>
        public override void unpack_from_xml(String _xml_data)
        {
            // This exact literal counts as no data. The method returns before parsing and leaves
            // every field untouched.
            if (_xml_data == "aaaaaaaaa")
                return;

            XmlDocument doc = new XmlDocument();

            StringReader sread = new StringReader(_xml_data);

            doc.Load(sread);

            XmlNode xmlnd = doc.GetElementsByTagName("RCNotifyNotar234")[0];

            if (xmlnd == null)
                return;

            // Only the tags that are present are applied. A field whose tag is missing keeps its
            // current value.
            for (int i = 0; i < xmlnd.ChildNodes.Count; ++i)
            {
                XmlElement xe = (XmlElement)xmlnd.ChildNodes[i];
                String val = xe.InnerText;

                if (xe.Name == "to")
                {
                    to_addr = val;
                }

                if (xe.Name == "subj")
                {
                    to_subj = val;
                }

                if (xe.Name == "not_sub_type")
                {
                    // The cast accepts any integer, not just the four defined values. A value
                    // outside them later gives an empty label from sub_type_to_str.
                    this.not_sub_type = (RCNotifyNotar234Type)int.Parse(val);
                }

            }

        }


        /// <summary>
        /// Reports responses prepared for, or completed by, sending. It returns without doing
        /// anything when the list is empty or smtpc.noter_on is false. first_phaze chooses which of
        /// the two header texts is used, and it is also passed as the first argument to
        /// get_full_es_info, so one list can be described differently at each stage.
        /// </summary>
        public void send_on_out_response_sent(RCSmtpNoterConfig smtpc, List<EsNot234SmevData> out_responses, bool first_phaze)
        {
            if (out_responses.Count == 0)
                return;

            if (!smtpc.noter_on)
                return;

            bool send_ok = false;
            String mess = "";

            if (first_phaze)
            {
                mess += "      Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки на отправку новых ответов по потоку \"" +
                this.get_flow_name() + "\".\r\n";

                // For example, three responses give a line ending in "- 3:", followed by entries
                // numbered 1) to 3).
                mess += "      Выложено на отправку для адаптера Минкомсвязи сообщений - " + out_responses.Count.ToString() + ":\r\n\r\n";
            }
            else
            {
                mess += "      Уважаемый сотрудник банка, данное уведомление сформировано в результате отправки сообщений-ответов по потоку \"" +
                this.get_flow_name() + "\".\r\n";


                mess += "      Следующие сообщения-ответы были отправлены (переложены в /out/sent..) адаптером Минкомсвязи: \r\n\r\n";

            }

            // Each entry is numbered from 1 and followed by a separator line and a blank line.
            for (int i = 0; i < out_responses.Count; ++i)
            {
                mess += "    " + (i + 1).ToString() + ") " + out_responses[i].get_full_es_info(first_phaze, true) + "\r\n";
                mess += "===========================================================================\r\n\r\n";
            }

            // DateTime.Now.ToString gives local time in the current culture's format, so the
            // footer's text depends on the host settings.
            mess += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();

            // send_mail stays null until it is built inside the try. If anything fails before that
            // point, null is what reaches add_global_queue.
            RCSendMail send_mail = null;
            String adr_to = "";

            // Every step from client setup to Send is inside one try. A bad host, a malformed
            // address or a rejected login is logged as a warning here instead of reaching the
            // caller.
            try
            {

                System.Net.Mail.MailMessage msg = new System.Net.Mail.MailMessage();

                // A new client is created for each call and configured only from smtpc. Timeout is
                // in milliseconds and bounds the synchronous Send below.
                System.Net.Mail.SmtpClient smtp_client = new System.Net.Mail.SmtpClient();
                smtp_client.Port = smtpc.smtp_port;
                smtp_client.EnableSsl = smtpc.enable_ssl;
                smtp_client.Host = smtpc.smtp_host;
                smtp_client.Timeout = smtpc.time_out_ms;
                smtp_client.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;

                // A non-blank login switches to explicit credentials; otherwise the process's
                // default credentials are used. user_name_login must not be null, because it is
                // trimmed.
                if (smtpc.user_name_login.Trim() != "")
                {
                    smtp_client.UseDefaultCredentials = false;
                    smtp_client.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                }
                else
                {
                    smtp_client.UseDefaultCredentials = true;
                }

                // A non-blank to_addr on this notification replaces the configured user_to
                // entirely rather than adding to it.
                adr_to = smtpc.user_to;
                if (to_addr.Trim() != "")
                    adr_to = to_addr;
                msg.From = new System.Net.Mail.MailAddress(smtpc.user_from);
                List<String> l_to_addr = null;

                // extract_to_list fills l_to_addr from adr_to. Each entry becomes a MailAddress,
                // whose constructor throws FormatException for a malformed address, which ends in
                // the catch below.
                base_utils.extract_to_list(adr_to, out l_to_addr);

                for (int i = 0; i < l_to_addr.Count; ++i)
                {
                    msg.To.Add(new System.Net.Mail.MailAddress(l_to_addr[i]));
                }

                // The subject is a fixed text unless to_subj is non-blank. get_default_subject is
                // not used here.
                msg.Subject = "SVK_Client_notification";
                if (to_subj.Trim() != "")
                    msg.Subject = to_subj;
                msg.Body = mess;
                // UTF-8 is set for both body and subject because both carry Cyrillic text.
                msg.BodyEncoding = Encoding.UTF8;
                msg.SubjectEncoding = Encoding.UTF8;

                String msg_tolog = "На адрес(а) " + adr_to + " направлено уведомление \"" + this.name + "\"";
                // Built before Send, so that if Send throws, the queued item already holds the
                // full body and recipient list. It receives to_subj unchanged, not the defaulted
                // msg.Subject.
                send_mail = new RCSendMail(mess, to_subj, adr_to, msg_tolog, this.name, smtpc);

                smtp_client.Send(msg);
                // send_ok is set straight after Send. A failure in Dispose or the info log that
                // follows is still logged as a warning, but the mail is not queued a second time.
                send_ok = true;

                smtp_client.Dispose();
                new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, msg_tolog).log();

            }
            catch (Exception e1)
            {
                // The short title names the notification. The detailed text adds adr_to and the
                // exception message; adr_to is still empty if the failure came before it was
                // assigned.
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + this.name + "'",
                        "Ошибка отправки email уведомления '" + this.name + "' пользователю " + adr_to + "\r\n" + e1.Message).log();
            }

            // Only a run where Send did not complete reaches this call.
            if (!send_ok)
                RCSendMail.add_global_queue(send_mail);
        }

        /// <summary>
        /// Reports an exception raised while preparing outgoing responses. With no list to check,
        /// only noter_on can stop the mail. The transport steps match send_on_out_response_sent.
        /// </summary>
        public void send_on_out_exception_error(RCSmtpNoterConfig smtpc, Exception e1)
        {
            if (!smtpc.noter_on)
                return;

            bool send_ok = false;
            String mess = "";


            mess += "      Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки на отправку новых ответов по потоку \"" +
            this.get_flow_name() + "\".\r\n";


            mess += "      При обработке файлов возникла ошибка: \r\n";

            mess += "Текст исключения: " + e1.Message + "\r\n";
            // e1.ToString() adds the exception type, inner exceptions and stack trace after the
            // short message on the line above.
            mess += "Полные данные об исключении: " + e1.ToString() + "\r\n";

            mess += "===========================================================================\r\n";
            mess += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();

            RCSendMail send_mail = null;
            String adr_to = "";

            try
            {

                System.Net.Mail.MailMessage msg = new System.Net.Mail.MailMessage();

                // The client setup, credential choice and recipient rule are the same as in
                // send_on_out_response_sent.
                System.Net.Mail.SmtpClient smtp_client = new System.Net.Mail.SmtpClient();
                smtp_client.Port = smtpc.smtp_port;
                smtp_client.EnableSsl = smtpc.enable_ssl;
                smtp_client.Host = smtpc.smtp_host;
                smtp_client.Timeout = smtpc.time_out_ms;
                smtp_client.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;

                if (smtpc.user_name_login.Trim() != "")
                {
                    smtp_client.UseDefaultCredentials = false;
                    smtp_client.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                }
                else
                {
                    smtp_client.UseDefaultCredentials = true;
                }

                adr_to = smtpc.user_to;
                if (to_addr.Trim() != "")
                    adr_to = to_addr;
                msg.From = new System.Net.Mail.MailAddress(smtpc.user_from);
                List<String> l_to_addr = null;

                base_utils.extract_to_list(adr_to, out l_to_addr);

                for (int i = 0; i < l_to_addr.Count; ++i)
                {
                    msg.To.Add(new System.Net.Mail.MailAddress(l_to_addr[i]));
                }

                msg.Subject = "SVK_Client_notification";
                if (to_subj.Trim() != "")
                    msg.Subject = to_subj;
                msg.Body = mess;
                msg.BodyEncoding = Encoding.UTF8;
                msg.SubjectEncoding = Encoding.UTF8;

                String msg_tolog = "На адрес(а) " + adr_to + " направлено уведомление \"" + this.name + "\"";
                // The queued copy carries the exception text, so a later retry reports the same
                // failure.
                send_mail = new RCSendMail(mess, to_subj, adr_to, msg_tolog, this.name, smtpc);

                smtp_client.Send(msg);
                send_ok = true;

                smtp_client.Dispose();
                new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, msg_tolog).log();

            }
            catch (Exception e1_1)
            {
                // The catch variable is named e1_1 because the parameter e1 is still in scope and
                // C# rejects a local with the same name. This logs the send failure, not the
                // original e1.
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + this.name + "'",
                        "Ошибка отправки email уведомления '" + this.name + "' пользователю " + adr_to + "\r\n" + e1_1.Message).log();
            }

            if (!send_ok)
                RCSendMail.add_global_queue(send_mail);
        }

        /// <summary>
        /// Reports per-file errors from output processing, one numbered line per get_long_message.
        /// There is no empty-list check, so with noter_on set, an empty list still sends a mail
        /// that states zero errors.
        /// </summary>
        public void send_on_out_response_errors(RCSmtpNoterConfig smtpc, List<REventRuleFileError> out_file_errors)
        {
            if (!smtpc.noter_on)
                return;

            bool send_ok = false;
            String mess = "";


            mess += "      Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки на отправку новых ответов по потоку \"" +
            this.get_flow_name() + "\".\r\n";


            mess += "      При обработке файлов возникло ошибок - " + out_file_errors.Count.ToString() + ":\r\n";

            for (int i = 0; i < out_file_errors.Count; ++i)
            {
                mess += "    " + (i + 1).ToString() + ") " + out_file_errors[i].get_long_message() + "\r\n";
            }

            mess += "===========================================================================\r\n";
            mess += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();

            RCSendMail send_mail = null;
            String adr_to = "";

            try
            {

                System.Net.Mail.MailMessage msg = new System.Net.Mail.MailMessage();

                // Transport steps are identical to the earlier send methods. A failure is logged
                // and then queued through add_global_queue.
                System.Net.Mail.SmtpClient smtp_client = new System.Net.Mail.SmtpClient();
                smtp_client.Port = smtpc.smtp_port;
                smtp_client.EnableSsl = smtpc.enable_ssl;
                smtp_client.Host = smtpc.smtp_host;
                smtp_client.Timeout = smtpc.time_out_ms;
                smtp_client.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;

                if (smtpc.user_name_login.Trim() != "")
                {
                    smtp_client.UseDefaultCredentials = false;
                    smtp_client.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                }
                else
                {
                    smtp_client.UseDefaultCredentials = true;
                }

                adr_to = smtpc.user_to;
                // The per-notification address overrides smtpc.user_to here as well.
                if (to_addr.Trim() != "")
                    adr_to = to_addr;
                msg.From = new System.Net.Mail.MailAddress(smtpc.user_from);
                List<String> l_to_addr = null;

                base_utils.extract_to_list(adr_to, out l_to_addr);

                for (int i = 0; i < l_to_addr.Count; ++i)
                {
                    msg.To.Add(new System.Net.Mail.MailAddress(l_to_addr[i]));
                }

                msg.Subject = "SVK_Client_notification";
                if (to_subj.Trim() != "")
                    msg.Subject = to_subj;
                msg.Body = mess;
                msg.BodyEncoding = Encoding.UTF8;
                msg.SubjectEncoding = Encoding.UTF8;

                String msg_tolog = "На адрес(а) " + adr_to + " направлено уведомление \"" + this.name + "\"";
                send_mail = new RCSendMail(mess, to_subj, adr_to, msg_tolog, this.name, smtpc);

                smtp_client.Send(msg);
                send_ok = true;

                smtp_client.Dispose();
                new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, msg_tolog).log();

            }
            catch (Exception e1)
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + this.name + "'",
                        "Ошибка отправки email уведомления '" + this.name + "' пользователю " + adr_to + "\r\n" + e1.Message).log();
            }

            if (!send_ok)
                RCSendMail.add_global_queue(send_mail);
        }


        /// <summary>
        /// Reports newly received requests. Unlike send_on_out_response_sent, it does not check for
        /// an empty list, so with noter_on set, a list of zero still sends a mail that says zero
        /// were received.
        /// </summary>
        public void send_on_new_request_received(RCSmtpNoterConfig smtpc, List<EsNot234SmevData> in_requests)
        {
            if (!smtpc.noter_on)
                return;

            bool send_ok = false;
            String mess = "";


            mess += "      Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки новых файлов запросов по потоку \"" +
            this.get_flow_name() + "\".\r\n";

            mess += "      Всего принято новых запросов (Request) - " + in_requests.Count.ToString() + ":\r\n\r\n";

            for (int i = 0; i < in_requests.Count; ++i)
            {
                // get_full_es_info always receives true, true here, whatever stage the requests
                // are at.
                mess += "    " + (i + 1).ToString() + ") " + in_requests[i].get_full_es_info(true,true) + "\r\n";
                mess += "===========================================================================\r\n";
            }

            mess += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();

            RCSendMail send_mail = null;
            String adr_to = "";

            try
            {

                System.Net.Mail.MailMessage msg = new System.Net.Mail.MailMessage();

                // Same client setup as the other send methods. The Send below blocks the caller
                // for up to time_out_ms.
                System.Net.Mail.SmtpClient smtp_client = new System.Net.Mail.SmtpClient();
                smtp_client.Port = smtpc.smtp_port;
                smtp_client.EnableSsl = smtpc.enable_ssl;
                smtp_client.Host = smtpc.smtp_host;
                smtp_client.Timeout = smtpc.time_out_ms;
                smtp_client.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;

                if (smtpc.user_name_login.Trim() != "")
                {
                    smtp_client.UseDefaultCredentials = false;
                    smtp_client.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                }
                else
                {
                    smtp_client.UseDefaultCredentials = true;
                }

                adr_to = smtpc.user_to;
                if (to_addr.Trim() != "")
                    adr_to = to_addr;
                msg.From = new System.Net.Mail.MailAddress(smtpc.user_from);
                List<String> l_to_addr = null;

                base_utils.extract_to_list(adr_to, out l_to_addr);

                for (int i = 0; i < l_to_addr.Count; ++i)
                {
                    msg.To.Add(new System.Net.Mail.MailAddress(l_to_addr[i]));
                }

                msg.Subject = "SVK_Client_notification";
                if (to_subj.Trim() != "")
                    msg.Subject = to_subj;
                msg.Body = mess;
                msg.BodyEncoding = Encoding.UTF8;
                msg.SubjectEncoding = Encoding.UTF8;

                String msg_tolog = "На адрес(а) " + adr_to + " направлено уведомление \"" + this.name + "\"";
                // As elsewhere, the retry item is built from the raw to_subj, so a blank subject
                // stays blank in the queued copy.
                send_mail = new RCSendMail(mess, to_subj, adr_to, msg_tolog, this.name, smtpc);

                smtp_client.Send(msg);
                send_ok = true;

                smtp_client.Dispose();
                new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, msg_tolog).log();

            }
            catch (Exception e1)
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + this.name + "'",
                        "Ошибка отправки email уведомления '" + this.name + "' пользователю " + adr_to + "\r\n" + e1.Message).log();
            }

            if (!send_ok)
                RCSendMail.add_global_queue(send_mail);
        }

        /// <summary>
        /// Reports responses marked as rejected while the adapter's incoming folder was processed.
        /// It has no count line and no empty-list check; each entry is printed with the same fixed
        /// flags as received requests.
        /// </summary>
        public void send_on_rejected_responses(RCSmtpNoterConfig smtpc, List<EsNot234SmevData> rejected)
        {
            if (!smtpc.noter_on)
                return;

            bool send_ok = false;
            String mess = "";


            mess += "      Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки данных по отправленным ответам по потоку \"" +
            this.get_flow_name() + "\".\r\n";

            mess += "      При обработке папки входящих адаптера Минкомсвязи обнаружена информация об ошибках отправки (Reject) по следующим ответам:\r\n\r\n";

            for (int i = 0; i < rejected.Count; ++i)
            {
                // Each rejected entry is numbered from 1 and closed by its own separator line.
                mess += "    " + (i + 1).ToString() + ") " + rejected[i].get_full_es_info(true,true) + "\r\n";
                mess += "===========================================================================\r\n";
            }

            mess += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();

            RCSendMail send_mail = null;
            String adr_to = "";

            try
            {

                System.Net.Mail.MailMessage msg = new System.Net.Mail.MailMessage();

                System.Net.Mail.SmtpClient smtp_client = new System.Net.Mail.SmtpClient();
                smtp_client.Port = smtpc.smtp_port;
                smtp_client.EnableSsl = smtpc.enable_ssl;
                smtp_client.Host = smtpc.smtp_host;
                smtp_client.Timeout = smtpc.time_out_ms;
                smtp_client.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;

                if (smtpc.user_name_login.Trim() != "")
                {
                    smtp_client.UseDefaultCredentials = false;
                    smtp_client.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                }
                else
                {
                    smtp_client.UseDefaultCredentials = true;
                }

                // Recipient selection is the same as before: a non-blank to_addr replaces user_to.
                adr_to = smtpc.user_to;
                if (to_addr.Trim() != "")
                    adr_to = to_addr;
                msg.From = new System.Net.Mail.MailAddress(smtpc.user_from);
                List<String> l_to_addr = null;

                base_utils.extract_to_list(adr_to, out l_to_addr);

                for (int i = 0; i < l_to_addr.Count; ++i)
                {
                    msg.To.Add(new System.Net.Mail.MailAddress(l_to_addr[i]));
                }

                msg.Subject = "SVK_Client_notification";
                if (to_subj.Trim() != "")
                    msg.Subject = to_subj;
                msg.Body = mess;
                msg.BodyEncoding = Encoding.UTF8;
                msg.SubjectEncoding = Encoding.UTF8;

                String msg_tolog = "На адрес(а) " + adr_to + " направлено уведомление \"" + this.name + "\"";
                // The queued copy holds the same body, so a later retry lists the same rejected
                // responses.
                send_mail = new RCSendMail(mess, to_subj, adr_to, msg_tolog, this.name, smtpc);

                smtp_client.Send(msg);
                send_ok = true;

                smtp_client.Dispose();
                new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, msg_tolog).log();

            }
            catch (Exception e1)
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + this.name + "'",
                        "Ошибка отправки email уведомления '" + this.name + "' пользователю " + adr_to + "\r\n" + e1.Message).log();
            }

            if (!send_ok)
                RCSendMail.add_global_queue(send_mail);
        }

        /// <summary>
        /// Reports requests whose incoming envelope could not be processed. For each one it prints
        /// the source path and the error text. get_proc_error_st is read as a member, not called.
        /// </summary>
        public void send_on_in_error_processed(RCSmtpNoterConfig smtpc, List<EsNot234SmevData> requests)
        {
            if (!smtpc.noter_on)
                return;

            bool send_ok = false;
            String mess = "";


            mess += "      Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки новых файлов запросов по потоку \"" +
            this.get_flow_name() + "\".\r\n";


            mess += "      При обработке папки входящих файлов конвертов адаптера Минкомсвязи возникли ошибки обработки файлов запросов (Request):\r\n";

            for (int i = 0; i < requests.Count; ++i)
            {
                // Entries are not separated from each other; a single separator follows the whole
                // list.
                mess += "   " + (i + 1).ToString() + ") Ошибка обработки нового принятого конверта по пути: " + requests[i].get_original_cba_xml_path() + ",\r\n";
                mess += requests[i].get_proc_error_st + "\r\n";
            }

            mess += "===========================================================================\r\n";
            mess += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();

            RCSendMail send_mail = null;
            String adr_to = "";

            try
            {

                System.Net.Mail.MailMessage msg = new System.Net.Mail.MailMessage();

                // Same client and credential setup as the other send methods.
                System.Net.Mail.SmtpClient smtp_client = new System.Net.Mail.SmtpClient();
                smtp_client.Port = smtpc.smtp_port;
                smtp_client.EnableSsl = smtpc.enable_ssl;
                smtp_client.Host = smtpc.smtp_host;
                smtp_client.Timeout = smtpc.time_out_ms;
                smtp_client.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;

                if (smtpc.user_name_login.Trim() != "")
                {
                    smtp_client.UseDefaultCredentials = false;
                    smtp_client.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                }
                else
                {
                    smtp_client.UseDefaultCredentials = true;
                }

                adr_to = smtpc.user_to;
                if (to_addr.Trim() != "")
                    adr_to = to_addr;
                msg.From = new System.Net.Mail.MailAddress(smtpc.user_from);
                List<String> l_to_addr = null;

                base_utils.extract_to_list(adr_to, out l_to_addr);

                for (int i = 0; i < l_to_addr.Count; ++i)
                {
                    msg.To.Add(new System.Net.Mail.MailAddress(l_to_addr[i]));
                }

                msg.Subject = "SVK_Client_notification";
                if (to_subj.Trim() != "")
                    msg.Subject = to_subj;
                msg.Body = mess;
                msg.BodyEncoding = Encoding.UTF8;
                msg.SubjectEncoding = Encoding.UTF8;

                String msg_tolog = "На адрес(а) " + adr_to + " направлено уведомление \"" + this.name + "\"";
                // If Send fails, the queued copy still holds every path and error text gathered
                // above.
                send_mail = new RCSendMail(mess, to_subj, adr_to, msg_tolog, this.name, smtpc);

                smtp_client.Send(msg);
                send_ok = true;

                smtp_client.Dispose();
                new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, msg_tolog).log();

            }
            catch (Exception e1)
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + this.name + "'",
                        "Ошибка отправки email уведомления '" + this.name + "' пользователю " + adr_to + "\r\n" + e1.Message).log();
            }

            if (!send_ok)
                RCSendMail.add_global_queue(send_mail);
        }

        /// <summary>
        /// Reports warnings from the incoming envelope folder, with a count line but no empty-list
        /// check, so zero warnings still send a mail when noter_on is set.
        /// </summary>
        public void send_on_in_warnings(RCSmtpNoterConfig smtpc, List<String> warn_messages)
        {
            if (!smtpc.noter_on)
                return;

            bool send_ok = false;
            String mess = "";


            mess += "      Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки новых файлов запросов по потоку \"" +
            this.get_flow_name() + "\".\r\n";


            // For example, two warnings give "- 2:" followed by entries 1) and 2).
            mess += "      При обработке папки входящих файлов конвертов адаптера Минкомсвязи возникло ошибок - " + warn_messages.Count.ToString() + ":\r\n";

            for (int i = 0; i < warn_messages.Count; ++i)
            {
                // No line break is added after a message. Each string must end with its own line
                // break, or entries run together and the separator joins the last one.
                mess += "   " + (i + 1).ToString() + ") " + warn_messages[i];
            }

            mess += "===========================================================================\r\n";
            mess += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();

            RCSendMail send_mail = null;
            String adr_to = "";

            try
            {

                System.Net.Mail.MailMessage msg = new System.Net.Mail.MailMessage();

                // The transport steps are the same as in the other send methods.
                System.Net.Mail.SmtpClient smtp_client = new System.Net.Mail.SmtpClient();
                smtp_client.Port = smtpc.smtp_port;
                smtp_client.EnableSsl = smtpc.enable_ssl;
                smtp_client.Host = smtpc.smtp_host;
                smtp_client.Timeout = smtpc.time_out_ms;
                smtp_client.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;

                if (smtpc.user_name_login.Trim() != "")
                {
                    smtp_client.UseDefaultCredentials = false;
                    smtp_client.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                }
                else
                {
                    smtp_client.UseDefaultCredentials = true;
                }

                adr_to = smtpc.user_to;
                if (to_addr.Trim() != "")
                    adr_to = to_addr;
                msg.From = new System.Net.Mail.MailAddress(smtpc.user_from);
                List<String> l_to_addr = null;

                base_utils.extract_to_list(adr_to, out l_to_addr);

                for (int i = 0; i < l_to_addr.Count; ++i)
                {
                    msg.To.Add(new System.Net.Mail.MailAddress(l_to_addr[i]));
                }

                msg.Subject = "SVK_Client_notification";
                if (to_subj.Trim() != "")
                    msg.Subject = to_subj;
                msg.Body = mess;
                msg.BodyEncoding = Encoding.UTF8;
                msg.SubjectEncoding = Encoding.UTF8;

                String msg_tolog = "На адрес(а) " + adr_to + " направлено уведомление \"" + this.name + "\"";
                send_mail = new RCSendMail(mess, to_subj, adr_to, msg_tolog, this.name, smtpc);

                smtp_client.Send(msg);
                send_ok = true;

                smtp_client.Dispose();
                new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, msg_tolog).log();

            }
            catch (Exception e1)
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + this.name + "'",
                        "Ошибка отправки email уведомления '" + this.name + "' пользователю " + adr_to + "\r\n" + e1.Message).log();
            }

            if (!send_ok)
                RCSendMail.add_global_queue(send_mail);
        }

        /// <summary>
        /// Reports warnings about already-sent messages. Unlike send_on_in_warnings, it returns on
        /// an empty list before it checks noter_on, and its header ends in a colon with no count
        /// line.
        /// </summary>
        public void send_on_out_warnings(RCSmtpNoterConfig smtpc, List<String> warn_messages)
        {
            if (warn_messages.Count == 0)
                return;

            if (!smtpc.noter_on)
                return;

            bool send_ok = false;
            String mess = "";


            mess += "      Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки данных по отправленным сообщениям по потоку \"" +
            this.get_flow_name() + "\":\r\n";


            for (int i = 0; i < warn_messages.Count; ++i)
            {
                // As in send_on_in_warnings, each message must supply its own line ending.
                mess += "   " + (i + 1).ToString() + ") " + warn_messages[i];
            }

            mess += "===========================================================================\r\n";
            mess += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();

            RCSendMail send_mail = null;
            String adr_to = "";

            try
            {

                System.Net.Mail.MailMessage msg = new System.Net.Mail.MailMessage();

                System.Net.Mail.SmtpClient smtp_client = new System.Net.Mail.SmtpClient();
                smtp_client.Port = smtpc.smtp_port;
                smtp_client.EnableSsl = smtpc.enable_ssl;
                smtp_client.Host = smtpc.smtp_host;
                smtp_client.Timeout = smtpc.time_out_ms;
                smtp_client.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;

                if (smtpc.user_name_login.Trim() != "")
                {
                    smtp_client.UseDefaultCredentials = false;
                    smtp_client.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                }
                else
                {
                    smtp_client.UseDefaultCredentials = true;
                }

                adr_to = smtpc.user_to;
                if (to_addr.Trim() != "")
                    adr_to = to_addr;
                msg.From = new System.Net.Mail.MailAddress(smtpc.user_from);
                List<String> l_to_addr = null;

                // Entries from extract_to_list go through the same MailAddress check, so one
                // malformed address stops the whole send and leads to the queue.
                base_utils.extract_to_list(adr_to, out l_to_addr);

                for (int i = 0; i < l_to_addr.Count; ++i)
                {
                    msg.To.Add(new System.Net.Mail.MailAddress(l_to_addr[i]));
                }

                msg.Subject = "SVK_Client_notification";
                if (to_subj.Trim() != "")
                    msg.Subject = to_subj;
                msg.Body = mess;
                msg.BodyEncoding = Encoding.UTF8;
                msg.SubjectEncoding = Encoding.UTF8;

                String msg_tolog = "На адрес(а) " + adr_to + " направлено уведомление \"" + this.name + "\"";
                send_mail = new RCSendMail(mess, to_subj, adr_to, msg_tolog, this.name, smtpc);

                smtp_client.Send(msg);
                send_ok = true;

                smtp_client.Dispose();
                new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, msg_tolog).log();

            }
            catch (Exception e1)
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + this.name + "'",
                        "Ошибка отправки email уведомления '" + this.name + "' пользователю " + adr_to + "\r\n" + e1.Message).log();
            }

            // As in every send method here, the prepared RCSendMail (or null, if the failure came
            // before it was built) is queued only when Send did not complete.
            if (!send_ok)
                RCSendMail.add_global_queue(send_mail);
        }
    }
}
