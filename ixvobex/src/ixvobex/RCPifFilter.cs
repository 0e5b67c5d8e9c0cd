/*
 * Keeps the view settings for the list of outgoing PIF files: a set of named filters, the filter
 * names and PIF codes the user has picked, and a fixed ten-column layout. fill_sql_query turns the
 * picked filters and codes into one SELECT over s_pif_files joined with s_pif_tags, and
 * fill_records_from_db runs it only when the database sequence pif_files_state_seq has moved since
 * the caller's last read. The same state goes to XML through pack_to_xml and comes back through
 * the string constructor. RCPrinterConfig stores the chosen printer name as XML in the same way.
 * RCReportFile collects semicolon-separated quoted cells in memory and writes them to disk in one
 * step.
 */
using Npgsql;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Xml;

namespace ixvobex
{
    /// <summary>
    /// Filter state for the outgoing PIF file list; the protected constructor accepts only
    /// MSG_FILTER_PIF_OUT, so get_default_pif_out_filter is the way to get a fresh instance.
    /// </summary>
    public class RCPifFilter : RCMFilterBase
    {
        public static RCPifFilter get_default_pif_out_filter()
        {
            return new RCPifFilter(EFilterBaseType.MSG_FILTER_PIF_OUT);
        }

        /// <summary>
        /// Column captions; they double as keys in the columns SortedList, so each must stay
        /// unique.
        /// </summary>
        public const string STR_COL_F_PIC = "Тип";
        public const string STR_COL_F_CR_DATE = "дата загрузки файла";
        public const string STR_COL_F_SHORT_NAME = "имя файла";
        public const string STR_COL_F_SHORT_NAME_UPL = "имя файла (отпр.)";
        public const string STR_COL_F_DOC_DATE = "дата отч.";
        public const string STR_COL_F_REQ = "ПИФ";
        public const string STR_COL_F_STATUS = "статус";
        public const string STR_COL_F_STATUS_TIME = "врем. изм. статуса";
        public const string STR_COL_F_REGN = "рег. номер";
        public const string STR_COL_F_SIZE = "размер исх./зашифр.";
        /// <summary>
        /// Matches the ten columns that _init_column_arrays adds.
        /// </summary>
        public const int STR_COL_MAX_COUNT = 10;
        
        /// <summary>
        /// State counter returned by get_state_index; copy_from bumps it so a caller can see that
        /// the settings were replaced.
        /// </summary>
        protected int _obj_index = 0;
        private bool confirmed_flag = false;
        private EFilterBaseType base_type = EFilterBaseType.MSG_FILTER_PIF_OUT;

        // system columns
        protected SortedList columns;
       
        // filter controls
        private List<RCPifUserFilter> user_filters = new List<RCPifUserFilter>();
        /// <summary>
        /// Names of picked filters; a name here with no matching entry in user_filters adds nothing
        /// to the query and is dropped by pack_to_xml.
        /// </summary>
        private List<string> user_filters_selected = new List<string>();

        /// <summary>
        /// Picked PIF codes; fill_sql_query ORs them together, and they are stored in XML as doc_id
        /// elements.
        /// </summary>
        private List<string> user_docs_selected = new List<string>();

        protected bool is_expanded = true;
        protected RCPifFilter(EFilterBaseType _base_type)
        {
            // Any other base type throws RexBaseException before columns or filters are built.
            if (_base_type != EFilterBaseType.MSG_FILTER_PIF_OUT)
            {
                throw new RexBaseException("RCPifFilter - ошибка создания (_base_type - недопустимый диапазон)!", true, false);
            }

            base_type = _base_type;

            // Columns must exist before the system filters are added; both depend on base_type,
            // which is already assigned at this point.
            _init_column_arrays();
            _init_base_filters();
        }

