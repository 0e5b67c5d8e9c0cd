using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Xml.Schema;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.Zip;
using System.Linq;
using Npgsql;
using System.Globalization;
using EsodHttpClient;
using System.Security.Cryptography.Xml;

namespace ixvobex  
{
    //формирует двоичные документы куда включает его с сопроводительными документами
    //для отправки.
    // умеет возвращать BD2-блоки для записи в БД, если исходные файлы лежат в БД
    public class RCXmlOutDocument
    {
        static public String xml_tmp_dir = "";
        protected RCWorkContext context;
        // Удаляет временные файлы процедуры сопровождения
        // при нормальном завершении.
        public static void clear_temp_files()
        {
            //если не инициализирована процедура

            if (xml_tmp_dir == "")
                return;

            //маска для удаления временных файлов
            String mask = "_r_coll_tmp_*.xml";

            try
            {
                // GetFiles already returns full paths, so Path.Combine returns f unchanged. Any
                // failure stops the cleanup without an error, and the remaining files are left in
                // place.
                foreach (string f in Directory.GetFiles(xml_tmp_dir, mask, SearchOption.TopDirectoryOnly))
                {
                    File.Delete(Path.Combine(xml_tmp_dir, f));
                }
            }
            catch (SystemException ex)
            {
                return;
            }
            catch (Exception ex)
            {
                return;
            }
        }

        //инициализация папок для обработчика XML
        // без проигнорированный ОШИБОК(для поверхностного использования
        // для действий, не связанных с архивацией
        public static void init_dirs_lite(String _exe_dir)
        {
            // This sets xml_tmp_dir even if creating the folder then fails, so the constructor
            // check still passes afterwards.
            xml_tmp_dir = _exe_dir + "\\xml_temp_out";
            try 
	        {	        
                if (!Directory.Exists(xml_tmp_dir))
                {
                    // создаем, если нету
                    Directory.CreateDirectory(xml_tmp_dir);
                }
	        }
	        catch (Exception ex)
	        {
                return ;
	        }
        }

        //инициализация папок для обработчика XML
        // в случае ошибок генерирует исключения
        // возвращает true, если папка есть или создана
        public static bool init_dirs(String _exe_dir)
        {
            bool inserv = false;

            xml_tmp_dir = _exe_dir + "\\xml_temp_out";
            try 
	        {	        
                if (!Directory.Exists(xml_tmp_dir))
                {
                    // создаем, если нету
                    Directory.CreateDirectory(xml_tmp_dir);
                }
                inserv = true;
	        }
	        catch (Exception ex)
	        {
                throw new RexBaseException("Не могу создать временную папку для процедур обр. XML", ex.Message, true, false);
	        }
            return inserv;
             
        }

        // имена исходных файлов
        List<String> source_files = new List<String>();
        // имена временных файлов
        List<String> source_temp_files = new List<String>();

        //источник для ДБ1- блоков или DB2-блоков, которые будут записаны в БД
        List<MpsoDataBlock> data_blocks = new List<MpsoDataBlock>();
        // источник для ДБ2-блоков которые будут записаны в БД (но могут быть нулл)
        public List<RCXmlOutDbReq> db_blocks = new List<RCXmlOutDbReq>(); // public !!! 
        // вложения по ЗК-123
        protected List<RepAttachment> rep_attachments = new List<RepAttachment>();
        // выходной файл с результатом
        public List<String> result_files = new List<String>();
        //выходные файлы имеют фиксированное время (совпадающее с подписаными)
        public List<DateTime> result_file_times = new List<DateTime>();
        // Гуиды ответов (пока не используются, нужны для записи в БД для ТК)
        public List<String>  result_guids = new List<String>();
        // Гуиды запроша берем из документов
        public List<String> tk_req = new List<String>();
        // общая дата всех результатов (одинаковая)
        public List<DateTime> result_reference_dates = new List<DateTime>();

        //конструктор
        public RCXmlOutDocument(RCWorkContext _context)
        {
            // xml_tmp_dir must be set first by init_dirs or init_dirs_lite. All temporary copies
            // and containers are written there.
            if (RCXmlOutDocument.xml_tmp_dir == "")
            {
                throw new SystemException("RCXmlOutDocument- путь временной папки не инициализирован!");
            }
            // сохраняем пока
            this.context = _context;
        }

        // список атт-файлов
        public void get_atts_files(List<String> atts, bool get_source = false)
        {
            for (int i = 0; i < rep_attachments.Count; i++)
            {
                //перепесывает  вложения в конечный список
                if (get_source)
                    atts.Add(rep_attachments[i].orig_FileName);
                else
                    atts.Add(rep_attachments[i].FileName);
            }
            // готово
        }




