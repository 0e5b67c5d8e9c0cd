/*
 * Event handlers of the main settings form, split across a partial class, that act on the form's
 * shared state: the database connection db_conn, the data holder fdata, the gui_update_flag guard,
 * the selected notification and the notification tree. Checkbox handlers only re-sync which
 * dependent fields are enabled, and they skip that work while gui_update_flag is set. Button
 * handlers ask for confirmation or input through modal dialogs and then write the result in one of
 * several ways: through document factories (counters, lock flags), through direct SQL commands,
 * through the P5 account-to-flow map held in RCLocalDbConfig, or as RCUserReq requests saved for
 * the server to run. Notification handlers change the related-rule list of a notification, then
 * rebuild its tree node and either save the notification to the database or keep it only in
 * memory.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Collections;

namespace ixvobex
{
    partial class CFormWerba : Form
    {
        /// <summary>
        /// Replaces the contact in the selected row of the selected conference. The user picks a
        /// new contact, which takes the parent data of the current one through copy_from_parent and
        /// is then edited in CFormSContactEdit. It is saved in a single begin/end DB work block,
        /// and only a successful save reloads the whole view.
        /// </summary>
        private void заменитьАбонентаToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // -1 means that no conference is selected, so there is nothing to replace.
            if (curr_wconf_selected == -1)
                return;
            if (WContactsList.SelectedItems.Count == 0)
                return;
            // The fifth column (index 4) is read only when the row has at least five subitems.
            // Otherwise it counts as empty, and any non-empty value blocks the replacement with a
            // warning.
            string car_NUM = "";
            if (WContactsList.SelectedItems[0].SubItems.Count >= 5)
                car_NUM = WContactsList.SelectedItems[0].SubItems[4].Text;
            if (car_NUM != "")
            {
                base_utils.ShowInfoWarnMessage("В текущей версии не поддерживается.", "");
                return;
            }
            // The text of the first column is used as the contact name in get_scontact_by_name.
            string curr_from = WContactsList.SelectedItems[0].Text;
            RCSignaConf sconfc = fdata.get_sconf_by_id(curr_wconf_selected);
            if(sconfc != null)
            {
                RCSignaContact CurrContact = fdata.get_scontact_by_name(curr_from);
                CFormSelContact frmSelC = new CFormSelContact();
                frmSelC.custom_capt_text = "Выберите нового абонента, для замены существующего:";
                frmSelC.sconf = sconfc;
                if (frmSelC.ShowDialog() != DialogResult.OK)
                    return;
                if (frmSelC.c_selected == null)
                    return;
                // The copy is made before the edit dialog opens, so the user edits the new contact
                // with the inherited data already filled in.
                frmSelC.c_selected.copy_from_parent(CurrContact);
                CFormSContactEdit frm = new CFormSContactEdit();
                frm.w_contact = frmSelC.c_selected;
                // The database state is read before the modal edit dialog and is passed to
                // begin_db_work later. The save therefore starts from the state as it stood when
                // editing began, not when the dialog closed.
                ulong v_contacts_state_curr = fdata.get_last_db_state();
                if (sconfc == null)
                    return;
                frm.w_parent = sconfc;
                if (frm.ShowDialog() == DialogResult.Cancel)
                    return;
                // isop records only a RexBaseException thrown during the save. Other exception
                // types are not caught here, but the finally block still runs for them.
                bool isop = false;
                try
                {
                    fdata.begin_db_work(db_conn, v_contacts_state_curr);
                    fdata.save_scontact(frm.w_contact);
                    fdata.end_db_work();
                }
                catch (RexBaseException)
                {
                    isop = true;
                }
                finally
                {
                    // try_end_db_work runs on every path, including after end_db_work has already
                    // completed normally.
                    fdata.try_end_db_work();
                }
                // On failure the view is not reloaded; an error message is shown instead.
                if (!isop)
                {
                    reload_all_werba();
                    return;
                }
                base_utils.ShowErrorMessage("Ошибка сохранения в базу данных!");
            }
        }

        /// <summary>
        /// Clears the lock flag through the outgoing-document factory and then reports success. The
        /// user is not asked to confirm, and no result is checked.
        /// </summary>
        private void btn1459ClearLockedFlag_Click(object sender, EventArgs e)
        {
            Doc1459DbFactory dbf = new Doc1459DbFactory(db_conn, EDocIOType.DOC_OUT);
            dbf.service_clear_locked_flag();
            base_utils.ShowInfoMessage("Флаг блокировки очищен со всех ЭС");
        }

        /// <summary>
        /// Sets today's value of the counter for outgoing KESDT archives after the user confirms.
        /// DateTime.Now is read once for the question and again for the update. If the factory
        /// returns false, its mess_err is shown and nothing is logged. A successful change is
        /// logged as a user info event and is also shown to the user.
        /// </summary>
        private void btnSetKesdCounter_Click(object sender, EventArgs e)
        {
            if (!base_utils.ShowUserQuestion("Вы уверены в установке нового значения для счётчика отправляемых файлов на " + DateTime.Now.ToShortDateString() + " ?"))
                return;
            string mess_err = "";
            Doc1459DbFactory dbf = new Doc1459DbFactory(db_conn, EDocIOType.DOC_OUT);
            if (!dbf.update_val_counter_dt((int)ud1459KesdDayCounter.Value, DateTime.Now, out mess_err))
            {
                base_utils.ShowErrorMessage(mess_err);
                return;
            }
            string mess_str = "Значение счётчика для отправляемых архивов-KESDT обновлено";
            new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, mess_str, "").log();
            base_utils.ShowInfoMessage(mess_str);
        }

        /// <summary>
        /// gui_update_flag is set while the form fills its controls from code. The check stops
        /// those programmatic changes from re-running the enable/disable logic. The same guard is
        /// used in the other checkbox handlers below.
        /// </summary>
        private void cbKycUseDirBackupIn_CheckedChanged(object sender, EventArgs e)
        {
            if (gui_update_flag)
                return;
            on_update_state_kyc_checks();
        }

        private void cbKycUseBackupInZip_CheckedChanged(object sender, EventArgs e)
        {
            if (gui_update_flag)
                return;
            on_update_state_kyc_checks();
        }

        private void cbKycUseDirBackupOut_CheckedChanged(object sender, EventArgs e)
        {
            if (gui_update_flag)
                return;
            on_update_state_kyc_checks();
        }

        private void cbKycUseDirBackupOutZip_CheckedChanged(object sender, EventArgs e)
        {
            if (gui_update_flag)
                return;
            on_update_state_kyc_checks();
        }

        /// <summary>
        /// Moves the scan start date for one P5 account. It sets last_recv_time of the chosen
        /// tr_nodes row and adds a tr_requests row with type 4 and state 1 for that node. The
        /// transport service picks up the change only after it is restarted.
        /// </summary>
        private void BtnSetNewActTime_Click(object sender, EventArgs e)
        {
            if (db_conn == null)
                return;
            string result_guid = "";
            var accs_frm = new CFormDlgSelP5Acc(db_conn, "Выберите учетную запись");
            if(accs_frm.ShowDialog() != DialogResult.OK)
                return;
            result_guid = accs_frm.result_node_id;
            // An empty id means that the dialog returned no account.
            if (result_guid == "")
                return;
            var dtForm = new CFormSelectDate("Выберите начальную дату сканирования:", false);
            // The dialog's return value is not checked. A cancelled or empty choice is recognised
            // by result_date still being DateTime.MinValue.
            dtForm.ShowDialog();
            if (dtForm.result_date == DateTime.MinValue)
                return;
            // The account id is bound as :param01, while the date goes into the SQL text as a
            // literal built by sql_utils.DateTime_ToSqlDateStr_auto.
            db_conn.do_command_query_par("UPDATE tr_nodes SET last_recv_time= " + sql_utils.DateTime_ToSqlDateStr_auto(dtForm.result_date, true) + " WHERE id=:param01", new string[] { result_guid }, true, true);
            // In this insert the id is placed inside a quoted string literal, so each single quote
            // in it is doubled first.
            if (result_guid != "")
                db_conn.do_command_query("INSERT INTO tr_requests(tr_node_id,tr_type, state) VALUES('" + result_guid.Replace("'", "''") + "',4, 1)", true, true);
            base_utils.ShowInfoMessage("Чтобы транспортный модуль начал сканирование входящих сообщений с новой даты - \r\n" +
                                    "перезапустите службу ВПБРАгент");
        }

        /// <summary>
        /// Shows fixed help text listing the macros accepted in KYC unload folder paths.
        /// </summary>
        private void BtnExtractMaskHelp_Click(object sender, EventArgs e)
        {
            base_utils.ShowInfoMessage(
                "В пути папки для выгрузки файлов допустимы следующие макросы:\r\n" +
                "<KYC_ARCH_FNAME> - имя zip-файла (без расширения)\r\n" +
                "<KYC_ROOT_DATE> - отчетная дата (пример значения - 2022-12-01)\r\n" +
                "<P5_MSG_DATE> дата сообщения (пример значения 2022-12-01)\r\n" +
                "<P5_MSG_TIME> время сообщения (пример значения 10.01.59)\r\n" +
                "<yyyy MM dd HH mm ss> - макросы для подстановки даты времени (время обработки):\r\n" +
                "   HH - Час в 24-часовом формате от 00 до 23,\r\n" +
                "   mm - Минуты, в диапазоне от 00 до 59,\r\n" +
                "   ss - Секунды, в диапазоне от 00 до 59,\r\n" +
                "   dd - День 01 - 31,\r\n" +
                "   MM - Месяц, в диапазоне от 01 до 12,\r\n" +
                "   yy - Год, в диапазоне от 00 до 99,\r\n" +
                "   yyyy - Год в виде четырехзначного числа.","");
        }

        /// <summary>
        /// Each of the three 4936 checkbox handlers below defers to on_update_state_4936_checks.
        /// The guard stops the handler from running while controls are being filled from code.
        /// </summary>
        private void cb4936UseOutZipDir_CheckedChanged(object sender, EventArgs e)
        {
            if (gui_update_flag)
                return;
            on_update_state_4936_checks();
        }

        private void cb4936UseBackupXml_CheckedChanged(object sender, EventArgs e)
        {
            if (gui_update_flag)
                return;
            on_update_state_4936_checks();
        }

        private void cb4936UseBackupErrors_CheckedChanged(object sender, EventArgs e)
        {
            if (gui_update_flag)
                return;
            on_update_state_4936_checks();
        }
        /// <summary>
        /// Matches the enabled state of the 4936 backup fields to their checkboxes. The XML and ZIP
        /// checkboxes each control a path field plus one option checkbox; the errors checkbox
        /// controls only its path field. For example, unchecking cb4936UseOutZipDir disables both
        /// edt4936DirBackupOutZip and cb4936BackupEncZip.
        /// </summary>
        protected void on_update_state_4936_checks()
        {
            if (cb4936UseBackupXml.Checked)
            {
                edt4936DirBackupOutXml.Enabled = true;
                cb4936BackupXmlSign.Enabled = true;
            }
            else
            {
                edt4936DirBackupOutXml.Enabled = false;
                cb4936BackupXmlSign.Enabled = false;
            }

            if (cb4936UseOutZipDir.Checked)
            {
                edt4936DirBackupOutZip.Enabled = true;
                cb4936BackupEncZip.Enabled = true;
            }
            else
            {
                edt4936DirBackupOutZip.Enabled = false;
                cb4936BackupEncZip.Enabled = false;
            }

            if (cb4936UseBackupErrors.Checked)
            {
                edt4936BackupOutErrors.Enabled = true;
            }
            else
            {
                edt4936BackupOutErrors.Enabled = false;
            }
        }

        /// <summary>
        /// Sets today's counter for a 4936 archive type. The type prefix is the text of the
        /// selected combo item, and with no selection an empty prefix is still passed to
        /// update_val_counter_today. The niner option comes from cb4936UseNiner. For example, with
        /// value 5 and prefix P, the message says that new P archives will start from 5.
        /// </summary>
        private void btn4936SetNewCounter_Click(object sender, EventArgs e)
        {
            int new_val = (int)edt4936CountNewVal.Value;
            string cnt_prefix = "";
            if (cmb4936CountArch.SelectedIndex > -1)
                cnt_prefix = cmb4936CountArch.Items[cmb4936CountArch.SelectedIndex].ToString();
            if (!base_utils.ShowUserQuestion("Установить значение счетчика архива " + cnt_prefix + " для текущей даты в " + new_val.ToString() + "?"))
                return;
            Doc4936DbFactory dbf = new Doc4936DbFactory(db_conn, EDocIOType.DOC_OUT);
            string err_mess = "";
            if(!dbf.update_val_counter_today(cnt_prefix, new_val, cb4936UseNiner.Checked, out err_mess))
            {
                base_utils.ShowErrorMessage("Не удалось изменить значение счетчика:\r\n" + err_mess);
                return;
            }
            base_utils.ShowInfoMessage("Значение счетчика архивов типа " + cnt_prefix + " - обновлено!\r\n"+
                "Вновь созданные архивы будут начинаться с " + new_val.ToString());
        }

        /// <summary>
        /// Both this handler and cbCheck440_401_out re-sync the shared 311/440 XSD checks.
        /// </summary>
        private void cbCheck311_512_out_CheckedChanged(object sender, EventArgs e)
        {
            update311440_xsd_checks();
        }

        /// <summary>
        /// Either SMEV archive-mode combo re-runs the same check update.
        /// </summary>
        private void smevCmbInArchMode_SelectedIndexChanged(object sender, EventArgs e)
        {
            update_smev_cba_checks();
        }

        private void smevCmbOutArchMode_SelectedIndexChanged(object sender, EventArgs e)
        {
            update_smev_cba_checks();
        }

        /// <summary>
        /// The dialog works on a new FnsDocPb1 built from fns_pb_settings. The field is replaced by
        /// another new instance, built from the dialog's result, only when the user presses OK, so
        /// cancelling leaves the field as it was.
        /// </summary>
        private void BtnPbSettingsEns_Click(object sender, EventArgs e)
        {
            CFormPbSettings frm = new CFormPbSettings();
            frm.pb_settings = new FnsDocPb1(fns_pb_settings);
            if (frm.ShowDialog() == DialogResult.OK)
                fns_pb_settings = new FnsDocPb1(frm.pb_settings);
        }

        private void cbKycSaveKvitFiles_CheckedChanged(object sender, EventArgs e)
        {
            if (gui_update_flag)
                return;
            on_update_state_kyc_checks();
        }

        /// <summary>
        /// The selected item is parsed as a number of days, and a non-numeric item does nothing.
        /// set_new_serv_log_day_depth reports problems through mess_err, and an empty string means
        /// success. As the message says, the new depth takes effect after the service restarts.
        /// </summary>
        private void cmbLogDayDepth_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (gui_update_flag)
                return;
            int new_val;
            if(int.TryParse(cmbLogDayDepth.SelectedItem.ToString(), out new_val))
            {
                string mess_err = "";
                set_new_serv_log_day_depth(new_val, out mess_err);
                if(mess_err != "")
                {
                    base_utils.ShowErrorMessage(mess_err, "Ошибка обновления настроек логирования сервиса");
                    return;
                }
                base_utils.ShowInfoMessage("Настройки логирования сервиса RCollector" +
                    " - обновлены.\r\nВступят в силу после перезапуска службы!");
            }
        }

        private void gpBoxNotifycations_Enter(object sender, EventArgs e)
        {

        }

        private void smevCbCheckOutFaults_CheckedChanged(object sender, EventArgs e)
        {
            update_smev_check_out_faults();
        }

        /// <summary>
        /// Adds a flow-to-account mapping. The dialog shows values_flows on its left side, and
        /// result_left_st_ind is an index into that same list, so the list passed in and the list
        /// indexed must stay the same. The whole map is read fresh from the database, the item is
        /// added, and the whole map is written back. Exceptions from add_item or from the save are
        /// logged and shown to the user.
        /// </summary>
        private void btnP5AddAccFlowMap_Click(object sender, EventArgs e)
        {
            List<string> values_flows = lkcb_workflow.EDocP5TranType.enum_all_flows_st_values();
            CFormDlgSelP5Acc frm_acc = new CFormDlgSelP5Acc(db_conn, "Выберите поток отчетности и соответствующую учетную запись");
            frm_acc.left_in_values = values_flows;
            if (frm_acc.ShowDialog() != DialogResult.OK)
                return;
            // The mapping pairs the chosen flow's string value with the node id of the chosen
            // account.
            lkcb_workflow.RCP5AccMapItem pp = new lkcb_workflow.RCP5AccMapItem(values_flows[frm_acc.result_left_st_ind], frm_acc.result_node_id);
            RCLocalDbConfig dcfg = new RCLocalDbConfig(db_conn);
            lkcb_workflow.RCP5AccMapConfig cfg = dcfg.get_current_p5_acc_map_config();
            try
            {
                cfg.add_item(pp);
                dcfg.set_new_p5_acc_map_config(cfg);
                reload_acc_flow_table();
                base_utils.ShowInfoMessage("Чтобы изменения вступили в силу - перезапустите службу ВПБРАгент");
            }
            catch (Exception ezz)
            {
                new REvent(ezz).log();
                base_utils.ShowErrorMessage("Ошибка  - " + ezz.Message);
            }
        }

        /// <summary>
        /// Edits the selected row by passing its flow name (first column text) and the newly chosen
        /// account to add_item, the same call used for adding. The map is then saved as a whole,
        /// and the table is reloaded after the success message.
        /// </summary>
        private void btnP5AccFlowEdit_Click(object sender, EventArgs e)
        {
            List<string> values_flows = lkcb_workflow.EDocP5TranType.enum_all_flows_st_values();
            if(lvAccFlowMap.SelectedIndices.Count == 0)
                return;
            string selected_flow = lvAccFlowMap.Items[lvAccFlowMap.SelectedIndices[0]].Text;
            CFormDlgSelP5Acc frm_acc = new CFormDlgSelP5Acc(db_conn, "Выберите учетную запись для потока \"" + selected_flow + "\"");
            if (frm_acc.ShowDialog() != DialogResult.OK)
                return;
            lkcb_workflow.RCP5AccMapItem pp = new lkcb_workflow.RCP5AccMapItem(selected_flow, frm_acc.result_node_id);
            RCLocalDbConfig dcfg = new RCLocalDbConfig(db_conn);
            lkcb_workflow.RCP5AccMapConfig cfg = dcfg.get_current_p5_acc_map_config();
            try
            {
                cfg.add_item(pp);
                dcfg.set_new_p5_acc_map_config(cfg);
                base_utils.ShowInfoMessage("Чтобы изменения вступили в силу - перезапустите службу ВПБРАгент");
                reload_acc_flow_table();
            }
            catch (Exception ezz)
            {
                new REvent(ezz).log();
                base_utils.ShowErrorMessage("Ошибка обновления БД - " + ezz.Message);
            }
        }

        /// <summary>
        /// Edit and delete are enabled only while a row is selected, which their handlers also
        /// check again.
        /// </summary>
        private void lvAccFlowMap_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (lvAccFlowMap.SelectedIndices.Count > 0)
            {
                btnP5AccFlowEdit.Enabled = true;
                btnP5DelAccFlowMap.Enabled = true;
            }
            else
            {
                btnP5AccFlowEdit.Enabled = false;
                btnP5DelAccFlowMap.Enabled = false;
            }
        }

        /// <summary>
        /// Deletes the mapping for the selected flow after confirmation. reload_acc_flow_table sits
        /// outside the try, so the table is refreshed from the database whether the save succeeded
        /// or failed.
        /// </summary>
        private void btnP5DelAccFlowMap_Click(object sender, EventArgs e)
        {
            List<string> values_flows = lkcb_workflow.EDocP5TranType.enum_all_flows_st_values();
            if (lvAccFlowMap.SelectedIndices.Count == 0)
                return;
            string selected_flow = lvAccFlowMap.Items[lvAccFlowMap.SelectedIndices[0]].Text;
            if (!base_utils.ShowUserQuestion("Удалить соответствие для потока \"" + selected_flow + "\" ?"))
                return;
            RCLocalDbConfig dcfg = new RCLocalDbConfig(db_conn);
            lkcb_workflow.RCP5AccMapConfig cfg = dcfg.get_current_p5_acc_map_config();
            try
            {
                cfg.remove_item(selected_flow);
                dcfg.set_new_p5_acc_map_config(cfg);
                base_utils.ShowInfoMessage("Чтобы изменения вступили в силу - перезапустите службу ВПБРАгент");
            }
            catch (Exception ezz)
            {
                new REvent(ezz).log();
                base_utils.ShowErrorMessage("Ошибка обновления БД - " + ezz.Message);
            }
            reload_acc_flow_table();
        }

        /// <summary>
        /// Saves the trace flag of the service log. It goes ahead only when cmbLogDayDepth
        /// currently holds a numeric item; the parsed number itself is not passed on. Errors come
        /// back through mess_err, as in the day-depth handler.
        /// </summary>
        private void cbLogModeTrace_CheckedChanged(object sender, EventArgs e)
        {
            if (gui_update_flag)
                return;
            int new_val;
            if (int.TryParse(cmbLogDayDepth.SelectedItem.ToString(), out new_val))
            {
                string mess_err = "";
                set_new_serv_log_trace_mode(cbLogModeTrace.Checked, out mess_err);
                if (mess_err != "")
                {
                    base_utils.ShowErrorMessage(mess_err, "Ошибка обновления настроек логирования сервиса");
                    return;
                }
                base_utils.ShowInfoMessage("Настройки логирования сервиса RCollector" +
                    " - обновлены.\r\nВступят в силу после перезапуска службы!");
            }
        }
        /// <summary>
        /// Same flow as the KESDT counter, but for KESSF archives: it uses update_val_counter_sf
        /// and takes its value from ud1459KessfCounter.
        /// </summary>
        private void btnSetKessfCounter_Click(object sender, EventArgs e)
        {
            if (!base_utils.ShowUserQuestion("Вы уверены в установке нового значения для счётчика отправляемых архивов KESSF на " + DateTime.Now.ToShortDateString() + " ?"))
                return;
            string mess_err = "";
            Doc1459DbFactory dbf = new Doc1459DbFactory(db_conn, EDocIOType.DOC_OUT);
            if (!dbf.update_val_counter_sf((int)ud1459KessfCounter.Value, DateTime.Now, out mess_err))
            {
                base_utils.ShowErrorMessage(mess_err);
                return;
            }
            string mess_str = "Значение счётчика для отправляемых архивов-KESSF обновлено";
            new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, mess_str, "").log();
            base_utils.ShowInfoMessage(mess_str);
        }

        /// <summary>
        /// Shows fixed help text for the macros allowed in receipt-file unload paths. These are the
        /// KYC macros plus the P5 status and message GUID macros.
        /// </summary>
        private void kyc_btn_show_kvit_files_macr_Click(object sender, EventArgs e)
        {
            base_utils.ShowInfoMessage(
                "В пути папки для выгрузки файлов допустимы следующие макросы:\r\n" +
                "<P5_KVIT_NAME> - имя статуса\r\n" +
                "<P5_KVIT_ORD> - п/н статуса\r\n" +
                "<P5_KVIT_DATE> - дата статуса\r\n" +
                "<P5_KVIT_TIME> - время статуса\r\n" +
                "<P5_MSG_GUID> - GUID отправленного сообщения\r\n" +
                "<KYC_ARCH_FNAME> - имя zip-файла (без расширения)\r\n" +
                "<KYC_ROOT_DATE> - отчетная дата (пример значения - 2022-12-01)\r\n" +
                "<P5_MSG_DATE> дата сообщения (пример значения 2022-12-01)\r\n" +
                "<P5_MSG_TIME> время сообщения (пример значения 10.01.59)\r\n" +
                "<yyyy MM dd HH mm ss> - макросы для подстановки даты времени (время обработки):\r\n" +
                "   HH - Час в 24-часовом формате от 00 до 23,\r\n" +
                "   mm - Минуты, в диапазоне от 00 до 59,\r\n" +
                "   ss - Секунды, в диапазоне от 00 до 59,\r\n" +
                "   dd - День 01 - 31,\r\n" +
                "   MM - Месяц, в диапазоне от 01 до 12,\r\n" +
                "   yy - Год, в диапазоне от 00 до 99,\r\n" +
                "   yyyy - Год в виде четырехзначного числа."
                , "");
        }

        private void Btn5930InMsgBackupInfo_Click(object sender, EventArgs e)
        {

        }

        private void Btn5930InMsgInitialBackupInfo_Click(object sender, EventArgs e)
        {

        }

        private void Btn5930OutMsgBackupInfo_Click(object sender, EventArgs e)
        {

        }

        private void Btn5930KvitFileBackupInfo_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Opens the generator dialog set to the C199 document type. Its result is not used.
        /// </summary>
        private void BtnGenC199_Click(object sender, EventArgs e)
        {
            CForm5930Gen frm = new CForm5930Gen(lkcb_workflow.EDoc5930InternalType.DOC_TYPE_5930_C199);
            frm.ShowDialog();
        }

        /// <summary>
        /// Re-syncs the controls that depend on the 440-P daily counter checkbox.
        /// </summary>
        private void cb440UseDailyCntr_CheckedChanged(object sender, EventArgs e)
        {
            update_440p_daily_checks();
        }


        /// <summary>
        /// Sets to_close on every s_closing_commands row whose user_guid differs from this session,
        /// so other running GUI modules are asked to close and this one is not. A null session guid
        /// is treated as an empty string, and quotes in it are doubled because it sits inside a SQL
        /// string literal.
        /// </summary>
        private void BtnCloseOtherClients_Click(object sender, EventArgs e)
        {
            if(base_utils.ShowUserQuestion("Уверены, что хотите завершить работу остальных модулей RCollector?"))
            {
                try
                {
                    db_conn.do_command_query("UPDATE s_closing_commands SET to_close = true WHERE user_guid != '" + (TrGlobal.user_sess_guid ?? "").Replace("'", "''") + "'", true, true);
                    base_utils.ShowInfoMessage("Команда закрытия отправлена всем активным GUI-модулям RCollector.");
                }
                catch (Exception ex)
                {
                    base_utils.ShowErrorMessage("Ошибка - " + ex.Message, "Запрос не выполнен");
                }
            }
        }

        private void Cb440311UseExternalTranPacking_CheckedChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Builds macro help from RCRuntimeStore descriptions. This button lists the four base
        /// ROOT_MSG_DATE/TIME, REQ_ID and ROOT_DOC macros; the buttons below extend this list.
        /// </summary>
        private void button7_Click(object sender, EventArgs e)
        {
            string var_desc = "Допустимы следующие макросы:\r\n" +
                "<ROOT_MSG_DATE> - " + RCRuntimeStore.get_macr_description("<ROOT_MSG_DATE>") + ",\r\n" +
                "<ROOT_MSG_TIME> - " + RCRuntimeStore.get_macr_description("<ROOT_MSG_TIME>") + ",\r\n" +
                "<REQ_ID> - " + RCRuntimeStore.get_macr_description("<REQ_ID>") + ",\r\n" +
                "<ROOT_DOC> - " + RCRuntimeStore.get_macr_description("<ROOT_DOC>");
            base_utils.ShowInfoMessage(var_desc, "");
        }

        /// <summary>
        /// Base macros plus receipt date/time and archive name: seven entries.
        /// </summary>
        private void button6_Click(object sender, EventArgs e)
        {
            string var_desc = "Допустимы следующие макросы:\r\n" +
                "<ROOT_MSG_DATE> - " + RCRuntimeStore.get_macr_description("<ROOT_MSG_DATE>") + ",\r\n" +
                "<ROOT_MSG_TIME> - " + RCRuntimeStore.get_macr_description("<ROOT_MSG_TIME>") + ",\r\n" +
                "<REQ_ID> - " + RCRuntimeStore.get_macr_description("<REQ_ID>") + ",\r\n" +
                "<ROOT_DOC> - " + RCRuntimeStore.get_macr_description("<ROOT_DOC>") + ",\r\n" +
                "<KVIT_DATE> - " + RCRuntimeStore.get_macr_description("<KVIT_DATE>") + ",\r\n" +
                "<KVIT_TIME> - " + RCRuntimeStore.get_macr_description("<KVIT_TIME>") + ",\r\n" +
                "<ARCH_FNAME> - " + RCRuntimeStore.get_macr_description("<ARCH_FNAME>");
            base_utils.ShowInfoMessage(var_desc, "");
        }

        /// <summary>
        /// Base macros plus P5 message date/time and archive name: seven entries.
        /// </summary>
        private void button5_Click(object sender, EventArgs e)
        {
            string var_desc = "Допустимы следующие макросы:\r\n" +
                "<ROOT_MSG_DATE> - " + RCRuntimeStore.get_macr_description("<ROOT_MSG_DATE>") + ",\r\n" +
                "<ROOT_MSG_TIME> - " + RCRuntimeStore.get_macr_description("<ROOT_MSG_TIME>") + ",\r\n" +
                "<REQ_ID> - " + RCRuntimeStore.get_macr_description("<REQ_ID>") + ",\r\n" +
                "<ROOT_DOC> - " + RCRuntimeStore.get_macr_description("<ROOT_DOC>") + ",\r\n" +
                "<P5_MSG_DATE> - " + RCRuntimeStore.get_macr_description("<P5_MSG_DATE>") + ",\r\n" +
                "<P5_MSG_TIME> - " + RCRuntimeStore.get_macr_description("<P5_MSG_TIME>") + ",\r\n" +
                "<ARCH_FNAME> - " + RCRuntimeStore.get_macr_description("<ARCH_FNAME>");
            base_utils.ShowInfoMessage(var_desc, "");
        }

        /// <summary>
        /// The widest list: the base macros, P5 message date/time, archive name, the four P5
        /// receipt macros and the message GUID, twelve entries in all.
        /// </summary>
        private void button4_Click(object sender, EventArgs e)
        {
            string var_desc = "Допустимы следующие макросы:\r\n" +
                "<ROOT_MSG_DATE> - " + RCRuntimeStore.get_macr_description("<ROOT_MSG_DATE>") + ",\r\n" +
                "<ROOT_MSG_TIME> - " + RCRuntimeStore.get_macr_description("<ROOT_MSG_TIME>") + ",\r\n" +
                "<REQ_ID> - " + RCRuntimeStore.get_macr_description("<REQ_ID>") + ",\r\n" +
                "<ROOT_DOC> - " + RCRuntimeStore.get_macr_description("<ROOT_DOC>") + ",\r\n" +
                "<P5_MSG_DATE> - " + RCRuntimeStore.get_macr_description("<P5_MSG_DATE>") + ",\r\n" +
                "<P5_MSG_TIME> - " + RCRuntimeStore.get_macr_description("<P5_MSG_TIME>") + ",\r\n" +
                "<ARCH_FNAME> - " + RCRuntimeStore.get_macr_description("<ARCH_FNAME>") + ",\r\n" +
                "<P5_KVIT_ORD> - " + RCRuntimeStore.get_macr_description("<P5_KVIT_ORD>") + ",\r\n" +
                "<P5_KVIT_NAME> - " + RCRuntimeStore.get_macr_description("<P5_KVIT_NAME>") + ",\r\n" +
                "<P5_KVIT_DATE> - " + RCRuntimeStore.get_macr_description("<P5_KVIT_DATE>") + ",\r\n" +
                "<P5_KVIT_TIME> - " + RCRuntimeStore.get_macr_description("<P5_KVIT_TIME>") + ",\r\n" +
                "<P5_MSG_GUID> - " + RCRuntimeStore.get_macr_description("<P5_MSG_GUID>");
            base_utils.ShowInfoMessage(var_desc, "");
        }

        private void cbCheck440_401_out_CheckedChanged(object sender, EventArgs e)
        {
            update311440_xsd_checks();
        }

        /// <summary>
        /// Queues a cleanup of 440-P messages for a date range. Both dates must be earlier than two
        /// months before now, and the end date must not come before the start. For example, if now
        /// minus two months falls on the 10th, any range ending on the 10th or later is refused.
        /// The request is only saved for the server, and progress is shown in the event log.
        /// </summary>
        private void btnFns440DbClear_Click(object sender, EventArgs e)
        {
            CFormSelectDate date_frm = new CFormSelectDate("Укажите диапазон дат удаления ЭС (440-П)", true);
            if(date_frm.ShowDialog() == DialogResult.OK)
            {
                // A MinValue end date means that the user gave no range.
                if(date_frm.result_date2 == DateTime.MinValue)
                {
                    base_utils.ShowErrorMessage("Необходимо ввести диапазон дат!");
                    return;
                }
                if(date_frm.result_date2 >= DateTime.Now.AddMonths(-2) || date_frm.result_date >= DateTime.Now.AddMonths(-2))
                {
                    base_utils.ShowErrorMessage("Диапазон дат должен быть старше 2 месяцев!");
                    return;
                }
                if(date_frm.result_date2 < date_frm.result_date)
                {
                    base_utils.ShowErrorMessage("Ошибка ввода диапазона дат!");
                    return;
                }
                string date_range = date_frm.result_date.ToShortDateString() + "-" + date_frm.result_date2.ToShortDateString();
                if(!base_utils.ShowUserQuestion("Удалить данные из БД по 440-П в диапазоне " + date_range))
                    return;
                // The constructor takes ten dates as positions. The 440-P range goes in the third
                // and fourth positions; the 311-P handler below uses the first two. All other
                // positions get MinValue.
                RCUserReqDbEsClear rp_1 = new RCUserReqDbEsClear(DateTime.MinValue, DateTime.MinValue, date_frm.result_date,
                    date_frm.result_date2, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue);
                var rp = new RCUserReq("Удалить данные из БД по 440-П в диапазоне " + date_range, rp_1);
                rp.save_db(db_conn);
                base_utils.ShowInfoMessage("Запрос отправлен на сервер. Ход выполнения процедуры очистки можно" +
                    " отслеживать через журнал событий.");
            }
        }

        /// <summary>
        /// Same checks and flow as the 440-P cleanup, but it fills the first two date positions of
        /// the request.
        /// </summary>
        private void btnFns311DbClear_Click(object sender, EventArgs e)
        {
            CFormSelectDate date_frm = new CFormSelectDate("Укажите диапазон дат удаления ЭС (311-П)", true);
            if (date_frm.ShowDialog() == DialogResult.OK)
            {
                if (date_frm.result_date2 == DateTime.MinValue)
                {
                    base_utils.ShowErrorMessage("Необходимо ввести диапазон дат!");
                    return;
                }
                if (date_frm.result_date2 >= DateTime.Now.AddMonths(-2) || date_frm.result_date >= DateTime.Now.AddMonths(-2))
                {
                    base_utils.ShowErrorMessage("Диапазон дат должен быть старше 2 месяцев!");
                    return;
                }
                if (date_frm.result_date2 < date_frm.result_date)
                {
                    base_utils.ShowErrorMessage("Ошибка ввода диапазона дат!");
                    return;
                }
                string date_range = date_frm.result_date.ToShortDateString() + "-" + date_frm.result_date2.ToShortDateString();
                if (!base_utils.ShowUserQuestion("Удалить данные из БД по 311-П в диапазоне " + date_range))
                    return;
                RCUserReqDbEsClear rp_1 = new RCUserReqDbEsClear(date_frm.result_date, date_frm.result_date2, 
                    DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue);
                var rp = new RCUserReq("Удалить данные из БД по 311-П в диапазоне " + date_range, rp_1);
                rp.save_db(db_conn);
                base_utils.ShowInfoMessage("Запрос отправлен на сервер. Ход выполнения процедуры очистки можно" +
                    " отслеживать через журнал событий.");
            }
        }
        /// <summary>
        /// Links more EPVV rules to the selected notification when its type allows related rules.
        /// Rules that are already linked are removed from the list before it is offered. After the
        /// user picks rules, the notification's child nodes in the tree are rebuilt from its full
        /// rule list. A stored notification is saved to the database; a temporary one is only
        /// registered in fdata.
        /// </summary>
        private void toolBtnNoteAddRule_Click(object sender, EventArgs e)
        {
            if (fdata == null)
                return;

            RCNotify notify = (notify_selected as RCNotify);
            if (notify == null)
                return;
            if(notify.is_may_have_related_rules())
            {
                SortedList<string, string> slRules = fdata.get_rules_epvv_in_compatible_list_guids();
                if (slRules.Count == 0)
                {
                    base_utils.ShowInfoWarnMessage("В системе не добавлено ни одного правила приема с ЕПВВ через EPVV_IN!");
                    return;
                }
                List<string> lstExst = new List<string>();
                notify.get_rules_guids(out lstExst);
                for (int ii = 0; ii < lstExst.Count; ii++)
                    slRules.Remove(lstExst[ii]);
                if (slRules.Count == 0)
                {
                    return;
                }
                CFormSelEPVVRule frmp = new CFormSelEPVVRule(slRules, "Выберите одно или несколько правил:");
                if (frmp.ShowDialog() != DialogResult.OK)
                    return;
                CRNotifyTreeElem selecteNode = root_notifications.find_node_by_logical_id(notify.id, CRNotifyTreeElem.EnNotifyTreeElem.TREE_NODE_NOT_TYPE_ELEM);
                if (selecteNode == null)
                    return;
                for(int jj = 0; jj < frmp.user_selected_guids.Count; jj++)
                {
                    // Processing stops at the first guid that add_related_guid_st rejects, before
                    // the tree or the database is touched.
                    if (!notify.add_related_guid_st(frmp.user_selected_guids[jj]))
                        return;
                }
                // The old children are cleared here and rebuilt below from notify's own guid list.
                // The tree therefore mirrors the notification, not only the dialog selection.
                selecteNode.remove_all_childs();
                if (!notify.is_temporary)
                {
                    // The DB work block gets state 0 here, unlike the contact save, which passes
                    // the state it read earlier.
                    fdata.begin_db_work(db_conn, 0);
                    string mess_out = "";
                    bool b_res = fdata.try_add_notif(notify, out mess_out);
                    fdata.end_db_work();
                    if (!b_res)
                        return;
                }
                else
                    fdata.try_add_notif_WO_db_save(notify);
                List<string> lstUp = new List<string>();
                notify.get_rules_guids(out lstUp);
                for (int kk = 0; kk < lstUp.Count; kk++)
                {
                    // A guid whose rule name comes back empty gets no tree node.
                    string rule_name = fdata.get_rule_name_by_guid(lstUp[kk]);
                    if (rule_name == "")
                        continue;
                    // Each rule node keeps its guid in logical_str_id. The delete handler uses
                    // that guid with remove_child_by_str_logical_id to find the node again.
                    new CRNotifyTreeElem(rule_name, notify.get_n_type(), 
                        CRNotifyTreeElem.EnNotifyTreeElem.TREE_NODE_NOT_TYPE_TAG_ELEM, -1, true, false)
                    { logical_str_id = lstUp[kk] }.construct(selecteNode);
                }
                selecteNode.update_int();
                selecteNode.expand_all();

            }
        }
        /// <summary>
        /// Unlinks chosen rules from the selected notification. Only rules that still resolve to a
        /// non-blank name are offered. A tree node is removed only when the notification confirms
        /// that the rule was deleted. The notification is then saved the same way as when rules are
        /// added.
        /// </summary>
        private void toolBtnNoteDelRule_Click(object sender, EventArgs e)
        {
            if (fdata == null)
                return;

            RCNotify notify = (notify_selected as RCNotify);
            if (notify == null)
                return;
            List<string> ruleGUIDS = new List<string>();
            notify.get_rules_guids(out ruleGUIDS);
            SortedList<string, string> slRules = new SortedList<string, string>();
            
            // After RemoveAt, the ii-- makes the loop check the element that moved into slot ii.
            // For example, with [a, b, c] where b has a blank name, b is removed at ii=1, ii falls
            // back to 0 and then returns to 1, so c is checked next.
            for (int ii = 0; ii < ruleGUIDS.Count; ii++)
            {
                string ruleName = fdata.get_rule_name_by_guid(ruleGUIDS[ii]);
                if (ruleName.Trim() == "")
                    ruleGUIDS.RemoveAt(ii--);
                else
                    slRules[ruleGUIDS[ii]] = ruleName;
            }
            // If no linked rule has a name, the dialog is not shown.
            if (ruleGUIDS.Count == 0)
                return;
            CFormSelEPVVRule frmp = new CFormSelEPVVRule(slRules, "Выберите одно или несколько правил для исключения:");
            if (frmp.ShowDialog() != DialogResult.OK)
                return;
            CRNotifyTreeElem selecteNode = root_notifications.find_node_by_logical_id(notify.id, CRNotifyTreeElem.EnNotifyTreeElem.TREE_NODE_NOT_TYPE_ELEM);
            if (selecteNode == null)
                return;
            for (int jj = 0; jj < frmp.user_selected_guids.Count; jj++)
            {
                string selected_rule_id = frmp.user_selected_guids[jj];
                if (notify.delete_related_guid_st(selected_rule_id))
                    selecteNode.remove_child_by_str_logical_id(selected_rule_id, CRNotifyTreeElem.EnNotifyTreeElem.TREE_NODE_NOT_TYPE_TAG_ELEM);
            }
            // A stored notification is written back with try_add_notif, the same call used when
            // adding rules. A temporary one only goes through try_add_notif_WO_db_save.
            if (!notify.is_temporary)
            {
                fdata.begin_db_work(db_conn, 0);
                string mess_out = "";
                bool b_res = fdata.try_add_notif(notify, out mess_out);
                fdata.end_db_work();
                return;
            }
            fdata.try_add_notif_WO_db_save(notify);
            
        }
        // конец основной функциональности уведомлений
    }
}
