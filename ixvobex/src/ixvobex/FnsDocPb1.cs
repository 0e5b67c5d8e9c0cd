/*
 * Holds a check-result record for a received file: the sender's name, position and phone, a
 * program version, an ID, the source file name, a result code with an optional explanation, and
 * the check time. Instances come from defaults, from XML produced by get_xml, from a copy of
 * another instance, or from saved sender options combined with per-file result values. get_xml
 * writes a simple internal XML form, while create_out_file writes the outgoing windows-1251
 * document named after the source file. Callers check validity first: check_valid_to_send returns
 * the first failed rule as a message instead of throwing, and check_valid_to_options applies only
 * the length limits.
 */
using System;
using System.Text;
using System.Xml;
using System.IO;

namespace ixvobex
{
	public class FnsDocPb1
	{
		public const string xml_class_name = "FnsDocPb1";

		/// <summary>
		/// Defaults to 0, which check_valid_to_send treats as "result code not chosen".
		/// </summary>
		protected int kod_res;
		protected string fam_io		= "";
		protected string dolzn_otpr = "";
		protected string tel_otpr	= "";
		protected string vers_prog	= "";
		protected string id_es		= "";

		/// <summary>
		/// MinValue marks an unset check time, and check_valid_to_send rejects it.
		/// </summary>
		protected DateTime dt_check = DateTime.MinValue; 
		protected string source_fname = "";
		protected string kod_decription = "";
		
		public FnsDocPb1()
		{
			base_init();
		}
		
		/// <summary>
		/// Rebuilds an instance from get_xml output. Missing child elements leave the field at its
		/// default, so options-only XML restores just the three sender fields and keeps the
		/// built-in version string.
		/// </summary>
		public FnsDocPb1( string xml_str )
		{
			base_init();
			XmlDocument doc	= new XmlDocument();
			StringReader sr = new StringReader(xml_str);
			System.Xml.XmlReaderSettings settings = new System.Xml.XmlReaderSettings();
			settings.DtdProcessing = DtdProcessing.Ignore;
			settings.XmlResolver = null;
			using (var reader = System.Xml.XmlReader.Create(sr, settings))
			{
			    doc.Load(reader);
			}
			// If no FnsDocPb1 element exists, the indexer yields null and the constructor stops
			// with only the defaults from base_init.
			XmlNode main_node = doc.GetElementsByTagName(xml_class_name)[0];
			if (main_node == null) return;

			for ( int i=0; i < main_node.ChildNodes.Count; i++ )
			{
				var child_node = (XmlElement)main_node.ChildNodes[i];
				if (child_node.Name == "fam_io")
				{
					fam_io = child_node.InnerText.Trim();
				}
				if (child_node.Name == "dolzn_otpr")
				{
					dolzn_otpr = child_node.InnerText.Trim();
				}
				// An empty vers_prog element is skipped so it cannot wipe the default version that
				// base_init set.
				if (child_node.Name == "vers_prog"
				&& child_node.InnerText.Trim() != "")
				{
					vers_prog = child_node.InnerText.Trim();
				}
				if ( child_node.Name == "tel_otpr" )
				{
					tel_otpr = child_node.InnerText.Trim();
				}
				if ( child_node.Name == "id_es" )
				{
					id_es = child_node.InnerText.Trim();
				}
				if ( child_node.Name == "source_fname" )
				{
					source_fname = child_node.InnerText.Trim();
				}
				if ( child_node.Name == "kod_res" )
				{
					// int.Parse throws on non-numeric text, so a malformed kod_res aborts
					// construction.
					kod_res = int.Parse( child_node.InnerText.Trim() );
				}
				if ( child_node.Name == "kod_decription" )
				{
					kod_decription = child_node.InnerText.Trim();
				}
				if ( child_node.Name == "dt_check" )
				{
					dt_check = xml_utils.read_date_time_type1(child_node.InnerText.Trim());
				}
			}
		}
		private void base_init()
		{
			// Builds the default version string from fixed numbers, giving a suffix of "1.18.10".
			// Every constructor except the copy constructors starts from this value.
			vers_prog = "RCollector " + 1.ToString() + "." + 18.ToString() + "." + 10.ToString();
		}

		/// <summary>
		/// generate xml
		/// </summary>
		/// <returns>xml string</returns>
		public string get_xml( bool is_options = false)
		{
			string ret = "<FnsDocPb1>\r\n ";
			ret += "\r\n<fam_io>";
			ret += xml_utils.str_to_xml(fam_io	);
			ret += "</fam_io>\r\n";
			ret += "\r\n<tel_otpr>";
			ret += xml_utils.str_to_xml(tel_otpr	);
			ret += "</tel_otpr>\r\n";
			ret += "\r\n<dolzn_otpr>";
			ret += xml_utils.str_to_xml(dolzn_otpr	);
			ret += "</dolzn_otpr>\r\n";
			if ( is_options == false )
			{
			ret += "\r\n<vers_prog>";
			ret += xml_utils.str_to_xml(vers_prog	);
			ret += "</vers_prog>\r\n";
			ret += "\r\n<id_es>";
			ret += xml_utils.str_to_xml(id_es	);
			ret += "</id_es>\r\n";
			ret += "\r\n<source_fname>";
			ret += xml_utils.str_to_xml(source_fname	);
			ret += "</source_fname>\r\n";
			ret += "\r\n<kod_decription>";
			ret += xml_utils.str_to_xml(kod_decription	);
			ret += "</kod_decription>\r\n";
			ret += "\r\n<kod_res>";
			ret += kod_res;
			ret += "</kod_res>\r\n";
			ret += "\r\n<dt_check>";
			ret += dt_check.ToString("yyyy-MM-ddTHH:mm:ss");
			ret += "</dt_check>\r\n";
			}
			ret += "</FnsDocPb1>\r\n";
			return ret;
		}

