/*
 * Packs attached files into one or more XML transport-container files in code page 1251. Files are
 * added first, and then one SaveToFile call groups them into parts of at most 3,000,000,000 bytes
 * each and writes one XML file per part. Each source file is gzip-compressed in place, or in
 * SaveToFile signed, compressed and passed to encrypt_file, and then embedded as Base64 with
 * metadata. In SaveToFile, a signature over each part's canonicalized XML is then inserted before
 * the closing ТК tag. Output paths, times and request strings go into the caller's parallel lists,
 * and the embedded source files are deleted.
 */
namespace ixvobex {
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.IO;
  using System.IO.Compression;
  using System.Linq;
  using System.Text;
  using System.Xml;
  using System.Security.Cryptography.Xml;

  /// <summary>Класс Рос.Тк. версии 19</summary>
  public class MpsoTk19 {
    /// <summary>
    /// Namespace for the root ТК element and for the elements written with an explicit namespace
    /// argument.
    /// </summary>
    private const string TkNs = "urn:cbr-ru:tk:v1.3";

    /// <summary>
    /// Value written to Содержит for main files; extra report attachments get "ЭД" instead.
    /// </summary>
    private const string Oes = "ОЭС";

    /// <summary>Класс части Рос.Тк</summary>
    private class MpsoTkPart: IEnumerable<EsFile> {
      /// <summary>Количество частей</summary>

      public int PartCount { get; private set; }

      /// <summary>Приватный список файлов в составе объекта "Рос.ТК"</summary>
      private List<EsFile> _list = new List<EsFile>(100);

      /// <summary>Maximum size of part</summary>
      private const long MaxPartFileSize = 3000000000; //bytes

      /// <summary>
      /// Wraps the path through EsFile.Create without checking it; AddFile is the checked entry
      /// point.
      /// </summary>
      public void Add(string fileName) {
        _list.Add(EsFile.Create(fileName));
      }

      public void Add(EsFile esFile) {
        _list.Add(esFile);
      }

      /// <summary>
      /// Greedy packing in insertion order, with a strict greater-than test, so a file of exactly
      /// 3,000,000,000 bytes still fits. Example with sizes 2e9, 1.5e9, 0.5e9: the first gets part
      /// 1 with pack 2e9; 2e9+1.5e9 exceeds the limit, so the second starts part 2 with pack 1.5e9;
      /// 1.5e9+0.5e9 fits, so the third also gets part 2, and PartCount becomes 2. The first file
      /// can never open part 2, because a file larger than the limit throws before the test.
      /// </summary>
      public void OrderFiles() {
        // Разделение пакета по комплектам файлов
        // Каждый комплект файлов должен умещаться в Maximum размер пакета
        //- перед упаковкой в Тк

        int part = 1;
        long packSize = 0;

        // With no files there is no part, so SaveToFile's part loop writes nothing.
        if (_list.Count == 0) {
          PartCount = 0;
          return;
        }

        foreach (EsFile f in _list) {
          if (f.Size > MaxPartFileSize)
            throw new Exception("Размер файла " + f.FileName +
                                " не позволяет передать его целиком в составе ТК.");

          if (packSize + f.Size > MaxPartFileSize) {
            part++;
            packSize = f.Size;
          }
          else
            packSize += f.Size;

          f.PartNum = part;
        }

        // Part numbers are already non-decreasing in list order, so this only sorts by file name
        // inside each part. The new list replaces the old one, so later enumeration sees the
        // sorted order.
        _list = _list.OrderBy(f => f.PartNum).ThenBy(f => f.FileName).ToList();

        // Parts grow by exactly one, so the last number is also the count.
        PartCount = part;
      }

      #region IEnumerable<EsFile> Members

      /// <summary>
      /// Enumerates the current inner list, which OrderFiles may have replaced with a sorted copy.
      /// </summary>
      public IEnumerator<EsFile> GetEnumerator() {
        return _list.GetEnumerator();
      }

      IEnumerator IEnumerable.GetEnumerator() {
        return _list.GetEnumerator();
      }

      #endregion

    }

    /// <summary>Имя файла в который запишется объект ТК</summary>
    public string TkFileName { get; private set; }

    /// <summary>
    /// Optional progress callback; each call site checks it for null first.
    /// </summary>
    public Action<string> ShowProgress;

    private string _tkGuid;

    private readonly string _tkDateTime;

    private readonly string _tkSender;

    private readonly string _tkReceiver;

    private readonly string _tkTask;

    /// <summary>
    /// Written into every part as УникИдТК and into each Регистрация as УникИдИсхТК.
    /// </summary>
    public string TkGuid {
      get { return _tkGuid; }
      set { _tkGuid = value; }
    }

