/*
 * Builds plain-text e-mail notifications in Russian for the AZV document flow and sends them over
 * SMTP. Each try_send method first composes the body from its inputs. When the SMTP config has
 * noter_on set, it then configures a new SmtpClient, resolves the recipients and subject, prepares
 * an RCSendMail copy and calls Send. If the send does not complete, the prepared copy goes to
 * RCSendMail's global queue and a warning is logged. The sub-type, recipient, subject and delay
 * settings are saved by get_xml_val and restored by unpack_from_xml. sub_type_to_str and
 * sub_type_from_str map sub-types to display texts and back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net;
using System.Text;

using lkcb_workflow;

using System.Xml;
using cb_azv;

namespace ixvobex
{
    //
    // Замечание: на кой-то хер, нужно наследоваться не явно а явно указывая конструктор 
    // базового класса иначе глюки с инициализацией (хотя пересоздаются лишний раз родительские атрибуты).
    //
    public class RCNotifyAZV : RCNotify
    {
        /// <summary>
        /// Each sender puts this in front of the body when its test-flow flag is set. It ends with
        /// CRLF, so the real text starts on its own line. The subject gets a separate, shorter
        /// marker from get_subj.
        /// </summary>
        protected static string test_flow_st_prefix = "============================ ТЕСТОВЫЙ ПОТОК ЕПВВ =========================== \r\n"; /// префикс для тестовых уведомлений ЕПВВ

        /// <summary>
        /// Под-тип оповещения (должно быть сериализуемым - простого типа)
        /// </summary>
        public RCNotifyAZVType not_sub_type = RCNotifyAZVType.NOTIFY_AZV_IN_CB_NEW;

        /// <summary>
        /// Defaults to 2 minutes. The copy constructor copies it, get_xml_val always writes it and
        /// unpack_from_xml reads it back.
        /// </summary>
        protected int delay_period_min = 2; /// была ошибка, приостановить посылку уведомления такого рода на это время

        /// <summary>
        /// Fixes the base notification type to NOTIFY_TYPE_AZV, so every instance built here is an
        /// AZV notification and only the sub-type varies. The sub-type comes from the last
        /// argument, and delay_period_min keeps its field default of 2.
        /// </summary>
        public RCNotifyAZV(string _name, int _id, RCNotifyAZVType not_fns_type )
            : base(RCNotifyType.NOTIFY_TYPE_AZV, false, _id, _name)
        {
            this.not_sub_type = not_fns_type;
        }

        /// <summary>
        /// The base copy constructor handles the inherited state, and this body copies the two
        /// fields this class adds. A field added to this class later must be copied here too, or
        /// clones fall back to its default.
        /// </summary>
        public RCNotifyAZV(RCNotifyAZV _other)
            : base( _other )
        {
            this.not_sub_type = _other.not_sub_type;
            this.delay_period_min = _other.delay_period_min;
        }

        /// <summary>
        /// Получить индекс панели для взаимодействия
        /// </summary>
        /// <returns></returns>
        public override int get_tab_panel_index()
        {
            // The same index is returned for every sub-type, so all AZV sub-types share one panel.
            return 14;
        }

        /// <summary>
        /// Импорт в XML представление
        /// </summary>
        /// <returns></returns>
        public override string get_xml_val()
        {
            // Builds the XML by plain string concatenation, with CRLF after each element.
            // not_sub_type is written as its integer enum value and unpack_from_xml casts it back,
            // so renumbering the enum changes the meaning of saved records.
            string _ret = "<RCNotifyAZV>\r\n";

            _ret += "<not_sub_type>";
            _ret += ((int)not_sub_type).ToString();
            _ret += "</not_sub_type>\r\n";

            // The address and subject are written only when non-blank after trimming, escaped
            // through xml_utils.str_to_xml. A blank one produces no element at all.
            if (this.to_addr.Trim() != "")
            {
                _ret += "<to>";
                _ret += xml_utils.str_to_xml(this.to_addr);
                _ret += "</to>\r\n";
            }

            if (this.to_subj.Trim() != "")
            {
                _ret += "<subj>";
                _ret += xml_utils.str_to_xml(this.to_subj);
                _ret += "</subj>\r\n";
            }

            // Written on every call. For example, the default value gives
            // <delay_period_min>2</delay_period_min>.
            _ret += "<delay_period_min>";
            _ret += this.delay_period_min.ToString();
            _ret += "</delay_period_min>\r\n";

            _ret += "</RCNotifyAZV>\r\n";

            return _ret;
        }

        /// <summary>
        /// экспорт из XML
        /// </summary>
        /// <param name="_xml_data"></param>
        public override void unpack_from_xml(string _xml_data)
        {
            // A data string equal to this exact marker returns at once and leaves every field as
            // it was.
            if (_xml_data == "aaaaaaaaa") // FAIL to unpack - return some different from NULL
                return;

            // создание XML из буфера
            XmlDocument v_xmld = new XmlDocument();
            // XmlDocument.Load throws XmlException on malformed text. Nothing in this method
            // catches it, so the exception reaches the caller.
            StringReader sr = new StringReader(_xml_data);
            v_xmld.Load(sr);

            // Selecting the Keys Nodes
            XmlNode node = v_xmld.GetElementsByTagName("RCNotifyAZV")[0];
            // The node list indexer gives null when no RCNotifyAZV element exists, so input
            // without that element leaves the object unchanged.
            if (node == null)
                return;

            // Fields are updated only for the child elements that are present. For example, a
            // record with no <to> element keeps any address already set on this object, because
            // get_xml_val omits blank values.
            for (int i = 0; i < node.ChildNodes.Count; i++)
            {
                // The cast expects every child to be an element. The default load drops whitespace
                // between tags, but a comment or stray text child would throw InvalidCastException
                // here.
                XmlElement xn = (XmlElement)node.ChildNodes[i];
                string str_in_node = xn.InnerText; /// получим значение узла

                // int.Parse throws FormatException on a non-numeric value. A number outside the
                // enum's named values is cast through without any check.
                if (xn.Name == "not_sub_type")
                    this.not_sub_type = (RCNotifyAZVType)int.Parse(str_in_node);

                if (xn.Name == "to")
                    this.to_addr = str_in_node;

                if (xn.Name == "subj")
                    this.to_subj = str_in_node;

                if (xn.Name == "delay_period_min")
                {
                    // When the text is not a number, TryParse writes 0 into the field instead of
                    // keeping the previous value. For example, "abc" gives a delay of 0, while " 5
                    // " gives 5 after trimming.
                    int.TryParse(str_in_node.Trim(), out this.delay_period_min);
                }
            }
        }

        /// <summary>
        /// уведомить FNS/СВК что произошли неожиданные ошибки при обработке файлов системой AZV
        /// </summary>
        /// <param name="smtpc"></param>
        /// <param name="cache_f_path"></param>
        /// <param name="msg_info"></param>
        /// <param name="err_msg"></param>
        /// <param name="is_test_flow"></param>
        public void try_send_notify_in_basic_error_file(RCSmtpNoterConfig smtpc, string cache_f_path, string msg_info, string err_msg, bool is_test_flow)
        {
            // построим TXT
            /// 
            string _notification_str = "";
            // The body is built in full before noter_on is checked, so it is composed even when
            // notifications are switched off.
            if (is_test_flow)
                _notification_str += RCNotifyAZV.test_flow_st_prefix;

            //
            // Замечание: важен формат входящих сообщений, так что сделаем чисто уведомительный текст
            // тут, так как входящие сообщения пишутся через обычную систему отправки сообщений по email,
            // а вот это оповещение формируется в нестандартном режиме.
            //
            /// текст формируется АСВК
            _notification_str += "Уважаемый сотрудник банка, данное уведомление сформировано в результате попытки обработки файлов ЭС по потоку " + DocCbAzvDbFactory.get_task_name_qt(false) + " - входящий поток от ЕПВВ (изменение статуса по отправленному сообщению). Ошибки при обработке файлов:\r\n";

            // Reports exactly one file, numbered 1, under its bare file name, with the error text
            // indented below it. The full cache path follows on a later line, so staff can find
            // the file and put it back for reprocessing.
            _notification_str += "   " + (1).ToString() + ". " + Path.GetFileName(cache_f_path) + ":\r\n";
            _notification_str += "       " + err_msg + "\r\n\r\n";
            _notification_str += "Файл находится в кэше сервера по пути: " + cache_f_path + "\r\n";
            _notification_str += "------------------------------------------------------------\r\n";
            _notification_str += "Сведения об исходном ЭС и отправленном сообщении (в ответ на которое пришел данный файл):\r\n";
            _notification_str += msg_info + "\r\n\r\n";
            _notification_str += "Входящее ЭС не было обработано, вы можете обработать данный файл повторно, положив его во входящую папку для процедуры 5930_IN.\r\n";

            // DateTime.Now.ToString uses the current culture's format, so the layout of the
            // timestamp depends on the server's settings.
            _notification_str += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();
            ///

            // отошлем
            if (smtpc.noter_on)
            {
                bool _send_s_flag = false;
                RCSendMail ssm = null;
                string to_fns = "";
                try
                {
                    // A new client is configured on each call from the SMTP config: port, SSL,
                    // host, timeout in milliseconds and direct network delivery. Nothing is shared
                    // between calls.
                    MailMessage message = new MailMessage();
                    SmtpClient smtp_client = new SmtpClient();
                    smtp_client.Port = smtpc.smtp_port;
                    smtp_client.EnableSsl = smtpc.enable_ssl;
                    smtp_client.Host = smtpc.smtp_host;
                    smtp_client.Timeout = smtpc.time_out_ms;
                    smtp_client.DeliveryMethod = SmtpDeliveryMethod.Network;

                    // A non-blank login switches to explicit credentials with the stored password.
                    // A blank login falls back to the default credentials of the running process.
                    if (smtpc.user_name_login.Trim() != "")
                    {
                        smtp_client.UseDefaultCredentials = false;
                        smtp_client.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                        smtp_client.UseDefaultCredentials = true;

                    /// кому
                    to_fns = smtpc.user_to;
                    // The instance's own address replaces the config-wide user_to only when it is
                    // non-blank. For example, if user_to is set and to_addr is empty, the mail
                    // goes to user_to.
                    if (to_addr.Trim() != "")
                        to_fns = to_addr;

                    message.From = new MailAddress(smtpc.user_from);

                    List<string> s_to_fns = null;
                    // The helper splits the combined string into single addresses. MailAddress
                    // then parses each one and throws FormatException on a malformed address,
                    // which ends the attempt in the catch blocks below.
                    base_utils.extract_to_list(to_fns, out s_to_fns);

                    for (int ig = 0; ig < s_to_fns.Count; ig++)
                    {
                        message.To.Add(new MailAddress(s_to_fns[ig]));
                    }

                    // The fixed subject is used only when to_subj is blank, and in that case it
                    // carries no test marker. A non-blank to_subj goes through get_subj, which
                    // adds the marker in the test flow.
                    message.Subject = "SVK_Client_notification";

                    if (to_subj.Trim() != "")
                        message.Subject = get_subj(is_test_flow, to_subj);

                    message.Body = _notification_str;
                    // UTF-8 encoding for both body and subject keeps the Cyrillic text intact.
                    message.BodyEncoding = Encoding.UTF8;
                    message.SubjectEncoding = Encoding.UTF8;

                    // This text is logged on success and is also stored in the prepared queue
                    // copy.
                    string s_smtp_info = "На адрес(а) " + to_fns + " направлено уведомление \"" + RCNotifyAZV.sub_type_to_str(not_sub_type) + "\" (5930)";

                    // поить в модернизированную очередь
                    ssm = new RCSendMail(_notification_str, get_subj(is_test_flow, to_subj),
                            to_fns,
                            s_smtp_info,
                            this.name,
                            smtpc);

                    // ssm is built just above, before Send, so a failure here leaves a ready copy
                    // for the queue. That copy takes its subject straight from get_subj on
                    // to_subj, without the fixed default the direct message uses when to_subj is
                    // blank.
                    smtp_client.Send(message);
                    // The flag is set right after Send returns. An exception from Dispose or from
                    // logging below therefore does not queue a message that was already delivered.
                    _send_s_flag = true;

                    smtp_client.Dispose();

                    // A successful send is logged at info level as a user event, naming the
                    // recipients and the sub-type text.
                    REvent info_evnts = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, s_smtp_info, "");
                    info_evnts.log();
                }
                catch (SystemException sys_exc)
                {
                    // The exception is wrapped into RexBaseException and not rethrown, so a send
                    // failure never reaches the caller. Only _send_s_flag below decides what
                    // happens next.
                    RexBaseException rb = new RexBaseException(sys_exc);
                }
                catch (Exception exc)
                {
                    // Exceptions outside the SystemException hierarchy are wrapped from their
                    // message text rather than from the exception object.
                    RexBaseException rb = new RexBaseException(exc.Message, exc.Message, true, false);
                }

                // Reached after a failure at any step of the try block, from client setup through
                // Send. The prepared copy is handed to the global queue, and a warning naming this
                // notification and its recipients is logged.
                if (!_send_s_flag)
                {
                    /// очереди нет - добавим в список
                    RCSendMail.add_global_queue(ssm);

                    /// логируем в файл
                    REvent sys_evnts = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                        "Ошибка отправки email уведомления '" + this.name + "' пользователю " + to_fns, "");
                    sys_evnts.log();
                }
            }
        }

        /// <summary>
        /// Сформировать уведомление при обработке новых сообщений AZV в папках входящих
        /// </summary>
        /// <param name="smtpc"></param>
        /// <param name="es_docs"></param>
        /// <returns></returns>
        public void try_send_notify_on_new_messages_inc(RCSmtpNoterConfig smtpc, List<CbAzvReq> es_docs, bool is_test_flow)
        {
            // Unlike the other senders, this one returns before building any text when
            // notifications are off.
            if (!smtpc.noter_on)
                return;

            bool _send_s_flag = false;
            /// построим TXT
            /// 
            string _notification_str = "";
            if (is_test_flow)
                _notification_str += RCNotifyAZV.test_flow_st_prefix;

            _notification_str += "Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки новых входящих файлов ЭС по потоку " + DocCbAzvDbFactory.get_task_name_qt(false) + ":\r\n";

            // Each document gets a number starting at 1, its short file name and its long info,
            // with a blank line before every entry after the first. For example, three documents
            // appear as 1., 2. and 3. An empty list leaves only the header and the date, and the
            // mail is still sent.
            for (int i = 0; i < es_docs.Count; i++)
            {
                if (i > 0)
                    _notification_str += "\r\n";

                _notification_str += "   " + (i + 1).ToString() + ". " + es_docs[i].get_short_f_name + ":\r\n";
                _notification_str += es_docs[i].get_long_info(false);

                // The warning line is added only when the document carries non-empty warning text.
                if (es_docs[i].get_in_msg_warn_text() != "")
                    _notification_str += "    ЗАМЕЧАНИЯ ПРИ ОБРАБОТКЕ ЭС: " + es_docs[i].get_in_msg_warn_text() + "\r\n";

                /// ссылка на исходящие сообщения, если такие есть
                RCP5OutMessageInfo _related_out_msg = es_docs[i].get_related_out_msg();
                // A document may have no matching outgoing message. In that case
                // get_related_out_msg gives null and this block is skipped.
                if (_related_out_msg != null)
                {
                    _notification_str += "    Сведения по ранее отправленному сообщению с ответами банка, на которое пришла данная квитанция: ";
                    _notification_str += _related_out_msg.get_long_es_info(4) + "\r\n";
                }

                _notification_str += "===========================================================================\r\n";
            }

            _notification_str += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();
            ///

            // отошлем
            /// 
            RCSendMail ssm = null;
            string to_fns = "";
            // The client setup, address override and subject fallback follow the same order as the
            // other senders, but a single catch here handles every exception type.
            try
            {
                MailMessage message = new MailMessage();
                SmtpClient smtp_client = new SmtpClient();
                smtp_client.Port = smtpc.smtp_port;
                smtp_client.EnableSsl = smtpc.enable_ssl;
                smtp_client.Host = smtpc.smtp_host;
                smtp_client.Timeout = smtpc.time_out_ms;
                smtp_client.DeliveryMethod = SmtpDeliveryMethod.Network;

                if (smtpc.user_name_login.Trim() != "")
                {
                    smtp_client.UseDefaultCredentials = false;
                    smtp_client.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                }
                else
                    smtp_client.UseDefaultCredentials = true;

                /// кому
                to_fns = smtpc.user_to;
                if (this.to_addr.Trim() != "")
                    to_fns = this.to_addr;

                message.From = new MailAddress(smtpc.user_from);

                List<string> s_to_out = null;
                base_utils.extract_to_list(to_fns, out s_to_out);

                for (int ig = 0; ig < s_to_out.Count; ig++)
                {
                    message.To.Add(new MailAddress(s_to_out[ig]));
                }

                message.Subject = "SVK_Client_notification";
                if (to_subj.Trim() != "")
                    message.Subject = get_subj(is_test_flow, to_subj);

                message.Body = _notification_str;
                message.BodyEncoding = Encoding.UTF8;
                message.SubjectEncoding = Encoding.UTF8;

                string s_smtp_info = "На адрес(а) " + to_fns + " направлено уведомление \"" + RCNotifyAZV.sub_type_to_str(not_sub_type) + ", " + DocCbAzvDbFactory.get_task_name_qt(false);

                // поить в модернизированную очередь
                ssm = new RCSendMail(_notification_str, get_subj(is_test_flow, to_subj),
                        to_fns,
                        s_smtp_info,
                        this.name,
                        smtpc);

                smtp_client.Send(message);
                _send_s_flag = true;

                smtp_client.Dispose();

                REvent info_evnts = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, s_smtp_info, "");
                info_evnts.log();
            }
            catch (Exception exc)
            {
                /// логируем в файл
                REvent sys_evnts = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                    "Ошибка отправки email уведомления '" + this.name + "'", // это самый низкий уровень лога.
                    "Ошибка отправки email уведомления '" + this.name + "' пользователю " + to_fns + "\r\n" + exc.Message);
                // The warning is logged inside the catch, with the exception message in its second
                // text. The failure branch below therefore only queues the copy and logs nothing
                // more.
                sys_evnts.log();
            }

            // Only a failed send queues the copy. A successful send queues nothing, and so does
            // the early return when noter_on is off.
            if (!_send_s_flag)
            {
                /// очереди нет - добавим в список
                RCSendMail.add_global_queue(ssm);
            }
        }


        /// <summary>
        /// Сформировать уведомление об отправленных "новых" сообщениях на отправку
        /// </summary>
        /// <param name="smtpc"></param>
        /// <param name="out_msg_info"></param>
        /// <returns></returns>
        public void try_send_notify_out_msg_report(RCSmtpNoterConfig smtpc, List<string> out_msg_info, bool is_test_flow )
        {
            /// построим TXT
            /// 
            string _notification_str = "";
            // This overload takes the test-flow flag as a parameter and uses it for both the body
            // prefix and the subject.
            if (is_test_flow)
                _notification_str += RCNotifyAZV.test_flow_st_prefix;

            _notification_str += "Добрый день!\r\n";
            _notification_str += "По задаче " + DocCbAzvDbFactory.get_task_name_qt(false) + " были сформированы новые сообщения к отправке на ЕПВВ:\r\n";

            // The caller's descriptions are listed in the given order, numbered from 1 with a
            // dash. For example, the first one reads "   1 - " followed by its text.
            for (int i = 0; i < out_msg_info.Count; i++)
                _notification_str += "   " + (i + 1).ToString() + " - " + out_msg_info[i] + "\r\n";

            _notification_str += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();
            ///

            // отошлем
            if (smtpc.noter_on)
            {
                // The send follows the same steps as the error-file sender: the noter_on gate, a
                // client per call, the address override, the subject fallback, and queueing plus a
                // warning on failure.
                bool _send_s_flag = false;
                string to_fns = "";
                RCSendMail ssm = null;
                try
                {
                    MailMessage message = new MailMessage();
                    SmtpClient smtp_client = new SmtpClient();
                    smtp_client.Port = smtpc.smtp_port;
                    smtp_client.EnableSsl = smtpc.enable_ssl;
                    smtp_client.Host = smtpc.smtp_host;                 
                    smtp_client.Timeout = smtpc.time_out_ms;
                    smtp_client.DeliveryMethod = SmtpDeliveryMethod.Network;

                    if (smtpc.user_name_login.Trim() != "")
                    {
                        smtp_client.UseDefaultCredentials = false;
                        smtp_client.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                        smtp_client.UseDefaultCredentials = true;

                    /// кому
                    to_fns = smtpc.user_to;
                    if (this.to_addr.Trim() != "")
                        to_fns = this.to_addr;

                    message.From = new MailAddress(smtpc.user_from);

                    List<string> s_to_out = null;
                    base_utils.extract_to_list(to_fns, out s_to_out);

                    for (int ig = 0; ig < s_to_out.Count; ig++)
                    {
                        message.To.Add(new MailAddress(s_to_out[ig]));
                    }

                    message.Subject = "SVK_Client_notification";
                    if (to_subj.Trim() != "")
                        message.Subject = get_subj(is_test_flow, to_subj);

                    message.Body = _notification_str;
                    message.BodyEncoding = Encoding.UTF8;
                    message.SubjectEncoding = Encoding.UTF8;

                    // This log text uses get_task_name, while the body above uses
                    // get_task_name_qt.
                    string s_smtp_info = "На адрес(а) " + to_fns + " направлено уведомление \"" + RCNotifyAZV.sub_type_to_str(not_sub_type) + ", " + DocCbAzvDbFactory.get_task_name(false);

                    // поить в модернизированную очередь
                    ssm = new RCSendMail(_notification_str, get_subj(is_test_flow, to_subj),
                            to_fns,
                            s_smtp_info,
                            this.name,
                            smtpc);

                    // If Send throws, _send_s_flag stays false, so the copy prepared just above is
                    // queued by the branch below.
                    smtp_client.Send(message);
                    _send_s_flag = true;

                    smtp_client.Dispose();

                    REvent info_evnts = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, s_smtp_info, "");
                    info_evnts.log();
                }
                catch (SystemException sys_exc)
                {
                    RexBaseException rb = new RexBaseException(sys_exc);
                }
                catch (Exception exc)
                {
                    RexBaseException rb = new RexBaseException(exc.Message, exc.Message, true, false);
                }

                if (!_send_s_flag)
                {
                    /// очереди нет - добавим в список
                    RCSendMail.add_global_queue(ssm);

                    /// логируем в файл
                    REvent sys_evnts = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                        "Ошибка отправки email уведомления '" + this.name + "' пользователю " + to_fns,
                        "");
                    sys_evnts.log();
                }
            }
        }

        /// <summary>
        /// Сформировать уведомление об изменении статуса отправленного сообщения
        /// </summary>
        /// <param name="smtpc"></param>
        /// <param name="out_msg_info"></param>
        /// <returns></returns>
        public void try_send_notify_out_msg_report(RCSmtpNoterConfig smtpc, RCP5OutMessageInfo out_msg_info)
        {
            /// построим TXT
            /// 
            string _notification_str = "";
            // This overload reads the test-flow flag from the message itself rather than from a
            // parameter. The same flag drives the body prefix here and the subject marker further
            // down.
            if (out_msg_info.get_test_flow_flag)
                _notification_str += RCNotifyAZV.test_flow_st_prefix;

            _notification_str += "Добрый день!\r\n";
            // The body first gives the latest status in short form, then the message data, the
            // document data and the full status details as separate titled sections.
            _notification_str += "Статус отправки в Личный Кабинет Банка России изменился на: " + out_msg_info.get_short_last_status_info() + ".\r\n\r\n";
            
            _notification_str += "Данные отправляемого сообщения:\r\n";
            _notification_str += out_msg_info.get_tran_msg_info(4) + "\r\n";

            _notification_str += "Данные отправляемого ЭС в составе сообщения:\r\n";
            _notification_str += out_msg_info.get_long_es_info(4) + "\r\n";

            _notification_str += "Данные по статусу:\r\n";
            _notification_str += out_msg_info.get_full_last_status_info(4) + "\r\n";

            _notification_str += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();
            ///

            // отошлем
            if (smtpc.noter_on)
            {
                bool _send_s_flag = false;
                string to_fns = "";
                RCSendMail ssm = null;
                // The delivery steps match the list overload above. The only difference is where
                // the test flag comes from.
                try
                {
                    MailMessage message = new MailMessage();
                    SmtpClient smtp_client = new SmtpClient();
                    smtp_client.Port = smtpc.smtp_port;
                    smtp_client.EnableSsl = smtpc.enable_ssl;
                    smtp_client.Host = smtpc.smtp_host;
                    smtp_client.Timeout = smtpc.time_out_ms;
                    smtp_client.DeliveryMethod = SmtpDeliveryMethod.Network;

                    if (smtpc.user_name_login.Trim() != "")
                    {
                        smtp_client.UseDefaultCredentials = false;
                        smtp_client.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                        smtp_client.UseDefaultCredentials = true;

                    /// кому
                    to_fns = smtpc.user_to;
                    if (this.to_addr.Trim() != "")
                        to_fns = this.to_addr;

                    message.From = new MailAddress(smtpc.user_from);

                    List<string> s_to_out = null;
                    base_utils.extract_to_list(to_fns, out s_to_out);

                    for (int ig = 0; ig < s_to_out.Count; ig++)
                    {
                        message.To.Add(new MailAddress(s_to_out[ig]));
                    }

                    message.Subject = "SVK_Client_notification";
                    if (to_subj.Trim() != "")
                        message.Subject = get_subj(out_msg_info.get_test_flow_flag, to_subj);

                    message.Body = _notification_str;
                    message.BodyEncoding = Encoding.UTF8;
                    message.SubjectEncoding = Encoding.UTF8;

                    string s_smtp_info = "На адрес(а) " + to_fns + " направлено уведомление \"" + RCNotifyAZV.sub_type_to_str(not_sub_type) + ", " + DocCbAzvDbFactory.get_task_name(false);

                    // поить в модернизированную очередь
                    ssm = new RCSendMail(_notification_str, get_subj(out_msg_info.get_test_flow_flag, to_subj),
                            to_fns,
                            s_smtp_info,
                            this.name,
                            smtpc);

                    smtp_client.Send(message);
                    _send_s_flag = true;

                    smtp_client.Dispose();

                    REvent info_evnts = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, s_smtp_info, "");
                    info_evnts.log();
                }
                catch (SystemException sys_exc)
                {
                    RexBaseException rb = new RexBaseException(sys_exc);
                }
                catch (Exception exc)
                {
                    RexBaseException rb = new RexBaseException(exc.Message, exc.Message, true, false);
                }

                // A failed attempt queues the prepared copy and logs a warning with the
                // recipients, just like the other senders.
                if (!_send_s_flag)
                {
                    /// очереди нет - добавим в список
                    RCSendMail.add_global_queue(ssm);

                    /// логируем в файл
                    REvent sys_evnts = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                        "Ошибка отправки email уведомления '" + this.name + "' пользователю " + to_fns,
                        "");
                    sys_evnts.log();
                }
            }
        }


        /// <summary>
        /// формирует тему с префиксом тестового потока при необходимости
        /// </summary>
        /// <param name="orig_subj"></param>
        /// <returns></returns>
        public string get_subj(bool is_test_flow, string orig_subj)
        {
            // The subject marker is shorter than the body prefix. For example, true with "Report"
            // gives "ТЕСТОВЫЙ ПОТОК ЕПВВ, Report", and false returns the subject unchanged.
            if (is_test_flow)
                return "ТЕСТОВЫЙ ПОТОК ЕПВВ, " + orig_subj;

            return orig_subj;
        }

        /// <summary>
        /// Попробовать отправить в СВК / ФНС уведомление об ошибках
        /// </summary>
        /// <param name="smtpc"></param>
        /// <param name="sys_exc">Исключительная ситуация</param>
        /// <param name="is_test_flow"></param>
        public void try_send_notify_basic_error_exc(RCSmtpNoterConfig smtpc, SystemException sys_exc, bool is_test_flow)
        {
            /// построим TXT
            /// 
            string _notification_str = "";
            if (is_test_flow)
                _notification_str += RCNotifyAZV.test_flow_st_prefix;

            // The opening text depends on the configured sub-type: outgoing basic error and
            // incoming error get different wording. Any other sub-type adds no opening text, so
            // the body then starts directly with the exception message.
            if (not_sub_type == RCNotifyAZVType.NOTIFY_AZV_OUT_BASIC_ERROR)
                _notification_str += "Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки файлов ЭС по задаче " + DocCbAzvDbFactory.get_task_name_qt(false) + " на дальнейшую отправку на ЕПВВ.\r\nВозникла исключительная ситуация, проверте файл журнала, текст исключения:\r\nEXCEPTION: ";

            if (not_sub_type == RCNotifyAZVType.NOTIFY_AZV_IN_ERROR)
                _notification_str += "Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки файлов ЭС по задаче " + DocCbAzvDbFactory.get_task_name_qt(false) + " (входящий поток).\r\n Возникла исключительная ситуация, проверте файл журнала, текст исключения:\r\nEXCEPTION: ";

            _notification_str += sys_exc.Message + "\r\n\r\n";
            // Only one level of inner exception is reported, and deeper causes are not followed.
            if (sys_exc.InnerException != null)
                _notification_str += "INNER EXCEPTION (исключительная ситуация): " + sys_exc.InnerException.Message + "\r\n\r\n";

            _notification_str += "\r\n\r\nДата формирования уведомления: " + DateTime.Now.ToString();
            ///

            // отошлем
            if (smtpc.noter_on)
            {
                bool _send_s_flag = false;
                RCSendMail ssm = null;
                string to_fns = "";
                try
                {
                    MailMessage message = new MailMessage();
                    SmtpClient smtp_client = new SmtpClient();
                    smtp_client.Port = smtpc.smtp_port;
                    smtp_client.EnableSsl = smtpc.enable_ssl;
                    smtp_client.Host = smtpc.smtp_host;
                    smtp_client.Timeout = smtpc.time_out_ms;
                    smtp_client.DeliveryMethod = SmtpDeliveryMethod.Network;

                    if (smtpc.user_name_login.Trim() != "")
                    {
                        smtp_client.UseDefaultCredentials = false;
                        smtp_client.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                        smtp_client.UseDefaultCredentials = true;

                    /// кому
                    to_fns = smtpc.user_to;
                    if (to_addr.Trim() != "")
                        to_fns = to_addr;

                    message.From = new MailAddress(smtpc.user_from);

                    List<string> s_to_fns = null;
                    base_utils.extract_to_list(to_fns, out s_to_fns);

                    for (int ig = 0; ig < s_to_fns.Count; ig++)
                    {
                        message.To.Add(new MailAddress(s_to_fns[ig]));
                    }

                    message.Subject = "SVK_Client_notification";
                    if (to_subj.Trim() != "")
                        message.Subject = get_subj(is_test_flow, to_subj);

                    message.Body = _notification_str;
                    message.BodyEncoding = Encoding.UTF8;
                    message.SubjectEncoding = Encoding.UTF8;

                    string s_smtp_info = "На адрес(а) " + to_fns + " направлено уведомление \"" + RCNotifyAZV.sub_type_to_str(not_sub_type) + "\", " + DocCbAzvDbFactory.get_task_name(false);

                    // поить в модернизированную очередь
                    ssm = new RCSendMail(_notification_str, get_subj(is_test_flow, to_subj),
                            to_fns,
                            s_smtp_info,
                            this.name,
                            smtpc);

                    smtp_client.Send(message);
                    _send_s_flag = true;

                    smtp_client.Dispose();

                    REvent info_evnts = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, s_smtp_info, "");
                    info_evnts.log();

                }
                catch (SystemException send_sys_exc)
                {
                    // Named apart from the sys_exc parameter, which is the error being reported,
                    // whereas this one is the failure of the send itself.
                    RexBaseException rb = new RexBaseException(send_sys_exc);
                }
                catch (Exception exc)
                {
                    RexBaseException rb = new RexBaseException(exc.Message, exc.Message, true, false);
                }

                // As in the other senders, the copy prepared before Send is queued and a warning
                // is logged when delivery did not finish.
                if (!_send_s_flag)
                {
                    /// очереди нет - добавим в список
                    RCSendMail.add_global_queue(ssm);

                    /// логируем в файл
                    REvent sys_evnts = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                        "Ошибка отправки email уведомления '" + this.name + "' пользователю " + to_fns,
                        "");
                    sys_evnts.log();
                }
            }
        }


        /// <summary>
        /// Попробовать отправить в СВК / ФНС уведомление об ошибках при обработке входящих сообщений AZV
        /// </summary>
        /// <param name="smtpc"></param>
        /// <param name="err_messages"></param>
        public void try_send_notify_in_basic_errors_messages(RCSmtpNoterConfig smtpc, List<string> err_messages, bool is_test_flow)
        {
            /// построим TXT
            /// 
            string _notification_str = "";
            if (is_test_flow)
                _notification_str += RCNotifyAZV.test_flow_st_prefix;

            _notification_str += "Уважаемый сотрудник банка, данное уведомление сформировано в результате попытки обработки файлов ЭС по потоку " + DocCbAzvDbFactory.get_task_name_qt(false) + " - входящий поток от ЕПВВ. ";
            // Exactly one error gives the singular phrase. Any other count, zero included, gives
            // the plural phrase with the number: for example, three errors read "Обнаружено ошибок
            // - 3" and an empty list reads "Обнаружено ошибок - 0".
            if (err_messages.Count == 1)
                _notification_str += " Обнаружена ошибка:\r\n";
            else
                _notification_str += " Обнаружено ошибок - " + err_messages.Count.ToString() + ":\r\n";

            for (int i = 0; i < err_messages.Count; i++)
            {
                // No line break is added after the message text, so the separator follows on the
                // same line unless that text already ends with one.
                _notification_str += "  " + (i + 1).ToString() + ": " + err_messages[i];
                _notification_str += "========================================================================================\r\n";
            }

            _notification_str += "\r\n";
            // The closing sentence says the messages were excluded from further processing. This
            // method only reports that and excludes nothing itself.
            _notification_str += "Из-за ошибок, сообщения исключены из дальнейшей обработки\r\n";

            _notification_str += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();
            ///

            // отошлем
            if (smtpc.noter_on)
            {
                bool _send_s_flag = false;
                RCSendMail ssm = null;
                string to_fns = "";
                try
                {
                    MailMessage message = new MailMessage();
                    SmtpClient smtp_client = new SmtpClient();
                    smtp_client.Port = smtpc.smtp_port;
                    smtp_client.EnableSsl = smtpc.enable_ssl;
                    smtp_client.Host = smtpc.smtp_host;
                    smtp_client.Timeout = smtpc.time_out_ms;
                    smtp_client.DeliveryMethod = SmtpDeliveryMethod.Network;

                    if (smtpc.user_name_login.Trim() != "")
                    {
                        smtp_client.UseDefaultCredentials = false;
                        smtp_client.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                        smtp_client.UseDefaultCredentials = true;

                    /// кому
                    to_fns = smtpc.user_to;
                    if (this.to_addr.Trim() != "")
                        to_fns = this.to_addr;

                    message.From = new MailAddress(smtpc.user_from);

                    List<string> s_to_fns = null;
                    base_utils.extract_to_list(to_fns, out s_to_fns);

                    for (int ig = 0; ig < s_to_fns.Count; ig++)
                    {
                        message.To.Add(new MailAddress(s_to_fns[ig]));
                    }

                    message.Subject = "SVK_Client_notification";
                    if (to_subj.Trim() != "")
                        message.Subject = get_subj(is_test_flow, to_subj);

                    message.Body = _notification_str;
                    message.BodyEncoding = Encoding.UTF8;
                    message.SubjectEncoding = Encoding.UTF8;

                    string s_smtp_info = "На адрес(а) " + to_fns + " направлено уведомление \"" + RCNotifyAZV.sub_type_to_str(not_sub_type) + "\", " + DocCbAzvDbFactory.get_task_name(false);

                    // поить в модернизированную очередь
                    ssm = new RCSendMail(_notification_str, get_subj(is_test_flow, to_subj),
                            to_fns,
                            s_smtp_info,
                            this.name,
                            smtpc);

                    smtp_client.Send(message);
                    _send_s_flag = true;

                    smtp_client.Dispose();

                    REvent info_evnts = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, s_smtp_info, "");
                    info_evnts.log();
                }
                catch (SystemException sys_exc)
                {
                    RexBaseException rb = new RexBaseException(sys_exc);
                }
                catch (Exception exc)
                {
                    RexBaseException rb = new RexBaseException(exc.Message, exc.Message, true, false);
                }

                // On failure, the copy prepared before Send is queued and the warning names this
                // notification and its recipients.
                if (!_send_s_flag)
                {
                    /// очереди нет - добавим в список
                    RCSendMail.add_global_queue(ssm);

                    /// логируем в файл
                    REvent sys_evnts = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                        "Ошибка отправки email уведомления '" + this.name + "' пользователю " + to_fns,
                        "");
                    sys_evnts.log();
                }
            }
        }

        /// <summary>
        /// уведомление об ошибках, при обработке файлов из директорий на отправку / исходящих в папке szn
        /// </summary>
        /// <param name="smtpc"></param>
        /// <param name="out_files_errors"></param>
        public void try_send_notify_basic_error_files(RCSmtpNoterConfig smtpc, List<REventRuleFileError> out_files_errors, bool is_test_flow)
        {
            /// построим TXT
            /// 
            string _notification_str = "";
            if (is_test_flow)
                _notification_str += RCNotifyAZV.test_flow_st_prefix;

            // The wording here refers to files being prepared for sending to ЕПВВ, unlike the
            // incoming-flow error senders above.
            _notification_str += "Уважаемый сотрудник банка, данное уведомление сформировано в результате попытки обработки файлов ЭС по задаче " + DocCbAzvDbFactory.get_task_name_qt(false) + " на дальнейшую отправку на ЕПВВ.\r\n ";
            _notification_str += "Ошибки при обработке файлов:\r\n";

            // Count() is the LINQ extension, and on a List it gives the same value as the Count
            // property. Each entry uses the error's long message and is numbered from 1.
            for (int i = 0; i < out_files_errors.Count(); i++)
                _notification_str += "   " + (i + 1).ToString() + ". " + out_files_errors[i].get_long_message() + "\r\n";

            _notification_str += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();
            ///

            // отошлем
            if (smtpc.noter_on)
            {
                // Delivery repeats the shared sequence: a client per call, the address override,
                // the subject fallback, and queueing plus a warning when Send did not complete.
                bool _send_s_flag = false;
                RCSendMail ssm = null;
                string to_fns = "";
                try
                {
                    MailMessage message = new MailMessage();
                    SmtpClient smtp_client = new SmtpClient();
                    smtp_client.Port = smtpc.smtp_port;
                    smtp_client.EnableSsl = smtpc.enable_ssl;
                    smtp_client.Host = smtpc.smtp_host;
                    smtp_client.Timeout = smtpc.time_out_ms;
                    smtp_client.DeliveryMethod = SmtpDeliveryMethod.Network;

                    if (smtpc.user_name_login.Trim() != "")
                    {
                        smtp_client.UseDefaultCredentials = false;
                        smtp_client.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                        smtp_client.UseDefaultCredentials = true;

                    /// кому
                    to_fns = smtpc.user_to;
                    if (to_addr.Trim() != "")
                        to_fns = to_addr;

                    message.From = new MailAddress(smtpc.user_from);

                    List<string> s_to_fns = null;
                    base_utils.extract_to_list(to_fns, out s_to_fns);

                    for (int ig = 0; ig < s_to_fns.Count; ig++)
                    {
                        message.To.Add(new MailAddress(s_to_fns[ig]));
                    }

                    message.Subject = "SVK_Client_notification";
                    if (to_subj.Trim() != "")
                        message.Subject = get_subj(is_test_flow, to_subj);

                    message.Body = _notification_str;
                    message.BodyEncoding = Encoding.UTF8;
                    message.SubjectEncoding = Encoding.UTF8;

                    string s_smtp_info = "На адрес(а) " + to_fns + " направлено уведомление \"" + RCNotifyAZV.sub_type_to_str(not_sub_type) + "\", " + DocCbAzvDbFactory.get_task_name(false);

                    // поить в модернизированную очередь
                    ssm = new RCSendMail(_notification_str, get_subj(is_test_flow, to_subj),
                            to_fns,
                            s_smtp_info,
                            this.name,
                            smtpc);

                    smtp_client.Send(message);
                    _send_s_flag = true;

                    smtp_client.Dispose();

                    REvent info_evnts = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, s_smtp_info, "");
                    info_evnts.log();
                }
                catch (SystemException sys_exc)
                {
                    RexBaseException rb = new RexBaseException(sys_exc);
                }
                catch (Exception exc)
                {
                    RexBaseException rb = new RexBaseException(exc.Message, exc.Message, true, false);
                }

                if (!_send_s_flag)
                {
                    /// очереди нет - добавим в список
                    RCSendMail.add_global_queue(ssm);

                    /// логируем в файл
                    REvent sys_evnts = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                        "Ошибка отправки email уведомления '" + this.name + "' пользователю " + to_fns,
                        "");
                    sys_evnts.log();
                }
            }
        }


        /// <summary>
        /// Maps each of the four known sub-types to its display text, and any other value gives an
        /// empty string. sub_type_from_str and enum_all_sub_types_to_strlist rely on these texts
        /// staying distinct and stable.
        /// </summary>
        public static string sub_type_to_str(RCNotifyAZVType _nt)
        {
            if (_nt == RCNotifyAZVType.NOTIFY_AZV_IN_CB_NEW)
                return "Получение новых ЭС (в т.ч. и квитанций)";

            if (_nt == RCNotifyAZVType.NOTIFY_AZV_IN_ERROR)
                return "Ошибки при обработке входящих ЭС";

            if (_nt == RCNotifyAZVType.NOTIFY_AZV_OUT_BASIC_ERROR)
                return "Ошибка отправки";

            if (_nt == RCNotifyAZVType.NOTIFY_AZV_OUT_REPORT)
                return "Отправка отчетности и изменение статуса";

            return "";
        }

        /// <summary>
        /// Заполнить вспомогательный массив строк с названиями подтипов оповещения
        /// </summary>
        /// <returns></returns>
        public static List<string> enum_all_sub_types_to_strlist()
        {
            // The list is built by calling sub_type_to_str, so its texts always match what
            // sub_type_from_str compares against.
            List<string> _ret = new List<string>();

            /// порядок элементов в списке должен строго совпадать с нумерацией типов оповещения
            _ret.Add(sub_type_to_str(RCNotifyAZVType.NOTIFY_AZV_IN_CB_NEW));
            _ret.Add(sub_type_to_str(RCNotifyAZVType.NOTIFY_AZV_IN_ERROR));
            _ret.Add(sub_type_to_str(RCNotifyAZVType.NOTIFY_AZV_OUT_BASIC_ERROR));
            _ret.Add(sub_type_to_str(RCNotifyAZVType.NOTIFY_AZV_OUT_REPORT));

            return _ret;
        }

        /// <summary>
        /// Дефолтовая тема письма для клонируемых уведомлений (переопределяется для разных подтипов)
        /// </summary>
        /// <returns></returns>
        public override string get_default_subject()
        {
            // Joins the base caption for n_type with the sub-type text. For example, the outgoing
            // basic error sub-type gives the caption, a comma and "Ошибка отправки".
            return RCNotify.get_not_caption_by_type(this.n_type) + ", " + sub_type_to_str(this.not_sub_type);
        }

        /// <summary>
        /// Reverses sub_type_to_str by comparing the input with each known text in turn. Only an
        /// exact match counts, so text differing in case or spacing, an empty string or null all
        /// fall through to the default below.
        /// </summary>
        public static RCNotifyAZVType sub_type_from_str(string _st)
        {
            if (_st == sub_type_to_str(RCNotifyAZVType.NOTIFY_AZV_IN_CB_NEW))
                return RCNotifyAZVType.NOTIFY_AZV_IN_CB_NEW;

            if (_st == sub_type_to_str(RCNotifyAZVType.NOTIFY_AZV_IN_ERROR))
                return RCNotifyAZVType.NOTIFY_AZV_IN_ERROR;

            if (_st == sub_type_to_str(RCNotifyAZVType.NOTIFY_AZV_OUT_BASIC_ERROR))
                return RCNotifyAZVType.NOTIFY_AZV_OUT_BASIC_ERROR;

            if (_st == sub_type_to_str(RCNotifyAZVType.NOTIFY_AZV_OUT_REPORT))
                return RCNotifyAZVType.NOTIFY_AZV_OUT_REPORT;

            // Unmatched input maps to NOTIFY_AZV_IN_CB_NEW, the same value the not_sub_type field
            // starts with.
            return RCNotifyAZVType.NOTIFY_AZV_IN_CB_NEW;
        }
    }
}
