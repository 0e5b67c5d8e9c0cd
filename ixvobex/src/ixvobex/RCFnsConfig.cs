/*
 * Holds the exchange settings for the 311 and 440 volumes and their SMEV channels, and converts
 * them to and from one XML element named by xml_class_name. get_xml writes each setting as a child
 * element, and the string constructor reads them back by matching element names in a switch, so a
 * setting added to one must be added to the other. Several 6952 and inbound-directory fields are
 * protected and reached through getter and setter members. The get_backup_* and get_max_* methods
 * choose among the per-channel fields by volume and sorting mode.
 */
using System;
using System.Xml;
using System.IO;
using System.Collections.Generic;

namespace ixvobex
{
    // --------------------------------------------------------------------------------------
    // Конфигурация обмена ФНС 311-П/440-П (в т.ч. по СМЭВ: ЕНС 403 и 6952-у), хранится в s_options (110)
    // --------------------------------------------------------------------------------------
    public class RCFnsConfig
    {
        /// <summary>
        /// This name is both the root element written by get_xml and the tag the constructor
        /// searches for. If it changes, previously saved XML no longer matches and loads as all
        /// defaults.
        /// </summary>
        public const string xml_class_name = "RCFnsConfig";

        // СМЭВ: идентификаторы
        public string smev_fns_receiver_id = "";
        public string smev_sys_id = "";
        public string smev_ens403_sys_id = "";
        /// <summary>
        /// Protected. It is read through the get_smev_6952_sys_id property and set with
        /// set_smev_6952_sys_id.
        /// </summary>
        protected string smev_6952_sys_id = "";
        protected string smev_6952_recv_id = "";

        // СМЭВ: режимы архивов
        public EFns440OptArchModeSMEV smev_in_arch_mode = EFns440OptArchModeSMEV.FNS_IN_ARCH_MODE_SMEV_ZIP;
        /// <summary>
        /// Both archive modes are written as their integer value and restored by casting, so
        /// renumbering the enum members changes how stored settings read back.
        /// </summary>
        public EFns440OptArchModeSMEV smev_out_arch_mode = EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_ZIP;

        // каталоги адаптера СМЭВ (входящие - многострочные)
        protected string smev_cba_in_xml = "";
        /// <summary>
        /// Outbound adapter directories are single values, unlike the multi-line inbound ones;
        /// get_cba_xml_out_dir returns this one unchanged.
        /// </summary>
        public string smev_cba_out_xml = "";
        public string smev_cba_out_zip_alias = "";
        public string smev_cba_out_msg_dir = "";

        /// <summary>
        /// Holds several directories as one multi-line string. Read it through
        /// get_smev_ens403_cba_in_xml or its _list form, which split the text into entries.
        /// </summary>
        protected string smev_ens403_cba_in_xml = "";
        public string smev_ens403_cba_out_xml = "";
        public string smev_ens403_cba_out_zip_alias = "";
        public string smev_ens403_cba_out_msg_dir = "";
        /// <summary>
        /// Stored as entered. get_smev_sent_dir_ens403 normalizes it on each read, while get_xml
        /// writes the raw text.
        /// </summary>
        protected string smev_sent_dir_ens403 = "";

        /// <summary>
        /// Multi-line like the other inbound directory fields, and read through
        /// get_smev_6952_cba_in_xml.
        /// </summary>
        protected string smev_6952_cba_in_xml = "";
        protected string smev_6952_cba_out_xml = "";
        protected string smev_6952_cba_out_zip_alias = "";
        protected string smev_6952_cba_out_msg_dir = "";
        protected string smev_sent_dir_6952 = "";
        /// <summary>
        /// Written as bool.ToString() text and read back with bool.Parse. It defaults to true,
        /// unlike the other flags.
        /// </summary>
        protected bool smev_6952_zip_transfer = true;

