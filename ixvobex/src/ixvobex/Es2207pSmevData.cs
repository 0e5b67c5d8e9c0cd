/*
 * Models one account-statement exchange record. It can come from an inbound adapter envelope, from
 * an outbound response XML file, or from a row of the s_sfr_2207 table. For an inbound record, the
 * constructor parses the cached request XML into the es_* fields. produce_req_file_in_cache then
 * writes the request into the cache folder, either plain or wrapped in a CIT_REQUEST envelope; the
 * caller records export and backup paths through the setters, and write_to_db inserts the row. For
 * an outbound record, the file constructor parses the Response, and check_response_on_db finds the
 * originating request by account number. After that, create_envelope_out_data and
 * upload_to_adapter_dirs hand it to the adapter. Parse failures are never thrown to the caller but
 * kept in es_parsing_error_msg.
 */
using Npgsql;
using System;
using System.Text.Json;

namespace ixvobex
{
    /// <summary>
    /// Three constructors pick the origin (inbound envelope, outbound file, database row), and that
    /// origin decides which fields are filled and which methods can be called without a null
    /// envelope.
    /// </summary>
    public class Es2207pSmevData
    {
        //должен(?) быть один из этих двух объектов
        protected bool is_emul_test;
        /// <summary>
        /// Set only by the inbound constructor; null for objects built from a file or a database
        /// row, which is what get_full_smev_envelope_info and get_original_cba_xml_path test to
        /// choose their data source.
        /// </summary>
        protected Es2207InSmevRequest smev_envelope_in_data;
        /// <summary>
        /// Set only by create_envelope_out_data; upload_to_adapter_dirs dereferences it, so that
        /// call must come first.
        /// </summary>
        protected Es2207OutSmevResponse smev_envelope_out_data;

        /// <summary>
        /// file_id of the originating request row; 0 means no parent, which makes
        /// load_related_in_request return false and makes write_to_db_in_req skip the parent link
        /// and the marking of older responses.
        /// </summary>
        protected int _parent_fk_id;
        /// <summary>
        /// True when the parsed file is not a Response but an ABS acknowledgement (CIT_REQUEST with
        /// smev3Request and ACTION); write_to_db then writes nothing and the log and summary
        /// methods use their acknowledgement text.
        /// </summary>
        protected bool is_cft_ack_req_response; //Запрос
        /// <summary>
        /// Filled by load_related_in_request; when set, get_full_es_info appends the request's full
        /// description after its own.
        /// </summary>
        protected Es2207pSmevData related_inc_request; //Запрос

        /// <summary>
        /// Defaults to construction time and is replaced by dt_create from the database row;
        /// get_full_es_info prints it unless it is DateTime.MinValue.
        /// </summary>
        protected DateTime dt_create = DateTime.Now;

        /// <summary>
        /// Only the outbound constructor sets it; get_short_es_info uses its file name to describe
        /// an acknowledgement.
        /// </summary>
        protected string source_abs_es_full_f_path = "";

        /// <summary>
        /// DateTime.MinValue means no date was read; the summaries still format it, giving
        /// 01.01.0001.
        /// </summary>
        protected DateTime es_req_date = DateTime.MinValue;
        protected string es_req_num = "";
        protected string es_first_name = "";
        protected string es_last_name = "";
        protected string es_patron = "";
        protected string es_acc_num = "";
        /// <summary>
        /// Period bounds are kept as the raw trimmed XML text, not parsed; get_full_es_info prints
        /// the period only when both are non-empty.
        /// </summary>
        protected string es_acc_dt_start = "";
        protected string es_acc_dt_end = "";

        protected string att_short_f_name = "";
        /// <summary>
        /// Starts equal to att_short_f_name when parsed and can be replaced by change_att_f_name;
        /// get_full_es_info shows it as a separate line only when it differs and is non-empty.
        /// </summary>
        protected string new_exported_att_short_f_name = "";
        /// <summary>
        /// Base64 content of the FILE block whose FILENAME matches att_short_f_name ignoring case;
        /// empty when no FILE block matched.
        /// </summary>
        protected string att_short_b64_value = "";

        //результат выгрузки в папку для АБС
        protected string abs_es_full_f_path = "";
        /// <summary>
        /// Starts true so log events stay at info level until set_extract_abs_path reports a failed
        /// export.
        /// </summary>
        protected bool abs_extract_successfull = true;

        protected string backup_es_full_f_path = "";
        protected string backup_att_full_f_path = "";

        /// <summary>
        /// Defaults to DOC_IN; the outbound constructor and the database constructor overwrite it,
        /// and the summaries and write_to_db_in_req branch on it.
        /// </summary>
        protected EDocIOType io_type = EDocIOType.DOC_IN;

        ///////////////////////
        // транзиентные поля

        //сообщение о проблемах при разборе файлов запроса ЭС или ответа на него
        private string es_parsing_error_msg = "";

        /// <summary>
        /// Filled from the ssf_message column or set_ssf_message; get_full_es_info adds it as a
        /// rejection line when non-empty.
        /// </summary>
        private string smev_send_fault_msg = ""; //только для Ответов, сообщение СМЭВ о невозможности отправить ответ на уровне СМЭВ
        /// <summary>
        /// OuterXml of the single Request element of an inbound file; empty means parsing stopped
        /// before it was captured, and produce_req_file_in_cache then computes the cache path but
        /// writes no file.
        /// </summary>
        private string es_request_body = "";

        // папка кэша запроса (означает конкретную дату запроса), например Data/rw_cache/sfr2207/in/30062021 
        private string tmp_cache_dir = "";

        //содержимое xml запроса в кэше (уже перезаписанный адаптером Минкомсвязи)
        private string native_abs_cache_full_path = "";
        /// <summary>
        /// Set only by set_abs_cache_f_path_and_att_cache_f_path and passed to
        /// Es2207OutSmevResponse by create_envelope_out_data.
        /// </summary>
        private string att_file_cache_full_path = "";

        /// <summary>
        /// Both are filled by check_response_on_db from the matched request row; the client id is
        /// handed to the outbound envelope and an empty one fails that check.
        /// </summary>
        protected string _orig_smev_msg_id = "";
        protected string _orig_smev_client_id = "";

        //параметры взятые из БД - для Response
        protected string _db_loaded_smev_msg_id = "";
        /// <summary>
        /// These hold the envelope data of a row loaded from the database;
        /// get_full_smev_envelope_info falls back to them only when neither envelope object exists.
        /// </summary>
        protected string _db_loaded_smev_client_id = "";
        protected DateTime _db_loaded_smev_dt_time_stamp = DateTime.MinValue;
        protected string _db_loaded_cba_msg_full_f_path = "";


        //- - - - - - - - - - - - - - - - - - - - - - - - - - 

        //конструктор для IN, создается из конверта сообщения
        public Es2207pSmevData(Es2207InSmevRequest in_cba_msg)
        {
            // The cache folder is the directory of the cached envelope file, so
            // produce_req_file_in_cache later writes its output beside that file; parse errors are
            // stored, not thrown, so the object always gets built.
            smev_envelope_in_data = in_cba_msg;
            io_type = EDocIOType.DOC_IN;

            tmp_cache_dir = System.IO.Path.GetDirectoryName(in_cba_msg.cached_in_cba_xml_f_path);
            load_request_from_cba_file(smev_envelope_in_data.cached_in_cba_xml_f_path);
        }

