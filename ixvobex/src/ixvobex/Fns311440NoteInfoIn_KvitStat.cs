using System;
using System.Xml;
using System.IO;

namespace ixvobex
{
    // ----------------------------------------------------------------------------------
    // Fns311440NoteInfoIn_KvitStat
    // ----------------------------------------------------------------------------------
    public class Fns311440NoteInfoIn_KvitStat
    {
        // Объект содержит статистику по входному ИМ-файлу с квитанциями о доставке по СМЭВ

        protected const string xml_class_name = "Fns311440NoteInfoIn_KvitStat";

        #region ФАЙЛОВЫЕ ДАННЫЕ ДЛЯ СОХРАНЕНИЯ И ДОСТУПА ИЗ ОБОЛОЧКИ ...

        public string att_f_name = "";  // ИМ-архив с квитанцией о доставке по СМЭВ
        public string f_name = "";      // имя кв. файла, который имеет квитанцию результатов обработки
        /// <summary>
        /// Out_Stat.check_in_kvit matches this against the outgoing tr_f_name with the extension
        /// stripped, ignoring case. Store it without extension.
        /// </summary>
        public string related_f_name = ""; // имя кв. файла, к которому относится кв. результатов обработки

        #endregion

        // ------------------------------------------------------------------------------
        #region ПЕРЕМЕННЫЕ 

        // -------------------- статистика по happened результатам обработки
        // квит. об успешной СМЭВ-обработке
        public bool is_error_kvit = false;
        public string kvit_result = "";

        // ищем докуемнт-источник и выставляем этот признак, только тогда распечатаем запись чтобы не дублировать лишние данные в исходящее
        // если не найден исходящий документ то этот признак не выставляется
        public bool was_outgoing_info_printed = false;


        // является ли данный файл сообщением, сгенерированным ФНС-ом
        public bool is_from_fns = false;


        // время, когда был сформирован док-источник кв. (IM-пакет с файлами аттача)
        public DateTime t_create = DateTime.MinValue;

        public string sess_id = "";

        #endregion

        // ----------------------------------------------------------------------------------
        #region ЧТЕНИЕ/ПАРСИНГ ДАННЫХ

        public Fns311440NoteInfoIn_KvitStat(string _sess_id)
        {
            // The time is taken at construction, not from the receipt content.
            t_create = DateTime.Now;
            sess_id = _sess_id;
        }


        public string get_xml_val()
        {
            string begin_prefix = xml_class_name;

            string result =
                "<" + begin_prefix + ">\r\n" +
                xml_utils.form_child_elem_value("att_f_name", this.att_f_name) +
                xml_utils.form_child_elem_value("f_name", this.f_name) +
                xml_utils.form_child_elem_value("related_f_name", this.related_f_name) +
                xml_utils.form_child_elem_value("kvit_result", this.kvit_result) +
                xml_utils.form_child_elem_value("is_error_kvit", this.is_error_kvit.ToString()) +

                xml_utils.form_child_elem_value_date_time1("t_create", this.t_create) +
                xml_utils.form_child_elem_value("sess_id", this.sess_id) +
                xml_utils.form_child_elem_value("is_from_fns", this.is_from_fns.ToString()) +
                xml_utils.form_child_elem_value("was_outgoing_info_printed", this.was_outgoing_info_printed.ToString()) +
                "</" + begin_prefix + ">\r\n";

            return result;
        }



        /// <summary>
        /// The bool only separates this overload from the session-id constructor; its value is not
        /// read. If the root element is missing, the fields stay at defaults with t_create =
        /// DateTime.MinValue.
        /// </summary>
        public Fns311440NoteInfoIn_KvitStat(string xml_val, bool from_xml)
        {
            XmlDocument doc = new XmlDocument();
            StringReader sr = new StringReader(xml_val);
            doc.Load(sr);

            XmlNode root_note = doc.GetElementsByTagName(xml_class_name)[0];
            if (root_note == null)
                return;

            for (int i = 0; i < root_note.ChildNodes.Count; i++)
            {
                // Every child of the root must be an element, or the cast throws.
                XmlElement child_elem = (XmlElement)root_note.ChildNodes[i];
                string val = child_elem.InnerText;

                if (child_elem.Name == "att_f_name")
                    att_f_name = val;
                if (child_elem.Name == "f_name")
                    f_name = val;
                if (child_elem.Name == "related_f_name")
                    related_f_name = val;

                if (child_elem.Name == "kvit_result")
                    kvit_result = val;
                // bool.Parse accepts the "True"/"False" text written by ToString in get_xml_val.
                if (child_elem.Name == "is_error_kvit")
                    is_error_kvit = bool.Parse(val);

                if (child_elem.Name == "t_create")
                    t_create = xml_utils.read_date_time_type1(val);

                if (child_elem.Name == "sess_id")
                    sess_id = val;

                if (child_elem.Name == "is_from_fns")
                    is_from_fns = bool.Parse(val);

                if (child_elem.Name == "was_outgoing_info_printed")
                    was_outgoing_info_printed = bool.Parse(val);
            }
        }
        #endregion 

    }
}
