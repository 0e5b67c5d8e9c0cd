/*
 * Selects the next batch of files from one directory for a rule: it lists the directory by mask,
 * oldest first, and keeps either delta files or .ARJ archives depending on the mode fixed at
 * construction. It then drops excluded paths and stops adding files once a byte budget is spent.
 * The half_mode flag it raises stays set until reset clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using Npgsql;
using ICSharpCode.SharpZipLib;
using ixvobex;


namespace cb_workflow
{
    /// <summary>
    /// файловый контроллер для правила RCRuleOperationCb1459InOp, поиск выходных файлов арифм. контроля
    /// </summary>
    class Cb1459InFileEnumerator : RCFileEnumerator
    {
        /// <summary>
        /// поиск архива отчетности в полуфабрикатном режиме, когда архива нет, но есть дельта склейка
        /// </summary>
        public bool half_mode = false;

        /// <summary>
        /// True keeps only names accepted by Doc1459DbFactory.is_file_input_uv and forces half_mode
        /// on after every enumeration; false keeps only .ARJ files.
        /// </summary>
        protected bool delta_arch_mode = false;

        /// <summary>
        /// защита от блокировки монитора размером файла
        /// </summary>
        protected long max_input_size_bt = 20971520;

        public Cb1459InFileEnumerator(bool _delta_arch_mode) : base()
        {
            delta_arch_mode = _delta_arch_mode;
        }


        /// <summary>
        /// Clears was_called and half_mode so the next enumeration starts fresh; delta_arch_mode is
        /// kept.
        /// </summary>
        public override void reset()
        {
            was_called = false;
            half_mode = false;
        }

        public override bool enum_files_by_mask(out string[] f_mas, string mask, string[] exclude_files, bool inversion_flag)
        {
            f_mas = new string[0];
            was_called = true;

            string dir_name = "";
            string file_mask = "";
            // A missing directory yields an empty list and true, meaning nothing is pending.
            file_utils.split_long_mask_for_short(mask, out dir_name, out file_mask);
            if (!Directory.Exists(dir_name))
                return true;

            DirectoryInfo info = new DirectoryInfo(dir_name);
            FileInfo[] files = info.GetFiles(file_mask);
            files = (from p in files orderby p.CreationTime ascending select p).ToArray();
            List<string> lst_file_paths = new List<string>();
            int total_f_count = 0;
            long t_size = 0;
            for (int i = 0; i < files.Length; i++)
            {
                if (delta_arch_mode)
                {//добавляем в список только дельта файлы 

                    if (!Doc1459DbFactory.is_file_input_uv(files[i].Name))
                        continue;
                }
                else
                {//берем расширение, только ARJ
                    if (Path.GetExtension(files[i].Name).ToUpper() != ".ARJ")
                        continue;
                }


                bool is_exclude = false;
                for (int k = 0; k < exclude_files.Length; k++)
                {
                    // Exclusions match the full path, ignoring case.
                    if (exclude_files[k].ToLower() == files[i].FullName.ToLower())
                    {
                        files[i] = null;
                        is_exclude = true;
                        break;
                    }
                }
                if (is_exclude)
                    continue;

                if (t_size < max_input_size_bt)
                {
                    lst_file_paths.Add(files[i].FullName);
                    t_size += files[i].Length;
                }
                // Counts every eligible file, whether taken or not, so the return value can tell
                // whether the budget cut the batch short.
                total_f_count++;


            }

            f_mas = lst_file_paths.ToArray();
            // && binds tighter than ||, so half_mode turns on when some but not all files were
            // taken, and always in delta mode.
            if (f_mas.Length < total_f_count && f_mas.Length != 0 || delta_arch_mode)
                half_mode = true;

            // In the 15/10/3 MiB case this is false, because 2 of 3 files were taken.
            return f_mas.Length == total_f_count;
        }


    }

}
