/*
 * Receives incoming electronic messages of the ЦБ-АЗВ exchange and records them in the s_azv_files
 * table. ProcessIncomingEsDoc drives the flow: is_es_f_name_valid classifies the file by its name
 * prefix, get_prior_direction rejects kinds meant for sending, and CbAzvReq parses the file and
 * may yield one embedded message. process_es_in_db then links each message to its root document,
 * and the files are copied into destination and backup folders. Both messages are then registered
 * in one transaction. Destination folders come from static paths shared by all instances, read
 * under p5_azv_dirs_locker. The other static and instance helpers read header fields and build
 * free file names.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using Npgsql;
using NpgsqlTypes;
using System.Data.Common;
using System.Xml.Serialization;
using System.Text.Json;
using ixvobex;

namespace cb_azv
{
    //=========================================================================

    public class DocCbAzvDbFactory : DocP5DbFactoryBase
    {
        /// <summary>
        /// Chooses between the test and production flow: the static folder pair used, the counter
        /// key in get_next_arch_f_name, and the flag stamped on each parsed message.
        /// </summary>
        protected bool is_test_flow = false;
        /// <summary>
        /// Loaded by the constructor only when a connection is given. backup_in_file and
        /// ProcessIncomingEsDoc read it without a null check, so those paths need a factory built
        /// with a connection.
        /// </summary>
        protected RCAzvConfig f_config = null;

        /// <summary>
        /// Shared by all instances. ProcessIncomingEsDoc locks on it while reading the four static
        /// folder paths below.
        /// </summary>
        public static volatile RLocker p5_azv_dirs_locker = new RLocker("p5_azv_dirs");

        //входящая папка для ЛИ-запросов  с полным путем
        public static volatile string dir_azv_in_req_path = "";
        //входящая папка для региструционных квитанций с полным путем
        public static volatile string dir_azv_in_kvit_path = "";

        //входящая папка для ЛИ-запросов  с полным путем
        public static volatile string test_dir_azv_in_req_path = "";
        //входящая папка для региструционных квитанций с полным путем
        public static volatile string test_dir_azv_in_kvit_path = "";

        #region public methods

        //------------------------------------------------------------------------

        //Преобразует внутренний тип ЭС в строку. Нужен для интерфейсных задач
        public static string doc_int_type_to_str(EDocAZVInternalType dt)
        {
            // Maps each known internal type to a display label. Any other value, including
            // DOC_TYPE_AZV_NOT_SET, falls through to the "н/д" label.
            if (dt == EDocAZVInternalType.DOC_TYPE_AZV_BVD) return "Доп. файл выписки";
            if (dt == EDocAZVInternalType.DOC_TYPE_AZV_BVS) return "Осн. файл выписки";
            if (dt == EDocAZVInternalType.DOC_TYPE_AZV_PB1) return "Подтверждение банка по приему запроса (PB1)";
            if (dt == EDocAZVInternalType.DOC_TYPE_AZV_ZBR) return "Запрос выписки от ЦБ";
            if (dt == EDocAZVInternalType.DOC_TYPE_AZV_ZKZ) return "Протокол контроля ответа КО";
            if (dt == EDocAZVInternalType.DOC_TYPE_AZV_IESR2) return "Квитанция о приеме архива с выписками КО (IESr2)";
            return "н/д";
        }

        //------------------------------------------------------------------------

        public static DateTime read_header_doc_date_zbr(string full_f_name)
        {
            // DateTime.MinValue is the "not found" result. It is also returned when the file is
            // missing, is not valid XML or the date fails to parse, because the catch only logs.
            DateTime ret = DateTime.MinValue;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(full_f_name);
                // Only the first element with this tag is read, wherever it sits in the document.
                XmlNodeList header_nodes = doc.GetElementsByTagName("ФайлЗапросВКО");
                if (header_nodes.Count > 0)
                {
                    if (((XmlElement)header_nodes[0]).Attributes["ДатаВремНапрЗапр"] != null)
                    {
                        // The attribute value is trimmed and passed to the type1 date parser. A
                        // parse exception lands in the catch, and the result stays MinValue.
                        ret = xml_utils.read_date_time_type1(((XmlElement)header_nodes[0]).Attributes["ДатаВремНапрЗапр"].Value.Trim());
                    }
                }
            }
            catch (System.Exception ex)
            {
                new REvent(ex).log();
            }
            return ret;
        }

        //------------------------------------------------------------------------

        public static void read_params_from_header_zkz(string full_f_name, out DateTime doc_date, out string p_name)
        {
            // Both outputs are reset first, so a load or parse failure leaves "" and MinValue. An
            // exception after doc_date was set still keeps that date.
            p_name = "";
            doc_date = DateTime.MinValue;
            try
            {
                XmlDocument zkz_doc = new XmlDocument();
                zkz_doc.Load(full_f_name);
                XmlNodeList header_nodes = zkz_doc.GetElementsByTagName("РезультатыПроверки");
                if (header_nodes.Count > 0)
                {
                    if (((XmlElement)header_nodes[0]).Attributes["ДатаПроверки"] != null)
                    {
                        // This header uses the type3 date parser, unlike the ZBR header above.
                        doc_date = xml_utils.read_date_time_type3(((XmlElement)header_nodes[0]).Attributes["ДатаПроверки"].Value.Trim());
                    }
                    if (((XmlElement)header_nodes[0]).Attributes["ИмяФайлаЗапроса"] != null)
                    {
                        p_name = ((XmlElement)header_nodes[0]).Attributes["ИмяФайлаЗапроса"].Value.Trim();
                    }
                }
            }
            catch (System.Exception ex)
            {
                new REvent(ex).log();
            }
            if (p_name != "")
            {
                // Only the file name's extension is dropped, so "ZBR_X.xml" becomes "ZBR_X". Any
                // path prefix in the attribute is dropped as well.
                p_name = Path.GetFileNameWithoutExtension(p_name);
            }
        }

        //------------------------------------------------------------------------
        //находит свободное имя файла ЭС ZKZ, содержащего основу p_name_woe
        public string get_suggested_zkz_name(string p_name_woe, DateTime doc_date)
        {
            string ret = "";
            // Tries suffixes 000001 to 000999 in order and returns the first name not yet in
            // s_azv_files. For base "ABC" the first candidate is "ZKZ_ABC_<yyyyMMdd>_000001". If
            // all 999 are taken, the empty string is returned.
            for (int i = 1; i < 1000; i++)
            {
                string candidate_name = "ZKZ_" + p_name_woe + "_" + doc_date.ToString("yyyyMMdd") + "_" + (i.ToString("D6"));
                // The lookup compares against f_short_name_woe, the name without extension. The
                // ".xml" extension is added only to the returned value.
                if (db_conn.do_scalar_query("SELECT COUNT(*) FROM s_azv_files  WHERE f_short_name_woe =" + sql_utils.StrVal(candidate_name), true, true) == 0)
                {
                    return candidate_name + ".xml";
                }
            }
            return ret;
        }

        //------------------------------------------------------------------------
        //Конструктор
        public DocCbAzvDbFactory(PsDb _db_conn, bool _is_test_flow)
        {
            // db_conn is the inherited connection field. A null connection is accepted, but then
            // f_config stays null and the database methods below cannot run.
            is_test_flow = _is_test_flow;
            db_conn = _db_conn;
            if (_db_conn != null)
            {
                f_config = new RCLocalDbConfig(_db_conn).get_current_azv_config();
            }
        }
        //------------------------------------------------------------------------

        //Проверяет, есть ли в таблице ЭС сведения о приеме дубликата .pb1 с указанным основанием
        public bool check_was_pb1_on_p_name(string p_name)
        {
            bool ret = false;
            // With no connection the answer is false, not an error.
            if (db_conn == null) return ret;
            // The base is upper-cased and prefixed with "PB1_" to form the stored short name. The
            // row must also have the ZBR internal type and the incoming direction to count.
            if (db_conn.do_scalar_query("SELECT COUNT(*) FROM s_azv_files WHERE f_short_name_woe = " + sql_utils.StrVal("PB1_" + p_name.ToUpper())
                                        + " AND doc_internal_type = " + ((int)EDocAZVInternalType.DOC_TYPE_AZV_ZBR).ToString()
                                        + " AND io_type = " + ((int)EDocIOType.DOC_IN).ToString(), true, true) > 0)
            {
                ret = true;
            }
            return ret;
        }

        //------------------------------------------------------------------------

        //Устанавливает ссылки, определяемые в контексте БД
        public void process_es_in_db(CbAzvReq doc_req, long root_tr_file)
        {
            // A null message is ignored, so callers may pass an absent embedded message directly.
            if (doc_req == null) return;

            // Two linking strategies exist. If the message came inside a transport file, the root
            // is taken from that file's rows. Otherwise the root is found by matching the base
            // part of the file name.
            if (root_tr_file != 0)
            {
                //Если на входе root_tr_file == 0, значит ЭС не является частью транспортного пакета. Полагаемся, что root_doc и parent_doc
                //выставлены корректно при сборе ЭС разборщиком
                doc_req.set_tr_answered_id(root_tr_file);
                long root_id = 0;
                NpgsqlDataReader reader = null;
                // Only BVS and ZBR rows of the transport file are considered, in ascending
                // file_id.
                db_conn.do_exec_query("SELECT root_doc_id FROM s_azv_files WHERE tr_file_id = " + (root_tr_file).ToString()
                                       + " AND (doc_internal_type=" + ((uint)EDocAZVInternalType.DOC_TYPE_AZV_BVS).ToString()
                                       + " OR  doc_internal_type=" + ((uint)EDocAZVInternalType.DOC_TYPE_AZV_ZBR).ToString()
                                       + ")  ORDER BY file_id", out reader, true, true);
                // соответственно мы берем root_doc_id только для ЭС, с документами которые инициируют любые операции
                while (reader.Read())
                {
                    if ((reader["root_doc_id"] != System.DBNull.Value))
                    {
                        // Each non-null value overwrites the previous one, so the row with the
                        // highest file_id that has a root wins. When none has a root, the
                        // message's root is left as the parser set it.
                        root_id = (int)reader["root_doc_id"];
                    }
                }
                reader.Close();
                if (root_id != 0)
                {
                    doc_req.set_root_doc(root_id);
                }
            }
            else
            {
                string parent_bvd_p_name = "";
                if (doc_req.get_doc_int_type == EDocAZVInternalType.DOC_TYPE_AZV_BVD
                    || doc_req.get_doc_int_type == EDocAZVInternalType.DOC_TYPE_AZV_BVS
                    || doc_req.get_doc_int_type == EDocAZVInternalType.DOC_TYPE_AZV_PB1)
                {
                    // Only BVD, BVS and PB1 names carry a base that can be extracted. For any
                    // other type parent_bvd_p_name stays empty and no root lookup is done.
                    parent_bvd_p_name = DocCbAzvDbFactory.extract_p_name_from_vipisk(doc_req.get_short_f_name, doc_req.get_doc_int_type).ToUpper();// Если ЭС непринадлежит транспортному пакету, то определяем связь по основанию.	
                }
                long root_id = 0;
                if (parent_bvd_p_name != "")
                {
                    NpgsqlDataReader reader = null;

                    // Only incoming messages try the narrower search first, among BVD rows that
                    // belong to a transport file (tr_file_guid set).
                    if (doc_req.get_io_type == EDocIOType.DOC_IN)
                    {
                        // Если pb1 является дубликатом, у него длинное имя, отличающееся от имени исходного ЭС
                        // Поэтому ищем ЭС, имеющий заданное основание и принадлежащий транспотному пакету
                        db_conn.do_exec_query("SELECT file_id FROM s_azv_files WHERE f_short_name_woe = " + sql_utils.StrVal(parent_bvd_p_name)
                                              + " AND doc_internal_type=" + ((uint)EDocAZVInternalType.DOC_TYPE_AZV_BVD).ToString()
                                              + " AND " + " tr_file_guid IS NOT NULL " + " ORDER BY file_id", out reader, true, true);
                        // Если есть таковой, связываем		                      
                        while (reader.Read())
                        {
                            if ((reader["file_id"] != System.DBNull.Value))
                            {
                                // As above, the last matching row by file_id wins.
                                root_id = (int)reader["file_id"];
                            }
                        }
                        reader.Close();
                    }

                    // This wider fallback runs for outgoing messages, or when the incoming search
                    // found nothing. It accepts any BVD row with the same base.
                    if (root_id == 0)
                    {
                        //Иначе ищем ЭС с таким же основанием
                        db_conn.do_exec_query("SELECT file_id FROM s_azv_files WHERE f_short_name_woe = " + sql_utils.StrVal(parent_bvd_p_name)
                                              + " AND doc_internal_type=" + ((uint)EDocAZVInternalType.DOC_TYPE_AZV_BVD).ToString()
                                              + " ORDER BY file_id", out reader, true, true);
                        while (reader.Read())
                        {
                            if ((reader["file_id"] != System.DBNull.Value))
                            {
                                root_id = (int)reader["file_id"];
                            }
                        }
                        reader.Close();
                    }
                    if (root_id != 0)
                    {
                        doc_req.set_root_doc(root_id);
                    }
                }
            }

            // Runs in both branches and after any set_root_doc call, so the parent is loaded with
            // the root just chosen.
            doc_req.try_load_parent_es(db_conn);
        }

        #endregion
        //------------------------------------------------------------------

        public static string get_task_name(bool full_name = false)
        {
            // Returns a fixed display name whatever the argument.
            return "ЦБ-АЗВ";
        }

        //------------------------------------------------------------------

        public static string get_task_name_qt(bool full_name = false)
        {
            // Same name as get_task_name, wrapped in double quotes for insertion into messages.
            return "\"ЦБ-АЗВ\"";
        }

        //------------------------------------------------------------------

        public string get_next_arch_f_name(string sender_code, DateTime dt, RCStrProcessor str_proc)
        {
            // The segment between the sender code and the date is a fixed block of seven zeros.
            string last_guid = "0000000";
            string last_date = dt.ToString("yyyyMMdd");
            string last_num = "00000";
            if (is_test_flow)
            {
                // The number comes from str_proc.get_ird_val with format D5. The test flow uses a
                // different key from production, so the two flows number their archives
                // separately.
                last_num = str_proc.get_ird_val(1061, "D5", false, 0);
            }
            else
            {
                last_num = str_proc.get_ird_val(1060, "D5", false, 0);
            }
            // For sender "X" and a number of 00012, the result is
            // "AFN_X_0000000_<yyyyMMdd>_00012.zip".
            return "AFN_" + sender_code + "_" + last_guid + "_" + last_date + "_" + last_num + ".zip";
        }

        //------------------------------------------------------------------

        public static string init_in_tran_cahce_dir(string _prog_data_dir, bool clear_proc)
        {
            // The timestamp tail plus a new file GUID make each call's folder name unique, so
            // concurrent receptions do not share a folder.
            string p_guid = base_utils.create_file_guid();
            string dir_p = _prog_data_dir + "\\cbazv";
            string p_cur_date_tail = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_");
            if (!Directory.Exists(dir_p))
            {
                Directory.CreateDirectory(dir_p);
                // The existence is checked again after creation, and failure becomes a
                // SystemException with the folder path.
                if (!Directory.Exists(dir_p))
                {
                    throw new SystemException("Не удалось инициализировать папку \"" + dir_p + "\"");
                }
            }
            string tr_path = dir_p + "\\in_tran\\" + p_cur_date_tail + p_guid;
            Directory.CreateDirectory(tr_path);
            if (!Directory.Exists(tr_path))
            {
                throw new SystemException("Не удалось инициализировать папку \"" + tr_path + "\"");
            }

            if (clear_proc)//чистим старье - если это та же сессия, то это опасно
            {
                string error_text_clear = "";
                // Subfolders of in_tran are removed by clear_subfolder_older with 20 as its age
                // argument. Errors are collected in error_text_clear rather than thrown, so the
                // new folder is still returned.
                file_utils.clear_subfolder_older(dir_p + "\\in_tran\\", 20, "", out error_text_clear);
                if (error_text_clear != "")
                {
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки временной папки для CB_AZV", error_text_clear);
                }
            }

            return tr_path;
        }

        //-------------------------------------------------------

        //по id траспортного файла пробуем инициализировать  id корневого документа и id запроса с ЦБ
        //возвращает false если не удалось определить корневой документ
        public bool get_root_doc_params_by_tr_id(long tr_file_id, out string root_doc, out string req_id, out DateTime root_msg_dt)
        {
            // The outputs are reset first. req_id can be filled even when the method later returns
            // false.
            root_doc = "";
            req_id = "";
            root_msg_dt = DateTime.MinValue;
            NpgsqlDataReader reader = null;
            // Ordered by descending file_id and only the first row is read, so the newest message
            // of the transport file decides root_doc_id and id_zapr.
            db_conn.do_exec_query("SELECT root_doc_id , id_zapr FROM s_azv_files WHERE tr_file_id=" + (tr_file_id).ToString() + " ORDER BY file_id DESC ", out reader, true, true);
            // -1 marks "no root found". It stays so when the transport file has no rows or its
            // newest row has a null root.
            long root_doc_id = -1;
            if (reader.Read())
            {
                if ((reader["root_doc_id"] != System.DBNull.Value))
                {
                    root_doc_id = (int)reader["root_doc_id"];
                }
                if (reader["id_zapr"] != System.DBNull.Value)
                {
                    req_id = reader["id_zapr"] as string;
                }
            }
            reader.Close();
            DateTime backup_root_msg_dt = DateTime.MinValue;
            if (root_doc_id != -1)
            {
                db_conn.do_exec_query("SELECT f_short_name_woe, dt_create,tr_dt_send FROM s_azv_files WHERE file_id =" + root_doc_id.ToString(), out reader, true, true);
                if (reader.Read())
                {
                    // dt_create is kept as a fallback for when the root was never sent, i.e.
                    // tr_dt_send is null.
                    backup_root_msg_dt = (DateTime)reader["dt_create"];
                    if (reader["tr_dt_send"] != System.DBNull.Value)
                    {
                        root_msg_dt = (DateTime)reader["tr_dt_send"];
                    }
                    root_doc = reader["f_short_name_woe"] as string;
                }
                reader.Close();
                if (root_msg_dt == DateTime.MinValue) root_msg_dt = backup_root_msg_dt;
                // True is returned once a root id was found, even if the second query returned no
                // row. In that case root_doc is "" and root_msg_dt stays MinValue.
                return true;
            }
            return false;
        }

        //-------------------------------------------------------

        //строит имя результирующего файла с номером n  для двух видов квитанций AZV
        protected string get_dest_f_name_ies(string dir_name, string f_name)
        {
            // Today's date is put into every numbered candidate, so renumbering restarts for each
            // day's names.
            string p_cur_date = DateTime.Now.ToString("yyyyMMdd");
            try
            {
                // The first candidate is the plain name. After that, "a.xml" becomes
                // "a(<yyyyMMdd>.0001).xml", then ".0002", and so on up to 9999.
                for (int i = 0; i < 10000; i++)
                {
                    string cand = "";
                    if (i == 0)
                    {
                        cand = Path.Combine(dir_name, f_name);
                    }
                    else
                    {
                        cand = Path.Combine(dir_name, Path.GetFileNameWithoutExtension(f_name)
                                                    + "(" + p_cur_date + "." + i.ToString("D4") + ")" + Path.GetExtension(f_name));
                    }
                    if (!File.Exists(cand))
                    {
                        return cand;
                    }
                }
            }
            catch (System.Exception ex)
            {
                new REvent(ex).log();
            }
            // Reached when every candidate exists or a file check threw. The plain name is then
            // returned even if that file already exists.
            return Path.Combine(dir_name, f_name);
        }

        //-------------------------------------------------------

        protected void backup_in_file(CbAzvReq doc, DateTime root_msg_dt, string zapr_id, string p_name,
                                                          DateTime kvit_dt, string arch_f_name)
        {
            string backup_dir_mask = "";

            // ZKZ and IESR2 receipts use the receipt backup mask and ZBR requests use the message
            // backup mask. Every other type leaves the mask empty and is not backed up.
            if (doc.get_doc_int_type == EDocAZVInternalType.DOC_TYPE_AZV_ZKZ || doc.get_doc_int_type == EDocAZVInternalType.DOC_TYPE_AZV_IESR2)
            {
                backup_dir_mask = f_config.get_dir_in_kvit_backup;
            }

            if (doc.get_doc_int_type == EDocAZVInternalType.DOC_TYPE_AZV_ZBR)
            {
                backup_dir_mask = f_config.get_dir_in_msg_backup;
            }

            if (backup_dir_mask == "") return;

            // The runtime store supplies the values that fill_res_value_mini_n_x substitutes into
            // the mask. These are the file name, base, root message time, archive name, flow flag,
            // request id and receipt time.
            RCRuntimeStore rts = new RCRuntimeStore(doc.get_short_f_name, p_name, "", root_msg_dt, arch_f_name);
            rts.set_azv_test_flow_status(is_test_flow);
            rts.set_azv_req_id(zapr_id);
            rts.set_azv_in_kvit_date_time(kvit_dt);
            string backup_dir = file_utils.get_directory_name(RCStrProcessor.fill_res_value_mini_n_x(backup_dir_mask, rts));
            // A missing directory only logs a warning and skips the backup. It does not fail the
            // reception.
            if (!Directory.Exists(backup_dir))
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка создания директории:" + backup_dir, "").log();
                return;
            }

            string backup_full_f_name = Path.Combine(backup_dir, doc.get_short_f_name);
            // The copy is made from the message's cache path, not from the destination copy, with
            // 3 as the retry argument. The backup path is stored only when the copy succeeds.
            if (file_utils.safe_copy_file(doc.get_cache_f_path, backup_full_f_name, 3))
            {
                doc.set_backup_path(backup_full_f_name);
            }
        }

        //-------------------------------------------------------

        //Основная функция обработки входящего документа 
        public bool ProcessIncomingEsDoc(string source_es_path, P5MsgParams p5_msg_params, long root_tr_file,
            out string proc_error, string sended_arch_f_name, DateTime rcpt_kvit_date_time, string rcpt_file_guid
            , out List<CbAzvReq> new_processed_docs, string stat_name_eng)
        {
            // The output list is created first so callers get an empty list on every early return.
            new_processed_docs = new List<CbAzvReq>();
            proc_error = "";
            CbAzvReq req_doc = null;
            EDocAZVInternalType es_int_type = EDocAZVInternalType.DOC_TYPE_AZV_NOT_SET;

            es_int_type = DocCbAzvDbFactory.is_es_f_name_valid(source_es_path);
            if (es_int_type == EDocAZVInternalType.DOC_TYPE_AZV_NOT_SET)
            {
                // An unrecognized name returns false with proc_error left empty. Only a wrongly
                // directed kind sets an error text.
                return false;
            }

            //Проверяем входящий ли файл в доменной области
            if (get_prior_direction(es_int_type) != EDocIOType.DOC_IN)
            {
                proc_error = "Во входящем потоке обнаружены типы файлов, предназначенные для отправки!";
                return false;
            }
            if (rcpt_file_guid != "")//значит это уже повторная проверка и мы уже работали с приемом
            {
                // A receipt GUID already stored means this reception was processed before. The
                // message is skipped with false and no error text.
                if (db_conn.do_scalar_query("SELECT COUNT(*) FROM s_azv_files WHERE receipt_files_guid = " + sql_utils.StrVal(rcpt_file_guid), true, true) > 0)
                {
                    return false;
                }
            }

            req_doc = new CbAzvReq(source_es_path, DateTime.Now, EDocIOType.DOC_IN);

            // Any parse or check error from CbAzvReq stops processing before anything is copied or
            // stored.
            proc_error = req_doc.get_parse_check_error();
            if (proc_error != "") return false;

            if (req_doc.get_doc_int_type == EDocAZVInternalType.DOC_TYPE_AZV_IESR2 && rcpt_kvit_date_time != DateTime.MinValue)
            {
                // For IESR2 the receipt time, when given, replaces the document date read from the
                // file.
                req_doc.set_doc_date(rcpt_kvit_date_time);
            }

            // The embedded message may be null. Every later step applies to it only when present.
            CbAzvReq embedded_doc = req_doc.get_embeddes_es(this);
            req_doc.set_test_flow(is_test_flow);
            req_doc.set_rcpt_file_guid(rcpt_file_guid);
            if (embedded_doc != null)
            {
                embedded_doc.set_test_flow(is_test_flow);
                embedded_doc.set_rcpt_file_guid(rcpt_file_guid);
            }

            DateTime tr_file_date = DateTime.MinValue; //для корректного определения  направления ЭС

            if (p5_msg_params != null)
            {
                // Transport parameters come from the enclosing message when there is one.
                // Otherwise only the send time is filled from the receipt time, if known.
                req_doc.set_tran_msg_params(p5_msg_params.tr_file_id, p5_msg_params.tr_file_name, p5_msg_params.tr_file_count, p5_msg_params.tr_dt_send, p5_msg_params.tr_file_guid, p5_msg_params.reg_num);
                tr_file_date = p5_msg_params.tr_dt_send;
                if (embedded_doc != null)
                {
                    embedded_doc.set_tran_msg_params(p5_msg_params.tr_file_id, p5_msg_params.tr_file_name, p5_msg_params.tr_file_count, p5_msg_params.tr_dt_send, p5_msg_params.tr_file_guid, p5_msg_params.reg_num);
                }
            }
            else
            {
                if (rcpt_kvit_date_time != DateTime.MinValue)
                {
                    req_doc.set_tr_dt_send(rcpt_kvit_date_time);
                    if (embedded_doc != null)
                    {
                        embedded_doc.set_tr_dt_send(rcpt_kvit_date_time);
                    }
                }
            }

            // process_es_in_db returns at once for a null message, so the embedded one needs no
            // check here.
            process_es_in_db(req_doc, root_tr_file);
            process_es_in_db(embedded_doc, root_tr_file);

            if (p5_msg_params == null)
            {
                // Without transport parameters the direction date is taken from the related root
                // document. This must come after process_es_in_db, which sets the root and loads
                // the parent.
                CbAzvReq rt_req_doc = req_doc.get_related_root_doc();
                if (rt_req_doc != null)
                {
                    tr_file_date = rt_req_doc.get_tr_dt_send;
                }
            }
            NpgsqlTransaction tn = null;
            try
            {
                //Определяем пути для сохранения признанных корректными документов 
                string p_short_f_name = Path.GetFileName(source_es_path);
                // The runtime store is built with MinValue as the processing date. Its values fill
                // the destination folder masks below.
                RCRuntimeStore rts = new RCRuntimeStore(p_short_f_name, req_doc.get_p_name, "", DateTime.MinValue, ""); //Здесь дату обработки не подставляем
                if (rcpt_kvit_date_time != DateTime.MinValue)
                {
                    rts.set_azv_in_kvit_date_time(rcpt_kvit_date_time);
                }
                rts.set_azv_req_id(req_doc.get_id_zapr);
                string dest_dir = "";
                // The static paths are read under the shared locker. ZBR requests go to the
                // request folder and all other incoming kinds to the receipt folder, each from the
                // test or production set.
                lock (p5_azv_dirs_locker)
                {
                    if (req_doc.get_doc_int_type == EDocAZVInternalType.DOC_TYPE_AZV_ZBR)
                    {
                        if (get_dir_azv_req_path() != "")
                        {
                            dest_dir = file_utils.get_directory_name(RCStrProcessor.fill_res_value_mini_n_x(get_dir_azv_req_path(), rts));
                        }
                    }
                    else
                    {
                        if (get_dir_azv_kvit_path() != "")
                        {
                            dest_dir = file_utils.get_directory_name(RCStrProcessor.fill_res_value_mini_n_x(get_dir_azv_kvit_path(), rts));
                        }
                    }
                }

            // With no configured destination nothing is copied and no info events are raised.
            // Backup and registration still follow.
            if (dest_dir != "")
            {
                //Копируем дошедшие целыми файлы ЭС (без всякой предварительной обработки) в результирующие папки, если эти папки не пустые                    
                if (!Directory.Exists(dest_dir))
                {
                    throw new Exception("Ошибка создания директории:" + dest_dir);
                }
                string dest_es_f_name = Path.Combine(dest_dir, p_short_f_name);
                if (req_doc.get_doc_int_type == EDocAZVInternalType.DOC_TYPE_AZV_IESR2)
                {
                    // IESR2 receipts get a unique name so a repeated receipt does not overwrite an
                    // earlier one. Other kinds use the plain file name.
                    dest_es_f_name = get_dest_f_name_ies(dest_dir, p_short_f_name);
                }
                bool to_copy_kvit = true;
                // The save_kvit_iesr2 and save_kvit_zkz settings can suppress the copy of IESR2
                // receipts and embedded ZKZ receipts. Other kinds are always copied.
                if (!f_config.save_kvit_iesr2 && req_doc.get_doc_int_type == EDocAZVInternalType.DOC_TYPE_AZV_IESR2)
                {
                    to_copy_kvit = false;
                }

                if (to_copy_kvit)
                {
                    // A failed copy returns false with the copy error in proc_error. No
                    // transaction has started yet, so nothing is registered.
                    if (!file_utils.safe_copy_file(source_es_path, dest_es_f_name, out proc_error))
                    {
                        return false;
                    }
                    req_doc.set_abs_actual_path(dest_es_f_name);//Путь до ЭС в результирующей папке
                }

                if (embedded_doc != null)
                {
                    to_copy_kvit = true;
                    if (!f_config.save_kvit_zkz && embedded_doc.get_doc_int_type == EDocAZVInternalType.DOC_TYPE_AZV_ZKZ)
                    {
                        to_copy_kvit = false;
                    }
                    if (to_copy_kvit)
                    {
                        // The embedded message is copied from its cache file under its own short
                        // name, with no duplicate-name handling.
                        if (!file_utils.safe_copy_file(embedded_doc.get_cache_f_path, Path.Combine(dest_dir, embedded_doc.get_short_f_name), out proc_error))
                        {
                            return false;
                        }
                        embedded_doc.set_abs_actual_path(Path.Combine(dest_dir, embedded_doc.get_short_f_name));
                    }
                }
                req_doc.race_info_evt_on_in_proc(sended_arch_f_name);
                if (embedded_doc != null) embedded_doc.race_info_evt_on_in_proc(sended_arch_f_name);
            }

            string backup_short_arch_name = "";
            if (!String.IsNullOrEmpty(sended_arch_f_name))
            {
                // Everything before the first dot is kept, so "AFN_X_..._00012.zip" gives
                // "AFN_X_..._00012". A name with no dot, or starting with one, leaves the value
                // empty.
                int extstart = sended_arch_f_name.IndexOf(".");
                if (extstart > 0)
                {
                    backup_short_arch_name = sended_arch_f_name.Substring(0, extstart);
                }
            }
            // The backup masks are filled with the outer message's request id and base, even for
            // the embedded message.
            backup_in_file(req_doc, tr_file_date, req_doc.get_id_zapr, req_doc.get_p_name, rcpt_kvit_date_time, backup_short_arch_name);

            if (embedded_doc != null)
            {
                backup_in_file(embedded_doc, tr_file_date, req_doc.get_id_zapr, req_doc.get_p_name, rcpt_kvit_date_time, backup_short_arch_name);
            }

            new_processed_docs.Add(req_doc);
            if (embedded_doc != null)
            {
                new_processed_docs.Add(embedded_doc);
            }
            //Заносим документы в БД
            tn = db_conn.begin_transaction(false);
            req_doc.register_db(db_conn);
            if (embedded_doc != null)
            {
                embedded_doc.register_db(db_conn);
            }
            db_conn.commit_transaction(tn);
            // Clearing tn after commit stops the finally block from rolling back a committed
            // transaction.
            tn = null;
            }
            catch (System.Exception ex)
            {
                new REvent(ex).log();
                // The catch covers every step inside the try, including folder errors and database
                // registration, and reports them all with the same text prefix.
                proc_error = "Ошибка при копировании файлов ЭС в результирующую папку: " + ex.Message;
                return false;
            }
            finally
            {
                if (tn != null)
                    db_conn.rollback_transaction(tn, true);
            }

            return true;
        }

        //-------------------------------------------------------
        //выбирает директорию для !входящего! ЛИ-запроса
        protected string get_dir_azv_req_path()
        {
            // The two folder selectors return the test or production static path based on
            // is_test_flow.
            if (is_test_flow) return DocCbAzvDbFactory.test_dir_azv_in_req_path;
            else return DocCbAzvDbFactory.dir_azv_in_req_path;
        }

        protected string get_dir_azv_kvit_path()
        {
            if (is_test_flow) return DocCbAzvDbFactory.test_dir_azv_in_kvit_path;
            else return DocCbAzvDbFactory.dir_azv_in_kvit_path;
        }

        //-------------------------------------------------------

        public static EDocIOType get_prior_direction(EDocAZVInternalType int_type)
        {
            // BVD, BVS and PB1 are outgoing kinds, while IESR2, ZBR and ZKZ are incoming. Any
            // other value, including DOC_TYPE_AZV_NOT_SET, is treated as outgoing and rejected by
            // ProcessIncomingEsDoc.
            if (int_type == EDocAZVInternalType.DOC_TYPE_AZV_BVD ||
                int_type == EDocAZVInternalType.DOC_TYPE_AZV_BVS ||
                int_type == EDocAZVInternalType.DOC_TYPE_AZV_PB1) return EDocIOType.DOC_OUT;

            if (int_type == EDocAZVInternalType.DOC_TYPE_AZV_IESR2 ||
                int_type == EDocAZVInternalType.DOC_TYPE_AZV_ZBR ||
                int_type == EDocAZVInternalType.DOC_TYPE_AZV_ZKZ) return EDocIOType.DOC_IN;

            return EDocIOType.DOC_OUT;
        }

        //-------------------------------------------------------

        public static EDocAZVInternalType is_es_f_name_valid(string full_f_path)
        {
            // Matching is case-insensitive. The extension must be .xml, and the first matching
            // prefix decides, so "ZBR_abc.XML" yields ZBR.
            string f_name = Path.GetFileNameWithoutExtension(full_f_path).ToLower();
            if (Path.GetExtension(full_f_path).ToLower() != ".xml") return EDocAZVInternalType.DOC_TYPE_AZV_NOT_SET;
            if (f_name.StartsWith("iesr2protocol")) return EDocAZVInternalType.DOC_TYPE_AZV_IESR2;
            if (f_name.StartsWith("zbr_")) return EDocAZVInternalType.DOC_TYPE_AZV_ZBR;
            if (f_name.StartsWith("pb1_")) return EDocAZVInternalType.DOC_TYPE_AZV_PB1;
            // The BVS and BVD prefixes need no underscore. The digit and separator that follow are
            // checked in extract_p_name_from_vipisk.
            if (f_name.StartsWith("bvs")) return EDocAZVInternalType.DOC_TYPE_AZV_BVS;
            if (f_name.StartsWith("bvd")) return EDocAZVInternalType.DOC_TYPE_AZV_BVD;
            if (f_name.StartsWith("zkz_")) return EDocAZVInternalType.DOC_TYPE_AZV_ZKZ;

            return EDocAZVInternalType.DOC_TYPE_AZV_NOT_SET;
        }

        //------------------------------------------------------------------

        public void incr_msg_state_counter(ixvobex.EDocIOType io_type)
        {
            if (io_type == EDocIOType.DOC_IN)
            {
                // Any direction other than DOC_IN increments the outbox sequence.
                db_conn.get_seq_and_incr("s_azv_inbox_state_seq", true);
            }
            else
            {
                db_conn.get_seq_and_incr("s_azv_outbox_state_seq", true);
            }
        }

        //-------------------------------------------------------

        public static string extract_p_name_from_vipisk(string long_f_name, EDocAZVInternalType doc_int_type)
        {
            string ret = "";
            string shorter_name = "";

            // The name is upper-cased and stripped of extension first, so the offsets below count
            // from the prefix. Unsupported types return "".
            string name_woe = Path.GetFileNameWithoutExtension(long_f_name).ToUpper();
            if (doc_int_type == EDocAZVInternalType.DOC_TYPE_AZV_BVD || doc_int_type == EDocAZVInternalType.DOC_TYPE_AZV_BVS)
            {
                if (name_woe.Length < 65) return ret; //проверим, что длина имени ЭС ЛИ-файла выписки достаточная
                if (!name_woe.StartsWith("BVS") && !name_woe.StartsWith("BVD")) return ret; //проверим, что файл с выпиской и корректный префикс
                if (name_woe[3 + 1] != '_') return ret;//проверим корректность разделителя
                if (!char.IsDigit(name_woe[3])) return ret;//проверим имеет ли тип второй разделитель

                // For "BVS1_" followed by a 39-character base, characters 5 through 43 are
                // returned. The length check of at least 65 keeps indexes 3 and 4 and this
                // substring in range.
                shorter_name = name_woe.Substring(5, 39); // отрезаем в начале BVSx_ и  в конце _yyyymmddhhnnsssñ.xml
            }
            if (doc_int_type == EDocAZVInternalType.DOC_TYPE_AZV_PB1)
            {
                if (name_woe.Length < 43) return ret; //проверим, что длина имени ЭС ЛИ-файла выписки достаточная
                // Skips the four characters "PB1_". A name of at least 43 characters fits the
                // 39-character base.
                shorter_name = name_woe.Substring(4, 39); // отрезаем PB1_ и   < N докумнта>_ <Дата и время документа> в конце
            }
            if (doc_int_type == EDocAZVInternalType.DOC_TYPE_AZV_ZBR)
            {
                if (name_woe.Length < 39) return ret; //проверим, что длина имени ЭС ЛИ-файла выписки достаточная
                // For ZBR the base is the first 39 characters of the name, prefix included.
                shorter_name = name_woe.Substring(0, 39); // <N запроса>_ <Дата и время создания запроса> 
            }
            return shorter_name;
        }

        //-------------------------------------------------------
    }
}
