/*
 * Lists the files in one folder that match a mask, oldest creation time first, minus the excluded
 * paths. In delta mode it keeps only UVDC or UVPS names that are not .ARJ. The output stops
 * growing once about 20 MB is collected, and the return value tells the caller whether every
 * eligible file was returned.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace cb_workflow
{
    //Ищем с учетом того что среди них есть ARJ
    class Cb4512InFileEnumerator : ixvobex.RCFileEnumerator
    {

        protected bool delta_arch_mode = false;

        /// <summary>
        /// 20971520 bytes is 20 × 1024 × 1024.
        /// </summary>
        protected long max_input_size_bt = 20971520;


        public Cb4512InFileEnumerator(bool _delta_arch_mode)
        {
            delta_arch_mode = _delta_arch_mode;
        }

        

        /// <summary>
        /// Clears the base-class flag that enum_files_by_mask sets.
        /// </summary>
        public override void reset()
        {
            was_called = false;
        }

        public override bool enum_files_by_mask(out string[] f_mas, string mask, string[] exclude_files, bool inversion_flag)
        {
            f_mas = new string[0];

            was_called = true;

            string files_dir, files_mask;

            ixvobex.file_utils.split_long_mask_for_short(mask, out files_dir, out files_mask);

            // A missing folder returns true with an empty list: nothing is eligible, so nothing is
            // left over.
            if (!System.IO.Directory.Exists(files_dir))
            {
                return true;
            }

            var di = new DirectoryInfo(files_dir);
            FileInfo[] fileInfos = di.GetFiles(files_mask);

            fileInfos = fileInfos.OrderBy(p => p.CreationTime).ToArray(); //Сортируем по дате создания

            List<string> out_files_list = new List<string>();

            long out_files_list_bytes = 0;

            int all_ok_files = 0;

            for (int i = 0; i < fileInfos.Length; i++)
            {

                //mode_check
                if (delta_arch_mode)
                {
                    //только файлы вида выписка ЕГРЮЛ - отбираем
                    string file_name_01 = Path.GetFileNameWithoutExtension(fileInfos[i].Name).ToUpper();
                    string arh_ext_01 = Path.GetExtension(fileInfos[i].Name).ToUpper();
                    if (!(file_name_01.StartsWith("UVDC") || file_name_01.StartsWith("UVPS")) || (arh_ext_01 == ".ARJ"))
                    {
                        continue;
                    }
                }

                bool is_skip_it = false;

                // Paths are compared in full, ignoring case; excluded files do not count as
                // eligible.
                for (int k = 0; k < exclude_files.Length; k++)
                {
                    if (exclude_files[k].ToLower() == fileInfos[i].FullName.ToLower())
                    {
                        fileInfos[i] = null;
                        is_skip_it = true;
                        break;
                    }
                }

                if (!is_skip_it)
                {
                    // The limit is checked before a file is added, so one file can push the total
                    // past it. Example: at 15 MB a 10 MB file is still taken, giving 25 MB. Later
                    // files are counted but not returned, so the method returns false.
                    if (out_files_list_bytes < max_input_size_bt)
                    {
                        out_files_list.Add(fileInfos[i].FullName);
                        out_files_list_bytes += fileInfos[i].Length;
                    }

                    all_ok_files++;
                }

            }

            f_mas = out_files_list.ToArray();

            return f_mas.Length == all_ok_files;
        }

    }

}
