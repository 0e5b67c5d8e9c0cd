/*
 * Fills the notification properties panel on the right side of the form from the selected
 * notification object. It also converts the repeat-period combo index to and from a day count.
 * update_right_not_panel stores the selection in notify_selected and then takes one of three
 * paths. With nothing selected it clears the panel and disables the editing buttons. An RCNotify
 * selects its tab and loads type-specific controls after testing get_n_type(). A
 * cb_workflow.RCWeNotify selects the base tab and its own sub-tab and loads controls by get_type.
 * gui_update_flag stays true while the controls are written. The two protected helpers are inverse
 * maps between combo indexes 0 to 6 and repeat periods -1, 1, 2, 3, 5, 7 and 10.
 */
using System.Windows.Forms;

using Npgsql;


namespace ixvobex
{
    partial class CFormWerba : Form
    {
        /// <summary>
        /// Refreshes the panel from selected_not, which may be null, an RCNotify or a
        /// cb_workflow.RCWeNotify. Both casts use 'as', so for a matching object only one of the
        /// two typed locals is non-null. An object of neither type only updates notify_selected and
        /// leaves toolBtnNoteDel enabled. Type-specific controls are written only when their type
        /// matches. Controls that belong to other types keep whatever visibility and values an
        /// earlier call gave them.
        /// </summary>
        public void update_right_not_panel(object selected_not)
        {
            // Set true before any control is written and reset to false on the last line of the
            // method. There is no try/finally, so an exception thrown in between leaves it true.
            gui_update_flag = true;
            RCNotify selected_not_as_not = selected_not as RCNotify;
            cb_workflow.RCWeNotify selected_not_as_we = selected_not as cb_workflow.RCWeNotify;

            // The selection is stored before any branch runs. The file-check part of the
            // RCWeNotify path later casts it back from notify_selected rather than from the typed
            // local.
            notify_selected = selected_not;
            // Enabled for every selection first; the null branch below switches it off again.
            toolBtnNoteDel.Enabled = true;

            // Empty selection: go back to the first tab, clear the name, active flag, address and
            // subject, and disable every editing button, including save and delete.
            if (notify_selected == null)
            {
                notify_selected = null;
                tabNoteProps.SelectedIndex = 0;

                edtNot_name.Text = "";
                cbNotifyActive.Checked = false;
                
                toolBtnNoteAddForm.Enabled = false;
                toolBtnNoteRemForm.Enabled = false;
                toolBtnNoteAddRule.Enabled = false;
                toolBtnNoteDelRule.Enabled = false;
                toolBtnNoteSave.Enabled = false;
                toolBtnNoteDel.Enabled = false;

                edtNoteAddrTo.Text = "";
                edtNoteSubject.Text = "";

                // Runs after edtNoteAddrTo has been written, the same order the other two branches
                // use.
                update_cb_not_addr_status();
            }
            else if(selected_not_as_not != null)
            {
                // Each notification object supplies the index of the tab page that holds its own
                // settings.
                tabNoteProps.SelectedIndex = selected_not_as_not.get_tab_panel_index();

                edtNot_name.Text = selected_not_as_not.name;                
                cbNotifyActive.Checked = selected_not_as_not.is_active;
                toolBtnNoteSave.Enabled = true;

                // Only one editing mode is chosen. OKUD forms come first, then related rules, then
                // sub forms. If none applies, all four add/remove buttons are disabled. The form
                // buttons and rule buttons are never enabled at the same time in this method.
                if (selected_not_as_not.get_is_may_have_okud_form())
                {
                    toolBtnNoteAddForm.Enabled = true;
                    toolBtnNoteRemForm.Enabled = true;
                    toolBtnNoteAddRule.Enabled = false;
                    toolBtnNoteDelRule.Enabled = false;
                }
                else
                {
                    if (selected_not_as_not.is_may_have_related_rules())
                    {
                        toolBtnNoteAddForm.Enabled = false;
                        toolBtnNoteRemForm.Enabled = false;
                        toolBtnNoteAddRule.Enabled = true;
                        toolBtnNoteDelRule.Enabled = true;
                    }
                    else if (selected_not_as_not.is_may_have_sub_forms())
                    {
                        toolBtnNoteAddForm.Enabled = true;
                        toolBtnNoteRemForm.Enabled = true;
                        toolBtnNoteAddRule.Enabled = false;
                        toolBtnNoteDelRule.Enabled = false;
                    }
                    else
                    {
                        toolBtnNoteAddForm.Enabled = false;
                        toolBtnNoteRemForm.Enabled = false;
                        toolBtnNoteAddRule.Enabled = false;
                        toolBtnNoteDelRule.Enabled = false;
                    }
                }

                // The error and ok checkboxes are made visible for both IES error types. This
                // method only ever shows them; it does not hide them for other types.
                if (selected_not_as_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_ERR_IES1 ||
                    selected_not_as_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_ERR_IES2)
                {
                    cbNoteIesError.Visible = true;
                    cbNoteIesOk.Visible = true;
                }

                // The warning checkbox is hidden only for IES1 and is shown for every other type.
                // IES2 therefore gets all three IES checkboxes.
                if (selected_not_as_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_ERR_IES1)
                    cbNoteIesWarn.Visible = false;
                else
                    cbNoteIesWarn.Visible = true;

                // IES1 carries only the error and ok flags, so the warning checkbox state is not
                // written here.
                if (selected_not_as_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_ERR_IES1)
                {
                    RCNotifyErrIES1 err1 = selected_not_as_not as RCNotifyErrIES1;
                    cbNoteIesError.Checked = err1.error_flag;
                    cbNoteIesOk.Checked = err1.ok_flag;
                }

                // IES2 loads all three flags, warning included.
                if (selected_not_as_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_ERR_IES2)
                {
                    RCNotifyErrIES2 err = selected_not_as_not as RCNotifyErrIES2;
                    cbNoteIesError.Checked = err.error_flag;
                    cbNoteIesOk.Checked = err.ok_flag;
                    cbNoteIesWarn.Checked = err.warn_flag;
                }
                
                // All six PIF controls are hidden first, and then only those that fit the sub type
                // are shown again. A sub type other than NOTIFY_PIF_SUBT_STATUS leaves all six
                // hidden.
                if (selected_not_as_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_PIF_NEW_STATUS)
                {
                    edtDeltaPifParams.Visible = false;
                    lbDeltaPif.Visible = false;
                    cbPifDelta.Visible = false;
                    lbPifDaily.Visible = false;
                    edtPifDailyTime.Visible = false;
                    cbNoteErrorPif.Visible = false;

                    RCNotifyPifNewStatus pif = selected_not_as_not as RCNotifyPifNewStatus;

                    if (pif.not_sub_type == RCNotifyPifSubType.NOTIFY_PIF_SUBT_STATUS)
                    {
                        // Status notifications of the daily-report kind show the daily time and
                        // the delta fields. Other status notifications show only the errors-only
                        // checkbox.
                        if (pif.is_daily_rep_type())
                        {
                            lbPifDaily.Visible = true;
                            edtPifDailyTime.Visible = true;

                            // Times are shown as two-digit HH:MM text. For example, hh 9 and mm 5
                            // become 09:05.
                            edtPifDailyTime.Text = pif.pif_daily_rep_hh.ToString("00")
                                                + ":" + pif.pif_daily_rep_mm.ToString("00");

                            edtDeltaPifParams.Visible = true;
                            lbDeltaPif.Visible = true;
                            cbPifDelta.Visible = true;

                            edtDeltaPifParams.Text = pif.pif_delta_rep_hh.ToString("00")
                                                + ":" + pif.pif_delta_rep_mm.ToString("00");

                            // A delta of 0 hours and 0 minutes means no delta report. The checkbox
                            // is cleared and the delta edit and its label are disabled, but they
                            // stay visible.
                            if (pif.pif_delta_rep_hh == 0 && pif.pif_delta_rep_mm == 0)
                            {
                                cbPifDelta.Checked = false;
                                edtDeltaPifParams.Enabled = false;
                                lbDeltaPif.Enabled = false;
                            }
                            else
                            {
                                cbPifDelta.Checked = true;
                                edtDeltaPifParams.Enabled = true;
                                lbDeltaPif.Enabled = true;
                            } 
                        }
                        else
                        {
                            // Both the caption and the check state are set here; send_only_errs
                            // drives the check state.
                            cbNoteErrorPif.Visible = true;
                            cbNoteErrorPif.Text = "Уведомлять только в случае ошибки";
                            cbNoteErrorPif.Checked = pif.send_only_errs;
                        }
                    }
                }

                // lbBefore1 is only ever shown here. The combo index comes from
                // notify_repeat_days_to_cmb, so a stored period outside the known list appears as
                // index 0, the same as no repeat.
                if (selected_not_as_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_MPSO_BEFORE)
                {
                    lbBefore1.Visible = true;                    
                    EdtBeforeDays.Value = ((selected_not_as_not as RCNotifyMpsoBefore).day_before_margin);
                    CmbRepeatFormNotes.SelectedIndex = notify_repeat_days_to_cmb(
                                                         (selected_not_as_not as RCNotifyMpsoBefore));
                }

                // FNS 311 and FNS 440 are handled together through their common base
                // RCNotifyFnsBase311440. cbSendInStatDirectly is hidden first and shown again only
                // for the incoming summary sub types.
                if (selected_not_as_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_FNS_440 ||
                    selected_not_as_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_FNS_311)
                {
                    cbSendInStatDirectly.Visible = false;

                    RCNotifyFnsBase311440 fns = selected_not_as_not as RCNotifyFnsBase311440;
                    edtFns440NotSubType.Text = RCNotifyFnsBase311440.sub_type_to_str(fns.not_sub_type);

                    // The receipt-suppression checkbox applies only to the two incoming summary
                    // sub types.
                    if(fns.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_311_IN_SUMMARY ||
                       fns.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_440_IN_SUMMARY)
                    {
                        cb440NotSendCbKvitsIncoming.Visible = true;
                        cb440NotSendCbKvitsIncoming.Checked = fns.supress_kvit_cb_for_incoming;
                    }
                    else
                    {
                        cb440NotSendCbKvitsIncoming.Visible = false;
                    }

                    // The four summary sub types (in and out, for both 311 and 440) get the
                    // grouping-period field and the file-list checkbox. Every other sub type hides
                    // them in the else branch.
                    if (fns.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_311_IN_SUMMARY ||
                        fns.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_311_OUT_SUMMARY ||
                        fns.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_440_IN_SUMMARY ||
                        fns.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_440_OUT_SUMMARY)
                    {
                        Lb440SumOutOverPeriod.Text = "Период ожидания подтверждения доставки/уведомления (мин.):";

                        Lb311440Period.Visible = true;
                        edtFns311440NoteDelay.Visible = true;

                        // The second wait-period field and its label are shown only for the
                        // outgoing summaries.
                        if(fns.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_440_OUT_SUMMARY ||
                            fns.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_311_OUT_SUMMARY)
                        {
                            edtFns440OutSumOverDelay.Visible = true;
                            Lb440SumOutOverPeriod.Visible = true;
                        }
                        else
                        {
                            edtFns440OutSumOverDelay.Visible = false;
                            Lb440SumOutOverPeriod.Visible = false;
                        }

                        

                        cb440ShowFileList.Visible = true;
                        cb440ShowFileList.Checked = fns.show_file_list;

                        if(fns.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_311_IN_SUMMARY ||
                        fns.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_440_IN_SUMMARY)
                        {
                            cbSendInStatDirectly.Visible = true;
                        }

                        // This condition repeats the enclosing one, so the grouping caption is set
                        // for every summary sub type.
                        if(fns.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_440_IN_SUMMARY ||
                            fns.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_311_IN_SUMMARY ||
                            fns.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_440_OUT_SUMMARY ||
                            fns.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_311_OUT_SUMMARY)
                        {
                            Lb311440Period.Text = "Период группировки данных (мин.):";
                        }

                        // A stat_delay_min of 0 means the notice is sent directly without
                        // grouping. In that case the direct checkbox is ticked and the two number
                        // fields get the defaults 5 and 30 instead of stored values. Otherwise the
                        // stored values are shown: for example, stat_delay_min 15 and
                        // stat_wait_period_min 60 appear as 15 and 60, and the checkbox is
                        // cleared. The checkbox state is set even for outgoing summaries, where it
                        // stays hidden.
                        if (fns.stat_delay_min == 0)
                        {
                            cbSendInStatDirectly.Checked = true;
                            edtFns311440NoteDelay.Value = 5;
                            edtFns440OutSumOverDelay.Value = 30;
                        }
                        else
                        {
                            edtFns440OutSumOverDelay.Value = fns.stat_wait_period_min;
                            cbSendInStatDirectly.Checked = false;
                            edtFns311440NoteDelay.Value = fns.stat_delay_min;
                        }

                        // Called only for incoming summaries, and only after the checkbox and both
                        // number fields above have been written.
                        if (fns.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_311_IN_SUMMARY ||
                        fns.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_440_IN_SUMMARY)
                        {
                            updateSendInStatDirectState();
                        }
                    }
                    else
                    {
                        // Non-summary sub types hide every grouping and wait-period control.
                        cb440ShowFileList.Visible = false;

                        Lb311440Period.Visible = false;
                        edtFns311440NoteDelay.Visible = false;
                        edtFns440OutSumOverDelay.Visible = false;
                        Lb440SumOutOverPeriod.Visible = false;
                    }
                }

                // For FTS 1459, the receipt checkboxes belong to NOTIFY_FTS_1459_IN_KVIT_INFO and
                // the autogen extract controls belong to NOTIFY_FTS_1459_IN_DT_INFO. Each group is
                // hidden for every other sub type.
                if (selected_not_as_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_FTS_1459)
                {
                    RCNotifyFts1459 fts14 = selected_not_as_not as RCNotifyFts1459;
                    edt1459SubType.Text = RCNotifyFts1459.sub_type_to_str(fts14.not_sub_type);

                    if (fts14.not_sub_type == RCNotify1459Type.NOTIFY_FTS_1459_IN_KVIT_INFO)
                    {
                        cb1459SendOnlyCbError.Visible = true;
                        cb1459SendOnlyCbError.Checked = fts14.only_error_kvits;

                        cb1459SendOnFtsArchClosing.Visible = true;
                        cb1459SendOnFtsArchClosing.Checked = fts14.send_on_closed_fts_archs;
                    }
                    else
                    {
                        cb1459SendOnlyCbError.Visible = false;
                        cb1459SendOnFtsArchClosing.Visible = false;
                    }

                    if(fts14.not_sub_type == RCNotify1459Type.NOTIFY_FTS_1459_IN_DT_INFO)
                    {
                        cb1459SendAutogenExtract.Visible = true;
                        lb1459AutogenReport.Visible = true;
                        edt1459AutogenReportPathDT.Visible = true;
                        edt1459AutogenReportPathSF.Visible = true;

                        // Two separate report path masks are loaded, one for the DT text box and
                        // one for the SF text box.
                        cb1459SendAutogenExtract.Checked = fts14.generate_note_if_auto_extract;
                        edt1459AutogenReportPathDT.Text = fts14.save_auto_extract_report_mask_dt;
                        edt1459AutogenReportPathSF.Text = fts14.save_auto_extract_report_mask_sf;
                    }
                    else
                    {
                        cb1459SendAutogenExtract.Visible = false;
                        lb1459AutogenReport.Visible = false;
                        edt1459AutogenReportPathDT.Visible = false;
                        edt1459AutogenReportPathSF.Visible = false;
                    }
                }

                // Type 4936 has no extra settings in this panel; only its sub type name is shown.
                if (selected_not_as_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_4936)
                {
                    RCNotify4936 n4936 = selected_not_as_not as RCNotify4936;
                    edt4936SubType.Text = RCNotify4936.sub_type_to_str(n4936.not_sub_type);
                }    
                
                if (selected_not_as_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_KYC)
                {
                    RCNotifyKyc kyc = selected_not_as_not as RCNotifyKyc;
                    edtKycSubType.Text = RCNotifyKyc.sub_type_to_str(kyc.not_sub_type);

                    // The wait-for-send-status field is used only by the outgoing report sub type
                    // and is hidden otherwise.
                    if (kyc.not_sub_type == RCNotifyKycType.NOTIFY_KYC_OUT_REPORT)
                    {
                        lbKycWaitSendStatus.Visible = true;
                        edtKycWaitSendStatus.Visible = true;

                        edtKycWaitSendStatus.Value = kyc.delay_period_min;
                    }
                    else
                    {
                        lbKycWaitSendStatus.Visible = false;
                        edtKycWaitSendStatus.Visible = false;
                    }
                }      
                
                // Delta loads its delay for every sub type. No controls are shown or hidden for
                // this type.
                if (selected_not_as_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_DELTA)
                {
                    RCNotifyDelta delta = selected_not_as_not as RCNotifyDelta;
                    edtDeltaSubType.Text = RCNotifyDelta.sub_type_to_str(delta.not_sub_type);
                    edtDeltaWaitSendStatus.Value = delta.delay_period_min;
                }                  

                if (selected_not_as_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_SFR_2207)
                {
                    RCNotifySfr2207 sfr2207 = selected_not_as_not as RCNotifySfr2207;
                    edtSfr2207SubType.Text = RCNotifySfr2207.sub_type_to_str(sfr2207.not_sub_type);

                    // Both SFR 2207 checkboxes are visible only for NOTIFY_SFR_2207_OUT_INFO, but
                    // their check states are loaded for every sub type.
                    if (sfr2207.not_sub_type == RCNotifySfr2207Type.NOTIFY_SFR_2207_OUT_INFO )
                    {
                        cbSfr2207GenOnOutMsg.Visible = true;
                        cbSfr2207GenOnOutSent.Visible = true;
                    }
                    else
                    {
                        cbSfr2207GenOnOutMsg.Visible = false;
                        cbSfr2207GenOnOutSent.Visible = false;
                    }

                    cbSfr2207GenOnOutMsg.Checked = sfr2207.send_on_msg_out_state;
                    cbSfr2207GenOnOutSent.Checked = sfr2207.send_on_msg_sent_state;
                }

                // As with 4936, only the sub type name is shown for this type.
                if (selected_not_as_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_NOTAR_234)
                {
                    notar_workflow.RCNotifyNotar234 n234 = selected_not_as_not as notar_workflow.RCNotifyNotar234;
                    edtNotNotar234SubType.Text = notar_workflow.RCNotifyNotar234.sub_type_to_str(n234.not_sub_type);
                }

                // The NBKI status delay comes from the current local database config, not from the
                // notification object. A new RCLocalDbConfig is built on each call.
                if (selected_not_as_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_NBKI)
                {
                    nbki_workflow.RCNbkiConfig cfg = null;
                    if (db_conn != null)
                        cfg = (new RCLocalDbConfig(db_conn)).get_current_nbki_config();

                    nbki_workflow.RCNotifyNbki nbki = selected_not_as_not as nbki_workflow.RCNotifyNbki;
                    edtNotNbkiSubType.Text = nbki_workflow.RCNotifyNbki.sub_type_to_str(nbki.not_sub_type);

                    // The delay field is filled only when db_conn and a current NBKI config
                    // exist.
                    if (cfg != null)
                        edtNbkiStatusDelayMin.Value = cfg.status_update_delay_min;

                    // The two error-source checkboxes appear only for NOTIFY_NBKI_OUT_ERR. The
                    // three ticket-2 checkboxes below appear only for
                    // NOTIFY_NBKI_OUT_TICKET2_WARN.
                    if (nbki.not_sub_type == nbki_workflow.RCNotifyNbkiType.NOTIFY_NBKI_OUT_ERR)
                    {
                        cbNbkiSendOnKvitError.Visible = true;
                        cbNbkiSendOnProcError.Visible = true;

                        cbNbkiSendOnProcError.Checked = nbki.send_on_proc_out_error;
                        cbNbkiSendOnKvitError.Checked = nbki.send_on_proc_kvit_error;
                    }
                    else
                    {
                        cbNbkiSendOnKvitError.Visible = false;
                        cbNbkiSendOnProcError.Visible = false;
                    }

                    if (nbki.not_sub_type == nbki_workflow.RCNotifyNbkiType.NOTIFY_NBKI_OUT_TICKET2_WARN)
                    {
                        cbNbkiSendT2AccWarn.Visible = true;
                        cbNbkiSendT2PartAcc.Visible = true;
                        cbNbkiSendT2Reject.Visible = true;

                        cbNbkiSendT2AccWarn.Checked = nbki.ticket2_flag_acc_warn;
                        cbNbkiSendT2PartAcc.Checked = nbki.ticket2_flag_part_acc;
                        cbNbkiSendT2Reject.Checked = nbki.ticket2_flag_rejected;
                    }
                    else
                    {
                        cbNbkiSendT2AccWarn.Visible = false;
                        cbNbkiSendT2PartAcc.Visible = false;
                        cbNbkiSendT2Reject.Visible = false;
                    }

                    // An empty filter string means no extra filter: the checkbox is cleared and
                    // the text is emptied. update_nbki_add_filter_check runs only after both have
                    // been set.
                    if(nbki.source_dir_additional_filter != "")
                    {
                        cbNbkiUseAdditionalFilter.Checked = true;
                        edtNbkiAdditionalFilter.Text = nbki.source_dir_additional_filter;
                    }
                    else
                    {
                        cbNbkiUseAdditionalFilter.Checked = false;
                        edtNbkiAdditionalFilter.Text = "";
                    }

                    update_nbki_add_filter_check();

                }

                // Only the sub type name is shown for VBK 181, FNS 211, 5930, AZV and RFOIV in the
                // blocks below.
                if (selected_not_as_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_CB_VBK181)
                {
                    RCNotifyVbk181 cb181 = selected_not_as_not as RCNotifyVbk181;
                    edtNotVbk181SubType.Text = RCNotifyVbk181.sub_type_to_str(cb181.not_sub_type);
                }

                if (selected_not_as_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_FNS_211)
                {
                    RCNotifyFns211 fns211 = selected_not_as_not as RCNotifyFns211;
                    edtFns211SubType.Text = RCNotifyFns211.sub_type_to_str(fns211.not_sub_type);
                }

                // All FNS 4512 controls are hidden and the backup folder text is emptied before
                // the sub type decides which ones to show. Nothing from the previous selection is
                // carried over.
                if (selected_not_as_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_FNS_4512)
                {
                    RCNotifyFns4512 fns4512 = selected_not_as_not as RCNotifyFns4512;
                    label_4512_back_dir.Visible = false;
                    edt4523BackupFolder.Visible = false;
                    edt4523BackupFolder.Text = "";
                    cb4512CheckDocKvits.Visible = false;
                    cb4512CheckTrKvits.Visible = false;
                    cb4512WriteReportAutogen.Visible = false;

                    edtFns4512Subtype.Text = RCNotifyFns4512.sub_type_to_str(fns4512.not_sub_type);
                    // Only the autogen report sub type shows the write-log checkbox.
                    if (fns4512.not_sub_type == RCNotify4512Type.NOTIFY_FNS_4512_OUT_AUTOGEN_REPORT)
                    {                        
                        cb4512WriteReportAutogen.Visible = true;
                        cb4512WriteReportAutogen.Checked = fns4512.write_log_on_succ_autogen;
                    }


                    // The remaining choice covers every sub type except the incoming summary and
                    // the autogen report. NOTIFY_FNS_4512_KVIT_ERR gets the two receipt-check
                    // checkboxes, and every other remaining sub type gets the backup folder. The
                    // incoming summary shows no extra controls.
                    if (fns4512.not_sub_type != RCNotify4512Type.NOTIFY_FNS_4512_IN_SUMMARY
                    && fns4512.not_sub_type != RCNotify4512Type.NOTIFY_FNS_4512_OUT_AUTOGEN_REPORT )
                    {
                        if (fns4512.not_sub_type == RCNotify4512Type.NOTIFY_FNS_4512_KVIT_ERR)
                        {
                            cb4512CheckDocKvits.Visible = true;
                            cb4512CheckTrKvits.Visible = true;
                            cb4512CheckTrKvits.Checked = fns4512.check_tr_kvits;
                            cb4512CheckDocKvits.Checked = fns4512.check_doc_kvits;
                        }
                        else
                        {
                            edt4523BackupFolder.Visible = true;
                            edt4523BackupFolder.Text = fns4512.backup_dir;
                            label_4512_back_dir.Visible = true;
                        }
                    }
                }

                // For CB 550 only the three check states are loaded; their visibility is not
                // changed here.
                if (selected_not_as_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_CB_550)
                {
                    RCNotifyCb550 cb550 = selected_not_as_not as RCNotifyCb550;
                    cb550_use_on_docs.Checked = cb550.send_on_docs;
                    cb550_use_on_uv_in.Checked = cb550.send_on_uved_in;
                    cb550_use_on_uv_out.Checked = cb550.send_on_uved_out;
                }

                if(selected_not_as_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_5930)
                {
                    RCNotify5930 n5930 = selected_not_as_not as RCNotify5930;
                    edt5930SubType.Text = RCNotify5930.sub_type_to_str(n5930.not_sub_type);
                }

                if (selected_not_as_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_AZV)
                {
                    RCNotifyAZV azv = selected_not_as_not as RCNotifyAZV;
                    edtAzvSubType.Text = RCNotifyAZV.sub_type_to_str(azv.not_sub_type);
                }

                if (selected_not_as_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_RFOIV)
                {
                    RCNotifyRFoiv rfoiv = selected_not_as_not as RCNotifyRFoiv;
                    edtRFoivSubType.Text = RCNotifyRFoiv.sub_type_to_str(rfoiv.not_sub_type);
                }

                if(selected_not_as_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_EPVV_BASE)
                {
                    epvv_workflow.RCNotifyEpvv epvv = selected_not_as_not as epvv_workflow.RCNotifyEpvv;
                    edtEpvvSubType.Text = epvv_workflow.RCNotifyEpvv.sub_type_to_str(epvv.not_sub_type);

                    // The attach-files checkbox applies only to new incoming EPVV messages.
                    if (epvv.not_sub_type == epvv_workflow.RCNotifyEpvvType.NOTIFY_EPVV_IN_NEW)
                    {
                        cbEpvvAttachFiles.Visible = true;
                        cbEpvvAttachFiles.Checked = epvv.get_att_zip_files;
                    }
                    else
                    {
                        cbEpvvAttachFiles.Visible = false;
                    }
                }

                if (selected_not_as_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_ZBR_BRARIRIO)
                {
                    // Only the errors-only flag is loaded for this type.
                    RCNotifyZBRBraririo zbr = selected_not_as_not as RCNotifyZBRBraririo;

                    cbZbrMd5OnlyErrorNotify.Checked = zbr.only_errors;                    
                }

                // Subject and address are loaded last for every RCNotify, after the type-specific
                // controls, and then the address status is refreshed.
                edtNoteSubject.Text = selected_not_as_not.to_subj;
                edtNoteAddrTo.Text = selected_not_as_not.to_addr;
                update_cb_not_addr_status();

            }
            else if(selected_not_as_we != null)
            {
                // A WE notification always uses the base tab index from the static
                // get_base_tab_index. Its own page inside tabWEProps is chosen further down.
                tabNoteProps.SelectedIndex = cb_workflow.RCWeNotify.get_base_tab_index();

                edtNot_name.Text = selected_not_as_we.name;
                cbNotifyActive.Checked = selected_not_as_we.is_active;
                toolBtnNoteSave.Enabled = true;

                // WE notifications use no forms or rules here, so all four add/remove buttons are
                // disabled.
                toolBtnNoteAddForm.Enabled = false;
                toolBtnNoteRemForm.Enabled = false;
                toolBtnNoteAddRule.Enabled = false;
                toolBtnNoteDelRule.Enabled = false;

                edtWeBaseTypeName.Text = cb_workflow.RCWeNotify.BaseWeTypeToStr(
                    selected_not_as_we.get_base_type);
                edtWeTypeName.Text = cb_workflow.RCWeNotify.WeTypeToStr(selected_not_as_we.get_type);

                // The type description button is shown only when the user description is
                // non-empty.
                if (selected_not_as_we.get_user_description() != "")
                    we_btn_show_type_descr.Visible = true;
                else
                    we_btn_show_type_descr.Visible = false;

                // The sub-tab index comes from the object, like the tab index in the RCNotify
                // branch.
                tabWEProps.SelectedIndex = selected_not_as_we.get_tab_panel_index();

                //обработать панели с параметрами
                if (selected_not_as_we.get_type == cb_workflow.EnWeType.EN_WE_TYPE_440ENS_SMEV_WAIT_SEND)
                {
                    // Each 440 ENS wait type loads its wait_min into its own number field and its
                    // show-files flag into its own checkbox.
                    cb_workflow.RCWeNotify440ENS_SmevWaitSend w440 = selected_not_as_we as cb_workflow.RCWeNotify440ENS_SmevWaitSend;

                    edtWeSmevWaitSendMin.Value = w440.wait_min;
                    cbShowFilesSmevWaitSend.Checked = w440.show_files_list;
                }

                if (selected_not_as_we.get_type == cb_workflow.EnWeType.EN_WE_TYPE_440ENS_SMEV_WAIT_ARCH_SMEV_SEND_KVIT)
                {
                    cb_workflow.RCWeNotify440ENS_SmevWaitAck w_ack
                        = selected_not_as_we as cb_workflow.RCWeNotify440ENS_SmevWaitAck;

                    edtWeSmevAckHours.Value = w_ack.wait_min;
                    cbShowFilesSmevWaitAck.Checked = w_ack.show_files_list;
                }

                if (selected_not_as_we.get_type == cb_workflow.EnWeType.EN_WE_TYPE_440ENS_440_WAIT_UV_IN)
                {
                    cb_workflow.RCWeNotify440ENS_SmevWaitIzvtub w_izv_tub
                        = selected_not_as_we as cb_workflow.RCWeNotify440ENS_SmevWaitIzvtub;

                    edtWe440WaitIzvtubMin.Value = w_izv_tub.wait_min;
                    cbShowFilesWaitIzvt.Checked = w_izv_tub.show_files_list;
                }

                if (selected_not_as_we.get_type == cb_workflow.EnWeType.EN_WE_TYPE_440ENS_SMEV_WAIT_ARCH_KVIT_IN)
                {
                    cb_workflow.RCWeNotify440ENS_SmevWaitKvitAfn w_kv_afn
                        = selected_not_as_we as cb_workflow.RCWeNotify440ENS_SmevWaitKvitAfn;

                    edtWEWaitKvitArchMin.Value = w_kv_afn.wait_min;
                    cbShowFilesWaitKvitArchSmev.Checked = w_kv_afn.show_files_list;
                }

                if (selected_not_as_we.get_type == cb_workflow.EnWeType.EN_WE_TYPE_440ENS_SMEV_CHECK_ADAPTER_DIRS)
                {
                    cb_workflow.RCWeNotify440ENS_SmevCheckAdapterDirs w_ch_ad_sm
                        = selected_not_as_we as cb_workflow.RCWeNotify440ENS_SmevCheckAdapterDirs;

                    cbSendOnRestore.Checked = w_ch_ad_sm.send_on_restore_active;
                }

                if(selected_not_as_we.get_type == cb_workflow.EnWeType.EN_WE_TYPE_440ENS_SMEV_CHECK_ADAPTER_OVERFLOW_DIRS)
                {
                    cb_workflow.RCWeNotify440ENS_SmevCheckAdapterOverFlowDirs w_ch_ad_sm
                        = selected_not_as_we as cb_workflow.RCWeNotify440ENS_SmevCheckAdapterOverFlowDirs;

                    // Each of the three overflow checks maps to one checkbox.
                    cbOFcheck_int_msg_dir.Checked = w_ch_ad_sm.check_msg_dir_size;
                    cbOFcheck_in_cba.Checked = w_ch_ad_sm.check_cba_in_dir_size;
                    cbOFcheck_in_ach_dir.Checked = w_ch_ad_sm.check_arch_in_dir_size;
                }

                if(selected_not_as_we.get_type == cb_workflow.EnWeType.EN_WE_TYPE_OTHER_CHECK_FILE_IN_DIR)
                {
                    // Cast from notify_selected, which holds the same object as
                    // selected_not_as_we.
                    cb_workflow.RCWeNotifyOther_CheckFileDir fcheck
                        = notify_selected as cb_workflow.RCWeNotifyOther_CheckFileDir;

                    edtWeFileSearchMask.Text = fcheck.search_file_path_mask;

                    // A non-empty destination directory means the file is moved rather than
                    // deleted, so the move checkbox is ticked and the path is shown. An empty one
                    // clears both. update_we_cb_move_file_inst_del runs only after both are set.
                    if (fcheck.dest_file_dir != "")
                    {
                        cbWeMoveFileInstedDelete.Checked = true;
                        edtWeFileMovePath.Text = fcheck.dest_file_dir;
                    }
                    else
                    {
                        cbWeMoveFileInstedDelete.Checked = false;
                        edtWeFileMovePath.Text = "";
                    }

                    update_we_cb_move_file_inst_del();

                    edtWeBodyText.Text = fcheck.user_body_text;
                }

                // As in the RCNotify branch, subject and address come last, followed by the
                // address status refresh.
                edtNoteSubject.Text = selected_not_as_we.to_subj;
                edtNoteAddrTo.Text = selected_not_as_we.to_addr;
                update_cb_not_addr_status();

            }

            // Reached on every path, including a non-null selection of neither type.
            gui_update_flag = false;
        }


