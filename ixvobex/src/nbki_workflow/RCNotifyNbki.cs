/*
 * Decides which notifications go out and formats and emails them for the nbki_workflow flows, and
 * picks the outgoing files for each processing pass. RCNotifyNbki holds one notification's
 * settings: its sub-type, the set of active flow values, a folder filter and the ticket2 flags.
 * These settings round-trip through get_xml_val and unpack_from_xml. The workflow calls its
 * send_on_* methods with an RCSmtpNoterConfig; each one filters through check_flow_on, builds a
 * plain-text body and sends it over SMTP. A failed send is handed to RCSendMail's global queue.
 * RcNbkiOutFileEnumerator walks a file mask and returns files that pass the history and signature
 * checks, up to a per-call size limit. Missing-signature warnings are throttled through static
 * state that all instances share.
 */
using nbki_workflow;
using ixvobex;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Xml;

#pragma warning disable CA1416 // Validate platform compatibility

namespace nbki_workflow
{
    /// <summary>
    /// A notification of type NOTIFY_TYPE_NBKI whose "sub forms" are flow types: the base class's
    /// sub-form methods are overridden so that the list a user picks maps onto active_flows.
    /// </summary>
    public class RCNotifyNbki : RCNotify
    {
        /// <summary>
        /// Holds RCNbkiFlowType.val numbers rather than flow objects; try_add_sub_form keeps the
        /// entries unique, and the list is rebuilt from the "active_flow" elements on unpack.
        /// </summary>
        private List<uint> active_flows = new List<uint>();
        /// <summary>
        /// Chooses the message wording in send_on_kvit_proc_error, and with NOTIFY_NBKI_OUT_INFO it
        /// stops test flows and production flows from being mixed in try_add_sub_form.
        /// </summary>
        public RCNotifyNbkiType not_sub_type = RCNotifyNbkiType.NOTIFY_NBKI_OUT_INFO;
        /// <summary>
        /// Together with the next two flags, it takes effect only for the
        /// NOTIFY_NBKI_OUT_TICKET2_WARN sub-type, where a receipt is reported only if a flag it
        /// carries is also switched on here.
        /// </summary>
        public bool ticket2_flag_rejected;
        public bool ticket2_flag_part_acc;
        public bool ticket2_flag_acc_warn;

        /// <summary>
        /// Both send flags are written by get_xml_val and restored by unpack_from_xml, with true as
        /// their default.
        /// </summary>
        public bool send_on_proc_out_error = true;
        public bool send_on_proc_kvit_error = true;
        /// <summary>
        /// An empty value turns folder filtering off in check_flow_on. A value starting with "*"
        /// matches by suffix, and a value wrapped in "*" on both sides matches by substring.
        /// </summary>
        public string source_dir_additional_filter = "";

        public RCNotifyNbki(string _name, int _id, RCNotifyNbkiType _not_sub_type)
            : base(RCNotifyType.NOTIFY_TYPE_NBKI, false, _id, _name)
        {
            not_sub_type = _not_sub_type;
        }

        /// <summary>
        /// Copy constructor: active_flows is rebuilt element by element, so the copy and the
        /// original can later add or remove flows without affecting each other.
        /// </summary>
        public RCNotifyNbki(RCNotifyNbki _other)
            : base(_other)
        {
            not_sub_type = _other.not_sub_type;
            send_on_proc_out_error = _other.send_on_proc_out_error;
            send_on_proc_kvit_error = _other.send_on_proc_kvit_error;
            source_dir_additional_filter = _other.source_dir_additional_filter;
            ticket2_flag_rejected = _other.ticket2_flag_rejected;
            ticket2_flag_part_acc = _other.ticket2_flag_part_acc;
            ticket2_flag_acc_warn = _other.ticket2_flag_acc_warn;

            active_flows = new List<uint>();

            for (int ix = 0; ix < _other.active_flows.Count; ix++)
                active_flows.Add(_other.active_flows[ix]);
        }

        public override int get_tab_panel_index()
        {
            return (int)EWTabPanels.TP_NOTIFY_NBKI;
        }

        /// <summary>
        /// Builds the flow label used in message bodies; passing null gives the general label with
        /// no flow suffix, which the folder-only error mail uses.
        /// </summary>
        public string get_flow_name(RCNbkiFlowType flow_tp)
        {
            if (flow_tp == null)
                return "Отправка сведений на НБКИ";
            return "Отправка сведений на НБКИ - " + flow_tp.to_str();
        }

        /// <summary>
        /// Maps a sub-type to its display string; any value not handled here gives an empty string,
        /// and sub_type_from_str relies on these exact strings to map back.
        /// </summary>
        public static string sub_type_to_str(RCNotifyNbkiType _nt)
        {
            if (_nt == RCNotifyNbkiType.NOTIFY_NBKI_OUT_INFO)
                return "Отправка ЭС, изменение статуса и получаение квитанций";
            if (_nt == RCNotifyNbkiType.NOTIFY_NBKI_OUT_ERR)
                return "Ошибка отправки или обработки квитанций";
            if (_nt == RCNotifyNbkiType.NOTIFY_NBKI_OUT_TICKET2_WARN)
                return "Получение извещения о частичном принятии/непринятии/замечаниях";
            return "";
        }

