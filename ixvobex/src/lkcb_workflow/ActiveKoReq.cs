/*
 * Models one electronic message of the C1xx/C2xx form family, as an incoming or outgoing document.
 * It is built either from an XML file in a cache folder or from a row of the s_5930_files table.
 * For a file, the constructor reads the form code from the file name, parses header attributes
 * with read_priznak_header_params, and keeps the first error in oes_check_error instead of
 * throwing. Callers then add paths and transport data through the setters and call register_db,
 * which inserts the row and fills optional columns. The later write_db_* and
 * set_notify_in_msg_flag calls update that row. For a row read back from the database,
 * try_load_parent_es attaches the linked initiating document, and get_long_info, get_img_idx and
 * the status helpers turn the stored state into display text and an icon index.
 */
using System;
using Npgsql;
using System.IO;
using System.Security.Cryptography;
using ixvobex;
using System.Xml;

namespace lkcb_workflow
{
    /// <summary>
    /// All state lives in protected fields. Defaults are placeholder identifiers and empty strings,
    /// so display and SQL code can test for "" or DateTime.MinValue instead of null.
    /// </summary>
    public class ActiveKoReq
    {
        /// <summary>
        /// Direction of the message. Many branches below (root fields, status lines, icon choice,
        /// the C20X send check) depend on it.
        /// </summary>
        protected ixvobex.EDocIOType io_type = ixvobex.EDocIOType.DOC_IN;
        /// <summary>
        /// Size in bytes of the cached file. It also decides whether the file body is loaded into
        /// memory.
        /// </summary>
        protected long f_size;
        protected DateTime dt_create = DateTime.Now;
        /// <summary>
        /// Stays at the zero placeholder until the header EDAuthor attribute is read. A message
        /// rejected before parsing therefore still has printable identifiers.
        /// </summary>
        protected string es_author = "0000000000";
        protected string es_receiver = "0000000000";
        /// <summary>
        /// EDNo from the header, which the parser requires to be at least 9 characters.
        /// get_otch_date_precise also reads its first six characters as a time of day.
        /// </summary>
        protected string es_edno = "000000000";
        protected DateTime ed_doc_date = DateTime.Now.Date;
        protected string short_f_name = "";
        protected string short_f_name_woe = "";
        /// <summary>
        /// Form code taken from the first four characters of the file name, or from the
        /// doc_internal_type column. It selects the root XML tag and the C208-specific parsing.
        /// </summary>
        protected EDoc5930InternalType c_form;
        /// <summary>
        /// True for an incoming message that carries no EDRefID, and for every outgoing message.
        /// Incoming answers that reference an earlier message keep false.
        /// </summary>
        protected bool is_cb_initial=false;
        /// <summary>
        /// These root_* fields describe the message this one answers, taken from EDRefID. For
        /// outgoing messages they describe the message itself.
        /// </summary>
        protected string root_ed_no = "";
        protected string root_ed_author = "";
        protected DateTime root_ed_doc_date = DateTime.MinValue;
        protected EDoc5930InternalType root_c_form;
        /// <summary>
        /// Database file_id of the linked root document. Zero means no link, and
        /// sql_utils.LongOrNull is given 0 as its no-link value when inserting.
        /// </summary>
        protected long root_doc_id = 0;
        protected string root_doc_f_name_woe = "";
        /// <summary>
        /// Path of the XML file in the cache. The parser and the body loader read it, and it is
        /// stored in oes_path_cache.
        /// </summary>
        protected string cache_full_f_path = "";
        protected string attached_f_name = "";
        protected string attached_cache_f_path = "";
        protected string attached_backup_f_path = "";
        protected string full_backup_es_f_path = "";
        /// <summary>
        /// Result of a C208 control receipt: 0 means not set, 1 is shown as positive and 2 as
        /// negative. Any other value is printed as its number.
        /// </summary>
        protected int c208_res = 0;
        /// <summary>
        /// Built by appending the control code and the annotation text while parsing a C208
        /// message.
        /// </summary>
        protected string c208_annotation = "";
        /// <summary>
        /// The tr_* fields hold transport data for the message: file id, name and count, send time,
        /// message GUID and registration number. A zero tr_file_id means none has been recorded,
        /// and the database writers skip the transport columns.
        /// </summary>
        protected long tr_file_id = 0;
        protected int tr_f_count = 0;
        protected string tr_f_name = "";
        protected bool is_test_flow=false;
        protected DateTime tr_dt_send = DateTime.MinValue;
        protected string tr_msg_guid = "";
        /// <summary>
        /// Numeric last transport status. It stays -1 until loaded from tr_last_status, and the
        /// RP5Helper checks read it.
        /// </summary>
        protected int tr_last_status_i = -1;
        protected string tr_last_status_txt = "";
        protected DateTime tr_last_status_dt = DateTime.MinValue;
        protected string tr_regnum = "";
        protected DateTime tr_regnum_dt = DateTime.MinValue;
        /// <summary>
        /// File name of the last answer received for an outgoing message. A name starting with
        /// c208, in any case, is a control receipt and is treated apart from real answers.
        /// </summary>
        protected string last_es_answer_fname = "";
        /// <summary>
        /// Single slot for both parse errors and incoming processing warnings.
        /// get_parse_check_error, get_in_msg_warn_text and both setters all read or write this
        /// field.
        /// </summary>
        protected string oes_check_error = "";
        /// <summary>
        /// Row id in s_5930_files. It is set by register_db or by the database constructor, and 0
        /// means the message is not registered.
        /// </summary>
        protected long es_db_file_id = 0;
        /// <summary>
        /// Fallback row id set through set_es_pred_file_id. The update methods use it when
        /// es_db_file_id is still 0.
        /// </summary>
        protected long es_db_file_id_predecessor = 0;
        // Если это ответный документ то поле указывает на ЭС, являющийся инициативным
        protected ActiveKoReq related_root_doc = null;
        protected string abs_actual_path = "";
        protected string rcpt_file_guid = "";
        /// <summary>
        /// XML text of the cached file. It stays empty unless load_file_body succeeds, and only a
        /// non-empty body is written to s_5930_files_ext.
        /// </summary>
        protected string file_body = "";

        /// <summary>
        /// Formats the enum's integer value as C plus three zero-padded digits. For example, an
        /// underlying value of 7 gives "C007".
        /// </summary>
        public static string DocIntTypeToStrShort(EDoc5930InternalType _dt)
        {
            return "C" + ((int)_dt).ToString("D3");
        }

        /// <summary>
        /// Returns the same string as DocIntTypeToStrShort. It is used as the XML element name,
        /// with or without the "edo:" prefix.
        /// </summary>
        public static string DocIntTypeToTagName(EDoc5930InternalType _dt)
        {
            return "C" + ((int)_dt).ToString("D3");
        }

