/*
 * Represents a document-list filter that is one of three kinds: a built-in named filter, a filter
 * for a single creation date, or a user filter made of RCConditionItem conditions. Each kind is
 * turned into an SQL predicate. The string constructor treats a bare recognised built-in name as a
 * system filter and otherwise parses RCFnsUserFilter XML, which pack_to_xml produces.
 * get_sql_predicat handles system filters first through get_system_sql_predicat, then a fixed
 * date, and only then the conditions, which it groups into runs of equal type. get_filter_cat
 * reports OR_CAT_FNS_DATE for any date filter and otherwise the category that _construct_from_name
 * chose from the name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Xml;
using System.IO;


namespace ixvobex
{
	public class RCFnsUserFilter 
	{
		/// <summary>
		/// Category codes are assigned in _construct_from_name. Two of them also appear as literal
		/// values inside SQL predicates.
		/// </summary>
		public const int OR_CAT_440_IN_PG_GROUP = 10;
		public const int OR_CAT_440_IN_NO_ANSW = 11;
		public const int OR_CAT_440_OUT_BAD_QVIT = 12;
		public const int OR_CAT_311_OUT_BAD_QVIT = 13;

		public const int OR_CAT_440_SMEV = 15;

		//обозначение фильтра Дата для корневого Менеджера входящих и корневого Менеджера исходящих ДОК
		public const int OR_CAT_FNS_DATE = 99;

		// Стандартные фильтры в Диспетчере входящих п440
		public const string FNS_FILTER_DEF_TODAY = "за сегодня";
		/// <summary>
		/// Filters are recognised by exact string equality with these texts, both in
		/// system_filters_names and in the predicate table. Changing a text therefore changes which
		/// stored names are treated as built-in.
		/// </summary>
		public const string FNS_FILTER_DEF_WEEK = "за неделю";
		public const string FNS_FILTER_DEF_MONTH = "за месяц";

		public const string FNS_FILTER_DEF_440_IN_PB1_NEG = "PB1 отриц";
		public const string FNS_FILTER_DEF_440_IN_PB2 = "PB2 подтвержд";
		public const string FNS_FILTER_DEF_440_IN_NO_PB = "без PB1(2)";
		public const string FNS_FILTER_DEF_440_IN_NO_ANSW = "без ответа банка";

		//Станд. фильтры в СМЭВ-Входящие
		public const string FNS_FILTER_DEF_440_SMEV = "через СМЭВ";
		public const string FNS_FILTER_DEF_440_SVK = "440П-СВК";

		public const string FNS_FILTER_DEF_440_SMEV_ENS_403 = "ЕНС 4.0.3";
		public const string FNS_FILTER_DEF_440_SMEV_6952 = "6952-у"; 

		//Станд. фильтры в Диспетчере исходящих п440
		public const string FNS_FILTER_DEF_440_OUT_IZVT_NEG = "IZVTUB отр.";
		public const string FNS_FILTER_DEF_440_OUT_KWTF_NEG = "KWTFCB отр.";
		public const string FNS_FILTER_DEF_440_OUT_KWTF_MIS = "Без кв.KWTFCB";
		public const string FNS_FILTER_DEF_440_OUT_REPEATED = "Повтор/Исправл.";

		//Станд. фильтры в Диспетчере исходящих п311
		public const string FNS_FILTER_DEF_311_OUT_UV_NEG = "Ув ТУ-не принят";
		public const string FNS_FILTER_DEF_311_OUT_FNS_WARN = "ФНС-прин.с ош.";
		public const string FNS_FILTER_DEF_311_OUT_FNS_NEG = "ФНС-не принят";
		public const string FNS_FILTER_DEF_311_OUT_PFR_COR = "ПФР-не принят.";
		public const string FNS_FILTER_DEF_311_OUT_FSS_COR = "СФР-не принят.";
		public const string FNS_FILTER_DEF_311_OUT_KVT_MISSED = "Без квитанций";

		public const string FNS_FILTER_DEF_311_OUT_CORRECTION = "Корректирующие";
		public const string FNS_FILTER_DEF_311_OUT_CANCELLED = "Отменяющие";

		/// <summary>
		/// Set true only by _construct_from_name. The XML and date constructors leave it false, so
		/// those filters build predicates from conditions or from the date.
		/// </summary>
		protected bool is_system_filter;
		/// <summary>
		/// Stays 0 unless _construct_from_name finds the name in one of its groups.
		/// </summary>
		protected int filter_category;

		#region Предикаты стандартных фильтров
		/// <summary>
		/// Checks filter_name against the known names in order and returns the first matching SQL
		/// fragment. An unrecognised name falls through to "true", which matches every row. The
		/// masks are tested with a bitwise AND on proc_status.
		/// </summary>
		protected string get_system_sql_predicat(EDocIOType io_type)
		{
			// Upper bound appended to the today, week and month predicates, so rows whose
			// dt_create date is later than today are excluded.
			string add_date_predicat = " AND DATE( dt_create ) <= " + sql_utils.DateTime_ToSqlDateStr(DateTime.Now, true);

			UInt32 id_wo_pbar = 130560u;

			UInt32 id_wo_kwtf = 3584u;

			UInt32 id_no_pb = 90112u;
			UInt32 id_has_ans = 131072u;

			// Midnight of today, used as the lower bound below.
			DateTime dt_now = new DateTime(DateTime.Now.Year,DateTime.Now.Month,DateTime.Now.Day);

			// Matches rows whose doc_internal_type equals the OR_CAT_311_OUT_BAD_QVIT code and
			// whose proc_status has none of the id_no_pb bits set.
			if (filter_name == FNS_FILTER_DEF_440_IN_NO_PB)
			{
				return "( doc_internal_type = " + OR_CAT_311_OUT_BAD_QVIT.ToString()
					+ " AND (proc_status & " + id_no_pb.ToString()
					+ ")=0"
					 +" )";
			}

			if (filter_name == FNS_FILTER_DEF_440_IN_NO_ANSW)
			{
				return "( doc_internal_type = " + OR_CAT_311_OUT_BAD_QVIT.ToString()
					+ " AND (proc_status & " + id_has_ans.ToString()
					+ ")=0"
					+" )";
			}

			// ILIKE is PostgreSQL's case-insensitive LIKE, and each '_' matches exactly one
			// character. For incoming documents this name matches by file-name pattern; for
			// outgoing ones it matches by smev_flow_type instead. For any other io_type it reaches
			// the final "true".
			if (filter_name == FNS_FILTER_DEF_440_SMEV_ENS_403 && io_type == EDocIOType.DOC_IN)
			{
				return "(tr_short_name ILIKE 'uns________________%.zip' )";
			}

			if (filter_name == FNS_FILTER_DEF_440_SMEV_6952 && io_type == EDocIOType.DOC_IN)
			{
				// This pattern has no '%', so the file name must have exactly this length.
				return "(tr_short_name ILIKE 'fns1_______________________.zip' OR tr_short_name ILIKE 'fns2_______________________.zip' )";
			}

			if (filter_name == FNS_FILTER_DEF_440_SMEV_ENS_403 && io_type == EDocIOType.DOC_OUT)
			{
				return "( smev_flow_type =" + ((int)(EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403)).ToString() + " )";
			}

			if (filter_name == FNS_FILTER_DEF_440_SMEV_6952 && io_type == EDocIOType.DOC_OUT)
			{
				return "( smev_flow_type =" + ((int)(EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY)).ToString() + " )";
			}

			if (filter_name == FNS_FILTER_DEF_440_SMEV)
			{
				return "( is_smev )";
			}

			if (filter_name == FNS_FILTER_DEF_440_SVK)
			{
				return "( NOT is_smev )";
			}

			// The constant predicate "false" makes these filters match no rows.
			if (filter_name == FNS_FILTER_DEF_311_OUT_CORRECTION || filter_name == FNS_FILTER_DEF_311_OUT_CANCELLED || filter_name == FNS_FILTER_DEF_440_OUT_REPEATED)
			{
				return "false";
			}

			// Requires every id_wo_kwtf bit to be clear and excludes rows whose doc_internal_type
			// is the OR_CAT_440_SMEV code.
			if (filter_name == FNS_FILTER_DEF_440_OUT_KWTF_MIS)
			{
				return "(" +
						"( proc_status & " + id_wo_kwtf.ToString() + ") = 0 " 
						+ " AND doc_internal_type <> " + OR_CAT_440_SMEV
						+ ")";
			}

			if (filter_name == FNS_FILTER_DEF_311_OUT_KVT_MISSED)
			{
				return "( proc_status & " + id_wo_pbar.ToString() + ") = 0";
			}

			if (filter_name == FNS_FILTER_DEF_TODAY)
			{
				return " DATE( dt_create ) >= " + sql_utils.DateTime_ToSqlDateStr(dt_now, true) + add_date_predicat;
			}

			if (filter_name == FNS_FILTER_DEF_WEEK)
			{
				// For example, on the 15th of a month, the week filter keeps dates from the 8th
				// through today. The month filter below always steps back 31 days, whatever the
				// length of the month.
				dt_now -= new TimeSpan(7, 0, 0, 0);
				return " DATE(dt_create ) >= " + sql_utils.DateTime_ToSqlDateStr(dt_now, true) + add_date_predicat;
			}

			if (filter_name == FNS_FILTER_DEF_MONTH)
			{
				dt_now -= new TimeSpan(31, 0, 0, 0);
				return " DATE( dt_create ) >= " + sql_utils.DateTime_ToSqlDateStr(dt_now, true) + add_date_predicat;

			}

			if (filter_name == "за $(TODAY-3)")
			{
				// Uses equality rather than a range, so only the previous working day given by the
				// work calendar's prev_work_day matches.
				dt_now = TrGlobal.get_work_calendar().prev_work_day(DateTime.Now.Date);
				return " date(dt_create) = " + sql_utils.DateTime_ToSqlDateStr(dt_now, true);
			}

			// Each of these blocks maps one 440 name and one 311 name to the same predicate. It
			// needs proc_status to share at least one bit with the first mask and also to have the
			// named single bit set.
			if (filter_name == FNS_FILTER_DEF_440_OUT_IZVT_NEG || filter_name == FNS_FILTER_DEF_311_OUT_UV_NEG)
			{
				return "(proc_status & 88576) > 0 AND (proc_status & 512 ) > 0";
			}

			if (filter_name == FNS_FILTER_DEF_311_OUT_FNS_NEG || filter_name == FNS_FILTER_DEF_440_OUT_KWTF_NEG)
			{
				return "(proc_status & 88576) > 0 AND (proc_status & 2048 ) > 0";
			}

			if (filter_name == FNS_FILTER_DEF_311_OUT_FNS_WARN)
			{
				return "(proc_status & 88576) > 0 AND (proc_status & 4096 ) > 0";
			}

			if (filter_name == FNS_FILTER_DEF_311_OUT_PFR_COR || filter_name == FNS_FILTER_DEF_440_IN_PB1_NEG)
			{
				return "(proc_status & 88576) > 0 AND (proc_status & 16384 ) > 0";
			}

			if (filter_name == FNS_FILTER_DEF_311_OUT_FSS_COR || filter_name == FNS_FILTER_DEF_440_IN_PB2)
			{
				return "(proc_status & 88576) > 0 AND (proc_status & 65536 ) > 0";
			}

			return "true";
		}

#endregion

		public bool get_is_system()
		{
			return is_system_filter;
		}

		/// <summary>
		/// True for a filter built from a specific date, and also for the four built-in period
		/// names.
		/// </summary>
		public bool is_date_filter()
		{
			if (doc_cr_time != DateTime.MinValue)
				return true;
			if (filter_name == FNS_FILTER_DEF_MONTH || filter_name == FNS_FILTER_DEF_TODAY || filter_name == FNS_FILTER_DEF_WEEK || filter_name == "за $(TODAY-3)")
				return true;
			else
				return false;
		}

		public bool is_runtime_filter()
		{
			if (doc_cr_time != DateTime.MinValue)
				return true;
			return false;
		}

		/// <summary>
		/// DateTime.MinValue means no specific date was given; only the DateTime constructor sets
		/// another value.
		/// </summary>
		private DateTime doc_cr_time = DateTime.MinValue;

		protected string filter_name = "";

		protected List<RCConditionItem> conditions = new List<RCConditionItem>();

		/// <summary>
		/// The name uses the current culture's short date format and serves only for display.
		/// get_sql_predicat works from doc_cr_time itself.
		/// </summary>
		public RCFnsUserFilter(DateTime _cr_dt)
		{
			filter_name = "за " + _cr_dt.ToShortDateString();
			is_system_filter = false;
			doc_cr_time = _cr_dt;
		}

		/// <summary>
		/// The category checks compare the untrimmed argument, while the string constructor passes
		/// text that is already trimmed. The four period names match no group and keep category 0.
		/// </summary>
		protected void _construct_from_name(string f_name)
		{
			filter_name = f_name.Trim();
			is_system_filter = true;

			if (f_name == FNS_FILTER_DEF_440_IN_PB1_NEG || f_name == FNS_FILTER_DEF_440_IN_PB2)
				filter_category = OR_CAT_440_IN_PG_GROUP;

			if (f_name == FNS_FILTER_DEF_440_IN_NO_PB || f_name == FNS_FILTER_DEF_440_IN_NO_ANSW)
				filter_category = OR_CAT_440_IN_NO_ANSW;

			if (f_name == FNS_FILTER_DEF_440_SMEV || f_name == FNS_FILTER_DEF_440_SVK || f_name == FNS_FILTER_DEF_440_SMEV_6952 || f_name == FNS_FILTER_DEF_440_SMEV_ENS_403)
				filter_category = OR_CAT_440_SMEV;

			if (f_name == FNS_FILTER_DEF_440_OUT_IZVT_NEG || f_name == FNS_FILTER_DEF_440_OUT_KWTF_NEG
				|| f_name == FNS_FILTER_DEF_440_OUT_KWTF_MIS || f_name == FNS_FILTER_DEF_440_OUT_REPEATED)
				filter_category = OR_CAT_440_OUT_BAD_QVIT;

			if (f_name == FNS_FILTER_DEF_311_OUT_UV_NEG || f_name == FNS_FILTER_DEF_311_OUT_FNS_WARN
				|| f_name == FNS_FILTER_DEF_311_OUT_FNS_NEG || f_name == FNS_FILTER_DEF_311_OUT_PFR_COR || f_name == FNS_FILTER_DEF_311_OUT_FSS_COR
				|| f_name == FNS_FILTER_DEF_311_OUT_KVT_MISSED || f_name == FNS_FILTER_DEF_311_OUT_CORRECTION
				|| f_name == FNS_FILTER_DEF_311_OUT_CANCELLED)
				filter_category = OR_CAT_311_OUT_BAD_QVIT;
		}

		/// <summary>
		/// The root tag matches the one the string constructor looks for, so the output can be
		/// loaded back. The text is read back through XML parsing, which does not mark the filter
		/// as system.
		/// </summary>
		public string pack_to_xml()
		{
			string res = "\r\n<RCFnsUserFilter>\r\n";
			res += "<filter_name>";
			// filter_name is written with XML escaping, so a name containing '<' or '&' gives XML
			// that the string constructor can load again.
			res += System.Security.SecurityElement.Escape(filter_name);
			res += "</filter_name>";

			for (int i = 0; i < conditions.Count; i++)
			{
				res += conditions[i].pack_to_xml();
			}

			res += "\r\n</RCFnsUserFilter>";
			return res;

		}

		/// <summary>
		/// Must list every name that get_system_sql_predicat handles. A name missing here would be
		/// handed to XmlDocument.Load as plain text, which throws.
		/// </summary>
		protected static HashSet<string> system_filters_names =
		new HashSet<string>
		{
			FNS_FILTER_DEF_TODAY,
			FNS_FILTER_DEF_WEEK,
			FNS_FILTER_DEF_MONTH,
			"за $(TODAY-3)",
			FNS_FILTER_DEF_440_IN_PB1_NEG,
			FNS_FILTER_DEF_440_IN_PB2,
			FNS_FILTER_DEF_440_IN_NO_PB,
			FNS_FILTER_DEF_440_IN_NO_ANSW,
			FNS_FILTER_DEF_440_OUT_IZVT_NEG,
			FNS_FILTER_DEF_440_OUT_KWTF_NEG,
			FNS_FILTER_DEF_440_OUT_KWTF_MIS,
			FNS_FILTER_DEF_440_OUT_REPEATED,
			FNS_FILTER_DEF_311_OUT_UV_NEG,
			FNS_FILTER_DEF_311_OUT_FNS_WARN,
			FNS_FILTER_DEF_311_OUT_FNS_NEG,
			FNS_FILTER_DEF_311_OUT_PFR_COR,
			FNS_FILTER_DEF_311_OUT_FSS_COR,
			FNS_FILTER_DEF_311_OUT_KVT_MISSED, 
			FNS_FILTER_DEF_311_OUT_CORRECTION,
			FNS_FILTER_DEF_311_OUT_CANCELLED,
			FNS_FILTER_DEF_440_SMEV,
			FNS_FILTER_DEF_440_SMEV_6952,
			FNS_FILTER_DEF_440_SMEV_ENS_403,

			FNS_FILTER_DEF_440_SVK,
		};

		public RCFnsUserFilter(string xml_str)
		{
			string xml_txt = xml_str.Trim();

			// Only the trimmed text is looked up, so a built-in name with surrounding spaces is
			// still recognised.
			if (system_filters_names.Contains(xml_txt))
			{
				_construct_from_name(xml_txt);
				return;
			}

			XmlDocument cur_doc = new XmlDocument();

			StringReader stringReader = new StringReader(xml_str);

			cur_doc.Load(stringReader);

			XmlNode root_node = cur_doc.GetElementsByTagName("RCFnsUserFilter")[0];

			// With no RCFnsUserFilter element, the filter keeps an empty name and no conditions,
			// so its predicate is "true".
			if (root_node == null)
				return;

			for (int i = 0; i < root_node.ChildNodes.Count; i++)
			{
				// The cast throws InvalidCastException if a child is not an element, such as an
				// XML comment.
				XmlElement cur_node = (XmlElement)root_node.ChildNodes[i];

				if (cur_node.Name == "filter_name")
				{
					filter_name = cur_node.InnerText.Trim();
					
				}

				if (cur_node.Name == "RCConditionItem")
				{
					// Each condition is rebuilt from that element's own outer XML.
					conditions.Add(new RCConditionItem(cur_node.OuterXml));
				}
			}
		}

		/// <summary>
		/// Builds a non-system filter with category 0 and no date. Each item is passed to the
		/// RCConditionItem constructor that takes an existing item.
		/// </summary>
		public RCFnsUserFilter(List<RCConditionItem> new_items, string new_name)
		{
			
			is_system_filter = false;
			filter_name = new_name;
			conditions.Clear();
			for (int i = 0; i < new_items.Count; i++)
			{
				conditions.Add(new RCConditionItem(new_items[i]));
			}

		}

		/// <summary>
		/// Copies every field, including the category and the date. Conditions are rebuilt one by
		/// one through the same RCConditionItem constructor.
		/// </summary>
		public RCFnsUserFilter(RCFnsUserFilter other)
		{
			this.is_system_filter = other.is_system_filter;
			this.filter_name = other.filter_name;
			this.filter_category = other.filter_category;
			this.doc_cr_time = other.doc_cr_time;
			conditions.Clear();
			for (int i = 0; i < other.conditions.Count; i++)
			{
				conditions.Add(new RCConditionItem(other.conditions[i]));
			}
		}

		public string get_filter_name()
		{
			
			return filter_name;
		}

		public int get_filter_cat()
		{
			// The date check comes first, so a date filter never reports its stored category.
			if (is_date_filter())
				return OR_CAT_FNS_DATE;

			return filter_category;
		}

		public string get_sql_predicat(EDocIOType io_type)
		{
			// Order matters: system name first, then a fixed date, then conditions. A filter with
			// no conditions returns "true".
			if (is_system_filter)
			{
				return get_system_sql_predicat(io_type);
			}

			if (doc_cr_time != DateTime.MinValue)
			{
				return " date(dt_create) = " + sql_utils.DateTime_ToSqlDateStr(doc_cr_time, true);
			}			

			string res = "";

			string temp = "";

			// This start value is overwritten on the first pass and never compared.
			RCConditionItem.EnConditionType prev_type = RCConditionItem.EnConditionType.EF_CONDITION_DATE_LAST;
			
			//условия одной группы объединяются по ИЛИ
			
			if (conditions.Count == 0)
				return "true";

			// Groups are runs of consecutive conditions of the same type, not all conditions of
			// one type. For types A,A,B,A the result is (a1 OR a2) AND (b1) AND (a3), and each
			// group is wrapped in its own parentheses.
			for (int i = 0; i < conditions.Count; i++)
			{
				if (i == 0)
				{
					prev_type = conditions[i].type;
					temp = "(" + conditions[i].get_sql_predicat("", false) + ") ";			
				}
				else
				{
					//накапливаем только условия одного типа
					if (conditions[i].type != prev_type)
					{
						// A group is only closed and ANDed into res when the type changes, so the
						// last open group still sits in temp after the loop.
						if (res != "")
						{
							res += " AND ";
						}

						res += "(";
						res += temp;
						res += ")";

						temp = "";
					}

					prev_type = conditions[i].type;

					if (temp == "")
					{
						temp = "(" + conditions[i].get_sql_predicat("", false) + ") ";
					}
					else
					{
						temp += " OR ";
						temp += "(" + conditions[i].get_sql_predicat("", false) + ") ";
					}
				}
			}

			//добавить последнюю группу
			if (res != "")
			{
				// Closes the final group; the loop never flushes it.
				res += " AND ";
			}

			res += "(";
			res += temp;
			res += ")";

			return res;
		}

	}
}
