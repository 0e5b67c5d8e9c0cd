/*
 * Moves the settings of a multi-tab form between its controls and configuration objects, and saves
 * them when the form closes. The FormClosing handler builds one RCLocalDbConfig over db_conn and
 * handles one section at a time: a ctrls_to_* helper turns controls into a config object, and a
 * set_new_* call stores it. A section whose input fails validation shows an error, cancels the
 * close and returns. Reverse helpers such as reload_1459_config, load_nc_to_ctrls and
 * CalInfoToCtrls fill controls from config objects. Logger settings of a background service are
 * read and written as an XML file under the common application data folder, and the chosen printer
 * goes to TrGlobal.global_options, which is flushed to disk only when a step set the result flag.
 */
using Npgsql;
using lkcb_workflow;
using cb_workflow;
using cb_azv;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Security.AccessControl;
using System.Diagnostics.Eventing.Reader;
namespace ixvobex
{
    internal partial class CFormWerba : Form
    {
        /// <summary>
        /// Saves every settings section in a fixed order when the form closes. Each section is
        /// stored through ldb as soon as it passes its own check. When a later section fails and
        /// cancels the close, the sections before it have already been handed to ldb. A section
        /// only runs when TrGlobal's user data reports it available.
        /// </summary>
        private void CFormWerba_FormClosing(object sender, FormClosingEventArgs e)
        {
            string err = "";
            // With silent_close set, or with no database connection, the form closes without
            // saving anything and without any validation.
            if (silent_close) return;
            if (db_conn == null) return;
            RCLocalDbConfig ldb = new RCLocalDbConfig(db_conn);

            bool result = false;
            // The sfr2207 settings have no validation step, so they are always stored before any
            // check that could cancel the close.
            ldb.set_new_sfr2207_config(ctrls_to_sfr_2207_config());

            // VBK181
            RCVbk181Config vc;
            // On failure, err holds the message and vc is not stored. e.Cancel keeps the form open
            // so the user can correct the input.
            if (!ctrls_to_vbk181_config(out err, out vc))
            {
                base_utils.ShowErrorMessage(err, "Ошибка ввода настроек ВБК(181-И)");
                e.Cancel = true;
                return;
            }
            ldb.set_new_vbk181_config(vc);

            // The 311 and 440 sections share one set of controls, so a single conversion fills
            // both fc and sc. It runs when either flag is available.
            if (TrGlobal.get_user_data().is_311_avail() || TrGlobal.get_user_data().is_440_avail())
            {
                RCFnsConfig fc = null;
                RCSmev311Config sc = null;
                // This helper reports failure only through err, so the check below compares err
                // with an empty string instead of using a return value.
                ctrls_to_fns_config(out err, out fc, out sc);
                if (err != "")
                {
                    base_utils.ShowErrorMessage(err, "Ошибка ввода настроек 311-440-П (+ЕНС)");
                    e.Cancel = true;
                    return;
                }
                ldb.set_new_fns311440_config(fc);
                ldb.set_new_smev_311_config(sc);
            }
            if (TrGlobal.get_user_data().is_4512base_avail())
            {
                // err is reused from the earlier sections. It stays usable here because every
                // earlier path that leaves err non-empty has already returned.
                RCFns4512Config c3 = ctrls_to_fns4512_config(out err);
                if (err != "")
                {
                    base_utils.ShowErrorMessage(err, "Ошибка ввода настроек 4512-У");
                    e.Cancel = true;
                    return;
                }
                ldb.set_new_fns4512_config(c3);
            }
            if (TrGlobal.get_user_data().is_kyc_avail())
            {
                RCKycConfig c4 = ctrls_to_kyc_config();
                ldb.set_new_kyc_config(c4);
            }
            if (TrGlobal.get_user_data().is_5930_avail())
            {
                RC5930Config c5;
                try
                {
                    // ctrls_to_5930_config parses the send time limit with Substring and
                    // int.Parse. A short text throws ArgumentOutOfRangeException, non-digits throw
                    // FormatException, and a huge number throws OverflowException. Each of these
                    // is turned into one message about the HH:MM format.
                    c5 = ctrls_to_5930_config();
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentOutOfRangeException || ex is OverflowException)
                {
                    base_utils.ShowErrorMessage("Время ограничения отправки должно быть указано в формате ЧЧ:ММ", "Ошибка ввода настроек 5930-У");
                    e.Cancel = true;
                    return;
                }
                ldb.set_new_5930_config(c5);
            }
            if (TrGlobal.get_user_data().is_azv_avail())
            {
                string err2 = "";
                // The AZV conversion always returns an object, even when err2 is set. The caller
                // must check err2 before storing it.
                RCAzvConfig c6 = ctrls_to_azv_config(out err2);
                if (err2 != "")
                {
                    base_utils.ShowErrorMessage(err2, "Ошибка ввода настроек АЗВ (ZBR)");
                    e.Cancel = true;
                    return;
                }
                ldb.set_new_azv_config(c6);
            }
            if (TrGlobal.get_user_data().is_4936_avail())
            {
                // The 4936 and KYC conversions have no error output, so their results are stored
                // unconditionally.
                RC4936Config c4936 = ctrls_to_4936_config();
                ldb.set_new_4936_config(c4936);
            }
            if (TrGlobal.get_user_data().is_1459_avail())
            {
                RCFts1459Config conf1459 = ctrls_to_fts1459_config(out err);
                if (err != "")
                {
                    base_utils.ShowErrorMessage(err, "Ошибка ввода настроек 1459 п.");
                    e.Cancel = true;
                    return;
                }
                ldb.set_new_fts1459_config(conf1459);
            }

            // SMTP заметки
            if (!update_smpt_noter_params())
            {
                e.Cancel = true;
            }
            else
            {
                ldb.set_new_smtp_noter_config(nc);
                // When SMTP notes are switched on, fdata checks the configured notifications for
                // consistency. A failed check keeps the form open and shows the text it returned.
                if (nc.noter_on)
                {
                    string ss = "";
                    bool bnot = fdata.logical_notifyes_check(out ss);
                    if (!bnot)
                    {
                        e.Cancel = true;
                        result = false;
                        base_utils.ShowInfoWarnMessage(ss, "");
                    }
                }
                // When notes are off, the handler counts active notifications of three types and
                // warns that they will not be sent. ntfl is overwritten by each call, and only the
                // summed counts are used. For example, counts of 1, 0 and 2 give allact = 3, which
                // triggers the message.
                if (!nc.noter_on && fdata != null)
                {
                    List<RCNotify> ntfl = null;
                    int allact = fdata.get_active_notificators(out ntfl, RCNotifyType.NOTIFY_TYPE_ERR_IES1) +
                    fdata.get_active_notificators(out ntfl, RCNotifyType.NOTIFY_TYPE_ERR_IES2) +
                    fdata.get_active_notificators(out ntfl, RCNotifyType.NOTIFY_TYPE_MPSO_BEFORE);
                    if (allact > 0)
                    {
                        base_utils.ShowInfoMessage("В системе настроены активные уведомления, но отправка по SMTP не активна. Уведомления не будут отправляться.", "");
                    }
                }
                result = true;
            }


            // принтеры
            RCPrinterConfig libpcfg = new RCPrinterConfig();
            // A printer is stored only when the combo has items and one is selected. An empty
            // printer list leaves the previous printer config untouched.
            if ((cmbCurrPrinters.Items.Count > 0) && (cmbCurrPrinters.SelectedIndex != -1))
            {
                libpcfg.curr_printer_name = cmbCurrPrinters.SelectedItem.ToString();
                TrGlobal.global_options.set_new_printer_config(libpcfg);
                result = true;
            }
            if (update_evt_row_limit_settings())
            {
                result = true;
            }
            // The global options file is written only if the SMTP step, the printer step or the
            // event row limit step set result. Otherwise nothing reaches disk through this call.
            if (result)
            {
                TrGlobal.global_options.flush_config_on_disk("");
            }
        }
        /// <summary>
        /// Rebuilds the P5 account flow list from the current mapping in the local database. It
        /// recreates the two columns each time, so the method can be called repeatedly without
        /// stacking columns.
        /// </summary>
        protected void reload_acc_flow_table()
        {
            List<RCP5AccMapItem> arr = new RCLocalDbConfig(db_conn).get_current_p5_acc_map_config().get_items();
            lvAccFlowMap.Columns.Clear();
            // The column count drives the loop below. Column 0 is 260 pixels wide and column 1 is
            // 350, and the names become col0 and col1.
            int num = 2;
            string[] ss = new string[num];
            ss[0] = "Отчетность"; ss[1] = "nodeId / Логин";
            ColumnHeader[] colls = new ColumnHeader[num];
            for (int i = 0; i < num; i++)
            {
                colls[i] = new ColumnHeader();
                colls[i].Text = ss[i];
                colls[i].TextAlign = HorizontalAlignment.Left;
                // П5
                if ((i == 0))
                    colls[i].Width = 260;
                // Узел ЭО
                if ((i == 1))
                    colls[i].Width = 350;
                colls[i].Name = "col" + i.ToString();
            }
            lvAccFlowMap.Columns.AddRange(colls);
            lvAccFlowMap.Items.Clear();
            // Each map item becomes one row: the flow text in the first column and the node text,
            // resolved through db_conn, as its sub-item.
            for (int i = 0; i < arr.Count; i++)
            {
                ListViewItem item = new ListViewItem(arr[i].get_full_text_flow_name());
                item.SubItems.Add(arr[i].get_full_text_node_name(db_conn));
                lvAccFlowMap.Items.Add(item);
            }
            // After the reload no row is selected, so the edit and delete buttons are disabled
            // until a selection handler turns them on again.
            btnP5AccFlowEdit.Enabled = false;
            btnP5DelAccFlowMap.Enabled = false;
            lvAccFlowMap.SelectedIndices.Clear();
        }
        /// <summary>
        /// Shows either the account flow group or a warning label, depending on whether the
        /// transfer module exists in the connected database. Without a connection nothing changes.
        /// </summary>
        protected void reload_p5_tr_settings()
        {
            if (db_conn == null) return;
            // The check with true decides which view is shown. The check with false is used only
            // to pick the more specific label text.
            bool b = RCP5UpdaterTr.is_rc_tran_module_exists(db_conn, true);
            if (b == false)
            {
                // The label text is replaced only for this specific database case. In any other
                // case it keeps the text it already has. tr_params is read only when it exists.
                if (RCP5UpdaterTr.is_rc_tran_module_exists(db_conn, false) && RCP5UpdaterTr.is_rc_db_absolete_besides_vpbr(db_conn))
                {
                    lbRcTranWrongDB.Text = "RCollector не поддерживает БД VPBRAgent, обновите RCollector.";
                }

                BtnSetNewActTime.Visible = false;
                lbRcTranWrongDB.Visible = true;
                gb_p5_acc_flows.Visible = false;
                return;
            }
            // The module exists, so the warning is hidden and the account flow table is filled
            // from the database.
            gb_p5_acc_flows.Visible = true;
            BtnSetNewActTime.Visible = true;
            lbRcTranWrongDB.Visible = false;
            reload_acc_flow_table();
        }
        protected bool save_p5_tran_to_db(out string err_msg)
        {
            err_msg = "";
            return true;
        }
        /// <summary>
        /// Fills the printer combo with installed printers and preselects the one saved in global
        /// options.
        /// </summary>
        protected void load_printer_page()
        {
            string pcf = TrGlobal.global_options.get_current_printer_config().curr_printer_name;
            cmbCurrPrinters.Items.Clear();
            try
            {
                for (int i = 0; i < PrinterSettings.InstalledPrinters.Count; i++)
                {
                    string curprinter = PrinterSettings.InstalledPrinters[i];
                    cmbCurrPrinters.Items.Add(curprinter);
                    // Items are added in the same order as InstalledPrinters after Clear, so index
                    // i of the printer list is also the combo index.
                    if (curprinter == pcf)
                        cmbCurrPrinters.SelectedIndex = i;
                }
                // When the saved name matches no installed printer, for example after the printer
                // was removed, the first printer in the list becomes the selection.
                if ((cmbCurrPrinters.Items.Count > 0) && (cmbCurrPrinters.SelectedIndex == (-1)))
                {
                    cmbCurrPrinters.SelectedIndex = 0; //активной является первая из доступных
                }
            }
            catch (SystemException E)
            {
                // Both catch blocks log the same error and empty the combo. With an empty combo,
                // the closing handler skips storing a printer.
                REvent ev = new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_USER, "Ошибка загрузки системных настроек принтеров:", E.Message);
                ev.log();
                cmbCurrPrinters.Items.Clear();
            }
            catch (Exception E)
            {
                REvent ev = new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_USER, "Ошибка загрузки системных настроек принтеров:", E.Message);
                ev.log();
                cmbCurrPrinters.Items.Clear();
            }
        }
        /// <summary>
        /// Returns the logger day depth and trace mode of the service from its XML config. It
        /// returns 0 with an empty err_str when the folder or the checked config file is missing,
        /// and 0 with a message when reading throws. Callers therefore cannot tell "not installed"
        /// from a real depth of 0 by the number alone.
        /// </summary>
        private int load_serv_log_day_depth(out string err_str, out bool is_trace_mode_on)
        {
            is_trace_mode_on = false;
            err_str = "";
            try
            {
                // The path is built from the common application data folder with a fixed subfolder
                // name. The same construction is repeated in both setters below.
                string pn = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                pn += "\\RCollector";
                if (!Directory.Exists(pn))
                    return 0;
                if (!File.Exists(pn + "\\rcoll_serv_conf.xml"))
                    return 0;
                // The logger config is loaded from rcoll_logger_conf.xml in that folder, while the
                // existence check above uses rcoll_serv_conf.xml.
                RLoggerConfig cfg = new RLoggerConfig("rcoll_logger_conf.xml", pn, false);
                is_trace_mode_on = cfg.get_trace_mode;
                return cfg.get_day_depth;
            }
            catch (Exception e)
            {
                err_str = "Ошибка чтения конфиг-файла лога: " + e.Message;
                return 0;
            }
        }
        /// <summary>
        /// Changes only the day depth: it loads the logger config, sets the value and exports it
        /// back to the same file name. Errors are returned in err_str, not thrown.
        /// </summary>
        private void set_new_serv_log_day_depth(int new_day_depth, out string err_str)
        {
            err_str = "";
            try
            {
                string pn = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                pn += "\\RCollector";
                // A missing folder or file is thrown as an exception so it passes through the same
                // catch and gets the same save-error prefix as I/O failures.
                if (!Directory.Exists(pn))
                    throw new SystemException("Служба RCollector - не установлена на данном компьютере!");
                if (!File.Exists(pn + "\\rcoll_serv_conf.xml"))
                    throw new SystemException("Служба RCollector - не установлена на данном компьютере!");
                RLoggerConfig cfg = new RLoggerConfig("rcoll_logger_conf.xml", pn, false);
                cfg.set_day_depth(new_day_depth);
                cfg.export_to_file(pn + "\\rcoll_logger_conf.xml");
            }
            catch (Exception e)
            {
                err_str = "Ошибка сохранения конфиг-файла лога: " + e.Message;
            }
            return;
        }
        /// <summary>
        /// Works like set_new_serv_log_day_depth but changes the trace mode flag instead of the day
        /// depth.
        /// </summary>
        private void set_new_serv_log_trace_mode(bool trace_mode, out string err_str)
        {
            err_str = "";
            try
            {
                string pn = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                pn += "\\RCollector";
                if (!Directory.Exists(pn))
                    throw new SystemException("Служба RCollector - не установлена на данном компьютере!");
                if (!File.Exists(pn + "\\rcoll_serv_conf.xml"))
                    throw new SystemException("Служба RCollector - не установлена на данном компьютере!");
                RLoggerConfig cfg = new RLoggerConfig("rcoll_logger_conf.xml", pn, false);
                cfg.set_trace_mode(trace_mode);
                cfg.export_to_file(pn + "\\rcoll_logger_conf.xml");
            }
            catch (Exception e)
            {
                err_str = "Ошибка сохранения конфиг-файла лога: " + e.Message;
            }
            return;
        }
        /// <summary>
        /// A null frc shows an empty recovery directory instead of throwing.
        /// </summary>
        protected void load_frc_to_ctrls()
        {
            if (frc != null)
                edtRecoveryDir.Text = frc.recovery_dir;
            else
                edtRecoveryDir.Text = "";
        }
        /// <summary>
        /// Copies nc into the SMTP controls. The port is shown as text, and
        /// update_smpt_noter_params parses it back.
        /// </summary>
        protected void load_nc_to_ctrls()
        {
            cbUseNotes.Checked = nc.noter_on;
            edt_noter_smtp_host.Text = nc.smtp_host;
            edt_noter_smtp_port.Text = nc.smtp_port.ToString();
            edt_noter_user_name_login.Text = nc.user_name_login;
            edt_noter_user_pwd.Text = nc.user_name_pwd;
            edt_noter_user_from.Text = nc.user_from;
            edt_noter_user_to.Text = nc.user_to;
            cb_noter_ssl_on.Checked = nc.enable_ssl;
        }
        /// <summary>
        /// Copies the SMTP controls into nc and returns false after showing an error when the input
        /// is incomplete or the port is not a number. When the checkbox is cleared, only noter_on
        /// changes, and the other nc fields keep their previous values.
        /// </summary>
        protected bool update_smpt_noter_params()
        {
            if (cbUseNotes.Checked)
            {
                // Host, port, sender and recipient are required. Login and password may stay
                // empty. Whitespace-only text counts as empty.
                if ((edt_noter_smtp_host.Text.Trim() == "") || (edt_noter_smtp_port.Text.Trim() == "") ||
                (edt_noter_user_from.Text.Trim() == "") || (edt_noter_user_to.Text.Trim() == ""))
                {
                    base_utils.ShowErrorMessage("Все поля ввода должны быть заполнены!", "");
                    return false;
                }
                nc.noter_on = cbUseNotes.Checked;
                nc.smtp_host = edt_noter_smtp_host.Text;
                // TryParse writes straight into nc.smtp_port. On failure, for example "25a", the
                // port becomes 0 while noter_on and smtp_host have already been updated.
                if (!int.TryParse(edt_noter_smtp_port.Text, out nc.smtp_port))
                {
                    base_utils.ShowErrorMessage("Неправильно указан порт!", "");
                    return false;
                }
                nc.enable_ssl = cb_noter_ssl_on.Checked;
                nc.user_from = edt_noter_user_from.Text;
                nc.user_to = edt_noter_user_to.Text;
                nc.user_name_login = edt_noter_user_name_login.Text;
                nc.user_name_pwd = edt_noter_user_pwd.Text;
            }
            else
            {
                nc.noter_on = false;
            }
            return true;
        }
        /// <summary>
        /// Builds a calendar info object from the periodicity controls. All three combos must have
        /// a selected item, because SelectedItem is dereferenced without a check.
        /// </summary>
        protected RCFormTagCalendarInfo CtrlsToCalInfo()
        {
            RCFormTagCalendarInfo cal_info = new RCFormTagCalendarInfo();
            cal_info.set_f_circle(RCFormTagCalendarInfo.StrToEnFormCircle(cmbPeriodicType.SelectedItem.ToString()));
            cal_info.set_otch_days(checks_to_days());
            cal_info.set_margin_days((short)udMarginDays.Value);
            cal_info.set_margin_period_type(RCFormTagCalendarInfo.StrToEnFormMarginPeriodTp(cmbMarginPeriodType.SelectedItem.ToString()));
            cal_info.set_count_days_type(RCFormTagCalendarInfo.StrToEnFormMarginCountDaysTp(cmbDaysType.SelectedItem.ToString()));
            // If neither radio button is checked, the margin impact flag is left at whatever the
            // new object starts with.
            if (rbMarginBefore.Checked == true) cal_info.set_margin_impact_flag(false);
            if (rbMarginImpact.Checked == true) cal_info.set_margin_impact_flag(true);
            cal_info.set_NY_dates(edtJanMarginDays.Text);
            return cal_info;
        }
        /// <summary>
        /// Fills the calendar controls from cal_info. The periodic type is applied first, before
        /// the days and margins are set.
        /// </summary>
        protected void CalInfoToCtrls(RCFormTagCalendarInfo cal_info)
        {
            UpdateCtrlsWhilePeriodicType(cal_info.get_f_circle());
            udMarginDays.Value = (decimal)cal_info.get_margin_days();
            int[] arr = cal_info.get_otch_days();
            days_to_checks(arr);
            if (cal_info.get_margin_impact_flag())
            {
                rbMarginImpact.Checked = true;
                rbMarginBefore.Checked = false;
            }
            else
            {
                rbMarginImpact.Checked = false;
                rbMarginBefore.Checked = true;
            }
            string tp1 = RCFormTagCalendarInfo.EnFormMarginCountDaysTpToStr(cal_info.get_count_days_type());
            string tp2 = RCFormTagCalendarInfo.EnFormMarginPeriodTpToStr(cal_info.get_margin_period_type());

            edtJanMarginDays.Text = cal_info.get_NY_dates();

            // The combo items are matched against the enum text. If no item matches, index 0 is
            // selected, so the combo never stays without a selection.
            bool bfind = false;
            for (int i = 0; i < cmbDaysType.Items.Count; i++)
            {
                if (cmbDaysType.Items[i].ToString() == tp1)
                {
                    bfind = true; cmbDaysType.SelectedIndex = i; break;
                }
            }
            if (!bfind) cmbDaysType.SelectedIndex = 0;
            bfind = false;
            for (int i = 0; i < cmbMarginPeriodType.Items.Count; i++)
            {
                if (cmbMarginPeriodType.Items[i].ToString() == tp2)
                {
                    bfind = true; cmbMarginPeriodType.SelectedIndex = i; break;
                }
            }
            if (!bfind) cmbMarginPeriodType.SelectedIndex = 0;
        }
        /// <summary>
        /// Converts the day checkboxes into an ascending list of day numbers 1 to 30, with cbd_m1
        /// added last as -1. For example, cbd05 and cbd_m1 checked give {5, -1}, and no checked
        /// boxes give an empty array.
        /// </summary>
        protected int[] checks_to_days()
        {
            List<int> lst = new List<int>();
            if (cbd01.Checked) lst.Add(1);
            if (cbd02.Checked) lst.Add(2);
            if (cbd03.Checked) lst.Add(3);
            if (cbd04.Checked) lst.Add(4);
            if (cbd05.Checked) lst.Add(5);
            if (cbd06.Checked) lst.Add(6);
            if (cbd07.Checked) lst.Add(7);
            if (cbd08.Checked) lst.Add(8);
            if (cbd09.Checked) lst.Add(9);
            if (cbd10.Checked) lst.Add(10);
            if (cbd11.Checked) lst.Add(11);
            if (cbd12.Checked) lst.Add(12);
            if (cbd13.Checked) lst.Add(13);
            if (cbd14.Checked) lst.Add(14);
            if (cbd15.Checked) lst.Add(15);
            if (cbd16.Checked) lst.Add(16);
            if (cbd17.Checked) lst.Add(17);
            if (cbd18.Checked) lst.Add(18);
            if (cbd19.Checked) lst.Add(19);
            if (cbd20.Checked) lst.Add(20);
            if (cbd21.Checked) lst.Add(21);
            if (cbd22.Checked) lst.Add(22);
            if (cbd23.Checked) lst.Add(23);
            if (cbd24.Checked) lst.Add(24);
            if (cbd25.Checked) lst.Add(25);
            if (cbd26.Checked) lst.Add(26);
            if (cbd27.Checked) lst.Add(27);
            if (cbd28.Checked) lst.Add(28);
            if (cbd29.Checked) lst.Add(29);
            if (cbd30.Checked) lst.Add(30);
            if (cbd_m1.Checked) lst.Add(-1);
            if (lst.Count == 0) return new int[0];
            else return lst.ToArray();
        }
        /// <summary>
        /// Reverse of checks_to_days: it clears all boxes, then checks one for each matching value.
        /// Values other than 1 to 30 and -1 are ignored, duplicates are harmless, and a null array
        /// throws at days.Length.
        /// </summary>
        protected void days_to_checks(int[] days)
        {
            // cbd_program_change stays true for every Checked assignment in this method and is
            // reset only at the end. An exception inside the loop would leave it true.
            cbd_program_change = true;
            cbd01.Checked = false;
            cbd02.Checked = false;
            cbd03.Checked = false;
            cbd04.Checked = false;
            cbd05.Checked = false;
            cbd06.Checked = false;
            cbd07.Checked = false;
            cbd08.Checked = false;
            cbd09.Checked = false;
            cbd10.Checked = false;
            cbd11.Checked = false;
            cbd12.Checked = false;
            cbd13.Checked = false;
            cbd14.Checked = false;
            cbd15.Checked = false;
            cbd16.Checked = false;
            cbd17.Checked = false;
            cbd18.Checked = false;
            cbd19.Checked = false;
            cbd20.Checked = false;
            cbd21.Checked = false;
            cbd22.Checked = false;
            cbd23.Checked = false;
            cbd24.Checked = false;
            cbd25.Checked = false;
            cbd26.Checked = false;
            cbd27.Checked = false;
            cbd28.Checked = false;
            cbd29.Checked = false;
            cbd30.Checked = false;
            cbd_m1.Checked = false;
            for (int i = 0; i < days.Length; i++)
            {
                if (days[i] == 1) cbd01.Checked = true;
                if (days[i] == 2) cbd02.Checked = true;
                if (days[i] == 3) cbd03.Checked = true;
                if (days[i] == 4) cbd04.Checked = true;
                if (days[i] == 5) cbd05.Checked = true;
                if (days[i] == 6) cbd06.Checked = true;
                if (days[i] == 7) cbd07.Checked = true;
                if (days[i] == 8) cbd08.Checked = true;
                if (days[i] == 9) cbd09.Checked = true;
                if (days[i] == 10) cbd10.Checked = true;
                if (days[i] == 11) cbd11.Checked = true;
                if (days[i] == 12) cbd12.Checked = true;
                if (days[i] == 13) cbd13.Checked = true;
                if (days[i] == 14) cbd14.Checked = true;
                if (days[i] == 15) cbd15.Checked = true;
                if (days[i] == 16) cbd16.Checked = true;
                if (days[i] == 17) cbd17.Checked = true;
                if (days[i] == 18) cbd18.Checked = true;
                if (days[i] == 19) cbd19.Checked = true;
                if (days[i] == 20) cbd20.Checked = true;
                if (days[i] == 21) cbd21.Checked = true;
                if (days[i] == 22) cbd22.Checked = true;
                if (days[i] == 23) cbd23.Checked = true;
                if (days[i] == 24) cbd24.Checked = true;
                if (days[i] == 25) cbd25.Checked = true;
                if (days[i] == 26) cbd26.Checked = true;
                if (days[i] == 27) cbd27.Checked = true;
                if (days[i] == 28) cbd28.Checked = true;
                if (days[i] == 29) cbd29.Checked = true;
                if (days[i] == 30) cbd30.Checked = true;
                if (days[i] == -1) cbd_m1.Checked = true;
            }
            cbd_program_change = false;
        }
        /// <summary>
        /// Reads the sender settings from the controls and validates them with check. On failure it
        /// shows the message and returns null, so callers must handle a null result.
        /// </summary>
        private RCPifSenderConfig get_pif_s_config_from_ctrls()
        {
            RCPifSenderConfig l = new RCPifSenderConfig();
            l.sender_active = cbPifActive.Checked;
            l.active_day_time = (int)pifActiveDays.Value;
            l.user_name_login = edtPifLogin.Text;
            l.user_name_pwd = edtPifPwd.Text;
            l.rest_url = edtPifRestUrl.Text;
            l.soap_url = edtPifSoapUrl.Text;
            string err_msg;
            if (l.check(out err_msg) == false)
            {
                base_utils.ShowErrorMessage(err_msg, "");
                return null;
            }
            return l;
        }
        /// <summary>
        /// Copies a sender config into the controls. The active day value goes through a decimal
        /// cast because the numeric control uses decimal.
        /// </summary>
        protected void reload_pif_sender_conf(RCPifSenderConfig psc)
        {
	        cbPifActive.Checked = psc.sender_active;
	        pifActiveDays.Value = (decimal)psc.active_day_time;
	        edtPifLogin.Text = psc.user_name_login;
	        edtPifPwd.Text = psc.user_name_pwd;
	        edtPifRestUrl.Text = psc.rest_url;
            edtPifSoapUrl.Text = psc.soap_url;
        }
        /// <summary>
        /// Fills the 1459 controls. Each "use backup" checkbox is checked exactly when its
        /// directory string is non-empty, so an empty path means "backup off".
        /// </summary>
        protected void reload_1459_config(RCFts1459Config fts_conf)
        {
            cb1459UseBackupInArch.Checked = (fts_conf.get_dir_backup_in_arch() != "");
            cb1459UseBackupInDts.Checked = (fts_conf.get_dir_backup_in_dts() != "");
            cb1459UseBackupOutArchSend.Checked = (fts_conf.get_dir_backup_out_arch_send() != "");
            cb1459UseDirBackupInKvits.Checked = (fts_conf.get_dir_backup_in_kvits() != "");
            cb1459UseDirBackupOutArchs.Checked = (fts_conf.get_dir_backup_out_arch() != "");
            cb1459UseDirBackupOutKvits.Checked = (fts_conf.get_dir_backup_out_kvits() != "");
            cb1459UseBackupInArchSF.Checked = (fts_conf.get_dir_backup_in_arch_sf() != "");
            cb1459UseBackupInDtsSF.Checked = (fts_conf.get_dir_backup_in_sf() != "");
            cb1459UseBackupOutArchSendSF.Checked = (fts_conf.get_dir_backup_out_arch_send_sf() != "");
            cb1459UseDirBackupInKvitsSF.Checked = (fts_conf.get_dir_backup_in_kvits_sf() != "");
            cb1459UseDirBackupOutArchsSF.Checked = (fts_conf.get_dir_backup_out_arch_sf() != "");
            cb1459UseDirBackupOutKvitsSF.Checked = (fts_conf.get_dir_backup_out_kvits_sf() != "");
            edt1459DirBackupInDTS.Text = fts_conf.get_dir_backup_in_dts();
            edt1459DirBackupInArch.Text = fts_conf.get_dir_backup_in_arch();
            edt1459DirBackupOutKvits.Text = fts_conf.get_dir_backup_out_kvits();
            edt1459DirBackupInKvits.Text = fts_conf.get_dir_backup_in_kvits();
            edt1459DirBackupOutArchs.Text = fts_conf.get_dir_backup_out_arch();
            edt1459DirBackupOutArchSend.Text = fts_conf.get_dir_backup_out_arch_send();
            edt1459DirBackupInSF.Text = fts_conf.get_dir_backup_in_sf();
            edt1459DirBackupInArchSF.Text = fts_conf.get_dir_backup_in_arch_sf();
            edt1459DirBackupOutKvitsSF.Text = fts_conf.get_dir_backup_out_kvits_sf();
            edt1459DirBackupInKvitsSF.Text = fts_conf.get_dir_backup_in_kvits_sf();
            edt1459DirBackupOutArchsSF.Text = fts_conf.get_dir_backup_out_arch_sf();
            edt1459DirBackupOutArchSendSF.Text = fts_conf.get_dir_backup_out_arch_send_sf();
            cb1459CheckInEsSpaces.Checked = fts_conf.check_in_es_spaces;
            cb1459AutoGenIncPrevWorkDay.Checked = fts_conf.autogen_last_prev_work_day;
            edt1459AutogenUploadTriggerFileDT.Text = fts_conf.auto_upload_trigger_file_mask_dt;
            edt1459AutogenUploadTriggerFileSF.Text = fts_conf.auto_upload_trigger_file_mask_sf;
            cb1459NoCheckDtOutDir.Checked = fts_conf.check_out_dt_dir;
            cb1459NoKoFlag.Checked = fts_conf.dir_backup_out_arch_no_ko_flag;
            cb1459NoKoFlagSF.Checked = fts_conf.dir_backup_out_arch_no_ko_flag_sf;
            cb1459CheckInFtsArchSign.Checked = fts_conf.check_in_fts_arch_signature_sign;
            cb1459CheckInEsUkep.Checked = fts_conf.check_in_fts_es_ukep_sign;
            // The daily autogen checkbox depends only on the hour. An hour of 0 reads as switched
            // off, even if the minutes are non-zero.
            if (fts_conf.autogen_curr_day_hh == 0)
            {
                cb1459autogen_daily_time.Checked = false;
            }
            else
            {
                cb1459autogen_daily_time.Checked = true;
            }
            // Both parts are padded to two digits. For example, hour 7 and minute 5 give "07:05",
            // the same HH:MM layout that the time fields expect.
            tb1459AutogenTime.Text = fts_conf.autogen_curr_day_hh.ToString("D2") + ":" + fts_conf.autogen_curr_day_mm.ToString("D2");
            // Called after both the checkbox and the time text are set, so it sees their final
            // values.
            update_1459_autogen_check_change();

        }
        /// <summary>
        /// Builds the 5930 config from the controls. A backup directory is set only when its
        /// checkbox is ticked. Otherwise the field keeps the default of the new object.
        /// </summary>
        protected RC5930Config ctrls_to_5930_config()
        {
            RC5930Config c5 = new RC5930Config();

            if (cb5930BackupInMsg.Checked)
            {
                c5.set_dir_in_msg_backup(edt5930InMsgBackup.Text);
            }

            if (cb5930BackupInMsgInitial.Checked)
            {
                c5.set_dir_in_msg_initial_backup(edt5930InMsgInitialBackup.Text);
            }

            if (cb5930BackupOutMsg.Checked)
            {
                c5.set_dir_out_msg_backup(edt5930OutMsgBackup.Text);
            }

            if (cb5930KvitFileBackup.Checked)
            {
                c5.set_dir_kvit_files_backup(edt5930KvitFileBackup.Text);
            }
            c5.create_envelope_zip_for_send = cb5930EnvelopeZipSend.Checked;
            c5.sign_envelope = cb5930SignEvelope.Checked;
            c5.check_uniq_header_params_send = cb5930CheckDubleReqs.Checked;
            c5.deny_send_ed_date_mismatch = cb5930DenySendEdDateMismatch.Checked;
            c5.xsd_check = cb5930checkXSD.Checked;

            // The hour is read from characters 0 and 1 and the minutes from characters 3 and 4.
            // For example, "09:30" gives 9 and 30. The character in between is not inspected.
            // Parse failures propagate to the caller, which catches them.
            c5.max_send_hh = int.Parse(this.edt5930SendTimeLimit.Text.Substring(0, 2));
            c5.max_send_min = int.Parse(this.edt5930SendTimeLimit.Text.Substring(3, 2));

            return c5;
        }
        /// <summary>
        /// Builds the AZV config and reports a validation problem through err_msg while still
        /// returning the object.
        /// </summary>
        protected RCAzvConfig ctrls_to_azv_config(out string err_msg)
        {
            err_msg = "";
            RCAzvConfig c = new RCAzvConfig();
            if (cbEdtAzvBackupInKvit.Checked)
            {
                c.set_dir_in_kvit_backup(edtAzvBackupInKvit.Text);
            }

            if (cbEdtAzvBackupInMsg.Checked)
            {
                c.set_dir_in_msg_backup(edtAzvBackupInMsg.Text);
            }

            if (cbEdtAzvBackupOutMsg.Checked)
            {
                c.set_dir_out_msg_backup(edtAzvBackupOutMsg.Text);
            }

            if (cbEdtAzvBackupOutKvitFiles.Checked)
            {
                c.set_dir_kvit_files_backup(edtAzvBackupOutKvitFiles.Text);
            }
            
            // The checkbox is phrased as a prohibition, so its value is inverted: ticked means
            // free attachments are not allowed.
            c.allow_attach_free_bvd = !cbAzvNotAllowFreeBVS.Checked;
            c.check_pb1_out_first = this.cbAzvCheckPb1First.Checked;

            c.save_kvit_iesr2 = this.cbAzvSaveIesR.Checked;
            c.save_kvit_zkz = this.cbAzvSaveZkz.Checked;


            // At least one of the two receipt save flags must be on. With both cleared, err_msg is
            // set and the closing handler cancels the close.
            if (!c.save_kvit_iesr2 && !c.save_kvit_zkz)
            {
                err_msg = "Необходимо выставить хотя бы один флаг сохранения - IESr2Protocol или ZKZ_...";
            }
            return c;
        }
        /// <summary>
        /// Builds the 4936 config. Unlike the 5930 and AZV helpers, it writes an empty string
        /// explicitly for each unticked backup, so a cleared box always clears the stored
        /// directory.
        /// </summary>
        protected RC4936Config ctrls_to_4936_config()
        {
            RC4936Config c4936 = new RC4936Config();

            if (this.cb4936UseBackupErrors.Checked)
            {
                c4936.set_dir_backup_error_xml(edt4936BackupOutErrors.Text);
            }
            else
            {
                c4936.set_dir_backup_error_xml("");
            }

            if (this.cb4936UseBackupXml.Checked)
            {
                c4936.set_dir_backup_out_xml(edt4936DirBackupOutXml.Text);
            }
            else
            {
                c4936.set_dir_backup_out_xml("");
            }

            if (this.cb4936UseOutZipDir.Checked)
            {
                c4936.set_dir_backup_out_zip(edt4936DirBackupOutZip.Text);
            }
            else
            {
                c4936.set_dir_backup_out_zip("");
            }

            // The signature and encryption flags are copied regardless of whether the matching
            // backup directories are enabled.
            c4936.xml_out_incl_sig = this.cb4936BackupXmlSign.Checked;
            c4936.zip_out_incl_enc = this.cb4936BackupEncZip.Checked;
            return c4936;
        }
        /// <summary>
        /// Builds the KYC config. The zip encryption and signature flags are copied only when the
        /// matching zip backup is enabled. Otherwise they keep the defaults of the new object.
        /// </summary>
        protected RCKycConfig ctrls_to_kyc_config()
        {
            RCKycConfig kc = new RCKycConfig();
            if (cbKycUseBackupInZip.Checked)
            {
                kc.zip_in_incl_enc = cbKycZipInInclEnc.Checked;
                kc.zip_in_incl_sig = cbKycZipInSaveSig.Checked;
                kc.set_dir_zip_in_backup(edtKycDirBackupInZip.Text);
            }
            // The uniqueness flag is always written, independent of any backup setting.
            if (cbKycCheckOutUnique.Checked)
            {
                kc.check_out_es_uniqueness = true;
            }
            else
            {
                kc.check_out_es_uniqueness = false;
            }
            if (cbKycUseDirBackupOutZip.Checked)
            {
                kc.zip_out_incl_enc = cbKycZipOutInclEnc.Checked;
                kc.zip_out_incl_sig = cbKycZipOutSaveSig.Checked;
                kc.set_dir_zip_out_backup(edtKycDirBackupOutZip.Text);
            }
            if (cbKycUseDirBackupIn.Checked)
            {
                kc.set_dir_kyc_in_backup(edtKycDirBackupIn.Text);
            }
            if (cbKycUseDirBackupOut.Checked)
            {
                kc.set_dir_kyc_out_backup(edtKycDirBackupOut.Text);
            }
            if (cbKycSaveKvitFiles.Checked)
            {
                kc.set_dir_kvit_files_backup(edtKycDirBackupOutKvitFiles.Text);
            }
            return kc;
        }
        /// <summary>
        /// Fills the nine VBK(181) text fields from the config. The reverse conversion with
        /// validation is ctrls_to_vbk181_config, used when the form closes.
        /// </summary>
        protected void reload_vbk181_config(RCVbk181Config vbk_config)
        {
            edtVbk181KoName.Text = vbk_config.GetKoName();
            edtVbk181KoBik.Text = vbk_config.GetKoBik();
            edtVbk181RukDolz.Text = vbk_config.rukDolgn();
            edtVbk181RukFio.Text = vbk_config.rukFio();
            edtVbk181IspDolz.Text = vbk_config.ispDolgn();
            edtVbk181IspFio.Text = vbk_config.ispFio();
            edtVbk181IspPhone.Text = vbk_config.ispPhone();
            edtVbk181BuhDolz.Text = vbk_config.buhgDolgn();
            edtVbk181BuhFio.Text = vbk_config.buhgFio();
        }
    }
}
