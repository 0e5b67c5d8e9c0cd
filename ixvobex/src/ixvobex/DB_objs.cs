/*
 * Defines three types tied to the program's database and main window. RCFormTag holds one row of
 * s_tags: an id, a name, an okud, display-only add_info XML and an optional array of
 * RCFormTagCalendarInfo rules. It can be built from a database reader, an exported XML node,
 * another instance or a bare okud, and it writes itself back as XML or as an INSERT. It hands
 * notification and missed-data searches to each of its rules in turn. RCFts1459Config carries
 * backup directory paths and flags in an XML string, with getters that choose between DT and SF
 * variants. RCIntTr runs a half-second polling thread that reloads shared data under a lock,
 * watches the service's timestamp and asks the main form to redraw.
 */
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;


namespace ixvobex
{
    // ==============================================================
    //
    //         БД.  Класс  RCFormTag
    //
    // ==============================================================


    public class RCFormTag
    {
        /// <summary>
        /// Element name that export_out gives the root of each exported form.
        /// </summary>
        public static string xml_class_name = "RCFormTag";

        /// <summary>
        /// Null means the form has no calendar rules. set_cal_infos and the XML constructor store
        /// null rather than an empty array. The reader constructor stores whatever read_from_db_str
        /// returns, so get_cal_info, need_notify and get_missed_data still check Length as well as
        /// null.
        /// </summary>
        protected RCFormTagCalendarInfo[] cal_info = null; // информация о циклических уведомлениях

        /// <summary>
        /// -1 is what the okud-only constructor leaves. set_id or a reader/XML constructor supplies
        /// a real tag_id, and export_out and save_to_db_import write whatever value is here.
        /// </summary>
        protected int id = -1;            // код формы 
        protected string name = "";       // название формы.   - тоже что и okud  
        protected string okud = "";       // код ОКУД.  5001006    5001004  

        // --------------------------------------------------------------
        // доп.инфо. XML , получается при чтении из БД
        // --------------------------------------------------------------
        protected string add_info_xml = "";  // доп.информация, чисто для вывода на экран. 

        /// <summary>
        /// Builds a tag from a row that must expose tag_id, tag_name, okud, add_info and cal_info
        /// columns. Only add_info and cal_info are checked for DBNull. The "as string" reads turn a
        /// DBNull name or okud into null rather than "".
        /// </summary>
        public RCFormTag(NpgsqlDataReader reader)
        {
            // The unboxing cast needs a non-null integer column; a DBNull value makes it throw
            // InvalidCastException.
            id = (int)reader["tag_id"];
            name = reader["tag_name"] as string;
            okud = reader["okud"] as string;

            if (reader["add_info"] != DBNull.Value)
            {
                add_info_xml = reader["add_info"] as string;
            }

            // The cal_info column holds the form produced by save_to_db_import: the
            // <RCFormTagCalendars> document from get_root_cal_info_xml, passed through
            // SQLStrTob64. Here it goes back through SQLb64ToStr and is then parsed into an array
            // by read_from_db_str.
            if (reader["cal_info"] != DBNull.Value)
            {
                string base64_xml = reader["cal_info"] as string;
                // An empty column or an empty decoded result skips parsing and leaves cal_info
                // null, the same state as a form with no rules.
                if (base64_xml != "")
                {
                    base64_xml = sql_utils.SQLb64ToStr(base64_xml);
                    if (base64_xml != "")
                    {
                        cal_info = RCFormTagCalendarInfo.read_from_db_str(base64_xml);

                    }
                }
            }


        }

        /// <summary>
        /// Copies every field. Array.Copy copies element references, so the new array is separate
        /// but holds the same RCFormTagCalendarInfo objects as the source. A change to one rule
        /// object is therefore seen by both tags, unlike set_cal_infos, which builds new rule
        /// instances.
        /// </summary>
        public RCFormTag(RCFormTag other)
        {
            id = other.id;
            name = other.name;
            okud = other.okud;
            add_info_xml = other.add_info_xml;   // - доп.инфо- тупо переносим

            if (other.cal_info != null)
            {
                cal_info = new RCFormTagCalendarInfo[other.cal_info.Length];
                Array.Copy(other.cal_info, cal_info, other.cal_info.Length);
            }
            else
            {
                cal_info = null;
            }



        }


        /// <summary>
        /// Builds an unsaved tag from an okud alone. The name starts equal to the okud, and there
        /// are no rules or add_info.
        /// </summary>
        public RCFormTag(string new_okud)
        {
            id = -1;
            name = new_okud;
            okud = new_okud;

            add_info_xml = "";
            cal_info = null;
        }

        // --------------------------------------------------------------
        // Для окон, редактиующих данные
        // --------------------------------------------------------------
        public void set_id(int _new_id)
        {
            // Replaces the id that export_out and save_to_db_import will later write.
            id = _new_id;
        }
        // --------------------------------------------------------------
        public int get_id()
        {
            return id;
        }


        // --------------------------------------------------------------
        public string get_name()
        {
            return name;
        }


        // --------------------------------------------------------------
        public string get_okud()
        {
            return okud;
        }



        // --------------------------------------------------------------
        // Доп.информация, XML, для просмотра/вывода на экран.
        // --------------------------------------------------------------
        public string get_add_info()
        {
            return add_info_xml;
        }

        /// <summary>
        /// Replaces the display XML that export_out and save_to_db_import write. It is not parsed
        /// here.
        /// </summary>
        public void set_add_info(string _v)
        {
            add_info_xml = _v;
        }

        // --------------------------------------------------------------
        // Для окон, редактиующих данные
        // --------------------------------------------------------------
        public void set_new_name(string _n)
        {
            // Changes only the in-memory name; nothing is written until save_to_db_import or
            // export_out runs.
            name = _n;
        }

        public void set_new_okud(string _okud)
        {
            okud = _okud;
        }

