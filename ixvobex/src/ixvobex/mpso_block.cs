/*
 * Builds transport-container XML packages from XML report files. MpsoDataBlock reads a report's
 * size and header attributes. MpsoTk collects blocks through InsertDataBlockEx, and SaveToFile or
 * SaveToFileSign first signs and encrypts every block file in place. The blocks are then split
 * into parts whose recorded sizes sum to at most 3000000000 bytes. Each part is built by
 * xmlPrepare with one ДанныеТК element per block, carrying the base64 file and its .ca signature.
 * xmlSaveChapter saves the part, signs the saved file and appends the resulting КА element.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Xml;
using System.IO.Compression;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;

using System.Runtime.InteropServices.ComTypes;

namespace ixvobex
{
    /// <summary>
    /// Describes one report file to be packed: its path, its size, header attributes read from the
    /// XML, and a random GUID that becomes УникИдЭС.
    /// </summary>
    public class MpsoDataBlock
    {
        private string bdContent;
        private string bdFile;
        private string bdVidOrg;
        private string bdCodeOrg;
        private string bdCodeEs;
        private string bdFormat;
        private string bdSkzi;
        private string bdGuid;
        private long bdSize;

        /// <summary>
        /// Report date, form code, file id and periodicity are copied from the root element by the
        /// constructor; they stay empty when it is called with flag false.
        /// </summary>
        public string ex_otch_data = "";
        public string ex_form_okud = "";
        public string ex_file_guid = "";
        public string ex_period = "";

        /// <summary>
        /// When set, SaveToFile and SaveToFileSign pass it the index of the output part this block
        /// lands in.
        /// </summary>
        public RCXmlOutDbReq p_collector_db_req = null;

        public string Content
        {
            get { return bdContent; }
            set { bdContent = value; }
        }
        public string File
        {
            get { return bdFile; }
            set { bdFile = value; }
        }


        /// <summary>
        /// VidOrg and Size have no setter, so only the constructor fills them.
        /// </summary>
        public string VidOrg
        {
            get { return bdVidOrg; }
        }
        public string CodeOrg
        {
            get { return bdCodeOrg; }
            set { bdCodeOrg = value; }
        }

        public string CodeEs
        {
            get { return bdCodeEs; }
            set { bdCodeEs = value; }
        }
        public string Format
        {
            get { return bdFormat; }
            set { bdFormat = value; }
        }

        public string BdGuid
        {
            get { return bdGuid; }
            set { bdGuid = value; }
        }
        /// <summary>
        /// Alias of BdGuid: both read and write the same field, which the constructor sets to a
        /// fresh GUID rather than to the file's УникИдОЭС.
        /// </summary>
        public string UnicId
        {
            get { return bdGuid; }
            set { bdGuid = value; }
        }
        public long Size
        {
            get { return bdSize; }
        }
        public string Name
        {
            get { return System.IO.Path.GetFileName(bdFile); }
        }

        /// <summary>
        /// The path must exist, because FileInfo.Length is read first. With flag false the XML is
        /// not parsed, so VidOrg, CodeOrg and CodeEs stay null.
        /// </summary>
        public MpsoDataBlock(string sfile, bool flag = true)
        {
            this.ex_otch_data = "";
            this.ex_form_okud = "";

            bdFile = sfile;
            bdSize = new System.IO.FileInfo(sfile).Length;
            // Uses the same 3000000000-byte limit as calckChapters, so an oversize file is
            // rejected before it is parsed.
            if (bdSize > 3000000000)
            {
                throw new SystemException("Размер файла " + System.IO.Path.GetFileName(sfile) + " не позволяет передать его целиком в составе ТК.");
            }

            if (flag)
            {
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.Load(sfile);
                System.Xml.XmlNodeList nl = doc.GetElementsByTagName("Составитель");
                if (nl.Count == 0)
                {
                    throw new SystemException("В файле " + System.IO.Path.GetFileName(sfile) + " не найден тэг \"Составитель\"");
                }
                // Only the first Составитель element is read.
                bdVidOrg = nl[0].Attributes["ВидОрг"].Value;
                bdCodeOrg = nl[0].Attributes["КодОрг"].Value;
                // The root element's name becomes the КодЭС attribute in the package.
                bdCodeEs = doc.DocumentElement.Name;
                this.ex_otch_data = doc.DocumentElement.Attributes["ОтчДата"].Value;
                // The form code is looked up in three spellings, in this order; if all three are
                // missing, the constructor throws.
                if (doc.DocumentElement.Attributes["КодФормы"] != null)
                {
                    this.ex_form_okud = doc.DocumentElement.Attributes["КодФормы"].Value;
                }
                else if (doc.DocumentElement.Attributes["Кодформы"] != null) // есть в первых файлах прототипа (карточка спец счета)
                {
                    this.ex_form_okud = doc.DocumentElement.Attributes["Кодформы"].Value;
                }
                else if (doc.DocumentElement.Attributes["кодформы"] != null) // карточка спец счета
                {
                    this.ex_form_okud = doc.DocumentElement.Attributes["кодформы"].Value;
                }
                else
                {
                    throw new SystemException("В файле не найден атрибут 'код формы'");
                }
                // Periodicity is optional: without either spelling, ex_period stays empty.
                if (doc.DocumentElement.Attributes["Периодичность"] != null)
                {
                    this.ex_period = doc.DocumentElement.Attributes["Периодичность"].Value;
                }
                else if (doc.DocumentElement.Attributes["периодичность"] != null)
                {
                    this.ex_period = doc.DocumentElement.Attributes["периодичность"].Value;
                }
                if (doc.DocumentElement.Attributes["УникИдОЭС"] != null)
                {
                    this.ex_file_guid = doc.DocumentElement.Attributes["УникИдОЭС"].Value;
                }
                else
                {
                    throw new SystemException("В файле не найден атрибут 'УникИдОЭС'");
                }
            }

            bdContent = "ОЭС";
            // The extension without its dot, upper-cased: report.xml gives XML.
            bdFormat = System.IO.Path.GetExtension(sfile).ToUpper().Substring(1);
            bdGuid = System.Guid.NewGuid().ToString();
        }

    }

    /// <summary>
    /// One package: sender, receiver, timestamp, id and task name for the root attributes, plus the
    /// ordered list of blocks.
    /// </summary>
    public class MpsoTk
    {
        public string tkGuid;

        private string tkDateTime;
        private string tkSender;
        private string tkReceiver;
        private string tkTask;

        private List<MpsoDataBlock> dataBlocks;

        /// <summary>
        /// Static, so it is shared by every MpsoTk; it starts empty.
        /// </summary>
        protected static string last_dt_string = "";

        public long Count
        {
            get { return dataBlocks.Count; }
        }

        /// <summary>
        /// Returns true and stores the value when it differs from the last one passed; a repeat
        /// returns false. An empty string passed first returns false, because the stored value
        /// starts empty.
        /// </summary>
        public static bool CheckDtString(string _new_dt)
        {
            if (_new_dt != last_dt_string)
            {
                last_dt_string = _new_dt;
                return true;
            }

            return false;
        }

        public MpsoTk(string senderTk, string receiverTk, string dtTk, string guid, string task)
        {
            tkSender = senderTk;
            tkReceiver = receiverTk;
            tkDateTime = dtTk;
            tkGuid = guid;
            tkTask = task;

            dataBlocks = new List<MpsoDataBlock>();
        }

        public void InsertDataBlockEx(MpsoDataBlock b)
        {
            dataBlocks.Add(b);
        }

        /// <summary>
        /// Pairs of an upper-case Cyrillic letter and its Latin replacement, read two entries at a
        /// time.
        /// </summary>
        static string[] asTranslit = new string[] {
            "А", "A",
            "Б", "B",
            "В", "V",
            "Г", "G",
            "Д", "D",
            "Е", "E",
            "Ё", "YO",
            "Ж", "ZH",
            "З", "Z",
            "И", "I",
            "Й", "J",
            "К", "K",
            "Л", "L",
            "М", "M",
            "Н", "N",
            "О", "O",
            "П", "P",
            "Р", "R",
            "С", "S",
            "Т", "T",
            "У", "U",
            "Ф", "F",
            "Х", "KH",
            "Ц", "C",
            "Ч", "CH",
            "Ш", "SH",
            "Щ", "SCH",
            "Ы", "Y",
            "Э", "E",
            "Ю", "YU",
            "Я", "YA"
        };

        /// <summary>
        /// Replaces each character found at an even index of asTranslit with the entry after it.
        /// Lower-case letters, Ъ, Ь and all other characters pass through unchanged, so ЖЁ gives
        /// ZHYO and Тк gives Tк.
        /// </summary>
        public static string translitRusToEngl(string s_inp)
        {
            string s_result = "";
            for (int i = 0; i < s_inp.Length; i++)
            {
                string s_cur = s_inp.Substring(i, 1);
                for (int i_t = 0; i_t < asTranslit.Length; i_t += 2)
                {
                    if (s_cur == asTranslit[i_t])
                    {
                        s_cur = asTranslit[i_t + 1]; break;
                    }
                }
                s_result += s_cur;
            }

            return s_result;
        }
        /// <summary>
        /// Replaces every character invalid in a file name, and also every dot, with a hyphen, so
        /// a:b.c becomes a-b-c. Callers append the extension afterwards.
        /// </summary>
        protected static string GetNormalFileName(string str)
        {
            var invalids = new List<char>(System.IO.Path.GetInvalidFileNameChars());
            invalids.Add('.');
            foreach (char c in invalids)
            {
                str = str.Replace(c, '-');
            }
            return str;
        }
        /// <summary>
        /// Sanitising runs before transliteration, so Cyrillic letters in the sender still get
        /// transliterated.
        /// </summary>
        public string getTkFileName()
        {
            return translitRusToEngl(GetNormalFileName("TK_" + tkSender + "_" + tkDateTime)) + ".xml";
        }

        /// <summary>
        /// Uses the form code shared by all blocks, or MULTIFORM once a block differs from a
        /// non-empty earlier code. With no blocks the code part is empty, giving TK__ followed by
        /// the sender and the timestamp.
        /// </summary>
        public string getTkFileName2()
        {
            string s_form_okud = "";
            for (int i = 0; i < this.dataBlocks.Count; i++)
            {
                if (s_form_okud != "" && this.dataBlocks[i].ex_form_okud != s_form_okud)
                {
                    s_form_okud = "MULTIFORM"; break;
                }
                s_form_okud = this.dataBlocks[i].ex_form_okud;
            }
            return translitRusToEngl(GetNormalFileName("TK_" + s_form_okud + "_" + tkSender + "_" + tkDateTime)) + ".xml";
        }

        /// <summary>
        /// Greedy part count using the same rule as the save loops, so КоличЧастей matches the
        /// parts produced. For sizes 2000000000, 1500000000 and 500000000, the second block
        /// overflows 3000000000 and starts part 2 at 1500000000, and the third block fits, so the
        /// result is 2. An empty list still gives 1.
        /// </summary>
        private int calckChapters()
        {
            int ch = 1;
            long sum = 0;
            foreach (MpsoDataBlock db in dataBlocks)
            {
                if (db.Size > 3000000000)
                {
                    throw new SystemException("Размер файла " + db.Name + " не позволяет передать его целиком в составе ТК.");
                }
                if (sum + db.Size > 3000000000)
                {
                    sum = db.Size;
                    ch++;
                }
                else
                {
                    sum += db.Size;
                }
            }
            return ch;
        }

        /// <summary>
        /// Resets x to a fresh ТК root with the package header attributes and one ЧастьПакета,
        /// which names this part's number, the total and the package id shared by all parts. The
        /// declaration sets windows-1251, which XmlDocument.Save then uses.
        /// </summary>
        private void xmlPrepare(ref XmlDocument x, int chCnt, int chNum, string tkguid)
        {
            string sxml = @"<?xml version=""1.0"" encoding=""windows-1251""?><ТК xmlns=""urn:cbr-ru:tk:v1.3"" ОтправительТК="""" ПолучательТК="""" ИмяЗадачи="""" ДатаВремяТК= """" УникИдТК=""""></ТК>";
            x.LoadXml(sxml);
            System.Xml.XmlElement ro = x.DocumentElement;
            ro.SetAttribute("ОтправительТК", tkSender);
            ro.SetAttribute("ПолучательТК", tkReceiver);
            ro.SetAttribute("ИмяЗадачи", tkTask);
            ro.SetAttribute("ДатаВремяТК", tkDateTime);
            ro.SetAttribute("УникИдТК", tkGuid);

            System.Xml.XmlElement xch = x.CreateElement("ЧастьПакета", "urn:cbr-ru:tk:v1.3");
            xch.SetAttribute("НомерЧасти", chNum.ToString());
            xch.SetAttribute("КоличЧастей", chCnt.ToString());
            xch.SetAttribute("УникИдПакета", tkguid);
            ro.AppendChild(xch);
        }

        /// <summary>
        /// Adds a ДанныеТК element with the running id. Its ЭС child carries the block's metadata
        /// and the base64 of its file; its КА child carries the base64 of the file plus .ca. Both
        /// files must already exist, so SignAll or SignAllSign has to run first.
        /// </summary>
        private void xmlAppendBlock(ref XmlDocument x, int id, MpsoDataBlock db, string skzi_name)
        {
            System.Xml.XmlElement dt = x.CreateElement("ДанныеТК", "urn:cbr-ru:tk:v1.3");
            dt.SetAttribute("ИдДанныхТК", id.ToString());
            System.Xml.XmlElement des = x.CreateElement("ЭС", "urn:cbr-ru:tk:v1.3");
            des.SetAttribute("Содержит", db.Content);
            des.SetAttribute("ВидОрг", db.VidOrg);
            des.SetAttribute("КодОрг", db.CodeOrg);
            des.SetAttribute("КодЭС", db.CodeEs);
            des.SetAttribute("ФорматЭС", db.Format);
            des.SetAttribute("ШифрованиеЭС", skzi_name);
            des.SetAttribute("ИмяФайлаЭС", db.Name);
            des.SetAttribute("УникИдЭС", db.UnicId);
            des.InnerText = base_utils.GetFileAsBase64Str(db.File);
            dt.AppendChild(des);
            System.Xml.XmlElement dka = x.CreateElement("КА", "urn:cbr-ru:tk:v1.3");
            dka.SetAttribute("УстановленКА", skzi_name);
            dka.InnerText = base_utils.GetFileAsBase64Str(db.File + ".ca");
            dt.AppendChild(dka);

            x.DocumentElement.AppendChild(dt);
        }
        /// <summary>
        /// For each block: writes a signature to the file plus .ca, gzips the file, replaces the
        /// original with the compressed copy, then encrypts that copy in place. A failure throws
        /// and leaves the earlier blocks already changed.
        /// </summary>
        private void SignAllSign(RCSignaContact c_to)
        {
            RCSignaContext scon = new RCSignaContext();
            foreach (MpsoDataBlock item in dataBlocks)
            {
                string s_result = "";
                scon.sign_file_ext(out s_result, item.File, item.File + ".ca", c_to.get_s_conf_ptr());
                if (s_result != "")
                {
                    throw new System.SystemException("Ошибка при подписании файла " + item.Name + ": " + s_result);
                }
                // The temporary compressed copy sits next to the file with a .gz extension.
                var gz_file = System.IO.Path.ChangeExtension(item.File, "gz");

                using (var fs = new System.IO.FileStream(item.File, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    using (var fss = System.IO.File.Create(gz_file))
                    {
                        using (var gzs = new GZipStream(fss, CompressionMode.Compress))
                        {
                            fs.CopyTo(gzs);
                        }
                    }
                }

                // The original is deleted only after the streams are closed, and the compressed
                // copy takes its name, so File and Name stay valid for xmlAppendBlock.
                System.IO.File.Delete(item.File);
                System.IO.File.Move(gz_file, item.File);

                bool bsuc = scon.encrypt_file(out s_result, item.File, item.File, c_to);
                if (!bsuc)
                {
                    throw new SystemException("Ошибка при шифрации файла " + item.Name + ": " + s_result);
                }
            }
        }
        /// <summary>
        /// Signs and then encrypts each block file in place, without compression, using a new
        /// WerbaContext per block. A non-empty sign message or a false encrypt result throws.
        /// </summary>
        private void SignAll(RCWerbaContact c_from, RCWerbaContact c_to)
        {
            foreach (MpsoDataBlock item in dataBlocks)
            {
                string s_result = "";
                WerbaContext wcon = new WerbaContext();
                wcon.sign_file_ex(item.File, c_from, out s_result);
                if (s_result != "")
                {
                    throw new SystemException("Ошибка при подписании файла " + item.Name + ": " + s_result);
                }
                bool bsuc = wcon.encrypt_file(item.File, item.File, c_from, c_to, out s_result);
                if (!bsuc)
                {
                    throw new SystemException("Ошибка при шифрации файла " + item.Name + ": " + s_result);
                }
            }
        }

        /// <summary>
        /// Returns the C14N form of aDoc, without comments, as bytes read from the transform's
        /// MemoryStream.
        /// </summary>
        public byte[] Canonicalization(XmlDocument aDoc)
        {
            XmlDsigC14NTransform transform = new XmlDsigC14NTransform();
            transform.LoadInput(aDoc);
            Type s = typeof(Stream);
            var stream = (MemoryStream)transform.GetOutput(s);
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, bytes.GetLength(0));
            return bytes;
        }
        /// <summary>
        /// Returns the transform's output stream; the caller disposes it.
        /// </summary>
        private static Stream CanonicalizationStream(Stream stream)
        {
            var transform = new XmlDsigC14NTransform();
            transform.LoadInput(stream);
            return (Stream)transform.GetOutput();
        }
        /// <summary>
        /// Deletes a file and ignores any error, so cleanup in a finally block cannot replace the
        /// exception already in flight.
        /// </summary>
        private void del_file(string fileName)
        {
            try
            {
                System.IO.File.Delete(fileName);
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// Canonicalizes sfile into a .tmp copy beside it, signs that copy into its .ca file and
        /// returns the signature as base64; sfile itself is left untouched. Both temporary files
        /// are removed whether or not signing succeeds.
        /// </summary>
        private string getFileKASign(string sfile, RCSignaContact c_to)
        {
            string s_out;
            string sft = System.IO.Path.ChangeExtension(sfile, "tmp");
            string sca_src = sft + ".CA";

            RCSignaContext scon = new RCSignaContext();
            try
            {
                using (System.IO.FileStream fs = System.IO.File.OpenRead(sfile))
                {
                    using (var cstream = CanonicalizationStream(fs))
                    {
                        using (System.IO.FileStream fss = System.IO.File.Create(sft))
                        {
                            cstream.CopyTo(fss);
                            fss.Flush();
                        }
                    }
                }

                scon.sign_file_ext(out s_out, sft, sft + ".ca", c_to.get_s_conf_ptr());
                return System.Convert.ToBase64String(System.IO.File.ReadAllBytes(sca_src));
            }
            finally
            {
                del_file(sca_src);
                del_file(sft);
            }
        }
        /// <summary>
        /// Rewrites sfile in place: it normalizes the file, then replaces its bytes with the
        /// canonical form, so the saved part is exactly what gets signed. The .CA file produced by
        /// signing is read, returned as base64 and deleted. Any error is rethrown as a plain
        /// Exception that keeps only the message.
        /// </summary>
        private string getFileKA(string sfile, RCWerbaContact c_from)
        {
            WerbaContext wcon = new WerbaContext();
            string ka_b64;
            try
            {
                System.Xml.XmlDocument d = new System.Xml.XmlDocument();
                d.Load(sfile);
                // Normalize merges adjacent text nodes before the file is saved.
                d.Normalize();
                d.Save(sfile);

                byte[] content = Canonicalization(d);
                // FileMode.Truncate empties the existing file before the canonical bytes are
                // written.
                System.IO.FileStream writefilestream = new System.IO.FileStream(sfile, System.IO.FileMode.Truncate);
                writefilestream.Write(content, 0, content.Length);
                writefilestream.Flush();
                writefilestream.Close();
                string s_result = "";
                bool ok = wcon.sign_file_ex(sfile, c_from, out s_result);
                if (!ok)
                {
                    throw new SystemException("Ошибка [" + s_result + "] при подписании файла");
                }
                System.IO.FileInfo kaFileInfo = new System.IO.FileInfo(sfile + ".CA");
                System.IO.FileStream kafs = kaFileInfo.OpenRead();
                int kaLen = (int)kaFileInfo.Length;
                byte[] kaBContent = new byte[kaLen];
                kafs.Read(kaBContent, 0, kaLen);
                kafs.Flush();
                kafs.Close();
                ka_b64 = Convert.ToBase64String(kaBContent);
                System.IO.File.Delete(sfile + ".CA");
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
            return ka_b64;
        }

        /// <summary>
        /// Saves the part, signs the saved file, appends a КА element holding the signature and
        /// saves again over the same path, so the signature covers the document without its own КА
        /// element. A non-null c_from selects getFileKA; otherwise getFileKASign runs with sc_to.
        /// </summary>
        private string xmlSaveChapter(ref XmlDocument x, int ich, List<MpsoDataBlock> blocks, string sfile, RCWerbaContact c_from, RCSignaContact sc_to, int all_part_count = -1)
        {
            System.IO.FileInfo fi = new System.IO.FileInfo(sfile);
            string sext = fi.Extension;

            string sfname = fi.DirectoryName + "\\" + fi.Name;
            sfname.Replace(sext, "");
            // The default name keeps the full file name and adds the part number and extension, so
            // TK.xml for part 1 gives TK.xml_1.xml in the same directory.
            string curfile = fi.DirectoryName + "\\" + fi.Name + "_" + ich.ToString() + sext;
            // With new naming, several parts become TK_1.xml, TK_2.xml and so on, while a single
            // part keeps sfile as it is.
            if (all_part_count > -1)
            {
                if (all_part_count > 1)
                {
                    string s_file_to_save = System.IO.Path.ChangeExtension(System.IO.Path.GetFileNameWithoutExtension(fi.Name) + "_" + ich.ToString(), sext);
                    curfile = string.IsNullOrWhiteSpace(fi.DirectoryName) ? s_file_to_save : System.IO.Path.Combine(fi.DirectoryName, s_file_to_save);
                }
                else
                {
                    curfile = sfile;
                }
            }

            // This first save produces the content that the signing step reads.
            x.Save(curfile);

            System.Xml.XmlElement ka = x.CreateElement("КА", "urn:cbr-ru:tk:v1.3");
            if (c_from != null)
            {
                ka.SetAttribute("УстановленКА", "Верба");
                ka.InnerText = getFileKA(curfile, c_from);
            }
            else
            {
                ka.SetAttribute("УстановленКА", "Сигнатура");
                ka.InnerText = getFileKASign(curfile, sc_to);
            }
            x.DocumentElement.AppendChild(ka);

            // The second save adds the КА element; after getFileKA it overwrites the canonicalized
            // bytes written there.
            x.Save(curfile);

            return curfile;
        }

        /// <summary>
        /// Builds a human-readable summary of one saved part; the file must exist, because its
        /// length is read.
        /// </summary>
        public static string get_tk_req(int num_chapter, int count_chapter, int block_count, string f_name)
        {
            string s_res = "";
            s_res = "номер части " + num_chapter.ToString() + " из " + count_chapter.ToString() + ". ";
            s_res += "количество блоков данных - " + block_count.ToString() + ". ";
            s_res += "размер - " + new System.IO.FileInfo(f_name).Length + " байт.\r\n";
            s_res += "резервная копия файла сохранена в: " + f_name;

            return s_res;
        }

        /// <summary>
        /// Signs every block with SignAllSign, then fills parts in block order, starting a new part
        /// when the next block would push the size sum past 3000000000. Each saved part adds its
        /// path, a UTC timestamp and a summary to the three output lists, in matching order. Any
        /// exception is rethrown as SystemException with only its message.
        /// </summary>
        public void SaveToFileSign(string sfile, RCSignaContact c_to,
                                   List<string> out_files,
                                   List<DateTime> out_file_times,
                                   List<string> tk_req,
                                   bool use_new_naming = false)
        {
            try
            {
                // Counted before signing, using sizes read in the constructor rather than the
                // sizes of the compressed, encrypted files.
                int chCount = calckChapters();
                int ich = 1;
                long sum = 0;
                int uids = 1;
                SignAllSign(c_to);
                System.Xml.XmlDocument x = new System.Xml.XmlDocument();
                string tkguid = System.Guid.NewGuid().ToString();
                xmlPrepare(ref x, chCount, ich, tkguid);
                List<MpsoDataBlock> blocks = new List<MpsoDataBlock>();
                foreach (MpsoDataBlock item in dataBlocks)
                {
                    // No single block exceeds the limit, since calckChapters already threw for one
                    // that did. So this only fires when the current part holds blocks, and the
                    // loop never saves an empty part.
                    if (sum + item.Size > 3000000000)
                    {
                        // сохранение в файл сформированной части
                        string s_file_name = xmlSaveChapter(ref x, ich, blocks, sfile, null, c_to, use_new_naming ? chCount : -1);

                        out_files.Add(s_file_name);
                        out_file_times.Add(System.DateTime.UtcNow);
                        tk_req.Add(get_tk_req(ich, chCount, blocks.Count, s_file_name));
                        ich++;
                        x = new System.Xml.XmlDocument();
                        blocks = new List<MpsoDataBlock>();
                        xmlPrepare(ref x, chCount, ich, tkguid);
                        sum = 0;
                    }

                    // out_files.Count is the number of parts already saved; for an initially empty
                    // list, that is the zero-based index of the part receiving this block.
                    if (item.p_collector_db_req != null)
                        item.p_collector_db_req.set_tk_part_index(out_files.Count);

                    // Ids run on across parts rather than restarting at 1.
                    xmlAppendBlock(ref x, uids, item, "Сигнатура");
                    blocks.Add(item);
                    uids++;
                    sum += item.Size;
                }
                // The last part is always saved, so an empty block list still produces one part.
                string s_file_name2 = xmlSaveChapter(ref x, ich, blocks, sfile, null, c_to, use_new_naming ? chCount : -1);

                out_files.Add(s_file_name2);
                out_file_times.Add(System.DateTime.UtcNow);
                tk_req.Add(get_tk_req(ich, chCount, blocks.Count, s_file_name2));
            }
            catch (Exception e)
            {
                throw new SystemException(e.Message);
            }
        }

        /// <summary>
        /// Same flow as SaveToFileSign, but it signs blocks with SignAll, gives ЭС its own cipher
        /// name and signs each part through getFileKA with c_from.
        /// </summary>
        public void SaveToFile(string sfile, RCWerbaContact c_from, RCWerbaContact c_to,
                               List<string> out_files,
                               List<DateTime> out_file_times,
                               List<string> tk_req,
                               bool use_new_naming = false)
        {
            try
            {
                int chCount = calckChapters();
                int ich = 1;
                long sum = 0;
                int uids = 1;
                SignAll(c_from, c_to);
                System.Xml.XmlDocument x = new System.Xml.XmlDocument();
                string tkguid = System.Guid.NewGuid().ToString();
                xmlPrepare(ref x, chCount, ich, tkguid);
                List<MpsoDataBlock> blocks = new List<MpsoDataBlock>();
                foreach (MpsoDataBlock item in dataBlocks)
                {
                    if (sum + item.Size > 3000000000)
                    {
                        // сохранение в файл сформированной части
                        string s_file_name = xmlSaveChapter(ref x, ich, blocks, sfile, c_from, null, use_new_naming ? chCount : -1);

                        out_files.Add(s_file_name);
                        out_file_times.Add(System.DateTime.UtcNow);
                        tk_req.Add(get_tk_req(ich, chCount, blocks.Count, s_file_name));
                        ich++;
                        x = new System.Xml.XmlDocument();
                        blocks = new List<MpsoDataBlock>();
                        xmlPrepare(ref x, chCount, ich, tkguid);
                        sum = 0;
                    }

                    if (item.p_collector_db_req != null)
                        item.p_collector_db_req.set_tk_part_index(out_files.Count);

                    xmlAppendBlock(ref x, uids, item, "Верба");
                    blocks.Add(item);
                    uids++;
                    sum += item.Size;
                }
                string s_file_name2 = xmlSaveChapter(ref x, ich, blocks, sfile, c_from, null, use_new_naming ? chCount : -1);

                out_files.Add(s_file_name2);
                out_file_times.Add(System.DateTime.UtcNow);
                tk_req.Add(get_tk_req(ich, chCount, blocks.Count, s_file_name2));
            }
            catch (Exception e)
            {
                throw new SystemException(e.Message);
            }
        }
    }
}
