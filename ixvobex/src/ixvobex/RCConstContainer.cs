/*
 * Stores numbered string constants as an ordered list of key/value pairs. The serialized form is
 * base64 text of XML whose RCConstValue elements hold the key in c_number and the base64-encoded
 * value as their content; the constructor decodes that form and get_xml produces it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace ixvobex
{
	class RCConstContainer
	{
		public List<KeyValuePair<int, string>> c_values = new List<KeyValuePair<int, string>>();

		public RCConstContainer(string st)
		{
			// An empty input, or one that decodes to empty text, gives an empty container.
			if (st != "")
			{
				string xml_str = sql_utils.SQLb64ToStr(st);
				if (xml_str != "")
				{
					XmlDocument doc = new XmlDocument();
					StringReader read1 = new StringReader(xml_str);
					doc.Load(read1);

					XmlNodeList w_nodes_v = doc.GetElementsByTagName("RCConstValue");
					for (int i = 0; i < w_nodes_v.Count; i++)
					{
						// Duplicate keys are all kept on load, but get_val and set_val only ever
						// reach the first one.
						int k = Int32.Parse(w_nodes_v[i].Attributes["c_number"].Value);
						string v = sql_utils.SQLb64ToStr(w_nodes_v[i].InnerXml);
						c_values.Add(new KeyValuePair<int, string>(k, v));
					}
				}
			}
		}

		public string get_xml()
		{
			string ret_xml = "<RCConstContainer>\r\n";
			for (int i = 0; i < c_values.Count; i++)
			{
				ret_xml += "<RCConstValue c_number=\"";
				ret_xml += c_values[i].Key.ToString();
				ret_xml += "\">";
				ret_xml += sql_utils.SQLStrTob64(c_values[i].Value, true);
				ret_xml += "</RCConstValue>\r\n";
			}
			ret_xml += "</RCConstContainer>\r\n";
			return sql_utils.SQLStrTob64(ret_xml, true);
		}

		public bool is_empty()
		{
			return c_values.Count == 0;
		}

		/// <summary>
		/// Uses a linear search. A missing key returns "", the same as a stored empty value;
		/// is_exist_ind tells the two cases apart.
		/// </summary>
		public string get_val(int k)
		{
			for (int i = 0; i < c_values.Count; i++)
			{
				if (c_values[i].Key == k)
				{
					return c_values[i].Value;
				}
			}
			return "";
		}

		public bool is_exist_ind(int _i)
		{
			for (int i = 0; i < c_values.Count; i++)
			{
				if (c_values[i].Key == _i)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// An existing key is replaced in place, keeping its position; a new key is appended.
		/// </summary>
		public void set_val(int k, string _v)
		{
			for (int i = 0; i < c_values.Count; i++)
			{
				if (c_values[i].Key == k)
				{
					c_values[i] = new KeyValuePair<int, string>(k, _v);
					return;
				}
			}
			c_values.Add(new KeyValuePair<int, string>(k, _v));
		}
	}
}
