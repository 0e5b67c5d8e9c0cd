/*
 * Copies settings from several workflow configuration objects (KYC, 5930, AZV, 4936, FNS 4512, SFR
 * 2207, and FNS together with SMEV 311) into the form's checkboxes, text boxes, combo boxes and
 * numeric controls. One method works the other way: it reads the VBK 181 text boxes into a new
 * config object and validates it. Most backup options follow one rule: a non-empty directory
 * string means the option is on, so its checkbox is ticked and the path is shown; an empty string
 * unticks the box and clears the text. After filling controls, each reload calls an update_* or
 * on_update_state_* helper that enables, disables, shows or hides dependent controls. These
 * helpers read only the current Checked, Multiline or selection state, so they must run after the
 * values they depend on have been set.
 */
using cb_azv;
using cb_workflow;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows.Forms;


namespace ixvobex
{
    /// <summary>
    /// Главная форма с сообщениями.
    /// </summary>
    internal partial class CFormWerba : System.Windows.Forms.Form
    {
        // при сохранении проверить конфиг формы на соответствие формату VBK ответов
        protected bool ctrls_to_vbk181_config(out string err_msg, out cb_workflow.RCVbk181Config vbk_conf)
        {
            // Both out parameters must be assigned before any return; err_msg starts empty and
            // check_is_ok is left to fill it with the reason for a failure.
            err_msg = "";
            vbk_conf = new RCVbk181Config();

            // Each value is trimmed before it is stored, so surrounding spaces typed into a box
            // never reach the config or its validation; for example, " 044525225 " is stored
            // without the spaces.
            vbk_conf.set_ko_name(edtVbk181KoName.Text.Trim());
            vbk_conf.set_ko_bik(edtVbk181KoBik.Text.Trim());
            vbk_conf.set_buh_dolzn(edtVbk181BuhDolz.Text.Trim());
            vbk_conf.set_buh_fio(edtVbk181BuhFio.Text.Trim());
            vbk_conf.set_isp_phone(edtVbk181IspPhone.Text.Trim());
            vbk_conf.set_isp_fio(edtVbk181IspFio.Text.Trim());
            vbk_conf.set_isp_dolz(edtVbk181IspDolz.Text.Trim());
            vbk_conf.set_ruk_dolz(edtVbk181RukDolz.Text.Trim());
            vbk_conf.set_ruk_fio(edtVbk181RukFio.Text.Trim());

            // The bool from check_is_ok is the method's result. vbk_conf is returned filled even
            // when the check fails, so a caller must test the result before saving or using the
            // config.
            return vbk_conf.check_is_ok(out err_msg);
        }


        /// <summary>
        /// Each KYC backup directory has its own checkbox and text box. An exact empty string
        /// counts as "off", so the checkbox is cleared and the box emptied; any other value ticks
        /// the box and shows the path.
        /// </summary>
        protected void reload_kyc_config(lkcb_workflow.RCKycConfig kyc_config)
        {
            if (kyc_config.get_dir_kyc_in_backup() != "")
            {
                cbKycUseDirBackupIn.Checked = true;
                edtKycDirBackupIn.Text = kyc_config.get_dir_kyc_in_backup();
            }
            else
            {
                cbKycUseDirBackupIn.Checked = false;
                edtKycDirBackupIn.Text = "";
            }

            if (kyc_config.get_dir_kyc_out_backup() != "")
            {
                cbKycUseDirBackupOut.Checked = true;
                edtKycDirBackupOut.Text = kyc_config.get_dir_kyc_out_backup();
            }
            else
            {
                cbKycUseDirBackupOut.Checked = false;
                edtKycDirBackupOut.Text = "";
            }

            // The two zip options (include encrypted, save signature) are copied from the config
            // only when the zip-in directory is set; otherwise they are forced to false, so stored
            // flags are not shown while the directory is empty.
            if (kyc_config.get_dir_zip_in_backup() != "")
            {
                cbKycUseBackupInZip.Checked = true;
                edtKycDirBackupInZip.Text = kyc_config.get_dir_zip_in_backup();

                cbKycZipInInclEnc.Checked = kyc_config.zip_in_incl_enc;
                cbKycZipInSaveSig.Checked = kyc_config.zip_in_incl_sig;
            }
            else
            {
                cbKycUseBackupInZip.Checked = false;
                edtKycDirBackupInZip.Text = "";

                cbKycZipInInclEnc.Checked = false;
                cbKycZipInSaveSig.Checked = false;
            }

            // The uniqueness check is not tied to any directory and is copied as it is.
            cbKycCheckOutUnique.Checked = kyc_config.check_out_es_uniqueness;

            // This follows the same rule as the zip-in block: the out-zip options appear only with
            // a non-empty out-zip directory and are unticked otherwise.
            if (kyc_config.get_dir_zip_out_backup() != "")
            {
                cbKycUseDirBackupOutZip.Checked = true;
                edtKycDirBackupOutZip.Text = kyc_config.get_dir_zip_out_backup();

                cbKycZipOutInclEnc.Checked = kyc_config.zip_out_incl_enc;
                cbKycZipOutSaveSig.Checked = kyc_config.zip_out_incl_sig;
            }
            else
            {
                cbKycUseDirBackupOutZip.Checked = false;
                edtKycDirBackupOutZip.Text = "";

                cbKycZipOutInclEnc.Checked = false;
                cbKycZipOutSaveSig.Checked = false;
            }
            // The receipt-file backup uses the same empty-means-off rule. Here the text box is set
            // before the checkbox; the order does not matter because enabling is decided later in
            // one pass.
            if (kyc_config.get_dir_kvit_files_backup != "")
            {
                edtKycDirBackupOutKvitFiles.Text = kyc_config.get_dir_kvit_files_backup;
                cbKycSaveKvitFiles.Checked = true;
            }
            else
            {
                edtKycDirBackupOutKvitFiles.Text = "";
                cbKycSaveKvitFiles.Checked = false;
            }

            // This runs last, after every checkbox above has its final state, because it enables
            // or disables the path boxes and zip option boxes from those Checked values.
            on_update_state_kyc_checks();
        }


