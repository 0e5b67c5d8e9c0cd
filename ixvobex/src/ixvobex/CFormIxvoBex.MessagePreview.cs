/*
 * Drives the message preview and rule-editing panes of the main form. When the outgoing message
 * list selection changes, update_msg_list_previev looks up the selected row in msg_out_cache,
 * works out which kind of element it is and passes it to the matching loader; otherwise it clears
 * every preview control. It then picks the right-hand info tab from the current messages tab mode.
 * msg_selected_on_load, msg_selected_ReloadQvitProps and msg_selected_reload_qvit_by fill the
 * properties, attachments and two receipt sections from msg_selected, which print_message_info
 * also reads. The rule handlers add rules to the rules tree and move tag ids between the two
 * parallel name/id list pairs held in rule_selected.
 */
namespace ixvobex {
    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;

    partial class CFormIxvoBex : System.Windows.Forms.Form {

        /// <summary>
        /// Refreshes the preview for the selected row of MsgListOut. need_clear collects every
        /// reason to show an empty preview: no database connection, no selection, a null or
        /// unrecognised element, or an element that reports itself as a space element. Clearing is
        /// applied after the loading attempt, so a branch can still decide to clear. When
        /// is_from_user_click is true, the five detail tab controls are also reset to their first
        /// page.
        /// </summary>
        public void update_msg_list_previev(bool is_from_user_click = false) {
            bool need_clear = false;

            // A null connection only sets need_clear. No loader runs in that case, so the loaders
            // below are never handed a null db from this method.
            PsDb db = TrGlobal.get_int_db_conn();
            if (db == null) {
                need_clear = true;
            }

            //----------------------------------------------------
            if (MsgListOut.SelectedIndices.Count == 0) {
                need_clear = true;
            }
            //---------------------------------------------------
            if (!need_clear) {
                // Only the first selected index is used, so with several rows selected the others
                // are ignored. The row position is used directly as the lookup key in
                // msg_out_cache, so the cache order has to match the list view row order.
                int sel_ind = MsgListOut.SelectedIndices[0];

                RMessageListElemBase msg = msg_out_cache.get_item_by_num(sel_ind);

                RMessageListElem msg_rr = null;
                RPifListElem msg_pif = null;
                RFnsListElem msg_fns = null;
                R4512ListElem msg_4512 = null;
                R1459ListElem msg_1459 = null;
                RKycListElem msg_kyc = null;
                R5930ListElem msg_5930 = null;

                // Each as-cast yields null when the type does not match. The if/else chain below
                // tests the kinds in a fixed order (plain, PIF, FNS, 4512, 1459, KYC, 5930), so
                // the first non-null one decides the loader. When msg is null, all the casts stay
                // null and the final else clears the preview.
                if (msg != null) {
                    msg_rr = msg as RMessageListElem;
                    msg_pif = msg as RPifListElem;
                    msg_fns = msg as RFnsListElem;
                    msg_4512 = msg as R4512ListElem;
                    msg_1459 = msg as R1459ListElem;
                    msg_kyc = msg as RKycListElem;
                    msg_5930 = msg as R5930ListElem;
                }

                // This flag is set before any loader fills its tree and reset once the chain is
                // done. The clearing block sets it the same way around its tree clears.
                _not_accept_tree_events = true;

                if (msg_rr != null) {
                    // Plain messages first cache their extended info from db into the element
                    // itself. msg_selected then wraps the element, and msg_selected_on_load
                    // renders it. Without cache_all_info, ext_info_filled may be false and the
                    // pane would show the not-loaded placeholders.
                    msg_rr.cache_all_info(db);
                    msg_selected.set_file_struct(msg_rr);
                    msg_selected_on_load();
                } else if (msg_pif != null) {
                    // The PIF loader gets only the element, not the db connection. There is no
                    // space-element check for this kind.
                    on_pif_selected_load(msg_pif);
                } else if (msg_fns != null) {
                    // For FNS, 4512, 1459 and KYC elements, a space element takes the clearing
                    // path instead of its loader. Each kind checks this through its own accessor
                    // name.
                    if (msg_fns.is_space_el()) {
                        need_clear = true;
                    } else {
                        on_fns_selected_load(db, msg_fns);
                    }
                } else if (msg_4512 != null) {
                    if (msg_4512.get_is_space_elem) {
                        need_clear = true;
                    } else {
                        on_4512_selected_load(db, msg_4512);
                    }
                } else if (msg_1459 != null) {
                    if (msg_1459.get_is_space_element()) {
                        need_clear = true;
                    } else {
                        on_1459_selected_load(db, msg_1459);
                    }
                } else if (msg_kyc != null) {
                    if (msg_kyc.get_is_space_element()) {
                        need_clear = true;
                    } else {
                        on_kyc_selected_load(db, msg_kyc);
                    }
                } else if (msg_5930 != null) {
                    // 5930 elements go straight to their loader with db and have no space-element
                    // check.
                    on_5930_selected_load(db, msg_5930);
                } else {
                    // Any other element type, or a null lookup result, falls through to here.
                    need_clear = true;
                }
                //--------------------------------

                _not_accept_tree_events = false;
            }

            // The previously shown kind is not tracked here. Clearing therefore resets the panes
            // of every kind at once, not just the one on screen.
            if (need_clear) {

                tbPropMemo.Text = "";
                tbPropLongText.Text = "";

                grpBoxIes1.Hide();
                grpBoxIes2.Hide();

                MsgOutQvitProp.Clear();
                MsgOutQvitProp.Visible = false;

                MpsoAttsList.Items.Clear();
                // Passing false is the same call msg_selected_on_load makes when the element has
                // no attached files.
                UpdateMpsoAttsFilesTabPage(false);

                PifQvitList.Items.Clear();
                MemoPifProps.Text = "";

                // The tree node collections are cleared under the same flag that the loading
                // branch uses while filling them.
                _not_accept_tree_events = true;

                tree_fns_elem.Nodes.Clear();
                tree_4512_elem.Nodes.Clear();
                tree_1459_elem.Nodes.Clear();
                tree_kyc_elem.Nodes.Clear();
                tree_5930_elem.Nodes.Clear();

                tbFnsDocProp.Clear();
                tbFnsFileBody.Clear();

                tb4512DocProp.Clear();
                tb4512FileBody.Clear();

                tb1459DocProp.Clear();
                tb1459FileBody.Clear();

                tbKycDocProp.Clear();

                tb5930DocProp.Clear();
                tb5930FileBody.Clear();

                // Besides the visible controls, the helper objects behind each tree are reset
                // through clear_all, so their state matches the emptied trees.
                fns_selected.clear_all();
                tree_4512.clear_all();
                tree_1459.clear_all();
                tree_kyc.clear_all();
                tree_5930.clear_all();

                _not_accept_tree_events = false;

                // The FNS tab page captions are set back to fixed property and contents wording.
                fnsPropTab.Text = "Свойства файла:";
                fnsFileTab.Text = "Содержимое файла:";
            }

            //Выбираем как отображать таблу
            if (TrGlobal.global_options.get_tab_mode(CRIntOptions.EnMainTabSection.TAB_SECTION_MESSAGES) == CRIntOptions.EnMainTabMode.TAB_MODE_PIF5_OUT) {
                // The main info page is chosen from the messages section tab mode, not from the
                // element kind, so it switches even when the preview was just cleared. PIF5 out
                // maps to page 1; FNS 311/440 in/out to 2; the four 4512 modes to 3; the four 1459
                // modes to 4; KYC in/out to 5; 5930 in/out to 6; any other mode to 0. Each branch
                // writes SelectedIndex only when it differs from the wanted page.
                if (tab_main_info.SelectedIndex != 1) tab_main_info.SelectedIndex = 1;
            } else if (
            TrGlobal.global_options.get_tab_mode(CRIntOptions.EnMainTabSection.TAB_SECTION_MESSAGES) == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_IN ||
            TrGlobal.global_options.get_tab_mode(CRIntOptions.EnMainTabSection.TAB_SECTION_MESSAGES) == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_OUT ||
            TrGlobal.global_options.get_tab_mode(CRIntOptions.EnMainTabSection.TAB_SECTION_MESSAGES) == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_IN ||
            TrGlobal.global_options.get_tab_mode(CRIntOptions.EnMainTabSection.TAB_SECTION_MESSAGES) == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_OUT
            ) {

                if (tab_main_info.SelectedIndex != 2) tab_main_info.SelectedIndex = 2;
            } else if (TrGlobal.global_options.get_tab_mode(CRIntOptions.EnMainTabSection.TAB_SECTION_MESSAGES) == CRIntOptions.EnMainTabMode.TAB_MODE_4512_ARCHIVE ||
                TrGlobal.global_options.get_tab_mode(CRIntOptions.EnMainTabSection.TAB_SECTION_MESSAGES) == CRIntOptions.EnMainTabMode.TAB_MODE_4512_INWORK ||
                TrGlobal.global_options.get_tab_mode(CRIntOptions.EnMainTabSection.TAB_SECTION_MESSAGES) == CRIntOptions.EnMainTabMode.TAB_MODE_4512_PRESEND ||
                TrGlobal.global_options.get_tab_mode(CRIntOptions.EnMainTabSection.TAB_SECTION_MESSAGES) == CRIntOptions.EnMainTabMode.TAB_MODE_4512_SENDING) {

                if (tab_main_info.SelectedIndex != 3) tab_main_info.SelectedIndex = 3;
            } else if (TrGlobal.global_options.get_tab_mode(CRIntOptions.EnMainTabSection.TAB_SECTION_MESSAGES) == CRIntOptions.EnMainTabMode.TAB_MODE_1459_ABS_OUT ||
                TrGlobal.global_options.get_tab_mode(CRIntOptions.EnMainTabSection.TAB_SECTION_MESSAGES) == CRIntOptions.EnMainTabMode.TAB_MODE_1459_ARCHIVE ||
                TrGlobal.global_options.get_tab_mode(CRIntOptions.EnMainTabSection.TAB_SECTION_MESSAGES) == CRIntOptions.EnMainTabMode.TAB_MODE_1459_INBOX ||
                TrGlobal.global_options.get_tab_mode(CRIntOptions.EnMainTabSection.TAB_SECTION_MESSAGES) == CRIntOptions.EnMainTabMode.TAB_MODE_1459_TR_OUT) {
                if (tab_main_info.SelectedIndex != 4) tab_main_info.SelectedIndex = 4;
            } else if (TrGlobal.global_options.get_tab_mode(CRIntOptions.EnMainTabSection.TAB_SECTION_MESSAGES) == CRIntOptions.EnMainTabMode.TAB_MODE_KYC_IN ||
                TrGlobal.global_options.get_tab_mode(CRIntOptions.EnMainTabSection.TAB_SECTION_MESSAGES) == CRIntOptions.EnMainTabMode.TAB_MODE_KYC_OUT) {
                if (tab_main_info.SelectedIndex != 5) tab_main_info.SelectedIndex = 5;

            } else if (TrGlobal.global_options.get_tab_mode(CRIntOptions.EnMainTabSection.TAB_SECTION_MESSAGES) == CRIntOptions.EnMainTabMode.TAB_MODE_5930_IN ||
                TrGlobal.global_options.get_tab_mode(CRIntOptions.EnMainTabSection.TAB_SECTION_MESSAGES) == CRIntOptions.EnMainTabMode.TAB_MODE_5930_OUT) {
                if (tab_main_info.SelectedIndex != 6) tab_main_info.SelectedIndex = 6;
            } else {
                if (tab_main_info.SelectedIndex != 0) tab_main_info.SelectedIndex = 0;
            }
            //-------------------------------
            if (is_from_user_click) {

                // Only a user click resets these detail tab controls to their first page.
                // Refreshes called with the default false keep whichever page was open.
                tabRight4512.SelectedIndex = 0;
                tabControlRightFns.SelectedIndex = 0;
                tabRight1459.SelectedIndex = 0;
                tabRightKyc.SelectedIndex = 0;
                tabRight5930.SelectedIndex = 0;
            }
        }//update_msg_list_previev

