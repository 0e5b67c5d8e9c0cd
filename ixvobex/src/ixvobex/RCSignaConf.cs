/*
 * Holds one named signing configuration: its id and name, the key store, LDAP and profile
 * settings, a flag set, key data and an in-memory contact list. It can be built from a database
 * row, from an exported XML node or by copying another instance. Every persistence path goes
 * through save_to_xml and load_from_xml, which use the same inner XML text. export_out wraps that
 * text in base64 for transfer, and save_to_db writes it as the xml_val column. The == and !=
 * operators compare only the four init strings.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;


using System.IO;
using System.Xml;


namespace ixvobex
{
    /// <summary>
    /// The contact list lives only in memory: save_to_xml does not write it and load_from_xml
    /// clears it, so contacts must be added again after every load.
    /// </summary>
    public class RCSignaConf
    {
        /// <summary>
        /// Values start at 1, so the default value 0 of this enum matches no member.
        /// </summary>
        public enum SIGNA_INIT_TYPE { SIGNA_INIT_NULL = 1, SIGNA_INIT_BY_3PAR, SIGNA_INIT_BY_PROFILE }

        /// <summary>
        /// The root element name used both by export_out and by the lookup in load_from_xml, so
        /// changing it breaks reading of XML already stored.
        /// </summary>
        public static string xml_class_name = "RCSignaConf";


        protected long id;
        protected string name = "";

        protected string l_store;
        protected string p_store;
        protected string ldap;

        protected string prof_name;





        protected bool silent_load;



        protected RCSignaFlags flags = new RCSignaFlags();

        /// <summary>
        /// Null means no contacts; the add and delete methods keep this array at its exact size
        /// rather than leaving spare slots.
        /// </summary>
        protected RCSignaContact[] c_list;

        protected RCSignKeysData keys_data = new RCSignKeysData();


        /// <summary>
        /// Copies the scalar settings and makes new copies of the flags and key data through their
        /// copy constructors. A null string field on the source leaves the target's field null as
        /// well. The contact list and local_operation are not copied, so the new instance starts
        /// with no contacts and with local_operation true.
        /// </summary>
        public RCSignaConf(RCSignaConf _other)
        {
            id = _other.id;
            name = _other.name;

            if (_other.ldap != null) ldap = _other.ldap;
            if (_other.l_store != null) l_store = _other.l_store;
            if (_other.p_store != null) p_store = _other.p_store;
            if (_other.prof_name != null) prof_name = _other.prof_name;

            silent_load = _other.silent_load;

            flags = new RCSignaFlags(_other.flags);
            keys_data = new RCSignKeysData(_other.keys_data);


            use_2023_algs = _other.use_2023_algs;
        }


        public RCSignaConf(long _id, string _name)
        {


            id = _id;
            name = _name;

        }


        /// <summary>
        /// The wconf_id column is cast to int, so a column of any other type throws. load_from_xml
        /// then replaces the column values with the id and name attributes stored in the XML.
        /// </summary>
        public RCSignaConf(Npgsql.NpgsqlDataReader reader)
        {


            id = (int)reader["wconf_id"];

            name = reader["wconf_name"] as string;

            string v_xml = reader["xml_val"] as string;

            load_from_xml(v_xml);


        }


        /// <summary>
        /// This field is not part of the XML, the database row or the equality operators.
        /// </summary>
        public bool local_operation = true;


        /// <summary>
        /// Stored in XML as the kuznec element. clear_all sets it back to true, and the copy
        /// constructor copies it.
        /// </summary>
        bool use_2023_algs = true;
        public bool is_use_2023_algs()
        {
            return use_2023_algs;
        }

        public void set_use_2023_alg(bool _val)
        {
            use_2023_algs = _val;
        }

        /// <summary>
        /// Returns the live instance, so callers that change flags through it change this
        /// configuration directly, unlike get_keys_data.
        /// </summary>
        public RCSignaFlags get_flags_ptr()
        {
            return flags;
        }


        /// <summary>
        /// Returns a new copy, so changes made by the caller do not reach the stored key data until
        /// set_keys_data is called.
        /// </summary>
        public RCSignKeysData get_keys_data()
        {

            return new RCSignKeysData(keys_data);

        }







        /// <summary>
        /// The row has three columns: the name, an empty second column and a fixed type label.
        /// </summary>
        public ListViewItem create_list_item()
        {

            ListViewItem tmp_it = new ListViewItem(name);
            tmp_it.SubItems.Add("");
            tmp_it.SubItems.Add("СИГНАТУРА");

            return tmp_it;
        }


        /// <summary>
        /// Copies the array but not the contact objects, so callers can change the returned array
        /// freely, while changes to a contact affect the stored one. The return value is the
        /// element count, which is 0 when the list is null.
        /// </summary>
        public int get_contacts_list(out RCSignaContact [] clist)
        {

            if (c_list == null)
            {
                clist = new RCSignaContact[0];
                return 0;
            }

            clist = new RCSignaContact[c_list.Length];

            for (int i = 0; i < clist.Length; i++) clist[i] = c_list[i];

            return c_list.Length;
        }

        public bool get_silent_load_flag() { return silent_load; }

        public void set_silent_load_flag(bool _val) { silent_load = _val; }

        /// <summary>
        /// Returns the first contact with a matching id, or null if none matches. Lookups are
        /// linear over the array.
        /// </summary>
        public RCSignaContact get_contact_by_id(int cn)
        {

            if (c_list != null)
            {
                for (int i = 0; i < c_list.Length; i++)
                {
                    if (c_list[i].get_id() == cn) return c_list[i];
                }
            }
            return null;
        }

        public RCSignaContact get_contact_by_name(string cn)
        {

            if (c_list != null)
            {
                for (int i = 0; i < c_list.Length; i++)
                {
                    if (c_list[i].get_name() == cn) return c_list[i];
                }
            }
            return null;
        }



        /// <summary>
        /// Each entry comes from get_alias, which is passed this configuration's name. When
        /// append_list is false, the list is cleared first.
        /// </summary>
        public void get_contats_for_cmblist(List<string> lst, bool append_list)
        {

            if (!append_list) lst.Clear();

            if (c_list != null)
            {
                for (int i = 0; i < c_list.Length; i++) lst.Add(c_list[i].get_alias(name));
            }

        }



        /// <summary>
        /// The out value always receives the raw bits, even when the flags are inactive. The return
        /// value tells the caller whether to apply them, and it is false with 0 only when flags is
        /// null.
        /// </summary>
        public bool use_custom_init_flags(ref uint _flags_val)
        {

            _flags_val = 0;

            if (flags == null) return false;


            _flags_val = flags.get_flags_val;
            return flags.get_is_active;


        }


        /// <summary>
        /// Stores a copy, so later changes to _kd do not affect this configuration.
        /// </summary>
        public void set_keys_data(RCSignKeysData _kd)
        {

            keys_data = new RCSignKeysData(_kd);

        }



        /// <summary>
        /// The element carries the id attribute plus name and xml_val children whose text is
        /// converted through sql_utils.SQLStrTob64. The XmlNode constructor reverses this with
        /// SQLb64ToStr.
        /// </summary>
        public XmlElement export_out(XmlDocument doc)
        {

            string c_data = save_to_xml();

            XmlElement node_out = doc.CreateElement(xml_class_name);
            node_out.SetAttribute("id", id.ToString());


            XmlElement tmp = null;


            tmp = doc.CreateElement("name");
            tmp.InnerXml = sql_utils.SQLStrTob64(name);
            node_out.AppendChild(tmp);


            tmp = doc.CreateElement("xml_val");
            tmp.InnerXml = sql_utils.SQLStrTob64(c_data);
            node_out.AppendChild(tmp);





            return node_out;

        }




        /// <summary>
        /// The id attribute is read first, but load_from_xml calls clear_all and then takes id and
        /// name from the embedded XML, so those values win. Unknown child elements are skipped.
        /// </summary>
        public RCSignaConf(XmlNode node_in)
        {

            id = Int64.Parse(node_in.Attributes["id"].Value);


            string xml_b64 = "";


            for (int i = 0; i < node_in.ChildNodes.Count; i++)
            {

                if (node_in.ChildNodes[i].Name == "name") name = sql_utils.SQLb64ToStr(node_in.ChildNodes[i].InnerXml);


                if (node_in.ChildNodes[i].Name == "xml_val") xml_b64 = sql_utils.SQLb64ToStr(node_in.ChildNodes[i].InnerXml);


            }



            load_from_xml(xml_b64);


        }






        /// <summary>
        /// Performs an upsert by hand. A COUNT on wconf_id decides between UPDATE and INSERT, and
        /// the XML text is passed as the :param01 parameter. The sequence call runs after either
        /// branch.
        /// </summary>
        public void save_to_db(PsDb db_conn)
        {

            string txt_qr = save_to_xml();


            bool v_exists = false;

            if (db_conn.do_scalar_query("SELECT COUNT(*) as c1 FROM s_wconfs WHERE wconf_id = " + id.ToString(), true) > 0) v_exists = true;



            if (v_exists)
            {
                db_conn.do_command_query_par("UPDATE s_wconfs SET wconf_name =" + sql_utils.StrVal(name) + ", xml_val = :param01, skzi_type = " + 1.ToString() + " WHERE wconf_id = " + id.ToString(), new string[1] { txt_qr });
            }
            else
            {
                db_conn.do_command_query_par("INSERT INTO s_wconfs(wconf_id, wconf_name, xml_val, skzi_type) " +
                    "VALUES (" + id.ToString() + "," + sql_utils.StrVal(name) + ",:param01," + 1.ToString() + ")", new string[1] { txt_qr });
            }


            db_conn.get_seq_and_incr("s_wcontacts_state_seq", true);
        }





        /// <summary>
        /// Always inserts, with no existence check and no sequence call. It is meant for rows that
        /// are not already in the table.
        /// </summary>
        public void save_to_db_import(PsDb db_conn)
        {

            string txt_qr = save_to_xml();



            db_conn.do_command_query_par("INSERT INTO s_wconfs(wconf_id, wconf_name, xml_val, skzi_type) " +
                    "VALUES (" + id.ToString() + "," + sql_utils.StrVal(name) + ",:param01," + 1.ToString() + ")", new string[1] { txt_qr });



        }




        /// <summary>
        /// The name is XML-escaped into an attribute. The string settings are base64-encoded
        /// through sql_utils, and booleans are written by bool.ToString as True or False. Flags and
        /// key data are embedded as nested XML from their own get_xml. The contact list is not
        /// written.
        /// </summary>
        protected string save_to_xml()
        {
            string s = "";

            s = s + "<RCSignaConf id=\"" + id.ToString() + "\" name=\"" + System.Security.SecurityElement.Escape(name) + "\">";


            s = s + " <ldap>" + sql_utils.str_to_b64(ldap) + "</ldap>";
            s = s + " <l_store>" + sql_utils.str_to_b64(l_store) + "</l_store>";
            s = s + " <p_store>" + sql_utils.str_to_b64(p_store) + "</p_store>";

            s = s + " <prof_name>" + sql_utils.str_to_b64(prof_name) + "</prof_name>";



            s = s + " <silent_load>" + silent_load.ToString() + "</silent_load>";
            s = s + " <kuznec>" + use_2023_algs.ToString() + "</kuznec>";



            s = s + " <flags>" + flags.get_xml() + "</flags>";


            s = s + " <keys_data>" + keys_data.get_xml() + "</keys_data>";








            s = s + "</RCSignaConf>";


            return s;
        }



        /// <summary>
        /// clear_all runs first, so settings missing from the XML keep their cleared defaults. The
        /// root is the first element with the class name anywhere in the document, and an exception
        /// is thrown if none exists.
        /// </summary>
        protected void load_from_xml(string _xml)
        {

            clear_all();


            XmlDocument docx;
            StringReader sr;

            docx = new XmlDocument();
            sr = new StringReader(_xml);
            docx.Load(sr);

            XmlNode root = docx.GetElementsByTagName(xml_class_name)[0];
            if (root == null) throw new RexBaseException("ошибка загрузки RCSignaConf");

            id = Int64.Parse(((XmlElement)root).GetAttribute("id"));
            name = ((XmlElement)root).GetAttribute("name");

            XmlElement elm = null;
            string s_val;




            for (int i = 0; i < root.ChildNodes.Count; i++)
            {
                // Each child is cast to XmlElement, so the root may contain only elements.
                // Whitespace is dropped by the default XmlDocument load.
                elm = (XmlElement)root.ChildNodes[i];
                s_val = "";
                // s_val is the trimmed first text child, or empty for an element with no text. The
                // flags and keys_data elements are read through InnerXml instead.
                if (elm.HasChildNodes && elm.ChildNodes[0].NodeType == XmlNodeType.Text) s_val = elm.ChildNodes[0].Value.Trim();

                if (elm.Name == "ldap")
                {
                    ldap = sql_utils.str_from_b64(s_val);
                }

                if (elm.Name == "l_store")
                {
                    l_store = sql_utils.str_from_b64(s_val);
                }

                if (elm.Name == "p_store")
                {
                    p_store = sql_utils.str_from_b64(s_val);
                }

                if (elm.Name == "prof_name")
                {
                    prof_name = sql_utils.str_from_b64(s_val);
                }




                if (elm.Name == "silent_load")
                {
                    // The comparison ignores case, so the True written by save_to_xml reads back
                    // as true. Any other text, including empty, gives false.
                    if (s_val.ToLower() == "true") silent_load = true;
                    else silent_load = false;
                }

                if (elm.Name == "kuznec")
                {
                    if (s_val.ToLower() == "true") use_2023_algs = true;
                    else use_2023_algs = false;
                }



                if (elm.Name == "flags")
                {
                    flags = new RCSignaFlags(elm.InnerXml);
                }

                if (elm.Name == "keys_data")
                {
                    keys_data = new RCSignKeysData(elm.InnerXml);
                }

            }





        }

        /// <summary>
        /// Resets the identity, the init strings, the contact list and both booleans. flags and
        /// keys_data are left as they are.
        /// </summary>
        public void clear_all()
        {


            c_list = null;


            id = 0;
            name = "";

            l_store = "";
            p_store = "";
            ldap = "";


            prof_name = "";



            silent_load = false;
            use_2023_algs = true;


        }




        /// <summary>
        /// Matches by id. If no contact matches, j ends equal to the old length and the list is
        /// left unchanged. If several share the id, all are skipped, and the list is replaced only
        /// when exactly one was removed.
        /// </summary>
        public void internal_del_contact(RCSignaContact w_c)
        {


            if (c_list == null) return;


            RCSignaContact[] tmp_lst = new RCSignaContact[c_list.Length - 1];


            int j = 0;


            for (int i = 0; i < c_list.Length; i++)
            {

                if (c_list[i].get_id() == w_c.get_id()) continue;


                // This guard stops writes past the shorter array when no id matches and every
                // element is kept.
                if (j < tmp_lst.Length) tmp_lst[j] = c_list[i];
                j++;
            }


            if (j < c_list.Length)
            {
                c_list = tmp_lst;
            }
            else
            {
                tmp_lst = null;
            }

        }



        /// <summary>
        /// Replaces the first contact with the same id. A contact whose id is absent is not added.
        /// </summary>
        public void internal_update_contact(RCSignaContact s_c)
        {
            if (c_list == null) return;

            for (int i = 0; i < c_list.Length; i++)
            {

                if (c_list[i].get_id() == s_c.get_id())
                {
                    c_list[i] = s_c;
                    break;
                }


            }


        }


        /// <summary>
        /// Ignores a contact whose id is already present, which keeps ids unique. Otherwise it
        /// copies the array into one slot larger and puts the new contact last.
        /// </summary>
        public void internal_add_contact(RCSignaContact w_c)
        {



            if (c_list == null)
            {
                c_list = new RCSignaContact[1];
                c_list[0] = w_c;
                return;
            }


            bool v_fnd = false;

            for (int i = 0; i < c_list.Length; i++)
            {

                if (c_list[i].get_id() == w_c.get_id()) v_fnd = true;

            }




            if (v_fnd) return;


            RCSignaContact[] tmp_lst;

            tmp_lst = new RCSignaContact[c_list.Length + 1];


            for (int i = 0; i < c_list.Length; i++)
            {
                tmp_lst[i] = c_list[i];
            }
            tmp_lst[c_list.Length] = w_c;


            c_list = null;
            c_list = tmp_lst;



        }








        public string get_l_store() { return l_store; }
        public string get_p_store() { return p_store; }
        public string get_ldap() { return ldap; }
        public string get_profile() { return prof_name; }


        public string get_name() { return name; }
        public long get_id() { return id; }




        /// <summary>
        /// Clearing the profile name makes get_init_type report SIGNA_INIT_BY_3PAR, as long as both
        /// store strings are non-empty.
        /// </summary>
        public void set_init_3p(string psp, string lsp, string sldap)
        {

            prof_name = "";

            p_store = psp;
            l_store = lsp;
            ldap = sldap;

        }

        /// <summary>
        /// With all four strings empty, get_init_type reports SIGNA_INIT_NULL.
        /// </summary>
        public void set_default_system_init()
        {

            prof_name = "";

            p_store = "";
            l_store = "";
            ldap = "";

        }

        /// <summary>
        /// A non-empty profile name makes get_init_type report SIGNA_INIT_BY_PROFILE.
        /// </summary>
        public void set_init_prof(string _prof_name)
        {

            prof_name = _prof_name;

            p_store = "";
            l_store = "";
            ldap = "";

        }






        public void set_name(string _st) { name = _st; }







        /// <summary>
        /// The profile takes priority over the stores, and ldap plays no part. Example: with an
        /// empty profile, l_store "a" and p_store "", the result is SIGNA_INIT_NULL, because both
        /// stores are needed for SIGNA_INIT_BY_3PAR.
        /// </summary>
        public SIGNA_INIT_TYPE get_init_type()
        {

            if (!string.IsNullOrEmpty(prof_name)) return SIGNA_INIT_TYPE.SIGNA_INIT_BY_PROFILE;

            if (!string.IsNullOrEmpty(l_store) && !string.IsNullOrEmpty(p_store)) return SIGNA_INIT_TYPE.SIGNA_INIT_BY_3PAR;


            return SIGNA_INIT_TYPE.SIGNA_INIT_NULL;
        }






        /// <summary>
        /// Two null references are not unequal, and one null is. Otherwise only ldap, l_store,
        /// p_store and prof_name are compared, with null treated as empty. Two configurations that
        /// differ only in id, name, flags or key data are therefore not unequal.
        /// </summary>
        public static bool operator !=(RCSignaConf c1, RCSignaConf c2)
        {

            object obj1 = c1;
            object obj2 = c2;

            if (obj1 == null || obj2 == null)
            {

                if (obj1 == null && obj2 != null) return true;

                if (obj2 == null && obj1 != null) return true;


                return false;
            }




            string s_ldap1 = "";
            string s_ldap2 = "";

            string ps_store1 = "";
            string ps_store2 = "";

            string l_store1 = "";
            string l_store2 = "";

            string prof1 = "";
            string prof2 = "";


            // Mapping null to empty makes a null field and an empty field count as equal.
            if (!string.IsNullOrEmpty(c1.ldap)) s_ldap1 = c1.ldap;
            if (!string.IsNullOrEmpty(c2.ldap)) s_ldap2 = c2.ldap;


            if (!string.IsNullOrEmpty(c1.l_store)) ps_store1 = c1.l_store;
            if (!string.IsNullOrEmpty(c2.l_store)) ps_store2 = c2.l_store;


            if (!string.IsNullOrEmpty(c1.p_store)) l_store1 = c1.p_store;
            if (!string.IsNullOrEmpty(c2.p_store)) l_store2 = c2.p_store;


            if (!string.IsNullOrEmpty(c1.prof_name)) prof1 = c1.prof_name;
            if (!string.IsNullOrEmpty(c2.prof_name)) prof2 = c2.prof_name;




            if (s_ldap1 != s_ldap2) return true;

            if (ps_store1 != ps_store2) return true;

            if (l_store1 != l_store2) return true;

            if (prof1 != prof2) return true;




            return false;
        }



        /// <summary>
        /// This is the exact negation of !=. It compares the same four strings with the same
        /// null-to-empty mapping and handles null references the same way.
        /// </summary>
        public static bool operator ==(RCSignaConf c1, RCSignaConf c2)
        {

            object obj1 = c1;
            object obj2 = c2;

            if (obj1 == null || obj2 == null)
            {

                if (obj1 == null && obj2 != null) return false;

                if (obj2 == null && obj1 != null) return false;

                return true;
            }


            string s_ldap1 = "";
            string s_ldap2 = "";

            string ps_store1 = "";
            string ps_store2 = "";

            string l_store1 = "";
            string l_store2 = "";


            string prof1 = "";
            string prof2 = "";


            if (!string.IsNullOrEmpty(c1.ldap)) s_ldap1 = c1.ldap;
            if (!string.IsNullOrEmpty(c2.ldap)) s_ldap2 = c2.ldap;


            if (!string.IsNullOrEmpty(c1.l_store)) ps_store1 = c1.l_store;
            if (!string.IsNullOrEmpty(c2.l_store)) ps_store2 = c2.l_store;


            if (!string.IsNullOrEmpty(c1.p_store)) l_store1 = c1.p_store;
            if (!string.IsNullOrEmpty(c2.p_store)) l_store2 = c2.p_store;


            if (!string.IsNullOrEmpty(c1.prof_name)) prof1 = c1.prof_name;
            if (!string.IsNullOrEmpty(c2.prof_name)) prof2 = c2.prof_name;

            if (s_ldap1 != s_ldap2) return false;

            if (ps_store1 != ps_store2) return false;

            if (l_store1 != l_store2) return false;

            if (prof1 != prof2) return false;




            return true;
        }


    }
}
