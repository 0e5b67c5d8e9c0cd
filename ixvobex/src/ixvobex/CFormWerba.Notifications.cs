/*
 * Implements the notification part of the main form: a trial-encryption menu command, the two
 * notification trees (regular notifications and the RCWeNotify event-control ones), the add and
 * delete buttons, and the transfer of editor controls into an RCWeNotify. The handlers share form
 * state. fdata and db_conn are the data layer. curr_wconf_selected selects the configuration to
 * test. notify_selected holds the object shown in the right panel. root_notifications and
 * root_we_notifications are the tree roots. Every database change is made between
 * fdata.begin_db_work and end_db_work, with try_end_db_work in a finally block. After a successful
 * change, the matching tree node is added, removed or reselected, and update_right_not_panel
 * refreshes the editor.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using cb_workflow;
using nbki_workflow;
using System.Security.Policy;
using epvv_workflow;
using notar_workflow;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ixvobex
{ 
    partial class CFormWerba : Form
    {
        #region Code for deal with notifications
        #region Events
        /// <summary>
        /// Runs a trial encryption for the configuration whose id is curr_wconf_selected. The same
        /// id is looked up in three configuration stores, and the order of the branches sets
        /// precedence: a crypto container config first, then an RCSignaConf, and otherwise an
        /// RCWerbaConf. Each branch makes a test file with create_test_file and asks the user for
        /// keys in CFormDlgWTestSelect. It then encrypts the file, logs the outcome as a user event
        /// and shows a message.
        /// </summary>
        private void тестироватьшифрованиеToolStripMenuItem_Click(object sender, EventArgs e)
        {
            bool is_ok = false;
            string erm = "";
            // -1 means no object is selected in the list, so there is no id to look up.
            if (curr_wconf_selected == -1)
            {
                base_utils.ShowErrorMessage("Необходимо выбрать обьект из списка!", "");
                return;
            }
            // All three lookups use the same id; which of them return non-null decides the branch
            // taken below.
            RCSignaConf sconf       = fdata.get_sconf_by_id(curr_wconf_selected);
            RCWerbaConf wconf       = fdata.get_wconf_by_id(curr_wconf_selected);
            RCCryptoConf crcryptconf= fdata.get_crypto_conf_by_id(curr_wconf_selected);

            // Past this return at least one configuration exists. The crypto branch returns and
            // the sconf branch is tested next, so the final else branch runs only with a non-null
            // wconf.
            if (wconf == null && sconf == null && crcryptconf == null) return;
            if (crcryptconf != null)
            {
                #region Обработка тестирования шифрования контейнера
                RCCryptoContact selected_cont = null;
                RCCryptoContact[] crconts = null;
                // get_contacts_list fills the array through an out parameter; the Length check
                // below dereferences it directly.
                crcryptconf.get_contacts_list(out crconts);
                if (crconts.Length == 0)
                {
                    base_utils.ShowErrorMessage("В конфигурации нет сертификатов. Добавте сертификаты.", "");
                    return;
                }
                CFormDlgWTestSelect dlg_sel_certs = new CFormDlgWTestSelect();
                dlg_sel_certs.cr_cont_list = crconts;
                dlg_sel_certs.arg_info1 = "Выберите сертификат для шифрования:";
                // This flag makes the dialog offer an algorithm choice, which is read back as
                // selected_cpro_alg when the OID is built.
                dlg_sel_certs.show_cpro_enc_combo = true;
                if (dlg_sel_certs.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
                // The dialog can be confirmed with nothing picked; sel_ind1 of -1 then ends the
                // test silently.
                if (dlg_sel_certs.sel_ind1 == -1)
                {
                    return;
                }
                selected_cont = crconts[dlg_sel_certs.sel_ind1];
                if (selected_cont != null)
                {
                    // The contact is given fdata before it takes part in encryption.
                    selected_cont.cache_s_conf(fdata);
                }

                string test_file = create_test_file();
                try
                {
                    // EncryptFile takes a list of recipient contacts; the test uses a one-element
                    // list holding the chosen certificate.
                    List<RCCryptoContact> list = new List<RCCryptoContact>();
                    list.Add(selected_cont);
                    // The algorithm text chosen in the dialog is converted to an OID string by
                    // get_crypto_alg_oid_by_st, and that OID is passed to EncryptFile.
                    string alg_oid = RCCryptoContext.get_crypto_alg_oid_by_st(dlg_sel_certs.selected_cpro_alg);
                    // The same path is given as source and destination.
                    RCCryptoContext.EncryptFile(test_file, test_file, list, alg_oid);

                    erm = "Тестирование конфигурации '" + crcryptconf.get_name() + "', процедуры подписи завершилось успешно (см журнал).";
                    string det = erm + "\r\n";
                    det += "Тестируемый файл:";
                    det += test_file + "\r\n";
                    // The detail text carries the test file path, so the journal entry shows which
                    // file was produced.
                    new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, erm, det).log();
                    base_utils.ShowInfoMessage(erm, "");
                }
                catch (SystemException exc)
                {
                    RexBaseException exc2 = new RexBaseException(exc);
                    // Only SystemException and its subclasses are caught here; any other exception
                    // type propagates out of the click handler.
                    base_utils.ShowErrorMessage("Ошибка подписи: " + exc.Message, "");
                }
                // Returning here keeps the sconf or wconf branch from also running when the same
                // id exists in more than one store.
                return;
                #endregion
            }
            if (sconf != null)
            {
                #region Обработка тестирования шифрования файла с помощью сконфигурированного СКЗИ (SignaCom)
                RCSignaContact selected_cont = null;
                RCSignaContact[] sconts = null;
                // The contacts of the selected RCSignaConf are the keys offered to the user; an
                // empty list stops the test before any dialog or file is created.
                sconf.get_contacts_list(out sconts);
                if (sconts.Length == 0)
                {
                    base_utils.ShowErrorMessage("В конфигурации нет ключей. Добавте ключи.", "");
                    return;
                }
                CFormDlgWTestSelect dlg_sel_confs = new CFormDlgWTestSelect();
                dlg_sel_confs.s_cont_list = sconts;
                // Only one argument is requested here, the recipient key; is_need_sec_arg stays
                // unset, so sel_ind2 is not consulted.
                dlg_sel_confs.arg_info1 = "Выберите ключ получателя (параметр для шифрования):";
                if (dlg_sel_confs.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
                if (dlg_sel_confs.sel_ind1 == -1)
                {
                    return;
                }
                selected_cont = sconts[dlg_sel_confs.sel_ind1];
                if (selected_cont != null)
                {
                    selected_cont.cache_s_conf(fdata);
                }

                string encrypt_err = "";
                
                string test_file = create_test_file();
                // is_ok and erm are reset so that the shared error display after the try block
                // reflects only this attempt.
                is_ok = false;
                erm = "";
                #region work
                try
                {
                    new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, "Тестирование конфигурации '" + sconf.get_name() + "' СКЗИ процедуры шифрования...", "").log();
                    RCSignaContext sig_cnt = new RCSignaContext();
                    // On failure encrypt_file returns the error text in encrypt_err, which is shown
                    // below.
                    is_ok = sig_cnt.encrypt_file(out encrypt_err, test_file, test_file, selected_cont);
                    // encrypt_file reports success through its return value instead of throwing,
                    // so both outcomes are handled here.
                    if (is_ok)
                    {
                        erm = "Тестирование конфигурации '" + sconf.get_name() + "' СКЗИ процедуры шифрования завершилось успешно (см журнал).";
                        string det = erm + "\r\n";
                        det += "Тестируемый файл:";
                        det += test_file;
                        new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, erm, det).log();
                        base_utils.ShowInfoMessage(erm, "");
                    }
                    else
                    {
                        // The error text returned by encrypt_file is moved into erm so that it
                        // reaches the common error message below, along with the journal warning.
                        erm = encrypt_err;
                        new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_USER, "Тестирование конфигурации '" + sconf.get_name() + "' СКЗИ процедуры шифрования завершилось неудачно!", erm).log();
                    }
                }
                catch (SystemException exc)
                {
                    RexBaseException exc2 = new RexBaseException(exc);
                    is_ok = false;
                    // An exception is routed into the same is_ok and erm pair, so the user sees
                    // one message format whether the failure was returned or thrown.
                    erm = exc.Message;
                }
                #endregion work
                // A success has already been shown inside the try block; only failures reach this
                // message, which points the user to the event journal.
                if (is_ok == false)
                {
                    base_utils.ShowErrorMessage(erm + "\r\nподробности см. в журнале событий", "");
                }
                #endregion
            }
            else
            {
                #region Обработка Виртуального СКЗИ Веров (не основное, пока просто для тестирования вызова собственного шифрования)
                // This engine needs two keys, a sender and a recipient, both chosen from the same
                // wconf contact list.
                RCWerbaContact selected_wcont1 = null;
                RCWerbaContact selected_wcont2 = null;
                RCWerbaContact[] wconts = null;
                wconf.get_contacts_list(out wconts);
                if (wconts.Length == 0)
                {
                    base_utils.ShowErrorMessage("В конфигурации нет ключей. Добавте ключи.", "");
                    return;
                }
                CFormDlgWTestSelect dlg_sel_confs = new CFormDlgWTestSelect();
                dlg_sel_confs.w_cont_list = wconts;
                // is_need_sec_arg makes the dialog show a second selector, whose choice comes back
                // in sel_ind2.
                dlg_sel_confs.is_need_sec_arg = true;
                dlg_sel_confs.arg_info1 = "Выберите ключ отправителя (параметр 1 для шифрования):";
                dlg_sel_confs.arg_info2 = "Выберите ключ получателя (параметр 2 для шифрования):";
                if (dlg_sel_confs.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
                // Both indices must be set. If either is -1, nothing is encrypted and no message
                // is shown.
                if (dlg_sel_confs.sel_ind1 == -1 || dlg_sel_confs.sel_ind2 == -1)
                {
                    return;
                }
                selected_wcont1 = wconts[dlg_sel_confs.sel_ind1];
                selected_wcont2 = wconts[dlg_sel_confs.sel_ind2];
                // The contacts are given fdata only when both are non-null.
                if (selected_wcont1 != null && selected_wcont2 != null)
                {
                    selected_wcont1.cache_w_conf(fdata);
                    selected_wcont2.cache_w_conf(fdata);
                }

                string ext_des  = "";
                string test_file = create_test_file();
                is_ok = false;
                erm = "";
                #region work
                try
                {
                    new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, "Тестирование конфигурации '" + wconf.get_name() + "' СКЗИ процедуры шифрования...", "").log();
                    WerbaContext wcnt = new WerbaContext();
                    // On failure, ext_des carries the description that becomes erm and is then
                    // logged and shown.
                    is_ok = wcnt.encrypt_file(test_file, test_file, selected_wcont1, selected_wcont2, out ext_des);
                    if (is_ok)
                    {
                        erm = "Тестирование конфигурации '" + wconf.get_name() + "' СКЗИ процедуры шифрования завершилось успешно (см журнал).";
                        string det = erm + "\r\n";
                        det += "Тестируемый файл:";
                        det += test_file;
                        new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, erm, det).log();
                        base_utils.ShowInfoMessage(erm, "");
                    }
                    else
                    {
                        erm = ext_des;
                        new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_USER, "Тестирование конфигурации '" + wconf.get_name() + "' СКЗИ процедуры шифрования завершилось неудачно!", erm).log();
                    }
                }
                catch (SystemException exc)
                {
                    RexBaseException exc2 = new RexBaseException(exc);
                    is_ok = false;
                    // As in the sconf branch, a thrown SystemException is turned into the same
                    // failure path as a false return.
                    erm = exc.Message;
                }
                #endregion work
                if (is_ok == false)
                {
                    base_utils.ShowErrorMessage(erm + "\r\nподробности см. в журнале событий", "");
                }
                #endregion
            }
        }

        /// <summary>
        /// Routes a mouse click to the two trees in turn. The regular tree is hit-tested first, and
        /// the event tree only if that missed. Both calls write the same out variables, so the id
        /// and node kind come from the tree tested last. When a tree is hit, the other tree's
        /// selection is cleared, so at most one element appears selected across both trees.
        /// notify_selected and the right panel are then updated.
        /// </summary>
        private void treeNotifications_MouseUp(object sender, MouseEventArgs e)
        {
            // Nothing happens while root_notifications is null. When the first hit test misses,
            // root_we_notifications is dereferenced without a check, so it must exist whenever
            // root_notifications does.
            if (root_notifications != null)
            {
                bool is_it_hit = false;
                int selected_item_id;
                CRNotifyTreeElem.EnNotifyTreeElem arg_type;

                // The return value tells whether this tree handled the click. is_it_hit, set by
                // whichever tree was tested last, decides whether the selection logic runs at all.
                bool is_hit_notifs = root_notifications.on_mouse_up(e, out selected_item_id, out is_it_hit, out arg_type);
                bool is_hit_we_notifs = false;
                if (is_hit_notifs == false)
                {
                    is_hit_we_notifs = root_we_notifications.on_mouse_up(e, out selected_item_id, out is_it_hit, out arg_type);
                }
                if (is_it_hit)
                {
                    if (is_hit_notifs == true)
                    {
                        root_we_notifications.clear_all_selected_state();
                    }
                    if (is_hit_we_notifs == true)
                    {
                        root_notifications.clear_all_selected_state();
                    }
                    object selected_notify = null;
                    // Only element nodes correspond to a stored notification. A hit on a group
                    // node, or a null fdata, goes to the else branch, which clears the selection
                    // and empties the right panel.
                    if (fdata != null && arg_type == CRNotifyTreeElem.EnNotifyTreeElem.TREE_NODE_NOT_TYPE_ELEM)
                    {
                        // The id is tried as a regular notification first and then as an event
                        // notification. An id that exists in both stores resolves to the regular
                        // one.
                        selected_notify = fdata.get_notificator_by_id(selected_item_id);
                        if (selected_notify == null)
                        {
                            selected_notify = fdata.get_we_notify_by_id(selected_item_id);
                        }
                        // If neither lookup finds the id, notify_selected and the right panel keep
                        // their previous contents.
                        if (selected_notify != null)
                        {
                            notify_selected = selected_notify;
                            update_right_not_panel(notify_selected);
                            return;
                        }
                    }
                    else 
                    {
                        notify_selected = null;
                        update_right_not_panel(notify_selected);
                    }
                }
            }
        }
        /// <summary>
        /// запрет функции (предка) перемещения по дереbу
        /// Чтобы при клике не снималось выделение узла при перерука дерева
        /// </summary>
        private void treeNotifications_BeforeSelect(object sender, TreeViewCancelEventArgs e)
        {
            // Because every selection change is cancelled, the TreeView's own selected node never
            // follows clicks. Highlighting comes from CRNotifyTreeElem select and clear calls, and
            // the add and delete handlers read the chosen group through get_root_sel_type or
            // get_root_sel_type_we.
            e.Cancel = true;
        }

        /// <summary>
        /// Adds a notification under the group selected in either tree. For a regular group, it may
        /// first ask for a subtype, check a license flag or reject a duplicate subtype. It then
        /// builds the object with RCNotify.create and stores it with try_add_notif. For an event
        /// group, it offers the forms allowed for that base type and stores the chosen one with
        /// try_add_notif_we. On success, the new node is inserted, selected and shown in the right
        /// panel.
        /// </summary>
        private void toolBtnNoteAdd_Click(object sender, EventArgs e)
        {
            object note_add_subaddr = null;
            // Without a data layer or connection nothing can be stored, so the button does
            // nothing.
            if (fdata == null || db_conn == null) return;

            bool operation_res = false;
            string erm = "";

            RCNotifyType selected_type = RCNotify.enum_all_types(false, auth_key_func, auth_key_func2, auth_key_func3, auth_licensed_to)[0];

            CRNotifyTreeElem selected_root_type = null;
            RCNotify notify_add = null;

            cb_workflow.EnWeTypeBase selected_root_we_type = cb_workflow.EnWeTypeBase.EN_WE_BASE_TYPE_NOT_SET;
            cb_workflow.EnWeType selected_we_type = cb_workflow.EnWeType.EN_WE_TYPE_NOT_SET;
            CRNotifyTreeElem selected_we_root_type = null;
            cb_workflow.RCWeNotify we_notify_add = null;

            // A null selected_root_type means no group is selected in the regular tree. Only then
            // is the event tree asked, so at most one of the two branches below can run.
            selected_type = root_notifications.get_root_sel_type(out selected_root_type, auth_key_func, auth_key_func2, auth_key_func3, auth_licensed_to);
            if (selected_root_type == null)
            {
                selected_root_we_type = root_we_notifications.get_root_sel_type_we(out selected_we_root_type);
            }
            if (selected_root_type != null)
            {
                // ndoptional_string is the fourth argument to RCNotify.create. It stays empty
                // unless a subtype branch below fills it with the chosen text or a caption.
                string ndoptional_string = "";
                #region Работа с уведомлениями
                // This type cannot be added at all; the user gets an informational message and no
                // object is created.
                if (selected_type == RCNotifyType.NOTIFY_TYPE_ERR_PERIOD_MISS)
                {
                    base_utils.ShowInfoMessage("В версии 1.0.1 недоступно.\r\nБудет добавлено позже.", "");
                    return;
                }
                if (selected_type == RCNotifyType.NOTIFY_TYPE_MPSO_BEFORE)
                {
                    #region Получение параметров лицензионного ключа для определения параметров доступности "0.0.0.27 Сообщение о взятии или снятии с учета контрольно-кассовой техники, COXTO-010"
                    // The license check reads the current auth configuration. If the encoded key
                    // or the licensed-to value is empty, decode_key is skipped and proc_flags
                    // stays 0, so the check below rejects the add. If auth_cfg is null, the whole
                    // check is skipped and the add goes ahead.
                    RCLocalDbConfig db_not_cfg = new RCLocalDbConfig(db_conn);
                    RCAuthConfig auth_cfg = db_not_cfg.get_current_auth_config();
                    if (auth_cfg != null)
                    {
                        byte proc_flags = 0;
                        if (auth_cfg.EncodedKey != "" && auth_cfg.LicensedTo != "")
                        {
                            byte[] key_bytes = null;
                            DateTime key_bytes_dt = DateTime.MinValue;
                            CRAuthModel.decode_key(auth_cfg.EncodedKey, out key_bytes, out key_bytes_dt, out proc_flags);
                        }
                        // Worked values: proc_flags 3 gives 3 & 2 = 2, so the add is allowed;
                        // proc_flags 1 or 0 gives 0, so it is refused.
                        if ((proc_flags & 2) == 0)//если флаг не установлен
                        {
                            base_utils.ShowErrorMessage("Не поддерживается для вашего ключа лицензии.", "");
                            return;
                        }
                    }
                    #endregion Получение параметров лицензионного ключа для определения параметров доступности "0.0.0.27 Сообщение о взятии или снятии с учета контрольно-кассовой техники, COXTO-010"
                }
                if (selected_type == RCNotifyType.NOTIFY_TYPE_FNS_440)
                {
                    // The 440 and 311 types use the same dialog and parser and differ only in the
                    // EFnsVolumeType passed when the subtype list is built.
                    CFormSelFnsNoteType dlg_sel = new CFormSelFnsNoteType(RCNotifyFnsBase311440.enum_all_sub_types_to_strlist(EFnsVolumeType.FNS_VOLUME_440));
                    if (dlg_sel.ShowDialog() != DialogResult.OK) return;
                    // The dialog returns display text, and sub_type_from_str maps it back to the
                    // subtype value. That value is stored in the object-typed note_add_subaddr for
                    // RCNotify.create.
                    note_add_subaddr = RCNotifyFnsBase311440.sub_type_from_str(dlg_sel.get_result());
                }

                if (selected_type == RCNotifyType.NOTIFY_TYPE_FNS_311)
                {
                    CFormSelFnsNoteType dlg_sel = new CFormSelFnsNoteType(RCNotifyFnsBase311440.enum_all_sub_types_to_strlist(EFnsVolumeType.FNS_VOLUME_311));
                    if (dlg_sel.ShowDialog() != DialogResult.OK) return;
                    note_add_subaddr = RCNotifyFnsBase311440.sub_type_from_str(dlg_sel.get_result());
                }

                if (selected_type == RCNotifyType.NOTIFY_TYPE_PIF_NEW_STATUS)
                {
                    CFormSelFnsNoteType dlg_sel = new CFormSelFnsNoteType(RCNotifyPifNewStatus.enum_all_sub_types_to_strlist());
                    if (dlg_sel.ShowDialog() != DialogResult.OK) return;
                    note_add_subaddr = RCNotifyPifNewStatus.sub_type_from_str(dlg_sel.get_result());
                }
                if (selected_type == RCNotifyType.NOTIFY_TYPE_DELTA)
                {
                    // Delta and RFOIV have a fixed subtype and need no dialog.
                    note_add_subaddr = RCNotifyDeltaType.NOTIFY_DELTA_OUT_REPORT;
                }
                if (selected_type == RCNotifyType.NOTIFY_TYPE_KYC)
                {
                    CFormSelFnsNoteType dlg_sel = new CFormSelFnsNoteType(RCNotifyKyc.enum_all_sub_types_to_strlist());
                    if (dlg_sel.ShowDialog() != DialogResult.OK) return;
                    // The assignment inside the argument list stores the chosen text in
                    // ndoptional_string and also parses it into the subtype.
                    RCNotifyKycType selected_k_type = RCNotifyKyc.sub_type_from_str(ndoptional_string = dlg_sel.get_result());
                    note_add_subaddr = selected_k_type;
                    List<RCNotify> notyfy_list = new List<RCNotify>();
                    // All existing KYC notifications are scanned, and the first one whose
                    // not_sub_type equals the chosen subtype stops the add with a warning. This
                    // allows one KYC notification per subtype.
                    fdata.get_notificators(out notyfy_list, RCNotifyType.NOTIFY_TYPE_KYC);
                    for (int i = 0; i < notyfy_list.Count; i++)
                    {
                        if ((notyfy_list[i] as RCNotifyKyc).not_sub_type == selected_k_type)
                        {
                            base_utils.ShowInfoWarnMessage("В списке уведомлений уже есть уведомление с таким подтипом!", "");
                            return;
                        }
                    }
                }
                if (selected_type == RCNotifyType.NOTIFY_TYPE_NBKI)
                {
                    CFormSelFnsNoteType dlg_sel = new CFormSelFnsNoteType(RCNotifyNbki.enum_all_sub_types_to_strlist());
                    if (dlg_sel.ShowDialog() != DialogResult.OK) return;
                    string type_s = dlg_sel.get_result();
                    // Example: for a chosen subtype text T, ndoptional_string becomes the NBKI
                    // caption followed by ", " and T, while note_add_subaddr holds the parsed
                    // subtype.
                    ndoptional_string = RCNotify.get_not_caption_by_type(RCNotifyType.NOTIFY_TYPE_NBKI) + ", " + type_s;
                    note_add_subaddr = RCNotifyNbki.sub_type_from_str(type_s);
                }
                if (selected_type == RCNotifyType.NOTIFY_TYPE_NOTAR_234)
                {
                    CFormSelFnsNoteType dlg_sel = new CFormSelFnsNoteType(RCNotifyNotar234.enum_all_sub_types_to_strlist());
                    if (dlg_sel.ShowDialog() != DialogResult.OK) return;
                    note_add_subaddr = RCNotifyNotar234.sub_type_from_str(ndoptional_string = dlg_sel.get_result());
                }
                if (selected_type == RCNotifyType.NOTIFY_TYPE_5930)
                {
                    CFormSelFnsNoteType dlg_sel = new CFormSelFnsNoteType(RCNotify5930.enum_all_sub_types_to_strlist());
                    if (dlg_sel.ShowDialog() != DialogResult.OK) return;
                    RCNotify5930Type selected_k_type = RCNotify5930.sub_type_from_str(ndoptional_string = dlg_sel.get_result());
                    note_add_subaddr = selected_k_type;
                    List<RCNotify> notyfy_list = new List<RCNotify>();
                    // Same one-per-subtype rule as KYC, applied to the 5930 notifications.
                    fdata.get_notificators(out notyfy_list, RCNotifyType.NOTIFY_TYPE_5930);
                    for (int i = 0; i < notyfy_list.Count; i++)
                    {
                        if ((notyfy_list[i] as RCNotify5930).not_sub_type == selected_k_type)
                        {
                            base_utils.ShowInfoWarnMessage("В списке уведомлений уже есть уведомление с таким подтипом!", "");
                            return;
                        }
                    }
                }
                if (selected_type == RCNotifyType.NOTIFY_TYPE_AZV)
                {
                    CFormSelFnsNoteType dlg_sel = new CFormSelFnsNoteType(RCNotifyAZV.enum_all_sub_types_to_strlist());
                    if (dlg_sel.ShowDialog() != DialogResult.OK) return;
                    RCNotifyAZVType selected_k_type = RCNotifyAZV.sub_type_from_str(ndoptional_string = dlg_sel.get_result());
                    note_add_subaddr = selected_k_type;
                    List<RCNotify> notyfy_list = new List<RCNotify>();
                    // The duplicate scan runs for every subtype, but the condition lets
                    // NOTIFY_AZV_IN_CB_NEW through, so only the other AZV subtypes are limited to
                    // one.
                    fdata.get_notificators(out notyfy_list, RCNotifyType.NOTIFY_TYPE_AZV);
                    for (int i = 0; i < notyfy_list.Count; i++)
                    {
                        if ((notyfy_list[i] as RCNotifyAZV).not_sub_type == selected_k_type && selected_k_type != RCNotifyAZVType.NOTIFY_AZV_IN_CB_NEW)//NOTIFY_AZV_IN_CB_NEW дает создавать по несколько штук ;FTS-044 Подтверждение
                        {
                            base_utils.ShowInfoWarnMessage("В списке уведомлений уже есть уведомление с таким подтипом!", "");
                            return;
                        }
                    }
                }
                if (selected_type == RCNotifyType.NOTIFY_TYPE_RFOIV)
                {
                    note_add_subaddr = RCNotifyRFoivType.NOTIFY_RVOIV_OUT_REPORT;
                }
                if (selected_type == RCNotifyType.NOTIFY_TYPE_EPVV_BASE)
                {
                    CFormSelFnsNoteType dlg_sel = new CFormSelFnsNoteType(epvv_workflow.RCNotifyEpvv.enum_all_sub_types_to_strlist());
                    if (dlg_sel.ShowDialog() != DialogResult.OK) return;
                    epvv_workflow.RCNotifyEpvvType selected_k_type = epvv_workflow.RCNotifyEpvv.sub_type_from_str(dlg_sel.get_result());
                    // Here ndoptional_string is rebuilt from the parsed subtype with
                    // sub_type_to_str, not taken from the raw dialog text, and it is also used in
                    // the warning message.
                    ndoptional_string = epvv_workflow.RCNotifyEpvv.sub_type_to_str(selected_k_type);
                    note_add_subaddr = selected_k_type;
                    List<RCNotify> notyfy_list = new List<RCNotify>();
                    fdata.get_notificators(out notyfy_list, RCNotifyType.NOTIFY_TYPE_EPVV_BASE);
                    for (int i = 0; i < notyfy_list.Count; i++)
                    {
                        if ((notyfy_list[i] as epvv_workflow.RCNotifyEpvv).not_sub_type == selected_k_type)
                        {
                            // Only the two error subtypes are limited to one instance; any other
                            // EPVV subtype can be added again even when a match exists.
                            if (selected_k_type == epvv_workflow.RCNotifyEpvvType.NOTIFY_EPVV_OUT_BASIC_ERROR ||
                                selected_k_type == epvv_workflow.RCNotifyEpvvType.NOTIFY_EPVV_IN_ERROR)
                            {
                                base_utils.ShowInfoWarnMessage("Можно создать только одно уведомление с типом \"" + ndoptional_string + "\"!", "");
                                return;
                            }
                        }
                    }
                }
                if (selected_type == RCNotifyType.NOTIFY_TYPE_4936)
                {
                    CFormSelFnsNoteType dlg_sel = new CFormSelFnsNoteType(RCNotify4936.enum_all_sub_types_to_strlist());
                    if (dlg_sel.ShowDialog() != DialogResult.OK) return;
                    RCNotify4936Type selected_k_type = RCNotify4936.sub_type_from_str(ndoptional_string = dlg_sel.get_result());
                    note_add_subaddr = selected_k_type;
                    List<RCNotify> notyfy_list = new List<RCNotify>();
                    // One-per-subtype rule for the 4936 notifications, the same as for KYC.
                    fdata.get_notificators(out notyfy_list, RCNotifyType.NOTIFY_TYPE_4936);
                    for (int i = 0; i < notyfy_list.Count; i++)
                    {
                        if ((notyfy_list[i] as RCNotify4936).not_sub_type == selected_k_type)
                        {
                            base_utils.ShowInfoWarnMessage("В списке уведомлений уже есть уведомление с таким подтипом!", "");
                            return;
                        }
                    }
                }
                if (selected_type == RCNotifyType.NOTIFY_TYPE_FTS_1459)
                {
                    CFormSelFnsNoteType dlg_sel = new CFormSelFnsNoteType(RCNotifyFts1459.enum_all_sub_types_to_strlist());
                    if (dlg_sel.ShowDialog() != DialogResult.OK) return;
                    RCNotify1459Type selected_k_type = RCNotifyFts1459.sub_type_from_str(dlg_sel.get_result());
                    note_add_subaddr = selected_k_type;
                    List<RCNotify> notyfy_list = new List<RCNotify>();
                    fdata.get_notificators(out notyfy_list, RCNotifyType.NOTIFY_TYPE_FTS_1459);
                    for (int i = 0; i < notyfy_list.Count; i++)
                    {
                        // Only NOTIFY_FTS_1459_IN_ERR is limited to one; other 1459 subtypes pass
                        // the scan even when they match.
                        if ((notyfy_list[i] as RCNotifyFts1459).not_sub_type == selected_k_type &&
                             selected_k_type == RCNotify1459Type.NOTIFY_FTS_1459_IN_ERR)
                        {
                            base_utils.ShowInfoWarnMessage("В списке уведомлений уже есть уведомление с таким подтипом!", "");
                            return;
                        }
                    }
                }
                if (selected_type == RCNotifyType.NOTIFY_TYPE_SFR_2207)
                {
                    CFormSelFnsNoteType dlg_sel = new CFormSelFnsNoteType(ixvobex.RCNotifySfr2207.enum_all_sub_types_to_strlist());
                    if (dlg_sel.ShowDialog() != DialogResult.OK) return;
                    note_add_subaddr = ixvobex.RCNotifySfr2207.sub_type_from_str(dlg_sel.get_result());
                }
                if (selected_type == RCNotifyType.NOTIFY_TYPE_CB_VBK181)
                {
                    CFormSelFnsNoteType dlg_sel = new CFormSelFnsNoteType(ixvobex.RCNotifyVbk181.enum_all_sub_types_to_strlist());
                    if (dlg_sel.ShowDialog() != DialogResult.OK) return;
                    note_add_subaddr = ixvobex.RCNotifyVbk181.sub_type_from_str(dlg_sel.get_result());
                }
                if (selected_type == RCNotifyType.NOTIFY_TYPE_FNS_211)
                {
                    CFormSelFnsNoteType dlg_sel = new CFormSelFnsNoteType(RCNotifyFns211.enum_all_sub_types_to_strlist());
                    if (dlg_sel.ShowDialog() != DialogResult.OK) return;
                    note_add_subaddr = RCNotifyFns211.sub_type_from_str(dlg_sel.get_result());
                }
                if (selected_type == RCNotifyType.NOTIFY_TYPE_FNS_4512)
                {
                    CFormSelFnsNoteType dlg_sel = new CFormSelFnsNoteType(RCNotifyFns4512.enum_all_sub_types_to_strlist());
                    if (dlg_sel.ShowDialog() != DialogResult.OK) return;
                    RCNotify4512Type selected_k_type = RCNotifyFns4512.sub_type_from_str(dlg_sel.get_result());
                    note_add_subaddr = selected_k_type;
                    List<RCNotify> notyfy_list = new List<RCNotify>();
                    fdata.get_notificators(out notyfy_list, RCNotifyType.NOTIFY_TYPE_FNS_4512);
                    // The flag records whether an OUT_ERR notification already exists. Example:
                    // with one existing OUT_ERR entry, choosing OUT_ERR is refused, while choosing
                    // any other 4512 subtype is allowed.
                    bool fns_4512_1_1_1_2_exists = false;
                    for (int i = 0; i < notyfy_list.Count; i++)
                    {
                        if ((notyfy_list[i] as RCNotifyFns4512).not_sub_type == RCNotify4512Type.NOTIFY_FNS_4512_OUT_ERR)
                        {
                            fns_4512_1_1_1_2_exists = true;
                        }
                    }
                    if (selected_k_type == RCNotify4512Type.NOTIFY_FNS_4512_OUT_ERR & fns_4512_1_1_1_2_exists)
                    {
                        base_utils.ShowInfoWarnMessage("В списке уведомлений уже есть уведомление с таким подтипом!", "");
                        return;
                    }
                }

                // note_add_subaddr is null for types with no subtype step, and ndoptional_string
                // is empty unless a branch set it.
                notify_add = RCNotify.create(selected_type, db_conn, note_add_subaddr, ndoptional_string);
                try
                {
                    // The finally block calls try_end_db_work on every exit path. A
                    // RexBaseException is caught and ignored, which leaves operation_res false; if
                    // erm is still empty, no message is shown at the end.
                    fdata.begin_db_work(db_conn, BASE_DATA.BLOCK_REASON_NONE);
                    operation_res = fdata.try_add_notif(notify_add, out erm);
                    fdata.end_db_work();
                }
                catch (RexBaseException)
                {
                }
                finally
                {
                    fdata.try_end_db_work();
                }
                #endregion Работа с уведомлениями
            }
            // This branch runs only when the regular tree had no selected group and the event tree
            // returned one.
            if (selected_we_root_type != null)
            {
                #region Работа с Контролем бухгалтерской отчетности
                // The candidate forms for the base type are filtered with check_ability_by_type.
                List<EnWeType> avail_forms = RCWeNotify.get_types_by_base_type(selected_root_we_type);
                //Проверяем какие формы можно добавить
                for (int i = 0; i < avail_forms.Count; i++)
                {
                    if (RCWeNotify.check_ability_by_type(db_conn, avail_forms[i]) == false)
                    {
                        // The post-decrement keeps the loop on the element that moved into the
                        // removed slot. Example: with forms A, B, C and B rejected at i = 1,
                        // RemoveAt deletes B and i becomes 0, then the loop step brings i back to
                        // 1, so C is checked next.
                        avail_forms.RemoveAt(i--);
                    }
                }
                // If every form was filtered out, the user is told that nothing of this kind can
                // be added and no dialog is shown.
                if (avail_forms.Count == 0)
                {
                    base_utils.ShowInfoWarnMessage("В текущей версии пока невозможно добавить контролируемое событие данного типа.", "");
                    return;
                }
                CFormSelWeType dlg = new CFormSelWeType();
                dlg.avail_types = avail_forms;
                DialogResult dlg_res = dlg.ShowDialog();
                selected_we_type = dlg.selected_type;
                // The dialog's selected_type drives the outcome. EN_WE_TYPE_NOT_SET, for example
                // after a cancel, skips the add, and with erm empty nothing is reported.
                if (selected_we_type != cb_workflow.EnWeType.EN_WE_TYPE_NOT_SET)
                {
                    we_notify_add = RCWeNotify.create(selected_we_type, db_conn);
                    if (we_notify_add == null)
                    {
                        // A null from RCWeNotify.create leaves operation_res false, so this text
                        // is shown by the shared message block below.
                        erm = "Данный под-тип контролируемого события в текущей версии - не поддерживается.";
                    }
                    else
                    {
                        try
                        {
                            fdata.begin_db_work(db_conn, BASE_DATA.BLOCK_REASON_NONE);
                            operation_res = fdata.try_add_notif_we(we_notify_add, out erm);
                            fdata.end_db_work();
                        }
                        catch (RexBaseException)
                        {
                        }
                        finally
                        {
                            fdata.try_end_db_work();
                        }
                    }
                }
                #endregion Работа с Контролем бухгалтерской отчетности
            }
            #region Перерисовка и выделнение дерева событий
            // One result block serves both branches. A failure with text shows an error, and a
            // failure with empty erm, such as a cancelled dialog, stays silent.
            if (operation_res == false)
            {
                if (erm != "")
                {
                    base_utils.ShowErrorMessage(erm, "");
                }
            }
            else
            {
                // On success the new node is inserted into the existing tree instead of rebuilding
                // it. It gets the stored name, id and active state, carries the temporary mark if
                // set, is built with construct(null), and is added under the group. The group is
                // expanded and the node is selected, scrolled into view and shown in the right
                // panel.
                if (selected_root_type != null && notify_add != null)
                {
                    root_notifications.clear_all_selected_state();
                    //Новый элемент в дереве
                    selected_root_type.select();
                    CRNotifyTreeElem temp = new CRNotifyTreeElem(notify_add.name, selected_type, CRNotifyTreeElem.EnNotifyTreeElem.TREE_NODE_NOT_TYPE_ELEM, notify_add.id, notify_add.is_active, false);
                    if (notify_add.is_temporary)
                    {
                        temp.set_is_temporary(true);
                    }
                    temp.construct(null);
                    selected_root_type.add_child(temp);
                    selected_root_type.expand();
                    temp.select();
                    temp.get_item().EnsureVisible();
                    update_right_not_panel(notify_add);
                }
                else if (selected_we_root_type != null && we_notify_add != null)
                {
                    root_we_notifications.clear_all_selected_state();
                    //Новый элемент в дереве
                    selected_we_root_type.select();
                    // Event nodes take both the base type and the specific type, unlike regular
                    // nodes, which take only the notification type.
                    CRNotifyTreeElem temp = new CRNotifyTreeElem(we_notify_add.name, selected_root_we_type, selected_we_type, CRNotifyTreeElem.EnNotifyTreeElem.TREE_NODE_NOT_TYPE_ELEM, we_notify_add.id, we_notify_add.is_active, false);
                    if (we_notify_add.is_temporary)
                    {
                        temp.set_is_temporary(true);
                    }
                    temp.construct(null);
                    selected_we_root_type.add_child(temp);
                    selected_we_root_type.expand();
                    temp.select();
                    temp.get_item().EnsureVisible();
                    update_right_not_panel(we_notify_add);
                }
                else
                {
                    // A full redraw covers a success where neither group-and-object pair is
                    // available for a direct insert.
                    redraw_notify_tree();
                }
            }
            #endregion Перерисовка и выделнение дерева событий
        }

        /// <summary>
        /// Deletes the object held in notify_selected. It may be an RCNotify or an RCWeNotify, and
        /// each is detected with an as-cast. After the user confirms, the matching delete runs
        /// inside the database bracket. On success the node is removed by its logical id, the
        /// parent group is selected and scrolled into view, and the right panel is cleared.
        /// </summary>
        private void toolBtnNoteDel_Click(object sender, EventArgs e)
        {
            if (fdata == null || db_conn == null) return;
            int selected_item_id = -1;
            // With nothing selected there is nothing to delete, and no question is asked.
            if (notify_selected == null) return;

            RCNotify selected_notify = notify_selected as RCNotify;
            if (selected_notify != null)
            {
                selected_item_id = selected_notify.id;
                // A negative answer ends the handler before anything is changed.
                if (base_utils.ShowUserQuestion("Уверены, что нужно удалить \"" + selected_notify.name + "\"", false) == false) return;
            }
            RCNotifyType selected_type = RCNotifyType.NOTIFY_TYPE_NO_VALUE;
            CRNotifyTreeElem selected_root_type = null;
            bool operation_res = false;
            string erm = "";

            cb_workflow.EnWeTypeBase selected_root_we_type = cb_workflow.EnWeTypeBase.EN_WE_BASE_TYPE_NOT_SET;
            CRNotifyTreeElem selected_we_root_type = null;
            cb_workflow.RCWeNotify selected_wenotify = notify_selected as cb_workflow.RCWeNotify;
            if (selected_wenotify != null)
            {
                selected_item_id = selected_wenotify.id;
                if (base_utils.ShowUserQuestion("Уверены, что нужно удалить \"" + selected_wenotify.name + "\"", false) == false) return;
            }

            if (selected_notify != null)
            {
                // The parent group is taken from the current tree selection. If no group is
                // reported, the handler returns without deleting anything.
                selected_type = root_notifications.get_root_sel_type(out selected_root_type, auth_key_func, auth_key_func2, auth_key_func3, auth_licensed_to);
                if (selected_root_type == null)
                {
                    return;
                }
                try
                {
                    fdata.begin_db_work(db_conn, BASE_DATA.BLOCK_REASON_NONE);
                    operation_res = fdata.try_delete_notif(selected_notify, out erm);
                    fdata.end_db_work();
                    if (operation_res == true)
                    {
                        root_notifications.clear_all_selected_state();
                        // The node is found by the id captured from the notification object,
                        // limited to element nodes, so group nodes with the same number are not
                        // touched.
                        selected_root_type.remove_child_by_logical_id(selected_item_id, CRNotifyTreeElem.EnNotifyTreeElem.TREE_NODE_NOT_TYPE_ELEM);
                        selected_root_type.select();
                        selected_root_type.get_item().EnsureVisible();
                        update_right_not_panel(null);
                    }
                }
                catch (RexBaseException)
                {
                }
                finally
                {
                    fdata.try_end_db_work();
                }
            }
            if (selected_wenotify != null)
            {
                // Same flow for event notifications, using the event tree root and
                // try_delete_we_notif.
                selected_root_we_type = root_we_notifications.get_root_sel_type_we(out selected_we_root_type);
                if (selected_we_root_type == null)
                {
                    return;
                }
                try
                {
                    fdata.begin_db_work(db_conn, BASE_DATA.BLOCK_REASON_NONE);
                    operation_res = fdata.try_delete_we_notif(selected_wenotify, out erm);
                    fdata.end_db_work();
                    if (operation_res == true)
                    {
                        root_we_notifications.clear_all_selected_state();
                        selected_we_root_type.remove_child_by_logical_id(selected_item_id, CRNotifyTreeElem.EnNotifyTreeElem.TREE_NODE_NOT_TYPE_ELEM);
                        selected_we_root_type.select();
                        selected_we_root_type.get_item().EnsureVisible();
                        update_right_not_panel(null);
                    }
                }
                catch (RexBaseException)
                {
                }
                finally
                {
                    fdata.try_end_db_work();
                }
            }
            // A failed delete with an empty erm, for example after a caught RexBaseException,
            // shows nothing.
            if (operation_res == false && erm != "")
            {
                base_utils.ShowErrorMessage(erm, "");
            }
        }

        /// <summary>
        /// Sets the "own address" and "subject" checkboxes from the current field texts. A field
        /// that is empty after trimming is unchecked and disabled. Example: an address of "  " is
        /// unchecked, disabled and cleared to "". A whitespace-only subject is unchecked and
        /// disabled but keeps its text.
        /// </summary>
        private void update_cb_not_addr_status()
        {
            if (edtNoteAddrTo.Text.Trim() == "")
            {
                cbUseOwnNotAddr.Checked = false;
                edtNoteAddrTo.Text = "";
                edtNoteAddrTo.Enabled = false;
            }
            else
            {
                cbUseOwnNotAddr.Checked = true;
                edtNoteAddrTo.Enabled = true;
            }
            if (edtNoteSubject.Text.Trim() == "")
            {
                cbUseNoteSubject.Checked = false;
                edtNoteSubject.Enabled = false;
            }
            else
            {
                cbUseNoteSubject.Checked = true;
                edtNoteSubject.Enabled = true;
            }
        }
        /// <summary>
        /// Перегонка всех интерфейсных контролов в свойства уведомления слежения за файлами-событий
        /// </summary>
        /// <param name="target_not"></param>
        /// <returns></returns>
        private bool ctrls_to_we_notify(RCWeNotify target_not, out string err_msg)
        {
            // The common fields at the end are written only when the file-check validation passes.
            // Fields assigned before a failing check stay on target_not even when false is
            // returned.
            err_msg = "";
            target_not.is_active = cbNotifyActive.Checked;
            // Each as-cast yields null unless target_not is of that class, and only the blocks
            // whose cast succeeded copy their controls.
            RCWeNotify440ENS_SmevWaitSend smev_s = target_not as RCWeNotify440ENS_SmevWaitSend;
            RCWeNotify440ENS_SmevWaitAck smev_a = target_not as RCWeNotify440ENS_SmevWaitAck;
            RCWeNotify440ENS_SmevWaitIzvtub smev_i = target_not as RCWeNotify440ENS_SmevWaitIzvtub;
            RCWeNotify440ENS_SmevWaitKvitAfn smev_k = target_not as RCWeNotify440ENS_SmevWaitKvitAfn;
            RCWeNotify440ENS_SmevCheckAdapterDirs smev_d = target_not as RCWeNotify440ENS_SmevCheckAdapterDirs;
            RCWeNotify440ENS_SmevCheckAdapterOverFlowDirs smev_of = target_not as RCWeNotify440ENS_SmevCheckAdapterOverFlowDirs;
            RCWeNotifyOther_CheckFileDir other_cfd = target_not as RCWeNotifyOther_CheckFileDir;
            //Скалярные параметры
            if (smev_k != null)
            {
                // The numeric control's decimal Value is cast to int, which drops any fractional
                // part, for example 2.7 becomes 2.
                smev_k.wait_min = (int)edtWEWaitKvitArchMin.Value;
                smev_k.show_files_list = cbShowFilesWaitKvitArchSmev.Checked;
            }
            if (smev_s != null)
            {
                smev_s.wait_min = (int)edtWeSmevWaitSendMin.Value;
                smev_s.show_files_list = cbShowFilesSmevWaitSend.Checked;
            }
            if (smev_a != null)
            {
                smev_a.wait_min = (int)edtWeSmevAckHours.Value;
                smev_a.show_files_list = cbShowFilesSmevWaitAck.Checked;
            }
            if (smev_i != null)
            {
                smev_i.wait_min = (int)edtWe440WaitIzvtubMin.Value;
                smev_i.show_files_list = cbShowFilesWaitIzvt.Checked;
            }
            if (smev_d != null)
            {
                smev_d.send_on_restore_active = cbSendOnRestore.Checked;
            }
            if (smev_of != null)
            {
                smev_of.check_cba_in_dir_size = cbOFcheck_in_cba.Checked;
                smev_of.check_arch_in_dir_size = cbOFcheck_in_ach_dir.Checked;
                smev_of.check_msg_dir_size = cbOFcheck_int_msg_dir.Checked;
            }
            if (other_cfd != null)
            {
                other_cfd.search_file_path_mask = edtWeFileSearchMask.Text;
                // The move path is stored only when moving instead of deleting is checked;
                // otherwise dest_file_dir is set to an empty string.
                if (cbWeMoveFileInstedDelete.Checked == true)
                {
                    other_cfd.dest_file_dir = edtWeFileMovePath.Text;
                    // Validation order is move path, then body text, then search mask. The first
                    // empty value returns false with its message in err_msg.
                    if (other_cfd.dest_file_dir.Trim() == "")
                    {
                        err_msg = "Введите путь для переноса файла!";
                        return false;
                    }
                }
                else
                {
                    other_cfd.dest_file_dir = "";
                }
                other_cfd.user_body_text = edtWeBodyText.Text;
                if (other_cfd.user_body_text.Trim() == "")
                {
                    err_msg = "Необходимо ввести текст уведомления!";
                    return false;
                }
                if (other_cfd.search_file_path_mask.Trim() == "")
                {
                    err_msg = "Необходимо ввести маску поиска файла!";
                    return false;
                }
            }

            // The address is stored exactly as typed. The subject is trimmed, so a subject of "  "
            // is stored as an empty string.
            if (edtNoteAddrTo.Text != "") target_not.to_addr = edtNoteAddrTo.Text;
            else target_not.to_addr = "";
            if (edtNoteSubject.Text != "") target_not.to_subj = edtNoteSubject.Text.Trim();
            else target_not.to_subj = "";
            // is_temporary is cleared on every successful transfer, and the name is copied from
            // edtNot_name without trimming.
            target_not.is_temporary = false;
            target_not.name = edtNot_name.Text;
            return true;
        }
        #endregion Events
        #endregion Code for deal with notifications
    }
}
