/*
 * Administrator dialog with a single action. After the caller sets db_conn, the clean-up button
 * asks for a date range, validates it, asks for confirmation and saves an RCUserReqDbEsClear
 * request through RCUserReq.save_db. The form does not delete anything itself; it only queues the
 * request and tells the user to follow progress in the event log.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ixvobex
{
    /// <summary>
    /// Administrator settings of 4512-U: queues a request to the service to delete 4512 records
    /// of a date range from the database (the 4512 range of RCUserReqDbEsClear).
    /// </summary>
    public class CForm4512ExSettings : Form
    {
        private System.ComponentModel.IContainer components = null;
        private GroupBox gbDbClear;
        private Label lbDbClear;
        private Button btn4512DbClear;
        private Button btnClose;

        /// <summary>
        /// Connection the request is written to; set before ShowDialog.
        /// </summary>
        public PsDb db_conn = null;

        public CForm4512ExSettings()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Same checks as the 311-P and 440-P clean-up buttons of the settings window: a range,
        /// both ends older than two months.
        /// </summary>
        private void btn4512DbClear_Click(object sender, EventArgs e)
        {
            // Without a connection, the button does nothing and shows no message.
            if (db_conn == null)
                return;
            CFormSelectDate date_frm = new CFormSelectDate("Укажите диапазон дат удаления ЭС (4512-У)", true);
            if (date_frm.ShowDialog() != DialogResult.OK)
                return;
            // A MinValue second date is treated as no range being entered.
            if (date_frm.result_date2 == DateTime.MinValue)
            {
                base_utils.ShowErrorMessage("Необходимо ввести диапазон дат!");
                return;
            }
            // Both ends must be earlier than now minus two months, so an end date seven weeks back
            // is rejected.
            if (date_frm.result_date2 >= DateTime.Now.AddMonths(-2) || date_frm.result_date >= DateTime.Now.AddMonths(-2))
            {
                base_utils.ShowErrorMessage("Диапазон дат должен быть старше 2 месяцев!");
                return;
            }
            // The order is checked after the age, so only a reversed range that is old enough
            // reaches this message.
            if (date_frm.result_date2 < date_frm.result_date)
            {
                base_utils.ShowErrorMessage("Ошибка ввода диапазона дат!");
                return;
            }
            // ToShortDateString uses the current culture, so the range text in the question and in
            // the request follows the user's regional settings.
            string date_range = date_frm.result_date.ToShortDateString() + "-" + date_frm.result_date2.ToShortDateString();
            if (!base_utils.ShowUserQuestion("Удалить данные из БД по 4512-У в диапазоне " + date_range))
                return;
            // The seventh and eighth arguments carry the 4512 range; the other slots stay unset.
            RCUserReqDbEsClear rp_1 = new RCUserReqDbEsClear(DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue,
                DateTime.MinValue, DateTime.MinValue, date_frm.result_date, date_frm.result_date2, DateTime.MinValue, DateTime.MinValue);
            // The same text shown in the confirmation question becomes the request description.
            var rp = new RCUserReq("Удалить данные из БД по 4512-У в диапазоне " + date_range, rp_1);
            // The request is only written to the database, and the dialog does not wait for the
            // result.
            rp.save_db(db_conn);
            base_utils.ShowInfoMessage("Запрос отправлен на сервер. Ход выполнения процедуры очистки можно" +
                " отслеживать через журнал событий.");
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
            this.gbDbClear = new GroupBox();
            this.lbDbClear = new Label();
            this.btn4512DbClear = new Button();
            this.btnClose = new Button();
            this.gbDbClear.SuspendLayout();
            this.SuspendLayout();
            this.gbDbClear.Controls.Add(this.lbDbClear);
            this.gbDbClear.Controls.Add(this.btn4512DbClear);
            this.gbDbClear.Location = new Point(12, 12);
            this.gbDbClear.Name = "gbDbClear";
            this.gbDbClear.Size = new Size(420, 90);
            this.gbDbClear.TabIndex = 0;
            this.gbDbClear.TabStop = false;
            this.gbDbClear.Text = "Очистка БД";
            this.lbDbClear.Location = new Point(10, 20);
            this.lbDbClear.Name = "lbDbClear";
            this.lbDbClear.Size = new Size(400, 30);
            this.lbDbClear.Text = "Удаление из БД записей 4512-У за период (выполняется службой)";
            this.btn4512DbClear.Location = new Point(10, 55);
            this.btn4512DbClear.Name = "btn4512DbClear";
            this.btn4512DbClear.Size = new Size(250, 26);
            this.btn4512DbClear.TabIndex = 0;
            this.btn4512DbClear.Text = "Удалить данные из БД по 4512-У...";
            this.btn4512DbClear.Click += new EventHandler(this.btn4512DbClear_Click);
            this.btnClose.Location = new Point(332, 112);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(100, 26);
            this.btnClose.TabIndex = 1;
            this.btnClose.Text = "Закрыть";
            this.btnClose.Click += new EventHandler(this.btnClose_Click);
            this.CancelButton = this.btnClose;
            this.ClientSize = new Size(444, 150);
            this.Controls.Add(this.gbDbClear);
            this.Controls.Add(this.btnClose);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CForm4512ExSettings";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Расширенные настройки администратора (4512-У)";
            this.gbDbClear.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