        // запихнуть данные из конфига 5930 в контролы
        protected void reload_5930_config(lkcb_workflow.RC5930Config conf)
        {
            // The four 5930 backup checkboxes are ticked unconditionally; unlike the other
            // reloads, an empty directory still leaves its checkbox ticked, with an empty text
            // box.
            cb5930BackupInMsg.Checked = true;
            edt5930InMsgBackup.Text = conf.get_dir_in_msg_backup;

            cb5930BackupInMsgInitial.Checked = true;
            edt5930InMsgInitialBackup.Text = conf.get_dir_in_msg_initial_backup;

            cb5930BackupOutMsg.Checked = true;
            edt5930OutMsgBackup.Text = conf.get_dir_out_msg_backup;

            cb5930KvitFileBackup.Checked = true;
            edt5930KvitFileBackup.Text = conf.get_dir_kvit_files_backup;

            cb5930EnvelopeZipSend.Checked = conf.create_envelope_zip_for_send;
            cb5930SignEvelope.Checked = conf.sign_envelope;
            cb5930CheckDubleReqs.Checked = conf.check_uniq_header_params_send;
            cb5930DenySendEdDateMismatch.Checked = conf.deny_send_ed_date_mismatch;
            cb5930checkXSD.Checked = conf.xsd_check;
            // Hours and minutes are zero-padded to two digits and joined with a hyphen; for
            // example, max_send_hh = 9 and max_send_min = 5 give "09-05".
            edt5930SendTimeLimit.Text = conf.max_send_hh.ToString("D2") + "-" + conf.max_send_min.ToString("D2");
        }

        // запихнуть данные из конфига АЗВ в контролы
        protected void reload_azv_config(cb_azv.RCAzvConfig conf)
        {
            // The AZV directories are copied straight into text boxes; no checkbox is derived from
            // them.
            edtAzvBackupInKvit.Text = conf.get_dir_in_kvit_backup;
            edtAzvBackupInMsg.Text = conf.get_dir_in_msg_backup;
            edtAzvBackupOutMsg.Text = conf.get_dir_out_msg_backup;
            edtAzvBackupOutKvitFiles.Text = conf.get_dir_kvit_files_backup;
            cbAzvSaveIesR.Checked = conf.save_kvit_iesr2;
            cbAzvSaveZkz.Checked = conf.save_kvit_zkz;
            cbAzvCheckPb1First.Checked = conf.check_pb1_out_first;
            // The checkbox has the opposite meaning to the flag: it is ticked only when
            // allow_attach_free_bvd is false.
            cbAzvNotAllowFreeBVS.Checked = conf.allow_attach_free_bvd == false;
        }

        // запихнуть данные из конфига 4936_out в контролы
        protected void reload_4936_config(RC4936Config conf)
        {
            // Assigning SelectedIndex 0 needs the combo box to hold at least one item; on an empty
            // combo box WinForms throws ArgumentOutOfRangeException.
            cmb4936CountArch.SelectedIndex = 0; // выбираем первый, т.к. другие кол-ва не поддерживаем

            // Each of the three 4936 backup directories uses the empty-means-off rule: a non-empty
            // path ticks its checkbox and fills the text box, and an empty one clears both.
            if (conf.get_dir_backup_out_zip() != "")
            {
                cb4936UseOutZipDir.Checked = true;
                edt4936DirBackupOutZip.Text = conf.get_dir_backup_out_zip();
            }
            else
            {
                cb4936UseOutZipDir.Checked = false;
                edt4936DirBackupOutZip.Text = "";
            }

            if (conf.get_dir_backup_out_xml() != "")
            {
                cb4936UseBackupXml.Checked = true;
                edt4936DirBackupOutXml.Text = conf.get_dir_backup_out_xml();
            }
            else
            {
                cb4936UseBackupXml.Checked = false;
                edt4936DirBackupOutXml.Text = "";
            }

            if (conf.get_dir_backup_error_xml() != "")
            {
                cb4936UseBackupErrors.Checked = true;
                edt4936BackupOutErrors.Text = conf.get_dir_backup_error_xml();
            }
            else
            {
                cb4936UseBackupErrors.Checked = false;
                edt4936BackupOutErrors.Text = "";
            }

            // Unlike KYC, these two flags are copied whether or not their directories are set, so
            // a stored flag can show as ticked next to an unticked directory checkbox.
            cb4936BackupEncZip.Checked = conf.zip_out_incl_enc;
            cb4936BackupXmlSign.Checked = conf.xml_out_incl_sig;

            // This is called after the checkboxes are set so that the dependent controls follow
            // the reloaded state.
            on_update_state_4936_checks();
        }


