namespace ixvobex
{
    partial class CFormWerba
    {
        /// <summary>
        /// Метод для поддержки дизайнера - не изменяйте
        /// содержимое этого метода с помощью редактора кода.
        /// </summary>
        private void InitializeComponentPart5()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CFormWerba));
            // 
            // cbEdtAzvBackupOutKvitFiles
            // 
            this.cbEdtAzvBackupOutKvitFiles.Location = new System.Drawing.Point(14, 162);
            this.cbEdtAzvBackupOutKvitFiles.Name = "cbEdtAzvBackupOutKvitFiles";
            this.cbEdtAzvBackupOutKvitFiles.Size = new System.Drawing.Size(357, 17);
            this.cbEdtAzvBackupOutKvitFiles.TabIndex = 63;
            this.cbEdtAzvBackupOutKvitFiles.Text = "Сохранять файлы ответных статусов по исходящим сообшениям";
            this.cbEdtAzvBackupOutKvitFiles.UseVisualStyleBackColor = true;
            // 
            // cbEdtAzvBackupOutMsg
            // 
            this.cbEdtAzvBackupOutMsg.AutoSize = true;
            this.cbEdtAzvBackupOutMsg.Checked = true;
            this.cbEdtAzvBackupOutMsg.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbEdtAzvBackupOutMsg.Enabled = false;
            this.cbEdtAzvBackupOutMsg.Location = new System.Drawing.Point(16, 116);
            this.cbEdtAzvBackupOutMsg.Name = "cbEdtAzvBackupOutMsg";
            this.cbEdtAzvBackupOutMsg.Size = new System.Drawing.Size(253, 17);
            this.cbEdtAzvBackupOutMsg.TabIndex = 62;
            this.cbEdtAzvBackupOutMsg.Text = "Исходящие сообщения (в том числе архивы)";
            this.cbEdtAzvBackupOutMsg.UseVisualStyleBackColor = true;
            // 
            // cbEdtAzvBackupInMsg
            // 
            this.cbEdtAzvBackupInMsg.AutoSize = true;
            this.cbEdtAzvBackupInMsg.Checked = true;
            this.cbEdtAzvBackupInMsg.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbEdtAzvBackupInMsg.Enabled = false;
            this.cbEdtAzvBackupInMsg.Location = new System.Drawing.Point(15, 20);
            this.cbEdtAzvBackupInMsg.Name = "cbEdtAzvBackupInMsg";
            this.cbEdtAzvBackupInMsg.Size = new System.Drawing.Size(301, 17);
            this.cbEdtAzvBackupInMsg.TabIndex = 61;
            this.cbEdtAzvBackupInMsg.Text = "Путь бэкапа входящих сообщений (запросы выписок)";
            this.cbEdtAzvBackupInMsg.UseVisualStyleBackColor = true;
            // 
            // cbEdtAzvBackupInKvit
            // 
            this.cbEdtAzvBackupInKvit.AutoSize = true;
            this.cbEdtAzvBackupInKvit.Checked = true;
            this.cbEdtAzvBackupInKvit.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbEdtAzvBackupInKvit.Enabled = false;
            this.cbEdtAzvBackupInKvit.Location = new System.Drawing.Point(14, 70);
            this.cbEdtAzvBackupInKvit.Name = "cbEdtAzvBackupInKvit";
            this.cbEdtAzvBackupInKvit.Size = new System.Drawing.Size(308, 17);
            this.cbEdtAzvBackupInKvit.TabIndex = 60;
            this.cbEdtAzvBackupInKvit.Text = "Путь бэкапа входящих квитанций (IESr2Protocol, ZKZ_*)";
            this.cbEdtAzvBackupInKvit.UseVisualStyleBackColor = true;
            // 
            // edtAzvBackupOutKvitFiles
            // 
            this.edtAzvBackupOutKvitFiles.DetectUrls = false;
            this.edtAzvBackupOutKvitFiles.Location = new System.Drawing.Point(14, 185);
            this.edtAzvBackupOutKvitFiles.Multiline = false;
            this.edtAzvBackupOutKvitFiles.Name = "edtAzvBackupOutKvitFiles";
            this.edtAzvBackupOutKvitFiles.Size = new System.Drawing.Size(888, 20);
            this.edtAzvBackupOutKvitFiles.TabIndex = 59;
            this.edtAzvBackupOutKvitFiles.Text = "";
            this.edtAzvBackupOutKvitFiles.WordWrap = false;
            // 
            // edtAzvBackupOutMsg
            // 
            this.edtAzvBackupOutMsg.DetectUrls = false;
            this.edtAzvBackupOutMsg.Location = new System.Drawing.Point(15, 136);
            this.edtAzvBackupOutMsg.Multiline = false;
            this.edtAzvBackupOutMsg.Name = "edtAzvBackupOutMsg";
            this.edtAzvBackupOutMsg.Size = new System.Drawing.Size(888, 20);
            this.edtAzvBackupOutMsg.TabIndex = 58;
            this.edtAzvBackupOutMsg.Text = "";
            this.edtAzvBackupOutMsg.WordWrap = false;
            // 
            // edtAzvBackupInMsg
            // 
            this.edtAzvBackupInMsg.DetectUrls = false;
            this.edtAzvBackupInMsg.Location = new System.Drawing.Point(15, 43);
            this.edtAzvBackupInMsg.Multiline = false;
            this.edtAzvBackupInMsg.Name = "edtAzvBackupInMsg";
            this.edtAzvBackupInMsg.Size = new System.Drawing.Size(888, 20);
            this.edtAzvBackupInMsg.TabIndex = 57;
            this.edtAzvBackupInMsg.Text = "";
            this.edtAzvBackupInMsg.WordWrap = false;
            // 
            // edtAzvBackupInKvit
            // 
            this.edtAzvBackupInKvit.DetectUrls = false;
            this.edtAzvBackupInKvit.Location = new System.Drawing.Point(14, 89);
            this.edtAzvBackupInKvit.Multiline = false;
            this.edtAzvBackupInKvit.Name = "edtAzvBackupInKvit";
            this.edtAzvBackupInKvit.Size = new System.Drawing.Size(888, 20);
            this.edtAzvBackupInKvit.TabIndex = 56;
            this.edtAzvBackupInKvit.Text = "";
            this.edtAzvBackupInKvit.WordWrap = false;
            // 
            // tabPageLog
            // 
            this.tabPageLog.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.tabPageLog.Controls.Add(this.groupBox4);
            this.tabPageLog.Location = new System.Drawing.Point(4, 22);
            this.tabPageLog.Name = "tabPageLog";
            this.tabPageLog.Size = new System.Drawing.Size(986, 555);
            this.tabPageLog.TabIndex = 4;
            this.tabPageLog.Text = "Логирование";
            this.tabPageLog.UseVisualStyleBackColor = true;
            // 
            // groupBox4
            // 
            this.groupBox4.Controls.Add(this.cbLogModeTrace);
            this.groupBox4.Controls.Add(this.label52);
            this.groupBox4.Controls.Add(this.edtEventsListLimit);
            this.groupBox4.Controls.Add(this.lbLogDayDepth);
            this.groupBox4.Controls.Add(this.cmbLogDayDepth);
            this.groupBox4.Controls.Add(this.lbLogWarning);
            this.groupBox4.Location = new System.Drawing.Point(33, 32);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new System.Drawing.Size(454, 354);
            this.groupBox4.TabIndex = 2;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "Параметры логирования службы RCollector";
            // 
            // cbLogModeTrace
            // 
            this.cbLogModeTrace.AutoSize = true;
            this.cbLogModeTrace.Location = new System.Drawing.Point(30, 69);
            this.cbLogModeTrace.Name = "cbLogModeTrace";
            this.cbLogModeTrace.Size = new System.Drawing.Size(100, 17);
            this.cbLogModeTrace.TabIndex = 5;
            this.cbLogModeTrace.Text = "Режим TRACE";
            this.cbLogModeTrace.UseVisualStyleBackColor = true;
            this.cbLogModeTrace.CheckedChanged += new System.EventHandler(this.cbLogModeTrace_CheckedChanged);
            // 
            // label52
            // 
            this.label52.Location = new System.Drawing.Point(27, 148);
            this.label52.Name = "label52";
            this.label52.Size = new System.Drawing.Size(293, 41);
            this.label52.TabIndex = 4;
            this.label52.Text = "Ограничение на количество отображаемых сообщений в журнале событий (по умолчанию" +
    " - 60000)";
            // 
            // edtEventsListLimit
            // 
            this.edtEventsListLimit.Increment = new decimal(new int[] {
            1000,
            0,
            0,
            0});
            this.edtEventsListLimit.Location = new System.Drawing.Point(335, 148);
            this.edtEventsListLimit.Maximum = new decimal(new int[] {
            200000,
            0,
            0,
            0});
            this.edtEventsListLimit.Minimum = new decimal(new int[] {
            3000,
            0,
            0,
            0});
            this.edtEventsListLimit.Name = "edtEventsListLimit";
            this.edtEventsListLimit.Size = new System.Drawing.Size(87, 20);
            this.edtEventsListLimit.TabIndex = 3;
            this.edtEventsListLimit.Value = new decimal(new int[] {
            60000,
            0,
            0,
            0});
            // 
            // lbLogDayDepth
            // 
            this.lbLogDayDepth.AutoSize = true;
            this.lbLogDayDepth.Location = new System.Drawing.Point(146, 69);
            this.lbLogDayDepth.Name = "lbLogDayDepth";
            this.lbLogDayDepth.Size = new System.Drawing.Size(149, 13);
            this.lbLogDayDepth.TabIndex = 2;
            this.lbLogDayDepth.Text = "Глубина логирования (дней)";
            // 
            // cmbLogDayDepth
            // 
            this.cmbLogDayDepth.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbLogDayDepth.FormattingEnabled = true;
            this.cmbLogDayDepth.Items.AddRange(new object[] {
            "5",
            "10",
            "20",
            "30"});
            this.cmbLogDayDepth.Location = new System.Drawing.Point(301, 66);
            this.cmbLogDayDepth.Name = "cmbLogDayDepth";
            this.cmbLogDayDepth.Size = new System.Drawing.Size(121, 21);
            this.cmbLogDayDepth.TabIndex = 1;
            this.cmbLogDayDepth.SelectedIndexChanged += new System.EventHandler(this.cmbLogDayDepth_SelectedIndexChanged);
            // 
            // lbLogWarning
            // 
            this.lbLogWarning.ForeColor = System.Drawing.Color.Red;
            this.lbLogWarning.Location = new System.Drawing.Point(27, 27);
            this.lbLogWarning.Name = "lbLogWarning";
            this.lbLogWarning.Size = new System.Drawing.Size(343, 41);
            this.lbLogWarning.TabIndex = 0;
            this.lbLogWarning.Text = "Не удалось прочитать настроечный файл, возможно служба RCollector не установлена" +
    " на данном компьютере";
            this.lbLogWarning.Visible = false;
            // 
            // tabPageNotes
            // 
            this.tabPageNotes.Controls.Add(this.tabControl1);
            this.tabPageNotes.Location = new System.Drawing.Point(4, 22);
            this.tabPageNotes.Name = "tabPageNotes";
            this.tabPageNotes.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageNotes.Size = new System.Drawing.Size(986, 555);
            this.tabPageNotes.TabIndex = 6;
            this.tabPageNotes.Text = "Уведомления";
            this.tabPageNotes.UseVisualStyleBackColor = true;
            this.tabPageNotes.Enter += new System.EventHandler(this.tabPageNotes_Enter);
            // 
            // tabControl1
            // 
            this.tabControl1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Location = new System.Drawing.Point(3, 6);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(980, 549);
            this.tabControl1.TabIndex = 4;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.gb_notify_tree);
            this.tabPage1.Controls.Add(this.gpBoxNotifycations);
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(972, 523);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "Конфигурация уведомлений";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // gb_notify_tree
            // 
            this.gb_notify_tree.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.gb_notify_tree.Controls.Add(this.toolStripTreeNotes);
            this.gb_notify_tree.Controls.Add(this.treeNotifications);
            this.gb_notify_tree.Location = new System.Drawing.Point(3, 0);
            this.gb_notify_tree.Name = "gb_notify_tree";
            this.gb_notify_tree.Size = new System.Drawing.Size(367, 518);
            this.gb_notify_tree.TabIndex = 4;
            this.gb_notify_tree.TabStop = false;
            // 
            // toolStripTreeNotes
            // 
            this.toolStripTreeNotes.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolBtnNoteAdd,
            this.toolBtnNoteDel,
            this.toolBtnPifDaily});
            this.toolStripTreeNotes.Location = new System.Drawing.Point(3, 16);
            this.toolStripTreeNotes.Name = "toolStripTreeNotes";
            this.toolStripTreeNotes.Size = new System.Drawing.Size(361, 25);
            this.toolStripTreeNotes.TabIndex = 0;
            this.toolStripTreeNotes.Text = "toolStrip3";
            // 
            // toolBtnNoteAdd
            // 
            this.toolBtnNoteAdd.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolBtnNoteAdd.Image = ((System.Drawing.Image)(resources.GetObject("toolBtnNoteAdd.Image")));
            this.toolBtnNoteAdd.ImageTransparentColor = System.Drawing.Color.White;
            this.toolBtnNoteAdd.Name = "toolBtnNoteAdd";
            this.toolBtnNoteAdd.Size = new System.Drawing.Size(23, 22);
            this.toolBtnNoteAdd.Text = "Добавить элемент";
            this.toolBtnNoteAdd.Click += new System.EventHandler(this.toolBtnNoteAdd_Click);
            // 
            // toolBtnNoteDel
            // 
            this.toolBtnNoteDel.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolBtnNoteDel.Image = ((System.Drawing.Image)(resources.GetObject("toolBtnNoteDel.Image")));
            this.toolBtnNoteDel.ImageTransparentColor = System.Drawing.Color.White;
            this.toolBtnNoteDel.Name = "toolBtnNoteDel";
            this.toolBtnNoteDel.Size = new System.Drawing.Size(23, 22);
            this.toolBtnNoteDel.Text = "Удалить элемент";
            this.toolBtnNoteDel.Click += new System.EventHandler(this.toolBtnNoteDel_Click);
            // 
            // toolBtnPifDaily
            // 
            this.toolBtnPifDaily.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolBtnPifDaily.Image = ((System.Drawing.Image)(resources.GetObject("toolBtnPifDaily.Image")));
            this.toolBtnPifDaily.ImageTransparentColor = System.Drawing.Color.White;
            this.toolBtnPifDaily.Name = "toolBtnPifDaily";
            this.toolBtnPifDaily.Size = new System.Drawing.Size(23, 22);
            this.toolBtnPifDaily.Text = "Добавить суточный отчет";
            // 
            // treeNotifications
            // 
            this.treeNotifications.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.treeNotifications.ImageIndex = 0;
            this.treeNotifications.ImageList = this.imageListNotyTree;
            this.treeNotifications.Location = new System.Drawing.Point(6, 44);
            this.treeNotifications.Name = "treeNotifications";
            this.treeNotifications.SelectedImageIndex = 0;
            this.treeNotifications.Size = new System.Drawing.Size(355, 468);
            this.treeNotifications.TabIndex = 1;
            this.treeNotifications.BeforeSelect += new System.Windows.Forms.TreeViewCancelEventHandler(this.treeNotifications_BeforeSelect);
            this.treeNotifications.NodeMouseClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.treeNotifications_NodeMouseClick);
            this.treeNotifications.MouseUp += new System.Windows.Forms.MouseEventHandler(this.treeNotifications_MouseUp);
            // 
            // gpBoxNotifycations
            // 
            this.gpBoxNotifycations.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.gpBoxNotifycations.Controls.Add(this.tabNoteProps);
            this.gpBoxNotifycations.Controls.Add(this.cbUseNoteSubject);
            this.gpBoxNotifycations.Controls.Add(this.edtNoteSubject);
            this.gpBoxNotifycations.Controls.Add(this.cbUseOwnNotAddr);
            this.gpBoxNotifycations.Controls.Add(this.edtNoteAddrTo);
            this.gpBoxNotifycations.Controls.Add(this.toolStripEdtNote);
            this.gpBoxNotifycations.Controls.Add(this.edtNot_name);
            this.gpBoxNotifycations.Controls.Add(this.cbNotifyActive);
            this.gpBoxNotifycations.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.gpBoxNotifycations.Location = new System.Drawing.Point(376, 0);
            this.gpBoxNotifycations.Name = "gpBoxNotifycations";
            this.gpBoxNotifycations.Size = new System.Drawing.Size(593, 512);
            this.gpBoxNotifycations.TabIndex = 2;
            this.gpBoxNotifycations.TabStop = false;
            this.gpBoxNotifycations.Enter += new System.EventHandler(this.gpBoxNotifycations_Enter);
            // 
            // tabNoteProps
            // 
            this.tabNoteProps.Controls.Add(this.tabNull);
            this.tabNoteProps.Controls.Add(this.tabBasic);
            this.tabNoteProps.Controls.Add(this.tabMpsoCal);
            this.tabNoteProps.Controls.Add(this.tabPif);
            this.tabNoteProps.Controls.Add(this.tabFns440);
            this.tabNoteProps.Controls.Add(this.tabFns4512);
            this.tabNoteProps.Controls.Add(this.tabCb550);
            this.tabNoteProps.Controls.Add(this.tabRuntError);
            this.tabNoteProps.Controls.Add(this.tabFts1459);
            this.tabNoteProps.Controls.Add(this.tabKyc);
            this.tabNoteProps.Controls.Add(this.tab4936);
            this.tabNoteProps.Controls.Add(this.tabPageWE);
            this.tabNoteProps.Controls.Add(this.tabPageDelta);
            this.tabNoteProps.Controls.Add(this.tabPage5930);
            this.tabNoteProps.Controls.Add(this.tabPageAZV);
            this.tabNoteProps.Controls.Add(this.tabPageEPVV);
            this.tabNoteProps.Controls.Add(this.tabPageZBRBraririo);
            this.tabNoteProps.Controls.Add(this.tabPageRFoiv);
            this.tabNoteProps.Controls.Add(this.tabPageSFR2207);
            this.tabNoteProps.Controls.Add(this.tabPageFns211);
            this.tabNoteProps.Controls.Add(this.tabPageNoteVbk181);
            this.tabNoteProps.Controls.Add(this.tabPageNoteNbki);
            this.tabNoteProps.Controls.Add(this.tabPageNotariat);
            this.tabNoteProps.Location = new System.Drawing.Point(6, 172);
            this.tabNoteProps.Name = "tabNoteProps";
            this.tabNoteProps.SelectedIndex = 0;
            this.tabNoteProps.Size = new System.Drawing.Size(580, 311);
            this.tabNoteProps.TabIndex = 0;
            // 
            // tabNull
            // 
            this.tabNull.Location = new System.Drawing.Point(4, 22);
            this.tabNull.Name = "tabNull";
            this.tabNull.Size = new System.Drawing.Size(572, 285);
            this.tabNull.TabIndex = 3;
            this.tabNull.Text = "Null";
            this.tabNull.UseVisualStyleBackColor = true;
            // 
            // tabBasic
            // 
            this.tabBasic.Controls.Add(this.cbNoteIesError);
            this.tabBasic.Controls.Add(this.cbNoteIesOk);
            this.tabBasic.Controls.Add(this.cbNoteIesWarn);
            this.tabBasic.Location = new System.Drawing.Point(4, 22);
            this.tabBasic.Name = "tabBasic";
            this.tabBasic.Padding = new System.Windows.Forms.Padding(3);
            this.tabBasic.Size = new System.Drawing.Size(572, 285);
            this.tabBasic.TabIndex = 0;
            this.tabBasic.Text = "basic";
            this.tabBasic.UseVisualStyleBackColor = true;
            // 
            // cbNoteIesError
            // 
            this.cbNoteIesError.AutoSize = true;
            this.cbNoteIesError.Location = new System.Drawing.Point(20, 6);
            this.cbNoteIesError.Name = "cbNoteIesError";
            this.cbNoteIesError.Size = new System.Drawing.Size(176, 17);
            this.cbNoteIesError.TabIndex = 3;
            this.cbNoteIesError.Text = "Уведомлять в случае ошибки";
            this.cbNoteIesError.UseVisualStyleBackColor = true;
            // 
            // cbNoteIesOk
            // 
            this.cbNoteIesOk.AutoSize = true;
            this.cbNoteIesOk.Location = new System.Drawing.Point(20, 29);
            this.cbNoteIesOk.Name = "cbNoteIesOk";
            this.cbNoteIesOk.Size = new System.Drawing.Size(259, 17);
            this.cbNoteIesOk.TabIndex = 5;
            this.cbNoteIesOk.Text = "Уведомлять в случае положительного ответа";
            this.cbNoteIesOk.UseVisualStyleBackColor = true;
            // 
            // cbNoteIesWarn
            // 
            this.cbNoteIesWarn.AutoSize = true;
            this.cbNoteIesWarn.Location = new System.Drawing.Point(20, 52);
            this.cbNoteIesWarn.Name = "cbNoteIesWarn";
            this.cbNoteIesWarn.Size = new System.Drawing.Size(223, 17);
            this.cbNoteIesWarn.TabIndex = 4;
            this.cbNoteIesWarn.Text = "Уведомлять в случае предупреждения";
            this.cbNoteIesWarn.UseVisualStyleBackColor = true;
            // 
            // tabMpsoCal
            // 
            this.tabMpsoCal.Controls.Add(this.lbBefore2);
            this.tabMpsoCal.Controls.Add(this.lbBefore1);
            this.tabMpsoCal.Controls.Add(this.gbNotesForm);
            this.tabMpsoCal.Controls.Add(this.EdtBeforeDays);
            this.tabMpsoCal.Location = new System.Drawing.Point(4, 22);
            this.tabMpsoCal.Name = "tabMpsoCal";
            this.tabMpsoCal.Size = new System.Drawing.Size(572, 285);
            this.tabMpsoCal.TabIndex = 2;
            this.tabMpsoCal.Text = "MpsoCalendar";
            this.tabMpsoCal.UseVisualStyleBackColor = true;
            // 
            // lbBefore2
            // 
            this.lbBefore2.AutoSize = true;
            this.lbBefore2.Location = new System.Drawing.Point(166, 10);
            this.lbBefore2.Name = "lbBefore2";
            this.lbBefore2.Size = new System.Drawing.Size(143, 13);
            this.lbBefore2.TabIndex = 10;
            this.lbBefore2.Text = "дня до крайнего дня сдачи";
            // 
            // lbBefore1
            // 
            this.lbBefore1.AutoSize = true;
            this.lbBefore1.Location = new System.Drawing.Point(17, 10);
            this.lbBefore1.Name = "lbBefore1";
            this.lbBefore1.Size = new System.Drawing.Size(79, 13);
            this.lbBefore1.TabIndex = 9;
            this.lbBefore1.Text = "Напомнить за";
            // 
            // gbNotesForm
            // 
            this.gbNotesForm.Controls.Add(this.CmbRepeatFormNotes);
            this.gbNotesForm.Location = new System.Drawing.Point(20, 34);
            this.gbNotesForm.Name = "gbNotesForm";
            this.gbNotesForm.Size = new System.Drawing.Size(373, 43);
            this.gbNotesForm.TabIndex = 12;
            this.gbNotesForm.TabStop = false;
            this.gbNotesForm.Text = "Повторные уведомления (только в рабочие дни):";
            // 
            // CmbRepeatFormNotes
            // 
            this.CmbRepeatFormNotes.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.CmbRepeatFormNotes.FormattingEnabled = true;
            this.CmbRepeatFormNotes.Items.AddRange(new object[] {
            "Не уведомлять",
            "Ежедневно",
            "Каждые 2-суток ",
            "Каждые 3-суток",
            "Каждые 5-суток",
            "Каждые 7-суток",
            "Каждые 10-суток"});
            this.CmbRepeatFormNotes.Location = new System.Drawing.Point(36, 16);
            this.CmbRepeatFormNotes.Name = "CmbRepeatFormNotes";
            this.CmbRepeatFormNotes.Size = new System.Drawing.Size(300, 21);
            this.CmbRepeatFormNotes.TabIndex = 11;
            // 
            // EdtBeforeDays
            // 
            this.EdtBeforeDays.Location = new System.Drawing.Point(106, 8);
            this.EdtBeforeDays.Name = "EdtBeforeDays";
            this.EdtBeforeDays.Size = new System.Drawing.Size(54, 20);
            this.EdtBeforeDays.TabIndex = 8;
            // 
            // tabPif
            // 
            this.tabPif.Controls.Add(this.cbNoteErrorPif);
            this.tabPif.Controls.Add(this.cbPifDelta);
            this.tabPif.Controls.Add(this.edtPifDailyTime);
            this.tabPif.Controls.Add(this.edtDeltaPifParams);
            this.tabPif.Controls.Add(this.lbDeltaPif);
            this.tabPif.Controls.Add(this.lbPifDaily);
            this.tabPif.Location = new System.Drawing.Point(4, 22);
            this.tabPif.Name = "tabPif";
            this.tabPif.Padding = new System.Windows.Forms.Padding(3);
            this.tabPif.Size = new System.Drawing.Size(572, 285);
            this.tabPif.TabIndex = 1;
            this.tabPif.Text = "tabPifs";
            this.tabPif.UseVisualStyleBackColor = true;
            // 
            // cbNoteErrorPif
            // 
            this.cbNoteErrorPif.AutoSize = true;
            this.cbNoteErrorPif.Location = new System.Drawing.Point(20, 19);
            this.cbNoteErrorPif.Name = "cbNoteErrorPif";
            this.cbNoteErrorPif.Size = new System.Drawing.Size(176, 17);
            this.cbNoteErrorPif.TabIndex = 18;
            this.cbNoteErrorPif.Text = "Уведомлять в случае ошибки";
            this.cbNoteErrorPif.UseVisualStyleBackColor = true;
            // 
            // cbPifDelta
            // 
            this.cbPifDelta.AutoSize = true;
            this.cbPifDelta.Location = new System.Drawing.Point(22, 31);
            this.cbPifDelta.Name = "cbPifDelta";
            this.cbPifDelta.Size = new System.Drawing.Size(15, 14);
            this.cbPifDelta.TabIndex = 17;
            this.cbPifDelta.UseVisualStyleBackColor = true;
            this.cbPifDelta.CheckStateChanged += new System.EventHandler(this.cbPifDelta_CheckStateChanged);
            // 
            // edtPifDailyTime
            // 
            this.edtPifDailyTime.Location = new System.Drawing.Point(149, 0);
            this.edtPifDailyTime.Mask = "00:00";
            this.edtPifDailyTime.Name = "edtPifDailyTime";
            this.edtPifDailyTime.Size = new System.Drawing.Size(52, 20);
            this.edtPifDailyTime.TabIndex = 13;
            this.edtPifDailyTime.ValidatingType = typeof(System.DateTime);
            // 
            // edtDeltaPifParams
            // 
            this.edtDeltaPifParams.Location = new System.Drawing.Point(389, 28);
            this.edtDeltaPifParams.Mask = "00:00";
            this.edtDeltaPifParams.Name = "edtDeltaPifParams";
            this.edtDeltaPifParams.Size = new System.Drawing.Size(52, 20);
            this.edtDeltaPifParams.TabIndex = 15;
            this.edtDeltaPifParams.ValidatingType = typeof(System.DateTime);
            // 
            // lbDeltaPif
            // 
            this.lbDeltaPif.AutoSize = true;
            this.lbDeltaPif.Location = new System.Drawing.Point(36, 31);
            this.lbDeltaPif.Name = "lbDeltaPif";
            this.lbDeltaPif.Size = new System.Drawing.Size(347, 13);
            this.lbDeltaPif.TabIndex = 16;
            this.lbDeltaPif.Text = "Высылать предварительный отчет после начала отправки, спустя:";
            // 
            // lbPifDaily
            // 
            this.lbPifDaily.AutoSize = true;
            this.lbPifDaily.Location = new System.Drawing.Point(17, 3);
            this.lbPifDaily.Name = "lbPifDaily";
            this.lbPifDaily.Size = new System.Drawing.Size(126, 13);
            this.lbPifDaily.TabIndex = 14;
            this.lbPifDaily.Text = "Время отправки отчета";
            // 
            // tabFns440
            // 
            this.tabFns440.Controls.Add(this.edtFns440OutSumOverDelay);
            this.tabFns440.Controls.Add(this.Lb440SumOutOverPeriod);
            this.tabFns440.Controls.Add(this.cb440ShowFileList);
            this.tabFns440.Controls.Add(this.cb440NotSendCbKvitsIncoming);
            this.tabFns440.Controls.Add(this.cbSendInStatDirectly);
            this.tabFns440.Controls.Add(this.Lb311440Period);
            this.tabFns440.Controls.Add(this.edtFns311440NoteDelay);
            this.tabFns440.Controls.Add(this.label42);
            this.tabFns440.Controls.Add(this.edtFns440NotSubType);
            this.tabFns440.Location = new System.Drawing.Point(4, 22);
            this.tabFns440.Name = "tabFns440";
            this.tabFns440.Size = new System.Drawing.Size(572, 285);
            this.tabFns440.TabIndex = 4;
            this.tabFns440.Text = "tabFns440";
            this.tabFns440.UseVisualStyleBackColor = true;
            // 
            // edtFns440OutSumOverDelay
            // 
            this.edtFns440OutSumOverDelay.Location = new System.Drawing.Point(511, 63);
            this.edtFns440OutSumOverDelay.Maximum = new decimal(new int[] {
            2999,
            0,
            0,
            0});
            this.edtFns440OutSumOverDelay.Minimum = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.edtFns440OutSumOverDelay.Name = "edtFns440OutSumOverDelay";
            this.edtFns440OutSumOverDelay.Size = new System.Drawing.Size(50, 20);
            this.edtFns440OutSumOverDelay.TabIndex = 9;
            this.edtFns440OutSumOverDelay.Value = new decimal(new int[] {
            30,
            0,
            0,
            0});
            // 
            // Lb440SumOutOverPeriod
            // 
            this.Lb440SumOutOverPeriod.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.Lb440SumOutOverPeriod.Location = new System.Drawing.Point(227, 62);
            this.Lb440SumOutOverPeriod.Name = "Lb440SumOutOverPeriod";
            this.Lb440SumOutOverPeriod.Size = new System.Drawing.Size(278, 18);
            this.Lb440SumOutOverPeriod.TabIndex = 8;
            this.Lb440SumOutOverPeriod.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // cb440ShowFileList
            // 
            this.cb440ShowFileList.AutoSize = true;
            this.cb440ShowFileList.Location = new System.Drawing.Point(23, 116);
            this.cb440ShowFileList.Name = "cb440ShowFileList";
            this.cb440ShowFileList.Size = new System.Drawing.Size(168, 17);
            this.cb440ShowFileList.TabIndex = 7;
            this.cb440ShowFileList.Text = "Отображать список файлов";
            this.cb440ShowFileList.UseVisualStyleBackColor = true;
            // 
            // cb440NotSendCbKvitsIncoming
            // 
            this.cb440NotSendCbKvitsIncoming.AutoSize = true;
            this.cb440NotSendCbKvitsIncoming.Location = new System.Drawing.Point(23, 82);
            this.cb440NotSendCbKvitsIncoming.Name = "cb440NotSendCbKvitsIncoming";
            this.cb440NotSendCbKvitsIncoming.Size = new System.Drawing.Size(496, 17);
            this.cb440NotSendCbKvitsIncoming.TabIndex = 6;
            this.cb440NotSendCbKvitsIncoming.Text = "Не включать в уведомление информацию о квитанциях ЦБ, если это отражено в исходя" +
    "щих";
            this.cb440NotSendCbKvitsIncoming.UseVisualStyleBackColor = true;
            // 
            // cbSendInStatDirectly
            // 
            this.cbSendInStatDirectly.AutoSize = true;
            this.cbSendInStatDirectly.Location = new System.Drawing.Point(23, 47);
            this.cbSendInStatDirectly.Name = "cbSendInStatDirectly";
            this.cbSendInStatDirectly.Size = new System.Drawing.Size(188, 17);
            this.cbSendInStatDirectly.TabIndex = 5;
            this.cbSendInStatDirectly.Text = "Отправлять уведомление сразу";
            this.cbSendInStatDirectly.UseVisualStyleBackColor = true;
            this.cbSendInStatDirectly.CheckedChanged += new System.EventHandler(this.cbSendInStatDirectly_CheckedChanged);
            // 
            // Lb311440Period
            // 
            this.Lb311440Period.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.Lb311440Period.Location = new System.Drawing.Point(227, 44);
            this.Lb311440Period.Name = "Lb311440Period";
            this.Lb311440Period.Size = new System.Drawing.Size(278, 18);
            this.Lb311440Period.TabIndex = 3;
            this.Lb311440Period.Text = "Lb311440Period";
            this.Lb311440Period.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // edtFns311440NoteDelay
            // 
            this.edtFns311440NoteDelay.Location = new System.Drawing.Point(511, 42);
            this.edtFns311440NoteDelay.Maximum = new decimal(new int[] {
            29,
            0,
            0,
            0});
            this.edtFns311440NoteDelay.Minimum = new decimal(new int[] {
            2,
            0,
            0,
            0});
            this.edtFns311440NoteDelay.Name = "edtFns311440NoteDelay";
            this.edtFns311440NoteDelay.Size = new System.Drawing.Size(50, 20);
            this.edtFns311440NoteDelay.TabIndex = 2;
            this.edtFns311440NoteDelay.Value = new decimal(new int[] {
            5,
            0,
            0,
            0});
            // 
            // label42
            // 
            this.label42.AutoSize = true;
            this.label42.Location = new System.Drawing.Point(20, 13);
            this.label42.Name = "label42";
            this.label42.Size = new System.Drawing.Size(93, 13);
            this.label42.TabIndex = 1;
            this.label42.Text = "Под-тип события";
            // 
            // edtFns440NotSubType
            // 
            this.edtFns440NotSubType.Location = new System.Drawing.Point(119, 10);
            this.edtFns440NotSubType.Name = "edtFns440NotSubType";
            this.edtFns440NotSubType.ReadOnly = true;
            this.edtFns440NotSubType.Size = new System.Drawing.Size(447, 20);
            this.edtFns440NotSubType.TabIndex = 0;
            // 
            // tabFns4512
            // 
            this.tabFns4512.Controls.Add(this.cb4512WriteReportAutogen);
            this.tabFns4512.Controls.Add(this.cb4512CheckDocKvits);
            this.tabFns4512.Controls.Add(this.cb4512CheckTrKvits);
            this.tabFns4512.Controls.Add(this.label_4512_back_dir);
            this.tabFns4512.Controls.Add(this.edt4523BackupFolder);
            this.tabFns4512.Controls.Add(this.label44);
            this.tabFns4512.Controls.Add(this.edtFns4512Subtype);
            this.tabFns4512.Location = new System.Drawing.Point(4, 22);
            this.tabFns4512.Name = "tabFns4512";
            this.tabFns4512.Size = new System.Drawing.Size(572, 285);
            this.tabFns4512.TabIndex = 5;
            this.tabFns4512.Text = "tabFns4512";
            this.tabFns4512.UseVisualStyleBackColor = true;
            // 
            // cb4512WriteReportAutogen
            // 
            this.cb4512WriteReportAutogen.AutoSize = true;
            this.cb4512WriteReportAutogen.Location = new System.Drawing.Point(75, 89);
            this.cb4512WriteReportAutogen.Name = "cb4512WriteReportAutogen";
            this.cb4512WriteReportAutogen.Size = new System.Drawing.Size(346, 17);
            this.cb4512WriteReportAutogen.TabIndex = 8;
            this.cb4512WriteReportAutogen.Text = "Включить журнал в текст уведомления при отсутствии ошибок";
            this.cb4512WriteReportAutogen.UseVisualStyleBackColor = true;
            // 
            // cb4512CheckDocKvits
            // 
            this.cb4512CheckDocKvits.AutoSize = true;
            this.cb4512CheckDocKvits.Location = new System.Drawing.Point(75, 149);
            this.cb4512CheckDocKvits.Name = "cb4512CheckDocKvits";
            this.cb4512CheckDocKvits.Size = new System.Drawing.Size(326, 17);
            this.cb4512CheckDocKvits.TabIndex = 7;
            this.cb4512CheckDocKvits.Text = "Уведомлять в случае ошибок на отправленные документы";
            this.cb4512CheckDocKvits.UseVisualStyleBackColor = true;
            // 
            // cb4512CheckTrKvits
            // 
            this.cb4512CheckTrKvits.AutoSize = true;
            this.cb4512CheckTrKvits.Location = new System.Drawing.Point(75, 112);
            this.cb4512CheckTrKvits.Name = "cb4512CheckTrKvits";
            this.cb4512CheckTrKvits.Size = new System.Drawing.Size(307, 17);
            this.cb4512CheckTrKvits.TabIndex = 6;
            this.cb4512CheckTrKvits.Text = "Уведомлять в случае ошибок на отправленные архивы";
            this.cb4512CheckTrKvits.UseVisualStyleBackColor = true;
            // 
            // label_4512_back_dir
            // 
            this.label_4512_back_dir.AutoSize = true;
            this.label_4512_back_dir.Location = new System.Drawing.Point(17, 56);
            this.label_4512_back_dir.Name = "label_4512_back_dir";
            this.label_4512_back_dir.Size = new System.Drawing.Size(293, 13);
            this.label_4512_back_dir.TabIndex = 5;
            this.label_4512_back_dir.Text = "Папка для переноса исходных файлов в случае ошибок:";
            // 
            // edt4523BackupFolder
            // 
            this.edt4523BackupFolder.Location = new System.Drawing.Point(22, 72);
            this.edt4523BackupFolder.Name = "edt4523BackupFolder";
            this.edt4523BackupFolder.Size = new System.Drawing.Size(541, 20);
            this.edt4523BackupFolder.TabIndex = 4;
            // 
            // label44
            // 
            this.label44.AutoSize = true;
            this.label44.Location = new System.Drawing.Point(19, 17);
            this.label44.Name = "label44";
            this.label44.Size = new System.Drawing.Size(93, 13);
            this.label44.TabIndex = 3;
            this.label44.Text = "Под-тип события";
            // 
            // edtFns4512Subtype
            // 
            this.edtFns4512Subtype.Location = new System.Drawing.Point(118, 14);
            this.edtFns4512Subtype.Name = "edtFns4512Subtype";
            this.edtFns4512Subtype.ReadOnly = true;
            this.edtFns4512Subtype.Size = new System.Drawing.Size(445, 20);
            this.edtFns4512Subtype.TabIndex = 2;
            // 
            // tabCb550
            // 
            this.tabCb550.Controls.Add(this.cb550_use_on_uv_in);
            this.tabCb550.Controls.Add(this.cb550_use_on_uv_out);
            this.tabCb550.Controls.Add(this.cb550_use_on_docs);
            this.tabCb550.Location = new System.Drawing.Point(4, 22);
            this.tabCb550.Name = "tabCb550";
            this.tabCb550.Size = new System.Drawing.Size(572, 285);
            this.tabCb550.TabIndex = 6;
            this.tabCb550.Text = "tabCb550";
            this.tabCb550.UseVisualStyleBackColor = true;
            // 
            // cb550_use_on_uv_in
            // 
            this.cb550_use_on_uv_in.AutoSize = true;
            this.cb550_use_on_uv_in.Location = new System.Drawing.Point(12, 93);
            this.cb550_use_on_uv_in.Name = "cb550_use_on_uv_in";
            this.cb550_use_on_uv_in.Size = new System.Drawing.Size(259, 17);
            this.cb550_use_on_uv_in.TabIndex = 11;
            this.cb550_use_on_uv_in.Text = "Получение увед. о принятии архивн.файла КО";
            this.cb550_use_on_uv_in.UseVisualStyleBackColor = true;
            // 
            // cb550_use_on_uv_out
            // 
            this.cb550_use_on_uv_out.AutoSize = true;
            this.cb550_use_on_uv_out.Location = new System.Drawing.Point(12, 59);
            this.cb550_use_on_uv_out.Name = "cb550_use_on_uv_out";
            this.cb550_use_on_uv_out.Size = new System.Drawing.Size(180, 17);
            this.cb550_use_on_uv_out.TabIndex = 11;
            this.cb550_use_on_uv_out.Text = "Отправка увед. о принятии ЭС";
            this.cb550_use_on_uv_out.UseVisualStyleBackColor = true;
            // 
            // cb550_use_on_docs
            // 
            this.cb550_use_on_docs.AutoSize = true;
            this.cb550_use_on_docs.Location = new System.Drawing.Point(12, 26);
            this.cb550_use_on_docs.Name = "cb550_use_on_docs";
            this.cb550_use_on_docs.Size = new System.Drawing.Size(144, 17);
            this.cb550_use_on_docs.TabIndex = 10;
            this.cb550_use_on_docs.Text = "Получение ЭС по 550-П";
            this.cb550_use_on_docs.UseVisualStyleBackColor = true;
            // 
            // tabRuntError
            // 
            this.tabRuntError.Controls.Add(this.label47);
            this.tabRuntError.Location = new System.Drawing.Point(4, 22);
            this.tabRuntError.Name = "tabRuntError";
            this.tabRuntError.Size = new System.Drawing.Size(572, 285);
            this.tabRuntError.TabIndex = 7;
            this.tabRuntError.Text = "tabRuntError";
            this.tabRuntError.UseVisualStyleBackColor = true;
            // 
            // label47
            // 
            this.label47.ForeColor = System.Drawing.Color.Olive;
            this.label47.Location = new System.Drawing.Point(12, 14);
            this.label47.Name = "label47";
            this.label47.Size = new System.Drawing.Size(457, 56);
            this.label47.TabIndex = 11;
            this.label47.Text = "* Уведомление формируется в результате системной ошибки выполнения, приведшей к о" +
    "станову всех правил или одной итерации";
            // 
            // tabFts1459
            // 
            this.tabFts1459.Controls.Add(this.label103);
            this.tabFts1459.Controls.Add(this.edt1459AutogenReportPathSF);
            this.tabFts1459.Controls.Add(this.lb1459AutogenReport);
            this.tabFts1459.Controls.Add(this.edt1459AutogenReportPathDT);
            this.tabFts1459.Controls.Add(this.cb1459SendAutogenExtract);
            this.tabFts1459.Controls.Add(this.cb1459SendOnFtsArchClosing);
            this.tabFts1459.Controls.Add(this.cb1459SendOnlyCbError);
            this.tabFts1459.Controls.Add(this.label54);
            this.tabFts1459.Controls.Add(this.edt1459SubType);
            this.tabFts1459.Location = new System.Drawing.Point(4, 22);
            this.tabFts1459.Name = "tabFts1459";
            this.tabFts1459.Padding = new System.Windows.Forms.Padding(3);
            this.tabFts1459.Size = new System.Drawing.Size(572, 285);
            this.tabFts1459.TabIndex = 8;
            this.tabFts1459.Text = "tabFts1459";
            this.tabFts1459.UseVisualStyleBackColor = true;
            // 
            // label103
            // 
            this.label103.AutoSize = true;
            this.label103.Location = new System.Drawing.Point(20, 217);
            this.label103.Name = "label103";
            this.label103.Size = new System.Drawing.Size(443, 13);
            this.label103.TabIndex = 13;
            this.label103.Text = "Выгружать файл отчета об обработке входящих архивов стат. форм (в случае успеха)";
            // 
            // edt1459AutogenReportPathSF
            // 
            this.edt1459AutogenReportPathSF.Location = new System.Drawing.Point(23, 236);
            this.edt1459AutogenReportPathSF.Name = "edt1459AutogenReportPathSF";
            this.edt1459AutogenReportPathSF.Size = new System.Drawing.Size(560, 20);
            this.edt1459AutogenReportPathSF.TabIndex = 12;
            // 
            // lb1459AutogenReport
            // 
            this.lb1459AutogenReport.AutoSize = true;
            this.lb1459AutogenReport.Location = new System.Drawing.Point(20, 178);
            this.lb1459AutogenReport.Name = "lb1459AutogenReport";
            this.lb1459AutogenReport.Size = new System.Drawing.Size(478, 13);
            this.lb1459AutogenReport.TabIndex = 11;
            this.lb1459AutogenReport.Text = "Выгружать файл отчета об обработке входящих архивов таможенных декл (в случае усп" +
    "еха)";
            // 
            // edt1459AutogenReportPathDT
            // 
            this.edt1459AutogenReportPathDT.Location = new System.Drawing.Point(23, 194);
            this.edt1459AutogenReportPathDT.Name = "edt1459AutogenReportPathDT";
            this.edt1459AutogenReportPathDT.Size = new System.Drawing.Size(560, 20);
            this.edt1459AutogenReportPathDT.TabIndex = 10;
            this.edt1459AutogenReportPathDT.TextChanged += new System.EventHandler(this.edt1459AutogenReportPathDT_TextChanged);
            // 
            // cb1459SendAutogenExtract
            // 
            this.cb1459SendAutogenExtract.Location = new System.Drawing.Point(23, 117);
            this.cb1459SendAutogenExtract.Name = "cb1459SendAutogenExtract";
            this.cb1459SendAutogenExtract.Size = new System.Drawing.Size(368, 60);
            this.cb1459SendAutogenExtract.TabIndex = 9;
            this.cb1459SendAutogenExtract.Text = "Формировать уведомление по итогам автоматической обработки входящих архивов";
            this.cb1459SendAutogenExtract.UseVisualStyleBackColor = true;
            // 
            // cb1459SendOnFtsArchClosing
            // 
            this.cb1459SendOnFtsArchClosing.Location = new System.Drawing.Point(20, 76);
            this.cb1459SendOnFtsArchClosing.Name = "cb1459SendOnFtsArchClosing";
            this.cb1459SendOnFtsArchClosing.Size = new System.Drawing.Size(368, 50);
            this.cb1459SendOnFtsArchClosing.TabIndex = 8;
            this.cb1459SendOnFtsArchClosing.Text = "Уведомлять в случае успешного принятия ЦБ всех связанных исходящих архивов по при" +
    "нятому ранее ФТС-архиву";
            this.cb1459SendOnFtsArchClosing.UseVisualStyleBackColor = true;
            // 
            // cb1459SendOnlyCbError
            // 
            this.cb1459SendOnlyCbError.AutoSize = true;
            this.cb1459SendOnlyCbError.Location = new System.Drawing.Point(20, 53);
            this.cb1459SendOnlyCbError.Name = "cb1459SendOnlyCbError";
            this.cb1459SendOnlyCbError.Size = new System.Drawing.Size(371, 17);
            this.cb1459SendOnlyCbError.TabIndex = 7;
            this.cb1459SendOnlyCbError.Text = "Уведомлять только в случае прихода отрицательных квитанций ЦБ";
            this.cb1459SendOnlyCbError.UseVisualStyleBackColor = true;
            // 
            // label54
            // 
            this.label54.AutoSize = true;
            this.label54.Location = new System.Drawing.Point(17, 19);
            this.label54.Name = "label54";
            this.label54.Size = new System.Drawing.Size(93, 13);
            this.label54.TabIndex = 3;
            this.label54.Text = "Под-тип события";
            // 
            // edt1459SubType
            // 
            this.edt1459SubType.Location = new System.Drawing.Point(116, 16);
            this.edt1459SubType.Name = "edt1459SubType";
            this.edt1459SubType.ReadOnly = true;
            this.edt1459SubType.Size = new System.Drawing.Size(450, 20);
            this.edt1459SubType.TabIndex = 2;
            // 
            // tabKyc
            // 
            this.tabKyc.Controls.Add(this.lbKycWaitSendStatus);
            this.tabKyc.Controls.Add(this.edtKycWaitSendStatus);
            this.tabKyc.Controls.Add(this.label55);
            this.tabKyc.Controls.Add(this.edtKycSubType);
            this.tabKyc.Location = new System.Drawing.Point(4, 22);
            this.tabKyc.Name = "tabKyc";
            this.tabKyc.Padding = new System.Windows.Forms.Padding(3);
            this.tabKyc.Size = new System.Drawing.Size(572, 285);
            this.tabKyc.TabIndex = 9;
            this.tabKyc.Text = "tabKyc";
            this.tabKyc.UseVisualStyleBackColor = true;
            // 
            // lbKycWaitSendStatus
            // 
            this.lbKycWaitSendStatus.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.lbKycWaitSendStatus.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lbKycWaitSendStatus.Location = new System.Drawing.Point(12, 47);
            this.lbKycWaitSendStatus.Name = "lbKycWaitSendStatus";
            this.lbKycWaitSendStatus.Size = new System.Drawing.Size(271, 18);
            this.lbKycWaitSendStatus.TabIndex = 7;
            this.lbKycWaitSendStatus.Text = "Период обновления статуса после отправки (мин.) ";
            this.lbKycWaitSendStatus.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // edtKycWaitSendStatus
            // 
            this.edtKycWaitSendStatus.Location = new System.Drawing.Point(289, 45);
            this.edtKycWaitSendStatus.Maximum = new decimal(new int[] {
            30,
            0,
            0,
            0});
            this.edtKycWaitSendStatus.Minimum = new decimal(new int[] {
            2,
            0,
            0,
            0});
            this.edtKycWaitSendStatus.Name = "edtKycWaitSendStatus";
            this.edtKycWaitSendStatus.Size = new System.Drawing.Size(55, 20);
            this.edtKycWaitSendStatus.TabIndex = 6;
            this.edtKycWaitSendStatus.Value = new decimal(new int[] {
            2,
            0,
            0,
            0});
            // 
            // label55
            // 
            this.label55.AutoSize = true;
            this.label55.Location = new System.Drawing.Point(18, 22);
            this.label55.Name = "label55";
            this.label55.Size = new System.Drawing.Size(93, 13);
            this.label55.TabIndex = 5;
            this.label55.Text = "Под-тип события";
            // 
            // edtKycSubType
            // 
            this.edtKycSubType.Location = new System.Drawing.Point(117, 19);
            this.edtKycSubType.Name = "edtKycSubType";
            this.edtKycSubType.ReadOnly = true;
            this.edtKycSubType.Size = new System.Drawing.Size(449, 20);
            this.edtKycSubType.TabIndex = 4;
            // 
            // tab4936
            // 
            this.tab4936.Controls.Add(this.label60);
            this.tab4936.Controls.Add(this.edt4936SubType);
            this.tab4936.Location = new System.Drawing.Point(4, 22);
            this.tab4936.Name = "tab4936";
            this.tab4936.Padding = new System.Windows.Forms.Padding(3);
            this.tab4936.Size = new System.Drawing.Size(572, 285);
            this.tab4936.TabIndex = 10;
            this.tab4936.Text = "tab4936";
            this.tab4936.UseVisualStyleBackColor = true;
            // 
            // label60
            // 
            this.label60.AutoSize = true;
            this.label60.Location = new System.Drawing.Point(20, 26);
            this.label60.Name = "label60";
            this.label60.Size = new System.Drawing.Size(93, 13);
            this.label60.TabIndex = 7;
            this.label60.Text = "Под-тип события";
            // 
            // edt4936SubType
            // 
            this.edt4936SubType.Location = new System.Drawing.Point(119, 23);
            this.edt4936SubType.Name = "edt4936SubType";
            this.edt4936SubType.ReadOnly = true;
            this.edt4936SubType.Size = new System.Drawing.Size(447, 20);
            this.edt4936SubType.TabIndex = 6;
            // 
            // tabPageWE
            // 
            this.tabPageWE.Controls.Add(this.tabWEProps);
            this.tabPageWE.Controls.Add(this.we_btn_show_type_descr);
            this.tabPageWE.Controls.Add(this.label21);
            this.tabPageWE.Controls.Add(this.label20);
            this.tabPageWE.Controls.Add(this.edtWeTypeName);
            this.tabPageWE.Controls.Add(this.edtWeBaseTypeName);
            this.tabPageWE.Location = new System.Drawing.Point(4, 22);
            this.tabPageWE.Name = "tabPageWE";
            this.tabPageWE.Size = new System.Drawing.Size(572, 285);
            this.tabPageWE.TabIndex = 11;
            this.tabPageWE.Text = "WE";
            this.tabPageWE.UseVisualStyleBackColor = true;
            // 
            // tabWEProps
            // 
            this.tabWEProps.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tabWEProps.Controls.Add(this.tabWE_Null);
            this.tabWEProps.Controls.Add(this.tabWE_440_ENS_SMEV_WAIT_SEND);
            this.tabWEProps.Controls.Add(this.tabWE_440_ENS_SMEV_WAIT_ACK);
            this.tabWEProps.Controls.Add(this.tabWE_440_WAIT_IZVTUB);
            this.tabWEProps.Controls.Add(this.tabWE_440_ENS_SMEV_WAIT_KVIT_ARCH);
            this.tabWEProps.Controls.Add(this.tabWE_440_ENS_SMEV_CHECK_ADAPT_DIRS);
            this.tabWEProps.Controls.Add(this.tabWE_440_ENS_SMEV_CHECK_ADAPT_DIRS_OVERFLOW);
            this.tabWEProps.Controls.Add(this.tabWE_OTHER_CHECK_FILE_PATH);
            this.tabWEProps.Location = new System.Drawing.Point(3, 71);
            this.tabWEProps.Name = "tabWEProps";
            this.tabWEProps.SelectedIndex = 0;
            this.tabWEProps.Size = new System.Drawing.Size(565, 211);
            this.tabWEProps.TabIndex = 47;
            // 
            // tabWE_Null
            // 
            this.tabWE_Null.Location = new System.Drawing.Point(4, 22);
            this.tabWE_Null.Name = "tabWE_Null";
            this.tabWE_Null.Padding = new System.Windows.Forms.Padding(3);
            this.tabWE_Null.Size = new System.Drawing.Size(557, 185);
            this.tabWE_Null.TabIndex = 0;
            this.tabWE_Null.Text = "Null";
            this.tabWE_Null.UseVisualStyleBackColor = true;
            // 
            // tabWE_440_ENS_SMEV_WAIT_SEND
            // 
            this.tabWE_440_ENS_SMEV_WAIT_SEND.Controls.Add(this.cbShowFilesSmevWaitSend);
            this.tabWE_440_ENS_SMEV_WAIT_SEND.Controls.Add(this.label70);
            this.tabWE_440_ENS_SMEV_WAIT_SEND.Controls.Add(this.edtWeSmevWaitSendMin);
            this.tabWE_440_ENS_SMEV_WAIT_SEND.Location = new System.Drawing.Point(4, 22);
            this.tabWE_440_ENS_SMEV_WAIT_SEND.Name = "tabWE_440_ENS_SMEV_WAIT_SEND";
            this.tabWE_440_ENS_SMEV_WAIT_SEND.Padding = new System.Windows.Forms.Padding(3);
            this.tabWE_440_ENS_SMEV_WAIT_SEND.Size = new System.Drawing.Size(557, 185);
            this.tabWE_440_ENS_SMEV_WAIT_SEND.TabIndex = 1;
            this.tabWE_440_ENS_SMEV_WAIT_SEND.Text = "SmevWaitSend";
            this.tabWE_440_ENS_SMEV_WAIT_SEND.UseVisualStyleBackColor = true;
            // 
            // cbShowFilesSmevWaitSend
            // 
            this.cbShowFilesSmevWaitSend.AutoSize = true;
            this.cbShowFilesSmevWaitSend.Location = new System.Drawing.Point(17, 39);
            this.cbShowFilesSmevWaitSend.Name = "cbShowFilesSmevWaitSend";
            this.cbShowFilesSmevWaitSend.Size = new System.Drawing.Size(261, 17);
            this.cbShowFilesSmevWaitSend.TabIndex = 2;
            this.cbShowFilesSmevWaitSend.Text = "Отображать список входящих в архив файлов";
            this.cbShowFilesSmevWaitSend.UseVisualStyleBackColor = true;
            // 
            // label70
            // 
            this.label70.AutoSize = true;
            this.label70.Location = new System.Drawing.Point(14, 12);
            this.label70.Name = "label70";
            this.label70.Size = new System.Drawing.Size(411, 13);
            this.label70.TabIndex = 1;
            this.label70.Text = "Время ожидания перемещения файла конверта из папки адаптера ..\\out (мин.)";
            // 
            // edtWeSmevWaitSendMin
            // 
            this.edtWeSmevWaitSendMin.Location = new System.Drawing.Point(440, 10);
            this.edtWeSmevWaitSendMin.Maximum = new decimal(new int[] {
            2999,
            0,
            0,
            0});
            this.edtWeSmevWaitSendMin.Minimum = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.edtWeSmevWaitSendMin.Name = "edtWeSmevWaitSendMin";
            this.edtWeSmevWaitSendMin.Size = new System.Drawing.Size(56, 20);
            this.edtWeSmevWaitSendMin.TabIndex = 0;
            this.edtWeSmevWaitSendMin.Value = new decimal(new int[] {
            5,
            0,
            0,
            0});
            // 
            // tabWE_440_ENS_SMEV_WAIT_ACK
            // 
            this.tabWE_440_ENS_SMEV_WAIT_ACK.Controls.Add(this.cbShowFilesSmevWaitAck);
            this.tabWE_440_ENS_SMEV_WAIT_ACK.Controls.Add(this.label71);
            this.tabWE_440_ENS_SMEV_WAIT_ACK.Controls.Add(this.edtWeSmevAckHours);
            this.tabWE_440_ENS_SMEV_WAIT_ACK.Location = new System.Drawing.Point(4, 22);
            this.tabWE_440_ENS_SMEV_WAIT_ACK.Name = "tabWE_440_ENS_SMEV_WAIT_ACK";
            this.tabWE_440_ENS_SMEV_WAIT_ACK.Size = new System.Drawing.Size(557, 185);
            this.tabWE_440_ENS_SMEV_WAIT_ACK.TabIndex = 2;
            this.tabWE_440_ENS_SMEV_WAIT_ACK.Text = "SmevWaitAck";
            this.tabWE_440_ENS_SMEV_WAIT_ACK.UseVisualStyleBackColor = true;
            // 
            // cbShowFilesSmevWaitAck
            // 
            this.cbShowFilesSmevWaitAck.AutoSize = true;
            this.cbShowFilesSmevWaitAck.Location = new System.Drawing.Point(17, 39);
            this.cbShowFilesSmevWaitAck.Name = "cbShowFilesSmevWaitAck";
            this.cbShowFilesSmevWaitAck.Size = new System.Drawing.Size(261, 17);
            this.cbShowFilesSmevWaitAck.TabIndex = 4;
            this.cbShowFilesSmevWaitAck.Text = "Отображать список входящих в архив файлов";
            this.cbShowFilesSmevWaitAck.UseVisualStyleBackColor = true;
            // 
            // label71
            // 
            this.label71.AutoSize = true;
            this.label71.Location = new System.Drawing.Point(23, 15);
            this.label71.Name = "label71";
            this.label71.Size = new System.Drawing.Size(225, 13);
            this.label71.TabIndex = 3;
            this.label71.Text = "Время ожидания ответа ...Response (мин.) ";
            // 
            // edtWeSmevAckHours
            // 
            this.edtWeSmevAckHours.Location = new System.Drawing.Point(325, 13);
            this.edtWeSmevAckHours.Maximum = new decimal(new int[] {
            3000,
            0,
            0,
            0});
            this.edtWeSmevAckHours.Minimum = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.edtWeSmevAckHours.Name = "edtWeSmevAckHours";
            this.edtWeSmevAckHours.Size = new System.Drawing.Size(56, 20);
            this.edtWeSmevAckHours.TabIndex = 2;
            this.edtWeSmevAckHours.Value = new decimal(new int[] {
            180,
            0,
            0,
            0});
            // 
            // tabWE_440_WAIT_IZVTUB
            // 
            this.tabWE_440_WAIT_IZVTUB.Controls.Add(this.cbShowFilesWaitIzvt);
            this.tabWE_440_WAIT_IZVTUB.Controls.Add(this.label72);
            this.tabWE_440_WAIT_IZVTUB.Controls.Add(this.edtWe440WaitIzvtubMin);
            this.tabWE_440_WAIT_IZVTUB.Location = new System.Drawing.Point(4, 22);
            this.tabWE_440_WAIT_IZVTUB.Name = "tabWE_440_WAIT_IZVTUB";
            this.tabWE_440_WAIT_IZVTUB.Size = new System.Drawing.Size(557, 185);
            this.tabWE_440_WAIT_IZVTUB.TabIndex = 3;
            this.tabWE_440_WAIT_IZVTUB.Text = "WaitIzvt";
            this.tabWE_440_WAIT_IZVTUB.UseVisualStyleBackColor = true;
            // 
            // cbShowFilesWaitIzvt
            // 
            this.cbShowFilesWaitIzvt.AutoSize = true;
            this.cbShowFilesWaitIzvt.Location = new System.Drawing.Point(17, 39);
            this.cbShowFilesWaitIzvt.Name = "cbShowFilesWaitIzvt";
            this.cbShowFilesWaitIzvt.Size = new System.Drawing.Size(261, 17);
            this.cbShowFilesWaitIzvt.TabIndex = 6;
            this.cbShowFilesWaitIzvt.Text = "Отображать список входящих в архив файлов";
            this.cbShowFilesWaitIzvt.UseVisualStyleBackColor = true;
            // 
            // label72
            // 
            this.label72.AutoSize = true;
            this.label72.Location = new System.Drawing.Point(23, 18);
            this.label72.Name = "label72";
            this.label72.Size = new System.Drawing.Size(230, 13);
            this.label72.TabIndex = 5;
            this.label72.Text = "Время ожидания извещения IZVTUB (мин.) ";
            // 
            // edtWe440WaitIzvtubMin
            // 
            this.edtWe440WaitIzvtubMin.Location = new System.Drawing.Point(259, 16);
            this.edtWe440WaitIzvtubMin.Maximum = new decimal(new int[] {
            2999,
            0,
            0,
            0});
            this.edtWe440WaitIzvtubMin.Minimum = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.edtWe440WaitIzvtubMin.Name = "edtWe440WaitIzvtubMin";
            this.edtWe440WaitIzvtubMin.Size = new System.Drawing.Size(56, 20);
            this.edtWe440WaitIzvtubMin.TabIndex = 4;
            this.edtWe440WaitIzvtubMin.Value = new decimal(new int[] {
            10,
            0,
            0,
            0});
            // 
            // tabWE_440_ENS_SMEV_WAIT_KVIT_ARCH
            // 
            this.tabWE_440_ENS_SMEV_WAIT_KVIT_ARCH.Controls.Add(this.cbShowFilesWaitKvitArchSmev);
            this.tabWE_440_ENS_SMEV_WAIT_KVIT_ARCH.Controls.Add(this.label48);
            this.tabWE_440_ENS_SMEV_WAIT_KVIT_ARCH.Controls.Add(this.edtWEWaitKvitArchMin);
            this.tabWE_440_ENS_SMEV_WAIT_KVIT_ARCH.Location = new System.Drawing.Point(4, 22);
            this.tabWE_440_ENS_SMEV_WAIT_KVIT_ARCH.Name = "tabWE_440_ENS_SMEV_WAIT_KVIT_ARCH";
            this.tabWE_440_ENS_SMEV_WAIT_KVIT_ARCH.Size = new System.Drawing.Size(557, 185);
            this.tabWE_440_ENS_SMEV_WAIT_KVIT_ARCH.TabIndex = 4;
            this.tabWE_440_ENS_SMEV_WAIT_KVIT_ARCH.Text = "WaitKvitArchSmev";
            this.tabWE_440_ENS_SMEV_WAIT_KVIT_ARCH.UseVisualStyleBackColor = true;
            // 
            // cbShowFilesWaitKvitArchSmev
            // 
            this.cbShowFilesWaitKvitArchSmev.AutoSize = true;
            this.cbShowFilesWaitKvitArchSmev.Location = new System.Drawing.Point(17, 39);
            this.cbShowFilesWaitKvitArchSmev.Name = "cbShowFilesWaitKvitArchSmev";
            this.cbShowFilesWaitKvitArchSmev.Size = new System.Drawing.Size(261, 17);
            this.cbShowFilesWaitKvitArchSmev.TabIndex = 8;
            this.cbShowFilesWaitKvitArchSmev.Text = "Отображать список входящих в архив файлов";
            this.cbShowFilesWaitKvitArchSmev.UseVisualStyleBackColor = true;
            // 
            // label48
            // 
            this.label48.AutoSize = true;
            this.label48.Location = new System.Drawing.Point(26, 20);
            this.label48.Name = "label48";
            this.label48.Size = new System.Drawing.Size(184, 13);
            this.label48.TabIndex = 7;
            this.label48.Text = "Время ожидания квитанции (мин.) ";
            // 
            // edtWEWaitKvitArchMin
            // 
            this.edtWEWaitKvitArchMin.Location = new System.Drawing.Point(216, 18);
            this.edtWEWaitKvitArchMin.Maximum = new decimal(new int[] {
            2999,
            0,
            0,
            0});
            this.edtWEWaitKvitArchMin.Minimum = new decimal(new int[] {
            30,
            0,
            0,
            0});
            this.edtWEWaitKvitArchMin.Name = "edtWEWaitKvitArchMin";
            this.edtWEWaitKvitArchMin.Size = new System.Drawing.Size(56, 20);
            this.edtWEWaitKvitArchMin.TabIndex = 6;
            this.edtWEWaitKvitArchMin.Value = new decimal(new int[] {
            30,
            0,
            0,
            0});
            // 
            // tabWE_440_ENS_SMEV_CHECK_ADAPT_DIRS
            // 
            this.tabWE_440_ENS_SMEV_CHECK_ADAPT_DIRS.Controls.Add(this.cbSendOnRestore);
            this.tabWE_440_ENS_SMEV_CHECK_ADAPT_DIRS.Location = new System.Drawing.Point(4, 22);
            this.tabWE_440_ENS_SMEV_CHECK_ADAPT_DIRS.Name = "tabWE_440_ENS_SMEV_CHECK_ADAPT_DIRS";
            this.tabWE_440_ENS_SMEV_CHECK_ADAPT_DIRS.Size = new System.Drawing.Size(557, 185);
            this.tabWE_440_ENS_SMEV_CHECK_ADAPT_DIRS.TabIndex = 5;
            this.tabWE_440_ENS_SMEV_CHECK_ADAPT_DIRS.Text = "CheckAdapterDirs";
            this.tabWE_440_ENS_SMEV_CHECK_ADAPT_DIRS.UseVisualStyleBackColor = true;
            // 
            // cbSendOnRestore
            // 
            this.cbSendOnRestore.AutoSize = true;
            this.cbSendOnRestore.Location = new System.Drawing.Point(25, 25);
            this.cbSendOnRestore.Name = "cbSendOnRestore";
            this.cbSendOnRestore.Size = new System.Drawing.Size(379, 17);
            this.cbSendOnRestore.TabIndex = 0;
            this.cbSendOnRestore.Text = "Высылать уведомление в случае восстановления доступности папок";
            this.cbSendOnRestore.UseVisualStyleBackColor = true;
            // 
            // tabWE_440_ENS_SMEV_CHECK_ADAPT_DIRS_OVERFLOW
            // 
            this.tabWE_440_ENS_SMEV_CHECK_ADAPT_DIRS_OVERFLOW.Controls.Add(this.cbOFcheck_int_msg_dir);
            this.tabWE_440_ENS_SMEV_CHECK_ADAPT_DIRS_OVERFLOW.Controls.Add(this.cbOFcheck_in_ach_dir);
            this.tabWE_440_ENS_SMEV_CHECK_ADAPT_DIRS_OVERFLOW.Controls.Add(this.cbOFcheck_in_cba);
            this.tabWE_440_ENS_SMEV_CHECK_ADAPT_DIRS_OVERFLOW.Location = new System.Drawing.Point(4, 22);
            this.tabWE_440_ENS_SMEV_CHECK_ADAPT_DIRS_OVERFLOW.Name = "tabWE_440_ENS_SMEV_CHECK_ADAPT_DIRS_OVERFLOW";
            this.tabWE_440_ENS_SMEV_CHECK_ADAPT_DIRS_OVERFLOW.Size = new System.Drawing.Size(557, 185);
            this.tabWE_440_ENS_SMEV_CHECK_ADAPT_DIRS_OVERFLOW.TabIndex = 6;
            this.tabWE_440_ENS_SMEV_CHECK_ADAPT_DIRS_OVERFLOW.Text = "CheckAdapterDirsOvewFl";
            this.tabWE_440_ENS_SMEV_CHECK_ADAPT_DIRS_OVERFLOW.UseVisualStyleBackColor = true;
            // 
            // cbOFcheck_int_msg_dir
            // 
            this.cbOFcheck_int_msg_dir.AutoSize = true;
            this.cbOFcheck_int_msg_dir.Location = new System.Drawing.Point(38, 76);
            this.cbOFcheck_int_msg_dir.Name = "cbOFcheck_int_msg_dir";
            this.cbOFcheck_int_msg_dir.Size = new System.Drawing.Size(362, 17);
            this.cbOFcheck_int_msg_dir.TabIndex = 3;
            this.cbOFcheck_int_msg_dir.Text = "Проверять внутреннюю папку messges Адаптера МИНКОМСВЯЗИ";
            this.cbOFcheck_int_msg_dir.UseVisualStyleBackColor = true;
            // 
            // cbOFcheck_in_ach_dir
            // 
            this.cbOFcheck_in_ach_dir.AutoSize = true;
            this.cbOFcheck_in_ach_dir.Location = new System.Drawing.Point(38, 53);
            this.cbOFcheck_in_ach_dir.Name = "cbOFcheck_in_ach_dir";
            this.cbOFcheck_in_ach_dir.Size = new System.Drawing.Size(399, 17);
            this.cbOFcheck_in_ach_dir.TabIndex = 2;
            this.cbOFcheck_in_ach_dir.Text = "Проверять папку хранения входящих архивов Адаптера МИНКОМСВЯЗИ";
            this.cbOFcheck_in_ach_dir.UseVisualStyleBackColor = true;
            // 
            // cbOFcheck_in_cba
            // 
            this.cbOFcheck_in_cba.AutoSize = true;
            this.cbOFcheck_in_cba.Location = new System.Drawing.Point(38, 30);
            this.cbOFcheck_in_cba.Name = "cbOFcheck_in_cba";
            this.cbOFcheck_in_cba.Size = new System.Drawing.Size(361, 17);
            this.cbOFcheck_in_cba.TabIndex = 1;
            this.cbOFcheck_in_cba.Text = "Проверять папку входящих конвертов Адаптера МИНКОМСВЯЗИ";
            this.cbOFcheck_in_cba.UseVisualStyleBackColor = true;
            // 
            // tabWE_OTHER_CHECK_FILE_PATH
            // 
            this.tabWE_OTHER_CHECK_FILE_PATH.Controls.Add(this.edtWeBodyText);
            this.tabWE_OTHER_CHECK_FILE_PATH.Controls.Add(this.label105);
            this.tabWE_OTHER_CHECK_FILE_PATH.Controls.Add(this.cbWeMoveFileInstedDelete);
            this.tabWE_OTHER_CHECK_FILE_PATH.Controls.Add(this.label104);
            this.tabWE_OTHER_CHECK_FILE_PATH.Controls.Add(this.edtWeFileMovePath);
            this.tabWE_OTHER_CHECK_FILE_PATH.Controls.Add(this.edtWeFileSearchMask);
            this.tabWE_OTHER_CHECK_FILE_PATH.Location = new System.Drawing.Point(4, 22);
            this.tabWE_OTHER_CHECK_FILE_PATH.Name = "tabWE_OTHER_CHECK_FILE_PATH";
            this.tabWE_OTHER_CHECK_FILE_PATH.Size = new System.Drawing.Size(557, 185);
            this.tabWE_OTHER_CHECK_FILE_PATH.TabIndex = 7;
            this.tabWE_OTHER_CHECK_FILE_PATH.Text = "CheckFilePath";
            this.tabWE_OTHER_CHECK_FILE_PATH.UseVisualStyleBackColor = true;
            // 
            // edtWeBodyText
            // 
            this.edtWeBodyText.Location = new System.Drawing.Point(14, 91);
            this.edtWeBodyText.Multiline = true;
            this.edtWeBodyText.Name = "edtWeBodyText";
            this.edtWeBodyText.Size = new System.Drawing.Size(557, 81);
            this.edtWeBodyText.TabIndex = 5;
            // 
            // label105
            // 
            this.label105.AutoSize = true;
            this.label105.Location = new System.Drawing.Point(11, 75);
            this.label105.Name = "label105";
            this.label105.Size = new System.Drawing.Size(110, 13);
            this.label105.TabIndex = 4;
            this.label105.Text = "Текст уведомления:";
            // 
            // cbWeMoveFileInstedDelete
            // 
            this.cbWeMoveFileInstedDelete.AutoSize = true;
            this.cbWeMoveFileInstedDelete.Location = new System.Drawing.Point(11, 29);
            this.cbWeMoveFileInstedDelete.Name = "cbWeMoveFileInstedDelete";
            this.cbWeMoveFileInstedDelete.Size = new System.Drawing.Size(322, 17);
            this.cbWeMoveFileInstedDelete.TabIndex = 3;
            this.cbWeMoveFileInstedDelete.Text = "Переместить найденный файл в папку (вместо удаления):";
            this.cbWeMoveFileInstedDelete.UseVisualStyleBackColor = true;
            this.cbWeMoveFileInstedDelete.CheckedChanged += new System.EventHandler(this.cbWeMoveFileInstedDelete_CheckedChanged);
            // 
            // label104
            // 
            this.label104.AutoSize = true;
            this.label104.Location = new System.Drawing.Point(11, 6);
            this.label104.Name = "label104";
            this.label104.Size = new System.Drawing.Size(82, 13);
            this.label104.TabIndex = 2;
            this.label104.Text = "Маска поиска:";
            // 
            // edtWeFileMovePath
            // 
            this.edtWeFileMovePath.Location = new System.Drawing.Point(14, 52);
            this.edtWeFileMovePath.Name = "edtWeFileMovePath";
            this.edtWeFileMovePath.Size = new System.Drawing.Size(557, 20);
            this.edtWeFileMovePath.TabIndex = 1;
            // 
            // edtWeFileSearchMask
            // 
            this.edtWeFileSearchMask.Location = new System.Drawing.Point(99, 3);
            this.edtWeFileSearchMask.Name = "edtWeFileSearchMask";
            this.edtWeFileSearchMask.Size = new System.Drawing.Size(472, 20);
            this.edtWeFileSearchMask.TabIndex = 0;
            // 
            // we_btn_show_type_descr
            // 
            this.we_btn_show_type_descr.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.we_btn_show_type_descr.Image = ((System.Drawing.Image)(resources.GetObject("we_btn_show_type_descr.Image")));
            this.we_btn_show_type_descr.Location = new System.Drawing.Point(593, 41);
            this.we_btn_show_type_descr.Name = "we_btn_show_type_descr";
            this.we_btn_show_type_descr.Size = new System.Drawing.Size(26, 26);
            this.we_btn_show_type_descr.TabIndex = 46;
        }
    }
}