        // --------------------------------------------------------------
        // Чтение из XML
        // Старт экспорта/импорта данных формы.  Смарт-формат
        // --------------------------------------------------------------
        public RCFormTag(XmlNode node_in)
        {
            // Reads the id attribute first. A missing attribute makes .Value throw
            // NullReferenceException, and non-numeric text makes int.Parse throw FormatException.
            // The string fields start as "" so that any child element that is absent leaves them
            // empty.
            id = int.Parse(node_in.Attributes["id"].Value);
            add_info_xml = "";

            name = "";
            okud = "";

            // Collects every cal_info child in document order, because export_out writes one such
            // element per rule.
            List<RCFormTagCalendarInfo> calendars = new List<RCFormTagCalendarInfo>();

            // - разберем по кусочкам. В т.ч. сами строковые данные - окажутся zip-сжатыми 
            for (int i = 0; i < node_in.ChildNodes.Count; i++)
            {
                // Children are matched by exact name, and unknown names are ignored. If an element
                // repeats, the last one wins for tag_name, tag_val and add_info. Note that the
                // okud arrives under the name tag_val.
                if (node_in.ChildNodes[i].Name == "tag_name")
                {
                    name = sql_utils.SQLb64ToStr(node_in.ChildNodes[i].InnerXml);
                }
                if (node_in.ChildNodes[i].Name == "tag_val")
                {
                    okud = sql_utils.SQLb64ToStr(node_in.ChildNodes[i].InnerXml);
                }

                if (node_in.ChildNodes[i].Name == "add_info")
                {
                    add_info_xml = sql_utils.SQLb64ToStr(node_in.ChildNodes[i].InnerXml);
                }


                if (node_in.ChildNodes[i].Name == "cal_info")
                {
                    // Each element holds one rule's pack_to_xml output after decoding, and
                    // RCFormTagCalendarInfo's string constructor parses it.
                    calendars.Add(new RCFormTagCalendarInfo(sql_utils.SQLb64ToStr(node_in.ChildNodes[i].InnerXml)));
                }

            }


            // The list is copied into the array through the copy constructor, so the stored rules
            // are new instances. With no cal_info children the field stays null rather than
            // becoming an empty array.
            if (calendars.Count > 0)
            {
                cal_info = new RCFormTagCalendarInfo[calendars.Count];

                for (int i = 0; i < cal_info.Length; i++)
                {
                    cal_info[i] = new RCFormTagCalendarInfo(calendars[i]);
                }

            }
            else
            {
                cal_info = null;
            }

        }

  
        // --------------------------------------------------------------
        // Экспорт в XML
        // --------------------------------------------------------------
        public XmlElement export_out(XmlDocument doc)  // - расширено экспорт/иморт форм.  Вкл.кал.правила. 
        {
            // The result has the shape <RCFormTag id="N"> followed by tag_name, tag_val and
            // add_info children and zero or more cal_info children, each holding an encoded
            // string. The XML constructor reads back these same names. The element is created in
            // doc but not attached; the caller appends it.
            XmlElement form_elem = doc.CreateElement(RCFormTag.xml_class_name);
            form_elem.SetAttribute("id", id.ToString());
            XmlElement elem;

            // Влоб, все строковыe данные. Они могут быть как большими, так и с запутанными символами
            elem = doc.CreateElement("tag_name");
            // The encoded string is set as InnerXml, so it must be valid XML content. name and
            // okud are encoded with true, while add_info and the rules use false. The XML
            // constructor decodes all four with the same SQLb64ToStr.
            elem.InnerXml = sql_utils.SQLStrTob64(name, true);
            form_elem.AppendChild(elem);

            elem = doc.CreateElement("tag_val");
            elem.InnerXml = sql_utils.SQLStrTob64(okud, true);
            form_elem.AppendChild(elem);

            elem = doc.CreateElement("add_info");
            elem.InnerXml = sql_utils.SQLStrTob64(add_info_xml, false);
            form_elem.AppendChild(elem);

            if (cal_info != null)
            {
                for (int i = 0; i < cal_info.Length; i++)
                {
                    elem = doc.CreateElement("cal_info");
                    elem.InnerXml = sql_utils.SQLStrTob64(cal_info[i].pack_to_xml(), false);
                    form_elem.AppendChild(elem);
                }
            }

            return form_elem;
        }


        // --------------------------------------------------------------
        // Получение XML полного описания календарных правил
        // --------------------------------------------------------------
        public string get_root_cal_info_xml()
        {
            // With no rules the result is "". save_to_db_import only calls this when cal_info is
            // not null.
            if (cal_info == null)
            {
                return "";
            }

            // For two rules A and B the result is "<RCFormTagCalendars>\r\n" + A + "\r\n" + B +
            // "\r\n" + "</RCFormTagCalendars>\r\n". An empty array gives just the opening and
            // closing lines.
            string res = "<RCFormTagCalendars>\r\n";

            for (int i = 0; i < cal_info.Length; i++)
            {
                res += cal_info[i].pack_to_xml();
                res += "\r\n";
            }
            res += "</RCFormTagCalendars>\r\n";

            return res;
        }

        // --------------------------------------------------------------
        // Запись в БД при импорте
        // --------------------------------------------------------------
        public void save_to_db_import(PsDb db_conn)
        {
            // Chooses between two INSERTs. When there are rules the cal_info column gets the
            // encoded calendar document. Otherwise the column is left out and the table's default
            // applies. id, name and okud are placed in the SQL text through StrVal. add_info and
            // the encoded calendar XML go in as :param01 and :param02, in the order of the string
            // array.
            if (cal_info != null)
            {


                db_conn.do_command_query_par("INSERT INTO s_tags(tag_id, tag_name, okud, add_info, cal_info) " +
                    "VALUES (" + id.ToString() + ", " + sql_utils.StrVal(name) + "," + sql_utils.StrVal(okud) + ", :param01, :param02  )",
                    new string[] { add_info_xml, sql_utils.SQLStrTob64(get_root_cal_info_xml(), false) }, true, true);

            }
            else
            {
                db_conn.do_command_query_par("INSERT INTO s_tags(tag_id, tag_name, okud, add_info) " +
                    "VALUES (" + id.ToString() + ", " + sql_utils.StrVal(name) + "," + sql_utils.StrVal(okud) + ", :param01  )",
                    new string[] { add_info_xml }, true, true);
            }
        }

