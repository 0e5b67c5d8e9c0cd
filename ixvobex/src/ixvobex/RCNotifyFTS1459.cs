/*
 * Holds the settings of one notification of kind NOTIFY_TYPE_FTS_1459, stores them as an XML
 * fragment, and sends plain-text emails over SMTP when the hosting code reports archives,
 * receipts, errors or reports. The sub-type in not_sub_type decides which send methods act: each
 * returns at once unless the sub-type matches, and none sends while smtpc.noter_on is false. Every
 * send method takes the same path: build an SmtpClient from the RCSmtpNoterConfig, pick recipients
 * and subject, compose the body, create an RCSendMail record, send, then either log success or
 * hand the record to RCSendMail.add_global_queue and log a warning. get_xml_val and
 * unpack_from_xml must agree on tag names for settings to survive a save and reload.
 */
using System.Xml;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Text;
using System;

namespace ixvobex
{
    /// <summary>
    /// Subclass of RCNotify whose public fields, declared at the end, choose which events it
    /// reports and tune receipt and auto-extract behaviour. Members not declared here, such as
    /// to_addr, to_subj and name, supply the recipients, the subject and the label used in logs.
    /// </summary>
    public class RCNotifyFts1459 : RCNotify
    {
        /// <summary>
        /// Passes the fixed kind NOTIFY_TYPE_FTS_1459, false, the id and the name to RCNotify, then
        /// records the sub-type. Every other field keeps its initializer, so
        /// generate_note_if_auto_extract starts true and both masks start empty.
        /// </summary>
        public RCNotifyFts1459(string _name, int _id, RCNotify1459Type not_fns_type) : base(RCNotifyType.NOTIFY_TYPE_FTS_1459, false, _id, _name)
        {
            not_sub_type = not_fns_type;
        }

        /// <summary>
        /// Copies the six fields declared in this class after base(_other) has run. A field added
        /// to this class must also be added here, or a copy will revert it to its initializer.
        /// </summary>
        public RCNotifyFts1459(RCNotifyFts1459 _other) : base(_other)
        {
            not_sub_type = _other.not_sub_type;
            only_error_kvits = _other.only_error_kvits;
            send_on_closed_fts_archs = _other.send_on_closed_fts_archs;
            save_auto_extract_report_mask_sf = _other.save_auto_extract_report_mask_sf;
            save_auto_extract_report_mask_dt = _other.save_auto_extract_report_mask_dt;
            generate_note_if_auto_extract = _other.generate_note_if_auto_extract;
        }

        /// <summary>
        /// Returns the fixed value 8 for every instance, whatever the sub-type.
        /// </summary>
        public override int get_tab_panel_index()
        {
            return 8;
        }