        /// <summary>
        /// Replaces this filter's whole state with a copy of other. Each column and user filter is
        /// rebuilt through its own copy constructor, so the two objects do not share list entries.
        /// Unlike the copy constructor, this increments this object's own _obj_index instead of
        /// taking other's.
        /// </summary>
        public void copy_from(RCPifFilter other)
        {
            _base_copy_from(other);

            is_expanded = other.is_expanded;
            confirmed_flag = other.confirmed_flag;
            _obj_index++;
            base_type = other.base_type;

            columns = new SortedList();
            IList keys = other.columns.GetKeyList();
            for (int i = 0; i < keys.Count; i++)
            {
                columns.Add(keys[i], new RCColumn((RCColumn)other.columns[keys[i]]));
            }

            // The system filters are cleared along with the rest and come back from other's list,
            // so the result has exactly other's filters.
            user_filters.Clear();
            for (int i = 0; i < other.user_filters.Count; i++)
            {
                user_filters.Add(new RCPifUserFilter(other.user_filters[i]));
            }
            user_filters_selected.Clear();
            for (int i = 0; i < other.user_filters_selected.Count; i++)
            {
                user_filters_selected.Add(other.user_filters_selected[i]);
            }
            user_docs_selected.Clear();
            for (int i = 0; i < other.user_docs_selected.Count; i++)
            {
                user_docs_selected.Add(other.user_docs_selected[i]);
            }
        }

        public override int get_state_index()
        {
            return _obj_index;
        }

        public override bool is_confirmed()
        {
            return confirmed_flag;
        }
        /// <summary>
        /// The flag is set before after_confirmed_change runs, so the hook already sees the new
        /// value.
        /// </summary>
        public override void set_confirmed()
        {
            confirmed_flag = true;

            after_confirmed_change();
        }

        public override void reset_confirmed()
        {
            confirmed_flag = false;

            after_confirmed_change();
        }

