/*
 * Holds the rc4936 settings (three backup directory paths, two on/off flags and two size limits)
 * and converts them to and from an XML fragment rooted at an element named by xml_class_name. The
 * string constructor parses such a fragment. get_xml writes one back with the same element names
 * and lowercase flag values, so a round trip keeps them. get_xml_elem turns that text into a node
 * for another document. The directory getters return paths with a trailing backslash, while the
 * setters store them as given.
 */
using System;
using System.IO;
using System.Xml;

/**
 * Класс для хранения конфигурации rc4936 (в xml).
 */

namespace ixvobex
{
    internal class RC4936Config
    {
        /// <summary>
        /// Root element name used both when searching the parsed XML and when writing it, so both
        /// sides must keep the same value.
        /// </summary>
        public const string xml_class_name = "RC4936Config";


        public RC4936Config()
        {
        }

        /// <summary>
        /// Copies all seven fields, including the two limits that the XML form does not carry.
        /// </summary>
        public RC4936Config(RC4936Config other)
        {
            dir_backup_out_xml = other.dir_backup_out_xml;
            dir_backup_out_zip = other.dir_backup_out_zip;
            dir_backup_error_xml = other.dir_backup_error_xml;
            xml_out_incl_sig = other.xml_out_incl_sig;
            zip_out_incl_enc = other.zip_out_incl_enc;
            max_arch_quant_xml = other.max_arch_quant_xml;
            max_xml_size_bytes = other.max_xml_size_bytes;
        }

        public RC4936Config(string _xml_str) // конструктор из xml
        {
            XmlDocument xdoc = new XmlDocument();
            StringReader stringReader = new StringReader(_xml_str);
            xdoc.Load(stringReader);

            // Only the first matching element anywhere in the document is read; when none exists
            // the XmlNodeList indexer yields null and every field keeps its default.
            XmlNode rc5930_config_el = xdoc.GetElementsByTagName(xml_class_name)[0];
            if (rc5930_config_el == null)
                return;

            for (int nom = 0; nom < rc5930_config_el.ChildNodes.Count; nom++)
            {
                // Each child node is cast to XmlElement, so the config element is expected to hold
                // element children only.
                System.Xml.XmlElement el_obj = ((System.Xml.XmlElement)rc5930_config_el.ChildNodes[nom]);

                if (el_obj.Name == "dir_backup_out_xml")
                    dir_backup_out_xml = el_obj.InnerText.Trim();

                if (el_obj.Name == "dir_backup_out_zip")
                    dir_backup_out_zip = el_obj.InnerText.Trim();

                if (el_obj.Name == "dir_backup_error_xml")
                    dir_backup_error_xml = el_obj.InnerText.Trim();

                // Only the exact lowercase text "true" sets a flag: "True" or "1" give false, and
                // a missing element leaves the default true.
                if (el_obj.Name == "xml_out_incl_sig")
                    xml_out_incl_sig = (el_obj.InnerText.Trim() == "true");

                if (el_obj.Name == "zip_out_incl_enc")
                    zip_out_incl_enc = (el_obj.InnerText.Trim() == "true");
            }
        }

        /// <summary>
        /// The returned node belongs to related_doc but is not yet inserted; the caller must append
        /// it where it belongs.
        /// </summary>
        public System.Xml.XmlNode get_xml_elem(System.Xml.XmlDocument related_doc)
        {
            XmlDocument xdoc1 = new XmlDocument();
            StringReader stringReader = new StringReader(get_xml());
            xdoc1.Load(stringReader);
            return related_doc.ImportNode(xdoc1.DocumentElement, true);
        }

        public string get_xml()
        {
            var res =
            "<" + xml_class_name+ ">\r\n " +
            "\r\n" +
            "<zip_out_incl_enc>" + zip_out_incl_enc.ToString().ToLower() + "</zip_out_incl_enc>" +
            "\r\n" +
            "<xml_out_incl_sig>" + xml_out_incl_sig.ToString().ToLower() + "</xml_out_incl_sig>" +
            "\r\n" +
            "<dir_backup_out_zip>" + xml_utils.str_to_xml(dir_backup_out_zip.Trim()) + "</dir_backup_out_zip>" +
            "\r\n" +
            "<dir_backup_out_xml>" + xml_utils.str_to_xml(dir_backup_out_xml.Trim()) + "</dir_backup_out_xml>" +
            "\r\n" +
            "<dir_backup_error_xml>" + xml_utils.str_to_xml(dir_backup_error_xml.Trim()) + "</dir_backup_error_xml>" +
            "</" + xml_class_name + ">\r\n";
            return res;
        }

        public void set_dir_backup_out_zip(string val) {
            dir_backup_out_zip = val;
        }

        public void set_dir_backup_out_xml(string val) {
            dir_backup_out_xml = val;
        }

        public void set_dir_backup_error_xml(string val) {
            dir_backup_error_xml = val;
        }

        /// <summary>
        /// Same rule in all three getters: a trailing backslash is added unless the path is empty
        /// or already ends with one, so "C:\bak" becomes "C:\bak\" and "" stays "".
        /// </summary>
        public string get_dir_backup_out_zip() {
            string res =  dir_backup_out_zip;
            if ( (res!="") && (res[res.Length - 1] != '\\'))
                res += "\\";

            return res;
        }

        public string get_dir_backup_out_xml() {
            string res = dir_backup_out_xml;
            if ((res != "") && (res[res.Length - 1] != '\\'))
                res += "\\";

            return res;
        }

        public string get_dir_backup_error_xml() {
            string res = dir_backup_error_xml;
            if ((res != "") && (res[res.Length - 1] != '\\'))
                res += "\\";

            return res;
        }


        protected string dir_backup_out_zip = "";
        protected string dir_backup_out_xml = "";
        protected string dir_backup_error_xml = "";
        public bool zip_out_incl_enc = true;
        public bool xml_out_incl_sig = true;
        public Int64 max_xml_size_bytes = 5767168;
        public Int64 max_arch_quant_xml = 10;
    }
}
