using System;
using System.Collections.Generic;
using System.IO;

namespace ixvobex
{
    // временные переменные (такие, которые нет смысла хранить после выполнения метода)
    public class RCTempVarStore
    {
        private RCWorkContext p_context = null;
        protected string raw_full_name = "";    // имя обрабатываемого файла (исходное с кодом возврата метода), 
        protected string res_name = "";       // сюда будет получено имя обрабатываемого файла для выгрузки с вычислением {var} на состояние первоначального имени
        protected string res_ext = "";        // расширение файла
        protected string res_dir = "";        // папка файла
        protected string source_arch_f_name = "";                // имя архива-источника

        private int input_param_index = -1;     // индекс входного параметра в maphash

        public class RCInValToOut   // описание выходных структур, под которые значения переменных
        {                           // переносятся из входных файлов
            public string val_name = "";
            public string[] files = new string[] { };
            public List<int> res_indexes = new List<int>();     // индексы соответствующих значений в maphash
            public RCInValToOut(string _val_name, List<string> in_file_names)
            {
                val_name = _val_name;
                files = new string[in_file_names.Count];
                // Copies the names so later changes to the caller's list do not reach files.
                for (int t = 0; t < in_file_names.Count; t++) files[t] = in_file_names[t];
            }
        }

        // сервисные методы
        public RCTempVarStore(RCWorkContext _context)
        {
            p_context = _context; // контекст не выщитывается
        }

        protected void clear_temp_data()
        {
            raw_full_name = "";
            res_name = "";
            res_ext = "";
            res_dir = "";
        }

        // заполнение переменных обрабатываемого имени
        public void set_input_full_name(string full_name)
        {
            // Resets the previous file's parts first; source_arch_f_name is not cleared here.
            clear_temp_data();
            raw_full_name = full_name;
            int p_index = -1;
            // Keeps the last backslash, so "C:\a\b.txt" gives dir "C:\a" and name "b.txt".
            for (int t = 0; t < raw_full_name.Length; t++) if (raw_full_name[t] == '\\') p_index = t;
            // With no backslash p_index stays -1 and Substring(0, -1) throws
            // ArgumentOutOfRangeException.
            res_dir = raw_full_name.Substring(0, p_index);
            res_name = raw_full_name.Substring(p_index + 1);
            p_index = -1;
            // Splits at the last dot: "x.tar.gz" gives name "x.tar" and ext "gz".
            for (int t = 0; t < res_name.Length; t++) if (res_name[t] == '.') p_index = t;
            // Without a dot the name stays whole and ext stays empty from clear_temp_data.
            if (p_index > -1)
            {
                res_ext = res_name.Substring(p_index + 1);
                res_name = res_name.Substring(0, p_index);
            }
        }

        public void set_input_arch_name(string short_name, string _source_arch_name)
        {
            // An empty archive name keeps the archive name from an earlier call.
            if (!_source_arch_name.Equals(""))
            {
                source_arch_f_name = Path.GetFileNameWithoutExtension(_source_arch_name);
            }
            int p_index = -1;
            for (int t = 0; t < short_name.Length; t++) if (short_name[t] == '\\') p_index = t;
            // Archive entries may carry folders; only the part after the last backslash is kept,
            // and res_dir is left unchanged.
            if (p_index >= 0) short_name = short_name.Remove(0, p_index + 1);
            p_index = -1;
            for (int t = 0; t < short_name.Length; t++) if (short_name[t] == '.') p_index = t;
            // Like set_input_full_name, an entry without a dot keeps its name whole and clears ext, so
            // "README" yields the name "README".
            if (p_index > -1)
            {
                res_ext = short_name.Substring(p_index + 1);
                res_name = short_name.Substring(0, p_index);
            }
            else
            {
                res_ext = "";
                res_name = short_name;
            }
        }

        public string get_arch_name()
        {
            return source_arch_f_name;
        }

        public string get_res_name()
        {
            return res_name;
        }

        public string get_res_dir()
        {
            return res_dir;
        }

        public string get_res_ext()
        {
            return res_ext;
        }

        public void set_input_param_index(int _i)
        {
            input_param_index = _i;
        }

        public int get_input_param_index()
        {
            return input_param_index;
        }
    }
}
