/*
 * Holds one named configuration keyed by a numeric id, with a series string, two paths and an
 * in-memory array of contacts. Its persistent form is an XML string made by save_to_xml and parsed
 * by load_from_xml. save_to_db and save_to_db_import store that string in the xml_val column of
 * s_wconfs, and the reader constructor loads it back. export_out wraps it in an element encoded
 * with sql_utils.SQLStrTob64, and the XmlNode constructor decodes it. The contacts array is not
 * part of that XML; internal_add_contact and internal_del_contact maintain it by swapping in a new
 * array each time.
 */
using System;
using System.Runtime.CompilerServices;
using System.Xml;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using Npgsql;

namespace ixvobex
{
    public class RCWerbaConf
    {
        /// <summary>
        /// Tag name used by export_out for the exported element; load_from_xml and save_to_xml use
        /// the same literal.
        /// </summary>
        public static string xml_class_name = "RCWerbaConf";

        protected long id;
        /// <summary>
        /// Null while no contacts are held; internal_add_contact creates it on the first add.
        /// </summary>
        protected RCWerbaContact[] c_list;

        protected string name = "";
        protected string ser_numb_st = "";
        protected string path_to_secret = "";
        protected string path_to_base = "";

        /// <summary>
        /// Only id and name are set; the series and both paths stay empty until their setters are
        /// called, and c_list stays null.
        /// </summary>
        public RCWerbaConf(int _id, String _name)
        {
            this.id = _id;
            this.name = _name;
        }
        /// <summary>
        /// дата ридер
        /// </summary>
        public RCWerbaConf(NpgsqlDataReader reader)
        {
            c_list = null;
            // Unboxing needs wconf_id to arrive as a 32-bit integer. The id and name read here are
            // then replaced, because load_from_xml clears every field and takes id, name and serie
            // from the XML attributes.
            id = (int)reader["wconf_id"];
            name = reader["wconf_name"] as string;
            String xml_val = reader["xml_val"] as string;
            load_from_xml(xml_val);
        }

        public void clear_all()
        {
            c_list = null;
            id = 0;
            name = "";
            ser_numb_st = "";
            path_to_secret = "";
            path_to_base = "";
        }

        /// <summary>
        /// Builds an array one shorter than the current one and copies every contact whose id
        /// differs, guarding each write by the new length. If a match was skipped, c_ind ends below
        /// the old length and the new array replaces the old one; otherwise the old array is kept.
        /// Example: ids 3, 5, 7 minus 5 give [3, 7] with c_ind 2. Removing 9 instead gives c_ind 3,
        /// so the list stays [3, 5, 7].
        /// </summary>
        public void internal_del_contact(RCWerbaContact w_c)
        {
            if (c_list == null)
            {
                return;
            }
            RCWerbaContact[] tc_list = new RCWerbaContact[c_list.Length - 1];
            int c_ind = 0;
            for (int i = 0; i < c_list.Length; i++)
            {
                if (c_list[i].get_id() != w_c.get_id())
                {
                    if (c_ind < tc_list.Length)
                    {
                        tc_list[c_ind] = c_list[i];
                    }
                    c_ind += 1;
                }
            }
            if (c_ind < c_list.Length)
            {
                c_list = tc_list;
            }
            else
            {
                tc_list = null;
            }
        }

        /// <summary>
        /// Contacts are unique by id: adding one whose id is already present changes nothing, even
        /// if it is a different object. Each add allocates an array one longer and appends at the
        /// end, so earlier order is kept.
        /// </summary>
        public void internal_add_contact(RCWerbaContact w_c)
        {
            if (c_list == null)
            {
                c_list = new RCWerbaContact[1];
                c_list[0] = w_c;
                return;
            }
            Boolean b_double = false;
            for (int i = 0; i < c_list.Length; i++)
            {
                if (c_list[i].get_id() == w_c.get_id())
                {
                    b_double = true;
                }
            }
            if (b_double)
            {
                return;
            }
            RCWerbaContact[] cl_tmp = new RCWerbaContact[c_list.Length + 1];
            for (int i = 0; i < c_list.Length; i++)
            {
                cl_tmp[i] = c_list[i];
            }
            cl_tmp[c_list.Length] = w_c;
            c_list = null;
            c_list = cl_tmp;
        }

