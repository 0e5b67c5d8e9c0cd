/*
 * Modal yes/no dialog that shows a question, an optional read-only list of items and an optional
 * warning line. Callers pick a constructor and may call set_proc_date_and_label_active before
 * showing the dialog to reveal the check box and the date controls. After OK, they read the check
 * box state and selected_date. btnOk_Click computes selected_date at the moment of closing from
 * proc_date_active and the no-date box, and Cancel leaves it unchanged.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ixvobex
{
    /// <summary>
    /// Окно подтверждения действия: вопрос, список затрагиваемых файлов и примечание.
    /// По set_proc_date_and_label_active добавляется флажок проверки и дата обработки;
    /// их состояние вызывающий читает после OK (get_check_box_initial_state, selected_date).
    /// </summary>
    internal class CForm4512Confirmation : Form
    {
        /// <summary>
        /// DateTime.MinValue, когда дата обработки не задается.
        /// </summary>
        public DateTime selected_date = DateTime.MinValue;

        /// <summary>
        /// Состояние флажка проверки на момент закрытия окна.
        /// </summary>
        public bool get_check_box_initial_state
        {
            get
            {
                return cbCheck.Checked;
            }
        }

        public CForm4512Confirmation(string message)
            : this(message, null, "")
        {
        }

        public CForm4512Confirmation(string message, IEnumerable<string> items)
            : this(message, items, "")
        {
        }

        public CForm4512Confirmation(string message, IEnumerable<string> items, string warn_text)
        {
            // Creates the controls, which must exist before the texts below are assigned.
            InitializeComponent();
            lbMessage.Text = message;
            if (items != null)
            {
                foreach (string s in items)
                {
                    lbItems.Items.Add(s);
                }
            }
            // Без списка файлов окно сжимается до вопроса и примечания.
            if (lbItems.Items.Count == 0)
            {
                lbItems.Visible = false;
                // Shrinking by the list's height (160 pixels as designed) moves the
                // bottom-anchored check boxes and buttons up, so no blank gap is left.
                this.Height -= lbItems.Height;
            }
            lbWarn.Text = warn_text;
            // The warning is hidden when warn_text is empty, which is always the case with the two
            // shorter constructors.
            lbWarn.Visible = (warn_text != "");
        }

        /// <summary>
        /// Показывает флажок проверки (check_caption, начальное состояние check_state) и выбор даты
        /// обработки; флажок no_date_caption отменяет дату (selected_date остается MinValue).
        /// </summary>
        public void set_proc_date_and_label_active(string check_caption, bool check_state, string no_date_caption)
        {
            cbCheck.Text = check_caption;
            cbCheck.Checked = check_state;
            cbCheck.Visible = true;
            cbNoDate.Text = no_date_caption;
            cbNoDate.Visible = true;
            // The picker starts on today's date with no time part.
            dtProcDate.Value = DateTime.Now.Date;
            dtProcDate.Visible = true;
            lbProcDate.Visible = true;
            // Until this flag is set, btnOk_Click ignores the picker and gives MinValue.
            proc_date_active = true;
        }

        private void cbNoDate_CheckedChanged(object sender, EventArgs e)
        {
            // The picker keeps its value while disabled, but OK ignores that value when no-date is
            // checked.
            dtProcDate.Enabled = !cbNoDate.Checked;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // A date is produced only when the date controls were shown and no-date is unchecked;
            // it is the picked day at midnight, and every other case gives MinValue.
            if (proc_date_active && !cbNoDate.Checked)
            {
                selected_date = dtProcDate.Value.Date;
            }
            else
            {
                selected_date = DateTime.MinValue;
            }
            // DialogResult is set before Close so that ShowDialog returns OK to the caller.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// Set only by set_proc_date_and_label_active; while false, OK always yields MinValue.
        /// </summary>
        protected bool proc_date_active = false;

        private Label lbMessage;
        private ListBox lbItems;
        private Label lbWarn;
        private CheckBox cbCheck;
        private Label lbProcDate;
        private DateTimePicker dtProcDate;
        private CheckBox cbNoDate;
        private Button btnOk;
        private Button btnCancel;

        private void InitializeComponent()
        {
            this.lbMessage = new System.Windows.Forms.Label();
            this.lbItems = new System.Windows.Forms.ListBox();
            this.lbWarn = new System.Windows.Forms.Label();
            this.cbCheck = new System.Windows.Forms.CheckBox();
            this.lbProcDate = new System.Windows.Forms.Label();
            this.dtProcDate = new System.Windows.Forms.DateTimePicker();
            this.cbNoDate = new System.Windows.Forms.CheckBox();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lbMessage
            // 
            this.lbMessage.Dock = System.Windows.Forms.DockStyle.Top;
            this.lbMessage.Name = "lbMessage";
            this.lbMessage.Padding = new System.Windows.Forms.Padding(8);
            this.lbMessage.Size = new System.Drawing.Size(560, 64);
            this.lbMessage.TabIndex = 0;
            // 
            // lbItems
            // 
            this.lbItems.Dock = System.Windows.Forms.DockStyle.Top;
            this.lbItems.HorizontalScrollbar = true;
            this.lbItems.Name = "lbItems";
            this.lbItems.SelectionMode = System.Windows.Forms.SelectionMode.None;
            this.lbItems.Size = new System.Drawing.Size(560, 160);
            this.lbItems.TabIndex = 1;
            // 
            // lbWarn
            // 
            this.lbWarn.Dock = System.Windows.Forms.DockStyle.Top;
            this.lbWarn.ForeColor = System.Drawing.Color.DarkRed;
            this.lbWarn.Name = "lbWarn";
            this.lbWarn.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            this.lbWarn.Size = new System.Drawing.Size(560, 36);
            this.lbWarn.TabIndex = 2;
            // 
            // cbCheck
            // 
            this.cbCheck.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.cbCheck.AutoSize = true;
            this.cbCheck.Location = new System.Drawing.Point(12, 266);
            this.cbCheck.Name = "cbCheck";
            this.cbCheck.TabIndex = 3;
            this.cbCheck.Visible = false;
            // 
            // lbProcDate
            // 
            this.lbProcDate.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lbProcDate.AutoSize = true;
            this.lbProcDate.Location = new System.Drawing.Point(12, 296);
            this.lbProcDate.Name = "lbProcDate";
            this.lbProcDate.TabIndex = 4;
            this.lbProcDate.Text = "Дата обработки:";
            this.lbProcDate.Visible = false;
            // 
            // dtProcDate
            // 
            this.dtProcDate.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.dtProcDate.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.dtProcDate.Location = new System.Drawing.Point(120, 292);
            this.dtProcDate.Name = "dtProcDate";
            this.dtProcDate.Size = new System.Drawing.Size(120, 20);
            this.dtProcDate.TabIndex = 5;
            this.dtProcDate.Visible = false;
            // 
            // cbNoDate
            // 
            this.cbNoDate.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.cbNoDate.AutoSize = true;
            this.cbNoDate.Location = new System.Drawing.Point(12, 320);
            this.cbNoDate.Name = "cbNoDate";
            this.cbNoDate.TabIndex = 6;
            this.cbNoDate.Visible = false;
            this.cbNoDate.CheckedChanged += new System.EventHandler(this.cbNoDate_CheckedChanged);
            // 
            // btnOk
            // 
            this.btnOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOk.Location = new System.Drawing.Point(372, 352);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(88, 25);
            this.btnOk.TabIndex = 7;
            this.btnOk.Text = "Да";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(466, 352);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(88, 25);
            this.btnCancel.TabIndex = 8;
            this.btnCancel.Text = "Нет";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // CForm4512Confirmation
            // 
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(560, 386);
            this.Controls.Add(this.cbNoDate);
            this.Controls.Add(this.dtProcDate);
            this.Controls.Add(this.lbProcDate);
            this.Controls.Add(this.cbCheck);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.lbWarn);
            this.Controls.Add(this.lbItems);
            this.Controls.Add(this.lbMessage);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CForm4512Confirmation";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Подтверждение";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