        public override bool is_may_have_sub_forms()
        {
            return true;
        }

        /// <summary>
        /// Returns true only if the source folder passes the optional filter and, when ft is
        /// non-null, its value is in active_flows. Callers pass a null ft to test only the folder.
        /// </summary>
        public bool check_flow_on(RCNbkiFlowType ft, string source_es_dir)
        {
            if (source_dir_additional_filter != "")
            {
                // With a filter set, an empty folder cannot be matched, so the item is rejected
                // and a system warning is logged instead of every folder being let through.
                if (source_es_dir == "")
                {
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "RCNotifyNbki - source_es_dir = null!", "").log();
                    return false;
                }
                // Example: the filter "*out*" is trimmed to "out" and then needs "out" anywhere in
                // the folder path. A filter that does not start with "*", such as "out", matches
                // neither branch, so any non-empty folder passes.
                if (source_dir_additional_filter.Length > 1 && source_dir_additional_filter.StartsWith("*") && source_dir_additional_filter.EndsWith("*"))
                {
                    // A filter of "*" alone goes to the branch below instead, where it matches
                    // every folder.
                    string corr_fil = source_dir_additional_filter.Substring(1, source_dir_additional_filter.Length - 2);
                    if (!source_es_dir.Contains(corr_fil))
                        return false;
                }
                else
                if (source_dir_additional_filter.StartsWith("*"))
                {
                    // Example: the filter "*\\in" drops the leading star and then needs the folder
                    // path to end with "\\in".
                    string corr_fil = source_dir_additional_filter.Substring(1, source_dir_additional_filter.Length - 1);
                    if (!source_es_dir.EndsWith(corr_fil))
                        return false;
                }
            }

            // A null flow type means only the folder filter applies, so the membership test
            // against active_flows is skipped.
            if (ft == null)
                return true;

