/*
 * Filters the s_fns_files table for one of four views chosen by EFilterBaseType: 311 or 440,
 * incoming or outgoing. The base type fixes the column layout, the predefined named filters and
 * the document types that may be selected. On top of that the filter holds selected filter names,
 * selected document type ids and a search text, and pack_to_xml and the string constructor carry
 * that state through XML. fill_records_from_db polls a state sequence, builds its SQL with
 * fill_sql_query only when the sequence has moved, and turns rows into list elements grouped under
 * transport-archive roots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Windows.Forms;


using Npgsql;

namespace ixvobex
{
    //основной класс фильтра ФНС
    public class RCFnsFilter : RCMFilterBase
    {
        /// <summary>
        /// The STR_COL_ constants are both the column captions and the keys of the columns
        /// SortedList, so changing a caption also changes where that column falls in the list's key
        /// order and breaks any lookup by the old key.
        /// </summary>
        public const string STR_COL_F_PIC = "Тип";
        public const string STR_COL_F_CR_DATE = "дата загрузки файла";
        public const string STR_COL_F_SMEV_DATE = "дата извлеч.СМЭВ";
        public const string STR_COL_F_SHORT_NAME = "имя файла";
        public const string STR_COL_F_DOC_DATE = "дата док.";
        public const string STR_COL_F_REQ = "рекв. документа";
        public const string STR_COL_F_ROOT_SHORT_NAME = "корневой документ";
        public const string STR_COL_F_RULE_NAME = "правило.";
        public const string STR_COL_F_PROCES_RES = "результат обработки";
        public const string STR_COL_F_GUID = "Уник.Ид.Эс.";
        public const string STR_COL_F_PB_DTIME = "Время обр.(PB1/2)";
        public const string STR_COL_F_FNS_DTIME = "получен ФНС";
        public const string STR_COL_F_PFR_DTIME = "получен ПФР";
        public const string STR_COL_F_FSS_DTIME = "получен СФР";

        public const int STR_COL_MAX_COUNT = 11;

        //основные поля класса
        protected int _obj_index = 0;
        /// <summary>
        /// Drives almost every branch in the class: column set and widths, predefined filters,
        /// allowed document types, the SQL base condition, the polled sequence and the caption
        /// text.
        /// </summary>
        private EFilterBaseType base_type = EFilterBaseType.MSG_FILTER_440_IN;
        /// <summary>
        /// Cleared on load and by any change to the search text; set_confirmed and reset_confirmed
        /// are the only other writers besides the two copy paths.
        /// </summary>
        private bool confirmed_flag = false;

        //столбцы фильтра
        protected System.Collections.SortedList columns = null;

        /// <summary>
        /// Ordered list of named filters: the predefined ones from _init_base_filters come first,
        /// then loaded or added ones. This order decides the predicate order inside a category in
        /// fill_sql_query and the base order used by enum_filter_names_n_ids.
        /// </summary>
        List<RCFnsUserFilter> user_filters = new List<RCFnsUserFilter>();
        /// <summary>
        /// Names of selected filters, matched to user_filters by exact string; a name with no match
        /// is removed on load and is not written by pack_to_xml.
        /// </summary>
        List<string> user_filters_selected = new List<string>();
        /// <summary>
        /// Selected document types; each becomes an OR'ed fns_tag_id term in the query, and a
        /// non-empty list drops the base io_type and volume_id condition.
        /// </summary>
        List<EFnsTagDocType> user_docs_selected = new List<EFnsTagDocType>();

        // новый фильтр - 440 входящий
        public static RCFnsFilter get_default_440_in_filter()
        {
            // The constructor is protected, so these four factories are how outside code gets a
            // fresh filter of a given type; each builds default columns and predefined filters
            // with nothing selected and no search text.
            return new RCFnsFilter(EFilterBaseType.MSG_FILTER_440_IN);
        }

        // новый фильтр - 440 исходящий
        public static RCFnsFilter get_default_440_out_filter()
        {
            return new RCFnsFilter(EFilterBaseType.MSG_FILTER_440_OUT);
        }

        // новый фильтр - 311 входящий
        public static RCFnsFilter get_default_311_in_filter()
        {
            return new RCFnsFilter(EFilterBaseType.MSG_FILTER_311_IN);
        }

        // новый фильтр - 311 исходящий
        public static RCFnsFilter get_default_311_out_filter()
        {
            return new RCFnsFilter(EFilterBaseType.MSG_FILTER_311_OUT);
        }

        // вернуть список иконок
        public override System.Windows.Forms.ImageList get_img_list()
        {
            // The icons come through the static CFormIxvoBex.pFormIxvoBex reference, so this reads
            // from the main form's shared imageListFns rather than from the filter itself.
            return CFormIxvoBex.pFormIxvoBex.imageListFns;
        }

        // этот ли фильтр является фильтром даты?
        public bool is_date_filter(string f_name)
        {
            // True only when one filter has both this exact name and reports itself as a date
            // filter; an unknown name or a non-date filter with that name gives false.
            for (int i = 0; i < user_filters.Count; i++)
                if (user_filters[i].is_date_filter() &&
                    f_name == user_filters[i].get_filter_name())
                    return true;
            return false;
        }
        //конструктор для базового набора фильтров
        protected RCFnsFilter(EFilterBaseType _base_type)
        {

            // Only the four 311 and 440 base types are accepted; any other value throws
            // RexBaseException before any field is assigned.
            if (_base_type != EFilterBaseType.MSG_FILTER_311_IN &&
                _base_type != EFilterBaseType.MSG_FILTER_311_OUT &&
                _base_type != EFilterBaseType.MSG_FILTER_440_IN &&
                _base_type != EFilterBaseType.MSG_FILTER_440_OUT)
                throw new RexBaseException(
                    "RCFnsFilter - ошибка создания (_base_type - недопустимый диапазон)!", true, false);

            // base_type has to be set before the two init calls, because both branch on it to
            // choose the columns and the predefined filters.
            base_type = _base_type;

            _init_column_arrays();

            _init_base_filters();
        }

        public void copy_from(RCFnsFilter other)
        {
            // Overwrites this filter with a copy of other's state. Unlike the copy constructor it
            // does not take other's state index but increments its own, so get_state_index reports
            // a change after the copy and list code keyed on that index sees a new state.
            _base_copy_from(other);
            is_expanded = other.is_expanded;
            confirmed_flag = other.confirmed_flag;

            _obj_index++;

            base_type = other.base_type;

            // Columns are rebuilt from new RCColumn objects made from other's, keyed by the same
            // captions, so column edits on one object do not reach the other.
            columns = new System.Collections.SortedList();
            System.Collections.IList keys = other.columns.GetKeyList();
            for (int i = 0; i < keys.Count; i++)
                columns.Add(keys[i], new RCColumn((RCColumn)(other.columns[keys[i]])));

            // Current filters are discarded and replaced by new RCFnsUserFilter objects built from
            // other's, keeping other's order.
            user_filters.Clear();
            for (int i = 0; i < other.user_filters.Count; i++)
                user_filters.Add(new RCFnsUserFilter(other.user_filters[i]));

            // The selection lists hold strings and enum values, so copying the elements one by one
            // gives independent lists.
            user_filters_selected.Clear();
            for (int i = 0; i < other.user_filters_selected.Count; i++)
                user_filters_selected.Add(other.user_filters_selected[i]);

            user_docs_selected.Clear();
            for (int i = 0; i < other.user_docs_selected.Count; i++)
                user_docs_selected.Add(other.user_docs_selected[i]);

            text_filter_val = other.text_filter_val;
        }

        // индекс, возвращаемый методом, будет меняться каждый раз, когда объект
        // претерпит изменения (см. подробнее в RMessageList)
        public override int get_state_index()
        {
            // In the shown code only copy_from increments this value; the copy constructor carries
            // other's value and the XML constructor starts it at 0.
            return _obj_index;
        }

        // подтвержден ли фильтр?
        public override bool is_confirmed()
        {
            return confirmed_flag;
        }

        // устанавливает и сбрасывает флажок "подтвержден"
        public override void set_confirmed()
        {
            // The flag is changed before after_confirmed_change runs, so the hook sees the new
            // state; reset_confirmed follows the same order.
            confirmed_flag = true;
            after_confirmed_change();
        }

        public override void reset_confirmed()
        {
            confirmed_flag = false;
            after_confirmed_change();
        }


        //конструктор копирования
        public RCFnsFilter(RCFnsFilter other)
        {
            // Builds an independent copy the same way as copy_from, but keeps other's _obj_index,
            // so the copy reports the same state index as its source.
            _base_copy_from(other);
            is_expanded = other.is_expanded;
            confirmed_flag = other.confirmed_flag;

            _obj_index = other._obj_index;

            base_type = other.base_type;

            columns = new System.Collections.SortedList();
            System.Collections.IList keys = other.columns.GetKeyList();
            for (int i = 0; i < keys.Count; i++)
                columns.Add(keys[i], new RCColumn((RCColumn)(other.columns[keys[i]])));

            user_filters.Clear();
            for (int i = 0; i < other.user_filters.Count; i++)
                user_filters.Add(new RCFnsUserFilter(other.user_filters[i]));

            user_filters_selected.Clear();
            for (int i = 0; i < other.user_filters_selected.Count; i++)
                user_filters_selected.Add(other.user_filters_selected[i]);
            user_docs_selected.Clear();
            for (int i = 0; i < other.user_docs_selected.Count; i++)
                user_docs_selected.Add(other.user_docs_selected[i]);

            text_filter_val = other.text_filter_val;
        }

        //конструктор для загрузки фильтра из xml-строки
        public RCFnsFilter(string _xml_str)
        {
            // Restores a filter from text written by pack_to_xml; malformed XML makes Load throw
            // before any field is touched.
            XmlDocument slave_document = new XmlDocument();
            StringReader string_reader = new StringReader(_xml_str);
            slave_document.Load(string_reader);

            // Only the first RCFnsFilter element is read. When there is none the list indexer
            // yields null and the constructor returns here, before base_type, columns and
            // predefined filters are set up, leaving the field initializer values.
            XmlNode node = slave_document.GetElementsByTagName("RCFnsFilter")[0];

            if (node == null)
                return;

            XmlElement element;

            // A missing attribute keeps the initializer value true; any value other than "true" in
            // any letter case gives false.
            if (node.Attributes["is_expanded"] != null)
                is_expanded = (node.Attributes["is_expanded"].Value.ToLower().CompareTo("true") == 0);

            // Loaded filters wait in a separate list so they can be appended after
            // _init_base_filters has added the predefined ones, which keeps predefined filters
            // first.
            List<RCFnsUserFilter> _user_filters = new List<RCFnsUserFilter>();
            for (int i = 0; i < node.ChildNodes.Count; i++)
            {

                element = (XmlElement)node.ChildNodes[i];

                if (element.Name == "base_type")
                {
                    // Parsed with int.Parse, so a non-numeric value throws; with no base_type
                    // element the field keeps its initial 440 incoming value.
                    base_type = (EFilterBaseType)(int.Parse(element.InnerText.Trim()));
                }

                if (element.Name == "RCFnsUserFilter")
                {
                    // Each child is handed over as its whole outer XML, which the RCFnsUserFilter
                    // string constructor parses on its own.
                    _user_filters.Add(new RCFnsUserFilter(element.OuterXml));
                }

                if (element.Name == "selected_filters")
                {
                    System.Xml.XmlNodeList list_of_selected = element.ChildNodes;

                    for (int j = 0; j < list_of_selected.Count; j++)
                    {
                        XmlElement element_selected = (XmlElement)list_of_selected[j];
                        // Blank entries are skipped, so an empty filter_name or doc_id adds
                        // nothing to either selection.
                        if (element_selected.InnerText.Trim() == "" )
                            continue;

                        if (element_selected.Name == "filter_name")
                        {
                            string fltr = element_selected.InnerText.Trim();
                            user_filters_selected.Add(fltr);
                        }

                        if (element_selected.Name == "doc_id")
                        {
                            int fltr_id_as_int = 0;
                            
                            // A doc_id that is not an integer is dropped silently instead of
                            // throwing, unlike base_type above.
                            if (int.TryParse(element_selected.InnerText.Trim(), out fltr_id_as_int))
                                user_docs_selected.Add((EFnsTagDocType)fltr_id_as_int);
                        }
                    }
                }
            }
            List<EFnsTagDocType> docs_list;
            // Selected document types are checked against the list allowed for the loaded base
            // type, which is why this runs after the loop has read base_type. The backward loop
            // keeps indexes valid while removing; for example a saved 440 outgoing type in a
            // filter whose base_type is 440 incoming is removed here.
            enum_selected_docs(out docs_list, null);
            for (int i = user_docs_selected.Count - 1; i >= 0; i--)
            {
                if (!docs_list.Contains(user_docs_selected[i]))
                    user_docs_selected.RemoveAt(i);
            }

            // A loaded filter always starts unconfirmed with state index 0, whatever state it had
            // when saved.
            confirmed_flag = false;

            _obj_index = 0;

            // Columns are rebuilt from base_type alone; no column settings are read from the XML.
            _init_column_arrays();

            _init_base_filters();

            // после инициал. базов. фильтров - добавляем то
            // что считали из файла
            for (int i = 0; i < _user_filters.Count; i++)
                user_filters.Add(_user_filters[i]);

            //проверяем, вдруг что пропадет, что-то считав из файла.
            for (int i = user_filters_selected.Count - 1; i >= 0; i--)
            {
                // Runs after both predefined and loaded filters are in user_filters, so a selected
                // name survives if it matches either kind. The outer loop walks backwards so
                // RemoveAt does not skip the entry that slides into the freed index.
                bool is_found = false;
                for (int j = 0; j < user_filters.Count; j++)
                {
                    if (user_filters[j].get_filter_name() == user_filters_selected[i])
                    {
                        is_found = true;
                        break;
                    }
                }

                if (!is_found)
                    user_filters_selected.RemoveAt(i);
            }
        }

        // формирует строку с xml-представлением фильтра
        public string pack_to_xml()
        {
            // The XML is built by string concatenation in the exact shape the string constructor
            // reads: root element with is_expanded, base_type, filter bodies, then the optional
            // selection block.
            string str = "<RCFnsFilter is_expanded=";

            if (is_expanded)
                str += "\"true\"";
            else
                str += "\"false\"";

            str += ">";

            str += "\r\n<base_type>";
            // base_type is stored as the enum's integer value, so saved text depends on the
            // numeric values of EFilterBaseType.
            str += ((int)(base_type)).ToString();
            str += "</base_type>";
            // uf_names collects every non-runtime filter name, system ones included, while only
            // non-system filter bodies are written. The string constructor restores the predefined
            // set through _init_base_filters instead, so a selected predefined filter can still be
            // saved by name.
            SortedSet<string> uf_names = new SortedSet<string>();
            for (int i = 0; i < user_filters.Count; i++)
            {
                if (!user_filters[i].is_runtime_filter())
                {
                    uf_names.Add(user_filters[i].get_filter_name());
                    if (!user_filters[i].get_is_system())
                        str += user_filters[i].pack_to_xml();
                }
            }

            // The selected_filters element is written only when there is a selected name or
            // document type, so an empty selection leaves no element at all.
            if (user_filters_selected.Count > 0 || user_docs_selected.Count > 0)
            {
                str += "\r\n<selected_filters>";

                for (int i = 0; i < user_filters_selected.Count; i++)
                {
                    string sflt = user_filters_selected[i];
                    // A selected name with no matching non-runtime filter, such as the name of a
                    // runtime filter, is not saved and so is lost on reload.
                    if (uf_names.Contains(sflt))
                    {
                        str += "\r\n<filter_name>";
                        // Filter names are XML-escaped, so a name containing '<' or '&'
                        // is read back as it was by the loading constructor.
                        str += System.Security.SecurityElement.Escape(sflt);
                        str += "</filter_name>";
                    }
                }

                for (int i = 0; i < user_docs_selected.Count; i++)
                {
                    str += "\r\n<doc_id>";
                    // Document types are stored as integer ids; the loader reads them back with
                    // TryParse and then drops any that the base type does not allow.
                    str += ((int)(user_docs_selected[i])).ToString();
                    str += "</doc_id>";
                }

                str += "\r\n</selected_filters>";
            }
            str += "\r\n</RCFnsFilter>\r\n";

            return str;
        }

        //служебный метод для автом. инициализации базовых фильтров по имени
        private void _init_base_filters()
        {
            // The four date-range filters are added for each accepted base type and so come first
            // in every view. 311 incoming gets only these four; the other three types get their
            // own extra lists below. USER_BASE_FILTER_DEF_LAST_FR comes from the base class.
            if (base_type == EFilterBaseType.MSG_FILTER_440_IN ||
                base_type == EFilterBaseType.MSG_FILTER_440_OUT ||
                base_type == EFilterBaseType.MSG_FILTER_311_IN ||
                base_type == EFilterBaseType.MSG_FILTER_311_OUT)
            {
                user_filters.Add(new RCFnsUserFilter("за сегодня"));
                user_filters.Add(new RCFnsUserFilter(USER_BASE_FILTER_DEF_LAST_FR));
                user_filters.Add(new RCFnsUserFilter("за неделю"));
                user_filters.Add(new RCFnsUserFilter("за месяц"));
            }

            if (base_type == EFilterBaseType.MSG_FILTER_311_OUT)
            {
                // Outgoing 311 extras, added in this fixed order after the date filters; the order
                // becomes the order in which the panel and fill_sql_query walk them.
                user_filters.Add(new RCFnsUserFilter("Ув ТУ-не принят"));
                user_filters.Add(new RCFnsUserFilter("ФНС-не принят"));
                user_filters.Add(new RCFnsUserFilter("ФНС-прин.с ош."));
                user_filters.Add(new RCFnsUserFilter("ПФР-не принят."));
                user_filters.Add(new RCFnsUserFilter("СФР-не принят."));
                user_filters.Add(new RCFnsUserFilter("Без квитанций"));
                user_filters.Add(new RCFnsUserFilter("Корректирующие"));
                user_filters.Add(new RCFnsUserFilter("Отменяющие"));
            }

            if (base_type == EFilterBaseType.MSG_FILTER_440_IN)
            {
                // The 440 incoming and outgoing lists share the last four names, so a filter with
                // one of those names exists in both 440 views.
                user_filters.Add(new RCFnsUserFilter("PB1 отриц"));
                user_filters.Add(new RCFnsUserFilter("PB2 подтвержд"));
                user_filters.Add(new RCFnsUserFilter("без PB1(2)"));
                user_filters.Add(new RCFnsUserFilter("без ответа банка"));
                user_filters.Add(new RCFnsUserFilter("через СМЭВ"));
                user_filters.Add(new RCFnsUserFilter("6952-у"));
                user_filters.Add(new RCFnsUserFilter("ЕНС 4.0.3"));
                user_filters.Add(new RCFnsUserFilter("440П-СВК"));
            }
            if (base_type == EFilterBaseType.MSG_FILTER_440_OUT)
            {
                user_filters.Add(new RCFnsUserFilter("IZVTUB отр."));
                user_filters.Add(new RCFnsUserFilter("KWTFCB отр."));
                user_filters.Add(new RCFnsUserFilter("Без кв.KWTFCB"));
                user_filters.Add(new RCFnsUserFilter("Повтор/Исправл."));
                user_filters.Add(new RCFnsUserFilter("через СМЭВ"));
                user_filters.Add(new RCFnsUserFilter("6952-у"));
                user_filters.Add(new RCFnsUserFilter("ЕНС 4.0.3"));
                user_filters.Add(new RCFnsUserFilter("440П-СВК"));
            }
        }

        private void _init_column_arrays()
        {
            // Columns are keyed by caption, and SortedList.Add throws on a duplicate key, so each
            // caption is added exactly once per base type. Each optional column appears in the
            // first group under one condition and in the second group under the opposite one, so
            // every base type ends with the same 14 columns, differing only in order, width and
            // the boolean first argument.
            columns = new System.Collections.SortedList();

            // ширина столбца F_SHORT_NAME
            int w_f_short_name = 380;

            // ширина столбца F_SHORT_NAME_ROOT
            int w_f_short_name_root = 235;

            // <тип файла>
            int w_col_f_pic = 32;

            // Width examples: 440 incoming gets 380+110=490 for the file name and 48+6=54 for the
            // type column; 440 outgoing gets 380+90=470 and 32+6=38; 311 outgoing gets 340 and 54;
            // 311 incoming gets 340 and 38.
            if (base_type == EFilterBaseType.MSG_FILTER_311_IN ||
                base_type == EFilterBaseType.MSG_FILTER_311_OUT)
            {
                w_f_short_name = 340;
                w_f_short_name_root = 340;
            }

            if (base_type == EFilterBaseType.MSG_FILTER_440_IN)
                w_f_short_name += 110;

            if (base_type == EFilterBaseType.MSG_FILTER_440_OUT)
                w_f_short_name += 90;

            if (base_type == EFilterBaseType.MSG_FILTER_440_IN ||
                base_type == EFilterBaseType.MSG_FILTER_311_OUT)
                w_col_f_pic = 48;

            int col_width_delta = 6;
            w_col_f_pic += col_width_delta;

            // col_ind increases on each Add, so it records the order in which columns were added;
            // the SortedList itself iterates by caption, not by this order.
            int col_ind = 0;

            columns.Add(STR_COL_F_PIC,
                new RCColumn(true, w_col_f_pic, col_ind++, base_type, STR_COL_F_PIC));

            columns.Add(STR_COL_F_CR_DATE,
                new RCColumn(true, 125, col_ind++, base_type, STR_COL_F_CR_DATE));

            // The SMEV date goes right after the creation date only for 440 incoming; the other
            // three types get it as the very last column.
            if (base_type == EFilterBaseType.MSG_FILTER_440_IN)
            {
                columns.Add(STR_COL_F_SMEV_DATE,
                    new RCColumn(true, 115, col_ind++, base_type, STR_COL_F_SMEV_DATE));
            }

            columns.Add(STR_COL_F_SHORT_NAME,
                new RCColumn(true, w_f_short_name, col_ind++, base_type, STR_COL_F_SHORT_NAME));

            columns.Add(STR_COL_F_DOC_DATE,
                new RCColumn(true, 90, col_ind++, base_type, STR_COL_F_DOC_DATE));

            columns.Add(STR_COL_F_REQ,
                new RCColumn(true, 170, col_ind++, base_type, STR_COL_F_REQ));


            if (base_type != EFilterBaseType.MSG_FILTER_311_OUT)
                columns.Add(STR_COL_F_ROOT_SHORT_NAME,
                    new RCColumn(true, w_f_short_name_root, col_ind++, base_type, STR_COL_F_ROOT_SHORT_NAME));

            // Result column width: 311 outgoing 250+20=270, 440 outgoing 140+20=160, 440 incoming
            // 100+20=120; 311 incoming skips this one and gets a fixed 140 in the second group.
            int w_proc_res = 100;

            if (base_type == EFilterBaseType.MSG_FILTER_311_OUT)
                w_proc_res = 250;

            if (base_type == EFilterBaseType.MSG_FILTER_440_OUT)
                w_proc_res = 140;

            w_proc_res += 20;

            if (base_type != EFilterBaseType.MSG_FILTER_311_IN)
                columns.Add(STR_COL_F_PROCES_RES,
                    new RCColumn(true, w_proc_res, col_ind++, base_type, STR_COL_F_PROCES_RES));

            // Exactly one of the three time columns that follow can join the first group per base
            // type; 311 outgoing takes the received-by-tax time plus both fund-received times.
            if (base_type == EFilterBaseType.MSG_FILTER_440_IN)
                columns.Add(STR_COL_F_PB_DTIME,
                    new RCColumn(true, 120, col_ind++, base_type, STR_COL_F_PB_DTIME));

            if (base_type == EFilterBaseType.MSG_FILTER_440_OUT ||
                base_type == EFilterBaseType.MSG_FILTER_311_OUT)
                columns.Add(STR_COL_F_FNS_DTIME,
                    new RCColumn(true, 120, col_ind++, base_type, STR_COL_F_FNS_DTIME));

            if (base_type == EFilterBaseType.MSG_FILTER_311_OUT)
            {
                columns.Add(STR_COL_F_PFR_DTIME,
                    new RCColumn(true, 100, col_ind++, base_type, STR_COL_F_PFR_DTIME));

                columns.Add(STR_COL_F_FSS_DTIME,
                    new RCColumn(true, 100, col_ind++, base_type, STR_COL_F_FSS_DTIME));
            }

            // Rule name closes the group created with true as the first RCColumn argument; from
            // the GUID column on, each column is created with false.
            columns.Add(STR_COL_F_RULE_NAME,
                new RCColumn(true, 100, col_ind++, base_type, STR_COL_F_RULE_NAME));
            columns.Add(STR_COL_F_GUID,
                new RCColumn(false, 100, col_ind++, base_type, STR_COL_F_GUID));


            // The second group mirrors the conditions above: this branch adds the result column
            // only for 311 incoming, the one type that skipped it earlier.
            if (base_type == EFilterBaseType.MSG_FILTER_311_IN)
                columns.Add(STR_COL_F_PROCES_RES,
                    new RCColumn(false, 140, col_ind++, base_type, STR_COL_F_PROCES_RES));

            if (base_type == EFilterBaseType.MSG_FILTER_311_OUT)
                columns.Add(STR_COL_F_ROOT_SHORT_NAME,
                    new RCColumn(false, 100, col_ind++, base_type, STR_COL_F_ROOT_SHORT_NAME));


            if (base_type != EFilterBaseType.MSG_FILTER_440_IN)
                columns.Add(STR_COL_F_PB_DTIME,
                    new RCColumn(false, 100, col_ind++, base_type, STR_COL_F_PB_DTIME));

            if (base_type != EFilterBaseType.MSG_FILTER_440_OUT &&
                base_type != EFilterBaseType.MSG_FILTER_311_OUT)
                columns.Add(STR_COL_F_FNS_DTIME,
                    new RCColumn(false, 100, col_ind++, base_type, STR_COL_F_FNS_DTIME));

            if (base_type != EFilterBaseType.MSG_FILTER_311_OUT)
            {
                columns.Add(STR_COL_F_PFR_DTIME,
                    new RCColumn(false, 100, col_ind++, base_type, STR_COL_F_PFR_DTIME));
                columns.Add(STR_COL_F_FSS_DTIME,
                    new RCColumn(false, 100, col_ind++, base_type, STR_COL_F_FSS_DTIME));
            }

            if (base_type != EFilterBaseType.MSG_FILTER_440_IN)
                columns.Add(STR_COL_F_SMEV_DATE,
                    new RCColumn(false, 125, col_ind++, base_type, STR_COL_F_SMEV_DATE));
        }

        //устанавливает признак выбора для документа
        //если exclusive=true - то сначала очищается список фильтров
        public bool set_doc_id_selected(int form_id, bool exclusive = false)
        {
            // With exclusive the list is cleared first, so the id is then absent and the call
            // returns true; without it, false means the id was already selected. Any int is
            // accepted and cast; the allowed-type check happens only when loading from XML.
            if (exclusive)
                user_docs_selected.Clear();

            // добавляем фильтр, если его нет
            if (!user_docs_selected.Contains((EFnsTagDocType)form_id))
            {
                user_docs_selected.Add((EFnsTagDocType)form_id);
                return true;
            }
            return false;
        }

        public void clear_doc_id_selected(int f_id)
        {
            // Removing an id that is not selected does nothing.
            if (user_docs_selected.Contains((EFnsTagDocType)f_id))
                user_docs_selected.Remove((EFnsTagDocType)f_id);
        }




        //устанавливает признак выбора для фильтра
        //если exclusive=true - то сначала очищается список фильтров
        public bool set_user_filter_selected(string filter_name, bool exclusive = false)
        {
            // Selection is accepted only for an existing filter name; an unknown name returns
            // false and, even with exclusive, leaves the current selection as it was.
            bool is_found = false;
            for (int i = 0; i < user_filters.Count; i++)
                if (user_filters[i].get_filter_name() == filter_name)
                {
                    is_found = true;
                    break;
                }

            // если фильтр найден...
            if (is_found)
            {
                if (exclusive)
                    user_filters_selected.Clear();

                // добавляем фильтр, если его нет
                if (!user_filters_selected.Contains(filter_name))
                    user_filters_selected.Add(filter_name);

                // Returns true also when the name was already selected, so true means the filter
                // exists and is now selected, not that anything changed.
                return true;
            }
            return false;
        }

        public void clear_user_filter_selected(string filter_name)
        {
            if (user_filters_selected.Contains(filter_name))
                user_filters_selected.Remove(filter_name);
        }

        // удалить фильтр по имени
        public bool remove_user_filter_by_name(string f_name, out bool _is_system_filter)
        {
            // Only the first filter with this name is examined. A system filter is refused with
            // false and _is_system_filter true; an unknown name gives false with the flag false,
            // so callers use the flag to tell the two apart. On success the name is also taken out
            // of the selection, so no predicate for a removed filter reaches the query.
            _is_system_filter = false;

            for (int i = 0; i < user_filters.Count; i++)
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

            return false;
        }

        protected string fill_sql_query()
        {
            // io_type follows the view direction: both outgoing types give DOC_OUT and both
            // incoming types DOC_IN. It is passed to get_sql_predicat of each selected filter,
            // including when document types are selected and no base condition is built.
            EDocIOType io_type = (base_type == EFilterBaseType.MSG_FILTER_311_OUT ||
                                  base_type == EFilterBaseType.MSG_FILTER_440_OUT)
                                 ? EDocIOType.DOC_OUT : EDocIOType.DOC_IN;
            string where_condition = "";
            // The base io_type/volume_id condition is added only when no document type is
            // selected. A selected fns_tag_id is taken to already imply the regulation and
            // direction; io_type still follows the view's direction for the predicates.
            if (user_docs_selected.Count == 0)
            {
                // в 311-м - volume_id = 2, в 440-м - volume_id = 1
                if (base_type == EFilterBaseType.MSG_FILTER_311_IN)
                {
                    io_type = EDocIOType.DOC_IN;
                    // io_type is compared as a bit literal, B'1' for the incoming views and B'0'
                    // for the outgoing ones.
                    where_condition = " WHERE io_type = B'1' AND volume_id=2";
                }
                else if (base_type == EFilterBaseType.MSG_FILTER_311_OUT)
                {
                    io_type = EDocIOType.DOC_OUT;
                    where_condition = " WHERE io_type = B'0' AND volume_id=2";
                }
                else if (base_type == EFilterBaseType.MSG_FILTER_440_IN)
                {
                    io_type = EDocIOType.DOC_IN;
                    where_condition = " WHERE io_type = B'1' AND volume_id=1";
                }
                else if (base_type == EFilterBaseType.MSG_FILTER_440_OUT)
                {
                    io_type = EDocIOType.DOC_OUT;
                    where_condition = " WHERE io_type = B'0' AND volume_id=1";
                }
            }

            //формирует условие where
            string where_clause = "";

            int current_cond_cat = 0;

            // Predicates are grouped by filter category in a SortedList, so categories are emitted
            // in ascending number. Inside category 0 selected filters are joined with AND, inside
            // any other category with OR, and the categories are then joined with AND. Example: A
            // and B in category 0, C and D in category 2 give roughly ((pA) AND (pB)) AND ((pC) OR
            // (pD)).
            SortedList<int, string> cat_where_preds = new SortedList<int, string>();

            //сначала выводим категории фильтров - сначала OR, затем AND
            //цикл по пользовательским фильтрам
            for (int i = 0; i < user_filters.Count; i++)
            {
                string f_name = user_filters[i].get_filter_name();

                // Filters are visited in user_filters order, not selection order, so predicate
                // order inside a category follows the filter list.
                if (user_filters_selected.Contains(f_name))
                {
                    current_cond_cat = user_filters[i].get_filter_cat();

                    string cat_where_pred = "";

                    if (cat_where_preds.ContainsKey(current_cond_cat))
                    {
                        cat_where_pred = cat_where_preds[current_cond_cat];

                        if (current_cond_cat == 0)
                            cat_where_pred += " AND ";
                        else
                            cat_where_pred += " OR ";
                    }

                    cat_where_pred += "(";
                    cat_where_pred += user_filters[i].get_sql_predicat(io_type);
                    cat_where_pred += ")";

                    cat_where_preds[current_cond_cat] = cat_where_pred;
                }
            }

            IList<int> keys = cat_where_preds.Keys;

            for (int i = 0; i < keys.Count; i++)
            {
                if (where_clause != "")
                    where_clause += " AND ";

                where_clause += " (";
                where_clause += cat_where_preds[keys[i]];
                where_clause += ") ";
            }

            // условие по time-интервалу
            string wtime_interval_str =
                "DATE(dt_create) >= " + sql_utils.DateTime_ToSqlDateStr(DateTime.Now.AddMonths(-12), true) +
                " AND DATE(dt_create) <= " + sql_utils.DateTime_ToSqlDateStr(DateTime.Now, true);
                
            // Without text search the result is limited to files created from 12 months ago up to
            // today, unless a selected predicate already mentions dt_create, which is taken as
            // that filter setting its own date range. With text search no date limit is added; the
            // LIMIT below caps the rows instead.
            if (text_filter_val == "")
            {
                if (where_clause == "")
                {
                    where_clause = where_clause + " (" + wtime_interval_str + ") ";
                }
                else
                if (!where_clause.Contains("dt_create"))
                {
                    // если насильно не включен временной диапазон,
                    // то ограничиваем по диапазону
                    where_clause = where_clause + " AND (" + wtime_interval_str + ") ";
                }
            }

            // predicates for selected documents

            string where_for_selected_docs = "";
            // Selected document types are joined with OR; two selected types with ids a and b give
            // " fns_tag_id=a OR  fns_tag_id=b", which is then wrapped in parentheses and ANDed
            // onto the rest.
            for (int i = 0; i < user_docs_selected.Count; i++)
            {
                if (where_for_selected_docs != "")
                    where_for_selected_docs += " OR ";

                where_for_selected_docs +=
                    " fns_tag_id=" + ((int)(user_docs_selected[i])).ToString();
            }

            // The filter clause is ANDed onto the base condition, or starts the WHERE when
            // document types are selected and there is no base condition. It is wrapped in
            // parentheses only when more than one category contributed.
            if (where_clause != "")
            {
                if (where_condition != "")
                    where_condition += " AND ";
                else
                    where_condition = " WHERE ";

                if (keys.Count > 1)
                    where_condition += "(";
                where_condition += where_clause;
                if (keys.Count > 1)
                    where_condition += ") ";
            }

            if (where_for_selected_docs != "")
            {
                if (where_condition != "")
                    where_condition += " AND (";
                else
                    where_condition = " WHERE (";
                where_condition += where_for_selected_docs;
                where_condition += ") ";
            }


            // если введен текст, то ищем по f_short_name и tr_short_name
            bool is_search_text_set = false;
            if (text_filter_val != "")
            {
                // An empty pattern adds no text condition. Otherwise the condition is appended
                // with a leading AND, relying on where_condition already holding a WHERE from the
                // base-type branch or the document-type branch above.
                string pattern = sql_utils.str_to_text_search_pattern(text_filter_val);
                if (pattern != "")
                {
                    where_condition = where_condition +
                        " AND (f_short_name ILIKE " + pattern + " OR tr_short_name ILIKE " + pattern + 
                                                     " OR f_short_name_root ILIKE " + pattern + " ) ";
                    is_search_text_set = true;
                }
            }

            // The column list is fixed and rows come newest first by file_id. fill_records_from_db
            // groups consecutive rows that share _tr_file_id, so the row order set here decides
            // how rows are grouped into archives.
            string where_query = 
                "SELECT file_id, is_smev, is_ens, dt_create, f_short_name, f_path, doc_date, " +
                "str_doc_req, doc_internal_type, str_proc_res, proc_status, " +
                "io_type, file_guid, s_rule_id, s_rule_str_name, volume_id, fns_tag_id, " +
                "emsg_parent_id, emsg_root_id, evt_time2, evt_time_pfr, evt_time_fss, " +
                "tr_short_name, att_short_name, f_path_reserv, _tr_file_id, " +
                "_fname_hash32, tr_f_count, rep_corr_count, is_virtual, is_absolete, proc_status_440_in, " +
                "f_short_name_root,evt_time_arch_check, smev_send_res, smev_client_id, " +
                "smev_zapros_id, smev_send_fault,dt_q_smev ,smev_flow_type, smev_message_id " +
                " FROM s_fns_files " + where_condition + " ORDER BY file_id DESC";

            // Text search has no date range, so its result is capped at 10000 rows.
            if (is_search_text_set)
                where_query += " LIMIT 10000";

            return where_query;
        }

        // заполняет объект списка фильтрованными записями
        public override void fill_records_from_db(out RMessageList elems, 
                                                  PsDb db_conn, ref long new_msg_id, 
                                                  out RCTagListInfo sbar_info)
        {
            // Both outputs start null. If the state sequence has not moved the method returns with
            // them still null and new_msg_id untouched, so a null sbar_info means no change, while
            // null elems with a non-null sbar_info means the query ran and matched nothing.
            sbar_info = null;
            elems = null;

            // сначала определяем - были ли изменения
            // для чего вытаскиваем счетчик состояний из БД
            long curr_msg_id;
            // The 311 views and the 440 views poll separate sequences, so each view reloads only
            // when its own regulation's sequence moves.
            if (base_type == EFilterBaseType.MSG_FILTER_311_IN ||
                base_type == EFilterBaseType.MSG_FILTER_311_OUT)
                curr_msg_id = db_conn.get_seq_val("fns311_state_seq", true);
            else
                curr_msg_id = db_conn.get_seq_val("fns440_state_seq", true);

            // если изменений не зафиксировано
            if (curr_msg_id == new_msg_id) return;

            // запоминаем текущий счетчик состояний изменений
            new_msg_id = curr_msg_id;

            int files_count = 0;        // кол-во файлов данных
            int docs_count = 0;        // кол-во документов
            int services_count = 0;        // кол-во квитанций

            // выполняем предикат метода, который будет выполнять отбор элементов
            NpgsqlDataReader data_reader = null;

            string sql_q = fill_sql_query();

            db_conn.do_exec_query(sql_q, out data_reader, true, true);

            // инициализируем новый массив записей
            List<RMessageListElemBase> e_recs = new List<RMessageListElemBase>();

            // Grouping state: tr_file_id and prev_tr_file_id detect where an archive group starts,
            // g_file_count_for_tr counts rows seen for the current archive, next_tr_file_f_count
            // holds tr_f_count of the last row read, and root_trans_rec is the root element of the
            // current archive.
            int tr_file_id = -1;
            int prev_tr_file_id = -1;
            int g_file_count_for_tr = 0;
            int next_tr_file_f_count = 0;
            RFnsListElem root_trans_rec = null;

            while (data_reader.Read())
            {
                // если данный документ - архивный...
                if (data_reader["_tr_file_id"] != DBNull.Value)
                    tr_file_id = (int)data_reader["_tr_file_id"];
                else
                    tr_file_id = -1;

                // если это уже не текущий архивный - выводим корневой док.
                if (tr_file_id != prev_tr_file_id)
                {
                    // When a group ends and the previous row's tr_f_count is larger than the rows
                    // seen for that archive, a gap element is inserted and the root gets the real
                    // count. Example: an archive with tr_f_count 5 of which 3 rows matched gets a
                    // gap entry and _rt_real_f_count 3. The gap element is built from the reader's
                    // current row, which is already the first row of the next group.
                    if (next_tr_file_f_count > 0 &&
                        g_file_count_for_tr < next_tr_file_f_count &&
                        !get_is_minimized)
                    {
                        // GAP
                        e_recs.Add(new RFnsListElem(data_reader, false, true));
                        if (root_trans_rec != null)
                            root_trans_rec._rt_real_f_count = g_file_count_for_tr;
                    }

                    // A new archive gets a root element built from its first row and added before
                    // its documents; files_count counts these roots only, so rows with a NULL
                    // _tr_file_id (stored as -1) never add to it.
                    if (tr_file_id != -1)
                    {
                        root_trans_rec = new RFnsListElem(data_reader, true, false);
                        e_recs.Add(root_trans_rec);
                        files_count++;
                    }
                    g_file_count_for_tr = 0;
                }

                prev_tr_file_id = tr_file_id;

                // tr_f_count is read on every row with a cast to Int16, so the column must be a
                // non-null smallint; a NULL there would make the cast throw.
                next_tr_file_f_count = (System.Int16)data_reader["tr_f_count"];

                // Only rows that belong to an archive count toward its group, so the gap check
                // compares archive rows with the archive's declared file count.
                if (tr_file_id != -1)
                    g_file_count_for_tr++;

                // если коллапсируем все записи - то не обрабатываем
                // документы
                if (!get_is_minimized)
                {
                    // In minimized mode only roots are added: no document elements, no gap
                    // elements, and docs_count and services_count stay 0.
                    RFnsListElem new_elem = new RFnsListElem(data_reader, false, false);
                    e_recs.Add(new_elem);

                    if (new_elem.is_es_type_document()) docs_count++;
                    if (new_elem.is_es_type_service()) services_count++;
                }
            }

            // если были записи на GAP но не были сформированы
            if (next_tr_file_f_count > 0 &&
                g_file_count_for_tr < next_tr_file_f_count &&
                !get_is_minimized)
            {
                // GAP, если требуется
                e_recs.Add(new RFnsListElem(data_reader, false, true));
                // The last group has no following group to trigger the check inside the loop, so
                // its gap is handled here after the reader is exhausted; root_trans_rec then still
                // points at that last root.
                if (root_trans_rec != null)
                    root_trans_rec._rt_real_f_count = g_file_count_for_tr;
            }

            // The reader is closed before the results are handed over, so the returned elements
            // must not need it afterwards.
            data_reader.Close();

            // если был хоть 1 элемент - переносим полученные результаты в
            // список e_recs
            if (e_recs.Count > 0)
                elems = new RMessageList(e_recs);
            else
                elems = null;

            // Built even when no rows matched, so callers can tell an empty result from an
            // unchanged state by sbar_info being non-null.
            sbar_info = new
                   RCTagListInfo(docs_count,
                                 services_count,
                                 files_count,
                                 true,
                                 true);
        }

        // вернуть строку заголовка панели фильтра
        public override string get_caption()
        {
            // формируем основной заголовок

            string result_str = "";
            // The caption is the view name, then the quoted display names of selected filters,
            // then the selected document types and the search text after "док-ты:".
            string str_part_1_name = "";

            if (base_type == EFilterBaseType.MSG_FILTER_311_IN)
                str_part_1_name = "Входящие П-311";
            else
                if (base_type == EFilterBaseType.MSG_FILTER_311_OUT)
                    str_part_1_name = "Исходящие П-311";

            if (base_type == EFilterBaseType.MSG_FILTER_440_IN)
                str_part_1_name = "Входящие П-440";
            else
                if (base_type == EFilterBaseType.MSG_FILTER_440_OUT)
                    str_part_1_name = "Исходящие П-440";


            string str_part_2 = "";

            for (int i = 0; i < user_docs_selected.Count; i++)
            {
                // Document type names come from FnsWorkFlow in selection order and are joined with
                // ", ".
                string curr_doc_ru_name = FnsWorkFlow.FnsDocTypeToFilterStr(user_docs_selected[i]);

                if (i == 0)
                    str_part_2 = curr_doc_ru_name;
                else
                {
                    str_part_2 += ", ";
                    str_part_2 += curr_doc_ru_name;
                }
            }

            if (text_filter_val != "")
            {
                if (str_part_2 != "") str_part_2 += ", "; 
                str_part_2 += "поиск по тексту-\"";

                string tmp_str = text_filter_val;

                // Search text longer than 20 characters is cut to its first 17 plus "...", so a
                // 25-character text shows as 20 characters in all.
                if (tmp_str.Length > 20)
                    tmp_str = tmp_str.Substring(0, 17) + "...";

                str_part_2 += tmp_str;
                str_part_2 += "\"";
            }

            // Examples: 440 incoming with nothing selected gives "Входящие П-440 (без фильтра)";
            // with only document types selected it gives "Входящие П-440, док-ты: " followed by
            // their names.
            if (user_filters_selected.Count > 0)
            {
                result_str = str_part_1_name + " (";
                
                for (int i = 0; i < user_filters_selected.Count; i++)
                {
                    if (i > 0)
                        result_str += ", ";
                    result_str += "\"";
                    // Selected names are shown through the base-class display conversion, not as
                    // stored.
                    result_str += RCMFilterBase.convert_user_filter_name_to_display_name(user_filters_selected[i]);
                    result_str += "\"";
                }

                result_str += ")";

                if (str_part_2 != "")
                {
                    result_str += ", док-ты: ";
                    result_str += str_part_2;
                }
            }
            else
                if (str_part_2 == "")
                    result_str = str_part_1_name + " (без фильтра)";
            else
            {
                result_str = str_part_1_name + ", док-ты: ";
                result_str += str_part_2;
            }

            // The whole caption is capped at 150 characters plus "...", which can cut through a
            // quoted name.
            if (result_str.Length > 150)
                result_str = result_str.Substring(0, 150) + "...";

            return result_str;
        }

        public EFilterBaseType get_base_type()
        {
            return base_type;
        }

        //возвращает ссылку на объект SortedList, содержащий конфигурацию 
        //колонок фильтра  
        public override System.Collections.SortedList get_columns_config()
        {
            // Returns the live SortedList, not a copy, so a caller that changes column settings
            // changes this filter's columns directly.
            return columns;
        }

        // возвращает базовый тип фильтра файлов ФНС
        public override EFilterBaseType get_filter_base_type()
        {
            // Same value as get_base_type; this one is the base-class override used through
            // RCMFilterBase.
            return base_type;
        }

        //заполняет имена фильтров и отмеченные фильтры
        //button_insert_index - позиция в массиве, где должна
        //быть расположена кнопка "добавить"
        public void enum_filter_names_n_ids(out string[] f_names,
                                            out List<string> _selected_f_names,
                                            out int button_insert_index)
        {
            List<string> _f_names = new List<string>();

            // есть ли в базовых фильтрах фильтр даты?
            int last_date_f = -1;
            // last_date_f ends as the index of the last filter that is both system and a date
            // filter, or -1 when there is none.
            for (int i = 0; i < user_filters.Count; i++)
                if (user_filters[i].get_is_system() &&
                    user_filters[i].is_date_filter())
                    last_date_f = i;

            // Produces: filters up to that index as they stand, then non-system date filters after
            // it, then everything else after it, with the add button right after the last system
            // date filter. Example: [day(sys,date), week(sys,date), X(sys), UD(user,date),
            // Y(user)] gives day, week, UD, X, Y with button_insert_index 2.
            if (last_date_f != -1)
            {
                // все фильтры включая последний системный - как есть
                for (int i = 0; i <= last_date_f; i++)
                    _f_names.Add(user_filters[i].get_filter_name());

                // все фильтры дат
                for (int i = last_date_f + 1; i < user_filters.Count; i++)
                    if (user_filters[i].is_date_filter() && 
                        !user_filters[i].get_is_system())
                        _f_names.Add(user_filters[i].get_filter_name());

                // все остальные фильтры
                for (int i = last_date_f + 1; i < user_filters.Count; i++)
                    if (!user_filters[i].is_date_filter()
                        || user_filters[i].get_is_system())
                        _f_names.Add(user_filters[i].get_filter_name());

                button_insert_index = last_date_f + 1;
            }
            else
            {
                // все фильтры
                for (int i = 0; i < user_filters.Count; i++)
                    _f_names.Add(user_filters[i].get_filter_name());

                // Without a system date filter the names stay in list order and the button goes at
                // the end.
                button_insert_index = _f_names.Count;
            }

            f_names = _f_names.ToArray();

            _selected_f_names = new List<string>();

            // Selected names keep their selection order and are limited to names present in the
            // list.
            for (int i = 0; i < user_filters_selected.Count; i++)
                if (_f_names.Contains(user_filters_selected[i]))
                    _selected_f_names.Add(user_filters_selected[i]);
        }

        // добавляет новый фильтр
        public bool add_new_user_filter(RCFnsUserFilter _uf)
        {
            //проверяемм нет ли уже фильтров с таким отображаемым именем,
            //и в любом случае с таким именем
            for (int i = 0; i < user_filters.Count; i++)
            {
                // A new name is rejected if it equals an existing filter's name or that filter's
                // displayed name, so a new raw name cannot collide with what the panel already
                // shows.
                if (RCMFilterBase.convert_user_filter_name_to_display_name(
                    user_filters[i].get_filter_name()) == _uf.get_filter_name())
                    return false;
                if (user_filters[i].get_filter_name() == _uf.get_filter_name())
                    return false;
            }
            
            // A copy is stored, so later changes to _uf do not alter the list; the new filter is
            // not selected and the state index does not change.
            user_filters.Add(new RCFnsUserFilter(_uf));

            return true;
        }

        // вычисляет все возможные доступные типы документов и список из выбранных
        public void enum_selected_docs(out List<EFnsTagDocType> all_docs,
                                       List<EFnsTagDocType> selected_docs)
        {
            // The allowed document types are fixed per base type; the XML constructor uses this
            // list to drop selections that do not belong to the view, and the panel can use it to
            // offer choices.
            all_docs = new List<EFnsTagDocType>();

            if (base_type == EFilterBaseType.MSG_FILTER_311_IN)
            {
                all_docs.Add(EFnsTagDocType.FNS_TAG_311_UV );
                all_docs.Add(EFnsTagDocType.FNS_TAG_311_FNS_OK);
                all_docs.Add(EFnsTagDocType.FNS_TAG_311_FNS_WARN);
                all_docs.Add(EFnsTagDocType.FNS_TAG_311_FNS_ERROR);
                all_docs.Add(EFnsTagDocType.FNS_TAG_311_PFR_RECV);
                all_docs.Add(EFnsTagDocType.FNS_TAG_311_PFR_CORR);
                all_docs.Add(EFnsTagDocType.FNS_TAG_311_FSS_RECV);
                all_docs.Add(EFnsTagDocType.FNS_TAG_311_FSS_CORR);
                all_docs.Add(EFnsTagDocType.SFR_TAG_311_KVIT_SMEV);
            }

            if (base_type == EFilterBaseType.MSG_FILTER_311_OUT)
            {
                all_docs.Add(EFnsTagDocType.FNS_TAG_311_DOC_JUR);
                all_docs.Add(EFnsTagDocType.FNS_TAG_311_DOC_PHIZ);
                all_docs.Add(EFnsTagDocType.FNS_TAG_311_DOC_ESP);
                all_docs.Add(EFnsTagDocType.FNS_TAG_311_DOC_KESP);
                all_docs.Add(EFnsTagDocType.SFR_TAG_311_DOC_SMEV);
            }

            if (base_type == EFilterBaseType.MSG_FILTER_440_IN)
            {
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_DOC__UPO);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_DOC__UNO);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_DOC__UDO);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_DOC__UPD);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_DOC__UKO);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_DOC__UPV);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_DOC__UPM);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_DOC__UPN);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_DOC__RPO);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_DOC__ZSN);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_DOC__ZSO);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_DOC__ZSV);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_DOC__ZSD);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_DOC__ROO);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_DOC__PNO);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_DOC__PPD);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_DOC__PKO);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_DOC__PPV);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_DOC__PPM);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_DOC__APN);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_DOC__APO);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_DOC__APZ);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_DOC__TRB);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_DOC__TRG);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_DOC__RPS);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_DOC__IN_PAPER);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_NOT__DSB);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_IZVTUB);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_KWTFCB);
            }

            if (base_type == EFilterBaseType.MSG_FILTER_440_OUT)
            {
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_DOC__BNS);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_DOC__BOS);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_DOC__BVS_BVD);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_DOC__BDS_BDD);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_DOC__BNP);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_DOC__UVNPDUS);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_NOT__BUB);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_NOT__UBP);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_NOT__BUV);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_BZ1);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_PB1);
                all_docs.Add(EFnsTagDocType.FNS_TAG_440_PB2);
            }

            // When selected_docs is given it is cleared and refilled with the current selection,
            // so the caller's list is reused; passing null only computes all_docs.
            if (selected_docs != null)
            {
                selected_docs.Clear();
                for (int i = 0; i < user_docs_selected.Count; i++)
                    selected_docs.Add(user_docs_selected[i]);
            }
        }

        public override bool is_minimizible()
        {
            // Minimized mode is read by fill_records_from_db through get_is_minimized, where it
            // keeps only archive roots.
            return true;
        }

        // метод - доступен ли полнотекстовой поиск для данного объекта
        public override bool text_search_is_avail()
        {
            return true;
        }

        // метод возвращает подсказку для доступного полнотекстого поиска объекта

        public override string text_search_get_hint()
        {
            return "поиск по имени файла ЭС, транспортного архива...";
        }

        // используется ли полнотекстовой поиск для данного объекта на данный момент?

        public override bool text_search_is_using_now()
        {
            // True for any stored non-empty text; text_search_set_curr_val only stores values of
            // four or more characters after trimming, or the empty string.
            return (text_filter_val.Length > 0);
        }

        // устанавливает значение строки полнотекстового поиска
        // если после обработки (т.е. при необходимости обрезки пробела спереди и сзади)
        // значение осталось таким же, как было раньше - ничего не надо делать и нужно
        // вернуть false
        // если что-то было изменено - сбрасывается признак подтверждения
        // и возвращается true

        public override bool text_search_set_curr_val(string _new_val)
        {
            // Input is trimmed first; a trimmed length of 1 to 3 is rejected with false and the
            // current text kept, while an empty string clears the search. Example: "  ab " becomes
            // "ab" and is rejected; "" with an active search clears it, resets confirmation and
            // returns true.
            _new_val = _new_val.Trim();
            string the_new_val = "";

            // короче 4-х символов
            if (_new_val.Length > 0 && _new_val.Length < 4)
                return false;

            the_new_val = _new_val;

            if (text_filter_val != the_new_val)
            {
                // reset_confirmed runs before the new value is stored, so the
                // after_confirmed_change hook still sees the old search text.
                reset_confirmed();
                text_filter_val = the_new_val;
                return true;
            }

            return false;
        }


        public bool get_is_expanded()
        {
            return is_expanded;
        }

        public void set_is_expanded(bool _ise)
        {
            is_expanded = _ise;
        }

        /// <summary>
        /// Field initializers run before every constructor body, so a filter starts expanded with
        /// an empty search text unless a constructor overwrites them.
        /// </summary>
        protected bool is_expanded = true;

        /// <summary>
        /// An empty value means no text search: fill_sql_query then adds the 12-month date limit,
        /// no ILIKE terms and no row limit.
        /// </summary>
        protected string text_filter_val = "";

    };
}
