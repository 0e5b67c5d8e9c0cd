/*
 * Edits four sender fields of a FnsDocPb1 that the caller assigns to pb_settings. The Load handler
 * copies the current values into the text boxes. On OK, the trimmed entries are written to a copy
 * made with the copying constructor, and that copy is checked with check_valid_to_options. Only if
 * no message comes back does pb_settings take the copy. The caller must read pb_settings back
 * after OK, since on success the field refers to a new object rather than the one passed in.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ixvobex
{
    /// <summary>
    /// Edits the sender requisites that go into the PB1 confirmations (name, post, phone,
    /// program version).
    /// </summary>
    public class CFormPbSettings : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label lbFamIo;
        private TextBox edtFamIo;
        private Label lbDolzn;
        private TextBox edtDolzn;
        private Label lbTel;
        private TextBox edtTel;
        private Label lbVersProg;
        private TextBox edtVersProg;
        private Button btnOk;
        private Button btnCancel;

        /// <summary>
        /// Edited in place on OK; set before ShowDialog.
        /// </summary>
        public FnsDocPb1 pb_settings = new FnsDocPb1();

        public CFormPbSettings()
        {
            InitializeComponent();
        }

        private void CFormPbSettings_Load(object sender, EventArgs e)
        {
            edtFamIo.Text = pb_settings.get_fam_io();
            edtDolzn.Text = pb_settings.get_dolzn_otpr();
            edtTel.Text = pb_settings.get_tel_otpr();
            edtVersProg.Text = pb_settings.get_vers_prog();
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // The values are checked on a copy, so a refused input leaves pb_settings as it was.
            FnsDocPb1 tmp = new FnsDocPb1(pb_settings);
            tmp.set_fam_io(edtFamIo.Text.Trim());
            tmp.set_dolzn_otpr(edtDolzn.Text.Trim());
            tmp.set_tel_otpr(edtTel.Text.Trim());
            tmp.set_vers_prog(edtVersProg.Text.Trim());
            string err_msg = "";
            // Any non-empty message counts as a refusal. The message is shown, and the dialog
            // stays open with the user's entries intact.
            tmp.check_valid_to_options(out err_msg);
            if (err_msg != "")
            {
                base_utils.ShowErrorMessage(err_msg, "");
                return;
            }
            // The swap happens only after validation, so Cancel or a refused entry leaves the
            // caller's object untouched.
            pb_settings = tmp;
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
            this.lbFamIo = new Label();
            this.edtFamIo = new TextBox();
            this.lbDolzn = new Label();
            this.edtDolzn = new TextBox();
            this.lbTel = new Label();
            this.edtTel = new TextBox();
            this.lbVersProg = new Label();
            this.edtVersProg = new TextBox();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            this.lbFamIo.AutoSize = true;
            this.lbFamIo.Location = new Point(12, 15);
            this.lbFamIo.Name = "lbFamIo";
            this.lbFamIo.Text = "ФИО отправителя:";
            this.edtFamIo.Location = new Point(150, 12);
            this.edtFamIo.Name = "edtFamIo";
            this.edtFamIo.Size = new Size(300, 20);
            this.edtFamIo.TabIndex = 0;
            this.lbDolzn.AutoSize = true;
            this.lbDolzn.Location = new Point(12, 41);
            this.lbDolzn.Name = "lbDolzn";
            this.lbDolzn.Text = "Должность:";
            this.edtDolzn.Location = new Point(150, 38);
            this.edtDolzn.Name = "edtDolzn";
            this.edtDolzn.Size = new Size(300, 20);
            this.edtDolzn.TabIndex = 1;
            this.lbTel.AutoSize = true;
            this.lbTel.Location = new Point(12, 67);
            this.lbTel.Name = "lbTel";
            this.lbTel.Text = "Телефон:";
            this.edtTel.Location = new Point(150, 64);
            this.edtTel.Name = "edtTel";
            this.edtTel.Size = new Size(300, 20);
            this.edtTel.TabIndex = 2;
            this.lbVersProg.AutoSize = true;
            this.lbVersProg.Location = new Point(12, 93);
            this.lbVersProg.Name = "lbVersProg";
            this.lbVersProg.Text = "Версия программы:";
            this.edtVersProg.Location = new Point(150, 90);
            this.edtVersProg.Name = "edtVersProg";
            this.edtVersProg.Size = new Size(300, 20);
            this.edtVersProg.TabIndex = 3;
            this.btnOk.Location = new Point(244, 124);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(100, 26);
            this.btnOk.TabIndex = 4;
            this.btnOk.Text = "Подтвердить";
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            this.btnCancel.Location = new Point(350, 124);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(100, 26);
            this.btnCancel.TabIndex = 5;
            this.btnCancel.Text = "Отмена";
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(462, 162);
            this.Controls.Add(this.lbFamIo);
            this.Controls.Add(this.edtFamIo);
            this.Controls.Add(this.lbDolzn);
            this.Controls.Add(this.edtDolzn);
            this.Controls.Add(this.lbTel);
            this.Controls.Add(this.edtTel);
            this.Controls.Add(this.lbVersProg);
            this.Controls.Add(this.edtVersProg);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CFormPbSettings";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Реквизиты отправителя подтверждений (PB)";
            this.Load += new EventHandler(this.CFormPbSettings_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
