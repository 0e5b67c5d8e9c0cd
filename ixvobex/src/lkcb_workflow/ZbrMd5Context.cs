/*
 * Packs and unpacks the paired ZBR.md5 file sets and reports on each run. CbZbrMd5Context runs one
 * operation in a per-session temp folder. Outgoing: checks the zip against its md5, signs the zip,
 * zips zip plus signature, encrypts that bundle to two recipients, then writes the result and a
 * fresh md5. Incoming: checks two md5 files, decrypts, copies the result with a new md5, then
 * verifies the signature. Each run fills one CbZbrOperationInfo. Its finally block then writes the
 * decryption report (incoming only), sends mail notifications, and logs an event on success.
 */
using ixvobex;
using System;
using System.IO;
using System.Collections.Generic;
using static ixvobex.RCCryptoContext;
using ICSharpCode.SharpZipLib.Zip;

namespace lkcb_workflow
{   
    // ==================================================================
    // ==================================================================
    public class CbZbrOperationInfo
    {
        public CbZbrMd5Context.EZBRMd5OpType op_type;
        public bool is_succesfull;

        public List<string> input_files = new List<string>();
        public List<string> res_files = new List<string>();

        public DateTime dt_processing = DateTime.MinValue;

        public string info_err_msg = "";

        /// <summary>
        /// Null until the encrypt/decrypt step either succeeds (true) or records an error through
        /// set_enc_op_err_msg (false).
        /// </summary>
        public bool? enc_op_success_flag = null;
        public string enc_err_msg = "";
        public string enc_err_code = "";

        /// <summary>
        /// Same three-state meaning as the encryption flag, for signing or signature verification.
        /// </summary>
        public bool? sig_op_success_flag = null;
        public string sig_err_msg = "";
        public string sig_err_code = "";


        /// <summary>
        /// Set only by try_save_report. Once set, get_evt_info adds the report path to the long
        /// text.
        /// </summary>
        public string save_report_path = "";

        // ---------------------------------------------------------------
        public CbZbrOperationInfo(List<string> _in_files, CbZbrMd5Context.EZBRMd5OpType _op_type)
        {
            // Copies the entries, so later changes to the caller's list do not alter the recorded
            // inputs.
            for (int i = 0; i < _in_files.Count; i++)
            {
                input_files.Add(_in_files[i]);
            }

            op_type = _op_type;
            dt_processing = DateTime.Now;
        }

        // ---------------------------------------------------------------
        public void add_result_file(string _res_file)
        {
            res_files.Add(_res_file);
        }

        // ---------------------------------------------------------------
        public string get_multy_line_note_info_string()
        {
            return get_evt_info(false);
        }

        /// <summary>
        /// Builds the event text. is_short stops after the first sentence (file set name plus
        /// success or error). Otherwise it appends the operation type, input and result files, the
        /// outcome and the report path.
        /// </summary>
        public string get_evt_info(bool is_short)
        {
            string es_num = "";
            string ret_val;

            // For encryption, the name shown is the file name of the last input with a .zip
            // extension; "A.zip" and "A.zip.md5" give "A.zip". For decryption, every input
            // overwrites es_num, so the last input's base name is used.
            if (op_type == CbZbrMd5Context.EZBRMd5OpType.ZBR_MD5_ENCR)
            {
                for (int i = 0; i < input_files.Count; i++)
                {
                    if (Path.GetExtension((input_files[i])).ToLower() == ".zip")
                    {
                        es_num = Path.GetFileName(input_files[i]);
                    }
                }
            }
            else
            {
                for (int i = 0; i < input_files.Count; i++)
                {
                    es_num = ZbrMd5Factory.get_base_short_fname_from_fpath(input_files[i]);
                }
            }

            ret_val = "Обработаны новые файлы, связанные с ЭС " + es_num + " - ";

            if (is_succesfull)
            {
                ret_val += "успешно.";
            }
            else
            {
                ret_val += "с ошибкой!";
            }

            if (is_short)
            {
                return ret_val;
            }
            // -------------------------------------
            ret_val += "\r\n";

            ret_val += "Тип операции: ";

            if (op_type == CbZbrMd5Context.EZBRMd5OpType.ZBR_MD5_ENCR)
            {
                ret_val += "шифрование + УКЭП + архивация.\r\n";
            }
            else
            {
                ret_val += "расшифровка, проверка подписи.\r\n";
            }

            ret_val += "\r\nВходные файлы:\r\n";

            for (int i = 0; i < input_files.Count; i++)
            {
                ret_val += "   " + input_files[i] + "\r\n";
            }

            if (res_files.Count > 0)
            {
                ret_val += "Файлы результата:\r\n";

                for (int i = 0; i < res_files.Count; i++)
                {
                    ret_val += "   " + res_files[i] + "\r\n";
                }
            }

            ret_val += "Результат: ";

            if ( is_succesfull )
            {
                ret_val += "успешно.";
            }
            else
            {
                // On failure the outcome line carries info_err_msg, which both process methods set
                // in their outer catch.
                ret_val += info_err_msg;
            }
            ret_val += "\r\n";

            if (save_report_path != "")
            {
                ret_val += "Отчет о выполнении операции сохранен в файле:\r\n   " + save_report_path;
            }

            return ret_val;
        }

