/*
 * Lays out part of the settings form: it sizes the tree view, fills the settings tab control with
 * its pages and their labels, path boxes, check boxes, numeric limits and buttons, and hooks up
 * this class's event handlers.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ixvobex
{
    internal partial class CFormWerba : Form
    {
        /// <summary>
        /// The resource manager supplies button images by key from this form's resources.
        /// </summary>
        private void InitializeComponentPart2()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(CFormWerba));
            this.treeViewSmev.SelectedImageIndex = 1;
            this.treeViewSmev.ShowNodeToolTips = true;
            this.treeViewSmev.Size = new Size(148, 527);
            this.treeViewSmev.TabIndex = 31;
            this.treeViewSmev.AfterSelect += this.treeViewSmev_AfterSelect;
            this.tabSmevConfPages.Controls.Add(this.tabPageSmevENS);
            this.tabSmevConfPages.Controls.Add(this.tabPageSmevFns311);
            this.tabSmevConfPages.Controls.Add(this.tabPageSmevSFR311);
            this.tabSmevConfPages.Controls.Add(this.tabPageSmevFns6952);
            this.tabSmevConfPages.Controls.Add(this.tabPageSmevSfr2207);
            this.tabSmevConfPages.Controls.Add(this.tabPageNULL);
            this.tabSmevConfPages.Location = new Point(160, 6);
            this.tabSmevConfPages.Name = "tabSmevConfPages";
            this.tabSmevConfPages.SelectedIndex = 0;
            this.tabSmevConfPages.Size = new Size(823, 511);
            this.tabSmevConfPages.TabIndex = 30;
            this.tabPageSmevENS.Controls.Add(this.smevEdtEnsCorr);
            this.tabPageSmevENS.Controls.Add(this.label76);
            this.tabPageSmevENS.Controls.Add(this.cbCheckXSD402);
            this.tabPageSmevENS.Controls.Add(this.button8);
            this.tabPageSmevENS.Controls.Add(this.smevGbAdapterParams);
            this.tabPageSmevENS.Controls.Add(this.groupBox28);
            this.tabPageSmevENS.Controls.Add(this.label63);
            this.tabPageSmevENS.Controls.Add(this.BtnPbSettingsEns);
            this.tabPageSmevENS.Controls.Add(this.smevCmbInArchMode);
            this.tabPageSmevENS.Controls.Add(this.smevCmbOutArchMode);
            this.tabPageSmevENS.Controls.Add(this.label61);
            this.tabPageSmevENS.Controls.Add(this.label62);
            this.tabPageSmevENS.Controls.Add(this.smevMaxArchMb);
            this.tabPageSmevENS.Controls.Add(this.smevMaxArchCount);
            this.tabPageSmevENS.Controls.Add(this.label64);
            this.tabPageSmevENS.Location = new Point(4, 22);
            this.tabPageSmevENS.Name = "tabPageSmevENS";
            this.tabPageSmevENS.Padding = new Padding(3);
            this.tabPageSmevENS.Size = new Size(815, 485);
            this.tabPageSmevENS.TabIndex = 0;
            this.tabPageSmevENS.Text = "ЕНС";
            this.tabPageSmevENS.UseVisualStyleBackColor = true;
            this.smevEdtEnsCorr.Location = new Point(149, 212);
            this.smevEdtEnsCorr.Name = "smevEdtEnsCorr";
            this.smevEdtEnsCorr.Size = new Size(99, 20);
            this.smevEdtEnsCorr.TabIndex = 1;
            this.label76.AutoSize = true;
            this.label76.Location = new Point(23, 217);
            this.label76.Name = "label76";
            this.label76.Size = new Size(124, 13);
            this.label76.TabIndex = 30;
            this.label76.Text = "Код получателя (ФНС):";
            this.cbCheckXSD402.AutoSize = true;
            this.cbCheckXSD402.Location = new Point(630, 216);
            this.cbCheckXSD402.Name = "cbCheckXSD402";
            this.cbCheckXSD402.Size = new Size(189, 17);
            this.cbCheckXSD402.TabIndex = 45;
            this.cbCheckXSD402.Text = "Проверка по XSD для ЕНС 4.0.3";
            this.cbCheckXSD402.UseVisualStyleBackColor = true;
            this.button8.Location = new Point(22, 6);
            this.button8.Name = "button8";
            this.button8.Size = new Size(219, 48);
            this.button8.TabIndex = 44;
            this.button8.Text = "Отправить тестовый запрос для Эмуляц.тестирования (ЕНС 4.0.3)";
            this.button8.UseVisualStyleBackColor = true;
            this.button8.Click += this.button8_Click_1;
            this.smevGbAdapterParams.Controls.Add(this.label66);
            this.smevGbAdapterParams.Controls.Add(this.tabSmevEnsPages);
            this.smevGbAdapterParams.Location = new Point(10, 239);
            this.smevGbAdapterParams.Name = "smevGbAdapterParams";
            this.smevGbAdapterParams.Size = new Size(803, 240);
            this.smevGbAdapterParams.TabIndex = 28;
            this.smevGbAdapterParams.TabStop = false;
            this.smevGbAdapterParams.Text = "Параметры для адаптера СМЭВ Минкомсвязи";
            this.label66.AutoSize = true;
            this.label66.Location = new Point(312, -15);
            this.label66.Name = "label66";
            this.label66.Size = new Size(124, 13);
            this.label66.TabIndex = 3;
            this.label66.Text = "Код получателя (ФНС):";
            this.tabSmevEnsPages.Controls.Add(this.tabPage3);
            this.tabSmevEnsPages.Controls.Add(this.tabPage4);
            this.tabSmevEnsPages.Location = new Point(18, 19);
            this.tabSmevEnsPages.Name = "tabSmevEnsPages";
            this.tabSmevEnsPages.SelectedIndex = 0;
            this.tabSmevEnsPages.Size = new Size(778, 215);
            this.tabSmevEnsPages.TabIndex = 31;
            this.tabPage3.Controls.Add(this.label67);
            this.tabPage3.Controls.Add(this.smevEdtCbaMsgOutDir);
            this.tabPage3.Controls.Add(this.smevBtnCbaInMulty);
            this.tabPage3.Controls.Add(this.label65);
            this.tabPage3.Controls.Add(this.smevCbCheckOutFaults);
            this.tabPage3.Controls.Add(this.smevEdtSysId);
            this.tabPage3.Controls.Add(this.smevEdtCbaIn);
            this.tabPage3.Controls.Add(this.label69);
            this.tabPage3.Controls.Add(this.smevEdtCbaOut);
            this.tabPage3.Controls.Add(this.smevEdtZipOutAlias);
            this.tabPage3.Controls.Add(this.label68);
            this.tabPage3.Location = new Point(4, 22);
            this.tabPage3.Name = "tabPage3";
            this.tabPage3.Padding = new Padding(3);
            this.tabPage3.Size = new Size(770, 189);
            this.tabPage3.TabIndex = 0;
            this.tabPage3.Text = "4.0.2";
            this.tabPage3.UseVisualStyleBackColor = true;
            this.label67.AutoSize = true;
            this.label67.Location = new Point(17, 9);
            this.label67.Name = "label67";
            this.label67.Size = new Size(160, 13);
            this.label67.TabIndex = 6;
            this.label67.Text = "Путь входящих xml-конвертов:";
            this.smevEdtCbaMsgOutDir.Location = new Point(20, 137);
            this.smevEdtCbaMsgOutDir.Name = "smevEdtCbaMsgOutDir";
            this.smevEdtCbaMsgOutDir.Size = new Size(745, 20);
            this.smevEdtCbaMsgOutDir.TabIndex = 29;
            this.smevBtnCbaInMulty.Image = (Image)resources.GetObject("smevBtnCbaInMulty.Image");
            this.smevBtnCbaInMulty.Location = new Point(735, 6);
            this.smevBtnCbaInMulty.Name = "smevBtnCbaInMulty";
            this.smevBtnCbaInMulty.Size = new Size(30, 23);
            this.smevBtnCbaInMulty.TabIndex = 30;
            this.smevBtnCbaInMulty.UseVisualStyleBackColor = true;
            this.smevBtnCbaInMulty.Click += this.smevBtnCbaInMulty_Click;
            this.label65.AutoSize = true;
            this.label65.Location = new Point(584, 115);
            this.label65.Name = "label65";
            this.label65.Size = new Size(75, 13);
            this.label65.TabIndex = 2;
            this.label65.Text = "ИД системы:";
            this.smevCbCheckOutFaults.AutoSize = true;
            this.smevCbCheckOutFaults.Location = new Point(11, 114);
            this.smevCbCheckOutFaults.Name = "smevCbCheckOutFaults";
            this.smevCbCheckOutFaults.Size = new Size(531, 17);
            this.smevCbCheckOutFaults.TabIndex = 28;
            this.smevCbCheckOutFaults.Text = "Проверять ошибки отправки во внутренней папке сообщений адаптера (..\\messages\\<NNNNNN>\\):";
            this.smevCbCheckOutFaults.UseVisualStyleBackColor = true;
            this.smevCbCheckOutFaults.CheckedChanged += this.smevCbCheckOutFaults_CheckedChanged;
            this.smevEdtSysId.Location = new Point(665, 112);
            this.smevEdtSysId.Name = "smevEdtSysId";
            this.smevEdtSysId.Size = new Size(100, 20);
            this.smevEdtSysId.TabIndex = 0;
            this.smevEdtCbaIn.Location = new Point(183, 6);
            this.smevEdtCbaIn.Name = "smevEdtCbaIn";
            this.smevEdtCbaIn.Size = new Size(540, 20);
            this.smevEdtCbaIn.TabIndex = 4;
            this.smevEdtCbaIn.WordWrap = false;
            this.label69.AutoSize = true;
            this.label69.Location = new Point(5, 91);
            this.label69.Name = "label69";
            this.label69.Size = new Size(195, 13);
            this.label69.TabIndex = 9;
            this.label69.Text = "Локальный путь исходящих архивов:";
            this.smevEdtCbaOut.Location = new Point(183, 54);
            this.smevEdtCbaOut.Name = "smevEdtCbaOut";
            this.smevEdtCbaOut.Size = new Size(582, 20);
            this.smevEdtCbaOut.TabIndex = 5;
            this.smevEdtZipOutAlias.Location = new Point(215, 88);
            this.smevEdtZipOutAlias.Name = "smevEdtZipOutAlias";
            this.smevEdtZipOutAlias.Size = new Size(550, 20);
            this.smevEdtZipOutAlias.TabIndex = 8;
            this.label68.AutoSize = true;
            this.label68.Location = new Point(12, 57);
            this.label68.Name = "label68";
            this.label68.Size = new Size(166, 13);
            this.label68.TabIndex = 7;
            this.label68.Text = "Путь исходящих xml-конвертов:";
            this.tabPage4.Controls.Add(this.label108);
            this.tabPage4.Controls.Add(this.smev403EdtCbaSent);
            this.tabPage4.Controls.Add(this.label93);
            this.tabPage4.Controls.Add(this.smevEdt403SysId);
            this.tabPage4.Controls.Add(this.label90);
            this.tabPage4.Controls.Add(this.smev403EdtCbaMsgOutDir);
            this.tabPage4.Controls.Add(this.smevBtnEns403CbaInMulty);
            this.tabPage4.Controls.Add(this.smev403CbCheckOutFaults);
            this.tabPage4.Controls.Add(this.smev403EdtCbaIn);
            this.tabPage4.Controls.Add(this.label91);
            this.tabPage4.Controls.Add(this.smev403EdtCbaOut);
            this.tabPage4.Controls.Add(this.smev403EdtZipOutAlias);
            this.tabPage4.Controls.Add(this.label92);
            this.tabPage4.Location = new Point(4, 22);
            this.tabPage4.Name = "tabPage4";
            this.tabPage4.Padding = new Padding(3);
            this.tabPage4.Size = new Size(770, 189);
            this.tabPage4.TabIndex = 1;
            this.tabPage4.Text = "4.0.3";
            this.tabPage4.UseVisualStyleBackColor = true;
            this.label108.AutoSize = true;
            this.label108.Location = new Point(3, 166);
            this.label108.Name = "label108";
            this.label108.Size = new Size(222, 13);
            this.label108.TabIndex = 43;
            this.label108.Text = "Путь отправленных (/sent/) xml-конвертов:";
            this.smev403EdtCbaSent.Location = new Point(225, 163);
            this.smev403EdtCbaSent.Name = "smev403EdtCbaSent";
            this.smev403EdtCbaSent.Size = new Size(540, 20);
            this.smev403EdtCbaSent.TabIndex = 42;
            this.label93.AutoSize = true;
            this.label93.Location = new Point(584, 115);
            this.label93.Name = "label93";
            this.label93.Size = new Size(75, 13);
            this.label93.TabIndex = 41;
            this.label93.Text = "ИД системы:";
            this.smevEdt403SysId.Location = new Point(665, 111);
            this.smevEdt403SysId.Name = "smevEdt403SysId";
            this.smevEdt403SysId.Size = new Size(100, 20);
            this.smevEdt403SysId.TabIndex = 40;
            this.label90.AutoSize = true;
            this.label90.Location = new Point(16, 9);
            this.label90.Name = "label90";
            this.label90.Size = new Size(160, 13);
            this.label90.TabIndex = 33;
            this.label90.Text = "Путь входящих xml-конвертов:";
            this.smev403EdtCbaMsgOutDir.Location = new Point(10, 137);
            this.smev403EdtCbaMsgOutDir.Name = "smev403EdtCbaMsgOutDir";
            this.smev403EdtCbaMsgOutDir.Size = new Size(755, 20);
            this.smev403EdtCbaMsgOutDir.TabIndex = 38;
            this.smevBtnEns403CbaInMulty.Image = (Image)resources.GetObject("smevBtnEns403CbaInMulty.Image");
            this.smevBtnEns403CbaInMulty.Location = new Point(734, 6);
            this.smevBtnEns403CbaInMulty.Name = "smevBtnEns403CbaInMulty";
            this.smevBtnEns403CbaInMulty.Size = new Size(30, 23);
            this.smevBtnEns403CbaInMulty.TabIndex = 39;
            this.smevBtnEns403CbaInMulty.UseVisualStyleBackColor = true;
            this.smevBtnEns403CbaInMulty.Click += this.smevBtnEns403CbaInMulty_Click;
            this.smev403CbCheckOutFaults.AutoSize = true;
            this.smev403CbCheckOutFaults.Location = new Point(10, 114);
            this.smev403CbCheckOutFaults.Name = "smev403CbCheckOutFaults";
            this.smev403CbCheckOutFaults.Size = new Size(531, 17);
            this.smev403CbCheckOutFaults.TabIndex = 37;
            this.smev403CbCheckOutFaults.Text = "Проверять ошибки отправки во внутренней папке сообщений адаптера (..\\messages\\<NNNNNN>\\):";
            this.smev403CbCheckOutFaults.UseVisualStyleBackColor = true;
            this.smev403CbCheckOutFaults.CheckedChanged += this.smev403CbCheckOutFaults_CheckedChanged;
            this.smev403EdtCbaIn.Location = new Point(182, 6);
            this.smev403EdtCbaIn.Name = "smev403EdtCbaIn";
            this.smev403EdtCbaIn.Size = new Size(540, 20);
            this.smev403EdtCbaIn.TabIndex = 31;
            this.smev403EdtCbaIn.WordWrap = false;
            this.label91.AutoSize = true;
            this.label91.Location = new Point(16, 87);
            this.label91.Name = "label91";
            this.label91.Size = new Size(195, 13);
            this.label91.TabIndex = 36;
            this.label91.Text = "Локальный путь исходящих архивов:";
            this.smev403EdtCbaOut.Location = new Point(224, 54);
            this.smev403EdtCbaOut.Name = "smev403EdtCbaOut";
            this.smev403EdtCbaOut.Size = new Size(540, 20);
            this.smev403EdtCbaOut.TabIndex = 32;
            this.smev403EdtZipOutAlias.Location = new Point(223, 84);
            this.smev403EdtZipOutAlias.Name = "smev403EdtZipOutAlias";
            this.smev403EdtZipOutAlias.Size = new Size(541, 20);
            this.smev403EdtZipOutAlias.TabIndex = 35;
            this.label92.AutoSize = true;
            this.label92.Location = new Point(45, 57);
            this.label92.Name = "label92";
            this.label92.Size = new Size(166, 13);
            this.label92.TabIndex = 34;
            this.label92.Text = "Путь исходящих xml-конвертов:";
            this.groupBox28.Controls.Add(this.smevEdtBackupOutArchPath);
            this.groupBox28.Controls.Add(this.smevEdtBackupInArchKvitPath);
            this.groupBox28.Controls.Add(this.smevEdtBackupInArchPath);
            this.groupBox28.Controls.Add(this.smevCbBackupInArchPath);
            this.groupBox28.Controls.Add(this.smevCbBackupInArchKvitPath);
            this.groupBox28.Controls.Add(this.smevCbBackupOutArchPath);
            this.groupBox28.Location = new Point(6, 57);
            this.groupBox28.Name = "groupBox28";
            this.groupBox28.Size = new Size(803, 152);
            this.groupBox28.TabIndex = 0;
            this.groupBox28.TabStop = false;
            this.groupBox28.Text = "Пути резервирования файлов:";
            this.smevEdtBackupOutArchPath.DetectUrls = false;
            this.smevEdtBackupOutArchPath.Location = new Point(34, 81);
            this.smevEdtBackupOutArchPath.Multiline = false;
            this.smevEdtBackupOutArchPath.Name = "smevEdtBackupOutArchPath";
            this.smevEdtBackupOutArchPath.Size = new Size(676, 20);
            this.smevEdtBackupOutArchPath.TabIndex = 11;
            this.smevEdtBackupOutArchPath.Text = "";
            this.smevEdtBackupOutArchPath.WordWrap = false;
            this.smevEdtBackupInArchKvitPath.DetectUrls = false;
            this.smevEdtBackupInArchKvitPath.Location = new Point(34, 127);
            this.smevEdtBackupInArchKvitPath.Multiline = false;
            this.smevEdtBackupInArchKvitPath.Name = "smevEdtBackupInArchKvitPath";
            this.smevEdtBackupInArchKvitPath.Size = new Size(676, 20);
            this.smevEdtBackupInArchKvitPath.TabIndex = 10;
            this.smevEdtBackupInArchKvitPath.Text = "";
            this.smevEdtBackupInArchKvitPath.WordWrap = false;
            this.smevEdtBackupInArchPath.DetectUrls = false;
            this.smevEdtBackupInArchPath.Location = new Point(34, 40);
            this.smevEdtBackupInArchPath.Multiline = false;
            this.smevEdtBackupInArchPath.Name = "smevEdtBackupInArchPath";
            this.smevEdtBackupInArchPath.Size = new Size(676, 20);
            this.smevEdtBackupInArchPath.TabIndex = 9;
            this.smevEdtBackupInArchPath.Text = "";
            this.smevEdtBackupInArchPath.WordWrap = false;
            this.smevCbBackupInArchPath.AutoSize = true;
            this.smevCbBackupInArchPath.Location = new Point(39, 19);
            this.smevCbBackupInArchPath.Name = "smevCbBackupInArchPath";
            this.smevCbBackupInArchPath.Size = new Size(275, 17);
            this.smevCbBackupInArchPath.TabIndex = 8;
            this.smevCbBackupInArchPath.Text = "Резервировать входящие транспортные архивы:";
            this.smevCbBackupInArchPath.UseVisualStyleBackColor = true;
            this.smevCbBackupInArchKvitPath.AutoSize = true;
            this.smevCbBackupInArchKvitPath.Location = new Point(39, 107);
            this.smevCbBackupInArchKvitPath.Name = "smevCbBackupInArchKvitPath";
            this.smevCbBackupInArchKvitPath.Size = new Size(315, 17);
            this.smevCbBackupInArchKvitPath.TabIndex = 7;
            this.smevCbBackupInArchKvitPath.Text = "Резервировать квитанции о приеме исходящих архивов:";
            this.smevCbBackupInArchKvitPath.UseVisualStyleBackColor = true;
            this.smevCbBackupOutArchPath.AutoSize = true;
            this.smevCbBackupOutArchPath.Location = new Point(39, 62);
            this.smevCbBackupOutArchPath.Name = "smevCbBackupOutArchPath";
            this.smevCbBackupOutArchPath.Size = new Size(281, 17);
            this.smevCbBackupOutArchPath.TabIndex = 6;
            this.smevCbBackupOutArchPath.Text = "Резервировать исходящие транспортные архивы:";
            this.smevCbBackupOutArchPath.UseVisualStyleBackColor = true;
            this.label63.AutoSize = true;
            this.label63.Location = new Point(462, 217);
            this.label63.Name = "label63";
            this.label63.Size = new Size(111, 13);
            this.label63.TabIndex = 26;
            this.label63.Text = "Размер архива (Мб):";
            this.BtnPbSettingsEns.Location = new Point(712, 6);
            this.BtnPbSettingsEns.Name = "BtnPbSettingsEns";
            this.BtnPbSettingsEns.Size = new Size(101, 48);
            this.BtnPbSettingsEns.TabIndex = 29;
            this.BtnPbSettingsEns.Text = "Настройки формирования PB1";
            this.BtnPbSettingsEns.UseVisualStyleBackColor = true;
            this.BtnPbSettingsEns.Click += this.BtnPbSettingsEns_Click;
            this.smevCmbInArchMode.DropDownStyle = ComboBoxStyle.DropDownList;
            this.smevCmbInArchMode.FormattingEnabled = true;
            this.smevCmbInArchMode.Location = new Point(449, 9);
            this.smevCmbInArchMode.Name = "smevCmbInArchMode";
            this.smevCmbInArchMode.Size = new Size(251, 21);
            this.smevCmbInArchMode.TabIndex = 1;
            this.smevCmbInArchMode.SelectedIndexChanged += this.smevCmbInArchMode_SelectedIndexChanged;
            this.smevCmbOutArchMode.DropDownStyle = ComboBoxStyle.DropDownList;
            this.smevCmbOutArchMode.FormattingEnabled = true;
            this.smevCmbOutArchMode.Location = new Point(449, 36);
            this.smevCmbOutArchMode.Name = "smevCmbOutArchMode";
            this.smevCmbOutArchMode.Size = new Size(251, 21);
            this.smevCmbOutArchMode.TabIndex = 2;
            this.smevCmbOutArchMode.SelectedIndexChanged += this.smevCmbOutArchMode_SelectedIndexChanged;
            this.label61.AutoSize = true;
            this.label61.Location = new Point(307, 12);
            this.label61.Name = "label61";
            this.label61.Size = new Size(139, 13);
            this.label61.TabIndex = 3;
            this.label61.Text = "Формат входного архива:";
            this.label62.AutoSize = true;
            this.label62.Location = new Point(292, 39);
            this.label62.Name = "label62";
            this.label62.Size = new Size(154, 13);
            this.label62.TabIndex = 4;
            this.label62.Text = "Формат архива на отправку:";
            this.smevMaxArchMb.Location = new Point(579, 214);
            this.smevMaxArchMb.Maximum = new decimal(new int[]
            {
                5,
                0,
                0,
                0
            });
            this.smevMaxArchMb.Minimum = new decimal(new int[]
            {
                1,
                0,
                0,
                0
            });
            this.smevMaxArchMb.Name = "smevMaxArchMb";
            this.smevMaxArchMb.Size = new Size(38, 20);
            this.smevMaxArchMb.TabIndex = 25;
            this.smevMaxArchMb.Value = new decimal(new int[]
            {
                5,
                0,
                0,
                0
            });
            this.smevMaxArchCount.Location = new Point(385, 213);
            this.smevMaxArchCount.Maximum = new decimal(new int[]
            {
                5000,
                0,
                0,
                0
            });
            this.smevMaxArchCount.Minimum = new decimal(new int[]
            {
                2,
                0,
                0,
                0
            });
            this.smevMaxArchCount.Name = "smevMaxArchCount";
            this.smevMaxArchCount.Size = new Size(71, 20);
            this.smevMaxArchCount.TabIndex = 23;
            this.smevMaxArchCount.Value = new decimal(new int[]
            {
                250,
                0,
                0,
                0
            });
            this.label64.AutoSize = true;
            this.label64.Location = new Point(249, 216);
            this.label64.Name = "label64";
            this.label64.Size = new Size(130, 13);
            this.label64.TabIndex = 24;
            this.label64.Text = "Число файлов на архив:";
            this.tabPageSmevFns311.Controls.Add(this.btnSmevFns311SendRequest);
            this.tabPageSmevFns311.Controls.Add(this.cbSmevFnsZipThrough);
            this.tabPageSmevFns311.Controls.Add(this.smevCbXsdCheckFns514);
            this.tabPageSmevFns311.Controls.Add(this.groupBoxSmevFns);
            this.tabPageSmevFns311.Controls.Add(this.label59);
            this.tabPageSmevFns311.Controls.Add(this.smevFns311MaxArchMb);
            this.tabPageSmevFns311.Controls.Add(this.smevFns311MaxArchCount);
            this.tabPageSmevFns311.Controls.Add(this.label73);
            this.tabPageSmevFns311.Controls.Add(this.groupBox32);
            this.tabPageSmevFns311.Location = new Point(4, 22);
            this.tabPageSmevFns311.Name = "tabPageSmevFns311";
            this.tabPageSmevFns311.Padding = new Padding(3);
            this.tabPageSmevFns311.Size = new Size(815, 485);
            this.tabPageSmevFns311.TabIndex = 1;
            this.tabPageSmevFns311.Text = "ФНС311";
            this.tabPageSmevFns311.UseVisualStyleBackColor = true;
            this.btnSmevFns311SendRequest.Location = new Point(435, 456);
            this.btnSmevFns311SendRequest.Name = "btnSmevFns311SendRequest";
            this.btnSmevFns311SendRequest.Size = new Size(324, 23);
            this.btnSmevFns311SendRequest.TabIndex = 42;
            this.btnSmevFns311SendRequest.Text = "Отправить тестовый запрос для Эмуляц.тестирования";
            this.btnSmevFns311SendRequest.UseVisualStyleBackColor = true;
            this.btnSmevFns311SendRequest.Click += this.btnSmevFns311SendRequest_Click;
            this.cbSmevFnsZipThrough.AutoSize = true;
            this.cbSmevFnsZipThrough.Location = new Point(36, 205);
            this.cbSmevFnsZipThrough.Name = "cbSmevFnsZipThrough";
            this.cbSmevFnsZipThrough.Size = new Size(582, 17);
            this.cbSmevFnsZipThrough.TabIndex = 41;
            this.cbSmevFnsZipThrough.Text = "Обмен со сторонним СМЭВ-транспортом через Zip-архив (без использования СМЭВ-адаптера Минкомсвязи)";
            this.cbSmevFnsZipThrough.UseVisualStyleBackColor = true;
            this.cbSmevFnsZipThrough.CheckedChanged += this.cbSmevFnsZipThrough_CheckedChanged;
            this.smevCbXsdCheckFns514.AutoSize = true;
            this.smevCbXsdCheckFns514.Location = new Point(44, 460);
            this.smevCbXsdCheckFns514.Name = "smevCbXsdCheckFns514";
            this.smevCbXsdCheckFns514.Size = new Size(360, 17);
            this.smevCbXsdCheckFns514.TabIndex = 36;
            this.smevCbXsdCheckFns514.Text = "Проверять на отправку соотвествие формата 5.14 по xsd-схемам";
            this.smevCbXsdCheckFns514.UseVisualStyleBackColor = true;
            this.groupBoxSmevFns.Controls.Add(this.label109);
            this.groupBoxSmevFns.Controls.Add(this.smevEdt311FnsSent);
            this.groupBoxSmevFns.Controls.Add(this.smevBtnFns311CbaInMulty);
            this.groupBoxSmevFns.Controls.Add(this.smevEdtFns311CbaOutMessages);
            this.groupBoxSmevFns.Controls.Add(this.smevCbFns311CheckOutFaults);
            this.groupBoxSmevFns.Controls.Add(this.label77);
            this.groupBoxSmevFns.Controls.Add(this.label81);
            this.groupBoxSmevFns.Controls.Add(this.smevEdtFns311Corr);
            this.groupBoxSmevFns.Controls.Add(this.smevEdtFns311ZipOutAlias);
            this.groupBoxSmevFns.Controls.Add(this.label78);
            this.groupBoxSmevFns.Controls.Add(this.label82);
            this.groupBoxSmevFns.Controls.Add(this.smevEdtFns311SysId);
            this.groupBoxSmevFns.Controls.Add(this.label83);
            this.groupBoxSmevFns.Controls.Add(this.smevEdtFns311CbaOut);
            this.groupBoxSmevFns.Controls.Add(this.smevEdtFns311CbaIn);
            this.groupBoxSmevFns.Controls.Add(this.label84);
            this.groupBoxSmevFns.Location = new Point(15, 228);
            this.groupBoxSmevFns.Name = "groupBoxSmevFns";
            this.groupBoxSmevFns.Size = new Size(791, 222);
            this.groupBoxSmevFns.TabIndex = 35;
            this.groupBoxSmevFns.TabStop = false;
            this.groupBoxSmevFns.Text = "Параметры для адаптера СМЭВ Минкомсвязи";
            this.label109.AutoSize = true;
            this.label109.Location = new Point(6, 173);
            this.label109.Name = "label109";
            this.label109.Size = new Size(222, 13);
            this.label109.TabIndex = 37;
            this.label109.Text = "Путь отправленных (/sent/) xml-конвертов:";
            this.smevEdt311FnsSent.Location = new Point(230, 170);
            this.smevEdt311FnsSent.Name = "smevEdt311FnsSent";
            this.smevEdt311FnsSent.Size = new Size(540, 20);
            this.smevEdt311FnsSent.TabIndex = 36;
            this.smevBtnFns311CbaInMulty.Image = (Image)resources.GetObject("smevBtnFns311CbaInMulty.Image");
            this.smevBtnFns311CbaInMulty.Location = new Point(720, 22);
            this.smevBtnFns311CbaInMulty.Name = "smevBtnFns311CbaInMulty";
            this.smevBtnFns311CbaInMulty.Size = new Size(30, 23);
            this.smevBtnFns311CbaInMulty.TabIndex = 35;
            this.smevBtnFns311CbaInMulty.UseVisualStyleBackColor = true;
            this.smevBtnFns311CbaInMulty.Click += this.smevBtnFns311CbaInMulty_Click;
            this.smevEdtFns311CbaOutMessages.Location = new Point(11, 144);
            this.smevEdtFns311CbaOutMessages.Name = "smevEdtFns311CbaOutMessages";
            this.smevEdtFns311CbaOutMessages.Size = new Size(759, 20);
            this.smevEdtFns311CbaOutMessages.TabIndex = 29;
            this.smevCbFns311CheckOutFaults.AutoSize = true;
            this.smevCbFns311CheckOutFaults.Location = new Point(11, 124);
            this.smevCbFns311CheckOutFaults.Name = "smevCbFns311CheckOutFaults";
            this.smevCbFns311CheckOutFaults.Size = new Size(531, 17);
            this.smevCbFns311CheckOutFaults.TabIndex = 28;
            this.smevCbFns311CheckOutFaults.Text = "Проверять ошибки отправки во внутренней папке сообщений адаптера (..\\messages\\<NNNNNN>\\):";
            this.smevCbFns311CheckOutFaults.UseVisualStyleBackColor = true;
            this.smevCbFns311CheckOutFaults.CheckedChanged += this.smevCbFns311CheckOutFaults_CheckedChanged;
            this.label77.AutoSize = true;
            this.label77.Location = new Point(458, 199);
            this.label77.Name = "label77";
            this.label77.Size = new Size(124, 13);
            this.label77.TabIndex = 34;
            this.label77.Text = "Код получателя (ФНС):";
            this.label81.AutoSize = true;
            this.label81.Location = new Point(19, 101);
            this.label81.Name = "label81";
            this.label81.Size = new Size(195, 13);
            this.label81.TabIndex = 9;
            this.label81.Text = "Локальный путь исходящих архивов:";
            this.smevEdtFns311Corr.Location = new Point(597, 196);
            this.smevEdtFns311Corr.Name = "smevEdtFns311Corr";
            this.smevEdtFns311Corr.Size = new Size(117, 20);
            this.smevEdtFns311Corr.TabIndex = 32;
            this.smevEdtFns311ZipOutAlias.Location = new Point(230, 98);
            this.smevEdtFns311ZipOutAlias.Name = "smevEdtFns311ZipOutAlias";
            this.smevEdtFns311ZipOutAlias.Size = new Size(540, 20);
            this.smevEdtFns311ZipOutAlias.TabIndex = 8;
            this.label78.AutoSize = true;
            this.label78.Location = new Point(139, 199);
            this.label78.Name = "label78";
            this.label78.Size = new Size(75, 13);
            this.label78.TabIndex = 33;
            this.label78.Text = "ИД системы:";
            this.label82.AutoSize = true;
            this.label82.Location = new Point(48, 72);
            this.label82.Name = "label82";
            this.label82.Size = new Size(166, 13);
            this.label82.TabIndex = 7;
            this.label82.Text = "Путь исходящих xml-конвертов:";
            this.smevEdtFns311SysId.Location = new Point(230, 196);
            this.smevEdtFns311SysId.Name = "smevEdtFns311SysId";
            this.smevEdtFns311SysId.Size = new Size(100, 20);
            this.smevEdtFns311SysId.TabIndex = 31;
            this.label83.AutoSize = true;
            this.label83.Location = new Point(8, 27);
            this.label83.Name = "label83";
            this.label83.Size = new Size(160, 13);
            this.label83.TabIndex = 6;
            this.label83.Text = "Путь входящих xml-конвертов:";
            this.smevEdtFns311CbaOut.Location = new Point(230, 72);
            this.smevEdtFns311CbaOut.Name = "smevEdtFns311CbaOut";
            this.smevEdtFns311CbaOut.Size = new Size(540, 20);
            this.smevEdtFns311CbaOut.TabIndex = 5;
            this.smevEdtFns311CbaIn.Location = new Point(174, 24);
            this.smevEdtFns311CbaIn.Name = "smevEdtFns311CbaIn";
            this.smevEdtFns311CbaIn.Size = new Size(540, 20);
            this.smevEdtFns311CbaIn.TabIndex = 4;
            this.smevEdtFns311CbaIn.WordWrap = false;
            this.label84.AutoSize = true;
            this.label84.Location = new Point(312, -15);
            this.label84.Name = "label84";
            this.label84.Size = new Size(124, 13);
            this.label84.TabIndex = 3;
            this.label84.Text = "Код получателя (ФНС):";
            this.label59.AutoSize = true;
            this.label59.Location = new Point(391, 181);
            this.label59.Name = "label59";
            this.label59.Size = new Size(199, 13);
            this.label59.TabIndex = 30;
            this.label59.Text = "Ограничение по размеру архива (Mb):";
            this.smevFns311MaxArchMb.Location = new Point(596, 179);
            this.smevFns311MaxArchMb.Maximum = new decimal(new int[]
            {
                5,
                0,
                0,
                0
            });
            this.smevFns311MaxArchMb.Minimum = new decimal(new int[]
            {
                1,
                0,
                0,
                0
            });
            this.smevFns311MaxArchMb.Name = "smevFns311MaxArchMb";
            this.smevFns311MaxArchMb.Size = new Size(120, 20);
            this.smevFns311MaxArchMb.TabIndex = 29;
            this.smevFns311MaxArchMb.Value = new decimal(new int[]
            {
                5,
                0,
                0,
                0
            });
            this.smevFns311MaxArchCount.Location = new Point(246, 179);
            this.smevFns311MaxArchCount.Maximum = new decimal(new int[]
            {
                6000,
                0,
                0,
                0
            });
            this.smevFns311MaxArchCount.Minimum = new decimal(new int[]
            {
                2,
                0,
                0,
                0
            });
            this.smevFns311MaxArchCount.Name = "smevFns311MaxArchCount";
            this.smevFns311MaxArchCount.Size = new Size(120, 20);
            this.smevFns311MaxArchCount.TabIndex = 27;
            this.smevFns311MaxArchCount.Value = new decimal(new int[]
            {
                250,
                0,
                0,
                0
            });
            this.label73.AutoSize = true;
            this.label73.Location = new Point(33, 179);
            this.label73.Name = "label73";
            this.label73.Size = new Size(207, 13);
            this.label73.TabIndex = 28;
            this.label73.Text = "Максимальное число файлов на архив:";
            this.groupBox32.Controls.Add(this.smevFns311EdtBackupOutArchPath);
            this.groupBox32.Controls.Add(this.smevFns311EdtBackupInArchPath);
            this.groupBox32.Controls.Add(this.smevCbFns311BackupInArchPath);
            this.groupBox32.Controls.Add(this.smevCbFns311BackupOutArchPath);
            this.groupBox32.Location = new Point(6, 28);
            this.groupBox32.Name = "groupBox32";
            this.groupBox32.Size = new Size(806, 148);
            this.groupBox32.TabIndex = 0;
            this.groupBox32.TabStop = false;
            this.groupBox32.Text = "Пути резервирования файлов:";
            this.smevFns311EdtBackupOutArchPath.DetectUrls = false;
            this.smevFns311EdtBackupOutArchPath.Location = new Point(30, 106);
            this.smevFns311EdtBackupOutArchPath.Multiline = false;
            this.smevFns311EdtBackupOutArchPath.Name = "smevFns311EdtBackupOutArchPath";
            this.smevFns311EdtBackupOutArchPath.Size = new Size(770, 20);
            this.smevFns311EdtBackupOutArchPath.TabIndex = 15;
            this.smevFns311EdtBackupOutArchPath.Text = "";
            this.smevFns311EdtBackupOutArchPath.WordWrap = false;
            this.smevFns311EdtBackupInArchPath.DetectUrls = false;
            this.smevFns311EdtBackupInArchPath.Location = new Point(30, 57);
            this.smevFns311EdtBackupInArchPath.Multiline = false;
            this.smevFns311EdtBackupInArchPath.Name = "smevFns311EdtBackupInArchPath";
            this.smevFns311EdtBackupInArchPath.Size = new Size(770, 20);
            this.smevFns311EdtBackupInArchPath.TabIndex = 14;
            this.smevFns311EdtBackupInArchPath.Text = "";
            this.smevFns311EdtBackupInArchPath.WordWrap = false;
            this.smevCbFns311BackupInArchPath.AutoSize = true;
            this.smevCbFns311BackupInArchPath.Location = new Point(45, 34);
            this.smevCbFns311BackupInArchPath.Name = "smevCbFns311BackupInArchPath";
            this.smevCbFns311BackupInArchPath.Size = new Size(275, 17);
            this.smevCbFns311BackupInArchPath.TabIndex = 13;
            this.smevCbFns311BackupInArchPath.Text = "Резервировать входящие транспортные архивы:";
            this.smevCbFns311BackupInArchPath.UseVisualStyleBackColor = true;
            this.smevCbFns311BackupOutArchPath.AutoSize = true;
            this.smevCbFns311BackupOutArchPath.Location = new Point(45, 83);
            this.smevCbFns311BackupOutArchPath.Name = "smevCbFns311BackupOutArchPath";
            this.smevCbFns311BackupOutArchPath.Size = new Size(281, 17);
            this.smevCbFns311BackupOutArchPath.TabIndex = 12;
            this.smevCbFns311BackupOutArchPath.Text = "Резервировать исходящие транспортные архивы:";
            this.smevCbFns311BackupOutArchPath.UseVisualStyleBackColor = true;
            this.tabPageSmevSFR311.Controls.Add(this.smevCbXsdCheckSfr);
            this.tabPageSmevSFR311.Controls.Add(this.btnSmevSfr311SendRequest);
            this.tabPageSmevSFR311.Controls.Add(this.cbSmevSfrZipThrough);
            this.tabPageSmevSFR311.Controls.Add(this.groupBoxSmevSfr);
            this.tabPageSmevSFR311.Controls.Add(this.label74);
            this.tabPageSmevSFR311.Controls.Add(this.smevSfr311MaxArchMb);
            this.tabPageSmevSFR311.Controls.Add(this.smevSfr311MaxArchCount);
            this.tabPageSmevSFR311.Controls.Add(this.label75);
            this.tabPageSmevSFR311.Controls.Add(this.groupBox33);
            this.tabPageSmevSFR311.Location = new Point(4, 22);
            this.tabPageSmevSFR311.Name = "tabPageSmevSFR311";
            this.tabPageSmevSFR311.Padding = new Padding(3);
            this.tabPageSmevSFR311.Size = new Size(815, 485);
            this.tabPageSmevSFR311.TabIndex = 2;
            this.tabPageSmevSFR311.Text = "СФР311";
            this.tabPageSmevSFR311.UseVisualStyleBackColor = true;
            this.smevCbXsdCheckSfr.AutoSize = true;
            this.smevCbXsdCheckSfr.Location = new Point(44, 460);
            this.smevCbXsdCheckSfr.Name = "smevCbXsdCheckSfr";
            this.smevCbXsdCheckSfr.Size = new Size(336, 17);
            this.smevCbXsdCheckSfr.TabIndex = 44;
            this.smevCbXsdCheckSfr.Text = "Проверять на отправку соотвествие формата по xsd-схемам";
            this.smevCbXsdCheckSfr.UseVisualStyleBackColor = true;
            this.btnSmevSfr311SendRequest.Location = new Point(437, 456);
            this.btnSmevSfr311SendRequest.Name = "btnSmevSfr311SendRequest";
            this.btnSmevSfr311SendRequest.Size = new Size(324, 23);
            this.btnSmevSfr311SendRequest.TabIndex = 43;
            this.btnSmevSfr311SendRequest.Text = "Отправить тестовый запрос для Эмуляц.тестирования";
            this.btnSmevSfr311SendRequest.UseVisualStyleBackColor = true;
            this.btnSmevSfr311SendRequest.Click += this.button8_Click;
            this.cbSmevSfrZipThrough.AutoSize = true;
            this.cbSmevSfrZipThrough.Location = new Point(37, 205);
            this.cbSmevSfrZipThrough.Name = "cbSmevSfrZipThrough";
            this.cbSmevSfrZipThrough.Size = new Size(582, 17);
            this.cbSmevSfrZipThrough.TabIndex = 40;
            this.cbSmevSfrZipThrough.Text = "Обмен со сторонним СМЭВ-транспортом через Zip-архив (без использования СМЭВ-адаптера Минкомсвязи)";
            this.cbSmevSfrZipThrough.UseVisualStyleBackColor = true;
            this.cbSmevSfrZipThrough.CheckedChanged += this.cbSmevSfrZipThrough_CheckedChanged;
            this.groupBoxSmevSfr.Controls.Add(this.label110);
            this.groupBoxSmevSfr.Controls.Add(this.smevEdt311SfrSent);
            this.groupBoxSmevSfr.Controls.Add(this.smevBtnSfr311CbaInMulty);
            this.groupBoxSmevSfr.Controls.Add(this.smevEdtSfr311CbaOutMessages);
            this.groupBoxSmevSfr.Controls.Add(this.label79);
            this.groupBoxSmevSfr.Controls.Add(this.smevCbSfr311CheckOutFaults);
            this.groupBoxSmevSfr.Controls.Add(this.smevEdtSfrSenderId);
            this.groupBoxSmevSfr.Controls.Add(this.label85);
            this.groupBoxSmevSfr.Controls.Add(this.label80);
            this.groupBoxSmevSfr.Controls.Add(this.smevEdtSfr311ZipOutAlias);
            this.groupBoxSmevSfr.Controls.Add(this.smevEdtSfr311SysId);
            this.groupBoxSmevSfr.Controls.Add(this.label86);
            this.groupBoxSmevSfr.Controls.Add(this.label87);
            this.groupBoxSmevSfr.Controls.Add(this.smevEdtSfr311CbaOut);
            this.groupBoxSmevSfr.Controls.Add(this.smevEdtSfr311CbaIn);
            this.groupBoxSmevSfr.Controls.Add(this.label88);
            this.groupBoxSmevSfr.Location = new Point(17, 228);
            this.groupBoxSmevSfr.Name = "groupBoxSmevSfr";
            this.groupBoxSmevSfr.Size = new Size(795, 222);
            this.groupBoxSmevSfr.TabIndex = 39;
            this.groupBoxSmevSfr.TabStop = false;
            this.groupBoxSmevSfr.Text = "Параметры для адаптера СМЭВ Минкомсвязи";
            this.label110.AutoSize = true;
            this.label110.Location = new Point(6, 173);
            this.label110.Name = "label110";
            this.label110.Size = new Size(222, 13);
            this.label110.TabIndex = 41;
            this.label110.Text = "Путь отправленных (/sent/) xml-конвертов:";
            this.smevEdt311SfrSent.Location = new Point(230, 170);
            this.smevEdt311SfrSent.Name = "smevEdt311SfrSent";
            this.smevEdt311SfrSent.Size = new Size(540, 20);
            this.smevEdt311SfrSent.TabIndex = 40;
            this.smevBtnSfr311CbaInMulty.Image = (Image)resources.GetObject("smevBtnSfr311CbaInMulty.Image");
            this.smevBtnSfr311CbaInMulty.Location = new Point(720, 22);
            this.smevBtnSfr311CbaInMulty.Name = "smevBtnSfr311CbaInMulty";
            this.smevBtnSfr311CbaInMulty.Size = new Size(30, 23);
            this.smevBtnSfr311CbaInMulty.TabIndex = 39;
            this.smevBtnSfr311CbaInMulty.UseVisualStyleBackColor = true;
            this.smevBtnSfr311CbaInMulty.Click += this.smevBtnSfr311CbaInMulty_Click;
            this.smevEdtSfr311CbaOutMessages.Location = new Point(11, 144);
            this.smevEdtSfr311CbaOutMessages.Name = "smevEdtSfr311CbaOutMessages";
            this.smevEdtSfr311CbaOutMessages.Size = new Size(759, 20);
            this.smevEdtSfr311CbaOutMessages.TabIndex = 29;
            this.label79.AutoSize = true;
            this.label79.Location = new Point(444, 200);
            this.label79.Name = "label79";
            this.label79.Size = new Size(138, 13);
            this.label79.TabIndex = 38;
            this.label79.Text = "Инн головного офиса КО:";
            this.smevCbSfr311CheckOutFaults.AutoSize = true;
            this.smevCbSfr311CheckOutFaults.Location = new Point(11, 124);
            this.smevCbSfr311CheckOutFaults.Name = "smevCbSfr311CheckOutFaults";
            this.smevCbSfr311CheckOutFaults.Size = new Size(531, 17);
            this.smevCbSfr311CheckOutFaults.TabIndex = 28;
            this.smevCbSfr311CheckOutFaults.Text = "Проверять ошибки отправки во внутренней папке сообщений адаптера (..\\messages\\<NNNNNN>\\):";
            this.smevCbSfr311CheckOutFaults.UseVisualStyleBackColor = true;
            this.smevCbSfr311CheckOutFaults.CheckedChanged += this.smevCbSfr311CheckOutFaults_CheckedChanged;
            this.smevEdtSfrSenderId.Location = new Point(597, 196);
            this.smevEdtSfrSenderId.Name = "smevEdtSfrSenderId";
            this.smevEdtSfrSenderId.Size = new Size(117, 20);
            this.smevEdtSfrSenderId.TabIndex = 36;
            this.label85.AutoSize = true;
            this.label85.Location = new Point(19, 101);
            this.label85.Name = "label85";
            this.label85.Size = new Size(195, 13);
            this.label85.TabIndex = 9;
            this.label85.Text = "Локальный путь исходящих архивов:";
            this.label80.AutoSize = true;
            this.label80.Location = new Point(139, 199);
            this.label80.Name = "label80";
            this.label80.Size = new Size(75, 13);
            this.label80.TabIndex = 37;
            this.label80.Text = "ИД системы:";
            this.smevEdtSfr311ZipOutAlias.Location = new Point(230, 98);
            this.smevEdtSfr311ZipOutAlias.Name = "smevEdtSfr311ZipOutAlias";
            this.smevEdtSfr311ZipOutAlias.Size = new Size(540, 20);
            this.smevEdtSfr311ZipOutAlias.TabIndex = 8;
            this.smevEdtSfr311SysId.Location = new Point(230, 196);
            this.smevEdtSfr311SysId.Name = "smevEdtSfr311SysId";
            this.smevEdtSfr311SysId.Size = new Size(100, 20);
            this.smevEdtSfr311SysId.TabIndex = 35;
            this.label86.AutoSize = true;
            this.label86.Location = new Point(48, 72);
            this.label86.Name = "label86";
            this.label86.Size = new Size(166, 13);
            this.label86.TabIndex = 7;
            this.label86.Text = "Путь исходящих xml-конвертов:";
            this.label87.AutoSize = true;
            this.label87.Location = new Point(8, 27);
            this.label87.Name = "label87";
            this.label87.Size = new Size(160, 13);
            this.label87.TabIndex = 6;
            this.label87.Text = "Путь входящих xml-конвертов:";
            this.smevEdtSfr311CbaOut.Location = new Point(230, 72);
            this.smevEdtSfr311CbaOut.Name = "smevEdtSfr311CbaOut";
            this.smevEdtSfr311CbaOut.Size = new Size(540, 20);
            this.smevEdtSfr311CbaOut.TabIndex = 5;
            this.smevEdtSfr311CbaIn.Location = new Point(174, 24);
            this.smevEdtSfr311CbaIn.Name = "smevEdtSfr311CbaIn";
            this.smevEdtSfr311CbaIn.Size = new Size(540, 20);
            this.smevEdtSfr311CbaIn.TabIndex = 4;
            this.smevEdtSfr311CbaIn.WordWrap = false;
            this.label88.AutoSize = true;
            this.label88.Location = new Point(312, -15);
            this.label88.Name = "label88";
            this.label88.Size = new Size(124, 13);
            this.label88.TabIndex = 3;
            this.label88.Text = "Код получателя (ФНС):";
            this.label74.AutoSize = true;
            this.label74.Location = new Point(391, 181);
            this.label74.Name = "label74";
            this.label74.Size = new Size(199, 13);
            this.label74.TabIndex = 30;
            this.label74.Text = "Ограничение по размеру архива (Mb):";
            this.smevSfr311MaxArchMb.Location = new Point(596, 179);
            this.smevSfr311MaxArchMb.Maximum = new decimal(new int[]
            {
                5,
                0,
                0,
                0
            });
            this.smevSfr311MaxArchMb.Minimum = new decimal(new int[]
            {
                1,
                0,
                0,
                0
            });
            this.smevSfr311MaxArchMb.Name = "smevSfr311MaxArchMb";
            this.smevSfr311MaxArchMb.Size = new Size(120, 20);
            this.smevSfr311MaxArchMb.TabIndex = 29;
            this.smevSfr311MaxArchMb.Value = new decimal(new int[]
            {
                5,
                0,
                0,
                0
            });
            this.smevSfr311MaxArchCount.Location = new Point(246, 179);
            this.smevSfr311MaxArchCount.Maximum = new decimal(new int[]
            {
                6000,
                0,
                0,
                0
            });
            this.smevSfr311MaxArchCount.Minimum = new decimal(new int[]
            {
                2,
                0,
                0,
                0
            });
            this.smevSfr311MaxArchCount.Name = "smevSfr311MaxArchCount";
            this.smevSfr311MaxArchCount.Size = new Size(120, 20);
            this.smevSfr311MaxArchCount.TabIndex = 27;
            this.smevSfr311MaxArchCount.Value = new decimal(new int[]
            {
                250,
                0,
                0,
                0
            });
            this.label75.AutoSize = true;
            this.label75.Location = new Point(33, 179);
            this.label75.Name = "label75";
            this.label75.Size = new Size(207, 13);
            this.label75.TabIndex = 28;
            this.label75.Text = "Максимальное число файлов на архив:";
            this.groupBox33.Controls.Add(this.smevSfr311EdtBackupOutArchPath);
            this.groupBox33.Controls.Add(this.smevSfr311EdtBackupInArchPath);
            this.groupBox33.Controls.Add(this.smevCbSfr311BackupInArchPath);
            this.groupBox33.Controls.Add(this.smevCbSfr311BackupOutArchPath);
            this.groupBox33.Location = new Point(6, 28);
            this.groupBox33.Name = "groupBox33";
            this.groupBox33.Size = new Size(806, 148);
            this.groupBox33.TabIndex = 0;
            this.groupBox33.TabStop = false;
            this.groupBox33.Text = "Пути резервирования файлов:";
            this.smevSfr311EdtBackupOutArchPath.DetectUrls = false;
            this.smevSfr311EdtBackupOutArchPath.Location = new Point(30, 106);
            this.smevSfr311EdtBackupOutArchPath.Multiline = false;
            this.smevSfr311EdtBackupOutArchPath.Name = "smevSfr311EdtBackupOutArchPath";
            this.smevSfr311EdtBackupOutArchPath.Size = new Size(773, 20);
            this.smevSfr311EdtBackupOutArchPath.TabIndex = 15;
            this.smevSfr311EdtBackupOutArchPath.Text = "";
            this.smevSfr311EdtBackupOutArchPath.WordWrap = false;
            this.smevSfr311EdtBackupInArchPath.DetectUrls = false;
            this.smevSfr311EdtBackupInArchPath.Location = new Point(30, 57);
            this.smevSfr311EdtBackupInArchPath.Multiline = false;
            this.smevSfr311EdtBackupInArchPath.Name = "smevSfr311EdtBackupInArchPath";
            this.smevSfr311EdtBackupInArchPath.Size = new Size(773, 20);
            this.smevSfr311EdtBackupInArchPath.TabIndex = 14;
            this.smevSfr311EdtBackupInArchPath.Text = "";
            this.smevSfr311EdtBackupInArchPath.WordWrap = false;
            this.smevCbSfr311BackupInArchPath.AutoSize = true;
            this.smevCbSfr311BackupInArchPath.Location = new Point(45, 34);
            this.smevCbSfr311BackupInArchPath.Name = "smevCbSfr311BackupInArchPath";
            this.smevCbSfr311BackupInArchPath.Size = new Size(275, 17);
            this.smevCbSfr311BackupInArchPath.TabIndex = 13;
            this.smevCbSfr311BackupInArchPath.Text = "Резервировать входящие транспортные архивы:";
            this.smevCbSfr311BackupInArchPath.UseVisualStyleBackColor = true;
            this.smevCbSfr311BackupOutArchPath.AutoSize = true;
            this.smevCbSfr311BackupOutArchPath.Location = new Point(45, 83);
            this.smevCbSfr311BackupOutArchPath.Name = "smevCbSfr311BackupOutArchPath";
            this.smevCbSfr311BackupOutArchPath.Size = new Size(281, 17);
            this.smevCbSfr311BackupOutArchPath.TabIndex = 12;
            this.smevCbSfr311BackupOutArchPath.Text = "Резервировать исходящие транспортные архивы:";
            this.smevCbSfr311BackupOutArchPath.UseVisualStyleBackColor = true;
            this.tabPageSmevFns6952.Controls.Add(this.button10);
            this.tabPageSmevFns6952.Controls.Add(this.button9);
            this.tabPageSmevFns6952.Controls.Add(this.smevCbXsdCheckFns6952);
            this.tabPageSmevFns6952.Controls.Add(this.cbSmevFns6952ZipThrough);
            this.tabPageSmevFns6952.Controls.Add(this.groupBoxSmevFns6952);
            this.tabPageSmevFns6952.Controls.Add(this.label100);
            this.tabPageSmevFns6952.Controls.Add(this.smevFns6952MaxArchMb);
            this.tabPageSmevFns6952.Controls.Add(this.smevFns6952MaxArchCount);
            this.tabPageSmevFns6952.Controls.Add(this.label101);
            this.tabPageSmevFns6952.Controls.Add(this.groupBox36);
            this.tabPageSmevFns6952.Location = new Point(4, 22);
            this.tabPageSmevFns6952.Name = "tabPageSmevFns6952";
            this.tabPageSmevFns6952.Size = new Size(815, 485);
            this.tabPageSmevFns6952.TabIndex = 4;
            this.tabPageSmevFns6952.Text = "ФНС6952";
            this.tabPageSmevFns6952.UseVisualStyleBackColor = true;
            this.button10.Location = new Point(607, 441);
            this.button10.Name = "button10";
            this.button10.Size = new Size(199, 41);
            this.button10.TabIndex = 51;
            this.button10.Text = "Отправить тестовый запрос для Эмуляц.тестирования (вариант 2)";
            this.button10.UseVisualStyleBackColor = true;
            this.button10.Click += this.button10_Click;
            this.button9.Location = new Point(384, 441);
            this.button9.Name = "button9";
            this.button9.Size = new Size(199, 41);
            this.button9.TabIndex = 50;
            this.button9.Text = "Отправить тестовый запрос для Эмуляц.тестирования (вариант 1)";
            this.button9.UseVisualStyleBackColor = true;
            this.button9.Click += this.button9_Click;
            this.smevCbXsdCheckFns6952.AutoSize = true;
            this.smevCbXsdCheckFns6952.Location = new Point(42, 446);
            this.smevCbXsdCheckFns6952.Name = "smevCbXsdCheckFns6952";
            this.smevCbXsdCheckFns6952.Size = new Size(336, 17);
            this.smevCbXsdCheckFns6952.TabIndex = 48;
            this.smevCbXsdCheckFns6952.Text = "Проверять на отправку соотвествие формата по xsd-схемам";
            this.smevCbXsdCheckFns6952.UseVisualStyleBackColor = true;
            this.cbSmevFns6952ZipThrough.AutoSize = true;
            this.cbSmevFns6952ZipThrough.Location = new Point(36, 199);
            this.cbSmevFns6952ZipThrough.Name = "cbSmevFns6952ZipThrough";
            this.cbSmevFns6952ZipThrough.Size = new Size(582, 17);
            this.cbSmevFns6952ZipThrough.TabIndex = 49;
            this.cbSmevFns6952ZipThrough.Text = "Обмен со сторонним СМЭВ-транспортом через Zip-архив (без использования СМЭВ-адаптера Минкомсвязи)";
            this.cbSmevFns6952ZipThrough.UseVisualStyleBackColor = true;
            this.cbSmevFns6952ZipThrough.CheckedChanged += this.cbSmevFns6952ZipThrough_CheckedChanged;
            this.groupBoxSmevFns6952.Controls.Add(this.label111);
            this.groupBoxSmevFns6952.Controls.Add(this.smev6952EdtCbaSent);
            this.groupBoxSmevFns6952.Controls.Add(this.smevBtnFns6952CbaInMulty);
            this.groupBoxSmevFns6952.Controls.Add(this.smevEdtFns6952CbaOutMessages);
            this.groupBoxSmevFns6952.Controls.Add(this.smevCbFns6952CheckOutFaults);
            this.groupBoxSmevFns6952.Controls.Add(this.label94);
            this.groupBoxSmevFns6952.Controls.Add(this.label95);
            this.groupBoxSmevFns6952.Controls.Add(this.smevEdtFns6952Corr);
            this.groupBoxSmevFns6952.Controls.Add(this.smevEdtFns6952ZipOutAlias);
            this.groupBoxSmevFns6952.Controls.Add(this.label96);
            this.groupBoxSmevFns6952.Controls.Add(this.label97);
            this.groupBoxSmevFns6952.Controls.Add(this.smevEdtFns6952SysId);
            this.groupBoxSmevFns6952.Controls.Add(this.label98);
            this.groupBoxSmevFns6952.Controls.Add(this.smevEdtFns6952CbaOut);
            this.groupBoxSmevFns6952.Controls.Add(this.smevEdtFns6952CbaIn);
            this.groupBoxSmevFns6952.Controls.Add(this.label99);
            this.groupBoxSmevFns6952.Location = new Point(36, 222);
            this.groupBoxSmevFns6952.Name = "groupBoxSmevFns6952";
            this.groupBoxSmevFns6952.Size = new Size(780, 218);
            this.groupBoxSmevFns6952.TabIndex = 47;
            this.groupBoxSmevFns6952.TabStop = false;
            this.groupBoxSmevFns6952.Text = "Параметры для адаптера СМЭВ Минкомсвязи";
            this.label111.AutoSize = true;
            this.label111.Location = new Point(2, 171);
            this.label111.Name = "label111";
            this.label111.Size = new Size(222, 13);
            this.label111.TabIndex = 42;
            this.label111.Text = "Путь отправленных (/sent/) xml-конвертов:";
            this.smev6952EdtCbaSent.Location = new Point(230, 168);
            this.smev6952EdtCbaSent.Name = "smev6952EdtCbaSent";
            this.smev6952EdtCbaSent.Size = new Size(540, 20);
            this.smev6952EdtCbaSent.TabIndex = 41;
            this.smevBtnFns6952CbaInMulty.Image = (Image)resources.GetObject("smevBtnFns6952CbaInMulty.Image");
            this.smevBtnFns6952CbaInMulty.Location = new Point(720, 22);
            this.smevBtnFns6952CbaInMulty.Name = "smevBtnFns6952CbaInMulty";
            this.smevBtnFns6952CbaInMulty.Size = new Size(30, 23);
            this.smevBtnFns6952CbaInMulty.TabIndex = 35;
            this.smevBtnFns6952CbaInMulty.UseVisualStyleBackColor = true;
            this.smevBtnFns6952CbaInMulty.Click += this.smevBtnFns6952CbaInMulty_Click;
            this.smevEdtFns6952CbaOutMessages.Location = new Point(15, 142);
            this.smevEdtFns6952CbaOutMessages.Name = "smevEdtFns6952CbaOutMessages";
            this.smevEdtFns6952CbaOutMessages.Size = new Size(755, 20);
            this.smevEdtFns6952CbaOutMessages.TabIndex = 29;
            this.smevCbFns6952CheckOutFaults.AutoSize = true;
            this.smevCbFns6952CheckOutFaults.Location = new Point(15, 124);
            this.smevCbFns6952CheckOutFaults.Name = "smevCbFns6952CheckOutFaults";
            this.smevCbFns6952CheckOutFaults.Size = new Size(531, 17);
            this.smevCbFns6952CheckOutFaults.TabIndex = 28;
            this.smevCbFns6952CheckOutFaults.Text = "Проверять ошибки отправки во внутренней папке сообщений адаптера (..\\messages\\<NNNNNN>\\):";
            this.smevCbFns6952CheckOutFaults.UseVisualStyleBackColor = true;
            this.smevCbFns6952CheckOutFaults.CheckedChanged += this.smevCbFns6952CheckOutFaults_CheckedChanged;
            this.label94.AutoSize = true;
            this.label94.Location = new Point(423, 197);
            this.label94.Name = "label94";
            this.label94.Size = new Size(124, 13);
            this.label94.TabIndex = 34;
            this.label94.Text = "Код получателя (ФНС):";
            this.label95.AutoSize = true;
            this.label95.Location = new Point(5, 101);
            this.label95.Name = "label95";
            this.label95.Size = new Size(195, 13);
            this.label95.TabIndex = 9;
            this.label95.Text = "Локальный путь исходящих архивов:";
            this.smevEdtFns6952Corr.Location = new Point(597, 194);
            this.smevEdtFns6952Corr.Name = "smevEdtFns6952Corr";
            this.smevEdtFns6952Corr.Size = new Size(117, 20);
            this.smevEdtFns6952Corr.TabIndex = 32;
            this.smevEdtFns6952ZipOutAlias.Location = new Point(230, 98);
            this.smevEdtFns6952ZipOutAlias.Name = "smevEdtFns6952ZipOutAlias";
            this.smevEdtFns6952ZipOutAlias.Size = new Size(540, 20);
            this.smevEdtFns6952ZipOutAlias.TabIndex = 8;
            this.label96.AutoSize = true;
            this.label96.Location = new Point(139, 197);
            this.label96.Name = "label96";
            this.label96.Size = new Size(75, 13);
            this.label96.TabIndex = 33;
            this.label96.Text = "ИД системы:";
            this.label97.AutoSize = true;
            this.label97.Location = new Point(2, 72);
            this.label97.Name = "label97";
            this.label97.Size = new Size(166, 13);
            this.label97.TabIndex = 7;
            this.label97.Text = "Путь исходящих xml-конвертов:";
            this.smevEdtFns6952SysId.Location = new Point(230, 194);
            this.smevEdtFns6952SysId.Name = "smevEdtFns6952SysId";
            this.smevEdtFns6952SysId.Size = new Size(100, 20);
            this.smevEdtFns6952SysId.TabIndex = 31;
            this.label98.AutoSize = true;
            this.label98.Location = new Point(8, 27);
            this.label98.Name = "label98";
            this.label98.Size = new Size(160, 13);
            this.label98.TabIndex = 6;
        }
    }
}