        /// <summary>
        /// Builds the XML text by concatenation inside an RCNotifyFts1459 root, one element per
        /// line ending in CR LF. The sub-type is written as its integer value, and string values
        /// pass through xml_utils.str_to_xml before insertion. unpack_from_xml reads the same tags
        /// back.
        /// </summary>
        public override string get_xml_val()
        {
            string sret = "<RCNotifyFts1459>\r\n";
            sret += "<not_sub_type>";
            sret += ((int)not_sub_type).ToString();
            sret += "</not_sub_type>\r\n";
            // to and subj are written only when non-blank after trimming. A blank address or
            // subject therefore leaves no element, and a later unpack_from_xml keeps whatever
            // value the object already had.
            if (to_addr.Trim() != "")
            {
                sret += "<to>";
                sret += xml_utils.str_to_xml(to_addr);
                sret += "</to>\r\n";
            }
            if (to_subj.Trim() != "")
            {
                sret += "<subj>";
                sret += xml_utils.str_to_xml(to_subj);
                sret += "</subj>\r\n";
            }
            sret += "<only_error_kvits>";
            // Written lowercase ("true"/"false") because unpack_from_xml sets this flag only on an
            // exact "true" match.
            sret += only_error_kvits.ToString().ToLower();
            sret += "</only_error_kvits>\r\n";

            sret += "<generate_note_if_auto_extract>";
            // Written with bool.ToString, giving "True" or "False". unpack_from_xml reads it with
            // bool.Parse, which accepts either case, so the value round-trips.
            sret += generate_note_if_auto_extract.ToString();
            sret += "</generate_note_if_auto_extract>\r\n";
            // The _dt mask is stored under the tag without a suffix, while the _sf mask keeps its
            // suffix in the tag name below. unpack_from_xml maps them back the same way.
            sret += "<save_auto_extract_report_mask>";
            sret += xml_utils.str_to_xml(save_auto_extract_report_mask_dt);
            sret += "</save_auto_extract_report_mask>\r\n";
            sret += "<save_auto_extract_report_mask_sf>";
            sret += xml_utils.str_to_xml(save_auto_extract_report_mask_sf);
            sret += "</save_auto_extract_report_mask_sf>\r\n";

            // Lowercased for the same exact-match reason as only_error_kvits.
            sret += "<send_on_closed_fts_archs>";
            sret += send_on_closed_fts_archs.ToString().ToLower();
            sret += "</send_on_closed_fts_archs>\r\n";
            sret += "</RCNotifyFts1459>\r\n";
            return sret;
        }
        /// <summary>
        /// Reads settings back from XML produced by get_xml_val. Only the first RCNotifyFts1459
        /// element is used. Its children are matched by name, unknown names are skipped, and any
        /// field whose element is absent keeps its current value.
        /// </summary>
        public override void unpack_from_xml(string _xml_data)
        {
            // Input equal to this exact string leaves the object unchanged, without any parsing.
            if (_xml_data == "aaaaaaaaa")
            {
                return;
            }
            System.Xml.XmlDocument _lxd = new System.Xml.XmlDocument();
            System.IO.StringReader _lsr = new System.IO.StringReader(_xml_data);
            _lxd.Load(_lsr);
            // XmlNodeList returns null for an index past its end. Text with no RCNotifyFts1459
            // element therefore reaches the null check below, and the method returns without
            // changing anything.
            System.Xml.XmlNode _xn = _lxd.GetElementsByTagName("RCNotifyFts1459")[0];
            if (_xn == null)
            {
                return;
            }
            for (int _i = 0; _i < _xn.ChildNodes.Count; _i++)
            {
                System.Xml.XmlElement _rx_el = (System.Xml.XmlElement)_xn.ChildNodes[_i];
                string val = _rx_el.InnerText;
                if (_rx_el.Name == "not_sub_type")
                {
                    // The stored integer is cast straight to RCNotify1459Type. int.Parse throws
                    // FormatException on non-numeric text, and this method does not catch it.
                    not_sub_type = (RCNotify1459Type)int.Parse(val);
                    continue;
                }
                if (_rx_el.Name == "to")
                {
                    to_addr = val;
                    continue;
                }
                if (_rx_el.Name == "subj")
                {
                    to_subj = val;
                    continue;
                }
                if (_rx_el.Name == "generate_note_if_auto_extract")
                {
                    generate_note_if_auto_extract = bool.Parse(val);
                    continue;
                }
                if (_rx_el.Name == "save_auto_extract_report_mask")
                {
                    save_auto_extract_report_mask_dt = val;
                    continue;
                }
                if (_rx_el.Name == "save_auto_extract_report_mask_sf")
                {
                    save_auto_extract_report_mask_sf = val;
                    continue;
                }
                if (_rx_el.Name == "only_error_kvits")
                {
                    // Any text other than exactly lowercase "true", including "True", sets the
                    // flag to false.
                    only_error_kvits = (val == "true");
                    continue;
                }
                if (_rx_el.Name == "send_on_closed_fts_archs")
                {
                    send_on_closed_fts_archs = (val == "true");
                    continue;
                }
            }
        }
        /// <summary>
        /// Maps each sub-type to its Russian display label. These labels also drive
        /// sub_type_from_str, the default subject and the success log line, so changing one changes
        /// all of them.
        /// </summary>
        public static string sub_type_to_str(RCNotify1459Type _nt)
        {
            if (_nt == RCNotify1459Type.NOTIFY_FTS_1459_IN_DT_INFO)
                return "Получение архивов ФТС";
            if (_nt == RCNotify1459Type.NOTIFY_FTS_1459_IN_ERR)
                return "Ошибка обработки входных файлов";
            if (_nt == RCNotify1459Type.NOTIFY_FTS_1459_IN_KVIT_INFO)
                return "Получение квитанции ЦБ на отправленные архивы";
            // Any other value yields the empty string.
            return "";
        }
        /// <summary>
        /// Builds a new list on each call, with labels in the order IN_ERR, IN_KVIT_INFO,
        /// IN_DT_INFO. This order differs from the order in which sub_type_to_str tests them.
        /// </summary>
        public static List<string> enum_all_sub_types_to_strlist()
        {
            List<string> _lret = new List<string>();
            _lret.Add(sub_type_to_str(RCNotify1459Type.NOTIFY_FTS_1459_IN_ERR));
            _lret.Add(sub_type_to_str(RCNotify1459Type.NOTIFY_FTS_1459_IN_KVIT_INFO));
            _lret.Add(sub_type_to_str(RCNotify1459Type.NOTIFY_FTS_1459_IN_DT_INFO));
            return _lret;
        }
        /// <summary>
        /// Reverses sub_type_to_str by exact string comparison. A label that matches none, such as
        /// an empty or misspelled one, falls back to NOTIFY_FTS_1459_IN_ERR, the same value as the
        /// field initializer.
        /// </summary>
        public static RCNotify1459Type sub_type_from_str(string _st)
        {
            if (_st == sub_type_to_str(RCNotify1459Type.NOTIFY_FTS_1459_IN_DT_INFO))
                return RCNotify1459Type.NOTIFY_FTS_1459_IN_DT_INFO;
            if (_st == sub_type_to_str(RCNotify1459Type.NOTIFY_FTS_1459_IN_ERR))
                return RCNotify1459Type.NOTIFY_FTS_1459_IN_ERR;
            if (_st == sub_type_to_str(RCNotify1459Type.NOTIFY_FTS_1459_IN_KVIT_INFO))
                return RCNotify1459Type.NOTIFY_FTS_1459_IN_KVIT_INFO;
            return RCNotify1459Type.NOTIFY_FTS_1459_IN_ERR;
        }
        /// <summary>
        /// Prefixes the current sub-type's label with a fixed string. For NOTIFY_FTS_1459_IN_ERR
        /// this gives "П.1459 - Ошибка обработки входных файлов"; an unlisted sub-type gives the
        /// prefix followed by nothing.
        /// </summary>
        public override string get_default_subject()
        {
            return "П.1459 - " + (sub_type_to_str(not_sub_type));
        }

