/*
 * Shows a read-only, vertically scrolling text box with one close button; Enter and Escape both
 * press that button, so the dialog always returns OK.
 */
using System;
using System.Windows.Forms;

namespace ixvobex
{
    /// <summary>
    /// Окно "Лицензионный договор". Текст договора в сборке не содержится (ресурса нет), поле
    /// текста остается пустым.
    /// </summary>
    internal class CFormLicense : Form
    {
        public CFormLicense()
        {
            InitializeComponent();
        }

        private TextBox tbLicense;
        private Button btnOk;

        private void InitializeComponent()
        {
            this.tbLicense = new System.Windows.Forms.TextBox();
            this.btnOk = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // tbLicense
            // 
            this.tbLicense.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tbLicense.Location = new System.Drawing.Point(8, 8);
            this.tbLicense.Multiline = true;
            this.tbLicense.Name = "tbLicense";
            this.tbLicense.ReadOnly = true;
            this.tbLicense.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.tbLicense.Size = new System.Drawing.Size(584, 412);
            this.tbLicense.TabIndex = 0;
            // 
            // btnOk
            // 
            this.btnOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk.Location = new System.Drawing.Point(507, 428);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(85, 25);
            this.btnOk.TabIndex = 1;
            this.btnOk.Text = "Закрыть";
            this.btnOk.UseVisualStyleBackColor = true;
            // 
            // CFormLicense
            // 
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnOk;
            this.ClientSize = new System.Drawing.Size(600, 462);
            this.Controls.Add(this.tbLicense);
            this.Controls.Add(this.btnOk);
            this.MinimizeBox = false;
            this.Name = "CFormLicense";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Лицензионный договор";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
