/*
 * Shows a window listing reports that are overdue or due within a chosen number of days, and a
 * background thread keeps the list fresh. The form stores itself in a static field when
 * constructed. On Load it marks itself active and starts an MpsoClUpdater, whose thread polls once
 * a second and, whenever local_state has grown, runs dupdate on the UI thread. Changing the day
 * spinner bumps local_state to ask for a refresh. Closing takes two steps: the first close request
 * is cancelled and only clears the active flag, then the polling thread closes the form through
 * dclose and clears the static reference.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using Npgsql;

namespace ixvobex
{
	/// <summary>
	/// Форма списка отчетов, подлежащих сдаче
	/// </summary>

	public class CFormListBefore : System.Windows.Forms.Form
	{
		/// <summary>
		/// Shared with the polling thread: while true the thread keeps polling and the closing
		/// handler cancels closes; clearing it ends the loop.
		/// </summary>
		public static bool is_form_active = false;
		/// <summary>
		/// Current instance, set by the constructor; MpsoClUpdater binds its delegates to it when
		/// constructed and clears it after closing the form.
		/// </summary>
		public static CFormListBefore form = null;
		/// <summary>
		/// Refresh counter: the thread compares it with the last value it handled, starting from 0,
		/// so the initial 1 forces a first refresh and each increment asks for another.
		/// </summary>
		public int local_state = 1;
		public PsDb db_conn;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ImageList imageListBefore;
		private System.Windows.Forms.ListView beforeList;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.ColumnHeader columnHeader3;
		private System.Windows.Forms.ColumnHeader columnHeader4;
		private System.Windows.Forms.ColumnHeader columnHeader5;
		private System.Windows.Forms.ColumnHeader columnHeader6;
		private System.Windows.Forms.NumericUpDown udWatchDays;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ColumnHeader columnHeader7;

		/// <summary>
		/// конструктор формы
		/// </summary>
		public CFormListBefore()
		{
			// Must happen before Load, because the updater created there binds its delegates
			// through this static field.
			CFormListBefore.form = this;
			InitializeComponent();
		}

		private void CFormListBefore_Load(object sender, System.EventArgs e)
		{
			// Set before the updater starts, otherwise its polling loop would end at once and
			// close the form.
			CFormListBefore.is_form_active = true;
			this.beforeList.Items.Clear();
			MpsoClUpdater subj_updater = new MpsoClUpdater();//подгружаем обновляемые данные
			subj_updater.start();
		}

		private void CFormListBefore_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
		{
			// First close request: cancel it and clear the flag; the polling thread notices within
			// about a second and calls dclose on the UI thread, and that second request goes
			// through because the flag is already false.
			if (CFormListBefore.is_form_active) e.Cancel = true;
			CFormListBefore.is_form_active = false;
		}


		/// <summary>
		/// метод обновления списка
		/// </summary>
		public void dupdate()
		{
			// Does nothing once the close sequence has started.
			if (!CFormListBefore.is_form_active || CFormListBefore.form == null) return;
			try
			{
				RCWorkCalendar cur_calendar = TrGlobal.get_work_calendar();
				NpgsqlDataReader rdr = null;
				List<RCFormTag> FormsList = new List<RCFormTag>();

				// Loads every form tag row ordered by okud; each RCFormTag is built from the
				// reader's current row.
				this.db_conn.do_exec_query("SELECT * FROM s_tags ORDER BY okud", out rdr, true, true);
				while (rdr.Read())
				{
					FormsList.Add(new RCFormTag(rdr));
				};
				rdr.Close();

				List<RCFormNotifyInfo> InfoAbove = new List<RCFormNotifyInfo>();
				List<RCFormNotifyInfo> InfoUnder = new List<RCFormNotifyInfo>();

				// InfoAbove collects entries that are displayed as overdue, using the fixed
				// argument 3; InfoUnder collects entries due within the spinner's day count.
				for (int i = 0; i < FormsList.Count; i++) FormsList[i].get_missed_data(this.db_conn, 3, InfoAbove, cur_calendar);
				for (int i = 0; i < FormsList.Count; i++) FormsList[i].need_notify(this.db_conn, (short)this.udWatchDays.Value, InfoUnder, false, true, cur_calendar);
				int min_i = 1; int min_days = 1000;
				// Selection sort of InfoUnder by days_left, ascending: for each position j the
				// smallest remaining entry is swapped in. E.g. days_left 5, 2, 7: j=0 moves 2
				// forward giving 2, 5, 7; j=1 finds 5 already smallest.
				for (int j = 0; j < InfoUnder.Count - 1; j++)
				{
					min_i = j; min_days = InfoUnder[j].days_left;
					for (int i = j + 1; i < InfoUnder.Count; i++)
					{
						if (InfoUnder[i].days_left < min_days)
						{
							min_days = InfoUnder[i].days_left;
							min_i = i;
						}
					}
					RCFormNotifyInfo tmp = InfoUnder[min_i];
					InfoUnder[min_i] = InfoUnder[j];
					InfoUnder[j] = tmp;
				}
				// Rebuilt from scratch: overdue entries first in the order collected, then
				// upcoming entries in sorted order, each filling the seven columns.
				this.beforeList.Items.Clear();
				for (int i = 0; i < InfoAbove.Count; i++)
				{
					ListViewItem itm = new ListViewItem(InfoAbove[i]._form_name);
					itm.SubItems.Add(InfoAbove[i]._form_okud);
					itm.SubItems.Add(InfoAbove[i].st_periodic_type);
					itm.SubItems.Add(InfoAbove[i].otch_date);
					itm.SubItems.Add(InfoAbove[i].margin_date);
					// Overdue rows append a marker to the day count.
					itm.SubItems.Add(InfoAbove[i].days_left.ToString() + " *Просрочено");
					if (InfoAbove[i].warn_type == MpsoWarnType.MPSO_WARN_BEFORE_POSSIBLE_CALL ||
						InfoAbove[i].warn_type == MpsoWarnType.MPSO_WARN_BEFORE_POSSIBLE_ERROR)
					{
						itm.SubItems.Add("требуется уточнение");
					}
					else itm.SubItems.Add("");
					// The warning type value is used directly as an index into imageListBefore.
					itm.ImageIndex = (int)InfoAbove[i].warn_type;
					this.beforeList.Items.Add(itm);
				}
				for (int i = 0; i < InfoUnder.Count; i++)
				{
					ListViewItem itm = new ListViewItem(InfoUnder[i]._form_name);
					itm.SubItems.Add(InfoUnder[i]._form_okud);
					itm.SubItems.Add(InfoUnder[i].st_periodic_type);
					itm.SubItems.Add(InfoUnder[i].otch_date);
					itm.SubItems.Add(InfoUnder[i].margin_date);
					itm.SubItems.Add(InfoUnder[i].days_left.ToString());
					string notes = "";
					if (InfoUnder[i].warn_type == MpsoWarnType.MPSO_WARN_BEFORE_POSSIBLE_CALL ||
						InfoUnder[i].warn_type == MpsoWarnType.MPSO_WARN_BEFORE_POSSIBLE_ERROR)
					{
						notes = "требуется уточнение";
					}
					if (InfoUnder[i].impact_time == true)
					{
						// Notes are joined with a semicolon when both the clarification flag and
						// same-day delivery apply.
						if (notes.Length > 0) notes += ";предоставить день в день";
						else notes += "предоставить день в день";
					}
					itm.SubItems.Add(notes);
					itm.ImageIndex = (int)InfoUnder[i].warn_type;
					this.beforeList.Items.Add(itm);
				}
			}
			catch (RexDbException ex)
			{
				// Only database errors are reported here; other exceptions propagate to the
				// caller.
				base_utils.ShowErrorMessage("Ошибка работы с БД:" + ex.Message);
			}
		}

		public void dclose()
		{
			// Called from the polling thread after is_form_active is cleared, so FormClosing lets
			// this close through.
			this.Close();
		}


		private void numericUpDown1_ValueChanged(object sender, System.EventArgs e)
		{
			// Any spinner change asks for a refresh, which the polling thread picks up on its next
			// tick.
			this.local_state++;
		}

		#region версия Designer
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (this.components != null)
				{
					this.components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
		#region Windows Form Designer generated code
		/// <summary>
		/// Besides layout, wires Load, FormClosing and the spinner's ValueChanged handler, and
		/// limits the spinner to 1–99 days with a default of 10.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CFormListBefore));
			this.imageListBefore = new System.Windows.Forms.ImageList(this.components);
			this.beforeList = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader6 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader7 = new System.Windows.Forms.ColumnHeader();
			this.udWatchDays = new System.Windows.Forms.NumericUpDown();
			this.label1 = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.udWatchDays)).BeginInit();
			this.SuspendLayout();
			// 
			// imageListBefore
			// 
			this.imageListBefore.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListBefore.ImageStream")));
			CFormWerba.add_blank_images(this.imageListBefore, 5);
			this.imageListBefore.TransparentColor = System.Drawing.Color.Transparent;
			this.imageListBefore.Images.SetKeyName(0, "before_list_error.png");
			this.imageListBefore.Images.SetKeyName(1, "before_list_bell.png");
			this.imageListBefore.Images.SetKeyName(2, "before_list_normal.png");
			this.imageListBefore.Images.SetKeyName(3, "view_delete.png");
			this.imageListBefore.Images.SetKeyName(4, "unknown.png");
			// 
			// beforeList
			// 
			this.beforeList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
			this.beforeList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3,
            this.columnHeader4,
            this.columnHeader5,
            this.columnHeader6,
            this.columnHeader7});
			this.beforeList.FullRowSelect = true;
			this.beforeList.GridLines = true;
			this.beforeList.Location = new System.Drawing.Point(12, 46);
			this.beforeList.Name = "beforeList";
			this.beforeList.Size = new System.Drawing.Size(915, 413);
			this.beforeList.SmallImageList = this.imageListBefore;
			this.beforeList.TabIndex = 0;
			this.beforeList.UseCompatibleStateImageBehavior = false;
			this.beforeList.View = System.Windows.Forms.View.Details;
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "Форма (имя)";
			this.columnHeader1.Width = 108;
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "Форма (Код)";
			this.columnHeader2.Width = 90;
			// 
			// columnHeader3
			// 
			this.columnHeader3.Text = "Тип";
			this.columnHeader3.Width = 98;
			// 
			// columnHeader4
			// 
			this.columnHeader4.Text = "Отч.Дата";
			this.columnHeader4.Width = 88;
			// 
			// columnHeader5
			// 
			this.columnHeader5.Text = "Срок сдачи";
			this.columnHeader5.Width = 105;
			// 
			// columnHeader6
			// 
			this.columnHeader6.Text = "Ост. дней";
			this.columnHeader6.Width = 138;
			// 
			// columnHeader7
			// 
			this.columnHeader7.Text = "Примечания";
			this.columnHeader7.Width = 237;
			// 
			// udWatchDays
			// 
			this.udWatchDays.Location = new System.Drawing.Point(198, 12);
			this.udWatchDays.Maximum = new decimal(new int[] {
            99,
            0,
            0,
            0});
			this.udWatchDays.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.udWatchDays.Name = "udWatchDays";
			this.udWatchDays.Size = new System.Drawing.Size(67, 20);
			this.udWatchDays.TabIndex = 1;
			this.udWatchDays.Value = new decimal(new int[] {
            10,
            0,
            0,
            0});
			this.udWatchDays.ValueChanged += new System.EventHandler(this.numericUpDown1_ValueChanged);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(12, 14);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(180, 13);
			this.label1.TabIndex = 2;
			this.label1.Text = "Период времени от текущей даты";
			// 
			// CFormListBefore
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(939, 471);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.udWatchDays);
			this.Controls.Add(this.beforeList);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MinimizeBox = false;
			this.Name = "CFormListBefore";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "График сдачи отчетности";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.CFormListBefore_FormClosing);
			this.Load += new System.EventHandler(this.CFormListBefore_Load);
			((System.ComponentModel.ISupportInitialize)(this.udWatchDays)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
		#endregion

	}

	/// <summary>
	/// Signatures used to run dupdate and dclose on the UI thread through Invoke.
	/// </summary>
	public delegate void DelegateFormBeforeUpdate();
	public delegate void DelegateFormBeforeClose();

	/// <summary>
	/// класс для автоматиеского обновления данных
	/// </summary>
	public class MpsoClUpdater
	{
		/// <summary>
		/// Returns immediately; all polling runs on a new thread that lasts until the form's active
		/// flag is cleared.
		/// </summary>
		public void start()
		{
			System.Threading.Thread UpdateThread = new System.Threading.Thread(new System.Threading.ThreadStart(th_main));
			UpdateThread.Start();
		}

		/// <summary>
		/// Bound when the updater is constructed, so CFormListBefore.form must already be set at
		/// that point.
		/// </summary>
		private DelegateFormBeforeUpdate d_update = new DelegateFormBeforeUpdate(CFormListBefore.form.dupdate);
		private DelegateFormBeforeClose d_close = new DelegateFormBeforeClose(CFormListBefore.form.dclose);
		protected void th_main()
		{
			// Starts below the form's initial local_state of 1, so the first tick refreshes.
			int old_state = 0;
			while (CFormListBefore.is_form_active)
			{
				if (CFormListBefore.form != null && old_state < CFormListBefore.form.local_state)
				{
					// Invoke runs dupdate on the UI thread and blocks until it finishes; then the
					// state just handled is recorded.
					CFormListBefore.form.Invoke(this.d_update);
					old_state = CFormListBefore.form.local_state;
				}

				// Polling interval: changes and close requests are noticed within about one
				// second.
				System.Threading.Thread.Sleep(1000);
			}
			// Reached only after the flag is cleared; closes the form on its own thread, then
			// drops the static reference.
			CFormListBefore.form.Invoke(this.d_close);
			if (CFormListBefore.form != null) CFormListBefore.form = null;
		}
	}
}
