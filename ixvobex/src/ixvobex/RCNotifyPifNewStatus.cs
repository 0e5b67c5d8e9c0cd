/*
 * Two notification settings types built on RCNotify keep their options as XML and send email
 * through System.Net.Mail. RCNotifyPifNewStatus turns database rows into a CSV report and mails it
 * as an attachment. It also mails plain-text notices about a registration number, a status change
 * (optionally only when an error word appears) or a failed check. RCNotifyErrIES2 decides from
 * three flags and a processing result whether to mail a receipt notice, and hands a failed message
 * to the RCSendMail global queue. Every mailing method does nothing when the config's noter_on is
 * false, prefers this instance's to_addr and to_subj over the config defaults, and logs success or
 * a warning through REvent. get_xml_val and unpack_from_xml are a pair: unpack reads the tags that
 * get_xml_val writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Npgsql;

namespace ixvobex
{
    /// <summary>
    /// PIF notification settings whose not_sub_type selects a status-change or precheck-error
    /// notice, while the name DAILY_REP_NAME marks the instance that produces the daily report.
    /// </summary>
    public class RCNotifyPifNewStatus : RCNotify
    {
        /// <summary>
        /// Name that switches an instance into daily report mode: the constructor gives it an 18:00
        /// send time, and is_daily_rep_type compares against this exact text.
        /// </summary>
        public const string DAILY_REP_NAME = "СУТОЧНЫЙ ОТЧЕТ ПО ОТПРАВЛЕННЫМ";

        /// <summary>
        /// get_xml_val writes this pair only when the hour is nonzero, so a time such as 00:30 is
        /// not saved and reloads as whatever the fields held before.
        /// </summary>
        public int pif_daily_rep_hh = 0, pif_daily_rep_mm = 0;//не по умолчанию, а если заполнены то отправка в заданное время
        /// <summary>
        /// get_daily_delta_params treats the delta as set when either value is nonzero, and
        /// unpack_from_xml clears both before reading, so XML without delta tags loads as no delta.
        /// </summary>
        public int pif_delta_rep_hh = 0, pif_delta_rep_mm = 0;//если заполняется по существу закрывает pif_daily_rep_hh - отчет через n часов-минут
        /// <summary>
        /// When true, a status-change notice is mailed only if some status text contains one of the
        /// error words in the status-change try_send_notify overload.
        /// </summary>
        public bool send_only_errs;
        /// <summary>
        /// Stored in XML as the enum's integer value and read back by the same integer cast.
        /// </summary>
        public RCNotifyPifSubType not_sub_type;

        /// <summary>
        /// The list holds the display texts of both sub types in a fixed order: precheck error
        /// first, then status change; sub_type_from_str maps each text back.
        /// </summary>
        public static List<string> enum_all_sub_types_to_strlist()
        {
            List<string> sub_t_list = new List<string>();
            sub_t_list.Add(sub_type_to_str(RCNotifyPifSubType.NOTIFY_PIF_PRECHECK_ERR));
            sub_t_list.Add(sub_type_to_str(RCNotifyPifSubType.NOTIFY_PIF_SUBT_STATUS));

            return sub_t_list;
        }

        /// <summary>
        /// Any enum value other than the two handled ones yields an empty string.
        /// </summary>
        public static string sub_type_to_str(RCNotifyPifSubType _nt)
        {
            if (_nt == RCNotifyPifSubType.NOTIFY_PIF_PRECHECK_ERR)
                return "Ошибка контроля при отправке ПИФ";
            else
            if (_nt == RCNotifyPifSubType.NOTIFY_PIF_SUBT_STATUS)
                return "Изменение статуса ПИФ";
            else
                return "";
        }

        /// <summary>
        /// Exact, case-sensitive comparison with the texts from sub_type_to_str; anything
        /// unmatched, including an empty string, falls back to the status-change sub type instead
        /// of failing.
        /// </summary>
        public static RCNotifyPifSubType sub_type_from_str(string _st)
        {
            if (_st == sub_type_to_str(RCNotifyPifSubType.NOTIFY_PIF_PRECHECK_ERR))
                return RCNotifyPifSubType.NOTIFY_PIF_PRECHECK_ERR;

            if (_st == sub_type_to_str(RCNotifyPifSubType.NOTIFY_PIF_SUBT_STATUS))
                return RCNotifyPifSubType.NOTIFY_PIF_SUBT_STATUS;

            return RCNotifyPifSubType.NOTIFY_PIF_SUBT_STATUS;
        }

        /// <summary>
        /// The base constructor receives the fixed PIF status notify type and false. For an empty
        /// name with the precheck sub type, a name is generated from the display text and the id:
        /// for id 7 it is that text followed by " 7". Other empty names stay empty.
        /// </summary>
        public RCNotifyPifNewStatus(string _name, int _id, RCNotifyPifSubType _not_sub_type = RCNotifyPifSubType.NOTIFY_PIF_SUBT_STATUS)
            : base(RCNotifyType.NOTIFY_TYPE_PIF_NEW_STATUS, false, _id, _name)
        {
            // Only the daily report name gets a preset send time of 18:00; every other instance
            // keeps 0:0 until XML or a caller sets it.
            if (_name == RCNotifyPifNewStatus.DAILY_REP_NAME)
            {
                pif_daily_rep_hh = 18;
                pif_daily_rep_mm = 0;
            }
            
            not_sub_type = _not_sub_type;

            if (_name == "" && _not_sub_type == RCNotifyPifSubType.NOTIFY_PIF_PRECHECK_ERR)
                name = RCNotifyPifNewStatus.sub_type_to_str(_not_sub_type) + " " + _id.ToString();
        }

        /// <summary>
        /// Depends only on the name text, so renaming an instance changes whether it counts as the
        /// daily report.
        /// </summary>
        public bool is_daily_rep_type()
        {
            return name == RCNotifyPifNewStatus.DAILY_REP_NAME;
        }

        /// <summary>
        /// Returns the fixed index 3; RCNotifyErrIES2 returns 1 from the same override.
        /// </summary>
        public override int get_tab_panel_index()
        {
            return 3;
        }

        /// <summary>
        /// Always hands back a new empty list.
        /// </summary>
        public void get_tag_str_ids(out List<string> pif_tags)
        {
            pif_tags = new List<string>();
        }

        /// <summary>
        /// The base part is copied by the RCNotify copy constructor, then every field declared in
        /// this class is copied.
        /// </summary>
        public RCNotifyPifNewStatus(RCNotifyPifNewStatus _other)
            : base((RCNotify) _other)
        {
            pif_daily_rep_hh = _other.pif_daily_rep_hh;
            pif_daily_rep_mm = _other.pif_daily_rep_mm;
            pif_delta_rep_hh = _other.pif_delta_rep_hh;
            pif_delta_rep_mm = _other.pif_delta_rep_mm;
            send_only_errs = _other.send_only_errs;
            not_sub_type = _other.not_sub_type;
        }

        /// <summary>
        /// Returns true for every code, including null or empty.
        /// </summary>
        public bool check_for_pif_code(string pif_c)
        {
            return true;
        }

        /// <summary>
        /// Both out values are always set from the delta fields. The result is false only when both
        /// are zero: 0 h 0 min gives false, while 1 h 30 min gives true with outs 1 and 30.
        /// </summary>
        public bool get_daily_delta_params(out int hh_delta, out int mm_delta)
        {
            hh_delta = pif_delta_rep_hh;
            mm_delta = pif_delta_rep_mm;

            if (hh_delta == 0 && mm_delta == 0)
                return false;

            return true;
        }

        public override void unpack_from_xml(string _xml_data)
        {
            // Input exactly equal to this fixed string returns before any field, including
            // not_sub_type, is touched.
            if (_xml_data == "aaaaaaaaa")
                return;

            // Reset before parsing, so XML without a not_sub_type tag loads as a status-change
            // notice; a missing root element still leaves this reset in place.
            not_sub_type = RCNotifyPifSubType.NOTIFY_PIF_SUBT_STATUS;

            XmlDocument rd = new XmlDocument();

            StringReader rr = new StringReader(_xml_data);

            rd.Load(rr);

            // Takes the first element with this tag anywhere in the document; when there is none,
            // the node list indexer yields null and the method returns without changing the other
            // fields.
            XmlNode root_node = (rd.GetElementsByTagName("RCNotifyPifNewStatus"))[0];

            if (root_node == null)
                return;

            // The delta pair is cleared because get_xml_val omits it when both values are zero.
            // The daily pair is not cleared, so missing daily tags keep earlier values, such as
            // the constructor's 18:00.
            pif_delta_rep_hh = 0;
            pif_delta_rep_mm = 0;

            int cn_len = root_node.ChildNodes.Count;
            for (int cn = 0; cn < cn_len; cn++)
            {
                // Every child of the root is cast to XmlElement, so the loop expects only element
                // children; the line breaks that get_xml_val writes between tags are dropped,
                // because XmlDocument does not keep insignificant whitespace by default.
                XmlElement node = (XmlElement)(root_node.ChildNodes[cn]);

                string value = node.InnerText;

                if (node.Name == "to")
                    this.to_addr = value;

                if (node.Name == "subj")
                    this.to_subj = value;

                // The four numeric tags use int.Parse on trimmed text, so non-numeric content
                // throws FormatException out of this method, and fields set earlier in the loop
                // keep their new values.
                if (node.Name == "daily_hh")
                    pif_daily_rep_hh = int.Parse(value.Trim());

                if (node.Name == "daily_mm")
                    pif_daily_rep_mm = int.Parse(value.Trim());

                if (node.Name == "delta_hh")
                    pif_delta_rep_hh = int.Parse(value.Trim());

                if (node.Name == "delta_mm")
                    pif_delta_rep_mm = int.Parse(value.Trim());

                if (node.Name == "only_errors")
                {
                    // Only lowercase "true" after trimming sets the flag; "True" or any other text
                    // clears it. get_xml_val writes lowercase to match.
                    if (value.Trim() == "true")
                        send_only_errs = true;
                    else
                        send_only_errs = false;
                }

                if (node.Name == "not_sub_type")
                {
                    // The text is not trimmed here, but int.Parse's default number style accepts
                    // leading and trailing whitespace; any integer is cast even if it names no
                    // defined sub type.
                    not_sub_type = (RCNotifyPifSubType) int.Parse(value);
                }
            }
        }

        /// <summary>
        /// Writes every row of the reader into a CSV file under ProgDataAppDir\pif_reports: one
        /// header row, then one row per record. It collects the distinct report dates, closes the
        /// reader and, when at least one row was read, flushes the file and mails it through the
        /// attachment overload of try_send_notify. precursive selects the preliminary file name and
        /// mail wording. The method returns true in every case that does not throw.
        /// </summary>
        public bool try_send_report(NpgsqlDataReader result, RCSmtpNoterConfig smtpc, bool precursive = false)
        {
            // A sorted set removes duplicates and orders dates: rows dated 02.03, 01.03 and 02.03
            // give the list "01.03.yyyy, 02.03.yyyy" used in the mail.
            SortedSet<DateTime> sD = new SortedSet<DateTime>();

            string dest_path = TrGlobal.ProgDataAppDir + "\\pif_reports";

            // The report folder is created on the first run.
            if (!Directory.Exists(dest_path))
                Directory.CreateDirectory(dest_path);

            // The file name holds the time to the minute, with a "p" after "report_" for
            // preliminary reports; two calls of the same kind within one minute produce the same
            // path.
            if (precursive == true)
                dest_path = dest_path + "\\report_p" + DateTime.Now.ToString("yyyy_MM_dd_hh_mm") + ".csv";
            else
                dest_path = dest_path + "\\report_" + DateTime.Now.ToString("yyyy_MM_dd_hh_mm") + ".csv";

            // An existing file at that path is removed first, so a later report in the same minute
            // replaces the earlier one.
            if (File.Exists(dest_path))
                File.Delete(dest_path);

            RCReportFile report_csv_file = new RCReportFile(dest_path, ERepFileType.REP_FILE_TYPE_CSV);


            // The header cells must stay in the same order as the cells written for each row in
            // the loop below; a new column needs an entry in both places.
            report_csv_file.new_elem("Имя файла (исходное)");
            report_csv_file.new_elem("Полный путь к файлу (конечному)");
            report_csv_file.new_elem("Отчетная дата");
            report_csv_file.new_elem("Код пиф");
            report_csv_file.new_elem("Дата и время отправки");
            report_csv_file.new_elem("Рег номер");
            report_csv_file.new_elem("Дата получения статуса");
            report_csv_file.new_elem("Текущий статус");
            report_csv_file.new_elem("Размер файла (конечного)");

            report_csv_file.new_row();

            int rows = 0;

            // Each record becomes nine cells. otch_date and size_dest are cast directly and so
            // must be non-null. A null date_send becomes a "not yet sent" text, and null regn,
            // date_last_status or status_txt_long become empty cells.
            while (result.Read())
            {
                rows++;

                report_csv_file.new_elem(result["source_fname"] as string);
                report_csv_file.new_elem(result["dest_full_path"] as string);
                report_csv_file.new_elem(((DateTime) result["otch_date"]).ToShortDateString());
                // The same report date goes both into the CSV cell above and into the set that
                // builds the mail's date list.
                sD.Add((DateTime)result["otch_date"]);
                report_csv_file.new_elem(result["pif_code"] as string);
                if (result["date_send"] != DBNull.Value)
                    report_csv_file.new_elem(((DateTime) result["date_send"]).ToString());
                else
                    report_csv_file.new_elem("файл пока не отправлен");
                if (result["regn"] != DBNull.Value)
                    report_csv_file.new_elem(result["regn"] as string);
                else
                    report_csv_file.new_elem("");
                if (result["date_last_status"] != DBNull.Value)
                    report_csv_file.new_elem(((DateTime) result["date_last_status"]).ToString());
                else
                    report_csv_file.new_elem("");
                if (result["status_txt_long"] != DBNull.Value)
                    report_csv_file.new_elem(result["status_txt_long"] as string);
                else
                    report_csv_file.new_elem("");
                // size_dest is unboxed as int, so the column must come back from the query as a
                // 32-bit integer or the cast throws.
                report_csv_file.new_elem(((int) result["size_dest"]).ToString());
                report_csv_file.new_row();
            }

            // The reader is closed here whether or not any rows were found, before any mail is
            // attempted.
            result.Close();

            // With no rows nothing is mailed; a preliminary run stays silent, and a final run only
            // logs an info event.
            if (rows > 0)
            {
                string otch_date_str = "";
                foreach (var sDel in sD)
                {
                    // A separator is added before every date except the first, which gives a
                    // comma-separated list.
                    if (otch_date_str != "")
                        otch_date_str = otch_date_str + ", ";

                    otch_date_str = otch_date_str + sDel.ToString("dd.MM.yyyy");
                }

                report_csv_file.flush();

                // The full file path is passed so the mail can attach the report that was just
                // flushed.
                try_send_notify(smtpc, otch_date_str, dest_path, precursive);
            }
            else
            if (!precursive)
                (new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, "Итоговый отчет по отправленным ПИФ за " + DateTime.Now.ToShortDateString() + " не отправлен - изменений за сутки не обнаружено", "")).log();

            return true;     
        }

        /// <summary>
        /// Sends the report mail: a two-line body with the report dates and the creation time, and
        /// the CSV file as an attachment. It logs an info event on success and a warning when the
        /// mail did not go out; precursive only changes the wording of the body and of the log
        /// entry.
        /// </summary>
        protected void try_send_notify(RCSmtpNoterConfig smtpc, string otch_dt_string, string dest_file_path, bool precursive = false)
        {
            string file_info_str;

            if (precursive == true)
            {
                file_info_str = "Предварительный отчет по отправленным ПИФ за " + otch_dt_string + "\r\n";
                file_info_str = file_info_str + "Дата формирования: " + DateTime.Now.ToString() + "\r\n";
            }
            else
            {
                file_info_str = "Итоговый отчет по отправленным ПИФ за " + otch_dt_string + "\r\n";
                file_info_str = file_info_str + "Дата формирования: " + DateTime.Now.ToString() + "\r\n";
            }

            // The body is built even when mailing is switched off; with noter_on false the method
            // ends without sending or logging.
            if (smtpc.noter_on)
            {
                bool is_sended = false;

                string new_to = "";

                try
                {
                    System.Net.Mail.MailMessage mail_mess = new System.Net.Mail.MailMessage();

                    System.Net.Mail.SmtpClient mail_cl = new System.Net.Mail.SmtpClient();

                    mail_cl.Port = smtpc.smtp_port;
                    mail_cl.EnableSsl = smtpc.enable_ssl;
                    mail_cl.Host = smtpc.smtp_host;
                    mail_cl.Timeout = smtpc.time_out_ms;
                    mail_cl.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
                    // A blank login makes the client use default credentials; otherwise the
                    // config's login and password are sent.
                    if (smtpc.user_name_login.Trim() != "")
                    {
                        mail_cl.UseDefaultCredentials = false;
                        mail_cl.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                        mail_cl.UseDefaultCredentials = true;

                    // The instance's to_addr overrides the config's user_to only when it is not
                    // blank.
                    new_to = smtpc.user_to;

                    if (this.to_addr.Trim() != "")
                        new_to = this.to_addr;

                    mail_mess.From = new System.Net.Mail.MailAddress(smtpc.user_from);

                    List<string> to_list = null;

                    // The recipient text becomes a list, and each entry is added as a separate To
                    // address; MailAddress throws FormatException for a malformed entry, which
                    // ends in the catch blocks and the warning below.
                    base_utils.extract_to_list(new_to, out to_list);

                    for (int i = 0; i < to_list.Count; i++)
                        mail_mess.To.Add(new System.Net.Mail.MailAddress(to_list[i]));

                    // The fixed default subject is replaced only when to_subj is not blank.
                    mail_mess.Subject = "SVK_Client_notification";

                    if (this.to_subj.Trim() != "")
                        mail_mess.Subject = to_subj;

                    mail_mess.Body = file_info_str;
                    mail_mess.BodyEncoding = Encoding.UTF8;
                    mail_mess.SubjectEncoding = Encoding.UTF8;

                    // The attachment is opened from the path, so the file must still exist at this
                    // point.
                    mail_mess.Attachments.Add(new System.Net.Mail.Attachment(dest_file_path));

                    mail_cl.Send(mail_mess);

                    // Set only after Send returns, so any exception before this line leaves it
                    // false and leads to the warning event.
                    is_sended = true;
                    mail_cl.Dispose();

                    if (precursive)
                        (new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, "Пользователю " + new_to + " направлен предварительный отчет за " + otch_dt_string + " по эл.почте.", "Пользователю " + new_to + " направлен предварительный отчет за " + otch_dt_string + " по эл.почте.\r\nПолный путь к файлу отчета: " + dest_file_path)).log();
                    else
                        (new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, "Пользователю " + new_to + " направлен суточный отчет за " + otch_dt_string + " по эл.почте.", "Пользователю " + new_to + " направлен суточный отчет за " + otch_dt_string + " по эл.почте.\r\nПолный путь к файлу отчета: " + dest_file_path)).log();
                }
                catch (SystemException syex)
                {
                    // Exceptions deriving from SystemException, such as FormatException from
                    // MailAddress, take this handler, while others such as SmtpException take the
                    // next one; neither handler rethrows, so the method always returns normally.
                    RexBaseException ex = new RexBaseException(syex);
                }
                catch (Exception ex)
                {
                    RexBaseException exDB = new RexBaseException(ex.Message, ex.Message, true, false);
                }

                // The warning names this notification and the resolved recipient text, which is
                // still empty if the failure came before the recipient was chosen.
                if (!is_sended)
                {
                    REvent errev = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + this.name + "' пользователю " + new_to, "");
                    errev.log();
                }
            }
        }

        /// <summary>
        /// Mails a precheck failure notice without an attachment. The body is a fixed opening
        /// sentence followed by body_text, and recipient, subject, credentials and logging follow
        /// the same rules as the report mail.
        /// </summary>
        public void try_send_notify_out_err(RCSmtpNoterConfig smtpc, string body_text)
        {
            if (smtpc.noter_on)
            {
                bool is_sended = false;

                string new_to = "";

                try
                {
                    System.Net.Mail.MailMessage mail_mess = new System.Net.Mail.MailMessage();

                    System.Net.Mail.SmtpClient mail_cl = new System.Net.Mail.SmtpClient();

                    mail_cl.Port = smtpc.smtp_port;
                    mail_cl.EnableSsl = smtpc.enable_ssl;
                    mail_cl.Host = smtpc.smtp_host;
                    mail_cl.Timeout = smtpc.time_out_ms;
                    mail_cl.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
                    if (smtpc.user_name_login.Trim() != "")
                    {
                        mail_cl.UseDefaultCredentials = false;
                        mail_cl.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                        mail_cl.UseDefaultCredentials = true;

                    new_to = smtpc.user_to;

                    if (this.to_addr.Trim() != "")
                        new_to = this.to_addr;

                    mail_mess.From = new System.Net.Mail.MailAddress(smtpc.user_from);

                    List<string> to_list = null;

                    base_utils.extract_to_list(new_to, out to_list);

                    for (int i = 0; i < to_list.Count; i++)
                        mail_mess.To.Add(new System.Net.Mail.MailAddress(to_list[i]));

                    mail_mess.Subject = "SVK_Client_notification";

                    if (this.to_subj.Trim() != "")
                        mail_mess.Subject = to_subj;

                    // The caller's text is appended after the fixed opening sentence and a line
                    // break.
                    mail_mess.Body = "Уважаемый сотрудник банка, данное уведомление сформировано так как один из выложенных отчетов ПИФ на отправку не прошел проверку.\r\n" + body_text;
                    mail_mess.BodyEncoding = Encoding.UTF8;
                    mail_mess.SubjectEncoding = Encoding.UTF8;

                    mail_cl.Send(mail_mess);

                    is_sended = true;
                    mail_cl.Dispose();

                    (new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, "Пользователю " + new_to + " направлено уведомление \"" + this.name + "\" по эл.почте.", "Пользователю " + new_to + " направлено уведомление \"" + this.name + "\" по эл.почте.")).log();
                }
                catch (SystemException syex)
                {
                    RexBaseException ex = new RexBaseException(syex);
                }
                catch (Exception ex)
                {
                    RexBaseException exDB = new RexBaseException(ex.Message, ex.Message, true, false);
                }

                if (!is_sended)
                {
                    REvent errev = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + this.name + "' пользователю " + new_to, "");
                    errev.log();
                }
            }
        }

        /// <summary>
        /// Mails the registration number received for a sent PIF document. Unlike the status-change
        /// overload, the registration line is always included, even when new_regn is empty, and no
        /// error-word filter applies.
        /// </summary>
        public void try_send_notify(RCSmtpNoterConfig smtpc, DateTime doc_date, string pif_req, string dest_file_path, string new_regn)
        {
            string file_info_str;

            file_info_str = "Получен регистрационный номер на отправленный документ по ПИФ-отчетности\r\n";

            file_info_str += "Реквизиты отправленного файла:\r\n";
            file_info_str = file_info_str + "Данные по ПИФ: " + pif_req + "\r\n";
            file_info_str = file_info_str + "Отчетн. дата ПИФ: " + doc_date.ToShortDateString() + "\r\n";
            file_info_str = file_info_str + "Путь к файлу: " + dest_file_path + "\r\n";
            // Each requisite goes on its own CRLF-terminated line of the plain-text body.
            file_info_str = file_info_str + "Регистрац. номер: " + new_regn + "\r\n";

            if (smtpc.noter_on)
            { 
                bool is_sended = false;

                string new_to = "";

                try
                {
                    System.Net.Mail.MailMessage mail_mess = new System.Net.Mail.MailMessage();

                    System.Net.Mail.SmtpClient mail_cl = new System.Net.Mail.SmtpClient();

                    mail_cl.Port = smtpc.smtp_port;
                    mail_cl.EnableSsl = smtpc.enable_ssl;
                    mail_cl.Host = smtpc.smtp_host;
                    mail_cl.Timeout = smtpc.time_out_ms;
                    mail_cl.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
                    if (smtpc.user_name_login.Trim() != "")
                    {
                        mail_cl.UseDefaultCredentials = false;
                        mail_cl.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                        mail_cl.UseDefaultCredentials = true;

                    new_to = smtpc.user_to;

                    if (this.to_addr.Trim() != "")
                        new_to = this.to_addr;

                    mail_mess.From = new System.Net.Mail.MailAddress(smtpc.user_from);

                    List<string> to_list = null;

                    base_utils.extract_to_list(new_to, out to_list);

                    for (int i = 0; i < to_list.Count; i++)
                        mail_mess.To.Add(new System.Net.Mail.MailAddress(to_list[i]));

                    mail_mess.Subject = "SVK_Client_notification";

                    if (this.to_subj.Trim() != "")
                        mail_mess.Subject = to_subj;

                    mail_mess.Body = file_info_str;
                    mail_mess.BodyEncoding = Encoding.UTF8;
                    mail_mess.SubjectEncoding = Encoding.UTF8;

                    mail_cl.Send(mail_mess);

                    is_sended = true;
                    mail_cl.Dispose();

                    (new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, "Пользователю " + new_to + " направлено уведомление \"" + this.name + "\" по эл.почте.", "Пользователю " + new_to + " направлено уведомление \"" + this.name + "\" по эл.почте.")).log();
                }
                catch (SystemException syex)
                {
                    RexBaseException ex = new RexBaseException(syex);
                }
                catch (Exception ex)
                {
                    RexBaseException exDB = new RexBaseException(ex.Message, ex.Message, true, false);
                }

                if (!is_sended)
                {
                    REvent errev = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + this.name + "' пользователю " + new_to, "");
                    errev.log();
                }
            }
        }

        /// <summary>
        /// Mails a status change for a sent PIF document. The lists are parallel by index, with the
        /// last element as the current status. qvit_status and qvit_time must not be empty, and
        /// qvit_status must be at least as long as qvit_status_shorts.
        /// </summary>
        public void try_send_notify(RCSmtpNoterConfig smtpc, DateTime doc_date, string pif_req, string dest_file_path, List<string> qvit_status_shorts, List<string> qvit_status, List<DateTime> qvit_time, string new_regn)
        {
            string file_info_str;

            file_info_str = "Получен новый статус на отправленный документ по ПИФ-отчетности\r\n";

            file_info_str += "Реквизиты отправленного файла:\r\n";
            file_info_str = file_info_str + "Данные по ПИФ: " + pif_req + "\r\n";
            file_info_str = file_info_str + "Отчетн. дата ПИФ: " + doc_date.ToShortDateString() + "\r\n";
            file_info_str = file_info_str + "Путь к файлу: " + dest_file_path + "\r\n";
            // The registration line is added only when a number is known.
            if (new_regn != "")
                file_info_str = file_info_str + "Регистрац. номер: " + new_regn + "\r\n";

            // The current status is the last entry: statuses [A, B, C] with times [t1, t2, t3]
            // give "[t3] C", then the earlier lines "[t2] B" and "[t1] A", newest first.
            file_info_str += "ТЕКУЩИЙ СТАТУС: ";

            file_info_str += "[";
            file_info_str += qvit_time[qvit_time.Count - 1].ToString();
            file_info_str += "] ";
            file_info_str += qvit_status[qvit_status.Count - 1];
            file_info_str += "\r\n";

            if (qvit_status.Count > 1)
            {
                file_info_str += "Предыдущие статусы:\r\n";
                for (int i = qvit_status.Count - 2; i >= 0; i--)
                {
                    file_info_str += "[";
                    file_info_str += qvit_time[i].ToString();
                    file_info_str += "] ";
                    file_info_str += qvit_status[i];
                    file_info_str += "\r\n";
                }
            }
            
            // The mail goes out by default; only the errors-only setting can suppress it.
            bool needSend = true;
            //если настройка что слать только уведомления об ошибках
            if (this.send_only_errs)
            {
                needSend = false;

                // string.IndexOf(string) is case-sensitive, which is why the list carries both
                // capitalized and lowercase forms; a status "Processing error" matches "error",
                // while "Accepted" matches nothing.
                string[] err_words = new string[] {"Ошибка", "ошибка", "Отклонено", "отклонено", "Требуется сертификат", "не распознан", "Не распознан", "не обработан", "Не обработан", "нераспознан", "Нераспознан", "необработан", "Необработан", "не найден", "Не найден", "ненайден", "Ненайден", "Отклонен", "отклонен", "ошибками", "Ошибками", "не отправлен", "не зарегистрирован", "Не зарегистрирован", "незарегистрирован", "Незарегистрирован", "Не присвоен", "Неприсвоен", "неприсвоен", "не присвоен", "Не отправлен", "неотправлен", "Неотправлен", "error", "Error", "Warning", "warning", "Exception", "exception"};

                // Every short and long status is scanned, not only the current one; the first hit
                // sets needSend and breaks both loops, so a single error anywhere in the history
                // triggers the mail.
                for (int i = 0; i < qvit_status_shorts.Count; i++)
                {
                    for (int j = 0; j < err_words.Length; j++)
                    {
                        if (qvit_status_shorts[i].IndexOf(err_words[j]) >= 0
                            ||
                            qvit_status[i].IndexOf(err_words[j]) >= 0)
                        {
                            needSend = true;
                            break;
                        }
                    }

                    if (needSend)
                        break;
                }
            }

            // Both the global switch and the filter result must allow sending; otherwise nothing
            // is mailed or logged.
            if (smtpc.noter_on && needSend)
            {
                bool is_sended = false;

                string new_to = "";

                try
                {
                    System.Net.Mail.MailMessage mail_mess = new System.Net.Mail.MailMessage();

                    System.Net.Mail.SmtpClient mail_cl = new System.Net.Mail.SmtpClient();

                    mail_cl.Port = smtpc.smtp_port;
                    mail_cl.EnableSsl = smtpc.enable_ssl;
                    mail_cl.Host = smtpc.smtp_host;
                    mail_cl.Timeout = smtpc.time_out_ms;
                    mail_cl.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
                    if (smtpc.user_name_login.Trim() != "")
                    {
                        mail_cl.UseDefaultCredentials = false;
                        mail_cl.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                        mail_cl.UseDefaultCredentials = true;

                    new_to = smtpc.user_to;

                    if (this.to_addr.Trim() != "")
                        new_to = this.to_addr;

                    mail_mess.From = new System.Net.Mail.MailAddress(smtpc.user_from);

                    List<string> to_list = null;

                    base_utils.extract_to_list(new_to, out to_list);

                    for (int i = 0; i < to_list.Count; i++)
                        mail_mess.To.Add(new System.Net.Mail.MailAddress(to_list[i]));

                    mail_mess.Subject = "SVK_Client_notification";

                    if (this.to_subj.Trim() != "")
                        mail_mess.Subject = to_subj;

                    mail_mess.Body = file_info_str;
                    mail_mess.BodyEncoding = Encoding.UTF8;
                    mail_mess.SubjectEncoding = Encoding.UTF8;

                    mail_cl.Send(mail_mess);

                    // As in the other mail methods, this flag stays false on any exception and
                    // causes the warning event below.
                    is_sended = true;
                    mail_cl.Dispose();

                    (new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, "Пользователю " + new_to + " направлено уведомление \"" + this.name + "\" по эл.почте.", "Пользователю " + new_to + " направлено уведомление \"" + this.name + "\" по эл.почте.")).log();
                }
                catch (SystemException syex)
                {
                    RexBaseException ex = new RexBaseException(syex);
                }
                catch (Exception ex)
                {
                    RexBaseException exDB = new RexBaseException(ex.Message, ex.Message, true, false);
                }

                if (!is_sended)
                {
                    REvent errev = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + this.name + "' пользователю " + new_to, "");
                    errev.log();
                }
            }
        }

        /// <summary>
        /// Builds the XML by string concatenation. not_sub_type and only_errors are always written,
        /// to and subj only when not blank (escaped by xml_utils.str_to_xml), the daily pair only
        /// when its hour is nonzero, and the delta pair when either part is nonzero. For an 18:00
        /// daily time, no delta and send_only_errs false, the output holds not_sub_type, daily_hh
        /// 18, daily_mm 0 and only_errors false.
        /// </summary>
        public override string get_xml_val()
        {
            string xml_val;

            xml_val = "<RCNotifyPifNewStatus>\r\n";

            xml_val = xml_val + "<not_sub_type>";
            // The enum is written as its integer value, which unpack_from_xml casts back.
            xml_val = xml_val + ((int)this.not_sub_type).ToString();
            xml_val = xml_val + "</not_sub_type>\r\n";

            if (this.to_addr.Trim() != "")
            {
                xml_val = xml_val + "<to>";
                xml_val = xml_val + xml_utils.str_to_xml(this.to_addr);
                xml_val = xml_val + "</to>\r\n";
            }

            if (this.to_subj.Trim() != "")
            {
                xml_val = xml_val + "<subj>";
                xml_val = xml_val + xml_utils.str_to_xml(this.to_subj);
                xml_val = xml_val + "</subj>\r\n";
            }

            if (this.pif_daily_rep_hh != 0)
            {
                xml_val = xml_val + "<daily_hh>";
                xml_val = xml_val + this.pif_daily_rep_hh.ToString();
                xml_val = xml_val + "</daily_hh>\r\n";

                xml_val = xml_val + "<daily_mm>";
                xml_val = xml_val + this.pif_daily_rep_mm.ToString();
                xml_val = xml_val + "</daily_mm>\r\n";
            }

            if (this.pif_delta_rep_hh != 0 || this.pif_delta_rep_mm != 0)
            {
                xml_val = xml_val + "<delta_hh>";
                xml_val = xml_val + this.pif_delta_rep_hh.ToString();
                xml_val = xml_val + "</delta_hh>\r\n";

                xml_val = xml_val + "<delta_mm>";
                xml_val = xml_val + this.pif_delta_rep_mm.ToString();
                xml_val = xml_val + "</delta_mm>\r\n";
            }

            xml_val = xml_val + "<only_errors>";
            // bool.ToString gives "True" or "False"; lowercasing produces the exact "true" that
            // unpack_from_xml checks for.
            xml_val = xml_val + this.send_only_errs.ToString().ToLower();
            xml_val = xml_val + "</only_errors>\r\n";

            xml_val = xml_val + "</RCNotifyPifNewStatus>\r\n";

            return xml_val;
        }
    }

    /// <summary>
    /// Receipt notification settings whose three flags choose which processing results are mailed;
    /// the base constructor receives the fixed IES2 error notify type and true.
    /// </summary>
    public class RCNotifyErrIES2 : RCNotify
    {
        /// <summary>
        /// By default only the error result is mailed; ok and warning results are mailed only after
        /// their flags are set.
        /// </summary>
        public bool ok_flag = false;

        public bool error_flag = true;

        public bool warn_flag = false;

        public RCNotifyErrIES2(string _name, int _id)
            : base(RCNotifyType.NOTIFY_TYPE_ERR_IES2, true, _id, _name)
        {
        }

        /// <summary>
        /// The base part is copied by the RCNotify copy constructor, then all three flags are
        /// copied.
        /// </summary>
        public RCNotifyErrIES2(RCNotifyErrIES2 _other)
            : base((RCNotify)_other)
        {
            this.ok_flag = _other.ok_flag;
            this.warn_flag = _other.warn_flag;
            this.error_flag = _other.error_flag;
        }

        /// <summary>
        /// Returns the fixed index 1; RCNotifyPifNewStatus returns 3.
        /// </summary>
        public override int get_tab_panel_index()
        {
            return 1;
        }

        public override void unpack_from_xml(string _xml_data)
        {
            // Exact equality with this fixed string returns before any field changes.
            if (_xml_data == "aaaaaaaaa")
                return;

            XmlDocument rd = new XmlDocument();

            StringReader rr = new StringReader(_xml_data);

            rd.Load(rr);

            // Takes the first element with this tag anywhere in the document; with none, the
            // method returns and every field keeps its value.
            XmlNode root_node = (rd.GetElementsByTagName("RCNotifyErrIES2"))[0];

            if (root_node == null)
                return;

            int cn_len = root_node.ChildNodes.Count;
            for (int cn = 0; cn < cn_len; cn++)
            {
                XmlElement node = (XmlElement)(root_node.ChildNodes[cn]);

                string value = node.InnerText;

                // Flags are compared with the exact untrimmed text "true", so any other text
                // clears them, while an absent tag keeps the current value.
                if (node.Name == "error_flag")
                    this.error_flag = (value == "true");

                if (node.Name == "ok_flag")
                    this.ok_flag = (value == "true");

                if (node.Name == "warn_flag")
                    this.warn_flag = (value == "true");

                if (node.Name == "to")
                    this.to_addr = value;

                if (node.Name == "subj")
                    this.to_subj = value;
            }
        }

        /// <summary>
        /// The three flags are always written, through xml_utils.bool_to_xml_str, and to and subj
        /// only when not blank; unpack_from_xml reads a flag as set only when its text is exactly
        /// "true".
        /// </summary>
        public override string get_xml_val()
        {
            string xml_val;

            xml_val = "<RCNotifyErrIES2>\r\n";

            xml_val = xml_val + "<error_flag>";
            xml_val = xml_val + xml_utils.bool_to_xml_str(this.error_flag, "");
            xml_val = xml_val + "</error_flag>\r\n";

            if (this.to_addr.Trim() != "")
            {
                xml_val = xml_val + "<to>";
                xml_val = xml_val + xml_utils.str_to_xml(this.to_addr);
                xml_val = xml_val + "</to>\r\n";
            }

            if (this.to_subj.Trim() != "")
            {
                xml_val = xml_val + "<subj>";
                xml_val = xml_val + xml_utils.str_to_xml(this.to_subj);
                xml_val = xml_val + "</subj>\r\n";
            }

            xml_val = xml_val + "<warn_flag>";
            xml_val = xml_val + xml_utils.bool_to_xml_str(this.warn_flag, "");
            xml_val = xml_val + "</warn_flag>\r\n";

            xml_val = xml_val + "<ok_flag>";
            xml_val = xml_val + xml_utils.bool_to_xml_str(this.ok_flag, "");
            xml_val = xml_val + "</ok_flag>\r\n";

            xml_val = xml_val + "</RCNotifyErrIES2>\r\n";

            return xml_val;
        }
            
        /// <summary>
        /// Builds a summary line from the receipt requisites, the report date, the optional form
        /// name and body_short, followed by the full receipt text. The mail is sent only when the
        /// result code matches an enabled flag. On failure the message built as RCSendMail goes to
        /// the global queue, and both success and failure are logged with the work context.
        /// </summary>
        public void try_send_notify(RCWorkContext context, RCFormTag f_tag, RCSmtpNoterConfig smtpc, string doc_req, DateTime doc_date, uint result_proc, string body_long, string body_short)
        {
            string firs_part = "";

            // A form tag adds its name in quotes to the summary; without one the form part is left
            // out.
            if (f_tag != null)
                firs_part = "\"" + f_tag.get_name() + "\"";

            string file_info_str = "Получена квитанция " + doc_req + " на исх.документ с отчетной датой " + doc_date.Date.ToShortDateString();

            if (firs_part != "")
                file_info_str = file_info_str + " и формой " + firs_part;

            file_info_str = file_info_str + ", результат: " + body_short;

            string notify_text = file_info_str + "\r\n";
            notify_text += "Полный текст квитанции:\r\n";
            notify_text += body_long;

            // Any enabled flag whose status constant equals result_proc turns sending on; with the
            // default flags, a bad result is mailed, an ok result is not, and a code matching none
            // of the three constants is never mailed.
            bool needSend = false;

            if (ok_flag && result_proc == CEDocProcStatus.DOC_PROC_STATUS_IES2_OK)
                needSend = true;

            if (error_flag && result_proc == CEDocProcStatus.DOC_PROC_STATUS_IES2_BAD)
                needSend = true;

            if (warn_flag && result_proc == CEDocProcStatus.DOC_PROC_STATUS_IES2_WARN)
                needSend = true;

            if (smtpc.noter_on && needSend)
            {
                RCSendMail sm_mail = null;

                bool is_sended = false;

                string new_to = "";

                try
                {
                    System.Net.Mail.MailMessage mail_mess = new System.Net.Mail.MailMessage();

                    System.Net.Mail.SmtpClient mail_cl = new System.Net.Mail.SmtpClient();

                    mail_cl.Port = smtpc.smtp_port;
                    mail_cl.EnableSsl = smtpc.enable_ssl;
                    mail_cl.Host = smtpc.smtp_host;
                    mail_cl.Timeout = smtpc.time_out_ms;
                    mail_cl.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
                    if (smtpc.user_name_login.Trim() != "")
                    {
                        mail_cl.UseDefaultCredentials = false;
                        mail_cl.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                        mail_cl.UseDefaultCredentials = true;

                    new_to = smtpc.user_to;

                    if (this.to_addr.Trim() != "")
                        new_to = this.to_addr;

                    mail_mess.From = new System.Net.Mail.MailAddress(smtpc.user_from);

                    List<string> to_list = null;

                    base_utils.extract_to_list(new_to, out to_list);

                    for (int i = 0; i < to_list.Count; i++)
                        mail_mess.To.Add(new System.Net.Mail.MailAddress(to_list[i]));

                    mail_mess.Subject = "SVK_Client_notification";

                    if (this.to_subj.Trim() != "")
                        mail_mess.Subject = to_subj;

                    mail_mess.Body = notify_text;
                    mail_mess.BodyEncoding = Encoding.UTF8;
                    mail_mess.SubjectEncoding = Encoding.UTF8;

                    // The queued copy is created before Send with the same text, recipient and the
                    // notification's name, so it is ready for the queue if Send throws.
                    sm_mail = new RCSendMail(notify_text, to_subj, new_to, "", base.name, smtpc);

                    mail_cl.Send(mail_mess);

                    is_sended = true;
                    mail_cl.Dispose();

                    // The success event carries the work context and, when a form tag was given,
                    // its id, which ties the log entry to that form.
                    REventContext sent_ev = new REventContext(context, "Пользователю " + new_to + " направлено уведомление \"" + this.name + "\" по эл.почте.", "Пользователю " + new_to + " направлено уведомление \"" + this.name + "\" по эл.почте.");
                    if (f_tag != null)
                        sent_ev.set_tag_form_id(f_tag.get_id());
                    sent_ev.log();
                }
                catch (SystemException syex)
                {
                    RexBaseException ex = new RexBaseException(syex);
                }
                catch (Exception ex)
                {
                    RexBaseException exDB = new RexBaseException(ex.Message, ex.Message, true, false);
                }

                if (!is_sended)
                {
                    REvent errev = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + this.name + "' пользователю " + new_to, "");
                    // The warning takes the same context parameters as the success event before it
                    // is logged.
                    errev.set_context_params(context);
                    errev.log();
                    // Only a failed send puts the prepared message into the global queue; a
                    // successful send does not.
                    RCSendMail.add_global_queue(sm_mail);
                }
            }
        }
    }
}