        /// <summary>
        /// Maps each known form to its full Russian title by checking each value in turn. NOT_SET
        /// and any unlisted value fall through to the "unknown request/answer type" text.
        /// </summary>
        public static string DocIntTypeToStrLong(EDoc5930InternalType _dt)
        {
            if (_dt == EDoc5930InternalType.DOC_TYPE_5930_C100)
                return "Запрос информации об активах, находящихся на рассмотрении, в пуле обеспечения или залоге по кредитам Банка России";
            if (_dt == EDoc5930InternalType.DOC_TYPE_5930_C101)
                return "Ходатайство о включении нерыночного актива в пул обеспечения по кредитам Банка России";
            if (_dt == EDoc5930InternalType.DOC_TYPE_5930_C102)
                return "Информация об изменении данных по активу";
            if (_dt == EDoc5930InternalType.DOC_TYPE_5930_C103)
                return "Обращение об отзыве ходатайства о включении нерыночного актива в пул обеспечения";
            if (_dt == EDoc5930InternalType.DOC_TYPE_5930_C104)
                return "Информация об изменении реквизитов организации";
            if (_dt == EDoc5930InternalType.DOC_TYPE_5930_C105)
                return "Бухгалтерская (финансовая) отчетность организации, обязанной по кредитному договору";
            if (_dt == EDoc5930InternalType.DOC_TYPE_5930_C106)
                return "Информация в неструктурированном виде, поступающая от КО";
            if (_dt == EDoc5930InternalType.DOC_TYPE_5930_C107)
                return "Обращение об увеличении стоимости нерыночного актива";
            if (_dt == EDoc5930InternalType.DOC_TYPE_5930_C109)
                return "Отзыв обращения об увеличении стоимости нерыночного актива";
            if (_dt == EDoc5930InternalType.DOC_TYPE_5930_C110)
                return "Ходатайство о переводе нерыночных активов между пулами обеспечения";
            if (_dt == EDoc5930InternalType.DOC_TYPE_5930_C111)
                return "Обращение об отзыве ходатайства о переводе нерыночных активов между пулами обеспечения";
            if (_dt == EDoc5930InternalType.DOC_TYPE_5930_C199)
                return "Запрос-зонд, направляемый КО";
            if (_dt == EDoc5930InternalType.DOC_TYPE_5930_C200)
                return "Информация об активах, находящихся на рассмотрении, в пуле обеспечения или залоге по кредитам Банка России";
            if (_dt == EDoc5930InternalType.DOC_TYPE_5930_C201)
                return "Уведомление о включении нерыночного актива в пул обеспечения/Уведомление об отказе во включении нерыночного актива в пул обеспечения";
            if (_dt == EDoc5930InternalType.DOC_TYPE_5930_C202)
                return "Сообщение об изменении состояния актива";
            if (_dt == EDoc5930InternalType.DOC_TYPE_5930_C203)
                return "Уведомление о результатах рассмотрения обращения об отзыве ходатайства о включении нерыночного актива в пул обеспечения";
            if (_dt == EDoc5930InternalType.DOC_TYPE_5930_C204)
                return "Сообщение об изменении реквизитов организации";
            if (_dt == EDoc5930InternalType.DOC_TYPE_5930_C205)
                return "Сообщение о результатах обработки принятой от КО бухгалтерской (финансовой) отчетности организации, обязанной по кредитному договору";
            if (_dt == EDoc5930InternalType.DOC_TYPE_5930_C206)
                return "Информация в неструктурированном виде, направляемая Банком России";
            if (_dt == EDoc5930InternalType.DOC_TYPE_5930_C207)
                return "Уведомление о результатах рассмотрения обращения об увеличении стоимости нерыночного актива";
            if (_dt == EDoc5930InternalType.DOC_TYPE_5930_C208)
                return "Информация о результатах контроля ЭС в Банке России";
            if (_dt == EDoc5930InternalType.DOC_TYPE_5930_C209)
                return "Уведомление о результатах рассмотрения отзыва обращения об увеличении стоимости нерыночного актива";
            if (_dt == EDoc5930InternalType.DOC_TYPE_5930_C210)
                return "Уведомление о согласии на перевод (отказе в переводе) нерыночных активов между пулами обеспечения";
            if (_dt == EDoc5930InternalType.DOC_TYPE_5930_C211)
                return "Уведомление о результатах рассмотрения обращения об отзыве ходатайства о переводе нерыночных активов между пулами обеспечения";
            if (_dt == EDoc5930InternalType.DOC_TYPE_5930_C299)
                return "Запрос-зонд, направляемый Банком России";
            return "Неизвестный тип запроса/ответа";
        }

        /// <summary>
        /// Gives one line of the form "Cxxx за yyyy-MM-dd". With print_full_info it adds the file
        /// name, and, for an outgoing message with a recorded send time, that time as dd.MM.yyyy
        /// HH:mm.
        /// </summary>
        public string get_short_info(bool print_full_info = false)
        {
            string ret = DocIntTypeToStrShort(c_form) + " за " + ed_doc_date.ToString("yyyy-MM-dd");
            if (print_full_info)
            {
                ret += ", " + short_f_name;
                if (io_type == ixvobex.EDocIOType.DOC_OUT && this.tr_dt_send != DateTime.MinValue)
                    ret += " (отправка ЕПВВ " + this.tr_dt_send.ToString("dd.MM.yyyy HH:mm") + ")";
            }
            return ret;
        }