        /// <summary>
        /// Returns "" for a null connection. Otherwise it returns a single heading line that names
        /// the form.
        /// </summary>
        public string calculate_stat(PsDb _db)
        {
            if (_db == null)
            {
                return "";
            }

            string stat_res = @"Список обьектов, связанных с формой '" + name + @"'" + "\r\n";

            return stat_res;
        }

        // ------------------------------------------------
        // Для внешнего мира - инфо - какие есть календарные-правила (уведомления) по-формам.
        // ------------------------------------------------
        public RCFormTagCalendarInfo get_cal_info(int idx)
        {
            // Returns null, rather than throwing, when there are no rules or idx is outside
            // 0..Length-1. With three rules, idx 3 or -1 gives null. Callers can loop from 0 to
            // get_cal_info_count()-1.
            if (cal_info == null)
            {
                return null;
            }

            if (cal_info.Length == 0)
            {
                return null;
            }

            if (idx < 0 || idx >= cal_info.Length)
            {
                return null;
            }

            return cal_info[idx];

        }

        // ------------------------------------------------
        // Для внешнего мира - инфо - какие есть календарные-правила (уведомления) по-формам.
        // ------------------------------------------------
        public int get_cal_info_count()
        {

            // A null array counts as zero rules, so a count loop over get_cal_info works without a
            // null check.
            if (cal_info == null)
            {
                return 0;
            }

            return cal_info.Length;
        }



        // ------------------------------------------------
        // основной расчетный - отсылающий/ провоцирующий уведомление     
        // ------------------------------------------------
        public void need_notify(PsDb db_conn, short days_notify, List<RCFormNotifyInfo> not_data, bool include_repeat_type, bool window_mode, RCWorkCalendar work_cal)
        {

            // Works in two passes over the rules. First, every rule's need_notify appends to
            // not_data, using this tag's id, name and okud. Then, only when include_repeat_type is
            // true, every rule's need_notify_type_3 runs. So in not_data all first-pass entries
            // come before any type-3 entry. With no rules nothing is added.
            if (cal_info == null)
            {
                return;
            }

            if (cal_info.Length == 0)
            {
                return;
            }


          

            for (int i = 0; i < cal_info.Length; i++)
            {
                // days_notify, window_mode and work_cal pass through unchanged. The tag adds only
                // its own id, name and okud, so each rule has no reference back to its tag.
                cal_info[i].need_notify(db_conn, id,  days_notify, not_data, name, okud, window_mode, work_cal);
            }



            // The second pass leaves out window_mode, unlike the first pass.
            if (include_repeat_type)
            {
                for (int cal_i = 0; cal_i < cal_info.Length; cal_i++)
                {
                    cal_info[cal_i].need_notify_type_3(db_conn, id, days_notify, not_data, name, okud, work_cal);
                }
            }

        }


        // ------------------------------------------------
        // основной расчетный - отсылающий/ провоцирующий уведомление     Просроченные обьекты
        // ------------------------------------------------
        public void get_missed_data(PsDb db_conn, int depth_before, List<RCFormNotifyInfo> missed_data, RCWorkCalendar work_cal)
        {

            // Each rule appends its overdue entries to missed_data, tagged with this form's id,
            // name and okud. depth_before and work_cal are passed through unchanged. With no rules
            // the list is left untouched.
            if (cal_info == null)
            {
                return;
            }

            if (cal_info.Length == 0)
            {
                return;
            }



            for (int i = 0; i < cal_info.Length; i++)
            {
                cal_info[i].get_missed_data(db_conn, id, depth_before, missed_data, name, okud, work_cal);
            }
        }


        /// <summary>
        /// A null or empty input gives null, which keeps the "no rules" state as null. Otherwise
        /// each element is rebuilt with the copy constructor, so the tag holds new instances rather
        /// than the caller's objects.
        /// </summary>
        public void set_cal_infos(RCFormTagCalendarInfo[] c_info)
        {
            if (c_info == null)
            {
                cal_info = null;
                return;
            }
            if (c_info.Length == 0)
            {
                cal_info = null;
                return;
            }
            cal_info = new RCFormTagCalendarInfo[c_info.Length];

            for (int i = 0; i < c_info.Length; i++)
            {
                cal_info[i] = new RCFormTagCalendarInfo(c_info[i]);
            }
        }


    }





    // ==============================================================
    //
    //  БД. Опции ФТС для 1459
    //
    // ==============================================================
    class RCFts1459Config
    {
        /// <summary>
        /// Name of the root element that the XML constructor looks for and get_xml writes.
        /// </summary>
        public const string xml_class_name = "RCFts1459Config";

        // -------------------------------------------
        // Директории  контейнеров - DT mode
        // -------------------------------------------
        protected string dir_in_arch_errors = "";      // Входящие, поток 3, здесь лежат файлы, помеченные как архивные ошибки
        protected string dir_backup_in_dts = "";       // Входящие, резерв приема ЭСО  (ЭСО - память сохраняется 10 лет)
        protected string dir_backup_in_arch = "";      // Входящие, резерв приема ЭСО  (ЭСО - память сохраняется 10 лет)
        protected string dir_backup_out_kvits = "";    // Исходящие, резерв приема квитанций
        protected string dir_backup_out_arch = "";     // Исходящие, резерв архива ЭСО  (ЭСО - память сохраняется 10 лет)
        protected string dir_backup_out_arch_send = "";// Исходящие, резерв архива ЭСО  (ЭСО - память сохраняется 10 лет)
        protected string dir_backup_in_kvits = "";     // Входящие, резерв приема квитанций

        // -------------------------------------------
        // Директории  контейнеров - SF mode
        // -------------------------------------------
        protected string dir_backup_in_sf = "";       // Входящие, резерв приема ЭСО  (ЭСО - память сохраняется 10 лет)
        protected string dir_backup_in_arch_sf = "";      // Входящие, резерв приема ЭСО  (ЭСО - память сохраняется 10 лет)
        protected string dir_backup_out_kvits_sf = "";    // Исходящие, резерв приема квитанций
        protected string dir_backup_out_arch_sf = "";     // Исходящие, резерв архива ЭСО  (ЭСО - память сохраняется 10 лет)
        protected string dir_backup_out_arch_send_sf = "";// Исходящие, резерв архива ЭСО  (ЭСО - память сохраняется 10 лет)
        protected string dir_backup_in_kvits_sf = "";     // Входящие, резерв приема квитанций