            for (int ix = 0; ix < active_flows.Count; ix++)
            {
                if (ft.val == active_flows[ix])
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true if any flow in fts has its value in active_flows; an empty fts or an empty
        /// active_flows gives false.
        /// </summary>
        public bool check_flow_on_list(List<RCNbkiFlowType> fts)
        {
            bool was_found = false;
            for (int ix = 0; ix < active_flows.Count; ix++)
            {
                for (int ft = 0; ft < fts.Count; ft++)
                {
                    if (fts[ft].val == active_flows[ix])
                    {
                        was_found = true;
                        break;
                    }
                }
            }
            return was_found;
        }

        public override List<string> get_all_sub_forms()
        {
            return RCNbkiFlowType.enum_all_str_values();
        }

        public override string get_sub_form_sel_caption()
        {
            return "Выберите поток НБКИ";
        }

        /// <summary>
        /// Converts each stored numeric flow value back to its display string, in the order the
        /// flows were added.
        /// </summary>
        public override void get_active_sub_forms(out List<string> sub_forms)
        {
            sub_forms = new List<string>();
            for (int ix = 0; ix < active_flows.Count; ix++)
            {
                RCNbkiFlowType fl_val = new RCNbkiFlowType(active_flows[ix]);
                sub_forms.Add(fl_val.to_str());
            }
        }

        /// <summary>
        /// Removes the first stored value equal to the parsed name. It returns true whether or not
        /// a match was found, so a name that is not stored is simply ignored.
        /// </summary>
        public override bool try_del_sub_form(string del_sub_form)
        {
            RCNbkiFlowType del_val = new RCNbkiFlowType(del_sub_form);
            for (int ix = 0; ix < active_flows.Count; ix++)
            {
                if (active_flows[ix] == del_val.val)
                {
                    active_flows.RemoveAt(ix);
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns false for a duplicate, and for NOTIFY_NBKI_OUT_INFO also when the new flow's
        /// test status differs from that of any stored flow. With an empty list the flow is always
        /// added.
        /// </summary>
        public override bool try_add_sub_form(string new_sub_form_name)
        {
            RCNbkiFlowType new_val = new RCNbkiFlowType(new_sub_form_name);
            for (int ix = 0; ix < active_flows.Count; ix++)
            {
                if (active_flows[ix] == new_val.val)
                    return false;

                // The existing flow is rebuilt from its number so its is_test() can be compared
                // with the new flow. For example, adding a test flow when a non-test flow is
                // already stored returns false below and leaves the list unchanged.
                RCNbkiFlowType ex_val = new RCNbkiFlowType(active_flows[ix]);

                // Для usual
                if (not_sub_type == RCNotifyNbkiType.NOTIFY_NBKI_OUT_INFO)
                {
                    //Тестовых потоков можно сделать сколько угодно...но их нельзя смешивать с рабочими потоками
                    if (new_val.is_test() == true && ex_val.is_test() == false)
                        return false;
                    if (new_val.is_test() == false && ex_val.is_test() == true)
                        return false;
                }
            }

            active_flows.Add(new_val.val);
            return true;
        }

        /// <summary>
        /// Lists the three sub-type strings in a fixed order; sub_type_from_str accepts exactly
        /// these strings back.
        /// </summary>
        public static List<string> enum_all_sub_types_to_strlist()
        {
            List<string> ret_list = new List<string>();
            ret_list.Add(sub_type_to_str(RCNotifyNbkiType.NOTIFY_NBKI_OUT_INFO));
            ret_list.Add(sub_type_to_str(RCNotifyNbkiType.NOTIFY_NBKI_OUT_ERR));
            ret_list.Add(sub_type_to_str(RCNotifyNbkiType.NOTIFY_NBKI_OUT_TICKET2_WARN));

            return ret_list;
        }

        /// <summary>
        /// Reverse of sub_type_to_str by exact string comparison; any unrecognised string,
        /// including an empty one, falls back to NOTIFY_NBKI_OUT_INFO.
        /// </summary>
        public static RCNotifyNbkiType sub_type_from_str(string _st)
        {
            if (_st == sub_type_to_str(RCNotifyNbkiType.NOTIFY_NBKI_OUT_ERR))
                return RCNotifyNbkiType.NOTIFY_NBKI_OUT_ERR;
            if (_st == sub_type_to_str(RCNotifyNbkiType.NOTIFY_NBKI_OUT_INFO))
                return RCNotifyNbkiType.NOTIFY_NBKI_OUT_INFO;
            if (_st == sub_type_to_str(RCNotifyNbkiType.NOTIFY_NBKI_OUT_TICKET2_WARN))
                return RCNotifyNbkiType.NOTIFY_NBKI_OUT_TICKET2_WARN;
            return RCNotifyNbkiType.NOTIFY_NBKI_OUT_INFO;
        }

        public override string get_default_subject()
        {
            return "НБКИ - " + sub_type_to_str(not_sub_type);
        }

        /// <summary>
        /// Restores settings from the text produced by get_xml_val. active_flows is always reset
        /// first, while the other fields keep their current values unless a matching element is
        /// present.
        /// </summary>
        public override void unpack_from_xml(string _xml_data)
        {
            active_flows = new List<uint>();

            // When the data equals this fixed marker string, no XML is parsed and the notification
            // ends up with no active flows.
            if (_xml_data == "aaaaaaaaa")
            {
                return;
            }

            XmlDocument doc = new XmlDocument();
            StringReader rdr = new StringReader(_xml_data);
            // Malformed XML throws here and is not caught, so the exception goes to the caller.
            doc.Load(rdr);

            // XmlNodeList's indexer returns null when there is no such element, so data without an
            // RCNotifyNbki root leaves only the reset flow list.
            XmlNode main_n = doc.GetElementsByTagName("RCNotifyNbki")[0];
            if (main_n == null)
                return;


            // Each child is matched by element name and unknown names are ignored. The booleans
            // and numbers are parsed with Parse, so a bad value throws. Repeated "active_flow"
            // elements each add one flow.
            for (int ix = 0; ix < main_n.ChildNodes.Count; ix++)
            {
                XmlElement elm = (XmlElement)main_n.ChildNodes[ix];
                string vl = elm.InnerText;
                if (elm.Name == "active_flow")
                    active_flows.Add(uint.Parse(vl.Trim()));
                if (elm.Name == "ticket2_flag_rejected")
                    ticket2_flag_rejected = bool.Parse(vl.Trim());
                if (elm.Name == "ticket2_flag_part_acc")
                    ticket2_flag_part_acc = bool.Parse(vl.Trim());
                if (elm.Name == "ticket2_flag_acc_warn")
                    ticket2_flag_acc_warn = bool.Parse(vl.Trim());
                if (elm.Name == "send_on_proc_kvit_error")
                    send_on_proc_kvit_error = bool.Parse(vl.Trim());
                if (elm.Name == "send_on_proc_out_error")
                    send_on_proc_out_error = bool.Parse(vl.Trim());
                if (elm.Name == "source_dir_additional_filter")
                    source_dir_additional_filter = vl.Trim();
                if (elm.Name == "to")
                    to_addr = vl;
                if (elm.Name == "subj")
                    to_subj = vl;
                // Unlike the other elements, this one is parsed without Trim, so it relies on the
                // writer emitting the number with no surrounding whitespace, as get_xml_val does.
                if (elm.Name == "not_sub_type")
                    not_sub_type = (RCNotifyNbkiType)int.Parse(vl);
            }
        }

        /// <summary>
        /// Writes the settings that unpack_from_xml reads back. The "to" and "subj" elements are
        /// left out when they are blank, so after unpacking the base class keeps whatever values it
        /// had for those fields.
        /// </summary>
        public override string get_xml_val()
        {
            string str = "<RCNotifyNbki>\r\n";
            if (to_addr.Trim() != "")
            {
                str += "<to>";
                str += xml_utils.str_to_xml(to_addr);
                str += "</to>\r\n";
            }
            if (to_subj.Trim() != "")
            {
                str += "<subj>";
                str += xml_utils.str_to_xml(to_subj);
                str += "</subj>\r\n";
            }
            for (int ix = 0; ix < active_flows.Count; ix++)
                str += xml_utils.form_child_elem_value_int("active_flow", (int)active_flows[ix]);

            str += "<not_sub_type>";

            str += ((int)not_sub_type).ToString();
            str += "</not_sub_type>";

            str += xml_utils.form_child_elem_value("source_dir_additional_filter", source_dir_additional_filter);
            str += xml_utils.form_child_elem_value("send_on_proc_kvit_error", send_on_proc_kvit_error.ToString());
            str += xml_utils.form_child_elem_value("send_on_proc_out_error", send_on_proc_out_error.ToString());

            str += xml_utils.form_child_elem_value("ticket2_flag_acc_warn", ticket2_flag_acc_warn.ToString());
            str += xml_utils.form_child_elem_value("ticket2_flag_part_acc", ticket2_flag_part_acc.ToString());
            str += xml_utils.form_child_elem_value("ticket2_flag_rejected", ticket2_flag_rejected.ToString());

            str += "</RCNotifyNbki>\r\n";
            return str;
        }

        /// <summary>
        /// Returns a banner line that is put at the top of a test-mode body, or an empty string
        /// otherwise.
        /// </summary>
        protected string add_test_header(bool was_test)
        {
            if (was_test)
                return "************************** ТЕСТОВЫЙ ПОТОК НБКИ ******************************\r\n";
            return "";
        }

        /// <summary>
        /// Emails the list of errors from building outgoing files. Only the folder filter is
        /// applied here (the flow is passed as null), and the active flow list plays no part.
        /// </summary>
        public void send_on_out_proc_errors(string source_dir_mask, RCSmtpNoterConfig smtpc, List<REventRuleFileError> in_file_errors, bool was_test)
        {
            if (smtpc.noter_on == false)
                return;

            bool send_ok = false;
            // An empty source_dir_mask together with a non-empty filter fails here, so nothing is
            // sent and a warning is logged from check_flow_on.
            if (check_flow_on(null, source_dir_mask) == false)
                return;

            string mess = add_test_header(was_test);
            mess += "      Уважаемый сотрудник банка, данное уведомление сформировано в результате формирования исходящих ЭС по потоку \"" + get_flow_name(null) + "\".\r\n";
            // The count is written into the text even when it is zero, so an empty error list
            // still produces a mail saying there were zero errors.
            mess += "      При обработке возникло ошибок - " + in_file_errors.Count.ToString() + ":\r\n";
            
            // Errors are numbered from 1: the first entry becomes "1) " followed by its long
            // message.
            for (int ix = 0; ix < in_file_errors.Count; ix++)
                mess += "    " + (ix + 1).ToString() + ") " + in_file_errors[ix].get_long_message() + "\r\n";

            mess += "===========================================================================\r\n";
            mess += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();

            RCSendMail fail_mail = null;
            string send_info = "";
            try
            {
                MailMessage oMail = new MailMessage();
                SmtpClient oSend = new SmtpClient();
                oSend.Port = smtpc.smtp_port;
                oSend.EnableSsl = smtpc.enable_ssl;
                oSend.Host = smtpc.smtp_host;
                oSend.Timeout = smtpc.time_out_ms;
                oSend.DeliveryMethod = SmtpDeliveryMethod.Network;

                // Explicit credentials are used only when a login is set; otherwise the client
                // falls back to the process's default credentials.
                if (smtpc.user_name_login.Trim() != "")
                {
                    oSend.UseDefaultCredentials = false;
                    oSend.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);   // NetworkCredential требует usings System.Net
                }
                else
                    oSend.UseDefaultCredentials = true;

                // The notification's own to_addr, when not blank, replaces the SMTP config's
                // default recipient; the chosen string is then split into separate addresses.
                send_info = smtpc.user_to;
                if (to_addr.Trim() != "")
                    send_info = to_addr;

                oMail.From = new MailAddress(smtpc.user_from);
                List<string> add_mas = null;
                base_utils.extract_to_list(send_info, out add_mas);
                // Each address is wrapped in MailAddress, so a badly formed entry throws and the
                // catch below logs it.
                for (int ix = 0; ix < add_mas.Count; ix++)
                    oMail.To.Add(new MailAddress(add_mas[ix]));

                // A fixed subject is used unless to_subj is set on this notification.
                oMail.Subject = "SVK_Client_notification";
                if (to_subj.Trim() != "")
                    oMail.Subject = this.to_subj;

                oMail.Body = mess;
                oMail.BodyEncoding = Encoding.UTF8;
                oMail.SubjectEncoding = Encoding.UTF8;

                string active_info = "На адрес(а) " + send_info + " направлено уведомление \"" + this.name + "\"";

                // The fallback copy is created just before Send, so that when Send throws the
                // catch path still has a message to queue for a later resend.
                fail_mail = new RCSendMail(mess, to_subj, send_info, active_info, this.name, smtpc);
                // Send is synchronous and can wait up to smtpc.time_out_ms; any failure skips the
                // dispose and the info log and goes to the catch.
                oSend.Send(oMail);

                send_ok = true;

                oSend.Dispose();
                new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, active_info, "").log();
            }
            catch (Exception ex2)
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "'", "Ошибка отправки email уведомления '" + name + "' пользователю " + send_info + "\r\n" + ex2.Message).log();
            }

            // Надо чтоыбы Администратор системы не забыл отправить отложенные сообщения
            if (send_ok == false)
                RCSendMail.add_global_queue(fail_mail);
        }

