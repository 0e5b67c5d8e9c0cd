using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Xml;
using Npgsql;

namespace ixvobex
{
/// <summary>
/// Holds one certificate-backed contact that belongs to a crypto configuration through
/// parent_conf_id. It can be built from a certificate, a database row, an export node, or an id and
/// a name. It round-trips through the XML text that pack_to_xml writes and load_from_xml reads.
/// </summary>
public class RCCryptoContact
    {
        /// <summary>
        /// is_equal_to_other identifies a contact by this value together with the thumbprint. 0
        /// means unset, and load_from_xml rejects a stored id of 0.
        /// </summary>
        protected long id = 0;
        public static string xml_class_name = "RCCryptoContact";
        /// <summary>
        /// Only cache_s_conf fills this. The copy constructor copies the reference, so copies share
        /// one configuration object.
        /// </summary>
        protected RCCryptoConf cached_w_conf = null;
        protected RCCryptoContext.ERCSignCryptoMode sign_mode;
        public RCCryptoConf get_cached_conf
        {
            get { return cached_w_conf; }
        }
        /// <summary>
        /// The s-prefixed fields come from the certificate and are stored base64-encoded in the XML
        /// attributes. name is kept apart, can be changed by set_name, and may differ from sName.
        /// </summary>
        protected string sName = "", sThmbPrint = "", sValidTo = "", sOrg = "", sIssuer = "";
        protected string name = "";
        /// <summary>
        /// Holds the value produced by CRAuthModel.Pwd2Rex32, not the pin as typed. An empty string
        /// means no pin, and pack_to_xml writes a Pin element only when this is non-empty.
        /// </summary>
        protected string s_pin = "";
        /// <summary>
        /// -1 is the value for no configuration. clear_all sets it, and the id-and-name constructor
        /// uses it as its default.
        /// </summary>
        protected long parent_conf_id = -1;//почти nullable field
        
        
        /// <summary>
        /// Copies every field, including the pin in its stored form and the cached configuration
        /// reference.
        /// </summary>
        public RCCryptoContact(RCCryptoContact other)
        {
            sName = other.sName;
            sThmbPrint = other.sThmbPrint;
            sValidTo = other.sValidTo;
            sOrg = other.sOrg;
            sIssuer = other.sIssuer;
            name = other.name;
            s_pin = other.s_pin;
            id = other.id;
            parent_conf_id = other.parent_conf_id;
            cached_w_conf = other.cached_w_conf;
            sign_mode = other.sign_mode;
        }

        /// <summary>
        /// Both the id and the thumbprint must match, so the same certificate under two ids counts
        /// as two different contacts.
        /// </summary>
        public bool is_equal_to_other(RCCryptoContact _other)
        {
            if (id == _other.id && sThmbPrint == _other.sThmbPrint) return true;
            return false;
        }

        /// <summary>
        /// Returns the text between the first occurrence of par_name and the next comma, trimmed,
        /// with one quote stripped at each end. For "CN=\"Test\", O=Org" and "CN=" it returns Test.
        /// If par_name is absent it returns "". If no comma follows, the rest of the string is
        /// returned untrimmed.
        /// </summary>
        protected static string _get_par_x500(string st, string par_name)
        {
            string par_val = "";
            if (st.IndexOf(par_name) > -1)
            {
                par_val = st.Substring(st.IndexOf(par_name) + par_name.Length);
                if (par_val.IndexOf(',') > -1)
                {
                    par_val = par_val.Substring(0, par_val.IndexOf(','));
                    par_val = par_val.Trim();
                    // These early returns stop the quote checks from indexing into an empty
                    // string, as happens with input like "CN=,".
                    if (par_val.Length == 0) return "";
                    if (par_val[0] == '\"') { par_val = par_val.Substring(1); }
                    if (par_val.Length == 0) return "";
                    if (par_val[par_val.Length - 1] == '\"') { par_val = par_val.Substring(0, par_val.Length - 1); }
                    return par_val.Trim();
                }
            }
            return par_val;
        }

        /// <summary>
        /// Reverses the encoding with CRAuthModel.Rex322Pwd. An empty stored pin is returned as ""
        /// without calling it.
        /// </summary>
        public string get_pin_raw()
        {
            if(s_pin != "")
                return CRAuthModel.Rex322Pwd(s_pin);
            return "";
        }
        /// <summary>
        /// Empty input clears the pin instead of encoding it, so get_pin_raw and pack_to_xml both
        /// treat the pin as absent.
        /// </summary>
        public void set_raw_pin(string new_pin)
        {
            if (new_pin == "")
            {
                s_pin = "";
                return;
            }
            s_pin = CRAuthModel.Pwd2Rex32(new_pin);
        }

