/*
 * Decides whether an input file is accepted, based on six per-kind enable flags, and extracts a
 * form code from it. The flags are stored as a small XML fragment by get_xml and read back by
 * load_from_xml or load_from_xml_new. check_input_file and check_input_file1 work out a file's
 * kind from its first bytes and first non-blank line. For plain XML they also collect referenced
 * attachment files and record each attachment's source document in a dictionary.
 * get_source_doc_for reads that dictionary and clear_rt_data empties it, so entries build up
 * across checks until it is cleared.
 */
using System;
using System.Text;

using System.IO;
using System.Xml;
using System.Globalization;

using System.Collections.Generic;

namespace ixvobex
{
    /// <summary>
    /// Holds the enable flags and the attachment-to-source map, and overrides check_input_file from
    /// RFileInputChecker. check_input_file1 is an alternative that reads the file through one open
    /// stream instead of reopening it by path.
    /// </summary>
    public class RCOpFlags : RFileInputChecker
    {
        /// <summary>
        /// Each flag enables one input kind: RAR or ARJ archive, the XML or text variants with the
        /// "ИЭС" markers, or other XML or text. A file is accepted only if the kind detected for it
        /// has its flag set.
        /// </summary>
        public bool arch_flag_RAR;
        public bool arch_flag_ARJ;
        public bool ies_xml_flag;
        public bool ies_txt_flag;
        public bool xml_flag;
        public bool txt_flag;

        /// <summary>
        /// Maps the full path of each attachment found through an "ИнфФайл" element to the full
        /// path of the XML that referenced it. The check methods fill it, get_source_doc_for reads
        /// it, and clear_rt_data empties it.
        /// </summary>
        protected Dictionary<string, string> xml_to_att_dictionary = new Dictionary<string, string>();

        public      RCOpFlags()
        {
        }

        /// <summary>
        /// Copies only the six flags. The new instance gets its own empty dictionary from the field
        /// initializer, so attachment mappings are not carried over.
        /// </summary>
        public RCOpFlags(RCOpFlags _other)
        {
            arch_flag_RAR = _other.arch_flag_RAR;
            arch_flag_ARJ = _other.arch_flag_ARJ;
            ies_xml_flag = _other.ies_xml_flag;
            ies_txt_flag = _other.ies_txt_flag;
            xml_flag = _other.xml_flag;
            txt_flag = _other.txt_flag;
        }

        /// <summary>
        /// Succeeds when at least one of the six flags is set. With all six false it returns false
        /// and puts a fixed message in err.
        /// </summary>
        public bool check_validation(out string err)
        {
            err = "";
            if (arch_flag_RAR | arch_flag_ARJ | ies_txt_flag | ies_xml_flag | xml_flag | txt_flag)
                return true;
            err = ("Хотя бы один из типов входных файлов должен быть отмечен!");
            return false;
        }

        public void trace_dump(string notes = "")
        {
        }

        /// <summary>
        /// Reads the flags from the first "RCOpFlags" element found anywhere in the document. Child
        /// elements with other names are ignored, and a flag with no matching child keeps its
        /// current value.
        /// </summary>
        public void load_from_xml(string full_xml, string rule_name = "")
        {
            XmlDocument doc = new XmlDocument();

            StringReader sr = new StringReader(full_xml);
            doc.Load(sr);

            // XmlNodeList returns null for an index past its end, so a document without
            // "RCOpFlags" makes the method return with every flag unchanged.
            XmlNode root = doc.GetElementsByTagName("RCOpFlags")[0];

            if (root == null)
                return;

            XmlElement elem = null;

            for (int i = 0; i < root.ChildNodes.Count; i++)
            {
                elem = (XmlElement)root.ChildNodes[i];

                // A flag becomes true only on the exact text "True", which is what bool.ToString
                // writes in get_xml. Any other text, such as "true" or " True", sets it false.
                if (elem.Name == "arch_flag_RAR")
                    arch_flag_RAR = (elem.InnerText == "True");

                if (elem.Name == "arch_flag_ARJ")
                    arch_flag_ARJ = (elem.InnerText == "True");

                if (elem.Name == "ies_xml_flag")
                    ies_xml_flag = (elem.InnerText == "True");

                if (elem.Name == "ies_txt_flag")
                    ies_txt_flag = (elem.InnerText == "True");

                if (elem.Name == "xml_flag")
                    xml_flag = (elem.InnerText == "True");

                if (elem.Name == "txt_flag")
                    txt_flag = (elem.InnerText == "True");
            }
        }

