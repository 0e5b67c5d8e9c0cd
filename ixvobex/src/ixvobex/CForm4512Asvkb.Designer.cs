namespace ixvobex
{
    partial class CForm4512Asvkb
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose( bool disposing )
        {
            if( disposing && ( components != null ) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        private void InitializeComponent()
        {
            this.BtnOk = new System.Windows.Forms.Button();
            this.edtEsvtEncDir = new System.Windows.Forms.TextBox();
            this.edtEkvtEncDir = new System.Windows.Forms.TextBox();
            this.edtEskrEncDir = new System.Windows.Forms.TextBox();
            this.edtEkkrEncDir = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // BtnOk
            // 
            this.BtnOk.Location = new System.Drawing.Point( 184, 257 );
            this.BtnOk.Name = "BtnOk";
            this.BtnOk.Size = new System.Drawing.Size( 91, 23 );
            this.BtnOk.TabIndex = 0;
            this.BtnOk.Text = "Подтвердить";
            this.BtnOk.UseVisualStyleBackColor = true;
            this.BtnOk.Click += new System.EventHandler( this.BtnOk_Click );
            // 
            // edtEsvtEncDir
            // 
            this.edtEsvtEncDir.Location = new System.Drawing.Point( 34, 42 );
            this.edtEsvtEncDir.Name = "edtEsvtEncDir";
            this.edtEsvtEncDir.Size = new System.Drawing.Size( 396, 20 );
            this.edtEsvtEncDir.TabIndex = 1;
            // 
            // edtEkvtEncDir
            // 
            this.edtEkvtEncDir.Location = new System.Drawing.Point( 34, 89 );
            this.edtEkvtEncDir.Name = "edtEkvtEncDir";
            this.edtEkvtEncDir.Size = new System.Drawing.Size( 396, 20 );
            this.edtEkvtEncDir.TabIndex = 2;
            // 
            // edtEskrEncDir
            // 
            this.edtEskrEncDir.Location = new System.Drawing.Point( 34, 139 );
            this.edtEskrEncDir.Name = "edtEskrEncDir";
            this.edtEskrEncDir.Size = new System.Drawing.Size( 396, 20 );
            this.edtEskrEncDir.TabIndex = 3;
            // 
            // edtEkkrEncDir
            // 
            this.edtEkkrEncDir.Location = new System.Drawing.Point( 34, 187 );
            this.edtEkkrEncDir.Name = "edtEkkrEncDir";
            this.edtEkkrEncDir.Size = new System.Drawing.Size( 396, 20 );
            this.edtEkkrEncDir.TabIndex = 4;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point( 46, 23 );
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size( 268, 13 );
            this.label1.TabIndex = 5;
            this.label1.Text = "Каталог для ЭСВТ, подписанных и зашифрованных";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point( 46, 73 );
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size( 268, 13 );
            this.label2.TabIndex = 6;
            this.label2.Text = "Каталог для ЭКВТ, подписанных и зашифрованных";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point( 46, 123 );
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size( 268, 13 );
            this.label3.TabIndex = 7;
            this.label3.Text = "Каталог для ЭСКР, подписанных и зашифрованных";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point( 46, 171 );
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size( 268, 13 );
            this.label4.TabIndex = 8;
            this.label4.Text = "Каталог для ЭККР, подписанных и зашифрованных";
            // 
            // CForm4512Asvkb
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size( 452, 292 );
            this.Controls.Add( this.label4 );
            this.Controls.Add( this.label3 );
            this.Controls.Add( this.label2 );
            this.Controls.Add( this.label1 );
            this.Controls.Add( this.edtEkkrEncDir );
            this.Controls.Add( this.edtEskrEncDir );
            this.Controls.Add( this.edtEkvtEncDir );
            this.Controls.Add( this.edtEsvtEncDir );
            this.Controls.Add( this.BtnOk );
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CForm4512Asvkb";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Пути взаимодействия с АСВКБ:";
            this.Load += new System.EventHandler( this.CForm4512Asvkb_Load );
            this.ResumeLayout( false );
            this.PerformLayout();
        }

        private System.Windows.Forms.Button BtnOk;
        private System.Windows.Forms.TextBox edtEsvtEncDir;
        private System.Windows.Forms.TextBox edtEkvtEncDir;
        private System.Windows.Forms.TextBox edtEskrEncDir;
        private System.Windows.Forms.TextBox edtEkkrEncDir;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
    }
}
