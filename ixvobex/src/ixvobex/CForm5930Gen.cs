/*
 * Builds a throwaway 5930 document of the fixed type on load, only to fill the caption and the
 * default sender and receiver. Generation makes a fresh document, copies in the trimmed edited
 * values and lets the document write itself into the folder, getting back the full file path. Both
 * outcomes are logged through REvent and reported in a message box. The dialog stays open after
 * either one, so another file can be made.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ixvobex
{
    /// <summary>
    /// Generates an outgoing 5930-U request of the type given to the constructor
    /// (lkcb_workflow.RC5930Document) into a chosen folder.
    /// </summary>
    public class CForm5930Gen : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label lbAuthor;
        private TextBox edtAuthor;
        private Label lbReceiver;
        private TextBox edtReceiver;
        private Label lbDir;
        private TextBox edtDir;
        private Button btnDir;
        private Button btnGen;
        private Button btnClose;

        /// <summary>
        /// Set in the constructor before Load runs and used by both Load and generation, so the
        /// defaults shown and the file written are of the same type.
        /// </summary>
        protected lkcb_workflow.EDoc5930InternalType doc_type;

        public CForm5930Gen(lkcb_workflow.EDoc5930InternalType _doc_type)
        {
            doc_type = _doc_type;
            InitializeComponent();
        }

        private void CForm5930Gen_Load(object sender, EventArgs e)
        {
            // This document is not kept, so edits reach the written file only through the text
            // boxes, which generation reads back.
            lkcb_workflow.RC5930Document doc = new lkcb_workflow.RC5930Document(doc_type);
            this.Text = "Сформировать " + lkcb_workflow.ActiveKoReq.DocIntTypeToTagName(doc_type);
            edtAuthor.Text = doc.get_author();
            edtReceiver.Text = doc.get_receiver();
        }

        private void btnDir_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog dlg = new FolderBrowserDialog();
            // The typed folder is preselected only when it exists; otherwise the dialog opens at
            // its own default.
            if (System.IO.Directory.Exists(edtDir.Text))
                dlg.SelectedPath = edtDir.Text;
            if (dlg.ShowDialog() == DialogResult.OK)
                edtDir.Text = dlg.SelectedPath;
        }

        private void btnGen_Click(object sender, EventArgs e)
        {
            string dir = edtDir.Text.Trim();
            // Input made only of spaces counts as empty, and the folder must already exist because
            // nothing here creates it.
            if (dir == "" || !System.IO.Directory.Exists(dir))
            {
                base_utils.ShowErrorMessage("Укажите существующий каталог для сохранения файла!", "");
                return;
            }
            if (edtAuthor.Text.Trim() == "" || edtReceiver.Text.Trim() == "")
            {
                base_utils.ShowErrorMessage("Необходимо задать отправителя и получателя!", "");
                return;
            }
            lkcb_workflow.RC5930Document doc = new lkcb_workflow.RC5930Document(doc_type);
            doc.set_author(edtAuthor.Text.Trim());
            doc.set_receiver(edtReceiver.Text.Trim());
            try
            {
                string f_path = doc.generate(dir);
                new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, "Сформирован файл " + f_path, "").log();
                base_utils.ShowInfoMessage("Сформирован файл:\r\n" + f_path, "");
            }
            catch (Exception ex)
            {
                // The exception text is shown as well as logged, and the form stays open so the
                // user can correct the folder or names and retry.
                new REvent(ex).log();
                base_utils.ShowErrorMessage("Ошибка формирования файла: " + ex.Message, "");
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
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
            this.lbAuthor = new Label();
            this.edtAuthor = new TextBox();
            this.lbReceiver = new Label();
            this.edtReceiver = new TextBox();
            this.lbDir = new Label();
            this.edtDir = new TextBox();
            this.btnDir = new Button();
            this.btnGen = new Button();
            this.btnClose = new Button();
            this.SuspendLayout();
            this.lbAuthor.AutoSize = true;
            this.lbAuthor.Location = new Point(12, 15);
            this.lbAuthor.Name = "lbAuthor";
            this.lbAuthor.Text = "Отправитель (EDAuthor):";
            this.edtAuthor.Location = new Point(170, 12);
            this.edtAuthor.Name = "edtAuthor";
            this.edtAuthor.Size = new Size(150, 20);
            this.edtAuthor.TabIndex = 0;
            this.lbReceiver.AutoSize = true;
            this.lbReceiver.Location = new Point(12, 41);
            this.lbReceiver.Name = "lbReceiver";
            this.lbReceiver.Text = "Получатель (EDReceiver):";
            this.edtReceiver.Location = new Point(170, 38);
            this.edtReceiver.Name = "edtReceiver";
            this.edtReceiver.Size = new Size(150, 20);
            this.edtReceiver.TabIndex = 1;
            this.lbDir.AutoSize = true;
            this.lbDir.Location = new Point(12, 67);
            this.lbDir.Name = "lbDir";
            this.lbDir.Text = "Каталог:";
            this.edtDir.Location = new Point(170, 64);
            this.edtDir.Name = "edtDir";
            this.edtDir.Size = new Size(270, 20);
            this.edtDir.TabIndex = 2;
            this.btnDir.Location = new Point(444, 63);
            this.btnDir.Name = "btnDir";
            this.btnDir.Size = new Size(26, 22);
            this.btnDir.TabIndex = 3;
            this.btnDir.Text = "...";
            this.btnDir.Click += new EventHandler(this.btnDir_Click);
            this.btnGen.Location = new Point(264, 100);
            this.btnGen.Name = "btnGen";
            this.btnGen.Size = new Size(100, 26);
            this.btnGen.TabIndex = 4;
            this.btnGen.Text = "Сформировать";
            this.btnGen.Click += new EventHandler(this.btnGen_Click);
            this.btnClose.Location = new Point(370, 100);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(100, 26);
            this.btnClose.TabIndex = 5;
            this.btnClose.Text = "Закрыть";
            this.btnClose.Click += new EventHandler(this.btnClose_Click);
            this.CancelButton = this.btnClose;
            this.ClientSize = new Size(482, 138);
            this.Controls.Add(this.lbAuthor);
            this.Controls.Add(this.edtAuthor);
            this.Controls.Add(this.lbReceiver);
            this.Controls.Add(this.edtReceiver);
            this.Controls.Add(this.lbDir);
            this.Controls.Add(this.edtDir);
            this.Controls.Add(this.btnDir);
            this.Controls.Add(this.btnGen);
            this.Controls.Add(this.btnClose);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CForm5930Gen";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Load += new EventHandler(this.CForm5930Gen_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
