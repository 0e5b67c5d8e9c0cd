using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using RcTranCore;
using ixvobex;
using rc_tran;

namespace lkcb_workflow
{
    // методы доступа к элементам envelope.xml

    //----------
    // вспомог. классы для работы с транспортными файлами

    //может быть пустым может быть нее пустым анализируем filters
    //для исходящих сообщений пустое значение в фильтре означает только заданного рассылаемого отправителя
    //

    public class RCP5TranInterHelper
    {
        // получение параметров типов в зависимости от параметров задачи
        //1.1 Фильтр - По задаче - Значение - Имя файла транспортного контейнера (например, 4002.B_ORG_9090.922.20161117.001001002.A.111)

        //1.2 Действие - Режим обработки файла - Значение - Маршрутизатор
        public static void get_in_rule_parameters(String zadach_name,
                                                  out String action_param, out String filter_param)
        {
            // коллекция параметров входного фильтра
            MsgFiltersList FiltersList = new MsgFiltersList();

            // Routes incoming files by task name only; the ROUTER action takes an empty value.
            FiltersList.List.Add(new MsgFilter(FilterKey.Taskname, zadach_name));

            // коллекция параметров выходного фильтра
            MsgActionsList ActionsList = new MsgActionsList();

            ActionsList.List.Add(new MsgAction(ActionKey.ROUTER, ""));

            XmlSerializer s1 = new XmlSerializer(FiltersList.GetType());
            TextWriter w1 = new StringWriterUtf8();

            s1.Serialize(w1, FiltersList);
            filter_param = w1.ToString();

            XmlSerializer s2 = new XmlSerializer(ActionsList.GetType());
            TextWriter w2 = new StringWriterUtf8();

            s2.Serialize(w2, ActionsList);
            action_param = w2.ToString();

            //---
        }

        //1.1 Фильтр - По задаче - Значение - Имя файла транспортного контейнера (например, 4002.B_ORG_9090.922.20161117.001001002.A.111)
        //1.1 Фильтр - По вложению - Значение - KYC_SIGN_0.xml; KYC_DIRECTION_1.xml	Если проверяем вложения. Если есть - значит, доп. проверки + В случае, если к сообщению есть такие вложения.		Передается имя вложения
        //1.2 Действие - Режим обработки файла - Значение - Маршрутизатор

        // формирует параметры правила фильтрации для входящих файлов, по коротким именам id в tran_name (задачам), по коротким именам XML-файлов их вложений
        public static void get_in_rule_parameters_vs_att_filter(String zadach_name, List<String> att_filters,
                                                  out String action_param, out String filter_param)
        {
            // коллекция параметров входного фильтра
            MsgFiltersList FiltersList = new MsgFiltersList();

            FiltersList.List.Add(new MsgFilter(FilterKey.Taskname, zadach_name));

            String att_value = "";

            // Builds a ';'-joined list. For example, ["A.xml","B.xml"] gives ";A.xml;B.xml", and
            // the leading ';' is removed below. An empty list gives "".
            for (int i = 0; i < att_filters.Count; i++)
                att_value += (";" + att_filters[i]);

            //----- убираем первый разделитель, т.к. строка начинается с ';'
            if (att_value.Length > 0)
                att_value = att_value.Substring(1);
            //----

            FiltersList.List.Add(new MsgFilter(FilterKey.ATTACH_VALS, att_value));

            // коллекция параметров выходного фильтра
            MsgActionsList ActionsList = new MsgActionsList();

            ActionsList.List.Add(new MsgAction(ActionKey.ROUTER, ""));

            XmlSerializer s1 = new XmlSerializer(FiltersList.GetType());
            TextWriter w1 = new StringWriterUtf8();

            s1.Serialize(w1, FiltersList);
            filter_param = w1.ToString();

            XmlSerializer s2 = new XmlSerializer(ActionsList.GetType());
            TextWriter w2 = new StringWriterUtf8();

            s2.Serialize(w2, ActionsList);
            action_param = w2.ToString();

            //---
        }