        public string get_full_name()
        {
            return sName + "(" + sOrg + ")";
        }

        /// <summary>
        /// name is the CN, plus the SN when the SN is not blank: CN=Test and SN=One give "Test
        /// One". sName keeps that combined value. sValidTo uses the current culture's short date
        /// format. The pin and sign_mode keep their defaults.
        /// </summary>
        public RCCryptoContact(long _id, X509Certificate2 x509_cert2, long _parent_conf_id)
        {
            id = _id;
            name = sql_utils.get_clean_str(_get_par_x500(x509_cert2.Subject, "CN="));
            string sn = sql_utils.get_clean_str(_get_par_x500(x509_cert2.Subject, "SN="));
            if (sn.Trim() != "") name += " " + sn;
            sThmbPrint = x509_cert2.Thumbprint;
            sName = name;
            sIssuer = sql_utils.get_clean_str(_get_par_x500(x509_cert2.Issuer, "CN="));
            sOrg = sql_utils.get_clean_str(_get_par_x500(x509_cert2.Subject, "O="));
            sValidTo = x509_cert2.NotAfter.ToShortDateString();
            parent_conf_id = _parent_conf_id;
        }

        public string get_s_org()
        {
            return sOrg;
        }
        public string get_issuer()
        {
            return sIssuer;
        }
        public string get_name()
        {
            return name;
        }
        public long get_id()
        {
            return id;
        }
        public void set_name(string _st)
        {
            name = _st;
        }

        public string get_thumb_print()
        {
            return sThmbPrint;
        }

        public void set_sign_mode(RCCryptoContext.ERCSignCryptoMode new_mode)
        {
            sign_mode = new_mode;
        }
        public RCCryptoContext.ERCSignCryptoMode get_sign_mode()
        {
            return sign_mode;
        }

        /// <summary>
        /// Resets the id, names, thumbprint, expiry, parent, cached configuration and sign mode to
        /// their unset values.
        /// </summary>
        public void clear_all()
        {
            sName = ""; sThmbPrint = ""; sValidTo = "";
            name = "";
            id = 0;
            parent_conf_id = -1;
            cached_w_conf = null;
            sign_mode = RCCryptoContext.ERCSignCryptoMode.RC_SIGN_NONE;
        }
        
        /// <summary>
        /// Looks up the configuration for parent_conf_id in f_data and keeps it for
        /// get_cached_conf. parent_conf_id must be set before this call, otherwise the lookup uses
        /// -1.
        /// </summary>
        public void cache_s_conf(RCfData f_data)
        {
            cached_w_conf = f_data.get_crypto_conf_by_id(parent_conf_id);
        }

        public long get_parent_conf_id()
        {
            return parent_conf_id;
        }

        /// <summary>
        /// Joins the two ids as "parent#id". Configuration 5 and contact 12 give "5#12".
        /// </summary>
        public string get_strcode() { return parent_conf_id.ToString() + "#" + id.ToString(); }

        /// <summary>
        /// wcontact_id is read as int and wconf_id as long, then narrowed to int. load_from_xml
        /// then replaces the id and name read from the columns with those inside xml_val, so in the
        /// end only wconf_id comes from its own column.
        /// </summary>
        public RCCryptoContact(NpgsqlDataReader reader, RCCryptoConf cr_conf)
        {
            id = (int)(reader["wcontact_id"]);
            name = reader["wcontact_name"] as string;

            string xml_val = reader["xml_val"] as string;
            int using_wconf_id = (int)((long)reader["wconf_id"]);

            load_from_xml(xml_val);
            parent_conf_id = using_wconf_id;
            //если загружаю по конфе сразу добавляю к выбранной
            if (cr_conf!=null && cr_conf.get_id() == using_wconf_id)
            {
                // Adds the contact to the given configuration only when that configuration's id
                // matches this row's wconf_id.
                cr_conf.internal_add_contact(this);
            }
        }

        /// <summary>
        /// Inserts without checking for an existing row, unlike save_to_db. The XML is passed as
        /// the bound parameter :param01, and the other values are written into the SQL text.
        /// </summary>
        public void save_to_db_import(PsDb db_conn)
        {
            string xml_val = pack_to_xml();

            db_conn.do_command_query_par("INSERT INTO s_wcontacts(wcontact_id, wcontact_name, xml_val, wconf_id)" +
                                        "VALUES (" + id.ToString() + "," + sql_utils.StrVal(name)
                                        + ",:param01," + parent_conf_id.ToString() + ")", new string[] { xml_val }, true, true);

        }