        /// <summary>
        /// Prefers the inbound envelope's original path, then the outbound message path, and
        /// returns an empty string for objects loaded from the database.
        /// </summary>
        public string get_original_cba_xml_path()
        {
            if (smev_envelope_in_data != null)
                return smev_envelope_in_data.original_in_cba_xml_f_path;
            if (smev_envelope_out_data != null)
                return smev_envelope_out_data.cba_out_msg_path;
            return "";
        }

        //загрузить Request на который сформирован этот Response
        public bool load_related_in_request(PsDb db_conn)
        {
            // Returns false both when there is no parent id and when the query finds no row, so a
            // false result does not tell the two apart.
            bool b = false;
            if (_parent_fk_id != 0)
            {
                NpgsqlDataReader Drr = null;
                // SELECT * is needed because the database-row constructor reads many named columns
                // and a missing one would fail there; only the first returned row is used.
                db_conn.do_exec_query("SELECT * FROM s_sfr_2207 WHERE file_id = " + _parent_fk_id.ToString(), out Drr, true, true);
                if (Drr.Read())
                {
                    b = true;
                    related_inc_request = new Es2207pSmevData(Drr);
                }
                // The reader is closed on both the found and not-found paths, but an exception
                // from the row constructor would leave it open.
                Drr.Close();
            }
            return b;
        }

        //конструктор для создания объекта из строки таблицы БД
        public Es2207pSmevData(NpgsqlDataReader dr)
        {

            // Nullable columns are read only when not DBNull and otherwise keep their field
            // defaults; dt_create, es_req_date, io_type and is_emul_test are cast directly, so a
            // NULL in any of them throws InvalidCastException.
            if (dr["parent_file_id"] != DBNull.Value)
                _parent_fk_id = (int)dr["parent_file_id"];

            dt_create = (DateTime)dr["dt_create"];

            es_req_date = (DateTime)dr["es_req_date"];

            if (dr["es_req_num"] != DBNull.Value)
                es_req_num = dr["es_req_num"] as string;
            if (dr["es_first_name"] != DBNull.Value)
                es_first_name = dr["es_first_name"] as string;
            if (dr["es_last_name"] != DBNull.Value)
                es_last_name = dr["es_last_name"] as string;
            if (dr["es_patron"] != DBNull.Value)
                es_patron = dr["es_patron"] as string;
            if (dr["es_acc_num"] != DBNull.Value)
                es_acc_num = dr["es_acc_num"] as string;
            if (dr["es_acc_dt_start"] != DBNull.Value)
                es_acc_dt_start = dr["es_acc_dt_start"] as string;
            if (dr["es_acc_dt_end"] != DBNull.Value)
                es_acc_dt_end = dr["es_acc_dt_end"] as string;

            // The short file name is kept in the cache path field, so get_es_short_f_name returns
            // it unchanged; a NULL column gives null here through the as cast.
            native_abs_cache_full_path = dr["f_short_name"] as string;

            if (dr["att_f_short_name"] != DBNull.Value)
                att_short_f_name = dr["att_f_short_name"] as string;

            if (dr["smev_msg_id"] != DBNull.Value)
                _db_loaded_smev_msg_id = dr["smev_msg_id"] as string;

            if (dr["smev_client_id"] != DBNull.Value)
                _db_loaded_smev_client_id = dr["smev_client_id"] as string;

            if (dr["cba_msg_full_f_path"] != DBNull.Value)
                _db_loaded_cba_msg_full_f_path = dr["cba_msg_full_f_path"] as string;

            if (dr["smev_in_dt"] != DBNull.Value)
                _db_loaded_smev_dt_time_stamp = (DateTime)dr["smev_in_dt"];


            if (dr["backup_full_f_path"] != DBNull.Value)
                backup_es_full_f_path = dr["backup_full_f_path"] as string;

            if (dr["backup_full_att_f_path"] != DBNull.Value)
                backup_att_full_f_path = dr["backup_full_att_f_path"] as string;

            if (dr["ssf_message"] != DBNull.Value)
                smev_send_fault_msg = dr["ssf_message"] as string;

            // The column holds the enum's integer value, the same value that write_to_db_in_req
            // inserts.
            io_type = (EDocIOType)(int)dr["io_type"];

            // This constructor sets neither envelope object, so later calls that need
            // smev_envelope_in_data or smev_envelope_out_data are not usable on such an object.
            is_emul_test = (bool)dr["is_emul_test"];
        }

        /// <summary>
        /// Does nothing for outbound and database-loaded objects; for inbound ones it removes the
        /// entry keyed by the original envelope path from the global scan dictionary.
        /// </summary>
        public void remove_in_cba_from_scan_db_cache()
        {
            if (smev_envelope_in_data != null)
                TrGlobal.cba_envelope_dictionary.remove_sfr2207_in_cba_files(smev_envelope_in_data.original_in_cba_xml_f_path);
        }

        //конструктор для создания объекта outbound ответа из xml файла ответа из ЭС
        public Es2207pSmevData(string out_response_file)
        {
            // The file is parsed at once; a bad file leaves the fields partly filled and the
            // reason in get_es_parse_error instead of throwing.
            io_type = EDocIOType.DOC_OUT;
            source_abs_es_full_f_path = out_response_file;
            load_response_from_source_es_file(out_response_file);
        }


        // проверил все ответы в пределах запроса по номеру счета
        // берем номер счета из текущего обрабатываемого response!!!
        public bool check_response_on_db(PsDb db, out string err_msg)
        {
            // The lookup uses only es_acc_num taken from the parsed response, so
            // load_response_from_source_es_file must have found AccountNumber first.
            err_msg = "";
            NpgsqlDataReader Drr = null;
            // Selects every inbound row with this account number in ascending file_id order; the
            // loop below overwrites the fields for each row, so the last row, the one with the
            // highest file_id, wins. With rows 5 and 9, _parent_fk_id ends as 9.
            db.do_exec_query_par("SELECT es_req_date, es_req_num, file_id, smev_client_id, smev_msg_id FROM s_sfr_2207 WHERE io_type = " + (int)EDocIOType.DOC_IN
                + " AND es_acc_num = :param01  ORDER BY file_id", new string[] { es_acc_num}, out Drr, true, true);

            bool b = false;
            while (Drr.Read())
            {
                b = true;

                _parent_fk_id = (int)Drr["file_id"];
                // These are reset on every row so that a NULL column in the winning row cannot
                // keep a value read from an earlier row.
                es_req_date = DateTime.MinValue;
                _orig_smev_client_id = "";
                _orig_smev_msg_id = "";

                es_req_num = Drr["es_req_num"] as string;
                if (Drr["es_req_date"] != DBNull.Value)
                    es_req_date = (DateTime)Drr["es_req_date"];
                if (Drr["smev_client_id"]!= DBNull.Value)
                    _orig_smev_client_id = Drr["smev_client_id"] as string;
                if (Drr["smev_msg_id"] != DBNull.Value)
                    _orig_smev_msg_id = Drr["smev_msg_id"] as string;
            }
            Drr.Close();
            // No matching inbound row at all fails with the first message.
            if (!b)
            {
                err_msg = "Не можем найти данные исходного запроса (по номеру счета и ФИО)!";
                return false;
            }            

            // A matched request without a client id also fails, because create_envelope_out_data
            // needs that id to address the response.
            if (_orig_smev_client_id == "")
            {
                err_msg = "Не можем найти данные исходного запроса (smev_client_id = NULL)!";
                return false;
            }
            return true;
        }