        /// <summary>
        /// Builds printable text for msg_selected into print_st and returns whether any section was
        /// produced. It returns false with an empty print_st when there is no element or no
        /// ext_info. If qvit_info is requested for an element whose may_have_qvit_info is false, it
        /// returns false at once, even if long_text or short_info are also set. The flags are
        /// applied in the order receipts, long, short, and the later ones assign print_st rather
        /// than append to it. For example, long_text and short_info both true yield only
        /// prop_formatted_text.
        /// </summary>
        protected bool print_message_info(bool qvit_info, bool short_info, bool long_text, out string print_st) {
            bool something_selected = false;

            print_st = "";

            if (msg_selected.m_elem == null) {
                return false;
            }

            if (msg_selected.m_elem.ext_info == null) {
                return false;
            }

            if (qvit_info) {
                if (!msg_selected.m_elem.may_have_qvit_info) {
                    return false;
                } else {
                    // Layout of the receipts section: section 1 header (flags true,false), a blank
                    // line, the section 1 receipt text or a placeholder, a blank line, then the
                    // same for section 2 with header flags false,true. The curr_qvit_sec1/2 values
                    // come from the last msg_selected_ReloadQvitProps run.
                    print_st += msg_selected.m_elem.ext_info.get_print_header_IES(msg_selected.m_elem, true, false);
                    print_st += System.Environment.NewLine;
                    print_st += System.Environment.NewLine;

                    string tmp_str00 = "<<КВИТАНЦИЙ НЕ НАЙДЕНО В СИСТЕМЕ>>";

                    if (msg_selected.curr_qvit_sec1 != null) {
                        tmp_str00 = msg_selected.curr_qvit_sec1.long_string;
                    }

                    print_st += tmp_str00;
                    print_st += System.Environment.NewLine;
                    print_st += System.Environment.NewLine;

                    print_st += msg_selected.m_elem.ext_info.get_print_header_IES(msg_selected.m_elem, false, true);
                    print_st += System.Environment.NewLine;
                    print_st += System.Environment.NewLine;

                    tmp_str00 = "<<КВИТАНЦИЙ НЕ НАЙДЕНО В СИСТЕМЕ>>";
                    if (msg_selected.curr_qvit_sec2 != null) {
                        tmp_str00 = msg_selected.curr_qvit_sec2.long_string;
                    }

                    print_st += tmp_str00;

                    something_selected = true;
                }
            }

            if (long_text) {
                print_st = msg_selected.m_elem.ext_info.long_string;

                something_selected = true;
            }

            if (short_info) {
                print_st = msg_selected.m_elem.ext_info.prop_formatted_text;

                something_selected = true;
            }

            return something_selected;
        }//print_message_info

