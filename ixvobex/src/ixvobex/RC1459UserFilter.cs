/*
 * Describes one filter over document rows and turns it into a SQL condition on dt_create,
 * proc_date or bit flags of doc_proc_status. A filter is either a system filter, built from one of
 * the fixed names, or a runtime date filter, built from one or two dates with a name generated
 * from them. get_filter_cat sorts filters into load-date, processing-date and bank-processing
 * groups, and the static add_* helpers use that grouping to split a list of filters into separate
 * name lists. Relative filters such as today or last working day are worked out from the current
 * clock and the shared work calendar each time a predicate or display name is requested, not when
 * the filter is built.
 */
using lkcb_workflow;
using System;
using System.Collections.Generic;

namespace ixvobex
{
    public class RC1459UserFilter
    {
        /// <summary>
        /// Category codes returned by get_filter_cat; 0 means a filter in none of these groups.
        /// </summary>
        public const int OR_CAT_1459_LOAD_DATE_GROUP = 10;
        public const int OR_CAT_1459_PROC_DATE_GROUP = 11;
        public const int OR_CAT_1459_KO_PROCESS_GROUP = 12;

        /// <summary>
        /// Fixed system filter names; they are compared exactly with the trimmed filter name, so
        /// editing a text changes which filter a stored name matches. The two "$(...)" names get a
        /// real display text from get_display_ufilter_name.
        /// </summary>
        public const string U1459_FILTER_DEF_TODAY = "за сегодня";
        public const string U1459_FILTER_DEF_YESTDAY = "за вчера";
        public const string U1459_FILTER_DEF_WEEK = "за неделю";
        public const string U1459_FILTER_DEF_LAST_FRH = "за $(TODAY-3+H)";
        public const string U1459_FILTER_PRECHECK_ERROR = "С предупреждениями";

        public const string U1459_FILTER_ABS_OUT_KO_PROCESSED = "Обработан банком";

        public const string U1459_FILTER_KO_PROCESSED_NEG = "Не принят банком";
        public const string U1459_FILTER_INWORK_TRAN_CB_FAIL = "ЦБ-арх.не принят";
        

        public const string U1459_FILTER_PROC_DATE_TODAY = "Обработан сегодня";
        public const string U1459_FILTER_PROC_DATE_LAST_WD = "обраб. $(пред.рабоч.)";
        
        /// <summary>
        /// True only for filters built from a name; those take their predicate from
        /// get_system_sql_predicat.
        /// </summary>
        protected bool is_system_filter;
        protected String filter_name = "";

        /// <summary>
        /// MinValue marks an unset date; a set first date with a MinValue second date means a
        /// single day, and both set means an inclusive range.
        /// </summary>
        protected DateTime doc_cr_time = DateTime.MinValue;
        protected DateTime doc_cr_time2 = DateTime.MinValue;

        protected DateTime doc_proc_time = DateTime.MinValue;
        protected DateTime doc_proc_time2 = DateTime.MinValue;

        /// <summary>
        /// Runtime filters test the creation date first and the processing date only when no
        /// creation date is set. date() drops the time, so a range from the 1st to the 5th matches
        /// all of both end days. A runtime filter with no dates returns an empty string.
        /// </summary>
        public string get_sql_predicat()
        {
            if(is_system_filter)
            {
                return get_system_sql_predicat();
            }
            if(doc_cr_time != DateTime.MinValue) 
            {
                if (doc_cr_time2 != DateTime.MinValue)
                {
                    return " date(dt_create) >= " + sql_utils.DateTime_ToSqlDateStr(doc_cr_time, true) +
                        " AND date(dt_create) <= " + sql_utils.DateTime_ToSqlDateStr(doc_cr_time2, true);
                }
                else
                {
                    return " date(dt_create)="+ sql_utils.DateTime_ToSqlDateStr(doc_cr_time,true);
                }
            }

            if (doc_proc_time != DateTime.MinValue)
            {
                if (doc_proc_time2 != DateTime.MinValue)
                {
                    return " date(proc_date) >= " + sql_utils.DateTime_ToSqlDateStr(doc_proc_time, true) +
                        " AND  date(proc_date) <= " + sql_utils.DateTime_ToSqlDateStr(doc_proc_time2, true);
                }
                else
                {
                    return " date(proc_date)=" + sql_utils.DateTime_ToSqlDateStr(doc_proc_time, true);
                }
            }

            return "";
        }


