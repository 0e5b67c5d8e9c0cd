using System.Drawing;
using System.Windows.Forms;

namespace ixvobex
{
    partial class CFormSelContact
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
            btnCancel = new Button();
            btnOk = new Button();
            groupBox1 = new GroupBox();
            listView1 = new ListView();
            Сертификат = new ColumnHeader();
            Владелец = new ColumnHeader();
            Организация = new ColumnHeader();
            button1 = new Button();
            groupBox1.SuspendLayout();
            SuspendLayout();
            // 
            // btnCancel
            // 
            btnCancel.Location = new Point(757, 399);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(75, 23);
            btnCancel.TabIndex = 3;
            btnCancel.Text = "Отмена";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += btnCancel_Click;
            // 
            // btnOk
            // 
            btnOk.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 204);
            btnOk.Location = new Point(423, 399);
            btnOk.Name = "btnOk";
            btnOk.Size = new Size(99, 23);
            btnOk.TabIndex = 2;
            btnOk.Text = "Подтвердить";
            btnOk.UseVisualStyleBackColor = true;
            btnOk.Click += btnOk_Click;
            // 
            // groupBox1
            // 
            groupBox1.Controls.Add(listView1);
            groupBox1.Location = new Point(12, 12);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new Size(951, 355);
            groupBox1.TabIndex = 4;
            groupBox1.TabStop = false;
            groupBox1.Text = "Список сертификатов из справочника:";
            // 
            // listView1
            // 
            listView1.Columns.AddRange(new ColumnHeader[] { Сертификат, Владелец, Организация });
            listView1.FullRowSelect = true;
            listView1.GridLines = true;
            listView1.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            listView1.Location = new Point(0, 19);
            listView1.MultiSelect = false;
            listView1.Name = "listView1";
            listView1.Size = new Size(935, 330);
            listView1.TabIndex = 0;
            listView1.UseCompatibleStateImageBehavior = false;
            listView1.View = View.Details;
            listView1.ItemSelectionChanged += listView1_ItemSelectionChanged;
            // 
            // Сертификат
            // 
            Сертификат.Text = "Сертификат";
            Сертификат.Width = 303;
            // 
            // Владелец
            // 
            Владелец.Text = "Владелец";
            Владелец.Width = 163;
            // 
            // Организация
            // 
            Организация.Text = "Организация";
            Организация.Width = 152;
            // 
            // button1
            // 
            button1.Location = new Point(567, 399);
            button1.Name = "button1";
            button1.Size = new Size(174, 23);
            button1.TabIndex = 5;
            button1.Text = "Создать абонента \"с нуля\"";
            button1.UseVisualStyleBackColor = true;
            button1.Click += button1_Click;
            // 
            // CFormSelContact
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(975, 434);
            Controls.Add(button1);
            Controls.Add(groupBox1);
            Controls.Add(btnCancel);
            Controls.Add(btnOk);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "CFormSelContact";
            StartPosition = FormStartPosition.CenterParent;
            Text = "CFormSelContact";
            Load += CFormSelContact_Load;
            groupBox1.ResumeLayout(false);
            ResumeLayout(false);
        }

        #endregion

        private Button btnCancel;
        private Button btnOk;
        private GroupBox groupBox1;
        private ListView listView1;
        private ColumnHeader Сертификат;
        private ColumnHeader Владелец;
        private ColumnHeader Организация;
        private Button button1;
    }
}