        /// <summary>
        /// Fills the plain-message panes from msg_selected.m_elem, so callers must call
        /// set_file_struct first; a null m_elem raises RexBaseException. Both view buttons start
        /// disabled and are enabled only when there is content behind them. It then reloads the
        /// receipt tab and rebuilds the attachment list.
        /// </summary>
        protected void msg_selected_on_load() {

            btnViewAllDoc.Enabled = false;
            btnViewDoc.Enabled = false;

            if (msg_selected.m_elem == null) {
                throw new RexBaseException("обьект m_elem должен быть инициализирован!", true, false);
            }

            // Cleared before anything else, so attachment rows never pile up across selections.
            MpsoAttsList.Items.Clear();

            // Extended info is shown only when it is both marked filled and non-null; otherwise
            // both text boxes get the not-loaded placeholder.
            if (msg_selected.m_elem.ext_info_filled && msg_selected.m_elem.ext_info != null) {
                tbPropMemo.Text = msg_selected.m_elem.ext_info.prop_formatted_text;

                // An empty long_string is treated as not loaded: it shows the placeholder and
                // leaves btnViewDoc disabled. Only non-empty text enables btnViewDoc.
                if (msg_selected.m_elem.ext_info.long_string == "") {
                    tbPropLongText.Text = "<<ДАННЫЕ НЕ ЗАГРУЖЕНЫ>>";
                } else {
                    tbPropLongText.Text = msg_selected.m_elem.ext_info.long_string;
                    btnViewDoc.Enabled = true;
                }
            } else {
                tbPropMemo.Text = "<<ДАННЫЕ НЕ ЗАГРУЖЕНЫ>>";
                tbPropLongText.Text = "<<ДАННЫЕ НЕ ЗАГРУЖЕНЫ>>";
            }

            // btnViewAllDoc depends only on the conv_by_oid or conv_by_f_name flags of
            // msg_selected, not on whether ext_info was loaded.
            if ((msg_selected.conv_by_oid) || (msg_selected.conv_by_f_name)) {
                btnViewAllDoc.Enabled = true;
            }
            //----------------------------------------
            msg_selected_ReloadQvitProps();
            //---------------------------------

            UpdateMpsoAttsFilesTabPage(msg_selected.m_elem.attached_files.Length != 0);

            // attached_files is read without a null check, so it must be an array, possibly empty.
            // Each row shows the file's ordinal string in the first column and its short file name
            // as a sub-item.
            for (int i = 0; i < msg_selected.m_elem.attached_files.Length; i++) {
                ListViewItem Item1 = new ListViewItem(msg_selected.m_elem.attached_files[i].get_ord_st());
                Item1.SubItems.Add(msg_selected.m_elem.attached_files[i].get_short_fname());

                MpsoAttsList.Items.Add(Item1);
            }

        } //msg_selected_on_load

