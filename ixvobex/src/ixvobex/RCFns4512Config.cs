/*
 * Holds settings for outgoing-file handling and moves them to and from an XML fragment whose root
 * element is named by xml_class_name. The string constructor walks the root's child elements and
 * assigns each tag it recognises to the field of the same name, so any tag that is absent keeps
 * its default. get_xml writes the same tags back as text, and get_xml_elem parses that text and
 * imports it into another XmlDocument. The directory getters add a trailing backslash to non-empty
 * paths, and the auto-upload and archive-count helpers derive their results from the stored hour,
 * minute and megabyte limit.
 */
using System;

using System.Xml;
using System.IO;

namespace ixvobex
{
	public class RCFns4512Config
	{
		/// <summary>
		/// The constructor searches for this tag name, but get_xml writes the root tag as a
		/// literal, so the two must be changed together.
		/// </summary>
		public const string xml_class_name = "RCFns4512Config";

		/// <summary>
		/// Some flags start true, so they stay on unless the XML carries their tag with other text.
		/// </summary>
		public bool show_sig_files_in_list = true;
		public bool eliminate_fantom_dubles;
		public bool check_base64_sig;

		public bool repack_big_doc_files;

		public string out_map_path = "";
		public bool check_out_no_curr_day = true;
		public bool check_out_for_doubles_xml = true;
		public bool save_out_archs_uncrypted;


		public string dir_outgoing_errors = "";
		private string dir_outgoing_tran_preview = "";

		/// <summary>
		/// Read by get_max_upload_arch_count, which divides it by 5 and never returns less than 6.
		/// </summary>
		public int max_upload_mb_limit = 30;
		private string dir_backup_out_archs = "";

		private string dir_backup_out_docs = "";

		public bool check_es_curr_day_only = true;

		public bool load_out_es_inside_archs; // Загружать подписи, вложенные в архив, в список загружаемых. При отправке в ЭДО или ФНС

		/// <summary>
		/// Read and written only through get_autogen_delay_min and set_autogen_delay_min; it starts
		/// at 5 when the XML has no such tag.
		/// </summary>
		protected int autogen_arch_min_delay = 5;
		/// <summary>
		/// An hour of 0, which is the default, or of 24 and above turns next-day auto upload off in
		/// both auto-upload checks.
		/// </summary>
		protected int auto_upload_time_hh;
		protected int auto_upload_time_mm;

		public string es_outgoing_esvt_before_arch = "";
		public string es_outgoing_eskr_before_arch = "";
		public string es_outgoing_ekvt_before_arch = "";
		public string es_outgoing_ekkr_before_arch = "";

		public RCFns4512Config()
		{

		}

		/// <summary>
		/// XmlDocument.Load throws XmlException on malformed text. If no element carries the root
		/// tag name, the indexer yields null and the object keeps every default.
		/// </summary>
		public RCFns4512Config(string _xml_str)
		{
			XmlDocument cur_doc = new XmlDocument();

			StringReader stringReader = new StringReader(_xml_str);

			cur_doc.Load(stringReader);

			XmlNode root_node = cur_doc.GetElementsByTagName(xml_class_name)[0];

			if (root_node == null)
				return;


			for (int i = 0; i < root_node.ChildNodes.Count; i++)
			{
				// Each child is cast to XmlElement, so a child that is not an element, such as an
				// XML comment, makes the cast throw InvalidCastException.
				XmlElement cur_node = (XmlElement)root_node.ChildNodes[i];

				if (cur_node.Name == "out_map_path")
				{
					out_map_path = cur_node.InnerText.Trim();
				}

				if (cur_node.Name == "dir_backup_out_archs")
				{
					dir_backup_out_archs = cur_node.InnerText.Trim();
				}

				if (cur_node.Name == "dir_backup_out_docs")
				{
					dir_backup_out_docs = cur_node.InnerText.Trim();
				}

				if (cur_node.Name == "max_upload_mb_limit")
				{
					// int.Parse throws FormatException on non-numeric text, and that aborts the
					// whole construction rather than skipping the one tag.
					max_upload_mb_limit = int.Parse(cur_node.InnerText.Trim());
				}

				if (cur_node.Name == "dir_outgoing_errors")
				{
					dir_outgoing_errors = cur_node.InnerText.Trim();
				}

				if (cur_node.Name == "dir_outgoing_tran_preview")
				{
					dir_outgoing_tran_preview = cur_node.InnerText.Trim();
				}

				if (cur_node.Name == "repack_big_doc_files")
				{
					// bool.Parse accepts "true" or "false" in any letter case and throws on
					// anything else. That matches get_xml, which writes "True" or "False" for this
					// tag.
					repack_big_doc_files = bool.Parse(cur_node.InnerText.Trim());
				}


				if (cur_node.Name == "check_base64_sig")
				{
					// These flags compare the text exactly with lowercase "true", so "True" or any
					// other text gives false. get_xml writes lowercase for exactly these tags.
					check_base64_sig = cur_node.InnerText.Trim() == "true";
				}


				if (cur_node.Name == "show_sig_files_in_list")
				{
					show_sig_files_in_list = cur_node.InnerText.Trim() == "true";
				}

				if (cur_node.Name == "eliminate_fantom_dubles")
				{
					eliminate_fantom_dubles = cur_node.InnerText.Trim() == "true";
				}


				if (cur_node.Name == "save_out_archs_uncrypted")
				{
					save_out_archs_uncrypted = cur_node.InnerText.Trim() == "true";
				}



				if (cur_node.Name == "load_out_es_inside_archs")
				{
					load_out_es_inside_archs = bool.Parse(cur_node.InnerText.Trim());
				}

				if (cur_node.Name == "check_es_curr_day_only")
				{
					check_es_curr_day_only = bool.Parse(cur_node.InnerText.Trim());
				}


#region Задержки автоконтроля ЭДО

				if (cur_node.Name == "es_outgoing_ekkr_before_arch")
				{
					es_outgoing_ekkr_before_arch = cur_node.InnerText.Trim();
				}

				if (cur_node.Name == "es_outgoing_eskr_before_arch")
				{
					es_outgoing_eskr_before_arch = cur_node.InnerText.Trim();
				}

				if (cur_node.Name == "es_outgoing_ekvt_before_arch")
				{
					es_outgoing_ekvt_before_arch = cur_node.InnerText.Trim();
				}

				if (cur_node.Name == "es_outgoing_esvt_before_arch")
				{
					es_outgoing_esvt_before_arch = cur_node.InnerText.Trim();
				}
#endregion


				if (cur_node.Name == "check_out_for_doubles_xml")
				{
					check_out_for_doubles_xml = cur_node.InnerText.Trim() == "true";
				}


				if (cur_node.Name == "check_out_no_curr_day")
				{
					check_out_no_curr_day = cur_node.InnerText.Trim() == "true";
				}

				if (cur_node.Name == "auto_upload_time_hh")
				{
					auto_upload_time_hh = int.Parse(cur_node.InnerText.Trim());
				}

				if (cur_node.Name == "auto_upload_time_mm")
				{
					auto_upload_time_mm = int.Parse(cur_node.InnerText.Trim());
				}

				if (cur_node.Name == "autogen_arch_min_delay")
				{
					autogen_arch_min_delay = int.Parse(cur_node.InnerText.Trim());
				}


			}

		}