        public bool check_in_es_spaces = true;
        /// <summary>
        /// Hour and minute of the autogeneration time. Both default to 0 when the XML leaves them
        /// out.
        /// </summary>
        public int autogen_curr_day_hh; // время генерации входящего нового дня дд:мм:сс
        public int autogen_curr_day_mm;
        public bool autogen_last_prev_work_day = true;   // - чей выходной - переходим на новый рабочий день 
                                                         // - или прошлый.

        public string auto_upload_trigger_file_mask_dt = "";  // если есть - маска-имени триггерного файла., по наличию появления которого мы генерируем певое входящее
        public string auto_upload_trigger_file_mask_sf = "";  // если есть - маска-имени триггерного файла., по наличию появления которого мы генерируем певое входящее

        public bool check_in_fts_arch_signature_sign = true; // true - требуем обязательного наличия архива
        /// <summary>
        /// Defaults to false. It is read with bool.Parse and written with ToString, so
        /// "True"/"False" carries it both ways.
        /// </summary>
        public bool check_in_fts_es_ukep_sign;
        public bool check_out_dt_dir = true;

        public bool dir_backup_out_arch_no_ko_flag = true; // на случай если делаем ЭСО, имеющие семантику формата умалчивания
        public bool dir_backup_out_arch_no_ko_flag_sf = true; // на случай если делаем ЭСО, имеющие семантику формата умалчивания

        /// <summary>
        /// Neither get_xml nor the XML constructor carries this value, so a round trip through XML
        /// gives a new instance holding 15.
        /// </summary>
        public int max_upload_mb_limit = 15;



        /// <summary>
        /// Keeps every field initializer: empty directories, flags mostly true, limit 15.
        /// </summary>
        public RCFts1459Config()
        {
        }


        /// <summary>
        /// Parses the XML written by get_xml. Malformed text makes Load throw XmlException. If
        /// there is no RCFts1459Config element, the indexer returns null and the constructor
        /// returns with the defaults in place.
        /// </summary>
        public RCFts1459Config(string _xml_str)
        {
            XmlDocument xdoc = new XmlDocument();
            StringReader strReader = new StringReader(_xml_str);
            xdoc.Load(strReader);

            XmlNode root_node = xdoc.GetElementsByTagName("RCFts1459Config")[0];
            if (root_node == null)
            {
                return;
            }

            for (int i = 0; i < root_node.ChildNodes.Count; i++)
            {
                // Each child is cast to XmlElement, so the root may contain only elements. A
                // comment or text node child makes the cast throw InvalidCastException.
                XmlElement elem = (XmlElement)root_node.ChildNodes[i];
                // Values are trimmed before use. The flags read further down trim InnerText again
                // themselves.
                string elem_val = elem.InnerText.Trim();

                // -------------------------------------------
                // Директории  контейнеров - DT mode
                // -------------------------------------------
                if (elem.Name == "dir_in_arch_errors")
                {
                    dir_in_arch_errors = elem_val;
                }
                if (elem.Name == "dir_backup_in_arch")
                {
                    dir_backup_in_arch = elem_val;
                }
                if (elem.Name == "dir_backup_in_dts")
                {
                    dir_backup_in_dts = elem_val;
                }
                if (elem.Name == "dir_backup_out_kvits")
                {
                    dir_backup_out_kvits = elem_val;
                }
                if (elem.Name == "dir_backup_out_arch")
                {
                    dir_backup_out_arch = elem_val;
                }
                if (elem.Name == "dir_backup_out_arch_send")
                {
                    dir_backup_out_arch_send = elem_val;
                }

                if (elem.Name == "dir_backup_in_kvits")
                {
                    dir_backup_in_kvits = elem_val;
                }

                // -------------------------------------------
                // Директории  контейнеров - SF mode
                // -------------------------------------------
                if (elem.Name == "dir_backup_in_arch_sf")
                {
                    dir_backup_in_arch_sf = elem_val;
                }
                if (elem.Name == "dir_backup_in_sf")
                {
                    dir_backup_in_sf = elem_val;
                }
                if (elem.Name == "dir_backup_out_kvits_sf")
                {
                    dir_backup_out_kvits_sf = elem_val;
                }
                if (elem.Name == "dir_backup_out_arch_sf")
                {
                    dir_backup_out_arch_sf = elem_val;
                }
                if (elem.Name == "dir_backup_out_arch_send_sf")
                {
                    dir_backup_out_arch_send_sf = elem_val;
                }

                if (elem.Name == "dir_backup_in_kvits_sf")
                {
                    dir_backup_in_kvits_sf = elem_val;
                }


                // bool.Parse accepts "true" or "false" in any case, which matches the
                // "True"/"False" that get_xml writes. Any other text, including an empty element,
                // throws FormatException.
                if (elem.Name == "autogen_last_prev_work_day")
                {
                    autogen_last_prev_work_day = bool.Parse(elem_val);
                }

                if (elem.Name == "check_in_es_spaces")
                {
                    check_in_es_spaces = bool.Parse(elem_val);
                }

                if (elem.Name == "autogen_curr_day_hh")
                {
                    // int.Parse throws on empty or non-numeric text. get_xml writes these through
                    // form_child_elem_value_int.
                    autogen_curr_day_hh = int.Parse(elem_val);
                }
                if (elem.Name == "autogen_curr_day_mm")
                {
                    autogen_curr_day_mm = int.Parse(elem_val);
                }


                // ------------------
                if (elem.Name == "auto_upload_trigger_file_mask")
                {
                    auto_upload_trigger_file_mask_dt = elem_val;
                }
                if (elem.Name == "auto_upload_trigger_file_mask_dt")
                {
                    auto_upload_trigger_file_mask_dt = elem_val;
                }
                if (elem.Name == "auto_upload_trigger_file_mask_sf")
                {
                    auto_upload_trigger_file_mask_sf = elem_val;
                }

                // ------------------
                if (elem.Name == "check_out_dt_dir")
                {
                    // Only the exact lowercase "true" sets this; "True" reads as false. That is
                    // why get_xml lowercases this flag and the two no_ko flags.
                    check_out_dt_dir = (elem.InnerText.Trim() == "true");
                }


                if (elem.Name == "dir_backup_out_arch_no_ko_flag")
                {
                    dir_backup_out_arch_no_ko_flag = elem.InnerText.Trim() == "true";
                }
                if (elem.Name == "dir_backup_out_arch_no_ko_flag_sf")
                {
                    dir_backup_out_arch_no_ko_flag_sf = elem.InnerText.Trim() == "true";
                }


                if (elem.Name == "check_in_fts_arch_signature_sign")
                {
                    check_in_fts_arch_signature_sign = bool.Parse(elem.InnerText.Trim());
                }
                if (elem.Name == "check_in_fts_es_ukep_sign")
                {
                    check_in_fts_es_ukep_sign = bool.Parse(elem.InnerText.Trim());
                }
            }


        }

