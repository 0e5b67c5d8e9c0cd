/*
 * Holds helpers for incoming and outgoing message handling: text conversions for enum values and a
 * GUID-shape test, a record describing one incoming message, and a context that processes that
 * message's files. process_msg_files copies the files into a fresh cache folder and, when asked,
 * decrypts ".enc" files. It then verifies detached signatures, extracts content from
 * attached-signature files, and optionally zips the result. RCEpvvInMsgInfo gathers the file lists
 * and error text that its report methods format. RCEpvvInContext keeps a per-run log in
 * last_proc_log and shares a static timestamp that limits old-cache cleanup across instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ixvobex;

namespace epvv_workflow
{
    public class RCEpvvSaddWorkflow
    {
        public const string rc_msg_envelope_extension = ".rc.env";
        /// <summary>
        /// Only the two answer types have text; every other value, including the null type, maps to
        /// "".
        /// </summary>
        public static string EnSaddOutFormMsgResponseDocTypeToStr(EnSaddOutFormMsgResponseDocType mt)
        {

            if (mt == EnSaddOutFormMsgResponseDocType.SADD_FORM_RESP_DOC_TYPE_ANS_PRED) return "Ответ на предписание (требование) Банка России";
            if (mt == EnSaddOutFormMsgResponseDocType.SADD_FORM_RESP_DOC_TYPE_ANS_REQ) return "Ответ на запрос Банка России";

            return "";
        }

        /// <summary>
        /// Inverse of the method above by exact string comparison; any other text, including "",
        /// gives the null type.
        /// </summary>
        public static EnSaddOutFormMsgResponseDocType StrToEnSaddOutFormMsgResponseDocType(string st)
        {
            if (st == EnSaddOutFormMsgResponseDocTypeToStr(EnSaddOutFormMsgResponseDocType.SADD_FORM_RESP_DOC_TYPE_ANS_PRED)) return EnSaddOutFormMsgResponseDocType.SADD_FORM_RESP_DOC_TYPE_ANS_PRED;
            if (st == EnSaddOutFormMsgResponseDocTypeToStr(EnSaddOutFormMsgResponseDocType.SADD_FORM_RESP_DOC_TYPE_ANS_REQ)) return EnSaddOutFormMsgResponseDocType.SADD_FORM_RESP_DOC_TYPE_ANS_REQ;

            return EnSaddOutFormMsgResponseDocType.SADD_FORM_RESP_DOC_TYPE_ANS_NULL;
        }


        /// <summary>
        /// Ignores whitespace, rejects any character that is neither a letter, a digit nor '-', and
        /// requires exactly 32 letters or digits. For example,
        /// "123e4567-e89b-12d3-a456-426614174000" has 32 of them and passes. Any letter counts, not
        /// only hex digits, and dashes are not checked for position. Null or empty gives a count of
        /// 0, so the result is false.
        /// </summary>
        public static bool is_st_guid(string st_mask)
        {
            int let_dig_cnt = 0;

            if (!string.IsNullOrEmpty(st_mask))
            {
                for (int ai = 0; ai < st_mask.Length; ai++)
                {
                    if (!char.IsWhiteSpace(st_mask[ai]))
                    {

                        if ((!char.IsLetterOrDigit(st_mask[ai])) && (st_mask[ai] != '-')) return false;

                        if (char.IsLetterOrDigit(st_mask[ai])) let_dig_cnt++;
                    };

                };
            };


            if (let_dig_cnt == 32) return true;

            return false;
        }

        /// <summary>
        /// Unlisted states map to "".
        /// </summary>
        public static string EnSaddOutMsgStateToStr(EnSaddOutMsgState mst)
        {

            if (mst == EnSaddOutMsgState.SADD_MSG_STATE_FORMED) return "Сформировано";
            if (mst == EnSaddOutMsgState.SADD_MSG_STATE_SIGNED) return "Подписано";
            if (mst == EnSaddOutMsgState.SADD_MSG_STATE_SENDED) return "Выложено на отправку";

            return "";
        }

        
    }

    



    /// <summary>
    /// Mutable record for one incoming message, filled by the caller and by processing, and
    /// formatted into short and long reports.
    /// </summary>
    class RCEpvvInMsgInfo
    {
        public string subj = "";
        public DateTime msg_dt = DateTime.MinValue;
        public string reg_num = "";
        public string msg_guid = "";
        public string zadacha = "";

        public string processed_rc_rule_name = "";

        public string proc_error_msg = "";
        public string proc_log_msg = "";

        public List<string> msg_original_files = new List<string>();
        public List<string> msg_result_files = new List<string>();
        public List<string> msg_cache_files = new List<string>();
        public string msg_result_backup_zip_path = "";

        public bool was_error_backuped = false;

        
        /// <summary>
        /// Joins successive errors with ", ".
        /// </summary>
        public void add_proc_error_msg(string _new_msg)
        {
            if (proc_error_msg != "")
                proc_error_msg += ", ";
            proc_error_msg += _new_msg;
        }

        /// <summary>
        /// Replaces the list; each name is stored as returned by
        /// DocP5DbFactoryBase.get_short_file_name_wop5_pref.
        /// </summary>
        public void set_original_files_list(List<string> msg_files)
        {
            msg_original_files.Clear();

            for (int n_tmp = 0; n_tmp < msg_files.Count; n_tmp++)
            {
                msg_original_files.Add(DocP5DbFactoryBase.get_short_file_name_wop5_pref(msg_files[n_tmp]));
            }

        }

        /// <summary>
        /// Copies the entries, so later changes to the caller's list do not affect this record.
        /// </summary>
        public void set_cache_files_list(List<string> msg_files)
        {
            msg_cache_files.Clear();

            for (int n_tmp = 0; n_tmp < msg_files.Count; n_tmp++)
            {
                msg_cache_files.Add(msg_files[n_tmp]);
            }


        }

        public void add_result_file_path(string msg_res_path)
        {
            msg_result_files.Add(msg_res_path);
        }

        /// <summary>
        /// Only one archive path is kept; a second call replaces the first.
        /// </summary>
        public void add_backup_zip_file_path(string backup_zip_path)
        {
            msg_result_backup_zip_path = backup_zip_path;
        }

        /// <summary>
        /// Without the GUID, subjects longer than 20 characters are cut. For example, a
        /// 25-character subject shows its first 20 characters plus "...". With incl_guid the full
        /// subject and the GUID are shown.
        /// </summary>
        public string get_short_msg_info(bool incl_guid = false)
        {
            string res = "";

            string subj1 = subj;
            if (!incl_guid)
            {
                if (subj1.Length > 20) subj1 = subj1.Substring(0, 20) + "...";
            }

            res += "дата " + msg_dt.ToString("yyyy-MM-dd HH:mm:ss") + ", тема - " + subj1;

            if (incl_guid)
                res += ", GUID -" + msg_guid;

            return res;
        }


        public string get_cache_path_data()
        {
            if (msg_cache_files.Count == 0) return "";


            string res = "Файлы сообщения в локальном кэше:\r\n";

            for (int a = 0; a < msg_cache_files.Count; a++)
                res += "   " + msg_cache_files[a] + "\r\n";

            return res;

        }

        /// <summary>
        /// The result and archive lines appear only when there are original files and they were not
        /// moved to the error backup; errors appear only with full_info.
        /// </summary>
        public string get_long_msg_info(bool full_info)
        {
            string res = "Дата сообщения (ЕПВВ): " + msg_dt.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n";
            res += "Тема сообщения: " + subj + "\r\n";
            res += "Рег-номер: ";
            if (reg_num != "")
                res += reg_num + "\r\n";
            else
                res += "<без номера>\r\n";

            res += "GUID сообщения (ЕПВВ): " + msg_guid + "\r\n";

            res += "Задача: " + zadacha + "\r\n";

            if (msg_original_files.Count > 0)
            {
                res += "Файлы, вложенные в сообщение:\r\n";
                for (int a = 0; a < msg_original_files.Count; a++)
                    res += "   " + msg_original_files[a] + "\r\n";

                if (was_error_backuped)
                {
                    res += "Файлы сообщения были перенесены в папку бэкапа-ошибок.\r\n";
                }
                else
                {
                    if (msg_result_files.Count > 0)
                    {
                        // The folder is taken from the first result file alone, and the following
                        // lines list only file names.
                        res += "В результате обработки сообщения файлы были выложены в папку - " + System.IO.Path.GetDirectoryName(msg_result_files[0]);
                        res += ":\r\n";
                        for (int a = 0; a < msg_result_files.Count; a++)
                            res += "   " + System.IO.Path.GetFileName(msg_result_files[a]) + "\r\n";
                    }

                    if (msg_result_backup_zip_path != "")
                    {
                        res += "Файл zip-архива сообщения был выложен по пути - " + msg_result_backup_zip_path;
                        res += "\r\n";
                    }
                }

            }
            else
                res += "Вложенные файлы - отсутствуют.\r\n";

            if (full_info && (proc_error_msg != ""))
                res += "В процессе обработки сообщения возникли ошибки: " + proc_error_msg + "\r\n";
            

            return res;
        }
    }

    /// <summary>
    /// Processes the files of one incoming message inside a per-message cache folder under the
    /// program data directory.
    /// </summary>
    class RCEpvvInContext
    {
        protected PsDb db_conn;
        protected RCWorkContext work_context;


        protected string base_cache_dir = "";

        /// <summary>
        /// Static, so one timestamp is shared by all instances and cache cleanup runs at most once
        /// per hour per process.
        /// </summary>
        protected static DateTime base_cache_dir_clear_last_time = DateTime.MinValue;

        public string last_proc_log = "";

        public RCEpvvInContext(PsDb _db_c, string _prog_dir, RCWorkContext _wc)
        {
            db_conn = _db_c;
            work_context = _wc;

            init_dirs(_prog_dir);
        }

        /// <summary>
        /// The name joins a timestamp and a new file GUID, so two calls in the same second still
        /// get separate folders. The existence check turns a silent creation failure into an
        /// exception.
        /// </summary>
        protected string create_new_cache_dir()
        {
            string tmp_date = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_");
            string tmp_guid = base_utils.create_file_guid();
            string res = base_cache_dir + "\\" + tmp_date + tmp_guid;
            System.IO.Directory.CreateDirectory(res);

            if (!System.IO.Directory.Exists(res)) throw new System.SystemException("Не удалось инициализировать папку \"" + res + "\"");

            return res;
        }

        /// <summary>
        /// Creates the cache root if needed and throws when it still does not exist. On the first
        /// call, or more than an hour after the last cleanup, it runs cleanup and records the time
        /// first, so a failing cleanup is not retried until the hour has passed.
        /// </summary>
        protected void init_dirs(string _prog_data_dir)
        {


            base_cache_dir = _prog_data_dir + "\\vpbr_in_msg_cache";
            if (!System.IO.Directory.Exists(base_cache_dir)) System.IO.Directory.CreateDirectory(base_cache_dir);
            if (!System.IO.Directory.Exists(base_cache_dir)) throw new System.SystemException("Не удалось инициализировать папку \"" + base_cache_dir + "\"");

            bool do_check = false;
            if (base_cache_dir_clear_last_time == DateTime.MinValue)
            {
                do_check = true;

            }
            else
            {
                if (base_cache_dir_clear_last_time.AddHours(1) < DateTime.Now)
                    do_check = true;
            };

            if (do_check)
            {
                base_cache_dir_clear_last_time = DateTime.Now;

                string err_msg = "";
                // Cleanup errors are logged as a warning and do not stop initialisation.
                file_utils.clear_subfolder_older(base_cache_dir + "\\", 20, "", out err_msg);

                if (err_msg != "")
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки временной папки для vpbr_in_msg_cache", err_msg);

            }
        }

        /// <summary>
        /// Writes each line to the disk trace and also gathers it, separated by CRLF, for the
        /// caller to read.
        /// </summary>
        public void add_log_st(string log_msg)
        {
            new REventTraceDisk(log_msg);
            if (last_proc_log != "") last_proc_log += "\r\n";
            last_proc_log += log_msg;
        }

        /// <summary>
        /// Returns false on a decryption failure or any exception, with err_msg set. Signature
        /// problems only add lines to err_msg and still return true, so callers must check err_msg
        /// as well. res_msg_files is assigned before zipping, so it holds the processed list even
        /// when zipping fails.
        /// </summary>
        public bool process_msg_files(RCEpvvInMsgInfo msg_info, List<string> msg_files, bool do_skzi, out List<string> res_msg_files, bool make_zip, out string res_zip_msg, out string err_msg)
        {
            last_proc_log = "";

            res_zip_msg = "";
            res_msg_files = new List<string>();
            err_msg = "";
            List<string> res_files = new List<string>();

            add_log_st("EPVV_IN обработка нового входящего сообщения - " + msg_info.get_short_msg_info(true) + "...");

            


            try
            {
                //1. ЗАПИСЬ В КЭШ И ПЕРЕИМЕНОВАНИЕ ФАЙЛОВ
                string cur_path = create_new_cache_dir();
                // File.Copy does not overwrite here, so two inputs that map to the same short name
                // throw and the call fails.
                for (int i_n = 0; i_n < msg_files.Count; i_n++)
                {
                    string original_f_name = DocP5DbFactoryBase.get_short_file_name_wop5_pref(msg_files[i_n]);

                    string cache_path = System.IO.Path.Combine(cur_path, original_f_name);
                    System.IO.File.Copy(msg_files[i_n], cache_path);
                    res_files.Add(cache_path);
                }

                //2. РАСШИФРОВКА СКЗИ
                if (do_skzi)
                {
                    //Расшифровываем файлы 
                    for (int i_n = 0; i_n < res_files.Count; i_n++)
                    {
                        // Decryption runs before the signature steps because a file such as
                        // "a.pdf.sig.enc" becomes "a.pdf.sig", which only then is seen as a
                        // signature.
                        if (System.IO.Path.GetExtension(res_files[i_n]).ToLower() == ".enc")
                        {
                            // The decrypted file takes the name without ".enc", for example
                            // "a.pdf.enc" becomes "a.pdf" in the same cache folder.
                            string res_path = System.IO.Path.Combine(cur_path, System.IO.Path.GetFileNameWithoutExtension(res_files[i_n]));

                            add_log_st("Расшифровываем файл - " + System.IO.Path.GetFileName(res_files[i_n]) + "...");
                            // err_msg is the method's own out parameter, so a failure here returns
                            // with that message already in place.
                            RCCryptoContext.DecryptFile_no_exc(res_files[i_n], ref res_path, null, out err_msg);
                            if (err_msg != "")
                            {
                                add_log_st("Расшифровываем файл - " + System.IO.Path.GetFileName(res_files[i_n]) + " - " + err_msg);
                                return false;
                            }
                            else
                            {
                                // Later steps must see the decrypted path, not the ".enc" copy.
                                res_files[i_n] = res_path;
                                add_log_st("Расшифровываем файл - " + System.IO.Path.GetFileName(res_files[i_n]) + " - OK.");
                            }
                        }
                    }

                    //Проверяем отделенные подписи
                    for (int i_n = 0; i_n < res_files.Count; i_n++)
                    {
                        // A ".sig" or ".sign" file counts as detached when its base name, for
                        // example "a.pdf" for "a.pdf.sig", is also in the list; only that pair is
                        // verified here.
                        string cur_ext = System.IO.Path.GetExtension(res_files[i_n]).ToLower();
                        if ((cur_ext == ".sig") || (cur_ext == ".sign"))
                        {
                            string viinfo_path = System.IO.Path.Combine(cur_path, System.IO.Path.GetFileNameWithoutExtension(res_files[i_n]));

                            if (res_files.Contains(viinfo_path))
                            {
                                string tmp_err_msg = "";
                                //если такой файл есть то его проверяем
                                add_log_st("Проверка открепленной подписи - " + System.IO.Path.GetFileName(res_files[i_n]) + "...");
                                // A failed verification is logged and added to err_msg, and the
                                // loop continues with the next file.
                                RCCryptoContext.VerifySignFile_no_exc(res_files[i_n], out tmp_err_msg);

                                if (tmp_err_msg != "")
                                {
                                    add_log_st("Проверка открепленной подписи - " + System.IO.Path.GetFileName(res_files[i_n]) + " - " + tmp_err_msg);
                                    if (err_msg != "") err_msg += "\r\n";
                                    err_msg += "Проверка открепленной подписи - " + System.IO.Path.GetFileName(res_files[i_n]) + " - " + tmp_err_msg;
                                }
                                else
                                    add_log_st("Проверка открепленной подписи - " + System.IO.Path.GetFileName(res_files[i_n]) + " - OK.");
                            }
                        }
                    }

                    //Переименовываем файлы с присоединенной подписью
                    for (int i_n = 0; i_n < res_files.Count; i_n++)
                    {
                        string cur_ext = System.IO.Path.GetExtension(res_files[i_n]).ToLower();
                        if ((cur_ext == ".sig") || (cur_ext == ".sign"))
                        {
                            string viinfo_path = System.IO.Path.Combine(cur_path, System.IO.Path.GetFileNameWithoutExtension(res_files[i_n]));

                            // A signature file without a partner is treated as an attached
                            // signature, and its content is extracted to the base-name path.
                            if (!res_files.Contains(viinfo_path))
                            {
                                string tmp_err_msg = "";
                                add_log_st("Отсоединение прикр.подписи - " + System.IO.Path.GetFileName(res_files[i_n]) + "...");
                                RCCryptoContext.VerifySignFile_no_exc_attached(res_files[i_n], viinfo_path, out tmp_err_msg);

                                if (tmp_err_msg != "")
                                {
                                    add_log_st("Отсоединение прикр.подписи - " + System.IO.Path.GetFileName(res_files[i_n]) + " - " + tmp_err_msg);
                                    if (err_msg != "") err_msg += "\r\n";
                                    err_msg += "Отсоединение прикр.подписи - " + System.IO.Path.GetFileName(res_files[i_n]) + " - " + tmp_err_msg;
                                }
                                else
                                {
                                    add_log_st("Отсоединение прикр.подписи - " + System.IO.Path.GetFileName(res_files[i_n]) + " - OK.");
                                    // On success the list entry becomes the extracted file, so the
                                    // zip and res_msg_files carry the content instead of the
                                    // signed container.
                                    res_files[i_n] = viinfo_path;
                                }
                            }
                        }
                    }
                }

                res_msg_files = res_files;

                if (make_zip)
                {
                    //3. Формируем zip
                    string out_zip_name = Guid.NewGuid().ToString() + ".zip";
                    // The message GUID names the archive when known; otherwise a random GUID is
                    // used.
                    if (msg_info.msg_guid != "")
                        out_zip_name = msg_info.msg_guid + ".zip";
                    res_zip_msg = System.IO.Path.Combine(cur_path, out_zip_name);
                    // The archive is written inside the cache folder with the message files.
                    file_utils.make_out_zip_file(res_files, res_zip_msg);
                }
                
            }
            catch (System.Exception ex)
            {
                // Any exception from copying, crypto calls or zipping is appended to the messages
                // already gathered, and the call returns false.
                if (err_msg != "") err_msg += "\r\n";
                err_msg += ex.Message;

                return false;
            }

            return true;
        }
    }
}
