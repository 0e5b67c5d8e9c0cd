/*
 * Holds the main window's state and the rule editor, which shows the selected rule's caption,
 * operations, tags, counters and schedule in the form's controls. rule_2_ctrls loads a rule into
 * rule_selected and then refreshes the caption, operation list, counter controls, tag lists and
 * schedule panel in that order. rule_clear_ctrls and rule_revert follow the same refresh path for
 * an empty rule and for a reverted rule. rule_selected is the shared state: the reload helpers
 * read and rewrite its selected operation position, column flag and tag id/name lists. Global tags
 * are read under TrGlobal.f_data_global_locker, and only afterwards does rule_update_int_allTags
 * split them into the rule's own tags and the remaining tags for the two list boxes.
 */
using ixvobex.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ixvobex
{
    internal partial class CFormIxvoBex : Form
    {
        /// <summary>
        /// Points to the most recently constructed form, because the constructor assigns it.
        /// rule_2_ctrls and rule_revert reach rule_selected through this reference rather than
        /// through this.
        /// </summary>
        public static CFormIxvoBex pFormIxvoBex = null;

        /// <summary>
        /// Store and index for the main event list; the index is created in the constructor after
        /// InitializeComponent, so it is null while the designer code runs.
        /// </summary>
        protected REventStore main_evt_buffer = new REventStore();
        protected RChData_Indexes main_evt_index;

        private RMessageList msg_out_cache = new RMessageList();

        /// <summary>
        /// The rule being edited. It holds the rule itself and its changed flag, the selected
        /// operation position (-1 means none), the need_column_update flag and the parallel tag
        /// id/name lists that feed lbRuleTags and lbRuleAllTags.
        /// </summary>
        private CRuleEdtS rule_selected = new CRuleEdtS();

        private CMsgViewS msg_selected = new CMsgViewS();
        private RCFnsIntTree fns_selected = new RCFnsIntTree();
        private RC4512IntTree tree_4512 = new RC4512IntTree();
        private RC1459IntTree tree_1459 = new RC1459IntTree();
        private RCKycIntTree tree_kyc = new RCKycIntTree();
        private RC5930IntTree tree_5930 = new RC5930IntTree();


        protected CRMsgTreeElem root_kyc_messages = null;

        protected CREvtTreeElem root_events = null;
        protected List<RCBackupedFile> evt_backup_files
            = new List <RCBackupedFile>();
        /// <summary>
        /// Starts with no message filter and with empty selection strings, so a context menu opened
        /// before any selection sees neutral values.
        /// </summary>
        protected EFilterBaseType ctxMenuTreeMsgContextFilterType = EFilterBaseType.msgFilterNone;
        protected string ctxMenuTreeEvents_sel_str = "";
        protected string ctxMenuTreeMsg_sel_str = "";



        protected Font btn_rules_font_active;
        protected Font btn_rules_font_inactive;

        protected List<CToolBtnHandle> tool_buttons_handles = new List<CToolBtnHandle>();

        protected List<REventRuleFileErrorFns440In> errors_440_pb1 =
            new List<REventRuleFileErrorFns440In>();

        protected RCTagListInfo status_bar_msglist_info = new RCTagListInfo();

        protected bool _not_accept_tree_events = false;

        protected TabPage saved_atts_file_tab_page = null;
        protected TabPage saved_evt_file_tab_page = null;

        protected bool form_tree_redr_first = true;


        protected bool msg_sel_index_begin_update = false;

        private const int prn_row_per_page = 75;
        private const int prn_max_row_count = 90;

        protected List<string> prn_all_lines;
        private bool flag_text_search_update;

        private IContainer components;
        private ListViewEX MainEvtList;
        private ColumnHeader ClDateTime;
        private ColumnHeader ClRule;
        private ColumnHeader ClCategory;
        private ColumnHeader ClLevel;
        private ColumnHeader ClUser;
        private ColumnHeader ClInfo;
        private ListViewEX MsgListOut;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private ColumnHeader columnHeader3;
        private ColumnHeader columnHeader4;
        private ColumnHeader columnHeader5;
        private StatusStrip MainStatusBar;
        private ToolStripStatusLabel SbLabelSBarRight;
        private ToolStripStatusLabel SbLabelRight;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem файлToolStripMenuItem;
        private ToolStripMenuItem выйтиToolStripMenuItem;
        private ToolStripMenuItem правилаToolStripMenuItem;
        private TabPage tab_main_evts;
        private TabPage tab_main_msgs;
        private TabPage tab_main_rules;
        private ToolStrip tool_strip_main;
        private TabPage tab_tree_evts;
        private TabPage tab_tree_msgs;
        private TabPage tab_tree_rules;
        private TreeView treeRules;
        private ImageList imageListTree;
        private TabControl tab_curr_rule;
        private TabPage tab_rule_prop;
        private TabPage tabPage3;
        private TabPage tabPage4;
        private Label label2;
        private Panel panel1;
        private Label label3;
        private ListView listOperations;
        private TextBox edtBottomInfo;
        private Label label5;
        private ToolStrip toolStripOperations;
        private ToolStripButton tbtnOpAdd;
        private ToolStripButton tbtnOpEdit;
        private ToolStripButton tbtnOpDel;
        private ToolStripButton tbtnOpMoveUp;
        private ToolStripButton tbtnOpMoveDown;
        private ToolStrip toolStripRule;
        private ToolStripLabel lbRuleCaption;
        private ToolStripButton btn_rule_save;
        private ToolStripButton btn_rule_revert;
        private ToolStrip toolStripTreeRules;
        private ToolStripButton tbtnRuleAdd_;
        private ToolStripButton tbtnRuleUp_;
        private ToolStripButton tbtnRuleDown_;
        private ToolStripButton tbtnRuleDel_;
        private ImageList imageListRuleTree;
        private ListBox lbRuleAllTags;
        private ListBox lbRuleTags;
        private Button btnRuleCopyTagGlobal;
        private Button btnRuleCopyTagLocal;
        private Button BtnRuleCopyTagAll;
        private Button BtnRuleCopyLocalAll;
        private Label label7;
        private Label label6;
        private TreeView treeMessages;
        private TreeView treeEvents;
        private TabControl tabEvtProps;
        private TabPage tabPageEvtProps;
        private TextBox edt_evt_full_info;
        private TextBox edt_evt_tag;
        private TextBox edt_evt_user;
        private TextBox edt_evt_level;
        private TextBox edt_evt_date_time;
        private Label label8;
        private Label label13;
        private Label label12;
        private Label label11;
        private Label label10;
        private ToolStrip tool_strip_messages;
        private ToolStripButton btn_msg_remove;
        private ToolStripSeparator toolStripSeparator2;
        public ToolStripLabel lbMessageCaption;
        private TabControl FPropTab;
        private TabPage TabPBaseProp;
        private TextBox tbPropMemo;
        private TabPage TabPageFContent;
        private TextBox tbPropLongText;
        private TabPage TabPKvit;
        private GroupBox grpBoxIes2;
        private Label lbEmptyMessIes2;
        private TextBox tbPropIes2;
        private RadioButton rbLongIes2;
        private RadioButton rbShortIes2;
        private GroupBox grpBoxIes1;
        private Label lbEmptyMessIes1;
        private TextBox tbPropIes1;
        private RadioButton rbLongIes1;
        private RadioButton rbShortIes1;
        private ListView MsgOutQvitProp;
        private Button BtnRuleToXML;
        private ToolStripButton tool_btn_out_rules_active;
        private ToolStripButton tool_btn_in_rules_active;
        private GroupBox groupBoxSchedule;
        private GroupBox groupBox1;
        private GroupBox groupBox2;
        private GroupBox groupBox3;
        private ImageList imageListEvents;
        private ToolStripButton btn_rule_xml_exp;
        private ToolStripButton btn_rule_xml_imp;
        private OpenFileDialog xmlOpenDialog;
        private ContextMenuStrip ctxMenuRules;
        private ToolStripMenuItem ctxMenuRuleItemActive;
        private ToolStripMenuItem ctxMenuRuleItemPrUp;
        private ToolStripMenuItem ctxMenuRuleItemPrDown;
        private ToolStripSeparator toolStripMenuItem4;
        private ToolStripMenuItem ctxMenuRuleItemCopy;
        private ToolStripMenuItem ctxMenuRuleItemDel;
        private ToolStripMenuItem оПрограммеToolStripMenuItem;
        private PictureBox edt_evt_icon;
        private ImageList imageListEvts;
        private TabPage tabPageEvtFiles;
        private ListView EvtFileList;
        private ColumnHeader columnHeaderFPos;
        private ColumnHeader columnHeaderFName;
        private ColumnHeader columnHeader10;
        private ToolStrip toolStripEvtFile;
        private ToolStripButton tbtnEvtFileRestore;
        private ToolStripButton tbtnEvtFileSaveAs;
        private Button BtnHelpUseBackupFiles;
        private ToolStripButton tbtnEvtFileRepeat;
        private ColumnHeader columnHeader7;
        private ContextMenuStrip contextMenuEvents;
        private ToolStripMenuItem ctxItemEvtGr1;
        private ToolStripMenuItem CtxItemRepeatFiles;
        private Button btnPrintDoc;
        private ToolStripMenuItem CtxItemRestoreInFiles;
        private ToolStripMenuItem CtxItemRestoreRtFiles;
        private ContextMenuStrip ctxMenuMessages;
        private ToolStripMenuItem ctxMsgItemDeleteMessages;
        private ToolStripMenuItem ctxItemRemoveEvents;
        private ContextMenuStrip ctxMenuTreeEvents;
        private ToolStripMenuItem удалитьФильтрToolStripMenuItem;
        private ContextMenuStrip ctxMenuTreeMessages;
        private ToolStripMenuItem удалитьФильтрToolStripMenuItem1;
        private Button btnViewAllDoc;
        private Button btnViewDoc;
        private ToolStrip tool_strip_events;
        private ToolStripButton btn_evt_remove;
        private ToolStripButton btn_evt_down;
        private ToolStripButton btn_evt_up;
        private ToolStripButton btn_evt_last;
        private ToolStripSeparator toolStripSeparator5;
        public ToolStripLabel lbEventsCaption;
        private TabPage tabPageCounters;
        private GroupBox groupBox4;
        private Label lbIRD3;
        private Label lbIRD2;
        private Label lbIRD;
        private NumericUpDown edtIRD3;
        private NumericUpDown edtIRD2;
        private NumericUpDown edtIRD;
        private CheckBox cbIRD;
        private CheckBox cbIRD3;
        private CheckBox cbIRD2;
        private Button btnSaveCounters;
        private CheckBox cb440Out;
        private Label lb440Out;
        private NumericUpDown edt440Out;
        private Label label4;
        private TabPage TabAttachments;
        private ListView MpsoAttsList;
        private ColumnHeader MpsoAttsListC0;
        private ColumnHeader MpsoAttsListC1;
        private ToolStrip toolStripMpsoAtts;
        private ToolStripButton btnSaveMpsoAtt;
        private TextBox MemoPifProps;
        private Label label9;
        private ListView PifQvitList;
        private ColumnHeader columnHeader9;
        private ColumnHeader columnHeader11;
        private ColumnHeader columnHeader12;
        private TabPage tabPageInfoMPSO;
        private TabPage tabPageInfoPIF;
        private TabPage tabPageInfoFNS;
        private TabPage tabPageNULL;
        public ImageList imageList1;
        public ImageList imageListFns;
        private TreeView tree_fns_elem;
        private TabControl tabControlRightFns;
        private TabPage fnsPropTab;
        private TabPage fnsFileTab;
        private TextBox tbFnsDocProp;
        private TextBox tbFnsFileBody;
        private Label label14;
        public ImageList imageListFnsTree;
        public ImageList imageList4512;
        private ToolStripButton toolBtnEx1;
        private ToolStripButton toolBtnEx2;
        private ToolStripButton toolBtnEx3;
        private TabPage tabPageInfo4512;
        private TreeView tree_4512_elem;
        private Label label15;
        private TabControl tabRight4512;
        private TabPage tabPage2;
        private TextBox tb4512DocProp;
        private TabPage tabPage5;
        private TextBox tb4512FileBody;
        public ImageList imageList4512Tree;
        private ToolStripMenuItem ctxMsgItem4512ClearMessages;
        private ToolStripMenuItem ctxMsgItem4512MoveClosed;
        private ToolStripLabel lbMsgTextSearchIcon;
        private ToolStripButton btnMsgTextSearchClear;
        public ToolStripTextBox edtMsgListTextSearch;
        private ToolStripSeparator ctxMsgSeparator;
        private ToolStripMenuItem ctxMsgItemSelectAll;
        private GroupBox groupBox5;
        private Label label16;
        private Label label17;
        private ToolStrip tool_strip_main_left;
        private ToolStripButton tool_btn_go_exit;
        private ToolStripButton tool_btn_settings;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripButton tool_btn_calendar;
        private Label label18;
        private Label label1;
        private ToolStripMenuItem ctxMsgItemResend;
        public ImageList imageList1459;
        public ImageList imageList1459Tree;
        private TabPage tabPageInfo1459;
        private TreeView tree_1459_elem;
        private Label label19;
        private TabControl tabRight1459;
        private TabPage tab_page_1459;
        private TextBox tb1459DocProp;
        private TabPage tabPage6;
        private TextBox tb1459FileBody;
        private ToolStripMenuItem ctxMsgItem1459TrAbsOut;
        private TabPage tabPageKyc;
        private TabControl tabRightKyc;
        private TabPage tabPage1;
        private TextBox tbKycDocProp;
        private TreeView tree_kyc_elem;
        private Label label20;
        public ImageList imageListKyc;
        public ImageList imageListP5Tree;
        private ToolStripMenuItem ctxMsgItemRecvAgain;
        private ToolStripDropDownButton tool_btn_list_export;
        private ToolStripMenuItem экспортВExcelToolStripMenuItem;
        private ToolStripMenuItem экспортВcsvToolStripMenuItem;
        private ToolStripMenuItem ctxMsgItemSmevAckResend;
        private ToolStripMenuItem ctxItemGeneratePb1;
        private ToolStripMenuItem webподдержкаsvkclientruToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem1;
        private ToolStripMenuItem лицензионныйДоговорToolStripMenuItem;
        public ImageList imageList5930;
        private TabPage tabPage5930;
        private TabControl tabRight5930;
        private TabPage tabPage5930Prop;
        private TextBox tb5930DocProp;
        private TabPage tabPage5930File;
        private TextBox tb5930FileBody;
        private Label label21;
        private TreeView tree_5930_elem;
        private ToolStrip toolStrip5930Elem;
        private ToolStripButton btn5930OpenFolder;
        private ToolStripButton btn5930OpenFile;
        private ToolStripButton btn5930AbsPath;
        private ToolStripMenuItem ctxItemMakeResponseSmev6952;
        private ToolStripMenuItem ctxItemMakeResponseSmev403;


        /// <summary>
        /// Конструктор окна...
        /// </summary>
        public CFormIxvoBex()
        {
            // The static instance is set before InitializeComponent, so code that runs during
            // control creation can already reach the form through pFormIxvoBex.
            pFormIxvoBex = this;
            InitializeComponent();
            // Created only after InitializeComponent, so handlers fired during control creation
            // must not rely on the index yet.
            main_evt_index = new RChData_Indexes();
        }

        public void test_st()
        {

        }


    /// <summary>
    /// Builds the rule caption from the current state. With no rule the label reads "rule not
    /// selected.". Otherwise it reads Правило "name" with a trailing space, and "(изменено)" is
    /// appended when is_changed_flag is set; for example, a changed rule named A gives Правило "A"
    /// (изменено).
    /// </summary>
    public void rule_edt_set_new_caption()
        {
            if (rule_selected.rule == null)
            {
                lbRuleCaption.Text = "правило не выбрано.";
            }
            else
            {
                string old_rule_capt = "Правило \"" + rule_selected.rule.get_name() + "\" ";
                if (rule_selected.is_changed_flag)
                {
                    old_rule_capt = old_rule_capt + "(изменено)";
                }
                lbRuleCaption.Text = old_rule_capt;
            }
        }

        /// <summary>
        /// Refreshes edtBottomInfo for the selected operation. The text is emptied first, so every
        /// path that finds no valid operation leaves the box blank; with to_clear the selection is
        /// also reset to -1 and nothing is read from the rule.
        /// </summary>
        public void rule_edt_internal_reload_op_data(bool to_clear = false)
        {
            edtBottomInfo.Text = "";
            if (to_clear)
            {
                rule_selected.cur_sel_op_pos = -1;
                return;
            }

            // A position above -1 means an operation is selected, and here rule_selected.rule is
            // assumed to be non-null because get_op_list is called on it;
            // rule_edt_internal_reload_op_list keeps that true by setting -1 before calling here
            // when there is no rule.
            if (rule_selected.cur_sel_op_pos > -1)
            {
                RCRuleOpBox[] op_boxes;
                Int32 op_cnt = rule_selected.rule.get_op_list(out op_boxes);
                // The upper bound protects against a stale position after operations were removed;
                // for example, position 4 with 3 operations leaves the box empty instead of
                // indexing past the array.
                if (rule_selected.cur_sel_op_pos < op_cnt)
                {
                    string op_info = op_boxes[rule_selected.cur_sel_op_pos].get_refined_info();
                    edtBottomInfo.Text = op_info;
                }
            }
        }


        //-------------------------------------------------------
        public void rule_edt_check_wconf_col_header(ListView.ColumnHeaderCollection header)

        {
            if (!rule_selected.need_column_update)
            {
                return;
            }
            // The flag is cleared before the rebuild, so the next call returns at once until
            // someone sets need_column_update again.
            rule_selected.need_column_update = false;

            int col_cnt = 3;

            string[] col_text = new string[col_cnt];
            col_text[0] = "№ п/п";
            col_text[1] = "Название";
            col_text[2] = "Процедура";

            ColumnHeader[] body = new ColumnHeader[col_cnt];
            for (int i = 0; i < col_cnt; ++i)
            {
                body[i] = new ColumnHeader();
                body[i].Text = col_text[i];
                body[i].TextAlign = HorizontalAlignment.Left;
                body[i].Name = "col" + i.ToString();
            }
            body[0].Width = 30;
            body[1].Width = 400;
            body[2].Width = 200;

            // Existing columns are removed before the new ones are added; without the Clear each
            // rebuild would append three more columns.
            header.Clear();
            header.AddRange(body);
        }

        //-------------------------------------------------------
        public void rule_edt_internal_reload_op_list()
        {
            rule_edt_check_wconf_col_header(listOperations.Columns);
            listOperations.Items.Clear();
            // With no rule the list stays empty and the position goes to -1, so
            // rule_edt_internal_reload_op_data only clears the info box and never touches the null
            // rule.
            if (rule_selected.rule == null)
            {
                rule_selected.cur_sel_op_pos = -1;
                rule_edt_internal_reload_op_data(false);
                return;
            }

            RCRuleOpBox[] op_boxes;
            // op_cnt is taken as the number of valid entries in op_boxes, and the loop below adds
            // items in that order, so list index i matches operation box i.
            Int32 op_cnt = rule_selected.rule.get_op_list(out op_boxes);
            for (int i = 0; i < op_cnt; ++i)
            {
                ListViewItem op_item = op_boxes[i].create_list_item();
                listOperations.Items.Add(op_item);
            }

            if (op_cnt > 0)
            {
                // Clamps a missing or stale selection to the first operation; for example, -1 or 5
                // with 3 operations both become 0, while 2 with 3 operations stays 2.
                if (rule_selected.cur_sel_op_pos == -1 ||
                    rule_selected.cur_sel_op_pos >= op_cnt)
                {
                    rule_selected.cur_sel_op_pos = 0;
                }
                // Marks the item, gives the list focus so the selection is shown as active, and
                // forces a repaint.
                listOperations.Items[rule_selected.cur_sel_op_pos].Selected = true;
                listOperations.Select();
                listOperations.Invalidate();
            }
            else
            {
                // An empty operation list has no valid position, so -1 is stored and the info box
                // below stays blank.
                rule_selected.cur_sel_op_pos = -1;
            }
            // Runs after the position is settled, so the bottom text always describes the item
            // that is selected in the list.
            rule_edt_internal_reload_op_data(false);
        }


        /// <summary>
        /// Syncs the four counter rows with their checkboxes. Each checked box enables its numeric
        /// editor and label, and an unchecked box disables both. btnSaveCounters is enabled only
        /// when at least one box is checked; for example, with only cb440Out checked, edt440Out and
        /// lb440Out are enabled, the three IRD rows are disabled and the save button is enabled.
        /// </summary>
        protected void update_ird_counters_state()
        {
            bool something_is_enabled = false;
            if (cbIRD.Checked)
            {
                edtIRD.Enabled = true;
                lbIRD.Enabled = true;
                something_is_enabled = true;
            }
            else
            {
                edtIRD.Enabled = false;
                lbIRD.Enabled = false;
            }
            if (cbIRD2.Checked)
            {
                edtIRD2.Enabled = true;
                lbIRD2.Enabled = true;
                something_is_enabled = true;
            }
            else
            {
                edtIRD2.Enabled = false;
                lbIRD2.Enabled = false;
            }
            if (cbIRD3.Checked)
            {
                edtIRD3.Enabled = true;
                lbIRD3.Enabled = true;
                something_is_enabled = true;
            }
            else
            {
                edtIRD3.Enabled = false;
                lbIRD3.Enabled = false;
            }
            if (cb440Out.Checked)
            {
                edt440Out.Enabled = true;
                lb440Out.Enabled = true;
                something_is_enabled = true;
            }
            else
            {
                edt440Out.Enabled = false;
                lb440Out.Enabled = false;
            }
            if(something_is_enabled)
            {
                btnSaveCounters.Enabled = true;
            }
            else
            {
                btnSaveCounters.Enabled = false;
            }
        }

        /// <summary>
        /// Shows a rule in the editor controls. Unless update_int_only is set, the rule is first
        /// stored in rule_selected with its db_state and is_new flag, the save and revert buttons
        /// are shown, and the active checkbox follows get_is_on. With update_int_only the refresh
        /// works on the rule already held in rule_selected. dont_update_tags skips the reload of
        /// tag lists but still rebuilds the schedule panel.
        /// </summary>
        public void rule_2_ctrls(
            RCRule new_rule,
            UInt64 db_state,
            bool is_new,
            bool update_int_only = false,
            bool dont_update_tags = false)
        {
            if (!update_int_only)
            {
                rule_selected.set_new_rule(new_rule, db_state, is_new);
                // If rule_selected holds no rule after set_new_rule, an error event is logged, an
                // "Internal error!" message is shown and the form is closed. The return then stops
                // the method before any control reads from the null rule.
                if (rule_selected.rule == null)
                {
                    (new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM,
                        "Ошибка CFormRuleEdit_Load()!", "")).log();
                    base_utils.ShowErrorMessage("Внутренняя ошибка!", "");
                    Close();
                    return;
                }

                btn_rule_save.Visible = true;
                btn_rule_revert.Visible = true;

                if(rule_selected.rule.get_is_on())
                {
                    cbRuleActive.Checked = true;
                }
                else
                {
                    cbRuleActive.Checked = false;
                }
            }

            //---------------------------------------
            // Обновить остальные поля...
            rule_edt_set_new_caption();

            edtRuleName.Text = rule_selected.rule.get_name();

            rule_edt_internal_reload_op_list();

            cbRuleUseFBackup.Checked = rule_selected.rule.get_use_file_backup();

            // The counter controls are reset on every load and are not filled from the rule: all
            // four boxes are unchecked and set to 1.
            cbIRD.Checked = false;
            cbIRD2.Checked = false;
            cbIRD3.Checked = false;
            cb440Out.Checked = false;

            edtIRD.Value = (decimal)1.0;
            edtIRD2.Value = (decimal)1.0;
            edtIRD3.Value = (decimal)1.0;
            edt440Out.Value = (decimal)1.0;
            // After the reset no box is checked, so this call disables all four editors and labels
            // and also disables btnSaveCounters.
            update_ird_counters_state();

            if (!dont_update_tags)
            {
                // All reads of TrGlobal.f_data_global and the filling of rule_selected's tag lists
                // are done while holding its locker.
                lock (TrGlobal.f_data_global_locker)
                {
                    var all_tags = TrGlobal.f_data_global.get_form_tags(false);
                    // Fills the list of all tags and, below, the second pair of lists with the
                    // _shd suffix from the same tag source. Because the last argument is false in
                    // both calls, the two pairs are loaded the same way.
                    all_tags.load_ids_n_names(
                        CFormIxvoBex.pFormIxvoBex.rule_selected.all_tag_ids,
                        CFormIxvoBex.pFormIxvoBex.rule_selected.all_tag_names,
                        false);

                    all_tags.load_ids_n_names(
                        CFormIxvoBex.pFormIxvoBex.rule_selected.all_tag_ids_shd,
                        CFormIxvoBex.pFormIxvoBex.rule_selected.all_tag_names_shd,
                        false);


                    // rule_tag_names is rebuilt in step with rule_tags, so rule_tag_names[i] is
                    // always the name of the tag whose id is rule_tags[i]; for rule tags [7, 9]
                    // the names list gets name(7) and then name(9).
                    rule_selected.rule.load_tags_to_list(CFormIxvoBex.pFormIxvoBex.rule_selected.rule_tags);
                    rule_selected.rule_tag_names.Clear();
                    for(int i=0; i < rule_selected.rule_tags.Count; ++i)
                    {
                        rule_selected.rule_tag_names.Add(all_tags.get_tag_name_by_id(
                            rule_selected.rule_tags[i]));
                    }
                }
                // Called after the lock is released. It removes the rule's own tags from the
                // all-tags lists and refills both list boxes.
                rule_update_int_allTags();
            }

            // The schedule panel is set last, from the rule's own schedule.
            sched_panel_set_new_schedule(rule_selected.rule.get_schedule());
        }


        /// <summary>
        /// Puts the editor into the empty state. A null rule with db_state 0 is stored, so the
        /// caption reads "rule not selected.", the operation list is emptied with position -1, the
        /// save and revert buttons are hidden, the tag boxes are refilled from rule_selected's
        /// lists, the schedule panel gets null and the file backup checkbox is checked.
        /// </summary>
        public void rule_clear_ctrls()
        {
            rule_selected.set_new_rule(null, 0, false);

            rule_edt_set_new_caption();
            cbRuleActive.Checked = false;

            rule_edt_set_new_caption();



            edtRuleName.Text = "";


            // With rule_selected.rule now null, this takes the early branch and leaves
            // listOperations empty.
            rule_edt_internal_reload_op_list();

            btn_rule_save.Visible = false;
            btn_rule_revert.Visible = false;

            rule_update_int_allTags();
            sched_panel_set_new_schedule(null);

            cbRuleUseFBackup.Checked = true;
        }

        /// <summary>
        /// Restores the rule's saved state and redraws the editor. Nothing happens when no rule is
        /// selected or when TrGlobal.app_stater reports the database as inactive. Unlike
        /// rule_2_ctrls, it does not reset the counter controls, does not reload the _shd tag lists
        /// and does not change the save and revert buttons.
        /// </summary>
        public void rule_revert()
        {
            if (rule_selected.rule == null) return;
            if (!TrGlobal.app_stater.is_db_active()) return;
            // Revert runs first, so every control refreshed below reads the restored rule, and the
            // caption no longer carries the changed mark if revert cleared the flag.
            rule_selected.revert();
            rule_edt_set_new_caption();
            edtRuleName.Text = rule_selected.rule.get_name();
            cbRuleUseFBackup.Checked = rule_selected.rule.get_use_file_backup();
            rule_edt_internal_reload_op_list();

            if (rule_selected.rule.get_is_on())
            {
                cbRuleActive.Checked = true;
            }
            else
            {
                cbRuleActive.Checked = false;
            }
            // Same tag reload as in rule_2_ctrls, done under the global locker: all tags are
            // reloaded, the rule's tag ids are reloaded, and names are rebuilt index by index so
            // they stay parallel to rule_tags.
            lock (TrGlobal.f_data_global_locker)
            {
                var all_tags = TrGlobal.f_data_global.get_form_tags(false);
                all_tags.load_ids_n_names(
                    CFormIxvoBex.pFormIxvoBex.rule_selected.all_tag_ids,
                    CFormIxvoBex.pFormIxvoBex.rule_selected.all_tag_names,
                    false);
                rule_selected.rule.load_tags_to_list(
                    CFormIxvoBex.pFormIxvoBex.rule_selected.rule_tags);
                rule_selected.rule_tag_names.Clear();
                for (int i = 0; i < rule_selected.rule_tags.Count; ++i)
                {
                    rule_selected.rule_tag_names.Add(all_tags.get_tag_name_by_id(
                        rule_selected.rule_tags[i]));
                }
            }

            rule_update_int_allTags();
            sched_panel_set_new_schedule(rule_selected.rule.get_schedule());
        }
        //---------------------------------------------
        public  void rule_update_int_allTags()
        {
            // Both boxes are cleared first, so the tag list boxes are built only from the current
            // lists.
            lbRuleAllTags.Items.Clear();
            lbRuleTags.Items.Clear();
            for (int i = 0; i < rule_selected.rule_tags.Count; ++i)
            {
                for (int j = 0; j < rule_selected.all_tag_ids.Count; ++j)
                {
                    if (rule_selected.rule_tags[i] == rule_selected.all_tag_ids[j])
                    {
                        // The id and the name are removed at the same index j, which keeps
                        // all_tag_ids and all_tag_names aligned so that a name in lbRuleAllTags
                        // still matches its id by position.
                        rule_selected.all_tag_ids.RemoveAt(j);
                        rule_selected.all_tag_names.RemoveAt(j);
                    }
                }
            }
            // lbRuleTags is filled in rule_tag_names order, so item i in the box corresponds to
            // rule_tags[i].
            for (int i = 0; i < rule_selected.rule_tag_names.Count; ++i)
            {
                lbRuleTags.Items.Add(rule_selected.rule_tag_names[i]);
            }
            for (int i = 0; i < rule_selected.all_tag_names.Count; ++i)
            {
                lbRuleAllTags.Items.Add(rule_selected.all_tag_names[i]);
            }
        }
    }

}