        /// <summary>
        /// Builds the XML string, parses it into a private document and deep-imports the root into
        /// related_doc. The returned node belongs to related_doc but is not yet attached to it.
        /// </summary>
        public XmlNode get_xml_elem(XmlDocument related_doc)
        {
            XmlDocument xdoc = new XmlDocument();
            StringReader strReader = new StringReader(get_xml());
            xdoc.Load(strReader);

            return related_doc.ImportNode(xdoc.DocumentElement, true);
        }

        public string get_xml()
        {
            // Directories and masks are trimmed on output. The two no_ko flags and
            // check_out_dt_dir are lowercased to match their exact-"true" readers. The
            // bool.Parse-read flags keep the "True"/"False" case of ToString. Some elements are
            // built through xml_utils helpers, others by hand.
            return "<" + xml_class_name + ">\r\n " + @xml_utils.form_child_elem_value(@"dir_in_arch_errors", dir_in_arch_errors.Trim())
+ xml_utils.form_child_elem_value(@"dir_backup_in_arch", dir_backup_in_arch.Trim())
+ xml_utils.form_child_elem_value(@"dir_backup_in_dts", dir_backup_in_dts.Trim())
+ xml_utils.form_child_elem_value(@"dir_backup_out_kvits", dir_backup_out_kvits.Trim())
+ xml_utils.form_child_elem_value(@"dir_backup_out_arch", dir_backup_out_arch.Trim())
+ xml_utils.form_child_elem_value(@"dir_backup_out_arch_send", dir_backup_out_arch_send.Trim())
+ xml_utils.form_child_elem_value(@"dir_backup_in_kvits", dir_backup_in_kvits.Trim())
+ xml_utils.form_child_elem_value(@"dir_backup_in_arch_sf", dir_backup_in_arch_sf.Trim())
+ xml_utils.form_child_elem_value(@"dir_backup_in_sf", dir_backup_in_sf.Trim())
+ xml_utils.form_child_elem_value(@"dir_backup_out_kvits_sf", dir_backup_out_kvits_sf.Trim())
+ xml_utils.form_child_elem_value(@"dir_backup_out_arch_sf", dir_backup_out_arch_sf.Trim())
+ xml_utils.form_child_elem_value(@"dir_backup_out_arch_send_sf", dir_backup_out_arch_send_sf.Trim())
+ xml_utils.form_child_elem_value(@"dir_backup_in_kvits_sf", dir_backup_in_kvits_sf.Trim())
+ "\r\n<dir_backup_out_arch_no_ko_flag>" + dir_backup_out_arch_no_ko_flag.ToString().ToLower() + @"</dir_backup_out_arch_no_ko_flag>"
+ "\r\n<dir_backup_out_arch_no_ko_flag_sf>" + dir_backup_out_arch_no_ko_flag_sf.ToString().ToLower() + @"</dir_backup_out_arch_no_ko_flag_sf>"

+ xml_utils.form_child_elem_value(@"auto_upload_trigger_file_mask_dt", auto_upload_trigger_file_mask_dt.Trim())
+ xml_utils.form_child_elem_value(@"auto_upload_trigger_file_mask_sf", auto_upload_trigger_file_mask_sf.Trim())

+ xml_utils.form_child_elem_value(@"autogen_last_prev_work_day", autogen_last_prev_work_day.ToString())
+ xml_utils.form_child_elem_value(@"check_in_es_spaces", check_in_es_spaces.ToString())
+ xml_utils.form_child_elem_value_int(@"autogen_curr_day_hh", autogen_curr_day_hh)
+ xml_utils.form_child_elem_value_int(@"autogen_curr_day_mm", autogen_curr_day_mm)

+ "\r\n<check_out_dt_dir>" + check_out_dt_dir.ToString().ToLower() + @"</check_out_dt_dir>"

+ "\r\n<check_in_fts_arch_signature_sign>" + check_in_fts_arch_signature_sign.ToString() + @"</check_in_fts_arch_signature_sign>"
+ "\r\n<check_in_fts_es_ukep_sign>" + check_in_fts_es_ukep_sign.ToString() + @"</check_in_fts_es_ukep_sign>"
+ @"</" + xml_class_name + ">\r\n";
        }


        // ------------------------------------------------------
        // Директории  контейнеров - DT mode
        // ------------------------------------------------------
        public void set_dir_backup_in_dts(string val) { dir_backup_in_dts = val.Trim(); }
        /// <summary>
        /// Every setter trims, matching the trimming that the reader and get_xml apply. A null
        /// argument throws NullReferenceException.
        /// </summary>
        public void set_dir_backup_in_sf(string val) { dir_backup_in_sf = val.Trim(); }

        public void set_dir_backup_in_arch(string val) { dir_backup_in_arch = val.Trim(); }
        public void set_dir_backup_in_arch_sf(string val) { dir_backup_in_arch_sf = val.Trim(); }

        public void set_dir_backup_out_kvits(string val) { dir_backup_out_kvits = val.Trim(); }
        public void set_dir_backup_out_kvits_sf(string val) { dir_backup_out_kvits_sf = val.Trim(); }

        public void set_dir_backup_out_arch(string val) { dir_backup_out_arch = val.Trim(); }
        public void set_dir_backup_out_arch_sf(string val) { dir_backup_out_arch_sf = val.Trim(); }

