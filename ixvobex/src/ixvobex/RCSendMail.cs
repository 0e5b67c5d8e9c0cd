/*
 * Email notification that carries a body, a subject, recipients, an optional attachment path and a
 * copy of the SMTP settings, plus queue bookkeeping: a GUID, a timestamp and a remaining send
 * count. add_global_queue hands an instance to the global queue. send_mail makes one SMTP delivery
 * attempt and logs the outcome, and decrease_send_count counts attempts down. The copy constructor
 * keeps the GUID and the timestamp, so a copy still identifies the same message.
 */
using System;
using System.Text;
using System.Net.Mail;
using System.Net;
using System.Collections.Generic;

namespace ixvobex
{
    public class RCSendMail
    {
        protected RCSmtpNoterConfig noter_conf;

        protected string st_body    = "";
        protected string st_subj    = "";

        protected string smtp_to    = "";

        protected string short_info = "";
        protected string note_name  = "";

        protected string att_f_name   = "";

        protected string guid         = "";
        protected DateTime t_stamp     = DateTime.MinValue;
        /// <summary>
        /// Stays -1 until set_remain_send_count is called. With -1, the first decrease gives -2 and
        /// reports the count as exhausted.
        /// </summary>
        protected int      remain_send_count = -1;

        public RCSendMail(string _st_body, string _st_subj, string _stmp_to, string _short_info, string _note_name, RCSmtpNoterConfig _smtp_conf)
        {
            this.st_body      = _st_body;
            this.st_subj      = _st_subj;
            this.smtp_to      = _stmp_to;
            this.short_info   = _short_info;
            this.note_name    = _note_name;
            // Built through RCSmtpNoterConfig's copy constructor from the settings passed in.
            this.noter_conf   = new RCSmtpNoterConfig(_smtp_conf);


            // Each new message gets its own GUID. Only the copy constructor reuses an existing
            // one.
            this.guid         = Guid.NewGuid().ToString();
            this.t_stamp      = DateTime.Now;
        }


        public void set_att_file(string _att_fname)
        {
            this.att_f_name = _att_fname;
        }


        /// <summary>
        /// A null message, or a missing global queue, means the message is silently dropped.
        /// </summary>
        public static void add_global_queue(RCSendMail smail)
        {
            if (smail == null)
                return;

            if (TrGlobal.send_mail_queue == null)
                return;


            TrGlobal.send_mail_queue.add_message(smail);
        }

        public RCSendMail(RCSendMail _other)
        {
            this.st_body      = _other.st_body;
            this.st_subj      = _other.st_subj;
            this.smtp_to      = _other.smtp_to;
            this.att_f_name   = _other.att_f_name;
            this.short_info   = _other.short_info;
            this.note_name    = _other.note_name;
            this.guid         = _other.guid;
            this.t_stamp      = _other.t_stamp;
            this.remain_send_count = _other.remain_send_count;
            this.noter_conf   = new RCSmtpNoterConfig(_other.noter_conf);
        }

        public bool send_mail()
        {
            bool res = false;

            SmtpClient sc = null;

            try
            {
                MailMessage mm = new MailMessage();

                sc                              = new SmtpClient();
                sc.Port                         = this.noter_conf.smtp_port;
                sc.EnableSsl                    = this.noter_conf.enable_ssl;
                sc.Host                         = this.noter_conf.smtp_host;
                sc.Timeout                      = this.noter_conf.time_out_ms;
                sc.DeliveryMethod               = SmtpDeliveryMethod.Network;    

                // A blank login makes the client use default credentials instead of the stored
                // user name and password.
                if (this.noter_conf.user_name_login.Trim() != "")
                {
                    sc.UseDefaultCredentials    = false;
                    sc.Credentials              = new NetworkCredential(this.noter_conf.user_name_login, this.noter_conf.user_name_pwd);
                }
                else
                    sc.UseDefaultCredentials    = true;


                mm.From = new MailAddress(this.noter_conf.user_from);


                List<String> multy_adr_list = null;
                // The recipient text is split into separate addresses. A malformed entry makes
                // MailAddress throw FormatException, which is caught below, so send_mail returns
                // false.
                base_utils.extract_to_list(this.smtp_to, out multy_adr_list);

                for (int i = 0; i < multy_adr_list.Count; i++)
                    mm.To.Add(new MailAddress(multy_adr_list[i]));

                
                // Used when the subject is blank.
                mm.Subject                          = "SVK_Client_notification";
                if (this.st_subj.Trim() != "")
                    mm.Subject                      = this.st_subj;
                mm.Body                             = this.st_body;
                mm.BodyEncoding                     = Encoding.UTF8;
                mm.SubjectEncoding                  = Encoding.UTF8;

                if (this.att_f_name != "")
                    mm.Attachments.Add(new Attachment(this.att_f_name));

                sc.Send(mm);

                //# в случае успешной отправки - пишем в лог-файл о том, что уведомление отправлено успешно
                res = true;

                string st_msg = "На адрес(а) " + this.smtp_to + " направлено уведомление \"" + this.note_name + "\"";

                // When short_info is set, it replaces the generated log text.
                if (this.short_info != "")
                    st_msg = this.short_info;

                new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, st_msg, st_msg).log();
            }
            catch (SystemException sex)
            {
                // Neither catch rethrows, so any failure leaves res false and is reported after
                // the finally block.
                new RexBaseException(sex);
            }
            catch(Exception ex)
            {
                new RexBaseException(ex.Message, ex.Message, true, false);
            }
            finally
            {
                // The client is disposed whether the send succeeded or failed.
                if (sc != null)
                {
                    sc.Dispose();
                    sc = null;
                }
            }

            // A failed attempt also writes a trace naming the notification and the recipients.
            if (res == false)
            {
                //# в случае отказной отправки отправки - пишем в лог-файл
                new REventTraceDisk("Ошибка отправки email уведомления '" + this.note_name + "' пользователю " + this.smtp_to);
            }

            return res;
        }

        /// <summary>
        /// Also moves the timestamp to now. After set_remain_send_count(3), three calls return
        /// false, false, then true, and any further call returns true.
        /// </summary>
        public bool decrease_send_count()
        {
            this.t_stamp = DateTime.Now;
            this.remain_send_count--;

            if (this.remain_send_count <= 0)
                return true;

            return false;
        }

        public void set_remain_send_count(int _sc)
        {
            this.remain_send_count = _sc;
        }

        public string get_guid         => this.guid;
        public DateTime get_t_stamp    => this.t_stamp;
        public int      get_remain_send_count => this.remain_send_count;
    }
}
