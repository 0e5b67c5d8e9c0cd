/*
 * Unpacks one incoming archive per process_in_arch call into its own scratch folder, runs
 * check_file_KA on every extracted entry and sorts the extracted paths by file-name prefix into
 * two lists for the caller. The constructor must run init_dirs first, because create_local_subdir
 * builds every scratch folder under dir_tmp_in and advances dir_subd_counter, giving folders
 * 000000, 000001 and so on for successive calls on the same instance. Failures inside the
 * extraction loop come back as false plus a message, but a missing signing configuration is thrown
 * instead.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ixvobex
{
    internal class Cb4498InContext
    {
        /// <summary>
        /// Root of this instance's scratch area; stays empty until init_dirs fills it, so no
        /// subfolder may be made before that.
        /// </summary>
        protected string dir_tmp_in = "";

        protected int dir_subd_counter;

        protected PsDb db_conn;

        protected RCWorkContext wc;

        public Cb4498InContext(string prog_dir, PsDb _db_conn, RCWorkContext work_context)
        {
            db_conn = _db_conn;
            init_dirs(prog_dir);
            wc = work_context;
        }

        private string create_local_subdir()
        {
            // Six-digit zero-padded counter: the first call gives "<dir_tmp_in>\000000", the next
            // "\000001"; the post-increment advances the counter even if CreateDirectory then
            // throws.
            string result = dir_tmp_in + "\\" + dir_subd_counter++.ToString("D6");
            Directory.CreateDirectory(result);
            return result;
        }

        private static bool is_path_inside_dir(string dir_path, string file_path)
        {
            // The appended separator stops a sibling such as "…\0000010" from matching the base
            // "…\000001"; the ordinal ignore-case comparison matches paths that differ only in
            // letter case.
            string v_base = Path.GetFullPath(dir_path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath collapses ".." segments, so an entry "..\x.txt" combined into
            // "C:\t\000001" resolves to "C:\t\x.txt" and fails the prefix test.
            string v_full = Path.GetFullPath(file_path);
            return v_full.StartsWith(v_base, StringComparison.OrdinalIgnoreCase);
        }

        protected void init_dirs(string _prog_data_dir)
        {
            string v_guid = base_utils.create_file_guid();
            string stmp = _prog_data_dir + "\\4498p";
            string v_dt = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_");
            if (!Directory.Exists(stmp))
            {
                Directory.CreateDirectory(stmp);
            }
            // Each instance gets a fresh folder named from the local time stamp plus a GUID.
            dir_tmp_in = stmp + "\\in\\" + v_dt + v_guid;
            Directory.CreateDirectory(dir_tmp_in);
            string errMsg = "";
            // Passes the parent "in" folder to file_utils.clear_subfolder_older with the arguments
            // as they stand; the error text it returns is not examined.
            file_utils.clear_subfolder_older(stmp + "\\in\\", 10, "", out errMsg);
        }

        public bool process_in_arch(string source_arhc_path, out string err_msg, RCSignaContact sc_from, out List<string> tmp_uv_es_pathes, out List<string> tmp_uv_arch_pathes)
        {
            bool result = true;
            err_msg = "";
            tmp_uv_arch_pathes = new List<string>();
            tmp_uv_es_pathes = new List<string>();
            // The scratch folder is made before any check, so every call, even one that throws at
            // the configuration test, uses up a counter value and leaves a folder.
            string cur_work_dir_path = create_local_subdir();
            RCSignaConf v_scfg = null;
            RCSignaContext v_sign_ctx = null;
            List<string> v_all_f_pathes = new List<string>();
            string str_sign_error = "";
            v_scfg = sc_from.get_s_conf_ptr();
            // This throw sits outside the try block, so it reaches the caller instead of becoming
            // a false return.
            if (v_scfg == null)
            {
                throw new System.SystemException("arch_tran_tmp - NULL pointer SC-conf");
            }

            v_sign_ctx = new RCSignaContext();
            v_sign_ctx.init_sign_local(v_scfg, out str_sign_error);
            try
            {

                // The source archive is copied beside the extracted files; File.Copy would throw
                // if the name existed, but the folder is new.
                string v_source_path_new = Path.Combine(cur_work_dir_path, Path.GetFileName(source_arhc_path));
                File.Copy(source_arhc_path, v_source_path_new);
                CRMyArj v_arj = new CRMyArj(source_arhc_path, true, null);
                v_arj.get_f_names(out List<string> f_names, true);

                if (f_names.Count == 0)
                {
                    throw new Exception("Архив не содержит внутри файлов!");
                }

                for (int i = 0; i < f_names.Count; i++)
                {
                    // Path.Combine returns an absolute entry name unchanged, so absolute names are
                    // rejected by the containment check as well.
                    string stmp = Path.Combine(cur_work_dir_path, f_names[i]);
                    if (!is_path_inside_dir(cur_work_dir_path, stmp))
                    {
                        throw new Exception("Недопустимое имя файла в архиве - " + f_names[i]);
                    }
                    // Removes a file left by an earlier entry of the same name; the later entry
                    // replaces it and its path is added to the lists a second time.
                    File.Delete(stmp);
                    v_arj.extract_file_by_num(i, stmp);

                    v_all_f_pathes.Add(stmp);
                    // One failed check aborts the whole archive: the exception lands in the catch,
                    // and the caller gets false although earlier entries are already extracted and
                    // listed.
                    if (!v_sign_ctx.check_file_KA(stmp, stmp, v_scfg))
                    {
                        throw new System.SystemException("Результат проверки подписи - отрицательный, файл - " + Path.GetFileName(stmp));
                    }

                    // Names are upper-cased so prefixes match in any case; names of five
                    // characters or fewer, such as "UVOS1", fall into neither list and are not
                    // logged.
                    string v_fname = Path.GetFileName(stmp).ToUpper();
                    if (v_fname.Length > 5)
                    {
                        if (v_fname.StartsWith("UVARH"))
                        {
                            tmp_uv_arch_pathes.Add(stmp);
                        }
                        else if (v_fname.StartsWith("UVOS") || v_fname.StartsWith("UVSPD") || v_fname.StartsWith("UVVBK"))
                        {
                            tmp_uv_es_pathes.Add(stmp);
                        }
                        else
                        {
                            new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Неизвестное имя файла, не соотв.4498у - " + v_fname, "Неизвестное имя файла, не соотв.4498у - " + stmp).log();
                        }
                    }
                }

                v_arj.dispose();

                return result;
            }
            catch (Exception ex)
            {
                err_msg = ex.Message;
                return false;
            }
            finally
            {
                // Runs on success and failure alike, after the return value is fixed.
                if (v_sign_ctx != null)
                {
                    v_sign_ctx.close_all();
                    v_sign_ctx = null;
                }
            }
        }
    }
}