    public string FileName { get; set; }

    public string FileGuid { get; private set; }

    private readonly MpsoTkPart _attachFiles = new MpsoTkPart();

    /// <summary>
    /// Values are stored as given; dtTk is used both as the ДатаВремяТК attribute and for building
    /// the output file name.
    /// </summary>
    public MpsoTk19(string senderTk, string receiverTk, string dtTk, string guid, string task) {
      _tkSender = senderTk;
      _tkReceiver = receiverTk;
      _tkDateTime = dtTk;
      _tkGuid = guid;
      _tkTask = task;
    }

    /// <summary>Возвращает общий список файлов из всех частей Тк</summary>
    public ReadOnlyCollection<EsFile> Attachments {
      // Returns a new read-only snapshot, so later additions do not show in a list already
      // returned.
      get { return _attachFiles.ToList().AsReadOnly(); }
    }

    /// <summary>Добавляет к объекту Тк приложенный файл</summary>
    /// <param name="esFile">Экзаспляр объекта файла</param>
    public void AddAttach(EsFile esFile) {
      // Unlike AddFile, this does not check that the file exists.
      _attachFiles.Add(esFile);
    }

    /// <summary>Добавляет приложенный файл по имени к объекту Тк</summary>
    /// <param name="fileName">Полный путь к файлу</param>
    public void AddFile(string fileName) {
      // Rejects empty paths and missing files early, so that compression or signing does not fail
      // later halfway through a part.
      if (string.IsNullOrWhiteSpace(fileName))
        throw new ArgumentNullException(nameof(fileName));

      if (!File.Exists(fileName))
        throw new FileNotFoundException(fileName);

      _attachFiles.Add(fileName);
    }

    private static string TranslitRusToEngl(string str) {
      string[] eng = { "A", "B", "B", "G", "D", "E", "YO", "ZH", "Z", "I", "J", "K", "L", "M", "N", "O", "P", "R", "S", "T",
      "U", "F", "KH", "C", "CH", "SH", "SCH", "Y", "E", "YU", "YA" };

      string[] rus = { "А", "Б", "В", "Г", "Д", "Е", "Ё", "Ж", "З", "И", "Й", "К", "Л", "М", "Н", "О", "П", "Р", "С", "Т",
      "У", "Ф", "Х", "Ц", "Ч", "Ш", "Щ", "Ы", "Э", "Ю", "Я"};

      for (int i = 0; i < rus.Length; i++) {
        str = str.Replace(rus[i], eng[i]);
      }

      return str;
    }

    /// <summary>Формирует имя файла</summary>
    private string CreateTkFileName(string outDir) {
      // Two or more attachments give "MULTIFORM". Otherwise the single file's FormCode is used,
      // and with no attachments First() throws InvalidOperationException.
      string sNameFile = "MULTIFORM";

      if (_attachFiles.Count() < 2)
        sNameFile = _attachFiles.First().FormCode;

      return Path.Combine(outDir,
      RepFormUtil.CreateTkFileName(_tkSender, sNameFile, _tkDateTime));
    }

    /// <summary>
    /// Order matters: sign_file_ext runs first on the uncompressed file and gets fileName + ".ca"
    /// as its second path. The content is then gzipped and replaces the original under the same
    /// name. Finally encrypt_file is called with the same path as input and output. The caller
    /// later reads the .ca file and deletes both.
    /// </summary>
    private static void SignFile(string fileName, RCSignaContact skzi) {
      string s = Path.GetFileName(fileName);
      RCSignaContext sc = new RCSignaContext();
      string s_error = "";

      sc.sign_file_ext(out s_error, fileName, fileName + ".ca", skzi.get_s_conf_ptr());

      // Example: "C:\out\rep.xml" becomes "C:\out\rep.gz"; File.Create overwrites any existing
      // file of that name.
      string tmpname = Path.ChangeExtension(fileName, "gz");

      // The GZipStream is disposed before its target FileStream, so the gzip trailer is written
      // before the file is closed.
      using (FileStream from = new FileStream(fileName, FileMode.Open, FileAccess.Read)) {
        using (FileStream to = File.Create(tmpname)) {
          using (GZipStream gs = new GZipStream(to, CompressionMode.Compress))
            from.CopyTo(gs);
        }
      }

      // File.Move does not overwrite an existing target, so the original is deleted before the
      // compressed copy takes its name.
      File.Delete(fileName);
      File.Move(tmpname, fileName);
      sc.encrypt_file(out s_error, fileName, fileName, skzi);
    }

