using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ixvobex;

namespace cb_workflow
{
    /// <summary>
    /// This is the scan variant. It checks DC before PS, can require a matching archive for each
    /// file, and rebuilds the alarm list on every call.
    /// </summary>
    class Cb4512OutFileEnumeratorScan : RCFileEnumerator
    {
        protected bool use_es_arch_mode;
        protected PsDb db_conn;

        /// <summary>
        /// The cap is 2000 files per batch, alongside a 200 MB soft size cap.
        /// </summary>
        protected long max_f_count = 2 * 1000;
        protected long max_input_size_bt = 200 * 1024 * 1024; // если много файлов, тогда аккуратно подходим к каждому добавлению файлов

        public List<string> global_alarm_files = new List<string>(); // файлы, мешающие жить

        public Cb4512OutFileEnumeratorScan(PsDb _db_conn)
        {
            db_conn = _db_conn;
            // The archive mode is read once, in the constructor, so a configuration change needs a
            // new instance.
            RCFns4512Config cur_config = new RCLocalDbConfig(db_conn).get_current_fns4512_config();

            // пока для корректности архивирования только без расширения
            use_es_arch_mode = cur_config.load_out_es_inside_archs;

        }

        /// <summary>
        /// This set is static, so each missing-archive warning is logged once per process, for all
        /// instances, and the set is never cleared.
        /// </summary>
        protected static SortedSet<string> err_es_files = new SortedSet<string>();

