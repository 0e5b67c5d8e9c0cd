/*
 * Dialog in which the user picks a bank processing result code and explanation for a file, shown
 * next to the RCollector error text passed in. The constructor stores the initial code,
 * explanation, error text and file name, and Load fills the code list and preselects the matching
 * entry. Picking a code rewrites the explanation, and confirming checks the pair before closing
 * with OK. Callers read the accepted values through the two getters, which return -1 and an empty
 * string if no confirmation got past the placeholder check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ixvobex
{
	public class CFormPbResEnter : Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Button btnOk;
		private System.Windows.Forms.TextBox edtRcError;
		private System.Windows.Forms.Label LbRcErrorTitle;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.ComboBox cmbRes;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox edtDescription;

		protected int initial_code = -1;
		protected string initial_code_descr = "";
		protected string rc_error_msg = "";
		protected string f_name = "";
		/// <summary>
		/// Filled on each confirmation attempt past the placeholder check, even one that then fails
		/// validation.
		/// </summary>
		protected int res_code = -1;
		protected string res_descr = "";
		/// <summary>
		/// Cleared while Load fills the controls, so that selecting the initial entry does not
		/// overwrite the description.
		/// </summary>
		private bool user_change_gui = true;
		public int get_result_pb_code()
		{
			return this.res_code;
		}
		public string get_rusult_pb_descr()
		{
			return this.res_descr;
		}
		public CFormPbResEnter(int pb_code, string pb_descr, string rc_error, string _f_name)
		{
			this.initial_code = pb_code;
			this.initial_code_descr = pb_descr;
			this.rc_error_msg = rc_error;
			this.f_name = _f_name;
			InitializeComponent();
		}

		private void btnCancel_Click(object sender, EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
			this.Close();
		}

		private void btnOk_Click(object sender, EventArgs e)
		{
			// Every item starts with a two-digit code except the placeholder, which starts with
			// '<' and is rejected.
			string tmp = this.cmbRes.SelectedItem.ToString();
			if (tmp[0] == '<')
			{
				base_utils.ShowErrorMessage("Укажите код результата!");
				return;
			}
			// E.g. an item starting with "07 - " gives 7.
			this.res_code = int.Parse(tmp.Substring(0, 2));
			this.res_descr = this.edtDescription.Text.Trim();
			// Code 1 must have no explanation and code 99 must have one; on either failure the
			// dialog stays open.
			if (this.res_code == 1 && this.res_descr.Length > 0)
			{
				base_utils.ShowErrorMessage("Для положительного кода результата - пояснение не должно быть указано!");
				return;
			}
			if (this.res_code == 99 && this.res_descr.Length == 0)
			{
				base_utils.ShowErrorMessage("Укажите пояснение!");
				return;
			}
			this.DialogResult = DialogResult.OK;
			this.Close();
		}

		private void CFormPbResEnter_Load(object sender, EventArgs e)
		{
			this.user_change_gui = false;
			this.LbRcErrorTitle.Text = f_name + ", текст ошибки RCollector:";
			this.edtRcError.Text = rc_error_msg;
			List<string> result_messages = new List<string>();
			result_messages.Add("<не указан...>");
			result_messages.Add("01 - Положительный результат проверки");
			result_messages.Add("02 - Наименование файла не уникально");
			result_messages.Add("03 - Структура наименования файла не соответствует установленным требованиям");
			result_messages.Add("04 - Отрицательный результат проверки КА");
			result_messages.Add("05 - Отрицательный результат расшифрования зашифрованного файла");
			result_messages.Add("06 - Отрицательный результат разархивирования файла");
			result_messages.Add("07 - Неверное значение реквизита");
			result_messages.Add("08 - Несоответствие версии формата");
			result_messages.Add("09 - Неверное значение даты в имени файла");
			result_messages.Add("10 - Формат файла не соответствует требованиям");
			result_messages.Add("11 - Некорректная дата");
			result_messages.Add("12 - Ошибка в наименовании файла");
			result_messages.Add("13 - Ошибка в наименовании вложенного файла");
			result_messages.Add("14 - Превышение установленного размера файла");
			result_messages.Add("15 - Отсутствует реквизит");
			result_messages.Add("99 - <укажите причину...>");
			this.cmbRes.Items.Clear();
			int sel_index = 0;
			for (int i = 0; i < result_messages.Count; i++)
			{
				this.cmbRes.Items.Add(result_messages[i]);
				// Matches by the two-digit prefix: initial code 7 formats as "07". A code not in
				// the list leaves index 0, the placeholder.
				if (result_messages[i].Substring(0, 2) == this.initial_code.ToString("D2"))
				{
					sel_index = i;
				}
			}
			// Raises SelectedIndexChanged, which returns early because user_change_gui is false,
			// so the description set next is kept.
			this.cmbRes.SelectedIndex = sel_index;
			this.edtDescription.Text = this.initial_code_descr;
			this.user_change_gui = true;
		}

		private void cmbRes_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (this.user_change_gui == false) return;
			string tmp = this.cmbRes.SelectedItem.ToString();
			// For listed codes other than 01, 99 and the placeholder, the description takes the
			// text after the "NN - " prefix, e.g. "07 - X" becomes "X"; otherwise it is cleared.
			if (tmp.Substring(0, 2) != "99" && tmp[0] != '<' && tmp.Substring(0, 2) != "01")
			{
				this.edtDescription.Text = tmp.Substring(5);
			}
			else
			{
				this.edtDescription.Text = "";
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (this.components != null))
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.btnCancel = new System.Windows.Forms.Button();
			this.btnOk = new System.Windows.Forms.Button();
			this.edtRcError = new System.Windows.Forms.TextBox();
			this.LbRcErrorTitle = new System.Windows.Forms.Label();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.cmbRes = new System.Windows.Forms.ComboBox();
			this.label2 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.edtDescription = new System.Windows.Forms.TextBox();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.btnCancel.Location = new System.Drawing.Point(694, 457);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 23);
			this.btnCancel.TabIndex = 3;
			this.btnCancel.Text = "Отмена";
			this.btnCancel.UseVisualStyleBackColor = true;
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// btnOk
			// 
			this.btnOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnOk.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.btnOk.Location = new System.Drawing.Point(231, 457);
			this.btnOk.Name = "btnOk";
			this.btnOk.Size = new System.Drawing.Size(326, 23);
			this.btnOk.TabIndex = 2;
			this.btnOk.Text = "Подтвердить";
			this.btnOk.UseVisualStyleBackColor = true;
			this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
			// 
			// edtRcError
			// 
			this.edtRcError.Location = new System.Drawing.Point(22, 28);
			this.edtRcError.Multiline = true;
			this.edtRcError.Name = "edtRcError";
			this.edtRcError.ReadOnly = true;
			this.edtRcError.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.edtRcError.Size = new System.Drawing.Size(747, 180);
			this.edtRcError.TabIndex = 4;
			// 
			// LbRcErrorTitle
			// 
			this.LbRcErrorTitle.AutoSize = true;
			this.LbRcErrorTitle.Location = new System.Drawing.Point(22, 9);
			this.LbRcErrorTitle.Name = "LbRcErrorTitle";
			this.LbRcErrorTitle.Size = new System.Drawing.Size(35, 13);
			this.LbRcErrorTitle.TabIndex = 5;
			this.LbRcErrorTitle.Text = "label1";
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.cmbRes);
			this.groupBox1.Controls.Add(this.label2);
			this.groupBox1.Controls.Add(this.label1);
			this.groupBox1.Controls.Add(this.edtDescription);
			this.groupBox1.Location = new System.Drawing.Point(25, 224);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(744, 216);
			this.groupBox1.TabIndex = 6;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Результат обработки ЭС или архива банком (для ФНС)";
			// 
			// cmbRes
			// 
			this.cmbRes.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbRes.FormattingEnabled = true;
			this.cmbRes.Location = new System.Drawing.Point(7, 42);
			this.cmbRes.Name = "cmbRes";
			this.cmbRes.Size = new System.Drawing.Size(731, 21);
			this.cmbRes.TabIndex = 3;
			this.cmbRes.SelectedIndexChanged += new System.EventHandler(this.cmbRes_SelectedIndexChanged);
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(7, 25);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(140, 13);
			this.label2.TabIndex = 2;
			this.label2.Text = "Код результата проверки:";
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(7, 66);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(66, 13);
			this.label1.TabIndex = 1;
			this.label1.Text = "Пояснение:";
			// 
			// edtDescription
			// 
			this.edtDescription.Location = new System.Drawing.Point(6, 82);
			this.edtDescription.Multiline = true;
			this.edtDescription.Name = "edtDescription";
			this.edtDescription.Size = new System.Drawing.Size(732, 128);
			this.edtDescription.TabIndex = 0;
			// 
			// CFormPbResEnter
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(790, 492);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.LbRcErrorTitle);
			this.Controls.Add(this.edtRcError);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOk);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "CFormPbResEnter";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Ввод кода обработки банка";
			this.Load += new System.EventHandler(this.CFormPbResEnter_Load);
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
