/*
 * Records one warning raised while processing an incoming file and can write it to the log. It
 * saves itself to an XML fragment whose root element carries the class name and reads itself back
 * from one.
 */
using System;
using System.Xml;
using System.IO;

namespace ixvobex
{
    // ----------------------------------------------------------------------------------
    // Fns311440NoteInfoIn_WarnMsg
    // ----------------------------------------------------------------------------------
    public class Fns311440NoteInfoIn_WarnMsg
    {
        // Объект содержит информацию о предупреждении, возинкшего при обработке

        protected const string xml_class_name = "Fns311440NoteInfoIn_WarnMsg";

        #region ФАЙЛОВЫЕ ДАННЫЕ ДЛЯ СОХРАНЕНИЯ И ДОСТУПА ИЗ ОБОЛОЧКИ ...

        /// <summary>
        /// These two are set only by the XML constructor or by direct assignment; the message
        /// constructor leaves them empty.
        /// </summary>
        public string att_f_name = "";  // ИМ-архив с квитанцией о доставке по СМЭВ
        public string tr_f_name = "";  // ИМ-архив с запросом на данные (105.29/309)

        #endregion

        // ------------------------------------------------------------------------------
        #region ПЕРЕМЕННЫЕ 

        public string f_name = "";			// имя входящего файла который стал источником предупреждения
        public string warn_msg = "";        // текст предупреждения - генерируем сами

        // время, когда был сформирован документ-источник кв. (IM-пакет с файлами аттача)
        public DateTime t_create = DateTime.MinValue;
        public string sess_id = "";
        #endregion

        /// <summary>
        /// Stamps creation with the current time; the caller gives the warning text and the name of
        /// the source file.
        /// </summary>
        public Fns311440NoteInfoIn_WarnMsg(string _warm_msg, string _f_name, string _sess_id)
        {
            t_create = DateTime.Now;
            sess_id = _sess_id;

            warn_msg = _warm_msg;
            f_name = _f_name;
        }

        /// <summary>
        /// Logs the warning at warn level as a system event, with the file name in the title and
        /// warn_msg as the detail text. Each call creates and logs a new event.
        /// </summary>
        public void generate_log_events()
        {
            REvent log_event = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "При обработке " + f_name + " сформировано ПРЕДУПРЕЖДЕНИЕ...", warn_msg);
            log_event.log();
        }

        #region ЧТЕНИЕ/ПАРСИНГ ДАННЫХ

        /// <summary>
        /// Writes att_f_name, tr_f_name, f_name, warn_msg, t_create and sess_id as child elements,
        /// and the XML constructor reads the same names back.
        /// </summary>
        public string get_xml_val()
        {
            string begin_prefix = xml_class_name;

            string result =
                "<" + begin_prefix + ">\r\n" +
                xml_utils.form_child_elem_value("att_f_name", this.att_f_name) +
                xml_utils.form_child_elem_value("tr_f_name", this.tr_f_name) +
                xml_utils.form_child_elem_value("f_name", this.f_name) +
                xml_utils.form_child_elem_value("warn_msg", this.warn_msg) +

                xml_utils.form_child_elem_value_date_time1("t_create", this.t_create) +
                xml_utils.form_child_elem_value("sess_id", this.sess_id) +
                "</" + begin_prefix + ">\r\n";

            return result;
        }



        /// <summary>
        /// Restores a warning from get_xml_val output. Elements are matched by name in any order,
        /// unknown names are ignored and missing ones keep their defaults. Without the root element
        /// the instance stays at defaults, with t_create at DateTime.MinValue.
        /// </summary>
        public Fns311440NoteInfoIn_WarnMsg(string xml_val)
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

                if (child_elem.Name == "att_f_name")
                    att_f_name = val;
                if (child_elem.Name == "f_name")
                    f_name = val;
                if (child_elem.Name == "tr_f_name")
                    tr_f_name = val;

                if (child_elem.Name == "warn_msg")
                    warn_msg = val;


                if (child_elem.Name == "t_create")
                    t_create = xml_utils.read_date_time_type1(val);

                if (child_elem.Name == "sess_id")
                    sess_id = val;
            }
        }
        #endregion 


    }
}