        /// <summary>
        /// Picks UPDATE or INSERT by counting rows that have this id. It advances
        /// s_wcontacts_state_seq after either branch.
        /// </summary>
        public void save_to_db(PsDb db_conn)
        {
            string xml_val = pack_to_xml();
            bool do_update = false;

            if (db_conn.do_scalar_query("SELECT COUNT(*) as c1 FROM s_wcontacts WHERE wcontact_id = " + id.ToString(), true, true) > 0)
            {
                do_update = true;
            }

            xml_val = pack_to_xml();

            if (do_update)
            {
                db_conn.do_command_query_par("UPDATE s_wcontacts SET wcontact_name =" + sql_utils.StrVal(name)
                                        + ", xml_val = :param01, wconf_id = " + parent_conf_id.ToString()
                                        + " WHERE wcontact_id = " + id.ToString(), new string[] { xml_val }, true, true);
            }
            else
            {
                db_conn.do_command_query_par("INSERT INTO s_wcontacts(wcontact_id, wcontact_name, xml_val, wconf_id)" +
                                        "VALUES (" + id.ToString() + "," + sql_utils.StrVal(name)
                                        + ",:param01," + parent_conf_id.ToString() + ")", new string[] { xml_val }, true, true);
            }

            db_conn.get_seq_and_incr("s_wcontacts_state_seq", true);
        }

        /// <summary>
        /// Yields "name, org " and appends " (до date)" only when an expiry is known. With name A,
        /// org B and expiry X the result is "A, B  (до X)", with two spaces before the bracket.
        /// </summary>
        public string get_alias2()
        {
            string ret_st = name;
            ret_st += ", " + sOrg;
            ret_st += " ";
            if (sValidTo != "")
            {
                ret_st += " (до ";
                ret_st += sValidTo;
                ret_st += ")";
            }
            return ret_st;
        }

        /// <summary>
        /// Writes the "conf:name (до date)" form that parse_alias reads back. Passing full_info as
        /// false leaves out the date part.
        /// </summary>
        public string get_alias(string w_conf_name, bool full_info = true)
        {
            string ret_st = w_conf_name + ":" + name;
            if (!string.IsNullOrEmpty(sValidTo) & full_info)
            {
                ret_st += " (до ";
                ret_st += sValidTo;
                ret_st += ")";
            }
            return ret_st;
        }

        /// <summary>
        /// Walks the alias one character at a time. Every ':' moves the text gathered so far into
        /// conf_name, so the last colon wins. The text after it, up to '(' or the end, becomes
        /// cont_name. "Main:Key1 (до X)" gives conf "Main" and contact "Key1". Without a ':',
        /// conf_name stays "". An empty alias leaves both outputs "".
        /// </summary>
        public static void parse_alias(string alias, out string cont_name, out string conf_name)
        {
            string work_str = "";
            conf_name = "";
            cont_name = "";

            for (int q= 0; q < alias.Length;q++)
            {
                char c = alias[q];
                if (c == ':')
                {
                    conf_name = work_str.Trim();
                    work_str = "";
                }
                else if (c == '(' || q == alias.Length - 1)
                {
                    if (q == alias.Length - 1) work_str += c.ToString();
                    cont_name = work_str.Trim();
                    break;
                }
                else
                {
                    work_str += c.ToString();
                }
            }
        }

        /// <summary>
        /// Expects an RCCryptoContact element whose certificate attributes are base64 and whose id
        /// and name are plain. It throws RexBaseException when the element is missing, or when id
        /// is 0 or the thumbprint or sName is empty after loading. long.Parse throws if the id
        /// attribute is missing.
        /// </summary>
        protected void load_from_xml(string xml_str)
        {
            clear_all();
            XmlDocument xml_doc = new XmlDocument();
            StringReader str_reader = new StringReader(xml_str);
            xml_doc.Load(str_reader);
            XmlNode root_node = xml_doc.GetElementsByTagName("RCCryptoContact")[0];
            if (root_node == null)
            {
                throw new RexBaseException("ошибка загрузки RCCryptoContact", true, false);
            }
            XmlElement root_el = (XmlElement)root_node;
            id = long.Parse(root_el.GetAttribute("id"));
            name = root_el.GetAttribute("name");
            sName = sql_utils.str_from_b64(root_el.GetAttribute("sName"));
            sThmbPrint = sql_utils.str_from_b64(root_el.GetAttribute("sThmbPrint"));
            sValidTo = sql_utils.str_from_b64(root_el.GetAttribute("sValidTo"));
            sIssuer = sql_utils.str_from_b64(root_el.GetAttribute("sIssuer"));
            sOrg = sql_utils.str_from_b64(root_el.GetAttribute("sOrg"));

            for (int q = 0; q < root_node.ChildNodes.Count; q++)
            {
                // pack_to_xml puts line breaks between the child elements. XmlDocument drops such
                // whitespace by default, so this cast sees only elements.
                XmlElement child = (XmlElement)root_node.ChildNodes[q];
                if (child.Name == "Pin")
                {
                    s_pin = sql_utils.str_from_b64(child.InnerText.Trim());
                }
                if (child.Name == "SignMode")
                {
                    // SignMode is stored as the enum's integer value, as pack_to_xml writes it.
                    sign_mode = (RCCryptoContext.ERCSignCryptoMode)int.Parse(child.InnerText.Trim());
                }
            }

            if (id == 0 || sThmbPrint == "" || sName == "")
            {
                throw new RexBaseException("ошибка загрузки RCCryptoContact", true, false);
            }
        }

