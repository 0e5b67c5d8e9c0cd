/*
 * Holds one row of a two-column link table: the table name, two column names and their values. The
 * row can be filled from a database reader or an XML element, inserted with a built SQL statement,
 * and exported back to XML under the same attribute names.
 */
using System;
using System.Xml;
using System.Text.RegularExpressions;
using Npgsql;

namespace ixvobex
{
    class RCm2m
    {
        protected string t_name = "";
        protected string f_key = "", s_key = "";
        protected string f_val = "", s_val = "";


        public RCm2m(string _t_name, string _f_key, string _s_key)
        {
            t_name = _t_name;
            f_key = _f_key;
            s_key = _s_key;

            f_val = "";
            s_val = "";
        }

        /// <summary>
        /// All five attributes must be present; a missing one makes the indexer return null and the
        /// Value access throw.
        /// </summary>
        public RCm2m(XmlNode node_in)
        {
            t_name = node_in.Attributes["t_name"].Value;
            f_key = node_in.Attributes["f_key"].Value;
            f_val = node_in.Attributes["f_val"].Value;
            s_key = node_in.Attributes["s_key"].Value;
            s_val = node_in.Attributes["s_val"].Value;
        }

        /// <summary>
        /// Looks columns up by the stored key names; the reader must already be positioned on a
        /// row.
        /// </summary>
        public void load_from_db(NpgsqlDataReader reader)
        {

            f_val = reader[f_key].ToString();
            s_val = reader[s_key].ToString();


        }
        private static string sql_ident(string name)
        {
            // Allows a letter or underscore start, then letters, digits, _ or $, with one optional
            // dotted part: "public.links" passes, "links;x" throws ArgumentException.
            if (name == null || !Regex.IsMatch(name, @"^[A-Za-z_][A-Za-z0-9_$]*(\.[A-Za-z_][A-Za-z0-9_$]*)?$"))
                throw new ArgumentException("Invalid SQL identifier: " + name);
            return name;
        }

        public void save_to_db(PsDb _db_conn)
        {
            // Values are single-quoted with inner quotes doubled, so it's becomes 'it''s'; null
            // values are written as empty strings.
            string cmd = "INSERT INTO " + sql_ident(t_name) + "(" + sql_ident(f_key) + "," + sql_ident(s_key) + ") VALUES ('" + (f_val ?? "").Replace("'", "''") + "','" + (s_val ?? "").Replace("'", "''") + "')";
            _db_conn.do_command_query(cmd, true, true);
        }
        public XmlElement export_out(XmlDocument doc)
        {
            XmlElement node_out = doc.CreateElement("RCm2m");

            node_out.SetAttribute("t_name", t_name);
            node_out.SetAttribute("f_key", f_key);
            node_out.SetAttribute("s_key", s_key);

            node_out.SetAttribute("f_val", f_val);
            node_out.SetAttribute("s_val", s_val);

            return node_out;
        }
    }

    public class RMessageListOpType
    {
        public bool is_to_replace;

        public RMessageListOpType()
        {
            is_to_replace = false;
        }
    }
}
