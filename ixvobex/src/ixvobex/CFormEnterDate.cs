/*
 * A modal dialog that asks for one date. The caller may set entered_date before showing it, and
 * Load puts that value into the picker. OK writes the picked day back into entered_date. Cancel
 * leaves entered_date unchanged, so callers should read it only after DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ixvobex
{
    /// <summary>
    /// Asks for one date.
    /// </summary>
    public class CFormEnterDate : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label lbCaption;
        private DateTimePicker dtpDate;
        private Button btnOk;
        private Button btnCancel;

        /// <summary>
        /// The entered date after OK.
        /// </summary>
        public DateTime entered_date = DateTime.Now.Date;

        public CFormEnterDate()
        {
            InitializeComponent();
        }

        private void CFormEnterDate_Load(object sender, EventArgs e)
        {
            // Load runs after the caller has had a chance to set entered_date, so the picker opens
            // on that value. If it was not set, the picker opens on today's date at midnight.
            dtpDate.Value = entered_date;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // .Date drops any time of day the picker's Value carries, so the result is always
            // midnight of the chosen day.
            entered_date = dtpDate.Value.Date;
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
            this.lbCaption = new Label();
            this.dtpDate = new DateTimePicker();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            this.lbCaption.AutoSize = true;
            this.lbCaption.Location = new Point(12, 9);
            this.lbCaption.Name = "lbCaption";
            this.lbCaption.Text = "Дата:";
            this.dtpDate.Format = DateTimePickerFormat.Short;
            this.dtpDate.Location = new Point(12, 28);
            this.dtpDate.Name = "dtpDate";
            this.dtpDate.Size = new Size(206, 20);
            this.dtpDate.TabIndex = 0;
            this.btnOk.Location = new Point(12, 62);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(100, 26);
            this.btnOk.TabIndex = 1;
            this.btnOk.Text = "Подтвердить";
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            this.btnCancel.Location = new Point(118, 62);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(100, 26);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Отмена";
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(230, 100);
            this.Controls.Add(this.lbCaption);
            this.Controls.Add(this.dtpDate);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CFormEnterDate";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Введите дату";
            this.Load += new EventHandler(this.CFormEnterDate_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
