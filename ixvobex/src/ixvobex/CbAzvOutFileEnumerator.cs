using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ixvobex
{
    // перечислятор пригодных для формирования транспортных конвертов файлов каталога выходя BIFIT
    class CbAzvOutFileEnumerator : RCFileEnumerator
    {
        /// <summary>
        /// необходимо ли считать пригодными к обработке несамопривязанные файлы BVD
        /// как правило они не должны быть пригодны к отправке прямо, они призваны быть приложени
        /// К BVS или же находится в обработанной директории
        /// Однако это не всегда возможно, к примеру поступившая по UAPROD ошибка на отправленное письмо
        /// востребует для формирования такого вложения 
        /// </summary>
        protected bool allow_attach_free_bvd;

        public CbAzvOutFileEnumerator(bool _allow_attach_free_bvd) 
        {
            allow_attach_free_bvd = _allow_attach_free_bvd;
        }

        /// <summary>
        /// Fills f_mas with the sendable files: other files on their own, each BVS with all its BVD
        /// attachments, and, when allowed, BVD files not claimed by any BVS. The returned
        /// search_error is always false here.
        /// </summary>
        public override bool enum_files_by_mask(out string[] f_mas, string mask, string[] exclude_files, bool inv_flag)
        {
            was_called = true;
            bool search_error = false;
            string[] k_prelim_files = new string[0];
            k_prelim_files = file_utils.search_files_mask_light(mask);
            if( k_prelim_files.Length == 0)
            {
                f_mas = new string[0];
                return true;
            }
            // алгоритм проверки
            // 1. если файл из списка исключаемых, исключаем
            // 2. если файл 0 размера, исключаем
            // 3. BVS файлы добавляются вместе со своими BVD вложениями, если все вложения доступны и ненулевые
            // поэтому создание двух листов
            // - список в который входят все BVS файлы
            // - список в который входят все BVD файлы
            // после обработки BVS файлов из списка BVD исключаются вошедшие в их состав, так чтобы в листе остались "бродяжки"
            List<string> lbvs = new List<string>();
            List<string> bvd_list = new List<string>(); // этот будет отчищаться со временем
            List<string> find_files = new List<string>();
            for( int i = 0; i < k_prelim_files.Length; i++)
            {
                // проверяем, есть исключение
                bool exclude_z = false;
                if( exclude_files != null)
                {
                    for( int i_ex = 0; i_ex < exclude_files.Length; i_ex++)
                        if( exclude_files[i_ex] == k_prelim_files[i])
                        {
                            exclude_z = true;
                            break;
                        }
                }
                // проверяем 0 байт
                if (!exclude_z &&
                    file_utils.get_file_size(k_prelim_files[i], true, true) == 0)
                    exclude_z = true;
                if (!exclude_z)
                {
                    string f_name_uppper = Path.GetFileName(k_prelim_files[i]).ToUpper();
                    string f_name_full = k_prelim_files[i];
                    // BVD файлы не блокируем здесь, остальные проверяем на блокировку
                    if (f_name_uppper.IndexOf("BVD") == 0 || file_utils.try_block_file(k_prelim_files[i]))
                    {
                        if (f_name_uppper.StartsWith("BVS"))
                            lbvs.Add(f_name_full);
                        else if (!f_name_uppper.StartsWith("BVD"))
                            find_files.Add(f_name_full);
                        else
                            bvd_list.Add(f_name_full);
                    }
                }
            }
            // добавляем в find_files файлы удовлетворяющие условиям из BVS
            foreach( string bvs_f in lbvs)
            {
                string bvs_f_short = Path.GetFileNameWithoutExtension(bvs_f).ToUpper();
                // This checks the length of the full path, not of the name. Shorter BVS paths are
                // never added, not even on their own.
                if (bvs_f.Length >= 50)
                {
                    // The attachment prefix is the BVS name with "BVS" replaced by "BVD". For
                    // example "BVS_X_1" matches "BVD_X_1*.xml".
                    bvs_f_short = bvs_f_short.Replace("BVS", "BVD");
                    int f_len = bvs_f_short.Length;
                    FileInfo[] bvd_files = new DirectoryInfo(Path.GetDirectoryName(bvs_f)).GetFiles( bvs_f_short + "*.xml");
                    // Substring(f_len + 1) skips the prefix plus one separator character. Shorter
                    // names come first, so numeric parts are ordered by value.
                    bvd_files = bvd_files.OrderBy(p => p.Name.Length).ThenBy(p => p.Name.Substring(f_len + 1)).ToArray(); // сортировка по числовому значению, это важно при дальнейшем объединении
                    bool found_error = false;
                    for( int k2 = 0; k2 < bvd_files.Length; k2++)
                    {
                        // блокируем каждый файл, обрабатываем далее
                        string f_fname = bvd_files[k2].FullName;
                        if (bvd_list.Contains(f_fname))
                            bvd_list.Remove(f_fname); // файл относится к BVS, из списка свободных BVD его убираем
                        if (!file_utils.try_block_file(bvd_files[k2].FullName))
                            found_error = true;
                        else if( file_utils.get_file_size( bvd_files[k2].FullName, true, true) == 0)
                            found_error = true;
                    }
                    // All or nothing: one locked or empty BVD drops the BVS and all of its BVD
                    // files.
                    if (!found_error)
                    {
                        // получили список BVD файлов, отмеченный как весь
                        find_files.Add(bvs_f);
                        for( int k2 = 0; k2 < bvd_files.Length; k2++)
                            find_files.Add(bvd_files[k2].FullName);
                    }
                }
            }
            if (allow_attach_free_bvd)
            {
                for (int k = 0; k < bvd_list.Count; k++)
                {
                    if (file_utils.try_block_file(bvd_list[k]))
                        find_files.Add(bvd_list[k]);
                }
            }
            // сформируем массив в дополнительный
            f_mas = new string[find_files.Count];
            int cnt2 = 0;
            foreach( string val in find_files)
            {
                f_mas[cnt2++] = val;
            }
            // опрокидываем его во внешний
            return search_error;
        }
    }
}
