/*
 * Groups the enums and static helpers for exchanging archive files through the transport module:
 * building and checking archive names, making sure an inbound transport rule exists, zipping a
 * single file, and registering an outbound file together with a send request. Sending inserts a
 * row into s_p5_tr_files, serialises a Message2Send to XML into a tr_requests row, links the file
 * row to the request, then stores the extra archive info under the new file id. RCSvkRFoivConfig
 * keeps two lists of enabled chapter codes, one inbound and one outbound, and converts them to and
 * from a small XML form.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ixvobex;
using System.Xml;
using RcTranCore;
using System.IO;
using System.Data.SqlTypes;

using Npgsql;


namespace epvv_workflow
{
    /// <summary>
    /// Direction code whose number is written into generated archive names, right after the chapter
    /// code and its underscore.
    /// </summary>
    public enum EnRFoivKoDirection
    {
        RFOIV_DIR_MODE_KO_TU = 1,
        RFOIV_DIR_MODE_TU_KO = 2
    };

    public enum EnSaddOutFormMsgResponseDocType
    {
        SADD_FORM_RESP_DOC_TYPE_ANS_NULL = 0,
        SADD_FORM_RESP_DOC_TYPE_ANS_PRED = 1,
        SADD_FORM_RESP_DOC_TYPE_ANS_REQ = 2
    };

    public enum EnSaddOutMsgAction
    {
        SADD_MSG_OUT_ACTION_NOT_SET = 0,
        SADD_MSG_OUT_ACTION_OPEN = 1,
        SADD_MSG_OUT_ACTION_CREATE_NEW = 2,
        SADD_MSG_OUT_ACTION_SIGN = 3,
        SADD_MSG_OUT_ACTION_SEND = 4
    };

    /// <summary>
    /// Starts at 1, so the default value 0 is not a named state.
    /// </summary>
    public enum EnSaddOutMsgState
    {
        SADD_MSG_STATE_FORMED = 1,
        SADD_MSG_STATE_SIGNED = 2,
        SADD_MSG_STATE_SENDED = 3
    };

    public enum EnSaddOutMsgBaseType
    {
        SADD_MSG_BASE_TYPE_REQUEST = 1,
        SADD_MSG_BASE_TYPE_RESPONSE = 2
    };

    public enum RCNotifyEpvvType
    {
        NOTIFY_EPVV_OUT_BASIC_ERROR = 1,
        NOTIFY_EPVV_IN_NEW = 2,
        NOTIFY_EPVV_IN_ERROR = 3
    };


    /////////////////////////////    Factory class   ////////////////////////////////////
    public class RCRFoivFactory
    {
        /// <summary>
        /// Sets was_rfoiv_flag when the upper-cased base name is 51 characters, starts with FOIV,
        /// has an underscore at index 6 and the extension is .zip in any case; it then returns true
        /// only if the two characters after FOIV equal the chapter code ignoring case. Example: a
        /// FOIVSZ_ name checked against chapter sz returns true, while the same name checked
        /// against tz returns false but still sets the flag.
        /// </summary>
        public static bool check_incoming_arch_rfoiv_name(string full_arch_f_name, EnRFoivCharterType chapter_type, out bool was_rfoiv_flag)
        {
            was_rfoiv_flag = false;
            string f_nm = Path.GetFileNameWithoutExtension(full_arch_f_name).ToUpper();
            string f_ext = Path.GetExtension(full_arch_f_name).ToLower();

            // A name from make_new_tr_arch_name with a two-letter chapter and one-letter content
            // code has 4+2+1+1+1+1+4+4+1+32 = 51 characters before .zip, which is the length
            // tested here.
            if (f_nm.Length == 51 && f_nm.StartsWith("FOIV") && f_ext == ".zip" && f_nm[6] == '_')
            {
                was_rfoiv_flag = true;
                if (f_nm.Substring(4, 2).ToLower() == chapter_type.val.ToLower())
                {   
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Fixes the direction to KO_TU (1) and the content code to A, so names come out as
        /// FOIV&lt;chapter&gt;_1A_&lt;go4&gt;&lt;fil4&gt;_&lt;guid&gt;.zip.
        /// </summary>
        public static string make_new_tr_arch_name(EnRFoivCharterType chapter_type, 
                                                    string regn_go4, string regn_fil4)
        {
           return make_new_tr_arch_name(EnRFoivKoDirection.RFOIV_DIR_MODE_KO_TU, new EnRFoivContentType("A"),
                                        chapter_type, regn_go4, regn_fil4);
        }

        /// <summary>
        /// Builds the outgoing message title from the two office numbers and the chapter code as
        /// stored; send_rfoiv_vpbr uses it as the Title.
        /// </summary>
        public static string make_out_subj(EnRFoivCharterType chapter_type,
                                                    string st_go4, string st_fil4)
        {
            return "Филиал " + st_go4 + "/" + st_fil4 + ", ИТВ " + chapter_type.val;
        }

        /// <summary>
        /// Concatenates the FOIV prefix, upper-cased chapter code, direction number and content
        /// code, then both office numbers and a dash-free GUID. Throws if either office number is
        /// not exactly four characters; a null number throws on its Length check. Each call draws a
        /// fresh GUID, so repeated calls with the same inputs give different names.
        /// </summary>
        public static string make_new_tr_arch_name(EnRFoivKoDirection ko_dir,
                                                    EnRFoivContentType cont_type, 
                                                    EnRFoivCharterType chapter_type, 
                                                    string regn_go4,
                                                    string regn_fil4
                                                  )
        {
            string new_guid = Guid.NewGuid().ToString();
            // Removing the dashes leaves the 32 hexadecimal digits of the GUID.
            new_guid = new_guid.Replace("-", "");

            string new_arch_f_name = "FOIV" + chapter_type.val.ToUpper() +
                                    "_" + ((int)ko_dir).ToString() + cont_type.val.ToUpper() + "_";

            if (regn_go4.Length != 4)
                throw new Exception("номер ГО-офиса должен быть из 4 символов!");
            if (regn_fil4.Length != 4)
                throw new Exception("номер филиала должен быть из 4 символов!");

            new_arch_f_name += regn_go4 + regn_fil4 +
                    "_" + new_guid +
                    ".zip";

            return new_arch_f_name;
        }

        /// <summary>
        /// Makes sure an inbound (io_type 0) transport rule exists for the chapter in test or live
        /// mode, inserting one bound to the node mapped for report type 6001 when none is found; an
        /// existing rule is left as it is. Returns false with a message when the transport module
        /// tables are missing, accounts are not set up or the flow is unmapped, and any exception
        /// is caught and reported the same way.
        /// </summary>
        public static bool check_and_update_in_rules_for_rfoiv(PsDb db_conn, EnRFoivCharterType chapter_type, bool is_test, out string err_msg)
        {
            err_msg = "";
            try
            {
                if (false == RCP5UpdaterTr.is_rc_tran_module_exists(db_conn, false))
                {
                    err_msg = "База данных не обновлена для работы с транспортным модулем!";
                    return false;
                }

                lkcb_workflow.RCP5AccMapConfig cfg = (new RCLocalDbConfig(db_conn)).get_current_p5_acc_map_config();


                bool unknow_flow1, zero_acc1;

                // The zero-account case is checked before the unknown-flow case, so when both
                // flags are set the account message is the one returned.
                string dst_node_id = cfg.get_node_id_for_otch_type(db_conn, 6001, out unknow_flow1, out zero_acc1, is_test);
                if (zero_acc1)
                {
                    err_msg = "В VPBRAgent не настроены учетные записи для работы с порталом ЕПВВ!";
                    return false;
                }
                if (unknow_flow1)
                {
                    err_msg = "Необходимо назначить соответствие потока РФОИВ и УЗ ЕПВВ в настройках RCollector!";
                    return false;
                }


                // Codes are compared case-sensitively; for any chapter other than sz, tz, wz, xz,
                // fz or tr the name stays empty and the rule search below runs with that empty
                // name.
                string in_rule_nm = "";

                if(chapter_type.val == "sz" && is_test)
                    in_rule_nm = "СФМиВК1459_входящие_тестовый";
                if (chapter_type.val == "sz" && !is_test)
                    in_rule_nm = "СФМиВК1459_входящие";

                if (chapter_type.val == "tz" && is_test)
                    in_rule_nm = "СФМиВК4512_входящие_тестовый";
                if (chapter_type.val == "tz" && !is_test)
                    in_rule_nm = "СФМиВК4512_входящие";

                if (chapter_type.val == "wz" && is_test)
                    in_rule_nm = "СФМиВК550_входящие_тестовый";
                if (chapter_type.val == "wz" && !is_test)
                    in_rule_nm = "СФМиВК550_входящие";

                if (chapter_type.val == "xz" && is_test)
                    in_rule_nm = "СФМиВК4498_входящие_тестовый";
                if (chapter_type.val == "xz" && !is_test)
                    in_rule_nm = "СФМиВК4498_входящие";

                if (chapter_type.val == "fz" && is_test)
                    in_rule_nm = "СФМиВК407_входящие_тестовый";
                if (chapter_type.val == "fz" && !is_test)
                    in_rule_nm = "СФМиВК407_входящие";

                if (chapter_type.val == "tr" && is_test)
                    in_rule_nm = "СФМиВК_ВБК181_входящие_тестовый";
                if (chapter_type.val == "tr" && !is_test)
                    in_rule_nm = "СФМиВК_ВБК181_входящие";


                NpgsqlDataReader data_reader = null;

                data_reader = null;
                int new_rule_tr_id = -1;
                // Looks up an inbound rule by name; only the first matching id is used.
                db_conn.do_exec_query("SELECT \"id\" FROM tr_rules WHERE name = '" + in_rule_nm + "' AND io_type=0 ", out data_reader, true, true);
                if (data_reader.Read())
                {
                    new_rule_tr_id = (int)(data_reader["id"]);
                }
                data_reader.Close();


                // A negative id means no rule was found, so a new one is inserted with the next
                // sequence id, priority 1 and active set to true.
                if (new_rule_tr_id < 0)
                {
                    Int64 nid = db_conn.get_seq_and_incr("tr_rules_id_seq", true);
                    string param2 = "";
                    string param3 = "";
                    // When the module supports file filter masks, chapter tr passes both its own
                    // mask and the yz mask, while other chapters pass only their own; otherwise
                    // the rule parameters are built without any filter.
                    if (true == RCP5UpdaterTr.is_rc_tran_module_compatible_file_filter_mask(db_conn))
                    {
                        if(chapter_type.val == "tr")
                            lkcb_workflow.RCP5TranInterHelper.get_in_rule_parameters_vs_att_filter("Zadacha_262", 
                                new List<string> { chapter_type.get_vpbr_in_filter_mask(), new EnRFoivCharterType("yz").get_vpbr_in_filter_mask() }, out param3, out param2);
                        else
                            lkcb_workflow.RCP5TranInterHelper.get_in_rule_parameters_vs_att_filter("Zadacha_262", new List<string> { chapter_type.get_vpbr_in_filter_mask() }, out param3, out param2);
                    }
                    else
                        lkcb_workflow.RCP5TranInterHelper.get_in_rule_parameters("Zadacha_262", out param3, out param2);

                    // Parameters bind in array order: param01 is the node id, param02 the first
                    // out value (action_param), param03 the second out value (filter_param), and
                    // param04 the rule name.
                    db_conn.do_command_query_par("INSERT INTO public.tr_rules(id, tr_node_id,  action_param, pr,  active,name,filter_param,io_type) " +
                        "VALUES(" + nid.ToString() + ", :param01, :param02, 1, true, :param04, :param03,0 )",
                      new string[] { dst_node_id, param3, param2, in_rule_nm }, true, true);
                }
            }
            catch (Exception ex)
            {
                err_msg = "Возникла ошибка: " + ex.Message;
                return false;
            }
            return true;
        }
           

        /// <summary>
        /// Packs one file into a new zip at dest_file as a single entry named after the source
        /// file, overwriting any existing destination; errors come back as false with a message
        /// instead of being thrown.
        /// </summary>
        public static bool make_out_zip_file(string source_file, string dest_file,
                                        out string err_msg
                                       )
        {
            err_msg = "";
            try
            {
                FileStream tofile = new FileStream(dest_file, FileMode.Create, FileAccess.Write, FileShare.Read);
                // The whole source file is read into memory before the entry is written.
                byte[] buf = File.ReadAllBytes(source_file);
                ICSharpCode.SharpZipLib.Zip.ZipOutputStream output = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(tofile);
                ICSharpCode.SharpZipLib.Zip.ZipEntry entry = new ICSharpCode.SharpZipLib.Zip.ZipEntry(Path.GetFileName(source_file));

                output.PutNextEntry(entry);
                output.Write(buf, 0, buf.Length);
                output.CloseEntry();
                tofile.Flush();
                // Closing the zip output stream finishes the archive by writing its central
                // directory, so the zip is incomplete until this call.
                output.Close();
            }
            catch (Exception ex)
            {
                err_msg = "Ошибка упакавки в zip: " + ex.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Registers an archive for sending: checks the mode, resolves the destination node for
        /// report type 6002, records the file in s_p5_tr_files, queues a tr_requests row holding
        /// the serialised message, links the file to the request and writes the extra archive info.
        /// Returns false with an explanatory info_msg only on the mode and mapping checks; database
        /// errors are not caught here and propagate to the caller.
        /// </summary>
        public static bool send_rfoiv_vpbr(PsDb db, string full_arch_f_path,
                                    RCRFoivExArchInfo ex_arch_info,
                                    string st_go4, string st_fil4, 
                                    uint send_mode, 
                                    out string info_msg)
        {
            info_msg = "";
            //РЕГИСТРИРУЕМ ФАЙЛ НА ОТПРАВКУ И ВЫКЛАДЫВАЕМ ЕГО В ОКНО ПОСЫЛКИ
            lkcb_workflow.RCP5AccMapConfig cfg = (new RCLocalDbConfig(db)).get_current_p5_acc_map_config();

            bool unknow_flow1, zero_acc1;
            bool is_test_from_file = false;
            // Mode 0 is refused before any database write, so nothing gets registered.
            if (send_mode == 0)
            {
                info_msg = "ОШИБКА, Выбран режим отправки СВК!";
                return false;
            }
            
            // Only mode 2 selects the test node mapping; 1 or any other non-zero value uses the
            // live mapping.
            if (send_mode == 2)
                is_test_from_file = true;
            string dst_node_id = cfg.get_node_id_for_otch_type(db, 6002, out unknow_flow1, out zero_acc1, is_test_from_file);
            // Uses non-short-circuit OR; both flags are already set by the call above, so the
            // result matches ||.
            if (unknow_flow1 | zero_acc1)
            {
                info_msg = "ОШИБКА, Необходимо настроить учетные записи ВПБР-агента и(или) соответствие потокам RCollector и ВПБР-агента!";
                return false;
            }

            // The file row stores tran_type 6002 as a literal, together with the size reported by
            // file_utils.
            Int64 fid = db.get_seq_and_incr("s_p5_file_id_seq", true);
            Int64 fsize = file_utils.get_file_size(full_arch_f_path, false, false);
            db.do_command_query_par("INSERT INTO s_p5_tr_files(tr_file_id, dt_create, f_short_name, f_path_cache,  tran_type, f_size) " +
                "VALUES(" + fid.ToString() + "," + sql_utils.DateTime_ToSqlDateStr_auto(DateTime.Now, true) + ",:param01, " +
                ":param02," + (6002).ToString() + "," + fsize.ToString() + ")",
                new string[] { Path.GetFileName(full_arch_f_path), full_arch_f_path }, false, false);

            // The request id is reserved first so it can be written into tr_requests and then back
            // into the s_p5_tr_files row.
            Int64 req_id = db.get_seq_and_incr("tr_requests_id_seq", true);

            Message2Send msg2send = new Message2Send();
            msg2send.Title = make_out_subj(ex_arch_info.chapter_type,st_go4, st_fil4);
            // Outbound requests use Zadacha_261, while the inbound rules above use Zadacha_262.
            msg2send.TaskName = "Zadacha_261";
            msg2send.FilePaths = new string[1] { full_arch_f_path };
            msg2send.LocalGuid = Guid.NewGuid().ToString();

            // Serialised through a UTF-8 string writer; the XML text goes into t_params, and state
            // 1 and tr_type 1 are written as literals.
            System.Xml.Serialization.XmlSerializer xmlser = new System.Xml.Serialization.XmlSerializer(msg2send.GetType());
            TextWriter writer = new rc_tran.StringWriterUtf8();
            xmlser.Serialize(writer, msg2send);

            string xml_str = writer.ToString();
            db.do_command_query_par("INSERT INTO tr_requests(\"id\",\"state\", tr_node_id, tr_type, t_params) VALUES(" + req_id.ToString() + ",1, :param02,1, :param01)",
                                    new string[] { xml_str, dst_node_id },
                                    false, false);

            db.do_command_query("UPDATE s_p5_tr_files SET rc_tr_out_request_id=" + req_id.ToString() + " WHERE tr_file_id = " + fid.ToString(), false, false);

            ex_arch_info.write_on_db(db, fid);
            // When an enclosed archive name is recorded the message includes it as well; both
            // texts end with the flow name for send_mode.
            if (ex_arch_info.enclosed_arch_fname != "")
                info_msg = "Архив " + Path.GetFileName(full_arch_f_path) + " (" + ex_arch_info.enclosed_arch_fname + ") выложен для отправки на \""
                                    + lkcb_workflow.EDocRFoivWorkFlowType.str_flow_name(send_mode) + "\"";
            else
                info_msg = "Архив " + Path.GetFileName(full_arch_f_path) + " выложен для отправки на \""
                                    + lkcb_workflow.EDocRFoivWorkFlowType.str_flow_name(send_mode) + "\"";

            return true;
        }

    };


    /// <summary>
    /// Holds the chapter codes enabled for inbound and outbound exchange and converts them to and
    /// from XML under the RCSvkRFoivConfig element.
    /// </summary>
    public class RCSvkRFoivConfig
    {
        public const string xml_class_name = "RCSvkRFoivConfig";
        protected List<EnRFoivCharterType> in_enabled_chapters = new List<EnRFoivCharterType>();
        protected List<EnRFoivCharterType> out_enabled_chapters = new List<EnRFoivCharterType>();

        public RCSvkRFoivConfig()
        {
        }

        /// <summary>
        /// Linear search by exact, case-sensitive code; an empty list means no chapter is enabled.
        /// </summary>
        public bool check_out_chapter_enabled(string chapter_code)
        {
            for (int i = 0; i < out_enabled_chapters.Count; i++)
                if (out_enabled_chapters[i].val == chapter_code)
                    return true;
            return false;
        }

        public bool check_in_chapter_enabled(string chapter_code)
        {
            for (int i = 0; i < in_enabled_chapters.Count; i++)
                if (in_enabled_chapters[i].val == chapter_code)
                    return true;
            return false;
        }

        /// <summary>
        /// Removes the first entry with this code and re-adds it when is_on, so switching on moves
        /// the code to the end without adding a duplicate; switching off removes only one copy.
        /// </summary>
        public void set_out_chapter_enabled(string chapter_code, bool is_on)
        {
            for (int i = 0; i < out_enabled_chapters.Count; i++)
            {
                if (out_enabled_chapters[i].val == chapter_code)
                {
                    out_enabled_chapters.RemoveAt(i);
                    break;
                }
            }
            if (is_on)
                out_enabled_chapters.Add(new EnRFoivCharterType(chapter_code));
        }

        /// <summary>
        /// Same logic as the outbound setter, applied to the inbound list.
        /// </summary>
        public void set_in_chapter_enabled(string chapter_code, bool is_on)
        {
            for (int i = 0; i < in_enabled_chapters.Count; i++)
            {
                if (in_enabled_chapters[i].val == chapter_code)
                {
                    in_enabled_chapters.RemoveAt(i);
                    break;
                }
            }
            if (is_on)
                in_enabled_chapters.Add(new EnRFoivCharterType(chapter_code));
        }

        /// <summary>
        /// Parses XML in the form get_xml writes: each in_enabled_chapters or out_enabled_chapters
        /// child adds one trimmed code and other children are ignored. If the root element is
        /// absent, the indexer yields null and both lists stay empty.
        /// </summary>
        public RCSvkRFoivConfig(string _xml_str)
        {
            in_enabled_chapters.Clear();
            out_enabled_chapters.Clear();

            System.Xml.XmlDocument doc_xml = new System.Xml.XmlDocument();
            System.IO.StringReader m_str_reader = new System.IO.StringReader(_xml_str);
            doc_xml.Load(m_str_reader);
            System.Xml.XmlNode main_node = doc_xml.GetElementsByTagName(xml_class_name)[0];
            if (main_node == null)
                return;

            for (int i = 0; i < main_node.ChildNodes.Count; i++)
            {
                System.Xml.XmlElement cur_elem = (System.Xml.XmlElement)main_node.ChildNodes[i];
                if (cur_elem.Name == "in_enabled_chapters")
                    in_enabled_chapters.Add(new EnRFoivCharterType(cur_elem.InnerText.Trim()));
                if (cur_elem.Name == "out_enabled_chapters")
                    out_enabled_chapters.Add(new EnRFoivCharterType(cur_elem.InnerText.Trim()));
            }

        }

        /// <summary>
        /// Writes one element per code, each preceded by CRLF and passed through
        /// xml_utils.str_to_xml; e.g. in list [sz] and out list [tz] give the root tag, then
        /// &lt;in_enabled_chapters&gt;sz&lt;/in_enabled_chapters&gt; and
        /// &lt;out_enabled_chapters&gt;tz&lt;/out_enabled_chapters&gt; on separate lines.
        /// </summary>
        public string get_xml()
        {
            string m_xml = "<" + xml_class_name + ">" + "\r\n ";

            for (int i = 0; i < in_enabled_chapters.Count; i++)
            {
                m_xml += "\r\n";
                m_xml += "<in_enabled_chapters>";
                m_xml += xml_utils.str_to_xml(in_enabled_chapters[i].val);
                m_xml += "</in_enabled_chapters>";
            }
            for (int i = 0; i < out_enabled_chapters.Count; i++)
            {
                m_xml += "\r\n";
                m_xml += "<out_enabled_chapters>";
                m_xml += xml_utils.str_to_xml(out_enabled_chapters[i].val);
                m_xml += "</out_enabled_chapters>";
            }

            m_xml += "</" + xml_class_name + ">" + "\r\n";

            return m_xml;
        }

        /// <summary>
        /// Loads get_xml into a temporary document and imports its root into related_doc, so the
        /// returned node belongs to that document but is not yet attached to any parent.
        /// </summary>
        public System.Xml.XmlNode get_xml_elem(System.Xml.XmlDocument related_doc)
        {
            System.Xml.XmlDocument doc_xml = new System.Xml.XmlDocument();
            System.IO.StringReader m_str_reader = new System.IO.StringReader(get_xml());
            doc_xml.Load(m_str_reader);
            return related_doc.ImportNode(doc_xml.DocumentElement, true);
        }
    };
}
