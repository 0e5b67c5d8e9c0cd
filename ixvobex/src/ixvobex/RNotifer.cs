/*
 * Sends e-mail notifications for two kinds of workflow events, and stores each notification's
 * settings in the database as a small XML fragment. Each RCNotify subclass keeps the inherited
 * to_addr, to_subj and name fields, plus one setting of its own: a sub-type for the first class
 * and an only_errors flag for the second. get_xml_val writes that XML and unpack_from_xml reads it
 * back, so the two must keep matching element names. Every send method returns at once when the
 * SMTP configuration is off. Otherwise it builds a plain-text body, makes one direct SMTP attempt,
 * logs the outcome, and passes a prepared RCSendMail to the global queue when the attempt did not
 * finish. RFileInputChecker is a hook whose base check accepts every file.
 */
using System;
using System.Xml;

namespace ixvobex
{
    /// <summary>
    /// Уведомление для потоков интеграции с подсистемой ВБК 181-И    
    /// </summary>
    public class RCNotifyVbk181 : RCNotify
    {
        /// <summary>
        /// Starts as IN_INFO, and sub_type_from_str also falls back to IN_INFO. It is saved as the
        /// enum's integer value, so renumbering the enum changes how saved settings are read back.
        /// </summary>
        public RCNotifyVbk181Type not_sub_type = RCNotifyVbk181Type.NOTIFY_VBK181_IN_INFO;
        /// <summary>
        /// The base receives a fixed notification type, so the type comes from the class and not
        /// from the caller; only the sub-type is chosen per instance.
        /// </summary>
        public RCNotifyVbk181(string _name, int _id, RCNotifyVbk181Type _not_sub_type) : base(RCNotifyType.NOTIFY_TYPE_CB_VBK181, false, _id, _name)
        {                        
            not_sub_type = _not_sub_type;
        }
        
        /// <summary>
        /// The base constructor copies the inherited part of _other, and only the sub-type is
        /// copied here.
        /// </summary>
        public RCNotifyVbk181(RCNotifyVbk181 _other) : base(_other)
        {
            not_sub_type = _other.not_sub_type;
        }

        /// <summary>
        /// Индекс закладки на панели вкладок главного окна
        /// </summary>
        public override int get_tab_panel_index()
        {
            return 20;
        }

        /// <summary>
        /// Adds a fixed prefix and parentheses around flow_type.to_str(). Every body built in this
        /// class starts with the result.
        /// </summary>
        public string get_flow_name(cb_workflow.RCVbk181FlowType flow_type)
        {
            return "ВБК 181-И (" + flow_type.to_str() + ")";
        }
        

        /// <summary>
        /// Maps each of the four sub-types to a display label, and any other value gives an empty
        /// string. sub_type_from_str compares against these same labels, so editing a label here
        /// also changes which strings parse back.
        /// </summary>
        public static string sub_type_to_str(RCNotifyVbk181Type _nt)
        {
            if (_nt == RCNotifyVbk181Type.NOTIFY_VBK181_IN_ERR)
            {
                return "Ошибка обработки входящих";
            }

            if (_nt == RCNotifyVbk181Type.NOTIFY_VBK181_OUT_ERR)
            {
                return "Ошибка отправки исходящих";
            }

            if (_nt == RCNotifyVbk181Type.NOTIFY_VBK181_IN_INFO)
            {
                return "Прием новых архивов";
            }

            if (_nt == RCNotifyVbk181Type.NOTIFY_VBK181_OUT_INFO)
            {
                return "Отправка архивов";
            }

            return "";
        }

        /// <summary>
        /// The order is IN_ERR, IN_INFO, OUT_ERR, OUT_INFO, which has no tie to the enum's integer
        /// values. Map a chosen label back with sub_type_from_str, not by its position in the list.
        /// </summary>
        public static System.Collections.Generic.List<string> enum_all_sub_types_to_strlist()
        {
            System.Collections.Generic.List<string> lst = new System.Collections.Generic.List<string>();
            lst.Add(sub_type_to_str(RCNotifyVbk181Type.NOTIFY_VBK181_IN_ERR));
            lst.Add(sub_type_to_str(RCNotifyVbk181Type.NOTIFY_VBK181_IN_INFO));
            lst.Add(sub_type_to_str(RCNotifyVbk181Type.NOTIFY_VBK181_OUT_ERR));
            lst.Add(sub_type_to_str(RCNotifyVbk181Type.NOTIFY_VBK181_OUT_INFO));
            return lst;
        }

