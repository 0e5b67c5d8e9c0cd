/*
 * Holds one contact of a VERBA configuration: its id, name, parent configuration id and two full
 * key strings, from which update_fields derives a serie and an internal number. A contact is built
 * from a database row, from an exported XML node, or from the int constructor. The first two run
 * load_from_xml, which calls clear_all and then re-reads id, name and both keys from a packed XML
 * string, so parent_conf_id has to be set after it. pack_to_xml writes that same string back for
 * save_to_db, save_to_db_import and export_out, while parent_conf_id travels separately as the
 * wconf_id column or attribute.
 */
using Npgsql;
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace ixvobex
{
    /// <summary>
    /// Класс Web-а для разбора контактов в среде VERBA OTT
    /// </summary>
    public class RCWerbaContact
    {
        /// <summary>
        /// Element name that export_out gives the exported node; the XmlNode constructor reads that
        /// node's id and wconf_id attributes and its name and xml_val children.
        /// </summary>
        static public string xml_class_name = "RCWerbaContact";
        protected long id;

        /// <summary>
        /// Full encryption and signature key strings. update_fields derives serie_st and
        /// internal_numb_st from whichever one is set, and load_from_xml rejects a contact whose
        /// packed XML leaves either one empty.
        /// </summary>
        protected string en_key_st_full = "";
        protected string sgn_key_st_full = "";

        protected string serie_st = "";
        protected string internal_numb_st = "";

        /// <summary>
        /// Builds a contact without keys; clear_all runs first so every other field starts from its
        /// reset value before id, name and parent are assigned.
        /// </summary>
        public RCWerbaContact( int _id, string _name, long _parent_id = -1 )
        {
            clear_all();

            id = _id;
            name = _name;
            parent_conf_id = _parent_id;
        }
        /// <summary>
        /// Configuration found by cache_w_conf; it stays null until that call and is reset by
        /// clear_all.
        /// </summary>
        protected RCWerbaConf cached_w_conf = null;

        public RCWerbaContact( NpgsqlDataReader reader, RCWerbaConf[] w_confs_list )
        {
            // The id and name read from the row are replaced inside load_from_xml, which clears
            // the object and takes id and name from the packed XML in xml_val.
            id = (int)reader[ "wcontact_id" ];
            name = reader[ "wcontact_name" ] as string;
            string sql_xml_str = reader[ "xml_val" ] as string;

            // The column is read as a long and narrowed to int so it can be compared with get_id()
            // of the configurations below.
            int wconf_id = (int)(long)reader[ "wconf_id" ];

            load_from_xml( sql_xml_str );
            update_fields();
            // Set after load_from_xml because the clear_all call inside it resets parent_conf_id
            // to -1.
            parent_conf_id = wconf_id;

            // The contact is handed to every configuration in the list whose id matches, so it is
            // registered once per match and nowhere when nothing matches.
            for( int j = 0; j < w_confs_list.Length; j++ )
            {
                if( w_confs_list[ j ].get_id() == wconf_id )
                {
                    w_confs_list[ j ].internal_add_contact( this );
                }
            }
        }
        public void update_fields()
        {
            // When both keys are set, the encryption key is handled second, so its serie and
            // number overwrite those from the signature key; when neither is set, the previous
            // values stay.
            if( sgn_key_st_full != "" )
            {
                serie_st = base_utils.verba_extract_serie_from_sgn_key( sgn_key_st_full );
                internal_numb_st = base_utils.verba_extract_abnum_from_sgn_key( sgn_key_st_full );
            }

            if( en_key_st_full != "" )
            {
                serie_st = base_utils.verba_extract_serie_from_en_key( en_key_st_full );
                internal_numb_st = base_utils.verba_extract_abnum_from_en_key( en_key_st_full );
            }
        }


        /// <summary>
        /// Reverses get_alias: text before the first ':' becomes conf_name, and text after it up to
        /// the next ',' or the end becomes cont_name, both trimmed. For example "conf1:Ivan, key"
        /// gives conf_name "conf1" and cont_name "Ivan". An alias without ':' leaves conf_name
        /// empty, an empty alias leaves both empty, and an alias ending in ':' leaves cont_name
        /// empty.
        /// </summary>
        static public void parse_alias( string alias, out string cont_name, out string conf_name )
        {
            string _temp = "";
            conf_name = "";
            cont_name = "";
            for( int j = 0; j < alias.Length; j++ )
            {
                char cur = alias[ j ];

                if( cur == ':' )
                {
                    conf_name = _temp.Trim();
                    _temp = "";
                }
                else
                {
                    // The last character has no separator after it, so it is appended before
                    // cont_name is taken.
                    if( cur == ',' || j == alias.Length - 1 )
                    {
                        if( j == alias.Length - 1 )
                        {
                            _temp += ( cur.ToString() );
                        }

                        cont_name = _temp.Trim();
                        return;
                    }
                    else
                    {
                        _temp += ( cur.ToString() );
                    }
                }
            }
        }

        /// <summary>
        /// Produces "conf:name", followed by ", " and the encryption key when for_crypt is set, or
        /// else by the signature key when for_sign is set; for_crypt wins when both are true.
        /// </summary>
        public string get_alias( string w_conf_name, bool for_crypt, bool for_sign )
        {
            string ret = w_conf_name + ":" + name;
            if( for_crypt )
            {
                ret += ", ";
                ret += en_key_st_full;
            }
            else
            {
                if( for_sign )
                {
                    ret += ", ";
                    ret += sgn_key_st_full;
                }
            }
            return ret;
        }

        /// <summary>
        /// Joins the parent configuration id and the contact id; for example, parent 5 and id 12
        /// give "5#12".
        /// </summary>
        public string get_strcode()
        {
            return parent_conf_id.ToString() + "#" + id.ToString();
        }

        protected string name = "";
        protected long parent_conf_id = -1;

        public string get_name() { return name; }

        public long get_id() { return id; }
        public long get_parent_conf_id() { return parent_conf_id; }

        public string get_enkey_full_st() { return en_key_st_full; }
        public string get_sgnkey_full_st() { return sgn_key_st_full; }

        public void set_enkey( string c_en_key ) { en_key_st_full = c_en_key; }
        public void set_sgnkey( string c_sgn_key ) { sgn_key_st_full = c_sgn_key; }
        public void set_name( string _new_name ) { name = _new_name; }

        /// <summary>
        /// Reads the node written by export_out. The name child is decoded first, but load_from_xml
        /// clears the object and replaces it with the name inside the xml_val payload. The id and
        /// wconf_id attributes are read afterwards so they survive that clearing. A missing xml_val
        /// child leaves an empty string, which XmlDocument.Load rejects, and a missing attribute
        /// makes the Attributes lookup return null.
        /// </summary>
        public RCWerbaContact( System.Xml.XmlNode node_in )
        {
            string inner_xml = "";

            for( int j = 0; j < node_in.ChildNodes.Count; j++ )
            {
                if( node_in.ChildNodes[ j ].Name == "name" )
                {
                    name = sql_utils.SQLb64ToStr( node_in.ChildNodes[ j ].InnerXml );
                }

                if( node_in.ChildNodes[ j ].Name == "xml_val" )
                {
                    inner_xml = sql_utils.SQLb64ToStr( node_in.ChildNodes[ j ].InnerXml );
                }
            }

            load_from_xml( inner_xml );
            update_fields();

            id = long.Parse( node_in.Attributes[ "id" ].Value );
            parent_conf_id = long.Parse( node_in.Attributes[ "wconf_id" ].Value );
        }

        /// <summary>
        /// Both child values are base64 text from sql_utils.SQLStrTob64, which the XmlNode
        /// constructor decodes with SQLb64ToStr. The packed XML carries id, name and the keys, and
        /// the wconf_id attribute adds the parent.
        /// </summary>
        public XmlElement export_out( XmlDocument doc )
        {
            string sql_xml_str_el = pack_to_xml();

            XmlElement _c = doc.CreateElement( xml_class_name );
            _c.SetAttribute( "id", id.ToString() );
            _c.SetAttribute( "wconf_id", parent_conf_id.ToString() );

            XmlElement _c_1 = doc.CreateElement( "name" );
            _c_1.InnerXml = sql_utils.SQLStrTob64( name, true );
            _c.AppendChild( _c_1 );

            _c_1 = doc.CreateElement( "xml_val" );
            _c_1.InnerXml = sql_utils.SQLStrTob64( sql_xml_str_el, true );
            _c.AppendChild( _c_1 );

            return _c;
        }

        /// <summary>
        /// Always issues an INSERT, unlike save_to_db. The packed XML goes through the :param01
        /// parameter, while id, the name (via sql_utils.StrVal) and the parent id are written into
        /// the SQL text.
        /// </summary>
        public void save_to_db_import( PsDb db_conn )
        {
            string sql_xml_str = pack_to_xml();

            var q = "INSERT INTO s_wcontacts(" +
                    "wcontact_id, wcontact_name, xml_val, wconf_id)" +
                    "VALUES (" +
                    id.ToString() + "," +
                    sql_utils.StrVal( name ) + "," +
                    ":param01," +
                    parent_conf_id.ToString() +
                    ")";

            long rows = db_conn.do_command_query_par( q, new string[] { sql_xml_str }, true, true );
        }

        /// <summary>
        /// данная запись сохраняется в БД по ключу через Upsert (не важно, в каком n_state находится данная запись)
        /// </summary>
        /// <param name="db_conn"></param>
        public void save_to_db( PsDb db_conn )
        {
            string sql_xml_str = pack_to_xml();

            bool existed = false;
            // A count above zero for this id selects UPDATE, and zero selects INSERT; both send
            // the packed XML as :param01.
            if( db_conn.do_scalar_query( "SELECT COUNT(*) as c1 FROM s_wcontacts WHERE wcontact_id = " + id.ToString(), true, true ) > 0 )
            {
                existed = true;
            }

            sql_xml_str = pack_to_xml();

            if( existed )
            {
                string q = "UPDATE s_wcontacts SET " +
                            "wcontact_name =" + sql_utils.StrVal( name ) + ", " +
                            "xml_val = :param01, " +
                            "wconf_id = " + parent_conf_id.ToString() + " " +
                            "WHERE wcontact_id = " + id.ToString();
                db_conn.do_command_query_par( q, new string[] { sql_xml_str }, true, true );
            }
            else
            {
                var q = "INSERT INTO s_wcontacts(" +
                "wcontact_id, wcontact_name, xml_val, wconf_id)" +
                "VALUES (" +
                id.ToString() + "," +
                sql_utils.StrVal( name ) + "," +
                ":param01," +
                parent_conf_id.ToString() +
                ")";

                db_conn.do_command_query_par( q, new string[] { sql_xml_str }, true, true );
            }

            // The s_wcontacts_state_seq sequence is advanced after either write.
            db_conn.get_seq_and_incr( "s_wcontacts_state_seq", true );
        }

        /// <summary>
        /// Columns in order are name, internal number, signature key and encryption key; the number
        /// stays empty until update_fields has found a key.
        /// </summary>
        public ListViewItem create_list_item()
        {
            ListViewItem ret = new ListViewItem( name );

            ret.SubItems.Add( internal_numb_st );
            ret.SubItems.Add( sgn_key_st_full );
            ret.SubItems.Add( en_key_st_full );

            return ret;
        }

        /// <summary>
        /// Expects an RCWerbaContact element with id, name, en_key_st_full and sgn_key_st_full
        /// attributes, as pack_to_xml writes them. The object is cleared first, so parent_conf_id
        /// ends at -1 and callers must set it afterwards. A missing element, a zero id or any empty
        /// attribute raises RexBaseException, while a non-numeric id makes long.Parse throw
        /// instead.
        /// </summary>
        protected void load_from_xml( string xml_str )
        {
            clear_all();

            XmlDocument doc = new XmlDocument();
            StringReader sren = new StringReader( xml_str );
            doc.Load( sren );

            XmlNode c_el = doc.GetElementsByTagName( "RCWerbaContact" )[ 0 ];
            if( c_el == null )
            {
                throw new RexBaseException( "ошибка загрузки RCWerbaContact", true, false );
            }

            id = long.Parse( ( c_el as XmlElement ).GetAttribute( "id" ) );
            name = ( c_el as XmlElement ).GetAttribute( "name" );

            en_key_st_full = ( c_el as XmlElement ).GetAttribute( "en_key_st_full" );
            sgn_key_st_full = ( c_el as XmlElement ).GetAttribute( "sgn_key_st_full" );


            if( id == 0 || name == "" || en_key_st_full == "" || sgn_key_st_full == "" )
            {
                throw new RexBaseException( "ошибка загрузки RCWerbaContact", true, false );
            }
        }

        protected string pack_to_xml()
        {
            string ret = "";
            // SecurityElement.Escape turns quotes, ampersands and angle brackets in the name or
            // keys into entities, so load_from_xml can parse the string again; parent_conf_id is
            // not written here.
            ret += "<RCWerbaContact " + "id=\"" + id.ToString() + "\" name=\"" + System.Security.SecurityElement.Escape( name ) +
                "\" en_key_st_full=\"" + System.Security.SecurityElement.Escape( en_key_st_full ) +
                "\" sgn_key_st_full=\"";
            ret += ( System.Security.SecurityElement.Escape( sgn_key_st_full ) );

            ret += ( "\">" );
            ret += ( "</RCWerbaContact>" );

            return ret;
        }
        public void clear_all()
        {
            // Resets every field, including parent_conf_id to -1 and the cached configuration;
            // load_from_xml relies on this to start from a blank object.
            en_key_st_full = "";
            sgn_key_st_full = "";

            name = "";

            id = 0;
            parent_conf_id = -1;

            serie_st = "";
            internal_numb_st = "";

            cached_w_conf = null;
        }

        /// <summary>
        /// надо тыкать при каждом создании сертификата из этого контакта
        /// </summary>
        public void cache_w_conf( RCfData f_data )
        {
            // The lookup uses parent_conf_id, so this call must come after the parent id is set;
            // get_w_conf_ptr returns whatever this call found, or null before it.
            cached_w_conf = f_data.get_wconf_by_id( parent_conf_id );
        }

        public RCWerbaConf get_w_conf_ptr()
        {
            return cached_w_conf;
        }

        /// <summary>
        /// от короткого имени - для того, чтобы не парсить -a ##05##12345678. Заменим на чуть более дружелюбный -a ##05####5678
        /// </summary>
        /// <returns></returns>
        public ushort get_short_numb()
        {
            // short.Parse throws when internal_numb_st is empty, non-numeric or outside the short
            // range, and a negative value wraps when cast; for example, -1 becomes 65535.
            return (ushort)short.Parse( internal_numb_st );
        }

        public string get_short_numb_st()
        {
            return internal_numb_st;
        }
    }

}
