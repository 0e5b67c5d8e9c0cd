/*
 * Builds one outgoing MPSO delta package from a source XML report and queues it for sending. The
 * constructor creates a work folder and a temp folder for this instance. add_source_doc copies the
 * report and the attachments named in its ИнфФайл elements into the temp folder and fills
 * db_req_doc. export_tk_doc_sign zips them, adding a list.xml inventory when there are
 * attachments, signs that zip twice, zips it again with both signatures, encrypts the result for
 * two recipients and copies it to the caller's folder. register_p5_msg_out then writes the
 * database rows that queue the encrypted file, and the two static methods remove those rows for a
 * given message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;
using RcTranCore;
using ICSharpCode.SharpZipLib.Zip;
using Npgsql;
using rc_tran;
using ixvobex;

namespace lkcb_workflow
{
    /// <summary>
    /// Each call reads state set by the call before it, so the order add_source_doc,
    /// export_tk_doc_sign, register_p5_msg_out must be kept. rep_attachments is only ever added to,
    /// so attachments gathered by one add_source_doc call stay in the list for any later call on
    /// the same instance.
    /// </summary>
    class CbMpsoDeltaOutContext
    {
        /// <summary>
        /// Path of the report's copy inside dir_tmp, set only when add_source_doc succeeds. It is
        /// always the first file packed by export_tk_doc_sign.
        /// </summary>
        private String source_tmp_xml_full_name = "";
        /// <summary>
        /// Parsed report. export_tk_doc_sign reads its form code and file guid from here, so it
        /// needs add_source_doc to have run first.
        /// </summary>
        MpsoDataBlock p_block = null;

        /// <summary>
        /// Filled by add_source_doc, returned by export_tk_doc_sign and required to be non-null
        /// with a form code by register_p5_msg_out.
        /// </summary>
        RCXmlOutDbReq db_req_doc = null;

        /// <summary>
        /// Short name of the original report, written first in list.xml.
        /// </summary>
        private String source_xml_name = "";

        /// <summary>
        /// Second copy of the encrypted package, placed in the caller's output folder.
        /// </summary>
        protected String result_copyed_tk_path;

        /// <summary>
        /// Encrypted package inside dir_tran_out. This is the path stored in s_p5_tr_files and sent
        /// in the request parameters.
        /// </summary>
        protected String result_tran_out_tk_path;

        /// <summary>
        /// Name of the encrypted package: "TA" plus the generated name from its third character on,
        /// with ".zip.enc" appended.
        /// </summary>
        protected String result_short_f_name;

        /// <summary>
        /// Each entry holds the attachment's copy in dir_tmp, its declared size and its original
        /// path.
        /// </summary>
        protected List<RepAttachment> rep_attachments = new List<RepAttachment>();
        protected String dir_tran_out = "";
        protected String dir_tmp = "";

        protected PsDb db_conn;
        protected RCWorkContext wc;

        /// <summary>
        /// init_dirs runs here, so the constructor throws when the folders cannot be created.
        /// </summary>
        public CbMpsoDeltaOutContext(PsDb db_c, String prog_dir, RCWorkContext _wc)
        {
            wc = _wc;
            db_conn = db_c;
            init_dirs(prog_dir);
        }

        /// <summary>
        /// Follows s_files.p5_tr_file_id to the s_p5_tr_files row and from there to its tr_requests
        /// row. The request is removed only while its state is 1, the value register_p5_msg_out
        /// writes; the s_p5_tr_files row is removed in any case. A file with no linked row leaves
        /// the database unchanged.
        /// </summary>
        public static void adwise_delete_mpso_out_msg_by_id(PsDb db_c, long msg_id)
        {
            int p5_id = 0;
            NpgsqlDataReader result = null;
            // The IS NOT NULL filter keeps a DBNull away from the int cast below.
            db_c.do_exec_query("SELECT p5_tr_file_id FROM s_files WHERE file_id=" + msg_id.ToString() + " AND p5_tr_file_id IS NOT NULL", out result, true);

            if (result.Read())
            {            
                p5_id = (int) result["p5_tr_file_id"];
            }
            result.Close();


            // p5_id stays 0 when no row was found, and then nothing is deleted.
            if (p5_id > 0)
            {
               
                db_c.do_exec_query("SELECT rc_tr_out_request_id FROM s_p5_tr_files WHERE tr_file_id=" + p5_id.ToString(), out result,true);

                int t_request_id = -1;
                // The DBNull check runs only after Read returned a row, so an empty result and a
                // null column both leave t_request_id at -1.
                if (result.Read() && (result["rc_tr_out_request_id"] != DBNull.Value))
                {
                    t_request_id = (int) result["rc_tr_out_request_id"];
                }
                result.Close();

                if (t_request_id > 0)
                {
                    // A request that has moved past state 1 is left in tr_requests.
                    db_c.do_command_query("DELETE FROM tr_requests WHERE id=" + t_request_id.ToString() + " AND state=1");

                }

                // The request row is handled first because the s_p5_tr_files row is what points to
                // it.
                db_c.do_command_query("DELETE FROM s_p5_tr_files WHERE tr_file_id=" + p5_id.ToString());

            }

           

        }

        /// <summary>
        /// Maps tr_id to an s_files id through s_files2tr and passes it on. When there is no
        /// mapping row, file_id stays 0 and nothing is deleted.
        /// </summary>
        public static void adwise_delete_mpso_out_msg_by_tran_id(PsDb db_c, long tr_id)
        {

            NpgsqlDataReader result; 

            long file_id = 0;

            db_c.do_exec_query("SELECT file_id FROM s_files2tr WHERE tr_file_id=" + tr_id.ToString(), out result, true);
            if (result.Read())
            {
                // Only the first matching row is used.
                file_id = (long) result["file_id"];
            }

            result.Close();

            if (file_id!=0)
            {
                adwise_delete_mpso_out_msg_by_id(db_c,file_id);                   
            }


        }

        /// <summary>
        /// Builds both folder names from the same time stamp and guid. For example, with a time
        /// part "T_" and guid "G", the work folder is &lt;data&gt;\MPSO_DELTA_OUT\out_tran\T_G and
        /// the temp folder is &lt;data&gt;\MPSO_DELTA_OUT\_tmp_outT_G. The paths are joined with
        /// backslashes.
        /// </summary>
        protected void init_dirs(String _prog_data_dir)
        {
            String guid = base_utils.create_file_guid(); ;
            String _dir_tran_out = _prog_data_dir + "\\MPSO_DELTA_OUT";
            String str_time = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_");

            if (!Directory.Exists(_dir_tran_out))
            {
                Directory.CreateDirectory(_dir_tran_out);
            }
            // Checked again after creating it, so a folder that still does not exist stops
            // construction.
            if (!Directory.Exists(_dir_tran_out))
            {
                throw new SystemException("Не удалось инициализировать папку \"" + _dir_tran_out + "\"");
            }


            // The guid keeps two instances started in the same second from sharing a folder.
            dir_tran_out = _dir_tran_out + "\\out_tran\\" + str_time + guid;
            // The temp folder sits beside out_tran, not inside it, so the cleanup of out_tran
            // below does not reach it.
            dir_tmp = _dir_tran_out + "\\_tmp_out" + str_time + guid;

            // CreateDirectory does nothing when the folder exists; both folders are checked for
            // existence right after.
            Directory.CreateDirectory(dir_tran_out);
            if (!Directory.Exists(dir_tmp))
            {
                Directory.CreateDirectory(dir_tmp);
            }

            if (!Directory.Exists(dir_tran_out))
            {
                throw new SystemException("Не удалось инициализировать папку \"" + dir_tran_out + "\"");
            }
            if (!Directory.Exists(dir_tmp))
            {
                throw new SystemException("Не удалось инициализировать временную папку \"" + dir_tmp + "\"");
            }

            //  чистим папку _dir_tran_out
            String err_msg = "";

            // A cleanup error does not stop construction; its text is only passed to a warning
            // event.
            file_utils.clear_subfolder_older(_dir_tran_out + "\\out_tran\\", 20, "", out err_msg);
            if (err_msg != "")
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки временной папки для MPSO_DELTA_OUT", err_msg);
            }
        }

     
      
        /// <summary>
        /// Deletes dir_tmp with the report copy, the attachments, both zips and the signatures.
        /// dir_tran_out is kept, so the file that register_p5_msg_out reads from there is not
        /// affected.
        /// </summary>
        public void clear_tmp_dirs()
        {
            Directory.Delete(dir_tmp, true);
        }

        /// <summary>
        /// Appends to the caller's list without clearing it. With get_source it gives the original
        /// attachment paths; otherwise it gives their copies in dir_tmp.
        /// </summary>
        public void get_atts_files(List<String> atts, bool get_source = false)
        {
            for (int i = 0; i < rep_attachments.Count; i++)
            {
                if (get_source)
                {
                    atts.Add(rep_attachments[i].orig_FileName);
                }
                else
                {
                    atts.Add(rep_attachments[i].FileName);
                }
            }
        }
        /// <summary>
        /// Null until export_tk_doc_sign has run.
        /// </summary>
        public String get_result_tk_full_file_name()
        {
            return result_copyed_tk_path;
        }
        /// <summary>
        /// Returns the current UTC time, not a time read from the file.
        /// </summary>
        public DateTime get_result_file_time()
        {
            return DateTime.UtcNow;
        }

        /// <summary>
        /// Each file is read fully into memory and stored under its bare name. On an exception it
        /// returns false and sets err_msg; the callers check err_msg rather than the return value.
        /// </summary>
        protected bool make_out_zip_file(List<String> files, String dest_file, out String err_msg)
        {
            err_msg = "";
            try
            {
                FileStream fsOut = new FileStream(dest_file, FileMode.Create, FileAccess.Write, FileShare.Read);
                ZipOutputStream zipStream = new ZipOutputStream(fsOut);

                for (int i = 0; i < files.Count; i++)
                {
                    var src_data = File.ReadAllBytes(files[i]);
                    ZipEntry zen = new ZipEntry(Path.GetFileName(files[i]));
                    zipStream.PutNextEntry(zen);
                    zipStream.Write(src_data, 0, src_data.Length);
                    zipStream.CloseEntry();
                }
                fsOut.Flush();
                // Closing the zip stream writes the zip's central directory. By the library's
                // default it also closes fsOut.
                zipStream.Close();
            }
            catch (Exception exc)
            {
                err_msg = "Ошибка упакавки в zip: " + exc.Message;
                return false;
            }

            return true;
        }

        //  читаем файлы вложений, если они есть
        protected void read_attachments_if_exists(String f_name, string source_dir = null)
        {
            String path_to_xml = Path.GetDirectoryName(f_name);
            if (source_dir != null)
            {
                path_to_xml = source_dir;
            }

            using (XmlReader reader = XmlReader.Create(f_name))
            {
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }

                    if (String.Compare(reader.Name, "ИнфФайл", StringComparison.InvariantCulture) != 0)
                    {
                        continue;
                    }

                    //  читаем само вложение
                    String att_f_name = reader.GetAttribute("ИмяФайла");
                    if (String.IsNullOrEmpty(att_f_name))
                    {
                        throw new SystemException("Атрибут 'ИмяФайла' не заполнен.");
                    }

                    long att_size;
                    // NumberStyles.None accepts only digits, so values such as "+12", " 12" or "1
                    // 024" fail and throw.
                    if (!long.TryParse(reader.GetAttribute("КолБайт"), NumberStyles.None, CultureInfo.InvariantCulture, out att_size))
                    {
                        throw new SystemException("Невозможно прочитать атрибут 'КолБайт'.");
                    }

                    String src_att_full_file_name = Path.Combine(path_to_xml, att_f_name);
                    if (!base_utils.waitable_file_exists(src_att_full_file_name))
                    {
                        throw new SystemException("файл вложения для ОЭС '" + att_f_name +"' не найден!");
                    }
                    FileInfo fi = new FileInfo(src_att_full_file_name);
                    if (fi.Length != att_size)
                    {
                        throw new SystemException("Реальный размер прикрепленного файла -'" + att_f_name +"' не равен " + att_size.ToString());
                    }

                    // Only the bare file name is kept, as the container names the attachment. A
                    // second file of the same name from another subfolder is refused, so it can't
                    // overwrite the first copy in dir_tmp.
                    String INTERNAL_ATT_FILENAME = Path.Combine(dir_tmp, Path.GetFileName(att_f_name));
                    // Listing the same source file twice passes this check; it is copied again and
                    // gets a second entry.
                    if (rep_attachments.Exists(a => String.Equals(a.FileName, INTERNAL_ATT_FILENAME, StringComparison.OrdinalIgnoreCase)
                        && !String.Equals(Path.GetFullPath(a.orig_FileName), Path.GetFullPath(src_att_full_file_name), StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new SystemException("файлы вложений для ОЭС с одним именем '" + Path.GetFileName(att_f_name) + "' находятся в разных папках!");
                    }

                    File.Copy(src_att_full_file_name, INTERNAL_ATT_FILENAME, true);

                    // The declared size is stored, which the check above has already matched to
                    // the real size.
                    rep_attachments.Add(new RepAttachment(INTERNAL_ATT_FILENAME, att_size,src_att_full_file_name));
                }

            }

            //  всё прочитали
        }

        /// <summary>
        /// Copies the report into dir_tmp, parses it, gathers the attachments and fills db_req_doc,
        /// then returns true. A SystemException is turned into false with its text in err_msg;
        /// other exceptions propagate. When att_flag is set, at least one attachment is required.
        /// _out_kod_form receives the report's form code.
        /// </summary>
        public bool add_source_doc(String full_path_source_doc, out String err_msg, out String _out_kod_form, bool att_flag)
        {

            err_msg = "";
            bool f_ret = false;

            String INTERNAL_FILENAME = "";
            _out_kod_form = "";
            try
            {
                INTERNAL_FILENAME = Path.Combine(dir_tmp, Path.GetFileName(full_path_source_doc));

                // The overwrite flag lets a file of the same name left from an earlier call be
                // replaced.
                File.Copy(full_path_source_doc, INTERNAL_FILENAME, true);

                p_block = new MpsoDataBlock(INTERNAL_FILENAME, true);  // читаем из временной папки           

                // The original folder is passed because only the report, not its attachments, was
                // copied into dir_tmp.
                read_attachments_if_exists(INTERNAL_FILENAME, Path.GetDirectoryName(full_path_source_doc));
                //  пытаемся найти вложения      


                if (att_flag)
                {
                    if (rep_attachments.Count == 0)
                    {
                        throw new SystemException("Ошибка поиска вложений для файла-отчета!");
                    }
                }

                // тут создаем контекст схемы
                db_req_doc = new RCXmlOutDbReq();

                // The body is read with the system's default code page.
                db_req_doc.body_long = File.ReadAllText(INTERNAL_FILENAME, Encoding.Default);

                db_req_doc.long_f_name = full_path_source_doc;
                db_req_doc.short_f_name = Path.GetFileName(full_path_source_doc);
                db_req_doc.dt_doc_date = DateTime.UtcNow;
                db_req_doc.doc_type = EDocType.DOC_TYPE_KLICO_XML_REP;


                db_req_doc.file_guid = p_block.ex_file_guid;
                db_req_doc.key_okud = p_block.ex_form_okud;
                db_req_doc.key_date = p_block.ex_otch_data;
                db_req_doc.st_period = p_block.ex_period;
                _out_kod_form = db_req_doc.key_okud;

                db_req_doc.get_dt_key_date();

                f_ret = true;

                // These are set only after every step above has succeeded, so a failed call leaves
                // them unchanged.
                source_tmp_xml_full_name = INTERNAL_FILENAME;
                source_xml_name = db_req_doc.short_f_name;

                f_ret = true;

            }
            catch (SystemException exc)
            {
                err_msg = exc.Message;
                f_ret = false;

                // Only the report copy is removed; attachments copied before the failure stay in
                // dir_tmp and in rep_attachments.
                File.Delete(INTERNAL_FILENAME); //  пытаемся удалить временный файл
            }

            return f_ret;
        }

        /// <summary>
        /// The inner zip keeps the generated name, while the outer zip and the final file use the
        /// TA name. For example, a generated name "XX123" gives XX123.zip, signed as
        /// XX123.zip.1.sig and XX123.zip.2.sig, then TA123.zip containing those three files,
        /// encrypted to TA123.zip.enc. The method throws on a zip error or a locked file, and it
        /// performs no database work.
        /// </summary>
        public RCXmlOutDbReq export_tk_doc_sign(
                                            String tk_out_dir,            //  каталог для результирующего файла 
                                            String from_tk,               //  имя оригинального файла транспортного конверта
                                            RCCryptoContact c_sign1,      //  контакт для подписания
                                            RCCryptoContact c_sign2,      //  контакт для подписания
                                            RCCryptoContact c_crypt1,      //  получатель для шифрования                                       
                                            RCCryptoContact c_crypt2,      //  получатель для шифрования                                       
                                            string crypt_alg_name
                                        )
        {
            DateTime cur_time = DateTime.Now;

            // достаем имя файла решения без расширения
            String new_name_without_ext = Path.GetFileNameWithoutExtension(RepFormUtil.CreateTkFileName(from_tk, p_block.ex_form_okud, cur_time.ToString("s")));

            // The generated name must have at least two characters, or Substring throws.
            String new_name_without_ext_with_ta = "TA" + new_name_without_ext.Substring(2);

            result_short_f_name = new_name_without_ext_with_ta + ".zip.enc";

            result_tran_out_tk_path = Path.Combine(dir_tran_out, result_short_f_name);
            result_copyed_tk_path = Path.Combine(file_utils.get_directory_name(tk_out_dir), result_short_f_name);

            String final_zip_for_sign = Path.Combine(dir_tmp, new_name_without_ext + ".zip");

            List<String> files_list = new List<string>();
            files_list.Add(source_tmp_xml_full_name);

            String list_file_name = "";

            // list.xml is written only when there are attachments. The report comes first with its
            // own file guid, and each attachment gets a new random guid.
            if (rep_attachments.Count > 0)
            {
                List<String> short_file_names = new List<string>();
                List<String> m_guids = new List<String>();

                short_file_names.Add(source_xml_name);
                m_guids.Add(p_block.ex_file_guid);

                for (int i = 0; i < rep_attachments.Count; i++)
                {
                    files_list.Add(rep_attachments[i].FileName);
                    short_file_names.Add(Path.GetFileName(rep_attachments[i].FileName));
                    m_guids.Add(Guid.NewGuid().ToString());
                }

                list_file_name = generate_list_file(dir_tmp, short_file_names, m_guids);
            }

            if (list_file_name != "")
            {
                files_list.Add(list_file_name);  // добавили список файлов к упаковке
            }

            String err_msg = "";

            //  соберем zip со всеми файлами
            make_out_zip_file(files_list, final_zip_for_sign, out err_msg);
            if (err_msg != "")
            {
                throw new SystemException("Ошибка создания zip файла - " + err_msg);
            }

            // теперь наложим 2 подписи 
            files_list.Clear();
            files_list.Add(final_zip_for_sign);

            String sig_f_name = final_zip_for_sign + ".1.sig";

            // теперь файл   .zip       файл заблокирован, поэтому преждевременно делать wait_try_my_lock_object нельзя

            if (!file_utils.try_block_file(final_zip_for_sign, 5))
            {
                throw new SystemException("Подпись, шаг1 - Файл занят другим процессом - " + new_name_without_ext + ".zip");
            }
            Thread.Sleep(100);

            // sig_f_name is passed by ref, so the name after the call is the one packed.
            RCCryptoContext.SignFile(final_zip_for_sign, c_sign1, true, ref sig_f_name, RCCryptoContext.ERCSignCryptoMode.RC_SIGN_NONE);
            files_list.Add(sig_f_name);

            // тут вторая подпись

            sig_f_name = final_zip_for_sign + ".2.sig";

            // Same lock check as step 1, made before the second signature on the same inner zip.
            if (!file_utils.try_block_file(final_zip_for_sign, 5))
            {
                throw new SystemException("Подпись, шаг2 - Файл занят другим процессом - " + new_name_without_ext + ".zip");
            }
            Thread.Sleep(100);

            RCCryptoContext.SignFile(final_zip_for_sign, c_sign2, true, ref sig_f_name, RCCryptoContext.ERCSignCryptoMode.RC_SIGN_NONE);
            files_list.Add(sig_f_name);


            // The outer zip carries the TA name, so the encrypted file differs from it only by
            // ".enc".
            String final_zip_for_crypt = Path.Combine(dir_tmp,  new_name_without_ext_with_ta + ".zip");
            //    соберем zip с 2-мя файлами

            make_out_zip_file(files_list, final_zip_for_crypt, out err_msg);
            if (err_msg != "")
            {
                throw new SystemException("Ошибка создания zip файла - " + err_msg);
            }

            // шифруем  
            List<RCCryptoContact> recipient = new List<RCCryptoContact>();

            // The package is encrypted for both recipients, in this order.
            recipient.Add(c_crypt1);
            recipient.Add(c_crypt2);

            if (!file_utils.try_block_file(final_zip_for_crypt, 5))
            {
                throw new SystemException("Шифрование, шаг3 - Файл занят другим процессом - " + Path.GetFileName(final_zip_for_crypt));
            }
            Thread.Sleep(100);

            //  шифруем    в  транспортный каталог в t_out


            RCCryptoContext.EncryptFile(final_zip_for_crypt, result_tran_out_tk_path,
                                          recipient, RCCryptoContext.get_crypto_alg_oid_by_st(crypt_alg_name));


            // The old copy is removed first because File.Copy without overwrite fails on an
            // existing file.
            file_utils.waitable_del_file_blocking(result_copyed_tk_path, 5);
            File.Copy(result_tran_out_tk_path, result_copyed_tk_path);

            // The same object that add_source_doc filled; nothing in it changes here.
            return db_req_doc;


        }

        /// <summary>
        /// Writes dir\list.xml with one FileInfo per name, in list order. The first entry gets
        /// DocType 1 and all later ones 2. FileType is the lower-case extension without the dot,
        /// and FileName is the name without it; for example, "Rep.XML" gives FileType "xml" and
        /// FileName "Rep". The two lists must have the same length.
        /// </summary>
        protected String generate_list_file(String dir, List<String> short_file_names, List<String> m_guids)
        {
            String res = Path.Combine(dir, "list.xml");

            if (short_file_names.Count != m_guids.Count)
            {
                throw new SystemException("В generate_list_file - short_file_names.Count != m_guids.Count");
            }

            // File.Delete does not throw when the file is absent.
            File.Delete(res);  //  удалим на всякий случай старый файл

            XmlWriterSettings settings = new XmlWriterSettings();
            // UTF-8 without a byte order mark.
            settings.Encoding = new UTF8Encoding(false);
            settings.CloseOutput = true;
            settings.Indent = true;
            XmlWriter w = XmlWriter.Create(res, settings);

            String ns_uri = "urn:cbr-ru:list";
            w.WriteStartDocument(); //standalone

            w.WriteStartElement("lst", "InventoryList", ns_uri);
            w.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
            w.WriteAttributeString("xsi", "schemaLocation", null, "urn:cbr-ru:list list.xsd");
            w.WriteAttributeString("xmlns", "lst", null, ns_uri);

            for (int i = 0; i < short_file_names.Count; i++)
            {

                w.WriteStartElement("lst", "FileInfo", ns_uri);


                String dc_type = "1";
                if (i > 0)
                {
                    dc_type = "2";
                }

                String f_ext = Path.GetExtension(short_file_names[i]);
                if (String.IsNullOrEmpty(f_ext))
                {
                    throw new SystemException("Обнаружено имя файла без расширения - " + short_file_names[i]);
                }


                f_ext = f_ext.Substring(1).ToLower(); // отбираем точку у расширения

                // The second check catches an extension that was only a dot.
                if (String.IsNullOrEmpty(f_ext))
                {
                    throw new SystemException("Обнаружено имя файла без расширения - " + short_file_names[i]);
                }

                String m_guid = m_guids[i];

                String f_name_no_ext = Path.GetFileNameWithoutExtension(short_file_names[i]);

                w.WriteAttributeString("DocType", dc_type);
                w.WriteAttributeString("FileType", f_ext);
                w.WriteAttributeString("GuidName", m_guid);

                w.WriteAttributeString("FileName", f_name_no_ext);


                w.WriteEndElement();

            }



            w.WriteEndElement();

            w.Flush();
            // CloseOutput is set, so Close also releases list.xml before it is zipped.
            w.Close();

            return res;

        }

        /// <summary>
        /// Needs export_tk_doc_sign to have produced the encrypted file. Form code "0409310"
        /// selects task Zadacha_113 and transport type 3002; any other code selects Zadacha_155 and
        /// 2002. The node for that type comes from the account map, and a missing node or missing
        /// settings throws. The method then inserts an s_p5_tr_files row linked to a new
        /// tr_requests row in state 1 and returns the new s_p5_tr_files id.
        /// </summary>
        public long register_p5_msg_out()
        {
            // DateTime.MinValue is written as dt_send.
            DateTime first_prep_dt = DateTime.MinValue;
            // файл лежит
            DateTime now = DateTime.Now;

            if (!File.Exists(result_tran_out_tk_path))
            {
                throw new SystemException("Не можем найти файл - " + result_tran_out_tk_path);
            }

            Message2Send struc = new Message2Send();

            long tk_f_size = file_utils.get_file_size(result_tran_out_tk_path, true, false);


            if (db_req_doc == null)
            {
                throw new SystemException("db_req_doc = null");
            }

            if (db_req_doc.key_okud == "")
            {
                throw new SystemException("db_req_doc.key_okud = empty");
            }

            String node_id = "";
            RCP5AccMapConfig acc_map = new RCLocalDbConfig(db_conn).get_current_p5_acc_map_config();
            bool settings_missing = false;
            bool was_warn = false;
            uint tran_type = 0;

            if (db_req_doc.key_okud == "0409310")
            {
                struc.Title = "Отправка на основе Представление формы 0409310";
                struc.TaskName = "Zadacha_113";
                node_id = acc_map.get_node_id_for_otch_type(db_conn, 3002, out was_warn, out settings_missing, false);
                tran_type = 3002;
            }
            else
            {
                struc.Title = "Отправка на основе Представление отчетности КО в Банк России";
                struc.TaskName = "Zadacha_155";
                node_id = acc_map.get_node_id_for_otch_type(db_conn, 2002, out was_warn, out settings_missing, false);
                tran_type = 2002;
            }

            if (node_id == "" || settings_missing)
            {
                throw new SystemException("Транспортные настройки для работы с порталом - не заданы!");
            }

            struc.FilePaths = new String[1];
            struc.FilePaths[0] = result_tran_out_tk_path;

            // сериализуем в строку,  делаем t_params 
            System.Xml.Serialization.XmlSerializer s = new System.Xml.Serialization.XmlSerializer(struc.GetType());
            StringWriterUtf8 textWriter = new StringWriterUtf8();
            s.Serialize(textWriter, struc);
            // The serialized Message2Send, whose only file is the encrypted package, becomes the
            // request's t_params.
            String t_params = textWriter.ToString();



            // Both ids are taken from their sequences before the inserts, so the file row can
            // carry the request id.
            long new_req_id = db_conn.get_seq_and_incr("tr_requests_id_seq");
            long new_p5file_id = db_conn.get_seq_and_incr("s_p5_file_id_seq");

            try
            {
                // Here :param01 is the short name and :param02 the cache path.
                db_conn.do_command_query_par("INSERT INTO s_p5_tr_files(" +
                        "tr_file_id, dt_create, dt_send, f_short_name, f_path_cache, tran_type, f_size,rc_tr_out_request_id)" +
                        " VALUES(" +
                          new_p5file_id.ToString() + "," +
                          sql_utils.DateTime_ToSqlDateStr_auto(now, true) + "," +
                          sql_utils.DateTime_ToSqlDateStr_auto(first_prep_dt, true) + ",:param01, " +
                          ":param02," + tran_type.ToString() + "," +
                          tk_f_size.ToString() + "," +

                         new_req_id.ToString() + ")", new string[] { result_short_f_name, result_tran_out_tk_path });


                // The parameter order is swapped here: :param01 is t_params and :param02 the node
                // id.
                db_conn.do_command_query_par("INSERT INTO tr_requests(" +
                           "\"id\"," +
                           "\"state\", tr_node_id, tr_type, t_params) " +
                           "VALUES(" +
                           new_req_id.ToString() + ",1,:param02,1, :param01)", new string[]
                                            {
                                            t_params,
                                            node_id
                                            });

                // The monitor is signalled only when the P5 features are enabled; the rows are
                // written either way.
                if (TrGlobal.get_user_data().is_p5_features_enables())
                {
                    RCP5UpdaterTr.stat_monitor.signal_new_msg_out(new_p5file_id);
                }


            }
            catch (Exception exc)
            {
                // The original exception is logged, and a SystemException with its message is
                // thrown on.
                new REvent(exc).log();
                throw new SystemException("Ошибка добавления в БД - " + exc.Message);
            }



            return new_p5file_id;
        }
    }
}
