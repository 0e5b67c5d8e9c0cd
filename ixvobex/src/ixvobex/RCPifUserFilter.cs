/*
 * Holds a named filter over s_pif_files as a list of condition items and turns it into an SQL
 * predicate on the creation date or into XML. A filter is built in one of four ways: from one of
 * three predefined names, from the XML that pack_to_xml writes, from a list of conditions, or as a
 * copy of another filter. Predefined filters get a single "last N days" condition and are flagged
 * as system filters. The other constructors fill the name and conditions from their input.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace ixvobex
{
    public class RCPifUserFilter
    {
        public const string PIF_FILTER_DEF_TODAY = "за сегодня";
        public const string PIF_FILTER_DEF_WEEK = "за неделю";
        public const string PIF_FILTER_DEF_MONTH = "за месяц";

        protected bool is_system_filter = false;
        public bool get_is_system()
        {
            return is_system_filter;
        }

        /// <summary>
        /// The string constructor matches its trimmed argument against this set to decide between
        /// building a predefined filter and parsing XML.
        /// </summary>
        protected HashSet<string> system_filters_names = new HashSet<string>()
        {
            PIF_FILTER_DEF_TODAY,
            PIF_FILTER_DEF_WEEK,
            PIF_FILTER_DEF_MONTH
        };

        /// <summary>
        /// Goes by the name only, so a filter built from a list whose name equals one of the three
        /// constants also counts as a date filter.
        /// </summary>
        public bool is_date_filter()
        {
            if (filter_name == PIF_FILTER_DEF_TODAY || filter_name == PIF_FILTER_DEF_WEEK || filter_name == PIF_FILTER_DEF_MONTH)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Expects an empty conditions list, because each branch writes into index 0. The three
        /// names differ, so at most one branch runs. The window is 1, 7 or 31 days.
        /// </summary>
        protected void _construct_from_name(string f_name)
        {
            filter_name = f_name.Trim();
            is_system_filter = true;
            // создаем предопределенные фильтры
            if (f_name == PIF_FILTER_DEF_TODAY)
            {
                conditions.Add(new RCConditionItem());

                conditions[0].dlg_type = RCConditionItem.EnConditionDlgType.MF_CONDITION_CMB_LIST;
                conditions[0].is_msg_filter = true;
                conditions[0].is_event_filter = false;
                conditions[0].str_val = "";
                conditions[0].type = RCConditionItem.EnConditionType.MF_CONDITION_DATE_LAST;
                conditions[0].int_val = 1;
            } if (f_name == PIF_FILTER_DEF_WEEK)
            {
                conditions.Add(new RCConditionItem());

                conditions[0].dlg_type = RCConditionItem.EnConditionDlgType.MF_CONDITION_CMB_LIST;
                conditions[0].is_msg_filter = true;
                conditions[0].is_event_filter = false;
                conditions[0].str_val = "";
                conditions[0].type = RCConditionItem.EnConditionType.MF_CONDITION_DATE_LAST;
                conditions[0].int_val = 7;
            } if (f_name == PIF_FILTER_DEF_MONTH)
            {
                conditions.Add(new RCConditionItem());

                conditions[0].dlg_type = RCConditionItem.EnConditionDlgType.MF_CONDITION_CMB_LIST;
                conditions[0].is_msg_filter = true;
                conditions[0].is_event_filter = false;
                conditions[0].str_val = "";
                conditions[0].type = RCConditionItem.EnConditionType.MF_CONDITION_DATE_LAST;
                conditions[0].int_val = 31;
            }
        }

        protected string filter_name = "";
        protected List<RCConditionItem> conditions = new List<RCConditionItem>();


        /// <summary>
        /// Runs of adjacent conditions with the same type are OR-ed into one group, and the groups
        /// are AND-ed together. For types A, A, B with predicates p1, p2, p3 the trace gives "((p1)
        /// OR (p2) ) AND ((p3) )". Two conditions of the same type that are not adjacent end up in
        /// separate groups, and those groups are AND-ed.
        /// </summary>
        public string get_sql_predicat()
        {
            string p_col = "s_pif_files.date_cr";

            string all_ist = "";
            string last_ist = "";
            RCConditionItem.EnConditionType last_itct = RCConditionItem.EnConditionType.EF_CONDITION_DATE_LAST;
            // проверяем, что нет элементов фильтра без заданного действия с условиями - группируем
            // по первой попавшейся записи(инициализируем первую запись, что бы в первом цикле перебора создавался предикат)
            if (conditions.Count == 0) return "true";// без фильтров условий работа невозможно

            for (int ix = 0; ix < conditions.Count; ix++)
            {
                if (ix == 0)
                {
                    last_itct = conditions[ix].type;
                    last_ist = "(" + conditions[ix].get_sql_predicat(p_col,true) + ") ";
                    continue;
                }
                else
                {
                    // A change of type closes the group built so far and appends it to all_ist
                    // before the new group starts.
                    if (conditions[ix].type != last_itct)
                    {
                        if (all_ist != "")
                        {
                            all_ist += " AND ";
                        }
                        all_ist += "(";
                        all_ist += last_ist;
                        all_ist += ")";
                        last_ist = "";
                    }
                    last_itct = conditions[ix].type;

                    if (last_ist == "")
                    {
                        last_ist = "(" + conditions[ix].get_sql_predicat(p_col, true) + ") ";
                    }
                    else
                    {
                        last_ist += " OR ";
                        last_ist = last_ist + "(" + conditions[ix].get_sql_predicat(p_col, true) + ") ";
                    }
                }
            }
            // The last open group is never closed inside the loop, so it is appended here.
            if (all_ist != "")
            {
                all_ist += " AND ";
            }
            all_ist += "(";
            all_ist += last_ist;
            all_ist += ")";
            return all_ist;
        }

        /// <summary>
        /// A trimmed predefined name bypasses XML parsing entirely. Any other string must be XML
        /// with an RCPifUserFilter element.
        /// </summary>
        public RCPifUserFilter(string xml_str)
        {
            string fil_n = xml_str.Trim();
            if (system_filters_names.Contains(fil_n))
            {
                _construct_from_name(fil_n);
                return;
            }


            XmlDocument q_doc = new XmlDocument();
            // Leaving the resolver null stops the load from fetching any external DTD or entity.
            q_doc.XmlResolver = null;
            StringReader rdr = new System.IO.StringReader(xml_str);
            q_doc.Load(rdr);

            XmlNode pred = q_doc.GetElementsByTagName(@"RCPifUserFilter")[0];
            // If there is no RCPifUserFilter element, the indexer returns null. The filter then
            // stays unnamed with no conditions, and get_sql_predicat yields "true".
            if (pred == null)
            {
                return;
            }
            XmlElement el;
            // Only filter_name and RCConditionItem children are used; other element names are
            // ignored. Each condition is rebuilt from its own OuterXml.
            for (int i = 0; i < pred.ChildNodes.Count; i++)
            {
                el = (XmlElement)pred.ChildNodes[i];
                if (el.Name == "filter_name") filter_name = el.InnerText.Trim();
                if (el.Name == "RCConditionItem") conditions.Add(new RCConditionItem(el.OuterXml));
            }
        }

        /// <summary>
        /// Writes the element layout that the XML constructor reads back. Each condition supplies
        /// its own XML.
        /// </summary>
        public string pack_to_xml()
        {
            string outs = "\r\n<RCPifUserFilter>\r\n";

            outs += "<filter_name>";
            // The name is written with XML escaping, so the constructor can load it again.
            outs += System.Security.SecurityElement.Escape(filter_name);
            outs += "</filter_name>";

            for (int i = 0; i < conditions.Count; i++)
            {
                outs += conditions[i].pack_to_xml();
            }
            
            outs += "\r\n</RCPifUserFilter>";
            return outs;
        }

        /// <summary>
        /// Builds a user filter, so is_date_filter still depends only on new_name. Each item is
        /// passed through the RCConditionItem copy constructor rather than being added directly.
        /// </summary>
        public RCPifUserFilter(List<RCConditionItem> new_items, string new_name)
        {
            // стираем фильтры из объекта
            is_system_filter = false;

            filter_name = new_name;
            conditions.Clear();
            // вставляем фильтры в объект
            for (int i = 0; i < new_items.Count; i++)
            {
                conditions.Add(new RCConditionItem(new_items[i]));
            }
        }
        /// <summary>
        /// Carries over the system flag as well, so a copy of a predefined filter still reports
        /// itself as a system filter.
        /// </summary>
        public RCPifUserFilter(RCPifUserFilter other)
        {
            // стираем фильтры из объекта
            is_system_filter = other.is_system_filter;
            filter_name = other.filter_name;

            // вставляем фильтры в объект
            conditions.Clear();
            for (int i = 0; i < other.conditions.Count; i++)
            {
                conditions.Add(new RCConditionItem(other.conditions[i]));
            }
        }

        public string get_filter_name()
        {
            return filter_name;
        }
    }
}
