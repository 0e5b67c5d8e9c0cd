/*
 * Modal dialog with two modes, chosen by spacing_mode before it is shown: a single start time, or
 * up to three day-group intervals. Load shows the controls for the chosen mode and starts the
 * single time at the current hour. On OK, single mode writes res_st, while interval mode builds an
 * RCScheduleDaySpacing for each ticked group and refuses to close when none is ticked. All three
 * intervals share the one cbInverted flag.
 */
using System;
using System.Windows.Forms;

namespace ixvobex
{
    /// <summary>
    /// Выбор времени расписания правила. При spacing_mode = false возвращает одно время в res_st
    /// ("ЧЧ:мм"); при spacing_mode = true - интервалы для ПН-ЧТ, пятницы и предпраздничных дней
    /// (sp_pn_cht, sp_frd, sp_prehol; null, если интервал для группы дней не задан).
    /// </summary>
    internal class CFormSelTime : Form
    {
        /// <summary>
        /// Set this before the form loads; Load reads it once to toggle control visibility and the
        /// title.
        /// </summary>
        public bool spacing_mode = false;

        public string res_st = "";
        public RCScheduleDaySpacing sp_pn_cht = null;
        public RCScheduleDaySpacing sp_frd = null;
        public RCScheduleDaySpacing sp_prehol = null;

        public CFormSelTime()
        {
            InitializeComponent();
        }