        /// <summary>
        /// Builds a multi-line, CRLF-terminated description with a three-space indent.
        /// interface_panel_mode adds the error banner, transport GUID and file name, the last
        /// status, the document-flow status and the linked document. Other lines appear only when
        /// their fields hold a value.
        /// </summary>
        public string get_long_info(bool interface_panel_mode = false)
        {
            string shift = "   ";
            string ret = "";
            if (is_test_flow)
                ret += shift + "(ЭС ПРИНАДЛЕЖИТ ТЕСТОВОМУ ПОТОКУ ЕПВВ)\r\n";
            // The non-short-circuit & evaluates both sides. The result is the same as && because
            // neither side has side effects.
            if(this.get_in_msg_warn_text()!="" & interface_panel_mode)
            {
                ret += shift+ "*********************************************************************************\r\n";
                ret += shift + "ОШИБКА ОБРАБОТКИ: " + get_in_msg_warn_text() + "\r\n";
                ret += shift + "*********************************************************************************\r\n";
            }
            ret += shift+ "Дата загрузки - " + get_dt_create().ToString("dd.MM.yyyy HH:mm:ss");
            // For incoming messages the time is labelled as the portal time; for outgoing ones it
            // is labelled as the send time.
            if(tr_dt_send!=DateTime.MinValue)
            {
                if (io_type == ixvobex.EDocIOType.DOC_IN)
                    ret += " (ЛК ЕПВВ - " + tr_dt_send.ToString("dd.MM.yyyy HH:mm:ss")+")";
                else
                    ret += " (Отправка - " + tr_dt_send.ToString("dd.MM.yyyy HH:mm:ss") + ")";
            }
            ret += "\r\n";
            ret += shift + "Код формы - " + DocIntTypeToStrShort(this.c_form) + ", " + DocIntTypeToStrLong(this.c_form) + "\r\n";
            ret += shift + "Ид.отправителя - " + this.es_author + "\r\n";
            ret += shift + "Ид.получателя - " + this.es_receiver + "\r\n";
            ret += shift+ "Дата ЭС - " + this.ed_doc_date.ToString("yyyy-MM-dd") + "\r\n";
            ret += shift+ "Номер ЭС - " + this.es_edno + "\r\n";
            if (this.attached_f_name != "")
                ret += shift + "Файл вложения - " + this.attached_f_name + "\r\n";
            if (this.tr_regnum != "")
            {
                ret += shift + "рег.номер - " + this.tr_regnum;
                if (tr_regnum_dt != DateTime.MinValue)
                    ret += " (" + tr_regnum_dt.ToString("dd.MM.yyyy HH:mm")+")";
                ret += "\r\n";
            }
            if (tr_msg_guid != "" & interface_panel_mode)
                ret += shift + "GUID сообщения ЛК-ЕПВВ: " + tr_msg_guid + "\r\n";
            if (tr_f_name != "" & interface_panel_mode)
                ret += shift + "файл сообщения ЛК-ЕПВВ: " + tr_f_name + "\r\n";
            // Incoming messages are classed as initiative, answer receipt (form C208) or other
            // answer. All outgoing messages get one label.
            if (io_type == ixvobex.EDocIOType.DOC_IN)
            {
                if (get_is_cb_initial())
                    ret += shift + "Тип - входящее инициативное ЭС\r\n";
                else
                {
                    if (this.c_form == EDoc5930InternalType.DOC_TYPE_5930_C208)
                        ret += shift + "Тип - входящая ответная квитанция\r\n";
                    else
                        ret += shift + "Тип - входящее ответное ЭС\r\n";
                }
            }
            else
            {
                ret += shift + "Тип - исходящее ЭС\r\n";
            }
            if (io_type == ixvobex.EDocIOType.DOC_OUT & interface_panel_mode)
            {
                // The stored status text is passed through RP5Helper for display. An empty status
                // prints a placeholder.
                ret += shift + "Крайний статус ЛК ЦБ: ";
                if (this.tr_last_status_txt != "")
                    ret += RP5Helper.get_suggested_status_rus(this.tr_last_status_txt);
                else
                    ret +="<<отсутствует>>";
                if (tr_last_status_dt != DateTime.MinValue)
                    ret += " ("+ base_utils.date_time_to_string_ai(tr_last_status_dt)+")";
                ret += "\r\n";                
            }
            // Printed for any message whose c208_res is not zero, whatever its form. Codes other
            // than 1 and 2 are shown as raw numbers.
            if (this.c208_res!=0)
            {
                ret += shift + "Результат контроля: ";
                if (c208_res == 1)
                    ret += "положительный";
                else if (c208_res == 2)
                    ret += "отрицательный";
                else
                    ret += c208_res.ToString();
                if (c208_annotation != "")
                    ret += ": " + c208_annotation;
                ret += "\r\n";
            }
            if (interface_panel_mode & io_type == ixvobex.EDocIOType.DOC_OUT)
            {
                ret += shift + "Статус документо-оборота: " + this.get_edo_status_description(true) + "\r\n";
            }
            if (this.abs_actual_path != "")
                ret += shift + "Файл ЭС выложен для обработки по пути - " + this.abs_actual_path + "\r\n";
            if (io_type == ixvobex.EDocIOType.DOC_OUT)
            {
                if (this.full_backup_es_f_path != "")
                    ret += shift + "Бэкап файла сообщения - " + this.full_backup_es_f_path + "\r\n";
            }
            else
            {
                if (this.full_backup_es_f_path != "")
                    ret += shift + "Путь бэкапа - " + this.full_backup_es_f_path + "\r\n";
            }
            if (this.attached_backup_f_path != "")
                ret += shift + "Путь бэкапа вложения - " + this.attached_backup_f_path + "\r\n";
            // related_root_doc is null unless try_load_parent_es found the parent row, so this
            // line is skipped without a prior load.
            if (interface_panel_mode & related_root_doc!=null)
            {
                ret += shift + "Реквизиты связанного ЭС: ";
                ret += related_root_doc.get_short_info(true) + "\r\n";
            }
            return ret;
        }

        public int get_c208_res_code()
        {
            return c208_res;
        }

        public string get_c208_annotation()
        {
            return c208_annotation;
        }
        
