/*
 * Takes an incoming transport archive, unpacks it into a fresh numbered folder under a per-run
 * temporary directory, and checks the signature on every extracted file. It then turns the
 * archive's contents into Cb407InResultInfo records. A notification entry becomes one record. A
 * ZRFM .ARJ entry is unpacked again and each inner file is verified; the result is then either one
 * record for the repacked archive or one record per inner file. Callers fill result and backup
 * paths on the records and pass the whole list to generate_op_event, which logs them grouped by
 * inner archive name. A failure inside processing comes back through err_msg and a false return.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ConstrainedExecution;
using System.IO;

namespace ixvobex
{
    /// <summary>
    /// Holds the per-run temporary folder and a subfolder counter. Each process_in_arch call takes
    /// the next numbered subfolder, so files from different archives never share a working folder.
    /// </summary>
    public class Cb407InContext
    {
        /// <summary>
        /// Set by init_dirs during construction to
        /// &lt;prog_dir&gt;\407p\in\&lt;timestamp&gt;_&lt;guid&gt;; every working subfolder is
        /// created beneath it.
        /// </summary>
        protected string dir_tmp_in = "";
        /// <summary>
        /// Next suffix for create_local_subdir; it only grows while the object lives.
        /// </summary>
        protected int dir_subd_counter = 0;
        protected RCWorkContext wc;
        protected PsDb db_conn;

        /// <summary>
        /// One reportable unit of an incoming archive: a single notification file, or an ES file or
        /// repacked archive taken from a ZRFM archive. The result and backup paths are filled later
        /// through the setters.
        /// </summary>
        public class Cb407InResultInfo
        {
            //если true - каждый файл из in_arch_files_list это уведомление тр.архива - следует удалить инкапсуляцию
            protected bool uv_tu = false;
            //если - true - значит это регистр сведений, но информация о нём зашита внутрь
            protected bool is_enclosed_difm_arch = false;

            protected string root_fsfm_arch_name = "";
            protected string in_zrfm_arch_name = "";
            protected List<string> in_arch_files_list = new List<string>();

            /// <summary>
            /// Path of the extracted or repacked file inside the temporary folder, returned by
            /// get_cached_es_f_path.
            /// </summary>
            protected string cached_tmp_result_path = "";

            protected string tr_arch_name = "";
            protected string result_file_path = "";
            protected string result_backup_path = "";

            /// <summary>
            /// Builds a notification record. The list holds only the file's name, so get_uv_name
            /// returns it. in_zrfm_arch_name stays empty, which keeps the record out of the
            /// per-archive grouping in generate_op_event.
            /// </summary>
            public Cb407InResultInfo(string cb_uv_path,string _tran_arch_name)
            {
                tr_arch_name = _tran_arch_name;

                cached_tmp_result_path = cb_uv_path;
                uv_tu = true;

                string _file_name= Path.GetFileName(cb_uv_path);

                in_arch_files_list.Add(_file_name);

                // Derives the root name by dropping the two leading characters and the extension,
                // then a trailing _arj or _aNN marker. Example: UVDIFM123_arj.xml gives
                // DIFM123_arj; its last four characters are _arj, so the root becomes DIFM123.
                // DIFM123_a07 is cut the same way.
                if (_file_name.ToUpper().StartsWith("UVDIFM"))
                {
                    root_fsfm_arch_name = Path.GetFileNameWithoutExtension(_file_name.Substring(2));
                    
                    // Only names longer than four characters are checked, so the four-character
                    // suffix read and the digit checks at index 2 and 3 stay in range.
                    if (root_fsfm_arch_name.Length > 4)
                    {
                        string _ext = root_fsfm_arch_name.Substring(root_fsfm_arch_name.Length - 4, 4).ToLower();

                        if (_ext == "_arj" ||
                            (char.IsDigit(_ext[2]) &&
                            char.IsDigit(_ext[3]) &&
                            _ext.Substring(0, 2) == "_a"))
                        {
                            root_fsfm_arch_name = root_fsfm_arch_name.Substring(0, root_fsfm_arch_name.Length - 4);
                        }
                    }
                }
            }

            /// <summary>
            /// Returns the single listed name only when the list has exactly one entry, as in
            /// notification records; for an ES record with several files it returns an empty
            /// string.
            /// </summary>
            public string get_uv_name()
            {
                if(in_arch_files_list.Count==1)
                {
                    return in_arch_files_list[0];
                }
                return "";
            }

            /// <summary>
            /// Builds a record for content from a ZRFM archive. Every record made from one archive
            /// gets the same file list, and generate_op_event relies on that when it prints the
            /// list from the first match only.
            /// </summary>
            public Cb407InResultInfo(string dest_cached_f_path, string zrfm_arch_short_f_name, List<string> in_es_f_names_list,
                                    bool _is_enclosed_difm_result)
            {
                cached_tmp_result_path = dest_cached_f_path;
                in_zrfm_arch_name = Path.GetFileName(zrfm_arch_short_f_name);
                // Unlike the notification constructor, no _arj or _aNN suffix is stripped here;
                // only the extension is removed.
                root_fsfm_arch_name   = Path.GetFileNameWithoutExtension(zrfm_arch_short_f_name);

                for (int _i = 0; _i < in_es_f_names_list.Count; _i++)
                {
                    in_arch_files_list.Add(Path.GetFileName(in_es_f_names_list[_i]));
                }

                is_enclosed_difm_arch = _is_enclosed_difm_result;
            }

            public int get_es_count()
            {
                return in_arch_files_list.Count;
            }

            /// <summary>
            /// Formats each name as three spaces, its 1-based position and the name, one
            /// CRLF-terminated line per file; an empty list yields an empty string.
            /// </summary>
            public string get_in_list_str()
            {
                string res = "";
                for(int _i=0;_i< in_arch_files_list.Count;_i++)
                {
                    res += "   " + (_i + 1).ToString()+" "+in_arch_files_list[_i] + "\r\n";
                }
                return res;
            }

            public string get_tran_arch_name()
            {
                return tr_arch_name;
            }

            public void set_tran_arhc_name(string st)
            {
                tr_arch_name = st;
            }

            public string get_zrfm_in_arch_name()
            {
                return in_zrfm_arch_name;
            }

            public string get_root_fsfm_arch_name()
            {
                return root_fsfm_arch_name;
            }

            public bool is_uv_tu()
            {
                return uv_tu;
            }

            public string get_cached_es_f_path()
            {
                return cached_tmp_result_path;
            }

            public void set_backup_f_path(string full_backup_path)
            {
                result_backup_path = full_backup_path;
            }

            public string get_result_f_path()
            {
                return result_file_path;
            }

            public string get_backup_f_path()
            {
                return result_backup_path;
            }

            public void set_result_f_path(string full_f_result_path)
            {
                result_file_path = full_f_result_path;
            }

            /// <summary>
            /// Writes log events in two passes. First, one event per notification record. Then one
            /// event per distinct ZRFM archive name, listing its inner files and every result and
            /// backup path from records of that archive.
            /// </summary>
            public static void generate_op_event(RCWorkContext wc, List<Cb407InResultInfo> result_infos)
            {
                string rep_event_mess = "";

                for(int _i=0;_i <result_infos.Count; _i++)
                {
                    if(result_infos[_i].is_uv_tu())
                    {
                        rep_event_mess = "Принято увед.ТУ о принятии архива - "+ Path.GetFileName(result_infos[_i].get_uv_name());
                        string short_message = rep_event_mess;
                        rep_event_mess = rep_event_mess + ", транспортный архив "+ result_infos[_i].get_tran_arch_name();
                        rep_event_mess += "\r\n";

                        // An empty path means the caller assigned none, so that line is left out
                        // of the detailed message.
                        if(result_infos[_i].get_result_f_path()!="")
                        {
                            rep_event_mess = rep_event_mess + "   выгружено в папку результата: " + result_infos[_i].get_result_f_path();
                            rep_event_mess += "\r\n";
                        }

                        if (result_infos[_i].get_backup_f_path() != "")
                        {
                            rep_event_mess = rep_event_mess + "   выгружено в папку бэкапа: "+ result_infos[_i].get_backup_f_path();
                            rep_event_mess += "\r\n";
                        }

                        new REventContext(wc, ELogLevel.UA_LOG_INFO, short_message, rep_event_mess).log();
                    }
                }

                // Parallel lists: index i of tran_names holds the transport archive of the first
                // record seen with ZRFM name i. Records with an empty ZRFM name, the
                // notifications, are skipped. Duplicates are detected on the ZRFM name alone.
                List<string> root_zrfm_names = new List<string>();
                List<string> tran_names = new List<string>();

                for (int _i = 0; _i < result_infos.Count; _i++)
                {
                    if (result_infos[_i].get_zrfm_in_arch_name() != "" && 
                        !root_zrfm_names.Contains(result_infos[_i].get_zrfm_in_arch_name()))
                    {
                        root_zrfm_names.Add(result_infos[_i].get_zrfm_in_arch_name());
                        tran_names.Add(result_infos[_i].get_tran_arch_name());
                    }
                }

                for(int _i=0; _i < root_zrfm_names.Count; _i++)
                {
                    string fsfm_arch_name = root_zrfm_names[_i];
                    string tran_arch_name = tran_names[_i];
                    string short_mess = "";

                    rep_event_mess = "Обработан входящий архив "+ fsfm_arch_name + " ("+tran_arch_name + "), список файлов:\r\n";
                    short_mess = "Обработан входящий архив " + fsfm_arch_name;

                    //добавляем входящий файлы
                    for (int _j=0;_j< result_infos.Count;_j++)
                    {
                        // Takes the inner file list from the first matching record only and stops,
                        // because all records from one ZRFM archive carry the same list. Example:
                        // three per-file records of a three-file archive add the list once, with
                        // (3 файлов).
                        if (result_infos[_j].get_zrfm_in_arch_name() == fsfm_arch_name&&
                            result_infos[_j].get_tran_arch_name() == tran_arch_name)
                        {
                           rep_event_mess += result_infos[_j].get_in_list_str();
                            short_mess += " ("+ result_infos[_j].get_es_count() +" файлов)";
                            break;
                        }
                    }

                    List<string> result_file_list = new List<string>();
                    // собираем имена результата
                    for (int _j = 0; _j < result_infos.Count; _j++)
                    {
                        // Unlike the list step, every matching record is visited here. A per-file
                        // split therefore yields one result path per file, while a repacked
                        // archive yields a single path.
                        if (result_infos[_j].get_zrfm_in_arch_name() == fsfm_arch_name&&
                            result_infos[_j].get_tran_arch_name() == tran_arch_name &&
                            result_infos[_j].get_result_f_path() != "")
                        {
                            result_file_list.Add(result_infos[_j].get_result_f_path());

                        }
                    }

                    if(result_file_list.Count>0)
                    {
                        rep_event_mess += "Файлы выгружены в папку результата:\r\n";
                        for (int _j = 0; _j < result_file_list.Count; _j++)
                        {
                                rep_event_mess +="   " + (_j+1).ToString() +"   "+ result_file_list[_j] + "\r\n";
                        }
                    }

                    //собираем имена бэкапа
                    result_file_list.Clear();

                    // Same scan for backup paths, reusing the cleared list so that result and
                    // backup numbering each start from 1.
                    for (int _j = 0; _j < result_infos.Count; _j++)
                    {
                        if (result_infos[_j].get_zrfm_in_arch_name() == fsfm_arch_name &&
                            result_infos[_j].get_tran_arch_name() == tran_arch_name &&
                            result_infos[_j].get_backup_f_path() != "")
                        {
                            result_file_list.Add(result_infos[_j].get_backup_f_path());

                        }
                    }

                    if (result_file_list.Count > 0)
                    {
                        rep_event_mess += "Файлы выгружены в папку бэкапа:\r\n";
                        for (int _j = 0; _j < result_file_list.Count; _j++)
                        {
                            rep_event_mess += "   " + (_j + 1).ToString() + "   " + result_file_list[_j] + "\r\n";
                        }
                    }

                    // The short text is the archive name with its file count; the long text
                    // carries the lists built above.
                    new REventContext(wc, ELogLevel.UA_LOG_INFO, short_mess, rep_event_mess).log();

                }
            }
        }


        /// <summary>
        /// init_dirs runs here, so the temporary folder exists before any archive is processed; its
        /// name includes the time of construction.
        /// </summary>
        public Cb407InContext(string prog_dir, PsDb _db_conn, RCWorkContext work_context )
        {
            db_conn = _db_conn;
            init_dirs(prog_dir);
            wc = work_context;
        }

        /// <summary>
        /// Joins an archive entry name to base_dir and throws SystemException if the resolved full
        /// path falls outside that folder, e.g. for an entry named ..\x. A separator is appended to
        /// base_dir before the prefix test, so a sibling such as 000001x does not pass as a child
        /// of 000001. The comparison ignores case.
        /// </summary>
        private static string combine_entry_path(string base_dir, string entry_name)
        {
            string combined = Path.Combine(base_dir, entry_name);
            string base_full = Path.GetFullPath(base_dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(combined);

            if (!full.StartsWith(base_full, StringComparison.OrdinalIgnoreCase))
            {
                throw new SystemException("Недопустимое имя файла в архиве - " + entry_name);
            }

            return combined;
        }

        /// <summary>
        /// Returns &lt;dir_tmp_in&gt;\NNNNNN, with the counter formatted to six digits (000000,
        /// 000001, ...), and creates that folder.
        /// </summary>
        private string create_local_subdir()
        {
            string ret = dir_tmp_in + "\\" + (dir_subd_counter++).ToString("D6");
            System.IO.Directory.CreateDirectory(ret);

            return ret;
        }

        /// <summary>
        /// Creates &lt;prog&gt;\407p if absent and a unique working folder in its in subfolder,
        /// named by timestamp and a generated guid. It then passes the in folder and 10 to
        /// file_utils.clear_subfolder_older.
        /// </summary>
        protected void init_dirs(string _prog_data_dir)
        {
            string prefix_guid = base_utils.create_file_guid();

            string data_dir = _prog_data_dir+ "\\407p";
            string t_pref = System.DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_");
            if (!System.IO.Directory.Exists(data_dir))
            {
                System.IO.Directory.CreateDirectory(data_dir);
            }

            string f_data_cb_tmp = data_dir + "\\in";
            dir_tmp_in = f_data_cb_tmp + "\\" + t_pref + prefix_guid;
            System.IO.Directory.CreateDirectory(dir_tmp_in);


            string tmp_folder_to_del;

            file_utils.clear_subfolder_older(data_dir + "\\in\\", 10, "", out tmp_folder_to_del);
        }

        /// <summary>
        /// Returns true with results_data filled when every file passes its signature check. On any
        /// exception inside the try it returns false with the message in err_msg, and results_data
        /// keeps whatever was added before the failure. A null config on sc_from throws before the
        /// try, so that case is not turned into a false return.
        /// </summary>
        public bool process_in_arch(string source_arhc_path, out string err_msg, RCSignaContact sc_from,
                                    bool save_fsfm_arch_enclosed, out List<Cb407InResultInfo> results_data)
        {
            bool ret = true;
            err_msg = "";

            results_data = new List<Cb407InResultInfo>();

            // The subfolder is created outside the try, so a failure here propagates to the
            // caller.
            string tmp_subdir = create_local_subdir();

            RCSignaConf my_conf=null;
            RCSignaContext my_cont = null;

            string err_str = "";
            my_conf = sc_from.get_s_conf_ptr();
            if (my_conf == null)
            {
                throw new SystemException("arch_tran_tmp - NULL pointer SC-conf");
            }

            my_cont = new RCSignaContext();
            // The error text from init_sign_local is not examined. close_all in the finally block
            // releases this context on every exit from the try, including the false return.
            my_cont.init_sign_local(my_conf, out err_str);
            
            try
            {
                //копируем входящий файл во временную папку
                string new_file_name = Path.GetFileName(source_arhc_path);
                string tmp_in_arch_name = Path.Combine(tmp_subdir, new_file_name);
                // Works on a copy so the source archive is left in place; File.Copy does not
                // overwrite, but each call gets a new numbered subfolder.
                File.Copy(source_arhc_path, tmp_in_arch_name);

                CRMyArj zip_arch = new CRMyArj(tmp_in_arch_name, true, null);

                List<string> zrfm_arch = null;

                zip_arch.get_f_names(out zrfm_arch, true);

                // An empty transport archive is an error, not an empty result.
                if(zrfm_arch.Count==0)
                {
                    throw new Exception("Архив не содержит внутри файлов!");
                }


                for(int _i=0;_i< zrfm_arch.Count;_i++)
                {
                    // Any earlier file with the same name is deleted first, so extraction writes a
                    // fresh file; File.Delete does nothing when the file is absent.
                    string tmp_file_to_del = combine_entry_path(tmp_subdir, zrfm_arch[_i]);
                    File.Delete(tmp_file_to_del);

                    zip_arch.extract_file_by_num(_i, tmp_file_to_del);

                        // A negative signature result on any single entry fails the whole archive.
                        if(  !my_cont.check_file_KA(tmp_file_to_del, 
                                                    tmp_file_to_del,
                                                             my_conf))
                        {
                            throw new SystemException("Результат проверки подписи - отрицательный, файл - " + Path.GetFileName(tmp_file_to_del));
                        }

                    string tmp_up_name = Path.GetFileName(tmp_file_to_del).ToUpper();
                    string tmp_up_ext = Path.GetExtension(tmp_file_to_del).ToUpper();

                    // Names of five characters or fewer are skipped without a record or an error.
                    if (tmp_up_name.Length > 5)
                    {
                        if(tmp_up_name.StartsWith("UVDIFM"))
                        {
                            //просто уведомление транспортного архива о принятии
                            results_data.Add(new Cb407InResultInfo(tmp_file_to_del, new_file_name));
                        }
                        else if (tmp_up_name.StartsWith("ZRFM") &&
                                    tmp_up_ext == ".ARJ")
                        {
                            // Inner entries are extracted into the same numbered subfolder as the
                            // outer entries, each routed through combine_entry_path.
                            CRMyArj in_arch_es_fsfm = new CRMyArj(tmp_file_to_del, true, null);
                            List<string> in_arch_es_fsfm_list = new List<string>();

                            in_arch_es_fsfm.get_f_names(out in_arch_es_fsfm_list, true);
                            // The loop bound is the archive's own count, and the list from
                            // get_f_names is indexed by the same numbers.
                            for(int _f_num=0;_f_num< in_arch_es_fsfm.get_count(); _f_num++)
                            {
                                in_arch_es_fsfm_list[_f_num] = combine_entry_path(tmp_subdir, in_arch_es_fsfm_list[_f_num]);                                
                                in_arch_es_fsfm.extract_file_by_num(_f_num, in_arch_es_fsfm_list[_f_num]);
                            }

                            // Checked after extraction: with no inner entries the loop above does
                            // nothing and this throws.
                            if(in_arch_es_fsfm_list.Count==0)
                            {
                                throw new Exception("архив не содержит файлов");
                            }

                            for(int _e_f_i=0;_e_f_i< in_arch_es_fsfm_list.Count;_e_f_i++)
                            {
                                //проверяем подпись ФСФМ файлов
                                if (!my_cont.check_file_KA(in_arch_es_fsfm_list[_e_f_i],
                                                            in_arch_es_fsfm_list[_e_f_i],
                                                             my_conf))
                                {
                                    throw new SystemException("Результат проверки подписи - отрицательный, файл - " + Path.GetFileName(in_arch_es_fsfm_list[_e_f_i])+
                                        ", арх.файл ФСФМ - "+ tmp_up_name);
                                }

                            }

                            // The inner archive is released before the repack step writes to its
                            // path.
                            in_arch_es_fsfm.dispose();

                            // Enclosed mode repacks the verified inner files into the ZRFM file's
                            // own path and reports one record for it. Otherwise one record per
                            // inner file is added, each sharing the full list.
                            if (save_fsfm_arch_enclosed)
                            {
                                string res_name_tmp = "";
                                CRMyArj.ArjFiles(in_arch_es_fsfm_list, tmp_file_to_del, out res_name_tmp, 0, null);

                                var new_result_data = new Cb407InResultInfo(
                                        tmp_file_to_del,
                                        tmp_up_name,//весь ЗРФМ-в нём засунуто
                                        in_arch_es_fsfm_list, true);
                                new_result_data.set_tran_arhc_name(new_file_name);
                                results_data.Add(new_result_data);
                            }
                            else
                            {
                                //добавляем ФСФМ файлы
                                for (int _e_f_i = 0; _e_f_i < in_arch_es_fsfm_list.Count; _e_f_i++)
                                {
                                    var new_result_data = new Cb407InResultInfo(
                                            in_arch_es_fsfm_list[_e_f_i],
                                            tmp_up_name,
                                            in_arch_es_fsfm_list, false);
                                    new_result_data.set_tran_arhc_name(new_file_name);

                                    results_data.Add(new_result_data);
                                }
                            }

                        }
                        else
                        {
                            // Any entry longer than five characters that is neither a notification
                            // nor a ZRFM .ARJ archive fails the whole call.
                            throw new Exception("Внутри тр.архива обнаружен файл неизвестного формата - "+ tmp_up_name);
                        }

                    }
                }

                // Reached only when no entry threw; the outer archive is released here.
                zip_arch.dispose();

                //мы сюда добрались - значит без эксепшинов, проверка подписи успешна!
            }
            catch (Exception ex)
            {
                // Only the message is kept; the false return happens after the finally block
                // closes the signing context.
                err_msg = ex.Message;  
                return false;
            }
            finally
            {
                if (my_cont != null)
                {
                    my_cont.close_all();
                    my_cont = null;
                }
            }
            

            // ret is never changed after initialization, so reaching this line means true.
            return ret;
        }
    }
}