        /// <summary>
        /// Any type other than decryption gets the encryption label.
        /// </summary>
        public string get_notify_type_st()
        {
            if (op_type == CbZbrMd5Context.EZBRMd5OpType.ZBR_MD5_DECR)
            {
                return "ZBR.md5 (расшифровка)";
            }

            return "ZBR.md5 (шифрование)";
        }


        /// <summary>
        /// Marks the step as failed (false), not merely unset, so try_save_report reports it as
        /// failed.
        /// </summary>
        public void set_enc_op_err_msg(string err_msg)
        {
            enc_op_success_flag = false;
            enc_err_msg = err_msg;
        }

        public void set_sig_op_err_msg(string err_msg)
        {
            sig_op_success_flag = false;
            sig_err_msg = err_msg;
        }

        /// <summary>
        /// Writes DECRYPTION_REPORT.txt into result_dir as key=value lines and records its path. A
        /// null or false encryption flag both give decryption_success=false. The error text comes
        /// from enc_err_msg if set, else from info_err_msg. A null signature flag gives
        /// "signature_valid=" with no value.
        /// </summary>
        public bool try_save_report(string result_dir)
        {            
            string report_file_name = Path.Combine(result_dir, "DECRYPTION_REPORT.txt");
            string report_file_content = "";

            // A run that failed before decryption, such as a bad md5, leaves the flag null. It
            // still reports decryption_success=false, with the text taken from info_err_msg.
            if ( !enc_op_success_flag.HasValue || enc_op_success_flag == false )
            {
                report_file_content += "decryption_success=false\r\n";

                if (enc_err_code != "")
                {
                    report_file_content += "decryption_error_code=" + enc_err_code + "\r\n";
                }

                if (enc_err_msg != "")
                {
                    report_file_content += "decryption_error_text=" + enc_err_msg + "\r\n";
                }
                else if(info_err_msg != "")
                {
                    report_file_content += "decryption_error_text=" + info_err_msg + "\r\n";
                }

            }
            else
            {
                report_file_content += "decryption_success=true\r\n";
            }



            if( sig_op_success_flag.HasValue )
            {
                if ( sig_op_success_flag == true )
                {
                    report_file_content += "signature_valid=true";
                }
                else
                {
                    report_file_content += "signature_valid=false";

                    if (sig_err_code != "")
                    {
                        report_file_content += "\r\nsignature_error_code=" + sig_err_code;
                    }

                    if (sig_err_msg != "")
                    {
                        report_file_content += "\r\nsignature_error_text=" + sig_err_msg;
                    }
                }
            }
            else
            {
                report_file_content += "signature_valid=";
            }
            
            // Removes any report left by an earlier run into the same result folder before writing
            // the new one.
            System.IO.File.Delete(report_file_name);
            File.WriteAllText(report_file_name, report_file_content);

            save_report_path = report_file_name;
            return true;
        }

    }


    // ==================================================================
    // ==================================================================
    public class CbZbrMd5Context
    {
        protected PsDb db_conn;
        protected RCWorkContext wc;

        public enum EZBRMd5OpType
        {
            ZBR_MD5_DECR,
            ZBR_MD5_ENCR            
        }

