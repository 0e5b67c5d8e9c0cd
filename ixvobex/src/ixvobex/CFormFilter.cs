/*
 * A dialog that builds a named filter from a set of conditions. Load picks the condition types
 * from is_evt_filter and is_msg_filter, then creates one checkbox and one drop-down per type
 * inside the group box. The three protected lists are filled together, so index i points to the
 * same row in each. OK turns every checked row that has a value into an RCConditionItem and
 * returns the list with the trimmed name. Cancel changes nothing.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ixvobex
{
    /// <summary>
    /// Создание пользовательского фильтра журнала событий (is_evt_filter) или списка сообщений
    /// (is_msg_filter): имя и набор условий. После OK new_filter_name - имя фильтра, а
    /// sorted_conditions - выбранные условия в порядке списка типов условий.
    /// </summary>
    internal class CFormFilter : Form
    {
        /// <summary>
        /// Only enables or disables the name box; an empty name is still rejected on OK.
        /// </summary>
        public bool is_name_editable = true;
        public string new_filter_name = "";
        public bool is_evt_filter = false;
        public bool is_msg_filter = false;
        /// <summary>
        /// Replaced as a whole on a successful OK, never appended to.
        /// </summary>
        public List<RCConditionItem> sorted_conditions = new List<RCConditionItem>();

        /// <summary>
        /// cond_types, cond_checks and cond_values stay index-aligned, and btnOk_Click reads them
        /// by the same index.
        /// </summary>
        protected List<RCConditionItem.EnConditionType> cond_types = new List<RCConditionItem.EnConditionType>();
        protected List<CheckBox> cond_checks = new List<CheckBox>();
        protected List<ComboBox> cond_values = new List<ComboBox>();

        public CFormFilter()
        {
            InitializeComponent();
        }

        private void CFormFilter_Load(object sender, EventArgs e)
        {
            edtName.Text = new_filter_name;
            edtName.Enabled = is_name_editable;
            // Both flags may be set, giving six rows with the event types first. If neither is
            // set, no rows are built and OK always fails with the no-condition error.
            if (is_evt_filter)
            {
                cond_types.Add(RCConditionItem.EnConditionType.EF_CONDITION_DATE_LAST);
                cond_types.Add(RCConditionItem.EnConditionType.EF_CONDITION_EVT_CATEGORY);
            }
            if (is_msg_filter)
            {
                cond_types.Add(RCConditionItem.EnConditionType.MF_CONDITION_DATE_LAST);
                cond_types.Add(RCConditionItem.EnConditionType.MF_CONDITION_KEY_TYPE);
                cond_types.Add(RCConditionItem.EnConditionType.MF_CONDITION_DOC_TYPE);
                cond_types.Add(RCConditionItem.EnConditionType.MF_CONDITION_IES_RESULT);
            }
            // Rows start at y=16 and step 28 px: row 0 at 16, row 1 at 44, row 2 at 72. The
            // checkbox sits 2 px lower so it lines up with its drop-down.
            int y = 16;
            for (int i = 0; i < cond_types.Count; i++)
            {
                CheckBox cb = new CheckBox();
                cb.AutoSize = true;
                cb.Location = new System.Drawing.Point(8, y + 2);
                cb.Text = RCConditionItem.get_text_condition_name(cond_types[i]);
                // Tab order alternates checkbox, then drop-down: row 1 gets tab stops 2 and 3.
                cb.TabIndex = i * 2;
                ComboBox cmb = new ComboBox();
                cmb.DropDownStyle = ComboBoxStyle.DropDownList;
                cmb.Location = new System.Drawing.Point(216, y);
                cmb.Size = new System.Drawing.Size(220, 21);
                cmb.TabIndex = i * 2 + 1;
                List<string> vals;
                RCConditionItem.get_predefined_str_list(cond_types[i], out vals);
                cmb.Items.AddRange(vals.ToArray());
                // The first predefined value is preselected. A type with no predefined values
                // leaves SelectedItem null, and OK skips that row.
                if (cmb.Items.Count > 0)
                {
                    cmb.SelectedIndex = 0;
                }
                gbConditions.Controls.Add(cb);
                gbConditions.Controls.Add(cmb);
                cond_checks.Add(cb);
                cond_values.Add(cmb);
                y += 28;
            }
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            if (edtName.Text.Trim() == "")
            {
                base_utils.ShowErrorMessage("Не задано имя фильтра!", "");
                return;
            }
            List<RCConditionItem> conds = new List<RCConditionItem>();
            for (int i = 0; i < cond_types.Count; i++)
            {
                // Rows that are unchecked or have no value are skipped.
                if (!cond_checks[i].Checked || cond_values[i].SelectedItem == null)
                {
                    continue;
                }
                RCConditionItem item = RCConditionItem.create_new_condition(cond_types[i], cond_values[i].SelectedItem.ToString());
                // A null result from create_new_condition drops the row silently.
                if (item != null)
                {
                    conds.Add(item);
                }
            }
            // At least one condition must survive the loop; otherwise an error is shown and the
            // dialog stays open.
            if (conds.Count == 0)
            {
                base_utils.ShowErrorMessage("Не выбрано ни одного условия!", "");
                return;
            }
            // Results are written only after every check passes. Their order follows cond_types
            // because the loop walks the rows by index.
            new_filter_name = edtName.Text.Trim();
            sorted_conditions = conds;
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        private Label lbName;
        private TextBox edtName;
        private GroupBox gbConditions;
        private Button btnOk;
        private Button btnCancel;

        private void InitializeComponent()
        {
            this.lbName = new System.Windows.Forms.Label();
            this.edtName = new System.Windows.Forms.TextBox();
            this.gbConditions = new System.Windows.Forms.GroupBox();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lbName
            // 
            this.lbName.AutoSize = true;
            this.lbName.Location = new System.Drawing.Point(8, 12);
            this.lbName.Name = "lbName";
            this.lbName.TabIndex = 0;
            this.lbName.Text = "Имя фильтра:";
            // 
            // edtName
            // 
            this.edtName.Location = new System.Drawing.Point(104, 8);
            this.edtName.Name = "edtName";
            this.edtName.Size = new System.Drawing.Size(344, 20);
            this.edtName.TabIndex = 1;
            // 
            // gbConditions
            // 
            this.gbConditions.Location = new System.Drawing.Point(8, 36);
            this.gbConditions.Name = "gbConditions";
            this.gbConditions.Size = new System.Drawing.Size(440, 136);
            this.gbConditions.TabIndex = 2;
            this.gbConditions.TabStop = false;
            this.gbConditions.Text = "Условия";
            // 
            // btnOk
            // 
            this.btnOk.Location = new System.Drawing.Point(272, 180);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(85, 25);
            this.btnOk.TabIndex = 3;
            this.btnOk.Text = "OK";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(363, 180);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(85, 25);
            this.btnCancel.TabIndex = 4;
            this.btnCancel.Text = "Отмена";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // CFormFilter
            // 
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(456, 214);
            this.Controls.Add(this.lbName);
            this.Controls.Add(this.edtName);
            this.Controls.Add(this.gbConditions);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CFormFilter";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Новый фильтр";
            this.Load += new System.EventHandler(this.CFormFilter_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