        public bool create_envelope_out_data(string sys_id, string local_att_prefix, string cba_storage_dir, out string err_msg)
        {
            err_msg = "";

            // Needs check_response_on_db for the client id and, for outbound objects,
            // set_abs_cache_f_path_and_att_cache_f_path for tmp_cache_dir and both cache paths;
            // success is judged only by the envelope constructor leaving err_msg empty.
            smev_envelope_out_data = new Es2207OutSmevResponse(tmp_cache_dir, native_abs_cache_full_path,
                att_file_cache_full_path, cba_storage_dir, local_att_prefix,
                sys_id, is_emul_test, _orig_smev_client_id,
                out err_msg, att_short_f_name);

            if (err_msg != "")
                return false;
            return true;
        }

        public bool upload_to_adapter_dirs(string dest_cba_msg_out_dir, out string err_msg)
        {
            err_msg = "";

            // Throws NullReferenceException unless create_envelope_out_data ran first; as above,
            // failure is signalled only through a non-empty err_msg.
            smev_envelope_out_data.upload_cba_file_and_att(dest_cba_msg_out_dir, out err_msg);
            if (err_msg != "")
                return false;

            return true;
        }

        //Загрузить внутренние данные из файла ответного сообщения из ЭС
        protected void load_response_from_source_es_file(string es_f_path)
        {

            try
            {
                // Every failure below becomes an exception that the catch at the end turns into
                // es_parsing_error_msg, so fields set before the failure stay filled.
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();

                doc.Load(es_f_path);

                // The namespace check runs only when the document has exactly one Response
                // element; among its attributes the last value starting with the expected
                // namespace prefix is kept.
                System.Xml.XmlNodeList l = doc.GetElementsByTagName("Response", "*");

                string valid_namespace = "";
                if (l.Count == 1)
                {
                    foreach (System.Xml.XmlAttribute att_node in l[0].Attributes)
                    {
                        if (att_node.Value.Trim().StartsWith("urn://iis.ecp.ru/fl-banking-operations-info/1.0"))
                        {
                            valid_namespace = att_node.Value.Trim();
                        }
                    }
                }

                // A file with no recognised Response but with CIT_REQUEST, smev3Request and ACTION
                // elements is taken as an acknowledgement and returns early, leaving all data
                // fields empty.
                if (valid_namespace == "" && doc.GetElementsByTagName("CIT_REQUEST", "*").Count > 0 &&
                    doc.GetElementsByTagName("smev3Request", "*").Count > 0 &&
                    doc.GetElementsByTagName("ACTION", "*").Count > 0)
                {
                    is_cft_ack_req_response = true;
                    return;
                }

                // Any other file without a recognised Response is rejected.
                if (valid_namespace == "")
                {
                    throw new Exception("Не удалось разобрать файл запроса, отсутствует главный элемент Response!");
                }

                // AccountNumber is read only from the direct children of the first Response
                // element, and an empty value is an error.
                l = doc.GetElementsByTagName("Response", "*");
                if (l.Count > 0)
                {

                    foreach (System.Xml.XmlNode xn in l[0].ChildNodes)
                    {
                        if (xn.NodeType == System.Xml.XmlNodeType.Element)
                        {
                            if (xn.LocalName == "AccountNumber")
                                es_acc_num = xn.InnerText.Trim();
                        }
                    }
                }

                if (es_acc_num == "")
                    throw new Exception("Не найден элемент \"AccountNumber\" ");


                // FIO is mandatory in a response; missing name parts stay empty rather than
                // failing.
                l = doc.GetElementsByTagName("FIO", "*");
                if (l.Count > 0)
                {
                    foreach (System.Xml.XmlNode xn in l[0].ChildNodes)
                    {
                        if (xn.NodeType == System.Xml.XmlNodeType.Element)
                        {
                            if (xn.LocalName == "FirstName") //ПДПИ
                                es_first_name = xn.InnerText.Trim();
                            if (xn.LocalName == "LastName") // ПДПИ
                                es_last_name = xn.InnerText.Trim();
                            if (xn.LocalName == "Patronymic") //ПДПИ
                                es_patron = xn.InnerText.Trim();
                        }
                    }
                }
                else
                {
                    throw new Exception("Не найден элемент \"FIO\" ");
                }

                //Attachment  
                l = doc.GetElementsByTagName("Attachment", "*");
                // The attachment name is taken only when exactly one Attachment element exists;
                // with none or several, att_short_f_name stays empty.
                if (l.Count == 1)
                {
                    System.Xml.XmlNode xn = l[0];

                    att_short_f_name = xn.InnerText.Trim();
                    new_exported_att_short_f_name = att_short_f_name;
                }

                // A fixed test full name together with a fixed account number marks the record as
                // an emulation test, which makes has_attachment return false and changes the
                // summary wording.
                if (es_first_name == "Иван" && es_last_name == "Иванов" && es_patron == "Иванович" && es_acc_num == "40817812345678901234")
                    is_emul_test = true;

                // FILE Список вложений для отправки в качестве ответа
                bool has_file_section = false;
                // Each FILE block is scanned for its FILENAME and CONTENT children, and the loop
                // stops at the first block whose name matches the attachment name ignoring case.
                // Attachment "Stmt.PDF" matches FILENAME "stmt.pdf".
                l = doc.GetElementsByTagName("FILE", "*");
                for (int cur_att_node_idx = 0; cur_att_node_idx < l.Count; cur_att_node_idx++)
                {
                    has_file_section = true;
                    string scan_att_name = "";
                    string scan_att_content_b64 = "";

                    foreach (System.Xml.XmlNode xn in l[cur_att_node_idx].ChildNodes)
                    {
                        if (xn.NodeType == System.Xml.XmlNodeType.Element)
                        {
                            if (xn.LocalName == "FILENAME")
                                scan_att_name = xn.InnerText.Trim();
                            if (xn.LocalName == "CONTENT")
                                scan_att_content_b64 = xn.InnerText.Trim();
                        }
                    }

                    // имена файлов сравнивать не -зависимо от регистра (он не значимый для СМЭВ)
                    if (scan_att_name.ToLower() == att_short_f_name.ToLower())
                    {
                        att_short_b64_value = scan_att_content_b64;
                        break;
                    }
                }

                // Если файл вложений присутствует но в нем нету ничего считанного, то это ошибка
                if (has_file_section)
                {
                    if (string.IsNullOrEmpty(att_short_b64_value))
                        throw new Exception("Внутри структуры файла найден блок FILE но не найдено содержимое, либо имена вложений не совпадают  c содержимым ответа");
                }

            }
            catch (Exception e)
            {
                // The exception is logged with the file path and its message stored; the
                // constructor returns normally.
                new REvent(e, es_f_path).log();
                es_parsing_error_msg = "Ошибка разбора файла - " + e.Message;
            }
        }