        /// <summary>
        /// Recognises a form from the first four characters of a string, such as a file name,
        /// compared in upper case. For example, "c208_abc.xml" gives "C208", which maps to
        /// DOC_TYPE_5930_C208. Strings shorter than four characters and unknown prefixes give
        /// NOT_SET.
        /// </summary>
        public static EDoc5930InternalType StrToDocInternalType(string st)
        {
            if (st.Length < 4)
                return EDoc5930InternalType.DOC_TYPE_5930_NOT_SET;
            string s04 = st.Substring(0, 4).ToUpper();
            if (s04 == "C100")
                return EDoc5930InternalType.DOC_TYPE_5930_C100;
            if (s04 == "C101")
                return EDoc5930InternalType.DOC_TYPE_5930_C101;
            if (s04 == "C102")
                return EDoc5930InternalType.DOC_TYPE_5930_C102;
            if (s04 == "C103")
                return EDoc5930InternalType.DOC_TYPE_5930_C103;
            if (s04 == "C104")
                return EDoc5930InternalType.DOC_TYPE_5930_C104;
            if (s04 == "C105")
                return EDoc5930InternalType.DOC_TYPE_5930_C105;
            if (s04 == "C106")
                return EDoc5930InternalType.DOC_TYPE_5930_C106;
            if (s04 == "C107")
                return EDoc5930InternalType.DOC_TYPE_5930_C107;
            if (s04 == "C109")
                return EDoc5930InternalType.DOC_TYPE_5930_C109;
            if (s04 == "C110")
                return EDoc5930InternalType.DOC_TYPE_5930_C110;
            if (s04 == "C111")
                return EDoc5930InternalType.DOC_TYPE_5930_C111;
            if (s04 == "C199")
                return EDoc5930InternalType.DOC_TYPE_5930_C199;
            if (s04 == "C200")
                return EDoc5930InternalType.DOC_TYPE_5930_C200;
            if (s04 == "C201")
                return EDoc5930InternalType.DOC_TYPE_5930_C201;
            if (s04 == "C202")
                return EDoc5930InternalType.DOC_TYPE_5930_C202;
            if (s04 == "C203")
                return EDoc5930InternalType.DOC_TYPE_5930_C203;
            if (s04 == "C204")
                return EDoc5930InternalType.DOC_TYPE_5930_C204;
            if (s04 == "C205")
                return EDoc5930InternalType.DOC_TYPE_5930_C205;
            if (s04 == "C206")
                return EDoc5930InternalType.DOC_TYPE_5930_C206;
            if (s04 == "C207")
                return EDoc5930InternalType.DOC_TYPE_5930_C207;
            if (s04 == "C208")
                return EDoc5930InternalType.DOC_TYPE_5930_C208;
            if (s04 == "C209")
                return EDoc5930InternalType.DOC_TYPE_5930_C209;
            if (s04 == "C210")
                return EDoc5930InternalType.DOC_TYPE_5930_C210;
            if (s04 == "C211")
                return EDoc5930InternalType.DOC_TYPE_5930_C211;
            if (s04 == "C299")
                return EDoc5930InternalType.DOC_TYPE_5930_C299;

            return EDoc5930InternalType.DOC_TYPE_5930_NOT_SET;
        }
        //----------------------------------------------------------------------------------------
        protected bool read_priznak_header_params(out string author, out string receiver, out string ed_no, out DateTime ed_date, out string err_msg)
        {
            author = "0000000000";
            receiver = "0000000000";
            ed_no = "000000000";
            ed_date = DateTime.Now.Date;
            err_msg = "";
            // Root fields are cleared before parsing, so an incoming message without EDRefID ends
            // with empty references.
            this.root_ed_no = "";
            this.root_ed_author = "";
            this.root_ed_doc_date = DateTime.MinValue;
            try
            {
                XmlDocument input_xml_doc = new XmlDocument();
                // With no resolver set, the document is loaded without resolving external
                // resources such as DTDs.
                input_xml_doc.XmlResolver = null;
                input_xml_doc.Load(cache_full_f_path);
                string s_tag = DocIntTypeToTagName(this.c_form);
                // The prefixed name is tried first and the bare name second. GetElementsByTagName
                // matches the qualified name, so both spellings are needed.
                XmlNodeList docNodeList = input_xml_doc.GetElementsByTagName("edo:" + s_tag);
                if (docNodeList.Count == 0)
                    docNodeList = input_xml_doc.GetElementsByTagName(s_tag);
                XmlNodeList ctrlNList = input_xml_doc.GetElementsByTagName("edo:CtrlCode");
                if (ctrlNList.Count == 0)
                    ctrlNList = input_xml_doc.GetElementsByTagName("CtrlCode");
                XmlNode node1 = null;
                if (docNodeList.Count > 0)
                {
                    // Only the first matching element is used as the header. Its attributes supply
                    // EDNo, EDReceiver, EDAuthor, EDDate and, for C208, ResultCode.
                    node1 = docNodeList[0];
                    if (node1.Attributes["EDNo"] != null)
                    {
                        ed_no = node1.Attributes["EDNo"].Value.Trim();
                        // A trimmed EDNo shorter than 9 characters is rejected. Longer values are
                        // accepted as they are.
                        if (ed_no.Length < 9) throw new SystemException("значение EDNo должно быть 9 символов!");
                    }
                    else throw new SystemException("Не могу найти аттр. EDNo");
                    // EDReceiver is optional. When it is absent, the receiver keeps the zero
                    // placeholder.
                    if (node1.Attributes["EDReceiver"] != null)
                        receiver = node1.Attributes["EDReceiver"].Value.Trim();
                    if (this.c_form == EDoc5930InternalType.DOC_TYPE_5930_C208)
                    {
                        if (node1.Attributes["ResultCode"] != null)
                        {
                            // ResultCode must parse as an integer. It is written straight into
                            // c208_res and reset to 0 before the failure is raised.
                            if (!int.TryParse(node1.Attributes["ResultCode"].Value.Trim(),out  c208_res))
                            {
                                c208_res = 0;
                                throw new SystemException("значение атр. ResultCode - не распознано!");
                            }
                        }
                        else
                            throw new SystemException("атр. ResultCode - не найден!");
                        // Only the first CtrlCode element is read. Its text is appended to the
                        // existing c208_annotation rather than replacing it.
                        if(ctrlNList.Count>0)
                        {
                            XmlNode node2 = ctrlNList[0];
                            if (node2.Attributes["CtrlCode"] != null)
                                c208_annotation += "код ошибк. "+ node2.Attributes["CtrlCode"].Value.Trim() + " ";
                            if (node2.Attributes["Annotation"] != null)
                                c208_annotation += node2.Attributes["Annotation"].Value.Trim();
                        }
                    }
                    if (node1.Attributes["EDAuthor"] != null)
                        author = node1.Attributes["EDAuthor"].Value.Trim();
                    else throw new SystemException("Не могу найти аттр. EDAuthor");
                    string st_date = "";
                    if (node1.Attributes["EDDate"] != null)
                        st_date = node1.Attributes["EDDate"].Value.Trim();
                    else throw new SystemException("Не могу найти аттр. EDDate"); 
                    if (st_date != "")
                    {
                        // A parse result of DateTime.MinValue counts as a bad format. The date is
                        // reset to today before throwing, so the out value is never MinValue.
                        ed_date = xml_utils.read_date_time_type3(st_date);
                        if (ed_date == DateTime.MinValue)
                        {
                            ed_date = DateTime.Now.Date;
                            throw new SystemException("EDDate - неправильный формат");
                        }
                    }
                    else throw new SystemException("Не могу найти аттр. EDDate");
                }
                else throw new SystemException("Не могу найти корневой элемент - "+s_tag);
                // An incoming message is treated as initiative until an EDRefID element is found.
                // When one is found, its EDAuthor, EDNo and EDDate, each optional, become the root
                // reference.
                if(this.io_type==ixvobex.EDocIOType.DOC_IN)
                {
                    is_cb_initial = true;
                    XmlNodeList x_node_ref = input_xml_doc.GetElementsByTagName("edo:EDRefID");
                    if (x_node_ref.Count == 0)
                        x_node_ref = input_xml_doc.GetElementsByTagName("EDRefID");
                    if (x_node_ref.Count > 0)
                    {
                        is_cb_initial = false;
                        XmlNode node2 = x_node_ref[0]; 
                        if (node2.Attributes["EDAuthor"] != null)
                            root_ed_author = node2.Attributes["EDAuthor"].Value.Trim();
                        if (node2.Attributes["EDNo"] != null)
                            root_ed_no = node2.Attributes["EDNo"].Value.Trim();
                        string st_date ="";
                        if (node2.Attributes["EDDate"] != null)
                        {
                            st_date = node2.Attributes["EDDate"].Value.Trim();
                            if (st_date != "")
                            {
                                // No format check is made here. Whatever read_date_time_type3
                                // returns, including MinValue, is stored as the root date.
                                root_ed_doc_date = xml_utils.read_date_time_type3(st_date);
                            }
                        }
                    }
                }
                // An outgoing message is its own root, so the root date and form copy its own
                // values.
                if(this.io_type==ixvobex.EDocIOType.DOC_OUT)
                {
                    this.root_ed_doc_date = ed_date;
                    this.root_c_form = this.c_form;
                }
            }
            catch (SystemException E)
            {
                err_msg = E.Message;
                return false;
            }
            return true;
        }
        public string get_f_name_woe()
        {
            return short_f_name_woe;
        }

        public string get_short_f_name()
        {
            return short_f_name;
        }

        public string get_root_es_f_name_woe()
        {
            return root_doc_f_name_woe;
        }

