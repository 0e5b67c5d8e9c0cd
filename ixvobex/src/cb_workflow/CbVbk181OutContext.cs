/*
 * Collects the input files for one outgoing VBK181 run in a per-run temporary folder. It then
 * turns them into signed, compressed and encrypted transport packages that are handed to
 * RCRFoivFactory.send_rfoiv_vpbr. The constructor must run first: it creates the run folder, loads
 * the VBK181 settings from the database and keeps the VBK181 notifications passed in. Callers then
 * queue files with add_source_doc, call arch_next to package everything queued since the previous
 * call, and finally call send_notifyes to pass the collected results to the info notifications.
 * The flow type value (1, 2 or 3) decides whether a KFB report and an XML header are added and how
 * the archives are named.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using ixvobex;
using epvv_workflow;
using ICSharpCode.SharpZipLib.Zip;



namespace cb_workflow
{
    /// <summary>
    /// Working state for one outgoing run: one instance owns one timestamped run folder plus a
    /// growing set of numbered subfolders, one per package built by arch_next.
    /// </summary>
    public class CbVbk181OutContext
    {
        protected ixvobex.PsDb db_conn;
        private ixvobex.RCWorkContext wc;
        //
        protected RCVbk181FlowType flow_type;
        //
        protected DateTime dt_now = DateTime.Now;
        //
        private RCVbk181Config vbk_config;//Выгрузка настроек из БД
        /// <summary>
        /// Filled only by the constructor with notifications whose subtype is
        /// NOTIFY_VBK181_OUT_ERR.
        /// </summary>
        private List<RCNotifyVbk181> notifyes_out_errors = new List<RCNotifyVbk181>();
        /// <summary>
        /// Filled by the constructor with notifications of the OUT_INFO subtype; send_notifyes
        /// calls each of these once per call.
        /// </summary>
        private List<RCNotifyVbk181> notifyes_out_info = new List<RCNotifyVbk181>();
        /// <summary>
        /// Run folder set by init_dirs; cached input copies, the KFB report, the header and a copy
        /// of each template archive are written directly into it.
        /// </summary>
        protected string tmp_cache_dir_base = "";
        //
        int sub_dir_idx = 1;//Индекс вложенной папки, созданый во время выполнения процесса формирования 
        /// <summary>
        /// Rebuilt by get_new_es_cache_dir once per package, so the signed, encrypted and archived
        /// files of each package land in their own subfolder.
        /// </summary>
        protected string tmp_cache_dir = "";//вложенная папка для создания файлов
        //
        private List<string> in_files_list = new List<string>();
        private List<string> in_files_cache_list = new List<string>();
        /// <summary>
        /// Index of the first queued file not yet packaged; arch_next advances it to the end of the
        /// list, so each queued file is packaged at most once.
        /// </summary>
        private int in_files_list_idx = 0;
        //
        private List<CbVbk181ResultOpInfoBase> results_list = new List<CbVbk181ResultOpInfoBase>();
        /// <summary>
        /// Reports whether the settings read from the database in the constructor are empty, so a
        /// caller can stop before packaging anything.
        /// </summary>
        public bool is_config_empty()
        {
            return vbk_config.is_empty();
        }

        //Выделить 4-хзначный номер КО и филиала из строки вида "РРРР/ФФФФ".
        public static bool parse_ko_numb_regn4_fil4(string st, out string st_ko_numb_4,
            out string st_fil_numb_4)
        {
            // Only a trimmed string of exactly nine characters is accepted; characters 0-3 and 5-8
            // must both parse as integers and the separator at position 4 is skipped, e.g. "
            // 0123/0005 " yields "0123" and "0005", while "123/5" fails on length. Both outputs
            // stay empty on failure.
            st_ko_numb_4 = "";
            st_fil_numb_4 = "";

            st = st.Trim();
            if (st == "")
            {
                return false;
            }
            if (st.Length != 9)
            {
                return false;
            }
            int reg_n = 0;
            int fil_n = 0;
            if (Int32.TryParse(st.Substring(0, 4), out reg_n)
                && Int32.TryParse(st.Substring(5, 4), out fil_n))
            {
                st_ko_numb_4 = st.Substring(0, 4);
                st_fil_numb_4 = st.Substring(5, 4);
                return true;
            }
            return false;
        }

        protected void init_dirs(string _prog_data_dir)
        {
            // The GUID together with the timestamp makes the run folder name unique, so repeated
            // or parallel runs do not share files.
            string guid_str = ixvobex.base_utils.create_file_guid();

            string st_ddir = _prog_data_dir + @"\vbk181";
            string rich_tm_str = System.DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_");
            if (!System.IO.Directory.Exists(st_ddir))
            {
                System.IO.Directory.CreateDirectory(st_ddir);
            }

            // Checked again after creation so that a failure surfaces as an exception naming the
            // path rather than as later file errors.
            if (!System.IO.Directory.Exists(st_ddir))
            {
                throw new System.SystemException("Не удалось инициализировать папку \"" + st_ddir + "\"");
            }

            tmp_cache_dir_base = st_ddir + @"\out_" + rich_tm_str + guid_str;
            System.IO.Directory.CreateDirectory(tmp_cache_dir_base);
            if (!System.IO.Directory.Exists(tmp_cache_dir_base))
            {
                throw new System.SystemException("Не удалось инициализировать папку \"" + tmp_cache_dir_base + "\"");
            }

            string err_msg = "";
            // Removes older "out_" run folders under vbk181 using the threshold 20 as passed; a
            // cleanup error only creates a warning-level system event and does not stop the run.
            ixvobex.file_utils.clear_subfolder_older(st_ddir + @"\", 20, "out_",
                out err_msg);
            if (err_msg != "")
            {
                new ixvobex.REvent(ixvobex.ELogLevel.UA_LOG_WARN, ixvobex.ELogType.UA_LOGT_SYSTEM,
                    "Ошибка очистки временной папки для VBK181",
                    err_msg);
            }
        }

        //Эта папка (вложенная) будет целевой для созданых файлов для отправки через VPBR Agent
        protected void get_new_es_cache_dir()
        {
            // Subfolders are named 00001, 00002 and so on inside the run folder; after the call
            // sub_dir_idx already holds the next number. It has to be called before a package's
            // files are written, as arch_next does.
            tmp_cache_dir = tmp_cache_dir_base + @"\" + sub_dir_idx.ToString("D5");
            System.IO.Directory.CreateDirectory(tmp_cache_dir);
            sub_dir_idx++;
        }
        public
            CbVbk181OutContext(string prog_dir,
            ixvobex.PsDb _db_conn, ixvobex.RCWorkContext _wc, RCVbk181FlowType _flow_type,
            List<RCNotify> notifyes)
        {
            // Folders are created before anything else, so a folder failure throws before the
            // database is read.
            init_dirs(prog_dir);

            this.db_conn = _db_conn;
            vbk_config = new RCLocalDbConfig(this.db_conn).
                get_current_vbk181_config();
            this.wc = _wc;
            // Keeps its own RCVbk181FlowType built from the argument rather than the caller's
            // object.
            this.flow_type = new RCVbk181FlowType(_flow_type);
            //
            for (int i = 0; i < notifyes.Count; i++)
            {
                // Only RCNotifyVbk181 entries are kept, sorted into the error or info list by
                // subtype; other notification types and other subtypes are ignored.
                RCNotifyVbk181 notif = notifyes[i] as RCNotifyVbk181;
                if(notif != null)
                {
                    if(notif.not_sub_type == RCNotifyVbk181Type.NOTIFY_VBK181_OUT_ERR)
                    {
                        notifyes_out_errors.Add(notif);
                    }
                    else if(notif.not_sub_type == RCNotifyVbk181Type.NOTIFY_VBK181_OUT_INFO)
                    {
                        notifyes_out_info.Add(notif);
                    }
                }
            }
        }

        //Добавляем исходый файл вложения в кеш.
        public bool add_source_doc(string source_f_path, out string err_msg)
        {
            // The file is copied into the run folder under its own name; only after a successful
            // copy are the source and cached paths appended, which keeps the two lists aligned by
            // index. On failure nothing is queued and err_msg explains why.
            err_msg = "";
            string dest_f_name_tmp = System.IO.Path.Combine(this.tmp_cache_dir_base, System.IO.Path.GetFileName(source_f_path));
            if(!ixvobex.file_utils.safe_copy_file(source_f_path, dest_f_name_tmp, 1))
            {
                err_msg = "Ошибка копирования входного файла во временную папку.";
                return false;
            }
            this.in_files_list.Add(source_f_path);
            this.in_files_cache_list.Add(dest_f_name_tmp);
            return true;
        }

        protected static void gzip_pack(string f_in)
        {
            // Compresses through a sibling ".gz" file and then puts it in place of the input, so
            // the caller keeps the same path now holding gzip data, e.g. "a.xml" still named
            // "a.xml". A stale ".gz" is deleted first because FileMode.CreateNew fails on an
            // existing file.
            string gzip_pack_tmp = f_in + ".gz";
            if (System.IO.File.Exists(gzip_pack_tmp))
            {
                System.IO.File.Delete(gzip_pack_tmp);
            }
            try
            {
                // The whole file is read into memory before compressing, so memory use grows with
                // file size.
                byte[] buffer = System.IO.File.ReadAllBytes(f_in);

                using (FileStream fs = new FileStream(gzip_pack_tmp,
                        FileMode.CreateNew))
                {
                    using (GZipStream zipStream = new GZipStream(fs,
                        CompressionMode.Compress, false))
                    {

                        zipStream.Write(buffer, 0, buffer.Length);
                        zipStream.Flush();
                    }
                }

                //Теперь перемещаем временны файл на место исходного
                System.IO.File.Delete(f_in);
                // If the first move throws, it waits one second and retries the delete and the
                // move once; a second failure goes to the outer catch.
                bool move_ok = false;
                try
                {
                    System.IO.File.Move(gzip_pack_tmp, f_in);
                    move_ok = true;
                }
                catch (Exception)
                {
                    System.Threading.Thread.Sleep(1000);
                }
                if (!move_ok)
                {
                    System.IO.File.Delete(f_in);
                    System.IO.File.Move(gzip_pack_tmp, f_in);
                }
            }
            catch (Exception xx)
            {
                // Any error is rethrown as SystemException carrying only the original message
                // text.
                throw new System.SystemException("Ошибка сжатия файла GZIP:" + xx.Message);
            }
            finally
            {
                // The temporary ".gz" is removed here whether compression succeeded or failed.
                if (System.IO.File.Exists(gzip_pack_tmp))
                {
                    System.IO.File.Delete(gzip_pack_tmp);
                }
            }
        }
        protected string make_header_file_if_needed(
            List<string> source_files, DateTime otch_date, string st_reg_no,
            string kfb_file)
        {
            // Flow 1 gets no header; flow 3 uses the code "VBKClose", and every other flow,
            // including 2, uses "ПС и ВБК".
            if (this.flow_type.val == 1u)
            {
                return "";
            }
            string header_type_str = "ПС и ВБК";
            if (this.flow_type.val == 3u)
            {
                header_type_str = "VBKClose";
            }
            //Иницииализируем документ Заголовок для банка
            string headerFileName = System.IO.Path.Combine(tmp_cache_dir_base, "Заголовок.xml");
            // The header has a fixed name in the run folder, so each package overwrites the
            // previous one, and arch_next recognises this name to skip signing it. The XML is
            // written in code page 1251 and indented.
            System.Xml.XmlWriterSettings writerSettings = new System.Xml.XmlWriterSettings();
            writerSettings.Encoding = Encoding.GetEncoding(1251);
            writerSettings.CloseOutput = true;
            writerSettings.Indent = true;

            System.Xml.XmlWriter xw;

            xw = System.Xml.XmlWriter.Create(headerFileName, writerSettings);
            xw.WriteStartDocument();
            // Заголовок пэкета для обмена
            xw.WriteStartElement("Заголовок");
            xw.WriteStartElement("Сведения");
            xw.WriteAttributeString("Код", header_type_str);
            // Отправитель
            xw.WriteStartElement("Отправитель");
            xw.WriteAttributeString("Наименование", this.vbk_config.GetKoName());
            xw.WriteAttributeString("РегНомер", st_reg_no);
            xw.WriteEndElement();
            //
            xw.WriteStartElement("Данные");
            xw.WriteAttributeString("ОтчетнаяДата", otch_date.ToString(@"yyyy-MM-dd"));
            // The KFB report is listed only when one was produced, which make_kfb_file_if_needed
            // does only for flow 2.
            if(kfb_file != "")
            {
                xw.WriteStartElement("Отчет");
                xw.WriteAttributeString("Имя", System.IO.Path.GetFileName(kfb_file));
                xw.WriteEndElement();//Отчет
            }
            // Each source file is listed by file name only, in the order given.
            for(int i = 0; i < source_files.Count; i++)
            {
                xw.WriteStartElement("Файл");
                xw.WriteAttributeString("Имя", System.IO.Path.GetFileName(source_files[i]));
                xw.WriteEndElement();//Файл    
            }
            xw.WriteEndElement();//Данные
            xw.WriteEndElement();//Сведения
            xw.WriteEndElement();//Заголовок
            //
            xw.Flush();
            xw.Close();
            return headerFileName;
        }
        //Подготовка к отправке файла ОТЧЕТ КАРТОТЕКА ФОРМА "Б"
        protected string make_kfb_file_if_needed(List<string> source_files, DateTime otch_date,
            string st_ko_numb,
            string st_fil_nunb,
            out string st_reg_no)
        {
            // The register number uses the integer values, so leading zeros drop: "0123" with
            // filial "0000" gives "123", with "0005" gives "123/5"; an unparsable value counts as
            // 0. It is computed for every flow because the header needs it even when no KFB file
            // is written.
            st_reg_no = "";
            int fil_numb = 0;
            int ko_numb = 0;
            Int32.TryParse(st_fil_nunb, out fil_numb);
            Int32.TryParse(st_ko_numb, out ko_numb);//Проверка на целочисленность

            st_reg_no = ko_numb.ToString();
            string st_filno = fil_numb.ToString();
            if (st_filno != "0")
            {
                st_reg_no = st_reg_no + "/" + st_filno;
            }

            if (this.flow_type.val != 2u)
            {// Это только первоначальное формирование -> только в потоке 2
                return "";
            }
            //
            string protFileName = ko_numb.ToString() + "_" + fil_numb.ToString()
                + "_" + otch_date.ToString(@"yyyy-MM-dd") + ".KFB";
            // The name uses the unpadded numbers and the reporting date, e.g.
            // "123_5_<yyyy-MM-dd>.KFB"; the text is written in code page 866.
            string protFileNameFull = System.IO.Path.Combine(tmp_cache_dir_base, protFileName);
            System.IO.StreamWriter fs = new StreamWriter(protFileNameFull, false,
                Encoding.GetEncoding(866));
            //-------------------
            string st_mh_snum = st_ko_numb;
            string st_mh_fnum = st_fil_nunb;
            string st_mh_short_kob_name = this.vbk_config.GetKoName();
            string st_mh_form_name = "KFO";
            // The head office, passed as "0000", keeps "KFO"; any other filial string gives "F"
            // plus characters 1-2 of "KFO", that is "FFO". The check compares the padded string as
            // passed in, not the parsed number.
            if (st_mh_fnum != "0000")
            {
                st_mh_form_name = "F" + st_mh_form_name.Substring(1, 2);
            }
            // This fixed string is written both in the BEGIN_REPORT line and as EXE_DATE.
            string st_mh_prog_version = "26.07.2022";
            fs.WriteLine(@"BEGIN_REPORT " + st_mh_form_name + @" " + otch_date.ToString("dd.MM.yyyy") +
                " " + dt_now.ToString("dd.MM.yyyy") + " " + dt_now.ToString("HH:mm") +
                " " + st_mh_prog_version + " " + st_mh_snum + "/" + st_mh_fnum + " ''" + st_mh_short_kob_name + "''");
            fs.WriteLine(@"BEGIN_FORM REKW FULL");//Выводим бланк для карточки
            // Requisites block: bank name, BIK and the responsible persons come from vbk_config,
            // the other values are the fixed texts written here.
            fs.WriteLine("\"BNK_MNSNUM\",\"" + "" + "\"");
            fs.WriteLine("\"BNK_REGN\",\"" + (ko_numb).ToString() + "\"");
            fs.WriteLine("\"BNK_N\",\"" + "" + "\"");
            fs.WriteLine("\"BNK_FILN\",\"" + (fil_numb > 0 ? fil_numb.ToString() : "") + "\"");
            fs.WriteLine("\"BNK_BIK\",\"" + this.vbk_config.GetKoBik() + "\"");
            fs.WriteLine("\"BNK_NAME\",\"" + this.vbk_config.GetKoName() + "\"");
            fs.WriteLine("\"BNK_SNAME\",\"" + this.vbk_config.GetKoName() + "\"");
            fs.WriteLine("\"BNK_ADRJ\",\"Юридический адрес\"");
            fs.WriteLine("\"BNK_ADRF\",\"Почтовый адрес\"");
            fs.WriteLine("\"BNK_OKPO\",\"12345678\"");
            fs.WriteLine("\"BNK_SOATO\",\"45\"");
            fs.WriteLine("\"BNK_TYPE\",\"B\"");
            fs.WriteLine("\"BNK_STATE\",\"d\"");
            fs.WriteLine("\"BNK_RUKDLG\",\"" + this.vbk_config.rukDolgn() + "\"");
            fs.WriteLine("\"BNK_RUK_FIO\",\"" + this.vbk_config.rukFio() + "\"");
            fs.WriteLine("\"BNK_BUHDLG\",\"" + this.vbk_config.buhgDolgn() + "\"");
            fs.WriteLine("\"BNK_BUH_FIO\",\"" + this.vbk_config.buhgFio() + "\"");
            fs.WriteLine("\"REP_OI_DOLG\",\"" + this.vbk_config.ispDolgn() + "\"");
            fs.WriteLine("\"REP_OI_FIO\",\"" + this.vbk_config.ispFio() + "\"");
            fs.WriteLine("\"REP_OI_PHONE\",\"" + this.vbk_config.ispPhone() + "\"");
            fs.WriteLine("\"EXE_DATE\",\"" + st_mh_prog_version + "\"");
            fs.WriteLine(@"""EXE_VERS"",""1.63""");
            fs.WriteLine(@"END_FORM REKW 0");

            // Таблица отправленных файлов
            string st_form_name_tmp = "KFO_OP";
            fs.WriteLine(@"BEGIN_FORM " + st_form_name_tmp + " FULL");
            // One row per source file: 1-based number, lower-cased name, extension without the
            // dot, size in bytes and an empty last field. FileInfo.Length is read here, so each
            // listed file must still exist.
            for (int i = 0; i < source_files.Count; i++)
            {
                string st = "";
                st = st + "\"" + (i + 1).ToString() + "\",";
                st = st + "\"" + System.IO.Path.GetFileName(source_files[i]).ToLower() + "\",";
                st = st + "\"" + System.IO.Path.GetExtension(source_files[i]).ToLower().TrimStart('.') + "\",";
                st = st + "\"" + (new FileInfo(source_files[i])).Length + "\"" + ",\"\"";
                fs.WriteLine(st);
            }
            fs.WriteLine(@"END_FORM " + st_form_name_tmp + " 0");

            //
            List<string> data_lst = new List<string>();
            // DTMO and DTME both carry the reporting date; DTMF is dt_now, the moment the context
            // was created, so all packages of one run share it.
            data_lst.Add("\"OKUD\",\"PSVBK\"");
            data_lst.Add("\"OKATO\",\"45\"");
            data_lst.Add("\"OKPO\",\"12345678\"");
            data_lst.Add("\"RNKO\",\"" + st_reg_no + "\"");
            data_lst.Add("\"BIKKO\",\"" + this.vbk_config.GetKoBik() + "\"");
            data_lst.Add("\"DTMO\",\"" + otch_date.ToString(@"yyyyMMdd") + "\"");
            data_lst.Add("\"DTME\",\"" + otch_date.ToString(@"yyyyMMdd") + "\"");
            data_lst.Add("\"DTMF\",\"" + (this.dt_now).ToString(@"yyyyMMddHHmmss") + "\"");
            //
            st_form_name_tmp = "OED_FO";
            fs.WriteLine(@"BEGIN_FORM " + st_form_name_tmp + " FULL");
            for (int i = 0; i < data_lst.Count; i++)
            {
                fs.WriteLine(data_lst[i]);
            }
            fs.WriteLine(@"END_FORM " + st_form_name_tmp + " 0");
            //
            st_form_name_tmp = "KFO_PROT";
            // KFO_PROT is written as an empty form.
            fs.WriteLine(@"BEGIN_FORM " + st_form_name_tmp + " FULL");
            fs.WriteLine(@"END_FORM " + st_form_name_tmp + " 0");
            //
            fs.WriteLine(@"END_REPORT 0");
            fs.Close();
            return protFileNameFull;
        }

        protected bool make_out_zip_file(string source_file, string dest_file,
            out string err_msg)
        {
            // Packs one file into a ZIP holding a single entry named by the file name alone; any
            // error is returned as false with a message instead of being thrown.
            err_msg = "";
            try
            {
                //Create a stream for the file
                FileStream StreamWrite = new FileStream(dest_file, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read);

                //Open file to save FileStream instance into byte array buffer; Alloc memory for each files, and free
                byte[] dataByte = System.IO.File.ReadAllBytes(source_file);

                //Create a zip output stream
                ZipOutputStream ZipStream = new ZipOutputStream(StreamWrite);
                ZipEntry entry = new ZipEntry(System.IO.Path.GetFileName(source_file));
                ZipStream.PutNextEntry(entry);
                ZipStream.Write(dataByte, 0, dataByte.Length);
                ZipStream.CloseEntry();
                StreamWrite.Flush();
                ZipStream.Close();
            }
            catch (Exception xx)
            {
                err_msg = "Ошибка упакавки в zip: " + xx.Message;
                return false;
            }
            return true;
        }

        protected string get_transfer_arch_name(string ko_numb4, string fil_numb4,
            string st_guid, RCStrProcessor str_proc)
        {
            string arch_name_tr = "";

            // Flows 2 and 3 use "TRANSFER_" plus the GUID; flow 1 builds UKVBK_ with the padded
            // bank and filial numbers, dt_now as yyMMdd and a value from str_proc formatted "D3".
            if (this.flow_type.val != 1u)
            {
                arch_name_tr = "TRANSFER_"+ st_guid+".arj";
            }
            else
            {
                //UKVBK_[Ко]_[Филиал]_[Дата подготовки файла]_[НомерПотока].arj
                arch_name_tr = @"UKVBK_" + ko_numb4
                    + @"_" + fil_numb4
                    + @"_" + dt_now.ToString(@"yyMMdd")
                    + @"_" + str_proc.get_ird_val(1090, @"D3") + ".arj";
            }
            return arch_name_tr;
        }

        // Готовим очередной ПАКЕТ из накопленных файлов: подпись, сжатие, шифрование,
        // архивация, транспортный архив и отправка через VPBR Agent
        public bool arch_next(RCSignaContact sc_from, RCSignaContact sc_to,
            string ko_numb_4, string fil_numb_4,
            uint epvv_mode, out List<string> in_files_to_del,
            out CbVbk181ResultOpInfoBase res_info,
            DateTime otch_dt, RCStrProcessor str_proc)
        {
            // Pads with leading zeros to four characters, e.g. "123" becomes "0123"; longer values
            // are left unchanged.
            while(ko_numb_4.Length < 4)
            {
                ko_numb_4 = "0" + ko_numb_4;
            }
            while (fil_numb_4.Length < 4)
            {
                fil_numb_4 = "0" + fil_numb_4;
            }
            res_info = new CbVbk181ResultOpInfoBase();
            in_files_to_del = new List<string>();
            //
            //Выдергиваем все файлы за один раз, чтобы не возникало расхождений (заголовки, транспортные файл)
            List<string> in_files = new List<string>();
            // Takes every file queued since the previous call in one pass: in_files gets the
            // cached copies, in_files_to_del the matching originals.
            while (this.in_files_list_idx < this.in_files_cache_list.Count)
            {
                in_files.Add(this.in_files_cache_list[this.in_files_list_idx]);
                in_files_to_del.Add(this.in_files_list[this.in_files_list_idx]);
                this.in_files_list_idx++;
            }

            // Returns false with empty lists when nothing is pending, so a caller can loop until
            // false.
            if (in_files.Count == 0)
            {//Всё выгребли - пакет пуст
                return false;
            }
            res_info.set_proc_in_files(in_files_to_del);
            string st_reg_no = "";
            // The KFB report is made before the header because the header lists the KFB file name
            // and uses the register number it computes. Both are appended after the source files,
            // so they are packaged but never returned in in_files_to_del.
            string protFileName = make_kfb_file_if_needed(in_files, otch_dt, ko_numb_4, fil_numb_4,
                out st_reg_no);
            string headerFileName = make_header_file_if_needed(in_files, otch_dt,
                st_reg_no, protFileName);
            if (protFileName != "")
            {
                in_files.Add(protFileName);
            }
            if (headerFileName != "")
            {
                in_files.Add(headerFileName);
            }


            res_info.set_cached_in_files(in_files);
            // Every package gets a fresh numbered subfolder, so prepared files of different
            // packages cannot collide.
            get_new_es_cache_dir();

            //Получаем конфигурацию ЭП
            RCSignaConf s_conf_tmp = sc_to.get_s_conf_ptr();
            if (s_conf_tmp == null)
            {
                throw new System.SystemException("arch_tran_tmp - NULL pointer SC-conf");
            }
            string err_msg = "";
            //ОТПРАВИТЕЛЬ
            RCSignaContext sign_cntx = new RCSignaContext();
            // The signing context is built from the recipient contact's signature configuration
            // and closed in the finally block whether packaging succeeds or throws.
            sign_cntx.init_sign_local(s_conf_tmp, out err_msg);

            //СПИСОК подготовленных файлов для упаковки в архив
            List<string> in_files_tmp = new List<string>();
            string st_template_arch_file_name = "";
            string st_template_arch_file_fullname = "";
            string ex_err = "";
            string st_transfer_arch_file_fullname = "";
            string st_transfer_arch_file_name = "";
            RCRFoivExArchInfo info;
            EnRFoivCharterType charter_type;
            string st_f_arch_name;
            string st_f_arch_name_full;
            try
            {
                //Подготовка файлов в транспортной папке (временной) - ЭЦП+Архиваж
                for (int i = 0; i < in_files.Count; i++)
                {
                    string st_short_in_file_name = System.IO.Path.GetFileName(in_files[i]);
                    string prepared_src_file = System.IO.Path.Combine(this.tmp_cache_dir,
                        st_short_in_file_name);

                    // The header is copied unchanged; every other file is signed into the
                    // subfolder, gzipped in place, and then encrypted in place for sc_to, in that
                    // order.
                    if (st_short_in_file_name == @"Заголовок.xml")
                    {// ЗАГОЛОВОК не подписываем
                        System.IO.File.Copy(in_files[i], prepared_src_file);
                    }
                    else
                    {
                        sign_cntx.sign_file(out err_msg, in_files[i], prepared_src_file, s_conf_tmp,
                            false);//ПОДПИСЫВАЕМ ВХОДНОЙ ФАЙЛ ОДНОЙ ЭП
                        gzip_pack(prepared_src_file); //СЖИМАЕМ ФАЙЛ ПЕРЕД ШИФРОВАНИЕМ

                        sign_cntx.encrypt_file(out err_msg, prepared_src_file, prepared_src_file, sc_to);
                    }
                    in_files_tmp.Add(prepared_src_file);
                }
                //Готовим имя транспортного пакета

                st_transfer_arch_file_name = get_transfer_arch_name(ko_numb_4, fil_numb_4, ixvobex.base_utils.create_file_guid(),
                    str_proc);
                st_transfer_arch_file_fullname = System.IO.Path.Combine(this.tmp_cache_dir, st_transfer_arch_file_name);

                // All prepared files go into one ARJ archive in the subfolder, which is then
                // signed in place.
                if (!ixvobex.CRMyArj.ArjFiles(in_files_tmp,
                        st_transfer_arch_file_fullname,
                        out ex_err,
                        0))
                {
                    throw new System.SystemException(@"Ошибка архивации файлов!");
                }

                sign_cntx.sign_file(out err_msg, st_transfer_arch_file_fullname,
                    st_transfer_arch_file_fullname,
                    s_conf_tmp, false);//только одной ЭП
            }
            finally
            {
                sign_cntx.close_all();
                sign_cntx = null;
            }
            res_info.set_cached_arch_file(st_transfer_arch_file_fullname);

            //Делаем ШАБЛОННЫЙ ВАРИАНТ ИМЕНИ АРХИВА - ЭП и шифрование в ТР УЖЕ ПОСТРОЕНО
            charter_type = null;
            // Flow 1 gets charter "yz", flows 2 and 3 get "tr"; any other value leaves
            // charter_type null.
            if (this.flow_type.val == 1u)
            {
                charter_type = new EnRFoivCharterType("yz");
            }
            if (this.flow_type.val == 2u
                || this.flow_type.val == 3u)
            {
                charter_type = new EnRFoivCharterType("tr");
            }

            st_template_arch_file_name = RCRFoivFactory.make_new_tr_arch_name(charter_type,
                ko_numb_4, fil_numb_4);
            st_template_arch_file_fullname = System.IO.Path.Combine(this.tmp_cache_dir, st_template_arch_file_name);

            // The signed ARJ archive is wrapped in a ZIP that carries the template name.
            if (!make_out_zip_file(st_transfer_arch_file_fullname, st_template_arch_file_fullname,
                    out ex_err))
            {
                throw new System.SystemException("Ошибка создания zip-файла!");
            }

            // file_numb counts source files plus the KFB report and the header, e.g. 3 sources
            // give 5 in flow 2, 4 in flow 3 and 3 in flow 1.
            info = new RCRFoivExArchInfo();
            info.chapter_type = charter_type;
            info.enclosed_arch_fname = st_transfer_arch_file_name;
            info.internal_size = (new FileInfo(st_transfer_arch_file_fullname)).Length;
            info.file_numb = in_files.Count();

            // epvv_mode 2 marks the package as a test.
            if (epvv_mode == 2u)
            {
                info.is_test = true;
            }
            //На случай повторной съемки комплекта передач в случае ошибки
            st_f_arch_name = System.IO.Path.Combine(this.tmp_cache_dir_base, st_template_arch_file_name);
            // File.Copy without overwrite throws if a file of the same name is already in the run
            // folder.
            File.Copy(st_template_arch_file_fullname, st_f_arch_name);
            res_info.set_cached_tran_file(this.flow_type, st_f_arch_name);
            st_f_arch_name_full = "";
            //Формируем транспортный слой >вход - шаблонное название->отправка по VPBR
            if (
                    !RCRFoivFactory.send_rfoiv_vpbr(this.db_conn, st_template_arch_file_fullname,
                    info, ko_numb_4, fil_numb_4, epvv_mode, out st_f_arch_name_full)
                )
            {
                throw new System.SystemException("Ошибка формирования транспортного архива для VPBR Agent: " + st_f_arch_name_full);
            }
            // Only when sending succeeds is the returned path recorded and res_info added to
            // results_list; every earlier failure throws, so send_notifyes reports only packages
            // that were handed over.
            res_info.set_epvv_mini_report(st_f_arch_name_full);
            this.results_list.Add(res_info);
            return true;
        }
        
        public void send_notifyes()
        {
            // Notifier settings are read on each call; nothing is sent when the notifier is off or
            // no package was built.
            RCSmtpNoterConfig noter_cnfg = new RCLocalDbConfig(this.db_conn).get_current_smtp_noter_config();
            if (!noter_cnfg.noter_on)
            {
                return;
            }
            if (this.results_list.Count > 0)
            {
                for(int i = 0; i < this.notifyes_out_info.Count; i++)
                {
                    notifyes_out_info[i].send_on_out_archs_sended(noter_cnfg, this.results_list, this.flow_type);
                }
            }
        }
        
    }

    // Класс хранения параметров каждого документа обработки
    class CbDocEvtParams
    {

        /// <summary>
        /// Holds the paths and sizes of one document and formats them for messages; -1 in sizes,
        /// counts and positions means the value is unknown.
        /// </summary>
        protected EDocIOType io_type;
        protected string full_source_doc_path = "";
        protected string full_end_doc_path = "";
        protected string full_conv_doc_path = "";
        protected string full_conv_doc_path_transport = "";
        protected long doc_file_size_bts = -1;
        protected long conv_file_size_bts = -1;
        protected int operations;//Операции преобразования (в БАНК - добавляется VRB)
        public TimeSpan all_conv_time_elapsed = TimeSpan.MinValue;
        public int all_input_count = -1;
        public int input_file_position = -1;
        public int conv_file_capacity = -1;

        public CbDocEvtParams(string _full_source_doc_path, string _full_end_doc_path,
           string _full_conv_doc_path, EDocIOType _io_type, long _conv_size = -1, int _opers = 0,
            int input_pos = -1, int all_input = -1, bool dont_read_sizes = false)
        {
            this.full_conv_doc_path = _full_conv_doc_path;
            this.full_source_doc_path = _full_source_doc_path;
            this.full_end_doc_path = _full_end_doc_path;
            this.io_type = _io_type;

            // The size is read only when not suppressed and the relevant path contains a backslash
            // after its first character: the source path for outgoing documents, the end path for
            // incoming ones.
            if (_io_type == EDocIOType.DOC_OUT && _full_source_doc_path.IndexOf(@"\") > 0 && !dont_read_sizes)
            {
                this.doc_file_size_bts = ixvobex.file_utils.get_file_size(_full_source_doc_path);
            }
            else if (_io_type == EDocIOType.DOC_IN && _full_end_doc_path.IndexOf(@"\") > 0 && !dont_read_sizes)
            {
                this.doc_file_size_bts = ixvobex.file_utils.get_file_size(_full_end_doc_path);
            }

            // A zero size is stored as -1, so the formatting methods leave it out.
            if (this.doc_file_size_bts == 0) this.doc_file_size_bts = -1;
            this.conv_file_size_bts = _conv_size;

            this.operations = _opers;

            this.all_input_count = all_input;
            this.input_file_position = input_pos;
        }

        public void set_conv_size_bts(long _new_conv_size)
        {
            this.conv_file_size_bts = _new_conv_size;
        }

        public void set_all_conv_time_span(TimeSpan _span)
        {
            this.all_conv_time_elapsed = _span;
        }

        public string get_short_conv_file(bool add_size = false)
        {
            string st_ret = "<нет данных>";
            // With both paths set the result is "transport/conv"; a capacity is added in square
            // brackets, and the size in KB is rounded down with a minimum of 1, so 500 bytes give
            // "[1кб]" and 5000 give "[4кб]". With both paths empty "<нет данных>" is returned.
            if (this.full_conv_doc_path != "" || this.full_conv_doc_path_transport != "")
            {
                if (this.full_conv_doc_path != "" && this.full_conv_doc_path_transport != "")
                {
                    st_ret = System.IO.Path.GetFileName(this.full_conv_doc_path_transport) + "/" +
                        System.IO.Path.GetFileName(this.full_conv_doc_path);
                }
                else if (this.full_conv_doc_path != "")
                {
                    st_ret = System.IO.Path.GetFileName(this.full_conv_doc_path);
                }
                else if (this.full_conv_doc_path_transport != "")
                {
                    st_ret = System.IO.Path.GetFileName(this.full_conv_doc_path_transport);
                }

                //
                if (this.conv_file_capacity > -1)
                {
                    st_ret = st_ret + "[";
                    st_ret = st_ret + this.conv_file_capacity.ToString();
                    st_ret = st_ret + "]";
                }

                //
                if (this.conv_file_size_bts > -1 & add_size == true)
                {
                    long kbs = this.conv_file_size_bts / 1024;
                    if (kbs < 1)
                    {
                        kbs = 1;
                    }
                    st_ret = st_ret + " [" + kbs.ToString() + "кб]";
                }
            }
            return st_ret;
        }

        public EDocIOType get_io_type()
        {
            return this.io_type;
        }
        public string get_doc_short_path(bool add_size = false, bool add_oper = false)
        {
            string st_ret = "";
            // Incoming documents are shown by their end path, all others by their source path.
            if (this.io_type == EDocIOType.DOC_IN)
            {
                st_ret = System.IO.Path.GetFileName(this.full_end_doc_path);
            }
            else
            {
                st_ret = System.IO.Path.GetFileName(this.full_source_doc_path);
            }
            // The same KB rounding as in get_short_conv_file, applied only when a name was found.
            if (this.doc_file_size_bts > -1 & add_size == true
                && st_ret != "")
            {
                long kbs = this.doc_file_size_bts / 1024;
                if (kbs < 1)
                {
                    kbs = 1;
                }
                st_ret = st_ret + " [" + kbs.ToString() + "кб]";
            }

            // With add_oper and a non-negative operations value a space is appended, followed by "
            // (->*.VRB)" when operations is nonzero.
            if (add_oper == true && this.operations > -1)
            {
                st_ret = st_ret + " ";
                if (this.operations != 0)
                {
                    st_ret = st_ret + " (->*.VRB)";
                }
            }

            return st_ret;
        }

        public string get_doc_full_path(bool add_size = false, bool add_oper = false)
        {
            string st_ret = "";
            // Same choice of path as get_doc_short_path, but the full path is kept.
            if (this.io_type == EDocIOType.DOC_IN)
            {
                st_ret = this.full_end_doc_path;
            }
            else
            {
                st_ret = this.full_source_doc_path;
            }
            if (this.doc_file_size_bts > -1 & add_size == true
                && st_ret != "")
            {
                long kbs = this.doc_file_size_bts / 1024;
                if (kbs < 1)
                {
                    kbs = 1;
                }
                st_ret = st_ret + " [" + kbs.ToString() + "кб]";
            }

            // With add_oper and a non-negative operations value two spaces are appended, then "
            // (->*.VRB)" when operations is nonzero.
            if (add_oper == true && this.operations > -1)
            {
                st_ret = st_ret + " ";
                if (add_oper == true && this.operations > -1)
                {
                    st_ret = st_ret + " ";
                    if (this.operations != 0)
                    {
                        st_ret = st_ret + " (->*.VRB)";
                    }
                }
            }

            return st_ret;
        }

        public void set_transp_conv_path(string _st)
        {
            this.full_conv_doc_path_transport = _st;
        }
    }


    // Класс для записи в БД описания файла
    public class DeltaArchElem
    {
        /// <summary>
        /// Row key in s_tmp_delta_arch_foiv_in used by both database methods.
        /// </summary>
        public long arch_file_id = 0;
        public DateTime dt_create = DateTime.MinValue;
        public string arch_cache_path = "";
        public string arch_short_f_name = "";
        public List<string> es_files_pathes = new List<string>();
        public List<string> es_files_short_names = new List<string>();
        public List<long> es_files_ids = new List<long>();
        public int num_elems_de_juro = 0;//По факту в arch_cache_path (чтобы не доставать)


        //Пометка архива arch_file_id как отсутствующего
        //(установка err_flag_arch_missing, err_flag_es_missing)
        public void set_error_missing_flags(ixvobex.PsDb db_conn)
        {
            // dt_warning is set to two hours before now; the row is selected by arch_file_id,
            // which is concatenated into the SQL text.
            DateTime temp_dt = DateTime.Now.AddHours(-2);
            db_conn.do_command_query(@"UPDATE s_tmp_delta_arch_foiv_in "
                + @"SET err_flag_arch_missing=true, err_flag_es_missing=true, "
                + @"dt_warning=" + ixvobex.sql_utils.DateTime_ToSqlDateTimeStr(temp_dt, true)
                + @" WHERE arch_file_id=" + this.arch_file_id.ToString(), true, true);
        }

        //Удалить из БД запись об архиве, при условии что он не помечен как ошибочный
        public void delete_entry_form_db(ixvobex.PsDb db_conn)
        {
            // Rows already flagged with err_flag_arch_missing are kept, so deleting after
            // set_error_missing_flags removes nothing.
            db_conn.do_command_query(@"DELETE FROM s_tmp_delta_arch_foiv_in "
            + @"WHERE arch_file_id=" + this.arch_file_id.ToString()
            + @" AND NOT err_flag_arch_missing", true, true);
        }
    }
}
