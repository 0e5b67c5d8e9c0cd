/*
 * Maps numeric flow codes to display names and back, holds task and rule name constants, and wraps
 * database rows that describe receipts for outgoing messages. Every flow name is built by
 * get_short_flow_name, so the name list, the reverse lookup and the display text only agree while
 * all three go through that method. RP5Helper turns English status strings into integer keys
 * through EsodStatus and sorts those keys into bad and registered groups.
 * load_qvits_for_rc_message reads tr_msg_out and then tr_receipts through PsDb, and the
 * RP5ReceiptInfo objects it returns supply tree labels, icon indices and detail text.
 */
using System;
using System.Collections.Generic;
using Npgsql;
using EsodHttpClient;
using System.Windows.Forms;
using ixvobex;

namespace lkcb_workflow
{
	/// <summary>
	/// Each flow has an incoming and an outgoing code. The codes are grouped by thousands: 1001 and
	/// 1002, 2001 and 2002, and so on.
	/// </summary>
	public class EDocP5TranType
	{
		public const UInt32 P5_TRAN_KYC_IN	=1002;
		public const UInt32 P5_TRAN_KYC_OUT =1001;
		
		public const UInt32 P5_TRAN_DELTA_KLIKO_IN  = 2001;
		public const UInt32 P5_TRAN_DELTA_KLIKO_OUT = 2002;

		public const UInt32 P5_TRAN_DELTA_F310_IN  = 3001;
		public const UInt32 P5_TRAN_DELTA_F310_OUT = 3002;

		public const UInt32 P5_TRAN_CB5930_IN  = 4001;
		public const UInt32 P5_TRAN_CB5930_OUT = 4002;

		public const UInt32 P5_TRAN_CBAZV_IN  = 5001;
		public const UInt32 P5_TRAN_CBAZV_OUT = 5002;

		public const UInt32 P5_TRAN_RFOIV_IN  = 6001;
		public const UInt32 P5_TRAN_RFOIV_OUT = 6002;

		/// <summary>
		/// Builds the display names of all flows in a fixed order. The 5930, AZV and RFOIV codes
		/// each add a test-marked name directly after their normal name, giving 12 normal names
		/// plus 6 test names, 18 in all.
		/// </summary>
		public static List<string> enum_all_flows_st_values()
		{
			
			List<uint> all_values = new List<uint>();

			all_values.Add(P5_TRAN_KYC_IN);
			all_values.Add(P5_TRAN_KYC_OUT);
			all_values.Add(P5_TRAN_DELTA_KLIKO_IN);
			all_values.Add(P5_TRAN_DELTA_KLIKO_OUT);
			all_values.Add(P5_TRAN_DELTA_F310_IN);
			all_values.Add(P5_TRAN_DELTA_F310_OUT);

			all_values.Add(P5_TRAN_CB5930_IN);
			all_values.Add(P5_TRAN_CB5930_OUT);

			all_values.Add(P5_TRAN_CBAZV_IN);
			all_values.Add(P5_TRAN_CBAZV_OUT);

			all_values.Add(P5_TRAN_RFOIV_IN);
			all_values.Add(P5_TRAN_RFOIV_OUT);
			

			List<string> res = new List<string>();
			bool is_test = false;

			for(int i = 0;i < all_values.Count; i++)
			{
				is_test = false;
				res.Add(get_short_flow_name(all_values[i], is_test));
				
				if(all_values[i] == P5_TRAN_CB5930_IN)
				{
					is_test = true;
					res.Add(get_short_flow_name(all_values[i], is_test));
				}
				if(all_values[i] == P5_TRAN_CB5930_OUT)
				{
					is_test = true;
					res.Add(get_short_flow_name(all_values[i], is_test));
				}
				if(all_values[i] == P5_TRAN_CBAZV_IN)
				{
					is_test = true;
					res.Add(get_short_flow_name(all_values[i], is_test));
				}
				if(all_values[i] == P5_TRAN_CBAZV_OUT)
				{
					is_test = true;
					res.Add(get_short_flow_name(all_values[i], is_test));
				}
				if(all_values[i] == P5_TRAN_RFOIV_IN)
				{
					is_test = true;
					res.Add(get_short_flow_name(all_values[i], is_test));
				}
				if(all_values[i] == P5_TRAN_RFOIV_OUT)
				{
					is_test = true;
					res.Add(get_short_flow_name(all_values[i], is_test));
				}
				

			}

			return res;
		}

