/*
 * Holds the exchange settings for two directions, FNS and SFR: system and counterpart ids,
 * inbound, outbound and processed-file directories, outbound zip aliases, backup archive paths
 * with size limits, and switches for XSD checks and zip transfer. An instance is built either from
 * an RCFnsConfig, which fills both directions with the same values, or from XML produced by
 * get_xml, read tag by tag. get_xml and get_xml_elem write the settings back, and several getters
 * turn stored paths into normalized directory prefixes through file_utils. Calling get_xml also
 * rewrites the four backup path fields, so serializing changes the object.
 */
using System;
using System.Xml;
using System.IO;
using System.Collections.Generic;

namespace ixvobex
{
    // --------------------------------------------------------------------------------------
    // Конфигурация обмена по СМЭВ 3.11, по идее эти параметры нужны только суперадминам   
    // --------------------------------------------------------------------------------------
    public class RCSmev311Config
    {

        /// <summary>
        /// Root tag for both reading and writing; XML written under another name is no longer found
        /// by the XML constructor.
        /// </summary>
        public const string xml_class_name = "RCSmev311Config";

        /// <summary>
        /// Both XSD flags start false and change only through XML or their setters.
        /// </summary>
        protected bool xsd_out_fns_514_check;
        protected bool xsd_out_sfr_check;

        protected string fns_sys_id = ""; // имя системы для  первоначального сообщения в ФНС 
        protected string sfr_sys_id = ""; // имя системы для  первоначального сообщения СФР
        protected string sfr_sender_ko_id = ""; // код контрагента для  первоначального сообщения СФР
        /// <summary>
        /// fns_recv_id, sfr_sender_ko_id and both sent directories are not touched by the
        /// RCFnsConfig constructor and stay empty until XML or a setter fills them.
        /// </summary>
        protected string fns_recv_id = "";
        
        /// <summary>
        /// Inbound fields may hold several directories in one string;
        /// base_utils.split_str_for_multy_lines splits them for the inbound getters.
        /// </summary>
        protected string fns_cba_in_xml = "";
        protected string fns_cba_out_xml = "";
        protected string fns_cba_sent_xml = ""; // куда переносим обработанные 

        // имя общего архивного файла исходящего ФНС 514
        protected string fns_cba_out_zip_alias = "";
        // каталог с архивами на отправку ФНС 514 
        protected string fns_cba_out_msg_dir = "";


        protected string sfr_cba_in_xml = "";
        protected string sfr_cba_out_xml = "";
        protected string sfr_cba_sent_xml = ""; // куда переносим обработанные 

        // имя общего архивного файла исходящего СФР 
        protected string sfr_cba_out_zip_alias = "";
        // каталог с архивами на отправку СФР 
        protected string sfr_cba_out_msg_dir = "";


        /// <summary>
        /// Zip transfer is on by default; the XML constructor overrides it only when the tag is
        /// present.
        /// </summary>
        protected bool use_fns_zip_transfer = true;
        protected bool use_sfr_zip_transfer = true;


        // каталоги куда скидываем входящие и исходящие, сами директории будут комплектоваться автоматически 
        protected string arch_in_backup_fns_path = "";
        protected string arch_in_backup_sfr_path = "";
        protected string arch_out_backup_fns_path = "";
        protected string arch_out_backup_sfr_path = "";

        // максимально разрешенный размер каталога архива в кол-ве файлов 
        protected int max_arch_size_fns_quant = 2000;
        // максимально разрешенный размер каталога архива в МБ
        protected int max_arch_size_fns_mb = 5;

        /// <summary>
        /// SFR limits start with the same defaults as FNS, 2000 files and 5 MB.
        /// </summary>
        protected int max_arch_size_sfr_quant = 2000;
        protected int max_arch_size_sfr_mb = 5;


        // -----------------------------------------------
        public RCSmev311Config(RCFnsConfig fns_conf)
        {
            // A null source leaves every field at its default.
            if (fns_conf==null) return;

            // Both directions receive the same backup paths, system id, inbound and outbound
            // settings, so FNS and SFR start identical and differ only after XML or setters change
            // them.
            arch_in_backup_fns_path = fns_conf.arch_in_backup_311_path;
            arch_in_backup_sfr_path = fns_conf.arch_in_backup_311_path;

            arch_out_backup_fns_path = fns_conf.arch_out_backup_311_path;
            arch_out_backup_sfr_path = fns_conf.arch_out_backup_311_path;

            fns_sys_id = fns_conf.smev_sys_id;
            sfr_sys_id = fns_conf.smev_sys_id;

            fns_cba_in_xml = fns_conf.get_fns_cba_in_xml(0);
            fns_cba_out_xml = fns_conf.smev_cba_out_xml;
            fns_cba_out_msg_dir = fns_conf.smev_cba_out_msg_dir;
            fns_cba_out_zip_alias = fns_conf.smev_cba_out_zip_alias;

            sfr_cba_in_xml = fns_conf.get_fns_cba_in_xml(0);
            sfr_cba_out_xml = fns_conf.smev_cba_out_xml;
            sfr_cba_out_msg_dir = fns_conf.smev_cba_out_msg_dir;
            sfr_cba_out_zip_alias = fns_conf.smev_cba_out_zip_alias;

        }

