/*
 * Implements the 5930 stream: an e-mail notifier for 550-P processing, two file enumerators, and
 * the workflow operation that handles incoming 5930 files. RCNotifyCb550 keeps three send flags
 * plus an optional recipient and subject. It saves them to XML and reads them back, and it mails
 * text through System.Net.Mail.SmtpClient, passing any unsent message to RCSendMail's global
 * queue. Cb5930OutFileEnumerator lists outgoing files that pass the 5930 name check.
 * CbP5_5930DirEnumerator accepts transport archives and orders file names. RCRuleOperation5930In
 * checks the license and makes sure a tr_rules row exists for its flow. It publishes its output
 * masks into static Doc5930DbFactory fields, then processes input files in numbered groups through
 * Cb5930InContext.
 */
using lkcb_workflow;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Linq;

namespace ixvobex
{
    /// <summary>
    /// Уведомление по положению 550-П.
    /// </summary>
    public class RCNotifyCb550 : RCNotify
    {
        /// <summary>
        /// Слать ли сигнал о документах.
        /// </summary>
        public bool send_on_docs = true;

        /// <summary>
        /// Слать ли сигнал об УВЭДОМЖВК входящем.
        /// </summary>
        public bool send_on_uved_in = true;

        /// <summary>
        /// Слать ли сигнал об УВЭДОМЖВК исходящем.
        /// </summary>
        public bool send_on_uved_out = true;
        /// <summary>
        /// конструктор
        /// </summary>
        /// <param name="_name">имя</param>
        /// <param name="_id">id</param>
        public RCNotifyCb550(String _name, Int32 _id) :
            base(RCNotifyType.NOTIFY_TYPE_CB_550, false, _id, _name)
        {
        }
        /// <summary>
        /// конструктор копирования
        /// </summary>
        /// <param name="_other"></param>
        public RCNotifyCb550(RCNotifyCb550 _other) : base(_other)
        {
            // The whole object is passed to the base copy constructor; this body copies only the
            // three flags declared in this class.
            send_on_docs = _other.send_on_docs;
            send_on_uved_in = _other.send_on_uved_in;
            send_on_uved_out = _other.send_on_uved_out;
        }
        /// <summary>
        /// Подготовка номера вкладки для PopupWindow Editor.
        /// </summary>
        /// <returns></returns>
        public override int get_tab_panel_index()
        {
            // The index is a constant, so every RCNotifyCb550 opens on the same tab whatever its
            // flag values.
            return 6;
        }

        /// <summary>
        /// Чтение notify из xml.
        /// </summary>
        /// <param name="_xml_data"></param>
        public override void unpack_from_xml(string _xml_data)
        {
            // XmlDocument.Load parses the whole string, so malformed XML throws XmlException out
            // of this method before any field changes.
            var xml_doc = new System.Xml.XmlDocument();
            xml_doc.Load(new StringReader(_xml_data));
            // The XmlNodeList indexer returns null when no element has this name, which the next
            // check relies on.
            var root_el = xml_doc.GetElementsByTagName("RCNotifyCb550")[0];
            // Without a root element the method returns early and leaves every field unchanged,
            // including to_addr and to_subj.
            if (root_el == null)
            {
                return;
            }
            // Recipient and subject are cleared only after the root is found, so a saved notify
            // without <to> or <subj> reloads with empty strings. Flags missing from the XML keep
            // their current values, which are true in a new object.
            to_addr = "";
            to_subj = "";
            for (int i = 0; i < root_el.ChildNodes.Count; i++)
            {
                // Every child of the root must be an element; the cast throws for any other node
                // type, such as an XML comment.
                var child_chem = (XmlElement)root_el.ChildNodes[i];
                var t = child_chem.InnerText;
                if (child_chem.Name == "send_on_docs")
                {
                    // Only the exact lowercase text "true" gives true; "True", "1" or an empty
                    // element all give false.
                    send_on_docs = t == "true";
                }
                if (child_chem.Name == "send_on_uved_in")
                {
                    send_on_uved_in = t == "true";
                }
                if (child_chem.Name == "send_on_uved_out")
                {
                    send_on_uved_out = t == "true";
                }

                // Children are matched by name, so their order does not matter and unknown names
                // are skipped.
                if (child_chem.Name == "to")
                {
                    to_addr = t;
                }
                if (child_chem.Name == "subj")
                {
                    to_subj = t;
                }
            }
        }
        /// <summary>
        /// Упаковка в xml.
        /// </summary>
        /// <returns></returns>
        public override string get_xml_val()
        {
            // The XML is built by plain concatenation with CRLF after each element. The write
            // order differs from nothing the reader needs, because unpack_from_xml matches
            // children by name.
            string result = "<RCNotifyCb550>\r\n";
            result = result + "<send_on_docs>";
            result = result + xml_utils.bool_to_xml_str(send_on_docs);
            result = result + "</send_on_docs>\r\n";
            result = result + "<send_on_uved_out>";
            result = result + xml_utils.bool_to_xml_str(send_on_uved_out);
            result = result + "</send_on_uved_out>\r\n";
            result = result + "<send_on_uved_in>";
            result = result + xml_utils.bool_to_xml_str(send_on_uved_in);
            result = result + "</send_on_uved_in>\r\n";

            // A blank or whitespace-only address is not written at all, and unpack_from_xml then
            // restores it as an empty string.
            if (to_addr.Trim() != "")
            {
                result = result + "<to>";
                result = result + xml_utils.str_to_xml(to_addr);
                result = result + "</to>\r\n";
            }
            if (to_subj.Trim() != "")
            {
                result = result + "<subj>";
                result = result + xml_utils.str_to_xml(to_subj);
                result = result + "</subj>\r\n";
            }

            result = result + "</RCNotifyCb550>\r\n";
            return result;
        }
        /// <summary>
        /// Отправить notify об ошибке при обработке файлов закрытия.
        /// </summary>
        /// <param name="smtpc"></param>
        /// <param name="error_text"></param>
        /// <param name="tran_file_short"></param>
        /// <param name="long_f_names"></param>
        public void send_notify_on_error(
            RCSmtpNoterConfig smtpc, 
            List<String> error_text,
            String tran_file_short,
            List<string> long_f_names = null)
        {
            // The body starts with a fixed greeting, then names either the transport archive or
            // files in general.
            string notify_text = "Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки ";
            // An empty tran_file_short selects the generic "received files" wording; any other
            // value is inserted as the archive name followed by a colon.
            if (tran_file_short != "")
            {
                notify_text = notify_text + "принятого по положению 550-П транспортного архива " + tran_file_short + ":\r\n";
            }
            else
            {
                notify_text = notify_text + "принятых файлов по положению 550-П:\r\n";
            }

            // Error lines are joined with ",\r\n": ["A", "B"] becomes "A,\r\nB". An empty list
            // adds nothing before the blank line that follows.
            for (int i = 0; i < error_text.Count; i++)
            {
                if (i > 0)
                {
                    notify_text = notify_text + ",\r\n";
                }
                notify_text = notify_text + error_text[i];
            }
            notify_text = notify_text + "\r\n\r\n";

            // A null list means a single input file was moved to the error folder. Otherwise each
            // path is listed on its own indented line by file name only, e.g. "C:\in\a.xml"
            // becomes "   a.xml"; an empty list leaves just the heading.
            if (long_f_names == null)
            {
                notify_text = notify_text +
                    "Входной файл перенесен в папку ошибочных";
            }
            else
            {
                notify_text = notify_text +
                    "Список файлов, которые были исключены из дальнейшей обработки и перенесены в раздел ошибочных:";
                for(int i = 0; i < long_f_names.Count; i++)
                {
                    notify_text = notify_text + "\r\n   " + Path.GetFileName(long_f_names[i]);
                }
            }
            // DateTime.Now.ToString() uses the current culture's date format.
            notify_text = notify_text + "\r\n\r\nДата формирования уведомления: " +
                DateTime.Now.ToString();

            // writeEvents is true, so the outcome is always logged, with an empty detail text.
            send_notify(smtpc, notify_text, true);
        }