    /// <summary>
    /// Same in-place gzip replacement as SignFile, without signing or encryption; the file keeps
    /// its name and extension.
    /// </summary>
    private static void CompressOnly(string fileName) {
      string s = Path.GetFileName(fileName);
      string tmpname = Path.ChangeExtension(fileName, "gz");

      using (FileStream from = new FileStream(fileName, FileMode.Open, FileAccess.Read)) {
        using (FileStream to = File.Create(tmpname)) {
          using (GZipStream gs = new GZipStream(to, CompressionMode.Compress))
            from.CopyTo(gs);
        }
      }

      File.Delete(fileName);
      File.Move(tmpname, fileName);
    }

    /// <summary>
    /// Applies canonical XML (C14N, without comments) to the input stream and returns the canonical
    /// bytes as a new stream for the caller to dispose.
    /// </summary>
    private static Stream Canonicalization(Stream stream) {
      XmlDsigC14NTransform t = new XmlDsigC14NTransform();
      t.LoadInput(stream);
      return (Stream)t.GetOutput();
    }

    /// <summary>
    /// Canonicalizes the finished part XML into a temporary file, signs that file with the
    /// recipient contact's configuration, and returns the signature file's bytes as Base64.
    /// Example: "tk.xml" gives temporaries "tk.tmp" and "tk.tmp.CA", which the finally block
    /// removes whether or not signing succeeds.
    /// </summary>
    private static string GetFileKa(string fileName, RCSignaContact skzi_to) {
      string tmp1 = Path.ChangeExtension(fileName, "tmp");
      string tmp2 = tmp1 + ".CA";
      try {
        using (FileStream src = File.OpenRead(fileName))
        using (Stream c14 = Canonicalization(src))
        using (FileStream dst = File.Create(tmp1)) {
          // The inner using block closes the destination before signing, so the signer sees the
          // complete canonical content.
          c14.CopyTo(dst);
          dst.Flush();
        }
        RCSignaContext sc = new RCSignaContext();
        string s_error = "";
        sc.sign_file_ext(out s_error, tmp1, tmp1 + ".ca", skzi_to.get_s_conf_ptr());

        return Convert.ToBase64String(File.ReadAllBytes(tmp2));
      }
      finally {
        TryDeleteFile(tmp2);
        TryDeleteFile(tmp1);
      }
    }

    /// <summary>
    /// The signature is computed over the part as SaveToFile wrote it, so it must run before the
    /// file is moved and rewritten. Any failure is rethrown as SystemException with only the
    /// message.
    /// </summary>
    private static void XmlSavePart(string fileName, RCSignaContact skzi_to, Encoding encoding) {
      string tmp = Path.ChangeExtension(fileName, "tmp");
      string ka;

      try {
        ka = GetFileKa(fileName, skzi_to);
      }
      catch (Exception ex) {
        throw new SystemException(ex.Message);
      }

      // The part is moved aside so the reader can stream from the temporary copy while the writer
      // recreates the original path.
      File.Move(fileName, tmp);

      try {
        using (XmlReader r = XmlReader.Create(tmp))
        using (XmlWriter w = XmlWriter.Create(fileName, new XmlWriterSettings {
          Encoding = encoding,
          CloseOutput = true,
          Indent = false,
          CheckCharacters = false,
        })) {
          // Copies the document node by node. When the closing ТК tag is reached, the КА element
          // is written first, so it becomes the last child of the root.
          while (r.Read()) {
            // Matches on the qualified name, which is plain "ТК" because SaveToFile writes the
            // root with a default namespace and no prefix.
            if (r.NodeType == XmlNodeType.EndElement && r.Name == "ТК") {
              w.WriteStartElement("КА", TkNs);
              w.WriteAttributeString("УстановленКА", "Сигнатура");
              w.WriteString(ka);
              w.WriteEndElement();
            }
            CopyXml(r, w);
          }
        }
      }
      finally {
        TryDeleteFile(tmp);
      }
    }

