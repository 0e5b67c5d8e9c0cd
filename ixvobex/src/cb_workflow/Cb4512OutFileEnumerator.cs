using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ixvobex;

namespace cb_workflow
{
    class Cb4512OutFileEnumerator : RCFileEnumerator
    {
        /// <summary>
        /// The file-count cap comes from the constructor argument.
        /// </summary>
        protected long max_f_count;
        /// <summary>
        /// 200 * 1024 * 1024 bytes is 200 MB, the soft size cap for one batch.
        /// </summary>
        protected long max_input_size_bt = 200 * 1024 * 1024; // если много файлов, тогда аккуратно подходим к каждому добавлению файлов

        public string global_alarm_err_text = "";
        public List<string> global_alarm_files = new List<string>(); // файлы, мешающие жить
        public string source_dir = "";

        public Cb4512OutFileEnumerator(int _max_arch_size)
        {
            max_f_count = _max_arch_size;
        }

        /// <summary>
        /// Returns true when everything eligible went into f_mas, when the folder is missing, when
        /// there is no PS or DC file, or in alarm mode. Returns false when the batch was cut or a
        /// selected file could not be locked. exclude_files must not be null, because it is
        /// enumerated without a check.
        /// </summary>
        public override bool enum_files_by_mask(out string[] f_mas, string mask, string[] exclude_files, bool inversion_flag) // ложь - ошибка
        {
            f_mas = new string[0];
            was_called = true;
            bool b_final_res = false;
            string dir_with_long_mask;
            string name_with_short_mask;

            file_utils.split_long_mask_for_short(mask, out dir_with_long_mask, out name_with_short_mask);

            if (!Directory.Exists(dir_with_long_mask))
            {
                return true;
            }            
            FileInfo[] dir_files = (new DirectoryInfo(dir_with_long_mask)).GetFiles(name_with_short_mask);
            // Sorting by upper-cased name puts files that share a name but differ in extension
            // next to each other, which the duplicate check below relies on.
            dir_files = dir_files.OrderBy(p => p.Name.ToUpper()).ToArray();

            source_dir = dir_with_long_mask;

            string last_f_name = "";   // это полностью проверяем, включая расширение
            string last_extenstion = ""; // '4512zip' и '4512'
            string last_file = "";
            int last_idx = -1;

            for (int i = 0; i < dir_files.Length; i++) // все файлы одной папки
            {
                string tstr = Path.GetExtension(dir_files[i].Name).ToUpper();
                if (tstr == ".SIG" || tstr == ".SIGN")
                {
                    continue;
                }

                // исключаем .Axx - это будут динамические аттачи
                if (tstr.Length == 4 && tstr.Substring(0, 2) == ".A")
                {
                    continue;
                }

                bool b_excluded_file = false;
                for (int j = 0; j < exclude_files.Length; j++)
                {
                    if (exclude_files[j].ToLower() == dir_files[i].FullName.ToLower())
                    {
                        b_excluded_file = true;
                        break;
                    }
                }
                if (b_excluded_file)
                {
                    continue;
                }

                // постараемся все-таки разобраться с именами файлов
                string cur_f_name = Path.GetFileNameWithoutExtension(dir_files[i].Name).ToUpper();
                string cur_log_ext = Path.GetExtension(dir_files[i].Name).ToUpper();

                // Only adjacent files are compared, and only the first same-name pair is reported,
                // because the loop breaks there. Signature and .Axx files never become the
                // previous file.
                if (last_idx >= 0 && cur_f_name == last_f_name && last_extenstion != cur_log_ext) // 2 файла с одинаковыми именами, но одни с расширением zip, а другие без него
                {
                    // зная устройства имен - такая проблема может быть, только если zip не добавился, но запись об этом не добавилась тоже, поэтому ВРЕМЕННО-ПОСТОЯННО убираем zip
                    global_alarm_err_text = "В папке " + dir_with_long_mask + " обнаружены 2 файла с разными расширениями:" + cur_f_name + " (" + last_extenstion + "|" + cur_log_ext + ")";
                    global_alarm_files.Add(dir_files[i].FullName);
                    global_alarm_files.Add(last_file);
                    // Both members of the pair are nulled, so the alarm branch below leaves them
                    // out of the returned list.
                    dir_files[i] = null;
                    dir_files[last_idx] = null;

                    break;
                }

                last_f_name = cur_f_name;
                last_extenstion = cur_log_ext;
                last_file = dir_files[i].FullName;
                last_idx = i;
            } // for (int i = 0; i < dir_files.Length; i++) // все файлы одной папки


            // Once an alarm is set it stays on this instance, because global_alarm_err_text is
            // never cleared. Every later call takes this branch and returns all remaining lockable
            // files, with no grouping or caps.
            if (global_alarm_err_text != "")
            {
                // полностью перестаем работать
                List<string> work_files_list_alarm = new List<string>();
                for (int i = 0; i < dir_files.Length; i++)
                {
                    if (dir_files[i] != null)
                    {
                        bool b_excluded_file = false;
                        for (int j = 0; j < exclude_files.Length; j++)
                        {
                            if (exclude_files[j].ToLower() == dir_files[i].FullName.ToLower())
                            {
                                b_excluded_file = true;
                                break;
                            }
                        }

                        if (b_excluded_file)
                        {
                            continue;
                        }

                        if (file_utils.try_block_file(dir_files[i].FullName, 6) == true) // надо проверить новый файл на блокировки
                        {
                            work_files_list_alarm.Add(dir_files[i].FullName);
                        }
                    }
                }

                f_mas = work_files_list_alarm.ToArray();

                return true;
            }

            // The count starts at the full folder size and loses only the excluded files.
            // Signature, .Axx and unrecognised names still count, so any such file makes f_mas
            // shorter than alll_file_cnt and the result false.
            int alll_file_cnt = dir_files.Length; // без учета исключений пока (заодно исключение экземпляров из этого массива)

            List<string> work_ps_zip_list = new List<string>();
            List<string> work_ps_clean_list = new List<string>();
            List<string> work_dc_zip_list = new List<string>();
            List<string> work_dc_clean_list = new List<string>();

            for (int i = 0; i < dir_files.Length; i++) // все файлы одной папки
            {
                // исключаем исключения
                bool b_excluded_file = false;
                for (int j = 0; j < exclude_files.Length; j++)
                {
                    if (exclude_files[j].ToLower() == dir_files[i].FullName.ToLower())
                    {
                        b_excluded_file = true;
                        break;
                    }
                }

                if (b_excluded_file)
                {
                    alll_file_cnt--;
                    continue;
                }

                // PS2050501 DC                00 2019-05-19
                string cur_fname = dir_files[i].Name;
                // Character 21 (zero-based) marks the variant; '5' and '6' go into the zip lists.
                // Names of 21 characters or fewer are never selected.
                if (cur_fname.Length > 21)
                {
                    char var_type = cur_fname[21];
                    if (cur_fname.IndexOf("PS", 0) == 0 && var_type != '5' && var_type != '6')
                    {
                        work_ps_clean_list.Add(dir_files[i].FullName);
                    }
                    if (cur_fname.IndexOf("PS", 0) == 0)
                    {
                        if (var_type == '5' || var_type == '6')
                        {
                            work_ps_zip_list.Add(dir_files[i].FullName);
                        }
                    }
                    if (cur_fname.IndexOf("DC", 0) == 0 && var_type != '5' && var_type != '6')
                    {
                        work_dc_clean_list.Add(dir_files[i].FullName);
                    }
                    if (cur_fname.IndexOf("DC", 0) == 0)
                    {
                        if (var_type == '5' || var_type == '6')
                        {
                            work_dc_zip_list.Add(dir_files[i].FullName);
                        }
                    }
                } // if (cur_fname.Length > 21)
            } // for (int i = 0; i < dir_files.Length; i++) // все файлы одной папки

            int trunc_count = 0;
            List<string> work_files_list = null;

            // Only one group is taken per call, in this priority: PS plain, PS zip, DC plain, DC
            // zip. Other groups wait for later calls, and the result is false while they remain.
            if (work_ps_clean_list.Count > 0) // из группы PS - Добавляем обычные, если они есть, иначе Zip psih
            {
                work_files_list = work_ps_clean_list;
            }
            else if (work_ps_zip_list.Count > 0)
            {
                work_files_list = work_ps_zip_list;
            }
            else if (work_dc_clean_list.Count > 0) // если в группе DC - то обычные, если нет - Zip psih
            {
                work_files_list = work_dc_clean_list;
            }
            else if (work_dc_zip_list.Count > 0)
            {
                work_files_list = work_dc_zip_list;
            }


            if (work_files_list == null)
            {
                // проблемной ситуации тут быть не должно - должен быть либо всегда PS-NE, либо PS-E, DC-NE, либо DC-E
                return true; // выходимся сразу
            }

            if (work_files_list.Count > 0) // когда одного типа
            {
                long total_sz = 0;
                RFile4512Info last_f4512_info = new RFile4512Info(work_files_list[0], 0);
                for (int i = 0; i < work_files_list.Count; i++)
                {
                    // The size cap applies only after at least one complete name group has been
                    // fixed by trunc_count, so the first group is always taken whole even if it is
                    // larger than 200 MB.
                    if (i >= max_f_count || (total_sz > max_input_size_bt && trunc_count > 0))
                    {
                        break;
                    }

                    if (file_utils.try_block_file(work_files_list[i], 6) == false)
                    {
                        // One unlockable file aborts the whole call with false, and f_mas stays
                        // empty.
                        return false;
                    }

                    // пытаемся разобраться - код файла, XML/FTS
                    RFile4512Info f4512_info = new RFile4512Info(work_files_list[i], 0);

                    total_sz += f4512_info.f_size;

                    // trunc_count only moves forward at the boundary between files whose
                    // f_name_short_UK differs, so a cut never splits files that share that key.
                    // For keys A A B, reaching B gives trunc_count 2.
                    if (f4512_info.f_name_short_UK != last_f4512_info.f_name_short_UK || i == (work_files_list.Count - 1))
                    {
                        if (i == (work_files_list.Count - 1))
                        {
                            trunc_count = i + 1; // включительно последний
                        } else
                        {
                            trunc_count = i; // не включительно
                        }

                        last_f4512_info = new RFile4512Info(work_files_list[i], 0);
                    }
                } // for по всем файлам экземпляра
            } // if (work_files_list.Count > 0)

            // When trunc_count stays 0, for example because the count cap hit before any key
            // change, nothing is removed and the whole list is returned.
            if (trunc_count > 0 && trunc_count < work_files_list.Count)
            {
                work_files_list.RemoveRange(trunc_count, work_files_list.Count - trunc_count);
            }

            // подрезали список до допустимых экземпляров - приводим соответствующе остальные переменные
            f_mas = work_files_list.ToArray();
            if (f_mas.Length == alll_file_cnt)
            {
                b_final_res = true;
            }

            return b_final_res;
        }
    } // class Cb4512OutFileEnumerator : RCFileEnumerator
}
