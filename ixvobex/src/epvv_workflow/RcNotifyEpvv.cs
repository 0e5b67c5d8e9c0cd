/*
 * Defines a notification rule that e-mails staff about newly received messages and about receive
 * or send errors. The rule's settings, which are sub-type, attachment flag, recipient, subject and
 * linked rule guids, round-trip through get_xml_val and unpack_from_xml. Each try_send_* method
 * first builds a plain-text body and then, only if the SMTP config has noter_on, sends it over a
 * freshly configured SmtpClient. A successful send is logged. If the send fails, an RCSendMail
 * copy is passed to RCSendMail.add_global_queue and a warning is logged. The rule's own to_addr
 * and to_subj override the config's default recipient and the fixed subject.
 */
using ICSharpCode.SharpZipLib.Zip;
using ixvobex;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Xml;


namespace epvv_workflow
{
    /// <summary>
    /// Keeps its recipient, subject and name in the RCNotify base, and adds the sub-type and the
    /// list of linked rule guids.
    /// </summary>
    class RCNotifyEpvv : RCNotify
    {
        /// <summary>
        /// These labels also act as keys: sub_type_from_str and the list from
        /// enum_all_sub_types_to_strlist match on them, so editing one label changes what stored
        /// strings resolve to. An unlisted enum value gives "".
        /// </summary>
        public static string sub_type_to_str(RCNotifyEpvvType _nt)
        {
            if (_nt == RCNotifyEpvvType.NOTIFY_EPVV_IN_NEW)
                return "Получение новых сообщений";
            if (_nt == RCNotifyEpvvType.NOTIFY_EPVV_OUT_BASIC_ERROR)
                return "Ошибки формирования исходящего сообщения";
            if (_nt == RCNotifyEpvvType.NOTIFY_EPVV_IN_ERROR)
                return "Ошибка обработки входящего сообщения";


            return "";
        }


        /// <summary>
        /// Compares st with each label from sub_type_to_str. Any string that matches none of them,
        /// including "", resolves to NOTIFY_EPVV_IN_ERROR rather than failing.
        /// </summary>
        public static RCNotifyEpvvType sub_type_from_str(string st)
        {
            if (RCNotifyEpvv.sub_type_to_str(RCNotifyEpvvType.NOTIFY_EPVV_IN_ERROR) == st)
                return RCNotifyEpvvType.NOTIFY_EPVV_IN_ERROR;
            if (RCNotifyEpvv.sub_type_to_str(RCNotifyEpvvType.NOTIFY_EPVV_IN_NEW) == st)
                return RCNotifyEpvvType.NOTIFY_EPVV_IN_NEW;
            if(RCNotifyEpvv.sub_type_to_str(RCNotifyEpvvType.NOTIFY_EPVV_OUT_BASIC_ERROR)==st)
                return RCNotifyEpvvType.NOTIFY_EPVV_OUT_BASIC_ERROR;
            return RCNotifyEpvvType.NOTIFY_EPVV_IN_ERROR;
        }


        /// <summary>
        /// For NOTIFY_EPVV_IN_NEW this yields the fixed prefix followed by "Получение новых
        /// сообщений". The send methods below do not use it; they set their own subject.
        /// </summary>
        public override string get_default_subject()
        {
            return "ЕПВВ прием/отправка - "+ sub_type_to_str(not_sub_type) ;
        }


        /// <summary>
        /// Lists the labels in a fixed order: new messages, outgoing basic error, incoming error.
        /// </summary>
        public static List<string> enum_all_sub_types_to_strlist()
        {
            List<string> res = new List<string>();
            res.Add(RCNotifyEpvv.sub_type_to_str(RCNotifyEpvvType.NOTIFY_EPVV_IN_NEW));
            res.Add(RCNotifyEpvv.sub_type_to_str(RCNotifyEpvvType.NOTIFY_EPVV_OUT_BASIC_ERROR));
            res.Add(RCNotifyEpvv.sub_type_to_str(RCNotifyEpvvType.NOTIFY_EPVV_IN_ERROR));

            return res;
        }

