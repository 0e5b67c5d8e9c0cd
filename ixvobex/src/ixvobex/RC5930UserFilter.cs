/*
 * Describes one filter over the document list and turns it into an SQL condition on dt_create,
 * doc_date and status columns. A system filter is known by one of the FC_FILTER_* names and built
 * from that name. A date filter is built from one date or a date range, on either load date or
 * report date. get_filter_cat sorts filters into load-date, report-date, message-type or
 * uncategorized groups, and the static add_* helpers use those groups to fill name lists.
 * DateTime.MinValue in the date fields means the bound is not set.
 */
using System;
using System.Collections.Generic;

/**
 * Класс для хранения данных о фильтрациях списка документов
 */

namespace ixvobex
{
    public class RC5930UserFilter
    {
        /// <summary>
        /// Category codes returned by get_filter_cat; 0 stands for a filter in none of these
        /// groups.
        /// </summary>
        public const int OR_CAT_5930_LOAD_DATE_GROUP = 20;
        public const int OR_CAT_5930_OTCH_DATE_GROUP = 21;
        public const int OR_CAT_5930_IN_ES_TYPE = 22;

        public const string FC_FILTER_DEF_TODAY = "за сегодня";
        public const string FC_FILTER_DEF_WEEK = "за неделю";
        public const string FC_FILTER_OUT_ERROR = "С ошибками отправки";
        public const string FC_FILTER_TEST = "Тестовый ЕПВВ";
        public const string FC_FILTER_OUT_NO_ANSWER = "Нет ответн.ЭС";

        public const string FC_FILTER_IN_INITIAL_MSG = "Инициативные";
        public const string FC_FILTER_IN_REPLY_MSG = "Ответные";




        /// <summary>
        /// Any name, even one outside the FC_FILTER_* constants, makes a system filter; unknown
        /// names later yield the predicate "true".
        /// </summary>
        public RC5930UserFilter(string f_name)
        {
            filter_name = f_name.Trim();
            is_system_filter = true;
        }


        /// <summary>
        /// is_otch_mode chooses report date (doc_date) over load date (dt_create); passing
        /// DateTime.MinValue as _dt2 gives a single-day filter, otherwise the range is inclusive.
        /// </summary>
        public RC5930UserFilter(DateTime _dt, DateTime _dt2, bool is_otch_mode)
        {
            if (is_otch_mode)
            {
                filter_name = get_real_filter_name_otch_date(_dt, _dt2);
                dt_otch_time = _dt;
                dt_otch_time2 = _dt2;
            }
            else
            {
                filter_name = get_real_filter_name_load_dates(_dt,_dt2);
                dt_cr_time = _dt;
                dt_cr_time2 = _dt2;
            }

        }


        /// <summary>
        /// Name text uses the current culture's short date format, so the same dates can give
        /// different names on machines with different settings.
        /// </summary>
        protected static string get_real_filter_name_load_dates(DateTime dt0, DateTime dt1) {
            if (dt1 == DateTime.MinValue)
                return "Загружен " + dt0.ToShortDateString();
            return "Загружен " + dt0.ToShortDateString() + "-" + dt1.ToShortDateString();
        }

        protected static string get_real_filter_name_otch_date(DateTime dt0, DateTime dt1) {
            if (dt1 == DateTime.MinValue)
                return "Отч.дата " + dt0.ToShortDateString();
            return "Отч.дата " + dt0.ToShortDateString() + "-" + dt1.ToShortDateString();
        }


        public RC5930UserFilter(RC5930UserFilter other)
        {
            is_system_filter = other.is_system_filter;
            filter_name = other.filter_name;
            dt_cr_time = other.dt_cr_time;
            dt_cr_time2 = other.dt_cr_time2;
            dt_otch_time = other.dt_otch_time;
            dt_otch_time2 = other.dt_otch_time2;
        }

        public string get_filter_name()
        {
            return filter_name;
        }
        /// <summary>
        /// Order of checks matters: today and week are system filters with no dates but still go to
        /// the load-date group, while other system names such as FC_FILTER_OUT_ERROR fall through
        /// to 0.
        /// </summary>
        public int get_filter_cat()
        {
            if (filter_name == FC_FILTER_DEF_TODAY || (filter_name == FC_FILTER_DEF_WEEK))
                return OR_CAT_5930_LOAD_DATE_GROUP;
            if (dt_cr_time != DateTime.MinValue)
                return OR_CAT_5930_LOAD_DATE_GROUP;
            if (dt_otch_time != DateTime.MinValue)
                return OR_CAT_5930_OTCH_DATE_GROUP;
            if (filter_name == FC_FILTER_IN_INITIAL_MSG || (filter_name == FC_FILTER_IN_REPLY_MSG))
                return OR_CAT_5930_IN_ES_TYPE;
            return 0;
        }