        protected string get_system_sql_predicat()
        {
            // Today's local date at midnight, the base for the relative filters below.
            DateTime today_DT = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
            
                
            if (filter_name == RC1459UserFilter.U1459_FILTER_DEF_TODAY)
            {
                return " date(dt_create)=" + sql_utils.DateTime_ToSqlDateStr(today_DT, true);                
            }

            if (filter_name == RC1459UserFilter.U1459_FILTER_DEF_YESTDAY)
            {
                today_DT = today_DT - new TimeSpan(1, 0, 0, 0);
                return " date(dt_create)=" + sql_utils.DateTime_ToSqlDateStr(today_DT, true);                
            }

            if (filter_name == RC1459UserFilter.U1459_FILTER_DEF_WEEK)
            {
                // The week filter has no upper bound: it matches everything created on or after
                // the day seven days ago, today included, so on a Wednesday it starts from the
                // previous Wednesday.
                today_DT = today_DT - new TimeSpan(7, 0, 0, 0);
                return " date(dt_create) >= " + sql_utils.DateTime_ToSqlDateStr(today_DT, true);                
            }

            if (filter_name == RC1459UserFilter.U1459_FILTER_DEF_LAST_FRH)
            {
                DateTime prev_wd = DateTime.MinValue;
                DateTime temp = DateTime.MinValue;
                RCWorkCalendar cal = TrGlobal.get_work_calendar();
                // The calendar gives the previous working day and a second date; when the second
                // date is set the filter covers the range from the working day through it,
                // otherwise just the working day.
                cal.prev_work_day_and_holydays(DateTime.Now.Date, out prev_wd, out temp);
                
                if (temp != DateTime.MinValue)
                {
                    return " date(dt_create) >= " + sql_utils.DateTime_ToSqlDateStr(prev_wd, true) +
                        " AND date(dt_create) <= " + sql_utils.DateTime_ToSqlDateStr(temp, true);                   
                }
                else
                {
                    return " date(dt_create)=" + sql_utils.DateTime_ToSqlDateStr(prev_wd, true);                   
                }
            }

            if (filter_name == RC1459UserFilter.U1459_FILTER_PROC_DATE_TODAY)
            {
                return " date(proc_date)=" + sql_utils.DateTime_ToSqlDateStr(today_DT, true);
            }

            
            if(filter_name == RC1459UserFilter.U1459_FILTER_PROC_DATE_LAST_WD)
            {
                // Uses the calendar's previous working day before today's date.
                today_DT = (TrGlobal.get_work_calendar()).prev_work_day(DateTime.Now.Date);

                return " date(proc_date)=" + sql_utils.DateTime_ToSqlDateStr(today_DT, true);
            }

            if(filter_name == RC1459UserFilter.U1459_FILTER_PRECHECK_ERROR)
            {
                // Status filters AND the status column with a flag mask and keep rows where any of
                // those bits is set.
                return " (doc_proc_status & " + ((uint)CE1459DocProcStatus.PROC_STATUS_MASK_CHECK_ERROR).ToString() +")>0 ";
            }

            if (filter_name == RC1459UserFilter.U1459_FILTER_KO_PROCESSED_NEG)
            {
                return " (doc_proc_status & " + ((uint)CE1459DocProcStatus.DOC1459_KO_DOC_STATUS_BAD).ToString() + ")>0 ";
            }

            if (filter_name == RC1459UserFilter.U1459_FILTER_ABS_OUT_KO_PROCESSED)
            {
                // Both the bad and the OK flags are in one mask, so a document with either result
                // matches.
                return " (doc_proc_status & " + ((uint)(CE1459DocProcStatus.DOC1459_KO_DOC_STATUS_BAD | CE1459DocProcStatus.DOC1459_KO_DOC_STATUS_OK)).ToString() + ")>0 ";
            }
            if(filter_name == RC1459UserFilter.U1459_FILTER_INWORK_TRAN_CB_FAIL)
            {
                return " (doc_proc_status & " + ((uint)CE1459DocProcStatus.DOC1459_CB_PROC_STATUS_BAD).ToString() + ")>0 ";
            }

            // An unknown system name yields "true", which matches every row, unlike the empty
            // string a runtime filter without dates returns.
            return "true";
        }

