using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ixvobex
{
    // Token: 0x02000025 RID: 37
    internal partial class CFormWerba : Form
    {
        // Token: 0x0600049E RID: 1182 RVA: 0x001E9904 File Offset: 0x001E7B04
        private void InitializeComponentPart6()
        {
            ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(CFormWerba));
            this.we_btn_show_type_descr.UseVisualStyleBackColor = true;
            this.we_btn_show_type_descr.Click += new EventHandler(this.we_btn_show_type_descr_Click);
            this.label21.AutoSize = true;
            this.label21.Location = new Point(18, 48);
            this.label21.Name = "label21";
            this.label21.Size = new Size(47, 13);
            this.label21.TabIndex = 3;
            this.label21.Text = "Под-тип";
            this.label20.AutoSize = true;
            this.label20.Location = new Point(18, 22);
            this.label20.Name = "label20";
            this.label20.Size = new Size(42, 13);
            this.label20.TabIndex = 2;
            this.label20.Text = "Группа";
            this.edtWeTypeName.Location = new Point(71, 45);
            this.edtWeTypeName.Name = "edtWeTypeName";
            this.edtWeTypeName.ReadOnly = true;
            this.edtWeTypeName.Size = new Size(498, 20);
            this.edtWeTypeName.TabIndex = 1;
            this.edtWeBaseTypeName.Location = new Point(71, 19);
            this.edtWeBaseTypeName.Name = "edtWeBaseTypeName";
            this.edtWeBaseTypeName.ReadOnly = true;
            this.edtWeBaseTypeName.Size = new Size(498, 20);
            this.edtWeBaseTypeName.TabIndex = 0;
            this.tabPageDelta.Controls.Add(this.label50);
            this.tabPageDelta.Controls.Add(this.edtDeltaWaitSendStatus);
            this.tabPageDelta.Controls.Add(this.label51);
            this.tabPageDelta.Controls.Add(this.edtDeltaSubType);
            this.tabPageDelta.Location = new Point(4, 22);
            this.tabPageDelta.Name = "tabPageDelta";
            this.tabPageDelta.Size = new Size(572, 285);
            this.tabPageDelta.TabIndex = 12;
            this.tabPageDelta.Text = "Delta";
            this.tabPageDelta.UseVisualStyleBackColor = true;
            this.label50.BackColor = SystemColors.ButtonHighlight;
            this.label50.FlatStyle = FlatStyle.System;
            this.label50.Location = new Point(20, 47);
            this.label50.Name = "label50";
            this.label50.Size = new Size(271, 18);
            this.label50.TabIndex = 11;
            this.label50.Text = "Период обновления статуса после отправки (мин.) ";
            this.label50.TextAlign = ContentAlignment.MiddleRight;
            this.edtDeltaWaitSendStatus.Location = new Point(297, 45);
            this.edtDeltaWaitSendStatus.Maximum = new decimal(new int[]
            {
                30,
                0,
                0,
                0
            });
            this.edtDeltaWaitSendStatus.Minimum = new decimal(new int[]
            {
                2,
                0,
                0,
                0
            });
            this.edtDeltaWaitSendStatus.Name = "edtDeltaWaitSendStatus";
            this.edtDeltaWaitSendStatus.Size = new Size(55, 20);
            this.edtDeltaWaitSendStatus.TabIndex = 10;
            this.edtDeltaWaitSendStatus.Value = new decimal(new int[]
            {
                2,
                0,
                0,
                0
            });
            this.label51.AutoSize = true;
            this.label51.Location = new Point(26, 22);
            this.label51.Name = "label51";
            this.label51.Size = new Size(93, 13);
            this.label51.TabIndex = 9;
            this.label51.Text = "Под-тип события";
            this.edtDeltaSubType.Location = new Point(125, 19);
            this.edtDeltaSubType.Name = "edtDeltaSubType";
            this.edtDeltaSubType.ReadOnly = true;
            this.edtDeltaSubType.Size = new Size(441, 20);
            this.edtDeltaSubType.TabIndex = 8;
            this.tabPage5930.Controls.Add(this.label53);
            this.tabPage5930.Controls.Add(this.edt5930SubType);
            this.tabPage5930.Location = new Point(4, 22);
            this.tabPage5930.Name = "tabPage5930";
            this.tabPage5930.Size = new Size(572, 285);
            this.tabPage5930.TabIndex = 13;
            this.tabPage5930.Text = "tabPage5930";
            this.tabPage5930.UseVisualStyleBackColor = true;
            this.label53.AutoSize = true;
            this.label53.Location = new Point(26, 22);
            this.label53.Name = "label53";
            this.label53.Size = new Size(93, 13);
            this.label53.TabIndex = 11;
            this.label53.Text = "Под-тип события";
            this.edt5930SubType.Location = new Point(125, 19);
            this.edt5930SubType.Name = "edt5930SubType";
            this.edt5930SubType.ReadOnly = true;
            this.edt5930SubType.Size = new Size(441, 20);
            this.edt5930SubType.TabIndex = 10;
            this.tabPageAZV.Controls.Add(this.label56);
            this.tabPageAZV.Controls.Add(this.edtAzvSubType);
            this.tabPageAZV.Location = new Point(4, 22);
            this.tabPageAZV.Name = "tabPageAZV";
            this.tabPageAZV.Padding = new Padding(3);
            this.tabPageAZV.Size = new Size(572, 285);
            this.tabPageAZV.TabIndex = 14;
            this.tabPageAZV.Text = "AZV";
            this.tabPageAZV.UseVisualStyleBackColor = true;
            this.label56.AutoSize = true;
            this.label56.Location = new Point(26, 22);
            this.label56.Name = "label56";
            this.label56.Size = new Size(93, 13);
            this.label56.TabIndex = 13;
            this.label56.Text = "Под-тип события";
            this.edtAzvSubType.Location = new Point(125, 19);
            this.edtAzvSubType.Name = "edtAzvSubType";
            this.edtAzvSubType.ReadOnly = true;
            this.edtAzvSubType.Size = new Size(441, 20);
            this.edtAzvSubType.TabIndex = 12;
            this.tabPageEPVV.Controls.Add(this.cbEpvvAttachFiles);
            this.tabPageEPVV.Controls.Add(this.label58);
            this.tabPageEPVV.Controls.Add(this.edtEpvvSubType);
            this.tabPageEPVV.Location = new Point(4, 22);
            this.tabPageEPVV.Name = "tabPageEPVV";
            this.tabPageEPVV.Size = new Size(572, 285);
            this.tabPageEPVV.TabIndex = 15;
            this.tabPageEPVV.Text = "EPVV";
            this.tabPageEPVV.UseVisualStyleBackColor = true;
            this.cbEpvvAttachFiles.AutoSize = true;
            this.cbEpvvAttachFiles.Location = new Point(39, 64);
            this.cbEpvvAttachFiles.Name = "cbEpvvAttachFiles";
            this.cbEpvvAttachFiles.Size = new Size(301, 17);
            this.cbEpvvAttachFiles.TabIndex = 16;
            this.cbEpvvAttachFiles.Text = "прикладыать файлы сообщения zip-архивом к письму";
            this.cbEpvvAttachFiles.UseVisualStyleBackColor = true;
            this.label58.AutoSize = true;
            this.label58.Location = new Point(26, 22);
            this.label58.Name = "label58";
            this.label58.Size = new Size(93, 13);
            this.label58.TabIndex = 15;
            this.label58.Text = "Под-тип события";
            this.edtEpvvSubType.Location = new Point(125, 19);
            this.edtEpvvSubType.Name = "edtEpvvSubType";
            this.edtEpvvSubType.ReadOnly = true;
            this.edtEpvvSubType.Size = new Size(441, 20);
            this.edtEpvvSubType.TabIndex = 14;
            this.tabPageZBRBraririo.Controls.Add(this.cbZbrMd5OnlyErrorNotify);
            this.tabPageZBRBraririo.Location = new Point(4, 22);
            this.tabPageZBRBraririo.Name = "tabPageZBRBraririo";
            this.tabPageZBRBraririo.Size = new Size(572, 285);
            this.tabPageZBRBraririo.TabIndex = 16;
            this.tabPageZBRBraririo.Text = "ZbrMd5";
            this.tabPageZBRBraririo.UseVisualStyleBackColor = true;
            this.cbZbrMd5OnlyErrorNotify.AutoSize = true;
            this.cbZbrMd5OnlyErrorNotify.Location = new Point(37, 68);
            this.cbZbrMd5OnlyErrorNotify.Name = "cbZbrMd5OnlyErrorNotify";
            this.cbZbrMd5OnlyErrorNotify.Size = new Size(337, 17);
            this.cbZbrMd5OnlyErrorNotify.TabIndex = 17;
            this.cbZbrMd5OnlyErrorNotify.Text = "Высылать уведомление только в случаях ошибок обработки.";
            this.cbZbrMd5OnlyErrorNotify.UseVisualStyleBackColor = true;
            this.tabPageRFoiv.Controls.Add(this.label107);
            this.tabPageRFoiv.Controls.Add(this.edtRFoivSubType);
            this.tabPageRFoiv.Location = new Point(4, 22);
            this.tabPageRFoiv.Name = "tabPageRFoiv";
            this.tabPageRFoiv.Size = new Size(572, 285);
            this.tabPageRFoiv.TabIndex = 17;
            this.tabPageRFoiv.Text = "RFoiv";
            this.tabPageRFoiv.UseVisualStyleBackColor = true;
            this.label107.AutoSize = true;
            this.label107.Location = new Point(26, 22);
            this.label107.Name = "label107";
            this.label107.Size = new Size(93, 13);
            this.label107.TabIndex = 15;
            this.label107.Text = "Под-тип события";
            this.edtRFoivSubType.Location = new Point(125, 19);
            this.edtRFoivSubType.Name = "edtRFoivSubType";
            this.edtRFoivSubType.ReadOnly = true;
            this.edtRFoivSubType.Size = new Size(441, 20);
            this.edtRFoivSubType.TabIndex = 14;
            this.tabPageSFR2207.Controls.Add(this.cbSfr2207GenOnOutSent);
            this.tabPageSFR2207.Controls.Add(this.cbSfr2207GenOnOutMsg);
            this.tabPageSFR2207.Controls.Add(this.label112);
            this.tabPageSFR2207.Controls.Add(this.edtSfr2207SubType);
            this.tabPageSFR2207.Location = new Point(4, 22);
            this.tabPageSFR2207.Name = "tabPageSFR2207";
            this.tabPageSFR2207.Size = new Size(572, 285);
            this.tabPageSFR2207.TabIndex = 18;
            this.tabPageSFR2207.Text = "tabPageSfr2207";
            this.tabPageSFR2207.UseVisualStyleBackColor = true;
            this.cbSfr2207GenOnOutSent.AutoSize = true;
            this.cbSfr2207GenOnOutSent.Location = new Point(41, 112);
            this.cbSfr2207GenOnOutSent.Name = "cbSfr2207GenOnOutSent";
            this.cbSfr2207GenOnOutSent.Size = new Size(383, 17);
            this.cbSfr2207GenOnOutSent.TabIndex = 18;
            this.cbSfr2207GenOnOutSent.Text = "Формировать уведомление после отправки адаптером Минкомсвязи";
            this.cbSfr2207GenOnOutSent.UseVisualStyleBackColor = true;
            this.cbSfr2207GenOnOutMsg.AutoSize = true;
            this.cbSfr2207GenOnOutMsg.Location = new Point(41, 77);
            this.cbSfr2207GenOnOutMsg.Name = "cbSfr2207GenOnOutMsg";
            this.cbSfr2207GenOnOutMsg.Size = new Size(435, 17);
            this.cbSfr2207GenOnOutMsg.TabIndex = 17;
            this.cbSfr2207GenOnOutMsg.Text = "Формировать уведомление при первичной выгрузке на адаптера Минкомсвязи";
            this.cbSfr2207GenOnOutMsg.UseVisualStyleBackColor = true;
            this.label112.AutoSize = true;
            this.label112.Location = new Point(26, 22);
            this.label112.Name = "label112";
            this.label112.Size = new Size(93, 13);
            this.label112.TabIndex = 15;
            this.label112.Text = "Под-тип события";
            this.edtSfr2207SubType.Location = new Point(125, 19);
            this.edtSfr2207SubType.Name = "edtSfr2207SubType";
            this.edtSfr2207SubType.ReadOnly = true;
            this.edtSfr2207SubType.Size = new Size(441, 20);
            this.edtSfr2207SubType.TabIndex = 14;
            this.tabPageFns211.Controls.Add(this.label127);
            this.tabPageFns211.Controls.Add(this.edtFns211SubType);
            this.tabPageFns211.Location = new Point(4, 22);
            this.tabPageFns211.Name = "tabPageFns211";
            this.tabPageFns211.Size = new Size(572, 285);
            this.tabPageFns211.TabIndex = 19;
            this.tabPageFns211.Text = "tabPageFns211";
            this.tabPageFns211.UseVisualStyleBackColor = true;
            this.label127.AutoSize = true;
            this.label127.Location = new Point(26, 22);
            this.label127.Name = "label127";
            this.label127.Size = new Size(93, 13);
            this.label127.TabIndex = 17;
            this.label127.Text = "Под-тип события";
            this.edtFns211SubType.Location = new Point(125, 19);
            this.edtFns211SubType.Name = "edtFns211SubType";
            this.edtFns211SubType.ReadOnly = true;
            this.edtFns211SubType.Size = new Size(441, 20);
            this.edtFns211SubType.TabIndex = 16;
            this.tabPageNoteVbk181.Controls.Add(this.label138);
            this.tabPageNoteVbk181.Controls.Add(this.edtNotVbk181SubType);
            this.tabPageNoteVbk181.Location = new Point(4, 22);
            this.tabPageNoteVbk181.Name = "tabPageNoteVbk181";
            this.tabPageNoteVbk181.Size = new Size(572, 285);
            this.tabPageNoteVbk181.TabIndex = 20;
            this.tabPageNoteVbk181.Text = "tabPageVbk181";
            this.tabPageNoteVbk181.UseVisualStyleBackColor = true;
            this.label138.AutoSize = true;
            this.label138.Location = new Point(29, 21);
            this.label138.Name = "label138";
            this.label138.Size = new Size(93, 13);
            this.label138.TabIndex = 9;
            this.label138.Text = "Под-тип события";
            this.edtNotVbk181SubType.Location = new Point(128, 18);
            this.edtNotVbk181SubType.Name = "edtNotVbk181SubType";
            this.edtNotVbk181SubType.ReadOnly = true;
            this.edtNotVbk181SubType.Size = new Size(435, 20);
            this.edtNotVbk181SubType.TabIndex = 8;
            this.tabPageNoteNbki.Controls.Add(this.cbNbkiSendT2Reject);
            this.tabPageNoteNbki.Controls.Add(this.cbNbkiSendT2PartAcc);
            this.tabPageNoteNbki.Controls.Add(this.cbNbkiSendT2AccWarn);
            this.tabPageNoteNbki.Controls.Add(this.edtNbkiAdditionalFilter);
            this.tabPageNoteNbki.Controls.Add(this.cbNbkiUseAdditionalFilter);
            this.tabPageNoteNbki.Controls.Add(this.cbNbkiSendOnKvitError);
            this.tabPageNoteNbki.Controls.Add(this.cbNbkiSendOnProcError);
            this.tabPageNoteNbki.Controls.Add(this.label139);
            this.tabPageNoteNbki.Controls.Add(this.edtNotNbkiSubType);
            this.tabPageNoteNbki.Controls.Add(this.groupBox38);
            this.tabPageNoteNbki.Location = new Point(4, 22);
            this.tabPageNoteNbki.Name = "tabPageNoteNbki";
            this.tabPageNoteNbki.Size = new Size(572, 285);
            this.tabPageNoteNbki.TabIndex = 21;
            this.tabPageNoteNbki.Text = "NBKI";
            this.tabPageNoteNbki.UseVisualStyleBackColor = true;
            this.edtNbkiAdditionalFilter.Location = new Point(32, 170);
            this.edtNbkiAdditionalFilter.Name = "edtNbkiAdditionalFilter";
            this.edtNbkiAdditionalFilter.Size = new Size(531, 20);
            this.edtNbkiAdditionalFilter.TabIndex = 15;
            this.cbNbkiUseAdditionalFilter.AutoSize = true;
            this.cbNbkiUseAdditionalFilter.Location = new Point(32, 147);
            this.cbNbkiUseAdditionalFilter.Name = "cbNbkiUseAdditionalFilter";
            this.cbNbkiUseAdditionalFilter.Size = new Size(328, 17);
            this.cbNbkiUseAdditionalFilter.TabIndex = 14;
            this.cbNbkiUseAdditionalFilter.Text = "Уведомление активно для ЭС отправленных по маске пути";
            this.cbNbkiUseAdditionalFilter.UseVisualStyleBackColor = true;
            this.cbNbkiUseAdditionalFilter.CheckedChanged += new EventHandler(this.cbNbkiUseAdditionalFilter_CheckedChanged);
            this.cbNbkiSendOnKvitError.AutoSize = true;
            this.cbNbkiSendOnKvitError.Location = new Point(32, 97);
            this.cbNbkiSendOnKvitError.Name = "cbNbkiSendOnKvitError";
            this.cbNbkiSendOnKvitError.Size = new Size(294, 17);
            this.cbNbkiSendOnKvitError.TabIndex = 13;
            this.cbNbkiSendOnKvitError.Text = "Высылать в случае ошибок расшифровки квитанций";
            this.cbNbkiSendOnKvitError.UseVisualStyleBackColor = true;
            this.cbNbkiSendOnProcError.AutoSize = true;
            this.cbNbkiSendOnProcError.Location = new Point(32, 56);
            this.cbNbkiSendOnProcError.Name = "cbNbkiSendOnProcError";
            this.cbNbkiSendOnProcError.Size = new Size(292, 17);
            this.cbNbkiSendOnProcError.TabIndex = 12;
            this.cbNbkiSendOnProcError.Text = "Высылать в случае ошибок обработки при отправке";
            this.cbNbkiSendOnProcError.UseVisualStyleBackColor = true;
            this.label139.AutoSize = true;
            this.label139.Location = new Point(29, 21);
            this.label139.Name = "label139";
            this.label139.Size = new Size(93, 13);
            this.label139.TabIndex = 11;
            this.label139.Text = "Под-тип события";
            this.edtNotNbkiSubType.Location = new Point(128, 18);
            this.edtNotNbkiSubType.Name = "edtNotNbkiSubType";
            this.edtNotNbkiSubType.ReadOnly = true;
            this.edtNotNbkiSubType.Size = new Size(435, 20);
            this.edtNotNbkiSubType.TabIndex = 10;
            this.groupBox38.Controls.Add(this.edtNbkiStatusDelayMin);
            this.groupBox38.Controls.Add(this.label140);
            this.groupBox38.Location = new Point(18, 220);
            this.groupBox38.Name = "groupBox38";
            this.groupBox38.Size = new Size(551, 50);
            this.groupBox38.TabIndex = 18;
            this.groupBox38.TabStop = false;
            this.groupBox38.Text = "Общий параметр для всех уведомлений:";
            this.edtNbkiStatusDelayMin.Location = new Point(449, 23);
            this.edtNbkiStatusDelayMin.Minimum = new decimal(new int[]
            {
                10,
                0,
                0,
                0
            });
            this.edtNbkiStatusDelayMin.Name = "edtNbkiStatusDelayMin";
            this.edtNbkiStatusDelayMin.Size = new Size(76, 20);
            this.edtNbkiStatusDelayMin.TabIndex = 16;
            this.edtNbkiStatusDelayMin.Value = new decimal(new int[]
            {
                10,
                0,
                0,
                0
            });
            this.label140.AutoSize = true;
            this.label140.Location = new Point(55, 25);
            this.label140.Name = "label140";
            this.label140.Size = new Size(378, 13);
            this.label140.TabIndex = 17;
            this.label140.Text = "Задержка обновления статусов при ожидании квитанций от НБКИ (мин.)";
            this.tabPageNotariat.Controls.Add(this.label141);
            this.tabPageNotariat.Controls.Add(this.edtNotNotar234SubType);
            this.tabPageNotariat.Location = new Point(4, 22);
            this.tabPageNotariat.Name = "tabPageNotariat";
            this.tabPageNotariat.Size = new Size(572, 285);
            this.tabPageNotariat.TabIndex = 22;
            this.tabPageNotariat.Text = "Нотариат";
            this.tabPageNotariat.UseVisualStyleBackColor = true;
            this.label141.AutoSize = true;
            this.label141.Location = new Point(29, 21);
            this.label141.Name = "label141";
            this.label141.Size = new Size(93, 13);
            this.label141.TabIndex = 13;
            this.label141.Text = "Под-тип события";
            this.edtNotNotar234SubType.Location = new Point(128, 18);
            this.edtNotNotar234SubType.Name = "edtNotNotar234SubType";
            this.edtNotNotar234SubType.ReadOnly = true;
            this.edtNotNotar234SubType.Size = new Size(435, 20);
            this.edtNotNotar234SubType.TabIndex = 12;
            this.cbUseNoteSubject.AutoSize = true;
            this.cbUseNoteSubject.Location = new Point(6, 123);
            this.cbUseNoteSubject.Name = "cbUseNoteSubject";
            this.cbUseNoteSubject.Size = new Size(309, 17);
            this.cbUseNoteSubject.TabIndex = 20;
            this.cbUseNoteSubject.Text = "Задать тему письма (вместо указанной по умолчанию):";
            this.cbUseNoteSubject.UseVisualStyleBackColor = true;
            this.cbUseNoteSubject.CheckStateChanged += new EventHandler(this.cbUseNoteSubject_CheckStateChanged);
            this.edtNoteSubject.Location = new Point(28, 146);
            this.edtNoteSubject.Name = "edtNoteSubject";
            this.edtNoteSubject.Size = new Size(572, 20);
            this.edtNoteSubject.TabIndex = 19;
            this.cbUseOwnNotAddr.AutoSize = true;
            this.cbUseOwnNotAddr.Location = new Point(6, 70);
            this.cbUseOwnNotAddr.Name = "cbUseOwnNotAddr";
            this.cbUseOwnNotAddr.Size = new Size(376, 17);
            this.cbUseOwnNotAddr.TabIndex = 7;
            this.cbUseOwnNotAddr.Text = "Использовать адрес получателя (вместо указанного по умолчанию):";
            this.cbUseOwnNotAddr.UseVisualStyleBackColor = true;
            this.cbUseOwnNotAddr.CheckStateChanged += new EventHandler(this.cbUseOwnNotAddr_CheckStateChanged);
            this.edtNoteAddrTo.Location = new Point(28, 93);
            this.edtNoteAddrTo.Name = "edtNoteAddrTo";
            this.edtNoteAddrTo.Size = new Size(568, 20);
            this.edtNoteAddrTo.TabIndex = 6;
            this.toolStripEdtNote.AutoSize = false;
            this.toolStripEdtNote.GripMargin = new Padding(0);
            this.toolStripEdtNote.Items.AddRange(new ToolStripItem[]
            {
                this.toolBtnNoteSave,
                this.toolBtnNoteAddForm,
                this.toolBtnNoteRemForm,
                this.toolBtnNoteAddRule,
                this.toolBtnNoteDelRule
            });
            this.toolStripEdtNote.Location = new Point(3, 16);
            this.toolStripEdtNote.Name = "toolStripEdtNote";
            this.toolStripEdtNote.Padding = new Padding(0);
            this.toolStripEdtNote.Size = new Size(587, 25);
            this.toolStripEdtNote.TabIndex = 2;
            this.toolStripEdtNote.Text = "toolStrip3";
            this.toolBtnNoteSave.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.toolBtnNoteSave.Image = (Image)componentResourceManager.GetObject("toolBtnNoteSave.Image");
            this.toolBtnNoteSave.ImageTransparentColor = Color.White;
            this.toolBtnNoteSave.Name = "toolBtnNoteSave";
            this.toolBtnNoteSave.Size = new Size(23, 22);
            this.toolBtnNoteSave.Text = "сохранить...";
            this.toolBtnNoteSave.Click += new EventHandler(this.toolBtnNoteSave_Click);
            this.toolBtnNoteAddForm.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.toolBtnNoteAddForm.Image = (Image)componentResourceManager.GetObject("toolBtnNoteAddForm.Image");
            this.toolBtnNoteAddForm.ImageTransparentColor = Color.White;
            this.toolBtnNoteAddForm.Name = "toolBtnNoteAddForm";
            this.toolBtnNoteAddForm.Size = new Size(23, 22);
            this.toolBtnNoteAddForm.Text = "добавить форму к уведомлению...";
            this.toolBtnNoteAddForm.Click += new EventHandler(this.toolBtnNoteAddForm_Click);
            this.toolBtnNoteRemForm.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.toolBtnNoteRemForm.Image = (Image)componentResourceManager.GetObject("toolBtnNoteRemForm.Image");
            this.toolBtnNoteRemForm.ImageTransparentColor = Color.White;
            this.toolBtnNoteRemForm.Name = "toolBtnNoteRemForm";
            this.toolBtnNoteRemForm.Size = new Size(23, 22);
            this.toolBtnNoteRemForm.Text = "исключить форму(ы)...";
            this.toolBtnNoteRemForm.Click += new EventHandler(this.toolBtnNoteRemForm_Click);
            this.toolBtnNoteAddRule.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.toolBtnNoteAddRule.Image = (Image)componentResourceManager.GetObject("toolBtnNoteAddRule.Image");
            this.toolBtnNoteAddRule.ImageTransparentColor = Color.White;
            this.toolBtnNoteAddRule.Name = "toolBtnNoteAddRule";
            this.toolBtnNoteAddRule.Size = new Size(23, 22);
            this.toolBtnNoteAddRule.Text = "Добавить связанное правило к уведомлению...";
            this.toolBtnNoteAddRule.Click += new EventHandler(this.toolBtnNoteAddRule_Click);
            this.toolBtnNoteDelRule.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.toolBtnNoteDelRule.Image = (Image)componentResourceManager.GetObject("toolBtnNoteDelRule.Image");
            this.toolBtnNoteDelRule.ImageTransparentColor = Color.White;
            this.toolBtnNoteDelRule.Name = "toolBtnNoteDelRule";
            this.toolBtnNoteDelRule.Size = new Size(23, 22);
            this.toolBtnNoteDelRule.Text = "Удалить связанное правило к уведомлению...";
            this.toolBtnNoteDelRule.Click += new EventHandler(this.toolBtnNoteDelRule_Click);
            this.edtNot_name.Location = new Point(163, 47);
            this.edtNot_name.Name = "edtNot_name";
            this.edtNot_name.Size = new Size(434, 20);
            this.edtNot_name.TabIndex = 1;
            this.cbNotifyActive.AutoSize = true;
            this.cbNotifyActive.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 204);
            this.cbNotifyActive.Location = new Point(6, 47);
            this.cbNotifyActive.Name = "cbNotifyActive";
            this.cbNotifyActive.Size = new Size(159, 17);
            this.cbNotifyActive.TabIndex = 0;
            this.cbNotifyActive.Text = "Уведомление активно";
            this.cbNotifyActive.UseVisualStyleBackColor = true;
            this.tabPage2.Controls.Add(this.groupBox3);
            this.tabPage2.Location = new Point(4, 22);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new Padding(3);
            this.tabPage2.Size = new Size(972, 523);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "Настройки SMTP";
            this.tabPage2.UseVisualStyleBackColor = true;
            this.groupBox3.Controls.Add(this.cb_noter_ssl_on);
            this.groupBox3.Controls.Add(this.label22);
            this.groupBox3.Controls.Add(this.BtnSMTPNoterTest);
            this.groupBox3.Controls.Add(this.label19);
            this.groupBox3.Controls.Add(this.label18);
            this.groupBox3.Controls.Add(this.label17);
            this.groupBox3.Controls.Add(this.label16);
            this.groupBox3.Controls.Add(this.label15);
            this.groupBox3.Controls.Add(this.label14);
            this.groupBox3.Controls.Add(this.edt_noter_smtp_host);
            this.groupBox3.Controls.Add(this.edt_noter_user_to);
            this.groupBox3.Controls.Add(this.edt_noter_user_from);
            this.groupBox3.Controls.Add(this.edt_noter_user_pwd);
            this.groupBox3.Controls.Add(this.edt_noter_user_name_login);
            this.groupBox3.Controls.Add(this.edt_noter_smtp_port);
            this.groupBox3.Controls.Add(this.cbUseNotes);
            this.groupBox3.Location = new Point(6, 6);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new Size(977, 488);
            this.groupBox3.TabIndex = 0;
            this.groupBox3.TabStop = false;
            this.cb_noter_ssl_on.AutoSize = true;
            this.cb_noter_ssl_on.Location = new Point(165, 191);
            this.cb_noter_ssl_on.Name = "cb_noter_ssl_on";
            this.cb_noter_ssl_on.Size = new Size(98, 17);
            this.cb_noter_ssl_on.TabIndex = 15;
            this.cb_noter_ssl_on.Text = "Включить SSL";
            this.cb_noter_ssl_on.UseVisualStyleBackColor = true;
            this.label22.AutoSize = true;
            this.label22.ImageAlign = ContentAlignment.MiddleRight;
            this.label22.Location = new Point(344, 88);
            this.label22.Name = "label22";
            this.label22.Size = new Size(0, 13);
            this.label22.TabIndex = 14;
            this.BtnSMTPNoterTest.Location = new Point(135, 214);
            this.BtnSMTPNoterTest.Name = "BtnSMTPNoterTest";
            this.BtnSMTPNoterTest.Size = new Size(203, 23);
            this.BtnSMTPNoterTest.TabIndex = 13;
            this.BtnSMTPNoterTest.Text = "Отправить тестовое сообщение";
            this.BtnSMTPNoterTest.UseVisualStyleBackColor = true;
            this.BtnSMTPNoterTest.Click += new EventHandler(this.BtnSMTPNoterTest_Click);
            this.label19.AutoSize = true;
            this.label19.ImageAlign = ContentAlignment.MiddleRight;
            this.label19.Location = new Point(0, 166);
            this.label19.Name = "label19";
            this.label19.Size = new Size(163, 13);
            this.label19.TabIndex = 12;
            this.label19.Text = "Адрес \"КОМУ\" (по умолчанию)";
            this.label18.AutoSize = true;
            this.label18.ImageAlign = ContentAlignment.MiddleRight;
            this.label18.Location = new Point(80, 144);
            this.label18.Name = "label18";
            this.label18.Size = new Size(66, 13);
            this.label18.TabIndex = 11;
            this.label18.Text = "Адрес \"ОТ\"";
            this.label17.AutoSize = true;
            this.label17.ImageAlign = ContentAlignment.MiddleRight;
            this.label17.Location = new Point(103, 114);
            this.label17.Name = "label17";
            this.label17.Size = new Size(45, 13);
            this.label17.TabIndex = 10;
            this.label17.Text = "Пароль";
            this.label16.AutoSize = true;
            this.label16.ImageAlign = ContentAlignment.MiddleRight;
            this.label16.Location = new Point(110, 88);
            this.label16.Name = "label16";
            this.label16.Size = new Size(38, 13);
            this.label16.TabIndex = 9;
            this.label16.Text = "Логин";
            this.label15.AutoSize = true;
            this.label15.ImageAlign = ContentAlignment.MiddleRight;
            this.label15.Location = new Point(38, 62);
            this.label15.Name = "label15";
            this.label15.Size = new Size(110, 13);
            this.label15.TabIndex = 8;
            this.label15.Text = "Порт SMTP сервера";
            this.label14.AutoSize = true;
            this.label14.ImageAlign = ContentAlignment.MiddleRight;
            this.label14.Location = new Point(32, 36);
            this.label14.Name = "label14";
            this.label14.Size = new Size(116, 13);
            this.label14.TabIndex = 7;
            this.label14.Text = "Адрес SMTP сервера";
            this.edt_noter_smtp_host.Location = new Point(165, 33);
            this.edt_noter_smtp_host.Name = "edt_noter_smtp_host";
            this.edt_noter_smtp_host.Size = new Size(173, 20);
            this.edt_noter_smtp_host.TabIndex = 6;
            this.edt_noter_user_to.Location = new Point(165, 163);
            this.edt_noter_user_to.Name = "edt_noter_user_to";
            this.edt_noter_user_to.Size = new Size(173, 20);
            this.edt_noter_user_to.TabIndex = 5;
            this.edt_noter_user_from.Location = new Point(165, 137);
            this.edt_noter_user_from.Name = "edt_noter_user_from";
            this.edt_noter_user_from.Size = new Size(173, 20);
            this.edt_noter_user_from.TabIndex = 4;
            this.edt_noter_user_pwd.Location = new Point(165, 111);
            this.edt_noter_user_pwd.Name = "edt_noter_user_pwd";
            this.edt_noter_user_pwd.PasswordChar = '*';
            this.edt_noter_user_pwd.Size = new Size(173, 20);
            this.edt_noter_user_pwd.TabIndex = 3;
            this.edt_noter_user_name_login.Location = new Point(165, 85);
            this.edt_noter_user_name_login.Name = "edt_noter_user_name_login";
            this.edt_noter_user_name_login.Size = new Size(173, 20);
            this.edt_noter_user_name_login.TabIndex = 2;
            this.edt_noter_smtp_port.Location = new Point(165, 59);
            this.edt_noter_smtp_port.Name = "edt_noter_smtp_port";
            this.edt_noter_smtp_port.Size = new Size(173, 20);
            this.edt_noter_smtp_port.TabIndex = 1;
            this.cbUseNotes.AutoSize = true;
            this.cbUseNotes.Location = new Point(21, 10);
            this.cbUseNotes.Name = "cbUseNotes";
            this.cbUseNotes.Size = new Size(220, 17);
            this.cbUseNotes.TabIndex = 0;
            this.cbUseNotes.Text = "Отправлять уведомления по эл.почте:";
            this.cbUseNotes.UseVisualStyleBackColor = true;
            this.cbUseNotes.CheckStateChanged += new EventHandler(this.cbUseNotes_CheckStateChanged);
            this.tabFRecovery.Controls.Add(this.groupBox6);
            this.tabFRecovery.Location = new Point(4, 22);
            this.tabFRecovery.Name = "tabFRecovery";
            this.tabFRecovery.Padding = new Padding(3);
            this.tabFRecovery.Size = new Size(986, 555);
            this.tabFRecovery.TabIndex = 7;
            this.tabFRecovery.Text = "Резервирование файлов";
            this.tabFRecovery.UseVisualStyleBackColor = true;
            this.groupBox6.Controls.Add(this.BtnRCoveryClear);
            this.groupBox6.Controls.Add(this.btnRCoveryDirSet);
            this.groupBox6.Controls.Add(this.edtRecoveryDir);
            this.groupBox6.Location = new Point(31, 30);
            this.groupBox6.Name = "groupBox6";
            this.groupBox6.Size = new Size(495, 301);
            this.groupBox6.TabIndex = 0;
            this.groupBox6.TabStop = false;
            this.groupBox6.Text = "Папка для резервирования файлов, в процессе обработки которых произошли ошибки";
            this.BtnRCoveryClear.Enabled = false;
            this.BtnRCoveryClear.Location = new Point(87, 35);
            this.BtnRCoveryClear.Name = "BtnRCoveryClear";
            this.BtnRCoveryClear.Size = new Size(75, 23);
            this.BtnRCoveryClear.TabIndex = 2;
            this.BtnRCoveryClear.Text = "Очистить";
            this.BtnRCoveryClear.UseVisualStyleBackColor = true;
            this.btnRCoveryDirSet.Location = new Point(6, 35);
            this.btnRCoveryDirSet.Name = "btnRCoveryDirSet";
            this.btnRCoveryDirSet.Size = new Size(75, 23);
            this.btnRCoveryDirSet.TabIndex = 1;
            this.btnRCoveryDirSet.Text = "Задать...";
            this.btnRCoveryDirSet.UseVisualStyleBackColor = true;
            this.btnRCoveryDirSet.Click += new EventHandler(this.btnRCoveryDirSet_Click);
            this.edtRecoveryDir.Location = new Point(6, 64);
            this.edtRecoveryDir.Name = "edtRecoveryDir";
            this.edtRecoveryDir.ReadOnly = true;
            this.edtRecoveryDir.Size = new Size(483, 20);
            this.edtRecoveryDir.TabIndex = 0;
            this.tabPrinterSettings.Controls.Add(this.label24);
            this.tabPrinterSettings.Controls.Add(this.cmbCurrPrinters);
            this.tabPrinterSettings.Location = new Point(4, 22);
            this.tabPrinterSettings.Name = "tabPrinterSettings";
            this.tabPrinterSettings.Padding = new Padding(3);
            this.tabPrinterSettings.Size = new Size(986, 555);
            this.tabPrinterSettings.TabIndex = 8;
            this.tabPrinterSettings.Text = "Настройки печати";
            this.tabPrinterSettings.UseVisualStyleBackColor = true;
            this.label24.AutoSize = true;
            this.label24.Location = new Point(78, 102);
            this.label24.Name = "label24";
            this.label24.Size = new Size(162, 13);
            this.label24.TabIndex = 1;
            this.label24.Text = "Выберите принтер для печати:";
            this.cmbCurrPrinters.FormattingEnabled = true;
            this.cmbCurrPrinters.Location = new Point(78, 121);
            this.cmbCurrPrinters.Name = "cmbCurrPrinters";
            this.cmbCurrPrinters.Size = new Size(412, 21);
            this.cmbCurrPrinters.TabIndex = 0;
            this.cbNbkiSendT2AccWarn.AutoSize = true;
            this.cbNbkiSendT2AccWarn.Location = new Point(32, 74);
            this.cbNbkiSendT2AccWarn.Name = "cbNbkiSendT2AccWarn";
            this.cbNbkiSendT2AccWarn.Size = new Size(255, 17);
            this.cbNbkiSendT2AccWarn.TabIndex = 19;
            this.cbNbkiSendT2AccWarn.Text = "Высылать в случае принятия с замечаниями";
            this.cbNbkiSendT2AccWarn.UseVisualStyleBackColor = true;
            this.cbNbkiSendT2PartAcc.AutoSize = true;
            this.cbNbkiSendT2PartAcc.Location = new Point(32, 110);
            this.cbNbkiSendT2PartAcc.Name = "cbNbkiSendT2PartAcc";
            this.cbNbkiSendT2PartAcc.Size = new Size(233, 17);
            this.cbNbkiSendT2PartAcc.TabIndex = 20;
            this.cbNbkiSendT2PartAcc.Text = "Высылать в случае частичного принятия";
            this.cbNbkiSendT2PartAcc.UseVisualStyleBackColor = true;
            this.cbNbkiSendT2Reject.AutoSize = true;
            this.cbNbkiSendT2Reject.Location = new Point(342, 110);
            this.cbNbkiSendT2Reject.Name = "cbNbkiSendT2Reject";
            this.cbNbkiSendT2Reject.Size = new Size(186, 17);
            this.cbNbkiSendT2Reject.TabIndex = 21;
            this.cbNbkiSendT2Reject.Text = "Высылать в случае непринятия";
            this.cbNbkiSendT2Reject.UseVisualStyleBackColor = true;
            this.AutoScaleDimensions = new SizeF(6f, 13f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(1166, 611);
            this.Controls.Add(this.panelMainLeft);
            this.Controls.Add(this.tabMainSettings);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CFormWerba";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Настройки программы";
            this.FormClosing += new FormClosingEventHandler(this.CFormWerba_FormClosing);
            this.Load += new EventHandler(this.CFormWerba_Load);
            this.contextMenuContact.ResumeLayout(false);
            this.contextMenuWerba.ResumeLayout(false);
            this.toolStrip3.ResumeLayout(false);
            this.toolStrip3.PerformLayout();
            this.panelMainLeft.ResumeLayout(false);
            this.panelMainLeft.PerformLayout();
            this.tabMainSettings.ResumeLayout(false);
            this.tabPageDb.ResumeLayout(false);
            this.groupBox10.ResumeLayout(false);
            this.groupBox10.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox5.ResumeLayout(false);
            this.tabPageWerba.ResumeLayout(false);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel1.PerformLayout();
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            this.splitContainer1.EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.toolStrip2.ResumeLayout(false);
            this.toolStrip2.PerformLayout();
            this.tabPageP5.ResumeLayout(false);
            this.tabPageP5.PerformLayout();
            this.gb_p5_acc_flows.ResumeLayout(false);
            this.gb_p5_acc_flows.PerformLayout();
            this.tabPifSettings.ResumeLayout(false);
            this.tabPifSettings.PerformLayout();
            this.groupBox12.ResumeLayout(false);
            this.groupBox12.PerformLayout();
            this.pifActiveDays.EndInit();
            this.groupBox11.ResumeLayout(false);
            this.groupBox11.PerformLayout();
            this.tabPageForms.ResumeLayout(false);
            this.tabPageForms.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.gbFormPereodical.ResumeLayout(false);
            this.groupBox9.ResumeLayout(false);
            this.groupBox9.PerformLayout();
            this.groupBox7.ResumeLayout(false);
            this.groupBox7.PerformLayout();
            this.groupBox8.ResumeLayout(false);
            this.groupBox8.PerformLayout();
            this.udMarginDays.EndInit();
            this.tab311440Settings.ResumeLayout(false);
            this.tab311440Settings.PerformLayout();
            this.edt440MaxFileCopyTry.EndInit();
            this.groupBox14.ResumeLayout(false);
            this.groupBox14.PerformLayout();
            this.gb311XsdOutCheck.ResumeLayout(false);
            this.gb311XsdOutCheck.PerformLayout();
            this.edtMax311ArchMb.EndInit();
            this.edtMax311ArchQuant.EndInit();
            this.groupBox16.ResumeLayout(false);
            this.edt311Out.EndInit();
            this.groupBox13.ResumeLayout(false);
            this.groupBox13.PerformLayout();
            this.edt440MinCntrVal.EndInit();
            this.edtMax440ArchMb.EndInit();
            this.gb440XsdOutCheck.ResumeLayout(false);
            this.gb440XsdOutCheck.PerformLayout();
            this.edtMax440ArchQuant.EndInit();
            this.groupBox15.ResumeLayout(false);
            this.edt440Out.EndInit();
            this.tabSmevSettings.ResumeLayout(false);
            this.tabSmevConfPages.ResumeLayout(false);
            this.tabPageSmevENS.ResumeLayout(false);
            this.tabPageSmevENS.PerformLayout();
            this.smevGbAdapterParams.ResumeLayout(false);
            this.smevGbAdapterParams.PerformLayout();
            this.tabSmevEnsPages.ResumeLayout(false);
            this.tabPage3.ResumeLayout(false);
            this.tabPage3.PerformLayout();
            this.tabPage4.ResumeLayout(false);
            this.tabPage4.PerformLayout();
            this.groupBox28.ResumeLayout(false);
            this.groupBox28.PerformLayout();
            this.smevMaxArchMb.EndInit();
            this.smevMaxArchCount.EndInit();
            this.tabPageSmevFns311.ResumeLayout(false);
            this.tabPageSmevFns311.PerformLayout();
            this.groupBoxSmevFns.ResumeLayout(false);
            this.groupBoxSmevFns.PerformLayout();
            this.smevFns311MaxArchMb.EndInit();
            this.smevFns311MaxArchCount.EndInit();
            this.groupBox32.ResumeLayout(false);
            this.groupBox32.PerformLayout();
            this.tabPageSmevSFR311.ResumeLayout(false);
            this.tabPageSmevSFR311.PerformLayout();
            this.groupBoxSmevSfr.ResumeLayout(false);
            this.groupBoxSmevSfr.PerformLayout();
            this.smevSfr311MaxArchMb.EndInit();
            this.smevSfr311MaxArchCount.EndInit();
            this.groupBox33.ResumeLayout(false);
            this.groupBox33.PerformLayout();
            this.tabPageSmevFns6952.ResumeLayout(false);
            this.tabPageSmevFns6952.PerformLayout();
            this.groupBoxSmevFns6952.ResumeLayout(false);
            this.groupBoxSmevFns6952.PerformLayout();
            this.smevFns6952MaxArchMb.EndInit();
            this.smevFns6952MaxArchCount.EndInit();
            this.groupBox36.ResumeLayout(false);
            this.groupBox36.PerformLayout();
            this.tabPageSmevSfr2207.ResumeLayout(false);
            this.tabPageSmevSfr2207.PerformLayout();
            this.groupBoxSfr2207_other.ResumeLayout(false);
            this.groupBoxSfr2207_other.PerformLayout();
            this.groupBox35.ResumeLayout(false);
            this.groupBox35.PerformLayout();
            this.groupBoxSfr2207_sys.ResumeLayout(false);
            this.groupBoxSfr2207_sys.PerformLayout();
            this.groupBoxSfr2207_reply_to.ResumeLayout(false);
            this.groupBoxSfr2207_reply_to.PerformLayout();
            this.tab4512.ResumeLayout(false);
            this.tab4512.PerformLayout();
            this.groupBox34.ResumeLayout(false);
            this.groupBox34.PerformLayout();
            this.ud4512_autogen_delay_min.EndInit();
            this.groupBox22.ResumeLayout(false);
            this.groupBox22.PerformLayout();
            this.groupBox21.ResumeLayout(false);
            this.groupBox20.ResumeLayout(false);
            this.groupBox20.PerformLayout();
            this.groupBox19.ResumeLayout(false);
            this.groupBox19.PerformLayout();
            this.groupBox18.ResumeLayout(false);
            this.groupBox18.PerformLayout();
            this.ud4512_dckr_val.EndInit();
            this.ud4512_dcei_val.EndInit();
            this.ud4512_pskr_val.EndInit();
            this.ud4512_psei_val.EndInit();
            this.tab1459.ResumeLayout(false);
            this.tab1459.PerformLayout();
            this.groupBox37.ResumeLayout(false);
            this.groupBox37.PerformLayout();
            this.tabControl2.ResumeLayout(false);
            this.tabPage5.ResumeLayout(false);
            this.tabPage5.PerformLayout();
            this.tabPage6.ResumeLayout(false);
            this.tabPage6.PerformLayout();
            this.ud1459KessfCounter.EndInit();
            this.ud1459KesdDayCounter.EndInit();
            this.groupBox23.ResumeLayout(false);
            this.tabCtrl1459dirs.ResumeLayout(false);
            this.tabPageDT.ResumeLayout(false);
            this.tabPageDT.PerformLayout();
            this.tabPageSF.ResumeLayout(false);
            this.tabPageSF.PerformLayout();
            this.tabPage4936.ResumeLayout(false);
            this.groupBox26.ResumeLayout(false);
            this.groupBox26.PerformLayout();
            this.groupBox27.ResumeLayout(false);
            this.groupBox27.PerformLayout();
            this.edt4936CountNewVal.EndInit();
            this.tabPageVBK181.ResumeLayout(false);
            this.tabPageVBK181.PerformLayout();
            this.tabPageKyc.ResumeLayout(false);
            this.groupBox24.ResumeLayout(false);
            this.groupBox24.PerformLayout();
            this.tabPage5930S.ResumeLayout(false);
            this.tabPage5930S.PerformLayout();
            this.groupBox25.ResumeLayout(false);
            this.groupBox25.PerformLayout();
            this.groupBox17.ResumeLayout(false);
            this.groupBox17.PerformLayout();
            this.tabPageAZVSett.ResumeLayout(false);
            this.groupBox31.ResumeLayout(false);
            this.groupBox31.PerformLayout();
            this.groupBox30.ResumeLayout(false);
            this.groupBox30.PerformLayout();
            this.groupBox29.ResumeLayout(false);
            this.groupBox29.PerformLayout();
            this.tabPageLog.ResumeLayout(false);
            this.groupBox4.ResumeLayout(false);
            this.groupBox4.PerformLayout();
            this.edtEventsListLimit.EndInit();
            this.tabPageNotes.ResumeLayout(false);
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.gb_notify_tree.ResumeLayout(false);
            this.gb_notify_tree.PerformLayout();
            this.toolStripTreeNotes.ResumeLayout(false);
            this.toolStripTreeNotes.PerformLayout();
            this.gpBoxNotifycations.ResumeLayout(false);
            this.gpBoxNotifycations.PerformLayout();
            this.tabNoteProps.ResumeLayout(false);
            this.tabBasic.ResumeLayout(false);
            this.tabBasic.PerformLayout();
            this.tabMpsoCal.ResumeLayout(false);
            this.tabMpsoCal.PerformLayout();
            this.gbNotesForm.ResumeLayout(false);
            this.EdtBeforeDays.EndInit();
            this.tabPif.ResumeLayout(false);
            this.tabPif.PerformLayout();
            this.tabFns440.ResumeLayout(false);
            this.tabFns440.PerformLayout();
            this.edtFns440OutSumOverDelay.EndInit();
            this.edtFns311440NoteDelay.EndInit();
            this.tabFns4512.ResumeLayout(false);
            this.tabFns4512.PerformLayout();
            this.tabCb550.ResumeLayout(false);
            this.tabCb550.PerformLayout();
            this.tabRuntError.ResumeLayout(false);
            this.tabFts1459.ResumeLayout(false);
            this.tabFts1459.PerformLayout();
            this.tabKyc.ResumeLayout(false);
            this.tabKyc.PerformLayout();
            this.edtKycWaitSendStatus.EndInit();
            this.tab4936.ResumeLayout(false);
            this.tab4936.PerformLayout();
            this.tabPageWE.ResumeLayout(false);
            this.tabPageWE.PerformLayout();
            this.tabWEProps.ResumeLayout(false);
            this.tabWE_440_ENS_SMEV_WAIT_SEND.ResumeLayout(false);
            this.tabWE_440_ENS_SMEV_WAIT_SEND.PerformLayout();
            this.edtWeSmevWaitSendMin.EndInit();
            this.tabWE_440_ENS_SMEV_WAIT_ACK.ResumeLayout(false);
            this.tabWE_440_ENS_SMEV_WAIT_ACK.PerformLayout();
            this.edtWeSmevAckHours.EndInit();
            this.tabWE_440_WAIT_IZVTUB.ResumeLayout(false);
            this.tabWE_440_WAIT_IZVTUB.PerformLayout();
            this.edtWe440WaitIzvtubMin.EndInit();
            this.tabWE_440_ENS_SMEV_WAIT_KVIT_ARCH.ResumeLayout(false);
            this.tabWE_440_ENS_SMEV_WAIT_KVIT_ARCH.PerformLayout();
            this.edtWEWaitKvitArchMin.EndInit();
            this.tabWE_440_ENS_SMEV_CHECK_ADAPT_DIRS.ResumeLayout(false);
            this.tabWE_440_ENS_SMEV_CHECK_ADAPT_DIRS.PerformLayout();
            this.tabWE_440_ENS_SMEV_CHECK_ADAPT_DIRS_OVERFLOW.ResumeLayout(false);
            this.tabWE_440_ENS_SMEV_CHECK_ADAPT_DIRS_OVERFLOW.PerformLayout();
            this.tabWE_OTHER_CHECK_FILE_PATH.ResumeLayout(false);
            this.tabWE_OTHER_CHECK_FILE_PATH.PerformLayout();
            this.tabPageDelta.ResumeLayout(false);
            this.tabPageDelta.PerformLayout();
            this.edtDeltaWaitSendStatus.EndInit();
            this.tabPage5930.ResumeLayout(false);
            this.tabPage5930.PerformLayout();
            this.tabPageAZV.ResumeLayout(false);
            this.tabPageAZV.PerformLayout();
            this.tabPageEPVV.ResumeLayout(false);
            this.tabPageEPVV.PerformLayout();
            this.tabPageZBRBraririo.ResumeLayout(false);
            this.tabPageZBRBraririo.PerformLayout();
            this.tabPageRFoiv.ResumeLayout(false);
            this.tabPageRFoiv.PerformLayout();
            this.tabPageSFR2207.ResumeLayout(false);
            this.tabPageSFR2207.PerformLayout();
            this.tabPageFns211.ResumeLayout(false);
            this.tabPageFns211.PerformLayout();
            this.tabPageNoteVbk181.ResumeLayout(false);
            this.tabPageNoteVbk181.PerformLayout();
            this.tabPageNoteNbki.ResumeLayout(false);
            this.tabPageNoteNbki.PerformLayout();
            this.groupBox38.ResumeLayout(false);
            this.groupBox38.PerformLayout();
            this.edtNbkiStatusDelayMin.EndInit();
            this.tabPageNotariat.ResumeLayout(false);
            this.tabPageNotariat.PerformLayout();
            this.toolStripEdtNote.ResumeLayout(false);
            this.toolStripEdtNote.PerformLayout();
            this.tabPage2.ResumeLayout(false);
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.tabFRecovery.ResumeLayout(false);
            this.groupBox6.ResumeLayout(false);
            this.groupBox6.PerformLayout();
            this.tabPrinterSettings.ResumeLayout(false);
            this.tabPrinterSettings.PerformLayout();
            this.ResumeLayout(false);
        }

        // Token: 0x0400512A RID: 20778
        private IContainer components;

        // Token: 0x0400512B RID: 20779
        private GroupBox groupBox12;

        // Token: 0x0400512C RID: 20780
        private GroupBox groupBox16;

        // Token: 0x0400512D RID: 20781
        private GroupBox groupBox15;

        // Token: 0x0400512E RID: 20782
        private GroupBox gb_p5_acc_flows;

        // Token: 0x0400512F RID: 20783
        private GroupBox groupBox14;

        // Token: 0x04005130 RID: 20784
        private GroupBox groupBox13;

        // Token: 0x04005131 RID: 20785
        private TabPage tabPageDelta;

        // Token: 0x04005132 RID: 20786
        private TabPage tab5930;

        // Token: 0x04005133 RID: 20787
        private TabPage tabPage5930;

        // Token: 0x04005134 RID: 20788
        private TabPage tabPageAZV;

        // Token: 0x04005135 RID: 20789
        private TabPage tabPageEPVV;

        // Token: 0x04005136 RID: 20790
        private TabPage tabPageZBRBraririo;

        // Token: 0x04005137 RID: 20791
        private TabPage tabPageRFoiv;

        // Token: 0x04005138 RID: 20792
        private TabPage tabPageSFR2207;

        // Token: 0x04005139 RID: 20793
        private TabPage tabPageFns211;

        // Token: 0x0400513A RID: 20794
        private TabPage tabPageVBK181;

        // Token: 0x0400513B RID: 20795
        private TabPage tabPifSettings;

        // Token: 0x0400513C RID: 20796
        private GroupBox groupBox9;

        // Token: 0x0400513D RID: 20797
        private GroupBox gbFormPereodical;

        // Token: 0x0400513E RID: 20798
        private TabPage tabPageNoteVbk181;

        // Token: 0x0400513F RID: 20799
        private TabPage tabPageNoteNbki;

        // Token: 0x04005140 RID: 20800
        private TabPage tabPageNotariat;

        // Token: 0x04005141 RID: 20801
        private TabPage tabFRecovery;

        // Token: 0x04005142 RID: 20802
        private GroupBox groupBox6;
        // Token: 0x04005143 RID: 20803
        private Label label50;

        // Token: 0x04005144 RID: 20804
        private NumericUpDown edtDeltaWaitSendStatus;

        // Token: 0x04005145 RID: 20805
        private Label label51;

        // Token: 0x04005146 RID: 20806
        private TextBox edtDeltaSubType;

        // Token: 0x04005147 RID: 20807
        private Label label53;

        // Token: 0x04005148 RID: 20808
        private TextBox edt5930SubType;

        // Token: 0x04005149 RID: 20809
        private Label label56;

        // Token: 0x0400514A RID: 20810
        private TextBox edtAzvSubType;

        // Token: 0x0400514B RID: 20811
        private CheckBox cbEpvvAttachFiles;
        // Token: 0x0400514C RID: 20812
        private Label label58;
        // Token: 0x0400514D RID: 20813
        private TextBox edtEpvvSubType;
        // Token: 0x0400514E RID: 20814
        private CheckBox cbZbrMd5OnlyErrorNotify;
        // Token: 0x0400514F RID: 20815
        private Label label107;
        // Token: 0x04005150 RID: 20816
        private TextBox edtRFoivSubType;

        // Token: 0x04005151 RID: 20817
        private CheckBox cbSfr2207GenOnOutSent;

        // Token: 0x04005152 RID: 20818
        private CheckBox cbSfr2207GenOnOutMsg;
        // Token: 0x04005153 RID: 20819
        private Label label112;
        // Token: 0x04005154 RID: 20820
        private TextBox edtSfr2207SubType;
        // Token: 0x04005155 RID: 20821
        private Label label127;
        // Token: 0x04005156 RID: 20822
        private TextBox edtFns211SubType;
        // Token: 0x04005157 RID: 20823
        private Label label138;
        // Token: 0x04005158 RID: 20824
        private TextBox edtNotVbk181SubType;

        // Token: 0x04005159 RID: 20825
        private CheckBox cbNbkiSendT2Reject;

        // Token: 0x0400515A RID: 20826
        private CheckBox cbNbkiSendT2PartAcc;

        // Token: 0x0400515B RID: 20827
        private CheckBox cbNbkiSendT2AccWarn;
        // Token: 0x0400515C RID: 20828
        private TextBox edtNbkiAdditionalFilter;
        // Token: 0x0400515D RID: 20829
        private CheckBox cbNbkiUseAdditionalFilter;
        // Token: 0x0400515E RID: 20830
        private CheckBox cbNbkiSendOnKvitError;
        // Token: 0x0400515F RID: 20831
        private CheckBox cbNbkiSendOnProcError;
        // Token: 0x04005160 RID: 20832
        private Label label139;
        // Token: 0x04005161 RID: 20833
        private TextBox edtNotNbkiSubType;
        // Token: 0x04005162 RID: 20834
        private GroupBox groupBox38;

        // Token: 0x04005163 RID: 20835
        private NumericUpDown edtNbkiStatusDelayMin;

        // Token: 0x04005164 RID: 20836
        private Label label140;
        // Token: 0x04005165 RID: 20837
        private Label label141;
        // Token: 0x04005166 RID: 20838
        private TextBox edtNotNotar234SubType;
        // Token: 0x04005167 RID: 20839
        private CheckBox cbUseNoteSubject;
        // Token: 0x04005168 RID: 20840
        private TextBox edtNoteSubject;
        // Token: 0x04005169 RID: 20841
        private CheckBox cbUseOwnNotAddr;
        // Token: 0x0400516A RID: 20842
        private TextBox edtNoteAddrTo;
        // Token: 0x0400516B RID: 20843
        private ToolStrip toolStripEdtNote;
        // Token: 0x0400516C RID: 20844
        private ToolStripButton toolBtnNoteSave;
        // Token: 0x0400516D RID: 20845
        private ToolStripButton toolBtnNoteAddForm;
        // Token: 0x0400516E RID: 20846
        private ToolStripButton toolBtnNoteRemForm;
        // Token: 0x0400516F RID: 20847
        private ToolStripButton toolBtnNoteAddRule;
        // Token: 0x04005170 RID: 20848
        private ToolStripButton toolBtnNoteDelRule;
        // Token: 0x04005171 RID: 20849
        private TextBox edtNot_name;
        // Token: 0x04005172 RID: 20850
        private CheckBox cbNotifyActive;
        // Token: 0x04005173 RID: 20851
        private TabPage tabPage2;
        // Token: 0x04005174 RID: 20852
        private GroupBox groupBox3;
        // Token: 0x04005175 RID: 20853
        private CheckBox cb_noter_ssl_on;
        // Token: 0x04005176 RID: 20854
        private Label label22;

        // Token: 0x04005177 RID: 20855
        private Button BtnSMTPNoterTest;
        // Token: 0x04005178 RID: 20856
        private Label label19;
        // Token: 0x04005179 RID: 20857
        private Label label18;
        // Token: 0x0400517A RID: 20858
        private Label label17;
        // Token: 0x0400517B RID: 20859
        private Label label16;
        // Token: 0x0400517C RID: 20860
        private Label label15;
        // Token: 0x0400517D RID: 20861
        private Label label14;
        // Token: 0x0400517E RID: 20862
        private TextBox edt_noter_smtp_host;
        // Token: 0x0400517F RID: 20863
        private TextBox edt_noter_user_to;
        // Token: 0x04005180 RID: 20864
        private TextBox edt_noter_user_from;
        // Token: 0x04005181 RID: 20865
        private TextBox edt_noter_user_pwd;
        // Token: 0x04005182 RID: 20866
        private TextBox edt_noter_user_name_login;
        // Token: 0x04005183 RID: 20867
        private TextBox edt_noter_smtp_port;
        // Token: 0x04005184 RID: 20868
        private CheckBox cbUseNotes;
        // Token: 0x04005185 RID: 20869
        private Button BtnRCoveryClear;
        // Token: 0x04005186 RID: 20870
        private Button btnRCoveryDirSet;
        // Token: 0x04005187 RID: 20871
        private TextBox edtRecoveryDir;
        // Token: 0x04005188 RID: 20872
        private TabPage tabPrinterSettings;
        // Token: 0x04005189 RID: 20873
        private Label label24;
        // Token: 0x0400518A RID: 20874
        private ComboBox cmbCurrPrinters;
    }
}
