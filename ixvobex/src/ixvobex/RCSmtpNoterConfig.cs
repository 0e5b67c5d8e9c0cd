/*
 * Holds the settings of an SMTP notifier and converts them to and from a small XML text under a
 * RCSmtpNoterConfig root. The string constructor reads child elements by name and get_xml writes
 * them back, so a get_xml result fed to the constructor restores every field except time_out_ms,
 * which neither side handles.
 */
using System;
using System.Xml;

using Npgsql;


namespace ixvobex
{
    public class RCSmtpNoterConfig {

        public string smtp_host = "";
        /// <summary>
        /// Defaults stay in place when the XML omits the matching element.
        /// </summary>
        public int smtp_port = 25;
        public string user_name_login = "";
        public string user_name_pwd = "";
        public string user_from = "";
        public string user_to = "";

        public bool noter_on;
        public bool enable_ssl;
        public int time_out_ms = 20000;

        public RCSmtpNoterConfig() {
            noter_on = false;
        }

        /// <summary>
        /// Copies every field one by one, so a later change of a field on either object does not
        /// change the other.
        /// </summary>
        public RCSmtpNoterConfig(RCSmtpNoterConfig other)
        {
            this.smtp_host = other.smtp_host;
            this.smtp_port = other.smtp_port;
            this.user_name_login = other.user_name_login;
            this.user_name_pwd = other.user_name_pwd;
            this.user_from = other.user_from;
            this.user_to = other.user_to;
            this.noter_on = other.noter_on;
            this.enable_ssl = other.enable_ssl;
            this.time_out_ms = other.time_out_ms;

        }
        public RCSmtpNoterConfig ( string _xml_str ) {

            user_name_login = "";
            user_name_pwd = "";
            enable_ssl = false;

            System.Xml.XmlDocument xdoc = new System.Xml.XmlDocument();
            // With no resolver, loading does not fetch external DTDs or entities.
            xdoc.XmlResolver = null;
            System.IO.StringReader aReader = new System.IO.StringReader( _xml_str );
            xdoc.Load( aReader );
            // Indexing an empty XmlNodeList yields null, so a document without this element leaves
            // all defaults.
            System.Xml.XmlNode node = xdoc.GetElementsByTagName("RCSmtpNoterConfig")[0];

            if ( node == null )
                return;

            System.Xml.XmlElement el = null ;
            // Each child is matched by name; unknown names are ignored and a repeated name keeps
            // its last value. int.Parse and bool.Parse throw on text they cannot read.
            for ( int i1 = 0; i1 < node.ChildNodes.Count; i1++ ) {
                el = ( System.Xml.XmlElement ) ( node.ChildNodes [ i1 ] );
                if ( el.Name == "smtp_port" )
                    smtp_port = int.Parse(el.InnerText.Trim());
                if ( el.Name == "smtp_host" )
                    smtp_host = el.InnerText;
                if ( el.Name == "user_name_login" )
                    user_name_login = el.InnerText;
                if ( el.Name == "user_name_pwd" )
                    user_name_pwd = el.InnerText;
                if ( el.Name == "user_from" )
                    user_from = el.InnerText;
                if ( el.Name == "user_to" )
                    user_to = el.InnerText;
                if ( el.Name == "enable_ssl" )
                    enable_ssl = bool.Parse ( el.InnerText.Trim());
                // Only the exact text true or TRUE, untrimmed, turns the notifier on; anything
                // else, including True, leaves it off.
                if ( el.Name == "noter_on" )
                    noter_on = el.InnerText == "true" || el.InnerText == "TRUE";
            }

        }
        /// <summary>
        /// Always returns 2; nothing here states its unit.
        /// </summary>
        public int get_pif_status_upd_time() {
            return 2;
        }
        public string get_xml() {
            string str_conf = "<RCSmtpNoterConfig>";

            str_conf += "\r\n<smtp_host>";
            str_conf += xml_utils.str_to_xml ( this.smtp_host );
            str_conf += "</smtp_host>";

            // A blank login or password is left out entirely; reading such XML keeps the field
            // empty.
            if ( user_name_login.Trim() != "") {
                str_conf += "\r\n<user_name_login>";
                str_conf += xml_utils.str_to_xml(this.user_name_login);
                str_conf += "</user_name_login>";
            }

            if ( user_name_pwd.Trim() != "" ) {
                str_conf += "\r\n<user_name_pwd>";
                str_conf += xml_utils.str_to_xml(this.user_name_pwd);
                str_conf += "</user_name_pwd>";
            }

            str_conf += "\r\n<user_from>";
            str_conf += xml_utils.str_to_xml(this.user_from);
            str_conf += "</user_from>";

            str_conf += "\r\n<user_to>";
            str_conf += xml_utils.str_to_xml(this.user_to);
            str_conf += "</user_to>";

            str_conf += "\r\n<smtp_port>";
            str_conf += this.smtp_port.ToString();
            str_conf += "</smtp_port>";

            str_conf += "\r\n<enable_ssl>";
            // bool.ToString writes True or False, which bool.Parse reads back regardless of case.
            str_conf += this.enable_ssl.ToString();
            str_conf += "</enable_ssl>";

            str_conf += "\r\n<noter_on>";
            // Written in lower case so the strict noter_on check in the constructor accepts it.
            if ( this.noter_on )
                str_conf += "true";
            else
                str_conf += "false";
            str_conf += "</noter_on>";

            str_conf += "\r\n</RCSmtpNoterConfig>";
            return str_conf;
        }

    }
}
