/*
 * Describes one cryptography configuration: id, name, path to the command-line signing tool,
 * timestamp server address and an in-memory array of contacts. save_to_xml serializes the settings
 * but not the contacts. That XML is stored in table s_wconfs by save_to_db or save_to_db_import,
 * or wrapped in base64 by export_out; the matching constructors read it back through
 * load_from_xml. Contacts are added and removed only in memory, and each change replaces the
 * array.
 */
using Npgsql;
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace ixvobex
{
	/// <summary>
	/// Опции криптографии
	/// </summary>
	public class RCCryptoConf
	{
		protected long id;

		/// <summary>
		/// Null until the first contact is added; every reader treats null as an empty list.
		/// </summary>
		protected RCCryptoContact[] c_list;
		protected string name = "";

		protected string crypc_cp_path = "C:\\Program Files(x86)\\Crypto Pro\\CSP\\cryptcp.x64.exe";

		// тип тсп СКЗИ
		protected const int use_tsp_type = 2;
		/// <summary>
		/// Name given by the id-only constructor.
		/// </summary>
		public static string DefaultCproConfName = "КриптоПро";

		/// <summary>
		/// Установка адреса сервера штампов времени
		/// </summary>
		public void set_tsp_url(string _tsp_url)
		{
			tsp_url = _tsp_url;
		}

		/// <summary>
		/// Default timestamp server address, kept until set_tsp_url or load_from_xml replaces it.
		/// </summary>
		protected string tsp_url = "http://tsp2012.taxcom.ru/tsp/tsp.srf";

		public RCCryptoConf(long _id)
		{
			id = _id;
			name = DefaultCproConfName;
		}

		public RCCryptoConf(Npgsql.NpgsqlDataReader reader)
		{
			// wconf_id is read as an int and widened. load_from_xml then overwrites both id and
			// name with the attributes inside xml_val, so the XML values win over the columns.
			id = (int)reader["wconf_id"];
			name = reader["wconf_name"] as string;
			string xml_val = reader["xml_val"] as string;
			load_from_xml(xml_val);
		}

		public static string xml_class_name = "RCCryptoConf";

		/// <summary>
		/// Возвращает полный путь до сввр-утилиты cryptcp
		/// </summary>
		public string get_crypt_cp_path
		{
			get { return crypc_cp_path; }
		}

		/// <summary>
		/// устанавливает конфигурацию, полученную при импорте настроек вызоывов
		/// </summary>
		public void set_crypt_cp_path(string _cp_path)
		{
			crypc_cp_path = _cp_path;
		}

		/// <summary>
		/// Возвращает адрес сервера штампов времени
		/// </summary>
		public string get_crypt_tsa_url
		{
			get { return tsp_url; }
		}

		/// <summary>
		/// Возвращает имя конфигурации 
		/// </summary>
		public string get_name()
		{
			return name;
		}

		/// <summary>
		/// Возвращает уникальный идентификатор конфигурации
		/// </summary>
		public long get_id()
		{
			return id;
		}


		/// <summary>
		/// Копирующий конструктор - берет только поле name - так как для обоих конфигураций эти параметры сами формируются
		/// </summary>
		public RCCryptoConf(RCCryptoConf _other)
		{
			// The tool path and timestamp address keep their field defaults, and the contact array
			// stays null.
			id = _other.id;
			name = _other.name;
		}

		/// <summary>
		/// Возвращает массив контактов шифрования
		/// </summary>
		public int get_contacts_list(out RCCryptoContact[] clist)
		{
			// Hands out a new array, so changing it doesn't change this configuration; the contact
			// objects themselves are shared.
			if (c_list == null)
			{
				clist = new RCCryptoContact[0];
				return 0;
			}
			clist = new RCCryptoContact[c_list.Length];
			for (int i = 0; i < clist.Length; i++)
			{
				clist[i] = c_list[i];
			}
			return c_list.Length;
		}

		/// <summary>
		/// Добавление в список строк для выпадающих списков
		/// </summary>
		public void get_contats_for_cmblist(System.Collections.Generic.List<string> lst, bool append_list)
		{
			// With append_list false the list is cleared first; each contact adds its alias, built
			// with this configuration's name.
			if (!append_list) lst.Clear();
			if (c_list != null)
			{
				for (int i = 0; i < c_list.Length; i++)
				{
					lst.Add(c_list[i].get_alias(name, true));
				}
			}
		}


		/// <summary>
		/// Поиск контакта для шифрования по уникальному идентификатору
		/// </summary>
		public RCCryptoContact get_contact_by_id(int cn)
		{
			if (c_list != null)
			{
				for (int i = 0; i < c_list.Length; i++)
				{
					if (c_list[i].get_id() == cn) return c_list[i];
				}
			}
			return null;
		}

		/// <summary>
		/// Поиск контакта для шифрования по имени
		/// </summary>
		public RCCryptoContact get_contact_by_name(string cn)
		{
			if (c_list != null)
			{
				for (int i = 0; i < c_list.Length; i++)
				{
					if (c_list[i].get_name() == cn) return c_list[i];
				}
			}
			return null;
		}


		/// <summary>
		/// Produces an element with an id attribute and base64-encoded name and xml_val children;
		/// the XmlNode constructor reverses this.
		/// </summary>
		public XmlElement export_out(XmlDocument doc)
		{
			string w_val = save_to_xml();
			XmlElement main_xml = doc.CreateElement(RCCryptoConf.xml_class_name);
			main_xml.SetAttribute("id", id.ToString());
			XmlElement w_el = doc.CreateElement("name");
			w_el.InnerXml = sql_utils.SQLStrTob64(name, true);
			main_xml.AppendChild(w_el);
			w_el = doc.CreateElement("xml_val");
			w_el.InnerXml = sql_utils.SQLStrTob64(w_val, true);
			main_xml.AppendChild(w_el);
			return main_xml;
		}

		public RCCryptoConf(XmlNode node_in)
		{
			// After id and the decoded children are read, load_from_xml sets id and name again
			// from the embedded XML.
			id = (long)Int64.Parse(node_in.Attributes["id"].Value);
			string xml_val = "";
			for (int i = 0; i < node_in.ChildNodes.Count; i++)
			{
				if (node_in.ChildNodes[i].Name == "name")
				{
					name = sql_utils.SQLb64ToStr(node_in.ChildNodes[i].InnerXml);
				}
				if (node_in.ChildNodes[i].Name == "xml_val")
				{
					xml_val = sql_utils.SQLb64ToStr(node_in.ChildNodes[i].InnerXml);
				}
			}
			load_from_xml(xml_val);
		}

		public ListViewItem create_list_item()
		{
			ListViewItem ret_val = new ListViewItem(name);
			ret_val.SubItems.Add("");
			ret_val.SubItems.Add("КРИПТО-ПРО");
			return ret_val;
		}

		protected string save_to_xml()
		{
			string w_val = "";
			// The name is escaped before it is put into the attribute.
			w_val += "<" + RCCryptoConf.xml_class_name + " id=\"" + id.ToString() + "\" name=\"" + System.Security.SecurityElement.Escape(name) + "\">";
			w_val += xml_utils.form_child_elem_value("crypt_cp_path", crypc_cp_path);
			w_val += xml_utils.form_child_elem_value("tsp_url", tsp_url);
			w_val += "</" + RCCryptoConf.xml_class_name + ">";

			return w_val;
		}

		/// <summary>
		/// внутренняя процедура добавления в конфигурацию
		/// </summary>
		public void internal_add_contact(RCCryptoContact w_c)
		{
			// The first contact creates a one-element array.
			if (c_list == null)
			{
				c_list = new RCCryptoContact[1];
				c_list[0] = w_c;
				return;
			}
			bool exi_f = false;
			for (int i = 0; i < c_list.Length; i++)
			{
				if (c_list[i].get_id() == w_c.get_id())
				{
					exi_f = true;
				}
			}
			// A contact whose id is already present is ignored, and the array stays unchanged.
			if (!exi_f)
			{
				RCCryptoContact[] n_crg = new RCCryptoContact[c_list.Length + 1];
				for (int i = 0; i < c_list.Length; i++)
				{
					n_crg[i] = c_list[i];
				}
				n_crg[c_list.Length] = w_c;
				c_list = null;
				c_list = n_crg;
			}
		}

		/// <summary>
		/// внутренняя процедура удаления из конфигурации
		/// </summary>
		public void internal_del_contact(RCCryptoContact w_c)
		{
			if (c_list == null) return;
			// Copies every contact with a different id into an array one shorter. Example: ids 1,
			// 2, 3, removing 2: in_cnt ends at 2, which is below 3, so the list becomes 1, 3.
			// Removing 9: in_cnt reaches 3 and the old array is kept.
			RCCryptoContact[] n_crg = new RCCryptoContact[c_list.Length - 1];
			int in_cnt = 0;
			for (int i = 0; i < c_list.Length; i++)
			{
				if (c_list[i].get_id() != w_c.get_id())
				{
					if (in_cnt < n_crg.Length) n_crg[in_cnt] = c_list[i];
					in_cnt++;
				}
			}
			if (in_cnt < c_list.Length)
			{
				c_list = n_crg;
			}
			else
			{
				n_crg = null;
			}
		}

		/// <summary>
		/// сообственно сохранение в БД
		/// </summary>
		public void save_to_db(PsDb db_conn)
		{
			// The row is updated when wconf_id exists and inserted otherwise. The XML goes in as
			// parameter :param01, the name through StrVal, and skzi_type is always use_tsp_type.
			string w_val = save_to_xml();
			bool is_exi = false;

			if (db_conn.do_scalar_query("SELECT COUNT(*) as c1 FROM s_wconfs WHERE wconf_id = " + id.ToString(), true) > 0)
			{
				is_exi = true;
			}
			if (is_exi)
			{
				db_conn.do_command_query_par("UPDATE s_wconfs SET wconf_name =" + sql_utils.StrVal(name) + ", xml_val = :param01, skzi_type = " + use_tsp_type.ToString() + " WHERE wconf_id = " + id.ToString(), new string[1] { w_val }, true);
			}
			else
			{
				db_conn.do_command_query_par("INSERT INTO s_wconfs(wconf_id, wconf_name, xml_val, skzi_type) VALUES (" + id.ToString() + "," + sql_utils.StrVal(name) + ",:param01," + use_tsp_type.ToString() + ")", new string[1] { w_val }, true);
			}

			// The s_wcontacts_state_seq sequence advances after every save, on both the update and
			// the insert path.
			db_conn.get_seq_and_incr("s_wcontacts_state_seq");
		}

		/// <summary>
		/// для импорта из другой БД
		/// </summary>
		public void save_to_db_import(PsDb db_conn)
		{
			string w_val = save_to_xml();
			// Always inserts, with no existence check, and does not advance the state sequence.
			db_conn.do_command_query_par("INSERT INTO s_wconfs(wconf_id, wconf_name, xml_val, skzi_type) VALUES (" + id.ToString() + "," + sql_utils.StrVal(name) + ",:param01," + use_tsp_type.ToString() + ")", new string[1] { w_val }, true);
		}

		// теперь она только для глобальной настройки - не контакты
		protected void load_from_xml(string _xml)
		{
			// Only the first RCCryptoConf element is used, and a missing one raises
			// RexBaseException. Its id and name attributes replace the current values. The child
			// settings are searched in the whole document, and missing ones keep their current
			// values.
			XmlDocument doc = new XmlDocument();
			StringReader read1 = new StringReader(_xml);
			doc.Load(read1);

			XmlNode node_in = doc.GetElementsByTagName(RCCryptoConf.xml_class_name)[0];
			if (node_in == null)
			{
				throw new RexBaseException("ошибка загрузки " + xml_class_name);
			}
			id = Int64.Parse(((XmlElement)node_in).GetAttribute("id"));
			name = ((XmlElement)node_in).GetAttribute("name");

			XmlNodeList w_nodes = doc.GetElementsByTagName("crypt_cp_path");
			if (w_nodes.Count > 0)
			{
				XmlNode w_node = w_nodes[0];
				crypc_cp_path = w_node.InnerText;
			}
			w_nodes = doc.GetElementsByTagName("tsp_url");
			if (w_nodes.Count > 0)
			{
				XmlNode w_node = w_nodes[0];
				tsp_url = w_node.InnerText;
			}
		}


	}
}
