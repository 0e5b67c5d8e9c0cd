/*
 * Schedule model that decides whether a rule should run now. RCScheduleDaySpacing holds one daily
 * HH:MM interval, direct or inverted, and packs it to and from a single XML element. RCSchedule
 * combines a date filter (work calendar, week days or month days) with a time filter. The time
 * filter is either interval lists for normal days, Fridays and pre-holidays, or a list of single
 * trigger times. is_actual applies the date test first and the time test only if the date test
 * passes, and both classes round-trip through pack_to_xml and their string constructors.
 */
using System;
using System.Xml;
using System.IO;
using System.Collections.Generic;


namespace ixvobex
{
    public class RCScheduleDaySpacing
    {
        private bool              is_inverted; //# false - прямой интервал, true - обратный интервал
        /// <summary>
        /// Start (0) and end (1) hours and minutes of the interval. They are not range-checked
        /// here, and because both bounds are built on the same date, an interval cannot wrap past
        /// midnight.
        /// </summary>
        private Int16             hh0, hh1;
        private Int16             mm0, mm1;

        public RCScheduleDaySpacing(Int16 _hh0, Int16 _mm0,
                                    Int16 _hh1, Int16 _mm1,
                                    bool  _is_inverted)
        {
            this.hh0          = _hh0;
            this.mm0          = _mm0;
            this.hh1          = _hh1;
            this.mm1          = _mm1;
            this.is_inverted  = _is_inverted;
        }

        /// <summary>
        /// Expects one root element with attributes hh0, mm0, hh1, mm1 and inverted. A missing
        /// number attribute yields an empty string, which makes Int16.Parse throw.
        /// </summary>
        public RCScheduleDaySpacing(string xml_str)
        {
            XmlDocument xmld   = new XmlDocument();
            StringReader xmlr  = new StringReader(xml_str);

            xmld.Load(xmlr);

            XmlElement root      = xmld.DocumentElement;
            if (root == null)
                throw new RexBaseException("ошибка загрузки RCScheduleDaySpacing", true, false);
            this.hh0             = Int16.Parse(root.GetAttribute("hh0"));
            this.mm0             = Int16.Parse(root.GetAttribute("mm0"));
            this.hh1             = Int16.Parse(root.GetAttribute("hh1"));
            this.mm1             = Int16.Parse(root.GetAttribute("mm1"));

            // Only the exact lowercase text "true" marks the interval as inverted, which matches
            // what pack_to_xml writes.
            if (root.GetAttribute("inverted") == "true")
                is_inverted = true;
            else
                is_inverted = false;
        }

        public string pack_to_xml()
        {
            string st =  "";

            st += "<RCScheduleDaySpacing " +
                    "hh0=\"" + this.hh0.ToString() + "\" " +
                    "mm0=\"" + this.mm0.ToString() + "\" " +
                    "hh1=\"" + this.hh1.ToString() + "\" " +
                    "mm1=\"" + this.mm1.ToString() + "\" " +
                    "inverted=\"" + this.is_inverted.ToString().ToLower() + "\"" +
                    "/>";

            return st;
        }

        /// <summary>
        /// Both bounds are inclusive. For 09:00-18:00, 18:00:00 is inside and gives true, while
        /// 18:00:30 is outside and gives false. An inverted interval returns the opposite. If the
        /// start is after the end, for example 22:00-06:00, no moment lies inside, so the direct
        /// form is never active and the inverted form always is.
        /// </summary>
        public bool is_active_time(DateTime curr_time)
        {
            DateTime t0 = curr_time.Date;
            DateTime t1 = curr_time.Date;

            t0 = t0.AddHours(this.hh0);
            t0 = t0.AddMinutes(this.mm0);

            t1 = t1.AddHours(this.hh1);
            t1 = t1.AddMinutes(this.mm1);

            if (curr_time >= t0 && curr_time <= t1)
            {
                if (this.is_inverted == false)
                    return true;

                return false;
            }

            if (this.is_inverted == false)
                return false;

            return true;
        }

        /// <summary>
        /// The three display methods differ only in their prefix. D2 pads each part to two digits,
        /// so 9 hours and 5 minutes is shown as "09:05".
        /// </summary>
        public string get_dlg_str_pn_cht()
        {
            string st = "ПН-ЧТ ";
           
            if (is_inverted == true)
                st += "кроме ";

            st += this.hh0.ToString("D2") + ":" + 
                  this.mm0.ToString("D2") + "-" +
                  this.hh1.ToString("D2") + ":" + 
                  this.mm1.ToString("D2");

            return st;
        }