        // в случае обнаружении вложений, проверяет их наличие в одной папке
        // и возвращает список найденных
        protected static void read_attachments_if_exists(String f_name, List<RepAttachment> rp_atts, String source_dir = null )
        {
            // если исходные файлы пришли в архиве, глгоголь вложения должны быть в той же папке
            String glogol_file_dir = Path.GetDirectoryName(f_name);
            if ( source_dir != null  )
                glogol_file_dir = source_dir;

            using (XmlReader xr = XmlReader.Create(f_name))
            {
                while (xr.Read())
                {
                    if (xr.NodeType == XmlNodeType.Element)
                    {
                        if (String.Compare(xr.Name, "ИнфФайл", StringComparison.InvariantCulture) == 0)
                        {
                            // надо иметь в виду, что возможно указанием пути, поэтому берем только
                            // имя для интересующего нас файла

                            String fnm = xr.GetAttribute("ИмяФайла");
                            if (String.IsNullOrEmpty(fnm) == true)
                            {
                                throw new SystemException("Атрибут 'ИмяФайла' не заполнен.");
                            }

                            long filesize = 0;
                            // NumberStyles.None accepts plain digits only, so signs, spaces and
                            // separators make the size attribute invalid. A value of 0 is allowed
                            // and must equal the real file length.
                            if (long.TryParse(xr.GetAttribute("КолБайт"), System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture,
                                out filesize) == false)
                            {
                                throw new SystemException("Невозможно прочитать атрибут 'КолБайт'.");
                            }
                            // Path.Combine returns fnm unchanged when fnm is rooted. is_inside_dir
                            // then rejects any absolute path or ".." path that leaves the report
                            // folder.
                            String full_att = Path.Combine(glogol_file_dir, fnm);

                            // вложение должно находиться в папке исходного отчета
                            if (!is_inside_dir(glogol_file_dir, full_att))
                            {
                                throw new SystemException("файл вложения для ОЭС '" + fnm + "' находится вне папки отчета!");
                            }

                            // проверка наличия файла вложения
                            if (!base_utils.waitable_file_exists(full_att))
                            {
                                throw new SystemException("файл вложения для ОЭС '" + fnm + "' не найден!");
                            }

                            // проверка совпадения размера файла
                            FileInfo fien = new FileInfo(full_att);

                            if (fien.Length != filesize)
                            {
                                throw new SystemException("Реальный размер прикрепленного файла -'"
                                    + fnm + "' не равен " + filesize.ToString()
                                    );
                            }

                            // копируем в темповый каталог
                            String full_att_temp = Path.Combine(xml_tmp_dir, Path.GetFileName(fnm));
                            // в ТК вложение идет под одним именем: другой файл с тем же именем затер бы копию
                            if (rp_atts.Exists(a => String.Equals(a.FileName, full_att_temp, StringComparison.OrdinalIgnoreCase)
                                && !String.Equals(Path.GetFullPath(a.orig_FileName), Path.GetFullPath(full_att), StringComparison.OrdinalIgnoreCase)))
                            {
                                throw new SystemException("файлы вложений для ОЭС с одним именем '" + Path.GetFileName(fnm) + "' находятся в разных папках!");
                            }
                            File.Copy(full_att, full_att_temp, true);
                            // добавляем в список найденных
                            rp_atts.Add(new RepAttachment(full_att_temp, filesize, full_att));
                        }

                    } //if (xr.NodeType == XmlNodeType.Element)
                    // можно проверять прочие узлы
                } //ЧТЕНИЕ 
            }// чтение

        }

        // проверяет, что путь находится внутри указанной папки
        private static bool is_inside_dir(String base_dir, String full_path)
        {
            String base_full = Path.GetFullPath(String.IsNullOrEmpty(base_dir) ? "." : base_dir);
            // The trailing separator stops a sibling folder with the same prefix from matching.
            // For example, C:\rep2\a.pdf does not match base C:\rep\. The comparison ignores case,
            // as Windows paths do.
            if (!base_full.EndsWith(Path.DirectorySeparatorChar.ToString()))
                base_full += Path.DirectorySeparatorChar;
            return Path.GetFullPath(full_path).StartsWith(base_full, StringComparison.OrdinalIgnoreCase);
        }



        // убирает вложения, добавленные начиная с позиции start, и их временные копии
        private void drop_attachments_from(int start)
        {
            for (int i = rep_attachments.Count - 1; i >= start; i--)
            {
                String fn = rep_attachments[i].FileName;
                rep_attachments.RemoveAt(i);
                if (!rep_attachments.Exists(a => a.FileName == fn))
                    File.Delete(fn);
            }
        }