        /// <summary>
        /// Rebuilds the receipt tab for msg_selected in one of two modes chosen by
        /// may_have_qvit_info. When it is false, the tab becomes a list of related messages in
        /// MsgOutQvitProp. When it is true, the tab shows the two receipt group boxes. In both
        /// cases it then picks the current receipts for the two sections and renders each in short
        /// view.
        /// </summary>
        protected void msg_selected_ReloadQvitProps() {
            // ListView.Clear removes columns as well as items, so columns added below are rebuilt
            // on each reload rather than duplicated.
            MsgOutQvitProp.Clear();

            MsgOutQvitProp.Visible = false;

            if (!msg_selected.m_elem.may_have_qvit_info) {
                MsgOutQvitProp.Visible = true;

                string output_caption = "";
                // Incoming documents, and any element that carries an ext_info_out_messages list,
                // get the outgoing-related caption. All other elements get the incoming-related
                // caption.
                if (msg_selected.m_elem.doc_io_type == EDocIOType.DOC_IN ||
                    msg_selected.m_elem.ext_info_out_messages != null) {
                    output_caption = "Исходящие  сообщения, связанные с выбранным сообщением";
                } else {
                    output_caption = "Входящие сообщения, связанные с выбранным сообщением";
                }

                // The receipt tab page is found by its Name "TabPKvit", and the loop stops at the
                // first match. If no page has that name, the caption is not set and the group
                // boxes are not toggled here.
                for (int i = 0; i < FPropTab.TabPages.Count; i++) {
                    if (FPropTab.TabPages[i].Name == "TabPKvit") {
                        grpBoxIes1.Hide();
                        grpBoxIes2.Hide();

                        FPropTab.TabPages[i].Text = output_caption;
                        break;
                    }
                }

                if (msg_selected.m_elem.ext_info_out_messages != null) {
                    // Column headers and images are set up by the special filter
                    // get_special_msgqvit(1) before rows are added. Each row is built by the list
                    // element itself through getListViewItem.
                    RCMFilter.get_special_msgqvit(1).check_col_header_and_img_list(MsgOutQvitProp);

                    for (int i = 0; i < msg_selected.m_elem.ext_info_out_messages.get_count(); i++) {
                        ListViewItem Item11 = msg_selected.m_elem.ext_info_out_messages.get_item_by_num(i).getListViewItem();
                        MsgOutQvitProp.Items.Add(Item11);
                    }

                } else {
                    // With no related list, a single 500-pixel column is added, holding one
                    // placeholder row.
                    ColumnHeader[] col_headers = new ColumnHeader[1];

                    col_headers[0] = new ColumnHeader();
                    col_headers[0].Text = "  ";
                    col_headers[0].TextAlign = HorizontalAlignment.Left;
                    col_headers[0].Width = 500;
                    col_headers[0].Name = "col0";

                    MsgOutQvitProp.Columns.AddRange(col_headers);

                    MsgOutQvitProp.Items.Add("<< ОБЬЕКТЫ НЕ НАЙДЕНЫ >>");
                }
            } else {

                // The receipt layout restores both group boxes and the receipts caption on the
                // same page.
                for (int i = 0; i < FPropTab.TabPages.Count; i++) {
                    if (FPropTab.TabPages[i].Name == "TabPKvit") {
                        grpBoxIes1.Show();
                        grpBoxIes2.Show();

                        FPropTab.TabPages[i].Text = "Квитанции";
                        break;
                    }
                }
            }

            //------------------------------------
            msg_selected.curr_qvit_sec1 = null;
            msg_selected.curr_qvit_sec2 = null;
            // Both current receipts are reset to null first, so a type with no match shows as
            // empty. The array is scanned in order, so if several receipts share a type, the last
            // one wins. A null qvit_info leaves both sections empty.
            if (msg_selected.m_elem.qvit_info != null) {
                for (int i = 0; i < msg_selected.m_elem.qvit_info.Length; i++) {
                    if (msg_selected.m_elem.qvit_info[i].doc_int_type == EDocType.DOC_TYPE_KLICO_IES1) {
                        msg_selected.curr_qvit_sec1 = msg_selected.m_elem.qvit_info[i];
                    }

                    if (msg_selected.m_elem.qvit_info[i].doc_int_type == EDocType.DOC_TYPE_KLICO_IES2) {
                        msg_selected.curr_qvit_sec2 = msg_selected.m_elem.qvit_info[i];
                    }
                }
            }
            //------------------------------------

            msg_selected_reload_qvit_by(msg_selected.curr_qvit_sec1, 0, 0);
            // Section 0 uses the IES1 controls and section 1 the IES2 controls. Both are always
            // requested in short view (desired_view 0).
            msg_selected_reload_qvit_by(msg_selected.curr_qvit_sec2, 1, 0);
        }//msg_selected_ReloadQvitProps

