/*
 * Defines two 440-volume etalon send tasks: one for 403 with no parameters and one for 6952
 * carrying the use_wrong_scenario flag. Each serializes under a root element named after its
 * class, which unpack_from_xml looks up with GetElementsByTagName. create_copy reaches both
 * through their copy constructors.
 */
using System;
using System.IO;
using System.Xml;

namespace ixvobex
{
    public class RCUserReqSmev403Etalon : RCUserReqParamsBase
    {
        public RCUserReqSmev403Etalon()
            : base(RCUserReqVolumeType.RC_USER_REQ_VOLUME_440, RCUserReqType.RC_USER_REQ_440_SMEV_403_ETALON_SEND)
        {
        }

        public RCUserReqSmev403Etalon(RCUserReqSmev403Etalon _other) : base(_other) { }

        /// <summary>
        /// There are no fields to restore, so parsing is the only effect: malformed XML throws, and
        /// a missing root does nothing.
        /// </summary>
        public override void unpack_from_xml(string _xml_data)
        {
            if (_xml_data == "")
                return;

            XmlDocument xdoc = new XmlDocument();
            StringReader sr = new StringReader(_xml_data);
            xdoc.Load(sr);

            XmlNodeList nd_list = xdoc.GetElementsByTagName("RCUserReqSmev403Etalon");
            XmlNode nd = (XmlNode)nd_list[0];

            if (nd == null)
                return;
        }

        public override string get_xml_val()
        {
            string rc = "<RCUserReqSmev403Etalon>\r\n";
            rc += "</RCUserReqSmev403Etalon>";
            return rc;
        }
    }

    public class RCUserReqSmev6952Etalon : RCUserReqParamsBase
    {
        /// <summary>
        /// Set by each constructor; unpack_from_xml overwrites it only when a use_wrong_scenario
        /// element is present.
        /// </summary>
        public bool use_wrong_scenario;

        public RCUserReqSmev6952Etalon(bool wrong_sc)
            : base(RCUserReqVolumeType.RC_USER_REQ_VOLUME_440, RCUserReqType.RC_USER_REQ_6952_SMEV_ETALON_SEND)
        {
            this.use_wrong_scenario = wrong_sc;
        }

        public RCUserReqSmev6952Etalon(RCUserReqSmev6952Etalon _other) : base(_other)
        {
            use_wrong_scenario = _other.use_wrong_scenario;
        }


        public override void unpack_from_xml(string _xml_data)
        {
            if (_xml_data == "")
                return;

            XmlDocument xdoc = new XmlDocument();
            StringReader sr = new StringReader(_xml_data);
            xdoc.Load(sr);

            XmlNodeList nd_list = xdoc.GetElementsByTagName("RCUserReqSmev6952Etalon");
            XmlNode nd = (XmlNode)nd_list[0];

            if (nd == null)
                return;

            for (int i = 0; i < nd.ChildNodes.Count; i++)
            {
                XmlElement xe = (XmlElement)nd.ChildNodes[i];
                String val = xe.InnerText;

                if (xe.Name == "use_wrong_scenario")
                {
                    // bool.Parse ignores case and surrounding whitespace, so the True or False
                    // written by get_xml_val is accepted; any other text throws FormatException.
                    this.use_wrong_scenario = bool.Parse(val.Trim());
                }
            }
        }

        public override string get_xml_val()
        {
            string rc = "<RCUserReqSmev6952Etalon>\r\n";

            // The flag goes out as bool.ToString, that is True or False, which bool.Parse reads
            // back.
            rc += xml_utils.form_child_elem_value("use_wrong_scenario", this.use_wrong_scenario.ToString());

            rc += "</RCUserReqSmev6952Etalon>";
            return rc;
        }
    }
}