        /// <summary>
        /// Writes the backup paths of the message and its attachment to the row. It uses
        /// es_db_file_id, falls back to the predecessor id, and does nothing if both are 0. Empty
        /// paths are not written.
        /// </summary>
        public void write_db_backup_path(PsDb db_conn)
        {
            long t_id = es_db_file_id;
            if (t_id == 0) t_id = es_db_file_id_predecessor;
            if (t_id == 0) return;
            if(full_backup_es_f_path!="")
                db_conn.do_command_query_par("UPDATE s_5930_files SET oes_path_backup =:param01  WHERE file_id = " + t_id.ToString(), new string[] { full_backup_es_f_path }, false, false);
            if (attached_backup_f_path != "")
                db_conn.do_command_query_par("UPDATE s_5930_files SET attached_path_backup =:param01  WHERE file_id = " + t_id.ToString(), new string[] { attached_backup_f_path }, false, false);
        }

        /// <summary>
        /// Marks the row as having notified the user, using the same id fallback as
        /// write_db_backup_path.
        /// </summary>
        public void set_notify_in_msg_flag(PsDb db_conn)
        {
            long t_id = es_db_file_id;
            if (t_id == 0) t_id = es_db_file_id_predecessor;
            if (t_id == 0) return;
            db_conn.do_command_query("UPDATE s_5930_files SET was_es_user_notify=true WHERE file_id = " + t_id, true, true);
        }

        //создать по строке из БД
        public ActiveKoReq(NpgsqlDataReader reader)
        {
            es_db_file_id = (int)reader["file_id"];
            dt_create = (DateTime)reader["dt_create"];
            ed_doc_date = (DateTime)reader["doc_date"];
            short_f_name = reader["f_short_name"] as string;
            // Derived from the stored name, not stored separately.
            short_f_name_woe = Path.GetFileNameWithoutExtension(short_f_name);
            f_size = (int)reader["f_size"];
            c_form = (EDoc5930InternalType)(int)reader["doc_internal_type"];
            io_type = (ixvobex.EDocIOType)(int)reader["io_type"];
            if(reader["tr_dt_send"]!= DBNull.Value)
                tr_dt_send = (DateTime)reader["tr_dt_send"];
            if (reader["root_doc_id"] != DBNull.Value)
                this.root_doc_id = (int)reader["root_doc_id"];
            if (reader["oes_path_cache"] != DBNull.Value)
                cache_full_f_path = reader["oes_path_cache"] as string;
            if (reader["c208_res"] != DBNull.Value)
                c208_res = (int)reader["c208_res"];
            if (reader["c208_res_annotation"] != DBNull.Value)
                c208_annotation = reader["c208_res_annotation"] as string;
            if (reader["last_es_answer_fname"] != DBNull.Value)
                last_es_answer_fname = reader["last_es_answer_fname"] as string;
            es_edno = reader["ed_no"] as string;
            es_author = reader["ed_author"] as string;
            es_receiver = reader["ed_receiver"] as string;
            this.is_test_flow = (bool)reader["test_flow"];
            if (reader["in_proc_err_txt"] != DBNull.Value)
                oes_check_error = reader["in_proc_err_txt"] as string;
            // For a loaded row, initiative status comes from the column, not from re-parsing the
            // file.
            is_cb_initial = (bool)reader["is_cb_initial"];
            if (reader["ref_ed_no"] != DBNull.Value)
                root_ed_no = reader["ref_ed_no"] as string;
            if (reader["ref_ed_fname"] != DBNull.Value)
                this.root_doc_f_name_woe = reader["ref_ed_fname"] as string;
            if (reader["oes_path_backup"] != DBNull.Value)
                full_backup_es_f_path = reader["oes_path_backup"] as string;
            if (reader["attached_path_backup"] != DBNull.Value)
                attached_backup_f_path = reader["attached_path_backup"] as string;
            if (reader["attached_path_tmp_cache"] != DBNull.Value)
                attached_cache_f_path = reader["attached_path_tmp_cache"] as string;
            if (reader["abs_actual_path"] != DBNull.Value)
                abs_actual_path = reader["abs_actual_path"] as string;
            if (reader["attached_fname"] != DBNull.Value)
                this.attached_f_name = reader["attached_fname"] as string;
            if (reader["tr_last_status"] != DBNull.Value)
                this.tr_last_status_i = (int)reader["tr_last_status"];
            if (reader["tr_last_status_txt"] != DBNull.Value)
                this.tr_last_status_txt = reader["tr_last_status_txt"] as string;
            if (reader["tr_last_status_dt"] != DBNull.Value)
                this.tr_last_status_dt = (DateTime)reader["tr_last_status_dt"];
            if (reader["tr_reg_num_dt"] != DBNull.Value)
                this.tr_regnum_dt = (DateTime)reader["tr_reg_num_dt"];
            if (reader["tr_reg_num"] != DBNull.Value)
                this.tr_regnum = reader["tr_reg_num"] as string;
            if (reader["tr_file_guid"] != DBNull.Value)
                this.tr_msg_guid = reader["tr_file_guid"] as string;
            if (reader["tr_file_name"] != DBNull.Value)
                this.tr_f_name = reader["tr_file_name"] as string;
            if (reader["tr_file_id"] != DBNull.Value)
                this.tr_file_id = (int)reader["tr_file_id"];
        }

        // 0=нет, 1-синий, 2-красный, 3-зеленый, 4-оранжевый
        public int get_img_idx(int offset = 0)
        {
            int img_idx = 0;
            if (is_test_flow)
                img_idx = 5;
            img_idx += offset;
            if (this.get_parse_check_error() != "" || this.get_in_msg_warn_text()!="")
                return 2 + img_idx;
            if (this.io_type == ixvobex.EDocIOType.DOC_IN)
            {
                if (this.is_cb_initial)
                    return 0 + img_idx;
                return 4 + img_idx;
            }
            else
            {
                // For outgoing messages the order is: a bad status or negative C208 first, then a
                // received non-C208 answer, then a registered status or positive C208, and
                // otherwise 0.
                if(this.is_p5_status_bad() || this.get_c208_res_code() == 2)
                    return 2 + img_idx;
                if (this.was_es_answer())
                    return 3 + img_idx;
                if (this.is_p5_status_registered() || this.get_c208_res_code() == 1)
                    return 1 + img_idx;
                return 0 + img_idx;
            }
        }

        /// <summary>
        /// Returns the registration number, followed by " от " and its date as dd.MM.yyyy when a
        /// date is known. It returns an empty string when there is no number.
        /// </summary>
        public string get_regnum_st()
        {
            if(this.tr_regnum!="")
            {
                if (tr_regnum_dt != DateTime.MinValue)
                    return tr_regnum + " от " + tr_regnum_dt.ToString("dd.MM.yyyy");
                else
                    return tr_regnum;
            }
            return "";
        }