        // каталоги резервного хранения
        public string arch_in_backup_311_path = "";
        /// <summary>
        /// The backup and save paths are returned by the get_backup_* selectors exactly as stored;
        /// only the sent directories are normalized on read.
        /// </summary>
        public string arch_out_backup_311_path = "";
        public string arch_in_backup_440_path = "";
        public string arch_out_backup_440_path = "";
        public string arch_in_backup_smev_path = "";
        public string arch_out_backup_smev_path = "";
        /// <summary>
        /// The 6952 backup paths are chosen only for the 6952 sorting modes in
        /// get_backup_arch_in_path and get_backup_arch_out_path.
        /// </summary>
        protected string smev_6952_arch_in_backup_path = "";
        protected string smev_6952_arch_out_backup_path = "";
        /// <summary>
        /// get_backup_arch_kvits_path returns this for the 311 volume whatever the sorting mode.
        /// </summary>
        public string save_uv_311_path = "";
        public string save_izvtub_440_path = "";
        /// <summary>
        /// get_backup_arch_kvits_path returns this for every non-311 mode except FNS_IN_SORT_440,
        /// including FNS_IN_SORT_SMEV_6952; the class has no 6952-specific receipt path.
        /// </summary>
        public string save_izvtub_smev_path = "";

        // ограничения архивов
        public int max_arch_size_311_quant = 2000;
        /// <summary>
        /// The 311 limits are public fields read directly, because none of the get_max_* selectors
        /// in this class returns them.
        /// </summary>
        public int max_arch_size_311_mb = 5;
        /// <summary>
        /// get_max_arch_size_quant returns this for FNS_OUT_440_SEL. get_max_file_size_bdd uses the
        /// 440 MB limit when is_smev is false.
        /// </summary>
        protected int max_arch_size_440_quant = 250;
        protected int max_arch_size_440_mb = 5;
        /// <summary>
        /// The SMEV limits are the fallback for any out mode other than FNS_OUT_440_SEL and
        /// FNS_OUT_SMEV_6952_ONLY.
        /// </summary>
        protected int max_arch_size_smev_quant = 250;
        protected int max_arch_size_smev_mb = 5;
        /// <summary>
        /// Reached only through the FNS_OUT_SMEV_6952_ONLY branch of the selectors and the matching
        /// setters.
        /// </summary>
        protected int smev_6952_max_arch_size_quant = 250;
        protected int smev_6952_max_arch_size_mb = 5;

        public int max_file_copy_try = 5;
        // 0 - ежедневный счетчик 440-П не используется
        public int min_daily_440p_counter = 0;

        // проверки
        public bool xsd_out_440_300_check = false;
        public bool xsd_out_440_400_check = false;
        public bool xsd_out_440_401_check = false;
        public bool xsd_out_440_402_check = false;
        public bool xsd_out_311_512_check = false;
        public bool xsd_out_311_513_check = false;
        public bool smev_6952_xsd_out_check = false;
        public bool check_in311_tu_kvit_sign = false;

        public bool add_non_related_440_bvds = false;
        public bool add_non_related_440_bdds = false;
        public bool use_out_440_arch_8counter = false;
        public bool cancel_external_arch = false;

        // расширенные настройки СМЭВ (CFromSmevExSettings)
        public int ex_sett_6952_max_file_num = 1000;
        /// <summary>
        /// The ex_sett_* values are plain public fields, serialized like the rest and not
        /// interpreted anywhere in this class.
        /// </summary>
        public bool ex_sett_6952_optimize_bvs_bvd_zip = false;
        public bool ex_sett_6952_optimize_other_es = false;
        public int ex_sett_ens403_max_file_num = 1000;
        public bool ex_sett_ens403_optimize_zip = false;
        public int ex_sett_smev_in_scan_period_sec = 60;
        public int ex_sett_smev_cba_scan_timeout_sec = 60;
        public bool ex_sett_enable_memory_smev_cache = false;
        public int ex_sett_smev_ack_analyze_depth_days = 20;

        // реквизиты формирования PB1
        public FnsDocPb1 pb_settings = new FnsDocPb1();

        // -----------------------------------------------
        public RCFnsConfig()
        {
        }