        /// <summary>
        /// Selects the label used in logs and subjects. It also decides, through
        /// is_may_have_related_rules, whether rules may be linked.
        /// </summary>
        public RCNotifyEpvvType not_sub_type = RCNotifyEpvvType.NOTIFY_EPVV_IN_NEW;
        /// <summary>
        /// add_related_guid_st keeps this list free of duplicates, but unpack_from_xml appends
        /// without that check.
        /// </summary>
        protected List<string> related_rule_guids = new List<string>();
        /// <summary>
        /// When true, try_send_notify_in_msg_infos zips the first message's cached files and
        /// attaches them.
        /// </summary>
        protected bool attach_msg_zip_files = true;

        /// <summary>
        /// Registers the rule in the base under NOTIFY_TYPE_EPVV_BASE with the given id and name.
        /// </summary>
        public RCNotifyEpvv(string _name, int _id, RCNotifyEpvvType not_epvv_type)
            : base(RCNotifyType.NOTIFY_TYPE_EPVV_BASE, false, _id, _name)
        {
            not_sub_type = not_epvv_type;
        }


        /// <summary>
        /// Copies the guid list element by element, so the copy and the source do not share one
        /// list object.
        /// </summary>
        public RCNotifyEpvv(RCNotifyEpvv _other):base(_other)
        {
            this.not_sub_type = _other.not_sub_type;
            this.related_rule_guids.Clear();
            this.attach_msg_zip_files = _other.attach_msg_zip_files;
            for (int i = 0; i < _other.related_rule_guids.Count; i++)
            {
                this.related_rule_guids.Add(_other.related_rule_guids[i]);
            }
        }


        /// <summary>
        /// Returns a fixed panel index.
        /// </summary>
        public override int get_tab_panel_index()
        {
            return 15;
        }

        /// <summary>
        /// Produces the fragment that unpack_from_xml reads back. The sub-type is written as its
        /// integer value and the flag as "True" or "False", which bool.Parse accepts. Blank to and
        /// subj are left out. Address and subject go through xml_utils.str_to_xml, while guids are
        /// written as they are.
        /// </summary>
        public override string get_xml_val()
        {
            string xml_val = "<RCNotifyEpvv>\r\n";
            xml_val += "<not_sub_type>";
            xml_val += ((int)not_sub_type).ToString();
            xml_val += "</not_sub_type>\r\n";

            xml_val += "<attach_msg_zip_files>";
            xml_val += attach_msg_zip_files.ToString();
            xml_val += "</attach_msg_zip_files>\r\n";


            if (to_addr.Trim() != "")
            {
                xml_val += "<to>";
                xml_val += xml_utils.str_to_xml(to_addr);
                xml_val += "</to>\r\n";
            }

            if (to_subj.Trim() != "")
            {
                xml_val += "<subj>";
                xml_val += xml_utils.str_to_xml(to_subj);
                xml_val += "</subj>\r\n";
            }

            for (int i = 0; i < related_rule_guids.Count; i++)
            {
                xml_val += "<rule_guid_st>";
                xml_val += related_rule_guids[i];
                xml_val += "</rule_guid_st>\r\n";
            }

            xml_val += "</RCNotifyEpvv>\r\n";
            return xml_val;
        }