        /// <summary>
        /// Each "use" checkbox gates its own controls. A ticked zip checkbox enables its directory
        /// box and both of its option checkboxes; an unticked one disables all three. Disabling
        /// leaves text and Checked values in place, so switching a box back on shows the earlier
        /// values again.
        /// </summary>
        protected void on_update_state_kyc_checks()
        {
            if (cbKycUseBackupInZip.Checked)
            {
                edtKycDirBackupInZip.Enabled = true;
                cbKycZipInInclEnc.Enabled = true;
                cbKycZipInSaveSig.Enabled = true;
            }
            else
            {
                edtKycDirBackupInZip.Enabled = false;
                cbKycZipInInclEnc.Enabled = false;
                cbKycZipInSaveSig.Enabled = false;
            }

            if (cbKycUseDirBackupOutZip.Checked)
            {
                edtKycDirBackupOutZip.Enabled = true;
                cbKycZipOutInclEnc.Enabled = true;
                cbKycZipOutSaveSig.Enabled = true;
            }
            else
            {
                edtKycDirBackupOutZip.Enabled = false;
                cbKycZipOutInclEnc.Enabled = false;
                cbKycZipOutSaveSig.Enabled = false;
            }
            // The receipt-file directory box is enabled exactly when its checkbox is ticked.
            if (cbKycSaveKvitFiles.Checked)
                edtKycDirBackupOutKvitFiles.Enabled = true;
            else
                edtKycDirBackupOutKvitFiles.Enabled = false;

            if (cbKycUseDirBackupIn.Checked)
            {
                edtKycDirBackupIn.Enabled = true;
            }
            else
            {
                edtKycDirBackupIn.Enabled = false;
            }

            if (cbKycUseDirBackupOut.Checked)
            {
                edtKycDirBackupOut.Enabled = true;
            }
            else
            {
                edtKycDirBackupOut.Enabled = false;
            }

        }


        // запихнуть данные из конфига ФНС 4512 в контролы
        protected void reload_fns4512_config(RCFns4512Config fns_conf)
        {
            // These four flags are kept in form fields rather than in controls, so they survive
            // the reload without any visible widget.
            es_outgoing_4512_esvt = fns_conf.es_outgoing_esvt_before_arch;
            es_outgoing_4512_eskr = fns_conf.es_outgoing_eskr_before_arch;
            es_outgoing_4512_ekvt = fns_conf.es_outgoing_ekvt_before_arch;
            es_outgoing_4512_ekkr = fns_conf.es_outgoing_ekkr_before_arch;
            // DetectUrls is turned off on these rich text boxes before their text is assigned, so
            // directory paths are shown as plain text and are not auto-formatted as links.
            edt4512OutArch.DetectUrls = false;
            edt4512OutDocs.DetectUrls = false;
            edt4512CheckErrDir.DetectUrls = false;
            edt4512TranPreview.DetectUrls = false;
            edt4512OutArch.Text = fns_conf.get_dir_backup_out_archs();
            edt4512OutDocs.Text = fns_conf.get_dir_backup_out_docs();
            // Each checkbox is derived from its path, so an empty path reloads as unticked even if
            // the box was ticked before.
            cb4512UseOutBackupArch.Checked = fns_conf.get_dir_backup_out_archs() != "";
            cb4512UseOutBackupDoc.Checked = fns_conf.get_dir_backup_out_docs() != "";
            // признак ShowSigFiles
            cb4512ShowSigFiles.Checked = fns_conf.show_sig_files_in_list;
            // признак Eliminate_fantom_doubles
            cb4512EliminateFanDoubles.Checked = fns_conf.eliminate_fantom_dubles;
            // cb проверки base64 подписей ССОП
            cb4512CheckBase64Sig.Checked = fns_conf.check_base64_sig;
            //cb репаковки больших файлов документов.
            cb4512DocRepack.Checked = fns_conf.repack_big_doc_files;

            // This copies the flag for keeping outgoing archives unencrypted.
            cb4512SaveSourceArchUncrypted.Checked = fns_conf.save_out_archs_uncrypted;

            edt4512CheckErrDir.Text = fns_conf.get_dir_outgoing_errors();
            edt4512TranPreview.Text = fns_conf.get_dir_outgoing_tran_preview();
            // The error-upload and transaction-preview checkboxes again mean "directory is
            // non-empty".
            cb4512UploadErrors.Checked = fns_conf.get_dir_outgoing_errors() != "";
            cb4512UseOutTranPreview.Checked = fns_conf.get_dir_outgoing_tran_preview() != "";

            // карта путей Out
            edt4512_out_map_dir.Text = fns_conf.out_map_path;
            // An empty out-map path leaves the save checkbox unticked, while the text box still
            // receives the empty value.
            cbSave4512outMapDir.Checked = fns_conf.out_map_path != "";

            cb_4512_check_xml_doubles.Checked = fns_conf.check_out_for_doubles_xml;
            cb_check_4512_out_not_curr_day.Checked = fns_conf.check_out_no_curr_day;

            // Only 30, 50, 100 and 200 MB map to combo positions 0–3. Any other value, for example
            // 75, matches none of the four lines and leaves SelectedIndex as it was before this
            // reload.
            if (fns_conf.max_upload_mb_limit == 30) cmb4512UploadLimit.SelectedIndex = 0;
            if (fns_conf.max_upload_mb_limit == 50) cmb4512UploadLimit.SelectedIndex = 1;
            if (fns_conf.max_upload_mb_limit == 100) cmb4512UploadLimit.SelectedIndex = 2;
            if (fns_conf.max_upload_mb_limit == 200) cmb4512UploadLimit.SelectedIndex = 3;

            // This runs after the archive-backup checkbox has been set above, since it reacts to
            // that checkbox's state.
            update_state_on_cb4512UseOutBackupArch();

            cb4512LoadEsInArchs.Checked = fns_conf.load_out_es_inside_archs;

            cb4512CheckEsCurrDayOnly.Checked = fns_conf.check_es_curr_day_only;

            // NumericUpDown.Value throws ArgumentOutOfRangeException when the value is outside the
            // control's Minimum–Maximum range, so the stored delay must fit that range.
            ud4512_autogen_delay_min.Value = fns_conf.get_autogen_delay_min();

            // When next-day upload is on, the stored hour and minute are shown as "HH:MM"; for
            // example, 9 and 30 give "09:30". When it is off, "10:00" is written into the box,
            // which update_cb_upload_params then hides.
            if (fns_conf.get_next_day_auto_upload_mode())
            {
                cb4512_upload_next_day.Checked = true;
                Int32 b_h = 0, b_m = 0;
                fns_conf.get_next_day_auto_upload_time(out b_h, out b_m);
                edt4512_upload_start_time.Text = b_h.ToString("D2") + ":" + b_m.ToString("D2");
            }
            else
            {
                cb4512_upload_next_day.Checked = false;
                edt4512_upload_start_time.Text = "10:00";
            }
            // This must follow the checkbox assignment above, because the label and time box are
            // shown or hidden from cb4512_upload_next_day.Checked.
            update_cb_upload_params();
        }

