/*
 * Scans an input folder and queues outgoing files by type for Cb4498OutContext.arch_next. In
 * archive mode it returns only ARHOS/ARHSPD/ARHVBK archives through f_mas. Otherwise it fills
 * three queues: OS XML files, SPD files and VBK files. On non-first iterations it reads each OS
 * file for the SPD names it references, maps those SPD names to the OS period, drops SPD files
 * with no referencing OS file and orders SPD by period. The consumer peeks with
 * get_next_input_es_file_for_mode and removes the head with advance_next_es_file. Errors set a
 * static timestamp that makes every instance refuse to scan for two minutes.
 */
using epvv_workflow;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
namespace ixvobex
{
    internal class Cb4498OutFileEnumerator : RCFileEnumerator
    {

        protected RCWorkContext wc;
        /// <summary>
        /// Selects the archive branch or the loose-file branch in enum_files_by_mask.
        /// </summary>
        protected bool es_files_in_archs;
        protected List<string>              out_es_list = new List<string>();            
        protected List<string>              out_vbk_list = new List<string>();
        protected List<string>              out_spd_list = new List<string>();
        /// <summary>
        /// Keys are upper-case SPD file names, and values are the period string of the OS file that
        /// references them. The map is filled only on non-first iterations, and the first OS file
        /// to name an SPD wins.
        /// </summary>
        protected SortedDictionary<string, string>      spd_files_and_otch_periods = new SortedDictionary<string, string>();
        /// <summary>
        /// Gets the period of every OS file that passes the size and lock checks, including one
        /// later rejected for a missing SPD; it is sorted ascending only on non-first iterations.
        /// </summary>
        protected List<string>              sorted_ggmmkk = new List<string>();
        /// <summary>
        /// Static, so one error timestamp is shared by all instances; DateTime.MinValue means no
        /// active lockout.
        /// </summary>
        protected static DateTime           last_error_date_time = DateTime.MinValue;

        public Cb4498OutFileEnumerator(RCWorkContext _wc, bool _es_files_in_archs)
        {
            es_files_in_archs = _es_files_in_archs;
            wc = _wc;
        }

        /// <summary>
        /// Clears the queues and the map but not last_error_date_time, so a lockout outlives reset.
        /// </summary>
        public override void reset()
        {
            was_called = false;
            out_es_list = new List<string>();
            out_vbk_list = new List<string>();
            out_spd_list = new List<string>();
            sorted_ggmmkk = new List<string>();
            spd_files_and_otch_periods = new SortedDictionary<string, string>();
        }

        /// <summary>
        /// получить очередной входной файл (проверки не производятся, есть отдельная функция)
        /// </summary>
        /// <param name="arch_mode"></param>
        /// <param name="st_ggmmkk"></param>
        /// <returns></returns>
        public string   get_next_input_es_file_for_mode(EDocCb4498EsType arch_mode, out string st_ggmmkk)
        {
            // Peeks without removing, so repeated calls return the same file until
            // advance_next_es_file runs. OS periods come from the file name, SPD periods from the
            // map ("" when unmapped, for example after a first iteration), and VBK takes the first
            // entry of sorted_ggmmkk. The result is "" when that mode's queue is empty.
            st_ggmmkk = "";

            if (arch_mode == EDocCb4498EsType.DOC_TYPE_4498_OS && out_es_list.Count > 0)
            {
                string ss = out_es_list[0];
                st_ggmmkk = get_os_otch_string(Path.GetFileName(ss));
                return ss;
            }

            if (arch_mode == EDocCb4498EsType.DOC_TYPE_4498_SPD && out_spd_list.Count > 0)
            {
                string ff_up = Path.GetFileName(out_spd_list[0]).ToUpper();
                if (spd_files_and_otch_periods.ContainsKey(ff_up))
                {
                    st_ggmmkk = spd_files_and_otch_periods[ff_up];
                }
                return out_spd_list[0];
            }

            if (arch_mode == EDocCb4498EsType.DOC_TYPE_4498_VBK && out_vbk_list.Count > 0)
            {
                if (sorted_ggmmkk.Count > 0)
                {
                    st_ggmmkk = sorted_ggmmkk[0];  //  если vbk- файл все # ГГММКК равны
                }
                return out_vbk_list[0];
            }

            return "";    //  no more files
        }