        /// <summary>
        /// System filters are resolved by name first, so their date fields are never consulted;
        /// with no date set the result is an empty string.
        /// </summary>
        public string get_sql_predicat()
        {
            if (is_system_filter)
                return get_system_sql_predicat();
            if (dt_cr_time!=DateTime.MinValue)
            {
                // Both ends are inclusive: load dates the 1st and the 5th give date(dt_create) >=
                // 1st AND date(dt_create) <= 5th, five days.
                if (dt_cr_time2 != DateTime.MinValue)
                    return " date(dt_create) >= " + sql_utils.DateTime_ToSqlDateStr(dt_cr_time, true) + " AND date(dt_create) <= " + sql_utils.DateTime_ToSqlDateStr(dt_cr_time2, true);
                return  " date(dt_create)=" + sql_utils.DateTime_ToSqlDateStr(dt_cr_time, true);
            }
            if (dt_otch_time != DateTime.MinValue)
            {
                if (dt_otch_time2 != DateTime.MinValue)
                    return " date(doc_date) >= " + sql_utils.DateTime_ToSqlDateStr(dt_otch_time, true) + " AND  date(doc_date) <= " + sql_utils.DateTime_ToSqlDateStr(dt_otch_time2, true);
                return " date(doc_date)=" + sql_utils.DateTime_ToSqlDateStr(dt_otch_time, true);
            }
            return "";
        }

        protected string get_system_sql_predicat () {
            // Today's date at midnight local time, with the time of day dropped.
            DateTime dt_today = new DateTime (DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
            if (filter_name == RC5930UserFilter.FC_FILTER_OUT_ERROR)
                return " tr_last_status=3 OR tr_last_status=0 OR tr_last_status=6 OR tr_last_status=7 OR in_proc_err_txt IS NOT NULL  OR c208_res = 2";
            if (filter_name == RC5930UserFilter.FC_FILTER_OUT_NO_ANSWER)
                return " last_es_answer_fname IS NULL ";
            if (filter_name == RC5930UserFilter.FC_FILTER_TEST)
                return " test_flow  ";
            if (filter_name == RC5930UserFilter.FC_FILTER_IN_INITIAL_MSG)
                return " is_cb_initial  ";
            if (filter_name == RC5930UserFilter.FC_FILTER_IN_REPLY_MSG)
                return " NOT is_cb_initial ";
            if (filter_name == RC5930UserFilter.FC_FILTER_DEF_TODAY)
                return " date(dt_create)=" + sql_utils.DateTime_ToSqlDateStr(dt_today, true);
            // Subtracts seven days, so on the 10th the condition is >= the 3rd, eight calendar
            // days including today.
            if (filter_name == RC5930UserFilter.FC_FILTER_DEF_WEEK) {
                dt_today -= new TimeSpan(7, 0, 0, 0);
                return " date(dt_create) >= " + sql_utils.DateTime_ToSqlDateStr(dt_today, true); 
            }
            // Unmatched system names give a condition that matches every row.
            return "true";

        }


        /// <summary>
        /// True when either first date is set; system filters never set them.
        /// </summary>
        public bool is_date_filter()
        {
            if (dt_cr_time!=DateTime.MinValue)
                return true;
            if (dt_otch_time != DateTime.MinValue)
                return true;
            return false;
        }

        /// <summary>
        /// Uses the same test as is_date_filter.
        /// </summary>
        public bool is_runtime_filter()
        {
            if (dt_cr_time != DateTime.MinValue)
                return true;
            if (dt_otch_time != DateTime.MinValue)
                return true;
            return false;
        }

        public bool get_is_system()
        {
            return is_system_filter;
        }

        /// <summary>
        /// Appends in source order without clearing dest_list, so repeated calls or equal names
        /// leave duplicates.
        /// </summary>
        public static  void add_load_date_filters_incl_user (List<RC5930UserFilter> source_list, List<string> dest_list)
        {
            for (int nom = 0; nom < source_list.Count; nom++)
                if (source_list[nom].get_filter_cat() == OR_CAT_5930_LOAD_DATE_GROUP)
                    dest_list.Add(source_list[nom].get_filter_name());
        }

        public static void add_otch_date_filters_incl_user(List<RC5930UserFilter> source_list, List<string> dest_list)
        {
            for (int nom = 0; nom < source_list.Count; nom++)
                if (source_list[nom].get_filter_cat() == OR_CAT_5930_OTCH_DATE_GROUP)
                    dest_list.Add(source_list[nom].get_filter_name());
        }

        /// <summary>
        /// Takes everything outside the two date groups, including message-type filters and
        /// category-0 system filters.
        /// </summary>
        public static void add_non_date_filters_incl_user(List<RC5930UserFilter> source_list, List<string> dest_list)
        {
            for (int nom = 0; nom < source_list.Count; nom++)
                if ((source_list[nom].get_filter_cat() != OR_CAT_5930_LOAD_DATE_GROUP) && (source_list[nom].get_filter_cat() != OR_CAT_5930_OTCH_DATE_GROUP))
                    dest_list.Add(source_list[nom].get_filter_name());
        }
        protected string filter_name="";
        /// <summary>
        /// DateTime.MinValue marks an unset bound in all four date fields.
        /// </summary>
        protected DateTime dt_cr_time = DateTime.MinValue;
        protected DateTime dt_cr_time2 = DateTime.MinValue;
        protected DateTime dt_otch_time = DateTime.MinValue;
        protected DateTime dt_otch_time2 = DateTime.MinValue;
        protected bool is_system_filter = false;
    }
}