        /// <summary>
        /// Elements may appear in any order; unknown ones are ignored and missing ones keep the
        /// field defaults.
        /// </summary>
        public RCFnsConfig(string _xml_str)
        {
            // Load throws on malformed text, so the caller gets the exception instead of an object
            // holding defaults.
            XmlDocument doc = new XmlDocument();
            StringReader stream = new StringReader(_xml_str);
            doc.Load(stream);
            // GetElementsByTagName searches the whole document and the first match is taken, so
            // the config element need not be the root. When there is no match, the indexer yields
            // null and every field keeps its default.
            XmlNode configNode = doc.GetElementsByTagName(xml_class_name)[0];
            if (configNode == null) return;

            for (int i = 0; i < configNode.ChildNodes.Count; i++)
            {
                // Only element children are handled. Text, whitespace and comment nodes fail the
                // cast and are skipped.
                XmlElement n = configNode.ChildNodes[i] as XmlElement;
                if (n == null) continue;
                // Values are trimmed before parsing. If an element appears twice, the later one
                // overwrites the earlier value.
                string v = n.InnerText.Trim();
                switch (n.Name)
                {
                    case "smev_fns_receiver_id": smev_fns_receiver_id = v; break;
                    case "smev_sys_id": smev_sys_id = v; break;
                    case "smev_ens403_sys_id": smev_ens403_sys_id = v; break;
                    case "smev_6952_sys_id": smev_6952_sys_id = v; break;
                    case "smev_6952_recv_id": smev_6952_recv_id = v; break;
                    // The number is cast without checking that it names a defined
                    // EFns440OptArchModeSMEV member. Non-numeric text makes int.Parse throw and
                    // aborts the whole load.
                    case "smev_in_arch_mode": smev_in_arch_mode = (EFns440OptArchModeSMEV)int.Parse(v); break;
                    case "smev_out_arch_mode": smev_out_arch_mode = (EFns440OptArchModeSMEV)int.Parse(v); break;
                    case "smev_cba_in_xml": smev_cba_in_xml = v; break;
                    case "smev_cba_out_xml": smev_cba_out_xml = v; break;
                    case "smev_cba_out_zip_alias": smev_cba_out_zip_alias = v; break;
                    case "smev_cba_out_msg_dir": smev_cba_out_msg_dir = v; break;
                    case "smev_ens403_cba_in_xml": smev_ens403_cba_in_xml = v; break;
                    case "smev_ens403_cba_out_xml": smev_ens403_cba_out_xml = v; break;
                    case "smev_ens403_cba_out_zip_alias": smev_ens403_cba_out_zip_alias = v; break;
                    case "smev_ens403_cba_out_msg_dir": smev_ens403_cba_out_msg_dir = v; break;
                    case "smev_sent_dir_ens403": smev_sent_dir_ens403 = v; break;
                    case "smev_6952_cba_in_xml": smev_6952_cba_in_xml = v; break;
                    case "smev_6952_cba_out_xml": smev_6952_cba_out_xml = v; break;
                    case "smev_6952_cba_out_zip_alias": smev_6952_cba_out_zip_alias = v; break;
                    case "smev_6952_cba_out_msg_dir": smev_6952_cba_out_msg_dir = v; break;
                    case "smev_sent_dir_6952": smev_sent_dir_6952 = v; break;
                    // bool.Parse accepts True or False in any letter case, which matches the
                    // bool.ToString() text written by get_xml; any other text, empty included,
                    // throws.
                    case "smev_6952_zip_transfer": smev_6952_zip_transfer = bool.Parse(v); break;
                    case "arch_in_backup_311_path": arch_in_backup_311_path = v; break;
                    case "arch_out_backup_311_path": arch_out_backup_311_path = v; break;
                    case "arch_in_backup_440_path": arch_in_backup_440_path = v; break;
                    case "arch_out_backup_440_path": arch_out_backup_440_path = v; break;
                    case "arch_in_backup_smev_path": arch_in_backup_smev_path = v; break;
                    case "arch_out_backup_smev_path": arch_out_backup_smev_path = v; break;
                    case "smev_6952_arch_in_backup_path": smev_6952_arch_in_backup_path = v; break;
                    case "smev_6952_arch_out_backup_path": smev_6952_arch_out_backup_path = v; break;
                    case "save_uv_311_path": save_uv_311_path = v; break;
                    case "save_izvtub_440_path": save_izvtub_440_path = v; break;
                    case "save_izvtub_smev_path": save_izvtub_smev_path = v; break;
                    // Integer settings throw FormatException on empty or non-numeric text. An
                    // empty element is therefore an error, not a missing value that keeps its
                    // default.
                    case "max_arch_size_311_quant": max_arch_size_311_quant = int.Parse(v); break;
                    case "max_arch_size_311_mb": max_arch_size_311_mb = int.Parse(v); break;
                    case "max_arch_size_440_quant": max_arch_size_440_quant = int.Parse(v); break;
                    case "max_arch_size_440_mb": max_arch_size_440_mb = int.Parse(v); break;
                    case "max_arch_size_smev_quant": max_arch_size_smev_quant = int.Parse(v); break;
                    case "max_arch_size_smev_mb": max_arch_size_smev_mb = int.Parse(v); break;
                    case "smev_6952_max_arch_size_quant": smev_6952_max_arch_size_quant = int.Parse(v); break;
                    case "smev_6952_max_arch_size_mb": smev_6952_max_arch_size_mb = int.Parse(v); break;
                    case "max_file_copy_try": max_file_copy_try = int.Parse(v); break;
                    case "min_daily_440p_counter": min_daily_440p_counter = int.Parse(v); break;
                    case "xsd_out_440_300_check": xsd_out_440_300_check = bool.Parse(v); break;
                    case "xsd_out_440_400_check": xsd_out_440_400_check = bool.Parse(v); break;
                    case "xsd_out_440_401_check": xsd_out_440_401_check = bool.Parse(v); break;
                    case "xsd_out_440_402_check": xsd_out_440_402_check = bool.Parse(v); break;
                    case "xsd_out_311_512_check": xsd_out_311_512_check = bool.Parse(v); break;
                    case "xsd_out_311_513_check": xsd_out_311_513_check = bool.Parse(v); break;
                    case "smev_6952_xsd_out_check": smev_6952_xsd_out_check = bool.Parse(v); break;
                    case "check_in311_tu_kvit_sign": check_in311_tu_kvit_sign = bool.Parse(v); break;
                    case "add_non_related_440_bvds": add_non_related_440_bvds = bool.Parse(v); break;
                    case "add_non_related_440_bdds": add_non_related_440_bdds = bool.Parse(v); break;
                    case "use_out_440_arch_8counter": use_out_440_arch_8counter = bool.Parse(v); break;
                    case "cancel_external_arch": cancel_external_arch = bool.Parse(v); break;
                    case "ex_sett_6952_max_file_num": ex_sett_6952_max_file_num = int.Parse(v); break;
                    case "ex_sett_6952_optimize_bvs_bvd_zip": ex_sett_6952_optimize_bvs_bvd_zip = bool.Parse(v); break;
                    case "ex_sett_6952_optimize_other_es": ex_sett_6952_optimize_other_es = bool.Parse(v); break;
                    case "ex_sett_ens403_max_file_num": ex_sett_ens403_max_file_num = int.Parse(v); break;
                    case "ex_sett_ens403_optimize_zip": ex_sett_ens403_optimize_zip = bool.Parse(v); break;
                    case "ex_sett_smev_in_scan_period_sec": ex_sett_smev_in_scan_period_sec = int.Parse(v); break;
                    case "ex_sett_smev_cba_scan_timeout_sec": ex_sett_smev_cba_scan_timeout_sec = int.Parse(v); break;
                    case "ex_sett_enable_memory_smev_cache": ex_sett_enable_memory_smev_cache = bool.Parse(v); break;
                    case "ex_sett_smev_ack_analyze_depth_days": ex_sett_smev_ack_analyze_depth_days = int.Parse(v); break;
                    // The nested PB1 element is passed whole, tags included, to FnsDocPb1,
                    // replacing the default instance made at field initialization.
                    case FnsDocPb1.xml_class_name: pb_settings = new FnsDocPb1(n.OuterXml); break;
                }
            }
        }