        ///Загрузить внутренние данные из  файла запроса на ответ из ЭС
        protected void load_request_from_cba_file(string cba_f_path)
        {
            try
            {
                // Like the response parser, every failure here is caught at the end and stored, so
                // fields already read stay set.
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.Load(cba_f_path);

                //ищем элемент с правильным namespace
                System.Xml.XmlNodeList l = doc.GetElementsByTagName("Request", "*");
                // The request body is captured only when the document has exactly one Request
                // element; with none or several, es_request_body stays empty and the next check
                // fails.
                if (l.Count == 1)
                {
                    System.Xml.XmlNode m_node_Response = l[0];
                    foreach (System.Xml.XmlAttribute att_node in m_node_Response.Attributes)
                    {
                        if (att_node.Value.Trim().StartsWith("urn://iis.ecp.ru/fl-banking-operations-info/1.0"))
                        {
                            string valid_namespace = att_node.Value.Trim();
                        }
                    }

                    es_request_body = m_node_Response.OuterXml;
                }
                if (es_request_body == "")
                {
                    throw new Exception("Не удалось разобрать файл запроса, отсутствует главный элемент Request!");
                }

                //AccountStatementRequest

                l = doc.GetElementsByTagName("AccountStatementRequest", "*");
                // AccountStatementRequest is mandatory; account number and period come from the
                // direct children of the first one.
                if (l.Count > 0)
                {

                    foreach (System.Xml.XmlNode xn in l[0].ChildNodes)
                    {
                        if (xn.NodeType == System.Xml.XmlNodeType.Element)
                        {
                            if (xn.LocalName == "AccountNumber")
                                es_acc_num = xn.InnerText.Trim();
                            if (xn.LocalName == "DateStart")
                                es_acc_dt_start = xn.InnerText.Trim();
                            if (xn.LocalName == "DateEnd")
                                es_acc_dt_end = xn.InnerText.Trim();
                        }
                    }
                }
                else
                {
                    throw new Exception("Не найден элемент \"AccountStatementRequest\" ");
                }



                //Request
                l = doc.GetElementsByTagName("Request", "*");
                // Request number and date come from the direct children of the first Request
                // element; the date text is converted by xml_utils.read_date_time_type3.
                if (l.Count > 0)
                {
                    foreach (System.Xml.XmlNode xn in l[0].ChildNodes)
                    {
                        if (xn.NodeType == System.Xml.XmlNodeType.Element)
                        {
                            if (xn.LocalName == "RequestNumber")
                                es_req_num = xn.InnerText.Trim();
                            if (xn.LocalName == "RequestDate")
                                es_req_date = xml_utils.read_date_time_type3(xn.InnerText.Trim());
                        }
                    }

                }
                else
                {
                    throw new Exception("Не найден элемент \"Request\" ");
                }



                //FIO
                l = doc.GetElementsByTagName("FIO", "*");
                // Unlike the response parser, a missing FIO here is not an error and the name
                // fields simply stay empty.
                if (l.Count > 0)
                {
                    foreach (System.Xml.XmlNode l_node in l[0].ChildNodes)
                    {
                        if (l_node.NodeType == System.Xml.XmlNodeType.Element)
                        {
                            if (l_node.LocalName == "FirstName") //ПДПИ
                                es_first_name = l_node.InnerText.Trim();
                            if (l_node.LocalName == "LastName") // ПДПИ
                                es_last_name = l_node.InnerText.Trim();
                            if (l_node.LocalName == "Patronymic") //ПДПИ
                                es_patron = l_node.InnerText.Trim();
                        }
                    }
                }

                //////////////////// определить тестовый ли запрос
                if (es_first_name == "Иван" && es_last_name == "Иванов" && es_patron == "Иванович" && es_acc_num == "40817812345678901234")
                    is_emul_test = true;


            }
            catch (Exception e)
            {
                // Logged with the file path; the message is stored for get_es_parse_error and the
                // constructor completes.
                new REvent(e, cba_f_path).log();
                es_parsing_error_msg = "Ошибка разбора файла - " + e.Message;
            }
        }

        //сформировать имя файла в кэше - только при IN
        protected string generate_abs_req_fname()
        {
            // Base name without extension for the cache file; account 123 with request date
            // 30.06.2021 gives "request_123_30062021", and produce_req_file_in_cache adds ".xml"
            // and any numeric suffix.
            return "request_" + es_acc_num + "_" + es_req_date.ToString("ddMMyyyy");
        }

        /// <summary>
        /// Property names are serialised as they stand, so they become the JSON keys inside the
        /// ReplyTo value.
        /// </summary>
        private class RCReplyTo
        {
            public string sid { get; set; }
            public string mid { get; set; }
            public string tcd { get; set; }
            public int eol { get; set; }
            public string slc { get; set; }
            public string mnm { get; set; }
            public string ns { get; set; }
            public int reol { get; set; }
            public string orid { get; set; }
        }

