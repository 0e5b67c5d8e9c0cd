/*
 * Lists the files in one folder that match the mask. It drops excluded paths, '_rc_processed.'
 * names, files that fail file_utils.try_block_file and files of zero size, and keeps the rest. The
 * return value is false when the kept files exceed the size limit, but the array still holds every
 * kept file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ixvobex;

namespace cb_workflow
{
    // 2025-12-12, исходящие файлы из CB4.4.0 (.7z)
    class Cb440InFileEnumerator : RCFileEnumerator
    {
        /// <summary>
        /// 104857600 bytes is 100 × 1024 × 1024.
        /// </summary>
        protected const long max_in_size_b = 104857600; // максимальный объем входных данных для одной обработки (чтобы запустить на обработку)

        public override bool enum_files_by_mask(out string[] f_mas, string mask, string[] exclude_files, bool inversion_flag) // ложь - ошибка
        {
            string[] try_files = new string[0];
            was_called = true;
            bool b_final_res = false;
            string dir_with_long_mask;
            string name_with_short_mask;

            // A missing folder or no matching files gives an empty array and true.
            file_utils.split_long_mask_for_short(mask, out dir_with_long_mask, out name_with_short_mask);

            if (Directory.Exists(dir_with_long_mask))
            {
                try_files = Directory.GetFiles(dir_with_long_mask, name_with_short_mask, SearchOption.TopDirectoryOnly);
            }

            // если пусто то выходим
            if (try_files.Length == 0)
            {
                f_mas = new string[0];
                return true;
            }

            List<string> mask_files_list = new List<string>();

            for (int i = 0; i < try_files.Length; i++)
            {
                // проверка исключений
                bool b_excluded_file = false;
                if (exclude_files != null)
                {
                    for (int j = 0; j < exclude_files.Length; j++)
                    {
                        // Exclusions compare full paths exactly and case-sensitively. A null
                        // exclude_files is allowed.
                        if (exclude_files[j] == try_files[i])
                        {
                            b_excluded_file = true;
                        }
                    }
                }

                // исключаем из перечня файлов - _rc_processed.
                string cdm_fnamee = Path.GetFileNameWithoutExtension(try_files[i]);
                // The test is on the name without its last extension. So '_rc_processed.x.7z' is
                // skipped, but '_rc_processed.7z' becomes '_rc_processed' and is kept.
                if (cdm_fnamee.StartsWith("_rc_processed."))
                {
                    b_excluded_file = true;
                }

                if (!b_excluded_file)
                {
                    if (file_utils.try_block_file(try_files[i], 6) == true)
                    {
                        if (file_utils.get_file_size(try_files[i], true, true) != 0)
                        {
                            mask_files_list.Add(try_files[i]);
                        }
                    }
                }
            }

            // теперь, если мы боимся, что файлов может быть слишком много - то отмечаем, что файлы не в полном объеме
            long total_size = 0;
            int m_trunc_cnt = 0;
            b_final_res = true;

            for (int i = 0; i < mask_files_list.Count; i++)
            {
                // The limit is checked before the next size is added, so the file that crosses it
                // still counts. Example: for three 60 MiB files the running totals are 60 and then
                // 120 MiB, and the third check sees 120 > 100 and sets false.
                if (total_size > max_in_size_b)
                {
                    b_final_res = false; // файлы не в полном объеме.
                    break;
                }

                m_trunc_cnt++;
                total_size += (new FileInfo(mask_files_list[i])).Length;
            } // for по всем файлам маски

            // Every kept file is returned; the size limit affects only the return value.
            f_mas = mask_files_list.ToArray();

            return b_final_res;
        }
    }
}