        // получить директорию входящих по номеру (метод для совместимости 
        public string get_fns_cba_in_xml(int idx=0)
        {
            // idx -1 returns the raw stored string with all directories; any other idx indexes the
            // split lines, so it must be from 0 to count minus one or the list indexer throws
            // ArgumentOutOfRangeException. An empty list gives "" for any idx. Example: with two
            // lines, idx 1 returns the second directory.
            if (idx == -1) return fns_cba_in_xml;

            List<string> lines = base_utils.split_str_for_multy_lines(this.fns_cba_in_xml);

            if (lines.Count > 0) return lines[idx];
            return "";
        }

        public List<string> get_fns_cba_in_xml_list()
        {
            return base_utils.split_str_for_multy_lines(fns_cba_in_xml);
        }

        public string get_sfr_cba_in_xml(int idx = 0)
        {
            // Same rules as get_fns_cba_in_xml, applied to the SFR inbound string.
            if (idx == -1) return this.sfr_cba_in_xml;

            List<string> lines = base_utils.split_str_for_multy_lines(this.sfr_cba_in_xml);

            if (lines.Count > 0) return lines[idx];
            return "";
        }

        public List<string> get_sfr_cba_in_xml_list()
        {
            return base_utils.split_str_for_multy_lines(this.sfr_cba_in_xml);
        }


        public RCSmev311Config(string _xml_str)
        {
            // Reads the first RCSmev311Config element in the document; a missing element leaves
            // the defaults, and malformed XML makes Load throw. Tags are matched by exact name,
            // unknown ones are ignored, and a repeated tag keeps its last value.
            XmlDocument doc = new XmlDocument();
            StringReader stream = new StringReader(_xml_str);
            doc.Load(stream);
            XmlNode configNode = doc.GetElementsByTagName(xml_class_name)[0];
            if (configNode == null) return;

            XmlElement cur_config_node = null;

            for (int i = 0; i < configNode.ChildNodes.Count; i++)
            {
                // Each direct child is cast to XmlElement, so the element must contain only child
                // elements; every value is trimmed before use.
                cur_config_node = (XmlElement)configNode.ChildNodes[i];
                if (cur_config_node.Name == "arch_in_backup_fns_path") arch_in_backup_fns_path = cur_config_node.InnerText.Trim();
                if (cur_config_node.Name == "arch_in_backup_sfr_path") arch_in_backup_sfr_path = cur_config_node.InnerText.Trim();
                if (cur_config_node.Name == "arch_out_backup_fns_path") arch_out_backup_fns_path = cur_config_node.InnerText.Trim();
                if (cur_config_node.Name == "arch_out_backup_sfr_path") arch_out_backup_sfr_path = cur_config_node.InnerText.Trim();

                // int.Parse throws FormatException or OverflowException on bad text, which aborts
                // the whole constructor.
                if (cur_config_node.Name == "max_arch_size_fns_mb") max_arch_size_fns_mb = int.Parse(cur_config_node.InnerText.Trim());
                if (cur_config_node.Name == "max_arch_size_fns_quant") max_arch_size_fns_quant = int.Parse(cur_config_node.InnerText.Trim());

                if (cur_config_node.Name == "max_arch_size_sfr_mb") max_arch_size_sfr_mb = int.Parse(cur_config_node.InnerText.Trim());
                if (cur_config_node.Name == "max_arch_size_sfr_quant") max_arch_size_sfr_quant = int.Parse(cur_config_node.InnerText.Trim());


                if (cur_config_node.Name == "fns_sys_id") fns_sys_id = cur_config_node.InnerText.Trim();
                if (cur_config_node.Name == "sfr_sys_id") sfr_sys_id = cur_config_node.InnerText.Trim();
                if (cur_config_node.Name == "fns_recv_id") fns_recv_id = cur_config_node.InnerText.Trim();
                if (cur_config_node.Name == "sfr_sender_ko_id") sfr_sender_ko_id = cur_config_node.InnerText.Trim();
                

                if (cur_config_node.Name == "fns_cba_in_xml") fns_cba_in_xml = cur_config_node.InnerText.Trim();
                if (cur_config_node.Name == "fns_cba_out_xml") fns_cba_out_xml = cur_config_node.InnerText.Trim();
                if (cur_config_node.Name == "fns_cba_sent_xml") fns_cba_sent_xml = cur_config_node.InnerText.Trim();
                if (cur_config_node.Name == "sfr_cba_sent_xml") sfr_cba_sent_xml = cur_config_node.InnerText.Trim();
                if (cur_config_node.Name == "fns_cba_out_msg_dir") fns_cba_out_msg_dir = cur_config_node.InnerText.Trim();
                if (cur_config_node.Name == "fns_cba_out_zip_alias") fns_cba_out_zip_alias = cur_config_node.InnerText.Trim();
                if (cur_config_node.Name == "sfr_cba_in_xml") sfr_cba_in_xml = cur_config_node.InnerText.Trim();
                if (cur_config_node.Name == "sfr_cba_out_msg_dir") sfr_cba_out_msg_dir = cur_config_node.InnerText.Trim();
                if (cur_config_node.Name == "sfr_cba_out_xml") sfr_cba_out_xml = cur_config_node.InnerText.Trim();
                if (cur_config_node.Name == "sfr_cba_out_zip_alias") sfr_cba_out_zip_alias = cur_config_node.InnerText.Trim();

                // bool.Parse accepts "True" or "False" in any letter case, which matches the
                // bool.ToString output get_xml writes; any other text throws.
                if (cur_config_node.Name == "xsd_out_fns_514_check") xsd_out_fns_514_check = bool.Parse(cur_config_node.InnerText.Trim());

                if (cur_config_node.Name == "xsd_out_sfr_check") xsd_out_sfr_check = bool.Parse(cur_config_node.InnerText.Trim());

                if (cur_config_node.Name == "use_fns_zip_transfer") use_fns_zip_transfer = bool.Parse(cur_config_node.InnerText.Trim());

                if (cur_config_node.Name == "use_sfr_zip_transfer") use_sfr_zip_transfer = bool.Parse(cur_config_node.InnerText.Trim());






            }
        }

