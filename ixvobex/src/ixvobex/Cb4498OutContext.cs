/*
 * Builds outgoing archives and hands them to the send step, either from an existing archive or
 * from a batch of queued input files. The input is copied into a fresh numbered folder under a
 * per-run temporary directory. Unless the static debug flag is set, the archive is gzipped,
 * encrypted for the recipient and signed, all in place. It is then wrapped in a transport archive:
 * a zip when sending mode is on or the "xz" chapter is enabled, an ARJ otherwise. Finally it is
 * either sent through the epvv_workflow factory or only logged. The constructor must run first,
 * because it loads the config and creates the run directory that every helper writes under. The
 * batch overload consumes Cb4498OutFileEnumerator queues, so each call shrinks them.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.IO.Compression;

namespace ixvobex
{
    internal class Cb4498OutContext
    {
        /// <summary>
        /// When set, both arch_next overloads skip signing-context setup, gzip, encryption, signing
        /// and close_all, so the archive stays unencoded; being static it affects every instance in
        /// the process.
        /// </summary>
        public static bool          debug_dont_use_signature;
        
        protected PsDb       db_conn;
        /// <summary>
        /// Loaded once in the constructor and later only asked whether the "xz" chapter is enabled,
        /// so a database change is seen only by a newly created context.
        /// </summary>
        protected epvv_workflow.RCSvkRFoivConfig    epvv_svk_config;
        protected RCWorkContext     wc;

        /// <summary>
        /// Order matters: db_conn must be set before the config is read. init_dirs throws
        /// SystemException when it cannot create its folders, so no instance exists without a run
        /// directory.
        /// </summary>
        public Cb4498OutContext(string prog_dir, PsDb _db_conn, RCWorkContext work_context)
        {
            db_conn = _db_conn;
            epvv_svk_config = new RCLocalDbConfig(db_conn).get_current_svk_foiv_config();
            init_dirs(prog_dir);
            wc = work_context;
        }

        /// <summary>
        /// Shared by both subdirectory helpers, so folder numbers never repeat within one instance:
        /// a first create_local_subdir gives "000001", and a following create_local_subdir_arch
        /// gives "arch_000002".
        /// </summary>
        protected int dir_subd_counter = 1;
        private string create_local_subdir()
        {
            // Post-increment uses the current value, then moves on; "D6" zero-pads to six digits,
            // so 7 becomes "000007".
            string ffn = dir_tmp_out + "\\" + (dir_subd_counter++).ToString("D6");
            Directory.CreateDirectory(ffn);
            return ffn;
        }

        private string create_local_subdir_arch()
        {
            string ffn = dir_tmp_out + "\\arch_" + (dir_subd_counter++).ToString("D6");
            Directory.CreateDirectory(ffn);
            return ffn;
        }

        /// <summary>
        /// Empty until init_dirs runs; every path built by the subdirectory helpers starts here.
        /// </summary>
        protected string dir_tmp_out = "";

        /// <summary>
        /// Captured once at construction; get_next_ko_arch_fname takes its date from here, while
        /// the batch arch_next reads DateTime.Now on each call.
        /// </summary>
        DateTime        dt_now = DateTime.Now;

        /// <summary>
        /// The run directory is "&lt;prog dir&gt;\4498p\out\" + a "yyyy_MM_dd_HH_mm_ss_" timestamp
        /// + the value from base_utils.create_file_guid, so each context gets its own folder even
        /// when two start in the same second.
        /// </summary>
        protected void init_dirs(string _prog_data_dir)
        {
            string mmg_out_internal = base_utils.create_file_guid();
            string _4498_root_dir_out = _prog_data_dir + "\\4498p";
            string _date_time_out = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_");
            if (!Directory.Exists(_4498_root_dir_out))
            {
                Directory.CreateDirectory(_4498_root_dir_out);
            }

            // Directory.CreateDirectory is not relied on alone; the Exists re-check is what turns
            // a missing folder into a SystemException.
            if (!Directory.Exists(_4498_root_dir_out))
            {
                throw new SystemException("Не удалось инициализировать папку \"" + _4498_root_dir_out + "\"");
            }

            dir_tmp_out = _4498_root_dir_out + "\\out\\" + _date_time_out + mmg_out_internal;
            Directory.CreateDirectory(dir_tmp_out);

            if (!Directory.Exists(dir_tmp_out))
            {
                throw new SystemException("Не удалось инициализировать папку \"" + dir_tmp_out + "\"");
            }

            string err;
            // Clears older run folders under "out"; a cleanup error only logs a warning, and
            // construction still completes.
            file_utils.clear_subfolder_older(_4498_root_dir_out + "\\out\\", 10, "", out err);
            if (err != "")
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки временной папки для 4498", err).log();
            }
        }

        /// <summary>
        /// Replaces the file with its gzip-compressed content under the same name, reading the
        /// whole file into memory. Any exception is rethrown as SystemException with the original
        /// message appended.
        /// </summary>
        protected static void gzip_pack(string f_in)
        {
            string f_in_gz = f_in + ".gz";
            // FileMode.CreateNew below throws if the .gz already exists, so a leftover from an
            // earlier call is removed first.
            if (File.Exists(f_in_gz))
            {
                File.Delete(f_in_gz);
            }

            try
            {
                byte[] content = File.ReadAllBytes(f_in);
                using (FileStream fs = new FileStream(f_in_gz, FileMode.CreateNew))
                {
                    using (GZipStream gzs = new GZipStream(fs, CompressionMode.Compress, false))
                    {
                        gzs.Write(content, 0, content.Length);
                        gzs.Flush();
                    }
                }

                File.Delete(f_in);

                // The first move may fail while the name is briefly held. After a one-second pause
                // the target is deleted and the move retried once; a second failure goes to the
                // outer catch.
                bool first_out_ok = false;
                try
                {
                    File.Move(f_in_gz, f_in);
                    first_out_ok = true;
                }
                catch (Exception)
                {
                    Thread.Sleep(1000);
                }

                if (!first_out_ok)
                {
                    File.Delete(f_in);
                    File.Move(f_in_gz, f_in);
                }
            }
            catch (Exception e)
            {
                throw new SystemException("Ошибка сжатия файла GZIP:" + e.Message);
            }
            finally
            {
                // On success the .gz was already renamed away, so this only removes a partial
                // compressed file after a failure.
                if (File.Exists(f_in_gz))
                {
                    File.Delete(f_in_gz);
                }
            }
        }


        /// <summary>
        /// A non-empty preff_arch_name is returned unchanged and skips all checks. Otherwise
        /// bk_code must be exactly 9 characters. All three branches call get_ird_val with the same
        /// arguments; only the suffix differs ("101", "201" or "000"), and pr101 takes precedence
        /// over pr201. Example: value "007" with digit3 false becomes "07", giving "DIFM_" +
        /// bk_code + "_" + the construction date as yyyyMMdd + "_07_000".
        /// </summary>
        protected string get_next_ko_arch_fname(string bk_code, bool pr101, bool pr201, 
            bool digit3, 
            RCStrProcessor str_proc, string preff_arch_name)
        {
            if (preff_arch_name != "")
            {
                return preff_arch_name;
            }

            if (bk_code.Length != 9)
            {
                throw new Exception("код БИК - должен быть 9 символов");
            }

            string  ggg = "";
            string  kkk = "D3";
            string  coff = "000";

            if (pr101)
            {
                ggg = str_proc.get_ird_val(1070, kkk, false, 0);
                coff = "101";
            }
            else if (pr201)
            {
                ggg = str_proc.get_ird_val(1070, kkk, false, 0);
                coff = "201";
            }
            else
            {
                ggg = str_proc.get_ird_val(1070, kkk, false, 0);
            }


            // Only one leading zero is dropped, and only when the value is non-empty, since ggg[0]
            // is read.
            if (!digit3)
            {
                if (ggg[0] == '0')
                {
                    ggg = ggg.Substring(1);
                }
            }

            string f_name = "DIFM_" + bk_code + "_" + dt_now.ToString("yyyyMMdd") + "_" + ggg + "_" + coff;
            return f_name;
        }

        /// <summary>
        /// Keeps the original name from index 15 on, so names shorter than 15 characters throw
        /// ArgumentOutOfRangeException. Example: a 20-character name with index 3 gives "p407out_"
        /// + its last 5 characters + "p3.arj".
        /// </summary>
        protected string get_next_enclosed_arch_fname(string orig_arch_f_name, int local_file_idx)
        {
            return "p407out_" + orig_arch_f_name.Substring(15) + "p" + local_file_idx.ToString() + ".arj";
        }

        /// <summary>
        /// Writes a single zip entry named after the source file, overwriting dest_file via
        /// FileMode.Create. Errors are reported as false with err_msg rather than thrown; both
        /// arch_next overloads turn false into a SystemException.
        /// </summary>
        protected bool make_out_zip_file(string source_file, string dest_file, out string err_msg)
        {
            err_msg = "";
            try
            {
                FileStream fsOut = new FileStream(dest_file, /* overwrite */FileMode.Create, FileAccess.Write, FileShare.Read);

                // read file into byte array
                byte[] fsin = File.ReadAllBytes(source_file);

                ZipOutputStream fos = new ZipOutputStream(fsOut);
                ZipEntry fentry = new ZipEntry(Path.GetFileName(source_file));
                fos.PutNextEntry(fentry);

                fos.Write(fsin, 0, fsin.Length);
                fos.CloseEntry();

                // flush and close the FOS and OutputStreams
                fsOut.Flush();
                fos.Close();
            }
            catch (Exception ex)
            {
                err_msg = "Ошибка упакавки в zip: " + ex.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Single-archive path: copies source_arch_file into a fresh numbered folder, lists its
        /// entries with CRMyArj for the log, encodes the copy in place, wraps it for transport,
        /// then sends or logs. Every shown return is true; callers detect a skipped input by a
        /// non-empty err_msg, while failures after the copy step throw.
        /// </summary>
        public bool arch_next(string source_arch_file, RCSignaContact sc_from, RCSignaContact sc_to, RCStrProcessor str_proc, 
                    string nReg4, string nFil4, int max_mb_size, uint epvv_mode, 
                    out string err_msg, out string cache_arch_path, out string cache_tr_arch_path)
        {
            List<string> cache_f_list = new List<string>();
            err_msg = "";
            cache_arch_path = "";
            cache_tr_arch_path = "";

            string _next_out_arch_fname = Path.GetFileName(source_arch_file);

            string cache_base_dir = create_local_subdir();

            try
            {
                cache_arch_path = Path.Combine(cache_base_dir, _next_out_arch_fname);
                // All work is done on the copy, so the source archive itself is left as it was.
                File.Copy(source_arch_file, cache_arch_path);

                CRMyArj src_arch = new CRMyArj(cache_arch_path, true, null);
                src_arch.get_f_names(out cache_f_list, true);
            }
            catch (Exception e)
            {
                err_msg = e.Message;
                // True with err_msg set means "skip this input and go on", not "stop".
                return true;    //  NEXT !
            }

            // The signature config comes from the recipient contact; a null config is thrown
            // rather than reported through err_msg.
            RCSignaConf s_conf = sc_to.get_s_conf_ptr();
            if (s_conf == null)
            {
                throw new SystemException("arch_tran_tmp - NULL pointer SC-conf");
            }

            //  1.Подписывается тем ключом, который есть у контрагента (не учитывается).
            //  2.Зашифровывается тем ключом, который есть у контрагента.
            string sign_err = "";
            RCSignaContext sign_context = new RCSignaContext();
            if (!debug_dont_use_signature)
            {
                // Initialised only when signing is on, matching the close_all in the finally block
                // below.
                sign_context.init_sign_local(s_conf, out sign_err);
            }

            string out_msg = "";
            try
            {
                if (!debug_dont_use_signature)
                {
                    // Order is gzip, then encrypt for sc_to, then sign with s_conf, each
                    // overwriting the same path, so the signature is made over the encrypted
                    // bytes.
                    gzip_pack(cache_arch_path);

                    sign_context.encrypt_file(out sign_err,
                                        cache_arch_path,
                                        cache_arch_path,
                                        sc_to
                                        );
                    sign_context.sign_file(out sign_err,
                                         cache_arch_path,
                                         cache_arch_path,
                                         s_conf, false);
                }
            }
            finally
            {
                // Releases the signing context even when gzip, encryption or signing throws; the
                // exception still propagates to the caller.
                if (!debug_dont_use_signature)
                {
                    sign_context.close_all();
                    sign_context = null;
                }
            }

            // Size is taken after encoding, and is what the send step reports as internal_size.
            long encoded_file_size = file_utils.get_file_size(cache_arch_path, true, false);
            string next_transp_arch_name = Path.GetFileName(cache_arch_path);

            bool vpbr_enabled = epvv_svk_config.check_out_chapter_enabled("xz");

            // A non-short-circuit OR; both sides are already plain booleans. The gateway zip is
            // built whenever sending is on or the xz chapter is enabled, and a zip failure throws.
            if (epvv_mode != 0 | vpbr_enabled)
            {
                string err_msg_create = "";
                // The transport name comes from the factory, built from nReg4 and nFil4, not from
                // the archive name.
                next_transp_arch_name = epvv_workflow.RCRFoivFactory.make_new_tr_arch_name(new epvv_workflow.EnRFoivCharterType("xz"), nReg4, nFil4);

                cache_tr_arch_path = Path.Combine(cache_base_dir, next_transp_arch_name);

                if (!make_out_zip_file(cache_arch_path, cache_tr_arch_path, out err_msg_create))
                {
                    throw new SystemException(err_msg_create);
                }
            }
            else
            {
                // Drops the first three characters of the input archive name, so "ARHSPD1.arj"
                // becomes "SPD1.arj"; names shorter than three characters throw.
                cache_tr_arch_path = Path.Combine(cache_base_dir, _next_out_arch_fname.Substring(3));

                if (!CRMyArj.ArjFiles(new List<string>() { cache_arch_path }, cache_tr_arch_path, out out_msg))
                {
                    throw new SystemException("ошибка архивации - " );
                }
            }

            // Nonzero epvv_mode sends the transport archive, and mode 2 additionally marks it as a
            // test; mode 0 only logs what was built.
            if (epvv_mode != 0)
            {
                string send_out_letter_text = "";
                epvv_workflow.RCRFoivExArchInfo ned_info = new epvv_workflow.RCRFoivExArchInfo();
                ned_info.chapter_type = new epvv_workflow.EnRFoivCharterType("xz");
                ned_info.enclosed_arch_fname = _next_out_arch_fname;

                ned_info.internal_size = encoded_file_size;
                // Counts the entries listed from the archive, not the input files.
                ned_info.file_numb = cache_f_list.Count;
                if (epvv_mode == 2)
                {
                    ned_info.is_test = true;
                }

                bool vpbr_res = epvv_workflow.RCRFoivFactory.send_rfoiv_vpbr(db_conn,
                                cache_tr_arch_path, ned_info, nReg4, nFil4,
                                epvv_mode,
                                out send_out_letter_text);

                // The detailed text appends a numbered list such as "1 - name"; here the entries
                // are shown as get_f_names returned them, while the non-sending branch shows only
                // file names.
                string  l_msg_emai = send_out_letter_text;
                l_msg_emai += "\r\nСодержит файлы:";
                for (int ii = 0; ii < cache_f_list.Count; ii++)
                {
                    l_msg_emai += "\r\n   " + (ii + 1) + " - " + cache_f_list[ii];
                }

                // A failed send is logged as an error without the file list, and the method still
                // returns true.
                if (vpbr_res)
                {
                    new REventContext(wc, ELogLevel.UA_LOG_INFO, send_out_letter_text, l_msg_emai).log();
                }
                else
                {
                    new REventContext(wc, ELogLevel.UA_LOG_ERROR, send_out_letter_text).log();
                }
            }
            else
            {
                string summary_lmsg = "Сформирован новый архив - " + _next_out_arch_fname + " (трансп.архив " + Path.GetFileName(cache_tr_arch_path) + ")";
                string l_msg_emai = summary_lmsg;
                l_msg_emai += "\r\nСодержит файлы:";
                for (int ii = 0; ii < cache_f_list.Count; ii++)
                {
                    l_msg_emai += "\r\n   " + (ii + 1) + " - " + Path.GetFileName(cache_f_list[ii]);
                }

                new REventContext(wc, ELogLevel.UA_LOG_INFO, summary_lmsg, l_msg_emai).log();
            }

            return true;
        }

        /// <summary>
        /// Batch path. It picks one document type per call, trying OS, then SPD, then VBK, and
        /// takes the first whose queue is non-empty; it returns false only when all three are
        /// empty, which tells the caller to stop. It then gathers files of that type into one ARJ
        /// while their period string matches and the size limit holds, encodes it and sends or logs
        /// it as the other overload does.
        /// </summary>
        public bool arch_next(Cb4498OutFileEnumerator file_enum,
                              out List<string> source_files,
                              RCSignaContact sc_from, RCSignaContact sc_to, RCStrProcessor str_proc,
                              string nReg4, string nFil4, int max_mb_size, uint epvv_mode, 
                              out string err_msg, out string cache_arch_path, out string cache_tr_arch_path)
        {
            source_files = new List<string>();
            List<string> cache_f_list = new List<string>();
            err_msg = "";
            cache_arch_path = "";
            cache_tr_arch_path = "";
            string _next_input_file, _next_input_file_st_ggmmkk;

            // This initial value is always replaced by the chain below, or the method returns
            // before using it.
            EDocCb4498EsType doc_mode = EDocCb4498EsType.DOC_TYPE_4498_OS;  //  только один вид в +- одно прогоне !
            if (file_enum.get_next_input_es_file_for_mode(EDocCb4498EsType.DOC_TYPE_4498_OS, out _next_input_file) != "")
            {
                doc_mode = EDocCb4498EsType.DOC_TYPE_4498_OS;
            }
            else if (file_enum.get_next_input_es_file_for_mode(EDocCb4498EsType.DOC_TYPE_4498_SPD, out _next_input_file) != "")
            {
                doc_mode = EDocCb4498EsType.DOC_TYPE_4498_SPD;
            }
            else if (file_enum.get_next_input_es_file_for_mode(EDocCb4498EsType.DOC_TYPE_4498_VBK, out _next_input_file) != "")
            {
                doc_mode = EDocCb4498EsType.DOC_TYPE_4498_VBK;
            }
            else
            {
                return false;  //  всё
            }


            long current_size = 0;

            string cache_base_et, tmp_f;
            cache_base_et = create_local_subdir();
            // The returned path is not kept, but the call still creates an "arch_" folder and
            // advances the shared counter.
            create_local_subdir_arch();

            string _next_input_file_gg_mm_kk = "";
            try
            {
                // The enumerator is advanced only when a file is accepted, so a file that triggers
                // a break stays at the head of its queue for the next call.
                while ((_next_input_file = file_enum.get_next_input_es_file_for_mode(doc_mode, out _next_input_file_st_ggmmkk)) != "")
                {
                    //  один выходной 4498 архив - один отчетный период
                    if (_next_input_file_gg_mm_kk != _next_input_file_st_ggmmkk && _next_input_file_gg_mm_kk != "")
                    {
                        break;
                    }

                    _next_input_file_gg_mm_kk = _next_input_file_st_ggmmkk;

                    long nis = file_utils.get_file_size(_next_input_file, false, false);
                    // The empty file is advanced past and added to source_files before throwing,
                    // so the queue moves on; the catch then returns true with err_msg, and nothing
                    // is archived in this call.
                    if (nis == 0)
                    {                        
                        file_enum.advance_next_es_file(doc_mode);
                        source_files.Add(_next_input_file);
                        throw new SystemException("Входной файл " + _next_input_file + " нулевого размера!");
                    }

                    current_size += nis;

                    // Example: max_mb_size 5 gives 5,242,880 bytes; files of 3 MB and 3 MB break
                    // on the second, so only the first is archived. A single oversize first file
                    // is still taken because source_files is empty. The limit is computed in int,
                    // so max_mb_size must stay below 2048.
                    if (current_size > max_mb_size * 1024 * 1024 && source_files.Count > 0)
                    {
                        break;
                    }

                    file_enum.advance_next_es_file(doc_mode);
                    source_files.Add(_next_input_file);

                    tmp_f = Path.Combine(cache_base_et, Path.GetFileName(_next_input_file));
                    File.Copy(_next_input_file, tmp_f);
                    cache_f_list.Add(tmp_f);
                }
            }
            catch (Exception e)
            {
                err_msg = e.Message;
                return true;    //  NEXT !
            }

            // Nothing copied means nothing to pack; the outputs stay empty and the call still
            // counts as handled.
            if (cache_f_list.Count == 0)
            {
                return true;
            }

            //  1.Подписывается тем ключом, который есть у контрагента (не учитывается).
            //  2.Зашифровывается тем ключом, который есть у контрагента.

            RCSignaConf s_conf = sc_to.get_s_conf_ptr();
            if (s_conf == null)
            {
                throw new SystemException("arch_tran_tmp - NULL pointer SC-conf");
            }
            string sign_err = "";
            RCSignaContext sign_context = new RCSignaContext();
            if (!debug_dont_use_signature)
            {
                sign_context.init_sign_local(s_conf, out sign_err);
            }
            string next_arch_name = "";
            try
            {
                // Name is prefix + period + "_" + nReg4 + "_" + nFil4 + "_" + today as yyyyMMdd +
                // "_" + a get_ird_val value read with a different key for each type; exactly one
                // branch matches doc_mode.
                if (doc_mode == EDocCb4498EsType.DOC_TYPE_4498_OS)
                {
                    next_arch_name = "ARHOS" + _next_input_file_gg_mm_kk + "_" + nReg4 + "_" + nFil4 + "_" + DateTime.Now.ToString("yyyyMMdd") + "_" + str_proc.get_ird_val(1080, "D3", false, 0) + ".arj";
                }

                if (doc_mode == EDocCb4498EsType.DOC_TYPE_4498_SPD)
                {
                    next_arch_name = "ARHSPD" + _next_input_file_gg_mm_kk + "_" + nReg4 + "_" + nFil4 + "_" + DateTime.Now.ToString("yyyyMMdd") + "_" + str_proc.get_ird_val(1082, "D3", false, 0) + ".arj";
                }

                if (doc_mode == EDocCb4498EsType.DOC_TYPE_4498_VBK)
                {
                    next_arch_name = "ARHVBK" + _next_input_file_gg_mm_kk + "_" + nReg4 + "_" + nFil4 + "_" + DateTime.Now.ToString("yyyyMMdd") + "_" + str_proc.get_ird_val(1081, "D3", false, 0) + ".arj";
                }

                cache_arch_path = Path.Combine(cache_base_et, next_arch_name);

                //  build final arch
                string out_msg = "";
                // The ARJ is built from the cached copies, in queue order; the input files
                // themselves are not packed.
                if (!CRMyArj.ArjFiles(cache_f_list, cache_arch_path, out out_msg))
                {
                    throw new SystemException("ошибка архивации - " );
                }

                if(!debug_dont_use_signature)
                { 
                    gzip_pack(cache_arch_path);

                    sign_context.encrypt_file(out sign_err,
                                        cache_arch_path,
                                        cache_arch_path,
                                        sc_to
                                        );
                    sign_context.sign_file(out sign_err,
                        cache_arch_path,
                        cache_arch_path,
                        s_conf, false
                        );
                }
            }
            finally
            {
                if(!debug_dont_use_signature)
                { 
                    sign_context.close_all();
                    sign_context = null;
                }
            }

            long encoded_file_size = file_utils.get_file_size(cache_arch_path, true, false);

            string next_transp_arch_name = Path.GetFileName(cache_arch_path);

            bool vpbr_enabled = epvv_svk_config.check_out_chapter_enabled("xz");

            if (epvv_mode != 0 | vpbr_enabled)
            {
                string err_msg_create = "";
                next_transp_arch_name = epvv_workflow.RCRFoivFactory.make_new_tr_arch_name(new epvv_workflow.EnRFoivCharterType("xz"), nReg4, nFil4);

                cache_tr_arch_path = Path.Combine(cache_base_et, next_transp_arch_name);

                if (!make_out_zip_file(cache_arch_path, cache_tr_arch_path, out err_msg_create))
                {
                    throw new SystemException(err_msg_create);
                }
            }
            else
            {
                // Substring(3) strips "ARH", so "ARHOS…arj" becomes "OS…arj" and "ARHSPD…arj"
                // becomes "SPD…arj", in the same folder as the inner archive.
                cache_tr_arch_path = Path.Combine(cache_base_et, next_arch_name.Substring(3));

                //  build final arch
                string out_msg;
                if (!CRMyArj.ArjFiles(new List<string>() { cache_arch_path }, cache_tr_arch_path, out out_msg))
                {
                    throw new SystemException("ошибка архивации - ");
                }
            }

            if (epvv_mode != 0)
            {
                string send_out_letter_text = "";
                epvv_workflow.RCRFoivExArchInfo ned_info_sent = new epvv_workflow.RCRFoivExArchInfo();
                ned_info_sent.chapter_type = new epvv_workflow.EnRFoivCharterType("xz");
                // Reports the inner ARJ name, while the path sent is the transport archive.
                ned_info_sent.enclosed_arch_fname = next_arch_name;


                ned_info_sent.internal_size = encoded_file_size;
                ned_info_sent.file_numb = cache_f_list.Count;
                if (epvv_mode == 2)
                {
                    ned_info_sent.is_test = true;
                }

                bool vpbr_res = epvv_workflow.RCRFoivFactory.send_rfoiv_vpbr(db_conn,
                                cache_tr_arch_path, ned_info_sent,  nReg4, nFil4,
                                epvv_mode,
                                out send_out_letter_text);

                string l_msg_emai = send_out_letter_text;
                l_msg_emai += "\r\nСодержит файлы:";
                for (int ii = 0; ii < cache_f_list.Count; ii++)
                {
                    l_msg_emai += "\r\n   " + (ii + 1) + " - " + Path.GetFileName(cache_f_list[ii]);
                }

                if (vpbr_res)
                {
                    new REventContext(wc, ELogLevel.UA_LOG_INFO, send_out_letter_text, l_msg_emai).log();
                }
                else
                {
                    // A failed send is logged as an error without the file list, and the method
                    // still returns true.
                    new REventContext(wc, ELogLevel.UA_LOG_ERROR, send_out_letter_text).log();
                }
            }
            else
            {
                string summary_lmsg = "Сформирован новый архив - " + next_arch_name + " (трансп.архив " + Path.GetFileName(cache_tr_arch_path) + ")";
                string l_msg_emai = summary_lmsg;
                l_msg_emai += "\r\nСодержит файлы:";
                for (int ii = 0; ii < cache_f_list.Count; ii++)
                {
                    l_msg_emai += "\r\n   " + (ii + 1) + " - " + Path.GetFileName(cache_f_list[ii]);
                }

                new REventContext(wc, ELogLevel.UA_LOG_INFO, summary_lmsg, l_msg_emai).log();
            }

            // True here also follows a failed send; only the "all queues empty" case returns
            // false.
            return true;
        }

    }


}
