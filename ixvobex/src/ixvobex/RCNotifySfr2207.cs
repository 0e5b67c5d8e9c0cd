/*
 * Holds one email notification rule for the SFR 2207 flow and sends the mails that rule produces.
 * The recipient, subject, sub-type and two boolean switches are written by get_xml_val as an
 * element named after the class, and unpack_from_xml reads them back, so both methods must keep
 * the same tag names. Sub-type labels go to and from strings through sub_type_to_str and
 * sub_type_from_str. Each send_on_* method builds a plain-text body from its input and sends it at
 * once through SmtpClient, using the shared RCSmtpNoterConfig. It logs the result with REvent and
 * hands an RCSendMail record to RCSendMail.add_global_queue when the send did not complete. A
 * non-blank to_addr or to_subj on this object takes precedence over the config recipient and the
 * fixed subject.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Text;
using System.Net.Mail;

namespace ixvobex
{
    /// <summary>
    /// Notification rule of kind NOTIFY_TYPE_SFR_2207. Apart from its own three fields, it works on
    /// the inherited to_addr, to_subj and name, which every send method and both XML methods read
    /// or write.
    /// </summary>
    public class RCNotifySfr2207 : RCNotify
    {
        /// <summary>
        /// Defaults to false. get_xml_val stores it as "True" or "False", and unpack_from_xml
        /// restores it with bool.Parse.
        /// </summary>
        public bool send_on_msg_out_state = false;                                      // Отправлять информационное на сообщении - исходящее в состояние - отправлено
        public bool send_on_msg_sent_state = false;                                     // Отправлять информационное на сообщении - исходящее в состояние - отправлено - информация по сообщению - ответу
        /// <summary>
        /// Starts as IN_INFO until a constructor or unpack_from_xml replaces it. It is stored in
        /// XML as its integer value, not its label.
        /// </summary>
        public RCNotifySfr2207Type not_sub_type = RCNotifySfr2207Type.NOTIFY_SFR_2207_IN_INFO;  // Подтип уведомления в рамках потока

        /// <summary>
        /// Passes the fixed NOTIFY_TYPE_SFR_2207 kind and false to the base constructor, together
        /// with the id and name. Both send switches keep their false defaults until set or loaded.
        /// </summary>
        public RCNotifySfr2207(string _name, int _id, RCNotifySfr2207Type _not_sub_type) : base(RCNotifyType.NOTIFY_TYPE_SFR_2207, false, _id, _name)
        {
            not_sub_type = _not_sub_type;
        }

        /// <summary>
        /// Copy constructor. After base(_other) has run, it copies the three fields this subclass
        /// adds, so the new rule carries the same sub-type and switches as _other.
        /// </summary>
        public RCNotifySfr2207(RCNotifySfr2207 _other) : base(_other)
        {
            send_on_msg_out_state = _other.send_on_msg_out_state;
            send_on_msg_sent_state = _other.send_on_msg_sent_state;
            not_sub_type = _other.not_sub_type;
        }

        public override int get_tab_panel_index()
        {
            return 18;
        }

        /// <summary>
        /// Fixed flow title that every send method inserts, in quotes, into the first line of its
        /// mail body.
        /// </summary>
        public string get_flow_name()
        {
            return "СМЭВ, СФР-п.2207, Сведения о движении средств по счетам, открытым в кредитных организациях";
        }

        /// <summary>
        /// Builds the XML by plain string concatenation, in a fixed order. The optional &lt;to&gt;
        /// and &lt;subj&gt; come first, then &lt;not_sub_type&gt;, then the two switches. For
        /// example, with to_addr "  ", blank subject, sub-type OUT_INFO and both switches off, only
        /// the last three elements appear, and their values are the enum integer, "False" and
        /// "False".
        /// </summary>
        public override string get_xml_val()
        {
            string ret = "<RCNotifySfr2207>\r\n";

            // Trim makes a whitespace-only address count as blank, so the tag is left out and
            // unpack_from_xml leaves the current to_addr unchanged. The value goes through
            // xml_utils.str_to_xml before it is inserted.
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

            // The integer form ties saved settings to the enum's numeric values. Renumbering
            // RCNotifySfr2207Type would silently change the meaning of stored rules.
            ret += "<not_sub_type>";
            ret += ((int)not_sub_type).ToString();
            ret += "</not_sub_type>";

            // bool.ToString yields "True" or "False", which bool.Parse in unpack_from_xml accepts.
            ret += "<send_on_msg_out_state>";
            ret += send_on_msg_out_state.ToString();
            ret += "</send_on_msg_out_state>\r\n";

            ret += "<send_on_msg_sent_state>";
            ret += send_on_msg_sent_state.ToString();
            ret += "</send_on_msg_sent_state>\r\n";

            // The closing tag matches nameof(RCNotifySfr2207), which is the name unpack_from_xml
            // searches for.
            ret += "</RCNotifySfr2207>\r\n";
            return ret;
        }

        /// <summary>
        /// Maps each of the four sub-types to its display label, and any other value to an empty
        /// string. The labels also act as keys for sub_type_from_str, so editing one here changes
        /// both directions together.
        /// </summary>
        public static string sub_type_to_str(RCNotifySfr2207Type _nt)
        {
            if (_nt == RCNotifySfr2207Type.NOTIFY_SFR_2207_IN_ERR)
            {
                return "Ошибка обработки входящих запросов";
            }
            else if (_nt == RCNotifySfr2207Type.NOTIFY_SFR_2207_OUT_ERR)
            {
                return "Ошибка отправки исходящих ответов";
            }
            else if (_nt == RCNotifySfr2207Type.NOTIFY_SFR_2207_IN_INFO)
            {
                return "Прием новых запросов";
            }
            else if (_nt == RCNotifySfr2207Type.NOTIFY_SFR_2207_OUT_INFO)
            {
                return "Формирование и отправка ответа";
            }
            return "";
        }

        /// <summary>
        /// Lists the labels in the order IN_ERR, IN_INFO, OUT_ERR, OUT_INFO. A position in this
        /// list is a label order, not the enum's integer value, so convert back through
        /// sub_type_from_str and not by index.
        /// </summary>
        public static List<string> enum_all_sub_types_to_strlist()
        {
            List<string> ret = new List<string>();
            ret.Add(sub_type_to_str(RCNotifySfr2207Type.NOTIFY_SFR_2207_IN_ERR));
            ret.Add(sub_type_to_str(RCNotifySfr2207Type.NOTIFY_SFR_2207_IN_INFO));
            ret.Add(sub_type_to_str(RCNotifySfr2207Type.NOTIFY_SFR_2207_OUT_ERR));
            ret.Add(sub_type_to_str(RCNotifySfr2207Type.NOTIFY_SFR_2207_OUT_INFO));
            
            return ret;
        }

        /// <summary>
        /// Reverse lookup by exact, case-sensitive comparison against each label from
        /// sub_type_to_str. For example, "Прием новых запросов" returns IN_INFO, while the same
        /// text with a trailing space matches nothing.
        /// </summary>
        public static RCNotifySfr2207Type sub_type_from_str(string _st)
        {
            if (_st == sub_type_to_str(RCNotifySfr2207Type.NOTIFY_SFR_2207_IN_ERR))
            {
                return RCNotifySfr2207Type.NOTIFY_SFR_2207_IN_ERR;
            }
            else if (_st == sub_type_to_str(RCNotifySfr2207Type.NOTIFY_SFR_2207_IN_INFO))
            {
                return RCNotifySfr2207Type.NOTIFY_SFR_2207_IN_INFO;
            }
            else if (_st == sub_type_to_str(RCNotifySfr2207Type.NOTIFY_SFR_2207_OUT_ERR))
            {
                return RCNotifySfr2207Type.NOTIFY_SFR_2207_OUT_ERR;
            }
            else if (_st == sub_type_to_str(RCNotifySfr2207Type.NOTIFY_SFR_2207_OUT_INFO))
            {
                return RCNotifySfr2207Type.NOTIFY_SFR_2207_OUT_INFO;
            }
            // Any string that matches no label falls through to IN_ERR, including empty and null
            // input.
            return RCNotifySfr2207Type.NOTIFY_SFR_2207_IN_ERR;
        }

        /// <summary>
        /// Prefixes the sub-type label. For OUT_ERR the result is "СФР 2207 - Ошибка отправки
        /// исходящих ответов". The send methods in this class do not call it; they take their
        /// subject from to_subj or a fixed text.
        /// </summary>
        public override string get_default_subject()
        {
            return "СФР 2207 - " + sub_type_to_str(not_sub_type);
        }

        /// <summary>
        /// Overwrites fields only for tags that are present. Missing tags leave current values in
        /// place, unknown tags are ignored, and when a tag repeats the last one wins.
        /// </summary>
        public override void unpack_from_xml(string _xml_data)
        {
            // Input equal to this exact string returns at once and leaves every field unchanged.
            if (_xml_data == "aaaaaaaaa")
            {
                return;
            }

            // XmlDocument.Load throws XmlException on malformed text. Nothing here catches it, so
            // it reaches the caller before any field is changed.
            XmlDocument doc = new XmlDocument();
            StringReader xml_string_reader = new StringReader(_xml_data);
            doc.Load(xml_string_reader);

            // Takes the first element with the class name, wherever it sits in the document.
            // XmlNodeList returns null for an index past its end, which is how the null check
            // below catches input without that element.
            XmlNode xml_ezhd_note = doc.GetElementsByTagName(nameof(RCNotifySfr2207))[0];
            if (xml_ezhd_note == null)
            {
                return;
            }

            // Прочитаем хмл файл привязки
            for (int i = 0; i < xml_ezhd_note.ChildNodes.Count; i++)
            {
                // Each child must be an element, because the cast throws InvalidCastException on a
                // comment or text node. The line breaks that get_xml_val puts between tags are
                // dropped, since XmlDocument discards insignificant whitespace by default.
                XmlElement xml_elm = (XmlElement)xml_ezhd_note.ChildNodes[i];
                string val = xml_elm.InnerText;

                // The separate if statements are not chained with else. Every child is tested
                // against every tag name, and at most one matches.
                if (xml_elm.Name == "to")
                {
                    to_addr = val;
                }

                if (xml_elm.Name == "subj")
                {
                    to_subj = val;
                }

                if (xml_elm.Name == "not_sub_type")
                {
                    // int.Parse throws FormatException on non-numeric text. Any integer is
                    // accepted by the cast, even one that is not a defined sub-type, and
                    // sub_type_to_str then returns an empty label for it.
                    not_sub_type = (RCNotifySfr2207Type)int.Parse(val);
                }

                if (xml_elm.Name == "send_on_msg_out_state")
                {
                    // Trim removes surrounding whitespace before parsing. bool.Parse accepts
                    // "True" or "False" in any letter case and throws FormatException on anything
                    // else.
                    send_on_msg_out_state = bool.Parse(val.Trim());
                }

                if (xml_elm.Name == "send_on_msg_sent_state")
                {
                    send_on_msg_sent_state = bool.Parse(val.Trim());
                }
            }
        }
        
        /// <summary>
        /// Reports outgoing responses. first_phaze picks the wording: true means responses were
        /// just placed for sending, and the count is given; false means they have been sent. Like
        /// send_on_out_warnings, it returns silently on an empty list, and after that it uses the
        /// same SMTP sequence as every other send method here.
        /// </summary>
        public void send_on_out_response_sent(RCSmtpNoterConfig smtpc, List<Es2207pSmevData> out_responses, bool first_phaze)
        {
            if (out_responses.Count == 0)
            {
                return;
            }

            // признак отключенного уведомления
            if (!smtpc.noter_on)
            {
                return;
            }

            // Becomes true only once sc.Send returns without throwing. It decides whether the
            // message is queued for a later attempt.
            bool is_sended = false;
            string err_text_info = "";

            if (first_phaze)
            {
                // First-phase header. The second line states out_responses.Count, so three
                // responses read as "... сообщений - 3:".
                err_text_info += "      Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки на отправку новых ответов по потоку \"" + get_flow_name() + "\".\r\n";
                err_text_info += "      Выложено на отправку для адаптера Минкомсвязи сообщений - " + out_responses.Count.ToString() + ":\r\n\r\n";
            }
            else
            {
                err_text_info += "      Уважаемый сотрудник банка, данное уведомление сформировано в результате отправки сообщений-ответов по потоку \"" + get_flow_name() + "\".\r\n";
                err_text_info += "      Следующие сообщения-ответы были отправлены адаптером Минкомсвязи: \r\n\r\n";
            }
            
            // Numbering starts at 1. Each entry is "    N) " followed by get_full_es_info(true), a
            // line break and a separator line, so three responses give items 1) to 3), each with
            // its own separator.
            for (int i = 0; i < out_responses.Count; i++)
            {
                err_text_info += "    " + (i+1).ToString() + ") " + out_responses[i].get_full_es_info(true) + "\r\n";
                err_text_info += "===========================================================================\r\n\r\n";
            }

            // DateTime.Now.ToString gives local time in the current culture's format, so the
            // footer text depends on the machine's regional settings.
            err_text_info += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();

            // Stays null until the RCSendMail record is built, just before the send.
            RCSendMail cur_em_sttr = null;
            string user_to_send = "";

            try
            {
                MailMessage mailing_msg = new MailMessage();
                // A new client is configured from smtpc on every call. Port, SSL, host and timeout
                // come straight from the config without checks.
                SmtpClient sc = new SmtpClient();
                sc.Port = smtpc.smtp_port;
                sc.EnableSsl = smtpc.enable_ssl;
                sc.Host = smtpc.smtp_host;
                sc.Timeout = smtpc.time_out_ms;
                sc.DeliveryMethod = SmtpDeliveryMethod.Network;
                // A login of only whitespace counts as blank. The client then sends with the
                // process's default credentials instead of user_name_login and user_name_pwd.
                if (smtpc.user_name_login.Trim() != "")
                {
                    sc.UseDefaultCredentials = false;
                    sc.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                }
                else
                {
                    sc.UseDefaultCredentials = true;
                }

                // Recipient choice: the rule's to_addr when it is non-blank, otherwise
                // smtpc.user_to. For example, a blank to_addr with user_to set in the config mails
                // the config recipients.
                user_to_send = smtpc.user_to;
                if (to_addr.Trim() != "")
                {
                    user_to_send = to_addr;
                }

                // MailAddress throws FormatException for a malformed sender or recipient. The
                // catch below handles that, and the message is then not sent.
                mailing_msg.From = new MailAddress(smtpc.user_from);
                List<string> to_list = null;
                // base_utils.extract_to_list fills to_list from the recipient string, and each
                // entry becomes one To address. Any single bad entry aborts the whole send.
                base_utils.extract_to_list(user_to_send, out to_list);
                for (int i = 0; i < to_list.Count; i++)
                {
                    mailing_msg.To.Add(new MailAddress(to_list[i]));
                }
                // The fixed subject applies unless to_subj has non-whitespace text.
                mailing_msg.Subject = "SVK_Client_notification";

                if (to_subj.Trim() != "")
                {
                    mailing_msg.Subject = to_subj;
                }
                
                mailing_msg.Body = err_text_info;
                // Body and subject are set to UTF-8 so the Cyrillic text survives transport.
                mailing_msg.BodyEncoding = Encoding.UTF8;
                mailing_msg.SubjectEncoding = Encoding.UTF8;

                string event_str = "На адрес(а) " + user_to_send + " направлено уведомление \"" + name + "\"";
                // The record is built from the same body, subject and recipients before Send is
                // called. That way a failure inside Send still leaves a complete copy for the
                // retry queue.
                cur_em_sttr = new RCSendMail(err_text_info, to_subj, user_to_send, event_str, name, smtpc);
                // Blocks the calling thread until the server accepts the message, Send throws, or
                // time_out_ms passes.
                sc.Send(mailing_msg);
                is_sended = true;
                sc.Dispose();
                // Success is logged at info level as a user event, and the log line names the
                // recipient list.
                new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, event_str, "").log();
            }
            catch (Exception ex1)
            {
                // Any failure is logged as a system warning with the recipients and ex1.Message.
                // It is not rethrown, so callers never see send errors.
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "'", "Ошибка отправки email уведомления '" + name + "' пользователю " + user_to_send + "\r\n" + ex1.Message).log();
            }

            // попытаемся отправить отложенное
            if (!is_sended)
            {
                // The unsent message is handed to RCSendMail's shared queue for a later attempt.
                RCSendMail.add_global_queue(cur_em_sttr);
            }
        }

        /// <summary>
        /// Mails the details of one exception raised while preparing outgoing responses. Unlike the
        /// list-based methods it has no empty check, and each call sends exactly one mail.
        /// </summary>
        public void send_on_out_exception_error(RCSmtpNoterConfig smtpc, Exception e1)
        {
            // признак отключенного уведомления
            if (!smtpc.noter_on)
            {
                return;
            }

            bool is_sended = false;
            string err_text_info = "";

            err_text_info += "      Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки на отправку новых ответов по потоку \"" + get_flow_name() + "\".\r\n";
            err_text_info += "      При обработке файлов возникла ошибка: \r\n";
            // The body carries the short Message and then the full ToString(), which includes the
            // exception type, inner exceptions and stack trace.
            err_text_info += "Текст исключения: " + e1.Message + "\r\n";
            err_text_info += "Полные данные об исключении: " + e1.ToString() + "\r\n";
            err_text_info += "===========================================================================\r\n";

            err_text_info += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();

            // From here on the steps repeat send_on_out_response_sent: build the client, resolve
            // recipients, send, log, and queue on failure.
            RCSendMail cur_em_sttr = null;
            string user_to_send = "";

            try
            {
                MailMessage mailing_msg = new MailMessage();
                SmtpClient sc = new SmtpClient();
                sc.Port = smtpc.smtp_port;
                sc.EnableSsl = smtpc.enable_ssl;
                sc.Host = smtpc.smtp_host;
                sc.Timeout = smtpc.time_out_ms;
                sc.DeliveryMethod = SmtpDeliveryMethod.Network;
                if (smtpc.user_name_login.Trim() != "")
                {
                    sc.UseDefaultCredentials = false;
                    sc.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                }
                else
                {
                    sc.UseDefaultCredentials = true;
                }

                user_to_send = smtpc.user_to;
                if (to_addr.Trim() != "")
                {
                    user_to_send = to_addr;
                }

                mailing_msg.From = new MailAddress(smtpc.user_from);
                List<string> to_list = null;
                base_utils.extract_to_list(user_to_send, out to_list);
                for (int i = 0; i < to_list.Count; i++)
                {
                    mailing_msg.To.Add(new MailAddress(to_list[i]));
                }
                mailing_msg.Subject = "SVK_Client_notification";

                if (to_subj.Trim() != "")
                {
                    mailing_msg.Subject = to_subj;
                }

                mailing_msg.Body = err_text_info;
                mailing_msg.BodyEncoding = Encoding.UTF8;
                mailing_msg.SubjectEncoding = Encoding.UTF8;

                string event_str = "На адрес(а) " + user_to_send + " направлено уведомление \"" + name + "\"";
                cur_em_sttr = new RCSendMail(err_text_info, to_subj, user_to_send, event_str, name, smtpc);
                // Only a normal return from Send marks the mail as sent.
                sc.Send(mailing_msg);
                is_sended = true;
                sc.Dispose();
                new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, event_str, "").log();
            }
            catch (Exception ex1)
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "'", "Ошибка отправки email уведомления '" + name + "' пользователю " + user_to_send + "\r\n" + ex1.Message).log();
            }

            // попытаемся отправить отложенное
            if (!is_sended)
            {
                // The exception report is kept for a later attempt by the shared queue.
                RCSendMail.add_global_queue(cur_em_sttr);
            }
        }

        /// <summary>
        /// Mails the per-file errors collected while preparing outgoing responses. There is no
        /// empty check, so an empty list still sends a mail that reports zero errors.
        /// </summary>
        public void send_on_out_response_errors(RCSmtpNoterConfig smtpc, List<REventRuleFileError> out_file_errors)
        {
            // признак отключенного уведомления
            if (!smtpc.noter_on)
            {
                return;
            }

            bool is_sended = false;
            string err_text_info = "";

            err_text_info += "      Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки на отправку новых ответов по потоку \"" + get_flow_name() + "\".\r\n";
            // The count comes from out_file_errors.Count. Five errors read as "ошибок - 5:"
            // followed by items 1) to 5).
            err_text_info += "      При обработке файлов возникло ошибок - " + out_file_errors.Count.ToString() + ":\r\n";

            // Each item is one line made from get_long_message(). A single separator follows the
            // whole list instead of one per item.
            for (int i = 0; i < out_file_errors.Count; i++)
            {
                err_text_info += "    " + (i + 1).ToString() + ") " + out_file_errors[i].get_long_message() + "\r\n";
            }
            err_text_info += "===========================================================================\r\n";

            err_text_info += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();

            RCSendMail cur_em_sttr = null;
            string user_to_send = "";

            try
            {
                MailMessage mailing_msg = new MailMessage();
                SmtpClient sc = new SmtpClient();
                sc.Port = smtpc.smtp_port;
                sc.EnableSsl = smtpc.enable_ssl;
                sc.Host = smtpc.smtp_host;
                sc.Timeout = smtpc.time_out_ms;
                sc.DeliveryMethod = SmtpDeliveryMethod.Network;
                if (smtpc.user_name_login.Trim() != "")
                {
                    sc.UseDefaultCredentials = false;
                    sc.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                }
                else
                {
                    sc.UseDefaultCredentials = true;
                }

                user_to_send = smtpc.user_to;
                if (to_addr.Trim() != "")
                {
                    user_to_send = to_addr;
                }

                mailing_msg.From = new MailAddress(smtpc.user_from);
                List<string> to_list = null;
                base_utils.extract_to_list(user_to_send, out to_list);
                for (int i = 0; i < to_list.Count; i++)
                {
                    mailing_msg.To.Add(new MailAddress(to_list[i]));
                }
                // Same subject rule as the other senders: the fixed text unless to_subj is set.
                mailing_msg.Subject = "SVK_Client_notification";

                if (to_subj.Trim() != "")
                {
                    mailing_msg.Subject = to_subj;
                }

                mailing_msg.Body = err_text_info;
                mailing_msg.BodyEncoding = Encoding.UTF8;
                mailing_msg.SubjectEncoding = Encoding.UTF8;

                string event_str = "На адрес(а) " + user_to_send + " направлено уведомление \"" + name + "\"";
                cur_em_sttr = new RCSendMail(err_text_info, to_subj, user_to_send, event_str, name, smtpc);
                sc.Send(mailing_msg);
                is_sended = true;
                sc.Dispose();
                new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, event_str, "").log();
            }
            catch (Exception ex1)
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "'", "Ошибка отправки email уведомления '" + name + "' пользователю " + user_to_send + "\r\n" + ex1.Message).log();
            }

            // попытаемся отправить отложенное
            if (!is_sended)
            {
                // The error report joins the shared queue when the send did not complete.
                RCSendMail.add_global_queue(cur_em_sttr);
            }
        }

        /// <summary>
        /// Mails the list of newly received requests. No empty check is made, so an empty list
        /// still sends a mail stating zero accepted requests.
        /// </summary>
        public void send_on_new_request_received(RCSmtpNoterConfig smtpc, List<Es2207pSmevData> in_requests)
        {
            // признак отключенного уведомления
            if (!smtpc.noter_on)
            {
                return;
            }

            bool is_sended = false;
            string err_text_info = "";

            err_text_info += "      Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки новых файлов запросов по потоку \"" + get_flow_name() + "\".\r\n";
            // The header states in_requests.Count before the items are listed.
            err_text_info += "      Всего принято новых запросов (Request) - " + in_requests.Count.ToString() + ":\r\n\r\n";

            for (int i = 0; i < in_requests.Count; i++)
            {
                // Each request is described by get_full_es_info(true), with a separator after
                // every entry.
                err_text_info += "    " + (i + 1).ToString() + ") " + in_requests[i].get_full_es_info(true) + "\r\n";
                err_text_info += "===========================================================================\r\n";
            }
            
            err_text_info += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();

            RCSendMail cur_em_sttr = null;
            string user_to_send = "";

            try
            {
                MailMessage mailing_msg = new MailMessage();
                SmtpClient sc = new SmtpClient();
                sc.Port = smtpc.smtp_port;
                sc.EnableSsl = smtpc.enable_ssl;
                sc.Host = smtpc.smtp_host;
                sc.Timeout = smtpc.time_out_ms;
                sc.DeliveryMethod = SmtpDeliveryMethod.Network;
                if (smtpc.user_name_login.Trim() != "")
                {
                    sc.UseDefaultCredentials = false;
                    sc.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                }
                else
                {
                    sc.UseDefaultCredentials = true;
                }

                // Recipient resolution is the same as in the other senders: to_addr wins over
                // smtpc.user_to when non-blank.
                user_to_send = smtpc.user_to;
                if (to_addr.Trim() != "")
                {
                    user_to_send = to_addr;
                }

                mailing_msg.From = new MailAddress(smtpc.user_from);
                List<string> to_list = null;
                base_utils.extract_to_list(user_to_send, out to_list);
                for (int i = 0; i < to_list.Count; i++)
                {
                    mailing_msg.To.Add(new MailAddress(to_list[i]));
                }
                mailing_msg.Subject = "SVK_Client_notification";

                if (to_subj.Trim() != "")
                {
                    mailing_msg.Subject = to_subj;
                }

                mailing_msg.Body = err_text_info;
                mailing_msg.BodyEncoding = Encoding.UTF8;
                mailing_msg.SubjectEncoding = Encoding.UTF8;

                string event_str = "На адрес(а) " + user_to_send + " направлено уведомление \"" + name + "\"";
                cur_em_sttr = new RCSendMail(err_text_info, to_subj, user_to_send, event_str, name, smtpc);
                // A failure here lands in the catch below with cur_em_sttr already filled.
                sc.Send(mailing_msg);
                is_sended = true;
                sc.Dispose();
                new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, event_str, "").log();
            }
            catch (Exception ex1)
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "'", "Ошибка отправки email уведомления '" + name + "' пользователю " + user_to_send + "\r\n" + ex1.Message).log();
            }

            // попытаемся отправить отложенное
            if (!is_sended)
            {
                // An unsent request report is queued for a later attempt.
                RCSendMail.add_global_queue(cur_em_sttr);
            }
        }

        /// <summary>
        /// Mails the responses found rejected while reading the incoming folder. The header gives
        /// no count, and each rejected item is listed with its details and a separator.
        /// </summary>
        public void send_on_rejected_responses(RCSmtpNoterConfig smtpc, List<Es2207pSmevData> rejected)
        {
            // признак отключенного уведомления
            if (!smtpc.noter_on)
            {
                return;
            }

            bool is_sended = false;
            string err_text_info = "";

            err_text_info += "      Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки данных по отправленным ответам по потоку \"" + get_flow_name() + "\".\r\n";
            err_text_info += "      При обработке папки входящих адаптера Минкомсвязи обнаружена информация об ошибках отправки (Reject) по следующим ответам:\r\n\r\n";

            for (int i = 0; i < rejected.Count; i++)
            {
                // Entries use get_full_es_info(true), the same description used for new requests
                // and sent responses.
                err_text_info += "    " + (i + 1).ToString() + ") " + rejected[i].get_full_es_info(true) + "\r\n";
                err_text_info += "===========================================================================\r\n";
            }

            err_text_info += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();

            RCSendMail cur_em_sttr = null;
            string user_to_send = "";

            try
            {
                MailMessage mailing_msg = new MailMessage();
                SmtpClient sc = new SmtpClient();
                sc.Port = smtpc.smtp_port;
                sc.EnableSsl = smtpc.enable_ssl;
                sc.Host = smtpc.smtp_host;
                sc.Timeout = smtpc.time_out_ms;
                sc.DeliveryMethod = SmtpDeliveryMethod.Network;
                if (smtpc.user_name_login.Trim() != "")
                {
                    sc.UseDefaultCredentials = false;
                    sc.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                }
                else
                {
                    sc.UseDefaultCredentials = true;
                }

                user_to_send = smtpc.user_to;
                if (to_addr.Trim() != "")
                {
                    user_to_send = to_addr;
                }

                mailing_msg.From = new MailAddress(smtpc.user_from);
                List<string> to_list = null;
                base_utils.extract_to_list(user_to_send, out to_list);
                for (int i = 0; i < to_list.Count; i++)
                {
                    mailing_msg.To.Add(new MailAddress(to_list[i]));
                }
                // Fixed default subject, overridden by a non-blank to_subj.
                mailing_msg.Subject = "SVK_Client_notification";

                if (to_subj.Trim() != "")
                {
                    mailing_msg.Subject = to_subj;
                }

                mailing_msg.Body = err_text_info;
                mailing_msg.BodyEncoding = Encoding.UTF8;
                mailing_msg.SubjectEncoding = Encoding.UTF8;

                string event_str = "На адрес(а) " + user_to_send + " направлено уведомление \"" + name + "\"";
                cur_em_sttr = new RCSendMail(err_text_info, to_subj, user_to_send, event_str, name, smtpc);
                sc.Send(mailing_msg);
                is_sended = true;
                sc.Dispose();
                new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, event_str, "").log();
            }
            catch (Exception ex1)
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "'", "Ошибка отправки email уведомления '" + name + "' пользователю " + user_to_send + "\r\n" + ex1.Message).log();
            }

            // попытаемся отправить отложенное
            if (!is_sended)
            {
                // An unsent rejection report is queued for a later attempt.
                RCSendMail.add_global_queue(cur_em_sttr);
            }
        }

        /// <summary>
        /// Mails the request envelopes that failed to parse. For each one it gives the source file
        /// path from get_original_cba_xml_path() and the parse error text.
        /// </summary>
        public void send_on_in_error_parse(RCSmtpNoterConfig smtpc, List<Es2207pSmevData> requests)
        {
            // признак отключенного уведомления
            if (!smtpc.noter_on)
            {
                return;
            }

            bool is_sended = false;
            string err_text_info = "";

            err_text_info += "      Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки новых файлов запросов по потоку \"" + get_flow_name() + "\".\r\n";
            err_text_info += "      При обработке папки входящих файлов конвертов адаптера Минкомсвязи возникли ошибки разбора файлов запросов (Request):\r\n";
            
            for (int i = 0; i < requests.Count; i++)
            {
                // Items use a three-space indent. Each gives the envelope path on one line and the
                // stored parse error on the next.
                err_text_info += "   " + (i + 1).ToString() + ") Ошибка разбора файла конверта по пути: " + requests[i].get_original_cba_xml_path() + ",\r\n";
                // get_es_parse_error is read as a member without a call, and its text is placed on
                // a line of its own.
                err_text_info += requests[i].get_es_parse_error + "\r\n";
            }

            // A single separator closes the whole list, not one per request.
            err_text_info += "===========================================================================\r\n";

            err_text_info += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();

            RCSendMail cur_em_sttr = null;
            string user_to_send = "";

            try
            {
                MailMessage mailing_msg = new MailMessage();
                SmtpClient sc = new SmtpClient();
                sc.Port = smtpc.smtp_port;
                sc.EnableSsl = smtpc.enable_ssl;
                sc.Host = smtpc.smtp_host;
                sc.Timeout = smtpc.time_out_ms;
                sc.DeliveryMethod = SmtpDeliveryMethod.Network;
                if (smtpc.user_name_login.Trim() != "")
                {
                    sc.UseDefaultCredentials = false;
                    sc.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                }
                else
                {
                    sc.UseDefaultCredentials = true;
                }

                user_to_send = smtpc.user_to;
                if (to_addr.Trim() != "")
                {
                    user_to_send = to_addr;
                }

                mailing_msg.From = new MailAddress(smtpc.user_from);
                List<string> to_list = null;
                base_utils.extract_to_list(user_to_send, out to_list);
                for (int i = 0; i < to_list.Count; i++)
                {
                    mailing_msg.To.Add(new MailAddress(to_list[i]));
                }
                mailing_msg.Subject = "SVK_Client_notification";

                if (to_subj.Trim() != "")
                {
                    mailing_msg.Subject = to_subj;
                }

                mailing_msg.Body = err_text_info;
                mailing_msg.BodyEncoding = Encoding.UTF8;
                mailing_msg.SubjectEncoding = Encoding.UTF8;

                string event_str = "На адрес(а) " + user_to_send + " направлено уведомление \"" + name + "\"";
                cur_em_sttr = new RCSendMail(err_text_info, to_subj, user_to_send, event_str, name, smtpc);
                // The parse-error report is sent at once. On failure the catch logs it and the
                // block below queues it.
                sc.Send(mailing_msg);
                is_sended = true;
                sc.Dispose();
                new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, event_str, "").log();
            }
            catch (Exception ex1)
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "'", "Ошибка отправки email уведомления '" + name + "' пользователю " + user_to_send + "\r\n" + ex1.Message).log();
            }

            // попытаемся отправить отложенное
            if (!is_sended)
            {
                // An unsent parse-error report is queued for a later attempt.
                RCSendMail.add_global_queue(cur_em_sttr);
            }
        }

        /// <summary>
        /// Mails free-text warnings from scanning incoming envelopes. With no empty check, an empty
        /// list still sends a mail that reports zero errors.
        /// </summary>
        public void send_on_in_warnings(RCSmtpNoterConfig smtpc, List<string> warn_messages)
        {
            // признак отключенного уведомления
            if (!smtpc.noter_on)
            {
                return;
            }

            bool is_sended = false;
            string err_text_info = "";

            err_text_info += "      Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки новых файлов запросов по потоку \"" + get_flow_name() + "\".\r\n";
            // The header counts the warnings. Two warnings read as "ошибок - 2:".
            err_text_info += "      При обработке папки входящих файлов конвертов адаптера Минкомсвязи возникло ошибок - " + warn_messages.Count.ToString() + ":\r\n";

            for (int i = 0; i < warn_messages.Count; i++)
            {
                // Each warning is appended exactly as given after its number, with no line break
                // added. A string that does not end in one runs straight into the next item or
                // into the separator.
                err_text_info += "   " + (i + 1).ToString() + ") " + warn_messages[i];
            }

            err_text_info += "===========================================================================\r\n";
            err_text_info += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();

            RCSendMail cur_em_sttr = null;
            string user_to_send = "";

            try
            {
                MailMessage mailing_msg = new MailMessage();
                SmtpClient sc = new SmtpClient();
                sc.Port = smtpc.smtp_port;
                sc.EnableSsl = smtpc.enable_ssl;
                sc.Host = smtpc.smtp_host;
                sc.Timeout = smtpc.time_out_ms;
                sc.DeliveryMethod = SmtpDeliveryMethod.Network;
                if (smtpc.user_name_login.Trim() != "")
                {
                    sc.UseDefaultCredentials = false;
                    sc.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                }
                else
                {
                    sc.UseDefaultCredentials = true;
                }

                user_to_send = smtpc.user_to;
                if (to_addr.Trim() != "")
                {
                    user_to_send = to_addr;
                }

                mailing_msg.From = new MailAddress(smtpc.user_from);
                List<string> to_list = null;
                base_utils.extract_to_list(user_to_send, out to_list);
                for (int i = 0; i < to_list.Count; i++)
                {
                    mailing_msg.To.Add(new MailAddress(to_list[i]));
                }
                mailing_msg.Subject = "SVK_Client_notification";

                if (to_subj.Trim() != "")
                {
                    mailing_msg.Subject = to_subj;
                }

                mailing_msg.Body = err_text_info;
                mailing_msg.BodyEncoding = Encoding.UTF8;
                mailing_msg.SubjectEncoding = Encoding.UTF8;

                string event_str = "На адрес(а) " + user_to_send + " направлено уведомление \"" + name + "\"";
                cur_em_sttr = new RCSendMail(err_text_info, to_subj, user_to_send, event_str, name, smtpc);
                // Same blocking send as the other methods, limited by time_out_ms.
                sc.Send(mailing_msg);
                is_sended = true;
                sc.Dispose();
                new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, event_str, "").log();
            }
            catch (Exception ex1)
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "'", "Ошибка отправки email уведомления '" + name + "' пользователю " + user_to_send + "\r\n" + ex1.Message).log();
            }

            // попытаемся отправить отложенное
            if (!is_sended)
            {
                // An unsent incoming-warning report is queued for a later attempt.
                RCSendMail.add_global_queue(cur_em_sttr);
            }
        }

        /// <summary>
        /// Mails free-text warnings from scanning the outgoing side. Unlike send_on_in_warnings, it
        /// returns before checking noter_on when the list is empty, so no mail is built for zero
        /// warnings.
        /// </summary>
        public void send_on_out_warnings(RCSmtpNoterConfig smtpc, List<string> warn_messages)
        {
            if (warn_messages.Count == 0)
            {
                return;
            }

            // признак отключенного уведомления
            if (!smtpc.noter_on)
            {
                return;
            }

            bool is_sended = false;
            string err_text_info = "";

            // The header carries no warning count, only the flow name and the scanning context.
            err_text_info += "      Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки данных по отправленным сообщениям по потоку \"" + get_flow_name() + "\".\r\n";
            err_text_info += "      При сканировании путей адаптера Минкомсвязи возникли ошибки:\r\n";

            for (int i = 0; i < warn_messages.Count; i++)
            {
                // As in send_on_in_warnings, each warning is appended unchanged after its number,
                // so line breaks must come from the warning strings themselves.
                err_text_info += "   " + (i + 1).ToString() + ") " + warn_messages[i];
            }

            err_text_info += "===========================================================================\r\n";
            err_text_info += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();

            RCSendMail cur_em_sttr = null;
            string user_to_send = "";

            try
            {
                MailMessage mailing_msg = new MailMessage();
                SmtpClient sc = new SmtpClient();
                sc.Port = smtpc.smtp_port;
                sc.EnableSsl = smtpc.enable_ssl;
                sc.Host = smtpc.smtp_host;
                sc.Timeout = smtpc.time_out_ms;
                sc.DeliveryMethod = SmtpDeliveryMethod.Network;
                if (smtpc.user_name_login.Trim() != "")
                {
                    sc.UseDefaultCredentials = false;
                    sc.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                }
                else
                {
                    sc.UseDefaultCredentials = true;
                }

                // Recipients are resolved the same way as in every sender: to_addr when non-blank,
                // otherwise smtpc.user_to.
                user_to_send = smtpc.user_to;
                if (to_addr.Trim() != "")
                {
                    user_to_send = to_addr;
                }

                mailing_msg.From = new MailAddress(smtpc.user_from);
                List<string> to_list = null;
                base_utils.extract_to_list(user_to_send, out to_list);
                for (int i = 0; i < to_list.Count; i++)
                {
                    mailing_msg.To.Add(new MailAddress(to_list[i]));
                }
                mailing_msg.Subject = "SVK_Client_notification";

                if (to_subj.Trim() != "")
                {
                    mailing_msg.Subject = to_subj;
                }

                mailing_msg.Body = err_text_info;
                mailing_msg.BodyEncoding = Encoding.UTF8;
                mailing_msg.SubjectEncoding = Encoding.UTF8;

                string event_str = "На адрес(а) " + user_to_send + " направлено уведомление \"" + name + "\"";
                cur_em_sttr = new RCSendMail(err_text_info, to_subj, user_to_send, event_str, name, smtpc);
                // Success sets is_sended, disposes the client and logs the recipients. An
                // exception skips all three.
                sc.Send(mailing_msg);
                is_sended = true;
                sc.Dispose();
                new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, event_str, "").log();
            }
            catch (Exception ex1)
            {
                // The failure is logged and swallowed, so scanning carries on whether or not the
                // mail went out.
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "'", "Ошибка отправки email уведомления '" + name + "' пользователю " + user_to_send + "\r\n" + ex1.Message).log();
            }

            // попытаемся отправить отложенное
            if (!is_sended)
            {
                // An unsent outgoing-warning report joins RCSendMail's shared queue like every
                // other notification here.
                RCSendMail.add_global_queue(cur_em_sttr);
            }
        }
    }
}