        // -----------------------------------------------
        public string get_xml()
        {
            // Elements are written in a different order than the reader checks them, which does no
            // harm because the reader matches by name.
            string out_val = "<" + xml_class_name + ">\r\n ";

            // The four backup paths pass through file_utils.complete_if_directory_name and are
            // stored back before writing, so a call here also changes what the path getters return
            // afterwards.
            arch_in_backup_fns_path = file_utils.complete_if_directory_name(arch_in_backup_fns_path);
            arch_in_backup_sfr_path = file_utils.complete_if_directory_name(arch_in_backup_sfr_path);

            arch_out_backup_fns_path = file_utils.complete_if_directory_name(arch_out_backup_fns_path);
            arch_out_backup_sfr_path = file_utils.complete_if_directory_name(arch_out_backup_sfr_path);


            out_val += xml_utils.form_child_elem_value("arch_in_backup_fns_path", arch_in_backup_fns_path)+
            xml_utils.form_child_elem_value("arch_in_backup_sfr_path", arch_in_backup_sfr_path) +

            xml_utils.form_child_elem_value("arch_out_backup_sfr_path", arch_out_backup_sfr_path) +
            xml_utils.form_child_elem_value("arch_out_backup_fns_path", arch_out_backup_fns_path) +

            xml_utils.form_child_elem_value_int("max_arch_size_fns_mb", max_arch_size_fns_mb)+
            xml_utils.form_child_elem_value_int("max_arch_size_fns_quant", max_arch_size_fns_quant)+

            xml_utils.form_child_elem_value_int("max_arch_size_sfr_mb", max_arch_size_sfr_mb) +
            xml_utils.form_child_elem_value_int("max_arch_size_sfr_quant", max_arch_size_sfr_quant)+
                

            xml_utils.form_child_elem_value("fns_sys_id", fns_sys_id)+
            xml_utils.form_child_elem_value("sfr_sys_id", sfr_sys_id) +
            xml_utils.form_child_elem_value("sfr_sender_ko_id", sfr_sender_ko_id) +
            xml_utils.form_child_elem_value("fns_recv_id", fns_recv_id) +
            xml_utils.form_child_elem_value("fns_cba_in_xml", fns_cba_in_xml)+
            xml_utils.form_child_elem_value("fns_cba_out_msg_dir", fns_cba_out_msg_dir) +
            xml_utils.form_child_elem_value("fns_cba_out_xml", fns_cba_out_xml)+
            xml_utils.form_child_elem_value("fns_cba_sent_xml", fns_cba_sent_xml) +
            xml_utils.form_child_elem_value("sfr_cba_sent_xml", sfr_cba_sent_xml) +

            xml_utils.form_child_elem_value("fns_cba_out_zip_alias", fns_cba_out_zip_alias) +

            xml_utils.form_child_elem_value("sfr_cba_in_xml", sfr_cba_in_xml) +
            xml_utils.form_child_elem_value("sfr_cba_out_msg_dir", sfr_cba_out_msg_dir) +
            xml_utils.form_child_elem_value("sfr_cba_out_xml", sfr_cba_out_xml) +

            xml_utils.form_child_elem_value("sfr_cba_out_zip_alias", sfr_cba_out_zip_alias) +
            xml_utils.form_child_elem_value("xsd_out_fns_514_check", xsd_out_fns_514_check.ToString()) +
            xml_utils.form_child_elem_value("xsd_out_sfr_check", xsd_out_sfr_check.ToString()) +

            xml_utils.form_child_elem_value("use_fns_zip_transfer", use_fns_zip_transfer.ToString()) +
            xml_utils.form_child_elem_value("use_sfr_zip_transfer", use_sfr_zip_transfer.ToString());

           




            out_val += "</" + xml_class_name + ">\r\n";

            return out_val;
        }
        
