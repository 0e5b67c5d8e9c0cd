/*
 * Builds and holds the filter behind the outgoing, incoming and CB4-incoming file lists. It tracks
 * which named user filters and form tags are selected, an optional text search, an optional link
 * to one incoming file, and the column layout of the list. A filter comes from one of the static
 * factories, from the XML constructor (which reads what pack_to_xml writes) or from a copy. The
 * non-copy constructors re-create the three date filters as system filters, plus "только G" and
 * "только K" when the type is not MSG_FILTER_CB4_IN, and pack_to_xml never writes system filters
 * out. fill_records_from_db runs the PostgreSQL SELECT that fill_sql_query assembles from the
 * current selections, but skips it when the files_state_seq value equals the caller's last one.
 * Changing the text search resets the confirmed flag, which in turn drops the base class's pending
 * update options.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace ixvobex
{
    public class RCMFilter : RCMFilterBase
    {
        /// <summary>
        /// Each name is the key under which _init_column_arrays stores its RCColumn, and is also
        /// passed to that RCColumn as its last argument.
        /// </summary>
        public const string STR_COL_F_PIC = "Тип"; 
        public const string STR_COL_F_SHORT_NAME = "имя файла"; 
        public const string STR_COL_F_FULL_PATH = "полн.путь"; 
        public const string STR_COL_F_DOC_DATE = "отч.дата док."; 
        public const string STR_COL_F_REQ = "рекв. док."; 
        public const string STR_COL_F_TAG = "тэг"; 
        public const string STR_COL_F_PROCES_RES = "рез.обр."; 
        public const string STR_COL_F_RULE_NAME = "правило.";
        public const string STR_COL_F_CR_DATE = "дата загрузки файла";
        public const string STR_COL_F_REX_T1 = "дата созд.сообщ.";
        public const string STR_COL_F_REX_T2 = "время получения ТК"; 
        public const string STR_COL_F_REX_ADDR = "Кому";
        public const string STR_COL_F_REX_FROM = "От";
        public const string STR_COL_F_REX_STATUS = "статус отправки ЕПВВ";
        public const string STR_COL_F_GUID = "Уник.Ид.Эс.";


        /// <summary>
        /// Matches the fifteen columns _init_column_arrays creates for either base type, whose slot
        /// numbers run 0 to 14.
        /// </summary>
        public const int STR_COL_MAX_COUNT = 15; 

        /// <summary>
        /// Outgoing-message filter with the default system filters and columns; qvit_in_file_id
        /// stays -1, so no file link is applied.
        /// </summary>
        public static RCMFilter get_default_msg_out_filter() 
        {
            return new RCMFilter(EFilterBaseType.MSG_FILTER_OUT); 
        }

        
        /// <summary>
        /// True only when f_name names a user filter that reports itself as a date filter; a
        /// non-date filter with the same name does not count.
        /// </summary>
        public bool is_date_filter(string f_name)
        {
            for (int i = 0; i < this.user_filters.Count; i++)
            {
                if (this.user_filters[i].is_date_filter() == false)
                    continue;
                if (f_name == this.user_filters[i].get_filter_name())
                    return true; 

            }
            return false; 
        }

        public static RCMFilter get_default_msg_in_cb4_filter()
        {
            // CB4-incoming filters get only the three date system filters, without the G/K ones.
            return new RCMFilter(EFilterBaseType.MSG_FILTER_CB4_IN); 
        }

        public static RCMFilter get_default_msg_in_filter()
        {
            return new RCMFilter(EFilterBaseType.MSG_FILTER_IN); 
        }

        /// <summary>
        /// Outgoing filter that fill_sql_query limits to the outgoing files linked in s_files_inout
        /// to the incoming file _qvit_in_file_id; an id of 0 or below adds no restriction there.
        /// </summary>
        public static RCMFilter get_special_msgqvit(long _qvit_in_file_id)
        {
            RCMFilter ret_val = new RCMFilter(EFilterBaseType.MSG_FILTER_OUT);
            ret_val.set_special_qvit_in_file_id(_qvit_in_file_id);
            return ret_val ; 
        }

        
        /// <summary>
        /// Replaces both selections with the filter_name and form_id children of the first
        /// selected_filters element in _xml_str; if there is no such element, the current
        /// selections are kept. Names are trimmed and added without checking that such a filter
        /// exists or is not already listed, and a form_id that int.TryParse rejects is skipped.
        /// </summary>
        protected void load_selected_filters_from_xml(string _xml_str)
        {
            XmlDocument xml_doc = new XmlDocument();
            System.IO.StringReader string_reader = new System.IO.StringReader(_xml_str);
            xml_doc.Load(string_reader); 
            XmlNode selected_filters_node =
                xml_doc.GetElementsByTagName("selected_filters").Item(0);
            if (selected_filters_node == null)
                return;

            System.Xml.XmlElement xml_el_obj = null;
            user_filters_selected.Clear();
            user_forms_selected.Clear();
            for (int i = 0; i < selected_filters_node.ChildNodes.Count; i++)
            {
                xml_el_obj = (XmlElement)selected_filters_node.ChildNodes[i];
                if (xml_el_obj.Name == "filter_name")
                {                 
                    string fname =
                        xml_el_obj.InnerText.Trim();
                    user_filters_selected.Add(fname);
                }
                if (xml_el_obj.Name == "form_id")
                {
                    int val = 0;
                    if (int.TryParse(xml_el_obj.InnerText.Trim(), out val))
                    {
                        user_forms_selected.Add(val);
                    }
                }

            }           
        }

        /// <summary>
        /// Rebuilds a filter from the XML that pack_to_xml produces. The three date system filters
        /// are added first, and the G/K system filters are added when the base_type element is
        /// read, so they sit after any user filter elements that come before base_type. A document
        /// without an RCMFilter element returns right after the date filters, before base_type, the
        /// columns and the flags are set.
        /// </summary>
        public RCMFilter(string _xml_str)
        {
            user_filters.Add(new RCMUserFilter("за сегодня"));
            user_filters.Add(new RCMUserFilter("за неделю"));
            user_filters.Add(new RCMUserFilter("за месяц"));

            XmlDocument xml_doc = new XmlDocument();
            System.IO.StringReader string_reader = new System.IO.StringReader(_xml_str);
            xml_doc.Load(string_reader); 
            XmlNode s_rule_filter_node =
                xml_doc.GetElementsByTagName("RCMFilter").Item(0);
            if (s_rule_filter_node == null)
                return;

            System.Xml.XmlElement xml_el_obj = null;

            if (s_rule_filter_node.Attributes["is_expanded"] != null)
            {
                // Only the exact text "true" sets the flag, and any other value such as "True"
                // clears it; without the attribute the field initializer's true is kept.
                this.is_expanded = (s_rule_filter_node.Attributes["is_expanded"].Value.CompareTo("true") == 0);
            }

            for (int i = 0; i < s_rule_filter_node.ChildNodes.Count; i++)
            {

                xml_el_obj = (XmlElement)s_rule_filter_node.ChildNodes[i];
                if (xml_el_obj.Name == "base_type")
                {
                    // int.Parse throws on a non-numeric value; the parsed number is used directly
                    // as the enum value.
                    this.base_type = (EFilterBaseType)(int.Parse(xml_el_obj.InnerText.Trim()));
                    if (this.base_type != EFilterBaseType.MSG_FILTER_CB4_IN)
                    {
                        user_filters.Add(new RCMUserFilter("только G"));
                        user_filters.Add(new RCMUserFilter("только K"));
                    }
                }

                if (xml_el_obj.Name == "RCMUserFilter")
                {
                    user_filters.Add(new RCMUserFilter(xml_el_obj.OuterXml));
                }

                if (xml_el_obj.Name == "selected_filters")
                {
                    // Reparsing the element's outer XML lets load_selected_filters_from_xml find
                    // it as its own first selected_filters element.
                    this.load_selected_filters_from_xml(xml_el_obj.OuterXml);
                }

            }

            // Columns are built after the loop so they use the base_type read from the XML.
            this._init_column_arrays();
            confirmed_flag = false;
            is_empty = false;
            this._obj_index = 0;
        }


        /// <summary>
        /// Removes the first user filter named f_name together with its selection entry. A system
        /// filter is refused: the method returns false with _is_system_filter set. An unknown name
        /// also returns false, but with the flag left false.
        /// </summary>
        public bool remove_user_filter_by_name(string f_name, out bool _is_system_filter)
        {
            _is_system_filter = false; 
            for (int i = 0; i < user_filters.Count;i++)
            {
                if (user_filters[i].get_filter_name() == f_name)
                {
                    if (user_filters[i].get_is_system() == true)
                    {
                        _is_system_filter = true;
                        return false;
                    }
                    user_filters.RemoveAt(i); 
                    user_filters_selected.Remove(f_name);
                    return true; 
                }
            }
            return false; 
        }

        /// <summary>
        /// Builds the one-line caption in this order: direction text, quoted selected filter names
        /// in parentheses, selected forms, then text search. Every type other than MSG_FILTER_OUT
        /// is captioned as incoming.
        /// </summary>
        public override string get_caption()
        {
            string ret_val = "";
            string ret_val_tmp = "";

           
                

            if (this.base_type == EFilterBaseType.MSG_FILTER_OUT)
            {
                ret_val_tmp = "Исходящие сообщения";
            }
            else
            { 
                ret_val_tmp = "Входящие сообщения";
            }
            
            string forms_str = "";
            for (int i = 0; i < this.user_forms_selected.Count; i++)
            {
                string tag_name = "";
                // With a tag collection set, an id it does not know contributes an empty name;
                // with no collection, the numeric id itself is shown.
                if (this.own_tag_coll != null)
                {
                    RCFormTag tag =
                        this.own_tag_coll.get_tag_by_id(this.user_forms_selected[i]);
                    if (tag != null)
                        tag_name = tag.get_name();
                }
                else
                {
                    tag_name = this.user_forms_selected[i].ToString();
                }
                if (i == 0)
                {
                    forms_str = tag_name;
                }
                else
                {
                    forms_str += ", ";
                    forms_str += tag_name;
                }

            }

            if (forms_str != "")
            {
                forms_str = "формы: " + forms_str;
            }


            if (this.text_filter_val != "")
            {                
                if (forms_str != "")
                {
                    forms_str += ", "; 
                }
                forms_str += "поиск по тексту-\""; 
                string tmp = this.text_filter_val; 
                // Search text longer than 20 characters is cut to its first 17 characters plus
                // "...", so a 25-character text shows as 20 characters.
                if (tmp.Length > 20)
                {
                    tmp = tmp.Substring(0, 17); 
                    tmp += "..."; 
                }
                forms_str += tmp;
                forms_str += "\""; 
            }
            
            // Example: with "за сегодня" selected, form 3 selected and no tag collection, an
            // outgoing filter reads Исходящие сообщения ("за сегодня"), формы: 3.
            if (this.user_filters_selected.Count > 0)
            {
                ret_val = ret_val_tmp + " (";
                for (int i = 0; i < this.user_filters_selected.Count; i++)
                {
                    if (i > 0)
                        ret_val += ", ";
                    ret_val += "\"";
                    ret_val += this.user_filters_selected[i];
                    ret_val += "\"";
                }
             
                ret_val += ")";

                if (forms_str != "")
                {
                    ret_val += ", ";
                    ret_val += forms_str;
                }

            }
            else
            {
                // Text search alone also lands in the inner else branch, because it is carried in
                // forms_str.
                if (forms_str == "")
                    ret_val = ret_val_tmp + " (без фильтра)";
                else
                {
                    ret_val = ret_val_tmp + ", ";
                    ret_val += forms_str;
                }
            }

            // Captions over 150 characters keep the first 150 plus "...", so the result is at most
            // 153 characters long.
            if (ret_val.Length > 150)
            {
                ret_val = ret_val.Substring(0, 150);
                ret_val += "..."; 
            }

            return ret_val;
        }

        /// <summary>
        /// Serializes the filter as the string constructor expects it: the is_expanded attribute,
        /// the numeric base_type, each non-system user filter's own XML, and a selected_filters
        /// block only when something is selected. The text search and the qvit file id are not
        /// written.
        /// </summary>
        public string pack_to_xml()
        {
            string ret_val =
            "<RCMFilter is_expanded=";
            if (this.is_expanded)
                ret_val += "\"true\"";
            else
                ret_val += "\"false\"";

            ret_val += ">";
            ret_val += "\r\n<base_type>";
            ret_val += ((int)this.base_type).ToString();
            ret_val += "</base_type>";
            // Holds the names of all filters, system ones included, so a selected system filter is
            // still saved by name.
            SortedSet<string> existing_filters = new SortedSet<string>();

            for (int i = 0; i < this.user_filters.Count;i++)
            {
                existing_filters.Add(this.user_filters[i].get_filter_name());
                if(this.user_filters[i].get_is_system() == false)
                    ret_val += this.user_filters[i].pack_to_xml(); 
            }

            if (this.user_filters_selected.Count > 0
                 || this.user_forms_selected.Count > 0)
            {
                ret_val += "\r\n<selected_filters>"; 

                for (int i = 0; i < this.user_filters_selected.Count; i++)
                {
                    string f_name = this.user_filters_selected[i]; 
                    // A selected name with no matching filter is dropped from the output.
                    if (existing_filters.Contains(f_name))
                    {                       
                        ret_val += "\r\n<filter_name>";
                        // Escaping keeps names that contain <, >, &, quotes or apostrophes valid
                        // XML; load_selected_filters_from_xml gets the original text back through
                        // InnerText.
                        ret_val += System.Security.SecurityElement.Escape(f_name);
                        ret_val += "</filter_name>";                        
                    }
                }

                for (int i = 0; i < this.user_forms_selected.Count; i++)
                {
                    ret_val += "\r\n<form_id>";
                    ret_val += this.user_forms_selected[i];
                    ret_val += "</form_id>";
                }

                ret_val += "\r\n</selected_filters>"; 
            }


            ret_val += "\r\n</RCMFilter>\r\n";
            return ret_val;
        }

        /// <summary>
        /// Saved as the is_expanded attribute; starts as true.
        /// </summary>
        protected bool is_expanded = true; 

        /// <summary>
        /// Defaults for the factories: the date system filters, the G/K system filters unless the
        /// type is MSG_FILTER_CB4_IN, the column table for the type, unconfirmed, and state index
        /// 0.
        /// </summary>
        protected RCMFilter(EFilterBaseType _base_type)
        {
            this.base_type = _base_type;
            user_filters.Add(new RCMUserFilter("за сегодня"));
            user_filters.Add(new RCMUserFilter("за неделю"));
            user_filters.Add(new RCMUserFilter("за месяц"));
            if (this.base_type != EFilterBaseType.MSG_FILTER_CB4_IN)
            {
                user_filters.Add(new RCMUserFilter("только G"));
                user_filters.Add(new RCMUserFilter("только K"));
            }
            this._init_column_arrays();
            confirmed_flag = false;
            is_empty = false;
            this._obj_index = 0;
        }


        /// <summary>
        /// Recreates the column table for base_type. Each RCColumn gets a flag, two numbers, the
        /// base type and its name. The second number runs 0 to 14 with no repeats for either type,
        /// and check_col_header_and_img_list sizes its header array from these positions. Because
        /// the keys are the STR_COL_F_* names, the SortedList itself is ordered by name.
        /// </summary>
        protected void _init_column_arrays()
        {
            columns = new SortedList();
            columns.Add(RCMFilter.STR_COL_F_PIC,
                new RCColumn(true, 32, 0, base_type, RCMFilter.STR_COL_F_PIC));
            columns.Add(RCMFilter.STR_COL_F_DOC_DATE,
                new RCColumn(true, 90, 3, base_type, RCMFilter.STR_COL_F_DOC_DATE));
            columns.Add(RCMFilter.STR_COL_F_CR_DATE,
                new RCColumn(true, 130, 1, base_type, RCMFilter.STR_COL_F_CR_DATE));
            columns.Add(RCMFilter.STR_COL_F_SHORT_NAME,
                new RCColumn(true, 270, 2, base_type, RCMFilter.STR_COL_F_SHORT_NAME));
            columns.Add(RCMFilter.STR_COL_F_REQ,
                new RCColumn(true, 170, 4, base_type, RCMFilter.STR_COL_F_REQ));
            columns.Add(RCMFilter.STR_COL_F_PROCES_RES,
                new RCColumn(true, 170, 5, base_type, RCMFilter.STR_COL_F_PROCES_RES));
            //если это файлы ТК - добавляем отчет об их создании
            if (base_type == EFilterBaseType.MSG_FILTER_OUT)
            {
                // For outgoing filters, the send status, rule, GUID and STR_COL_F_REX_T2 columns
                // take slots 6 to 9 with the flag true, and full path takes slot 10 with the flag
                // false.
                columns.Add(RCMFilter.STR_COL_F_REX_STATUS,
              new RCColumn(true, 130, 6, base_type, RCMFilter.STR_COL_F_REX_STATUS));
                columns.Add(RCMFilter.STR_COL_F_RULE_NAME,
                    new RCColumn(true, 150, 7, base_type, RCMFilter.STR_COL_F_RULE_NAME));
                columns.Add(RCMFilter.STR_COL_F_GUID,
                    new RCColumn(true, 230, 8, base_type, RCMFilter.STR_COL_F_GUID));
                //only for output
                columns.Add(RCMFilter.STR_COL_F_REX_T2,
                    new RCColumn(true, 120, 9, base_type, RCMFilter.STR_COL_F_REX_T2));
                columns.Add(RCMFilter.STR_COL_F_FULL_PATH,
                    new RCColumn(false, 180, 10, base_type, RCMFilter.STR_COL_F_FULL_PATH));
            }
            else
            {
                // For other types, rule and GUID take slots 6 and 7 with the flag true, while
                // STR_COL_F_REX_T2 and send status take slots 8 and 9 with the flag false.
                columns.Add(RCMFilter.STR_COL_F_RULE_NAME,
                    new RCColumn(true, 150, 6, base_type, RCMFilter.STR_COL_F_RULE_NAME));
                columns.Add(RCMFilter.STR_COL_F_GUID,
                    new RCColumn(true, 230, 7, base_type, RCMFilter.STR_COL_F_GUID));
                //only for output
                columns.Add(RCMFilter.STR_COL_F_REX_T2,
                    new RCColumn(false, 120, 8, base_type, RCMFilter.STR_COL_F_REX_T2));
                columns.Add(RCMFilter.STR_COL_F_REX_STATUS,
                 new RCColumn(false, 100, 9, base_type, RCMFilter.STR_COL_F_REX_STATUS));
                columns.Add(RCMFilter.STR_COL_F_FULL_PATH,
                    new RCColumn(false, 180, 10, base_type, RCMFilter.STR_COL_F_FULL_PATH));
            }


            // These last four take slots 11 to 14 with the flag false for every type.
            columns.Add(RCMFilter.STR_COL_F_TAG,
                new RCColumn(false, 100, 11, base_type, RCMFilter.STR_COL_F_TAG));
            columns.Add(RCMFilter.STR_COL_F_REX_T1,
                new RCColumn(false, 100, 12, base_type, RCMFilter.STR_COL_F_REX_T1));
            columns.Add(RCMFilter.STR_COL_F_REX_ADDR,
                new RCColumn(false, 100, 13, base_type, RCMFilter.STR_COL_F_REX_ADDR));
            columns.Add(RCMFilter.STR_COL_F_REX_FROM,
                new RCColumn(false, 100, 14, base_type, RCMFilter.STR_COL_F_REX_FROM));
           

        }

        /// <summary>
        /// Deep-copies other into this existing object: columns, user filters and the tag
        /// collection get new objects, and the selection lists are copied item by item. Unlike the
        /// copy constructor, it does not take other's _obj_index; it adds one to its own, so
        /// get_state_index reports a change to anyone holding this object.
        /// </summary>
        public void copy_from(RCMFilter other)
        {
            _base_copy_from(other); 
            this.confirmed_flag = other.confirmed_flag;
            this.columns = new SortedList();
            // Each column is rebuilt through the RCColumn copy constructor, so the two filters do
            // not share one SortedList.
            System.Collections.IList list = other.columns.GetKeyList();
            for (int i = 0; i < list.Count; i++)
            {
                this.columns.Add(list[i], new RCColumn((RCColumn)(other.columns[list[i]])));
            }
            this.is_empty = other.is_empty;
            this.base_type = other.base_type;
            this._obj_index += 1;
            this.is_expanded = other.is_expanded;

            this.user_filters.Clear();
            for (int i = 0; i < other.user_filters.Count; i++)
            {
                this.user_filters.Add(new RCMUserFilter(other.user_filters[i]));
            }
            this.user_filters_selected.Clear();
            for (int i = 0; i < other.user_filters_selected.Count; i++)
            {
                this.user_filters_selected.Add(other.user_filters_selected[i]);
            }

            this.user_forms_selected.Clear();
            for (int i = 0; i < other.user_forms_selected.Count; i++)
            {
                this.user_forms_selected.Add(other.user_forms_selected[i]);
            }

            if (other.own_tag_coll != null)
            {
                this.own_tag_coll = new RCTagCollection(other.own_tag_coll);
            }
            else
            {
                this.own_tag_coll = null; 
            }

            this.qvit_in_file_id = other.qvit_in_file_id;
            this.text_filter_val = other.text_filter_val;
        }

        /// <summary>
        /// Performs the same deep copy as copy_from, but takes other's _obj_index unchanged, so the
        /// copy reports the same state index.
        /// </summary>
        public RCMFilter(RCMFilter other)
        {
            _base_copy_from(other); 
            this.confirmed_flag = other.confirmed_flag;
            this._obj_index = other._obj_index;
            this.base_type = other.base_type;
            this.columns = new SortedList();
            System.Collections.IList list = other.columns.GetKeyList();
            for (int i = 0; i < list.Count; i++)
            {
                this.columns.Add(list[i], new RCColumn((RCColumn)(other.columns[list[i]])));
            }
            this.is_empty = other.is_empty;
            
            this.user_filters.Clear();
            for (int i = 0; i < other.user_filters.Count; i++)
            {
                this.user_filters.Add(new RCMUserFilter(other.user_filters[i]));
            }
            this.user_filters_selected.Clear();
            for (int i = 0; i < other.user_filters_selected.Count; i++)
            {
                this.user_filters_selected.Add(other.user_filters_selected[i]);
            }

            this.user_forms_selected.Clear();
            for (int i = 0; i < other.user_forms_selected.Count; i++)
            {
                this.user_forms_selected.Add(other.user_forms_selected[i]);
            }

            if (other.own_tag_coll != null)
            {
                this.own_tag_coll = new RCTagCollection(other.own_tag_coll);
            }
            else
            {
                this.own_tag_coll = null;
            }

            this.qvit_in_file_id = other.qvit_in_file_id;
            this.is_expanded = other.is_expanded;
            this.text_filter_val = other.text_filter_val;
        }

        /// <summary>
        /// Returns the live SortedList, not a copy; changes to its RCColumn entries affect this
        /// filter directly.
        /// </summary>
        public override SortedList get_columns_config()
        {
            return columns;
        }

        public override EFilterBaseType get_filter_base_type()
        {
            return base_type;
        }

        /// <summary>
        /// Changes only base_type; the column table and the G/K system filters built for the old
        /// type stay as they were, while fill_sql_query and get_caption use the new type from their
        /// next call.
        /// </summary>
        public void set_base_type(EFilterBaseType bt)
        {
            base_type = bt; 
        }

        public EFilterBaseType get_base_type()
        {
            return base_type;
        }

        protected void set_special_qvit_in_file_id(long _new_val)
        {
            this.qvit_in_file_id = _new_val;
        }

        /// <summary>
        /// Adds a copy of _uf unless a filter with the same name already exists; in that case
        /// nothing changes and false is returned.
        /// </summary>
        public bool add_new_user_filter(RCMUserFilter _uf)
        {
            for (int i = 0; i < user_filters.Count; i++)
            {
                if (user_filters[i].get_filter_name() == _uf.get_filter_name())
                    return false;
            }
            user_filters.Add(new RCMUserFilter(_uf));
            return true; 
        }

        /// <summary>
        /// With exclusive, all form selections are cleared first. Returns true when form_id gets
        /// added, so an exclusive re-selection of an id already present still returns true, because
        /// the list was emptied. Without exclusive, an id already present returns false.
        /// </summary>
        public bool set_form_id_selected(int form_id, bool exclusive=false)
        {
            if (exclusive == true)
                this.user_forms_selected.Clear();

            if (this.user_forms_selected.Contains(form_id) == false)
            {
                this.user_forms_selected.Add(form_id);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Selects filter_name only if a user filter with that name exists; otherwise it returns
        /// false and leaves the selection as it was, even with exclusive. An existing name returns
        /// true whether or not it was already selected.
        /// </summary>
        public bool set_user_filter_selected(string filter_name, bool exclusive = false)
        {
            bool found_in_list = false; 
            for (int i = 0; i < this.user_filters.Count;i++)
            {
                if (this.user_filters[i].get_filter_name() == filter_name)
                {
                    found_in_list = true;
                }
            }


            if (found_in_list == true)
            {
                if (exclusive == true)
                    this.user_filters_selected.Clear();

                if (this.user_filters_selected.Contains(filter_name) == false)
                {
                    this.user_filters_selected.Add(filter_name);

                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// List.Remove takes only the first occurrence, so a name listed twice after XML loading
        /// needs two calls.
        /// </summary>
        public void clear_user_filter_selected(string filter_name)
        {
            if (this.user_filters_selected.Contains(filter_name) == true)
            {
                this.user_filters_selected.Remove(filter_name); 
            }
        }
        public void clear_form_id_selected(int f_id)
        {
            if (this.user_forms_selected.Contains(f_id) == true)
            {
                this.user_forms_selected.Remove(f_id);
            }
        }

        /// <summary>
        /// Returns every filter name in list order, plus the selected names that still match a
        /// filter, in selection order; selected names without a filter are left out.
        /// </summary>
        public void enum_filter_names_n_ids(out string[] f_names, out List<string> _selected_f_names)
        {
            f_names = new string[user_filters.Count];
            _selected_f_names = new List<string>();
            SortedSet<string> filter_uniqe_names = new SortedSet<string>();
            for (int i = 0; i < f_names.Length; i++)
            {
                f_names[i] = user_filters[i].get_filter_name();
                filter_uniqe_names.Add(f_names[i]);
            }

            for (int i = 0; i < user_filters_selected.Count;i++)
            {
                string selected_name =
                    user_filters_selected[i];

                if (filter_uniqe_names.Contains(selected_name) == false)
                    continue;

                _selected_f_names.Add(selected_name); 
            }
        }

        /// <summary>
        /// Stores a copy of tag_coll and drops every selected form id that has no tag in it. The
        /// loop runs backward so that RemoveAt never shifts an unvisited item into the current
        /// index.
        /// </summary>
        public void set_tags_object(RCTagCollection tag_coll)
        {
            own_tag_coll = new RCTagCollection(tag_coll); 
            for (int i = this.user_forms_selected.Count - 1; i >= 0; i--)
            {
                int form_id =
                    this.user_forms_selected[i]; 
                if (this.own_tag_coll.get_tag_by_id(form_id) == null)
                {
                    this.user_forms_selected.RemoveAt(i); 
                }
            }
        }

        /// <summary>
        /// Returns a new list, so the caller cannot change this filter's selection through it.
        /// </summary>
        public void enum_selected_forms(out List<int> selected_in_forms)
        {
            selected_in_forms =
                new List<int>(); 
            for (int i = 0; i < this.user_forms_selected.Count;i++)
            {
                selected_in_forms.Add(this.user_forms_selected[i]); 
            }
        }
        /// <summary>
        /// Clears only the named filter selection; form selections and the text search remain.
        /// </summary>
        public void clear_selected_filters()
        {
            user_filters_selected.Clear(); 
        }

        protected EFilterBaseType base_type;    //тип фильтра
        /// <summary>
        /// A value of 0 or below leaves fill_sql_query without the s_files_inout restriction; -1 is
        /// the default.
        /// </summary>
        private long qvit_in_file_id = -1L;     //спец. инфо - для сообщ, от которых на вход
                                                //загружена кв-я  
        private List<RCMUserFilter> user_filters = new List<RCMUserFilter>();
        /// <summary>
        /// Holds selected filter names, not indexes; fill_sql_query and pack_to_xml match them
        /// against user_filters by name.
        /// </summary>
        private List<string> user_filters_selected = new List<string>();
        /// <summary>
        /// Holds selected form (tag) ids; fill_sql_query joins them with OR as tag_id tests.
        /// </summary>
        private List<int> user_forms_selected = new List<int>(); 

        /// <summary>
        /// Returned by get_state_index; set to 0 by the non-copy constructors, taken over by the
        /// copy constructor and increased by copy_from.
        /// </summary>
        protected int _obj_index; //показатель изменения фильтра
        private bool confirmed_flag;         //правило подтверждено (да/нет)?
        public bool is_empty;                 //запись пустая? 
        /// <summary>
        /// Holds the trimmed search text of at least 4 characters, or an empty string when no text
        /// search is active.
        /// </summary>
        private string text_filter_val = ""; 
        
        protected SortedList columns;
        /// <summary>
        /// Used by get_caption for form names; null until set_tags_object or a copy supplies one.
        /// </summary>
        private RCTagCollection own_tag_coll = null;

        public void set_is_expanded(bool _ise)
        {
            this.is_expanded = _ise; 
        }

        public bool get_is_expanded()
        {
            return this.is_expanded; 
        }

        /// <summary>
        /// Hides the short-name column and clears confirmed_flag directly, without
        /// after_confirmed_change, so the base class's update options are kept.
        /// </summary>
        public void test_addition()
        {
            ((RCColumn)this.columns[RCMFilter.STR_COL_F_SHORT_NAME]).is_on = false;
            confirmed_flag = false;
        }


        public override bool text_search_is_avail()
        {
            return true; 
        }

        public override string text_search_get_hint()
        {
            return "поиск по имени файла ЭС, Уник.ИД ЭС...";
        }

        public override bool text_search_is_using_now()
        {
            return (this.text_filter_val.Length > 0 ); 
        }

        /// <summary>
        /// Trims the value first. One to three characters are rejected with false and nothing
        /// changes, while an empty value clears the search. A real change resets confirmation and
        /// returns true, and setting the same value again returns false. For example, "ab" gives
        /// false, and "  abcd " stores "abcd" and gives true.
        /// </summary>
        public override bool text_search_set_curr_val(string _new_val)
        {
            _new_val = _new_val.Trim();
            string new_filter = ""; 
            if (_new_val.Length > 0)
            {
                if (_new_val.Length < 4)
                    return false; 

                new_filter = _new_val; 
            }
            if (this.text_filter_val != new_filter)
            {
                this.reset_confirmed();
                this.text_filter_val = new_filter;
                return true; 
            }
            return false; 
        }


        public override bool is_confirmed()
        {
            return confirmed_flag;
        }
        /// <summary>
        /// Both set and reset go through after_confirmed_change, which drops the pending min/max
        /// update options.
        /// </summary>
        public override void set_confirmed()
        {
            confirmed_flag = true;

            this.after_confirmed_change(); 
        }
        public override void reset_confirmed()
        {
            confirmed_flag = false;

            this.after_confirmed_change(); 
        }

        public override int get_state_index()
        {
            return _obj_index;
        }


        
        /// <summary>
        /// Builds the full SELECT for the current state. Conditions are added to the io_type test
        /// with AND in a fixed order: qvit link, selected user filters, form tags, text search.
        /// Each selected filter's predicate is put in parentheses and joined with AND, with one
        /// more pair around the group when more than one filter is on; form tags are joined with
        /// OR. Example, spacing aside: filters A and B plus forms 3 and 5 on an outgoing filter
        /// give WHERE s_files.io_type = 0 AND ((pA) AND (pB)) AND ( tag_id=3 OR tag_id=5).
        /// </summary>
        protected string fill_sql_query()
        {
            //
            //команда формирования запроса SQL

            string SQL_PRE_WHERE = "";
            // Only MSG_FILTER_OUT maps to io_type 0; incoming and CB4-incoming both use 1.
            if (this.base_type == EFilterBaseType.MSG_FILTER_OUT)
            {
                SQL_PRE_WHERE = " WHERE s_files.io_type = 0";
            }
            else
            {
                SQL_PRE_WHERE = " WHERE s_files.io_type = 1";
            }

            if (qvit_in_file_id > 0)
            {
                SQL_PRE_WHERE += " AND ";
                SQL_PRE_WHERE +=
                    "( s_files.file_id "
                    +" IN (SELECT file_id_out FROM s_files_inout WHERE file_id_in = "
                    + qvit_in_file_id.ToString()    //идентификатор КВЗ
                    +")) ";
            }

            string SQL_PRE_WHERE_TMP = "";
            int on_count = 0; 
            // Walks user_filters rather than the selection, so the predicates follow filter order
            // and selected names without a filter add nothing.
            for (int i = 0; i < user_filters.Count;i++)
            {
                string f_name = user_filters[i].get_filter_name();
              
                if (user_filters_selected.Contains(f_name) == true)
                {
                    on_count++; 
                    if (SQL_PRE_WHERE_TMP != "")
                        SQL_PRE_WHERE_TMP += " AND ";
                    SQL_PRE_WHERE_TMP += "(";
                    SQL_PRE_WHERE_TMP += user_filters[i].get_sql_predicat();
                    SQL_PRE_WHERE_TMP += ")";
                }
            }
            

            //формируем дополнительный SQL-предикат по тегам
            string forms_sql_pred = ""; 
            for (int i = 0; i < this.user_forms_selected.Count; i++)
            {
                if (forms_sql_pred != "")
                    forms_sql_pred += " OR "; 
                forms_sql_pred += (" tag_id=" + this.user_forms_selected[i].ToString()); 
            }


            if (SQL_PRE_WHERE_TMP != "")
            {
                SQL_PRE_WHERE += " AND "; 
                if (on_count > 1)
                    SQL_PRE_WHERE += "(";
                SQL_PRE_WHERE += SQL_PRE_WHERE_TMP;
                if (on_count > 1)
                    SQL_PRE_WHERE += ") "; 
            }

            if (forms_sql_pred != "")
            {
                SQL_PRE_WHERE += " AND (";
                SQL_PRE_WHERE += forms_sql_pred; 
                SQL_PRE_WHERE += ") ";
            }

            bool add_limit_flag = false; 
            //если есть текстовый фильтр 
            if (this.text_filter_val != "")
            {
                // The returned pattern is concatenated directly after each ILIKE; an empty pattern
                // adds no condition and no row limit.
                string text_val = sql_utils.str_to_text_search_pattern(this.text_filter_val);
                if (text_val != "")
                {
                    // ILIKE is PostgreSQL's case-insensitive LIKE; the text is matched against the
                    // names and GUIDs of both the file and its transport file.
                    SQL_PRE_WHERE += (
                        " AND ("
                        + " s_files.f_short_name ILIKE " + text_val
                        + " OR s_files.file_guid ILIKE " + text_val
                        + " OR s_files.file_guid2 ILIKE " + text_val
                        + " OR s_tr_files.f_short_name ILIKE " + text_val
                        + " OR s_tr_files.file_guid ILIKE " + text_val  
                        
                        + " ) ");
                    add_limit_flag = true; 
                }
            }

             // The LEFT JOINs keep files that have no transport file, with their s_tr_files
             // columns NULL. Ordering by transport file id descending with NULLS LAST places rows
             // that share a transport file next to each other, and the grouping in
             // fill_records_from_db depends on that.
             string SQL_COM = "SELECT "
                    +" s_files.file_id as f_file_id"
                    + ", s_files.dt_create"
                    + ", s_files.f_short_name"
                    + ", s_files.f_path"
                    + ", s_files.doc_date"
                    + ", s_files.str_doc_req"
                    + ", s_files.doc_internal_type"
                    + ", s_files.tag_id"
                    + ", s_files.str_proc_res"
                    + ", s_files.proc_status"
                    + ", s_files.s_rule_id"
                    + ", s_files.s_rule_str_name"
                    + ", s_files.io_type"
                    + ", s_files.file_guid as file_guid"
                    + ", s_files.p5_tr_file_id"
                    + ", s_tr_files.crea_time_rex as rex_t1"
                    + ", s_tr_files.evt_time as rex_t2"
                    + ", s_tr_files.deliv_status as rex_status"
                    + ", s_tr_files.rex_addr as rex_addr"
                    + ", s_tr_files.f_short_name as rex_f_short_name"
                    + ", s_tr_files.f_path as rex_f_path"
                    + ", s_tr_files.crea_time as rex_dt_create"
                    + ", s_tr_files.s_rule_str_name as rex_rule_str_name"
                    + ", s_tr_files.s_rule_id as rex_rule_id"
                    + ", s_tr_files.rex_from as rex_from "
                    + ", s_tr_files.tr_file_id as rex_file_id "
                    + ", s_tr_files.file_guid as tr_file_guid "
                    + ", s_tr_files.tk_req "
                    + ", s_tr_files.p5_txt_status "
                
                    + " FROM s_files LEFT JOIN s_files2tr  ON s_files.file_id = s_files2tr.file_id "
                    + " LEFT JOIN s_tr_files  ON s_files2tr.tr_file_id  = s_tr_files.tr_file_id "
            
                    +   SQL_PRE_WHERE

                    +   " ORDER BY "
                    + " s_tr_files.tr_file_id DESC NULLS LAST, "
                    + "  s_files.file_id DESC"; 

            // Only a text search caps the result at 500 rows.
            if (add_limit_flag == true)
            {
                SQL_COM += " LIMIT 500"; 
            }

            return SQL_COM; 
        }
       


        /// <summary>
        /// Reloads the list only when the files_state_seq value differs from new_msg_id; an
        /// unchanged value returns with elems and sbar_info null and new_msg_id untouched.
        /// Otherwise each row becomes a document element, preceded by a transport element (second
        /// constructor argument true) whenever the row's rex_file_id differs from the previous
        /// row's. For example, rex ids 7, 7, 5, NULL give T7, D, D, T5, D, D. elems stays null when
        /// no rows come back, but sbar_info is built either way.
        /// </summary>
        public override void fill_records_from_db(out RMessageList elems, PsDb db_conn, ref long new_msg_id, out RCTagListInfo sbar_info)
        {
            //
            //считывание записи из списка "сообщения (приходящие)"

            sbar_info = null; 

            //целочисленная переменная
            long message_id = db_conn.get_seq_val("files_state_seq", true);

            

            int out_tk_cnt = 0; 
            int out_cnt = 0;

            if (message_id == new_msg_id) //значения не изменились?
            {
                elems = null; //возвращаем пустой список записей
                return; //выходим из процедуры
            }

            // new_msg_id is updated before the query runs, so if anything below throws, the
            // caller's value has still moved on.
            new_msg_id = message_id; 

            elems = null;
            int ie = 0; //счетчик заполнения списка

            Npgsql.NpgsqlDataReader _p_dr = null; //объект "читатель БД"

            string SQL_COM = this.fill_sql_query();


            db_conn.do_exec_query(SQL_COM, out _p_dr, true, true);


            List<RMessageListElemBase> tmp_list = new List<RMessageListElemBase>();
            bool just_one_row = true;
            long tr_previous_file_id = -1;
            long tr_file_id = -1;
            EDocIOType transfer_orientation = EDocIOType.DOC_OUT; 
            if(base_type == EFilterBaseType.MSG_FILTER_OUT)
            {
                transfer_orientation = EDocIOType.DOC_OUT;
            }
            else
            {
                transfer_orientation = EDocIOType.DOC_IN;
            }

            while (_p_dr.Read())
            {          
                //цикл обработки строки таблицы

                //если это транспортный файл и он не равен предыдущему транс.файлу
                // - тогда выводим его сначало 
                if (just_one_row == true)
                {
                    //обработать ТК-протокол сначала 
                    if (_p_dr["rex_file_id"] != System.DBNull.Value)
                    {
                        // The (int) unboxing needs the column to arrive as a 32-bit integer; any
                        // other boxed numeric type throws InvalidCastException.
                        tr_file_id = (int)_p_dr["rex_file_id"];
                        
                        if (tr_previous_file_id != tr_file_id)
                        {
                            RMessageListElem output_elem =
                                new RMessageListElem(_p_dr,true, transfer_orientation);

                            tmp_list.Add(output_elem);
                            out_tk_cnt++; 
                            ie++;
                        }
                        tr_previous_file_id = tr_file_id;
                    }
                    else
                    {
                        // A row without a transport file resets the tracker, so a later row whose
                        // transport id matches one before the gap starts a new transport entry.
                        tr_previous_file_id = -1;                        
                    }                
                }          

                //обработать документ дальше 
                RMessageListElem _p_msg_li_el = new RMessageListElem(_p_dr, false, transfer_orientation); //читаем (создаем) новую запись
                out_cnt++; 
                tmp_list.Add(_p_msg_li_el); //заполняем текущую запись возможно несколькими значениями            
                ie++; //увеличиваем количество записей в списке            

            }

            _p_dr.Close(); //закрываем объект "читатель базы"

            if (ie > 0) //список не пуст?
            {
                elems = new RMessageList(tmp_list);
            }
            else
                elems = null;
                      

            // The last RCTagListInfo argument is true only for outgoing filters; the document
            // count is passed first and the transport entry count third.
            if (transfer_orientation == EDocIOType.DOC_IN)
            {
                sbar_info =
                    new RCTagListInfo(out_cnt,0,out_tk_cnt,false,false);
            }
            else
            {
                sbar_info =
                    new RCTagListInfo(out_cnt,0,out_tk_cnt,false,true);
            }         
        }

    }

   
}