        /// <summary>
        /// A short status for list columns. A stored error takes priority and is cut to 60
        /// characters plus "...". Otherwise the translated transport status is used, cut to 31
        /// characters plus "..." and given its time only when a status date exists.
        /// </summary>
        public string get_short_p5_status_description()
        {
            if(this.get_parse_check_error()!="")
            {
                string ret = this.get_parse_check_error();
                if (ret.Length > 60)
                    ret = ret.Substring(0, 60) + "...";
                return ret;
            }
            string s = RP5Helper.get_suggested_status_rus(this.tr_last_status_txt);
            if(tr_last_status_dt!= DateTime.MinValue)
            {
                if (s.Length > 31)
                    s = s.Substring(0, 31) + "...";
                if (tr_last_status_dt != DateTime.MinValue)
                    s += " ("+ixvobex.base_utils.date_time_to_string_ai(tr_last_status_dt) + ")";
            }
            return s;
        }

        /// <summary>
        /// Both status checks pass the numeric status to RP5Helper. A message never given a status
        /// keeps -1.
        /// </summary>
        public bool is_p5_status_bad()
        {
            return RP5Helper.check_int_out_rest_status_bad(this.tr_last_status_i);
        }

        public bool is_p5_status_registered()
        {
            return RP5Helper.check_int_out_rest_status_registered(this.tr_last_status_i);
        }

