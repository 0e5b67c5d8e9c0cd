/*
 * Holds a named event-log filter as an ordered list of condition items and turns it into a SQL
 * predicate. A filter is built from a list of conditions and a name, from one of five preset names
 * that create a single built-in condition and mark the filter as a system one, or from XML text
 * that pack_to_xml writes and the same string constructor reads back. get_sql_predicat walks the
 * conditions in list order, so the order every constructor keeps decides how the conditions are
 * grouped.
 */
using System;
using System.IO;
using System.Xml;
using System.Security;
using System.Collections.Generic;

namespace ixvobex
{
    // стандартные фильтры системы журналирования 

    // пользовательские фильтры 
    public class RCEvtUserFilter
    {
        public const string EFILTER_DEF_TODAY = "за сегодня";
        public const string EFILTER_DEF_WEEK = "за неделю";
        public const string EFILTER_DEF_MONTH = "за месяц";
        public const string EFILTER_DEF_ONLY_ERRORS = "только ошибки";
        public const string EFILTER_DEF_ONLY_INFO = "только осн.события";

        /// <summary>
        /// Set only by the preset branch and the copy constructor; pack_to_xml does not write it,
        /// so a filter rebuilt from its own XML reports false from get_is_system.
        /// </summary>
        protected bool is_system_filter;
        protected string filter_name = "";
        /// <summary>
        /// Order matters: get_sql_predicat joins only neighbouring items of the same type with OR,
        /// so list order decides where OR and AND fall.
        /// </summary>
        protected List<RCConditionItem> conditions = new List<RCConditionItem>();

        /// <summary>
        /// Copies the items into this filter's own list in the given order, so adding to or
        /// removing from new_items afterwards does not change the filter.
        /// </summary>
        public RCEvtUserFilter(List<RCConditionItem> new_items, string new_name)
        {
            is_system_filter = false;
            filter_name = new_name;

            conditions.Clear();

            for (int i = 0; i < new_items.Count; i++)
            {
                conditions.Add(new_items[i]);
            }
        }

        /// <summary>
        /// The argument is either a preset name or serialized XML; the default empty string gives
        /// an unnamed, non-system filter with no conditions, whose predicate is "true".
        /// </summary>
        public RCEvtUserFilter(string default_name="")
        {
            if(default_name==EFILTER_DEF_MONTH || default_name == EFILTER_DEF_TODAY || 
                default_name == EFILTER_DEF_WEEK || default_name == EFILTER_DEF_ONLY_ERRORS ||
                default_name == EFILTER_DEF_ONLY_INFO)
            {
                // ---------- фильтр за сегодня

                if(default_name== EFILTER_DEF_TODAY)
                {
                    // All five presets use the combo-list dialog type and set is_event_filter; the
                    // three date presets differ only in int_val (1, 31, 7), and the two category
                    // presets use EF_CONDITION_EVT_CATEGORY with int_val 1 or 3.
                    RCConditionItem item_today = new RCConditionItem();
                    item_today.dlg_type = RCConditionItem.EnConditionDlgType.MF_CONDITION_CMB_LIST;
                    item_today.type = RCConditionItem.EnConditionType.EF_CONDITION_DATE_LAST;
                    item_today.int_val = 1;
                    item_today.is_event_filter = true;
                    conditions.Add(item_today);
                }
                

                // ------------- фильтр месяц 
                if (default_name == EFILTER_DEF_MONTH)
                {
                    RCConditionItem item_month = new RCConditionItem();
                    item_month.dlg_type = RCConditionItem.EnConditionDlgType.MF_CONDITION_CMB_LIST;
                    item_month.type = RCConditionItem.EnConditionType.EF_CONDITION_DATE_LAST;
                    item_month.int_val = 31;
                    item_month.is_event_filter = true;
                    conditions.Add(item_month);
                }

                // ------------- фильтр неделя 
                if (default_name == EFILTER_DEF_WEEK)
                {
                    RCConditionItem item_week = new RCConditionItem();
                    item_week.dlg_type = RCConditionItem.EnConditionDlgType.MF_CONDITION_CMB_LIST;
                    item_week.type = RCConditionItem.EnConditionType.EF_CONDITION_DATE_LAST;
                    item_week.int_val = 7;
                    item_week.is_event_filter = true;
                    conditions.Add(item_week);
                }


                // ------------- фильтр только ошибки 
                if (default_name == EFILTER_DEF_ONLY_ERRORS)
                {
                    RCConditionItem item_errors = new RCConditionItem();
                    item_errors.dlg_type = RCConditionItem.EnConditionDlgType.MF_CONDITION_CMB_LIST;
                    item_errors.type = RCConditionItem.EnConditionType.EF_CONDITION_EVT_CATEGORY;
                    item_errors.int_val = 1;
                    item_errors.is_event_filter = true;
                    conditions.Add(item_errors);
                }


                // ------------- фильтр осн.события 
                if (default_name == EFILTER_DEF_ONLY_INFO)
                {
                    RCConditionItem item_info = new RCConditionItem();
                    item_info.dlg_type = RCConditionItem.EnConditionDlgType.MF_CONDITION_CMB_LIST;
                    item_info.type = RCConditionItem.EnConditionType.EF_CONDITION_EVT_CATEGORY;
                    item_info.int_val = 3;
                    item_info.is_event_filter = true;
                    conditions.Add(item_info);
                }

                filter_name = default_name;
                is_system_filter = true;


                // Returning here keeps a preset name from reaching the XML parser, which would
                // reject it as plain text.
                return;
            }


            // An empty name leaves an unnamed filter with no conditions.
            if (default_name == "") return;

            string strXML = default_name;

            XmlDocument doc = new XmlDocument();
            StringReader stream = new StringReader(strXML);
            doc.Load(stream);
            // Only the first RCEvtUserFilter element in the document is read; if there is none the
            // indexer yields null and the filter stays empty. Malformed text makes doc.Load throw.
            XmlNode configNode = doc.GetElementsByTagName("RCEvtUserFilter")[0];
            if (configNode == null) return;
            XmlElement oneConfigElem = null;

            for (int i = 0; i < configNode.ChildNodes.Count; i++)
            {
                // Each direct child is cast to XmlElement, so the element must contain only child
                // elements. Unknown tags are skipped, a repeated filter_name keeps the last value,
                // and conditions are appended in document order.
                oneConfigElem = (XmlElement)configNode.ChildNodes[i];
                if (oneConfigElem.Name == "filter_name") filter_name = oneConfigElem.InnerText.Trim();

                if (oneConfigElem.Name == "RCConditionItem") conditions.Add(new RCConditionItem(oneConfigElem.OuterXml));
            }
        }

