/*
 * Emails a reminder about an upcoming reporting-form deadline and round-trips its own settings
 * through an XML fragment. unpack_from_xml reads the margin days, repeat period, recipient and
 * subject from an RCNotifyMpsoBefore element, and get_xml_val writes the same element back.
 * try_send_notify builds the text with form_text_body, then picks recipients and subject, with
 * this notification's own values overriding the SMTP config defaults. It sends through SmtpClient
 * and logs the outcome, but only when the config has noter_on set; otherwise it returns false
 * without logging anything.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Text;

using Npgsql;

using System.Net.Mail;

namespace ixvobex
{
    /// <summary>
    /// Уведомление - об отправки отчета MPSO - до наступления крайней даты сдачи согласно рег-ия
    /// в том случае, если просрочки отсутствуют (по расчетам)
    /// </summary>
    public class  RCNotifyMpsoBefore:RCNotify
    {
        /// <summary>
        /// Number of days, defaulting to 5; besides being serialized, it is passed to
        /// ENotifyFormTypeToStr when a successful send is logged.
        /// </summary>
        public int day_before_margin = 5;
        /// <summary>
        /// Defaults to -1, and unpack_from_xml restores -1 whenever the fragment has no
        /// otch_repeat_period element; in this class it is only stored, copied and serialized.
        /// </summary>
        public int otch_repeat_period = -1;

        //-----------------------------------------------------
        public RCNotifyMpsoBefore(String _name, int _id)
            : base(RCNotifyType.NOTIFY_TYPE_MPSO_BEFORE, true, _id, _name)
        {
        }

        //конструктор для копирования
        public RCNotifyMpsoBefore(RCNotifyMpsoBefore _other)
          : base(_other)
        {
            // Only the two fields declared here are copied; the base copy constructor handles the
            // rest, including to_addr and to_subj.
            day_before_margin = _other.day_before_margin;
            otch_repeat_period = _other.otch_repeat_period;
        }

        //-----------------------------------------------------
        public override int get_tab_panel_index()
        { return 2; }

        //-----------------------------------------------------
        public override void unpack_from_xml(String _xml_data)
        {
            // Reset before parsing so that a stale value does not survive a fragment without this
            // element; day_before_margin, to_addr and to_subj are not reset and keep their
            // previous values.
            otch_repeat_period = -1;

            // Input equal to this fixed marker string is not parsed at all, so only the reset
            // above takes effect.
            if (_xml_data == "aaaaaaaaa")
                return;

            XmlDocument xd = new XmlDocument();
            System.IO.StringReader sr = new System.IO.StringReader(_xml_data);
            xd.Load(sr);

            // The XmlNodeList indexer returns null when no element matches, so a fragment without
            // RCNotifyMpsoBefore leaves every setting untouched.
            XmlNode xn = ((XmlElement)xd.GetElementsByTagName("RCNotifyMpsoBefore")[0]);
            if (xn == null)
                return;
            for (Int32 i = 0; i < xn.ChildNodes.Count; i++)
            {
                // Each child is matched by name, so element order does not matter and unknown
                // names are ignored; a non-numeric day_b_margin or otch_repeat_period makes
                // Int32.Parse throw out of this method.
                XmlElement xe = (XmlElement)xn.ChildNodes[i];
                String val = xe.InnerText;

                if (xe.Name == "day_b_margin")
                    day_before_margin = Int32.Parse(val);

                if (xe.Name == "to")
                    to_addr = val;
                if (xe.Name == "subj")
                    to_subj = val;

                if (xe.Name == "otch_repeat_period")
                    otch_repeat_period = Int32.Parse(val.Trim());
            }
        }

        //-----------------------------------------------------
        public string form_text_body(RCFormNotifyInfo not_info)
        {
            String msg = "";
            String st_desc = "Крайний срок сдачи";
            // impact_time only changes the label placed before margin_date, from the deadline
            // wording to the same-day submission wording.
            if (not_info.impact_time)
                st_desc = "Дата предоставления отчетности (день в день)";
            // This warn type adds a note that the report may already have been sent on time; every
            // other warn type gets the plain text.
            if (not_info.warn_type == MpsoWarnType.MPSO_WARN_BEFORE_POSSIBLE_CALL)
            {
                msg = "      Уважаемый сотрудник банка, напоминаем вам о предстоящей сдаче формы отчетности \"" +
                    not_info._form_name +
                    "\" (код формы " + not_info._form_okud + ", периодичность \"" + not_info.st_periodic_type +
                    "\") на отчетную дату - " + not_info.otch_date +
                    ". "+st_desc+" - " + not_info.margin_date +
                    "\r\nПРИМЕЧАНИЕ:возможно указанная отчетность была отправлена в установленный срок, так данные об отправке есть в системе, но нет точных данных по периодичности.\r\n"+
                    "Письмо сформировано автоматически системой RCollector.";
            }
            else
            {
                msg = "      Уважаемый сотрудник банка, напоминаем вам о предстоящей сдаче формы отчетности \"" +
                    not_info._form_name +
                    "\" (код формы " + not_info._form_okud + ", периодичность \"" + not_info.st_periodic_type +
                    "\") на отчетную дату - " + not_info.otch_date +
                    ". "+st_desc+" - " + not_info.margin_date + "\r\n" +
                    "Письмо сформировано автоматически системой RCollector.";
            }
            return msg;
        }

        /// <summary>
        /// Попытка отправить уведомление
        /// </summary>
        /// <param name="not_info"></param>
        /// <returns></returns>
        public bool try_send_notify(RCFormNotifyInfo not_info,RCSmtpNoterConfig smtpc)
        {
            bool success = false;
            String msg = form_text_body(not_info);
            // With notifications off, nothing is sent or logged and the method returns false.
            if (smtpc.noter_on == true)
            {
                String to_users = "";
                try
                {
                    MailMessage mail = new MailMessage();
                    SmtpClient smtp = new SmtpClient();
                    smtp.Port = smtpc.smtp_port;
                    smtp.EnableSsl = smtpc.enable_ssl;
                    smtp.Host = smtpc.smtp_host;
                    smtp.Timeout = smtpc.time_out_ms;
                    smtp.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;

                    // A blank login makes the client use the process's default credentials;
                    // otherwise the configured login and password are sent.
                    if (smtpc.user_name_login.Trim() != "")
                    {
                        smtp.UseDefaultCredentials = false;
                        smtp.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                        smtp.UseDefaultCredentials = true;

                   
                    // A non-blank to_addr replaces the config's user_to entirely rather than being
                    // added to it; for example, an empty to_addr means smtpc.user_to is used.
                    to_users = smtpc.user_to;
                    if (this.to_addr.Trim()!="")
                        to_users = this.to_addr;

                    mail.From = new System.Net.Mail.MailAddress(smtpc.user_from);

                    // множественная рассылка
                    List<String> l;
                    // Each entry produced from to_users becomes a separate recipient; an entry
                    // that is not a valid address makes MailAddress throw, which is caught below.
                    base_utils.extract_to_list(to_users, out l);
                    for (Int32 i = 0; i < l.Count; i++)
                        mail.To.Add(new System.Net.Mail.MailAddress(l[i]));


                    mail.Subject = "SVK_Client_notification";
                    if (this.to_subj.Trim() != "")
                        mail.Subject = this.to_subj;

                    mail.Body = msg;
                    mail.BodyEncoding = Encoding.UTF8;
                    mail.SubjectEncoding = Encoding.UTF8;
                    
                    String info_msg = "На адрес(а) "+to_users+" направлено уведомление о скорой отправке "+not_info._form_name+" на "+not_info.otch_date;
                    // RCSendMail is given this notification's own to_subj, not the fallback
                    // subject chosen above.
                    new RCSendMail(msg, this.to_subj, to_users, info_msg, this.name, smtpc);
                    // success becomes true only after Send returns, so an exception at any earlier
                    // step leaves it false and triggers the warning below.
                    smtp.Send(mail);
                    success = true;

                    smtp.Dispose();
                    new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, info_msg, info_msg+"\r\n"+
                    "крайняя дата отправки - "+not_info.margin_date+"\r\n"+"Уведомление - \"" + this.name + "\" \r\n"
                    + RCFormTagCalendarInfo.ENotifyFormTypeToStr(not_info.not_type, day_before_margin)).log();
                }
                catch (SystemException _e)
                {
                    // Both handlers swallow the exception, so a failure is reported only through
                    // the false return and the warning event.
                    new RexBaseException(_e);
                }
                catch (Exception _e)
                {
                    new RexBaseException(_e.Message, _e.Message, true, false);
                }

                // to_users is still empty here if the failure happened before the recipients were
                // chosen.
                if (success == false)
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + this.name + "' пользователю " + to_users, "").log();
            }
            return success;
        }

       

        //--------------------------------------------
        public override string get_xml_val()
        {
            // Numbers are written as they are, while to and subj go through xml_utils.str_to_xml;
            // unpack_from_xml reads every element written here.
            String  xml_val = "<RCNotifyMpsoBefore>\r\n";

            xml_val += "<day_b_margin>";
            xml_val += day_before_margin.ToString();
            xml_val += "</day_b_margin>\r\n";

            xml_val += "<otch_repeat_period>";
            xml_val += otch_repeat_period.ToString();
            xml_val += "</otch_repeat_period>\r\n";

            // A blank recipient or subject is omitted, so unpacking this output leaves whatever
            // to_addr or to_subj the object already holds.
            if (this.to_addr.Trim() != "")
            {
                xml_val += "<to>";
                xml_val += xml_utils.str_to_xml(this.to_addr);
                xml_val += "</to>\r\n";
            }
            if (this.to_subj.Trim() != "")
            {
                xml_val += "<subj>";
                xml_val += xml_utils.str_to_xml(this.to_subj);
                xml_val += "</subj>\r\n";
            }

            xml_val += "</RCNotifyMpsoBefore>\r\n";

            return xml_val;
        }

  }

}