		/// <summary>
		/// Reverse of get_short_flow_name. If no name matches, val stays 0 and is_test stays false,
		/// so callers can treat 0 as "unknown". All checks run one after another with no early
		/// return, so the last matching check decides the result. Test variants are recognised only
		/// for 5930, AZV and RFOIV, matching the list built by enum_all_flows_st_values.
		/// </summary>
		public static void str_flow_name_to_params(string st_val, out UInt32 val, out bool is_test)
		{
			val = 0;
			is_test = false;

			if(st_val == get_short_flow_name(P5_TRAN_KYC_IN, false))
			{
				val =  P5_TRAN_KYC_IN;
			}

			if(st_val == get_short_flow_name(P5_TRAN_KYC_OUT, false))
			{
				val =  P5_TRAN_KYC_OUT;
			}

			if(st_val == get_short_flow_name(P5_TRAN_DELTA_KLIKO_IN, false))
			{
				val =  P5_TRAN_DELTA_KLIKO_IN;
			}

			if(st_val == get_short_flow_name(P5_TRAN_DELTA_KLIKO_OUT, false))
			{
				val =  P5_TRAN_DELTA_KLIKO_OUT;
			}

			if(st_val == get_short_flow_name(P5_TRAN_DELTA_F310_IN, false))
			{
				val =  P5_TRAN_DELTA_F310_IN;
			}

			if(st_val == get_short_flow_name(P5_TRAN_DELTA_F310_OUT, false))
			{
				val =  P5_TRAN_DELTA_F310_OUT;
			}


			if(st_val == get_short_flow_name(P5_TRAN_CB5930_IN, false))
			{
				val =  P5_TRAN_CB5930_IN;
			}

			if(st_val == get_short_flow_name(P5_TRAN_CB5930_OUT, false))
			{
				val =  P5_TRAN_CB5930_OUT;
			}

			// This check compares against the name with the " [ТЕСТ]" suffix, so it cannot match
			// the same string as the non-test check above it.
			if(st_val == get_short_flow_name(P5_TRAN_CB5930_IN, true))
			{
				val = P5_TRAN_CB5930_IN;
				is_test = true;
			}

			if(st_val == get_short_flow_name(P5_TRAN_CB5930_OUT, true))
			{
				val = P5_TRAN_CB5930_OUT;
				is_test = true;
			}

			if(st_val == get_short_flow_name(P5_TRAN_CBAZV_IN, false))
			{
				val = P5_TRAN_CBAZV_IN;
			}

			if(st_val == get_short_flow_name(P5_TRAN_CBAZV_OUT, false))
			{
				val = P5_TRAN_CBAZV_OUT;
			}

			if(st_val == get_short_flow_name(P5_TRAN_CBAZV_IN, true))
			{
				val = P5_TRAN_CBAZV_IN;
				is_test = true;
			}

			if(st_val == get_short_flow_name(P5_TRAN_CBAZV_OUT, true))
			{
				val = P5_TRAN_CBAZV_OUT;
				is_test = true;
			}

			if(st_val == get_short_flow_name(P5_TRAN_RFOIV_IN, false))
			{
				val = P5_TRAN_RFOIV_IN;
			}

			if(st_val == get_short_flow_name(P5_TRAN_RFOIV_OUT, false))
			{
				val = P5_TRAN_RFOIV_OUT;
			}

			if(st_val == get_short_flow_name(P5_TRAN_RFOIV_IN, true))
			{
				val = P5_TRAN_RFOIV_IN;
				is_test = true;
			}

			if(st_val == get_short_flow_name(P5_TRAN_RFOIV_OUT, true))
			{
				val = P5_TRAN_RFOIV_OUT;
				is_test = true;
			}

			return;
		}