        /// <summary>
        /// Counts runtime date filters and the relative date names; status filters such as the
        /// precheck error or the bank rejection are not date filters.
        /// </summary>
        public bool is_date_filter()
        {
            if (doc_cr_time != DateTime.MinValue)
            {
                return true;
            }

            if (doc_proc_time != DateTime.MinValue)
            {
                return true;
            }

            if (filter_name == RC1459UserFilter.U1459_FILTER_DEF_TODAY ||
                filter_name == RC1459UserFilter.U1459_FILTER_DEF_YESTDAY ||
                filter_name == RC1459UserFilter.U1459_FILTER_DEF_WEEK ||
                filter_name == RC1459UserFilter.U1459_FILTER_DEF_LAST_FRH ||
                filter_name == RC1459UserFilter.U1459_FILTER_PROC_DATE_LAST_WD ||
                filter_name == RC1459UserFilter.U1459_FILTER_PROC_DATE_TODAY)
            {
                return true;
            }

            return false;
        }

        public bool get_is_system()
        {
            return is_system_filter;
        }

        /// <summary>
        /// Appends, in source order, the names of filters in the load-date group; dest_list is
        /// never cleared, so it can already hold entries.
        /// </summary>
        public static void  add_load_date_filters_incl_user(List<RC1459UserFilter> source_list, List<String> dest_list)
        {
            for(int i = 0; i < source_list.Count;i++)
            {
                if(source_list[i].get_filter_cat() == OR_CAT_1459_LOAD_DATE_GROUP)
                {
                    dest_list.Add(source_list[i].get_filter_name());
                }
            }
        }

        /// <summary>
        /// Same as the load-date helper, for the processing-date group.
        /// </summary>
        public static void add_proc_date_filters_incl_user(List<RC1459UserFilter> source_list, List<String> dest_list)
        {
            for (int i = 0; i < source_list.Count; i++)
            {
                if (source_list[i].get_filter_cat() == OR_CAT_1459_PROC_DATE_GROUP)
                {
                    dest_list.Add(source_list[i].get_filter_name());
                }
            }
        }

        /// <summary>
        /// Takes everything outside the two date groups, including category 0 and the
        /// bank-processing group.
        /// </summary>
        public static void add_non_date_filters_incl_user(List<RC1459UserFilter> source_list, List<String> dest_list)
        {
            for (int i = 0; i < source_list.Count; i++)
            {
                if (source_list[i].get_filter_cat() != OR_CAT_1459_PROC_DATE_GROUP && 
                    source_list[i].get_filter_cat() != OR_CAT_1459_LOAD_DATE_GROUP)   
                {
                    dest_list.Add(source_list[i].get_filter_name());
                }
            }
        }

        /// <summary>
        /// Any name becomes a system filter after trimming, even one not among the constants; such
        /// a filter then gets the "true" predicate and category 0.
        /// </summary>
        public RC1459UserFilter(String f_name)
        {
            filter_name = f_name.Trim();
            is_system_filter = true;
        }

        /// <summary>
        /// Only one date pair is filled, chosen by is_proc_mode, and the other stays MinValue so
        /// get_sql_predicat and get_filter_cat follow the right branch. The name is generated with
        /// ToShortDateString, so its text depends on the current culture.
        /// </summary>
        public RC1459UserFilter(DateTime _dt, DateTime _dt2, bool is_proc_mode)
        {
            if(is_proc_mode)
            {
                filter_name = RC1459UserFilter.get_real_filter_name_proc_date(_dt, _dt2);
                doc_proc_time = _dt;
                doc_proc_time2 = _dt2;
            }
            else
            {
                filter_name = RC1459UserFilter.get_real_filter_name_load_dates(_dt, _dt2);
                doc_cr_time = _dt;
                doc_cr_time2 = _dt2;
            }
            
        }
        

