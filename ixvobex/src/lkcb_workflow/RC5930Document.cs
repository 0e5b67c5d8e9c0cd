/*
 * Writes an empty 5930 envelope document: one root element in the edo namespace whose attributes
 * carry the message number, date, author, receiver and file name. These values are derived from
 * the creation time and from the author and receiver current at the time of the call, so
 * set_author and set_receiver must be called before get_ed_file_name or generate.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using ixvobex;

namespace lkcb_workflow
{
	public class RC5930Document
	{
		protected EDoc5930InternalType doc_int_type;
		protected DateTime	gen_time = DateTime.Now;
		protected string ed_author = "0000000000";
		protected string ed_receiver = "4525000000";

		public RC5930Document(EDoc5930InternalType _doc_int_type)
		{
			doc_int_type = _doc_int_type;
		}
		public string get_ed_file_name()
		{
			return ActiveKoReq.DocIntTypeToTagName(doc_int_type) + get_author() + get_ed_date().ToString("ddMMyy") + get_ed_no()+ ".xml";
		}
        /// <summary>
        /// Formats the creation time as HHmmss plus three-digit milliseconds, so 14:05:09.042 gives
        /// 140509042.
        /// </summary>
        public string get_ed_no()
        {
			string short_millisec = gen_time.Millisecond.ToString("D3");
			//первые три цифры миллисекунды + 6 цифр времени до мсек
			if (short_millisec.Length > 3)
			{
				short_millisec = short_millisec = short_millisec.Substring(0, 3);
			}
			return gen_time.ToString("HHmmss")+ short_millisec;
        }
        public DateTime get_ed_date()
        {
			return gen_time.Date;
		}
        /// <summary>
        /// full_f_path is a folder; any file already there under the generated name is deleted and
        /// replaced, and the full path of the new file is returned. CloseOutput makes Close release
        /// the file.
        /// </summary>
        public string generate(string full_f_path)
		{
			XmlWriterSettings xmlSettings = new XmlWriterSettings();
			xmlSettings.Encoding = new UTF8Encoding(false); ;  //to avoid BOM
			xmlSettings.CloseOutput = true;
			xmlSettings.Indent = true;
			full_f_path = Path.Combine(full_f_path, get_ed_file_name());
			File.Delete(full_f_path);
			XmlWriter writer = XmlWriter.Create(full_f_path, xmlSettings);
			string doc_tag_name = ActiveKoReq.DocIntTypeToTagName(doc_int_type);
			writer.WriteStartDocument();
			writer.WriteStartElement("edo", doc_tag_name, "urn:cbr-ru:edo:v2023.1.0");
			writer.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
			writer.WriteAttributeString("xsi", "schemaLocation", null, "urn:cbr-ru:edo:v2023.1.0 main.xsd");
			writer.WriteAttributeString("EDNo", get_ed_no());
			writer.WriteAttributeString("EDDate", get_ed_date().ToString("yyyy-MM-dd"));
			writer.WriteAttributeString("EDAuthor", get_author());
			writer.WriteAttributeString("EDReceiver", get_receiver());
			writer.WriteAttributeString("EDFileName", get_ed_file_name());
			writer.WriteEndElement();
			writer.Flush();
			writer.Close();
			return (full_f_path);
		}
        public void set_author(string _st)
        {
			ed_author = _st;
		}

		public void set_receiver(string _st)
		{
			ed_receiver = _st;
		}
		public string get_author()
		{
			return ed_author;
		}
		public string get_receiver()
		{
			return ed_receiver;
		}
	}
}