        /// <summary>
        /// The start-time label and edit box are visible only while next-day upload is ticked;
        /// hiding them does not clear the time text.
        /// </summary>
        protected void update_cb_upload_params()
        {
            if (cb4512_upload_next_day.Checked)
            {
                lb4512_upload_start_time.Visible = true;
                edt4512_upload_start_time.Visible = true;
            }
            else
            {
                lb4512_upload_start_time.Visible = false;
                edt4512_upload_start_time.Visible = false;
            }
        }

        /// <summary>
        /// The three SFR 2207 group boxes (reply-to, system, other) are shown together when
        /// integration is ticked and hidden together otherwise.
        /// </summary>
        protected void update_cb_sfr2207_sov_sys()
        {
            if (cbSfr2207EnableSovSys.Checked)
            {
                groupBoxSfr2207_reply_to.Visible = true;
                groupBoxSfr2207_sys.Visible = true;
                groupBoxSfr2207_other.Visible = true;
            }
            else
            {
                groupBoxSfr2207_reply_to.Visible = false;
                groupBoxSfr2207_sys.Visible = false;
                groupBoxSfr2207_other.Visible = false;
            }
        }

        /// <summary>
        /// The logic is inverted: ticking "zip through" hides the matching group box and its send
        /// controls. For example, a ticked cbSmevFnsZipThrough hides groupBoxSmevFns and
        /// btnSmevFns311SendRequest.
        /// </summary>
        protected void update_cb_zip_through_states()
        {
            if (cbSmevFnsZipThrough.Checked == false)
            {
                groupBoxSmevFns.Visible = true;
                btnSmevFns311SendRequest.Visible = true;
            }
            else
            {
                groupBoxSmevFns.Visible = false;
                btnSmevFns311SendRequest.Visible = false;
            }
            if (cbSmevSfrZipThrough.Checked == false)
            {
                groupBoxSmevSfr.Visible = true;
                btnSmevSfr311SendRequest.Visible = true;
            }
            else
            {
                groupBoxSmevSfr.Visible = false;
                btnSmevSfr311SendRequest.Visible = false;
            }
            // For 6952, the group box and the two buttons button10 and button9 are shown or hidden
            // together with it.
            if (cbSmevFns6952ZipThrough.Checked == false)
            {
                groupBoxSmevFns6952.Visible = true;
                button10.Visible = true;
                button9.Visible = true;
            }
            else
            {
                groupBoxSmevFns6952.Visible = false;
                button10.Visible = false;
                button9.Visible = false;
            }
        }

        /// <summary>
        /// Each CBA-in edit box gets height 42 when Multiline is on and 20 when it is off.
        /// reload_fns_config sets Multiline first and then calls this, so the height follows the
        /// number of configured entries.
        /// </summary>
        protected void update_cba_in_edit_multy_line_state()
        {
            if (smevEdtCbaIn.Multiline)
            {
                smevEdtCbaIn.Height = 42;
            }
            else
            {
                smevEdtCbaIn.Height = 20;
            }
            if (smevEdtFns311CbaIn.Multiline)
            {
                smevEdtFns311CbaIn.Height = 42;
            }
            else
            {
                smevEdtFns311CbaIn.Height = 20;
            }
            if (smevEdtSfr311CbaIn.Multiline)
            {
                smevEdtSfr311CbaIn.Height = 42;
            }
            else
            {
                smevEdtSfr311CbaIn.Height = 20;
            }
            if (smev403EdtCbaIn.Multiline)
            {
                smev403EdtCbaIn.Height = 42;
            }
            else
            {
                smev403EdtCbaIn.Height = 20;
            }
            if (smevEdtFns6952CbaIn.Multiline)
            {
                smevEdtFns6952CbaIn.Height = 42;
            }
            else
            {
                smevEdtFns6952CbaIn.Height = 20;
            }
        }


