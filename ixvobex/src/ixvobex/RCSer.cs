using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Npgsql;

namespace ixvobex
{
	/// <summary>
	/// набор именованных значений (строковых и числовых), хранимых в базе данных в виде xml
	/// </summary>
	public class RCSer
	{
		/// <summary>
		/// id записи в таблице
		/// </summary>
		private Int64 id;
		/// <summary>
		/// значения: ключ - тип (INT/STR) + имя параметра
		/// </summary>
		private List<KeyValuePair<string, object>> values = new List<KeyValuePair<string, object>>();

		/// <summary>
		/// имя таблицы хранения значений
		/// </summary>
		public static string table_name = "s_note_values";

		/// <summary>
		/// Загрузить значения из базы данных
		/// </summary>
		/// <param name="db_conn">PsDb для чтения данных</param>
		/// <param name="_id">id записи</param>
		public RCSer(PsDb db_conn, Int64 _id)
		{
			id = _id;
			NpgsqlDataReader reader = null;
			// The id is a numeric Int64, so building it into the SQL text cannot add quotes.
			db_conn.do_exec_query("SELECT * FROM " + table_name + " WHERE id=" + _id.ToString(), out reader, true, true);
			string xml_str = "";
			// A missing row or a NULL xml_val leaves xml_str empty, and the object then starts
			// with no values.
			if (reader.Read() && reader["xml_val"] != DBNull.Value)
			{
				xml_str = reader["xml_val"] as string;
			}
			if (reader != null)
				reader.Close();

			if (xml_str != "")
			{
				XmlDocument doc = new XmlDocument();
				StringReader xml_reader = new StringReader(xml_str);
				doc.Load(xml_reader);
				XmlNode node = doc.GetElementsByTagName("RCSer").Item(0);
				if (node == null)
					return;
				XmlElement node_el = null;

				for (int ei = 0; ei < node.ChildNodes.Count; ei++)
				{
					// Every child of RCSer must be an element. Any other node type makes this cast
					// throw.
					node_el = (XmlElement)node.ChildNodes[ei];
					if (node_el.Name == "param")
					{
						string p_val = node_el.InnerText;
						string p_type = "";
						string p_name = "";
						if (node_el.Attributes.Count > 0)
						{
							for (int ai = 0; ai < node_el.Attributes.Count; ai++)
							{
								if (node_el.Attributes[ai].Name == "p_type")
									p_type = node_el.Attributes[ai].Value;
								if (node_el.Attributes[ai].Name == "p_name")
									p_name = node_el.Attributes[ai].Value;
							}
						}
						// Only "str" and "int" types are loaded. An int value that does not parse
						// is skipped silently instead of throwing.
						if (p_type == "str")
						{
							set_val_str(p_val, p_name);
						}
						if (p_type == "int")
						{
							Int64 int_val = 0;
							if (Int64.TryParse(p_val.Trim(), out int_val))
								set_val_int(int_val, p_name);
						}
					}
				}
			}
		}

		/// <summary>
		/// копировать данные из другого объекта
		/// </summary>
		/// <param name="_other"></param>
		public RCSer(RCSer _other)
		{
			values.Clear();
			for (int vi = 0; vi < _other.values.Count; vi++)
			{
				// KeyValuePair is a struct, so this loop gives the copy its own list. The values
				// themselves are only strings and Int64.
				values.Add(new KeyValuePair<string, object>(_other.values[vi].Key, _other.values[vi].Value));
			}
			id = _other.id;
		}

		/// <summary>
		/// Создать пустой набор значений
		/// </summary>
		/// <param name="_id">id записи</param>
		public RCSer(Int32 _id)
		{
			id = _id;
		}

		/// <summary>
		/// получить числовое значение
		/// </summary>
		/// <param name="par_name">имя параметра</param>
		/// <returns></returns>
		public Int64 get_val_int(string par_name = "")
		{
			Int64 ret = 0;
			for (int vi = 0; vi < values.Count; vi++)
			{
				string key = values[vi].Key;
				string key_name = "";
				// Keys of three characters or less have an empty name. That lets a parameter named
				// "" be stored under the bare "INT" or "STR" key.
				if (key.Length > 3)
					key_name = key.Substring(3);
				if (key.Substring(0, 3) == "INT" && key_name == par_name)
				{
					// This unbox needs the stored object to be an Int64. set_val_int and the
					// loader only ever store Int64.
					ret = (Int64)values[vi].Value;
					return ret;
				}
			}
			return ret;
		}

