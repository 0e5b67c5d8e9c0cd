/*
 * Builds an outgoing response message file for one request and later copies it, with an optional
 * attachment, into output folders. The constructor writes an envelope skeleton into a temporary
 * file with XmlWriter, then reloads it. It inserts into MessagePrimaryContent a copy of the first
 * suitable Response element from a prepared source document. Constructor errors come back through
 * err_msg instead of being thrown, so callers should check it before calling
 * upload_cba_file_and_att, which uses the paths the constructor filled. A static counter shared by
 * all instances numbers the files within one day.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;

namespace ixvobex
{
    // здесь будет вроде класса обертки, вычитанное сообщение из шмоолы (это не BO этого класса)
    public class Es2207OutSmevResponse
    {
        // счетчик исходящих сообщений за текущие сутки
        static protected int global_out_counter = 1;
        /// <summary>
        /// Holds the day the counter belongs to; MinValue means no message has been built yet in
        /// this process.
        /// </summary>
        static protected DateTime global_out_counter_dt = DateTime.MinValue;

        // метод проверки nodа пакета ВС
        protected bool check_node_response_vs(XmlNode xml_node)
        {
            // A node qualifies when any attribute, including namespace declarations the DOM lists
            // as attributes, has a value that starts with this urn plus "1.", so every 1.x version
            // of the namespace matches; surrounding spaces are ignored.
            bool ret_val        = false;
            // проверка ответа
            foreach (XmlAttribute att in xml_node.Attributes)
            {
                if (att.Value.Trim().StartsWith("urn://iis.ecp.ru/fl-banking-operations-info/1."))
                {
                    ret_val     = true;
                    break;
                }
            }
            return ret_val;
        }

        // временное имя файла в кеше
        public string cba_tmp_cache_dir = "";
        // это готовый файл для выгрузки СМЭВ
        public string cba_out_msg_path = "";
        public string att_full_cache_f_path = "";
        public string att_full_storate_f_path = "";
        public string request_client_id = "";
        public string response_client_id = "";
        public string sys_id = "";

        //----------------------------------------------------------------------------------------
        // основной конструктор 
        public Es2207OutSmevResponse( string tmp_cache_dir, string es_cache_f_path, string _att_cache_f_path, string storage_dir_path, string local_prefix_att_dir, string _sys_id, bool is_emul_test, string orig_smev_client_id, out string err_msg, string orig_att_f_name )
        {
            err_msg     = "";
            // On the first message only the date is recorded and the counter keeps its initial 1;
            // after that, the counter restarts at 1 once the local date differs from the recorded
            // one.
            if( global_out_counter_dt != DateTime.MinValue )
            {
                if( global_out_counter_dt.Date != DateTime.Now.Date )
                {
                    global_out_counter_dt   = DateTime.Now;
                    global_out_counter      = 1;
                }
            }
            else
                global_out_counter_dt = DateTime.Now;

            try
            {
                sys_id                      = _sys_id;
                att_full_cache_f_path       = _att_cache_f_path;
                string att_short_f_path     = "";
                // With no attachment both attachment paths stay empty, and later steps test the
                // empty cache path to skip attachment handling.
                if (att_full_cache_f_path != "")
                {
                    att_short_f_path            = Path.GetFileName(att_full_cache_f_path);
                    att_full_storate_f_path     = Path.Combine(storage_dir_path, att_short_f_path);
                }
                string pref_dir_name        = "";
                if (is_emul_test == true)
                    pref_dir_name           = "emul_";
                // The counter is read and then incremented, and D5 pads it to five digits. For
                // example, 7 gives sfr2207_<yyyyMMddHHmmss>_00007_response.xml, with an emul_
                // prefix in emulation mode, so files made within the same second still get
                // distinct names.
                string  cba_short_f_name    = pref_dir_name + "sfr2207_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + (global_out_counter++).ToString("D5") + "_response.xml";

                // Despite its name, this field holds the full path of the response file inside the
                // temporary cache directory.
                cba_tmp_cache_dir           = Path.Combine(tmp_cache_dir, cba_short_f_name);
                request_client_id           = orig_smev_client_id;
                // A fresh GUID identifies this response, while replyToClientId below carries the
                // request's client id, which links the two.
                this.response_client_id     = Guid.NewGuid().ToString();

                XmlWriterSettings settings = new XmlWriterSettings();
                // UTF8Encoding(false) writes no byte order mark; CloseOutput lets Close release
                // the file so it can be loaded again below.
                settings.Encoding   = new UTF8Encoding(false);
                settings.CloseOutput = true;
                settings.Indent = true;

                XmlWriter xml_w = XmlWriter.Create(cba_tmp_cache_dir, settings);

                // это правильная сборка сообщения
                string xml_ns = "";
                xml_ns = "urn://x-artefacts-smev-gov-ru/services/service-adapter/types";
                xml_w.WriteStartDocument();
                xml_w.WriteStartElement("typ", "ClientMessage", xml_ns);
                xml_w.WriteAttributeString("xmlns", "ns2", null, "urn://x-artefacts-smev-gov-ru/services/service-adapter/types/faults");
                xml_w.WriteAttributeString("xmlns", "typ", null, xml_ns);
                xml_w.WriteElementString("typ", "itSystem", xml_ns, sys_id.Trim());
                {
                    xml_w.WriteStartElement("typ", "ResponseMessage", xml_ns);
                    {
                        xml_w.WriteStartElement("typ", "ResponseMetadata", xml_ns);
                        xml_w.WriteElementString("typ", "clientId", xml_ns, this.response_client_id);
                        xml_w.WriteElementString("typ", "replyToClientId", xml_ns, this.request_client_id);
                        xml_w.WriteEndElement();
                        // согласно документации <Containers><Container><Result> true или false </Result></Container></Containers>
                        // однако в принятых нами сообщениях отсуствовал этот элемент, а значит если не ошибаться в схеме он опциональный.
                        xml_w.WriteStartElement("typ", "ResponseContent", xml_ns);
                        {
                            xml_w.WriteStartElement("typ", "content", xml_ns);
                            {
                                // Left empty here; after the reload it is found again and receives
                                // the imported Response element.
                                xml_w.WriteStartElement("typ", "MessagePrimaryContent", xml_ns);

                                // контент из подложки вставляется позже
                                xml_w.WriteEndElement();
                            }

                            if (att_full_cache_f_path != "")
                            {
                                // путь к вложению, с учетом локального префикса каталога
                                string use_dir_name = att_full_storate_f_path;
                                // With a local prefix, filePath is the normalized prefix plus the
                                // short name rather than the storage path that
                                // upload_cba_file_and_att copies to.
                                if (local_prefix_att_dir != "")
                                    use_dir_name = file_utils.get_normalized_wnd_unix_dir_prefix(local_prefix_att_dir, true) + att_short_f_path;
                                xml_w.WriteStartElement("typ", "AttachmentHeaderList", xml_ns);
                                xml_w.WriteStartElement("typ", "AttachmentHeader", xml_ns);
                                xml_w.WriteElementString("typ", "filePath", xml_ns, use_dir_name);
                                xml_w.WriteEndElement();
                                xml_w.WriteEndElement();
                            }
                            xml_w.WriteEndElement();
                        }
                        xml_w.WriteEndElement();
                    }
                    xml_w.WriteEndElement();
                }

                xml_w.WriteEndElement();
                xml_w.Flush();
                xml_w.Close();

                // а теперь грузим элементы сообщения
                XmlDocument resp_xml_doc = new XmlDocument();
                XmlDocument es_xml_doc = new XmlDocument();
                resp_xml_doc.Load(cba_tmp_cache_dir);
                es_xml_doc.Load(es_cache_f_path);
                XmlNode xml_es_first_element    = null;
                // Matches the local name Response in any namespace, in document order; the first
                // match that passes check_node_response_vs is used.
                XmlNodeList xml_lst             = es_xml_doc.GetElementsByTagName("Response", "*");
                for (int i = 0; i < xml_lst.Count; ++i)
                {
                    if (check_node_response_vs(xml_lst[i]) == true)
                    {
                        xml_es_first_element = xml_lst[i];
                        break;
                    }
                }
                if (xml_es_first_element == null)
                    throw new Exception("В обрабатываемом файле не найден элемент \"Resonse\", удовлетворящий требованиям ВС!");
                if (orig_att_f_name != "")
                {
                    foreach (XmlNode nd in xml_es_first_element.ChildNodes)
                    {
                        // Attachment children that name the original file, compared
                        // case-insensitively, are renamed to the stored short name only when the
                        // two names differ beyond case. For example, "Doc.PDF" against stored
                        // "doc_2.pdf" is rewritten, but against "doc.pdf" it is left unchanged.
                        if (nd.LocalName == "Attachment" && nd.InnerText.Trim().ToLower() == orig_att_f_name.ToLower() && orig_att_f_name.ToLower() != att_short_f_path.ToLower())
                        {
                            nd.InnerText = att_short_f_path;
                        }
                    }
                }
                // Index 0 always exists because the skeleton written above contains exactly one
                // MessagePrimaryContent.
                XmlNode m_primary_content_node  = resp_xml_doc.GetElementsByTagName("MessagePrimaryContent", "*")[0];
                // узел из другого документа нужно импортировать перед вставкой
                XmlNode done_response_node      = resp_xml_doc.ImportNode(xml_es_first_element, true);

                // это вставка самого нашего ответа в сообщение, для СМЭВ.
                m_primary_content_node.AppendChild(done_response_node);
                // The finished message overwrites the skeleton in the same temporary file.
                resp_xml_doc.Save(cba_tmp_cache_dir);
                // убираем преамбулу <?xml version="1.0" encoding="utf-8"?> из выгружаемого файла
                xml_utils.remove_xml_preambule(cba_tmp_cache_dir);
            }
            catch( Exception exc)
            {
                // Only the message text is kept, and a temporary file that was already written
                // stays on disk.
                err_msg     = exc.Message;
            }
        }

        // метод выгрузки всех документов 3-в обложке 
        public void upload_cba_file_and_att(string dest_cba_out_dir,  out string err_msg)
        {
            err_msg = "";
            // Because the attachment is copied first, a failed attachment copy returns before the
            // message reaches the output directory.
            if (att_full_cache_f_path != "")
            {
                if (!file_utils.safe_copy_file(att_full_cache_f_path, att_full_storate_f_path, 2))
                {
                    err_msg = "Ошибка копирования файла по пути - " + att_full_storate_f_path;
                    return;
                }
            }
            // The output file keeps the temporary file's name; cba_out_msg_path is set even if the
            // copy below fails.
            cba_out_msg_path = Path.Combine(dest_cba_out_dir, Path.GetFileName(cba_tmp_cache_dir));

            if (!file_utils.safe_copy_file(cba_tmp_cache_dir, cba_out_msg_path, 2))
            {
                err_msg = "Ошибка копирования файла по пути - " + cba_out_msg_path;
                return;
            }
        }
    }
}
