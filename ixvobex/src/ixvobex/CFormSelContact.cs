/*
 * Shows the certificate list that the Signa context reports for the configuration in sconf, and
 * lets the user pick one entry. The pick is left in c_selected. The form closes with OK in two
 * cases: after a pick, or through the "create from scratch" button, which leaves c_selected unset.
 * So a caller that sees OK must also test c_selected.
 */
using System;
using System.Windows.Forms;

namespace ixvobex
{
    public partial class CFormSelContact : Form
    {
        public RCSignaConf sconf;
        /// <summary>
        /// Starts as an empty array so the list stays empty if reading the certificates throws.
        /// </summary>
        protected RCSignaContact[] s_contacts = new RCSignaContact[0];
        public RCSignaContact c_selected;
        public string custom_capt_text = "";
        public CFormSelContact()
        {
            InitializeComponent();
        }

        private void CFormSelContact_Load(object sender, EventArgs e)
        {
            if (custom_capt_text != "")
            {
                this.Text = custom_capt_text;
            }
            else
            {
                this.Text = "Добавить абонента из справочника сертификатов СКЗИ \"" + sconf.get_name() + "\" (Сигнатура)";
            }
            listView1.Columns[0].Width = 450;
            listView1.Columns[1].Width = 100;
            listView1.Columns[2].Width = 250;
            // A fourth column is added at run time to hold each contact's _tmp_from_before_str
            // text.
            listView1.Columns.Add("Ключ действует с.. по..", 130);

            // заполнить спиок сертификатов из контекста
            try
            {
                RCSignaContext s_ctx = new RCSignaContext();
                string s_err;
                // Only a thrown SystemException is shown to the user; the s_err text from these
                // calls is not displayed.
                s_ctx.init_sign(sconf,out s_err);
                s_ctx.get_cert_list(out s_contacts, out s_err);
                s_ctx.close_all();
            }
            catch (SystemException ee)
            {
                base_utils.ShowErrorMessage(ee.Message, "");
            }
            listView1.Items.Clear();
            // Rows are added in the same order as s_contacts, so a row's index is also its array
            // index; btnOk_Click depends on this.
            for (int i = 0; i < s_contacts.Length; i++)
            {
                listView1.Items.Add(new ListViewItem(new string[] {
                    s_contacts[i].get_cert(),
                    s_contacts[i].get_own(),
                    s_contacts[i].get_own_org(),
                    s_contacts[i]._tmp_from_before_str }
                ));
            }
            // OK stays disabled until a row is selected.
            btnOk.Enabled = false;
        }

        private void listView1_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
        {
            // When the selection moves, this event fires once to deselect the old row and once to
            // select the new one, so the last call sets the final state.
            if (e.IsSelected)
            {
                this.btnOk.Enabled = true;
            }
            else
            {
                this.btnOk.Enabled = false;
            }
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            if (listView1.SelectedIndices.Count > 0)
            {
                this.c_selected = this.s_contacts[listView1.SelectedIndices[0]];
            }
            this.DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Closes with OK while leaving c_selected as it was, which for a fresh form is null.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.OK;
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            Close();
        }
    }
}
