/*
 * Defines two email notifications built on RCNotify: one for errors raised while rules run, one
 * for receipts received for outgoing documents. Each keeps an optional recipient override
 * (to_addr) and subject override (to_subj), and writes them to and reads them from a small XML
 * element. Each sends a single SMTP message using the shared RCSmtpNoterConfig, and does nothing
 * when noter_on is off. When sending fails, it logs a warning and passes an RCSendMail copy of the
 * message to RCSendMail.add_global_queue. The receipt notification sends only when the result code
 * passed in matches its ok_flag and error_flag settings.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Text;
using System.Xml;

namespace ixvobex
{

public class RCNotifyRuntimeError : RCNotify
{
    public RCNotifyRuntimeError(string _name, int _id) : base(RCNotifyType.NOTIFY_TYPE_RUNTIME_ERROR, false, _id, _name) { }
    public RCNotifyRuntimeError(RCNotifyRuntimeError _other) : base(_other) { }
    public override int get_tab_panel_index() { return 7; }

    /// <summary>
    /// If the input equals the literal sentinel, or no RCNotifyRuntimeError element exists, this
    /// returns before clearing, so the current to_addr and to_subj are kept. Once the element is
    /// found, both fields are reset to empty, so a missing child means no override.
    /// </summary>
    public override void unpack_from_xml(string _xml_data)
    {
        if (_xml_data == "aaaaaaaaa")
            return;
        XmlDocument xd = new XmlDocument();
        // A null XmlResolver keeps the loader from resolving external entities or DTDs that the
        // text references.
        xd.XmlResolver = null;
        System.IO.StringReader sr = new System.IO.StringReader(_xml_data);
        xd.Load(sr);
        // The XmlNodeList indexer returns null instead of throwing when nothing matches, and the
        // check below depends on that.
        XmlNode node0 = xd.GetElementsByTagName("RCNotifyRuntimeError")[0];
        if (node0 == null)
            return;
        to_addr = "";
        to_subj = "";
        for (int i = 0; i < node0.ChildNodes.Count; i++)
        {
            // Children with other names are ignored, and if a name repeats, the last value wins.
            XmlElement elem_i = (XmlElement)node0.ChildNodes[i];
            string val = elem_i.InnerText;
            if (elem_i.Name == "to")
                to_addr = val;
            if (elem_i.Name == "subj")
                to_subj = val;
        }
    }

    /// <summary>
    /// Builds the element by joining strings and escapes values with xml_utils.str_to_xml. A blank
    /// or whitespace-only field is left out, and unpack_from_xml reads a missing field back as
    /// empty. Example: to_addr "a@b" with an empty subject gives three CRLF-ended lines: the
    /// opening tag, &lt;to&gt;a@b&lt;/to&gt;, and the closing tag.
    /// </summary>
    public override string get_xml_val()
    {
        string res_xml = "<RCNotifyRuntimeError>\r\n";
        if(to_addr.Trim() != "")
        {
            res_xml += "<to>";
            res_xml += xml_utils.str_to_xml(to_addr);
            res_xml += "</to>\r\n";
        }
        if (to_subj.Trim() != "")
        {
            res_xml += "<subj>";
            res_xml += xml_utils.str_to_xml(to_subj);
            res_xml += "</subj>\r\n";
        }
        res_xml += "</RCNotifyRuntimeError>\r\n";
        return res_xml;
    }

    /// <summary>
    /// Sends synchronously. rule_name and was_stopped only add lines to the body, and an empty
    /// rule_name leaves out the rule line.
    /// </summary>
    public void try_send_notify(RCSmtpNoterConfig smtpc, string err_msg, bool was_stopped, string rule_name = "")
    {
        // Declared outside the try so the failure branch below can pass it to
        // RCSendMail.add_global_queue.
        RCSendMail rcsm = null;
        if (smtpc.noter_on)
        {
            // Kept outside the try so the warning can still name the recipients when sending
            // fails.
            string to = "";
            bool send_ok = false;
            try
            {
                MailMessage msg = new MailMessage();
                SmtpClient sc = new SmtpClient();
                sc.Port = smtpc.smtp_port;
                sc.Host = smtpc.smtp_host;
                sc.Timeout = smtpc.time_out_ms;
                sc.EnableSsl = smtpc.enable_ssl;
                sc.DeliveryMethod = SmtpDeliveryMethod.Network;
                to = smtpc.user_to;
                // A non-blank to_addr replaces the configured user_to completely; it is not added
                // to it.
                if (to_addr.Trim() != "")
                    to = to_addr;
                // A blank login uses the process default credentials; otherwise the stored login
                // and password are sent.
                if (smtpc.user_name_login.Trim() != "")
                {
                    sc.UseDefaultCredentials = false;
                    sc.Credentials = new System.Net.NetworkCredential(
                        smtpc.user_name_login, smtpc.user_name_pwd
                    );
                }
                else
                    sc.UseDefaultCredentials = true;
                msg.From = new MailAddress(smtpc.user_from);
                List<string> to_emails;
                // The recipient string is split into separate addresses, and each becomes its own
                // To entry. A malformed address makes MailAddress throw, which goes to the catch
                // blocks below.
                base_utils.extract_to_list(to, out to_emails);
                for (int ii = 0; ii < to_emails.Count; ii++)
                    msg.To.Add(new MailAddress(to_emails[ii]));
                // Fixed default subject, replaced when to_subj is non-blank.
                msg.Subject = "SVK_Client_notification";
                if(to_subj.Trim() != "")
                    msg.Subject = to_subj;
                string body = "Уважаемый сотрудник банка, данное уведомление сформировано по факту возникновения ошибки в процессе работы службы RCollector:\r\n";
                body += err_msg;
                body += "\r\n";
                if(rule_name != "")
                {
                    body += ("\r\nПравило, в котором возникла ошибка: \"" + rule_name + "\"");
                    body += "\r\n";
                }
                // The timestamp is taken when the message is built, in local time and the current
                // culture's format.
                body += "Дата формирования уведомления (дата возникновения ошибки): " + DateTime.Now.ToString() + "\r\n";
                if (was_stopped)
                    body += "ПРОЦЕСС ВЫПОЛНЕНИЯ ПРАВИЛ БЫЛ ОСТАНОВЛЕН.";
                msg.Body = body;
                msg.BodyEncoding = System.Text.Encoding.UTF8;
                msg.SubjectEncoding = System.Text.Encoding.UTF8;
                // Built just before Send, using the raw to_subj, the resolved recipient string and
                // the notification name, so a queued retry carries the same content.
                rcsm = new RCSendMail(body, to_subj, to, "", this.name, smtpc);
                sc.Send(msg);
                // send_ok becomes true only after Send returns; any exception leaves it false and
                // leads to the retry path.
                send_ok = true;
                sc.Dispose();
            }
            catch (SystemException ee)
            {
                // The exception is passed to RexBaseException and not rethrown, and execution
                // continues with the send_ok check.
                new RexBaseException(ee);
            }
            catch (Exception ee1)
            {
                new RexBaseException(ee1.Message, ee1.Message);
            }
            // On failure, the message copy is queued globally and a warning naming the
            // notification and the recipients is logged.
            if (send_ok == false)
            {
                RCSendMail.add_global_queue(rcsm);
                REvent eee = new REvent(
                    ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                    "Ошибка отправки email уведомления '" + this.name + "' пользователю " + to, ""
                );
                eee.log();
            }
        }
    }
}

/// <summary>
/// Receipt notification. Its flags pick which result codes trigger an email, and the base
/// constructor gets true here, where the runtime-error class passes false.
/// </summary>
public class RCNotifyErrIES1 : RCNotify
{
    /// <summary>
    /// Enables sending when result_proc equals 4; off by default.
    /// </summary>
    public bool ok_flag = false;
    /// <summary>
    /// Enables sending when result_proc equals 1 or has bit 512 set; on by default.
    /// </summary>
    public bool error_flag = true;
    public RCNotifyErrIES1(string _name, int _id) : base(RCNotifyType.NOTIFY_TYPE_ERR_IES1, true, _id, _name) { }
    /// <summary>
    /// Copies both flags as well as the base state, so the copy makes the same send decisions.
    /// </summary>
    public RCNotifyErrIES1(RCNotifyErrIES1 _other) : base(_other) 
    {
        ok_flag = _other.ok_flag;
        error_flag = _other.error_flag;
    }

    public override int get_tab_panel_index() { return 1; }

    /// <summary>
    /// Same rules as the runtime-error variant, plus the flags. A flag becomes true only for the
    /// exact text "true", so "True" or "1" give false. Flags are not reset first, so a missing flag
    /// element keeps its current value, while to and subj are cleared.
    /// </summary>
    public override void unpack_from_xml(string _xml_data)
    {
        if (_xml_data == "aaaaaaaaa")
            return;
        XmlDocument xd = new XmlDocument();
        xd.XmlResolver = null;
        System.IO.StringReader sr = new System.IO.StringReader(_xml_data);
        xd.Load(sr);
        XmlNode node0 = xd.GetElementsByTagName("RCNotifyErrIES1")[0];
        if (node0 == null)
            return;
        to_addr = "";
        to_subj = "";
        for (int i = 0; i < node0.ChildNodes.Count; i++)
        {
            XmlElement elem_i = (XmlElement)node0.ChildNodes[i];
            string val = elem_i.InnerText;
            if (elem_i.Name == "error_flag")
                error_flag = val == "true";
            if (elem_i.Name == "ok_flag")
                ok_flag = val == "true";
            if (elem_i.Name == "to")
                to_addr = val;
            if(elem_i.Name == "subj")
                to_subj = val;
        }
    }

    /// <summary>
    /// Always writes both flags, error_flag first and ok_flag last, with the optional to and subj
    /// in between. On reading back, a flag is true only if bool_to_xml_str wrote exactly "true".
    /// </summary>
    public override string get_xml_val()
    {
        string res_xml = "<RCNotifyErrIES1>\r\n";
        res_xml += "<error_flag>";
        res_xml += xml_utils.bool_to_xml_str(error_flag);
        res_xml += "</error_flag>\r\n";
        if (to_addr.Trim() != "")
        {
            res_xml += "<to>";
            res_xml += xml_utils.str_to_xml(to_addr);
            res_xml += "</to>\r\n";
        }
        if (to_subj.Trim() != "")
        {
            res_xml += "<subj>";
            res_xml += xml_utils.str_to_xml(to_subj);
            res_xml += "</subj>\r\n";
        }
        res_xml += "<ok_flag>";
        res_xml += xml_utils.bool_to_xml_str(ok_flag);
        res_xml += "</ok_flag>\r\n";
        res_xml += "</RCNotifyErrIES1>\r\n";
        return res_xml;
    }
    /// <summary>
    /// Builds the text first, then sends only when result_proc matches the flags and smtpc.noter_on
    /// is set. On success it logs an event tied to context and, when one is given, the form id.
    /// </summary>
    public void try_send_notify(
            RCWorkContext context,
            RCFormTag f_tag,
            RCSmtpNoterConfig smtpc,
            string doc_req,
            DateTime doc_date,
            uint result_proc,
            string body_long,
            string body_short
    )
    {
        string f_name = "";
        // Without a form tag, the form clause is left out of the quotation line.
        if (f_tag != null)
            f_name = "\"" + f_tag.get_name() + "\"";
        // Only the date part is used, in the current culture's short format.
        string doc_date_str = doc_date.Date.ToShortDateString();
        string body_quotation = "Получена квитанция " + doc_req + " на исх.документ с отчетной датой " + doc_date_str;
        if (f_name != "")
            body_quotation += " и формой " + f_name;
        body_quotation += ", результат: " + body_short;
        string body_client_notif = body_quotation + "\r\n";
        body_client_notif += "Полный текст квитанции:\r\n";
        body_client_notif += body_long;
        bool client_notify_we_should_send = false;
        // Three separate tests, and any one of them selects sending. Example: with error_flag true
        // and result_proc 513, 513 is not 1, but 513 & 512 = 512 > 0, so mail is sent. With
        // ok_flag true and result_proc 4 it is also sent; result_proc 2 sends nothing.
        if (ok_flag && (result_proc == 4u))
            client_notify_we_should_send = true;
        if (error_flag && (result_proc == 1u))
            client_notify_we_should_send = true;
        if (error_flag && ((result_proc & 512u) > 0))
            client_notify_we_should_send = true;
        // The non-short-circuit & evaluates both sides; for bools the result equals &&.
        if (smtpc.noter_on & client_notify_we_should_send)
        {
            string to = "";
            bool send_ok = false;
            RCSendMail rcsm = null;
            try
            {
                MailMessage msg = new MailMessage();
                SmtpClient sc = new SmtpClient();
                sc.Port = smtpc.smtp_port;
                sc.EnableSsl = smtpc.enable_ssl;
                sc.Host = smtpc.smtp_host;
                sc.Timeout = smtpc.time_out_ms;
                sc.DeliveryMethod = SmtpDeliveryMethod.Network;
                to = smtpc.user_to;
                if (to_addr.Trim() != "")
                    to = to_addr;
                if (smtpc.user_name_login.Trim() != "")
                {
                    sc.UseDefaultCredentials = false;
                    sc.Credentials = new System.Net.NetworkCredential(
                        smtpc.user_name_login, smtpc.user_name_pwd
                    );
                }
                else
                    sc.UseDefaultCredentials = true;

                msg.From = new MailAddress(smtpc.user_from);
                List<string> to_emails;
                base_utils.extract_to_list(to, out to_emails);
                for (int ii = 0; ii < to_emails.Count; ii++)
                    msg.To.Add(new MailAddress(to_emails[ii]));
                msg.Subject = "SVK_Client_notification";
                if(to_subj.Trim() != "")
                    msg.Subject = to_subj;
                msg.Body = body_client_notif;
                msg.BodyEncoding = System.Text.Encoding.UTF8;
                msg.SubjectEncoding = System.Text.Encoding.UTF8;
                // Built before Send so a retry copy exists if Send throws.
                rcsm = new RCSendMail(body_client_notif, to_subj, to, "", this.name, smtpc);
                sc.Send(msg);
                send_ok = true;
                sc.Dispose();

                // Logged only after Send succeeds, carrying the work context and the same text as
                // both messages.
                REventContext contx = new REventContext(
                    context, 
                    "Пользователю " + to + " направлено уведомление \"" + this.name + "\" по эл.почте.",
                    "Пользователю " + to + " направлено уведомление \"" + this.name + "\" по эл.почте."
                );
                if (f_tag != null)
                    contx.set_tag_form_id(f_tag.get_id());
                contx.log();
            }
            catch (SystemException ee)
            {
                new RexBaseException(ee);
            }
            catch (Exception ee1)
            {
                new RexBaseException(ee1.Message, ee1.Message);
            }
            if (send_ok == false)
            {
                // Unlike the runtime-error path, this warning is tied to the work context before
                // logging, and the copy is queued after the log call.
                REvent eee = new REvent(
                    ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                    "Ошибка отправки email уведомления '" + this.name + "' пользователю " + to, ""
                );
                eee.set_context_params(context);
                eee.log();
                RCSendMail.add_global_queue(rcsm);
            }
        }
    }
}
}