        /// <summary>
        /// после успешной записи файла в arch - обвнулить
        /// </summary>
        /// <param name="arch_mode"></param>
        public void advance_next_es_file(EDocCb4498EsType arch_mode)
        {
            // Removes only the head of the queue for the given mode, and does nothing on an empty
            // queue.
            if (arch_mode == EDocCb4498EsType.DOC_TYPE_4498_OS && out_es_list.Count > 0)
            {
                out_es_list.RemoveAt(0);
            }

            if (arch_mode == EDocCb4498EsType.DOC_TYPE_4498_SPD && out_spd_list.Count > 0)
            {
                out_spd_list.RemoveAt(0);
            }

            if (arch_mode == EDocCb4498EsType.DOC_TYPE_4498_VBK && out_vbk_list.Count > 0)
            {
                out_vbk_list.RemoveAt(0);
            }
        }

        /// <summary>
        /// Matches only the "OS" or "os" prefix, not mixed case. For a name of at least 31
        /// characters it returns characters 2 to 7, so "OS123456…" gives "123456"; anything else
        /// gives "".
        /// </summary>
        protected static string get_os_otch_string(string f_name)
        {
            if (f_name.StartsWith("OS") || f_name.StartsWith("os"))
            {
                if (f_name.Length >= 31) //  OSnnnnMMKKkg601210qz02d465179001437_20241217_d4651.xml
                {
                    return f_name.Substring(2, 6);
                }
            }

            return "";
        }

