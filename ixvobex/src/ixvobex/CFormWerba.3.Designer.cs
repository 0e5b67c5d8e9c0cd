namespace ixvobex
{
    partial class CFormWerba
    {
        private void InitializeComponentPart3()
        {
            this.label98.Text = "Путь входящих xml-конвертов:";
            // 
            // smevEdtFns6952CbaOut
            // 
            this.smevEdtFns6952CbaOut.Location = new System.Drawing.Point(230, 72);
            this.smevEdtFns6952CbaOut.Name = "smevEdtFns6952CbaOut";
            this.smevEdtFns6952CbaOut.Size = new System.Drawing.Size(540, 20);
            this.smevEdtFns6952CbaOut.TabIndex = 5;
            // 
            // smevEdtFns6952CbaIn
            // 
            this.smevEdtFns6952CbaIn.Location = new System.Drawing.Point(174, 24);
            this.smevEdtFns6952CbaIn.Name = "smevEdtFns6952CbaIn";
            this.smevEdtFns6952CbaIn.Size = new System.Drawing.Size(540, 20);
            this.smevEdtFns6952CbaIn.TabIndex = 4;
            this.smevEdtFns6952CbaIn.WordWrap = false;
            // 
            // label99
            // 
            this.label99.AutoSize = true;
            this.label99.Location = new System.Drawing.Point(312, -15);
            this.label99.Name = "label99";
            this.label99.Size = new System.Drawing.Size(124, 13);
            this.label99.TabIndex = 3;
            this.label99.Text = "Код получателя (ФНС):";
            // 
            // label100
            // 
            this.label100.AutoSize = true;
            this.label100.Location = new System.Drawing.Point(391, 175);
            this.label100.Name = "label100";
            this.label100.Size = new System.Drawing.Size(199, 13);
            this.label100.TabIndex = 46;
            this.label100.Text = "Ограничение по размеру архива (Mb):";
            // 
            // smevFns6952MaxArchMb
            // 
            this.smevFns6952MaxArchMb.Location = new System.Drawing.Point(596, 173);
            this.smevFns6952MaxArchMb.Maximum = new decimal(new int[] {
            50,
            0,
            0,
            0});
            this.smevFns6952MaxArchMb.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.smevFns6952MaxArchMb.Name = "smevFns6952MaxArchMb";
            this.smevFns6952MaxArchMb.Size = new System.Drawing.Size(120, 20);
            this.smevFns6952MaxArchMb.TabIndex = 45;
            this.smevFns6952MaxArchMb.Value = new decimal(new int[] {
            5,
            0,
            0,
            0});
            // 
            // smevFns6952MaxArchCount
            // 
            this.smevFns6952MaxArchCount.Location = new System.Drawing.Point(246, 173);
            this.smevFns6952MaxArchCount.Maximum = new decimal(new int[] {
            6000,
            0,
            0,
            0});
            this.smevFns6952MaxArchCount.Minimum = new decimal(new int[] {
            2,
            0,
            0,
            0});
            this.smevFns6952MaxArchCount.Name = "smevFns6952MaxArchCount";
            this.smevFns6952MaxArchCount.Size = new System.Drawing.Size(120, 20);
            this.smevFns6952MaxArchCount.TabIndex = 43;
            this.smevFns6952MaxArchCount.Value = new decimal(new int[] {
            250,
            0,
            0,
            0});
            // 
            // label101
            // 
            this.label101.AutoSize = true;
            this.label101.Location = new System.Drawing.Point(33, 173);
            this.label101.Name = "label101";
            this.label101.Size = new System.Drawing.Size(207, 13);
            this.label101.TabIndex = 44;
            this.label101.Text = "Максимальное число файлов на архив:";
            // 
            // groupBox36
            // 
            this.groupBox36.Controls.Add(this.smevFns6952EdtBackupOutArchPath);
            this.groupBox36.Controls.Add(this.smevFns6952EdtBackupInArchPath);
            this.groupBox36.Controls.Add(this.smevCbFns6952BackupInArchPath);
            this.groupBox36.Controls.Add(this.smevCbFns6952BackupOutArchPath);
            this.groupBox36.Location = new System.Drawing.Point(6, 22);
            this.groupBox36.Name = "groupBox36";
            this.groupBox36.Size = new System.Drawing.Size(810, 148);
            this.groupBox36.TabIndex = 42;
            this.groupBox36.TabStop = false;
            this.groupBox36.Text = "Пути резервирования файлов:";
            // 
            // smevFns6952EdtBackupOutArchPath
            // 
            this.smevFns6952EdtBackupOutArchPath.DetectUrls = false;
            this.smevFns6952EdtBackupOutArchPath.Location = new System.Drawing.Point(30, 106);
            this.smevFns6952EdtBackupOutArchPath.Multiline = false;
            this.smevFns6952EdtBackupOutArchPath.Name = "smevFns6952EdtBackupOutArchPath";
            this.smevFns6952EdtBackupOutArchPath.Size = new System.Drawing.Size(776, 20);
            this.smevFns6952EdtBackupOutArchPath.TabIndex = 15;
            this.smevFns6952EdtBackupOutArchPath.Text = "";
            this.smevFns6952EdtBackupOutArchPath.WordWrap = false;
            // 
            // smevFns6952EdtBackupInArchPath
            // 
            this.smevFns6952EdtBackupInArchPath.DetectUrls = false;
            this.smevFns6952EdtBackupInArchPath.Location = new System.Drawing.Point(30, 57);
            this.smevFns6952EdtBackupInArchPath.Multiline = false;
            this.smevFns6952EdtBackupInArchPath.Name = "smevFns6952EdtBackupInArchPath";
            this.smevFns6952EdtBackupInArchPath.Size = new System.Drawing.Size(776, 20);
            this.smevFns6952EdtBackupInArchPath.TabIndex = 14;
            this.smevFns6952EdtBackupInArchPath.Text = "";
            this.smevFns6952EdtBackupInArchPath.WordWrap = false;
            // 
            // smevCbFns6952BackupInArchPath
            // 
            this.smevCbFns6952BackupInArchPath.AutoSize = true;
            this.smevCbFns6952BackupInArchPath.Location = new System.Drawing.Point(45, 34);
            this.smevCbFns6952BackupInArchPath.Name = "smevCbFns6952BackupInArchPath";
            this.smevCbFns6952BackupInArchPath.Size = new System.Drawing.Size(275, 17);
            this.smevCbFns6952BackupInArchPath.TabIndex = 13;
            this.smevCbFns6952BackupInArchPath.Text = "Резервировать входящие транспортные архивы:";
            this.smevCbFns6952BackupInArchPath.UseVisualStyleBackColor = true;
            // 
            // smevCbFns6952BackupOutArchPath
            // 
            this.smevCbFns6952BackupOutArchPath.AutoSize = true;
            this.smevCbFns6952BackupOutArchPath.Location = new System.Drawing.Point(45, 83);
            this.smevCbFns6952BackupOutArchPath.Name = "smevCbFns6952BackupOutArchPath";
            this.smevCbFns6952BackupOutArchPath.Size = new System.Drawing.Size(281, 17);
            this.smevCbFns6952BackupOutArchPath.TabIndex = 12;
            this.smevCbFns6952BackupOutArchPath.Text = "Резервировать исходящие транспортные архивы:";
            this.smevCbFns6952BackupOutArchPath.UseVisualStyleBackColor = true;
            // 
            // tabPageSmevSfr2207
            // 
            this.tabPageSmevSfr2207.Controls.Add(this.smevCbSfr2207GenerateUniqAtt);
            this.tabPageSmevSfr2207.Controls.Add(this.groupBoxSfr2207_other);
            this.tabPageSmevSfr2207.Controls.Add(this.groupBox35);
            this.tabPageSmevSfr2207.Controls.Add(this.btnSfr2207LoadDefaults);
            this.tabPageSmevSfr2207.Controls.Add(this.groupBoxSfr2207_sys);
            this.tabPageSmevSfr2207.Controls.Add(this.groupBoxSfr2207_reply_to);
            this.tabPageSmevSfr2207.Controls.Add(this.cbSfr2207EnableSovSys);
            this.tabPageSmevSfr2207.Location = new System.Drawing.Point(4, 22);
            this.tabPageSmevSfr2207.Name = "tabPageSmevSfr2207";
            this.tabPageSmevSfr2207.Size = new System.Drawing.Size(815, 485);
            this.tabPageSmevSfr2207.TabIndex = 5;
            this.tabPageSmevSfr2207.Text = "СФР п. 2207";
            this.tabPageSmevSfr2207.UseVisualStyleBackColor = true;
            // 
            // smevCbSfr2207GenerateUniqAtt
            // 
            this.smevCbSfr2207GenerateUniqAtt.AutoSize = true;
            this.smevCbSfr2207GenerateUniqAtt.Location = new System.Drawing.Point(29, 373);
            this.smevCbSfr2207GenerateUniqAtt.Name = "smevCbSfr2207GenerateUniqAtt";
            this.smevCbSfr2207GenerateUniqAtt.Size = new System.Drawing.Size(594, 17);
            this.smevCbSfr2207GenerateUniqAtt.TabIndex = 3;
            this.smevCbSfr2207GenerateUniqAtt.Text = "обеспечить уникальность имен вложений при отправке ответа (в формате operations_yy" + "yyMMddHHmmssffffff.zip)";
            this.smevCbSfr2207GenerateUniqAtt.UseVisualStyleBackColor = true;
            // 
            // groupBoxSfr2207_other
            // 
            this.groupBoxSfr2207_other.Controls.Add(this.smevCbSfr2207UploadReqInClearState);
            this.groupBoxSfr2207_other.Controls.Add(this.smevCb2207AssumeResp1251);
            this.groupBoxSfr2207_other.Controls.Add(this.smevCbSfr2207UploadReqCp1251);
            this.groupBoxSfr2207_other.Location = new System.Drawing.Point(428, 170);
            this.groupBoxSfr2207_other.Name = "groupBoxSfr2207_other";
            this.groupBoxSfr2207_other.Size = new System.Drawing.Size(382, 197);
            this.groupBoxSfr2207_other.TabIndex = 19;
            this.groupBoxSfr2207_other.TabStop = false;
            this.groupBoxSfr2207_other.Text = "Общие параметры совместимости";
            // 
            // smevCbSfr2207UploadReqInClearState
            // 
            this.smevCbSfr2207UploadReqInClearState.AutoSize = true;
            this.smevCbSfr2207UploadReqInClearState.Location = new System.Drawing.Point(6, 54);
            this.smevCbSfr2207UploadReqInClearState.Name = "smevCbSfr2207UploadReqInClearState";
            this.smevCbSfr2207UploadReqInClearState.Size = new System.Drawing.Size(336, 17);
            this.smevCbSfr2207UploadReqInClearState.TabIndex = 2;
            this.smevCbSfr2207UploadReqInClearState.Text = "выгружать запросы на АБС без заголовка и доп. префиксов";
            this.smevCbSfr2207UploadReqInClearState.UseVisualStyleBackColor = true;
            // 
            // smevCb2207AssumeResp1251
            // 
            this.smevCb2207AssumeResp1251.AutoSize = true;
            this.smevCb2207AssumeResp1251.Location = new System.Drawing.Point(8, 123);
            this.smevCb2207AssumeResp1251.Name = "smevCb2207AssumeResp1251";
            this.smevCb2207AssumeResp1251.Size = new System.Drawing.Size(374, 17);
            this.smevCb2207AssumeResp1251.TabIndex = 1;
            this.smevCb2207AssumeResp1251.Text = "загружать ответы от АБС в кодировке CP1251 игнорируя заголовок";
            this.smevCb2207AssumeResp1251.UseVisualStyleBackColor = true;
            // 
            // smevCbSfr2207UploadReqCp1251
            // 
            this.smevCbSfr2207UploadReqCp1251.AutoSize = true;
            this.smevCbSfr2207UploadReqCp1251.Location = new System.Drawing.Point(6, 32);
            this.smevCbSfr2207UploadReqCp1251.Name = "smevCbSfr2207UploadReqCp1251";
            this.smevCbSfr2207UploadReqCp1251.Size = new System.Drawing.Size(274, 17);
            this.smevCbSfr2207UploadReqCp1251.TabIndex = 0;
            this.smevCbSfr2207UploadReqCp1251.Text = "выгружать запросы на АБС в кодировке CP1251";
            this.smevCbSfr2207UploadReqCp1251.UseVisualStyleBackColor = true;
            // 
            // groupBox35
            // 
            this.groupBox35.Controls.Add(this.label128);
            this.groupBox35.Controls.Add(this.edtSfr2207DelReqMsgId);
            this.groupBox35.Controls.Add(this.btnSfr2207DelInReq);
            this.groupBox35.Location = new System.Drawing.Point(29, 404);
            this.groupBox35.Name = "groupBox35";
            this.groupBox35.Size = new System.Drawing.Size(783, 64);
            this.groupBox35.TabIndex = 18;
            this.groupBox35.TabStop = false;
            this.groupBox35.Text = "Удалить из БД входящий запрос для повторного приема/обработки";
            // 
            // label128
            // 
            this.label128.AutoSize = true;
            this.label128.Location = new System.Drawing.Point(24, 35);
            this.label128.Name = "label128";
            this.label128.Size = new System.Drawing.Size(202, 13);
            this.label128.TabIndex = 2;
            this.label128.Text = "СМЭВ-MessageID сообщения запроса:";
            // 
            // edtSfr2207DelReqMsgId
            // 
            this.edtSfr2207DelReqMsgId.Location = new System.Drawing.Point(232, 32);
            this.edtSfr2207DelReqMsgId.Name = "edtSfr2207DelReqMsgId";
            this.edtSfr2207DelReqMsgId.Size = new System.Drawing.Size(329, 20);
            this.edtSfr2207DelReqMsgId.TabIndex = 1;
            // 
            // btnSfr2207DelInReq
            // 
            this.btnSfr2207DelInReq.Location = new System.Drawing.Point(580, 30);
            this.btnSfr2207DelInReq.Name = "btnSfr2207DelInReq";
            this.btnSfr2207DelInReq.Size = new System.Drawing.Size(75, 23);
            this.btnSfr2207DelInReq.TabIndex = 0;
            this.btnSfr2207DelInReq.Text = "Удалить";
            this.btnSfr2207DelInReq.UseVisualStyleBackColor = true;
            this.btnSfr2207DelInReq.Click += new System.EventHandler(this.btnSfr2207DelInReq_Click);
            // 
            // btnSfr2207LoadDefaults
            // 
            this.btnSfr2207LoadDefaults.Location = new System.Drawing.Point(609, 12);
            this.btnSfr2207LoadDefaults.Name = "btnSfr2207LoadDefaults";
            this.btnSfr2207LoadDefaults.Size = new System.Drawing.Size(195, 23);
            this.btnSfr2207LoadDefaults.TabIndex = 17;
            this.btnSfr2207LoadDefaults.Text = "Настройки \"По умолчанию\"";
            this.btnSfr2207LoadDefaults.UseVisualStyleBackColor = true;
            this.btnSfr2207LoadDefaults.Click += new System.EventHandler(this.btnSfr2207LoadDefaults_Click);
            // 
            // groupBoxSfr2207_sys
            // 
            this.groupBoxSfr2207_sys.Controls.Add(this.label123);
            this.groupBoxSfr2207_sys.Controls.Add(this.label122);
            this.groupBoxSfr2207_sys.Controls.Add(this.label120);
            this.groupBoxSfr2207_sys.Controls.Add(this.label121);
            this.groupBoxSfr2207_sys.Controls.Add(this.label119);
            this.groupBoxSfr2207_sys.Controls.Add(this.label118);
            this.groupBoxSfr2207_sys.Controls.Add(this.label117);
            this.groupBoxSfr2207_sys.Controls.Add(this.label116);
            this.groupBoxSfr2207_sys.Controls.Add(this.label115);
            this.groupBoxSfr2207_sys.Controls.Add(this.label114);
            this.groupBoxSfr2207_sys.Controls.Add(this.label113);
            this.groupBoxSfr2207_sys.Controls.Add(this.smevEdtSfr2207BpId);
            this.groupBoxSfr2207_sys.Controls.Add(this.smevEdtSfr2207Bpa);
            this.groupBoxSfr2207_sys.Controls.Add(this.smevEdtSfr2207CitVersion);
            this.groupBoxSfr2207_sys.Controls.Add(this.smevEdtSfr2207SysId);
            this.groupBoxSfr2207_sys.Controls.Add(this.smevEdtSfr2207Err);
            this.groupBoxSfr2207_sys.Controls.Add(this.smevEdtSfr2207Version);
            this.groupBoxSfr2207_sys.Controls.Add(this.smevEdtSfr2207InterfaceRet);
            this.groupBoxSfr2207_sys.Controls.Add(this.smevEdtSfr2207TarId);
            this.groupBoxSfr2207_sys.Controls.Add(this.smevEdtSfr2207Format);
            this.groupBoxSfr2207_sys.Controls.Add(this.smevEdtSfr2207Sync);
            this.groupBoxSfr2207_sys.Controls.Add(this.smevEdtSfr2207MainId);
            this.groupBoxSfr2207_sys.Location = new System.Drawing.Point(13, 39);
            this.groupBoxSfr2207_sys.Name = "groupBoxSfr2207_sys";
            this.groupBoxSfr2207_sys.Size = new System.Drawing.Size(409, 328);
            this.groupBoxSfr2207_sys.TabIndex = 15;
            this.groupBoxSfr2207_sys.TabStop = false;
            this.groupBoxSfr2207_sys.Text = "параметры элемента SYSTEM";
            // 
            // label123
            // 
            this.label123.AutoSize = true;
            this.label123.Location = new System.Drawing.Point(48, 293);
            this.label123.Name = "label123";
            this.label123.Size = new System.Drawing.Size(42, 13);
            this.label123.TabIndex = 22;
            this.label123.Text = "Version";
            // 
            // label122
            // 
            this.label122.AutoSize = true;
            this.label122.Location = new System.Drawing.Point(42, 267);
            this.label122.Name = "label122";
            this.label122.Size = new System.Drawing.Size(46, 13);
            this.label122.TabIndex = 21;
            this.label122.Text = "TAR_ID";
            // 
            // label120
            // 
            this.label120.AutoSize = true;
            this.label120.Location = new System.Drawing.Point(45, 241);
            this.label120.Name = "label120";
            this.label120.Size = new System.Drawing.Size(45, 13);
            this.label120.TabIndex = 20;
            this.label120.Text = "SYS_ID";
            // 
            // label121
            // 
            this.label121.AutoSize = true;
            this.label121.Location = new System.Drawing.Point(52, 215);
            this.label121.Name = "label121";
            this.label121.Size = new System.Drawing.Size(36, 13);
            this.label121.TabIndex = 19;
            this.label121.Text = "SYNC";
            // 
            // label119
            // 
            this.label119.AutoSize = true;
            this.label119.Location = new System.Drawing.Point(45, 189);
            this.label119.Name = "label119";
            this.label119.Size = new System.Drawing.Size(51, 13);
            this.label119.TabIndex = 17;
            this.label119.Text = "MAIN_ID";
            // 
            // label118
            // 
            this.label118.AutoSize = true;
            this.label118.Location = new System.Drawing.Point(1, 163);
            this.label118.Name = "label118";
            this.label118.Size = new System.Drawing.Size(95, 13);
            this.label118.TabIndex = 16;
            this.label118.Text = "INTERFACE_RET";
            // 
            // label117
            // 
            this.label117.AutoSize = true;
            this.label117.Location = new System.Drawing.Point(45, 137);
            this.label117.Name = "label117";
            this.label117.Size = new System.Drawing.Size(52, 13);
            this.label117.TabIndex = 15;
            this.label117.Text = "FORMAT";
            // 
            // label116
            // 
            this.label116.AutoSize = true;
            this.label116.Location = new System.Drawing.Point(58, 111);
            this.label116.Name = "label116";
            this.label116.Size = new System.Drawing.Size(30, 13);
            this.label116.TabIndex = 14;
            this.label116.Text = "ERR";
            // 
            // label115
            // 
            this.label115.AutoSize = true;
            this.label115.Location = new System.Drawing.Point(28, 85);
            this.label115.Name = "label115";
            this.label115.Size = new System.Drawing.Size(65, 13);
            this.label115.TabIndex = 13;
            this.label115.Text = "CIT_Version";
            // 
            // label114
            // 
            this.label114.AutoSize = true;
            this.label114.Location = new System.Drawing.Point(60, 59);
            this.label114.Name = "label114";
            this.label114.Size = new System.Drawing.Size(28, 13);
            this.label114.TabIndex = 12;
            this.label114.Text = "BPA";
            // 
            // label113
            // 
            this.label113.AutoSize = true;
            this.label113.Location = new System.Drawing.Point(52, 33);
            this.label113.Name = "label113";
            this.label113.Size = new System.Drawing.Size(38, 13);
            this.label113.TabIndex = 11;
            this.label113.Text = "BP_ID";
            // 
            // smevEdtSfr2207BpId
            // 
            this.smevEdtSfr2207BpId.Location = new System.Drawing.Point(99, 30);
            this.smevEdtSfr2207BpId.Name = "smevEdtSfr2207BpId";
            this.smevEdtSfr2207BpId.Size = new System.Drawing.Size(304, 20);
            this.smevEdtSfr2207BpId.TabIndex = 0;
            // 
            // smevEdtSfr2207Bpa
            // 
            this.smevEdtSfr2207Bpa.Location = new System.Drawing.Point(99, 56);
            this.smevEdtSfr2207Bpa.Name = "smevEdtSfr2207Bpa";
            this.smevEdtSfr2207Bpa.Size = new System.Drawing.Size(304, 20);
            this.smevEdtSfr2207Bpa.TabIndex = 1;
            // 
            // smevEdtSfr2207CitVersion
            // 
            this.smevEdtSfr2207CitVersion.Location = new System.Drawing.Point(99, 82);
            this.smevEdtSfr2207CitVersion.Name = "smevEdtSfr2207CitVersion";
            this.smevEdtSfr2207CitVersion.Size = new System.Drawing.Size(304, 20);
            this.smevEdtSfr2207CitVersion.TabIndex = 2;
            // 
            // smevEdtSfr2207SysId
            // 
            this.smevEdtSfr2207SysId.Location = new System.Drawing.Point(99, 238);
            this.smevEdtSfr2207SysId.Name = "smevEdtSfr2207SysId";
            this.smevEdtSfr2207SysId.Size = new System.Drawing.Size(304, 20);
            this.smevEdtSfr2207SysId.TabIndex = 10;
            // 
            // smevEdtSfr2207Err
            // 
            this.smevEdtSfr2207Err.Location = new System.Drawing.Point(99, 108);
            this.smevEdtSfr2207Err.Name = "smevEdtSfr2207Err";
            this.smevEdtSfr2207Err.Size = new System.Drawing.Size(304, 20);
            this.smevEdtSfr2207Err.TabIndex = 3;
            this.smevEdtSfr2207Err.TextChanged += new System.EventHandler(smevEdtSfrErr_TextChanged);
            // 
            // smevEdtSfr2207Version
            // 
            this.smevEdtSfr2207Version.Location = new System.Drawing.Point(99, 290);
            this.smevEdtSfr2207Version.Name = "smevEdtSfr2207Version";
            this.smevEdtSfr2207Version.Size = new System.Drawing.Size(304, 20);
            this.smevEdtSfr2207Version.TabIndex = 9;
            // 
            // smevEdtSfr2207InterfaceRet
            // 
            this.smevEdtSfr2207InterfaceRet.Location = new System.Drawing.Point(99, 160);
            this.smevEdtSfr2207InterfaceRet.Name = "smevEdtSfr2207InterfaceRet";
            this.smevEdtSfr2207InterfaceRet.Size = new System.Drawing.Size(304, 20);
            this.smevEdtSfr2207InterfaceRet.TabIndex = 4;
            // 
            // smevEdtSfr2207TarId
            // 
            this.smevEdtSfr2207TarId.Location = new System.Drawing.Point(99, 264);
            this.smevEdtSfr2207TarId.Name = "smevEdtSfr2207TarId";
            this.smevEdtSfr2207TarId.Size = new System.Drawing.Size(304, 20);
            this.smevEdtSfr2207TarId.TabIndex = 8;
            // 
            // smevEdtSfr2207Format
            // 
            this.smevEdtSfr2207Format.Location = new System.Drawing.Point(99, 134);
            this.smevEdtSfr2207Format.Name = "smevEdtSfr2207Format";
            this.smevEdtSfr2207Format.Size = new System.Drawing.Size(304, 20);
            this.smevEdtSfr2207Format.TabIndex = 5;
            // 
            // smevEdtSfr2207Sync
            // 
            this.smevEdtSfr2207Sync.Location = new System.Drawing.Point(99, 212);
            this.smevEdtSfr2207Sync.Name = "smevEdtSfr2207Sync";
            this.smevEdtSfr2207Sync.Size = new System.Drawing.Size(304, 20);
            this.smevEdtSfr2207Sync.TabIndex = 7;
            // 
            // smevEdtSfr2207MainId
            // 
            this.smevEdtSfr2207MainId.Location = new System.Drawing.Point(99, 186);
            this.smevEdtSfr2207MainId.Name = "smevEdtSfr2207MainId";
            this.smevEdtSfr2207MainId.Size = new System.Drawing.Size(304, 20);
            this.smevEdtSfr2207MainId.TabIndex = 6;
            // 
            // groupBoxSfr2207_reply_to
            // 
            this.groupBoxSfr2207_reply_to.Controls.Add(this.label126);
            this.groupBoxSfr2207_reply_to.Controls.Add(this.label125);
            this.groupBoxSfr2207_reply_to.Controls.Add(this.label124);
            this.groupBoxSfr2207_reply_to.Controls.Add(this.smevEdtSfr2207Slc);
            this.groupBoxSfr2207_reply_to.Controls.Add(this.smevEdtSfr2207Mnm);
            this.groupBoxSfr2207_reply_to.Controls.Add(this.smevEdtSfr2207Ns);
            this.groupBoxSfr2207_reply_to.Location = new System.Drawing.Point(428, 45);
            this.groupBoxSfr2207_reply_to.Name = "groupBoxSfr2207_reply_to";
            this.groupBoxSfr2207_reply_to.Size = new System.Drawing.Size(388, 119);
            this.groupBoxSfr2207_reply_to.TabIndex = 16;
            this.groupBoxSfr2207_reply_to.TabStop = false;
            this.groupBoxSfr2207_reply_to.Text = "параметры элемента ReplyTo";
            // 
            // label126
            // 
            this.label126.AutoSize = true;
            this.label126.Location = new System.Drawing.Point(24, 85);
            this.label126.Name = "label126";
            this.label126.Size = new System.Drawing.Size(18, 13);
            this.label126.TabIndex = 16;
            this.label126.Text = "ns";
            // 
            // label125
            // 
            this.label125.AutoSize = true;
            this.label125.Location = new System.Drawing.Point(13, 59);
            this.label125.Name = "label125";
            this.label125.Size = new System.Drawing.Size(29, 13);
            this.label125.TabIndex = 15;
            this.label125.Text = "mnm";
            // 
            // label124
            // 
            this.label124.AutoSize = true;
            this.label124.Location = new System.Drawing.Point(22, 33);
            this.label124.Name = "label124";
            this.label124.Size = new System.Drawing.Size(20, 13);
            this.label124.TabIndex = 14;
            this.label124.Text = "slc";
            // 
            // smevEdtSfr2207Slc
            // 
            this.smevEdtSfr2207Slc.Location = new System.Drawing.Point(48, 30);
            this.smevEdtSfr2207Slc.Name = "smevEdtSfr2207Slc";
            this.smevEdtSfr2207Slc.Size = new System.Drawing.Size(334, 20);
            this.smevEdtSfr2207Slc.TabIndex = 11;
            // 
            // smevEdtSfr2207Mnm
            // 
            this.smevEdtSfr2207Mnm.Location = new System.Drawing.Point(48, 56);
            this.smevEdtSfr2207Mnm.Name = "smevEdtSfr2207Mnm";
            this.smevEdtSfr2207Mnm.Size = new System.Drawing.Size(334, 20);
            this.smevEdtSfr2207Mnm.TabIndex = 12;
            // 
            // smevEdtSfr2207Ns
            // 
            this.smevEdtSfr2207Ns.Location = new System.Drawing.Point(48, 82);
            this.smevEdtSfr2207Ns.Name = "smevEdtSfr2207Ns";
            this.smevEdtSfr2207Ns.Size = new System.Drawing.Size(334, 20);
            this.smevEdtSfr2207Ns.TabIndex = 13;
            // 
            // cbSfr2207EnableSovSys
            // 
            this.cbSfr2207EnableSovSys.AutoSize = true;
            this.cbSfr2207EnableSovSys.Location = new System.Drawing.Point(25, 16);
            this.cbSfr2207EnableSovSys.Name = "cbSfr2207EnableSovSys";
            this.cbSfr2207EnableSovSys.Size = new System.Drawing.Size(241, 17);
            this.cbSfr2207EnableSovSys.TabIndex = 14;
            this.cbSfr2207EnableSovSys.Text = "Поддержка АБС \"Современные Системы\"";
            this.cbSfr2207EnableSovSys.UseVisualStyleBackColor = true;
            this.cbSfr2207EnableSovSys.CheckedChanged += new System.EventHandler(this.cbSfr2207EnableSovSys_CheckedChanged);
            //
            // tabPageNULL
            //
            this.tabPageNULL.Location = new System.Drawing.Point(4, 22);
            this.tabPageNULL.Name = "tabPageNULL";
            this.tabPageNULL.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageNULL.Size = new System.Drawing.Size(815, 485);
            this.tabPageNULL.TabIndex = 3;
            this.tabPageNULL.Text = "null";
            this.tabPageNULL.UseVisualStyleBackColor = true;
            // 
            // tab4512
            // 
            this.tab4512.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.tab4512.Controls.Add(this.btn4512ExAsvkbSettings);
            this.tab4512.Controls.Add(this.cb4512CheckEsCurrDayOnly);
            this.tab4512.Controls.Add(this.cb4512LoadEsInArchs);
            this.tab4512.Controls.Add(this.cb4512EliminateFanDoubles);
            this.tab4512.Controls.Add(this.groupBox34);
            this.tab4512.Controls.Add(this.cb4512DocRepack);
            this.tab4512.Controls.Add(this.cb4512CheckBase64Sig);
            this.tab4512.Controls.Add(this.groupBox22);
            this.tab4512.Controls.Add(this.groupBox21);
            this.tab4512.Controls.Add(this.btn4512ExSettings);
            this.tab4512.Controls.Add(this.groupBox20);
            this.tab4512.Controls.Add(this.groupBox19);
            this.tab4512.Controls.Add(this.groupBox18);
            this.tab4512.Location = new System.Drawing.Point(4, 22);
            this.tab4512.Name = "tab4512";
            this.tab4512.Padding = new System.Windows.Forms.Padding(3);
            this.tab4512.Size = new System.Drawing.Size(986, 555);
            this.tab4512.TabIndex = 11;
            this.tab4512.Text = "4512-У";
            this.tab4512.UseVisualStyleBackColor = true;
            // 
            // btn4512ExAsvkbSettings
            // 
            this.btn4512ExAsvkbSettings.Location = new System.Drawing.Point(665, 495);
            this.btn4512ExAsvkbSettings.Name = "btn4512ExAsvkbSettings";
            this.btn4512ExAsvkbSettings.Size = new System.Drawing.Size(303, 23);
            this.btn4512ExAsvkbSettings.TabIndex = 36;
            this.btn4512ExAsvkbSettings.Text = "Интеграция с АСВКБ...";
            this.btn4512ExAsvkbSettings.UseVisualStyleBackColor = true;
            this.btn4512ExAsvkbSettings.Click += new System.EventHandler(this.btn4512ExAsvkbSettings_Click);
            // 
            // cb4512CheckEsCurrDayOnly
            // 
            this.cb4512CheckEsCurrDayOnly.AutoSize = true;
            this.cb4512CheckEsCurrDayOnly.Location = new System.Drawing.Point(562, 164);
            this.cb4512CheckEsCurrDayOnly.Name = "cb4512CheckEsCurrDayOnly";
            this.cb4512CheckEsCurrDayOnly.Size = new System.Drawing.Size(376, 17);
            this.cb4512CheckEsCurrDayOnly.TabIndex = 35;
            this.cb4512CheckEsCurrDayOnly.Text = "Запретить на отправку ЭС с датой не совпадающей с текущим днем";
            this.cb4512CheckEsCurrDayOnly.UseVisualStyleBackColor = true;
            // 
            // cb4512LoadEsInArchs
            // 
            this.cb4512LoadEsInArchs.AutoSize = true;
            this.cb4512LoadEsInArchs.Location = new System.Drawing.Point(562, 213);
            this.cb4512LoadEsInArchs.Name = "cb4512LoadEsInArchs";
            this.cb4512LoadEsInArchs.Size = new System.Drawing.Size(366, 17);
            this.cb4512LoadEsInArchs.TabIndex = 34;
            this.cb4512LoadEsInArchs.Text = "Загружать ЭС на отправку из .arj архивов (PSEI,PSKR,DCEI,DCKR) ";
            this.cb4512LoadEsInArchs.UseVisualStyleBackColor = true;
            // 
            // cb4512EliminateFanDoubles
            // 
            this.cb4512EliminateFanDoubles.AutoSize = true;
            this.cb4512EliminateFanDoubles.Location = new System.Drawing.Point(562, 187);
            this.cb4512EliminateFanDoubles.Name = "cb4512EliminateFanDoubles";
            this.cb4512EliminateFanDoubles.Size = new System.Drawing.Size(400, 17);
            this.cb4512EliminateFanDoubles.TabIndex = 33;
            this.cb4512EliminateFanDoubles.Text = "Запретить добавление дублей ЭС в течении 30 мин с момента обработки";
            this.cb4512EliminateFanDoubles.UseVisualStyleBackColor = true;
            // 
            // groupBox34
            // 
            this.groupBox34.Controls.Add(this.lb4512_upload_start_time);
            this.groupBox34.Controls.Add(this.edt4512_upload_start_time);
            this.groupBox34.Controls.Add(this.cb4512_upload_next_day);
            this.groupBox34.Controls.Add(this.label89);
            this.groupBox34.Controls.Add(this.ud4512_autogen_delay_min);
            this.groupBox34.Location = new System.Drawing.Point(492, 19);
            this.groupBox34.Name = "groupBox34";
            this.groupBox34.Size = new System.Drawing.Size(457, 142);
            this.groupBox34.TabIndex = 32;
            this.groupBox34.TabStop = false;
            this.groupBox34.Text = "Параметры для режима автоматического формирования архивов";
            // 
            // lb4512_upload_start_time
            // 
            this.lb4512_upload_start_time.AutoSize = true;
            this.lb4512_upload_start_time.Location = new System.Drawing.Point(221, 106);
            this.lb4512_upload_start_time.Name = "lb4512_upload_start_time";
            this.lb4512_upload_start_time.Size = new System.Drawing.Size(171, 13);
            this.lb4512_upload_start_time.TabIndex = 21;
            this.lb4512_upload_start_time.Text = "Начало периода формирования:";
            // 
            // edt4512_upload_start_time
            // 
            this.edt4512_upload_start_time.Location = new System.Drawing.Point(398, 103);
            this.edt4512_upload_start_time.Mask = "00:00";
            this.edt4512_upload_start_time.Name = "edt4512_upload_start_time";
            this.edt4512_upload_start_time.Size = new System.Drawing.Size(50, 20);
            this.edt4512_upload_start_time.TabIndex = 20;
            this.edt4512_upload_start_time.Text = "1000";
            this.edt4512_upload_start_time.ValidatingType = typeof(System.DateTime);
            // 
            // cb4512_upload_next_day
            // 
            this.cb4512_upload_next_day.AutoSize = true;
            this.cb4512_upload_next_day.Location = new System.Drawing.Point(21, 80);
            this.cb4512_upload_next_day.Name = "cb4512_upload_next_day";
            this.cb4512_upload_next_day.Size = new System.Drawing.Size(429, 17);
            this.cb4512_upload_next_day.TabIndex = 19;
            this.cb4512_upload_next_day.Text = "Выгружать на отправку архивы, сформированные предыдущем рабочим днем:";
            this.cb4512_upload_next_day.UseVisualStyleBackColor = true;
            this.cb4512_upload_next_day.CheckedChanged += new System.EventHandler(this.cb4512_upload_next_day_CheckedChanged);
            // 
            // label89
            // 
            this.label89.AutoSize = true;
            this.label89.Location = new System.Drawing.Point(6, 37);
            this.label89.Name = "label89";
            this.label89.Size = new System.Drawing.Size(389, 13);
            this.label89.TabIndex = 18;
            this.label89.Text = "Задержка при формировании архивов - после загрузки крайнего ЭС (мин.)";
            // 
            // ud4512_autogen_delay_min
            // 
            this.ud4512_autogen_delay_min.Location = new System.Drawing.Point(401, 35);
            this.ud4512_autogen_delay_min.Maximum = new decimal(new int[] {
            30,
            0,
            0,
            0});
            this.ud4512_autogen_delay_min.Minimum = new decimal(new int[] {
            2,
            0,
            0,
            0});
            this.ud4512_autogen_delay_min.Name = "ud4512_autogen_delay_min";
            this.ud4512_autogen_delay_min.Size = new System.Drawing.Size(44, 20);
            this.ud4512_autogen_delay_min.TabIndex = 17;
            this.ud4512_autogen_delay_min.Value = new decimal(new int[] {
            5,
            0,
            0,
            0});
            // 
            // cb4512DocRepack
            // 
            this.cb4512DocRepack.AutoSize = true;
            this.cb4512DocRepack.Location = new System.Drawing.Point(370, 486);
            this.cb4512DocRepack.Name = "cb4512DocRepack";
            this.cb4512DocRepack.Size = new System.Drawing.Size(273, 17);
            this.cb4512DocRepack.TabIndex = 31;
            this.cb4512DocRepack.Text = "Перепаковывать DC-файлы, если размер > 5МБ";
            this.cb4512DocRepack.UseVisualStyleBackColor = true;
            // 
            // cb4512CheckBase64Sig
            // 
            this.cb4512CheckBase64Sig.AutoSize = true;
            this.cb4512CheckBase64Sig.Location = new System.Drawing.Point(65, 486);
            this.cb4512CheckBase64Sig.Name = "cb4512CheckBase64Sig";
            this.cb4512CheckBase64Sig.Size = new System.Drawing.Size(224, 17);
            this.cb4512CheckBase64Sig.TabIndex = 30;
            this.cb4512CheckBase64Sig.Text = "Проверять целостность УКЭП BASE64";
            this.cb4512CheckBase64Sig.UseVisualStyleBackColor = true;
            // 
            // groupBox22
            // 
            this.groupBox22.Controls.Add(this.cb4512ShowSigFiles);
            this.groupBox22.Location = new System.Drawing.Point(492, 241);
            this.groupBox22.Name = "groupBox22";
            this.groupBox22.Size = new System.Drawing.Size(456, 47);
            this.groupBox22.TabIndex = 29;
            this.groupBox22.TabStop = false;
            this.groupBox22.Text = "Отображение элементов в списке";
            // 
            // cb4512ShowSigFiles
            // 
            this.cb4512ShowSigFiles.AutoSize = true;
            this.cb4512ShowSigFiles.Location = new System.Drawing.Point(21, 19);
            this.cb4512ShowSigFiles.Name = "cb4512ShowSigFiles";
            this.cb4512ShowSigFiles.Size = new System.Drawing.Size(154, 17);
            this.cb4512ShowSigFiles.TabIndex = 0;
            this.cb4512ShowSigFiles.Text = "Показывать *.SIG файлы";
            this.cb4512ShowSigFiles.UseVisualStyleBackColor = true;
            // 
            // groupBox21
            // 
            this.groupBox21.Controls.Add(this.cmb4512UploadLimit);
            this.groupBox21.Location = new System.Drawing.Point(26, 241);
            this.groupBox21.Name = "groupBox21";
            this.groupBox21.Size = new System.Drawing.Size(447, 47);
            this.groupBox21.TabIndex = 28;
            this.groupBox21.TabStop = false;
            this.groupBox21.Text = "Лимит выгрузки на отправку (Mb)";
            // 
            // cmb4512UploadLimit
            // 
            this.cmb4512UploadLimit.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmb4512UploadLimit.FormattingEnabled = true;
            this.cmb4512UploadLimit.Items.AddRange(new object[] {
            "30",
            "50",
            "100",
            "200"});
            this.cmb4512UploadLimit.Location = new System.Drawing.Point(40, 19);
            this.cmb4512UploadLimit.Name = "cmb4512UploadLimit";
            this.cmb4512UploadLimit.Size = new System.Drawing.Size(121, 21);
            this.cmb4512UploadLimit.TabIndex = 0;
            // 
            // btn4512ExSettings
            // 
            this.btn4512ExSettings.Location = new System.Drawing.Point(665, 466);
            this.btn4512ExSettings.Name = "btn4512ExSettings";
            this.btn4512ExSettings.Size = new System.Drawing.Size(303, 23);
            this.btn4512ExSettings.TabIndex = 27;
            this.btn4512ExSettings.Text = "Расширенные настройки администратора...";
            this.btn4512ExSettings.UseVisualStyleBackColor = true;
            this.btn4512ExSettings.Click += new System.EventHandler(this.btn4512ExSettings_Click);
            // 
            // groupBox20
            // 
            this.groupBox20.Controls.Add(this.cb4512SaveSourceArchUncrypted);
            this.groupBox20.Controls.Add(this.edt4512CheckErrDir);
            this.groupBox20.Controls.Add(this.edt4512TranPreview);
            this.groupBox20.Controls.Add(this.cb4512UploadErrors);
            this.groupBox20.Controls.Add(this.cb4512UseOutTranPreview);
            this.groupBox20.Controls.Add(this.edt4512OutArch);
            this.groupBox20.Controls.Add(this.edt4512OutDocs);
            this.groupBox20.Controls.Add(this.cb4512UseOutBackupDoc);
            this.groupBox20.Controls.Add(this.cb4512UseOutBackupArch);
            this.groupBox20.Location = new System.Drawing.Point(26, 294);
            this.groupBox20.Name = "groupBox20";
            this.groupBox20.Size = new System.Drawing.Size(942, 166);
            this.groupBox20.TabIndex = 26;
            this.groupBox20.TabStop = false;
            this.groupBox20.Text = "Настройки путей хранения:";
            // 
            // cb4512SaveSourceArchUncrypted
            // 
            this.cb4512SaveSourceArchUncrypted.AutoSize = true;
            this.cb4512SaveSourceArchUncrypted.Location = new System.Drawing.Point(344, 43);
            this.cb4512SaveSourceArchUncrypted.Name = "cb4512SaveSourceArchUncrypted";
            this.cb4512SaveSourceArchUncrypted.Size = new System.Drawing.Size(375, 17);
            this.cb4512SaveSourceArchUncrypted.TabIndex = 14;
            this.cb4512SaveSourceArchUncrypted.Text = "помещать в резервные архивы файлы ЭС в незашифрованном виде";
            this.cb4512SaveSourceArchUncrypted.UseVisualStyleBackColor = true;
            // 
            // edt4512CheckErrDir
            // 
            this.edt4512CheckErrDir.DetectUrls = false;
            this.edt4512CheckErrDir.Location = new System.Drawing.Point(344, 137);
            this.edt4512CheckErrDir.Multiline = false;
            this.edt4512CheckErrDir.Name = "edt4512CheckErrDir";
            this.edt4512CheckErrDir.Size = new System.Drawing.Size(588, 20);
            this.edt4512CheckErrDir.TabIndex = 13;
            this.edt4512CheckErrDir.Text = "";
            this.edt4512CheckErrDir.WordWrap = false;
            // 
            // edt4512TranPreview
            // 
            this.edt4512TranPreview.DetectUrls = false;
            this.edt4512TranPreview.Location = new System.Drawing.Point(344, 108);
            this.edt4512TranPreview.Multiline = false;
            this.edt4512TranPreview.Name = "edt4512TranPreview";
            this.edt4512TranPreview.Size = new System.Drawing.Size(588, 20);
            this.edt4512TranPreview.TabIndex = 12;
            this.edt4512TranPreview.Text = "";
            this.edt4512TranPreview.WordWrap = false;
            // 
            // cb4512UploadErrors
            // 
            this.cb4512UploadErrors.AutoSize = true;
            this.cb4512UploadErrors.Location = new System.Drawing.Point(39, 137);
            this.cb4512UploadErrors.Name = "cb4512UploadErrors";
            this.cb4512UploadErrors.Size = new System.Drawing.Size(240, 17);
            this.cb4512UploadErrors.TabIndex = 11;
            this.cb4512UploadErrors.Text = "Папка предпросмотра ошибок обработки:";
            this.cb4512UploadErrors.UseVisualStyleBackColor = true;
            // 
            // cb4512UseOutTranPreview
            // 
            this.cb4512UseOutTranPreview.AutoSize = true;
            this.cb4512UseOutTranPreview.Location = new System.Drawing.Point(39, 111);
            this.cb4512UseOutTranPreview.Name = "cb4512UseOutTranPreview";
            this.cb4512UseOutTranPreview.Size = new System.Drawing.Size(245, 17);
            this.cb4512UseOutTranPreview.TabIndex = 10;
            this.cb4512UseOutTranPreview.Text = "Папка предпросмотра исходящих архивов:";
            this.cb4512UseOutTranPreview.UseVisualStyleBackColor = true;
            // 
            // edt4512OutArch
            // 
            this.edt4512OutArch.DetectUrls = false;
            this.edt4512OutArch.Location = new System.Drawing.Point(344, 17);
            this.edt4512OutArch.Multiline = false;
            this.edt4512OutArch.Name = "edt4512OutArch";
            this.edt4512OutArch.Size = new System.Drawing.Size(588, 20);
            this.edt4512OutArch.TabIndex = 9;
            this.edt4512OutArch.Text = "";
            this.edt4512OutArch.WordWrap = false;
            // 
            // edt4512OutDocs
            // 
            this.edt4512OutDocs.DetectUrls = false;
            this.edt4512OutDocs.Location = new System.Drawing.Point(344, 82);
            this.edt4512OutDocs.Multiline = false;
            this.edt4512OutDocs.Name = "edt4512OutDocs";
            this.edt4512OutDocs.Size = new System.Drawing.Size(588, 20);
            this.edt4512OutDocs.TabIndex = 8;
            this.edt4512OutDocs.Text = "";
            this.edt4512OutDocs.WordWrap = false;
            // 
            // cb4512UseOutBackupDoc
            // 
            this.cb4512UseOutBackupDoc.AutoSize = true;
            this.cb4512UseOutBackupDoc.Location = new System.Drawing.Point(39, 85);
            this.cb4512UseOutBackupDoc.Name = "cb4512UseOutBackupDoc";
            this.cb4512UseOutBackupDoc.Size = new System.Drawing.Size(220, 17);
            this.cb4512UseOutBackupDoc.TabIndex = 7;
            this.cb4512UseOutBackupDoc.Text = "Резервировать исходящие файлы ЭС:";
            this.cb4512UseOutBackupDoc.UseVisualStyleBackColor = true;
            // 
            // cb4512UseOutBackupArch
            // 
            this.cb4512UseOutBackupArch.AutoSize = true;
            this.cb4512UseOutBackupArch.Location = new System.Drawing.Point(39, 19);
            this.cb4512UseOutBackupArch.Name = "cb4512UseOutBackupArch";
            this.cb4512UseOutBackupArch.Size = new System.Drawing.Size(281, 17);
            this.cb4512UseOutBackupArch.TabIndex = 6;
            this.cb4512UseOutBackupArch.Text = "Резервировать исходящие транспортные архивы:";
            this.cb4512UseOutBackupArch.UseVisualStyleBackColor = true;
            this.cb4512UseOutBackupArch.CheckedChanged += new System.EventHandler(this.cb4512UseOutBackupArch_CheckedChanged);
            // 
            // groupBox19
            // 
            this.groupBox19.Controls.Add(this.label46);
            this.groupBox19.Controls.Add(this.cb_check_4512_out_not_curr_day);
            this.groupBox19.Controls.Add(this.cb_4512_check_xml_doubles);
            this.groupBox19.Controls.Add(this.edt4512_out_map_dir);
            this.groupBox19.Controls.Add(this.cbSave4512outMapDir);
            this.groupBox19.Controls.Add(this.button3);
            this.groupBox19.Location = new System.Drawing.Point(544, 223);
            this.groupBox19.Name = "groupBox19";
            this.groupBox19.Size = new System.Drawing.Size(456, 10);
            this.groupBox19.TabIndex = 25;
            this.groupBox19.TabStop = false;
            this.groupBox19.Text = "Параметры процедуры 4512_OUT";
            this.groupBox19.Visible = false;
            // 
            // label46
            // 
            this.label46.ForeColor = System.Drawing.Color.Olive;
            this.label46.Location = new System.Drawing.Point(18, 24);
            this.label46.Name = "label46";
            this.label46.Size = new System.Drawing.Size(401, 36);
            this.label46.TabIndex = 25;
            this.label46.Text = "Примечание: В новых процедурах 4512_OUT_DB и 4512_OUT_TRAN - данные опции не испо" +
                "льзуются!";
            // 
            // cb_check_4512_out_not_curr_day
            // 
            this.cb_check_4512_out_not_curr_day.AutoSize = true;
            this.cb_check_4512_out_not_curr_day.Location = new System.Drawing.Point(21, 97);
            this.cb_check_4512_out_not_curr_day.Name = "cb_check_4512_out_not_curr_day";
            this.cb_check_4512_out_not_curr_day.Size = new System.Drawing.Size(311, 17);
            this.cb_check_4512_out_not_curr_day.TabIndex = 1;
            this.cb_check_4512_out_not_curr_day.Text = "Запретить отправку ЭС оформленных не текущим днем";
            this.cb_check_4512_out_not_curr_day.UseVisualStyleBackColor = true;
            // 
            // cb_4512_check_xml_doubles
            // 
            this.cb_4512_check_xml_doubles.AutoSize = true;
            this.cb_4512_check_xml_doubles.Location = new System.Drawing.Point(21, 74);
            this.cb_4512_check_xml_doubles.Name = "cb_4512_check_xml_doubles";
            this.cb_4512_check_xml_doubles.Size = new System.Drawing.Size(329, 17);
            this.cb_4512_check_xml_doubles.TabIndex = 0;
            this.cb_4512_check_xml_doubles.Text = "Запретить повторную отправку ЭСВТ,ЭСКР в текущий день";
            this.cb_4512_check_xml_doubles.UseVisualStyleBackColor = true;
            // 
            // edt4512_out_map_dir
            // 
            this.edt4512_out_map_dir.Location = new System.Drawing.Point(21, 172);
            this.edt4512_out_map_dir.Multiline = false;
            this.edt4512_out_map_dir.Name = "edt4512_out_map_dir";
            this.edt4512_out_map_dir.Size = new System.Drawing.Size(421, 20);
            this.edt4512_out_map_dir.TabIndex = 23;
            this.edt4512_out_map_dir.Text = "";
            this.edt4512_out_map_dir.WordWrap = false;
            // 
            // cbSave4512outMapDir
            // 
            this.cbSave4512outMapDir.AutoSize = true;
            this.cbSave4512outMapDir.Location = new System.Drawing.Point(21, 149);
            this.cbSave4512outMapDir.Name = "cbSave4512outMapDir";
            this.cbSave4512outMapDir.Size = new System.Drawing.Size(363, 17);
            this.cbSave4512outMapDir.TabIndex = 24;
            this.cbSave4512outMapDir.Text = "Сохранять таблицу соотв. отправленных ЭС и тр. архивов в папку:";
            this.cbSave4512outMapDir.UseVisualStyleBackColor = true;
            // 
            // button3
            // 
            this.button3.Location = new System.Drawing.Point(21, 120);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(427, 23);
            this.button3.TabIndex = 22;
            this.button3.Text = "Очистить историю отправленных файлов и файлов, перенесенных в ошибки";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new System.EventHandler(this.button3_Click_2);
            // 
            // groupBox18
            // 
            this.groupBox18.Controls.Add(this.label45);
            this.groupBox18.Controls.Add(this.ud4512_dckr_val);
            this.groupBox18.Controls.Add(this.btnSetDCKR_val);
            this.groupBox18.Controls.Add(this.ud4512_dcei_val);
            this.groupBox18.Controls.Add(this.btnSetDCEI_val);
            this.groupBox18.Controls.Add(this.ud4512_pskr_val);
            this.groupBox18.Controls.Add(this.btnSetPSKR_val);
            this.groupBox18.Controls.Add(this.ud4512_psei_val);
            this.groupBox18.Controls.Add(this.btnSetPSEI_val);
            this.groupBox18.Location = new System.Drawing.Point(26, 19);
            this.groupBox18.Name = "groupBox18";
            this.groupBox18.Size = new System.Drawing.Size(447, 214);
            this.groupBox18.TabIndex = 17;
            this.groupBox18.TabStop = false;
            this.groupBox18.Text = "Счетчики отправляемых транспортных архивов*";
            // 
            // label45
            // 
            this.label45.AutoSize = true;
            this.label45.Location = new System.Drawing.Point(14, 198);
            this.label45.Name = "label45";
            this.label45.Size = new System.Drawing.Size(421, 13);
            this.label45.TabIndex = 22;
            this.label45.Text = "*Значение счетчика используется в формировании имени транспортных архивов";
            // 
            // ud4512_dckr_val
            // 
            this.ud4512_dckr_val.Location = new System.Drawing.Point(326, 165);
            this.ud4512_dckr_val.Maximum = new decimal(new int[] {
            999,
            0,
            0,
            0});
            this.ud4512_dckr_val.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.ud4512_dckr_val.Name = "ud4512_dckr_val";
            this.ud4512_dckr_val.Size = new System.Drawing.Size(59, 20);
            this.ud4512_dckr_val.TabIndex = 20;
            this.ud4512_dckr_val.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // btnSetDCKR_val
            // 
            this.btnSetDCKR_val.Location = new System.Drawing.Point(17, 162);
            this.btnSetDCKR_val.Name = "btnSetDCKR_val";
            this.btnSetDCKR_val.Size = new System.Drawing.Size(303, 23);
            this.btnSetDCKR_val.TabIndex = 21;
            this.btnSetDCKR_val.Text = "Установить новое значение для текущих суток DCKR:";
            this.btnSetDCKR_val.UseVisualStyleBackColor = true;
            this.btnSetDCKR_val.Click += new System.EventHandler(this.btnSetDCKR_val_Click);
            // 
            // ud4512_dcei_val
            // 
            this.ud4512_dcei_val.Location = new System.Drawing.Point(326, 122);
            this.ud4512_dcei_val.Maximum = new decimal(new int[] {
            999,
            0,
            0,
            0});
            this.ud4512_dcei_val.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.ud4512_dcei_val.Name = "ud4512_dcei_val";
            this.ud4512_dcei_val.Size = new System.Drawing.Size(59, 20);
            this.ud4512_dcei_val.TabIndex = 18;
            this.ud4512_dcei_val.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // btnSetDCEI_val
            // 
            this.btnSetDCEI_val.Location = new System.Drawing.Point(17, 119);
            this.btnSetDCEI_val.Name = "btnSetDCEI_val";
            this.btnSetDCEI_val.Size = new System.Drawing.Size(303, 23);
            this.btnSetDCEI_val.TabIndex = 19;
            this.btnSetDCEI_val.Text = "Установить новое значение для текущих суток DCEI:";
            this.btnSetDCEI_val.UseVisualStyleBackColor = true;
            this.btnSetDCEI_val.Click += new System.EventHandler(this.btnSetDCEI_val_Click);
            // 
            // ud4512_pskr_val
            // 
            this.ud4512_pskr_val.Location = new System.Drawing.Point(326, 77);
            this.ud4512_pskr_val.Maximum = new decimal(new int[] {
            999,
            0,
            0,
            0});
            this.ud4512_pskr_val.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.ud4512_pskr_val.Name = "ud4512_pskr_val";
            this.ud4512_pskr_val.Size = new System.Drawing.Size(59, 20);
            this.ud4512_pskr_val.TabIndex = 16;
            this.ud4512_pskr_val.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // btnSetPSKR_val
            // 
            this.btnSetPSKR_val.Location = new System.Drawing.Point(17, 74);
            this.btnSetPSKR_val.Name = "btnSetPSKR_val";
            this.btnSetPSKR_val.Size = new System.Drawing.Size(303, 23);
            this.btnSetPSKR_val.TabIndex = 17;
            this.btnSetPSKR_val.Text = "Установить новое значение для текущих суток PSKR:";
            this.btnSetPSKR_val.UseVisualStyleBackColor = true;
            this.btnSetPSKR_val.Click += new System.EventHandler(this.btnSetPSKR_val_Click);
            // 
            // ud4512_psei_val
            // 
            this.ud4512_psei_val.Location = new System.Drawing.Point(326, 35);
            this.ud4512_psei_val.Maximum = new decimal(new int[] {
            999,
            0,
            0,
            0});
            this.ud4512_psei_val.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.ud4512_psei_val.Name = "ud4512_psei_val";
            this.ud4512_psei_val.Size = new System.Drawing.Size(59, 20);
            this.ud4512_psei_val.TabIndex = 14;
            this.ud4512_psei_val.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // btnSetPSEI_val
            // 
            this.btnSetPSEI_val.Location = new System.Drawing.Point(17, 32);
            this.btnSetPSEI_val.Name = "btnSetPSEI_val";
            this.btnSetPSEI_val.Size = new System.Drawing.Size(303, 23);
            this.btnSetPSEI_val.TabIndex = 15;
            this.btnSetPSEI_val.Text = "Установить новое значение для текущих суток PSEI:";
            this.btnSetPSEI_val.UseVisualStyleBackColor = true;
            this.btnSetPSEI_val.Click += new System.EventHandler(this.btnSetPSEI_val_Click);
            // 
            // tab1459
            // 
            this.tab1459.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.tab1459.Controls.Add(this.cb1459CheckInEsSpaces);
            this.tab1459.Controls.Add(this.groupBox37);
            this.tab1459.Controls.Add(this.btnSetKessfCounter);
            this.tab1459.Controls.Add(this.ud1459KessfCounter);
            this.tab1459.Controls.Add(this.cb1459CheckInEsUkep);
            this.tab1459.Controls.Add(this.cb1459CheckInFtsArchSign);
            this.tab1459.Controls.Add(this.cb1459NoCheckDtOutDir);
            this.tab1459.Controls.Add(this.btnSetKesdCounter);
            this.tab1459.Controls.Add(this.ud1459KesdDayCounter);
            this.tab1459.Controls.Add(this.btn1459ClearLockedFlag);
            this.tab1459.Controls.Add(this.groupBox23);
            this.tab1459.Location = new System.Drawing.Point(4, 22);
            this.tab1459.Name = "tab1459";
            this.tab1459.Padding = new System.Windows.Forms.Padding(3);
            this.tab1459.Size = new System.Drawing.Size(986, 555);
            this.tab1459.TabIndex = 12;
            this.tab1459.Text = "1459";
            this.tab1459.UseVisualStyleBackColor = true;
            // 
            // cb1459CheckInEsSpaces
            // 
            this.cb1459CheckInEsSpaces.AutoSize = true;
            this.cb1459CheckInEsSpaces.Location = new System.Drawing.Point(21, 343);
            this.cb1459CheckInEsSpaces.Name = "cb1459CheckInEsSpaces";
            this.cb1459CheckInEsSpaces.Size = new System.Drawing.Size(273, 17);
            this.cb1459CheckInEsSpaces.TabIndex = 29;
            this.cb1459CheckInEsSpaces.Text = "Проверять пропуски нумерации во входящих ЭС";
            this.cb1459CheckInEsSpaces.UseVisualStyleBackColor = true;
            // 
            // groupBox37
            // 
            this.groupBox37.Controls.Add(this.cb1459autogen_daily_time);
            this.groupBox37.Controls.Add(this.tb1459AutogenTime);
            this.groupBox37.Controls.Add(this.tabControl2);
            this.groupBox37.Controls.Add(this.label102);
            this.groupBox37.Controls.Add(this.cb1459AutoGenIncPrevWorkDay);
            this.groupBox37.Location = new System.Drawing.Point(396, 343);
            this.groupBox37.Name = "groupBox37";
            this.groupBox37.Size = new System.Drawing.Size(579, 144);
            this.groupBox37.TabIndex = 28;
            this.groupBox37.TabStop = false;
            this.groupBox37.Text = "Параметры автоматической обработки входящих архивов и формирования исходящих";
            // 
            // cb1459autogen_daily_time
            // 
            this.cb1459autogen_daily_time.AutoSize = true;
            this.cb1459autogen_daily_time.Location = new System.Drawing.Point(17, 39);
            this.cb1459autogen_daily_time.Name = "cb1459autogen_daily_time";
            this.cb1459autogen_daily_time.Size = new System.Drawing.Size(327, 17);
            this.cb1459autogen_daily_time.TabIndex = 23;
            this.cb1459autogen_daily_time.Text = "Выгружать принятые ЭС раз в сутки в назначенное время:";
            this.cb1459autogen_daily_time.UseVisualStyleBackColor = true;
            // 
            // tb1459AutogenTime
            // 
            this.tb1459AutogenTime.Location = new System.Drawing.Point(350, 37);
            this.tb1459AutogenTime.Mask = "00:00";
            this.tb1459AutogenTime.Name = "tb1459AutogenTime";
            this.tb1459AutogenTime.Size = new System.Drawing.Size(50, 20);
            this.tb1459AutogenTime.TabIndex = 22;
            this.tb1459AutogenTime.Text = "1800";
            this.tb1459AutogenTime.ValidatingType = typeof(System.DateTime);
            // 
            // tabControl2
            // 
            this.tabControl2.Controls.Add(this.tabPage5);
            this.tabControl2.Controls.Add(this.tabPage6);
            this.tabControl2.Location = new System.Drawing.Point(17, 76);
            this.tabControl2.Name = "tabControl2";
            this.tabControl2.SelectedIndex = 0;
            this.tabControl2.Size = new System.Drawing.Size(556, 62);
            this.tabControl2.TabIndex = 3;
            // 
            // tabPage5
            // 
            this.tabPage5.Controls.Add(this.edt1459AutogenUploadTriggerFileDT);
            this.tabPage5.Location = new System.Drawing.Point(4, 22);
            this.tabPage5.Name = "tabPage5";
            this.tabPage5.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage5.Size = new System.Drawing.Size(548, 36);
            this.tabPage5.TabIndex = 0;
            this.tabPage5.Text = " Тамож. декл.";
            this.tabPage5.UseVisualStyleBackColor = true;
            // 
            // edt1459AutogenUploadTriggerFileDT
            // 
            this.edt1459AutogenUploadTriggerFileDT.Location = new System.Drawing.Point(6, 9);
            this.edt1459AutogenUploadTriggerFileDT.Name = "edt1459AutogenUploadTriggerFileDT";
            this.edt1459AutogenUploadTriggerFileDT.Size = new System.Drawing.Size(535, 20);
            this.edt1459AutogenUploadTriggerFileDT.TabIndex = 1;
            // 
            // tabPage6
            // 
            this.tabPage6.Controls.Add(this.edt1459AutogenUploadTriggerFileSF);
            this.tabPage6.Location = new System.Drawing.Point(4, 22);
            this.tabPage6.Name = "tabPage6";
            this.tabPage6.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage6.Size = new System.Drawing.Size(548, 36);
            this.tabPage6.TabIndex = 1;
            this.tabPage6.Text = "Стат. формы";
            this.tabPage6.UseVisualStyleBackColor = true;
            // 
            // edt1459AutogenUploadTriggerFileSF
            // 
            this.edt1459AutogenUploadTriggerFileSF.Location = new System.Drawing.Point(7, 8);
            this.edt1459AutogenUploadTriggerFileSF.Name = "edt1459AutogenUploadTriggerFileSF";
            this.edt1459AutogenUploadTriggerFileSF.Size = new System.Drawing.Size(535, 20);
            this.edt1459AutogenUploadTriggerFileSF.TabIndex = 2;
            // 
            // label102
            // 
            this.label102.AutoSize = true;
            this.label102.Location = new System.Drawing.Point(14, 60);
            this.label102.Name = "label102";
            this.label102.Size = new System.Drawing.Size(407, 13);
            this.label102.TabIndex = 2;
            this.label102.Text = "Маска триггерного файлы для формирования и выгрузки исходящих архивов:";
            // 
            // cb1459AutoGenIncPrevWorkDay
            // 
            this.cb1459AutoGenIncPrevWorkDay.AutoSize = true;
            this.cb1459AutoGenIncPrevWorkDay.Location = new System.Drawing.Point(17, 19);
            this.cb1459AutoGenIncPrevWorkDay.Name = "cb1459AutoGenIncPrevWorkDay";
            this.cb1459AutoGenIncPrevWorkDay.Size = new System.Drawing.Size(411, 17);
            this.cb1459AutoGenIncPrevWorkDay.TabIndex = 0;
            this.cb1459AutoGenIncPrevWorkDay.Text = "Выгружать принятые ЭС из архивов - за предыдущий рабочий день и ранее";
            this.cb1459AutoGenIncPrevWorkDay.UseVisualStyleBackColor = true;
            this.cb1459AutoGenIncPrevWorkDay.CheckedChanged += new System.EventHandler(this.cb1459AutoGenIncPrevWorkDay_CheckedChanged);
            // 
            // btnSetKessfCounter
            // 
            this.btnSetKessfCounter.Location = new System.Drawing.Point(22, 450);
            this.btnSetKessfCounter.Name = "btnSetKessfCounter";
            this.btnSetKessfCounter.Size = new System.Drawing.Size(303, 23);
            this.btnSetKessfCounter.TabIndex = 27;
            this.btnSetKessfCounter.Text = "Установить новое значение для текущих суток KESSF:";
            this.btnSetKessfCounter.UseVisualStyleBackColor = true;
            this.btnSetKessfCounter.Click += new System.EventHandler(this.btnSetKessfCounter_Click);
            // 
            // ud1459KessfCounter
            // 
            this.ud1459KessfCounter.Location = new System.Drawing.Point(331, 450);
            this.ud1459KessfCounter.Maximum = new decimal(new int[] {
            999,
            0,
            0,
            0});
            this.ud1459KessfCounter.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.ud1459KessfCounter.Name = "ud1459KessfCounter";
            this.ud1459KessfCounter.Size = new System.Drawing.Size(59, 20);
            this.ud1459KessfCounter.TabIndex = 26;
            this.ud1459KessfCounter.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // cb1459CheckInEsUkep
            // 
            this.cb1459CheckInEsUkep.AutoSize = true;
            this.cb1459CheckInEsUkep.Location = new System.Drawing.Point(22, 388);
            this.cb1459CheckInEsUkep.Name = "cb1459CheckInEsUkep";
            this.cb1459CheckInEsUkep.Size = new System.Drawing.Size(330, 17);
            this.cb1459CheckInEsUkep.TabIndex = 25;
            this.cb1459CheckInEsUkep.Text = "Проверять открепленные УКЭП входящих ЭС (при наличии)";
            this.cb1459CheckInEsUkep.UseVisualStyleBackColor = true;
            // 
            // cb1459CheckInFtsArchSign
            // 
            this.cb1459CheckInFtsArchSign.AutoSize = true;
            this.cb1459CheckInFtsArchSign.Location = new System.Drawing.Point(21, 365);
            this.cb1459CheckInFtsArchSign.Name = "cb1459CheckInFtsArchSign";
            this.cb1459CheckInFtsArchSign.Size = new System.Drawing.Size(352, 17);
            this.cb1459CheckInFtsArchSign.TabIndex = 24;
            this.cb1459CheckInFtsArchSign.Text = "Проверять подписи у входящих архивов ФТС (СКАД Сигнатура)";
            this.cb1459CheckInFtsArchSign.UseVisualStyleBackColor = true;
            // 
            // cb1459NoCheckDtOutDir
            // 
            this.cb1459NoCheckDtOutDir.AutoSize = true;
            this.cb1459NoCheckDtOutDir.Location = new System.Drawing.Point(430, 493);
            this.cb1459NoCheckDtOutDir.Name = "cb1459NoCheckDtOutDir";
            this.cb1459NoCheckDtOutDir.Size = new System.Drawing.Size(473, 17);
            this.cb1459NoCheckDtOutDir.TabIndex = 23;
            this.cb1459NoCheckDtOutDir.Text = "Выгружать DT-файлы только в случае, если папка выгрузки пуста (базовая настройка)" +
                "";
            this.cb1459NoCheckDtOutDir.UseVisualStyleBackColor = true;
            // 
            // btnSetKesdCounter
            // 
            this.btnSetKesdCounter.Location = new System.Drawing.Point(22, 416);
            this.btnSetKesdCounter.Name = "btnSetKesdCounter";
            this.btnSetKesdCounter.Size = new System.Drawing.Size(303, 23);
            this.btnSetKesdCounter.TabIndex = 22;
            this.btnSetKesdCounter.Text = "Установить новое значение для текущих суток KESDT:";
            this.btnSetKesdCounter.UseVisualStyleBackColor = true;
            this.btnSetKesdCounter.Click += new System.EventHandler(this.btnSetKesdCounter_Click);
            // 
            // ud1459KesdDayCounter
            // 
            this.ud1459KesdDayCounter.Location = new System.Drawing.Point(331, 419);
            this.ud1459KesdDayCounter.Maximum = new decimal(new int[] {
            999,
            0,
            0,
            0});
            this.ud1459KesdDayCounter.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.ud1459KesdDayCounter.Name = "ud1459KesdDayCounter";
            this.ud1459KesdDayCounter.Size = new System.Drawing.Size(59, 20);
            this.ud1459KesdDayCounter.TabIndex = 21;
            this.ud1459KesdDayCounter.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // btn1459ClearLockedFlag
            // 
            this.btn1459ClearLockedFlag.Location = new System.Drawing.Point(21, 479);
            this.btn1459ClearLockedFlag.Name = "btn1459ClearLockedFlag";
            this.btn1459ClearLockedFlag.Size = new System.Drawing.Size(258, 31);
            this.btn1459ClearLockedFlag.TabIndex = 6;
            this.btn1459ClearLockedFlag.Text = "Сборосить флаг \"блокировки\" со всех ЭС";
            this.btn1459ClearLockedFlag.UseVisualStyleBackColor = true;
            this.btn1459ClearLockedFlag.Click += new System.EventHandler(this.btn1459ClearLockedFlag_Click);
            // 
            // groupBox23
            // 
            this.groupBox23.Controls.Add(this.tabCtrl1459dirs);
            this.groupBox23.Location = new System.Drawing.Point(21, 19);
            this.groupBox23.Name = "groupBox23";
            this.groupBox23.Size = new System.Drawing.Size(971, 318);
            this.groupBox23.TabIndex = 0;
            this.groupBox23.TabStop = false;
            this.groupBox23.Text = "Настройки путей хранения";
            // 
            // tabCtrl1459dirs
            // 
            this.tabCtrl1459dirs.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tabCtrl1459dirs.Controls.Add(this.tabPageDT);
            this.tabCtrl1459dirs.Controls.Add(this.tabPageSF);
            this.tabCtrl1459dirs.Location = new System.Drawing.Point(18, 19);
            this.tabCtrl1459dirs.Name = "tabCtrl1459dirs";
            this.tabCtrl1459dirs.SelectedIndex = 0;
            this.tabCtrl1459dirs.Size = new System.Drawing.Size(936, 293);
            this.tabCtrl1459dirs.TabIndex = 29;
            // 
            // tabPageDT
            // 
            this.tabPageDT.Controls.Add(this.cb1459UseBackupInDts);
            this.tabPageDT.Controls.Add(this.cb1459UseDirBackupInKvits);
            this.tabPageDT.Controls.Add(this.edt1459DirBackupInDTS);
            this.tabPageDT.Controls.Add(this.cb1459UseBackupOutArchSend);
            this.tabPageDT.Controls.Add(this.edt1459DirBackupInArch);
            this.tabPageDT.Controls.Add(this.cb1459UseDirBackupOutArchs);
            this.tabPageDT.Controls.Add(this.edt1459DirBackupOutKvits);
            this.tabPageDT.Controls.Add(this.cb1459UseDirBackupOutKvits);
            this.tabPageDT.Controls.Add(this.edt1459DirBackupOutArchs);
            this.tabPageDT.Controls.Add(this.cb1459UseBackupInArch);
            this.tabPageDT.Controls.Add(this.edt1459DirBackupOutArchSend);
            this.tabPageDT.Controls.Add(this.edt1459DirBackupInKvits);
            this.tabPageDT.Controls.Add(this.cb1459NoKoFlag);
            this.tabPageDT.Location = new System.Drawing.Point(4, 22);
            this.tabPageDT.Name = "tabPageDT";
            this.tabPageDT.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageDT.Size = new System.Drawing.Size(928, 267);
            this.tabPageDT.TabIndex = 0;
            this.tabPageDT.Text = "Тамож. декл.";
            this.tabPageDT.UseVisualStyleBackColor = true;
            // 
            // cb1459UseBackupInDts
            // 
            this.cb1459UseBackupInDts.AutoSize = true;
            this.cb1459UseBackupInDts.Location = new System.Drawing.Point(19, 19);
            this.cb1459UseBackupInDts.Name = "cb1459UseBackupInDts";
            this.cb1459UseBackupInDts.Size = new System.Drawing.Size(128, 17);
            this.cb1459UseBackupInDts.TabIndex = 23;
            this.cb1459UseBackupInDts.Text = "Входящие ЭС (ФТС)";
            this.cb1459UseBackupInDts.UseVisualStyleBackColor = true;
            // 
            // cb1459UseDirBackupInKvits
            // 
            this.cb1459UseDirBackupInKvits.AutoSize = true;
            this.cb1459UseDirBackupInKvits.Location = new System.Drawing.Point(19, 223);
            this.cb1459UseDirBackupInKvits.Name = "cb1459UseDirBackupInKvits";
            this.cb1459UseDirBackupInKvits.Size = new System.Drawing.Size(98, 17);
            this.cb1459UseDirBackupInKvits.TabIndex = 28;
            this.cb1459UseDirBackupInKvits.Text = "Квитанции ЦБ";
            this.cb1459UseDirBackupInKvits.UseVisualStyleBackColor = true;
            // 
            // edt1459DirBackupInDTS
            // 
            this.edt1459DirBackupInDTS.DetectUrls = false;
        }
    }
}