        /// <summary>
        /// Compares exactly and case-sensitively against each label from sub_type_to_str. An empty
        /// string or any unknown text drops through to IN_INFO, so a bad label is not reported.
        /// </summary>
        public static RCNotifyVbk181Type sub_type_from_str(string _st)
        {
            if (_st == sub_type_to_str(RCNotifyVbk181Type.NOTIFY_VBK181_IN_ERR))
                return RCNotifyVbk181Type.NOTIFY_VBK181_IN_ERR;
            if (_st == sub_type_to_str(RCNotifyVbk181Type.NOTIFY_VBK181_OUT_ERR))
                return RCNotifyVbk181Type.NOTIFY_VBK181_OUT_ERR;
            if (_st == sub_type_to_str(RCNotifyVbk181Type.NOTIFY_VBK181_IN_INFO))
                return RCNotifyVbk181Type.NOTIFY_VBK181_IN_INFO;
            if (_st == sub_type_to_str(RCNotifyVbk181Type.NOTIFY_VBK181_OUT_INFO))
                return RCNotifyVbk181Type.NOTIFY_VBK181_OUT_INFO;
            return RCNotifyVbk181Type.NOTIFY_VBK181_IN_INFO;
        }

        public override string get_default_subject()
        {
            // Example: with not_sub_type set to OUT_ERR, the subject is the fixed prefix, a dash,
            // then the outgoing-error label from sub_type_to_str.
            return "ВБК 181-И - " + sub_type_to_str(not_sub_type);
        }

        public override void unpack_from_xml(string _xml_data)
        {
            // When the input is exactly this literal, the method returns before parsing, and every
            // field keeps its current value.
            if (_xml_data == "aaaaaaaaa")
            {
                return;
            }
            // The whole string is loaded at once, and malformed XML makes Load throw an exception
            // that this method does not catch.
            XmlDocument root = new XmlDocument();
            System.IO.StringReader read_val = new System.IO.StringReader(_xml_data);
            root.Load(read_val);
            // Takes the first element with this name anywhere in the document. The XmlNodeList
            // indexer returns null when there is none, so a missing root element leaves the fields
            // unchanged.
            XmlNode main = root.GetElementsByTagName("RCNotifyVbk181")[0];
            if (main == null)
                return;
            for (int f = 0; f < main.ChildNodes.Count; f++)
            {
                // Every child is cast to XmlElement. This works on get_xml_val output because
                // XmlDocument drops insignificant whitespace by default, so the newlines between
                // elements do not become child nodes.
                XmlElement el = (XmlElement)main.ChildNodes[f];
                string val = el.InnerText;
                // Element names that are not handled are ignored. A missing element leaves its
                // field as it was; for example, get_xml_val leaves out <to> when the address is
                // blank, so to_addr keeps its prior value.
                if (el.Name == "to")
                {
                    to_addr = val;
                }
                if (el.Name == "subj")
                {
                    to_subj = val;
                }
                if (el.Name == "not_sub_type")
                {
                    // int.Parse throws on text that is not a number. Any integer passes the cast,
                    // and sub_type_to_str then gives an empty label for values outside the four
                    // known sub-types.
                    not_sub_type = (RCNotifyVbk181Type)int.Parse(val);
                }
            }
        }

        /// <summary>
        /// Получить строку со значениями всех переменных класса которые необходимо сохранить в БД
        /// </summary>
        public override string get_xml_val()
        {
            // Builds the fragment by joining strings. to_addr and to_subj are trimmed here, so
            // both must be non-null. Example: address "a@b" with a blank subject gives the root
            // tag, a <to> element, a <not_sub_type> element holding the number, and the closing
            // tag.
            string res = "";
            res += "<RCNotifyVbk181>\r\n";
            if (to_addr.Trim() != "")
            {
                res += "<to>";
                // The text goes through xml_utils.str_to_xml before it is inserted, and
                // unpack_from_xml reads it back through InnerText.
                res += xml_utils.str_to_xml(to_addr);
                res += "</to>\r\n";
            }
            if (to_subj.Trim() != "")
            {
                res += "<subj>";
                res += xml_utils.str_to_xml(to_subj);
                res += "</subj>\r\n";
            }
            res += "<not_sub_type>";
            // The cast writes the enum's integer value, which matches the int.Parse in
            // unpack_from_xml.
            res += ((int)not_sub_type).ToString();
            res += "</not_sub_type>";            
            res += "</RCNotifyVbk181>\r\n";
            return res;
        }

