/*
 * Holds one filter condition as a type code and an integer value, and converts it between the
 * forms the program uses. get_predefined_str_list offers the choices for a type, and
 * create_new_condition parses a chosen string into int_val. get_text_info_val turns int_val back
 * into a label, and get_sql_predicat turns it into an SQL fragment over s_events, s_fns_files or
 * s_files. pack_to_xml and the string constructor carry every field through XML. An unknown type
 * or value falls through to an empty label, a "true" predicate or a null item.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace ixvobex
{
    public class RCConditionItem
    {
        /// <summary>
        /// Types are grouped by prefix. EF types build predicates on s_events and set
        /// is_event_filter, and MF types build on s_files and set is_msg_filter. The FNS type
        /// builds on s_fns_files and sets neither flag. pack_to_xml stores these numbers, so
        /// renumbering a member changes how items already saved are read back.
        /// </summary>
        public enum EnConditionType
        {
            FNS_CONDITION_DATE_LAST = 201,
            MF_CONDITION_DATE_LAST = 101,
            MF_CONDITION_KEY_TYPE = 102,
            MF_CONDITION_IES_RESULT = 103,
            MF_CONDITION_DOC_TYPE = 104,
            EF_CONDITION_DATE_LAST = 1,
            EF_CONDITION_EVT_CATEGORY = 3,
        }

        /// <summary>
        /// The only member; it is the field default and the value the built-in filters in
        /// RCMUserFilter assign.
        /// </summary>
        public enum EnConditionDlgType
        {
            MF_CONDITION_CMB_LIST = 1,
        }

        /// <summary>
        /// Has no initializer, so an item from the parameterless constructor holds 0, which matches
        /// no member; get_text_info_val then returns "" and get_sql_predicat returns "true" until a
        /// type is set.
        /// </summary>
        public EnConditionType type;

        /// <summary>
        /// For label-based types this maps int_val back to the exact label create_new_condition
        /// accepts, so a label picked from get_predefined_str_list survives a parse-and-display
        /// cycle. Date types instead put the day count into a phrase, e.g. int_val 7 gives "не
        /// старше 7 дней". An unknown type, or a value with no label such as int_val 2 for
        /// MF_CONDITION_KEY_TYPE, falls through to "".
        /// </summary>
        public String get_text_info_val()
        {
            if (type == EnConditionType.EF_CONDITION_DATE_LAST)
                return "не старше " + int_val.ToString() + " дней";
            else if (type == EnConditionType.EF_CONDITION_EVT_CATEGORY)
            {
                // Codes 1 to 5 must stay in step with the values create_new_condition assigns for
                // this type and with the s_events.id_lvl comparison in get_sql_predicat.
                if (int_val == 1)
                    return "ERROR";
                else if (int_val == 2)
                    return "WARNING";
                else if (int_val == 3)
                    return "INFO";
                else if (int_val == 4)
                    return "DEBUG";
                else if (int_val == 5)
                    return "TRACE";
            }
            else if (type == EnConditionType.MF_CONDITION_DATE_LAST)
                return "не старше " + int_val.ToString() + " дней";
            else if (type == EnConditionType.FNS_CONDITION_DATE_LAST)
                return "не старше " + int_val.ToString() + " дней";
            else if (type == EnConditionType.MF_CONDITION_DOC_TYPE)
            {
                // The same four codes create_new_condition assigns; get_sql_predicat compares them
                // directly with s_files.doc_internal_type.
                if (int_val == 101)
                    return "Отчет K-типа (сводный)";
                else if (int_val == 102)
                    return "Отчет G-типа (головной)";
                else if (int_val == 110)
                    return "Квитанция ИЭС1";
                else if (int_val == 111)
                    return "Квитанция ИЭС2";
            }
            else if (type == EnConditionType.MF_CONDITION_IES_RESULT)
            {
                // Every code other than 0 is a single bit (1, 4, 8, 16, 32), which
                // get_sql_predicat tests with a bitwise AND.
                if (int_val == 0)
                    return "Статус не выставлен";
                else if (int_val == 1)
                    return "Ошибка по ИЭС1";
                else if (int_val == 4)
                    return "ИЭС1 - ОК";
                else if (int_val == 8)
                    return "Ошибка по ИЭС2";
                else if (int_val == 16)
                    return "ИЭС2 - предупр.";
                else if (int_val == 32)
                    return "ИЭС2 - ОК";
            }
            else if (type == EnConditionType.MF_CONDITION_KEY_TYPE)
            {
                // Only 101 and 102 have labels; any other value produces "".
                if (int_val == 102)
                    return "G-тип (головной)";
                else if (int_val == 101)
                    return "K-тип (сводный)";
            }

            // Reached for unknown types and for values that have no label.
            return "";
        }

        /// <summary>
        /// Builds one SQL condition for the item's type, starting with a space so it can be
        /// concatenated; RCMUserFilter wraps each result in parentheses before joining with OR and
        /// AND. field_name replaces the column and local_time skips the UTC conversion only for
        /// MF_CONDITION_DATE_LAST; other types ignore both. Types without a branch, and key types
        /// other than 101 or 102, yield "true", which matches every row.
        /// </summary>
        public string get_sql_predicat(string field_name = "", bool local_time = false)
        {
            if (type == EnConditionType.EF_CONDITION_DATE_LAST)
            {
                // The cutoff starts at 23:59:59 local time today and is converted to UTC before
                // the days are subtracted. Example: int_val 1 moves it to 23:59:59 yesterday, so
                // only events from today on pass; int_val 7 lets through today and the six days
                // before it, plus the last second of the seventh day back.
                DateTime dt_today = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 59, 59, DateTimeKind.Local);
                dt_today = dt_today.ToUniversalTime();

                // Values below 1, including the -1 field default, subtract nothing, which leaves
                // the cutoff at the last second of today.
                if(int_val >=1)
                    dt_today -= new TimeSpan(int_val, 0, 0, 0);

                return " s_events.evt_time >= " + sql_utils.DateTime_ToSqlDateTimeStr(dt_today, true);
            }
            else if (type == EnConditionType.EF_CONDITION_EVT_CATEGORY)
            {
                // int_val is the level code set by create_new_condition, from 1 for ERROR to 5 for
                // TRACE.
                return " s_events.id_lvl = " + int_val.ToString();
            }
            else if (type == EnConditionType.FNS_CONDITION_DATE_LAST)
            {

                // Unlike the other date types, the cutoff is midnight at the start of today, with
                // an unspecified kind and no UTC conversion. With int_val 3 it becomes midnight
                // three days ago, so today and the three previous days pass.
                DateTime dt_today = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);

                if (int_val >= 1)
                    dt_today -= new TimeSpan(int_val, 0, 0, 0);

                return " s_fns_files.dt_create >= " + sql_utils.DateTime_ToSqlDateTimeStr(dt_today, true);
            }
            else if (type == EnConditionType.MF_CONDITION_DATE_LAST)
            {
                // Same end-of-day cutoff as the event date; local_time true keeps it in local time
                // instead of converting to UTC.
                DateTime dt_today = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 59, 59, DateTimeKind.Local);
                if(!local_time)
                    dt_today = dt_today.ToUniversalTime();

                if (int_val >= 1)
                    dt_today -= new TimeSpan(int_val, 0, 0, 0);

                // A caller-supplied column name replaces s_files.dt_create and is inserted into
                // the SQL text as given.
                if (field_name != "")
                    return " " + field_name + " >= " + sql_utils.DateTime_ToSqlDateTimeStr(dt_today, true);

                return " s_files.dt_create >= " + sql_utils.DateTime_ToSqlDateTimeStr(dt_today, true);
            }
            else if (type == EnConditionType.MF_CONDITION_IES_RESULT)
            {
                // Zero means no status bit is set, so it needs an equality test, while any other
                // value matches rows that have that bit. Example: proc_status 5 with int_val 4
                // gives 5 & 4 = 4, so the row passes; with int_val 8 it gives 0, so the row fails.
                if (int_val == 0)
                    return " s_files.proc_status=0 ";
                else
                    return " (s_files.proc_status & " + int_val.ToString() + ") > 0 ";
            }
            else if (type == EnConditionType.MF_CONDITION_DOC_TYPE)
            {
                // Plain equality against the codes 101, 102, 110 or 111 set by
                // create_new_condition.
                return " s_files.doc_internal_type="+int_val.ToString();
            }
            else if (type == EnConditionType.MF_CONDITION_KEY_TYPE)
            {
                // Matches str_doc_req that starts with the prefix or contains it after "на". The
                // two LIKE tests are joined by OR without their own parentheses, so callers must
                // wrap the result, as RCMUserFilter does.
                if (int_val == 102)
                    return " s_files.str_doc_req  LIKE 'G-%' OR s_files.str_doc_req LIKE '%на%G-%' ";
                else if (int_val == 101)
                    return " s_files.str_doc_req  LIKE 'K-%' OR s_files.str_doc_req LIKE '%на%K-%' ";
            }

            // A neutral fallback that still leaves a combined WHERE clause valid.
            return "true";
        }

        public EnConditionDlgType dlg_type = EnConditionDlgType.MF_CONDITION_CMB_LIST;
        /// <summary>
        /// -1 is the value before any parse; create_new_condition and the XML constructor overwrite
        /// it.
        /// </summary>
        public int int_val = -1;
        public String str_val = "";

        /// <summary>
        /// create_new_condition sets this for EF types and is_msg_filter for MF types; both flags
        /// travel through copy_from and XML.
        /// </summary>
        public bool is_event_filter = false;
        public bool is_msg_filter = false;

        /// <summary>
        /// Parses a chosen string into a new item of the given type, or returns null when the
        /// string is not accepted. Date types take only the leading run of digits, so "31 (месяц)"
        /// gives 31, while "abc" leaves an empty run that TryParse rejects, as it does a run too
        /// long for Int32. Other types need an exact match with a label from
        /// get_predefined_str_list. A null value throws on the Length check for date types and
        /// returns null for label types.
        /// </summary>
        public static RCConditionItem create_new_condition(EnConditionType c_type, String value)
        {
            RCConditionItem item = new RCConditionItem();
            item.str_val = "";
            item.type = c_type;
            
            if (c_type == EnConditionType.EF_CONDITION_DATE_LAST)
            {
                if (value.Length > 0)
                {
                    String val = "";
                    for (int i = 0; i < value.Length; i++)
                    {
                        Char chr = value[i];
                        if (Char.IsDigit(chr))
                            val += chr.ToString();
                        else
                            break;
                    }
                    // On failure TryParse writes 0 into int_val, but the item is dropped because
                    // control falls through to return null.
                    if (Int32.TryParse(val, out item.int_val))
                    {
                        item.is_event_filter = true;
                        return item;
                    }
                }
            }
            else if (c_type == EnConditionType.EF_CONDITION_EVT_CATEGORY)
            {
                // is_ok records whether a label matched, because int_val alone cannot show it: its
                // -1 default is not one of these codes.
                bool is_ok = false;
                if (value == "ERROR")
                {
                    is_ok = true;
                    item.int_val = 1;
                }
                if (value == "WARNING")
                {
                    is_ok = true;
                    item.int_val = 2;
                }
                if (value == "INFO")
                {
                    is_ok = true;
                    item.int_val = 3;
                }
                if (value == "DEBUG")
                {
                    is_ok = true;
                    item.int_val = 4;
                }
                if (value == "TRACE")
                {
                    is_ok = true;
                    item.int_val = 5;
                }

                if (is_ok)
                {
                    item.is_event_filter = true;
                    return item;
                }

            }
            else if (c_type == EnConditionType.MF_CONDITION_DATE_LAST)
            {
                if (value.Length > 0)
                {
                    String val = "";
                    for (int i = 0; i < value.Length; i++)
                    {
                        Char chr = value[i];
                        if (Char.IsDigit(chr))
                            val += chr.ToString();
                        else
                            break;
                    }

                    
                    if (Int32.TryParse(val, out item.int_val))
                    {
                        item.is_msg_filter = true;
                        return item;
                    }
                }
            }
            else if (c_type == EnConditionType.FNS_CONDITION_DATE_LAST)
            {
                if (value.Length > 0)
                {
                    String val = "";
                    for (int i = 0; i < value.Length; i++)
                    {
                        Char chr = value[i];
                        if (Char.IsDigit(chr))
                            val += chr.ToString();
                        else
                            break;
                    }


                    // FNS items parse like the other date types but set neither filter flag.
                    if (Int32.TryParse(val, out item.int_val))
                    {
                        return item;
                    }
                }
            }
            else if (c_type == EnConditionType.MF_CONDITION_DOC_TYPE)
            {
                // These codes must match what get_text_info_val maps back and what
                // get_sql_predicat compares with doc_internal_type.
                bool is_ok = false;
                if (value == "Отчет K-типа (сводный)")
                {
                    is_ok = true;
                    item.int_val = 101;
                }
                if (value == "Отчет G-типа (головной)")
                {
                    is_ok = true;
                    item.int_val = 102;
                }
                if (value == "Квитанция ИЭС1")
                {
                    is_ok = true;
                    item.int_val = 110;
                }
                if (value == "Квитанция ИЭС2")
                {
                    is_ok = true;
                    item.int_val = 111;
                }
                if (is_ok)
                {
                    item.is_msg_filter = true;
                    return item;
                }
            }
            else if (c_type == EnConditionType.MF_CONDITION_IES_RESULT)
            {
                // Apart from 0, each code is one bit, which get_sql_predicat checks with a bitwise
                // AND.
                bool is_ok = false;
                if (value == "Статус не выставлен")
                {
                    is_ok = true;
                    item.int_val = 0;
                }
                if (value == "Ошибка по ИЭС1")
                {
                    is_ok = true;
                    item.int_val = 1;
                }
                if (value == "ИЭС1 - ОК")
                {
                    is_ok = true;
                    item.int_val = 4;
                }
                if (value == "Ошибка по ИЭС2")
                {
                    is_ok = true;
                    item.int_val = 8;
                }
                if (value == "ИЭС2 - предупр.")
                {
                    is_ok = true;
                    item.int_val = 16;
                }
                if (value == "ИЭС2 - ОК")
                {
                    is_ok = true;
                    item.int_val = 32;
                }
                if (is_ok)
                {
                    item.is_msg_filter = true;
                    return item;
                }
            }
            else if (c_type == EnConditionType.MF_CONDITION_KEY_TYPE)
            {
                // 101 and 102 are the only codes that get_sql_predicat turns into LIKE tests.
                bool is_ok = false;
                if (value == "K-тип (сводный)")
                {
                    is_ok = true;
                    item.int_val = 101;
                }
                if (value == "G-тип (головной)")
                {
                    is_ok = true;
                    item.int_val = 102;
                }
                if (is_ok)
                {
                    item.is_msg_filter = true;
                    return item;
                }
            }

            // Reached for an unknown type or a value that was not accepted.
            return null;
        }

        /// <summary>
        /// Fills the choice list for a type, and every entry is one that create_new_condition
        /// accepts, so picking one yields a non-null item. Date entries begin with the day count
        /// followed by a label, which the parser drops. An unknown type gets an empty list rather
        /// than null.
        /// </summary>
        public static void get_predefined_str_list(EnConditionType c_type, out List<String> str_vals)
        {
            str_vals = new List<string>();
            if (c_type == EnConditionType.EF_CONDITION_DATE_LAST)
            {
                str_vals.Add("1 (день)");
                str_vals.Add("7 (неделя)");
                str_vals.Add("31 (месяц)");
            }
            else if (c_type == EnConditionType.EF_CONDITION_EVT_CATEGORY)
            {
                str_vals.Add("ERROR");
                str_vals.Add("WARNING");
                str_vals.Add("INFO");
                str_vals.Add("DEBUG");
                str_vals.Add("TRACE");
            }
            if (c_type == EnConditionType.MF_CONDITION_DATE_LAST)
            {
                str_vals.Add("1 (день)");
                str_vals.Add("7 (неделя)");
                str_vals.Add("31 (месяц)");
            }
            if (c_type == EnConditionType.FNS_CONDITION_DATE_LAST)
            {
                str_vals.Add("1 (день)");
                str_vals.Add("3");
                str_vals.Add("7 (неделя)");
                str_vals.Add("31 (месяц)");
            }
            else if (c_type == EnConditionType.MF_CONDITION_DOC_TYPE)
            {
                str_vals.Add("Отчет K-типа (сводный)");
                str_vals.Add("Отчет G-типа (головной)");
                str_vals.Add("Квитанция ИЭС1");
                str_vals.Add("Квитанция ИЭС2");
            }
            else if (c_type == EnConditionType.MF_CONDITION_IES_RESULT)
            {
                str_vals.Add("Статус не выставлен");
                str_vals.Add("Ошибка по ИЭС1");
                str_vals.Add("ИЭС1 - ОК");
                str_vals.Add("Ошибка по ИЭС2");
                str_vals.Add("ИЭС2 - предупр.");
                str_vals.Add("ИЭС2 - ОК");
            }
            else if (c_type == EnConditionType.MF_CONDITION_KEY_TYPE)
            {
                str_vals.Add("K-тип (сводный)");
                str_vals.Add("G-тип (головной)");
            }
        }
        /// <summary>
        /// Heading text for a condition type; the event and message date types share the same
        /// heading, and unknown types give "".
        /// </summary>
        public static String get_text_condition_name(EnConditionType condition)
        {
            if (condition == EnConditionType.EF_CONDITION_DATE_LAST)
                return "Период";
            else if (condition == EnConditionType.EF_CONDITION_EVT_CATEGORY)
                return "Уровень логирования";
            else if (condition == EnConditionType.FNS_CONDITION_DATE_LAST)
                return "Дата загрузки документа";
            else if (condition == EnConditionType.MF_CONDITION_DATE_LAST)
                return "Период";
            else if (condition == EnConditionType.MF_CONDITION_DOC_TYPE)
                return "Тип документа";
            else if (condition == EnConditionType.MF_CONDITION_IES_RESULT)
                return "Результат обработки от сервера";
            else if (condition == EnConditionType.MF_CONDITION_KEY_TYPE)
                return "Тип отчетности";

            return "";
        }

        public RCConditionItem()
        {

        }

        /// <summary>
        /// Sets only the type; int_val stays -1, so the date predicates subtract nothing until a
        /// value is assigned.
        /// </summary>
        public RCConditionItem(EnConditionType _type)
        {
            type = _type;
        }

        /// <summary>
        /// Field-by-field copy through copy_from; RCMUserFilter uses it so that its list never
        /// shares items with the caller's.
        /// </summary>
        public RCConditionItem(RCConditionItem _other)
        {
            copy_from(_other);
        }

        /// <summary>
        /// Rebuilds an item from text written by pack_to_xml, using the first RCConditionItem
        /// element anywhere in the document. If there is none, the item keeps its defaults. Every
        /// child is cast to XmlElement, so all children must be elements; the line breaks
        /// pack_to_xml writes are insignificant whitespace, which XmlDocument drops by default.
        /// Tags may come in any order, unknown tags are ignored and a missing tag leaves its
        /// default. Non-numeric text in type, dlg_type or int_val makes Int32.Parse throw.
        /// </summary>
        public RCConditionItem(String xml_str)
        {
            XmlDocument ddoc = new XmlDocument();

            StringReader sr = new StringReader(xml_str);
            ddoc.Load(sr);

            // The XmlNodeList indexer returns null when no element matched, which the next check
            // relies on.
            XmlNode root = ddoc.GetElementsByTagName("RCConditionItem")[0];
            if (root == null)
                return;

            XmlElement node = null;

            for (int i = 0; i < root.ChildNodes.Count; i++)
            {
                node = (XmlElement)root.ChildNodes[i];

                if (node.Name == "type")
                    type = (EnConditionType)Int32.Parse(node.InnerText);
                if (node.Name == "dlg_type")
                    dlg_type = (EnConditionDlgType)Int32.Parse(node.InnerText);
                if (node.Name == "str_val")
                    str_val = node.InnerText;
                if (node.Name == "int_val")
                    int_val = Int32.Parse(node.InnerText);
                // Only the exact text "true" after trimming sets the flag; "True" or "1" read as
                // false.
                if (node.Name == "is_event_filter")
                    is_event_filter = (node.InnerText.Trim() == "true");
                if (node.Name == "is_msg_filter")
                    is_msg_filter = (node.InnerText.Trim() == "true");
            }
            return;
        }

        /// <summary>
        /// is_event_filter and is_msg_filter are written as "true" or "false", so a round trip
        /// through this XML keeps both.
        /// </summary>
        public string pack_to_xml()
        {
            // One root element with one child per field, the layout the string constructor and
            // RCMUserFilter's XML branch read. Only str_val goes through xml_utils.str_to_xml; the
            // enums are written as their integer values.
            String res = "<RCConditionItem>\r\n" +
                         "\r\n<type>" + ((int)type).ToString() + "</type>" +
                         "\r\n<dlg_type>" + ((int)dlg_type).ToString() + "</dlg_type>" +
                         "\r\n<str_val>" + xml_utils.str_to_xml(str_val) + "</str_val>" +
                         "\r\n<int_val>" + int_val.ToString() + "</int_val>" +
                         "\r\n<is_event_filter>" + (is_event_filter ? "true" : "false") + "</is_event_filter>" +
                         "\r\n<is_msg_filter>" + (is_msg_filter ? "true" : "false") + "</is_msg_filter>" +
                         "\r\n</RCConditionItem>\r\n";


            return res;
        }

        /// <summary>
        /// Copies all six fields; str_val is an immutable string, so sharing the reference cannot
        /// let one item change the other.
        /// </summary>
        public void copy_from(RCConditionItem _other)
        {
            type = _other.type;
            dlg_type = _other.dlg_type;
            int_val = _other.int_val;
            str_val = _other.str_val;
            is_event_filter = _other.is_event_filter;
            is_msg_filter = _other.is_msg_filter;
        }

        public void enum_dlg_values(out string[] dlg_strings)
        {
            dlg_strings = null;
        }

        public void set_val_by_dlg_str(String dlg_str)
        {
        }
    }
}
