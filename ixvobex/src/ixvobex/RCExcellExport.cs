/*
 * Writes ListView rows to a semicolon-separated CSV file. For Excel export it saves the file in
 * the temp folder and opens it. get_csv_elem quotes every cell, and export_list_csv writes a
 * header line from the column names, then one line per item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;

namespace ixvobex
{

    class RCExcellExport
    {
        /// <summary>
        /// Wraps text in double quotes, doubles each embedded quote and appends the ';' separator;
        /// e.g. a"b becomes "a""b";. Callers cut the final ';' off each line.
        /// </summary>
        protected static string get_csv_elem(string st)
        {
            // st - Обязательно trim - нужно делать до входа...

            string new_st = "\"";
            for (int i = 0; i < st.Length; i++)
            {
                // Заменяем все вхождения символа ["] на [""] и заключаем в кавычки...
                if (st[i] == '"')
                {
                    new_st += "\"\"";
                    continue;
                }

                new_st += st[i];
            }

            return new_st + "\";";
        }

        // Экспортирует список сообщений в CSV файл.
        public static void export_list_csv(List<ListViewItem> items_list, List<string> col_names, string out_file_name, int col_count)
        {
            int out_idx = 0;

            // One header line plus one line per item.
            string[] ss = new string[items_list.Count + 1];

            // Комментарии в начало...
            string all_comms = "";
            for (int i = 0; i < col_names.Count; ++i)
            {
                all_comms += get_csv_elem(col_names[i]);
            }
            // Drops the trailing ';'. With no column names the string is empty and Substring gets
            // length -1, which throws ArgumentOutOfRangeException.
            all_comms = all_comms.Substring(0, all_comms.Length - 1);
            ss[out_idx++] = all_comms;


            foreach (ListViewItem lvi in items_list)
            {
                all_comms = "";
                for (int i = 0; i < col_count; ++i)
                {
                    // Items with fewer subitems than col_count are padded with empty quoted cells,
                    // so every line has the same number of fields.
                    string sss = "\"\";";
                    if (i < lvi.SubItems.Count)
                    {
                        sss = get_csv_elem(lvi.SubItems[i].Text);
                    }
                    all_comms += sss;
                }
                all_comms = all_comms.Substring(0, all_comms.Length - 1);

                ss[out_idx++] = all_comms;
            }

            File.WriteAllLines(out_file_name, ss, System.Text.Encoding.Default);

        }

        // Экспорт в Excel: список пишется во временный CSV-файл, который открывается программой,
        // связанной с CSV в системе (Excel).
        public static void export_list(List<ListViewItem> items_list, List<string> col_names)
        {
            // The name is unique only to the second: two exports within the same second write the
            // same file, and WriteAllLines replaces it.
            string out_file_name = Path.Combine(Path.GetTempPath(), "ixvobex_export_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv");
            export_list_csv(items_list, col_names, out_file_name, col_names.Count);
            System.Diagnostics.Process.Start(out_file_name);
        }
    }

}