        //1.1 Фильтр - По задаче - Значение - Имя файла транспортного контейнера (например, 4002.B_ORG_9090.922.20161117.001001002.A.111)
        //1.1 Фильтр - По адресату - Значение - ОТПРАВИТЕЛЬ.
        public static void get_in_rule_parameters(String zadach_filter, String subj_filter,
                                                  out String action_param, out String filter_param)
        {
            // коллекция параметров входного фильтра
            MsgFiltersList FiltersList = new MsgFiltersList();

            FiltersList.List.Add(new MsgFilter(FilterKey.Taskname, zadach_filter));
            // Both filters are added to the same list, so a rule carries the task and the subject
            // together.
            FiltersList.List.Add(new MsgFilter(FilterKey.Subject, subj_filter));

            // коллекция параметров выходного фильтра
            MsgActionsList ActionsList = new MsgActionsList();

            ActionsList.List.Add(new MsgAction(ActionKey.ROUTER, ""));

            XmlSerializer s1 = new XmlSerializer(FiltersList.GetType());
            TextWriter w1 = new StringWriterUtf8();

            s1.Serialize(w1, FiltersList);
            filter_param = w1.ToString();

            XmlSerializer s2 = new XmlSerializer(ActionsList.GetType());
            TextWriter w2 = new StringWriterUtf8();

            s2.Serialize(w2, ActionsList);
            action_param = w2.ToString();

            //---
        }
        //----
    }

    // класс параметров отправки 5930 сообщений - доступен только из
    // RCollector
    public class RC5930Config
    {
        public const string xml_class_name = "RC5930Config";

        public bool create_envelope_zip_for_send; // отправлять все разом (envelope + xml + sign)
        public bool sign_envelope; // создается parameters_LK_formChief.xml
                                   // присутствует в sqlite-файле

        public bool check_uniq_header_params_send = true;


        // файл-оболочка
        public bool deny_send_ed_date_mismatch = true; // запрет на отправку сообщений, в которых документ отчитывыается за более раннюю отсечку


        // разрешенное время отправки ЭС, задаваемое при настройке
        public int max_send_hh = 17;

        /// <summary>
        /// Defaults to 0, so the default send limit is 17:00.
        /// </summary>
        public int max_send_min;


        // сохранение копий, не создавашихся процессором в контролируемый каталог
        protected String dir_kvit_files_backup = "";
        protected String dir_out_msg_backup = "";
        protected String dir_in_msg_backup = "";
        protected String dir_in_msg_initial_backup = "";



        // проверка xml файлов на xsd-соответствие
        public bool xsd_check = true;

        //
        public RC5930Config()
        {

        }

        // формат совпадает с форматом записываемым в get_xml
        public RC5930Config(String _xml_str)
        {
            XmlDocument doc = new XmlDocument();
            System.IO.StringReader xml_sr = new StringReader(_xml_str);
            doc.Load(xml_sr);

            // Takes the first element with this name anywhere in the document; if there is none,
            // every field keeps its default.
            XmlNode main_node = doc.GetElementsByTagName(xml_class_name)[0];

            if (null == main_node)
                return;

            for (int i = 0; i < main_node.ChildNodes.Count; i++)
            {
                // This cast assumes every child is an element; a comment or text node inside the
                // root would throw InvalidCastException.
                XmlElement curr_nd = (XmlElement)main_node.ChildNodes[i];

                String val = curr_nd.InnerText.Trim();

                if (curr_nd.Name == "dir_kvit_files_backup")
                    dir_kvit_files_backup = val;

                if (curr_nd.Name == "dir_in_msg_backup")
                    dir_in_msg_backup = val;

                if (curr_nd.Name == "dir_in_msg_initial_backup")
                    dir_in_msg_initial_backup = val;

                if (curr_nd.Name == "dir_out_msg_backup")
                    dir_out_msg_backup = val;

                // bool.Parse accepts only "True" or "False" in any case, which matches
                // bool.ToString in get_xml. Any other text throws FormatException.
                if (curr_nd.Name == "create_envelope_zip_for_send")
                    create_envelope_zip_for_send = bool.Parse(val);

                if (curr_nd.Name == "sign_envelope")
                    sign_envelope = bool.Parse(val);

                if (curr_nd.Name == "check_uniq_header_params_send")
                    check_uniq_header_params_send = bool.Parse(val);

                if (curr_nd.Name == "xsd_check")
                    xsd_check = bool.Parse(val);

                if (curr_nd.Name == "deny_send_ed_date_mismatch")
                    deny_send_ed_date_mismatch = bool.Parse(val);

                if (curr_nd.Name == "max_send_hh")
                {
                    max_send_hh = int.Parse(val);
                }

                if (curr_nd.Name == "max_send_min")
                    max_send_min = int.Parse(val);

            }
        }