        /// <summary>
        /// Same as load_from_xml, except the value is the trimmed first child when that child is a
        /// text node. So "\n True \n" still reads as true, while an empty element, or one whose
        /// first child is not text, reads as false.
        /// </summary>
        public void load_from_xml_new(string full_xml, string rule_name = "")
        {
            XmlDocument doc = new XmlDocument();

            StringReader sr = new StringReader(full_xml);
            doc.Load(sr);

            XmlNode root = doc.GetElementsByTagName("RCOpFlags")[0];

            if (root == null)
                return;

           XmlElement elem = null;

            for (int i = 0; i < root.ChildNodes.Count; i++)
            {
                elem = (XmlElement)root.ChildNodes[i];
                string value = "";

                // Unlike InnerText, only the first child node is used here. Text split across
                // several nodes, or nested inside child elements, is not joined.
                if (elem.HasChildNodes && elem.ChildNodes[0].NodeType == XmlNodeType.Text)
                {
                    value = elem.ChildNodes[0].Value.Trim();
                }


                    if (elem.Name == "arch_flag_RAR")
                    arch_flag_RAR = (value == "True");

                if (elem.Name == "arch_flag_ARJ")
                    arch_flag_ARJ = (value == "True");

                if (elem.Name == "ies_xml_flag")
                    ies_xml_flag = (value == "True");

                if (elem.Name == "ies_txt_flag")
                    ies_txt_flag = (value == "True");

                if (elem.Name == "xml_flag")
                    xml_flag = (value == "True");

                if (elem.Name == "txt_flag")
                    txt_flag = (value == "True");
            }
        }

        /// <summary>
        /// Writes every flag with bool.ToString ("True" or "False"), one element per line with CRLF
        /// endings. Feeding the result to load_from_xml restores the same six values. No escaping
        /// is needed because only boolean text is written.
        /// </summary>
        public string get_xml()
        {
            string ret_xml = 	"<RCOpFlags>\r\n" +
									"<arch_flag_RAR>" + arch_flag_RAR.ToString() + "</arch_flag_RAR>\r\n" +
									"<arch_flag_ARJ>" + arch_flag_ARJ.ToString() + "</arch_flag_ARJ>\r\n" +
									"<ies_xml_flag>" + ies_xml_flag.ToString() + "</ies_xml_flag>\r\n" +
									"<ies_txt_flag>" + ies_txt_flag.ToString() + "</ies_txt_flag>\r\n" +
									"<xml_flag>" + xml_flag.ToString() + "</xml_flag>\r\n" +
									"<txt_flag>" + txt_flag.ToString() + "</txt_flag>\r\n" +
								"</RCOpFlags>\r\n";
            return ret_xml;
        }


