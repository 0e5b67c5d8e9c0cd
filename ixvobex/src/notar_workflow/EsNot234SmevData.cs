/*
 * Holds one notary service message package that passes through a SMEV service-adapter: its file
 * names, local cache paths, adapter folder paths, dates, identifiers and processing warnings. An
 * incoming request is built from envelope fields. copy_files_to_cache_dir then pulls the listed
 * attachments, or the matching files inside a zip attachment, into a local cache, and
 * parse_and_check_inc_request reads the request id and date from the cached XML. An outgoing
 * response is built from cached response and signature files and parsed at once. It may be
 * renamed, is copied into the adapter's attachment folder, is wrapped by create_out_cache_cba_file
 * in a ClientMessage envelope, and that envelope is copied to the adapter's outgoing folder.
 * write_to_db and the NpgsqlDataReader constructor map fields to and from s_notar234 rows,
 * load_related_in_request links a response to its request row, and the emulation flag makes most
 * file steps return early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml;
using System.IO;
using System.Threading;
using Npgsql;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using SevenZipExtractor;
using ZstdSharp;
using ICSharpCode.SharpZipLib.Zip;
using ixvobex;

//********************************************************************
//
//           MODULE "Обработчик сообщений ВС Нотариат (ЕИС РЦИ)"
//
//********************************************************************

namespace notar_workflow
{
    // ======= Структурированные данные по одному пакету вложения ========= //
    public class EsNot234SmevData
    {
        //--- Общие поля ---
        protected bool is_emul_test = false;
        /// <summary>
        /// Database file_id of this row. It stays 0 until write_to_db reads the id back, or the
        /// reader constructor or load_related_in_request fills it.
        /// </summary>
        protected int es_id = 0;
        /// <summary>
        /// file_id of the related request row. write_to_db stores it as root_es_id only when it is
        /// above zero, and load_related_in_request uses it to find the request when not searching
        /// by req_guid.
        /// </summary>
        protected int parent_es_id = 0;
        /// <summary>
        /// The request this response answers. create_out_cache_cba_file throws when it is null and
        /// takes replyToClientId from it; get_req_dt_doc and get_full_es_info follow it to report
        /// the request's data.
        /// </summary>
        protected EsNot234SmevData related_inc_request = null;

        //--- статический метод для создания эмуляционного объекта - ответа по запросу ---
        public static EsNot234SmevData create_emul_response_by_req(EsNot234SmevData req_data, string local_cache_dir)
        {
            // Builds an emulation response with a fresh client id and fixed file names and
            // organisation, linked to req_data. Because is_emul_test is set, rename_file_unique
            // and copy_att_response_files_to_cba_data_storage return at once, and the envelope is
            // written without an AttachmentHeaderList.
            string client_id = Guid.NewGuid().ToString();
            EsNot234SmevData response_data = new EsNot234SmevData();
            response_data.smev_client_id = client_id;
            response_data.is_emul_test = true;
            response_data.io_type = EDocIOType.DOC_OUT;
            response_data.abs_short_f_name = "response.xml";
            response_data.sig_short_f_name = "response.xml.sig";
            response_data.org_name = "organization_1";
            response_data.doc_date = DateTime.Now;
            response_data.req_guid = "00000000-0000-0000-0000-000000000000";
            response_data.related_inc_request = req_data;
            // Copies the request's row id so write_to_db can store root_es_id. If req_data was
            // never written or loaded, es_id is 0 and no link is stored.
            response_data.parent_es_id = req_data.es_id;
            return response_data;
        }

        /// <summary>
        /// Attachment headers taken from the incoming envelope. copy_files_to_cache_dir resolves
        /// each one with try_find_attachment and then reads its real_cba_full_f_path; an empty list
        /// is accepted only for the emulation request pattern.
        /// </summary>
        private List<CbaSmevAttHeader> attachments = new List<CbaSmevAttHeader>();
        /// <summary>
        /// Envelope path in the adapter folders: the original incoming envelope, or for a response
        /// the copy made by copy_cba_file_to_adapter_dir.
        /// </summary>
        protected string cba_xml_full_path = "";
        protected string smev_client_id = "";
        protected string smev_msg_id = "";
        protected string abs_short_f_name = "";
        protected string sig_short_f_name = "";
        protected string att_short_f_name = "";
        protected string org_name = "";
        /// <summary>
        /// Envelope copy in the local cache. create_out_cache_cba_file sets it for responses, and
        /// copy_cba_file_to_adapter_dir refuses to run while it is empty.
        /// </summary>
        protected string cache_cba_xml_full_path = "";
        protected string cache_att_zip_full_path = "";
        /// <summary>
        /// Zip copy in the adapter attachment folder. When it is not empty, the envelope references
        /// this single zip instead of the separate response and signature files.
        /// </summary>
        protected string cba_att_zip_full_path = "";
        protected string cache_abs_xml_full_path = "";
        protected string cache_sig_full_path = "";
        protected string cache_att_full_path = "";
        protected string cba_abs_full_path = "";
        protected string cba_sig_full_path = "";
        protected string cba_att_full_path = "";
        /// <summary>
        /// DateTime.MinValue means the document date is not yet known; get_full_es_info then omits
        /// the date line, and get_req_dt_doc can return it unchanged.
        /// </summary>
        protected DateTime doc_date = DateTime.MinValue;
        /// <summary>
        /// Set when the object is built; the reader constructor replaces it with the stored
        /// dt_create.
        /// </summary>
        protected DateTime dt_create = DateTime.Now;
        protected DateTime smev_q_time = DateTime.MinValue;
        protected string req_guid = "";
        protected string backup_abs_path = "";
        protected string backup_att_path = "";
        protected string res_abs_path = "";
        /// <summary>
        /// Any entry here raises the log level to warning in generate_log_event, and
        /// get_full_es_info prints the entries as a numbered list.
        /// </summary>
        protected List<string> proc_warning_messages = new List<string>();
        /// <summary>
        /// The parse methods write their failure text here instead of throwing, so an empty value
        /// means the last parse succeeded. get_full_es_info appends it after the warnings.
        /// </summary>
        protected string msg_proc_error_st = "";
        protected EDocIOType io_type = EDocIOType.DOC_IN;
        protected string smev_send_fault_msg = "";
        /// <summary>
        /// rename_file_unique stores the pre-rename cached files here, so get_full_es_info can name
        /// the original response and get_cache_files_to_copy_backup can include it.
        /// </summary>
        protected string initial_cache_abs_f_path = "";
        protected string initial_cache_abs_sig_f_path = "";

        /// <summary>
        /// Used only by create_emul_response_by_req. It keeps the field defaults, including DOC_IN,
        /// so that factory sets io_type itself.
        /// </summary>
        protected EsNot234SmevData ()
        {

        } // end empty constructor

        //--- Конструктор для исходящих файлов ответов ---
        public EsNot234SmevData(string _cache_abs_f_path, string _cache_sig_f_path)
        {
            // The new client id becomes clientId in the response envelope and is later used to
            // read this row's file_id back in write_to_db.
            smev_client_id = Guid.NewGuid().ToString();
            io_type = EDocIOType.DOC_OUT;
            cache_abs_xml_full_path = _cache_abs_f_path;
            cache_sig_full_path = _cache_sig_f_path;
            // подготовка полей
            abs_short_f_name = Path.GetFileName(cache_abs_xml_full_path);
            // parse_response runs at once. A failure does not throw; it fills msg_proc_error_st,
            // so callers have to check get_proc_error_st after construction.
            sig_short_f_name = Path.GetFileName(cache_sig_full_path);
            // разбираем файл ответа
            parse_response();
        } // end constructor --- Конструктор для исходящих файлов ответов ---

        //--- переименование файла ответа из АБС, вариант имени - станд. ---
        public void rename_file_unique()
        {
            // Emulation responses have no real files in the cache, so nothing is copied.
            if (is_emul_test == true)
                return;
            // The original paths are kept so the untouched source files still show up in the
            // backup list and in the info text.
            initial_cache_abs_f_path = cache_abs_xml_full_path;
            initial_cache_abs_sig_f_path = cache_sig_full_path;
            string dir_name = Path.GetDirectoryName(cache_abs_xml_full_path);
            // Builds a timestamped name, "response_" followed by 20 digits (date, time and six
            // fractional second digits) and ".xml"; the signature name is this plus ".sig", for
            // example "response_<20 digits>.xml.sig".
            abs_short_f_name = "response_" + DateTime.Now.ToString("yyyyMMddHHmmssffffff") + ".xml";
            sig_short_f_name = abs_short_f_name + ".sig";
            cache_abs_xml_full_path = Path.Combine(dir_name, abs_short_f_name);
            cache_sig_full_path = Path.Combine(dir_name, sig_short_f_name);

            // File.Copy without overwrite throws if a file with the generated name already exists.
            // The originals are copied, not moved, so they stay in the cache.
            File.Copy(initial_cache_abs_f_path, cache_abs_xml_full_path);
            File.Copy(initial_cache_abs_sig_f_path, cache_sig_full_path);
            // The pause spaces out successive calls so the next timestamp-based name differs.
            Thread.Sleep(100);
        } // end method - переименование файла ответа из АБС, вариант имени - станд.

        //--- метод копирования исходящих файлов ответа в папку данных СМЭВ-адаптера (не конверта!) --
        public void copy_att_response_files_to_cba_data_storage(string cba_att_dir, bool create_zip_file)
        {
            // Emulation responses skip this, and create_out_cache_cba_file then writes no
            // attachment headers for them.
            if (is_emul_test == true)
                return;
            if (Directory.Exists(cba_att_dir) == false)
                throw new Exception("Не доступна папка вложений адаптера Минцифры - " + cba_att_dir);
            // A random lower-case GUID name is generated up front; it is used only in the zip
            // branch.
            string zip_name = Guid.NewGuid().ToString().ToLower() + ".zip";
            if (create_zip_file == true) {
                // The zip is built next to the cached response file, then copied with overwrite
                // into the adapter folder. Setting cba_att_zip_full_path is what makes the
                // envelope reference the zip.
                cache_att_zip_full_path = Path.Combine(Path.GetDirectoryName(cache_abs_xml_full_path), zip_name);
                // создаем zip-архив в папке кэша
                file_utils.make_out_zip_file(new List<string>() { cache_abs_xml_full_path, cache_sig_full_path }, cache_att_zip_full_path);
                // копируем архив в папку папку адаптера
                cba_att_zip_full_path = Path.Combine (cba_att_dir, zip_name);
                File.Copy(cache_att_zip_full_path, cba_att_zip_full_path, true);
                return;
            }
            // обычное копирование - все напрямую без зип-архива
            cba_abs_full_path = Path.Combine(cba_att_dir, abs_short_f_name);
            cba_sig_full_path = Path.Combine(cba_att_dir, sig_short_f_name);
            File.Copy(cache_abs_xml_full_path, cba_abs_full_path, true);
            File.Copy(cache_sig_full_path, cba_sig_full_path, true);
            return;
        } // end method - метод копирования исходящих файлов ответа в папку данных СМЭВ-адаптера (не конверта!)

        //---- метод копирования готового файла конверта в папку адаптера Минкомсвязи -----
        public void copy_cba_file_to_adapter_dir(string cba_out_dir)
        {
            // Must run after create_out_cache_cba_file, which is what sets the cached envelope
            // path checked just below.
            if (Directory.Exists(cba_out_dir) == false)
                throw new Exception("Не доступна папка исходящих конвертов адаптера Минцифры - " + cba_out_dir);
            if (cache_cba_xml_full_path == "")
                throw new Exception("Не найден файл конверта в локальном кэше!");
            // The envelope keeps its cache file name in the outgoing folder and replaces any file
            // of the same name there.
            cba_xml_full_path = Path.Combine(cba_out_dir, Path.GetFileName(cache_cba_xml_full_path) );
            File.Copy(cache_cba_xml_full_path, cba_xml_full_path, true);
        } // end method - метод копирования готового файла конверта в папку адаптера Минкомсвязи

        //-------- метод формирования готового файл конверта для адаптера Минкомсвязи -----------
        public void create_out_cache_cba_file(string cache_dir, bool generate_cba_name, string st_system_id, string local_prefix_att_dir)
        {
            //-------- создаем файл конверта --------
            string cba_answer_short_name = "not234fz_env_" + abs_short_f_name;
            // By default the envelope name is derived from the response file, for example
            // "response.xml" gives "not234fz_env_response.xml". Emulation always gets, and
            // generate_cba_name requests, a timestamped name instead.
            if (generate_cba_name == true || is_emul_test == true)
            {
                if (is_emul_test == true)
                    cba_answer_short_name = "not234fz_emulation_resp_" + DateTime.Now.ToString("yyyyMMddHHmmssffffff") + ".xml";
                else
                    cba_answer_short_name = "not234fz_env_response_" + DateTime.Now.ToString("yyyyMMddHHmmssffffff") + ".xml";
                // Pause so that envelopes generated in quick succession get different timestamps.
                Thread.Sleep(100);
            }

            //----------
            cache_cba_xml_full_path = Path.Combine(cache_dir, cba_answer_short_name);
            // UTF8Encoding(false) writes no byte-order mark, and CloseOutput makes Close release
            // the file as well.
            XmlWriterSettings cba_set = new XmlWriterSettings();
            cba_set.Encoding = new UTF8Encoding(false);
            cba_set.CloseOutput = true;
            cba_set.Indent = true;
            System.Xml.XmlWriter wrt_cba = System.Xml.XmlWriter.Create(cache_cba_xml_full_path, cba_set);
            string resp_ns_root = "";
            // The envelope cannot be built without the request, because replyToClientId comes from
            // it.
            if (related_inc_request == null)
                throw new Exception ("Не загружены реквизиты исходного запроса!");
            resp_ns_root = "urn://x-artefacts-smev-gov-ru/services/service-adapter/types";
            wrt_cba.WriteStartDocument();
            // The root ClientMessage uses the typ prefix and also declares the ns2 faults
            // namespace.
            wrt_cba.WriteStartElement("typ", "ClientMessage", resp_ns_root);
            wrt_cba.WriteAttributeString("xmlns", "ns2", null, "urn://x-artefacts-smev-gov-ru/services/service-adapter/types/faults");
            wrt_cba.WriteAttributeString("xmlns", "typ", null, resp_ns_root);

            wrt_cba.WriteElementString("typ", "itSystem", resp_ns_root, st_system_id.Trim());
            wrt_cba.WriteStartElement("typ", "ResponseMessage", resp_ns_root);
            wrt_cba.WriteStartElement("typ", "ResponseMetadata", resp_ns_root);

            wrt_cba.WriteElementString("typ", "clientId", resp_ns_root, smev_client_id);
            // clientId is this response's own id and replyToClientId is the request's client id;
            // this pair is how the reply is tied to the request it answers.
            wrt_cba.WriteElementString("typ", "replyToClientId", resp_ns_root, related_inc_request.get_client_id);

            wrt_cba.WriteEndElement();

            wrt_cba.WriteStartElement("typ", "ResponseContent", resp_ns_root);
            wrt_cba.WriteStartElement("typ", "content", resp_ns_root);
            wrt_cba.WriteStartElement("typ", "MessagePrimaryContent", resp_ns_root);

            string name_service_space0 = "urn://ru.fciit/credit-org-requests-envelope/1.0.0";
            string name_schema_loc0 = "urn://ru.fciit/credit-org-requests-envelope/1.0.0 credit-org-request-envelop.xsd";
            string pref0 = "ns1";

            // The business response element declares its own namespace and xsi schemaLocation, and
            // names the respondent organisation.
            wrt_cba.WriteStartElement(pref0, "response", name_service_space0);
            wrt_cba.WriteAttributeString("xmlns", pref0, null, name_service_space0);
            wrt_cba.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
            wrt_cba.WriteAttributeString("xsi", "schemaLocation", null, name_schema_loc0);
            wrt_cba.WriteElementString(pref0, "respondent", name_service_space0, org_name);

            wrt_cba.WriteStartElement(pref0, "data", name_service_space0);
            // Only short file names appear in the data block; the files themselves are referenced
            // by the AttachmentHeaderList written below.
            wrt_cba.WriteElementString(pref0, "response-xml", name_service_space0, abs_short_f_name);
            wrt_cba.WriteElementString(pref0, "response-xml-signature", name_service_space0, sig_short_f_name);
            wrt_cba.WriteEndElement();

            wrt_cba.WriteEndElement();

            // Конец тега "MessagePrimaryContent"
            wrt_cba.WriteEndElement();

            // если не сформирован блок заголовков вложений (для эмуляций) - то заголовок не пишем
            if (is_emul_test == false) {
                // With no zip in use, both the response and signature must already be in the
                // adapter folder. This requires copy_att_response_files_to_cba_data_storage to
                // have run first, otherwise this throws.
                if (cba_att_zip_full_path == "") 
                {
                    if (cba_abs_full_path == "" || cba_sig_full_path == "")
                        throw new Exception("Не все файлы вложений выгружены в папку Data адаптера - внутренняя ошибка!");
                }
                wrt_cba.WriteStartElement("typ", "AttachmentHeaderList", resp_ns_root);
                string full_path_for_write = "";
                // Zip mode writes one header with TransferMethod REFERENCE that points at the zip.
                if (cba_att_zip_full_path != "")
                {
                    full_path_for_write = cba_att_zip_full_path;
                    // если флаг "префиксный путь" инициализрирован - то пишем в конверте не локальные пути к файлам, а эти префиксные (корректируем)
                    if (local_prefix_att_dir != "") {
                        // When a prefix directory is given, the header path becomes the helper's
                        // result for that prefix followed by the zip file name, instead of the
                        // local adapter path.
                        full_path_for_write = file_utils.get_normalized_wnd_unix_dir_prefix(local_prefix_att_dir, true) + Path.GetFileName(cba_att_zip_full_path);
                    }
                    // добавляем в заголовке вложение искомого файла
                    wrt_cba.WriteStartElement("typ", "AttachmentHeader", resp_ns_root);
                    wrt_cba.WriteElementString("typ", "TransferMethod", resp_ns_root, "REFERENCE");
                    wrt_cba.WriteElementString("typ", "filePath", resp_ns_root, full_path_for_write);
                    wrt_cba.WriteEndElement();
                }
                else
                {
                    // Separate-file mode writes two headers, response then signature, with no
                    // TransferMethod element. Each header applies the same prefix substitution,
                    // using its own short name.
                    full_path_for_write = cba_abs_full_path;
                    if (local_prefix_att_dir != "") {
                        full_path_for_write = file_utils.get_normalized_wnd_unix_dir_prefix(local_prefix_att_dir, true) + abs_short_f_name;
                    }
                    // добавляем в заголовке вложений все файлы из запроса - АБС
                    wrt_cba.WriteStartElement("typ", "AttachmentHeader", resp_ns_root);
                    wrt_cba.WriteElementString("typ", "filePath", resp_ns_root, full_path_for_write);
                    wrt_cba.WriteEndElement();
                    full_path_for_write = cba_sig_full_path;
                    if (local_prefix_att_dir != "") {
                        full_path_for_write = file_utils.get_normalized_wnd_unix_dir_prefix(local_prefix_att_dir, true) + sig_short_f_name;
                    }
                    // добавляем в заголовке вложений все файлы из запроса - подпись
                    wrt_cba.WriteStartElement("typ", "AttachmentHeader", resp_ns_root);
                    wrt_cba.WriteElementString("typ", "filePath", resp_ns_root, full_path_for_write);
                    wrt_cba.WriteEndElement();
                }
                // конец вложений Attach
                wrt_cba.WriteEndElement();
            } // end условия не пуска вложений в случае эмуляций


            // конец content
            wrt_cba.WriteEndElement();
            // конец ResponceContent
            wrt_cba.WriteEndElement();
            // конец ResponceMessage
            wrt_cba.WriteEndElement();
            //конец тега рэпорта
            wrt_cba.WriteEndElement();
            // Flush then Close; with CloseOutput set, this also closes the envelope file in the
            // cache.
            wrt_cba.Flush();
            wrt_cba.Close();
        }  // end method - метод формирования готового файл конверта для адаптера Минкомсвязи

        //------------------ конечный конструктор, заполняет все поля, кроме связи с БД ---------------------
        //--- Конструктор для входящих запросов ---
        public EsNot234SmevData (string _cba_full_f_path, string _att_req_short_f_name, string _att_req_sig_short_f_name, string _att_attachment_short_f_name, 
            string _org_name, string _smev_msg_id, string _smev_client_id, string _smev_q_time_st, List<CbaSmevAttHeader> _att_list)
        {
            // Incoming requests start with only envelope data. req_guid and doc_date stay unset
            // until parse_and_check_inc_request or the emulation branch of copy_files_to_cache_dir
            // fills them.
            io_type = EDocIOType.DOC_IN;
            cba_xml_full_path = _cba_full_f_path;
            attachments = _att_list;
            smev_client_id = _smev_client_id;
            smev_msg_id = _smev_msg_id;
            abs_short_f_name = _att_req_short_f_name;
            sig_short_f_name = _att_req_sig_short_f_name;
            att_short_f_name = _att_attachment_short_f_name;
            org_name = _org_name;
            // The queue time string from the envelope is converted by the shared XML date reader.
            smev_q_time = ixvobex.xml_utils.read_date_time_xml_smev(_smev_q_time_st);
        } // end constructor --- Конструктор для входящих запросов --------

        //---------- альтернативный конструктор, только выгружает значения полей из объекта DataReader или аналогичного минимального набора данных ---------
        public EsNot234SmevData(NpgsqlDataReader dr)
        {
            // Builds an object from one s_notar234 row without touching files. The file_id,
            // dt_create, io_type and is_emul_test columns are cast directly, so a NULL in any of
            // them makes the cast throw.
            if (dr["root_es_id"] != DBNull.Value)
                this.parent_es_id = (int)dr["root_es_id"];
            this.es_id = (int)dr["file_id"];
            this.dt_create = (DateTime)(dr["dt_create"]);
            if (dr["doc_date"] != DBNull.Value)
                this.doc_date = (DateTime)(dr["doc_date"]);
            // For columns read with "as string" and no DBNull check, a NULL leaves the field null
            // rather than the empty-string default.
            this.req_guid = dr["req_guid"] as string;
            if (dr["org_to"] != DBNull.Value)
                this.org_name = dr["org_to"] as string;
            this.io_type = (EDocIOType)(int)dr["io_type"];
            if (dr["dt_smev_q"] != DBNull.Value)
                this.smev_q_time = (DateTime)dr["dt_smev_q"];
            this.smev_client_id = dr["smev_client_id"] as string;
            if (dr["smev_msg_id"] != DBNull.Value)
                this.smev_msg_id = dr["smev_msg_id"] as string;
            if (dr["cba_msg_full_f_path"] != DBNull.Value)
                this.cba_xml_full_path = dr["cba_msg_full_f_path"] as string;
            if (dr["cba_att_full_f_path"] != DBNull.Value)
                this.cba_att_full_path = dr["cba_att_full_f_path"] as string;
            if (dr["cba_abs_full_f_path"] != DBNull.Value)
                this.cba_abs_full_path = dr["cba_abs_full_f_path"] as string;
            if (dr["cba_sig_full_f_path"] != DBNull.Value)
            {
                this.cba_sig_full_path = dr["cba_sig_full_f_path"] as string;
                // No column holds the signature's short name, so it is taken from the stored
                // signature path.
                this.sig_short_f_name = Path.GetFileName(cba_sig_full_path);
            }
            this.cache_cba_xml_full_path = dr["cba_msg_loc_cache_f_path"] as string;
            if (dr["ssf_message"] != DBNull.Value)
                this.smev_send_fault_msg = dr["ssf_message"] as string;
            if (dr["backup_abs_f_path"] != DBNull.Value)
                this.backup_abs_path = dr["backup_abs_f_path"] as string;
            if (dr["backup_att_f_path"] != DBNull.Value)
                this.backup_att_path = dr["backup_att_f_path"] as string;
            if (dr["abs_short_f_name"] != DBNull.Value)
                this.abs_short_f_name = dr["abs_short_f_name"] as string;
            if (dr["att_short_f_name"] != DBNull.Value)
                this.att_short_f_name = dr["att_short_f_name"] as string;
            this.io_type = (EDocIOType)(int)dr["io_type"];
            this.is_emul_test = (bool)dr["is_emul_test"];
        } // end method

        //---- выставление результата обработки в виде SSF-ответа -----
        public void set_ssf_message(string _ssf_msg)
        {
            // get_full_es_info prints this as the rejection line when it is not empty.
            smev_send_fault_msg = _ssf_msg;
        }

        //---- выставление пути файла бэкапа для запроса, сохраненного ранее в процессе обработки ----
        public void set_backup_abs_f_path(string full_f_path)
        {
            // write_to_db stores this path only when it is not empty.
            backup_abs_path = full_f_path;
        }

        //---- выставление пути файла бэкапа для вложений в запроса, сохраненного ранее в процессе обработки ----
        public void set_backup_att_f_path(string full_f_path)
        {
            backup_att_path = full_f_path;
        }

        //---- метод вставки нового сообщения в перечень проблем обработки -----
        public void add_proc_warning_message (string new_msg)
        {
            // Each added message raises the log level to warning and is listed in the info text.
            proc_warning_messages.Add(new_msg);
        }

        //--- метод загрузки исходящего сообщения, на которое ответ обрабатывается ----
        public bool load_related_in_request(PsDb db_conn, bool load_by_req_guid = false)
        {
            bool ret = false;
            // Searching by req_guid takes the highest file_id among rows with this guid and
            // io_type 1. It also sets parent_es_id and copies the organisation name from that row.
            if (load_by_req_guid == true)
            {
                //--- если указано найти по GUID-запроса -----
                NpgsqlDataReader dr;
                db_conn.do_exec_query("SELECT * FROM s_notar234 WHERE req_guid = " + sql_utils.StrVal(req_guid) + " AND io_type = 1  ORDER BY file_id DESC", out dr, true, true);
                if (dr.Read() == true)
                {
                    ret = true;
                    parent_es_id = (int)dr["file_id"];
                    related_inc_request = new EsNot234SmevData(dr);
                    this.org_name = related_inc_request.org_name;
                }
                dr.Close();
            } else
            {
                // Otherwise the parent row is read by parent_es_id. When that id is 0, no query
                // runs and the method returns false.
                if (this.parent_es_id != 0)
                {
                    NpgsqlDataReader dr; 
                    db_conn.do_exec_query("SELECT * FROM s_notar234 WHERE file_id = " + parent_es_id.ToString(), out dr, true, true);
                    if (dr.Read() == true)
                    {
                        ret = true;
                        related_inc_request = new EsNot234SmevData(dr);
                    }
                    dr.Close();
                }
            } //end if else load_by_req_guid

            // Returns true only when a row was found and related_inc_request was filled.
            return ret;
        } // end method - метод загрузки исходящего сообщения, на которое ответ обрабатывается

        //------ метод переметки запроса, который был загружен "в эмуляционном варианте" без прямого обращения в АБС, как требующий дальнейшей обработки -----
        public void set_emul_request_absolete (PsDb db)
        {
            // Flags the linked request row as is_absolete; nothing happens when no request has
            // been loaded.
            if (this.related_inc_request != null)
            {
                db.do_command_query("UPDATE s_notar234 SET is_absolete = true WHERE file_id = " + 
                    related_inc_request.es_id.ToString(), true, true);

            }
        }

        //------------- метод записи элемента в базу -------------
        public void write_to_db(PsDb db)
        {
            // An empty organisation name is replaced by a single space, so org_to is never stored
            // as an empty string.
            if (this.org_name == "")
                this.org_name = " ";

            //-------- INSERT -----------
            db.do_command_query_par("INSERT INTO s_notar234(io_type, dt_create, doc_date, req_guid, org_to, dt_smev_q, smev_client_id, " +
                "smev_msg_id,cba_msg_full_f_path, cba_msg_loc_cache_f_path,abs_short_f_name, is_emul_test) VALUES (" +
                ((int)io_type).ToString() + ", " +
                sql_utils.DateTime_ToSqlDateStr_auto(dt_create, true) + "," +
                sql_utils.DateTime_ToSqlDateStr_auto(doc_date, true) + ", :param01, :param02," +
                sql_utils.DateTime_ToSqlDateStr_auto(smev_q_time, true) + "," +
                sql_utils.StrVal(smev_client_id) + "," +
                sql_utils.StrOrNull(smev_msg_id) + ", :param03, :param04, :param05, " +
                is_emul_test.ToString().ToLower() +
                 ")",
                new string[] { req_guid, org_name, cba_xml_full_path, cache_cba_xml_full_path, abs_short_f_name }, true, true);

            //------ получаем ID-записи ----
            NpgsqlDataReader dr;
            // The new row's id is read back by client id, newest first. If no row matches, es_id
            // keeps its previous value, and every UPDATE below uses that value.
            db.do_exec_query("SELECT file_id FROM s_notar234 WHERE smev_client_id = " + sql_utils.StrVal(smev_client_id) + "" +
                " ORDER BY file_id DESC ", out dr, true, true);
            if (dr.Read() == true)
                this.es_id = (int)dr["file_id"];
            dr.Close();

            // Optional columns are each set by a separate UPDATE, and only when the field holds a
            // value, so empty paths leave the columns at their database defaults.
            if (this.cba_abs_full_path != "")
                db.do_command_query_par("UPDATE s_notar234 SET cba_abs_full_f_path = :param01 WHERE file_id = " + es_id.ToString(), new string[] { cba_abs_full_path }, true, true);
            if (this.cba_att_full_path != "")
                db.do_command_query_par("UPDATE s_notar234 SET cba_att_full_f_path = :param01 WHERE file_id = " + es_id.ToString(), new string[] { cba_att_full_path }, true, true);
            if (this.cba_sig_full_path != "")
                db.do_command_query_par("UPDATE s_notar234 SET cba_sig_full_f_path = :param01 WHERE file_id = " + es_id.ToString(), new string[] { cba_sig_full_path }, true, true);
            if (this.backup_abs_path != "")
                db.do_command_query_par("UPDATE s_notar234 SET backup_abs_f_path = :param01 WHERE file_id = " + es_id.ToString(), new string[] { backup_abs_path }, true, true);
            if (this.backup_att_path != "")
                db.do_command_query_par("UPDATE s_notar234 SET backup_att_f_path = :param01 WHERE file_id = " + es_id.ToString(), new string[] { backup_att_path }, true, true);
            if (this.att_short_f_name != "")
                db.do_command_query_par("UPDATE s_notar234 SET att_short_f_name = :param01 WHERE file_id = " + es_id.ToString(), new string[] { att_short_f_name }, true, true);
            // The link to the request row is stored only for a positive parent id.
            if (this.parent_es_id > 0)
                db.do_command_query("UPDATE s_notar234 SET root_es_id = " + this.parent_es_id.ToString() +
                    " WHERE file_id = " + es_id.ToString(), true, true);
        } // end method --- метод записи элемента в базу -------------

        //------ метод записи лог-сообщения в лог-таблицу ----------
        public void generate_log_event(RCWorkContext context, bool is_sent = false)
        {
            // The title depends on direction and, for responses, on is_sent. The description is
            // always the full info text.
            string log_dsc = "";
            string log_m = "";
            // Если входящий файл запроса
            if (io_type == EDocIOType.DOC_IN)
            {
                log_m = "Обработан новый " + this.get_short_es_info();
            }
            else
            {
                if (is_sent == true)
                {
                    log_m = "Сообщение отправлено адаптером Минкомсвязи! " + get_short_es_info();
                } else
                {
                    log_m = "Сформирован новый " + get_short_es_info();
                }
            }
            // общие для входящих и исходящих
            log_dsc += this.get_full_es_info(true);
            // The level becomes warning only when warnings were added; a parse error in
            // msg_proc_error_st alone leaves it at info.
            ELogLevel log_lvl = ELogLevel.UA_LOG_INFO;
            // если есть отлов замечаний при обработке
            if (proc_warning_messages.Count > 0)
                log_lvl = ELogLevel.UA_LOG_WARN;
            REventContext e_context = new REventContext(context, log_lvl, log_m, log_dsc);
            e_context.log();
        } // end method --- метод записи лог-сообщения в лог-таблицу ----------

        //---- выставление папки, в которую выложены файлы для обработки АБС ----
        public void set_abs_result_dir(string _abs_res_dir)
        {
            res_abs_path = _abs_res_dir;
        }

        //---- удаление входящего конверта адаптера из кэша сканирования ----
        public void remove_in_cba_from_scan_db_cache()
        {
            // Removes the original envelope path from the shared scan dictionary.
            TrGlobal.cba_envelope_dictionary.remove_notar234_in_cba_files(cba_xml_full_path);
        }

        //-------- метод укороченной инфо о сообщении в формате ВС, начинается со второго слова - для лог-сообщений --------
        public string get_short_es_info()
        {
            // Returns a phrase that callers put after a verb, for example "Обработан новый " +
            // this text.
            string ret = "";
            if (io_type == EDocIOType.DOC_IN)
            {
                ret = "запрос (Request)";
                // Emulation requests are dated by queue time and emulation responses by creation
                // time, because doc_date is not read from a real file in those cases.
                if (is_emul_test == true)
                {
                    ret = "ЭМУЛЯЦИОННЫЙ запрос";
                    return ret + " по ВС \"Нотариат, 234-ФЗ\" от " + this.smev_q_time.ToString("dd.MM.yyyy");
                } else
                    return ret + " по ВС \"Нотариат, 234-ФЗ\" от " + this.doc_date.ToString("dd.MM.yyyy") + " (дата очереди СМЭВ: " + this.smev_q_time.ToString("dd.MM.yyyy") + ")";
            }
            else
            {
                ret = "ответ (Response)";
                if (is_emul_test == true)
                {
                    ret = "ЭМУЛЯЦИОННЫЙ ответ";
                    return ret + " по ВС \"Нотариат, 234-ФЗ\" от " + this.dt_create.ToString("dd.MM.yyyy");
                } else
                    return ret + " по ВС \"Нотариат, 234-ФЗ\" от " + this.doc_date.ToString("dd.MM.yyyy") + " (ID запроса " + this.req_guid + ")";
            }
        }
        //------ метод получения полей о сообщении в формате ВС - для лог-сообщения или UI -----------
        public string get_full_es_info(bool full_info, bool write_emul_header = true)
        {
            // Each piece starts with a line break. After building, the first two characters are
            // removed to drop the leading break; the processing-date line is always added, so the
            // text is never shorter than that.
            string ret = "";
            if (is_emul_test == true && write_emul_header == true) {
                ret += @"
************ ЭМУЛЯЦИОННОЕ ТЕСТИРОВАНИЕ *************";
            }
            // The request guid line is omitted for emulation messages.
            if (is_emul_test == false)
                ret += @"
УИД запроса: " + req_guid;
            if (doc_date != DateTime.MinValue)
            {
                if (io_type == EDocIOType.DOC_IN)
                    ret += @"
Дата запроса: " + doc_date.ToString("dd.MM.yyyy");
                else
                    ret += @"
Дата ответа: " + doc_date.ToString("dd.MM.yyyy");
            }
            ret += @"
Дата обработки: " + this.dt_create.ToString("dd.MM.yyyy HH:mm:ss");
            if (io_type == EDocIOType.DOC_IN)
            {
                ret += @"
Файл запроса (на АБС): " + this.abs_short_f_name;
                if (att_short_f_name != "")
                    ret += @"
Файл вложения: " + this.att_short_f_name;
                ret += @"
Получатель запроса: " + this.org_name;
            }
            if (io_type == EDocIOType.DOC_OUT)
            {
                ret += @"
Файл ответа (от АБС): " + this.abs_short_f_name;
                if (att_short_f_name != "")
                    ret += @"
Файл вложения: " + this.att_short_f_name;
                if (this.initial_cache_abs_f_path != "")
                    ret += @"
Первоначальный файл ответа (от АБС): " + Path.GetFileName (initial_cache_abs_f_path);
                ret += @"
Респондент: " + this.org_name;
            }
            if (res_abs_path != "")
            {
                ret += @"
Файлы выложены для дальнейшей обработки АБС в папку: ";
                ret += res_abs_path;
            }
            if (this.backup_abs_path != "")
            {
                if (is_emul_test == true)
                {
                    if (this.io_type == EDocIOType.DOC_IN)
                        ret += @"
Путь бэкапа файла конверта адаптера Минцифры: " + this.backup_abs_path;
                    else
                        ret += @"
Путь бэкапа файла конверта адаптера Минцифры: " + this.backup_abs_path;
                } else
                {
                    if (this.io_type == EDocIOType.DOC_IN)
                        ret += @"
Путь бэкапа файла запроса: " + this.backup_abs_path;
                    else
                        ret += @"
Путь бэкапа файла ответа: " + this.backup_abs_path;
                }
                
            }
            if (this.backup_att_path != "")
            {
                ret += @"
Путь бэкапа файла вложения: " + this.backup_att_path;
            }
            ret += @"
Папка кэша RCollector: " + Path.GetDirectoryName (cache_cba_xml_full_path);
            // Warnings are numbered from 1 and the parse error takes the next number; for example,
            // two warnings and an error print as 1, 2 and 3.
            if (proc_warning_messages.Count > 0 || msg_proc_error_st != "")
            {
                ret += @"
При обработке сообщения возникли следующие предупреждения:";
                int num = 0;
                for (; num < proc_warning_messages.Count; num++)
                {
                    ret += "\r\n       ";
                    ret += (num+1).ToString() + ": ";
                    ret += proc_warning_messages[num];
                }
                if (msg_proc_error_st != "")
                {
                    ret += "\r\n       ";
                    ret += (num + 1).ToString() + ": ";
                    ret += msg_proc_error_st;
                }
            }
            if (this.smev_send_fault_msg != "")
            {
                ret += @"
СООБЩЕНИЕ ОТКЛОНЕНО ПО СМЭВ: " + this.smev_send_fault_msg;
            }
            if (smev_msg_id != "")
            {
                ret += @"
СМЭВ MessageID: " + smev_msg_id;
            }
            ret += @"
ClientID адаптера Минцифры: " + smev_client_id;
            if (smev_q_time != DateTime.MinValue)
            {
                ret += @"
СМЭВ Время сообщения: " + smev_q_time.ToString();
            }
            // расширенная информация
            if (full_info == true)
            {
                ret += @"
Путь к файлу конверта сообщения адаптера Минцифры (первоначальный): " + this.cba_xml_full_path;
                // Numbering counts only the paths that are present; for example, a request with
                // just a file and a signature lists them as 1 and 2.
                int file_num = 1;
                if (cba_abs_full_path != "")
                {
                    ret += @"
Путь к файлу вложения сообщ.(" + file_num.ToString() + ") в ФС адаптера Минцифры: " + this.cba_abs_full_path;
                    ++file_num;
                }
                if (cba_sig_full_path != "")
                {
                    ret += @"
Путь к файлу вложения сообщ.(" + file_num.ToString() + ") в ФС адаптера Минцифры: " + this.cba_sig_full_path;
                    ++file_num;
                }
                if (cba_att_full_path != "")
                {
                    ret += @"
Путь к файлу вложения сообщ.(" + file_num.ToString() + ") в ФС адаптера Минцифры: " + this.cba_att_full_path;
                    ++file_num;
                }
                if (cba_att_zip_full_path != "")
                {
                    ret += @"
Путь к файлу вложения сообщ.(" + file_num.ToString() + ") в ФС адаптера Минцифры: " + this.cba_att_zip_full_path;
                    ++file_num;
                }
            }
            // The request is appended with full_info false and no emulation banner, so its paths
            // and header are left out.
            if (related_inc_request != null)
            {
                ret += "\r\n_______________ СВЕДЕНИЯ ПО ИСХОДНОМУ ЗАПРОСУ _______________\r\n";
                ret += related_inc_request.get_full_es_info(false, false);
            }
            //убираем первые два символа - \r\n
            ret = ret.Remove(0, 2);
            return ret;
        }

        //------- метод для формирования перечня вложений для попадания в архив бэкапа -------
        public List<string> get_cache_files_to_copy_abs(bool include_sig)
        {
            // Returns the cached request or response file, the attachment if one was cached, and
            // the signature if asked for. For emulation messages it returns an empty list.
            List<string> l = new List<string>();
            if (is_emul_test == false)
            {
                l.Add(this.cache_abs_xml_full_path);
                if (this.cache_att_full_path != "")
                    l.Add(this.cache_att_full_path);
                if (include_sig == true)
                    l.Add(this.cache_sig_full_path);
            }
            return l;
        }

        public string get_req_guid { get { return this.req_guid; } }

        //--- просто запрашивает исходную дату документа, или берет ее у запроса и экстраполирует ---
        public DateTime get_req_dt_doc()
        {
            // Requests return their own date and responses ask the linked request.
            // DateTime.MinValue comes back when no request is linked.
            if (io_type == EDocIOType.DOC_IN)
                return this.doc_date;
            else if (related_inc_request != null)
                return related_inc_request.get_req_dt_doc();
            else
                return DateTime.MinValue;
        }

        //------- специальный метод для формирования перечня вложений для попадания в архив-файла бэкапа -------
        public List<string> get_cache_files_to_copy_backup()
        {
            // Unlike get_cache_files_to_copy_abs, the cached envelope is always added, even for
            // emulation. The pre-rename original response is added only when rename_file_unique
            // ran, and its original signature is not added.
            List<string> l = new List<string>();
            if (is_emul_test == false)
            {
                l.Add(this.cache_abs_xml_full_path);
                l.Add(this.cache_sig_full_path);
            }
            l.Add(this.cache_cba_xml_full_path);
            if (this.cache_att_full_path != "")
                l.Add(this.cache_att_full_path);
            if (this.initial_cache_abs_f_path != "")
                l.Add(this.initial_cache_abs_f_path);
            return l;
        }

        //--- метод получения пути к оригинальному файлу конверта в папке data адаптера -----
        public string get_original_cba_xml_path()
        {
            return this.cba_xml_full_path;
        }
        //------- метод получения полного пути файла конверта адаптера -----
        public string get_cba_xml_f_path { get { return this.cba_xml_full_path; } }
        public string get_proc_error_st { get { return this.msg_proc_error_st; } }
        /// <summary>
        /// The client id doubles as replyToClientId in the envelope of the response that answers
        /// this request.
        /// </summary>
        public string get_client_id { get { return this.smev_client_id;} }


        //--------- метод проверки наличия элемента в БД по входящему запросу -------
        public bool check_es_in_db(PsDb db)
        {
            // Counts DOC_IN rows with the same client id, so a request already stored is
            // recognised before it is processed again.
            if (db.do_scalar_query("SELECT COUNT(*) FROM s_notar234 WHERE smev_client_id= " + sql_utils.StrVal(smev_client_id)
                + " AND io_type = " + ((int)(EDocIOType.DOC_IN)).ToString(), true, true) > 0)
                return true;
            return false;
        }

        //-------- метод копирования файлов из записи СМЭВ-роутера в папку локального кэша для парсинга --------
        public bool copy_files_to_cache_dir(string cache_dir, string cba_add_dir, out string err_msg)
        {
            // Every failure inside is caught and turned into err_msg with a false result, so
            // callers get no exception from this method.
            err_msg = "";
            try
            {
                //--------- первый этап - ищем вложения из заголовка ------------
                for (int z = 0; z < attachments.Count; ++z)
                {
                    // Each header first resolves its real file path against the adapter data
                    // folder; the matching below reads that resolved path.
                    attachments[z].try_find_attachment(cba_add_dir);
                }
                bool found_binary = false;
                bool found_sig = false;
                bool found_att = false;
                string zip_arch_path = "";
                //----- если смекли фактический список - копируем из него ----
                if (attachments.Count > 0)
                {
                    // Each attachment is matched by short file name, ignoring case: request file
                    // first, then signature, then the separate attachment, then any .zip. Any
                    // other name throws. File.Copy without overwrite fails if the cache already
                    // holds the name.
                    for (int i = 0; i < attachments.Count; ++i)
                    {
                        string short_name = Path.GetFileName(attachments[i].real_cba_full_f_path);
                        string ext = Path.GetExtension(attachments[i].real_cba_full_f_path);
                        if (this.abs_short_f_name.ToLower() == short_name.ToLower())
                        {
                            cache_abs_xml_full_path = combine_in_dir(cache_dir, abs_short_f_name);
                            File.Copy(attachments[i].real_cba_full_f_path, this.cache_abs_xml_full_path);
                            found_binary = true;
                            this.cba_abs_full_path = attachments[i].real_cba_full_f_path; 
                            continue;
                        }
                        else if (this.sig_short_f_name.ToLower() == short_name.ToLower())
                        {
                            cache_sig_full_path = combine_in_dir(cache_dir, sig_short_f_name);
                            File.Copy(attachments[i].real_cba_full_f_path, this.cache_sig_full_path);
                            found_sig = true;
                            this.cba_sig_full_path = attachments[i].real_cba_full_f_path;
                            continue;
                        }
                        else if (this.att_short_f_name.ToLower() == short_name.ToLower())
                        {
                            cache_att_full_path = combine_in_dir(cache_dir, att_short_f_name);
                            File.Copy(attachments[i].real_cba_full_f_path, this.cache_att_full_path);
                            found_att = true;
                            this.cba_att_full_path = attachments[i].real_cba_full_f_path;
                            continue;
                        } else if (ext.ToLower() == ".zip")
                        {
                            // A zip is not copied to the cache. It is recorded as the attachment
                            // path and opened below; if several zips are listed, the last one is
                            // used.
                            this.cba_att_full_path = attachments[i].real_cba_full_f_path; // задаем цельный полный файл в папке модуля СМЭВ
                            zip_arch_path = attachments[i].real_cba_full_f_path;
                            continue;
                        }
                        else
                            throw new Exception("В заголовке вложений найден файл - " + short_name + " который не указан в тексте запроса!");
                    }
                    //----- обрабатываем zip-пакет -----
                    if (zip_arch_path != "")
                    {
                        // Lists the zip's entries and extracts by entry index only those whose
                        // names match the three expected names. Unlike direct attachments,
                        // unmatched entries are ignored here.
                        CRMyArj myArj = new CRMyArj(zip_arch_path, true, SevenZipFormat.Zip);
                        List<string> int_names;
                        myArj.get_f_names(out int_names, true);
                        if (int_names.Count == 0)
                            throw new Exception("Архив не содержит внутри файлов!");
                        for (int a = 0; a < int_names.Count; ++a)
                        {
                            string path_1 = "";
                            if (this.abs_short_f_name.ToLower() == int_names[a].ToLower())
                            {
                                // combine_in_dir rejects entry names that would resolve outside
                                // the cache folder.
                                path_1 = combine_in_dir(cache_dir, int_names[a]);
                                this.cache_abs_xml_full_path = path_1; // сохраняем путь в кэше, по которому потом выглядывают файлы
                                myArj.extract_file_by_num(a, path_1);
                                found_binary = true;
                            }
                            else if (this.sig_short_f_name.ToLower() == int_names[a].ToLower())
                            {
                                path_1 = combine_in_dir(cache_dir, int_names[a]);
                                this.cache_sig_full_path = path_1;
                                myArj.extract_file_by_num(a, path_1);
                                found_sig = true;
                            }
                            else if (att_short_f_name.ToLower() == int_names[a].ToLower())
                            {
                                path_1 = combine_in_dir(cache_dir, int_names[a]);
                                this.cache_att_full_path = path_1;
                                myArj.extract_file_by_num(a, path_1);
                                found_att = true;
                            }
                        }
                        myArj.dispose();
                        myArj = null;
                    }
                    //-----------
                    if (found_binary == false)
                        throw new Exception("В теле запроса указан файл для АБС, но в заголовке вложений данный файл - не найден!");
                    if (found_sig == false)
                        throw new Exception("В теле запроса указан файл подписи, но в заголовке вложений данный файл - не найден!");
                    if (att_short_f_name != "" && found_att == false)
                        throw new Exception("В теле запроса указан файл вложения, но в заголовке вложений данный файл - не найден!");
                } else
                {
                    // в зависимости от реквизитов документа - просто принимае его, если зашиты реквизиты эмуляционного контура
                    if (this.org_name == "organization_1" && this.att_short_f_name == "scan.pdf" && this.abs_short_f_name == "request.xml")
                    {
                        this.is_emul_test = true;
                        this.req_guid = "00000000-0000-0000-0000-000000000000";
                        this.doc_date = this.smev_q_time;
                    }
                    else
                        throw new Exception("Для файла запроса, не ялвяющегося эмуляционным - не найден блок описания вложений!");
                }
                // копирование файла в папку кэша - СМЭВ-адаптера - его принимать обязательно
                string orig_cba_name_short = Path.GetFileName(this.cba_xml_full_path);
                this.cache_cba_xml_full_path = Path.Combine(cache_dir, orig_cba_name_short);
                File.Copy(this.cba_xml_full_path, this.cache_cba_xml_full_path);
            }
            catch (Exception ex) 
            {
                // The message names the envelope file, so the caller can log which incoming
                // package failed.
                err_msg = "При обработке входящего конверта адаптера Минцифры (" + Path.GetFileName(cba_xml_full_path) + ") возникла ошибка - " + ex.Message;
                return false;
            }
            return true;
        } // end method --- метод копирования файлов из записи СМЭВ-роутера в папку локального кэша для парсинга --------

        //------ формирование пути файла внутри папки кэша ------
        private static string combine_in_dir(string base_dir, string name)
        {
            // An empty base means the current folder. The resolved base ends with a separator so
            // that, for example, "cache2" is not taken as lying inside "cache".
            string full_base = Path.GetFullPath(string.IsNullOrEmpty(base_dir) ? "." : base_dir);
            if (!full_base.EndsWith(Path.DirectorySeparatorChar.ToString()))
                full_base += Path.DirectorySeparatorChar;
            // Both the rooted and the ".." forms are resolved before the check. For example, a
            // base of C:\cache\ with the name ..\x.xml resolves to C:\x.xml and throws.
            string full_path = Path.GetFullPath(Path.Combine(full_base, name));
            if (!full_path.StartsWith(full_base, StringComparison.OrdinalIgnoreCase))
                throw new Exception("Имя файла указывает за пределы папки кэша - " + name);
            // The returned path is built from the unresolved base, so a relative cache folder
            // stays relative.
            return Path.Combine(base_dir, name);
        }

        //------ метод разбора ответа от основного контура --------------
        protected void parse_response()
        {
            // Clears any earlier error, so an empty value afterwards means this parse succeeded.
            msg_proc_error_st = "";
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(cache_abs_xml_full_path);
                // Takes the first EisRciResponse element in any namespace and reads only its
                // direct child elements by local name.
                XmlNodeList main_els = doc.GetElementsByTagName("EisRciResponse", "*");
                string req_id = "";
                string doc_date = "";
                if (main_els.Count > 0)
                {
                    foreach (XmlNode child in main_els[0].ChildNodes)
                    {
                        if (child.NodeType == XmlNodeType.Element)
                        {
                            if (child.LocalName == "RequestId")
                                req_id = child.InnerText.Trim();
                            if (child.LocalName == "ResponseDate")
                                doc_date = child.InnerText.Trim();
                        }
                    }
                }
                // Both the request id and the date are required; on any failure the error text is
                // stored and req_guid and doc_date keep their previous values.
                if (req_id == "" || doc_date == "")
                    throw new Exception("Не могу прочитать ответ для АБС - не найдены нужные элементы!");
                this.req_guid = req_id;
                // The local doc_date string shadows the field, which is why the field is written
                // through this.
                this.doc_date = xml_utils.read_date_time_type3 (doc_date);
            }
            catch (Exception e)
            {
                msg_proc_error_st = "При обработке ответа на запрос Нотариата (" + Path.GetFileName(this.cba_xml_full_path) + ") возникла ошибка - " + e.Message;
            }
        } // end method -------- метод разбора ответа от основного контура

        //------ метод разбора и проверки запроса от нотариата --------------
        public void parse_and_check_inc_request(bool check_sig)
        {
            // если не указан "эмуляционный тест", то выполняем обычное разбор тела запроса
            if (is_emul_test == true)
                return;
            // Emulation requests return before this reset, so their error text and fields are left
            // as the emulation branch set them.
            msg_proc_error_st = "";
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(cache_abs_xml_full_path);
                // Mirrors parse_response, but reads the first EisRciRequest element and its
                // RequestId and RequestDate children.
                XmlNodeList main_els = doc.GetElementsByTagName("EisRciRequest", "*");
                string req_id = "";
                string doc_date = "";
                if (main_els.Count > 0)
                {
                    foreach (XmlNode child in main_els[0].ChildNodes)
                    {
                        if (child.NodeType == XmlNodeType.Element)
                        {
                            if (child.LocalName == "RequestId")
                                req_id = child.InnerText.Trim();
                            if (child.LocalName == "RequestDate")
                                doc_date = child.InnerText.Trim();
                        }
                    }
                }
                // A missing id or date makes the request unreadable; the text goes to
                // msg_proc_error_st and nothing is thrown.
                if (req_id == "" || doc_date == "")
                    throw new Exception("Не могу прочитать запрос для АБС - не найдены нужные элементы!");
                this.req_guid = req_id;
                this.doc_date = xml_utils.read_date_time_type3(doc_date);
            }
            catch (Exception e)
            {
                msg_proc_error_st = "При обработке входящего файла запроса Нотариата (" + Path.GetFileName(this.cba_xml_full_path) + ") возникла ошибка - " + e.Message;
            }
        } // end method -------- метод разбора и проверки запроса от нотариата
    } // end class ------ Структурированные данные по одному пакету вложения -------

} // end mmspace