        // -----------------------------------------------
        public string get_xml()
        {
            // The root tags are written literally with CRLF line ends. Child elements come from
            // xml_utils helpers: enums and integers through form_child_elem_value_int, flags as
            // bool.ToString() text. These are the forms the constructor parses back.
            string out_val = "<" + xml_class_name + ">\r\n ";

            out_val += xml_utils.form_child_elem_value("smev_fns_receiver_id", smev_fns_receiver_id) +
            xml_utils.form_child_elem_value("smev_sys_id", smev_sys_id) +
            xml_utils.form_child_elem_value("smev_ens403_sys_id", smev_ens403_sys_id) +
            xml_utils.form_child_elem_value("smev_6952_sys_id", smev_6952_sys_id) +
            xml_utils.form_child_elem_value("smev_6952_recv_id", smev_6952_recv_id) +
            xml_utils.form_child_elem_value_int("smev_in_arch_mode", (int)smev_in_arch_mode) +
            xml_utils.form_child_elem_value_int("smev_out_arch_mode", (int)smev_out_arch_mode) +
            xml_utils.form_child_elem_value("smev_cba_in_xml", smev_cba_in_xml) +
            xml_utils.form_child_elem_value("smev_cba_out_xml", smev_cba_out_xml) +
            xml_utils.form_child_elem_value("smev_cba_out_zip_alias", smev_cba_out_zip_alias) +
            xml_utils.form_child_elem_value("smev_cba_out_msg_dir", smev_cba_out_msg_dir) +
            xml_utils.form_child_elem_value("smev_ens403_cba_in_xml", smev_ens403_cba_in_xml) +
            xml_utils.form_child_elem_value("smev_ens403_cba_out_xml", smev_ens403_cba_out_xml) +
            xml_utils.form_child_elem_value("smev_ens403_cba_out_zip_alias", smev_ens403_cba_out_zip_alias) +
            xml_utils.form_child_elem_value("smev_ens403_cba_out_msg_dir", smev_ens403_cba_out_msg_dir) +
            xml_utils.form_child_elem_value("smev_sent_dir_ens403", smev_sent_dir_ens403) +
            xml_utils.form_child_elem_value("smev_6952_cba_in_xml", smev_6952_cba_in_xml) +
            xml_utils.form_child_elem_value("smev_6952_cba_out_xml", smev_6952_cba_out_xml) +
            xml_utils.form_child_elem_value("smev_6952_cba_out_zip_alias", smev_6952_cba_out_zip_alias) +
            xml_utils.form_child_elem_value("smev_6952_cba_out_msg_dir", smev_6952_cba_out_msg_dir) +
            xml_utils.form_child_elem_value("smev_sent_dir_6952", smev_sent_dir_6952) +
            xml_utils.form_child_elem_value("smev_6952_zip_transfer", smev_6952_zip_transfer.ToString()) +
            xml_utils.form_child_elem_value("arch_in_backup_311_path", arch_in_backup_311_path) +
            xml_utils.form_child_elem_value("arch_out_backup_311_path", arch_out_backup_311_path) +
            xml_utils.form_child_elem_value("arch_in_backup_440_path", arch_in_backup_440_path) +
            xml_utils.form_child_elem_value("arch_out_backup_440_path", arch_out_backup_440_path) +
            xml_utils.form_child_elem_value("arch_in_backup_smev_path", arch_in_backup_smev_path) +
            xml_utils.form_child_elem_value("arch_out_backup_smev_path", arch_out_backup_smev_path) +
            xml_utils.form_child_elem_value("smev_6952_arch_in_backup_path", smev_6952_arch_in_backup_path) +
            xml_utils.form_child_elem_value("smev_6952_arch_out_backup_path", smev_6952_arch_out_backup_path) +
            xml_utils.form_child_elem_value("save_uv_311_path", save_uv_311_path) +
            xml_utils.form_child_elem_value("save_izvtub_440_path", save_izvtub_440_path) +
            xml_utils.form_child_elem_value("save_izvtub_smev_path", save_izvtub_smev_path) +
            xml_utils.form_child_elem_value_int("max_arch_size_311_quant", max_arch_size_311_quant) +
            xml_utils.form_child_elem_value_int("max_arch_size_311_mb", max_arch_size_311_mb) +
            xml_utils.form_child_elem_value_int("max_arch_size_440_quant", max_arch_size_440_quant) +
            xml_utils.form_child_elem_value_int("max_arch_size_440_mb", max_arch_size_440_mb) +
            xml_utils.form_child_elem_value_int("max_arch_size_smev_quant", max_arch_size_smev_quant) +
            xml_utils.form_child_elem_value_int("max_arch_size_smev_mb", max_arch_size_smev_mb) +
            xml_utils.form_child_elem_value_int("smev_6952_max_arch_size_quant", smev_6952_max_arch_size_quant) +
            xml_utils.form_child_elem_value_int("smev_6952_max_arch_size_mb", smev_6952_max_arch_size_mb) +
            xml_utils.form_child_elem_value_int("max_file_copy_try", max_file_copy_try) +
            xml_utils.form_child_elem_value_int("min_daily_440p_counter", min_daily_440p_counter) +
            xml_utils.form_child_elem_value("xsd_out_440_300_check", xsd_out_440_300_check.ToString()) +
            xml_utils.form_child_elem_value("xsd_out_440_400_check", xsd_out_440_400_check.ToString()) +
            xml_utils.form_child_elem_value("xsd_out_440_401_check", xsd_out_440_401_check.ToString()) +
            xml_utils.form_child_elem_value("xsd_out_440_402_check", xsd_out_440_402_check.ToString()) +
            xml_utils.form_child_elem_value("xsd_out_311_512_check", xsd_out_311_512_check.ToString()) +
            xml_utils.form_child_elem_value("xsd_out_311_513_check", xsd_out_311_513_check.ToString()) +
            xml_utils.form_child_elem_value("smev_6952_xsd_out_check", smev_6952_xsd_out_check.ToString()) +
            xml_utils.form_child_elem_value("check_in311_tu_kvit_sign", check_in311_tu_kvit_sign.ToString()) +
            xml_utils.form_child_elem_value("add_non_related_440_bvds", add_non_related_440_bvds.ToString()) +
            xml_utils.form_child_elem_value("add_non_related_440_bdds", add_non_related_440_bdds.ToString()) +
            xml_utils.form_child_elem_value("use_out_440_arch_8counter", use_out_440_arch_8counter.ToString()) +
            xml_utils.form_child_elem_value("cancel_external_arch", cancel_external_arch.ToString()) +
            xml_utils.form_child_elem_value_int("ex_sett_6952_max_file_num", ex_sett_6952_max_file_num) +
            xml_utils.form_child_elem_value("ex_sett_6952_optimize_bvs_bvd_zip", ex_sett_6952_optimize_bvs_bvd_zip.ToString()) +
            xml_utils.form_child_elem_value("ex_sett_6952_optimize_other_es", ex_sett_6952_optimize_other_es.ToString()) +
            xml_utils.form_child_elem_value_int("ex_sett_ens403_max_file_num", ex_sett_ens403_max_file_num) +
            xml_utils.form_child_elem_value("ex_sett_ens403_optimize_zip", ex_sett_ens403_optimize_zip.ToString()) +
            xml_utils.form_child_elem_value_int("ex_sett_smev_in_scan_period_sec", ex_sett_smev_in_scan_period_sec) +
            xml_utils.form_child_elem_value_int("ex_sett_smev_cba_scan_timeout_sec", ex_sett_smev_cba_scan_timeout_sec) +
            xml_utils.form_child_elem_value("ex_sett_enable_memory_smev_cache", ex_sett_enable_memory_smev_cache.ToString()) +
            xml_utils.form_child_elem_value_int("ex_sett_smev_ack_analyze_depth_days", ex_sett_smev_ack_analyze_depth_days);

            // для PB1 в настройках хранятся только реквизиты отправителя
            if (pb_settings != null)
                out_val += pb_settings.get_xml(true);

            out_val += "</" + xml_class_name + ">\r\n";

            return out_val;
        }

