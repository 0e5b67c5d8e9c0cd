/*
 * Holds backup directory settings and processing flags, stored as an XML fragment whose root
 * element is named by xml_class_name. The string constructor finds the first such element in the
 * text and assigns each known child by its name. get_xml writes every value back, and get_xml_elem
 * imports that output into another document. The directory setters normalise paths to end with a
 * backslash, but values read from XML are taken as trimmed text only.
 */
using System;
using System.IO;
using System.Xml;

namespace cb_azv
{
	public class RCAzvConfig
   {
		public const string xml_class_name = "RCAzvConfig";
       
        public bool allow_attach_free_bvd = false;

		protected string dir_kvit_files_backup = "";
		protected string dir_out_msg_backup = "";
		protected string dir_in_msg_backup = "";
		protected string dir_in_kvit_backup = "";

		/// <summary>
		/// These flags default to true when the XML has no matching element.
		/// </summary>
		public bool save_kvit_iesr2 = true;
		public bool save_kvit_zkz = true;
		public bool check_pb1_out_first = true;//сначала проверять исходящие PB1 (проверять до входящих)

		public RCAzvConfig()
		{
		}

		/// <summary>
		/// With no root element, the list indexer returns null and all defaults stay. Unknown
		/// children are ignored, a flag that Boolean.Parse rejects throws FormatException, and a
		/// non-element child makes the cast throw.
		/// </summary>
		public RCAzvConfig(string _xml_str)
		{
			XmlDocument xmldoc = new XmlDocument();
			StringReader sr = new StringReader(_xml_str);
			xmldoc.Load(sr);

			XmlNode node = xmldoc.GetElementsByTagName(xml_class_name)[0];
			if (node == null) return;
			for (int i = 0; i < node.ChildNodes.Count; i++)
			{
				XmlElement elem = (XmlElement)node.ChildNodes[i];
				string elem_txt = elem.InnerText.Trim();

				if (elem.Name == "dir_kvit_files_backup")
				{
					dir_kvit_files_backup = elem_txt;
				}

				if (elem.Name == "dir_in_msg_backup")
				{
					dir_in_msg_backup = elem_txt;
				}

				if (elem.Name == "dir_in_kvit_backup")
				{
					dir_in_kvit_backup = elem_txt;
				}

				if (elem.Name == "dir_out_msg_backup")
				{
					dir_out_msg_backup = elem_txt;
				}

				if (elem.Name == "save_kvit_iesr2")
				{
					save_kvit_iesr2 = Boolean.Parse(elem_txt);
				}

				if (elem.Name == "save_kvit_zkz")
				{
					save_kvit_zkz = Boolean.Parse(elem_txt);
				}
                if (elem.Name == "allow_attach_free_bvd")
                {
                    allow_attach_free_bvd = Boolean.Parse(elem_txt);
                }
				if (elem.Name == "check_pb1_out_first")
				{
                    check_pb1_out_first = Boolean.Parse(elem_txt);
				}
			}
		}

		/// <summary>
		/// Booleans are written as True or False, which Boolean.Parse in the string constructor
		/// reads back, so the output round-trips.
		/// </summary>
		public string get_xml()
		{
			return "<" + xml_class_name + ">\r\n " + 
								ixvobex.xml_utils.form_child_elem_value("dir_kvit_files_backup", dir_kvit_files_backup) +
								ixvobex.xml_utils.form_child_elem_value("dir_in_msg_backup", dir_in_msg_backup) +
								ixvobex.xml_utils.form_child_elem_value("dir_in_kvit_backup", dir_in_kvit_backup) +
								ixvobex.xml_utils.form_child_elem_value("dir_out_msg_backup", dir_out_msg_backup) +
								ixvobex.xml_utils.form_child_elem_value("save_kvit_iesr2", (save_kvit_iesr2).ToString()) +
								ixvobex.xml_utils.form_child_elem_value("save_kvit_zkz", (save_kvit_zkz).ToString()) +
                                ixvobex.xml_utils.form_child_elem_value("allow_attach_free_bvd", (allow_attach_free_bvd).ToString()) +
								ixvobex.xml_utils.form_child_elem_value("check_pb1_out_first", (check_pb1_out_first).ToString()) +
								"</" + xml_class_name + ">\r\n";

		}

		/// <summary>
		/// Round-trips through get_xml because ImportNode needs a node from a real document to copy
		/// into related_doc.
		/// </summary>
		public System.Xml.XmlNode get_xml_elem(System.Xml.XmlDocument related_doc)
		{
			XmlDocument xmldoc = new XmlDocument();
			StringReader sr = new StringReader(get_xml());
			xmldoc.Load(sr);
			return related_doc.ImportNode(xmldoc.DocumentElement, true);
		}

		/// <summary>
		/// Empty input clears the setting. Otherwise a trailing backslash is added, and if neither
		/// placeholder is present a subfolder pattern is appended: "backup" becomes
		/// "backup\&lt;P5_KVIT_ORD&gt;_&lt;P5_KVIT_NAME&gt;\".
		/// </summary>
		public void set_dir_kvit_files_backup(string val)
		{
			val = val.Trim();
			if (val == "")
			{
				dir_kvit_files_backup = "";
				return;
			}

			if (val[val.Length - 1] != '\\') val = val + "\\";

			if (!val.Contains("<P5_KVIT_ORD>") && !val.Contains("<P5_KVIT_NAME>")) val = val + "<P5_KVIT_ORD>_<P5_KVIT_NAME>\\";

            dir_kvit_files_backup = val;
		}

		public void set_dir_out_msg_backup(string val)
		{
			val = val.Trim();
			// A blank value stays empty; "out" becomes "out\", and "out\" is kept as it is.
			if (val != "" && val[val.Length - 1] != '\\') val = val + "\\";
			dir_out_msg_backup = val;
		}

		public void set_dir_in_msg_backup(string val)
		{
			val = val.Trim();
			if (val != "" && val[val.Length - 1] != '\\') val = val + "\\";
			dir_in_msg_backup = val;
		}

		public void set_dir_in_kvit_backup(string val)
		{
			val = val.Trim();
			if (val != "" && val[val.Length - 1] != '\\') val = val + "\\";
			dir_in_kvit_backup = val;
		}


		public string get_dir_kvit_files_backup
		{
			get { return dir_kvit_files_backup; }
		}

		public string get_dir_out_msg_backup
		{
			get { return dir_out_msg_backup; }
		}

		public string get_dir_in_msg_backup
		{
			get { return dir_in_msg_backup; }
		}

		public string get_dir_in_kvit_backup
		{
			get { return dir_in_kvit_backup; }
		}




	}
}