        /// <summary>
        /// Reports whether any answer arrived. A name beginning with c208, in any case, counts only
        /// when check_208 is true, so by default a control receipt alone is not an answer.
        /// </summary>
        public bool was_es_answer(bool check_208 = false)
        {
            if(this.last_es_answer_fname!="")
            {
                if (last_es_answer_fname.ToLower().StartsWith("c208"))
                {
                    if (!check_208)
                        return false;
                    return true;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// A non-C208 answer takes priority. The long form gives its full file name; the short form
        /// gives its first four characters when the name is longer than four. Otherwise the C208
        /// result is described, and an empty string means neither applies.
        /// </summary>
        public string get_edo_status_description(bool long_info = false)
        {
            if (this.last_es_answer_fname != "" && !this.last_es_answer_fname.ToLower().StartsWith("c208"))
            {
                if (long_info)
                {
                    if (this.last_es_answer_fname != "")
                        return "Крайнее ответное ЭС - " + this.last_es_answer_fname;
                    else
                        return "Ответных ЭС - не было.";
                }
                else
                {
                    if (this.last_es_answer_fname.Length > 4)
                        return "Ответн.ЭС - " + this.last_es_answer_fname.Substring(0, 4);
                }
            }
            if (this.c208_res == 1)
                return "C208 - положительный";
            if (this.c208_res == 2)
                return "C208 - отрицательный";
            return "";
        }
        public void set_abs_actual_path(string _val)
        {
            abs_actual_path = _val;
        }

        /// <summary>
        /// Inserts this message as a new row and stores the new id in es_db_file_id, then writes
        /// each optional value with a separate UPDATE. Calling it twice creates two rows with fresh
        /// sequence ids. The cache path and the later optional texts go through the :param01
        /// placeholder, while other values are formatted into the SQL text.
        /// </summary>
        public void register_db(PsDb db_conn)
        {
            es_db_file_id = db_conn.get_seq_and_incr(@"s_5930_file_id_seq");
            // Passes 0 as the no-link marker, so an unlinked message is given no root document id.
            string root_doc_id_st = sql_utils.LongOrNull(root_doc_id, 0);
            db_conn.do_command_query_par("INSERT INTO s_5930_files(file_id, dt_create, doc_date, f_short_name, f_size, "
                + "doc_internal_type, io_type,tr_dt_send,oes_path_cache, root_doc_id, ed_no, ed_author, ed_receiver,is_cb_initial,oes_file_hash32,ref_ed_no,ref_ed_fname,test_flow) "
                + "VALUES(" + es_db_file_id.ToString() + "," + sql_utils.DateTime_ToSqlDateStr_auto(dt_create, true)
                + "," + sql_utils.DateTime_ToSqlDateStr_auto(ed_doc_date, false) + "," + sql_utils.StrVal(short_f_name) + ","
                + f_size.ToString() + "," + ((int)c_form).ToString() + "," +
                  ((int)(io_type)).ToString() + ","+ sql_utils.DateTime_ToSqlDateTimeStr(tr_dt_send,true)+", :param01, "
                + root_doc_id_st + "," +sql_utils.StrVal(es_edno) +"," +sql_utils.StrVal(es_author) +","+sql_utils.StrVal(es_receiver)
                + ","+this.is_cb_initial.ToString()+",0,"+sql_utils.StrOrNull(this.root_ed_no)
                +","+ sql_utils.StrOrNull(this.root_doc_f_name_woe) + "," + this.is_test_flow.ToString()
                +")",new string[] { cache_full_f_path }, false, false);
            if(full_backup_es_f_path!="")
                db_conn.do_command_query_par("UPDATE s_5930_files SET oes_path_backup = :param01 WHERE file_id = " 
                    + es_db_file_id.ToString(), new string[] { full_backup_es_f_path }, false, false);
            if(attached_cache_f_path!="")
                db_conn.do_command_query_par("UPDATE s_5930_files SET attached_path_tmp_cache = :param01 WHERE file_id = "
                    + es_db_file_id.ToString(), new string[] { attached_cache_f_path }, false, false);
            if (attached_f_name != "")
                db_conn.do_command_query_par("UPDATE s_5930_files SET attached_fname = :param01 WHERE file_id = "
                    + es_db_file_id.ToString(), new string[] { attached_f_name }, false, false);
            if (attached_backup_f_path != "")
                db_conn.do_command_query_par("UPDATE s_5930_files SET attached_path_backup =:param01  WHERE file_id = "
                    + es_db_file_id.ToString(), new string[] { attached_backup_f_path }, false, false);
            // The C208 result is stored only for C208 forms with a non-zero result. The annotation
            // column is set only when there is text.
            if (c208_res != 0 & c_form == EDoc5930InternalType.DOC_TYPE_5930_C208)
            {
                if (c208_annotation != "")
                    db_conn.do_command_query_par("UPDATE s_5930_files SET c208_res= " + c208_res.ToString()
                      + ", c208_res_annotation =:param01  WHERE file_id = " + es_db_file_id.ToString(), new string[] { this.c208_annotation }, false, false);
                else
                    db_conn.do_command_query("UPDATE s_5930_files SET c208_res= " + c208_res.ToString()
                      + " WHERE file_id = " + es_db_file_id.ToString(), false, false);
            }
            if (abs_actual_path != "")
                db_conn.do_command_query_par("UPDATE s_5930_files SET abs_actual_path =:param01  WHERE file_id = "
                    + es_db_file_id.ToString(), new string[] { this.abs_actual_path }, false, false);

            if (this.rcpt_file_guid != "")
                db_conn.do_command_query_par("UPDATE s_5930_files SET receipt_files_guid =:param01  WHERE file_id = "
                    + es_db_file_id.ToString(), new string[] { this.rcpt_file_guid }, false, false);

            // Existing extension rows for this id are deleted before the body is inserted, so the
            // table holds at most one body per file_id from this path.
            if(this.file_body!="")
            {
                db_conn.do_command_query("DELETE FROM s_5930_files_ext WHERE file_id ="
                    + es_db_file_id.ToString(),true,true);
                db_conn.do_command_query_par("INSERT INTO s_5930_files_ext(file_id, body_long) VALUES("
                    + es_db_file_id.ToString()+", :param01)", new string[] { this.file_body }, false, false);
            }


            if (oes_check_error != "")
            {
                db_conn.do_command_query_par("UPDATE s_5930_files SET in_proc_err_txt = :param01 WHERE file_id = "
                    + es_db_file_id.ToString(), new string[] { oes_check_error }, false, false);
            }
            // Transport columns are written only when a transport file id is known. The GUID and
            // registration number each need their own non-empty value.
            if (this.tr_file_id!=0)
            {
                db_conn.do_command_query_par("UPDATE s_5930_files SET tr_file_id = " + this.tr_file_id.ToString()
                    + ", tr_file_name= :param01, tr_file_count = "+ this.tr_f_count.ToString()+", tr_dt_send = "+sql_utils.DateTime_ToSqlDateTimeStr(tr_dt_send,true)
                    + " WHERE file_id = "
                    + es_db_file_id.ToString(), new string[] { tr_f_name }, false, false);
                if (tr_msg_guid != "")
                    db_conn.do_command_query_par("UPDATE s_5930_files SET tr_file_guid = :param01 WHERE file_id = "
                        + es_db_file_id.ToString(), new string[] { tr_msg_guid }, false, false);
                if (this.tr_regnum != "")
                    db_conn.do_command_query_par("UPDATE s_5930_files SET tr_reg_num = :param01 WHERE file_id = "
                        + es_db_file_id.ToString(), new string[] { tr_regnum }, false, false);
            }
        }

        /// <summary>
        /// Writes the same transport columns as the tail of register_db, but for an existing row.
        /// It uses es_db_file_id, falls back to the predecessor id, and does nothing if both are 0.
        /// </summary>
        public void write_db_p5_tran_msg_params(PsDb db_conn)
        {
            long t_id = es_db_file_id;
            if (t_id == 0) t_id = es_db_file_id_predecessor;
            if (t_id == 0) return;
            if (this.tr_file_id != 0)
            {
                db_conn.do_command_query_par("UPDATE s_5930_files SET tr_file_id = " + this.tr_file_id.ToString()
                    + ", tr_file_name= :param01, tr_file_count = "+ this.tr_f_count.ToString()+", tr_dt_send = "+sql_utils.DateTime_ToSqlDateTimeStr(tr_dt_send,true)
                    + " WHERE file_id = "
                    + t_id.ToString(), new string[] { tr_f_name }, false, false);
                if (tr_msg_guid != "")
                    db_conn.do_command_query_par("UPDATE s_5930_files SET tr_file_guid = :param01 WHERE file_id = "
                        + t_id.ToString(), new string[] { tr_msg_guid }, false, false);
                if (this.tr_regnum != "")
                    db_conn.do_command_query_par("UPDATE s_5930_files SET tr_reg_num = :param01 WHERE file_id = "
                        + t_id.ToString(), new string[] { tr_regnum }, false, false);
            }
        }

        /// <summary>
        /// Replaces related_root_doc with the row named by root_doc_id. It returns true only when
        /// that row exists. With root_doc_id 0 nothing is queried, and false is returned with
        /// related_root_doc left null.
        /// </summary>
        public bool try_load_parent_es(PsDb db_conn)
        {
            this.related_root_doc = null;
            bool err = true;
            if (root_doc_id != 0)
            {
                NpgsqlDataReader reader = null;
                db_conn.do_exec_query("SELECT * FROM s_5930_files WHERE file_id = " + this.root_doc_id.ToString(), out reader);
                if (reader.Read())
                {
                    // The parent is built with the database constructor, so its own
                    // related_root_doc stays null and no chain is loaded.
                    this.related_root_doc = new ActiveKoReq(reader);
                    err = false;
                }
                reader.Close();
            }
            return !err;
        }

        //создать по отправляемому ЭС 
        public ActiveKoReq(string cache_es_f_path, DateTime _dt_create, ixvobex.EDocIOType _io_type)
        {
            io_type = ixvobex.EDocIOType.DOC_IN;
            dt_create = DateTime.Now;
            es_author = "0000000000";
            es_receiver = "0000000000";
            es_edno = "000000000";
            ed_doc_date = DateTime.Now.Date;
            short_f_name = "";
            short_f_name_woe = "";
            root_ed_no = "";
            root_ed_author = "";
            root_ed_doc_date = DateTime.MinValue;
            root_doc_f_name_woe = "";
            cache_full_f_path = "";
            attached_f_name = "";
            attached_cache_f_path = "";
            attached_backup_f_path = "";
            full_backup_es_f_path = "";
            c208_annotation = "";
            last_es_answer_fname = "";
            tr_f_name = "";
            this.tr_dt_send = DateTime.MinValue;
            this.tr_msg_guid = "";
            this.tr_last_status_i = -1;
            tr_last_status_txt = "";
            tr_last_status_dt = DateTime.MinValue;
            tr_regnum = "";
            tr_regnum_dt = DateTime.MinValue;
            oes_check_error = "";
            this.abs_actual_path = "";
            this.rcpt_file_guid = "";
            this.file_body = "";
            dt_create = _dt_create;
            io_type = _io_type;
            cache_full_f_path = cache_es_f_path;
            // Names are upper-cased here, so the form prefix and the stored f_short_name are in
            // upper case for file-based messages.
            short_f_name = Path.GetFileName(cache_full_f_path).ToUpper();
            short_f_name_woe = Path.GetFileNameWithoutExtension(cache_full_f_path).ToUpper();
            c_form = StrToDocInternalType(short_f_name);
            f_size = file_utils.get_file_size(cache_full_f_path);
            // Outgoing messages point their root name and form at themselves and are always
            // initiative.
            if(this.io_type==ixvobex.EDocIOType.DOC_OUT)
            {
                this.root_doc_f_name_woe = this.short_f_name_woe;
                this.root_c_form=this.c_form;
                this.is_cb_initial = true;
            }
            if (c_form == EDoc5930InternalType.DOC_TYPE_5930_NOT_SET)
            {
                oes_check_error = "Не распознан базовый тип документа (код формы)";
                return;
            }
            // The header values are written straight into the fields. On failure the error text
            // goes into oes_check_error through the same call.
            if (!read_priznak_header_params(out es_author, out es_receiver, out es_edno, out ed_doc_date, out oes_check_error))
                return;
            // Compares enum values, so any form whose underlying value is at or above C200 is
            // refused for sending.
            if(c_form>=EDoc5930InternalType.DOC_TYPE_5930_C200 & io_type==ixvobex.EDocIOType.DOC_OUT)
            {
                oes_check_error = "Попытка отправить документ типа С20X (входящий)";
                return;
            }
            bool b_load_file_body = false;
            // Only files smaller than 1048576 bytes have their body loaded for storage in
            // s_5930_files_ext.
            if (f_size < 1048576)
                b_load_file_body = true;
            if (b_load_file_body)
                load_file_body();
        }
        
        /// <summary>
        /// Clears file_body first. A read failure is logged through REvent and leaves the body
        /// empty, so register_db skips the body insert.
        /// </summary>
        public void load_file_body()
        {
            file_body = "";
            try
            {
                file_body = file_utils.read_xml_file_to_string(cache_full_f_path);
            }
            catch(Exception E)
            {
                new ixvobex.REvent(E).log();
            }
        }

        public DateTime get_dt_create()
        {
            return this.dt_create;
        }

        public DateTime get_otch_date()
        {
            return ed_doc_date;
        }

        /// <summary>
        /// Adds a time taken from EDNo to the message date. Its first six characters are read as
        /// hours, minutes and seconds, so EDNo "143015001" on a given date gives that date at
        /// 14:30:15. It returns MinValue when EDNo has six or fewer characters or any pair is not
        /// numeric.
        /// </summary>
        public DateTime get_otch_date_precise()
        {
            DateTime ret = DateTime.MinValue;
            if (es_edno.Length > 6)
            {
                int h = 0;
                int m = 0;
                int s = 0;
                // The single & makes all three TryParse calls run, but the sum is used only when
                // all succeed.
                if (int.TryParse(es_edno.Substring(0, 2), out h) &
                    int.TryParse(es_edno.Substring(2, 2), out m) &
                    int.TryParse(es_edno.Substring(4, 2), out s))
                {
                    ret = ed_doc_date+(new TimeSpan(h,m,s));
                }
            }
            return ret;
        }

        public DateTime get_root_otch_date()
        {
            return this.root_ed_doc_date;
        }


        public string get_msg_title()
        {
            return DocIntTypeToStrLong(this.c_form);
        }

        /// <summary>
        /// The inner envelope name is the upper-cased file name without extension plus .zip. The
        /// outer envelope adds the TK_ prefix to the same base.
        /// </summary>
        public string get_internal_envelope_zip_f_name()
        {
            return this.short_f_name_woe + ".zip";
        }

        public bool get_is_cb_initial()
        {
            return is_cb_initial;
        }

        public string get_external_envelope_zip_f_name()
        {
            return "TK_" + this.short_f_name_woe + ".zip";
        }


        public EDoc5930InternalType get_cf()
        {
            return this.c_form;
        }

        public EDoc5930InternalType get_root_cf()
        {
            return this.root_c_form;
        }


        /// <summary>
        /// Also derives the attachment's display name from the path. register_db stores both the
        /// path and the name when each is non-empty.
        /// </summary>
        public void set_attached_doc_cache_path(string att_cache_f_path)
        {
            attached_cache_f_path = att_cache_f_path;
            attached_f_name = Path.GetFileName(att_cache_f_path);
        }

        public void set_attached_doc_backup_full_f_path(string att_backup_path)
        {
            attached_backup_f_path = att_backup_path;
        }

        /// <summary>
        /// Links this message to its parent row. register_db stores the id, and try_load_parent_es
        /// uses it later.
        /// </summary>
        public void set_root_doc_params(long _new_root_doc_id, string root_fname_woe, EDoc5930InternalType _root_c_form)
        {
            root_doc_id = _new_root_doc_id;
            this.root_doc_f_name_woe = root_fname_woe;
            this.root_c_form = _root_c_form;
        }

        /// <summary>
        /// Only sets the fields. Nothing reaches the database until register_db or
        /// write_db_p5_tran_msg_params runs.
        /// </summary>
        public void set_tran_msg_params(long _tr_file_id, string _tr_f_name, int _tr_f_count
            , DateTime dt_msg_send, string _msg_guid, string reg_num)
        {
            tr_file_id = _tr_file_id;
            tr_f_name = _tr_f_name;
            tr_f_count = _tr_f_count;
            tr_dt_send = dt_msg_send;
            tr_msg_guid = _msg_guid;
            tr_regnum = reg_num;
        }

        public void set_tr_dt_send(DateTime _dt_msg_send)
        {
            tr_dt_send = _dt_msg_send;
        }

        public void set_rcpt_file_guid(string st_guid)
        {
            rcpt_file_guid = st_guid;
        }


        public void set_test_flow(bool _val)
        {
            this.is_test_flow = _val;
        }

        public void set_backup_es_f_path(string st)
        {
            this.full_backup_es_f_path = st;
        }

        //------------------------------------
        public string get_att_f_name { get { return attached_f_name; } }
        /// <summary>
        /// The ref_* properties expose the root_* reference fields. For a row loaded from the
        /// database, only the EDNo is restored from ref_ed_no.
        /// </summary>
        public string get_ref_ed_no { get { return this.root_ed_no; } }
        public string get_ref_ed_author { get { return this.root_ed_author; } }
        public DateTime get_ref_ed_doc_date { get { return this.root_ed_doc_date; } }
        public long get_f_size { get { return this.f_size; } }
        public bool get_is_test_flow { get { return this.is_test_flow; } }
        public DateTime get_tr_dt_send { get { return this.tr_dt_send; } }
        public ActiveKoReq get_related_es { get { return this.related_root_doc; } }
        public string get_es_author { get { return this.es_author; } }
        public string get_es_receiver { get { return this.es_receiver; } }
        public string get_es_edno { get { return this.es_edno; } }
        public string get_cache_f_path { get { return this.cache_full_f_path; } }

        public string get_abs_path { get { return this.abs_actual_path; } }

        public string get_backup_es_f_path { get { return this.full_backup_es_f_path; } }
        /// <summary>
        /// This getter and get_in_msg_warn_text return the same field, so a parse error and an
        /// incoming warning cannot be told apart once stored.
        /// </summary>
        public string get_parse_check_error()
        {
            return this.oes_check_error;
        }
        public string get_in_msg_warn_text()
        {
            return this.oes_check_error;
        }
        /// <summary>
        /// Both setters overwrite the one shared error field. The last call wins, and an empty
        /// string clears the error for get_img_idx and the status text.
        /// </summary>
        public void set_check_error(string _err_msg)
        {
            this.oes_check_error = _err_msg;
        }
        public void set_incoming_check_warning(string _err_msg)
        {
            this.oes_check_error = _err_msg;
        }

        /// <summary>
        /// Lets a message that has no row of its own direct backup, notification and transport
        /// updates to an existing row.
        /// </summary>
        public void set_es_pred_file_id(long _id)
        {
            es_db_file_id_predecessor = _id;
        }

        /// <summary>
        /// Zero until register_db runs or the instance is built from a database row.
        /// </summary>
        public long get_db_file_id { get { return this.es_db_file_id; } }
        public long get_tr_file_id { get { return this.tr_file_id; } }
        public ixvobex.EDocIOType get_io_type { get { return this.io_type; } }
        public string get_msg_guid { get { return this.tr_msg_guid; } }
    }
}
