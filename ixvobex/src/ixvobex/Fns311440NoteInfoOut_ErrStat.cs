/*
 * Describes one error met while building an outgoing archive: the session, the document file that
 * caused it, the file group it belonged to and the error text. It round-trips through an XML
 * fragment via get_xml_val and the string constructor.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace ixvobex
{
    // ----------------------------------------------------------------------------------
    // Fns311440NoteInfoOut_ErrStat
    // ----------------------------------------------------------------------------------
    public class Fns311440NoteInfoOut_ErrStat
    {
        // Объект содержит информацию об ошибке при формировании исходящего ИМ-пакета для ФНС/СФР

        protected const string xml_class_name = "Fns311440NoteInfoOut_ErrStat";

        // идентификатор сессии при формировании отправки
        public string sess_id = "";

        // имя файла документа, который был причиной ошибки
        public string short_f_name = "";

        // эти имена файлы формирую я... они и не упакованы никуда
        public List<string> all_f_group = new List<string>(); // вся группа...


        public string short_err_txt = ""; // текст ошибки
        public DateTime t_create = DateTime.MinValue;

        /// <summary>
        /// Only stamps the creation time; the caller fills the remaining public fields afterwards.
        /// </summary>
        public Fns311440NoteInfoOut_ErrStat()
        {
            t_create = DateTime.Now;
        }

        /// <summary>
        /// all_f_group is written as a list, and the XML constructor rebuilds it by appending one
        /// entry for each element named all_f_group.
        /// </summary>
        public string get_xml_val()
        {
            string begin_prefix = xml_class_name;

            string result =
                "<" + begin_prefix + ">\r\n" +
                xml_utils.form_child_elem_value("sess_id", this.sess_id) +
                xml_utils.form_child_elem_value("short_f_name", this.short_f_name) +
                xml_utils.form_child_elem_value_date_time1("t_create", this.t_create) +
                xml_utils.form_child_elem_value("short_err_txt", this.short_err_txt) +
                xml_utils.form_string_list_value("all_f_group", this.all_f_group) +

            "</" + begin_prefix + ">\r\n";

            return result;
        }


        /// <summary>
        /// A missing root element leaves every field at its default, including t_create at
        /// DateTime.MinValue rather than the current time.
        /// </summary>
        public Fns311440NoteInfoOut_ErrStat(string xml_val)
        {
            XmlDocument doc = new XmlDocument();
            StringReader sr = new StringReader(xml_val);
            doc.Load(sr);

            XmlNode root_note = doc.GetElementsByTagName(xml_class_name)[0];
            if (root_note == null)
                return;

            for (int i = 0; i < root_note.ChildNodes.Count; i++)
            {
                XmlElement child_elem = (XmlElement)root_note.ChildNodes[i];
                string val = child_elem.InnerText;

                if (child_elem.Name == "sess_id")
                    sess_id = val;

                if (child_elem.Name == "short_f_name")
                    short_f_name = val;

                if (child_elem.Name == "t_create")
                    t_create = xml_utils.read_date_time_type1(val);

                if (child_elem.Name == "short_err_txt")
                    short_err_txt = val;

                if (child_elem.Name == "all_f_group")
                    all_f_group.Add(val);
            }
        }
    }
}
