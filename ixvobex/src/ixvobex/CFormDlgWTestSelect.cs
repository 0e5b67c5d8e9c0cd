/*
 * The caller fills the public fields and shows the dialog, and Load turns the one contact array
 * into a list of names and shows only the controls its flags ask for. Both key combos get the same
 * name list, so sel_ind1 and sel_ind2 index the same array. Each non-empty combo starts at its
 * first entry, so OK without changes returns index 0. OK copies the selections and options into
 * the result fields; Cancel leaves them at their initial values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ixvobex
{
    /// <summary>
    /// Picks the key(s) for a test of signing or encryption out of the contacts of one SKZI
    /// configuration. Exactly one of w_cont_list, s_cont_list and cr_cont_list is set by the
    /// caller; sel_ind1 / sel_ind2 are indexes in that array, -1 when nothing is chosen.
    /// </summary>
    public class CFormDlgWTestSelect : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label lbArg1;
        private ComboBox cmbArg1;
        private Label lbArg2;
        private ComboBox cmbArg2;
        private Label lbAlg;
        private ComboBox cmbAlg;
        private CheckBox cbCmdSignMode;
        private Button btnOk;
        private Button btnCancel;

        public RCWerbaContact[] w_cont_list = null;
        public RCSignaContact[] s_cont_list = null;
        public RCCryptoContact[] cr_cont_list = null;

        /// <summary>
        /// Captions of the two choices.
        /// </summary>
        public string arg_info1 = "";
        /// <summary>
        /// Shown only when is_need_sec_arg is set.
        /// </summary>
        public string arg_info2 = "";
        /// <summary>
        /// A second key is chosen too (sender and recipient of Verba encryption).
        /// </summary>
        public bool is_need_sec_arg = false;
        /// <summary>
        /// Offer the CryptoPro encryption algorithm; the choice is returned in selected_cpro_alg.
        /// </summary>
        public bool show_cpro_enc_combo = false;
        public string selected_cpro_alg = "";
        /// <summary>
        /// Offer signing through the cryptcp utility; the choice is returned in
        /// use_cpro_cmd_sign_mode.
        /// </summary>
        public bool show_cpro_cmd_sign_mode = false;
        public bool use_cpro_cmd_sign_mode = false;

        /// <summary>
        /// sel_ind1 stays -1 after OK only when the name list is empty, since a filled combo starts
        /// with an item selected and this list offers no way to clear it. sel_ind2 is also -1 when
        /// no second key is asked for.
        /// </summary>
        public int sel_ind1 = -1;
        public int sel_ind2 = -1;

        public CFormDlgWTestSelect()
        {
            InitializeComponent();
        }

        private void CFormDlgWTestSelect_Load(object sender, EventArgs e)
        {
            List<string> names = new List<string>();
            // The arrays are tried in the order Verba, Signa, CryptoPro, so if several were set
            // only the first non-null one is listed; with none set both combos stay empty.
            if (w_cont_list != null)
            {
                for (int i = 0; i < w_cont_list.Length; i++)
                    names.Add(w_cont_list[i].get_name());
            }
            else if (s_cont_list != null)
            {
                for (int i = 0; i < s_cont_list.Length; i++)
                    names.Add(s_cont_list[i].get_name());
            }
            else if (cr_cont_list != null)
            {
                for (int i = 0; i < cr_cont_list.Length; i++)
                    names.Add(cr_cont_list[i].get_name());
            }
            lbArg1.Text = arg_info1;
            cmbArg1.Items.AddRange(names.ToArray());
            if (cmbArg1.Items.Count > 0)
                cmbArg1.SelectedIndex = 0;

            lbArg2.Text = arg_info2;
            lbArg2.Visible = is_need_sec_arg;
            cmbArg2.Visible = is_need_sec_arg;
            if (is_need_sec_arg)
            {
                cmbArg2.Items.AddRange(names.ToArray());
                if (cmbArg2.Items.Count > 0)
                    cmbArg2.SelectedIndex = 0;
            }

            lbAlg.Visible = show_cpro_enc_combo;
            cmbAlg.Visible = show_cpro_enc_combo;
            if (show_cpro_enc_combo)
            {
                cmbAlg.Items.AddRange(RCCryptoContext.get_avail_crypto_algs().ToArray());
                // get_avail_crypto_algs must return at least one algorithm, since index 0 is
                // selected without a count check.
                cmbAlg.SelectedIndex = 0;
            }

            cbCmdSignMode.Visible = show_cpro_cmd_sign_mode;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            sel_ind1 = cmbArg1.SelectedIndex;
            sel_ind2 = is_need_sec_arg ? cmbArg2.SelectedIndex : -1;
            // The index check keeps SelectedItem from being null; without the combo the field
            // keeps its previous value.
            if (show_cpro_enc_combo && cmbAlg.SelectedIndex != -1)
                selected_cpro_alg = cmbAlg.SelectedItem.ToString();
            // The checkbox counts only when it was shown.
            use_cpro_cmd_sign_mode = show_cpro_cmd_sign_mode && cbCmdSignMode.Checked;
            this.DialogResult = DialogResult.OK;
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lbArg1 = new Label();
            this.cmbArg1 = new ComboBox();
            this.lbArg2 = new Label();
            this.cmbArg2 = new ComboBox();
            this.lbAlg = new Label();
            this.cmbAlg = new ComboBox();
            this.cbCmdSignMode = new CheckBox();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            this.lbArg1.AutoSize = true;
            this.lbArg1.Location = new Point(12, 9);
            this.lbArg1.Name = "lbArg1";
            this.cmbArg1.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbArg1.Location = new Point(12, 28);
            this.cmbArg1.Name = "cmbArg1";
            this.cmbArg1.Size = new Size(440, 21);
            this.cmbArg1.TabIndex = 0;
            this.lbArg2.AutoSize = true;
            this.lbArg2.Location = new Point(12, 59);
            this.lbArg2.Name = "lbArg2";
            this.cmbArg2.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbArg2.Location = new Point(12, 78);
            this.cmbArg2.Name = "cmbArg2";
            this.cmbArg2.Size = new Size(440, 21);
            this.cmbArg2.TabIndex = 1;
            this.lbAlg.AutoSize = true;
            this.lbAlg.Location = new Point(12, 109);
            this.lbAlg.Name = "lbAlg";
            this.lbAlg.Text = "Алгоритм шифрования:";
            this.cmbAlg.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbAlg.Location = new Point(12, 128);
            this.cmbAlg.Name = "cmbAlg";
            this.cmbAlg.Size = new Size(440, 21);
            this.cmbAlg.TabIndex = 2;
            this.cbCmdSignMode.AutoSize = true;
            this.cbCmdSignMode.Location = new Point(12, 109);
            this.cbCmdSignMode.Name = "cbCmdSignMode";
            this.cbCmdSignMode.TabIndex = 3;
            this.cbCmdSignMode.Text = "Подписывать утилитой cryptcp";
            this.btnOk.Location = new Point(246, 162);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(100, 26);
            this.btnOk.TabIndex = 4;
            this.btnOk.Text = "Подтвердить";
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            this.btnCancel.Location = new Point(352, 162);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(100, 26);
            this.btnCancel.TabIndex = 5;
            this.btnCancel.Text = "Отмена";
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(464, 200);
            this.Controls.Add(this.lbArg1);
            this.Controls.Add(this.cmbArg1);
            this.Controls.Add(this.lbArg2);
            this.Controls.Add(this.cmbArg2);
            this.Controls.Add(this.lbAlg);
            this.Controls.Add(this.cmbAlg);
            this.Controls.Add(this.cbCmdSignMode);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CFormDlgWTestSelect";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Выбор ключей для теста";
            this.Load += new EventHandler(this.CFormDlgWTestSelect_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
