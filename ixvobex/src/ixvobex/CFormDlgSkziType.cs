/*
 * The three radio buttons share the form as their container and so act as one group, with
 * Сигнатура checked at start. OK copies the Верба and Сигнатура states into the public flags and
 * closes with DialogResult.OK. Cancel leaves the flags at their initial false, so callers must
 * check the dialog result before reading them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ixvobex
{
    /// <summary>
    /// Asks which kind of SKZI configuration to create: Верба, Сигнатура or КриптоПро (the last
    /// one when both was_werba and was_signa are false after OK).
    /// </summary>
    public class CFormDlgSkziType : Form
    {
        private System.ComponentModel.IContainer components = null;
        private RadioButton rbWerba;
        private RadioButton rbSigna;
        private RadioButton rbCryptoPro;
        private Button btnOk;
        private Button btnCancel;

        public bool was_werba = false;
        public bool was_signa = false;

        public CFormDlgSkziType()
        {
            InitializeComponent();
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            was_werba = rbWerba.Checked;
            was_signa = rbSigna.Checked;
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

        /// <summary>
        /// The CryptoPro caption is built from RCCryptoConf.DefaultCproConfName rather than from
        /// fixed text.
        /// </summary>
        private void InitializeComponent()
        {
            this.rbWerba = new RadioButton();
            this.rbSigna = new RadioButton();
            this.rbCryptoPro = new RadioButton();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            this.rbWerba.AutoSize = true;
            this.rbWerba.Location = new Point(16, 14);
            this.rbWerba.Name = "rbWerba";
            this.rbWerba.TabIndex = 0;
            this.rbWerba.Text = "СКЗИ Верба";
            this.rbSigna.AutoSize = true;
            this.rbSigna.Checked = true;
            this.rbSigna.Location = new Point(16, 38);
            this.rbSigna.Name = "rbSigna";
            this.rbSigna.TabIndex = 1;
            this.rbSigna.TabStop = true;
            this.rbSigna.Text = "СКЗИ Сигнатура";
            this.rbCryptoPro.AutoSize = true;
            this.rbCryptoPro.Location = new Point(16, 62);
            this.rbCryptoPro.Name = "rbCryptoPro";
            this.rbCryptoPro.TabIndex = 2;
            this.rbCryptoPro.Text = "СКЗИ " + RCCryptoConf.DefaultCproConfName;
            this.btnOk.Location = new Point(66, 96);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(100, 26);
            this.btnOk.TabIndex = 3;
            this.btnOk.Text = "Подтвердить";
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            this.btnCancel.Location = new Point(172, 96);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(100, 26);
            this.btnCancel.TabIndex = 4;
            this.btnCancel.Text = "Отмена";
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(284, 134);
            this.Controls.Add(this.rbWerba);
            this.Controls.Add(this.rbSigna);
            this.Controls.Add(this.rbCryptoPro);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CFormDlgSkziType";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Тип конфигурации СКЗИ";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