		/// <summary>
		/// Serialises through get_xml, parses the result into a temporary document and deep-imports
		/// its root so that related_doc owns the node. ImportNode does not attach the node, so the
		/// caller must append it.
		/// </summary>
		public XmlNode get_xml_elem(XmlDocument related_doc)
		{
			XmlDocument temp_doc = new XmlDocument();
			StringReader stringReader = new StringReader(get_xml());

			temp_doc.Load(stringReader);


			return related_doc.ImportNode(temp_doc.DocumentElement, true);
		}

		/// <summary>
		/// Builds the XML by string concatenation, escaping the path values with
		/// xml_utils.str_to_xml. The tag order differs from the order the constructor checks, which
		/// does no harm because the constructor matches tags by name.
		/// </summary>
		public string get_xml()
		{
			string res = "<RCFns4512Config>\r\n ";

			// This assigns the field itself, so every call to get_xml can change out_map_path.
			out_map_path = file_utils.complete_if_directory_name(out_map_path);


			res += "\r\n<out_map_path>" + xml_utils.str_to_xml(out_map_path) + "</out_map_path>";

			res += "\r\n<check_out_no_curr_day>" + check_out_no_curr_day.ToString().ToLower() + "</check_out_no_curr_day>";

			// Written as "True"/"False" with a line break before the closing tag. The reader trims
			// the text and uses bool.Parse, so it still reads back.
			res += "\r\n<repack_big_doc_files>" + repack_big_doc_files.ToString() + "\r\n</repack_big_doc_files>";

			res += "\r\n<check_base64_sig>" + check_base64_sig.ToString().ToLower() + "</check_base64_sig>";

			res += "\r\n<check_out_for_doubles_xml>" + check_out_for_doubles_xml.ToString().ToLower() + "</check_out_for_doubles_xml>";

			res += "\r\n<save_out_archs_uncrypted>" + save_out_archs_uncrypted.ToString().ToLower() + "</save_out_archs_uncrypted>";

			res += "\r\n<check_es_curr_day_only>" + check_es_curr_day_only.ToString() + "</check_es_curr_day_only>";

			res += "\r\n<load_out_es_inside_archs>" + load_out_es_inside_archs.ToString() + "</load_out_es_inside_archs>";

			res += "\r\n<eliminate_fantom_dubles>" + eliminate_fantom_dubles.ToString().ToLower() + "</eliminate_fantom_dubles>";


			res += "\r\n<show_sig_files_in_list>" + show_sig_files_in_list.ToString().ToLower() + "</show_sig_files_in_list>";

			res += "\r\n<dir_backup_out_archs>" + xml_utils.str_to_xml(dir_backup_out_archs.Trim()) + "</dir_backup_out_archs>";


			res += "\r\n<dir_backup_out_docs>" + xml_utils.str_to_xml(dir_backup_out_docs.Trim()) + "</dir_backup_out_docs>";


			
			res += xml_utils.form_child_elem_value("es_outgoing_ekkr_before_arch", es_outgoing_ekkr_before_arch);

			res += xml_utils.form_child_elem_value("es_outgoing_eskr_before_arch", es_outgoing_eskr_before_arch);

			res += xml_utils.form_child_elem_value("es_outgoing_esvt_before_arch", es_outgoing_esvt_before_arch);

			res += xml_utils.form_child_elem_value("es_outgoing_ekvt_before_arch", es_outgoing_ekvt_before_arch);


			res += "\r\n<auto_upload_time_hh>" + auto_upload_time_hh.ToString() + "</auto_upload_time_hh>";


			res += "\r\n<auto_upload_time_mm>" + auto_upload_time_mm.ToString() + "</auto_upload_time_mm>";


			res += "\r\n<autogen_arch_min_delay>" + autogen_arch_min_delay.ToString() + "</autogen_arch_min_delay>";


			

			res += "\r\n<dir_outgoing_errors>" + xml_utils.str_to_xml(dir_outgoing_errors.Trim()) + "</dir_outgoing_errors>";


			res += "\r\n<dir_outgoing_tran_preview>" + xml_utils.str_to_xml(dir_outgoing_tran_preview.Trim()) + "</dir_outgoing_tran_preview>";

			res += "\r\n<max_upload_mb_limit>" + max_upload_mb_limit.ToString() + "</max_upload_mb_limit>";
			res += "</RCFns4512Config>\r\n";

			return res;

		}

