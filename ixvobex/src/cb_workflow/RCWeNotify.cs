/*
 * Defines the abstract base for watched-event notifications of several types, and the factories
 * that build the matching subclass from a type code, from a copy, or from a database row. It also
 * turns settings to and from XML and rows of s_we_notifications. Subclasses supply the
 * type-specific check (inspect) and the XML payload (get_xml_val / unpack_from_xml). The static
 * helpers keep per-event-type state in s_we_events, which records when a check last ran and
 * whether the event fired. All instances share one timestamp that throttles warning logs.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Npgsql;
using ixvobex;

namespace cb_workflow
{
	/// <summary>
	/// Subclasses must provide inspect, the tab index and the XML packing pair. The base class
	/// keeps id, name, active flag, recipient fields and the type pair consistent across
	/// construction, copy, import and export.
	/// </summary>
	abstract public class RCWeNotify
	{
		/// <summary>
		/// Used as the element name in export_out, so every exported notification appears as an
		/// element of this name whatever its subclass.
		/// </summary>
		public static string xml_class_name = "RCWeNotify";
				
		public int    id;
		public string name;
		
		public bool is_temporary;//имя id не присвоено в БД
		public bool is_active;
		
		public string to_addr = "";
		public string to_subj = "";
		
		//(для для обратной совместимости) tab_panel_index
		public abstract int get_tab_panel_index();		
		
		//тип события
		protected EnWeType n_type;
		protected EnWeTypeBase n_type_base;
				
		/// <summary>
		/// Static, so one timestamp is shared by every notification of every subclass. Only
		/// add_warn_exc reads and writes it.
		/// </summary>
		static protected DateTime last_warn_msg_time = DateTime.MinValue;
		
		/// <summary>
		/// Builds a new, unsaved notification (temporary and inactive). The base type is always
		/// derived from the type, e.g. EN_WE_TYPE_OTHER_CHECK_FILE_IN_DIR gives
		/// EN_WE_BASE_TYPE_OTHER.
		/// </summary>
		protected RCWeNotify(EnWeType _type, int new_id, string new_name = "")
		{
			n_type = _type;
			n_type_base = WeTypeToBaseType(n_type);
			id = new_id;
			name = new_name;
			
			is_temporary = true;
			is_active = false;
		}

		/// <summary>
		/// Copies every base field, including id and the temporary flag, so the copy refers to the
		/// same database row as the source. Used by create_by_copy.
		/// </summary>
		protected RCWeNotify(RCWeNotify _other)
		{
			n_type = _other.n_type;
			n_type_base = _other.n_type_base;
			id = _other.id;		
			name = _other.name;
			to_addr = _other.to_addr;
			to_subj = _other.to_subj;

			is_temporary = _other.is_temporary;
			is_active = _other.is_active;
		}

		/// <summary>
		/// Loads a saved row. unpack_from_xml is virtual and is called from this base constructor,
		/// so the override runs before the subclass constructor body and must not rely on state set
		/// there.
		/// </summary>
		protected RCWeNotify(NpgsqlDataReader reader)
		{
			id = (int)reader["not_id"];
			n_type = (EnWeType)reader["not_type"];
			n_type_base = (EnWeTypeBase)reader["not_type_base"];
			
			is_temporary = false;
			is_active = (bool)reader["is_active"];

			// as string yields null when the column holds DBNull, so name may be null after
			// loading.
			name = reader["not_name"] as string;
			
			string _xml_str = reader["not_data"] as string;
			unpack_from_xml(_xml_str);
		}
											
		abstract public void inspect(PsDb db_conn, RCSmtpNoterConfig smtpc);
		
		protected abstract void unpack_from_xml(string xml_str);
		public abstract string get_xml_val();
		
		/// <summary>
		/// Any base type not listed returns an empty string.
		/// </summary>
		static public string BaseWeTypeToStr(EnWeTypeBase base_type)
		{
			if(base_type == EnWeTypeBase.EN_WE_BASE_TYPE_311P) return "311-П";
			if(base_type == EnWeTypeBase.EN_WE_BASE_TYPE_440ENS) return "311-П, 440-П, ЕНС";
			if(base_type == EnWeTypeBase.EN_WE_BASE_TYPE_SKZI_CPRO) return "СКЗИ (Крипто-Про)";
			if(base_type == EnWeTypeBase.EN_WE_BASE_TYPE_SKZI_SIG) return "СКЗИ (Сигнатура)";
			if(base_type == EnWeTypeBase.EN_WE_BASE_TYPE_OTHER) return "Другие";
			return "";
		}

		/// <summary>
		/// Returns an empty string for any type not listed. get_default_subject and the names built
		/// in create then carry no description.
		/// </summary>
		static public string WeTypeToStr(EnWeType base_type)
		{
			//440 ens
			if(base_type == EnWeType.EN_WE_TYPE_440ENS_440_WAIT_UV_IN) return "Извещение ТУ БР о принятии архива";
			if(base_type == EnWeType.EN_WE_TYPE_440ENS_440_WAIT_FILE_KVIT_IN) return "Квитанция ФНС о приеме ЭС";
			
			if(base_type == EnWeType.EN_WE_TYPE_440ENS_SMEV_WAIT_SEND) return "Отправка адаптером МИНКОМСВЯЗИ архива";
			if(base_type == EnWeType.EN_WE_TYPE_440ENS_SMEV_WAIT_ARCH_SMEV_SEND_KVIT) return "Ответ СМЭВ по факту передачи архива (ТК)";
			if(base_type == EnWeType.EN_WE_TYPE_440ENS_SMEV_WAIT_ARCH_KVIT_IN) return "Квитанция ФНС о принятии архива (СМЭВ)";
			if(base_type == EnWeType.EN_WE_TYPE_440ENS_SMEV_WAIT_FILE_KVIT_IN) return "Квитанция ФНС о приеме ЭС (СМЭВ)";
			if(base_type == EnWeType.EN_WE_TYPE_440ENS_SMEV_CHECK_ADAPTER_DIRS) return "Доступность папок обмена с адаптером МИНКОМСВЯЗИ";
			if(base_type == EnWeType.EN_WE_TYPE_440ENS_SMEV_CHECK_ADAPTER_OVERFLOW_DIRS) return "Переполнение папок обмена с адаптером МИНКОМСВЯЗИ";
			
			//other
			if(base_type == EnWeType.EN_WE_TYPE_OTHER_CHECK_FILE_IN_DIR) return "Появление файла по заданному пути";
			
			return "";
		}
				
		/// <summary>
		/// Types not matched fall through to EN_WE_BASE_TYPE_440ENS, so an unknown type is never
		/// reported as having no base.
		/// </summary>
		static public EnWeTypeBase WeTypeToBaseType(EnWeType base_type)
		{
			//440 ens
			if(base_type == EnWeType.EN_WE_TYPE_440ENS_440_WAIT_UV_IN) return EnWeTypeBase.EN_WE_BASE_TYPE_440ENS;
			if(base_type == EnWeType.EN_WE_TYPE_440ENS_440_WAIT_FILE_KVIT_IN) return EnWeTypeBase.EN_WE_BASE_TYPE_440ENS;
						
			if(base_type == EnWeType.EN_WE_TYPE_440ENS_SMEV_WAIT_SEND) return EnWeTypeBase.EN_WE_BASE_TYPE_440ENS;
			if(base_type == EnWeType.EN_WE_TYPE_440ENS_SMEV_WAIT_ARCH_SMEV_SEND_KVIT) return EnWeTypeBase.EN_WE_BASE_TYPE_440ENS;
			if(base_type == EnWeType.EN_WE_TYPE_440ENS_SMEV_WAIT_ARCH_KVIT_IN) return EnWeTypeBase.EN_WE_BASE_TYPE_440ENS;
			if(base_type == EnWeType.EN_WE_TYPE_440ENS_SMEV_WAIT_FILE_KVIT_IN) return EnWeTypeBase.EN_WE_BASE_TYPE_440ENS;
			if(base_type == EnWeType.EN_WE_TYPE_440ENS_SMEV_CHECK_ADAPTER_DIRS) return EnWeTypeBase.EN_WE_BASE_TYPE_440ENS;
			if(base_type == EnWeType.EN_WE_TYPE_440ENS_SMEV_CHECK_ADAPTER_OVERFLOW_DIRS) return EnWeTypeBase.EN_WE_BASE_TYPE_440ENS;
			//other
			if(base_type == EnWeType.EN_WE_TYPE_OTHER_CHECK_FILE_IN_DIR) return EnWeTypeBase.EN_WE_BASE_TYPE_OTHER;
			return EnWeTypeBase.EN_WE_BASE_TYPE_440ENS;
		}
		
		/// <summary>
		/// Fixed value, independent of any instance or type.
		/// </summary>
		static public int get_base_tab_index()
		{
			return 11;//пока по умолчанию 440 ens
		}

		/// <summary>
		/// Subclasses may override. By default the subject is the type description, or empty for an
		/// unlisted type.
		/// </summary>
		public virtual string get_default_subject()
		{
			return WeTypeToStr(n_type);
		}
		
		/// <summary>
		/// Gives the base types in this fixed order. EN_WE_BASE_TYPE_311P has a display string
		/// above but is not included here.
		/// </summary>
		static public List<EnWeTypeBase> enum_all_base_types()
		{
			List<EnWeTypeBase> l = new List<EnWeTypeBase>();
			l.Add(EnWeTypeBase.EN_WE_BASE_TYPE_440ENS);
			l.Add(EnWeTypeBase.EN_WE_BASE_TYPE_SKZI_CPRO);
			l.Add(EnWeTypeBase.EN_WE_BASE_TYPE_SKZI_SIG);
			l.Add(EnWeTypeBase.EN_WE_BASE_TYPE_OTHER);
			return l;
		}
		/// <summary>
		/// Only the 440ENS and OTHER bases have types. Both SKZI bases and any other value give an
		/// empty list.
		/// </summary>
		static public List<EnWeType> get_types_by_base_type(EnWeTypeBase bt)
		{
			List<EnWeType> l = new List<EnWeType>();
			if(bt == EnWeTypeBase.EN_WE_BASE_TYPE_440ENS)
			{
				l.Add(EnWeType.EN_WE_TYPE_440ENS_440_WAIT_UV_IN);
				l.Add(EnWeType.EN_WE_TYPE_440ENS_440_WAIT_FILE_KVIT_IN);
				
				l.Add(EnWeType.EN_WE_TYPE_440ENS_SMEV_WAIT_SEND);
				l.Add(EnWeType.EN_WE_TYPE_440ENS_SMEV_WAIT_ARCH_SMEV_SEND_KVIT);
				l.Add(EnWeType.EN_WE_TYPE_440ENS_SMEV_WAIT_ARCH_KVIT_IN);
				l.Add(EnWeType.EN_WE_TYPE_440ENS_SMEV_WAIT_FILE_KVIT_IN);
				l.Add(EnWeType.EN_WE_TYPE_440ENS_SMEV_CHECK_ADAPTER_DIRS);
				l.Add(EnWeType.EN_WE_TYPE_440ENS_SMEV_CHECK_ADAPTER_OVERFLOW_DIRS);
			}
						
			if(bt == EnWeTypeBase.EN_WE_BASE_TYPE_OTHER)
			{
				l.Add(EnWeType.EN_WE_TYPE_OTHER_CHECK_FILE_IN_DIR);
			}
			return l;
		}

		/// <summary>
		/// True when at least one s_we_events row matches both the element type and the integer
		/// key.
		/// </summary>
		protected bool is_exist_we_event_by_int_key(EnWeElType el_type, int key_data, PsDb db_conn)
		{
			long r_cnt = db_conn.do_scalar_query(@" SELECT COUNT(*) FROM s_we_events WHERE en_we_type_id=" + ((int)el_type).ToString() +
				" AND key_int_data=" + key_data.ToString(), true, true);
			if(r_cnt > 0) return true;
			return false;
		}
		
		/// <summary>
		/// Delete followed by insert leaves exactly one row for the (type, key) pair. last_check_dt
		/// is not set by this insert.
		/// </summary>
		protected void update_we_event_by_int_key(EnWeElType el_type, int key_data, bool was_fired, PsDb db_conn)
		{
			db_conn.do_command_query(@"DELETE FROM s_we_events WHERE en_we_type_id=" + ((int)el_type).ToString() +
				" AND key_int_data=" + key_data.ToString(), true, true);
			
			db_conn.do_command_query(@"INSERT INTO s_we_events(en_we_type_id, key_int_data, was_evt_fired) VALUES(" +((int)el_type).ToString() +
				"," + key_data.ToString() + "," + was_fired.ToString().ToLower() +")", true, true);
		}
		
		/// <summary>
		/// Changes the flag on every row of this element type, whatever its key_int_data.
		/// </summary>
		protected void update_was_fired_by_int_key(EnWeElType el_type, bool was_fired, PsDb db_conn)
		{
			db_conn.do_command_query("UPDATE s_we_events SET was_evt_fired = " + was_fired.ToString() +
				" WHERE en_we_type_id =" + ((int)el_type).ToString(), true, true);
		}
						
		/// <summary>
		/// Static overload without a key: it drops all rows of the type and inserts a single row
		/// stamped with the current local time.
		/// </summary>
		static public void update_we_event_by_int_key(EnWeElType el_type, bool was_fired, PsDb db_conn)
		{
			db_conn.do_command_query("DELETE FROM s_we_events WHERE en_we_type_id=" + ((int)el_type).ToString(), true, true);
			
			db_conn.do_command_query(@"INSERT INTO s_we_events(en_we_type_id, last_check_dt, was_evt_fired) VALUES(" + ((int)el_type).ToString() +
				"," + sql_utils.DateTime_ToSqlDateTimeStr(DateTime.Now, true) + "," + was_fired.ToString().ToLower() +")", true, true);
		}
		
		/// <summary>
		/// Same replace-all-then-insert as above, but it also stores text. The text goes through
		/// the :param01 parameter rather than being spliced into the SQL.
		/// </summary>
		static public void update_we_event_by_int_key_and_text(EnWeElType el_type, bool was_fired, string text, PsDb db_conn)
		{
			db_conn.do_command_query("DELETE FROM s_we_events WHERE en_we_type_id=" + ((int)el_type).ToString(), true, true);

			string upd_comm = @"INSERT INTO s_we_events(en_we_type_id, last_check_dt, was_evt_fired, key_text_data) VALUES(" + ((int)el_type).ToString() +
				"," + sql_utils.DateTime_ToSqlDateTimeStr(DateTime.Now, true) + "," + was_fired.ToString().ToLower() + ", :param01)";
				
			db_conn.do_command_query_par(upd_comm, new string[]{text}, true, true);		
		}
		
		/// <summary>
		/// Removes every state row of the element type, whichever key or text it carries.
		/// </summary>
		static public void delete_we_event_by_int_key(EnWeElType el_type, PsDb db_conn)
		{
			db_conn.do_command_query("DELETE FROM s_we_events WHERE en_we_type_id=" + ((int)el_type).ToString(), true, true);
		}

		/// <summary>
		/// Rows are read in ascending last_check_dt order, and each overwrites the outputs, so the
		/// latest row wins. For example, with rows 10:00/true and 10:05/false the method returns
		/// 10:05 and false. With no rows it returns DateTime.MinValue and false. A null fired flag
		/// keeps the value from an earlier row.
		/// </summary>
		static public DateTime get_last_event_time_by_int_key(EnWeElType el_type, PsDb db_conn, out bool was_evt_fired)
		{
			was_evt_fired = false;
			DateTime rez = DateTime.MinValue;
			NpgsqlDataReader reader = null;
			db_conn.do_exec_query(@"SELECT was_evt_fired, last_check_dt FROM s_we_events WHERE  en_we_type_id=" + ((int)el_type).ToString() +
				" ORDER BY last_check_dt",	out reader,	true, true);
			while(reader.Read())
			{
				if (reader["was_evt_fired"] != System.DBNull.Value) was_evt_fired = (bool)reader["was_evt_fired"];
				rez = (DateTime)reader["last_check_dt"];
			}
			reader.Close();
			return rez;
		}
		
		/// <summary>
		/// Same latest-row logic, plus key_text from the latest row. key_text is null if that row's
		/// column is DBNull, and "" if there are no rows.
		/// </summary>
		static public DateTime get_last_event_time_and_text_by_int_key(EnWeElType el_type, PsDb db_conn, out bool was_evt_fired, out string key_text)
		{
			key_text = "";
			was_evt_fired = false;
			DateTime rez = DateTime.MinValue;
			NpgsqlDataReader reader = null;
			db_conn.do_exec_query(@"SELECT was_evt_fired, key_text_data, last_check_dt FROM s_we_events WHERE  en_we_type_id=" + ((int)el_type).ToString() +
				" ORDER BY last_check_dt",	out reader,	true, true);
			while(reader.Read())
			{
				if (reader["was_evt_fired"] != System.DBNull.Value) was_evt_fired = (bool)reader["was_evt_fired"];
				key_text = reader["key_text_data"] as string;
				rez = (DateTime)reader["last_check_dt"];
			}
			reader.Close();
			return rez;
		}
		
		public virtual string get_user_description() {return "";}
		
		/// <summary>
		/// Builds a throwaway instance without a connection (id -1) only to ask check_ability.
		/// Types that create does not handle give false.
		/// </summary>
		static public bool check_ability_by_type(PsDb db_conn, EnWeType n_type)
		{
			RCWeNotify notif = create(n_type);
			if(notif != null)
			{
				return notif.check_ability(db_conn);
			}
			return false;
		}
		
		/// <summary>
		/// Uses a throwaway instance as in check_ability_by_type. Types that create does not handle
		/// give an empty string.
		/// </summary>
		static public string get_user_description_by_type(EnWeType n_type)
		{
			RCWeNotify notif = create(n_type);
			if(notif != null)
			{
				return notif.get_user_description();
			}
			return "";
		}
		
		/// <summary>
		/// With a connection, the id is the value returned by get_seq_and_incr and the name shows
		/// that value plus one. A return of 41 gives id 41 and the name suffix " (42)". Without a
		/// connection, id is -1 and the suffix is " (0)". Types with no branch here, such as
		/// EN_WE_TYPE_440ENS_440_WAIT_FILE_KVIT_IN, return null.
		/// </summary>
		static public RCWeNotify create(EnWeType we_type, PsDb db_conn = null)
		{
			RCWeNotify rez = null;
			int last_seq_val = -1;
			if(db_conn != null) last_seq_val = (int)(db_conn.get_seq_and_incr("s_tags_tag_id_seq", true));
			
			string s_type = WeTypeToStr(we_type) + " (" + (last_seq_val + 1).ToString() + ")";
			if(we_type == EnWeType.EN_WE_TYPE_440ENS_SMEV_WAIT_SEND)
			{
				rez = new RCWeNotify440ENS_SmevWaitSend(s_type, last_seq_val);
			}
			if(we_type == EnWeType.EN_WE_TYPE_440ENS_SMEV_WAIT_ARCH_SMEV_SEND_KVIT)
			{
				rez = new RCWeNotify440ENS_SmevWaitAck(s_type, last_seq_val);
			}
			if(we_type == EnWeType.EN_WE_TYPE_440ENS_440_WAIT_UV_IN)
			{
				rez = new RCWeNotify440ENS_SmevWaitIzvtub(s_type, last_seq_val);
			}
			if(we_type == EnWeType.EN_WE_TYPE_440ENS_SMEV_WAIT_ARCH_KVIT_IN)
			{
				rez = new RCWeNotify440ENS_SmevWaitKvitAfn(s_type, last_seq_val);
			}
			if(we_type == EnWeType.EN_WE_TYPE_440ENS_SMEV_CHECK_ADAPTER_DIRS)
			{
				rez = new RCWeNotify440ENS_SmevCheckAdapterDirs(s_type, last_seq_val);
			}
			if(we_type == EnWeType.EN_WE_TYPE_440ENS_SMEV_CHECK_ADAPTER_OVERFLOW_DIRS)
			{
				rez = new RCWeNotify440ENS_SmevCheckAdapterOverFlowDirs(s_type, last_seq_val);
			}
			if(we_type == EnWeType.EN_WE_TYPE_OTHER_CHECK_FILE_IN_DIR)
			{
				rez = new RCWeNotifyOther_CheckFileDir(s_type, last_seq_val);
			}
			
			return rez;
		}
		
		/// <summary>
		/// Default is that any type can be used. Subclasses may override it to consult the
		/// database.
		/// </summary>
		protected virtual bool check_ability(PsDb db_conn)
		{
			return true;
		}

		/// <summary>
		/// The cast follows n_type, so the runtime class must match the type code or an
		/// InvalidCastException is thrown. Types with no branch return null.
		/// </summary>
		static public RCWeNotify create_by_copy(RCWeNotify other)
		{
			RCWeNotify rez = null;
			if(other.n_type == EnWeType.EN_WE_TYPE_440ENS_SMEV_WAIT_SEND)
			{
				rez = new RCWeNotify440ENS_SmevWaitSend((RCWeNotify440ENS_SmevWaitSend)other);
			}
			if(other.n_type == EnWeType.EN_WE_TYPE_440ENS_SMEV_WAIT_ARCH_SMEV_SEND_KVIT)
			{
				rez = new RCWeNotify440ENS_SmevWaitAck((RCWeNotify440ENS_SmevWaitAck)other);
			}
			if(other.n_type == EnWeType.EN_WE_TYPE_440ENS_440_WAIT_UV_IN)
			{
				rez = new RCWeNotify440ENS_SmevWaitIzvtub((RCWeNotify440ENS_SmevWaitIzvtub)other);
			}
			if(other.n_type == EnWeType.EN_WE_TYPE_440ENS_SMEV_WAIT_ARCH_KVIT_IN)
			{
				rez = new RCWeNotify440ENS_SmevWaitKvitAfn((RCWeNotify440ENS_SmevWaitKvitAfn)other);
			}
			if(other.n_type == EnWeType.EN_WE_TYPE_440ENS_SMEV_CHECK_ADAPTER_DIRS)
			{
				rez = new RCWeNotify440ENS_SmevCheckAdapterDirs((RCWeNotify440ENS_SmevCheckAdapterDirs)other);
			}
			if(other.n_type == EnWeType.EN_WE_TYPE_440ENS_SMEV_CHECK_ADAPTER_OVERFLOW_DIRS)
			{
				rez = new RCWeNotify440ENS_SmevCheckAdapterOverFlowDirs((RCWeNotify440ENS_SmevCheckAdapterOverFlowDirs)other);
			}
			if(other.n_type == EnWeType.EN_WE_TYPE_OTHER_CHECK_FILE_IN_DIR)
			{
				rez = new RCWeNotifyOther_CheckFileDir((RCWeNotifyOther_CheckFileDir)other);
			}
			return rez;
		}
		
		/// <summary>
		/// Only not_type is read here to pick the subclass. The subclass's reader constructor then
		/// reads the remaining columns. Unhandled types return null.
		/// </summary>
		static public RCWeNotify create_from_db(NpgsqlDataReader reader)
		{
			RCWeNotify rez = null;
			EnWeType we_type = (EnWeType)reader["not_type"];
			if(we_type == EnWeType.EN_WE_TYPE_440ENS_SMEV_WAIT_SEND)
			{
				rez = new RCWeNotify440ENS_SmevWaitSend(reader);
			}
			if(we_type == EnWeType.EN_WE_TYPE_440ENS_SMEV_WAIT_ARCH_SMEV_SEND_KVIT)
			{
				rez = new RCWeNotify440ENS_SmevWaitAck(reader);
			}
			if(we_type == EnWeType.EN_WE_TYPE_440ENS_440_WAIT_UV_IN)
			{
				rez = new RCWeNotify440ENS_SmevWaitIzvtub(reader);
			}
			if(we_type == EnWeType.EN_WE_TYPE_440ENS_SMEV_WAIT_ARCH_KVIT_IN)
			{
				rez = new RCWeNotify440ENS_SmevWaitKvitAfn(reader);
			}
			if(we_type == EnWeType.EN_WE_TYPE_440ENS_SMEV_CHECK_ADAPTER_DIRS)
			{
				rez = new RCWeNotify440ENS_SmevCheckAdapterDirs(reader);
			}
			if(we_type == EnWeType.EN_WE_TYPE_440ENS_SMEV_CHECK_ADAPTER_OVERFLOW_DIRS)
			{
				rez = new RCWeNotify440ENS_SmevCheckAdapterOverFlowDirs(reader);
			}
			if(we_type == EnWeType.EN_WE_TYPE_OTHER_CHECK_FILE_IN_DIR)
			{
				rez = new RCWeNotifyOther_CheckFileDir(reader);
			}
			return rez;
		}
				
		//получение конфигурации с корневого узла
		public void read_from_node(XmlNode node_in)
		{
			// Each attribute must be present or a NullReferenceException is thrown. The values are
			// parsed in the forms export_out writes, e.g. is_active as "True"/"False" from
			// bool.ToString.
			id =  int.Parse(node_in.Attributes["not_id"].Value);
			name = node_in.Attributes["not_name"].Value;
			
			is_active = bool.Parse(node_in.Attributes["is_active"].Value);
			
			n_type = (EnWeType)int.Parse(node_in.Attributes["not_type"].Value);
			n_type_base = (EnWeTypeBase)int.Parse(node_in.Attributes["not_type_base"].Value);
			
			is_temporary = false;
			// Marked as stored before the payload is unpacked. The element's inner XML is handed
			// to the subclass exactly as export_out wrote it.
			unpack_from_xml(node_in.InnerXml);
		}
		
		//сохранение для экспорта
		public XmlElement export_out(XmlDocument doc)
		{
			// Writes the type and base type as integers, and read_from_node parses them back the
			// same way.
			XmlElement el = doc.CreateElement(xml_class_name);
			el.SetAttribute("not_id", id.ToString());
			el.SetAttribute("not_type", ((int)n_type).ToString());
			el.SetAttribute("not_type_base", ((int)n_type_base).ToString());
			el.SetAttribute("not_name", name);
			el.SetAttribute("is_active", is_active.ToString());
			// Setting InnerXml parses the subclass string, so get_xml_val must return a
			// well-formed fragment or XmlException is thrown.
			el.InnerXml = get_xml_val();
			return el;
		}
		
		/// <summary>
		/// Inserts using the imported id with no existence check, unlike save_to_db. Name and XML
		/// go as :param01 and :param02.
		/// </summary>
		public void save_to_db_import(PsDb db_conn)
		{			
			db_conn.do_command_query_par(@"INSERT INTO s_we_notifications(" +
				 " not_id, not_type, not_type_base, not_name, not_data, is_active)" +
				"VALUES (" + id.ToString() + ", "  + ((int)n_type).ToString() + "," + ((int)n_type_base).ToString() +  ", :param01, :param02, " +
				sql_utils.Bool_ToSql(is_active) +")", new string[]{name, get_xml_val()}, true, true);
		}

		/// <summary>
		/// Returns short file names for the given _tr_file_id in file_id order. The list is empty
		/// when nothing matches and may contain null for DBNull names.
		/// </summary>
		protected List<string> get_files_list_in_afn_by_tr_id(long tr_id, PsDb db_conn)
		{
			List<string> f_list = new List<string>();
			NpgsqlDataReader reader = null;
			db_conn.do_exec_query("SELECT f_short_name FROM s_fns_files WHERE _tr_file_id = " + tr_id.ToString() + " ORDER BY file_id",
				out reader, true, true);									
			while(reader.Read())
			{
				f_list.Add(reader["f_short_name"] as string);
			}
			reader.Close();
			return f_list;
		}
		
		public void save_to_db(PsDb db_conn)
		{
			// Upsert by not_id: an existing row is updated, otherwise a new one is inserted. Name
			// and XML are always passed as parameters.
			long cnt = db_conn.do_scalar_query("SELECT COUNT(*) FROM s_we_notifications WHERE not_id = " + id.ToString(), true, true);
			if (cnt > 0)
			{
				db_conn.do_command_query_par(@"UPDATE s_we_notifications SET not_type=" + ((int)n_type).ToString() + 
					", not_type_base=" + ((int)n_type_base).ToString() + ", not_name= :param01" +
				  ", not_data= :param02" + ", is_active=" + sql_utils.Bool_ToSql(is_active) +
				  " WHERE not_id =" + id.ToString(), new string[]{name, get_xml_val()}, true, true);	
			}
			else
			{
				db_conn.do_command_query_par(@"INSERT INTO s_we_notifications(" +
					" not_id, not_type, not_type_base, not_name, not_data, is_active)" +
					"VALUES (" + id.ToString() + ", "  + ((int)n_type).ToString() + "," + ((int)n_type_base).ToString() +  ", :param01, :param02, " +
					sql_utils.Bool_ToSql(is_active) +")", new string[]{name, get_xml_val()}, true, true);				
			}
			// Both save_to_db and delete_from_db advance this sequence after changing
			// s_we_notifications.
			db_conn.get_seq_and_incr("s_notifications_state_seq", true);
		}
		
		static protected void add_warn_exc(Exception e1)
		{
			// Logs at most one exception per 30 minutes across all instances, and drops the rest.
			// If one is logged at 12:00, one at 12:10 is dropped and one at 12:31 is logged. The
			// first call is always logged because the stamp starts at MinValue.
			double t_minus = -30.0;//раз в полчаса
			if(last_warn_msg_time != DateTime.MinValue)
			{
				if(last_warn_msg_time > DateTime.Now.AddMinutes(t_minus)) return;
			}
			last_warn_msg_time = DateTime.Now;
			new REvent(e1).log();
		}
				
		public void delete_from_db(PsDb db_conn)		
		{
			// Deletes only the notification row. State rows in s_we_events are not touched here.
			db_conn.do_command_query("DELETE FROM s_we_notifications WHERE not_id = " + id.ToString(), true, true);
			db_conn.get_seq_and_incr("s_notifications_state_seq", true);
		}
		
		/// <summary>
		/// Read-only access to the type. It is set only by the constructors and read_from_node.
		/// </summary>
		public EnWeType get_type
		{
			get
			{
				return n_type;
			}
		}
		public EnWeTypeBase get_base_type
		{
			get
			{
				return n_type_base;
			}
		}
	}
}