        public void set_dir_backup_out_arch_send(string val) { dir_backup_out_arch_send = val.Trim(); }
        public void set_dir_backup_out_arch_send_sf(string val) { dir_backup_out_arch_send_sf = val.Trim(); }

        public void set_dir_backup_in_kvits(string val) { dir_backup_in_kvits = val.Trim(); }
        public void set_dir_backup_in_kvits_sf(string val) { dir_backup_in_kvits_sf = val.Trim(); }

        // ----------------------------------------
        
       

        public string get_dir_backup_in_dts(bool dt, bool sf)
        {
            // dt takes priority: with both true the DT path is returned, and with both false the
            // result is "". The other (dt, sf) selectors follow the same rule.
            if(dt)
            {
                return get_dir_backup_in_dts();
            }
            if(sf)
            {
                return get_dir_backup_in_sf();
            }

            return "";
        }

        public string get_dir_backup_in_dts()
        {
            // Adds a trailing backslash so callers can append a file name. "D:\in" becomes
            // "D:\in\", and "D:\in\" stays unchanged. An empty value stays "" so an unset
            // directory can still be told apart. Only '\' is checked, so a path ending in '/'
            // still gets '\' added.
            string res = dir_backup_in_dts;
            if (res == "")
            {
                return "";
            }

            if (res[res.Length - 1] != '\\')
            {
                res += @"\";
            }
            return res;
        }

        // ----------------------------------------
        public string get_dir_backup_in_sf()
        {
            string res = dir_backup_in_sf;
            if (res == "")
            {
                return "";
            }

            if (res[res.Length - 1] != '\\')
            {
                res += @"\";
            }
            return res;
        }

        // ----------------------------------------
        public string get_dir_backup_in_arch(bool dt, bool sf)
        {
            if (dt)
            {
                return get_dir_backup_in_arch();
            }
            if (sf)
            {
                return get_dir_backup_in_arch_sf();
            }

            return "";
        }

        public string get_dir_backup_in_arch_sf()
        {
            string res = dir_backup_in_arch_sf;
            if (res == "")
            {
                return "";
            }

            if (res[res.Length - 1] != '\\')
            {
                res += @"\";
            }
            return res;
        }

       public string get_dir_backup_in_arch()
        {
            string res = dir_backup_in_arch;
            if (res == "")
            {
                return "";
            }

            if (res[res.Length - 1] != '\\')
            {
                res += @"\";
            }
            return res;
        }


        // ----------------------------------------
        public string get_dir_backup_out_kvits(bool dt, bool sf)
        {
            if(dt)
            {
                return get_dir_backup_out_kvits();
            }
            if(sf)
            {
                return get_dir_backup_out_kvits_sf();
            }

            return "";
        }

        public string get_dir_backup_out_kvits()
        {
            // Same trailing-backslash rule as the "in" getters, written with LINQ Last(). The &&
            // check ensures Last() never runs on an empty string.
            if (dir_backup_out_kvits != "" && dir_backup_out_kvits.Last() != '\\')
            {
                return dir_backup_out_kvits + @"\";
            }
            return dir_backup_out_kvits;
        }


        public string get_dir_backup_out_kvits_sf()
        {
            if(dir_backup_out_kvits_sf != "" && dir_backup_out_kvits_sf.Last() != '\\')
            {
                return dir_backup_out_kvits_sf + @"\";
            }
            return dir_backup_out_kvits_sf;
        }

        // ----------------------------------------
        public string get_dir_backup_out_arch()
        {
            if (dir_backup_out_arch != "" && dir_backup_out_arch.Last() != '\\')
            {
                return dir_backup_out_arch + @"\";
            }
            return dir_backup_out_arch;
        }

        public string get_dir_backup_out_arch(bool dt, bool sf)
        {
            if (dt)
            {
                return get_dir_backup_out_arch();
            }
            if (sf)
            {
                return get_dir_backup_out_arch_sf();
            }

            return "";
        }

       

        public string get_dir_backup_out_arch_sf()
        {
            if(dir_backup_out_arch_sf != "" && dir_backup_out_arch_sf.Last() != '\\')
            {
                return dir_backup_out_arch_sf + @"\";
            }
            return dir_backup_out_arch_sf;
        }

        // ----------------------------------------

        public string get_dir_backup_out_arch_send(bool dt, bool sf)
        {
            if (dt)
            {
                return get_dir_backup_out_arch_send();
            }
            if (sf)
            {
                return get_dir_backup_out_arch_send_sf();
            }

            return "";
        }

        public string get_dir_backup_out_arch_send()
        {
            if (dir_backup_out_arch_send != "" && dir_backup_out_arch_send.Last() != '\\')
            {
                return dir_backup_out_arch_send + @"\";
            }
            return dir_backup_out_arch_send;
        }

        public string get_dir_backup_out_arch_send_sf()
        {
            if (dir_backup_out_arch_send_sf != "" && dir_backup_out_arch_send_sf.Last() != '\\')
            {
                return dir_backup_out_arch_send_sf + @"\";
            }
            return dir_backup_out_arch_send_sf;
        }
        // ----------------------------------------
        public string get_dir_backup_in_kvits(bool dt, bool sf)
        {
            if (dt)
            {
                return get_dir_backup_in_kvits();
            }
            if (sf)
            {
                return get_dir_backup_in_kvits_sf();
            }

            return "";
        }

        public string get_dir_backup_in_kvits()
        {
            string res = dir_backup_in_kvits;
            if (res == "")
            {
                return "";
            }

            if (res[res.Length - 1] != '\\')
            {
                res += @"\";
            }
            return res;
        }

        public string get_dir_backup_in_kvits_sf()
        {
            string res = dir_backup_in_kvits_sf;
            if (res == "")
            {
                return "";
            }

            if (res[res.Length - 1] != '\\')
            {
                res += @"\";
            }
            return res;
        }

        /// <summary>
        /// Returns the DT or SF flag, with DT taking priority. When neither mode is set the result
        /// is false, even though both stored flags default to true.
        /// </summary>
        public bool get_dir_backup_out_arch_no_ko_flag(bool dt_mode, bool sf_mode)
        {
            if(dt_mode)
            {
                return dir_backup_out_arch_no_ko_flag;
            }
            if(sf_mode)
            {
                return dir_backup_out_arch_no_ko_flag_sf;
            }

            return false;
        }

