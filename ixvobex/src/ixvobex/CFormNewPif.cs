/*
 * Collects a fund code, an alias and a folder in a modal dialog and hands them back through public
 * fields. The caller should read pif_code, pif_alias and pif_dir only when ShowDialog returns OK.
 * OK refuses an empty or blank code, shows an error and keeps the dialog open. Alias and folder
 * may be left empty. The small button beside the folder box opens a folder picker.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ixvobex
{
    /// <summary>
    /// Asks for the code, alias and destination folder of a new fund (PIF).
    /// </summary>
    public class CFormNewPif : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label lbCode;
        private TextBox edtCode;
        private Label lbAlias;
        private TextBox edtAlias;
        private Label lbDir;
        private TextBox edtDir;
        private Button btnDir;
        private Button btnOk;
        private Button btnCancel;

        /// <summary>
        /// The entered values after OK.
        /// </summary>
        public string pif_code = "";
        public string pif_alias = "";
        public string pif_dir = "";

        public CFormNewPif()
        {
            InitializeComponent();
        }

        private void btnDir_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog dlg = new FolderBrowserDialog();
            // The typed path is preset in the picker only when that folder exists; otherwise the
            // picker opens at its default location and the typed text is kept unless a folder is
            // chosen.
            if (System.IO.Directory.Exists(edtDir.Text))
                dlg.SelectedPath = edtDir.Text;
            if (dlg.ShowDialog() == DialogResult.OK)
                edtDir.Text = dlg.SelectedPath;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // A code of only spaces counts as empty, since the check runs on the trimmed text.
            if (edtCode.Text.Trim() == "")
            {
                base_utils.ShowErrorMessage("Необходимо задать код ПИФ!", "");
                return;
            }
            // Each value is stored trimmed, so " A1 " is returned as "A1"; cancelling leaves all
            // three fields at their initial empty strings.
            pif_code = edtCode.Text.Trim();
            pif_alias = edtAlias.Text.Trim();
            pif_dir = edtDir.Text.Trim();
            // Setting DialogResult before Close is what makes ShowDialog report OK to the caller.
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
            this.lbCode = new Label();
            this.edtCode = new TextBox();
            this.lbAlias = new Label();
            this.edtAlias = new TextBox();
            this.lbDir = new Label();
            this.edtDir = new TextBox();
            this.btnDir = new Button();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            this.lbCode.AutoSize = true;
            this.lbCode.Location = new Point(12, 15);
            this.lbCode.Name = "lbCode";
            this.lbCode.Text = "Код ПИФ:";
            this.edtCode.Location = new Point(120, 12);
            this.edtCode.Name = "edtCode";
            this.edtCode.Size = new Size(320, 20);
            this.edtCode.TabIndex = 0;
            this.lbAlias.AutoSize = true;
            this.lbAlias.Location = new Point(12, 41);
            this.lbAlias.Name = "lbAlias";
            this.lbAlias.Text = "Псевдоним:";
            this.edtAlias.Location = new Point(120, 38);
            this.edtAlias.Name = "edtAlias";
            this.edtAlias.Size = new Size(320, 20);
            this.edtAlias.TabIndex = 1;
            this.lbDir.AutoSize = true;
            this.lbDir.Location = new Point(12, 67);
            this.lbDir.Name = "lbDir";
            this.lbDir.Text = "Каталог:";
            this.edtDir.Location = new Point(120, 64);
            this.edtDir.Name = "edtDir";
            this.edtDir.Size = new Size(290, 20);
            this.edtDir.TabIndex = 2;
            this.btnDir.Location = new Point(414, 63);
            this.btnDir.Name = "btnDir";
            this.btnDir.Size = new Size(26, 22);
            this.btnDir.TabIndex = 3;
            this.btnDir.Text = "...";
            this.btnDir.Click += new EventHandler(this.btnDir_Click);
            this.btnOk.Location = new Point(234, 100);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(100, 26);
            this.btnOk.TabIndex = 4;
            this.btnOk.Text = "Подтвердить";
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            this.btnCancel.Location = new Point(340, 100);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(100, 26);
            this.btnCancel.TabIndex = 5;
            this.btnCancel.Text = "Отмена";
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(452, 138);
            this.Controls.Add(this.lbCode);
            this.Controls.Add(this.edtCode);
            this.Controls.Add(this.lbAlias);
            this.Controls.Add(this.edtAlias);
            this.Controls.Add(this.lbDir);
            this.Controls.Add(this.edtDir);
            this.Controls.Add(this.btnDir);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CFormNewPif";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Новый ПИФ";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
