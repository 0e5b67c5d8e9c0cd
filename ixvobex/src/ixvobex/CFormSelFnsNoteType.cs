/*
 * Shows a list of strings with the first one preselected, and on OK or double-click stores the
 * selected text for get_result. The caption field is read in Load, not in the constructor, so a
 * caller can set it between construction and ShowDialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ixvobex
{
    /// <summary>
    /// Picks one string out of the list handed to the constructor (sub-types of a notification,
    /// streams to attach or to exclude).
    /// </summary>
    public class CFormSelFnsNoteType : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label lbCaption;
        private ListBox lbItems;
        private Button btnOk;
        private Button btnCancel;

        /// <summary>
        /// Text shown above the list; set before ShowDialog.
        /// </summary>
        public string caption = "Выберите тип:";

        /// <summary>
        /// Written only in btnOk_Click, after a row has been selected.
        /// </summary>
        protected string result = "";

        public CFormSelFnsNoteType(List<string> items)
        {
            InitializeComponent();
            for (int i = 0; i < items.Count; i++)
                lbItems.Items.Add(items[i]);
            // With an empty list nothing is selected, so OK shows the error instead of closing.
            if (lbItems.Items.Count > 0)
                lbItems.SelectedIndex = 0;
        }

        /// <summary>
        /// The chosen string, or "" when nothing was chosen.
        /// </summary>
        public string get_result()
        {
            return result;
        }

        private void CFormSelFnsNoteType_Load(object sender, EventArgs e)
        {
            lbCaption.Text = caption;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            if (lbItems.SelectedIndex == -1)
            {
                base_utils.ShowErrorMessage("Необходимо выбрать элемент из списка!", "");
                return;
            }
            // The item's ToString is returned; for the string items added here that is the string
            // itself.
            result = lbItems.SelectedItem.ToString();
            this.DialogResult = DialogResult.OK;
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            Close();
        }

        private void lbItems_DoubleClick(object sender, EventArgs e)
        {
            // A double-click goes through the same check and close as the OK button.
            btnOk_Click(sender, e);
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
            this.lbItems = new ListBox();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            this.lbCaption.AutoSize = true;
            this.lbCaption.Location = new Point(12, 9);
            this.lbCaption.Name = "lbCaption";
            this.lbItems.Location = new Point(12, 28);
            this.lbItems.Name = "lbItems";
            this.lbItems.Size = new Size(460, 212);
            this.lbItems.TabIndex = 0;
            this.lbItems.DoubleClick += new EventHandler(this.lbItems_DoubleClick);
            this.btnOk.Location = new Point(266, 250);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(100, 26);
            this.btnOk.TabIndex = 1;
            this.btnOk.Text = "Подтвердить";
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            this.btnCancel.Location = new Point(372, 250);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(100, 26);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Отмена";
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(484, 288);
            this.Controls.Add(this.lbCaption);
            this.Controls.Add(this.lbItems);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CFormSelFnsNoteType";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Выбор";
            this.Load += new EventHandler(this.CFormSelFnsNoteType_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