        /// <summary>
        /// Serializes with get_xml, parses the text into a scratch document and imports a deep copy
        /// into related_doc. ImportNode only makes the node owned by related_doc, so the caller
        /// still has to append it where it belongs.
        /// </summary>
        public XmlNode get_xml_elem(XmlDocument related_doc)
        {
            XmlDocument doc = new XmlDocument();
            StringReader stream = new StringReader(this.get_xml());
            doc.Load(stream);
            return related_doc.ImportNode(doc.DocumentElement, true);
        }

        // -----------------------------------------------
        // входящие каталоги адаптера - многострочные; -1 возвращает значение целиком
        protected static string get_line(string val, int idx)
        {
            // idx -1 returns the stored text unsplit, for callers that want all directories as one
            // value.
            if (idx == -1) return val;

            // Any other index picks one entry from the split list, and an index past the end gives
            // an empty string. If the split yields two entries, idx 1 returns the second and idx 2
            // returns empty.
            List<string> lines = base_utils.split_str_for_multy_lines(val);

            if (lines.Count > idx) return lines[idx];
            return "";
        }

        /// <summary>
        /// Index 0 is the default, so a call without an index gets only the first configured
        /// inbound directory; the _list form returns every entry.
        /// </summary>
        public string get_fns_cba_in_xml(int idx = 0) { return get_line(smev_cba_in_xml, idx); }
        public List<string> get_fns_cba_in_xml_list() { return base_utils.split_str_for_multy_lines(smev_cba_in_xml); }
        /// <summary>
        /// Takes the whole multi-line text and stores it without splitting; get_xml writes it back
        /// in the same form.
        /// </summary>
        public void set_smev_cba_in_xml(string val) { smev_cba_in_xml = val; }

