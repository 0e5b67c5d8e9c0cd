/*
 * Holds one step of a rule: its position, its caption text and the operation it runs. A box is
 * built from another box or from an operation, and both of these constructors store a copy made by
 * create_copy. It can also be parsed from the XML that pack_to_xml writes; there the operation
 * loads its own element and then post_load_xml runs. The other methods expose the position and the
 * operation and render the step for a list view and a text summary.
 */
using System;
using System.Xml;
using System.Windows.Forms;
using System.IO;

namespace ixvobex
{
    /// <summary>
    /// Контейнер выполнения текущего шага
    /// </summary>
    public class RCRuleOpBox
    {

        /// <summary>
        /// Номер шага выполнения
        /// </summary>
        protected int n_pos = 0;
        /// <summary>
        /// Содержимое шага выполнения
        /// </summary>
        protected RCRuleOperationBase op_descr = null;
        /// <summary>
        /// Текст пояснения к действию
        /// </summary>
        public string text_name = "";

        public RCRuleOpBox(RCRuleOpBox _other)
        {
            n_pos = _other.n_pos;
            text_name = _other.text_name;
            op_descr = _other.op_descr.create_copy();
        }

        public RCRuleOpBox(string xml_str)
        {
            // These defaults mark an unparsed box. A blank string, or a document with no
            // RCRuleOpBox element, returns with n_pos at -1, empty text and no operation.
            n_pos = -1;
            op_descr = null;
            text_name = "";
            if (xml_str.Trim() == "")
                return;
            XmlDocument doc = new XmlDocument();
            StringReader sr = new StringReader(xml_str);
            doc.Load(sr);
            // The XmlNodeList indexer yields null when no element matches, and the check below
            // relies on that.
            XmlNode node_list = doc.GetElementsByTagName("RCRuleOpBox")[0];
            if (node_list == null)
                return;

            XmlElement elem = null;
            for (int i = 0; i < node_list.ChildNodes.Count; i++)
            {
                elem = (XmlElement)(node_list.ChildNodes[i]);
                if (elem.Name == "n_pos")
                    n_pos = int.Parse(elem.InnerText.Trim());

                if (elem.Name == "text_name")
                    text_name = xml_utils.xml_to_str(elem.InnerText);

                

                // Any child whose name starts with RCRuleOperation is taken as the operation
                // element, and its full name selects the concrete class.
                if (elem.Name.StartsWith("RCRuleOperation"))
                {
                    string op_name_loaded = elem.Name;

                    op_descr = RCRuleOperationBase.create_op_by_name(op_name_loaded);
                    if (op_descr == null)
                    {
                        base_utils.ShowErrorMessage("Данная версия RCollector не может загрузить процедуру " + op_name_loaded + "\r\nОбновите версию программы до актуальной.", "");
                        // An unknown operation name shows a message and leaves op_descr unchanged,
                        // which is null unless an earlier child already set it.
                        continue;
                    }
                    // Reached only when create_op_by_name returned an operation.
                    op_descr.load_from_xml(elem.OuterXml);
                    // post_load_xml runs after loading so the operation can adjust older saved
                    // layouts, for example by adding a missing input parameter.
                    op_descr.post_load_xml();
                }
           }
        }

        public string pack_to_xml(bool hash_mode = false)
        {
            string res_xml = "<RCRuleOpBox>\r\n";
            res_xml += "<n_pos>" + this.n_pos.ToString() + "</n_pos>\r\n";
            res_xml += "<text_name>" + xml_utils.str_to_xml(text_name) + "</text_name>\r\n";
            // The operation writes its own element, and the XML constructor later finds that
            // element by its RCRuleOperation prefix.
            res_xml += op_descr.pack_to_xml(hash_mode);
            res_xml += "</RCRuleOpBox>\r\n";
            return res_xml;
        }

        public string get_op_type()
        {
            return op_descr.get_real_type_name();
        }

        public RCRuleOpBox(RCRuleOperationBase operation, int curr_pos, string info_text)
        {
            n_pos = curr_pos;
            text_name = info_text;
            op_descr = operation.create_copy();
        }

        public void set_new_op_descr(RCRuleOperationBase opd)
        {
            // Stores the given instance without copying it, unlike the constructors, so later
            // changes to opd show through this box.
            op_descr = opd;
        }

        public RCRuleOperationBase get_op_descr()
        {
            // Returns the held instance, not a copy.
            return op_descr;
        }

        public void dec_n_pos()
        {
            // The position never drops below 1 here: 3 becomes 2, while 1 and the -1 of an
            // unparsed box stay as they are.
            if (n_pos> 1)
                n_pos--;
        }

        public int get_n_pos()
        {
            return n_pos;
        }

        public void set_n_pos(int _new_pos)
        {
            n_pos = _new_pos;
        }

        public ListViewItem create_list_item()
        {
            // The columns are position, caption, operation name and a blank placeholder.
            ListViewItem item = new ListViewItem(n_pos.ToString());
            item.SubItems.Add(this.text_name);
            item.SubItems.Add(op_descr.get_op_name());
            item.SubItems.Add("   ");

            return item;
        }

        public string get_refined_info()
        {

            string res_text = "Шаг №" + this.n_pos.ToString() + " " + this.text_name + "\r\n";
            res_text += op_descr.get_summary_info();
            return res_text;

        }
    }
}