        /// <summary>
        /// Reports the outgoing files built for one flow. Unlike the other send methods it applies
        /// neither the flow nor the folder filter, so the caller decides whether this notification
        /// applies.
        /// </summary>
        public void send_on_out_es_sended(RCSmtpNoterConfig smtpc, RCNbkiFlowType flow_type,
            List<RCNbkiOutResultData> out_es, bool was_test_mode)
        {
            if (smtpc.noter_on == false)
                return;

            bool send_ok = false;

            string mess = add_test_header(was_test_mode);
            mess += "      Уважаемый сотрудник банка, данное уведомление сформировано в результате формирования ЭС на отправку по потоку \"" + get_flow_name(flow_type) + "\" .\r\n";
            
            // Each result gets a separator line followed by its own long description; an empty
            // list yields only the header and trailer.
            for (int ix = 0; ix < out_es.Count; ix++)
            {
                mess += "===========================================================================\r\n";
                mess += out_es[ix].get_long_info();
            }
            // This fixed closing paragraph is added after the file blocks in every mail from this
            // method.
            mess += "ПО УКАЗАННЫМ ВЫШЕ ОБРАБОТАННЫМ ФАЙЛАМ - ИНФОРМАЦИИ О ПОЛОЖИТЕЛЬНЫХ СТАТУСАХ ОБРАБОТКИ НА ДАННЫЙ МОМЕНТ - НЕ ПОСТУПАЛО. \r\n";
            mess += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();
            RCSendMail fail_mail = null;
            string send_info = "";
            try
            {
                MailMessage oMail = new MailMessage();
                SmtpClient oSend = new SmtpClient();
                oSend.Port = smtpc.smtp_port;
                oSend.EnableSsl = smtpc.enable_ssl;
                oSend.Host = smtpc.smtp_host;
                oSend.Timeout = smtpc.time_out_ms;
                oSend.DeliveryMethod = SmtpDeliveryMethod.Network;

                if (smtpc.user_name_login.Trim() != "")
                {
                    oSend.UseDefaultCredentials = false;
                    oSend.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);   // NetworkCredential требует usings System.Net
                }
                else
                    oSend.UseDefaultCredentials = true;

                send_info = smtpc.user_to;
                if (to_addr.Trim() != "")
                    send_info = to_addr;

                oMail.From = new MailAddress(smtpc.user_from);
                List<string> add_mas = null;
                base_utils.extract_to_list(send_info, out add_mas);
                for (int ix = 0; ix < add_mas.Count; ix++)
                    oMail.To.Add(new MailAddress(add_mas[ix]));

                oMail.Subject = "SVK_Client_notification";
                if (to_subj.Trim() != "")
                    oMail.Subject = this.to_subj;

                oMail.Body = mess;
                oMail.BodyEncoding = Encoding.UTF8;
                oMail.SubjectEncoding = Encoding.UTF8;

                string active_info = "На адрес(а) " + send_info + " направлено уведомление \"" + this.name + "\"";
                fail_mail = new RCSendMail(mess, to_subj, send_info, active_info, this.name, smtpc);
                oSend.Send(oMail);

                send_ok = true;
                oSend.Dispose();
                new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, active_info, "").log();
            }
            catch (Exception ex2)
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки e-mail уведомления '" + name + "'", "Ошибка отправки email уведомления '" + name + "' пользователю " + send_info + "\r\n" + ex2.Message).log();
            }

            // Надо чтоыбы Администратор системы не забыл отправить отложенные сообщения
            if (send_ok == false)
                RCSendMail.add_global_queue(fail_mail);
        }

        /// <summary>
        /// Emails status changes for received receipts. Only entries that pass check_flow_on for
        /// both this flow and their own source folder are included, and nothing is sent when none
        /// pass.
        /// </summary>
        public void send_on_new_kvit_info(RCNbkiFlowType flow_type, RCSmtpNoterConfig smtpc, List<RCNbkiStatusInfo> status_infos, bool was_test)
        {
            // The noter switch is tested before filtering, so no work is done while mail is turned
            // off.
            if (smtpc.noter_on == false)
                return;
            List<RCNbkiStatusInfo> send_infos = new List<RCNbkiStatusInfo>();
            // Each status entry is filtered by its own source folder, so one call can report part
            // of a batch and drop entries from folders that do not match.
            for (int ix = 0; ix < status_infos.Count; ix++)
            {
                if (check_flow_on(flow_type, status_infos[ix].get_source_es_dir()) == true)
                    send_infos.Add(status_infos[ix]);
            }

            if (send_infos.Count == 0)
                return;

            bool send_ok = false;

            string mess = add_test_header(was_test);
            mess += "      Уважаемый сотрудник банка, данное уведомление сформировано в результате изменений статуса обработки ЭС по потоку \"" + get_flow_name(flow_type) + "\" .\r\n";

            for (int ix = 0; ix < send_infos.Count; ix++)
            {
                mess += "===========================================================================\r\n";
                mess += send_infos[ix].get_long_info();
            }

            mess += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();

            RCSendMail fail_mail = null;
            string send_info = "";
            try
            {
                MailMessage oMail = new MailMessage();
                SmtpClient oSend = new SmtpClient();
                oSend.Port = smtpc.smtp_port;
                oSend.EnableSsl = smtpc.enable_ssl;
                oSend.Host = smtpc.smtp_host;
                oSend.Timeout = smtpc.time_out_ms;
                oSend.DeliveryMethod = SmtpDeliveryMethod.Network;

                if (smtpc.user_name_login.Trim() != "")
                {
                    oSend.UseDefaultCredentials = false;
                    oSend.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);   // NetworkCredential требует usings System.Net
                }
                else
                    oSend.UseDefaultCredentials = true;

                send_info = smtpc.user_to;
                if (to_addr.Trim() != "")
                    send_info = to_addr;

                oMail.From = new MailAddress(smtpc.user_from);
                List<string> add_mas = null;
                base_utils.extract_to_list(send_info, out add_mas);
                for (int ix = 0; ix < add_mas.Count; ix++)
                    oMail.To.Add(new MailAddress(add_mas[ix]));

                oMail.Subject = "SVK_Client_notification";
                if (to_subj.Trim() != "")
                    oMail.Subject = this.to_subj;

                oMail.Body = mess;
                oMail.BodyEncoding = Encoding.UTF8;
                oMail.SubjectEncoding = Encoding.UTF8;

                string active_info = "На адрес(а) " + send_info + " направлено уведомление \"" + this.name + "\"";
                fail_mail = new RCSendMail(mess, to_subj, send_info, active_info, this.name, smtpc);
                oSend.Send(oMail);

                send_ok = true;
                oSend.Dispose();
                new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, active_info, "").log();
            }
            catch (Exception ex2)
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки e-mail уведомления '" + name + "'", "Ошибка отправки email уведомления '" + name + "' пользователю " + send_info + "\r\n" + ex2.Message).log();
            }

            // Надо чтоыбы Администратор системы не забыл отправить отложенные сообщения
            if (send_ok == false)
                RCSendMail.add_global_queue(fail_mail);
        }

        /// <summary>
        /// Emails receipt-processing errors, or for the TICKET2_WARN sub-type, receipts that need
        /// attention. Filtered status entries and the free-text st_errors share one mail.
        /// </summary>
        public void send_on_kvit_proc_error(RCNbkiFlowType flow_type, RCSmtpNoterConfig smtpc, List<RCNbkiStatusInfo> status_infos, List<String> st_errors ,bool was_test)
        {
            List<RCNbkiStatusInfo> send_infos = new List<RCNbkiStatusInfo>();
            for (int ix = 0; ix < status_infos.Count; ix++)
            {
                if (check_flow_on(flow_type, status_infos[ix].get_source_es_dir()) == true)
                    send_infos.Add(status_infos[ix]);
            }

            // Leaves early when nothing matched and no extra error strings were given; the noter
            // switch is tested only after this filtering.
            if (send_infos.Count == 0 && st_errors.Count == 0)
                return;

            if (smtpc.noter_on == false)
                return;

            bool send_ok = false;

            string mess = add_test_header(was_test);
            // The opening sentence depends on the sub-type: TICKET2_WARN wording for receipts that
            // need attention, and error wording for every other sub-type.
            if (not_sub_type == RCNotifyNbkiType.NOTIFY_NBKI_OUT_TICKET2_WARN)
                mess += "      Уважаемый сотрудник банка, в результате обработки квитанций о принятии по потоку \"" + get_flow_name(flow_type) + "\" обнаружены квитанции, которые требуют особого контроля.\r\n";
            else
                mess += "      Уважаемый сотрудник банка, в результате обработки квитанций на отправленные ЭС по потоку \"" + get_flow_name(flow_type) + "\" возникли ошибки.\r\n";

            int send_ticket2_count = 0;
            // For sub-types other than TICKET2_WARN, every filtered entry is added to the body;
            // for TICKET2_WARN, each entry is also tested against the three ticket2 flags below.
            for (int ix = 0; ix < send_infos.Count; ix++)
            {
                if (not_sub_type == RCNotifyNbkiType.NOTIFY_NBKI_OUT_TICKET2_WARN)
                {
                    // An entry is skipped only when none of its three flags is both set on the
                    // entry and enabled here. Example: part_acc set on the entry but disabled
                    // here, and warn set on both, fails the second test, so the entry is kept and
                    // counted.
                    if (send_infos[ix].get_tck2_part_acc_flag == false || ticket2_flag_part_acc == false)
                        if (send_infos[ix].get_tck2_warn_acc_flag == false || ticket2_flag_acc_warn == false)
                            if (send_infos[ix].get_tck2_rej_acc_flag == false || ticket2_flag_rejected == false)
                                continue;
                    send_ticket2_count++;
                }
                mess += "===========================================================================\r\n";
                mess += send_infos[ix].get_long_info() + "\r\n";
            }

            if (not_sub_type == RCNotifyNbkiType.NOTIFY_NBKI_OUT_TICKET2_WARN)
            {
                // For TICKET2_WARN, no qualifying receipt means no mail, even when st_errors is
                // not empty.
                if (send_ticket2_count == 0)
                    return;
            }
            // The free-text errors are added after the status blocks, each with its own separator
            // line.
            for (int ix = 0; ix < st_errors.Count; ix++)
            {
                mess += "===========================================================================\r\n";
                mess += st_errors[ix] + "\r\n";
            }

            mess += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();

            RCSendMail fail_mail = null;
            string send_info = "";
            try
            {
                MailMessage oMail = new MailMessage();
                SmtpClient oSend = new SmtpClient();
                oSend.Port = smtpc.smtp_port;
                oSend.EnableSsl = smtpc.enable_ssl;
                oSend.Host = smtpc.smtp_host;
                oSend.Timeout = smtpc.time_out_ms;
                oSend.DeliveryMethod = SmtpDeliveryMethod.Network;

                if (smtpc.user_name_login.Trim() != "")
                {
                    oSend.UseDefaultCredentials = false;
                    oSend.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);   // NetworkCredential требует usings System.Net
                }
                else
                    oSend.UseDefaultCredentials = true;



                send_info = smtpc.user_to;
                if (to_addr.Trim() != "")
                    send_info = to_addr;

                oMail.From = new MailAddress(smtpc.user_from);
                List<string> add_mas = null;
                base_utils.extract_to_list(send_info, out add_mas);
                for (int ix = 0; ix < add_mas.Count; ix++)
                    oMail.To.Add(new MailAddress(add_mas[ix]));

                oMail.Subject = "SVK_Client_notification";
                if (to_subj.Trim() != "")
                    oMail.Subject = this.to_subj;

                oMail.Body = mess;
                oMail.BodyEncoding = Encoding.UTF8;
                oMail.SubjectEncoding = Encoding.UTF8;

                string active_info = "На адрес(а) " + send_info + " направлено уведомление \"" + this.name + "\"";
                fail_mail = new RCSendMail(mess, to_subj, send_info, active_info, this.name, smtpc);
                oSend.Send(oMail);

                send_ok = true;
                oSend.Dispose();
                new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, active_info, "").log();
            }
            catch (Exception ex2)
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки e-mail уведомления '" + name + "'", "Ошибка отправки email уведомления '" + name + "' пользователю " + send_info + "\r\n" + ex2.Message).log();
            }

            // Надо чтоыбы Администратор системы не забыл отправить отложенные сообщения
            if (send_ok == false)
                RCSendMail.add_global_queue(fail_mail);
        }
    }


    // Отбор файлов на НБКИ
    class RcNbkiOutFileEnumerator : RCFileEnumerator
    {
        /// <summary>
        /// Per-call size limit for selected files: 10 * 1024 * 1024 = 10485760 bytes.
        /// enum_files_by_mask stops adding files once the next file would go over it.
        /// </summary>
        const int max_iter_size_bytes = 10 * 1024 * 1024;

        protected string user_name = "";
        /// <summary>
        /// When true, only .xml files are considered and no nearby signature file is needed. When
        /// false, every extension is tried and a signature beside the file is required.
        /// </summary>
        protected bool sign_and_pack_in_files;
        /// <summary>
        /// Decides which of the two file checks in enum_files_by_mask run; the caller's list is
        /// stored as given and not copied.
        /// </summary>
        protected List<RCNbkiFlowType> flow_types = new List<RCNbkiFlowType>();
        protected RCWorkContext wc;
        public RcNbkiOutFileEnumerator(List<RCNbkiFlowType> _flow_types, string _user_name, bool _sign_pack_files, RCWorkContext _wc)
        {
            sign_and_pack_in_files = _sign_pack_files;
            flow_types = _flow_types;
            user_name = _user_name;
            wc = _wc;
        }

        /// <summary>
        /// Static, so every enumerator instance shares it: maps a file that has no signature to the
        /// time it was last recorded or warned about. enum_files_by_mask clears it when the date
        /// changes.
        /// </summary>
        protected static SortedDictionary<string, DateTime> missed_sig_files = new SortedDictionary<string, DateTime>();
        protected static DateTime missed_sig_files_last_update_time = DateTime.MinValue;

        /// <summary>
        /// True when RCNbkiOutContext accepts the file for this user and, if check_sig_file_near is
        /// set, a ".sig" or ".p7s" file with the same full name exists. A missing signature is
        /// recorded and gives false.
        /// </summary>
        protected bool check_is_file_cr_history(string full_f_name, bool check_sig_file_near)
        {
            string file_sig_name = full_f_name + ".sig";
            string file_p7s_name = full_f_name + ".p7s";
            try
            {
                if (RCNbkiOutContext.check_is_file_cr_history(full_f_name, user_name) == false)
                    return false;

                if (check_sig_file_near)
                {
                    if (File.Exists(file_sig_name) == true || File.Exists(file_p7s_name) == true)
                        return true;
                    // Reached only when both signature files are missing; the file is recorded so
                    // that the warning is throttled, and the method then returns false.
                    add_missed_files(full_f_name);
                }
                else
                    return true;
            }
            catch (Exception ex1)
            {
                // Any exception from the checks is written to the disk trace and the file is
                // treated as not selectable.
                new REventTraceDisk("RcNbkiOutFileEnumerator - " + ex1.Message);
            }
            return false;
        }

        /// <summary>
        /// Throttles the missing-signature warning per file. The first sighting only stores the
        /// time. A later sighting logs a warning only when more than 20 minutes have passed, and
        /// then resets the stored time. Example: seen at 10:00 (stored), at 10:15 (nothing), at
        /// 10:21 (warning logged, time becomes 10:21).
        /// </summary>
        protected void add_missed_files(string _sig_file)
        {

            if (missed_sig_files.ContainsKey(_sig_file))
            {
                if (missed_sig_files[_sig_file].AddMinutes(20) < DateTime.Now)
                {
                    missed_sig_files[_sig_file] = DateTime.Now;
                    new REventContext(wc, ELogLevel.UA_LOG_WARN, "Для файла " + Path.GetFileName(_sig_file) + " ожидается соотвествующий файл подписи!",
                        "Для файла " + _sig_file + " ожидается соотвествующий файл подписи!").log();
                }
            }
            else
                missed_sig_files[_sig_file] = DateTime.Now;
            // The update time is refreshed on every call, which lets enum_files_by_mask tell when
            // the shared map dates from an earlier day.
            missed_sig_files_last_update_time = DateTime.Now;
        }

        /// <summary>
        /// Returns the files under the mask that pass the flow-specific checks and can be locked
        /// and are non-empty, stopping at the size limit. The return value is false when the limit
        /// cut the list short.
        /// </summary>
        public override bool enum_files_by_mask(out String[] f_mas, string mask, string[] exclude_files, bool inv_flag)
        {
            was_called = true;

            bool was_scam_out = false;
            bool was_csr_out = false;
            // Flow values 0 or 1 enable the history check and values 2 or 3 enable the signed-file
            // check; both can be on, and any other value enables neither.
            for (int ix = 0; ix < flow_types.Count; ix++)
            {
                if (flow_types[ix].val == 0 || flow_types[ix].val == 1)
                    was_scam_out = true;
                if (flow_types[ix].val == 2 || flow_types[ix].val == 3)
                    was_csr_out = true;
            }

            if(missed_sig_files_last_update_time != DateTime.MinValue)      // mesasge about missing files must be witten once per day
            {
                // Only a change of calendar date triggers the reset, so a run that starts soon
                // after midnight forgets warnings throttled the day before.
                if(missed_sig_files_last_update_time.Date != DateTime.Now.Date)
                {
                    missed_sig_files.Clear();       
                    missed_sig_files_last_update_time = DateTime.MinValue;
                }
            }

            bool all_is_ok = true;
            string[] root_files = new string[0];
            root_files = file_utils.search_files_mask_light(mask);

            // No matching files counts as success, with an empty output array.
            if (root_files.Length == 0)
            {
                f_mas = new string[0];
                return all_is_ok;
            }

            Array.Sort(root_files);         // xml < sig
            List<string> ok_corr_files = new List<string>();
            long files_size = 0;
            // Files named in exclude_files, compared by exact full string, are passed over before
            // any check is run.
            for (int ix = 0; ix < root_files.Length; ix++)
            {
                bool was_excl = false;
                if (exclude_files != null)
                {
                    // Есть файлы, которые нужно исключить из перечня выбираемых
                    for (int jx = 0; jx < exclude_files.Length; jx++)
                    {
                        if (exclude_files[jx] == root_files[ix])
                        {
                            was_excl = true;
                            break;
                        }
                    }
                }

                if (was_excl == false)
                {
                    string ext = Path.GetExtension(root_files[ix]).ToLower();

                    // In sign-and-pack mode every non-.xml file, such as a signature, is skipped
                    // here, before any check is run on it.
                    if (sign_and_pack_in_files && ext != ".xml")
                        continue;

                    bool is_good_corr_file = false;
                    bool is_good_csr_scam_signed_file = false;
                    if (was_scam_out)
                    {
                        if (check_is_file_cr_history(root_files[ix], sign_and_pack_in_files == false))
                            is_good_corr_file = true;
                    }

                    if (was_csr_out)
                    {
                        if (is_good_corr_file == false)
                        {
                            // The signed-file check runs only when the history check did not
                            // already accept the file, so each file is counted at most once.
                            if (RCNbkiOutContext.check_is_scam_info_signed_file(root_files[ix], user_name, sign_and_pack_in_files == false))
                                is_good_csr_scam_signed_file = true;
                        }
                    }

                    if (is_good_corr_file || is_good_csr_scam_signed_file)
                    {
                        // A file is kept only if it can be locked and its reported size is
                        // non-zero; a file that fails is skipped quietly and the loop goes on.
                        if (ixvobex.file_utils.try_block_file(root_files[ix], 6) == true && ixvobex.file_utils.get_file_size(root_files[ix], true, true) != 0)
                        {
                            // The files_size == 0 test lets the first file through even when it
                            // alone is over the limit. Example: sizes of 4, 5 and 3 MB take the
                            // first two (9 MB); the third would reach 12 MB, so the loop stops.
                            if (files_size + file_utils.get_file_size(root_files[ix], true, false) <= max_iter_size_bytes || files_size == 0)
                            {
                                ok_corr_files.Add(root_files[ix]);
                                files_size += file_utils.get_file_size(root_files[ix], true, false);
                            }
                            else
                            {
                                // Hitting the limit stops the scan at this file; the false return
                                // tells the caller that files were left for a later call.
                                all_is_ok = false;
                                break;
                            }
                        }
                    }
                }
            }
            // Files come back in sorted name order, because the candidate array was sorted before
            // the loop.
            f_mas = ok_corr_files.ToArray();
            return all_is_ok;
        }
    }
}
#pragma warning restore CA1416 // Validate platform compatibility
