/*
 * Shows one checked row for every file name reported by each error object and, on confirmation,
 * builds one FnsDocPb1 for each checked row. Each row keeps its error object in Tag. The apply
 * button writes an edited code and description both to that object and to the row's cells. OK
 * reads the cells, not the object, so the list is what counts. The code and description editors
 * are enabled only while exactly one row is selected. A null settings argument is replaced by a
 * new FnsDocPb1, and that settings object is passed to each confirmation that is built.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ixvobex
{
    /// <summary>
    /// Формирование подтверждений о неприеме (PB1) по ошибочным файлам 440-П. Пользователь отмечает
    /// файлы и при необходимости меняет код и описание результата; после OK отмеченные файлы
    /// разложены по каналу ошибки: result_pb_list_smev (СМЭВ/ЕНС) и result_pb_list_svk (440-П).
    /// </summary>
    internal class CFormPbSend : Form
    {
        public List<FnsDocPb1> result_pb_list_smev = new List<FnsDocPb1>();
        public List<FnsDocPb1> result_pb_list_svk = new List<FnsDocPb1>();

        protected List<REventRuleFileErrorFns440In> errors;
        protected FnsDocPb1 pb_settings;

        public CFormPbSend(List<REventRuleFileErrorFns440In> _errors, FnsDocPb1 _pb_settings)
        {
            InitializeComponent();
            errors = _errors;
            pb_settings = (_pb_settings != null) ? _pb_settings : new FnsDocPb1();
            // The rows are built in the constructor, so they exist before the dialog is shown; the
            // errors list must not be null, since its Count is read here.
            reload_list();
        }

        protected void reload_list()
        {
            lvFiles.Items.Clear();
            for (int i = 0; i < errors.Count; i++)
            {
                List<string> f_names = errors[i].get_f_names();
                for (int j = 0; j < f_names.Count; j++)
                {
                    int pb_code;
                    string pb_descr, rc_error;
                    errors[i].get_code_and_desc_by_f_name(f_names[j], out pb_code, out pb_descr, out rc_error);
                    ListViewItem item = new ListViewItem(f_names[j]);
                    // A negative code is shown as an empty cell, e.g. -1 becomes "". Such a row,
                    // if still checked, stops OK until a code is applied to it.
                    item.SubItems.Add(pb_code >= 0 ? pb_code.ToString() : "");
                    item.SubItems.Add(pb_descr);
                    item.SubItems.Add(errors[i].get_is_smev() ? "СМЭВ (ЕНС)" : "440-П");
                    item.SubItems.Add(rc_error);
                    item.Tag = errors[i];
                    // Every row starts checked, so by default each listed file gets a
                    // confirmation.
                    item.Checked = true;
                    lvFiles.Items.Add(item);
                }
            }
        }

        private void lvFiles_SelectedIndexChanged(object sender, EventArgs e)
        {
            bool one_selected = (lvFiles.SelectedItems.Count == 1);
            edtCode.Enabled = one_selected;
            edtDescr.Enabled = one_selected;
            btnApply.Enabled = one_selected;
            if (!one_selected)
            {
                return;
            }
            ListViewItem item = lvFiles.SelectedItems[0];
            int code = 0;
            // An empty or non-numeric cell parses to 0. The value is then clamped into the spinner
            // range 0..9999, so a cell holding 12345 would show as 9999.
            int.TryParse(item.SubItems[1].Text, out code);
            edtCode.Value = Math.Max(edtCode.Minimum, Math.Min(edtCode.Maximum, code));
            edtDescr.Text = item.SubItems[2].Text;
        }

        private void btnApply_Click(object sender, EventArgs e)
        {
            if (lvFiles.SelectedItems.Count != 1)
            {
                return;
            }
            ListViewItem item = lvFiles.SelectedItems[0];
            REventRuleFileErrorFns440In err = item.Tag as REventRuleFileErrorFns440In;
            // The error object is updated first, then the cells that OK later reads are made to
            // match.
            err.set_new_code_by_f_name(item.Text, (int)edtCode.Value, edtDescr.Text);
            item.SubItems[1].Text = ((int)edtCode.Value).ToString();
            item.SubItems[2].Text = edtDescr.Text;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // Both lists are rebuilt on each click. A click that stops at a missing code therefore
            // leaves no duplicates behind when the user fixes the code and clicks again.
            result_pb_list_smev = new List<FnsDocPb1>();
            result_pb_list_svk = new List<FnsDocPb1>();
            for (int i = 0; i < lvFiles.Items.Count; i++)
            {
                ListViewItem item = lvFiles.Items[i];
                if (!item.Checked)
                {
                    continue;
                }
                int code;
                // The first checked row without a numeric code aborts the build and keeps the
                // dialog open. Rows added before it stay in the lists until the next click resets
                // them.
                if (!int.TryParse(item.SubItems[1].Text, out code))
                {
                    base_utils.ShowErrorMessage("Не задан код результата для файла " + item.Text + "!", "");
                    return;
                }
                REventRuleFileErrorFns440In err = item.Tag as REventRuleFileErrorFns440In;
                FnsDocPb1 pb = new FnsDocPb1(item.Text, code, item.SubItems[2].Text, err.get_date_time(), pb_settings);
                if (err.get_is_smev())
                {
                    result_pb_list_smev.Add(pb);
                }
                else
                {
                    result_pb_list_svk.Add(pb);
                }
            }
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        private ListView lvFiles;
        private Label lbCode;
        private NumericUpDown edtCode;
        private Label lbDescr;
        private TextBox edtDescr;
        private Button btnApply;
        private Button btnOk;
        private Button btnCancel;

        /// <summary>
        /// The column order fixes the sub-item indexes used by the handlers: 1 is the code, 2 the
        /// description, 3 the channel and 4 the error text.
        /// </summary>
        private void InitializeComponent()
        {
            this.lvFiles = new System.Windows.Forms.ListView();
            this.lbCode = new System.Windows.Forms.Label();
            this.edtCode = new System.Windows.Forms.NumericUpDown();
            this.lbDescr = new System.Windows.Forms.Label();
            this.edtDescr = new System.Windows.Forms.TextBox();
            this.btnApply = new System.Windows.Forms.Button();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.edtCode)).BeginInit();
            this.SuspendLayout();
            // 
            // lvFiles
            // 
            this.lvFiles.CheckBoxes = true;
            this.lvFiles.Columns.Add("Файл", 220);
            this.lvFiles.Columns.Add("Код", 50);
            this.lvFiles.Columns.Add("Описание", 200);
            this.lvFiles.Columns.Add("Канал", 80);
            this.lvFiles.Columns.Add("Ошибка", 220);
            this.lvFiles.FullRowSelect = true;
            this.lvFiles.HideSelection = false;
            this.lvFiles.Location = new System.Drawing.Point(8, 8);
            this.lvFiles.MultiSelect = false;
            this.lvFiles.Name = "lvFiles";
            this.lvFiles.Size = new System.Drawing.Size(784, 300);
            this.lvFiles.TabIndex = 0;
            this.lvFiles.UseCompatibleStateImageBehavior = false;
            this.lvFiles.View = System.Windows.Forms.View.Details;
            this.lvFiles.SelectedIndexChanged += new System.EventHandler(this.lvFiles_SelectedIndexChanged);
            // 
            // lbCode
            // 
            this.lbCode.AutoSize = true;
            this.lbCode.Location = new System.Drawing.Point(8, 322);
            this.lbCode.Name = "lbCode";
            this.lbCode.TabIndex = 1;
            this.lbCode.Text = "Код:";
            // 
            // edtCode
            // 
            this.edtCode.Enabled = false;
            this.edtCode.Location = new System.Drawing.Point(48, 318);
            this.edtCode.Maximum = new decimal(new int[] { 9999, 0, 0, 0 });
            this.edtCode.Name = "edtCode";
            this.edtCode.Size = new System.Drawing.Size(64, 20);
            this.edtCode.TabIndex = 2;
            // 
            // lbDescr
            // 
            this.lbDescr.AutoSize = true;
            this.lbDescr.Location = new System.Drawing.Point(124, 322);
            this.lbDescr.Name = "lbDescr";
            this.lbDescr.TabIndex = 3;
            this.lbDescr.Text = "Описание:";
            // 
            // edtDescr
            // 
            this.edtDescr.Enabled = false;
            this.edtDescr.Location = new System.Drawing.Point(192, 318);
            this.edtDescr.Name = "edtDescr";
            this.edtDescr.Size = new System.Drawing.Size(480, 20);
            this.edtDescr.TabIndex = 4;
            // 
            // btnApply
            // 
            this.btnApply.Enabled = false;
            this.btnApply.Location = new System.Drawing.Point(680, 316);
            this.btnApply.Name = "btnApply";
            this.btnApply.Size = new System.Drawing.Size(112, 24);
            this.btnApply.TabIndex = 5;
            this.btnApply.Text = "Применить";
            this.btnApply.UseVisualStyleBackColor = true;
            this.btnApply.Click += new System.EventHandler(this.btnApply_Click);
            // 
            // btnOk
            // 
            this.btnOk.Location = new System.Drawing.Point(616, 352);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(85, 25);
            this.btnOk.TabIndex = 6;
            this.btnOk.Text = "Сформировать";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(707, 352);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(85, 25);
            this.btnCancel.TabIndex = 7;
            this.btnCancel.Text = "Отмена";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // CFormPbSend
            // 
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(800, 386);
            this.Controls.Add(this.lvFiles);
            this.Controls.Add(this.lbCode);
            this.Controls.Add(this.edtCode);
            this.Controls.Add(this.lbDescr);
            this.Controls.Add(this.edtDescr);
            this.Controls.Add(this.btnApply);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CFormPbSend";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Формирование подтверждений о неприеме (PB1)";
            ((System.ComponentModel.ISupportInitialize)(this.edtCode)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
