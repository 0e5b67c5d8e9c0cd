/*
 * A dialog for extraction options: a target folder and whether to overwrite existing files. The
 * caller sets the public fields before showing it, and Load copies them into the controls. OK
 * checks the input and writes the results back into the same fields, so the fields serve as both
 * input and output. Cancel, or an OK that fails the check, leaves them as they were. The folder
 * controls are usable only when allow_user_dir_sel is set.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace ixvobex
{
    /// <summary>
    /// Параметры извлечения зарезервированных файлов: папка назначения (только при
    /// allow_user_dir_sel) и перезапись существующих файлов.
    /// </summary>
    internal class CFormFileExtract : Form
    {
        public bool allow_user_dir_sel = false;
        public bool overwrite_files = false;
        /// <summary>
        /// Stays empty unless folder choice is allowed and OK succeeds.
        /// </summary>
        public string selected_user_dir = "";

        public CFormFileExtract()
        {
            InitializeComponent();
        }

        private void CFormFileExtract_Load(object sender, EventArgs e)
        {
            lbDir.Enabled = allow_user_dir_sel;
            edtDir.Enabled = allow_user_dir_sel;
            btnSelDir.Enabled = allow_user_dir_sel;
            // With folder choice off, the box shows placeholder text. That text never reaches
            // selected_user_dir, because OK skips the folder branch in that mode.
            if (!allow_user_dir_sel)
            {
                edtDir.Text = "<в исходные папки файлов>";
            }
            cbOverwrite.Checked = overwrite_files;
        }

        private void btnSelDir_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog dlg = new FolderBrowserDialog();
            // Browsing starts from whatever is typed in the box. The result replaces the text only
            // when the user confirms.
            dlg.SelectedPath = edtDir.Text;
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                edtDir.Text = dlg.SelectedPath;
            }
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            if (allow_user_dir_sel)
            {
                // The trimmed text must be non-blank and an existing folder. Otherwise an error is
                // shown, the method returns, and the dialog stays open with no field changed.
                if (edtDir.Text.Trim() == "" || !Directory.Exists(edtDir.Text.Trim()))
                {
                    base_utils.ShowErrorMessage("Папка для сохранения файлов не найдена!", "");
                    return;
                }
                selected_user_dir = edtDir.Text.Trim();
            }
            // Written on every successful OK, in either folder mode.
            overwrite_files = cbOverwrite.Checked;
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        private Label lbDir;
        private TextBox edtDir;
        private Button btnSelDir;
        private CheckBox cbOverwrite;
        private Button btnOk;
        private Button btnCancel;

        private void InitializeComponent()
        {
            this.lbDir = new System.Windows.Forms.Label();
            this.edtDir = new System.Windows.Forms.TextBox();
            this.btnSelDir = new System.Windows.Forms.Button();
            this.cbOverwrite = new System.Windows.Forms.CheckBox();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lbDir
            // 
            this.lbDir.AutoSize = true;
            this.lbDir.Location = new System.Drawing.Point(12, 12);
            this.lbDir.Name = "lbDir";
            this.lbDir.TabIndex = 0;
            this.lbDir.Text = "Папка для сохранения файлов:";
            // 
            // edtDir
            // 
            this.edtDir.Location = new System.Drawing.Point(12, 32);
            this.edtDir.Name = "edtDir";
            this.edtDir.Size = new System.Drawing.Size(400, 20);
            this.edtDir.TabIndex = 1;
            // 
            // btnSelDir
            // 
            this.btnSelDir.Location = new System.Drawing.Point(418, 30);
            this.btnSelDir.Name = "btnSelDir";
            this.btnSelDir.Size = new System.Drawing.Size(30, 23);
            this.btnSelDir.TabIndex = 2;
            this.btnSelDir.Text = "...";
            this.btnSelDir.UseVisualStyleBackColor = true;
            this.btnSelDir.Click += new System.EventHandler(this.btnSelDir_Click);
            // 
            // cbOverwrite
            // 
            this.cbOverwrite.AutoSize = true;
            this.cbOverwrite.Location = new System.Drawing.Point(12, 64);
            this.cbOverwrite.Name = "cbOverwrite";
            this.cbOverwrite.TabIndex = 3;
            this.cbOverwrite.Text = "Перезаписывать существующие файлы";
            // 
            // btnOk
            // 
            this.btnOk.Location = new System.Drawing.Point(272, 96);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(85, 25);
            this.btnOk.TabIndex = 4;
            this.btnOk.Text = "OK";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(363, 96);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(85, 25);
            this.btnCancel.TabIndex = 5;
            this.btnCancel.Text = "Отмена";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // CFormFileExtract
            // 
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(460, 132);
            this.Controls.Add(this.lbDir);
            this.Controls.Add(this.edtDir);
            this.Controls.Add(this.btnSelDir);
            this.Controls.Add(this.cbOverwrite);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CFormFileExtract";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Извлечение зарезервированных файлов";
            this.Load += new System.EventHandler(this.CFormFileExtract_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