        /// <summary>
        /// Shows receipt qs in the controls of one section: 0 selects the IES1 set, and any other
        /// value selects IES2. desired_view 0 asks for the short text and any other value for the
        /// long text. msg_selected.self_edit is true for the whole update and false again at the
        /// end.
        /// </summary>
        protected void msg_selected_reload_qvit_by(RQvitStruct qs, int section, int desired_view) {
            msg_selected.self_edit = true;

            RadioButton short_rb;
            RadioButton long_rb;
            TextBox text;
            Label lbl;
            if (section == 0) {
                short_rb = rbShortIes1;
                long_rb = rbLongIes1;
                text = tbPropIes1;
                lbl = lbEmptyMessIes1;
            } else {
                short_rb = rbShortIes2;
                long_rb = rbLongIes2;
                text = tbPropIes2;
                lbl = lbEmptyMessIes2;
            }
            //---------------------------------

            if (qs == null) {
                // With no receipt, both radio buttons are disabled, hidden and unchecked, and the
                // text box is emptied and hidden. The empty-section label is shown in their place.
                long_rb.Enabled = false;
                short_rb.Enabled = false;
                long_rb.Visible = false;
                short_rb.Visible = false;
                long_rb.Checked = false;
                short_rb.Checked = false;
                text.Text = "";
                text.Visible = false;
                lbl.Visible = true;
            } else {
                long_rb.Visible = true;
                short_rb.Visible = true;
                lbl.Visible = false;
                text.Visible = true;

                // Each view's radio button is enabled only when its string is non-empty.
                if (qs.long_string != "") {
                    long_rb.Enabled = true;
                } else {
                    long_rb.Enabled = false;
                }

                if (qs.short_string != "") {
                    short_rb.Enabled = true;
                } else {
                    short_rb.Enabled = false;
                }


                // If the requested view is disabled but the other one is enabled, the view
                // switches. For example, desired_view 0 with short "" and long "abc" becomes 1 and
                // shows "abc". When both strings are empty, the requested view is kept and an
                // empty text is shown with both buttons disabled.
                if (desired_view == 0) {
                    if ((!short_rb.Enabled) && long_rb.Enabled) {
                        desired_view = 1;
                    }
                } else {
                    if ((!long_rb.Enabled) && short_rb.Enabled) {
                        desired_view = 0;
                    }
                }

                // Exactly one radio button ends up checked, and the text box shows the matching
                // string.
                if (desired_view == 0) {
                    short_rb.Checked = true;
                    long_rb.Checked = false;
                    text.Text = qs.short_string;

                } else {
                    short_rb.Checked = false;
                    long_rb.Checked = true;
                    text.Text = qs.long_string;
                }
            }

            msg_selected.self_edit = false;

        }

        private void button3_Click(object sender, EventArgs e) {
            lock (TrGlobal.tr1) {
                MessageBox.Show("wqerqwewer");

            }
        }

        private void CbOutRulesActive_CheckedChanged(object sender, EventArgs e) {

        }

        private void CbOutRulesActive_Click(object sender, EventArgs e) {

        }

        private void CbInRulesActive_Click(object sender, EventArgs e) {

        }

        private void tbtnRuleEdit_Click(object sender, EventArgs e) {

        }

        /// <summary>
        /// Opens the CFormWerba dialog modally, but only when f_data_global is loaded and
        /// app_stater reports the database as active. Otherwise the click does nothing.
        /// </summary>
        private void tbtnShowWAbook_Click(object sender, EventArgs e) {
            if (TrGlobal.f_data_global.not_loaded()) return;

            if (TrGlobal.app_stater.is_db_active()) {
                CFormWerba aForm = new CFormWerba();
                aForm.ShowDialog();
            }
        }

        private void OutRulesList_MouseDoubleClick(object sender, MouseEventArgs e) {

        }

        private void InRulesList_MouseDoubleClick(object sender, MouseEventArgs e) {

        }


        private void toolStripButton1_Click(object sender, EventArgs e) {
            RCMFilter flt1 = TrGlobal.global_options.get_msg_out_filter();
            flt1.test_addition();
            TrGlobal.global_options.set_new_msg_out_filter(flt1);
        }


        /// <summary>
        /// While msg_sel_index_begin_update is set, selection changes are ignored, so programmatic
        /// list updates do not refresh the preview. Otherwise the refresh counts as a user click
        /// and resets the detail tabs.
        /// </summary>
        private void MsgListOut_SelectedIndexChanged(object sender, EventArgs e) {
            if (msg_sel_index_begin_update) {
                return;
            }
            update_msg_list_previev(true);
        }
        private void MsgListOut_MouseDoubleClick(object sender, MouseEventArgs e) {

        }

        private void MsgListOut_DoubleClick(object sender, EventArgs e) {

        }

        private void MsgListOut_ItemActivate(object sender, EventArgs e) {

        }

        private void MsgListOut_MouseMove(object sender, MouseEventArgs e) {

        }

        private void MsgListOut_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e) {

        }

        private void SplitContainer01_Panel1_Paint(object sender, PaintEventArgs e) {

        }


        private void btntag00_Click(object sender, EventArgs e) {

        }
        private void btntag01_Click(object sender, EventArgs e) {

        }
        private void btntag02_Click(object sender, EventArgs e) {

        }
        private void btntag03_Click(object sender, EventArgs e) {

        }
        private void btntag04_Click(object sender, EventArgs e) {

        }
        private void btntag05_Click(object sender, EventArgs e) {

        }

        private void tab_main_tree_TabIndexChanged(object sender, EventArgs e) {
        }


        /// <summary>
        /// Keeps tabWOH_right on the same page index as the left tab. Pages 0, 1 and 2 record the
        /// events, messages or rules section; other indices leave the section unchanged. The
        /// toolbar and status bar are then refreshed for the new state.
        /// </summary>
        private void tab_main_tree_Selected(object sender, TabControlEventArgs e) {

            tabWOH_right.SelectedIndex = e.TabPageIndex;

            if (e.TabPageIndex == 0) {
                TrGlobal.global_options.set_tab_main_section(CRIntOptions.EnMainTabSection.TAB_SECTION_EVENTS);
            }
            if (e.TabPageIndex == 1) {
                TrGlobal.global_options.set_tab_main_section(CRIntOptions.EnMainTabSection.TAB_SECTION_MESSAGES);
            }

            if (e.TabPageIndex == 2) {
                TrGlobal.global_options.set_tab_main_section(CRIntOptions.EnMainTabSection.TAB_SECTION_RULES);
            }

            tool_buttons_and_sbar_reflect_on_state();
        }

        /// <summary>
        /// Native TreeView selection is always cancelled; clicks are handled through
        /// root_rules.on_mouse_up in treeRules_MouseUp.
        /// </summary>
        private void treeRules_BeforeSelect(object sender, TreeViewCancelEventArgs e) {
            e.Cancel = true;
        }

