/*
 * Modal dialog that lists every calendar periodicity except those in exclude_types and, on
 * confirmation, stores the chosen one in res_periodic. Fill exclude_types before the form loads,
 * because Load builds the list from it once. Double-clicking an item behaves like the confirm
 * button.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ixvobex
{
    /// <summary>
    /// Picks a reporting periodicity that the form does not have yet.
    /// </summary>
    public class CFormSelPeriodic : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label lbCaption;
        private ListBox lbTypes;
        private Button btnOk;
        private Button btnCancel;

        /// <summary>
        /// Periodicities already configured; they are not offered.
        /// </summary>
        public List<RCFormTagCalendarInfo.EnFormCircle> exclude_types = new List<RCFormTagCalendarInfo.EnFormCircle>();
        /// <summary>
        /// The chosen periodicity after OK.
        /// </summary>
        public RCFormTagCalendarInfo.EnFormCircle res_periodic = RCFormTagCalendarInfo.EnFormCircle.FORM_CIRCLE_MONTH;

        /// <summary>
        /// Entry i is the periodicity shown in row i of lbTypes, which lets btnOk_Click turn the
        /// selected index back into a value.
        /// </summary>
        protected List<RCFormTagCalendarInfo.EnFormCircle> offered = new List<RCFormTagCalendarInfo.EnFormCircle>();

        public CFormSelPeriodic()
        {
            InitializeComponent();
        }

        private void CFormSelPeriodic_Load(object sender, EventArgs e)
        {
            offered.Clear();
            lbTypes.Items.Clear();
            RCFormTagCalendarInfo.EnFormCircle[] all = RCFormTagCalendarInfo.get_all_circle_types();
            for (int i = 0; i < all.Length; i++)
            {
                // Excluded types are skipped in both collections together; adding to only one
                // would shift every later index.
                if (exclude_types.Contains(all[i]))
                    continue;
                offered.Add(all[i]);
                lbTypes.Items.Add(RCFormTagCalendarInfo.EnFormCircleToStr(all[i]));
            }
            // When every type is excluded, the list stays empty with no selection, and OK shows
            // the error instead of returning a value.
            if (lbTypes.Items.Count > 0)
                lbTypes.SelectedIndex = 0;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            if (lbTypes.SelectedIndex == -1)
            {
                base_utils.ShowErrorMessage("Необходимо выбрать периодичность!", "");
                return;
            }
            // res_periodic keeps its month default unless this line runs, so a cancelled dialog
            // leaves it at that default.
            res_periodic = offered[lbTypes.SelectedIndex];
            this.DialogResult = DialogResult.OK;
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            Close();
        }

        private void lbTypes_DoubleClick(object sender, EventArgs e)
        {
            btnOk_Click(sender, e);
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
            this.lbCaption.Text = "Периодичность отправки:";
            this.lbTypes.Location = new Point(12, 28);
            this.lbTypes.Name = "lbTypes";
            this.lbTypes.Size = new Size(260, 134);
            this.lbTypes.TabIndex = 0;
            this.lbTypes.DoubleClick += new EventHandler(this.lbTypes_DoubleClick);
            this.btnOk.Location = new Point(66, 172);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(100, 26);
            this.btnOk.TabIndex = 1;
            this.btnOk.Text = "Подтвердить";
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            this.btnCancel.Location = new Point(172, 172);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(100, 26);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Отмена";
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(284, 210);
            this.Controls.Add(this.lbCaption);
            this.Controls.Add(this.lbTypes);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CFormSelPeriodic";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Добавить периодичность";
            this.Load += new EventHandler(this.CFormSelPeriodic_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