        public string get_smev_ens403_cba_in_xml(int idx = 0) { return get_line(smev_ens403_cba_in_xml, idx); }
        public List<string> get_smev_ens403_cba_in_xml_list() { return base_utils.split_str_for_multy_lines(smev_ens403_cba_in_xml); }
        public void set_smev_403_cba_in_xml(string val) { smev_ens403_cba_in_xml = val; }

        public string get_smev_6952_cba_in_xml(int idx = 0) { return get_line(smev_6952_cba_in_xml, idx); }
        public List<string> get_smev_6952_cba_in_xml_list() { return base_utils.split_str_for_multy_lines(smev_6952_cba_in_xml); }
        public void set_smev_6952_cba_in_xml(string val) { smev_6952_cba_in_xml = val; }

        // исходящие каталоги адаптера
        public string get_cba_xml_out_dir() { return smev_cba_out_xml; }
        /// <summary>
        /// These two outbound getters are plain methods returning the raw value, unlike the
        /// property-style 6952 getters below.
        /// </summary>
        public string get_smev_403_cba_xml_out_dir() { return smev_ens403_cba_out_xml; }

        /// <summary>
        /// Each 6952 getter here is a read-only property with a get_ name, used without
        /// parentheses, while each matching setter is a method.
        /// </summary>
        public string get_smev_6952_cba_out_xml { get { return smev_6952_cba_out_xml; } }
        public void set_smev_6952_cba_out_xml(string val) { smev_6952_cba_out_xml = val; }
        public string get_smev_6952_cba_out_zip_alias { get { return smev_6952_cba_out_zip_alias; } }
        public void set_smev_6952_cba_out_zip_alias(string val) { smev_6952_cba_out_zip_alias = val; }
        public string get_smev_6952_cba_out_msg_dir { get { return smev_6952_cba_out_msg_dir; } }
        public void set_smev_6952_cba_out_msg_dir(string val) { smev_6952_cba_out_msg_dir = val; }
        public string get_smev_6952_sys_id { get { return smev_6952_sys_id; } }
        public void set_smev_6952_sys_id(string val) { smev_6952_sys_id = val; }
        public string get_smev_6952_recv_id { get { return smev_6952_recv_id; } }
        public void set_smev_6952_recv_id(string val) { smev_6952_recv_id = val; }
        public bool get_smev_6952_zip_transfer { get { return smev_6952_zip_transfer; } }
        public void set_smev_6952_zip_transfer(bool val) { smev_6952_zip_transfer = val; }
        public string get_smev_6952_arch_in_backup_path { get { return smev_6952_arch_in_backup_path; } }
        public void set_smev_6952_arch_in_backup_path(string val) { smev_6952_arch_in_backup_path = val; }
        public string get_smev_6952_arch_out_backup_path { get { return smev_6952_arch_out_backup_path; } }
        public void set_smev_6952_arch_out_backup_path(string val) { smev_6952_arch_out_backup_path = val; }

