/*
 * Loads a caller-supplied RCSignaConf into the controls on Load and keeps the store and profile
 * boxes enabled only for the init mode that uses them. On OK it validates in a fixed order: the
 * name's characters, then the fields the chosen mode needs, then the global checker under its
 * lock. The setters and was_ok are reached only when all three pass. s_conf is null by default, so
 * the caller has to assign it before the form is shown, because Load reads it at once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ixvobex
{
    /// <summary>
    /// Edits a Signatura configuration: name, how the SKZI is initialised (system default, three
    /// parameters or a profile), silent key loading and the 2023 algorithms. s_conf is changed in
    /// place on OK, and was_ok tells the caller so.
    /// </summary>
    public class CFormSConfEdit : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label lbName;
        private TextBox edtName;
        private GroupBox gbInit;
        private RadioButton rbInitDefault;
        private RadioButton rbInit3p;
        private RadioButton rbInitProfile;
        private Label lbPStore;
        private TextBox edtPStore;
        private Label lbLStore;
        private TextBox edtLStore;
        private Label lbLdap;
        private TextBox edtLdap;
        private Label lbProfile;
        private TextBox edtProfile;
        private CheckBox cbSilentLoad;
        private CheckBox cbUse2023;
        private Button btnOk;
        private Button btnCancel;

        /// <summary>
        /// Only picks the window title in Load; nothing in the OK path reads it.
        /// </summary>
        public bool is_new = false;
        public RCSignaConf s_conf = null;
        /// <summary>
        /// Set true only after every check in btnOk_Click passes and s_conf has been written;
        /// Cancel sets it back to false.
        /// </summary>
        public bool was_ok = false;

        public CFormSConfEdit()
        {
            InitializeComponent();
        }

        private void CFormSConfEdit_Load(object sender, EventArgs e)
        {
            this.Text = is_new ? "Новая конфигурация СКЗИ-Сигнатура" : "Редактирование конфигурации СКЗИ-Сигнатура";
            edtName.Text = s_conf.get_name();
            // A null from these getters is shown as empty text in the box.
            edtPStore.Text = s_conf.get_p_store() ?? "";
            edtLStore.Text = s_conf.get_l_store() ?? "";
            edtLdap.Text = s_conf.get_ldap() ?? "";
            edtProfile.Text = s_conf.get_profile() ?? "";
            RCSignaConf.SIGNA_INIT_TYPE it = s_conf.get_init_type();
            // Each button is set from its own comparison, so an init type matching none of the
            // three leaves all unchecked, and OK then takes the default-init branch.
            rbInitProfile.Checked = (it == RCSignaConf.SIGNA_INIT_TYPE.SIGNA_INIT_BY_PROFILE);
            rbInit3p.Checked = (it == RCSignaConf.SIGNA_INIT_TYPE.SIGNA_INIT_BY_3PAR);
            rbInitDefault.Checked = (it == RCSignaConf.SIGNA_INIT_TYPE.SIGNA_INIT_NULL);
            cbSilentLoad.Checked = s_conf.get_silent_load_flag();
            cbUse2023.Checked = s_conf.is_use_2023_algs();
            // Called explicitly because CheckedChanged fires only on a change: if no button became
            // checked, no event ran and all four boxes would keep their designer state, which is
            // enabled.
            update_init_ctrls();
        }

        /// <summary>
        /// Enables the three store boxes only in three-parameter mode and the profile box only in
        /// profile mode; in default mode all four are disabled, but their text is kept.
        /// </summary>
        protected void update_init_ctrls()
        {
            edtPStore.Enabled = rbInit3p.Checked;
            edtLStore.Enabled = rbInit3p.Checked;
            edtLdap.Enabled = rbInit3p.Checked;
            edtProfile.Enabled = rbInitProfile.Checked;
        }

        /// <summary>
        /// Shared by all three radio buttons; it also runs during Load as each Checked value is
        /// assigned.
        /// </summary>
        private void rbInit_CheckedChanged(object sender, EventArgs e)
        {
            update_init_ctrls();
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // The trimmed name is both checked and stored, so leading or trailing spaces never
            // reach s_conf.
            string s_name = edtName.Text.Trim();
            if (!base_utils.check_str_for_contact_names(s_name))
            {
                base_utils.ShowErrorMessage("Необходимо задать имя конфигурации (буквы, цифры, пробел, '-' и '_')!", "");
                return;
            }
            // LDAP may stay blank; in three-parameter mode only the two stores must be non-blank.
            if (rbInit3p.Checked && (edtPStore.Text.Trim() == "" || edtLStore.Text.Trim() == ""))
            {
                base_utils.ShowErrorMessage("Необходимо задать оба хранилища ключей!", "");
                return;
            }
            if (rbInitProfile.Checked && edtProfile.Text.Trim() == "")
            {
                base_utils.ShowErrorMessage("Необходимо задать имя профиля!", "");
                return;
            }
            // The name is checked on a new object with the same id, so a refused name leaves
            // s_conf untouched.
            string s_err = "";
            bool name_ok = true;
            // The checker comes from the shared global data, so it is built and run under that
            // data's lock; the error dialog is shown only after the lock is released.
            lock (TrGlobal.f_data_global_locker)
            {
                name_ok = TrGlobal.f_data_global.create_checker().check_signa_conf(new RCSignaConf(s_conf.get_id(), s_name), ref s_err);
            }
            if (!name_ok)
            {
                base_utils.ShowErrorMessage(s_err, "");
                return;
            }
            s_conf.set_name(s_name);
            // Exactly one init setter runs, chosen by the checked button; with none checked the
            // default setter is used.
            if (rbInit3p.Checked)
                s_conf.set_init_3p(edtPStore.Text.Trim(), edtLStore.Text.Trim(), edtLdap.Text.Trim());
            else if (rbInitProfile.Checked)
                s_conf.set_init_prof(edtProfile.Text.Trim());
            else
                s_conf.set_default_system_init();
            s_conf.set_silent_load_flag(cbSilentLoad.Checked);
            s_conf.set_use_2023_alg(cbUse2023.Checked);
            was_ok = true;
            this.DialogResult = DialogResult.OK;
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Resetting the flag keeps a caller that reads only was_ok from treating a cancel as a
            // save.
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

        private void InitializeComponent()
        {
            this.lbName = new Label();
            this.edtName = new TextBox();
            this.gbInit = new GroupBox();
            this.rbInitDefault = new RadioButton();
            this.rbInit3p = new RadioButton();
            this.rbInitProfile = new RadioButton();
            this.lbPStore = new Label();
            this.edtPStore = new TextBox();
            this.lbLStore = new Label();
            this.edtLStore = new TextBox();
            this.lbLdap = new Label();
            this.edtLdap = new TextBox();
            this.lbProfile = new Label();
            this.edtProfile = new TextBox();
            this.cbSilentLoad = new CheckBox();
            this.cbUse2023 = new CheckBox();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            this.gbInit.SuspendLayout();
            this.SuspendLayout();
            this.lbName.AutoSize = true;
            this.lbName.Location = new Point(12, 15);
            this.lbName.Name = "lbName";
            this.lbName.Text = "Имя конфигурации:";
            this.edtName.Location = new Point(140, 12);
            this.edtName.Name = "edtName";
            this.edtName.Size = new Size(340, 20);
            this.edtName.TabIndex = 0;
            this.gbInit.Controls.Add(this.rbInitDefault);
            this.gbInit.Controls.Add(this.rbInit3p);
            this.gbInit.Controls.Add(this.lbPStore);
            this.gbInit.Controls.Add(this.edtPStore);
            this.gbInit.Controls.Add(this.lbLStore);
            this.gbInit.Controls.Add(this.edtLStore);
            this.gbInit.Controls.Add(this.lbLdap);
            this.gbInit.Controls.Add(this.edtLdap);
            this.gbInit.Controls.Add(this.rbInitProfile);
            this.gbInit.Controls.Add(this.lbProfile);
            this.gbInit.Controls.Add(this.edtProfile);
            this.gbInit.Location = new Point(12, 40);
            this.gbInit.Name = "gbInit";
            this.gbInit.Size = new Size(468, 196);
            this.gbInit.TabIndex = 1;
            this.gbInit.TabStop = false;
            this.gbInit.Text = "Инициализация СКЗИ";
            this.rbInitDefault.AutoSize = true;
            this.rbInitDefault.Location = new Point(10, 20);
            this.rbInitDefault.Name = "rbInitDefault";
            this.rbInitDefault.TabIndex = 0;
            this.rbInitDefault.Text = "Системные настройки по умолчанию";
            this.rbInitDefault.CheckedChanged += new EventHandler(this.rbInit_CheckedChanged);
            this.rbInit3p.AutoSize = true;
            this.rbInit3p.Location = new Point(10, 44);
            this.rbInit3p.Name = "rbInit3p";
            this.rbInit3p.TabIndex = 1;
            this.rbInit3p.Text = "По хранилищам ключей";
            this.rbInit3p.CheckedChanged += new EventHandler(this.rbInit_CheckedChanged);
            this.lbPStore.AutoSize = true;
            this.lbPStore.Location = new Point(28, 69);
            this.lbPStore.Name = "lbPStore";
            this.lbPStore.Text = "Личное хранилище:";
            this.edtPStore.Location = new Point(160, 66);
            this.edtPStore.Name = "edtPStore";
            this.edtPStore.Size = new Size(296, 20);
            this.edtPStore.TabIndex = 2;
            this.lbLStore.AutoSize = true;
            this.lbLStore.Location = new Point(28, 95);
            this.lbLStore.Name = "lbLStore";
            this.lbLStore.Text = "Локальный справочник:";
            this.edtLStore.Location = new Point(160, 92);
            this.edtLStore.Name = "edtLStore";
            this.edtLStore.Size = new Size(296, 20);
            this.edtLStore.TabIndex = 3;
            this.lbLdap.AutoSize = true;
            this.lbLdap.Location = new Point(28, 121);
            this.lbLdap.Name = "lbLdap";
            this.lbLdap.Text = "LDAP:";
            this.edtLdap.Location = new Point(160, 118);
            this.edtLdap.Name = "edtLdap";
            this.edtLdap.Size = new Size(296, 20);
            this.edtLdap.TabIndex = 4;
            this.rbInitProfile.AutoSize = true;
            this.rbInitProfile.Location = new Point(10, 144);
            this.rbInitProfile.Name = "rbInitProfile";
            this.rbInitProfile.TabIndex = 5;
            this.rbInitProfile.Text = "По профилю";
            this.rbInitProfile.CheckedChanged += new EventHandler(this.rbInit_CheckedChanged);
            this.lbProfile.AutoSize = true;
            this.lbProfile.Location = new Point(28, 169);
            this.lbProfile.Name = "lbProfile";
            this.lbProfile.Text = "Имя профиля:";
            this.edtProfile.Location = new Point(160, 166);
            this.edtProfile.Name = "edtProfile";
            this.edtProfile.Size = new Size(296, 20);
            this.edtProfile.TabIndex = 6;
            this.cbSilentLoad.AutoSize = true;
            this.cbSilentLoad.Location = new Point(12, 244);
            this.cbSilentLoad.Name = "cbSilentLoad";
            this.cbSilentLoad.TabIndex = 2;
            this.cbSilentLoad.Text = "Загружать ключи без запросов пользователю";
            this.cbUse2023.AutoSize = true;
            this.cbUse2023.Location = new Point(12, 268);
            this.cbUse2023.Name = "cbUse2023";
            this.cbUse2023.TabIndex = 3;
            this.cbUse2023.Text = "Использовать алгоритмы 2023 (Кузнечик)";
            this.btnOk.Location = new Point(274, 298);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(100, 26);
            this.btnOk.TabIndex = 4;
            this.btnOk.Text = "Подтвердить";
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            this.btnCancel.Location = new Point(380, 298);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(100, 26);
            this.btnCancel.TabIndex = 5;
            this.btnCancel.Text = "Отмена";
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(492, 336);
            this.Controls.Add(this.lbName);
            this.Controls.Add(this.edtName);
            this.Controls.Add(this.gbInit);
            this.Controls.Add(this.cbSilentLoad);
            this.Controls.Add(this.cbUse2023);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CFormSConfEdit";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Load += new EventHandler(this.CFormSConfEdit_Load);
            this.gbInit.ResumeLayout(false);
            this.gbInit.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