        protected EZBRMd5OpType op_type;
        protected String dir_tmp = "";

        /// <summary>
        /// Filled by set_notify_list. send_process_notify walks it after every process call.
        /// </summary>
        protected List<RCNotifyZBRBraririo> notyfies = new List<RCNotifyZBRBraririo>();

        // ------------------------------------------------
        public CbZbrMd5Context(PsDb db_c, String prog_dir, RCWorkContext _wc, EZBRMd5OpType _op_type)
        {
            // op_type must be set before init_dirs, because the temp folder prefix (in_ or out_)
            // depends on it.
            wc = _wc;
            db_conn = db_c;
            op_type = _op_type;

            init_dirs(prog_dir);
        }

        // ------------------------------------------------
        protected void init_dirs(String _prog_data_dir)
        {
            String sess_guid = base_utils.create_file_guid();
            String base_tmp_dir = _prog_data_dir + "\\zbr_md5";
            String tmp_dn;

            tmp_dn = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_");

            if ( !Directory.Exists(base_tmp_dir) )
            {
                Directory.CreateDirectory(base_tmp_dir);
            }

            if ( !Directory.Exists(base_tmp_dir) )
            {
                throw new SystemException("Не удалось инициализировать папку \"" + base_tmp_dir + "\"");
            }

            String op_name_pr = "";

            if (op_type == EZBRMd5OpType.ZBR_MD5_DECR)
            {
                dir_tmp = base_tmp_dir  + "\\in_" + tmp_dn + sess_guid;
                op_name_pr = "in_";
            }
            else
            {
                dir_tmp = base_tmp_dir + "\\out_" + tmp_dn + sess_guid;
                op_name_pr = "out_";
            }

            Directory.CreateDirectory(dir_tmp);

            if (!Directory.Exists(dir_tmp))
            {
                Directory.CreateDirectory(dir_tmp);
            }            

            if ( !Directory.Exists(dir_tmp) )
            {
                throw new SystemException("Не удалось инициализировать папку \"" + dir_tmp + "\"");
            }

            // ---------------------------------------
            // clear cache folders of previous sessions (older than ten days)
            string clear_msg = "";
            file_utils.clear_subfolder_older(base_tmp_dir, 10, op_name_pr, out clear_msg);

            // A failed cleanup is only logged as a warning; the new session folder is already in
            // place, so construction still succeeds.
            if (clear_msg != "")
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки временной папки для KYC", clear_msg);
            }

        }

        // ---------------------------------------------------------------
        public void set_notify_list(List<RCNotifyZBRBraririo> not_list)
        {
            for (int i = 0; i < not_list.Count; i++)
            {
                notyfies.Add((RCNotifyZBRBraririo)not_list[i]);
            }
        }

        // ---------------------------------------------------------------
        public void clear_tmp_dirs()
        {
            System.IO.Directory.Delete(dir_tmp, true);
        }

        // ---------------------------------------------------------------
        protected void make_out_zip_file(List<string> files, string dest_file)
        {
            FileStream out_fs = new FileStream(dest_file, FileMode.Create, FileAccess.Write, FileShare.Read);
            ZipOutputStream s = new ZipOutputStream(out_fs);
            try
            {

            s.UseZip64 = UseZip64.Off;

            for ( int i = 0; i < files.Count; i++ )
            {
                byte[] data_to_write = File.ReadAllBytes(files[i]);

                ZipEntry newEntry = new ZipEntry(Path.GetFileName(files[i]));
                s.PutNextEntry(newEntry);
                s.Write(data_to_write, 0, data_to_write.Length);
                s.CloseEntry();
            }

            out_fs.Flush();
            }
            finally
            {
            // Closing the zip stream in finally finishes the archive and releases dest_file even
            // when reading an input throws partway.
            s.Close();
            }
        }

