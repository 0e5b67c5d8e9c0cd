/*
 * Fills a checked list from a sorted GUID-to-name map and, on OK, maps the checked rows back to
 * GUIDs through a parallel list. guids and the list items are added in the same loop, so row i of
 * the list matches entry i of guids. OK refuses to close while nothing is checked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ixvobex
{
    /// <summary>
    /// Picks one or more rules from a list keyed by rule GUID (value: rule name).
    /// </summary>
    public class CFormSelEPVVRule : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label lbCaption;
        private CheckedListBox clbRules;
        private Button btnOk;
        private Button btnCancel;

        /// <summary>
        /// GUIDs of the checked rules after OK.
        /// </summary>
        public List<string> user_selected_guids = new List<string>();

        /// <summary>
        /// Aligned row by row with clbRules.Items; the list is not sorted and neither side is
        /// changed after construction, so CheckedIndices can index it directly.
        /// </summary>
        protected List<string> guids = new List<string>();

        public CFormSelEPVVRule(SortedList<string, string> rules, string caption)
        {
            InitializeComponent();
            lbCaption.Text = caption;
            foreach (KeyValuePair<string, string> kv in rules)
            {
                guids.Add(kv.Key);
                clbRules.Items.Add(kv.Value);
            }
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // Cleared first, so when a refused OK is followed by another try, GUIDs from the
            // earlier pass are not kept.
            user_selected_guids.Clear();
            for (int i = 0; i < clbRules.CheckedIndices.Count; i++)
                user_selected_guids.Add(guids[clbRules.CheckedIndices[i]]);
            if (user_selected_guids.Count == 0)
            {
                base_utils.ShowErrorMessage("Необходимо отметить хотя бы одно правило!", "");
                return;
            }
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
            this.lbCaption = new Label();
            this.clbRules = new CheckedListBox();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            this.lbCaption.AutoSize = true;
            this.lbCaption.Location = new Point(12, 9);
            this.lbCaption.Name = "lbCaption";
            this.clbRules.CheckOnClick = true;
            this.clbRules.Location = new Point(12, 28);
            this.clbRules.Name = "clbRules";
            this.clbRules.Size = new Size(460, 214);
            this.clbRules.TabIndex = 0;
            this.btnOk.Location = new Point(266, 252);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(100, 26);
            this.btnOk.TabIndex = 1;
            this.btnOk.Text = "Подтвердить";
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            this.btnCancel.Location = new Point(372, 252);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(100, 26);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Отмена";
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(484, 290);
            this.Controls.Add(this.lbCaption);
            this.Controls.Add(this.clbRules);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CFormSelEPVVRule";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Выбор правил";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
