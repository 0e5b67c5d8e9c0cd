/*
 * Holds a summary of one transport archive for delivery: the archive's file name and size, the
 * bare names of its ЭС files and the destination directory. It can render these as a text report.
 */
using System.Collections.Generic;
using System.IO;
using ixvobex;

namespace cb_workflow
{
    /// <summary>
    /// данные для транспортной доставки в Росфин, собираются в RCRuleOperationRosFin4936Out
    /// </summary>
    public class RCRosFin4936OutData
    {
        private List<string> es_names;
        private string out_arch_name;
        private long arch_size;
        private string dest_dir = "";


        public RCRosFin4936OutData(List<string> source_full_es_names,  string cache_arch_path, string _dest_dir, long _arch_size)
        {
            // Only file names are kept; the directory parts of the archive path and of every
            // source path are dropped.
            out_arch_name = Path.GetFileName(cache_arch_path);
            arch_size = _arch_size;
            es_names = new List<string>();
            for (int i = 0; i < source_full_es_names.Count; i++)
            {
                es_names.Add(Path.GetFileName(source_full_es_names[i]));
            }

            
            dest_dir = _dest_dir;
        }

        /// <summary>
        /// текстовое описание архива: имя, размер и список файлов ЭС
        /// </summary>
        /// <returns></returns>
        public string get_text_info()
        {
            // Example: archive a.zip of 100 bytes with two files gives the header "a.zip - 100
            // байт, 2 файлов ЭС:", followed by one indented line per name, each ending in CRLF.
            string text_rep = out_arch_name + " - " + this.arch_size.ToString() + " байт, " + es_names.Count.ToString() + " файлов ЭС:\r\n";
            for (int i = 0; i < es_names.Count; i++)
                text_rep += "          " + es_names[i] + "\r\n";

            return text_rep;
        }
        public string get_out_path()
        {
            return dest_dir;
        }
        public int get_es_count()
        {
            return es_names.Count;
        }

        
    }


}
