/*
 * Fills a combo box in Load and, on OK, takes its trimmed text as the result. With caller-supplied
 * items the box is a fixed drop-down list; otherwise it holds the OKUD codes from base_utils and
 * stays editable. custom_items and custom_caption are read in Load, so they must be set before
 * ShowDialog. The first entry is preselected, so OK returns it unless the user changes it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ixvobex
{
    /// <summary>
    /// Picks a reporting form. Without custom_items the list holds the known OKUD codes and any
    /// other code may be typed in; with custom_items only one of those items can be chosen.
    /// </summary>
    public class CFormSelNewForm : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label lbCaption;
        private ComboBox cmbForms;
        private Button btnOk;
        private Button btnCancel;

        /// <summary>
        /// Items offered instead of the OKUD list; set before ShowDialog.
        /// </summary>
        public string[] custom_items = null;
        /// <summary>
        /// Text above the list; empty keeps the default.
        /// </summary>
        public string custom_caption = "";
        /// <summary>
        /// The chosen OKUD code (or item) after OK.
        /// </summary>
        public string result_okud = "";

        public CFormSelNewForm()
        {
            InitializeComponent();
        }

        private void CFormSelNewForm_Load(object sender, EventArgs e)
        {
            if (custom_caption != "")
                lbCaption.Text = custom_caption;
            cmbForms.Items.Clear();
            if (custom_items != null)
            {
                // With DropDownList the combo's Text can only be one of the items or empty, which
                // limits the choice to custom_items.
                cmbForms.DropDownStyle = ComboBoxStyle.DropDownList;
                cmbForms.Items.AddRange(custom_items);
            }
            else
            {
                List<string> codes = null;
                base_utils.get_all_okud_list(out codes);
                cmbForms.Items.AddRange(codes.ToArray());
            }
            if (cmbForms.Items.Count > 0)
                cmbForms.SelectedIndex = 0;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // Text is read instead of SelectedItem, so in the editable OKUD mode a typed code that
            // is not in the list is accepted too.
            string sel = cmbForms.Text.Trim();
            // A blank entry is refused, and so is an empty custom list, where Text stays empty.
            if (sel == "")
            {
                base_utils.ShowErrorMessage("Необходимо указать форму!", "");
                return;
            }
            result_okud = sel;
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
            this.cmbForms = new ComboBox();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            this.lbCaption.AutoSize = true;
            this.lbCaption.Location = new Point(12, 9);
            this.lbCaption.Name = "lbCaption";
            this.lbCaption.Text = "Код формы по ОКУД:";
            this.cmbForms.Location = new Point(12, 28);
            this.cmbForms.Name = "cmbForms";
            this.cmbForms.Size = new Size(360, 21);
            this.cmbForms.TabIndex = 0;
            this.btnOk.Location = new Point(166, 62);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(100, 26);
            this.btnOk.TabIndex = 1;
            this.btnOk.Text = "Подтвердить";
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            this.btnCancel.Location = new Point(272, 62);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(100, 26);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Отмена";
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(384, 100);
            this.Controls.Add(this.lbCaption);
            this.Controls.Add(this.cmbForms);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CFormSelNewForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Выбор формы";
            this.Load += new EventHandler(this.CFormSelNewForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