        // ------------------------------------------------
        public bool process_es_out(List<String> full_es_pathes, out String critical_error_txt, RCCryptoContact ab_sign,
                                   RCCryptoContact ab_cb_recv, RCCryptoContact ab_ko_enc, String encr_base_dir, String encr_alg_str)
        {
            critical_error_txt = "";
            bool ret_val = false;            

            CbZbrOperationInfo op_info = new CbZbrOperationInfo(full_es_pathes, EZBRMd5OpType.ZBR_MD5_ENCR);

            String out_dir = "";
            try
            {
                bool zip_md5_found_flag = false;
                bool zip_found_flag = false;

                string zip_file_name = "";

                // The count is checked first, so any other number of files fails before names are
                // examined.
                if ( full_es_pathes.Count != 2 )
                {
                    throw new Exception("количество входных файлов - должно быть 2!");
                }

                for (int i = 0; i < full_es_pathes.Count; i++)
                {
                    string lower_fname = Path.GetFileName(full_es_pathes[i]).ToLower();
                    string lower_base_fname  = Path.GetFileNameWithoutExtension(full_es_pathes[i]).ToLower();

                    // Only a .md5 whose remaining name ends in .zip counts. For example,
                    // "a.zip.md5" has the name without extension "a.zip" and matches, but "a.md5"
                    // does not.
                    if ( Path.GetExtension(full_es_pathes[i]).ToLower() == ".md5")
                    {
                        if (lower_base_fname.EndsWith(".zip"))
                        {
                            zip_md5_found_flag = true;
                        }
                    }
                    else if( lower_fname.EndsWith(".zip") )
                    {
                        zip_found_flag = true;
                        // For "ES1.zip", zip_file_name becomes "ES1". It becomes the stem of every
                        // output name.
                        zip_file_name = Path.GetFileNameWithoutExtension(full_es_pathes[i]);
                    }
                }

                // The base path is expanded by RCStrProcessor and reduced to a directory. This
                // method does not create that directory, so a missing one aborts the run.
                out_dir = file_utils.get_directory_name(RCStrProcessor.fill_res_value_mini_n_x(encr_base_dir, null));
                                
                if (!Directory.Exists(out_dir))
                {
                    throw new Exception("Ошибка создания директории:" + out_dir);
                }

                if (!zip_md5_found_flag)
                {
                    throw new Exception("Среди входных файлов процедуры не найден md5 к zip-файлу архива!");
                }

                if (!zip_found_flag)
                {
                    throw new Exception("Среди входных файлов процедуры не найден zip-файл архива!");
                }

                string md5_in_file = "";
                string zip_in_file = "";

                string ab_tmp_path = "";

                // The inputs are copied into the session folder, and all later steps work on the
                // copies, not the originals.
                for (int i = 0; i < full_es_pathes.Count; i++)
                {
                    String dest_file_f = Path.Combine(dir_tmp, Path.GetFileName(full_es_pathes[i]));

                    if ( !file_utils.safe_copy_file(full_es_pathes[i], dest_file_f, out ab_tmp_path) )
                    {
                        throw new Exception("Не могу скопировать входной файл во временную папку кэша - " + full_es_pathes[i]);
                    }

                    if ( Path.GetExtension(full_es_pathes[i]).ToLower() == ".md5" )
                    {
                        md5_in_file = dest_file_f;
                    }
                    else if( Path.GetExtension(full_es_pathes[i]).ToLower() == ".zip" )
                    {
                        zip_in_file = dest_file_f;
                    }
                }

                // The zip copy must match its md5 file before anything is signed.
                if ( !ZbrMd5Factory.check_md5( zip_in_file, md5_in_file ) )
                {
                    throw new Exception("Ошибка проверки md5, файл - " + Path.GetFileName(md5_in_file));
                }


                string sig_file_name = "";

                // ------------
                try
                {
                    // sig_file_name is passed by ref and receives the signature path. That path is
                    // packed next to the zip below.
                    RCCryptoContext.SignFile(zip_in_file, ab_sign, true, ref sig_file_name, RCCryptoContext.ERCSignCryptoMode.RC_SIGN_NONE);
                }
                catch (System.Exception ex)
                {
                    // Records the signing failure on op_info, then rethrows so the outer catch
                    // marks the whole run failed.
                    op_info.set_sig_op_err_msg(ex.Message);
                    throw new Exception(ex.Message);
                }

                op_info.sig_op_success_flag = true;

                // -------------
                string base_pacm_env_dir = Path.GetFileNameWithoutExtension(zip_file_name) + ".tpt.zip";
                
                string zip_no_enc_dest = Path.Combine(dir_tmp, base_pacm_env_dir);
                List<String> files_for_zip = new List<string>();

                files_for_zip.Add(zip_in_file);
                files_for_zip.Add(sig_file_name);                    

                make_out_zip_file(files_for_zip, zip_no_enc_dest);

                List<RCCryptoContact> contact_list = new List<RCCryptoContact>();

                // Both contacts are passed as recipients of the one encrypted file.
                contact_list.Add(ab_cb_recv);
                contact_list.Add(ab_ko_enc);

                string out_file_fname = zip_no_enc_dest + ".enc";

                try
                {
                    // The algorithm is chosen by looking up encr_alg_str through
                    // get_crypto_alg_oid_by_st.
                    RCCryptoContext.EncryptFile(zip_no_enc_dest, out_file_fname, contact_list, RCCryptoContext.get_crypto_alg_oid_by_st(encr_alg_str));
                }
                catch (System.Exception ex)
                {
                    op_info.set_enc_op_err_msg(ex.Message);
                    throw new Exception(ex.Message);
                }

                op_info.enc_op_success_flag = true;

                // ---------------
                string out_md5_st = ZbrMd5Factory.add_md5_to_file(out_file_fname, "");

                string dest_enc_fpath = Path.Combine(out_dir, Path.GetFileName(out_file_fname));
                string dest_md5_fpath = Path.Combine(out_dir, Path.GetFileName(out_md5_st));
                
                if (!file_utils.safe_copy_file(out_file_fname, dest_enc_fpath, out ab_tmp_path))
                {
                    throw new Exception("Ошибка копирования файла в папку результата - " + dest_enc_fpath);
                }

                if (!file_utils.safe_copy_file(out_md5_st, dest_md5_fpath, out ab_tmp_path))
                {
                    throw new Exception("Ошибка копирования файла в папку результата - " + dest_md5_fpath);
                }

                // Result files are recorded only after both copies succeed, so a failed copy
                // leaves the result list empty.
                op_info.add_result_file(dest_enc_fpath);
                op_info.add_result_file(dest_md5_fpath);
                
                op_info.is_succesfull = true;
                ret_val = true;
            }
            catch(Exception e)
            {                
                critical_error_txt = e.Message;
                op_info.info_err_msg = "Ошибка обработки - " + e.Message;
                op_info.is_succesfull = false;
            }
            finally
            {
                // Notifications go out on success and failure alike. The event log entry is
                // written only on success. No report file is written for this direction.
                send_process_notify(op_info);

                if (op_info.is_succesfull)
                {
                    new REventContext(wc, op_info.get_evt_info(true), op_info.get_evt_info(false)).log();
                }                    
            }
            
            return ret_val;
        }