        // --------------------------------------------------------

        public int get_kesdt_max_es_count(bool dt_mode, bool sf_mode)
        {
            // Returns 2000 whatever the mode arguments are.
            return 2000;

        }


    }


    /// <summary>
    /// Polls the database and the service's heartbeat on its own thread, and pushes the results to
    /// the main form through three delegates that start binds.
    /// </summary>
    class RCIntTr
    {
        protected Thread p_thread;

        /// <summary>
        /// volatile so that get_thread_state, called from another thread, sees the latest value
        /// written by set_new_state.
        /// </summary>
        private volatile EThreadState curr_state;   // volatile - чтоб не кэшировался

        private DelegateFormRuleFlagsReload d_update_stat_info;
        private DelegateFormRuleClearAll d_update_rule_clear_all;
        private DelegateFormTreeRedraw d_tree_redraw;


        /// <summary>
        /// Static heartbeat state shared by all instances. th_main writes all three.
        /// serv_t_stamp_val and serv_state are volatile, serv_old_t is not.
        /// </summary>
        public volatile static string serv_t_stamp_val = "";
        public static DateTime serv_old_t = DateTime.MinValue;
        public volatile static ERcServiceState serv_state = ERcServiceState.RC_SERVICE_UNKNOWN;

        public RCIntTr()
        {

        }

        public void start()
        {
            // The delegates bind to the main form's instance, so pFormIxvoBex must exist before
            // start is called. Every Invoke in th_main also needs the form's handle to be created.
            d_update_rule_clear_all = new DelegateFormRuleClearAll(CFormIxvoBex.pFormIxvoBex.FormRuleClearAll);
            d_update_stat_info = new DelegateFormRuleFlagsReload(CFormIxvoBex.pFormIxvoBex.FormRuleFlagsReload);
            d_tree_redraw = new DelegateFormTreeRedraw(CFormIxvoBex.pFormIxvoBex.FormTreeRedraw);

            // IsBackground is not set, so this is a foreground thread. It keeps the process alive
            // until th_main leaves its loop once is_to_stop reports true.
            p_thread = new Thread(this.th_main);
            p_thread.Start();
        }

        /// <summary>
        /// Static flag, so the licence check runs at most once per process for all instances. It is
        /// set before the check, so a key that fails to decode is never retried.
        /// </summary>
        static bool was_act_check = false;
        protected void check_activation(RCLocalDbConfig ldbc) 
        {
            if(was_act_check)
            {
                return;
            }

            was_act_check = true;

            // The warning is posted only when the key decodes, its checksum matches my_crc32 of
            // LicensedTo, and the expiry dt is still ahead. If dt is midnight three days from
            // today, today plus four days has a later date, so the warning is posted. If dt is
            // five days away, no warning is posted. An empty key skips everything.
            RCAuthConfig auth_conf = ldbc.get_current_auth_config();
            if (auth_conf.EncodedKey != "")
            {
                byte[] crc;
                DateTime dt;
                if (CRAuthModel.decode_key(auth_conf.EncodedKey, out crc, out dt))
                {
                    byte[] wanted_crc;
                    CRAuthModel.my_crc32(auth_conf.LicensedTo, out wanted_crc);

                    if (CRAuthModel.compare_crc(wanted_crc, crc) && DateTime.Now < dt)
                    {
                        DateTime left_date = DateTime.Now;
                        left_date = left_date.AddDays(4);
                        if (left_date.Date > dt)
                        {
                            // sys_messages is shared with other threads, so every Add takes
                            // locker_sys_messages.
                            lock (TrGlobal.locker_sys_messages)
                            {
                                TrGlobal.sys_messages.Add(@"До окончания ключа лицензии осталось менее 4 дней!");
                            }
                        }
                    }
                }
            }
        }

        static bool was_in_out_rule_check = false;
        protected void check_in_out_rules_active(RCLocalDbConfig ldbc)
        {
            // Runs once per process. Unlike was_act_check, the flag is set only after the message
            // is queued. When both rule sets are active, dop_mess stays "" and nothing is queued.
            if (!was_in_out_rule_check)
            {
                string dop_mess = "";

                if (!ldbc.get_is_inrules_active() || !ldbc.get_is_outrules_active())
                {
                    if (!ldbc.get_is_outrules_active() && !ldbc.get_is_inrules_active())
                    {
                        dop_mess = @"Исходящие и входящие правила - не активны. Для возобновления работы нажмите на соотв.кнопки в правом верхнем углу.";
                    }
                    else if (!ldbc.get_is_inrules_active())
                    {
                        dop_mess = @"Входящие правила - не активны. Для возобновления работы нажмите на соотв.кнопку в правом верхнем углу.";
                    }
                    else if (!ldbc.get_is_outrules_active())
                    {
                        dop_mess = @"Исходящие правила - не активны. Для возобновления работы нажмите на соотв.кнопку в правом верхнем углу.";
                    }
                }

                if (dop_mess != "")
                {
                    lock (TrGlobal.locker_sys_messages)
                    {
                        TrGlobal.sys_messages.Add(dop_mess);
                    }
                }

                was_in_out_rule_check = true;
            }
        }