        //добавляет исходный документ, заранее проверив его, вложения подбирает в каталоге исходном
        public bool add_source_doc(String full_path_source_doc, out String err_msg, out String _out_kod_form, //вытаскиваем для ТФОМС-44
            PsDb db, bool att_flag)
        {
             
            err_msg = "";
            bool rc = false;
            String tempPath = "";
            _out_kod_form = "";
            int att_start = rep_attachments.Count;


            try
            {
                //создаем временный файл
                tempPath = Path.Combine(xml_tmp_dir, Path.GetFileName(full_path_source_doc));
                // копируем
                File.Copy(full_path_source_doc, tempPath, true);
                // создаем блок данных. также делаем полную проверку файла
                MpsoDataBlock md = new MpsoDataBlock(tempPath, true);

                // Attachments are looked up next to the original report, not the temporary copy,
                // because only the report file itself has been copied so far.
                read_attachments_if_exists(tempPath, this.rep_attachments, Path.GetDirectoryName(full_path_source_doc)); //создаем список найденных вложений

                // When att_flag is set, a report with no ИнфФайл entries is rejected.
                // rep_attachments is shared by every added report, so an earlier report's
                // attachments also satisfy this check.
                if (att_flag == true && rep_attachments.Count == 0)
                    throw new SystemException("Ошибка поиска вложений для файла-отчета!");

                //проверка совпадения GUID-ов
                // делается проверка кодов, чтобы не загружать файл дважды
                if (md.ex_file_guid != "")
                {
                    //Ну и что?? вот тут то и должна быть проверка на уже имеющийся GUID в БД.
                    String tmp_s = "";
                    NpgsqlDataReader rp = null;
                    // The GUID is embedded in SQL text, and doubling the single quotes keeps it
                    // inside the string literal.
                    String safe_file_guid = (md.ex_file_guid ?? "").Replace("'", "''");
                    String select_file_guid_grps = "SELECT (dt_create ::date)::character varying AS st_dt , f_short_name, str_doc_req" +
                    "   FROM s_files where file_guid = '" + safe_file_guid + "' AND io_type = " + ((int)(EDocIOType.DOC_OUT)).ToString();

                    db.do_exec_query(select_file_guid_grps, out rp, true, true);

                    while (rp.Read())
                    {
                        if (tmp_s != "")
                            tmp_s += "    ";

                        if (rp["st_dt"] != DBNull.Value)
                            tmp_s += rp["st_dt"] as String;

                        tmp_s += " ";
                        if (rp["str_doc_req"] != DBNull.Value)
                            tmp_s += rp["str_doc_req"] as String;

                        tmp_s += " ";
                        if (rp["f_short_name"] != DBNull.Value)
                            tmp_s += rp["f_short_name"] as String;

                        tmp_s += " ";

                    }
                    rp.Close();
                    // проверка ответов
                    long cnt1 = 0;
                    // The transport-container table is queried only when s_files has no match, so
                    // cnt1 stays 0 whenever tmp_s is non-empty. The error message chooses its
                    // wording on that basis.
                    if (tmp_s == "")
                    {
                        String tk_file_guid_grps =
                            "SELECT COUNT(*) AS c1  FROM s_tr_files where file_guid = '" + safe_file_guid +
                            "' AND io_type = " + ((int)(EDocIOType.DOC_OUT)).ToString();

                        cnt1 = db.do_scalar_query(tk_file_guid_grps, true, true);
                    }


                    if (tmp_s != "" || cnt1 > 0)
                    {
                        if (cnt1 > 0)
                            err_msg = "В файле отчета " + Path.GetFileName(full_path_source_doc)
                                + " обнаружен ИдОЭС=" + md.ex_file_guid + ", который уже есть в БД для другого"
                                + " ранее сформированного ТК."
                                ;
                        else
                            err_msg = "В файле отчета " + Path.GetFileName(full_path_source_doc)
                                + " обнаружен ИдОЭС=" + md.ex_file_guid + ", который уже есть в БД для другого документа. "
                                + "Реквизиты более раннего документа в БД:"
                                ;
                        err_msg += tmp_s;


                        // The rejection returns before the report is added to the lists. The
                        // temporary copies of the report and its attachments are removed, and the
                        // attachments are taken out of rep_attachments.
                        drop_attachments_from(att_start);
                        File.Delete(tempPath);
                        return false;
                    }

                }

                // создаем БД-2 блок
                RCXmlOutDbReq xor = new RCXmlOutDbReq();
                xor.body_long = File.ReadAllText(tempPath, Encoding.Default);
                xor.long_f_name = full_path_source_doc;
                xor.short_f_name = Path.GetFileName(full_path_source_doc);
                xor.dt_doc_date = DateTime.UtcNow;
                //объек базы
                xor.doc_type = EDocType.DOC_TYPE_KLICO_XML_REP;
                // записываем файл в DB-блок
                xor.file_guid = md.ex_file_guid;
                // фомрируем код формы и код периода из реквизитов в документе
                xor.key_okud = md.ex_form_okud;
                xor.key_date = md.ex_otch_data;
                xor.st_period = md.ex_period;
                _out_kod_form = xor.key_okud;
                md.p_collector_db_req = xor;
                xor.get_dt_key_date(); // переместился в S_KLICO


                // rc is set before the lists are updated. An exception from this point on still
                // resets it in the catch block.
                rc = true; // до сюда можно считать запись обработанной

                // сохраняем использованный файл - искходный и
                // временный
                this.source_files.Add(full_path_source_doc);
                this.source_temp_files.Add(tempPath);

                //заносим блок данных для ТК
                //ДБ1
                this.data_blocks.Add(md);

                // заносим ДВ2-блок для записи в БД
                db_blocks.Add(xor);
            }
            //Перехват ошибок
            catch (SystemException ex)
            {
                // Only SystemException is caught here, and this catch deletes the temporary report
                // copy. Attachments that were already read for this report are removed as well.
                err_msg = ex.Message;
                rc = false;
                //Удаляет файл с временной директории
                File.Delete(tempPath);
                drop_attachments_from(att_start);
            }

            // возвращаем признак записи
            return rc;
        }