        // ------------------------------------------------
        public bool process_es_in(List<String> full_es_pathes, 
                                  out String critical_error_txt, 
                                  RCCryptoContact ab_decr, 
                                  String decr_base_dir)
        {
            bool ret_val = false;
            critical_error_txt = "";

            CbZbrOperationInfo op_info = new CbZbrOperationInfo(full_es_pathes, EZBRMd5OpType.ZBR_MD5_DECR);

            String out_dir = "";
            
            try
            {
                bool sig_md5_flag = false;
                bool enc_md5_flag = false;

                bool sig_file_flag = false;
                bool enc_file_flag = false;

                string fbase_name = "";
                string out_dn_base = "";
                string corrected_fbase_name = "";

                if ( full_es_pathes.Count != 4 )
                {
                    throw new Exception("количество входных файлов - должно быть 4!");
                }

                for (int i = 0; i < full_es_pathes.Count; i++)
                {
                    string lfname = Path.GetFileName(full_es_pathes[i]).ToLower();
                    string base_fname = Path.GetFileNameWithoutExtension(full_es_pathes[i]).ToLower();

                    if (Path.GetExtension(full_es_pathes[i]).ToLower() == ".md5")
                    {
                        if (base_fname.EndsWith(".sig"))
                        {
                            sig_md5_flag = true;
                        }

                        if (base_fname.EndsWith(".enc"))
                        {
                            enc_md5_flag = true;
                        }
                    }
                    else
                    {
                        if (lfname.EndsWith(".sig"))
                        {
                            sig_file_flag = true;
                        }

                        if (lfname.EndsWith(".enc"))
                        {
                            enc_file_flag = true;
                        }
                    }

                    // For an md5 file the check uses the name without ".md5". Example:
                    // "ES_1.xml.sig.md5" gives "es_1.xml.sig". Up to two more extensions are then
                    // stripped, giving "es_1". Any remaining dots become underscores.
                    // "es_1.xml.enc" gives the same "es_1", so the set passes.
                    out_dn_base = (Path.GetExtension(full_es_pathes[i]).ToLower() == ".md5") ? base_fname : lfname;

                    corrected_fbase_name = out_dn_base;

                    if (Path.GetExtension(corrected_fbase_name) != "")
                    {
                        corrected_fbase_name = Path.GetFileNameWithoutExtension(corrected_fbase_name);
                        if (Path.GetExtension(corrected_fbase_name) != "")
                        {
                            corrected_fbase_name = Path.GetFileNameWithoutExtension(corrected_fbase_name);
                        }

                        corrected_fbase_name = corrected_fbase_name.Replace('.', '_');
                    }


                    // The first file sets the base name and each later one must match it, ignoring
                    // case. A mismatch aborts before any folder is created.
                    if (fbase_name != "")
                    {
                        if (fbase_name.ToLower() != corrected_fbase_name.ToLower())
                        {
                            throw new Exception("не соответствие имен среди входных файлов процедуры!");
                        }
                    }

                    fbase_name = corrected_fbase_name;
                }

                string res_dir = file_utils.get_directory_name(RCStrProcessor.fill_res_value_mini_n_x(decr_base_dir, null));

                if ( !Directory.Exists(res_dir) )
                {
                    throw new Exception("Ошибка создания директории:" + res_dir);
                }

                if ( !res_dir.EndsWith("\\") )
                {
                    res_dir += "\\";
                }

                res_dir += fbase_name;

                if (!Directory.Exists(res_dir))
                {
                    Directory.CreateDirectory(res_dir);
                }

                // out_dir is set before the checks for missing file kinds. From here on, any
                // failure still produces a report in the result subfolder.
                out_dir = res_dir;

                if (!sig_md5_flag)
                {
                    throw new Exception("Среди входных файлов процедуры не найден md5 к файлу подписи!");
                }

                if (!enc_md5_flag)
                {
                    throw new Exception("Среди входных файлов процедуры не найден md5 к зашифрованному файлу .enc!");
                }

                if (!sig_file_flag)
                {
                    throw new Exception("Среди входных файлов процедуры не найден файл подписи!");
                }

                if (!enc_file_flag)
                {
                    throw new Exception("Среди входных файлов процедуры не найден зашифрованный файл .enc!");
                }


                string sig_file = "";
                string enc_md5_file = "";
                string enc_file = "";
                string sig_md5_file = "";

                string ab_tmp_path = "";
                string err_msg;

                for (int i = 0; i < full_es_pathes.Count; i++)
                {
                    String dest_file_f = Path.Combine(dir_tmp, Path.GetFileName(full_es_pathes[i]));

                    if (!file_utils.safe_copy_file(full_es_pathes[i], dest_file_f, out ab_tmp_path))
                    {
                        throw new Exception("Не могу скопировать входной файл во временную папку кэша - " + full_es_pathes[i]);
                    }

                    if (Path.GetExtension(full_es_pathes[i]).ToLower() == ".md5")
                    {
                        if (Path.GetFileNameWithoutExtension(full_es_pathes[i]).ToLower().EndsWith(".enc"))
                        {
                            enc_md5_file = dest_file_f;
                        }
                        else if (Path.GetFileNameWithoutExtension(full_es_pathes[i]).ToLower().EndsWith(".sig"))
                        {
                            sig_md5_file = dest_file_f;
                        }
                    }
                    else if (Path.GetExtension(full_es_pathes[i]).ToLower() == ".enc")
                    {
                        enc_file = dest_file_f;
                    }
                    else if (Path.GetExtension(full_es_pathes[i]).ToLower() == ".sig")
                    {
                        sig_file = dest_file_f;
                    }
                }

                // Both md5 checks run on the temp copies and must pass before decryption is
                // attempted.
                if (!ZbrMd5Factory.check_md5(enc_file, enc_md5_file))
                {
                    throw new Exception("Ошибка проверки md5, файл - " + Path.GetFileName(enc_md5_file));
                }

                if (!ZbrMd5Factory.check_md5(sig_file, sig_md5_file))
                {
                    throw new Exception("Ошибка проверки md5, файл - " + Path.GetFileName(sig_md5_file));
                }

                string ab_err_pasr = "";

                // Stripping ".enc" gives the decrypted file's name, such as "ES_1.xml". The path
                // is passed by ref, so the decrypt call may change it, and the changed path is
                // what gets copied.
                string tmp_dec_file = Path.Combine(dir_tmp, Path.GetFileNameWithoutExtension(enc_file));

                if (!RCCryptoContext.DecryptFile_no_exc(enc_file, ref tmp_dec_file, ab_decr, out ab_err_pasr, false))
                {
                    op_info.set_enc_op_err_msg(ab_err_pasr);
                    throw new Exception(ab_err_pasr);
                }

                // The md5 is made for the decrypted file, not the encrypted one.
                string result_md5_encoded = ZbrMd5Factory.add_md5_to_file(tmp_dec_file, "");

                string dest_xml_file_name = Path.Combine(out_dir, Path.GetFileName(tmp_dec_file));
                string dest_md5_file_name = Path.Combine(out_dir, Path.GetFileName(result_md5_encoded));

                if (!file_utils.safe_copy_file(tmp_dec_file, dest_xml_file_name, out ab_tmp_path))
                {
                    throw new Exception("Ошибка копирования файла в папку результата - " + dest_xml_file_name);
                }

                if (!file_utils.safe_copy_file(result_md5_encoded, dest_md5_file_name, out ab_tmp_path))
                {
                    throw new Exception("Ошибка копирования файла в папку результата - " + dest_md5_file_name);
                }

                op_info.add_result_file(dest_xml_file_name);
                op_info.add_result_file(dest_md5_file_name);

                // Decryption and copying finish before the signature is checked. So when
                // verification fails, the decrypted files are already in out_dir and the report
                // says decryption_success=true with signature_valid=false.
                op_info.enc_op_success_flag = true;

                // ---------------------
                if ( !RCCryptoContext.VerifySignFile_no_exc(sig_file, out err_msg) )
                {
                    op_info.set_sig_op_err_msg(err_msg);
                    throw new Exception("Ошибка проверки подписи - " + err_msg);
                }

                op_info.sig_op_success_flag = true;

                // -------------------
                op_info.is_succesfull = true;
                ret_val = true;
            }
            catch(Exception e)
            {
                critical_error_txt = e.Message;
                op_info.info_err_msg = "Ошибка обработки - " + e.Message;
                op_info.is_succesfull = false;
            }
            finally
            {
                // The report is saved before notifying, so the notification text can include the
                // report path through save_report_path.
                if ( out_dir != "" && !op_info.try_save_report(out_dir) )
                {
                    new REventContext(wc, ELogLevel.UA_LOG_WARN, "Не удалось сохранить файл отчета об операции...", "Не удалось сохранить файл отчета об операции...\r\nВыходная директория: " + out_dir).log();
                }

                send_process_notify(op_info);

                if ( op_info.is_succesfull )
                {
                    new REventContext(wc, op_info.get_evt_info(true), op_info.get_evt_info(false)).log();
                }                    
            }

            return ret_val;
        }

        // ------------------------------------------------
        public void send_process_notify(CbZbrOperationInfo op_info)
        {
            // get global settings from local db !!!
            RCSmtpNoterConfig smtp_conf = (new RCLocalDbConfig(db_conn)).get_current_smtp_noter_config();

            if (!smtp_conf.noter_on)
            {
                return;
            }

            for (int i = 0; i < notyfies.Count; i++)
            {
                // A notifier set to only_errors gets failed runs only. Every other notifier gets
                // every run.
                if (!notyfies[i].only_errors || !op_info.is_succesfull)
                {
                    notyfies[i].try_send_notify_on_new_messages_inc(smtp_conf, op_info);
                }
            }
        }
    }

    // ==================================================================
    // ==================================================================
    // ==================================================================    
}