        /// <summary>
        /// Every mouse-up is passed to root_rules first. On a right click, the context menu appears
        /// only if the selected element is a rule element, rule_selected holds a rule, and that
        /// rule is not a new, unsaved one. The activate item's caption offers the opposite of the
        /// rule's current on/off state.
        /// </summary>
        private void treeRules_MouseUp(object sender, MouseEventArgs e) {
            if (root_rules == null) return;

            root_rules.on_mouse_up(e);

            if (e.Button == MouseButtons.Right) {

                CRTreeElem elem1 = root_rules.find_selected_elem(true);
                if (elem1 != null) {
                    if (elem1.get_node_type() == CRTreeElem.EnTreeElem.TREE_NODE_TYPE_ELEMENT) {
                        if (rule_selected.rule != null) {
                            if (!rule_selected.get_is_new_rule()) {
                                if (rule_selected.rule.get_is_on()) {
                                    ctxMenuRuleItemActive.Text = "Сделать неактивным";
                                } else {
                                    ctxMenuRuleItemActive.Text = "Сделать активным";
                                }
                                ctxMenuRules.Show(treeRules, e.Location);
                            }
                        }
                    }
                }//elem!=null
            }
        }

        private void btn_rule_revert_Click(object sender, EventArgs e) {
            rule_revert();
        }

        private void btn_rule_save_Click(object sender, EventArgs e) {
            rule_save();
        }

        /// <summary>
        /// Creates a rule in the section chosen by the rule filter, adds it to the rules tree as
        /// the selected element, loads it into the editor controls and switches to edit mode.
        /// Without a database connection it returns before changing anything.
        /// </summary>
        private void tbtnRuleAdd__Click(object sender, EventArgs e) {

            RCRFilter crf = TrGlobal.global_options.get_rule_filter();

            bool out_sect = false;
            bool in_sect = false;
            crf.get_section_selected(ref out_sect, ref in_sect);
            PsDb db = TrGlobal.get_int_db_conn();

            if (db == null) return;
            
            // OUT is assigned last, so it wins when both sections are selected; when neither is
            // selected, the type stays IN.
            EnRuleType rule_type_new = EnRuleType.RULE_TYPE_IN;
            if (in_sect) rule_type_new = EnRuleType.RULE_TYPE_IN;
            if (out_sect) rule_type_new = EnRuleType.RULE_TYPE_OUT;
        
            
            RCRule new_rule = null;

            long last_logical_id = -1;

            ulong state1;

            // The name, logical id and id are generated and the database state is read under one
            // lock, so state1 belongs to the same data snapshot as the new ids. state1 is later
            // passed to rule_2_ctrls.
            lock (TrGlobal.f_data_global_locker) {
                last_logical_id = -1;
                int id_new_screate = 0;
                string new_name = "";
                TrGlobal.f_data_global.generate_new_rule_name_and_id(out last_logical_id, out id_new_screate, out new_name, db);
                new_rule = new RCRule(new_name, rule_type_new, last_logical_id, id_new_screate);
                state1 = TrGlobal.f_data_global.get_last_db_state();
            }

            string folder_name;

            // The folder is chosen from in_sect alone and looked up by caption at level 1. elem2
            // is used without a null check, so that folder must exist in root_rules.
            if (in_sect) folder_name = "Входящие"; else folder_name = "Исходящие";

            CRTreeElem elem2 = root_rules.find_elem_by_name(folder_name, 1);
            CRTreeElem elem1 = new CRTreeElem();
            elem1.is_selected = true;
            elem1.is_checked = false;
            elem1.node_type = CRTreeElem.EnTreeElem.TREE_NODE_TYPE_ELEMENT;
            elem1.caption = new_rule.get_name();
            elem1.is_active = new_rule.get_is_on();
            elem1.logical_id = last_logical_id;

            // The tree element holds the new rule as a temporary rule, and construct builds its
            // tree item before it is added.
            elem1.set_temporary_rule(new_rule);
                
            elem1.construct();

            // Any element already selected in the folder is unselected first, so only the new
            // element stays selected.
            CRTreeElem elem3 = elem2.find_selected_elem(false);
            
            if (elem3 != null) {
                elem3.unselect(false);
            } 
            elem2.add_child(elem1); //он теперь выделен

            elem1.get_item().EnsureVisible();
                        
            // The filter stores the new rule's id and type and resets its confirmed state before
            // it is saved back. The editor then shows the rule.
            crf.set_new_rule_id(new_rule.get_id(), new_rule.get_rule_type());
            crf.reset_confirmed();
            TrGlobal.global_options.set_new_rule_filter(crf);

            pFormIxvoBex.rule_2_ctrls(new_rule, state1, true, false, false);

            if (TrGlobal.global_options.get_tab_mode(CRIntOptions.EnMainTabSection.TAB_SECTION_RULES) != CRIntOptions.EnMainTabMode.TAB_MODE_RULES_EDT) {
                TrGlobal.global_options.set_tab_mode(CRIntOptions.EnMainTabMode.TAB_MODE_RULES_EDT);
            }
        }

