/*
 * Part of the main form that fills two screens and reads back three settings groups.
 * redraw_notify_tree rebuilds the notifications tree from fdata, with one root for RCNotify types
 * and one for workflow base types. The form-tag handlers read and write tags through fdata and
 * db_conn, wrap each database call in begin_db_work and end_db_work, and then call
 * reload_tags_section. Edits to calendar infos are held in tmp_cal_infos between the selection
 * handler and the save handler. The ctrls_to_* methods copy control values into new config
 * objects, and the first two also report errors through err_msg.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cb_workflow;
using ICSharpCode.SharpZipLib.Zip;
using System.Windows.Forms;


namespace ixvobex {
	partial class CFormWerba : Form
	{
    /// <summary>
    /// Builds every node from scratch on each call and replaces the whole tree. A notifier type
    /// node gets one child per notifier, and a notifier can get its own children (tags, rules or
    /// sub-forms). A copy of the first notifier found, in type order, is selected and passed to
    /// update_right_not_panel.
    /// </summary>
    public void redraw_notify_tree() {

            // With no form data, the tree, both stored roots and the right panel are cleared, so
            // no nodes from an earlier form stay visible.
            if (fdata == null)
            {
                treeNotifications.Nodes.Clear();
                root_notifications = null;
                root_we_notifications = null;
                update_right_not_panel(null);
                return;
            }

            // These stay null when no type has any notifier, and that chooses the fallback
            // selection further down.
            RCNotify first = null;
            CRNotifyTreeElem first_node = null;
            // The tag collection is used only to sort tag ids and turn them into node names. The
            // pif collection is fetched here but not read in this method.
            RCTagCollection tgs = fdata.get_form_tags(false);
            RCPifCollection pifs = fdata.get_pifs_collection();

            CRNotifyTreeElem root = new CRNotifyTreeElem("", RCNotifyType.NOTIFY_TYPE_NO_VALUE,
                CRNotifyTreeElem.EnNotifyTreeElem.TREE_NODE_NOT_TYPE_MAIN_ROOT,
                -1, true, false);

            CRNotifyTreeElem root_we = new CRNotifyTreeElem("", cb_workflow.EnWeTypeBase.EN_WE_BASE_TYPE_NOT_SET,
                            cb_workflow.EnWeType.EN_WE_TYPE_NOT_SET,
                CRNotifyTreeElem.EnNotifyTreeElem.TREE_NODE_NOT_TYPE_MAIN_ROOT,
                    -1, false, false);

            // Which notifier types appear depends on the auth key functions and auth_licensed_to
            // passed in here. Only the types in this list get a node.
            List<RCNotifyType> l_types = RCNotify.enum_all_types(true, this.auth_key_func, this.auth_key_func2, this.auth_key_func3, auth_licensed_to);
            List<cb_workflow.EnWeTypeBase> l_we_base_types = cb_workflow.RCWeNotify.enum_all_base_types();

            // types[i] matches l_types[i], and wf_types[i] matches l_we_base_types[i]. The fetch
            // loops and the selection loop below depend on these matching indexes.
            CRNotifyTreeElem[] types = new CRNotifyTreeElem[l_types.Count];
            for (int i = 0; i < l_types.Count; i++)
            {
                types[i] = new CRNotifyTreeElem("", l_types[i], CRNotifyTreeElem.EnNotifyTreeElem.TREE_NODE_NOT_TYPE_ROOT,
                                -1, true, false);
            }

            CRNotifyTreeElem[] wf_types = new CRNotifyTreeElem[l_we_base_types.Count];
            for (int i = 0; i < l_we_base_types.Count; i++)
            {
                wf_types[i] = new CRNotifyTreeElem("", l_we_base_types[i], cb_workflow.EnWeType.EN_WE_TYPE_NOT_SET,
                                         CRNotifyTreeElem.EnNotifyTreeElem.TREE_NODE_NOT_TYPE_ROOT,
                                     -1, true, false);
            }

            for (int i = 0; i < types.Length; i++)
            {
                List<RCNotify> notifiers;
                // Fills the notifiers list with only those of type l_types[i].
                fdata.get_notificators(out notifiers, l_types[i]);


                for (int j = 0; j < notifiers.Count; j++)
                {
                    CRNotifyTreeElem notif_node = new CRNotifyTreeElem(notifiers[j].name, l_types[i],
                        CRNotifyTreeElem.EnNotifyTreeElem.TREE_NODE_NOT_TYPE_ELEM, (int)notifiers[j].id, notifiers[j].is_active, false);

                    if (notifiers[j].is_temporary)
                    {
                        notif_node.set_is_temporary(true);
                    }

                    // Set only once, by the first notifier of the first type that has any, so
                    // later notifiers never change it.
                    if (first == null)
                    {
                        first = RCNotify.create_by_copy(notifiers[j]);
                        first_node = notif_node;
                    }

                    // This is an else-if chain, so a notifier gets children from one source only,
                    // checked in this order: tags, then rules, then sub-forms.
                    if (notifiers[j].get_is_may_have_okud_form())
                    {
                        List<int> tag_ids;
                        notifiers[j].get_tag_ids(out tag_ids);
                        // Sorted through the tag collection, so the tag children appear in the
                        // order that sort_id_list sets rather than the notifier's own order.
                        tgs.sort_id_list(tag_ids);

                        for (int k = 0; k < tag_ids.Count(); k++)
                        {
                            CRNotifyTreeElem tag_node = new CRNotifyTreeElem(tgs.get_tag_name_by_id(tag_ids[k]),
                                l_types[i], CRNotifyTreeElem.EnNotifyTreeElem.TREE_NODE_NOT_TYPE_TAG_ELEM, tag_ids[k],
                                                  true, false);

                            // Child nodes attach themselves by calling construct with their
                            // parent. They are built before notif_node.construct(null) runs
                            // further down.
                            tag_node.construct(notif_node);
                        }
                    }
                    else if (notifiers[j].is_may_have_related_rules())
                    {
                        List<string> rule_guids = new List<string>();
                        notifiers[j].get_rules_guids(out rule_guids);
                        for (int k = 0; k < rule_guids.Count(); k++)
                        {
                            string rname = fdata.get_rule_name_by_guid(rule_guids[k]);
                            // A rule guid that maps to an empty name gets no node. A rule node has
                            // id -1 and keeps its guid in logical_str_id instead.
                            if (rname != "")
                            {
                                var tag_node = new CRNotifyTreeElem(rname, l_types[i], CRNotifyTreeElem.EnNotifyTreeElem.TREE_NODE_NOT_TYPE_TAG_ELEM, -1, true, false);
                                tag_node.logical_str_id = rule_guids[k];
                                tag_node.construct(notif_node);
                            }
                        }
                    }
                    else if (notifiers[j].is_may_have_sub_forms())
                    {
                        List<string> sub_forms = new List<string>();
                        notifiers[j].get_active_sub_forms(out sub_forms);
                        for (int k = 0; k < sub_forms.Count(); k++)
                        {
                            var tag_node = new CRNotifyTreeElem(sub_forms[k], l_types[i], CRNotifyTreeElem.EnNotifyTreeElem.TREE_NODE_NOT_TYPE_TAG_ELEM, -1, true, false);
                            // A sub-form node also has id -1 and is identified by sub_form_name.
                            tag_node.sub_form_name = sub_forms[k];
                            tag_node.construct(notif_node);
                        }
                    }

                    // The notifier node is constructed only after all its children exist. It is
                    // then added to its type node.
                    notif_node.construct(null);
                    types[i].add_child(notif_node);
                }

                // The type node is constructed after all its notifiers are added, then expanded.
                types[i].construct(null);
                types[i].expand_all();
            }

            // WE

            for (int i = 0; i < wf_types.Length; i++)
            {
                List<cb_workflow.RCWeNotify> notifiers;
                // Workflow notifiers get no child nodes. Each node carries both the base type and
                // the notifier's own get_type value.
                fdata.get_we_notifications_by_base_type(out notifiers, l_we_base_types[i]);

                for (int j = 0; j < notifiers.Count; j++)
                {
                    CRNotifyTreeElem notif_node = new CRNotifyTreeElem(notifiers[j].name, l_we_base_types[i],
                        notifiers[j].get_type, CRNotifyTreeElem.EnNotifyTreeElem.TREE_NODE_NOT_TYPE_ELEM, notifiers[j].id, notifiers[j].is_active, false);

                    if (notifiers[j].is_temporary)
                    {
                        notif_node.set_is_temporary(true);
                    }

                    notif_node.construct(null);
                    wf_types[i].add_child(notif_node);
                }

                wf_types[i].construct(null);
                wf_types[i].expand_all();
            }

            // When a first notifier exists, the type node whose type equals first.get_n_type() is
            // selected and expanded. first_node is then selected last, so the notifier is what
            // ends up selected.
            if (first != null)
            {
                for (int i = 0; i < l_types.Count; i++)
                {
                    if (first.get_n_type() == l_types[i])
                    {
                        types[i].select();
                        types[i].expand_all();
                    }
                }
                first_node.select();
            }
            else
            {
                // This path indexes types[0], so it relies on enum_all_types returning at least
                // one type whenever no notifier exists.
                types[0].select();
                types[0].expand_all();
            }

            // Type nodes are attached to their roots only after selection is done. The root is
            // constructed last.
            for (int i = 0; i < types.Length; i++)
            {
                root.add_child(types[i]);
            }
            root.construct(null);

            for (int i = 0; i < wf_types.Length; i++)
            {
                root_we.add_child(wf_types[i]);
            }
            root_we.construct(null);

            // The old nodes are cleared first, then the notifications root is added, then the
            // workflow root, so they appear in that order. set_wnd_tree is called only after each
            // root's item is in the TreeView.
            treeNotifications.Nodes.Clear();
            treeNotifications.Nodes.Add(root.get_item());
            root.set_wnd_tree(this.treeNotifications);
            root.get_item().Expand();

            treeNotifications.Nodes.Add(root_we.get_item());
            root_we.set_wnd_tree(this.treeNotifications);
            root_we.get_item().Expand();

            // Storing the new roots lets other members of the form reach the tree that is showing
            // now.
            root_notifications = root;
            root_we_notifications = root_we;

            // Receives the copy made with create_by_copy, or null when no notifier exists.
            update_right_not_panel(first);

            toolBtnPifDaily.Visible = false;

            root.get_item().EnsureVisible();
        }


        private void label3_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Closes the form.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            this.Close();
        }

 
        /// <summary>
        /// Uses the list text as the tag name to look up the tag. It fills the stats box from
        /// calculate_stat(db_conn), fills the name and okud edits, and rebuilds the calendar-info
        /// state. It does nothing while nothing is selected.
        /// </summary>
        private void lbFormNames_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (fdata == null)
                return;

            if (lbFormNames.SelectedIndex >= 0)
            {
                RCTagCollection tgs = fdata.get_form_tags(true);
                string tname = lbFormNames.Items[lbFormNames.SelectedIndex].ToString();
                RCFormTag tt = tgs.get_tag_by_name(tname);

                string txt = tt.calculate_stat(db_conn);
                textBoxTagFormProp.Text = txt;

                edtOkud.Text = tt.get_okud();
                edtFormName.Text = tt.get_name();

                // tmp_cal_infos holds new RCFormTagCalendarInfo objects built from the tag's
                // infos, and combo entry i matches tmp_cal_infos[i]. btnFormSave_Click reads this
                // list back.
                tmp_cal_infos.Clear();
                this.cmbPeriodicType.Items.Clear();
                // Whether info 0 exists decides if the periodic group is shown. For example, a tag
                // with two infos gives two combo entries; entry 0 is selected and its values are
                // loaded into the controls by CalInfoToCtrls.
                if (tt.get_cal_info(0) != null)
                {
                    for (int i = 0; i < tt.get_cal_info_count(); i++)
                    {
                        this.tmp_cal_infos.Add(new RCFormTagCalendarInfo(tt.get_cal_info(i)));
                        this.cmbPeriodicType.Items.Add(RCFormTagCalendarInfo.EnFormCircleToStr(this.tmp_cal_infos[i].get_f_circle()));
                    }

                    this.cmbPeriodicType.SelectedIndex = 0;
                    this.CalInfoToCtrls(this.tmp_cal_infos[0]);
                    gbFormPereodical.Visible = true;
                }
                else
                {
                    gbFormPereodical.Visible = false;
                }

                update_lb_per();
            }
        }

        /// <summary>
        /// Looks up the selected tag by name and returns if it is not found. It deletes only after
        /// the user confirms.
        /// </summary>
        private void btnFormDel_Click(object sender, EventArgs e)
        {
            if (lbFormNames.SelectedIndex >= 0)
            {
                string tname = lbFormNames.Items[lbFormNames.SelectedIndex].ToString();
                RCFormTag tt = fdata.get_form_tags(false).get_tag_by_name(tname);
                if (tt == null) return;

                if (base_utils.ShowUserQuestion("Вы собираетесь удалить форму '" + tname + "'\r\n" + 
                    "Удаление формы повлечет удаление всех связей с другими обьектами,\r\n" +
                    "такими как - события, правила, сообщения.\r\n" +
                    "Вы согласны?", false))
                {

                    // begin_db_work and end_db_work bracket the database call. The save and add
                    // handlers use the same pairing.
                    fdata.begin_db_work(db_conn, 0);
                    bool bres = fdata.delete_form_tag_by_id(tt.get_id());
                    fdata.end_db_work();

                    if (!bres)
                    {
                        base_utils.ShowErrorMessage("Не удалось выполнить удаление. Смотрите лог событий для диагонстики.",
                            "");
                    }

                    // Runs whether or not the delete succeeded, and passes -1 instead of a tag id.
                    this.reload_tags_section(-1);
                }
            }
        }

        /// <summary>
        /// Builds a new RCFormTag from the listed tag and applies the edited name, okud and
        /// calendar infos to it before saving.
        /// </summary>
        private void btnFormSave_Click(object sender, EventArgs e)
        {
            if (lbFormNames.SelectedIndex >= 0)
            {

                RCTagCollection tgs = fdata.get_form_tags(true);
                string tname = lbFormNames.Items[lbFormNames.SelectedIndex].ToString();
                RCFormTag tt = new RCFormTag(tgs.get_tag_by_name(tname));
                if (tt == null) return;

                string new_form_name = edtFormName.Text;
                string new_form_okud = edtOkud.Text;

                bool b_changes_cancel = false;
                // The user is asked only when the name or okud text differs from the tag.
                // Declining skips the save and reloads with -1, which also drops any calendar
                // edits.
                if (new_form_name != tt.get_name() || new_form_okud != tt.get_okud())
                {
                    b_changes_cancel = base_utils.ShowUserQuestion("Вы ввели новые параметры для 'формы', которые повлияют на алгоритм выполнения правил а также на\r\n"+
                        "отображение фильтров в интерфейсе. Вы согласны?", false) == false;
                }

                if (!b_changes_cancel)
                {
                    // Without a usable combo selection, the tag's calendar infos are set to null
                    // instead of being taken from tmp_cal_infos.
                    if (this.cmbPeriodicType.SelectedIndex == -1 || this.cmbPeriodicType.Items.Count == 0 || this.cmbPeriodicType.SelectedIndex >= this.tmp_cal_infos.Count)
                    {
                        tt.set_cal_infos(null);
                    }
                    else
                    {
                        // One of the two margin radio buttons must be checked before the calendar
                        // info can be saved.
                        if (!this.rbMarginBefore.Checked && !this.rbMarginImpact.Checked)
                        {
                            base_utils.ShowErrorMessage("Выберите из 2 значение (не позднее, в назначенный день)!", "");
                            return;
                        }

                        // The values now in the controls are written into the selected slot first,
                        // so the check below includes them.
                        this.tmp_cal_infos[this.cmbPeriodicType.SelectedIndex] = CtrlsToCalInfo();
                        string err_msg = "";
                        // The loop stops at the first info whose check fails, so err_msg holds
                        // only that one message.
                        for (int i = 0; i < this.tmp_cal_infos.Count; i++)
                        {
                            if (!this.tmp_cal_infos[i].check(out err_msg))
                                break;
                        }

                        if (err_msg != "")
                        {
                            base_utils.ShowErrorMessage(err_msg, "");
                            return;
                        }

                        // Copies the list into an array, the form set_cal_infos takes.
                        RCFormTagCalendarInfo[] cals = new RCFormTagCalendarInfo[this.tmp_cal_infos.Count];
                        for (int i = 0; i < cals.Length; i++) cals[i] = this.tmp_cal_infos[i];

                        tt.set_cal_infos(cals);


                    }

                    fdata.begin_db_work(db_conn, 0);
                    
                    // The name and okud are trimmed here. The comparison above used the untrimmed
                    // text.
                    tt.set_new_name(new_form_name.Trim());
                    tt.set_new_okud(new_form_okud.Trim());
                    string edb = "";
                    // save_tag reports failure through its return value and may give database
                    // error text in edb. On failure that text is shown if present and the section
                    // reloads with -1; on success it reloads with the saved tag's id.
                    bool bres = fdata.save_tag(tt, out edb);
                    fdata.end_db_work();

                    if (!bres)
                    {
                        if (edb != "")
                        {
                            base_utils.ShowErrorMessage("Обьект не сохранен, - " + edb, "");
                        }
                        else
                        {
                            base_utils.ShowErrorMessage("Обьект не сохранен!", "");
                        }

                        this.reload_tags_section(-1);
                    }
                    else
                    {
                        this.reload_tags_section(tt.get_id());
                    }
                }
                else
                {   
                    this.reload_tags_section(-1);
                }
            }
        }

        /// <summary>
        /// A new tag is built from the okud picked in CFormSelNewForm. Cancelling the dialog does
        /// nothing.
        /// </summary>
        private void btnFormAdd_Click(object sender, EventArgs e)
        {
            CFormSelNewForm frm = new CFormSelNewForm();
            
           
            if (frm.ShowDialog() == DialogResult.OK)
            {
                RCFormTag tt = new RCFormTag(frm.result_okud);
                // The id comes from the s_tags_tag_id_seq sequence through db_conn, is cast to
                // int, and is taken before the begin_db_work bracket.
                tt.set_id((int)db_conn.get_seq_and_incr("s_tags_tag_id_seq", true));

                fdata.begin_db_work(db_conn, 0);
                string edb;
                // When try_add_tag fails, its error text is shown as is. When it succeeds, the
                // section reloads with the new tag's id.
                bool bres = fdata.try_add_tag(tt, out edb);
                fdata.end_db_work();

                if (!bres)
                {
                    base_utils.ShowErrorMessage(edb, "");
                }
                else
                {
                    this.reload_tags_section(tt.get_id());
                }

            }
            else return;
        }
       


        /// <summary>
        /// Turns all six SMTP and mail-account edits on or off together to match the checkbox.
        /// </summary>
        private void cbUseNotes_CheckStateChanged(object sender, EventArgs e)
        {
            if (cbUseNotes.Checked)
            {
                edt_noter_smtp_host.Enabled = true;
                edt_noter_smtp_port.Enabled = true;
                edt_noter_user_from.Enabled = true;
                edt_noter_user_name_login.Enabled = true;
                edt_noter_user_pwd.Enabled = true;
                edt_noter_user_to.Enabled = true;
            }
            else
            {
                edt_noter_smtp_host.Enabled = false;
                edt_noter_smtp_port.Enabled = false;
                edt_noter_user_from.Enabled = false;
                edt_noter_user_name_login.Enabled = false;
                edt_noter_user_pwd.Enabled = false;
                edt_noter_user_to.Enabled = false;
            }
        }


        /// <summary>
        /// Each backup directory is set only when its checkbox is checked; otherwise it keeps the
        /// config's default. An empty err_msg means the input was accepted. The object is returned
        /// even when err_msg is set, so callers must check err_msg.
        /// </summary>
        protected RCFts1459Config ctrls_to_fts1459_config(out string err_msg)
        {
            err_msg = "";
            RCFts1459Config res = new RCFts1459Config();

            if (cb1459UseBackupInArch.Checked)
            {
                res.set_dir_backup_in_arch(edt1459DirBackupInArch.Text);
            }
            if (cb1459UseBackupInDts.Checked)
            {
                res.set_dir_backup_in_dts(edt1459DirBackupInDTS.Text);
            }
            if (cb1459UseDirBackupOutKvits.Checked)
            {
                res.set_dir_backup_out_kvits(edt1459DirBackupOutKvits.Text);
            }
            if (cb1459UseDirBackupOutArchs.Checked)
            {
                res.set_dir_backup_out_arch(edt1459DirBackupOutArchs.Text);
            }
            if (cb1459UseBackupOutArchSend.Checked)
            {
                res.set_dir_backup_out_arch_send(edt1459DirBackupOutArchSend.Text);
            }
            if (cb1459UseDirBackupInKvits.Checked)
            {
                res.set_dir_backup_in_kvits(edt1459DirBackupInKvits.Text);
            }

            if (cb1459UseBackupInArchSF.Checked)
            {
                res.set_dir_backup_in_arch_sf(edt1459DirBackupInArchSF.Text);
            }
            if (cb1459UseBackupInDtsSF.Checked)
            {
                res.set_dir_backup_in_sf(edt1459DirBackupInSF.Text);
            }
            if (cb1459UseDirBackupOutKvitsSF.Checked)
            {
                res.set_dir_backup_out_kvits_sf(edt1459DirBackupOutKvitsSF.Text);
            }
            if (cb1459UseDirBackupOutArchsSF.Checked)
            {
                res.set_dir_backup_out_arch_sf(edt1459DirBackupOutArchsSF.Text);
            }
            if (cb1459UseBackupOutArchSendSF.Checked)
            {
                res.set_dir_backup_out_arch_send_sf(edt1459DirBackupOutArchSendSF.Text);
            }
            if (cb1459UseDirBackupInKvitsSF.Checked)
            {
                res.set_dir_backup_in_kvits_sf(edt1459DirBackupInKvitsSF.Text);
            }

            res.auto_upload_trigger_file_mask_dt = edt1459AutogenUploadTriggerFileDT.Text;
            res.auto_upload_trigger_file_mask_sf = edt1459AutogenUploadTriggerFileSF.Text;

            res.autogen_last_prev_work_day = cb1459AutoGenIncPrevWorkDay.Checked;

            string ctxt = tb1459AutogenTime.Text;
            // Only a five-character "HH:MM" text whose parts are numbers is taken. For any other
            // text the hour and minute keep their defaults, which the range check below then judges.
            int hh, mm;
            if (ctxt.Length == 5 && int.TryParse(ctxt.Substring(0, 2), out hh) && int.TryParse(ctxt.Substring(3, 2), out mm))
            {
                res.autogen_curr_day_hh = hh;
                res.autogen_curr_day_mm = mm;
            }

            res.check_in_es_spaces = this.cb1459CheckInEsSpaces.Checked;

            // The time range is checked only when autogen_last_prev_work_day is off and the daily
            // time box is checked. The hour must be 1 to 22 and the minute 0 to 59, so "07:30"
            // passes and "23:00" fails. When the daily box is unchecked, both are zeroed. When
            // autogen_last_prev_work_day is on, the parsed time is kept without checking.
            if (!res.autogen_last_prev_work_day)
            {
                if (cb1459autogen_daily_time.Checked)
                {
                    if (res.autogen_curr_day_hh > 22 || res.autogen_curr_day_hh < 1)
                    {
                        err_msg = "Неправильное значение параметра - время выгрузки входящих архивов 1459!";
                        // Returning here skips the assignments from cb1459NoKoFlag onward, so
                        // those fields keep their defaults in the returned object.
                        return res;
                    }

                    if (res.autogen_curr_day_mm > 59 || res.autogen_curr_day_mm < 0)
                    {
                        err_msg = "Неправильное значение параметра - время выгрузки входящих архивов 1459!"; 
                        return res;
                    }
                }
                else
                {
                    res.autogen_curr_day_mm = 0;
                    res.autogen_curr_day_hh = 0;
                }
            }

            res.dir_backup_out_arch_no_ko_flag = cb1459NoKoFlag.Checked;
            res.dir_backup_out_arch_no_ko_flag_sf = cb1459NoKoFlagSF.Checked;
            res.check_out_dt_dir = cb1459NoCheckDtOutDir.Checked;
            res.check_in_fts_arch_signature_sign = cb1459CheckInFtsArchSign.Checked;
            res.check_in_fts_es_ukep_sign = cb1459CheckInEsUkep.Checked;

            // If either trigger mask is set, both must be set and they must differ. The two
            // messages cannot both fire: the first needs one mask empty, and the second then needs
            // both empty, which the outer test excludes.
            if (res.auto_upload_trigger_file_mask_dt != "" || res.auto_upload_trigger_file_mask_sf != "")
            {
                if (res.auto_upload_trigger_file_mask_dt == "" || res.auto_upload_trigger_file_mask_sf == "")
                {
                    err_msg = "Триггерный файл для формирования исходящих файлов типов SF и DT " + 
                        "должен быть задан для обоих типов квитанций!";
                }
                if (res.auto_upload_trigger_file_mask_dt == res.auto_upload_trigger_file_mask_sf)
                {
                    err_msg = "Маски триггерных файлов для формирования исходящих архивов должны различаться для типов SF и DT!";
                }
            }

            return res;
        }


        /// <summary>
        /// The four es_outgoing values come from form fields rather than straight from controls.
        /// Most other values mirror checkboxes and edits, and the returned object carries err_msg
        /// in the same way as the 1459 method.
        /// </summary>
        protected RCFns4512Config ctrls_to_fns4512_config(out string err_msg)
        {
            err_msg = "";
            RCFns4512Config res = new RCFns4512Config();

            if (cbSave4512outMapDir.Checked)
            {
                res.out_map_path = edt4512_out_map_dir.Text;
            }

            res.es_outgoing_esvt_before_arch = this.es_outgoing_4512_esvt;
            res.es_outgoing_eskr_before_arch = this.es_outgoing_4512_eskr;
            res.es_outgoing_ekvt_before_arch = this.es_outgoing_4512_ekvt;
            res.es_outgoing_ekkr_before_arch = this.es_outgoing_4512_ekkr;

            res.check_out_for_doubles_xml = cb_4512_check_xml_doubles.Checked;
            res.check_out_no_curr_day = cb_check_4512_out_not_curr_day.Checked;
            res.check_es_curr_day_only = this.cb4512CheckEsCurrDayOnly.Checked;
            res.load_out_es_inside_archs = this.cb4512LoadEsInArchs.Checked;


            // save_out_archs_uncrypted follows its checkbox only while the outgoing archive backup
            // is on; otherwise it is forced to false.
            if (cb4512UseOutBackupArch.Checked)
            {
                res.save_out_archs_uncrypted = cb4512SaveSourceArchUncrypted.Checked;

                res.set_dir_backup_out_archs(edt4512OutArch.Text);
            }
            else
            {
                res.save_out_archs_uncrypted = false;
            }

            if (cb4512UseOutBackupDoc.Checked)
            {
                res.set_dir_backup_out_docs(edt4512OutDocs.Text);
            }

            res.eliminate_fantom_dubles = cb4512EliminateFanDoubles.Checked;
            res.show_sig_files_in_list = cb4512ShowSigFiles.Checked;
            res.check_base64_sig = cb4512CheckBase64Sig.Checked;
            res.repack_big_doc_files = cb4512DocRepack.Checked;


            if (cb4512UseOutTranPreview.Checked)
            {
                res.set_dir_outgoing_tran_preview(edt4512TranPreview.Text);
            }

            if (cb4512UploadErrors.Checked)
            {
                res.dir_outgoing_errors = edt4512CheckErrDir.Text;
            }

            // Combo indexes 0 to 3 map to 30, 50, 100 and 200 MB. Any other index, including -1
            // for no selection, leaves the default of 30.
            res.max_upload_mb_limit = 30;
            if (cmb4512UploadLimit.SelectedIndex == 0)
            {
                res.max_upload_mb_limit = 30;
            }
            if (cmb4512UploadLimit.SelectedIndex == 1)
            {
                res.max_upload_mb_limit = 50;
            }
            if (cmb4512UploadLimit.SelectedIndex == 2)
            {
                res.max_upload_mb_limit = 100;
            }
            if (cmb4512UploadLimit.SelectedIndex == 3)
            {
                res.max_upload_mb_limit = 200;
            }

            // When '<' or '>' is found, IndexOfAny returns a value above zero and the error is
            // set. The autogen delay and next-day upload time are then not filled in.
            if (res.dir_outgoing_errors.IndexOfAny(new char[] {'<', '>'}) > 0)
            {
                err_msg = "В поле 'папка предпросмотра ошибок обработки' макросы не допускаются.\r\n"+
                          "RCollector добавит подпапку с текущей датой-временем самостоятельно.";
            }
            else
            {
                res.set_autogen_delay_min((int)ud4512_autogen_delay_min.Value);

                // The next-day upload time starts at 0:00 and is replaced only by a parsed time.
                // The text must be five characters with ':' at index 2. For example, "08:15" gives
                // (8, 15) and "23:10" sets the error. Text that does not parse leaves 0:00 with no
                // error.
                res.set_next_day_auto_upload_time(0, 0);
                if (cb4512_upload_next_day.Checked)
                {
                    int hh = 0;
                    int mm = 0;
                    string ctext = (string)edt4512_upload_start_time.Text;
                    if (ctext.Length == 5 && ctext.IndexOf(':') == 2)
                    {
                        if (int.TryParse(ctext.Substring(0, 2), out hh) &&
                                int.TryParse(ctext.Substring(3, 2), out mm))
                        {
                            if (hh < 23 && mm < 60)
                            {
                                res.set_next_day_auto_upload_time(hh, mm);
                            }
                            else err_msg = "Не корректный формат времени!";
                        }
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Copies the checkboxes and the trimmed text fields into a new RCSfr2207Config without any
        /// validation, so no error text is returned.
        /// </summary>
        protected RCSfr2207Config ctrls_to_sfr_2207_config()
        {
            var cfg = new RCSfr2207Config();

            cfg.generate_response_att_uniq_names = this.smevCbSfr2207GenerateUniqAtt.Checked;
            cfg.enable_sov_sys_integration = this.cbSfr2207EnableSovSys.Checked;
            cfg.extract_req_in_clear_emul_format = this.smevCbSfr2207UploadReqInClearState.Checked;
            cfg.bpa = this.smevEdtSfr2207Bpa.Text.Trim();
            cfg.bp_id = this.smevEdtSfr2207BpId.Text.Trim();
            cfg.cit_version = this.smevEdtSfr2207CitVersion.Text.Trim();    
            cfg.err = this.smevEdtSfr2207Err.Text.Trim();
            cfg.format = this.smevEdtSfr2207Format.Text.Trim();
            cfg.interface_ret = this.smevEdtSfr2207InterfaceRet.Text.Trim();
            cfg.main_id = this.smevEdtSfr2207MainId.Text.Trim();
            cfg.mnm = this.smevEdtSfr2207Mnm.Text.Trim();
            cfg.ns = this.smevEdtSfr2207Ns.Text.Trim();
            cfg.slc = this.smevEdtSfr2207Slc.Text.Trim();
            cfg.sync = this.smevEdtSfr2207Sync.Text.Trim();
            cfg.sys_id = this.smevEdtSfr2207SysId.Text.Trim();
            cfg.tar_id = this.smevEdtSfr2207TarId.Text.Trim();
            cfg.version = this.smevEdtSfr2207Version.Text.Trim();
            cfg.assume_response_encoding_as_1251 = this.smevCb2207AssumeResp1251.Checked;
            cfg.use_req_ansi_encoding_instead_utf8 = this.smevCbSfr2207UploadReqCp1251.Checked;

            return cfg;
        }

    }

}
