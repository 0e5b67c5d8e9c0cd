/*
 * Defines a watch-event type that emails staff when SMEV adapter exchange folders hold too many
 * files. check_ability reports whether the current FNS/SMEV configuration uses any CBA-mode
 * exchange folders worth watching. inspect does not scan folders itself. It reads the latest
 * events already recorded under fixed internal keys, and for each event younger than 12 hours and
 * not yet marked fired, it sends the stored text through
 * try_send_notify_on_error_smev_adapter_resp and then marks the event fired. The three check flags
 * choose which key groups are read, and get_xml_val and unpack_from_xml persist these flags
 * together with the recipient and subject overrides.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using System.Windows.Forms;

using System.Net.Mail;
using System.Net;
using ixvobex;

namespace cb_workflow
{
    public class RCWeNotify440ENS_SmevCheckAdapterOverFlowDirs : RCWeNotify
    {
        
        /// <summary>
        /// Gates the five internal-message-folder keys in inspect. It is off by default, while the
        /// other two flags default to on.
        /// </summary>
        public bool check_msg_dir_size = false;
        /// <summary>
        /// Gates the five CBA incoming-folder keys: general, 311 FNS, 311 SFR, 403 and 6952.
        /// </summary>
        public bool check_cba_in_dir_size = true;
        /// <summary>
        /// Gates the single archive incoming-folder key.
        /// </summary>
        public bool check_arch_in_dir_size = true;
        public RCWeNotify440ENS_SmevCheckAdapterOverFlowDirs(String _name, int _id): base(EnWeType.EN_WE_TYPE_440ENS_SMEV_CHECK_ADAPTER_OVERFLOW_DIRS, _id, _name)
        {
        }
        public RCWeNotify440ENS_SmevCheckAdapterOverFlowDirs(Npgsql.NpgsqlDataReader dr): base(dr)
        {           
        }
        /// <summary>
        /// The three check flags are copied here so that a clone reads the same key groups in
        /// inspect.
        /// </summary>
        public RCWeNotify440ENS_SmevCheckAdapterOverFlowDirs(RCWeNotify440ENS_SmevCheckAdapterOverFlowDirs _other): base(_other)
        {
            this.check_arch_in_dir_size = _other.check_arch_in_dir_size;
            this.check_cba_in_dir_size = _other.check_cba_in_dir_size;
            this.check_msg_dir_size = _other.check_msg_dir_size;
        }
        public override int get_tab_panel_index()
        {
            return 6;
        }
        /// <summary>
        /// Returns true as soon as one of four configuration cases holds, and false otherwise. The
        /// cases are: both 403 CBA folders are set while both archive modes are CBA; both general
        /// CBA folders are set with both archive modes CBA; a 6952 CBA outgoing folder is set with
        /// zip transfer off; or, in the SMEV 311 config, an FNS or SFR CBA outgoing folder is set
        /// with its zip mode off.
        /// </summary>
        protected override bool check_ability(PsDb db_conn)
        {
            RCFnsConfig cur_conf = (new RCLocalDbConfig(db_conn)).get_current_fns311440_config();
            // A folder path alone is not enough here, because both archive-mode tests must also
            // pass. For the incoming folder, only the entry at index 0 is tested.
            if ((cur_conf.get_smev_403_cba_xml_out_dir() != "") && (cur_conf.smev_out_arch_mode == EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_CBA) &&
                ((cur_conf.get_smev_ens403_cba_in_xml(0) != "") && (cur_conf.smev_in_arch_mode == EFns440OptArchModeSMEV.FNS_IN_ARCH_MODE_SMEV_CBA)))
                return true;
            if ((cur_conf.get_cba_xml_out_dir() != "") && (cur_conf.smev_out_arch_mode == EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_CBA) &&
                ((cur_conf.get_fns_cba_in_xml(0) != "") && (cur_conf.smev_in_arch_mode == EFns440OptArchModeSMEV.FNS_IN_ARCH_MODE_SMEV_CBA)))
                return true;
            if (cur_conf.get_smev_6952_cba_out_xml != "" && (!cur_conf.get_smev_6952_zip_transfer))
                return true;
            
            // This config is loaded only when the three cases above have all failed, since each of
            // them returns early.
            RCSmev311Config fns_conf = (new RCLocalDbConfig(db_conn)).get_current_smev_311_config(false);
            if ( (fns_conf.get_fns_cba_out_xml != "" && (!fns_conf.get_fns_zip_mode)) || ((fns_conf.get_sfr_cba_out_xml != "") && (!fns_conf.get_sfr_zip_mode)))
                return true;
            return false;
        }

        /// <summary>
        /// Sends one email built from body_text and returns true only when SmtpClient.Send
        /// completed. When smtpc.noter_on is false, nothing is sent and false is returned. Any
        /// exception is caught and wrapped in RexBaseException, and a warning event is logged, so
        /// callers learn of a failure only through the return value.
        /// </summary>
        public bool try_send_notify_on_error_smev_adapter_resp( String body_text, RCSmtpNoterConfig smtpc)
        {
            bool b_sended = false;
            if (smtpc.noter_on)
            {
                String addr_s = "";
                try
                {
                    MailMessage mail = new MailMessage();
                    SmtpClient SmtpServer = new SmtpClient();
                    SmtpServer.Port = smtpc.smtp_port;
                    SmtpServer.EnableSsl = smtpc.enable_ssl;
                    SmtpServer.Host = smtpc.smtp_host;
                    SmtpServer.Timeout = smtpc.time_out_ms;
                    SmtpServer.DeliveryMethod = SmtpDeliveryMethod.Network;
                    // A non-blank login switches to explicit credentials with the stored password.
                    // A blank login falls back to default credentials.
                    if (smtpc.user_name_login.Trim() != "")
                    {

                        SmtpServer.UseDefaultCredentials = false;
                        SmtpServer.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                        SmtpServer.UseDefaultCredentials = true;

                    // This watcher's to_addr replaces the global smtpc.user_to when it is
                    // non-blank. base_utils.extract_to_list then splits the chosen string into
                    // addresses, which are added one by one. An address that MailAddress rejects
                    // throws an exception and ends the send.
                    addr_s = smtpc.user_to;
                    if (this.to_addr.Trim() != "")
                        addr_s = this.to_addr;
                    mail.From = new MailAddress(smtpc.user_from);
                    List<string> l;
                    base_utils.extract_to_list(addr_s, out l);
                    for (int i = 0; i < l.Count; i++)
                        mail.To.Add(new MailAddress(l[i]));
                    // The subject stays this fixed string unless this watcher's to_subj is
                    // non-blank.
                    mail.Subject = "SVK_Client_notification";
                    if (to_subj.Trim() != "")
                        mail.Subject = this.to_subj;

                    // The timestamp is appended to body_text itself, so the info event logged
                    // after sending carries it too. The mail body is a fixed preamble line
                    // followed by this text.
                    body_text += "\r\n\r\nДата формирования уведомления: " + DateTime.Now.ToString();
                    mail.Body = "Уважаемый сотрудник банка, данное уведомление сформировано в результате проверки папок адаптера СМЭВ МИНКОМСВЯЗИ  на предмет переполнения большим количеством файлов.\r\n";
                    mail.Body +=body_text;
                    mail.BodyEncoding = Encoding.UTF8;
                    mail.SubjectEncoding = Encoding.UTF8;


                    // b_sended becomes true only after Send returns. Any exception from setup or
                    // sending leaves it false and leads to the warning below.
                    SmtpServer.Send(mail);
                    b_sended = true;
                    SmtpServer.Dispose();

                    String ss = "На адрес(а) " + addr_s + " направлено уведомление по контролю за размером папок Адаптмера СМЭВ МИНКОМСВЯЗИ";
                    new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, ss, body_text).log();
                }
                catch (SystemException s_ex)
                {
                    RexBaseException sys_except = new RexBaseException(s_ex);

                }
                catch (Exception ex)
                {
                    RexBaseException sys_except = new RexBaseException(ex.Message, ex.Message, true, false);

                }
                if (!b_sended)
                {

                    // addr_s is still empty here if the failure happened before the recipients
                    // were chosen.
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + this.name + "' пользователю " + addr_s, "").log();

                }

            }
            return b_sended;
        }

        /// <summary>
        /// Runs the same step for each enabled key. get_last_event_time_and_text_by_int_key returns
        /// the latest event time, its fired flag and its text, with DateTime.MinValue meaning no
        /// event exists. An event is mailed only if it is under 12 hours old and not yet fired. It
        /// is marked fired only after a successful send, so a failed send is retried on later calls
        /// until the window passes. For example, an unfired event from 3 hours ago is mailed, while
        /// one from 13 hours ago is skipped and never marked.
        /// </summary>
        public override void inspect(PsDb db_conn, RCSmtpNoterConfig smtpc)
        {
            
            bool b_fired_ignored;
            String prev_text_val;
            if (check_cba_in_dir_size)
            {
                // Every lookup overwrites b_fired_ignored and prev_text_val, so each block uses
                // only the values for its own key.
                DateTime last_event_dt = RCWeNotify.get_last_event_time_and_text_by_int_key(EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV_CBA_IN_DIR_SIZE, db_conn, out b_fired_ignored, out prev_text_val);
                if (last_event_dt != DateTime.MinValue)
                {
                    TimeSpan delta = DateTime.Now - last_event_dt;
                    // TotalHours is fractional, so an event 11.9 hours old still qualifies, while
                    // one exactly 12.0 hours old does not.
                    if ((delta.TotalHours < 12) && (!b_fired_ignored))
                    {
                        //отправить сообщение и отметить событие как отработанное
                        if (try_send_notify_on_error_smev_adapter_resp(prev_text_val, smtpc))
                            update_was_fired_by_int_key(EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV_CBA_IN_DIR_SIZE, true, db_conn);
                    }
                }

                // The 311 FNS CBA key follows the same steps as the block above, as do the
                // remaining keys in this group.
                last_event_dt = RCWeNotify.get_last_event_time_and_text_by_int_key(EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV311FNS_CBA_IN_DIR_SIZE, db_conn, out b_fired_ignored, out prev_text_val);
                if (last_event_dt != DateTime.MinValue)
                {
                    TimeSpan delta = DateTime.Now - last_event_dt;
                    if ((delta.TotalHours < 12) && (!b_fired_ignored))
                    {
                        //отправить сообщение и отметить событие как отработанное
                        if (try_send_notify_on_error_smev_adapter_resp(prev_text_val, smtpc))
                            update_was_fired_by_int_key(EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV311FNS_CBA_IN_DIR_SIZE, true, db_conn);
                    }
                }
                last_event_dt = RCWeNotify.get_last_event_time_and_text_by_int_key(EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV311SFR_CBA_IN_DIR_SIZE, db_conn, out b_fired_ignored, out prev_text_val);
                if (last_event_dt != DateTime.MinValue)
                {
                    TimeSpan delta = DateTime.Now - last_event_dt;
                    if ((delta.TotalHours < 12) && (!b_fired_ignored))
                    {
                        //отправить сообщение и отметить событие как отработанное
                        if (try_send_notify_on_error_smev_adapter_resp(prev_text_val, smtpc))
                            update_was_fired_by_int_key(EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV311SFR_CBA_IN_DIR_SIZE, true, db_conn);
                    }
                }
                last_event_dt = RCWeNotify.get_last_event_time_and_text_by_int_key(EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV403_CBA_IN_DIR_SIZE, db_conn, out b_fired_ignored, out prev_text_val);
                if (last_event_dt != DateTime.MinValue)
                {
                    TimeSpan delta = DateTime.Now - last_event_dt;
                    if ((delta.TotalHours < 12) && (!b_fired_ignored))
                    {
                        //отправить сообщение и отметить событие как отработанное
                        if (try_send_notify_on_error_smev_adapter_resp(prev_text_val, smtpc))
                            update_was_fired_by_int_key(EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV403_CBA_IN_DIR_SIZE, true, db_conn);
                    }
                }
                last_event_dt = RCWeNotify.get_last_event_time_and_text_by_int_key(EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV6952_CBA_IN_DIR_SIZE, db_conn, out b_fired_ignored, out prev_text_val);
                if (last_event_dt != DateTime.MinValue)
                {
                    TimeSpan delta = DateTime.Now - last_event_dt;
                    if ((delta.TotalHours < 12) && (!b_fired_ignored))
                    {
                        //отправить сообщение и отметить событие как отработанное
                        if (try_send_notify_on_error_smev_adapter_resp(prev_text_val, smtpc))
                            update_was_fired_by_int_key(EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV6952_CBA_IN_DIR_SIZE, true, db_conn);
                    }
                }
            }
            // The archive group has one key only.
            if (check_arch_in_dir_size)
            {
                DateTime last_event_dt = RCWeNotify.get_last_event_time_and_text_by_int_key(EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV_SMEV_ARCH_IN_DIR_SIZE, db_conn, out b_fired_ignored, out prev_text_val);
                if (last_event_dt != DateTime.MinValue)
                {
                    TimeSpan delta = DateTime.Now - last_event_dt;
                    if ((delta.TotalHours < 12) && (!b_fired_ignored))
                    {
                        //отправить сообщение и отметить событие как отработанное
                        if (try_send_notify_on_error_smev_adapter_resp(prev_text_val,smtpc))
                            update_was_fired_by_int_key(EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV_SMEV_ARCH_IN_DIR_SIZE, true, db_conn);
                    }
                }
                
            }
            // This group is read only after check_msg_dir_size has been turned on, since it
            // defaults to false. It checks the same five key variants as the CBA group.
            if (check_msg_dir_size)
            {
                DateTime last_event_dt = RCWeNotify.get_last_event_time_and_text_by_int_key(EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV_SMEV_INT_MSG_DIR_SIZE, db_conn, out b_fired_ignored, out prev_text_val);
                if (last_event_dt != DateTime.MinValue)
                {
                    TimeSpan delta = DateTime.Now - last_event_dt;
                    if ((delta.TotalHours < 12) && (!b_fired_ignored))
                    {
                        //отправить сообщение и отметить событие как отработанное
                        if (try_send_notify_on_error_smev_adapter_resp(prev_text_val,smtpc))
                            update_was_fired_by_int_key(EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV_SMEV_INT_MSG_DIR_SIZE, true, db_conn);
                    }
                }

                last_event_dt = RCWeNotify.get_last_event_time_and_text_by_int_key(EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV311FNS_SMEV_INT_MSG_DIR_SIZE, db_conn, out b_fired_ignored, out prev_text_val);
                if (last_event_dt != DateTime.MinValue)
                {
                    TimeSpan delta = DateTime.Now - last_event_dt;
                    if ((delta.TotalHours < 12) && (!b_fired_ignored))
                    {
                        //отправить сообщение и отметить событие как отработанное
                        if (try_send_notify_on_error_smev_adapter_resp(prev_text_val,  smtpc))
                            update_was_fired_by_int_key(EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV311FNS_SMEV_INT_MSG_DIR_SIZE, true, db_conn);
                    }
                }

                last_event_dt = RCWeNotify.get_last_event_time_and_text_by_int_key(EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV311SFR_SMEV_INT_MSG_DIR_SIZE, db_conn, out b_fired_ignored, out prev_text_val);
                if (last_event_dt != DateTime.MinValue)
                {
                    TimeSpan delta = DateTime.Now - last_event_dt;
                    if ((delta.TotalHours < 12) && (!b_fired_ignored))
                    {
                        //отправить сообщение и отметить событие как отработанное
                        if (try_send_notify_on_error_smev_adapter_resp(prev_text_val, smtpc))
                            update_was_fired_by_int_key(EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV311SFR_SMEV_INT_MSG_DIR_SIZE, true, db_conn);
                    }
                }

                last_event_dt = RCWeNotify.get_last_event_time_and_text_by_int_key(EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV403_SMEV_INT_MSG_DIR_SIZE, db_conn, out b_fired_ignored, out prev_text_val);
                if (last_event_dt != DateTime.MinValue)
                {
                    TimeSpan delta = DateTime.Now - last_event_dt;
                    if ((delta.TotalHours < 12) && (!b_fired_ignored))
                    {
                        //отправить сообщение и отметить событие как отработанное
                        if (try_send_notify_on_error_smev_adapter_resp(prev_text_val,  smtpc))
                            update_was_fired_by_int_key(EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV403_SMEV_INT_MSG_DIR_SIZE, true, db_conn);
                    }
                }

                last_event_dt = RCWeNotify.get_last_event_time_and_text_by_int_key(EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV6952_SMEV_INT_MSG_DIR_SIZE, db_conn, out b_fired_ignored, out prev_text_val);
                if (last_event_dt != DateTime.MinValue)
                {
                    TimeSpan delta = DateTime.Now - last_event_dt;
                    if ((delta.TotalHours < 12) && (!b_fired_ignored))
                    {
                        //отправить сообщение и отметить событие как отработанное
                        if (try_send_notify_on_error_smev_adapter_resp(prev_text_val,  smtpc))
                            update_was_fired_by_int_key(EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_SMEV6952_SMEV_INT_MSG_DIR_SIZE, true, db_conn);
                    }
                }

            }
           
        }
        /// <summary>
        /// описание типа контролируемого события для пользователя
        /// </summary>
        public override String get_user_description()
        {
            // inspect only relays events that were already recorded. The 15-second rule in this
            // text is not applied by any code in this class.
            return "Данный тип контролируемого события периодически проверяет папки обмена с адаптером СМЭВ МИНКОМСВЯЗИ на предмет наличия большого количества файлов, которое может потенциально замедлить работу приложения.\\r\\n Уведомление высылается при превышении среднего времени сканирования каждой папки - более 15 секунд.";
        }
        /// <summary>
        /// Restores the settings from XML written by get_xml_val. If the root element is missing,
        /// nothing changes. Otherwise to_addr and to_subj are cleared first, so a missing
        /// &lt;to&gt; or &lt;subj&gt; means no override, while a missing check flag keeps its
        /// current value.
        /// </summary>
        protected override void unpack_from_xml(String _xml_data)
        {
            System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
            System.IO.StringReader rzip_reader = new System.IO.StringReader(_xml_data);
            xDoc.Load(rzip_reader);
            XmlNode elem_main = xDoc.GetElementsByTagName("RCWeNotify440ENS_SmevCheckAdapterOverFlowDirs").Item(0);
            if (elem_main == null)
                return;
            to_addr = "";
            to_subj = "";
            for (int i = 0; i < elem_main.ChildNodes.Count; i++)
            {
                // Each child is cast to XmlElement, so the stored XML is expected to contain only
                // element children.
                XmlElement cur_elem = (XmlElement)elem_main.ChildNodes[i];
                String elem_val = cur_elem.InnerText;
                // Boolean.Parse accepts, ignoring case, the True/False text that bool.ToString
                // writes. Any other text throws FormatException out of this method.
                if (cur_elem.Name == "check_cba_in_dir_size")
                    check_cba_in_dir_size = Boolean.Parse(elem_val.Trim());
                if (cur_elem.Name == "check_arch_in_dir_size")
                    check_arch_in_dir_size = Boolean.Parse(elem_val.Trim());
                if (cur_elem.Name == "check_msg_dir_size")
                    check_msg_dir_size = Boolean.Parse(elem_val.Trim());
                // The address and subject are stored untrimmed, unlike the flags.
                if (cur_elem.Name == "to")
                    to_addr = elem_val;

                if (cur_elem.Name == "subj")
                    to_subj = elem_val;
                
            }


        }
        /// <summary>
        /// The three flags are always written, while &lt;to&gt; and &lt;subj&gt; are written only
        /// when non-blank, escaped by xml_utils.str_to_xml. With default settings and no overrides,
        /// the element holds True, True and False for the cba, arch and msg flags.
        /// </summary>
        public override String get_xml_val()
        {

            String xml_val = "<RCWeNotify440ENS_SmevCheckAdapterOverFlowDirs>\r\n";
            xml_val += "<check_cba_in_dir_size>";
            xml_val += check_cba_in_dir_size.ToString();
            xml_val += "</check_cba_in_dir_size>\r\n";
            xml_val += "<check_arch_in_dir_size>";
            xml_val += check_arch_in_dir_size.ToString();
            xml_val += "</check_arch_in_dir_size>\r\n";
            
            xml_val += "<check_msg_dir_size>";
            xml_val += check_msg_dir_size.ToString();
            xml_val += "</check_msg_dir_size>\r\n";
            if (to_addr.Trim() != "")
            {
                xml_val += "<to>";
                xml_val += xml_utils.str_to_xml( to_addr);
                xml_val += "</to>\r\n";
            }
            if (to_subj.Trim() != "")
            {
                xml_val += "<subj>";
                xml_val += xml_utils.str_to_xml( to_subj);
                xml_val += "</subj>\r\n";
            }

            xml_val += "</RCWeNotify440ENS_SmevCheckAdapterOverFlowDirs>\r\n";
            return xml_val;
        }
        
    }
}