        /// <summary>
        /// Finds the form code of an input file and reports whether it is a "ТКвит" XML. It returns
        /// true only when a non-empty form code was found. is_xml_kvit can be true while the method
        /// returns false, so callers must check it separately. Archive and "ИЭС" text kinds are not
        /// handled here.
        /// </summary>
        public bool get_mpso_params(string full_f_path, out string form_code, out bool is_xml_kvit)
         {
            is_xml_kvit = false;
            form_code = "";
            // With none of the three kinds this method handles enabled, it returns false before
            // touching the file.
            if (xml_flag == false && ies_xml_flag == false && txt_flag == false)
                return false;

            
            FileStream f = File.OpenRead(full_f_path);
            f.Seek(0, SeekOrigin.Begin);
            StreamReader sr = new StreamReader(f);

            // Only the first non-blank line decides: XML if it begins with "<?xml version",
            // otherwise text. A file made only of blank lines is treated as text.
            bool is_xml = false;

            // Иногда в эс могут быть восьмирички - в самом начале...
            while (is_xml == false)
            {
                string xml_line = sr.ReadLine();
                if (xml_line == null)
                    break;
                xml_line = xml_line.Trim();
                if (xml_line != "")
                {
                    // IndexOf(...) != 0 means the marker is missing or not at the start. "abc
                    // <?xml version" therefore counts as text, not XML.
                    if (xml_line.IndexOf("<?xml version") != 0)
                    {
                        break;
                    }
                    else
                    {
                        is_xml = true;
                        break;
                    }
                }
            }
            // The stream is closed here because both branches below reopen the file by path.
            f.Close();
			
            if (!is_xml)
            {
                if(txt_flag)
              {
                    try
                    {

                        // Decodes the text with code page 866. Any failure, such as a missing code
                        // page or an unreadable file, lands in the empty catches below and leaves
                        // form_code as it was.
                        string[] lines = File.ReadAllLines(full_f_path,Encoding.GetEncoding(866)); 
                        List<string> rec_v = new List<string>();
                        bool is_good_rec = false;
                        for (int i = 0; i < lines.Length; ++i)
                        {
                            string rec = lines[i];

                            // Collects the lines from the first line starting with "BEGIN_FORM
                            // OED" up to and including the next line starting with "END_FORM OED".
                            // Lines before the block are skipped.
                            if (rec.StartsWith("BEGIN_FORM OED"))
                                is_good_rec = true;
                            if (is_good_rec)
                                rec_v.Add(rec);
                            // Only the first complete block is scanned: the break after scanning
                            // it stops the outer loop.
                            if (rec.StartsWith("END_FORM OED") & is_good_rec)
                            {
                                for (int j = 0; j < rec_v.Count; ++j)
                                {
                                    string st = rec_v[j];

                                    // Takes the value after the first comma and drops its first
                                    // and last characters, which are the quotes. For example,
                                    // "OKUD", "X12" gives " "X12"", then ""X12"" after Trim, then
                                    // X12. If the block has several "OKUD" lines, the last one
                                    // wins.
                                    if (st.StartsWith("\"OKUD\","))
                                    {
                                        st = st.Substring(st.IndexOf(',') + 1);
                                        st = st.Trim();
                                        st = st.Substring(1, st.Length - 2);
                                        form_code = st;
                                    }


                                    if (st.StartsWith("\"DTMO\","))
                                    {
                                        st = st.Substring(st.IndexOf(',') + 1);
                                        st = st.Trim();
                                        st = st.Substring(1, st.Length - 2);
                                    }
                                }
                                break;
                            }
                        }

                     }
                        catch (System.SystemException)
                    {
                    }
                    catch (System.Exception)
                    {
                    }
                    
                    // In the text path the result depends only on whether an "OKUD" value was
                    // found.
                    if (form_code != "")
                        return true;
                    else
                        return false;
                }
                // A non-XML file with txt_flag off yields false.
                return false;
            }
            else
            {
                // XML 
                if (is_xml)
                {
                   try
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.Load(full_f_path);

                        // The checks run in this order. First, an "ЭС" element anywhere, whose
                        // "Содержит" attribute names one of the four "ИЭС" spellings, supplies
                        // "КодЭС". Second, a root named with one of those spellings supplies the
                        // code from the first "РеквОЭС" element. Third, a "ТКвит" root only sets
                        // is_xml_kvit. Finally, any other root supplies its own form-code
                        // attribute.
                        XmlNodeList el = doc.GetElementsByTagName("ЭС");
                        
                        if (el.Count > 0)
                        {
                            // If "ЭС" exists, none of the later branches run, even when its
                            // "Содержит" value is not one of the four spellings.
                            string esDoc = el[0].Attributes["Содержит"].Value;
                            if ((esDoc == "ИЭС1" || esDoc == "иэс1" || esDoc == "ИЭС2" || esDoc == "иэс2")
                                && el[0].Attributes["КодЭС"] != null)
                                form_code = el[0].Attributes["КодЭС"].Value;
                        }
                        else if (doc.DocumentElement.Name == "ИЭС1" || doc.DocumentElement.Name == "иэс1" ||
                            doc.DocumentElement.Name == "ИЭС2" || doc.DocumentElement.Name == "иэс2")
                        {
                            // Only the first "РеквОЭС" element is consulted.
                            XmlNodeList el1 = doc.GetElementsByTagName("РеквОЭС");
                            if (el1 != null)
                            {
                                // The three spellings of the form-code attribute are tried in a
                                // fixed order, and the first one present is used. The
                                // root-attribute branch below follows the same order.
                                if (el1[0].Attributes["КодФормы"] != null)
                                    form_code = el1[0].Attributes["КодФормы"].Value;
                                else if (el1[0].Attributes["Кодформы"] != null)
                                    form_code = el1[0].Attributes["Кодформы"].Value;
                                else if (el1[0].Attributes["кодформы"] != null)
                                    form_code = el1[0].Attributes["кодформы"].Value;
                            }
                        }

                        else
                        if (doc.DocumentElement.Name == "ТКвит")
                            is_xml_kvit = true;
                        else
                        if (doc.DocumentElement.Attributes["КодФормы"] != null)
                            form_code = doc.DocumentElement.Attributes["КодФормы"].Value;
                        else if (doc.DocumentElement.Attributes["Кодформы"] != null)
                            form_code = doc.DocumentElement.Attributes["Кодформы"].Value;
                        else if (doc.DocumentElement.Attributes["кодформы"] != null)
                            form_code = doc.DocumentElement.Attributes["кодформы"].Value;
                    }
                    catch (System.SystemException)
                    {
                    }
                    catch (System.Exception)
                    {
                    }
                    
                }
                
            }

