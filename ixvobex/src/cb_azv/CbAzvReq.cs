/*
 * Models one electronic message file stored in the s_azv_files table. An instance is built either
 * from a cached file on disk or from a database row. When built from disk, the file is classified
 * by its name and its date is read from the name or the XML header. Callers then attach
 * transport-message details, parent links and paths through the setters, and call register_db,
 * which inserts the row and fills optional columns with follow-up updates. get_embeddes_es unpacks
 * a base64 message nested in a processing protocol into a new file and instance.
 * try_load_parent_es resolves stored ids into parent objects, which the info methods use for log
 * text.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Xsl;
using ixvobex;
using Npgsql;
using lkcb_workflow;

namespace cb_azv
{
    public class CbAzvReq
    {
        /// <summary>
        /// Row key in s_azv_files; assigned from the sequence in register_db, or read from file_id
        /// when loaded from a row.
        /// </summary>
        private long es_db_file_id;

        protected long f_size;
        protected string short_f_name;
        protected string short_f_name_woe;
        protected DateTime dt_create = DateTime.Now;
        /// <summary>
        /// The disk constructor starts this at the creation time and overrides it per type; a
        /// header or name that yields DateTime.MinValue falls back to the creation time.
        /// </summary>
        protected DateTime doc_date = DateTime.MinValue;// ожидаемая и фактическая дата - дата запроса, дата проверки, дата ЭС
        protected EDocIOType io_type = EDocIOType.DOC_IN;
        protected String kvit_message = "";//(message) - { REGSTATUS DATE=2022-03-29 16:31:37; TIMEZONE=UTC; NUMBER=0004393081; INFO=R}
        protected String kvit_code = "";//(Code) - {/uri.cbr.ru/SMEV/2.8.4/Message/Response 1.1.2}00200004
        protected String cache_full_f_path = "";
        protected string parse_check_error = "";
        protected EDocAZVInternalType doc_int_type;

        /// <summary>
        /// The tr_* fields are filled by set_tran_msg_params or from the row; register_db writes
        /// them only when tr_file_id is non-zero.
        /// </summary>
        protected long tr_file_id = 0;
        protected string tr_f_name = "";
        protected int tr_f_count = 0;
        protected DateTime tr_dt_send = DateTime.MinValue;
        protected String tr_msg_guid = "";//GUID файла в реестре ЛК
        protected String tr_regnum = "";
        protected DateTime tr_regnum_dt = DateTime.MinValue;

        /// <summary>
        /// For ZBR files this is cut from the file name; for other types try_load_parent_es copies
        /// it from the parent.
        /// </summary>
        protected string id_zapr = "";
        protected string p_name = "";

        protected bool is_test_flow = false;//ЭС принадлежит тестовому потоку ЕПВВ
        protected bool is_card = false;// in ZBR report dir in name is "CARDS"

        protected long root_doc_id = 0;// родительский ЭС
        protected long tr_answered_file_id = 0;// ID сообщения ЛК-ЕПВВ, на которое пришел КВИТ
        /// <summary>
        /// Stays null until try_load_parent_es finds a row for root_doc_id; every get_root_* method
        /// depends on it.
        /// </summary>
        protected CbAzvReq related_root_doc = null;
        protected RCP5OutAzvTranMessage related_tran_message = null;// соответствующее сообщение ЛК-ЕПВВ, который привел к созданию входящего ЭС
        protected int tr_last_status_i = -1;//1 - отправлен, 2 - принят, 3 - отказ. Для сообщения ЛК. Для ЭС целиком - строка.
        protected string tr_last_status_txt = "";
        protected DateTime tr_last_status_dt = DateTime.MinValue;

        protected string rcpt_file_guid = "";

        protected string abs_actual_path = "";// путь, по которому было выложено
        protected string backup_act_path = "";// путь бэкап файла

        /// <summary>
        /// Filled only from a ZKZ header; get_embeddes_es uses a non-empty value to rename the
        /// extracted file.
        /// </summary>
        public string _suggested_p_name = "";


        /// <summary>
        /// The constructor still completes when the name is not recognised: parse_check_error is
        /// set, no type branch matches, and doc_date keeps the creation time.
        /// </summary>
        public CbAzvReq(string cache_es_f_path, DateTime _dt_create, EDocIOType _io_type)
        {
            dt_create = _dt_create;
            doc_date = _dt_create;

            io_type = _io_type;

            cache_full_f_path = cache_es_f_path;
            short_f_name = Path.GetFileName(cache_full_f_path);
            // Upper-casing matters because the later substring offsets and the "CARDS" comparison
            // work on this form.
            short_f_name_woe = Path.GetFileNameWithoutExtension(cache_full_f_path).ToUpper();
            f_size = file_utils.get_file_size(cache_full_f_path, gen_evt_on_exc: false);

            doc_int_type = DocCbAzvDbFactory.is_es_f_name_valid(cache_full_f_path);
            if (doc_int_type == EDocAZVInternalType.DOC_TYPE_AZV_NOT_SET)
            {
                parse_check_error = "Документ не распознан по названию файла.";
            }

            if (doc_int_type == EDocAZVInternalType.DOC_TYPE_AZV_ZBR)
            {
                // Both substrings below need at least 37 characters, and the check asks for 39;
                // id_zapr takes characters 15 to 36, and characters 9 to 13 decide is_card.
                if (short_f_name_woe.Length >= 39)
                {
                    id_zapr = short_f_name_woe.Substring(15, 22);
                    if (short_f_name_woe.Substring(9, 5) == "CARDS")//AZV
                    {
                        is_card = true;
                    }
                    p_name = short_f_name_woe;
                }
                else
                {
                    // A name that is too short leaves id_zapr, is_card and p_name at their
                    // defaults, but the header date is still read below.
                    parse_check_error = "имя файла не соответствует регламенту";
                }
            }

            // out doc_date overwrites the creation-time default, so the MinValue test on the next
            // line restores it when the header has no date.
            if (doc_int_type == EDocAZVInternalType.DOC_TYPE_AZV_ZKZ)
            {
                // дату внутри заголовка И suggested_p_name внутри описания файла
                DocCbAzvDbFactory.read_params_from_header_zkz(cache_full_f_path, out doc_date, out _suggested_p_name);
                if (doc_date == DateTime.MinValue) doc_date = _dt_create;
            }

            // ZBR files go through two branches: the name is parsed above and the date is taken
            // from the XML header here.
            if (doc_int_type == EDocAZVInternalType.DOC_TYPE_AZV_ZBR)
            {
                // заголовок XML-файла 
                doc_date = DocCbAzvDbFactory.read_header_doc_date_zbr(cache_full_f_path);
                if (doc_date == DateTime.MinValue) doc_date = _dt_create;
            }

            if (doc_int_type == EDocAZVInternalType.DOC_TYPE_AZV_BVD ||
                doc_int_type == EDocAZVInternalType.DOC_TYPE_AZV_BVS)
            {
                // Substring(45, 8) needs 53 characters; names of 53 characters or fewer keep the
                // creation time as doc_date.
                if (short_f_name_woe.Length > 53)
                {
                    doc_date = xml_utils.read_date_time_type4(short_f_name_woe.Substring(45, 8));
                    if (doc_date == DateTime.MinValue) doc_date = _dt_create;
                }
            }
        }

        /// <summary>
        /// Outgoing documents are always accepted; incoming ones only as BVD, BVS or PB1.
        /// </summary>
        public bool is_accepted_to_send()
        {
            // принимать можно только ЭС, которые будут связаны с сообщением ЛК-ЦБ
            if (io_type != EDocIOType.DOC_IN) return true;
            if (doc_int_type == EDocAZVInternalType.DOC_TYPE_AZV_BVD ||
                doc_int_type == EDocAZVInternalType.DOC_TYPE_AZV_BVS ||
                doc_int_type == EDocAZVInternalType.DOC_TYPE_AZV_PB1) return true;
            return false;

        }
        public string get_parse_check_error()
        {
            return parse_check_error;
        }

        /// <summary>
        /// Returns null for other types, when no child carries a Message or message attribute, on
        /// invalid base64, and on any exception, which is logged. As side effects it sets kvit_code
        /// and kvit_message on this instance.
        /// </summary>
        public CbAzvReq get_embeddes_es( DocCbAzvDbFactory db_factory)
        {
            // сформировать входящий ЭС из контрольного протокола (для ИЭСР.2)
            if (doc_int_type != EDocAZVInternalType.DOC_TYPE_AZV_IESR2) return null;

            string b64_es_body = "";

            try
            {
                XmlDocument ies_xml_doc = new XmlDocument();
                ies_xml_doc.Load(cache_full_f_path);
                XmlNodeList control_protokols = ies_xml_doc.GetElementsByTagName("ControlProtocol");

                if (control_protokols.Count > 0)
                {
                    // The variable is reused to hold the child nodes of the first ControlProtocol
                    // element only.
                    control_protokols = ((XmlElement)control_protokols[0]).ChildNodes;
                    if (control_protokols.Count > 0)
                    {

                        // The first child with a Message attribute (or lower-case message) wins,
                        // and its Code attribute is taken from the same child.
                        for (int nI_es = 0; nI_es < control_protokols.Count; nI_es++)
                        {
                            XmlElement el_es = (XmlElement)control_protokols[nI_es];

                            // ЭС в base64
                            if (el_es.Attributes["Message"] != null)
                            {
                                b64_es_body = el_es.Attributes["Message"].Value.Trim();
                                if (el_es.Attributes["Code"] != null) kvit_code = el_es.Attributes["Code"].Value.Trim();
                                break;
                            }
                            else if (el_es.Attributes["message"] != null)
                            {
                                b64_es_body = el_es.Attributes["message"].Value.Trim();
                                if (el_es.Attributes["Code"] != null) kvit_code = el_es.Attributes["Code"].Value.Trim();
                                break;
                            }
                        }
                    }
                }

                if (b64_es_body != "")
                {
                    // вложенный ЭС - base64
                    Byte[] arr_body = null;
                    try
                    {
                        arr_body = System.Convert.FromBase64String(b64_es_body);
                    }
                    catch (System.FormatException)
                    {
                        // Keeps the undecodable text as the check message, cut to 2000 characters
                        // plus "..."; a 5000-character value keeps its first 2000.
                        if (!string.IsNullOrEmpty(b64_es_body))
                        {
                            if (b64_es_body.Length > 2000) b64_es_body = b64_es_body.Substring(0, 2000) + "...";
                            kvit_message = b64_es_body + "\r\n";
                        }
                        return null;
                    }

                    string currentFolder = Path.GetDirectoryName(cache_full_f_path);
                    // A fixed file name in the source file's folder; the delete clears any file
                    // left there by an earlier call, and File.Delete does nothing when the file is
                    // absent.
                    string newFileName = "ZKZ_P_YYYYMMDD_NNNNNN.xml";
                    string fileCreatePath = Path.Combine(currentFolder, newFileName);
                    string toDelFile = fileCreatePath;
                    System.IO.File.Delete(fileCreatePath);

                    System.IO.File.WriteAllBytes(fileCreatePath, arr_body);
                    // определить интернал тип и дату-время вложенного файла
                    CbAzvReq created_ex = new CbAzvReq(fileCreatePath, DateTime.Now, EDocIOType.DOC_IN);
                    // With a suggested name, the bytes are rewritten under the factory-built name
                    // and the temporary file is removed. The instance is then rebuilt so that its
                    // path and names match; without a suggested name the fixed temporary name is
                    // kept.
                    if (created_ex._suggested_p_name != "")
                    {
                        string suggested_es_name = db_factory.get_suggested_zkz_name(created_ex._suggested_p_name, created_ex.get_doc_date);
                        string fileCreatePath2 = Path.Combine(currentFolder, suggested_es_name);
                        System.IO.File.Delete(fileCreatePath2);

                        System.IO.File.WriteAllBytes(fileCreatePath2, arr_body);

                        System.IO.File.Delete(toDelFile);
                        created_ex = new CbAzvReq(fileCreatePath2, DateTime.Now, EDocIOType.DOC_IN);
                        kvit_message = "протокол обработки выгружен в отдельный файл (" + suggested_es_name + ")";
                    }

                    return created_ex;
                }

            }
            catch (Exception e)
            {
                new REvent(e).log();
            }

            return null;

        }

        /// <summary>
        /// Gives the parent's name only after try_load_parent_es has loaded it; otherwise returns
        /// this document's own name.
        /// </summary>
        public string get_root_es_f_name_woe()
        {
            if (related_root_doc != null) return related_root_doc.get_short_f_name_woe;
            return short_f_name_woe;
        }

        public CbAzvReq get_related_root_doc()
        {
            return related_root_doc;
        }

        /// <summary>
        /// Resets the parent link and reloads it from root_doc_id. related_tran_message is set only
        /// when tr_answered_file_id is non-zero and is otherwise left as it was.
        /// </summary>
        public void try_load_parent_es(PsDb db_conn)
        {
            related_root_doc = null;
            if (root_doc_id != 0)
            {
                NpgsqlDataReader reader = null;
                db_conn.do_exec_query("SELECT * FROM s_azv_files WHERE file_id = " + root_doc_id, out reader);
                if (reader.Read())
                {
                    related_root_doc = new CbAzvReq(reader);

                }
                reader.Close();
            }

            if (tr_answered_file_id != 0)
            {
                related_tran_message = new RCP5OutAzvTranMessage(db_conn, tr_answered_file_id);
            }

            // ZBR documents keep the values parsed from their own name; other types inherit the
            // request id, card flag and name from the parent.
            if (related_root_doc != null && doc_int_type != EDocAZVInternalType.DOC_TYPE_AZV_ZBR)
            {
                id_zapr = related_root_doc.get_id_zapr;
                is_card = related_root_doc.get_iz_card;
                p_name = related_root_doc.get_short_f_name_woe;
            }
        }

        /// <summary>
        /// Builds multi-line text where each line starts with three spaces and ends with CRLF; only
        /// non-empty or non-MinValue fields produce lines.
        /// </summary>
        public string get_long_info(bool include_short_f_name = false)
        {
            string str_pad = "   ";
            String res_str = "";

            if (is_test_flow == true)
            {
                res_str += str_pad + "(ЭС ПРИНАДЛЕЖИТ ТЕСТОВОМУ ПОТОКУ ЕПВВ)\r\n";
            }

            if (include_short_f_name == true)
            {
                res_str += str_pad + "Имя файла - " + short_f_name + "\r\n";
            }

            res_str += str_pad + "Дата загрузки - " + dt_create.ToString("dd.MM.yyyy HH:mm:ss");
            if (tr_dt_send != DateTime.MinValue)
            {
                if (io_type == EDocIOType.DOC_IN) res_str += " (ЛК ЕПВВ - " + tr_dt_send.ToString("dd.MM.yyyy HH:mm:ss") + ")";
                else res_str += " (Отправка - " + tr_dt_send.ToString("dd.MM.yyyy HH:mm:ss") + ")";
            }
            res_str += "\r\n";

            if (io_type == EDocIOType.DOC_IN) res_str += str_pad + "Входящее ЭС\r\n";
            else res_str += str_pad + "Исходящее ЭС\r\n";
            res_str += str_pad + "Тип - " + DocCbAzvDbFactory.doc_int_type_to_str(doc_int_type) + "\r\n";


            if (doc_int_type == EDocAZVInternalType.DOC_TYPE_AZV_ZBR)
            {
                // A value whose time part is midnight prints as a date only; a value with a time
                // such as 14:05 prints both date and time.
                if (doc_date.Date == doc_date) res_str += str_pad + "Дата направления запроса - " + doc_date.ToString("yyyy-MM-dd") + "\r\n";
                else res_str += str_pad + "Дата и врем. направления запроса - " + doc_date.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n";
            }
            else if (doc_int_type == EDocAZVInternalType.DOC_TYPE_AZV_ZKZ)
            {
                if (doc_date.Date == doc_date) res_str += str_pad + "Дата проверки - " + doc_date.ToString("yyyy-MM-dd") + "\r\n";
                else res_str += str_pad + "Дата и врем. проверки - " + doc_date.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n";
            }
            else
            {
                res_str += str_pad + "Дата ЭС - " + doc_date.ToString("yyyy-MM-dd") + "\r\n";
            }

            if (kvit_code != "")
            {
                res_str += str_pad + "Код результата проверки - " + kvit_code + "\r\n";
            }

            if (kvit_message != "")
            {
                res_str += str_pad + "Результат контроля (сообщение) - " + kvit_message + "\r\n";
            }
            else
            {
                // An IESR2 document with no kvit_message is reported as having no control
                // protocol.
                if (doc_int_type == EDocAZVInternalType.DOC_TYPE_AZV_IESR2)
                {
                    res_str += str_pad + "Протокол контроля сообщения - отсутствует.\r\n";
                }
            }

            if (tr_regnum != "")
            {
                res_str += str_pad + "рег.номер - " + tr_regnum;
                if (tr_regnum_dt != DateTime.MinValue) res_str += " (" + tr_regnum_dt.ToString("dd.MM.yyyy HH:mm") + ")";
                res_str += "\r\n";
            }
            if (tr_msg_guid != "")
            {
                res_str += str_pad + "GUID сообщения ЛК-ЕПВВ: " + tr_msg_guid + "\r\n";
            }
            if (tr_f_name != "")
            {
                res_str += str_pad + "Файл сообщения ЛК-ЕПВВ: " + tr_f_name + "\r\n";
            }
            if (io_type == EDocIOType.DOC_IN)
            {
                res_str += str_pad + "Крайний статус ЛК ЦБ: ";
                // The stored status text is translated through RP5Helper; without it a placeholder
                // marker is printed.
                if (tr_last_status_txt != "") res_str += RP5Helper.get_suggested_status_rus(tr_last_status_txt);
                else res_str += "<<отсутствует>>";
                if (tr_last_status_dt != DateTime.MinValue) res_str += " (" + base_utils.date_time_to_string_ai(tr_last_status_dt) + ")";
                res_str += "\r\n";
            }
            if (abs_actual_path != "")
            {
                res_str += str_pad + "Файл ЭС выложен для обработки по пути - " + abs_actual_path + "\r\n";
            }
            if (io_type == EDocIOType.DOC_IN)
            {
                if (backup_act_path != "")
                    res_str += str_pad + "Путь бэкап файла сообщения - " + Path.GetDirectoryName(backup_act_path) + "\r\n";
            }
            else if (backup_act_path != "")
                res_str += str_pad + "Путь бэкапа - " + Path.GetDirectoryName(backup_act_path) + "\r\n";

            // The parent is printed through get_short_info, so the parent's own links are not
            // followed further.
            if (related_root_doc != null)
            {
                res_str += str_pad + "Реквизиты связанного ЭС: ";
                res_str += related_root_doc.get_short_info() + "\r\n";
            }

            return res_str;
        }
        /// <summary>
        /// Produces "name, type от yyyy-MM-dd" from the short name, the type text and doc_date.
        /// </summary>
        public string get_short_info()
        {
            string res_str = "";
            res_str += short_f_name + ", " + DocCbAzvDbFactory.doc_int_type_to_str(doc_int_type) + " от " + doc_date.ToString("yyyy-MM-dd");
            return res_str;
        }
        public bool is_req_type()
        {
            return true;
        }

        /// <summary>
        /// Does not set tr_regnum_dt; register_db writes these fields only when _tr_file_id is
        /// non-zero.
        /// </summary>
        public void set_tran_msg_params(long _tr_file_id, string _tr_f_name, int _tr_f_count, DateTime dt_msg_send, string _msg_guid, string reg_num)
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
        public void set_tr_answered_id(long root_tr_file)
        {
            tr_answered_file_id = root_tr_file;
        }
        public void set_root_doc(long _root_doc_id)
        {
            root_doc_id = _root_doc_id;
        }
        public void set_rcpt_file_guid(string st_guid)
        {
            rcpt_file_guid = st_guid;
        }
        public void set_abs_actual_path(string _val)
        {
            abs_actual_path = _val;
        }
        public void set_backup_path(string _val)
        {
            backup_act_path = _val;
        }

        /// <summary>
        /// Reads one s_azv_files row. Integer columns are cast with (int), and f_size, is_card,
        /// test_flow and tr_file_count are read without a DBNull check, so they must be non-null.
        /// p_name, kvit texts, the backup path, the receipt guid and the suggested name are not
        /// read and keep their defaults.
        /// </summary>
        public CbAzvReq(NpgsqlDataReader reader)
        {
            es_db_file_id = (int)reader["file_id"];
            dt_create = (DateTime)reader["dt_create"];
            doc_date = (DateTime)reader["doc_date"];
            short_f_name = reader["f_short_name"] as string;
            short_f_name_woe = Path.GetFileNameWithoutExtension(short_f_name).ToUpper();
            f_size = (int)reader["f_size"];
            doc_int_type = (EDocAZVInternalType)(int)reader["doc_internal_type"];
            io_type = (EDocIOType)(int)reader["io_type"];

            
            if (reader["tr_dt_send"] != System.DBNull.Value) tr_dt_send = (DateTime)reader["tr_dt_send"];
            if (reader["root_doc_id"] != System.DBNull.Value) root_doc_id = (int)reader["root_doc_id"];
            if (reader["tr_answered_file_id"] != System.DBNull.Value) tr_answered_file_id = (int)reader["tr_answered_file_id"];
            
            if (reader["oes_path_cache"] != System.DBNull.Value) cache_full_f_path = reader["oes_path_cache"] as String;

            if (reader["id_zapr"] != System.DBNull.Value) id_zapr = reader["id_zapr"] as String;
            is_card = (bool)reader["is_card"];
            is_test_flow = (bool)reader["test_flow"];

            if (reader["abs_actual_path"] != System.DBNull.Value) abs_actual_path = reader["abs_actual_path"] as string;
            if (reader["tr_last_status"] != System.DBNull.Value) tr_last_status_i = (int)reader["tr_last_status"];
            if (reader["tr_last_status_txt"] != System.DBNull.Value) tr_last_status_txt = reader["tr_last_status_txt"] as string;
            if (reader["tr_last_status_dt"] != System.DBNull.Value) tr_last_status_dt = (DateTime)reader["tr_last_status_dt"];

            tr_f_count = (int)reader["tr_file_count"];
            if (reader["tr_reg_num_dt"] != System.DBNull.Value) tr_regnum_dt = (DateTime)reader["tr_reg_num_dt"];
            if (reader["tr_reg_num"] != System.DBNull.Value) tr_regnum = reader["tr_reg_num"] as String;            
            if (reader["tr_file_guid"] != System.DBNull.Value) tr_msg_guid = reader["tr_file_guid"] as String;
            if (reader["tr_file_name"] != System.DBNull.Value) tr_f_name = reader["tr_file_name"] as String;                        
            if (reader["tr_file_id"] != System.DBNull.Value) tr_file_id = (int)reader["tr_file_id"];
            
        }

        /// <summary>
        /// Takes the next sequence value, inserts the base columns with the cache path bound as
        /// :param01, and then runs one UPDATE per optional field that is set. Setters must
        /// therefore run before this call; calling it twice inserts a second row with a new id.
        /// </summary>
        public void register_db(PsDb db_conn)
        {
            es_db_file_id = db_conn.get_seq_and_incr("s_azv_file_id_seq");

            db_conn.do_command_query_par("INSERT INTO s_azv_files(" +
                                    "file_id, " +
                                    "dt_create, doc_date, f_short_name, f_short_name_woe, f_size, doc_internal_type" +
                                    ", io_type,tr_dt_send,oes_path_cache, test_flow)" +
                                    " VALUES(" + es_db_file_id + "," +
                                    sql_utils.DateTime_ToSqlDateStr_auto(dt_create) + "," +
                                    sql_utils.DateTime_ToSqlDateStr_auto(doc_date, false) + "," +
                                    sql_utils.StrVal(short_f_name) + "," +
                                    sql_utils.StrVal(short_f_name_woe) + "," +
                                    f_size + "," + (int)doc_int_type + "," + (int)io_type + "," +
                                    sql_utils.DateTime_ToSqlDateTimeStr(tr_dt_send) + ", :param01, " + is_test_flow.ToString() + ")",
                                    new string[] { cache_full_f_path });

            // Empty strings and zero ids mean unset, so the matching columns keep their table
            // defaults.
            if (id_zapr != "")
            {
                db_conn.do_command_query_par("UPDATE s_azv_files SET id_zapr =:param01  " +
                    " WHERE file_id = " + es_db_file_id, new string[]{id_zapr});
            }
            if (is_card)
            {
                db_conn.do_command_query("UPDATE s_azv_files SET is_card =true  " +
                    " WHERE file_id = " + es_db_file_id);
            }
            if (abs_actual_path != "")
            {
                db_conn.do_command_query_par("UPDATE s_azv_files SET abs_actual_path =:param01  " +
                                          " WHERE file_id = " + es_db_file_id, new string[] { abs_actual_path });

            }
            if (backup_act_path != "")
            {
                db_conn.do_command_query_par("UPDATE s_azv_files SET oes_path_backup =:param01  " +
                  " WHERE file_id = " + es_db_file_id, new string[] { backup_act_path });

            }

            if (rcpt_file_guid != "")
            {
                db_conn.do_command_query_par("UPDATE s_azv_files SET receipt_files_guid =:param01  " +
                  " WHERE file_id = " + es_db_file_id, new string[] { rcpt_file_guid });
            }

            if (root_doc_id != 0)
            {
                db_conn.do_command_query("UPDATE s_azv_files SET root_doc_id  =" + root_doc_id + "  " +
                    " WHERE file_id = " + es_db_file_id);
            }
            if (tr_answered_file_id != 0)
            {
                db_conn.do_command_query("UPDATE s_azv_files SET tr_answered_file_id  =" + tr_answered_file_id + "  " +
                    " WHERE file_id = " + es_db_file_id);

            }
            if (tr_file_id != 0)
            {
                // tr_dt_send is written again here, together with the transport file id, name and
                // count.
                db_conn.do_command_query_par("UPDATE s_azv_files SET tr_file_id = "+tr_file_id+", tr_file_name= :param01" +
                    ", tr_file_count = "+tr_f_count+", tr_dt_send = "+sql_utils.DateTime_ToSqlDateTimeStr(tr_dt_send)+" " +
                    " WHERE file_id = " + es_db_file_id, 
                    new string[] { tr_f_name });
                if (tr_msg_guid != "")
                {
                    db_conn.do_command_query_par("UPDATE s_azv_files SET tr_file_guid = :param01 WHERE file_id = " + es_db_file_id, new string[] { tr_msg_guid });
                }
                if (tr_regnum != "")
                {
                    db_conn.do_command_query_par("UPDATE s_azv_files SET tr_reg_num = :param01 WHERE file_id = " + es_db_file_id, new string[] { tr_regnum });
                }
            }
        }

        public string get_short_f_name
        {
            get { return short_f_name; }
        }

        public RCP5OutMessageInfo get_related_out_msg()
        {
            return related_tran_message;
        }

        public string get_id_zapr
        {
            get { return id_zapr; }
        }

        public bool get_iz_card
        {
            get { return is_card; }
        }

        public string get_p_name
        {
            get { return p_name; }
        }

        public EDocIOType get_io_type
        {
            get { return io_type; }
        }

        public string get_cache_f_path
        {
            get { return cache_full_f_path; }
        }

        public string get_short_f_name_woe
        {
            get { return short_f_name_woe; }
        }
        public DateTime get_tr_dt_send
        {
            get { return tr_dt_send; }
        }
        public String get_tr_msg_guid
        {
            get { return tr_msg_guid; }
        }

        public DateTime get_doc_date
        {
            get { return doc_date; }
        }

        /// <summary>
        /// Returns DateTime.MinValue when no parent has been loaded.
        /// </summary>
        public DateTime get_root_doc_p5msg_dt()
        {
            if (related_root_doc != null)
            {
                return related_root_doc.get_tr_dt_send;
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Returns an empty string when no parent has been loaded.
        /// </summary>
        public string get_root_doc_id_msg_id()
        {
            if (related_root_doc != null)
            {
                return related_root_doc.get_tr_msg_guid;
            }
            return "";
        }

        public EDocAZVInternalType get_doc_int_type
        {
            get { return doc_int_type; }
        }

        public void set_test_flow(bool _val)
        {
            is_test_flow = _val;
        }

        /// <summary>
        /// Logs an info event with the short description as the title and the long description,
        /// including the file name, as the body. A test-flow prefix is added when is_test_flow is
        /// set, and the sent file name is appended when it is non-empty.
        /// </summary>
        public void race_info_evt_on_in_proc(string sended_p5_msg_f_name)
        {
            string test_prefix = "";
            if (is_test_flow) test_prefix = "[ТЕСТОВЫЙ ЕПВВ] ";

            string str1 = test_prefix + DocCbAzvDbFactory.get_task_name(false) + " - входящий поток, обработано новое ЭС - " + get_short_info();
            string str2 = test_prefix + DocCbAzvDbFactory.get_task_name(false) + " - входящий поток, обработано новое ЭС:\r\n";
            str2 += "   Имя файла: " + get_short_f_name + "\r\n";
            str2 += get_long_info(false);
            if (sended_p5_msg_f_name != "")
            {
                str2 += "   ЭС загружено при изменении статуса ранее отправленного на ЕПВВ файла - " + sended_p5_msg_f_name;
            }


            new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, str1, str2).log();
        }

        public void set_doc_date(DateTime dt)
        {
            doc_date = dt;
        }

        public string get_in_msg_warn_text()
        {
            return "";
        }

    }// end of class

}// end of namespace
