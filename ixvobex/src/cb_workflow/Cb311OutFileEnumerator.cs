/*
 * Picks a batch of outgoing files from one folder in three prefix groups: SBC, then SFC, then SED
 * or SKD. A first pass collects the non-empty files of each group and records their sizes. A
 * second pass skips excluded paths and files that file_utils.try_block_file rejects, and it adds
 * sizes until a size-and-count page limit is reached. The method returns true only when every
 * non-excluded candidate was taken and the file-count cap never fired.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ixvobex;

namespace cb_workflow
{
    class Cb311OutFileEnumerator : RCFileEnumerator
    {
        protected FNS311OUTMODE fns_mode;

        /// <summary>
        /// Byte budget for one batch, 20 × 1024 × 1024. The second pass stops adding files once the
        /// running total passes this value and the page check below also holds.
        /// </summary>
        protected long max_file_heap_size = 20 * 1024 * 1024; // 2025-09-04 - меняем на 20МБ (решено SFR и SMEV использовать разные алгоритмы при TLS - SMEV - 20Мб, SFR - по количеству как было

        /// <summary>
        /// Batch step: both the count cap and the size page trigger only when a count is a multiple
        /// of this value, so batches close on multiples of 150 files.
        /// </summary>
        public int arc_fcount = 150;

        public Cb311OutFileEnumerator(FNS311OUTMODE _fns_out_mode)
        {
            fns_mode = _fns_out_mode;
            // The two SMEV modes set the 20 MB limit explicitly, and any other mode keeps the
            // field's initial value.
            if (_fns_out_mode == FNS311OUTMODE.FNS311_SMEV_FNS || _fns_out_mode == FNS311OUTMODE.FNS311_SMEV_SFR)
            {
                max_file_heap_size = 20 * 1024 * 1024;   // 20 MB - максимальный размер файла SOAP сообщения в формате SMEV2;
            }
        }

        public override bool enum_files_by_mask(out string[] f_mas, string mask, string[] exclude_files, bool inversion_flag) // ложь - ошибка
        {
            // Cap on non-empty candidate files collected in the first pass. It is checked only at
            // multiples of arc_fcount.
            int maxc_arch_size = 15000;

            bool b_force_exit = false; // осоновение на количество файлов - заставляет выйти из основного цикла с закрытием файла.

            was_called = true;

            bool b_final_res = false;
            string dir_with_long_mask;
            string name_with_short_mask;

            // The mask is split into a folder and a file-name pattern. A missing folder yields an
            // empty list and true.
            file_utils.split_long_mask_for_short(mask, out dir_with_long_mask, out name_with_short_mask);

            if (!Directory.Exists(dir_with_long_mask))
            {
                f_mas = new string[0];
                return true;
            }

            long cur_arch_f_en = 0;
            FileInfo[] try_files = (new DirectoryInfo(dir_with_long_mask)).GetFiles(name_with_short_mask);
            // Sorting by name fixes the order in which files appear within each group of the
            // result.
            try_files = try_files.OrderBy(p => p.Name).ToArray();

            List<string> good_sbc_files = new List<string>();
            List<string> good_sfc_files = new List<string>();
            List<string> good_sed_files = new List<string>();

            int sbc_cnt = 0;
            int sfc_cnt = 0;
            int sed_cnt = 0;

            // These arrays are sized for the whole listing. Entry k holds the size of the k-th
            // path added to the matching good_ list, and the second pass relies on this when it
            // indexes both by i.
            long[] sbc_size_strange = new long[try_files.Length];
            long[] sfc_size_strange = new long[try_files.Length];
            long[] sed_size_strange = new long[try_files.Length];

            int total_file_count = 0;

            long cur_sz;
            for (int i = 0; i < try_files.Length && !b_force_exit; i++)
            {
                // The cap is checked before each file, and only while the group count is a
                // multiple of arc_fcount. Example with arc_fcount 150: 15100 non-empty SBC files
                // all pass this loop because 15100 is not a multiple of 150. The SFC loop then
                // starts at count 0 and exits at once because 15100 > 15000, so no SFC, SED or SKD
                // files are taken and the method returns false.
                if (sbc_cnt % arc_fcount == 0 && total_file_count > maxc_arch_size)
                {
                    b_force_exit = true;
                    break;
                }

                // IndexOf(...) == 0 on the upper-cased name is a case-insensitive prefix test.
                // Zero-length files are neither collected nor counted.
                if (try_files[i].Name.ToUpper().IndexOf("SBC") == 0)
                {
                    cur_sz = try_files[i].Length;
                    if (cur_sz != 0)
                    {
                        good_sbc_files.Add(Path.Combine(dir_with_long_mask, try_files[i].Name));
                        sbc_size_strange[sbc_cnt++] = cur_sz;
                        total_file_count++;
                    }
                }
            }

            for (int i = 0; i < try_files.Length && !b_force_exit; i++)
            {
                if (sfc_cnt % arc_fcount == 0 && total_file_count > maxc_arch_size)
                {
                    b_force_exit = true;
                    break;
                }

                if (try_files[i].Name.ToUpper().IndexOf("SFC") == 0)
                {
                    cur_sz = try_files[i].Length;
                    if (cur_sz != 0)
                    {
                        good_sfc_files.Add(Path.Combine(dir_with_long_mask, try_files[i].Name));
                        sfc_size_strange[sfc_cnt++] = cur_sz;
                        total_file_count++;
                    }
                }
            }

            for (int i = 0; i < try_files.Length && !b_force_exit; i++)
            {
                if (sed_cnt % arc_fcount == 0 && total_file_count > maxc_arch_size)
                {
                    b_force_exit = true;
                    break;
                }

                // The third group takes both SED and SKD prefixes. A name matching none of the
                // three prefixes is never returned and does not count toward pass_cnt.
                if (try_files[i].Name.ToUpper().IndexOf("SED") == 0 || try_files[i].Name.ToUpper().StartsWith("SKD"))
                {
                    cur_sz = try_files[i].Length;
                    if (cur_sz != 0)
                    {
                        good_sed_files.Add(Path.Combine(dir_with_long_mask, try_files[i].Name));
                        sed_size_strange[sed_cnt++] = cur_sz;
                        total_file_count++;
                    }
                }
            }

            // pass_cnt counts the candidates not named in exclude_files. The result is complete
            // only if every one of them ends up in f_mas.
            int pass_cnt = 0;
            List<string> x_file_masks_list = new List<string>();
            List<string> x2_file_masks_list = new List<string>();
            List<string> x3_file_masks_list = new List<string>();
            bool b_page_reached = false;
            for (int i = 0; i < good_sbc_files.Count; i++)
            {
                bool b_excluded_file = false;
                pass_cnt++;
                for (int j = 0; j < exclude_files.Length; j++)
                {
                    // Exclusions compare full paths case-insensitively, against the Path.Combine
                    // form used when collecting.
                    if (exclude_files[j].ToLower() == good_sbc_files[i].ToLower())
                    {
                        pass_cnt--;
                        b_excluded_file = true;
                        break;
                    }
                }

                // Once the page limit is reached, later non-excluded files are still counted in
                // pass_cnt but not added, so the final length check fails.
                if (!b_excluded_file && !b_page_reached)
                {
                    if (file_utils.try_block_file(good_sbc_files[i], 6) == true) // надо проверить новый файл на блокировки
                    {
                        x_file_masks_list.Add(good_sbc_files[i]);
                        cur_arch_f_en += sbc_size_strange[i]; // существующие и проверенные
                        // The page closes only when the total exceeds max_file_heap_size and this
                        // group's accepted count is a multiple of arc_fcount. For example, if the
                        // 100th SBC file pushes the total over 20 MB, files keep being added until
                        // the 150th. b_page_reached also keeps the SFC and SED/SKD loops from
                        // adding anything.
                        if (cur_arch_f_en > max_file_heap_size && x_file_masks_list.Count % arc_fcount == 0)
                        {
                            b_page_reached = true;
                        }
                    }
                } // if (!b_excluded_file)
            } // for (int i = 0; i < good_sbc_files.Count; i++)

            for (int i = 0; i < good_sfc_files.Count; i++)
            {
                bool b_excluded_file = false;
                pass_cnt++;
                for (int j = 0; j < exclude_files.Length; j++)
                {
                    if (exclude_files[j].ToLower() == good_sfc_files[i].ToLower())
                    {
                        pass_cnt--;
                        b_excluded_file = true;
                        break;
                    }
                }

                if (!b_excluded_file && !b_page_reached)
                {
                    if (file_utils.try_block_file(good_sfc_files[i], 6) == true) // надо проверить новый файл на блокировки
                    {
                        x2_file_masks_list.Add(good_sfc_files[i]);
                        cur_arch_f_en += sfc_size_strange[i]; // существующие и проверенные
                        if (cur_arch_f_en > max_file_heap_size && x2_file_masks_list.Count % arc_fcount == 0)
                        {
                            b_page_reached = true;
                        }
                    }
                } // if (!b_excluded_file)
            } // for (int i = 0; i < good_sfc_files.Count; i++)

            for (int i = 0; i < good_sed_files.Count; i++)
            {
                bool b_excluded_file = false;
                pass_cnt++;
                for (int j = 0; j < exclude_files.Length; j++)
                {
                    if (exclude_files[j].ToLower() == good_sed_files[i].ToLower())
                    {
                        pass_cnt--;
                        b_excluded_file = true;
                        break;
                    }
                }

                if (!b_excluded_file && !b_page_reached)
                {
                    if (file_utils.try_block_file(good_sed_files[i], 6) == true) // надо проверить новый файл на блокировки
                    {
                        x3_file_masks_list.Add(good_sed_files[i]);
                        cur_arch_f_en += sed_size_strange[i]; // существующие и проверенные
                        if (cur_arch_f_en > max_file_heap_size && x3_file_masks_list.Count % arc_fcount == 0)
                        {
                            b_page_reached = true;
                        }
                    }
                } // if (!b_excluded_file)
            } // for (int i = 0; i < good_sed_files.Count; i++)

            int add_cnt = 0;
            // Output order is SBC files, then SFC, then SED/SKD, each group in name order.
            f_mas = new string[x_file_masks_list.Count + x3_file_masks_list.Count + x2_file_masks_list.Count];
            for (int i = 0; i < x_file_masks_list.Count; i++)
            {
                f_mas[add_cnt++] = x_file_masks_list[i];
            }
            for (int i = 0; i < x2_file_masks_list.Count; i++)
            {
                f_mas[add_cnt++] = x2_file_masks_list[i];
            }
            for (int i = 0; i < x3_file_masks_list.Count; i++)
            {
                f_mas[add_cnt++] = x3_file_masks_list[i];
            }

            // True only if no candidate was dropped by the lock check or the page limit.
            if (f_mas.Length == pass_cnt)
            {
                b_final_res = true;
            }

            // Hitting the file-count cap always reports false, even when the length check passed.
            if (b_force_exit)
            {
                b_final_res = false; // единственная возможность для этого экземпляра остаться в обработке - вернуть код ошибка
            }

            return b_final_res;
        }
    }
}