        public XmlNode get_xml_elem(XmlDocument related_doc)
        {
            // Builds the XML text, parses it into a scratch document and imports a deep copy into
            // related_doc, because a node from one XmlDocument must go through ImportNode before
            // it can be inserted into another. The returned node is not attached yet; the caller
            // appends it. The backup paths are rewritten as in get_xml.
            XmlDocument doc = new XmlDocument();
            StringReader stream = new StringReader(this.get_xml());
            doc.Load(stream);
            return related_doc.ImportNode(doc.DocumentElement, true);
        }

        public void set_arch_in_backup_fns_path(string val)
        {
            // Setters store the value as given; the backup paths are completed only when get_xml
            // runs.
            arch_in_backup_fns_path = val;
        }

        public void set_arch_out_backup_fns_path(string val)
        {
            arch_out_backup_fns_path = val;
        }

        public void set_arch_in_backup_sfr_path(string val)
        {
            arch_in_backup_sfr_path = val;
        }

        public void set_arch_out_backup_sfr_path(string val)
        {
            arch_out_backup_sfr_path = val;
        }


        public string get_arch_in_backup_fns_path
        {
            get { return arch_in_backup_fns_path; }
        }

        public string get_arch_in_backup_sfr_path
        {
            get { return arch_in_backup_sfr_path; }
        }

        public string get_arch_out_backup_fns_path
        {
            get { return arch_out_backup_fns_path; }
        }

        public string get_arch_out_backup_sfr_path
        {
            get { return arch_out_backup_sfr_path; }
        }

        public string get_fns_sys_id
        {
            get { return fns_sys_id; }
        }

        public string get_sfr_sys_id
        {
            get { return sfr_sys_id; }
        }

        public string get_sfr_sender_ko_id
        {
            get { return sfr_sender_ko_id; }
        }

        public string get_fns_recv_id
        {
            get { return fns_recv_id; }
        }

        public void set_fns_sys_id(string val)
        {
            fns_sys_id = val;
        }

        public void set_sfr_sys_id(string val)
        {
            sfr_sys_id = val;
        }

        public void set_sfr_sender_ko_id(string val)
        {
            sfr_sender_ko_id = val;
        }


        public void set_fns_recv_id(string val)
        {
            fns_recv_id = val;
        }

        // получить каталог (с окончанием на '/' в формате unix ) с архивами на отправку ФНС 514
        public string get_fns_cba_out_zip_alias()
        {
            // The same stored alias feeds two getters that differ only in the flag passed to
            // file_utils.get_normalized_wnd_unix_dir_prefix: false here, true in the _for_send
            // variant.
            return file_utils.get_normalized_wnd_unix_dir_prefix(fns_cba_out_zip_alias, false);
        }

        // то же, но для отправки в СМЭВ
        public string get_fns_cba_out_zip_alias_for_send()
        {
            string val = file_utils.get_normalized_wnd_unix_dir_prefix(fns_cba_out_zip_alias, true);

            return val;
        }

