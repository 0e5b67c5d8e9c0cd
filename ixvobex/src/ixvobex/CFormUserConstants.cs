/*
 * Modal dialog with nine text boxes, one for each user constant numbered 1 to 9. Load parses
 * add_info into an RCConstContainer and fills each box from get_val. OK builds a fresh container
 * from the non-empty boxes and writes its XML back to add_info. Callers set add_info and
 * user_caption before showing the dialog and read add_info after OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ixvobex
{
    /// <summary>
    /// Edits the user constants of a form (the macros &lt;FORM_C1&gt; to &lt;FORM_C9&gt; of
    /// RCRuntimeStore), kept in the form's add_info as an RCConstContainer.
    /// </summary>
    public class CFormUserConstants : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label[] lbConsts;
        private TextBox[] edtConsts;
        private Button btnOk;
        private Button btnCancel;

        /// <summary>
        /// Window title; set before ShowDialog.
        /// </summary>
        public string user_caption = "Пользовательские константы";
        /// <summary>
        /// The form's add_info: read on Load, replaced on OK ("" when no constant is set).
        /// </summary>
        public string add_info = "";

        /// <summary>
        /// Sets the size of the control arrays, the constant numbering 1..9 and the layout; rows
        /// are 26 pixels apart, so the buttons sit at 12 + 9 * 26 = 246.
        /// </summary>
        protected const int consts_num = 9;

        public CFormUserConstants()
        {
            InitializeComponent();
        }

        private void CFormUserConstants_Load(object sender, EventArgs e)
        {
            this.Text = user_caption;
            // A null add_info is treated as empty.
            RCConstContainer cont = new RCConstContainer(add_info ?? "");
            for (int i = 1; i <= consts_num; i++)
                edtConsts[i - 1].Text = cont.get_val(i);
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // Only filled constants are stored, so an empty field leaves its macro at the default.
            RCConstContainer cont = new RCConstContainer("");
            for (int i = 1; i <= consts_num; i++)
            {
                if (edtConsts[i - 1].Text != "")
                    cont.set_val(i, edtConsts[i - 1].Text);
            }
            add_info = cont.is_empty() ? "" : cont.get_xml();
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
            this.lbConsts = new Label[consts_num];
            this.edtConsts = new TextBox[consts_num];
            this.btnOk = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            for (int i = 0; i < consts_num; i++)
            {
                this.lbConsts[i] = new Label();
                this.lbConsts[i].AutoSize = true;
                this.lbConsts[i].Location = new Point(12, 15 + i * 26);
                this.lbConsts[i].Name = "lbConst" + (i + 1).ToString();
                this.lbConsts[i].Text = "<FORM_C" + (i + 1).ToString() + ">";
                this.edtConsts[i] = new TextBox();
                this.edtConsts[i].Location = new Point(100, 12 + i * 26);
                this.edtConsts[i].Name = "edtConst" + (i + 1).ToString();
                this.edtConsts[i].Size = new Size(360, 20);
                this.edtConsts[i].TabIndex = i;
                this.Controls.Add(this.lbConsts[i]);
                this.Controls.Add(this.edtConsts[i]);
            }
            this.btnOk.Location = new Point(254, 12 + consts_num * 26);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(100, 26);
            this.btnOk.TabIndex = consts_num;
            this.btnOk.Text = "Подтвердить";
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            this.btnCancel.Location = new Point(360, 12 + consts_num * 26);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(100, 26);
            this.btnCancel.TabIndex = consts_num + 1;
            this.btnCancel.Text = "Отмена";
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(472, 50 + consts_num * 26);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CFormUserConstants";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Load += new EventHandler(this.CFormUserConstants_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
