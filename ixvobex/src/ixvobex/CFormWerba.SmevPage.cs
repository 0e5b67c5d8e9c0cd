/*
 * Event handlers for the SMEV settings pages of the main form and a few neighbouring settings
 * pages. Tree selections switch to the matching tab page, and check boxes forward to shared
 * update_* methods that recompute dependent controls. Buttons either open modal sub-forms or queue
 * emulation test requests: each asks the user first, wraps a specific RCUserReqParamsBase subclass
 * in an RCUserReq and stores it through save_db on db_conn. Several handlers need db_conn and
 * return early while it is null. The CbaIn toggle buttons share one pattern that grows an edit box
 * to multiline at 42 pixels and shrinks it to 20 only when its text fits on one line.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace ixvobex
{
    internal partial class CFormWerba : Form
    {
        /// <summary>
        /// Picks a tab page from the selected node's Name. ENS, Fns311 and Sfr311 must match
        /// exactly, while 6952 and Sfr2207 are substring tests on both the node name and the tab
        /// name. The branches are checked in order, so the exact names are tried before any
        /// substring test. If the loop finds no matching page, the current tab stays selected.
        /// </summary>
        private void treeViewSmev_AfterSelect(object sender, TreeViewEventArgs e)
        {
            if (e.Node.Name == "ENS")
            {
                foreach (TabPage ctl in tabSmevConfPages.TabPages)
                {
                    if (ctl.Name == "tabPageSmevENS")
                    {
                        tabSmevConfPages.SelectedTab = ctl;
                        return;
                    }
                }
            }
            else
            if (e.Node.Name == "Fns311")
            {
                foreach (TabPage ctl in tabSmevConfPages.TabPages)
                {
                    if (ctl.Name == "tabPageSmevFns311")
                    {
                        tabSmevConfPages.SelectedTab = ctl;
                        return;
                    }
                }
            }
            else
            if (e.Node.Name == "Sfr311")
            {
                foreach (TabPage ctl in tabSmevConfPages.TabPages)
                {
                    if (ctl.Name == "tabPageSmevSFR311")
                    {
                        tabSmevConfPages.SelectedTab = ctl;
                        return;
                    }
                }
            }
            else
            if (e.Node.Name.Contains("6952"))
            {
                foreach (TabPage ctl in tabSmevConfPages.TabPages)
                {
                    if (ctl.Name.Contains("6952"))
                    {
                        tabSmevConfPages.SelectedTab = ctl;
                        return;
                    }
                }
            }
            else
            if (e.Node.Name.Contains("Sfr2207"))
            {
                foreach (TabPage ctl in tabSmevConfPages.TabPages)
                {
                    if (ctl.Name.Contains("Sfr2207"))
                    {
                        tabSmevConfPages.SelectedTab = ctl;
                        return;
                    }
                }
            }
            else
            {
                // Any other node, including folder or group nodes, falls back to the page named
                // tabPageNULL if it exists.
                foreach (TabPage ctl in tabSmevConfPages.TabPages)
                {
                    if (ctl.Name == "tabPageNULL")
                    {
                        tabSmevConfPages.SelectedTab = ctl;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// All CheckOutFaults boxes (Fns311, Sfr311, 403 and 6952) call the same update method, so
        /// the state is rebuilt from every box rather than from the sender alone.
        /// </summary>
        private void smevCbFns311CheckOutFaults_CheckedChanged(object sender, EventArgs e)
        {
            update_smev_check_out_faults();
        }

        private void smevCbSfr311CheckOutFaults_CheckedChanged(object sender, EventArgs e)
        {
            update_smev_check_out_faults();
        }

        /// <summary>
        /// The Fns, Sfr and Fns6952 ZipThrough boxes share update_cb_zip_through_states in the same
        /// way.
        /// </summary>
        private void cbSmevFnsZipThrough_CheckedChanged(object sender, EventArgs e)
        {
            update_cb_zip_through_states();
        }

        private void cbSmevSfrZipThrough_CheckedChanged(object sender, EventArgs e)
        {
            update_cb_zip_through_states();
        }

        /// <summary>
        /// Only forwards the change; the upload-next-day logic lives in update_cb_upload_params.
        /// </summary>
        private void cb4512_upload_next_day_CheckedChanged(object sender, EventArgs e)
        {
            update_cb_upload_params();
        }

        private void btnSmevFns311SendRequest_Click(object sender, EventArgs e)
        {
            // Nothing is created unless the user agrees. The handler only saves the request, and
            // per the message its forming is then followed in the event log rather than here.
            if (!base_utils.ShowUserQuestion("Будет сформирован эмуляционный запрос SVSCH86Request, вы согласны?" + Environment.NewLine +
                "после нажатия \"Да\" формирование отслеживается через журнал событий.", false))
                return;

            // The parameter object decides which emulation request is built; the string passed to
            // RCUserReq is its caption.
            RCUserReqParamsBase p_cop = new RCUserReqSmev311EtalonFns();
            RCUserReq r_cop = new RCUserReq("Формирование запроса для тестирования ФНС 311-П", p_cop);
            try
            {
                // If saving fails, only the exception message is shown as a warning and the
                // handler ends; nothing else is undone here.
                r_cop.save_db(db_conn);
            }
            catch (Exception ex)
            {
                base_utils.ShowInfoWarnMessage(ex.Message, "");
                return;
            }
        }

        private void button8_Click(object sender, EventArgs e)
        {

            if (!base_utils.ShowUserQuestion("Будет сформирован эмуляционный запрос Request(account-information-receiving/1.0.2), вы согласны?" + Environment.NewLine +
                "после нажатия \"Да\" формирование отслеживается через журнал событий.", false))
                return;

            // Same flow as the Fns311 button, but with RCUserReqSmev311EtalonSfr parameters and an
            // Sfr caption.
            RCUserReqParamsBase p_cop = new RCUserReqSmev311EtalonSfr();
            RCUserReq r_cop = new RCUserReq("Формирование запроса для тестирования СФР 311-П", p_cop);
            try
            {
                r_cop.save_db(db_conn);
            }
            catch (Exception ex)
            {
                base_utils.ShowInfoWarnMessage(ex.Message, "");
                return;
            }
        }

        private void smevBtnCbaInMulty_Click(object sender, EventArgs e)
        {
            // The first click only turns on multiline and sets height 42. A later click collapses
            // to height 20 only when the text, trimmed of CR, LF and spaces at both ends, has no
            // line break left. Example: "abc\r\n" trims to "abc" and collapses, while "a\r\nb"
            // stays expanded. The trim is used only for the test; Text itself is not changed.
            if (!smevEdtCbaIn.Multiline)
            {
                smevEdtCbaIn.Multiline = true;
                smevEdtCbaIn.Height = 42;
                return;
            }
            // Trimming first lets a trailing Enter not block collapsing.
            string trimmed = smevEdtCbaIn.Text.Trim(new char[] { '\r', '\n', ' ' });
            if (!trimmed.Contains('\r') && !trimmed.Contains('\n'))
            {
                smevEdtCbaIn.Multiline = false;
                smevEdtCbaIn.Height = 20;
            }
        }

        /// <summary>
        /// Same expand and collapse rule as smevBtnCbaInMulty_Click, applied to smevEdtFns311CbaIn.
        /// </summary>
        private void smevBtnFns311CbaInMulty_Click(object sender, EventArgs e)
        {
            if (!smevEdtFns311CbaIn.Multiline)
            {
                smevEdtFns311CbaIn.Multiline = true;
                smevEdtFns311CbaIn.Height = 42;
                return;
            }
            string trimmed = smevEdtFns311CbaIn.Text.Trim(new char[] { '\r', '\n', ' ' });
            if (!trimmed.Contains('\r') && !trimmed.Contains('\n'))
            {
                smevEdtFns311CbaIn.Multiline = false;
                smevEdtFns311CbaIn.Height = 20;
            }
        }

        /// <summary>
        /// Same expand and collapse rule, applied to smevEdtSfr311CbaIn.
        /// </summary>
        private void smevBtnSfr311CbaInMulty_Click(object sender, EventArgs e)
        {
            if (!smevEdtSfr311CbaIn.Multiline)
            {
                smevEdtSfr311CbaIn.Multiline = true;
                smevEdtSfr311CbaIn.Height = 42;
                return;
            }
            string trimmed = smevEdtSfr311CbaIn.Text.Trim(new char[] { '\r', '\n', ' ' });
            if (!trimmed.Contains('\r') && !trimmed.Contains('\n'))
            {
                smevEdtSfr311CbaIn.Multiline = false;
                smevEdtSfr311CbaIn.Height = 20;
            }
        }

        /// <summary>
        /// Same expand and collapse rule, applied to smev403EdtCbaIn.
        /// </summary>
        private void smevBtnEns403CbaInMulty_Click(object sender, EventArgs e)
        {
            if (!smev403EdtCbaIn.Multiline)
            {
                smev403EdtCbaIn.Multiline = true;
                smev403EdtCbaIn.Height = 42;
                return;
            }
            string trimmed = smev403EdtCbaIn.Text.Trim(new char[] { '\r', '\n', ' ' });
            if (!trimmed.Contains('\r') && !trimmed.Contains('\n'))
            {
                smev403EdtCbaIn.Multiline = false;
                smev403EdtCbaIn.Height = 20;
            }
        }

        /// <summary>
        /// The 403 faults box joins the shared check-out-faults update.
        /// </summary>
        private void smev403CbCheckOutFaults_CheckedChanged(object sender, EventArgs e)
        {
            update_smev_check_out_faults();
        }

        private void button8_Click_1(object sender, EventArgs e)
        {
            if (!base_utils.ShowUserQuestion("Будет сформирован эмуляционный запрос DOCVZBANKRequest" + Environment.NewLine +
                "urn://x-artefacts-fns-docvzbank/root/313-21/4.0.3 - вы согласны?" + Environment.NewLine +
                "после нажатия \"Да\" формирование отслеживается через журнал событий.", false))
                return;

            // The same confirm, build and save flow, here with RCUserReqSmev403Etalon parameters.
            RCUserReqParamsBase p_cop = new RCUserReqSmev403Etalon();
            RCUserReq r_cop = new RCUserReq("Формирование запроса для эмул.тест ЕНС 4.0.3", p_cop);
            try
            {
                r_cop.save_db(db_conn);
            }
            catch (Exception ex)
            {
                base_utils.ShowInfoWarnMessage(ex.Message, "");
                return;
            }
        }

        /// <summary>
        /// Same expand and collapse rule, applied to smevEdtFns6952CbaIn.
        /// </summary>
        private void smevBtnFns6952CbaInMulty_Click(object sender, EventArgs e)
        {
            if (!smevEdtFns6952CbaIn.Multiline)
            {
                smevEdtFns6952CbaIn.Multiline = true;
                smevEdtFns6952CbaIn.Height = 42;
                return;
            }
            string trimmed = smevEdtFns6952CbaIn.Text.Trim(new char[] { '\r', '\n', ' ' });
            if (!trimmed.Contains('\r') && !trimmed.Contains('\n'))
            {
                smevEdtFns6952CbaIn.Multiline = false;
                smevEdtFns6952CbaIn.Height = 20;
            }
        }

        private void cbSmevFns6952ZipThrough_CheckedChanged(object sender, EventArgs e)
        {
            update_cb_zip_through_states();
        }

        private void smevCbFns6952CheckOutFaults_CheckedChanged(object sender, EventArgs e)
        {
            update_smev_check_out_faults();
        }

        private void button9_Click(object sender, EventArgs e)
        {
            if (!base_utils.ShowUserQuestion("Будет сформирован эмуляционный запрос DOCVBNK440PRequest" + Environment.NewLine +
                "urn://x-artefacts-fns-docbnk440p/root/314-09/4.0.1 - вы согласны?" + Environment.NewLine +
                "после нажатия \"Да\" формирование отслеживается через журнал событий.", false))
                return;

            // button9 and button10 show the same question and caption and differ only in this
            // constructor flag (false here, true there), so the two saved requests differ only in
            // their parameter object.
            RCUserReqParamsBase p_cop = new RCUserReqSmev6952Etalon(false);
            RCUserReq r_cop = new RCUserReq("Формирование запроса для эмул.тест 6952", p_cop);
            try
            {
                r_cop.save_db(db_conn);
            }
            catch (Exception ex)
            {
                base_utils.ShowInfoWarnMessage(ex.Message, "");
                return;
            }
        }

        private void button10_Click(object sender, EventArgs e)
        {
            if (!base_utils.ShowUserQuestion("Будет сформирован эмуляционный запрос DOCVBNK440PRequest" + Environment.NewLine +
                "urn://x-artefacts-fns-docbnk440p/root/314-09/4.0.1 - вы согласны?" + Environment.NewLine +
                "после нажатия \"Да\" формирование отслеживается через журнал событий.", false))
                return;

            // Flag true, the counterpart of button9's false.
            RCUserReqParamsBase p_cop = new RCUserReqSmev6952Etalon(true);
            RCUserReq r_cop = new RCUserReq("Формирование запроса для эмул.тест 6952", p_cop);
            try
            {
                r_cop.save_db(db_conn);
            }
            catch (Exception ex)
            {
                base_utils.ShowInfoWarnMessage(ex.Message, "");
                return;
            }
        }

        /// <summary>
        /// Loads the current fns311440 config and the event-monitoring flag, edits both in a modal
        /// dialog, and writes both back only on OK. Cancel leaves the database untouched.
        /// </summary>
        private void btnExSmevSettings_Click(object sender, EventArgs e)
        {
            if (db_conn == null)
                return;

            RCFnsConfig cfg = new RCLocalDbConfig(db_conn).get_current_fns311440_config();
            bool showInScanEvents = RCLocalDbConfig.get_smev_req_disp_evt_monitoring_on(db_conn);
            // The scan period is read before the dialog opens, so it can be compared with the
            // value returned after OK.
            int old_period_sec = cfg.ex_sett_smev_in_scan_period_sec;
            CFromSmevExSettings frm = new CFromSmevExSettings(cfg, showInScanEvents);
            if (frm.ShowDialog() == DialogResult.OK)
            {
                new RCLocalDbConfig(db_conn).set_new_fns311440_config(frm.fns_config);
                RCLocalDbConfig.set_smev_req_disp_evt_monitoring_on(db_conn, frm.show_in_scan_events);
                // s_in_rules_state_seq is advanced only when the scan period changed; saving with
                // the same period leaves the sequence as it is.
                if (old_period_sec != frm.fns_config.ex_sett_smev_in_scan_period_sec)
                    db_conn.get_seq_and_incr("s_in_rules_state_seq", true);
            }
        }

        private void edt1459AutogenReportPathDT_TextChanged(object sender, EventArgs e)
        {

        }

        private void cbWeMoveFileInstedDelete_CheckedChanged(object sender, EventArgs e)
        {
            update_we_cb_move_file_inst_del();
        }

        /// <summary>
        /// Shows the move-path field exactly while "move instead of delete" is checked, and hides
        /// it otherwise.
        /// </summary>
        protected void update_we_cb_move_file_inst_del()
        {
            if (cbWeMoveFileInstedDelete.Checked)
                edtWeFileMovePath.Visible = true;
            else
                edtWeFileMovePath.Visible = false;
        }

        /// <summary>
        /// Opens the EpvvSvk form modally on the shared connection; its dialog result is not used.
        /// </summary>
        private void BtnEpvvSvk_Click(object sender, EventArgs e)
        {
            if (db_conn == null)
                return;

            CFormEpvvSvk frm = new CFormEpvvSvk(db_conn);
            frm.ShowDialog();
        }

        /// <summary>
        /// The inverse of the check box: the daily-time box and time field are hidden while the
        /// previous-work-day option is checked, and shown otherwise.
        /// </summary>
        private void update_1459_autogen_check_change()
        {
            if (cb1459AutoGenIncPrevWorkDay.Checked)
            {
                cb1459autogen_daily_time.Visible = false;
                tb1459AutogenTime.Visible = false;
            }
            else
            {
                cb1459autogen_daily_time.Visible = true;
                tb1459AutogenTime.Visible = true;
            }
        }

        private void cb1459AutoGenIncPrevWorkDay_CheckedChanged(object sender, EventArgs e)
        {
            update_1459_autogen_check_change();
        }

        private void smevEdtSfrErr_TextChanged(object sender, EventArgs e)
        {

        }

        private void cbSfr2207EnableSovSys_CheckedChanged(object sender, EventArgs e)
        {
            update_cb_sfr2207_sov_sys();
        }

        /// <summary>
        /// After confirmation, the page is refilled from a newly constructed RCSfr2207Config;
        /// nothing is written to the database by this handler.
        /// </summary>
        private void btnSfr2207LoadDefaults_Click(object sender, EventArgs e)
        {
            if (base_utils.ShowUserQuestion("Восстановить настройки по умолчанию для потока \"СФР п.2207\"?", false))
                reload_sfr_2207_config(new RCSfr2207Config());
        }

        /// <summary>
        /// Deletes incoming SFR 2207 requests by SMEV message ID. The trimmed key must be
        /// non-empty, and that check comes before the connection check, so empty input is reported
        /// even without a connection. The key is bound as :param01, and the number of rows actually
        /// deleted is shown, so 0 means no incoming row had that ID.
        /// </summary>
        private void btnSfr2207DelInReq_Click(object sender, EventArgs e)
        {
            string sKey = edtSfr2207DelReqMsgId.Text.Trim();
            if (sKey == "")
            {
                base_utils.ShowErrorMessage("Введите не пустое значение!", "");
                return;
            }
            if (db_conn == null)
                return;
            if (!base_utils.ShowUserQuestion("Согласны удалить запрос из БД с MessageID='" + sKey + "'?", false))
                return;
            // io_type is fixed at 1 here, so only rows of that type are affected, never rows of
            // other io_type values.
            long rows = db_conn.do_command_query_par("DELETE FROM s_sfr_2207 WHERE io_type =" + 1.ToString() +
                    " AND smev_msg_id=:param01", new string[] { sKey }, true, true);
            base_utils.ShowInfoMessage("Удалено строк из БД: " + rows, "");
        }

        /// <summary>
        /// Copies the four outgoing 4512 directories into the dialog and copies them back only on
        /// OK; Cancel keeps the previous values.
        /// </summary>
        private void btn4512ExAsvkbSettings_Click(object sender, EventArgs e)
        {
            CForm4512Asvkb frm = new CForm4512Asvkb();
            frm.dir_esvt_outgoing = es_outgoing_4512_esvt;
            frm.dir_ekvt_outgoing = es_outgoing_4512_ekvt;
            frm.dir_eskr_outgoing = es_outgoing_4512_eskr;
            frm.dir_ekkr_outgoing = es_outgoing_4512_ekkr;
            if (frm.ShowDialog() == DialogResult.OK)
            {
                es_outgoing_4512_esvt = frm.dir_esvt_outgoing;
                es_outgoing_4512_ekvt = frm.dir_ekvt_outgoing;
                es_outgoing_4512_eskr = frm.dir_eskr_outgoing;
                es_outgoing_4512_ekkr = frm.dir_ekkr_outgoing;
            }
        }

        /// <summary>
        /// Unlike the SMEV tree, pages are matched by caption Text rather than Name. Renaming a
        /// node or a tab caption alone breaks the link, and a node without a matching caption
        /// changes nothing.
        /// </summary>
        private void treeMainSettings_AfterSelect(object sender, TreeViewEventArgs e)
        {
            foreach (TabPage ctl in tabMainSettings.TabPages)
            {
                if (ctl.Text == e.Node.Text)
                {
                    tabMainSettings.SelectedTab = ctl;
                    return;
                }
            }
        }

        /// <summary>
        /// The notify tree is redrawn only when the Notes page becomes current and both fdata and
        /// db_conn are set.
        /// </summary>
        private void tabMainSettings_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (tabMainSettings.SelectedTab.Name == "tabPageNotes")
            {
                if (fdata != null && db_conn != null)
                    redraw_notify_tree();
            }
        }

        /// <summary>
        /// Shows the additional NBKI filter field only while its check box is checked.
        /// </summary>
        protected void update_nbki_add_filter_check()
        {
            if (cbNbkiUseAdditionalFilter.Checked)
                edtNbkiAdditionalFilter.Visible = true;
            else
                edtNbkiAdditionalFilter.Visible = false;
        }

        private void cbNbkiUseAdditionalFilter_CheckedChanged(object sender, EventArgs e)
        {
            update_nbki_add_filter_check();
        }

        /// <summary>
        /// Releases the form's component container when disposing is true, then lets the base Form
        /// release its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }
    }
}
