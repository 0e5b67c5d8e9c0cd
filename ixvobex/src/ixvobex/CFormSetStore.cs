/*
 * Modal dialog with two radio buttons for the certificate store; OK copies their checked states
 * into use_my and use_other. Both flags stay false unless OK is pressed, so callers can tell a
 * cancel from a choice.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ixvobex
{
    /// <summary>
    /// Asks which certificate store to take a certificate from: "Личное" (My) or "Другие
    /// пользователи" (AddressBook). Exactly one of use_my / use_other is true after OK.
    /// </summary>
    public class CFormSetStore : Form
    {
        private System.ComponentModel.IContainer components = null;
        private RadioButton rbMy;
        private RadioButton rbOther;
        private Button btnOk;
        private Button btnCancel;

        public bool use_my = false;
        public bool use_other = false;

        public CFormSetStore()
        {
            InitializeComponent();
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // The two radio buttons share one container, so at most one is checked, and rbMy
            // starts checked.
            use_my = rbMy.Checked;
            use_other = rbOther.Checked;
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
            this.rbMy = new RadioButton();
            this.rbOther = new RadioButton();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            this.rbMy.AutoSize = true;
            this.rbMy.Checked = true;
            this.rbMy.Location = new Point(16, 14);
            this.rbMy.Name = "rbMy";
            this.rbMy.TabIndex = 0;
            this.rbMy.TabStop = true;
            this.rbMy.Text = "Хранилище 'Личное'";
            this.rbOther.AutoSize = true;
            this.rbOther.Location = new Point(16, 38);
            this.rbOther.Name = "rbOther";
            this.rbOther.TabIndex = 1;
            this.rbOther.Text = "Хранилище 'Другие пользователи'";
            this.btnOk.Location = new Point(66, 72);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(100, 26);
            this.btnOk.TabIndex = 2;
            this.btnOk.Text = "Подтвердить";
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            this.btnCancel.Location = new Point(172, 72);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(100, 26);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Отмена";
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(284, 110);
            this.Controls.Add(this.rbMy);
            this.Controls.Add(this.rbOther);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CFormSetStore";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Выбор хранилища сертификатов";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
