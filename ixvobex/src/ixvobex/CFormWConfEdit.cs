/*
 * Modal dialog that shows an existing configuration object, lets the user edit its alias, series
 * number and two folder paths, and writes them back only after every check passes. The caller must
 * set w_conf, and optionally is_new, before the form is shown, because the Load handler reads
 * w_conf to fill the boxes. The browse buttons only replace text in the path boxes. OK trims the
 * four values, checks the alias syntax, then checks all four against the shared data under its
 * lock, and only then calls the setters.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ixvobex
{
    /// <summary>
    /// Edits a Verba configuration (a key series): alias, series number and the paths to the key
    /// base and to the secret keys. w_conf is changed in place on OK, and was_ok tells the caller
    /// so.
    /// </summary>
    public class CFormWConfEdit : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label lbName;
        private TextBox edtName;
        private Label lbSerNumb;
        private TextBox edtSerNumb;
        private Label lbPathBase;
        private TextBox edtPathBase;
        private Button btnPathBase;
        private Label lbPathSecret;
        private TextBox edtPathSecret;
        private Button btnPathSecret;
        private Button btnOk;
        private Button btnCancel;

        /// <summary>
        /// Only chooses the window title in the Load handler.
        /// </summary>
        public bool is_new = false;
        /// <summary>
        /// Must be non-null before the form loads: Load and the OK handler both call its methods
        /// without a null check.
        /// </summary>
        public RCWerbaConf w_conf = null;
        /// <summary>
        /// Stays false unless the OK handler gets through every check, so closing from the title
        /// bar also leaves it false.
        /// </summary>
        public bool was_ok = false;

        public CFormWConfEdit()
        {
            InitializeComponent();
        }

        private void CFormWConfEdit_Load(object sender, EventArgs e)
        {
            this.Text = is_new ? "Новая конфигурация СКЗИ-Верба" : "Редактирование конфигурации СКЗИ-Верба";
            edtName.Text = w_conf.get_name();
            edtSerNumb.Text = w_conf.get_ser_number_st();
            edtPathBase.Text = w_conf.get_path_2_base();
            edtPathSecret.Text = w_conf.get_path_2_secret();
        }

        /// <summary>
        /// The dialog starts in the current folder only when the box names an existing directory;
        /// if the user cancels, the box keeps its text.
        /// </summary>
        private void sel_folder(TextBox edt)
        {
            FolderBrowserDialog dlg = new FolderBrowserDialog();
            if (System.IO.Directory.Exists(edt.Text))
                dlg.SelectedPath = edt.Text;
            if (dlg.ShowDialog() == DialogResult.OK)
                edt.Text = dlg.SelectedPath;
        }

        private void btnPathBase_Click(object sender, EventArgs e)
        {
            sel_folder(edtPathBase);
        }

        private void btnPathSecret_Click(object sender, EventArgs e)
        {
            sel_folder(edtPathSecret);
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            string s_name = edtName.Text.Trim();
            string s_ser = edtSerNumb.Text.Trim();
            string s_base = edtPathBase.Text.Trim();
            string s_secret = edtPathSecret.Text.Trim();
            // The syntax check needs no shared data, so it runs before the lock is taken.
            if (!base_utils.check_str_for_contact_names(s_name))
            {
                base_utils.ShowErrorMessage("Необходимо задать псевдоним конфигурации (буквы, цифры, пробел, '-' и '_')!", "");
                return;
            }
            bool is_ok = true;
            string s_err = "";
            // The lock is held only around the checks; error messages are shown after it is
            // released, so a waiting message box never keeps the shared data locked.
            lock (TrGlobal.f_data_global_locker)
            {
                RCfDataChecker checker = TrGlobal.f_data_global.create_checker();
                // The || chain stops at the first failing check, so get_last_err_string reports
                // that check's error.
                if (!checker.check_wconf_serie_name(s_name, w_conf.get_id())
                    || !checker.check_wconf_serie_number(s_ser, w_conf.get_id())
                    || !checker.check_wconf_path_to_base(s_base)
                    || !checker.check_wconf_path_to_secret(s_secret))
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
            // Reached only when every check passed, so a rejected entry leaves w_conf unchanged.
            w_conf.set_name(s_name);
            w_conf.set_ser_name(s_ser);
            w_conf.set_path_2_base(s_base);
            w_conf.set_path_2_secret(s_secret);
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
        /// The Load handler is attached here and runs at the first show, so fields set after
        /// construction are still used. AcceptButton and CancelButton send Enter to the OK checks
        /// and Escape to btnCancel_Click, and MaxLength stops typed series numbers at 6 characters.
        /// </summary>
        private void InitializeComponent()
        {
            this.lbName = new Label();
            this.edtName = new TextBox();
            this.lbSerNumb = new Label();
            this.edtSerNumb = new TextBox();
            this.lbPathBase = new Label();
            this.edtPathBase = new TextBox();
            this.btnPathBase = new Button();
            this.lbPathSecret = new Label();
            this.edtPathSecret = new TextBox();
            this.btnPathSecret = new Button();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            this.lbName.AutoSize = true;
            this.lbName.Location = new Point(12, 15);
            this.lbName.Name = "lbName";
            this.lbName.Text = "Псевдоним:";
            this.edtName.Location = new Point(160, 12);
            this.edtName.Name = "edtName";
            this.edtName.Size = new Size(340, 20);
            this.edtName.TabIndex = 0;
            this.lbSerNumb.AutoSize = true;
            this.lbSerNumb.Location = new Point(12, 41);
            this.lbSerNumb.Name = "lbSerNumb";
            this.lbSerNumb.Text = "Номер серии (6 цифр):";
            this.edtSerNumb.Location = new Point(160, 38);
            this.edtSerNumb.MaxLength = 6;
            this.edtSerNumb.Name = "edtSerNumb";
            this.edtSerNumb.Size = new Size(100, 20);
            this.edtSerNumb.TabIndex = 1;
            this.lbPathBase.AutoSize = true;
            this.lbPathBase.Location = new Point(12, 67);
            this.lbPathBase.Name = "lbPathBase";
            this.lbPathBase.Text = "Путь к базе ключей:";
            this.edtPathBase.Location = new Point(160, 64);
            this.edtPathBase.Name = "edtPathBase";
            this.edtPathBase.Size = new Size(310, 20);
            this.edtPathBase.TabIndex = 2;
            this.btnPathBase.Location = new Point(474, 63);
            this.btnPathBase.Name = "btnPathBase";
            this.btnPathBase.Size = new Size(26, 22);
            this.btnPathBase.TabIndex = 3;
            this.btnPathBase.Text = "...";
            this.btnPathBase.Click += new EventHandler(this.btnPathBase_Click);
            this.lbPathSecret.AutoSize = true;
            this.lbPathSecret.Location = new Point(12, 93);
            this.lbPathSecret.Name = "lbPathSecret";
            this.lbPathSecret.Text = "Путь к секретным ключам:";
            this.edtPathSecret.Location = new Point(160, 90);
            this.edtPathSecret.Name = "edtPathSecret";
            this.edtPathSecret.Size = new Size(310, 20);
            this.edtPathSecret.TabIndex = 4;
            this.btnPathSecret.Location = new Point(474, 89);
            this.btnPathSecret.Name = "btnPathSecret";
            this.btnPathSecret.Size = new Size(26, 22);
            this.btnPathSecret.TabIndex = 5;
            this.btnPathSecret.Text = "...";
            this.btnPathSecret.Click += new EventHandler(this.btnPathSecret_Click);
            this.btnOk.Location = new Point(294, 124);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(100, 26);
            this.btnOk.TabIndex = 6;
            this.btnOk.Text = "Подтвердить";
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            this.btnCancel.Location = new Point(400, 124);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(100, 26);
            this.btnCancel.TabIndex = 7;
            this.btnCancel.Text = "Отмена";
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(512, 162);
            this.Controls.Add(this.lbName);
            this.Controls.Add(this.edtName);
            this.Controls.Add(this.lbSerNumb);
            this.Controls.Add(this.edtSerNumb);
            this.Controls.Add(this.lbPathBase);
            this.Controls.Add(this.edtPathBase);
            this.Controls.Add(this.btnPathBase);
            this.Controls.Add(this.lbPathSecret);
            this.Controls.Add(this.edtPathSecret);
            this.Controls.Add(this.btnPathSecret);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CFormWConfEdit";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Load += new EventHandler(this.CFormWConfEdit_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