    /// <summary>
    /// Copies only the reader's current node; the caller's Read loop advances the reader. Node
    /// types not listed, such as EndEntity, are dropped.
    /// </summary>
    private static void CopyXml(XmlReader reader, XmlWriter writer) {
      if (reader == null)
        throw new ArgumentNullException(nameof(reader));

      if (writer == null)
        throw new ArgumentNullException(nameof(writer));

      switch (reader.NodeType) {
        case XmlNodeType.Element:
          writer.WriteStartElement(reader.Prefix, reader.LocalName, reader.NamespaceURI);
          writer.WriteAttributes(reader, true);
          // An empty element produces no later EndElement node, so it has to be closed here or the
          // writer would nest all following nodes inside it.
          if (reader.IsEmptyElement)
            writer.WriteEndElement();
          break;
        case XmlNodeType.Text:
          writer.WriteString(reader.Value);
          break;
        case XmlNodeType.CDATA:
          writer.WriteCData(reader.Value);
          break;
        case XmlNodeType.EntityReference:
          writer.WriteEntityRef(reader.Name);
          break;
        case XmlNodeType.ProcessingInstruction:
        case XmlNodeType.XmlDeclaration:
          // The XML declaration is copied as a processing instruction named "xml".
          writer.WriteProcessingInstruction(reader.Name, reader.Value);
          break;
        case XmlNodeType.Comment:
          writer.WriteComment(reader.Value);
          break;
        case XmlNodeType.DocumentType:
          // A document type is reproduced only when it has a SYSTEM identifier.
          string sysid = reader.GetAttribute("SYSTEM");
          if (sysid != null)
            writer.WriteDocType(reader.Name, reader.GetAttribute("PUBLIC"), sysid,
            reader.Value);
          break;
        case XmlNodeType.Whitespace:
        case XmlNodeType.SignificantWhitespace:
          writer.WriteWhitespace(reader.Value);
          break;
        case XmlNodeType.EndElement:
          // Forces an explicit closing tag, so elements written as an open and close pair in the
          // source stay that way.
          writer.WriteFullEndElement();
          break;
      }
    }

    /// <summary>
    /// Adds a part suffix only when there are two or more parts. Example: "C:\out\tk.xml" with part
    /// 2 of 3 becomes "C:\out\tk_2.xml"; with one part the name stays unchanged.
    /// </summary>
    private static string PartFileName(string fileName, int partNum, int partCount) {
      if (string.IsNullOrWhiteSpace(fileName))
        throw new ArgumentNullException(nameof(fileName));

      if (partCount < 2)
        return fileName;

      string dir = Path.GetDirectoryName(fileName);
      string shortName = Path.GetFileNameWithoutExtension(fileName);
      string ext = Path.GetExtension(fileName);

      string partFileName = Path.ChangeExtension(shortName + "_" + partNum,
      ext);

      // A bare file name with no directory is returned without Path.Combine.
      return string.IsNullOrWhiteSpace(dir) ? partFileName : Path.Combine(dir, partFileName);
    }