        // получить каталог (с окончанием на '/' в формате unix ) с отправленными
        public string get_smev_sent_dir_ens403() { return file_utils.get_normalized_wnd_unix_dir_prefix(smev_sent_dir_ens403, false); }
        public void set_smev_sent_dir_ens403(string val) { smev_sent_dir_ens403 = val; }
        /// <summary>
        /// Same normalization as the ENS 403 getter. The raw value stored by set_smev_sent_dir_6952
        /// is what get_xml writes.
        /// </summary>
        public string get_smev_sent_dir_6952() { return file_utils.get_normalized_wnd_unix_dir_prefix(smev_sent_dir_6952, false); }
        public void set_smev_sent_dir_6952(string val) { smev_sent_dir_6952 = val; }

        // -----------------------------------------------
        // каталог резервного хранения входящих архивов по тому и режиму разборки
        public string get_backup_arch_in_path(EFnsVolumeType volume, EFns440OptInArchSorting in_mode)
        {
            // The 311 volume has one backup path, so in_mode is ignored for it.
            if (volume == EFnsVolumeType.FNS_VOLUME_311) return arch_in_backup_311_path;
            if (in_mode == EFns440OptInArchSorting.FNS_IN_SORT_440) return arch_in_backup_440_path;
            // For other volumes the sorting mode decides. FNS_IN_SORT_440 and
            // FNS_IN_SORT_SMEV_6952 have their own paths, and any other mode falls back to the
            // general SMEV path.
            if (in_mode == EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952) return smev_6952_arch_in_backup_path;
            return arch_in_backup_smev_path;
        }