		/// <summary>
		/// Setters trim, and the getters below add the trailing backslash on read.
		/// </summary>
		public void set_dir_backup_out_archs(string arg)
		{
			dir_backup_out_archs = arg.Trim();
		}

		public void set_dir_backup_out_docs(string arg)
		{
			dir_backup_out_docs = arg.Trim();
		}

		public void set_dir_outgoing_tran_preview(string _rt)
		{
			dir_outgoing_tran_preview = _rt.Trim();
		}

		/// <summary>
		/// Returns true no matter what any field holds.
		/// </summary>
		public bool get_is_DC_files_doc_dates_not_matched()
		{
			return true;
		}

		public int get_autogen_delay_min()
		{
			return autogen_arch_min_delay;
		}

		public void set_autogen_delay_min(int m)
		{
			autogen_arch_min_delay = m;
		}

		/// <summary>
		/// True only for an hour from 1 to 23. The same bounds are checked at the start of
		/// is_next_day_auto_upload_allowed_now.
		/// </summary>
		public bool get_next_day_auto_upload_mode()
		{
			if (auto_upload_time_hh == 0 || auto_upload_time_hh >= 24)
				return false;
			else
				return true;
		}

		public bool is_next_day_auto_upload_allowed_now()
		{
			if (auto_upload_time_hh == 0 || auto_upload_time_hh >= 24)
				return false;

			// Today's local midnight plus hh:mm; for hh=14, mm=30, the method returns true only
			// after 14:30. TimeSpan carries extra minutes into hours, so mm=90 with hh=14 means
			// 15:30.
			DateTime lim = DateTime.Now.Date + new TimeSpan(auto_upload_time_hh, auto_upload_time_mm,0);

			if (DateTime.Now > lim)
				return true;

			return false;
		}

		public void set_next_day_auto_upload_time(int _hh, int _mm)
		{
			auto_upload_time_hh = _hh;
			auto_upload_time_mm = _mm;

		}
		public void get_next_day_auto_upload_time(out int _hh, out int _mm)
		{
			_hh = auto_upload_time_hh;
			_mm = auto_upload_time_mm;
		}

		/// <summary>
		/// An empty path stays empty, so callers can test for "" to mean unset; "bak" becomes
		/// "bak\".
		/// </summary>
		public string get_dir_backup_out_archs()
		{
			string res = dir_backup_out_archs;

			if (res == "")
				return "";

			if (res[res.Length - 1] != '\\')
				res += "\\";

			return res;
		}

		public string get_dir_backup_out_docs()
		{
			string res = dir_backup_out_docs;

			if (res == "")
				return "";

			if (res[res.Length - 1] != '\\')
				res += "\\";

			return res;
		}
		public string get_dir_outgoing_tran_preview()
		{
			string res = dir_outgoing_tran_preview;

			if (res !="" && res[res.Length - 1] != '\\')
				res += "\\";

			return res;
		}

		public string get_dir_outgoing_errors()
		{
			string res = dir_outgoing_errors;

			if (res != "" && res[res.Length - 1] != '\\')
				res += "\\";

			return res;
		}

		public bool get_pack_large_dc_files()
		{
			return true;
		}

		/// <summary>
		/// Worked values: a limit of 30 gives 6, 50 gives 10, and 20 gives 4, which is raised to
		/// the floor of 6.
		/// </summary>
		public int get_max_upload_arch_count()
		{
			int res = max_upload_mb_limit / 5;

			if (res < 6)
				res = 6;

			return res;

		}
	}
}
