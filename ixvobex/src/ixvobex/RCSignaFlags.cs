/*
 * Holds a 32-bit set of option bits plus an is_active switch, and converts both to and from a
 * small XML fragment. Each named get and set pair reads or changes one bit of flag_val. get_xml
 * and the string constructor use the same element names, so their output round-trips.
 */
using System;
using System.IO;

using System.Xml;

namespace ixvobex
{
    public class RCSignaFlags
    {
        /// <summary>
        /// Defaults to 0 with no bits set, because no constructor besides the copy and XML paths
        /// assigns it.
        /// </summary>
        uint flag_val;
        bool is_active;
        
        public RCSignaFlags()
        {
            is_active = false;
        }
                
        public RCSignaFlags(RCSignaFlags other)
        {
            flag_val = other.flag_val;
            is_active = other.is_active;
        }

        /// <summary>
        /// Text with no '&lt;' leaves the default values, which covers an empty flags element. The
        /// root is found by the class name, and an exception is thrown if it is missing. Any
        /// non-element child fails the cast.
        /// </summary>
        public RCSignaFlags(string xml_str)
        {
            if (xml_str.IndexOf("<") == -1)
                return;

            XmlDocument docx;
            StringReader sr;

            docx = new XmlDocument();
            sr = new StringReader(xml_str);
            docx.Load(sr);

            XmlNode root = docx.GetElementsByTagName(nameof(RCSignaFlags))[0];
            if (root == null) throw new RexBaseException("ошибка загрузки RCSignaFlags");
            XmlElement elm = null;
            string s_val;
            for (int i = 0; i < root.ChildNodes.Count; i++)
            {
                elm = (XmlElement)root.ChildNodes[i];
                s_val = "";
                if (elm.HasChildNodes && elm.ChildNodes[0].NodeType == XmlNodeType.Text) s_val = elm.ChildNodes[0].Value.Trim();

                if (elm.Name == "is_active")
                {
                    if (s_val.Trim().ToLower() == "true") is_active = true;
                    else is_active = false;
                }

                if (elm.Name == "flag_val")
                {
                    // UInt32.Parse throws on non-numeric or negative text, so a stored value must
                    // be a plain decimal number.
                    flag_val = UInt32.Parse(s_val.Trim());
                }

            }



        }

        public string get_xml()
        {

            string s = "";

            s = s + "<" + nameof(RCSignaFlags) + ">";
            // bool.ToString writes True or False, which the constructor reads back by comparing in
            // lower case.
            s = s + " <is_active>" + is_active.ToString() + "</is_active>";
            s = s + " <flag_val>" + flag_val.ToString() + "</flag_val>";


            s = s + "</" + nameof(RCSignaFlags) + ">";

            return s;

        }


        /// <summary>
        /// Each pair uses one distinct mask, from 0x01 up to 0x800, covering the low twelve bits.
        /// For example, flag_val 0x05 gives NoCrlUpdate and NoLdap true and every other flag false.
        /// </summary>
        public bool get_flag_NoCrlUpdate() { return (flag_val & 0x01) != 0; }
        /// <summary>
        /// Clearing uses the inverted mask, so all other bits are kept. Setting an already set bit
        /// changes nothing.
        /// </summary>
        public void set_flag_NoCrlUpdate(bool val) { if (val) flag_val |= 0x01; else flag_val &= ~((uint)0x01); }


        public bool get_flag_InitCheckExpired() { return (flag_val & 0x02) != 0; }
        public void set_flag_InitCheckExpired(bool val) { if (val) flag_val |= 0x02; else flag_val &= ~((uint)0x02); }
        

        public bool get_flag_NoLdap() { return (flag_val & 0x04) != 0; }
        public void set_flag_NoLdap(bool val) { if (val) flag_val |= 0x04; else flag_val &= ~((uint)0x04); }
        

        public bool get_flag_NoKeyUnload() { return (flag_val & 0x08) != 0; }
        public void set_flag_NoKeyUnload(bool val) { if (val) flag_val |= 0x08; else flag_val &= ~((uint)0x08); }
        

        public bool get_flag_CheckExpiredReq() { return (flag_val & 0x10) != 0; }
        public void set_flag_CheckExpiredReq(bool val) { if (val) flag_val |= 0x10; else flag_val &= ~((uint)0x10); }
        

        public bool get_flag_NoSaveCash() { return (flag_val & 0x20) != 0; }
        public void set_flag_NoSaveCash(bool val) { if (val) flag_val |= 0x20; else flag_val &= ~((uint)0x20); }
        

        public bool get_flag_UseRegistry() { return (flag_val & 0x40) != 0; }
        public void set_flag_UseRegistry(bool val) { if (val) flag_val |= 0x40; else flag_val &= ~((uint)0x40); }
        

        public bool get_flag_ForceCacheCerts() { return (flag_val & 0x080) != 0; }
        public void set_flag_ForceCacheCerts(bool val) { if (val) flag_val |= 0x080; else flag_val &= ~((uint)0x080); }
        

        public bool get_flag_AllowRAinChain() { return (flag_val & 0x100) != 0; }
        public void set_flag_AllowRAinChain(bool val) { if (val) flag_val |= 0x100; else flag_val &= ~((uint)0x100); }
        

        public bool get_flag_LdapChainSearch() { return (flag_val & 0x200) != 0; }
        public void set_flag_LdapChainSearch(bool val) { if (val) flag_val |= 0x200; else flag_val &= ~((uint)0x200); }
        

        public bool get_flag_UseAiaAndCdp() { return (flag_val & 0x400) != 0; }
        public void set_flag_UseAiaAndCdp(bool val) { if (val) flag_val |= 0x400; else flag_val &= ~((uint)0x400); }
        

        public bool get_flag_SilentKeyLoad() { return (flag_val & 0x800) != 0; }
        public void set_flag_SilentKeyLoad(bool val) { if (val) flag_val |= 0x800; else flag_val &= ~((uint)0x800); }
        

       


        public void set_active(bool is_act) { is_active = is_act; }

        /// <summary>
        /// Used by RCSignaConf.use_custom_init_flags to pass out the whole bit set at once.
        /// </summary>
        public uint get_flags_val { get => flag_val; }
        public bool get_is_active { get => is_active; }


    }

}