        // запихнуть данные из конфига Sfr2207 в контролы
        protected void reload_sfr_2207_config(RCSfr2207Config sfr_2207_conf)
        {
            // The checkbox is set and visibility is updated before the fields are filled; the text
            // fields below are filled even when their group boxes end up hidden.
            if (sfr_2207_conf.enable_sov_sys_integration)
            {
                cbSfr2207EnableSovSys.Checked = true;
            }
            else
            {
                cbSfr2207EnableSovSys.Checked = false;
            }
            update_cb_sfr2207_sov_sys();
            smevEdtSfr2207Bpa.Text = sfr_2207_conf.bpa;
            smevEdtSfr2207BpId.Text = sfr_2207_conf.bp_id;
            smevEdtSfr2207Format.Text = sfr_2207_conf.format;
            smevEdtSfr2207InterfaceRet.Text = sfr_2207_conf.interface_ret;
            smevEdtSfr2207MainId.Text = sfr_2207_conf.main_id;
            smevEdtSfr2207Mnm.Text = sfr_2207_conf.mnm;
            smevEdtSfr2207Ns.Text = sfr_2207_conf.ns;
            smevEdtSfr2207Slc.Text = sfr_2207_conf.slc;
            smevEdtSfr2207Sync.Text = sfr_2207_conf.sync;
            smevEdtSfr2207SysId.Text = sfr_2207_conf.sys_id;
            smevEdtSfr2207TarId.Text = sfr_2207_conf.tar_id;
            smevEdtSfr2207Version.Text = sfr_2207_conf.version;
            smevEdtSfr2207CitVersion.Text = sfr_2207_conf.cit_version;
            smevEdtSfr2207Err.Text = sfr_2207_conf.err;
            // These four checkboxes carry the encoding and attachment options: assume a 1251
            // response, upload the request in ANSI instead of UTF-8, extract the request in clear
            // emulation format, and generate unique response attachment names.
            smevCb2207AssumeResp1251.Checked = sfr_2207_conf.assume_response_encoding_as_1251;
            smevCbSfr2207UploadReqCp1251.Checked = sfr_2207_conf.use_req_ansi_encoding_instead_utf8;
            smevCbSfr2207UploadReqInClearState.Checked = sfr_2207_conf.extract_req_in_clear_emul_format;
            smevCbSfr2207GenerateUniqAtt.Checked = sfr_2207_conf.generate_response_att_uniq_names;
        }

