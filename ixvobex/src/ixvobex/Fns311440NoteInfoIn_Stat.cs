/*
 * Collects statistics on one incoming archive of response data and saves them as an XML fragment.
 * A new instance is built from a session id and sorting modes and filled through add_ed_doc and
 * add_sd_doc. It is then closed with on_end_add_docs, which builds the sorted combined name list,
 * and exclude_file_from can later drop a failed file together with its database message row.
 * get_xml_val writes the state out and the string constructor reads it back, but arch_list_f_count
 * and f_names_db_keys are never written, so a restored instance has them at 0 and empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Xml;

namespace ixvobex
{
		// ----------------------------------------------------------------------------------
		// Fns311440NoteInfoIn_Stat
		// ----------------------------------------------------------------------------------
        public class Fns311440NoteInfoIn_Stat
        {
			// Объект содержит статистику по входному ИМ-файлу с ответными данными от ФНС/ФСС/ПФР/СФР
			// (по поступившему вх. ИМ-пакету)

			#region ФАЙЛОВЫЕ ДАННЫЕ ДЛЯ СОХРАНЕНИЯ И ДОСТУПА ИЗ ОБОЛОЧКИ ...
			
			public string att_f_name = ""; // ИМ-архив с ответными данными от ФНС/ФСС/ПФР/СФР
			public string tr_f_name = "";  // ИМ-архив с запросом на данные (105.29/309)

			
			#endregion 

            // ------------------------------------------------------------------------------
            #region ПЕРЕМЕННЫЕ 

			// тип INC_ARCH, ответ по q105.29 или q309

			// для контроля кол-ва сканов надо знать кол-во файлов в запросе q105.29
			public int arch_list_f_count = 0;
            /// <summary>
            /// The type flags below are stored and round-tripped only; no method in this class
            /// reads or sets them.
            /// </summary>
            public bool is_kvit_cb_type = false; // квитанция на входящий ИМ-пакет

            // если тип INC_ARCH (то есть is_kvit_cb_type==false), то дальнейшая информация 
            // признак that tr_f_name начинается c NAR, c SFR
            public bool is_arch_fns_type = false; // ответные данные от ФНС
            public bool is_arch_fss_type = false; // ответные данные от ФСС
            public bool is_arch_pfr_type = false; // ответные данные от ПФР
            public bool is_arch_sfr_type = false; // ответные данные от СФР

            // пакет получен в режиме СМЭВ
            public bool is_smev_mode = false;


            // все файлы в пакете q_in_naprav_i_b
            // файлы, которые oib-скан надо привязать к исходному отправленному файлу импорта
            protected List<string> ed_f_names = new List<string>();
            // файлы, которые oib-скан не надо привязывать
            protected List<string> sd_f_names = new List<string>();
            // общий набор
            protected List<string> all_f_names = new List<string>();


            // имя входящего сообщения - квитанции, в котором мы приняли архив... для показа ошибки на экран...
            public string uv_kvit_fname = "";

            /// <summary>
            /// Raised by one on each exclude_file_from call, whether or not the name was found in
            /// the lists.
            /// </summary>
            public int err_count = 0; // сколько файлов исключено из пакета из-за ошибок
            public int warn_count = 0; // сколько предупреждений при обработке


            // время, когда был сформирован источник данных (IM-пакет с файлами аттача)
            public DateTime t_create = DateTime.MinValue;
            public string sess_id = "";

            /// <summary>
            /// Maps a short file name to its database message id. It is filled by add_ed_doc and
            /// add_sd_doc and read by exclude_file_from, and a repeated name keeps only the last
            /// id.
            /// </summary>
            public SortedList<string, long> f_names_db_keys = new SortedList<string, long>();

            #endregion

            // ----------------------------------------------------------------------------------
            #region ЧТЕНИЕ/ПАРСИНГ ДАННЫХ

			public Fns311440NoteInfoIn_Stat(string _sess_id, EFns440OptInArchSorting? in_arch_440_mode = null, EFns311OptInArchSorting? in_311_mode = null)
			{
				t_create = DateTime.Now;
				sess_id = _sess_id;

				// SMEV mode is on when the 440 mode is one of its three SMEV values. The 311 mode
				// is consulted only when no 440 mode is given, so a non-SMEV 440 mode leaves the
				// flag false even if the 311 mode is an SMEV one.
				if ((in_arch_440_mode.HasValue && (in_arch_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV || in_arch_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403 || in_arch_440_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952)) ||
					(!in_arch_440_mode.HasValue && in_311_mode.HasValue && (in_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FNS || in_311_mode == EFns311OptInArchSorting.FNS_IN_SORT_311_SMEV_FSR))
				   )
				{
					is_smev_mode = true;
				}
            }

            /// <summary>
            /// Rebuilds an instance from get_xml_val output. Elements are matched by name, so their
            /// order does not matter, and a missing element leaves its field at the default. A
            /// missing root element returns an instance with all defaults, including t_create at
            /// DateTime.MinValue.
            /// </summary>
            public Fns311440NoteInfoIn_Stat(string xml_val)
            {
				XmlDocument doc = new XmlDocument();
				StringReader sr = new StringReader(xml_val);
				doc.Load(sr);

				XmlNode root_note = doc.GetElementsByTagName(xml_class_name)[0];
				if (root_note == null)
					return;

				for (int i = 0; i < root_note.ChildNodes.Count; i++)
				{
					// Each child node is cast to XmlElement, so the fragment is expected to hold
					// only element children under the root.
					XmlElement child_elem = (XmlElement)root_note.ChildNodes[i];
					string val = child_elem.InnerText;

					if (child_elem.Name == "att_f_name")
						att_f_name = val;

					if (child_elem.Name == "tr_f_name")
						tr_f_name = val;



					if (child_elem.Name == "is_kvit_cb_type")
						is_kvit_cb_type = bool.Parse(val);
					if (child_elem.Name == "is_arch_fns_type")
						is_arch_fns_type = bool.Parse(val);
					if (child_elem.Name == "is_arch_fss_type")
						is_arch_fss_type = bool.Parse(val);
					if (child_elem.Name == "is_arch_pfr_type")
						is_arch_pfr_type = bool.Parse(val);
					if (child_elem.Name == "is_arch_sfr_type")
						is_arch_sfr_type = bool.Parse(val);



					// Each element with one of these names appends one entry, so a list is rebuilt
					// from repeated same-named elements in document order.
					if (child_elem.Name == "ed_f_names")
						ed_f_names.Add(val);
					if (child_elem.Name == "sd_f_names")
						sd_f_names.Add(val);
					if (child_elem.Name == "all_f_names")
						all_f_names.Add(val);

					if (child_elem.Name == "err_count")
						err_count = int.Parse(val);
					if (child_elem.Name == "warn_count")
						warn_count = int.Parse(val);


					if (child_elem.Name == "uv_kvit_fname")
						uv_kvit_fname = val;


					if (child_elem.Name == "t_create")
						t_create = xml_utils.read_date_time_type1(val);

					if (child_elem.Name == "sess_id")
						sess_id = val;

					if (child_elem.Name == "is_smev_mode")
						is_smev_mode = bool.Parse(val);
				}
            }

            /// <summary>
            /// Adds a file whose scan must be tied to the original sent import file and records its
            /// database id. Calling it twice with one name lists the name twice but keeps only the
            /// last id.
            /// </summary>
            public void add_ed_doc(string short_f_name, long _db_id)
            {
                ed_f_names.Add(short_f_name);
                f_names_db_keys[short_f_name] = _db_id;
            }

            /// <summary>
            /// Works like add_ed_doc, but for files whose scan is not tied to a sent file.
            /// </summary>
            public void add_sd_doc(string short_f_name, long _db_id)
            {
                sd_f_names.Add(short_f_name);
                f_names_db_keys[short_f_name] = _db_id;
            }

            /// <summary>
            /// Sorts both groups, appends them to all_f_names, then sorts the combined list so
            /// get_file_names returns one ordered list; for example ed {B,A} and sd {C} give
            /// all_f_names {A,B,C}. Call it once after the last add, because a second call appends
            /// every name again.
            /// </summary>
            public void on_end_add_docs()
            {
                if (ed_f_names.Count > 0)
                    ed_f_names.Sort();
                if (sd_f_names.Count > 0)
                    sd_f_names.Sort();
                for (int i = 0; i < ed_f_names.Count; i++)
                    all_f_names.Add(ed_f_names[i]);
                for (int i = 0; i < sd_f_names.Count; i++)
                    all_f_names.Add(sd_f_names[i]);

                all_f_names.Sort();
            }

			/// <summary>
			/// Drops a file that failed processing. Only the name part of the path is matched
			/// against names added earlier; List.Remove deletes the first occurrence and does
			/// nothing if the name is absent.
			/// </summary>
			public void exclude_file_from(string full_f_path, PsDb db_conf, EFnsVolumeType _vol_type)
			{
				string s_f_name = Path.GetFileName(full_f_path);

				ed_f_names.Remove(s_f_name);
				sd_f_names.Remove(s_f_name);
				all_f_names.Remove(s_f_name);
				err_count++;

				// удалим этот файл из таблицы сообщений
				if (f_names_db_keys.ContainsKey(s_f_name))
				{
					// The database row is removed only when the name got an id through add_ed_doc
					// or add_sd_doc in this instance, since ids are not restored from XML.
					long db_id = f_names_db_keys[s_f_name];
					FnsDbFactory db_fac = new FnsDbFactory(db_conf, _vol_type, EDocIOType.DOC_IN);
					db_fac.remove_msg_files(new List<long>() { db_id }, false);
				}

			}

            /// <summary>
            /// Returns the live list rather than a new one, so a caller that changes it changes
            /// this instance's state.
            /// </summary>
            public List<string> get_file_names
            {
                get { return all_f_names; }
            }
            public int get_ed_count
            {
                get { return ed_f_names.Count; }
            }
            public int get_sd_count
            {
                get { return sd_f_names.Count; }
            }
            #endregion

            // ----------------------------------------------------------------------------------
            #region ГЕНЕРАЦИЯ ДАННЫХ

            protected const string xml_class_name = "Fns311440NoteInfoIn_Stat";

            /// <summary>
            /// Writes a root element named after the class with one child per field. List fields go
            /// through form_string_list_value and t_create through the date-time helper, and the
            /// XML constructor reads these same names back.
            /// </summary>
            public string get_xml_val()
            {
                string begin_prefix = xml_class_name;

                string result =
                    "<" + begin_prefix + ">\r\n" +
                    xml_utils.form_child_elem_value("att_f_name", this.att_f_name) +
                    xml_utils.form_child_elem_value("tr_f_name", this.tr_f_name) +
                    xml_utils.form_child_elem_value("is_kvit_cb_type", this.is_kvit_cb_type.ToString()) +
                    xml_utils.form_child_elem_value("is_arch_fns_type", this.is_arch_fns_type.ToString()) +
                    xml_utils.form_child_elem_value("is_arch_fss_type", this.is_arch_fss_type.ToString()) +
                    xml_utils.form_child_elem_value("is_arch_pfr_type", this.is_arch_pfr_type.ToString()) +
                    xml_utils.form_child_elem_value("is_arch_sfr_type", this.is_arch_sfr_type.ToString()) +
                    xml_utils.form_string_list_value("ed_f_names", this.ed_f_names) +
                    xml_utils.form_string_list_value("sd_f_names", this.sd_f_names) +
                    xml_utils.form_string_list_value("all_f_names", this.all_f_names) +
                    xml_utils.form_child_elem_value("err_count", this.err_count.ToString()) +
                    xml_utils.form_child_elem_value("warn_count", this.warn_count.ToString()) +
                    xml_utils.form_child_elem_value("uv_kvit_fname", this.uv_kvit_fname) +

					xml_utils.form_child_elem_value_date_time1("t_create", this.t_create) +
                    xml_utils.form_child_elem_value("sess_id", this.sess_id) +
					xml_utils.form_child_elem_value("is_smev_mode", this.is_smev_mode.ToString()) +

					"</" + begin_prefix + ">\r\n";
                return result;
            }
            #endregion
        }

}
