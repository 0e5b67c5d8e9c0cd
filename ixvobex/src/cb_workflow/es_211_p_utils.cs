/*
 * Handles one outgoing request and its incoming response in an XML message exchange whose rows are
 * kept in table s_211p. Es211pOutSmevReq reads the request attributes from the cached request file
 * with parse_es_data, or from a database row. make_cba_file wraps that file in a ClientMessage
 * envelope and copies it to an outgoing directory. flush_db_data then records the request with
 * es_type 0. Es211pInSmevResp is built from envelope metadata; parse_es_data reads the response
 * envelope, flush_db_data records it with es_type 1, and the check methods look for matching
 * earlier rows. Both classes also build a multi-line text summary; RC211Config only holds default
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Npgsql;
using ixvobex;
using System.Windows.Forms;
using System.Xml;

namespace cb_workflow
{
    /// <summary>
    /// Plain settings holder; xml_class_name repeats the class name as a string constant.
    /// </summary>
    public class RC211Config
    {
        public const string xml_class_name = "RC211Config";

        public bool check_out_doubles=false;

        public bool proc_response_only_root_in_db = true;
        public int in_cba_dir_scan_period_min = 30;

    }

    /// <summary>
    /// Outgoing request, filled either by parse_es_data from the cached request file or by the
    /// reader constructor from an s_211p row.
    /// </summary>
    public class Es211pOutSmevReq
    {
        // es_type в s_211p: запрос пишется с 0, ответ с 1
        public enum EsTypeEnumerator
        {
            /// <summary>
            /// Matches the literal 0 written by flush_db_data and searched by check_root_es_in_db;
            /// response rows use the literal 1.
            /// </summary>
            RequestOut = 0
        }

        // Данные запроса с ЭС

        public string smev_tmp_cahce_path= null;

        /// <summary>
        /// Set true only by the reader constructor.
        /// </summary>
        protected bool b_was_db_loaded = false;
        

        /// <summary>
        /// Defaults to the moment of construction and is overwritten when loaded from the database.
        /// </summary>
        public DateTime dt_create = DateTime.Now;
        /// <summary>
        /// MinValue serves as "not set"; parse_es_data fails if it is still MinValue after reading
        /// the attributes.
        /// </summary>
        public DateTime doc_dt = DateTime.MinValue;

        /// <summary>
        /// Empty string serves as "not found" for parse_es_data's checks, as it does for num_zapr.
        /// </summary>
        public string zapros_id = "";
        public string num_zapr = "";

      
        /// <summary>
        /// Written into the envelope's clientId element, and later compared with a response's
        /// replyToClientID in check_root_es_in_db.
        /// </summary>
        public string smev_client_id = "";
        /// <summary>
        /// make_cba_file sets this to the copy placed in the outgoing directory.
        /// </summary>
        public string smev_cba_path = "";
        

        /// <summary>
        /// Empty means no rejection; get_full_es_info prints this and the next field only when they
        /// are non-empty.
        /// </summary>
        public string _rejected_error_msg = "";
        public string _rejected_full_response_path = "";


        /// <summary>
        /// Only the cache path is set here; the request data stays at its defaults until
        /// parse_es_data runs.
        /// </summary>
        public Es211pOutSmevReq(string _smev_tmp_cache_path)
        {
            smev_tmp_cahce_path = _smev_tmp_cache_path;
        }

        /// <summary>
        /// Данные из БД
        /// </summary>
        /// <param name="dr"></param>
        

        public Es211pOutSmevReq(NpgsqlDataReader dr)
        {
            // The direct casts throw if dt_create or doc_date is NULL, so both columns must hold
            // values for a row to load.
            dt_create = (DateTime)dr["dt_create"];//как rдата запроса

            doc_dt = (DateTime)dr["doc_date"];
            zapros_id = dr["id_zapros"] as string;
            num_zapr = dr["num_zapros"] as string;

            // Without this check the path would become null; with it, a NULL column leaves the
            // default empty string.
            if (dr["smev_tran_out_cba_path"] != DBNull.Value)
            {
                smev_cba_path = dr["smev_tran_out_cba_path"] as string;
            }

            // A NULL column gives null here, because DBNull is not a string.
            smev_client_id = dr["smev_client_id"] as string;

            b_was_db_loaded = true;

        }

        /// <summary>
        /// Inserts one request row with es_type 0. The dates and the string fields num_zapr and
        /// smev_client_id are formatted inline through sql_utils; zapros_id and smev_cba_path go in
        /// as :param01 and :param02, in the array's order.
        /// </summary>
        public void flush_db_data(PsDb db)
        {
            db.do_command_query_par("INSERT INTO s_211p(dt_create, doc_date, es_type,  id_zapros, num_zapros,  smev_client_id, smev_tran_out_cba_path) " +
                "VALUES(" + sql_utils.DateTime_ToSqlDateTimeStr(dt_create, true) + "," + sql_utils.DateTime_ToSqlDateStr_auto(doc_dt, false) + "," + 0.ToString() + ", :param01, " +sql_utils.StrVal(num_zapr)+","+sql_utils.StrVal(smev_client_id)+", :param02)",
                new string[] { zapros_id, smev_cba_path }, true, true);

        }


        /// <summary>
        /// True only for two fixed request identifiers; such a request gets an "emul_" file name
        /// and a testMessage flag in make_cba_file.
        /// </summary>
        public bool is_emulation_test_file()
        {
            if (zapros_id == "00000000-0000-0000-0000-000000000001" || zapros_id == "00000000-0000-0000-0000-000000000002")
            {
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Makes a new GUID string for the envelope's clientId. make_cba_file writes whatever value
        /// is current, so this must run first for a new request.
        /// </summary>
        public void create_smev_id()
        {
            smev_client_id = Guid.NewGuid().ToString();
        }



        /// <summary>
        /// Every line starts with CRLF, and the leading pair is cut off at the end. For example, a
        /// request with id "A" and no rejection yields lines for id, number, date, creation time,
        /// client id and path, with the first line starting at "Запрос".
        /// </summary>
        public string get_full_es_info()
        {
            string res = "";
            if (is_emulation_test_file())
            {
                res += "\r\n" + "******** ЭМУЛЯЦИОННОЕ ТЕСТИРОВАНИЕ *************";
            }

            res += "\r\n" + "Запрос с ИД=\"" + zapros_id + "\"";
            res += "\r\n" + "Номер запроса: " + num_zapr;
            res += "\r\n" + "Дата запроса: " + doc_dt.ToString("dd.MM.yyyy");



            res += "\r\n" + "Дата формирования запроса: " + dt_create.ToString("dd.MM.yyyy HH:mm:ss");


            res += "\r\n" + "СМЭВ ClientID сообщения (адаптер Минкомсвязи): " + smev_client_id;
            res += "\r\n" + "Путь к файлу конверта сообщения адаптера Минкомсвязи (первоначальный): " + smev_cba_path;

            if(_rejected_error_msg!="")
            {
                res += "\r\n" + "Отклонен по СМЭВ: " + _rejected_error_msg;

            }


            if(_rejected_full_response_path!="")
            {
                res += "\r\n" + "Путь к файлу сообщения-отрицательного ответа: " + _rejected_full_response_path;
                
            }



            // Safe because the id line is always appended, so res is never shorter than two
            // characters.
            res = res.Remove(0, 2);
            return res;
        }


        /// <summary>
        /// Builds an envelope skeleton next to the cached request, loads it back and inserts the
        /// request document into MessagePrimaryContent. It then saves the envelope and copies it
        /// into cba_dir_path. It returns false with err_msg on any exception, in which case a
        /// partial local file may remain.
        /// </summary>
        public bool make_cba_file(string cba_dir_path, string id_system, out string err_msg)
        {
            err_msg = "";

            bool emu_test_flag = is_emulation_test_file();

            string itsystem = id_system;

            // The name comes from the cache file: "C:\tmp\req1.xml" gives "env_req1.xml", or
            // "emul_env_req1.xml" for test ids; the same name is used locally and in the outgoing
            // directory.
            string env_filename = "env_" + Path.GetFileNameWithoutExtension(this.smev_tmp_cahce_path) + ".xml";//имя файла с расширением


            if (emu_test_flag)
            {
                env_filename = "emul_"+env_filename;
            }


            string local_path = Path.GetDirectoryName(this.smev_tmp_cahce_path);

            try
            {
                string out_path = Path.Combine(local_path, env_filename);

                if (File.Exists(out_path))
                {
                    File.Delete(out_path);
                }


                XmlWriterSettings settings = new XmlWriterSettings();
                // UTF-8 without a byte-order mark.
                settings.Encoding = new UTF8Encoding(false);
                // Lets Close release the file, which must happen before doc_cba_base.Load reopens
                // the same path.
                settings.CloseOutput = true;
                settings.Indent = true;
                XmlWriter xw = XmlWriter.Create(out_path, settings);

                string def_h_ns = "urn://x-artefacts-smev-gov-ru/services/service-adapter/types";

                xw.WriteStartDocument();
                xw.WriteStartElement("tns", "ClientMessage", def_h_ns);

                // Namespace declarations and the schema location are written as attributes on the
                // ClientMessage root.
                xw.WriteAttributeString("xmlns", "n1", null, "http://www.altova.com/samplexml/other-namespace");
                xw.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
                xw.WriteAttributeString("xsi", "schemaLocation", null, "urn://x-artefacts-smev-gov-ru/services/service-adapter/types smev-service-adapter-types.xsd");
                xw.WriteAttributeString("xmlns", "tns", null, def_h_ns);


                xw.WriteElementString("tns", "itSystem", def_h_ns,itsystem);

                xw.WriteStartElement("tns", "RequestMessage", def_h_ns);

                xw.WriteStartElement("tns", "RequestMetadata", def_h_ns);

                xw.WriteElementString("tns", "clientId", def_h_ns, this.smev_client_id);


                if (emu_test_flag == true)
                {
                    // Only emulation requests carry the testMessage element.
                    xw.WriteElementString("tns", "testMessage", def_h_ns, "true");
                }

                xw.WriteEndElement();//tns:RequestMetadata

                xw.WriteStartElement("tns", "RequestContent", def_h_ns);
                xw.WriteStartElement("tns", "content", def_h_ns);

                // Left empty in the skeleton; the imported request root is appended to it after
                // reloading.
                xw.WriteStartElement("tns", "MessagePrimaryContent", def_h_ns);

                //Из сформированных xml-файлов формируется  запрос СМЭВ в виде .cba
                xw.WriteEndElement();//tns:MessagePrimaryContent

                xw.WriteEndElement();//tns:content
                xw.WriteEndElement();//tns:RequestContent

                xw.WriteEndElement();//tns:RequestMessage

                xw.WriteEndElement();//tns:ClientMessage

                xw.Flush();
                // Must come before the reload below, or the file would still be held open by the
                // writer.
                xw.Close();

                // В  файле выше  создался обрамляющий конверт

                XmlDocument doc_cba_base = new XmlDocument();
                XmlDocument doc_zapr_msg = new XmlDocument();

                // 1.  Загрузить его

                doc_cba_base.Load(out_path);

                //...  и наш документ
                doc_zapr_msg.Load(this.smev_tmp_cahce_path);


                // The "*" namespace matches the local name in any namespace; the skeleton has
                // exactly one such element, so index 0 exists.
                XmlNode first_content_node = doc_cba_base.GetElementsByTagName("MessagePrimaryContent", "*")[0];

                //2. Получить наш документ - удалить из него обрамляющий и заголовок
                XmlNode guest_root = doc_cba_base.ImportNode(doc_zapr_msg.DocumentElement, true);

                // Only the prefix changes, to "nst", here and in the loop below; the namespace
                // URIs of the request's elements stay the same.
                guest_root.Prefix = "nst";

                //   2.1 Преифксы Namespace
                foreach (XmlElement guest_el in guest_root.SelectNodes("//*"))
                {
                    guest_el.Prefix = "nst";
                }


                //  2.2. убрать лишний namespace:tns

                XmlAttribute x_att_tns = null;
                // The xmlns:tns declaration is found in this loop and removed after it, so the
                // collection being enumerated is not changed.
                foreach (XmlAttribute att in guest_root.Attributes)
                {
                    if (att.Name == "xmlns:tns")
                    {
                        x_att_tns = att;
                    }
                }

                if (x_att_tns != null)
                {
                    guest_root.Attributes.Remove(x_att_tns);
                }



                //3. Вставить в конверт
                first_content_node.AppendChild(guest_root);


                // Overwrites the skeleton file with the merged envelope before the preamble step
                // and the copy.
                doc_cba_base.Save(out_path);//save

                xml_utils.remove_xml_preambule(out_path);

                //4. Копирование в каталог для исходящих файлов

                this.smev_cba_path = Path.Combine(cba_dir_path, env_filename);

                // The local envelope stays beside the cache file; the copy overwrites any file of
                // the same name in cba_dir_path.
                File.Copy(out_path, this.smev_cba_path, true);
                

            }
            catch (Exception exc)
            {

                // IO and XML errors alike end here and become a false result with the message.
                err_msg = "ошибка формирования xml файла конверта " + exc.Message;
                
                return false;

            }
            return true;
        }


        /// <summary>
        /// Loads the cached request and needs exactly one ZAPRAVKRequest element in any namespace.
        /// It reads the ДатаЗапр, ИдЗапрос and НомЗапр attributes into the fields, then throws for
        /// the first thing missing, so err_msg names only one problem.
        /// </summary>
        public bool parse_es_data(out string err_msg)
        {
            /*
             * <?xml version="1.0" encoding="utf-8"?>
<ns:ZAPRAVKRequest xmlns:ns="urn://x-artefacts-fns-zapravk/root/314-07/4.3.0" ДатаЗапр="2018-08-24" ИдЗапрос="e390d5d4-653e-475c-a8b0-37d9f3ffc8f3" НомЗапр="ghgRQ1255522">
 */


            err_msg = "";
            bool b_root_found = false;
            
            try
            {

                XmlDocument doc = new XmlDocument();
                doc.Load(this.smev_tmp_cahce_path);

                DateTime doc_date = DateTime.MinValue;

                XmlNodeList nodes_els = doc.GetElementsByTagName("ZAPRAVKRequest", "*");

                // Zero or several matching elements both leave b_root_found false and lead to the
                // "root not found" error.
                if (nodes_els.Count == 1)
                {
                    

                    foreach(XmlAttribute att in nodes_els[0].Attributes)
                    {
                        if (att.Value.Trim().StartsWith(@"urn://x-artefacts-fns-zapravk/root/314-07") == true)
                        {
                            string xml_ns = att.Value.Trim();
                        }

                        if(att.Name=="ДатаЗапр")
                        {
                            // Attribute names are compared exactly, so a differently cased or
                            // prefixed name is not read.
                            doc_dt = xml_utils.read_date_time_type3(att.Value.Trim());
                        }


                        if(att.Name=="ИдЗапрос")
                        {
                            zapros_id = att.Value.Trim();
                        }

                        if(att.Name=="НомЗапр")
                        {
                            num_zapr = att.Value.Trim();
                        }

                    }

                    b_root_found = true;
                }

               



                if(b_root_found==false)
                {
                    throw new Exception("Не найден корневой элемент!");

                }

               

          
                // Checked in this order: id, number, then date; the date check relies on doc_dt
                // still being MinValue when the attribute is absent.
                if(zapros_id=="")
                {
                    throw new Exception("Не найден атрибут ИдЗапрос!");
                }

                if(num_zapr=="")
                {
                    throw new Exception("Не найден aтрибут НомЗапр!");
                }

                if(doc_dt==DateTime.MinValue)
                {
                    throw new Exception("Не найден aтрибут ДатаЗапр!");
                }

                

            }
            catch (Exception exc)
            {
                // Resets the flag so that a found root with a missing attribute still returns
                // false.
                b_root_found = false;
                err_msg = exc.Message;
               
            }
            return b_root_found;
        }


    } // end of class Es211pOutSmevReq









    /// <summary>
    /// Incoming response: built from envelope metadata, then parse_es_data fills the result,
    /// flush_db_data stores it, and the check methods compare it with existing rows.
    /// </summary>
    public class Es211pInSmevResp
    {
        // 1. Начало обрабоки файла ответа от ФНС (20211Р_....)

        public string zapros_id = "";
        public string num_response = "";

        /// <summary>
        /// MinValue here and in the next two dates means the value was not read.
        /// </summary>
        public DateTime smev_q_time = DateTime.MinValue;
        public DateTime doc_dt = DateTime.MinValue;
        public DateTime dt_create = DateTime.MinValue;

        // 2. данные, статус из ответа
        // ответ на запрос
        // если корень, то содержит результат обработки запроса
        // (код обработки root_es_id и в extended_proc_res) (дополнительно exp_res_msg)\

        // ответ с данными

        public bool? uv_result = null;

        /// <summary>
        /// Zero means no processing code; non-zero values come only through set_extended_proc_res.
        /// </summary>
        public int extended_proc_res = 0;

        public int root_es_id;

        //1
        //БИК отсутствует в справочнике БИК РФ
        //2
        //Сведения о постановке на учет налогоплательщика отсутствуют
        //3
        //неверный код ОКСМ
        //4
        //Дата открытия счета больше даты запроса
        //5
        //Сведения о регистрации налогоплательщика отсутствуют

        public string extended_proc_msg = "";

        // 3. даные по запросу, на который отвечается

        public string num_zapr = "";
        /// <summary>
        /// MinValue keeps the request date out of get_full_es_info.
        /// </summary>
        public DateTime source_doc_dt = DateTime.MinValue;

        //  4.  Данные по смэв сообщению

        public string smev_client_id_repl = "";
        /// <summary>
        /// smev_client_id is this message's own id, while smev_client_id_repl holds the clientId of
        /// the request it answers.
        /// </summary>
        public string smev_client_id = "";


        public string smev_message_id = "";
        //UUID

        /// <summary>
        /// Путь к файлу ответа в промежуточном кеше
        /// </summary>
        public string smev_tran_cba_path = "";
        /// <summary>
        /// extract_uv_out_file places its output beside this path and derives the output name from
        /// it.
        /// </summary>
        public string tmp_cache_f_path = "";

        /// <summary>
        /// Ошибка обработки ответа
        /// </summary>
        public string proc_in_error_msg = "";

        /// <summary>
        /// Пути, в случае если файл ответа был перемещен в рабочий каталог - в него полный путь с именем файла 
        /// </summary>
        public string dest_abs_path = "";
        /// <summary>
        /// This and dest_abs_path appear in get_full_es_info only when non-empty.
        /// </summary>
        public string backup_abs_path = "";

        /// <summary>
        /// dt_create is set to the receive moment; the queue time string is converted through
        /// xml_utils.
        /// </summary>
        public Es211pInSmevResp(string _smev_cba_path, string _repl_smev_cl_id, string _client_id,
            string _smev_message_id, string _smev_q_time, string _zapr_id)
        {
            dt_create = DateTime.Now;
            smev_message_id = _smev_message_id;
            smev_client_id_repl = _repl_smev_cl_id; // Связь с item.out 
            smev_client_id = _client_id;
   
            smev_tran_cba_path = _smev_cba_path;
            smev_q_time = xml_utils.read_date_time_xml_smev(_smev_q_time);
            zapros_id = _zapr_id;

         

        }


        /// <summary>
        /// Returns "" when no response body was captured. Otherwise it writes the body with an XML
        /// declaration to an "es_"-prefixed file beside tmp_cache_f_path, for example
        /// "C:\cache\r1.xml" gives "C:\cache\es_r1.xml", and returns that path. An existing file is
        /// overwritten.
        /// </summary>
        public string extract_uv_out_file()
        {
            if (string.IsNullOrEmpty(es_uv_body))
            {
                return "";
            }

            string local_path = Path.GetDirectoryName(this.tmp_cache_f_path);

            string out_name = "es_" + Path.GetFileName(this.tmp_cache_f_path);

            string out_f_path = Path.Combine(local_path, out_name);

            string xdoc = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" + this.es_uv_body;

            // Encoding.UTF8 writes a byte-order mark, followed by the UTF-8 declaration added
            // above.
            File.WriteAllText(out_f_path, xdoc, Encoding.UTF8);

            return out_f_path;
        }




        /// <summary>
        /// Same CRLF-then-trim scheme as the request summary; error, decoded code, request number,
        /// request date and paths appear only when set.
        /// </summary>
        public string get_full_es_info()
        {
            string res = "";
            if (is_emulation_test_file())
            {
                res += "\r\n" + "******** ЭМУЛЯЦИОННОЕ ТЕСТИРОВАНИЕ *************";
            }

            res += "\r\n" + "Ответ на запрос с ИД=\"" + zapros_id + "\"";

            res += "\r\n" + "Номер ответа: " + num_response;
            
            res += "\r\n" + "Дата ответа: " + doc_dt.ToString("dd.MM.yyyy HH:mm:ss");
            

            if (proc_in_error_msg != "")
            {
                res += "\r\n" + "В ПРОЦЕССЕ ОБРАБОТКИ ВОЗНИКЛА ОШИБКА: " + this.proc_in_error_msg;
            }

            // The status text comes from get_st_short_res, so it follows that method's precedence.
            res += "\r\n" + "Результат обработки ФНС: " + get_st_short_res();
            if (extended_proc_msg!="")
            {
                res += "\r\n" + "Расшифровка кода обработки:  " + extended_proc_msg;
            }

            if(num_zapr!="")
            {
                res += "\r\n" + "Номер запроса: " + this.num_zapr;
            }

            if(source_doc_dt!=DateTime.MinValue)
            {
                res += "\r\n" + "Дата запроса: " + this.source_doc_dt.ToString("dd.MM.yyyy");
            }

            res += "\r\n" + "Дата извлечения из очереди СМЭВ: " + smev_q_time.ToString("dd.MM.yyyy HH:mm:ss");

            res += "\r\n" + "СМЭВ MessageID: " + smev_message_id;

            res += "\r\n" + "СМЭВ clientID сообщения (адаптер Минкомсвязи): " + smev_client_id;
            res += "\r\n" + "СМЭВ replyToClientID сообщения (адаптер Минкомсвязи): " + smev_client_id_repl;
            res += "\r\n" + "Путь к файлу конверта сообщения адаптера Минкомсвязи: " + smev_tran_cba_path;

            if (dest_abs_path != "")
            {
                res += "\r\n" + "Файл ответа излечен для дальнейшей обработке по пути: " + dest_abs_path;
            }

            if (backup_abs_path != "")
            {
                res += "\r\n" + "Путь к бэкапу файла ответа: " + backup_abs_path;
            }

            res = res.Remove(0, 2);
            return res;

        }

        /// <summary>
        /// One-line form: response number, response date and request id.
        /// </summary>
        public string get_short_es_info()
        {
            return "Ответ ном." + this.num_response + " от " + doc_dt.ToString("dd.MM.yyyy") + " (ИдЗапрос=" + this.zapros_id + ")";

        }



        public bool is_emulation_test_file()
        {
            if (zapros_id == "00000000-0000-0000-0000-000000000001" || zapros_id == "00000000-0000-0000-0000-000000000002")
            {
                return true;
            }
            else return false;
        }

        /// <summary>
        /// uv_result wins over extended_proc_res. For example, uv_result null and code 3 give "код
        /// обработки 3", and both unset give the placeholder.
        /// </summary>
        public string get_st_short_res()
        {
            if (uv_result != null)
            {
                if (uv_result == true)
                {
                    return "данные о запр.счете имеются";
                }
                else if (uv_result == false)
                {
                    return "данные о запр.счете отсутствуют";
                }

            }
            else if (extended_proc_res != 0)
            {
                return "код обработки " + extended_proc_res;
            }
           
                return "<данные отсутствуют>";
        }



        /// <summary>
        /// Derives proc_status: a non-zero code n gives n+100 (code 2 gives 102), otherwise
        /// uv_result true gives 2 and false gives 4, else 0. parse_es_data sets at most one of the
        /// two sources, so their order matters only if both are set elsewhere.
        /// </summary>
        public void flush_db_data(PsDb db)
        {
            
            string st_code = "0";

            if (extended_proc_res != 0)
            {
                st_code = (extended_proc_res + 100).ToString();
            }
            else if (uv_result != null)
            {
                if (uv_result == true) st_code = "2";

                else if (uv_result == false) st_code = "4";
            }

            // es_type 1 marks a response row; zapros_id and smev_tran_cba_path are passed as
            // :param01 and :param02.
            db.do_command_query_par("INSERT INTO s_211p(dt_create, doc_date, es_type, dt_smev_q, id_zapros, num_zapros, proc_status, smev_client_id, smev_tran_out_cba_path) " +
                "VALUES(" + sql_utils.DateTime_ToSqlDateTimeStr(dt_create, true) + "," + sql_utils.DateTime_ToSqlDateStr_auto(doc_dt, false) + "," + 1.ToString() +"," +
                sql_utils.DateTime_ToSqlDateTimeStr(smev_q_time,true)+ ", :param01, " + sql_utils.StrVal(num_zapr) + "," + st_code+ ", "+ sql_utils.StrVal(smev_client_id) + ", :param02)",
                new string[] { zapros_id, smev_tran_cba_path }, true, true);
        }

        /// <summary>
        /// Stores any code, but fills extended_proc_msg only for 1 to 5; other codes leave the
        /// message as it was.
        /// </summary>
        protected void set_extended_proc_res(int _pr)
        {
            this.extended_proc_res = _pr;

            if (_pr == 1)
            {
                this.extended_proc_msg = "БИК отсутствует в справочнике БИК РФ";
            }
            if (_pr == 2)
            {
                this.extended_proc_msg = "Сведения о постановке на учет налогоплательщика отсутствуют";
            }
            if (_pr == 3)
            {
                this.extended_proc_msg = "неверный код ОКСМ";
            }

            if (_pr == 4)
            {
                this.extended_proc_msg = "Дата открытия счета больше даты запроса";
            }

            if (_pr == 5)
            {
                this.extended_proc_msg = "Сведения о регистрации налогоплательщика отсутствуют";
            }

        }

        // ответ с данными
        public string es_uv_body;

        /// <summary>
        /// Loads the response envelope and captures the ZAPRAVKResponse attributes and outer XML.
        /// Success depends on Справка, or on КодОбр when there is no single Справка. A missing
        /// ZAPRAVKResponse alone does not fail the parse, and exceptions set proc_in_error_msg as
        /// well as err_msg.
        /// </summary>
        public bool parse_es_data(out string err_msg)
        {
            err_msg = "";
            bool res_ok = false;

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(this.smev_tran_cba_path);

                DateTime doc_date = DateTime.MinValue;

                XmlNodeList nodes_els = doc.GetElementsByTagName("ZAPRAVKResponse", "*");

                // Exactly one element is required; otherwise doc_dt, num_response and es_uv_body
                // keep their previous values.
                if (nodes_els.Count == 1)
                {
                    //<n1:ZAPRAVKResponse xmlns:n1="urn://x-artefacts-fns-zapravk/root/314-07/4.3.2" ДатаОтв="2018-08-27" НомОтв="NF-15222226">
                    XmlNode el = nodes_els[0];

                    foreach(XmlAttribute att in el.Attributes)
                    {
                        if (att.Value.Trim().StartsWith(@"urn://x-artefacts-fns-zapravk/root/314-07/") == true)
                        {
                            string xml_ns=att.Value.Trim();
                        }


                        if(att.Name== "ДатаОтв")
                        {
                            doc_dt = xml_utils.read_date_time_type1(att.Value.Trim());
                            // Moves on to the next attribute once a name has matched.
                            continue;
                        }

                        if(att.Name=="НомОтв")
                        {
                            num_response = att.Value.Trim();

                            continue;
                        }
                    }

                    // Keeps the whole element as text for extract_uv_out_file.
                    this.es_uv_body = el.OuterXml;//Сохранение  



                }

           

                // Exactly one Справка counts as success whatever its attributes hold.
                nodes_els = doc.GetElementsByTagName("Справка", "*");

                if (nodes_els.Count == 1)
                {

                    res_ok = true;//!!!! Критерий!!!
                    // У корневого элемента НЕТ символьного кода обработки 
                    // Состоит только из цифрового

                    XmlNode el = nodes_els[0];

                    // Результат обработки
                    if (el.Attributes["КодНалУвед"] != null)
                    {
                        // Only "0" and "1" are recognized; any other value leaves uv_result null.
                        if (el.Attributes["КодНалУвед"].Value.Trim() == "0")
                        {
                            this.uv_result = false;
                        }
                        else if (el.Attributes["КодНалУвед"].Value.Trim() == "1")
                        {
                            this.uv_result = true;
                        }
                    }

                    if (el.Attributes["НомЗапр"] != null)
                    {
                        this.num_zapr = el.Attributes["НомЗапр"].Value.Trim();
                    }

                    if (el.Attributes["ДатаЗапр"] != null)
                    {
                        this.source_doc_dt = xml_utils.read_date_time_type1(el.Attributes["ДатаЗапр"].Value.Trim());
                    }


                }
                else
                {
                    // 7.1. Ищем код обработки


                    nodes_els = doc.GetElementsByTagName("КодОбр", "*");

                    // Looked at only when there is not exactly one Справка.
                    if (nodes_els.Count == 1)
                    {
                        res_ok = true;//!!!! Критерий!!!

                        // Состоит только из цифрового

                        XmlNode el = nodes_els[0];

                        int num_ccode = 0;
                        // Non-numeric text becomes 0, so the parse still succeeds but no code is
                        // recorded; "abc" ends up as the placeholder status and proc_status 0.
                        if (!Int32.TryParse(el.InnerText, out num_ccode))
                        {
                            num_ccode = 0;
                        }

                        this.set_extended_proc_res(num_ccode);

                    }
                }
            
            }
            catch (Exception exc)
            {
                // Kept so that get_full_es_info can show the failure.
                this.proc_in_error_msg = "ошибка разбора файла ответа -" + exc.Message;
                res_ok = false;

                err_msg = exc.Message;
               
            }
            return res_ok;
        }



        /// <summary>
        /// True if any response row with the same zapros_id stores a path with the same file name;
        /// directories are ignored, so "D:\in\a.xml" matches "E:\old\a.xml". Rows with a NULL path
        /// are skipped.
        /// </summary>
        public bool check_es_in_db(PsDb db_conn)
        {
            bool b_out = false;

            string cba_local_name = Path.GetFileName(this.smev_tran_cba_path);

            NpgsqlDataReader dr = null;

            db_conn.do_exec_query("SELECT smev_tran_out_cba_path FROM s_211p WHERE id_zapros="+sql_utils.StrVal(this.zapros_id)+" AND es_type ="+1.ToString(), out dr, true, true);

            while(dr.Read())
            {
                if (dr["smev_tran_out_cba_path"] != DBNull.Value && Path.GetFileName(dr["smev_tran_out_cba_path"] as string)== cba_local_name)
                {
                    b_out = true;
                }
            }

            dr.Close();

            return b_out;
        }

        // Возвращает true, если нашел в базе
        public bool check_root_es_in_db(PsDb db_conn)
        {
            // Counts request rows (es_type 0) with this zapros_id whose smev_client_id equals this
            // response's replyToClientID, that is, the request this message answers.
            if (db_conn.do_scalar_query("SELECT COUNT(*) FROM s_211p WHERE id_zapros=" + sql_utils.StrVal(this.zapros_id) 
                + " AND es_type =" + 0.ToString() + " AND smev_client_id="+sql_utils.StrVal(this.smev_client_id_repl), true, true) > 0)
            {
                return true;
            }

            return false;
        }


    }

}
