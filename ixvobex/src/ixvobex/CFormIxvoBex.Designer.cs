namespace ixvobex
{
    partial class CFormIxvoBex
    {
        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.split_main = new System.Windows.Forms.SplitContainer();
            this.tool_strip_main_left = new System.Windows.Forms.ToolStrip();
            this.tool_strip_main = new System.Windows.Forms.ToolStrip();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.MainStatusBar = new System.Windows.Forms.StatusStrip();
            this.файлToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.выйтиToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.правилаToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.webподдержкаsvkclientruToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.лицензионныйДоговорToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.оПрограммеToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tool_btn_go_exit = new System.Windows.Forms.ToolStripButton();
            this.tool_btn_settings = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.tool_btn_calendar = new System.Windows.Forms.ToolStripButton();
            this.tool_btn_in_rules_active = new System.Windows.Forms.ToolStripButton();
            this.tool_btn_out_rules_active = new System.Windows.Forms.ToolStripButton();
            this.SbLabelRight = new System.Windows.Forms.ToolStripStatusLabel();
            this.SbLabelSBarRight = new System.Windows.Forms.ToolStripStatusLabel();
            this.tab_main_tree = new System.Windows.Forms.TabControl();
            this.tabWOH_right = new ixvobex.TabWOH();
            this.tab_tree_evts = new System.Windows.Forms.TabPage();
            this.tab_tree_msgs = new System.Windows.Forms.TabPage();
            this.tab_tree_rules = new System.Windows.Forms.TabPage();
            this.treeEvents = new System.Windows.Forms.TreeView();
            this.treeMessages = new System.Windows.Forms.TreeView();
            this.treeRules = new System.Windows.Forms.TreeView();
            this.toolStripTreeRules = new System.Windows.Forms.ToolStrip();
            this.tbtnRuleAdd_ = new System.Windows.Forms.ToolStripButton();
            this.tbtnRuleUp_ = new System.Windows.Forms.ToolStripButton();
            this.tbtnRuleDown_ = new System.Windows.Forms.ToolStripButton();
            this.tbtnRuleDel_ = new System.Windows.Forms.ToolStripButton();
            this.btn_rule_xml_exp = new System.Windows.Forms.ToolStripButton();
            this.btn_rule_xml_imp = new System.Windows.Forms.ToolStripButton();
            this.tab_main_evts = new System.Windows.Forms.TabPage();
            this.tab_main_msgs = new System.Windows.Forms.TabPage();
            this.tab_main_rules = new System.Windows.Forms.TabPage();
            this.split_evts = new System.Windows.Forms.SplitContainer();
            this.tool_strip_events = new System.Windows.Forms.ToolStrip();
            this.btn_evt_remove = new System.Windows.Forms.ToolStripButton();
            this.btn_evt_down = new System.Windows.Forms.ToolStripButton();
            this.btn_evt_up = new System.Windows.Forms.ToolStripButton();
            this.btn_evt_last = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
            this.lbEventsCaption = new System.Windows.Forms.ToolStripLabel();
            this.MainEvtList = new ixvobex.ListViewEX();
            this.ClDateTime = new System.Windows.Forms.ColumnHeader();
            this.ClRule = new System.Windows.Forms.ColumnHeader();
            this.ClCategory = new System.Windows.Forms.ColumnHeader();
            this.ClLevel = new System.Windows.Forms.ColumnHeader();
            this.ClUser = new System.Windows.Forms.ColumnHeader();
            this.ClInfo = new System.Windows.Forms.ColumnHeader();
            this.tabEvtProps = new System.Windows.Forms.TabControl();
            this.tabPageEvtProps = new System.Windows.Forms.TabPage();
            this.tabPageEvtFiles = new System.Windows.Forms.TabPage();
            this.edt_evt_icon = new System.Windows.Forms.PictureBox();
            this.label8 = new System.Windows.Forms.Label();
            this.edt_evt_date_time = new System.Windows.Forms.TextBox();
            this.label10 = new System.Windows.Forms.Label();
            this.edt_evt_level = new System.Windows.Forms.TextBox();
            this.label11 = new System.Windows.Forms.Label();
            this.edt_evt_user = new System.Windows.Forms.TextBox();
            this.label12 = new System.Windows.Forms.Label();
            this.edt_evt_tag = new System.Windows.Forms.TextBox();
            this.label13 = new System.Windows.Forms.Label();
            this.edt_evt_full_info = new System.Windows.Forms.TextBox();
            this.BtnHelpUseBackupFiles = new System.Windows.Forms.Button();
            this.EvtFileList = new System.Windows.Forms.ListView();
            this.columnHeaderFPos = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderFName = new System.Windows.Forms.ColumnHeader();
            this.columnHeader10 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader7 = new System.Windows.Forms.ColumnHeader();
            this.toolStripEvtFile = new System.Windows.Forms.ToolStrip();
            this.tbtnEvtFileRestore = new System.Windows.Forms.ToolStripButton();
            this.tbtnEvtFileSaveAs = new System.Windows.Forms.ToolStripButton();
            this.tbtnEvtFileRepeat = new System.Windows.Forms.ToolStripButton();
            this.split_msgs = new System.Windows.Forms.SplitContainer();
            this.tool_strip_messages = new System.Windows.Forms.ToolStrip();
            this.btn_msg_remove = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.lbMessageCaption = new System.Windows.Forms.ToolStripLabel();
            this.toolBtnEx1 = new System.Windows.Forms.ToolStripButton();
            this.toolBtnEx2 = new System.Windows.Forms.ToolStripButton();
            this.toolBtnEx3 = new System.Windows.Forms.ToolStripButton();
            this.tool_btn_list_export = new System.Windows.Forms.ToolStripDropDownButton();
            this.экспортВExcelToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.экспортВcsvToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.btnMsgTextSearchClear = new System.Windows.Forms.ToolStripButton();
            this.edtMsgListTextSearch = new System.Windows.Forms.ToolStripTextBox();
            this.lbMsgTextSearchIcon = new System.Windows.Forms.ToolStripLabel();
            this.MsgListOut = new ixvobex.ListViewEX();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
            this.tab_main_info = new ixvobex.TabWOH();
            this.tabPageInfoMPSO = new System.Windows.Forms.TabPage();
            this.tabPageInfoPIF = new System.Windows.Forms.TabPage();
            this.tabPageInfoFNS = new System.Windows.Forms.TabPage();
            this.tabPageInfo4512 = new System.Windows.Forms.TabPage();
            this.tabPageInfo1459 = new System.Windows.Forms.TabPage();
            this.tabPageKyc = new System.Windows.Forms.TabPage();
            this.tabPage5930 = new System.Windows.Forms.TabPage();
            this.tabPageNULL = new System.Windows.Forms.TabPage();
            this.FPropTab = new System.Windows.Forms.TabControl();
            this.TabPBaseProp = new System.Windows.Forms.TabPage();
            this.TabPageFContent = new System.Windows.Forms.TabPage();
            this.TabPKvit = new System.Windows.Forms.TabPage();
            this.TabAttachments = new System.Windows.Forms.TabPage();
            this.tbPropMemo = new System.Windows.Forms.TextBox();
            this.panelPropBtns = new System.Windows.Forms.Panel();
            this.btnViewDoc = new System.Windows.Forms.Button();
            this.btnViewAllDoc = new System.Windows.Forms.Button();
            this.btnPrintDoc = new System.Windows.Forms.Button();
            this.tbPropLongText = new System.Windows.Forms.TextBox();
            this.MsgOutQvitProp = new System.Windows.Forms.ListView();
            this.grpBoxIes2 = new System.Windows.Forms.GroupBox();
            this.grpBoxIes1 = new System.Windows.Forms.GroupBox();
            this.tbPropIes1 = new System.Windows.Forms.TextBox();
            this.lbEmptyMessIes1 = new System.Windows.Forms.Label();
            this.panelIes1 = new System.Windows.Forms.Panel();
            this.rbShortIes1 = new System.Windows.Forms.RadioButton();
            this.rbLongIes1 = new System.Windows.Forms.RadioButton();
            this.tbPropIes2 = new System.Windows.Forms.TextBox();
            this.lbEmptyMessIes2 = new System.Windows.Forms.Label();
            this.panelIes2 = new System.Windows.Forms.Panel();
            this.rbShortIes2 = new System.Windows.Forms.RadioButton();
            this.rbLongIes2 = new System.Windows.Forms.RadioButton();
            this.MpsoAttsList = new System.Windows.Forms.ListView();
            this.MpsoAttsListC0 = new System.Windows.Forms.ColumnHeader();
            this.MpsoAttsListC1 = new System.Windows.Forms.ColumnHeader();
            this.toolStripMpsoAtts = new System.Windows.Forms.ToolStrip();
            this.btnSaveMpsoAtt = new System.Windows.Forms.ToolStripButton();
            this.PifQvitList = new System.Windows.Forms.ListView();
            this.columnHeader9 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader11 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader12 = new System.Windows.Forms.ColumnHeader();
            this.label9 = new System.Windows.Forms.Label();
            this.MemoPifProps = new System.Windows.Forms.TextBox();
            this.tabControlRightFns = new System.Windows.Forms.TabControl();
            this.fnsPropTab = new System.Windows.Forms.TabPage();
            this.fnsFileTab = new System.Windows.Forms.TabPage();
            this.tree_fns_elem = new System.Windows.Forms.TreeView();
            this.label14 = new System.Windows.Forms.Label();
            this.tbFnsDocProp = new System.Windows.Forms.TextBox();
            this.tbFnsFileBody = new System.Windows.Forms.TextBox();
            this.tabRight4512 = new System.Windows.Forms.TabControl();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.tabPage5 = new System.Windows.Forms.TabPage();
            this.tree_4512_elem = new System.Windows.Forms.TreeView();
            this.label15 = new System.Windows.Forms.Label();
            this.tb4512DocProp = new System.Windows.Forms.TextBox();
            this.tb4512FileBody = new System.Windows.Forms.TextBox();
            this.tabRight1459 = new System.Windows.Forms.TabControl();
            this.tab_page_1459 = new System.Windows.Forms.TabPage();
            this.tabPage6 = new System.Windows.Forms.TabPage();
            this.tree_1459_elem = new System.Windows.Forms.TreeView();
            this.label19 = new System.Windows.Forms.Label();
            this.tb1459DocProp = new System.Windows.Forms.TextBox();
            this.tb1459FileBody = new System.Windows.Forms.TextBox();
            this.tabRightKyc = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.tree_kyc_elem = new System.Windows.Forms.TreeView();
            this.label20 = new System.Windows.Forms.Label();
            this.tbKycDocProp = new System.Windows.Forms.TextBox();
            this.tabRight5930 = new System.Windows.Forms.TabControl();
            this.tabPage5930Prop = new System.Windows.Forms.TabPage();
            this.tabPage5930File = new System.Windows.Forms.TabPage();
            this.tree_5930_elem = new System.Windows.Forms.TreeView();
            this.toolStrip5930Elem = new System.Windows.Forms.ToolStrip();
            this.label21 = new System.Windows.Forms.Label();
            this.tb5930DocProp = new System.Windows.Forms.TextBox();
            this.tb5930FileBody = new System.Windows.Forms.TextBox();
            this.btn5930OpenFolder = new System.Windows.Forms.ToolStripButton();
            this.btn5930OpenFile = new System.Windows.Forms.ToolStripButton();
            this.btn5930AbsPath = new System.Windows.Forms.ToolStripButton();
            this.tab_curr_rule = new System.Windows.Forms.TabControl();
            this.toolStripRule = new System.Windows.Forms.ToolStrip();
            this.lbRuleCaption = new System.Windows.Forms.ToolStripLabel();
            this.btn_rule_save = new System.Windows.Forms.ToolStripButton();
            this.btn_rule_revert = new System.Windows.Forms.ToolStripButton();
            this.tab_rule_prop = new System.Windows.Forms.TabPage();
            this.tabPage3 = new System.Windows.Forms.TabPage();
            this.tabPage4 = new System.Windows.Forms.TabPage();
            this.tabPageCounters = new System.Windows.Forms.TabPage();
            this.listOperations = new System.Windows.Forms.ListView();
            this.label5 = new System.Windows.Forms.Label();
            this.edtBottomInfo = new System.Windows.Forms.TextBox();
            this.toolStripOperations = new System.Windows.Forms.ToolStrip();
            this.tbtnOpAdd = new System.Windows.Forms.ToolStripButton();
            this.tbtnOpEdit = new System.Windows.Forms.ToolStripButton();
            this.tbtnOpDel = new System.Windows.Forms.ToolStripButton();
            this.tbtnOpMoveUp = new System.Windows.Forms.ToolStripButton();
            this.tbtnOpMoveDown = new System.Windows.Forms.ToolStripButton();
            this.label3 = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.label2 = new System.Windows.Forms.Label();
            this.edtRuleName = new System.Windows.Forms.TextBox();
            this.BtnRuleToXML = new System.Windows.Forms.Button();
            this.cbRuleActive = new System.Windows.Forms.CheckBox();
            this.cbRuleUseFBackup = new System.Windows.Forms.CheckBox();
            this.groupBoxSchedule = new System.Windows.Forms.GroupBox();
            this.cbUseRuleSchedule = new System.Windows.Forms.CheckBox();
            this.rbRuleUseWorkCal = new System.Windows.Forms.RadioButton();
            this.RbRuleUseWeek = new System.Windows.Forms.RadioButton();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.cbDayPon = new System.Windows.Forms.CheckBox();
            this.cbDayVtor = new System.Windows.Forms.CheckBox();
            this.cbDaySred = new System.Windows.Forms.CheckBox();
            this.cbDayChet = new System.Windows.Forms.CheckBox();
            this.cbDayPiatn = new System.Windows.Forms.CheckBox();
            this.cbDaySubb = new System.Windows.Forms.CheckBox();
            this.cbDayVoskr = new System.Windows.Forms.CheckBox();
            this.rbRuleUseMonth = new System.Windows.Forms.RadioButton();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.edtMonthDays = new System.Windows.Forms.TextBox();
            this.cbUseWorkDays = new System.Windows.Forms.CheckBox();
            this.tbUseWorkDayLabel = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.edtRuleHolydays = new System.Windows.Forms.TextBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.cbUseRuleTime = new System.Windows.Forms.CheckBox();
            this.cbRuleTimeList = new System.Windows.Forms.ListBox();
            this.btnTimeRuleAddTime = new System.Windows.Forms.Button();
            this.BtnTimeRuleAddTimeSpacing = new System.Windows.Forms.Button();
            this.btnTimeRuleClearTime = new System.Windows.Forms.Button();
            this.label7 = new System.Windows.Forms.Label();
            this.lbRuleAllTags = new System.Windows.Forms.ListBox();
            this.btnRuleCopyTagLocal = new System.Windows.Forms.Button();
            this.BtnRuleCopyLocalAll = new System.Windows.Forms.Button();
            this.btnRuleCopyTagGlobal = new System.Windows.Forms.Button();
            this.BtnRuleCopyTagAll = new System.Windows.Forms.Button();
            this.label6 = new System.Windows.Forms.Label();
            this.lbRuleTags = new System.Windows.Forms.ListBox();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.cbIRD = new System.Windows.Forms.CheckBox();
            this.lbIRD = new System.Windows.Forms.Label();
            this.edtIRD = new System.Windows.Forms.NumericUpDown();
            this.cbIRD2 = new System.Windows.Forms.CheckBox();
            this.lbIRD2 = new System.Windows.Forms.Label();
            this.edtIRD2 = new System.Windows.Forms.NumericUpDown();
            this.cbIRD3 = new System.Windows.Forms.CheckBox();
            this.lbIRD3 = new System.Windows.Forms.Label();
            this.edtIRD3 = new System.Windows.Forms.NumericUpDown();
            this.cb440Out = new System.Windows.Forms.CheckBox();
            this.lb440Out = new System.Windows.Forms.Label();
            this.edt440Out = new System.Windows.Forms.NumericUpDown();
            this.btnSaveCounters = new System.Windows.Forms.Button();
            this.label4 = new System.Windows.Forms.Label();
            this.groupBox5 = new System.Windows.Forms.GroupBox();
            this.label16 = new System.Windows.Forms.Label();
            this.label17 = new System.Windows.Forms.Label();
            this.label18 = new System.Windows.Forms.Label();
            this.ctxMenuRules = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.contextMenuEvents = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.ctxMenuMessages = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.ctxMenuTreeEvents = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.ctxMenuTreeMessages = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.ctxMenuRuleItemActive = new System.Windows.Forms.ToolStripMenuItem();
            this.ctxMenuRuleItemPrUp = new System.Windows.Forms.ToolStripMenuItem();
            this.ctxMenuRuleItemPrDown = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem4 = new System.Windows.Forms.ToolStripSeparator();
            this.ctxMenuRuleItemCopy = new System.Windows.Forms.ToolStripMenuItem();
            this.ctxMenuRuleItemDel = new System.Windows.Forms.ToolStripMenuItem();
            this.ctxItemEvtGr1 = new System.Windows.Forms.ToolStripMenuItem();
            this.CtxItemRestoreInFiles = new System.Windows.Forms.ToolStripMenuItem();
            this.CtxItemRepeatFiles = new System.Windows.Forms.ToolStripMenuItem();
            this.CtxItemRestoreRtFiles = new System.Windows.Forms.ToolStripMenuItem();
            this.ctxItemGeneratePb1 = new System.Windows.Forms.ToolStripMenuItem();
            this.ctxItemMakeResponseSmev6952 = new System.Windows.Forms.ToolStripMenuItem();
            this.ctxItemMakeResponseSmev403 = new System.Windows.Forms.ToolStripMenuItem();
            this.ctxItemRemoveEvents = new System.Windows.Forms.ToolStripMenuItem();
            this.ctxMsgItemRecvAgain = new System.Windows.Forms.ToolStripMenuItem();
            this.ctxMsgItem1459TrAbsOut = new System.Windows.Forms.ToolStripMenuItem();
            this.ctxMsgItemResend = new System.Windows.Forms.ToolStripMenuItem();
            this.ctxMsgItemSmevAckResend = new System.Windows.Forms.ToolStripMenuItem();
            this.ctxMsgItem4512ClearMessages = new System.Windows.Forms.ToolStripMenuItem();
            this.ctxMsgItem4512MoveClosed = new System.Windows.Forms.ToolStripMenuItem();
            this.ctxMsgItemDeleteMessages = new System.Windows.Forms.ToolStripMenuItem();
            this.ctxMsgSeparator = new System.Windows.Forms.ToolStripSeparator();
            this.ctxMsgItemSelectAll = new System.Windows.Forms.ToolStripMenuItem();
            this.удалитьФильтрToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.удалитьФильтрToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.imageListTree = new System.Windows.Forms.ImageList(this.components);
            this.imageListRuleTree = new System.Windows.Forms.ImageList(this.components);
            this.imageListEvents = new System.Windows.Forms.ImageList(this.components);
            this.imageListEvts = new System.Windows.Forms.ImageList(this.components);
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.imageListFns = new System.Windows.Forms.ImageList(this.components);
            this.imageListFnsTree = new System.Windows.Forms.ImageList(this.components);
            this.imageList4512 = new System.Windows.Forms.ImageList(this.components);
            this.imageList4512Tree = new System.Windows.Forms.ImageList(this.components);
            this.imageList1459 = new System.Windows.Forms.ImageList(this.components);
            this.imageList1459Tree = new System.Windows.Forms.ImageList(this.components);
            this.imageListKyc = new System.Windows.Forms.ImageList(this.components);
            this.imageListP5Tree = new System.Windows.Forms.ImageList(this.components);
            this.imageList5930 = new System.Windows.Forms.ImageList(this.components);
            this.xmlOpenDialog = new System.Windows.Forms.OpenFileDialog();
            ((System.ComponentModel.ISupportInitialize)(this.split_main)).BeginInit();
            this.split_main.Panel1.SuspendLayout();
            this.split_main.Panel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.split_evts)).BeginInit();
            this.split_evts.Panel1.SuspendLayout();
            this.split_evts.Panel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.edt_evt_icon)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.split_msgs)).BeginInit();
            this.split_msgs.Panel1.SuspendLayout();
            this.split_msgs.Panel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.edtIRD)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.edtIRD2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.edtIRD3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.edt440Out)).BeginInit();
            this.split_main.SuspendLayout();
            this.tool_strip_main_left.SuspendLayout();
            this.tool_strip_main.SuspendLayout();
            this.menuStrip1.SuspendLayout();
            this.MainStatusBar.SuspendLayout();
            this.tab_main_tree.SuspendLayout();
            this.tabWOH_right.SuspendLayout();
            this.tab_tree_evts.SuspendLayout();
            this.tab_tree_msgs.SuspendLayout();
            this.tab_tree_rules.SuspendLayout();
            this.toolStripTreeRules.SuspendLayout();
            this.tab_main_evts.SuspendLayout();
            this.tab_main_msgs.SuspendLayout();
            this.tab_main_rules.SuspendLayout();
            this.split_evts.SuspendLayout();
            this.tool_strip_events.SuspendLayout();
            this.tabEvtProps.SuspendLayout();
            this.tabPageEvtProps.SuspendLayout();
            this.tabPageEvtFiles.SuspendLayout();
            this.toolStripEvtFile.SuspendLayout();
            this.split_msgs.SuspendLayout();
            this.tool_strip_messages.SuspendLayout();
            this.tab_main_info.SuspendLayout();
            this.tabPageInfoMPSO.SuspendLayout();
            this.tabPageInfoPIF.SuspendLayout();
            this.tabPageInfoFNS.SuspendLayout();
            this.tabPageInfo4512.SuspendLayout();
            this.tabPageInfo1459.SuspendLayout();
            this.tabPageKyc.SuspendLayout();
            this.tabPage5930.SuspendLayout();
            this.tabPageNULL.SuspendLayout();
            this.FPropTab.SuspendLayout();
            this.TabPBaseProp.SuspendLayout();
            this.TabPageFContent.SuspendLayout();
            this.TabPKvit.SuspendLayout();
            this.TabAttachments.SuspendLayout();
            this.panelPropBtns.SuspendLayout();
            this.grpBoxIes2.SuspendLayout();
            this.grpBoxIes1.SuspendLayout();
            this.panelIes1.SuspendLayout();
            this.panelIes2.SuspendLayout();
            this.toolStripMpsoAtts.SuspendLayout();
            this.tabControlRightFns.SuspendLayout();
            this.fnsPropTab.SuspendLayout();
            this.fnsFileTab.SuspendLayout();
            this.tabRight4512.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.tabPage5.SuspendLayout();
            this.tabRight1459.SuspendLayout();
            this.tab_page_1459.SuspendLayout();
            this.tabPage6.SuspendLayout();
            this.tabRightKyc.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.tabRight5930.SuspendLayout();
            this.tabPage5930Prop.SuspendLayout();
            this.tabPage5930File.SuspendLayout();
            this.toolStrip5930Elem.SuspendLayout();
            this.tab_curr_rule.SuspendLayout();
            this.toolStripRule.SuspendLayout();
            this.tab_rule_prop.SuspendLayout();
            this.tabPage3.SuspendLayout();
            this.tabPage4.SuspendLayout();
            this.tabPageCounters.SuspendLayout();
            this.toolStripOperations.SuspendLayout();
            this.panel1.SuspendLayout();
            this.groupBoxSchedule.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.groupBox4.SuspendLayout();
            this.groupBox5.SuspendLayout();
            this.ctxMenuRules.SuspendLayout();
            this.contextMenuEvents.SuspendLayout();
            this.ctxMenuMessages.SuspendLayout();
            this.ctxMenuTreeEvents.SuspendLayout();
            this.ctxMenuTreeMessages.SuspendLayout();
            this.SuspendLayout();
            // 
            // split_main
            // 
            this.split_main.Panel1.Controls.Add(this.tab_main_tree);
            this.split_main.Panel2.Controls.Add(this.tabWOH_right);
            this.split_main.Dock = System.Windows.Forms.DockStyle.Fill;
            this.split_main.Size = new System.Drawing.Size(1100, 690);
            this.split_main.SplitterDistance = 320;
            this.split_main.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.split_main.Name = "split_main";
            this.split_main.SplitterMoved += new System.Windows.Forms.SplitterEventHandler(this.split_main_SplitterMoved);
            // 
            // tool_strip_main_left
            // 
            this.tool_strip_main_left.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tool_btn_go_exit,
            this.tool_btn_settings,
            this.toolStripSeparator3,
            this.tool_btn_calendar});
            this.tool_strip_main_left.Dock = System.Windows.Forms.DockStyle.Left;
            this.tool_strip_main_left.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.VerticalStackWithOverflow;
            this.tool_strip_main_left.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.tool_strip_main_left.Name = "tool_strip_main_left";
            // 
            // tool_strip_main
            // 
            this.tool_strip_main.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tool_btn_in_rules_active,
            this.tool_btn_out_rules_active});
            this.tool_strip_main.Dock = System.Windows.Forms.DockStyle.Top;
            this.tool_strip_main.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.tool_strip_main.Name = "tool_strip_main";
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.файлToolStripMenuItem,
            this.правилаToolStripMenuItem});
            this.menuStrip1.Dock = System.Windows.Forms.DockStyle.Top;
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.ItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.menuStrip1_ItemClicked);
            // 
            // MainStatusBar
            // 
            this.MainStatusBar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.SbLabelRight,
            this.SbLabelSBarRight});
            this.MainStatusBar.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.MainStatusBar.Name = "MainStatusBar";
            // 
            // файлToolStripMenuItem
            // 
            this.файлToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.выйтиToolStripMenuItem});
            this.файлToolStripMenuItem.Text = "Файл";
            this.файлToolStripMenuItem.Name = "файлToolStripMenuItem";
            // 
            // выйтиToolStripMenuItem
            // 
            this.выйтиToolStripMenuItem.Text = "Выйти";
            this.выйтиToolStripMenuItem.Name = "выйтиToolStripMenuItem";
            this.выйтиToolStripMenuItem.Click += new System.EventHandler(this.выйтиToolStripMenuItem_Click);
            // 
            // правилаToolStripMenuItem
            // 
            this.правилаToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.webподдержкаsvkclientruToolStripMenuItem,
            this.toolStripMenuItem1,
            this.лицензионныйДоговорToolStripMenuItem,
            this.оПрограммеToolStripMenuItem});
            this.правилаToolStripMenuItem.Text = "Справка";
            this.правилаToolStripMenuItem.Name = "правилаToolStripMenuItem";
            // 
            // webподдержкаsvkclientruToolStripMenuItem
            // 
            this.webподдержкаsvkclientruToolStripMenuItem.Text = "Web-поддержка";
            this.webподдержкаsvkclientruToolStripMenuItem.Name = "webподдержкаsvkclientruToolStripMenuItem";
            this.webподдержкаsvkclientruToolStripMenuItem.Click += new System.EventHandler(this.webподдержкаsvkclientruToolStripMenuItem_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            // 
            // лицензионныйДоговорToolStripMenuItem
            // 
            this.лицензионныйДоговорToolStripMenuItem.Text = "Лицензионный договор";
            this.лицензионныйДоговорToolStripMenuItem.Name = "лицензионныйДоговорToolStripMenuItem";
            this.лицензионныйДоговорToolStripMenuItem.Click += new System.EventHandler(this.лицензионныйДоговорToolStripMenuItem_Click);
            // 
            // оПрограммеToolStripMenuItem
            // 
            this.оПрограммеToolStripMenuItem.Text = "О программе";
            this.оПрограммеToolStripMenuItem.Name = "оПрограммеToolStripMenuItem";
            this.оПрограммеToolStripMenuItem.Click += new System.EventHandler(this.оПрограммеToolStripMenuItem_Click);
            // 
            // tool_btn_go_exit
            // 
            this.tool_btn_go_exit.Text = "Выход";
            this.tool_btn_go_exit.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tool_btn_go_exit.ToolTipText = "Завершить работу программы";
            this.tool_btn_go_exit.Name = "tool_btn_go_exit";
            this.tool_btn_go_exit.Click += new System.EventHandler(this.tool_btn_go_exit_Click);
            // 
            // tool_btn_settings
            // 
            this.tool_btn_settings.Text = "Настройки";
            this.tool_btn_settings.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tool_btn_settings.ToolTipText = "Настройки программы";
            this.tool_btn_settings.Name = "tool_btn_settings";
            this.tool_btn_settings.Click += new System.EventHandler(this.tool_btn_settings_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            // 
            // tool_btn_calendar
            // 
            this.tool_btn_calendar.Text = "Календарь";
            this.tool_btn_calendar.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tool_btn_calendar.ToolTipText = "Производственный календарь";
            this.tool_btn_calendar.Name = "tool_btn_calendar";
            this.tool_btn_calendar.Click += new System.EventHandler(this.tool_btn_calendar_Click);
            // 
            // tool_btn_in_rules_active
            // 
            this.tool_btn_in_rules_active.Text = "Входящие правила";
            this.tool_btn_in_rules_active.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tool_btn_in_rules_active.ToolTipText = "Включить/выключить выполнение входящих правил";
            this.tool_btn_in_rules_active.CheckOnClick = true;
            this.tool_btn_in_rules_active.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.tool_btn_in_rules_active.Name = "tool_btn_in_rules_active";
            this.tool_btn_in_rules_active.CheckedChanged += new System.EventHandler(this.tool_btn_in_rules_active_CheckedChanged);
            this.tool_btn_in_rules_active.Click += new System.EventHandler(this.tool_btn_in_rules_active_Click);
            // 
            // tool_btn_out_rules_active
            // 
            this.tool_btn_out_rules_active.Text = "Исходящие правила";
            this.tool_btn_out_rules_active.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tool_btn_out_rules_active.ToolTipText = "Включить/выключить выполнение исходящих правил";
            this.tool_btn_out_rules_active.CheckOnClick = true;
            this.tool_btn_out_rules_active.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.tool_btn_out_rules_active.Name = "tool_btn_out_rules_active";
            this.tool_btn_out_rules_active.CheckedChanged += new System.EventHandler(this.tool_btn_out_rules_active_CheckedChanged);
            this.tool_btn_out_rules_active.Click += new System.EventHandler(this.tool_btn_out_rules_active_Click);
            // 
            // SbLabelRight
            // 
            this.SbLabelRight.Spring = true;
            this.SbLabelRight.Text = "";
            this.SbLabelRight.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.SbLabelRight.Name = "SbLabelRight";
            // 
            // SbLabelSBarRight
            // 
            this.SbLabelSBarRight.Text = "";
            this.SbLabelSBarRight.Name = "SbLabelSBarRight";
            // 
            // tab_main_tree
            // 
            this.tab_main_tree.Controls.Add(this.tab_tree_evts);
            this.tab_main_tree.Controls.Add(this.tab_tree_msgs);
            this.tab_main_tree.Controls.Add(this.tab_tree_rules);
            this.tab_main_tree.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tab_main_tree.Name = "tab_main_tree";
            this.tab_main_tree.TabIndexChanged += new System.EventHandler(this.tab_main_tree_TabIndexChanged);
            this.tab_main_tree.Selected += new System.Windows.Forms.TabControlEventHandler(this.tab_main_tree_Selected);
            this.tab_main_tree.Selecting += new System.Windows.Forms.TabControlCancelEventHandler(this.tab_main_tree_Selecting);
            // 
            // tabWOH_right
            // 
            this.tabWOH_right.Controls.Add(this.tab_main_evts);
            this.tabWOH_right.Controls.Add(this.tab_main_msgs);
            this.tabWOH_right.Controls.Add(this.tab_main_rules);
            this.tabWOH_right.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabWOH_right.Name = "tabWOH_right";
            // 
            // tab_tree_evts
            // 
            this.tab_tree_evts.Controls.Add(this.treeEvents);
            this.tab_tree_evts.Text = "События";
            this.tab_tree_evts.UseVisualStyleBackColor = true;
            this.tab_tree_evts.Padding = new System.Windows.Forms.Padding(3);
            this.tab_tree_evts.Name = "tab_tree_evts";
            // 
            // tab_tree_msgs
            // 
            this.tab_tree_msgs.Controls.Add(this.treeMessages);
            this.tab_tree_msgs.Text = "Сообщения";
            this.tab_tree_msgs.UseVisualStyleBackColor = true;
            this.tab_tree_msgs.Padding = new System.Windows.Forms.Padding(3);
            this.tab_tree_msgs.Name = "tab_tree_msgs";
            // 
            // tab_tree_rules
            // 
            this.tab_tree_rules.Controls.Add(this.treeRules);
            this.tab_tree_rules.Controls.Add(this.toolStripTreeRules);
            this.tab_tree_rules.Text = "Правила";
            this.tab_tree_rules.UseVisualStyleBackColor = true;
            this.tab_tree_rules.Padding = new System.Windows.Forms.Padding(3);
            this.tab_tree_rules.Name = "tab_tree_rules";
            // 
            // treeEvents
            // 
            this.treeEvents.Dock = System.Windows.Forms.DockStyle.Fill;
            this.treeEvents.HideSelection = false;
            this.treeEvents.ImageList = this.imageListEvents;
            this.treeEvents.Name = "treeEvents";
            this.treeEvents.BeforeCheck += new System.Windows.Forms.TreeViewCancelEventHandler(this.treeEvents_BeforeCheck);
            this.treeEvents.MouseUp += new System.Windows.Forms.MouseEventHandler(this.treeEvents_MouseUp);
            this.treeEvents.BeforeSelect += new System.Windows.Forms.TreeViewCancelEventHandler(this.treeEvents_BeforeSelect);
            // 
            // treeMessages
            // 
            this.treeMessages.Dock = System.Windows.Forms.DockStyle.Fill;
            this.treeMessages.HideSelection = false;
            this.treeMessages.ImageList = this.imageListTree;
            this.treeMessages.Name = "treeMessages";
            this.treeMessages.BeforeSelect += new System.Windows.Forms.TreeViewCancelEventHandler(this.treeMessages_BeforeSelect);
            this.treeMessages.MouseUp += new System.Windows.Forms.MouseEventHandler(this.treeMessages_MouseUp);
            this.treeMessages.AfterExpand += new System.Windows.Forms.TreeViewEventHandler(this.treeMessages_AfterExpand);
            // 
            // treeRules
            // 
            this.treeRules.Dock = System.Windows.Forms.DockStyle.Fill;
            this.treeRules.HideSelection = false;
            this.treeRules.ImageList = this.imageListRuleTree;
            this.treeRules.Name = "treeRules";
            this.treeRules.BeforeSelect += new System.Windows.Forms.TreeViewCancelEventHandler(this.treeRules_BeforeSelect);
            this.treeRules.MouseUp += new System.Windows.Forms.MouseEventHandler(this.treeRules_MouseUp);
            // 
            // toolStripTreeRules
            // 
            this.toolStripTreeRules.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tbtnRuleAdd_,
            this.tbtnRuleUp_,
            this.tbtnRuleDown_,
            this.tbtnRuleDel_,
            this.btn_rule_xml_exp,
            this.btn_rule_xml_imp});
            this.toolStripTreeRules.Dock = System.Windows.Forms.DockStyle.Top;
            this.toolStripTreeRules.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.Flow;
            this.toolStripTreeRules.Name = "toolStripTreeRules";
            // 
            // tbtnRuleAdd_
            // 
            this.tbtnRuleAdd_.Text = "Добавить";
            this.tbtnRuleAdd_.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tbtnRuleAdd_.ToolTipText = "Добавить правило";
            this.tbtnRuleAdd_.Name = "tbtnRuleAdd_";
            this.tbtnRuleAdd_.Click += new System.EventHandler(this.tbtnRuleAdd__Click);
            // 
            // tbtnRuleUp_
            // 
            this.tbtnRuleUp_.Text = "Выше";
            this.tbtnRuleUp_.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tbtnRuleUp_.ToolTipText = "Повысить приоритет правила";
            this.tbtnRuleUp_.Name = "tbtnRuleUp_";
            this.tbtnRuleUp_.Click += new System.EventHandler(this.tbtnRuleUp__Click);
            // 
            // tbtnRuleDown_
            // 
            this.tbtnRuleDown_.Text = "Ниже";
            this.tbtnRuleDown_.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tbtnRuleDown_.ToolTipText = "Понизить приоритет правила";
            this.tbtnRuleDown_.Name = "tbtnRuleDown_";
            this.tbtnRuleDown_.Click += new System.EventHandler(this.tbtnRuleDown__Click);
            // 
            // tbtnRuleDel_
            // 
            this.tbtnRuleDel_.Text = "Удалить";
            this.tbtnRuleDel_.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tbtnRuleDel_.ToolTipText = "Удалить правило";
            this.tbtnRuleDel_.Name = "tbtnRuleDel_";
            this.tbtnRuleDel_.Click += new System.EventHandler(this.tbtnRuleDel__Click);
            // 
            // btn_rule_xml_exp
            // 
            this.btn_rule_xml_exp.Text = "Экспорт";
            this.btn_rule_xml_exp.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.btn_rule_xml_exp.ToolTipText = "Выгрузить правило в XML-файл";
            this.btn_rule_xml_exp.Name = "btn_rule_xml_exp";
            this.btn_rule_xml_exp.Click += new System.EventHandler(this.btn_rule_xml_exp_Click);
            // 
            // btn_rule_xml_imp
            // 
            this.btn_rule_xml_imp.Text = "Импорт";
            this.btn_rule_xml_imp.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.btn_rule_xml_imp.ToolTipText = "Загрузить правило из XML-файла";
            this.btn_rule_xml_imp.Name = "btn_rule_xml_imp";
            this.btn_rule_xml_imp.Click += new System.EventHandler(this.btn_rule_xml_imp_Click);
            // 
            // tab_main_evts
            // 
            this.tab_main_evts.Controls.Add(this.split_evts);
            this.tab_main_evts.Controls.Add(this.tool_strip_events);
            this.tab_main_evts.Text = "События";
            this.tab_main_evts.UseVisualStyleBackColor = true;
            this.tab_main_evts.Padding = new System.Windows.Forms.Padding(3);
            this.tab_main_evts.Name = "tab_main_evts";
            // 
            // tab_main_msgs
            // 
            this.tab_main_msgs.Controls.Add(this.split_msgs);
            this.tab_main_msgs.Controls.Add(this.tool_strip_messages);
            this.tab_main_msgs.Text = "Сообщения";
            this.tab_main_msgs.UseVisualStyleBackColor = true;
            this.tab_main_msgs.Padding = new System.Windows.Forms.Padding(3);
            this.tab_main_msgs.Name = "tab_main_msgs";
            // 
            // tab_main_rules
            // 
            this.tab_main_rules.Controls.Add(this.tab_curr_rule);
            this.tab_main_rules.Controls.Add(this.toolStripRule);
            this.tab_main_rules.Text = "Правила";
            this.tab_main_rules.UseVisualStyleBackColor = true;
            this.tab_main_rules.Padding = new System.Windows.Forms.Padding(3);
            this.tab_main_rules.Name = "tab_main_rules";
            // 
            // split_evts
            // 
            this.split_evts.Panel1.Controls.Add(this.MainEvtList);
            this.split_evts.Panel2.Controls.Add(this.tabEvtProps);
            this.split_evts.Dock = System.Windows.Forms.DockStyle.Fill;
            this.split_evts.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.split_evts.Size = new System.Drawing.Size(760, 640);
            this.split_evts.SplitterDistance = 380;
            this.split_evts.Name = "split_evts";
            // 
            // tool_strip_events
            // 
            this.tool_strip_events.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.btn_evt_remove,
            this.btn_evt_down,
            this.btn_evt_up,
            this.btn_evt_last,
            this.toolStripSeparator5,
            this.lbEventsCaption});
            this.tool_strip_events.Dock = System.Windows.Forms.DockStyle.Top;
            this.tool_strip_events.Name = "tool_strip_events";
            // 
            // btn_evt_remove
            // 
            this.btn_evt_remove.Text = "Удалить";
            this.btn_evt_remove.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.btn_evt_remove.ToolTipText = "Удалить выбранные события";
            this.btn_evt_remove.Name = "btn_evt_remove";
            this.btn_evt_remove.Click += new System.EventHandler(this.btn_evt_remove_Click);
            // 
            // btn_evt_down
            // 
            this.btn_evt_down.Text = "Вниз";
            this.btn_evt_down.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.btn_evt_down.Visible = false;
            this.btn_evt_down.Name = "btn_evt_down";
            this.btn_evt_down.Click += new System.EventHandler(this.btn_evt_down_Click);
            // 
            // btn_evt_up
            // 
            this.btn_evt_up.Text = "Вверх";
            this.btn_evt_up.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.btn_evt_up.Visible = false;
            this.btn_evt_up.Name = "btn_evt_up";
            // 
            // btn_evt_last
            // 
            this.btn_evt_last.Text = "Последнее";
            this.btn_evt_last.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.btn_evt_last.ToolTipText = "Переходить к последнему событию";
            this.btn_evt_last.Checked = true;
            this.btn_evt_last.Name = "btn_evt_last";
            this.btn_evt_last.Click += new System.EventHandler(this.btn_evt_last_Click);
            // 
            // toolStripSeparator5
            // 
            this.toolStripSeparator5.Name = "toolStripSeparator5";
            // 
            // lbEventsCaption
            // 
            this.lbEventsCaption.Text = "Журнал событий";
            this.lbEventsCaption.Name = "lbEventsCaption";
            // 
            // MainEvtList
            // 
            this.MainEvtList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.ClDateTime,
            this.ClRule,
            this.ClCategory,
            this.ClLevel,
            this.ClUser,
            this.ClInfo});
            this.MainEvtList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.MainEvtList.View = System.Windows.Forms.View.Details;
            this.MainEvtList.FullRowSelect = true;
            this.MainEvtList.HideSelection = false;
            this.MainEvtList.VirtualMode = true;
            this.MainEvtList.SmallImageList = this.imageListEvts;
            this.MainEvtList.Name = "MainEvtList";
            this.MainEvtList.MouseClick += new System.Windows.Forms.MouseEventHandler(this.MainEvtList_MouseClick);
            this.MainEvtList.RetrieveVirtualItem += new System.Windows.Forms.RetrieveVirtualItemEventHandler(this.MainEvtList_RetrieveVirtualItem);
            this.MainEvtList.SelectedIndexChanged += new System.EventHandler(this.MainEvtList_SelectedIndexChanged);
            // 
            // ClDateTime
            // 
            this.ClDateTime.Text = "Дата/время";
            this.ClDateTime.Width = 140;
            // 
            // ClRule
            // 
            this.ClRule.Text = "Правило";
            this.ClRule.Width = 180;
            // 
            // ClCategory
            // 
            this.ClCategory.Text = "Категория";
            this.ClCategory.Width = 120;
            // 
            // ClLevel
            // 
            this.ClLevel.Text = "Уровень";
            this.ClLevel.Width = 90;
            // 
            // ClUser
            // 
            this.ClUser.Text = "Пользователь";
            this.ClUser.Width = 120;
            // 
            // ClInfo
            // 
            this.ClInfo.Text = "Информация";
            this.ClInfo.Width = 600;
            // 
            // tabEvtProps
            // 
            this.tabEvtProps.Controls.Add(this.tabPageEvtProps);
            this.tabEvtProps.Controls.Add(this.tabPageEvtFiles);
            this.tabEvtProps.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabEvtProps.Name = "tabEvtProps";
            this.tabEvtProps.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.tabEvtProps_DrawItem);
            // 
            // tabPageEvtProps
            // 
            this.tabPageEvtProps.Controls.Add(this.edt_evt_icon);
            this.tabPageEvtProps.Controls.Add(this.label8);
            this.tabPageEvtProps.Controls.Add(this.edt_evt_date_time);
            this.tabPageEvtProps.Controls.Add(this.label10);
            this.tabPageEvtProps.Controls.Add(this.edt_evt_level);
            this.tabPageEvtProps.Controls.Add(this.label11);
            this.tabPageEvtProps.Controls.Add(this.edt_evt_user);
            this.tabPageEvtProps.Controls.Add(this.label12);
            this.tabPageEvtProps.Controls.Add(this.edt_evt_tag);
            this.tabPageEvtProps.Controls.Add(this.label13);
            this.tabPageEvtProps.Controls.Add(this.edt_evt_full_info);
            this.tabPageEvtProps.Text = "Событие";
            this.tabPageEvtProps.UseVisualStyleBackColor = true;
            this.tabPageEvtProps.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageEvtProps.Name = "tabPageEvtProps";
            // 
            // tabPageEvtFiles
            // 
            this.tabPageEvtFiles.Controls.Add(this.BtnHelpUseBackupFiles);
            this.tabPageEvtFiles.Controls.Add(this.EvtFileList);
            this.tabPageEvtFiles.Controls.Add(this.toolStripEvtFile);
            this.tabPageEvtFiles.Text = "Файлы";
            this.tabPageEvtFiles.UseVisualStyleBackColor = true;
            this.tabPageEvtFiles.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageEvtFiles.Name = "tabPageEvtFiles";
            // 
            // edt_evt_icon
            // 
            this.edt_evt_icon.Location = new System.Drawing.Point(8, 8);
            this.edt_evt_icon.Size = new System.Drawing.Size(32, 32);
            this.edt_evt_icon.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.edt_evt_icon.Name = "edt_evt_icon";
            // 
            // label8
            // 
            this.label8.Location = new System.Drawing.Point(50, 11);
            this.label8.Size = new System.Drawing.Size(90, 13);
            this.label8.Text = "Дата/время:";
            this.label8.AutoSize = true;
            this.label8.Name = "label8";
            // 
            // edt_evt_date_time
            // 
            this.edt_evt_date_time.Location = new System.Drawing.Point(145, 8);
            this.edt_evt_date_time.Size = new System.Drawing.Size(160, 20);
            this.edt_evt_date_time.ReadOnly = true;
            this.edt_evt_date_time.Name = "edt_evt_date_time";
            // 
            // label10
            // 
            this.label10.Location = new System.Drawing.Point(320, 11);
            this.label10.Size = new System.Drawing.Size(60, 13);
            this.label10.Text = "Уровень:";
            this.label10.AutoSize = true;
            this.label10.Name = "label10";
            // 
            // edt_evt_level
            // 
            this.edt_evt_level.Location = new System.Drawing.Point(385, 8);
            this.edt_evt_level.Size = new System.Drawing.Size(140, 20);
            this.edt_evt_level.ReadOnly = true;
            this.edt_evt_level.Name = "edt_evt_level";
            // 
            // label11
            // 
            this.label11.Location = new System.Drawing.Point(540, 11);
            this.label11.Size = new System.Drawing.Size(90, 13);
            this.label11.Text = "Пользователь:";
            this.label11.AutoSize = true;
            this.label11.Name = "label11";
            // 
            // edt_evt_user
            // 
            this.edt_evt_user.Location = new System.Drawing.Point(635, 8);
            this.edt_evt_user.Size = new System.Drawing.Size(200, 20);
            this.edt_evt_user.ReadOnly = true;
            this.edt_evt_user.Name = "edt_evt_user";
            // 
            // label12
            // 
            this.label12.Location = new System.Drawing.Point(50, 37);
            this.label12.Size = new System.Drawing.Size(90, 13);
            this.label12.Text = "Правило:";
            this.label12.AutoSize = true;
            this.label12.Name = "label12";
            // 
            // edt_evt_tag
            // 
            this.edt_evt_tag.Location = new System.Drawing.Point(145, 34);
            this.edt_evt_tag.Size = new System.Drawing.Size(690, 20);
            this.edt_evt_tag.ReadOnly = true;
            this.edt_evt_tag.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right));
            this.edt_evt_tag.Name = "edt_evt_tag";
            // 
            // label13
            // 
            this.label13.Location = new System.Drawing.Point(8, 63);
            this.label13.Size = new System.Drawing.Size(120, 13);
            this.label13.Text = "Информация:";
            this.label13.AutoSize = true;
            this.label13.Name = "label13";
            // 
            // edt_evt_full_info
            // 
            this.edt_evt_full_info.Location = new System.Drawing.Point(8, 80);
            this.edt_evt_full_info.Size = new System.Drawing.Size(827, 100);
            this.edt_evt_full_info.Multiline = true;
            this.edt_evt_full_info.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.edt_evt_full_info.WordWrap = false;
            this.edt_evt_full_info.ReadOnly = true;
            this.edt_evt_full_info.BackColor = System.Drawing.SystemColors.Window;
            this.edt_evt_full_info.WordWrap = true;
            this.edt_evt_full_info.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.edt_evt_full_info.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right));
            this.edt_evt_full_info.Name = "edt_evt_full_info";
            // 
            // BtnHelpUseBackupFiles
            // 
            this.BtnHelpUseBackupFiles.Location = new System.Drawing.Point(800, 1);
            this.BtnHelpUseBackupFiles.Size = new System.Drawing.Size(30, 23);
            this.BtnHelpUseBackupFiles.Text = "?";
            this.BtnHelpUseBackupFiles.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right));
            this.BtnHelpUseBackupFiles.Name = "BtnHelpUseBackupFiles";
            this.BtnHelpUseBackupFiles.Click += new System.EventHandler(this.BtnHelpUseBackupFiles_Click);
            // 
            // EvtFileList
            // 
            this.EvtFileList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeaderFPos,
            this.columnHeaderFName,
            this.columnHeader10,
            this.columnHeader7});
            this.EvtFileList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.EvtFileList.View = System.Windows.Forms.View.Details;
            this.EvtFileList.FullRowSelect = true;
            this.EvtFileList.HideSelection = false;
            this.EvtFileList.Name = "EvtFileList";
            // 
            // columnHeaderFPos
            // 
            this.columnHeaderFPos.Text = "№";
            this.columnHeaderFPos.Width = 40;
            // 
            // columnHeaderFName
            // 
            this.columnHeaderFName.Text = "Имя файла";
            this.columnHeaderFName.Width = 300;
            // 
            // columnHeader10
            // 
            this.columnHeader10.Text = "Тип";
            this.columnHeader10.Width = 120;
            // 
            // columnHeader7
            // 
            this.columnHeader7.Text = "Путь";
            this.columnHeader7.Width = 400;
            // 
            // toolStripEvtFile
            // 
            this.toolStripEvtFile.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tbtnEvtFileRestore,
            this.tbtnEvtFileSaveAs,
            this.tbtnEvtFileRepeat});
            this.toolStripEvtFile.Dock = System.Windows.Forms.DockStyle.Top;
            this.toolStripEvtFile.Name = "toolStripEvtFile";
            // 
            // tbtnEvtFileRestore
            // 
            this.tbtnEvtFileRestore.Text = "Восстановить";
            this.tbtnEvtFileRestore.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tbtnEvtFileRestore.ToolTipText = "Восстановить файлы в исходную папку";
            this.tbtnEvtFileRestore.Name = "tbtnEvtFileRestore";
            this.tbtnEvtFileRestore.Click += new System.EventHandler(this.tbtnEvtFileRestore_Click);
            // 
            // tbtnEvtFileSaveAs
            // 
            this.tbtnEvtFileSaveAs.Text = "Сохранить как...";
            this.tbtnEvtFileSaveAs.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tbtnEvtFileSaveAs.ToolTipText = "Сохранить копии файлов в папку";
            this.tbtnEvtFileSaveAs.Name = "tbtnEvtFileSaveAs";
            this.tbtnEvtFileSaveAs.Click += new System.EventHandler(this.tbtnEvtFileSaveAs_Click);
            // 
            // tbtnEvtFileRepeat
            // 
            this.tbtnEvtFileRepeat.Text = "Обработать повторно";
            this.tbtnEvtFileRepeat.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tbtnEvtFileRepeat.ToolTipText = "Повторно обработать файлы правилом";
            this.tbtnEvtFileRepeat.Name = "tbtnEvtFileRepeat";
            this.tbtnEvtFileRepeat.Click += new System.EventHandler(this.tbtnEvtFileRepeatRule_Click);
            // 
            // split_msgs
            // 
            this.split_msgs.Panel1.Controls.Add(this.MsgListOut);
            this.split_msgs.Panel2.Controls.Add(this.tab_main_info);
            this.split_msgs.Dock = System.Windows.Forms.DockStyle.Fill;
            this.split_msgs.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.split_msgs.Size = new System.Drawing.Size(760, 640);
            this.split_msgs.SplitterDistance = 330;
            this.split_msgs.Name = "split_msgs";
            // 
            // tool_strip_messages
            // 
            this.tool_strip_messages.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.btn_msg_remove,
            this.toolStripSeparator2,
            this.lbMessageCaption,
            this.toolBtnEx1,
            this.toolBtnEx2,
            this.toolBtnEx3,
            this.tool_btn_list_export,
            this.btnMsgTextSearchClear,
            this.edtMsgListTextSearch,
            this.lbMsgTextSearchIcon});
            this.tool_strip_messages.Dock = System.Windows.Forms.DockStyle.Top;
            this.tool_strip_messages.Name = "tool_strip_messages";
            // 
            // btn_msg_remove
            // 
            this.btn_msg_remove.Text = "Удалить";
            this.btn_msg_remove.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.btn_msg_remove.ToolTipText = "Удалить выбранные сообщения";
            this.btn_msg_remove.Name = "btn_msg_remove";
            this.btn_msg_remove.Click += new System.EventHandler(this.btn_msg_remove_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            // 
            // lbMessageCaption
            // 
            this.lbMessageCaption.Text = "Сообщения";
            this.lbMessageCaption.Name = "lbMessageCaption";
            // 
            // toolBtnEx1
            // 
            this.toolBtnEx1.Text = "__";
            this.toolBtnEx1.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.toolBtnEx1.Visible = false;
            this.toolBtnEx1.Name = "toolBtnEx1";
            this.toolBtnEx1.Click += new System.EventHandler(this.toolBtnEx1_Click);
            // 
            // toolBtnEx2
            // 
            this.toolBtnEx2.Text = "__";
            this.toolBtnEx2.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.toolBtnEx2.Visible = false;
            this.toolBtnEx2.Name = "toolBtnEx2";
            this.toolBtnEx2.Click += new System.EventHandler(this.toolBtnEx2_Click);
            // 
            // toolBtnEx3
            // 
            this.toolBtnEx3.Text = "__";
            this.toolBtnEx3.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.toolBtnEx3.Visible = false;
            this.toolBtnEx3.Name = "toolBtnEx3";
            this.toolBtnEx3.Click += new System.EventHandler(this.toolBtnEx3_Click);
            // 
            // tool_btn_list_export
            // 
            this.tool_btn_list_export.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.экспортВExcelToolStripMenuItem,
            this.экспортВcsvToolStripMenuItem});
            this.tool_btn_list_export.Text = "Экспорт";
            this.tool_btn_list_export.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tool_btn_list_export.ToolTipText = "Экспорт списка";
            this.tool_btn_list_export.Visible = false;
            this.tool_btn_list_export.Name = "tool_btn_list_export";
            this.tool_btn_list_export.Click += new System.EventHandler(this.tool_btn_list_export_Click);
            // 
            // экспортВExcelToolStripMenuItem
            // 
            this.экспортВExcelToolStripMenuItem.Text = "Экспорт в Excel";
            this.экспортВExcelToolStripMenuItem.Name = "экспортВExcelToolStripMenuItem";
            this.экспортВExcelToolStripMenuItem.Click += new System.EventHandler(this.экспортВExcelToolStripMenuItem_Click);
            // 
            // экспортВcsvToolStripMenuItem
            // 
            this.экспортВcsvToolStripMenuItem.Text = "Экспорт в csv";
            this.экспортВcsvToolStripMenuItem.Name = "экспортВcsvToolStripMenuItem";
            this.экспортВcsvToolStripMenuItem.Click += new System.EventHandler(this.экспортВcsvToolStripMenuItem_Click);
            // 
            // btnMsgTextSearchClear
            // 
            this.btnMsgTextSearchClear.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.btnMsgTextSearchClear.Text = "X";
            this.btnMsgTextSearchClear.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.btnMsgTextSearchClear.ToolTipText = "Очистить поиск";
            this.btnMsgTextSearchClear.Name = "btnMsgTextSearchClear";
            this.btnMsgTextSearchClear.Click += new System.EventHandler(this.btnMsgTextSearchClear_Click);
            // 
            // edtMsgListTextSearch
            // 
            this.edtMsgListTextSearch.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.edtMsgListTextSearch.Size = new System.Drawing.Size(200, 25);
            this.edtMsgListTextSearch.Name = "edtMsgListTextSearch";
            this.edtMsgListTextSearch.TextChanged += new System.EventHandler(this.edtMsgListTextSearch_TextChanged);
            // 
            // lbMsgTextSearchIcon
            // 
            this.lbMsgTextSearchIcon.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.lbMsgTextSearchIcon.Text = "Поиск:";
            this.lbMsgTextSearchIcon.Name = "lbMsgTextSearchIcon";
            // 
            // MsgListOut
            // 
            this.MsgListOut.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3,
            this.columnHeader4,
            this.columnHeader5});
            this.MsgListOut.Dock = System.Windows.Forms.DockStyle.Fill;
            this.MsgListOut.View = System.Windows.Forms.View.Details;
            this.MsgListOut.FullRowSelect = true;
            this.MsgListOut.HideSelection = false;
            this.MsgListOut.Name = "MsgListOut";
            this.MsgListOut.SelectedIndexChanged += new System.EventHandler(this.MsgListOut_SelectedIndexChanged);
            this.MsgListOut.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.MsgListOut_MouseDoubleClick);
            this.MsgListOut.DoubleClick += new System.EventHandler(this.MsgListOut_DoubleClick);
            this.MsgListOut.ItemActivate += new System.EventHandler(this.MsgListOut_ItemActivate);
            this.MsgListOut.MouseMove += new System.Windows.Forms.MouseEventHandler(this.MsgListOut_MouseMove);
            this.MsgListOut.ItemSelectionChanged += new System.Windows.Forms.ListViewItemSelectionChangedEventHandler(this.MsgListOut_ItemSelectionChanged);
            this.MsgListOut.MouseUp += new System.Windows.Forms.MouseEventHandler(this.MsgListOut_MouseUp);
            this.MsgListOut.MouseDown += new System.Windows.Forms.MouseEventHandler(this.MsgListOut_MouseDown);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Дата";
            this.columnHeader1.Width = 150;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Имя файла";
            this.columnHeader2.Width = 150;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Тип";
            this.columnHeader3.Width = 150;
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "Статус";
            this.columnHeader4.Width = 150;
            // 
            // columnHeader5
            // 
            this.columnHeader5.Text = "Информация";
            this.columnHeader5.Width = 150;
            // 
            // tab_main_info
            // 
            this.tab_main_info.Controls.Add(this.tabPageInfoMPSO);
            this.tab_main_info.Controls.Add(this.tabPageInfoPIF);
            this.tab_main_info.Controls.Add(this.tabPageInfoFNS);
            this.tab_main_info.Controls.Add(this.tabPageInfo4512);
            this.tab_main_info.Controls.Add(this.tabPageInfo1459);
            this.tab_main_info.Controls.Add(this.tabPageKyc);
            this.tab_main_info.Controls.Add(this.tabPage5930);
            this.tab_main_info.Controls.Add(this.tabPageNULL);
            this.tab_main_info.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tab_main_info.Name = "tab_main_info";
            // 
            // tabPageInfoMPSO
            // 
            this.tabPageInfoMPSO.Controls.Add(this.FPropTab);
            this.tabPageInfoMPSO.Text = "ЦБ";
            this.tabPageInfoMPSO.UseVisualStyleBackColor = true;
            this.tabPageInfoMPSO.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageInfoMPSO.Name = "tabPageInfoMPSO";
            // 
            // tabPageInfoPIF
            // 
            this.tabPageInfoPIF.Controls.Add(this.PifQvitList);
            this.tabPageInfoPIF.Controls.Add(this.label9);
            this.tabPageInfoPIF.Controls.Add(this.MemoPifProps);
            this.tabPageInfoPIF.Text = "ПИФ";
            this.tabPageInfoPIF.UseVisualStyleBackColor = true;
            this.tabPageInfoPIF.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageInfoPIF.Name = "tabPageInfoPIF";
            // 
            // tabPageInfoFNS
            // 
            this.tabPageInfoFNS.Controls.Add(this.tabControlRightFns);
            this.tabPageInfoFNS.Controls.Add(this.tree_fns_elem);
            this.tabPageInfoFNS.Controls.Add(this.label14);
            this.tabPageInfoFNS.Text = "ФНС";
            this.tabPageInfoFNS.UseVisualStyleBackColor = true;
            this.tabPageInfoFNS.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageInfoFNS.Name = "tabPageInfoFNS";
            // 
            // tabPageInfo4512
            // 
            this.tabPageInfo4512.Controls.Add(this.tabRight4512);
            this.tabPageInfo4512.Controls.Add(this.tree_4512_elem);
            this.tabPageInfo4512.Controls.Add(this.label15);
            this.tabPageInfo4512.Text = "4512-У";
            this.tabPageInfo4512.UseVisualStyleBackColor = true;
            this.tabPageInfo4512.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageInfo4512.Name = "tabPageInfo4512";
            // 
            // tabPageInfo1459
            // 
            this.tabPageInfo1459.Controls.Add(this.tabRight1459);
            this.tabPageInfo1459.Controls.Add(this.tree_1459_elem);
            this.tabPageInfo1459.Controls.Add(this.label19);
            this.tabPageInfo1459.Text = "1459-У";
            this.tabPageInfo1459.UseVisualStyleBackColor = true;
            this.tabPageInfo1459.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageInfo1459.Name = "tabPageInfo1459";
            // 
            // tabPageKyc
            // 
            this.tabPageKyc.Controls.Add(this.tabRightKyc);
            this.tabPageKyc.Controls.Add(this.tree_kyc_elem);
            this.tabPageKyc.Controls.Add(this.label20);
            this.tabPageKyc.Text = "ЗСК";
            this.tabPageKyc.UseVisualStyleBackColor = true;
            this.tabPageKyc.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageKyc.Name = "tabPageKyc";
            // 
            // tabPage5930
            // 
            this.tabPage5930.Controls.Add(this.tabRight5930);
            this.tabPage5930.Controls.Add(this.tree_5930_elem);
            this.tabPage5930.Controls.Add(this.toolStrip5930Elem);
            this.tabPage5930.Controls.Add(this.label21);
            this.tabPage5930.Text = "5930-У";
            this.tabPage5930.UseVisualStyleBackColor = true;
            this.tabPage5930.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage5930.Name = "tabPage5930";
            // 
            // tabPageNULL
            // 
            this.tabPageNULL.Text = "";
            this.tabPageNULL.UseVisualStyleBackColor = true;
            this.tabPageNULL.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageNULL.Name = "tabPageNULL";
            // 
            // FPropTab
            // 
            this.FPropTab.Controls.Add(this.TabPBaseProp);
            this.FPropTab.Controls.Add(this.TabPageFContent);
            this.FPropTab.Controls.Add(this.TabPKvit);
            this.FPropTab.Controls.Add(this.TabAttachments);
            this.FPropTab.Dock = System.Windows.Forms.DockStyle.Fill;
            this.FPropTab.Name = "FPropTab";
            // 
            // TabPBaseProp
            // 
            this.TabPBaseProp.Controls.Add(this.tbPropMemo);
            this.TabPBaseProp.Controls.Add(this.panelPropBtns);
            this.TabPBaseProp.Text = "Свойства";
            this.TabPBaseProp.UseVisualStyleBackColor = true;
            this.TabPBaseProp.Padding = new System.Windows.Forms.Padding(3);
            this.TabPBaseProp.Name = "TabPBaseProp";
            // 
            // TabPageFContent
            // 
            this.TabPageFContent.Controls.Add(this.tbPropLongText);
            this.TabPageFContent.Text = "Содержимое файла";
            this.TabPageFContent.UseVisualStyleBackColor = true;
            this.TabPageFContent.Padding = new System.Windows.Forms.Padding(3);
            this.TabPageFContent.Name = "TabPageFContent";
            // 
            // TabPKvit
            // 
            this.TabPKvit.Controls.Add(this.MsgOutQvitProp);
            this.TabPKvit.Controls.Add(this.grpBoxIes2);
            this.TabPKvit.Controls.Add(this.grpBoxIes1);
            this.TabPKvit.Text = "Квитанции";
            this.TabPKvit.UseVisualStyleBackColor = true;
            this.TabPKvit.Padding = new System.Windows.Forms.Padding(3);
            this.TabPKvit.Name = "TabPKvit";
            // 
            // TabAttachments
            // 
            this.TabAttachments.Controls.Add(this.MpsoAttsList);
            this.TabAttachments.Controls.Add(this.toolStripMpsoAtts);
            this.TabAttachments.Text = "Вложения";
            this.TabAttachments.UseVisualStyleBackColor = true;
            this.TabAttachments.Padding = new System.Windows.Forms.Padding(3);
            this.TabAttachments.Name = "TabAttachments";
            // 
            // tbPropMemo
            // 
            this.tbPropMemo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tbPropMemo.Multiline = true;
            this.tbPropMemo.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.tbPropMemo.WordWrap = false;
            this.tbPropMemo.ReadOnly = true;
            this.tbPropMemo.BackColor = System.Drawing.SystemColors.Window;
            this.tbPropMemo.Name = "tbPropMemo";
            // 
            // panelPropBtns
            // 
            this.panelPropBtns.Controls.Add(this.btnViewDoc);
            this.panelPropBtns.Controls.Add(this.btnViewAllDoc);
            this.panelPropBtns.Controls.Add(this.btnPrintDoc);
            this.panelPropBtns.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelPropBtns.Size = new System.Drawing.Size(800, 32);
            this.panelPropBtns.Name = "panelPropBtns";
            // 
            // btnViewDoc
            // 
            this.btnViewDoc.Location = new System.Drawing.Point(4, 4);
            this.btnViewDoc.Size = new System.Drawing.Size(170, 24);
            this.btnViewDoc.Text = "Просмотр документа";
            this.btnViewDoc.Name = "btnViewDoc";
            this.btnViewDoc.Click += new System.EventHandler(this.btnViewDoc_Click);
            // 
            // btnViewAllDoc
            // 
            this.btnViewAllDoc.Location = new System.Drawing.Point(180, 4);
            this.btnViewAllDoc.Size = new System.Drawing.Size(200, 24);
            this.btnViewAllDoc.Text = "Просмотр всех документов";
            this.btnViewAllDoc.Name = "btnViewAllDoc";
            this.btnViewAllDoc.Click += new System.EventHandler(this.btnViewAllDoc_Click);
            // 
            // btnPrintDoc
            // 
            this.btnPrintDoc.Location = new System.Drawing.Point(386, 4);
            this.btnPrintDoc.Size = new System.Drawing.Size(100, 24);
            this.btnPrintDoc.Text = "Печать...";
            this.btnPrintDoc.Name = "btnPrintDoc";
            this.btnPrintDoc.Click += new System.EventHandler(this.btnPrintDoc_Click);
            // 
            // tbPropLongText
            // 
            this.tbPropLongText.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tbPropLongText.Multiline = true;
            this.tbPropLongText.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.tbPropLongText.WordWrap = false;
            this.tbPropLongText.ReadOnly = true;
            this.tbPropLongText.BackColor = System.Drawing.SystemColors.Window;
            this.tbPropLongText.Name = "tbPropLongText";
            // 
            // MsgOutQvitProp
            // 
            this.MsgOutQvitProp.Dock = System.Windows.Forms.DockStyle.Fill;
            this.MsgOutQvitProp.View = System.Windows.Forms.View.Details;
            this.MsgOutQvitProp.FullRowSelect = true;
            this.MsgOutQvitProp.HideSelection = false;
            this.MsgOutQvitProp.Name = "MsgOutQvitProp";
            // 
            // grpBoxIes2
            // 
            this.grpBoxIes2.Controls.Add(this.tbPropIes2);
            this.grpBoxIes2.Controls.Add(this.lbEmptyMessIes2);
            this.grpBoxIes2.Controls.Add(this.panelIes2);
            this.grpBoxIes2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grpBoxIes2.Text = "ИЭС2";
            this.grpBoxIes2.Name = "grpBoxIes2";
            // 
            // grpBoxIes1
            // 
            this.grpBoxIes1.Controls.Add(this.tbPropIes1);
            this.grpBoxIes1.Controls.Add(this.lbEmptyMessIes1);
            this.grpBoxIes1.Controls.Add(this.panelIes1);
            this.grpBoxIes1.Dock = System.Windows.Forms.DockStyle.Top;
            this.grpBoxIes1.Size = new System.Drawing.Size(800, 150);
            this.grpBoxIes1.Text = "ИЭС1";
            this.grpBoxIes1.Name = "grpBoxIes1";
            // 
            // tbPropIes1
            // 
            this.tbPropIes1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tbPropIes1.Multiline = true;
            this.tbPropIes1.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.tbPropIes1.WordWrap = false;
            this.tbPropIes1.ReadOnly = true;
            this.tbPropIes1.BackColor = System.Drawing.SystemColors.Window;
            this.tbPropIes1.Name = "tbPropIes1";
            // 
            // lbEmptyMessIes1
            // 
            this.lbEmptyMessIes1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lbEmptyMessIes1.Text = "<<КВИТАНЦИЙ НЕ НАЙДЕНО В СИСТЕМЕ>>";
            this.lbEmptyMessIes1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lbEmptyMessIes1.Visible = false;
            this.lbEmptyMessIes1.Name = "lbEmptyMessIes1";
            // 
            // panelIes1
            // 
            this.panelIes1.Controls.Add(this.rbShortIes1);
            this.panelIes1.Controls.Add(this.rbLongIes1);
            this.panelIes1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelIes1.Size = new System.Drawing.Size(800, 24);
            this.panelIes1.Name = "panelIes1";
            // 
            // rbShortIes1
            // 
            this.rbShortIes1.Location = new System.Drawing.Point(6, 2);
            this.rbShortIes1.Size = new System.Drawing.Size(90, 20);
            this.rbShortIes1.Text = "Кратко";
            this.rbShortIes1.AutoSize = true;
            this.rbShortIes1.Checked = true;
            this.rbShortIes1.Name = "rbShortIes1";
            this.rbShortIes1.CheckedChanged += new System.EventHandler(this.rbShortIes1_CheckedChanged);
            // 
            // rbLongIes1
            // 
            this.rbLongIes1.Location = new System.Drawing.Point(100, 2);
            this.rbLongIes1.Size = new System.Drawing.Size(110, 20);
            this.rbLongIes1.Text = "Подробно";
            this.rbLongIes1.AutoSize = true;
            this.rbLongIes1.Name = "rbLongIes1";
            this.rbLongIes1.CheckedChanged += new System.EventHandler(this.rbLongIes1_CheckedChanged);
            // 
            // tbPropIes2
            // 
            this.tbPropIes2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tbPropIes2.Multiline = true;
            this.tbPropIes2.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.tbPropIes2.WordWrap = false;
            this.tbPropIes2.ReadOnly = true;
            this.tbPropIes2.BackColor = System.Drawing.SystemColors.Window;
            this.tbPropIes2.Name = "tbPropIes2";
            // 
            // lbEmptyMessIes2
            // 
            this.lbEmptyMessIes2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lbEmptyMessIes2.Text = "<<КВИТАНЦИЙ НЕ НАЙДЕНО В СИСТЕМЕ>>";
            this.lbEmptyMessIes2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lbEmptyMessIes2.Visible = false;
            this.lbEmptyMessIes2.Name = "lbEmptyMessIes2";
            // 
            // panelIes2
            // 
            this.panelIes2.Controls.Add(this.rbShortIes2);
            this.panelIes2.Controls.Add(this.rbLongIes2);
            this.panelIes2.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelIes2.Size = new System.Drawing.Size(800, 24);
            this.panelIes2.Name = "panelIes2";
            // 
            // rbShortIes2
            // 
            this.rbShortIes2.Location = new System.Drawing.Point(6, 2);
            this.rbShortIes2.Size = new System.Drawing.Size(90, 20);
            this.rbShortIes2.Text = "Кратко";
            this.rbShortIes2.AutoSize = true;
            this.rbShortIes2.Checked = true;
            this.rbShortIes2.Name = "rbShortIes2";
            this.rbShortIes2.CheckedChanged += new System.EventHandler(this.rbShortIes2_CheckedChanged);
            // 
            // rbLongIes2
            // 
            this.rbLongIes2.Location = new System.Drawing.Point(100, 2);
            this.rbLongIes2.Size = new System.Drawing.Size(110, 20);
            this.rbLongIes2.Text = "Подробно";
            this.rbLongIes2.AutoSize = true;
            this.rbLongIes2.Name = "rbLongIes2";
            this.rbLongIes2.CheckedChanged += new System.EventHandler(this.rbLongIes2_CheckedChanged);
            // 
            // MpsoAttsList
            // 
            this.MpsoAttsList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.MpsoAttsListC0,
            this.MpsoAttsListC1});
            this.MpsoAttsList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.MpsoAttsList.View = System.Windows.Forms.View.Details;
            this.MpsoAttsList.FullRowSelect = true;
            this.MpsoAttsList.HideSelection = false;
            this.MpsoAttsList.Name = "MpsoAttsList";
            // 
            // MpsoAttsListC0
            // 
            this.MpsoAttsListC0.Text = "№";
            this.MpsoAttsListC0.Width = 50;
            // 
            // MpsoAttsListC1
            // 
            this.MpsoAttsListC1.Text = "Имя файла";
            this.MpsoAttsListC1.Width = 400;
            // 
            // toolStripMpsoAtts
            // 
            this.toolStripMpsoAtts.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.btnSaveMpsoAtt});
            this.toolStripMpsoAtts.Dock = System.Windows.Forms.DockStyle.Top;
            this.toolStripMpsoAtts.Name = "toolStripMpsoAtts";
            // 
            // btnSaveMpsoAtt
            // 
            this.btnSaveMpsoAtt.Text = "Сохранить...";
            this.btnSaveMpsoAtt.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.btnSaveMpsoAtt.ToolTipText = "Сохранить выбранные вложения";
            this.btnSaveMpsoAtt.Name = "btnSaveMpsoAtt";
            this.btnSaveMpsoAtt.Click += new System.EventHandler(this.btnSaveMpsoAtt_Click);
            // 
            // PifQvitList
            // 
            this.PifQvitList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader9,
            this.columnHeader11,
            this.columnHeader12});
            this.PifQvitList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.PifQvitList.View = System.Windows.Forms.View.Details;
            this.PifQvitList.FullRowSelect = true;
            this.PifQvitList.HideSelection = false;
            this.PifQvitList.Name = "PifQvitList";
            // 
            // columnHeader9
            // 
            this.columnHeader9.Text = "Время статуса";
            this.columnHeader9.Width = 150;
            // 
            // columnHeader11
            // 
            this.columnHeader11.Text = "Статус";
            this.columnHeader11.Width = 200;
            // 
            // columnHeader12
            // 
            this.columnHeader12.Text = "Сообщение";
            this.columnHeader12.Width = 500;
            // 
            // label9
            // 
            this.label9.Dock = System.Windows.Forms.DockStyle.Top;
            this.label9.Text = "Квитанции:";
            this.label9.Size = new System.Drawing.Size(800, 18);
            this.label9.Name = "label9";
            // 
            // MemoPifProps
            // 
            this.MemoPifProps.Dock = System.Windows.Forms.DockStyle.Top;
            this.MemoPifProps.Multiline = true;
            this.MemoPifProps.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.MemoPifProps.WordWrap = false;
            this.MemoPifProps.ReadOnly = true;
            this.MemoPifProps.BackColor = System.Drawing.SystemColors.Window;
            this.MemoPifProps.Size = new System.Drawing.Size(800, 140);
            this.MemoPifProps.Name = "MemoPifProps";
            // 
            // tabControlRightFns
            // 
            this.tabControlRightFns.Controls.Add(this.fnsPropTab);
            this.tabControlRightFns.Controls.Add(this.fnsFileTab);
            this.tabControlRightFns.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControlRightFns.Name = "tabControlRightFns";
            // 
            // fnsPropTab
            // 
            this.fnsPropTab.Controls.Add(this.tbFnsDocProp);
            this.fnsPropTab.Text = "Свойства файла:";
            this.fnsPropTab.UseVisualStyleBackColor = true;
            this.fnsPropTab.Padding = new System.Windows.Forms.Padding(3);
            this.fnsPropTab.Name = "fnsPropTab";
            // 
            // fnsFileTab
            // 
            this.fnsFileTab.Controls.Add(this.tbFnsFileBody);
            this.fnsFileTab.Text = "Содержимое файла:";
            this.fnsFileTab.UseVisualStyleBackColor = true;
            this.fnsFileTab.Padding = new System.Windows.Forms.Padding(3);
            this.fnsFileTab.Name = "fnsFileTab";
            // 
            // tree_fns_elem
            // 
            this.tree_fns_elem.Dock = System.Windows.Forms.DockStyle.Left;
            this.tree_fns_elem.Size = new System.Drawing.Size(380, 200);
            this.tree_fns_elem.HideSelection = false;
            this.tree_fns_elem.ImageList = this.imageListFnsTree;
            this.tree_fns_elem.Name = "tree_fns_elem";
            this.tree_fns_elem.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tree_fns_elem_AfterSelect);
            // 
            // label14
            // 
            this.label14.Dock = System.Windows.Forms.DockStyle.Top;
            this.label14.Text = "Цепочка документооборота:";
            this.label14.Size = new System.Drawing.Size(800, 18);
            this.label14.Name = "label14";
            // 
            // tbFnsDocProp
            // 
            this.tbFnsDocProp.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tbFnsDocProp.Multiline = true;
            this.tbFnsDocProp.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.tbFnsDocProp.WordWrap = false;
            this.tbFnsDocProp.ReadOnly = true;
            this.tbFnsDocProp.BackColor = System.Drawing.SystemColors.Window;
            this.tbFnsDocProp.Name = "tbFnsDocProp";
            // 
            // tbFnsFileBody
            // 
            this.tbFnsFileBody.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tbFnsFileBody.Multiline = true;
            this.tbFnsFileBody.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.tbFnsFileBody.WordWrap = false;
            this.tbFnsFileBody.ReadOnly = true;
            this.tbFnsFileBody.BackColor = System.Drawing.SystemColors.Window;
            this.tbFnsFileBody.Name = "tbFnsFileBody";
            // 
            // tabRight4512
            // 
            this.tabRight4512.Controls.Add(this.tabPage2);
            this.tabRight4512.Controls.Add(this.tabPage5);
            this.tabRight4512.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabRight4512.Name = "tabRight4512";
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.tb4512DocProp);
            this.tabPage2.Text = "Свойства";
            this.tabPage2.UseVisualStyleBackColor = true;
            this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage2.Name = "tabPage2";
            // 
            // tabPage5
            // 
            this.tabPage5.Controls.Add(this.tb4512FileBody);
            this.tabPage5.Text = "Содержимое файла";
            this.tabPage5.UseVisualStyleBackColor = true;
            this.tabPage5.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage5.Name = "tabPage5";
            // 
            // tree_4512_elem
            // 
            this.tree_4512_elem.Dock = System.Windows.Forms.DockStyle.Left;
            this.tree_4512_elem.Size = new System.Drawing.Size(380, 200);
            this.tree_4512_elem.HideSelection = false;
            this.tree_4512_elem.ImageList = this.imageList4512Tree;
            this.tree_4512_elem.Name = "tree_4512_elem";
            this.tree_4512_elem.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tree_4512_elem_AfterSelect);
            // 
            // label15
            // 
            this.label15.Dock = System.Windows.Forms.DockStyle.Top;
            this.label15.Text = "Цепочка документооборота:";
            this.label15.Size = new System.Drawing.Size(800, 18);
            this.label15.Name = "label15";
            // 
            // tb4512DocProp
            // 
            this.tb4512DocProp.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tb4512DocProp.Multiline = true;
            this.tb4512DocProp.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.tb4512DocProp.WordWrap = false;
            this.tb4512DocProp.ReadOnly = true;
            this.tb4512DocProp.BackColor = System.Drawing.SystemColors.Window;
            this.tb4512DocProp.Name = "tb4512DocProp";
            // 
            // tb4512FileBody
            // 
            this.tb4512FileBody.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tb4512FileBody.Multiline = true;
            this.tb4512FileBody.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.tb4512FileBody.WordWrap = false;
            this.tb4512FileBody.ReadOnly = true;
            this.tb4512FileBody.BackColor = System.Drawing.SystemColors.Window;
            this.tb4512FileBody.Name = "tb4512FileBody";
            // 
            // tabRight1459
            // 
            this.tabRight1459.Controls.Add(this.tab_page_1459);
            this.tabRight1459.Controls.Add(this.tabPage6);
            this.tabRight1459.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabRight1459.Name = "tabRight1459";
            // 
            // tab_page_1459
            // 
            this.tab_page_1459.Controls.Add(this.tb1459DocProp);
            this.tab_page_1459.Text = "Свойства";
            this.tab_page_1459.UseVisualStyleBackColor = true;
            this.tab_page_1459.Padding = new System.Windows.Forms.Padding(3);
            this.tab_page_1459.Name = "tab_page_1459";
            // 
            // tabPage6
            // 
            this.tabPage6.Controls.Add(this.tb1459FileBody);
            this.tabPage6.Text = "Содержимое файла";
            this.tabPage6.UseVisualStyleBackColor = true;
            this.tabPage6.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage6.Name = "tabPage6";
            // 
            // tree_1459_elem
            // 
            this.tree_1459_elem.Dock = System.Windows.Forms.DockStyle.Left;
            this.tree_1459_elem.Size = new System.Drawing.Size(380, 200);
            this.tree_1459_elem.HideSelection = false;
            this.tree_1459_elem.ImageList = this.imageList1459Tree;
            this.tree_1459_elem.Name = "tree_1459_elem";
            this.tree_1459_elem.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tree_1459_elem_AfterSelect);
            // 
            // label19
            // 
            this.label19.Dock = System.Windows.Forms.DockStyle.Top;
            this.label19.Text = "Цепочка документооборота:";
            this.label19.Size = new System.Drawing.Size(800, 18);
            this.label19.Name = "label19";
            // 
            // tb1459DocProp
            // 
            this.tb1459DocProp.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tb1459DocProp.Multiline = true;
            this.tb1459DocProp.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.tb1459DocProp.WordWrap = false;
            this.tb1459DocProp.ReadOnly = true;
            this.tb1459DocProp.BackColor = System.Drawing.SystemColors.Window;
            this.tb1459DocProp.Name = "tb1459DocProp";
            // 
            // tb1459FileBody
            // 
            this.tb1459FileBody.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tb1459FileBody.Multiline = true;
            this.tb1459FileBody.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.tb1459FileBody.WordWrap = false;
            this.tb1459FileBody.ReadOnly = true;
            this.tb1459FileBody.BackColor = System.Drawing.SystemColors.Window;
            this.tb1459FileBody.Name = "tb1459FileBody";
            // 
            // tabRightKyc
            // 
            this.tabRightKyc.Controls.Add(this.tabPage1);
            this.tabRightKyc.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabRightKyc.Name = "tabRightKyc";
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.tbKycDocProp);
            this.tabPage1.Text = "Свойства";
            this.tabPage1.UseVisualStyleBackColor = true;
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Name = "tabPage1";
            // 
            // tree_kyc_elem
            // 
            this.tree_kyc_elem.Dock = System.Windows.Forms.DockStyle.Left;
            this.tree_kyc_elem.Size = new System.Drawing.Size(380, 200);
            this.tree_kyc_elem.HideSelection = false;
            this.tree_kyc_elem.ImageList = this.imageListP5Tree;
            this.tree_kyc_elem.Name = "tree_kyc_elem";
            this.tree_kyc_elem.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tree_kyc_elem_AfterSelect);
            // 
            // label20
            // 
            this.label20.Dock = System.Windows.Forms.DockStyle.Top;
            this.label20.Text = "Цепочка документооборота:";
            this.label20.Size = new System.Drawing.Size(800, 18);
            this.label20.Name = "label20";
            // 
            // tbKycDocProp
            // 
            this.tbKycDocProp.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tbKycDocProp.Multiline = true;
            this.tbKycDocProp.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.tbKycDocProp.WordWrap = false;
            this.tbKycDocProp.ReadOnly = true;
            this.tbKycDocProp.BackColor = System.Drawing.SystemColors.Window;
            this.tbKycDocProp.Name = "tbKycDocProp";
            // 
            // tabRight5930
            // 
            this.tabRight5930.Controls.Add(this.tabPage5930Prop);
            this.tabRight5930.Controls.Add(this.tabPage5930File);
            this.tabRight5930.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabRight5930.Name = "tabRight5930";
            // 
            // tabPage5930Prop
            // 
            this.tabPage5930Prop.Controls.Add(this.tb5930DocProp);
            this.tabPage5930Prop.Text = "Свойства";
            this.tabPage5930Prop.UseVisualStyleBackColor = true;
            this.tabPage5930Prop.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage5930Prop.Name = "tabPage5930Prop";
            // 
            // tabPage5930File
            // 
            this.tabPage5930File.Controls.Add(this.tb5930FileBody);
            this.tabPage5930File.Text = "Содержимое файла";
            this.tabPage5930File.UseVisualStyleBackColor = true;
            this.tabPage5930File.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage5930File.Name = "tabPage5930File";
            // 
            // tree_5930_elem
            // 
            this.tree_5930_elem.Dock = System.Windows.Forms.DockStyle.Left;
            this.tree_5930_elem.Size = new System.Drawing.Size(380, 200);
            this.tree_5930_elem.HideSelection = false;
            this.tree_5930_elem.ImageList = this.imageList5930;
            this.tree_5930_elem.Name = "tree_5930_elem";
            this.tree_5930_elem.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tree_5930_elem_AfterSelect);
            // 
            // toolStrip5930Elem
            // 
            this.toolStrip5930Elem.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.btn5930OpenFolder,
            this.btn5930OpenFile,
            this.btn5930AbsPath});
            this.toolStrip5930Elem.Dock = System.Windows.Forms.DockStyle.Top;
            this.toolStrip5930Elem.Name = "toolStrip5930Elem";
            // 
            // label21
            // 
            this.label21.Dock = System.Windows.Forms.DockStyle.Top;
            this.label21.Text = "Цепочка документооборота:";
            this.label21.Size = new System.Drawing.Size(800, 18);
            this.label21.Name = "label21";
            // 
            // tb5930DocProp
            // 
            this.tb5930DocProp.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tb5930DocProp.Multiline = true;
            this.tb5930DocProp.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.tb5930DocProp.WordWrap = false;
            this.tb5930DocProp.ReadOnly = true;
            this.tb5930DocProp.BackColor = System.Drawing.SystemColors.Window;
            this.tb5930DocProp.Name = "tb5930DocProp";
            // 
            // tb5930FileBody
            // 
            this.tb5930FileBody.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tb5930FileBody.Multiline = true;
            this.tb5930FileBody.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.tb5930FileBody.WordWrap = false;
            this.tb5930FileBody.ReadOnly = true;
            this.tb5930FileBody.BackColor = System.Drawing.SystemColors.Window;
            this.tb5930FileBody.Name = "tb5930FileBody";
            // 
            // btn5930OpenFolder
            // 
            this.btn5930OpenFolder.Text = "Открыть папку";
            this.btn5930OpenFolder.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.btn5930OpenFolder.Name = "btn5930OpenFolder";
            this.btn5930OpenFolder.Click += new System.EventHandler(this.btn5930OpenFolder_Click);
            // 
            // btn5930OpenFile
            // 
            this.btn5930OpenFile.Text = "Открыть файл";
            this.btn5930OpenFile.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.btn5930OpenFile.Name = "btn5930OpenFile";
            this.btn5930OpenFile.Click += new System.EventHandler(this.btn5930OpenFile_Click);
            // 
            // btn5930AbsPath
            // 
            this.btn5930AbsPath.Text = "Открыть по полному пути";
            this.btn5930AbsPath.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.btn5930AbsPath.Name = "btn5930AbsPath";
            this.btn5930AbsPath.Click += new System.EventHandler(this.btn5930AbsPath_Click);
            // 
            // tab_curr_rule
            // 
            this.tab_curr_rule.Controls.Add(this.tab_rule_prop);
            this.tab_curr_rule.Controls.Add(this.tabPage3);
            this.tab_curr_rule.Controls.Add(this.tabPage4);
            this.tab_curr_rule.Controls.Add(this.tabPageCounters);
            this.tab_curr_rule.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tab_curr_rule.Name = "tab_curr_rule";
            // 
            // toolStripRule
            // 
            this.toolStripRule.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.lbRuleCaption,
            this.btn_rule_save,
            this.btn_rule_revert});
            this.toolStripRule.Dock = System.Windows.Forms.DockStyle.Top;
            this.toolStripRule.Name = "toolStripRule";
            // 
            // lbRuleCaption
            // 
            this.lbRuleCaption.Text = "правило не выбрано.";
            this.lbRuleCaption.Name = "lbRuleCaption";
            // 
            // btn_rule_save
            // 
            this.btn_rule_save.Text = "Сохранить";
            this.btn_rule_save.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.btn_rule_save.ToolTipText = "Сохранить правило";
            this.btn_rule_save.Visible = false;
            this.btn_rule_save.Name = "btn_rule_save";
            this.btn_rule_save.Click += new System.EventHandler(this.btn_rule_save_Click);
            // 
            // btn_rule_revert
            // 
            this.btn_rule_revert.Text = "Отменить изменения";
            this.btn_rule_revert.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.btn_rule_revert.ToolTipText = "Вернуть сохраненное состояние правила";
            this.btn_rule_revert.Visible = false;
            this.btn_rule_revert.Name = "btn_rule_revert";
            this.btn_rule_revert.Click += new System.EventHandler(this.btn_rule_revert_Click);
            // 
            // tab_rule_prop
            // 
            this.tab_rule_prop.Controls.Add(this.listOperations);
            this.tab_rule_prop.Controls.Add(this.label5);
            this.tab_rule_prop.Controls.Add(this.edtBottomInfo);
            this.tab_rule_prop.Controls.Add(this.toolStripOperations);
            this.tab_rule_prop.Controls.Add(this.label3);
            this.tab_rule_prop.Controls.Add(this.panel1);
            this.tab_rule_prop.Text = "Правило";
            this.tab_rule_prop.UseVisualStyleBackColor = true;
            this.tab_rule_prop.Padding = new System.Windows.Forms.Padding(3);
            this.tab_rule_prop.Name = "tab_rule_prop";
            // 
            // tabPage3
            // 
            this.tabPage3.Controls.Add(this.groupBoxSchedule);
            this.tabPage3.Text = "Расписание";
            this.tabPage3.UseVisualStyleBackColor = true;
            this.tabPage3.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage3.Name = "tabPage3";
            // 
            // tabPage4
            // 
            this.tabPage4.Controls.Add(this.label7);
            this.tabPage4.Controls.Add(this.lbRuleAllTags);
            this.tabPage4.Controls.Add(this.btnRuleCopyTagLocal);
            this.tabPage4.Controls.Add(this.BtnRuleCopyLocalAll);
            this.tabPage4.Controls.Add(this.btnRuleCopyTagGlobal);
            this.tabPage4.Controls.Add(this.BtnRuleCopyTagAll);
            this.tabPage4.Controls.Add(this.label6);
            this.tabPage4.Controls.Add(this.lbRuleTags);
            this.tabPage4.Text = "Формы";
            this.tabPage4.UseVisualStyleBackColor = true;
            this.tabPage4.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage4.Name = "tabPage4";
            // 
            // tabPageCounters
            // 
            this.tabPageCounters.Controls.Add(this.groupBox4);
            this.tabPageCounters.Controls.Add(this.groupBox5);
            this.tabPageCounters.Controls.Add(this.label18);
            this.tabPageCounters.Text = "Счетчики";
            this.tabPageCounters.UseVisualStyleBackColor = true;
            this.tabPageCounters.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageCounters.Name = "tabPageCounters";
            // 
            // listOperations
            // 
            this.listOperations.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listOperations.View = System.Windows.Forms.View.Details;
            this.listOperations.FullRowSelect = true;
            this.listOperations.HideSelection = false;
            this.listOperations.MultiSelect = false;
            this.listOperations.Name = "listOperations";
            this.listOperations.ItemSelectionChanged += new System.Windows.Forms.ListViewItemSelectionChangedEventHandler(this.rule_edt_listOperations_ItemSelectionChanged);
            this.listOperations.DoubleClick += new System.EventHandler(this.listOperations_DoubleClick);
            // 
            // label5
            // 
            this.label5.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.label5.Text = "Описание операции:";
            this.label5.Size = new System.Drawing.Size(800, 18);
            this.label5.Name = "label5";
            // 
            // edtBottomInfo
            // 
            this.edtBottomInfo.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.edtBottomInfo.Multiline = true;
            this.edtBottomInfo.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.edtBottomInfo.WordWrap = false;
            this.edtBottomInfo.ReadOnly = true;
            this.edtBottomInfo.BackColor = System.Drawing.SystemColors.Window;
            this.edtBottomInfo.Size = new System.Drawing.Size(800, 110);
            this.edtBottomInfo.Name = "edtBottomInfo";
            // 
            // toolStripOperations
            // 
            this.toolStripOperations.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tbtnOpAdd,
            this.tbtnOpEdit,
            this.tbtnOpDel,
            this.tbtnOpMoveUp,
            this.tbtnOpMoveDown});
            this.toolStripOperations.Dock = System.Windows.Forms.DockStyle.Top;
            this.toolStripOperations.Name = "toolStripOperations";
            this.toolStripOperations.ItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.toolStripOperations_ItemClicked);
            // 
            // tbtnOpAdd
            // 
            this.tbtnOpAdd.Text = "Добавить";
            this.tbtnOpAdd.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tbtnOpAdd.ToolTipText = "Добавить операцию";
            this.tbtnOpAdd.Name = "tbtnOpAdd";
            this.tbtnOpAdd.Click += new System.EventHandler(this.rule_edt_tbtnOpAdd_Click);
            // 
            // tbtnOpEdit
            // 
            this.tbtnOpEdit.Text = "Изменить";
            this.tbtnOpEdit.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tbtnOpEdit.ToolTipText = "Изменить операцию";
            this.tbtnOpEdit.Name = "tbtnOpEdit";
            this.tbtnOpEdit.Click += new System.EventHandler(this.rule_edt_tbtnOpEdit_Click);
            // 
            // tbtnOpDel
            // 
            this.tbtnOpDel.Text = "Удалить";
            this.tbtnOpDel.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tbtnOpDel.ToolTipText = "Удалить операцию";
            this.tbtnOpDel.Name = "tbtnOpDel";
            this.tbtnOpDel.Click += new System.EventHandler(this.rule_edt_tbtnOpDel_Click);
            // 
            // tbtnOpMoveUp
            // 
            this.tbtnOpMoveUp.Text = "Выше";
            this.tbtnOpMoveUp.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tbtnOpMoveUp.ToolTipText = "Переместить операцию выше";
            this.tbtnOpMoveUp.Name = "tbtnOpMoveUp";
            this.tbtnOpMoveUp.Click += new System.EventHandler(this.rule_edt_tbtnOpMoveUp_Click);
            // 
            // tbtnOpMoveDown
            // 
            this.tbtnOpMoveDown.Text = "Ниже";
            this.tbtnOpMoveDown.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tbtnOpMoveDown.ToolTipText = "Переместить операцию ниже";
            this.tbtnOpMoveDown.Name = "tbtnOpMoveDown";
            this.tbtnOpMoveDown.Click += new System.EventHandler(this.rule_edt_tbtnOpMoveDown_Click);
            // 
            // label3
            // 
            this.label3.Dock = System.Windows.Forms.DockStyle.Top;
            this.label3.Text = "Операции правила:";
            this.label3.Size = new System.Drawing.Size(800, 18);
            this.label3.Name = "label3";
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.edtRuleName);
            this.panel1.Controls.Add(this.BtnRuleToXML);
            this.panel1.Controls.Add(this.cbRuleActive);
            this.panel1.Controls.Add(this.cbRuleUseFBackup);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Size = new System.Drawing.Size(800, 62);
            this.panel1.Name = "panel1";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(6, 9);
            this.label2.Size = new System.Drawing.Size(120, 13);
            this.label2.Text = "Название правила:";
            this.label2.AutoSize = true;
            this.label2.Name = "label2";
            // 
            // edtRuleName
            // 
            this.edtRuleName.Location = new System.Drawing.Point(130, 6);
            this.edtRuleName.Size = new System.Drawing.Size(560, 20);
            this.edtRuleName.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right));
            this.edtRuleName.Name = "edtRuleName";
            // 
            // BtnRuleToXML
            // 
            this.BtnRuleToXML.Location = new System.Drawing.Point(700, 4);
            this.BtnRuleToXML.Size = new System.Drawing.Size(90, 24);
            this.BtnRuleToXML.Text = "XML";
            this.BtnRuleToXML.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right));
            this.BtnRuleToXML.Visible = false;
            this.BtnRuleToXML.Name = "BtnRuleToXML";
            this.BtnRuleToXML.Click += new System.EventHandler(this.BtnRuleToXML_Click);
            // 
            // cbRuleActive
            // 
            this.cbRuleActive.Location = new System.Drawing.Point(130, 34);
            this.cbRuleActive.Size = new System.Drawing.Size(160, 20);
            this.cbRuleActive.Text = "Правило активно";
            this.cbRuleActive.AutoSize = true;
            this.cbRuleActive.Name = "cbRuleActive";
            // 
            // cbRuleUseFBackup
            // 
            this.cbRuleUseFBackup.Location = new System.Drawing.Point(300, 34);
            this.cbRuleUseFBackup.Size = new System.Drawing.Size(300, 20);
            this.cbRuleUseFBackup.Text = "Сохранять резервные копии файлов";
            this.cbRuleUseFBackup.AutoSize = true;
            this.cbRuleUseFBackup.Name = "cbRuleUseFBackup";
            // 
            // groupBoxSchedule
            // 
            this.groupBoxSchedule.Controls.Add(this.cbUseRuleSchedule);
            this.groupBoxSchedule.Controls.Add(this.rbRuleUseWorkCal);
            this.groupBoxSchedule.Controls.Add(this.RbRuleUseWeek);
            this.groupBoxSchedule.Controls.Add(this.groupBox1);
            this.groupBoxSchedule.Controls.Add(this.rbRuleUseMonth);
            this.groupBoxSchedule.Controls.Add(this.groupBox2);
            this.groupBoxSchedule.Controls.Add(this.label1);
            this.groupBoxSchedule.Controls.Add(this.edtRuleHolydays);
            this.groupBoxSchedule.Controls.Add(this.groupBox3);
            this.groupBoxSchedule.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupBoxSchedule.Text = "Расписание выполнения правила";
            this.groupBoxSchedule.Name = "groupBoxSchedule";
            // 
            // cbUseRuleSchedule
            // 
            this.cbUseRuleSchedule.Location = new System.Drawing.Point(12, 22);
            this.cbUseRuleSchedule.Size = new System.Drawing.Size(300, 20);
            this.cbUseRuleSchedule.Text = "Выполнять правило по расписанию";
            this.cbUseRuleSchedule.AutoSize = true;
            this.cbUseRuleSchedule.Name = "cbUseRuleSchedule";
            this.cbUseRuleSchedule.Click += new System.EventHandler(this.cbUseRuleSchedule_Click);
            // 
            // rbRuleUseWorkCal
            // 
            this.rbRuleUseWorkCal.Location = new System.Drawing.Point(30, 48);
            this.rbRuleUseWorkCal.Size = new System.Drawing.Size(300, 20);
            this.rbRuleUseWorkCal.Text = "По рабочим дням календаря";
            this.rbRuleUseWorkCal.AutoSize = true;
            this.rbRuleUseWorkCal.Name = "rbRuleUseWorkCal";
            this.rbRuleUseWorkCal.Click += new System.EventHandler(this.rbRuleUseWorkCal_Click);
            // 
            // RbRuleUseWeek
            // 
            this.RbRuleUseWeek.Location = new System.Drawing.Point(30, 72);
            this.RbRuleUseWeek.Size = new System.Drawing.Size(300, 20);
            this.RbRuleUseWeek.Text = "По дням недели";
            this.RbRuleUseWeek.AutoSize = true;
            this.RbRuleUseWeek.Name = "RbRuleUseWeek";
            this.RbRuleUseWeek.Click += new System.EventHandler(this.RbRuleUseWeek_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.cbDayPon);
            this.groupBox1.Controls.Add(this.cbDayVtor);
            this.groupBox1.Controls.Add(this.cbDaySred);
            this.groupBox1.Controls.Add(this.cbDayChet);
            this.groupBox1.Controls.Add(this.cbDayPiatn);
            this.groupBox1.Controls.Add(this.cbDaySubb);
            this.groupBox1.Controls.Add(this.cbDayVoskr);
            this.groupBox1.Location = new System.Drawing.Point(30, 96);
            this.groupBox1.Size = new System.Drawing.Size(560, 50);
            this.groupBox1.Text = "Дни недели";
            this.groupBox1.Name = "groupBox1";
            // 
            // cbDayPon
            // 
            this.cbDayPon.Location = new System.Drawing.Point(10, 20);
            this.cbDayPon.Size = new System.Drawing.Size(60, 20);
            this.cbDayPon.Text = "Пн";
            this.cbDayPon.AutoSize = true;
            this.cbDayPon.Name = "cbDayPon";
            // 
            // cbDayVtor
            // 
            this.cbDayVtor.Location = new System.Drawing.Point(85, 20);
            this.cbDayVtor.Size = new System.Drawing.Size(60, 20);
            this.cbDayVtor.Text = "Вт";
            this.cbDayVtor.AutoSize = true;
            this.cbDayVtor.Name = "cbDayVtor";
            // 
            // cbDaySred
            // 
            this.cbDaySred.Location = new System.Drawing.Point(160, 20);
            this.cbDaySred.Size = new System.Drawing.Size(60, 20);
            this.cbDaySred.Text = "Ср";
            this.cbDaySred.AutoSize = true;
            this.cbDaySred.Name = "cbDaySred";
            // 
            // cbDayChet
            // 
            this.cbDayChet.Location = new System.Drawing.Point(235, 20);
            this.cbDayChet.Size = new System.Drawing.Size(60, 20);
            this.cbDayChet.Text = "Чт";
            this.cbDayChet.AutoSize = true;
            this.cbDayChet.Name = "cbDayChet";
            // 
            // cbDayPiatn
            // 
            this.cbDayPiatn.Location = new System.Drawing.Point(310, 20);
            this.cbDayPiatn.Size = new System.Drawing.Size(60, 20);
            this.cbDayPiatn.Text = "Пт";
            this.cbDayPiatn.AutoSize = true;
            this.cbDayPiatn.Name = "cbDayPiatn";
            // 
            // cbDaySubb
            // 
            this.cbDaySubb.Location = new System.Drawing.Point(385, 20);
            this.cbDaySubb.Size = new System.Drawing.Size(60, 20);
            this.cbDaySubb.Text = "Сб";
            this.cbDaySubb.AutoSize = true;
            this.cbDaySubb.Name = "cbDaySubb";
            // 
            // cbDayVoskr
            // 
            this.cbDayVoskr.Location = new System.Drawing.Point(460, 20);
            this.cbDayVoskr.Size = new System.Drawing.Size(60, 20);
            this.cbDayVoskr.Text = "Вс";
            this.cbDayVoskr.AutoSize = true;
            this.cbDayVoskr.Name = "cbDayVoskr";
            // 
            // rbRuleUseMonth
            // 
            this.rbRuleUseMonth.Location = new System.Drawing.Point(30, 152);
            this.rbRuleUseMonth.Size = new System.Drawing.Size(300, 20);
            this.rbRuleUseMonth.Text = "По дням месяца";
            this.rbRuleUseMonth.AutoSize = true;
            this.rbRuleUseMonth.Name = "rbRuleUseMonth";
            this.rbRuleUseMonth.Click += new System.EventHandler(this.rbRuleUseMonth_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.edtMonthDays);
            this.groupBox2.Controls.Add(this.cbUseWorkDays);
            this.groupBox2.Controls.Add(this.tbUseWorkDayLabel);
            this.groupBox2.Location = new System.Drawing.Point(30, 176);
            this.groupBox2.Size = new System.Drawing.Size(560, 85);
            this.groupBox2.Text = "Дни месяца (через запятую)";
            this.groupBox2.Name = "groupBox2";
            // 
            // edtMonthDays
            // 
            this.edtMonthDays.Location = new System.Drawing.Point(10, 22);
            this.edtMonthDays.Size = new System.Drawing.Size(540, 20);
            this.edtMonthDays.Name = "edtMonthDays";
            // 
            // cbUseWorkDays
            // 
            this.cbUseWorkDays.Location = new System.Drawing.Point(10, 52);
            this.cbUseWorkDays.Size = new System.Drawing.Size(20, 20);
            this.cbUseWorkDays.Name = "cbUseWorkDays";
            // 
            // tbUseWorkDayLabel
            // 
            this.tbUseWorkDayLabel.Location = new System.Drawing.Point(32, 54);
            this.tbUseWorkDayLabel.Size = new System.Drawing.Size(500, 20);
            this.tbUseWorkDayLabel.ReadOnly = true;
            this.tbUseWorkDayLabel.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.tbUseWorkDayLabel.Text = "если день выпадает на выходной - выполнять в ближайший рабочий день";
            this.tbUseWorkDayLabel.Name = "tbUseWorkDayLabel";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(30, 478);
            this.label1.Size = new System.Drawing.Size(200, 13);
            this.label1.Text = "Ближайшие нерабочие дни:";
            this.label1.AutoSize = true;
            this.label1.Name = "label1";
            // 
            // edtRuleHolydays
            // 
            this.edtRuleHolydays.Location = new System.Drawing.Point(30, 496);
            this.edtRuleHolydays.Size = new System.Drawing.Size(250, 150);
            this.edtRuleHolydays.Multiline = true;
            this.edtRuleHolydays.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.edtRuleHolydays.WordWrap = false;
            this.edtRuleHolydays.ReadOnly = true;
            this.edtRuleHolydays.BackColor = System.Drawing.SystemColors.Window;
            this.edtRuleHolydays.Name = "edtRuleHolydays";
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.cbUseRuleTime);
            this.groupBox3.Controls.Add(this.cbRuleTimeList);
            this.groupBox3.Controls.Add(this.btnTimeRuleAddTime);
            this.groupBox3.Controls.Add(this.BtnTimeRuleAddTimeSpacing);
            this.groupBox3.Controls.Add(this.btnTimeRuleClearTime);
            this.groupBox3.Location = new System.Drawing.Point(30, 270);
            this.groupBox3.Size = new System.Drawing.Size(560, 200);
            this.groupBox3.Text = "Время выполнения";
            this.groupBox3.Name = "groupBox3";
            // 
            // cbUseRuleTime
            // 
            this.cbUseRuleTime.Location = new System.Drawing.Point(10, 20);
            this.cbUseRuleTime.Size = new System.Drawing.Size(300, 20);
            this.cbUseRuleTime.Text = "Выполнять в заданное время";
            this.cbUseRuleTime.AutoSize = true;
            this.cbUseRuleTime.Name = "cbUseRuleTime";
            this.cbUseRuleTime.Click += new System.EventHandler(this.cbUseRuleTime_Click);
            // 
            // cbRuleTimeList
            // 
            this.cbRuleTimeList.Location = new System.Drawing.Point(10, 46);
            this.cbRuleTimeList.Size = new System.Drawing.Size(200, 140);
            this.cbRuleTimeList.Name = "cbRuleTimeList";
            // 
            // btnTimeRuleAddTime
            // 
            this.btnTimeRuleAddTime.Location = new System.Drawing.Point(220, 46);
            this.btnTimeRuleAddTime.Size = new System.Drawing.Size(180, 24);
            this.btnTimeRuleAddTime.Text = "Добавить время...";
            this.btnTimeRuleAddTime.Name = "btnTimeRuleAddTime";
            this.btnTimeRuleAddTime.Click += new System.EventHandler(this.btnTimeRuleAddTime_Click);
            // 
            // BtnTimeRuleAddTimeSpacing
            // 
            this.BtnTimeRuleAddTimeSpacing.Location = new System.Drawing.Point(220, 76);
            this.BtnTimeRuleAddTimeSpacing.Size = new System.Drawing.Size(180, 24);
            this.BtnTimeRuleAddTimeSpacing.Text = "Добавить интервал...";
            this.BtnTimeRuleAddTimeSpacing.Name = "BtnTimeRuleAddTimeSpacing";
            this.BtnTimeRuleAddTimeSpacing.Click += new System.EventHandler(this.BtnTimeRuleAddTimeSpacing_Click);
            // 
            // btnTimeRuleClearTime
            // 
            this.btnTimeRuleClearTime.Location = new System.Drawing.Point(220, 106);
            this.btnTimeRuleClearTime.Size = new System.Drawing.Size(180, 24);
            this.btnTimeRuleClearTime.Text = "Удалить";
            this.btnTimeRuleClearTime.Name = "btnTimeRuleClearTime";
            this.btnTimeRuleClearTime.Click += new System.EventHandler(this.btnTimeRuleClearTime_Click);
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(8, 8);
            this.label7.Size = new System.Drawing.Size(250, 13);
            this.label7.Text = "Все формы:";
            this.label7.AutoSize = true;
            this.label7.Name = "label7";
            // 
            // lbRuleAllTags
            // 
            this.lbRuleAllTags.Location = new System.Drawing.Point(8, 26);
            this.lbRuleAllTags.Size = new System.Drawing.Size(300, 400);
            this.lbRuleAllTags.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left));
            this.lbRuleAllTags.Name = "lbRuleAllTags";
            // 
            // btnRuleCopyTagLocal
            // 
            this.btnRuleCopyTagLocal.Location = new System.Drawing.Point(318, 60);
            this.btnRuleCopyTagLocal.Size = new System.Drawing.Size(50, 24);
            this.btnRuleCopyTagLocal.Text = ">";
            this.btnRuleCopyTagLocal.Name = "btnRuleCopyTagLocal";
            this.btnRuleCopyTagLocal.Click += new System.EventHandler(this.btnRuleCopyTagLocal_Click);
            // 
            // BtnRuleCopyLocalAll
            // 
            this.BtnRuleCopyLocalAll.Location = new System.Drawing.Point(318, 90);
            this.BtnRuleCopyLocalAll.Size = new System.Drawing.Size(50, 24);
            this.BtnRuleCopyLocalAll.Text = ">>";
            this.BtnRuleCopyLocalAll.Name = "BtnRuleCopyLocalAll";
            this.BtnRuleCopyLocalAll.Click += new System.EventHandler(this.button1_Click_1);
            // 
            // btnRuleCopyTagGlobal
            // 
            this.btnRuleCopyTagGlobal.Location = new System.Drawing.Point(318, 140);
            this.btnRuleCopyTagGlobal.Size = new System.Drawing.Size(50, 24);
            this.btnRuleCopyTagGlobal.Text = "<";
            this.btnRuleCopyTagGlobal.Name = "btnRuleCopyTagGlobal";
            this.btnRuleCopyTagGlobal.Click += new System.EventHandler(this.btnRuleCopyTagGlobal_Click);
            // 
            // BtnRuleCopyTagAll
            // 
            this.BtnRuleCopyTagAll.Location = new System.Drawing.Point(318, 170);
            this.BtnRuleCopyTagAll.Size = new System.Drawing.Size(50, 24);
            this.BtnRuleCopyTagAll.Text = "<<";
            this.BtnRuleCopyTagAll.Name = "BtnRuleCopyTagAll";
            this.BtnRuleCopyTagAll.Click += new System.EventHandler(this.BtnRuleCopyTagAll_Click);
            // 
            // label6
            // 
            this.label6.Location = new System.Drawing.Point(378, 8);
            this.label6.Size = new System.Drawing.Size(250, 13);
            this.label6.Text = "Формы правила:";
            this.label6.AutoSize = true;
            this.label6.Name = "label6";
            // 
            // lbRuleTags
            // 
            this.lbRuleTags.Location = new System.Drawing.Point(378, 26);
            this.lbRuleTags.Size = new System.Drawing.Size(300, 400);
            this.lbRuleTags.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left));
            this.lbRuleTags.Name = "lbRuleTags";
            // 
            // groupBox4
            // 
            this.groupBox4.Controls.Add(this.cbIRD);
            this.groupBox4.Controls.Add(this.lbIRD);
            this.groupBox4.Controls.Add(this.edtIRD);
            this.groupBox4.Controls.Add(this.cbIRD2);
            this.groupBox4.Controls.Add(this.lbIRD2);
            this.groupBox4.Controls.Add(this.edtIRD2);
            this.groupBox4.Controls.Add(this.cbIRD3);
            this.groupBox4.Controls.Add(this.lbIRD3);
            this.groupBox4.Controls.Add(this.edtIRD3);
            this.groupBox4.Controls.Add(this.cb440Out);
            this.groupBox4.Controls.Add(this.lb440Out);
            this.groupBox4.Controls.Add(this.edt440Out);
            this.groupBox4.Controls.Add(this.btnSaveCounters);
            this.groupBox4.Controls.Add(this.label4);
            this.groupBox4.Location = new System.Drawing.Point(8, 8);
            this.groupBox4.Size = new System.Drawing.Size(560, 180);
            this.groupBox4.Text = "Счетчики номеров файлов";
            this.groupBox4.Name = "groupBox4";
            // 
            // cbIRD
            // 
            this.cbIRD.Location = new System.Drawing.Point(12, 24);
            this.cbIRD.Size = new System.Drawing.Size(20, 20);
            this.cbIRD.Name = "cbIRD";
            this.cbIRD.CheckedChanged += new System.EventHandler(this.cbIRD_CheckedChanged);
            // 
            // lbIRD
            // 
            this.lbIRD.Location = new System.Drawing.Point(36, 27);
            this.lbIRD.Size = new System.Drawing.Size(200, 13);
            this.lbIRD.Text = "ИРД (1):";
            this.lbIRD.AutoSize = true;
            this.lbIRD.Name = "lbIRD";
            // 
            // edtIRD
            // 
            this.edtIRD.Location = new System.Drawing.Point(240, 24);
            this.edtIRD.Size = new System.Drawing.Size(120, 20);
            this.edtIRD.Maximum = new decimal(new int[] { 999999, 0, 0, 0 });
            this.edtIRD.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.edtIRD.Value = new decimal(new int[] { 1, 0, 0, 0 });
            this.edtIRD.Name = "edtIRD";
            // 
            // cbIRD2
            // 
            this.cbIRD2.Location = new System.Drawing.Point(12, 54);
            this.cbIRD2.Size = new System.Drawing.Size(20, 20);
            this.cbIRD2.Name = "cbIRD2";
            // 
            // lbIRD2
            // 
            this.lbIRD2.Location = new System.Drawing.Point(36, 57);
            this.lbIRD2.Size = new System.Drawing.Size(200, 13);
            this.lbIRD2.Text = "ИРД (2):";
            this.lbIRD2.AutoSize = true;
            this.lbIRD2.Name = "lbIRD2";
            // 
            // edtIRD2
            // 
            this.edtIRD2.Location = new System.Drawing.Point(240, 54);
            this.edtIRD2.Size = new System.Drawing.Size(120, 20);
            this.edtIRD2.Maximum = new decimal(new int[] { 999999, 0, 0, 0 });
            this.edtIRD2.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.edtIRD2.Value = new decimal(new int[] { 1, 0, 0, 0 });
            this.edtIRD2.Name = "edtIRD2";
            // 
            // cbIRD3
            // 
            this.cbIRD3.Location = new System.Drawing.Point(12, 84);
            this.cbIRD3.Size = new System.Drawing.Size(20, 20);
            this.cbIRD3.Name = "cbIRD3";
            // 
            // lbIRD3
            // 
            this.lbIRD3.Location = new System.Drawing.Point(36, 87);
            this.lbIRD3.Size = new System.Drawing.Size(200, 13);
            this.lbIRD3.Text = "ИРД (3):";
            this.lbIRD3.AutoSize = true;
            this.lbIRD3.Name = "lbIRD3";
            // 
            // edtIRD3
            // 
            this.edtIRD3.Location = new System.Drawing.Point(240, 84);
            this.edtIRD3.Size = new System.Drawing.Size(120, 20);
            this.edtIRD3.Maximum = new decimal(new int[] { 999999, 0, 0, 0 });
            this.edtIRD3.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.edtIRD3.Value = new decimal(new int[] { 1, 0, 0, 0 });
            this.edtIRD3.Name = "edtIRD3";
            // 
            // cb440Out
            // 
            this.cb440Out.Location = new System.Drawing.Point(12, 114);
            this.cb440Out.Size = new System.Drawing.Size(20, 20);
            this.cb440Out.Name = "cb440Out";
            this.cb440Out.CheckedChanged += new System.EventHandler(this.cb440Out_CheckedChanged);
            // 
            // lb440Out
            // 
            this.lb440Out.Location = new System.Drawing.Point(36, 117);
            this.lb440Out.Size = new System.Drawing.Size(200, 13);
            this.lb440Out.Text = "440-П исх.:";
            this.lb440Out.AutoSize = true;
            this.lb440Out.Name = "lb440Out";
            // 
            // edt440Out
            // 
            this.edt440Out.Location = new System.Drawing.Point(240, 114);
            this.edt440Out.Size = new System.Drawing.Size(120, 20);
            this.edt440Out.Maximum = new decimal(new int[] { 999999, 0, 0, 0 });
            this.edt440Out.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.edt440Out.Value = new decimal(new int[] { 1, 0, 0, 0 });
            this.edt440Out.Name = "edt440Out";
            // 
            // btnSaveCounters
            // 
            this.btnSaveCounters.Location = new System.Drawing.Point(380, 142);
            this.btnSaveCounters.Size = new System.Drawing.Size(160, 24);
            this.btnSaveCounters.Text = "Сохранить счетчики";
            this.btnSaveCounters.Name = "btnSaveCounters";
            this.btnSaveCounters.Click += new System.EventHandler(this.btnSaveCounters_Click);
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(12, 148);
            this.label4.Size = new System.Drawing.Size(360, 13);
            this.label4.Text = "Новые значения счетчиков:";
            this.label4.AutoSize = true;
            this.label4.Name = "label4";
            // 
            // groupBox5
            // 
            this.groupBox5.Controls.Add(this.label16);
            this.groupBox5.Controls.Add(this.label17);
            this.groupBox5.Location = new System.Drawing.Point(8, 196);
            this.groupBox5.Size = new System.Drawing.Size(560, 80);
            this.groupBox5.Text = "Примечание";
            this.groupBox5.Name = "groupBox5";
            // 
            // label16
            // 
            this.label16.Location = new System.Drawing.Point(12, 22);
            this.label16.Size = new System.Drawing.Size(530, 13);
            this.label16.Text = "Отмеченные счетчики записываются в базу по кнопке сохранения.";
            this.label16.AutoSize = true;
            this.label16.Name = "label16";
            // 
            // label17
            // 
            this.label17.Location = new System.Drawing.Point(12, 44);
            this.label17.Size = new System.Drawing.Size(530, 13);
            this.label17.Text = "Неотмеченные счетчики не меняются.";
            this.label17.AutoSize = true;
            this.label17.Name = "label17";
            // 
            // label18
            // 
            this.label18.Location = new System.Drawing.Point(8, 284);
            this.label18.Size = new System.Drawing.Size(560, 13);
            this.label18.Text = "";
            this.label18.Name = "label18";
            // 
            // ctxMenuRules
            // 
            this.ctxMenuRules.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ctxMenuRuleItemActive,
            this.ctxMenuRuleItemPrUp,
            this.ctxMenuRuleItemPrDown,
            this.toolStripMenuItem4,
            this.ctxMenuRuleItemCopy,
            this.ctxMenuRuleItemDel});
            this.ctxMenuRules.Name = "ctxMenuRules";
            this.ctxMenuRules.Opening += new System.ComponentModel.CancelEventHandler(this.ctxMenuRules_Opening);
            this.ctxMenuRules.MouseClick += new System.Windows.Forms.MouseEventHandler(this.ctxMenuRules_MouseClick);
            // 
            // contextMenuEvents
            // 
            this.contextMenuEvents.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ctxItemEvtGr1,
            this.ctxItemGeneratePb1,
            this.ctxItemMakeResponseSmev6952,
            this.ctxItemMakeResponseSmev403,
            this.ctxItemRemoveEvents});
            this.contextMenuEvents.Name = "contextMenuEvents";
            this.contextMenuEvents.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuEvents_Opening);
            // 
            // ctxMenuMessages
            // 
            this.ctxMenuMessages.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ctxMsgItemRecvAgain,
            this.ctxMsgItem1459TrAbsOut,
            this.ctxMsgItemResend,
            this.ctxMsgItemSmevAckResend,
            this.ctxMsgItem4512ClearMessages,
            this.ctxMsgItem4512MoveClosed,
            this.ctxMsgItemDeleteMessages,
            this.ctxMsgSeparator,
            this.ctxMsgItemSelectAll});
            this.ctxMenuMessages.Name = "ctxMenuMessages";
            this.ctxMenuMessages.Opening += new System.ComponentModel.CancelEventHandler(this.ctxMenuMessages_Opening);
            // 
            // ctxMenuTreeEvents
            // 
            this.ctxMenuTreeEvents.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.удалитьФильтрToolStripMenuItem});
            this.ctxMenuTreeEvents.Name = "ctxMenuTreeEvents";
            this.ctxMenuTreeEvents.Opening += new System.ComponentModel.CancelEventHandler(this.ctxMenuTreeEvents_Opening);
            // 
            // ctxMenuTreeMessages
            // 
            this.ctxMenuTreeMessages.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.удалитьФильтрToolStripMenuItem1});
            this.ctxMenuTreeMessages.Name = "ctxMenuTreeMessages";
            // 
            // ctxMenuRuleItemActive
            // 
            this.ctxMenuRuleItemActive.Text = "Сделать активным";
            this.ctxMenuRuleItemActive.Name = "ctxMenuRuleItemActive";
            this.ctxMenuRuleItemActive.Click += new System.EventHandler(this.ctxMenuRuleItemActive_Click);
            // 
            // ctxMenuRuleItemPrUp
            // 
            this.ctxMenuRuleItemPrUp.Text = "Повысить приоритет";
            this.ctxMenuRuleItemPrUp.Name = "ctxMenuRuleItemPrUp";
            this.ctxMenuRuleItemPrUp.Click += new System.EventHandler(this.ctxMenuRuleItemPrUp_Click);
            // 
            // ctxMenuRuleItemPrDown
            // 
            this.ctxMenuRuleItemPrDown.Text = "Понизить приоритет";
            this.ctxMenuRuleItemPrDown.Name = "ctxMenuRuleItemPrDown";
            this.ctxMenuRuleItemPrDown.Click += new System.EventHandler(this.ctxMenuRuleItemPrDown_Click);
            // 
            // toolStripMenuItem4
            // 
            this.toolStripMenuItem4.Name = "toolStripMenuItem4";
            // 
            // ctxMenuRuleItemCopy
            // 
            this.ctxMenuRuleItemCopy.Text = "Копировать правило";
            this.ctxMenuRuleItemCopy.Name = "ctxMenuRuleItemCopy";
            this.ctxMenuRuleItemCopy.Click += new System.EventHandler(this.ctxMenuRuleItemCopy_Click);
            // 
            // ctxMenuRuleItemDel
            // 
            this.ctxMenuRuleItemDel.Text = "Удалить правило";
            this.ctxMenuRuleItemDel.Name = "ctxMenuRuleItemDel";
            this.ctxMenuRuleItemDel.Click += new System.EventHandler(this.ctxMenuRuleItemDel_Click);
            // 
            // ctxItemEvtGr1
            // 
            this.ctxItemEvtGr1.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.CtxItemRestoreInFiles,
            this.CtxItemRepeatFiles,
            this.CtxItemRestoreRtFiles});
            this.ctxItemEvtGr1.Text = "Файлы события";
            this.ctxItemEvtGr1.Name = "ctxItemEvtGr1";
            // 
            // CtxItemRestoreInFiles
            // 
            this.CtxItemRestoreInFiles.Text = "Восстановить входящие файлы";
            this.CtxItemRestoreInFiles.Name = "CtxItemRestoreInFiles";
            this.CtxItemRestoreInFiles.Click += new System.EventHandler(this.CtxItemRestoreInFiles_Click);
            // 
            // CtxItemRepeatFiles
            // 
            this.CtxItemRepeatFiles.Text = "Повторно обработать ошибочные файлы";
            this.CtxItemRepeatFiles.Name = "CtxItemRepeatFiles";
            this.CtxItemRepeatFiles.Click += new System.EventHandler(this.повторноОбработатьОшибочныеФайлыToolStripMenuItem_Click);
            // 
            // CtxItemRestoreRtFiles
            // 
            this.CtxItemRestoreRtFiles.Text = "Восстановить файлы обработки";
            this.CtxItemRestoreRtFiles.Name = "CtxItemRestoreRtFiles";
            this.CtxItemRestoreRtFiles.Click += new System.EventHandler(this.CtxItemRestoreRtFiles_Click);
            // 
            // ctxItemGeneratePb1
            // 
            this.ctxItemGeneratePb1.Text = "Сформировать PB1";
            this.ctxItemGeneratePb1.Name = "ctxItemGeneratePb1";
            this.ctxItemGeneratePb1.Click += new System.EventHandler(this.ctxItemGeneratePb1_Click);
            // 
            // ctxItemMakeResponseSmev6952
            // 
            this.ctxItemMakeResponseSmev6952.Text = "Сформировать ответ СМЭВ (6952)";
            this.ctxItemMakeResponseSmev6952.Name = "ctxItemMakeResponseSmev6952";
            this.ctxItemMakeResponseSmev6952.Click += new System.EventHandler(this.ctxItemMakeResponseSmev6952_Click);
            // 
            // ctxItemMakeResponseSmev403
            // 
            this.ctxItemMakeResponseSmev403.Text = "Сформировать ответ СМЭВ (403)";
            this.ctxItemMakeResponseSmev403.Name = "ctxItemMakeResponseSmev403";
            this.ctxItemMakeResponseSmev403.Click += new System.EventHandler(this.ctxItemMakeResponseSmev403_Click);
            // 
            // ctxItemRemoveEvents
            // 
            this.ctxItemRemoveEvents.Text = "Удалить события";
            this.ctxItemRemoveEvents.Name = "ctxItemRemoveEvents";
            this.ctxItemRemoveEvents.Click += new System.EventHandler(this.ctxItemRemoveEvents_Click);
            // 
            // ctxMsgItemRecvAgain
            // 
            this.ctxMsgItemRecvAgain.Text = "Получить повторно";
            this.ctxMsgItemRecvAgain.Name = "ctxMsgItemRecvAgain";
            this.ctxMsgItemRecvAgain.Click += new System.EventHandler(this.ctxMsgItemRecvAgain_Click);
            // 
            // ctxMsgItem1459TrAbsOut
            // 
            this.ctxMsgItem1459TrAbsOut.Text = "Отправить квитанции";
            this.ctxMsgItem1459TrAbsOut.Name = "ctxMsgItem1459TrAbsOut";
            this.ctxMsgItem1459TrAbsOut.Click += new System.EventHandler(this.ctxMsgItem1459AbsOut_Click);
            // 
            // ctxMsgItemResend
            // 
            this.ctxMsgItemResend.Text = "Отправить повторно";
            this.ctxMsgItemResend.Name = "ctxMsgItemResend";
            this.ctxMsgItemResend.Click += new System.EventHandler(this.ctxMsgItemResend_Click);
            // 
            // ctxMsgItemSmevAckResend
            // 
            this.ctxMsgItemSmevAckResend.Text = "Повторно отправить подтверждение СМЭВ";
            this.ctxMsgItemSmevAckResend.Name = "ctxMsgItemSmevAckResend";
            this.ctxMsgItemSmevAckResend.Click += new System.EventHandler(this.ctxMsgItemSmevAckResend_Click);
            // 
            // ctxMsgItem4512ClearMessages
            // 
            this.ctxMsgItem4512ClearMessages.Text = "Сбросить ошибки";
            this.ctxMsgItem4512ClearMessages.Name = "ctxMsgItem4512ClearMessages";
            this.ctxMsgItem4512ClearMessages.Click += new System.EventHandler(this.ctxMsgItem4512ClearMessages_Click);
            // 
            // ctxMsgItem4512MoveClosed
            // 
            this.ctxMsgItem4512MoveClosed.Text = "Перенести закрытые в архив";
            this.ctxMsgItem4512MoveClosed.Name = "ctxMsgItem4512MoveClosed";
            this.ctxMsgItem4512MoveClosed.Click += new System.EventHandler(this.ctxMsgItem4512MoveClosedMessages_Click);
            // 
            // ctxMsgItemDeleteMessages
            // 
            this.ctxMsgItemDeleteMessages.Text = "Удалить сообщения";
            this.ctxMsgItemDeleteMessages.Name = "ctxMsgItemDeleteMessages";
            this.ctxMsgItemDeleteMessages.Click += new System.EventHandler(this.удалитьСообщенияToolStripMenuItem_Click);
            // 
            // ctxMsgSeparator
            // 
            this.ctxMsgSeparator.Name = "ctxMsgSeparator";
            // 
            // ctxMsgItemSelectAll
            // 
            this.ctxMsgItemSelectAll.Text = "Выделить все";
            this.ctxMsgItemSelectAll.Name = "ctxMsgItemSelectAll";
            this.ctxMsgItemSelectAll.Click += new System.EventHandler(this.ctxMsgItemSelectAll_Click);
            // 
            // удалитьФильтрToolStripMenuItem
            // 
            this.удалитьФильтрToolStripMenuItem.Text = "Удалить фильтр";
            this.удалитьФильтрToolStripMenuItem.Name = "удалитьФильтрToolStripMenuItem";
            this.удалитьФильтрToolStripMenuItem.Click += new System.EventHandler(this.удалитьФильтрToolStripMenuItem_Click);
            // 
            // удалитьФильтрToolStripMenuItem1
            // 
            this.удалитьФильтрToolStripMenuItem1.Text = "Удалить фильтр";
            this.удалитьФильтрToolStripMenuItem1.Name = "удалитьФильтрToolStripMenuItem1";
            this.удалитьФильтрToolStripMenuItem1.Click += new System.EventHandler(this.удалитьФильтрToolStripMenuItem1_Click);
            // 
            // imageListTree
            // 
            this.imageListTree.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imageListTree.ImageSize = new System.Drawing.Size(16, 16);
            this.imageListTree.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // imageListRuleTree
            // 
            this.imageListRuleTree.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imageListRuleTree.ImageSize = new System.Drawing.Size(16, 16);
            this.imageListRuleTree.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // imageListEvents
            // 
            this.imageListEvents.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imageListEvents.ImageSize = new System.Drawing.Size(16, 16);
            this.imageListEvents.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // imageListEvts
            // 
            this.imageListEvts.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imageListEvts.ImageSize = new System.Drawing.Size(16, 16);
            this.imageListEvts.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // imageList1
            // 
            this.imageList1.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imageList1.ImageSize = new System.Drawing.Size(16, 16);
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // imageListFns
            // 
            this.imageListFns.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imageListFns.ImageSize = new System.Drawing.Size(16, 16);
            this.imageListFns.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // imageListFnsTree
            // 
            this.imageListFnsTree.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imageListFnsTree.ImageSize = new System.Drawing.Size(16, 16);
            this.imageListFnsTree.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // imageList4512
            // 
            this.imageList4512.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imageList4512.ImageSize = new System.Drawing.Size(16, 16);
            this.imageList4512.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // imageList4512Tree
            // 
            this.imageList4512Tree.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imageList4512Tree.ImageSize = new System.Drawing.Size(16, 16);
            this.imageList4512Tree.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // imageList1459
            // 
            this.imageList1459.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imageList1459.ImageSize = new System.Drawing.Size(16, 16);
            this.imageList1459.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // imageList1459Tree
            // 
            this.imageList1459Tree.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imageList1459Tree.ImageSize = new System.Drawing.Size(16, 16);
            this.imageList1459Tree.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // imageListKyc
            // 
            this.imageListKyc.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imageListKyc.ImageSize = new System.Drawing.Size(16, 16);
            this.imageListKyc.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // imageListP5Tree
            // 
            this.imageListP5Tree.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imageListP5Tree.ImageSize = new System.Drawing.Size(16, 16);
            this.imageListP5Tree.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // imageList5930
            // 
            this.imageList5930.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imageList5930.ImageSize = new System.Drawing.Size(16, 16);
            this.imageList5930.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // xmlOpenDialog
            // 
            this.xmlOpenDialog.Filter = "XML|*.xml|Все файлы|*.*";
            // 
            // CFormIxvoBex
            // 
            this.Controls.Add(this.split_main);
            this.Controls.Add(this.tool_strip_main_left);
            this.Controls.Add(this.tool_strip_main);
            this.Controls.Add(this.menuStrip1);
            this.Controls.Add(this.MainStatusBar);
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1200, 760);
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "CFormIxvoBex";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "CFormIxvoBex";
            this.Load += new System.EventHandler(this.CFormIxvoBex_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.CFormIxvoBex_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.edt440Out)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.edtIRD3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.edtIRD2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.edtIRD)).EndInit();
            this.split_msgs.Panel1.ResumeLayout(false);
            this.split_msgs.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.split_msgs)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.edt_evt_icon)).EndInit();
            this.split_evts.Panel1.ResumeLayout(false);
            this.split_evts.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.split_evts)).EndInit();
            this.split_main.Panel1.ResumeLayout(false);
            this.split_main.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.split_main)).EndInit();
            this.ctxMenuTreeMessages.ResumeLayout(false);
            this.ctxMenuTreeEvents.ResumeLayout(false);
            this.ctxMenuMessages.ResumeLayout(false);
            this.contextMenuEvents.ResumeLayout(false);
            this.ctxMenuRules.ResumeLayout(false);
            this.groupBox5.ResumeLayout(false);
            this.groupBox5.PerformLayout();
            this.groupBox4.ResumeLayout(false);
            this.groupBox4.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBoxSchedule.ResumeLayout(false);
            this.groupBoxSchedule.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.toolStripOperations.ResumeLayout(false);
            this.toolStripOperations.PerformLayout();
            this.tabPageCounters.ResumeLayout(false);
            this.tabPageCounters.PerformLayout();
            this.tabPage4.ResumeLayout(false);
            this.tabPage4.PerformLayout();
            this.tabPage3.ResumeLayout(false);
            this.tabPage3.PerformLayout();
            this.tab_rule_prop.ResumeLayout(false);
            this.tab_rule_prop.PerformLayout();
            this.toolStripRule.ResumeLayout(false);
            this.toolStripRule.PerformLayout();
            this.tab_curr_rule.ResumeLayout(false);
            this.toolStrip5930Elem.ResumeLayout(false);
            this.toolStrip5930Elem.PerformLayout();
            this.tabPage5930File.ResumeLayout(false);
            this.tabPage5930File.PerformLayout();
            this.tabPage5930Prop.ResumeLayout(false);
            this.tabPage5930Prop.PerformLayout();
            this.tabRight5930.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage1.PerformLayout();
            this.tabRightKyc.ResumeLayout(false);
            this.tabPage6.ResumeLayout(false);
            this.tabPage6.PerformLayout();
            this.tab_page_1459.ResumeLayout(false);
            this.tab_page_1459.PerformLayout();
            this.tabRight1459.ResumeLayout(false);
            this.tabPage5.ResumeLayout(false);
            this.tabPage5.PerformLayout();
            this.tabPage2.ResumeLayout(false);
            this.tabPage2.PerformLayout();
            this.tabRight4512.ResumeLayout(false);
            this.fnsFileTab.ResumeLayout(false);
            this.fnsFileTab.PerformLayout();
            this.fnsPropTab.ResumeLayout(false);
            this.fnsPropTab.PerformLayout();
            this.tabControlRightFns.ResumeLayout(false);
            this.toolStripMpsoAtts.ResumeLayout(false);
            this.toolStripMpsoAtts.PerformLayout();
            this.panelIes2.ResumeLayout(false);
            this.panelIes2.PerformLayout();
            this.panelIes1.ResumeLayout(false);
            this.panelIes1.PerformLayout();
            this.grpBoxIes1.ResumeLayout(false);
            this.grpBoxIes1.PerformLayout();
            this.grpBoxIes2.ResumeLayout(false);
            this.grpBoxIes2.PerformLayout();
            this.panelPropBtns.ResumeLayout(false);
            this.panelPropBtns.PerformLayout();
            this.TabAttachments.ResumeLayout(false);
            this.TabAttachments.PerformLayout();
            this.TabPKvit.ResumeLayout(false);
            this.TabPKvit.PerformLayout();
            this.TabPageFContent.ResumeLayout(false);
            this.TabPageFContent.PerformLayout();
            this.TabPBaseProp.ResumeLayout(false);
            this.TabPBaseProp.PerformLayout();
            this.FPropTab.ResumeLayout(false);
            this.tabPageNULL.ResumeLayout(false);
            this.tabPageNULL.PerformLayout();
            this.tabPage5930.ResumeLayout(false);
            this.tabPage5930.PerformLayout();
            this.tabPageKyc.ResumeLayout(false);
            this.tabPageKyc.PerformLayout();
            this.tabPageInfo1459.ResumeLayout(false);
            this.tabPageInfo1459.PerformLayout();
            this.tabPageInfo4512.ResumeLayout(false);
            this.tabPageInfo4512.PerformLayout();
            this.tabPageInfoFNS.ResumeLayout(false);
            this.tabPageInfoFNS.PerformLayout();
            this.tabPageInfoPIF.ResumeLayout(false);
            this.tabPageInfoPIF.PerformLayout();
            this.tabPageInfoMPSO.ResumeLayout(false);
            this.tabPageInfoMPSO.PerformLayout();
            this.tab_main_info.ResumeLayout(false);
            this.tool_strip_messages.ResumeLayout(false);
            this.tool_strip_messages.PerformLayout();
            this.split_msgs.ResumeLayout(false);
            this.toolStripEvtFile.ResumeLayout(false);
            this.toolStripEvtFile.PerformLayout();
            this.tabPageEvtFiles.ResumeLayout(false);
            this.tabPageEvtFiles.PerformLayout();
            this.tabPageEvtProps.ResumeLayout(false);
            this.tabPageEvtProps.PerformLayout();
            this.tabEvtProps.ResumeLayout(false);
            this.tool_strip_events.ResumeLayout(false);
            this.tool_strip_events.PerformLayout();
            this.split_evts.ResumeLayout(false);
            this.tab_main_rules.ResumeLayout(false);
            this.tab_main_rules.PerformLayout();
            this.tab_main_msgs.ResumeLayout(false);
            this.tab_main_msgs.PerformLayout();
            this.tab_main_evts.ResumeLayout(false);
            this.tab_main_evts.PerformLayout();
            this.toolStripTreeRules.ResumeLayout(false);
            this.toolStripTreeRules.PerformLayout();
            this.tab_tree_rules.ResumeLayout(false);
            this.tab_tree_rules.PerformLayout();
            this.tab_tree_msgs.ResumeLayout(false);
            this.tab_tree_msgs.PerformLayout();
            this.tab_tree_evts.ResumeLayout(false);
            this.tab_tree_evts.PerformLayout();
            this.tabWOH_right.ResumeLayout(false);
            this.tab_main_tree.ResumeLayout(false);
            this.MainStatusBar.ResumeLayout(false);
            this.MainStatusBar.PerformLayout();
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.tool_strip_main.ResumeLayout(false);
            this.tool_strip_main.PerformLayout();
            this.tool_strip_main_left.ResumeLayout(false);
            this.tool_strip_main_left.PerformLayout();
            this.split_main.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        // Layout containers that only the designer part uses.
        private System.Windows.Forms.SplitContainer split_evts;
        private System.Windows.Forms.SplitContainer split_msgs;
        private System.Windows.Forms.Panel panelPropBtns;
        private System.Windows.Forms.Panel panelIes1;
        private System.Windows.Forms.Panel panelIes2;
    }
}