        //экспортирует файл (или группу файлов) с расширением TK!
        // и при этом к этим файлам добавляются вложения, если они есть
        // Файлы с вложениями не являются эталоном ЭОС 
        // Файлов с той же архитектурой, но с другим уникальным кодом - масса
        // если файл большой, генерирует несколько файлов
        // tk_out_dir - путь файла, где надо создать файл. Его имя -задающееся
        // из прочих настроек
        // при работе он сначала генерирует все в TEMP-файлы, а потом переносит
        // в нужную директорию
        // может создавать несколько 
        // должен возвращать количество созданных файлов
        // результирурующие данные по ТК сохраняются в массивах класса
        public int export_tk_doc(String tk_out_dir, String from_tk, String to_tk,
            RCWerbaContact c_from, RCWerbaContact c_to,
            Boolean new_naming)
        {
            // генерятся данные для подписания файла
            // важно - эти данные НЕ используются на уровне ТК(они нужны для создания
            // временных имен файлов и т.д)
            String serv_inter_ref_id = Guid.NewGuid().ToString();
            DateTime kodin_data = DateTime.Now;

            // This retries every 500 ms until MpsoTk.CheckDtString accepts the formatted time. The
            // same timestamp then names the container and is recorded for each result file.
            while (!MpsoTk.CheckDtString(base_utils.DateTimeToStrDis(kodin_data)))
            {
                Thread.Sleep(500);
                kodin_data = DateTime.Now;
            }

            //создаем ТК файл (код источника и прочие реквизиты не нужно заполнять - так как они будут
            // переопределены ниже)

            MpsoTk tk_document = new MpsoTk(from_tk, to_tk, base_utils.DateTimeToStrDis(kodin_data), serv_inter_ref_id, "МПСО");
            // на входе контейнер файлов подается в MpsoTk - причем -может быть законтейнерен с доп проверкой

            for (int i = 0; i < data_blocks.Count; i++)
            {
                tk_document.InsertDataBlockEx(data_blocks[i]);
            }

            String use_temp_dir = xml_tmp_dir;

            String tk_file_pattern = "";
            if (new_naming)
                tk_file_pattern = tk_document.getTkFileName2();
            else
                tk_file_pattern = tk_document.getTkFileName();

            String full_tk_out_pattern = Path.Combine(use_temp_dir, tk_file_pattern);


            // сразу удаляем - если не выдадутся сформированные файлы - то дальше будут проблемы
            File.Delete(full_tk_out_pattern);

            // 
            int res_file_count = 0;
            // формируем и сохраняем 
            List<String> fnames = new List<String>();
            tk_document.SaveToFile(full_tk_out_pattern, c_from, c_to, fnames, this.result_file_times, this.tk_req, new_naming);
            // если данные записываются в БД, имена файлов-
            // копируем файлы с временной папки на место, указынное пользователем
            for (int i = 0; i < fnames.Count; i++)
            {
                // Only the file name of each generated part is kept. It goes into the folder that
                // file_utils.get_directory_name derives from tk_out_dir, and existing files are
                // overwritten.
                String out_tk_file = Path.Combine(file_utils.get_directory_name(tk_out_dir), Path.GetFileName(fnames[i]));
                File.Copy(fnames[i], out_tk_file, true);

                //заносим имя файла в реузлтат
                result_files.Add(out_tk_file);
                //заносим гуид в реузлтат
                result_guids.Add(serv_inter_ref_id);
                // заносим время подписания
                this.result_reference_dates.Add(kodin_data);

                res_file_count++;
            }

            return res_file_count;



        }




        //экспортирует файл (или группу файлов) с расширением TK!
        // и при этом к этим файлам добавляются вложения, если они есть
        // Файлы с вложениями не являются эталоном ЭОС 
        // Файлов с той же архитектурой, но с другим уникальным кодом - масса
        // если файл большой, генерирует несколько файлов
        // tk_out_dir - путь файла, где надо создать файл. Его имя -задающееся
        // из прочих настроек
        // при работе он сначала генерирует все в TEMP-файлы, а потом переносит
        // в нужную директорию
        // может создавать несколько 
        // должен возвращать количество созданных файлов
        // результирурующие данные по ТК сохраняются в массивах класса
        public int export_tk_doc_sign(String tk_out_dir, String from_tk, String to_tk,
            RCSignaContact c_to,
            Boolean new_naming)
        {
            // альтернативный способ экспорта
            if (TrGlobal.MpsoAlternative)
                return export_tk_doc_mpso(tk_out_dir, from_tk, to_tk, c_to);


            //подписытваемый файл
            String to_sign_fname = "";

            // генерятся данные для подписания файла
            // важно - эти данные НЕ используются на уровне ТК(они нужны для создания
            // временных имен файлов и т.д)
            // нужны для получения подписи
            String serv_inter_ref_id = Guid.NewGuid().ToString();
            DateTime kodin_data = DateTime.Now;

            while (!MpsoTk.CheckDtString(base_utils.DateTimeToStrDis(kodin_data)))
            {
                Thread.Sleep(500);
                kodin_data = DateTime.Now;
            }

            //создаем ТК файл (код источника и прочие реквизиты не нужно заполнять - так как они будут
            // переопределены ниже)

            MpsoTk tk_document = new MpsoTk(from_tk, to_tk, kodin_data.ToString("s"), serv_inter_ref_id, "МПСО");
            // на входе контейнер файлов подается в MpsoTk - причем -может быть законтейнерен с доп проверкой

            for (int i = 0; i < data_blocks.Count; i++)
            {
                tk_document.InsertDataBlockEx(data_blocks[i]);
            }

            String use_temp_dir = xml_tmp_dir;

            to_sign_fname = Path.Combine(use_temp_dir, new_naming
                ? tk_document.getTkFileName2()
                : tk_document.getTkFileName()
            );


            // сразу удаляем - если не выдадутся сформированные файлы - то дальше будут проблемы
            File.Delete(to_sign_fname);

            // 
            int res_file_count = 0;
            // формируем и сохраняем 
            List<String> fnames = new List<String>();
            tk_document.SaveToFileSign(to_sign_fname, c_to, fnames, this.result_file_times, this.tk_req, new_naming);
            // если данные записываются в БД, имена файлов-
            // копируем файлы с временной папки на место, указынное пользователем
            for (int i = 0; i < fnames.Count; i++)
            {
                String out_tk_file = Path.Combine(file_utils.get_directory_name(tk_out_dir), Path.GetFileName(fnames[i]));
                File.Copy(fnames[i], out_tk_file, true);

                //заносим имя файла в реузлтат
                result_files.Add(out_tk_file);
                //заносим гуид в реузлтат
                result_guids.Add(serv_inter_ref_id);
                // заносим время подписания
                this.result_reference_dates.Add(kodin_data);

                res_file_count++;
            }

            return res_file_count;
        }


