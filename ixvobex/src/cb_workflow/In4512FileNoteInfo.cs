/*
 * Builds one text block for a notification. The one-string constructor gives a single line for an
 * archive; the other gives a header with a file count and a numbered, sorted list of file names.
 */
using System;
using System.Collections.Generic;

namespace cb_workflow
{
    public class In4512FileNoteInfo
    {
        protected string in_uv_arch_info = "";
        protected string in_foiv_arch_info = "";
        protected List<string> files_list = new List<string>();

        public In4512FileNoteInfo(string in_uv_arch_info_str)
        {
            in_uv_arch_info = in_uv_arch_info_str;
        }

        public In4512FileNoteInfo(string in_foiv_arch_info_str, List<string> _files_list)
        {
            in_foiv_arch_info = in_foiv_arch_info_str;
            // The entries are copied, so later changes to the caller's list do not affect the
            // report.
            for (int i = 0; i < _files_list.Count; i++)
            {
                files_list.Add(_files_list[i]);
            }
        }



        /// <summary>
        /// The form depends only on whether in_uv_arch_info is non-empty; the list form sorts the
        /// stored list in place.
        /// </summary>
        public string get_note_report()
        {
            string rdd = "";
            if (in_uv_arch_info != "") // ЕГРЮЛ
            {
                rdd = in_uv_arch_info + ";\r\n";
            }
            else                        //стандартный пакет
            {
                files_list.Sort();
                int fl_count = files_list.Count;
                string cx1 = " (" + fl_count.ToString();

                // Chooses the noun form from the count: 1 and 21 give the singular, 3 and 24 the
                // second form, and 11, 12 and 25 the third.
                if (((fl_count % 10) == 1) && (fl_count != 11))
                {
                    cx1 += " файл";
                }
                else if (((fl_count % 10) < 5) && ((fl_count < 10) || (fl_count > 20)))
                {
                    cx1 += " файла";
                }
                else
                {
                    cx1 += " файлов";
                }

                cx1 += "):\r\n";


                rdd += in_foiv_arch_info + cx1;

                for (int i = 0; i < files_list.Count; i++)
                {
                    rdd += ("   " + (i + 1).ToString() + " - " + files_list[i] + ";\r\n");
                }
            }

            return rdd + "\r\n";

        }


    }



}
