/*
 * Copies the notification editor's control values into the selected notification object, checks
 * them, and saves the result through fdata. It also adds or removes the forms or sub-forms
 * attached to a notification and rebuilds that notification's tree node. Every handler starts from
 * notify_selected, cast with `as` to RCNotify or cb_workflow.RCWeNotify, and returns quietly when
 * the cast gives null. Each database write is made between fdata.begin_db_work(db_conn, 0) and
 * fdata.end_db_work(). Temporary notifications are kept in memory with try_add_notif_WO_db_save
 * and are not written to the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ixvobex
{
	/// <summary>
	/// Сводное описание для CFormWerba.
	/// </summary>
	internal partial class CFormWerba : System.Windows.Forms.Form
	{
		/// <summary>
		/// Store for notifications and form tags. Every handler here checks it for null first, and
		/// each try_add_notif call on it sits between begin_db_work and end_db_work.
		/// </summary>
		RCfData fdata = null;

		/// <summary>
		/// Tree root for ordinary RCNotify items. The handlers find a notification's node in it
		/// with find_node_by_logical_id, using the notification id and TREE_NODE_NOT_TYPE_ELEM.
		/// </summary>
		CRNotifyTreeElem root_notifications = null;
		/// <summary>
		/// Tree root for cb_workflow.RCWeNotify items. Only the save handler uses it, to refresh a
		/// node after a successful save.
		/// </summary>
		CRNotifyTreeElem root_we_notifications = null;

		/// <summary>
		/// The notification currently being edited, typed as object because it can hold either an
		/// RCNotify or an RCWeNotify. Each handler casts it and returns when the cast gives null.
		/// </summary>
		object notify_selected = null;

		/// <summary>
		/// Connection passed to fdata.begin_db_work and to RCLocalDbConfig. The save handler does
		/// nothing while it is null.
		/// </summary>
		protected PsDb db_conn;
        private CheckBox cbNoteIesOk;
        private CheckBox cbNoteIesWarn;
        private CheckBox cbNoteIesError;
        private NumericUpDown EdtBeforeDays;
        private ComboBox CmbRepeatFormNotes;
        /// <summary>
        /// Daily report time, read as fixed positions: characters 0–1 are the hour and 3–4 are the
        /// minute, so "08:15" gives 8 and 15.
        /// </summary>
        private MaskedTextBox edtPifDailyTime;
        private CheckBox cbPifDelta;
        /// <summary>
        /// Repeat interval for the PIF report, read with the same positions as edtPifDailyTime. It
        /// is used only while cbPifDelta is checked.
        /// </summary>
        private MaskedTextBox edtDeltaPifParams;
        private CheckBox cbNoteErrorPif;
        private TextBox edt4523BackupFolder;
        private CheckBox cb4512CheckDocKvits;
        private CheckBox cb4512CheckTrKvits;
        private NumericUpDown edtFns311440NoteDelay;
        private CheckBox cbSendInStatDirectly;
        private CheckBox cb440NotSendCbKvitsIncoming;
        private CheckBox cb550_use_on_uv_in;
        private CheckBox cb550_use_on_uv_out;
        private CheckBox cb550_use_on_docs;
        private CheckBox cb440ShowFileList;
        private CheckBox cb1459SendOnlyCbError;
        private NumericUpDown edtKycWaitSendStatus;
        private CheckBox cb1459SendOnFtsArchClosing;
        private NumericUpDown edtFns440OutSumOverDelay;
        private TextBox edt1459AutogenReportPathDT;
        private CheckBox cb1459SendAutogenExtract;
        private TextBox edt1459AutogenReportPathSF;
        private CheckBox cb4512WriteReportAutogen;

        /// <summary>
        /// Writes the editor controls into target_not and checks them, stopping at the first failed
        /// check with a message in err_msg and a false result. Fields are written while checking,
        /// so a failed call can leave the object partly updated. Only a full pass clears
        /// is_temporary and sets the name.
        /// </summary>
        private bool ctrls_to_notify(RCNotify target_not, RCNotifyType n_type, out string err_msg)
		{
            
            err_msg = "";

            // The active flag is written before any check, including the type check below. Later
            // checks read is_active to decide whether forms and rules are required.
            target_not.is_active = this.cbNotifyActive.Checked;

            // The caller passes the expected type. A mismatch is reported as an internal error
            // before any type-specific field is touched.
            if (target_not.get_n_type() != n_type)
            {
                err_msg = "внутренняя ошибка - несовпадение типов.";
                return false;
            }

            if (target_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_PIF_NEW_STATUS)
            {
                RCNotifyPifNewStatus pifn = target_not as RCNotifyPifNewStatus;
                
                // The notification with this fixed special name is treated as the daily report.
                // For every other PIF notification, only the status subtype takes the errors-only
                // flag.
                if (target_not.name != "СУТОЧНЫЙ ОТЧЕТ ПО ОТПРАВЛЕННЫМ")
                {
                    if (pifn.not_sub_type == RCNotifyPifSubType.NOTIFY_PIF_SUBT_STATUS)
                    {
                        (target_not as RCNotifyPifNewStatus).send_only_errs = this.cbNoteErrorPif.Checked;
                    }
                }
                
                if (target_not.name == "СУТОЧНЫЙ ОТЧЕТ ПО ОТПРАВЛЕННЫМ")
                {
                    // The special daily report is matched by name, so renaming it in the editor is
                    // refused. Otherwise it would no longer be recognised as the daily report on a
                    // later save.
                    if(this.edtNot_name.Text.Trim()!="СУТОЧНЫЙ ОТЧЕТ ПО ОТПРАВЛЕННЫМ")
                    {
                        err_msg = "Для уведомления специального типа нельзя изменить имя!";
                        return false;
                    }

                    // Substring(0, 2) and Substring(3, 2) assume at least five characters.
                    // int.Parse throws a FormatException if those characters are not digits.
                    int dly_rep_hh = int.Parse(this.edtPifDailyTime.Text.Substring(0, 2));
                    int dly_rep_mm = int.Parse(this.edtPifDailyTime.Text.Substring(3, 2));
                    // The allowed send window is 05:00 to 22:30. For example, 04:59 fails on hh <
                    // 5, 23:00 fails on hh > 22, and 22:30 passes both this check and the next
                    // one.
                    if (dly_rep_hh > 22 || dly_rep_mm > 59 || dly_rep_hh < 5)
                    {
                        err_msg = "Неправильный формат времени, либо время отправки попадает в недопустимый период!";
                        return false;
                    }

                    // Closes the window at 22:30: 22:31 is rejected here, while 22:30 is accepted.
                    if (dly_rep_hh == 22 && dly_rep_mm > 30)
                    {
                        err_msg = "Неправильный формат времени, либо время отправки попадает в недопустимый период!";
                        return false;
                    }

                    (target_not as RCNotifyPifNewStatus).pif_daily_rep_hh = dly_rep_hh;
                    (target_not as RCNotifyPifNewStatus).pif_daily_rep_mm = dly_rep_mm;

                    // With the repeat option off, both interval parts are stored as zero.
                    if(this.cbPifDelta.Checked==false)
                    {
                        (target_not as RCNotifyPifNewStatus).pif_delta_rep_hh = 0;
                        (target_not as RCNotifyPifNewStatus).pif_delta_rep_mm = 0;
                    }
                    else
                    {
                        int delta_hh = int.Parse(this.edtDeltaPifParams.Text.Substring(0, 2));
                        int delta_mm = int.Parse(this.edtDeltaPifParams.Text.Substring(3, 2));
                        // The interval must lie between 00:05 and 20:59. For example, 21:00 fails
                        // here and 00:04 fails on the next check.
                        if (delta_hh >= 21 || delta_mm > 59)
                        {
                            err_msg = "Неправильный формат времени, либо время отправки попадает в недопустимый период!";
                            return false;
                        }

                        if (delta_hh == 0 && delta_mm < 5)
                        {
                            err_msg = "Неправильный формат времени, либо время отправки попадает в недопустимый период!";
                            return false;
                        }

                        (target_not as RCNotifyPifNewStatus).pif_delta_rep_hh = delta_hh;
                        (target_not as RCNotifyPifNewStatus).pif_delta_rep_mm = delta_mm;
                    }
                }

            }
            
            {
                // Applies to every notification type. Only the special daily report is checked for
                // its name earlier.
                if (this.edtNot_name.Text.Trim() == "")
                {
                    err_msg = "Имя не должно быть пустым.";
                    return false;
                }
            }
            
            
            {
                // get_tag_ids fills frm_tags through its out parameter. Types that can carry OKUD
                // forms need at least one attached form, but only while active, so an inactive one
                // can be saved without forms.
                System.Collections.Generic.List<int> frm_tags = null;
                target_not.get_tag_ids(out frm_tags);
                if (target_not.get_is_may_have_okud_form())
                {
                    if (frm_tags.Count == 0 && target_not.is_active)
                    {
                        err_msg = "Необходимо задать хотя бы одну форму, связанную с уведомлением!";
                        return false;
                    }
                }
            }
            
            
            
            {
                // The empty list created here is replaced by get_rules_guids through its out
                // parameter. As with forms, a rule is required only for active notifications of
                // types that can have rules.
                System.Collections.Generic.List<string> frm_tags = new System.Collections.Generic.List<string>();
                target_not.get_rules_guids(out frm_tags);
                if (target_not.is_may_have_related_rules())
                {
                    if (frm_tags.Count == 0 && target_not.is_active)
                    {
                        err_msg = "Необхдоимо привязать к уведомлению хотя бы одно правило!";
                        return false;
                    }
                }
            }
            
            
            // IES1 uses only the ok and error checkboxes, and the warning checkbox is ignored. At
            // least one of the two must be set.
            if (target_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_ERR_IES1)
            {
                RCNotifyErrIES1 ies1 = target_not as RCNotifyErrIES1;

                ies1.ok_flag = this.cbNoteIesOk.Checked;
                ies1.error_flag = this.cbNoteIesError.Checked;
                if (ies1.ok_flag == false && ies1.error_flag == false)
                {
                    err_msg = "Должен быть установлен хотя бы один из флажков.";
                    return false;
                }
            }

            // IES2 adds the warning flag, and at least one of the three must be set.
            if (target_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_ERR_IES2)
            {
                RCNotifyErrIES2 ies2 = target_not as RCNotifyErrIES2;

                ies2.ok_flag = this.cbNoteIesOk.Checked;
                ies2.error_flag = this.cbNoteIesError.Checked;
                ies2.warn_flag = this.cbNoteIesWarn.Checked;
                if (ies2.ok_flag == false && ies2.error_flag == false && ies2.warn_flag == false)
                {
                    err_msg = "Должен быть установлен хотя бы один из флажков.";
                    return false;
                }
            }


            // No range check is made here. The day margin comes from the numeric control's value,
            // and the repeat setting is applied from the combo box's selected index.
            if (target_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_MPSO_BEFORE)
            {
                RCNotifyMpsoBefore mpso_before = target_not as RCNotifyMpsoBefore;

                mpso_before.day_before_margin = (int)this.EdtBeforeDays.Value;
                this.cmb_repeat_days_to_notify(mpso_before, this.CmbRepeatFormNotes.SelectedIndex);

            }

            // Each subtype takes only its own fields. For the DT-info subtype, both report path
            // masks are copied from the text boxes as they are, without trimming.
            if (target_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_FTS_1459)
            {
                RCNotifyFts1459 fn1459 = target_not as RCNotifyFts1459;
                if (fn1459.not_sub_type == RCNotify1459Type.NOTIFY_FTS_1459_IN_KVIT_INFO)
                {
                    fn1459.only_error_kvits = this.cb1459SendOnlyCbError.Checked;
                    fn1459.send_on_closed_fts_archs = this.cb1459SendOnFtsArchClosing.Checked;
                }
                if (fn1459.not_sub_type == RCNotify1459Type.NOTIFY_FTS_1459_IN_DT_INFO)
                {
                    fn1459.generate_note_if_auto_extract = this.cb1459SendAutogenExtract.Checked;
                    fn1459.save_auto_extract_report_mask_dt = this.edt1459AutogenReportPathDT.Text;
                    fn1459.save_auto_extract_report_mask_sf = this.edt1459AutogenReportPathSF.Text;
                }
            }

            // The wait period in minutes is written only for the outgoing-report subtype, and
            // other KYC subtypes keep their stored value.
            if (target_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_KYC)
            {
                RCNotifyKyc kyc_n = target_not as RCNotifyKyc;
                if (kyc_n.not_sub_type == RCNotifyKycType.NOTIFY_KYC_OUT_REPORT)
                {
                    kyc_n.delay_period_min = (int)this.edtKycWaitSendStatus.Value;
                }
            }

            if (target_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_DELTA)
            {
                RCNotifyDelta delta_n = target_not as RCNotifyDelta;
                delta_n.delay_period_min = (int)this.edtDeltaWaitSendStatus.Value;
            }

             // Both flags are written for every subtype, but requiring at least one applies only
             // to OUT_INFO.
             if (target_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_SFR_2207)
            {
                RCNotifySfr2207 sfr_n = target_not as RCNotifySfr2207;


                sfr_n.send_on_msg_out_state = this.cbSfr2207GenOnOutMsg.Checked;
                sfr_n.send_on_msg_sent_state = this.cbSfr2207GenOnOutSent.Checked;

                if(sfr_n.not_sub_type==RCNotifySfr2207Type.NOTIFY_SFR_2207_OUT_INFO &&
                    !sfr_n.send_on_msg_out_state &&
                    !sfr_n.send_on_msg_sent_state)
                {
                    err_msg = "Хотя бы одна галка должна быть активна!";
                    return false;
                }
            }

            // All five NBKI flags are written first. Then each of the two subtypes that use them
            // needs at least one of its own flags set.
            if (target_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_NBKI)
            {
                var nbki_n = target_not as nbki_workflow.RCNotifyNbki;

                nbki_n.send_on_proc_kvit_error = this.cbNbkiSendOnKvitError.Checked;
                nbki_n.send_on_proc_out_error = this.cbNbkiSendOnProcError.Checked;

                nbki_n.ticket2_flag_acc_warn = this.cbNbkiSendT2AccWarn.Checked;
                nbki_n.ticket2_flag_part_acc = this.cbNbkiSendT2PartAcc.Checked;
                nbki_n.ticket2_flag_rejected = this.cbNbkiSendT2Reject.Checked;

                if (nbki_n.send_on_proc_out_error == false &&
                    nbki_n.send_on_proc_kvit_error == false &&
                    nbki_n.not_sub_type == nbki_workflow.RCNotifyNbkiType.NOTIFY_NBKI_OUT_ERR)
                {
                    err_msg = "Хотя бы одна галка должна быть активна!";
                    return false;
                }
                if ( nbki_n.ticket2_flag_acc_warn == false &&
                    nbki_n.ticket2_flag_part_acc == false &&
                    nbki_n.ticket2_flag_rejected == false &&
                    nbki_n.not_sub_type == nbki_workflow.RCNotifyNbkiType.NOTIFY_NBKI_OUT_TICKET2_WARN)
                {
                    err_msg = "Хотя бы одна галка должна быть активна!";
                    return false;
                }

                // Unlike the form and rule checks above, NBKI needs at least one attached stream
                // whether or not it is active.
                System.Collections.Generic.List<string> active_subt_forms = new List<string>();
                target_not.get_active_sub_forms(out active_subt_forms);
                if (active_subt_forms.Count == 0)
                {
                    err_msg = "Уведомление должно быть привязано хотя бы к одному потоку!";
                    return false;
                }

                // An enabled filter needs at least five characters and must start with '*'. A
                // second '*' may appear only at the very end. For example, "*abc*" is accepted,
                // "*ab*c" is rejected, and "*abc" is too short. When the filter is disabled, it is
                // stored as empty.
                if (this.cbNbkiUseAdditionalFilter.Checked == true)
                {
                    nbki_n.source_dir_additional_filter = this.edtNbkiAdditionalFilter.Text;
                    if (nbki_n.source_dir_additional_filter.Length > 4)
                    {

                        if (nbki_n.source_dir_additional_filter[0] != '*')
                        {
                            err_msg = "Фильтр маски пути должен начинаться на символ '*'";
                            return false;
                        }
                        // Removing the leading '*' and an optional trailing '*' leaves only the
                        // middle, so any '*' still present lies inside the mask.
                        var ss = nbki_n.source_dir_additional_filter.Substring(1);
                        if (ss.EndsWith("*"))
                        {
                            ss = ss.Substring(0, ss.Length - 1);
                        }

                        if (ss.Contains("*"))
                        {
                            err_msg = "Фильтр маски пути не должен содержать '*' внутри маски (только в начале и в конце)!";
                            return false;
                        }
                    }
                    else
                    {
                        err_msg = "Фильтр маски пути должен быть длиннее 4 символов!";
                        return false;
                    }
                }
                else
                {
                    nbki_n.source_dir_additional_filter = "";
                }

                // The status delay is a setting shared by all NBKI work, not a field of this
                // notification. It is read, changed and written back to the database right away
                // when db_conn is set, whether or not the caller later saves the notification.
                nbki_workflow.RCNbkiConfig config = null;
                if (this.db_conn != null)
                {
                    config = new RCLocalDbConfig(this.db_conn).get_current_nbki_config();
                    config.status_update_delay_min = (int)this.edtNbkiStatusDelayMin.Value;

                    new RCLocalDbConfig(this.db_conn).set_new_nbki_config(config);

                }
            }

            if (target_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_FNS_4512)
            {
                RCNotifyFns4512 fns4512_n = target_not as RCNotifyFns4512;
                // A backup folder is kept only for the two error subtypes and is trimmed. For
                // other subtypes it is cleared, so a stale path is not carried over.
                if (fns4512_n.not_sub_type == RCNotify4512Type.NOTIFY_FNS_4512_OUT_ERR ||
                  fns4512_n.not_sub_type == RCNotify4512Type.NOTIFY_FNS_4512_IN_ERR
                    )
                {
                    fns4512_n.backup_dir = this.edt4523BackupFolder.Text.Trim();
                }
                else
                {
                    fns4512_n.backup_dir = "";
                }

                fns4512_n.write_log_on_succ_autogen = this.cb4512WriteReportAutogen.Checked;

                // For the receipt-error subtype, at least one receipt kind must be checked.
                if (fns4512_n.not_sub_type == RCNotify4512Type.NOTIFY_FNS_4512_KVIT_ERR)
                {
                    fns4512_n.check_tr_kvits = this.cb4512CheckTrKvits.Checked;
                    fns4512_n.check_doc_kvits = this.cb4512CheckDocKvits.Checked;

                    if (fns4512_n.check_tr_kvits == false &&
                        fns4512_n.check_doc_kvits == false
                        )
                    {
                        err_msg = "Хотя бы один подтип квитанции должен быть выбран!";
                        return false;
                    }
                }
            }

            // 311 and 440 share RCNotifyFnsBase311440. The four summary subtypes read their
            // settings from the controls, and every other subtype gets a fixed 5-minute delay.
            if (target_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_FNS_311 ||
                target_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_FNS_440)
            {
                RCNotifyFnsBase311440 f440 = target_not as RCNotifyFnsBase311440;
                if (f440.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_311_IN_SUMMARY ||
                    f440.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_311_OUT_SUMMARY ||
                    f440.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_440_IN_SUMMARY ||
                    f440.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_440_OUT_SUMMARY)
                {
                    // The suppress flag is taken from the checkbox only while that checkbox is
                    // visible. Otherwise it is forced to false, so a hidden checkbox cannot leave
                    // it set.
                    if ( this.cb440NotSendCbKvitsIncoming.Visible)
                    {
                        f440.supress_kvit_cb_for_incoming = this.cb440NotSendCbKvitsIncoming.Checked;
                    }
                    else
                    {
                        f440.supress_kvit_cb_for_incoming = false;
                    }

                    // Sending directly is stored as a delay of zero. For example, delay 0 with a
                    // wait of 3 passes the check below, while a wait of 2 does not.
                    if (this.cbSendInStatDirectly.Checked) 
                    {
                        f440.stat_delay_min = 0;
                    } 
                    else 
                    {
                        f440.stat_delay_min = (int)this.edtFns311440NoteDelay.Value;
                    }

                    f440.show_file_list = this.cb440ShowFileList.Checked;

                    if (f440.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_440_OUT_SUMMARY ||
                        f440.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_311_OUT_SUMMARY)
                    {
                        f440.stat_wait_period_min = (int)(this.edtFns440OutSumOverDelay.Value);
                    }

                    // For outgoing summaries, the full wait must be at least 3 minutes longer than
                    // the grouping delay. With a delay of 10, a wait of 12 is rejected (12 <= 12)
                    // and 13 is accepted. Incoming summaries keep their stored wait and skip this
                    // check.
                    if ( f440.stat_wait_period_min <= f440.stat_delay_min + 2 &&
                        (
                        f440.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_440_OUT_SUMMARY ||
                        f440.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_311_OUT_SUMMARY
                        ) )
                    {
                        err_msg = "Полное время ожидания должно быть больше периода группировки (хотя бы на 3 минуты)";
                        return false;
                    }

                }
                else
                {
                    f440.stat_delay_min = 5;
                }
            }

            if (target_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_CB_550)
            {
                (target_not as RCNotifyCb550).send_on_uved_in = this.cb550_use_on_uv_in.Checked;
                (target_not as RCNotifyCb550).send_on_uved_out = this.cb550_use_on_uv_out.Checked;
                (target_not as RCNotifyCb550).send_on_docs = this.cb550_use_on_docs.Checked;
                // check_is_valid sets err_msg itself, so this path returns its message without
                // changing it.
                if ((target_not as RCNotifyCb550).check_is_valid(out err_msg) == false)
                {
                    return false;
                }
            }

            if (target_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_EPVV_BASE)
            {
                epvv_workflow.RCNotifyEpvv this_n = target_not as epvv_workflow.RCNotifyEpvv;
                // The attach-zip setting is applied only to the incoming-new subtype.
                if (this_n.not_sub_type == epvv_workflow.RCNotifyEpvvType.NOTIFY_EPVV_IN_NEW)
                {
                    this_n.set_att_zip_files(this.cbEpvvAttachFiles.Checked);
                }
            }

            if (target_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_ZBR_BRARIRIO)
            {
                (target_not as RCNotifyZBRBraririo).only_errors = this.cbZbrMd5OnlyErrorNotify.Checked;
            }

            {
                // A non-empty address is stored untrimmed, while a non-empty subject below is
                // trimmed. So an address of only spaces is kept as it is.
                if (this.edtNoteAddrTo.Text != "")
                {
                    target_not.to_addr = this.edtNoteAddrTo.Text;
                }
                else
                {
                    target_not.to_addr = "";
                }
                
            }
            {
                if (this.edtNoteSubject.Text != "")
                {
                    target_not.to_subj = this.edtNoteSubject.Text.Trim();
                }
                else
                {
                    target_not.to_subj = "";
                }

            }

            // Reached only when every check passed. The object stops being temporary and takes the
            // editor's name, which is not trimmed even though the empty-name check trimmed it.
            target_not.is_temporary = false;

            target_not.name = this.edtNot_name.Text;

            return true;
        }

        /// <summary>
        /// Shows the user description only when the selection is an RCWeNotify. For ordinary
        /// notifications the button does nothing.
        /// </summary>
        private void we_btn_show_type_descr_Click(object sender, EventArgs e)
        {
            var we_notify = this.notify_selected as cb_workflow.RCWeNotify;
            if (we_notify == null) { return; }

            base_utils.ShowInfoMessage(we_notify.get_user_description(), "Пояснение");
        }

        /// <summary>
        /// Saves whichever kind of notification is selected. Controls are moved into the object
        /// first, and nothing is written if that step fails. After a successful write, the matching
        /// tree node is refreshed from the object.
        /// </summary>
        private void toolBtnNoteSave_Click(object sender, System.EventArgs e)
		{
            if (this.notify_selected == null) { return; }
            if (this.fdata == null || this.db_conn == null) { return; }

            string err_msg = "";

            RCNotify not_elem = notify_selected as RCNotify;
            var we_not_elem = notify_selected as cb_workflow.RCWeNotify;
            
            if(we_not_elem != null)
            {
                if (this.ctrls_to_we_notify(we_not_elem, out err_msg) == false)
                {
                    base_utils.ShowErrorMessage(err_msg, "");
                    return;
                }
                
                // The write for the RCWeNotify kind goes through try_add_notif_we, using the same
                // begin/end pairing as ordinary notifications.
                this.fdata.begin_db_work(db_conn, 0);
                bool did = fdata.try_add_notif_we(we_not_elem, out err_msg);
                this.fdata.end_db_work();
                if (did == true)
                {
                    // The node is looked up by the notification id after the save. If it is not
                    // found, the save still stands but the tree is not refreshed.
                    CRNotifyTreeElem new_child = this.root_we_notifications.find_node_by_logical_id(we_not_elem.id, CRNotifyTreeElem.EnNotifyTreeElem.TREE_NODE_NOT_TYPE_ELEM);
                    if (new_child != null)
                    {
                        // The node's temporary mark, active state and caption are updated to match
                        // the saved object, and update_int redraws it.
                        new_child.set_is_temporary(false);
                        new_child.set_is_active(we_not_elem.is_active);
                        new_child.set_caption(we_not_elem.name);
                        new_child.update_int();
                    }
                }
                else
                {
                    base_utils.ShowErrorMessage(err_msg, "");
                }

            }

            if(not_elem != null)
            {
                // The notification's own type is passed as the expected type, so the mismatch
                // check in ctrls_to_notify cannot fail on this path.
                if (this.ctrls_to_notify(not_elem, not_elem.get_n_type(), out err_msg) == false)
                {
                    base_utils.ShowErrorMessage(err_msg, "");
                    return;
                }

                this.fdata.begin_db_work(db_conn, 0);
                bool did = fdata.try_add_notif(not_elem, out err_msg);
                this.fdata.end_db_work();
                if (did == true)
                {
                    CRNotifyTreeElem new_child = this.root_notifications.find_node_by_logical_id(not_elem.id, CRNotifyTreeElem.EnNotifyTreeElem.TREE_NODE_NOT_TYPE_ELEM);
                    if (new_child != null)
                    {
                        new_child.set_is_temporary(false);
                        new_child.set_is_active(not_elem.is_active);
                        new_child.set_caption(not_elem.name);
                        new_child.update_int();
                    }
                }
                else
                {
                    base_utils.ShowErrorMessage(err_msg, "");
                }

            }
		}

		/// <summary>
		/// Attaches one more form to the selected notification. Types with sub-forms pick a name
		/// from get_all_sub_forms. Other types that can carry OKUD forms pick from fdata's form
		/// tags, excluding tags already attached. The change is saved to the database, or kept in
		/// memory for a temporary notification, and the tree node is updated.
		/// </summary>
		private void toolBtnNoteAddForm_Click(object sender, System.EventArgs e)
		{
            if (this.fdata == null) { return; }

            RCNotify not_elem = notify_selected as RCNotify;
            if (not_elem == null) { return; }

            if (not_elem.is_may_have_sub_forms())
            {
                var all_frm = not_elem.get_all_sub_forms();
                // With no sub-forms available, no dialog is shown.
                if (all_frm.Count == 0) { return; }

                var x_f = new CFormSelFnsNoteType(all_frm);
                x_f.caption = not_elem.get_sub_form_sel_caption();
                if (x_f.ShowDialog() != DialogResult.OK) { return; }

                var sel_f = x_f.get_result();
                // An empty result from the dialog is treated as no choice.
                if (sel_f == "") { return; }


                // The tree node is located before the object is changed, so a missing node leaves
                // the notification untouched.
                var n_nt = this.root_notifications.find_node_by_logical_id(not_elem.id, CRNotifyTreeElem.EnNotifyTreeElem.TREE_NODE_NOT_TYPE_ELEM);
                if (n_nt == null) { return; }

                // try_add_sub_form decides whether the chosen stream is allowed. A refusal is
                // shown to the user, and nothing is saved.
                if (not_elem.try_add_sub_form(sel_f) == false)
                {
                    base_utils.ShowErrorMessage("Нельзя добавить данный поток к этому уведомлению!", "");
                    return;
                }


                // Saved notifications are written to the database at once, and a failed write ends
                // the handler before the tree changes. Temporary ones are only registered in
                // fdata's memory.
                if (not_elem.is_temporary == false)
                {
                    this.fdata.begin_db_work(db_conn, 0);
                    var str2 = "";
                    bool did = this.fdata.try_add_notif(not_elem, out str2);
                    this.fdata.end_db_work();
                    if (did == false) { return; }
                }
                else
                {
                    this.fdata.try_add_notif_WO_db_save(not_elem);
                }

                CRNotifyTreeElem new_child = null;
                // Sub-form child nodes carry the stream name as their caption and -1 as their
                // numeric id. They are identified later by sub_form_name, which is how removal
                // finds them by string id.
                new_child = new CRNotifyTreeElem(sel_f, not_elem.get_n_type(), CRNotifyTreeElem.EnNotifyTreeElem.TREE_NODE_NOT_TYPE_TAG_ELEM, -1);
                new_child.sub_form_name = sel_f;
                new_child.construct(n_nt);

                n_nt.update_int();
                n_nt.expand_all();

                return;
            }

            if (not_elem.get_is_may_have_okud_form())
            {
                var all_items = fdata.get_form_tags(true);

                List<string> item_names = new List<string>();
                List<int> item_ids = new List<int>();

                // The last argument is true only for MPSO_BEFORE notifications, so that type gets
                // a list built differently by load_ids_n_names. item_ids and item_names are filled
                // as parallel lists.
                all_items.load_ids_n_names(item_ids, item_names, not_elem.get_n_type() == RCNotifyType.NOTIFY_TYPE_MPSO_BEFORE);
                if (item_ids.Count == 0) { return; }

                List<Int32> att_frm_all = new List<int>();
                not_elem.get_tag_ids(out att_frm_all);

                // remove att forms from select
                for (int i = 0; i < att_frm_all.Count; i++)
                {
                    for (int j = 0; j < item_ids.Count; j++)
                    {
                        if (item_ids[j] == att_frm_all[i])
                        {
                            item_ids.RemoveAt(j);
                            item_names.RemoveAt(j);
                            break;
                        }
                    }
                }

                // When every form is already attached, no dialog is shown.
                if (item_names.Count == 0) { return; }

                // The dialog takes a string array, so the names are copied into one in list order.
                string[] items2 = new string[item_names.Count];
                for (int i = 0; i < item_names.Count; i++) { items2[i] = item_names[i]; }

                CFormSelNewForm x_f = new CFormSelNewForm();
                x_f.custom_items = items2;

                if (x_f.ShowDialog() != DialogResult.OK) { return; }

                string sel_okud = x_f.result_okud;

                //record to DB
                {
                    var n_nt = this.root_notifications.find_node_by_logical_id(not_elem.id, CRNotifyTreeElem.EnNotifyTreeElem.TREE_NODE_NOT_TYPE_ELEM);
                    if (n_nt == null) { return; }

                    // The dialog returns a name, and the tag is found again by that name to get
                    // its id.
                    var cur_tag = all_items.get_tag_by_name(sel_okud);
                    if (cur_tag == null) { return; }


                    // add_tag_id returns false when the id cannot be added, and the tree is then
                    // left as it was.
                    if (not_elem.add_tag_id(cur_tag.get_id()) == false) { return; }

                    // The node's children are cleared and rebuilt from the object's full tag list,
                    // rather than adding one node, so the order follows sort_id_list.
                    n_nt.remove_all_childs();

                    List<int> all_items2 = null;
                    not_elem.get_tag_ids(out all_items2);

                    if (not_elem.is_temporary == false)
                    {
                        this.fdata.begin_db_work(db_conn, 0);
                        var str2 = "";
                        bool did = this.fdata.try_add_notif(not_elem, out str2);
                        this.fdata.end_db_work();
                        if (did == false) { return; }

                    }
                    else
                    {
                        this.fdata.try_add_notif_WO_db_save(not_elem);
                    }


                    // Ids are sorted first, and each child node gets the tag name as its caption
                    // and the tag id as its logical id.
                    all_items.sort_id_list(all_items2);
                    for (int i = 0; i < all_items2.Count(); i++)
                    {
                        CRNotifyTreeElem new_child = null;
                        new_child = new CRNotifyTreeElem(all_items.get_tag_name_by_id(all_items2[i]), not_elem.get_n_type(), CRNotifyTreeElem.EnNotifyTreeElem.TREE_NODE_NOT_TYPE_TAG_ELEM, all_items2[i]);
                        new_child.construct(n_nt);
                    }

                    n_nt.update_int();
                    n_nt.expand_all();
                }
            }
        }

		private void tabPageNotes_Enter(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// Removes one attached form from the selected notification. It works in the same two modes
		/// as adding, with sub-form names on one side and OKUD tag ids on the other. It updates the
		/// tree node and then saves, or keeps the change in memory for a temporary notification.
		/// </summary>
		private void toolBtnNoteRemForm_Click(object sender, System.EventArgs e)
		{
            if (this.fdata == null) { return; }

            RCNotify not_elem = notify_selected as RCNotify;
            if (not_elem == null) { return; }

            if (not_elem.is_may_have_sub_forms())
            {
                var act_frm = new List<string>();
                not_elem.get_active_sub_forms(out act_frm);
                // Only sub-forms that are currently active are offered for removal.
                if (act_frm.Count == 0) { return; }

                var x_sf = new CFormSelFnsNoteType(act_frm);
                x_sf.caption = not_elem.get_sub_form_sel_caption() + " для исключения из уведомления";

                if (x_sf.ShowDialog() != DialogResult.OK) { return; }

                var sel_f = x_sf.get_result();
                if (sel_f == "") { return; }

                // The object is changed before the tree node is looked up, so a missing node still
                // leaves the sub-form removed from the notification.
                not_elem.try_del_sub_form(sel_f);

                var n_nt = this.root_notifications.find_node_by_logical_id(not_elem.id, CRNotifyTreeElem.EnNotifyTreeElem.TREE_NODE_NOT_TYPE_ELEM);
                if (n_nt == null) { return; }

                // Sub-form children are matched by their string id, which the add path set to the
                // stream name.
                n_nt.remove_child_by_str_logical_id(sel_f, CRNotifyTreeElem.EnNotifyTreeElem.TREE_NODE_NOT_TYPE_TAG_ELEM);

                // On this path, the object is written whether or not the write succeeds, and the
                // tree has already been updated.
                if (not_elem.is_temporary == false)
                {
                    this.fdata.begin_db_work(db_conn, 0);
                    var str2 = "";
                    this.fdata.try_add_notif(not_elem, out str2);
                    this.fdata.end_db_work();
                }
                else
                {
                    this.fdata.try_add_notif_WO_db_save(not_elem);
                }

                return;
            }

            List<Int32> att_frm = null;
			not_elem.get_tag_ids(out att_frm);
			// With no attached forms, no dialog is shown.
			if (att_frm.Count == 0) { return; }

            var frm_tags = fdata.get_form_tags(true);

            // The dialog lists only the attached forms, by name, in the order of the object's tag
            // list.
            string[] items2 = new string[att_frm.Count];
			for (int i = 0; i < att_frm.Count; i++)
			{
				string item = frm_tags.get_tag_name_by_id(att_frm[i]);
				items2[i] = item;
			}
			CFormSelNewForm x_f = new CFormSelNewForm();
			x_f.custom_items = items2;
			x_f.custom_caption = "Исключить форму:";

			if (x_f.ShowDialog() != DialogResult.OK) { return; }

			string sel_okud2 = x_f.result_okud;


			//record to DB
			{
                var n_nt = this.root_notifications.find_node_by_logical_id(not_elem.id, CRNotifyTreeElem.EnNotifyTreeElem.TREE_NODE_NOT_TYPE_ELEM);
				if (n_nt == null) { return; }

                // The chosen name is turned back into a tag id before removal.
                var cur_tag = frm_tags.get_tag_by_name(sel_okud2);
				if (cur_tag == null) { return; }

				// remove_tag_id returns false when the id is not attached, and the tree is then
				// left as it was.
				if (not_elem.remove_tag_id(cur_tag.get_id()) == false) { return; }

				// As with adding, the children are cleared and rebuilt from the remaining tag ids.
				// If the database write fails after this, the node stays empty.
				n_nt.remove_all_childs();

				List<int> all_items2 = null;
				not_elem.get_tag_ids(out all_items2);

				if (not_elem.is_temporary == false)
				{
					this.fdata.begin_db_work(db_conn, 0);

					var str1 = "";
					bool did = this.fdata.try_add_notif(not_elem, out str1);

					this.fdata.end_db_work();
					if (did == false) { return; }
					
				}
				else
				{
					this.fdata.try_add_notif_WO_db_save(not_elem);
				}

				frm_tags.sort_id_list(all_items2);
				for (int i = 0; i < all_items2.Count(); i++)
				{
					CRNotifyTreeElem new_child = null;
					new_child = new CRNotifyTreeElem(frm_tags.get_tag_name_by_id(all_items2[i]), not_elem.get_n_type(), CRNotifyTreeElem.EnNotifyTreeElem.TREE_NODE_NOT_TYPE_TAG_ELEM, all_items2[i]);
					// Here each child is built with no parent and then attached with add_child,
					// unlike the add path, which passes the parent to construct. The node is
					// expanded but update_int is not called.
					new_child.construct(null);
					n_nt.add_child(new_child);
				}

				n_nt.expand_all();
			}

		}

		private void textBoxTagFormProp_TextChanged(object sender, System.EventArgs e)
		{
		}
	}
}