        /// <summary>
        /// A MinValue second date gives "за &lt;date&gt;"; otherwise the two dates are joined with
        /// a hyphen.
        /// </summary>
        protected static string get_real_filter_name_load_dates(DateTime dt0, DateTime dt1)
        {
            if (dt1 == DateTime.MinValue)
            {
                return "за " + dt0.ToShortDateString();
            }

            return "за " + dt0.ToShortDateString() + "-" + dt1.ToShortDateString(); 
        }

        /// <summary>
        /// Same naming as the load-date form, with the "Обработан" prefix.
        /// </summary>
        protected static string get_real_filter_name_proc_date(DateTime dt0, DateTime dt1)
        {
            if (dt1 == DateTime.MinValue)
            {
                return "Обработан " + dt0.ToShortDateString();
            }

            return "Обработан " + dt0.ToShortDateString() + "-" + dt1.ToShortDateString();
        }

        /// <summary>
        /// Only the two relative names get a display text, worked out from the current calendar;
        /// every other name returns an empty string.
        /// </summary>
        public static string get_display_ufilter_name(String filter_name)
        {
            if (filter_name == U1459_FILTER_DEF_LAST_FRH)
            {
                RCWorkCalendar cal = TrGlobal.get_work_calendar();
                DateTime p0 = DateTime.MinValue;
                DateTime p1 = DateTime.MinValue;
                cal.prev_work_day_and_holydays(DateTime.Now.Date, out p0, out p1);
                return RC1459UserFilter.get_real_filter_name_load_dates(p0,p1);
            }

            if (filter_name == RC1459UserFilter.U1459_FILTER_PROC_DATE_LAST_WD)
            {
                return RC1459UserFilter.get_real_filter_name_proc_date((TrGlobal.get_work_calendar()).prev_work_day(DateTime.Now), DateTime.MinValue);
            }

            return "";
        }

        /// <summary>
        /// Copies every field, so the copy builds the same predicate and category as the source.
        /// </summary>
        public RC1459UserFilter(RC1459UserFilter other)
        {
            is_system_filter = other.is_system_filter;
            filter_name = other.filter_name;
            doc_cr_time = other.doc_cr_time;
            doc_cr_time2 = other.doc_cr_time2;

            doc_proc_time = other.doc_proc_time;
            doc_proc_time2 = other.doc_proc_time2;
        }

        public String get_filter_name() { return filter_name; }

        /// <summary>
        /// Fixed names are checked before the date fields and status names last; the precheck error
        /// and CB failure names, and runtime filters whose name matches no constant, fall through
        /// to 0 when they have no dates.
        /// </summary>
        public int get_filter_cat()
        {
            if (filter_name == RC1459UserFilter.U1459_FILTER_DEF_TODAY ||
                filter_name == RC1459UserFilter.U1459_FILTER_DEF_YESTDAY ||
                filter_name == RC1459UserFilter.U1459_FILTER_DEF_WEEK ||
                filter_name == RC1459UserFilter.U1459_FILTER_DEF_LAST_FRH)
            {
                return OR_CAT_1459_LOAD_DATE_GROUP;
            }


            if (filter_name == RC1459UserFilter.U1459_FILTER_PROC_DATE_LAST_WD ||
                filter_name == RC1459UserFilter.U1459_FILTER_PROC_DATE_TODAY)
            {
                return OR_CAT_1459_PROC_DATE_GROUP;
            }
            if(doc_cr_time != DateTime.MinValue)
            {
                return OR_CAT_1459_LOAD_DATE_GROUP;
            }

            if (doc_proc_time != DateTime.MinValue)
            {
                return OR_CAT_1459_PROC_DATE_GROUP;
            }

            if(filter_name == RC1459UserFilter.U1459_FILTER_KO_PROCESSED_NEG ||
                filter_name == RC1459UserFilter.U1459_FILTER_ABS_OUT_KO_PROCESSED)
            {
                return OR_CAT_1459_KO_PROCESS_GROUP;
            }

            return 0;
        }

        /// <summary>
        /// True only for filters built from dates with a set first date; system filters never set
        /// these fields.
        /// </summary>
        public bool is_runtime_filter()
        {
            if ( doc_cr_time != DateTime.MinValue)
                return true;

            if (doc_proc_time != DateTime.MinValue)
                return true;

            return false;
        }
    }
}