        /// <summary>
        /// Builds the XML by string concatenation. name is entity-escaped, and the certificate
        /// fields are base64, so they need no escaping. Pin appears only when set, while SignMode
        /// is always written.
        /// </summary>
        protected string pack_to_xml()
        {
            string pin_str = "";
            if (s_pin != "")
            {
                pin_str = "\r\n<Pin>" + sql_utils.str_to_b64(s_pin) + "</Pin>\r\n";
            }
            string mode_str = "\r\n<SignMode>" + ((int)sign_mode).ToString() + "</SignMode>";

            string ret_st = "";
            ret_st += "<RCCryptoContact id=\"" + id.ToString()
                    + "\" name=\"" + System.Security.SecurityElement.Escape(name)
                    + "\" sName=\"" + sql_utils.str_to_b64(sName)
                    + "\" sThmbPrint=\"" + sql_utils.str_to_b64(sThmbPrint)
                    + "\" sIssuer=\"" + sql_utils.str_to_b64(sIssuer)
                    + "\" sOrg=\"" + sql_utils.str_to_b64(sOrg)
                    + "\" sValidTo=\"" + sql_utils.str_to_b64(sValidTo) + "\">";
            ret_st += pin_str;
            ret_st += mode_str;
            ret_st += "</RCCryptoContact>";
            return ret_st;
        }

        /// <summary>
        /// Puts id and wconf_id in attributes. name and the whole pack_to_xml text go into child
        /// elements through sql_utils.SQLStrTob64, which the XmlNode constructor reverses.
        /// </summary>
        public XmlElement export_out(XmlDocument doc)
        {
            string xml_val = pack_to_xml();
            XmlElement el_contact = doc.CreateElement(xml_class_name);
            el_contact.SetAttribute("id", id.ToString());
            el_contact.SetAttribute("wconf_id", parent_conf_id.ToString());

            XmlElement el_child = doc.CreateElement("name");
            el_child.InnerXml = sql_utils.SQLStrTob64(name, true);
            el_contact.AppendChild(el_child);

            el_child = doc.CreateElement("xml_val");
            el_child.InnerXml = sql_utils.SQLStrTob64(xml_val, true);
            el_contact.AppendChild(el_child);

            return el_contact;
        }

        /// <summary>
        /// load_from_xml runs after the loop and resets name from xml_val, so the separate name
        /// child does not survive. id and parent_conf_id are then taken from the node's attributes,
        /// overriding the values in xml_val.
        /// </summary>
        public RCCryptoContact(XmlNode node_in)
        {
            string xml_val = "";
            for (int q = 0; q < node_in.ChildNodes.Count; q++)
            {
                if (node_in.ChildNodes[q].Name == "name")
                {
                    name = sql_utils.SQLb64ToStr(node_in.ChildNodes[q].InnerXml);
                }
                if (node_in.ChildNodes[q].Name == "xml_val")
                {
                    xml_val = sql_utils.SQLb64ToStr(node_in.ChildNodes[q].InnerXml);
                }
            }
            load_from_xml(xml_val);
            id = long.Parse(node_in.Attributes["id"].Value);
            parent_conf_id = long.Parse(node_in.Attributes["wconf_id"].Value);
        }

        /// <summary>
        /// Makes a contact with no certificate data. parent_conf_id defaults to -1.
        /// </summary>
        public RCCryptoContact(int _id, string _name, long _parent_id = -1)
        {
            clear_all();
            id = _id;
            name = _name;
            parent_conf_id = _parent_id;
        }

        public void set_id_and_parent_id(long _id, long _parent_id)
        {
            id = _id;
            parent_conf_id = _parent_id;
        }

        /// <summary>
        /// Fills the columns in this order: name, organisation, issuer, expiry, thumbprint. The
        /// list view's columns must follow the same order.
        /// </summary>
        public ListViewItem create_list_item()
        {
            ListViewItem item = new ListViewItem(name);
            item.SubItems.Add(sOrg);
            item.SubItems.Add(sIssuer);
            item.SubItems.Add(sValidTo);
            item.SubItems.Add(sThmbPrint);
            return item;
        }
    }
}
