/*
 * Modal dialog that edits a subscriber object of one configuration: its name and two key strings.
 * The caller sets w_contact and w_parent, and optionally is_new, before showing it. Load fills the
 * boxes, including the parent's name in a read-only box. On OK the name syntax is checked first,
 * then the name and both keys are checked against the shared data under its lock. The contact is
 * changed only when all of these checks pass.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ixvobex
{
    /// <summary>
    /// Edits a Verba subscriber: name, signature key and encryption key of the configuration
    /// w_parent. w_contact is changed in place on OK, and was_ok tells the caller so.
    /// </summary>
    public class CFormWContactEdit : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label lbParent;
        private TextBox edtParent;
        private Label lbName;
        private TextBox edtName;
        private Label lbSgnKey;
        private TextBox edtSgnKey;
        private Label lbEnKey;
        private TextBox edtEnKey;
        private Button btnOk;
        private Button btnCancel;

        /// <summary>
        /// Only chooses the window title.
        /// </summary>
        public bool is_new = false;
        /// <summary>
        /// Must be non-null before the form loads. Its id is passed to the name check, and it
        /// receives the new values on OK.
        /// </summary>
        public RCWerbaContact w_contact = null;
        /// <summary>
        /// Must be non-null before the form loads. It is used only for its name in the read-only
        /// box and for its id in both key checks; it is never changed.
        /// </summary>
        public RCWerbaConf w_parent = null;
        public bool was_ok = false;

        public CFormWContactEdit()
        {
            InitializeComponent();
        }

        private void CFormWContactEdit_Load(object sender, EventArgs e)
        {
            this.Text = is_new ? "Добавление нового абонента СКЗИ-Верба:" : "Редактирование абонента СКЗИ-Верба:";
            edtParent.Text = w_parent.get_name();
            edtName.Text = w_contact.get_name();
            edtSgnKey.Text = w_contact.get_sgnkey_full_st();
            edtEnKey.Text = w_contact.get_enkey_full_st();
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            string s_name = edtName.Text.Trim();
            string s_sgn = edtSgnKey.Text.Trim();
            string s_en = edtEnKey.Text.Trim();
            if (!base_utils.check_str_for_contact_names(s_name))
            {
                base_utils.ShowErrorMessage("Необходимо задать мнемоническое имя абонента (буквы, цифры, пробел, '-' и '_')!", "");
                return;
            }
            // Both keys must carry the series of the parent configuration.
            bool is_ok = true;
            // Holds the checker's message, so that it can be shown after the lock is released.
            string s_err = "";
            lock (TrGlobal.f_data_global_locker)
            {
                RCfDataChecker checker = TrGlobal.f_data_global.create_checker();
                // The checks stop at the first failure, and get_last_err_string reports that one.
                if (!checker.check_wcontact_name(s_name, w_contact.get_id())
                    || !checker.check_wcontact_sgn_key(s_sgn, w_parent.get_id())
                    || !checker.check_wcontact_en_key(s_en, w_parent.get_id()))
                {
                    is_ok = false;
                    s_err = checker.get_last_err_string();
                }
            }
            if (!is_ok)
            {
                base_utils.ShowErrorMessage(s_err, "");
                return;
            }
            w_contact.set_name(s_name);
            w_contact.set_sgnkey(s_sgn);
            w_contact.set_enkey(s_en);
            // Called only after all three setters, so it sees the new name and both new keys.
            w_contact.update_fields();
            was_ok = true;
            this.DialogResult = DialogResult.OK;
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            was_ok = false;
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
        /// edtParent is read-only and skipped by Tab, so focus starts in the name box. Enter runs
        /// the OK checks and Escape runs btnCancel_Click.
        /// </summary>
        private void InitializeComponent()
        {
            this.lbParent = new Label();
            this.edtParent = new TextBox();
            this.lbName = new Label();
            this.edtName = new TextBox();
            this.lbSgnKey = new Label();
            this.edtSgnKey = new TextBox();
            this.lbEnKey = new Label();
            this.edtEnKey = new TextBox();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            this.lbParent.AutoSize = true;
            this.lbParent.Location = new Point(12, 15);
            this.lbParent.Name = "lbParent";
            this.lbParent.Text = "Конфигурация:";
            this.edtParent.Location = new Point(150, 12);
            this.edtParent.Name = "edtParent";
            this.edtParent.ReadOnly = true;
            this.edtParent.Size = new Size(300, 20);
            this.edtParent.TabStop = false;
            this.lbName.AutoSize = true;
            this.lbName.Location = new Point(12, 41);
            this.lbName.Name = "lbName";
            this.lbName.Text = "Имя абонента:";
            this.edtName.Location = new Point(150, 38);
            this.edtName.Name = "edtName";
            this.edtName.Size = new Size(300, 20);
            this.edtName.TabIndex = 0;
            this.lbSgnKey.AutoSize = true;
            this.lbSgnKey.Location = new Point(12, 67);
            this.lbSgnKey.Name = "lbSgnKey";
            this.lbSgnKey.Text = "Ключ подписи:";
            this.edtSgnKey.Location = new Point(150, 64);
            this.edtSgnKey.Name = "edtSgnKey";
            this.edtSgnKey.Size = new Size(300, 20);
            this.edtSgnKey.TabIndex = 1;
            this.lbEnKey.AutoSize = true;
            this.lbEnKey.Location = new Point(12, 93);
            this.lbEnKey.Name = "lbEnKey";
            this.lbEnKey.Text = "Ключ шифрования:";
            this.edtEnKey.Location = new Point(150, 90);
            this.edtEnKey.Name = "edtEnKey";
            this.edtEnKey.Size = new Size(300, 20);
            this.edtEnKey.TabIndex = 2;
            this.btnOk.Location = new Point(244, 124);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(100, 26);
            this.btnOk.TabIndex = 3;
            this.btnOk.Text = "Подтвердить";
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            this.btnCancel.Location = new Point(350, 124);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(100, 26);
            this.btnCancel.TabIndex = 4;
            this.btnCancel.Text = "Отмена";
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(462, 162);
            this.Controls.Add(this.lbParent);
            this.Controls.Add(this.edtParent);
            this.Controls.Add(this.lbName);
            this.Controls.Add(this.edtName);
            this.Controls.Add(this.lbSgnKey);
            this.Controls.Add(this.edtSgnKey);
            this.Controls.Add(this.lbEnKey);
            this.Controls.Add(this.edtEnKey);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CFormWContactEdit";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Load += new EventHandler(this.CFormWContactEdit_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
