/*
 * Holds the outcome of preparing one outgoing send: the shared cache record, copies of the
 * prepared and input file lists, the rule and request ids, and the creation time. Callers gather
 * backup candidates from it, record each backed-up path into the cache record, persist that
 * record, and build short and long Russian-language texts for logging. RCNbkiRuntimeData keeps
 * these objects and ages them out by creation time.
 */
using System;
using System.Collections.Generic;
using Npgsql;
using ixvobex;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography.Xml;

namespace nbki_workflow
{
    public class RCNbkiOutResultData
    {
        protected RCNbkiCachedResultData cached_result_data;
        protected DateTime dt_create = DateTime.MinValue;
        protected int rule_id = -1;
        protected Int64 req_id = -1;
        protected List<string> cached_es_files = new List<string>(), in_files = new List<string>();

        /// <summary>
        /// The lists are copied element by element, so later changes to the caller's lists do not
        /// reach this object, while cache_file is kept by reference and changes through it are
        /// shared.
        /// </summary>
        public RCNbkiOutResultData(RCNbkiCachedResultData cache_file, List<string> _cached_es_files, List<string> _in_files, int _rule_id, Int64 _req_id)
        {
            dt_create = DateTime.Now;
            req_id = _req_id;
            rule_id = _rule_id;
            cached_result_data = cache_file;
            for (int i = 0; i < _cached_es_files.Count; ++i)
                cached_es_files.Add(_cached_es_files[i]);
            for (int i = 0; i < _in_files.Count; ++i)
                in_files.Add(_in_files[i]);
        }

        public string get_source_es_dir()
        {
            // Uses the directory of the first input file; with no input files it returns an empty
            // string.
            if (in_files.Count > 0)
                return Path.GetDirectoryName(in_files[0]);
            return "";
        }

        public void get_files_to_initial_backup(out List<string> files_to_backup, out string es_f_name)
        {
            files_to_backup = new List<string>();
            es_f_name = "";
            for (int i = 0; i < cached_es_files.Count; ++i)
                files_to_backup.Add(cached_es_files[i]);
            // The envelope message file is always added last, after the prepared files.
            files_to_backup.Add(cached_result_data.envelope_msg_file);

            // Strips up to two extensions, the same way as
            // RCNbkiCachedResultData.get_param_es_fname: "x.xml.sig" gives "x".
            es_f_name = Path.GetFileNameWithoutExtension(cached_result_data.nbki_fname);
            if (Path.GetExtension(es_f_name) != "")
                es_f_name = Path.GetFileNameWithoutExtension(es_f_name);
        }

        public void race_event(RCWorkContext _wc)
        {
            new REventContext(_wc, ELogLevel.UA_LOG_INFO, get_short_info(), get_long_info()).log();
        }

        public void add_backup_initial_files_stat(string f_name)
        {
            cached_result_data.backuped_files_list.Add(f_name);
        }

        /// <summary>
        /// The boolean result of save is dropped, so a failed save shows only through the logging
        /// inside save.
        /// </summary>
        public void update_report_to_cache()
        {
            string saved_full_path="";
            cached_result_data.save(out saved_full_path);
        }

        public string get_long_info()
        {
            string info = "";
            string test_msg = "";
            if (get_flow_type.is_test())
                test_msg = " (тестовый поток)";

            // Exactly one file gets the singular wording; zero or several get the count form.
            if (in_files.Count == 1)
                info = ("Обработан 1 файл на отправку на НБКИ" + test_msg + ":\r\n");
            else
                info = ("Обработано " + in_files.Count.ToString() + " файлов на отправку на НБКИ" + test_msg + ":\r\n");
            for (int i = 0; i < in_files.Count; ++i)
                info += ("   " + (i + 1).ToString() + ") " + in_files[i] + "\r\n");
            info += ("Поток: " + cached_result_data.flow_tp.to_str() + "\r\n");
            info += ("Файл для модуля \"НБКИ-сервис\" находится в кэше по пути:\r\n");
            info += ("    " + (cached_result_data.envelope_msg_file) + "\r\n");
            if (cached_result_data.backuped_files_list.Count > 0)
            {
                info += ("Файлы бэкапа сохранены по путям:\r\n");
                for (int i = 0; i < cached_result_data.backuped_files_list.Count; ++i)
                    info += ("   " + (i + 1).ToString() + ") " + (cached_result_data.backuped_files_list[i]) + "\r\n");
            }
            return info;
        }

        public string get_short_info()
        {
            string info = "";
            string in_file_name = "";
            if (in_files.Count > 0)
            {
                in_file_name = Path.GetFileName(in_files[0]);
                // With three input files the text names the first and adds a note about 2 more.
                if (in_files.Count > 1)
                    in_file_name += " (а также ещё " + (in_files.Count - 1).ToString() + " файл)";
            }
            info = "Обработан файл " + in_file_name + " для дальнейшей отправки на НБКИ";
            if (get_flow_type.is_test())
                info += " (тестовый поток)";
            info += "...";
            return info;
        }

        public DateTime get_dt_create { get { return dt_create; } }
        public int get_rule_id { get { return rule_id; } }
        public Int64 get_req_id { get { return req_id; } }
        public RCNbkiFlowType get_flow_type { get { return cached_result_data.flow_tp; } }
    }
}
