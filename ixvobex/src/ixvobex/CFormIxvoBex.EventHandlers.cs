/*
 * Handles the main form's user actions: context menus on the event tree and event list, the
 * message-section display toggles, the incoming and outgoing rule execution switches, schedule
 * time entry, rule maintenance (delete, toggle active, copy, priority moves, XML import and
 * export), and restoring or resubmitting backed-up files. Every rule change that touches the
 * database follows one sequence inside lock(TrGlobal.f_data_global_locker): begin_db_work with
 * rule_selected._db_state, then the operation, then end_db_work, with try_end_db_work in finally.
 * The rules tree is redrawn only when that sequence reached its end. The file handlers share
 * evt_backup_files, whose positions must match the rows of EvtFileList, and they find each backup
 * as recovery_dir plus the backup file name. Rule execution flags live in RCLocalDbConfig, and the
 * toolbar buttons only mirror them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ixvobex
{
    internal partial class CFormIxvoBex : System.Windows.Forms.Form
    {
        #region Event Handlers
        private void treeEvents_BeforeCheck(object sender, System.Windows.Forms.TreeViewCancelEventArgs e)
        {

        }
        /// <summary>
        /// root_events.on_mouse_up does the hit-testing and reports the element under the cursor
        /// through its out parameter; when nothing is hit, no menu appears. The caption is stored
        /// in ctxMenuTreeEvents_sel_str before the menu opens, so the menu's item handlers can read
        /// which element was clicked. The menu is placed at e.Location, which is relative to
        /// treeEvents and so matches the Show(Control, Point) overload.
        /// </summary>
        private void treeEvents_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (root_events != null)
            {
                CREvtTreeElem clicked_elem = null;
                root_events.on_mouse_up(e, out clicked_elem);
                if (clicked_elem != null)
                {
                    this.ctxMenuTreeEvents_sel_str = clicked_elem.get_caption();
                    this.ctxMenuTreeEvents.Show(this.treeEvents, e.Location);
                }
            }
        }
        /// <summary>
        /// Cancelling here rejects each selection the tree attempts, so nodes do not take the
        /// standard selection highlight and clicks are handled through treeEvents_MouseUp.
        /// </summary>
        private void treeEvents_BeforeSelect(object sender, System.Windows.Forms.TreeViewCancelEventArgs e)
        {
            e.Cancel = true;
        }
        private void MainEvtList_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Only the right button opens the menu. Show(Point) expects screen coordinates, so the
            // client-relative click point is converted with PointToScreen first.
            if (e.Button == MouseButtons.Right)
            {
                this.contextMenuEvents.Show(this.MainEvtList.PointToScreen(e.Location));
            }
        }
        /// <summary>
        /// Returns the list to showing the newest event. Work is done only when something is
        /// selected: the selection is cleared, the last row is scrolled into view (for 250 rows,
        /// index 249), and the detail area is reset by passing null to update_mini_evt_info. The
        /// VirtualListSize check keeps EnsureVisible from being called with -1 on an empty list.
        /// The button ends up checked in every case.
        /// </summary>
        private void btn_evt_last_Click(object sender, System.EventArgs e)
        {
            if (this.MainEvtList.SelectedIndices.Count > 0)
            {
                this.MainEvtList.SelectedIndices.Clear();
                if (this.MainEvtList.VirtualListSize > 0)
                {
                    this.MainEvtList.EnsureVisible(this.MainEvtList.VirtualListSize - 1);
                }
                this.update_mini_evt_info(null);
            }
            this.btn_evt_last.Checked = true;
        }
        /// <summary>
        /// The four radio handlers share one pattern. While msg_selected.self_edit is set they
        /// return at once, so radio changes made in that state cause no reload. CheckedChanged
        /// fires both on the button being cleared and on the one being set, so only the now-checked
        /// button calls msg_selected_reload_qvit_by. The second argument picks the section (0 with
        /// curr_qvit_sec1, 1 with curr_qvit_sec2), and the third picks short (0) or long (1).
        /// </summary>
        private void rbShortIes1_CheckedChanged(object sender, System.EventArgs e)
        {
            if (this.msg_selected.self_edit)
            {
                return;
            }
            if (rbShortIes1.Checked)
            {
                this.msg_selected_reload_qvit_by(this.msg_selected.curr_qvit_sec1, 0, 0);
            }
        }
        private void rbLongIes1_CheckedChanged(object sender, System.EventArgs e)
        {
            if (this.msg_selected.self_edit)
            {
                return;
            }
            if (rbLongIes1.Checked)
            {
                this.msg_selected_reload_qvit_by(this.msg_selected.curr_qvit_sec1, 0, 1);
            }
        }
        private void rbShortIes2_CheckedChanged(object sender, System.EventArgs e)
        {
            if (this.msg_selected.self_edit)
            {
                return;
            }
            if (rbShortIes2.Checked)
            {
                this.msg_selected_reload_qvit_by(this.msg_selected.curr_qvit_sec2, 1, 0);
            }
        }
        private void rbLongIes2_CheckedChanged(object sender, System.EventArgs e)
        {
            if (this.msg_selected.self_edit)
            {
                return;
            }
            if (rbLongIes2.Checked)
            {
                this.msg_selected_reload_qvit_by(this.msg_selected.curr_qvit_sec2, 1, 1);
            }
        }

        /// <summary>
        /// TrGlobal.prepare_closing runs only after the user confirms the question; declining
        /// leaves the application running.
        /// </summary>
        private void tool_btn_go_exit_Click(object sender, System.EventArgs e)
        {
            if (base_utils.ShowUserQuestion("Уверены, что хотите выйти?", false))
                TrGlobal.prepare_closing(false);
        }
        private void BtnRuleToXML_Click(object sender, System.EventArgs e)
        {
        }

        private void tool_btn_in_rules_active_CheckedChanged(object sender, System.EventArgs e)
        {

        }
        /// <summary>
        /// Fonts are created lazily on first use. Testing only btn_rules_font_active is enough
        /// because create_btn_fonts creates both fonts together. The active state shows the bold
        /// font in black, and the inactive state shows the smaller regular font in dark gray.
        /// </summary>
        private void set_inrules_btn_state( bool is_active )
        {
            if ( btn_rules_font_active == null )
            {
                this.create_btn_fonts();
            }
            if ( is_active )
            {
                this.tool_btn_in_rules_active.Font = btn_rules_font_active;
                this.tool_btn_in_rules_active.ForeColor = Color.Black;
            }
            else
            {
                this.tool_btn_in_rules_active.Font = btn_rules_font_inactive;
                this.tool_btn_in_rules_active.ForeColor = Color.DarkGray;
            
            }
        }
        private void set_outrules_btn_state( bool is_active )
        {
            if ( btn_rules_font_active == null )
            {
                this.create_btn_fonts();
            }
            if ( is_active )
            {
                this.tool_btn_out_rules_active.Font = btn_rules_font_active;
                this.tool_btn_out_rules_active.ForeColor = Color.Black;
            }
            else
            {
                this.tool_btn_out_rules_active.Font = btn_rules_font_inactive;
                this.tool_btn_out_rules_active.ForeColor = Color.DarkGray;
            
            }
        
        }
         /// <summary>
         /// AutoSize is switched off and both buttons are fixed at 140 pixels, so the width stays
         /// put when the font changes between bold and the smaller regular face. Both fonts derive
         /// from the incoming button's current font: for a 9 pt font, the active font is 9 pt bold
         /// and the inactive one is 8 pt regular. The two buttons share these Font objects.
         /// </summary>
         private void create_btn_fonts()
        {
            this.tool_btn_in_rules_active.AutoSize = false;
            this.tool_btn_out_rules_active.AutoSize = false;
            this.tool_btn_in_rules_active.Width = 140;
            this.tool_btn_out_rules_active.Width = 140;

            this.btn_rules_font_active = new System.Drawing.Font(
                this.tool_btn_in_rules_active.Font.FontFamily, 
                this.tool_btn_in_rules_active.Font.Size, 
                FontStyle.Bold);

            this.btn_rules_font_inactive = new System.Drawing.Font(
            this.tool_btn_in_rules_active.Font.FontFamily,
            this.tool_btn_in_rules_active.Font.Size - 1.0f,
            FontStyle.Regular);
        }

        private void tool_btn_out_rules_active_CheckedChanged(object sender, System.EventArgs e)
        {

        }
        /// <summary>
        /// Toggles the incoming-rule flag stored in the local database configuration. The current
        /// value is read from the database rather than from the button, so a click also brings the
        /// button back in line with the stored state. Switching off needs only a connection.
        /// Switching on also requires TrGlobal.app_stater.is_db_active(); otherwise the button is
        /// shown inactive and the refusal is logged. Each outcome is written to the user log
        /// through REvent.
        /// </summary>
        private void tool_btn_in_rules_active_Click(object sender, System.EventArgs e)
        {
            PsDb db = TrGlobal.get_int_db_conn();
            if ( db == null )
            {
                new REvent( ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, 
                    "Невозможно запустить выполнение правил, когда база данных не подключена.", "" ).log();
                this.set_inrules_btn_state( false );
                return;
            }
            RCLocalDbConfig cfg = new RCLocalDbConfig( db );
            try
            {
                if ( cfg.get_is_inrules_active() == true)
                {
                    cfg.set_inrules_active_off(false);
                    new REvent( ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, "Выполнение входящих правил остановлено пользователем.", "" ).log();
                    this.set_inrules_btn_state( false);
                }
                else
                {
                    if ( TrGlobal.app_stater.is_db_active() )
                    {
                        cfg.set_inrules_active_on();
                        new REvent( ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, "Выполнение входящих правил возобновлено пользователем.", "" ).log();
                        this.set_inrules_btn_state( true );
                    }
                    else // база данных не включена... отменить включение правил
                    {
                        this.set_inrules_btn_state( false );
                        new REvent( ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, "Невозможно запустить выполнение правил, когда база данных не подключена.", "" ).log();
                    }
                }
            }
            catch ( RexDbException )
            {
                // A RexDbException from reading or writing the flag produces an error box and
                // leaves the button's look unchanged, so the button may then differ from the
                // database.
                base_utils.ShowErrorMessage("Невозможно обновить флаги выполнения правил, так как произошла ошибка записи в БД!", "" );
            }
        }
        /// <summary>
        /// Mirrors tool_btn_in_rules_active_Click for the outgoing-rule flag. Here the stop is
        /// logged before set_outrules_active_off runs, so the log entry appears even when that
        /// write throws. set_outrules_active_on is called with false, while the incoming variant
        /// takes no argument.
        /// </summary>
        private void tool_btn_out_rules_active_Click(object sender, System.EventArgs e)
        {
            PsDb db = TrGlobal.get_int_db_conn();
            if ( db == null )
            {
                this.set_outrules_btn_state( false );
                new REvent( ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, "Невозможно запустить выполнение правил, когда база данных не подключена.", "" ).log();
                return;
            }
            RCLocalDbConfig cfg = new RCLocalDbConfig(db);
            try
            {
                if ( cfg.get_is_outrules_active() == true )
                {
                    new REvent( ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, "Выполнение исходящих правил остановлено пользователем.", "" ).log();
                    cfg.set_outrules_active_off(false);
                    this.set_outrules_btn_state( false );
                }
                else
                {
                    if ( TrGlobal.app_stater.is_db_active() )
                    {
                        cfg.set_outrules_active_on(false);
                        new REvent( ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, "Выполнение исходящих правил возобновлено пользователем.", "" ).log();
                        this.set_outrules_btn_state( true );
                    }
                    else // база данных не включена... отменить включение правил
                    {
                        this.set_outrules_btn_state( false );
                        new REvent( ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, "Невозможно запустить выполнение правил, когда база данных не подключена.", "" ).log();
                    }
                }
            }
            catch ( RexDbException )
            {
                base_utils.ShowErrorMessage( "Невозможно обновить флаги выполнения правил, так как произошла ошибка записи в БД!", "" );

            }

        }

        /// <summary>
        /// All four schedule controls hand off to sched_panel_update_checks, so any change to the
        /// schedule mode or time options re-evaluates the schedule panel in one place.
        /// </summary>
        private void cbUseRuleSchedule_Click(object sender, System.EventArgs e)
        {
            this.sched_panel_update_checks();
        }
        private void RbRuleUseWeek_Click(object sender, System.EventArgs e)
        {
            this.sched_panel_update_checks();
        }
        private void rbRuleUseMonth_Click(object sender, System.EventArgs e)
        {
            this.sched_panel_update_checks();
        }
        private void cbUseRuleTime_Click(object sender, System.EventArgs e)
        {
            this.sched_panel_update_checks();
        }

        /// <summary>
        /// Adds an interval entry to cbRuleTimeList. sched_get_spacing_and_single_times sorts the
        /// current entries into interval lists per day group and fixed-time lists, and these lists
        /// are used here only to decide whether adding would mix the two kinds.
        /// </summary>
        private void BtnTimeRuleAddTimeSpacing_Click(object sender, System.EventArgs e)
        {
            List<RCScheduleDaySpacing> ls_spacing_pn_cht = new List<RCScheduleDaySpacing>();
            List<RCScheduleDaySpacing> ls_spacing_frd = new List<RCScheduleDaySpacing>();
            List<RCScheduleDaySpacing> ls_spacing_preh = new List<RCScheduleDaySpacing>();
            List<int> ls_single_pn_cht = new List<int>();
            List<int> ls_single_frd = new List<int>();

            // запретить смешивать обычные времена и интервалы //
            this.sched_get_spacing_and_single_times( ls_spacing_pn_cht, 
                ls_spacing_frd, ls_spacing_preh, ls_single_pn_cht, ls_single_frd );

            // Adding is refused when ls_single_pn_cht holds any fixed time.
            if ( ls_single_pn_cht.Count > 0 )
            {
                base_utils.ShowErrorMessage("Нельзя смешивать интервалы и фискированные времена!", "" );
                return;
            }
            
            // With spacing_mode true the dialog returns intervals in sp_pn_cht, sp_frd and
            // sp_prehol. Any of them may be null, and each null group simply gets no new entry.
            CFormSelTime seltime = new CFormSelTime();
            seltime.spacing_mode = true;
            if (seltime.ShowDialog() == System.Windows.Forms.DialogResult.OK )
            {
                List<string> ls_pn_cht = new List<string>();
                List<string> ls_frd = new List<string>();
                List<string> ls_preh = new List<string>();

                // Existing entries are bucketed by lower-cased prefix "пн", "пятн" or "предпр".
                // The list is then cleared and rebuilt only from these buckets, so an entry whose
                // text starts with none of the three prefixes is not carried over.
                for ( int i = 0; i < this.cbRuleTimeList.Items.Count; i++ )
                {
                    string s = this.cbRuleTimeList.Items[i].ToString();

                    if ( s.ToLower().StartsWith("пн") )
                    {
                        ls_pn_cht.Add( s );
                    }
                    if ( s.ToLower().StartsWith("пятн") )
                    {
                        ls_frd.Add( s );
                    }
                    if ( s.ToLower().StartsWith("предпр") )
                    {
                        ls_preh.Add( s );
                    }
                }
                if ( seltime.sp_pn_cht != null )
                {
                    ls_pn_cht.Add( seltime.sp_pn_cht.get_dlg_str_pn_cht() );
                }
                if ( seltime.sp_frd != null )
                {
                    ls_frd.Add( seltime.sp_frd.get_dlg_str_frd() );
                }
                if ( seltime.sp_prehol != null )
                {
                    ls_preh.Add( seltime.sp_prehol.get_dlg_str_preh() );
                }

                // Each group is sorted with the default culture-aware string comparison, and the
                // groups are appended in a fixed order: "пн" entries, then "пятн", then "предпр".
                // The sort compares text character by character, so numbers inside an entry order
                // correctly only when they have the same width; "10" sorts before "9".
                this.cbRuleTimeList.Items.Clear();
                ls_pn_cht.Sort();
                ls_frd.Sort();
                ls_preh.Sort();

                this.cbRuleTimeList.Items.AddRange( ls_pn_cht.ToArray() );
                this.cbRuleTimeList.Items.AddRange( ls_frd.ToArray() );
                this.cbRuleTimeList.Items.AddRange( ls_preh.ToArray() );


                
            }

        }
        /// <summary>
        /// Adds a single fixed time under the opposite rule: any existing interval in the three
        /// interval lists blocks the addition. The dialog opens with spacing_mode false. A
        /// non-empty res_st is appended at the end of the list without sorting or regrouping.
        /// </summary>
        private void btnTimeRuleAddTime_Click(object sender, System.EventArgs e)
        {
            List<RCScheduleDaySpacing> ls_spacing_pn_cht = new List<RCScheduleDaySpacing>();
            List<RCScheduleDaySpacing> ls_spacing_frd = new List<RCScheduleDaySpacing>();
            List<RCScheduleDaySpacing> ls_spacing_preh = new List<RCScheduleDaySpacing>();

            List<int> ls_single_pn_cht = new List<int>();
            List<int> ls_single_frd = new List<int>();

            this.sched_get_spacing_and_single_times(ls_spacing_pn_cht,
                ls_spacing_frd, ls_spacing_preh, ls_single_pn_cht, ls_single_frd);

            if ( ls_spacing_pn_cht.Count > 0 || ls_spacing_frd.Count > 0 ||
                ls_spacing_preh.Count > 0 )
            {
                base_utils.ShowErrorMessage("Нельзя смешивать интервалы и фискированные времена!", "");
                return;
            }
            CFormSelTime seltime = new CFormSelTime();
            seltime.spacing_mode = false;
            if ( seltime.ShowDialog() == System.Windows.Forms.DialogResult.OK )
            {
                if ( seltime.res_st != "" )
                {
                    this.cbRuleTimeList.Items.Add( seltime.res_st );
                }
            }
        }
        /// <summary>
        /// Deletes the selected rule after the user confirms. A missing connection or no selected
        /// rule ends the method without a message.
        /// </summary>
        private void tbtnRuleDel__Click(object sender, System.EventArgs e)
        {
            PsDb conn = TrGlobal.get_int_db_conn();
            if ( conn == null ) return;
            
            bool db_op_result = false;
            if ( this.rule_selected.rule == null )
            {
                return;
            }

            if( !base_utils.ShowUserQuestion("Действительно хотите удалить правило '" + this.rule_selected.rule.get_name() + "'?",false) )
                return;
            
            // The delete runs under the global data lock. delete_rule_by_name receives an empty
            // name and the rule's id. try_end_db_work in finally closes the database work when a
            // step throws. A RexBaseException leaves db_op_result false, so the tree is not
            // redrawn; exceptions of other types propagate.
            lock (TrGlobal.f_data_global_locker)
            {
                try
                {
                    TrGlobal.f_data_global.begin_db_work(conn, this.rule_selected._db_state);
                    TrGlobal.f_data_global.delete_rule_by_name("", this.rule_selected.rule.get_id());
                    TrGlobal.f_data_global.end_db_work();
                    
                    db_op_result = true;
                }
                catch ( RexBaseException )
                {
                }
                finally
                {
                    TrGlobal.f_data_global.try_end_db_work();
                }
            }

            // After a successful delete, only the INT_REDRAW_RULES_IN section is requested for
            // redraw.
            if (db_op_result)
            {
                System.Collections.Generic.List<EnIntRedrawSection> ls_enums = new System.Collections.Generic.List<EnIntRedrawSection>();
                ls_enums.Add(EnIntRedrawSection.INT_REDRAW_RULES_IN);
                this.FormTreeRedraw(ls_enums);
            }
           
        }

        /// <summary>
        /// Replaces the selected rule's operations with those read from an XML file. clear_op_list
        /// runs before unpack_from_xml, so the imported operations replace the current ones instead
        /// of being appended. The change is made to the in-memory rule and shown through
        /// rule_2_ctrls; nothing is written to the database here.
        /// </summary>
        private void btn_rule_xml_imp_Click(object sender, System.EventArgs e)
        {
            if ( this.rule_selected.is_not_rule_selected() )
            {
                return;
            }
            string file_tick = "";
            if (this.xmlOpenDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                file_tick = new System.IO.StreamReader(this.xmlOpenDialog.OpenFile()).ReadToEnd();
                this.rule_selected.rule.clear_op_list();
                this.rule_selected.rule.unpack_from_xml(file_tick);
                this.rule_2_ctrls( null, 0, false, true, true);
            }
        }

        /// <summary>
        /// Exports the selected rule as XML and proposes the rule's name as the file name.
        /// FileMode.Create replaces any existing file of that name.
        /// </summary>
        private void btn_rule_xml_exp_Click(object sender, System.EventArgs e)
        {
            if ( this.rule_selected.is_not_rule_selected() )
            {
                return;
            }
            
            System.Windows.Forms.SaveFileDialog saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();

            saveFileDialog1.Title = "Задайте имя файла для экспорта правила";
            saveFileDialog1.FileName = this.rule_selected.rule.get_name();
            saveFileDialog1.DefaultExt = "xml";
            saveFileDialog1.Filter = "XML files (*.xml)|*.xml";
            if (saveFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                System.IO.StreamWriter sw = new System.IO.StreamWriter(
                    new System.IO.FileStream(saveFileDialog1.FileName, System.IO.FileMode.Create));
                sw.Write(this.rule_selected.rule.pack_to_xml(false, false, false));
                sw.Close();
            }

        }

        private void toolStripButton2_Click(object sender, System.EventArgs e)
        {

        }

        private void ctxMenuRules_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {

        }

        private void ctxMenuRules_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {

        }

        /// <summary>
        /// Flips the selected rule's enabled state; the new value is the negation of get_is_on.
        /// Nothing happens when no rule is selected, when app_stater reports the database inactive,
        /// or when there is no connection.
        /// </summary>
        private void ctxMenuRuleItemActive_Click(object sender, System.EventArgs e)
        {
            if ( this.rule_selected.rule == null ) return;

            long rule_id = this.rule_selected.rule.get_id();

            if ( !TrGlobal.app_stater.is_db_active() )
                return;

            bool set_new_active_val = false;
            if ( this.rule_selected.rule.get_is_on() )
            {
                set_new_active_val = false;
            }
            else
            {
                set_new_active_val = true;
            }

            PsDb conn = TrGlobal.get_int_db_conn();
            if ( conn == null )
                return;
            
            bool db_op_result = false;
            lock (TrGlobal.f_data_global_locker)
            {
                try
                {
                    // The rule is reloaded by id from f_data_global, and that instance is changed
                    // and saved, not the object held in rule_selected.
                    TrGlobal.f_data_global.begin_db_work(conn, this.rule_selected._db_state);

                    RCRule tmpRule = TrGlobal.f_data_global.get_rule_by_id(rule_id);
                    tmpRule.set_is_on(set_new_active_val);
                    TrGlobal.f_data_global.save_rule(tmpRule,false);

                    TrGlobal.f_data_global.end_db_work();
                    db_op_result = true;
                }
                catch ( RexBaseException )
                {
                }
                finally
                {
                    TrGlobal.f_data_global.try_end_db_work();
                }
            }

            // After a successful save, the tree element, cbRuleActive and rule_selected are set to
            // the new value in that order. When root_rules is null or the id is not in the tree,
            // the method returns before the checkbox and rule_selected change.
            if ( db_op_result)
            {
                if (this.root_rules == null) return;
                CRTreeElem elem = this.root_rules.find_elem_by_id( rule_id );
                if (elem == null)return;

                elem.is_active = set_new_active_val;
                elem.update_int();
                
                this.cbRuleActive.Checked = set_new_active_val;

                this.rule_selected.rule.set_is_on( set_new_active_val );
            }
        }

        /// <summary>
        /// Duplicates the selected rule as a new rule with a fresh id, priority and derived name,
        /// saves it, and redraws the tree.
        /// </summary>
        private void ctxMenuRuleItemCopy_Click(object sender, System.EventArgs e)
        {
            string TMP_MESS= "";
            PsDb conn = TrGlobal.get_int_db_conn();
            if ( conn == null )
                return;
            
            bool db_op_result = false;
            if ( this.rule_selected.rule == null ) return;

            String curr_rule_name = this.rule_selected.rule.get_name();

            RCRFilter frule = TrGlobal.global_options.get_rule_filter();
            bool is_out_sel = false;
            bool is_in_sel = false;
            frule.get_section_selected( ref is_out_sel, ref is_in_sel );
            // The rule type used for the name-uniqueness check comes from the rule filter. It is
            // RULE_TYPE_IN by default and RULE_TYPE_OUT whenever the outgoing section is selected,
            // even if incoming is selected too.
            EnRuleType expack_sel_type = EnRuleType.RULE_TYPE_IN;
            if ( is_in_sel )
            {
                expack_sel_type = EnRuleType.RULE_TYPE_IN;
            }
            if ( is_out_sel )
            {
                expack_sel_type = EnRuleType.RULE_TYPE_OUT;
            }

            RCRule new_copy_rule = new RCRule( this.rule_selected.rule );
            long new_copy_rule_id = -1;
            lock (TrGlobal.f_data_global_locker)
            {
                try
                {
                    new_copy_rule_id = -1;
                    int new_rule_priority = 0;
                    string new_rule_name = "";

                    // generate_new_rule_name_and_id supplies the id, the priority and a fallback
                    // name, which is kept in first_name.
                    TrGlobal.f_data_global.generate_new_rule_name_and_id(
                    out new_copy_rule_id,
                    out new_rule_priority,
                    out new_rule_name,
                    conn );
                    string first_name = new_rule_name;

                    List<string> lsNames = new List<string>();
                    TrGlobal.f_data_global.get_rule_name_list( lsNames, expack_sel_type );

                    bool is_wrong_name = false;

                    // Candidate names are tried with suffixes 001 to 100. With the added
                    // separators, "Rule A" yields "Rule A  (001)" with two spaces. The comparison
                    // against lsNames ignores case, and the first candidate not already present
                    // wins; for example, "Rule A  (002)" is used when "(001)" exists. If all 100
                    // are taken, the fallback name from first_name is used.
                    for ( int i = 0; i < 100; i++ )
                    {
                        new_rule_name = curr_rule_name+" "  + string.Format( " ({0:D3})", i + 1);

                        is_wrong_name = false;
                        for ( int ii = 0; ii < lsNames.Count; ii++ )
                        {
                            if ( lsNames[ii].ToLower() == new_rule_name.ToLower() )
                            {
                                is_wrong_name = true;
                            }
                        }
                        if ( !is_wrong_name )
                        {
                            break;
                        }
                    }
                    if ( is_wrong_name )
                    {
                        new_rule_name = first_name;
                    }

                    // The copy is set to disabled whatever the source rule's state, and it takes
                    // the new name, id and priority.
                    new_copy_rule.set_is_on( false );
                    new_copy_rule.set_name( new_rule_name );
                    new_copy_rule.set_new_id( new_copy_rule_id );
                    new_copy_rule.set_rule_pr( new_rule_priority );

                    TrGlobal.f_data_global.get_last_db_state();
                        
                    // add_new_rule registers the copy before save_rule persists it, both inside
                    // one begin_db_work/end_db_work span.
                    TrGlobal.f_data_global.begin_db_work(conn, this.rule_selected._db_state);

                    TrGlobal.f_data_global.add_new_rule(new_copy_rule);

                    TrGlobal.f_data_global.save_rule(new_copy_rule,false);
                    TrGlobal.f_data_global.end_db_work();
                    
                    // The EPVV_IN warning text is set only when the whole database sequence
                    // succeeded, and it is displayed after the lock is released.
                    if ( this.rule_selected.rule.is_epvv_in_compatible() )
                    {
                          TMP_MESS = "Для корректной работы скопированного правила - откройте параметры процедуры EPVV_IN,\r\n нажмите \"Подвердить\" и сохраните правило!";
                    }
                    db_op_result = true;
                }
                catch ( RexBaseException )
                {
                }
                finally
                {
                    TrGlobal.f_data_global.try_end_db_work();
                }
            }
            // обновить дерево правил...
            if (db_op_result)
            {
                System.Collections.Generic.List<EnIntRedrawSection> ls_enums = new System.Collections.Generic.List<EnIntRedrawSection>();
                ls_enums.Add(EnIntRedrawSection.INT_REDRAW_RULES_IN);
                this.FormTreeRedraw(ls_enums);
            }
            if ( TMP_MESS!= "" )
            {
                base_utils.ShowInfoWarnMessage( TMP_MESS, "копирование правила..." );
            }
        }

        private void ctxMenuRuleItemDel_Click(object sender, System.EventArgs e)
        {
            this.tbtnRuleDel__Click( sender, e );
        }

        /// <summary>
        /// Moves the selected rule one step in priority. The rule is reloaded by id, and
        /// move_rule_pr receives true here and false from tbtnRuleDown__Click. save_rule_priorityes
        /// is then called with the moved rule's type.
        /// </summary>
        private void tbtnRuleUp__Click(object sender, System.EventArgs e)
        {
            PsDb conn = TrGlobal.get_int_db_conn();
            if ( conn == null )
                return;
            
            bool db_op_result = false;
            if ( this.rule_selected.rule == null ) return;

            long rule_id = this.rule_selected.rule.get_id();
            RCRule rl = null;
            lock (TrGlobal.f_data_global_locker)
            {
                try
                {
                    TrGlobal.f_data_global.begin_db_work(conn, this.rule_selected._db_state);

                    rl = TrGlobal.f_data_global.get_rule_by_id(rule_id);
                    TrGlobal.f_data_global.move_rule_pr(rl, true);

                    EnRuleType rl_type = rl.get_rule_type();
                    TrGlobal.f_data_global.save_rule_priorityes(rl_type);
                    TrGlobal.f_data_global.end_db_work();
                    db_op_result = true;
                }
                catch ( RexBaseException )
                {
                }
                finally
                {
                    TrGlobal.f_data_global.try_end_db_work();
                }
            }
            if (db_op_result)
            {
                System.Collections.Generic.List<EnIntRedrawSection> ls_enums = new System.Collections.Generic.List<EnIntRedrawSection>();
                ls_enums.Add(EnIntRedrawSection.INT_REDRAW_RULES_IN);
                this.FormTreeRedraw(ls_enums);
            }
        }
        /// <summary>
        /// Follows the same sequence as tbtnRuleUp__Click, but calls move_rule_pr with false.
        /// </summary>
        private void tbtnRuleDown__Click(object sender, System.EventArgs e)
        {
            PsDb conn = TrGlobal.get_int_db_conn();
            if ( conn == null )
                return;
            
            bool db_op_result = false;
            if ( this.rule_selected.rule == null ) return;

            long rule_id = this.rule_selected.rule.get_id();
            RCRule rl = null;
            lock (TrGlobal.f_data_global_locker)
            {
                try
                {
                    TrGlobal.f_data_global.begin_db_work(conn, this.rule_selected._db_state);

                    rl = TrGlobal.f_data_global.get_rule_by_id( rule_id );
                    TrGlobal.f_data_global.move_rule_pr( rl, false );

                    EnRuleType rl_type = rl.get_rule_type();
                    TrGlobal.f_data_global.save_rule_priorityes(rl_type);
                    TrGlobal.f_data_global.end_db_work();
                    db_op_result = true;
                }
                catch ( RexBaseException )
                {
                }
                finally
                {
                    TrGlobal.f_data_global.try_end_db_work();
                }
            }
            if (db_op_result)
            {
                System.Collections.Generic.List<EnIntRedrawSection> ls_enums = new System.Collections.Generic.List<EnIntRedrawSection>();
                ls_enums.Add(EnIntRedrawSection.INT_REDRAW_RULES_IN);
                this.FormTreeRedraw(ls_enums);
            }
        }
        /// <summary>
        /// The context menu entries reuse the toolbar handlers, so both paths behave the same.
        /// </summary>
        private void ctxMenuRuleItemPrUp_Click(object sender, System.EventArgs e)
        {
            this.tbtnRuleUp__Click( sender, e );
        }

        private void ctxMenuRuleItemPrDown_Click(object sender, System.EventArgs e)
        {
            this.tbtnRuleDown__Click( sender, e );
        }

        private void оПрограммеToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            CFormAbout frmAbout = new CFormAbout();
            frmAbout.ShowDialog();
        }

        /// <summary>
        /// Unlike tool_btn_go_exit_Click, this menu item calls prepare_closing without asking for
        /// confirmation.
        /// </summary>
        private void выйтиToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            TrGlobal.prepare_closing(false);
        }

        private void tabEvtProps_DrawItem(object sender, System.Windows.Forms.DrawItemEventArgs e)
        {
            
        }

        /// <summary>
        /// Copies selected backed-up files from the recovery directory into a folder the user
        /// chooses. Row indices from EvtFileList index evt_backup_files directly. When
        /// evt_backup_files is empty, neither branch runs and no message is shown, because the else
        /// belongs to the inner if.
        /// </summary>
        private void tbtnEvtFileSaveAs_Click(object sender, System.EventArgs e)
        {
            // The recovery directory comes from the current file recoverer configuration in the
            // local database.
            RCFileRecovererConfig frc = (new RCLocalDbConfig(TrGlobal.get_int_db_conn())).get_current_frecoverer_config();

            List<RCBackupedFile> ls_not_found_files = new List<RCBackupedFile>();

            if (this.evt_backup_files.Count>0)
            if ( this.EvtFileList.SelectedIndices.Count > 0 )
            {
                List<string> files_to_backup = new List<string>();
                List<string> source_file_names = new List<string>();
                for ( int i = 0; i < this.EvtFileList.SelectedIndices.Count; i++ )
                {
                    int sel_indx = this.EvtFileList.SelectedIndices[ i ];
                    RCBackupedFile rbfile = evt_backup_files[ sel_indx ];

                    string full_backup_fname_path = frc.recovery_dir + @"\" + rbfile.get_backup_fname();
                    if ( System.IO.File.Exists( full_backup_fname_path ) )
                    {
                        files_to_backup.Add( full_backup_fname_path );
                        source_file_names.Add( rbfile.get_source_fname() );
                    }
                    else
                    {
                        ls_not_found_files.Add( rbfile );
                    }
                }
                // Found and missing backups are handled as alternatives. When at least one backup
                // exists, only the found ones are copied and the missing ones are not reported.
                // Only when none exist is the missing list passed to try_extract_backup_files, or,
                // if that list is also empty, an error is shown.
                if ( files_to_backup.Count > 0 )
                {
                    CFormFileExtract frm_fe = new CFormFileExtract();
                    frm_fe.allow_user_dir_sel = true;
                    if ( frm_fe.ShowDialog() != DialogResult.OK )
                    {
                        return;
                    }
                    int extr_files_count = 0;
                    string extr_lst = "";
                    for ( int i = 0; i < files_to_backup.Count; i++ )
                    {
                        try
                        {
                            // Each target path is the chosen folder plus the file's source name.
                            // Without overwrite, an existing target is skipped and not counted. An
                            // exception on one file is turned into a RexBaseException and the loop
                            // moves on, so with three selected files of which one already exists
                            // at the target, the reported count is 2.
                            bool is_jam = false;
                            string full_save_path = frm_fe.selected_user_dir +
                                @"\" + source_file_names[ i ];

                            if ( !frm_fe.overwrite_files )
                            {
                                if ( System.IO.File.Exists( full_save_path ) )
                                {
                                    is_jam = true;
                                }
                            }
                            if ( !is_jam )
                            {
                                System.IO.File.Copy(
                                    files_to_backup[ i ],
                                    full_save_path,  frm_fe.overwrite_files );

                                extr_files_count++;
                                extr_lst += full_save_path;
                                extr_lst += "\r\n";
                            }
                        }
                        catch ( SystemException ex )
                        {
                            RexBaseException rex = new RexBaseException( ex );
                        }
                        catch ( Exception ex )
                        {
                            RexBaseException rex = new RexBaseException( ex.Message, true, false );
                        }
                    }
                    // The log entry has the count in its short text and the full list of written
                    // paths in its detail text; the message box shows only the count.
                    new REvent( ELogLevel.UA_LOG_TRACE, ELogType.UA_LOGT_USER,
                        "Выгружено " + extr_files_count.ToString() + " файлов из резервной папки.",
                        "Выгружено " + extr_files_count.ToString() + " файлов из резервной папки:\r\n" + extr_lst).log();

                    base_utils.ShowInfoMessage("Восстановлено " + extr_files_count.ToString() + " файлов из резервной папки.", "");

                }
                else
                {
                    if ( ls_not_found_files.Count > 0 )
                    {
                        this.try_extract_backup_files( ls_not_found_files );
                    }
                    else
                    {
                        base_utils.ShowErrorMessage("Файлы не найдены в папке резерва. Возможно эта папка была переназначена.", "");
                    }
                }
                this.EvtFileList.SelectedIndices.Clear();
            }
            else
            {
                base_utils.ShowErrorMessage("Необходимо выбрать файлы в списке!", "");
            }
            return;
        }
        /// <summary>
        /// Copies backed-up files back to their original full paths. The check is all-or-nothing:
        /// at the first missing backup, was_not_found is set and the method returns before any
        /// copying. With ask_to_owerwrite false, no dialog is shown and existing originals are
        /// always overwritten. Otherwise the dialog, with folder choice disabled, supplies only the
        /// overwrite choice.
        /// </summary>
        public void try_repeat_in_files( List<RCBackupedFile> backup_files, RCFileRecovererConfig fc, out bool was_not_found, bool ask_to_owerwrite = true )
        {
            was_not_found = false;
            List<string> files_to_backup = new List<string>();
            List<string> full_original_paths = new List<string>();
            int source_files_exhist_count = 0;
            for ( int i = 0; i < backup_files.Count; i++ )
            {
                RCBackupedFile rbfile = backup_files[ i ];

                string full_backup_fname_path = fc.recovery_dir + @"\" + rbfile.get_backup_fname();
                if ( System.IO.File.Exists( full_backup_fname_path ) )
                {
                    files_to_backup.Add( full_backup_fname_path );
                    string full_original_path = rbfile.get_source_full_path(true);
                    full_original_paths.Add( full_original_path );
                    if ( System.IO.File.Exists( full_original_path ) )
                        source_files_exhist_count++;
                }
                else
                {
                    was_not_found = true;
                    return;
                    // если не все файлы найдены - отменяем операцию восстановления файла в разделяемую папку...
                }
            }
            if ( files_to_backup.Count > 0 )
            {
                bool overwrite_files = false;
                if ( ask_to_owerwrite )
                {
                    CFormFileExtract frm_fe = new CFormFileExtract();
                    frm_fe.allow_user_dir_sel = false;
                    if ( frm_fe.ShowDialog() != DialogResult.OK )
                    {
                        return;
                    }
                    overwrite_files = frm_fe.overwrite_files;
                }
                else
                {
                    overwrite_files = true;
                }
                List<string> ls_error_files = new List<string>();

                int copied_files_count = 0;
                string copied_list = "";
                // Without overwrite, an original that still exists is skipped and not counted.
                // Per-file exceptions are wrapped in RexBaseException, and the remaining files are
                // still copied.
                for ( int i = 0; i < files_to_backup.Count; i++ )
                {
                    try
                    {
                        bool is_jam = false;
                        if ( !overwrite_files )
                        {
                            if ( System.IO.File.Exists( full_original_paths[ i ] ) )
                            {
                                is_jam = true;
                            }
                        }
                        if ( !is_jam )
                        {
                            System.IO.File.Copy(
                                files_to_backup[ i ],
                                full_original_paths[ i ], overwrite_files );

                            copied_files_count++;
                            copied_list += full_original_paths[ i ];
                            copied_list += "\r\n";
                        }
                    }
                    catch ( SystemException ex )
                    {
                        RexBaseException rex = new RexBaseException( ex );
                    }
                    catch ( Exception ex )
                    {
                        RexBaseException rex = new RexBaseException( ex.Message, true, false );
                    }
                }

                new REvent( ELogLevel.UA_LOG_TRACE, ELogType.UA_LOGT_USER,
                    "Восстановлено "+copied_files_count.ToString()+" файлов из резервной папки.", 
                    "Восстановлено "+copied_files_count.ToString()+" файлов из резервной папки:\r\n"+copied_list).log();

                base_utils.ShowInfoMessage(
                    "Восстановлено "+copied_files_count.ToString()+" файлов из резервной папки.", "");

            }
            else
            {
                // Any missing backup returns early, so this message is reached only when
                // backup_files is empty.
                base_utils.ShowErrorMessage(
                    "Файлы не найдены в папке резерва. Возможно эта папка была переназначена."
                    ,"");
            }
        }
        public void try_repeat_backuped_files_remote( List<RCBackupedFile> backup_files )
        {
        }
        public void try_repeat_in_files_remote( List<RCBackupedFile> backup_files )
        {
        }
        public void try_extract_backup_files( List<RCBackupedFile> backup_files )
        {
        }
        /// <summary>
        /// Resubmits backed-up files for reprocessing by their rule. A null config returns with
        /// files_not_found false. Every file must exist in the recovery directory, carry a rule
        /// context, and share a workstation (per is_same_ws) with the previous file's context; the
        /// first violation stops the scan. A missing backup sets files_not_found and returns
        /// without a message, leaving that report to the caller.
        /// </summary>
        public void try_repeat_backuped_files( List<RCBackupedFile> backup_files, RCFileRecovererConfig fc, out bool files_not_found )
        {
            files_not_found = false;
            if ( fc == null ) return;

            List<string> files_to_backup = new List<string>();
            List<string> full_original_paths = new List<string>();
            List<RCRuleContext> ls_rc = new List<RCRuleContext>();

            RCRuleContext current_context = null;

            bool is_not_same_context = false;
            bool is_file_not_backed = false;

            for ( int i = 0; i < backup_files.Count; i++ )
            {
                RCBackupedFile rbfile = backup_files[ i ];

                string full_backup_fname_path = fc.recovery_dir + @"\" + rbfile.get_backup_fname();
                if ( System.IO.File.Exists( full_backup_fname_path ) )
                {
                    RCRuleContext rc = rbfile.get_rule_context();
                    if ( rc == null )
                    {
                        is_file_not_backed = true;
                        break;
                    }
                    // is_same_ws compares against the previous file's context. For the first file
                    // current_context is null, so a mismatch is ignored, and the chain starts from
                    // the first file's context.
                    if ( !rc.is_same_ws( current_context ) )
                    {
                        if ( current_context != null )
                        {
                            is_not_same_context = true;
                            break;
                        }
                    }
                    if ( rc != null )
                    {
                        // Only the first context is kept. The chained check above has already
                        // required every later file to match its predecessor.
                        if ( ls_rc.Count == 0 )
                        {
                            ls_rc.Add( rc );
                        }
                    }
                    current_context = rc;
                    files_to_backup.Add( full_backup_fname_path );
                    full_original_paths.Add( rbfile.get_source_full_path(true) );
                }
                else
                {
                    files_not_found = true;
                    return;
                    // если не все файлы найдены - отменяем операцию записи в БД...
                }
            }
            if ( is_file_not_backed )
            {
                base_utils.ShowErrorMessage(
                    "Хотя бы один или более файл из списка нельзя повтроно обработать,\r\nтак как конфигурация правила не предполагает обработку зарезервированных файлов.\r\n", "" );
                
                return;
            }
            if ( is_not_same_context )
            {
                base_utils.ShowErrorMessage(
                    "Можно предоставить к повторной обработке ТОЛЬКО ошибочно обработанные\r\nфайлы с одного цикла обработки обного правила и с одной процедуры.", "" );
                
                return;

            }

            if ( ls_rc.Count > 0 )
            {
                List<string> ls_old_names = new List<string>();
                // получаем контекст и правило на который предоставляем файл к обработке
                RCRule rltp = null;
                // Under the data lock, the rule is looked up by the context's rule_id, and
                // create_temporary_on_op must build a temporary rule from that context. If the
                // rule is gone or that call returns null, the context's rule_old_name is kept for
                // the error text. The temporary rule serves only as a check that resubmission is
                // possible.
                lock (TrGlobal.f_data_global_locker)
                {
                    RCRule rl = TrGlobal.f_data_global.get_rule_by_id( ls_rc[ 0 ].rule_id );
                    rltp = null;
                    if ( rl != null )
                    {
                        rltp = rl.create_temporary_on_op( ls_rc[0] );
                    }
                    if ( rltp == null )
                    {
                        ls_old_names.Add(ls_rc[ 0 ].rule_old_name);
                    }
                }
                if ( rltp == null )
                {
                    base_utils.ShowErrorMessage(
                        "Правило \"" + ls_old_names[ 0 ] + "\" не может быть запущено на повторную обработку.\r\nТ.К. оно было изменено либо удалено пользователем либо контекст правила не был сохранен.В последнем случае можно выполнить действие - восстановить файлы в место ошибки.",
                        "" );
                    return;
                }

                // save_files_to_repeat returns an empty string on failure, which is shown as a
                // generic error pointing to the event log; any other result means the files were
                // queued.
                if ( RCBackupedFile.save_files_to_repeat( backup_files ) == "" )
                {
                    base_utils.ShowErrorMessage( "Произошла ошибка, подробности в журнале событий.", "" );
                }
                else
                {
                    base_utils.ShowInfoMessage( 
                        "выбранные файл(ы) представлены к повторной обработке.\r\n" +
                        "Подробности и ход выполения см. во вкладке журнала.", "" );
                }
            }
            else
            {
                // Reached only when backup_files is empty, since every other path either returns
                // or puts the first file's context into ls_rc.
                base_utils.ShowErrorMessage(
                    "Файлы не найдены в папке резерва. Возможно эта папка была переназначена."
                    ,"");
            }
        }

        /// <summary>
        /// Collects the files selected in EvtFileList, passes them to try_repeat_backuped_files,
        /// and shows the not-found warning that method leaves to its caller. It uses the same
        /// nested checks as tbtnEvtFileSaveAs_Click, so an empty evt_backup_files produces no
        /// message. The selection is cleared after the call whatever its outcome.
        /// </summary>
        private void tbtnEvtFileRepeatRule_Click(object sender, System.EventArgs e)
        {
            PsDb conn = TrGlobal.get_int_db_conn();
            if ( conn == null )
                return;

            RCFileRecovererConfig frc = 
                (new RCLocalDbConfig( conn )).get_current_frecoverer_config();

            if (this.evt_backup_files.Count>0)
            if ( this.EvtFileList.SelectedIndices.Count > 0 )
            {
                List<RCBackupedFile> ls_files = new List<RCBackupedFile>();
                
                for ( int i = 0; i < this.EvtFileList.SelectedIndices.Count; i++ )
                {
                    int sel_indx = this.EvtFileList.SelectedIndices[ i ];
                    RCBackupedFile rbfile = evt_backup_files[ sel_indx ];
                    ls_files.Add( rbfile );
                }
                bool was_not_found = false;
                this.try_repeat_backuped_files( ls_files, frc, out was_not_found );
                if ( was_not_found )
                {
                    base_utils.ShowInfoWarnMessage(
                        "Не найдены, файлы, которые ранее были зарезервированы!", "" );
                }
                this.EvtFileList.SelectedIndices.Clear();
            }
            else
            {
                base_utils.ShowErrorMessage("Необходимо выбрать файлы в списке!", "");
            }
        }
        #endregion
    }
}