        /// <summary>
        /// Reads settings only from the first RCNotifyEpvv element. Child tags it does not know are
        /// ignored, and fields with no tag keep their current values.
        /// </summary>
        public override void unpack_from_xml(string _xml_data)
        {
            // Returns without parsing when given this exact string, so every field keeps its
            // value.
            if (_xml_data == "aaaaaaaaa")
                return;
            XmlDocument config_epvv_doc = new XmlDocument();
            StringReader _strReader = new StringReader(_xml_data);
            config_epvv_doc.Load(_strReader);

            // The node-list indexer yields null when no such element exists, and the method then
            // returns with nothing changed.
            XmlNode el_node = config_epvv_doc.GetElementsByTagName("RCNotifyEpvv")[0];
            if (el_node == null)
                return;
            for (int j = 0; j < el_node.ChildNodes.Count; j++)
            {
                XmlElement _node_el = (XmlElement)el_node.ChildNodes[j];
                string val = _node_el.InnerText;

                if (_node_el.Name == "not_sub_type")
                    not_sub_type = (RCNotifyEpvvType)int.Parse(val);
                if (_node_el.Name == "attach_msg_zip_files")
                    attach_msg_zip_files = bool.Parse(val.Trim());
                if (_node_el.Name == "to")
                    to_addr = val;
                if (_node_el.Name == "subj")
                    to_subj = val;
                if (_node_el.Name == "rule_guid_st")
                {
                    // Appends without checking. Unpacking onto an instance that already holds
                    // guids therefore adds them a second time.
                    related_rule_guids.Add(val);
                }

            }
        }

        /// <summary>
        /// Packs the given files into one zip named zip_name, placed in the folder of the first
        /// file. Each entry keeps only the file's own name. It returns the zip path. On a null or
        /// empty list it returns "" with err_msg empty; on an exception it returns "" with err_msg
        /// set.
        /// </summary>
        string make_out_zip_file(List<string> files,  out string err_msg, string zip_name)
        {
            err_msg = "";
            string res_zip_file = "";
            if (files == null || files.Count == 0)
                return "";
            try
            {
                string res_path = Path.GetDirectoryName(files[0]);
                
                res_zip_file = Path.Combine(res_path, zip_name);
                // FileMode.Create replaces any existing file with the same name, so a repeated zip
                // name overwrites the earlier archive.
                FileStream outStream = new FileStream(res_zip_file, FileMode.Create, FileAccess.Write, FileShare.Read);

                ZipOutputStream zipStream = new ZipOutputStream(outStream);
                for (int i = 0; i < files.Count; i++)
                {
                    // Reads each file into memory whole before writing it as an entry.
                    byte[] buff = File.ReadAllBytes(files[i]);
                    ZipEntry zipentry = new ZipEntry(Path.GetFileName(files[i]));
                    zipStream.PutNextEntry(zipentry);
                    zipStream.Write(buff, 0, buff.Length);
                    zipStream.CloseEntry();
                }
                // Closing the zip stream completes the archive. It must come after the last
                // CloseEntry, or the file is left unfinished.
                outStream.Flush(); zipStream.Close();
            }
            catch (Exception ex)
            {
                err_msg = "Ошибка упаковки в zip: " + ex.Message;
                return "";
            }


            return res_zip_file;
        }