        /// <summary>
        /// Linear search that returns the first contact with this id, or null when none matches or
        /// there are no contacts.
        /// </summary>
        public RCWerbaContact get_contact_by_id(int cn)
        {
            if (c_list != null)
            {
                for (int i = 0; i < c_list.Length; i++)
                {
                    if (c_list[i].get_id() == cn)
                    {
                        return c_list[i];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same search by name, using ordinal, case-sensitive string equality.
        /// </summary>
        public RCWerbaContact get_contact_by_name(String cn)
        {
            if (c_list != null)
            {
                for (int i = 0; i < c_list.Length; i++)
                {
                    if (c_list[i].get_name() == cn)
                    {
                        return c_list[i];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// id is parsed from the attribute and name is decoded from the name child. load_from_xml
        /// then clears everything and re-reads id, name and serie from the decoded xml_val, so only
        /// the embedded XML decides them. A missing xml_val child leaves an empty string, and
        /// XmlDocument.Load throws on that.
        /// </summary>
        public RCWerbaConf(XmlNode node_in)
        {
            id = Int64.Parse(node_in.Attributes["id"].Value);
            string str_xml_wconf = "";
            for (int i = 0; i < node_in.ChildNodes.Count; i++)
            {
                if (node_in.ChildNodes[i].Name == "name")
                {
                    name = sql_utils.SQLb64ToStr(node_in.ChildNodes[i].InnerXml);
                }
                if (node_in.ChildNodes[i].Name == "xml_val")
                {
                    str_xml_wconf = sql_utils.SQLb64ToStr(node_in.ChildNodes[i].InnerXml);
                }
            }
            load_from_xml(str_xml_wconf);
        }

        /// <summary>
        /// Mirror of the XmlNode constructor: id goes into an attribute, and the name and the
        /// save_to_xml text are encoded with SQLStrTob64 into child elements.
        /// </summary>
        public XmlElement export_out(XmlDocument doc)
        {
            String sng_conf_data_val = this.save_to_xml();

            XmlElement el = doc.CreateElement(RCWerbaConf.xml_class_name);
            el.SetAttribute("id", id.ToString());

            XmlElement el_name = doc.CreateElement("name");
            el_name.InnerXml = sql_utils.SQLStrTob64(name, true);
            el.AppendChild(el_name);

            el_name = doc.CreateElement("xml_val");
            el_name.InnerXml = sql_utils.SQLStrTob64(sng_conf_data_val, true);
            el.AppendChild(el_name);
            return el;
        }

        /// <summary>
        /// сохраняет запись в БД
        /// </summary>
        public void save_to_db_import(PsDb db_conn)
        {
            // Inserts without first checking for a row with this id, and sets skzi_type to 0. The
            // name is spliced in through sql_utils.StrVal, while the XML is bound as :param01.
            string xml_val = save_to_xml();
            String sql_insert_val = "INSERT INTO s_wconfs(wconf_id, wconf_name, xml_val, skzi_type) VALUES (" + id.ToString() + "," + sql_utils.StrVal(name) + ",:param01," + ((int)(0)).ToString() + ")";
            String[] pars = { xml_val };
            db_conn.do_command_query_par(sql_insert_val, pars, true, true);
        }

        /// <summary>
        /// сохраняет запись в БД
        /// </summary>
        public void save_to_db(PsDb db_conn)
        {
            // Uses UPDATE when the count of rows with this wconf_id is above zero and INSERT
            // otherwise. The UPDATE leaves skzi_type as stored.
            string xml_val = this.save_to_xml();
            Boolean b_exist = false;
            string s_qq_chk = "SELECT COUNT(*) as c1 FROM s_wconfs WHERE wconf_id = "
                        + id.ToString();
            if (db_conn.do_scalar_query(s_qq_chk, true, true) > 0)
            {
                b_exist = true;
            }

            if (b_exist)
            {
                string sql_edit_query = "UPDATE s_wconfs SET wconf_name =" + sql_utils.StrVal(name)
                + ", xml_val = :param01"
                + " WHERE wconf_id = " + id.ToString();
                String[] pars = { xml_val };
                db_conn.do_command_query_par(sql_edit_query, pars, true, true);
            }
            else
            {
                String sql_insert_val = "INSERT INTO s_wconfs(wconf_id, wconf_name, xml_val, skzi_type) VALUES (" + id.ToString() + "," + sql_utils.StrVal(name) + ",:param01," + ((int)(0)).ToString() + ")";
                String[] pars = { xml_val };
                db_conn.do_command_query_par(sql_insert_val, pars, true, true);
            }
            
            // Runs after either branch and passes the s_wcontacts_state_seq sequence name to
            // get_seq_and_incr.
            db_conn.get_seq_and_incr("s_wcontacts_state_seq", true);
        }
        /// <summary>
        /// Attributes are escaped with SecurityElement.Escape and the paths go through
        /// xml_utils.str_to_xml; load_from_xml reads them back with GetAttribute and
        /// xml_utils.xml_to_str.
        /// </summary>
        protected string save_to_xml()
        {
            string xml_res = "";
            xml_res += "<RCWerbaConf id=\"" + id.ToString()
                + "\" name=\"" + System.Security.SecurityElement.Escape(name)
                + "\" serie=\"" + System.Security.SecurityElement.Escape(ser_numb_st) + "\">";
            xml_res += " <path_to_base>" + xml_utils.str_to_xml(path_to_base) + "</path_to_base>";
            xml_res += " <path_to_secret>" + xml_utils.str_to_xml(path_to_secret) + "</path_to_secret>";
            xml_res += "</RCWerbaConf>";
            return xml_res;
        }

        protected void load_from_xml(string _xml)
        {
            // Because the fields are cleared first, a load that throws leaves the object emptied
            // rather than in its previous state.
            clear_all();
            XmlDocument xml_doc_one = new XmlDocument();
            System.IO.StringReader re = new System.IO.StringReader(_xml);
            xml_doc_one.Load(re);
            // A document without this root gives null here and ends in the same RexBaseException
            // as a failed field check.
            XmlNode doc_node_a = xml_doc_one.GetElementsByTagName("RCWerbaConf")[0];
            if (doc_node_a == null)
            {
                throw new RexBaseException("ошибка загрузки RCWerbaConf", true, false);
            }
            id = Int64.Parse((doc_node_a as XmlElement).GetAttribute("id"));
            name = (doc_node_a as XmlElement).GetAttribute("name");
            this.ser_numb_st = (doc_node_a as XmlElement).GetAttribute("serie");

            XmlElement ch_elem = null;
            string xml_child_val = "";
            Boolean b_path_to_base_exist = false;
            Boolean b_path_to_secret_value = false;
            for (int i = 0; i < doc_node_a.ChildNodes.Count; i++)
            {
                ch_elem = doc_node_a.ChildNodes[i] as XmlElement;
                xml_child_val = "";
                // Only the first child of the element is read, and only when it is a Text node,
                // trimmed; an empty element yields an empty path.
                if (ch_elem.HasChildNodes && ch_elem.ChildNodes[0].NodeType == XmlNodeType.Text)
                {
                    xml_child_val = ch_elem.ChildNodes[0].Value.Trim();
                }
                if (ch_elem.Name == "path_to_base")
                {
                    b_path_to_base_exist = true;
                    path_to_base = xml_utils.xml_to_str(xml_child_val);
                }
                if (ch_elem.Name == "path_to_secret")
                {
                    b_path_to_secret_value = true;
                    path_to_secret = xml_utils.xml_to_str(xml_child_val);
                }
            }
            // The load is accepted only when both path elements were present, even if empty, id is
            // non-zero, and name and serie are non-empty. Otherwise it throws after the fields
            // were already overwritten.
            if (!b_path_to_base_exist || (!b_path_to_secret_value)
                || (id == 0) || name == "" || ser_numb_st == "")
            {
                throw new RexBaseException("ошибка загрузки RCWerbaConf", true, false);
            }
        }

        public String get_ser_number_st()
        {
            return ser_numb_st;
        }
        public void set_ser_name(String s_ser_numb)
        {
            ser_numb_st = s_ser_numb;
        }

        public void set_path_2_base(String s_path_2_base)
        {
            path_to_base = s_path_2_base;
        }

        public void set_path_2_secret(String s_path_2_secret)
        {
            path_to_secret = s_path_2_secret;
        }

        public String get_path_2_base()
        {
            return path_to_base;
        }
        public String get_path_2_secret()
        {
            return path_to_secret;
        }

        public string get_name()
        {
            return name;
        }
        public void set_name(string _name)
        {
            name = _name;
        }
        public long get_id()
        {
            return id;
        }

        /// <summary>
        /// Unless append_list is true the list is cleared first. Then one alias per contact is
        /// added in array order, built by get_alias with this configuration's name and the flags
        /// false, true.
        /// </summary>
        public void get_contats_for_sng_cmblist(List<string> lst, bool append_list)
        {
            if (!append_list)
            {
                lst.Clear();
            }
            if (c_list != null)
            {
                for (int i = 0; i < c_list.Length; i++)
                {
                    lst.Add(c_list[i].get_alias(this.name, false, true));
                }
            }
        }

        /// <summary>
        /// Same as the method above, but passes the get_alias flags as true, false.
        /// </summary>
        public void get_contats_for_crypt_cmblist(List<string> lst, bool append_list)
        {
            if (!append_list)
            {
                lst.Clear();
            }
            if (c_list != null)
            {
                for (int i = 0; i < c_list.Length; i++)
                {
                    lst.Add(c_list[i].get_alias(this.name, true, false));
                }
            }
        }

        /// <summary>
        /// Returns a new array holding the same contact objects. Callers can reorder or drop
        /// entries without touching c_list, but changes made to a contact itself are shared.
        /// Returns 0 and an empty array when c_list is null.
        /// </summary>
        public int get_contacts_list(out RCWerbaContact[] clist)
        {
            if (c_list == null)
            {
                clist = new RCWerbaContact[0];
                return 0;
            }
            clist = new RCWerbaContact[c_list.Length];
            for (int i = 0; i < clist.Length; i++)
            {
                clist[i] = c_list[i];
            }
            return c_list.Length;
        }
        #region Функции работы со списком контактов

        /// <summary>
        /// The row's columns are the name, the series string and the fixed label ВЕРБА.
        /// </summary>
        public ListViewItem create_list_item()
        {
            ListViewItem itm_ret = new ListViewItem(this.name);
            itm_ret.SubItems.Add(this.ser_numb_st);
            itm_ret.SubItems.Add("ВЕРБА");
            return itm_ret;
        }
        #endregion
    }
}