		/// <summary>
		/// Appends " [ТЕСТ]" to the base name when is_test is set. For example, (P5_TRAN_CB5930_IN,
		/// true) gives "Активы КО (5930) входящие [ТЕСТ]". An unknown code returns "" even when
		/// is_test is set, and str_flow_name_to_params relies on that.
		/// </summary>
		public static string get_short_flow_name(UInt32 val, bool is_test)
		{
			string test_flag = "";
			if(is_test == true)
				test_flag = " [ТЕСТ]";

			if(val == P5_TRAN_KYC_IN)
			{
				return "ПЗСК входящие" + test_flag;
			}
			if(val == P5_TRAN_KYC_OUT)
			{
				return "ПЗСК исходящие" + test_flag;
			}
			if(val == P5_TRAN_DELTA_KLIKO_IN)
			{
				return "Дельта ЦБ-отчетность входящие (ИЭС1,2)" + test_flag;
			}
			if(val == P5_TRAN_DELTA_KLIKO_OUT)
			{
				return "Дельта ЦБ-отчетность исходящие" + test_flag;
			}
			if(val == P5_TRAN_DELTA_F310_IN)
			{
				return "Дельта Ф310 входящие (ИЭС1,2)" + test_flag;
			}
			if(val == P5_TRAN_DELTA_F310_OUT)
			{
				return "Дельта Ф310 исходящие" + test_flag;
			}

			if(val == P5_TRAN_CB5930_IN)
			{
				return "Активы КО (5930) входящие" + test_flag;
			}
			if(val == P5_TRAN_CB5930_OUT)
			{
				return "Активы КО (5930) исходящие" + test_flag;
			}


			if(val == P5_TRAN_CBAZV_IN)
			{
				return "ЦБ-АЗВ входящие" + test_flag;
			}
			if(val == P5_TRAN_CBAZV_OUT)
			{
				return "ЦБ-АЗВ исходящие" + test_flag;
			}

			if(val == P5_TRAN_RFOIV_IN)
			{
				return "ФОИВ.СФМиВК входящие" + test_flag;
			}
			if(val == P5_TRAN_RFOIV_OUT)
			{
				return "ФОИВ.СФМиВК исходящие" + test_flag;
			}

			// An unknown code falls through to an empty string here. If two codes ever produced
			// the same name, the reverse lookup could not tell them apart.
			return "";
			
		}
	}///class EDocP5TranType

	/// <summary>
	/// String constants for task names and receiving-rule names, plus helpers that classify
	/// statuses. Each rule name ending in "_тестовый" is the test counterpart of the rule with the
	/// same stem.
	/// </summary>
	public class RP5Helper
	{
        public const string p5_task_kyc_name_send =	"Zadacha_137";
        public const string p5_tast_kyc_subj_send = "Отправка на основе Ежедневное информирование Банка России о составе и объеме клиентской базы (ФПС \"Отчетность\")";
        
        public const string p5_task_delta_kliko_subj_send = "Отправка на основе Представление отчетности КО в Банк России";
        public const string p5_task_delta_kliko_name_send = "Zadacha_155";

        public const string p5_task_delta_f310_subj_send  = "Отправка на основе Представление формы 0409310";
        public const string p5_task_delta_f310_name_send = "Zadacha_113";

        public const string p5_task_5930_name_send = "Zadacha_1-31";
		public const string p5_task_5930_name_send_type2 = "Zadacha_1-40-2";

		public const string p5_rc_in_rule_5930_IN = "Активы_КО_входящие";
		public const string p5_rc_in_rule_5930_IN_TEST = "Активы_КО_входящие_тестовый";
		public const string p5_task_5930_name_inbox =	"Zadacha_20";

		public const string p5_rc_in_rule_AZV_IN =		"ЦБАЗВ_входящие";
		public const string p5_rc_in_rule_AZV_IN_TEST = "ЦБАЗВ_входящие_тестовый";
		public const string p5_task_AZV_name_inbox =	"Zadacha_222";
		public const string p5_task_AZV_name_send =		"Zadacha_221";

		public const string p5_tast_AZV_subj_send = "Данные о платежах в ответах КО";

		public const string p5_rc_in_rule_KYC_IN      =	"ПЗСК";
        public const string p5_task_kyc_name_inbox    = "Zadacha_130";