        /// <summary>
        /// Отправить notify.
        /// </summary>
        /// <param name="smtpc"></param>
        /// <param name="text"></param>
        /// <param name="writeEvents"></param>
        /// <param name="eventText"></param>
        protected void send_notify(RCSmtpNoterConfig smtpc, string text, bool writeEvents, string eventText = null)
        {
            // res becomes true only after Send returns. It decides both whether the message is
            // queued and which event is logged.
            bool res = false;

            // When notifications are off in the SMTP config, nothing is sent, queued or logged.
            if (smtpc.noter_on)
            {
                string addr_to_send_text = "";
                RCSendMail send_ob = null;
                System.Net.Mail.SmtpClient client = null;

                try
                {
                    client = new System.Net.Mail.SmtpClient();
                    client.Port = smtpc.smtp_port;
                    client.EnableSsl = smtpc.enable_ssl;
                    client.Host = smtpc.smtp_host;
                    // Timeout is in milliseconds, so a synchronous Send gives up after 10 seconds.
                    client.Timeout = 10000;
                    client.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
                    // A null or empty login means default credentials; otherwise the configured
                    // login and password are sent as NetworkCredential.
                    client.UseDefaultCredentials = string.IsNullOrEmpty(smtpc.user_name_login);
                    if (!client.UseDefaultCredentials)
                    {
                        client.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    System.Net.Mail.MailMessage mailMessage = new System.Net.Mail.MailMessage();
                    // MailAddress throws FormatException for a malformed address; it is a
                    // SystemException and is handled by the first catch.
                    mailMessage.From = new System.Net.Mail.MailAddress(smtpc.user_from);

                    // The notify's own to_addr, when non-empty, takes priority over the config's
                    // user_to.
                    addr_to_send_text = string.IsNullOrEmpty(to_addr) ? smtpc.user_to : this.to_addr;
                    List<String> addr_list = null;
                    // base_utils.extract_to_list turns the address string into a list, and each
                    // entry becomes a separate To recipient.
                    base_utils.extract_to_list(addr_to_send_text, out addr_list);
                    for (int j = 0; j < addr_list.Count; j++)
                    {
                        mailMessage.To.Add(new System.Net.Mail.MailAddress(addr_list[j]));
                    }

                    // Without its own subject, the mail goes out with the fixed subject
                    // "SVK_Client_notification".
                    mailMessage.Subject = string.IsNullOrEmpty(to_subj) ? "SVK_Client_notification" : this.to_subj;
                    mailMessage.Body = text;
                    mailMessage.BodyEncoding = System.Text.Encoding.UTF8;
                    mailMessage.SubjectEncoding = System.Text.Encoding.UTF8;


                    // send_ob is created before Send, so a failure during Send still leaves an
                    // object for the global queue below.
                    send_ob = new RCSendMail(text, this.to_subj, addr_to_send_text, "", name, smtpc);
                    client.Send(mailMessage);
                    res = true;
                    // After a successful send the client is disposed and set to null, so the
                    // finally block does not dispose it twice.
                    client.Dispose();
                    client = null;
                }
                catch (SystemException exc)
                {
                    new RexBaseException(exc);
                }
                catch (Exception e)
                {
                    new RexBaseException(e.Message, e.Message, true, false);
                }
                finally
                {
                    if (client != null)
                    {
                        client.Dispose();
                        client = null;
                    }
                }

                // Any unsuccessful attempt hands send_ob to RCSendMail.add_global_queue.
                if (!res)
                {
                    RCSendMail.add_global_queue(send_ob);
                }

                // Success logs a user-level info event with the addresses and the optional
                // eventText as detail. Failure logs a system-level warning with no detail.
                if (writeEvents)
                {
                    if (res)
                    {
                        new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, "Пользователю " + addr_to_send_text + " направлено уведомление '" + name + "' по эл.почте.",
                            eventText == null ? "" : eventText).log();
                    }
                    else
                    {
                        new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки уведомления '" + name + "' пользователю " + addr_to_send_text + "' по эл.почте.",
                            "").log();
                    }
                }
            }
        }