		/// <summary>
		/// Names the output after the source file: source_fname "report.xml" gives short_f_name
		/// "PB1_REPORT.xml". The full path is returned, and short_f_name comes back through the out
		/// parameter.
		/// </summary>
		public string create_out_file( string dir, out string short_f_name )
		{
			// шаблон имени файла
			// PB1_{ИмяФайла}.ХХХ
				// {ИмяФайла} без расширения и регистр символов должен соответствовать тому, что в исходном файле
				// .ХХХ - формат простановки подписи файла, как правило .sgn с кодировкой UTF-8
			short_f_name = "PB1_" + Path.GetFileNameWithoutExtension( source_fname ).ToUpper() + ".xml";
			string fname_path = Path.Combine(dir, short_f_name);
			// Removes any earlier output with the same name before the new document is written.
			if(File.Exists(fname_path))
			{
				File.Delete(fname_path);
			}
			
			var settings   = new XmlWriterSettings();
			settings.Encoding = Encoding.GetEncoding("windows-1251");
			settings.CloseOutput = true;
			settings.Indent = true;
			// CloseOutput is set, so writer.Close below also closes the underlying file stream.
			var writer = XmlWriter.Create(fname_path, settings);
			
			string xmlns_cbr_pod4 = "urn:cbr-440P:pod4:v4.00..3";
			
			writer.WriteStartDocument();
			
			// Every element is written in the same namespace, and the xmlns attribute makes it the
			// default namespace on the root.
			writer.WriteStartElement("Файл", xmlns_cbr_pod4);
			writer.WriteAttributeString("xmlns", xmlns_cbr_pod4);
			writer.WriteAttributeString("ИдЭС",		id_es);
			writer.WriteAttributeString("ТипИнф",	"ПОДБНПРИНТ" );
			writer.WriteAttributeString("ВерсПрог", vers_prog);
			writer.WriteAttributeString("ТелОтпр",	tel_otpr);
			writer.WriteAttributeString("ДолжнОтпр",dolzn_otpr);
			writer.WriteAttributeString("ФамОтпр",	fam_io	);
			writer.WriteAttributeString("ВерсФорм", "4.00"	);

			writer.WriteStartElement("ПОДБНПРИНТ",	xmlns_cbr_pod4 );
			
			writer.WriteStartElement("ДОКНО", xmlns_cbr_pod4);
			// The file name here keeps the case of source_fname, whereas the output file name
			// above is upper-cased.
			writer.WriteAttributeString("ИмяФайла",				Path.GetFileNameWithoutExtension(source_fname));
			writer.WriteAttributeString("ДатаВремяПроверки",	dt_check.ToString("yyyy-MM-ddTHH:mm:ss")	);

			writer.WriteEndElement();
			
			writer.WriteStartElement("Результат", xmlns_cbr_pod4);
			// D2 pads the code to two digits: kod_res 1 is written as "01" and 99 as "99".
			writer.WriteAttributeString("КодРезПроверки",	String.Format("{0:D2}", kod_res)	);
			// Пояснение is omitted when empty, which matches the rule in check_valid_to_send that
			// code 01 carries no explanation.
			if (kod_decription != "") 
				writer.WriteAttributeString("Пояснение", kod_decription	);
			writer.WriteEndElement();

			writer.WriteEndElement();
			writer.WriteEndElement();
			
			writer.Flush();
			writer.Close();
			
			return fname_path;
		}
		
		/// <summary>
		/// The chained copy constructor first takes the sender settings from base_options. The
		/// per-file fields are then overwritten and a fresh ID is generated, so two documents built
		/// from the same options never share an ID.
		/// </summary>
		public FnsDocPb1( string doc_f_name, int _kode_res, string _pb_descr, DateTime _dt_check, FnsDocPb1 base_options)
			:this(base_options)
		{
			source_fname	= doc_f_name.ToUpper();
 			dt_check		= _dt_check;
			kod_res			= _kode_res;
			kod_decription	= _pb_descr;
 			generate_es_id();
		}
		