        public const string p5_rc_in_rule_DELTA_KLIKO_IN = "Дельта_кл_входящие";
        /// <summary>
        /// This value holds two task names separated by ';' rather than a single name; the F310
        /// inbox value below has the same form.
        /// </summary>
        public const string p5_task_delta_name_inbox	 = "Zadacha_159;Zadacha_156";

        public const string p5_rc_in_rule_DELTA_F310_IN = "Дельта_ф310_входящие";
        public const string p5_task_f310_name_inbox		= "Zadacha_114;Zadacha_123";
        
        public const string p5_rc_in_rule_RFOIV_1459	= "СФМиВК1459_входящие";
        public const string p5_rc_in_rule_RFOIV_550		= "СФМиВК550_входящие";
        public const string p5_rc_in_rule_RFOIV_4512	= "СФМиВК4512_входящие";
        public const string p5_rc_in_rule_RFOIV_4498	= "СФМиВК4498_входящие";
        public const string p5_rc_in_rule_RFOIV_407		= "СФМиВК407_входящие";
        public const string p5_rc_in_rule_RFOIV_VBK181	= "СФМиВК_ВБК181_входящие";
        
        
        
        public const string p5_rc_in_rule_RFOIV_1459_TEST	= "СФМиВК1459_входящие_тестовый";
        public const string p5_rc_in_rule_RFOIV_550_TEST		= "СФМиВК550_входящие_тестовый";
        public const string p5_rc_in_rule_RFOIV_4512_TEST	= "СФМиВК4512_входящие_тестовый";
        public const string p5_rc_in_rule_RFOIV_4498_TEST	= "СФМиВК4498_входящие_тестовый";
        public const string p5_rc_in_rule_RFOIV_407_TEST	= "СФМиВК407_входящие_тестовый";
        public const string p5_rc_in_rule_RFOIV_VBK181_TEST = "СФМиВК_ВБК181_входящие_тестовый";
        
        public const string p5_task_RFOIV_name_inbox	="Zadacha_262";
		public const string p5_task_RFOIV_name_send		="Zadacha_261";