        public string get_dlg_str_frd()
        {
            string st = "Пятн ";
            if (is_inverted == true)
                st += "кроме ";

            st += this.hh0.ToString("D2") + ":" +
                  this.mm0.ToString("D2") + "-" +
                  this.hh1.ToString("D2") + ":" +
                  this.mm1.ToString("D2");

            return st;
        }

        public string get_dlg_str_preh()
        {
            string st = "Предпр ";
            if (is_inverted == true)
                st += "кроме ";

            st += this.hh0.ToString("D2") + ":" +
                  this.mm0.ToString("D2") + "-" +
                  this.hh1.ToString("D2") + ":" +
                  this.mm1.ToString("D2");

            return st;
        }


        /// <summary>
        /// Copies every field, so the new interval is independent of _other.
        /// </summary>
        public RCScheduleDaySpacing(RCScheduleDaySpacing _other)
        {
            this.is_inverted = _other.is_inverted;

            this.hh0 = _other.hh0;
            this.hh1 = _other.hh1;
            this.mm0 = _other.mm0;
            this.mm1 = _other.mm1;
        }

        public bool get_is_inverted => this.is_inverted;

        public void get_interval(out Int16 _hh0, out Int16 _mm0,
                                 out Int16 _hh1, out Int16 _mm1)
        {
            _hh0 = hh0;
            _mm0 = mm0;
            _hh1 = hh1;
            _mm1 = mm1;
        }
    }

    public class RCSchedule
    {
        /// <summary>
        /// The setters keep at most one of these three true, but XML loading can set any
        /// combination. is_actual_to_date checks use_work_cal first, then use_days, then use_month.
        /// </summary>
        private bool                           use_month = false;
        private bool                           use_days  = false;
        private bool                           use_work_cal = false;
        /// <summary>
        /// In this code it is only copied and persisted.
        /// </summary>
        public bool                            use_first_work_day = false;

        /// <summary>
        /// month_days is compared with the day of the month. week_days uses 1 for Monday through 7
        /// for Sunday, and any other number is treated as Monday.
        /// </summary>
        public List<Int32>                     month_days = new List<Int32>();
        public List<Int32>                     week_days = new List<Int32>();

        /// <summary>
        /// Parallel lists: the same index in day_hh and day_mm forms one single trigger time.
        /// </summary>
        public List<Int32>                     day_hh = new List<Int32>();
        public List<Int32>                     day_mm = new List<Int32>();

        /// <summary>
        /// Interval lists for normal days, Fridays and pre-holidays. They are used only when
        /// normal_day_spacing is not empty.
        /// </summary>
        public List<RCScheduleDaySpacing>      normal_day_spacing = new List<RCScheduleDaySpacing>();
        public List<RCScheduleDaySpacing>      friday_day_spacing = new List<RCScheduleDaySpacing>();
        public List<RCScheduleDaySpacing>      preholiday_day_spacing = new List<RCScheduleDaySpacing>();


        public RCSchedule()
        {
        }

        /// <summary>
        /// The lists of numbers are copied element by element, and each interval gets its own copy.
        /// </summary>
        public RCSchedule(RCSchedule other)
        {
            for (int i = 0; i < other.month_days.Count; i++)
                this.month_days.Add(other.month_days[i]);

            for (int i = 0; i < other.week_days.Count; i++)
                this.week_days.Add(other.week_days[i]);

            for (int i = 0; i < other.day_mm.Count; i++)
                this.day_mm.Add(other.day_mm[i]);

            for (int i = 0; i < other.day_hh.Count; i++)
                this.day_hh.Add(other.day_hh[i]);

            this.use_days = other.use_days;
            this.use_month = other.use_month;
            this.use_work_cal = other.use_work_cal;
            this.use_first_work_day = other.use_first_work_day;

            for (int i = 0; i < other.preholiday_day_spacing.Count; i++)
                this.preholiday_day_spacing.Add(new RCScheduleDaySpacing(other.preholiday_day_spacing[i]));

            for (int i = 0; i < other.normal_day_spacing.Count; i++)
                this.normal_day_spacing.Add(new RCScheduleDaySpacing(other.normal_day_spacing[i]));

            for (int i = 0; i < other.friday_day_spacing.Count; i++)
                this.friday_day_spacing.Add(new RCScheduleDaySpacing(other.friday_day_spacing[i]));
        }
      