        // получить каталог (с окончанием на '/' в формате unix )
        public string get_sfr_cba_out_zip_alias()
        {
            // SFR counterpart of get_fns_cba_out_zip_alias, passing the same false flag.
            return file_utils.get_normalized_wnd_unix_dir_prefix(sfr_cba_out_zip_alias, false);
        }

        // то же, но для отправки в СМЭВ
        public string get_sfr_cba_out_zip_alias_for_send()
        {
            string val = file_utils.get_normalized_wnd_unix_dir_prefix(sfr_cba_out_zip_alias, true);

            return val;
        }

        /// <summary>
        /// Read-only limits; they change through the set_ methods below or the XML constructor.
        /// </summary>
        public int get_max_arch_size_fns_quant { get { return max_arch_size_fns_quant; } }
        public int get_max_arch_size_sfr_quant { get { return max_arch_size_sfr_quant; } }
        public int get_max_arch_size_fns_mb { get { return max_arch_size_fns_mb; } }
        public int get_max_arch_size_sfr_mb { get { return max_arch_size_sfr_mb; } }


        public void set_max_arch_size_fns_quant(int val)
        {
            max_arch_size_fns_quant = val;
        }

        public void set_max_arch_size_sfr_quant(int val)
        {
            max_arch_size_sfr_quant = val;
        }

        public void set_max_arch_size_fns_mb_quant(int val)
        {
            // Writes max_arch_size_fns_mb, the megabyte limit, despite the _quant suffix.
            max_arch_size_fns_mb = val;
        }

        public void set_max_arch_size_sfr_mb_quant(int val)
        {
            max_arch_size_sfr_mb = val;
        }

        public string get_fns_cba_out_msg_dir { get { return fns_cba_out_msg_dir; } }

        public string get_sfr_cba_out_xml { get { return sfr_cba_out_xml; } }

        public string get_sfr_cba_out_msg_dir { get { return sfr_cba_out_msg_dir; } }
        
        // получить каталог (с окончанием на '/' в формате unix )
        public string get_smev_sent_dir_fns311()
        {
            // Sent directories are normalized with flag false, the same form the non-send alias
            // getters use.
            return file_utils.get_normalized_wnd_unix_dir_prefix(fns_cba_sent_xml, false);
        }
        // получить каталог (с окончанием на '/' в формате unix )
        public string get_smev_sent_dir_sfr311()
        {
            return file_utils.get_normalized_wnd_unix_dir_prefix(sfr_cba_sent_xml, false);
        }

        /// <summary>
        /// Both zip flags default to true, so XML without these tags keeps zip transfer on.
        /// </summary>
        public bool get_fns_zip_mode { get { return use_fns_zip_transfer; } }
        
        public bool get_sfr_zip_mode { get { return use_sfr_zip_transfer; } }


        public string get_fns_cba_out_xml { get { return fns_cba_out_xml; } }

        public void set_fns_cba_in_xml(string val) { fns_cba_in_xml = val; }
        public void set_fns_cba_out_xml(string val) { fns_cba_out_xml = val; }
        public void set_fns_cba_out_zip_alias(string val) { fns_cba_out_zip_alias = val; }
        public void set_fns_cba_out_msg_dir(string val) { fns_cba_out_msg_dir = val; }


        public void set_sfr_cba_in_xml(string val) { sfr_cba_in_xml = val; }
        public void set_sfr_cba_out_xml(string val) { sfr_cba_out_xml = val; }

        /// <summary>
        /// These two setters fill the processed-file directories that get_smev_sent_dir_fns311 and
        /// get_smev_sent_dir_sfr311 return.
        /// </summary>
        public void set_fns_sent_out_xml(string val) { fns_cba_sent_xml = val; }
        public void set_sfr_sent_out_xml(string val) { sfr_cba_sent_xml = val; }
        


        public void set_sfr_cba_out_zip_alias(string val) { sfr_cba_out_zip_alias = val; }
        public void set_sfr_cba_out_msg_dir(string val) { sfr_cba_out_msg_dir = val; }


        public bool get_xsd_fns_514_check { get { return xsd_out_fns_514_check; } }
        
        public void set_xsd_fns_514_check(bool val) { xsd_out_fns_514_check = val; }

        // -----
        public bool get_xsd_sfr_check { get { return xsd_out_sfr_check; } }
        public void set_xsd_sfr_check(bool val) { xsd_out_sfr_check = val; }

        public void set_fns_zip_mode(bool _val)
        {
            // Changes the flag read by get_fns_zip_mode and written by get_xml.
            use_fns_zip_transfer = _val;
        }

        public void set_sfr_zip_mode(bool _val)
        {
            use_sfr_zip_transfer = _val;
        }
    }
}
