/*
 * Carries the parameters of a 440-volume resend task, the transaction ids and two flags, and
 * converts them to and from a small XML fragment. get_xml_val writes one tran_id element per id
 * and then the two flags, and unpack_from_xml reads the same names back, so both sides must agree.
 * RCUserReqParamsBase.create_copy sends the 440, 403 and 6952 resend types through the copy
 * constructor here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace ixvobex
{
    public class RCUserReq440ResendSmev : RCUserReqParamsBase
    {
        public List<long> tr_ids = new List<long>();
        public bool is_send_ack;
        public bool is_resend_arch;

        /// <summary>
        /// Ids are copied element by element, so the caller's list stays independent; the type is
        /// the caller's, and the volume is fixed at 440.
        /// </summary>
        public RCUserReq440ResendSmev(List<long> _tr_ids, bool _is_ack, bool _is_resend_arch, RCUserReqType u_type) : base(RCUserReqVolumeType.RC_USER_REQ_VOLUME_440, u_type)
        {
            for (int i = 0; i < _tr_ids.Count; i++)
                tr_ids.Add(_tr_ids[i]);

            is_send_ack = _is_ack;
            is_resend_arch = _is_resend_arch;
        }

        // конструктор создания задачи без параметров
        public RCUserReq440ResendSmev(RCUserReqType u_type) : base(RCUserReqVolumeType.RC_USER_REQ_VOLUME_440, u_type)
        {
        }
        
        public RCUserReq440ResendSmev(RCUserReq440ResendSmev _other) : base(_other)
        {
            this.is_resend_arch = _other.is_resend_arch;
            this.is_send_ack = _other.is_send_ack;

            tr_ids = new List<long>();

            for (int i = 0; i < _other.tr_ids.Count; i++)
                tr_ids.Add(_other.tr_ids[i]);
        }

        public override void unpack_from_xml(string _xml_data)
        {
            // The id list is rebuilt from scratch, but the flags are only switched to true below,
            // so an XML value of false leaves their current value in place.
            tr_ids = new List<long>();

            if (_xml_data == "")
                return;

            XmlDocument xdoc = new XmlDocument();
            StringReader sr = new StringReader(_xml_data);
            // Malformed XML makes Load throw. Only the first RCUserReq440ResendSmev element is
            // read, and without it the id list stays empty.
            xdoc.Load(sr);

            XmlNodeList nd_list = xdoc.GetElementsByTagName("RCUserReq440ResendSmev");
            XmlNode nd = (XmlNode)nd_list[0];

            if (nd == null)
                return;

            for (int i = 0; i < nd.ChildNodes.Count; i++)
            {
                // Each child is cast to XmlElement and each tran_id is parsed with long.Parse, so
                // a non-element child or non-numeric id throws midway.
                XmlElement xe = (XmlElement)nd.ChildNodes[i];
                String val = xe.InnerText;

                if (xe.Name.Equals("tran_id"))
                    tr_ids.Add(long.Parse(val.Trim()));

                if (xe.Name.Equals("is_send_ack") && val.Trim() == "true")
                    this.is_send_ack = true;

                if (xe.Name.Equals("is_resend_arch") && val.Trim() == "true")
                    this.is_resend_arch = true;
            }
        }

        public override string get_xml_val()
        {
            string rc = "<RCUserReq440ResendSmev>\r\n";

            for (int i = 0; i < tr_ids.Count; i++)
            {
                rc += "<tran_id>";
                rc += tr_ids[i].ToString();
                rc += "</tran_id>\r\n";
            }

            // The booleans are lowercased because unpack_from_xml compares against the exact text
            // "true".
            rc += "<is_send_ack>" + is_send_ack.ToString().ToLower() + "</is_send_ack>\r\n";
            rc += "<is_resend_arch>" + is_resend_arch.ToString().ToLower() + "</is_resend_arch>\r\n";
            
            rc += "</RCUserReq440ResendSmev>";
            return rc;
        }
    }
}