        /// <summary>
        /// Sends one mail that covers every message in msg_infos, with nothing sent for an empty
        /// list. The rule name in the text and the attached files are taken from the first message
        /// only.
        /// </summary>
        public void try_send_notify_in_msg_infos(RCSmtpNoterConfig smtpc, List<RCEpvvInMsgInfo> msg_infos)
        {
            if (msg_infos.Count == 0)
                return;
            string proc_rule_name = "";
            if (msg_infos.Count > 0)
                proc_rule_name = msg_infos[0].processed_rc_rule_name;
            string msg_body = "";
            if (msg_infos.Count == 1)
                msg_body += "Уважаемый сотрудник банка, при приеме с ЕПВВ при отработке входящего правила \"" + proc_rule_name + "\" было принято новое сообщение.\r\n";
            else msg_body += "Уважаемый сотрудник банка, при приеме с ЕПВВ при отработке входящего правила \"" + proc_rule_name + "\" было принято сообщений - " + msg_infos.Count.ToString() + ".\r\n";
            
            if(msg_infos.Count==1)
                msg_body += "Реквизиты сообщения:\r\n";
            else msg_body += "Реквизиты сообщений:\r\n\r\n";
            for (int i = 0; i < msg_infos.Count; i++)
            {
                // Numbers entries only when there is more than one. For three messages the
                // prefixes are "  1. ", "  2. " and "  3. ", while a single message gets none.
                if (msg_infos.Count != 1)
                    msg_body += "  " + (i + 1).ToString()+". ";
                msg_body += msg_infos[i].get_long_msg_info(true) + "\r\n";
            }
            msg_body += "================================================================\r\nДата формирования уведомления: " + DateTime.Now.ToString();
            // When noter_on is false the body is built but nothing is sent, queued or logged.
            if (smtpc.noter_on)
            {
                bool mail_send_ok = false;
                RCSendMail no_mail = null;
                string user_to_res = "";

                try
                {
                    MailMessage msg = new MailMessage();
                    SmtpClient smtp_client = new SmtpClient();
                    smtp_client.Port = smtpc.smtp_port;
                    smtp_client.EnableSsl = smtpc.enable_ssl;
                    smtp_client.Host = smtpc.smtp_host;
                    smtp_client.Timeout = smtpc.time_out_ms;
                    smtp_client.DeliveryMethod = SmtpDeliveryMethod.Network;

                    // Uses explicit credentials only when a login is set; a blank login falls back
                    // to default credentials.
                    if (smtpc.user_name_login.Trim() != "")
                    {
                        smtp_client.UseDefaultCredentials = false;
                        smtp_client.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                    {
                        smtp_client.UseDefaultCredentials = true;
                    }
                    // The rule's own to_addr, when not blank, takes the place of the config's
                    // default recipient.
                    user_to_res = smtpc.user_to;
                    if (to_addr.Trim() != "")
                        user_to_res = to_addr;


                    msg.From = new MailAddress(smtpc.user_from);
                    List<string> tolist = null;
                    // Each entry of tolist becomes a To address. A malformed entry makes
                    // MailAddress throw, and that is handled by the catch blocks below.
                    base_utils.extract_to_list(user_to_res, out tolist);
                    for (int i = 0; i < tolist.Count; i++)
                    {
                        msg.To.Add(new MailAddress(tolist[i]));
                    }
                    // The fixed subject is used unless the rule has its own to_subj.
                    msg.Subject = "SVK_Client_notification";
                    if (to_subj.Trim() != "")
                        msg.Subject = to_subj;
                    msg.Body = msg_body;
                    msg.BodyEncoding = Encoding.UTF8;
                    msg.SubjectEncoding = Encoding.UTF8;

                    string log_acc_msg = "На адрес(а) " + user_to_res + " направлено уведомление типа \"" + RCNotifyEpvv.sub_type_to_str(not_sub_type) + "\" - \"" + name + "\"";

                    // Built before Send, so the failure branch below has this copy to hand to
                    // add_global_queue.
                    no_mail = new RCSendMail(msg_body, to_subj, user_to_res, log_acc_msg, name, smtpc);

                    if (attach_msg_zip_files == true)
                    {
                        // The default name uses a random GUID without dashes. When the first
                        // message has a guid, that guid is used instead, so resending the same
                        // message reuses and overwrites the same zip path.
                        string zip_file = "epvv_in_attached_" + Guid.NewGuid().ToString().Replace("-", "") + ".zip";
                        if (msg_infos[0].msg_guid != "")
                            zip_file = "epvv_in_attached_" + msg_infos[0].msg_guid.Replace("-", "") + ".zip";

                        string err_st = "";
                        string ff = make_out_zip_file(msg_infos[0].msg_cache_files, out err_st, zip_file);
                        // If zipping failed, ff is "" and no attachment is added, but the queued
                        // copy is still given that value.
                        if (ff != "")
                        {
                            msg.Attachments.Add(new Attachment(ff));
                        }
                        no_mail.set_att_file(ff);
                    }

                    smtp_client.Send(msg);
                    // Set only after Send returns, so any exception before this point leads to
                    // queuing and the warning.
                    mail_send_ok = true;

                    // Reached only on success; an exception skips this Dispose.
                    smtp_client.Dispose();

                    (new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, log_acc_msg, "")).log();
                }
                catch (System.SystemException sys_ex)
                {
                    // Exceptions are wrapped in RexBaseException and not rethrown, so the caller
                    // never sees a send failure.
                    new RexBaseException(sys_ex);
                }
                catch (Exception ex)
                {
                    new RexBaseException(ex.Message, ex.Message, true, false);
                }
                // The fallback path: the prepared copy goes to the global queue and a system
                // warning names the rule and recipient.
                if (mail_send_ok == false)
                {
                    RCSendMail.add_global_queue(no_mail);
                    (new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '"+name+"' пользователю " + user_to_res, "")).log();
                }

            }
        }

        /// <summary>
        /// Sends an error notice built from a free-text message and a rule name. It uses the same
        /// SMTP, recipient and failure-queue steps as above but adds no attachment.
        /// </summary>
        public void try_send_notify_in_msg_error(RCSmtpNoterConfig smtpc, string error_msg, string rc_rule_name)
        {
            string msg_body = "";
            msg_body += "Уважаемый сотрудник банка, при приеме нового сообщения с ЕПВВ в результате обработки входящего правила \"" + rc_rule_name + "\" возникла ошибка:\r\n" + error_msg + "\r\n";
            msg_body += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();
            if (smtpc.noter_on)
            {
                bool mail_send_ok = false;
                RCSendMail no_mail = null;
                string user_to_res = "";

                try
                {
                    MailMessage msg = new MailMessage();
                    SmtpClient smtp_client = new SmtpClient();
                    smtp_client.Port = smtpc.smtp_port;
                    smtp_client.EnableSsl = smtpc.enable_ssl;
                    smtp_client.Host = smtpc.smtp_host;
                    smtp_client.Timeout = smtpc.time_out_ms;
                    smtp_client.DeliveryMethod = SmtpDeliveryMethod.Network;

                    if (smtpc.user_name_login.Trim() != "")
                    {
                        smtp_client.UseDefaultCredentials = false;
                        smtp_client.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                    {
                        smtp_client.UseDefaultCredentials = true;
                    }
                    user_to_res = smtpc.user_to;
                    if (to_addr.Trim() != "")
                        user_to_res = to_addr;


                    msg.From = new MailAddress(smtpc.user_from);
                    List<string> tolist = null;
                    base_utils.extract_to_list(user_to_res, out tolist);
                    for (int i = 0; i < tolist.Count; i++)
                    {
                        msg.To.Add(new MailAddress(tolist[i]));
                    }
                    msg.Subject = "SVK_Client_notification";
                    if (to_subj.Trim() != "")
                        msg.Subject = to_subj;
                    msg.Body = msg_body;
                    msg.BodyEncoding = Encoding.UTF8;
                    msg.SubjectEncoding = Encoding.UTF8;

                    string log_acc_msg = "На адрес(а) " + user_to_res + " направлено уведомление \"" + RCNotifyEpvv.sub_type_to_str(not_sub_type) + "\"";
                    no_mail = new RCSendMail(msg_body, to_subj, user_to_res, log_acc_msg, name, smtpc);

                    smtp_client.Send(msg);
                    mail_send_ok = true;

                    smtp_client.Dispose();

                    (new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, log_acc_msg, "")).log();
                }
                catch (System.SystemException sys_ex)
                {
                    new RexBaseException(sys_ex);
                }
                catch (Exception ex)
                {
                    new RexBaseException(ex.Message, ex.Message, true, false);
                }
                if (mail_send_ok == false)
                {
                    RCSendMail.add_global_queue(no_mail);
                    (new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "' пользователю " + user_to_res, "")).log();
                }
            }
        }

