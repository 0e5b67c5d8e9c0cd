/*
 * Keeps a form's reporting calendar and turns it into report dates, deadlines and notification
 * records. The settings are a periodicity, the report days, a day count, how that count is made
 * and where it starts, and an optional space-separated list of dd.MM tokens that override
 * individual deadlines. The settings are written to an XML element by pack_to_xml and read back by
 * the constructors and read_from_db_str, and check validates them. get_dates_patterns expands them
 * into parallel lists of report dates and deadlines around the current year, calling
 * calculate_margin_date_from_otch_date for each deadline. The need_notify methods and
 * get_missed_data filter those pairs by time windows, look up s_files rows for each report date,
 * and append an RCFormNotifyInfo when no row carries this periodicity.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.Xml;


namespace ixvobex
{
	public class RCFormTagCalendarInfo
	{
		/// <summary>
		/// Values 0 to 7 are consecutive, so check can compare them by order. SUT, UNREG and
		/// ON_DEMAND have fixed codes 90, 91 and 100. These ints are written to XML and compared
		/// with s_files.per_id, so renumbering any value changes how stored data is read.
		/// </summary>
		public enum EnFormCircle
		{
			FORM_CIRCLE_5D = 0,
			FORM_CIRCLE_WEEK,
			FORM_CIRCLE_DEC,
			FORM_CIRCLE_2M,
			FORM_CIRCLE_MONTH,
			FORM_CIRCLE_QUOTER,
			FORM_CIRCLE_H_YEAR,
			FORM_CIRCLE_YEAR,

			FORM_CIRCLE_SUT = 90,
			FORM_CIRCLE_UNREG = 91,

			FORM_ON_DEMAND = 100,
		};

		/// <summary>
		/// WORK_ONLY advances through the work calendar one step per day, ASTRONOMICAL adds one
		/// calendar day per step, and IMPACT treats margin_after_days as a day of the month rather
		/// than a count.
		/// </summary>
		public enum EnFormMarginCountDaysTp
		{
			FORM_CNT_DAYS_WORK_ONLY = 0,
			FORM_CNT_DAYS_ASTRONOMICAL,
			FORM_CNT_DAYS_IMPACT
		};
		/// <summary>
		/// AFTER_OTCH_DAY counts from the report date itself, and AFTER_OTCH_PER starts one day
		/// earlier. The 1MONTH and 2MONTH values first move to the 1st of the next month, or of the
		/// month after that.
		/// </summary>
		public enum EnFormMarginPeriodTp
		{
			FORM_MARG_PER_AFTER_OTCH_DAY = 0,
			FORM_MARG_PER_AFTER_OTCH_PER,
			FORM_MARG_PER_AFTER_1MONTH,
			FORM_MARG_PER_AFTER_2MONTH
		};

		/// <summary>
		/// Defaults match set_f_circle(FORM_CIRCLE_MONTH): a monthly form with a single report day
		/// 1, a count of 5 work days (count_days_type defaults to 0) and counting after the period.
		/// </summary>
		protected EnFormCircle f_circle = EnFormCircle.FORM_CIRCLE_MONTH;
		protected short margin_after_days = 5;
		/// <summary>
		/// Days of the month on which a report date falls. For quarterly, half-yearly and yearly
		/// forms, a first value of -1 makes get_dates_patterns use the last day of the preceding
		/// month.
		/// </summary>
		protected Int32[] othch_days = new Int32[] { 1 };
		protected EnFormMarginCountDaysTp count_days_type;
		protected EnFormMarginPeriodTp margin_period_type = EnFormMarginPeriodTp.FORM_MARG_PER_AFTER_OTCH_PER;
		protected bool margin_impact_flag;
		/// <summary>
		/// Space-separated dd.MM tokens. Token k replaces the computed deadline of the pair whose
		/// ordinal number is k; see calculate_margin_date_from_otch_date.
		/// </summary>
		protected String NY_dates = "";

		/// <summary>
		/// Only the eight regular periodicities 0 to 7 are returned; SUT, UNREG and ON_DEMAND are
		/// left out.
		/// </summary>
		public static EnFormCircle[] get_all_circle_types()
		{
			return new EnFormCircle[]{EnFormCircle.FORM_CIRCLE_5D
				,EnFormCircle.FORM_CIRCLE_WEEK
				,EnFormCircle.FORM_CIRCLE_DEC
				,EnFormCircle.FORM_CIRCLE_2M
				,EnFormCircle.FORM_CIRCLE_MONTH
				,EnFormCircle.FORM_CIRCLE_QUOTER
				,EnFormCircle.FORM_CIRCLE_H_YEAR
				,EnFormCircle.FORM_CIRCLE_YEAR};
		}
		/// <summary>
		/// The ONCE text embeds days_before. Any other notify type gives an empty string.
		/// </summary>
		public static String ENotifyFormTypeToStr(ENotifyFormType nft,int days_before)
		{
			if (nft == ENotifyFormType.FORM_NOT_TYPE_ONCE)
				{ return "Первичное напоминание за "+days_before.ToString()+"-дней до сдачи"; }
			if (nft == ENotifyFormType.FORM_NOT_TYPE_REPEAT)
				{ return "Периодическое напоминание до сдачи"; }
			return "";
		}

		/// <summary>
		/// Matches by comparing with the display texts from EnFormMarginCountDaysTpToStr, so
		/// editing those texts changes which stored strings parse. Text that matches nothing falls
		/// back to WORK_ONLY.
		/// </summary>
		public static EnFormMarginCountDaysTp StrToEnFormMarginCountDaysTp(String st)
		{
			if (st == RCFormTagCalendarInfo.EnFormMarginCountDaysTpToStr(EnFormMarginCountDaysTp.FORM_CNT_DAYS_WORK_ONLY))
				{ return EnFormMarginCountDaysTp.FORM_CNT_DAYS_WORK_ONLY; }
			if (st == RCFormTagCalendarInfo.EnFormMarginCountDaysTpToStr(EnFormMarginCountDaysTp.FORM_CNT_DAYS_IMPACT))
				{ return EnFormMarginCountDaysTp.FORM_CNT_DAYS_IMPACT; }
			if (st == RCFormTagCalendarInfo.EnFormMarginCountDaysTpToStr(EnFormMarginCountDaysTp.FORM_CNT_DAYS_ASTRONOMICAL))
				{ return EnFormMarginCountDaysTp.FORM_CNT_DAYS_ASTRONOMICAL; }
			return EnFormMarginCountDaysTp.FORM_CNT_DAYS_WORK_ONLY;
		}
		/// <summary>
		/// Works the same way as the count-type parser. Unmatched text falls back to
		/// AFTER_OTCH_PER, which is also the field default.
		/// </summary>
		public static EnFormMarginPeriodTp StrToEnFormMarginPeriodTp(String st)
		{
			if (st == RCFormTagCalendarInfo.EnFormMarginPeriodTpToStr(EnFormMarginPeriodTp.FORM_MARG_PER_AFTER_OTCH_DAY))
				{ return EnFormMarginPeriodTp.FORM_MARG_PER_AFTER_OTCH_DAY; }
			if (st == RCFormTagCalendarInfo.EnFormMarginPeriodTpToStr(EnFormMarginPeriodTp.FORM_MARG_PER_AFTER_OTCH_PER))
				{ return EnFormMarginPeriodTp.FORM_MARG_PER_AFTER_OTCH_PER; }
			if (st == RCFormTagCalendarInfo.EnFormMarginPeriodTpToStr(EnFormMarginPeriodTp.FORM_MARG_PER_AFTER_1MONTH))
				{ return EnFormMarginPeriodTp.FORM_MARG_PER_AFTER_1MONTH; }
			if (st == RCFormTagCalendarInfo.EnFormMarginPeriodTpToStr(EnFormMarginPeriodTp.FORM_MARG_PER_AFTER_2MONTH))
				{ return EnFormMarginPeriodTp.FORM_MARG_PER_AFTER_2MONTH; }
			return EnFormMarginPeriodTp.FORM_MARG_PER_AFTER_OTCH_PER;
		}

		/// <summary>
		/// Values outside the enum, such as an unknown int cast while reading XML, give an empty
		/// string.
		/// </summary>
		public static String EnFormMarginCountDaysTpToStr(EnFormMarginCountDaysTp _en)
		{
			if (_en == EnFormMarginCountDaysTp.FORM_CNT_DAYS_WORK_ONLY)
				{ return "рабочих дней"; }
			if (_en == EnFormMarginCountDaysTp.FORM_CNT_DAYS_ASTRONOMICAL)
				{ return "календарных дней"; }
			if (_en == EnFormMarginCountDaysTp.FORM_CNT_DAYS_IMPACT)
				{ return "число месяца"; }
			return "";
		}
		/// <summary>
		/// Each branch returns a distinct text, because StrToEnFormMarginPeriodTp depends on exact
		/// equality with these strings.
		/// </summary>
		public static String EnFormMarginPeriodTpToStr(EnFormMarginPeriodTp _en)
		{
			if (_en == EnFormMarginPeriodTp.FORM_MARG_PER_AFTER_OTCH_DAY)
				{ return "следующих за отчетным днем (датой)"; }
			if (_en == EnFormMarginPeriodTp.FORM_MARG_PER_AFTER_OTCH_PER)
				{ return "следущих за отчетным периодом"; }
			if (_en == EnFormMarginPeriodTp.FORM_MARG_PER_AFTER_1MONTH)
				{ return "второго месяца, след. за отч. периодом"; }
			if (_en == EnFormMarginPeriodTp.FORM_MARG_PER_AFTER_2MONTH)
				{ return "третьего месяца, след. за отч. периодом"; }
			return "";
		}

		/// <summary>
		/// Inverse of EnFormCircleToStr, found by exact comparison with each display text. Anything
		/// unmatched becomes FORM_CIRCLE_MONTH.
		/// </summary>
		public static EnFormCircle StrToEnFormCircle(String st)
		{
			if (st == RCFormTagCalendarInfo.EnFormCircleToStr(EnFormCircle.FORM_CIRCLE_2M))
				{ return EnFormCircle.FORM_CIRCLE_2M; }
			if (st == RCFormTagCalendarInfo.EnFormCircleToStr(EnFormCircle.FORM_CIRCLE_5D))
				{ return EnFormCircle.FORM_CIRCLE_5D; }
			if (st == RCFormTagCalendarInfo.EnFormCircleToStr(EnFormCircle.FORM_CIRCLE_DEC))
				{ return EnFormCircle.FORM_CIRCLE_DEC; }
			if (st == RCFormTagCalendarInfo.EnFormCircleToStr(EnFormCircle.FORM_CIRCLE_H_YEAR))
				{ return EnFormCircle.FORM_CIRCLE_H_YEAR; }
			if (st == RCFormTagCalendarInfo.EnFormCircleToStr(EnFormCircle.FORM_CIRCLE_MONTH))
				{ return EnFormCircle.FORM_CIRCLE_MONTH; }
			if (st == RCFormTagCalendarInfo.EnFormCircleToStr(EnFormCircle.FORM_CIRCLE_QUOTER))
				{ return EnFormCircle.FORM_CIRCLE_QUOTER; }
			if (st == RCFormTagCalendarInfo.EnFormCircleToStr(EnFormCircle.FORM_CIRCLE_WEEK))
				{ return EnFormCircle.FORM_CIRCLE_WEEK; }
			if (st == RCFormTagCalendarInfo.EnFormCircleToStr(EnFormCircle.FORM_CIRCLE_YEAR))
				{ return EnFormCircle.FORM_CIRCLE_YEAR; }
			if (st == RCFormTagCalendarInfo.EnFormCircleToStr(EnFormCircle.FORM_CIRCLE_SUT))
				{ return EnFormCircle.FORM_CIRCLE_SUT; }
			if (st == RCFormTagCalendarInfo.EnFormCircleToStr(EnFormCircle.FORM_CIRCLE_UNREG))
				{ return EnFormCircle.FORM_CIRCLE_UNREG; }
			if (st == RCFormTagCalendarInfo.EnFormCircleToStr(EnFormCircle.FORM_ON_DEMAND))
				{ return EnFormCircle.FORM_ON_DEMAND; }
			return EnFormCircle.FORM_CIRCLE_MONTH;
		}
		/// <summary>
		/// The texts must stay distinct from each other for StrToEnFormCircle to round-trip.
		/// </summary>
		public static string EnFormCircleToStr(EnFormCircle _en)
		{
			if (_en == EnFormCircle.FORM_CIRCLE_5D)
				{ return "Пятидневная"; }
			if (_en == EnFormCircle.FORM_CIRCLE_WEEK)
				{ return "Недельная"; }
			if (_en == EnFormCircle.FORM_CIRCLE_DEC)
				{ return "Декадная"; }
			if (_en == EnFormCircle.FORM_CIRCLE_2M)
				{ return "2 р.в месяц"; }
			if (_en == EnFormCircle.FORM_CIRCLE_MONTH)
				{ return "Месячная"; }
			if (_en == EnFormCircle.FORM_CIRCLE_QUOTER)
				{ return "Квартальная"; }
			if (_en == EnFormCircle.FORM_CIRCLE_H_YEAR)
				{ return "Полугодовая"; }
			if (_en == EnFormCircle.FORM_CIRCLE_YEAR)
				{ return "Годовая"; }
			if (_en == EnFormCircle.FORM_CIRCLE_SUT)
				{ return "Суточная"; }
			if (_en == EnFormCircle.FORM_CIRCLE_UNREG)
				{ return "Нерегулярная"; }
			if (_en == EnFormCircle.FORM_ON_DEMAND)
				{ return "По требованию"; }
			return "";
		}


		/// <summary>
		/// Maps an official period name to the int code of an EnFormCircle value, or returns -1
		/// when nothing matches. The texts accepted here differ from the display texts; for
		/// example, the 2M name is spelled out in full.
		/// </summary>
		public static int StrOfficialPeriodToEnFormCircleInt(String st)
		{
			int find_per_id = -1;
			// Lower-casing and trimming let differences in case and surrounding spaces still
			// match.
			st = st.ToLower();
			st = st.Trim();
			if (st == "пятидневная")
				{find_per_id = 0;}
			if (st == "недельная")
				{find_per_id = 1;}
			if (st == "декадная")
				{find_per_id = 2;}
			if (st == "два раза в месяц")
				{find_per_id = 3;}
			if (st == "месячная")
				{find_per_id = 4;}
			if (st == "квартальная")
				{find_per_id = 5;}
			if (st == "полугодовая")
				{find_per_id = 6;}
			if (st == "годовая")
				{find_per_id = 7;}
			if (st == "суточная")
				{find_per_id = 90;}
			// This is a substring test, not an equality test, so any text containing this fragment
			// maps to 91. The checks are not chained with else, so later matches would overwrite
			// earlier ones.
			if (st.IndexOf("регуляр") > -1) //неРЕГУЛЯРная / нэрэгулярная
				{find_per_id = 91;}
			if (st == "по требованию")
				{find_per_id = 100;}
			return find_per_id;
		}
		/// <summary>
		/// Shared by all instances. MinValue means "not loaded yet", so the load query runs again
		/// on later calls while the option row stays missing or null. get_missed_data drops
		/// deadlines that fall before this date.
		/// </summary>
		public static DateTime initial_opt_work_date = DateTime.MinValue;




		/// <summary>
		/// Leaves every field at its initializer value.
		/// </summary>
		public RCFormTagCalendarInfo()
		{
		}

		/// <summary>
		/// Returns false at the first rule broken, with a user-facing message in err_msg. Token
		/// format is checked before the report-day count.
		/// </summary>
		public bool check(out String err_msg)
		{
			// Splits NY_dates on single spaces and skips empty runs, so "01.02  05.03" yields two
			// tokens. calculate_margin_date_from_otch_date uses the same tokenizer, so change both
			// together.
			List<String> NY_dates_list = new List<string>();
			if (NY_dates.Length > 0)
			{
				String wp = "";
				for (int i = 0; i < NY_dates.Length; i++)
				{
					if (NY_dates[i] != ' ')
					{
						wp += NY_dates[i].ToString();
					}
					else
					{
						if (wp != "")
						{
							NY_dates_list.Add(wp);
							wp = "";
						}
					}
				}
				if (wp!="")
				{
					NY_dates_list.Add(wp);
				}
				for (int i = 0; i < NY_dates_list.Count; i++)
				{
					wp = NY_dates_list[i];
					// Each token must be exactly five characters in dd.MM form. "05.02" passes,
					// while "5.02" fails the length test.
					if (wp.Length != 5)
					{
						err_msg = "Неправильный формат дат сдачи в начале года!";
						return false;
					}
					if (wp[2] != '.')
					{
						err_msg = "Неправильный формат дат сдачи в начале года!";
						return false;
					}
					int day=-1;
					int mon=-1;
					if (!Int32.TryParse(wp.Substring(0,2),out day))
					{
						err_msg = "Неправильный формат дат сдачи в начале года!";
						return false;
					}
					if (!Int32.TryParse(wp.Substring(3,2),out mon))
					{
						err_msg = "Неправильный формат дат сдачи в начале года!";
						return false;
					}
					// Day and month are range-checked independently: day 1–31 and month 1–8. The
					// day is not checked against the length of that month.
					if ( day<1 || day>31 || mon<1 || mon>8)
					{
						err_msg = "Неправильный формат дат сдачи в начале года!";
						return false;
					}
				}//end for
			}//endif
			err_msg = "";
			// err_msg is cleared here so that each successful path returns an empty message.
			int total = othch_days.Length;
			if (total == 0)
			{
				err_msg = "Необходимо назначить отчетные дни в календаре! (периодичность:"+EnFormCircleToStr(f_circle)+")"; 
				return false;
			}
			// The required counts are 6 for 5D, 3 for DEC and 2 for 2M. WEEK accepts any non-zero
			// count.
			if (f_circle == EnFormCircle.FORM_CIRCLE_5D && total != 6)
			{
				err_msg = "Для периодичности 'пятидневная' должно быть выставнлено 6 отчетных дней!"; 
				return false;
			}
			if (f_circle == EnFormCircle.FORM_CIRCLE_DEC && total != 3)
			{
				err_msg = "Для периодичности 'декадная' должно быть выставлено 3 отчетных дня!"; 
				return false;
			}
			if (f_circle == EnFormCircle.FORM_CIRCLE_2M && total != 2)
			{
				err_msg = "Для периодичности '2 раза в месяц' должно быть выставлено 2 отчетных дня!"; 
				return false;
			}
			// This is an ordinal comparison, so it also covers QUOTER, H_YEAR, YEAR and the codes
			// 90, 91 and 100. All of these may have exactly one report day.
			if (f_circle >= EnFormCircle.FORM_CIRCLE_MONTH && total > 1)
			{
				err_msg = "Для периодичности 'месячная' и реже допускается только один отчетный день!"; 
				return false;
			}
			return true;
		}


		/// <summary>
		/// Copies othch_days into a new array, so later edits to either instance's array do not
		/// reach the other. Sharing NY_dates is harmless because strings are immutable.
		/// </summary>
		public RCFormTagCalendarInfo(RCFormTagCalendarInfo _other)
		{
			f_circle = _other.f_circle;
			margin_after_days = _other.margin_after_days;
			othch_days = new Int32[_other.othch_days.Length];
			for (int i = 0; i < othch_days.Length; i++)
			{
				othch_days[i] = _other.othch_days[i];
			}
			count_days_type = _other.count_days_type;
			this.margin_period_type = _other.margin_period_type;
			this.margin_impact_flag = _other.margin_impact_flag;
			this.NY_dates = _other.NY_dates;
		}


		/// <summary>
		/// Создает экземпляр класса на основе XML строки.
		/// Используется для считывания данных типа p_circle и margin_days
		/// из таблицы s_files из базы данных!!!
		/// </summary>
		/// <param name="xml_st">XML строка, полученная из базы данных.</param>
		public RCFormTagCalendarInfo(String xml_st)
		{
			// An empty string leaves all defaults in place. Only the first RCFormTagCalendarInfo
			// element anywhere in the document is read.
			if (xml_st != "")
			{
				XmlDocument doc = new XmlDocument();
				System.IO.StringReader xml_string_reader = new System.IO.StringReader(xml_st);
				doc.Load(xml_string_reader);
				XmlNodeList root_list = doc.GetElementsByTagName("RCFormTagCalendarInfo");
				if (root_list == null) { return; }
				// When no such element exists, indexing returns null and the instance keeps its
				// defaults.
				XmlNode base_prop = root_list[0];
				if (base_prop == null) { return; }
				// f_circle and margin_days are required: if either is missing or is not an
				// integer, the constructor throws. The three attributes after them are optional
				// and keep their defaults when absent.
				f_circle = (EnFormCircle)Int32.Parse(base_prop.Attributes["f_circle"].Value);
				margin_after_days = Int16.Parse(base_prop.Attributes["margin_days"].Value);
				if (base_prop.Attributes["count_days_type"] != null)
					{ count_days_type = (EnFormMarginCountDaysTp)Int32.Parse(base_prop.Attributes["count_days_type"].Value); }
				if (base_prop.Attributes["margin_period_type"] != null)
					{ margin_period_type = (EnFormMarginPeriodTp)Int32.Parse(base_prop.Attributes["margin_period_type"].Value); }
				if (base_prop.Attributes["margin_impact_flag"] != null)
				{
					// Only a case-insensitive "true" sets the flag, which matches the "True" that
					// bool.ToString writes in pack_to_xml.
					if (base_prop.Attributes["margin_impact_flag"].Value.ToLower() == "true")
						{ margin_impact_flag = true; }
				}

				// Child nodes are cast to XmlElement. Every element whose name starts with
				// otch_day adds one day, in document order, and a later NY_dates element replaces
				// an earlier one.
				XmlElement elem = null;
				List<Int32> ff = new List<Int32>();
				for (int i = 0; i < base_prop.ChildNodes.Count; i++)
				{
					elem = (XmlElement)base_prop.ChildNodes[i];

					if (elem.Name.StartsWith("otch_day"))
						{ ff.Add(Int32.Parse(elem.InnerText)); }
					if (elem.Name == "NY_dates")
						{ NY_dates = elem.InnerText; }
				}
				// othch_days is replaced even when no otch_day children were found. The result is
				// then an empty array, which check rejects.
				othch_days = new int[ff.Count];
				for (int i = 0; i < othch_days.Length; i++)
				{
					othch_days[i] = ff[i];
				}
			}//if (xml_st!="")
		}


		/// <summary>
		/// Parses every RCFormTagCalendarInfo element in the string, at any depth, into its own
		/// instance, in document order. Returns null rather than an empty array when the string is
		/// empty or holds no such element.
		/// </summary>
		public static RCFormTagCalendarInfo[] read_from_db_str(String xml_st)
		{
			RCFormTagCalendarInfo[] ret_val = null;
			List<RCFormTagCalendarInfo> ret_list = new List<RCFormTagCalendarInfo>();

			if (xml_st != "")
			{
				XmlDocument doc = new XmlDocument();
				System.IO.StringReader xml_string_reader = new System.IO.StringReader(xml_st);
				doc.Load(xml_string_reader);
				XmlNodeList root_list = doc.GetElementsByTagName("RCFormTagCalendarInfo");
				if (root_list == null) { return null; }
				for (int i = 0; i < root_list.Count;i++ )
				{
					XmlNode base_prop = root_list[i];
					if (base_prop == null) { return null; }
					ret_list.Add(new RCFormTagCalendarInfo(base_prop));
				}//endfor
			}//if (xml_st!="")
			if (ret_list.Count == 0)
				{return null;}
			ret_val = new RCFormTagCalendarInfo[ret_list.Count];
			for (int u = 0; u < ret_val.Length;u++)
			{
				ret_val[u] = ret_list[u];
			}
			return ret_val;
		}//endf

		/// <summary>
		/// Applies exactly the same attribute and child parsing as the public string constructor,
		/// to a given node. Keep the two copies in step.
		/// </summary>
		private RCFormTagCalendarInfo(XmlNode base_prop)
		{
				f_circle = (EnFormCircle)Int32.Parse(base_prop.Attributes["f_circle"].Value);
				margin_after_days = Int16.Parse(base_prop.Attributes["margin_days"].Value);
				if (base_prop.Attributes["count_days_type"] != null)
					{ count_days_type = (EnFormMarginCountDaysTp)Int32.Parse(base_prop.Attributes["count_days_type"].Value); }
				if (base_prop.Attributes["margin_period_type"] != null)
					{ margin_period_type = (EnFormMarginPeriodTp)Int32.Parse(base_prop.Attributes["margin_period_type"].Value); }
				if (base_prop.Attributes["margin_impact_flag"] != null)
				{
					if (base_prop.Attributes["margin_impact_flag"].Value.ToLower() == "true")
						{ margin_impact_flag = true; }
				}

				XmlElement elem = null;
				List<Int32> ff = new List<Int32>();
				for (int i = 0; i < base_prop.ChildNodes.Count; i++)
				{
					elem = (XmlElement)base_prop.ChildNodes[i];

					if (elem.Name.StartsWith("otch_day"))
						{ ff.Add(Int32.Parse(elem.InnerText)); }
					if (elem.Name == "NY_dates")
						{ NY_dates = elem.InnerText; }
				}
				othch_days = new int[ff.Count];

				for (int i = 0; i < othch_days.Length; i++)
				{
					othch_days[i] = ff[i];
				}//endfor
		}


		/// <summary>
		/// Writes enums as ints and the flag as "True" or "False", with one otch_day element per
		/// report day. For the defaults the opening tag carries f_circle 4, margin_days 5,
		/// count_days_type 0, margin_period_type 1 and margin_impact_flag False, followed by
		/// &lt;otch_day&gt;1&lt;/otch_day&gt;. NY_dates is inserted as is, and only when it is
		/// non-empty.
		/// </summary>
		public String pack_to_xml()
		{
			String ret_val = "<RCFormTagCalendarInfo f_circle = \"" + ((int)f_circle).ToString()
				+ "\" margin_days=\"" + margin_after_days.ToString() + "\""
				+ " count_days_type = \"" + ((int)count_days_type).ToString() + "\""
				+ " margin_period_type=\"" + ((int)margin_period_type).ToString() + "\""
				+ " margin_impact_flag = \"" + this.margin_impact_flag.ToString() + "\""
				+ ">\r\n";
			for (int i = 0; i < othch_days.Length; i++)
			{
				ret_val += ("<otch_day>" + othch_days[i].ToString() + "</otch_day>\r\n");
			}
			if (NY_dates != "")
			{
				ret_val += "<NY_dates>"; ret_val += NY_dates; ret_val += "</NY_dates>";
			}
			ret_val += ("</RCFormTagCalendarInfo>");
			return ret_val;
		}


		/// <summary>
		/// Resets the report days to a default pattern whose count satisfies check for that
		/// periodicity; WEEK gets 1, 7, 14 and 21. For SUT, UNREG and ON_DEMAND the existing
		/// othch_days are left untouched.
		/// </summary>
		public void set_f_circle(EnFormCircle fc)
		{
			this.f_circle = fc;
			if (fc == EnFormCircle.FORM_CIRCLE_MONTH ||
				fc == EnFormCircle.FORM_CIRCLE_QUOTER ||
				fc == EnFormCircle.FORM_CIRCLE_H_YEAR ||
				fc == EnFormCircle.FORM_CIRCLE_YEAR)
			{
				othch_days = new int[1];
				othch_days[0] = 1;
			}
			else if (fc == EnFormCircle.FORM_CIRCLE_5D)
			{
				othch_days = new int[6];
				othch_days[0] = 1;
				othch_days[1] = 5;
				othch_days[2] = 10;
				othch_days[3] = 15;
				othch_days[4] = 20;
				othch_days[5] = 25;
			}
			else if (fc == EnFormCircle.FORM_CIRCLE_DEC)
			{
				othch_days = new int[3];
				othch_days[0] = 1;
				othch_days[1] = 11;
				othch_days[2] = 21;
			}
			else if (fc == EnFormCircle.FORM_CIRCLE_WEEK)
			{
				othch_days = new int[4];
				othch_days[0] = 1;
				othch_days[1] = 7;
				othch_days[2] = 14;
				othch_days[3] = 21;
			}
			else if (fc == EnFormCircle.FORM_CIRCLE_2M)
			{
				othch_days = new int[2];
				othch_days[0] = 1;
				othch_days[1] = 15;
			}
		}


		/// <summary>
		/// Рассчитывает дату наступления согласно календарю.
		/// Если count_days_type = EnFormMarginCountDaysTp.FORM_CNT_DAYS_IMPACT, то возвращает дату отсчета.
		/// Иначе вычисляет точную дату по календарю с учетом расчетных дней и отчетной даты.
		/// </summary>
		protected DateTime calculate_margin_date_from_otch_date(DateTime otch_date, int ord_num, RCWorkCalendar work_cal)
		{
			// An ord_num of -1 turns off the token override. Otherwise, if NY_dates has a token at
			// index ord_num, that token in otch_date's year at 12:00 becomes the deadline and
			// every other setting is ignored. For example, with "10.01 15.02", ord_num 1 and a
			// report date in 2024, the result is 2024-02-15 12:00.
			if (ord_num != -1)
			{
				if (NY_dates.Length > 0)
				{
					List<string> NY_dates_list = new List<string>();
					String wp = "";
					for (int i = 0; i < NY_dates.Length; i++)
					{
						if (NY_dates[i] != ' ')
						{
							wp += NY_dates[i].ToString();
						}
						else
						{
							if (wp != "")
							{
								NY_dates_list.Add(wp);
								wp = "";
							}
						}
					}
					if (wp != "")
					{
						NY_dates_list.Add(wp);
					}
					// An index beyond the token list falls through to the normal calculation.
					if (ord_num < NY_dates_list.Count)
					{
						return new DateTime(otch_date.Year
							, Int32.Parse(NY_dates_list[ord_num].Substring(3, 2))
							, Int32.Parse(NY_dates_list[ord_num].Substring(0, 2)), 12, 0, 0);
					}
				}//if (NY_dates.Length > 0)
			}//if (ord_num != -1)


			DateTime ret_val;
			ret_val = otch_date;
			int count = 0;
			// Moves to the 1st of the next month, or of the month after that for 2MONTH, keeping
			// the time of day. December rolls over into January of the next year: 2024-11-01 12:00
			// with 2MONTH becomes 2025-01-01 12:00.
			if (this.margin_period_type == EnFormMarginPeriodTp.FORM_MARG_PER_AFTER_1MONTH 
				|| this.margin_period_type == EnFormMarginPeriodTp.FORM_MARG_PER_AFTER_2MONTH)
			{
				if (ret_val.Month == 12)
					{ ret_val = new DateTime(ret_val.Year+1, 1, 1, ret_val.Hour, ret_val.Minute,ret_val.Second); }
				else
					{ ret_val = new DateTime(ret_val.Year, ret_val.Month + 1, 1, ret_val.Hour, ret_val.Minute, ret_val.Second); }

				if (this.margin_period_type == RCFormTagCalendarInfo.EnFormMarginPeriodTp.FORM_MARG_PER_AFTER_2MONTH)
				{
					if (ret_val.Month == 12)
						{ ret_val = new DateTime(ret_val.Year + 1, 1, 1, ret_val.Hour, ret_val.Minute, ret_val.Second); }
					else
						{ ret_val = new DateTime(ret_val.Year, ret_val.Month + 1, 1, ret_val.Hour, ret_val.Minute, ret_val.Second); }
				}//if (this.margin_period_type == RCFormTagCalendarInfo.EnFormMarginPeriodTp.FORM_MARG_PER_AFTER_2MONTH)
			}//if (this.margin_period_type == FORM_MARG_PER_AFTER_1MONTH  || this.margin_period_type == FORM_MARG_PER_AFTER_2MONTH)

			
			// IMPACT returns day margin_after_days of the possibly shifted month. With
			// margin_after_days 20 and a report date of 2024-03-01 under AFTER_OTCH_PER, the
			// deadline is 2024-03-20.
			if (this.count_days_type == EnFormMarginCountDaysTp.FORM_CNT_DAYS_IMPACT)
			{
				return new DateTime(ret_val.Year
					,ret_val.Month
					,margin_after_days
					,ret_val.Hour,ret_val.Minute,ret_val.Second);
			}

			// Stepping back one day makes the first step land on the start date itself. With
			// ASTRONOMICAL, a count of 5 and a report date of 2024-03-01, AFTER_OTCH_PER gives
			// 03-05 and AFTER_OTCH_DAY gives 03-06.
			if (this.margin_period_type != EnFormMarginPeriodTp.FORM_MARG_PER_AFTER_OTCH_DAY)
			{
				ret_val -= new TimeSpan(1, 0, 0, 0);
			}

			// One step per counted day. Under WORK_ONLY each step is whatever
			// work_cal.jump_2_next_work_day returns for the current date. A count of zero or less
			// returns the start date unchanged.
			while (count < this.margin_after_days)
			{
				if (this.count_days_type == EnFormMarginCountDaysTp.FORM_CNT_DAYS_WORK_ONLY)
				{
					ret_val = work_cal.jump_2_next_work_day(ret_val);
				}
				else 
				{
					ret_val += new TimeSpan(1, 0, 0, 0);
				}
				count++;
			}
			return ret_val;
		}



		/// <summary>
		/// Формирует массив дат фактических отчетных и дат наступления в этом периоде
		/// </summary>
		protected void get_dates_patterns(List<DateTime> otch_form_dates
			, List<DateTime> otch_form_margins
			, RCWorkCalendar work_cal)
		{
			// Appends to both lists in lockstep, so index i of otch_form_dates and of
			// otch_form_margins describe the same period. Callers pass empty lists and rely on
			// this pairing.
			DateTime now = DateTime.Now;

			//For FORM_CIRCLE_H_YEAR && FORM_CIRCLE_YEAR && FORM_CIRCLE_QUOTER
			if (f_circle == EnFormCircle.FORM_CIRCLE_H_YEAR 
				|| f_circle == EnFormCircle.FORM_CIRCLE_YEAR 
				|| f_circle == EnFormCircle.FORM_CIRCLE_QUOTER)
			{
				// Only the first report day is used. With -1, each report date is the day before
				// the 1st of the period's first month, while the deadline is still computed from
				// the 1st. For a yearly form in 2024, the report dates are 2022-12-31, 2023-12-31
				// and 2024-12-31.
				bool last_day_flag = false;
				int day = othch_days[0];
				if (day == -1)
				{
					last_day_flag = true;
					day = 1;
				}

				// Covers the previous, current and next year, so deadlines near the turn of the
				// year are always present.
				for (int i = now.Year - 1; i <= now.Year + 1; i++)
				{ 
					// Restarts the NY_dates index every year. Quarterly forms give January 0,
					// April 1, July 2 and October 3; half-yearly forms give January 0 and July 1.
					int per_num = 0;
					if (last_day_flag)
						{ otch_form_dates.Add((new DateTime(i, 1, day,12,0,0)-new TimeSpan(1,0,0,0))); }
					else
						{ otch_form_dates.Add(new DateTime(i, 1, day,12,0,0)); }

					otch_form_margins.Add(calculate_margin_date_from_otch_date(new DateTime(i, 1, day, 12,0,0), per_num++, work_cal));
					if (f_circle == EnFormCircle.FORM_CIRCLE_QUOTER)
					{
						
						if (last_day_flag)
						{ otch_form_dates.Add((new DateTime(i, 4, day,12,0,0)-new TimeSpan(1,0,0,0)) ); }
						else
						{
							otch_form_dates.Add(new DateTime(i, 4, day,12,0,0) );
						}
						otch_form_margins.Add(calculate_margin_date_from_otch_date(new DateTime(i, 4, day,12,0,0), per_num++, work_cal));
					}
					if (f_circle == EnFormCircle.FORM_CIRCLE_H_YEAR || f_circle == EnFormCircle.FORM_CIRCLE_QUOTER)
					{
						if (last_day_flag)
						{ otch_form_dates.Add(new DateTime(i, 7, day,12,0,0)-new TimeSpan(1,0,0,0)); }
						else
						{ otch_form_dates.Add(new DateTime(i, 7, day,12,0,0)); }
						otch_form_margins.Add(calculate_margin_date_from_otch_date(new DateTime(i, 7, day,12,0,0), per_num++, work_cal));
					}
					if (f_circle == EnFormCircle.FORM_CIRCLE_QUOTER)
					{
						if (last_day_flag)
						{ otch_form_dates.Add(new DateTime(i, 10, day,12,0,0)-new TimeSpan(1,0,0,0)); }
						else
						{ otch_form_dates.Add(new DateTime(i, 10, day,12,0,0)); }
						otch_form_margins.Add(calculate_margin_date_from_otch_date(new DateTime(i, 10, day,12,0,0), per_num++, work_cal));
					}
				}//for (int i = now.Year - 1; i <= now.Year + 1; i++)
				return;
			}//FORM_CIRCLE_H_YEAR || FORM_CIRCLE_YEAR || FORM_CIRCLE_QUOTER
			//месячные для 2 полугодий
			if (f_circle == EnFormCircle.FORM_CIRCLE_MONTH)
			{
				int now_y = now.Year;
				int maxtop_y = now.Year + 1;
				if (now.Month < 7)
				{
					now_y--;
					maxtop_y--;
				}
				for (int i = now_y; i <= maxtop_y; i++)
				{
					for (int j = 1; j <= 12; j++)
					{
						otch_form_dates.Add(new DateTime(i, j, this.othch_days[0],12,0,0));
						otch_form_margins.Add(calculate_margin_date_from_otch_date(new DateTime(i, j, this.othch_days[0],12,0,0), j-1, work_cal));
					}
				}
				return;
			}//месячная

			// Covers the remaining periodicities (5D, WEEK, DEC, 2M, SUT, UNREG and ON_DEMAND) by
			// using every report day of every month.
			int ord_num = 0;
			if (now.Month < 7)
			{
				// Before July, November and December of last year are added with ordinal -1, so
				// tokens never override them.
				for (int i = 11; i <= 12; i++)
				{
					for (int j = 0; j < this.othch_days.Length; j++)
					{
						otch_form_dates.Add(new DateTime(now.Year - 1, i, this.othch_days[j], 12, 0, 0));
						otch_form_margins.Add(calculate_margin_date_from_otch_date(otch_form_dates[otch_form_dates.Count-1], -1, work_cal));
					}
				}//for (int i = 11; i <= 12; i++)
			}//if (now.Month < 7)



			// The ordinal runs across all entries of the current year. For DEC with days 1, 11 and
			// 21, Jan 1 is 0, Jan 11 is 1, Jan 21 is 2 and Feb 1 is 3.
			ord_num = 0;
			for (int i = 1; i <= 12; i++)
			{
				for (int j = 0; j < this.othch_days.Length; j++)
				{
					otch_form_dates.Add(new DateTime(now.Year, i, this.othch_days[j],12,0,0));
					otch_form_margins.Add(calculate_margin_date_from_otch_date(otch_form_dates[otch_form_dates.Count - 1], ord_num++, work_cal));
				}
			}//for (int i = 1; i <= 12; i++)
			
			ord_num = 0;
			// From July on, January and February of next year are added, with the ordinal
			// restarting at 0.
			if (now.Month >= 7)
			{
				for (int i = 1; i <= 2; i++)
				{
					for (int j = 0; j < this.othch_days.Length; j++)
					{
						otch_form_dates.Add(new DateTime(now.Year + 1, i, othch_days[j],12,0,0));
						otch_form_margins.Add(calculate_margin_date_from_otch_date(otch_form_dates[otch_form_dates.Count - 1], ord_num++, work_cal));
					}
				}
			}//if (now.Month >= 7)
		}


		/// <summary>
		/// Функция считывает дату начала использования РСЭД, если ранее не считывалась.
		/// </summary>
		public static void check_and_load_initial_opt_work_date(PsDb db_conn)
		{
			// The MinValue sentinel limits the query to calls made before a value has been loaded.
			// The reader is closed once the single row has been inspected.
			if ( initial_opt_work_date == DateTime.MinValue)
			{
				NpgsqlDataReader rdr = null;
				db_conn.do_exec_query("SELECT * FROM s_options WHERE opt_id = "
					+ 50.ToString(), out rdr,true,true);
				if (rdr.Read())
				{
					if (rdr["opt_val"] != System.DBNull.Value)
					{
						initial_opt_work_date = sql_utils.str_to_date_time(rdr["opt_val"] as String);
					}
				}
				rdr.Close();
			}
		}


		/// <summary>
		/// Outside the hours 10:00 to 18:59 it returns true without adding anything. Otherwise it
		/// reports every period that is open now and not yet confirmed in s_files, as a REPEAT
		/// notification.
		/// </summary>
		public bool need_notify_type_2(PsDb db_conn, int tag_id
			, List<RCFormNotifyInfo> not_data, String fname, String fokud, RCWorkCalendar work_cal)
		{
			DateTime now = DateTime.Now;
			if (now.Hour < 10 || now.Hour > 18) { return true; }
			List<DateTime> otch_form_dates = new List<DateTime>();
			List<DateTime> otch_form_margins = new List<DateTime>();
			this.get_dates_patterns(otch_form_dates, otch_form_margins, work_cal);
			// Runs backwards so that RemoveAt does not shift entries not yet visited. Removing
			// from both lists at the same index keeps the pairs aligned.
			for (int i = otch_form_margins.Count - 1; i >= 0; i--)
			{
				// A pair is kept while its report date is today or earlier and its deadline plus
				// four hours has not passed. With a deadline of 03-05 12:00, a period that started
				// on 03-01 stays until 16:00 on 03-05.
				if (otch_form_dates[i].Date <= now.Date)
				{
					if (otch_form_margins[i].AddHours(4) >= now)
						{ continue; }
				}
				otch_form_margins.RemoveAt(i);
				otch_form_dates.RemoveAt(i);
			}
			for (int i = 0; i < otch_form_margins.Count; i++)
			{

				NpgsqlDataReader rdr = null;
				// Looks up s_files rows with this tag_id whose doc_date equals the report date.
				db_conn.do_exec_query("SELECT per_id FROM s_files WHERE tag_id=" + tag_id.ToString()
					+ " AND doc_date = " + sql_utils.DateTime_ToSqlDateTimeStr(otch_form_dates[i], true), out rdr, true, true);
				bool no_per = false;
				bool confirm_per = false;
				// A row whose per_id equals f_circle confirms the period and stops the scan. A
				// null per_id seen before such a row marks the result as only possible.
				while (rdr.Read())
				{
					if (rdr["per_id"] == DBNull.Value)
						{ no_per = true;		}
					else if (((int)rdr["per_id"]) == (int)this.f_circle)
					{
						confirm_per = true;
						break;
					}
				}//while (rdr.Read())
				rdr.Close();
				// With no rows at all, or only rows with other per_ids, the warning is
				// BEFORE_CALL; if a null per_id was seen, it is BEFORE_POSSIBLE_CALL.
				if (confirm_per == false)
				{
					RCFormNotifyInfo rfn = new RCFormNotifyInfo();
					if (no_per)
						{ rfn.warn_type = MpsoWarnType.MPSO_WARN_BEFORE_POSSIBLE_CALL; }
					else
						{ rfn.warn_type = MpsoWarnType.MPSO_WARN_BEFORE_CALL; }
					rfn.st_periodic_type = EnFormCircleToStr(this.f_circle);
					rfn._per_id = (int)this.f_circle;
					rfn.margin_date = otch_form_margins[i].ToShortDateString();
					rfn.otch_date = otch_form_dates[i].ToShortDateString();
					rfn._otch_date_raw = otch_form_dates[i];
					// Counts whole calendar days between today and the deadline date, so the
					// deadline day itself gives 0.
					TimeSpan t = otch_form_margins[i].Date - now.Date;
					rfn.days_left = t.Days;
					rfn._form_name = fname;
					rfn._form_okud = fokud;
					rfn.impact_time = this.margin_impact_flag;
					rfn.not_type = ENotifyFormType.FORM_NOT_TYPE_REPEAT;
					not_data.Add(rfn);
				}//if (confirm_per == false)
			}//for (int i = 0; i < otch_form_margins.Count; i++)
			return true;
		}



		/// <summary>
		/// Keeps deadlines from now up to notify_date and reports the unconfirmed ones as ONCE
		/// notifications. There is no hour or holiday gate here.
		/// </summary>
		public bool need_notify(PsDb db_conn, int tag_id, short days_notify, List<RCFormNotifyInfo> not_data
			, String fname, String fokud, bool window_mode, RCWorkCalendar work_cal)
		{
			DateTime now = DateTime.Now;
			DateTime notify_date = now.AddDays(days_notify);
			// In window mode the limit is midnight at the start of the day days_notify+1 days
			// ahead. At 2024-03-01 15:00 with days_notify 3, window mode allows deadlines up to
			// 03-05 00:00 and the other mode up to 03-04 17:00.
			if (window_mode)
				{ notify_date = now.AddDays(days_notify + 1).Date; }
			else
				{notify_date = notify_date.AddHours(2);}
			List<DateTime> otch_form_dates = new List<DateTime>();
			List<DateTime> otch_form_margins = new List<DateTime>();
			this.get_dates_patterns(otch_form_dates, otch_form_margins, work_cal);

			for (int i = otch_form_margins.Count - 1; i >= 0; i--)
			{
				if (otch_form_margins[i] < notify_date && otch_form_margins[i] >= now)
					{ continue; }
				otch_form_margins.RemoveAt(i);
				otch_form_dates.RemoveAt(i);
			}

			for (int i = 0; i < otch_form_margins.Count; i++)
			{

				NpgsqlDataReader rdr = null;
				db_conn.do_exec_query("SELECT per_id FROM s_files WHERE tag_id=" + tag_id.ToString()
					+ " AND doc_date = " + sql_utils.DateTime_ToSqlDateTimeStr(otch_form_dates[i],true), out rdr,true,true);
				bool no_per = false;
				bool confirm_per = false;
				while (rdr.Read())
				{
					if (rdr["per_id"] == DBNull.Value)
						{ no_per = true;		}
					else if (((int)rdr["per_id"]) == (int)this.f_circle)
					{
						confirm_per = true;
						break;
					}
				}//while (rdr.Read())
				rdr.Close();
				if (confirm_per == false)
				{
					RCFormNotifyInfo rfn = new RCFormNotifyInfo();
					if (no_per)
						{ rfn.warn_type = MpsoWarnType.MPSO_WARN_BEFORE_POSSIBLE_CALL; }
					else
						{ rfn.warn_type = MpsoWarnType.MPSO_WARN_BEFORE_CALL; }
					
					rfn.st_periodic_type = EnFormCircleToStr(this.f_circle);
					rfn._per_id = (int)this.f_circle;
					rfn.margin_date = otch_form_margins[i].ToShortDateString();
					rfn.otch_date = otch_form_dates[i].ToShortDateString();
					rfn._otch_date_raw = otch_form_dates[i];
					TimeSpan t = otch_form_margins[i].Date - now.Date;
					rfn.days_left = t.Days;
					rfn._form_name = fname;
					rfn._form_okud = fokud;
					rfn.impact_time = this.margin_impact_flag;
					rfn.not_type = ENotifyFormType.FORM_NOT_TYPE_ONCE;
					not_data.Add(rfn);
				}//if (confirm_per == false)
			}//for (int i = 0; i < otch_form_margins.Count; i++)
			return true;
		}

		/// <summary>
		/// Uses the same window as need_notify without window mode. It returns without adding
		/// anything when work_cal reports today as a holiday or the hour is outside 10 to 18, and
		/// marks its records REPEAT.
		/// </summary>
		public bool need_notify_type_3(PsDb db_conn, int tag_id, short days_notify, List<RCFormNotifyInfo> not_data
			, String fname, String fokud, RCWorkCalendar work_cal)
		{
			DateTime now = DateTime.Now;
			DateTime notify_date = now.AddDays(days_notify);
			if (work_cal.is_holiday(now)) { return true; }
			if (now.Hour < 10 || now.Hour > 18) { return true; }
			notify_date = notify_date.AddHours(2);
			List<DateTime> otch_form_dates = new List<DateTime>();
			List<DateTime> otch_form_margins = new List<DateTime>();
			this.get_dates_patterns(otch_form_dates, otch_form_margins, work_cal);

			for (int i = otch_form_margins.Count - 1; i >= 0; i--)
			{
				if (otch_form_margins[i] < notify_date && otch_form_margins[i] >= now)
					{ continue; }
				otch_form_margins.RemoveAt(i);
				otch_form_dates.RemoveAt(i);
			}

			for (int i = 0; i < otch_form_margins.Count; i++)
			{

				NpgsqlDataReader rdr = null;
				db_conn.do_exec_query("SELECT per_id FROM s_files WHERE tag_id=" + tag_id.ToString()
					+ " AND doc_date = " + sql_utils.DateTime_ToSqlDateTimeStr(otch_form_dates[i], true), out rdr, true, true);
				bool no_per = false;
				bool confirm_per = false;
				while (rdr.Read())
				{
					if (rdr["per_id"] == DBNull.Value)
						{ no_per = true; }
					else if (((int)rdr["per_id"]) == (int)f_circle)
					{
						confirm_per = true;
						break;
					}
				}//while (rdr.Read())
				rdr.Close();
				if (confirm_per == false)
				{
					RCFormNotifyInfo rfn = new RCFormNotifyInfo();
					if (no_per)
						{ rfn.warn_type = MpsoWarnType.MPSO_WARN_BEFORE_POSSIBLE_CALL; }
					else
						{ rfn.warn_type = MpsoWarnType.MPSO_WARN_BEFORE_CALL;}
					rfn.st_periodic_type = EnFormCircleToStr(this.f_circle);
					rfn._per_id = (int)this.f_circle;
					rfn.margin_date = otch_form_margins[i].ToShortDateString();
					rfn.otch_date = otch_form_dates[i].ToShortDateString();
					rfn._otch_date_raw = otch_form_dates[i];
					TimeSpan t = otch_form_margins[i].Date - now.Date;
					rfn.days_left = t.Days;
					rfn._form_name = fname;
					rfn._form_okud = fokud;
					rfn.impact_time = this.margin_impact_flag;
					rfn.not_type = ENotifyFormType.FORM_NOT_TYPE_REPEAT;

					not_data.Add(rfn);
				}//if (confirm_per == false)
			}//for (int i = 0; i < otch_form_margins.Count; i++)
			return true;
		}

		/// <summary>
		/// Reports past deadlines that are not confirmed in s_files, using ERROR warning types.
		/// initial_opt_work_date is loaded first because the filter below depends on it.
		/// </summary>
		public bool get_missed_data(PsDb db_conn, int tag_id
			, int depth_before, List<RCFormNotifyInfo> missed_data
			, String fname, String fokud, RCWorkCalendar work_cal)
		{
			check_and_load_initial_opt_work_date(db_conn);
			DateTime now = DateTime.Now;

			List<DateTime> otch_form_dates = new List<DateTime>();
			List<DateTime> otch_form_margins = new List<DateTime>();
			this.get_dates_patterns(otch_form_dates, otch_form_margins, work_cal);

			for (int i = otch_form_margins.Count - 1; i >= 0; i--)
			{
				// Drops deadlines still in the future and those whose date falls before the day of
				// initial_opt_work_date.
				if (now < otch_form_margins[i] || otch_form_margins[i].Date < initial_opt_work_date.Date)
				{
					otch_form_margins.RemoveAt(i);
					otch_form_dates.RemoveAt(i);
				}
			}

			List<DateTime> otch_ret = new List<DateTime>();
			List<DateTime> margin_ret = new List<DateTime>();

			// Walks from the newest deadline back and collects at most depth_before pairs whose
			// deadline lies fewer than 60 whole days in the past. Inserting at the front keeps
			// them in chronological order. A depth_before of zero or less collects nothing.
			for (int i = otch_form_margins.Count - 1; i >= 0; i--)
			{
				if (otch_ret.Count >= depth_before) { break; }
				TimeSpan t = now - otch_form_margins[i];
				if (t.Days < 60)
				{
					otch_ret.Insert(0, otch_form_dates[i]);
					margin_ret.Insert(0, otch_form_margins[i]);
				}
			}

			for (int i = 0; i < otch_ret.Count; i++)
			{
				NpgsqlDataReader rdr = null;
				db_conn.do_exec_query("SELECT per_id FROM s_files WHERE tag_id=" + tag_id.ToString()
					+ " AND doc_date = " + sql_utils.DateTime_ToSqlDateTimeStr(otch_ret[i], true), out rdr, true, true);
				bool no_per = false;
				bool confirm_per = false;
				while (rdr.Read())
				{
					if (rdr["per_id"] == DBNull.Value)
						{ no_per = true; }
					else if (((int)rdr["per_id"]) == (int)this.f_circle)
					{
						confirm_per = true;
						break;
					}
				}//while (rdr.Read())
				rdr.Close();
				
				if (confirm_per == false)
				{
					RCFormNotifyInfo rfn = new RCFormNotifyInfo();
					
					if (no_per)
						{ rfn.warn_type = MpsoWarnType.MPSO_WARN_BEFORE_POSSIBLE_ERROR; }
					else
						{ rfn.warn_type = MpsoWarnType.MPSO_WARN_BEFORE_ERROR; }

					rfn.st_periodic_type = EnFormCircleToStr(this.f_circle);
					rfn._per_id = (int)this.f_circle;
					rfn.margin_date = margin_ret[i].ToShortDateString();
					rfn.otch_date = otch_ret[i].ToShortDateString();
					rfn._otch_date_raw = otch_ret[i];
					// The time span is negative for a deadline that has passed, and Days truncates
					// toward zero, so a deadline 2.5 days overdue gives -2. not_type is left unset
					// here.
					TimeSpan t = margin_ret[i] - now;
					rfn.days_left = t.Days;
					rfn._form_name = fname;
					rfn._form_okud = fokud;
					rfn.impact_time = this.margin_impact_flag;
					missed_data.Add(rfn);
				}//if (confirm_per == false)
			}//for (int i = 0; i < otch_ret.Count; i++)
			return true;
		}


		public EnFormCircle get_f_circle() { return this.f_circle; }

		public Int16 get_margin_days() { return this.margin_after_days; }
		/// <summary>
		/// No range check is made. Under IMPACT this value is used as a day of the month.
		/// </summary>
		public void set_margin_days(Int16 _md) { this.margin_after_days = _md; }

		/// <summary>
		/// Returns the instance's own array, so a caller's edits change this instance.
		/// set_otch_days, by contrast, stores a copy.
		/// </summary>
		public Int32[] get_otch_days() { return this.othch_days; }
		public void set_otch_days(Int32[] od)
		{
			this.othch_days = new Int32[od.Length];
			Array.Copy(od, this.othch_days, od.Length);
		}
		public EnFormMarginCountDaysTp get_count_days_type() { return this.count_days_type; }
		public EnFormMarginPeriodTp get_margin_period_type() { return this.margin_period_type; }
		public bool get_margin_impact_flag() { return this.margin_impact_flag; }
		public string get_NY_dates() { return this.NY_dates; }

		/// <summary>
		/// Choosing IMPACT forces AFTER_OTCH_PER, so call this before set_margin_period_type if a
		/// different period type is wanted.
		/// </summary>
		public void set_count_days_type(EnFormMarginCountDaysTp _cdt)
		{ 
			this.count_days_type = _cdt;
			if (_cdt == EnFormMarginCountDaysTp.FORM_CNT_DAYS_IMPACT)
			{ margin_period_type = EnFormMarginPeriodTp.FORM_MARG_PER_AFTER_OTCH_PER; }
		}
		public void set_margin_period_type(EnFormMarginPeriodTp mtp) { this.margin_period_type = mtp; }
		public void set_margin_impact_flag(bool _fl) { this.margin_impact_flag = _fl; }
		/// <summary>
		/// Stored as given. The dd.MM token format is enforced only when check runs.
		/// </summary>
		public void set_NY_dates(String st) { this.NY_dates = st; }

	}//eof class
}