        /// <summary>
        /// Корректность настройки.
        /// </summary>
        /// <param name="err_msg"></param>
        /// <returns></returns>
        public bool check_is_valid(out string err_msg)
        {
            // err_msg is always assigned, and it is empty on success.
            err_msg = "";
            // At least one of the three flags must be set: all three false gives false plus a
            // message, and any single true flag passes.
            if (this.send_on_docs == false &&
                this.send_on_uved_in == false &&
                this.send_on_uved_out == false)
            {
                err_msg = "Хотя бы один из режимов должен быть выставлен!";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Отправить с указанием события.
        /// </summary>
        /// <param name="smtpc"></param>
        /// <param name="noteText"></param>
        /// <param name="eventText"></param>
        public void send_notify_with_event(RCSmtpNoterConfig smtpc, string noteText, string eventText = null)
        {
            // The text is a fixed header, two blank lines, the caller's noteText, two blank lines,
            // then the generation time.
            string text = "Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки принятых файлов по положению 550-П:\r\n\r\n" +
                noteText + "\r\n\r\n" + "Дата формирования уведомления: " + DateTime.Now.ToString();
            // An event is written only when eventText is supplied; with the default null the send
            // is not logged at all.
            send_notify(smtpc, text, eventText != null, eventText);
        }

    }

    /// <summary>
    /// Файл ведомости на вывоз. Перечисление.
    /// </summary>
    class Cb5930OutFileEnumerator : RCFileEnumerator
    {
        /// <summary>
        /// Бд.
        /// </summary>
        protected PsDb db_conn;
        /// <summary>
        /// Это тестовый режим?
        /// </summary>
        protected bool is_test;
        /// <summary>
        /// конструктор
        /// </summary>
        /// <param name="_db_conn"></param>
        /// <param name="_is_test"></param>
        public Cb5930OutFileEnumerator(
            PsDb _db_conn, bool _is_test)
        {
            // The connection is used for RDbFilesFactory, and the test flag picks the abonent
            // type, during every enumeration.
            db_conn = _db_conn;
            is_test = _is_test;
        }
        /// <summary>
        /// Список файлов из каталога.
        /// </summary>
        /// <param name="f_mas"></param>
        /// <param name="mask"></param>
        /// <param name="exclude_files"></param>
        /// <param name="inversion_flag"></param>
        /// <returns></returns>
        public override bool enum_files_by_mask(out string[] f_mas, string mask, string[] exclude_files,
            bool inversion_flag)
        {
            // f_mas is set first so that every return path, including the early one, yields a
            // non-null array.
            f_mas = new String[0];
            // was_called is set before any early return, so a call against a missing directory
            // still counts as made.
            was_called = true;

            string search_path, f_name_mask;
            // The full mask is split into the directory to search and the file-name pattern passed
            // to GetFiles below.
            file_utils.split_long_mask_for_short(mask, out search_path, out f_name_mask);

            // A missing directory is not an error: the method returns true with an empty list.
            if (!Directory.Exists(search_path))
            {
                return true;
            }

            RDbFilesFactory factory = new RDbFilesFactory(db_conn);

            // в этой переменной храним только адресата..
            List<String> f_cb_names_list = null;
            string not_u_bic = "";
            RDbFilesFactory.EDbFileAbonents f_name_ab_type = RDbFilesFactory.EDbFileAbonents.DB_FILE_AB_NOT_SET;
            // The test flag selects the test or production 5930 sender abonent type for the
            // factory call.
            if (is_test)
            {
                f_name_ab_type = RDbFilesFactory.EDbFileAbonents.DB_FILE_AB_5930_KO_SENDER_TEST;
            }
            else
            {
                f_name_ab_type = RDbFilesFactory.EDbFileAbonents.DB_FILE_AB_5930_KO_SENDER;
            }
            // The factory is asked for a new file group for this abonent type and directory before
            // the files are listed.
            factory.get_new_f_group(f_name_ab_type, out f_cb_names_list, "", search_path, out not_u_bic);

            FileInfo[] fileList = new DirectoryInfo(search_path).GetFiles(f_name_mask);
            // Files are sorted by upper-cased name, so the result order does not depend on the
            // order the file system returns them in.
            fileList = fileList.OrderBy(p => p.Name.ToUpper()).ToArray();
            var f_l = new List<String>();
            for (int i = 0; i < fileList.Length; i++)
            {
                var ext = Path.GetExtension(fileList[i].Name).ToUpper();
                var is_excluded = false;
                // Exclusions are compared as full paths, ignoring case, so exclude_files must be
                // non-null and hold full paths.
                for (int j = 0; j < exclude_files.Length; j++)
                {
                    if (exclude_files[j].ToLower() == fileList[i].FullName.ToLower())
                    {
                        is_excluded = true;
                        break;
                    }
                }
                // A file is kept only when its name passes the 5930 check for outgoing documents
                // and it is not excluded.
                if (
                    Doc5930DbFactory.is_es_fname_valid_5930(fileList[i].FullName, EDocIOType.DOC_OUT) &&
                    !is_excluded
                    )
                {
                    f_l.Add(fileList[i].FullName);
                }
            }
            f_mas = f_l.ToArray();
            // The method returns true on every path; an empty array means nothing matched.
            return true;
        }
    }

    /// <summary>
    /// Файл ведомости на ввоз. Перечисление.
    /// </summary>
    class CbP5_5930DirEnumerator : CbP5DirEnumerator
    {
        /// <summary>
        /// конструктор
        /// </summary>
        /// <param name="_db_conn"></param>
        /// <param name="_in_rule_names"></param>
        public CbP5_5930DirEnumerator(PsDb _db_conn, string[] _in_rule_names) : base(_db_conn, _in_rule_names) { }
        /// <summary>
        /// Проверка имен файлов из транспортного архива.
        /// </summary>
        /// <param name="names"></param>
        /// <param name="set_readed"></param>
        /// <returns></returns>
        public override bool check_short_file_names(List<string> names, out bool set_readed)
        {
            // set_readed is false unless a matching name is found.
            set_readed = false;
            // The archive is accepted as soon as any one name passes the incoming 5930 name check,
            // which also sets set_readed. An empty list returns false.
            for (int i = 0; i < names.Count; i++)
            {
                if (Doc5930DbFactory.is_es_fname_valid_5930(names[i], EDocIOType.DOC_IN))
                {
                    set_readed = true;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Сортировка имен.
        /// </summary>
        /// <param name="files"></param>
        /// <returns></returns>
        public override List<string> sort_list(List<string> files)
        {
            // Files are grouped by the number taken from each short name, and SortedList keeps the
            // groups in ascending numeric order. Keys 7 and 3 give group 3 first.
            SortedList<Int64, List<string>> sl = new SortedList<Int64, List<string>>();
            for (int i = 0; i < files.Count; i++)
            {
                Int64 num = 0;
                DocP5DbFactoryBase.get_short_file_name_wop5_pref(files[i], out num);

                // Files that share a number are collected into the same list in their input order.
                if (!sl.ContainsKey(num))
                {
                    sl[num] = new List<string>();
                }

                sl[num].Add(files[i]);
            }

            List<string> result = new List<string>();
            var kl = sl.Keys;
            for (int i = 0; i < kl.Count; i++)
            {
                var lis = sl[kl[i]];
                for(int j = 0; j < lis.Count; j++)
                {
                    // Within each group, .XML files come first, matched without regard to case,
                    // and all other files follow. Both passes keep the input order, so ["a.sig",
                    // "a.xml"] with one number becomes ["a.xml", "a.sig"].
                    if (Path.GetExtension(lis[j]).ToUpper() == ".XML")
                    {
                        result.Add(lis[j]);
                    }
                }
                for (int j = 0; j < lis.Count; j++)
                {
                    if (Path.GetExtension(lis[j]).ToUpper() != ".XML")
                    {
                        result.Add(lis[j]);
                    }
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Правило на обработку входящих 5930.
    /// </summary>
    class RCRuleOperation5930In : RCRuleOperationBase
    {
        /// <summary>
        /// The constant is assigned to op_name_idx in the constructor.
        /// </summary>
        public const Int32 OP_NAME_INDEX = 39;
        /// <summary>
        /// последний раз предупредили об ошибке авторизации (в этом сеансе работы)
        /// </summary>
        public static DateTime dt_warn_auth = DateTime.MinValue;
        /// <summary>
        /// Указывает, тестовый ли это режим.
        /// </summary>
        protected bool is_test_flow;
        /// <summary>
        /// конструктор
        /// </summary>
        public RCRuleOperation5930In()
        {
            this.op_name_idx = RCRuleOperation5930In.OP_NAME_INDEX;

            // op_info is the text describing the operation and its single parameter.
            this.op_info =
                "5930_IN\r\n" +
                " - обработка входящей отчетности 5930\r\n" +
                "Входные параметры:\r\n" +
                " параметр 1 - список файлов.\r\n" +
                "    Тип:Файловый, список.\r\n";

            // There is exactly one input, a file list given by mask; try_run reads its runtime
            // values from input_params[0].
            this.input_params = new RCOpArgDescriptor[1];
            this.input_params[0] = new RCOpArgDescriptor();
            this.input_params[0].arg_info = "входной список файлов. (маска)";
            this.input_params[0].arg_name = "Входной список файлов";
            this.input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            this.input_params[0].is_file_type = true;
            this.input_params[0].is_list = true;

            // result holds the mask for reply messages and result_secondary the mask for
            // initiative messages. post_load_xml copies both into Doc5930DbFactory.
            this.result = new RCOpArgDescriptor();
            this.result.arg_info = "маска пути файлов назначения (Ответные ЭС)";
            this.result.arg_name = "маска пути файлов назначения (Ответные ЭС)";
            this.result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            this.result.is_list = true;

            this.result_secondary = new RCOpArgDescriptor();
            this.result_secondary.arg_info = "маска пути файлов назначения (Инициативные ЭС)";
            this.result_secondary.arg_name = "маска пути файлов назначения (Инициативные ЭС)";
            this.result_secondary.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            this.result_secondary.is_list = true;

            // try_run reads flag_in_files_removed before deleting input files after each processed
            // group.
            this.flag_in_files_removed = true;
            flag_may_block_process = true;
        }

        /// <summary>
        /// Не нужно ли блокировать все выполнение операций?
        /// </summary>
        /// <returns></returns>
        public override bool is_RO_flag_may_block_process()
        {
            // The method always returns true, independent of the field set in the constructor.
            return true;
        }
        /// <summary>
        /// Не нужно ли удалять входные файлы?
        /// </summary>
        /// <returns></returns>
        public override bool is_RO_flag_in_files_removed()
        {
            // The method always returns false, independent of flag_in_files_removed.
            return false;
        }
        /// <summary>
        /// Копирование.
        /// </summary>
        /// <returns></returns>
        public override RCRuleOperationBase create_copy()
        {
            // A copy is a new instance with base parameters copied from this one; is_test_flow is
            // the only field of this class that is carried over.
            RCRuleOperation5930In result = new RCRuleOperation5930In();
            result.copy_base_class_params_from(this);
            result.is_test_flow = this.is_test_flow;
            return result;
        }
        /// <summary>
        /// загрузка из Xml
        /// </summary>
        /// <param name="elem_name"></param>
        /// <param name="elem_val"></param>
        public override void load_xml_process_child_elem(string elem_name, string elem_val)
        {
            // Only the is_test_flow element is recognised, and an empty value leaves the flag
            // unchanged. bool.Parse accepts "True" or "False" in any case and throws
            // FormatException for other text.
            if ((elem_name == "is_test_flow") &&
                (elem_val.Trim() != ""))
            {
                this.is_test_flow = bool.Parse(elem_val.Trim());
            }
        }
        /// <summary>
        /// Сохранение в Xml
        /// </summary>
        /// <returns></returns>
        public override string get_xml_child_elems()
        {
            // bool.ToString writes "True" or "False", which load_xml_process_child_elem reads back
            // with bool.Parse.
            string result = "<is_test_flow>" +
                is_test_flow.ToString() +
                "</is_test_flow>\r\n";
            return result;
        }

        /// <summary>
        /// Проверка и обработка правил для тестового режима. 
        /// </summary>
        /// <param name="db_conn"></param>
        /// <param name="err_msg"></param>
        private void check_and_update_in_rules_test_for_5930(PsDb db_conn, out string err_msg)
        {
            err_msg = "";
            try
            {
                // The node id is looked up for report type 4001u. The last argument is true here
                // and false in the production variant.
                RCP5AccMapConfig acc_map = new RCLocalDbConfig(db_conn).get_current_p5_acc_map_config();
                bool was_error = false;
                bool has_only_prod_nodes = false;
                string tr_node_id = acc_map.get_node_id_for_otch_type(db_conn, 4001u, out has_only_prod_nodes, out was_error, true);
                // If no portal accounts are configured, the method stops with a message and
                // inserts nothing.
                if (was_error)
                {
                    err_msg = "В ВПБР клиенте не настроены учетные записи для работы с порталом ЕПВВ!";
                    return;
                }
                // A mapping that contains only production nodes is rejected, because the test flow
                // needs a test account.
                if (has_only_prod_nodes)
                {
                    err_msg = "Необходимо назначить соответствие потока 5930 и тестовой УЗ ЕПВВ в настройках RCollector!";
                    return;
                }

                // при необходимости - добавляем правило в tr_rules
                NpgsqlDataReader res = null;
                res = null;
                int id_v = -1;
                // The existing test rule is found by its fixed name with io_type 0, and only the
                // first row's id is used.
                db_conn.do_exec_query("SELECT \"id\" FROM tr_rules WHERE name = 'Активы_КО_входящие_тестовый' AND io_type=0 ",
                    out res, true, true);
                if (res.Read())
                {
                    id_v = (int)res["id"];
                }
                res.Close();
                // id_v stays -1 when no row was found, so a rule is inserted only when it is
                // missing; an existing rule is left as it is.
                if (id_v < 0)
                {
                    // добавляем правило без обработки
                    var new_id = db_conn.get_seq_and_incr("tr_rules_id_seq", true);
                    string tr_filter_param = "";
                    string action_param = "";
                    // Action and filter parameters are derived from the "Zadacha_20" key.
                    RCP5TranInterHelper.get_in_rule_parameters("Zadacha_20", out action_param, out tr_filter_param);

                    // The numeric id is written into the SQL text, while node id, action and
                    // filter are passed as :param01 to :param03. The row is created active, with
                    // pr 1 and io_type 0.
                    db_conn.do_command_query_par("INSERT INTO public.tr_rules(id, tr_node_id, " +
                        " action_param, pr," +
                        " active,name,filter_param,io_type) " +
                        "VALUES(" + new_id.ToString() + ", :param01, :param02, 1, " +
                        " true, 'Активы_КО_входящие_тестовый', " +
                        " :param03,0 )",
                        new string[] { tr_node_id, action_param, tr_filter_param },
                        true, true);
                }
            }
            catch (Exception exc)
            {
                err_msg = "Возникла ошибка: " + exc.Message;
            }
        }
        /// <summary>
        /// Добавление по элсообщению 5930 правило обработки.
        /// </summary>
        /// <param name="db_conn"></param>
        /// <param name="err_msg"></param>
        private void check_and_update_in_rules_for_5930(PsDb db_conn, out string err_msg)
        {
            err_msg = "";
            try
            {
                // при необходимости - добавляем правило в tr_rules
                NpgsqlDataReader res = null;
                res = null;
                int id_v = -1;
                // This is the production rule, which differs from the test variant only in its
                // name.
                db_conn.do_exec_query("SELECT \"id\" FROM tr_rules WHERE name = 'Активы_КО_входящие' AND io_type=0 ",
                    out res, true, true);
                if (res.Read())
                {
                    id_v = (int)res["id"];
                }
                res.Close();
                if (id_v < 0)
                {
                    // добавляем правило без обработки
                    var new_id =  db_conn.get_seq_and_incr("tr_rules_id_seq", true);
                    string tr_filter_param = "";
                    string action_param = "";
                    string tr_node_id = "";

                    // The account mapping is consulted only when the row must be created, so an
                    // existing production rule needs no mapping.
                    RCP5AccMapConfig acc_map = new RCLocalDbConfig(db_conn).get_current_p5_acc_map_config();
                    bool was_error = false;
                    bool has_only_prod_nodes = false;
                    // Passing false gives the production node for the same report type.
                    tr_node_id = acc_map.get_node_id_for_otch_type(db_conn, 4001u, out has_only_prod_nodes, out was_error, false);
                    if (was_error)
                    {
                        err_msg = "В ВПБР клиенте не настроены учетные записи для работы с порталом ЕПВВ!";
                        return;
                    }
                    RCP5TranInterHelper.get_in_rule_parameters("Zadacha_20", out action_param, out tr_filter_param);

                    db_conn.do_command_query_par("INSERT INTO public.tr_rules(id, tr_node_id, " +
                        " action_param, pr," +
                        " active,name,filter_param,io_type) " +
                        "VALUES(" + new_id.ToString() + ", :param01, :param02, 1, " +
                        " true, 'Активы_КО_входящие', " +
                        " :param03,0 )",
                        new string[] { tr_node_id, action_param, tr_filter_param },
                        true, true);
                }
            }
            catch (Exception exc)
            {
                err_msg = "Возникла ошибка: " + exc.Message;
            }
        }
        /// <summary>
        /// После выбора операции. Получение значений параметров по умолчанию.
        /// </summary>
        /// <param name="err_msg"></param>
        /// <param name="db"></param>
        /// <returns></returns>
        public override bool check_after_select(out string err_msg, PsDb db)
        {
            err_msg = "";
            // The license counts as wrong until a decoded key proves otherwise; a null db or an
            // empty EncodedKey keeps it wrong.
            bool is_wrong_auth = true;
            if (db != null)
            {
                var auth_cfg = new RCLocalDbConfig(db).get_current_auth_config();
                if (auth_cfg.EncodedKey != "")
                {
                    byte[] key_4_bytes = null;
                    DateTime expire_date = DateTime.MinValue;
                    byte editions = 0;
                    byte workers_dim = 0;
                    byte flags_v = 0;
                    // The license is accepted only if the key decodes and bit 0x80 of workers_dim
                    // is set.
                    if (CRAuthModel.decode_key2(auth_cfg.EncodedKey,
                        out key_4_bytes, out expire_date,
                        out editions, out workers_dim, out flags_v))
                    {
                        if ((workers_dim & 0x80) > 0)
                        {
                            is_wrong_auth = false;
                        }
                    }
                    // A valid key can still be rejected if the checksum of LicensedTo does not
                    // match key_4_bytes or the key has expired. If decoding failed, expire_date
                    // stays MinValue, so Now >= expire_date is true and the license is rejected.
                    byte[] crc_4_bytes_v = null;
                    CRAuthModel.my_crc32(auth_cfg.LicensedTo, out crc_4_bytes_v);
                    if ((!CRAuthModel.compare_crc(crc_4_bytes_v, key_4_bytes)) ||
                        DateTime.Now >= expire_date)
                    {
                        is_wrong_auth = true;
                    }
                }

                // With a valid license, the transport module must exist and the production
                // tr_rules row is created if missing. The test row is created in
                // save_from_controls_childs instead.
                if (!is_wrong_auth)
                {
                    if (!RCP5UpdaterTr.is_rc_tran_module_exists(db, false))
                    {
                        err_msg = "База данных не обновлена для работы с транспортным модулем!";
                        return false;
                    }

                    check_and_update_in_rules_for_5930(db, out err_msg);
                    if (err_msg != "")
                    {
                        return false;
                    }
                }
            }

            // Any license failure, including a null db, yields the "not supported" message and
            // false.
            if (is_wrong_auth)
            {
                err_msg = "Не поддерживается для данного типа лицензии";
                return false;
            }

            return true;
        }
        /// <summary>
        /// Сохранение параметров операции из контролов формы редактора.
        /// </summary>
        /// <param name="op_form"></param>
        /// <param name="func1"></param>
        /// <param name="func2"></param>
        /// <param name="func3"></param>
        /// <param name="db_conn"></param>
        /// <param name="p_rule"></param>
        /// <returns></returns>
        public override bool save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3,
            PsDb db_conn, RCRule p_rule)
        {
            // Checkbox 1 is the "Test flow" box created in init_controls.
            op_form.get_input_cb(1, ref is_test_flow);
            // In test mode the test tr_rules row is ensured first. A setup error is shown to the
            // user and the save is refused.
            if (is_test_flow)
            {
                string err_msg;
                check_and_update_in_rules_test_for_5930(db_conn, out err_msg);
                if (err_msg != "")
                {
                    base_utils.ShowErrorMessage(err_msg, "");
                    return false;
                }
            }


            // Both output masks must be filled. These checks run after the test rule setup, so a
            // rule row can already be inserted when the save is then refused.
            if (this.result.get_filled_text() == "")
            {
                base_utils.ShowErrorMessage("Параметр не должен быть пустым - маска пути файлов назначения (Ответные ЭС)", "");
                return false;
            }
            if (this.result_secondary.get_filled_text() == "")
            {
                base_utils.ShowErrorMessage("Параметр не должен быть пустым - маска пути файлов назначения (Инициативные ЭС)", "");
                return false;
            }

            return true;
        }
        /// <summary>
        /// Подготовка контролов настройки формы.
        /// </summary>
        /// <param name="op_form"></param>
        public override void init_controls(CFormRuleOpEdit op_form)
        {
            // Controls are built in a fixed order: base geometry, extras panel, the file-list
            // input, the test-flow checkbox, then the two result panels.
            op_form.Text = this.get_sdt_form_capture(op_form.op_n_pos);

            op_form.init_base_geometry(0);
            op_form.fill_extra_params_panel();
            op_form.fill_input_agr_ctrl(this.input_params[0], 1, false, false, false, null, null);
            // Checkbox index 1 must match the index read back by get_input_cb in
            // save_from_controls_childs.
            op_form.fill_input_cb(1, "Тестовый поток", this.is_test_flow);

            op_form.fill_result_panel(this.result);
            op_form.fill_result_secondary_panel(this.result_secondary);
        }
        /// <summary>
        /// Проверка, можно ли действовать.
        /// </summary>
        /// <param name="db_con"></param>
        /// <returns></returns>
        protected bool check_auth(PsDb db_con)
        {
            // проверка авторизации
            bool is_wrong_auth = true;
            // The license check repeats the one in check_after_select; the flow only needs a
            // database connection.
            var auth_cfg = new RCLocalDbConfig(db_con).get_current_auth_config();
            if (auth_cfg.EncodedKey != "")
            {
                byte[] key_4_bytes = null;
                DateTime expire_date = DateTime.MinValue;
                byte editions = 0;
                byte workers_dim = 0;
                byte flags_v = 0;
                if (CRAuthModel.decode_key2(auth_cfg.EncodedKey,
                    out key_4_bytes, out expire_date,
                    out editions, out workers_dim, out flags_v))
                {
                    if ((workers_dim & 0x80) > 0)
                    {
                        is_wrong_auth = false;
                    }
                }
                byte[] crc_4_bytes_v = null;
                CRAuthModel.my_crc32(auth_cfg.LicensedTo, out crc_4_bytes_v);
                if ((!CRAuthModel.compare_crc(crc_4_bytes_v, key_4_bytes)) ||
                    DateTime.Now >= expire_date)
                {
                    is_wrong_auth = true;
                }
            }

            // A license failure logs a system warning the first time, then again only when more
            // than 30 minutes have passed. A warning at 10:00 means a call at 10:20 stays silent
            // and one at 10:31 logs again.
            if (is_wrong_auth)
            {
                bool need_show_warn = false;
                if (RCRuleOperation5930In.dt_warn_auth == DateTime.MinValue)
                {
                    need_show_warn = true;

                }
                else
                {
                    if (RCRuleOperation5930In.dt_warn_auth.AddMinutes(30) < DateTime.Now)
                    {
                        need_show_warn = true;
                    }
                }

                if (need_show_warn)
                {
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ключ лицензии не поддерживает работу с 5930!", "").log();
                    // The time is stored in the static field, so the 30-minute window is shared by
                    // every instance of this operation.
                    RCRuleOperation5930In.dt_warn_auth = DateTime.Now;
                }
            }

            // True means the license allows 5930 processing.
            return (!is_wrong_auth);
        }
        /// <summary>
        /// Отсылка уведомлений об исключениях.
        /// </summary>
        /// <param name="notifyes"></param>
        /// <param name="dbc"></param>
        /// <param name="exc"></param>
        protected void send_notify_on_exception(
            List<RCNotify5930> notifyes,
            PsDb dbc,
            SystemException exc)
        {
            // The SMTP config is read from the local database on each call, and nothing is sent
            // when notifications are off.
            var smn_sender = new RCLocalDbConfig(dbc).get_current_smtp_noter_config();
            if (!smn_sender.noter_on)
            {
                return;
            }
            for (int i = 0; i < notifyes.Count; i++)
            {
                // Each notifier gets the exception and the test flag, and decides itself whether
                // and what to send.
                notifyes[i].try_send_notify_basic_error_exc(smn_sender, exc, this.is_test_flow);
            }
        }

        /// <summary>
        /// выполнение операций после успешной загрузки Xml
        /// </summary>
        public override void post_load_xml()
        {
            // The lock serialises writes to the static directory fields shared through
            // Doc5930DbFactory.
            lock (Doc5930DbFactory.p5_5930_dirs_locker)
            {
                // Test and production operations fill separate static fields, so both flows can be
                // loaded at once. Within one flow, the most recently loaded operation wins.
                if (this.is_test_flow)
                {
                    Doc5930DbFactory.test_dir_5930_in_rep_path = result.get_filled_text();
                    Doc5930DbFactory.test_dir_5930_in_init_path = result_secondary.get_filled_text();
                }
                else
                {
                    Doc5930DbFactory.dir_5930_in_rep_path = result.get_filled_text();
                    Doc5930DbFactory.dir_5930_in_init_path = result_secondary.get_filled_text();
                }
            }

        }

        /// <summary>
        /// Выполнение операции.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="s_proc"></param>
        /// <param name="f_recvr"></param>
        /// <param name="is_background_mode"></param>
        /// <returns></returns>
        public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
        {
            bool can_continue_process = false;

            // The processor is reset at the start of each run, and end_op below closes the run.
            s_proc.reset_for_new_op();

            // соединение с локальной базой..
            var db_con = context.get_db_con();
            // The rule name must match the tr_rules row created by the setup methods, because the
            // directory enumerator selects input by it.
            string act_n = "Активы_КО_входящие";
            if (is_test_flow)
            {
                act_n = "Активы_КО_входящие_тестовый";
            }
            // проверка вх.файлов..
            var dir_enm = new CbP5_5930DirEnumerator(db_con, new string[] { act_n });
            // Input files are collected through the 5930 enumerator only when check_auth succeeds.
            if (check_auth(db_con))
            {
                s_proc.fill_input_runtime_values(
                    this.input_params, get_op_name(),
                    flag_in_files_removed, flag_may_block_process, f_recvr, null,
                    dir_enm,
                    null);
            }

            string[] in_proxy_files = null;
            this.input_params[0].get_rt_values(out in_proxy_files);



            RCfData f_data = context.get_f_data();
            List<RCNotify5930> notifyes5930 = new List<RCNotify5930>();

            Cb5930InContext cb_in_context = null;
            // A null or empty file list goes to the else branch, where flag_may_block_process
            // decides the result.
            if (in_proxy_files != null &&
                in_proxy_files.Length > 0)
            {
                try
                {
                    // A missing transport module is raised as SystemException, so it follows the
                    // same error path as processing failures.
                    if (!RCP5UpdaterTr.is_rc_tran_module_exists(db_con, false))
                    {
                        throw new SystemException("БД не обновлена для работы с транспортным модулем");
                    }

                    List<RCNotify> notifyes = null;
                    // Only notifiers of sub-type NOTIFY_5930_IN_ERROR are kept for exception mail.
                    // The full active list is still passed to the processing context.
                    f_data.get_active_notificators(out notifyes,
                        RCNotifyType.NOTIFY_TYPE_5930);
                    for (int i = 0; i < notifyes.Count; i++)
                    {
                        var n5 = notifyes[i] as RCNotify5930;
                        if (n5 != null)
                        {
                            if (n5.not_sub_type == RCNotify5930Type.NOTIFY_5930_IN_ERROR)
                                notifyes5930.Add(n5);
                        }
                    }



                    // The operation is counted as successful and pending virtual events are
                    // flushed before any file is processed.
                    context.inc_succ_op_count();
                    context.flush_virtual_events();
                    cb_in_context = new Cb5930InContext(db_con,
                        TrGlobal.ProgDataAppDir, context, is_test_flow);
                    cb_in_context.set_notify_list(notifyes);

                    // Input files are grouped by number as in sort_list, and groups are processed
                    // in ascending order, each as a unit. Keys 5 and 2 give group 2 first.
                    SortedList<Int64, List<string>> sl =
                        new SortedList<long, List<string>>();
                    for (int i = 0; i < in_proxy_files.Length; i++)
                    {
                        Int64 num = 0;
                        DocP5DbFactoryBase.get_short_file_name_wop5_pref(in_proxy_files[i], out num);

                        if (!sl.ContainsKey(num))
                        {
                            sl.Add(num, new List<string>());
                        }

                        sl[num].Add(in_proxy_files[i]);
                    }

                    // can_continue_process is set true at the start of each group; a group with an
                    // error and no file backup clears it and stops the run.
                    can_continue_process = false;
                    for (int p = 0; p < sl.Keys.Count; p++)
                    {
                        List<string> k5_files = sl[sl.Keys[p]];
                        can_continue_process = true;
                        string err_desc = "";
                        int err_cou_v = 0;
                        int succ_cou_v = 0;

                        for (int k = 0; k < k5_files.Count; k++)
                        {
                            var err_d_v = "";
                            var id_v = (long)0;
                            // process_es_in also gets the size of the group. A failure with an
                            // empty err_desc counts neither as success nor as error, so the loop
                            // simply moves to the next file.
                            if (cb_in_context.process_es_in(k5_files[k],
                                out err_desc, out err_d_v, out id_v, k5_files.Count))

                            {
                                succ_cou_v++;
                            }
                            else
                            {
                                if (err_desc != "")
                                {
                                    err_cou_v++;
                                    // A real error is logged against the whole group, and the rest
                                    // of the group is skipped.
                                    new REventRuleFileError(f_recvr, context, err_desc, k5_files).log();
                                    // With file backup enabled, processing goes on with the next
                                    // group and this group's files are still removed below.
                                    // Without it, the run ends with an error result and the files
                                    // stay in place.
                                    if (context.get_rule_use_file_backup())
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        can_continue_process = false;
                                        context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, err_desc);
                                        break;
                                    }
                                }
                            }
                        }

                        // A group where no file succeeded or failed with a message holds no usable
                        // messages. It is reported in the error notifications and logged, and
                        // without file backup it stops the run.
                        if (succ_cou_v == 0 && err_cou_v == 0)
                        {
                            err_desc = "Ни один файл из списка файлов сообщения не является ЭС для задачи \"Активы КО\"";
                            cb_in_context.add_err_notify_info(sl.Keys[p], k5_files, err_desc);
                            new REventRuleFileError(f_recvr, context, err_desc, k5_files).log();
                            if (!context.get_rule_use_file_backup())
                            {
                                can_continue_process = false;
                                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, err_desc);
                            }
                        }


                        // Stopping here skips deleting this group's files as well as all later
                        // groups.
                        if (!can_continue_process)
                        {
                            break;
                        }

                        // удаляем исходные файлы, если это было задано..
                        for (int k = 0; k < k5_files.Count; k++)
                        {
                            // Files are removed only when the flag is set and the file still
                            // exists. With backup, the recoverer's safe delete is used; otherwise
                            // the file is deleted directly.
                            if (flag_in_files_removed && File.Exists(k5_files[k]))
                            {
                                if (context.get_rule_use_file_backup())
                                {
                                    f_recvr.make_safe_delete(k5_files[k]);
                                }
                                else
                                {
                                    File.Delete(k5_files[k]);
                                }
                            }
                        }
                    }
                }
                catch (SystemException exc)
                {
                    // Any SystemException stops the run. The message goes to the recoverer as the
                    // reason text and to the rule end result, and the error notifiers are mailed
                    // with the exception. Exceptions not derived from SystemException are not
                    // caught here.
                    new RexBaseException(exc);
                    can_continue_process = false;
                    f_recvr.set_input_rule_files_reason_text(exc.Message);
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, exc.Message);
                    send_notify_on_exception(notifyes5930, db_con, exc);
                }
                finally
                {
                    if (cb_in_context != null)
                    {
                        // Collected error notifications are sent whenever the context was created,
                        // including after an exception.
                        cb_in_context.send_err_notifyes();
                    }
                }
            }
            else
            {
                // проверяем блокировать ли дальнейшую обработку..
                if (flag_may_block_process)
                {
                    // With no input files, a blocking operation ends the rule's chain with the
                    // NO_NEW_OP result; a non-blocking one lets it continue.
                    can_continue_process = false;
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
                }
                else
                {
                    can_continue_process = true;
                }
            }


            // end_op runs on every path after the input check, matching reset_for_new_op at the
            // start.
            s_proc.end_op();

            // True lets the following operations of the rule run; false stops them.
            return can_continue_process;
        }
    }
}