        /// <summary>
        /// Sends an error notice for one received message. The body holds the message's rule name
        /// and error text, its long info, its cache-path data and, only when present, its
        /// processing log.
        /// </summary>
        public void try_send_notify_in_msg_error(RCSmtpNoterConfig smtpc, RCEpvvInMsgInfo msg_info)
        {
            string msg_body = "";
            msg_body += "Уважаемый сотрудник банка, при приеме нового сообщения с ЕПВВ в результате обработки входящего правила \"" + msg_info.processed_rc_rule_name + "\" возникла ошибка:\r\n" + msg_info.proc_error_msg + "\r\n";
            msg_body += "Данные входящего сообщения:\r\n";
            msg_body += msg_info.get_long_msg_info(false) + "\r\n";
            msg_body += msg_info.get_cache_path_data();
            if (msg_info.proc_log_msg != "")
                msg_body += "Лог обработки: "+ msg_info.proc_log_msg+"\r\n";
            msg_body += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();

            if (smtpc.noter_on)
            {
                bool mail_send_ok = false;
                RCSendMail no_mail = null;
                string user_to_res = "";

                try
                {
                    MailMessage msg = new MailMessage();
                    SmtpClient smtp_client = new SmtpClient();
                    smtp_client.Port = smtpc.smtp_port;
                    smtp_client.EnableSsl = smtpc.enable_ssl;
                    smtp_client.Host = smtpc.smtp_host;
                    smtp_client.Timeout = smtpc.time_out_ms;
                    smtp_client.DeliveryMethod = SmtpDeliveryMethod.Network;

                    if (smtpc.user_name_login.Trim() != "")
                    {
                        smtp_client.UseDefaultCredentials = false;
                        smtp_client.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                    {
                        smtp_client.UseDefaultCredentials = true;
                    }
                    user_to_res = smtpc.user_to;
                    if (to_addr.Trim() != "")
                        user_to_res = to_addr;


                    msg.From = new MailAddress(smtpc.user_from);
                    List<string> tolist = null;
                    base_utils.extract_to_list(user_to_res, out tolist);
                    for (int i = 0; i < tolist.Count; i++)
                    {
                        msg.To.Add(new MailAddress(tolist[i]));
                    }
                    msg.Subject = "SVK_Client_notification";
                    if (to_subj.Trim() != "")
                        msg.Subject = to_subj;
                    msg.Body = msg_body;
                    msg.BodyEncoding = Encoding.UTF8;
                    msg.SubjectEncoding = Encoding.UTF8;

                    string log_acc_msg = "На адрес(а) " + user_to_res + " направлено уведомление \"" + RCNotifyEpvv.sub_type_to_str(not_sub_type) + "\"";
                    no_mail = new RCSendMail(msg_body, to_subj, user_to_res, log_acc_msg, name, smtpc);


                    smtp_client.Send(msg);
                    mail_send_ok = true;

                    smtp_client.Dispose();

                    (new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, log_acc_msg, "")).log();
                }
                catch (System.SystemException sys_ex)
                {
                    new RexBaseException(sys_ex);
                }
                catch (Exception ex)
                {
                    new RexBaseException(ex.Message, ex.Message, true, false);
                }
                if (mail_send_ok == false)
                {
                    RCSendMail.add_global_queue(no_mail);
                    (new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "' пользователю " + user_to_res, "")).log();
                }
            }
        }


