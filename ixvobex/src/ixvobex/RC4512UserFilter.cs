/*
 * Turns a filter, named either by one of the fixed captions below or by a single creation date,
 * into an SQL WHERE fragment over dt_create, doc_proc_status and doc_type. Building from a name
 * trims it, marks the filter as system and picks a category by matching the caption. Building from
 * a date makes a caption from the short date string and keeps the date itself. get_sql_predicat
 * then uses get_system_sql_predicat for system filters and compares against the stored date
 * otherwise, while get_filter_cat and is_date_filter let callers group filters without reading the
 * SQL.
 */
using System;

namespace ixvobex
{
    public class RC4512UserFilter
    {
        /// <summary>
        /// Category codes returned by get_filter_cat; a system name that matches none of the
        /// caption groups leaves filter_category at its default of 0.
        /// </summary>
        public const Int32 OR_CAT_4512_DATE_GROUP = 10;
        public const Int32 OR_CAT_4512_CHECK_ERR = 11;
        public const Int32 OR_CAT_4512_INWORK_STATE = 12;
        public const Int32 OR_CAT_4512_BAD_QVIT = 13;

        /// <summary>
        /// Captions are matched by exact string equality after trimming, so editing a caption's
        /// text changes which stored names every check in this class recognises.
        /// </summary>
        public const string U4512_FILTER_DEF_TODAY = "за сегодня";
        public const string U4512_FILTER_DEF_YESTDAY = "за вчера";
        public const string U4512_FILTER_DEF_WEEK = "за неделю";
        public const string U4512_FILTER_DEF_MONTH = "за месяц";
        public const string U4512_FILTER_DEF_MONTH2 = "за 2 месяц.";

        public const string U4512_FILTER_PRECHECK_ERROR = "С предупреждениями";
        public const string U4512_FILTER_INWORK_WAIT_CB = "Ждем ЦБ";
        public const string U4512_FILTER_INWORK_WAIT_FNS = "Ждем ФНС";
        public const string U4512_FILTER_INWORK_WAIT_FTS = "Ждем ФТС";
        public const string U4512_FILTER_INWORK_TRAN_CB_FAIL = "ЦБ-арх.не принят";
        public const string U4512_FILTER_INWORK_TRAN_FNS_FAIL = "ФНС-арх.не принят";
        public const string U4512_FILTER_INWORK_TRAN_FTS_FAIL = "ФТС-арх.не принят";
        public const string U4512_FILTER_ARCHIVE_WAS_ERRORS = "С ошибками";

        /// <summary>
        /// Set to true only by _construct_from_name or copied by the copy constructor; the date
        /// constructor leaves it false.
        /// </summary>
        protected bool is_system_filter;
        protected int filter_category;

        protected string get_system_sql_predicat()
        {
            // Midnight of the local current day, so subtracting whole days keeps comparisons on
            // date boundaries.
            DateTime now_dt = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);            