    /// <summary>Записывает объект Тк в файл</summary>
    /// <param name="outDir">Директория сохранения Тк</param>
    /// <param name="skzi_to">Сертификат шифрования ТК</param>
    /// <param name="out_files">Список результирующих файлов на выходе</param>
    /// <param name="out_file_times">Список времени формирования файлов Тк</param>
    /// <param name="tk_req">Список параметров передачи файлов Тк</param>
    /// <param name="data_bloks">Список данных по связи с ДБ</param>
    public void SaveToFileMdk(string outDir,
                      RCSignaContact skzi_to,
                      List<string> out_files,
                      List<DateTime> out_file_times,
                      List<string> tk_req,
                      List<MpsoDataBlock> data_bloks,
                      List<RepAttachment> rep_attachments) {
      // Compression-only variant that SaveToFile chooses: files are gzipped but not signed, every
      // КА is "Нет", and no signature pass follows. The name comes from CreateTkFileName before
      // OrderFiles, so an empty attachment list throws before any file is written.
      string fileNameTemplate = CreateTkFileName(outDir);

      TkFileName = fileNameTemplate;
      Encoding encoding = Encoding.GetEncoding(1251);


      try {
        // Must run before grouping, because it assigns the PartNum values that the loop below
        // selects by.
        _attachFiles.OrderFiles();

        // One package id is shared by every part of this call, so a receiver can join the parts.
        string uniqPakageId = Guid.NewGuid().ToString();
        // Continues across parts and is not reset. Rep attachments are repeated after every main
        // file: two main files and one rep attachment give ids 1 (file 1), 2 (attachment), 3 (file
        // 2), 4 (attachment).
        int dataNum = 1;
        bool attachCompressed = false;

        // Distinct over the sorted list yields part numbers in ascending order.
        foreach (int partNum in _attachFiles.Select(f => f.PartNum).Distinct()) {
          // Lazy query, evaluated again by files.Count() when the request string is built.
          var files = _attachFiles.Where(f => f.PartNum == partNum);
          string fileName = PartFileName(fileNameTemplate, partNum, _attachFiles.PartCount);


          // Each part is a separate XML document, closed together with its file when the using
          // block ends.
          using (XmlWriter outputXml = XmlWriter.Create(fileName,
                                                        new System.Xml.XmlWriterSettings {
                                                          Encoding = encoding,
                                                          CloseOutput = true,
                                                          Indent = false,
                                                        })) {
            outputXml.WriteStartDocument();

            outputXml.WriteStartElement("ТК", TkNs);

            outputXml.WriteAttributeString("ОтправительТК", _tkSender);
            outputXml.WriteAttributeString("ПолучательТК", _tkReceiver);

            outputXml.WriteAttributeString("ИмяЗадачи", _tkTask); // Код ОЭ, из которого направляется этот файл
            outputXml.WriteAttributeString("ДатаВремяТК", _tkDateTime);
            outputXml.WriteAttributeString("УникИдТК", _tkGuid);

            // Вывод информации для многотомных файлов

            outputXml.WriteStartElement("ЧастьПакета", TkNs);
            outputXml.WriteAttributeString("НомерЧасти", partNum.ToString());
            outputXml.WriteAttributeString("КоличЧастей", _attachFiles.PartCount.ToString());
            outputXml.WriteAttributeString("УникИдПакета", uniqPakageId);
            outputXml.WriteEndElement();

            // Выводим все файлы по очереди

            foreach (EsFile f in files) {
              // Связываем с данными 
              for (int i = 0; i < data_bloks.Count; i++) {
                // Data blocks are matched by exact path string. out_files.Count is the index the
                // current part will get when it is appended after writing: with an empty list,
                // part 1 gets 0 and part 2 gets 1.
                if (data_bloks[i].File == f.FileName && data_bloks[i].p_collector_db_req != null) {
                  data_bloks[i].p_collector_db_req.set_tk_part_index(out_files.Count);
                }
              }

              if (ShowProgress != null)
                ShowProgress("Обрабатывается файл: " + Path.GetFileName(f.FileName));

              try {
                // Replaces the file in place with its gzip form. The name and extension do not
                // change, so ФорматЭС still shows the original format.
                CompressOnly(f.FileName);

                string fShortName = Path.GetFileName(f.FileName);
                // Example: "report.xml" gives "XML".
                string fExt = Path.GetExtension(fShortName).ToUpper().Trim(new char[] { '.' });

                outputXml.WriteStartElement("ДанныеТК", TkNs);
                outputXml.WriteAttributeString("ИдДанныхТК", dataNum++.ToString());

                outputXml.WriteStartElement("ЭС", TkNs);
                outputXml.WriteAttributeString("Содержит", Oes); // или ЭД - если это ДОК+ЭСФ
                outputXml.WriteAttributeString("ВидОрг", f.VidOrg);
                outputXml.WriteAttributeString("КодОрг", f.CodeOrg);
                outputXml.WriteAttributeString("КодЭС", f.CodeEs);

                outputXml.WriteAttributeString("ФорматЭС", fExt);
                outputXml.WriteAttributeString("ШифрованиеЭС", "GZIP");// SIGN or GZIP`
                outputXml.WriteAttributeString("ИмяФайлаЭС", fShortName);

                // A fresh id for each main file, stored in the matching data blocks so the caller
                // can link the file to its record.
                string fileGuid = Guid.NewGuid().ToString();
                outputXml.WriteAttributeString("УникИдЭС", fileGuid);

                // Связываем с данными 
                for (int i = 0; i < data_bloks.Count; i++) {
                  if (data_bloks[i].File == f.FileName && data_bloks[i].p_collector_db_req != null) {
                    data_bloks[i].p_collector_db_req.file_guid2 = fileGuid;
                  }
                }

                // Embeds the gzipped bytes, not the original content.
                WriteFile2Base64(f.FileName, outputXml);

                outputXml.WriteEndElement();

                outputXml.WriteStartElement("КА", TkNs);
                outputXml.WriteAttributeString("УстановленКА", "Нет");
                outputXml.WriteEndElement();

                outputXml.WriteStartElement("Регистрация");
                outputXml.WriteAttributeString("ПредставленВ", _tkReceiver);
                outputXml.WriteAttributeString("ОтправительИсхТК", _tkSender);
                outputXml.WriteAttributeString("ДатаВремяРегистрИсхТК", _tkDateTime);
                outputXml.WriteAttributeString("СпособПредставления", "электронный");
                outputXml.WriteAttributeString("УникИдИсхТК", _tkGuid);
                outputXml.WriteAttributeString("ИдДанныхИсхТК", "1");
                outputXml.WriteEndElement();

                outputXml.WriteEndElement();

                for (int i = 0; i < rep_attachments.Count; i++) {
                  // Rep attachments are compressed only on the first pass. The later copies reuse
                  // the already compressed files, which stay on disk until the outer finally.
                  if (!attachCompressed)
                    CompressOnly(rep_attachments[i].FileName);

                  string fShortName2 = Path.GetFileName(rep_attachments[i].FileName);
                  string fExt2 = Path.GetExtension(fShortName2).ToUpper().Trim(new char[] { '.' });

                  outputXml.WriteStartElement("ДанныеТК", TkNs);
                  outputXml.WriteAttributeString("ИдДанныхТК", dataNum++.ToString());

                  outputXml.WriteStartElement("ЭС", TkNs);
                  outputXml.WriteAttributeString("Содержит", "ЭД"); // или ЭД - если это ДОК+ЭСФ
                  // Organisation and code attributes come from the current main file, not from the
                  // attachment.
                  outputXml.WriteAttributeString("ВидОрг", f.VidOrg);
                  outputXml.WriteAttributeString("КодОрг", f.CodeOrg);
                  outputXml.WriteAttributeString("КодЭС", f.CodeEs);

                  outputXml.WriteAttributeString("ФорматЭС", fExt2);
                  outputXml.WriteAttributeString("ШифрованиеЭС", "GZIP");// SIGN or GZIP`
                  outputXml.WriteAttributeString("ИмяФайлаЭС", fShortName2);

                  // Every repeated copy of an attachment keeps the attachment's own id, so the
                  // same УникИдЭС can appear more than once.
                  outputXml.WriteAttributeString("УникИдЭС", rep_attachments[i].Guid);

                  WriteFile2Base64(rep_attachments[i].FileName, outputXml);

                  outputXml.WriteEndElement();

                  outputXml.WriteStartElement("КА", TkNs);
                  outputXml.WriteAttributeString("УстановленКА", "Нет");
                  outputXml.WriteEndElement();

                  outputXml.WriteStartElement("Регистрация");
                  outputXml.WriteAttributeString("ПредставленВ", _tkReceiver);
                  outputXml.WriteAttributeString("ОтправительИсхТК", _tkSender);
                  outputXml.WriteAttributeString("ДатаВремяРегистрИсхТК", _tkDateTime);
                  outputXml.WriteAttributeString("СпособПредставления", "электронный");
                  outputXml.WriteAttributeString("УникИдИсхТК", _tkGuid);
                  outputXml.WriteAttributeString("ИдДанныхИсхТК", "1");
                  outputXml.WriteEndElement();

                  outputXml.WriteEndElement();
                }
                // Set after the first main file even when rep_attachments is empty.
                attachCompressed = true;
              }
              finally {
                // The main source file is deleted whether or not it was embedded successfully.
                TryDeleteFile(f.FileName);
              }
            }

            // A root-level КА "Нет" closes each part in this variant instead of a computed
            // signature.
            outputXml.WriteStartElement("КА", TkNs);
            outputXml.WriteAttributeString("УстановленКА", "Нет");
            outputXml.WriteEndElement();

            outputXml.WriteEndElement();
            outputXml.Flush();
          }

          // The three output lists grow together, so entry i in each of them describes the same
          // part file; times are recorded in UTC.
          out_files.Add(fileName);
          out_file_times.Add(DateTime.UtcNow);
          // The file count covers main files only, not repeated rep attachments.
          tk_req.Add(MpsoTk.get_tk_req(partNum, _attachFiles.PartCount, files.Count(), fileName));
        }
      }
      catch (Exception ex) {
        // Any failure surfaces as SystemException with only the original message; the original
        // type and stack trace are lost, and part files already written stay on disk.
        throw new SystemException(ex.Message);
      }
      finally {
        // Rep attachment files are removed in all outcomes, after every part has finished using
        // them.
        for (int i = 0; i < rep_attachments.Count; i++)
          TryDeleteFile(rep_attachments[i].FileName);
      }
    }
    /// <param name="out_files">Список результирующих файлов на выходе</param>
    /// <param name="out_file_times">Список времени формирования файлов Тк</param>
    /// <param name="tk_req">Список параметров передачи файлов Тк</param>
    /// <param name="data_bloks">Список данных по связи с ДБ</param>
    public void SaveToFile(string outDir,
                           RCSignaContact skzi_to,
                           List<string> out_files,
                           List<DateTime> out_file_times,
                           List<string> tk_req,
                           List<MpsoDataBlock> data_bloks,
                           List<RepAttachment> rep_attachments) {
      // Short-circuit evaluation means data_bloks[0] is read only when there is at least one rep
      // attachment; in that case data_bloks must be non-empty. Only the form code "0409055" takes
      // the compression-only path; every other case signs.
      if (rep_attachments.Count > 0 && data_bloks[0].ex_form_okud == "0409055")
        SaveToFileMdk(outDir, skzi_to, out_files, out_file_times, tk_req, data_bloks, rep_attachments);
      else {
        string fileNameTemplate = CreateTkFileName(outDir);

        TkFileName = fileNameTemplate;
        Encoding encoding = Encoding.GetEncoding(1251);

        try {
          _attachFiles.OrderFiles();

          string uniqPakageId = Guid.NewGuid().ToString();
          int dataNum = 1;
          // Same single-processing rule as attachCompressed in SaveToFileMdk, but for SignFile,
          // which must not run twice on a file it has already replaced.
          bool attachSigned = false;

          foreach (int partNum in _attachFiles.Select(f => f.PartNum).Distinct()) {
            var files = _attachFiles.Where(f => f.PartNum == partNum);
            string fileName = PartFileName(fileNameTemplate, partNum, _attachFiles.PartCount);

            using (XmlWriter outputXml = XmlWriter.Create(fileName,
                                                          new System.Xml.XmlWriterSettings {
                                                            Encoding = encoding,
                                                            CloseOutput = true,
                                                            Indent = false,
                                                          })) {
              outputXml.WriteStartDocument();

              outputXml.WriteStartElement("ТК", TkNs);

              outputXml.WriteAttributeString("ОтправительТК", _tkSender);
              outputXml.WriteAttributeString("ПолучательТК", _tkReceiver);

              outputXml.WriteAttributeString("ИмяЗадачи", _tkTask); // Код ОЭ, из которого направляется этот файл
              outputXml.WriteAttributeString("ДатаВремяТК", _tkDateTime);
              outputXml.WriteAttributeString("УникИдТК", _tkGuid);

              // Вывод информации для многотомных файлов

              outputXml.WriteStartElement("ЧастьПакета", TkNs);
              outputXml.WriteAttributeString("НомерЧасти", partNum.ToString());
              outputXml.WriteAttributeString("КоличЧастей", _attachFiles.PartCount.ToString());
              outputXml.WriteAttributeString("УникИдПакета", uniqPakageId);
              outputXml.WriteEndElement();

              // Выводим все файлы по очереди

              foreach (EsFile f in files) {
                // Связываем с данными 
                for (int i = 0; i < data_bloks.Count; i++) {
                  if (data_bloks[i].File == f.FileName && data_bloks[i].p_collector_db_req != null) {
                    data_bloks[i].p_collector_db_req.set_tk_part_index(out_files.Count);
                  }
                }

                if (ShowProgress != null)
                  ShowProgress("Обрабатывается файл: " + Path.GetFileName(f.FileName));

                try {
                  // After this call, f.FileName holds the compressed and encrypted content, and
                  // f.FileName + ".ca" holds the signature of the original content.
                  SignFile(f.FileName, skzi_to);

                  string fShortName = Path.GetFileName(f.FileName);
                  string fExt = Path.GetExtension(fShortName).ToUpper().Trim(new char[] { '.' });

                  outputXml.WriteStartElement("ДанныеТК", TkNs);
                  outputXml.WriteAttributeString("ИдДанныхТК", dataNum++.ToString());

                  outputXml.WriteStartElement("ЭС", TkNs);
                  outputXml.WriteAttributeString("Содержит", Oes); // или ЭД - если это ДОК+ЭСФ
                  outputXml.WriteAttributeString("ВидОрг", f.VidOrg);
                  outputXml.WriteAttributeString("КодОрг", f.CodeOrg);
                  outputXml.WriteAttributeString("КодЭС", f.CodeEs);

                  outputXml.WriteAttributeString("ФорматЭС", fExt);
                  // Unlike SaveToFileMdk, which writes "GZIP", this marks the data as signed.
                  outputXml.WriteAttributeString("ШифрованиеЭС", "Сигнатура");// SIGN or GZIP`
                  outputXml.WriteAttributeString("ИмяФайлаЭС", fShortName);

                  string fileGuid = Guid.NewGuid().ToString();
                  outputXml.WriteAttributeString("УникИдЭС", fileGuid);

                  // Связываем с данными 
                  for (int i = 0; i < data_bloks.Count; i++) {
                    if (data_bloks[i].File == f.FileName && data_bloks[i].p_collector_db_req != null) {
                      data_bloks[i].p_collector_db_req.file_guid2 = fileGuid;
                    }
                  }

                  WriteFile2Base64(f.FileName, outputXml);

                  outputXml.WriteEndElement();

                  outputXml.WriteStartElement("КА", TkNs);
                  outputXml.WriteAttributeString("УстановленКА", "Сигнатура");
                  // The КА of each data element carries the signature file produced by SignFile,
                  // Base64-encoded.
                  WriteFile2Base64(f.FileName + ".ca", outputXml);
                  outputXml.WriteEndElement();

                  outputXml.WriteEndElement();

                  for (int i = 0; i < rep_attachments.Count; i++) {
                    // Signed only on the first pass. Their .ca files are reused by later copies
                    // and deleted in the outer finally.
                    if (!attachSigned)
                      SignFile(rep_attachments[i].FileName, skzi_to);

                    string fShortName2 = Path.GetFileName(rep_attachments[i].FileName);
                    string fExt2 = Path.GetExtension(fShortName2).ToUpper().Trim(new char[] { '.' });

                    outputXml.WriteStartElement("ДанныеТК", TkNs);
                    outputXml.WriteAttributeString("ИдДанныхТК", dataNum++.ToString());

                    outputXml.WriteStartElement("ЭС", TkNs);
                    outputXml.WriteAttributeString("Содержит", "ЭД"); // или ЭД - если это ДОК+ЭСФ
                    outputXml.WriteAttributeString("ВидОрг", f.VidOrg);
                    outputXml.WriteAttributeString("КодОрг", f.CodeOrg);
                    outputXml.WriteAttributeString("КодЭС", f.CodeEs);

                    outputXml.WriteAttributeString("ФорматЭС", fExt2);
                    outputXml.WriteAttributeString("ШифрованиеЭС", "Сигнатура");// SIGN or GZIP`
                    outputXml.WriteAttributeString("ИмяФайлаЭС", fShortName2);

                    outputXml.WriteAttributeString("УникИдЭС", rep_attachments[i].Guid);

                    WriteFile2Base64(rep_attachments[i].FileName, outputXml);

                    outputXml.WriteEndElement();

                    outputXml.WriteStartElement("КА", TkNs);
                    outputXml.WriteAttributeString("УстановленКА", "Сигнатура");
                    WriteFile2Base64(rep_attachments[i].FileName + ".ca", outputXml);
                    outputXml.WriteEndElement();

                    outputXml.WriteEndElement();
                  }
                  attachSigned = true;
                }
                finally {
                  // The signed file and its .ca signature are removed in every case.
                  TryDeleteFile(f.FileName);
                  TryDeleteFile(f.FileName + ".ca");
                }
              }

              // No root-level КА is written here; XmlSavePart adds the signed one after the writer
              // has closed the file.
              outputXml.WriteEndElement();
              outputXml.Flush();
            }

            if (ShowProgress != null)
              ShowProgress("Сохраняем ТК в " + outDir);

            // Must follow disposal of the writer, so the part is complete and closed before it is
            // canonicalized, signed and rewritten.
            XmlSavePart(fileName, skzi_to, encoding);

            out_files.Add(fileName);
            out_file_times.Add(DateTime.UtcNow);
            // Added only after XmlSavePart succeeds, so a part whose signing fails is not
            // reported.
            tk_req.Add(MpsoTk.get_tk_req(partNum, _attachFiles.PartCount, files.Count(), fileName));
          }
        }
        catch (Exception ex) {
          throw new SystemException(ex.Message);
        }
        finally {
          // Removes each rep attachment together with its signature file in all outcomes.
          for (int i = 0; i < rep_attachments.Count; i++) {
            TryDeleteFile(rep_attachments[i].FileName);
            TryDeleteFile(rep_attachments[i].FileName + ".ca");
          }
        }
      }
    }

