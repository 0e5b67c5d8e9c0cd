/*
 * Defines two parameterless task types in volume 311, one for the FNS etalon send and one for the
 * SFR etalon send. Each is serialized as an empty root element named after its class, and
 * create_copy reaches each through its copy constructor.
 */
using System.IO;
using System.Xml;

namespace ixvobex
{
    public class RCUserReqSmev311EtalonFns : RCUserReqParamsBase
    {
        public RCUserReqSmev311EtalonFns()
            : base(RCUserReqVolumeType.RC_USER_REQ_VOLUME_311, RCUserReqType.RC_USER_REQ_311_SMEV_FNS_ETALON_SEND)
        {
        }

        public RCUserReqSmev311EtalonFns(RCUserReqSmev311EtalonFns _other) : base(_other) { }

        /// <summary>
        /// Only checks that the XML parses and holds the root element. There are no fields to read,
        /// so a missing root changes nothing.
        /// </summary>
        public override void unpack_from_xml(string _xml_data)
        {
            if (_xml_data == "")
                return;

            XmlDocument xdoc = new XmlDocument();
            StringReader sr = new StringReader(_xml_data);
            xdoc.Load(sr);

            XmlNodeList nd_list = xdoc.GetElementsByTagName("RCUserReqSmev311EtalonFns");
            XmlNode nd = (XmlNode)nd_list[0];

            if (nd == null)
                return;
        }

        public override string get_xml_val()
        {
            // The fragment has no children, only the opening and closing tags separated by a line
            // break.
            string rc = "<RCUserReqSmev311EtalonFns>\r\n";
            rc += "</RCUserReqSmev311EtalonFns>";
            return rc;
        }
    }

    public class RCUserReqSmev311EtalonSfr : RCUserReqParamsBase
    {
        public RCUserReqSmev311EtalonSfr()
            : base(RCUserReqVolumeType.RC_USER_REQ_VOLUME_311, RCUserReqType.RC_USER_REQ_311_SMEV_SFR_ETALON_SEND)
        {
        }

        public RCUserReqSmev311EtalonSfr(RCUserReqSmev311EtalonSfr _other) : base(_other) { }

        /// <summary>
        /// As in the FNS variant, parsing is the only effect, and malformed XML makes Load throw.
        /// </summary>
        public override void unpack_from_xml(string _xml_data)
        {
            if (_xml_data == "")
                return;

            XmlDocument xdoc = new XmlDocument();
            StringReader sr = new StringReader(_xml_data);
            xdoc.Load(sr);

            XmlNodeList nd_list = xdoc.GetElementsByTagName("RCUserReqSmev311EtalonSfr");
            XmlNode nd = (XmlNode)nd_list[0];

            if (nd == null)
                return;
        }

        public override string get_xml_val()
        {
            string rc = "<RCUserReqSmev311EtalonSfr>\r\n";
            rc += "</RCUserReqSmev311EtalonSfr>";
            return rc;
        }
    }
}