        // запихнуть данные из конфигов ФНС и СМЭВ 311 в контролы
        protected void reload_fns_config(RCFnsConfig fns_conf, RCSmev311Config smev_311_conf)
        {
            // Both combo boxes list the enum values as display strings, and the entry equal to the
            // configured mode becomes the selection.
            List<EFns440OptArchModeSMEV> list_smev_in = FnsWorkFlow.enum_ens_440_in_arch_mode();
            List<EFns440OptArchModeSMEV> list_smev_out = FnsWorkFlow.enum_ens_440_out_arch_mode();
            // The list is cleared before adding, so the loop index ii equals the position of the
            // item just added and SelectedIndex = ii selects the matching text.
            smevCmbInArchMode.Items.Clear();
            for (int ii = 0; ii < list_smev_in.Count; ii++)
            {
                smevCmbInArchMode.Items.Add(FnsWorkFlow.EFns440OptArchModeSMEVToStr(list_smev_in[ii]));
                if (list_smev_in[ii] == fns_conf.smev_in_arch_mode)
                    smevCmbInArchMode.SelectedIndex = ii;
            }
            for (int ii = 0; ii < list_smev_out.Count; ii++)
            {
                smevCmbOutArchMode.Items.Add(FnsWorkFlow.EFns440OptArchModeSMEVToStr(list_smev_out[ii]));
                if (list_smev_out[ii] == fns_conf.smev_out_arch_mode)
                    smevCmbOutArchMode.SelectedIndex = ii;
            }
            // If the configured mode is not in the list, SelectedIndex stays -1 and the first
            // entry is chosen instead; this assignment would throw if the list were empty.
            if (smevCmbInArchMode.SelectedIndex == -1) smevCmbInArchMode.SelectedIndex = 0;
            if (smevCmbOutArchMode.SelectedIndex == -1) smevCmbOutArchMode.SelectedIndex = 0;

            smevEdtEnsCorr.Text = fns_conf.smev_fns_receiver_id;
            smevEdtSysId.Text = fns_conf.smev_sys_id;
            smevEdt403SysId.Text = fns_conf.smev_ens403_sys_id;
            smevEdtFns6952SysId.Text = fns_conf.get_smev_6952_sys_id;
            smevEdtFns6952Corr.Text = fns_conf.get_smev_6952_recv_id;
            smevEdtFns311SysId.Text = smev_311_conf.get_fns_sys_id;
            smevEdtSfr311SysId.Text = smev_311_conf.get_sfr_sys_id;
            smevEdtFns311Corr.Text = smev_311_conf.get_fns_recv_id;
            smevEdtSfrSenderId.Text = smev_311_conf.get_sfr_sender_ko_id;

            // A box becomes multiline when its config holds more than one CBA-in entry; for
            // example, a list of 2 gives Multiline = true and height 42 after the call below. A
            // list of 0 or 1 keeps it single-line at height 20.
            smevEdtCbaIn.Multiline = fns_conf.get_fns_cba_in_xml_list().Count > 1;
            smevEdtFns311CbaIn.Multiline = smev_311_conf.get_fns_cba_in_xml_list().Count > 1;
            smevEdtSfr311CbaIn.Multiline = smev_311_conf.get_sfr_cba_in_xml_list().Count > 1;
            smev403EdtCbaIn.Multiline = fns_conf.get_smev_ens403_cba_in_xml_list().Count > 1;
            smevEdtFns6952CbaIn.Multiline = fns_conf.get_smev_6952_cba_in_xml_list().Count > 1;
            // This must come after all five Multiline assignments, because it sizes each box from
            // that property.
            update_cba_in_edit_multy_line_state();

            smevEdtCbaIn.Text = fns_conf.get_fns_cba_in_xml(-1);
            smevEdtCbaOut.Text = fns_conf.smev_cba_out_xml;
            smevEdtZipOutAlias.Text = fns_conf.smev_cba_out_zip_alias;
            // A non-empty fault-message directory ticks the "check out faults" box and shows the
            // path; an empty one unticks it and clears the text. The same rule repeats for ENS
            // 403, 6952, FNS 311 and SFR 311.
            if (fns_conf.smev_cba_out_msg_dir != "")
            {
                smevCbCheckOutFaults.Checked = true;
                smevEdtCbaMsgOutDir.Text = fns_conf.smev_cba_out_msg_dir;
            }
            else
            {
                smevCbCheckOutFaults.Checked = false;
                smevEdtCbaMsgOutDir.Text = "";
            }
            smevEdtFns6952CbaOut.Text = fns_conf.get_smev_6952_cba_out_xml;
            smevEdtFns6952CbaIn.Text = fns_conf.get_smev_6952_cba_in_xml(-1);
            smevEdtFns6952ZipOutAlias.Text = fns_conf.get_smev_6952_cba_out_zip_alias;
            smev403EdtCbaIn.Text = fns_conf.get_smev_ens403_cba_in_xml(-1);
            smev403EdtCbaOut.Text = fns_conf.smev_ens403_cba_out_xml;
            smev403EdtZipOutAlias.Text = fns_conf.smev_ens403_cba_out_zip_alias;
            if (fns_conf.smev_ens403_cba_out_msg_dir != "")
            {
                smev403CbCheckOutFaults.Checked = true;
                smev403EdtCbaMsgOutDir.Text = fns_conf.smev_ens403_cba_out_msg_dir;
            }
            else
            {
                smev403CbCheckOutFaults.Checked = false;
                smev403EdtCbaMsgOutDir.Text = "";
            }
            smev403EdtCbaSent.Text = fns_conf.get_smev_sent_dir_ens403();
            smev6952EdtCbaSent.Text = fns_conf.get_smev_sent_dir_6952();
            if (fns_conf.get_smev_6952_cba_out_msg_dir != "")
            {
                smevCbFns6952CheckOutFaults.Checked = true;
                smevEdtFns6952CbaOutMessages.Text = fns_conf.get_smev_6952_cba_out_msg_dir;
            }
            else
            {
                smevCbFns6952CheckOutFaults.Checked = false;
                smevEdtFns6952CbaOutMessages.Text = "";
            }

            smevEdtFns311CbaIn.Text = smev_311_conf.get_fns_cba_in_xml(-1);
            smevEdtFns311CbaOut.Text = smev_311_conf.get_fns_cba_out_xml;
            smevEdtFns311ZipOutAlias.Text = smev_311_conf.get_fns_cba_out_zip_alias();
            smevEdtSfr311CbaIn.Text = smev_311_conf.get_sfr_cba_in_xml(-1);
            smevEdtSfr311CbaOut.Text = smev_311_conf.get_sfr_cba_out_xml;
            smevEdtSfr311ZipOutAlias.Text = smev_311_conf.get_sfr_cba_out_zip_alias();
            smevEdt311SfrSent.Text = smev_311_conf.get_smev_sent_dir_sfr311();
            smevEdt311FnsSent.Text = smev_311_conf.get_smev_sent_dir_fns311();
            // The three zip-through flags are set here, and their groups are shown or hidden later
            // by update_cb_zip_through_states.
            cbSmevFnsZipThrough.Checked = smev_311_conf.get_fns_zip_mode;
            cbSmevSfrZipThrough.Checked = smev_311_conf.get_sfr_zip_mode;
            cbSmevFns6952ZipThrough.Checked = fns_conf.get_smev_6952_zip_transfer;

            if (smev_311_conf.get_fns_cba_out_msg_dir != "")
            {
                smevCbFns311CheckOutFaults.Checked = true;
                smevEdtFns311CbaOutMessages.Text = smev_311_conf.get_fns_cba_out_msg_dir;
            }
            else
            {
                smevCbFns311CheckOutFaults.Checked = false;
                smevEdtFns311CbaOutMessages.Text = "";
            }
            if (smev_311_conf.get_sfr_cba_out_msg_dir != "")
            {
                smevCbSfr311CheckOutFaults.Checked = true;
                smevEdtSfr311CbaOutMessages.Text = smev_311_conf.get_sfr_cba_out_msg_dir;
            }
            else
            {
                smevCbSfr311CheckOutFaults.Checked = false;
                smevEdtSfr311CbaOutMessages.Text = "";
            }

            smevFns311EdtBackupInArchPath.Text = smev_311_conf.get_arch_in_backup_fns_path;
            smevFns311EdtBackupOutArchPath.Text = smev_311_conf.get_arch_out_backup_fns_path;
            smevSfr311EdtBackupInArchPath.Text = smev_311_conf.get_arch_in_backup_sfr_path;
            smevSfr311EdtBackupOutArchPath.Text = smev_311_conf.get_arch_out_backup_sfr_path;

            smevEdtBackupInArchPath.Text = fns_conf.arch_in_backup_smev_path;
            smevEdtBackupOutArchPath.Text = fns_conf.arch_out_backup_smev_path;
            smevFns6952EdtBackupInArchPath.Text = fns_conf.get_smev_6952_arch_in_backup_path;
            smevFns6952EdtBackupOutArchPath.Text = fns_conf.get_smev_6952_arch_out_backup_path;
            smevEdtBackupInArchKvitPath.Text = fns_conf.save_izvtub_smev_path;

            edt311InArchPath.Text = fns_conf.arch_in_backup_311_path;
            edt311InUvPath.Text = fns_conf.save_uv_311_path;
            edt440InArchPath.Text = fns_conf.arch_in_backup_440_path;
            edt440InIzvtubPath.Text = fns_conf.save_izvtub_440_path;

            edt440OutArchPath.Text = fns_conf.arch_out_backup_440_path;
            edt311OutArchPath.Text = fns_conf.arch_out_backup_311_path;
            // Each backup checkbox is ticked exactly when its path is non-empty, matching the path
            // values assigned to the text boxes above.
            cbSaveIncoming311Trans.Checked = (fns_conf.arch_in_backup_311_path != "");
            cbSaveIncoming440Trans.Checked = (fns_conf.arch_in_backup_440_path != "");
            // The daily counter checkbox is ticked for any non-zero value, but the numeric box is
            // updated only when the value is above 1. For example, 5 shows 5; 1 ticks the box and
            // keeps the box's previous number; 0 unticks it and leaves the number unchanged.
            cb440UseDailyCntr.Checked = (fns_conf.min_daily_440p_counter != 0);
            if (fns_conf.min_daily_440p_counter > 1)
                edt440MinCntrVal.Value = fns_conf.min_daily_440p_counter;
            cbSaveOutgoing311Trans.Checked = (fns_conf.arch_out_backup_311_path != "");
            cbSaveOutgoing440Trans.Checked = (fns_conf.arch_out_backup_440_path != "");
            cbSaveIncoming311Uv.Checked = (fns_conf.save_uv_311_path != "");
            cbSaveIncoming440Izvtub.Checked = (fns_conf.save_izvtub_440_path != "");
            smevCbBackupInArchKvitPath.Checked = (fns_conf.save_izvtub_smev_path != "");
            smevCbBackupInArchPath.Checked = (fns_conf.arch_in_backup_smev_path != "");
            smevCbBackupOutArchPath.Checked = (fns_conf.arch_out_backup_smev_path != "");
            smevCbFns6952BackupInArchPath.Checked = (fns_conf.get_smev_6952_arch_in_backup_path != "");
            smevCbFns6952BackupOutArchPath.Checked = (fns_conf.get_smev_6952_arch_out_backup_path != "");
            smevCbXsdCheckFns514.Checked = smev_311_conf.get_xsd_fns_514_check;
            smevCbXsdCheckSfr.Checked = smev_311_conf.get_xsd_sfr_check;
            smevCbFns311BackupInArchPath.Checked = (smev_311_conf.get_arch_in_backup_fns_path != "");
            smevCbFns311BackupOutArchPath.Checked = (smev_311_conf.get_arch_out_backup_fns_path != "");
            smevCbSfr311BackupInArchPath.Checked = (smev_311_conf.get_arch_in_backup_sfr_path != "");
            smevCbSfr311BackupOutArchPath.Checked = (smev_311_conf.get_arch_out_backup_sfr_path != "");

            // The same two getters serve several channels, chosen by the sorting selector:
            // FNS_OUT_440_SEL feeds the 440 controls, FNS_OUT_SMEV_SEL_403 the SMEV 403 ones, and
            // FNS_OUT_SMEV_6952_ONLY the 6952 ones.
            edtMax440ArchQuant.Value = fns_conf.get_max_arch_size_quant(EFns440OptOutEsSorting.FNS_OUT_440_SEL);
            edtMax311ArchQuant.Value = fns_conf.max_arch_size_311_quant;
            edtMax311ArchMb.Value = fns_conf.max_arch_size_311_mb;
            edtMax440ArchMb.Value = fns_conf.get_max_arch_size_440_out_mb(EFns440OptOutEsSorting.FNS_OUT_440_SEL);
            // As with every NumericUpDown assignment here, a stored value outside the control's
            // Minimum–Maximum range throws on assignment.
            edt440MaxFileCopyTry.Value = fns_conf.max_file_copy_try;
            smevMaxArchCount.Value = fns_conf.get_max_arch_size_quant(EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403);
            smevMaxArchMb.Value = fns_conf.get_max_arch_size_440_out_mb(EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403);
            smevFns311MaxArchCount.Value = smev_311_conf.get_max_arch_size_fns_quant;
            smevSfr311MaxArchCount.Value = smev_311_conf.get_max_arch_size_sfr_quant;
            smevFns311MaxArchMb.Value = smev_311_conf.get_max_arch_size_fns_mb;
            smevSfr311MaxArchMb.Value = smev_311_conf.get_max_arch_size_sfr_mb;
            cbCheckXSD402.Checked = fns_conf.xsd_out_440_402_check;
            smevFns6952MaxArchCount.Value = fns_conf.get_max_arch_size_quant(EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY);
            smevFns6952MaxArchMb.Value = fns_conf.get_max_arch_size_440_out_mb(EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY);
            smevCbXsdCheckFns6952.Checked = fns_conf.smev_6952_xsd_out_check;

            cb311CheckUvTuSign.Checked = fns_conf.check_in311_tu_kvit_sign;
            cbCheck440_401_out.Checked = fns_conf.xsd_out_440_401_check;
            cbCheck440_400_out.Checked = fns_conf.xsd_out_440_400_check;
            cbCheck440_300_out.Checked = fns_conf.xsd_out_440_300_check;
            cbCheck311_512_out.Checked = fns_conf.xsd_out_311_512_check;
            cbCheck311_513_out.Checked = fns_conf.xsd_out_311_513_check;
            cbCheck440_add_non_related_bvd.Checked = fns_conf.add_non_related_440_bvds;
            cbCheck440_add_non_related_bdd.Checked = fns_conf.add_non_related_440_bdds;
            cbUse440Arch8cnt.Checked = fns_conf.use_out_440_arch_8counter;
            Cb440311UseExternalTranPacking.Checked = fns_conf.cancel_external_arch;
            // The state helpers run only after every checkbox and combo selection has been
            // assigned, since each one reads those controls to decide what to enable or show.
            update311440_xsd_checks();
            update_smev_cba_checks();
            update_smev_check_out_faults();
            update_440p_daily_checks();
            update_cb_zip_through_states();

            // A new FnsDocPb1 is built from the config's pb_settings and replaces whatever object
            // the fns_pb_settings field held before.
            fns_pb_settings = new FnsDocPb1(fns_conf.pb_settings);
        }