		/// <summary>
		/// Copies every field. base_init is not called, so vers_prog comes only from _other.
		/// </summary>
		public FnsDocPb1( FnsDocPb1 _other )
		{
			fam_io		= _other.fam_io		;
			vers_prog	= _other.vers_prog	;
			dolzn_otpr	= _other.dolzn_otpr	;
			tel_otpr	= _other.tel_otpr	;
			source_fname= _other.source_fname;
			id_es		= _other.id_es		;
			kod_decription = _other.kod_decription;
			kod_res		= _other.kod_res	;
			dt_check	= _other.dt_check	;
		}
		
		protected void generate_es_id()
		{
			// Produces an upper-case 36-character GUID string.
			id_es = Guid.NewGuid().ToString().ToUpper();
		}

		/// <summary>
		/// Applies only the length and upper-bound checks, so blank fields and kod_res 0 pass. This
		/// suits sender options that are saved before any result exists.
		/// </summary>
		public void check_valid_to_options( out string err_msg )
		{
			err_msg = "";
			
			try
			{
				check_values();
			}
			catch(SystemException ex)
			{
				err_msg = ex.Message;
			}
		}

		/// <summary>
		/// Runs the rules in order and stops at the first failure. For example, kod_res 16 passes
		/// check_values (it is at most 99) and all the presence checks, then fails the 1..15-or-99
		/// range test.
		/// </summary>
		public void check_valid_to_send( out string err_msg )
		{
			err_msg = "";
			
			try
			{
				check_values();

				if ( fam_io.Trim() == "" )
				{
					throw new SystemException("свойство ФамОтпр - не заполнено!");
				}
				
				if ( dolzn_otpr.Trim() == "" )
				{
					throw new SystemException("свойство ДолжнОтпр - не заполнено!");
				}
				
				if ( tel_otpr.Trim() == "" )
				{
					throw new SystemException("свойство ТелОтпр - не заполнено!");
				}
				
				if ( source_fname.Trim() == "" )
				{
					throw new SystemException("свойство ИмяФайла - не заполнено!");
				}

				if ( vers_prog.Trim() == "" )
				{
					throw new SystemException("свойство ВерсПрог - не заполнено!");
				}
				
				if ( id_es.Trim() == "" )
				{
					throw new SystemException("свойство ИдЭС - не заполнено!");
				}
				
				if ( dt_check == DateTime.MinValue )
				{
					throw new SystemException("свойство ДатаВремяПроверки - не заполнено!");
				}

				// This test comes before the range test, so 0 or a negative code gets the "not
				// set" message rather than the range message.
				if ( kod_res <= 0 )
				{
					throw new SystemException( "код результата не выставлен пользователем" );
				}

				if ( kod_res == 99 && kod_decription.Length == 0  )
				{
					throw new SystemException( "для кода результата 99 должно быть указано пояснение!" );
				}

				if ( kod_res == 1 && kod_decription.Length > 0  )
				{
					throw new SystemException( "для кода результата 01 (положительный) \"пояснение\" нужно оставить пустым!" );
				}

				if ( kod_res < 1 || kod_res > 15 )
				{
					if ( kod_res != 99 )
					{
						throw new SystemException("код результата проверки должен быть в пределах 1..15 или равен 99!");
					}
				}
			}
			catch(SystemException ex)
			{
				err_msg = ex.Message;
			}
		}
		
		/// <summary>
		/// Enforces the maximum length of each field and an upper bound of 99 on kod_res. It throws
		/// a SystemException that both callers turn into err_msg.
		/// </summary>
		protected void check_values()
		{
			if ( fam_io.Length > 60 )
			{
				throw new SystemException("свойство ФамОтпр превышает допустимую длину (60)!");
			}
	
			if ( dolzn_otpr.Length > 100 )
			{
				throw new SystemException("свойство ДолжнОтпр превышает допустимую длину (100)!");
			}
			
			if ( tel_otpr.Length > 20 )
			{
				throw new SystemException("свойство ТелОтпр превышает длину (20)!");
			}
			
			if ( source_fname.Length > 1000 )
			{
				throw new SystemException("свойство ИмяФайла превышает длину (1000)!");
			}

			if ( vers_prog.Length > 40 )
			{
				throw new SystemException("свойство ВерсПрог превышает длину (40)!");
			}
			
			if ( kod_res > 99 )
			{
				throw new SystemException("Недопустимый код результата проверки" );
			}
			if ( kod_decription.Length > 512 )
			{
				throw new SystemException("свойство Пояснение превышает длину (512)" );
			}
			
		}


		//--------------------------------------------------------------------------get/set
		public string get_fam_io()
		{
			return fam_io;
		}
		public string get_dolzn_otpr()
		{
			return dolzn_otpr;
		}
		public string get_tel_otpr()
		{
			return tel_otpr;
		}
		public string get_vers_prog()
		{
			return vers_prog;
		}
		public string get_f_name()
		{
			return source_fname;
		}

		public void set_fam_io( string val )
		{
			fam_io = val;
		}
		public void set_dolzn_otpr( string val )
		{
			dolzn_otpr = val;
		}
		public void set_tel_otpr( string val )
		{
			tel_otpr = val;
		}
		public void set_vers_prog( string val )
		{
			vers_prog = val;
		}


	}
}
