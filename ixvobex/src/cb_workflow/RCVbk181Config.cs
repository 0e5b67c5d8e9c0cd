/*
 * Holds the nine ВБК-181 КО requisite strings (ko_name, ko_bik and the isp_, buh_ and ruk_ fields)
 * and converts them to and from an RCVbk181Config XML element. An instance with every field empty
 * stands for "not configured"; validation accepts that state and otherwise requires every field to
 * be filled.
 */
using System;
using System.IO;
using System.Xml;
using ixvobex;

namespace cb_workflow
{
    /// <summary>
    /// реквизиты КО для ВБК-181
    /// </summary>
    public  class RCVbk181Config
    {
        /// <summary>
        /// Tag name that the XML constructor searches for; get_xml writes the same name literally.
        /// </summary>
        public const string xml_class_name = "RCVbk181Config";

        protected string isp_phone = "";
        protected string isp_fio = "";
        protected string isp_dolzn = "";

        protected string buh_fio = "";
        protected string buh_dolzn = "";

        protected string ruk_fio = "";
        protected string ruk_dolzn = "";

        protected string ko_bik = "";
        protected string ko_name = "";


        public RCVbk181Config(){}
        /// <summary>
        /// контроль заполнения всех полей
        /// </summary>
        /// <param name="err_msg"></param>
        /// <returns></returns>
        public bool check_is_ok(out string err_msg)
        {
            err_msg = "";
            // An entirely empty config passes with no message.
            if (is_empty())
                return true;

            // A partly filled config fails unless all nine fields are non-empty.
            if (isp_dolzn == "" || isp_fio == "" || isp_phone == "" ||
                ruk_dolzn == "" || ruk_fio == "" || buh_dolzn == "" || buh_fio == "" ||
              ko_bik == "" || ko_name == "")
            {
                err_msg = "Не все параметры заданы!";
                return false;
            }

            // Only the length is tested: any nine characters pass, while 12345678 fails.
            if (ko_bik.Length != 9)
            {
                err_msg = "Длина БИК - 9 цифр!";
                return false;
            }
            return true;

        }


        /// <summary>
        /// Parses the first RCVbk181Config element found anywhere in the string; without one, every
        /// field stays empty. Child values are trimmed, unknown child names are ignored and a
        /// repeated name keeps its last value. Malformed XML makes doc.Load throw.
        /// </summary>
        public RCVbk181Config(string _xml_str)
        {
            XmlDocument doc = new XmlDocument();
            StringReader sr = new StringReader(_xml_str);

            doc.Load(sr);
            XmlNode config_node = doc.GetElementsByTagName(xml_class_name)[0];
            if (config_node == null)
                return;

            for (int i = 0; i < config_node.ChildNodes.Count; i++)
            {
                XmlElement child = (XmlElement)config_node.ChildNodes[i];

                if (child.Name == "isp_phone")
                    isp_phone = child.InnerText.Trim();
                if (child.Name == "isp_fio")
                    isp_fio = child.InnerText.Trim();
                if (child.Name == "isp_dolzn")
                    isp_dolzn = child.InnerText.Trim();
                if (child.Name == "ko_bik")
                    ko_bik = child.InnerText.Trim();
                if (child.Name == "ko_name")
                    ko_name = child.InnerText.Trim();
                if (child.Name == "ruk_dolzn")
                    ruk_dolzn = child.InnerText.Trim();
                if (child.Name == "ruk_fio")
                    ruk_fio = child.InnerText.Trim();
                if (child.Name == "buh_fio")
                    buh_fio = child.InnerText.Trim();
                if (child.Name == "buh_dolzn")
                    buh_dolzn = child.InnerText.Trim();
            }


        }

        /// <summary>
        /// Builds the element by string concatenation in a fixed field order; the XML constructor
        /// matches children by name, so the order does not matter when reading.
        /// </summary>
        public string get_xml()
        {
            return
               "<RCVbk181Config>\r\n " +
                xml_utils.form_child_elem_value("isp_phone", isp_phone) +
                xml_utils.form_child_elem_value("isp_fio", isp_fio) +
                xml_utils.form_child_elem_value("isp_dolzn", isp_dolzn) +
                xml_utils.form_child_elem_value("buh_fio", buh_fio) +
                xml_utils.form_child_elem_value("buh_dolzn", buh_dolzn) +
                xml_utils.form_child_elem_value("ruk_fio", ruk_fio) +
                xml_utils.form_child_elem_value("ruk_dolzn", ruk_dolzn) +
                xml_utils.form_child_elem_value("ko_bik", ko_bik) +
                xml_utils.form_child_elem_value("ko_name", ko_name) +
                "</RCVbk181Config>\r\n";
        }



        /// <summary>
        /// Parses get_xml into a scratch document and deep-imports its root into related_doc. The
        /// returned node belongs to related_doc, but the caller still has to insert it.
        /// </summary>
        public XmlNode get_xml_elem(XmlDocument related_doc)
        {
            XmlDocument t0 = new XmlDocument();
            StringReader reader = new StringReader(get_xml());
            t0.Load(reader);

            return related_doc.ImportNode(t0.DocumentElement, true);
        }

        public bool is_empty()
        {
            // save_from_controls_childs uses a true result here to refuse saving until the
            // requisites are filled in.
            if ( ko_name == "" && ko_bik == "" &&
                isp_dolzn == "" && isp_fio == "" && isp_phone == "" &&
                ruk_dolzn == "" && ruk_fio == "" && buh_dolzn == "" &&  buh_fio == "")
                return true;

            return false;
        }

        public string GetKoName()
        {
            return ko_name;
        }
        public string GetKoBik()
        {
            return ko_bik;
        }
        public string rukDolgn()
        {
            return ruk_dolzn;
        }
        public string rukFio()
        {
            return ruk_fio;
        }
        public string buhgDolgn()
        {
            return buh_dolzn;
        }
        public string buhgFio()
        {
            return buh_fio;
        }
        public string ispDolgn()
        {
            return isp_dolzn;
        }
        public string ispFio()
        {
            return isp_fio;
        }
        public string ispPhone()
        {
            return isp_phone;
        }
        /// <summary>
        /// The setters store values as given, without trimming or validation; checking is left to
        /// check_is_ok.
        /// </summary>
        public void set_ko_name(string st)
        {
            ko_name = st;
        }
        public void set_ko_bik(string st)
        {
            ko_bik = st;
        }
        public void set_ruk_dolz(string st)
        {
            ruk_dolzn = st;
        }
        public void set_ruk_fio(string st)
        {
            ruk_fio = st;
        }
        public void set_buh_dolzn(string st)
        {
            buh_dolzn = st;
        }
        public void set_buh_fio(string st)
        {
            buh_fio = st;
        }
        public void set_isp_dolz(string st)
        {
            isp_dolzn = st;
        }
        public void set_isp_fio(string st)
        {
            isp_fio = st;
        }
        public void set_isp_phone(string st)
        {
            isp_phone = st;
        }

    }



}