        // befor import_node
        public System.Xml.XmlNode get_xml_elem(System.Xml.XmlDocument related_doc)
        {
            XmlDocument doc = new XmlDocument();
            System.IO.StringReader sr = new StringReader(get_xml());
            doc.Load(sr);

            // ImportNode is needed because a node from another XmlDocument cannot be appended to
            // related_doc directly.
            return related_doc.ImportNode(doc.DocumentElement, true);
        }

        //_______
        public void set_dir_kvit_files_backup(string val)
        {
            val = val.Trim();

            if (val =="")
            {
                dir_kvit_files_backup = "";
                return;
            }

            // Appends a trailing backslash so file names can be concatenated directly onto the
            // path.
            if (val[val.Length - 1] != '\\')
                val += '\\';

            // If neither placeholder is present, a per-receipt subfolder
            // "<P5_KVIT_ORD>_<P5_KVIT_NAME>\" is added. For example, "D:\bk" becomes
            // "D:\bk\<P5_KVIT_ORD>_<P5_KVIT_NAME>\".
            if (!val.Contains("<P5_KVIT_ORD>") && !val.Contains("<P5_KVIT_NAME>"))
                val += "<P5_KVIT_ORD>" + "_" + "<P5_KVIT_NAME>" + "\\";

            dir_kvit_files_backup = val;
        }

        public void set_dir_out_msg_backup(string val)
        {
            val = val.Trim();

            // Unlike the receipt folder, an empty value stays empty and no subfolder template is
            // added.
            if (val != "" && val[val.Length - 1] != '\\')
                val += '\\';

            dir_out_msg_backup = val;
        }

        //------
        public void set_dir_in_msg_backup(string val)
        {
            val = val.Trim();

            if (val != "" && val[val.Length - 1] != '\\')
                val += '\\';

            dir_in_msg_backup = val;
        }
        //------

        public void set_dir_in_msg_initial_backup(string val)
        {
            val = val.Trim();

            if (val != "" && val[val.Length - 1] != '\\')
                val += '\\';

            dir_in_msg_initial_backup = val;
        }
        

        public string get_xml()
        {
            // The element names must match those checked in the string constructor, or values will
            // not round-trip.
            string s = "<" + xml_class_name + ">\r\n " +

                            xml_utils.form_child_elem_value("dir_kvit_files_backup", dir_kvit_files_backup) +

                            xml_utils.form_child_elem_value("dir_in_msg_backup", dir_in_msg_backup) +

                            xml_utils.form_child_elem_value("dir_in_msg_initial_backup", dir_in_msg_initial_backup) +

                            xml_utils.form_child_elem_value("dir_out_msg_backup", dir_out_msg_backup) +

                            xml_utils.form_child_elem_value("create_envelope_zip_for_send", create_envelope_zip_for_send.ToString()) +

                            xml_utils.form_child_elem_value("sign_envelope", sign_envelope.ToString()) +

                            xml_utils.form_child_elem_value("xsd_check", xsd_check.ToString()) +

                            xml_utils.form_child_elem_value("check_uniq_header_params_send", check_uniq_header_params_send.ToString()) +

                            xml_utils.form_child_elem_value("deny_send_ed_date_mismatch", deny_send_ed_date_mismatch.ToString()) +

                            xml_utils.form_child_elem_value("max_send_hh", max_send_hh.ToString()) +
                            xml_utils.form_child_elem_value("max_send_min", max_send_min.ToString()) +
                            "</" + xml_class_name + ">\r\n";
            return s;
        }

        public String get_dir_kvit_files_backup
        {
            get { return dir_kvit_files_backup; }
        }

        public String get_dir_out_msg_backup
        {
            get { return dir_out_msg_backup; }
        }

        public String get_dir_in_msg_backup
        {
            get { return dir_in_msg_backup; }
        }


        //***** для вошедших данных
        public String get_dir_in_msg_initial_backup
        {
            get { return dir_in_msg_initial_backup; }
        }
    }
}