        // каталог сохранения квитанций (УВ 311, ИЗВТУБ 440)
        public string get_backup_arch_kvits_path(EFnsVolumeType volume, EFns440OptInArchSorting in_mode)
        {
            // Receipts use only three paths: one for the 311 volume, one for plain 440 sorting,
            // and the SMEV path for every other mode.
            if (volume == EFnsVolumeType.FNS_VOLUME_311) return save_uv_311_path;
            if (in_mode == EFns440OptInArchSorting.FNS_IN_SORT_440) return save_izvtub_440_path;
            return save_izvtub_smev_path;
        }

        // каталог резервного хранения исходящих архивов
        public string get_backup_arch_out_path(EFnsVolumeType volume, EFns440OptOutEsSorting out_mode)
        {
            // Same order as the inbound selector but keyed by the out sorting mode: 311 volume
            // first, then FNS_OUT_440_SEL, then FNS_OUT_SMEV_6952_ONLY, with the SMEV path as the
            // fallback.
            if (volume == EFnsVolumeType.FNS_VOLUME_311) return arch_out_backup_311_path;
            if (out_mode == EFns440OptOutEsSorting.FNS_OUT_440_SEL) return arch_out_backup_440_path;
            if (out_mode == EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY) return smev_6952_arch_out_backup_path;
            return arch_out_backup_smev_path;
        }

        // -----------------------------------------------
        public int get_max_arch_size_quant(EFns440OptOutEsSorting out_mode)
        {
            // The volume is not a parameter here, so the count limit depends only on out_mode; any
            // mode other than the two named ones gets the SMEV limit.
            if (out_mode == EFns440OptOutEsSorting.FNS_OUT_440_SEL) return max_arch_size_440_quant;
            if (out_mode == EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY) return smev_6952_max_arch_size_quant;
            return max_arch_size_smev_quant;
        }

        public int get_max_arch_size_440_out_mb(EFns440OptOutEsSorting out_mode)
        {
            // Same selection as get_max_arch_size_quant, returning the megabyte limit instead of
            // the file count.
            if (out_mode == EFns440OptOutEsSorting.FNS_OUT_440_SEL) return max_arch_size_440_mb;
            if (out_mode == EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY) return smev_6952_max_arch_size_mb;
            return max_arch_size_smev_mb;
        }

        /// <summary>
        /// Size limit of one BDD file in units of 100 bytes: the archive size limit (SMEV or
        /// plain 440) in MB.
        /// </summary>
        public int get_max_file_size_bdd(bool is_smev)
        {
            // The 6952 megabyte limit is not used here; only the SMEV limit or the plain 440 limit
            // is.
            int mb = is_smev ? max_arch_size_smev_mb : max_arch_size_440_mb;
            // The multiplication is done in long because mb * 1048576 overflows int from 2048 MB
            // up. With the default 5 MB, 5 * 1048576 = 5242880, and dividing by 100 gives 52428
            // after integer truncation.
            return (int)((long)mb * 1024L * 1024L / 100L);
        }

        /// <summary>
        /// These setters store the protected size limits as given, with no range check, and get_xml
        /// writes the values back unchanged.
        /// </summary>
        public void set_max_arch_size_440_quant(int val) { max_arch_size_440_quant = val; }
        public void set_max_arch_size_440_mb(int val) { max_arch_size_440_mb = val; }
        public void set_max_arch_size_smev_quant(int val) { max_arch_size_smev_quant = val; }
        public void set_max_arch_size_smev_mb(int val) { max_arch_size_smev_mb = val; }
        public void set_smev_6952_max_arch_size_quant(int val) { smev_6952_max_arch_size_quant = val; }
        public void set_smev_6952_max_arch_size_mb(int val) { smev_6952_max_arch_size_mb = val; }
    }
}
