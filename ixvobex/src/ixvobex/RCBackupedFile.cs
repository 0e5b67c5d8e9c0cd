/*
 * Represents one backup copy made while documents are collected: the copy's short name, the
 * original file's full path and the rule context, kept so the collection can be repeated later.
 * Instances come from a database row, or from an XML list file that save_files_to_repeat writes
 * into a to_repeat folder and load_files_from_xml reads back. Name helpers derive the source file
 * name or path and fall back on the short name when the full path is empty.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace ixvobex
{
	/// <summary>
	/// класс для поддержки операции "повторить"
	/// Резервная копия автоматически создаваемая при сборе новых документов
	/// для последующего сбора по копии (если выбрана печать/просмотр/подпись)
	/// </summary>
	class RCBackupedFile
	{
		/// <summary>
		/// Each column is copied only when it isn't NULL, so missing values keep the empty-string
		/// defaults and p_rule_context stays null.
		/// </summary>
		public RCBackupedFile(long _id, NpgsqlDataReader reader)
		{
			if (reader["short_name"] != DBNull.Value)
				short_new_name = reader["short_name"] as string;
			if (reader["full_input_name"] != DBNull.Value)
				source_full_name = reader["full_input_name"] as string;
			if (reader["rule_context"] != DBNull.Value)
			{
				// грузим его здесь
				string xml_param = reader["rule_context"] as string;
				p_rule_context = new RCRuleContext(xml_param);
			}
		}

		/// <summary>
		/// A rule context is always created here, even from an empty string.
		/// </summary>
		public RCBackupedFile(string _short_n, string _source_n, string ctx_str)
		{
			short_new_name = _short_n;
			source_full_name = _source_n;
			p_rule_context = new RCRuleContext(ctx_str);
		}

		/// <summary>
		/// dt always receives the current time and is not read from the file. Each RCBackupedFile
		/// element that has a crtime attribute becomes one entry with its children base64-decoded;
		/// elements without that attribute are skipped.
		/// </summary>
		public static List<RCBackupedFile> load_files_from_xml(string f_name, out DateTime dt)
		{
			dt = DateTime.Now;
			string w_xml = File.ReadAllText(f_name);

			XmlDocument doc = new XmlDocument();
			StringReader read1 = new StringReader(w_xml);
			doc.Load(read1);
			List<RCBackupedFile> ret_list = new List<RCBackupedFile>();

			XmlNodeList w_nodes = doc.GetElementsByTagName("RCBackupedFile");
			if (w_nodes == null) return null;
			for (int i = 0; i < w_nodes.Count; i++)
			{
				XmlNode node_in = w_nodes[i];
				if (node_in.Attributes["crtime"] != null)
				{
					string crt_time = node_in.Attributes["crtime"].ToString();
					string source_n = "";
					string short_n = "";
					string ctx_s = "";
					for (int j = 0; j < node_in.ChildNodes.Count; j++)
					{
						XmlElement w_el = (XmlElement)node_in.ChildNodes[j];
						if (w_el.Name == "short_name") short_n = sql_utils.str_from_b64(w_el.InnerText);
						if (w_el.Name == "source_name") source_n = sql_utils.str_from_b64(w_el.InnerText);
						if (w_el.Name == "context") ctx_s = sql_utils.str_from_b64(w_el.InnerText);
					}
					ret_list.Add(new RCBackupedFile(short_n, source_n, ctx_s));
				}
			}
			// Callers get null instead of an empty list when no entry qualifies.
			if (ret_list.Count == 0) return null;
			return ret_list;
		}

		/// <summary>
		/// Returns the full path of the written .xml file, or "" when the program data directory is
		/// missing or any IO step fails (the failure is logged).
		/// </summary>
		public static string save_files_to_repeat(List<RCBackupedFile> files_to_backup)
		{
			if (!Directory.Exists(TrGlobal.ProgDataAppDir)) return "";
			try
			{
				string w_dir = TrGlobal.ProgDataAppDir + "\\to_repeat";
				if (!Directory.Exists(w_dir))
				{
					Directory.CreateDirectory(w_dir);
				}
				string w_name = base_utils.create_file_guid();
				string w_full_name = w_dir + "\\" + w_name + ".tmp";
				string final_name = w_dir + "\\" + w_name + ".xml";
				string w_xml = "<BackupFileList>\r\n";
				for (int i = 0; i < files_to_backup.Count; i++)
				{
					w_xml += files_to_backup[i].to_xml();
				}
				w_xml += "</BackupFileList>";
				// The list is written under a .tmp name and only then renamed to .xml, so anything
				// scanning for .xml files never sees a half-written list.
				File.WriteAllText(w_full_name, w_xml);
				File.Move(w_full_name, final_name);
				return final_name;
			}
			catch (Exception ex1)
			{
				new REvent(ex1).log();
			}
			return "";
		}

		/// <summary>
		/// Идентификатор копии, создаваемой при сборе
		/// </summary>
		protected string short_new_name = "";

		/// <summary>
		/// Исходный файл, который скопирован как резерв
		/// </summary>
		protected string source_full_name = "";

		/// <summary>
		/// context загруженного правила
		/// </summary>
		protected RCRuleContext p_rule_context;

		// XML для сохранения
		public string to_xml()
		{
			// crtime records the moment of saving. Each value is base64-encoded, so any text fits
			// inside the element, and a null rule context is written as an empty string.
			string xml = $"<RCBackupedFile crtime=\"" + DateTime.Now.ToString("yyyy.MM.dd HH.mm") + "\">\r\n"
			+ "<short_name>" + sql_utils.str_to_b64(short_new_name) + "</short_name>\r\n"
			+ "<source_name>" + sql_utils.str_to_b64(source_full_name) + "</source_name>\r\n"
			+ "<context>" + sql_utils.str_to_b64(p_rule_context != null ? p_rule_context.get_xml() : "") + "</context>\r\n"
			+ "</RCBackupedFile>\r\n";
			return xml;
		}

		public string get_backup_fname()
		{
			return short_new_name;
		}

		public string get_source_fname()
		{
			// имя исходного файла, если по каким-то обстоятельствам мы потеряли source_full_name
			// то берем его из идентификатора не обработанные ошибки 440*311, когда файл переносится в обработанные
			if (source_full_name != "")
				return base_utils.extract_filename(source_full_name);
			// Fallback: the first 9 characters of the short name are dropped. Example:
			// "ABCDEFGHIreport.xml" gives "report.xml"; a short name of 9 characters or fewer
			// gives "".
			if (short_new_name.Length > 9)
				return short_new_name.Substring(9, (short_new_name.Length - 9));
			return "";
		}

		public string get_source_fpath()
		{
			if (source_full_name != "")
				return base_utils.extract_path(source_full_name);
			return "";
		}

		/// <summary>
		/// With advise_fns_errors and a short name that starts with either error prefix, the result
		/// is the short name placed in the source file's directory. Example: source "D:\in\a.xml"
		/// and short name "&lt;prefix&gt;a.xml" give "D:\in\&lt;prefix&gt;a.xml". In every other
		/// case the stored source path is returned unchanged.
		/// </summary>
		public string get_source_full_path(bool advise_fns_errors = false)
		{
			if (advise_fns_errors &&
				(short_new_name.IndexOf(cb_workflow.Cb440311InContext.err_prefix((EFnsVolumeType.FNS_VOLUME_440))) == 0 ||
					short_new_name.IndexOf(cb_workflow.Cb440311InContext.err_prefix((EFnsVolumeType.FNS_VOLUME_311))) == 0))
			{
				// если это обработанный результат — то его имя мы формируем при сборке и записываем
				return Path.Combine(Path.GetDirectoryName(source_full_name), short_new_name);
			}
			else
			{
				return source_full_name;
			}
		}

		public RCRuleContext get_rule_context()
		{
			return p_rule_context;
		}
	}
}
