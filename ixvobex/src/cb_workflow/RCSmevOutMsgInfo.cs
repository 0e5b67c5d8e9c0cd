/*
 * Holds the identifiers and file paths of one outgoing SMEV adapter envelope. The client and
 * request ids are fixed at construction, and the output, backup and cache paths are filled in
 * later through the setters. get_info_str turns all five values into a readable multi-line report.
 */
using System;
using ixvobex;

namespace cb_workflow
{
    public class RCSmevOutMsgInfo
    {
        
        /// <summary>
        /// All paths start empty, and get_info_str treats an empty path as not yet set.
        /// </summary>
        protected String client_id = "";
        protected String zapros_id = "";
        protected String backup_path = "";
        protected String out_cba_path = "";
        protected String cache_path = "";
        public RCSmevOutMsgInfo(String _client_id,String _zapr_id)
        {
            client_id = _client_id;
            zapros_id = _zapr_id;
        }
        public void set_cba_xml_path( String _full_f_path)
        {
            out_cba_path = _full_f_path;
        }
        public void set_cba_xml_backup_path(String _full_f_path)
        {
            backup_path = _full_f_path;
        }
        public void set_cba_cache_path(String _full_cache_path)
        {
            cache_path = _full_cache_path;
        }
        /// <summary>
        /// Each empty path prints the placeholder "&lt;&lt;нет данных&gt;&gt;" in its place, and
        /// every line ends with CRLF. The whole block is then indented by
        /// base_utils.format_str_indent, where indent defaults to 0.
        /// </summary>
        public string get_info_str(int indent=0){
            String str = "ClientId: " + client_id + "\r\n";
                 str += "ИдЗапрос: " + zapros_id + "\r\n";
                 str += "Путь к бэкапу файла-конверта СМЭВ-адаптера: ";
                 if (backup_path != "")
                     str += backup_path;
                 else
                     str += "<<нет данных>>";
                 str += "\r\n";
                 str += "Путь файла-конверта СМЭВ-адаптера: ";
                 if (out_cba_path != "")
                     str += out_cba_path;
                 else
                     str += "<<нет данных>>";
                 str += "\r\n";
                 str += "Путь файла-конверта СМЭВ-адаптера (кэш RCollector): ";
                 if (cache_path != "")
                     str += cache_path;
                 else
                     str += "<<нет данных>>";
                 str += "\r\n";

                 return base_utils.format_str_indent(str, indent);
        }
        public string get_out_cba_path
        {
            get { return out_cba_path; }
        }
        
    }
}
