/*
 * Keeps a named list of conditions and turns it into one SQL WHERE fragment, grouping adjacent
 * conditions of the same type with OR and joining the groups with AND. The string constructor
 * either builds one of five built-in filters, recognised by their display name, or reads a filter
 * from the XML that pack_to_xml writes, passing each nested item to RCConditionItem's XML
 * constructor. The other constructors deep-copy the conditions, so filters never share items.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace ixvobex
{
    public class RCMUserFilter
    {
        /// <summary>
        /// These names are both display text and keys: the string constructor compares its argument
        /// with all five, and is_date_filter compares filter_name with the three date names.
        /// </summary>
        public const string MFILTER_DEF_TODAY = "за сегодня";
        public const string MFILTER_DEF_WEEK = "за неделю";
        public const string MFILTER_DEF_MONTH = "за месяц";
        public const string MFILTER_DEF_ONLY_K = "только K";
        public const string MFILTER_DEF_ONLY_G = "только G";

        /// <summary>
        /// True only for filters built from a built-in name or copied from one. It is not written
        /// to XML, so a filter that is packed and reloaded is no longer a system filter.
        /// </summary>
        protected bool is_system_filter;


        /// <summary>
        /// Decided by the name alone, so a user filter holding date conditions under another name
        /// returns false.
        /// </summary>
        public bool is_date_filter()
        {
            if ((filter_name == MFILTER_DEF_MONTH) || (filter_name == MFILTER_DEF_TODAY) || (filter_name == MFILTER_DEF_WEEK))
                return true;
            return false;
        }
        protected String filter_name = "";

        protected List<RCConditionItem> conditions = new List<RCConditionItem>();

        /// <summary>
        /// An argument equal to one of the five built-in names yields a system filter with a single
        /// MF condition. Any other argument is parsed as XML, so the default empty string reaches
        /// XmlDocument.Load with no root element and throws XmlException.
        /// </summary>
        public RCMUserFilter(string default_name = "")
        {
            if ((default_name == MFILTER_DEF_MONTH) || (default_name == MFILTER_DEF_ONLY_G) || (default_name == MFILTER_DEF_ONLY_K) || (default_name == MFILTER_DEF_TODAY) || (default_name == MFILTER_DEF_WEEK))
            {
                this.filter_name = default_name;
                is_system_filter = true;

                // The five names are distinct, so exactly one of the blocks below fills in this
                // single condition.
                conditions.Add(new RCConditionItem());


                //only G
                if (default_name == MFILTER_DEF_ONLY_G)
                {

                    conditions[0].dlg_type = RCConditionItem.EnConditionDlgType.MF_CONDITION_CMB_LIST;
                    conditions[0].is_msg_filter = true;
                    conditions[0].is_event_filter = false;
                    conditions[0].str_val = "";
                    conditions[0].type = RCConditionItem.EnConditionType.MF_CONDITION_KEY_TYPE;
                    // 102 and 101 are the key-type codes that RCConditionItem turns into G- and K-
                    // prefix tests.
                    conditions[0].int_val = 102;
                }
                //only K
                if (default_name == MFILTER_DEF_ONLY_K)
                {
                    
                    conditions[0].dlg_type = RCConditionItem.EnConditionDlgType.MF_CONDITION_CMB_LIST;
                    conditions[0].is_msg_filter = true;
                    conditions[0].is_event_filter = false;
                    conditions[0].str_val = "";
                    conditions[0].type = RCConditionItem.EnConditionType.MF_CONDITION_KEY_TYPE;
                    conditions[0].int_val = 101;
                   
                }
                //für heute
                if (default_name == MFILTER_DEF_TODAY)
                {
                    
                    conditions[0].dlg_type = RCConditionItem.EnConditionDlgType.MF_CONDITION_CMB_LIST;
                    conditions[0].is_msg_filter = true;
                    conditions[0].is_event_filter = false;
                    conditions[0].str_val = "";
                    conditions[0].type = RCConditionItem.EnConditionType.MF_CONDITION_DATE_LAST;
                    // With RCConditionItem's end-of-day cutoff, 1 day back admits everything from
                    // today on; 7 and 31 below widen the window the same way.
                    conditions[0].int_val = 1;
                }
                //für die Woche
                if (default_name == MFILTER_DEF_WEEK)
                {
                    
                    conditions[0].dlg_type = RCConditionItem.EnConditionDlgType.MF_CONDITION_CMB_LIST;
                    conditions[0].is_msg_filter = true;
                    conditions[0].is_event_filter = false;
                    conditions[0].str_val = "";
                    conditions[0].type = RCConditionItem.EnConditionType.MF_CONDITION_DATE_LAST;
                    conditions[0].int_val = 7;
                }
                //für den Monat
                if (default_name == MFILTER_DEF_MONTH)
                {
                    
                    conditions[0].dlg_type = RCConditionItem.EnConditionDlgType.MF_CONDITION_CMB_LIST;
                    conditions[0].is_msg_filter = true;
                    conditions[0].is_event_filter = false;
                    conditions[0].str_val = "";
                    conditions[0].type = RCConditionItem.EnConditionType.MF_CONDITION_DATE_LAST;
                    conditions[0].int_val = 31;
                }
                return;
            }
            else
            {
                XmlDocument ddoc = new XmlDocument();
                StringReader sr = new StringReader(default_name);
                ddoc.Load(sr);

                // Uses the first RCMUserFilter element anywhere in the document. If there is none,
                // the filter stays unnamed and empty, so get_sql_predicat returns "true".
                XmlNode root = ddoc.GetElementsByTagName("RCMUserFilter")[0];
                if (root == null)
                    return;

                XmlElement node = null;
                for (int i = 0; i < root.ChildNodes.Count; i++)
                {
                    // Every child of the root must be an element, or the cast throws; tags other
                    // than the two below are skipped.
                    node = (XmlElement)root.ChildNodes[i];
                    if (node.Name == "filter_name")
                        filter_name = node.InnerText.Trim();
                    // Each item is reparsed from its own OuterXml in document order, and the
                    // grouping in get_sql_predicat depends on that order.
                    if (node.Name == "RCConditionItem")
                        conditions.Add(new RCConditionItem(node.OuterXml));
                }
            }
        }

        /// <summary>
        /// Produces the form the string constructor reads back; the system flag is not included.
        /// </summary>
        public string pack_to_xml()
        {
            String res = "\r\n<RCMUserFilter>\r\n";
            res += "<filter_name>";
            res += xml_utils.str_to_xml(filter_name);
            res += "</filter_name>";

            for (int i = 0; i < conditions.Count; i++)
            {
                res += conditions[i].pack_to_xml();
            }

            res += "\r\n</RCMUserFilter>";
            return res;

        }
        public bool get_is_system()
        {
            return is_system_filter;
        }
        /// <summary>
        /// Copies each item through RCConditionItem's copy constructor, so later changes to the
        /// caller's items do not reach this filter; a null list throws.
        /// </summary>
        public RCMUserFilter(List<RCConditionItem> new_items, string new_name)
        {
            is_system_filter = false;
            this.filter_name = new_name;
            conditions.Clear();
            for (int i = 0; i < new_items.Count; i++)
            {
                conditions.Add(new RCConditionItem(new_items[i]));
            }

        }

        /// <summary>
        /// A deep copy that keeps the system flag, unlike a round trip through pack_to_xml.
        /// </summary>
        public RCMUserFilter(RCMUserFilter other)
        {
            is_system_filter = other.is_system_filter;
            filter_name = other.filter_name;
            conditions.Clear();
            for (int i = 0; i < other.conditions.Count; i++)
            {
                conditions.Add(new RCConditionItem(other.conditions[i]));
            }
        }

        /// <summary>
        /// Each run of consecutive conditions of one type becomes an OR group, and the groups are
        /// joined with AND. Example: types date, doc, doc with predicates p1, p2, p3 give ((p1))
        /// AND ((p2) OR (p3)), spacing aside. Only adjacent items merge, so date, doc, date gives
        /// three ANDed groups. Items are asked with default arguments, so MF dates use
        /// s_files.dt_create in UTC.
        /// </summary>
        public String get_sql_predicat()
        {
            String where_str = "";

            String group_str = "";

            // A placeholder that the first pass of the loop always overwrites.
            RCConditionItem.EnConditionType c_type = RCConditionItem.EnConditionType.EF_CONDITION_DATE_LAST;

            // An empty filter matches every row.
            if (conditions.Count == 0)
                return "true";

            for (int i = 0; i < conditions.Count; i++)
            {
                if (i == 0)
                {
                    c_type = conditions[i].type;
                    group_str = "(" + conditions[i].get_sql_predicat() + ") ";
                }
                else
                {
                    // A change of type closes the current group into where_str before a new group
                    // starts.
                    if (conditions[i].type != c_type)
                    {
                        if (where_str != "")
                            where_str += " AND ";
                        where_str += "(";
                        where_str += group_str;
                        where_str += ")";

                        group_str = "";
                    }
                    c_type = conditions[i].type;
                    if (group_str == "")
                    {
                        group_str = "(" + conditions[i].get_sql_predicat() + ") ";
                    }
                    else
                    {
                        group_str += " OR ";
                        group_str += "(" + conditions[i].get_sql_predicat() + ") ";

                    }

                }
            }

            // The last group is still open after the loop and is closed here; with a single group
            // no AND is added.
            if (where_str != "")
                where_str += " AND ";
            where_str += "(";
            where_str += group_str;
            where_str += ")";

            return where_str;
        }

        public string get_filter_name()
        {
            return filter_name;
        }
    }
}