        /// <summary>
        /// Sends a notice about outgoing files that failed processing. The body lists each path in
        /// out_files_errors numbered from 1, with the error text and the account name. Sending and
        /// the fallback match the other methods.
        /// </summary>
        public void try_send_notify_basic_error_files(RCSmtpNoterConfig smtpc, List<string> out_files_errors, string long_err_msg, string rule_name, string acc_name)
        {
            string msg_body = "";
            msg_body += "Уважаемый сотрудник банка, данное уведомление сформировано в результате попытки обработки файлов ЭС в правиле  RCollector \"" + rule_name + "\" на дальнейшую отправку на ЕПВВ.\r\n ";
            msg_body += "Текст ошибки: "+long_err_msg +"\r\n";
            msg_body += "Учетная запись ЕПВВ: " + acc_name+ "\r\n";
            
            msg_body += "Входные файлы для правила перенесены в папку бэкапа:\r\n";
            for (int i = 0; i < out_files_errors.Count(); i++)
            {
                msg_body += "   " + (i + 1).ToString() +". "+ out_files_errors[i] + "\r\n";
            }
            msg_body += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();
            if (smtpc.noter_on)
            {
                bool mail_send_ok = false;
                RCSendMail no_mail = null;
                string user_to_res = "";

                try
                {
                    MailMessage msg = new MailMessage();
                    SmtpClient smtp_client = new SmtpClient();
                    smtp_client.Port = smtpc.smtp_port;
                    smtp_client.EnableSsl = smtpc.enable_ssl;
                    smtp_client.Host = smtpc.smtp_host;
                    smtp_client.Timeout = smtpc.time_out_ms;
                    smtp_client.DeliveryMethod = SmtpDeliveryMethod.Network;

                    if (smtpc.user_name_login.Trim() != "")
                    {
                        smtp_client.UseDefaultCredentials = false;
                        smtp_client.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                    {
                        smtp_client.UseDefaultCredentials = true;
                    }
                    user_to_res = smtpc.user_to;
                    if (to_addr.Trim() != "")
                        user_to_res = to_addr;


                    msg.From = new MailAddress(smtpc.user_from);
                    List<string> tolist = null;
                    base_utils.extract_to_list(user_to_res, out tolist);
                    for (int i = 0; i < tolist.Count; i++)
                    {
                        msg.To.Add(new MailAddress(tolist[i]));
                    }
                    msg.Subject = "SVK_Client_notification";
                    if (to_subj.Trim() != "")
                        msg.Subject = to_subj;
                    msg.Body = msg_body;
                    msg.BodyEncoding = Encoding.UTF8;
                    msg.SubjectEncoding = Encoding.UTF8;

                    string log_acc_msg = "На адрес(а) " + user_to_res + " направлено уведомление \"" + RCNotifyEpvv.sub_type_to_str(not_sub_type) + "\"";
                    no_mail = new RCSendMail(msg_body, to_subj, user_to_res, log_acc_msg, name, smtpc);

                    smtp_client.Send(msg);
                    mail_send_ok = true;

                    smtp_client.Dispose();

                    (new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, log_acc_msg, "")).log();
                }
                catch (System.SystemException sys_ex)
                {
                    new RexBaseException(sys_ex);
                }
                catch (Exception ex)
                {
                    new RexBaseException(ex.Message, ex.Message, true, false);
                }
                if (mail_send_ok == false)
                {
                    RCSendMail.add_global_queue(no_mail);
                    (new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "' пользователю " + user_to_res, "")).log();
                }
            }
        }


        /// <summary>
        /// Only the new-message sub-type accepts linked rules.
        /// </summary>
        public override bool is_may_have_related_rules()
        {
            if (not_sub_type == RCNotifyEpvvType.NOTIFY_EPVV_IN_NEW)
                return true;
            return false;
        }

        /// <summary>
        /// Returns false and changes nothing when the guid is already linked.
        /// </summary>
        public override bool add_related_guid_st(string new_rule_guid)
        {
            if (related_rule_guids.Contains(new_rule_guid))
                return false;

            related_rule_guids.Add(new_rule_guid);
            return true;
        }

        /// <summary>
        /// Returns false when the guid is not present. Remove drops only the first match.
        /// </summary>
        public override bool delete_related_guid_st(string del_rule_guid)
        {
            return related_rule_guids.Remove(del_rule_guid);
        }

        /// <summary>
        /// Hands out a new list, so changes the caller makes do not reach the rule's own guids.
        /// </summary>
        public override void get_rules_guids(out List<string> _rc_guids)
        {
            _rc_guids = new List<string>();
            for (int i = 0; i < related_rule_guids.Count; i++)
            {
                _rc_guids.Add(related_rule_guids[i]);
            }
        }

        /// <summary>
        /// Returns true only when the guid is linked to this rule. An empty list gives false.
        /// </summary>
        public bool contains_rule_guid(string rule_guid_st)
        {
            if (related_rule_guids.Count > 0)
            {
                if (related_rule_guids.Contains(rule_guid_st))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Changes the attachment flag that get_att_zip_files reports and that
        /// try_send_notify_in_msg_infos checks.
        /// </summary>
        public void set_att_zip_files(bool _new_val)
        {
            attach_msg_zip_files = _new_val;
        }
        public bool get_att_zip_files
        {
            get
            {
                return attach_msg_zip_files;
            }
        }
    }
}
