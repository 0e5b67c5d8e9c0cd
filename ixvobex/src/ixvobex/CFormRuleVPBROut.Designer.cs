namespace ixvobex
{
    partial class CFormRuleVPBROut
    {
        /// <summary>
        /// Variable nécessaire au concepteur.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Nettoyage des ressources utilisées.
        /// </summary>
        /// <param name="disposing">true si les ressources managées doivent être supprimées ; sinon, false.</param>
        protected override void Dispose( bool disposing )
        {
            if ( disposing && ( components != null ) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Code généré par le Concepteur Windows Form

        /// <summary>
        /// Méthode requise pour la prise en charge du concepteur -
        /// ne modifiez pas le contenu de cette méthode avec l'éditeur de code.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof( CFormRuleVPBROut ) );
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.cbStep1Zip = new System.Windows.Forms.CheckBox();
            this.gbStep1Zip = new System.Windows.Forms.GroupBox();
            this.label5 = new System.Windows.Forms.Label();
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.btnShowTip1 = new System.Windows.Forms.Button();
            this.edtOutZip1Name = new System.Windows.Forms.RichTextBox();
            this.cbStep2Sig = new System.Windows.Forms.CheckBox();
            this.gbStep2Sig = new System.Windows.Forms.GroupBox();
            this.label11 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.cmbUkep3 = new System.Windows.Forms.ComboBox();
            this.cmbUkep2 = new System.Windows.Forms.ComboBox();
            this.cmbUkep1 = new System.Windows.Forms.ComboBox();
            this.label6 = new System.Windows.Forms.Label();
            this.richTextBox2 = new System.Windows.Forms.RichTextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.btnShowTip2 = new System.Windows.Forms.Button();
            this.edtOutUkepName = new System.Windows.Forms.RichTextBox();
            this.cbStep3Zip = new System.Windows.Forms.CheckBox();
            this.gbStep3Zip = new System.Windows.Forms.GroupBox();
            this.label7 = new System.Windows.Forms.Label();
            this.richTextBox3 = new System.Windows.Forms.RichTextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.btnShowTip3 = new System.Windows.Forms.Button();
            this.edtOutZip3Name = new System.Windows.Forms.RichTextBox();
            this.cbStep4Enc = new System.Windows.Forms.CheckBox();
            this.gbStep4Enc = new System.Windows.Forms.GroupBox();
            this.label14 = new System.Windows.Forms.Label();
            this.label13 = new System.Windows.Forms.Label();
            this.label12 = new System.Windows.Forms.Label();
            this.cmbEncAlg = new System.Windows.Forms.ComboBox();
            this.cmbEncReceiver = new System.Windows.Forms.ComboBox();
            this.cmbEncSender = new System.Windows.Forms.ComboBox();
            this.label8 = new System.Windows.Forms.Label();
            this.richTextBox4 = new System.Windows.Forms.RichTextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.btnShowTip4 = new System.Windows.Forms.Button();
            this.edtOutEncName = new System.Windows.Forms.RichTextBox();
            this.panel1 = new System.Windows.Forms.Panel();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOk = new System.Windows.Forms.Button();
            this.flowLayoutPanel1.SuspendLayout();
            this.gbStep1Zip.SuspendLayout();
            this.gbStep2Sig.SuspendLayout();
            this.gbStep3Zip.SuspendLayout();
            this.gbStep4Enc.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.AutoSize = true;
            this.flowLayoutPanel1.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flowLayoutPanel1.Controls.Add( this.cbStep1Zip );
            this.flowLayoutPanel1.Controls.Add( this.gbStep1Zip );
            this.flowLayoutPanel1.Controls.Add( this.cbStep2Sig );
            this.flowLayoutPanel1.Controls.Add( this.gbStep2Sig );
            this.flowLayoutPanel1.Controls.Add( this.cbStep3Zip );
            this.flowLayoutPanel1.Controls.Add( this.gbStep3Zip );
            this.flowLayoutPanel1.Controls.Add( this.cbStep4Enc );
            this.flowLayoutPanel1.Controls.Add( this.gbStep4Enc );
            this.flowLayoutPanel1.Controls.Add( this.panel1 );
            this.flowLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowLayoutPanel1.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.flowLayoutPanel1.Location = new System.Drawing.Point( 0, 0 );
            this.flowLayoutPanel1.MinimumSize = new System.Drawing.Size( 200, 100 );
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new System.Drawing.Size( 623, 635 );
            this.flowLayoutPanel1.TabIndex = 0;
            // 
            // cbStep1Zip
            // 
            this.cbStep1Zip.AutoSize = true;
            this.cbStep1Zip.Dock = System.Windows.Forms.DockStyle.Left;
            this.cbStep1Zip.Font = new System.Drawing.Font( "Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( ( byte )( 204 ) ) );
            this.cbStep1Zip.Location = new System.Drawing.Point( 3, 0 );
            this.cbStep1Zip.Margin = new System.Windows.Forms.Padding( 3, 0, 3, 0 );
            this.cbStep1Zip.Name = "cbStep1Zip";
            this.cbStep1Zip.Padding = new System.Windows.Forms.Padding( 10, 0, 0, 0 );
            this.cbStep1Zip.Size = new System.Drawing.Size( 223, 17 );
            this.cbStep1Zip.TabIndex = 0;
            this.cbStep1Zip.Text = "Внутренний Zip-архив с файлами ЭС:";
            this.cbStep1Zip.UseVisualStyleBackColor = true;
            this.cbStep1Zip.CheckedChanged += new System.EventHandler( this.cbStep1Zip_CheckedChanged );
            // 
            // gbStep1Zip
            // 
            this.gbStep1Zip.Controls.Add( this.label5 );
            this.gbStep1Zip.Controls.Add( this.richTextBox1 );
            this.gbStep1Zip.Controls.Add( this.label1 );
            this.gbStep1Zip.Controls.Add( this.btnShowTip1 );
            this.gbStep1Zip.Controls.Add( this.edtOutZip1Name );
            this.gbStep1Zip.Dock = System.Windows.Forms.DockStyle.Left;
            this.gbStep1Zip.Location = new System.Drawing.Point( 3, 17 );
            this.gbStep1Zip.Margin = new System.Windows.Forms.Padding( 3, 0, 3, 0 );
            this.gbStep1Zip.Name = "gbStep1Zip";
            this.gbStep1Zip.Padding = new System.Windows.Forms.Padding( 3, 0, 3, 0 );
            this.gbStep1Zip.Size = new System.Drawing.Size( 608, 92 );
            this.gbStep1Zip.TabIndex = 1;
            this.gbStep1Zip.TabStop = false;
            this.gbStep1Zip.Enter += new System.EventHandler( this.gbStep1Zip_Enter );
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point( 9, 7 );
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size( 34, 13 );
            this.label5.TabIndex = 56;
            this.label5.Text = "Вход:";
            // 
            // richTextBox1
            // 
            this.richTextBox1.Location = new System.Drawing.Point( 9, 26 );
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.ReadOnly = true;
            this.richTextBox1.Size = new System.Drawing.Size( 521, 22 );
            this.richTextBox1.TabIndex = 55;
            this.richTextBox1.Text = "Исходные файлы/файлы пред. шага";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point( 9, 49 );
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size( 173, 13 );
            this.label1.TabIndex = 54;
            this.label1.Text = "Маска имени файла результата:";
            // 
            // btnShowTip1
            // 
            this.btnShowTip1.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnShowTip1.Image = ( ( System.Drawing.Image )( resources.GetObject( "btnShowTip1.Image" ) ) );
            this.btnShowTip1.Location = new System.Drawing.Point( 563, 63 );
            this.btnShowTip1.Name = "btnShowTip1";
            this.btnShowTip1.Size = new System.Drawing.Size( 26, 26 );
            this.btnShowTip1.TabIndex = 53;
            this.btnShowTip1.UseVisualStyleBackColor = true;
            this.btnShowTip1.Click += new System.EventHandler( this.btnShowTip1_Click );
            // 
            // edtOutZip1Name
            // 
            this.edtOutZip1Name.Location = new System.Drawing.Point( 9, 67 );
            this.edtOutZip1Name.Name = "edtOutZip1Name";
            this.edtOutZip1Name.Size = new System.Drawing.Size( 548, 22 );
            this.edtOutZip1Name.TabIndex = 0;
            this.edtOutZip1Name.Text = "";
            // 
            // cbStep2Sig
            // 
            this.cbStep2Sig.AutoSize = true;
            this.cbStep2Sig.Dock = System.Windows.Forms.DockStyle.Left;
            this.cbStep2Sig.Font = new System.Drawing.Font( "Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( ( byte )( 204 ) ) );
            this.cbStep2Sig.Location = new System.Drawing.Point( 3, 109 );
            this.cbStep2Sig.Margin = new System.Windows.Forms.Padding( 3, 0, 3, 0 );
            this.cbStep2Sig.Name = "cbStep2Sig";
            this.cbStep2Sig.Padding = new System.Windows.Forms.Padding( 10, 0, 0, 0 );
            this.cbStep2Sig.Size = new System.Drawing.Size( 187, 17 );
            this.cbStep2Sig.TabIndex = 2;
            this.cbStep2Sig.Text = "Добавление УКЭП к файлам:";
            this.cbStep2Sig.UseVisualStyleBackColor = true;
            this.cbStep2Sig.CheckedChanged += new System.EventHandler( this.cbStep2Sig_CheckedChanged );
            // 
            // gbStep2Sig
            // 
            this.gbStep2Sig.Controls.Add( this.label11 );
            this.gbStep2Sig.Controls.Add( this.label10 );
            this.gbStep2Sig.Controls.Add( this.label9 );
            this.gbStep2Sig.Controls.Add( this.cmbUkep3 );
            this.gbStep2Sig.Controls.Add( this.cmbUkep2 );
            this.gbStep2Sig.Controls.Add( this.cmbUkep1 );
            this.gbStep2Sig.Controls.Add( this.label6 );
            this.gbStep2Sig.Controls.Add( this.richTextBox2 );
            this.gbStep2Sig.Controls.Add( this.label2 );
            this.gbStep2Sig.Controls.Add( this.btnShowTip2 );
            this.gbStep2Sig.Controls.Add( this.edtOutUkepName );
            this.gbStep2Sig.Dock = System.Windows.Forms.DockStyle.Left;
            this.gbStep2Sig.Location = new System.Drawing.Point( 3, 126 );
            this.gbStep2Sig.Margin = new System.Windows.Forms.Padding( 3, 0, 3, 0 );
            this.gbStep2Sig.Name = "gbStep2Sig";
            this.gbStep2Sig.Padding = new System.Windows.Forms.Padding( 3, 0, 3, 0 );
            this.gbStep2Sig.Size = new System.Drawing.Size( 608, 177 );
            this.gbStep2Sig.TabIndex = 3;
            this.gbStep2Sig.TabStop = false;
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point( 9, 108 );
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size( 71, 13 );
            this.label11.TabIndex = 64;
            this.label11.Text = "Подписант 3";
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point( 9, 81 );
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size( 71, 13 );
            this.label10.TabIndex = 63;
            this.label10.Text = "Подписант 2";
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point( 9, 54 );
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size( 71, 13 );
            this.label9.TabIndex = 62;
            this.label9.Text = "Подписант 1";
            // 
            // cmbUkep3
            // 
            this.cmbUkep3.FormattingEnabled = true;
            this.cmbUkep3.Location = new System.Drawing.Point( 86, 108 );
            this.cmbUkep3.Name = "cmbUkep3";
            this.cmbUkep3.Size = new System.Drawing.Size( 503, 21 );
            this.cmbUkep3.TabIndex = 61;
            // 
            // cmbUkep2
            // 
            this.cmbUkep2.FormattingEnabled = true;
            this.cmbUkep2.Location = new System.Drawing.Point( 86, 81 );
            this.cmbUkep2.Name = "cmbUkep2";
            this.cmbUkep2.Size = new System.Drawing.Size( 503, 21 );
            this.cmbUkep2.TabIndex = 60;
            // 
            // cmbUkep1
            // 
            this.cmbUkep1.FormattingEnabled = true;
            this.cmbUkep1.Location = new System.Drawing.Point( 86, 54 );
            this.cmbUkep1.Name = "cmbUkep1";
            this.cmbUkep1.Size = new System.Drawing.Size( 503, 21 );
            this.cmbUkep1.TabIndex = 59;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point( 9, 7 );
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size( 34, 13 );
            this.label6.TabIndex = 58;
            this.label6.Text = "Вход:";
            // 
            // richTextBox2
            // 
            this.richTextBox2.Location = new System.Drawing.Point( 9, 26 );
            this.richTextBox2.Name = "richTextBox2";
            this.richTextBox2.ReadOnly = true;
            this.richTextBox2.Size = new System.Drawing.Size( 521, 22 );
            this.richTextBox2.TabIndex = 57;
            this.richTextBox2.Text = "Исходные файлы/файлы пред. шага";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point( 9, 129 );
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size( 173, 13 );
            this.label2.TabIndex = 56;
            this.label2.Text = "Маска имени файла результата:";
            // 
            // btnShowTip2
            // 
            this.btnShowTip2.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnShowTip2.Image = ( ( System.Drawing.Image )( resources.GetObject( "btnShowTip2.Image" ) ) );
            this.btnShowTip2.Location = new System.Drawing.Point( 563, 145 );
            this.btnShowTip2.Name = "btnShowTip2";
            this.btnShowTip2.Size = new System.Drawing.Size( 26, 26 );
            this.btnShowTip2.TabIndex = 55;
            this.btnShowTip2.UseVisualStyleBackColor = true;
            this.btnShowTip2.Click += new System.EventHandler( this.btnShowTip2_Click );
            // 
            // edtOutUkepName
            // 
            this.edtOutUkepName.Location = new System.Drawing.Point( 9, 149 );
            this.edtOutUkepName.Name = "edtOutUkepName";
            this.edtOutUkepName.Size = new System.Drawing.Size( 548, 22 );
            this.edtOutUkepName.TabIndex = 54;
            this.edtOutUkepName.Text = "";
            // 
            // cbStep3Zip
            // 
            this.cbStep3Zip.AutoSize = true;
            this.cbStep3Zip.Dock = System.Windows.Forms.DockStyle.Left;
            this.cbStep3Zip.Font = new System.Drawing.Font( "Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( ( byte )( 204 ) ) );
            this.cbStep3Zip.Location = new System.Drawing.Point( 3, 303 );
            this.cbStep3Zip.Margin = new System.Windows.Forms.Padding( 3, 0, 3, 0 );
            this.cbStep3Zip.Name = "cbStep3Zip";
            this.cbStep3Zip.Padding = new System.Windows.Forms.Padding( 10, 0, 0, 0 );
            this.cbStep3Zip.Size = new System.Drawing.Size( 146, 17 );
            this.cbStep3Zip.TabIndex = 4;
            this.cbStep3Zip.Text = "Zip-архив сообщения:";
            this.cbStep3Zip.UseVisualStyleBackColor = true;
            this.cbStep3Zip.CheckedChanged += new System.EventHandler( this.cbStep3Zip_CheckedChanged );
            // 
            // gbStep3Zip
            // 
            this.gbStep3Zip.Controls.Add( this.label7 );
            this.gbStep3Zip.Controls.Add( this.richTextBox3 );
            this.gbStep3Zip.Controls.Add( this.label3 );
            this.gbStep3Zip.Controls.Add( this.btnShowTip3 );
            this.gbStep3Zip.Controls.Add( this.edtOutZip3Name );
            this.gbStep3Zip.Dock = System.Windows.Forms.DockStyle.Left;
            this.gbStep3Zip.Location = new System.Drawing.Point( 3, 320 );
            this.gbStep3Zip.Margin = new System.Windows.Forms.Padding( 3, 0, 3, 0 );
            this.gbStep3Zip.Name = "gbStep3Zip";
            this.gbStep3Zip.Padding = new System.Windows.Forms.Padding( 3, 0, 3, 0 );
            this.gbStep3Zip.Size = new System.Drawing.Size( 608, 92 );
            this.gbStep3Zip.TabIndex = 5;
            this.gbStep3Zip.TabStop = false;
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point( 9, 7 );
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size( 34, 13 );
            this.label7.TabIndex = 60;
            this.label7.Text = "Вход:";
            // 
            // richTextBox3
            // 
            this.richTextBox3.Location = new System.Drawing.Point( 9, 26 );
            this.richTextBox3.Name = "richTextBox3";
            this.richTextBox3.ReadOnly = true;
            this.richTextBox3.Size = new System.Drawing.Size( 521, 22 );
            this.richTextBox3.TabIndex = 59;
            this.richTextBox3.Text = "Исходные файлы/файлы пред. шага";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point( 9, 49 );
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size( 173, 13 );
            this.label3.TabIndex = 58;
            this.label3.Text = "Маска имени файла результата:";
            // 
            // btnShowTip3
            // 
            this.btnShowTip3.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnShowTip3.Image = ( ( System.Drawing.Image )( resources.GetObject( "btnShowTip3.Image" ) ) );
            this.btnShowTip3.Location = new System.Drawing.Point( 563, 63 );
            this.btnShowTip3.Name = "btnShowTip3";
            this.btnShowTip3.Size = new System.Drawing.Size( 26, 26 );
            this.btnShowTip3.TabIndex = 57;
            this.btnShowTip3.UseVisualStyleBackColor = true;
            this.btnShowTip3.Click += new System.EventHandler( this.btnShowTip3_Click );
            // 
            // edtOutZip3Name
            // 
            this.edtOutZip3Name.Location = new System.Drawing.Point( 9, 67 );
            this.edtOutZip3Name.Name = "edtOutZip3Name";
            this.edtOutZip3Name.Size = new System.Drawing.Size( 548, 22 );
            this.edtOutZip3Name.TabIndex = 56;
            this.edtOutZip3Name.Text = "";
            // 
            // cbStep4Enc
            // 
            this.cbStep4Enc.AutoSize = true;
            this.cbStep4Enc.Dock = System.Windows.Forms.DockStyle.Left;
            this.cbStep4Enc.Font = new System.Drawing.Font( "Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( ( byte )( 204 ) ) );
            this.cbStep4Enc.Location = new System.Drawing.Point( 3, 412 );
            this.cbStep4Enc.Margin = new System.Windows.Forms.Padding( 3, 0, 3, 0 );
            this.cbStep4Enc.Name = "cbStep4Enc";
            this.cbStep4Enc.Padding = new System.Windows.Forms.Padding( 10, 0, 0, 0 );
            this.cbStep4Enc.Size = new System.Drawing.Size( 104, 17 );
            this.cbStep4Enc.TabIndex = 6;
            this.cbStep4Enc.Text = "Шифрование:";
            this.cbStep4Enc.UseVisualStyleBackColor = true;
            this.cbStep4Enc.CheckedChanged += new System.EventHandler( this.cbStep4Enc_CheckedChanged );
            // 
            // gbStep4Enc
            // 
            this.gbStep4Enc.Controls.Add( this.label14 );
            this.gbStep4Enc.Controls.Add( this.label13 );
            this.gbStep4Enc.Controls.Add( this.label12 );
            this.gbStep4Enc.Controls.Add( this.cmbEncAlg );
            this.gbStep4Enc.Controls.Add( this.cmbEncReceiver );
            this.gbStep4Enc.Controls.Add( this.cmbEncSender );
            this.gbStep4Enc.Controls.Add( this.label8 );
            this.gbStep4Enc.Controls.Add( this.richTextBox4 );
            this.gbStep4Enc.Controls.Add( this.label4 );
            this.gbStep4Enc.Controls.Add( this.btnShowTip4 );
            this.gbStep4Enc.Controls.Add( this.edtOutEncName );
            this.gbStep4Enc.Dock = System.Windows.Forms.DockStyle.Left;
            this.gbStep4Enc.Location = new System.Drawing.Point( 3, 429 );
            this.gbStep4Enc.Margin = new System.Windows.Forms.Padding( 3, 0, 3, 0 );
            this.gbStep4Enc.Name = "gbStep4Enc";
            this.gbStep4Enc.Padding = new System.Windows.Forms.Padding( 3, 0, 3, 0 );
            this.gbStep4Enc.Size = new System.Drawing.Size( 608, 170 );
            this.gbStep4Enc.TabIndex = 7;
            this.gbStep4Enc.TabStop = false;
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point( 9, 111 );
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size( 56, 13 );
            this.label14.TabIndex = 67;
            this.label14.Text = "Алгоритм";
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point( 9, 84 );
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size( 66, 13 );
            this.label13.TabIndex = 66;
            this.label13.Text = "Получатель";
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point( 9, 57 );
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size( 73, 13 );
            this.label12.TabIndex = 65;
            this.label12.Text = "Отправитель";
            // 
            // cmbEncAlg
            // 
            this.cmbEncAlg.FormattingEnabled = true;
            this.cmbEncAlg.Location = new System.Drawing.Point( 86, 108 );
            this.cmbEncAlg.Name = "cmbEncAlg";
            this.cmbEncAlg.Size = new System.Drawing.Size( 503, 21 );
            this.cmbEncAlg.TabIndex = 64;
            // 
            // cmbEncReceiver
            // 
            this.cmbEncReceiver.FormattingEnabled = true;
            this.cmbEncReceiver.Location = new System.Drawing.Point( 86, 81 );
            this.cmbEncReceiver.Name = "cmbEncReceiver";
            this.cmbEncReceiver.Size = new System.Drawing.Size( 503, 21 );
            this.cmbEncReceiver.TabIndex = 63;
            // 
            // cmbEncSender
            // 
            this.cmbEncSender.FormattingEnabled = true;
            this.cmbEncSender.Location = new System.Drawing.Point( 86, 54 );
            this.cmbEncSender.Name = "cmbEncSender";
            this.cmbEncSender.Size = new System.Drawing.Size( 503, 21 );
            this.cmbEncSender.TabIndex = 62;
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point( 9, 7 );
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size( 34, 13 );
            this.label8.TabIndex = 61;
            this.label8.Text = "Вход:";
            // 
            // richTextBox4
            // 
            this.richTextBox4.Location = new System.Drawing.Point( 9, 26 );
            this.richTextBox4.Name = "richTextBox4";
            this.richTextBox4.ReadOnly = true;
            this.richTextBox4.Size = new System.Drawing.Size( 521, 22 );
            this.richTextBox4.TabIndex = 60;
            this.richTextBox4.Text = "Исходные файлы/файлы пред. шага (кроме файлов УКЭП)";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point( 9, 128 );
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size( 173, 13 );
            this.label4.TabIndex = 59;
            this.label4.Text = "Маска имени файла результата:";
            // 
            // btnShowTip4
            // 
            this.btnShowTip4.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnShowTip4.Image = ( ( System.Drawing.Image )( resources.GetObject( "btnShowTip4.Image" ) ) );
            this.btnShowTip4.Location = new System.Drawing.Point( 563, 141 );
            this.btnShowTip4.Name = "btnShowTip4";
            this.btnShowTip4.Size = new System.Drawing.Size( 26, 26 );
            this.btnShowTip4.TabIndex = 58;
            this.btnShowTip4.UseVisualStyleBackColor = true;
            this.btnShowTip4.Click += new System.EventHandler( this.btnShowTip4_Click );
            // 
            // edtOutEncName
            // 
            this.edtOutEncName.Location = new System.Drawing.Point( 9, 143 );
            this.edtOutEncName.Name = "edtOutEncName";
            this.edtOutEncName.Size = new System.Drawing.Size( 548, 22 );
            this.edtOutEncName.TabIndex = 57;
            this.edtOutEncName.Text = "";
            // 
            // panel1
            // 
            this.panel1.Controls.Add( this.btnCancel );
            this.panel1.Controls.Add( this.btnOk );
            this.panel1.Location = new System.Drawing.Point( 3, 599 );
            this.panel1.Margin = new System.Windows.Forms.Padding( 3, 0, 3, 0 );
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size( 608, 30 );
            this.panel1.TabIndex = 8;
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point( 325, 7 );
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size( 91, 23 );
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "Отмена";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler( this.btnCancel_Click );
            // 
            // btnOk
            // 
            this.btnOk.Location = new System.Drawing.Point( 193, 7 );
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size( 91, 23 );
            this.btnOk.TabIndex = 0;
            this.btnOk.Text = "Подтвердить";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler( this.btnOk_Click );
            // 
            // CFormRuleVPBROut
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.ClientSize = new System.Drawing.Size( 623, 635 );
            this.Controls.Add( this.flowLayoutPanel1 );
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size( 639, 692 );
            this.MinimizeBox = false;
            this.Name = "CFormRuleVPBROut";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Параметры упаковки ЭС в сообщение для отправки на ЕПВВ:";
            this.Load += new System.EventHandler( this.CFormRuleVPBROut_Load );
            this.flowLayoutPanel1.ResumeLayout( false );
            this.flowLayoutPanel1.PerformLayout();
            this.gbStep1Zip.ResumeLayout( false );
            this.gbStep1Zip.PerformLayout();
            this.gbStep2Sig.ResumeLayout( false );
            this.gbStep2Sig.PerformLayout();
            this.gbStep3Zip.ResumeLayout( false );
            this.gbStep3Zip.PerformLayout();
            this.gbStep4Enc.ResumeLayout( false );
            this.gbStep4Enc.PerformLayout();
            this.panel1.ResumeLayout( false );
            this.ResumeLayout( false );
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
        private System.Windows.Forms.CheckBox cbStep1Zip;
        private System.Windows.Forms.GroupBox gbStep1Zip;
        private System.Windows.Forms.CheckBox cbStep2Sig;
        private System.Windows.Forms.GroupBox gbStep2Sig;
        private System.Windows.Forms.CheckBox cbStep3Zip;
        private System.Windows.Forms.GroupBox gbStep3Zip;
        private System.Windows.Forms.CheckBox cbStep4Enc;
        private System.Windows.Forms.GroupBox gbStep4Enc;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.Button btnShowTip1;
        private System.Windows.Forms.RichTextBox edtOutZip1Name;
        private System.Windows.Forms.Button btnShowTip2;
        private System.Windows.Forms.RichTextBox edtOutUkepName;
        private System.Windows.Forms.Button btnShowTip3;
        private System.Windows.Forms.RichTextBox edtOutZip3Name;
        private System.Windows.Forms.Button btnShowTip4;
        private System.Windows.Forms.RichTextBox edtOutEncName;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.RichTextBox richTextBox1;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.RichTextBox richTextBox2;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.RichTextBox richTextBox3;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.RichTextBox richTextBox4;
        private System.Windows.Forms.ComboBox cmbUkep3;
        private System.Windows.Forms.ComboBox cmbUkep2;
        private System.Windows.Forms.ComboBox cmbUkep1;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.ComboBox cmbEncAlg;
        private System.Windows.Forms.ComboBox cmbEncReceiver;
        private System.Windows.Forms.ComboBox cmbEncSender;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.Label label12;
    }
}