        public string pack_to_xml()
        {
            // Writes the format the string constructor reads back: the name goes through
            // SecurityElement.Escape so characters such as < and & survive, and each condition
            // appends its own XML in list order.
            string val = "\r\n<RCEvtUserFilter>\r\n";
            val += "<filter_name>";
            val += SecurityElement.Escape(filter_name);
            val += "</filter_name>";

            for (int i = 0; i < conditions.Count; i++)
            {
                val += conditions[i].pack_to_xml();
            }

            val += "\r\n</RCEvtUserFilter>";
            return val;
        }

        public bool get_is_system()
        {
            return is_system_filter;
        }

        /// <summary>
        /// Unlike the list constructor, this carries over the system flag and builds each item with
        /// the RCConditionItem constructor that takes another item.
        /// </summary>
        public RCEvtUserFilter(RCEvtUserFilter other)
        {
            is_system_filter = other.is_system_filter;
            filter_name = other.filter_name;
            conditions.Clear();

            for (int i = 0; i < other.conditions.Count; i++)
            {
                conditions.Add(new RCConditionItem(other.conditions[i]));
            }
        }


        // получить строку с именем фильтра 
        public string get_filter_name()
        {
            return filter_name;
        }

        // -------------------------------------------
        public string get_sql_predicat()
        {
            string tmp_and = ""; // сканкатенация блоков, включенных через AND 
            string tmp_or = ""; // тема же только для блоков, включенных через OR 
            RCConditionItem.EnConditionType lastType = RCConditionItem.EnConditionType.EF_CONDITION_DATE_LAST;

            // A filter with no conditions matches every row.
            if (conditions.Count==0) return "true";

            for (int i = 0; i < conditions.Count; i++)
            {
                if (i == 0)
                {
                    lastType = conditions[i].type;
                    tmp_or = "(";
                    tmp_or += conditions[i].get_sql_predicat("", false);
                    tmp_or += ") ";
                }
                else
                {
                    // A type change closes the current OR run and appends it to tmp_and as one
                    // parenthesised group; types A, B, A therefore give three AND groups, not two.
                    if (conditions[i].type != lastType)
                    {
                        if (tmp_and != "") tmp_and += " AND ";
                        tmp_and += "(";
                        tmp_and += tmp_or;
                        tmp_and += ")";

                        tmp_or = "";
                    }


                    lastType = conditions[i].type;

                    // Trace for types A, A, B with predicates p1, p2, p3: after two items tmp_or
                    // is "(p1)  OR (p2) "; at B that run moves into tmp_and as "((p1)  OR (p2) )"
                    // and tmp_or restarts as "(p3) ".
                    if (tmp_or == "")
                    {
                        tmp_or = "(";
                        tmp_or += conditions[i].get_sql_predicat("", false);
                        tmp_or += ") ";
                    }
                    else
                    {
                        tmp_or += " OR ";
                        tmp_or += "(";
                        tmp_or += conditions[i].get_sql_predicat("", false);
                        tmp_or += ") ";
                    }
                }
            }

            // The last OR run is never flushed inside the loop, so it is added here, giving "((p1)
            // OR (p2) ) AND ((p3) )" for the trace above and "((p1) )" for a single condition.
            if (tmp_and != "") tmp_and += " AND ";

            tmp_and += "(";
            tmp_and += tmp_or;
            tmp_and += ")";


            return tmp_and;

        }



    }
}
