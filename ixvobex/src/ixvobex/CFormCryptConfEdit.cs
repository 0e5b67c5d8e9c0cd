/*
 * The caller sets cr_conf and shows the dialog, and Load copies the configuration name
 * (read-only), the cryptcp path and the time stamp server address into the boxes. The browse
 * button only fills the path box. Nothing reaches cr_conf until OK passes its check and writes the
 * trimmed path and address back, so Cancel leaves the object as it was.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ixvobex
{
    /// <summary>
    /// Edits the CryptoPro configuration: the path of the cryptcp utility and the address of the
    /// time stamp server. cr_conf is changed in place on OK.
    /// </summary>
    public class CFormCryptConfEdit : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label lbName;
        private TextBox edtName;
        private Label lbCpPath;
        private TextBox edtCpPath;
        private Button btnCpPath;
        private Label lbTspUrl;
        private TextBox edtTspUrl;
        private Button btnOk;
        private Button btnCancel;

        /// <summary>
        /// Must be assigned before the form is shown, since Load reads it without a null check.
        /// </summary>
        public RCCryptoConf cr_conf = null;

        public CFormCryptConfEdit()
        {
            InitializeComponent();
        }

        private void CFormCryptConfEdit_Load(object sender, EventArgs e)
        {
            edtName.Text = cr_conf.get_name();
            edtCpPath.Text = cr_conf.get_crypt_cp_path;
            edtTspUrl.Text = cr_conf.get_crypt_tsa_url;
        }

        private void btnCpPath_Click(object sender, EventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            // Two filter entries: cryptcp*.exe files first, then any file.
            dlg.Filter = "cryptcp|cryptcp*.exe|Все файлы|*.*";
            dlg.Title = "Укажите утилиту cryptcp";
            if (dlg.ShowDialog() == DialogResult.OK)
                edtCpPath.Text = dlg.FileName;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // Only the path is required; an empty time stamp address is accepted and stored as an
            // empty string.
            if (edtCpPath.Text.Trim() == "")
            {
                base_utils.ShowErrorMessage("Необходимо указать путь к утилите cryptcp!", "");
                return;
            }
            cr_conf.set_crypt_cp_path(edtCpPath.Text.Trim());
            cr_conf.set_tsp_url(edtTspUrl.Text.Trim());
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
            this.lbName = new Label();
            this.edtName = new TextBox();
            this.lbCpPath = new Label();
            this.edtCpPath = new TextBox();
            this.btnCpPath = new Button();
            this.lbTspUrl = new Label();
            this.edtTspUrl = new TextBox();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            this.lbName.AutoSize = true;
            this.lbName.Location = new Point(12, 15);
            this.lbName.Name = "lbName";
            this.lbName.Text = "Конфигурация:";
            this.edtName.Location = new Point(160, 12);
            this.edtName.Name = "edtName";
            this.edtName.ReadOnly = true;
            this.edtName.Size = new Size(340, 20);
            this.edtName.TabStop = false;
            this.lbCpPath.AutoSize = true;
            this.lbCpPath.Location = new Point(12, 41);
            this.lbCpPath.Name = "lbCpPath";
            this.lbCpPath.Text = "Путь к утилите cryptcp:";
            this.edtCpPath.Location = new Point(160, 38);
            this.edtCpPath.Name = "edtCpPath";
            this.edtCpPath.Size = new Size(310, 20);
            this.edtCpPath.TabIndex = 0;
            this.btnCpPath.Location = new Point(474, 37);
            this.btnCpPath.Name = "btnCpPath";
            this.btnCpPath.Size = new Size(26, 22);
            this.btnCpPath.TabIndex = 1;
            this.btnCpPath.Text = "...";
            this.btnCpPath.Click += new EventHandler(this.btnCpPath_Click);
            this.lbTspUrl.AutoSize = true;
            this.lbTspUrl.Location = new Point(12, 67);
            this.lbTspUrl.Name = "lbTspUrl";
            this.lbTspUrl.Text = "Сервер штампов времени:";
            this.edtTspUrl.Location = new Point(160, 64);
            this.edtTspUrl.Name = "edtTspUrl";
            this.edtTspUrl.Size = new Size(340, 20);
            this.edtTspUrl.TabIndex = 2;
            this.btnOk.Location = new Point(294, 100);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(100, 26);
            this.btnOk.TabIndex = 3;
            this.btnOk.Text = "Подтвердить";
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            this.btnCancel.Location = new Point(400, 100);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(100, 26);
            this.btnCancel.TabIndex = 4;
            this.btnCancel.Text = "Отмена";
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(512, 138);
            this.Controls.Add(this.lbName);
            this.Controls.Add(this.edtName);
            this.Controls.Add(this.lbCpPath);
            this.Controls.Add(this.edtCpPath);
            this.Controls.Add(this.btnCpPath);
            this.Controls.Add(this.lbTspUrl);
            this.Controls.Add(this.edtTspUrl);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CFormCryptConfEdit";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Конфигурация СКЗИ Крипто-Про";
            this.Load += new EventHandler(this.CFormCryptConfEdit_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