        /// <summary>
        /// Converts a repeat combo index into otch_repeat_period. Index 0 means no repeat and is
        /// stored as -1. Indexes 1 to 6 store 1, 2, 3, 5, 7 and 10 days; for example, index 4
        /// stores 5. An index outside 0 to 6 leaves the field unchanged.
        /// </summary>
        protected void cmb_repeat_days_to_notify(RCNotifyMpsoBefore not, int cmb_val)
        {
            if (cmb_val == 0)//no repeat
                not.otch_repeat_period = -1;
            if(cmb_val == 1)
                not.otch_repeat_period = 1;
            if (cmb_val == 2)
                not.otch_repeat_period = 2;
            if (cmb_val == 3)
                not.otch_repeat_period = 3;
            if (cmb_val == 4)
                not.otch_repeat_period = 5;
            if (cmb_val == 5)
                not.otch_repeat_period = 7;
            if (cmb_val == 6)
                not.otch_repeat_period = 10;
        }


        /// <summary>
        /// Inverse of cmb_repeat_days_to_notify: -1 gives index 0, and 1, 2, 3, 5, 7 and 10 give
        /// indexes 1 to 6. Any other stored period, such as 4, also returns 0 and so appears as no
        /// repeat. Passing that index back through cmb_repeat_days_to_notify would then store -1.
        /// </summary>
        protected int notify_repeat_days_to_cmb(RCNotifyMpsoBefore not)
        {
            if (not.otch_repeat_period == -1)//no repeat
                return 0;
            if (not.otch_repeat_period == 1)
                return 1;
            if (not.otch_repeat_period == 2)
                return 2;
            if (not.otch_repeat_period == 3)
                return 3;
            if (not.otch_repeat_period == 5)
                return 4;
            if (not.otch_repeat_period == 7)
                return 5;
            if (not.otch_repeat_period == 10)
                return 6;

            return 0;
        }
    }
}