        /// <summary>
        /// Sends one email listing archives whose linked outgoing archives were all accepted. It
        /// acts only when all four guards pass: sub-type IN_KVIT_INFO, send_on_closed_fts_archs
        /// set, notifications on, and at least one name in fts_archs.
        /// </summary>
        public void try_send_notify_closed_fts_archs(RCSmtpNoterConfig smtpc, List<string> fts_archs)
        {
            if (not_sub_type != RCNotify1459Type.NOTIFY_FTS_1459_IN_KVIT_INFO)
                return;
            if (!send_on_closed_fts_archs)
                return;
            if (!smtpc.noter_on)
                return;
            if (fts_archs.Count == 0)
                return;
            // _bmail_was_send becomes true only after Send returns. Any exception before or during
            // sending leaves it false and triggers the fallback after the catch blocks.
            bool _bmail_was_send = false;
            string _semail_list = "";
            RCSendMail _lcsm = null;
            try
            {
                MailMessage _letterm = new MailMessage();
                SmtpClient _lsmtp = new SmtpClient();
                _lsmtp.Port = smtpc.smtp_port;
                _lsmtp.EnableSsl = smtpc.enable_ssl;
                _lsmtp.Host = smtpc.smtp_host;
                _lsmtp.Timeout = smtpc.time_out_ms;
                _lsmtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                // A non-blank login switches to explicit credentials with the configured password.
                // A blank login uses the default credentials of the current security context
                // instead.
                if (smtpc.user_name_login.Trim() != "")
                {
                    _lsmtp.UseDefaultCredentials = false;
                    _lsmtp.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                }
                else
                {
                    _lsmtp.UseDefaultCredentials = true;
                }
                // A non-blank to_addr on this notification replaces the recipient string from the
                // SMTP config entirely; the two are not merged.
                _semail_list = smtpc.user_to;
                if (to_addr.Trim() != "")
                {
                    _semail_list = to_addr;
                }
                _letterm.From = new MailAddress(smtpc.user_from);
                List<string> _lemail_list = null;
                // base_utils.extract_to_list turns the recipient string into a list of addresses.
                // Each address is then parsed by MailAddress, which throws on a malformed address
                // and so sends the flow into the catch blocks.
                base_utils.extract_to_list(_semail_list, out _lemail_list);
                for (int _i = 0; _i < _lemail_list.Count; _i++)
                {
                    _letterm.To.Add(new MailAddress(_lemail_list[_i]));
                }
                // The fixed subject is used unless to_subj is non-blank.
                _letterm.Subject = "SVK_Client_notification";
                if (to_subj.Trim() != "")
                {
                    _letterm.Subject = to_subj;
                }
                _letterm.Body = "Уважаемый сотрудник банка. В рамках обработки отчетности п.1459 - входящих уведомлений от ЦБ, принятые ранее ФТС архивы изменили статус:";
                string _sadd_add = "";
                // Each archive gets its own line numbered from 1: two names X and Y produce "1: X
                // - ..." and "2: Y - ...". A creation timestamp in the current culture's default
                // format closes the body.
                for (int _i = 0; _i < fts_archs.Count; _i++)
                {
                    _sadd_add += "\r\n";
                    _sadd_add += (_i+ 1).ToString() + ": " + fts_archs[_i] + " - все исходящие архивы со связанными квитанциями банка приняты ЦБ;";
                }
                _sadd_add += "\r\n\r\nДата формирования уведомления: " + System.DateTime.Now.ToString();
                _letterm.Body += _sadd_add;
                _letterm.BodyEncoding = System.Text.Encoding.UTF8;
                _letterm.SubjectEncoding = System.Text.Encoding.UTF8;
                // The record is built from the finished body before Send, so it exists when the
                // failure branch below queues it. It receives to_subj as stored, not the resolved
                // subject, so a blank to_subj is passed blank.
                _lcsm = new RCSendMail(_letterm.Body, to_subj, _semail_list, "", name, smtpc);
                _lsmtp.Send(_letterm);
                _bmail_was_send = true;
                _lsmtp.Dispose();
                string _slog = "На адрес(а) " + _semail_list + " направлено уведомление \"" + sub_type_to_str(not_sub_type) + "\"";
                new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, _slog, "").log();
            }
            catch (SystemException _se)
            {
                // A FormatException from MailAddress is a SystemException and lands here.
                // SmtpException derives directly from Exception and lands in the second catch.
                // Both RexBaseException objects are constructed, not thrown, so a failure inside
                // the try block does not leave the method as an exception.
                new RexBaseException(_se);
            }
            catch (Exception _ex)
            {
                new RexBaseException(_ex.Message, _ex.Message, true, false);
            }
            // Hands the RCSendMail record to RCSendMail.add_global_queue and logs a system-level
            // warning naming this notification and the recipients.
            if (!_bmail_was_send)
            {
                RCSendMail.add_global_queue(_lcsm);
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "' пользователю " + _semail_list, "").log();
            }
        }
        /// <summary>
        /// Reports newly accepted archives and returns whether Send completed; it is the only send
        /// method here with a result. arch_fts_counts is read by the same index as arch_fts_names,
        /// so it needs at least as many entries.
        /// </summary>
        public bool try_send_notify(RCSmtpNoterConfig smtpc, List<string> arch_fts_names, List<int> arch_fts_counts)
        {
            bool _bmail_was_send = false;
            // A false result also comes back when the sub-type is not IN_DT_INFO or notifications
            // are off, without any attempt to send.
            if (not_sub_type != RCNotify1459Type.NOTIFY_FTS_1459_IN_DT_INFO)
                return false;
            if (!smtpc.noter_on)
                return false;
            RCSendMail _lcsm = null;
            string _semail_list = "";
            try
            {
                MailMessage _letterm = new MailMessage();
                SmtpClient _lsmtp = new SmtpClient();
                _lsmtp.Port = smtpc.smtp_port;
                _lsmtp.EnableSsl = smtpc.enable_ssl;
                _lsmtp.Host = smtpc.smtp_host;
                _lsmtp.Timeout = smtpc.time_out_ms;
                _lsmtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                if (smtpc.user_name_login.Trim() != "")
                {
                    _lsmtp.UseDefaultCredentials = false;
                    _lsmtp.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                }
                else
                {
                    _lsmtp.UseDefaultCredentials = true;
                }
                _semail_list = smtpc.user_to;
                if (to_addr.Trim() != "")
                {
                    _semail_list = to_addr;
                }
                _letterm.From = new MailAddress(smtpc.user_from);
                List<string> _lemail_list = null;
                base_utils.extract_to_list(_semail_list, out _lemail_list);
                for (int _i = 0; _i < _lemail_list.Count; _i++)
                {
                    _letterm.To.Add(new MailAddress(_lemail_list[_i]));
                }
                _letterm.Subject = "SVK_Client_notification";
                if (to_subj.Trim() != "")
                {
                    _letterm.Subject = to_subj;
                }
                // One archive gets a singular header. Any other count, including zero, gets a
                // header that states the count.
                if (arch_fts_names.Count == 1)
                {
                    _letterm.Body = "Уважаемый сотрудник банка. В рамках обработки отчетности п.1459, входящих архивов от ФТС - принят новый архив:\r\n";
                }
                else
                {
                    _letterm.Body = "Уважаемый сотрудник банка. В рамках обработки отчетности п.1459, входящих архивов от ФТС - принято - " + arch_fts_names.Count + " архивов:\r\n";
                }
                // Example: names ["a", "b"] with counts [3, 7] add "   1: a - 3 файлов ЭС;" and "
                // 2: b - 7 файлов ЭС;", each ending in CR LF.
                for (int _i = 0; _i < arch_fts_names.Count; _i++)
                {
                    _letterm.Body += "   " + (_i + 1).ToString() + ": " + arch_fts_names[_i] + " - " + arch_fts_counts[_i].ToString() + " файлов ЭС;\r\n";
                }
                _letterm.Body += "\r\nДата формирования уведомления: " + System.DateTime.Now.ToString();
                _letterm.BodyEncoding = System.Text.Encoding.UTF8;
                _letterm.SubjectEncoding = System.Text.Encoding.UTF8;
                _lcsm = new RCSendMail(_letterm.Body, to_subj, _semail_list, "", name, smtpc);
                _lsmtp.Send(_letterm);
                _bmail_was_send = true;
                _lsmtp.Dispose();
                string _slog = "На адрес(а) " + _semail_list + " направлено уведомление \"" + sub_type_to_str(not_sub_type) + "\"";
                new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, _slog, "").log();
            }
            catch (SystemException _se)
            {
                new RexBaseException(_se);
            }
            catch (Exception _ex)
            {
                new RexBaseException(_ex.Message, _ex.Message, true, false);
            }
            if (!_bmail_was_send)
            {
                RCSendMail.add_global_queue(_lcsm);
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "' пользователю " + _semail_list, "").log();
            }
            return _bmail_was_send;
        }

        /// <summary>
        /// Reports receipt messages, optionally only those flagged as errors. kvit_messages and
        /// errors_flags are read by the same index, so errors_flags needs at least as many entries.
        /// </summary>
        public void try_send_notify(RCSmtpNoterConfig smtpc, List<string> kvit_messages, List<bool> errors_flags)
        {
            bool _bmail_was_send = false;
            if (not_sub_type != RCNotify1459Type.NOTIFY_FTS_1459_IN_KVIT_INFO)
                return;
            List<string> _lkvit_messages = new List<string>();
            List<bool> _lkvit_errors_flags = new List<bool>();
            // With only_error_kvits set, a message is kept only if its flag is true; otherwise
            // every message is kept. Example: flags [false, true, false] with only_error_kvits
            // keeps just the second message.
            for (int _i = 0; _i < kvit_messages.Count; _i++)
            {
                if (only_error_kvits && errors_flags[_i])
                {
                    _lkvit_messages.Add(kvit_messages[_i]);
                    _lkvit_errors_flags.Add(errors_flags[_i]);
                }
                else if (!only_error_kvits)
                {
                    _lkvit_messages.Add(kvit_messages[_i]);
                    _lkvit_errors_flags.Add(errors_flags[_i]);
                }
            }
            // The empty check comes after filtering. With only_error_kvits set, a batch with no
            // error receipts sends nothing.
            if (_lkvit_messages.Count == 0)
                return;
            // Filtering runs even when notifications are off; only the sending depends on
            // noter_on.
            if (smtpc.noter_on)
            {
                RCSendMail _lcsm = null;
                string _semail_list = "";
                try
                {
                    MailMessage _letterm = new MailMessage();
                    SmtpClient _lsmtp = new SmtpClient();
                    _lsmtp.Port = smtpc.smtp_port;
                    _lsmtp.EnableSsl = smtpc.enable_ssl;
                    _lsmtp.Host = smtpc.smtp_host;
                    _lsmtp.Timeout = smtpc.time_out_ms;
                    _lsmtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                    if (smtpc.user_name_login.Trim() != "")
                    {
                        _lsmtp.UseDefaultCredentials = false;
                        _lsmtp.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                    {
                        _lsmtp.UseDefaultCredentials = true;
                    }
                    _semail_list = smtpc.user_to;
                    if (to_addr.Trim() != "")
                    {
                        _semail_list = to_addr;
                    }
                    _letterm.From = new MailAddress(smtpc.user_from);
                    List<string> _lemail_list = null;
                    base_utils.extract_to_list(_semail_list, out _lemail_list);
                    for (int _i = 0; _i < _lemail_list.Count; _i++)
                    {
                        _letterm.To.Add(new MailAddress(_lemail_list[_i]));
                    }
                    _letterm.Subject = "SVK_Client_notification";
                    if (to_subj.Trim() != "")
                    {
                        _letterm.Subject = to_subj;
                    }
                    // The header depends on the filtered count, not the input count: the example
                    // above, with one message kept, yields the singular header.
                    if (_lkvit_messages.Count == 1)
                    {
                        _letterm.Body = "Уважаемый сотрудник банка. В рамках обработки отчетности п.1459 - входящих уведомлений от ЦБ принято новые уведомление:\r\n";
                    }
                    else
                    {
                        _letterm.Body = "Уважаемый сотрудник банка. В рамках обработки отчетности п.1459 - входящих уведомлений от ЦБ принято - " + _lkvit_messages.Count + " новых уведомлений:\r\n";
                    }
                    string _sadd = "";
                    // Kept messages are numbered from 1, each on a new line that starts with CR
                    // LF.
                    for (int _i = 0; _i < _lkvit_messages.Count; _i++)
                    {
                        _sadd += "\r\n";
                        _sadd += (_i + 1).ToString() + ": " + _lkvit_messages[_i];

                    }
                    _sadd += "\r\n\r\nДата формирования уведомления: " + System.DateTime.Now.ToString();
                    _letterm.Body += _sadd;
                    _letterm.BodyEncoding = System.Text.Encoding.UTF8;
                    _letterm.SubjectEncoding = System.Text.Encoding.UTF8;
                    _lcsm = new RCSendMail(_letterm.Body, to_subj, _semail_list, "", name, smtpc);
                    _lsmtp.Send(_letterm);
                    _bmail_was_send = true;
                    _lsmtp.Dispose();
                    string _slog = "На адрес(а) " + _semail_list + " направлено уведомление \"" + sub_type_to_str(not_sub_type) + "\"";
                    new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, _slog, "").log();
                }
                catch (SystemException _se)
                {
                    new RexBaseException(_se);
                }
                catch (Exception _ex)
                {
                    new RexBaseException(_ex.Message, _ex.Message, true, false);
                }
                if (!_bmail_was_send)
                {
                    RCSendMail.add_global_queue(_lcsm);
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "' пользователю " + _semail_list, "").log();
                }
            }
        }

        /// <summary>
        /// Sends a report about automatic extraction from accepted archives, only for sub-type
        /// IN_DT_INFO. err_flag chooses between an error header and a report header.
        /// </summary>
        public void try_send_notify_autogen_extract(RCSmtpNoterConfig smtpc, List<string> messages, bool err_flag)
        {
            bool _bmail_was_send = false;
            if (not_sub_type != RCNotify1459Type.NOTIFY_FTS_1459_IN_DT_INFO)
                return;
            if (smtpc.noter_on)
            {
                RCSendMail _lcsm = null;
                string _semail_list = "";
                try
                {
                    MailMessage _letterm = new MailMessage();
                    SmtpClient _lsmtp = new SmtpClient();
                    _lsmtp.Port = smtpc.smtp_port;
                    _lsmtp.EnableSsl = smtpc.enable_ssl;
                    _lsmtp.Host = smtpc.smtp_host;
                    _lsmtp.Timeout = smtpc.time_out_ms;
                    _lsmtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                    if (smtpc.user_name_login.Trim() != "")
                    {
                        _lsmtp.UseDefaultCredentials = false;
                        _lsmtp.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                    {
                        _lsmtp.UseDefaultCredentials = true;
                    }
                    _semail_list = smtpc.user_to;
                    if (to_addr.Trim() != "")
                    {
                        _semail_list = to_addr;
                    }
                    _letterm.From = new MailAddress(smtpc.user_from);
                    List<string> _lemail_list = null;
                    base_utils.extract_to_list(_semail_list, out _lemail_list);
                    for (int _i = 0; _i < _lemail_list.Count; _i++)
                    {
                        _letterm.To.Add(new MailAddress(_lemail_list[_i]));
                    }
                    _letterm.Subject = "SVK_Client_notification";
                    if (to_subj.Trim() != "")
                    {
                        _letterm.Subject = to_subj;
                    }
                    if (err_flag)
                        _letterm.Body = "Уважаемый сотрудник банка. В рамках обработки файлов по п.1459 возникли ошибки при попытке автоматической выгрузки содержимого входящих архивов:\r\n";
                    else
                        _letterm.Body = "Уважаемый сотрудник банка. Сформирован журнал-отчет по автоматической выгрузке ЭС из ранее принятых архивов по п.1459:\r\n";
                    // Each message is appended unnumbered on its own line. An empty list sends the
                    // header and timestamp alone.
                    for (int _i = 0; _i < messages.Count; _i++)
                    {
                        _letterm.Body += messages[_i] + "\r\n";
                    }
                    _letterm.Body += "\r\nДата формирования уведомления: " + System.DateTime.Now.ToString();
                    _letterm.BodyEncoding = System.Text.Encoding.UTF8;
                    _letterm.SubjectEncoding = System.Text.Encoding.UTF8;
                    _lcsm = new RCSendMail(_letterm.Body, to_subj, _semail_list, "", name, smtpc);
                    _lsmtp.Send(_letterm);
                    _bmail_was_send = true;
                    _lsmtp.Dispose();
                    string _slog = "На адрес(а) " + _semail_list + " направлено уведомление \"" + sub_type_to_str(not_sub_type) + "\"";
                    new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, _slog, "").log();
                }
                catch (SystemException _se)
                {
                    new RexBaseException(_se);
                }
                catch (Exception _ex)
                {
                    new RexBaseException(_ex.Message, _ex.Message, true, false);
                }
                if (!_bmail_was_send)
                {
                    RCSendMail.add_global_queue(_lcsm);
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "' пользователю " + _semail_list, "").log();
                }
            }
        }

        /// <summary>
        /// Sends a report on building outgoing archives for sub-type IN_DT_INFO or IN_ERR. err_flag
        /// chooses the header, which includes last_work_dt as a short date in the current culture.
        /// </summary>
        public void try_send_notify_upload(RCSmtpNoterConfig smtpc, string info_report, DateTime last_work_dt, bool err_flag)
        {
            bool _bmail_was_send = false;
            if (not_sub_type != RCNotify1459Type.NOTIFY_FTS_1459_IN_DT_INFO && not_sub_type != RCNotify1459Type.NOTIFY_FTS_1459_IN_ERR)
                return;
            if (smtpc.noter_on)
            {
                RCSendMail _lcsm = null;
                string _semail_list = "";
                try
                {
                    MailMessage _letterm = new MailMessage();
                    SmtpClient _lsmtp = new SmtpClient();
                    _lsmtp.Port = smtpc.smtp_port;
                    _lsmtp.EnableSsl = smtpc.enable_ssl;
                    _lsmtp.Host = smtpc.smtp_host;
                    _lsmtp.Timeout = smtpc.time_out_ms;
                    _lsmtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                    if (smtpc.user_name_login.Trim() != "")
                    {
                        _lsmtp.UseDefaultCredentials = false;
                        _lsmtp.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                    {
                        _lsmtp.UseDefaultCredentials = true;
                    }
                    _semail_list = smtpc.user_to;
                    if (to_addr.Trim() != "")
                    {
                        _semail_list = to_addr;
                    }
                    _letterm.From = new MailAddress(smtpc.user_from);
                    List<string> _lemail_list = null;
                    base_utils.extract_to_list(_semail_list, out _lemail_list);
                    for (int _i = 0; _i < _lemail_list.Count; _i++)
                    {
                        _letterm.To.Add(new MailAddress(_lemail_list[_i]));
                    }
                    _letterm.Subject = "SVK_Client_notification";
                    if (to_subj.Trim() != "")
                    {
                        _letterm.Subject = to_subj;
                    }
                    if (err_flag)
                        _letterm.Body = "Уважаемый сотрудник банка. В процессе формирования исходящих архивов по п.1459 возникли ошибки, дата обработки " + last_work_dt.ToShortDateString() + ":\r\n";
                    else
                        _letterm.Body = "Уважаемый сотрудник банка. Сформировано отчет о формировании исходящих архивов по п.1459 с датой обработки " + last_work_dt.ToShortDateString() + ":\r\n";
                    // info_report is appended after the header exactly as given, without
                    // numbering.
                    _letterm.Body += info_report;
                    _letterm.Body += "\r\n\r\nДата формирования уведомления: " + System.DateTime.Now.ToString();
                    _letterm.BodyEncoding = System.Text.Encoding.UTF8;
                    _letterm.SubjectEncoding = System.Text.Encoding.UTF8;
                    _lcsm = new RCSendMail(_letterm.Body, to_subj, _semail_list, "", name, smtpc);
                    _lsmtp.Send(_letterm);
                    _bmail_was_send = true;
                    _lsmtp.Dispose();
                    string _slog = "На адрес(а) " + _semail_list + " направлено уведомление \"" + sub_type_to_str(not_sub_type) + "\"";
                    new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, _slog, "").log();
                }
                catch (SystemException _se)
                {
                    new RexBaseException(_se);
                }
                catch (Exception _ex)
                {
                    new RexBaseException(_ex.Message, _ex.Message, true, false);
                }
                if (!_bmail_was_send)
                {
                    RCSendMail.add_global_queue(_lcsm);
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "' пользователю " + _semail_list, "").log();
                }
            }
        }

        /// <summary>
        /// Overload of the extraction report that takes one prepared report string and a date. It
        /// accepts sub-type IN_DT_INFO or IN_ERR, while the list overload above accepts only
        /// IN_DT_INFO.
        /// </summary>
        public void try_send_notify_autogen_extract(RCSmtpNoterConfig smtpc, string info_report, DateTime last_work_dt, bool err_flag)
        {
            bool _bmail_was_send = false;
            if (not_sub_type != RCNotify1459Type.NOTIFY_FTS_1459_IN_DT_INFO && not_sub_type != RCNotify1459Type.NOTIFY_FTS_1459_IN_ERR)
                return;
            if (smtpc.noter_on)
            {
                RCSendMail _lcsm = null;
                string _semail_list = "";
                try
                {
                    MailMessage _letterm = new MailMessage();
                    SmtpClient _lsmtp = new SmtpClient();
                    _lsmtp.Port = smtpc.smtp_port;
                    _lsmtp.EnableSsl = smtpc.enable_ssl;
                    _lsmtp.Host = smtpc.smtp_host;
                    _lsmtp.Timeout = smtpc.time_out_ms;
                    _lsmtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                    if (smtpc.user_name_login.Trim() != "")
                    {
                        _lsmtp.UseDefaultCredentials = false;
                        _lsmtp.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                    {
                        _lsmtp.UseDefaultCredentials = true;
                    }
                    _semail_list = smtpc.user_to;
                    if (to_addr.Trim() != "")
                    {
                        _semail_list = to_addr;
                    }
                    _letterm.From = new MailAddress(smtpc.user_from);
                    List<string> _lemail_list = null;
                    base_utils.extract_to_list(_semail_list, out _lemail_list);
                    for (int _i = 0; _i < _lemail_list.Count; _i++)
                    {
                        _letterm.To.Add(new MailAddress(_lemail_list[_i]));
                    }
                    _letterm.Subject = "SVK_Client_notification";
                    if (to_subj.Trim() != "")
                    {
                        _letterm.Subject = to_subj;
                    }
                    // Both headers name last_work_dt and say the archives were accepted on that
                    // date or earlier.
                    if (err_flag)
                        _letterm.Body = "Уважаемый сотрудник банка. В рамках обработки входящих файлов по п.1459 возникли ошибки при попытке автоматической выгрузки содержимого архивов, принятых " + last_work_dt.ToShortDateString() + " (и ранее):\r\n";
                    else
                        _letterm.Body = "Уважаемый сотрудник банка. Сформирован журнал-отчет по автоматической выгрузке содержимого архивов п.1459, принятых " + last_work_dt.ToShortDateString() + " (и ранее):\r\n";
                    _letterm.Body += info_report;
                    _letterm.Body += "\r\n\r\nДата формирования уведомления: " + System.DateTime.Now.ToString();
                    _letterm.BodyEncoding = System.Text.Encoding.UTF8;
                    _letterm.SubjectEncoding = System.Text.Encoding.UTF8;
                    _lcsm = new RCSendMail(_letterm.Body, to_subj, _semail_list, "", name, smtpc);
                    _lsmtp.Send(_letterm);
                    _bmail_was_send = true;
                    _lsmtp.Dispose();
                    string _slog = "На адрес(а) " + _semail_list + " направлено уведомление \"" + sub_type_to_str(not_sub_type) + "\"";
                    new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, _slog, "").log();
                }
                catch (SystemException _se)
                {
                    new RexBaseException(_se);
                }
                catch (Exception _ex)
                {
                    new RexBaseException(_ex.Message, _ex.Message, true, false);
                }
                if (!_bmail_was_send)
                {
                    RCSendMail.add_global_queue(_lcsm);
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "' пользователю " + _semail_list, "").log();
                }
            }
        }

        /// <summary>
        /// Reports processing errors per input archive, for sub-type IN_ERR only. Each key of
        /// errors_data names an archive, and its value holds that archive's error text.
        /// </summary>
        public void try_send_notify(RCSmtpNoterConfig smtpc, SortedList<string, string> errors_data)
        {
            bool _bmail_was_send = false;
            if (not_sub_type != RCNotify1459Type.NOTIFY_FTS_1459_IN_ERR)
                return;
            // An empty error set sends nothing, and this check runs before any SMTP setting is
            // read.
            if (errors_data.Count == 0)
                return;
            if (smtpc.noter_on)
            {
                RCSendMail _lcsm = null;
                string _semail_list = "";
                try
                {
                    MailMessage _letterm = new MailMessage();
                    SmtpClient _lsmtp = new SmtpClient();
                    _lsmtp.Port = smtpc.smtp_port;
                    _lsmtp.EnableSsl = smtpc.enable_ssl;
                    _lsmtp.Host = smtpc.smtp_host;
                    _lsmtp.Timeout = smtpc.time_out_ms;
                    _lsmtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                    if (smtpc.user_name_login.Trim() != "")
                    {
                        _lsmtp.UseDefaultCredentials = false;
                        _lsmtp.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                    {
                        _lsmtp.UseDefaultCredentials = true;
                    }
                    _semail_list = smtpc.user_to;
                    if (to_addr.Trim() != "")
                    {
                        _semail_list = to_addr;
                    }
                    _letterm.From = new MailAddress(smtpc.user_from);
                    List<string> _lemail_list = null;
                    base_utils.extract_to_list(_semail_list, out _lemail_list);
                    for (int _i = 0; _i < _lemail_list.Count; _i++)
                    {
                        _letterm.To.Add(new MailAddress(_lemail_list[_i]));
                    }
                    _letterm.Subject = "SVK_Client_notification";
                    if (to_subj.Trim() != "")
                    {
                        _letterm.Subject = to_subj;
                    }
                    // One archive gets a singular header; more archives get a header with the
                    // count.
                    if (errors_data.Keys.Count == 1)
                        _letterm.Body = "Уважаемый сотрудник банка. В рамках обработки входящих файлов по п.1459 возникли ошибки при обработке принятого архива!";
                    else
                        _letterm.Body = "Уважаемый сотрудник банка. В рамках обработки входящих файлов ФТС по п.1459 возникли ошибки при обработке " + errors_data.Keys.Count + " архивов!";
                    // SortedList keeps its keys in sorted order, so archives appear sorted by key,
                    // not in insertion order. Each block follows a blank line and shows the key,
                    // then its value on an indented next line.
                    for (int _i = 0; _i < errors_data.Keys.Count; _i++)
                    {
                        _letterm.Body += "\r\n\r\n";
                        _letterm.Body += "Входной архив вложения " + errors_data.Keys[_i] + ":\r\n   " + errors_data[errors_data.Keys[_i]];
                    }
                    _letterm.Body += "\r\n\r\nДата формирования уведомления: " + System.DateTime.Now.ToString();
                    _letterm.BodyEncoding = System.Text.Encoding.UTF8;
                    _letterm.SubjectEncoding = System.Text.Encoding.UTF8;
                    _lcsm = new RCSendMail(_letterm.Body, to_subj, _semail_list, "", name, smtpc);
                    _lsmtp.Send(_letterm);
                    _bmail_was_send = true;
                    _lsmtp.Dispose();
                    string _slog = "На адрес(а) " + _semail_list + " направлено уведомление \"" + sub_type_to_str(not_sub_type) + "\"";
                    new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, _slog, "").log();
                }
                catch (SystemException _se)
                {
                    new RexBaseException(_se);
                }
                catch (Exception _ex)
                {
                    new RexBaseException(_ex.Message, _ex.Message, true, false);
                }
                if (!_bmail_was_send)
                {
                    RCSendMail.add_global_queue(_lcsm);
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "' пользователю " + _semail_list, "").log();
                }
            }
        }

        /// <summary>
        /// Read by the receipt overload of try_send_notify: when true, only receipts flagged as
        /// errors are mailed.
        /// </summary>
        public bool only_error_kvits;
        /// <summary>
        /// Gates try_send_notify_closed_fts_archs; while false, that method sends nothing.
        /// </summary>
        public bool send_on_closed_fts_archs;

        /// <summary>
        /// Selects which send methods act. The initializer matches the IN_ERR value that
        /// sub_type_from_str returns for unknown labels.
        /// </summary>
        public RCNotify1459Type not_sub_type = RCNotify1459Type.NOTIFY_FTS_1459_IN_ERR;
        /// <summary>
        /// Saved to XML as "True"/"False" and restored with bool.Parse; starts true.
        /// </summary>
        public bool generate_note_if_auto_extract = true;
        /// <summary>
        /// Saved under the unsuffixed tag save_auto_extract_report_mask and restored from it.
        /// </summary>
        public string save_auto_extract_report_mask_dt = "";
        /// <summary>
        /// Saved and restored under the tag save_auto_extract_report_mask_sf.
        /// </summary>
        public string save_auto_extract_report_mask_sf = "";
    }
}
