/*
 * Builds and sends plain-text e-mail notices about files exchanged under the regulations labelled
 * 440-П and 311-П, on top of the RCNotify base. The subtype stored at construction decides which
 * greeting, labels and volume names each sender writes. The static helpers map subtypes to display
 * labels and back. Every sender follows one path: skip when the SMTP config is off, build an
 * SmtpClient and MailMessage from RCSmtpNoterConfig, compose the body, wrap it in an RCSendMail,
 * send, and log a user event. Exceptions inside that path are caught and not rethrown; the
 * RCSendMail built so far goes on RCSendMail's global queue and a warning is logged. The incoming
 * summary sender also removes entries from the receipt list it is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Net.Mail;
using System.Threading;
using System.IO;
using System.Xml.Serialization;
using System.Xml.Schema;


namespace ixvobex
{
	/// <summary>
	/// Abstract base that holds the subtype filter not_sub_type, the flag that drops
	/// already-reported receipts from incoming summaries, the switch for per-package file lists,
	/// and two minute intervals that default to 5 and 30. Recipients, subject and notifier name are
	/// read from the base members to_addr, to_subj and name, which every sender below uses the same
	/// way.
	/// </summary>
	public abstract class RCNotifyFnsBase311440 : RCNotify
	{
        //**************** ФИЛЬРТУЮЩИЕ ДАННЫЕ
        //подтип уведомления по обработке файлов 440
        public RCNotifyFnsType not_sub_type;
        //не отображать квитанции из ФНС по входящим архивам в составе пакетов типа итоговой квитанции от ФНС 
        public bool supress_kvit_cb_for_incoming;
        //показывать список файлов или нет
        public bool show_file_list;

        //*********************************
        //интервал слежения за исходящими статистиками по 440 (в минутах)
        public int stat_delay_min = 5;
        //интервал ожидания подтверждений/квитанций для исходящих статистик по 440 (в минутах)
        public int stat_wait_period_min = 30;
        //***********************************

        //******************** ФУНКЦИИ


        protected RCNotifyFnsBase311440(RCNotifyType n_type, string _name, Int32 _id,RCNotifyFnsType not_fns_type) 
            : base(n_type, false, _id, _name)
		{
            // Only the subtype is stored here; both flags start false and the intervals keep their
            // initializers of 5 and 30 minutes.
            not_sub_type=not_fns_type;
		}


        //копировальный конструктор
        protected RCNotifyFnsBase311440(RCNotifyFnsBase311440 _other)
            : base((RCNotify)_other)
        {
            // Copies every field this class declares, so a clone keeps the subtype, both intervals
            // and both flags; base state goes through the RCNotify copy constructor.
            this.not_sub_type=_other.not_sub_type;
            this.stat_delay_min=_other.stat_delay_min;
            this.stat_wait_period_min=_other.stat_wait_period_min;
            this.supress_kvit_cb_for_incoming=_other.supress_kvit_cb_for_incoming;
            this.show_file_list=_other.show_file_list;
        }

        //перечислить все строки для подтипов
        public static List<string> enum_all_sub_types_to_strlist(EFnsVolumeType _fns_vol)
        {
            // Returns display labels, not enum values, so a label picked from this list must be
            // turned back into a subtype with sub_type_from_str. The 440 volume yields five labels
            // including the daily one, the 311 volume four, and any other volume an empty list.
            // For example, FNS_VOLUME_311 gives the labels of OUT_ERR, IN_ERR, IN_SUMMARY and
            // OUT_SUMMARY in that order.
            List<string> ret_l=new List<string>();

            if(_fns_vol==EFnsVolumeType.FNS_VOLUME_440)
            {
                ret_l.Add(sub_type_to_str(RCNotifyFnsType.NOTIFY_FNS_440_OUT_ERR));
                ret_l.Add(sub_type_to_str(RCNotifyFnsType.NOTIFY_FNS_440_IN_ERR));
                ret_l.Add(sub_type_to_str(RCNotifyFnsType.NOTIFY_FNS_440_IN_SUMMARY));
                ret_l.Add(sub_type_to_str(RCNotifyFnsType.NOTIFY_FNS_440_OUT_SUMMARY));
                ret_l.Add(sub_type_to_str(RCNotifyFnsType.NOTIFY_FNS_440_IN_DAYLLY));
            }

            if(_fns_vol==EFnsVolumeType.FNS_VOLUME_311)
            {
                ret_l.Add(sub_type_to_str(RCNotifyFnsType.NOTIFY_FNS_311_OUT_ERR));
                ret_l.Add(sub_type_to_str(RCNotifyFnsType.NOTIFY_FNS_311_IN_ERR));
                ret_l.Add(sub_type_to_str(RCNotifyFnsType.NOTIFY_FNS_311_IN_SUMMARY));
                ret_l.Add(sub_type_to_str(RCNotifyFnsType.NOTIFY_FNS_311_OUT_SUMMARY));
            }

 
            return ret_l;
        }

        //перевести тип фильтра в строку
        public static string sub_type_to_str(RCNotifyFnsType _nt)
        {
            // Each subtype maps to one fixed label; sub_type_from_str compares against these same
            // calls, so editing a label here also changes which strings parsing accepts.
            if(_nt==RCNotifyFnsType.NOTIFY_FNS_440_OUT_ERR) return "Ошибка контроля исходящего файла 440-П";
            if(_nt==RCNotifyFnsType.NOTIFY_FNS_440_IN_SUMMARY) return "Сводное по входящим 440-П";
            if(_nt==RCNotifyFnsType.NOTIFY_FNS_440_OUT_SUMMARY) return "Сводное по исходящим 440-П";
            if(_nt==RCNotifyFnsType.NOTIFY_FNS_440_IN_ERR) return "Ошибка контроля входящего файла 440-П";
            if(_nt==RCNotifyFnsType.NOTIFY_FNS_440_IN_DAYLLY) return "Итоговое суточное (входящие)";

            if(_nt==RCNotifyFnsType.NOTIFY_FNS_311_OUT_ERR) return "Ошибка контроля исходящего файла 311-П";
            if(_nt==RCNotifyFnsType.NOTIFY_FNS_311_IN_SUMMARY) return "Сводное по входящим 311-П";
            if(_nt==RCNotifyFnsType.NOTIFY_FNS_311_OUT_SUMMARY) return "Сводное по исходящим 311-П";
            if(_nt==RCNotifyFnsType.NOTIFY_FNS_311_IN_ERR) return "Ошибка контроля входящего файла 311-П";


            // A subtype without a label gives an empty string, which then shows up as an empty
            // quoted label in the log lines of the senders below.
            return "";
        }

        //перевод из строки 
        public static RCNotifyFnsType sub_type_from_str(string _st)
        {
            // Matching is exact and case-sensitive against the output of sub_type_to_str, so a
            // label taken from enum_all_sub_types_to_strlist round-trips to its own subtype.
            if(_st==sub_type_to_str(RCNotifyFnsType.NOTIFY_FNS_440_IN_ERR)) return RCNotifyFnsType.NOTIFY_FNS_440_IN_ERR;
            if(_st==sub_type_to_str(RCNotifyFnsType.NOTIFY_FNS_440_IN_SUMMARY)) return RCNotifyFnsType.NOTIFY_FNS_440_IN_SUMMARY;
            if(_st==sub_type_to_str(RCNotifyFnsType.NOTIFY_FNS_440_OUT_SUMMARY)) return RCNotifyFnsType.NOTIFY_FNS_440_OUT_SUMMARY;
            if(_st==sub_type_to_str(RCNotifyFnsType.NOTIFY_FNS_440_OUT_ERR)) return RCNotifyFnsType.NOTIFY_FNS_440_OUT_ERR;
            if(_st==sub_type_to_str(RCNotifyFnsType.NOTIFY_FNS_440_IN_DAYLLY)) return RCNotifyFnsType.NOTIFY_FNS_440_IN_DAYLLY;

            //311
            if(_st==sub_type_to_str(RCNotifyFnsType.NOTIFY_FNS_311_IN_ERR)) return RCNotifyFnsType.NOTIFY_FNS_311_IN_ERR;
            if(_st==sub_type_to_str(RCNotifyFnsType.NOTIFY_FNS_311_IN_SUMMARY)) return RCNotifyFnsType.NOTIFY_FNS_311_IN_SUMMARY;
            if(_st==sub_type_to_str(RCNotifyFnsType.NOTIFY_FNS_311_OUT_SUMMARY)) return RCNotifyFnsType.NOTIFY_FNS_311_OUT_SUMMARY;
            if(_st==sub_type_to_str(RCNotifyFnsType.NOTIFY_FNS_311_OUT_ERR)) return RCNotifyFnsType.NOTIFY_FNS_311_OUT_ERR;

            // Any string that matches no label falls back to NOTIFY_FNS_440_OUT_ERR instead of
            // failing.
            return RCNotifyFnsType.NOTIFY_FNS_440_OUT_ERR;
        }



        //попробовать отправить нотификацию о не выявленных ошибках -заблокированных файлах в ЕНС или 311
        public void try_send_notify_on_error_packet(List<string> error_text,string att_f_short,string tran_file_short,
            RCSmtpNoterConfig smtpc,List<string> long_f_names = null,bool is_smev_mode = false)
        {
            // was_ok becomes true only after SmtpServer.Send returns, so an exception anywhere
            // before or during sending ends in the queue-and-warn branch at the end of the method.
            bool was_ok = false;
            // With the notifier turned off nothing is sent, queued or logged.
            if (!smtpc.noter_on)
            {
                return;
            }
            // vol_name is only used in the two 440 greetings; the 311 greetings carry a fixed
            // label, so is_smev_mode changes nothing for 311 subtypes.
            string vol_name="440-П";
            if(is_smev_mode) vol_name="ЕНС (СМЭВ)";

            // Declared outside the try so the failure branch can still name the recipient and
            // queue the prepared message.
            string to_user_addr = "";
            RCSendMail q_iface = null;


            try
            {

                MailMessage mail = new MailMessage();
                SmtpClient SmtpServer = new SmtpClient();
                SmtpServer.Port = smtpc.smtp_port;
                SmtpServer.EnableSsl = smtpc.enable_ssl;
                SmtpServer.Host = smtpc.smtp_host;

                SmtpServer.Timeout = smtpc.time_out_ms;
                SmtpServer.DeliveryMethod = SmtpDeliveryMethod.Network;
                // A non-blank login switches to an explicit NetworkCredential; a blank or
                // whitespace-only login uses the process default credentials.
                if (smtpc.user_name_login.Trim() != "")
                {
                    SmtpServer.UseDefaultCredentials = false;
                    SmtpServer.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                }
                else
                {
                    SmtpServer.UseDefaultCredentials = true;
                }

                // A non-blank to_addr on this notifier replaces the config-wide recipient. The
                // chosen string is split by base_utils.extract_to_list and each entry becomes its
                // own To address; a malformed entry makes MailAddress throw, and the whole notice
                // then takes the retry path.
                to_user_addr = smtpc.user_to;
                if (to_addr.Trim() != "")
                {
                    to_user_addr = to_addr;
                }

                mail.From = new MailAddress(smtpc.user_from);
                List<string> ret_emails=null;
                base_utils.extract_to_list(to_user_addr, out ret_emails);

                for (int i = 0; i < ret_emails.Count; i++)
                {
                    mail.To.Add(new MailAddress(ret_emails[i]));
                }
                // The subject is a fixed token unless this notifier has a non-blank to_subj.
                mail.Subject = "SVK_Client_notification";
                if (to_subj.Trim() != "")
                {
                    mail.Subject = to_subj;
                }
                String prep_err_txt = "";
                // Error lines are joined with a comma and a line break; for ["A","B"] the text
                // becomes "A,\r\nB", and an empty list leaves it empty before the timestamp.
                for(int i =0;i<error_text.Count;i++)
                {
                    if(prep_err_txt!="")
                    {
                        prep_err_txt+=",\r\n";
                    }
                    prep_err_txt+=error_text[i];
                }

                // DateTime.Now.ToString() uses the current culture, so the timestamp layout
                // depends on the host settings.
                prep_err_txt+="\r\n\r\nДата формирования уведомления: "+DateTime.Now.ToString();

                // A null list gives a single-file sentence. Otherwise Path.GetFileName strips the
                // folders from each full path and every name goes on its own indented line; an
                // empty list prints only the heading.
                if(long_f_names==null)
                {
                    prep_err_txt+="\r\nВходной файл перенесен в папку ошибочных";
                }
                else
                {
                    prep_err_txt+="\r\nСписок файлов, которые были исключены из дальнейшей обработки и перенесены в раздел ошибочных:";
                    for(int i =0;i<long_f_names.Count;i++)
                    {
                        prep_err_txt+="\r\n   "+Path.GetFileName(long_f_names[i]);
                    }

                }

                // The greeting depends on not_sub_type. A summary or daily subtype matches none of
                // the four branches, so the body starts directly with the error text.
                mail.Body = "";
                if (not_sub_type== RCNotifyFnsType.NOTIFY_FNS_440_OUT_ERR)
                {
                    mail.Body = "Уважаемый сотрудник банка, данное уведомление сформировано в результате проверки исходящих файлов на отправку по положению "+vol_name+":\r\n";
                }
                if (not_sub_type == RCNotifyFnsType.NOTIFY_FNS_440_IN_ERR)
                {
                    // An empty tran_file_short selects the wording without an archive name.
                    if(tran_file_short!="")
                    {
                        mail.Body = "Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки принятого по положению "+vol_name+" транспортного архива "+tran_file_short+":\r\n";
                    }
                    else
                    {
                        mail.Body = "Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки принятых файлов по положению "+vol_name+":\r\n";
                    }

                }

                if (not_sub_type == RCNotifyFnsType.NOTIFY_FNS_311_OUT_ERR)
                {
                    mail.Body = "Уважаемый сотрудник банка, данное уведомление сформировано в результате проверки исходящих файлов на отправку по положению 311-П:\r\n";
                }
                if (not_sub_type == RCNotifyFnsType.NOTIFY_FNS_311_IN_ERR)
                {
                    if (tran_file_short != "")
                    {
                        mail.Body = "Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки принятого по положению 311-П транспортного архива " + tran_file_short + ":\r\n";
                    }
                    else
                    {
                        mail.Body = "Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки принятых файлов по положению 311-П:\r\n";
                    }

                }

                mail.Body += prep_err_txt;
                mail.BodyEncoding = System.Text.Encoding.UTF8;
                mail.SubjectEncoding = System.Text.Encoding.UTF8;

                // note_short_str serves as the success log message and as the short text stored in
                // RCSendMail for a later retry.
                String note_short_str = "На адрес(а) " + to_user_addr + " направлено уведомление \"" + sub_type_to_str(this.not_sub_type) + "\"";

                // The retry object is built before Send from the finished body, to_subj and the
                // resolved recipients, so a failed Send can be queued with the same content.
                q_iface = new RCSendMail(mail.Body, to_subj, to_user_addr, note_short_str, name, smtpc);

                SmtpServer.Send(mail);
                was_ok = true;


                SmtpServer.Dispose();
                //если дошло дотуда - значит на отправку dошло
                REvent qe = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, note_short_str, "");
                // The success event is logged as a user event; the failure warning below is a
                // system event.
                qe.log();

            }
            catch (SystemException SysEx)
            {
                // SystemException-derived errors are wrapped whole, any other exception only by
                // its message; neither is rethrown, so control falls through to the was_ok check.
                RexBaseException ane = new RexBaseException(SysEx);
            }
            catch (Exception ee)
            {
                RexBaseException ane = new RexBaseException(ee.Message, ee.Message, true);
            }


            //если глюкнулось - надо добавить в список и попробовать на следующей час-квант
            if (!was_ok)
            {

                // On failure the RCSendMail built above goes on the shared queue, and a system
                // warning names this notifier and the resolved recipients.
                RCSendMail.add_global_queue(q_iface);
                REvent qe = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + this.name + "' пользователю " + to_user_addr, "");
                qe.log();
            }
        }


        //отправка итогового по входному транспортному вольюму, включая отправленнные по СМЭВ пакеты
        public void try_send_notify_on_error_smev_adapter_resp(string body_text,string event_info_text,RCSmtpNoterConfig smtpc)
        {
            // Same send-and-queue flow as the other senders, but the caller supplies the whole
            // body text and no file list is added; event_info_text only goes into the detail of
            // the success event.
            bool was_ok = false;


            // The disabled case is handled by wrapping the whole body in this if, not by returning
            // early; the result is the same, and nothing is sent or queued.
            if (smtpc.noter_on)
            {
                RCSendMail q_iface = null;
                string to_user_addr = "";


                try
                {

                    MailMessage mail = new MailMessage();
                    // The client is set up from RCSmtpNoterConfig exactly as in the other senders:
                    // port, SSL, host, timeout in milliseconds and network delivery.
                    SmtpClient SmtpServer = new SmtpClient();
                    SmtpServer.Port = smtpc.smtp_port;
                    SmtpServer.EnableSsl = smtpc.enable_ssl;
                    SmtpServer.Host = smtpc.smtp_host;

                    SmtpServer.Timeout = smtpc.time_out_ms;
                    SmtpServer.DeliveryMethod = SmtpDeliveryMethod.Network;
                    if (smtpc.user_name_login.Trim() != "")
                    {
                        SmtpServer.UseDefaultCredentials = false;
                        SmtpServer.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                    {
                        SmtpServer.UseDefaultCredentials = true;
                    }

                    // The notifier's own to_addr wins over the config recipient when it is not
                    // blank.
                    to_user_addr = smtpc.user_to;
                    if (to_addr.Trim() != "")
                    {
                        to_user_addr = to_addr;
                    }

                    mail.From = new MailAddress(smtpc.user_from);
                    List<string> ret_emails=null;
                    base_utils.extract_to_list(to_user_addr, out ret_emails);

                    for (int i = 0; i < ret_emails.Count; i++)
                    {
                        mail.To.Add(new MailAddress(ret_emails[i]));
                    }
                    mail.Subject = "SVK_Client_notification";
                    if (to_subj.Trim() != "")
                    {
                        mail.Subject = to_subj;
                    }
                    // body_text is a local copy of the caller's string, so appending the timestamp
                    // does not change what the caller holds.
                    body_text += "\r\n\r\nДата формирования уведомления: " + DateTime.Now.ToString();
                    mail.Body = "";
                    // These greetings name 440-П (ЕНС) for the 440 subtypes and mention СМЭВ for
                    // outgoing 311; any other subtype leaves the greeting empty.
                    if (not_sub_type == RCNotifyFnsType.NOTIFY_FNS_440_OUT_ERR)
                    {
                        mail.Body = "Уважаемый сотрудник банка, данное уведомление сформировано в результате проверки исходящих файлов " +
                                      " на отправку по положению 440-П (ЕНС).\r\n";
                    }
                    if (not_sub_type == RCNotifyFnsType.NOTIFY_FNS_440_IN_ERR)
                    {
                        mail.Body = "Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки принятых файлов " +
                                      " по положению 440-П (ЕНС).\r\n";
                    }

                    if (not_sub_type == RCNotifyFnsType.NOTIFY_FNS_311_OUT_ERR)
                    {
                        mail.Body = "Уважаемый сотрудник банка, данное уведомление сформировано в результате проверки исходящих файлов " +
                                      " на отправку по положению 311-П (в том числе СМЭВ).\r\n";
                    }
                    if (not_sub_type == RCNotifyFnsType.NOTIFY_FNS_311_IN_ERR)
                    {
                        mail.Body = "Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки принятых файлов " +
                                      " по положению 311-П.\r\n";
                    }

                    mail.Body += body_text;
                    mail.BodyEncoding = System.Text.Encoding.UTF8;
                    mail.SubjectEncoding = System.Text.Encoding.UTF8;

                    String note_short_str = "На адрес(а) " + to_user_addr + " направлено уведомление \"" + sub_type_to_str(this.not_sub_type) + "\"";

                    // Built before Send so a failed attempt can be queued with the finished body.
                    q_iface = new RCSendMail(mail.Body, to_subj, to_user_addr, note_short_str, name, smtpc);

                    SmtpServer.Send(mail);
                    was_ok = true;


                    SmtpServer.Dispose();
                    //если дошло дотуда - значит на отправку дошло
                    REvent qe = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, note_short_str, note_short_str + "\r\n" + event_info_text);
                    qe.log();

                }
                catch (SystemException SysEx)
                {
                    // Wrapped and swallowed; the was_ok check below decides between success and
                    // retry.
                    RexBaseException ane = new RexBaseException(SysEx);
                }
                catch (Exception ee)
                {
                    RexBaseException ane = new RexBaseException(ee.Message, ee.Message, true);
                }


                //если глюкнулось - надо добавить в список и попробовать на следующей час-квант
                if (!was_ok)
                {

                    // The queued RCSendMail carries the same body, subject and recipients as the
                    // failed attempt.
                    RCSendMail.add_global_queue(q_iface);
                    REvent qe = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + this.name + "' пользователю " + to_user_addr, "");
                    qe.log();
                }
            }





        }


        //отправка на почтовый ящик сообщения о неудачном разборе/обработке входного транспортного архива
        //long_f_names - имена файлов с полным путем, котоырые были перенесены в папку битых по формату
        public void try_send_notify_on_error(string body_text,string event_info_text, RCSmtpNoterConfig smtpc,List<string> long_f_names=null)
        {
            // Reports a transport archive that could not be parsed or processed. The flow matches
            // the other error senders, but the caller supplies the body, and the 440 greetings
            // name 440-П, ЕНС and 6952-у together.
            bool was_ok = false;
            

            if (smtpc.noter_on )
            {
                RCSendMail q_iface=null;
                String to_user_addr = "";
              

                try
                {

                    MailMessage mail = new MailMessage();
                    SmtpClient SmtpServer = new SmtpClient();
                    SmtpServer.Port = smtpc.smtp_port;
                    SmtpServer.EnableSsl = smtpc.enable_ssl;
                    SmtpServer.Host = smtpc.smtp_host;
                
                    SmtpServer.Timeout = smtpc.time_out_ms;
                    SmtpServer.DeliveryMethod = SmtpDeliveryMethod.Network;
                    // The same credential rule as elsewhere: explicit login when one is
                    // configured, otherwise default credentials.
                    if (smtpc.user_name_login.Trim() != "")
                    {
                        SmtpServer.UseDefaultCredentials = false;
                        SmtpServer.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                    {
                        SmtpServer.UseDefaultCredentials = true;
                    }

                    to_user_addr = smtpc.user_to;
                    if (to_addr.Trim() != "")
                    {
                        to_user_addr = to_addr;
                    }

                    mail.From = new MailAddress(smtpc.user_from);
                    List<string> ret_emails=null;
                    // Each address returned by extract_to_list becomes a separate To entry.
                    base_utils.extract_to_list(to_user_addr, out ret_emails);
                
                    for(int i =0; i<ret_emails.Count;i++)
                    {
                        mail.To.Add(new MailAddress(ret_emails[i]));
                    }
                    mail.Subject = "SVK_Client_notification";
                    if (to_subj.Trim() != "")
                    {
                        mail.Subject = to_subj;
                    }
                    // The timestamp and the moved-files note are added to body_text before the
                    // greeting is put in front of it, so they always end up after the caller's
                    // text.
                    body_text+="\r\n\r\nДата формирования уведомления: "+DateTime.Now.ToString();
                    // A null list means a single input file. Otherwise each full path is cut to
                    // its file name; a list with one path ending in a.xml prints "   a.xml" on its
                    // own line.
                    if(long_f_names==null)
                    {
                        body_text+="\r\nВходной файл перенесен в папку ошибочных и исключен из дальнейшей обработки";
                    }
                    else
                    {
                        body_text+="\r\nСписок файлов, которые были исключены из дальнейшей обработки и перенесены в раздел ошибочных:";
                        for(int i =0;i<long_f_names.Count;i++)
                        {
                            body_text+="\r\n   "+Path.GetFileName(long_f_names[i]);
                        }

                    }
                    mail.Body = "";
                    // Subtype-dependent greeting; summary subtypes get no greeting line.
                    if (not_sub_type == RCNotifyFnsType.NOTIFY_FNS_440_OUT_ERR)
                    {
                        mail.Body = "Уважаемый сотрудник банка, данное уведомление сформировано в результате проверки исходящих файлов "+
                             "на отправку по положениям 440-П, ЕНС, 6952-у.\r\n";
                    }
                    if(not_sub_type== RCNotifyFnsType.NOTIFY_FNS_440_IN_ERR)
                    {
                        mail.Body = "Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки принятых файлов "+
                             "по положениям 440-П, ЕНС, 6952-у.\r\n";
                    }
                    if (not_sub_type == RCNotifyFnsType.NOTIFY_FNS_311_OUT_ERR)
                    {
                        mail.Body = "Уважаемый сотрудник банка, данное уведомление сформировано в результате проверки исходящих файлов " +
                                      " на отправку по положению 311-П.\r\n";
                    }
                    if (not_sub_type == RCNotifyFnsType.NOTIFY_FNS_311_IN_ERR)
                    {
                        mail.Body = "Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки принятых файлов " +
                                      " по положению 311-П.\r\n";
                    }

                    mail.Body += body_text;
                    mail.BodyEncoding = System.Text.Encoding.UTF8;
                    mail.SubjectEncoding = System.Text.Encoding.UTF8;

                    String note_short_str = "На адрес(а) " + to_user_addr + " направлено уведомление \"" + sub_type_to_str(this.not_sub_type) + "\"";

                    // The retry object is created from the finished body before the network call.
                    q_iface= new RCSendMail(mail.Body,to_subj,to_user_addr,note_short_str,name,smtpc);

                    SmtpServer.Send(mail);
                    was_ok=true;
                  

                    SmtpServer.Dispose();
                    //если дошло дотуда - значит на отправку дошло
                    REvent qe = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER,note_short_str, note_short_str + "\r\n" + event_info_text);
                    qe.log();

                }
                catch(SystemException SysEx)
				{
                // SystemException errors are wrapped whole; any other exception below is wrapped
                // by message only.
                RexBaseException ane=new RexBaseException(SysEx);
				}
                catch (Exception ee)
                 {
                    RexBaseException ane=new RexBaseException(ee.Message,ee.Message,true);
                 }


                //если глюкнулось - надо добавить в список и попробовать на следующей час-квант
                if (!was_ok)
                {
                 
                        // A failed send is queued for another attempt and logged as a warning with
                        // the recipients.
                        RCSendMail.add_global_queue(q_iface);
                    REvent qe = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + this.name + "' пользователю "+to_user_addr, "");
                    qe.log();
                }
            }

            


        }


        //обработать отправку нотификации по исходящим транпортным файлам
        public void try_send_out_stat_notifyes(List<Fns311440NoteInfoOut_Stat> final_out_archs,
            List<Fns311440NoteInfoOut_ErrStat> final_out_errors, RCSmtpNoterConfig smtpc,List<Fns311440NoteInfoOut_Stat> waiting_data = null)
        {
            // Builds one summary of outgoing packages: a count header, one line per package with
            // channel, creation time, file count and receipt status, optional file lists, then
            // either the error list or an overall status, then packages still waiting for
            // receipts, and last a greeting naming the regulations actually used.
            bool was_ok = false;

            if (!smtpc.noter_on)
            {
                return;
            }

            // Nothing is sent when there are neither new packages nor errors, even if waiting_data
            // has entries, so the waiting block only appears alongside a real report.
            if (final_out_archs.Count == 0 && final_out_errors.Count == 0)
            {
                return;
            }

            // o440_cnt counts packages sent without СМЭВ (is_smev_sended false) and smev_cnt those
            // sent with it; together they pick the regulation names in the greeting.
            int o440_cnt=0;
            int smev_cnt=0;

            // vol_name is the plain label, vol_2name the default greeting label and vol_3name the
            // СМЭВ label. For 440 summaries vol_3name starts empty and collects ЕНС and/or 6952-у
            // below; for 311 summaries it is fixed at 311-П(СМЭВ). Any other subtype leaves all
            // three empty.
            string vol_name="";
            string vol_2name="";
            string vol_3name="";

            if(not_sub_type==RCNotifyFnsType.NOTIFY_FNS_440_OUT_SUMMARY) 
            {
                vol_name="440-П";
                vol_2name="440-П/ЕНС/6952-у";
            }
            else
                if(not_sub_type==RCNotifyFnsType.NOTIFY_FNS_311_OUT_SUMMARY)
                {
                    vol_name="311-П";
                    vol_2name="311-П";
                    vol_3name="311-П(СМЭВ)";
                }
            
  
            string to_user_addr = "";
            RCSendMail q_iface = null;


            try
            {

                // Mail client and recipients are prepared the same way as in the error senders.
                MailMessage mail = new MailMessage();
                SmtpClient SmtpServer = new SmtpClient();
                SmtpServer.Port = smtpc.smtp_port;
                SmtpServer.EnableSsl = smtpc.enable_ssl;
                SmtpServer.Host = smtpc.smtp_host;

                SmtpServer.Timeout = smtpc.time_out_ms;
                SmtpServer.DeliveryMethod = SmtpDeliveryMethod.Network;
                if (smtpc.user_name_login.Trim() != "")
                {
                    SmtpServer.UseDefaultCredentials = false;
                    SmtpServer.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                }
                else
                {
                    SmtpServer.UseDefaultCredentials = true;
                }

                to_user_addr = smtpc.user_to;
                if (to_addr.Trim() != "")
                {
                    to_user_addr = to_addr;
                }

                mail.From = new MailAddress(smtpc.user_from);
                List<string> ret_emails=null;
                base_utils.extract_to_list(to_user_addr, out ret_emails);
                for (int i = 0; i < ret_emails.Count; i++)
                {
                    mail.To.Add(new MailAddress(ret_emails[i]));
                }
                mail.Subject = "SVK_Client_notification";
                if (to_subj.Trim() != "")
                {
                    mail.Subject = to_subj;
                }
                string prep_err_txt = "";

                // T_c counts packages and T_len sums their file counts. was_440 and was_311 depend
                // only on not_sub_type but are set inside the loop, so with an empty
                // final_out_archs both stay false.
                int T_c=final_out_archs.Count;
                int T_len=0;
                bool was_440=false;
                bool was_311=false;
                for(int i =0;i<final_out_archs.Count;i++)
                {
                    if(not_sub_type==RCNotifyFnsType.NOTIFY_FNS_440_OUT_SUMMARY) was_440=true;
                    else
                    if(not_sub_type==RCNotifyFnsType.NOTIFY_FNS_311_OUT_SUMMARY) was_311=true;
                    T_len+=final_out_archs[i].get_f_count;
                }
                // all_kvit_precess_ok turns false when any package has no receipt yet
                // (initial_kvit_update_time still MinValue) or a negative one, and has_neg_kvits
                // only in the second case. all_without_kvits stays true unless the clean banner is
                // written, and it decides whether the closing dashed rule appears.
                bool all_kvit_precess_ok=true;
                bool has_neg_kvits=false;

                 bool all_without_kvits=true;

                // With T_len 0 no package lines are written, even when packages with zero files
                // exist. Packages with 2 and 3 files give "5 файлов в 2 пакетах:"; a count of
                // exactly 1 uses the singular forms файл and пакете.
                if (T_len > 0)
                {
                    if (T_len == 1)
                    {
                        prep_err_txt += "Обработано и сформировано к отправке " + T_len.ToString() + " файл в ";
                    }
                    else
                    {
                        prep_err_txt += "Обработано и сформировано к отправке " + T_len.ToString() + " файлов в ";
                    }
                    prep_err_txt+=T_c.ToString();

                    if (T_c == 1)
                    {
                        prep_err_txt += " пакете:\r\n";
                    }
                    else
                    {
                        prep_err_txt += " пакетах:\r\n";
                    }

                    for (int i = 0; i < final_out_archs.Count; i++)
                    {
                        prep_err_txt += "    ";
                        // A receipt counts as negative only once its time is set; a package with
                        // no receipt time is not negative, but it still blocks the clean banner.
                        if(!final_out_archs[i].is_kvit_ok&&final_out_archs[i].initial_kvit_update_time!=DateTime.MinValue)
                        {
                            has_neg_kvits=true;
                            all_kvit_precess_ok=false;
                        }
                        if(final_out_archs[i].initial_kvit_update_time==DateTime.MinValue) all_kvit_precess_ok=false;

                        prep_err_txt += final_out_archs[i].tr_f_name;

                       
                        // For 440, СМЭВ packages are labelled 6952-у or ЕНС depending on
                        // is_smev_sended_6952, other packages 440-П. For 311 the label is СМЭВ or
                        // 311-П, plus an ФНС or СФР suffix when is_smev_fns or is_smev_sfr holds.
                        if (was_440)
                        {
                            if (final_out_archs[i].is_smev_sended)
                            {
                                if(final_out_archs[i].is_smev_sended_6952()) 
                                {
                                    prep_err_txt += ", 6952-у";
                                }
                                else
                                {
                                    prep_err_txt += ", ЕНС";
                                }
                             }
                            else
                            {
                                prep_err_txt += ", 440-П";
                            }

                           
                        }
                        else
                        if(was_311)
                        {
                            if(final_out_archs[i].is_smev_sended)
                            {
                                prep_err_txt+=", СМЭВ";
                            }
                            else
                            {
                                prep_err_txt+=", 311-П";
                            }

                            if(final_out_archs[i].is_smev_fns())
                            {
                                prep_err_txt+=" ФНС";
                            }
                            else
                            if(final_out_archs[i].is_smev_sfr())
                            {
                                prep_err_txt+=" СФР";
                            }

                        }

                        // Appends the creation time in dd.MM.yyyy HH:mm form, a dash and the file
                        // count with шт. inside parentheses.
                        prep_err_txt+=" ("+
                            final_out_archs[i].t_create.ToString("dd.MM.yyyy HH:mm - ")+final_out_archs[i].get_f_count+" шт.) ";



                        // In 440 mode vol_3name collects each distinct СМЭВ label once,
                        // comma-separated, in first-seen order; a 6952-у package followed by an
                        // ЕНС package gives "6952-у, ЕНС". The Contains checks keep repeats out.
                        if (final_out_archs[i].is_smev_sended)
                        {
                            smev_cnt++;

                            if (was_440)
                            {
                                if(final_out_archs[i].is_smev_sended_6952()) 
                                {
                                    if(!vol_3name.Contains("6952-у"))
                                    {
                                        if(vol_3name!="") vol_3name+=", ";
                                        vol_3name+="6952-у";
                                    }
                                }
                                else
                                {
                                    if(!vol_3name.Contains("ЕНС"))
                                    {
                                        if(vol_3name!="") vol_3name+=", ";
                                        vol_3name+="ЕНС";
                                    }
                                }
                             }
                        }
                        else
                        {

                            o440_cnt++;
                        }

                        // Packages where is_smev_sended_zip_through holds get no receipt status.
                        // Others show get_kvit_result, or a no-receipts note when it is empty.
                        if(!final_out_archs[i].is_smev_sended_zip_through())
                        {
	                        if(final_out_archs[i].get_kvit_result()!="") 
	                        {
	                            prep_err_txt+=" - результат обработки: "+final_out_archs[i].get_kvit_result();
                            }
	                        else
	                        {
	                            prep_err_txt+=" - квитанций/подтверждений не поступало...";
                            }
                        }

                          //открыть список файлов/квитанций
                        if (!show_file_list)
                        {
                            prep_err_txt += ";";
                        }
                        prep_err_txt+="\r\n";

                        if (show_file_list)
                        {
                            prep_err_txt += "    Список файлов:\r\n";
                            for (int j = 0; j < final_out_archs[i].get_file_names.Count; j++)
                            {
                                prep_err_txt += "      " + (j + 1).ToString() + ") " + final_out_archs[i].get_file_names[j] + "\r\n";
                            }
                        }


                    }
                }

                // When errors exist they replace the overall status: neither the clean banner nor
                // the negative-receipt warning is written, and all_without_kvits stays true, so
                // the dashed rule is added.
                if (final_out_errors.Count > 0)
                {
                    prep_err_txt += "\r\nВ процессе обработки файлов на отправку обнаружены ошибки:\r\n";
                    for (int i = 0; i < final_out_errors.Count; i++)
                    {

                        prep_err_txt += "\r\n      " + (i + 1).ToString();
                        prep_err_txt += ") ";
                        prep_err_txt += final_out_errors[i].short_err_txt;
                        prep_err_txt += "\r\n";
                        // A single file name takes precedence over a file group. A group prints
                        // one name per line with a comma after each but the last, which ends with
                        // a period; an error with neither gets only its text.
                        if (final_out_errors[i].short_f_name != "")
                        {
                            prep_err_txt += "   для файла - ";
                            prep_err_txt += final_out_errors[i].short_f_name;
                            prep_err_txt += "\r\n";
                        }
                        else
                            if (final_out_errors[i].all_f_group != null && final_out_errors[i].all_f_group.Count > 0)
                            {
                                prep_err_txt += "   для группы файлов:";
                                for (int j = 0; j < final_out_errors[i].all_f_group.Count; j++)
                                {
                                    if (j > 0) prep_err_txt += "\r\n   ";
                                    prep_err_txt += final_out_errors[i].all_f_group[j];
                                    if (j < final_out_errors[i].all_f_group.Count - 1)
                                    {
                                        prep_err_txt += ",";
                                    }
                                    else
                                    {
                                        prep_err_txt += ".";
                                    }
                                }
                                prep_err_txt += "\r\n";
                            }

                    }
                
                
                }
                else
                {
                    // Without errors the clean banner appears only when every package has a
                    // positive receipt. Otherwise a warning appears only if some receipt is
                    // negative, and receipts that are merely pending add nothing. T_len 0 reports
                    // that no files were formed.
                    if (T_len > 0)
                    {
                        if(all_kvit_precess_ok)
                        {
                            prep_err_txt+="====================== Без ошибок ======================\r\n";
                            all_without_kvits=false;
                        }
                        else
                        {
                            //сигнал - надо бы сообщить об отрицательных квитанциях
                            if(has_neg_kvits)
                            {
                                prep_err_txt += "\r\nПо отправленным пакетам имеются отрицательные подтверждения!\r\n";
                            }
                        }

                    }
                    else
                    {
                        prep_err_txt+="\r\nФайлы на отправку не были сформированы!\r\n";
                    }

                } //нет ошибок сбора отчета о пакетах на отправку

                //доп блок - ждем квитанций
                if(waiting_data!=null&&waiting_data.Count>0)
                {
                    prep_err_txt+="\r\nПомимо этого, на данный момент ранее сформированные пакеты находятся в стадии ожидания подтверждения/квитанции:\r\n";
                    // Groups consecutive waiting_data entries by sess_id, so one session's entries
                    // must be adjacent to be counted together. A group line is written when the
                    // session changes and once after the loop. For example, s1 with 2 files, s1
                    // with 3 files, then s2 with 0 files prints one line with 2 packages and 5
                    // files; the s2 group has no package with files and is not printed.
                    string last_sess_id="";
                    int tek_f_c=0;
                    int tek_f_count=0;

                    DateTime cr_time= DateTime.MinValue;

                    string str_of_t_type=vol_name;
                    string str_of_t_type2="";


                    for(int i =0;i<waiting_data.Count;i++)
                    {
                        // The i > 0 guard keeps the first entry from flushing an empty group that
                        // never started.
                        if (waiting_data[i].sess_id != last_sess_id && i > 0)
                        {
                            if (tek_f_c > 0)
                            {
                                prep_err_txt += "    cформировано в " + cr_time.ToString("dd.MM.yyyy HH:mm") 
                                    + " (" + str_of_t_type + ") - " + tek_f_c.ToString() + " пакетов (" + tek_f_count.ToString() + " файлов)\r\n";
                            }
                            tek_f_c = 0;
                            tek_f_count = 0;
                        }

                        // cr_time and the type label are overwritten on every entry, so a group
                        // line shows the values of that group's last entry.
                        cr_time = waiting_data[i].t_create;
                        // Entries with zero files add to neither count, so a group made only of
                        // such entries is never printed.
                        if (waiting_data[i].get_f_count > 0) tek_f_c++;
                        tek_f_count += waiting_data[i].get_f_count;

                        last_sess_id = waiting_data[i].sess_id;

                        // A СМЭВ entry is labelled ЕНС or 6952-у in 440 mode and vol_3name
                        // otherwise, and in 311 mode it gets the ФНС or СФР suffix; entries sent
                        // without СМЭВ use vol_name. The label is set after the flush check above,
                        // so it reaches the line of the group this entry belongs to.
                        if(waiting_data[i].is_smev_sended)
                        {
                            if(waiting_data[i].is_smev_fns())
                            {
                                str_of_t_type2=" ФНС";
                            }
                            else
                            if(waiting_data[i].is_smev_sfr())
                            {
                                str_of_t_type2=" СФР";
                            }
                            else str_of_t_type2="";

                            if(was_440)
                            {
                                if(waiting_data[i].is_smev_sended_6952()) 
                                {
                                        str_of_t_type="6952-у";
                                }
                                else
                                {
                                   str_of_t_type="ЕНС";
                                }
                            }
                            else str_of_t_type=vol_3name;

                            if(was_311)
                            {
                                str_of_t_type+=str_of_t_type2;
                            }
                        }
                        else
                        {
                            str_of_t_type=vol_name;
                        }

                    }
                    // Writes the last group, which no session change closed inside the loop.
                    if (tek_f_c > 0)
                    {
                        prep_err_txt += "    cформировано в " + cr_time.ToString("dd.MM.yyyy HH:mm") 
                            + " (" + str_of_t_type + ") - " + tek_f_c.ToString() + " пакетов (" + tek_f_count.ToString() + " файлов)\r\n";
                    }
                }

                // Adds the dashed rule only when the clean banner was not written.
                if(all_without_kvits)
                {
                    prep_err_txt += "--------------------------------------------------------------------------------------\r\n";
                }

                prep_err_txt+="Дата формирования уведомления: "+DateTime.Now.ToString();

                mail.Body = "";
                // The greeting label is vol_2name by default, vol_name plus vol_3name when both
                // plain and СМЭВ packages were sent, and vol_3name alone when every package went
                // through СМЭВ. A 440 summary with one plain and one ЕНС package gives "440-П,
                // ЕНС"; a 311 summary with only СМЭВ packages gives "311-П(СМЭВ)".
                string used_volumes=vol_2name;
                if(o440_cnt>0&&smev_cnt>0)
                {
                    used_volumes=vol_name+", "+vol_3name;
                }
                else if(smev_cnt>0)
                {
                    used_volumes=vol_3name;
                }

                mail.Body = "Уважаемый сотрудник банка, данное уведомление сформировано по результатам отправки файлов по регламенту "+ used_volumes +":\r\n";
                mail.Body += prep_err_txt;
                mail.BodyEncoding = System.Text.Encoding.UTF8;
                mail.SubjectEncoding = System.Text.Encoding.UTF8;

                String note_short_str = "На адрес(а) " + to_user_addr + " направлено уведомление \"" + sub_type_to_str(this.not_sub_type) + "\"";

                // Built before Send so a failed attempt can be queued with the whole summary.
                q_iface = new RCSendMail(mail.Body, to_subj, to_user_addr, note_short_str, name, smtpc);

                SmtpServer.Send(mail);
                was_ok = true;


                SmtpServer.Dispose();
                //если дошло дотуда - значит на отправку дошло
                REvent qe = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, note_short_str, "");
                qe.log();

            }
            catch (SystemException SysEx)
            {
                RexBaseException ane = new RexBaseException(SysEx);
            }
            catch (Exception ee)
            {
                RexBaseException ane = new RexBaseException(ee.Message, ee.Message, true);
            }


            //если глюкнулось - надо добавить в список и попробовать на следующей час-квант
            if (!was_ok)
            {

                // On failure the summary is queued and a system warning is logged; the lists
                // passed in are not touched again.
                RCSendMail.add_global_queue(q_iface);
                REvent qe = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + this.name + "' пользователю " + to_user_addr, "");
                qe.log();
            }
        }

        //обработать отправку нотификации по входным транпортным файлам
        //входные данные: список подходящих квитанций от ФНС, список служебных сообщений от ФНС, список битых обработанных архивов, предупреждения
        public void try_send_incoming_stat_notifyes(List<Fns311440NoteInfoIn_Stat> arch_info,
            List<Fns311440NoteInfoIn_KvitStat> kvits_info, List<Fns311440NoteInfoIn_WarnMsg> warns_info,
            RCSmtpNoterConfig smtpc)
        {
            // Builds one summary of received material: an overall file count, sections for ФНС,
            // СФР(СМЭВ), СФР and ПФР packages, ЦБ messages, ЦБ receipts, unmatched ФНС receipts,
            // unrecognised files and warnings, then a closing timestamp. It edits kvits_info in
            // place, so the caller's list loses suppressed entries and every is_from_fns receipt.
            bool was_ok = false;
            //явно замаплируем квитанции для входных архивов - выведем их отдельным списком


            

            if (!smtpc.noter_on)
            {
                return;
            }

            // Walks backwards so RemoveAt cannot shift items not yet checked; when the flag is
            // set, receipts already shown with outgoing info are dropped.
            if(supress_kvit_cb_for_incoming)
            {
                for (int i = kvits_info.Count - 1; i >= 0; i--)
                {
                    if (kvits_info[i].was_outgoing_info_printed)
                    {
                        kvits_info.RemoveAt(i);
                    }
                }
            }

            // Checked after suppression, so a batch made only of already-reported receipts sends
            // nothing.
            if (arch_info.Count == 0 && kvits_info.Count == 0 && warns_info.Count==0) return;
          
            // ФНС receipts move to incoming_kvits, and i-- revisits the index the next item slid
            // into. With [fns, fns, cb] both fns items move and kvits_info ends as [cb].
            List<Fns311440NoteInfoIn_KvitStat> incoming_kvits = new List<Fns311440NoteInfoIn_KvitStat>();
            for (int i = 0; i < kvits_info.Count; i++)
            {
                if (kvits_info[i].is_from_fns)
                {
                    incoming_kvits.Add(kvits_info[i]);
                    kvits_info.RemoveAt(i);
                    i--;
                }
            }

            string to_user_addr = "";
            RCSendMail q_iface = null;


            try
            {

                MailMessage mail = new MailMessage();
                SmtpClient SmtpServer = new SmtpClient();
                SmtpServer.Port = smtpc.smtp_port;
                SmtpServer.EnableSsl = smtpc.enable_ssl;
                SmtpServer.Host = smtpc.smtp_host;

                SmtpServer.Timeout = smtpc.time_out_ms;
                SmtpServer.DeliveryMethod = SmtpDeliveryMethod.Network;
                if (smtpc.user_name_login.Trim() != "")
                {
                    SmtpServer.UseDefaultCredentials = false;
                    SmtpServer.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                }
                else
                {
                    SmtpServer.UseDefaultCredentials = true;
                }

                to_user_addr = smtpc.user_to;
                if (to_addr.Trim() != "")
                {
                    to_user_addr = to_addr;
                }

                mail.From = new MailAddress(smtpc.user_from);
                List<string> ret_emails=null;
                base_utils.extract_to_list(to_user_addr, out ret_emails);
                for (int i = 0; i < ret_emails.Count; i++)
                {
                    mail.To.Add(new MailAddress(ret_emails[i]));
                }
                mail.Subject = "SVK_Client_notification";
                if (to_subj.Trim() != "")
                {
                    mail.Subject = to_subj;
                }
                string prep_err_txt = "";


                //сводка по архивам
                bool show_error_txt = false;

                // Each archive falls into the first matching category in the order fns, sfr, fss,
                // pfr, ЦБ message, other, and T_c counts only the first four. The document and
                // service-message counts T_0301_c and T_0341_c are summed over every archive
                // whatever its category; T_smev_c counts fns and sfr archives in СМЭВ mode.
                int T_c = 0;
                int T_440_c=0;
                int T_100_c=0;
                int T_rdss_c=0;
                int T_pfr_c = 0;
                int T_smev_c = 0;
                int T_smev2_c=0;
                int T_0341_c=0;
                int T_0301_c=0;
                int T_other_c = 0;
                for (int i = 0; i < arch_info.Count; i++)
                {
                    // Any archive with errors adds, near the end, a note that separate notices
                    // were made for those errors.
                    if(arch_info[i].err_count>0) show_error_txt=true;
                    T_0301_c+=arch_info[i].get_ed_count;
                    T_0341_c+=arch_info[i].get_sd_count;
                    if (arch_info[i].is_arch_fns_type)
                    {
                        T_c++;
                        T_440_c++;
                        if(arch_info[i].is_smev_mode)
                        {
                            T_smev_c++;
                        }

                    }
                    else
                        if(arch_info[i].is_arch_sfr_type)
                        {
                            T_c++;
                            T_smev2_c++;
                            if(arch_info[i].is_smev_mode)
                            {
                                T_smev_c++;
                            }
                        }
                        else
                            if (arch_info[i].is_arch_fss_type)
                            {
                                T_c++;
                                T_100_c++;
                            }
                            else
                                if (arch_info[i].is_arch_pfr_type)
                                {
                                    T_c++;
                                    T_pfr_c++;
                                }
                                else
                                    if (arch_info[i].is_kvit_cb_type)
                                    {
                                        T_rdss_c++;
                                    }
                                    else
                                    {
                                        T_other_c++;
                                    }

                }


                // r_cnt numbers the packages and is reset to 1 at the start of each section.
                int r_cnt=1;

                // split_pkt is true when all counted packages share one category, so the header
                // can name it. With 2 ФНС and 1 ПФР packages no count equals T_c=3 and the header
                // says ФОИВ. When T_c is 0 every count equals it, so split_pkt is true but vol_now
                // stays ФОИВ.
                bool split_pkt=false;
                if(T_c==T_440_c||T_c==T_100_c||T_c==T_pfr_c||T_c==T_smev2_c)
                {
                    split_pkt=true;
                }




                if (arch_info.Count > 0)
                {
                    if(split_pkt)
                    {
                        // Later checks override earlier ones; in split mode at most one count is
                        // non-zero, so the order only matters when T_c is 0.
                        string vol_now="ФОИВ";
                        if(T_440_c>0) vol_now="ФНС";
                        if(T_100_c>0)vol_now="СФР";
                        if(T_pfr_c>0)vol_now="ПФР";

                        if(T_smev2_c>0)vol_now="СФР(СМЭВ)";

                        prep_err_txt += "\r\n";
                        // The header adds both document kinds; the Из них breakdown follows only
                        // when that sum is above zero.
                        prep_err_txt+="Всего успешно обработано файлов ("+vol_now+") - "+(T_0301_c+T_0341_c).ToString();
                        prep_err_txt+= " в " + T_c.ToString() + " пакетах.";
                        if(T_0301_c+T_0341_c==0)
                        {
                            prep_err_txt += "\r\n";
                        }
                        else
                        {
                            prep_err_txt += " Из них:\r\n";
                        }
                     
                    }
                    else
                    {
                        prep_err_txt += "\r\n";
                        prep_err_txt +="Всего успешно обработано файлов (ФОИВ) - " + (T_0301_c + T_0341_c).ToString();
                        prep_err_txt += " в " + T_c.ToString() + " пакетах.";
                        if(T_0301_c+T_0341_c==0)
                        {
                            prep_err_txt += "\r\n";
                        }
                        else
                        {
                            prep_err_txt += " Из них:\r\n";
                        }
                    }

                    if(T_0301_c+T_0341_c>0)
                    {
                        prep_err_txt += "     электронных документов - " + T_0301_c.ToString() + " шт.\r\n";
                        prep_err_txt += "     служебных сообщений - " + T_0341_c.ToString() + " шт.\r\n";
                    }
                }


                // ФНС section: one numbered entry per is_arch_fns_type archive, with its counts,
                // optional file list, matched receipts and status banner.
                if (T_440_c > 0)
                {
                    prep_err_txt += "\r\n";
                    r_cnt = 1;
                    if (T_440_c == 1)
                    {
                        prep_err_txt += "Получен и обработан 1 пакет ФНС:\r\n";
                    }
                    else
                    {
                        prep_err_txt += "Получено и обработано " + T_440_c.ToString() + " пакета(ов) ФНС:\r\n";
                    }
                    for (int i = 0; i < arch_info.Count; i++)
                    {
                        if (arch_info[i].is_arch_fns_type)
                        {
                            string man_list_str = "";
                            // The list count is appended only when positive; ToShortTimeString
                            // prints only the time of day in the current culture.
                            if(arch_info[i].arch_list_f_count>0)
                            {
                                man_list_str=", файлов по списку - "+arch_info[i].arch_list_f_count.ToString();
                            }
                            prep_err_txt += "\r\n" + r_cnt++.ToString() + ".  " + arch_info[i].tr_f_name 
                                + " ("+arch_info[i].t_create.ToShortTimeString()
                                +man_list_str+")";

                            if(arch_info[i].is_smev_mode)
                            {
                                prep_err_txt+=" - получен через СМЭВ";
                            }

                            prep_err_txt+=":\r\n";

                            if(arch_info[i].get_ed_count>0)
                            {
                                prep_err_txt+="         файлов эл.документов - "+
                                    arch_info[i].get_ed_count.ToString()+"\r\n";
                            }

                            if(arch_info[i].get_sd_count>0)
                            {
                                prep_err_txt+="         файлов служ.сообщений - "+
                                    arch_info[i].get_sd_count.ToString()+"\r\n";
                            }


                            //отключаемый список
                            if (show_file_list)
                            {
                                // With file lists on, an archive without successfully processed
                                // files says so instead of printing an empty list.
                                if(arch_info[i].get_file_names.Count==0)
                                {
                                    prep_err_txt+="    Успешно обработанных файлов - НЕТ.\r\n";
                                }
                                else
                                {
                                    prep_err_txt+="    Список файлов:\r\n";
                                
	                                for (int j = 0; j < arch_info[i].get_file_names.Count; j++)
	                                {
	                                    prep_err_txt += "      " + (j + 1).ToString() + ") " + arch_info[i].get_file_names[j] + "\r\n";
	                                }
                                }

                            }
                            // Receipts whose att_f_name equals this archive's tr_f_name, ignoring
                            // case and skipping empty names, are attached here and removed from
                            // incoming_kvits. The later ФНС receipts section therefore prints only
                            // receipts that match no ФНС archive, and this matching must run
                            // before that section.
                            List<Fns311440NoteInfoIn_KvitStat> kvits_220 = new List<Fns311440NoteInfoIn_KvitStat>();
                                //пробежимся по квитам во входящих и сделаем список назначенных на это архив
                            for (int j = 0; j < incoming_kvits.Count; j++)
                            {
                                if (incoming_kvits[j].att_f_name.ToLower() == arch_info[i].tr_f_name.ToLower() && incoming_kvits[j].att_f_name != "")
                                {
                                    kvits_220.Add(incoming_kvits[j]);
                                    incoming_kvits.RemoveAt(j);
                                    j--;
                                }
                            }

                            if (kvits_220.Count > 0)
                            {
                                if (kvits_220.Count == 1)
                                {
                                    // Singular wording for one receipt; each receipt line then
                                    // shows its time, the related sent package and whether the
                                    // result was negative.
                                    prep_err_txt += "    В составе пакета обработана 1 квитанция ФНС о приеме отправленного ранее архива:\r\n";
                                }
                                else
                                {
                                    prep_err_txt += "    В составе пакета обработано " + kvits_220.Count.ToString() + " квитанций ФНС о приеме архивов:\r\n";
                                }

                                for (int j = 0; j < kvits_220.Count; j++)
                                {
                                    prep_err_txt += "       в " + kvits_220[j].t_create.ToShortTimeString() + " ";
                                    prep_err_txt += "на отправленный пакет " + kvits_220[j].related_f_name;
                                    if (kvits_220[j].is_error_kvit)
                                    {
                                        prep_err_txt += " (результат - ОТРИЦАТЕЛЬНЫЙ)\r\n";
                                    }
                                    else
                                    {
                                        prep_err_txt += " (результат - положительный)\r\n";
                                    }
                                }

                            }

                            // The warning and error banners can both appear; Без ошибок is written
                            // only when both counts are zero.
                            if(arch_info[i].warn_count>0)
                            {
                                prep_err_txt+="====================== ПРЕДУПРЕЖДЕНИЙ - "+arch_info[i].warn_count.ToString()+" ======================\r\n";
                            }
                            if(arch_info[i].err_count>0)
                            {
                                prep_err_txt+="====================== ОШИБОК - "+arch_info[i].err_count.ToString()+" ======================\r\n";
                            }
                            if(arch_info[i].warn_count==0&&arch_info[i].err_count==0)
                            {
                                prep_err_txt += "====================== Без ошибок ======================\r\n";
                            }
                        }

                    }
                }


                // СФР(СМЭВ) section for is_arch_sfr_type archives, with the same layout as the ФНС
                // section but without receipt matching.
                if (T_smev2_c > 0)
                {
                    prep_err_txt += "\r\n";
                    r_cnt = 1;
                    if (T_smev2_c == 1)
                    {
                        prep_err_txt += "Получен и обработан 1 пакет СФР(СМЭВ):\r\n";
                    }
                    else
                    {
                        prep_err_txt += "Получено и обработано " + T_smev2_c.ToString() + " пакета(ов) СФР(СМЭВ):\r\n";
                    }
                    for (int i = 0; i < arch_info.Count; i++)
                    {
                        if (arch_info[i].is_arch_sfr_type)
                        {
                            string man_list_str = "";
                            if(arch_info[i].arch_list_f_count>0)
                            {
                                man_list_str=", файлов по списку - "+arch_info[i].arch_list_f_count.ToString();
                            }
                            prep_err_txt += "\r\n" + r_cnt++.ToString() + ".  " + arch_info[i].tr_f_name 
                                + " ("+arch_info[i].t_create.ToShortTimeString()
                                +man_list_str+")";

                            if(arch_info[i].is_smev_mode)
                            {
                                prep_err_txt+=" - получен через СМЭВ";
                            }

                            prep_err_txt+=":\r\n";

                            if(arch_info[i].get_ed_count>0)
                            {
                                prep_err_txt+="         файлов эл.документов - "+
                                    arch_info[i].get_ed_count.ToString()+"\r\n";
                            }

                            if(arch_info[i].get_sd_count>0)
                            {
                                prep_err_txt+="         файлов служ.сообщений - "+
                                    arch_info[i].get_sd_count.ToString()+"\r\n";
                            }


                            //отключаемый список
                            if (show_file_list)
                            {
                                if(arch_info[i].get_file_names.Count==0)
                                {
                                    prep_err_txt+="    Успешно обработанных файлов - НЕТ.\r\n";
                                }
                                else
                                {
                                    prep_err_txt+="    Список файлов:\r\n";
                                
	                                for (int j = 0; j < arch_info[i].get_file_names.Count; j++)
	                                {
	                                    prep_err_txt += "      " + (j + 1).ToString() + ") " + arch_info[i].get_file_names[j] + "\r\n";
	                                }
                                }

                            }

                            if(arch_info[i].warn_count>0)
                            {
                                prep_err_txt+="====================== ПРЕДУПРЕЖДЕНИЙ - "+arch_info[i].warn_count.ToString()+" ======================\r\n";
                            }
                            if(arch_info[i].err_count>0)
                            {
                                prep_err_txt+="====================== ОШИБОК - "+arch_info[i].err_count.ToString()+" ======================\r\n";
                            }
                            if(arch_info[i].warn_count==0&&arch_info[i].err_count==0)
                            {
                                prep_err_txt += "====================== Без ошибок ======================\r\n";
                            }
                        }

                    }
                }



                // СФР section for is_arch_fss_type archives; it has no СМЭВ marker, and the colon
                // closes the title line directly.
                if (T_100_c > 0)
                {
                    prep_err_txt += "\r\n";
                    r_cnt = 1;
                    if (T_100_c == 1)
                    {
                        prep_err_txt += "Получен и обработан 1 пакет СФР:\r\n";
                    }
                    else
                    {
                        prep_err_txt += "Получено и обработано " + T_100_c.ToString() + " пакета(ов) СФР:\r\n";
                    }
                    for (int i = 0; i < arch_info.Count; i++)
                    {
                        if (arch_info[i].is_arch_fss_type)
                        {
                            string man_list_str = "";
                            if(arch_info[i].arch_list_f_count>0)
                            {
                                man_list_str=", файлов по списку - "+arch_info[i].arch_list_f_count.ToString();
                            }
                            prep_err_txt += "\r\n" + r_cnt++.ToString() + ".  " + arch_info[i].tr_f_name 
                                + " ("+arch_info[i].t_create.ToShortTimeString()
                                +man_list_str+"):\r\n";

                            if(arch_info[i].get_ed_count>0)
                            {
                                prep_err_txt+="         файлов эл.документов - "+
                                    arch_info[i].get_ed_count.ToString()+"\r\n";
                            }

                            if(arch_info[i].get_sd_count>0)
                            {
                                prep_err_txt+="         файлов служ.сообщений - "+
                                    arch_info[i].get_sd_count.ToString()+"\r\n";
                            }

                            //отключаемый список
                            if (show_file_list)
                            {
                                if(arch_info[i].get_file_names.Count==0)
                                {
                                    prep_err_txt+="    Успешно обработанных файлов - НЕТ.\r\n";
                                }
                                else
                                {
                                    prep_err_txt+="    Список файлов:\r\n";
                                
	                                for (int j = 0; j < arch_info[i].get_file_names.Count; j++)
	                                {
	                                    prep_err_txt += "      " + (j + 1).ToString() + ") " + arch_info[i].get_file_names[j] + "\r\n";
	                                }
                                }

                            }
                            if(arch_info[i].warn_count>0)
                            {
                                prep_err_txt+="====================== ПРЕДУПРЕЖДЕНИЙ - "+arch_info[i].warn_count.ToString()+" ======================\r\n";
                            }
                            if(arch_info[i].err_count>0)
                            {
                                prep_err_txt+="====================== ОШИБОК - "+arch_info[i].err_count.ToString()+" ======================\r\n";
                            }
                            if(arch_info[i].warn_count==0&&arch_info[i].err_count==0)
                            {
                                prep_err_txt += "====================== Без ошибок ======================\r\n";
                            }

                        }
                    }
                }

                // ПФР section for is_arch_pfr_type archives, with the same layout as the СФР
                // section.
                if (T_pfr_c > 0)
                {
                    prep_err_txt += "\r\n";
                    r_cnt = 1;
                    if (T_pfr_c == 1)
                    {
                        prep_err_txt += "Получен и обработан 1 пакет ПФР:\r\n";
                    }
                    else
                    {
                        prep_err_txt += "Получено и обработано " + T_pfr_c.ToString() + " пакета(ов) ПФР:\r\n";
                    }
                    for (int i = 0; i < arch_info.Count; i++)
                    {
                        if (arch_info[i].is_arch_pfr_type)
                        {
                            string man_list_str = "";
                            if(arch_info[i].arch_list_f_count>0)
                            {
                                man_list_str=", файлов по списку - "+arch_info[i].arch_list_f_count.ToString();
                            }
                            prep_err_txt += "\r\n" + r_cnt++.ToString() + ".  " + arch_info[i].tr_f_name 
                                + " ("+arch_info[i].t_create.ToShortTimeString()
                                +man_list_str+"):\r\n";

                            if(arch_info[i].get_ed_count>0)
                            {
                                prep_err_txt+="         файлов эл.документов - "+
                                    arch_info[i].get_ed_count.ToString()+"\r\n";
                            }

                            if(arch_info[i].get_sd_count>0)
                            {
                                prep_err_txt+="         файлов служ.сообщений - "+
                                    arch_info[i].get_sd_count.ToString()+"\r\n";
                            }

                            //отключаемый список
                            if (show_file_list)
                            {
                                if(arch_info[i].get_file_names.Count==0)
                                {
                                    prep_err_txt+="    Успешно обработанных файлов - НЕТ.\r\n";
                                }
                                else
                                {
                                    prep_err_txt+="    Список файлов:\r\n";
                                
	                                for (int j = 0; j < arch_info[i].get_file_names.Count; j++)
	                                {
	                                    prep_err_txt += "      " + (j + 1).ToString() + ") " + arch_info[i].get_file_names[j] + "\r\n";
	                                }
                                }

                            }
                            if(arch_info[i].warn_count>0)
                            {
                                prep_err_txt+="====================== ПРЕДУПРЕЖДЕНИЙ - "+arch_info[i].warn_count.ToString()+" ======================\r\n";
                            }
                            if(arch_info[i].err_count>0)
                            {
                                prep_err_txt+="====================== ОШИБОК - "+arch_info[i].err_count.ToString()+" ======================\r\n";
                            }
                            if(arch_info[i].warn_count==0&&arch_info[i].err_count==0)
                            {
                                prep_err_txt += "====================== Без ошибок ======================\r\n";
                            }


                        }
                    }
                }

                // Archives of is_kvit_cb_type are listed under a heading that calls them processed
                // with an error, whatever their own err_count; each line gives the time,
                // att_f_name and, if present, uv_kvit_fname.
                if (T_rdss_c > 0)
                {
                    prep_err_txt += "\r\n";
                    if (T_rdss_c == 1)
                    {
                        prep_err_txt += "Получено и обработано с ОШИБКОЙ 1 сообщение от ЦБ:\r\n";
                    }
                    else
                    {
                        prep_err_txt += "Получено и обработано с ОШИБКАМИ " + T_rdss_c.ToString() + " сообщений ЦБ:\r\n";
                    }
                    for (int i = 0; i < arch_info.Count; i++)
                    {
                        if (arch_info[i].is_kvit_cb_type)
                        {
                            prep_err_txt += "      в " + arch_info[i].t_create.ToShortTimeString() + " - " + arch_info[i].att_f_name;
                            if (arch_info[i].uv_kvit_fname != "")
                            {
                                prep_err_txt += ", файл квитанции " + arch_info[i].uv_kvit_fname;
                            }
                            prep_err_txt += "\r\n";

                        }
                    }
                }


                //отобьем входящие квитанции
                if (kvits_info.Count > 0)
                {
                    // By now kvits_info holds only receipts that are not from ФНС and that
                    // survived suppression.
                    prep_err_txt += "\r\n";
                    if (kvits_info.Count == 1)
                    {
                        prep_err_txt += "Получена и обработана 1 квитанция от ЦБ:\r\n";
                    }
                    else
                    {
                        prep_err_txt += "Получено и обработано " + kvits_info.Count.ToString() + " квитанций от ЦБ:\r\n";
                    }

                    for (int i = 0; i < kvits_info.Count; i++)
                    {
                        prep_err_txt += "       в " + kvits_info[i].t_create.ToShortTimeString() + " ";
                        prep_err_txt+="на отправленный пакет " + kvits_info[i].related_f_name;
                        if (kvits_info[i].is_error_kvit)
                        {
                            prep_err_txt += " (результат - ОТРИЦАТЕЛЬНЫЙ)\r\n";
                        }
                        else
                        {
                            prep_err_txt += " (результат - положительный)\r\n";
                        }
                    }

                }

                // What is left here are ФНС receipts that matched no ФНС archive above.
                if (incoming_kvits.Count > 0)
                {
                    prep_err_txt += "\r\n";
                    if (incoming_kvits.Count == 1)
                    {
                        prep_err_txt += "Получена и обработана 1 квитанция ФНС о приеме архивного файла банка:\r\n";
                    }
                    else
                    {
                        prep_err_txt += "Получено и обработано " + incoming_kvits.Count.ToString() + " квитанций ФНС о приеме архивных файлов банка:\r\n";
                    }

                    for (int i = 0; i < incoming_kvits.Count; i++)
                    {
                        prep_err_txt += "       в " + incoming_kvits[i].t_create.ToShortTimeString() + " ";
                        prep_err_txt += "на отправленный пакет " + incoming_kvits[i].related_f_name;
                        if (incoming_kvits[i].is_error_kvit)
                        {
                            prep_err_txt += " (результат - ОТРИЦАТЕЛЬНЫЙ)\r\n";
                        }
                        else
                        {
                            prep_err_txt += " (результат - положительный)\r\n";
                        }

                    }


                }

                // Lists archives that matched none of the known categories.
                if(T_other_c > 0)
                {
                    prep_err_txt += "\r\n";
                    if (T_other_c == 1)
                    {
                        prep_err_txt += "Получен и не распознан 1 файл:\r\n";
                    }
                    else
                    {
                        prep_err_txt += "Получено и не распознано " + T_other_c.ToString() + " файлов:\r\n";
                    }

                    for (int i = 0; i < arch_info.Count; i++)
                    {
                        // This condition repeats the classification above, so exactly the archives
                        // counted in T_other_c are listed; a new category must be added in both
                        // places. A non-empty tr_f_name is shown with att_f_name in parentheses.
                        if(!arch_info[i].is_kvit_cb_type&&
                            !arch_info[i].is_arch_fns_type&&!arch_info[i].is_arch_fss_type
                            &&!arch_info[i].is_arch_sfr_type&&!arch_info[i].is_arch_pfr_type)
                        {
                            prep_err_txt+="      ";
                            if(arch_info[i].tr_f_name!="")
                            {
                                prep_err_txt+=arch_info[i].tr_f_name;
                                prep_err_txt+=" ("+arch_info[i].att_f_name+")";
                            }
                            else
                            {
                                prep_err_txt+=arch_info[i].att_f_name;
                            }
                            prep_err_txt+="\r\n";
                        }
                    }

                }



                if (show_error_txt)
                {
                    prep_err_txt += "\r\n";
                    prep_err_txt+="По указаным ошибкам сформированы отдельные уведомления.\r\n";
                }

                // Warnings are numbered from 1, each on its own line after a blank line.
                if(warns_info.Count>0)
                {
                    prep_err_txt += "\r\n";
                    prep_err_txt+="По результатам обработки принятых файлов были выявлены ПРЕДУПРЕЖДЕНИЯ:\r\n";
                    for (int i = 0; i < warns_info.Count; i++)
                    {
                        prep_err_txt+="\r\n      "+(i+1).ToString();
                        prep_err_txt+=") ";
                            prep_err_txt+=warns_info[i].warn_msg;
                        prep_err_txt+="\r\n";
                    }

                }

                // Unlike the outgoing summary, the dashed rule is always written here.
                prep_err_txt += "--------------------------------------------------------------------------------------\r\n";
                prep_err_txt+="Дата формирования уведомления: "+DateTime.Now.ToString();

                mail.Body = "Уважаемый сотрудник банка, данное уведомление сформировано по результатам приема сообщений ";
                // For 440 summaries the regulation is 440-П unless СМЭВ archives exist: ЕНС when
                // T_440_c equals T_smev_c, else 440-П,ЕНС. T_smev_c also counts СФР archives in
                // СМЭВ mode, so one ФНС and one СФР archive, both in СМЭВ mode, give 440-П,ЕНС.
                // Subtypes other than the two summaries get no regulation clause.
                if(not_sub_type==RCNotifyFnsType.NOTIFY_FNS_440_IN_SUMMARY)
                {
                    string regl_str="440-П";
                    if(T_smev_c>0)
                    {
                        if(T_440_c==T_smev_c)
                        {
                            regl_str="ЕНС";
                        }
                        else
                        {
                            regl_str="440-П,ЕНС";
                        }
                    }
                    mail.Body += "по регламенту "+regl_str+":\r\n";
                }
                
                if(not_sub_type==RCNotifyFnsType.NOTIFY_FNS_311_IN_SUMMARY)
                {
                    if(T_smev_c>0)
                    {
                        mail.Body += "по регламенту 311-П (в т.ч. через СМЭВ):\r\n";
                    }
                    else
                    {
                        mail.Body += "по регламенту 311-П:\r\n";
                    }
                }
                mail.Body += prep_err_txt;
                mail.BodyEncoding = System.Text.Encoding.UTF8;
                mail.SubjectEncoding = System.Text.Encoding.UTF8;

                String note_short_str = "На адрес(а) " + to_user_addr + " направлено уведомление \"" + sub_type_to_str(this.not_sub_type) + "\"";

                // The retry object holds the finished body, so a queued retry resends exactly this
                // summary.
                q_iface = new RCSendMail(mail.Body, to_subj, to_user_addr, note_short_str, name, smtpc);

                SmtpServer.Send(mail);
                was_ok = true;


                SmtpServer.Dispose();
                //если дошло дотуда - значит на отправку дошло
                REvent qe = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, note_short_str, "");
                qe.log();

            }
            catch (SystemException SysEx)
            {
                // Wrapped and not rethrown; the receipt lists have already been changed even when
                // sending fails.
                RexBaseException ane = new RexBaseException(SysEx);
            }
            catch (Exception ee)
            {
                RexBaseException ane = new RexBaseException(ee.Message, ee.Message, true);
            }


            //если глюкнулось - надо добавить в список и попробовать на следующей час-квант
            if (!was_ok)
            {

                // On failure the prepared summary is queued and a system warning names this
                // notifier and its recipients.
                RCSendMail.add_global_queue(q_iface);
                REvent qe = new REvent(ELogLevel.UA_LOG_WARN, 
                    ELogType.UA_LOGT_SYSTEM, 
                    "Ошибка отправки email уведомления '" + this.name + "' пользователю " + to_user_addr, "");
                qe.log();
            }

        }
	}

    
}
