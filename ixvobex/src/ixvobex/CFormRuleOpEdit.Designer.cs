namespace ixvobex
{
    partial class CFormRuleOpEdit
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.edtTextName = new System.Windows.Forms.TextBox();
            this.edtFormalName = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.btnSetEpvvParams = new System.Windows.Forms.Button();
            this.cbParam06 = new System.Windows.Forms.CheckBox();
            this.cbPar10 = new System.Windows.Forms.CheckBox();
            this.lbPar07 = new System.Windows.Forms.Label();
            this.cmbParam07 = new System.Windows.Forms.ComboBox();
            this.cbPar09 = new System.Windows.Forms.CheckBox();
            this.cbPar08 = new System.Windows.Forms.CheckBox();
            this.cbPar07 = new System.Windows.Forms.CheckBox();
            this.cbParam05 = new System.Windows.Forms.CheckBox();
            this.cbParam04 = new System.Windows.Forms.CheckBox();
            this.cbParam03 = new System.Windows.Forms.CheckBox();
            this.cbParam02 = new System.Windows.Forms.CheckBox();
            this.cbPar06 = new System.Windows.Forms.CheckBox();
            this.cbPar05 = new System.Windows.Forms.CheckBox();
            this.cbPar04 = new System.Windows.Forms.CheckBox();
            this.cbPar03 = new System.Windows.Forms.CheckBox();
            this.cbPar02 = new System.Windows.Forms.CheckBox();
            this.cbPar01 = new System.Windows.Forms.CheckBox();
            this.lbPar06 = new System.Windows.Forms.Label();
            this.lbPar05 = new System.Windows.Forms.Label();
            this.lbPar04 = new System.Windows.Forms.Label();
            this.lbPar03 = new System.Windows.Forms.Label();
            this.lbPar02 = new System.Windows.Forms.Label();
            this.lbPar01 = new System.Windows.Forms.Label();
            this.cmbParam06 = new System.Windows.Forms.ComboBox();
            this.cmbParam05 = new System.Windows.Forms.ComboBox();
            this.cmbParam04 = new System.Windows.Forms.ComboBox();
            this.cmbParam03 = new System.Windows.Forms.ComboBox();
            this.cmbParam02 = new System.Windows.Forms.ComboBox();
            this.cmbParam01 = new System.Windows.Forms.ComboBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.cbRemoveInFiles = new System.Windows.Forms.CheckBox();
            this.cbBlockIfNoArgs = new System.Windows.Forms.CheckBox();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.cbResSecondary = new System.Windows.Forms.CheckBox();
            this.rtResultSecondary = new System.Windows.Forms.RichTextBox();
            this.rtResult = new System.Windows.Forms.RichTextBox();
            this.lbRes = new System.Windows.Forms.Label();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.groupBox4.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnOk
            // 
            this.btnOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnOk.Location = new System.Drawing.Point(233, 660);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(89, 23);
            this.btnOk.TabIndex = 0;
            this.btnOk.Text = "Подтвердить";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnCancel.Location = new System.Drawing.Point(348, 660);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(89, 23);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "Отмена";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.edtTextName);
            this.groupBox1.Controls.Add(this.edtFormalName);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new System.Drawing.Point(12, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(360, 132);
            this.groupBox1.TabIndex = 2;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Текстовая информация";
            // 
            // edtTextName
            // 
            this.edtTextName.Location = new System.Drawing.Point(17, 95);
            this.edtTextName.Name = "edtTextName";
            this.edtTextName.Size = new System.Drawing.Size(337, 20);
            this.edtTextName.TabIndex = 3;
            // 
            // edtFormalName
            // 
            this.edtFormalName.Location = new System.Drawing.Point(17, 44);
            this.edtFormalName.Name = "edtFormalName";
            this.edtFormalName.ReadOnly = true;
            this.edtFormalName.Size = new System.Drawing.Size(275, 20);
            this.edtFormalName.TabIndex = 2;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(14, 79);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(209, 13);
            this.label2.TabIndex = 1;
            this.label2.Text = "Примечание  пользователя (не обязат.)";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(14, 28);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(65, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Процедура:";
            // 
            // groupBox2
            // 
            this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox2.Controls.Add(this.btnSetEpvvParams);
            this.groupBox2.Controls.Add(this.cbParam06);
            this.groupBox2.Controls.Add(this.cbPar10);
            this.groupBox2.Controls.Add(this.lbPar07);
            this.groupBox2.Controls.Add(this.cmbParam07);
            this.groupBox2.Controls.Add(this.cbPar09);
            this.groupBox2.Controls.Add(this.cbPar08);
            this.groupBox2.Controls.Add(this.cbPar07);
            this.groupBox2.Controls.Add(this.cbParam05);
            this.groupBox2.Controls.Add(this.cbParam04);
            this.groupBox2.Controls.Add(this.cbParam03);
            this.groupBox2.Controls.Add(this.cbParam02);
            this.groupBox2.Controls.Add(this.cbPar06);
            this.groupBox2.Controls.Add(this.cbPar05);
            this.groupBox2.Controls.Add(this.cbPar04);
            this.groupBox2.Controls.Add(this.cbPar03);
            this.groupBox2.Controls.Add(this.cbPar02);
            this.groupBox2.Controls.Add(this.cbPar01);
            this.groupBox2.Controls.Add(this.lbPar06);
            this.groupBox2.Controls.Add(this.lbPar05);
            this.groupBox2.Controls.Add(this.lbPar04);
            this.groupBox2.Controls.Add(this.lbPar03);
            this.groupBox2.Controls.Add(this.lbPar02);
            this.groupBox2.Controls.Add(this.lbPar01);
            this.groupBox2.Controls.Add(this.cmbParam06);
            this.groupBox2.Controls.Add(this.cmbParam05);
            this.groupBox2.Controls.Add(this.cmbParam04);
            this.groupBox2.Controls.Add(this.cmbParam03);
            this.groupBox2.Controls.Add(this.cmbParam02);
            this.groupBox2.Controls.Add(this.cmbParam01);
            this.groupBox2.Location = new System.Drawing.Point(12, 150);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(768, 365);
            this.groupBox2.TabIndex = 3;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Входные параметры";
            // 
            // btnSetEpvvParams
            // 
            this.btnSetEpvvParams.Location = new System.Drawing.Point(17, 336);
            this.btnSetEpvvParams.Name = "btnSetEpvvParams";
            this.btnSetEpvvParams.Size = new System.Drawing.Size(105, 23);
            this.btnSetEpvvParams.TabIndex = 29;
            this.btnSetEpvvParams.Text = "Настроить...";
            this.btnSetEpvvParams.UseVisualStyleBackColor = true;
            this.btnSetEpvvParams.Visible = false;
            this.btnSetEpvvParams.Click += new System.EventHandler(this.btnSetEpvvParams_Click);
            // 
            // cbParam06
            // 
            this.cbParam06.AutoSize = true;
            this.cbParam06.Location = new System.Drawing.Point(17, 249);
            this.cbParam06.Name = "cbParam06";
            this.cbParam06.Size = new System.Drawing.Size(15, 14);
            this.cbParam06.TabIndex = 28;
            this.cbParam06.UseVisualStyleBackColor = true;
            this.cbParam06.Visible = false;
            this.cbParam06.CheckedChanged += new System.EventHandler(this.cbParam06_CheckedChanged);
            // 
            // cbPar10
            // 
            this.cbPar10.AutoSize = true;
            this.cbPar10.Location = new System.Drawing.Point(345, 294);
            this.cbPar10.Name = "cbPar10";
            this.cbPar10.Size = new System.Drawing.Size(80, 17);
            this.cbPar10.TabIndex = 27;
            this.cbPar10.Text = "checkBox1";
            this.cbPar10.UseVisualStyleBackColor = true;
            // 
            // lbPar07
            // 
            this.lbPar07.AutoSize = true;
            this.lbPar07.Location = new System.Drawing.Point(14, 297);
            this.lbPar07.Name = "lbPar07";
            this.lbPar07.Size = new System.Drawing.Size(35, 13);
            this.lbPar07.TabIndex = 26;
            this.lbPar07.Text = "label4";
            // 
            // cmbParam07
            // 
            this.cmbParam07.FormattingEnabled = true;
            this.cmbParam07.Location = new System.Drawing.Point(17, 313);
            this.cmbParam07.Name = "cmbParam07";
            this.cmbParam07.Size = new System.Drawing.Size(634, 21);
            this.cmbParam07.TabIndex = 25;
            this.cmbParam07.SelectedIndexChanged += new System.EventHandler(this.cmbParam07_SelectedIndexChanged);
            // 
            // cbPar09
            // 
            this.cbPar09.AutoSize = true;
            this.cbPar09.Location = new System.Drawing.Point(104, 294);
            this.cbPar09.Name = "cbPar09";
            this.cbPar09.Size = new System.Drawing.Size(80, 17);
            this.cbPar09.TabIndex = 24;
            this.cbPar09.Text = "checkBox1";
            this.cbPar09.UseVisualStyleBackColor = true;
            // 
            // cbPar08
            // 
            this.cbPar08.AutoSize = true;
            this.cbPar08.Location = new System.Drawing.Point(345, 248);
            this.cbPar08.Name = "cbPar08";
            this.cbPar08.Size = new System.Drawing.Size(80, 17);
            this.cbPar08.TabIndex = 23;
            this.cbPar08.Text = "checkBox1";
            this.cbPar08.UseVisualStyleBackColor = true;
            // 
            // cbPar07
            // 
            this.cbPar07.AutoSize = true;
            this.cbPar07.Location = new System.Drawing.Point(104, 248);
            this.cbPar07.Name = "cbPar07";
            this.cbPar07.Size = new System.Drawing.Size(80, 17);
            this.cbPar07.TabIndex = 22;
            this.cbPar07.Text = "checkBox1";
            this.cbPar07.UseVisualStyleBackColor = true;
            // 
            // cbParam05
            // 
            this.cbParam05.AutoSize = true;
            this.cbParam05.Location = new System.Drawing.Point(17, 205);
            this.cbParam05.Name = "cbParam05";
            this.cbParam05.Size = new System.Drawing.Size(15, 14);
            this.cbParam05.TabIndex = 21;
            this.cbParam05.UseVisualStyleBackColor = true;
            this.cbParam05.Visible = false;
            this.cbParam05.CheckedChanged += new System.EventHandler(this.cbParam05_CheckedChanged);
            this.cbParam05.CheckStateChanged += new System.EventHandler(this.cbParam05_CheckStateChanged);
            // 
            // cbParam04
            // 
            this.cbParam04.AutoSize = true;
            this.cbParam04.Location = new System.Drawing.Point(17, 160);
            this.cbParam04.Name = "cbParam04";
            this.cbParam04.Size = new System.Drawing.Size(15, 14);
            this.cbParam04.TabIndex = 20;
            this.cbParam04.UseVisualStyleBackColor = true;
            this.cbParam04.Visible = false;
            this.cbParam04.CheckedChanged += new System.EventHandler(this.cbParam04_CheckedChanged);
            this.cbParam04.CheckStateChanged += new System.EventHandler(this.cbParam04_CheckStateChanged);
            // 
            // cbParam03
            // 
            this.cbParam03.AutoSize = true;
            this.cbParam03.Location = new System.Drawing.Point(17, 113);
            this.cbParam03.Name = "cbParam03";
            this.cbParam03.Size = new System.Drawing.Size(15, 14);
            this.cbParam03.TabIndex = 19;
            this.cbParam03.UseVisualStyleBackColor = true;
            this.cbParam03.Visible = false;
            this.cbParam03.CheckedChanged += new System.EventHandler(this.cbParam03_CheckedChanged);
            this.cbParam03.CheckStateChanged += new System.EventHandler(this.cbParam03_CheckStateChanged);
            // 
            // cbParam02
            // 
            this.cbParam02.AutoSize = true;
            this.cbParam02.Location = new System.Drawing.Point(17, 68);
            this.cbParam02.Name = "cbParam02";
            this.cbParam02.Size = new System.Drawing.Size(15, 14);
            this.cbParam02.TabIndex = 18;
            this.cbParam02.UseVisualStyleBackColor = true;
            this.cbParam02.Visible = false;
            this.cbParam02.CheckedChanged += new System.EventHandler(this.cbParam02_CheckedChanged);
            this.cbParam02.CheckStateChanged += new System.EventHandler(this.cbParam02_CheckStateChanged);
            // 
            // cbPar06
            // 
            this.cbPar06.AutoSize = true;
            this.cbPar06.Location = new System.Drawing.Point(345, 202);
            this.cbPar06.Name = "cbPar06";
            this.cbPar06.Size = new System.Drawing.Size(80, 17);
            this.cbPar06.TabIndex = 17;
            this.cbPar06.Text = "checkBox1";
            this.cbPar06.UseVisualStyleBackColor = true;
            // 
            // cbPar05
            // 
            this.cbPar05.AutoSize = true;
            this.cbPar05.Location = new System.Drawing.Point(104, 202);
            this.cbPar05.Name = "cbPar05";
            this.cbPar05.Size = new System.Drawing.Size(80, 17);
            this.cbPar05.TabIndex = 16;
            this.cbPar05.Text = "checkBox1";
            this.cbPar05.UseVisualStyleBackColor = true;
            // 
            // cbPar04
            // 
            this.cbPar04.AutoSize = true;
            this.cbPar04.Location = new System.Drawing.Point(345, 157);
            this.cbPar04.Name = "cbPar04";
            this.cbPar04.Size = new System.Drawing.Size(80, 17);
            this.cbPar04.TabIndex = 15;
            this.cbPar04.Text = "checkBox1";
            this.cbPar04.UseVisualStyleBackColor = true;
            // 
            // cbPar03
            // 
            this.cbPar03.AutoSize = true;
            this.cbPar03.Location = new System.Drawing.Point(104, 157);
            this.cbPar03.Name = "cbPar03";
            this.cbPar03.Size = new System.Drawing.Size(80, 17);
            this.cbPar03.TabIndex = 14;
            this.cbPar03.Text = "checkBox1";
            this.cbPar03.UseVisualStyleBackColor = true;
            // 
            // cbPar02
            // 
            this.cbPar02.AutoSize = true;
            this.cbPar02.Location = new System.Drawing.Point(345, 112);
            this.cbPar02.Name = "cbPar02";
            this.cbPar02.Size = new System.Drawing.Size(80, 17);
            this.cbPar02.TabIndex = 13;
            this.cbPar02.Text = "checkBox1";
            this.cbPar02.UseVisualStyleBackColor = true;
            // 
            // cbPar01
            // 
            this.cbPar01.AutoSize = true;
            this.cbPar01.Location = new System.Drawing.Point(104, 111);
            this.cbPar01.Name = "cbPar01";
            this.cbPar01.Size = new System.Drawing.Size(80, 17);
            this.cbPar01.TabIndex = 12;
            this.cbPar01.Text = "checkBox1";
            this.cbPar01.UseVisualStyleBackColor = true;
            // 
            // lbPar06
            // 
            this.lbPar06.AutoSize = true;
            this.lbPar06.Location = new System.Drawing.Point(34, 252);
            this.lbPar06.Name = "lbPar06";
            this.lbPar06.Size = new System.Drawing.Size(35, 13);
            this.lbPar06.TabIndex = 11;
            this.lbPar06.Text = "label4";
            // 
            // lbPar05
            // 
            this.lbPar05.AutoSize = true;
            this.lbPar05.Location = new System.Drawing.Point(34, 206);
            this.lbPar05.Name = "lbPar05";
            this.lbPar05.Size = new System.Drawing.Size(35, 13);
            this.lbPar05.TabIndex = 10;
            this.lbPar05.Text = "label4";
            // 
            // lbPar04
            // 
            this.lbPar04.AutoSize = true;
            this.lbPar04.Location = new System.Drawing.Point(34, 161);
            this.lbPar04.Name = "lbPar04";
            this.lbPar04.Size = new System.Drawing.Size(35, 13);
            this.lbPar04.TabIndex = 9;
            this.lbPar04.Text = "label4";
            // 
            // lbPar03
            // 
            this.lbPar03.AutoSize = true;
            this.lbPar03.Location = new System.Drawing.Point(34, 113);
            this.lbPar03.Name = "lbPar03";
            this.lbPar03.Size = new System.Drawing.Size(35, 13);
            this.lbPar03.TabIndex = 8;
            this.lbPar03.Text = "label4";
            // 
            // lbPar02
            // 
            this.lbPar02.AutoSize = true;
            this.lbPar02.Location = new System.Drawing.Point(34, 68);
            this.lbPar02.Name = "lbPar02";
            this.lbPar02.Size = new System.Drawing.Size(35, 13);
            this.lbPar02.TabIndex = 7;
            this.lbPar02.Text = "label4";
            // 
            // lbPar01
            // 
            this.lbPar01.AutoSize = true;
            this.lbPar01.Location = new System.Drawing.Point(34, 21);
            this.lbPar01.Name = "lbPar01";
            this.lbPar01.Size = new System.Drawing.Size(35, 13);
            this.lbPar01.TabIndex = 6;
            this.lbPar01.Text = "label4";
            // 
            // cmbParam06
            // 
            this.cmbParam06.FormattingEnabled = true;
            this.cmbParam06.Location = new System.Drawing.Point(17, 267);
            this.cmbParam06.Name = "cmbParam06";
            this.cmbParam06.Size = new System.Drawing.Size(634, 21);
            this.cmbParam06.TabIndex = 5;
            this.cmbParam06.SelectedIndexChanged += new System.EventHandler(this.cmbParam06_SelectedIndexChanged);
            // 
            // cmbParam05
            // 
            this.cmbParam05.FormattingEnabled = true;
            this.cmbParam05.Location = new System.Drawing.Point(17, 222);
            this.cmbParam05.Name = "cmbParam05";
            this.cmbParam05.Size = new System.Drawing.Size(634, 21);
            this.cmbParam05.TabIndex = 4;
            this.cmbParam05.SelectedIndexChanged += new System.EventHandler(this.cmbParam05_SelectedIndexChanged);
            // 
            // cmbParam04
            // 
            this.cmbParam04.FormattingEnabled = true;
            this.cmbParam04.Location = new System.Drawing.Point(17, 177);
            this.cmbParam04.Name = "cmbParam04";
            this.cmbParam04.Size = new System.Drawing.Size(634, 21);
            this.cmbParam04.TabIndex = 3;
            this.cmbParam04.SelectedIndexChanged += new System.EventHandler(this.cmbParam04_SelectedIndexChanged);
            // 
            // cmbParam03
            // 
            this.cmbParam03.FormattingEnabled = true;
            this.cmbParam03.Location = new System.Drawing.Point(17, 129);
            this.cmbParam03.Name = "cmbParam03";
            this.cmbParam03.Size = new System.Drawing.Size(634, 21);
            this.cmbParam03.TabIndex = 2;
            this.cmbParam03.SelectedIndexChanged += new System.EventHandler(this.cmbParam03_SelectedIndexChanged);
            // 
            // cmbParam02
            // 
            this.cmbParam02.FormattingEnabled = true;
            this.cmbParam02.Location = new System.Drawing.Point(17, 84);
            this.cmbParam02.Name = "cmbParam02";
            this.cmbParam02.Size = new System.Drawing.Size(634, 21);
            this.cmbParam02.TabIndex = 1;
            this.cmbParam02.SelectedIndexChanged += new System.EventHandler(this.cmbParam02_SelectedIndexChanged);
            // 
            // cmbParam01
            // 
            this.cmbParam01.FormattingEnabled = true;
            this.cmbParam01.Location = new System.Drawing.Point(17, 37);
            this.cmbParam01.Name = "cmbParam01";
            this.cmbParam01.Size = new System.Drawing.Size(634, 21);
            this.cmbParam01.TabIndex = 0;
            this.cmbParam01.SelectedIndexChanged += new System.EventHandler(this.cmbParam01_SelectedIndexChanged);
            // 
            // groupBox3
            // 
            this.groupBox3.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox3.Controls.Add(this.cbRemoveInFiles);
            this.groupBox3.Controls.Add(this.cbBlockIfNoArgs);
            this.groupBox3.Location = new System.Drawing.Point(378, 12);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(402, 132);
            this.groupBox3.TabIndex = 4;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Дополнительные параметры";
            // 
            // cbRemoveInFiles
            // 
            this.cbRemoveInFiles.AutoSize = true;
            this.cbRemoveInFiles.Location = new System.Drawing.Point(55, 51);
            this.cbRemoveInFiles.Name = "cbRemoveInFiles";
            this.cbRemoveInFiles.Size = new System.Drawing.Size(152, 17);
            this.cbRemoveInFiles.TabIndex = 1;
            this.cbRemoveInFiles.Text = "Удалять входные файлы";
            this.cbRemoveInFiles.UseVisualStyleBackColor = true;
            // 
            // cbBlockIfNoArgs
            // 
            this.cbBlockIfNoArgs.AutoSize = true;
            this.cbBlockIfNoArgs.Location = new System.Drawing.Point(55, 28);
            this.cbBlockIfNoArgs.Name = "cbBlockIfNoArgs";
            this.cbBlockIfNoArgs.Size = new System.Drawing.Size(323, 17);
            this.cbBlockIfNoArgs.TabIndex = 0;
            this.cbBlockIfNoArgs.Text = "Блокировать выполнение при отсутствии входных файлов";
            this.cbBlockIfNoArgs.UseVisualStyleBackColor = true;
            // 
            // groupBox4
            // 
            this.groupBox4.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox4.Controls.Add(this.cbResSecondary);
            this.groupBox4.Controls.Add(this.rtResultSecondary);
            this.groupBox4.Controls.Add(this.rtResult);
            this.groupBox4.Controls.Add(this.lbRes);
            this.groupBox4.Location = new System.Drawing.Point(12, 514);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new System.Drawing.Size(768, 132);
            this.groupBox4.TabIndex = 5;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "Выходной параметр (Результат)";
            // 
            // cbResSecondary
            // 
            this.cbResSecondary.AutoSize = true;
            this.cbResSecondary.Location = new System.Drawing.Point(14, 84);
            this.cbResSecondary.Name = "cbResSecondary";
            this.cbResSecondary.Size = new System.Drawing.Size(80, 17);
            this.cbResSecondary.TabIndex = 5;
            this.cbResSecondary.Text = "checkBox1";
            this.cbResSecondary.UseVisualStyleBackColor = true;
            this.cbResSecondary.CheckedChanged += new System.EventHandler(this.cbResSecondary_CheckedChanged);
            // 
            // rtResultSecondary
            // 
            this.rtResultSecondary.DetectUrls = false;
            this.rtResultSecondary.Location = new System.Drawing.Point(14, 101);
            this.rtResultSecondary.Multiline = false;
            this.rtResultSecondary.Name = "rtResultSecondary";
            this.rtResultSecondary.Size = new System.Drawing.Size(634, 25);
            this.rtResultSecondary.TabIndex = 4;
            this.rtResultSecondary.Text = "";
            this.rtResultSecondary.WordWrap = false;
            // 
            // rtResult
            // 
            this.rtResult.DetectUrls = false;
            this.rtResult.Location = new System.Drawing.Point(14, 45);
            this.rtResult.Multiline = false;
            this.rtResult.Name = "rtResult";
            this.rtResult.Size = new System.Drawing.Size(634, 25);
            this.rtResult.TabIndex = 2;
            this.rtResult.Text = "";
            this.rtResult.WordWrap = false;
            // 
            // lbRes
            // 
            this.lbRes.AutoSize = true;
            this.lbRes.Location = new System.Drawing.Point(14, 29);
            this.lbRes.Name = "lbRes";
            this.lbRes.Size = new System.Drawing.Size(35, 13);
            this.lbRes.TabIndex = 0;
            this.lbRes.Text = "label3";
            // 
            // CFormRuleOpEdit
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(792, 697);
            this.Controls.Add(this.groupBox4);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "CFormRuleOpEdit";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "CFormRuleOpEdit";
            this.Load += new System.EventHandler(this.CFormRuleOpEdit_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.groupBox4.ResumeLayout(false);
            this.groupBox4.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.GroupBox groupBox4;
        private System.Windows.Forms.TextBox edtTextName;
        private System.Windows.Forms.TextBox edtFormalName;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox cmbParam03;
        private System.Windows.Forms.ComboBox cmbParam02;
        private System.Windows.Forms.ComboBox cmbParam01;
        private System.Windows.Forms.Label lbRes;
        private System.Windows.Forms.ComboBox cmbParam06;
        private System.Windows.Forms.ComboBox cmbParam05;
        private System.Windows.Forms.ComboBox cmbParam04;
        private System.Windows.Forms.CheckBox cbRemoveInFiles;
        private System.Windows.Forms.CheckBox cbBlockIfNoArgs;
        private System.Windows.Forms.Label lbPar06;
        private System.Windows.Forms.Label lbPar05;
        private System.Windows.Forms.Label lbPar04;
        private System.Windows.Forms.Label lbPar03;
        private System.Windows.Forms.Label lbPar02;
        private System.Windows.Forms.Label lbPar01;
        private System.Windows.Forms.CheckBox cbPar05;
        private System.Windows.Forms.CheckBox cbPar04;
        private System.Windows.Forms.CheckBox cbPar03;
        private System.Windows.Forms.CheckBox cbPar02;
        private System.Windows.Forms.CheckBox cbPar01;
        private System.Windows.Forms.CheckBox cbPar06;
        private System.Windows.Forms.CheckBox cbParam04;
        private System.Windows.Forms.CheckBox cbParam03;
        private System.Windows.Forms.CheckBox cbParam02;
        private System.Windows.Forms.CheckBox cbParam05;
        private System.Windows.Forms.RichTextBox rtResult;
        private System.Windows.Forms.RichTextBox rtResultSecondary;
        private System.Windows.Forms.CheckBox cbResSecondary;
        private System.Windows.Forms.CheckBox cbPar07;
        private System.Windows.Forms.CheckBox cbPar08;
        private System.Windows.Forms.CheckBox cbPar09;
        private System.Windows.Forms.Label lbPar07;
        private System.Windows.Forms.ComboBox cmbParam07;
        private System.Windows.Forms.CheckBox cbPar10;
        private System.Windows.Forms.CheckBox cbParam06;
        private System.Windows.Forms.Button btnSetEpvvParams;
    }
}