        /// <summary>
        /// Loads the XML with no resolver, so external references are not fetched. Under each
        /// СведВыявНаруш element it collects the trimmed text of direct ФайлСПД children that start
        /// with "spd", ignoring case. Any exception is logged, put into err_msg and yields an empty
        /// list, so the caller can tell "no references" from "unreadable" only by err_msg.
        /// </summary>
        public List<string>     get_associated_spd_files_in_os_file(string os_full_f_path, out string err_msg)
        {
            List<string> lst = new List<string>();
            err_msg = "";
            try
            {
                XmlDocument xdoc = new XmlDocument();
                xdoc.XmlResolver = null;
                xdoc.Load(os_full_f_path);
                XmlNodeList nl = xdoc.GetElementsByTagName("СведВыявНаруш");
                if (nl == null)
                {
                    return lst; //  < СведВыявНаруш> not found
                }

                XmlElement xe = null;
                foreach (XmlNode nnl in nl)
                {
                    for (int jj = 0; jj < nnl.ChildNodes.Count; jj++)
                    {
                        xe = (XmlElement)nnl.ChildNodes[jj];
                        if (xe.Name == "ФайлСПД")
                        {
                            string vz = xe.InnerText.Trim();
                            if (vz.ToLower().StartsWith("spd"))
                            {
                                lst.Add(vz);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                new REvent(e).log();
                err_msg = e.Message;
                lst = new List<string>();
            }

            return lst;
        }


        /// <summary>
        /// запретить вызывать проверку в течении 2 минут
        /// </summary>
        /// <param name="err_msg"></param>
        public void     set_enum_error_state(string err_msg)
        {
            // Only the time is stored; enum_files_by_mask enforces the two-minute window from it.
            last_error_date_time = DateTime.Now;
        }


        /// <summary>
        /// генерировать массив заполнив out_es_list, out_spd_list, out_vbk_list
        /// </summary>
        /// <param name="f_mas"></param>
        /// <param name="mask"></param>
        /// <param name="exclude_files"></param>
        /// <returns></returns>
        public override bool enum_files_by_mask(out string[] f_mas, string mask, string[] exclude_files, bool inversion_flag)
        {
            // Returns true when the scan finished cleanly or found nothing, and false during a
            // lockout, on a VBK period conflict or when any candidate was skipped as empty, locked
            // or over the limit. A false result can still carry files in f_mas.
            List<string> spd_names_uc = new List<string>();
            f_mas = new string[0];
            //  1 max  = 100 файлов !  - архивы
            //  2 max 5000 файлов !

            was_called = true;

            string base_dir, f_mask;
            file_utils.split_long_mask_for_short(mask, out base_dir, out f_mask);
            // A missing folder counts as success with an empty f_mas and leaves any lockout
            // untouched.
            if (!Directory.Exists(base_dir))
            {
                return true;
            }

            // Example: an error at 10:00:30 makes every scan until 10:02:30 return false with an
            // empty f_mas; the first scan after that clears the timestamp and proceeds.
            if (last_error_date_time != DateTime.MinValue)
            {
                if (last_error_date_time.AddMinutes(2) > DateTime.Now)
                {
                    return false;   //  false - означает что был, но возникла ошибка
                }
                else
                {
                    last_error_date_time = DateTime.MinValue;
                }
            }

            DirectoryInfo di = new DirectoryInfo(base_dir);
            FileInfo[] all_f_mas = di.GetFiles(f_mask);
            // Ordering by the upper-case name makes queue order alphabetical regardless of letter
            // case.
            all_f_mas = (from p in all_f_mas
                         orderby p.Name.ToUpper()
                         select p).ToArray();

            bool corrupted_found = false;
            int  files_to_process_numb = 0;
            string fname_low;

            // Archive mode accepts only names starting with ARHSPD, ARHVBK or ARHOS. The count
            // check runs before each add, so up to 101 archives are taken; every later candidate
            // is skipped and flags corruption. The queues stay empty, so results reach the caller
            // only through f_mas.
            if (es_files_in_archs)
            {
                //  здесь, md-архивы
                List<string> out_list = new List<string>();
                for (int jj = 0; jj <  all_f_mas.Length; jj++)
                {
                    bool found_excl = false;
                    if (exclude_files != null)
                    {
                        for (int ii = 0; ii < exclude_files.Length; ii++)
                        {
                            // Exclusion is exact, case-sensitive equality of full paths.
                            if (exclude_files[ii] == all_f_mas[jj].FullName)
                            {
                                //  уже есть в rbank
                                found_excl = true;
                                break;
                            }
                        }
                    }

                    if (!found_excl)
                    {
                        fname_low = all_f_mas[jj].Name.ToUpper();
                        if (fname_low.StartsWith("ARHSPD") ||
                            fname_low.StartsWith("ARHVBK") ||
                            fname_low.StartsWith("ARHOS"))
                        {
                            if (all_f_mas[jj].Length == 0)
                            {
                                corrupted_found = true;
                                continue;   //  somtething wrong in file backup process
                            }

                            if (!file_utils.try_block_file(all_f_mas[jj].FullName, 6))
                            {
                                corrupted_found = true;
                                continue;   //  file is still in copying state ?
                            }

                            if (out_list.Count > 100)
                            {
                                corrupted_found = true;
                                continue;
                            }

                            out_list.Add(all_f_mas[jj].FullName);
                        }
                    }
                }

                if (out_list.Count > 0)
                {
                    f_mas = out_list.ToArray();
                    return !corrupted_found;
                }

                return true;
            }
            else
            {
                // SPD and VBK files are collected in a first pass so that spd_names_uc is complete
                // before OS files are checked against it.
                for (int jj = 0; jj < all_f_mas.Length; jj++)
                {
                    bool found_excl = false;
                    if (exclude_files != null)
                    {
                        for (int ii = 0; ii < exclude_files.Length; ii++)
                        {
                            if (exclude_files[ii] == all_f_mas[jj].FullName)
                            {
                                //  уже есть в rbank
                                found_excl = true;
                                break;
                            }
                        }
                    }

                    if (!found_excl)
                    {
                        fname_low = all_f_mas[jj].Name.ToUpper();
                        if (fname_low.StartsWith("SPD") ||
                            fname_low.StartsWith("VBK"))
                        {
                            if (all_f_mas[jj].Length == 0)
                            {
                                corrupted_found = true;
                                continue;   //  somtething wrong in file backup process
                            }

                            if (!file_utils.try_block_file(all_f_mas[jj].FullName, 6))
                            {
                                corrupted_found = true;
                                continue;   //  file is still in copying state ?
                            }

                            // Checked before the file is added, so a first iteration takes up to
                            // 5001 files and then stops the pass; later iterations have no cap.
                            if (files_to_process_numb > 5000 && is_first_iteration)
                            {
                                corrupted_found = true;
                                break;
                            }

                            if (fname_low.StartsWith("SPD"))
                            {
                                files_to_process_numb++;
                                out_spd_list.Add(all_f_mas[jj].FullName);
                                spd_names_uc.Add(all_f_mas[jj].Name.ToUpper());
                            }

                            if (fname_low.StartsWith("VBK"))
                            {
                                files_to_process_numb++;
                                out_vbk_list.Add(all_f_mas[jj].FullName);
                            }
                        }
                    }
                }

                for (int jj = 0; jj < all_f_mas.Length; jj++)
                {
                    bool found_excl = false;
                    if (exclude_files != null)
                    {
                        for (int ii = 0; ii < exclude_files.Length; ii++)
                        {
                            if (exclude_files[ii] == all_f_mas[jj].FullName)
                            {
                                //  уже есть в rbank
                                found_excl = true;
                                break;
                            }
                        }
                    }

                    if (!found_excl)
                    {
                        fname_low = all_f_mas[jj].Name.ToUpper();
                        if (fname_low.StartsWith("OS"))
                        {
                            //  OSnnnnMMKKkg601210qz02d465179001437_20241217_d4651.xml
                            if (fname_low.StartsWith("OS") && fname_low.Length < 35)
                            {
                                continue;   //  это не формат 4498-О
                            }

                            if (all_f_mas[jj].Length == 0)
                            {
                                corrupted_found = true;
                                continue;   //  somtething wrong in file backup process
                            }

                            if (!file_utils.try_block_file(all_f_mas[jj].FullName, 6))
                            {
                                corrupted_found = true;
                                continue;   //  file is still in copying state ?
                            }

                            if (files_to_process_numb > 5000 && is_first_iteration)
                            {
                                corrupted_found = true;
                                break;
                            }

                            string exten = Path.GetExtension(all_f_mas[jj].Name).ToUpper();
                            if (fname_low.StartsWith("OS"))
                            {
                                // fname_low is upper-case here, so the "OS" prefix in
                                // get_os_otch_string always matches.
                                string gg_mm_kk_st = get_os_otch_string(fname_low);

                                if (!sorted_ggmmkk.Contains(gg_mm_kk_st))
                                {
                                    sorted_ggmmkk.Add(gg_mm_kk_st);
                                }

                                string err_2 = "";
                                // On a first iteration no XML is read: every OS file that passes
                                // the checks is queued, and the SPD map stays empty.
                                if (!is_first_iteration) //  во 2 прогон ...
                                {
                                    List<string> asoc_lst = get_associated_spd_files_in_os_file(all_f_mas[jj].FullName, out err_2);
                                    //  каждый из этих файлов д.б.обнаружен в выходной переписке ...(spd_names_uc)
                                    if (asoc_lst.Count > 0 && err_2 == "")
                                    {
                                        //  1. если есть ошибка связанна с проверкой, то она имеет приоритет
                                        foreach (string fts in asoc_lst)
                                        {
                                            // The first referenced SPD missing from this scan
                                            // rejects the OS file and starts the lockout, but the
                                            // current scan continues. An XML read error also
                                            // rejects the file through err_2, without starting the
                                            // lockout.
                                            if (!spd_names_uc.Contains(fts.ToUpper()))
                                            {
                                                //  !!! error not found assoc spd file for this
                                                err_2 = "ЭС о нарушениях " + all_f_mas[jj].Name + ": не найден файл справки - " + fts;
                                                err_2 += ", эс файл исключен из дальнейшей обработки.";

                                                set_enum_error_state(err_2);
                                                break;
                                            }
                                        }
                                        if (err_2 == "")
                                        {
                                            //  2 если связанные найдены ...
                                            foreach (string fts in asoc_lst)
                                            {
                                                // An SPD already mapped keeps the period of the OS
                                                // file that named it first.
                                                if (!spd_files_and_otch_periods.ContainsKey(fts.ToUpper()))
                                                {
                                                    spd_files_and_otch_periods[fts.ToUpper()] = gg_mm_kk_st;
                                                }
                                            }
                                        }
                                    }
                                }

                                if (err_2 == "")
                                {
                                    files_to_process_numb++;
                                    out_es_list.Add(all_f_mas[jj].FullName);
                                }
                                else
                                {
                                    new REventContext(wc, ELogLevel.UA_LOG_WARN, "Ошибка чтения файла - " + all_f_mas[jj].Name, err_2).log();
                                }
                            }
                        }
                    }
                }

                //  control SPD & OS & VBK & ggmmkk

                string err_msg = "";
                // On non-first iterations, VBK files together with more than one OS period are
                // refused: the error is logged, the lockout is set and the method returns false
                // with an empty f_mas, though the queues stay filled.
                if (sorted_ggmmkk.Count > 1 && out_vbk_list.Count > 0)
                {
                    //  VBK- файл прогоняем в отдельной итерации, так как с ним больше любой размер архива
                    if (!is_first_iteration)
                    {
                        err_msg = "Во входной папке процедуры найдены VBK*-файлы, при этом OS*-файлы имеют разные отчетные периоды.";
                        err_msg += "\r\nРазделите входные файлы порциями в соответствии с отчетными периодами и повторите попытку формирования архивов.";
                        new REventContext(wc, ELogLevel.UA_LOG_ERROR, "Ошибка контоля входных файлов!", err_msg).log();
                    }
                }

                if (err_msg != "")
                {
                    set_enum_error_state(err_msg);
                    return false;
                }

                if (!is_first_iteration)
                {
                    //  исключить SPD- файоы из очереди кандидатов не связанных с OS- xml из этого прогона !
                    for (int jj = 0; jj < out_spd_list.Count; jj++)
                    {
                        string fx = Path.GetFileName(out_spd_list[jj]).ToUpper();
                        if (!spd_files_and_otch_periods.ContainsKey(fx))
                        {
                            string erm = "Для файла справки " + fx + " не найден ЭС файл о нарушениях, выложите связанный XML OS-файл!";
                            new REventContext(wc, ELogLevel.UA_LOG_WARN, "Файл справки - " + fx + " исключен из обработки!", erm).log();
                            set_enum_error_state(erm);
                            // RemoveAt(jj--) makes the loop re-read the element that slid into the
                            // removed slot.
                            out_spd_list.RemoveAt(jj--);
                            files_to_process_numb--;
                        }
                    }
                }

                //  sort out_spd_list -  by st_ggmmkk
                if (!is_first_iteration)
                {
                    // After the previous step every remaining SPD has a map entry, so the indexer
                    // below does not throw. SPD files are regrouped by ascending period, keeping
                    // name order within a period.
                    sorted_ggmmkk.Sort();  //  в порядке возрастания
                    List<string> sorted_spd_files = new List<string>();
                    for (int ii = 0; ii < sorted_ggmmkk.Count; ii++)
                    {
                        foreach (string iss in out_spd_list)
                        {
                            if (spd_files_and_otch_periods[Path.GetFileName(iss).ToUpper()] == sorted_ggmmkk[ii])
                            {
                                sorted_spd_files.Add(iss);
                            }
                        }
                    }

                    out_spd_list = sorted_spd_files;
                }

                if (files_to_process_numb > 0)
                {
                    // f_mas lists OS files, then SPD, then VBK, sized by the running count kept
                    // while adding and removing.
                    f_mas = new string[files_to_process_numb];
                    int ccc = 0;
                    foreach (string ss in out_es_list)
                    {
                        f_mas[ccc++] = ss;
                    }
                    foreach (string ss in out_spd_list)
                    {
                        f_mas[ccc++] = ss;
                    }
                    foreach (string ss in out_vbk_list)
                    {
                        f_mas[ccc++] = ss;
                    }

                    return !corrupted_found;
                }

                // Nothing queued still counts as a successful scan.
                return true;
            }
        }
    }
}