        public int export_tk_doc_mpso(String tk_out_dir, String from_tk, String to_tk,
            RCSignaContact c_to)
        {
            // генерятся данные для подписания файла
            // важно - эти данные НЕ используются на уровне ТК(они нужны для создания
            // временных имен файлов и т.д)
            String inter_ref_id = Guid.NewGuid().ToString();

            // MPSO-specific code start
            DateTime kodin_data = DateTime.Now;

            while (!MpsoTk.CheckDtString(base_utils.DateTimeToStrDis(kodin_data)))
            {
                Thread.Sleep(500);
                kodin_data = DateTime.Now;
            }

            // The recipient is the fixed "ТУ.45" and to_tk is not used. Attachments are passed in
            // explicitly.
            MpsoTk19 tk_document = new MpsoTk19(from_tk, "ТУ.45", kodin_data.ToString("s"), inter_ref_id, "МПСО");
            // на входе контейнер файлов подается в MpsoTk - причем -может быть законтейнерен с доп проверкой

            //datablock = это originUuid (первоначальный отчетный документ)
            for (int i = 0; i < data_blocks.Count; i++)
            {
                tk_document.AddFile(data_blocks[i].File);
            }

            new RCSignaContext();

            // 
            int generatedFiles = 0;
            // формируем и сохраняем 
            List<String> fnames = new List<String>();
            tk_document.SaveToFile(xml_tmp_dir, c_to, fnames, result_file_times, tk_req,
                data_blocks,
                rep_attachments);
            // если данные записываются в БД, имена файлов-
            // копируем файлы с временной папки на место, указынное пользователем
            for (int i = 0; i < fnames.Count; i++)
            {
                String out_tk_file = Path.Combine(file_utils.get_directory_name(tk_out_dir),
                    Path.GetFileName(fnames[i]));
                File.Copy(fnames[i], out_tk_file, true);

                //заносим имя файла в реузлтат
                result_files.Add(out_tk_file);
                //заносим гуид в реузлтат
                result_guids.Add(inter_ref_id);
                // заносим время подписания
                this.result_reference_dates.Add(kodin_data);

                generatedFiles++;
            }

            return generatedFiles;
        }
   // MPSO-specific code stop

    }   //end of class RCXmlOutDocument --------------------------------------------

    public class RCXsdCheckerFns : RcXsdChecker
    {

        protected RCFnsConfig fns_config;
        protected RCSmev311Config smev_311_config;

        protected EFnsVolumeType volume;
        protected EDocIOType io_type;
        protected Boolean smev_311_mode_fns;
        protected Boolean smev_311_mode_sfr;

        protected String main_xsd_dir = "";

        public EFns440OptOutEsSorting out_es_440_sorting = EFns440OptOutEsSorting.FNS_OUT_440_SEL;
        
        public RCXsdCheckerFns(String _main_xsd_dir, RCFnsConfig _fns_config, RCSmev311Config _smev_311_conf,
            EFnsVolumeType _volume,
            EDocIOType _io_type,
            Boolean _smev_311_mode_fns, Boolean _smev_311_mode_sfr)
        {
            main_xsd_dir = _main_xsd_dir;
            fns_config = _fns_config;
            smev_311_config = _smev_311_conf;

            volume = _volume;
            io_type = _io_type;
            smev_311_mode_fns = _smev_311_mode_fns;
            smev_311_mode_sfr = _smev_311_mode_sfr;

        }

