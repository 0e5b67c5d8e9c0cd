/*
 * Describes an outgoing report: an XML report file, its form code, its author and the attachment
 * files it lists, with helpers for building, compressing and copying output files. RepForm reads
 * this data lazily: the first Info access calls ReadOes, which uses RepFormUtil to read the root
 * КодФормы attribute, the first Составитель element and every ИнфФайл element; assigning FileName
 * drops the cached result. CheckAttachments then compares each listed file on disk with its
 * declared size. RepFormUtil also builds transliterated TK file names, gzips files in place,
 * streams files as Base64 into an XmlWriter and copies XML node by node. Static properties carry
 * settings shared by all instances.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Security.Cryptography.Xml;
using System.Collections.Generic;

namespace ixvobex
{
	public class RepAttachment
	{
		/// <summary>
		/// ReadAttachments fills this with an empty string.
		/// </summary>
		public string orig_FileName;
		public string FileName { get; private set; }
		public long Size { get; private set; }
		public string Guid { get; private set; }
		public RepAttachment(string fileName, long size, string _orig_f_name)
		{
			FileName = fileName;
			Size = size;
			// Each instance gets a fresh random GUID, so two attachments for the same file still
			// differ.
			Guid = System.Guid.NewGuid().ToString();
			orig_FileName = _orig_f_name;
		}
	}

	public class RepForm
	{
		#region Fields

		protected const string TkNs = "urn:cbr-ru:tk:v1.3";
        protected const string Oes = "ОЭС";
		protected const string Es = "ЭД";
        public const string ReceiverTk = "ТУ.45";
        public const string MPSO = "МПСО";
        private string fileName = string.Empty;
		private RepFormInfo info;
		#endregion

		#region Properties

		/// <summary>
		/// Редактирует ли поставщик файлы приложений
		/// </summary>
		public virtual bool IsTarget { get { return false; } }

		/// <summary>
		/// Формирует файл TK
		/// </summary>
		public virtual void Pack()
		{
		}

		public string TkFileName { get; protected set; }
		public string TkGuid { get; protected set; }

		/// <summary>
		/// Assigning a name clears the cached info, so the next Info read parses the new file.
		/// </summary>
		public string FileName
		{
			get { return fileName; }
			set
			{
				info = null;
				fileName = value;
			}
		}
        // guid для секции состав файла
        public string FileGuid { get; protected set; }

		/// <summary>
		/// Parsed on first read; if ReadOes throws, nothing is cached and the next read tries
		/// again.
		/// </summary>
		public RepFormInfo Info
		{
			get
			{
				// Вычитывание сведений из отчета
				if (info == null)
					info = ReadOes();
				return info;
			}
			protected set { info = value; }
		}

		public static string WorkDir { get; set; }
		public static string OutDir { get; set; }
		public static string RegN { get; set; }
        public static string FilN { get; set; }

        public static string Abonent { get; set; }
		public static string Sender { get; set; }
		public static string Recipient { get; set; }
		#endregion

		#region Methods
		/// <summary>
		/// Создает идентификатор отправителя
		/// </summary>
		/// <returns></returns>
		public string GetSender()
		{
			// With RegN "1234": FilN null, "0" or "000" gives "КО.1234", because a value of only
			// zeros counts as empty; FilN "12" gives "КО.1234/12".
			return $"КО.{RegN}{(string.IsNullOrEmpty((FilN ?? string.Empty).Replace("0", string.Empty)) ? string.Empty : $"/{FilN}")}";
		}
		/// <summary>
		/// Вычитывает параметры ОЭС из XML-файла
		/// </summary>
		public virtual RepFormInfo ReadOes()
		{
			// Opens the file three times, once per read; a missing form code, an author with both
			// codes blank, or a missing Составитель element (thrown by ReadAuthor) stops here.
			string formCode = RepFormUtil.ReadKodForm(FileName);
			if (string.IsNullOrEmpty(formCode))
				throw new SystemException("Не найден атрибут 'КодФормы' в файле " + FileName);

			RepFormAuthor author = RepFormUtil.ReadAuthor(FileName);

			if (string.IsNullOrWhiteSpace(author.KodOrg) && string.IsNullOrWhiteSpace(author.VidOrg))
				throw new SystemException("Не заполнен элемент 'Составитель' в файле " + FileName);

			IEnumerable<RepAttachment> attachments = RepFormUtil.ReadAttachments(FileName);

			return new RepFormInfo(formCode){Author = author, Attachments = attachments};
		}

		protected void CheckAttachments()
		{
			// Проверка файлов приложений
			foreach (var attachment in Info.Attachments)
			{
				// The path is already combined with the report's directory by ReadAttachments.
				FileInfo fileInfo = new FileInfo(attachment.FileName);
				if (!fileInfo.Exists)
					throw new System.IO.FileNotFoundException("Файл не найден", attachment.FileName);

				if (attachment.Size != fileInfo.Length)
					throw new Exception("Размер файла не соответствует ОЭС " + attachment.FileName);
			}
		}


		/// <summary>
		/// Applies XML-DSig canonicalization without comments and returns the canonical bytes as a
		/// new stream.
		/// </summary>
		protected static Stream Canonicalization(Stream stream)
		{
			XmlDsigC14NTransform canon = new XmlDsigC14NTransform();
			canon.LoadInput(stream);
			return (Stream)canon.GetOutput();
		}

		#endregion
	}

	public class RepFormAuthor
	{
		public string VidOrg { get; private set; }
		public string KodOrg { get; private set; }

		/// <summary>
		/// Leaves both codes null.
		/// </summary>
		public RepFormAuthor()
		{
		}

		public RepFormAuthor(string vidOrg, string kodOrg)
			: this()
		{
			VidOrg = vidOrg;
			KodOrg = kodOrg;
		}

	}

	public class RepFormInfo
	{
		/// <summary>
		/// Created on first read with room for 100 items.
		/// </summary>
		List<RepAttachment> _att;

		public string Kod { get; set; }

		public RepFormAuthor Author { get; set; }

		public IEnumerable<RepAttachment> Attachments
		{
			get
			{
				if (_att == null) _att = new List<RepAttachment>(100);
				return _att;
			}
			// The setter copies the given sequence into a new list, so later changes to the source
			// are not seen; a null value throws from the List constructor.
			set { _att = new List<RepAttachment>(value); }
		}

		public RepFormInfo()
		{
		}
		public RepFormInfo(string kod) : this()
		{
			Kod = kod;
		}

	}

	public static class RepFormUtil
	{
		/// <summary>
		/// Includes '.', so dots inside the name parts become '-' before the extension is added.
		/// </summary>
		private static readonly List<char> InvalidChars = new List<char>(Path.GetInvalidFileNameChars()) { '.' };

		private static string TranslitRusToEngl(string str)
		{
			string[] rusPattern = new string[] { "А", "Б", "В", "Г", "Д", "Е", "Ё", "Ж", "З", "И", "Й", "К", "Л", "М", "Н", "О", "П", "Р", "С", "Т", "У", "Ф", "Х", "Ц", "Ч", "Ш", "Щ", "Ы", "Э", "Ю", "Я" };
			string[] engPattern = new string[] { "A", "B", "B", "G", "D", "E", "YO", "ZH", "Z", "I", "J", "K", "L", "M", "N", "O", "P", "R", "S", "T", "U", "F", "KH", "C", "CH", "SH", "SCH", "Y", "E", "YU", "YA" };

			// Replaces only uppercase Cyrillic letters, in table order; lowercase letters pass
			// through unchanged, e.g. "ЩИТ" becomes "SCHIT".
			for (int i = 0; i < rusPattern.Length; i++)
				str = str.Replace(rusPattern[i], engPattern[i]);
			return str;
		}

		public static string CreateTkFileName(string tkSender, string formCode, string tkDateTime)
		{
			// Создаем имя файла
			string fileName = TranslitRusToEngl($"TK_{formCode}_{tkSender}_{tkDateTime}");

			// Удаляем недопустимые символы
			foreach (char c in InvalidChars)
				fileName = fileName.Replace(c, '-');

			// Example: ("КО.12", "F1", "T1") gives "TK_F1_KO.12_T1", then "TK_F1_KO-12_T1", then
			// "TK_F1_KO-12_T1.xml"; a '/' from GetSender also becomes '-'.
			return Path.ChangeExtension(fileName, "xml");
		}

		/// <summary>
		/// Сжатие файла
		/// </summary>
		/// <param name="fileName">Сжимаемый файл(будет перезаписан)</param>
		public static void Compress(string fileName)
		{
			// Compresses into a sibling named with "gz" appended ("a.xml" to "a.xmlgz"), then
			// moves it over the original, so the file keeps its name but holds gzip data.
			string remp = fileName + "gz";
			Compress(fileName, remp);

			File.Delete(fileName);
			File.Move(remp, fileName);
        }

		/// <summary>
		/// Упаковать файл
		/// </summary>
		/// <param name="fileSrc">Файл источник</param>
		/// <param name="fileDst">Файл приемник</param>
		public static void Compress(string fileSrc, string fileDst)
		{
			using (FileStream source = new FileStream(fileSrc, FileMode.Open, FileAccess.Read))
			{
				using (FileStream target = File.Create(fileDst))
				{
					// Nesting disposes the gzip stream before the target file, so the gzip trailer
					// is written before the file closes.
					using (System.IO.Compression.GZipStream zipStream = new System.IO.Compression.GZipStream(target, System.IO.Compression.CompressionMode.Compress))
					{
						source.CopyTo(zipStream);
					}
				}
			}
		}

		public static void TryDeleteFile(string fileName)
		{
			try
			{
				// Any exception is swallowed, so the caller cannot tell if the file is gone.
				File.Delete(fileName);
			}
			catch
			{}
		}

		public static void TryDeleteDir(string dirName)
		{
			try
			{
				// Deletes recursively; failures are swallowed as in TryDeleteFile.
				Directory.Delete(dirName, true);
			}
			catch
			{}
		}

		/// <summary>
		/// Пишет файл в поток в Base64
		/// </summary>
		/// <param name="fileName">имя файла</param>
		/// <param name="writer">Куда писать</param>
		public static void WriteFile2Base64(string fileName, XmlWriter writer)
		{
			if (string.IsNullOrEmpty(fileName))
				throw new ArgumentNullException("fileName");

			if (writer == null)
				throw new ArgumentNullException("writer");

			if (!File.Exists(fileName))
				throw new FileNotFoundException("Файл не найден", fileName);

			const int bufferSize = 81920;
			using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				byte[] buf = new byte[bufferSize];
				int readed;
				while ((readed = fs.Read(buf, 0, bufferSize)) > 0)
				{
					// Consecutive WriteBase64 calls form one continuous Base64 text, so chunking
					// by 81920 bytes does not change the output.
					writer.WriteBase64(buf, 0, readed);
				}
				writer.Flush();
			}
		}

		/// <summary>
		/// Читает атрибут 'КодФормы' из заданного файла
		/// </summary>
		/// <param name="fileName">Имя файла</param>
		/// <returns>Содержимое атрибута 'КодФормы'</returns>
		public static string ReadKodForm(string fileName)
		{
			string rc = string.Empty;
			using (XmlReader reader = XmlReader.Create(fileName))
			{
				// Only the root element is checked: no element gives "", and a root without the
				// attribute gives null, both of which ReadOes rejects.
				if (reader.MoveToContent() == XmlNodeType.Element)
					rc = reader.GetAttribute("КодФормы");
			}
			return rc;
		}

		/// <summary>
		/// Читает элемент 'Составитель' из заданного файла
		/// </summary>
		/// <param name="fileName">Имя файла</param>
		/// <returns>Содержимое элемента 'Составитель'</returns>
		public static RepFormAuthor ReadAuthor(string fileName)
		{
			RepFormAuthor rc = null;

			using (XmlReader reader = XmlReader.Create(fileName))
			{
				while (reader.Read())
				{
					// Takes the first Составитель element anywhere in the document, matched by its
					// full name including any prefix.
					if (reader.NodeType == XmlNodeType.Element && reader.Name == "Составитель")
					{
						rc = new RepFormAuthor(reader.GetAttribute("ВидОрг"), reader.GetAttribute("КодОрг"));
						break;
					}
				}
			}
			if (rc == null)
				throw new Exception("Элемент 'Составитель' не найден");
            return rc;
		}

		/// <summary>
		/// Вычитывает список файлов из Информационных файлов пакета в файле OTCHET.XML
		/// </summary>
		/// <param name="fileName">Имя OTCHET.XML</param>
		/// <returns>Список вложений</returns>
		public static IEnumerable<RepAttachment> ReadAttachments(string fileName)
		{
			List<RepAttachment> list = new List<RepAttachment>(100);

			// Путь, в котором лежат приложения
			string dirName = Path.GetDirectoryName(fileName);

			//find all attachments
			using (XmlReader reader = XmlReader.Create(fileName))
			{
				while (reader.Read())
				{
					if (reader.NodeType == XmlNodeType.Element && string.Compare(reader.Name, "ИнфФайл", StringComparison.InvariantCulture) == 0)
					{
						// Имя файла приложения
						string attName = reader.GetAttribute("ИмяФайла");
						if (string.IsNullOrEmpty(attName))
							throw new SystemException("Атрибут 'ИмяФайла' не заполнен.");

						// Размер файла приложения
						long attSize;
						// NumberStyles.None accepts only digits: "1024" parses, while " 1024" or
						// "-1" throw.
						if (!long.TryParse(reader.GetAttribute("КолБайт"), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out attSize))
							throw new SystemException("Невозможно прочитать атрибут 'КолБайт'.");

						// Полный путь до приложения
						string fileNamePath = Path.Combine(dirName, attName);

						// Добавляем в список
						list.Add(new RepAttachment(fileNamePath, attSize,""));
					}
				}
			}

			return list.AsEnumerable();
		}

		/// <summary>
		/// Copies just the reader's current node; the caller advances the reader, and a non-empty
		/// element's end tag is written when its EndElement node arrives.
		/// </summary>
		public static void CopyXml(XmlReader reader, XmlWriter writer)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");
			if (writer == null)
				throw new ArgumentNullException("writer");
			switch (reader.NodeType)
			{
				#region element
				case XmlNodeType.Element:
					// Записываем открытие тэга, префикс, локальное имя + имя пространства имен
					writer.WriteStartElement(reader.Prefix, reader.LocalName, reader.NamespaceURI);

					// Записываем все атрибуты
					writer.WriteAttributes(reader, true);

					// Если это пустой еемент, то закрываем его
					if (reader.IsEmptyElement)
						writer.WriteEndElement();
					break;
				#endregion
				#region text
				case XmlNodeType.Text:
					writer.WriteString(reader.Value);
					break;
				#endregion
				#region CDATA
				case XmlNodeType.CDATA:
					writer.WriteCData(reader.Value);
					break;
				#endregion
				#region xml ref
				case XmlNodeType.EntityReference:
					writer.WriteEntityRef(reader.Name);
					break;
				#endregion
				#region xml instructions
				case XmlNodeType.ProcessingInstruction:
				case XmlNodeType.XmlDeclaration:
					// The XML declaration is written out as a processing instruction with the same
					// name and value.
					writer.WriteProcessingInstruction(reader.Name, reader.Value);
					break;
				#endregion
				#region comment
				case XmlNodeType.Comment:
					writer.WriteComment(reader.Value);
					break;
				#endregion
				#region DTD
				case XmlNodeType.DocumentType:
                    // A document type is copied only when it has a SYSTEM identifier.
                    string pubid = reader.GetAttribute("SYSTEM");
                    if (pubid != null)
						writer.WriteDocType(reader.Name, reader.GetAttribute("PUBLIC"), pubid, reader.Value);
					break;
				#endregion
				#region whitespace
				case XmlNodeType.Whitespace:
				case XmlNodeType.SignificantWhitespace:
					writer.WriteWhitespace(reader.Value);
					break;
				#endregion
				#region end of element
				case XmlNodeType.EndElement:
					// Writes an explicit closing tag, never a self-closed one.
					writer.WriteFullEndElement();
					break;
					#endregion
			}
		}
	}
}