		/// <summary>
		/// Integer status keys 0, 3, 6 and 7 count as bad. No key is in both this set and the
		/// registered set, so the order of checks in get_img_for_tree only matters if these sets
		/// change.
		/// </summary>
		public static bool check_int_out_rest_status_bad(int status)
		{
			if(status == 3 ||
				status == 6 ||
				status == 7	||
				status == 0	)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Only key 5 counts as registered.
		/// </summary>
		public static bool check_int_out_rest_status_registered(int status)
		{
			if(status == 5)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// An empty or null string returns false before EsodStatus is created, so an empty status
		/// is never classed as registered.
		/// </summary>
		public static bool check_int_out_rest_status_registered_st(string st_status_eng)
		{
			if(String.IsNullOrEmpty(st_status_eng))
			{
				return false;
			}
			
			EsodStatus stat = new EsodStatus(st_status_eng);
			return check_int_out_rest_status_registered((int)stat.getStatusKey());
		}

		/// <summary>
		/// Same guard as the registered check: an empty status is never classed as bad.
		/// </summary>
		public static bool check_int_out_rest_status_bad_st(string st_status_eng)
		{
			if(String.IsNullOrEmpty(st_status_eng))
			{
				return false;
			}
			EsodStatus stat = new EsodStatus(st_status_eng);
			return check_int_out_rest_status_bad((int)stat.getStatusKey());
		}

		/// <summary>
		/// Returns "" for empty input, and otherwise returns whatever description EsodStatus gives
		/// for the English status.
		/// </summary>
		public static string get_suggested_status_rus(string st_eng)
		{
			if(String.IsNullOrEmpty(st_eng))
			{
				return "";
			}

			return EsodStatus.getDescription(st_eng);
		}
	}

	/// <summary>
	/// Wraps one receipt file row. The constructor fills the path, short name and GUID from the
	/// reader, while body and backup_path stay "" until their setters are called.
	/// </summary>
	public class RP5ReceiptFileInfo
	{
		protected string name_short = "";
		protected string backup_path = "";
		protected string internal_server_path = "";
		protected string body = "";
		protected string guid = "";

		public RP5ReceiptFileInfo(NpgsqlDataReader reader)
		{
			// The column name_full is stored as the path inside the server cache; get_summary_info
			// prints it with that label.
			internal_server_path =	reader["name_full"] as string;

			name_short =			reader["name_short"] as string;
			guid =					reader["guid"] as string;
		}

		public string get_guid
		{
			get {return this.guid;}
		}
		public string get_elem_name()
		{
			return this.name_short;
		}

		public void	  set_file_body(string _val)
		{
			this.body = _val;
		}

		public void	  set_backup_path(string _val)
		{
			this.backup_path = _val;
		}

		public string get_backup_path
		{
			get{return this.backup_path;}
		}

		public string get_file_body()
		{
			return this.body;
		}

		/// <summary>
		/// Builds three indented lines ending in CRLF: GUID, backup path and cache path. The file
		/// body is not included.
		/// </summary>
		public string get_summary_info()
		{
			string tab = "   ";
			string st_ret = "";
			st_ret = st_ret + tab + "GUID ЕПВВ: " + this.guid +"\r\n";
			st_ret = st_ret + tab + "Путь бэкапа файла: " + this.backup_path +"\r\n";
			st_ret = st_ret + tab + "Путь в кэше сервера: " + this.internal_server_path +"\r\n";
			return st_ret;
		}
	}

	/// <summary>
	/// One receipt status entry. Dates left at DateTime.MinValue mean "not set", and the display
	/// methods fall back from stat_dt to recv_dt based on that.
	/// </summary>
	public class RP5ReceiptInfo
	{
		protected DateTime recv_dt = DateTime.MinValue;
		protected DateTime stat_dt = DateTime.MinValue;
		protected string   status_short = "";
		protected string   status_long = "";
		protected long parent_es_id = 0;
		protected long id = 0;
		protected short ordering = 0;

		/// <summary>
		/// Copies all seven fields. The string fields are immutable, so sharing them with the
		/// source object is harmless.
		/// </summary>
		public RP5ReceiptInfo(RP5ReceiptInfo other)
		{
			this.recv_dt = other.recv_dt;
			this.stat_dt = other.stat_dt;
			this.status_short = other.status_short;
			this.status_long = other.status_long;
			
			this.parent_es_id = other.parent_es_id;
			this.id = other.id;
			this.ordering = other.ordering;
		}


		/// <summary>
		/// Looks up the outgoing message by GUID and reads its id and its stored last receipt
		/// (message and status). If no row matches, tran_out_id stays -1 and an empty list is
		/// returned. Otherwise receipts are loaded in "ordering" order. If the last one does not
		/// match the stored receipt, they are reloaded by id. If they still do not match, the list
		/// is returned sorted by time instead.
		/// </summary>
		public static List<RP5ReceiptInfo> load_qvits_for_rc_message(PsDb db_conn, string st_guid, long parent_es_id)
		{
			// во избежание проблем с кэшированием, ищем квитанции с базе таким дорогим дедовским способом: 
			// вначале проверяем корректность id и receipt_message, который нужен, 
			// чтобы после него еще проверить последнюю квитанцию!

			NpgsqlDataReader reader = null;
			int tran_out_id = -1;
			string msg_receipt_stat = "";
			string msg_receipt_msg = "";
			// Doubling single quotes keeps a GUID containing an apostrophe from ending the SQL
			// string literal early. A null GUID becomes an empty string.
			string safe_guid = (st_guid ?? "").Replace("'", "''");
			db_conn.do_exec_query("SELECT \"id\", receipt_message, receipt_status FROM tr_msg_out WHERE guid ='" + safe_guid + "'", out reader, true, true);
			if(reader.Read())
			{
				if(reader["receipt_message"] != DBNull.Value)
				{
					msg_receipt_msg = reader["receipt_message"] as string;
				}
				
				if(reader["receipt_status"] != DBNull.Value)
				{
					msg_receipt_stat = reader["receipt_status"] as string;
				}
				
				// Only the first matching row is read. The id column is cast to int, and this
				// value is reused in both receipt queries.
				tran_out_id = (int)reader["id"];
			}
			reader.Close();

			List<RP5ReceiptInfo> any_receipts = new List<RP5ReceiptInfo>();
			if(tran_out_id == -1)
			{
				return any_receipts;
			}

			db_conn.do_exec_query("SELECT * FROM tr_receipts WHERE msg_out_id=" + tran_out_id + " ORDER BY \"ordering\"", out reader, true, true);
			RP5ReceiptInfo last_qvit = null;//реквизиты последней квитанции
			while(reader.Read())
			{
				last_qvit = new RP5ReceiptInfo(reader, parent_es_id);
				any_receipts.Add(last_qvit);
			}
			reader.Close();

			if(last_qvit != null)
			{
				List<RP5ReceiptInfo> new_sort_receipts = new List<RP5ReceiptInfo>();
				
				// The stored receipt on the message row is the reference value. Comparing it with
				// the last loaded receipt detects a list that is not in its true final order.
				if(last_qvit.get_long_status != msg_receipt_msg || last_qvit.get_status_eng != msg_receipt_stat)
				{
					//если последняя квитанция не отвечает нулевой квитанции в таблице квитанций сообщений,
					//нужно перезагрузить квитанции, чтобы еще сделать проверку следующей попыткой (может быть, что квитанция все устарела)

					any_receipts =  new List<RP5ReceiptInfo>();
					
					db_conn.do_exec_query("SELECT * FROM tr_receipts WHERE msg_out_id=" + tran_out_id + " ORDER BY \"id\"",
						out reader, true, true
						);

					last_qvit = null;//реквизиты последней квитанции
					while(reader.Read())
					{
						last_qvit = new RP5ReceiptInfo(reader, parent_es_id);
						any_receipts.Add(last_qvit);
						
						// Insertion sort by get_actual_dt. posit is the first index whose time is
						// greater than or equal to the new one, so a new receipt goes before any
						// receipts with an equal time. Example: existing times [10:00, 10:05] and
						// a new 10:05 give posit 1, so the result is [10:00, new 10:05, old
						// 10:05].
						int posit = 0;
						for(int j = 0; j < new_sort_receipts.Count; j++)
						{
							if(new_sort_receipts[j].get_actual_dt() >= last_qvit.get_actual_dt())
							{
								break;
							}
							posit++;
						}
						
						new_sort_receipts.Insert(posit, last_qvit);
					}
					reader.Close();
				
					// If the id-ordered reload ends on the expected receipt, the method skips the
					// time-sorted list and returns any_receipts in id order at the end.
					if(last_qvit !=null)
					{
						if(last_qvit.get_long_status != msg_receipt_msg || last_qvit.get_status_eng != msg_receipt_stat)
						{
							//если перезагрузка не помогла - возвращаем квитанции, отсортированные по времени
							return new_sort_receipts;
						}
					}
				}
			}
			
			return any_receipts;
		}
	
		/// <summary>
		/// Used only by the loader. Both times are converted with ToLocalTime before they are shown
		/// or sorted. status_long stays "" when message is NULL, so later comparisons with the
		/// message row's receipt text work on "" rather than null.
		/// </summary>
		protected RP5ReceiptInfo(NpgsqlDataReader reader, long _parent_es_id)
		{
			parent_es_id = _parent_es_id;
			recv_dt =   (DateTime)reader["time_recv"];
			stat_dt =   (DateTime)reader["time_status"];
			
			recv_dt =     recv_dt.ToLocalTime();
			stat_dt =	  stat_dt.ToLocalTime();

			id = (int)reader["id"];

			ordering =   (Int16)reader["ordering"];
			status_short =   reader["status"] as string;
			if(reader["message"] != DBNull.Value)
				status_long =  reader["message"] as string;
		}

		/// <summary>
		/// Tree label: the translated status cut to 21 characters plus "..." when longer, then the
		/// status time, or the receive time if the status time is unset. For example, a
		/// 30-character description becomes 21 characters plus "...", which is 24 characters before
		/// the time is added.
		/// </summary>
		public string get_elem_name()
		{
			string ret_val = RP5Helper.get_suggested_status_rus(status_short);
			if(ret_val.Length > 21)
			{
				ret_val = ret_val.Substring(0, 21) + "...";
			}

			if(this.stat_dt != DateTime.MinValue)
			{
				ret_val = ret_val + " (" + this.stat_dt.ToString("dd.MM.yy-HH:mm:ss") + ")";
			}
			else if(this.recv_dt != DateTime.MinValue)
			{
				ret_val = ret_val + " (" + this.recv_dt.ToString("dd.MM.yy-HH:mm:ss") + ")";
			}
			return ret_val;
		}

		/// <summary>
		/// Like get_elem_name, but falls back to the long message when the translated status is
		/// empty, uses a 20-character limit, and formats the date through base_utils.
		/// </summary>
		public string get_short_info()
		{
			string st_stat = this.status_short;
			if(st_stat != "")
			{
				st_stat = RP5Helper.get_suggested_status_rus(st_stat);
			}
			if(st_stat == "")
				st_stat = this.status_long;
				
			if(st_stat.Length > 20)
			{
				st_stat = st_stat.Substring(0, 20) + "...";
			}

			if(this.stat_dt != DateTime.MinValue)
			{
				st_stat = st_stat + " (" + base_utils.date_time_to_string_ai(this.stat_dt) + ")";
			}
			else if(this.recv_dt != DateTime.MinValue)
			{
				st_stat = st_stat + " (" + base_utils.date_time_to_string_ai(this.recv_dt) + ")";
			}
			return st_stat;
		}

		public string get_full_info()
		{
			string st_stat = "";
			// Only times that are set are printed, each on its own CRLF-terminated line.
			if(stat_dt != DateTime.MinValue || recv_dt != DateTime.MinValue)
			{
				if(stat_dt != DateTime.MinValue)
				{
					st_stat += "Время изменения статуса: " + stat_dt.ToString("dd.MM.yyyy-HH:mm:ss") + "\r\n";
				}
				if(recv_dt != DateTime.MinValue)
				{
					st_stat += "Время получения статуса: " + recv_dt.ToString("dd.MM.yyyy-HH:mm:ss") + "\r\n";
				}
			}
			
			
			// When the short and long statuses are identical, the raw text is printed once under
			// "Статус" without translation. Otherwise the translated short status and the long
			// explanation get separate lines, and an empty one is skipped.
			if(this.status_long == this.status_short)
			{
				st_stat += "Статус: " + this.status_long + "\r\n";
			}
			else
			{
				if(this.status_short != "")
				{
					st_stat += "Статус: " + RP5Helper.get_suggested_status_rus(this.status_short) + "\r\n";
				}
				if(this.status_long != "")
				{
					st_stat += "Пояснение: " + this.status_long + "\r\n";
				}				
			}
			
			if(st_stat == "")
			{
				st_stat = "<<нет данных>>\r\n";
			}

			// Every line added above ends with CRLF, so removing the last two characters drops
			// only the final line break.
			return st_stat.Substring(0, st_stat.Length - 2);
		}

		/// <summary>
		/// Returns an icon index for the tree. The bad check runs first, and an empty status skips
		/// both checks and gets the default.
		/// </summary>
		public int get_img_for_tree()
		{
			if(status_short != "")
			{
				if(RP5Helper.check_int_out_rest_status_bad_st(status_short))
				{
					return 4;//красный флаг
				}

				if(RP5Helper.check_int_out_rest_status_registered_st(status_short))
				{
					return 3;//желтый флаг
				}
			}

			return 2;//зеленый флаг по умолчанию
		}

		/// <summary>
		/// Prefers the status-change time over the receive time. The result is DateTime.MinValue
		/// only when both are unset, and such receipts sort first in the loader's time-ordered
		/// list.
		/// </summary>
		public DateTime get_actual_dt()
		{
			if(stat_dt != DateTime.MinValue)
				return stat_dt;
			return recv_dt;
		}

		public long get_parent_es_id
		{
			get{return this.parent_es_id;}
		}

		public long get_id
		{
			get{return this.id;}
		}
		public Int16 get_ordering{get{return this.ordering;}}
		public string get_status_eng{get{return this.status_short;}}
		public string get_long_status{get{return this.status_long;}}
	}
}
