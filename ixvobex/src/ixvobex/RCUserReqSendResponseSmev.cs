/*
 * Carries four strings for a 440-volume SMEV response task, an archive file name, an error
 * message, zapr_id and client_id, and converts them to and from XML. create_copy routes the 6952
 * and 403 send-response types here. Each field starts as an empty string, and a missing XML
 * element leaves its field unchanged.
 */
using System.IO;
using System.Xml;
using System;

namespace ixvobex
{
    public class RCUserReqSendResponseSmev : RCUserReqParamsBase
    {
        public String arch_f_name = "";
        public String err_msg = "";
        public String zapr_id = "";
        public String client_id = "";

        /// <summary>
        /// Mind the argument order: the source client id comes third and goes into client_id, while
        /// the error text comes fourth.
        /// </summary>
        public RCUserReqSendResponseSmev(String _arch_name, String _zapr_id, String _source_client_id, String _err_msg, RCUserReqType u_type)
            : base(RCUserReqVolumeType.RC_USER_REQ_VOLUME_440, u_type)
        {
            this.arch_f_name = _arch_name;
            this.zapr_id = _zapr_id;
            this.err_msg = _err_msg;
            this.client_id = _source_client_id;
        }

        public RCUserReqSendResponseSmev(RCUserReqType u_type) : base(RCUserReqVolumeType.RC_USER_REQ_VOLUME_440, u_type)
        {
        }

        /// <summary>
        /// Strings are immutable, so sharing them with the source is enough for an independent
        /// copy.
        /// </summary>
        public RCUserReqSendResponseSmev(RCUserReqSendResponseSmev _other) : base(_other)
        {
            this.zapr_id = _other.zapr_id;
            this.arch_f_name = _other.arch_f_name;
            this.err_msg = _other.err_msg;
            this.client_id = _other.client_id;
        }

        public override void unpack_from_xml(string _xml_data)
        {
            // An empty string leaves every field as it is; malformed XML makes Load throw.
            if (_xml_data == "")
                return;

            XmlDocument xdoc = new XmlDocument();
            StringReader sr = new StringReader(_xml_data);
            xdoc.Load(sr);

            XmlNodeList nd_list = xdoc.GetElementsByTagName("RCUserReqSendResponseSmev");
            XmlNode nd = (XmlNode)nd_list[0];

            if (nd == null)
                return;

            for (int i = 0; i < nd.ChildNodes.Count; i++)
            {
                XmlElement xe = (XmlElement)nd.ChildNodes[i];
                String val = xe.InnerText;

                // Values are trimmed, so leading or trailing whitespace around a value is lost on
                // the round trip.
                if (xe.Name == "arch_f_name")
                    this.arch_f_name = val.Trim();

                if (xe.Name == "err_msg")
                    this.err_msg = val.Trim();

                if (xe.Name == "zapr_id")
                    this.zapr_id = val.Trim();

                if (xe.Name == "client_id")
                    this.client_id = val.Trim();
            }
        }

        public override string get_xml_val()
        {
            string rc = "<RCUserReqSendResponseSmev>\r\n";

            // Each field is written as a child element under the same name unpack_from_xml looks
            // for.
            rc += xml_utils.form_child_elem_value("arch_f_name", this.arch_f_name);
            rc += xml_utils.form_child_elem_value("err_msg", this.err_msg);
            rc += xml_utils.form_child_elem_value("zapr_id", this.zapr_id);
            rc += xml_utils.form_child_elem_value("client_id", this.client_id);

            rc += "</RCUserReqSendResponseSmev>";
            return rc;
        }
    }
}