            // A parse error caught above leaves form_code empty, so the method returns false.
            if (form_code != "")
                return true;
            else
                return false;
        }
        /// <summary>
        /// Classifies the file as an archive, "ИЭС" XML, plain XML, "ИЭС" text or other text, then
        /// accepts it if that kind's flag is set. For accepted plain XML with xml_flag set, it also
        /// appends attachment paths to attached_files, which the caller must supply non-null, and
        /// records them in xml_to_att_dictionary.
        /// </summary>
        public override bool check_input_file(/*IN*/ string full_f_path,/*OUT */ List<string> attached_files)
        {
            bool res = false;

            // XML
            bool is_xml_valid = false;

            // ИЭС XML
            bool is_ies_xml_valid = false;

            // ЭА     
            bool is_arj = false;
            bool is_rar = false;

            // ИЭС TXT
            bool is_txt_ies_ok = false;

            // XML в TXT
            bool is_xml_to_txt = false;

            FileStream f = File.OpenRead(full_f_path);
            BinaryReader br = new BinaryReader(f);

            // Reads up to 7 bytes, fewer for a shorter file. RAR needs all 7 to match the "Rar!"
            // signature, while ARJ needs only the first two bytes.
            byte[] data = br.ReadBytes(7);

            // Пустой файл
            if (data.Length == 0)
            {
                // An empty file is rejected whatever flags are set.
                f.Close();
                return false;
            }

            // Архивы
            // Формат RAR
            if (data.Length >= 7 && 
                data[0] == 'R' & 
                data[1] == 'a' & 
                data[2] == 'r' &
                data[3] == '!' & 
                data[4] == 0x1A &
                data[5] == 7 &
                data[6] == 0)
                is_rar = true;

            // Формат ARJ
            if (data.Length >= 2 && data[0] == 0x60 && data[1] == 0xEA)
                is_arj = true;

            // Архивы
            if (is_arj |
                is_rar)
            {
                // Archives are decided from their signature alone. Their contents are not read.
                f.Close();
            }
            else  // Если это не архив, проверяем XML
            {

                // Пробежимся по смещению
                f.Seek(0, SeekOrigin.Begin);

                // The reader starts from offset 0, so the signature bytes read above are part of
                // the first line.
                StreamReader sr = new StreamReader(f);

                bool is_xml = false;

                // Иногда в эс могут быть восьмирички - в самом начале...
                // шестнадцатеричное число, которое явно не xml, файл txt
                while (is_xml == false)
                {
                    // The first non-blank line picks exactly one kind. XML needs "<?xml version"
                    // at its start. Otherwise "ИЭС" anywhere in the line means "ИЭС" text, and
                    // anything else is other text.
                    String xml_line = sr.ReadLine();
                    if (xml_line == null)
                        break;

                    xml_line = xml_line.Trim();
                    if (xml_line != "")
                    {
                        if (xml_line.IndexOf("<?xml version") != 0)
                        {
                            // For example, a first line "ИЭС2 header" sets is_txt_ies_ok, and that
                            // file is accepted only when ies_txt_flag is set.
                            if (xml_line.IndexOf("ИЭС") != -1)
                            {
                                is_txt_ies_ok = true;
                                break;
                            }
                            else
                            {
                                is_xml_to_txt = true;
                                break;
                            }
                        }
                        else
                        {
                            is_xml = true;
                            break;
                        }
                    }
                } //while xml не найден

                // Closed here because the XML is reloaded by path below. check_input_file1 reuses
                // this stream instead.
                f.Close();

                if (is_xml)
                {
                    try
                    {
                        XmlDocument doc = new XmlDocument();
                        // A load failure goes to the catches below with no kind set, so an
                        // unparsable XML file is rejected.
                        doc.Load(full_f_path);

                        // A root named with one of the four "ИЭС" spellings, or "ТКвит", marks the
                        // file as "ИЭС" XML.
                        if (doc.DocumentElement.Name == "ИЭС1" || doc.DocumentElement.Name == "иэс1" ||
                            doc.DocumentElement.Name == "ИЭС2" || doc.DocumentElement.Name == "иэс2" ||
                            doc.DocumentElement.Name == "ТКвит")
                             is_ies_xml_valid = true;

                        // Only the first "ЭС" element counts, and only when it has a "Содержит"
                        // attribute naming one of the four "ИЭС" spellings.
                        XmlNodeList el = doc.GetElementsByTagName("ЭС");

                        if (el.Count > 0 && el[0].Attributes["Содержит"] != null)
                        {
                            string esDoc = el[0].Attributes["Содержит"].Value;
                            if (esDoc == "ИЭС1" || esDoc == "иэс1" || esDoc == "ИЭС2" || esDoc == "иэс2")
                                is_ies_xml_valid = true;
                        }
                        

                        // Если это ИЭС XML, дополнительных файлов быть не должно
                        if (is_ies_xml_valid == false)
                        {
                            // Any XML that is not "ИЭС" XML is plain XML. Attachments are looked
                            // up for this kind only.
                            is_xml_valid = true;

                            // Если включен флаг обработки нескольких документов, 
                            // ищем ИнфФайл
                            if (xml_flag)
                            {

                                // Streams the file a second time and handles every "ИнфФайл"
                                // element at any depth, not just the first.
                                using (XmlReader reader = XmlReader.Create(full_f_path))
                                {
                                    while (reader.Read())
                                    {
                                        if (
                                            reader.NodeType == XmlNodeType.Element &&
                                            String.Compare(reader.Name, "ИнфФайл", StringComparison.InvariantCulture) == 0)
                                        {
                                            string attached_fname = reader.GetAttribute("ИмяФайла");
                                            long attached_length = -1;
                                            // An entry is used only if "ИмяФайла" is non-empty and
                                            // "КолБайт" parses under NumberStyles.None. That means
                                            // digits only, with no sign, spaces or separators, so
                                            // "12 345" or "-1" skip the entry silently.
                                            if (string.IsNullOrEmpty(attached_fname) == false &&
                                                long.TryParse(reader.GetAttribute("КолБайт"),
                                                 NumberStyles.None, CultureInfo.InvariantCulture, out attached_length))
                                            {
                                                // Полный путь к вложенному документу
                                                string attached_dir = Path.GetDirectoryName(full_f_path);
                                                // Path.Combine returns the second path unchanged
                                                // when it is rooted, so an absolute "ИмяФайла"
                                                // replaces the directory. The is_in_folder check
                                                // below catches that case and ".." segments.
                                                string attached_file = Path.Combine(attached_dir, attached_fname);

                                                //  Обычный XML, ищем вложения в той же папке, что и сам файл
                                                if (is_in_folder(attached_dir, attached_file) &&
                                                    base_utils.waitable_file_exists(attached_file))
                                                {
                                                    // The same attachment named twice is added to the
                                                    // list twice. In the map, a later referencing XML
                                                    // overwrites the earlier source.
                                                    attached_files.Add(attached_file);
                                                    xml_to_att_dictionary[attached_file] = full_f_path;
                                                } else
                                                {
                                                    // A missing attachment, or one that resolves outside
                                                    // the XML's folder, is logged as a warning only. The
                                                    // XML itself is still accepted.
                                                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Для файла " + Path.GetFileName(full_f_path) + 
                                                        " не найден прикрепленный " + attached_fname, "").log();
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (System.SystemException se)
                    {
                  // An exception thrown after is_xml_valid is set, for example partway through the
                  // attachment scan, still leaves the file accepted, together with the attachments
                  // gathered before the failure.
                  new REventTraceDisk("RCOPFlags,e1 exception =" + se.Message + " Full_text " + se.ToString());
                    }
                    catch (System.Exception e3)
                    {
                  new REventTraceDisk("RCOPFlags,e2 exception =" + e3.Message + " Full_text " + e3.ToString());
                    }
                }
            }

            // Each detected kind is paired with its own flag, and any match accepts the file. For
            // example, an ARJ file with only arch_flag_RAR set is rejected.
            if (is_arj && arch_flag_ARJ)
                res = true;

            if (is_rar && arch_flag_RAR)
                res = true;

            if (is_txt_ies_ok && ies_txt_flag)
                res = true;

            if (is_xml_to_txt && txt_flag)
                res = true;

            if (is_xml_valid && xml_flag)
                res = true;

            if (is_ies_xml_valid && ies_xml_flag)
                res = true;

            return res;
        }

        /// <summary>
        /// Same logic and result as check_input_file, but the XML is parsed from the already open
        /// stream, rewound for each pass, instead of being reopened by path.
        /// </summary>
        public bool check_input_file1(/*IN*/ string full_f_path,/*OUT */ List<string> attached_files)
        {
            bool res = false;

            // XML
            bool is_xml_valid = false;

            // ИЭС XML
            bool is_ies_xml_valid = false;

            // ЭА     
            bool is_arj = false;
            bool is_rar = false;

            // ИЭС TXT
            bool is_txt_ies_ok = false;

            // XML в TXT
            bool is_xml_to_txt = false;

            FileStream f = File.OpenRead(full_f_path);
            BinaryReader br = new BinaryReader(f);

            byte[] data = br.ReadBytes(7);

            // Пустой файл
            if (data.Length == 0)
            {
                f.Close();
                return false;
            }

            // Архивы
            // Формат RAR
            if (data.Length >= 7 && 
                data[0] == 'R' & 
                data[1] == 'a' & 
                data[2] == 'r' &
                data[3] == '!' & 
                data[4] == 0x1A &
                data[5] == 7 &
                data[6] == 0)
                is_rar = true;

            // Формат ARJ
            if (data.Length >= 2 && data[0] == 0x60 && data[1] == 0xEA)
                is_arj = true;


            // Архивы
            if (is_arj |
                is_rar)
            {
                f.Close();
                // Set to null so the final close before returning skips the stream.
                f = null;
            }

            else  // Если это не архив, проверяем XML
            {

                // Пробежимся по смещению
                f.Seek(0, SeekOrigin.Begin);

                StreamReader sr = new StreamReader(f);

                bool is_xml = false;

                // Иногда в эс могут быть восьмирички - в самом начале...
                // шестнадцатеричное число, которое явно не xml, файл txt
                while (is_xml == false)
                {
                    String xml_line = sr.ReadLine();
                    if (xml_line == null)
                        break;

                    xml_line = xml_line.Trim();
                    if (xml_line != "")
                    {
                        if (xml_line.IndexOf("<?xml version") != 0)
                        {
                            if (xml_line.IndexOf("ИЭС") != -1)
                            {
                                is_txt_ies_ok = true;
                                break;
                            }
                            else
                            {
                                is_xml_to_txt = true;
                                break;
                            }
                        }
                        else
                        {
                            is_xml = true;
                            break;
                        }
                    }
                } //while xml не найден


                // StreamReader reads ahead in blocks, so after ReadLine the stream position is
                // past the first line. Rewinding here lets XmlDocument read from the beginning.
                f.Seek(0, SeekOrigin.Begin);

                if (is_xml)
                {
                    try
                    {
                        XmlDocument doc = new XmlDocument();
                        // A parse failure goes to the catches, and finally closes the stream.
                        doc.Load(f);

                        if (doc.DocumentElement.Name == "ИЭС1" || doc.DocumentElement.Name == "иэс1" ||
                            doc.DocumentElement.Name == "ИЭС2" || doc.DocumentElement.Name == "иэс2" ||
                            doc.DocumentElement.Name == "ТКвит")
                             is_ies_xml_valid = true;

                        XmlNodeList el = doc.GetElementsByTagName("ЭС");

                        if (el.Count > 0 && el[0].Attributes["Содержит"] != null)
                        {
                            string esDoc = el[0].Attributes["Содержит"].Value;
                            if (esDoc == "ИЭС1" || esDoc == "иэс1" || esDoc == "ИЭС2" || esDoc == "иэс2")
                                is_ies_xml_valid = true;
                        }

                        // Если это ИЭС XML, дополнительных файлов быть не должно
                        if (is_ies_xml_valid == false)
                        {
                            // Пробежимся по смещению
                            f.Seek(0, SeekOrigin.Begin);

                            is_xml_valid = true;

                            // Если включен флаг обработки нескольких документов, 
                            // ищем ИнфФайл
                            if (xml_flag)
                            {

                                // The stream was rewound just above because XmlDocument.Load had
                                // read it to the end.
                                using (XmlReader reader = XmlReader.Create(f))
                                {
                                    while (reader.Read())
                                    {
                                        if (
                                            reader.NodeType == XmlNodeType.Element &&
                                            String.Compare(reader.Name, "ИнфФайл", StringComparison.InvariantCulture) == 0)
                                        {
                                            string attached_fname = reader.GetAttribute("ИмяФайла");
                                            long attached_length = -1;
                                            if (string.IsNullOrEmpty(attached_fname) == false &&
                                                long.TryParse(reader.GetAttribute("КолБайт"),
                                                 NumberStyles.None, CultureInfo.InvariantCulture, out attached_length))
                                            {
                                                // Полный путь к вложенному документу
                                                string attached_dir = Path.GetDirectoryName(full_f_path);
                                                string attached_file = Path.Combine(attached_dir, attached_fname);

                                                //  Обычный XML, ищем вложения в той же папке, что и сам файл
                                                if (is_in_folder(attached_dir, attached_file) &&
                                                    base_utils.waitable_file_exists(attached_file))
                                                {
                                                    attached_files.Add(attached_file);
                                                    xml_to_att_dictionary[attached_file] = full_f_path;
                                                } else
                                                {
                                                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Для файла " + Path.GetFileName(full_f_path) + 
                                                        " не найден прикрепленный " + attached_fname, "").log();
                                                }
                                            }
                                        }
                                    }
                                }
                            } //if (xml_flag)
                        } //if (is_ies_xml_valid == false)

                    }
                    catch (System.SystemException se)
                    {
                  new REventTraceDisk("RCOPFlags,e1 exception =" + se.Message + " Full_text " + se.ToString());
                    }
                    catch (System.Exception e3)
                    {
                  new REventTraceDisk("RCOPFlags,e2 exception =" + e3.Message + " Full_text " + e3.ToString());
                    }
                    finally
                    {
                        // Closes the stream on every exit from the XML path and nulls it so the
                        // check before returning is skipped.
                        if (f != null)
                        {
                            f.Close();
                            f = null;
                        }
                    }
                } //if (is_xml)

            } //else  // Если это не архив, проверяем XML


            if (is_arj && arch_flag_ARJ)
                res = true;

            if (is_rar && arch_flag_RAR)
                res = true;

            if (is_txt_ies_ok && ies_txt_flag)
                res = true;

            if (is_xml_to_txt && txt_flag)
                res = true;

            if (is_xml_valid && xml_flag)
                res = true;

            if (is_ies_xml_valid && ies_xml_flag)
                res = true;
            // Closes the stream in the only case still holding it: a file that is neither an
            // archive nor XML.
            if (f != null)
            {
                f.Close();
                f = null;
            }

            return res;
        }

        /// <summary>
        /// Returns true when file_path, after resolving "." and "..", lies under folder. Example:
        /// folder "C:\in" and file "C:\in\..\out\a.xml" resolve to "C:\out\a.xml", which does not
        /// start with "C:\in\", so the result is false.
        /// </summary>
        private static bool is_in_folder(string folder, string file_path)
        {
            // A null or empty folder means the current directory.
            string base_dir = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            // The trailing separator stops sibling folders from matching. Without it, "C:\in"
            // would be a prefix of "C:\inbox\a.xml".
            if (!base_dir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                base_dir += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(base_dir, file_path));
            // The comparison ignores case, so "C:\IN\a.xml" counts as inside "C:\in\".
            return full.StartsWith(base_dir, StringComparison.OrdinalIgnoreCase);
        }

        public void clear_rt_data()
        {
            // Removes all mappings gathered by earlier check_input_file or check_input_file1
            // calls. After this, get_source_doc_for returns every path unchanged.
            xml_to_att_dictionary.Clear();
        }

        /// <summary>
        /// Returns the XML that referenced the given attachment, or the path itself when it is not
        /// a recorded attachment. Keys match exactly and case-sensitively, so a path spelled
        /// differently from the one recorded is returned unchanged.
        /// </summary>
        public string get_source_doc_for(string _in)
        {
            if (xml_to_att_dictionary.ContainsKey(_in)) 
                return xml_to_att_dictionary[_in];
            else
                return _in;
        }
    }
}
