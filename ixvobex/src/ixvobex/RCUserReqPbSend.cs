/*
 * Carries a list of FnsDocPb1 items and two flags for a 440-volume sending task, typed as
 * PB_440_SEND or PB_SMEV_SEND to match is_smev_type, and converts them to and from XML. Each item
 * writes itself through get_xml(false), and on reading each FnsDocPb1 child is rebuilt from its
 * own OuterXml. create_copy routes both send types to the copy constructor here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace ixvobex
{
    public class RCUserReqPbSend : RCUserReqParamsBase
    {
        public List<FnsDocPb1> pb_list = new List<FnsDocPb1>();
        public bool is_smev_type;
        public bool no_terminate;

        public RCUserReqPbSend(List<FnsDocPb1> _pb_list, bool is_smev) : base(RCUserReqVolumeType.RC_USER_REQ_VOLUME_440, RCUserReqType.RC_USER_REQ_PB_440_SEND)
        {
            // The base constructor always starts with the 440 send type, and the SMEV type
            // replaces it here. The caller's list object is stored as is, not copied.
            if (is_smev)
                this.req_type = RCUserReqType.RC_USER_REQ_PB_SMEV_SEND;

            this.is_smev_type = is_smev;
            pb_list = _pb_list;
        }

        public RCUserReqPbSend(RCUserReqPbSend _other) : base(_other)
        {
            // Items are cloned through the FnsDocPb1 copy constructor into the field's fresh list,
            // so the copy shares no items with the source.
            for (int i = 0; i < _other.pb_list.Count; i++)
            {
                this.pb_list.Add(new FnsDocPb1(_other.pb_list[i]));
            }

            this.is_smev_type = _other.is_smev_type;
            this.no_terminate = _other.no_terminate;
        }

        public RCUserReqPbSend(RCUserReqType u_type) : base(RCUserReqVolumeType.RC_USER_REQ_VOLUME_440, u_type)
        {
            // Any other type leaves is_smev_type at false.
            if (u_type == RCUserReqType.RC_USER_REQ_PB_440_SEND)
                this.is_smev_type = false;

            if (u_type == RCUserReqType.RC_USER_REQ_PB_SMEV_SEND)
                this.is_smev_type = true;
        }

        public override void unpack_from_xml(string _xml_data)
        {
            // pb_list is not cleared, so unpacking appends to any items already present.
            if (_xml_data == "")
                return;

            XmlDocument xdoc = new XmlDocument();
            StringReader sr = new StringReader(_xml_data);
            xdoc.Load(sr);

            XmlNodeList nd_list = xdoc.GetElementsByTagName("RCUserReqPbSend");
            XmlNode nd = (XmlNode)nd_list[0];

            if (nd == null)
                return;

            XmlElement xe = null;

            for (int i = 0; i < nd.ChildNodes.Count; i++)
            {
                xe = (XmlElement)nd.ChildNodes[i];
                String val = xe.InnerText.Trim();

                if (xe.Name == "FnsDocPb1")
                {
                    this.pb_list.Add(new FnsDocPb1(xe.OuterXml));
                }

                if (xe.Name == "is_smev_type")
                {
                    // Lowercasing accepts both the True written by get_xml_val and a plain true;
                    // any other text gives false.
                    this.is_smev_type = (val.ToLower() == "true");
                }

                if (xe.Name == "no_terminate")
                {
                    this.no_terminate = (val.ToLower() == "true");
                }
            }
        }

        public override string get_xml_val()
        {
            string rc = "<RCUserReqPbSend>\r\n";

            for (int i = 0; i < this.pb_list.Count; i++)
            {
                rc += this.pb_list[i].get_xml(false);
            }

            // bool.ToString writes True or False, which the lowercase comparison in
            // unpack_from_xml reads back correctly.
            rc += "<is_smev_type>" + this.is_smev_type.ToString() + "</is_smev_type>";
            rc += "<no_terminate>" + this.no_terminate.ToString() + "</no_terminate>";
            rc += "</RCUserReqPbSend>";
            return rc;
        }
    }
}
