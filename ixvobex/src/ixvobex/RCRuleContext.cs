/*
 * Records where a rule run stopped: rule id, rule hash, session id, step index and old rule name.
 * It round-trips through a small XML form built by get_xml and read by the string constructor.
 * RCRule.create_temporary_on_op checks rule_hash against the current rule and uses op_num as the
 * step to restart from. is_same_ws treats two contexts as the same work session when hash, id and
 * session match, whatever their step or name.
 */
using System;
using System.Xml;
using System.Data.Common;
using Npgsql;


namespace ixvobex
{
    public class RCRuleContext
    {
        public long rule_id = 0;
        public string rule_hash = "";
        public string sess_id = "";
        /// <summary>
        /// -1 marks no step; create_temporary_on_op refuses negative values.
        /// </summary>
        public int op_num = -1;
        public string rule_old_name = "";

        public RCRuleContext()
        { }
        public RCRuleContext(RCRuleContext _other)
        {
            rule_id = _other.rule_id;
            rule_hash = _other.rule_hash;
            sess_id = _other.sess_id;
            op_num = _other.op_num;
            rule_old_name = _other.rule_old_name;
        }

        /// <summary>
        /// Blank input or XML without an RCRuleContext element leaves every default. TryParse
        /// writes 0 when it fails, so an unreadable op_num becomes step 0 rather than staying -1.
        /// </summary>
        public RCRuleContext(string _xml_str)
        {
            if (_xml_str.Trim() == "")
            {
                return;
            }

            XmlDocument xmlDoc = new XmlDocument();

            System.IO.StringReader sr = new System.IO.StringReader(_xml_str);
            xmlDoc.Load(sr);

            System.Xml.XmlNode rule_context_node = xmlDoc.GetElementsByTagName("RCRuleContext")[0];
            if (rule_context_node == null)
            {
                return;
            }

            XmlElement curr_el = null;
            for (int chi = 0; chi < rule_context_node.ChildNodes.Count; chi++)
            {

                curr_el = rule_context_node.ChildNodes[chi] as XmlElement;


                if (curr_el.Name == "rule_id")
                {
                    long.TryParse(curr_el.InnerText.Trim(), out this.rule_id);
                }

                if (curr_el.Name == "op_num")
                {
                    int.TryParse(curr_el.InnerText.Trim(), out this.op_num);
                }


                if (curr_el.Name == "rule_hash")
                {
                    this.rule_hash = curr_el.InnerText.Trim();
                }

                if (curr_el.Name == "rule_old_name")
                {
                    this.rule_old_name = curr_el.InnerText.Trim();
                }

                if (curr_el.Name == "sess_id")
                {
                    this.sess_id = curr_el.InnerText.Trim();
                }

            }
        }

        /// <summary>
        /// String fields are escaped with xml_utils.str_to_xml, so the string constructor can parse
        /// the output back into the same values.
        /// </summary>
        public string get_xml()
        {
            return "<RCRuleContext>\r\n"
                    + "\r\n<rule_id>" + this.rule_id.ToString() + "</rule_id>"
                    + "\r\n<op_num>" + this.op_num.ToString() + "</op_num>"
                    + "\r\n<rule_hash>" + xml_utils.str_to_xml(this.rule_hash) + "</rule_hash>"
                    + "\r\n<rule_old_name>" + xml_utils.str_to_xml(this.rule_old_name) + "</rule_old_name>"
                    + "\r\n<sess_id>" + xml_utils.str_to_xml(this.sess_id) + "</sess_id>"
                    + "\r\n</RCRuleContext>\r\n";
        }

        public bool is_same_ws(RCRuleContext other)
        {
            if (other == null)
            {
                return false;
            }

            if ((other.rule_hash == this.rule_hash) && (other.rule_id == this.rule_id) && (other.sess_id == this.sess_id))
            {
                return true;
            }

            return false;
        }

    }
}