        private void CFormSelTime_Load(object sender, EventArgs e)
        {
            // Truncates to the whole hour: at 14:37 the picker starts at 14:00.
            dtTime.Value = DateTime.Now.Date.AddHours(DateTime.Now.Hour);
            gbSpacing.Visible = spacing_mode;
            lbTime.Visible = !spacing_mode;
            dtTime.Visible = !spacing_mode;
            this.Text = spacing_mode ? "Интервал времени" : "Время запуска";
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            if (!spacing_mode)
            {
                // "HH" gives a 24-hour, zero-padded hour, for example 09:05.
                res_st = dtTime.Value.ToString("HH:mm");
            }
            else
            {
                sp_pn_cht = get_spacing(cbPnCht, dtPnChtFrom, dtPnChtTo);
                sp_frd = get_spacing(cbFrd, dtFrdFrom, dtFrdTo);
                sp_prehol = get_spacing(cbPrehol, dtPreholFrom, dtPreholTo);
                // All three groups are read before this check, so on failure the fields already
                // hold nulls and the dialog stays open.
                if (sp_pn_cht == null && sp_frd == null && sp_prehol == null)
                {
                    base_utils.ShowErrorMessage("Не выбран ни один интервал!", "");
                    return;
                }
            }
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// Returns null for an unticked group; otherwise it takes only the hour and minute of both
        /// pickers, dropping the date, plus the shared inverted flag.
        /// </summary>
        protected RCScheduleDaySpacing get_spacing(CheckBox cb_use, DateTimePicker dt_from, DateTimePicker dt_to)
        {
            if (!cb_use.Checked)
            {
                return null;
            }
            return new RCScheduleDaySpacing((Int16)dt_from.Value.Hour, (Int16)dt_from.Value.Minute,
                                            (Int16)dt_to.Value.Hour, (Int16)dt_to.Value.Minute,
                                            cbInverted.Checked);
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        private Label lbTime;
        private DateTimePicker dtTime;
        private GroupBox gbSpacing;
        private CheckBox cbPnCht;
        private DateTimePicker dtPnChtFrom;
        private DateTimePicker dtPnChtTo;
        private CheckBox cbFrd;
        private DateTimePicker dtFrdFrom;
        private DateTimePicker dtFrdTo;
        private CheckBox cbPrehol;
        private DateTimePicker dtPreholFrom;
        private DateTimePicker dtPreholTo;
        private CheckBox cbInverted;
        private Button btnOk;
        private Button btnCancel;

        /// <summary>
        /// Each picker shows only hours and minutes with a spin control and starts at midnight
        /// today, so an untouched interval reads 00:00.
        /// </summary>
        protected DateTimePicker create_time_picker(string name, int x, int y, int tab_index)
        {
            DateTimePicker dt = new DateTimePicker();
            dt.CustomFormat = "HH:mm";
            dt.Format = DateTimePickerFormat.Custom;
            dt.ShowUpDown = true;
            dt.Location = new System.Drawing.Point(x, y);
            dt.Name = name;
            dt.Size = new System.Drawing.Size(70, 20);
            dt.TabIndex = tab_index;
            dt.Value = DateTime.Now.Date;
            return dt;
        }

        protected CheckBox create_check_box(string name, string text, int x, int y, int tab_index)
        {
            CheckBox cb = new CheckBox();
            cb.AutoSize = true;
            cb.Location = new System.Drawing.Point(x, y);
            cb.Name = name;
            cb.TabIndex = tab_index;
            cb.Text = text;
            return cb;
        }

        private void InitializeComponent()
        {
            this.lbTime = new System.Windows.Forms.Label();
            this.dtTime = create_time_picker("dtTime", 110, 12, 1);
            this.gbSpacing = new System.Windows.Forms.GroupBox();
            this.cbPnCht = create_check_box("cbPnCht", "ПН-ЧТ", 10, 22, 0);
            this.dtPnChtFrom = create_time_picker("dtPnChtFrom", 130, 20, 1);
            this.dtPnChtTo = create_time_picker("dtPnChtTo", 210, 20, 2);
            this.cbFrd = create_check_box("cbFrd", "Пятница", 10, 50, 3);
            this.dtFrdFrom = create_time_picker("dtFrdFrom", 130, 48, 4);
            this.dtFrdTo = create_time_picker("dtFrdTo", 210, 48, 5);
            this.cbPrehol = create_check_box("cbPrehol", "Предпраздничные", 10, 78, 6);
            this.dtPreholFrom = create_time_picker("dtPreholFrom", 130, 76, 7);
            this.dtPreholTo = create_time_picker("dtPreholTo", 210, 76, 8);
            this.cbInverted = create_check_box("cbInverted", "кроме указанного интервала", 10, 106, 9);
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.gbSpacing.SuspendLayout();
            this.SuspendLayout();
            // 
            // lbTime
            // 
            this.lbTime.AutoSize = true;
            this.lbTime.Location = new System.Drawing.Point(12, 16);
            this.lbTime.Name = "lbTime";
            this.lbTime.TabIndex = 0;
            this.lbTime.Text = "Время запуска:";
            // 
            // gbSpacing
            // 
            this.gbSpacing.Controls.Add(this.cbPnCht);
            this.gbSpacing.Controls.Add(this.dtPnChtFrom);
            this.gbSpacing.Controls.Add(this.dtPnChtTo);
            this.gbSpacing.Controls.Add(this.cbFrd);
            this.gbSpacing.Controls.Add(this.dtFrdFrom);
            this.gbSpacing.Controls.Add(this.dtFrdTo);
            this.gbSpacing.Controls.Add(this.cbPrehol);
            this.gbSpacing.Controls.Add(this.dtPreholFrom);
            this.gbSpacing.Controls.Add(this.dtPreholTo);
            this.gbSpacing.Controls.Add(this.cbInverted);
            this.gbSpacing.Location = new System.Drawing.Point(8, 4);
            this.gbSpacing.Name = "gbSpacing";
            this.gbSpacing.Size = new System.Drawing.Size(296, 134);
            this.gbSpacing.TabIndex = 2;
            this.gbSpacing.TabStop = false;
            this.gbSpacing.Text = "Интервалы (с - по)";
            // 
            // btnOk
            // 
            this.btnOk.Location = new System.Drawing.Point(128, 146);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(85, 25);
            this.btnOk.TabIndex = 3;
            this.btnOk.Text = "OK";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(219, 146);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(85, 25);
            this.btnCancel.TabIndex = 4;
            this.btnCancel.Text = "Отмена";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // CFormSelTime
            // 
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(314, 180);
            this.Controls.Add(this.lbTime);
            this.Controls.Add(this.dtTime);
            this.Controls.Add(this.gbSpacing);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CFormSelTime";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Load += new System.EventHandler(this.CFormSelTime_Load);
            this.gbSpacing.ResumeLayout(false);
            this.gbSpacing.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