        protected void th_main()
        {
            // The state is set to THREAD_RUNNING before any work, so get_thread_state reports it
            // while the loop is alive.
            set_new_state(EThreadState.THREAD_RUNNING);

            System.UInt64 curr_db_conn_num = 0;
            PsDb curr_db = new PsDb();
            // This thread keeps its own PsDb, and RCLocalDbConfig reads through it.
            // curr_db_conn_num receives the connection number that app_stater currently wants.
            RCLocalDbConfig ldbc = new RCLocalDbConfig(curr_db);

            while (!TrGlobal.app_stater.is_to_stop())
            {
                bool need_end_work = true;
                try
                {
                    // The 500 ms pause sets the polling rate; one cycle takes half a second plus
                    // the reload time. The 4-second heartbeat thresholds below span about eight
                    // cycles.
                    Thread.Sleep(500);

                    if (TrGlobal.app_stater.is_db_active(out curr_db_conn_num))
                    {
                        // Reconnects when this PsDb is not connected for the current connection
                        // number, which includes the case where app_stater has moved to a new
                        // number. After a reconnect, try_full_reload gets true as its first
                        // argument; on later cycles it gets false.
                        if (!curr_db.is_connected(curr_db_conn_num))
                        {
                            RPsDbConfig psdbc = TrGlobal.global_options.get_current_db_config();
                            curr_db.connect(psdbc, true, curr_db_conn_num);

                            List<EnIntRedrawSection> last_redraw_nodes = null;

                            lock (TrGlobal.f_data_global_locker)
                            {
                                // need_end_work is cleared before begin_db_work. If begin_db_work
                                // or the reload throws, finally then calls try_end_db_work. After
                                // end_db_work succeeds, its return value decides whether finally
                                // still needs to do so.
                                need_end_work = false;
                                TrGlobal.f_data_global.begin_db_work(curr_db, 0);  // - риск - если успеем захватить одну базу - а закончить работу - с вновь загруженной уже - то будет фигня - относительно без разницы - зато сработает полная механика перезагрузки объектов
                                TrGlobal.f_data_global.try_full_reload(true, false);


                                last_redraw_nodes = TrGlobal.f_data_global.get_last_changes();
                                need_end_work = TrGlobal.f_data_global.end_db_work();
                            }

                            // Invoke runs the redraw on the form's thread and waits for it. It is
                            // called after the lock is released, so the data lock is not held
                            // during the redraw.
                            if (last_redraw_nodes != null)
                            {
                                CFormIxvoBex.pFormIxvoBex.Invoke(d_tree_redraw, new Object[] { last_redraw_nodes });
                            }
                        }
                        else
                        {
                            List<EnIntRedrawSection> last_redraw_nodes = null;

                            lock (TrGlobal.f_data_global_locker)
                            {
                                need_end_work = false;
                                TrGlobal.f_data_global.begin_db_work(curr_db, 0);  // - риск - если успеем захватить одну базу - а закончить работу - с вновь загруженной уже - то будет фигня - относительно без разницы - зато сработает полная механика перезагрузки объектов
                                TrGlobal.f_data_global.try_full_reload(false, false);

                                last_redraw_nodes = TrGlobal.f_data_global.get_last_changes();
                                need_end_work = TrGlobal.f_data_global.end_db_work();
                            }

                            if (last_redraw_nodes != null)
                            {
                                CFormIxvoBex.pFormIxvoBex.Invoke(d_tree_redraw, new Object[] { last_redraw_nodes });
                            }

                        }


                        // Heartbeat logic. An empty stamp means the state is unknown. The first
                        // non-empty stamp is only recorded. A new stamp seen within 4 s of the
                        // last change sets ACTIVE. A stamp unchanged for more than 4 s sets
                        // STOPPED. A stamp that changes after 4 s or more only refreshes the
                        // stored time and stamp, leaving the state as it was.
                        string new_stamp = ldbc.get_serv_time_stamp();
                        if (new_stamp == "")
                        {
                            serv_old_t = DateTime.MinValue;
                            serv_t_stamp_val = "";
                            serv_state = ERcServiceState.RC_SERVICE_UNKNOWN;
                        }
                        else
                        {
                            if (serv_old_t == DateTime.MinValue)
                            {
                                serv_old_t = DateTime.Now;
                                serv_t_stamp_val = new_stamp;

                            }
                            else
                            {
                                TimeSpan tp = DateTime.Now - serv_old_t;

                                if (new_stamp != serv_t_stamp_val)
                                {
                                    if (tp.TotalSeconds < 4)
                                    {
                                        serv_state = ERcServiceState.RC_SERVICE_ACTIVE;
                                        // ---------------------------------------------------------
                                        // ВЕРИФИКАЦИЯ -- если сервис работает (и ненулевое время в локальной базе) - проверка, что обе in/ our галки включны (без них - не работает нормально)
                                        // ---------------------------------------------------------

                                        check_in_out_rules_active(ldbc);
                                        // The two one-time checks run only once the service has
                                        // been seen ACTIVE, and the in/out rule check is queued
                                        // before the licence check.
                                        check_activation(ldbc);

                                    }

                                    // Both the time and the stamp are updated on every change,
                                    // whether it was fast or slow, so the next interval is
                                    // measured from this change.
                                    serv_old_t = DateTime.Now;
                                    serv_t_stamp_val = new_stamp;
                                }
                                else
                                {
                                    // время не изменилось - если 4 с. то - сервис глухо лежит
                                    if (tp.TotalSeconds > 4)
                                    {
                                        serv_state = ERcServiceState.RC_SERVICE_STOPPED;
                                    }
                                }

                            }
                        }


                        // Reloads the rule flags on the form every cycle while a database is
                        // active, even when nothing has changed.
                        CFormIxvoBex.pFormIxvoBex.Invoke(d_update_stat_info);
                    }
                    else // нет активного соед - считаю, что сервис тоже тогда не работает 
                    {
                        // With no active connection the heartbeat is reset, so the next connection
                        // starts over from the first-stamp case. The form is told to clear all
                        // rules.
                        serv_old_t = DateTime.MinValue;
                        serv_t_stamp_val = "";
                        serv_state = ERcServiceState.RC_SERVICE_UNKNOWN;

                        CFormIxvoBex.pFormIxvoBex.Invoke(d_update_rule_clear_all);
                    }





                }
                catch (RexBaseException)
                {
                }
                finally
                {
                    // Only RexBaseException is caught. Any other exception still runs this cleanup
                    // and then leaves th_main, ending the loop.
                    if (need_end_work == false)
                    {
                        TrGlobal.f_data_global.try_end_db_work();
                    }
                }




            }  // end while




            // Reached only after is_to_stop ends the loop normally, so THREAD_ENDED marks a clean
            // stop.
            set_new_state(EThreadState.THREAD_ENDED);
            REventTraceDisk trace = new REventTraceDisk(@"RCIntTr - Thread ended.");
        }

        protected void set_new_state(EThreadState est)
        {
            // The write goes to the volatile field, which get_thread_state reads from other
            // threads.
            curr_state = est;
        }

        public EThreadState get_thread_state()
        {
            return curr_state;
        }

    }

}