        /// <summary>
        /// Empty or whitespace-only text, or text without an RCSchedule element, leaves an empty
        /// schedule.
        /// </summary>
        public RCSchedule(string _xml_str)
        {
            if (_xml_str.Trim() == "")
                return;

            XmlDocument     dom2  = new XmlDocument();
            StringReader    dsr4  = new StringReader(_xml_str);

            dom2.Load(dsr4);

            XmlNode         tp    = dom2.GetElementsByTagName("RCSchedule")[0];
            
            if (tp == null)
                return;

            XmlElement      op = null;


            for (int i0 = 0; i0 < tp.ChildNodes.Count; i0++)
            {
                // Every child must be an element: a comment or text child would make this cast
                // throw. Whitespace nodes are dropped by XmlDocument's default loading.
                op = (XmlElement)tp.ChildNodes[i0];
                if (op.Name == "day_hh_day_mm")
                {
                    string st = op.InnerText.Trim();
                    // Only text of exactly five characters is accepted. "07:30" gives 7 and 30,
                    // while "7:30" is skipped. The character at index 2 is not checked.
                    if (st.Length == 5)
                    {
                        Int32 ihh = 0, imm = 0;
                        if (Int32.TryParse(st.Substring(0, 2), out ihh) == true)
                            if (Int32.TryParse(st.Substring(3), out imm) == true)
                            {
                                this.day_hh.Add(ihh);
                                this.day_mm.Add(imm);
                            }
                    }
                }

                if (op.Name == "month_days")
                {
                    Int32 intv;
                    if (Int32.TryParse(op.InnerText.Trim(), out intv) == true)
                        this.month_days.Add(intv);
                }

                if (op.Name == "week_days")
                {
                    Int32 intv;
                    if (Int32.TryParse(op.InnerText.Trim(), out intv) == true)
                        this.week_days.Add(intv);
                }

                if (op.Name == "use_month")
                {
                    this.use_month =  (op.InnerText.Trim() == "true");
                }

                if (op.Name == "use_days") 
                    this.use_days =  (op.InnerText.Trim() == "true");

                if (op.Name == "use_work_cal")
                    this.use_work_cal = (op.InnerText.Trim() == "true");

                if (op.Name == "use_first_work_day")
                    this.use_first_work_day = (op.InnerText.Trim() == "true");

                // InnerXml holds the nested RCScheduleDaySpacing element that pack_to_xml writes
                // inside this wrapper.
                if (op.Name == "normal_day_spacing")
                    this.normal_day_spacing.Add( new RCScheduleDaySpacing(op.InnerXml));

                if (op.Name == "friday_day_spacing")
                    this.friday_day_spacing.Add(new RCScheduleDaySpacing(op.InnerXml));

                if (op.Name == "preholiday_day_spacing")
                    this.preholiday_day_spacing.Add(new RCScheduleDaySpacing(op.InnerXml));

            }
        }

        public string pack_to_xml()
        {
            string op = "<RCSchedule>\r\n";

            op += xml_utils.bool_to_xml_str(this.use_month, "use_month");
            op += xml_utils.bool_to_xml_str(this.use_days,  "use_days");
            op += xml_utils.bool_to_xml_str(this.use_work_cal,  "use_work_cal");
            op += xml_utils.bool_to_xml_str(this.use_first_work_day, "use_first_work_day");

            for (int i0 = 0; i0 < this.month_days.Count; i0++)
            {
                op += "<month_days>";
                op += this.month_days[i0].ToString();
                op += "</month_days>\r\n";
            }

            for (int i0 = 0; i0 < this.week_days.Count; i0++)
            {
                op += "<week_days>";
                op += this.week_days[i0].ToString();
                op += "</week_days>\r\n";
            }

            for (int i0 = 0; i0 < this.day_hh.Count; i0++)
            {
                op += "<day_hh_day_mm>";
                // D2 gives exactly five characters for values 0 to 99, which is the length the
                // parser requires.
                op += this.day_hh[i0].ToString("D2");
                op += ":";
                op += this.day_mm[i0].ToString("D2");
                op += "</day_hh_day_mm>\r\n";
            }

            for (int k = 0; k < this.normal_day_spacing.Count; k++)
            {
                op += "<normal_day_spacing>";
                op += this.normal_day_spacing[k].pack_to_xml();
                op += "</normal_day_spacing>";
            }

            for (int k = 0; k < this.friday_day_spacing.Count; k++)
            {
                op += "<friday_day_spacing>";
                op += this.friday_day_spacing[k].pack_to_xml();
                op += "</friday_day_spacing>";
            }

            for (int k = 0; k < this.preholiday_day_spacing.Count; k++)
            {
                op += "<preholiday_day_spacing>";
                op += this.preholiday_day_spacing[k].pack_to_xml();
                op += "</preholiday_day_spacing>";
            }

            op += "</RCSchedule>\r\n";

            return op;
        }

