/*
 * Modal date picker that returns one date, or two dates when range mode is allowed and turned on.
 * Both calendars are limited to the span from two years before today up to today. The toggle
 * button shows the second calendar and widens the form to fit it. On OK the first calendar's date
 * goes to result_date, and the second date goes to result_date2 only when it differs from the
 * first.
 */
using System;
using System.Windows.Forms;


namespace ixvobex
{
    public partial class CFormSelectDate : Form
    {
        /// <summary>
        /// Both results stay DateTime.MinValue unless OK sets them, so MinValue in result_date2
        /// means there is no second date.
        /// </summary>
        public DateTime result_date = DateTime.MinValue;
        public DateTime result_date2 = DateTime.MinValue;
        protected bool range_enabled = false;
        /// <summary>
        /// use_range decides whether range mode may be turned on; range_enabled records whether it
        /// is on right now.
        /// </summary>
        protected bool use_range = false;
        protected string wnd_title = "";
        public CFormSelectDate(string _caption, bool allow_range = false)
        {
            InitializeComponent();
            use_range = allow_range;
            wnd_title = _caption;

            monthCalendar1.SelectionRange = new SelectionRange(DateTime.Now.Date, DateTime.Now.Date);
            monthCalendar1.MaxDate = DateTime.Now.Date;
            // AddYears(-2) from 10 March gives 10 March two years earlier as the earliest date
            // that can be picked.
            monthCalendar1.MinDate = (DateTime.Now.AddYears(-2)).Date;
            monthCalendar1.TodayDate = DateTime.Now.Date;

            monthCalendar2.SelectionRange = new SelectionRange(DateTime.Now.Date, DateTime.Now.Date);
            monthCalendar2.MaxDate = DateTime.Now.Date;
            monthCalendar2.MinDate = (DateTime.Now.AddYears(-2)).Date;
            monthCalendar2.TodayDate = DateTime.Now.Date;
        }

        private void CFormSelectDate_Load(object sender, EventArgs e)
        {
            this.Text = wnd_title;
            int pad_left = 100;
            // Single mode: the form is the calendar width plus 100, and the calendar's left edge
            // is 100/2-3 = 47.
            this.Width = monthCalendar1.Width + pad_left;
            monthCalendar1.Left = (pad_left / 2) - 3;
            if (use_range)
            {
                this.btnEnableRange.Enabled = true;
            }
            else
            {
                this.btnEnableRange.Enabled = false;
            }
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            if(range_enabled)
            {
                // Equal dates are allowed. Only a second date earlier than the first is rejected,
                // and the dialog then stays open.
                if(monthCalendar2.SelectionStart.Date < monthCalendar1.SelectionStart.Date)
                {
                    base_utils.ShowErrorMessage("Вторая дата диапазона должна быть больше первой!", "");
                    return;
                }
                // For example, if both calendars show the 5th, result_date2 stays MinValue and the
                // caller gets a single date.
                if(monthCalendar2.SelectionStart.Date != monthCalendar1.SelectionStart.Date)
                {
                    this.result_date2 = monthCalendar2.SelectionStart.Date;
                }
            }
            this.result_date = monthCalendar1.SelectionStart.Date;
            this.DialogResult = DialogResult.OK;
            Close();
        }

        private void btnCacnel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            Close();
        }

        private void btnEnableRange_Click(object sender, EventArgs e)
        {
            if(!range_enabled)
            {
                range_enabled = true;
                int pad_left = 40;
                // Range mode: the form grows to two calendar widths plus 40 and the first calendar
                // moves to x=5 so the second one fits beside it.
                this.Width = monthCalendar1.Width*2 + pad_left;
                monthCalendar1.Left = 5;
                monthCalendar2.Visible = true;
                this.btnEnableRange.Text = "<";
            }
            else
            {
                range_enabled = false;
                int pad_left = 100;
                this.Width = monthCalendar1.Width + pad_left;
                // Restores the same width and left edge as the Load handler, so toggling twice
                // returns to the single layout.
                monthCalendar1.Left = (pad_left/2)-3;
                monthCalendar2.Visible = false;
                this.btnEnableRange.Text = ">";
            }
        }
    }
}
