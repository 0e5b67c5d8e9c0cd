/*
 * Builds and runs the message list for one of four processing stages of 4512 files: presend,
 * sending, in work and archive. A constructor fixes the stage, then creates the stage's column set
 * and its built-in user filters, both of which branch on base_type. The user's choices (selected
 * filter names, selected doc type ids and a text search) collect in lists. pack_to_xml writes them
 * out and the XML constructor reads them back. fill_records_from_db compares a database sequence
 * with the caller's last-seen value and, only when they differ, runs the query from
 * fill_sql_query. It then turns the rows into list elements with separators and transaction
 * headers, plus status-bar counters.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.IO;
using System.Data.Common;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections;
using System.ServiceProcess;
using System.Xml;
using System.Collections.Generic;


using Microsoft.Win32;
using System.Resources;

using System.Security.Cryptography.Pkcs;
using Npgsql;


using System.Linq;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.BZip2;
namespace ixvobex
{
    /// <summary>
    /// Holds one stage's view state: the stage in base_type, the column layout, the available user
    /// filters, the selected filter names, the selected doc type ids and the search text.
    /// Everything built by fill_sql_query and get_caption comes from these fields, so changing one
    /// changes both the query and the caption.
    /// </summary>
    public class RC4512Filter : RCMFilterBase
    {
        // названия колонок, не трогать
        public const string STR_COL_F_PIC = "Тип";
        /// <summary>
        /// Each of these strings is both a key in the columns SortedList and the name handed to
        /// RCColumn. The SortedList keeps its entries in key order, not in the order
        /// _init_column_arrays adds them. The position is passed separately as the third RCColumn
        /// argument.
        /// </summary>
        public const string STR_COL_F_CR_DATE = "Дата загрузки файла";
        public const string STR_COL_F_SHORT_NAME = "Имя файла";
        public const string STR_COL_F_DOC_DATE = "Дата док.";
        public const string STR_COL_F_REQ_UNC = "УК";
        public const string STR_COL_F_REQ2 = "Реквизиты";
        public const string STR_COL_F_PROCES_RES = "Результат обработки";
        public const string STR_COL_F_CB_DTIME = "Получен ЦБ";
        public const string STR_COL_F_FNS_DTIME = "Получен ФНС";
        public const string STR_COL_F_FTS_DTIME = "Получен ФТС";
        public const string STR_COL_F_WARN_NOTE = "Замечания";


        // функция запрашивает, будет ли этот объект рассматриваться в списке иконкой, картинкой или рисунком
        public override ImageList get_img_list()
        {
            // Reads the image list from the static form instance, so that form must already exist
            // when this is called; a null pFormIxvoBex would throw here.
            return CFormIxvoBex.pFormIxvoBex.imageList4512;
        }

        // список пользователських фильтров, с которым можно работать из формы списка (наверх скроллер). 
        private System.Collections.Generic.List<RC4512UserFilter> user_filters = new System.Collections.Generic.List<RC4512UserFilter>();

        // сосотояние объекта фильтра, при любых операциях с объектом фильтра должен меняться
        protected int _obj_index;
        // признак, верна ли модель отображения в данный момент
        private bool confirmed_flag;

        // пользовательские фильтры, выбранные на данный момент
        private System.Collections.Generic.List<string> user_filters_selected = new System.Collections.Generic.List<string>();

        // колонки, отображаемые в таблице сообщейний для данного фильтра
        protected System.Collections.SortedList columns;

        // тип сообщений, просматриваемых этим фильтром
        private EFilterBaseType base_type = EFilterBaseType.MSG_FILTER_4512_PRESEND;

        // ид документов, выбранных для отображения. если не определен, то буду отображаться все
        private System.Collections.Generic.List<int> user_docs_selected = new System.Collections.Generic.List<int>();


        // текст фильтра, по которому дополнительно надо проверять
        protected string text_filter_val = "";

        // признак развернут ли сервер в списке
        protected bool is_expanded = true; // признак развернут ли сервер в списке, по умолчанию развернут 



        /// <summary>
        /// Looks up a filter by exact name and returns true only if a filter with that name exists
        /// and reports itself as a date filter. An unknown name gives false.
        /// </summary>
        public bool is_date_filter(string f_name)
        {
            for (int i = 0; i < user_filters.Count; i++)
            {
                if (user_filters[i].is_date_filter() && (f_name == user_filters[i].get_filter_name()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Accepts only the four 4512 stage types; any other value throws before any field is set.
        /// The columns are built before the base filters, and both steps branch on base_type, so it
        /// has to be assigned first.
        /// </summary>
        public RC4512Filter(EFilterBaseType _base_type)
        {
            if ((_base_type != EFilterBaseType.MSG_FILTER_4512_ARCHIVE)
              && (_base_type != EFilterBaseType.MSG_FILTER_4512_INWORK)
              && (_base_type != EFilterBaseType.MSG_FILTER_4512_PRESEND)
              && (_base_type != EFilterBaseType.MSG_FILTER_4512_SENDING)
              )
            {
                throw (new RexBaseException("RC4512Filter - ошибка создания (_base_type - недопустимый диапазон)!", true, false));
            }

            // Must come before the two init calls, which read base_type to pick columns and
            // filters.
            base_type = _base_type;
            _init_column_arrays();
            _init_base_filters();
        }

        /// <summary>
        /// Deep copy: columns and user filters are rebuilt through their copy constructors, and the
        /// three selection lists get new List instances filled element by element, so later edits
        /// to either filter's lists do not show up in the other. Unlike copy_from, this keeps
        /// other's _obj_index unchanged.
        /// </summary>
        public RC4512Filter(RC4512Filter other)
            : base()
        {
            _base_copy_from(other);
            is_expanded = other.is_expanded;
            confirmed_flag = other.confirmed_flag;
            _obj_index = other._obj_index;
            base_type = other.base_type;

            // выделяем память под колонки и копируем дефолтную реализацию
            columns = new System.Collections.SortedList();
            // GetKeyList yields the keys in sorted order; each value is rebuilt through RCColumn's
            // copy constructor rather than sharing the reference with other.
            IList keys_list = other.columns.GetKeyList();
            for (int i = 0; i < keys_list.Count; i++)
            {
                // Adding to the fresh SortedList cannot meet a duplicate key, because the source
                // list already holds unique keys.
                columns.Add(keys_list[i], new RCColumn((RCColumn)(other.columns[keys_list[i]])));
            }

            // копируем остальные фильтры и загруженные данные
            this.user_filters.Clear();
            for (int i = 0; i < other.user_filters.Count; i++)
            {
                // Stores copies built from other's filters, not the same RC4512UserFilter objects.
                this.user_filters.Add(new RC4512UserFilter(other.user_filters[i]));
            }

            this.user_filters_selected.Clear();
            for (int i = 0; i < other.user_filters_selected.Count; i++)
            {
                this.user_filters_selected.Add(other.user_filters_selected[i]);
            }

            this.user_docs_selected.Clear();
            for (int i = 0; i < other.user_docs_selected.Count; i++)
            {
                this.user_docs_selected.Add(other.user_docs_selected[i]);
            }

            this.text_filter_val = other.text_filter_val;
        }

        // копирует содержимое из другого фильтра, за исключением признака объединенного сообщения и isSelected
        public void copy_from(RC4512Filter other)
        {
            // Same deep copy as the copy constructor, applied to an existing object, with one
            // difference: the state index is increased rather than taken from other.
            _base_copy_from(other);
            this.is_expanded = other.is_expanded;
            this.confirmed_flag = other.confirmed_flag;
            // Raising the index makes get_state_index return a value different from the one before
            // the copy, which lets code that saved the old index notice that the filter changed.
            this._obj_index++;
            base_type = other.base_type;

            // выделяем память под колонки и копируем дефолтную реализацию
            this.columns = new System.Collections.SortedList();
            IList keys_list = other.columns.GetKeyList();
            for (int i = 0; i < keys_list.Count; i++)
            {
                this.columns.Add(keys_list[i], new RCColumn((RCColumn)(other.columns[keys_list[i]])));
            }

            // копируем остальные фильтры и загруженные данные
            this.user_filters.Clear();
            for (int i = 0; i < other.user_filters.Count; i++)
            {
                this.user_filters.Add(new RC4512UserFilter(other.user_filters[i]));
            }

            this.user_filters_selected.Clear();
            for (int i = 0; i < other.user_filters_selected.Count; i++)
            {
                this.user_filters_selected.Add(other.user_filters_selected[i]);
            }

            this.user_docs_selected.Clear();
            for (int i = 0; i < other.user_docs_selected.Count; i++)
            {
                this.user_docs_selected.Add(other.user_docs_selected[i]);
            }

            this.text_filter_val = other.text_filter_val;
        }

        // получение индекса состояния объекта фильтра
        public override int get_state_index()
        {
            // Within this class the index is raised only by copy_from; the XML constructor sets it
            // to 0 and the copy constructor takes other's value.
            return _obj_index;
        }

        // признак, полностью ли проинициализирован фильтр и соотвествует ли его модель отображения данным модели в конфигурации
        public override bool is_confirmed()
        {
            // Set by set_confirmed, cleared by reset_confirmed, copied by both copy paths and
            // forced to false by the XML constructor.
            return confirmed_flag;
        }

        // войти в режим "модель отображения полностью проинициализирована"
        public override void set_confirmed()
        {
            confirmed_flag = true;
            // The hook runs after the flag is written, so it sees the new value.
            after_confirmed_change();
        }

        // выйти из режима "модель отображения полностью проинициализирована"
        public override void reset_confirmed()
        {
            confirmed_flag = false;
            // Also reached from text_search_set_curr_val whenever the search text changes.
            after_confirmed_change();
        }


        // создание фильтра из XML-представления
        public RC4512Filter(string _xml_str)
        {
            // Restores a filter saved by pack_to_xml. The stored base_type and selections are read
            // first, unknown doc ids are dropped, the columns and base filters are built for the
            // restored stage, and then selected filter names that match no built-in filter are
            // dropped.
            XmlDocument xmlDoc = new XmlDocument();
            StringReader strReader = new StringReader(_xml_str);
            xmlDoc.Load(strReader);

            // GetElementsByTagName returns an empty list when the element is missing, and indexing
            // past its end gives null instead of throwing.
            XmlNode filterNode = xmlDoc.GetElementsByTagName("RC4512Filter")[0];
            if (filterNode == null)
            {
                // With no RC4512Filter element the constructor stops here, before columns and base
                // filters are built, so base_type keeps its field default of presend.
                return;
            }

            XmlElement xel;
            if (filterNode.Attributes["is_expanded"] != null)
            {
                // Case-insensitive: "True" and "TRUE" count as true, and any other value gives
                // false. A missing attribute leaves the default true.
                is_expanded = ((filterNode.Attributes["is_expanded"].Value.ToLower().CompareTo("true")) == 0);
            }

            for (int i = 0; i < filterNode.ChildNodes.Count; i++)
            {
                // Every child is cast to XmlElement, so a comment or other non-element child would
                // throw. The whitespace written by pack_to_xml does not become nodes, because
                // XmlDocument.Load drops insignificant whitespace by default.
                xel = (XmlElement)(filterNode.ChildNodes[i]);
                if (xel.Name == "base_type")
                {
                    // int.Parse throws on a non-numeric value, unlike doc_id below, which silently
                    // skips bad values. The stage read here decides which columns and base filters
                    // are built further down.
                    this.base_type = (EFilterBaseType)int.Parse(xel.InnerText.Trim());
                }
                if (xel.Name == "selected_filters")
                {
                    XmlNodeList xnl_pol = xel.ChildNodes;
                    for (int j = 0; j < xnl_pol.Count; j++)
                    {
                        XmlElement xel_pol = (XmlElement)(xnl_pol[j]);
                        // Blank entries are ignored, so an empty filter_name never ends up in the
                        // selection.
                        if (xel_pol.InnerText.Trim() == "")
                        {
                            continue;
                        }
                        if (xel_pol.Name == "filter_name")
                        {
                            string filter_name = xel_pol.InnerText.Trim();
                            // Names are kept as read for now; those that match no built-in filter
                            // are removed once the base filters exist.
                            user_filters_selected.Add(filter_name);
                        }
                        if (xel_pol.Name == "doc_id")
                        {
                            int doc_id = 0;
                            // A value such as "abc" fails TryParse and is skipped instead of
                            // aborting the load.
                            if (int.TryParse(xel_pol.InnerText.Trim(), out doc_id))
                            {
                                this.user_docs_selected.Add(doc_id);
                            }
                        }
                    }
                }
            }

            // отфильтруем текущие doc_type по тем, что есть в справочнике
            List<int> all_doc_ids;
            // Passing null for the selected list returns only the fixed list of allowed ids.
            this.enum_selected_docs(out all_doc_ids, null);
            // Walks backwards so RemoveAt does not shift items not yet visited: for [2, 7, 3],
            // index 2 keeps 3, index 1 removes 7, index 0 keeps 2, giving [2, 3].
            for (int i = this.user_docs_selected.Count - 1; i >= 0; i--)
            {
                if (!all_doc_ids.Contains(this.user_docs_selected[i]))
                {
                    this.user_docs_selected.RemoveAt(i);
                }
            }

            // A restored filter starts unconfirmed with a zero state index, whatever the saved
            // data held.
            confirmed_flag = false;
            _obj_index = 0;

            // инициализируем базовыми фильтрами и колонками
            _init_column_arrays();
            // Only built-in filters exist after this call, because the XML holds selected names
            // but no filter definitions. As a result, a saved selection of a user-made filter is
            // removed by the loop below.
            _init_base_filters();

            // удалим из выбранных фильтров тех, что не соотвествуют системным
            for (int i = user_filters_selected.Count - 1; i >= 0; i--)
            {
                // Exact name comparison against each built filter; break stops at the first match.
                bool is_exists = false;
                for (int j = 0; j < this.user_filters.Count; j++)
                {
                    if (this.user_filters[j].get_filter_name() == this.user_filters_selected[i])
                    {
                        is_exists = true;
                        break;
                    }
                }
                if (!is_exists)
                {
                    // Iterating from the end keeps the remaining indexes valid after RemoveAt.
                    this.user_filters_selected.RemoveAt(i);
                }
            }
        }

        // упаковка фильтра в XML-представление
        public string pack_to_xml()
        {
            // Writes the attribute, then base_type as its integer value, which the XML constructor
            // reads back with int.Parse. Selected names and doc ids are written only when at least
            // one selection exists. Filter definitions are not written.
            string xml_stuff = "<RC4512Filter is_expanded=";
            if (is_expanded)
            {
                xml_stuff += "\"true\"";
            }
            else
            {
                xml_stuff += "\"false\"";
            }
            xml_stuff += ">";

            xml_stuff += "\r\n<base_type>";
            xml_stuff += ((int)(this.base_type)).ToString();
            xml_stuff += "</base_type>";

            // добавляем только фильтры, которые не относятся к времени выполнения
            SortedSet<string> user_filters_no_rt = new SortedSet<string>();
            // Collects the names of filters that do not report is_runtime_filter; a SortedSet
            // gives quick lookups in the loop below.
            for (int i = 0; i < user_filters.Count; i++)
            {
                if (!user_filters[i].is_runtime_filter())
                {
                    user_filters_no_rt.Add(user_filters[i].get_filter_name());
                }
            }

            // When both lists are empty the selected_filters element is left out entirely. If only
            // runtime filters are selected and no docs, the element is written with nothing in it.
            if ((user_filters_selected.Count > 0) || (user_docs_selected.Count > 0))
            {
                xml_stuff += "\r\n<selected_filters>";
                for (int i = 0; i < user_filters_selected.Count; i++)
                {
                    string sfn = user_filters_selected[i];
                    // A selected name is written only when its filter exists and is not runtime,
                    // so runtime selections are not restored after a save and load.
                    if (user_filters_no_rt.Contains(sfn))
                    {
                        xml_stuff += "\r\n<filter_name>";
                        // Escape turns XML special characters into entities; InnerText in the XML
                        // constructor turns them back.
                        xml_stuff += System.Security.SecurityElement.Escape(sfn);
                        xml_stuff += "</filter_name>";
                    }
                }
                for (int i = 0; i < user_docs_selected.Count; i++)
                {
                    xml_stuff += "\r\n<doc_id>";
                    xml_stuff += user_docs_selected[i].ToString();
                    xml_stuff += "</doc_id>";
                }
                xml_stuff += "\r\n</selected_filters>";
            }

            xml_stuff += "\r\n</RC4512Filter>\r\n";
            return xml_stuff;
        }

        /// <summary>
        /// Adds a filter unless another one already has the identical SQL predicate. The comparison
        /// is on the predicate, not on the name.
        /// </summary>
        private void _add_special_date_filter(RC4512UserFilter _add_filter)
        {
            string s_new_flt = _add_filter.get_sql_predicat();
            // добавим только то, чего нет
            for (int i = 0; i < user_filters.Count; i++)
            {
                if (user_filters[i].get_sql_predicat() == s_new_flt)
                {
                    return;
                }
            }
            user_filters.Add(_add_filter);
        }

        // создание базовых фильтров в зависимости от типа
        private void _init_base_filters()
        {
            // Appends the built-in filters of the current stage to user_filters without clearing
            // it; each constructor that calls this starts from the empty list of the field
            // initializer. The order matters to enum_filter_names_n_ids, which groups filters by
            // the position of the last system date filter.
            if (this.base_type == EFilterBaseType.MSG_FILTER_4512_PRESEND)
            {
                // за сегодня
                user_filters.Add(new RC4512UserFilter("за сегодня"));

                // за вчера
                user_filters.Add(new RC4512UserFilter("за вчера"));

                // за 21 день
                _add_special_date_filter(new RC4512UserFilter(USER_BASE_FILTER_DEF_LAST_FR));

                // Presend is the only stage that gets this filter.
                user_filters.Add(new RC4512UserFilter("С предупреждениями"));
            }

            // Sending gets the same three date filters as presend, without the warnings filter.
            if (this.base_type == EFilterBaseType.MSG_FILTER_4512_SENDING)
            {
                // за сегодня
                user_filters.Add(new RC4512UserFilter("за сегодня"));

                // за вчера
                user_filters.Add(new RC4512UserFilter("за вчера"));

                // за 21 день
                _add_special_date_filter(new RC4512UserFilter(USER_BASE_FILTER_DEF_LAST_FR));
            }

            // In work has the largest set: the date ranges plus the waiting and archive-rejected
            // filters.
            if (this.base_type == EFilterBaseType.MSG_FILTER_4512_INWORK)
            {
                // за вчера
                user_filters.Add(new RC4512UserFilter("за вчера"));

                // за 21 день
                _add_special_date_filter(new RC4512UserFilter(USER_BASE_FILTER_DEF_LAST_FR));

                // за 7 дней
                user_filters.Add(new RC4512UserFilter("за неделю"));

                // за 30 дней
                user_filters.Add(new RC4512UserFilter("за месяц"));

                // за 60 дней
                user_filters.Add(new RC4512UserFilter("за 2 месяц."));

                // ждем цб
                user_filters.Add(new RC4512UserFilter("Ждем ЦБ"));

                // ждем фтс
                user_filters.Add(new RC4512UserFilter("Ждем ФТС"));

                // ждем фнс
                user_filters.Add(new RC4512UserFilter("Ждем ФНС"));

                // цб - архивy не принят
                user_filters.Add(new RC4512UserFilter("ЦБ-арх.не принят"));

                // фнс - архивy не принят
                user_filters.Add(new RC4512UserFilter("ФНС-арх.не принят"));

                // фтс - архивy не принят
                user_filters.Add(new RC4512UserFilter("ФТС-арх.не принят"));
            }

            // Archive gets only longer date ranges and the errors filter.
            if (this.base_type == EFilterBaseType.MSG_FILTER_4512_ARCHIVE)
            {
                // за 7 дней
                user_filters.Add(new RC4512UserFilter("за неделю"));

                // за 30 дней
                user_filters.Add(new RC4512UserFilter("за месяц"));

                // за 60 дней
                user_filters.Add(new RC4512UserFilter("за 2 месяц."));

                // с ошибками
                user_filters.Add(new RC4512UserFilter("С ошибками"));
            }
        }

        // создание системы колонок
        private void _init_column_arrays()
        {
            // Replaces any earlier column list. Six columns shared by all stages take positions 0
            // to 5, and five stage-specific columns take positions 6 to 10. The picture column is
            // 38 wide (32 + 6) and the file name column 420.
            columns = new System.Collections.SortedList();
            int curr_col_width = 420;
            int pic_width = 32 + 6;
            columns.Add(STR_COL_F_PIC, new RCColumn(true, pic_width, 0, this.base_type, STR_COL_F_PIC));
            columns.Add(STR_COL_F_CR_DATE, new RCColumn(true, 110, 1, this.base_type, STR_COL_F_CR_DATE));
            columns.Add(STR_COL_F_SHORT_NAME, new RCColumn(true, curr_col_width, 2, this.base_type, STR_COL_F_SHORT_NAME));
            columns.Add(STR_COL_F_DOC_DATE, new RCColumn(true, 110, 3, this.base_type, STR_COL_F_DOC_DATE));
            columns.Add(STR_COL_F_REQ_UNC, new RCColumn(true, 160, 4, this.base_type, STR_COL_F_REQ_UNC));
            columns.Add(STR_COL_F_REQ2, new RCColumn(true, 150, 5, this.base_type, STR_COL_F_REQ2));
            // For presend the warnings column moves to position 6 with its first flag true, and
            // the status and three time columns follow with the flag false. For sending all five
            // get false. The else branch covers in work and archive, where the status and time
            // columns get true and warnings false.
            if (this.base_type == EFilterBaseType.MSG_FILTER_4512_PRESEND)
            {
                columns.Add(STR_COL_F_WARN_NOTE, new RCColumn(true, 350, 6, this.base_type, STR_COL_F_WARN_NOTE));
                columns.Add(STR_COL_F_PROCES_RES, new RCColumn(false, 120, 7, this.base_type, STR_COL_F_PROCES_RES));
                columns.Add(STR_COL_F_CB_DTIME, new RCColumn(false, 120, 8, this.base_type, STR_COL_F_CB_DTIME));
                columns.Add(STR_COL_F_FNS_DTIME, new RCColumn(false, 100, 9, this.base_type, STR_COL_F_FNS_DTIME));
                columns.Add(STR_COL_F_FTS_DTIME, new RCColumn(false, 100, 10, this.base_type, STR_COL_F_FTS_DTIME));
            }
            else if (this.base_type == EFilterBaseType.MSG_FILTER_4512_SENDING)
            {
                columns.Add(STR_COL_F_PROCES_RES, new RCColumn(false, 120, 6, this.base_type, STR_COL_F_PROCES_RES));
                columns.Add(STR_COL_F_CB_DTIME, new RCColumn(false, 120, 7, this.base_type, STR_COL_F_CB_DTIME));
                columns.Add(STR_COL_F_FNS_DTIME, new RCColumn(false, 100, 8, this.base_type, STR_COL_F_FNS_DTIME));
                columns.Add(STR_COL_F_FTS_DTIME, new RCColumn(false, 100, 9, this.base_type, STR_COL_F_FTS_DTIME));
                columns.Add(STR_COL_F_WARN_NOTE, new RCColumn(false, 100, 10, this.base_type, STR_COL_F_WARN_NOTE));
            }
            else
            {
                // The status column is 141 wide here, against 120 in the other two branches.
                columns.Add(STR_COL_F_PROCES_RES, new RCColumn(true, 141, 6, this.base_type, STR_COL_F_PROCES_RES));
                columns.Add(STR_COL_F_CB_DTIME, new RCColumn(true, 120, 7, this.base_type, STR_COL_F_CB_DTIME));
                columns.Add(STR_COL_F_FNS_DTIME, new RCColumn(true, 100, 8, this.base_type, STR_COL_F_FNS_DTIME));
                columns.Add(STR_COL_F_FTS_DTIME, new RCColumn(true, 100, 9, this.base_type, STR_COL_F_FTS_DTIME));
                columns.Add(STR_COL_F_WARN_NOTE, new RCColumn(false, 100, 10, this.base_type, STR_COL_F_WARN_NOTE));
            }
        }

        // функция устанавливает ид формы для отображения
        public bool set_doc_id_selected(int form_id, bool exclusive = false)
        {
            // Returns true only when the id is newly added. With exclusive set, the list is
            // cleared first, so an id that was already selected is re-added and the call returns
            // true. Unlike text_search_set_curr_val, this does not call reset_confirmed.
            if (exclusive)
            {
                this.user_docs_selected.Clear();
            }

            if (!this.user_docs_selected.Contains(form_id))
            {
                this.user_docs_selected.Add(form_id);
                return true;
            }

            return false;
        }

        // функция устанавливает ид формы в состояние невыбранного
        public void clear_doc_id_selected(int f_id)
        {
            // Absent ids are a no-op; since set_doc_id_selected never adds duplicates, Remove
            // clears the id completely.
            if (this.user_docs_selected.Contains(f_id))
            {
                this.user_docs_selected.Remove(f_id);
            }
        }

        //функция запрашивает, может ли фильтр сворачивать сообщение (при компоновке фона)
        public override bool is_minimizible()
        {
            // Base class override answering yes for every 4512 stage.
            return (true);
        }

        // индикация использования поиска
        public override bool text_search_is_avail()
        {
            // Text search is offered for every 4512 stage.
            return (true);
        }

        // индикация использования поиска
        public override string text_search_get_hint()
        {
            // The hint lists the three things the search in fill_sql_query matches: the
            // requisites, the file name and the transport archive name.
            return ("поиск по УК, имени файла ЭС, транспортного архива...");
        }

        // индикация использования поиска
        public override bool text_search_is_using_now()
        {
            // The search counts as active whenever a non-empty value is stored;
            // text_search_set_curr_val never stores 1 to 3 characters.
            return (text_filter_val.Length > 0);
        }

        // устанавливает новое значение фильтра поиска текста
        public override bool text_search_set_curr_val(string _new_val)
        {
            // Trims first, then refuses 1 to 3 characters with false and no change. An empty
            // string is accepted and clears the search. Examples: "ab" gives false; "" while
            // "abcd" is stored resets confirmation and gives true; setting the stored value again
            // gives false.
            _new_val = _new_val.Trim();
            string s_new_val = "";
            if ((_new_val.Length > 0) && (_new_val.Length < 4))
            {
                return false;
            }

            s_new_val = _new_val;
            if (this.text_filter_val != s_new_val)
            {
                // reset_confirmed, and so after_confirmed_change, runs while text_filter_val still
                // holds the old value.
                this.reset_confirmed();
                this.text_filter_val = s_new_val;
                return true;
            }
            return false;
        }

        // функция устанавливает пользовательский фильтр выбранным
        public bool set_user_filter_selected(string filter_name, bool exclusive = false)
        {
            // The whole list is scanned even after a match; the result depends only on whether the
            // name exists at all.
            bool is_exists = false;
            for (int i = 0; i < user_filters.Count; i++)
            {
                if (user_filters[i].get_filter_name() == filter_name)
                {
                    is_exists = true;
                }
            }
            // An unknown name returns false and leaves the selection untouched, even with
            // exclusive set. A known name returns true even if it was already selected, and it is
            // never added twice.
            if (is_exists)
            {
                if (exclusive)
                {
                    this.user_filters_selected.Clear();
                }
                if (!this.user_filters_selected.Contains(filter_name))
                {
                    this.user_filters_selected.Add(filter_name);
                }
                return true;
            }
            return false;
        }

        // функция снимает выбор с пользовательского фильтра
        public void clear_user_filter_selected(string filter_name)
        {
            // A no-op for names that are not selected; set_user_filter_selected prevents
            // duplicates, so Remove clears the name fully.
            if (this.user_filters_selected.Contains(filter_name))
            {
                this.user_filters_selected.Remove(filter_name);
            }
        }

        // удаляет пользовательский фильтр по его имени
        public bool remove_user_filter_by_name(string f_name, out bool _is_system_filter)
        {
            // Acts on the first filter with that name. System filters are refused with the out
            // flag set to true, so the caller can tell "refused" from "not found", where both the
            // result and the flag are false. A removed filter is also dropped from the selection.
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

        // функция генерирует запрос для получения данных
        protected string fill_sql_query(string add_filters = "")
        {
            // Builds the WHERE clause in this order: the stage's document state, the selected user
            // filters, the text search, the selected doc types, then add_filters. After that come
            // the column list, the ordering and an optional row limit. Every piece is a string
            // spliced into the SQL text.
            bool use_limit100 = false;
            string sql_query = "";
            // I. Базовый набор отбора
            if (this.base_type == EFilterBaseType.MSG_FILTER_4512_PRESEND)
            {
                // Each stage maps to exactly one doc_internal_state value, and every later
                // condition is appended with AND after this one.
                sql_query = " WHERE  (  doc_internal_state = " + ((UInt32)(CE4512DocState.DOC_PROC_STATE_TO_SEND)).ToString() + ") ";
            }
            if (this.base_type == EFilterBaseType.MSG_FILTER_4512_SENDING)
            {
                sql_query = " WHERE  (  doc_internal_state = " + ((UInt32)(CE4512DocState.DOC_PROC_STATE_TR_CREATED)).ToString() + ") ";
            }
            if (this.base_type == EFilterBaseType.MSG_FILTER_4512_INWORK)
            {
                sql_query = " WHERE  (  doc_internal_state = " + ((UInt32)(CE4512DocState.DOC_PROC_STATE_TR_OUT)).ToString() + ") ";
            }
            if (this.base_type == EFilterBaseType.MSG_FILTER_4512_ARCHIVE)
            {
                sql_query = " WHERE  (  doc_internal_state = " + ((UInt32)(CE4512DocState.DOC_PROC_STATE_CLOSED)).ToString() + ") ";
            }

            // II. Отбор по выбранным видам фильтров
            int clause_key = 0;
            // One entry per filter category, with categories kept in ascending order. Conditions
            // are collected by walking user_filters, so their order follows the filter list, not
            // the order of selection.
            SortedList<int, string> clauses = new SortedList<int, string>(); // ключ - категория фильтра, значение - условие
            for (int i = 0; i < user_filters.Count; i++)
            {
                string f_name = user_filters[i].get_filter_name();
                if (this.user_filters_selected.Contains(f_name))
                {
                    // натыкаемся на выбранный фильтр
                    clause_key = user_filters[i].get_filter_cat();
                    string clause_val = "";
                    if (clauses.ContainsKey(clause_key))
                    {
                        clause_val = clauses[clause_key]; // достаем, то, что было сделано с этим условием
                        // Inside category 0 the predicates are joined with AND; inside any other
                        // category with OR, so picking two filters from one such category widens
                        // the result.
                        if (clause_key == 0)
                        {
                            clause_val += " AND "; // для категории 0 должно быть "И" между операторов
                        }
                        else
                        {
                            clause_val += " OR "; // для общикх категорий должно быть "ИЛИ" между операторов
                        }
                    }
                    clause_val += "(";
                    clause_val += user_filters[i].get_sql_predicat(); // добавляем условие
                    clause_val += ")";
                    clauses[clause_key] = clause_val; // записываем обратно
                }
            }

            // формируем условия
            string prepare_clauses = "";
            // Example: selected a and b in category 0 and c and d in category 2 give clauses {0:
            // "(a) AND (b)", 2: "(c) OR (d)"}. The groups are joined as " ((a) AND (b)) AND ((c)
            // OR (d)) ", and with more than one group the whole thing is wrapped in one more pair
            // of parentheses.
            IList<int> clauses_keys = clauses.Keys;
            for (int i = 0; i < clauses_keys.Count; i++)
            {
                if (prepare_clauses != "")
                {
                    prepare_clauses += " AND "; // между группами всегда И
                }
                prepare_clauses += " (";
                prepare_clauses += clauses[clauses_keys[i]];
                prepare_clauses += ") ";
            }
            if (prepare_clauses != "")
            {
                sql_query += " AND ";
                if (clauses_keys.Count > 1)
                {
                    sql_query += "(";
                }
                sql_query += prepare_clauses;
                if (clauses_keys.Count > 1)
                {
                    sql_query += ") ";
                }
            }

            // II. Отбор по введнному пользователем доп. фильтру (по номеру или имени)
            if (this.text_filter_val != "")
            {
                // Its result is placed directly into three ILIKE comparisons. An empty result
                // skips both the search condition and the row limit.
                string filter_val = sql_utils.str_to_text_search_pattern(text_filter_val);
                if (filter_val != "")
                {
                    sql_query = sql_query + " AND (str_doc_req ILIKE " + filter_val + " OR f_short_name ILIKE " + filter_val + " OR tr_short_name ILIKE " + filter_val +" ) ";
                    // Only a text search turns on the limit; the flag's name stands as it is,
                    // while the limit written below is 500 rows.
                    use_limit100 = true;
                }
            }

            // The selected doc types are joined with OR: [1, 3] gives " AND ( doc_type=1 OR
            // doc_type=3) ".
            if (this.user_docs_selected.Count > 0)
            {
                string doc_filter = "";
                for (int i = 0; i < user_docs_selected.Count; i++)
                {
                    if (doc_filter != "")
                    {
                        doc_filter += " OR ";
                    }
                    doc_filter += " doc_type=" + user_docs_selected[i].ToString();
                }
                if (doc_filter != "")
                {
                    sql_query += " AND (";
                    sql_query += doc_filter;
                    sql_query += ") ";
                }
            }

            // V. Дополнительные фильтры
            if (add_filters != "")
            {
                sql_query += " AND (";
                sql_query += add_filters;
                sql_query += ") ";
            }

            // fill_records_from_db reads columns from this list by name, among them
            // _4512_tr_file_id and tr_f_count, so removing a column here breaks that reader.
            string ret_q = "SELECT file_id, str_doc_req, str_doc_req_act, f_short_name, io_type, doc_internal_type, doc_type, doc_internal_state, doc_proc_status, str_proc_status, err_group_id, evt_time_cb, evt_time_fns, evt_time_fts, tr_short_name, tr_f_count, ems_root_id, _4512_tr_file_id, is_sub_file, doc_date, dt_create, f_size,epvv_send_mode  FROM s_4512_files ";
            ret_q += sql_query;

            // VI. Упорядочивание
            if (this.base_type == EFilterBaseType.MSG_FILTER_4512_PRESEND)
            {
                // For presend, rows with the same err_group_id come out next to each other, with
                // NULLs last. fill_records_from_db depends on this when it decides where to put
                // separators.
                ret_q += " ORDER BY  err_group_id DESC NULLS LAST, file_id DESC ";
            }
            else
            {
                ret_q += " ORDER BY file_id DESC ";
            }
            // VII. лимит
            if (use_limit100)
            {
                ret_q += " LIMIT 500";
            }
            return ret_q;
        }

        // ф-я запрашивает список отображаемых объектов
        public override void fill_records_from_db(out RMessageList elems, PsDb db_conn, ref long new_msg_id, out RCTagListInfo sbar_info)
        {

            // Both outputs are set before any return. On the early return below, elems stays null
            // and new_msg_id is unchanged; a real refresh with no rows also gives null elems, but
            // new_msg_id is updated.
            sbar_info = null;
            elems = null;

            // проверяем, поменялись ли данные
            long _state_id = 0;
            // Presend and sending share one sequence, and in work and archive each have their own;
            // a change in that sequence is the only trigger for re-reading the rows.
            if ((this.base_type == EFilterBaseType.MSG_FILTER_4512_PRESEND) || (this.base_type == EFilterBaseType.MSG_FILTER_4512_SENDING))
            {
                _state_id = db_conn.get_seq_val("f4512_sending_state_seq", true);// получаем номер был ли изменен справочник
            }
            else if (this.base_type == EFilterBaseType.MSG_FILTER_4512_INWORK)
            {
                _state_id = db_conn.get_seq_val("f4512_inwork_state_seq", true);// получаем номер был ли изменен справочник
            }
            else
            {
                _state_id = db_conn.get_seq_val("f4512_archive_state_seq", true);// получаем номер был ли изменен справочник
            }
            // If the sequence still equals the caller's last value, nothing is queried and no
            // outputs are built.
            if (_state_id == new_msg_id)
            {
                // состояние не изменилось, выходим
                return;
            }
            // Written back through ref so that the next call can recognise an unchanged state.
            new_msg_id = _state_id;

            // Read once per refresh; show_sig_files_in_list decides whether signature files appear
            // in the list or are skipped.
            var sv_config = new RCLocalDbConfig(db_conn).get_current_fns4512_config();

            NpgsqlDataReader dr = null;
            List<RMessageListElemBase> list_arr = new List<RMessageListElemBase>();

            int count_files = 0;
            int count_subfiles = 0;
            int count_trans_files = 0;
            bool skipped_by_cfg_sig = false;

            {

                // Presend builds a flat list with no transaction headers. Rows are grouped by root
                // document: a sub file uses its root doc id and any other row its own id. A blank
                // element separates two neighbouring groups unless both rows have the same
                // positive err_group_id.
                if (this.base_type == EFilterBaseType.MSG_FILTER_4512_PRESEND)
                {
                    // формирование списка без транзакций
                    string sql_query = this.fill_sql_query();
                    db_conn.do_exec_query(sql_query, out dr, true, true);
                    long prev_q_val = 0;
                    long root_d_id = 0;
                    int erri_id = 0;
                    int prev_erri_id = 0;
                    while (dr.Read())
                    {
                        R4512ListElem _4512lem = new R4512ListElem(dr);
                        // A skipped signature row updates neither the previous root and error
                        // values nor the counters, so the separator check for the next row
                        // compares it with the last row actually shown.
                        skipped_by_cfg_sig = (_4512lem.get_is_sig_file()) && (!sv_config.show_sig_files_in_list);
                        if (skipped_by_cfg_sig)
                        {
                            continue;
                        }

                        bool chaned_mess = false;

	                    erri_id = _4512lem.get_err_group_id;
                        if (_4512lem.get_is_sub_file)
                        {
	                        root_d_id = _4512lem.get_root_doc_id;
                        }
	                    else
	                    {
		                    root_d_id = _4512lem.get_id();
	                    }

	                    // No separator before the first shown row, because prev_q_val is still 0.
	                    if (prev_q_val > 0)
	                    {
		                    if (prev_q_val != root_d_id)
		                    {
			                    // Example: root 10 with error group 5, followed by root 11 with
			                    // group 5, gets no separator. Root 11 with group 0, followed by
			                    // root 12, gets one, because a group of 0 or less never joins
			                    // rows.
			                    if (erri_id <= 0 || (erri_id != prev_erri_id) )
			                    {
				                    chaned_mess = true;
			                    }

                                if (chaned_mess)
                                {
                                    // Разделительная пустая запись списка
                                    list_arr.Add(new R4512ListElem());
                                }
	                        }
	                    }

	                    prev_q_val = root_d_id;
                        prev_erri_id = erri_id;

	                    list_arr.Add(_4512lem);
	                    // уже ос всеми заполненными данными
	                    if (_4512lem.get_is_tran_elem)
	                    {
		                    ++count_trans_files;
	                    }
	                    else
	                    {
		                    if (_4512lem.get_is_sub_file)
		                    {
			                    ++count_subfiles;
		                    }
		                    else
		                    {
			                    ++count_files;
		                    }
	                    }


                    }
                    dr.Close();
                }
                else
                if (this.base_type == EFilterBaseType.MSG_FILTER_4512_INWORK)
                {
                    // In work makes two passes: first the rows with at least one bit of the
                    // transaction status mask set, then the rows with none. Each pass groups rows
                    // by _4512_tr_file_id and puts a header element before each group.
                    int prev_tr_id = -1;
                    int curr_tr_id = -1;
                    int curr_in_count = 0;
                    int max_tr_count = 0;
                    R4512ListElem tr_elem = null;
                    {
                        // с транзакциями в режиме свертки
                        string sql_query = this.fill_sql_query(" (doc_proc_status & " + ((UInt32)(CE4512DocProcStatus.PROC_TRAN_STATUS_ONLY_MASK)).ToString() + ")>0");
                        db_conn.do_exec_query(sql_query, out dr, true, true);
                        while (dr.Read())
                        {
                            // A NULL transaction id becomes -1, which means the row belongs to no
                            // transaction and gets no header.
                            if (dr["_4512_tr_file_id"] != DBNull.Value)
                            {
                                curr_tr_id = (int)(dr["_4512_tr_file_id"]);
                            }
                            else
                            {
                                curr_tr_id = -1;
                            }
                            // Grouping relies on a transaction's rows arriving one after another
                            // in the file_id DESC order; every change of id closes the previous
                            // group and may start a new header.
                            if (curr_tr_id != prev_tr_id)
                            {
                                // When the previous transaction declared more files than were
                                // seen, a blank element marks the gap and the header records the
                                // real count. Example: tr_f_count 3 but 2 rows gives a blank and
                                // _rt_real_f_count = 2. Equal counts add nothing. In minimized
                                // mode neither happens.
                                if ((max_tr_count > 0) && (curr_in_count < max_tr_count) && (!get_is_minimized))
                                {
                                    list_arr.Add(new R4512ListElem());
                                    if (tr_elem != null)
                                    {
                                        tr_elem._rt_real_f_count = curr_in_count;
                                    }
                                }
                                if (curr_tr_id != -1)
                                {
                                    // The header is built from the first row of the group and kept
                                    // in tr_elem so its real count can be set when the group ends.
                                    list_arr.Add(tr_elem = new R4512ListElem(dr, true));  // если изменился номер транзакции - добавим транзакцию
                                    ++count_trans_files;
                                }
                                curr_in_count = 0;
                                
                            }
                            prev_tr_id = curr_tr_id;
                            // Taken from the latest row, so the check at the next change uses the
                            // declared count of the group just closed. The unboxing cast needs the
                            // column to come back as a 16-bit integer.
                            max_tr_count = (short)(dr["tr_f_count"]);
                            if (curr_tr_id != -1)
                            {
                                curr_in_count++;
                            }

                            R4512ListElem _4512lem = null;
                            // In minimized mode only transaction headers are added, so count_files
                            // and count_subfiles stay 0 for these passes.
                            if (!get_is_minimized)
                            { // добавляем элемент, может в него что-то будет добавлено
                                _4512lem = new R4512ListElem(dr);  // у элемента даже еще ничего не заполнено
                                                                   // уже ос всеми заполненными данными
                                skipped_by_cfg_sig = (_4512lem.get_is_sig_file()) && (!sv_config.show_sig_files_in_list);
                                if (!skipped_by_cfg_sig)
                                {
                                    list_arr.Add(_4512lem);
                                    if (_4512lem.get_is_sub_file)
                                    {
                                        ++count_subfiles;
                                    }
                                    else
                                    {
                                        ++count_files;
                                    }
                                }
                            }
                        }
                        // The last group is never followed by a change of id, so its count check
                        // is repeated here after the loop.
                        if ((max_tr_count > 0) && (curr_in_count < max_tr_count) && (!get_is_minimized))
                        {
                            list_arr.Add(new R4512ListElem());
                            if (tr_elem != null)
                            {
                                tr_elem._rt_real_f_count = curr_in_count;
                            }
                        }
                        dr.Close();
                    }

                    {

                        // The grouping state starts over so that the second pass does not compare
                        // its first row with the last transaction of the first pass.
                        prev_tr_id = -1;
                        curr_tr_id = -1;
                        curr_in_count = 0;
                        max_tr_count = 0;
                        tr_elem = null;

                        // Same grouping as the first pass, now over the rows whose transaction
                        // status bits are all clear.
                        string sql_query = this.fill_sql_query(" (doc_proc_status & " + ((UInt32)(CE4512DocProcStatus.PROC_TRAN_STATUS_ONLY_MASK)).ToString() + ")=0");
                        db_conn.do_exec_query(sql_query, out dr, true, true);
                        while (dr.Read())
                        {
                            if (dr["_4512_tr_file_id"] != DBNull.Value)
                            {
                                curr_tr_id = (int)(dr["_4512_tr_file_id"]);
                            }
                            else
                            {
                                curr_tr_id = -1;
                            }
                            if (curr_tr_id != prev_tr_id)
                            {
                                if ((max_tr_count > 0) && (curr_in_count < max_tr_count) && (!get_is_minimized))
                                {
                                    list_arr.Add(new R4512ListElem());
                                    if (tr_elem != null)
                                    {
                                        tr_elem._rt_real_f_count = curr_in_count;
                                    }
                                }
                                if (curr_tr_id != -1)
                                {
                                    list_arr.Add(tr_elem = new R4512ListElem(dr, true));  // если изменился номер транзакции - добавим транзакцию
                                    ++count_trans_files;
                                }
                                curr_in_count = 0;

                            }
                            prev_tr_id = curr_tr_id;
                            max_tr_count = (short)(dr["tr_f_count"]);
                            if (curr_tr_id != -1)
                            {
                                curr_in_count++;
                            }

                            R4512ListElem _4512lem = null;
                            if (!get_is_minimized)
                            { // добавляем элемент, может в него что-то будет добавлено
                                _4512lem = new R4512ListElem(dr);  // у элемента даже еще ничего не заполнено
                                                                   // уже ос всеми заполненными данными
                                skipped_by_cfg_sig = (_4512lem.get_is_sig_file()) && (!sv_config.show_sig_files_in_list);
                                if (!skipped_by_cfg_sig)
                                {
                                    list_arr.Add(_4512lem);
                                    if (_4512lem.get_is_sub_file)
                                    {
                                        ++count_subfiles;
                                    }
                                    else
                                    {
                                        ++count_files;
                                    }
                                }
                            }
                        }
                        if ((max_tr_count > 0) && (curr_in_count < max_tr_count) && (!get_is_minimized))
                        {
                            list_arr.Add(new R4512ListElem());
                            if (tr_elem != null)
                            {
                                tr_elem._rt_real_f_count = curr_in_count;
                            }
                        }
                        dr.Close();
                    }
                } else
                {
                    // Sending and archive both take this single pass, which uses the same
                    // transaction grouping as in work but without the split by status mask.
                    int prev_tr_id = -1;
                    int curr_tr_id = -1;
                    int curr_in_count = 0;
                    int max_tr_count = 0;
                    R4512ListElem tr_elem = null;

                    // формирование списка без транзакций
                    string sql_query = this.fill_sql_query();
                    db_conn.do_exec_query(sql_query, out dr, true, true);
                    while (dr.Read())
                    {
                        if (dr["_4512_tr_file_id"] != DBNull.Value)
                        {
                            curr_tr_id = (int)(dr["_4512_tr_file_id"]);
                        }
                        else
                        {
                            curr_tr_id = -1;
                        }
                        if (curr_tr_id != prev_tr_id)
                        {
                            if ((max_tr_count > 0) && (curr_in_count < max_tr_count) && (!get_is_minimized))
                            {
                                list_arr.Add(new R4512ListElem());
                                if (tr_elem != null)
                                {
                                    tr_elem._rt_real_f_count = curr_in_count;
                                }
                            }
                            if (curr_tr_id != -1)
                            {
                                list_arr.Add(tr_elem = new R4512ListElem(dr, true));  // если изменился номер транзакции - добавим транзакцию
                                ++count_trans_files;
                            }
                            curr_in_count = 0;
                        }
                        prev_tr_id = curr_tr_id;
                        // As in the in work passes, the declared file count comes from the latest
                        // row and is compared only when the transaction id changes.
                        max_tr_count = (short)(dr["tr_f_count"]);
                        if (curr_tr_id != -1)
                        {
                            curr_in_count++;
                        }

                        R4512ListElem _4512lem = null;
                        if (!get_is_minimized)
                        { // добавляем элемент, может в него что-то будет добавлено
                            _4512lem = new R4512ListElem(dr);  // у элемента даже еще ничего не заполнено
                                                               // уже ос всеми заполненными данными
                            skipped_by_cfg_sig = (_4512lem.get_is_sig_file()) && (!sv_config.show_sig_files_in_list);
                            if (!skipped_by_cfg_sig)
                            {
                                list_arr.Add(_4512lem);
                                if (_4512lem.get_is_sub_file)
                                {
                                    ++count_subfiles;
                                }
                                else
                                {
                                    ++count_files;
                                }
                            }
                        }
                    }
                    // Closes the last transaction group, which no change of id follows.
                    if ((max_tr_count > 0) && (curr_in_count < max_tr_count) && (!get_is_minimized))
                    {
                        list_arr.Add(new R4512ListElem());
                        if (tr_elem != null)
                        {
                            tr_elem._rt_real_f_count = curr_in_count;
                        }
                    }
                    dr.Close();
                }
            }

            // The counters include only elements actually added, so skipped signature rows and, in
            // minimized mode, file rows are not counted. Only the last argument differs between
            // presend and the other stages.
            if (this.base_type == EFilterBaseType.MSG_FILTER_4512_PRESEND)
            {
                sbar_info = new RCTagListInfo(count_files, count_subfiles, count_trans_files, true, false);// общее число и наличие ЭП
            } else
            {
                sbar_info = new RCTagListInfo(count_files, count_subfiles, count_trans_files, true, true);// общее число и наличие ЭП
            }

            // An empty result is returned as null rather than as an empty RMessageList.
            if (list_arr.Count > 0)
            {
                elems = new RMessageList(list_arr);
            }
            else
            {
                elems = null;
            }
        }

        /// <summary>
        /// Maps the stage to its display title; a base_type outside the four stages gives an empty
        /// string.
        /// </summary>
        public string get_filter_title()
        {
            string exp_txt = "";
            if (base_type == EFilterBaseType.MSG_FILTER_4512_PRESEND)
            {
                exp_txt = "На отправку";
            }
            else if (base_type == EFilterBaseType.MSG_FILTER_4512_SENDING)
            {
                exp_txt = "Исходящие архивы";
            }
            if (base_type == EFilterBaseType.MSG_FILTER_4512_INWORK)
            {
                exp_txt = "В работе";
            }
            else if (base_type == EFilterBaseType.MSG_FILTER_4512_ARCHIVE)
            {
                exp_txt = "Завершенные";
            }

            return exp_txt;
        }

        public override string get_caption()
        {
            // Format: title, then the selected filters in quotes inside parentheses, then ",
            // док-ты: " with the doc type names and the search text. With nothing selected and no
            // search, "(без фильтра)" follows the title. The whole caption is cut at 150
            // characters.
            string dtext = "";

            string exp_txt = get_filter_title();

            string doc_txt = "";
            for (int i = 0; i < user_docs_selected.Count; i++)
            {
                // The doc type names come from EDoc4512Type and are listed in selection order,
                // separated by commas.
                string doc_type = EDoc4512Type.EDoc4512TypeToFilterStr(this.user_docs_selected[i]);
                if (i == 0)
                {
                    doc_txt = doc_type;
                }
                else
                {
                    doc_txt += ", ";
                    doc_txt += doc_type;
                }
            }
            // The search text is added to the document part, so it appears after the "док-ты:"
            // label even when no doc types are selected.
            if (this.text_filter_val != "")
            {
                if (doc_txt != "")
                {
                    doc_txt += ", ";
                }
                doc_txt += "поиск по тексту-\"";
                string dummy_text_filter_val = text_filter_val;
                // Longer than 20 characters becomes the first 17 plus "...", 20 characters in all;
                // exactly 20 is kept whole.
                if (dummy_text_filter_val.Length > 20)
                {
                    dummy_text_filter_val = dummy_text_filter_val.Substring(0, 17) + "...";
                }
                doc_txt += dummy_text_filter_val;
                doc_txt += "\"";
            }

            if (user_filters_selected.Count > 0)
            {
                dtext = exp_txt + " (";
                for (int i = 0; i < user_filters_selected.Count; i++)
                {
                    if (i > 0)
                    {
                        dtext += ", ";
                    }
                    dtext += "\"";
                    // Filter names are shown through the base class's display conversion, not as
                    // stored internally.
                    dtext += convert_user_filter_name_to_display_name(user_filters_selected[i]);
                    dtext += "\"";
                }
                dtext += ")";
                if (doc_txt != "")
                {
                    dtext += ", док-ты: ";
                    dtext += doc_txt;
                }
            }
            else
            {
                if (doc_txt == "")
                {
                    dtext = exp_txt + " (без фильтра)";
                }
                else
                {
                    dtext = exp_txt + ", док-ты: ";
                    dtext += doc_txt;
                }
            }

            // Longer captions are cut to 150 characters and get "...", 153 in total.
            if ((dtext != "") && (dtext.Length > 150))
            {
                dtext = dtext.Substring(0, 150) + "...";
            }

            return dtext;
        }



        // функция запрашивает описание колонок для работы с фильтром
        public override System.Collections.SortedList get_columns_config()
        {
            // Returns the live SortedList, not a copy, so changes made by the caller change this
            // filter's columns.
            return (columns);
        }

        // ф-я запрашивает тип базового фильтра
        public override EFilterBaseType get_filter_base_type()
        {
            return (this.base_type);
        }

        // функция запрашивает названия пользовательских фильтров
        public void enum_filter_names_n_ids(out string[] f_names, out List<string> _selected_f_names, out int button_insert_index)
        {
            // в раскрывающемся списке сначала все системные фильтры
            List<string> f_names_sel = new List<string>();
            // Orders the names for the drop-down: everything up to and including the last system
            // date filter in list order, then user date filters after it, then the rest. Example:
            // [system date a, system date b, system other c, user date d, user other e] gives [a,
            // b, d, c, e] with button_insert_index 2.
            int last_system_date_ind = -1;
            // начиная с одного из "За все время"
            for (int i = 0; i < this.user_filters.Count; i++)
            {
                if (this.user_filters[i].get_is_system() && this.user_filters[i].is_date_filter())
                {
                    last_system_date_ind = i;
                }
            }
            if (last_system_date_ind != -1)
            {
                for (int i = 0; i <= last_system_date_ind; i++)
                {
                    f_names_sel.Add(this.user_filters[i].get_filter_name());
                }
                // пользовательские фильтры за все время + затем остальные
                for (int i = last_system_date_ind + 1; i < this.user_filters.Count; i++)
                {
                    if (this.user_filters[i].is_date_filter() && !this.user_filters[i].get_is_system())
                    {
                        f_names_sel.Add(this.user_filters[i].get_filter_name());
                    }
                }
                // остальные "не за все время"
                for (int i = last_system_date_ind + 1; i < this.user_filters.Count; i++)
                {
                    // Picks up everything the previous loop skipped, so each filter after the
                    // system date block appears exactly once.
                    if (!this.user_filters[i].is_date_filter() || this.user_filters[i].get_is_system())
                    {
                        f_names_sel.Add(this.user_filters[i].get_filter_name());
                    }
                }
                // The insert position falls right after the system date block, before the user
                // date filters.
                button_insert_index = last_system_date_ind + 1;
            }
            else
            {
                for (int i = 0; i < this.user_filters.Count; i++)
                {
                    f_names_sel.Add(this.user_filters[i].get_filter_name());
                }
                // Without any system date filter the list keeps its order and the insert position
                // is the end.
                button_insert_index = f_names_sel.Count;
            }
            f_names = f_names_sel.ToArray();

            // выбранные фильтры
            _selected_f_names = new List<string>();
            for (int i = 0; i < user_filters_selected.Count; i++)
            {
                // Selected names come back in the order they were selected, leaving out any that
                // no longer match a filter.
                if (f_names_sel.Contains(user_filters_selected[i]))
                {
                    _selected_f_names.Add(user_filters_selected[i]);
                }
            }
        }

        // функция добавляет пользовательский фильтр
        public bool add_new_user_filter(RC4512UserFilter _uf)
        {
            // A new filter is refused when its name equals an existing filter's internal name or
            // its display name, so a user filter cannot look like a built-in one in the list.
            for (int i = 0; i < user_filters.Count; i++)
            {
                if (convert_user_filter_name_to_display_name(user_filters[i].get_filter_name()) == _uf.get_filter_name())
                {
                    return false;
                }
                if (user_filters[i].get_filter_name() == _uf.get_filter_name())
                {
                    return false;
                }
            }

            // Stores a new RC4512UserFilter built from _uf, not _uf itself. The new filter is not
            // selected.
            user_filters.Add(new RC4512UserFilter(_uf));

            return true;
        }

        // добавлить все список выбранных ид-шников документов
        public void enum_selected_docs(out List<int> all_docs, List<int> selected_docs)
        {
            // The allowed doc type ids are this fixed list of four; the XML constructor drops any
            // saved id not in it.
            all_docs = new List<int>();
            all_docs.Add(1);
            all_docs.Add(2);
            all_docs.Add(3);
            all_docs.Add(4);

            // Null is allowed and skips the copy; when a list is given, its contents are replaced
            // by the current selection.
            if (selected_docs != null)
            {
                selected_docs.Clear();
                for (int i = 0; i < this.user_docs_selected.Count; i++)
                {
                    selected_docs.Add(this.user_docs_selected[i]);
                }
            }
        }

        // функция запрашивает признак, развернут ли сервер в списке
        public bool get_is_expanded()
        {
            // Also written by pack_to_xml as the is_expanded attribute and restored by the XML
            // constructor.
            return (is_expanded);
        }

        // функция устанавливает признак, развернут ли сервер в списке
        public void set_is_expanded(bool _ise)
        {
            // Only stores the flag; it does not reset confirmation or change the state index.
            is_expanded = _ise;
        }



    }

}
