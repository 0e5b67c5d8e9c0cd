/*
 * The caller builds the dialog with a database connection and a caption, optionally fills
 * left_in_values, shows it modally and reads the result fields after DialogResult.OK. Load fetches
 * parallel lists of account ids and names and shows the names in that order. With no left values,
 * Load hides the left list and moves everything left by one list width plus a 12-pixel gap. OK
 * keeps the dialog open until each visible list has a selection, then maps the account selection
 * back to its id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ixvobex
{
    /// <summary>
    /// Picks an account (a node of tr_nodes) of the transport module and, when left_in_values is
    /// set, also one of those values (a reporting flow) in a list on the left.
    /// </summary>
    public class CFormDlgSelP5Acc : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label lbLeftTitle;
        private ListBox lbLeftValues;
        private Label lbAccsTitle;
        private ListBox lbAccs;
        private Button btnOk;
        private Button btnCancel;

        /// <summary>
        /// Values of the left list; null shows the account list only.
        /// </summary>
        public List<string> left_in_values = null;
        /// <summary>
        /// Index in left_in_values of the chosen value after OK; -1 without a left list.
        /// </summary>
        public int result_left_st_ind = -1;
        /// <summary>
        /// Id (tr_nodes.id) of the chosen account after OK.
        /// </summary>
        public string result_node_id = "";

        protected PsDb db_conn;
        /// <summary>
        /// nodes and acc_names are filled together, so an index into the account list box is also
        /// an index into nodes.
        /// </summary>
        protected List<string> nodes = new List<string>();
        protected List<string> acc_names = new List<string>();

        public CFormDlgSelP5Acc(PsDb _db_conn, string caption)
        {
            db_conn = _db_conn;
            InitializeComponent();
            this.Text = caption;
        }

        private void CFormDlgSelP5Acc_Load(object sender, EventArgs e)
        {
            // nodes[i] is the id of the account named acc_names[i].
            lkcb_workflow.RCP5AccMapConfig.enum_nodes_and_acc_names(db_conn, nodes, acc_names);
            lbAccs.Items.Clear();
            for (int i = 0; i < acc_names.Count; i++)
                lbAccs.Items.Add(acc_names[i]);

            // left_in_values is read here, so it must be set before the form is shown.
            if (left_in_values == null)
            {
                // Only the account list is shown, in place of the left one.
                lbLeftTitle.Visible = false;
                lbLeftValues.Visible = false;
                lbAccsTitle.Left = lbLeftTitle.Left;
                lbAccs.Left = lbLeftValues.Left;
                // With the designer sizes the shift is 300 + 12 = 312. The account list moves from
                // x 324 to 12, the buttons from 418 and 524 to 106 and 212, and the client width
                // from 636 to 324.
                btnOk.Left -= lbAccs.Width + 12;
                btnCancel.Left -= lbAccs.Width + 12;
                this.ClientSize = new Size(this.ClientSize.Width - lbAccs.Width - 12, this.ClientSize.Height);
            }
            else
            {
                lbLeftValues.Items.Clear();
                for (int i = 0; i < left_in_values.Count; i++)
                    lbLeftValues.Items.Add(left_in_values[i]);
            }
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            if (left_in_values != null && lbLeftValues.SelectedIndex == -1)
            {
                base_utils.ShowErrorMessage("Необходимо выбрать поток отчетности!", "");
                return;
            }
            if (lbAccs.SelectedIndex == -1)
            {
                base_utils.ShowErrorMessage("Необходимо выбрать учетную запись!", "");
                return;
            }
            // The results are written only here, so after Cancel they keep -1 and the empty
            // string.
            result_left_st_ind = (left_in_values != null) ? lbLeftValues.SelectedIndex : -1;
            result_node_id = nodes[lbAccs.SelectedIndex];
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
            this.lbLeftTitle = new Label();
            this.lbLeftValues = new ListBox();
            this.lbAccsTitle = new Label();
            this.lbAccs = new ListBox();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            this.lbLeftTitle.AutoSize = true;
            this.lbLeftTitle.Location = new Point(12, 9);
            this.lbLeftTitle.Name = "lbLeftTitle";
            this.lbLeftTitle.Text = "Поток отчетности:";
            this.lbLeftValues.Location = new Point(12, 28);
            this.lbLeftValues.Name = "lbLeftValues";
            this.lbLeftValues.Size = new Size(300, 238);
            this.lbLeftValues.TabIndex = 0;
            this.lbAccsTitle.AutoSize = true;
            this.lbAccsTitle.Location = new Point(324, 9);
            this.lbAccsTitle.Name = "lbAccsTitle";
            this.lbAccsTitle.Text = "Учетная запись:";
            this.lbAccs.Location = new Point(324, 28);
            this.lbAccs.Name = "lbAccs";
            this.lbAccs.Size = new Size(300, 238);
            this.lbAccs.TabIndex = 1;
            this.btnOk.Location = new Point(418, 276);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(100, 26);
            this.btnOk.TabIndex = 2;
            this.btnOk.Text = "Подтвердить";
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            this.btnCancel.Location = new Point(524, 276);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(100, 26);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Отмена";
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(636, 314);
            this.Controls.Add(this.lbLeftTitle);
            this.Controls.Add(this.lbLeftValues);
            this.Controls.Add(this.lbAccsTitle);
            this.Controls.Add(this.lbAccs);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CFormDlgSelP5Acc";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Load += new EventHandler(this.CFormDlgSelP5Acc_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