        /// <summary>
        /// Returns true only when both tests pass. all_str is filled only when the time test
        /// matched a single trigger time, in the form yyyy-MM-dd.HH:MM, and _is_single_call is true
        /// only in that case.
        /// </summary>
        public bool is_actual(out string all_str, 
                              RCWorkCalendar work_cal,
                              out bool _is_single_call)
        {
            _is_single_call = false;

            all_str = "";
            string dt_time_str = "";
            string tm_time_str = "";

            if (this.is_actual_to_date(out dt_time_str, work_cal) == true)
            {
                if (this.is_actual_to_time(out tm_time_str, work_cal, out _is_single_call) == true)
                {
                    if (tm_time_str != "")
                        all_str = dt_time_str + "." + tm_time_str;
                    return true;
                }
            }

            return false;
        }

        protected bool is_actual_to_date(out string date_str, RCWorkCalendar work_cal)
        {
            date_str = "";

            // Work-calendar mode rejects holidays and ignores the week-day and month-day lists.
            // work_cal must be non-null here.
            if (this.use_work_cal == true)
            {
                if (work_cal.is_holiday(DateTime.Now) == true)
                    return false;


                date_str = DateTime.Now.ToString("yyyy-MM-dd");
                return true;
            }

            // With no date filter, every day passes.
            if (this.use_days == false && this.use_month == false)
            {
                date_str = DateTime.Now.ToString("yyyy-MM-dd");
                return true;
            }

            if (this.use_days == true)
            {
                for (int i0 = 0; i0 < this.week_days.Count; i0++)
                {
                    // Defaults to Monday, so numbers outside 1 to 7 match Mondays.
                    DayOfWeek dow = DayOfWeek.Monday;

                    if (this.week_days[i0] == 1) dow = DayOfWeek.Monday;
                    if (this.week_days[i0] == 2) dow = DayOfWeek.Tuesday;
                    if (this.week_days[i0] == 3) dow = DayOfWeek.Wednesday;
                    if (this.week_days[i0] == 4) dow = DayOfWeek.Thursday;
                    if (this.week_days[i0] == 5) dow = DayOfWeek.Friday;
                    if (this.week_days[i0] == 6) dow = DayOfWeek.Saturday;
                    if (this.week_days[i0] == 7) dow = DayOfWeek.Sunday;

                    if (dow == DateTime.Now.DayOfWeek)
                    {
                        date_str = DateTime.Now.ToString("yyyy-MM-dd");
                        return true;
                    }
                }

                return false;
            }

            if (this.use_month == true)
            {
                for (int i0 = 0; i0 < this.month_days.Count; i0++)
                    if (this.month_days[i0] == DateTime.Now.Day)
                    {
                        date_str = DateTime.Now.ToString("yyyy-MM-dd");
                        return true;
                    }

                return false;
            }

            date_str = DateTime.Now.ToString("yyyy-MM-dd");
            return true;
        }

