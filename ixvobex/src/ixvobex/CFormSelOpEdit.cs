/*
 * On Load the current licence record is read through the internal database connection. Its encoded
 * key must decode, match the licensee name by checksum and be unexpired before its three bytes
 * filter the operation list. On OK the chosen name goes through create_op_by_name and then the
 * operation's own check_after_select. op_selected is set only if both succeed.
 */
using System;
using System.Windows.Forms;

namespace ixvobex
{
    /// <summary>
    /// Выбор типа новой операции правила. Список строится из RCRuleOperationBase.op_names; имена,
    /// которые ключ лицензии не допускает (check_func_name_by_auth), в список не попадают.
    /// После OK выбранная операция создана в op_selected.
    /// </summary>
    internal class CFormSelOpEdit : Form
    {
        public RCRuleOperationBase op_selected = null;

        public CFormSelOpEdit()
        {
            InitializeComponent();
        }

        private void CFormSelOpEdit_Load(object sender, EventArgs e)
        {
            // Байты возможностей берутся из ключа, только если он раскодирован, принадлежит
            // лицензиату и не просрочен; иначе все нули.
            byte key1 = 0, key2 = 0, key3 = 0;
            PsDb conn = TrGlobal.get_int_db_conn();
            // With no connection the key bytes keep their initial values, and the list is filtered
            // with those.
            if (conn != null)
            {
                RCAuthConfig local_key = new RCLocalDbConfig(conn).get_current_auth_config();
                // A blank key or a blank licensee skips decoding altogether.
                if (local_key.EncodedKey != "" && local_key.LicensedTo != "")
                {
                    byte[] init_crc = null, local_crc = null;
                    DateTime finish = DateTime.MinValue;
                    byte f1, f2, f3;
                    if (CRAuthModel.decode_key2(local_key.EncodedKey, out local_crc, out finish, out f1, out f2, out f3))
                    {
                        // The checksum that my_crc32 computes from the licensee name must equal
                        // the one decoded from the key, and the key's finish date is compared
                        // against the local clock.
                        CRAuthModel.my_crc32(local_key.LicensedTo, out init_crc);
                        if (CRAuthModel.compare_crc(init_crc, local_crc) && DateTime.Now < finish)
                        {
                            key1 = f1; key2 = f2; key3 = f3;
                        }
                    }
                }
            }
            lbOperations.Items.Clear();
            for (int i = 0; i < RCRuleOperationBase.op_names.Length; i++)
            {
                if (RCRuleOperationBase.check_func_name_by_auth(key1, key2, key3, RCRuleOperationBase.op_names[i]))
                {
                    lbOperations.Items.Add(RCRuleOperationBase.op_names[i]);
                }
            }
            if (lbOperations.Items.Count > 0)
            {
                lbOperations.SelectedIndex = 0;
            }
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // With nothing selected, for example when the list is empty, OK does nothing and shows
            // no message.
            if (lbOperations.SelectedItem == null)
            {
                return;
            }
            RCRuleOperationBase op = RCRuleOperationBase.create_op_by_name(lbOperations.SelectedItem.ToString());
            if (op == null)
            {
                base_utils.ShowErrorMessage("Неизвестный тип операции!", "");
                return;
            }
            string err_msg;
            // The new operation can still refuse itself; err_msg comes from it and the form stays
            // open.
            if (!op.check_after_select(out err_msg, TrGlobal.get_int_db_conn()))
            {
                base_utils.ShowErrorMessage(err_msg, "");
                return;
            }
            // This is the only assignment, so op_selected stays null after Cancel or a refused
            // choice.
            op_selected = op;
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void lbOperations_DoubleClick(object sender, EventArgs e)
        {
            btnOk_Click(sender, e);
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        private ListBox lbOperations;
        private Button btnOk;
        private Button btnCancel;

        private void InitializeComponent()
        {
            this.lbOperations = new System.Windows.Forms.ListBox();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lbOperations
            // 
            this.lbOperations.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lbOperations.Location = new System.Drawing.Point(8, 8);
            this.lbOperations.Name = "lbOperations";
            this.lbOperations.Size = new System.Drawing.Size(304, 368);
            this.lbOperations.TabIndex = 0;
            this.lbOperations.DoubleClick += new System.EventHandler(this.lbOperations_DoubleClick);
            // 
            // btnOk
            // 
            this.btnOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOk.Location = new System.Drawing.Point(136, 386);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(85, 25);
            this.btnOk.TabIndex = 1;
            this.btnOk.Text = "Выбрать";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(227, 386);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(85, 25);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Отмена";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // CFormSelOpEdit
            // 
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(320, 420);
            this.Controls.Add(this.lbOperations);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.MinimizeBox = false;
            this.Name = "CFormSelOpEdit";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Выбор операции";
            this.Load += new System.EventHandler(this.CFormSelOpEdit_Load);
            this.ResumeLayout(false);
        }
    }
}