        // получение списка сххем по тегу - ДЛЯ ФНС
        //DK100000-DK100099 исходящие требование из налоговых органов;
        //DK110100-DK110099 входящие требования в налоговые органы;
        //DK120000-DK120099 исходящие в налоговые органы сведения
        //по ФТС DK130000-DK130099 DK131700
        protected override List<string> get_sch_files_for_tag(String file_xsd_tag)
        {
            String dir = "";
            String mask = "";
            String mask_555 = "";
            List<String> schema_must = new List<String>();
            Boolean pass_fns = false; // прошла ли проверка в ФНС

            // предварительная обработка файл-тегов
            if (volume == EFnsVolumeType.FNS_VOLUME_311)
            {
                // For the 311 volume, a '2' at index 3 of the tag is rewritten to '0' before the
                // schema lookup. For example, "ABC2X" becomes "ABC0X". Shorter tags are left
                // unchanged.
                if (file_xsd_tag.Length >= 4 && file_xsd_tag[3] == '2')
                {
                    file_xsd_tag = file_xsd_tag.Remove(3, 1);
                    file_xsd_tag = file_xsd_tag.Insert(3, @"0");
                }
            }
            // получаем файлы схемы.
            if (smev_311_mode_fns || smev_311_mode_sfr)
            {
                if (volume == EFnsVolumeType.FNS_VOLUME_311
                    && smev_311_mode_sfr && io_type == EDocIOType.DOC_OUT
                    && smev_311_config != null && smev_311_config.get_xsd_sfr_check == true
                   )
                {
                    pass_fns = true;
                    //компонента СФР
                    dir = main_xsd_dir + "\\SFR_311\\";
                    mask = file_xsd_tag + "_*.xsd";
                    String[] fl311s = Directory.GetFiles(dir, mask, SearchOption.TopDirectoryOnly);
                    if (fl311s.Length > 0)
                    {
                        // Schema file names are sorted ordinally and only the last one is kept.
                        // Versioned names must therefore sort so that the newest comes last.
                        schema_must = fl311s.ToList<String>();
                        schema_must.Sort();
                        // берем теперь только последнюю
                        String tmp = schema_must.Last();
                        schema_must.Clear();
                        schema_must.Add(tmp);

                    }
                }
                // When both the SFR and 514 modes apply, this block runs second and replaces
                // schema_must, but only if it finds at least one file. Otherwise the SFR result is
                // kept.
                if (volume == EFnsVolumeType.FNS_VOLUME_311
                    && smev_311_mode_fns && io_type == EDocIOType.DOC_OUT
                    && smev_311_config != null && smev_311_config.get_xsd_fns_514_check == true)
                {
                    pass_fns = true;
                    //комопнента 311-514
                    dir = main_xsd_dir + "\\311_514\\";
                    mask = "*" + file_xsd_tag + @"_514*.xsd";
                    String[] fl311_514s = Directory.GetFiles(dir, mask, SearchOption.TopDirectoryOnly);
                    if (fl311_514s.Length > 0)
                    {
                        schema_must = fl311_514s.ToList<String>();
                        schema_must.Sort();
                        // берем теперь только последнюю
                        String tmp = schema_must.Last();
                        schema_must.Clear();
                        schema_must.Add(tmp);
                    }
                }
            }//end if (smev_311_mode_fns || smev_311_mode_sfr)
            else
                // файл-образец (не  SMEV-файлы)
                if (volume == EFnsVolumeType.FNS_VOLUME_311 && io_type == EDocIOType.DOC_OUT)
                {
                    if (fns_config.xsd_out_311_512_check == true)
                    {
                        pass_fns = true;
                        dir = main_xsd_dir + "\\311_512\\";
                        mask = "*" + file_xsd_tag + @"*.xsd";
                        String[] fl311_512s = Directory.GetFiles(dir, mask, SearchOption.TopDirectoryOnly);
                        if (fl311_512s.Length > 0)
                        {
                            schema_must = fl311_512s.ToList<String>();
                            schema_must.Sort();
                            // берем теперь только последнюю
                            String tmp = schema_must.Last();
                            schema_must.Clear();
                            schema_must.Add(tmp);
                        }
                    }
                    // The same holds here: 513 replaces the 512 result whenever it finds files, so
                    // with both flags set at most one schema is used.
                    if (fns_config.xsd_out_311_513_check == true)
                    {
                        pass_fns = true;
                        dir = main_xsd_dir + "\\311_513\\";
                        mask = "*" + file_xsd_tag + @"*.xsd";
                        String[] fl311_513s = Directory.GetFiles(dir, mask, SearchOption.TopDirectoryOnly);
                        if (fl311_513s.Length > 0)
                        {
                            schema_must = fl311_513s.ToList<String>();
                            schema_must.Sort();
                            // берем теперь только последнюю
                            String tmp = schema_must.Last();
                            schema_must.Clear();
                            schema_must.Add(tmp);
                        }
                    }


                }
            // генерация исходящих документов 440 ведомства
            if (volume == EFnsVolumeType.FNS_VOLUME_440
                && io_type == EDocIOType.DOC_OUT)
            {
                // These two sorting modes skip the 400, 401 and 300 schema sets and can only reach
                // the 402 set below.
                Boolean no400_401 = false;
                if (out_es_440_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY ||
                    out_es_440_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403)
                    no400_401 = true;
                if (fns_config.xsd_out_440_401_check == true && no400_401 == false)
                {
                    pass_fns = true;
                    dir = main_xsd_dir + "\\440_401\\";
                    mask = "*" + file_xsd_tag + "*.xsd";
                    mask_555 = "*" + file_xsd_tag + "*изм.xsd";
                    // A schema whose name ends in "изм.xsd" is preferred over the plain one. Only
                    // the first match is taken, and the order comes from Directory.GetFiles, which
                    // the code does not sort.
                    String[] xsd_left = Directory.GetFiles(dir, mask_555, SearchOption.TopDirectoryOnly);
                    if (xsd_left.Length == 0)
                        xsd_left = Directory.GetFiles(dir, mask, SearchOption.TopDirectoryOnly);
                    if (xsd_left.Length > 0)
                    {
                        schema_must.Add(xsd_left[0]);
                    }
                }
                if (fns_config.xsd_out_440_400_check == true && no400_401 == false)
                {
                    pass_fns = true;
                    dir = main_xsd_dir + "\\440_400\\";
                    mask = "*" + file_xsd_tag + "*.xsd";
                    mask_555 = "*" + file_xsd_tag + "*изм.xsd";
                    String[] xsd_left = Directory.GetFiles(dir, mask_555, SearchOption.TopDirectoryOnly);
                    if (xsd_left.Length == 0)
                        xsd_left = Directory.GetFiles(dir, mask, SearchOption.TopDirectoryOnly);
                    if (xsd_left.Length > 0)
                    {
                        schema_must.Add(xsd_left[0]);
                    }
                }
                if (fns_config.xsd_out_440_300_check == true && no400_401 == false)
                {
                    pass_fns = true;
                    dir = main_xsd_dir + "\\440_300\\";
                    mask = "*" + file_xsd_tag + "*.xsd";
                    mask_555 = "*" + file_xsd_tag + "*изм.xsd";
                    String[] xsd_left = Directory.GetFiles(dir, mask_555, SearchOption.TopDirectoryOnly);
                    if (xsd_left.Length == 0)
                        xsd_left = Directory.GetFiles(dir, mask, SearchOption.TopDirectoryOnly);
                    if (xsd_left.Length > 0)
                    {
                        schema_must.Add(xsd_left[0]);
                    }
                }


                // Under SEL_403 the 402 switch comes from xsd_out_440_402_check. Otherwise it
                // comes from smev_6952_xsd_out_check. In both cases it only has an effect when
                // no400_401 is set.
                Boolean get402_from_first = false;
                if (out_es_440_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403)
                {
                    get402_from_first = fns_config.xsd_out_440_402_check;
                }
                else
                    get402_from_first = fns_config.smev_6952_xsd_out_check;


                if (no400_401 == true && get402_from_first == true)
                {
                    pass_fns = true;
                    dir = main_xsd_dir + "\\440_402\\";
                    mask = "*" + file_xsd_tag + "*.xsd";
                    mask_555 = "*" + file_xsd_tag + "*изм.xsd";
                    String[] xsd_left = Directory.GetFiles(dir, mask_555, SearchOption.TopDirectoryOnly);
                    if (xsd_left.Length == 0)
                        xsd_left = Directory.GetFiles(dir, mask, SearchOption.TopDirectoryOnly);
                    if (xsd_left.Length > 0)
                    {
                        schema_must.Add(xsd_left[0]);
                    }
                }
            }// end of volume 440

            // неприятное сообщение
            if (pass_fns && schema_must.Count == 0)
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_USER,
                    "Для типа '" + file_xsd_tag + "' не найдено ни одной xsd-схемы.",
                    "Для типа '" + file_xsd_tag + @"' не найдено ни одной xsd-схемы." 
     + "\r\n" + @"Проверте наличие файлов схем в папках: ..\xsd_schemas\440_300, ..\xsd_schemas\440_400 ");
            }

