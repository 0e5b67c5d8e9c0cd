namespace ixvobex
{
    partial class CFormSmevRespSend
    {
        /// <summary>
        /// Обязательная переменная конструктора.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

		#region Windows Form Designer generated code

		/// <summary>
		/// Освободить все используемые ресурсы.
		/// </summary>
		/// <param name="disposing">истинно, если управляемый ресурс должен быть удален; иначе ложно.</param>
		protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.TextBox edtArchName;
        private System.Windows.Forms.TextBox edtClientId;
        private System.Windows.Forms.TextBox edtZaprId;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.ComboBox cbReason;
        private System.Windows.Forms.Button BtnSetCbaXml;

		private void InitializeComponent()
        {
            this.btnOk = new System.Windows.Forms.Button();
            this.edtArchName = new System.Windows.Forms.TextBox();
            this.edtClientId = new System.Windows.Forms.TextBox();
            this.edtZaprId = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.BtnSetCbaXml = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.cbReason = new System.Windows.Forms.ComboBox();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnOk
            // 
            this.btnOk.Location = new System.Drawing.Point(213, 340);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(190, 23);
            this.btnOk.TabIndex = 0;
            this.btnOk.Text = "Сформировать Response";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // edtArchName
            // 
            this.edtArchName.Location = new System.Drawing.Point(227, 60);
            this.edtArchName.Name = "edtArchName";
            this.edtArchName.Size = new System.Drawing.Size(283, 20);
            this.edtArchName.TabIndex = 1;
            // 
            // edtClientId
            // 
            this.edtClientId.Location = new System.Drawing.Point(227, 86);
            this.edtClientId.Name = "edtClientId";
            this.edtClientId.Size = new System.Drawing.Size(283, 20);
            this.edtClientId.TabIndex = 2;
            // 
            // edtZaprId
            // 
            this.edtZaprId.Location = new System.Drawing.Point(227, 112);
            this.edtZaprId.Name = "edtZaprId";
            this.edtZaprId.Size = new System.Drawing.Size(283, 20);
            this.edtZaprId.TabIndex = 3;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(123, 60);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(67, 13);
            this.label1.TabIndex = 4;
            this.label1.Text = "Имя архива";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(66, 89);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(124, 13);
            this.label2.TabIndex = 5;
            this.label2.Text = "ClientID исх.сообщения";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(123, 115);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(67, 13);
            this.label3.TabIndex = 6;
            this.label3.Text = "Ид Запроса";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.BtnSetCbaXml);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.edtZaprId);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.edtArchName);
            this.groupBox1.Controls.Add(this.edtClientId);
            this.groupBox1.Location = new System.Drawing.Point(12, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(592, 211);
            this.groupBox1.TabIndex = 7;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Параметры исходного сообщения";
            // 
            // BtnSetCbaXml
            // 
            this.BtnSetCbaXml.Location = new System.Drawing.Point(126, 151);
            this.BtnSetCbaXml.Name = "BtnSetCbaXml";
            this.BtnSetCbaXml.Size = new System.Drawing.Size(384, 23);
            this.BtnSetCbaXml.TabIndex = 0;
            this.BtnSetCbaXml.Text = "Считать параметры из xml-файла конверта сообщения...";
            this.BtnSetCbaXml.UseVisualStyleBackColor = true;
            this.BtnSetCbaXml.Click += new System.EventHandler(this.BtnSetCbaXml_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.cbReason);
            this.groupBox2.Location = new System.Drawing.Point(12, 247);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(592, 78);
            this.groupBox2.TabIndex = 8;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Причина ошибки";
            // 
            // cbReason
            // 
            this.cbReason.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbReason.FormattingEnabled = true;
            this.cbReason.Items.AddRange(new object[] {
            "00 - Ошибки отсутствуют",
            "01 - Отсутствует вложение",
            "02 - Присутствует дополнительная архивация документов в zip-архиве вложения",
            "03 - отсутствует ЭП",
            "04 - Архивный файл не должен быть зашифрован",
            "05 - неверное имя архива",
            "06 - Код получателя RRRR в имени архивного файла не соответствует зарегистрированному получателю",
            "07 - присутствует более одного вложения",
            "08 - не уникальное имя архива",
            "09 - тип транспортного контейнера не соответствует вложенному документу",
            "10 - файл не разархивировался"});
            this.cbReason.Location = new System.Drawing.Point(20, 38);
            this.cbReason.Name = "cbReason";
            this.cbReason.Size = new System.Drawing.Size(552, 21);
            this.cbReason.TabIndex = 0;
            // 
            // CFormSmevRespSend
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(616, 375);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.groupBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CFormSmevRespSend";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Отправка отрицательного Response по СМЭВ";
            this.Load += new System.EventHandler(this.CFormSmevRespSend_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.ResumeLayout(false);

        }

		#endregion
	}
}
