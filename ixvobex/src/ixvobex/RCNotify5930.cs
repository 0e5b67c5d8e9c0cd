/*
 * Builds and emails notifications for the 5930 data-exchange task, and keeps the settings for each
 * notification rule. Each instance is one rule: its sub type decides which messages it produces,
 * and its address and subject override the SMTP defaults. Each try_send method first composes a
 * text body, prefixing a test-flow banner when asked, and then sends it through a new SmtpClient
 * configured from RCSmtpNoterConfig. Most of them hand a failed send to the RCSendMail global
 * queue, while try_send_notify_on_new_messages_inc only logs the failure and reports it to its
 * caller. inspect_new_incoming_es polls the s_5930_files table and marks files as notified only
 * after that call returns true, keeping a static per-file failure counter shared by all instances.
 */
using System;
using System.Xml;
using System.ServiceProcess;
using System.Collections.Generic;
using System.Net.Mail;
using Npgsql;
using System.Text;
using System.IO;
using System.Threading;
using System.Security;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Net;
using System.Linq;

namespace ixvobex
{
    /// <summary>
    /// A notification rule of type NOTIFY_TYPE_5930; the inherited fields to_addr, to_subj and name
    /// are read by every send method and by the XML round trip.
    /// </summary>
    internal class RCNotify5930 : RCNotify
    {
        /// <summary>
        /// Selects which event this rule reports; inspect_new_incoming_es acts only for the two
        /// IN_*_NEW values and returns early for the others.
        /// </summary>
        public RCNotify5930Type not_sub_type = RCNotify5930Type.NOTIFY_5930_IN_REVERSE_NEW;
        /// <summary>
        /// Minutes value kept with the rule: copied by the copy constructor, written by get_xml_val
        /// and read back by unpack_from_xml.
        /// </summary>
        protected int delay_period_min = 2;
        /// <summary>
        /// Failure counts keyed by short file name, static so every instance shares them across
        /// polling passes. It starts as null and is created lazily by inspect_new_incoming_es; a
        /// key that reaches 3 makes that file skipped.
        /// </summary>
        private static volatile SortedList<string, int> send_es_err_counts = null;
        /// <summary>
        /// The base receives NOTIFY_TYPE_5930 and false, and the caller supplies only the id, name
        /// and sub type.
        /// </summary>
        public RCNotify5930(string _name, int _id, RCNotify5930Type not_fns_type) : base(RCNotifyType.NOTIFY_TYPE_5930, false, _id, _name)
        {
            not_sub_type = not_fns_type;
        }
        /// <summary>
        /// The base copy constructor copies the inherited state; the two fields declared here are
        /// copied explicitly after it.
        /// </summary>
        public RCNotify5930(RCNotify5930 _other) : base(_other)
        {
            not_sub_type = _other.not_sub_type;
            delay_period_min = _other.delay_period_min;
        }
        public override int get_tab_panel_index() { return (int)EWTabPanels.TP_NOTIFY_5930; }
        /// <summary>
        /// Builds the XML fragment that unpack_from_xml reads back. to and subj are written only
        /// when they are not blank after trimming, so a blank address leaves the element out
        /// entirely. The sub type is stored as its integer value; for example, an enum value of 3
        /// is written as &lt;not_sub_type&gt;3&lt;/not_sub_type&gt;.
        /// </summary>
        public override string get_xml_val()
        {
            string xml_data = "<RCNotify5930>\r\n";
            xml_data += "<not_sub_type>"; xml_data += ((int)not_sub_type).ToString(); xml_data += "</not_sub_type>\r\n";
            // Text fields pass through xml_utils.str_to_xml before being embedded, because the
            // fragment is built by plain string concatenation.
            if (to_addr.Trim() != "") { xml_data += "<to>"; xml_data += ixvobex.xml_utils.str_to_xml(to_addr); xml_data += "</to>\r\n"; }
            if (to_subj.Trim() != "") { xml_data += "<subj>"; xml_data += ixvobex.xml_utils.str_to_xml(to_subj); xml_data += "</subj>\r\n"; }
            xml_data += "<delay_period_min>"; xml_data += delay_period_min.ToString(); xml_data += "</delay_period_min>\r\n";
            xml_data += "</RCNotify5930>\r\n";
            return xml_data;
        }
        /// <summary>
        /// Parses the fragment written by get_xml_val and overwrites only the fields whose elements
        /// are present, so fields missing from the XML keep their current values.
        /// </summary>
        public override void unpack_from_xml(string _xml_data)
        {
            // A payload equal to this fixed literal is ignored and leaves every field unchanged.
            if (_xml_data == "aaaaaaaaa") { return; }
            XmlDocument xml_doc = new XmlDocument();
            // A null XmlResolver stops XmlDocument from resolving external references while
            // loading.
            xml_doc.XmlResolver = null;
            System.IO.StringReader sr = new System.IO.StringReader(_xml_data);
            xml_doc.Load(sr);
            // The XmlNodeList indexer returns null when no RCNotify5930 element exists, and the
            // following check then leaves the object untouched.
            XmlNode xm_notify = xml_doc.GetElementsByTagName("RCNotify5930")[0];
            if (xm_notify == null) { return; }
            // Each child node is cast to XmlElement and matched by name; names that match none of
            // the four cases are skipped.
            for (int i = 0; i < xm_notify.ChildNodes.Count; i++)
            {
                XmlElement xm_elem = (XmlElement)xm_notify.ChildNodes[i];
                string txt = xm_elem.InnerText;
                // int.Parse throws on text that is not a number, so a malformed sub type aborts
                // the rest of the loop.
                if (xm_elem.Name == "not_sub_type") { not_sub_type = (RCNotify5930Type)int.Parse(txt); }
                if (xm_elem.Name == "to") { to_addr = txt; }
                if (xm_elem.Name == "subj") { to_subj = txt; }
                // TryParse sets the field to 0 on failure, so "abc" gives delay_period_min = 0,
                // while " 5 " gives 5 because the text is trimmed first.
                if (xm_elem.Name == "delay_period_min") { int.TryParse(txt.Trim(), out delay_period_min); }
            }
        }
        /// <summary>
        /// Sends a status-change report for one outgoing message. The body combines the short
        /// status, the transport message data, the long ES data and the full status data taken from
        /// out_msg_info.
        /// </summary>
        public void try_send_notify_out_msg_report(RCSmtpNoterConfig smtpc, lkcb_workflow.RCP5OutMessageInfo out_msg_info)
        {
            string ps_st_pref = "";
            // The banner is added only for test-flow messages, and it goes after the greeting line
            // instead of at the top as in the other methods.
            if (out_msg_info.get_test_flow_flag) { ps_st_pref = test_flow_st_prefix; }
            string message = "Добрый день!\r\n"+ps_st_pref+"Статус отправки в Личный Кабинет Банка России изменился на: " + out_msg_info.get_short_last_status_info() + ".\r\n\r\n";
            message += "Данные отправляемого сообщения:\r\n" + out_msg_info.get_tran_msg_info() + "\r\n";
            message += "Данные отправляемого ЭС в составе сообщения:\r\n" + out_msg_info.get_long_es_info() + "\r\n";
            message += "Данные по статусу:\r\n" + out_msg_info.get_full_last_status_info() + "\r\n";
            message += "\r\nДата формирования уведомления: " + System.DateTime.Now.ToString();
            //реальная отправка уведомления
            if (smtpc.noter_on == true)
            {
                bool was_email = false;
                string to_list = "";
                RCSendMail sn_new = null;
                try
                {
                    MailMessage msg = new MailMessage();
                    SmtpClient smtp = new SmtpClient();
                    smtp.Port = smtpc.smtp_port;
                    smtp.EnableSsl = smtpc.enable_ssl;
                    smtp.Host = smtpc.smtp_host;
                    smtp.Timeout = smtpc.time_out_ms;
                    smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                    // Explicit credentials are used only when a login is configured; otherwise
                    // SmtpClient falls back to default credentials.
                    if (smtpc.user_name_login.Trim() != "")
                    {
                        smtp.UseDefaultCredentials = false;
                        smtp.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                    {
                        smtp.UseDefaultCredentials = true;
                    }
                    // The rule's own address list overrides the global recipient list whenever it
                    // is not blank.
                    to_list = smtpc.user_to;
                    if (this.to_addr.Trim() != "") { to_list = this.to_addr; }
                    msg.From = new MailAddress(smtpc.user_from);
                    List<string> to_arr = null;
                    // The address string is split into single addresses by extract_to_list; each
                    // one becomes a MailAddress, whose constructor throws on a malformed address,
                    // and the catch blocks below handle that exception.
                    base_utils.extract_to_list(to_list, out to_arr);
                    for (int k = 0; k < to_arr.Count; k++) { msg.To.Add(new MailAddress(to_arr[k])); }
                    // Fixed default subject, replaced by the rule's subject when that subject is
                    // not blank.
                    msg.Subject = "SVK_Client_notification";
                    if (to_subj.Trim() != "") { msg.Subject = to_subj; }
                    msg.Body = message;
                    msg.BodyEncoding = Encoding.UTF8;
                    msg.SubjectEncoding = Encoding.UTF8;
                    string log_msg = "На адрес(а) " + to_list + " направлено уведомление \"" + sub_type_to_str(not_sub_type) + "\" (Активы-КО,5930)";
                    // The queued copy is created before the send, so a failure in smtp.Send can
                    // hand exactly this message to the retry queue below.
                    sn_new = new RCSendMail(message, to_subj, to_list, log_msg, name, smtpc);
                    // was_email turns true only after Send returns, and the info event is logged
                    // only on that path.
                    smtp.Send(msg);
                    was_email = true;
                    smtp.Dispose();
                    new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, log_msg, "").log();
                }
                catch (SystemException exc) { new RexBaseException(exc); }
                catch (Exception e) { new RexBaseException(e.Message, e.Message, true); }
                // Any exception in the try block leaves was_email false, so the stored sn_new is
                // added to the global queue and a warning naming the rule and recipients is
                // logged.
                if (was_email == false)
                {
                    RCSendMail.add_global_queue(sn_new);
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "' пользователю " + to_list, "").log();
                }
            }
        }
        /// <summary>
        /// Emails the text of an exception raised while processing 5930 files. The explanatory
        /// preamble is chosen by sub type: OUT_BASIC_ERROR describes the outgoing path, IN_ERROR
        /// the incoming one, and other sub types get neither, so the body starts directly with the
        /// exception message.
        /// </summary>
        public void try_send_notify_basic_error_exc(RCSmtpNoterConfig smtpc, SystemException sys_exc, bool is_test_flow)
        {
            string message = "";
            if (is_test_flow) { message += test_flow_st_prefix; }
            if (not_sub_type == RCNotify5930Type.NOTIFY_5930_OUT_BASIC_ERROR)
            { message += "Уважаемый сотрудник банка, данное уведомление сформировано в результате попытки обработки файлов ЭС по задаче \"5930, Активы-КО\" на дальнейшую отправку на ЕПВВ.\r\n Возникла исключительная ситуация, проверте файл журнала, текст исключения:\r\nEXCEPTION: "; }
            if (not_sub_type == RCNotify5930Type.NOTIFY_5930_IN_ERROR)
            { message += "Уважаемый сотрудник банка, данное уведомление сформировано в результате попытки обработки файлов ЭС по задаче \"5930, Активы-КО\" (Входящий поток).\r\n Возникла исключительная ситуация, проверте файл журнала, текст исключения:\r\nEXCEPTION: "; }
            message += sys_exc.Message + "\r\n\r\n";
            // Only one level of InnerException is included; deeper inner exceptions are not
            // followed.
            if (sys_exc.InnerException != null) { message += "INNER EXCEPTION (исключительная ситуация): " + sys_exc.InnerException.Message + "\r\n\r\n"; }
            message += "\r\n\r\nДата формирования уведомления: " + System.DateTime.Now.ToString();
            //реальная отправка уведомления
            if (smtpc.noter_on == true)
            {
                bool was_email = false;
                RCSendMail sn_new = null;
                string to_list = "";
                try
                {
                    MailMessage msg = new MailMessage();
                    SmtpClient smtp = new SmtpClient();
                    smtp.Port = smtpc.smtp_port;
                    smtp.EnableSsl = smtpc.enable_ssl;
                    smtp.Host = smtpc.smtp_host;
                    smtp.Timeout = smtpc.time_out_ms;
                    smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                    if (smtpc.user_name_login.Trim() != "")
                    {
                        smtp.UseDefaultCredentials = false;
                        smtp.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                    {
                        smtp.UseDefaultCredentials = true;
                    }
                    to_list = smtpc.user_to;
                    if (this.to_addr.Trim() != "") { to_list = this.to_addr; }
                    msg.From = new MailAddress(smtpc.user_from);
                    List<string> to_arr = null;
                    base_utils.extract_to_list(to_list, out to_arr);
                    for (int k = 0; k < to_arr.Count; k++) { msg.To.Add(new MailAddress(to_arr[k])); }
                    msg.Subject = "SVK_Client_notification";
                    if (to_subj.Trim() != "") { msg.Subject = to_subj; }
                    msg.Body = message;
                    msg.BodyEncoding = Encoding.UTF8;
                    msg.SubjectEncoding = Encoding.UTF8;
                    // The log text names the rule's sub type through sub_type_to_str, so unknown
                    // sub types yield an empty quoted label.
                    string log_msg = "На адрес(а) " + to_list + " направлено уведомление \"" + sub_type_to_str(not_sub_type) + "\" (5930)";
                    sn_new = new RCSendMail(message, to_subj, to_list, log_msg, name, smtpc);
                    smtp.Send(msg);
                    was_email = true;
                    smtp.Dispose();
                    new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, log_msg, "").log();
                }
                catch (SystemException exc) { new RexBaseException(exc); }
                catch (Exception e) { new RexBaseException(e.Message, e.Message, true); }
                // The retry path matches the other send methods: queue the prepared RCSendMail and
                // log a warning.
                if (was_email == false)
                {
                    RCSendMail.add_global_queue(sn_new);
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "' пользователю " + to_list, "").log();
                }
            }
        }
        /// <summary>
        /// Constant label for the task, returned with a trailing colon and space so callers can put
        /// it directly in front of other text.
        /// </summary>
        public string get_task_name() { return "Активы КО (5930): "; }
        /// <summary>
        /// Reports one outgoing ES file that failed a logic check, naming the file and the check
        /// message. It tells the user to fix the cause and place the file again.
        /// </summary>
        public void try_send_notify_out_logic_error_files(RCSmtpNoterConfig smtpc, string es_f_name, string logic_error_msg, bool is_test_flow)
        {
            string message = "";
            if (is_test_flow) { message += test_flow_st_prefix; }
            message += "Уважаемый сотрудник банка, данное уведомление сформировано в результате попытки обработки файлов ЭС по задаче \"5930, Активы-КО\" на дальнейшую отправку на ЕПВВ.\r\n";
            message += "  Файл " + es_f_name + " не прошел проверку при отправке: " + logic_error_msg + ";\r\n\r\n";
            message += "Пользователь может увидеть данное ЭС в папке 'Активы КО (исходящие)' RCollector";
            message += "\r\nДля отправки ЭС - устраните причину ошибки и выложите ЭС повторно.";
            message += "\r\nДата формирования уведомления: " + System.DateTime.Now.ToString();
            //реальная отправка уведомления
            if (smtpc.noter_on == true)
            {
                bool was_email = false;
                RCSendMail sn_new = null;
                string to_list = "";
                try
                {
                    MailMessage msg = new MailMessage();
                    SmtpClient smtp = new SmtpClient();
                    smtp.Port = smtpc.smtp_port;
                    smtp.EnableSsl = smtpc.enable_ssl;
                    smtp.Host = smtpc.smtp_host;
                    smtp.Timeout = smtpc.time_out_ms;
                    smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                    if (smtpc.user_name_login.Trim() != "")
                    {
                        smtp.UseDefaultCredentials = false;
                        smtp.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                    {
                        smtp.UseDefaultCredentials = true;
                    }
                    to_list = smtpc.user_to;
                    if (this.to_addr.Trim() != "") { to_list = this.to_addr; }
                    msg.From = new MailAddress(smtpc.user_from);
                    List<string> to_arr = null;
                    base_utils.extract_to_list(to_list, out to_arr);
                    for (int k = 0; k < to_arr.Count; k++) { msg.To.Add(new MailAddress(to_arr[k])); }
                    msg.Subject = "SVK_Client_notification";
                    if (to_subj.Trim() != "") { msg.Subject = to_subj; }
                    msg.Body = message;
                    msg.BodyEncoding = Encoding.UTF8;
                    msg.SubjectEncoding = Encoding.UTF8;
                    string log_msg = "На адрес(а) " + to_list + " направлено уведомление \"" + sub_type_to_str(not_sub_type) + "\" (5930)";
                    sn_new = new RCSendMail(message, to_subj, to_list, log_msg, name, smtpc);
                    smtp.Send(msg);
                    was_email = true;
                    smtp.Dispose();
                    new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, log_msg, "").log();
                }
                catch (SystemException exc) { new RexBaseException(exc); }
                catch (Exception e) { new RexBaseException(e.Message, e.Message, true); }
                if (was_email == false)
                {
                    RCSendMail.add_global_queue(sn_new);
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "' пользователю " + to_list, "").log();
                }
            }
        }

        /// <summary>
        /// Combines several incoming-flow error texts into one email with a numbered list and a
        /// closing line saying the messages were excluded from further processing.
        /// </summary>
        public void try_send_notify_in_basic_errors_messages(RCSmtpNoterConfig smtpc, List<string> err_messages, bool is_test_flow)
        {
            string message = "";
            if (is_test_flow) { message += test_flow_st_prefix; }
            message += "Уважаемый сотрудник банка, данное уведомление сформировано в результате попытки обработки файлов ЭС по потоку \"5930, Активы-КО\" - входящий поток от ЕПВВ. ";
            // Exactly one error uses the singular wording; any other count, zero included, uses
            // the plural form with the number, for example "Обнаружено ошибок - 3".
            if (err_messages.Count == 1) { message += " Обнаружена ошибка:\r\n"; } else { message += " Обнаружено ошибок - " + err_messages.Count.ToString() + ":\r\n"; }
            for (int i = 0; i < err_messages.Count; i++)
            {
                // Items are numbered from 1, and each is followed by a separator line of equals
                // signs.
                message += "  " + (i + 1).ToString() + ": " + err_messages[i];
                message += "========================================================================================\r\n";
            }
            message += "\r\n";
            message += "Из-за ошибок, сообщения исключены из дальнейшей обработки\r\n";
            message += "\r\nДата формирования уведомления: " + System.DateTime.Now.ToString();
            // реальная отправка уведомления
            if (smtpc.noter_on)
            {
                bool was_email = false;
                RCSendMail sn_new = null;
                string to_list = "";
                try
                {
                    MailMessage msg = new MailMessage();
                    SmtpClient smtp = new SmtpClient();
                    smtp.Port = smtpc.smtp_port;
                    smtp.EnableSsl = smtpc.enable_ssl;
                    smtp.Host = smtpc.smtp_host;
                    smtp.Timeout = smtpc.time_out_ms;
                    smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                    if (smtpc.user_name_login.Trim() != "")
                    {
                        smtp.UseDefaultCredentials = false;
                        smtp.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                    {
                        smtp.UseDefaultCredentials = true;
                    }
                    to_list = smtpc.user_to;
                    if (this.to_addr.Trim() != "") { to_list = this.to_addr; }
                    msg.From = new MailAddress(smtpc.user_from);
                    List<string> to_arr = null;
                    base_utils.extract_to_list(to_list, out to_arr);
                    for (int k = 0; k < to_arr.Count; k++) { msg.To.Add(new MailAddress(to_arr[k])); }
                    msg.Subject = "SVK_Client_notification";
                    if (to_subj.Trim() != "") { msg.Subject = to_subj; }
                    msg.Body = message;
                    msg.BodyEncoding = Encoding.UTF8;
                    msg.SubjectEncoding = Encoding.UTF8;
                    string log_msg = "На адрес(а) " + to_list + " направлено уведомление \"" + sub_type_to_str(not_sub_type) + "\" (5930)";
                    sn_new = new RCSendMail(message, to_subj, to_list, log_msg, name, smtpc);
                    smtp.Send(msg);
                    was_email = true;
                    smtp.Dispose();
                    new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, log_msg, "").log();
                }
                catch (SystemException exc) { new RexBaseException(exc); }
                catch (Exception e) { new RexBaseException(e.Message, e.Message, true); }
                if (was_email == false)
                {
                    RCSendMail.add_global_queue(sn_new);
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "' пользователю " + to_list, "").log();
                }
            }
        }
        /// <summary>
        /// Reports one incoming file that failed while a status change was processed for a sent
        /// message. It gives the file's name, its full cache path, the error, and the details of
        /// the original ES, and it explains that the file can be reprocessed by placing it in the
        /// 5930_IN input folder.
        /// </summary>
        public void try_send_notify_in_basic_error_file(RCSmtpNoterConfig smtpc, string cache_f_path, string msg_info, string err_msg, bool is_test_flow)
        {
            string message = "";
            if (is_test_flow) { message += test_flow_st_prefix; }
            message += "Уважаемый сотрудник банка, данное уведомление сформировано в результате попытки обработки файлов ЭС по потоку \"5930, Активы-КО\" - входящий поток от ЕПВВ (изменение статуса по отправленному сообщению). Ошибки при обработке файлов:\r\n";
            // Path.GetFileName keeps only the last path segment, for example "report.xml" from a
            // full cache path; the item number is always 1.
            message += "   " + (1).ToString() + ". " + Path.GetFileName(cache_f_path) + ":\r\n"; message += "       " + err_msg + "\r\n\r\n";
            message += "Файл находится в кэше сервера по пути: " + cache_f_path + "\r\n";
            message += "------------------------------------------------------------\r\n";
            message += "Сведения об исходном ЭС и отправленном сообщении (в ответ на которое пришел данный файл):\r\n";
            message += msg_info + "\r\n\r\n";
            message += "Входящее ЭС не было обработано, вы можете обработать данный файл повторно, положив его во входящую папку для процедуры 5930_IN.\r\n";
            message += "\r\nДата формирования уведомления: " + System.DateTime.Now.ToString();
            // реальная отправка уведомления
            if (smtpc.noter_on)
            {
                bool was_email = false;
                RCSendMail sn_new = null;
                string to_list = "";
                try
                {
                    MailMessage msg = new MailMessage();
                    SmtpClient smtp = new SmtpClient();
                    smtp.Port = smtpc.smtp_port;
                    smtp.EnableSsl = smtpc.enable_ssl;
                    smtp.Host = smtpc.smtp_host;
                    smtp.Timeout = smtpc.time_out_ms;
                    smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                    if (smtpc.user_name_login.Trim() != "")
                    {
                        smtp.UseDefaultCredentials = false;
                        smtp.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                    {
                        smtp.UseDefaultCredentials = true;
                    }
                    to_list = smtpc.user_to;
                    if (this.to_addr.Trim() != "") { to_list = this.to_addr; }
                    msg.From = new MailAddress(smtpc.user_from);
                    List<string> to_arr = null;
                    base_utils.extract_to_list(to_list, out to_arr);
                    for (int k = 0; k < to_arr.Count; k++) { msg.To.Add(new MailAddress(to_arr[k])); }
                    msg.Subject = "SVK_Client_notification";
                    if (to_subj.Trim() != "") { msg.Subject = to_subj; }
                    msg.Body = message;
                    msg.BodyEncoding = Encoding.UTF8;
                    msg.SubjectEncoding = Encoding.UTF8;
                    string log_msg = "На адрес(а) " + to_list + " направлено уведомление \"" + sub_type_to_str(not_sub_type) + "\" (5930)";
                    sn_new = new RCSendMail(message, to_subj, to_list, log_msg, name, smtpc);
                    smtp.Send(msg);
                    was_email = true;
                    smtp.Dispose();
                    new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, log_msg, "").log();
                }
                catch (SystemException exc) { new RexBaseException(exc); }
                catch (Exception e) { new RexBaseException(e.Message, e.Message, true); }
                if (was_email == false)
                {
                    RCSendMail.add_global_queue(sn_new);
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "' пользователю " + to_list, "").log();
                }
            }
        }

        /// <summary>
        /// Builds and sends one digest for the newly received ES documents and returns true only
        /// when smtp.Send succeeded. inspect_new_incoming_es relies on that result to decide
        /// whether to mark the files as notified.
        /// </summary>
        public bool try_send_notify_on_new_messages_inc(RCSmtpNoterConfig smtpc, List<lkcb_workflow.ActiveKoReq> es_docs)
        {
            // Returns false without building the body, so the caller treats a disabled notifier
            // the same as a failed send.
            if (smtpc.noter_on == false) { return false; }
            bool was_email = false;
            string message = "Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки новых входящих файлов ЭС по потоку \"5930, Активы-КО\":\r\n";
            for (int i = 0; i < es_docs.Count; i++)
            {
                string tr_dt_send = "";
                // DateTime.MinValue means no transport timestamp; only a real value adds the
                // "(дата-вр.ЕПВВ dd.MM.yyyy HH:mm)" suffix, for example " (дата-вр.ЕПВВ 05.03.2024
                // 14:07)".
                if (es_docs[i].get_tr_dt_send != DateTime.MinValue)
                {
                    tr_dt_send = " (дата-вр.ЕПВВ ";
                    tr_dt_send += es_docs[i].get_tr_dt_send.ToString("dd.MM.yyyy HH:mm");
                    tr_dt_send += ")";
                }
                message += "   " + (i + 1).ToString() + ". " + es_docs[i].get_short_f_name() + tr_dt_send + ":\r\n";
                message += es_docs[i].get_long_info();
                if (es_docs[i].get_in_msg_warn_text() != "") { message += "    ЗАМЕЧАНИЯ ПРИ ОБРАБОТКЕ ЭС: " + es_docs[i].get_in_msg_warn_text() + "\r\n"; }
                // A non-empty reference number means the ES relates to another one. The related ES
                // details come from get_related_es, filled earlier by try_load_parent_es; when it
                // is null, a placeholder marks the data as missing.
                if (es_docs[i].get_ref_ed_no != "")
                {
                    lkcb_workflow.ActiveKoReq rel_es = es_docs[i].get_related_es;
                    message += "    Реквизиты связанного ЭС: ";
                    if (rel_es != null) { message += rel_es.get_short_info(true) + "\r\n"; }
                    else { message += "<ДАННЫЕ ОТСУТСТВУЮТ>\r\n"; }
                }
                message += "===========================================================================\r\n";
            }
            message += "\r\nДата формирования уведомления: " + System.DateTime.Now.ToString();
            string to_list = "";
            //реальная отправка уведомления
            try
            {
                MailMessage msg = new MailMessage();
                SmtpClient smtp = new SmtpClient();
                smtp.Port = smtpc.smtp_port;
                smtp.EnableSsl = smtpc.enable_ssl;
                smtp.Host = smtpc.smtp_host;
                smtp.Timeout = smtpc.time_out_ms;
                smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                if (smtpc.user_name_login.Trim() != "")
                {
                    smtp.UseDefaultCredentials = false;
                    smtp.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                }
                else
                {
                    smtp.UseDefaultCredentials = true;
                }
                to_list = smtpc.user_to;
                if (this.to_addr.Trim() != "") { to_list = this.to_addr; }
                msg.From = new MailAddress(smtpc.user_from);
                List<string> to_arr = null;
                base_utils.extract_to_list(to_list, out to_arr);
                for (int k = 0; k < to_arr.Count; k++) { msg.To.Add(new MailAddress(to_arr[k])); }
                msg.Subject = "SVK_Client_notification";
                if (to_subj.Trim() != "") { msg.Subject = to_subj; }
                msg.Body = message;
                msg.BodyEncoding = Encoding.UTF8;
                msg.SubjectEncoding = Encoding.UTF8;
                string log_msg = "На адрес(а) " + to_list + " направлено уведомление \"" + sub_type_to_str(not_sub_type) + "\" (5930)";
                RCSendMail sn_new = new RCSendMail(message, to_subj, to_list, log_msg, name, smtpc);
                smtp.Send(msg);
                was_email = true;
                smtp.Dispose();
                new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, log_msg, "").log();
            }
            catch (Exception exc)
            {
                // Unlike the other send methods, a failure here is only logged with the exception
                // text and not queued for retry; the false return lets the caller count the
                // failure.
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                    "Ошибка отправки email уведомления '" + name + "'",
                    "Ошибка отправки email уведомления '" + name + "' пользователю " + to_list + "\r\n" + exc.Message).log();
            }
            // True only if execution reached the line after smtp.Send.
            return was_email;
        }
        /// <summary>
        /// Emails a numbered list of per-file errors, each taken from
        /// REventRuleFileError.get_long_message. The preamble depends on direction: DOC_OUT gets
        /// the outgoing text and every other value gets the incoming text.
        /// </summary>
        public void try_send_notify_basic_error_files(RCSmtpNoterConfig smtpc, List<REventRuleFileError> out_files_errors, EDocIOType dir, bool is_test_flow)
        {
            string message = "";
            if (is_test_flow) { message += test_flow_st_prefix; }
            if (dir == EDocIOType.DOC_OUT)
            { message += "Уважаемый сотрудник банка, данное уведомление сформировано в результате попытки обработки файлов ЭС по задаче \"5930, Активы-КО\" на дальнейшую отправку на ЕПВВ.\r\n "; }
            else
            { message += "Уважаемый сотрудник банка, данное уведомление сформировано в результате попытки обработки файлов ЭС по задаче \"5930, Активы-КО\" - входящий поток от ЕПВВ.\r\n "; }
            message += "Ошибки при обработке файлов:\r\n";
            // Count() here is the LINQ extension over the list and yields the same number as the
            // Count property.
            for (int i = 0; i < out_files_errors.Count(); i++) { message += "   " + (i + 1).ToString() + ". " + out_files_errors[i].get_long_message() + "\r\n"; }
            message += "\r\nДата формирования уведомления: " + System.DateTime.Now.ToString();
            // реальная отправка уведомления
            if (smtpc.noter_on == true)
            {
                bool was_email = false;
                RCSendMail sn_new = null;
                string to_list = "";
                try
                {
                    MailMessage msg = new MailMessage();
                    SmtpClient smtp = new SmtpClient();
                    smtp.Port = smtpc.smtp_port;
                    smtp.EnableSsl = smtpc.enable_ssl;
                    smtp.Host = smtpc.smtp_host;
                    smtp.Timeout = smtpc.time_out_ms;
                    smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                    if (smtpc.user_name_login.Trim() != "")
                    {
                        smtp.UseDefaultCredentials = false;
                        smtp.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                    {
                        smtp.UseDefaultCredentials = true;
                    }
                    to_list = smtpc.user_to;
                    if (this.to_addr.Trim() != "") { to_list = this.to_addr; }
                    msg.From = new MailAddress(smtpc.user_from);
                    List<string> to_arr = null;
                    base_utils.extract_to_list(to_list, out to_arr);
                    for (int k = 0; k < to_arr.Count; k++) { msg.To.Add(new MailAddress(to_arr[k])); }
                    msg.Subject = "SVK_Client_notification";
                    if (to_subj.Trim() != "") { msg.Subject = to_subj; }
                    msg.Body = message;
                    msg.BodyEncoding = Encoding.UTF8;
                    msg.SubjectEncoding = Encoding.UTF8;
                    string log_msg = "На адрес(а) " + to_list + " направлено уведомление \"" + sub_type_to_str(not_sub_type) + "\" (5930)";
                    sn_new = new RCSendMail(message, to_subj, to_list, log_msg, name, smtpc);
                    smtp.Send(msg);
                    was_email = true;
                    smtp.Dispose();
                    new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, log_msg, "").log();
                }
                catch (SystemException exc) { new RexBaseException(exc); }
                catch (Exception e) { new RexBaseException(e.Message, e.Message, true); }
                if (was_email == false)
                {
                    RCSendMail.add_global_queue(sn_new);
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "' пользователю " + to_list, "").log();
                }
            }
        }
        /// <summary>
        /// One polling pass for new incoming ES files. It reads unnotified rows of the matching
        /// kind, sends one digest, and then either sets the notified flag on each file or increases
        /// its failure count. Files that have failed 3 times are skipped on later passes, so one
        /// bad file cannot produce repeated emails.
        /// </summary>
        public void inspect_new_incoming_es(PsDb db_conn, RCSmtpNoterConfig smtpc)
        {
            // The shared counter is created before the noter_on check, so it exists even on passes
            // that send nothing.
            if (send_es_err_counts == null) { send_es_err_counts = new SortedList<string, int>(); }
            if (smtpc.noter_on == false) { return; }
            NpgsqlDataReader q1 = null;
            // Only files created within the last 20 days are considered; the SQL compares
            // DATE(dt_create) against this cutoff.
            DateTime cht_dt_to = DateTime.Now.AddDays(-20);
            string io_df_type_wh = " AND ";
            // The sub type chooses between CB-initiated files (is_cb_initial) and reply files (NOT
            // is_cb_initial); rules of any other sub type return without querying.
            if (not_sub_type == RCNotify5930Type.NOTIFY_5930_IN_CB_NEW) { io_df_type_wh += "is_cb_initial "; }
            else if (not_sub_type == RCNotify5930Type.NOTIFY_5930_IN_REVERSE_NEW) { io_df_type_wh += "NOT is_cb_initial "; }
            else { return; }
            // Selects incoming rows not yet flagged as user-notified, in file_id order, so the
            // oldest ids are taken first when the limit applies.
            db_conn.do_exec_query("SELECT * FROM s_5930_files WHERE DATE(dt_create) >= " + sql_utils.DateTime_ToSqlDateStr(cht_dt_to) + " AND io_type=" + ((int)EDocIOType.DOC_IN).ToString() + io_df_type_wh + " AND NOT was_es_user_notify ORDER BY file_id", out q1);
            List<lkcb_workflow.ActiveKoReq> src_files = new List<lkcb_workflow.ActiveKoReq>();
            // At most 20 files go into one digest; skipped files do not use up this limit.
            int max_check_files_cnt = 20;
            // The limit check comes after q1.Read(), so when the limit is reached one extra row
            // has already been read and is discarded.
            while (q1.Read() && (max_check_files_cnt > 0))
            {
                lkcb_workflow.ActiveKoReq _es_cls = new lkcb_workflow.ActiveKoReq(q1);
                //Ограничение числа повторных попыток отправки - для предупреждения спама
                int tr_dt_retry = 0;
                // A file with no entry counts as 0 retries; for example, a file whose sends failed
                // on three earlier passes has count 3 and is skipped.
                if (send_es_err_counts.ContainsKey(_es_cls.get_short_f_name())) { tr_dt_retry = send_es_err_counts[_es_cls.get_short_f_name()]; }
                if (tr_dt_retry >= 3) { continue; } // пропуск файла
                src_files.Add(_es_cls);
                max_check_files_cnt--;
            }
            q1.Close();
            // Related ES records are loaded only after q1 is closed, so the reader is not still
            // open on the same connection while these loads run.
            for (int i = 0; i < src_files.Count; i++) { src_files[i].try_load_parent_es(db_conn); }
            if (src_files.Count > 0)
            {
                // On success each file gets its notified flag in the database, so the next query
                // no longer returns it, and any old failure count for it is removed.
                if (try_send_notify_on_new_messages_inc(smtpc, src_files) == true)
                {
                    for (int i = 0; i < src_files.Count; i++)
                    {
                        src_files[i].set_notify_in_msg_flag(db_conn);
                        if (send_es_err_counts.ContainsKey(src_files[i].get_short_f_name())) { send_es_err_counts.Remove(src_files[i].get_short_f_name()); }
                    }
                }
                else
                {
                    // When 1000 or more names are tracked, failures are no longer counted for any
                    // file, so the dictionary stops growing; existing entries are removed only by
                    // successful sends.
                    if (send_es_err_counts.Count < 1000)
                    {
                        for (int i = 0; i < src_files.Count; i++)
                        {
                            string to_check_key = src_files[i].get_short_f_name();
                            int to_check_cnt = 1;
                            if (send_es_err_counts.ContainsKey(to_check_key)) { to_check_cnt = send_es_err_counts[to_check_key] + 1; }
                            // A first failure stores 1; a file already at 2 becomes 3 and is
                            // excluded from every later pass.
                            send_es_err_counts[to_check_key] = to_check_cnt;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Banner placed in front of test-flow messages so they stand apart from production
        /// notifications.
        /// </summary>
        protected static string test_flow_st_prefix = "============================ ТЕСТОВЫЙ ПОТОК ЕПВВ =========================== \r\n";
        /// <summary>
        /// Maps each sub type to its Russian display label, which is also used in log text and by
        /// sub_type_from_str.
        /// </summary>
        public static string sub_type_to_str(RCNotify5930Type _nt)
        {
            if (_nt == RCNotify5930Type.NOTIFY_5930_IN_CB_NEW) { return "Получение новых ЭС (инициативное сообщение)"; }
            if (_nt == RCNotify5930Type.NOTIFY_5930_IN_REVERSE_NEW) { return "Получение новых ЭС (ответные ЭС)"; }
            if (_nt == RCNotify5930Type.NOTIFY_5930_IN_ERROR) { return "Ошибки при обработке входящих ЭС"; }
            if (_nt == RCNotify5930Type.NOTIFY_5930_OUT_BASIC_ERROR) { return "Ошибка отправки"; }
            if (_nt == RCNotify5930Type.NOTIFY_5930_OUT_LOGIC_ERROR) { return "Ошибка контроля при отправке"; }
            if (_nt == RCNotify5930Type.NOTIFY_5930_OUT_REPORT) { return "Отправка отчетности и изменение статуса"; }
            // Values not listed above map to an empty string.
            return "";
        }
        /// <summary>
        /// Returns the six labels in a fixed order: two incoming new-ES types, incoming error, then
        /// the three outgoing types.
        /// </summary>
        public static List<string> enum_all_sub_types_to_strlist()
        {
            return new List<string>() { sub_type_to_str(RCNotify5930Type.NOTIFY_5930_IN_CB_NEW), sub_type_to_str(RCNotify5930Type.NOTIFY_5930_IN_REVERSE_NEW),
                sub_type_to_str(RCNotify5930Type.NOTIFY_5930_IN_ERROR), sub_type_to_str(RCNotify5930Type.NOTIFY_5930_OUT_BASIC_ERROR),
                sub_type_to_str(RCNotify5930Type.NOTIFY_5930_OUT_LOGIC_ERROR), sub_type_to_str(RCNotify5930Type.NOTIFY_5930_OUT_REPORT)};
        }
        /// <summary>
        /// Reverses sub_type_to_str by comparing the given text with each label in turn.
        /// </summary>
        public static RCNotify5930Type sub_type_from_str(string _st)
        {
            if (_st == sub_type_to_str(RCNotify5930Type.NOTIFY_5930_IN_CB_NEW)) { return RCNotify5930Type.NOTIFY_5930_IN_CB_NEW; }
            if (_st == sub_type_to_str(RCNotify5930Type.NOTIFY_5930_IN_REVERSE_NEW)) { return RCNotify5930Type.NOTIFY_5930_IN_REVERSE_NEW; }
            if (_st == sub_type_to_str(RCNotify5930Type.NOTIFY_5930_OUT_BASIC_ERROR)) { return RCNotify5930Type.NOTIFY_5930_OUT_BASIC_ERROR; }
            if (_st == sub_type_to_str(RCNotify5930Type.NOTIFY_5930_OUT_LOGIC_ERROR)) { return RCNotify5930Type.NOTIFY_5930_OUT_LOGIC_ERROR; }
            if (_st == sub_type_to_str(RCNotify5930Type.NOTIFY_5930_OUT_REPORT)) { return RCNotify5930Type.NOTIFY_5930_OUT_REPORT; }
            if (_st == sub_type_to_str(RCNotify5930Type.NOTIFY_5930_IN_ERROR)) { return RCNotify5930Type.NOTIFY_5930_IN_ERROR; }
            // Text that matches no label, including an empty string, falls back to
            // NOTIFY_5930_IN_CB_NEW.
            return RCNotify5930Type.NOTIFY_5930_IN_CB_NEW;
        }
    }
}