            return schema_must;
        }

    }//end of class RCXsdCheckerFns

    public class RCXsdChecker5930 : RcXsdChecker
    {
        protected override List<string> get_sch_files_for_tag(String file_xsd_tag)
        {
            List<String> schema_must = new List<String>();
            String dir = TrGlobal.StrExeDir + "\\xsd_schemas\\5930\\";
            // The tag is lowercased so it matches file names like cbr_edo_<tag>_v*.xsd. All
            // matching versions are kept, and check_document accepts the first one that validates.
            String mask = "cbr_edo_" + file_xsd_tag.ToLower() + "_v*.xsd";
            String[] _5930schs = Directory.GetFiles(dir, mask, SearchOption.TopDirectoryOnly);
            if (_5930schs.Length > 0)
            {
                schema_must = _5930schs.ToList<String>();
                schema_must.Sort();
                // можно брать только последнюю, но проверить он может любую, так как 
                // типовые недупликативные
            }

            // неприятное сообщение
            if (schema_must.Count == 0)
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_USER,
                    "Для типа '" + file_xsd_tag + "' не найдено ни одной xsd-схемы.",
                    "Для типа '" + file_xsd_tag + @"' не найдено ни одной xsd-схемы."
     + "\r\n" + @"Проверте наличие файлов схем в папках: " + dir);
            }

            return schema_must;
        }
    }//end of class RCXsdChecker5930

    public class RcXsdChecker
    {
        // проверяет созданный многодокументный TK-файл по xsd-схеме в МПСО
        // документ проверяется по полям file_xsd_tag+"_schema_" типовой-XSD-схеме до обнаружения
        // любого соответствия
        public bool check_document(String full_f_path,
            String file_xsd_tag, out String err_txt)
        {
            err_txt = "";
            //если тег незаполнен, значит проверка не нужна
            if (file_xsd_tag == "")
                return true;

            // An empty list means no schema applies. It is treated as a pass, not a failure, and
            // the subclasses only log a warning when this happens.
            List<String> schema_must = get_sch_files_for_tag(file_xsd_tag);
            if (schema_must.Count == 0)
                return true; // проверка не требуется

            // прохода по файлам
            List<bool> res_s = new List<bool>();

            for (int i = 0; i < schema_must.Count; i++)
            {
                String _local_err_txt = "";

                bool pass = check_file_by_scheme(full_f_path, schema_must[i], out _local_err_txt);

                res_s.Add(pass);
                // The first schema that passes ends the search and clears the errors from any
                // earlier schemas. The order of schema_must therefore decides which schemas get
                // tried.
                if (pass) // достаточно того, что проверка по одной схеме пройдена
                    break;
                else
                {
                    if (err_txt != "")
                        err_txt += "\r\n";
                    err_txt += @"РЕЗУЛЬТАТ ПРОВЕРКИ ПО """
                        + Path.GetFileName(schema_must[i]) + @""":";
                    err_txt += _local_err_txt;
                }
            } //for выбор схемы                



            // An empty res_s cannot occur here, because schema_must is non-empty and the loop
            // always adds at least one result. The else branch only preserves the "no check
            // needed" outcome.
            if (res_s.Count > 0)
            {
                for (int i = 0; i < res_s.Count; i++)
                {
                    // хотя бы одна схема дала pass - считаем, что документ можно принять
                    if(res_s[i])
                    {
                        err_txt = "";
                        return true;
                    }
                }

                return false;
            }
            else
            {
                err_txt = "";
                return true;
            }

             
        }

        protected virtual List<String> get_sch_files_for_tag(String file_xsd_tag)
        {
            return new List<String>();
        }

        /// <summary>
        /// This is one static lock for every checker instance and subclass, so all XSD validation
        /// in the process runs one file at a time.
        /// </summary>
        protected static RLocker _locker = new RLocker("RcZsdChecker");
        static String _val_err_msg = "";
        static String _val_warn_msg = "";

        // хэндлер для события проверки. По идее события загрузки из файла схем -
        // не поддерживаются
        private static void ValidationEventHandlerLine(object sender, ValidationEventArgs e)
        {
            //обрабатывается по-разному!
            //записывается в разные строки ошибка и предупреждения

            if (e.Severity == XmlSeverityType.Error)
            {
                //переводим строку, есть предыдущая строка
                if (_val_err_msg != "")
                    _val_err_msg += "\r\n";
                //записываем ошибку
                _val_err_msg += e.Message;
            }
            // обработка предупреждений, кроме пустой строки 
            if (e.Severity == XmlSeverityType.Warning)
            {
                // переводим строку, если есть предыдущая строка
                if (_val_warn_msg != "")
                    _val_warn_msg += "\r\n";
                //генерим предупреждение
                _val_warn_msg += e.Message;
            }
        }

        // выполнят проверку файла отчетности по XSD-схеме
        // если проверка пройдена - возвращает true,
        // наоборот - false. Также сообщения о найденных ошибках
        // Помимо ошибок, есть еще информация, правда она сохраняется только
        // последняя
        private bool check_file_by_scheme(String source_file_path, String xsd_path, out String _err_txt)
        {
            bool val_rc = true;
            _err_txt = "";


            //без локера не может выполнять проверку по схемам
            lock (_locker)
            {
                _val_warn_msg = "";
                _val_err_msg = "";
                XmlDocument xd = new XmlDocument();
                //проверка файла отчетности по XSD-схеме
                try
                {
                    // чтение XML-файла.
                    xd.Load(source_file_path);

                    //берем namepsace из файла проверки
                    String namepsace_String = xd.DocumentElement.NamespaceURI;

                    //подключение XSD-схемы - !!!! при операции добавления - добавляются ВСЕ
                    //прежние схемы, так дело не пойдет. Их надо создавать с нуля
                    xd.Schemas.Add(null, xsd_path);

                    //наличие namepsace в схеме, где хранятся проверочные схемы 
                    if (xd.Schemas.Contains(namepsace_String))
                    {
                        //При выполнении метода Validate необязательно указывать
                        //методу проверки на передачу аргументов. По умолчанию, схемы валидируются из
                        //свойства Schemes объекта XmlDocument

                        //аргумент содержит исключение события, связанное с проверкой

                        xd.Validate(new ValidationEventHandler(ValidationEventHandlerLine));
                    }
                    else
                    {
                        // This replaces any warning text rather than appending to it, and no
                        // Validate call runs on this path.
                        _val_warn_msg = "Namespace документа не описан в XSD-схеме";
                    }
                }
                catch (Exception ex)// ловим ошибки
                {
                    _err_txt = ex.Message;
                    return false;
                }


                // обработка ошибки
                if (_val_err_msg != "")
                {
                    val_rc = false;
                    // сохранение во временной строке сообщения об ошибке xml-файла
                    _err_txt = _val_err_msg;
                }
                //при отсутствии ошибок записываем предупреждения
                else if (_val_warn_msg != "")
                {
                    // Warnings alone also fail the check. This includes the
                    // namespace-not-in-schema case, so a document whose namespace the schema does
                    // not declare never passes against that schema.
                    val_rc = false;
                    if (_err_txt != "")
                        _err_txt += "\r\n";
                    // сбрасываем на пользовательский уровень
                    _err_txt += _val_warn_msg;
                }
            } // закончилась блокировка локера

            return val_rc;
        } // end of check_file

    }//end of class RcXsdChecker
}