        /// <summary>
        /// Reports an exception raised while processing a flow. When noter_on is false, nothing is
        /// built, sent, logged or queued.
        /// </summary>
        public void send_on_exception_error(RCSmtpNoterConfig smtpc,cb_workflow.RCVbk181FlowType flow_tp,Exception e1, EDocIOType io_type)
        {
            if (!smtpc.noter_on)
                return;
            bool send_is_ok = false;
            string type_msg = "входящие";
            // Only DOC_OUT selects the outgoing wording; every other io_type value reads as
            // incoming.
            if (io_type== EDocIOType.DOC_OUT)
            {
                type_msg = "исходящие";
            }
            string body = "";
            body += "      Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки на отправку новых ответов по потоку \"" + get_flow_name(flow_tp) + "\" - " + type_msg + ".\r\n";
            body += "      При обработке файлов возникла ошибка: \r\n";
            // Message gives the short text, and ToString adds the exception type, the stack trace
            // and any inner exceptions.
            body += "Текст исключения: " + e1.Message + "\r\n";
            body += "Полные данные об исключении: " + e1.ToString() + "\r\n";
            body += "===========================================================================\r\n";
            // DateTime.Now is local time, formatted with the current culture.
            body += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();
            // cur_to and mail_q are declared outside the try, so both the catch and the queueing
            // step after it can use them.
            RCSendMail  mail_q = null;
            string cur_to = "";
            try
            {

                System.Net.Mail.MailMessage msg = new System.Net.Mail.MailMessage();
                // A new SmtpClient is configured from smtpc on each call, with no client kept
                // between sends.
                System.Net.Mail.SmtpClient smtp = new System.Net.Mail.SmtpClient();
                smtp.Port = smtpc.smtp_port;
                smtp.EnableSsl = smtpc.enable_ssl;
                smtp.Host = smtpc.smtp_host;
                smtp.Timeout = smtpc.time_out_ms;
                smtp.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
                // A blank login means the process's default credentials are used. Otherwise the
                // login and password from smtpc are sent explicitly.
                if (smtpc.user_name_login.Trim() != "")
                {
                    smtp.UseDefaultCredentials = false;
                    smtp.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                }
                else
                {
                    smtp.UseDefaultCredentials = true;
                }
                // A non-blank to_addr on this notification overrides the recipients from the
                // shared configuration.
                cur_to = smtpc.user_to;
                if (this.to_addr.Trim() != "")
                {
                    cur_to = this.to_addr;
                }
                msg.From = new System.Net.Mail.MailAddress(smtpc.user_from);
                System.Collections.Generic.List<string> to_lst = null;
                // extract_to_list fills to_lst from cur_to, and each entry is turned into a
                // MailAddress. A malformed address throws FormatException, which the catch below
                // logs.
                base_utils.extract_to_list(cur_to, out to_lst);
                for (int k = 0; k < to_lst.Count; k++)
                {
                    msg.To.Add(new System.Net.Mail.MailAddress(to_lst[k]));
                }
                // A fixed subject is used unless this notification has a non-blank subject of its
                // own.
                msg.Subject = "SVK_Client_notification";
                if (this.to_subj.Trim() != "")
                {
                    msg.Subject = this.to_subj;
                }
                msg.Body = body;
                // UTF-8 covers the Cyrillic text in both the body and the subject.
                msg.BodyEncoding = System.Text.Encoding.UTF8;
                msg.SubjectEncoding = System.Text.Encoding.UTF8;

                // mess_1 serves as the log text on success and as an argument to RCSendMail.
                string mess_1 = "На адрес(а) " + cur_to + " направлено уведомление \"" + this.name + "\"";
                // The queued copy is built before Send, so a failed Send already has a ready
                // message for add_global_queue.
                mail_q = new RCSendMail(body, this.to_subj, cur_to, mess_1, this.name, smtpc);
                // Send blocks for up to Timeout milliseconds and throws on failure. send_is_ok is
                // set only after Send returns.
                smtp.Send(msg);
                send_is_ok = true;
                smtp.Dispose();
                REvent evt1 = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, mess_1, "");
                evt1.log();

            }
            catch (Exception exc_)
            {
                // Any exception in the try, whether from building the message or from Send, is
                // logged as a warning with the recipients and the exception message, and is not
                // rethrown.
                REvent evt1 = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                "Ошибка отправки e-mail уведомления '" + this.name + "'", "Ошибка отправки e-mail уведомления '" + this.name + "' пользователю " + cur_to + "\r\n" + exc_.Message);
                evt1.log();
            }
            // The queue gets the message only when Send did not complete.
            if (!send_is_ok)
                RCSendMail.add_global_queue(mail_q);
        }

        /// <summary>
        /// Lists the errors found in incoming archives. Example: with two errors, the body gives
        /// the count 2, then lines "1) ..." and "2) ..." from get_long_message. in_file_errors must
        /// not be null. An empty list still sends a mail with the count 0.
        /// </summary>
        public void send_on_in_arch_errors(RCSmtpNoterConfig smtpc, cb_workflow.RCVbk181FlowType flow_tp, System.Collections.Generic.List<REventRuleFileError>  in_file_errors)
        {
            if (!smtpc.noter_on)
                return;
            bool send_is_ok = false;
            string body = "";            
            body += "      Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки входящих архивов по потоку \""+ get_flow_name(flow_tp)+ "\".\r\n";
            body += "      При обработке возникло ошибок - " +  in_file_errors .Count.ToString() + ":\r\n" ;
            for (int ind=0;ind< in_file_errors.Count;ind++)
            {
                body += "    " + (ind+1).ToString()  + ") " + in_file_errors[ind].get_long_message() + "\r\n";
            }
                        
            body += "===========================================================================\r\n";            
            body += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();
            RCSendMail mail_q = null;
            string cur_to = "";
            try
            {

                // SMTP setup, recipient choice, logging and fallback queueing are the same as in
                // send_on_exception_error.
                System.Net.Mail.MailMessage msg = new System.Net.Mail.MailMessage();
                System.Net.Mail.SmtpClient smtp = new System.Net.Mail.SmtpClient();
                smtp.Port = smtpc.smtp_port;
                smtp.EnableSsl = smtpc.enable_ssl;
                smtp.Host = smtpc.smtp_host;
                smtp.Timeout = smtpc.time_out_ms;
                smtp.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
                if (smtpc.user_name_login.Trim() != "")
                {
                    smtp.UseDefaultCredentials = false;
                    smtp.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                }
                else
                {
                    smtp.UseDefaultCredentials = true;
                }
                cur_to = smtpc.user_to;
                if (this.to_addr.Trim() != "")
                {
                    cur_to = this.to_addr;
                }
                msg.From = new System.Net.Mail.MailAddress(smtpc.user_from);
                System.Collections.Generic.List<string> to_lst = null;
                base_utils.extract_to_list(cur_to, out to_lst);
                for (int k = 0; k < to_lst.Count; k++)
                {
                    msg.To.Add(new System.Net.Mail.MailAddress(to_lst[k]));
                }
                msg.Subject = "SVK_Client_notification";
                if (this.to_subj.Trim() != "")
                {
                    msg.Subject = this.to_subj;
                }
                msg.Body = body;
                msg.BodyEncoding = System.Text.Encoding.UTF8;
                msg.SubjectEncoding = System.Text.Encoding.UTF8;

                string mess_1 = "На адрес(а) " + cur_to + " направлено уведомление \"" + this.name + "\"";
                mail_q = new RCSendMail(body, this.to_subj, cur_to, mess_1, this.name, smtpc);
                smtp.Send(msg);
                send_is_ok = true;
                smtp.Dispose();
                REvent evt1 = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, mess_1, "");
                evt1.log();

            }
            catch (Exception exc_)
            {
                REvent evt1 = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                "Ошибка отправки email уведомления '" + this.name + "'", "Ошибка отправки email уведомления '" + this.name + "' пользователю " + cur_to + "\r\n" + exc_.Message);
                evt1.log();
            }
            if (!send_is_ok)
                RCSendMail.add_global_queue(mail_q);
        }

        /// <summary>
        /// Reports newly received archives. Each request's get_long_info(true) text follows a
        /// separator line, after a header line giving the count.
        /// </summary>
        public void send_on_new_archs_received(RCSmtpNoterConfig smtpc, cb_workflow.RCVbk181FlowType flow, System.Collections.Generic.List<cb_workflow.CbVbk181InResultOpInfoBase> in_requests)
        {
            if (!smtpc.noter_on)
                return;
            bool send_is_ok = false;
            string body = "";
            body += "      Уважаемый сотрудник банка, данное уведомление сформировано в результате принятия новых архивов по потоку \""+ get_flow_name(flow) + "\".\r\n";
            body += "      Всего принято новых архивов - "+ in_requests.Count.ToString() + ":\r\n\r\n" ;
            for (int ind=0;ind< in_requests.Count;ind++)
            {
                body += "===========================================================================\r\n";
                body += in_requests[ind].get_long_info(true);                
            }
            
            body += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();
            RCSendMail mail_q = null;
            string cur_to = "";
            try
            {

                // The sending steps match the other methods in this class; only the body differs.
                System.Net.Mail.MailMessage msg = new System.Net.Mail.MailMessage();
                System.Net.Mail.SmtpClient smtp = new System.Net.Mail.SmtpClient();
                smtp.Port = smtpc.smtp_port;
                smtp.EnableSsl = smtpc.enable_ssl;
                smtp.Host = smtpc.smtp_host;
                smtp.Timeout = smtpc.time_out_ms;
                smtp.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
                if (smtpc.user_name_login.Trim() != "")
                {
                    smtp.UseDefaultCredentials = false;
                    smtp.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                }
                else
                {
                    smtp.UseDefaultCredentials = true;
                }
                cur_to = smtpc.user_to;
                if (this.to_addr.Trim() != "")
                {
                    cur_to = this.to_addr;
                }
                msg.From = new System.Net.Mail.MailAddress(smtpc.user_from);
                System.Collections.Generic.List<string> to_lst = null;
                base_utils.extract_to_list(cur_to, out to_lst);
                for (int k = 0; k < to_lst.Count; k++)
                {
                    msg.To.Add(new System.Net.Mail.MailAddress(to_lst[k]));
                }
                msg.Subject = "SVK_Client_notification";
                if (this.to_subj.Trim() != "")
                {
                    msg.Subject = this.to_subj;
                }
                msg.Body = body;
                msg.BodyEncoding = System.Text.Encoding.UTF8;
                msg.SubjectEncoding = System.Text.Encoding.UTF8;

                string mess_1 = "На адрес(а) " + cur_to + " направлено уведомление \"" + this.name + "\"";
                mail_q = new RCSendMail(body, this.to_subj, cur_to, mess_1, this.name, smtpc);
                smtp.Send(msg);
                send_is_ok = true;
                smtp.Dispose();
                REvent evt1 = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, mess_1, "");
                evt1.log();

            }
            catch (Exception exc_)
            {
                REvent evt1 = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                "Ошибка отправки e-mail уведомления '" + this.name + "'", "Ошибка отправки email уведомления '" + this.name + "' пользователю " + cur_to + "\r\n" + exc_.Message);
                evt1.log();
            }
            if (!send_is_ok)
                RCSendMail.add_global_queue(mail_q);
        }

        /// <summary>
        /// Reports processed outgoing files. Unlike the received-archive report, it prints no
        /// count, and its parameters take the list before the flow type.
        /// </summary>
        public void send_on_out_archs_sended(RCSmtpNoterConfig smtpc, System.Collections.Generic.List<cb_workflow.CbVbk181ResultOpInfoBase> out_archs,cb_workflow.RCVbk181FlowType sub_flow_type)
        {
            if (!smtpc.noter_on)
                return;
            bool send_is_ok = false;
            string body = "";
            body += "      Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки новых файлов на отправку по потоку \"" + get_flow_name(sub_flow_type) + "\" .\r\n";           
            for (int ind = 0; ind < out_archs.Count; ind++)
            {
                body += "===========================================================================\r\n";
                body += out_archs[ind].get_long_info();
            }

            body += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();
            RCSendMail mail_q = null;
            string cur_to = "";
            try
            {

                // The sending steps match the other methods in this class.
                System.Net.Mail.MailMessage msg = new System.Net.Mail.MailMessage();
                System.Net.Mail.SmtpClient smtp = new System.Net.Mail.SmtpClient();
                smtp.Port = smtpc.smtp_port;
                smtp.EnableSsl = smtpc.enable_ssl;
                smtp.Host = smtpc.smtp_host;
                smtp.Timeout = smtpc.time_out_ms;
                smtp.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
                if (smtpc.user_name_login.Trim() != "")
                {
                    smtp.UseDefaultCredentials = false;
                    smtp.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                }
                else
                {
                    smtp.UseDefaultCredentials = true;
                }
                cur_to = smtpc.user_to;
                if (this.to_addr.Trim() != "")
                {
                    cur_to = this.to_addr;
                }
                msg.From = new System.Net.Mail.MailAddress(smtpc.user_from);
                System.Collections.Generic.List<string> to_lst = null;
                base_utils.extract_to_list(cur_to, out to_lst);
                for (int k = 0; k < to_lst.Count; k++)
                {
                    msg.To.Add(new System.Net.Mail.MailAddress(to_lst[k]));
                }
                msg.Subject = "SVK_Client_notification";
                if (this.to_subj.Trim() != "")
                {
                    msg.Subject = this.to_subj;
                }
                msg.Body = body;
                msg.BodyEncoding = System.Text.Encoding.UTF8;
                msg.SubjectEncoding = System.Text.Encoding.UTF8;

                string mess_1 = "На адрес(а) " + cur_to + " направлено уведомление \"" + this.name + "\"";
                mail_q = new RCSendMail(body, this.to_subj, cur_to, mess_1, this.name, smtpc);
                smtp.Send(msg);
                send_is_ok = true;
                smtp.Dispose();
                REvent evt1 = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, mess_1, "");
                evt1.log();

            }
            catch (Exception exc_)
            {
                REvent evt1 = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                "Ошибка отправки e-mail уведомления '" + this.name + "'", "Ошибка отправки email уведомления '" + this.name + "' пользователю " + cur_to + "\r\n" + exc_.Message);
                evt1.log();
            }
            if (!send_is_ok)
                RCSendMail.add_global_queue(mail_q);
        }

    }    

    /// <summary>
    /// A second notification kind, with the same save, load and send pattern, using an only_errors
    /// flag in place of a sub-type.
    /// </summary>
    public class RCNotifyZBRBraririo : RCNotify
    {
        /// <summary>
        /// Saved as the text of bool.ToString and read back with bool.Parse.
        /// </summary>
        public bool only_errors = false;

        /// <summary>
        /// only_errors keeps its default value false until unpack_from_xml or the copy constructor
        /// sets it.
        /// </summary>
        public RCNotifyZBRBraririo(string _name, int _id) : base(RCNotifyType.NOTIFY_TYPE_ZBR_BRARIRIO, false, _id, _name)
        {
        }

        public RCNotifyZBRBraririo(RCNotifyZBRBraririo _other) : base(_other)
        {
            // The base constructor copies the inherited fields, and only the flag is copied here.
            only_errors = _other.only_errors;
        }

        public override int get_tab_panel_index()
        {
            return 16;
        }

        /// <summary>
        /// Получить строку со значениями всех переменных класса которые необходимо сохранить в БД
        /// </summary>
        public override string get_xml_val()
        {
            string res = "";
            res += "<RCNotifyZBRBraririo>\r\n";
            if (to_addr.Trim() != "")
            {
                res += "<to>";
                res += xml_utils.str_to_xml(to_addr);
                res += "</to>\r\n";
            }
            if (to_subj.Trim() != "")
            {
                res += "<subj>";
                res += xml_utils.str_to_xml(to_subj);
                res += "</subj>\r\n";
            }
            res += "<only_errors>";
            // bool.ToString writes "True" or "False". bool.Parse in unpack_from_xml accepts these
            // without regard to case, and other text throws FormatException.
            res += only_errors.ToString();
            res += "</only_errors>\r\n";
            res += "</RCNotifyZBRBraririo>\r\n";
            return res;
        }

        public override void unpack_from_xml(string _xml_data)
        {
            // Same early return as in the first class: this literal leaves every field unchanged.
            if (_xml_data == "aaaaaaaaa")
            {
                return;
            }
            System.Xml.XmlDocument root = new System.Xml.XmlDocument();
            System.IO.StringReader read_val = new System.IO.StringReader(_xml_data);
            root.Load(read_val);
            // A missing root element leaves the fields as they were, and children other than
            // elements would fail the cast below.
            System.Xml.XmlNode main = root.GetElementsByTagName("RCNotifyZBRBraririo")[0];
            if (main == null)
                return;
            for (int f = 0; f < main.ChildNodes.Count; f++)
            {
                System.Xml.XmlElement el = (System.Xml.XmlElement)main.ChildNodes[f];
                string val = el.InnerText;
                if (el.Name == "to")
                {
                    to_addr = val;
                }
                if (el.Name == "subj")
                {
                    to_subj = val;
                }
                if (el.Name == "only_errors")
                {
                    // The value is trimmed first, so whitespace around True or False still parses.
                    only_errors = bool.Parse(val.Trim());
                }
               
            }
        }

        /// <summary>
        /// Sends err_msg with the flow name that ZbrMd5Factory.get_flow_name gives for op_type,
        /// using the same fallback queueing as the other send methods.
        /// </summary>
        public void try_send_notify_in_basic_error(RCSmtpNoterConfig smtpc,string err_msg, lkcb_workflow.CbZbrMd5Context.EZBRMd5OpType op_type)
        {
            if (!smtpc.noter_on)
                return;
            bool send_is_ok = false;            
            string body = "";

            body += "Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки новых файлов ЭС по потоку \"" + lkcb_workflow.ZbrMd5Factory.get_flow_name(op_type)+ "\":\r\n";
            body += "При обработке входящих файлов возникло исключение, текст ошибки: " + err_msg + "\r\n";
            
            body += "===========================================================================\r\n";
            body += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();
            RCSendMail mail_q = null;
            string cur_to = "";
            try
            {
                
                // The SMTP client, recipients, subject and encoding are set up the same way as in
                // the first class.
                System.Net.Mail.MailMessage msg = new System.Net.Mail.MailMessage();
                System.Net.Mail.SmtpClient smtp = new System.Net.Mail.SmtpClient();
                smtp.Port = smtpc.smtp_port;
                smtp.EnableSsl = smtpc.enable_ssl;
                smtp.Host = smtpc.smtp_host;
                smtp.Timeout = smtpc.time_out_ms;
                smtp.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
                if (smtpc.user_name_login.Trim() != "")
                {
                    smtp.UseDefaultCredentials = false;
                    smtp.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                }
                else
                {
                    smtp.UseDefaultCredentials = true;
                }
                cur_to = smtpc.user_to;
                if (this.to_addr.Trim() != "")
                {
                    cur_to = this.to_addr;
                }
                msg.From = new System.Net.Mail.MailAddress(smtpc.user_from);
                System.Collections.Generic.List<string> to_lst = null;
                base_utils.extract_to_list(cur_to, out to_lst);
                for (int k = 0; k < to_lst.Count; k++)
                {
                    msg.To.Add(new System.Net.Mail.MailAddress(to_lst[k]));
                }
                msg.Subject = "SVK_Client_notification";
                if (this.to_subj.Trim() != "")
                {
                    msg.Subject = this.to_subj;
                }
                msg.Body = body;
                msg.BodyEncoding = System.Text.Encoding.UTF8;
                msg.SubjectEncoding = System.Text.Encoding.UTF8;

                string mess_1 = "На адрес(а) " + cur_to + " направлено уведомление \"" + this.name + "\"";
                mail_q = new RCSendMail(body, this.to_subj, cur_to, mess_1, this.name, smtpc);
                smtp.Send(msg);
                send_is_ok = true;
                smtp.Dispose();
                REvent evt1 = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, mess_1,"");
                evt1.log();

            }
            catch (Exception exc_)
            {
                REvent evt1 = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                "Ошибка отправки email уведомления '" + this.name + "'", "Ошибка отправки email уведомления '" + this.name + "' пользователю " + cur_to + "\r\n" + exc_.Message );
                evt1.log();
            }
            if (! send_is_ok)
                RCSendMail.add_global_queue(mail_q);
        }

        /// <summary>
        /// The flow name and body text both come from operations_info_data: its op_type picks the
        /// name, and get_multy_line_note_info_string supplies the details.
        /// </summary>
        public void try_send_notify_on_new_messages_inc(RCSmtpNoterConfig smtpc, lkcb_workflow.CbZbrOperationInfo operations_info_data)
        {
            if (!smtpc.noter_on)
                return;
            bool send_is_ok = false;
            

            string body = "";

            body += "Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки новых файлов ЭС по потоку \"" + lkcb_workflow.ZbrMd5Factory.get_flow_name(operations_info_data.op_type) + "\":\r\n";
            body += operations_info_data.get_multy_line_note_info_string() + "\r\n";
            
            body += "===========================================================================\r\n";
            body += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();
            RCSendMail mail_q = null;
            string cur_to = "";
            try
            {

                // The sending steps and fallback queueing match try_send_notify_in_basic_error.
                System.Net.Mail.MailMessage msg = new System.Net.Mail.MailMessage();
                System.Net.Mail.SmtpClient smtp = new System.Net.Mail.SmtpClient();
                smtp.Port = smtpc.smtp_port;
                smtp.EnableSsl = smtpc.enable_ssl;
                smtp.Host = smtpc.smtp_host;
                smtp.Timeout = smtpc.time_out_ms;
                smtp.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
                if (smtpc.user_name_login.Trim() != "")
                {
                    smtp.UseDefaultCredentials = false;
                    smtp.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                }
                else
                {
                    smtp.UseDefaultCredentials = true;
                }
                cur_to = smtpc.user_to;
                if (this.to_addr.Trim() != "")
                {
                    cur_to = this.to_addr;
                }
                msg.From = new System.Net.Mail.MailAddress(smtpc.user_from);
                System.Collections.Generic.List<string> to_lst = null;
                base_utils.extract_to_list(cur_to, out to_lst);
                for (int k = 0; k < to_lst.Count; k++)
                {
                    msg.To.Add(new System.Net.Mail.MailAddress(to_lst[k]));
                }
                msg.Subject = "SVK_Client_notification";
                if (this.to_subj.Trim() != "")
                {
                    msg.Subject = this.to_subj;
                }
                msg.Body = body;
                msg.BodyEncoding = System.Text.Encoding.UTF8;
                msg.SubjectEncoding = System.Text.Encoding.UTF8;

                string mess_1 = "На адрес(а) " + cur_to + " направлено уведомление \"" + this.name + "\"";
                mail_q = new RCSendMail(body, this.to_subj, cur_to, mess_1, this.name, smtpc);
                smtp.Send(msg);
                send_is_ok = true;
                smtp.Dispose();
                REvent evt1 = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, mess_1, "");
                evt1.log();

            }
            catch (Exception exc_)
            {
                REvent evt1 = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                "Ошибка отправки email уведомления '" + this.name + "'", "Ошибка отправки email уведомления '" + this.name + "' пользователю " + cur_to + "\r\n" + exc_.Message);
                evt1.log();
            }
            if (!send_is_ok)
                RCSendMail.add_global_queue(mail_q);
        }
    }

    /// <summary>
    /// A hook for checking an input file together with its attached files. Because the method is
    /// virtual, a derived class can refuse files.
    /// </summary>
    public class RFileInputChecker
    {
        /// <summary>
        /// Ignores both arguments and returns true, so with this base class no file is ever
        /// refused.
        /// </summary>
        public virtual bool check_input_file(string full_f_path, System.Collections.Generic.List<string> attached_files)
        {
            return true;
        }

    }
}