        /// <summary>
        /// Each "check out faults" checkbox enables or disables only its own message-directory box;
        /// the text in a disabled box is kept.
        /// </summary>
        protected void update_smev_check_out_faults()
        {
            if (smevCbCheckOutFaults.Checked)
            {
                smevEdtCbaMsgOutDir.Enabled = true;
            }
            else
            {
                smevEdtCbaMsgOutDir.Enabled = false;
            }
            if (smev403CbCheckOutFaults.Checked)
            {
                smev403EdtCbaMsgOutDir.Enabled = true;
            }
            else
            {
                smev403EdtCbaMsgOutDir.Enabled = false;
            }
            if (smevCbFns311CheckOutFaults.Checked)
            {
                smevEdtFns311CbaOutMessages.Enabled = true;
            }
            else
            {
                smevEdtFns311CbaOutMessages.Enabled = false;
            }
            if (smevCbSfr311CheckOutFaults.Checked)
            {
                smevEdtSfr311CbaOutMessages.Enabled = true;
            }
            else
            {
                smevEdtSfr311CbaOutMessages.Enabled = false;
            }
            if (smevCbFns6952CheckOutFaults.Checked)
            {
                smevEdtFns6952CbaOutMessages.Enabled = true;
            }
            else
            {
                smevEdtFns6952CbaOutMessages.Enabled = false;
            }
        }

