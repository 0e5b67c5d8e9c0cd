/*
 * Answers working-day questions from production calendar files, one XML file per year, named after
 * the year and kept in dir_path. RCWorkCalendarPrv holds one year's explicit non-working, working
 * and shortened days, and uses the Saturday/Sunday rule for dates it does not list. RCWorkCalendar
 * loads the previous, current and next year when built from a directory, and check_data reports
 * the years that are missing. The lookup methods pick the calendar whose year matches a date and
 * use the weekend rule alone when none matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace ixvobex
{
    /// <summary>
    /// One year's calendar. A date in not_working_days or working_days overrides the weekend rule,
    /// and the file loader below also adds each shortened day to preholidays.
    /// </summary>
    public class RCWorkCalendarPrv
    {
        /// <summary>
        /// Stays -1 until set; no real date has that year, so every lookup then uses the weekend
        /// rule alone.
        /// </summary>
        public int year = -1;
        public List< DateTime > not_working_days = new List< DateTime >();
        public List< DateTime > working_days = new List< DateTime >();
        public List< DateTime > preholidays = new List< DateTime >();

        public bool is_preholiday( DateTime dt )
        {
            // Only the calendar's own year counts, and comparing through Date ignores the time of
            // day.
            if( dt.Year != year ) return false;
            for( int j = 0; j < preholidays.Count; j++ )
            {
                if( preholidays[ j ].Date == dt.Date )
                {
                    return true;
                }
            }
            return false;
        }

        public bool is_work_day( DateTime dt )
        {
            // For a date in this year, a listed non-working day wins even if the same date is also
            // listed as working, because that list is checked first. A Saturday listed in
            // working_days returns true, and an unlisted Saturday falls through to the weekend
            // test.
            if( dt.Year == year )
            {
                for( int j = 0; j < not_working_days.Count; j++ )
                {
                    if( not_working_days[ j ].Date == dt.Date )
                    {
                        return false;
                    }
                }
                for( int j = 0; j < working_days.Count; j++ )
                {
                    if( working_days[ j ].Date == dt.Date )
                    {
                        return true;
                    }
                }

            }
            if( dt.DayOfWeek == DayOfWeek.Saturday || dt.DayOfWeek == DayOfWeek.Sunday )
            {
                return false;
            }
            return true;
        }

        public RCWorkCalendarPrv()
        {

        }

        /// <summary>
        /// Copies element by element into new lists, so the copy can change without touching the
        /// source; preholidays keeps the empty list from its field initializer and is filled in the
        /// same way.
        /// </summary>
        public RCWorkCalendarPrv( RCWorkCalendarPrv other )
        {
            year = other.year;
            not_working_days = new List<DateTime>();
            working_days = new List<DateTime>();

            for( int j = 0; j < other.not_working_days.Count; j++ )
            {
                not_working_days.Add( other.not_working_days[ j ] );
            }
            for( int j = 0; j < other.working_days.Count; j++ )
            {
                working_days.Add( other.working_days[ j ] );
            }
            for( int j = 0; j < other.preholidays.Count; j++ )
            {
                preholidays.Add( other.preholidays[ j ] );
            }

        }
    }

    public class RCWorkCalendar
    {
        /// <summary>
        /// The file-loading constructor fills this in ascending year order; the lookups below use
        /// the first calendar whose year matches.
        /// </summary>
        protected List<RCWorkCalendarPrv> calendars = new List<RCWorkCalendarPrv>();
        /// <summary>
        /// Time of check_data's last logging pass; MinValue makes the first call log.
        /// </summary>
        protected DateTime last_check = DateTime.MinValue;
        /// <summary>
        /// Joined directly to the file name, so it needs a trailing path separator; for example,
        /// "cal/" and year Y give "cal/Y.xml".
        /// </summary>
        protected string dir_path = "";

        public RCWorkCalendar()
        {
        }


        /// <summary>
        /// Deep copy that clones each year through the RCWorkCalendarPrv copy constructor.
        /// </summary>
        public RCWorkCalendar( RCWorkCalendar other )
        {
            calendars = new List<RCWorkCalendarPrv>();

            for( int j = 0; j < other.calendars.Count; j++ )
            {
                calendars.Add( new RCWorkCalendarPrv( other.calendars[ j ] ) );
            }
            last_check = other.last_check;
            dir_path = other.dir_path;
        }

        public RCWorkCalendar( string _dir_path )
        {
            dir_path = _dir_path;
            int _year = DateTime.Now.Year;

            // Tries years Y-1, Y and Y+1 around the current year Y. A missing file is skipped
            // without a message, and check_data reports it later.
            for( int j = _year - 1; j <= _year + 1; j++ )
            {
                string _fn = dir_path + j.ToString() + ".xml";
                if( File.Exists( _fn ) )
                {
                    try
                    {
                        RCWorkCalendarPrv prv = new RCWorkCalendarPrv();
                        prv.year = j;

                        XmlDocument _doc = new XmlDocument();
                        _doc.Load( _fn );

                        XmlNodeList _days = _doc.GetElementsByTagName( "day" );
                        // A year is added to calendars only after all of its day elements parse,
                        // so any exception leaves that year out entirely.
                        if( _days.Count <= 0 )
                        {
                            throw new RexBaseException( "В файле " + Path.GetFileName( _fn ) + " не найден тэг day", true, false );

                        }
                        for( int i = 0; i < _days.Count; i++ )
                        {
                            if( _days[ i ].Attributes[ "d" ] == null ||
                                _days[ i ].Attributes[ "t" ] == null )
                            {
                                throw new RexBaseException( "Неверный формат файла произв.календаря!", true, false );
                            }

                            string _val = _days[ i ].Attributes[ "d" ].Value;

                            int t_val;
                            if( !int.TryParse( _days[ i ].Attributes[ "t" ].Value, out t_val ) )
                            {
                                throw new RexBaseException( "Неверный формат файла произв.календаря (атрибут t)!", true, false );
                            }

                            // d must be five characters long, with the month in positions 0-1 and
                            // the day in positions 3-4; the middle character is not checked.
                            // Non-digits break int.Parse, and an impossible month or day breaks
                            // the DateTime constructor; either failure reaches the general catch
                            // and is logged.
                            if( _val.Length != 5 )
                            {
                                throw new RexBaseException( "Неверный формат файла произв.календаря!", true, false );
                            }

                            int _month = int.Parse( _val.Substring( 0, 2 ) );
                            int _day = int.Parse( _val.Substring( 3, 2 ) );

                            // t=1 - праздники и выходные дни
                            // t = 2 – сокращенные дни
                            // t=3 – выходной, перенесённый на рабочий день
                            if( t_val == 1 )
                            {
                                prv.not_working_days.Add( new DateTime( j, _month, _day ) );
                            }
                            else if( t_val == 2 || t_val == 3 )
                            {
                                // A shortened day (t=2) goes into both working_days and
                                // preholidays, so it counts as working.
                                prv.working_days.Add( new DateTime( j, _month, _day ) );
                                if( t_val == 2 )
                                {
                                    prv.preholidays.Add( new DateTime( j, _month, _day ) );
                                }
                            }
                            else
                            {
                                throw new RexBaseException( "Неверный формат файла произв.календаря (t-за пределами диапазонов)!", true, false );
                            }
                        }

                        calendars.Add( prv );
                    }
                    catch( RexBaseException )
                    {
                    }
                    catch( Exception e )
                    {
                        // Format errors raised above as RexBaseException are dropped silently by
                        // the previous catch; only other failures, such as malformed XML or
                        // unparsable numbers, produce this log entry.
                        REvent _event = new REvent( ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_USER, "Ошибка загрузки календаря:" + e.Message, "" );
                        _event.log();
                    }
                }

            }

        }

        public void check_data( out bool critical )
        {
            // critical is computed on every call, before the 20-minute throttle, so callers always
            // learn whether the current year is missing.
            critical = false;
            bool _last_year = false;
            bool _cur_year = false;
            bool _next_year = false;

            string _min_year = ( DateTime.Now.Year - 1 ).ToString();
            string _max_year = ( DateTime.Now.Year + 1 ).ToString();

            for( int j = 0; j < calendars.Count; j++ )
            {
                if( calendars[ j ].year == DateTime.Now.Year )
                {
                    _cur_year = true;
                }
                if( calendars[ j ].year == DateTime.Now.Year - 1 )
                {
                    _last_year = true;
                }
                if( calendars[ j ].year == DateTime.Now.Year + 1 )
                {
                    _next_year = true;
                }
            }

            if( !_cur_year )
            {
                critical = true;
            }

            //время между проверками актуальности данных
            if( ( DateTime.Now - last_check ).TotalMinutes < 20.0 )
            {
                return;
            }

            // Set before logging, so the messages below appear at most once every 20 minutes,
            // however often check_data runs.
            last_check = DateTime.Now;


            if( !_cur_year )
            {
                REvent _event = new REvent( ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, "В папке программы (" + dir_path + ") не обнаружен пр.календарь за текущий год!",
                    "В папке программы (" + dir_path + ") не обнаружен пр.календарь за текущий год!" + "\r\n" +
                    "Функции календаря не будут корректно работать!" );
                _event.log();
            }

            if( !_next_year )
            {
                // A missing next-year file is reported only in November and December.
                if( DateTime.Now.Month >= 11 )
                {
                    REvent _event = new REvent( ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "В папке программы (" + dir_path + ") не обнаружен пр.календарь на " + _max_year + " год!",
                    "В папке программы (" + dir_path + ") не обнаружен пр.календарь на " + _max_year + " год!" + "\r\n" +
                    "Функции календаря не будут корректно работать!" );
                    _event.log();
                }
            }

            if( !_last_year )
            {
                // A missing previous-year file is reported only from January to April.
                if( DateTime.Now.Month < 5 )
                {
                    REvent _event = new REvent( ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, "В папке программы (" + dir_path + ") не обнаружен пр.календарь на " + _min_year + " год!",
                    "В папке программы (" + dir_path + ") не обнаружен пр.календарь на " + _min_year + " год!" + "\r\n" +
                    "Функции календаря не будут корректно работать!" );
                    _event.log();
                }
            }
        }

        public static string get_f_name()
        {
            // Returns only the current year's file name, without dir_path.
            return DateTime.Now.Year.ToString() + ".xml";
        }

        /// <summary>
        /// проверка - попадает ли дата в выходной день
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public bool is_holiday( DateTime dt )
        {
            // Uses the first calendar for dt's year; when none is loaded for it, only Saturday and
            // Sunday count as holidays.
            for( int j = 0; j < calendars.Count; j++ )
            {
                if( calendars[ j ].year == dt.Year )
                {
                    return !calendars[ j ].is_work_day( dt );
                }
            }
            return ( dt.DayOfWeek == DayOfWeek.Saturday || dt.DayOfWeek == DayOfWeek.Sunday );

        }

        /// <summary>
        /// наступает предпраздничный день
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public bool is_preholiday( DateTime dt )
        {
            // Without a calendar for dt's year, no day is a preholiday.
            for( int j = 0; j < calendars.Count; j++ )
            {
                if( calendars[ j ].year == dt.Year )
                {
                    return calendars[ j ].is_preholiday( dt );
                }
            }
            return false;
        }

        public bool is_holiday_prec( DateTime dt, ref bool was_error )
        {
            for( int j = 0; j < calendars.Count; j++ )
            {
                if( calendars[ j ].year == dt.Year )
                {
                    return !calendars[ j ].is_work_day( dt );
                }
            }
            // was_error is only ever set to true, never cleared, so the caller must initialize it
            // and can use it across several calls to learn whether any of them fell back to the
            // weekend rule.
            was_error = true;
            return ( dt.DayOfWeek == DayOfWeek.Saturday || dt.DayOfWeek == DayOfWeek.Sunday );

        }

        /// <summary>
        /// время предыдущего рабочего дня от даты
        /// </summary>
        /// <param name="start_date"></param>
        /// <returns></returns>
        public DateTime prev_work_day( DateTime start_date )
        {
            DateTime date = start_date;
            // Walks back at most 40 days, and days whose year has no loaded calendar are never
            // accepted. If no working day is found, the result is simply start_date minus one day;
            // with no calendars at all, every call returns the previous day, even a Sunday.
            for( int j = 0; j < 40; j++ )
            {
                date = date - new TimeSpan( 1, 0, 0, 0 );
                for( int i = 0; i < calendars.Count; i++ )
                {
                    if( calendars[ i ].year == date.Year )
                    {
                        if( calendars[ i ].is_work_day( date ) )
                        {
                            return date;
                        }
                    }
                }

            }
            return start_date - new TimeSpan( 1, 0, 0, 0 );
        }


        /// <summary>
        /// dt1 - первый день в череде выходных к концу которой дошли.
        /// dt0 - первый рабочий день после выходных.
        /// </summary>
        /// <param name="start_date"></param>
        /// <param name="dt0"></param>
        /// <param name="dt1"></param>
        public void prev_work_day_and_holydays( DateTime start_date, out DateTime dt0, out DateTime dt1 )
        {
            // dt1 is the first non-working day met while walking back, that is, the one nearest
            // start_date, and dt0 is the first working day found. Starting on a Tuesday after a
            // non-working Saturday, Sunday and Monday gives dt1 = that Monday and dt0 = the Friday
            // before. If the day before start_date is already working, dt1 stays MinValue. The
            // 40-day limit and the fallback for dt0 match prev_work_day, and dt1 may already be
            // set when the fallback applies.
            dt0 = DateTime.MinValue;
            dt1 = DateTime.MinValue;

            DateTime date = start_date;
            for( int j = 0; j < 40; j++ )
            {
                date = date - new TimeSpan( 1, 0, 0, 0 );
                for( int i = 0; i < calendars.Count; i++ )
                {
                    if( calendars[ i ].year == date.Year )
                    {
                        if( calendars[ i ].is_work_day( date ) )
                        {
                            dt0 = date;
                            return;
                        }
                        else
                        {
                            if( dt1 == DateTime.MinValue )
                            {
                                dt1 = date;
                            }
                        }
                    }
                }

            }
            dt0 = start_date - new TimeSpan( 1, 0, 0, 0 );
        }

        public DateTime jump_2_next_work_day( DateTime start_date )
        {
            // Starts from the day after start_date. The calendar loop moves forward through
            // non-working days of the matching year and stops at a year boundary, where a later
            // calendar in the list for the new year, if there is one, continues the walk.
            DateTime date = start_date + new TimeSpan( 1, 0, 0, 0 );
            int year = -1;

            for( int i = 0; i < calendars.Count; i++ )
            {
                if( calendars[ i ].year == date.Year )
                {
                    year = i;
                    while( calendars[ i ].year == date.Year &&
                        !calendars[ i ].is_work_day( date ) )
                    {
                        date = date + new TimeSpan( 1, 0, 0, 0 );
                    }
                }
            }

            // year holds the index of the last matching calendar, or -1 when none matched. With no
            // match, or when the walk has moved past that calendar's year, only weekends are
            // skipped; for example, from a Friday with no calendars, Saturday and Sunday are
            // skipped and Monday is returned.
            if( year == -1 )
            {
                while( date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday )
                {
                    date = date + new TimeSpan( 1, 0, 0, 0 );
                }
            }
            else
            {
                if( calendars[ year ].year != date.Year )
                {
                    while( date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday )
                    {
                        date = date + new TimeSpan( 1, 0, 0, 0 );
                    }

                }
            }

            return date;
        }

    }
}