    static readonly List<char> InvalidChars = new List<char>(Path.GetInvalidFileNameChars()) { '.' };

    /// <summary>
    /// Добавляет в объект Тк приложенный файл
    /// </summary>
    /// <param name="fileName">Полный путь к файлу (приложению)</param>
    /// <param name="writer">Поток выходных данных</param>

    private static void WriteFile2Base64(string fileName, XmlWriter writer) {
      // Streams the file in chunks instead of loading it whole, so large parts stay within memory.
      // Consecutive WriteBase64 calls form one continuous Base64 text.
      if (string.IsNullOrWhiteSpace(fileName))
        throw new ArgumentNullException(nameof(fileName));

      if (writer == null)
        throw new ArgumentNullException(nameof(writer));

      if (!File.Exists(fileName))
        throw new FileNotFoundException("Файл не найден", fileName);

      using (FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read)) {
        byte[] buffer = new byte[81920];
        int bytesRead = 0;

        while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0)
          writer.WriteBase64(buffer, 0, bytesRead);
        // Flushes once the whole file has been written.
        writer.Flush();
      }
    }

    /// <summary>
    /// Ignores every exception, so cleanup in finally blocks never replaces the exception already
    /// being thrown.
    /// </summary>
    private static void TryDeleteFile(string fileName) {
      try {
        File.Delete(fileName);
      }
      catch { }
    }
  }
}