        /// <summary>
        /// The minimum counter box can be edited only while the daily counter checkbox is ticked.
        /// </summary>
        protected void update_440p_daily_checks()
        {
            if (cb440UseDailyCntr.Checked)
            {
                edt440MinCntrVal.Enabled = true;
            }
            else
            {
                edt440MinCntrVal.Enabled = false;
            }
        }

        /// <summary>
        /// The decision is made by comparing display strings. Each combo's selected text is
        /// compared with the string for its CBA mode, and if either the in mode or the out mode is
        /// CBA, the adapter parameters group is enabled and button8 is shown. This works because
        /// the combo items were produced by the same EFns440OptArchModeSMEVToStr conversion.
        /// </summary>
        protected void update_smev_cba_checks()
        {
            // With no selection (index -1), the text used is the empty string, so that combo alone
            // cannot switch the adapter controls on unless the converter returns an empty string.
            string in_arch_mode_str = smevCmbInArchMode.SelectedIndex > -1 ? smevCmbInArchMode.Items[smevCmbInArchMode.SelectedIndex].ToString() : "";
            string out_arch_mode_str = smevCmbOutArchMode.SelectedIndex > -1 ? smevCmbOutArchMode.Items[smevCmbOutArchMode.SelectedIndex].ToString() : "";
            if (FnsWorkFlow.EFns440OptArchModeSMEVToStr(EFns440OptArchModeSMEV.FNS_IN_ARCH_MODE_SMEV_CBA) == in_arch_mode_str ||
                FnsWorkFlow.EFns440OptArchModeSMEVToStr(EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_CBA) == out_arch_mode_str)
            {
                smevGbAdapterParams.Enabled = true;
                button8.Visible = true;
            }
            else
            {
                smevGbAdapterParams.Enabled = false;
                button8.Visible = false;
            }
        }
    }
}