		/// <summary>
		/// получить строковое значение
		/// </summary>
		/// <param name="par_name">имя параметра</param>
		/// <returns></returns>
		public string get_val_str(string par_name = "")
		{
			string ret = "";
			for (int vi = 0; vi < values.Count; vi++)
			{
				string key = values[vi].Key;
				string key_name = "";
				if (key.Length > 3)
					key_name = key.Substring(3);
				if (key.Substring(0, 3) == "STR" && key_name == par_name)
				{
					ret = values[vi].Value as string;
					return ret;
				}
			}
			return ret;
		}

		/// <summary>
		/// установить числовое значение
		/// </summary>
		/// <param name="_val"></param>
		/// <param name="par_name">имя параметра</param>
		public void set_val_int(Int64 _val, string par_name = "")
		{
			bool found = false;
			for (int vi = 0; vi < values.Count; vi++)
			{
				string key = values[vi].Key;
				string key_name = "";
				if (key.Length > 3)
					key_name = key.Substring(3);
				if (key.Substring(0, 3) == "INT" && key_name == par_name)
				{
					// The entry is replaced in place, which keeps its position in the list and so
					// its order in the saved XML.
					values[vi] = new KeyValuePair<string, object>(key, _val);
					found = true;
					break;
				}
			}
			if (!found)
				values.Add(new KeyValuePair<string, object>("INT" + par_name, _val));
		}

		/// <summary>
		/// установить строковое значение
		/// </summary>
		/// <param name="_val"></param>
		/// <param name="par_name">имя параметра</param>
		public void set_val_str(string _val, string par_name = "")
		{
			bool found = false;
			for (int vi = 0; vi < values.Count; vi++)
			{
				string key = values[vi].Key;
				string key_name = "";
				if (key.Length > 3)
					key_name = key.Substring(3);
				if (key.Substring(0, 3) == "STR" && key_name == par_name)
				{
					values[vi] = new KeyValuePair<string, object>(key, _val);
					found = true;
					break;
				}
			}
			if (!found)
				values.Add(new KeyValuePair<string, object>("STR" + par_name, _val));
		}

		/// <summary>
		/// Сохранить значения в базе данных
		/// </summary>
		/// <param name="db_conn">PsDb для сохранения данных</param>
		public void write_to_db(PsDb db_conn)
		{
			string xml_str = "<RCSer id=\"" + id.ToString() + "\">\r\n";
			for (int vi = 0; vi < values.Count; vi++)
			{
				string key = values[vi].Key;
				string key_name = "";
				if (key.Length > 3)
					key_name = key.Substring(3);
				// The lowercased prefix gives "int" or "str", the same p_type values the loader
				// checks for.
				string p_type = key.Substring(0, 3).ToLower();
				xml_str += "<param p_type=\"" + p_type + "\" ";
				// The p_name attribute is left out for an empty name. On load a missing p_name
				// reads back as "", so the round trip holds.
				if (key_name != "")
					xml_str += " p_name=\"" + key_name + "\" ";
				xml_str += ">";
				// Values are escaped as XML text, so a string containing < or & reads back as it was.
				xml_str += xml_utils.str_to_xml(values[vi].Value.ToString());
				xml_str += "</param>\r\n";
			}
			xml_str += "</RCSer>\r\n";

			// The row is updated if it exists and inserted otherwise. The two statements are
			// separate, so two writers saving a new id at once can both try to insert.
			if (db_conn.do_scalar_query("SELECT COUNT(*) FROM " + table_name + " WHERE id=" + id.ToString(), true, true) > (long)0)
			{
				db_conn.do_command_query_par("UPDATE " + table_name + " SET xml_val=:param01 WHERE id=" + id.ToString(), new string[] { xml_str }, true, true);
				return;
			}
			db_conn.do_command_query_par("INSERT INTO " + table_name + "(id, xml_val) VALUES(" + id.ToString() + ",:param01)", new string[] { xml_str }, true, true);
		}
	}
}
