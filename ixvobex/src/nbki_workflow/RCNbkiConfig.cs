/*
 * Holds two workflow settings, a status update delay of 40 and a stop-on-critical-exception flag
 * that defaults to true, and converts them to and from an RCNbkiConfig XML element. The string
 * constructor reads them from the first such element in a document. get_xml writes them back out,
 * and get_xml_elem reuses that text to produce a node owned by another document.
 */
using System;
using System.IO;
using System.Xml;

using ixvobex;

namespace nbki_workflow
{
    public class RCNbkiConfig
    {
        public const string xml_class_name = "RCNbkiConfig";

        public RCNbkiConfig()
        {
        }

        public RCNbkiConfig( string _xml_str )
        {
            XmlDocument xmldoc = new XmlDocument();
            StringReader sr = new StringReader( _xml_str );
            xmldoc.Load( sr );

            // The XmlNodeList indexer yields null when no RCNbkiConfig element exists, so the
            // field defaults stay in place.
            XmlNode rencfg_node = xmldoc.GetElementsByTagName( RCNbkiConfig.xml_class_name )[ 0 ];
            if( rencfg_node == null )
                return;

            // Children with other names are ignored. A value that is present but malformed makes
            // Parse throw out of the constructor.
            for( int i = 0; i < rencfg_node.ChildNodes.Count; i++ )
            {
                XmlElement child_ = (XmlElement)rencfg_node.ChildNodes[ i ];

                if( child_.Name == "stop_on_critical_exception" )
                    stop_on_critical_exception = Boolean.Parse( child_.InnerText.Trim() );

                if( child_.Name == "status_update_delay_min" )
                    status_update_delay_min = Int32.Parse( child_.InnerText.Trim() );
            }
        }

        public int status_update_delay_min = 40;
        public bool stop_on_critical_exception = true;

        public string get_xml()
        {
            string retval = "<" + RCNbkiConfig.xml_class_name + ">"
               + "\r\n " + xml_utils.form_child_elem_value( "status_update_delay_min", status_update_delay_min.ToString() )
               + xml_utils.form_child_elem_value( "stop_on_critical_exception", stop_on_critical_exception.ToString() )
               + "</" + RCNbkiConfig.xml_class_name + ">\r\n";
            return retval;
        }

        /// <summary>
        /// Builds the element by parsing get_xml in a scratch document and then deep-importing it,
        /// so it belongs to related_doc; the caller still has to append it.
        /// </summary>
        public XmlNode get_xml_elem( XmlDocument related_doc )
        {
            XmlDocument xmldoc = new XmlDocument();

            StringReader sr = new StringReader( this.get_xml() );
            xmldoc.Load( sr );

            XmlNode node_for_import = related_doc.ImportNode( xmldoc.DocumentElement, true );
            return node_for_import;

        }
    }
}
