/*
 * Modal dialog that lists the caller-supplied avail_types by display name, preselects the first,
 * and on confirmation copies the chosen type into selected_type. Fill avail_types before Load; its
 * order becomes the list order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using cb_workflow;

namespace ixvobex
{
    /// <summary>
    /// Picks the sub-type of a controlled event out of avail_types. selected_type stays
    /// EN_WE_TYPE_NOT_SET unless the dialog is confirmed.
    /// </summary>
    public class CFormSelWeType : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label lbCaption;
        private ListBox lbTypes;
        private Button btnOk;
        private Button btnCancel;

        public List<EnWeType> avail_types = new List<EnWeType>();
        public EnWeType selected_type = EnWeType.EN_WE_TYPE_NOT_SET;

        public CFormSelWeType()
        {
            InitializeComponent();
        }

        private void CFormSelWeType_Load(object sender, EventArgs e)
        {
            lbTypes.Items.Clear();
            // Rows are added in avail_types order, so the list index equals the avail_types index
            // used on OK.
            for (int i = 0; i < avail_types.Count; i++)
                lbTypes.Items.Add(RCWeNotify.WeTypeToStr(avail_types[i]));
            if (lbTypes.Items.Count > 0)
                lbTypes.SelectedIndex = 0;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            if (lbTypes.SelectedIndex == -1)
            {
                base_utils.ShowErrorMessage("Необходимо выбрать тип!", "");
                return;
            }
            selected_type = avail_types[lbTypes.SelectedIndex];
            this.DialogResult = DialogResult.OK;
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // The reset means a reused dialog instance does not keep an earlier confirmed choice
            // after a cancel.
            selected_type = EnWeType.EN_WE_TYPE_NOT_SET;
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
            this.lbCaption = new Label();
            this.lbTypes = new ListBox();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            this.lbCaption.AutoSize = true;
            this.lbCaption.Location = new Point(12, 9);
            this.lbCaption.Name = "lbCaption";
            this.lbCaption.Text = "Под-тип контролируемого события:";
            this.lbTypes.Location = new Point(12, 28);
            this.lbTypes.Name = "lbTypes";
            this.lbTypes.Size = new Size(460, 134);
            this.lbTypes.TabIndex = 0;
            this.btnOk.Location = new Point(266, 172);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(100, 26);
            this.btnOk.TabIndex = 1;
            this.btnOk.Text = "Подтвердить";
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            this.btnCancel.Location = new Point(372, 172);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(100, 26);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Отмена";
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(484, 210);
            this.Controls.Add(this.lbCaption);
            this.Controls.Add(this.lbTypes);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CFormSelWeType";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Выбор типа контролируемого события";
            this.Load += new EventHandler(this.CFormSelWeType_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