        /// <summary>
        /// exclude_files must not be null. The method returns true with nothing selected when the
        /// folder is missing, there is no database connection, or the archive scan fails. It
        /// returns false when the batch was cut or a file was locked.
        /// </summary>
        public override bool enum_files_by_mask(out string[] f_mas, string mask, string[] exclude_files, bool inversion_flag) // ложь - ошибка
        {
            global_alarm_files = new List<string>();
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

            if (db_conn == null)
            {
                return true;
            }

            CbArchEsMapFactory ar_file_fact = null;
            // If the scan fails, the method returns true with an empty list, so the folder is
            // simply skipped this round.
            if (use_es_arch_mode) // когда не удалось найти ивентсорсы, отвеиличивающие имена сканируемых файлов - уходим из этого экземипляра
            {
                List<string> ext_mask_list = new List<string>();
                ext_mask_list.Add("PSEI");
                ext_mask_list.Add("PSKR");
                ext_mask_list.Add("DCEI");
                ext_mask_list.Add("DCKR");

                ar_file_fact = new CbArchEsMapFactory(db_conn);
                if (!ar_file_fact.scan_and_add_new_files(dir_with_long_mask, ext_mask_list))
                {
                    return true;
                }
            }

            FileInfo[] alll_dir_filesd = (new DirectoryInfo(dir_with_long_mask)).GetFiles(name_with_short_mask);
            alll_dir_filesd = alll_dir_filesd.OrderBy(p => p.Name.ToUpper()).ToArray();

            string last_f_name = "";   // это полностью проверяем, включая расширение
            string last_extenstion = ""; // .7z 
            string last_file = "";
            int last_idx = -1;

            for (int i = 0; i < alll_dir_filesd.Length; i++) // все файлы одной папки
            {
                string tstr = Path.GetExtension(alll_dir_filesd[i].Name).ToUpper();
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

                // исключаем явно названные для исключения
                for (int j = 0; j < exclude_files.Length; j++)
                {
                    if (exclude_files[j].ToLower() == alll_dir_filesd[i].FullName.ToLower())
                    {
                        // Nulling the entry here removes it from the count below, unlike in
                        // Cb4512OutFileEnumerator.
                        alll_dir_filesd[i] = null;
                        b_excluded_file = true;
                        break;
                    }
                }

                // исключаем файлы по префиксам форматов
                if (!b_excluded_file)
                {
                    // Files with these prefixes are archive members the factory scans for; they
                    // are never batched themselves.
                    if (alll_dir_filesd[i].Name.ToUpper().StartsWith("PSEI") || alll_dir_filesd[i].Name.ToUpper().StartsWith("PSKR") ||
                    alll_dir_filesd[i].Name.ToUpper().StartsWith("DCEI") || alll_dir_filesd[i].Name.ToUpper().StartsWith("DCKR"))
                    {
                        alll_dir_filesd[i] = null;
                        b_excluded_file = true;
                    }
                }            

                // убираем из работы те файлы, которые не можем идентифицировать уже в рамкам работы в режиме CB4.5.3
                if (!b_excluded_file)
                {
                    if (ar_file_fact != null)
                    {
                        // In archive mode, a file with no archive mapping is dropped from the
                        // count. It does not make the result false.
                        if (ar_file_fact.get_arch_by_short_f_name(alll_dir_filesd[i].Name) == "")
                        {
                            if (!err_es_files.Contains(alll_dir_filesd[i].Name))
                            {
                                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Для файла " + alll_dir_filesd[i].Name + " - не найден соответствующий архивный файл!", "").log();
                                err_es_files.Add(alll_dir_filesd[i].Name);
                            }
                            alll_dir_filesd[i] = null;
                        }
                    }
                }

                // постараемся все-таки разобраться с именами файлов
                if (!b_excluded_file && alll_dir_filesd[i] != null)
                {
                    string cur_f_name = Path.GetFileNameWithoutExtension(alll_dir_filesd[i].Name).ToUpper();
                    string cur_extension = Path.GetExtension(alll_dir_filesd[i].Name).ToUpper();

                    // 4.5.3 - если находим 2 файла с одинаковыми именами, НО разными расширениями - то добавляем в алармы (первый из них - может не попасть), оставляем-как, и идем дальше
                    bool b_is_alarm_of_extensions = false;
                    // Unlike Cb4512OutFileEnumerator, the scan keeps going after a same-name pair.
                    // Both files are recorded in global_alarm_files and dropped, and other files
                    // are still batched.
                    if (last_idx >= 0 && cur_f_name == last_f_name && last_extenstion != cur_extension)
                    {
                        if (!global_alarm_files.Contains(last_file))
                        {
                            global_alarm_files.Add(last_file);
                        }
                        if (!global_alarm_files.Contains(alll_dir_filesd[i].FullName))
                        {
                            global_alarm_files.Add(alll_dir_filesd[i].FullName);
                        }
                        b_is_alarm_of_extensions = true;
                    }                   

                    last_f_name = cur_f_name;
                    last_extenstion = cur_extension;
                    last_file = alll_dir_filesd[i].FullName;

                    if (b_is_alarm_of_extensions)
                    {
                        alll_dir_filesd[i] = null;
                        // last_idx still points at the previous file, so both members of the pair
                        // are cleared. The previous file's name stays set, so a third file with
                        // the same name and a third extension is also paired.
                        alll_dir_filesd[last_idx] = null;
                    }

                    last_idx = i;
                }
            } // for (int i = 0; i < dir_files.Length; i++) // все файлы одной папки           

            // Signature and .Axx files are never nulled, so they still count here and keep the
            // result false while they are present.
            int alll_file_cnt = alll_dir_filesd.Length; // без учета исключений пока (заодно исключение экземпляров из этого массива)

            // 4.5.3 - работаем по файлам в конечном счете, пока даже файлов нет
            List<string> work_ps_zip_list = new List<string>();
            List<string> work_ps_clean_list = new List<string>();
            List<string> work_dc_zip_list = new List<string>();
            List<string> work_dc_clean_list = new List<string>();

            for (int i = 0; i < alll_dir_filesd.Length; i++) // все файлы одной папки
            {
                if (alll_dir_filesd[i] == null)
                {
                    alll_file_cnt--;
                    continue;
                }

                // PS2050501 DC                00 2019-05-19
                string cur_fname = alll_dir_filesd[i].Name;
                // Same layout rule as Cb4512OutFileEnumerator: character 21 set to '5' or '6'
                // marks the zip variant.
                if (cur_fname.Length > 21)
                {
                    char var_type = cur_fname[21];
                    if (cur_fname.IndexOf("PS", 0) == 0 && var_type != '5' && var_type != '6')
                    {
                        work_ps_clean_list.Add(alll_dir_filesd[i].FullName);
                    }
                    if (cur_fname.IndexOf("PS", 0) == 0)
                    {
                        if (var_type == '5' || var_type == '6')
                        {
                            work_ps_zip_list.Add(alll_dir_filesd[i].FullName);
                        }
                    }
                    if (cur_fname.IndexOf("DC", 0) == 0 && var_type != '5' && var_type != '6')
                    {
                        work_dc_clean_list.Add(alll_dir_filesd[i].FullName);
                    }
                    if (cur_fname.IndexOf("DC", 0) == 0)
                    {
                        if (var_type == '5' || var_type == '6')
                        {
                            work_dc_zip_list.Add(alll_dir_filesd[i].FullName);
                        }
                    }
                } // if (cur_fname.Length > 21)
            } // for (int i = 0; i < dir_files.Length; i++) // все файлы одной папки

            int trunc_count = 0;
            List<string> work_files_list = null;

            // The order here is the reverse of Cb4512OutFileEnumerator: DC plain, DC zip, PS
            // plain, PS zip.
            if (work_dc_clean_list.Count > 0) // сначала группа DC - обычные, если они есть, иначе Zip psih
            {
                work_files_list = work_dc_clean_list;
            }
            else if (work_dc_zip_list.Count > 0)
            {
                work_files_list = work_dc_zip_list;
            }
            else if (work_ps_clean_list.Count > 0) // затем группа PS - обычные, если нет - Zip psih
            {
                work_files_list = work_ps_clean_list;
            }
            else if (work_ps_zip_list.Count > 0)
            {
                work_files_list = work_ps_zip_list;
            }


            if (work_files_list == null)
            {
                // проблемной ситуации тут быть не должно - должен быть либо всегда PS-NE, либо PS-E, DC-NE, либо DC-E
                return true; // выходимся сразу, файлов этого типа не было - ответ обработан
            }

            if (work_files_list.Count > 0) // когда одного типа
            {
                long total_sz = 0;
                RFile4512Info last_f4512_info = new RFile4512Info(work_files_list[0], 0);
                for (int i = 0; i < work_files_list.Count; i++)
                {
                    // The first key group is always taken whole; the 200 MB cap can only stop the
                    // batch at a later group boundary.
                    if (i >= max_f_count || (total_sz > max_input_size_bt && trunc_count > 0))
                    {
                        break;
                    }
                                        

                    if (!file_utils.try_block_file(work_files_list[i], 6))
                    {
                        return false;
                    }

                    // пытаемся разобраться - код файла, XML/FTS
                    RFile4512Info f4512_info = new RFile4512Info(work_files_list[i], 0);

                    total_sz += f4512_info.f_size;

                    // Cuts fall only where f_name_short_UK changes, so files sharing that key stay
                    // in the same batch.
                    if (f4512_info.f_name_short_UK != last_f4512_info.f_name_short_UK || i == (work_files_list.Count - 1))
                    {

                        if (i == (work_files_list.Count - 1))
                        {
                            trunc_count = i + 1; // включительно последний
                        }
                        else
                        {
                            trunc_count = i; // не включительно
                        }

                        last_f4512_info = new RFile4512Info(work_files_list[i], 0);
                    }
                } // for по всем файлам экземпляра
            }

            if (trunc_count > 0 && trunc_count < work_files_list.Count)
            {
                work_files_list.RemoveRange(trunc_count, work_files_list.Count - trunc_count);
            }

            // подрезали список до допустимых экземпляров - приводим соответствующе остальные переменные
            f_mas = work_files_list.ToArray(); 

            // все файлы из источника должны быть разобраны
            if (f_mas.Length == alll_file_cnt)
            {
                b_final_res = true;
            }

            return b_final_res;
        }
    } // class Cb4512OutFileEnumeratorScan : RCFileEnumerator
}
