/*
 * Implements the main form's rule editor, its schedule panel and its load and close handlers. The
 * operation handlers edit the operations of rule_selected.rule through modal dialogs and keep
 * cur_sel_op_pos in step with the list. rule_save copies the editor controls into that rule,
 * validates it, writes it to the database under a global lock, and then refreshes its tree node.
 * The schedule panel converts between an RCSchedule and the controls: sched_panel_set_new_schedule
 * fills them, sched_panel_get_new_schedule reads them back in the same text formats, and
 * sched_panel_update_checks enables controls by mode and clears those of inactive modes.
 * FormClosing saves tree expansion states and the splitter position, and it lets the form close
 * only when close_from_outside is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Windows.Forms;

namespace ixvobex
{
    partial class CFormIxvoBex : Form
    {
		/// <summary>
		/// When true, FormClosing saves options and then lets the close proceed. When false, it
		/// calls TrGlobal.prepare_closing(false) and cancels the close. Load sets it when
		/// initialisation fails.
		/// </summary>
		private bool close_from_outside = false;

		/// <summary>
		/// Root of the rules tree; rule_save looks up the saved rule's node here by id. While it is
		/// null, a successful save skips the tree refresh.
		/// </summary>
		private CRTreeElem root_rules = null;

		/// <summary>
		/// This root and the six below are the message-tree roots. FormClosing gathers their child
		/// nodes and reads each root's own expansion state; a null root leaves that state at its
		/// default of expanded.
		/// </summary>
		private CRMsgTreeElem root_messages = null;

		private CRMsgTreeElem root_311_messages = null;

        private CRMsgTreeElem root_440_messages = null;

        private CRMsgTreeElem root_pif_messages = null;

		private CRMsgTreeElem root_4512_messages = null;

		private CRMsgTreeElem root_1459_messages = null;

        private CRMsgTreeElem root_5930_messages = null;

        /// <summary>
        /// Right tab control; Load selects its first page.
        /// </summary>
        private TabWOH tabWOH_right = null;

		private System.Windows.Forms.TabControl tab_main_tree;

		private System.Windows.Forms.TextBox edtRuleName;

        private System.Windows.Forms.CheckBox cbRuleActive;

        private System.Windows.Forms.CheckBox cbUseRuleSchedule;

        private System.Windows.Forms.RadioButton rbRuleUseMonth;

        private System.Windows.Forms.RadioButton RbRuleUseWeek;

        /// <summary>
        /// Comma-separated day numbers for month mode. set_new_schedule writes them as "1, 15" and
        /// get_new_schedule splits them on commas.
        /// </summary>
        private System.Windows.Forms.TextBox edtMonthDays;

        private System.Windows.Forms.CheckBox cbDayVoskr;

        private System.Windows.Forms.CheckBox cbDaySubb;

        private System.Windows.Forms.CheckBox cbDayPiatn;

        private System.Windows.Forms.CheckBox cbDayChet;

        private System.Windows.Forms.CheckBox cbDaySred;

        private System.Windows.Forms.CheckBox cbDayVtor;

        private System.Windows.Forms.CheckBox cbDayPon;

        /// <summary>
        /// A list box despite its prefix. Its items are text in two forms: five-character "HH:MM"
        /// single times, and interval lines ending in "HH:MM-HH:MM" from the spacing string
        /// getters. sched_get_spacing_and_single_times parses both back.
        /// </summary>
        private System.Windows.Forms.ListBox cbRuleTimeList;

        private System.Windows.Forms.CheckBox cbUseRuleTime;

        private System.Windows.Forms.TextBox tbUseWorkDayLabel;

        private System.Windows.Forms.CheckBox cbUseWorkDays;

        private System.Windows.Forms.Button btnTimeRuleAddTime;

        private System.Windows.Forms.Button btnTimeRuleClearTime;

        private System.Windows.Forms.CheckBox cbRuleUseFBackup;

        /// <summary>
        /// Info tab control; Load selects page index 3 before initialisation.
        /// </summary>
        private TabWOH tab_main_info = null;

        /// <summary>
        /// Shows the next ten holidays from the work calendar; it is refilled on every
        /// sched_panel_set_new_schedule call.
        /// </summary>
        private System.Windows.Forms.TextBox edtRuleHolydays;

        private System.Windows.Forms.RadioButton rbRuleUseWorkCal;

        /// <summary>
        /// Load restores its SplitterDistance from global options and FormClosing saves it.
        /// </summary>
        private System.Windows.Forms.SplitContainer split_main;

        /// <summary>
        /// sched_panel_update_checks enables and disables it together with the other time-list
        /// buttons.
        /// </summary>
        private System.Windows.Forms.Button BtnTimeRuleAddTimeSpacing;

		/// <summary>
		/// Returns silently when no rule is selected, the database is inactive, or no connection is
		/// available. Validation failures show an error and stop before any database work. The rule
		/// object is updated in memory step by step, so a save that stops at the schedule check or
		/// fails in the database still leaves the earlier edits on the rule.
		/// </summary>
		public void rule_save()
		{
			if (this.rule_selected.rule == null)
			{
				return;
			}
			if (!TrGlobal.app_stater.is_db_active())
			{
				return;
			}
			// The name is set before check_rule so that the check sees the edited name.
			this.rule_selected.rule.set_name(this.edtRuleName.Text);
			string text = "";
			if (!this.rule_selected.check_rule(out text))
			{
				base_utils.ShowErrorMessage(text, "Ошибка проверки правила при сохранении!");
				return;
			}
			if (this.cbRuleUseFBackup.Checked)
			{
				this.rule_selected.rule.set_use_file_backup(true);
			}
			else
			{
				this.rule_selected.rule.set_use_file_backup(false);
			}
			this.rule_selected.copy_tag_info_to_rule();
			this.rule_selected.rule.set_is_on(this.cbRuleActive.Checked);
			// A null schedule means the schedule checkbox is off. It is stored as is and skips
			// check_valid.
			RCSchedule rcschedule = this.sched_panel_get_new_schedule();
			if (rcschedule != null && !rcschedule.check_valid(out text))
			{
				base_utils.ShowErrorMessage(text, "Ошибка проверки правила при сохранении!");
				return;
			}
			this.rule_selected.rule.set_schedule(rcschedule);
			// The new-rule flag is cleared right after add_new_rule, so a save that fails before it
			// keeps the rule on the add_new_rule path and one that fails after it adds no second copy.
			bool flag = this.rule_selected.get_is_new_rule();
			// A null connection returns without a message, after the in-memory rule has already
			// been updated.
			PsDb pgDb = TrGlobal.get_int_db_conn();
			if (pgDb == null)
			{
				return;
			}
			bool flag2 = false;
			string err_msg = null;
			// The global lock serialises this begin/save/end sequence with other code that uses
			// f_data_global.
			lock (TrGlobal.f_data_global_locker)
			{
				try
				{
					// begin_db_work is given the connection and the rule's _db_state.
					// try_end_db_work in the finally block runs whether or not end_db_work was
					// reached.
					TrGlobal.f_data_global.begin_db_work(pgDb, this.rule_selected._db_state);
					// A new rule goes through add_new_rule and then save_rule with is_update
					// false. An existing rule gets only save_rule with is_update true.
					bool is_update = true;
					if (flag)
					{
						TrGlobal.f_data_global.add_new_rule(this.rule_selected.rule);
						this.rule_selected.set_is_new_rule(false);
						is_update = false;
					}
					TrGlobal.f_data_global.save_rule(this.rule_selected.rule, is_update);
					TrGlobal.f_data_global.end_db_work();
					// flag2 is set only after end_db_work returns, so the tree refresh below runs
					// only for a completed write.
					flag2 = true;
				}
				catch (RexBaseException ex)
				{
					// Only RexBaseException is turned into a message here. Other exception types
					// leave the method after the finally block runs.
					err_msg = ex.get_long_message();
				}
				finally
				{
					TrGlobal.f_data_global.try_end_db_work();
				}
			}
			// The message is shown after the lock is released, so the modal dialog does not hold
			// f_data_global_locker.
			if (err_msg != null)
			{
				base_utils.ShowErrorMessage(err_msg, "Ошибка сохранения правила!");
			}
			if (flag2)
			{
				if (this.root_rules == null)
				{
					return;
				}
				// A rule with no node in the tree is saved but not redrawn.
				CRTreeElem crtreeElem = this.root_rules.find_elem_by_id(this.rule_selected.rule.get_id());
				if (crtreeElem == null)
				{
					return;
				}
				crtreeElem.caption = this.rule_selected.rule.get_name();
				crtreeElem.is_active = this.rule_selected.rule.get_is_on();
				// Clears the node's temporary rule before the node is redrawn with its new caption
				// and active flag.
				crtreeElem.set_temporary_rule(null);
				crtreeElem.update_int();
			}
		}

		/// <summary>
		/// Runs two modal dialogs: CFormSelOpEdit picks an operation, then CFormRuleOpEdit edits it
		/// at new_pos within the whole rule. Cancelling either dialog returns false with new_r_p
		/// null. The rule itself is not changed here.
		/// </summary>
		protected bool rule_edt_int_add_op(out RCRuleOpBox new_r_p, int new_pos)
		{
			new_r_p = null;
			CFormSelOpEdit cformSelOpEdit = new CFormSelOpEdit();
			if (cformSelOpEdit.ShowDialog() != System.Windows.Forms.DialogResult.OK)
			{
				return false;
			}
			RCRuleOperationBase op_selected = cformSelOpEdit.op_selected;
			CFormRuleOpEdit cformRuleOpEdit = new CFormRuleOpEdit();
			cformRuleOpEdit.op_n_pos = new_pos;
			cformRuleOpEdit.whole_rule = this.rule_selected.rule;
			cformRuleOpEdit.operation = op_selected;
			if (cformRuleOpEdit.ShowDialog() != System.Windows.Forms.DialogResult.OK)
			{
				return false;
			}
			// The box wraps op_selected, the same object that was handed to the edit dialog,
			// together with new_pos and the notes the user entered.
			new_r_p = new RCRuleOpBox(op_selected, new_pos, cformRuleOpEdit.user_op_notes);
			return true;
		}

		private void rule_edt_tbtnOpAdd_Click(object sender, EventArgs e)
		{
			if (this.rule_selected.rule == null)
			{
				return;
			}
			RCRuleOpBox rcruleOpBox = null;
			// With three operations and none selected (-1), the new operation gets position 4.
			// With index 1 selected, it gets 2. add_op_back receives the selection index, which is
			// -1 when nothing is selected.
			if (this.rule_edt_int_add_op(out rcruleOpBox, (this.rule_selected.cur_sel_op_pos != -1) ? (this.rule_selected.cur_sel_op_pos + 1) : (this.rule_selected.rule.get_op_count() + 1)))
			{
				this.rule_selected.rule.add_op_back(rcruleOpBox, this.rule_selected.cur_sel_op_pos);
				// After the insert, the selection becomes the last index when nothing was selected
				// (four operations give 3); otherwise it becomes the old index plus one.
				if (this.rule_selected.cur_sel_op_pos == -1)
				{
					this.rule_selected.cur_sel_op_pos = this.rule_selected.rule.get_op_count() - 1;
				}
				else
				{
					this.rule_selected.cur_sel_op_pos += 1;
				}
				this.rule_edt_internal_reload_op_list();
			}
		}

		/// <summary>
		/// Hands the dialog a copy of the box's operation, so cancelling leaves r_p unchanged. On
		/// OK the notes are copied back and r_p receives a further copy through set_new_op_descr,
		/// so the object the dialog worked on is not shared with the box.
		/// </summary>
		protected bool rule_edt_int_on_op_edit(RCRuleOpBox r_p)
		{
			CFormRuleOpEdit cformRuleOpEdit = new CFormRuleOpEdit();
			cformRuleOpEdit.op_n_pos = r_p.get_n_pos();
			RCRuleOperationBase rcruleOperationBase = r_p.get_op_descr().create_copy();
			cformRuleOpEdit.operation = rcruleOperationBase;
			cformRuleOpEdit.whole_rule = this.rule_selected.rule;
			cformRuleOpEdit.user_op_notes = r_p.text_name;
			cformRuleOpEdit.ShowDialog();
			if (cformRuleOpEdit.DialogResult != System.Windows.Forms.DialogResult.OK)
			{
				return false;
			}
			r_p.text_name = cformRuleOpEdit.user_op_notes;
			r_p.set_new_op_descr(rcruleOperationBase.create_copy());
			return true;
		}

		private void rule_edt_tbtnOpEdit_Click(object sender, EventArgs e)
		{
			if (this.rule_selected.rule == null)
			{
				return;
			}
			if (this.rule_selected.cur_sel_op_pos > -1)
			{
				RCRuleOpBox[] array = null;
				int op_list = this.rule_selected.rule.get_op_list(out array);
				// The index is checked against the count from get_op_list before use. The list is
				// reloaded only when the dialog ends with OK.
				if (this.rule_selected.cur_sel_op_pos < op_list && this.rule_edt_int_on_op_edit(array[this.rule_selected.cur_sel_op_pos]))
				{
					this.rule_edt_internal_reload_op_list();
				}
			}
		}

		/// <summary>
		/// Fires on both selection and deselection. cur_sel_op_pos takes the item index either way,
		/// and reload_op_data receives true on deselection.
		/// </summary>
		private void rule_edt_listOperations_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
		{
			this.rule_selected.cur_sel_op_pos = e.ItemIndex;
			this.rule_edt_internal_reload_op_data(!e.IsSelected);
		}

		/// <summary>
		/// Deletes the operation at the selection after checking the index against the current
		/// count. The selection then resets to -1, so the next add uses position count + 1.
		/// </summary>
		private void rule_edt_tbtnOpDel_Click(object sender, EventArgs e)
		{
			if (this.rule_selected.cur_sel_op_pos > -1)
			{
				RCRuleOpBox[] array = null;
				int op_list = this.rule_selected.rule.get_op_list(out array);
				if (this.rule_selected.cur_sel_op_pos < op_list)
				{
					this.rule_selected.rule.remove_op_by_num(this.rule_selected.cur_sel_op_pos);
					this.rule_selected.cur_sel_op_pos = -1;
					this.rule_edt_internal_reload_op_list();
				}
			}
		}

		/// <summary>
		/// Exchanges the selected operation with the one above it: their n_pos values are swapped,
		/// then their slots in the array from get_op_list, and the selection follows the moved
		/// item. From selection 2, the boxes at indexes 1 and 2 trade n_pos and slots, and the
		/// selection becomes 1. Index 0 cannot move up.
		/// </summary>
		private void rule_edt_tbtnOpMoveUp_Click(object sender, EventArgs e)
		{
			if (this.rule_selected.cur_sel_op_pos >= 1)
			{
				RCRuleOpBox[] array = null;
				this.rule_selected.rule.get_op_list(out array);
				int n_pos = array[this.rule_selected.cur_sel_op_pos - 1].get_n_pos();
				int n_pos2 = array[this.rule_selected.cur_sel_op_pos].get_n_pos();
				array[this.rule_selected.cur_sel_op_pos].set_n_pos(n_pos);
				array[this.rule_selected.cur_sel_op_pos - 1].set_n_pos(n_pos2);
				RCRuleOpBox rcruleOpBox = array[this.rule_selected.cur_sel_op_pos];
				array[this.rule_selected.cur_sel_op_pos] = array[this.rule_selected.cur_sel_op_pos - 1];
				array[this.rule_selected.cur_sel_op_pos - 1] = rcruleOpBox;
				this.rule_selected.cur_sel_op_pos--;
				this.rule_edt_internal_reload_op_list();
			}
		}

		/// <summary>
		/// Mirror of the move-up handler. The test cur_sel_op_pos &lt;= count − 2 keeps the last
		/// operation in place: with four operations, only indexes 0 to 2 can move down.
		/// </summary>
		private void rule_edt_tbtnOpMoveDown_Click(object sender, EventArgs e)
		{
			if (this.rule_selected.cur_sel_op_pos > -1)
			{
				RCRuleOpBox[] array = null;
				int op_list = this.rule_selected.rule.get_op_list(out array);
				if (this.rule_selected.cur_sel_op_pos <= op_list - 2)
				{
					int n_pos = array[this.rule_selected.cur_sel_op_pos + 1].get_n_pos();
					int n_pos2 = array[this.rule_selected.cur_sel_op_pos].get_n_pos();
					array[this.rule_selected.cur_sel_op_pos].set_n_pos(n_pos);
					array[this.rule_selected.cur_sel_op_pos + 1].set_n_pos(n_pos2);
					RCRuleOpBox rcruleOpBox = array[this.rule_selected.cur_sel_op_pos];
					array[this.rule_selected.cur_sel_op_pos] = array[this.rule_selected.cur_sel_op_pos + 1];
					array[this.rule_selected.cur_sel_op_pos + 1] = rcruleOpBox;
					this.rule_selected.cur_sel_op_pos++;
					this.rule_edt_internal_reload_op_list();
				}
			}
		}

		/// <summary>
		/// Fills the schedule panel from shd, where null means no schedule; the holiday box is
		/// refreshed first on every call. The final sched_panel_update_checks call clears the
		/// controls of inactive modes, so it has to run after the controls are filled.
		/// </summary>
		public void sched_panel_set_new_schedule(RCSchedule shd)
		{
			this.cbRuleTimeList.Items.Clear();
			this.edtRuleHolydays.Text = "";
			int holidays_found = 0;
			string holidays_text = "";
			RCWorkCalendar work_calendar = TrGlobal.get_work_calendar();
			DateTime today = DateTime.Now.Date;
			bool calendar_err = false;
			// Scans day by day from today, today included, and stops only once ten holidays have
			// been found.
			while (holidays_found < 10)
			{
				// is_holiday_prec may set calendar_err to report a calendar load problem. It is
				// checked once, after the scan.
				if (work_calendar.is_holiday_prec(today, ref calendar_err))
				{
					holidays_text = holidays_text + today.ToShortDateString() + "\r\n";
					holidays_found++;
				}
				today = today.AddDays(1.0);
			}
			if (calendar_err)
			{
				holidays_text = "Ошибка загрузки календаря!\r\n\r\n" + holidays_text;
			}
			this.edtRuleHolydays.Text = holidays_text;
			// The null-schedule defaults are week mode with all seven days checked and times off.
			// update_checks then disables the whole panel because the schedule box is unchecked.
			if (shd == null)
			{
				this.cbUseRuleTime.Checked = false;
				this.edtMonthDays.Text = "";
				this.rbRuleUseMonth.Checked = false;
				this.rbRuleUseWorkCal.Checked = false;
				this.RbRuleUseWeek.Checked = true;
				this.cbUseWorkDays.Checked = false;
				this.cbDayChet.Checked = true;
				this.cbDayPiatn.Checked = true;
				this.cbDayPon.Checked = true;
				this.cbDaySred.Checked = true;
				this.cbDaySubb.Checked = true;
				this.cbDayVoskr.Checked = true;
				this.cbDayVtor.Checked = true;
				this.cbUseRuleSchedule.Checked = false;
				this.sched_panel_update_checks();
				return;
			}
			// Clears all days and the month text so that only values present in shd are shown.
			this.cbUseRuleSchedule.Checked = true;
			this.cbDayChet.Checked = false;
			this.cbDayPiatn.Checked = false;
			this.cbDayPon.Checked = false;
			this.cbDaySred.Checked = false;
			this.cbDaySubb.Checked = false;
			this.cbDayVoskr.Checked = false;
			this.cbDayVtor.Checked = false;
			this.edtMonthDays.Text = "";
			// The three mode flags are applied in the order work calendar, week, month. If more
			// than one is set, the later block decides the radio buttons.
			if (shd.get_use_work_cal)
			{
				this.rbRuleUseWorkCal.Checked = true;
				this.RbRuleUseWeek.Checked = false;
				this.rbRuleUseMonth.Checked = false;
				this.cbUseWorkDays.Checked = false;
			}
			if (shd.get_use_days)
			{
				this.rbRuleUseWorkCal.Checked = false;
				this.RbRuleUseWeek.Checked = true;
				this.rbRuleUseMonth.Checked = false;
				this.cbUseWorkDays.Checked = false;
				// Day numbers 1 to 7 map in turn to cbDayPon, cbDayVtor, cbDaySred, cbDayChet,
				// cbDayPiatn, cbDaySubb and cbDayVoskr. Any other value checks nothing.
				for (int i = 0; i < shd.week_days.Count; i++)
				{
					int week_day = shd.week_days[i];
					if (week_day == 1)
					{
						this.cbDayPon.Checked = true;
					}
					if (week_day == 2)
					{
						this.cbDayVtor.Checked = true;
					}
					if (week_day == 3)
					{
						this.cbDaySred.Checked = true;
					}
					if (week_day == 4)
					{
						this.cbDayChet.Checked = true;
					}
					if (week_day == 5)
					{
						this.cbDayPiatn.Checked = true;
					}
					if (week_day == 6)
					{
						this.cbDaySubb.Checked = true;
					}
					if (week_day == 7)
					{
						this.cbDayVoskr.Checked = true;
					}
				}
			}
			if (shd.get_use_month)
			{
				this.rbRuleUseWorkCal.Checked = false;
				this.RbRuleUseWeek.Checked = false;
				this.rbRuleUseMonth.Checked = true;
				if (shd.use_first_work_day)
				{
					this.cbUseWorkDays.Checked = true;
				}
				else
				{
					this.cbUseWorkDays.Checked = false;
				}
				// Joins the days with ", ": [1, 15] becomes "1, 15", which get_new_schedule splits
				// back into [1, 15].
				string month_days_text = "";
				for (int j = 0; j < shd.month_days.Count; j++)
				{
					if (j > 0)
					{
						month_days_text += ", ";
					}
					month_days_text += shd.month_days[j].ToString();
				}
				this.edtMonthDays.Text = month_days_text;
			}
			// Intervals take precedence: when any exist, day_hh/day_mm are not listed, so they are
			// also absent from the schedule that the next read builds. Intervals are listed from
			// normal_day_spacing, then friday_day_spacing, then preholiday_day_spacing.
			if (shd.friday_day_spacing.Count > 0 || shd.normal_day_spacing.Count > 0 || shd.preholiday_day_spacing.Count > 0)
			{
				this.cbUseRuleTime.Checked = true;
				for (int k = 0; k < shd.normal_day_spacing.Count; k++)
				{
					this.cbRuleTimeList.Items.Add(shd.normal_day_spacing[k].get_dlg_str_pn_cht());
				}
				for (int l = 0; l < shd.friday_day_spacing.Count; l++)
				{
					this.cbRuleTimeList.Items.Add(shd.friday_day_spacing[l].get_dlg_str_frd());
				}
				for (int m = 0; m < shd.preholiday_day_spacing.Count; m++)
				{
					this.cbRuleTimeList.Items.Add(shd.preholiday_day_spacing[m].get_dlg_str_preh());
				}
			}
			else if (shd.day_hh.Count > 0)
			{
				// Single times are shown zero-padded, so 9 and 5 become "09:05", the
				// five-character form the parser reads back. day_mm must have at least as many
				// entries as day_hh.
				this.cbUseRuleTime.Checked = true;
				for (int n = 0; n < shd.day_hh.Count; n++)
				{
					string time_text = shd.day_hh[n].ToString("D2");
					time_text += ":";
					time_text += shd.day_mm[n].ToString("D2");
					this.cbRuleTimeList.Items.Add(time_text);
				}
			}
			else
			{
				this.cbUseRuleTime.Checked = false;
			}
			this.sched_panel_update_checks();
		}

		/// <summary>
		/// Clears all five lists first, so repeated calls do not accumulate entries. Items of six
		/// or more characters are read as intervals from their last 11 characters in the form
		/// "HH:MM-HH:MM". Items of exactly five characters are single "HH:MM" times, and shorter
		/// items are skipped.
		/// </summary>
		protected void sched_get_spacing_and_single_times(List<RCScheduleDaySpacing> pn_cht, List<RCScheduleDaySpacing> fr, List<RCScheduleDaySpacing> prehol, List<int> hhs, List<int> mms)
		{
			pn_cht.Clear();
			fr.Clear();
			prehol.Clear();
			hhs.Clear();
			mms.Clear();
			if (this.cbRuleTimeList.Items.Count == 0)
			{
				return;
			}
			for (int i = 0; i < this.cbRuleTimeList.Items.Count; i++)
			{
				string text = this.cbRuleTimeList.Items[i].ToString().Trim();
				if (text.Length >= 6)
				{
					// An item ending in "08:00-17:30" gives hh 8, mm 0, hh2 17 and mm2 30.
					string text2 = text.Substring(text.Length - 11, 11);
					// If character 5 of the slice is not '-', the method returns at once. Later
					// items are not parsed, but entries already added stay in the lists.
					if (text2[5] != '-')
					{
						return;
					}
					// short.Parse throws FormatException on a non-digit slice, and the exception
					// propagates to the caller.
					short hh = short.Parse(text2.Substring(0, 2));
					short mm = short.Parse(text2.Substring(3, 2));
					short hh2 = short.Parse(text2.Substring(6, 2));
					short mm2 = short.Parse(text2.Substring(9, 2));
					// The flag passed to RCScheduleDaySpacing is true when "кроме" appears
					// anywhere in the item.
					bool kr_ob = text.Contains("кроме");
					// The prefix picks the target list. An item that starts with none of the three
					// prefixes is dropped.
					if (text.StartsWith("ПН-ЧТ"))
					{
						pn_cht.Add(new RCScheduleDaySpacing(hh, mm, hh2, mm2, kr_ob));
					}
					if (text.StartsWith("Пятн"))
					{
						fr.Add(new RCScheduleDaySpacing(hh, mm, hh2, mm2, kr_ob));
					}
					if (text.StartsWith("Предпр"))
					{
						prehol.Add(new RCScheduleDaySpacing(hh, mm, hh2, mm2, kr_ob));
					}
				}
				else if (text.Length == 5)
				{
					// "09:05" gives hour 9 and minute 5 from characters 0–1 and 3–4. The separator
					// character is not checked.
					hhs.Add(int.Parse(text.Substring(0, 2)));
					mms.Add(int.Parse(text.Substring(3, 2)));
				}
			}
		}

		/// <summary>
		/// Returns null when the schedule box is unchecked, and rule_save stores that as no
		/// schedule. Times are always parsed from the list, and mode-specific data is added for
		/// each mode radio that is checked.
		/// </summary>
		public RCSchedule sched_panel_get_new_schedule()
		{
			RCSchedule rcschedule = null;
			if (!this.cbUseRuleSchedule.Checked)
			{
				return rcschedule;
			}
			rcschedule = new RCSchedule();
			this.sched_get_spacing_and_single_times(rcschedule.normal_day_spacing, rcschedule.friday_day_spacing, rcschedule.preholiday_day_spacing, rcschedule.day_hh, rcschedule.day_mm);
			if (this.rbRuleUseWorkCal.Checked)
			{
				rcschedule.set_use_work_cal();
			}
			if (this.rbRuleUseMonth.Checked)
			{
				rcschedule.set_use_month();
				rcschedule.use_first_work_day = this.cbUseWorkDays.Checked;
				// Pieces that fail int.TryParse are skipped without notice, so "1, x, 15" gives
				// [1, 15]. No range check is made here; rule_save calls check_valid on the result.
				string[] array = this.edtMonthDays.Text.Split(new char[]
				{
					','
				});
				for (int i = 0; i < array.Length; i++)
				{
					int item = -1;
					if (int.TryParse(array[i].Trim(), out item))
					{
						rcschedule.month_days.Add(item);
					}
				}
			}
			if (this.RbRuleUseWeek.Checked)
			{
				// Checked days are added in ascending order from 1 to 7, using the same mapping as
				// set_new_schedule.
				rcschedule.set_use_days();
				if (this.cbDayPon.Checked)
				{
					rcschedule.week_days.Add(1);
				}
				if (this.cbDayVtor.Checked)
				{
					rcschedule.week_days.Add(2);
				}
				if (this.cbDaySred.Checked)
				{
					rcschedule.week_days.Add(3);
				}
				if (this.cbDayChet.Checked)
				{
					rcschedule.week_days.Add(4);
				}
				if (this.cbDayPiatn.Checked)
				{
					rcschedule.week_days.Add(5);
				}
				if (this.cbDaySubb.Checked)
				{
					rcschedule.week_days.Add(6);
				}
				if (this.cbDayVoskr.Checked)
				{
					rcschedule.week_days.Add(7);
				}
			}
			return rcschedule;
		}

		/// <summary>
		/// Enables the controls of the active schedule mode and clears the data of inactive ones.
		/// Leaving month mode empties edtMonthDays, and turning times off empties the time list, so
		/// any values held in controls of a mode that is off are lost when this runs.
		/// </summary>
		public void sched_panel_update_checks()
		{
			if (this.cbUseRuleSchedule.Checked)
			{
				this.rbRuleUseMonth.Enabled = true;
				this.RbRuleUseWeek.Enabled = true;
				this.cbUseRuleTime.Enabled = true;
				this.rbRuleUseWorkCal.Enabled = true;
				if (this.RbRuleUseWeek.Checked)
				{
					this.cbDayChet.Enabled = true;
					this.cbDayPiatn.Enabled = true;
					this.cbDayPon.Enabled = true;
					this.cbDaySred.Enabled = true;
					this.cbDaySubb.Enabled = true;
					this.cbDayVoskr.Enabled = true;
					this.cbDayVtor.Enabled = true;
				}
				else
				{
					this.cbDayChet.Enabled = false;
					this.cbDayPiatn.Enabled = false;
					this.cbDayPon.Enabled = false;
					this.cbDaySred.Enabled = false;
					this.cbDaySubb.Enabled = false;
					this.cbDayVoskr.Enabled = false;
					this.cbDayVtor.Enabled = false;
				}
				if (this.rbRuleUseMonth.Checked)
				{
					this.edtMonthDays.Enabled = true;
					this.tbUseWorkDayLabel.Enabled = true;
					this.cbUseWorkDays.Enabled = true;
				}
				else
				{
					this.edtMonthDays.Text = "";
					this.edtMonthDays.Enabled = false;
					this.tbUseWorkDayLabel.Enabled = false;
					this.cbUseWorkDays.Enabled = false;
				}
				if (this.cbUseRuleTime.Checked)
				{
					this.cbRuleTimeList.Enabled = true;
					this.btnTimeRuleAddTime.Enabled = true;
					this.BtnTimeRuleAddTimeSpacing.Enabled = true;
					this.btnTimeRuleClearTime.Enabled = true;
					// With times on, the method is done; the code below handles times being off
					// inside an active schedule.
					return;
				}
				this.cbRuleTimeList.Items.Clear();
				this.cbRuleTimeList.Enabled = false;
				this.btnTimeRuleAddTime.Enabled = false;
				this.btnTimeRuleClearTime.Enabled = false;
				this.BtnTimeRuleAddTimeSpacing.Enabled = false;
				return;
			}
			else
			{
				// With the schedule off, every input is disabled and the radios are reset to week
				// mode, so turning the schedule back on starts in week mode.
				this.cbDayChet.Enabled = false;
				this.cbDayPiatn.Enabled = false;
				this.cbDayPon.Enabled = false;
				this.cbDaySred.Enabled = false;
				this.cbDaySubb.Enabled = false;
				this.cbDayVoskr.Enabled = false;
				this.cbDayVtor.Enabled = false;
				this.edtMonthDays.Text = "";
				this.edtMonthDays.Enabled = false;
				this.cbRuleTimeList.Items.Clear();
				this.cbRuleTimeList.Enabled = false;
				this.rbRuleUseMonth.Checked = false;
				this.RbRuleUseWeek.Checked = true;
				this.rbRuleUseMonth.Enabled = false;
				this.RbRuleUseWeek.Enabled = false;
				this.cbUseRuleTime.Enabled = false;
				this.rbRuleUseWorkCal.Enabled = false;
				this.tbUseWorkDayLabel.Enabled = false;
				this.cbUseWorkDays.Enabled = false;
				this.btnTimeRuleAddTime.Enabled = false;
				this.btnTimeRuleClearTime.Enabled = false;
				this.BtnTimeRuleAddTimeSpacing.Enabled = false;
				return;
			}
		}

		/// <summary>
		/// Session identity is set first. Any failure during initialisation shows a message and
		/// exits, with close_from_outside set so FormClosing lets the close go through. The exit runs
		/// after Load has returned: under Mono a maximized form closed inside its Load breaks Application.Run.
		/// </summary>
		private void CFormIxvoBex_Load(object sender, EventArgs e)
		{
			TrGlobal.user_sess_guid = Guid.NewGuid().ToString();
			TrGlobal.user_sess_name = WindowsIdentity.GetCurrent().Name;
			DateTime now = DateTime.Now;
			now.ToString("yyyy-MM-ddTHH:mm:ss");
            CRAuthModel.init();
            this.tab_main_info.SelectedIndex = 3;
			base.WindowState = System.Windows.Forms.FormWindowState.Maximized;
			this.create_btn_fonts();
			this.Text = TrGlobal.GetMainAppNameFull();
			try
			{
				// StrExeDir comes from the process's current working directory. The work calendar,
				// local config and main objects are loaded in that order, before the tab and
				// toolbar state is set.
				TrGlobal.StrExeDir = Directory.GetCurrentDirectory();
				TrGlobal.load_work_calendar();
				TrGlobal.load_local_config();
				TrGlobal.init_main_objects();
				this.tab_main_tree.SelectedIndex = 0;
				this.tabWOH_right.SelectedIndex = 0;
				this.tool_buttons_and_sbar_reflect_on_state();
                // A stored width of 0 means none was saved, so the designer's splitter position is
                // kept.
                int panel_split_width = TrGlobal.global_options.get_panel_split_width();
                if (panel_split_width != 0) {
                    split_main.SplitterDistance = panel_split_width;
                }
            }
			catch (RexBaseException ex)
			{
				// RexBaseException shows its long message. The general catch below also logs the
				// error as an REvent before showing it.
				System.Windows.Forms.MessageBox.Show(ex.get_long_message(), TrGlobal.GetMainAppName(), MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
				this.close_from_outside = true;
				base.BeginInvoke(new MethodInvoker(delegate { System.Windows.Forms.Application.Exit(); base.Close(); }));
			}
			catch (Exception ex2)
			{
				new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, ex2.Message, "").log();
				System.Windows.Forms.MessageBox.Show(ex2.Message, TrGlobal.GetMainAppName(), MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
				this.close_from_outside = true;
				base.BeginInvoke(new MethodInvoker(delegate { System.Windows.Forms.Application.Exit(); base.Close(); }));
			}
		}

		/// <summary>
		/// Saves the expansion state of each message-tree folder node into its filter in
		/// global_options, then stores the splitter width and flushes the config to disk.
		/// </summary>
		private void CFormIxvoBex_FormClosing(object sender, FormClosingEventArgs e)
		{
			RCMFilter rcmfilter = null;
			RCFnsFilter rcfnsFilter = null;
			RCPifFilter rcpifFilter = null;
			RC4512Filter rc4512Filter = null;
			RC1459Filter rc1459Filter = null;
			List<CRMsgTreeElem> list = new List<CRMsgTreeElem>();
			// The root flags default to true so that a missing root does not collapse its folders'
			// saved state. isExpanded2 belongs to root_440_messages and isExpanded3 to
			// root_311_messages.
			bool isExpanded = true;
			bool isExpanded2 = true;
			bool isExpanded3 = true;
            bool isExpanded4 = true;
            bool isExpanded5 = true;
            bool isExpanded6 = true;
            bool isExpanded7 = true;
            if (this.root_messages != null)
			{
				// load_childs appends each root's children to one shared list.
				this.root_messages.load_childs(list);
				isExpanded = this.root_messages.get_item().IsExpanded;
			}
			if (this.root_311_messages != null)
			{
				this.root_311_messages.load_childs(list);
				isExpanded3 = this.root_311_messages.get_item().IsExpanded;
			}
			if (this.root_440_messages != null)
			{
				this.root_440_messages.load_childs(list);
				isExpanded2 = this.root_440_messages.get_item().IsExpanded;
			}
            if (this.root_pif_messages != null)
            {
                this.root_pif_messages.load_childs(list);
                isExpanded4 = this.root_pif_messages.get_item().IsExpanded;
            }
            if (this.root_4512_messages != null)
			{
				this.root_4512_messages.load_childs(list);
				isExpanded5 = this.root_4512_messages.get_item().IsExpanded;
			}
			if (this.root_1459_messages != null)
			{
				this.root_1459_messages.load_childs(list);
				isExpanded6 = this.root_1459_messages.get_item().IsExpanded;
			}
			if (this.root_5930_messages != null)
			{
				this.root_5930_messages.load_childs(list);
				isExpanded7 = this.root_5930_messages.get_item().IsExpanded;
			}
            for (int i = 0; i < list.Count; i++)
			{
				CRMsgTreeElem crmsgTreeElem = list[i];
				// Only folder nodes are saved. A folder's stored state is its own IsExpanded AND
				// its root's, so an expanded folder under a collapsed 311 root is saved as false.
				if (crmsgTreeElem.node_type == CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER)
				{
					// The CB4 inbound folder uses only its own state and is not combined with a
					// root flag.
					if (crmsgTreeElem.get_direction() == CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_IN_CB4)
					{
						rcmfilter = TrGlobal.global_options.get_msg_in_cb4_filter();
						rcmfilter.set_is_expanded(crmsgTreeElem.get_item().IsExpanded);
						TrGlobal.global_options.set_new_msg_in_cb4_filter(rcmfilter);
					}
					if (crmsgTreeElem.get_direction() == CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_IN)
					{
						rcmfilter = TrGlobal.global_options.get_msg_in_filter();
						rcmfilter.set_is_expanded(crmsgTreeElem.get_item().IsExpanded & isExpanded);
						TrGlobal.global_options.set_new_msg_in_filter(rcmfilter);
					}
					if (crmsgTreeElem.get_direction() == CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_OUT)
					{
						rcmfilter = TrGlobal.global_options.get_msg_out_filter();
						rcmfilter.set_is_expanded(crmsgTreeElem.get_item().IsExpanded & isExpanded);
						TrGlobal.global_options.set_new_msg_out_filter(rcmfilter);
					}
					if (crmsgTreeElem.get_direction() == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_IN)
					{
						rcfnsFilter = TrGlobal.global_options.get_fns_311_in_filter();
						rcfnsFilter.set_is_expanded(crmsgTreeElem.get_item().IsExpanded & isExpanded3);
						TrGlobal.global_options.set_new_fns_filter(rcfnsFilter);
					}
					if (crmsgTreeElem.get_direction() == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_OUT)
					{
						rcfnsFilter = TrGlobal.global_options.get_fns_311_out_filter();
						rcfnsFilter.set_is_expanded(crmsgTreeElem.get_item().IsExpanded & isExpanded3);
						TrGlobal.global_options.set_new_fns_filter(rcfnsFilter);
					}
					if (crmsgTreeElem.get_direction() == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_IN)
					{
						rcfnsFilter = TrGlobal.global_options.get_fns_440_in_filter();
						rcfnsFilter.set_is_expanded(crmsgTreeElem.get_item().IsExpanded & isExpanded2);
						TrGlobal.global_options.set_new_fns_filter(rcfnsFilter);
					}
					if (crmsgTreeElem.get_direction() == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_OUT)
					{
						rcfnsFilter = TrGlobal.global_options.get_fns_440_out_filter();
						rcfnsFilter.set_is_expanded(crmsgTreeElem.get_item().IsExpanded & isExpanded2);
						TrGlobal.global_options.set_new_fns_filter(rcfnsFilter);
					}
					if (crmsgTreeElem.get_direction() == CRIntOptions.EnMainTabMode.TAB_MODE_PIF5_OUT)
					{
						rcpifFilter = TrGlobal.global_options.get_pif_out_filter();
						rcpifFilter.set_is_expanded(crmsgTreeElem.get_item().IsExpanded & isExpanded4);
						TrGlobal.global_options.set_new_pif_filter(rcpifFilter);
					}
					if (crmsgTreeElem.get_direction() == CRIntOptions.EnMainTabMode.TAB_MODE_4512_ARCHIVE)
					{
						rc4512Filter = TrGlobal.global_options.get_f_4512_archive_filter();
						rc4512Filter.set_is_expanded(crmsgTreeElem.get_item().IsExpanded & isExpanded5);
						TrGlobal.global_options.set_new_4512_filter(rc4512Filter);
					}
					if (crmsgTreeElem.get_direction() == CRIntOptions.EnMainTabMode.TAB_MODE_4512_INWORK)
					{
						rc4512Filter = TrGlobal.global_options.get_f_4512_inwork_filter();
						rc4512Filter.set_is_expanded(crmsgTreeElem.get_item().IsExpanded & isExpanded5);
						TrGlobal.global_options.set_new_4512_filter(rc4512Filter);
					}
					if (crmsgTreeElem.get_direction() == CRIntOptions.EnMainTabMode.TAB_MODE_4512_PRESEND)
					{
						rc4512Filter = TrGlobal.global_options.get_f_4512_presend_filter();
						rc4512Filter.set_is_expanded(crmsgTreeElem.get_item().IsExpanded & isExpanded5);
						TrGlobal.global_options.set_new_4512_filter(rc4512Filter);
					}
					if (crmsgTreeElem.get_direction() == CRIntOptions.EnMainTabMode.TAB_MODE_4512_SENDING)
					{
						rc4512Filter = TrGlobal.global_options.get_f_4512_sending_filter();
						rc4512Filter.set_is_expanded(crmsgTreeElem.get_item().IsExpanded & isExpanded5);
						TrGlobal.global_options.set_new_4512_filter(rc4512Filter);
					}
					if (crmsgTreeElem.get_direction() == CRIntOptions.EnMainTabMode.TAB_MODE_1459_INBOX)
					{
						rc1459Filter = TrGlobal.global_options.get_f_1459_inbox_filter();
						rc1459Filter.set_is_expanded(crmsgTreeElem.get_item().IsExpanded & isExpanded6);
						TrGlobal.global_options.set_new_1459_filter(rc1459Filter);
					}
					if (crmsgTreeElem.get_direction() == CRIntOptions.EnMainTabMode.TAB_MODE_1459_ABS_OUT)
					{
						rc1459Filter = TrGlobal.global_options.get_f_1459_absout_filter();
						rc1459Filter.set_is_expanded(crmsgTreeElem.get_item().IsExpanded & isExpanded6);
						TrGlobal.global_options.set_new_1459_filter(rc1459Filter);
					}
					if (crmsgTreeElem.get_direction() == CRIntOptions.EnMainTabMode.TAB_MODE_1459_TR_OUT)
					{
						rc1459Filter = TrGlobal.global_options.get_f_1459_trout_filter();
						rc1459Filter.set_is_expanded(crmsgTreeElem.get_item().IsExpanded & isExpanded6);
						TrGlobal.global_options.set_new_1459_filter(rc1459Filter);
					}
					if (crmsgTreeElem.get_direction() == CRIntOptions.EnMainTabMode.TAB_MODE_1459_ARCHIVE)
					{
						rc1459Filter = TrGlobal.global_options.get_f_1459_archive_filter();
						rc1459Filter.set_is_expanded(crmsgTreeElem.get_item().IsExpanded & isExpanded6);
						TrGlobal.global_options.set_new_1459_filter(rc1459Filter);
					}
					if (crmsgTreeElem.get_direction() == CRIntOptions.EnMainTabMode.TAB_MODE_5930_IN)
					{
						RC5930Filter rc5930Filter = TrGlobal.global_options.get_5930_in_filter();
						rc5930Filter.set_is_expanded(crmsgTreeElem.get_item().IsExpanded & isExpanded7);
						TrGlobal.global_options.set_new_5930_filter(rc5930Filter);
					}
					if (crmsgTreeElem.get_direction() == CRIntOptions.EnMainTabMode.TAB_MODE_5930_OUT)
					{
						RC5930Filter rc5930Filter = TrGlobal.global_options.get_5930_out_filter();
						rc5930Filter.set_is_expanded(crmsgTreeElem.get_item().IsExpanded & isExpanded7);
						TrGlobal.global_options.set_new_5930_filter(rc5930Filter);
					}

				}
			}
            // The config is written to disk before the close_from_outside check, so it is saved on
            // both paths.
            if (TrGlobal.global_options != null) {
                TrGlobal.global_options.set_panel_split_width(split_main.SplitterDistance);
                TrGlobal.global_options.flush_config_on_disk("");
            }
            // Returning before the cancel lets the form close. Otherwise prepare_closing(false) is
            // called and e.Cancel keeps the form open.
            if (this.close_from_outside)
			{
				return;
			}
			TrGlobal.prepare_closing(false);
			e.Cancel = true;
		}
	}
}
