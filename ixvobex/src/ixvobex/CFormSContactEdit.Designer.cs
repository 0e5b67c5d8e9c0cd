using System.Drawing;
using System.Windows.Forms;

namespace ixvobex
{
    partial class CFormSContactEdit
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            edtROSerName = new TextBox();
            label2 = new Label();
            groupBox1 = new GroupBox();
            lbSignMode = new Label();
            cmbSignMode = new ComboBox();
            lbPin = new Label();
            edtPin = new TextBox();
            edtOwnerOrg = new TextBox();
            label6 = new Label();
            edtOwnerName = new TextBox();
            label5 = new Label();
            edtKeyId = new TextBox();
            label4 = new Label();
            edtSubjFull = new TextBox();
            label3 = new Label();
            label1 = new Label();
            edtName = new TextBox();
            btnCancel = new Button();
            btnOk = new Button();
            groupBox1.SuspendLayout();
            SuspendLayout();
            // 
            // edtROSerName
            // 
            edtROSerName.Location = new Point(260, 77);
            edtROSerName.Name = "edtROSerName";
            edtROSerName.ReadOnly = true;
            edtROSerName.Size = new Size(429, 20);
            edtROSerName.TabIndex = 15;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(117, 80);
            label2.Name = "label2";
            label2.Size = new Size(115, 13);
            label2.TabIndex = 14;
            label2.Text = "Конфигурация/серия";
            // 
            // groupBox1
            // 
            groupBox1.Controls.Add(lbSignMode);
            groupBox1.Controls.Add(cmbSignMode);
            groupBox1.Controls.Add(lbPin);
            groupBox1.Controls.Add(edtPin);
            groupBox1.Controls.Add(edtOwnerOrg);
            groupBox1.Controls.Add(label6);
            groupBox1.Controls.Add(edtOwnerName);
            groupBox1.Controls.Add(label5);
            groupBox1.Controls.Add(edtKeyId);
            groupBox1.Controls.Add(label4);
            groupBox1.Controls.Add(edtSubjFull);
            groupBox1.Controls.Add(label3);
            groupBox1.Location = new Point(56, 125);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new Size(633, 241);
            groupBox1.TabIndex = 13;
            groupBox1.TabStop = false;
            groupBox1.Text = "Параметры";
            // 
            // lbSignMode
            // 
            lbSignMode.AutoSize = true;
            lbSignMode.Location = new Point(51, 172);
            lbSignMode.Name = "lbSignMode";
            lbSignMode.Size = new Size(135, 13);
            lbSignMode.TabIndex = 19;
            lbSignMode.Text = "Доп. настройки подписи:";
            // 
            // cmbSignMode
            // 
            cmbSignMode.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbSignMode.FormattingEnabled = true;
            cmbSignMode.Location = new Point(204, 169);
            cmbSignMode.Name = "cmbSignMode";
            cmbSignMode.Size = new Size(429, 21);
            cmbSignMode.TabIndex = 18;
            // 
            // lbPin
            // 
            lbPin.AutoSize = true;
            lbPin.Location = new Point(87, 197);
            lbPin.Name = "lbPin";
            lbPin.Size = new Size(105, 13);
            lbPin.TabIndex = 17;
            lbPin.Text = "ПИН (при наличии):";
            // 
            // edtPin
            // 
            edtPin.Location = new Point(204, 194);
            edtPin.Name = "edtPin";
            edtPin.PasswordChar = '*';
            edtPin.Size = new Size(223, 20);
            edtPin.TabIndex = 16;
            edtPin.UseSystemPasswordChar = true;
            // 
            // edtOwnerOrg
            // 
            edtOwnerOrg.Location = new Point(204, 142);
            edtOwnerOrg.Name = "edtOwnerOrg";
            edtOwnerOrg.Size = new Size(223, 20);
            edtOwnerOrg.TabIndex = 15;
            // 
            // label6
            // 
            label6.AutoSize = true;
            label6.Location = new Point(37, 145);
            label6.Name = "label6";
            label6.Size = new Size(149, 13);
            label6.TabIndex = 14;
            label6.Text = "Организация (опционально)";
            // 
            // edtOwnerName
            // 
            edtOwnerName.Location = new Point(204, 106);
            edtOwnerName.Name = "edtOwnerName";
            edtOwnerName.Size = new Size(223, 20);
            edtOwnerName.TabIndex = 13;
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Location = new Point(55, 109);
            label5.Name = "label5";
            label5.Size = new Size(131, 13);
            label5.TabIndex = 12;
            label5.Text = "Владелец (опционально)";
            // 
            // edtKeyId
            // 
            edtKeyId.Location = new Point(204, 70);
            edtKeyId.Name = "edtKeyId";
            edtKeyId.Size = new Size(223, 20);
            edtKeyId.TabIndex = 11;
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new Point(77, 73);
            label4.Name = "label4";
            label4.Size = new Size(109, 13);
            label4.TabIndex = 10;
            label4.Text = "KeyId (опционально)";
            // 
            // edtSubjFull
            // 
            edtSubjFull.Location = new Point(204, 30);
            edtSubjFull.Name = "edtSubjFull";
            edtSubjFull.Size = new Size(429, 20);
            edtSubjFull.TabIndex = 9;
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new Point(37, 33);
            label3.Name = "label3";
            label3.Size = new Size(149, 13);
            label3.TabIndex = 8;
            label3.Text = "Полный адрес сертификата";
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(120, 51);
            label1.Name = "label1";
            label1.Size = new Size(112, 13);
            label1.TabIndex = 12;
            label1.Text = "Мнемоническое имя";
            // 
            // edtName
            // 
            edtName.Location = new Point(260, 51);
            edtName.Name = "edtName";
            edtName.Size = new Size(429, 20);
            edtName.TabIndex = 11;
            // 
            // btnCancel
            // 
            btnCancel.Location = new Point(408, 372);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(75, 23);
            btnCancel.TabIndex = 10;
            btnCancel.Text = "Отмена";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += btnCancel_Click;
            // 
            // btnOk
            // 
            btnOk.Location = new Point(260, 373);
            btnOk.Name = "btnOk";
            btnOk.Size = new Size(75, 23);
            btnOk.TabIndex = 9;
            btnOk.Text = "Ok";
            btnOk.UseVisualStyleBackColor = true;
            btnOk.Click += btnOk_Click;
            // 
            // CFormSContactEdit
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(748, 408);
            Controls.Add(edtROSerName);
            Controls.Add(label2);
            Controls.Add(groupBox1);
            Controls.Add(label1);
            Controls.Add(edtName);
            Controls.Add(btnCancel);
            Controls.Add(btnOk);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "CFormSContactEdit";
            StartPosition = FormStartPosition.CenterParent;
            Text = "CFormSContactEdit";
            Load += CFormSContactEdit_Load;
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
        private TextBox edtROSerName;
        private Label label2;
        private GroupBox groupBox1;
        private Label label3;
        private Label label1;
        private TextBox edtName;
        private Button btnCancel;
        private Button btnOk;
        private TextBox edtSubjFull;
        private TextBox edtOwnerOrg;
        private Label label6;
        private TextBox edtOwnerName;
        private Label label5;
        private TextBox edtKeyId;
        private Label label4;
        private TextBox edtPin;
        private Label lbPin;
        private Label lbSignMode;
        private ComboBox cmbSignMode;
    }
}