        /// <summary>
        /// True only when some filter has this exact name and reports itself as a date filter; an
        /// unknown name gives false.
        /// </summary>
        public bool is_date_filter(string f_name)
        {
            for (int i = 0; i < user_filters.Count; i++)
            {
                if (user_filters[i].is_date_filter() && f_name == user_filters[i].get_filter_name())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Copy constructor: same deep rebuild as copy_from, but it keeps other's _obj_index, so
        /// the copy reports the same state index.
        /// </summary>
        public RCPifFilter(RCPifFilter other)
        {
            _base_copy_from(other);

            is_expanded = other.is_expanded;
            confirmed_flag = other.confirmed_flag;
            _obj_index = other._obj_index;
            base_type = other.base_type;

            columns = new SortedList();
            IList keys = other.columns.GetKeyList();
            for (int i = 0; i < keys.Count; i++)
            {
                columns.Add(keys[i], new RCColumn((RCColumn)other.columns[keys[i]]));
            }

            user_filters.Clear();
            for (int i = 0; i < other.user_filters.Count; i++)
            {
                user_filters.Add(new RCPifUserFilter(other.user_filters[i]));
            }
            user_filters_selected.Clear();
            for (int i = 0; i < other.user_filters_selected.Count; i++)
            {
                user_filters_selected.Add(other.user_filters_selected[i]);
            }
            user_docs_selected.Clear();
            for (int i = 0; i < other.user_docs_selected.Count; i++)
            {
                user_docs_selected.Add(other.user_docs_selected[i]);
            }
        }

        /// <summary>
        /// Rebuilds a filter from pack_to_xml output. If there is no RCPifFilter element, it
        /// returns with no columns and no filters. Stored non-system filters are parsed first but
        /// added only after the three system filters, so the system filters always come first.
        /// </summary>
        public RCPifFilter(string _xml_str)
        {
            XmlDocument xml_doc = new XmlDocument();
            StringReader sr = new StringReader(_xml_str);
            xml_doc.Load(sr);
            XmlNode main_node = xml_doc.GetElementsByTagName("RCPifFilter")[0];
            if (main_node == null)
            {
                return;
            }

            XmlElement subconf = null;
            if (main_node.Attributes["is_expanded"] != null)
            {
                // Any value other than "true" (case-insensitive), such as "yes", yields false; a
                // missing attribute keeps the default of true.
                is_expanded = (main_node.Attributes["is_expanded"].Value.ToLower().CompareTo("true") == 0);
            }
            List<RCPifUserFilter> tmp_usr_fs = new List<RCPifUserFilter>();
            // block for reading cols config
            for (int i = 0; i < main_node.ChildNodes.Count; i++)
            {
                // Each child is cast to XmlElement, so the method expects element children only.
                subconf = (XmlElement)main_node.ChildNodes[i];
                if (subconf.Name == "base_type")
                {
                    // base_type is read here, before _init_column_arrays runs below, so the
                    // columns are built with the stored type.
                    base_type = (EFilterBaseType)int.Parse(subconf.InnerText.Trim());
                }
                if (subconf.Name == "RCPifUserFilter")
                {
                    tmp_usr_fs.Add(new RCPifUserFilter(subconf.OuterXml));
                }
                if (subconf.Name == "selected_filters")
                {
                    XmlNodeList sel_fs = subconf.ChildNodes;
                    for (int j = 0; j < sel_fs.Count; j++)
                    {
                        XmlElement se = (XmlElement)sel_fs[j];
                        // Blank entries are skipped, and unknown element names inside
                        // selected_filters are ignored.
                        if (se.InnerText.Trim() != "")
                        {
                            if (se.Name == "filter_name")
                            {
                                string sel_f_name = se.InnerText.Trim();
                                user_filters_selected.Add(sel_f_name);
                            }
                            if (se.Name == "doc_id")
                            {
                                user_docs_selected.Add(se.InnerText.Trim());
                            }
                        }
                    }
                }
            }

            // create config
            confirmed_flag = false;
            // A restored filter always starts unconfirmed, with state index 0.
            _obj_index = 0;
            _init_column_arrays();
            _init_base_filters();

            // overwrite from stored data
            for (int i = 0; i < tmp_usr_fs.Count; i++)
            {
                user_filters.Add(tmp_usr_fs[i]);
            }
        }

        /// <summary>
        /// Writes the state to XML for the string constructor. System filters are not written,
        /// because that constructor recreates them. A selected name is written only if it still
        /// names an existing filter, while every picked PIF code is written. The selected_filters
        /// element is omitted when nothing is picked.
        /// </summary>
        public string pack_to_xml()
        {
            string res_xml = "<RCPifFilter is_expanded=";
            if (is_expanded)
            {
                res_xml += "\"true\"";
            }
            else
            {
                res_xml += "\"false\"";
            }
            res_xml += ">";

            res_xml += "\r\n<base_type>";
            res_xml += ((int)base_type).ToString();
            res_xml += "</base_type>";

            // Collects all filter names, system ones included, so that a selected system filter
            // survives the round trip even though its definition is not written.
            SortedSet<string> user_f_names = new SortedSet<string>();
            // добавить настраиваемые фильтры
            for (int i = 0; i < user_filters.Count; i++)
            {
                user_f_names.Add(user_filters[i].get_filter_name());
                if (!user_filters[i].get_is_system())
                {
                    res_xml += user_filters[i].pack_to_xml();
                }
            }

            if (user_filters_selected.Count > 0 || user_docs_selected.Count > 0)
            {
                // добавить параметры выбранных системных и несистемных фильтров
                res_xml += "\r\n<selected_filters>";
                for (int i = 0; i < user_filters_selected.Count; i++)
                {
                    string u_f_name = user_filters_selected[i];
                    if (user_f_names.Contains(u_f_name))
                    {
                        res_xml += "\r\n<filter_name>";
                        // Filter names and doc ids are escaped with xml_utils.str_to_xml and read
                        // back through InnerText when loading.
                        res_xml += xml_utils.str_to_xml(u_f_name);
                        res_xml += "</filter_name>";
                    }
                }
                for (int i = 0; i < user_docs_selected.Count; i++)
                {
                    res_xml += "\r\n<doc_id>";
                    res_xml += xml_utils.str_to_xml(user_docs_selected[i]);
                    res_xml += "</doc_id>";
                }
                res_xml += "\r\n</selected_filters>";
            }

            res_xml += "\r\n</RCPifFilter>\r\n";
            return res_xml;
        }

        /// <summary>
        /// Picks a PIF code. Returns true only when the code was added. With exclusive, the list is
        /// cleared first, so picking a code that was already selected still returns true because it
        /// is re-added.
        /// </summary>
        public bool set_form_st_id_selected(string form_id, bool exclusive = false)
        {
            if (exclusive)
            {
                user_docs_selected.Clear();
            }
            if (!user_docs_selected.Contains(form_id))
            {
                user_docs_selected.Add(form_id);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removing a code that is not selected does nothing.
        /// </summary>
        public void clear_form_st_id_selected(string f_id)
        {
            if (user_docs_selected.Contains(f_id))
            {
                user_docs_selected.Remove(f_id);
            }
        }

        /// <summary>
        /// Builds the list query. Picked filters are joined with AND in user_filters order, not in
        /// picking order. Picked codes are joined with OR, then ANDed with the filters. Example:
        /// filters A and B with codes X and Y give " WHERE ((pA) AND (pB))  AND (
        /// s_pif_files.pif_code='X' OR  s_pif_files.pif_code='Y') ". With nothing picked, the WHERE
        /// clause is empty and all rows return, newest pif_file_id first.
        /// </summary>
        protected string fill_sql_query()
        {
            string sql_filter = "";
            int enable_brackets_count = 0;
            for (int i = 0; i < user_filters.Count; i++)
            {
                string f_n = user_filters[i].get_filter_name();
                if (user_filters_selected.Contains(f_n))
                {
                    enable_brackets_count++;
                    if (sql_filter != "")
                    {
                        sql_filter += " AND ";
                    }
                    sql_filter += "(";
                    // The predicate text from RCPifUserFilter goes into the SQL as is, wrapped
                    // only in parentheses.
                    sql_filter += user_filters[i].get_sql_predicat();
                    sql_filter += ")";
                }
            }
            string sql_filter_forms = "";
            for (int i = 0; i < user_docs_selected.Count; i++)
            {
                if (sql_filter_forms != "")
                {
                    sql_filter_forms += " OR ";
                }
                // Single quotes in a code are doubled, so O'K becomes 'O''K' in the SQL literal.
                sql_filter_forms += (" s_pif_files.pif_code='" + user_docs_selected[i].ToString().Replace("'", "''") + "'");
            }
            string sql_grand_filter = " WHERE ";
            if (sql_filter != "")
            {
                // пробуем включить все условия в одутскобочку
                if (enable_brackets_count > 1)
                {
                    sql_grand_filter += "(";
                }
                sql_grand_filter += sql_filter;
                if (enable_brackets_count > 1)
                {
                    sql_grand_filter += ") ";
                }
            }

            if (sql_filter_forms != "")
            {
                if (sql_filter != "")
                {
                    sql_grand_filter += " AND (";
                    sql_grand_filter += sql_filter_forms;
                    sql_grand_filter += ") ";
                }
                else
                {
                    sql_grand_filter += " (";
                    sql_grand_filter += sql_filter_forms;
                    sql_grand_filter += ") ";
                }
            }

            // Nothing was added after " WHERE ", so the clause is dropped entirely.
            if (sql_grand_filter.Trim() == "WHERE")
            {
                sql_grand_filter = "";
            }

            return "SELECT pif_file_id, s_pif_files.pif_code, s_pif_tags.xml_val, file_guid, date_cr, otch_date, date_send, date_last_status, date_last_conn, source_fname, dest_fname, source_full_path, dest_full_path, status_i, status_txt_short, status_txt_long, size_source, size_dest, cache_full_path, file_data, regn, qvit_hash, flag_blocked, flag_readed FROM s_pif_files LEFT JOIN s_pif_tags ON s_pif_files.pif_code = s_pif_tags.pif_code " + sql_grand_filter + " ORDER BY s_pif_files.pif_file_id DESC";
        }
        /// <summary>
        /// Reloads the rows only when pif_files_state_seq differs from new_msg_id; if it matches,
        /// elems is null and new_msg_id is left as is. Otherwise new_msg_id takes the sequence
        /// value, and elems holds one RPifListElem per row, or null when the query returns no rows.
        /// A caller can tell "no change" from "empty result" only by checking whether new_msg_id
        /// changed. l_info is always null.
        /// </summary>
        public override void fill_records_from_db(out RMessageList elems, PsDb db_conn, ref Int64 new_msg_id, out RCTagListInfo l_info)
        {
            l_info = null;

            // проверка обновления данных (pif_files_state_seq)
            Int64 last_m_id = db_conn.get_seq_val("pif_files_state_seq", true);
            if (last_m_id == new_msg_id)
            {
                elems = null;
                return;
            }

            // The new sequence value is stored before the query runs, so if the query throws, the
            // caller still holds the new id.
            new_msg_id = last_m_id;

            // читаем данные заново
            elems = null;
            int f_s_c = 0;
            // заполняем список сообщений из БД
            NpgsqlDataReader dbr_1 = null;
            string sql_str = fill_sql_query();
            db_conn.do_exec_query(sql_str, out dbr_1, true, true);
            List<RMessageListElemBase> a_list = new List<RMessageListElemBase>();
            while (dbr_1.Read())
            {
                RPifListElem new_list_elem = new RPifListElem(dbr_1);
                a_list.Add(new_list_elem);
                f_s_c++;
            }
            // The reader is closed only after all rows are copied into RPifListElem objects.
            dbr_1.Close();

            if (f_s_c > 0)
            {
                elems = new RMessageList(a_list);
            }
            else
            {
                elems = null;
            }
        }

        /// <summary>
        /// Picks a filter by exact name. Returns false, and leaves the current choice untouched
        /// even with exclusive, when no filter has that name. Returns true for an existing name
        /// even if it was already picked, and never adds a duplicate.
        /// </summary>
        public bool set_user_filter_selected(string filter_name, bool exclusive = false)
        {
            bool is_ok = false;
            for (int i = 0; i < user_filters.Count; i++)
            {
                if (user_filters[i].get_filter_name() == filter_name)
                {
                    is_ok = true;
                }
            }

            if (is_ok)
            {
                if (exclusive)
                {
                    user_filters_selected.Clear();
                }
                if (!user_filters_selected.Contains(filter_name))
                {
                    user_filters_selected.Add(filter_name);
                }
                return true;
            }

            return false;
        }

        public void clear_user_filter_selected(string filter_name)
        {
            if (user_filters_selected.Contains(filter_name))
            {
                user_filters_selected.Remove(filter_name);
            }
        }

        /// <summary>
        /// Adds the three built-in period filters; their RCPifUserFilter objects define the
        /// predicates and the system flag, and remove_user_filter_by_name refuses to delete system
        /// filters.
        /// </summary>
        private void _init_base_filters()
        {
            // system filters
            user_filters.Add(new RCPifUserFilter("за сегодня"));
            user_filters.Add(new RCPifUserFilter("за неделю"));
            user_filters.Add(new RCPifUserFilter("за месяц"));
        }

        /// <summary>
        /// SortedList orders its entries by caption string, not by insertion. The running counter
        /// passed as the third argument, 0 through 9, is what keeps the insertion order.
        /// </summary>
        private void _init_column_arrays()
        {
            // init columns index
            columns = new SortedList();
            int i = 0;
            columns.Add(STR_COL_F_PIC, new RCColumn(true, 30, i++, base_type, STR_COL_F_PIC)); // 0
            columns.Add(STR_COL_F_CR_DATE, new RCColumn(true, 140, i++, base_type, STR_COL_F_CR_DATE)); // 1
            columns.Add(STR_COL_F_SHORT_NAME, new RCColumn(true, 180, i++, base_type, STR_COL_F_SHORT_NAME)); // 2
            columns.Add(STR_COL_F_SHORT_NAME_UPL, new RCColumn(true, 220, i++, base_type, STR_COL_F_SHORT_NAME_UPL)); // 3
            columns.Add(STR_COL_F_DOC_DATE, new RCColumn(true, 90, i++, base_type, STR_COL_F_DOC_DATE)); // 4
            columns.Add(STR_COL_F_REQ, new RCColumn(true, 150, i++, base_type, STR_COL_F_REQ)); // 5
            columns.Add(STR_COL_F_STATUS, new RCColumn(true, 250, i++, base_type, STR_COL_F_STATUS)); // 6
            columns.Add(STR_COL_F_STATUS_TIME, new RCColumn(true, 140, i++, base_type, STR_COL_F_STATUS_TIME)); // 7
            columns.Add(STR_COL_F_REGN, new RCColumn(true, 150, i++, base_type, STR_COL_F_REGN)); // 8
            columns.Add(STR_COL_F_SIZE, new RCColumn(true, 170, i++, base_type, STR_COL_F_SIZE)); // 9
        }

        /// <summary>
        /// Removes the first filter with this name and also unpicks it. A system filter is kept:
        /// the method returns false and sets _is_system_filter. An unknown name returns false with
        /// the flag left false.
        /// </summary>
        public bool remove_user_filter_by_name(string f_name, out bool _is_system_filter)
        {
            _is_system_filter = false;
            for (int i = 0; i < user_filters.Count; i++)
            {
                if (user_filters[i].get_filter_name() == f_name)
                {
                    if (user_filters[i].get_is_system())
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
        /// Builds the view title. Picked filter names are listed in quotes in picking order,
        /// including names that no longer match a filter, followed by the picked codes. Example:
        /// picked "за неделю" with codes A and B gives: ПИФ отчёты ("за неделю"), пифы: A, B. With
        /// nothing picked, the title ends in " (без фильтра)".
        /// </summary>
        public override string get_caption()
        {
            string res_str = "";

            string base_txt = "ПИФ отчёты";

            string docs_str = "";
            for (int i = 0; i < user_docs_selected.Count; i++)
            {
                string t_st = "";

                t_st = user_docs_selected[i];

                if (i == 0)
                {
                    docs_str = t_st;
                }
                else
                {
                    docs_str += ", ";
                    docs_str += t_st;
                }
            }

            if (user_filters_selected.Count > 0)
            {
                res_str = base_txt + " (";
                for (int i = 0; i < user_filters_selected.Count; i++)
                {
                    if (i > 0)
                    {
                        res_str += ", ";
                    }
                    res_str += "\"";
                    res_str += user_filters_selected[i];
                    res_str += "\"";
                }
                res_str += ")";
                if (docs_str != "")
                {
                    res_str += ", пифы: ";
                    res_str += docs_str;
                }
            }
            else
            {
                if (docs_str == "")
                {
                    res_str = base_txt + " (без фильтра)";
                }
                else
                {
                    res_str = base_txt + ", пифы: ";
                    res_str += docs_str;
                }
            }

            return res_str;
        }

        public EFilterBaseType get_base_type()
        {
            return base_type;
        }

        /// <summary>
        /// Returns this filter's own SortedList, not a copy, so any change a caller makes to it
        /// changes this filter.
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
        /// f_names holds every filter name in list order. _selected_f_names holds the picked names
        /// that still match a filter, in picking order.
        /// </summary>
        public void enum_filter_names_n_ids(out string[] f_names, out List<string> _selected_f_names)
        {
            f_names = new string[user_filters.Count];
            _selected_f_names = new List<string>();

            SortedSet<string> user_f_names = new SortedSet<string>();
            for (int i = 0; i < f_names.Length; i++)
            {
                f_names[i] = user_filters[i].get_filter_name();
                user_f_names.Add(f_names[i]);
            }
            for (int i = 0; i < user_filters_selected.Count; i++)
            {
                string u_f_name = user_filters_selected[i];
                if (user_f_names.Contains(u_f_name))
                {
                    _selected_f_names.Add(u_f_name);
                }
            }
        }

        /// <summary>
        /// Appends to the caller's list without clearing it first.
        /// </summary>
        public void enum_selected_docs(List<string> selected_docs)
        {
           
            for (int i = 0; i < user_docs_selected.Count; i++)
            {
                selected_docs.Add(user_docs_selected[i]);
            }          
        }

        public bool get_is_expanded()
        {
            return is_expanded;
        }
        public void set_is_expanded(bool _ise)
        {
            is_expanded = _ise;
        }
    }

    /// <summary>
    /// Printer choice stored as a one-element XML block; get_xml output can be read back by the
    /// string constructor.
    /// </summary>
    internal class RCPrinterConfig
    {
        // текущий используемый принтер (имя), '' - дефолтный принтер или не выбран в параметрах
        public string curr_printer_name = "";
        public RCPrinterConfig()
        {
        }

        /// <summary>
        /// With no RCPrinterConfig element, the name stays empty; if several curr_printer_name
        /// elements exist, the last one wins.
        /// </summary>
        public RCPrinterConfig(string _xml)
        {
            XmlDocument xml_doc = new XmlDocument();
            StringReader sr = new StringReader(_xml);
            xml_doc.Load(sr);
            XmlNode main_node = xml_doc.GetElementsByTagName("RCPrinterConfig")[0];
            if (main_node == null)
            {
                return;
            }

            XmlElement subconf = null;
            for (int i = 0; i < main_node.ChildNodes.Count; i++)
            {
                subconf = (XmlElement)main_node.ChildNodes[i];
                if (subconf.Name == "curr_printer_name")
                {
                    curr_printer_name = subconf.InnerText;
                }
            }
        }
        public string get_xml()
        {
            string res_xml = "<RCPrinterConfig>";

            res_xml += "\r\n<curr_printer_name>";
            // Escaped with str_to_xml on write and read back through InnerText, so the name
            // round-trips unchanged.
            res_xml += xml_utils.str_to_xml(curr_printer_name);
            res_xml += "</curr_printer_name>";

            res_xml += "\r\n</RCPrinterConfig>";

            return res_xml;
        }
    }

    /// <summary>
    /// Builds delimited text in memory: each cell is followed by ";", and rows are separated by
    /// CRLF. Nothing reaches the file until flush.
    /// </summary>
    internal class RCReportFile
    {
        protected string raw_str = "";
        protected string full_f_path = "";
        public RCReportFile(string _full_f_path, ERepFileType _f_type)
        {
            full_f_path = _full_f_path;
        }

        public void new_row()
        {
            raw_str += "\r\n";
        }

        /// <summary>
        /// An empty value becomes a bare ";". Any other value is put in double quotes, with inner
        /// quotes doubled. Example: ab"c becomes "ab""c";.
        /// </summary>
        public void new_elem(string _str)
        {
            if (_str == "")
            {
                raw_str += ";";
                return;
            }

            string n_s = "";
            n_s += "\"";
            for (int i = 0; i < _str.Length; i++)
            {
                char ch_ = _str[i];
                if (ch_ == '"')
                {   // missed escape, duplicate
                    n_s += ch_.ToString();
                }
                n_s += ch_.ToString();
            }
            n_s += "\";";
            raw_str += n_s;
        }
        /// <summary>
        /// Overwrites the file with everything gathered so far, in the system's default encoding.
        /// raw_str is not cleared afterwards, so a second flush writes all rows again.
        /// </summary>
        public void flush()
        {
            File.WriteAllText(full_f_path, raw_str, System.Text.Encoding.Default);
        }
    }
}
