/*
 * Builds the SQL query, row list, caption and column layout for the incoming or outgoing tab of
 * files in the s_kyc_files table. RCKycUserFilter is one named condition: either a system filter
 * whose fixed name maps to a fixed predicate, or a runtime filter carrying a load-date or
 * report-date range. RCKycFilter owns the available RCKycUserFilter objects and a separate list of
 * selected names, which it always matches by name. fill_records_from_db calls fill_sql_query,
 * which combines the selected predicates by category. It then turns the ordered rows into group
 * headers, rows and placeholder elements. Selections are saved with pack_to_xml and restored by
 * the XML constructor, which rebuilds the base filters and drops any selected name it does not
 * recognise.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using Npgsql;
using System.Windows.Forms;
using EsodHttpClient;
using System.Xml;
using System.Security.Cryptography.X509Certificates;

namespace ixvobex
{
    // класс пользовательского фильтра для КИ
    public class RCKycUserFilter
    {
        /// <summary>
        /// Category ids returned by get_filter_cat; fill_sql_query ORs selected predicates that
        /// share one of these ids, while category 0 (no group) ANDs its predicates together.
        /// </summary>
        public const int OR_CAT_KYC_LOAD_DATE_GROUP = 20;
        public const int OR_CAT_KYC_OTCH_DATE_GROUP = 21;

        /// <summary>
        /// Each system filter name is both the displayed text and the key that get_filter_cat and
        /// get_system_sql_predicat compare against, and it is what pack_to_xml stores, so editing a
        /// literal changes matching and orphans previously saved selections.
        /// </summary>
        public const string UKYC_FILTER_DEF_TODAY = "за сегодня";
        public const string UKYC_FILTER_DEF_YESTDAY = "за вчера";
        public const string UKYC_FILTER_DEF_WEEK = "за неделю";

        /// <summary>
        /// Error and registration-number filters fall into category 0, so several of them selected
        /// together are ANDed rather than ORed.
        /// </summary>
        public const string UKYC_FILTER_IN_ERROR = "С ошибками обр.";
        public const string UKYC_FILTER_OUT_ERROR = "С ошибками отправки";
        public const string UKYC_FILTER_OUT_NO_REGNUM = "без рег.номера";


        /// <summary>
        /// Only the single-name constructor sets this; remove_user_filter_by_name refuses to delete
        /// a filter with this flag, and get_sql_predicat consults it before any date field.
        /// </summary>
        protected bool is_system_filter = false; // системный фильтр - он нередактируемый и не сохраняемый
        protected string filter_name = ""; // имя фильтра

        // для специальных фильтров
        protected DateTime dt_cr_time = DateTime.MinValue, dt_cr_time2 = DateTime.MinValue; // 'Дата загрузки'
        protected DateTime dt_otch_time = DateTime.MinValue, dt_otch_time2 = DateTime.MinValue; // 'Отч. дата'

        /// <summary>
        /// The name is trimmed so that it compares equal to the constants; any name passed here
        /// becomes a system filter, and one not matching a constant yields the predicate "true".
        /// </summary>
        public RCKycUserFilter(string f_name)
        {
            filter_name = f_name.Trim();
            is_system_filter = true;
        }

        /// <summary>
        /// Runtime date filter whose name is derived from its dates. is_otch_mode selects the
        /// report-date fields instead of the load-date fields. For example, one date with _dt2 =
        /// MinValue gives "Загружен &lt;date&gt;" and later the predicate
        /// date(dt_create)=&lt;date&gt;.
        /// </summary>
        public RCKycUserFilter(DateTime _dt, DateTime _dt2, bool is_otch_mode)
        {
            if (is_otch_mode)
            {
                filter_name = get_real_filter_name_otch_date(_dt, _dt2);
                dt_otch_time = _dt;
                dt_otch_time2 = _dt2;
            }
            else
            {
                filter_name = get_real_filter_name_load_dates(_dt, _dt2);
                dt_cr_time = _dt;
                dt_cr_time2 = _dt2;
            }
        }

        /// <summary>
        /// Dates are formatted with ToShortDateString, so the text follows the current culture. Two
        /// filters with equal dates get equal names, which add_new_user_filter then rejects as
        /// duplicates.
        /// </summary>
        protected static string get_real_filter_name_load_dates(DateTime dt0, DateTime dt1)
        {
            if (dt1 == DateTime.MinValue)
                return "Загружен " + dt0.ToShortDateString();
            else return "Загружен " + dt0.ToShortDateString() + "-" + dt1.ToShortDateString();
        }

        protected static string get_real_filter_name_otch_date(DateTime dt0, DateTime dt1)
        {
            if (dt1 == DateTime.MinValue)
                return "Отч.дата " + dt0.ToShortDateString();
            else return "Отч.дата " + dt0.ToShortDateString() + "-" + dt1.ToShortDateString();
        }

        /// <summary>
        /// Field-by-field copy; DateTime and bool are value types and strings are immutable, so the
        /// copy shares nothing mutable with the source.
        /// </summary>
        public RCKycUserFilter(RCKycUserFilter other)
        {
            is_system_filter = other.is_system_filter;
            filter_name = other.filter_name;
            dt_cr_time = other.dt_cr_time;
            dt_cr_time2 = other.dt_cr_time2;
            dt_otch_time = other.dt_otch_time;
            dt_otch_time2 = other.dt_otch_time2;
        }

        public string get_filter_name() { return filter_name; }

        /// <summary>
        /// The order of checks matters: the three day filters have no dates yet still land in the
        /// load-date group by name, a load date wins over a report date, and everything else, such
        /// as error filters, returns 0.
        /// </summary>
        public int get_filter_cat()
        {
            if (filter_name == UKYC_FILTER_DEF_TODAY || filter_name == UKYC_FILTER_DEF_WEEK || filter_name == UKYC_FILTER_DEF_YESTDAY)
                return OR_CAT_KYC_LOAD_DATE_GROUP; // доп.категория даты загрузки
            if (dt_cr_time != DateTime.MinValue) return OR_CAT_KYC_LOAD_DATE_GROUP; // категория даты загрузки
            if (dt_otch_time != DateTime.MinValue) return OR_CAT_KYC_OTCH_DATE_GROUP; // доп.категория - отчёта

            return 0;
        }

        // если не системный и в предикате содержит конкертные даты - тогда true
        public bool is_runtime_filter()
        {
            if (dt_cr_time != DateTime.MinValue) return true; // категория даты загрузки
            if (dt_otch_time != DateTime.MinValue) return true; // доп.категория - отчёта

            return false;
        }

        // получение sql-предиката по фильтру
        public string get_sql_predicat()
        {
            if (is_system_filter)
            {
                return get_system_sql_predicat();
            }            
            // для специфических фильтров 
            if (dt_cr_time != DateTime.MinValue)
            {
                // Both bounds are inclusive and compare only the date() part, so the time of day
                // in dt_create is ignored.
                if (dt_cr_time2 != DateTime.MinValue)
                    return " date(dt_create) >= " + sql_utils.DateTime_ToSqlDateStr(dt_cr_time) +
                        " AND date(dt_create) <= " + sql_utils.DateTime_ToSqlDateStr(dt_cr_time2);
                else return " date(dt_create)=" + sql_utils.DateTime_ToSqlDateStr(dt_cr_time);
            }
            // для специфических фильтров 
            if (dt_otch_time != DateTime.MinValue)
            {
                // Same shape as the load-date branch but on tr_doc_date; selecting such a filter
                // also switches the tab to the report-date view style.
                if (dt_otch_time2 != DateTime.MinValue)
                    return " date(tr_doc_date) >= " + sql_utils.DateTime_ToSqlDateStr(dt_otch_time) +
                        " AND  date(tr_doc_date) <= " + sql_utils.DateTime_ToSqlDateStr(dt_otch_time2);
                else return " date(tr_doc_date)=" + sql_utils.DateTime_ToSqlDateStr(dt_otch_time);
            }

            // Reached only by a non-system filter with no dates.
            return "";
        }

        // получение sql-предиката по системному фильтру 
        protected string get_system_sql_predicat()
        {
            // Today at local midnight; the yesterday and week cases step back from it by whole
            // days.
            DateTime dt0 = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);

            if (filter_name == UKYC_FILTER_OUT_NO_REGNUM)
                return "  tr_reg_num IS NULL";

            if (filter_name == UKYC_FILTER_IN_ERROR)            
                return " in_proc_status>0 ";            

            // Four status values are ORed with no outer parentheses; fill_sql_query wraps every
            // predicate in parentheses, which keeps these ORs from mixing with the surrounding
            // ANDs.
            if (filter_name == UKYC_FILTER_OUT_ERROR)            
                return " tr_last_status=" + ((int)EsodHttpClient.StatusKey.error).ToString()
                    + " OR tr_last_status=" + ((int)EsodHttpClient.StatusKey.rejected).ToString()
                    + " OR tr_last_status=" + ((int)EsodHttpClient.StatusKey.unknown).ToString()
                    + " OR tr_last_status=" + ((int)EsodHttpClient.StatusKey.certificate_expected).ToString() + " ";
            
            if (filter_name == UKYC_FILTER_DEF_TODAY)
                return " date(dt_create)=" + sql_utils.DateTime_ToSqlDateStr(dt0);
                        
            if (filter_name == UKYC_FILTER_DEF_YESTDAY)
            {
                // Subtracting one day gives an exact-date match on the previous calendar day.
                dt0 = dt0 - new TimeSpan(1, 0, 0, 0);

                return " date(dt_create) = " + sql_utils.DateTime_ToSqlDateStr(dt0);
            }
            if (filter_name == UKYC_FILTER_DEF_WEEK)
            {
                // Lower bound only: if today is the 10th this gives date(dt_create) >= the 3rd,
                // covering eight calendar days including today and any later dates.
                dt0 = dt0 - new TimeSpan(7, 0, 0, 0);

                return " date(dt_create) >= " + sql_utils.DateTime_ToSqlDateStr(dt0);
            }

            // An unrecognised system name filters nothing.
            return "true"; // если фильтр не поименован
        }

        // является ли фильтром по дате
        public bool is_date_filter()
        {
            if (dt_cr_time != DateTime.MinValue)
                return true;
            if (dt_otch_time != DateTime.MinValue)
                return true;
            return false;
        }

        // является ли системным
        public bool get_is_system()
        {
            return is_system_filter;
        }

        // добавить филтьры по доп.дате заруюки
        public static void add_load_date_filters_incl_user(List<RCKycUserFilter> source_list, List<string> dest_list)
        {
            for (int i = 0; i < source_list.Count; i++)
                if (source_list[i].get_filter_cat() == OR_CAT_KYC_LOAD_DATE_GROUP)
                    dest_list.Add(source_list[i].get_filter_name());
        }

        /// <summary>
        /// Collects only filters carrying a report date, since no system filter is in that
        /// category.
        /// </summary>
        public static void add_otch_date_filters_incl_user(List<RCKycUserFilter> source_list, List<string> dest_list)
        {
            for (int i = 0; i < source_list.Count; i++)
                if (source_list[i].get_filter_cat() == OR_CAT_KYC_OTCH_DATE_GROUP)
                    dest_list.Add(source_list[i].get_filter_name());
        }

        // добавить фильтры несвязанные с доп.датой заруузки
        public static void add_non_date_filters_incl_user(List<RCKycUserFilter> source_list, List<string> dest_list)
        {
            for (int i = 0; i < source_list.Count; i++)
                if (source_list[i].get_filter_cat() != OR_CAT_KYC_LOAD_DATE_GROUP &&
                     source_list[i].get_filter_cat() != OR_CAT_KYC_OTCH_DATE_GROUP)
                    dest_list.Add(source_list[i].get_filter_name());
        }
    }

    // результирующий фильтр отеображения ЭС КИ (КИ - класс ЭА КИ-ИК - из контейнера ZIP)
    public class RCKycFilter : RCMFilterBase
    {
        public const string STR_COL_F_PIC="Тип";
        public const string STR_COL_F_CR_DATE = "Дата загрузки";
        public const string STR_COL_F_SEND_DATE = "Дата отправки";
        public const string STR_COL_F_INMAIL_DATE = "Дата сообщения (ЛК)";
        public const string STR_COL_F_SHORT_NAME = "Имя файла";
        public const string STR_COL_F_DOC_DATE = "Дата док.";
        public const string STR_COL_F_DOC_GUID = "GUID/ID";
        public const string STR_COL_F_REGNUM = "Рег. номер";
        public const string STR_COL_F_STATUS = "Статус";

        /// <summary>
        /// Returned by get_state_index and carried by copies; the XML constructor resets it to 0.
        /// </summary>
        protected int _obj_index = 0; //  индекс в массиве
        /// <summary>
        /// Cleared when the text search changes and when restored from XML; set_confirmed and
        /// reset_confirmed both call after_confirmed_change.
        /// </summary>
        private bool confirmed_flag;
        // базовый тип фильтра (определяется при создании фильтра и не редактируется)
        private EFilterBaseType base_type = EFilterBaseType.MSG_FILTER_KYC_IN;

        // пользовательские фильтры (виды док-ов или другие критерии)
        private List<RCKycUserFilter> user_filters = new List<RCKycUserFilter>(); // доступные
        /// <summary>
        /// Names, not objects: every lookup goes by name, so names must be unique within
        /// user_filters, which add_new_user_filter enforces.
        /// </summary>
        private List<string> user_filters_selected = new List<string>(); // выбранные пользователем (список имён!)

        // текстовый фильтр по поиску
        protected string text_filter_val = "";

        // флаг - была ли развёрнута затем свёрнута информционная панель
        protected bool is_expanded = true;

        // стиль отображения вкладки входящих
        protected EKycDocViewStyle get_view_style()
        {
            for (int i = 0; i < user_filters.Count; i++)
            {
                if ((user_filters[i].get_filter_cat() == RCKycUserFilter.OR_CAT_KYC_OTCH_DATE_GROUP) &&
                      user_filters_selected.Contains(user_filters[i].get_filter_name()))
                {
                    return EKycDocViewStyle.DOC_VIEW_STYLE_KYC_OTCH_DT;
                }
            }
            return EKycDocViewStyle.DOC_VIEW_STYLE_KYC_LOAD_DT;
        }

        // список иконок для отображения
        public override ImageList get_img_list()
        {
            return CFormIxvoBex.pFormIxvoBex.imageListKyc;
        }

        // является ли фильтр с указанным именем фильтром по дате
        public bool is_date_filter(string f_name)
        {
            for (int i = 0; i < user_filters.Count; i++)
            {
                if (user_filters[i].is_date_filter() && f_name == user_filters[i].get_filter_name())
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Only the two tab kinds are accepted, and anything else throws before any filter is
        /// built.
        /// </summary>
        public RCKycFilter(EFilterBaseType _base_type)
        {
            if (_base_type != EFilterBaseType.MSG_FILTER_KYC_IN && _base_type != EFilterBaseType.MSG_FILTER_KYC_OUT)
                throw new RexBaseException("RCKycFilter - ошибка создания (_base_type - недопустимый диапазон)!", true);
            base_type = _base_type;
            _init_base_filters();
        }

        /// <summary>
        /// Deep copy: each RCKycUserFilter is cloned, so changing the copy's filters or selections
        /// leaves the source untouched.
        /// </summary>
        public RCKycFilter(RCKycFilter other)
        {
            _base_copy_from(other);
            is_expanded = other.is_expanded;
            confirmed_flag = other.confirmed_flag;
            _obj_index = other._obj_index;
            base_type = other.base_type;
            user_filters.Clear();
            for (int i = 0; i < other.user_filters.Count; i++)
            {
                user_filters.Add(new RCKycUserFilter(other.user_filters[i]));
            }
            user_filters_selected.Clear();
            for (int i = 0; i < other.user_filters_selected.Count; i++)
            {
                user_filters_selected.Add(other.user_filters_selected[i]);
            }
            text_filter_val = other.text_filter_val;
        }

        /// <summary>
        /// Same copy as the copy constructor, but into an existing instance; both lists are cleared
        /// first so the old contents are replaced, not appended to.
        /// </summary>
        public void copy_from(RCKycFilter other)
        {
            _base_copy_from(other);
            is_expanded = other.is_expanded;
            confirmed_flag = other.confirmed_flag;
            _obj_index = other._obj_index;
            base_type = other.base_type;
            user_filters.Clear();
            for (int i = 0; i < other.user_filters.Count; i++)
            {
                user_filters.Add(new RCKycUserFilter(other.user_filters[i]));
            }
            user_filters_selected.Clear();
            for (int i = 0; i < other.user_filters_selected.Count; i++)
            {
                user_filters_selected.Add(other.user_filters_selected[i]);
            }
            text_filter_val = other.text_filter_val;
        }

        public override int get_state_index()
        { return _obj_index; }

        public override bool is_confirmed()
        { return confirmed_flag; }
        /// <summary>
        /// Both setters notify through after_confirmed_change.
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

        // распаковка из xml
        public RCKycFilter(string _xml_str)
        {
            XmlDocument xml_doc = new XmlDocument();
            StringReader str_r = new StringReader(_xml_str);
            xml_doc.Load(str_r);

            XmlNode er_node = xml_doc.GetElementsByTagName("RCKycFilter")[0];
            if (er_node == null)
                return;
            XmlElement xml_e = null;

            if (er_node.Attributes["is_expanded"] != null)
            {//'false'/'true'
                // Case-insensitive comparison with "true"; any other value gives false, and a
                // missing attribute keeps the default true.
                is_expanded = (er_node.Attributes["is_expanded"].Value.ToLower().CompareTo("true") == 0);
            }

            for (int i = 0; i < er_node.ChildNodes.Count; i++)
            {
                // Children are cast to XmlElement, matching the elements-only layout that
                // pack_to_xml writes.
                xml_e = (XmlElement)er_node.ChildNodes[i];

                if (xml_e.Name == "base_type") // тип порта
                {
                    // The numeric enum value as written by pack_to_xml; int.Parse throws on
                    // non-numeric text.
                    base_type = (EFilterBaseType)(int.Parse(xml_e.InnerText.Trim()));
                }

                if (xml_e.Name == "selected_filters")
                {// фильтры
                    XmlNodeList lst0 = xml_e.ChildNodes;
                    for (int j = 0; j < lst0.Count; j++)
                    {
                        XmlElement xml_e2 = (XmlElement)lst0[j];
                        // Blank names are skipped so they never enter the selection.
                        if (xml_e2.InnerText.Trim() == "")
                            continue;
                        if (xml_e2.Name == "filter_name")
                        {
                            string fllt_name = xml_e2.InnerText.Trim();
                            user_filters_selected.Add(fllt_name);
                        }
                    }
                }
            }

            // The confirmation and state index are not stored, so a restored filter starts
            // unconfirmed with index 0.
            confirmed_flag = false;
            _obj_index = 0; 
            // Must run after base_type is read, since the set of base filters depends on it.
            _init_base_filters(); // подготовка фильтров (базовые фильтры по типу)

            // по любому надо проверить фильтры '__user_filters_selected_' и если каких-то названий нет - удалить
            for (int i = user_filters_selected.Count - 1; i >= 0; i--)
            {
                bool found = false;
                for (int j = 0; j < user_filters.Count; j++)
                {
                    if (user_filters[j].get_filter_name() == user_filters_selected[i])
                    {
                        found = true; break;
                    }
                }
                if (!found)
                    user_filters_selected.RemoveAt(i);
            }
        }

        // упаковка в xml
        public string pack_to_xml()
        {
            string ret_str = "<RCKycFilter is_expanded=\"" + (is_expanded ? "true" : "false") + "\">";
            ret_str += "\r\n<base_type>" + ((int)(base_type)).ToString() + "</base_type>";

            // только настоящие фильтры (не системные и не фильтры по датам)
            List<string> real_filter_names = new List<string>();
            // Runtime date filters are excluded here, so their selections are not written and do
            // not survive a save and load.
            for (int i = 0; i < user_filters.Count; i++)
            {
                if (user_filters[i].is_runtime_filter()) continue;
                real_filter_names.Add(user_filters[i].get_filter_name());
            }

            if (user_filters_selected.Count > 0)
            {
                ret_str += "\r\n<selected_filters>";
                for (int i = 0; i < user_filters_selected.Count; i++)
                {
                    string filter_name = user_filters_selected[i];
                    if (!real_filter_names.Contains(filter_name)) continue;
                    ret_str += "\r\n<filter_name>";
                    ret_str += filter_name;
                    ret_str += "</filter_name>";
                }
                ret_str += "\r\n</selected_filters>";
            }

            ret_str += "\r\n</RCKycFilter>\r\n";
            return ret_str;
        }

        // инициализация фильтров
        private void _init_base_filters()
        {            
            if (base_type == EFilterBaseType.MSG_FILTER_KYC_IN)
            {               
                user_filters.Add(new RCKycUserFilter(RCKycUserFilter.UKYC_FILTER_DEF_TODAY));
                user_filters.Add(new RCKycUserFilter(RCKycUserFilter.UKYC_FILTER_DEF_YESTDAY));
                user_filters.Add(new RCKycUserFilter(RCKycUserFilter.UKYC_FILTER_DEF_WEEK));                
                user_filters.Add(new RCKycUserFilter(RCKycUserFilter.UKYC_FILTER_IN_ERROR));
            }
            if (base_type == EFilterBaseType.MSG_FILTER_KYC_OUT)
            {                
                user_filters.Add(new RCKycUserFilter(RCKycUserFilter.UKYC_FILTER_DEF_TODAY));
                user_filters.Add(new RCKycUserFilter(RCKycUserFilter.UKYC_FILTER_DEF_YESTDAY));
                user_filters.Add(new RCKycUserFilter(RCKycUserFilter.UKYC_FILTER_DEF_WEEK));
                user_filters.Add(new RCKycUserFilter(RCKycUserFilter.UKYC_FILTER_OUT_NO_REGNUM));
                user_filters.Add(new RCKycUserFilter(RCKycUserFilter.UKYC_FILTER_OUT_ERROR));                
            }
        }

        public override bool is_minimizible()
        {
            return true;
        }

        public override bool text_search_is_avail()
        {
            return true;
        }
        public override string text_search_get_hint()
        { return "поиск по имени файла ЭС, рег-номеру, уникальному ID..."; }
        public override bool text_search_is_using_now()
        {
            return (text_filter_val.Length > 0);
        }

        // установить значение и вернуть - требуется ли фиксация (Confirm)
        public override bool text_search_set_curr_val(string _new_val)
        {
            _new_val = _new_val.Trim();
            if (_new_val.Length > 0 && _new_val.Length < 4)
                return false;
            if (text_filter_val != _new_val)
            {
                reset_confirmed(); // требуется повторная фиксация
                text_filter_val = _new_val;
                return true;
            }
            return false;
        }

        // добавление фильтра из выбора пользователем
        public bool set_user_filter_selected(string filter_name, bool exclusive = false)
        {
            bool found = false;
            for (int i = 0; i < user_filters.Count; i++)
            {
                if (user_filters[i].get_filter_name() == filter_name)
                    found = true;
            }

            if (found)
            {
                if (exclusive)
                    user_filters_selected.Clear();

                if (!user_filters_selected.Contains(filter_name))
                    user_filters_selected.Add(filter_name);
                return true;
            }

            return false;
        }

        // удаление фильтра из выбора пользователем
        public void clear_user_filter_selected(string filter_name)
        {
            if (user_filters_selected.Contains(filter_name)) user_filters_selected.Remove(filter_name);
        }

        // удаление пользовательского фильтра по имени
        public bool remove_user_filter_by_name(string f_name, out bool _is_system_filter)
        {
            _is_system_filter = false;
            for (int i = 0; i < user_filters.Count; i++)
            {
                if (user_filters[i].get_filter_name() == f_name)
                {
                    if (user_filters[i].get_is_system()) // если это системный - то нельзя удалить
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
        /// Selected predicates are bucketed by category into try_binded. For example, selecting "за
        /// сегодня", a load-date range and "С ошибками обр." gives key 0 "(in_proc_status&gt;0)"
        /// and key 20 "(today)OR(range)". The SortedList enumerates the keys in ascending order,
        /// they are joined with AND, and the result is wrapped in one more pair of parentheses
        /// because there are two groups.
        /// </summary>
        protected string fill_sql_query(string add_filters = "")
        {
            bool is_text_search = false;
            // фильтр для выбора сообщений
            string where_restriction = "";
            EKycDocViewStyle vs_style = get_view_style();
            // io_type limits the rows to the tab's direction.
            if (base_type == EFilterBaseType.MSG_FILTER_KYC_IN)
            { // входящие
                where_restriction = " WHERE  ( io_type = " + ((int)EDocIOType.DOC_IN).ToString() + " ) ";
            }
            if (base_type == EFilterBaseType.MSG_FILTER_KYC_OUT)
            { // исходящие
                where_restriction = " WHERE  ( io_type = " + ((int)EDocIOType.DOC_OUT).ToString() + " ) ";
            }

            if (vs_style == EKycDocViewStyle.DOC_VIEW_STYLE_KYC_OTCH_DT) // если отч.дата
            {
                // In the report-date style rows are sorted by tr_doc_date, so rows without one are
                // excluded.
                where_restriction += " AND tr_doc_date IS NOT NULL ";
            }

            // Rows with no tr_file_id are also excluded.
            where_restriction += " AND is_hidden = false AND tr_file_id IS NOT NULL "; // без скрытых

            // добавление правил для критериев
            int or_group_id = 0;
            // списки управляющих скобкотй ссылок по категориям группы ИЛИ
            SortedList<int, string> try_binded = new SortedList<int, string>();

            for (int i = 0; i < user_filters.Count; i++)
            {
                string curr_filter_name = user_filters[i].get_filter_name();
                if (user_filters_selected.Contains(curr_filter_name))
                {
                    or_group_id = user_filters[i].get_filter_cat();
                    string or_group_str = "";
                    // The first predicate of a group gets no joining literal; later ones get AND
                    // for category 0 and OR for date groups.
                    if (try_binded.ContainsKey(or_group_id))
                    {
                        or_group_str = try_binded[or_group_id];
                        if (or_group_id == 0)
                        {
                            or_group_str += " AND "; // литерал AND между фильтрами из группы и/и/и/....
                        }
                        else
                        {
                            or_group_str += " OR "; // литерал OR между фильтрами из группы или/или/или/....
                        }
                    }
                    or_group_str += "(";
                    or_group_str += user_filters[i].get_sql_predicat();
                    or_group_str += ")";
                    try_binded[or_group_id] = or_group_str;
                }
            }
            // связь по контеку
            string or_groups_binded = "";
            IList<int> values = try_binded.Keys;
            for (int group_id = 0; group_id < values.Count; group_id++)
            {
                // Groups are always joined with AND, so a load-date range and a report-date range
                // must both match.
                if (or_groups_binded != "") or_groups_binded += " AND ";
                or_groups_binded += " (";
                or_groups_binded += try_binded[values[group_id]];
                or_groups_binded += ") ";
            }
            if (or_groups_binded != "")
            {
                where_restriction += " AND ";
                // The extra outer parentheses appear only for two or more groups; a single group
                // is already parenthesised.
                if (values.Count > 1)
                    where_restriction += "(";
                where_restriction += or_groups_binded;
                if (values.Count > 1)
                    where_restriction += ") ";
            }

            // вторая часть - текстовый фильтр - ИЛИ - ИСКАТЬ ВЕЗДЕ ПОИСКОВЫЕ ПОЛЯ ИЗ columns_config
            
            if (text_filter_val != "")
            {
                // If the pattern helper returns an empty string, no search clause is added and the
                // row limit does not apply.
                string ci_pat = sql_utils.str_to_text_search_pattern(text_filter_val);
                if (ci_pat != "")
                {// f_short_name, doc_guid, tr_reg_num, tr_file_name, tr_file_guid
                    where_restriction += " AND (f_short_name ILIKE " + ci_pat + " OR " 
                        + "doc_guid ILIKE " + ci_pat + " OR " 
                        + "tr_reg_num ILIKE " + ci_pat + " OR " 
                        + "tr_file_name ILIKE " + ci_pat + " OR " 
                        + "tr_file_guid ILIKE " + ci_pat + ") ";
                    is_text_search = true;
                }
            }

            // после связывания всех фильтров - упаковка ссылок по категориям (тип док-та, док-ты мои-актуальные и вежливые). 
            // В итоговом фильтре будет связь и/или/и/и/и/или/и/и/или/и/и
            if (add_filters != "")
            {
                where_restriction += " AND (";
                where_restriction += add_filters;
                where_restriction += ") ";
            }

            string sql_query = "SELECT file_id, dt_create, doc_date,tr_doc_date, doc_guid, f_short_name, f_size, doc_internal_type, io_type, "
                + " tr_file_id, tr_file_name, tr_file_count, tr_file_guid, tr_dt_send, tr_last_status, tr_last_status_txt, "
                + " tr_last_status_dt, tr_reg_num, tr_reg_num_dt, f_path_backup, f_path_cache, in_proc_status, in_proc_status_txt "
                + " FROM s_kyc_files ";
            sql_query += where_restriction;
            // Grouping in fill_records_from_db detects a new group only when tr_file_id differs
            // from the previous row, so it relies on this ordering keeping rows of one tr_file_id
            // consecutive.
            if (vs_style == EKycDocViewStyle.DOC_VIEW_STYLE_KYC_OTCH_DT)
                sql_query += " ORDER BY date(tr_doc_date) DESC, tr_file_id DESC, file_id DESC ";
            if (vs_style == EKycDocViewStyle.DOC_VIEW_STYLE_KYC_LOAD_DT)
                sql_query += " ORDER BY tr_file_id DESC, file_id DESC ";

            // The row cap applies only while a text search is active.
            if (is_text_search) sql_query += " LIMIT 1000"; // если текстовый поиск - то лимит
            
            return sql_query;
        }

        // перезакачка записей - elems - результат (если null - ошибка)
        public override void fill_records_from_db(out RMessageList elems, PsDb db_conn, ref long new_msg_id, out RCTagListInfo sbar_info)
        {
            sbar_info = null;
            elems = null;
            long db_alt_new_msg_id = 0;
            // The sequence is picked by tab kind; any other base type leaves 0.
            if (base_type == EFilterBaseType.MSG_FILTER_KYC_IN) // входящие
                db_alt_new_msg_id = db_conn.get_seq_val("s_kyc_inbox_state_seq", true);
            else if (base_type == EFilterBaseType.MSG_FILTER_KYC_OUT) // исходящие
                db_alt_new_msg_id = db_conn.get_seq_val("s_kyc_out_state_seq", true);

            string s_group_tag = "tr_file_id"; // поле для группирования (= '' ЗНАЧИТ БЕЗ ГРУППИРОВАНИЯ)
            string s_group_tag_sizeof = "tr_file_count"; // поле для подсчёта кол-ва в группе (он будет в первой записи каждой группы!)
            EKycDocViewStyle vs_style = get_view_style();

            if (db_alt_new_msg_id == new_msg_id)
                return; // данные те же - обновлять не нужно

            new_msg_id = db_alt_new_msg_id;

            NpgsqlDataReader reader = null;
            List<RMessageListElemBase> tmp_elems = new List<RMessageListElemBase>();

            int elems_cnt = 0, groups_cnt = 0;

            string sql_query = fill_sql_query();
            db_conn.do_exec_query(sql_query, out reader);

            // группирование файлов по полю tr_file_id (затем по полю file_id, причём в обратном порядке выгребает)
            int curr_tag = -1, prev_tag = -1;
            int elem_group_num = 0, elem_group_sizeof = 0;
            RKycListElem curr_group_el = null;

            while (reader.Read())
            {
                if (reader[s_group_tag] != DBNull.Value)
                    curr_tag = (int)reader[s_group_tag];
                else
                    curr_tag = -1; // группы нет!

                // On a tag change the previous group is closed first. If it showed fewer rows than
                // tr_file_count, a placeholder element is appended and the header records the real
                // count: with tr_file_count 3 and two matching rows, the placeholder follows those
                // two rows and _rt_real_f_count becomes 2.
                if (curr_tag != prev_tag) // новый файл
                {
                    // перед элементом группы - требуется реализация элемента с кол-вом вложений (если кол-во меньше, чем указано в поле s_group_tag_sizeof )
                    if (elem_group_sizeof > 0 && elem_group_num < elem_group_sizeof && !this.get_is_minimized)
                    {
                        tmp_elems.Add(new RKycListElem());
                        if (curr_group_el != null)
                            curr_group_el._rt_real_f_count = elem_group_num;
                    }

                    // если тэг задан
                    if (curr_tag != -1)
                    {
                        tmp_elems.Add(curr_group_el = new RKycListElem(reader, true));
                        groups_cnt++;
                    }
                    elem_group_num = 0;
                }
                prev_tag = curr_tag;
                // Taken from every row, so the group's last row supplies the size used when the
                // group is closed.
                elem_group_sizeof = (int)reader[s_group_tag_sizeof];
                if (curr_tag != -1)
                    elem_group_num++;

                // элемент
                RKycListElem msg_temp = null;
                // When minimized only headers are added, elems_cnt stays 0 and no placeholders are
                // created.
                if (!this.get_is_minimized) 
                {
                    msg_temp = new RKycListElem(reader, false);                    
                    tmp_elems.Add(msg_temp);
                    elems_cnt++;
                }
            }
            //перед элементом группы - требуется реализация элемента с кол-вом вложений (если кол-во меньше, чем указано в поле s_group_tag_sizeof )
            if (elem_group_sizeof > 0 && elem_group_num < elem_group_sizeof && !this.get_is_minimized)
            {
                tmp_elems.Add(new RKycListElem());
                if (curr_group_el != null)
                    curr_group_el._rt_real_f_count = elem_group_num;
            }
            reader.Close();

            sbar_info = new RCTagListInfo(elems_cnt, 0, groups_cnt, false, true);

            // An empty result also returns elems as null.
            if (tmp_elems.Count > 0)
            {
                elems = new RMessageList(tmp_elems);
            }
            else
            {
                elems = null;
            }
        }

        public string get_filter_title()
        {
            string return_str = "";
            if (base_type == EFilterBaseType.MSG_FILTER_KYC_IN) // входящие
                return_str = "Входящие";
            else if (base_type == EFilterBaseType.MSG_FILTER_KYC_OUT) // исходящие
                return_str = "Исходящие";
            return return_str;
        }

        // подготовка строки для описания фильтра по значениям элементов управления
        public override string get_caption()
        {
            string return_val = "";
            string type_f = get_filter_title();            
            string text_s = "";
            if (text_filter_val != "")
            {
                text_s += "поиск по тексту-\"";
                string text_s_show = text_filter_val;
                if (text_s_show.Length > 20)
                    text_s_show = text_s_show.Substring(0, 17) + "...";
                text_s += text_s_show;
                text_s += "\"";
            }
            if (user_filters_selected.Count > 0)
            {
                return_val = type_f + " (";
                for (int i=0; i < user_filters_selected.Count; i++)
                {
                    if (i > 0) return_val += ", ";
                    return_val += "\"";
                    return_val += RCMFilterBase.convert_user_filter_name_to_display_name(user_filters_selected[i]);
                    return_val += "\"";
                }
                return_val += ")";
                if (text_s != "")
                {
                    return_val += ", ";
                    return_val += text_s;
                }
            }
            else
            {
                if (text_s == "")
                    return_val = type_f + " (без фильтра)";
                else
                {
                    return_val = type_f + ", ";
                    return_val += text_s;
                }
            }

            if (return_val != "" && return_val.Length > 150)
                return_val = return_val.Substring(0, 150) + "...";
            return return_val;
        }

        // получить набор колонок и сохранённые по имени значения настроек ячеек (размер, индекс, видимость)
        public override System.Collections.SortedList get_columns_config()
        {
            System.Collections.SortedList columns_def = new System.Collections.SortedList();            
            int faicon_w = 32; // ширина стобца с F-иконками
            int faicon_w_increment = 6;
            faicon_w += faicon_w_increment; // +6 px
            int pos_i = 0;
            columns_def.Add(STR_COL_F_PIC, new RCColumn(true, faicon_w, pos_i++, base_type, STR_COL_F_PIC));
                     
            if (base_type == EFilterBaseType.MSG_FILTER_KYC_IN)
            {                
                columns_def.Add(STR_COL_F_INMAIL_DATE, new RCColumn(true, 130 , pos_i++, base_type, STR_COL_F_INMAIL_DATE));
                columns_def.Add(STR_COL_F_CR_DATE, new RCColumn(true, 110 , pos_i++, base_type, STR_COL_F_CR_DATE));                
                columns_def.Add(STR_COL_F_SHORT_NAME, new RCColumn(true, 300, pos_i++, base_type, STR_COL_F_SHORT_NAME));
                columns_def.Add(STR_COL_F_DOC_DATE, new RCColumn(true, 110, pos_i++, base_type, STR_COL_F_DOC_DATE));
                columns_def.Add(STR_COL_F_DOC_GUID, new RCColumn(true, 220, pos_i++, base_type, STR_COL_F_DOC_GUID));
                columns_def.Add(STR_COL_F_REGNUM, new RCColumn(true, 200, pos_i++, base_type, STR_COL_F_REGNUM));
                columns_def.Add(STR_COL_F_STATUS, new RCColumn(false, 200, pos_i++, base_type, STR_COL_F_STATUS));
                columns_def.Add(STR_COL_F_SEND_DATE, new RCColumn(false, 110, pos_i++, base_type, STR_COL_F_SEND_DATE));
            }
            if (base_type == EFilterBaseType.MSG_FILTER_KYC_OUT)
            {
                columns_def.Add(STR_COL_F_CR_DATE, new RCColumn(true, 110, pos_i++, base_type, STR_COL_F_CR_DATE));
                columns_def.Add(STR_COL_F_SEND_DATE, new RCColumn(true, 110, pos_i++, base_type, STR_COL_F_SEND_DATE));                
                columns_def.Add(STR_COL_F_SHORT_NAME, new RCColumn(true, 300, pos_i++, base_type, STR_COL_F_SHORT_NAME));
                columns_def.Add(STR_COL_F_DOC_DATE, new RCColumn(true, 110, pos_i++, base_type, STR_COL_F_DOC_DATE));
                columns_def.Add(STR_COL_F_DOC_GUID, new RCColumn(true, 220, pos_i++, base_type, STR_COL_F_DOC_GUID));
                columns_def.Add(STR_COL_F_STATUS, new RCColumn(true, 240, pos_i++, base_type, STR_COL_F_STATUS));
                columns_def.Add(STR_COL_F_REGNUM, new RCColumn(true, 200, pos_i++, base_type, STR_COL_F_REGNUM));
                columns_def.Add(STR_COL_F_INMAIL_DATE, new RCColumn(false, 110, pos_i++, base_type, STR_COL_F_INMAIL_DATE));                
            }

            return columns_def;
        }

        public override EFilterBaseType get_filter_base_type()
        {
            return base_type;
        }

        // имена ВСЕХ фильтров и каждому - индекс в таблице (не возвращаются фильтры для БД), а также список выбранных в данный момент пользователем
        public void enum_filter_names_n_ids(out string[] f_names, out List<string> _selected_f_names, 
            out int button_insert_load_dt_index, out int button_insert_proc_dt_index)
        {
            button_insert_load_dt_index = -1;
            button_insert_proc_dt_index = -1;
            List<string> un = new List<string>();
            RCKycUserFilter.add_load_date_filters_incl_user(user_filters, un);
            button_insert_load_dt_index = un.Count;
            RCKycUserFilter.add_otch_date_filters_incl_user(user_filters, un);
            button_insert_proc_dt_index = un.Count + 1; // один под доп.фильтры - а один под отч.даты
            RCKycUserFilter.add_non_date_filters_incl_user(user_filters, un);
            _selected_f_names = new List<string>();            
            f_names = un.ToArray();
            for (int i = 0; i < user_filters_selected.Count; i++)
            {
                if (un.Contains(user_filters_selected[i]))
                    _selected_f_names.Add(user_filters_selected[i]);
            }
        }

        // получение индекса по имени + учтёт индекса с доп-фильтрами
        public int get_user_filter_idx(string f_name)
        {
            int button_insert_load_dt_index = -1;
            int button_insert_proc_dt_index = -1;
            string[] f_names;
            List<string> __selected_f_names;
            enum_filter_names_n_ids(out f_names, out __selected_f_names, out button_insert_load_dt_index,  out button_insert_proc_dt_index);
            int plus_offset = 0;
            for (int i = 0; i < f_names.Length; i++)
            {
                if ((i + plus_offset == button_insert_load_dt_index && button_insert_load_dt_index > -1) ||
                    (i + plus_offset == button_insert_proc_dt_index && button_insert_proc_dt_index > -1))
                {
                    plus_offset++;
                }
                if (f_names[i] == f_name) return i+plus_offset;
            }
            return -1;
        }

        // добавить фильтр (вызывается из экземпляра фильтра добавления)
        public bool add_new_user_filter(RCKycUserFilter _uf)
        {
            for (int i = 0; i < user_filters.Count; i++)
            {
                if (user_filters[i].get_filter_name() == _uf.get_filter_name()) return false;
            }
            user_filters.Add(new RCKycUserFilter(_uf));
            return true;
        }

        /// <summary>
        /// is_expanded is the only view flag written by pack_to_xml, as an attribute of the root
        /// element.
        /// </summary>
        public bool get_is_expanded() { return is_expanded; }
        public void set_is_expanded(bool _ise) { is_expanded = _ise; }
    }
}