        /// <summary>
        /// Moves the selected tag from the all-tags lists into the rule's lists, keeping rule_tags
        /// ascending with rule_tag_names in step. The insert point is the first index whose id is
        /// greater; if none is, it goes after the last. For example, moving 8 into [3,7,9] stops at
        /// i=2, giving [3,7,8,9]. Moving 12 ends with insert_point 2, incremented to 3, so it is
        /// appended. With an empty list, -1 becomes 0.
        /// </summary>
        private void btnRuleCopyTagLocal_Click(object sender, EventArgs e) {
            if (lbRuleAllTags.SelectedIndex >= 0) {
                int st_sel_item_line = lbRuleAllTags.SelectedIndex;
                int insert_point = -1;
                bool index_found = false;

                for (int i = 0; i < rule_selected.rule_tags.Count; i++) {
                    insert_point = i;
                    if (rule_selected.rule_tags[i] > rule_selected.all_tag_ids[st_sel_item_line]) {
                        index_found = true;
                        break;
                    }
                }
                if (!index_found) {
                    insert_point++;
                }
                rule_selected.rule_tags.Insert(insert_point, rule_selected.all_tag_ids[st_sel_item_line]);
                rule_selected.rule_tag_names.Insert(insert_point, rule_selected.all_tag_names[st_sel_item_line]);
                rule_selected.all_tag_ids.RemoveAt(st_sel_item_line);
                rule_selected.all_tag_names.RemoveAt(st_sel_item_line);
                //--------------------
                lbRuleAllTags.Items.Clear();
                // Both list boxes are rebuilt from the name lists, so list box positions equal
                // list indices. The SelectedIndex lookups in the move handlers rely on this.
                lbRuleTags.Items.Clear();

                for (int i1 = 0; i1 < rule_selected.rule_tag_names.Count; i1++) {
                    lbRuleTags.Items.Add(rule_selected.rule_tag_names[i1]);
                }
                for (int i1 = 0; i1 < rule_selected.all_tag_names.Count; i1++) {
                    lbRuleAllTags.Items.Add(rule_selected.all_tag_names[i1]);
                }
            }
        }

        /// <summary>
        /// This is the reverse move, from the rule's tags back into the all-tags lists, keeping
        /// all_tag_ids ascending by the same insert-point rule.
        /// </summary>
        private void btnRuleCopyTagGlobal_Click(object sender, EventArgs e) {
            if (lbRuleTags.SelectedIndex >= 0) {
                int st_sel_item_line = lbRuleTags.SelectedIndex;
                int insert_point = -1;
                bool index_found = false;

                for (int i = 0; i < rule_selected.all_tag_ids.Count; i++) {
                    insert_point = i;
                    if (rule_selected.all_tag_ids[i] > rule_selected.rule_tags[st_sel_item_line]) {
                        index_found = true;
                        break;
                    }
                }
                if (!index_found) {
                    insert_point++;
                }
                rule_selected.all_tag_ids.Insert(insert_point, rule_selected.rule_tags[st_sel_item_line]);
                rule_selected.all_tag_names.Insert(insert_point, rule_selected.rule_tag_names[st_sel_item_line]);
                rule_selected.rule_tags.RemoveAt(st_sel_item_line);
                rule_selected.rule_tag_names.RemoveAt(st_sel_item_line);
                //--------------------
                lbRuleAllTags.Items.Clear();
                lbRuleTags.Items.Clear();

                for (int i1 = 0; i1 < rule_selected.rule_tag_names.Count; i1++) {
                    lbRuleTags.Items.Add(rule_selected.rule_tag_names[i1]);
                }
                for (int i1 = 0; i1 < rule_selected.all_tag_names.Count; i1++) {
                    lbRuleAllTags.Items.Add(rule_selected.all_tag_names[i1]);
                }
            }
        }

        //переносит все all==>rule_selected
        private void button1_Click_1(object sender, EventArgs e) {
            // The _shd lists are only read here and act as the full tag set. The all-tags lists
            // are emptied in place, while the rule lists are replaced with new lists filled in
            // _shd order.
            rule_selected.all_tag_names.Clear();
            rule_selected.all_tag_ids.Clear();

            rule_selected.rule_tags = new List<int>();
            rule_selected.rule_tag_names = new List<string>();

            for (int i = 0; i < rule_selected.all_tag_ids_shd.Count; i++) {
                rule_selected.rule_tags.Add(rule_selected.all_tag_ids_shd[i]);
                rule_selected.rule_tag_names.Add(rule_selected.all_tag_names_shd[i]);
            }
            lbRuleAllTags.Items.Clear();
            lbRuleTags.Items.Clear();

            for (int i1 = 0; i1 < rule_selected.rule_tag_names.Count; i1++) {
                lbRuleTags.Items.Add(rule_selected.rule_tag_names[i1]);
            }
            for (int i1 = 0; i1 < rule_selected.all_tag_names.Count; i1++) {
                lbRuleAllTags.Items.Add(rule_selected.all_tag_names[i1]);
            }
        }
        //rule_selected==>all
        private void BtnRuleCopyTagAll_Click(object sender, EventArgs e) {
            // This mirrors button1_Click_1: every tag goes back to the all-tags lists, which are
            // new lists copied from the _shd lists, and the rule lists are emptied in place.
            rule_selected.all_tag_names = new List<string>();
            rule_selected.all_tag_ids = new List<int>();

            rule_selected.rule_tags.Clear();
            rule_selected.rule_tag_names.Clear();

            for (int i = 0; i < rule_selected.all_tag_ids_shd.Count; i++) {
                rule_selected.all_tag_ids.Add(rule_selected.all_tag_ids_shd[i]);
                rule_selected.all_tag_names.Add(rule_selected.all_tag_names_shd[i]);
            }
            lbRuleAllTags.Items.Clear();
            lbRuleTags.Items.Clear();

            for (int i1 = 0; i1 < rule_selected.rule_tag_names.Count; i1++) {
                lbRuleTags.Items.Add(rule_selected.rule_tag_names[i1]);
            }
            for (int i1 = 0; i1 < rule_selected.all_tag_names.Count; i1++) {
                lbRuleAllTags.Items.Add(rule_selected.all_tag_names[i1]);
            }
        }


        /// <summary>
        /// As in the rules tree, native selection is always cancelled.
        /// </summary>
        private void treeMessages_BeforeSelect(object sender, TreeViewCancelEventArgs e) {
            e.Cancel = true;
        }