            if (filter_name == U4512_FILTER_DEF_TODAY)
            {
                return " date(dt_create) = " + sql_utils.DateTime_ToSqlDateStr(now_dt, true);
            }
            else if (filter_name == U4512_FILTER_DEF_YESTDAY)
            {
                now_dt = now_dt - new TimeSpan(1, 0, 0, 0);
                return " date(dt_create) = " + sql_utils.DateTime_ToSqlDateStr(now_dt, true);
            }
            else if (filter_name == U4512_FILTER_DEF_WEEK)
            {
                // Relative ranges are inclusive lower bounds with no upper bound: for the week
                // caption, a document created exactly seven days before today matches, as does
                // anything created later.
                now_dt = now_dt - new TimeSpan(7, 0, 0, 0);
                return " date(dt_create) >= " + sql_utils.DateTime_ToSqlDateStr(now_dt, true);
            }
            else if (filter_name == U4512_FILTER_DEF_MONTH)
            {
                // Months are fixed spans of 31 and 62 days, not calendar months.
                now_dt = now_dt - new TimeSpan(31, 0, 0, 0);
                return " date(dt_create) >= " + sql_utils.DateTime_ToSqlDateStr(now_dt, true);
            }
            else if (filter_name == U4512_FILTER_DEF_MONTH2)
            {
                now_dt = now_dt - new TimeSpan(62, 0, 0, 0);
                return " date(dt_create) >= " + sql_utils.DateTime_ToSqlDateStr(now_dt, true);
            }
            else if (filter_name == "за $(TODAY-3)")
            {
                // Unlike the other date cases, this one asks the work calendar for the previous
                // working day, so after non-working days it can reach back more than one day.
                now_dt = TrGlobal.get_work_calendar().prev_work_day(DateTime.Now.Date);
                return " date(dt_create) = " + sql_utils.DateTime_ToSqlDateStr(now_dt, true);
            }
            else if (filter_name == U4512_FILTER_PRECHECK_ERROR)
                return " (doc_proc_status & " + ((UInt32)CE4512DocProcStatus.DOC4512_IS_PRECHECK_WARN).ToString() +")>0 ";
            else if (filter_name == U4512_FILTER_INWORK_WAIT_CB)
                return " (doc_proc_status & " + ((UInt32)CE4512DocProcStatus.DOC4512_CB_ARCH_PROC_STATUS_OK).ToString() + ")=0 ";
            else if (filter_name == U4512_FILTER_INWORK_WAIT_FTS) {
                // A document waits on FTS when the CB archive OK bit is set, its type is ESVT or
                // ESKR, and the FTS document OK bit is still clear; each test masks
                // doc_proc_status and compares the result with zero.
                return " (doc_proc_status & "
                    + ((UInt32)CE4512DocProcStatus.DOC4512_CB_ARCH_PROC_STATUS_OK).ToString() + ")>0 AND ( "
                    + "   doc_type  = " + ((Int32)EDoc4512Type.DOC_TYPE_4512_ESVT).ToString()
                    + " OR doc_type = " + ((Int32)EDoc4512Type.DOC_TYPE_4512_ESKR).ToString() + ")"
                    + "  AND  (doc_proc_status & "
                    + ((UInt32)CE4512DocProcStatus.DOC4512_FTS_DOC_STATUS_OK).ToString()
                    + " ) = 0 ";
            } else if (filter_name == U4512_FILTER_INWORK_WAIT_FNS) {

                // FNS waiting has two branches: ESVT/ESKR documents that have the FNS received bit
                // but lack FNS_PROC_STATUS_OK, and EKVT/EKKR documents that lack the FNS document
                // OK bit. Both branches are also restricted to rows with the CB archive OK bit
                // set.
                string inout_fns_filter = "( doc_type=" + ((Int32)EDoc4512Type.DOC_TYPE_4512_ESVT).ToString()
                    +" OR doc_type=" + ((Int32)EDoc4512Type.DOC_TYPE_4512_ESKR).ToString() + ") AND " ;

                inout_fns_filter += " (doc_proc_status & " + ((UInt32)CE4512DocProcStatus.DOC4512_FNS_DOC_STATUS_RECV).ToString() + ")>0 AND ";
                inout_fns_filter += " (doc_proc_status & " + ((UInt32)CE4512DocProcStatus.FNS_PROC_STATUS_OK).ToString() + ")=0 ";

                string other_fns_filter = "( doc_type=" + ((Int32)EDoc4512Type.DOC_TYPE_4512_EKVT).ToString() +
                    " OR doc_type=" + ((Int32)EDoc4512Type.DOC_TYPE_4512_EKKR).ToString() + ") AND ";

                other_fns_filter += " (doc_proc_status & " + ((UInt32)CE4512DocProcStatus.DOC4512_FNS_DOC_STATUS_OK).ToString() + ")=0 ";

                return " (doc_proc_status & " + ((UInt32)CE4512DocProcStatus.DOC4512_CB_ARCH_PROC_STATUS_OK).ToString() + ")>0 AND ((" +
                    inout_fns_filter + ") OR (" + other_fns_filter + "))";
            } else if (filter_name == U4512_FILTER_INWORK_TRAN_CB_FAIL)
            {
                // Each single-service failure caption tests exactly one BAD bit and ignores all
                // the others.
                return " (doc_proc_status & "
                    + ((UInt32)CE4512DocProcStatus.DOC4512_CB_ARCH_PROC_STATUS_BAD).ToString()
                    + ")>0 ";
            }
            else if (filter_name == U4512_FILTER_INWORK_TRAN_FNS_FAIL)
            {
                return " (doc_proc_status & "
                    + ((UInt32)CE4512DocProcStatus.DOC4512_FNS_ARCH_PROC_STATUS_BAD).ToString()
                    + ")>0 ";
            }
            else if (filter_name == U4512_FILTER_INWORK_TRAN_FTS_FAIL)
            {
                return " (doc_proc_status & "
                    + ((UInt32)CE4512DocProcStatus.DOC4512_FTS_ARCH_PROC_STATUS_BAD).ToString()
                    + ")>0 ";
            } else if ( filter_name == U4512_FILTER_ARCHIVE_WAS_ERRORS)
            {
                // The flags are OR-ed into one mask, so a row matches if any of these bits is set;
                // for example, a row with only the FNS document BAD bit gives a nonzero AND and is
                // included.
                return " (doc_proc_status & " 
                    + ((UInt32)( CE4512DocProcStatus.DOC4512_FTS_ARCH_PROC_STATUS_BAD | CE4512DocProcStatus.DOC4512_FNS_ARCH_PROC_STATUS_BAD
                     | CE4512DocProcStatus.DOC4512_CB_ARCH_PROC_STATUS_BAD 
                     | CE4512DocProcStatus.DOC4512_FTS_DOC_STATUS_BAD | CE4512DocProcStatus.DOC4512_FNS_DOC_STATUS_BAD
                     | CE4512DocProcStatus.DOC4512_CB_ARCH_PROC_STATUS_BAD )).ToString()
                    + ")>0 ";
            }