        protected bool is_actual_to_time(out string time_str, RCWorkCalendar work_cal, out bool _is_single_call)
        {
            _is_single_call = false;
            time_str = "";
            bool res = false;

            // With no time settings at all, any time passes and time_str stays empty.
            if (this.day_hh.Count == 0 && this.day_mm.Count == 0 && this.normal_day_spacing.Count == 0 && this.friday_day_spacing.Count == 0 && this.preholiday_day_spacing.Count == 0)
                return true;

            // Pre-holiday takes precedence over Friday, and Saturday and Sunday fall back to the
            // normal list. An empty chosen list gives false, and work_cal must be non-null here.
            if (this.normal_day_spacing.Count > 0)
            {
                List<RCScheduleDaySpacing> schedule = null;
                if (work_cal.is_preholiday(DateTime.Now) == true)
                    schedule = this.preholiday_day_spacing;
                else
                {
                    DateTime t = DateTime.Now;
                    t = t.Date;

                    if (t.DayOfWeek == DayOfWeek.Friday)
                        schedule = this.friday_day_spacing;
                    else
                        schedule = this.normal_day_spacing;
                }

                // A single matching interval is enough.
                for (int i = 0; i < schedule.Count; i++)
                {
                    if (schedule[i].is_active_time(DateTime.Now) == true)
                    {
                        res = true;
                        break;
                    }
                }

                return res;
            }

            // Picks the latest trigger time at or before now. With triggers 08:00, 12:00 and 17:00
            // and the time 13:10, index 1 (12:00) wins and time_str is "12:00". Before 08:00 the
            // result is false. The string stays the same until the next trigger passes.
            if (this.day_hh.Count > 0)
            {
                if (this.day_hh.Count != this.day_mm.Count)
                    throw new RexBaseException("Внутренняя ошибка структуры RCShedule - несовпадение длин массивов!", true, false);

                List<DateTime> tm = new List<DateTime>();
                int last_cfind = -1;

                for (int i0 = 0; i0 < this.day_hh.Count; i0++)
                {
                    tm.Add(DateTime.Now.Date);
                    tm[i0] = tm[i0].Add(new TimeSpan(this.day_hh[i0], this.day_mm[i0], 0));

                    if (DateTime.Now >= tm[i0] && (last_cfind < 0 || tm[i0] > tm[last_cfind]))
                        last_cfind = i0;
                }

                if (last_cfind < 0)
                    res = false;
                else
                {
                    res = true;
                    _is_single_call = true;
                    time_str = string.Format("{0:D2}:{1:D2}", this.day_hh[last_cfind], this.day_mm[last_cfind]);
                }
            }

            return res;
        }

        /// <summary>
        /// Intervals and single trigger times cannot be combined. If any interval list is set, all
        /// three must be set, and each list must contain only direct or only inverted intervals.
        /// </summary>
        public bool check_valid(out string err_st)
        {
            err_st = "";

            if (this.normal_day_spacing.Count != 0 || this.preholiday_day_spacing.Count != 0 || this.friday_day_spacing.Count != 0)
            {
                if (this.day_hh.Count > 0)
                {
                    err_st = "Нельзя одновременно задать интервалы выполнения правил и разовые времена срабатывания!";
                    return false;
                }

                if (this.normal_day_spacing.Count == 0 || this.friday_day_spacing.Count == 0 || this.preholiday_day_spacing.Count == 0)
                {
                    err_st = "Все 3 типа рабочих дней расписания должны быть заданы!";
                    return false;
                }

                for (int i = 1; i < this.normal_day_spacing.Count; i++)
                    if (this.normal_day_spacing[i].get_is_inverted != this.normal_day_spacing[i - 1].get_is_inverted)
                        err_st = "В рамках одного типа рабочего дня должны быть либо только прямые либо только обратные интервалы";

                for (int i = 1; i < this.friday_day_spacing.Count; i++)
                    if (this.friday_day_spacing[i].get_is_inverted != this.friday_day_spacing[i - 1].get_is_inverted)
                        err_st = "В рамках одного типа рабочего дня должны быть либо только прямые либо только обратные интервалы";

                for (int i = 1; i < this.preholiday_day_spacing.Count; i++)
                    if (this.preholiday_day_spacing[i].get_is_inverted != this.preholiday_day_spacing[i - 1].get_is_inverted)
                        err_st = "В рамках одного типа рабочего дня должны быть либо только прямые либо только обратные интервалы";

                if (err_st != "")
                    return false;
            }

            return true;
        }

        public bool get_use_days   => this.use_days;
        public bool get_use_month  => this.use_month;
        public bool get_use_work_cal => this.use_work_cal;

        /// <summary>
        /// Each of the three setters turns on its own mode and turns off the other two.
        /// </summary>
        public void set_use_days()
        {
            this.use_month = false;
            this.use_work_cal = false;
            this.use_days = true;
        }

        public void set_use_month()
        {
            this.use_month = true;
            this.use_work_cal = false;
            this.use_days = false;
        }


        public void set_use_work_cal()
        {
            this.use_month = false;
            this.use_work_cal = true;
            this.use_days = false;
        }


    }

}