        /// <summary>
        /// Gathers the elements of every non-null message root into tmp_all and returns if there
        /// are none. The event is then offered to each root in a fixed order, and the first root
        /// that reports it handled stops the chain. When a filter element comes back, its caption
        /// and filter type are stored for the context menu handlers before the menu is shown at the
        /// click point.
        /// </summary>
        private void treeMessages_MouseUp(object sender, MouseEventArgs e) {

            List<CRMsgTreeElem> tmp_all = new List<CRMsgTreeElem>();
            if (root_messages != null) {
                root_messages._enum_childs(tmp_all);
            }
            if (root_311_messages != null) {
                root_311_messages._enum_childs(tmp_all);
            }
           
            if (root_440_messages != null) {
                root_440_messages._enum_childs(tmp_all);
            }
          
            if (root_pif_messages != null) {
                root_pif_messages._enum_childs(tmp_all);
            }

            if (root_4512_messages != null) {
                root_4512_messages._enum_childs(tmp_all);
            }

            if (root_1459_messages != null) {
                root_1459_messages._enum_childs(tmp_all);
            }

            if (root_kyc_messages != null) {
                root_kyc_messages._enum_childs(tmp_all);
            }

            if (root_5930_messages != null) {
                root_5930_messages._enum_childs(tmp_all);
            }


            if (tmp_all.Count == 0) {
                return;
            }

            CRMsgTreeElem context_filter_elem = null;
            EFilterBaseType context_filter_type;

            if (root_messages != null) {
                if (root_messages.on_mouse_up(e, out context_filter_elem, out context_filter_type, tmp_all)) {
                    #region контекстное меню
                    if (context_filter_elem != null) {
                        ctxMenuTreeMsg_sel_str = context_filter_elem.get_caption();
                        ctxMenuTreeMsgContextFilterType = context_filter_type;
                        ctxMenuTreeMessages.Show(treeEvents, e.Location);
                    }
                    #endregion

                    return;
                } //если произошло обработанное событие
            }

            if (root_311_messages != null) {
                if (root_311_messages.on_mouse_up(e, out context_filter_elem, out context_filter_type, tmp_all)) {
                    #region контекстное меню
                    if (context_filter_elem != null) {
                        ctxMenuTreeMsg_sel_str = context_filter_elem.get_caption();
                        ctxMenuTreeMsgContextFilterType = context_filter_type;
                        ctxMenuTreeMessages.Show(treeEvents, e.Location);
                    }
                    #endregion

                    return;
                } //если произошло обработанное событие
            }

            if (root_440_messages != null) {
                if (root_440_messages.on_mouse_up(e, out context_filter_elem, out context_filter_type, tmp_all)) {
                    #region контекстное меню
                    if (context_filter_elem != null) {
                        ctxMenuTreeMsg_sel_str = context_filter_elem.get_caption();
                        ctxMenuTreeMsgContextFilterType = context_filter_type;
                        ctxMenuTreeMessages.Show(treeEvents, e.Location);
                    }
                    #endregion

                    return;
                } //если произошло обработанное событие
            }
            
            // The PIF root can consume the event, but no context menu is shown for it, even if it
            // returns a filter element.
            if (root_pif_messages != null) {
                if (root_pif_messages.on_mouse_up(e, out context_filter_elem, out context_filter_type, tmp_all)) {
                    return;
                } //если произошло обработанное событие
            }

            if (root_4512_messages != null) {
                if (root_4512_messages.on_mouse_up(e, out context_filter_elem, out context_filter_type, tmp_all)) {
                    #region контекстное меню
                    if (context_filter_elem != null) {
                        ctxMenuTreeMsg_sel_str = context_filter_elem.get_caption();
                        ctxMenuTreeMsgContextFilterType = context_filter_type;
                        ctxMenuTreeMessages.Show(treeEvents, e.Location);
                    }
                    #endregion

                    return;
                } //если произошло обработанное событие
            }
            
            if (root_1459_messages != null) {
                if (root_1459_messages.on_mouse_up(e, out context_filter_elem, out context_filter_type, tmp_all)) {
                    #region контекстное меню
                    if (context_filter_elem != null) {
                        ctxMenuTreeMsg_sel_str = context_filter_elem.get_caption();
                        ctxMenuTreeMsgContextFilterType = context_filter_type;
                        ctxMenuTreeMessages.Show(treeEvents, e.Location);
                    }
                    #endregion

                    return;
                } //если произошло обработанное событие
            }
            
            if (root_kyc_messages != null) {
                if (root_kyc_messages.on_mouse_up(e, out context_filter_elem, out context_filter_type, tmp_all)) {
                    #region контекстное меню
                    if (context_filter_elem != null) {
                        ctxMenuTreeMsg_sel_str = context_filter_elem.get_caption();
                        ctxMenuTreeMsgContextFilterType = context_filter_type;
                        ctxMenuTreeMessages.Show(treeEvents, e.Location);
                    }
                    #endregion

                    return;
                } //если произошло обработанное событие
            }
            
            
            if (root_5930_messages != null) {
                if (root_5930_messages.on_mouse_up(e, out context_filter_elem, out context_filter_type, tmp_all)) {
                    #region контекстное меню
                    if (context_filter_elem != null) {
                        ctxMenuTreeMsg_sel_str = context_filter_elem.get_caption();
                        ctxMenuTreeMsgContextFilterType = context_filter_type;
                        ctxMenuTreeMessages.Show(treeEvents, e.Location);
                    }
                    #endregion

                    return;
                } //если произошло обработанное событие
            }

        }

        /// <summary>
        /// Opens the same CFormWerba dialog as tbtnShowWAbook_Click, but without the loaded-data
        /// and active-database checks.
        /// </summary>
        private void tool_btn_settings_Click(object sender, EventArgs e) {
            CFormWerba aForm = new CFormWerba();
            aForm.ShowDialog();
        }

        private void button1_Click_2(object sender, EventArgs e) {
        }
    }
}
