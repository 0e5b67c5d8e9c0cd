/*
 * Loads tiered addressee reference books and a code-to-name rubric list from XML, and builds,
 * reads and writes outgoing request and response form XML files. Alongside this, the ixvobex part
 * provides a lazily created resource lookup for a bitmap and a shared settings instance.
 * RCEpvvRecDictionary loads level 1 (TypeIE to Subjects1) first, because level 2 validates each
 * TypeIE against it and copies its subject. Level-2 items are grouped by TypeIE and level-3 items
 * by TypeIE2, so a chosen level-2 item leads to its level-3 list. RCEpvvSaddOutForm takes the
 * chosen items to fill its addressee fields and then saves itself, or it is rebuilt by reading a
 * saved file back.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Npgsql;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Windows.Forms;

namespace ixvobex
{
	namespace Properties
	{

		/// <summary>
		///   Класс ресурса со строгими типами для поиска локализованных строк и т.д.
		/// </summary>
		// Этот класс создан автоматически классом StronglyTypedResourceBuilder
		// с помощью такого средства, как ResGen или Visual Studio.
		// Чтобы добавить или удалить член, измените файл .ResX и снова запустите ResGen
		// с параметром /str или перестройте свой проект VS.
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
		internal class Resources
		{
			/// <summary>
			/// Stays null until the first read of ResourceManager creates the manager and caches it
			/// here for later calls.
			/// </summary>
			private static global::System.Resources.ResourceManager resourceMan;

			/// <summary>
			/// While null, GetObject falls back to the thread's current UI culture, so resources
			/// follow the UI language unless Culture is set.
			/// </summary>
			private static global::System.Globalization.CultureInfo resourceCulture;

			[global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
			internal Resources()
			{
			}

			/// <summary>
			///   Возвращает кэшированный экземпляр ResourceManager, использованный этим классом.
			/// </summary>
			[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
			internal static global::System.Resources.ResourceManager ResourceManager
			{
				get
				{
					if (object.ReferenceEquals(resourceMan, null))
					{
						// The base name must match the name of the embedded resources in this
						// assembly, otherwise GetObject throws MissingManifestResourceException.
						global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ixvobex.Properties.Resources", typeof(Resources).Assembly);
						resourceMan = temp;
					}
					return resourceMan;
				}
			}

			/// <summary>
			///   Перезаписывает свойство CurrentUICulture текущего потока для всех
			///   обращений к ресурсу с помощью этого класса ресурса со строгими типами.
			/// </summary>
			[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
			internal static global::System.Globalization.CultureInfo Culture
			{
				get
				{
					return resourceCulture;
				}
				set
				{
					resourceCulture = value;
				}
			}

			/// <summary>
			///   Ищет локализованный ресурс типа System.Drawing.Bitmap.
			/// </summary>
			internal static global::System.Drawing.Bitmap navigate_close
			{
				get
				{
					// If the lookup returns null, the cast yields null. A resource that exists but
					// is not a Bitmap makes the cast throw InvalidCastException.
					object obj = ResourceManager.GetObject("navigate_close", resourceCulture);
					return ((global::System.Drawing.Bitmap)(obj));
				}
			}
		}





		[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "14.0.0.0")]
		internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
		{

			/// <summary>
			/// Created once during type initialisation and handed out through Default. Synchronized
			/// wraps it so that property access on the settings is synchronized across threads.
			/// </summary>
			private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

			public static Settings Default
			{
				get
				{
					return defaultInstance;
				}
			}

		}
	}
}
namespace epvv_workflow
{
	/// <summary>
	/// Holds the fields that level-2 and level-3 entries share: the TypeIE2 link key, addressee,
	/// organization and DirSDS folder. The constructors are protected, so instances only come from
	/// the derived classes. The copy constructor copies the string references, which is enough
	/// because strings are immutable.
	/// </summary>
	public class RCEpvvRecBookItemBase
	{
		public string type_ie2 = "", addressee = "", organization = "", dir_sds = "";
		protected RCEpvvRecBookItemBase(string _ie2, string addr, string org, string dir)
		{
			type_ie2 = _ie2;
			addressee = addr;
			organization = org;
			dir_sds = dir;
		}
		protected RCEpvvRecBookItemBase(RCEpvvRecBookItemBase _other)
		{
			type_ie2 = _other.type_ie2;
			addressee = _other.addressee;
			organization = _other.organization;
			dir_sds = _other.dir_sds;
		}
	}

	/// <summary>
	/// A level-2 entry. type_ie is its level-1 key, and subject1 is the level-1 subject text that
	/// load_book2 copies in at load time, so the entry carries all upper levels with it.
	/// </summary>
	public class RCEpvvRecBookItem2 : RCEpvvRecBookItemBase
	{
		public string type_ie = "", subject2 = "", subject1 = "";
		public RCEpvvRecBookItem2(string _type_ie, string _type_ie2, string _addressee, string _org, string _dir, string subj2, string subj1) : base(_type_ie2, _addressee, _org, _dir)
		{
			type_ie = _type_ie;
			subject2 = subj2;
			subject1 = subj1;
		}
		public RCEpvvRecBookItem2(RCEpvvRecBookItem2 _other) : base(_other)
		{
			type_ie = _other.type_ie;
			subject2 = _other.subject2;
			subject1 = _other.subject1;
		}
		/// <summary>
		/// True when type_ie2 is empty, meaning no level-3 list can be reached from this entry.
		/// get_items3_by_item2 returns null for such an entry.
		/// </summary>
		public bool is_end_point_address()
		{
			if (type_ie2 != "") { return false; }
			return true;
		}
	}

	/// <summary>
	/// A level-3 entry. Its inherited type_ie2 is the key that groups it under the level-2 entries
	/// that carry the same TypeIE2.
	/// </summary>
	public class RCEpvvRecBookItem3 : RCEpvvRecBookItemBase
	{
		public string subject3 = "";
		public RCEpvvRecBookItem3(string _type_ie2, string _addressee, string _org, string _dir, string subj3) : base(_type_ie2, _addressee, _org, _dir)
		{
			subject3 = subj3;
		}
		public RCEpvvRecBookItem3(RCEpvvRecBookItem3 _other) : base(_other)
		{
			subject3 = _other.subject3;
		}
	}

	// класс справочника рубрик
	public class RCEpvvRubricDictionary
	{
		/// <summary>
		/// Maps Code to Name, ordered by Code under the default string comparer, so get_st_values
		/// returns names in that code order.
		/// </summary>
		protected SortedList<string, string> key_values = new SortedList<string, string>();
		/// <summary>
		/// Reads every Item child of the root element and keeps the ones that have both a non-empty
		/// Code and a non-empty Name. When a Code repeats, the later Item overwrites the earlier
		/// one. Exceptions from loading or parsing the file propagate to the caller.
		/// </summary>
		public RCEpvvRubricDictionary(string dict_full_f_path)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(dict_full_f_path);
			key_values.Clear();
			XmlElement root = doc.DocumentElement;
			bool loaded_items = false;
			foreach (XmlNode nd in root.ChildNodes)
			{
				// The cast requires every child of the root to be an element. A comment or text
				// node directly under the root makes it throw InvalidCastException.
				XmlElement item_el = (XmlElement)nd;
				if (item_el.Name != "Item") { continue; }

				string str_name = "", str_code = "";
				foreach (XmlAttribute xa in item_el.Attributes)
				{
					if (xa.Name == "Name") { str_name = xa.Value; }
					if (xa.Name == "Code") { str_code = xa.Value; }
				}

				if ((str_code != "") && (str_name != ""))
				{
					key_values[str_code] = str_name;
				}

				// This is set for every Item element, including ones skipped for a missing Code or
				// Name, so the check below throws only when the root has no Item children at all.
				loaded_items = true;
			}

			if (!loaded_items) { throw new Exception("При загрузке справочника уровня-1 загружено 0-элементов!"); }
		}
		// вернуть все значения
		public List<string> get_st_values()
		{
			// Walks the keys in sorted order and collects the matching names, so duplicate names
			// appear once per code.
			List<string> list = new List<string>();
			foreach (string k in key_values.Keys)
			{
				list.Add(key_values[k]);
			}
			return list;
		}
		// получить ключ по значению
		public string get_st_key_by_value(string st_val)
		{
			// Returns the first code, in sorted key order, whose name equals st_val, and "" when
			// none matches. For example, with {"01":"A","02":"A"}, asking for "A" gives "01".
			if (key_values.ContainsValue(st_val))
			{
				foreach (string k in key_values.Keys)
				{
					if (key_values[k] == st_val)
					{ return k; }
				}
			}
			return "";
		}
	}

	// класс для работы со всеми тремя справочниками
	public class RCEpvvRecDictionary
	{
		public const string ref_book_db_name1 = "Справочник Тематики 1 уровня";
		public const string ref_book_db_name2 = "Справочник адресатов 2 уровня";
		public const string ref_book_db_name3 = "Справочник адресатов 3 уровня";
		public const string rubric_db_name = "Рубрики САДД для формы";

		public const string ref_book_fname1 = "RefBook_Subjects_1_level.xml";
		public const string ref_book_fname2 = "RefBook_Subjects_2_level.xml";
		public const string ref_book_fname3 = "RefBook_Subjects_3_level.xml";
		public const string rubric_fname = "SADDRubricsReportForm.xml";

		/// <summary>
		/// Loads the books in the order 1, 2, 3. Level 1 must come first because load_book2 looks
		/// up each TypeIE in book_lvl1 and throws if it is missing. If any load throws, the finally
		/// block empties all three books and the exception still propagates out of the constructor.
		/// </summary>
		public RCEpvvRecDictionary(string recbook1_fpath, string recbook2_fpath, string recbook3_fpath)
		{
			book_lvl1.Clear();
			book_lvl2.Clear();
			book_lvl3.Clear();
			bool loaded = false;
			try
			{
				load_book1(recbook1_fpath);
				load_book2(recbook2_fpath);
				load_book3(recbook3_fpath);
				loaded = true;
			}
			finally
			{
				if (!loaded)
				{
					book_lvl1.Clear();
					book_lvl2.Clear();
					book_lvl3.Clear();
				}
			}
		}

		/// <summary>
		/// Maps the TypeIE attribute to Subjects1 for each Item that has a non-empty Subjects1. An
		/// Item without TypeIE is stored under the key "". The method throws when no Item
		/// qualified.
		/// </summary>
		protected void load_book1(string full_f_path)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(full_f_path);
			book_lvl1.Clear();
			XmlElement root = doc.DocumentElement;
			string type_ie = "", subjects1 = "";
			bool loaded_items = false;
			foreach (XmlNode nd in root.ChildNodes)
			{
				XmlElement item_el = (XmlElement)nd;
				if (item_el.Name != "Item") { continue; }

				// Reset for each Item, so attributes read from the previous Item do not carry over
				// to one that lacks them.
				type_ie = ""; subjects1 = "";
				foreach (XmlAttribute xa in item_el.Attributes)
				{
					if (xa.Name == "TypeIE") { type_ie = xa.Value; }
					if (xa.Name == "Subjects1") { subjects1 = xa.Value; }
				}

				if (subjects1 != "")
				{
					// A repeated TypeIE overwrites the earlier subject: the last Item wins.
					book_lvl1[type_ie] = subjects1;
					loaded_items = true;
				}
			}

			if (!loaded_items) { throw new Exception("При загрузке справочника уровня-1 загружено 0-элементов!"); }
		}

		/// <summary>
		/// Builds level-2 entries for Items that have both Subjects2 and TypeIE, and appends them
		/// to a list per TypeIE in file order. For example, an Item with TypeIE="A" and
		/// Subjects2="X", with book_lvl1["A"]="S", becomes an entry whose subject2 is "X" and
		/// subject1 is "S", added to book_lvl2["A"].
		/// </summary>
		protected void load_book2(string full_f_path)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(full_f_path);
			book_lvl2.Clear();
			XmlElement root = doc.DocumentElement;

			string org = "", type_ie = "", type_ie2 = "", subjects2 = "", dir_sds = "", addressee = "";
			bool loaded_items = false;
			foreach (XmlNode nd in root.ChildNodes)
			{
				XmlElement item_el = (XmlElement)nd;
				if (item_el.Name != "Item") { continue; }

				// Cleared for each Item so that an attribute missing from this Item does not
				// inherit the previous Item's value.
				org = ""; type_ie = ""; type_ie2 = ""; subjects2 = ""; dir_sds = ""; addressee = "";
				foreach (XmlAttribute xa in item_el.Attributes)
				{
					if (xa.Name == "Organization") { org = xa.Value; }
					if (xa.Name == "DirSDS") { dir_sds = xa.Value; }
					if (xa.Name == "TypeIE") { type_ie = xa.Value; }
					if (xa.Name == "TypeIE2") { type_ie2 = xa.Value; }
					if (xa.Name == "Addressee") { addressee = xa.Value; }
					if (xa.Name == "Subjects2") { subjects2 = xa.Value; }
				}

				if ((subjects2 != "") && (type_ie != ""))
				{
					// A single unknown TypeIE aborts the whole load, and with it the
					// RCEpvvRecDictionary constructor.
					if (!book_lvl1.ContainsKey(type_ie)) { throw new Exception("ie со значением " + type_ie + " - не найден в справочнике первого уровня!"); }

					RCEpvvRecBookItem2 nw = new RCEpvvRecBookItem2(type_ie, type_ie2, addressee, org, dir_sds, subjects2, book_lvl1[type_ie]);

					if (!book_lvl2.ContainsKey(type_ie))
					{
						book_lvl2[type_ie] = new List<RCEpvvRecBookItem2>();
					}

					book_lvl2[type_ie].Add(nw);
					loaded_items = true;
				}
			}

			if (!loaded_items) { throw new Exception("При загрузке справочника уровня-2 загружено 0-элементов!"); }
		}

		/// <summary>
		/// Groups entries with both Subject and TypeIE2 by TypeIE2, in file order. Unlike level 2,
		/// it does not cross-check that any level-2 entry uses that TypeIE2.
		/// </summary>
		protected void load_book3(string full_f_path)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(full_f_path);
			book_lvl3.Clear();
			XmlElement root = doc.DocumentElement;

			string org = "", type_ie2 = "", subject = "", dir_sds = "", addressee = "";
			bool loaded_items = false;
			foreach (XmlNode nd in root.ChildNodes)
			{
				XmlElement item_el = (XmlElement)nd;
				if (item_el.Name != "Item") { continue; }

				org = ""; type_ie2 = ""; subject = ""; dir_sds = ""; addressee = "";
				foreach (XmlAttribute xa in item_el.Attributes)
				{
					if (xa.Name == "Organization") { org = xa.Value; }
					if (xa.Name == "DirSDS") { dir_sds = xa.Value; }
					if (xa.Name == "TypeIE2") { type_ie2 = xa.Value; }
					if (xa.Name == "Addressee") { addressee = xa.Value; }
					if (xa.Name == "Subject") { subject = xa.Value; }
				}

				if ((subject != "") && (type_ie2 != ""))
				{
					RCEpvvRecBookItem3 nw = new RCEpvvRecBookItem3(type_ie2, addressee, org, dir_sds, subject);
					if (!book_lvl3.ContainsKey(type_ie2))
					{
						book_lvl3[type_ie2] = new List<RCEpvvRecBookItem3>();
					}
					book_lvl3[type_ie2].Add(nw);
					loaded_items = true;
				}
			}

			if (!loaded_items) { throw new Exception("При загрузке справочника уровня-3 загружено 0-элементов!"); }
		}

		// получить все элементы 3-го уровня по элементу второго
		public List<RCEpvvRecBookItem3> get_items3_by_item2(RCEpvvRecBookItem2 item2)
		{
			if (item2.type_ie2 == "") { return null; }
			if (book_lvl3.ContainsKey(item2.type_ie2)) { return book_lvl3[item2.type_ie2]; }
			return null;
		}

		// получить все элементы по типу ИЭ - 2-го уровня
		public List<RCEpvvRecBookItem2> get_items2_by_ie(string ie)
		{
			// Returns the stored list for this TypeIE, or null when the book has no entry for it.
			// The list is not copied.
			if (book_lvl2.ContainsKey(ie)) { return book_lvl2[ie]; }
			return null;
		}

		// получить все пары - тип-ИЭ и соответствующий ему тематики!
		public void get_book_lvl1(List<string> book_keys, List<string>  book_values)
		{
			book_keys.Clear();
			book_values.Clear();
			for (int i = 0; i < book_lvl1.Keys.Count; ++i)
			{
				string key = book_lvl1.Keys[i];
				book_keys.Add(key);
				book_values.Add(book_lvl1[key]);
			}
		}

		/// <summary>
		/// The level-1 book maps TypeIE to Subjects1. The level-2 book is keyed by TypeIE and the
		/// level-3 book by TypeIE2; each holds its entries in file order.
		/// </summary>
		protected SortedList<string, string> book_lvl1 = new SortedList<string, string>();
		protected SortedList<string, List<RCEpvvRecBookItem2> > book_lvl2 = new SortedList<string, List<RCEpvvRecBookItem2> >();
		protected SortedList<string, List<RCEpvvRecBookItem3> > book_lvl3 = new SortedList<string, List<RCEpvvRecBookItem3> >();
	}

	///////////
	// класс самой формы
	public class RCEpvvSaddOutForm
	{
		/// <summary>
		/// Builds a form from values chosen in the UI. Department, organization and folder come
		/// from the level-3 item when one is given, otherwise from the level-2 item. Subjects 1 and
		/// 2 always come from the level-2 item. With only a level-3 item, subjects 1 and 2 stay "".
		/// saved_full_file_path stays "" until the form is saved.
		/// </summary>
		public RCEpvvSaddOutForm(EnSaddOutMsgBaseType _msg_base_type, EnSaddOutFormMsgResponseDocType _response_type, bool _dsp_flag, string _doc_text, bool _org_off_replace, string _org_off_name, string _org_off_post, string _doc_wr_post, string _doc_wr_name, string _doc_wr_phone, DateTime _doc_out_date, string _doc_out_number, string _reporting_Number, DateTime _reporting_date, RCEpvvRecBookItem2 book_it2, RCEpvvRecBookItem3 book_it3, string _rubric_code, string _rubric_name)
		{
			msg_base_type = _msg_base_type;
			response_sub_type = _response_type;
			doc_flag_dsp = _dsp_flag;
			doc_text = _doc_text;
			org_official_replace = _org_off_replace;
			org_official_name = _org_off_name;
			org_official_post = _org_off_post;
			doc_writer_name = _doc_wr_name;
			doc_writer_phone = _doc_wr_phone;
			doc_writer_post = _doc_wr_post;
			doc_out_Date = _doc_out_date;
			doc_out_Number = _doc_out_number;
			reporting_Date = _reporting_date;
			reporting_Number = _reporting_Number;
			if (book_it3 != null)
			{
				addr_dep = book_it3.addressee;
				addr_org = book_it3.organization;
				addr_folder = book_it3.dir_sds;
				addr_subj_lvl3 = book_it3.subject3;
			}

			if (book_it2 != null)
			{
				if (book_it3 == null)
				{
					addr_dep = book_it2.addressee;
					addr_org = book_it2.organization;
					addr_folder = book_it2.dir_sds;
				}
				addr_subj_lvl2 = book_it2.subject2;
				addr_subj_lvl1 = book_it2.subject1;
			}

			rubric_code = _rubric_code;
			rubric_name = _rubric_name;
		}

		/// <summary>
		/// Rebuilds a form from a saved file. Form_Response is searched first, then Form_Request,
		/// and the first match sets msg_base_type; the constructor throws when neither is found.
		/// GetElementsByTagName matches the qualified name, so the prefix must be exactly "mf".
		/// Every optional element is read only when it occurs exactly once; otherwise the field
		/// keeps its default.
		/// </summary>
		public RCEpvvSaddOutForm(string xml_file_full_path)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(xml_file_full_path);
			XmlNodeList nodes = doc.GetElementsByTagName("mf:Form_Response");
			if (nodes.Count == 0)
			{
				nodes = doc.GetElementsByTagName("mf:Form_Request");
				if (nodes.Count == 0) { throw new Exception("Не найден нужный корневой элемент!"); }
				msg_base_type = EnSaddOutMsgBaseType.SADD_MSG_BASE_TYPE_REQUEST;
			}
			else
			{
				msg_base_type = EnSaddOutMsgBaseType.SADD_MSG_BASE_TYPE_RESPONSE;
			}

			XmlNode root_node = nodes[0];
			if (msg_base_type == EnSaddOutMsgBaseType.SADD_MSG_BASE_TYPE_RESPONSE)
			{
				// A response without message_type keeps the enum's default value. A value that is
				// present but not recognised is rejected below.
				if (root_node.Attributes["message_type"] != null)
				{
					// message_type="Уточнение запроса СЭД ЦБ обращения (ответа)"
					response_sub_type = RCEpvvSaddWorkflow.StrToEnSaddOutFormMsgResponseDocType(root_node.Attributes["message_type"].Value.Trim());
					if (response_sub_type == EnSaddOutFormMsgResponseDocType.SADD_FORM_RESP_DOC_TYPE_ANS_NULL) { throw new Exception("Не распознан или не указан атрибут message_type корневого элемента"); }
				}
			}
			else
			{
				// For a request, the response sub type is forced to the ANS_NULL value.
				response_sub_type = EnSaddOutFormMsgResponseDocType.SADD_FORM_RESP_DOC_TYPE_ANS_NULL;
			}

			nodes = doc.GetElementsByTagName("mf:doc_flag");
			if (nodes.Count == 1)
			{
				// Text other than "0" or "1" leaves the flag at its default of false.
				if (nodes[0].InnerText.Trim() == "0") { doc_flag_dsp = false; }
				if (nodes[0].InnerText.Trim() == "1") { doc_flag_dsp = true; }
			}
			nodes = doc.GetElementsByTagName("mf:doc_text");
			if (nodes.Count == 1)
			{
				doc_text = nodes[0].InnerText.Trim();
			}
			nodes = doc.GetElementsByTagName("mf:org_official");
			if (nodes.Count == 1)
			{
				if (nodes[0].Attributes["replace"] != null)
				{
					// Only the exact values "Нет" and "Да" are recognised, the same pair that the
					// save methods write. Any other value leaves the flag false.
					if (nodes[0].Attributes["replace"].Value.Trim() == "Нет") { org_official_replace = false; }
					if (nodes[0].Attributes["replace"].Value.Trim() == "Да") { org_official_replace = true; }
				}
				if (nodes[0].Attributes["post"] != null)
				{
					org_official_post = nodes[0].Attributes["post"].Value.Trim();
				}
				if (nodes[0].Attributes["name"] != null)
				{
					org_official_name = nodes[0].Attributes["name"].Value.Trim();
				}
			}
			nodes = doc.GetElementsByTagName("mf:doc_writer");
			if (nodes.Count == 1)
			{
				if (nodes[0].Attributes["post"] != null)
				{
					doc_writer_post = nodes[0].Attributes["post"].Value.Trim();
				}
				if (nodes[0].Attributes["phone"] != null)
				{
					doc_writer_phone = nodes[0].Attributes["phone"].Value.Trim();
				}
				if (nodes[0].Attributes["name"] != null)
				{
					doc_writer_name = nodes[0].Attributes["name"].Value.Trim();
				}
			}
			nodes = doc.GetElementsByTagName("mf:doc_out");
			if (nodes.Count == 1)
			{
				if (nodes[0].Attributes["Number"] != null)
				{
					doc_out_Number = nodes[0].Attributes["Number"].Value.Trim();
				}
				if (nodes[0].Attributes["Date"] != null)
				{
					doc_out_Date = ixvobex.xml_utils.read_date_time_type3(nodes[0].Attributes["Date"].Value.Trim());
				}
			}
			if (msg_base_type == EnSaddOutMsgBaseType.SADD_MSG_BASE_TYPE_RESPONSE)
			{
				// The reporting element is read only for responses, matching
				// save_to_dir_path_resp, which is the only writer of it.
				nodes = doc.GetElementsByTagName("mf:reporting");
				if (nodes.Count == 1)
				{
					if (nodes[0].Attributes["Number"] != null)
					{
						reporting_Number = nodes[0].Attributes["Number"].Value.Trim();
					}
					if (nodes[0].Attributes["Date"] != null)
					{
						reporting_Date = ixvobex.xml_utils.read_date_time_type3(nodes[0].Attributes["Date"].Value.Trim());
					}
				}
			}

			if (msg_base_type == EnSaddOutMsgBaseType.SADD_MSG_BASE_TYPE_REQUEST)
			{
				// сведения об адресате
				nodes = doc.GetElementsByTagName("mf:subject");
				if (nodes.Count == 1)
				{
					if (nodes[0].Attributes["Addressee"] != null)
					{
						addr_subj_lvl3 = nodes[0].Attributes["Addressee"].Value.Trim();
						// This placeholder literal is what save_to_dir_path_req writes when no
						// level-3 addressee is set, so reading it back restores "".
						if (addr_subj_lvl3 == "Выбор не требуется") { addr_subj_lvl3 = ""; }
					}
					if (nodes[0].Attributes["level_2"] != null)
					{
						addr_subj_lvl2 = nodes[0].Attributes["level_2"].Value.Trim();
					}
					if (nodes[0].Attributes["level_1"] != null)
					{
						addr_subj_lvl1 = nodes[0].Attributes["level_1"].Value.Trim();
					}
				}
				// Organization, department and folder are read only for requests, matching the
				// elements that save_to_dir_path_req writes.
				nodes = doc.GetElementsByTagName("mf:organization");
				if (nodes.Count == 1)
				{
					addr_org = nodes[0].InnerText.Trim();
				}
				nodes = doc.GetElementsByTagName("mf:department");
				if (nodes.Count == 1)
				{
					addr_dep = nodes[0].InnerText.Trim();
				}
				nodes = doc.GetElementsByTagName("mf:folder");
				if (nodes.Count == 1)
				{
					addr_folder = nodes[0].InnerText.Trim();
				}

				// задание рубрики
				nodes = doc.GetElementsByTagName("mf:doc_rubric");
				if (nodes.Count == 1)
				{
					if (nodes[0].Attributes["rubric_code"] != null)
					{
						// Unlike the other attributes, the rubric values are not trimmed.
						rubric_code = nodes[0].Attributes["rubric_code"].Value;
					}
					if (nodes[0].Attributes["rubric_name"] != null)
					{
						rubric_name = nodes[0].Attributes["rubric_name"].Value;
					}
				}
			}


			// Recording the source path lets get_short_file_name work on a form that was loaded
			// but never saved.
			saved_full_file_path = xml_file_full_path;
		}

		public string get_out_doc_number { get { return doc_out_Number; } }
		public DateTime get_out_doc_date { get { return doc_out_Date; } }
		public EnSaddOutFormMsgResponseDocType get_response_type { get { return this.response_sub_type; } }
		public EnSaddOutMsgBaseType get_base_msg_type { get { return this.msg_base_type; } }
		public string get_file_full_path { get { return saved_full_file_path; } }
		public bool get_doc_flag_dsp { get { return doc_flag_dsp; } }

		public DateTime get_reported_doc_date { get { return reporting_Date; } }
		public string get_reported_reg_num { get { return reporting_Number; } }

		public string get_msg_text { get { return doc_text; } }

		public string get_writer_name { get { return doc_writer_name; } }
		public string get_writer_phone { get { return doc_writer_phone; } }
		public string get_writer_post { get { return doc_writer_post; } }

		public string get_official_name { get { return org_official_name; } }
		public string get_official_post { get { return org_official_post; } }
		public bool get_official_replace { get { return org_official_replace; } }

		public string get_addr_subj1 { get { return addr_subj_lvl1; } }
		public string get_addr_subj2 { get { return addr_subj_lvl2; } }
		public string get_addr_subj3 { get { return addr_subj_lvl3; } }

		public string get_rubric_name { get { return rubric_name; } }


		// сохранение формы в файл
		public void save_to_dir_path(string full_form_xml_f_path)
		{
			// Dispatches on msg_base_type. Only one branch can match, and a value that is neither
			// request nor response writes nothing.
			if (msg_base_type == EnSaddOutMsgBaseType.SADD_MSG_BASE_TYPE_RESPONSE)
			{
				save_to_dir_path_resp(full_form_xml_f_path);
			}
			if (msg_base_type == EnSaddOutMsgBaseType.SADD_MSG_BASE_TYPE_REQUEST)
			{
				save_to_dir_path_req(full_form_xml_f_path);
			}
		}

		/// <summary>
		/// Writes a Form_Request document. UTF8Encoding(false) leaves out the byte-order mark.
		/// XmlWriter.Create with a path creates the file or overwrites an existing one. The reading
		/// constructor finds elements by name, so it does not depend on the order in which they are
		/// written here.
		/// </summary>
		protected void save_to_dir_path_req(string full_form_xml_f_path)
		{
			XmlWriterSettings sett = new XmlWriterSettings();
			sett.Encoding = new UTF8Encoding(false);
			sett.CloseOutput = true;
			sett.Indent = true;
			XmlWriter writer = XmlWriter.Create(full_form_xml_f_path, sett);

			// вводим пространства
			string xmlns_main = "urn:cbr-ru:e-forms-mf-sadd-request:v0.2";
			string xmlns_mfb = "urn:cbr-ru:e-forms-mf-sadd-base:v0.1";
			string xmlns_si = "urn:cbr-ru:e-forms-app-info:v1.0";

			// заголовок
			writer.WriteStartDocument();
			writer.WriteStartElement("mf", "Form_Request", xmlns_main);

			// Declares all the prefixes on the root element so that child elements reuse them.
			// Repeating mf with the same namespace that WriteStartElement already bound is
			// accepted by the writer.
			writer.WriteAttributeString("xmlns", "xs", null, "http://www.w3.org/2001/XMLSchema");
			writer.WriteAttributeString("xmlns", "mf", null, xmlns_main);
			writer.WriteAttributeString("xmlns", "mfb", null, xmlns_mfb);
			writer.WriteAttributeString("xmlns", "ai", null, xmlns_si);
			writer.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
			writer.WriteAttributeString("xsi", "schemaLocation", null, "urn:cbr-ru:e-forms-mf-sadd-request:v0.2 main.xsd");
			string st_respType = "Обращение (запрос)";
			// Requests always carry this fixed message_type; response_sub_type is not used for
			// them.
			writer.WriteAttributeString("message_type", st_respType);

			writer.WriteStartElement("mf", "subject", xmlns_main);
			writer.WriteAttributeString("level_1", addr_subj_lvl1);
			writer.WriteAttributeString("level_2", addr_subj_lvl2);
			// An empty level-3 subject is written as the placeholder that the reading constructor
			// turns back into "".
			writer.WriteAttributeString("Addressee", addr_subj_lvl3 != "" ? addr_subj_lvl3 : "Выбор не требуется");
			writer.WriteEndElement();

			writer.WriteElementString("mf", "organization", xmlns_main, addr_org);
			writer.WriteElementString("mf", "department", xmlns_main, addr_dep);
			writer.WriteElementString("mf", "folder", xmlns_main, addr_folder);
			writer.WriteElementString("mf", "doc_flag", xmlns_main, doc_flag_dsp ? "1" : "0");

			// The rubric element is written only when both code and name are non-empty. When it is
			// missing, a reloaded form keeps both as "".
			if ((rubric_code != "") && (rubric_name != ""))
			{
				writer.WriteStartElement("mf", "doc_rubric", xmlns_main);
				writer.WriteAttributeString("rubric_code", rubric_code);
				writer.WriteAttributeString("rubric_name", rubric_name);
				writer.WriteEndElement();
			}

			writer.WriteElementString("mf", "doc_text", xmlns_main, doc_text);
			writer.WriteStartElement("mf", "org_official", xmlns_main);
			writer.WriteAttributeString("replace", org_official_replace ? "Да" : "Нет");
			writer.WriteAttributeString("post", org_official_post);
			writer.WriteAttributeString("name", org_official_name);
			writer.WriteEndElement();
			writer.WriteStartElement("mf", "doc_writer", xmlns_main);
			writer.WriteAttributeString("post", doc_writer_post);
			writer.WriteAttributeString("name", doc_writer_name);
			writer.WriteAttributeString("phone", doc_writer_phone);
			writer.WriteEndElement();
			writer.WriteStartElement("mf", "doc_out", xmlns_main);
			// Only the date part is written, so any time of day is lost on a round trip. An unset
			// DateTime.MinValue is written as 0001-01-01.
			writer.WriteAttributeString("Date", doc_out_Date.ToString("yyyy-MM-dd"));
			writer.WriteAttributeString("Number", doc_out_Number);
			writer.WriteEndElement();

			writer.WriteEndElement(); // Form_Request

			writer.Flush();
			writer.Close();
			// The path is updated only after the writer has been closed without an exception.
			saved_full_file_path = full_form_xml_f_path;
		}

		/// <summary>
		/// Writes a Form_Response document under a different namespace and schema version. It
		/// writes no addressee or rubric elements, and adds reporting when it is set.
		/// </summary>
		protected void save_to_dir_path_resp(string full_form_xml_f_path)
		{
			XmlWriterSettings sett = new XmlWriterSettings();
			sett.Encoding = new UTF8Encoding(false);
			sett.CloseOutput = true;
			sett.Indent = true;
			XmlWriter writer = XmlWriter.Create(full_form_xml_f_path, sett);

			// вводим пространства
			string xmlns_main = "urn:cbr-ru:e-forms-mf-sadd-response:v0.4";
			string xmlns_mfb = "urn:cbr-ru:e-forms-mf-sadd-base:v0.1";
			string xmlns_si = "urn:cbr-ru:e-forms-app-info:v1.0";

			// заголовок
			writer.WriteStartDocument();
			writer.WriteStartElement("mf", "Form_Response", xmlns_main);

			writer.WriteAttributeString("xmlns", "xs", null, "http://www.w3.org/2001/XMLSchema");
			writer.WriteAttributeString("xmlns", "mf", null, xmlns_main);
			writer.WriteAttributeString("xmlns", "mfb", null, xmlns_mfb);
			writer.WriteAttributeString("xmlns", "ai", null, xmlns_si);
			writer.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
			writer.WriteAttributeString("xsi", "schemaLocation", null, "urn:cbr-ru:e-forms-mf-sadd-response:v0.4 main.xsd");
			// The enum value is turned back into the text that the reading constructor parses with
			// StrToEnSaddOutFormMsgResponseDocType.
			string st_respType = RCEpvvSaddWorkflow.EnSaddOutFormMsgResponseDocTypeToStr(response_sub_type);
			writer.WriteAttributeString("message_type", st_respType);

			writer.WriteElementString("mf", "doc_flag", xmlns_main, doc_flag_dsp ? "1" : "0");
			writer.WriteElementString("mf", "doc_text", xmlns_main, doc_text);
			writer.WriteStartElement("mf", "org_official", xmlns_main);
			writer.WriteAttributeString("replace", org_official_replace ? "Да" : "Нет");
			writer.WriteAttributeString("post", org_official_post);
			writer.WriteAttributeString("name", org_official_name);
			writer.WriteEndElement();
			writer.WriteStartElement("mf", "doc_writer", xmlns_main);
			writer.WriteAttributeString("post", doc_writer_post);
			writer.WriteAttributeString("name", doc_writer_name);
			writer.WriteAttributeString("phone", doc_writer_phone);
			writer.WriteEndElement();
			writer.WriteStartElement("mf", "doc_out", xmlns_main);
			writer.WriteAttributeString("Date", doc_out_Date.ToString("yyyy-MM-dd"));
			writer.WriteAttributeString("Number", doc_out_Number);
			writer.WriteEndElement();
			// Reporting is written only when both the date and the number are set.
			// DateTime.MinValue serves as the "no date" marker.
			if ((reporting_Date != DateTime.MinValue) && (reporting_Number != ""))
			{
				writer.WriteStartElement("mf", "reporting", xmlns_main);
				writer.WriteAttributeString("Date", reporting_Date.ToString("yyyy-MM-dd"));
				writer.WriteAttributeString("Number", reporting_Number);
				writer.WriteEndElement();
			}

			writer.WriteEndElement(); // Form_Response

			writer.Flush();
			writer.Close();
			saved_full_file_path = full_form_xml_f_path;
		}

		/// <summary>
		/// Returns only the file name of the last saved or loaded path, and "" when there is
		/// neither.
		/// </summary>
		public string get_short_file_name()
		{
			if (saved_full_file_path != "") { return Path.GetFileName(saved_full_file_path); }
			return "";
		}

		/// <summary>
		/// Both constructors overwrite this default: the first from its argument, the second from
		/// the root element it finds.
		/// </summary>
		protected EnSaddOutMsgBaseType msg_base_type = EnSaddOutMsgBaseType.SADD_MSG_BASE_TYPE_RESPONSE;
		protected EnSaddOutFormMsgResponseDocType response_sub_type;

		protected string doc_text = "";
		protected bool doc_flag_dsp;

		protected bool org_official_replace;
		protected string org_official_name = "";
		protected string org_official_post = "";

		protected string doc_writer_post = "";
		protected string doc_writer_name = "";
		protected string doc_writer_phone = "";

		/// <summary>
		/// DateTime.MinValue means "no date". save_to_dir_path_resp checks this for the reporting
		/// date but not for doc_out_Date.
		/// </summary>
		protected DateTime doc_out_Date = DateTime.MinValue;
		protected string doc_out_Number = "";

		protected string reporting_Number = "";
		protected DateTime reporting_Date = DateTime.MinValue;

		/// <summary>
		/// Set by the reading constructor and after each successful save.
		/// </summary>
		protected string saved_full_file_path = "";

		/// <summary>
		/// Subject levels 1 to 3 of the addressee. Level 3 uses "" for "no choice", never the
		/// placeholder text.
		/// </summary>
		protected string addr_subj_lvl1 = "";
		protected string addr_subj_lvl2 = "";
		protected string addr_subj_lvl3 = "";

		protected string addr_org = "";
		protected string addr_dep = "";
		protected string addr_folder = "";

		protected string rubric_code = "";
		protected string rubric_name = "";
	}
}