            // A system filter with an unrecognised caption yields the literal "true", which
            // excludes no rows.
            return "true";
        }

        public bool is_date_filter()
        {
            // A filter built from a date counts as a date filter whatever its caption.
            if (doc_cr_time != DateTime.MinValue)
                return true;

            if (filter_name == U4512_FILTER_DEF_TODAY || filter_name == "за $(TODAY-3)"
                || filter_name == U4512_FILTER_DEF_YESTDAY || filter_name == U4512_FILTER_DEF_WEEK
                || filter_name == U4512_FILTER_DEF_MONTH || filter_name == U4512_FILTER_DEF_MONTH2)
                return true;

            return false;
        }

        public bool get_is_system()
        {
            return is_system_filter;
        }

        protected string filter_name = "";
        protected DateTime doc_cr_time = DateTime.MinValue;

        /// <summary>
        /// Shared by the string constructor. The category checks are independent ifs over disjoint
        /// caption sets, so at most one of them assigns filter_category.
        /// </summary>
        protected void _construct_from_name(string f_name)
        {
            is_system_filter = true;


            // Trimming first lets a caption with leading or trailing spaces still match the
            // constants.
            filter_name = f_name.Trim();

            if (filter_name == U4512_FILTER_DEF_TODAY 
                || filter_name == U4512_FILTER_DEF_YESTDAY || filter_name == "за $(TODAY-3)"
                || filter_name == U4512_FILTER_DEF_WEEK || filter_name == U4512_FILTER_DEF_MONTH
                || filter_name == U4512_FILTER_DEF_MONTH2)
                filter_category = OR_CAT_4512_DATE_GROUP;

            if (filter_name == U4512_FILTER_PRECHECK_ERROR)
                filter_category = OR_CAT_4512_CHECK_ERR;

            if (filter_name == U4512_FILTER_INWORK_TRAN_CB_FAIL
                 || filter_name == U4512_FILTER_INWORK_TRAN_FNS_FAIL 
                 || filter_name == U4512_FILTER_INWORK_TRAN_FTS_FAIL
                 || filter_name == U4512_FILTER_ARCHIVE_WAS_ERRORS)
                filter_category = OR_CAT_4512_BAD_QVIT;

            if (filter_name == U4512_FILTER_INWORK_WAIT_CB || filter_name == U4512_FILTER_INWORK_WAIT_FNS 
                || filter_name == U4512_FILTER_INWORK_WAIT_FTS)
                filter_category = OR_CAT_4512_INWORK_STATE;
        }

        /// <summary>
        /// The argument is used directly as the caption; a null argument makes Trim throw.
        /// </summary>
        public RC4512UserFilter(string xml_str)
        {
            _construct_from_name(xml_str);
        }

        public RC4512UserFilter( DateTime _cr_dt)
        {
            // The caption follows the current culture's short date format. filter_category stays
            // 0, and get_filter_cat reports it through its non-system branch.
            filter_name = "за " + _cr_dt.ToShortDateString();
            doc_cr_time = _cr_dt;
        }

        /// <summary>
        /// Copies all four state fields, so the copy behaves identically in every method.
        /// </summary>
        public RC4512UserFilter( RC4512UserFilter other)
        {
            is_system_filter = other.is_system_filter;
            filter_name = other.filter_name;
            filter_category = other.filter_category;
            doc_cr_time = other.doc_cr_time;
        }

        public string get_filter_name()
        {
            return filter_name;
        }

	    public string get_sql_predicat()
        {
            // The system check comes first, so a system filter's SQL never involves doc_cr_time.
            if (is_system_filter)
            {
                return get_system_sql_predicat();
            }
            else if (doc_cr_time != DateTime.MinValue)
            {
                return " date(dt_create) = " + sql_utils.DateTime_ToSqlDateStr( doc_cr_time, true);
            }

            // Returns an empty string when neither case applies, unlike the "true" fallback above,
            // so callers may receive either form.
            return "";
        }


        public int get_filter_cat()
        {
            // Non-system filters are always reported in the date group, whatever their contents.
            if (!is_system_filter)
                return OR_CAT_4512_DATE_GROUP;

            return filter_category;
        }

        public bool is_runtime_filter()
        {
            // True exactly when the filter holds a creation date, either from the date constructor
            // or copied from such a filter.
            if (doc_cr_time != DateTime.MinValue)
                return true;

            return false;
        }

    	
};
}
