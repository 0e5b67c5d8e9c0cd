/*
 * Handles the settings form's events for periodic send calendars, pif objects and their sender
 * connection, outgoing file counters and notification subjects. Calendar entries live in
 * tmp_cal_infos, kept index-aligned with the items of cmbPeriodicType. Controls are filled from an
 * entry with CalInfoToCtrls and read back with CtrlsToCalInfo when the combo gains focus, so edits
 * are stored before the selection moves. Pif handlers look a tag up by the string shown in LbPifs,
 * wrap each fdata database call in begin_db_work and end_db_work, and then reload the list.
 * Counter handlers ask for confirmation, either go through Doc4512DbFactory or reset a PostgreSQL
 * sequence and a dated row in s_rules_indexes over db_conn, and log a user event.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Resources;
using System.Windows.Forms;
using Npgsql;  // т.к. используем работу с БД напрямую
using System.Xml;        // фунции TrXmlDocGeneral

using RcTranCore;
using cb_workflow;

using EsodHttpClient;


namespace ixvobex
{					
    internal partial class CFormWerba : Form
    {
        /// <summary>
        /// Rebuilds the option lists of cmbDaysType and cmbMarginPeriodType to fit the given send
        /// circle, and shows cbd_m1 only for half-year and longer circles. Items are added or
        /// removed by matching their display strings from the EnForm...ToStr converters. Both
        /// combos must have a selected item on entry, because their texts are read first. Example:
        /// for FORM_CIRCLE_MONTH both the "&gt;= month" and "&lt;= month" checks pass, so the
        /// impact day-count item and the after-reporting-day margin item are both present.
        /// </summary>
        private void UpdateCtrlsWhilePeriodicType(RCFormTagCalendarInfo.EnFormCircle f_circle)
        {

            // The selections are captured before any item is removed; below they decide whether a
            // fallback selection is needed after the selected option disappears.
            string currDaysTypeStr   = cmbDaysType.SelectedItem.ToString();              // запоминаем значение
            string currMarginTypeStr = cmbMarginPeriodType.SelectedItem.ToString();      // запоминаем значение

            // found is reused for each presence check and reset before every new search.
            bool found = false;
            if (f_circle >= RCFormTagCalendarInfo.EnFormCircle.FORM_CIRCLE_MONTH)
            {
                // надо показывать
                for (int i = 0; i < cmbDaysType.Items.Count; i++)
                {
                    // Items are matched by text, so the combo strings and
                    // EnFormMarginCountDaysTpToStr must stay identical; a mismatch would make the
                    // check miss and add a second copy.
                    if (cmbDaysType.Items[i].ToString() == RCFormTagCalendarInfo.EnFormMarginCountDaysTpToStr(RCFormTagCalendarInfo.EnFormMarginCountDaysTp.FORM_CNT_DAYS_IMPACT))
                    {
                        found = true;
                    }
                }
                if (!found)
                {
                    // The impact option is appended after whatever items the combo already holds,
                    // and only when missing, so repeated calls don't duplicate it.
                    cmbDaysType.Items.Add(RCFormTagCalendarInfo.EnFormMarginCountDaysTpToStr(RCFormTagCalendarInfo.EnFormMarginCountDaysTp.FORM_CNT_DAYS_IMPACT));
                }
            }
            else
            {
                // но если есть старое - убираем
                int FoundIdx = -1;
                // Below the month circle the impact option is not offered; its index is searched
                // so it can be removed if an earlier call added it.
                for (int i = 0; i < cmbDaysType.Items.Count; i++)
                {
                    if (cmbDaysType.Items[i].ToString() == RCFormTagCalendarInfo.EnFormMarginCountDaysTpToStr(RCFormTagCalendarInfo.EnFormMarginCountDaysTp.FORM_CNT_DAYS_IMPACT))
                    {
                        FoundIdx = i;
                    }
                }
                if (FoundIdx > -1)
                {
                    cmbDaysType.Items.RemoveAt(FoundIdx);
                    // The selection moves to the first item only when the removed item was the
                    // selected one, so the combo is not left pointing at an option that no longer
                    // exists.
                    if (currDaysTypeStr == RCFormTagCalendarInfo.EnFormMarginCountDaysTpToStr(RCFormTagCalendarInfo.EnFormMarginCountDaysTp.FORM_CNT_DAYS_IMPACT))
                        cmbDaysType.SelectedIndex = 0;
                }
            }

            // показываем границ
            found = false;
            // The after-reporting-day margin is offered for the month circle and any circle
            // ordered before it, the opposite range to the impact day-count check above.
            if (f_circle <= RCFormTagCalendarInfo.EnFormCircle.FORM_CIRCLE_MONTH)  // или еще раньше 
            {
                // надо показывать
                for (int i = 0; i < cmbMarginPeriodType.Items.Count; i++)
                {
                    if (cmbMarginPeriodType.Items[i].ToString() == RCFormTagCalendarInfo.EnFormMarginPeriodTpToStr(RCFormTagCalendarInfo.EnFormMarginPeriodTp.FORM_MARG_PER_AFTER_OTCH_DAY))
                    {
                        found = true;
                    }
                }
                if (!found)
                {
                    // Inserted at index 0, so this margin type is the first option whenever it is
                    // present.
                    cmbMarginPeriodType.Items.Insert(0, RCFormTagCalendarInfo.EnFormMarginPeriodTpToStr(RCFormTagCalendarInfo.EnFormMarginPeriodTp.FORM_MARG_PER_AFTER_OTCH_DAY));
                }
            }
            else
            {
                // но если есть старое - убираем
                int FoundIdx = -1;
                for (int i = 0; i < cmbMarginPeriodType.Items.Count; i++)
                {
                    if (cmbMarginPeriodType.Items[i].ToString() == RCFormTagCalendarInfo.EnFormMarginPeriodTpToStr(RCFormTagCalendarInfo.EnFormMarginPeriodTp.FORM_MARG_PER_AFTER_OTCH_DAY))
                    {
                        FoundIdx = i;
                    }
                }
                if (FoundIdx > -1)
                {
                    cmbMarginPeriodType.Items.RemoveAt(FoundIdx);
                    // Same fallback as for the day-count combo: the first item is selected only if
                    // the removed margin type was the current one.
                    if (currMarginTypeStr == RCFormTagCalendarInfo.EnFormMarginPeriodTpToStr(RCFormTagCalendarInfo.EnFormMarginPeriodTp.FORM_MARG_PER_AFTER_OTCH_DAY))
                        cmbMarginPeriodType.SelectedIndex = 0;
                }
            }

            // для 6 месячной периодичности
            if (f_circle >= RCFormTagCalendarInfo.EnFormCircle.FORM_CIRCLE_H_YEAR)
            {
                // для 6 месячной отчетности нужно добавить доп. пункты границ
                found = false;
                // From half-year upward two extra margin types are offered, each appended only if
                // missing, so calling this again for the same circle adds nothing.
                for (int i = 0; i < cmbMarginPeriodType.Items.Count; i++)
                {
                    if (cmbMarginPeriodType.Items[i].ToString() == RCFormTagCalendarInfo.EnFormMarginPeriodTpToStr(RCFormTagCalendarInfo.EnFormMarginPeriodTp.FORM_MARG_PER_AFTER_1MONTH))
                    {
                        found = true;
                    }
                }
                if (!found)
                {
                    cmbMarginPeriodType.Items.Add(RCFormTagCalendarInfo.EnFormMarginPeriodTpToStr(RCFormTagCalendarInfo.EnFormMarginPeriodTp.FORM_MARG_PER_AFTER_1MONTH));
                }
                ///////////////
                found = false;
                for (int i = 0; i < cmbMarginPeriodType.Items.Count; i++)
                {
                    if (cmbMarginPeriodType.Items[i].ToString() == RCFormTagCalendarInfo.EnFormMarginPeriodTpToStr(RCFormTagCalendarInfo.EnFormMarginPeriodTp.FORM_MARG_PER_AFTER_2MONTH))
                    {
                        found = true;
                    }
                }
                if (!found)
                {
                    cmbMarginPeriodType.Items.Add(RCFormTagCalendarInfo.EnFormMarginPeriodTpToStr(RCFormTagCalendarInfo.EnFormMarginPeriodTp.FORM_MARG_PER_AFTER_2MONTH));
                }
                // cbd_m1 is shown only alongside these longer circles;
                // update_cbs_while_user_change also clears it when another day is checked.
                cbd_m1.Visible = true;
            }
            else
            {
                // для 6-месячногой периодичности соответсвующие пункты границ убираем
                for (int i = 0; i < cmbMarginPeriodType.Items.Count; i++)
                {
                    // For circles shorter than half-year both extra margin types are taken out of
                    // the list.
                    if (cmbMarginPeriodType.Items[i].ToString() == RCFormTagCalendarInfo.EnFormMarginPeriodTpToStr(RCFormTagCalendarInfo.EnFormMarginPeriodTp.FORM_MARG_PER_AFTER_1MONTH))
                    {
                        cmbMarginPeriodType.Items.RemoveAt(i);
                    }
                }
                for (int i = 0; i < cmbMarginPeriodType.Items.Count; i++)
                {
                    if (cmbMarginPeriodType.Items[i].ToString() == RCFormTagCalendarInfo.EnFormMarginPeriodTpToStr(RCFormTagCalendarInfo.EnFormMarginPeriodTp.FORM_MARG_PER_AFTER_2MONTH))
                    {
                        cmbMarginPeriodType.Items.RemoveAt(i);
                    }
                }
                // восстанавливаем, если надо
                if (currMarginTypeStr == RCFormTagCalendarInfo.EnFormMarginPeriodTpToStr(RCFormTagCalendarInfo.EnFormMarginPeriodTp.FORM_MARG_PER_AFTER_1MONTH) ||
                    currMarginTypeStr == RCFormTagCalendarInfo.EnFormMarginPeriodTpToStr(RCFormTagCalendarInfo.EnFormMarginPeriodTp.FORM_MARG_PER_AFTER_2MONTH))
                {
                    // If one of the removed types was selected, the last remaining item is
                    // selected, unlike the first-item fallbacks above.
                    cmbMarginPeriodType.SelectedIndex = (int)(cmbMarginPeriodType.Items.Count - 1);
                }

                cbd_m1.Visible = false;
            }
        }
        /// <summary>
        /// tmp_cal_infos and the cmbPeriodicType items share indexes, so the selected index picks
        /// the calendar entry loaded into the controls; the range check ignores -1 and any index
        /// past the list, as after the combo is cleared.
        /// </summary>
        private void cmbPeriodicType_SelectedIndexChanged(object sender, EventArgs e)
        {
            if ((cmbPeriodicType.SelectedIndex > -1) && (cmbPeriodicType.SelectedIndex < tmp_cal_infos.Count))
            {
                CalInfoToCtrls(tmp_cal_infos[cmbPeriodicType.SelectedIndex]);
            }
        }

        /// <summary>
        /// Enter fires when the combo gains focus, before the user can pick another entry, so the
        /// values edited in the controls are written back into the still-selected entry here;
        /// SelectedIndexChanged only loads, so without this the edits would be lost on switching.
        /// </summary>
        private void cmbPeriodicType_Enter(object sender, EventArgs e)
        {
            if ((cmbPeriodicType.Items.Count > 0) && (gbFormPereodical.Visible))
            {
                // just in time 
                if (cmbPeriodicType.SelectedIndex > -1 && (cmbPeriodicType.SelectedIndex < tmp_cal_infos.Count))
                {
                    // The stored entry is replaced by a new object built from the controls, not
                    // updated field by field.
                    tmp_cal_infos[cmbPeriodicType.SelectedIndex] = CtrlsToCalInfo();
                }
            }
        }		
        /// <summary>
        /// Sets the periodic section title: the entry count is shown only when there is at least
        /// one entry and the group box is visible, e.g. two entries give "(2)"; otherwise the title
        /// reads as unused.
        /// </summary>
        protected void update_lb_per()
        {
            // обновляем заголовок колекции
            if (tmp_cal_infos.Count == 0)
            {
                lbPeriodicTitle.Text = "Периодичность отправки (не используется)";
            }
            else
            {
                if (gbFormPereodical.Visible == false)
                {
                    lbPeriodicTitle.Text = "Периодичность отправки (не используется)";
                }
                else
                {
                    lbPeriodicTitle.Text = "Периодичность отправки (" + (tmp_cal_infos.Count).ToString() + ")";
                }
            }
        }

        /// <summary>
        /// Adds a periodic calendar entry for the form selected in lbFormNames, after a license
        /// check and a dialog that offers only circles not yet in tmp_cal_infos.
        /// </summary>
        private void btnAddCal_Click(object sender, EventArgs e)
        {
            if (lbFormNames.SelectedIndex == -1)
                return;
			if (db_conn == null)
            	return;
			
			RCLocalDbConfig ld_cfg = new RCLocalDbConfig(db_conn);           
			RCAuthConfig auth_cfg = ld_cfg.get_current_auth_config();

			if (auth_cfg != null)
			{
				// The permission bits start at zero, so when the encoded key or the licensee is
				// empty no decode happens and the check below fails with the unsupported-license
				// error; when no auth config exists the whole check is skipped.
				byte bit_field_key__actions = 0;
				byte[] key_dec = null;
				DateTime key_data = DateTime.MinValue;
				if ((auth_cfg.EncodedKey != "") && 
					(auth_cfg.LicensedTo != ""))
				{
					CRAuthModel.decode_key(auth_cfg.EncodedKey,
													out key_dec,
													out key_data,
													out bit_field_key__actions);
				}

				// Only keys whose decoded bit field has LKEY_ALLOW_FORM_MARGIN set may add
				// calendar entries.
				if ((bit_field_key__actions & (byte)RCAuthModel.EnKeySpecialBit.LKEY_ALLOW_FORM_MARGIN) == 0)
				{
					base_utils.ShowErrorMessage("Не поддерживается для вашего ключа лицензии.", "");
                	return;
				}
			}


            CFormSelPeriodic frm = new CFormSelPeriodic();
            for (int i = 0; i < tmp_cal_infos.Count; i++)
            {
                // Every circle already in use is excluded from the dialog, so each circle appears
                // at most once in tmp_cal_infos.
                frm.exclude_types.Add(tmp_cal_infos[i].get_f_circle());
            }

            if (frm.ShowDialog() == DialogResult.OK)
            {
                RCFormTagCalendarInfo new_cal = new RCFormTagCalendarInfo();
                new_cal.set_f_circle(frm.res_periodic);
                // The entry and its combo item are appended together, keeping their indexes
                // aligned.
                tmp_cal_infos.Add(new_cal);

                cmbPeriodicType.Items.Add(RCFormTagCalendarInfo.EnFormCircleToStr(frm.res_periodic));
                // Selecting the new last item raises SelectedIndexChanged, which loads the same
                // entry; the explicit CalInfoToCtrls call below loads it directly as well.
                cmbPeriodicType.SelectedIndex = (int)(cmbPeriodicType.Items.Count - 1);

                CalInfoToCtrls(tmp_cal_infos[tmp_cal_infos.Count - 1]);

                // The group is made visible before update_lb_per, which shows the count only while
                // the group is visible.
                gbFormPereodical.Visible = true;

                // обновляем заголовок колекции
                update_lb_per();

            }
        }

        /// <summary>
        /// Removes the selected calendar entry after confirmation; the guards keep the selected
        /// index inside tmp_cal_infos.
        /// </summary>
        private void btnRemCal_Click(object sender, EventArgs e)
        {
            if (lbFormNames.SelectedIndex == -1)
                return;
            if (gbFormPereodical.Visible == false)
                return;
            if ( (cmbPeriodicType.Items.Count  == 0) || (tmp_cal_infos.Count  == 0)|| (cmbPeriodicType.SelectedIndex >= tmp_cal_infos.Count)  )
                return;

            // Confirmation is asked only when an item is selected; declining leaves everything
            // unchanged.
            if ((cmbPeriodicType.SelectedIndex > -1) && (base_utils.ShowUserQuestion("Вы уверены, что хотите удалить '" + cmbPeriodicType.SelectedItem.ToString() + "'?", false) == false))
                return;
           
            // With more than one entry, the entry and its combo item are removed at the same index
            // and the first remaining one is selected. Removing the only entry instead hides the
            // group and empties both lists, returning the section to its unused state.
            if (tmp_cal_infos.Count > 1)
            {
                tmp_cal_infos.RemoveAt(cmbPeriodicType.SelectedIndex);
                // The combo selection is still the same item here, because only tmp_cal_infos has
                // changed so far, so both removals hit the same index.
                cmbPeriodicType.Items.RemoveAt(cmbPeriodicType.SelectedIndex);
                cmbPeriodicType.SelectedIndex = 0;
            }
            else
            {
                gbFormPereodical.Visible = false;
                cmbPeriodicType.Items.Clear();
                tmp_cal_infos.Clear();
            }

            update_lb_per();

        }

        /// <summary>
        /// Makes the day checkboxes a single choice for circles of a month and longer: checking one
        /// unchecks every box from cbd01 through cbd30 and cbd_m1 except the sender. For shorter
        /// circles several days may stay checked.
        /// </summary>
        protected void update_cbs_while_user_change(CheckBox _sender)
        {
            // Unchecking a box never starts the exclusive pass.
            if (_sender.Checked == false)
                return;
            // cbd_program_change is set while this method unchecks the other boxes; each of those
            // changes raises CheckedChanged again, and this flag makes those nested calls return
            // at once.
            if (cbd_program_change == true)
                return;
            if (cmbPeriodicType.SelectedIndex == -1)
                return;

            // The circle is recovered from the combo text by StrToEnFormCircle, so that text must
            // match what EnFormCircleToStr produced when the item was added.
            if (RCFormTagCalendarInfo.StrToEnFormCircle(cmbPeriodicType.SelectedItem.ToString()) >= RCFormTagCalendarInfo.EnFormCircle.FORM_CIRCLE_MONTH)
            {
                // при включении чека - включаем всем остальным комбоволы - эксклюзивный выбор   
                cbd_program_change = true;
                if (cbd01 != _sender)
                {
                    cbd01.Checked = false;
                }
                if (cbd02 != _sender)
                {
                    cbd02.Checked = false;
                }
                if (cbd03 != _sender)
                {
                    cbd03.Checked = false;
                }
                if (cbd04 != _sender)
                {
                    cbd04.Checked = false;
                }
                if (cbd05 != _sender)
                {
                    cbd05.Checked = false;
                }
                if (cbd06 != _sender)
                {
                    cbd06.Checked = false;
                }
                if (cbd07 != _sender)
                {
                    cbd07.Checked = false;
                }
                if (cbd08 != _sender)
                {
                    cbd08.Checked = false;
                }
                if (cbd09 != _sender)
                {
                    cbd09.Checked = false;
                }
                if (cbd10 != _sender)
                {
                    cbd10.Checked = false;
                }
                if (cbd11 != _sender)
                {
                    cbd11.Checked = false;
                }
                if (cbd12 != _sender)
                {
                    cbd12.Checked = false;
                }
                if (cbd13 != _sender)
                {
                    cbd13.Checked = false;
                }
                if (cbd14 != _sender)
                {
                    cbd14.Checked = false;
                }
                if (cbd15 != _sender)
                {
                    cbd15.Checked = false;
                }
                if (cbd16 != _sender)
                {
                    cbd16.Checked = false;
                }
                if (cbd17 != _sender)
                {
                    cbd17.Checked = false;
                }
                if (cbd18 != _sender)
                {
                    cbd18.Checked = false;
                }
                if (cbd19 != _sender)
                {
                    cbd19.Checked = false;
                }
                if (cbd20 != _sender)
                {
                    cbd20.Checked = false;
                }
                if (cbd21 != _sender)
                {
                    cbd21.Checked = false;
                }
                if (cbd22 != _sender)
                {
                    cbd22.Checked = false;
                }
                if (cbd23 != _sender)
                {
                    cbd23.Checked = false;
                }
                if (cbd24 != _sender)
                {
                    cbd24.Checked = false;
                }
                if (cbd25 != _sender)
                {
                    cbd25.Checked = false;
                }
                if (cbd26 != _sender)
                {
                    cbd26.Checked = false;
                }
                if (cbd27 != _sender)
                {
                    cbd27.Checked = false;
                }
                if (cbd28 != _sender)
                {
                    cbd28.Checked = false;
                }
                if (cbd29 != _sender)
                {
                    cbd29.Checked = false;
                }
                if (cbd30 != _sender)
                {
                    cbd30.Checked = false;
                }
                if (cbd_m1 != _sender)
                {
                    cbd_m1.Checked = false;
                }

                // Cleared after the pass, so the next user click is handled again.
                cbd_program_change = false;
            }
        }

        private void cbd01_CheckedChanged(object sender, EventArgs e)
        {
            // sender is cast to CheckBox, so this handler serves any checkbox wired to it and
            // requires that the sender be a CheckBox.
            update_cbs_while_user_change((CheckBox)sender);
        }

        /// <summary>
        /// Appends a day and month picked in a dialog to edtJanMarginDays as "dd.MM", separated by
        /// "; ". Example: existing text "05.01" plus 10 January becomes "05.01; 10.01". The year is
        /// dropped, and a blank field gets no leading separator.
        /// </summary>
        private void btnAddJanMarginDay_Click(object sender, EventArgs e)
        {
            CFormEnterDate frm = new CFormEnterDate();
            if (frm.ShowDialog() != DialogResult.OK) return;
            string txtVal = edtJanMarginDays.Text;
            string dateStr = frm.entered_date.Date.Day.ToString("D2") + "." + frm.entered_date.Date.Month.ToString("D2");
            if (txtVal.Trim() != "")
                txtVal += "; ";
            txtVal += dateStr;
            edtJanMarginDays.Text = txtVal;


        }

        private void WContactsList_DoubleClick(object sender, EventArgs e)
        {
            // A double-click opens the same editor as the edit toolbar button.
            tbrnWContactEdit_Click(sender, e);            
        }
        /// <summary>
        /// Creates a pif tag from the dialog fields and stores it through fdata; on success the
        /// list is reloaded with the new tag selected by its string id.
        /// </summary>
        private void BtnAddPif_Click(object sender, EventArgs e)
        {
            CFormNewPif frm = new CFormNewPif();
            if (frm.ShowDialog() == DialogResult.OK)
            {
                RCPifTag created_tag = new RCPifTag(frm.pif_code,
                                                    frm.pif_alias,
                                                    frm.pif_dir);

                // begin_db_work and end_db_work wrap the fdata call; end_db_work runs before the
                // result is checked, so it is reached on both outcomes.
                fdata.begin_db_work(db_conn, 0);
                // действия с БД
                string fail_reason = "";
                bool added = fdata.try_add_new_pif(created_tag, out fail_reason);
                fdata.end_db_work();
                if (added == false)
                {
                    // On failure the reason from try_add_new_pif is shown as is and the list is
                    // not reloaded.
                    base_utils.ShowErrorMessage(fail_reason, "");
                    return;
                }

                // перечитываем перечень обьектов
                reload_all_pifs(created_tag.get_str_id());
            }
        }

        private void button1_Click_1(object sender, EventArgs e)
        {
            // The pif sender connection settings are saved to the local DB config first. They are
            // stored even when no pif is selected or the tag save below fails.
            RCPifSenderConfig new_pif_cfg = get_pif_s_config_from_ctrls();
            if ((db_conn != null) && (new_pif_cfg != null))
            {
                RCLocalDbConfig ld_cfg = new RCLocalDbConfig(db_conn);
                ld_cfg.set_new_pif_sender_config(new_pif_cfg);
            }

            if (LbPifs.SelectedIndex == -1)
                return;
            RCPifCollection p_coll = fdata.get_pifs_collection();
            string sel_str_id = LbPifs.Items[LbPifs.SelectedIndex].ToString();
            // LbPifs items are the tags' string ids, so the displayed text is the lookup key into
            // the pifs collection.
            RCPifTag sel_tag = p_coll.get_tag_by_str_id(sel_str_id);
            if (sel_tag == null)
                return;

            // The in-memory tag takes the new folder and alias before save_pif runs, so it holds
            // them even if the save fails.
            string pif_folder = edtPifFolder.Text;
            string pif_alias = edtPifAlias.Text;

            // обновляем
            sel_tag.set_folder(pif_folder);
            sel_tag.set_alias(pif_alias);

            fdata.begin_db_work(db_conn, 0);
            // действия с БД
            string fail_reason = "";
            bool saved = fdata.save_pif(sel_tag, out fail_reason);
            fdata.end_db_work();
            if (saved == false)
            {
                // An empty fail_reason gets a generic not-saved message instead of the detailed
                // one.
                if (fail_reason != "")
                {
                    base_utils.ShowErrorMessage("Обьект не сохранен, - " + fail_reason, "");
                }
                else
                {
                    base_utils.ShowErrorMessage("Обьект не сохранен!", "");
                }
                // After a failed save reload_tags_section(-1) is called and the method returns
                // without reloading the pif list.
                reload_tags_section(-1);
                return;
            }

            // перечитываем перечень обьектов
            reload_all_pifs(sel_tag.get_str_id());

        }

        private void LbPifs_SelectedIndexChanged(object sender, EventArgs e)
        {
            // With fdata null, nothing is shown.
            if (fdata == null)
                return;
            if (LbPifs.SelectedIndex == -1)
                return;
            RCPifCollection p_coll = fdata.get_pifs_collection();
            string sel_str_id = LbPifs.Items[LbPifs.SelectedIndex].ToString();
            RCPifTag sel_tag = p_coll.get_tag_by_str_id(sel_str_id);
            if (sel_tag == null)
                return;
            // обновляем правую часть
            update_pif_right_part(sel_tag);
        }

        /// <summary>
        /// Deletes the selected pif by its string id after a confirmation that warns its links to
        /// events, rules and messages go too.
        /// </summary>
        private void BtnDelPif_Click(object sender, EventArgs e)
        {
            if (LbPifs.SelectedIndex < 0)
                return;
            string item_str = LbPifs.Items[LbPifs.SelectedIndex].ToString();

            RCPifTag sel_pif = fdata.get_pifs_collection().get_tag_by_str_id(item_str);
            if (sel_pif == null)
                return;

            if (base_utils.ShowUserQuestion("Вы собираетесь удалить ПИФ с кодом '" + item_str + "'\r\nУдаление повлечет удаление всех связей с другими обьектами,\r\nтакими как - события, правила, сообщения.\r\nВы согласны?", false) == false)
                return;

            fdata.begin_db_work(db_conn, 0);
            bool deleted = fdata.delete_pif__by_id(sel_pif.get_str_id());
            fdata.end_db_work();
            // On failure only a pointer to the event log is shown; in both cases the list is then
            // reloaded with an empty id, so no particular tag is reselected.
            if (deleted == false)
            {
                base_utils.ShowErrorMessage("Не удалось выполнить удаление. Смотрите лог событий для диагностики.", "");
            }

            // перечитываем перечень обьектов
            reload_all_pifs("");
        }

        /// <summary>
        /// Tests the connection settings currently in the controls without saving them: a
        /// RestHttpClient is built from the REST URL, login and password, and getQuota serves as
        /// the probe.
        /// </summary>
        private void btnCheckPifConnection_Click(object sender, EventArgs e)
        {
            RCPifSenderConfig new_cfg = get_pif_s_config_from_ctrls();
            if (new_cfg == null)
                return;

            EsodHttpClient.RestHttpClient cli = new EsodHttpClient.RestHttpClient(new_cfg.rest_url,
                                                                                  new_cfg.user_name_login,
                                                                                  new_cfg.user_name_pwd);
            EsodHttpClient.EsodResult res = null;
            // getQuota fills res through its out parameter, and res.isOk decides which message
            // appears.
            cli.getQuota(out res);
            if (res.isOk())
            {
                base_utils.ShowInfoMessage("Подключение успешное!", "");
            }
            else
            {
                // messageEx is appended under a separate heading only when it has text; otherwise
                // just message is shown.
                if (!string.IsNullOrEmpty(res.messageEx))
                    base_utils.ShowInfoWarnMessage($"{res.message}\r\nДополнительная информация:{res.messageEx}", "Результат проверки:");
                else
                    base_utils.ShowInfoWarnMessage(res.message, "Результат проверки:");
            }           
        }

        /// <summary>
        /// After confirmation, overwrites the SOAP and REST URL fields with fixed test-portal
        /// addresses; only the text fields change here.
        /// </summary>
        private void btnDefPifVal_Click(object sender, EventArgs e)
        {
            if (base_utils.ShowUserQuestion("Восстановить ссылки на Портал-5 (тестовый)?", false))
            {
                this.edtPifSoapUrl.Text = "https://portal5test.cbr.ru/service-reporting-api/ReportService.asmx";
                this.edtPifRestUrl.Text = "https://portal5test.cbr.ru/back/rapi2";
            }            
        }

        private void cbPifDelta_CheckStateChanged(object sender, EventArgs e)
        {
            // The delta parameter field and its label are enabled only while cbPifDelta is
            // checked.
            if (this.cbPifDelta.Checked)
            {
                this.edtDeltaPifParams.Enabled = true;
                this.lbDeltaPif.Enabled = true;
            }
            else
            {
                this.edtDeltaPifParams.Enabled = false;
                this.lbDeltaPif.Enabled = false;
            }
        }

        private void button3_Click_1(object sender, EventArgs e)
        {
            // Each click appends one underscore to the archive path text.
            edt440InArchPath.Text = edt440InArchPath.Text + "_";
        }

        private void edt440InArchPath_TextChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Sets the next value of the outgoing counter seq_id440p_out to edt440Out, with the same
        /// steps as set_counter_new_val. The result is logged as a user event and no message box is
        /// shown.
        /// </summary>
        private void btnSet440Counter_Click(object sender, EventArgs e)
        {
            NpgsqlDataReader reader = null;
            if (base_utils.ShowUserQuestion("Вы уверены в установке нового значения для счётчика отправляемых файлов?", false) == false)
                return;

            // rule_id and counter_id together name both the PostgreSQL sequence, via
            // RCRule.get_seq_IRD_name, and the s_rules_indexes row holding its date.
            const int rule_id = TrGlobal.seq_id_section;
            const int counter_id = TrGlobal.seq_id440p_out;
            string f112_seq_name = RCRule.get_seq_IRD_name(rule_id, counter_id);

            // читаем из хранилища дату
            string curr_date_str = "";
            db_conn.do_exec_query("SELECT val FROM  s_rules_indexes WHERE rule_id = " + rule_id.ToString() + " AND c_id=" + counter_id.ToString(), out reader);
            if (reader.Read())
            {
                curr_date_str = reader["val"] as string;
            }
            // The reader is closed before the next commands run on db_conn, since Npgsql allows
            // only one open reader per connection.
            reader.Close();

            // если даты нет - значит у нас по поводу препаратива не было связи с БД - значит мы не знаем даты - значит таблицы в БД нет
            DateTime d = DateTime.Now;
            string txt_date = d.Date.ToShortDateString();
            if (curr_date_str == "")
            {
                // With no stored date the sequence is dropped if present and recreated starting at
                // 1; its value is then overwritten by setval below.
                db_conn.do_command_query("DROP SEQUENCE IF EXISTS " + f112_seq_name);
                string InitStr = " INCREMENT 1  MINVALUE 1  MAXVALUE 9223372036854775807  START 1  CACHE 1 ";

                db_conn.do_command_query("CREATE SEQUENCE " + f112_seq_name + InitStr);
            }
            // если не совпадает - пересоздаем препаратив и перезаписывем дату           
            if (txt_date != curr_date_str)  // дата создания не совпадает - 
            {
                // если дата создания другая - вначале составляем препаратив - чтобы назначить собственные значения счетчикам
                // удаляем его - значит при следующей работе препаратив будет сделан
                db_conn.do_command_query("DELETE FROM  s_rules_indexes WHERE rule_id = " + rule_id.ToString() + " AND c_id=" + counter_id.ToString());

                // вставляем текущую дату - значит это последняя дата для которой был создан препаратив
                
                db_conn.do_command_query("INSERT INTO s_rules_indexes(rule_id, c_id, val)  VALUES (" + rule_id.ToString() + "," + counter_id.ToString()+ "," + sql_utils.StrOrNull(txt_date)+ ")");
                
            }

            // после создания препаратива - устанавливаем значения счетчика
            db_conn.do_command_query("SELECT setval('" + f112_seq_name + "'::regclass," + edt440Out.Value.ToString() + ", false)");

            // The logged text records the value the user set.
            string msg = "Значение счётчика для отправляемых архивов по 440-П установлено в " + edt440Out.Value.ToString();
            REvent ev = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, msg);
            ev.log();           
        }

        /// <summary>
        /// Same steps as btnSet440Counter_Click, but for counter seq_id311p_out with the value from
        /// edt311Out.
        /// </summary>
        private void btnSet311Counter_Click(object sender, EventArgs e)
        {
                      

            NpgsqlDataReader reader = null;
            if (base_utils.ShowUserQuestion("Вы уверены в установке нового значения для счётчика отправляемых файлов?", false) == false)
                return;

            const int rule_id = TrGlobal.seq_id_section;
            const int counter_id = TrGlobal.seq_id311p_out;
            string f112_seq_name = RCRule.get_seq_IRD_name(rule_id, counter_id);


            // читаем из хранилища дату
            string curr_date_str = "";
            db_conn.do_exec_query("SELECT val FROM  s_rules_indexes WHERE rule_id = " + rule_id.ToString() + " AND c_id=" + counter_id.ToString(), out reader);
            if (reader.Read())
            {
                curr_date_str = reader["val"] as string;
            }
            reader.Close();

            // если даты нет - значит у нас по поводу препаратива не было связи с БД - значит мы не знаем даты - значит таблицы в БД нет
            DateTime d = DateTime.Now;
            string txt_date = d.Date.ToShortDateString();
            if (curr_date_str == "")
            {
                db_conn.do_command_query("DROP SEQUENCE IF EXISTS " + f112_seq_name);
                string InitStr = " INCREMENT 1  MINVALUE 1  MAXVALUE 9223372036854775807  START 1  CACHE 1 ";

                db_conn.do_command_query("CREATE SEQUENCE " + f112_seq_name + InitStr);
            }
            // если не совпадает - пересоздаем препаратив и перезаписывем дату           
            if (txt_date != curr_date_str)  // дата создания не совпадает - 
            {
                // если дата создания другая - вначале составляем препаратив - чтобы назначить собственные значения счетчикам
                // удаляем его - значит при следующей работе препаратив будет сделан
                db_conn.do_command_query("DELETE FROM  s_rules_indexes WHERE rule_id = " + rule_id.ToString() + " AND c_id=" + counter_id.ToString());

                // вставляем текущую дату - значит это последняя дата для которой был создан препаратив

                db_conn.do_command_query("INSERT INTO s_rules_indexes(rule_id, c_id, val)  VALUES (" + rule_id.ToString() + "," + counter_id.ToString() + "," + sql_utils.StrOrNull(txt_date) + ")");

            }


            // после создания препаратива - устанавливаем значения счетчика
            db_conn.do_command_query("SELECT setval('" + f112_seq_name + "'::regclass," + edt311Out.Value.ToString() + ", false)");

            string msg = "Значение счётчика для отправляемых архивов по 311-П установлено в " + edt311Out.Value.ToString();
            REvent ev = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, msg);
            ev.log();
        }

        private void treeNotifications_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {

        }

        private void groupBox17_Enter(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Both checkboxes route to update311440_xsd_checks, so dependent controls are refreshed
        /// whichever one changes.
        /// </summary>
        private void cbCheck440_400_out_CheckedChanged(object sender, EventArgs e)
        {
            update311440_xsd_checks();    
        }

        private void cbCheck440_300_out_CheckedChanged(object sender, EventArgs e)
        {
            // Same refresh as the other checkbox.
            update311440_xsd_checks();    
        }

        private void button3_Click_2(object sender, EventArgs e)
        {
            if (base_utils.ShowUserQuestion("Вы собираетесь очистить временный кеш для отправленных файлов и ошибок по 4512-У, вы согласны?", false) == false)
                return;

            // After confirmation, hands ProgDataAppDir to
            // Cb4512OutContext.check_and_clear_old_cache_dirs to clear the cache directories.
            cb_workflow.Cb4512OutContext.check_and_clear_old_cache_dirs(TrGlobal.ProgDataAppDir, true);
        }

        private void cbSendInStatDirectly_CheckedChanged(object sender, EventArgs e)
        {
            updateSendInStatDirectState();			
        }        
        /// <summary>
        /// Toggles the custom subject field for the selected notification. That notification may be
        /// an RCNotify or an RCWeNotify; the as casts leave the non-matching reference null, so
        /// only one branch below acts.
        /// </summary>
        private void cbUseNoteSubject_CheckStateChanged(object sender, EventArgs e)
        {
            RCNotify cur_rc_notify = null;
            RCWeNotify cur_we_notify = null;
            if (notify_selected != null)
            {
                cur_rc_notify = notify_selected as RCNotify;
                cur_we_notify = notify_selected as RCWeNotify;
            }

            if (cbUseNoteSubject.Checked)
            {
                edtNoteSubject.Enabled = true;

                // While gui_update_flag is true the field is only enabled or disabled; the
                // notification object is neither read nor written.
                if (
                    (notify_selected != null) &&
                    (gui_update_flag == false)
                   )
                {
                    if (cur_rc_notify != null)
                    {
                        edtNoteSubject.Text = cur_rc_notify.to_subj;
                        // An empty stored subject falls back to get_default_subject, so checking
                        // the box fills the field with a starting text.
                        if (cur_rc_notify.to_subj == "")
                            edtNoteSubject.Text = cur_rc_notify.get_default_subject();
                    }
                    if (cur_we_notify != null)
                    {
                        edtNoteSubject.Text = cur_we_notify.to_subj;
                        if (cur_we_notify.to_subj == "")
                            edtNoteSubject.Text = cur_we_notify.get_default_subject();
                    }
                }
            }
            else
            {
                edtNoteSubject.Enabled = false;

                if (
                    (notify_selected != null) &&
                    (gui_update_flag == false)
                   )
                {
                    // On uncheck the current text is written back into to_subj before the field is
                    // cleared, so checking again restores it.
                    if (cur_rc_notify != null)
                        cur_rc_notify.to_subj = edtNoteSubject.Text;
                    if (cur_we_notify != null)
                        cur_we_notify.to_subj = edtNoteSubject.Text;
                }
                edtNoteSubject.Text = "";
            }
        }

        private void btn4512ExSettings_Click(object sender, EventArgs e)
        {
            // The dialog gets this form's db connection and runs modally; its result is ignored.
            CForm4512ExSettings frm = new CForm4512ExSettings();
            frm.db_conn = db_conn;
            frm.ShowDialog();
        }

        private void cb4512UseOutBackupArch_CheckedChanged(object sender, EventArgs e)
        {
            update_state_on_cb4512UseOutBackupArch();
        }
        /// <summary>
        /// cb4512SaveSourceArchUncrypted is usable only while cb4512UseOutBackupArch is checked.
        /// </summary>
        protected void update_state_on_cb4512UseOutBackupArch()
        {
            if (cb4512UseOutBackupArch.Checked == true)
            {
                cb4512SaveSourceArchUncrypted.Enabled = true;
            }
            else
            {
                cb4512SaveSourceArchUncrypted.Enabled = false;
            }
        }

        /// <summary>
        /// Sets the PSEI outgoing counter from ud4512_psei_val. With is_4512gui_avail the value
        /// goes through Doc4512DbFactory.update_val_counter dated now; a failure there shows
        /// fail_reason and stops before logging. Otherwise set_counter_new_val resets the
        /// seq_id4512psei_out sequence. After either path the update is logged and announced.
        /// </summary>
        private void btnSetPSEI_val_Click(object sender, EventArgs e)
        {
            if (base_utils.ShowUserQuestion("Вы уверены в установке нового значения для счётчика отправляемых файлов?", false) == false)
                return;

            string msg;
            if (TrGlobal.get_user_data().is_4512gui_avail())
            {
                string fail_reason = "";
                Doc4512DbFactory prep_f = new Doc4512DbFactory(this.db_conn, EDocIOType.DOC_OUT, null);
                // Convert.ToInt32 rounds the decimal control value to the nearest integer, with
                // halves going to the even neighbour.
                if (prep_f.update_val_counter(ETran4512Type.TRAN_TYPE_4512_PSEI, Convert.ToInt32(ud4512_psei_val.Value), DateTime.Now, out fail_reason) == false)
                {
                    base_utils.ShowErrorMessage(fail_reason, "");
                    return;
                }
            }
            else
            {
                set_counter_new_val(TrGlobal.seq_id4512psei_out, Convert.ToInt32(ud4512_psei_val.Value));
            }
            msg = "Значение счётчика для отправляемых архивов PSEI обновлено";
            REvent ev = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, msg);
            ev.log();
            base_utils.ShowInfoMessage(msg, "");

        }

        /// <summary>
        /// Resets the PostgreSQL sequence for id_counter in section seq_id_section so that new_val
        /// is handed out next. The stored date is read from s_rules_indexes. Without one, the
        /// sequence is dropped and recreated from 1. When the stored date differs from today, the
        /// row is deleted and re-inserted with today's date. Finally setval runs with is_called
        /// false, so the next nextval returns new_val itself: for new_val 15 the next value issued
        /// is 15, not 16.
        /// </summary>
        protected void set_counter_new_val(int id_counter, int new_val)
        {
            NpgsqlDataReader reader = null;

            const int rule_id = TrGlobal.seq_id_section;
            int counter_id = id_counter;
            string f112_seq_name = RCRule.get_seq_IRD_name(rule_id, counter_id);

            // читаем из хранилища дату
            string curr_date_str = "";
            // When no row matches, Read returns false and curr_date_str stays empty, which selects
            // the recreate branch.
            db_conn.do_exec_query("SELECT val FROM  s_rules_indexes WHERE rule_id = " + rule_id.ToString() + " AND c_id=" + counter_id.ToString(), out reader);
            if (reader.Read())
            {
                curr_date_str = reader["val"] as string;
            }
            reader.Close();

            // если даты нет - значит у нас по поводу препаратива не было связи с БД - значит мы не знаем даты - значит таблицы в БД нет
            DateTime d = DateTime.Now;
            // The date text comes from ToShortDateString, which follows the current culture, so it
            // matches the stored value only when both were written in the same format.
            string txt_date = d.Date.ToShortDateString();
            if (curr_date_str == "")
            {
                // DROP ... IF EXISTS lets the recreate run whether or not the sequence exists;
                // INCREMENT 1 and START 1 give a plain counter rising from 1.
                db_conn.do_command_query("DROP SEQUENCE IF EXISTS " + f112_seq_name);

                string InitStr = " INCREMENT 1  MINVALUE 1  MAXVALUE 9223372036854775807  START 1  CACHE 1 ";

                db_conn.do_command_query("CREATE SEQUENCE " + f112_seq_name + InitStr);
            }
            // если не совпадает - пересоздаем препаратив и перезаписывем дату           
            if (txt_date != curr_date_str)  // дата создания не совпадает - 
            {
                // если дата создания другая - вначале составляем препаратив - чтобы назначить собственные значения счетчикам
                // удаляем его - значит при следующей работе препаратив будет сделан
                db_conn.do_command_query("DELETE FROM  s_rules_indexes WHERE rule_id = " + rule_id.ToString() + " AND c_id=" + counter_id.ToString());

                // вставляем текущую дату - значит это последняя дата для которой был создан препаратив
                db_conn.do_command_query("INSERT INTO s_rules_indexes(rule_id, c_id, val)  VALUES (" + rule_id.ToString() + "," + counter_id.ToString() + "," + sql_utils.StrOrNull(txt_date) + ")");
            }

            // в PG SEQUENCE указывается SET 
            db_conn.do_command_query("SELECT setval('" + f112_seq_name + "'::regclass," + new_val.ToString() + ", false)");

        }

        /// <summary>
        /// Same flow as btnSetPSEI_val_Click for PSKR, using TRAN_TYPE_4512_PSKR,
        /// seq_id4512pskr_out and ud4512_pskr_val.
        /// </summary>
        private void btnSetPSKR_val_Click(object sender, EventArgs e)
        {
            if (base_utils.ShowUserQuestion("Вы уверены в установке нового значения для счётчика отправляемых файлов?", false) == false)
                return;

            string msg;
            if (TrGlobal.get_user_data().is_4512gui_avail())
            {
                string fail_reason = "";
                Doc4512DbFactory prep_f = new Doc4512DbFactory(this.db_conn, EDocIOType.DOC_OUT, null);
                if (prep_f.update_val_counter(ETran4512Type.TRAN_TYPE_4512_PSKR, Convert.ToInt32(ud4512_pskr_val.Value), DateTime.Now, out fail_reason) == false)
                {
                    base_utils.ShowErrorMessage(fail_reason, "");
                    return;
                }
            }
            else
            {
                set_counter_new_val(TrGlobal.seq_id4512pskr_out, Convert.ToInt32(ud4512_pskr_val.Value));
            }
            msg = "Значение счётчика для отправляемых архивов PSKR обновлено";
            REvent ev = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, msg);
            ev.log();
            base_utils.ShowInfoMessage(msg, "");
        }

        /// <summary>
        /// Same flow as btnSetPSEI_val_Click for DCEI, using TRAN_TYPE_4512_DCEI,
        /// seq_id4512dcei_out and ud4512_dcei_val.
        /// </summary>
        private void btnSetDCEI_val_Click(object sender, EventArgs e)
        {
            if (base_utils.ShowUserQuestion("Вы уверены в установке нового значения для счётчика отправляемых файлов?", false) == false)
                return;

            string msg;
            if (TrGlobal.get_user_data().is_4512gui_avail())
            {
                string fail_reason = "";
                Doc4512DbFactory prep_f = new Doc4512DbFactory(this.db_conn, EDocIOType.DOC_OUT, null);
                if (prep_f.update_val_counter(ETran4512Type.TRAN_TYPE_4512_DCEI, Convert.ToInt32(ud4512_dcei_val.Value), DateTime.Now, out fail_reason) == false)
                {
                    base_utils.ShowErrorMessage(fail_reason, "");
                    return;
                }
            }
            else
            {
                set_counter_new_val(TrGlobal.seq_id4512dcei_out, Convert.ToInt32(ud4512_dcei_val.Value));
            }
            msg = "Значение счётчика для отправляемых архивов DCEI обновлено";
            REvent ev = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, msg);
            ev.log();
            base_utils.ShowInfoMessage(msg, "");
        }

        /// <summary>
        /// Same flow as btnSetPSEI_val_Click for DCKR, using TRAN_TYPE_4512_DCKR,
        /// seq_id4512dckr_out and ud4512_dckr_val.
        /// </summary>
        private void btnSetDCKR_val_Click(object sender, EventArgs e)
        {
            if (base_utils.ShowUserQuestion("Вы уверены в установке нового значения для счётчика отправляемых файлов?", false) == false)
                return;

            string msg;
            if (TrGlobal.get_user_data().is_4512gui_avail())
            {
                string fail_reason = "";
                Doc4512DbFactory prep_f = new Doc4512DbFactory(this.db_conn, EDocIOType.DOC_OUT, null);
                if (prep_f.update_val_counter(ETran4512Type.TRAN_TYPE_4512_DCKR, Convert.ToInt32(ud4512_dckr_val.Value), DateTime.Now, out fail_reason) == false)
                {
                    base_utils.ShowErrorMessage(fail_reason, "");
                    return;
                }
            }
            else
            {
                set_counter_new_val(TrGlobal.seq_id4512dckr_out, Convert.ToInt32(ud4512_dckr_val.Value));
            }
            msg = "Значение счётчика для отправляемых архивов DCKR обновлено";
            REvent ev = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, msg);
            ev.log();
            base_utils.ShowInfoMessage(msg, "");
        }

        /// <summary>
        /// The context-menu item reuses the toolbar delete handler, passing its own sender and
        /// arguments.
        /// </summary>
        private void удалитьАбонентаToolStripMenuItem_Click(object sender, EventArgs e)
        {
            tbtnWContactDel_Click(sender, e);
        }

        /// <summary>
        /// The context-menu item reuses the toolbar edit handler, as the list double-click does.
        /// </summary>
        private void редактироватьАбонентаToolStripMenuItem_Click(object sender, EventArgs e)
        {
            tbrnWContactEdit_Click(sender, e);
        }
    }
}