        /// <summary>
        /// eol and reol are always 0, and orid is null, which the default serializer settings still
        /// write as "orid":null.
        /// </summary>
        protected string get_reply_to_base64(string smev_sys_id, RCSfr2207Config f_conf, string smev_msg_id, string smev_client_id)
        {

            RCReplyTo r_reply = new RCReplyTo()
            {
                sid = smev_sys_id,
                mid = smev_msg_id,
                tcd = smev_client_id,
                eol = 0,
                slc = f_conf.slc,
                mnm = f_conf.mnm,
                ns = f_conf.ns,
                reol = 0,
                orid = null
            };
            string j = JsonSerializer.Serialize(r_reply);


            // Each char is cast to one byte, which for this ASCII-only JSON gives the same bytes
            // as UTF-8 before Base64 encoding.
            byte[] bytes = new byte[j.Length];
            for (int i = 0; i < j.Length; i++)
            {
                bytes[i] = (byte)j[i];
            }
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Writes the CIT_REQUEST envelope: a SYSTEM block of configuration values in Value
        /// attributes, then DATA/smev3Response with an empty MessagePrimaryContent that
        /// produce_req_file_in_cache later fills with the request. It reads smev_envelope_in_data,
        /// so it only works for inbound objects.
        /// </summary>
        protected void create_sov_sys_envelope(string dest_xml_path, RCSfr2207Config f_conf, string smev_sys_id, string st_gen_msg_id, System.Text.Encoding out_enc)
        {
            System.Xml.XmlWriterSettings settings = new System.Xml.XmlWriterSettings();
            settings.Encoding = out_enc;
            settings.CloseOutput = true;
            settings.Indent = true;

            if (f_conf.extract_req_in_clear_emul_format) //эмуляционный формат запроса (plain/text без кодировки и отступов)
            {
                // Emulation format drops the XML declaration; encoding and indentation stay as set
                // above.
                settings.OmitXmlDeclaration = true;
            }

            System.Xml.XmlWriter Xwr = System.Xml.XmlWriter.Create(dest_xml_path, settings);
            Xwr.WriteStartDocument();
            Xwr.WriteStartElement("CIT_REQUEST");
            Xwr.WriteStartElement("SYSTEM");
            Xwr.WriteStartElement("BP_ID");
            Xwr.WriteAttributeString("Value", f_conf.bp_id);
            Xwr.WriteEndElement();
            Xwr.WriteStartElement("BPA");
            Xwr.WriteAttributeString("Value", f_conf.bpa);
            Xwr.WriteEndElement();
            Xwr.WriteStartElement("CIT_Version");
            Xwr.WriteAttributeString("Value", f_conf.cit_version);
            Xwr.WriteEndElement();
            Xwr.WriteStartElement("ERR");
            Xwr.WriteAttributeString("Value", f_conf.err);
            Xwr.WriteEndElement();
            Xwr.WriteStartElement("FORMAT");
            Xwr.WriteAttributeString("Value", f_conf.format);
            Xwr.WriteEndElement();
            Xwr.WriteStartElement("INTERFACE_RET");
            Xwr.WriteAttributeString("Value", f_conf.interface_ret);
            Xwr.WriteEndElement();
            Xwr.WriteStartElement("MAIN_ID");
            Xwr.WriteAttributeString("Value", f_conf.main_id);
            Xwr.WriteEndElement();
            Xwr.WriteStartElement("MSG_ID");
            Xwr.WriteAttributeString("Value", st_gen_msg_id);
            Xwr.WriteEndElement();
            Xwr.WriteStartElement("SYNC");
            Xwr.WriteAttributeString("Value", f_conf.sync);
            Xwr.WriteEndElement();
            Xwr.WriteStartElement("SYS_ID");
            Xwr.WriteAttributeString("Value", f_conf.sys_id);
            Xwr.WriteEndElement();
            Xwr.WriteStartElement("TAR_ID");
            Xwr.WriteAttributeString("Value", f_conf.tar_id);
            Xwr.WriteEndElement();
            Xwr.WriteStartElement("Version");
            Xwr.WriteAttributeString("Value", f_conf.version);
            Xwr.WriteEndElement();
            Xwr.WriteEndElement();
            Xwr.WriteStartElement("DATA");
            Xwr.WriteStartElement("smev3Response");
            Xwr.WriteElementString("ACTION", "GetRequestResponse");
            // ReplyTo carries the inbound message id and client id, Base64-encoded as JSON by
            // get_reply_to_base64.
            Xwr.WriteElementString("ReplyTo", get_reply_to_base64(smev_sys_id, f_conf, smev_envelope_in_data.smev_msg_id, smev_envelope_in_data.smev_request_client_id));
            Xwr.WriteElementString("SendingTimestamp", smev_envelope_in_data.smev_dt_time_stamp_st);
            Xwr.WriteElementString("STATUS", "responseIsDelivered");
            // The message id is written twice, under MessageID and under MessageId.
            Xwr.WriteElementString("MessageID", smev_envelope_in_data.smev_msg_id);
            Xwr.WriteElementString("MessageId", smev_envelope_in_data.smev_msg_id);
            Xwr.WriteStartElement("MessagePrimaryContent");
            Xwr.WriteEndElement(); //MessagePrimaryContent
            Xwr.WriteEndElement(); //smev3Response
            Xwr.WriteEndElement();  //DATA
            Xwr.WriteEndElement(); //CIT_REQUEST
            // Flush and Close must run before produce_req_file_in_cache reloads the file from
            // disk.
            Xwr.Flush();
            Xwr.Close();
        }


        protected void clear_request_xml_node_as_emul(System.Xml.XmlNode imported_node, System.Xml.XmlDocument doc)
        {
            // Both attributes are created on doc, so doc must be the document that owns
            // imported_node for Append to accept them.
            System.Xml.XmlAttribute myXsiAttribute = doc.CreateAttribute("xmlns", "xsi", "http://www.w3.org/2000/xmlns/");
            myXsiAttribute.Value = "http://www.w3.org/2001/XMLSchema-instance";

            System.Xml.XmlAttribute myXmlnsAttribute = doc.CreateAttribute("xmlns");
            myXmlnsAttribute.Value = "urn://iis.ecp.ru/fl-banking-operations-info/1.0.1";

            foreach (System.Xml.XmlNode simple_node in imported_node.SelectNodes("//*")) //очищаем все префиксы
                simple_node.Prefix = "";

            // All existing attributes of the node, including namespace declarations, are dropped
            // before the two new declarations are added.
            imported_node.Attributes.RemoveAll();//удаляем все текущие аттрибуты

            // Добавляем Атрибуты
            imported_node.Attributes.Append(myXsiAttribute);
            // The result is an unprefixed element with an xsi declaration and a fixed default
            // namespace.
            imported_node.Attributes.Append(myXmlnsAttribute);

        }

        //сделать файл запроса в кэше которое выгрузится по этапу sfr2207_in_exp_es
        public void produce_req_file_in_cache(RCSfr2207Config f_conf, string smev_sys_id)
        {
            // определяем путь к файлу в кэше, с добавлением инкремента при необходимости

            native_abs_cache_full_path = System.IO.Path.Combine(tmp_cache_dir, generate_abs_req_fname());

            // If the base name is taken, suffixes _00 to _99 are tried and the first free one is
            // used. With request_123_30062021.xml and _00.xml present, the file becomes
            // request_123_30062021_01.xml; if all 100 exist, the loop ends on _99 and that name is
            // reused.
            string add_i_f_name = "";
            if (System.IO.File.Exists(native_abs_cache_full_path + ".xml"))
            {
                for (int i = 0; i < 100; i++) //@magic_num
                {
                    add_i_f_name = native_abs_cache_full_path + "_" + i.ToString("D2");
                    if (!System.IO.File.Exists(add_i_f_name + ".xml"))
                        break;
                }
            }
            if (add_i_f_name != "")
            {
                native_abs_cache_full_path = add_i_f_name + ".xml";
            }
            else
            {
                native_abs_cache_full_path = native_abs_cache_full_path + ".xml";
            }

            // The cache path is set even when there is no request body, but nothing is written.
            if (es_request_body == "")
                return;

            // Timestamp down to millionths of a second; it names the temporary file and becomes
            // MSG_ID in the envelope.
            string st_gen_msg_id = DateTime.Now.ToString("yyyyMMddHHmmssffffff");

            if (f_conf.enable_sov_sys_integration)
            {
                //исходный файл будет сначала сохранен во временное имя (без обработки и обертывания)

                //варианты кодировок, по умолчанию пишем в UTF-8, но можно выбрать ANSI в настройках
                System.Text.Encoding out_enc = new System.Text.UTF8Encoding(false);
                // Code page 1251 is used instead of BOM-less UTF-8 when the configuration asks for
                // it.
                if (f_conf.use_req_ansi_encoding_instead_utf8)
                    out_enc = System.Text.Encoding.GetEncoding(1251);

                //запись временного файла запроса
                string temp_source_file_name = System.IO.Path.Combine(tmp_cache_dir, "req_" + st_gen_msg_id + ".xml");
                // The unwrapped request body is saved under a req_<timestamp>.xml name in the same
                // cache folder.
                System.IO.File.WriteAllText(temp_source_file_name, es_request_body, out_enc);

                //создание sys-envelope
                create_sov_sys_envelope(native_abs_cache_full_path, f_conf, smev_sys_id, st_gen_msg_id, out_enc);

                System.Threading.Thread.Sleep(50); //@magic_num

                //дополнительная вставка xml запроса в виде элемента в кэшированный sys-envelope
                System.Xml.XmlDocument doc_sys = new System.Xml.XmlDocument();
                // The envelope just written is reloaded so the request element can be grafted into
                // it as a node.
                doc_sys.Load(native_abs_cache_full_path);  //sys-envelope

                System.Xml.XmlDocument doc_req = new System.Xml.XmlDocument();
                // The request is reloaded from the cached adapter file rather than taken from
                // es_request_body.
                doc_req.Load(smev_envelope_in_data.cached_in_cba_xml_f_path);//request

                System.Xml.XmlNodeList l = doc_req.GetElementsByTagName("Request", "*");

                System.Xml.XmlNode res_node = null;
                // All Request elements are checked; the break only leaves the attribute loop, so
                // the last element carrying the expected namespace prefix is the one used.
                for (int i = 0; i < l.Count; i++)
                {
                    System.Xml.XmlNode cur_node = l[i];
                    //ищем элемент с правильным namespace
                    foreach (System.Xml.XmlAttribute att_node in cur_node.Attributes)
                    {
                        if (att_node.Value.Trim().StartsWith("urn://iis.ecp.ru/fl-banking-operations-info/1.0"))
                        {
                            res_node = cur_node;
                            break;
                        }
                    }
                }

                // Unlike the parse methods, this throws to the caller, after the envelope file has
                // already been written.
                if (res_node == null)
                {
                    throw new Exception("Не можем найти элемент Request  в исходном запросе!");
                }

                // Emulation cleanup rewrites prefixes and attributes in doc_req before the node is
                // copied.
                if (f_conf.extract_req_in_clear_emul_format) //спец. формат для старого интерфейса через файловый обмен
                    clear_request_xml_node_as_emul(res_node, doc_req);


                // Takes the first MessagePrimaryContent, the empty one written by
                // create_sov_sys_envelope.
                System.Xml.XmlNode sys_MessagePrimaryContent_node = doc_sys.GetElementsByTagName("MessagePrimaryContent", "*")[0];

                //создаем новоую ноду в sys-envelope с новым namespace
                System.Xml.XmlNode importe_node = doc_sys.ImportNode(res_node, true);
                sys_MessagePrimaryContent_node.AppendChild(importe_node);

                // The whole envelope file is rewritten with the request inserted.
                doc_sys.Save(native_abs_cache_full_path);                

                // xml_utils.remove_xml_preambule is applied only for UTF-8 output; with code page
                // 1251 the saved file is left as is.
                if (!f_conf.use_req_ansi_encoding_instead_utf8)
                    xml_utils.remove_xml_preambule(native_abs_cache_full_path); 

            } // @end enable_sov_sys_integration
            else
            //обычная запись без обертывания sys-envelope
            {
                // Without the envelope the body gets a UTF-8 declaration, and File.WriteAllText
                // with Encoding.UTF8 writes a byte order mark, unlike the BOM-less encoding in the
                // envelope path.
                string s_body_with_preambule = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" + es_request_body;
                System.IO.File.WriteAllText(native_abs_cache_full_path, s_body_with_preambule, System.Text.Encoding.UTF8);
            }
        }


        //получить путь к файлу xml в кэше, надо для последующего копирования  в папку для АБС
        public string get_cache_es_f_path()
        {
            return native_abs_cache_full_path;
        }

        //получить путь к файлу вложения в кэше, надо для последующего копирования  в папку для АБС
        public string get_cache_att_f_path()
        {
            return att_file_cache_full_path;
        }

        //имеет вложение? не важно ЭМУЛЯЦИОННЫЙ он или нет, важно что имеет блок внутри запроса!
        public bool has_attachment()
        {
            // Emulation records report no attachment even when an Attachment name was parsed.
            if (is_emul_test)
                return false;
            return att_short_f_name != "";
        }

        //имеет внутреннее вложение (считанный из тега FILE)
        public bool has_internal_attachment()
        {
            // True only when load_response_from_source_es_file matched a FILE block to the
            // attachment name.
            if (att_short_b64_value != "")
                return true;
            return false;
        }

        //реализовать внутреннее вложение в файл
        public void extract_internal_attachment_to(string dest_f_path)
        {
            // Empty content throws; content that is not valid Base64 makes
            // Convert.FromBase64String throw FormatException, and the file is written only after
            // decoding succeeds.
            if (att_short_b64_value == "")
                throw new Exception("Попытка излечь данные в файл, но данные пусты!");

            byte[] bytes = Convert.FromBase64String(att_short_b64_value);
            System.IO.File.WriteAllBytes(dest_f_path, bytes);
        }

        public void set_extract_backup_es_path(string _backup_es_f_path)
        {
            backup_es_full_f_path = _backup_es_f_path;
        }
        public void set_extract_backup_att_path(string _backup_att_f_path)
        {
            backup_att_full_f_path = _backup_att_f_path;
        }



        /// <summary>
        /// Passing false makes both log methods use warning level and makes get_full_es_info report
        /// the export as failed and to be retried.
        /// </summary>
        public void set_extract_abs_path(string _abs_path, bool is_operation_succesfull)
        {
            abs_es_full_f_path = _abs_path;
            abs_extract_successfull = is_operation_succesfull;
        }

        /// <summary>
        /// The short text follows the io_base_type argument, not the object's own io_type; the long
        /// text always includes envelope data.
        /// </summary>
        public void generate_log_event_sent(RCWorkContext work_context, EDocIOType io_base_type)
        {
            string short_info = "";
            if (io_base_type == EDocIOType.DOC_IN)
            {
                short_info = "Обработан новый " + get_short_es_info();
            }
            else
            {
                short_info = "Сообщение отправлено адаптером Минкомсвязи! " + get_short_es_info();
            }


            string long_info = "";
            long_info += get_full_es_info(true);
            ELogLevel t = ELogLevel.UA_LOG_INFO;

            if (!abs_extract_successfull)
                t = ELogLevel.UA_LOG_WARN;

            new REventContext(work_context, t, short_info, long_info).log();
        }

        public void generate_log_event(RCWorkContext work_context, EDocIOType io_base_type)
        {
            string short_info = "";
            string long_info = "";

            // Acknowledgement files get a fixed info event and return early, because their data
            // fields are empty.
            if (is_cft_ack_req_response)
            {
                short_info = "Обработан новый " + get_short_es_info();
                long_info = short_info + ", файл будет удален из входной папки процедуры.";

                new REventContext(work_context, ELogLevel.UA_LOG_INFO, short_info, long_info).log();
                return;
            }

            // Same as generate_log_event_sent except for the outbound wording; long_info starts
            // empty so it holds only the full description.
            if (io_base_type == EDocIOType.DOC_IN)
            {
                short_info = "Обработан новый " + get_short_es_info();
            }
            else
            {
                short_info = "Сформирован новый " + get_short_es_info();
            }


            long_info += get_full_es_info(true);
            ELogLevel t = ELogLevel.UA_LOG_INFO;

            if (!abs_extract_successfull)
                t = ELogLevel.UA_LOG_WARN;

            new REventContext(work_context, t, short_info, long_info).log();
        }


        //тестовый ли это файл?
        public bool is_emulation_test_file()
        {
            return is_emul_test;
        }

        //писать ТОЛЬКО входящий запрос
        protected void write_to_db_in_req(PsDb db)
        {
            // These defaults stay for whichever envelope is absent: an outbound record is inserted
            // with a DateTime.MinValue timestamp and no message id.
            DateTime inMsgTimestamp = DateTime.MinValue;
            string cba_client_id = "";
            string smev_msg_id = "";
            string loc_cache_f_path = "";
            string cba_msg_original_f_path = "";

            // The object must carry the envelope matching its io_type, so database-loaded objects
            // cannot be written here.
            if (smev_envelope_in_data == null && io_type == EDocIOType.DOC_IN)
                throw new Exception("не выставлено поле smev_envelope_in_data!");

            if (smev_envelope_out_data == null && io_type == EDocIOType.DOC_OUT)
                throw new Exception("не выставлено поле smev_envelope_out_data!");
            

            if (smev_envelope_in_data != null)
            {
                inMsgTimestamp = smev_envelope_in_data.smev_dt_time_stamp;
                cba_client_id = smev_envelope_in_data.smev_request_client_id;
                smev_msg_id = smev_envelope_in_data.smev_msg_id;
                loc_cache_f_path = native_abs_cache_full_path;
                cba_msg_original_f_path = smev_envelope_in_data.original_in_cba_xml_f_path;
            }

            // When an outbound envelope exists, its client id and paths override any inbound
            // values.
            if (smev_envelope_out_data != null)
            {
                cba_client_id = smev_envelope_out_data.response_client_id;
                loc_cache_f_path = smev_envelope_out_data.cba_tmp_cache_dir;
                cba_msg_original_f_path = smev_envelope_out_data.cba_out_msg_path;
            }
            // Dates are formatted into the SQL text by sql_utils, while all text values go through
            // the numbered parameters, in this order: :param01 to :param08 for request and name
            // data, :param09 for the client id, then paths.
            db.do_command_query_par("INSERT INTO s_sfr_2207"
                + "(dt_create, es_req_date, es_req_num, es_first_name, es_last_name, es_patron,"
                + "es_acc_num, es_acc_dt_start, es_acc_dt_end, f_short_name, "
                + "io_type, smev_client_id, smev_in_dt, "
                + " cba_msg_full_f_path, cba_msg_loc_cache_f_path, is_emul_test, backup_full_f_path) "
                + " VALUES(" + sql_utils.DateTime_ToSqlDateStr_auto(dt_create, true) + "," + sql_utils.DateTime_ToSqlDateStr_auto(es_req_date, true) + ", "
                + " :param01, :param02, :param03, :param04, :param05, :param06, :param07, :param08,"
                + (int)io_type + ", :param09,"
                + sql_utils.DateTime_ToSqlDateStr_auto(inMsgTimestamp, true) + ", :param10, :param11, "
                + is_emul_test.ToString().ToLower() + ", :param12)", new string[] { es_req_num, es_first_name, es_last_name, es_patron,
                        es_acc_num, es_acc_dt_start, es_acc_dt_end, get_es_short_f_name(), cba_client_id, cba_msg_original_f_path, loc_cache_f_path, backup_es_full_f_path }, true, true);

            // Each follow-up UPDATE is keyed by smev_client_id, so it changes every row carrying
            // that client id, not only the row just inserted.
            if (att_short_f_name != "")
                db.do_command_query_par("UPDATE s_sfr_2207 SET att_f_short_name = :param01 WHERE smev_client_id=:param02", new string[] { att_short_f_name, cba_client_id }, true, true);

            if (smev_msg_id != "")
                db.do_command_query_par("UPDATE s_sfr_2207 SET smev_msg_id = :param01 WHERE smev_client_id=:param02", new string[] { smev_msg_id, cba_client_id }, true, true);

            if (backup_att_full_f_path != "")
                db.do_command_query_par("UPDATE s_sfr_2207 SET backup_full_att_f_path = :param01 WHERE smev_client_id=:param02", new string[] { backup_att_full_f_path, cba_client_id }, true, true);

            if (backup_es_full_f_path != "")
                db.do_command_query_par("UPDATE s_sfr_2207 SET backup_full_f_path = :param01 WHERE smev_client_id=:param02", new string[] { backup_es_full_f_path, cba_client_id }, true, true);

            //связываем ответ и запрос
            if (_parent_fk_id != 0)
            {
                // Links every row with this client id to the originating request.
                db.do_command_query_par("UPDATE s_sfr_2207 SET parent_file_id = " + _parent_fk_id + " WHERE smev_client_id=:param01", new string[] { cba_client_id }, true, true);

                //после создания пометить все ответы (смэв сообщения) на тот же запрос, созданные ранее - как недействительные
                db.do_command_query_par("UPDATE s_sfr_2207 SET is_absolete = true WHERE io_type=" + (int)EDocIOType.DOC_OUT
                    + " AND smev_client_id != :param01"
                    + " AND parent_file_id =  " + _parent_fk_id, new string[] { cba_client_id }, true, true);
            }
        }

        /// <summary>
        /// Acknowledgement files are never stored; every other record goes through
        /// write_to_db_in_req, whichever direction it has.
        /// </summary>
        public void write_to_db(PsDb Db)
        {
            if (is_cft_ack_req_response)
            {
                return;
            }

            write_to_db_in_req(Db);


        }

        //получить короткое имя для использования в FTP
        public string get_es_short_f_name()
        {
            // Returns only the file name part of the cache path, or an empty string when no path
            // is set.
            return System.IO.Path.GetFileName(native_abs_cache_full_path);
        }

        public string get_short_es_info()
        {

            string base_smev_es_info = "";

            // Acknowledgements are checked first, so their io_type does not matter here.
            if (is_cft_ack_req_response)
            {
                return "ответ от АБС о приеме и загрузке запроса (" + System.IO.Path.GetFileName(source_abs_es_full_f_path) + ")";
            }

            if (io_type == EDocIOType.DOC_IN)
            {
                base_smev_es_info = "запрос (Request)";
                if (is_emul_test)
                {
                    base_smev_es_info = "ЭМУЛЯЦИОННЫЙ запрос";
                }

                return base_smev_es_info
                    + " по ВС.СФР-2207 от " + es_req_date.ToString("dd.MM.yyyy")
                    + " счет " + es_acc_num;
            }
            else if (io_type == EDocIOType.DOC_OUT)
            {
                base_smev_es_info = "ответ (Response)";
                if (is_emul_test)
                {
                    base_smev_es_info = "ЭМУЛЯЦИОННЫЙ ответ";
                }
                
                return base_smev_es_info
                    + " по ВС.СФР-2207 на запрос от " + es_req_date.ToString("dd.MM.yyyy")
                    + " счет " + es_acc_num;
            }
            // Reached only if io_type is neither DOC_IN nor DOC_OUT.
            return "<нет данных>";
        }

        //  include_smev_envelope_data - добавлять данные с конверта СМЭВ (только при парсинге новых запросов и новых ответов из ЭС при первчаной обработке ) 
        public string get_full_es_info(bool include_smev_envelope_data = false)
        {
            // Every line is added with a leading CRLF, and the first one is stripped at the end;
            // the request number line is always added, so that removal never fails.
            string info_add_str = "";
            if (is_emul_test)
            {
                info_add_str += "\r\n******** ЭМУЛЯЦИОННОЕ ТЕСТИРОВАНИЕ *************";
            }

            info_add_str += "\r\nНомер запроса: " + es_req_num;
            info_add_str += "\r\nДата запроса: " + es_req_date.ToString("dd.MM.yyyy");
            info_add_str += "\r\nНомер счета: " + es_acc_num;
            if (es_acc_dt_end != "" && es_acc_dt_start != "")
                info_add_str += "\r\nЗапрашиваемый период: " + es_acc_dt_start + " - " + es_acc_dt_end;

            if (dt_create != DateTime.MinValue)
                info_add_str += "\r\nДата обработки: " + dt_create.ToString("dd.MM.yyyy HH:mm");

            info_add_str += "\r\nФИО: " + es_last_name + " " + es_first_name + " " + es_patron;

            if (io_type == EDocIOType.DOC_IN)
            {
                info_add_str += "\r\nФайл запроса (на АБС): " + get_es_short_f_name();
            }
            if (io_type == EDocIOType.DOC_OUT)
            {
                info_add_str += "\r\nФайл ответа (от АБС): " + get_es_short_f_name();
                if (att_short_f_name != "")
                {
                    info_add_str += "\r\nФайл вложения: " + att_short_f_name;
                    if (new_exported_att_short_f_name != att_short_f_name && new_exported_att_short_f_name != "")
                    {
                        info_add_str += "\r\nФайл вложения (фактическое имя при отправке): " + new_exported_att_short_f_name;
                    }


                }
                else
                {
                    info_add_str += "\r\nФайл вложения: ОТСУТСТВУЕТ";
                }
            }

            // A failed export shows only the target folder and the note that the next scan will
            // retry.
            if (abs_es_full_f_path != "")
            {
                if (abs_extract_successfull)
                    info_add_str += "\r\nФайл запроса выгружен по пути: " + abs_es_full_f_path;
                else
                {
                    info_add_str += "\r\nВНИМАНИЕ: Файл запроса не удалось выгрузить в папку для АБС - " + System.IO.Path.GetDirectoryName(abs_es_full_f_path);
                    info_add_str += "\r\nОбработка произойдет повторно на следующей итерации сканирования!";
                }
            }

            if (smev_send_fault_msg != "")
                info_add_str += "\r\nОтклонен по СМЭВ: " + smev_send_fault_msg;


            if (io_type == EDocIOType.DOC_IN)
            {
                if (backup_es_full_f_path != "")
                {
                    info_add_str += "\r\nПуть бэкапа файла запроса: " + backup_es_full_f_path;
                }
                if (backup_att_full_f_path != "")
                {
                    info_add_str += "\r\nПуть бэкапа вложения: " + backup_att_full_f_path;
                }
            }
            if (io_type == EDocIOType.DOC_OUT)
            {
                if (backup_es_full_f_path != "")
                {
                    info_add_str += "\r\nПуть бэкапа файла ответа: " + backup_es_full_f_path;
                }
                if (backup_att_full_f_path != "")
                {
                    info_add_str += "\r\nПуть бэкапа вложения: " + backup_att_full_f_path;
                }
            }

            // Envelope data is added only on request, and get_full_smev_envelope_info picks its
            // own source.
            if (include_smev_envelope_data)          
                info_add_str += get_full_smev_envelope_info();

            // The related request is described recursively with its envelope data; the header ends
            // with CRLF because the nested result already has its leading CRLF removed.
            if (related_inc_request != null)
            {
                info_add_str += "\r\n_______________ СВЕДЕНИЯ ПО ИСХОДНОМУ ЗАПРОСУ _______________\r\n";
                info_add_str += related_inc_request.get_full_es_info(true);
            }

            info_add_str = info_add_str.Remove(0, 2);

            return info_add_str;
        }

        public string get_full_smev_envelope_info()
        {
            // Returns CRLF-prefixed lines so get_full_es_info can append them directly. The source
            // is the inbound envelope, else the outbound envelope, else the database-loaded
            // fields, which are printed only when non-empty.
            String r = "";

            //если файл в смэв был разобран - наполняем данными, иначе - по-умолчанию
            if (smev_envelope_in_data != null)
            {
                r += "\r\nСМЭВ MessageID: " + smev_envelope_in_data.smev_msg_id;
                r += "\r\nClientID адаптера Минкосвязи: " + smev_envelope_in_data.smev_request_client_id;
                r += "\r\nСМЭВ Время сообщения: " + smev_envelope_in_data.smev_dt_time_stamp.ToString();
                r += "\r\nПуть к файлу конверта сообщения адаптера Минкомсвязи: " + smev_envelope_in_data.original_in_cba_xml_f_path;
                r += "\r\nКэш файла запроса в RCollector: " + native_abs_cache_full_path;

            }
            else if (smev_envelope_out_data != null)
            {
                r += "\r\nПуть к файлу конверта сообщения адаптера Минкомсвязи перед отправкой: " + smev_envelope_out_data.cba_out_msg_path;
                r += "\r\nПуть к файлу вложения (адаптер Минкомсвязи): " + smev_envelope_out_data.att_full_storate_f_path;
                // Shows the parent directory of the envelope's cache path, not the path itself.
                r += "\r\nЛокальная папка кэша: " + System.IO.Path.GetDirectoryName(smev_envelope_out_data.cba_tmp_cache_dir);
                if (smev_envelope_out_data.response_client_id != "")
                    r += "\r\nClientID адаптера Минкосвязи: " + smev_envelope_out_data.response_client_id;
            }
            else
            {
                if (_db_loaded_smev_msg_id != "")
                {
                    r += "\r\nСМЭВ MessageID: " + _db_loaded_smev_msg_id;
                }
                if (_db_loaded_smev_client_id != "")
                {
                    r += "\r\nClientID адаптера Минкосвязи: " + _db_loaded_smev_client_id;
                }
                if (_db_loaded_smev_dt_time_stamp != DateTime.MinValue)
                {
                    r += "\r\nСМЭВ Время сообщения: " + _db_loaded_smev_dt_time_stamp.ToString();
                }
                if (_db_loaded_cba_msg_full_f_path != "")
                {
                    r += "\r\nПуть к файлу конверта сообщения адаптера Минкомсвязи (первоначальный): " + _db_loaded_cba_msg_full_f_path;
                }
            }

            return r;
        }

        public void set_ssf_message(string _ssf)
        {
            smev_send_fault_msg = _ssf;
        }

        /// <summary>
        /// Empty when parsing succeeded; otherwise the stored error text with its prefix.
        /// </summary>
        public string get_es_parse_error { get { return es_parsing_error_msg; } }

        /// <summary>
        /// tmp_cache_dir is derived from the request cache path; for outbound objects this call
        /// supplies the paths that create_envelope_out_data passes on.
        /// </summary>
        public void set_abs_cache_f_path_and_att_cache_f_path(string abs_cache_f_path, string att_cache_f_path)
        {
            native_abs_cache_full_path = abs_cache_f_path;
            att_file_cache_full_path = att_cache_f_path;
            tmp_cache_dir = System.IO.Path.GetDirectoryName(native_abs_cache_full_path);
        }

        public string get_att_short_f_name { get {
                return att_short_f_name;
            }
        }

        /// <summary>
        /// Changes only the reported export name; att_short_f_name, which is used for matching and
        /// storage, stays as parsed.
        /// </summary>
        public void change_att_f_name(string new_att_short_f_name)
        {
            new_exported_att_short_f_name =  new_att_short_f_name;
        }

        /// <summary>
        /// Reflects the last set_extract_abs_path call and is true if that method was never called.
        /// </summary>
        public bool abs_req_copy_status { get {return abs_extract_successfull; } }

        public bool is_cft_ack_request_response { get { return is_cft_ack_req_response; } }
    }
}
