/*
 * Modal dialog that collects local file paths and queues them through RDbFilesFactory.send_files
 * for the receiver chosen in a combo box. The constructor fills the combo, which stays locked to
 * the given receiver unless selection is allowed. Send reads the receiver back from the combo
 * text, queues the files, logs a user event listing them and closes with OK. If the send fails,
 * the exception message is shown and the dialog stays open with its list intact.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ixvobex
{
    /// <summary>
    /// Отправка файлов через очередь БД (RDbFilesFactory.send_files) выбранному получателю.
    /// allow_receiver_sel разрешает выбрать любого получателя из enum_all_receivers.
    /// </summary>
    internal class CFormSendFiles : Form
    {
        protected RDbFilesFactory.EDbFileAbonents receiver;
        protected PsDb db_conn;
        protected bool allow_receiver_sel;

        public CFormSendFiles(RDbFilesFactory.EDbFileAbonents _receiver, PsDb _db_conn, bool _allow_receiver_sel)
        {
            InitializeComponent();
            receiver = _receiver;
            db_conn = _db_conn;
            allow_receiver_sel = _allow_receiver_sel;

            // Without selection rights, this list starts empty, so only the given receiver ends up
            // in the combo.
            List<RDbFilesFactory.EDbFileAbonents> recvs = new List<RDbFilesFactory.EDbFileAbonents>();
            if (allow_receiver_sel)
            {
                recvs = RDbFilesFactory.enum_all_receivers();
            }
            // Makes sure the given receiver is present, placing it first when the full list lacks
            // it, so the SelectedItem assignment below finds a match.
            if (!recvs.Contains(receiver))
            {
                recvs.Insert(0, receiver);
            }
            for (int i = 0; i < recvs.Count; i++)
            {
                cmbReceiver.Items.Add(RDbFilesFactory.db_files_ab_to_string(recvs[i]));
            }
            // Selection is by display string because the combo holds strings rather than enum
            // values; btnSend_Click converts the string back.
            cmbReceiver.SelectedItem = RDbFilesFactory.db_files_ab_to_string(receiver);
            cmbReceiver.Enabled = allow_receiver_sel;
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Multiselect = true;
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                for (int i = 0; i < dlg.FileNames.Length; i++)
                {
                    // Paths already in the list are skipped, so picking a file twice queues it
                    // only once.
                    if (!lbFiles.Items.Contains(dlg.FileNames[i]))
                    {
                        lbFiles.Items.Add(dlg.FileNames[i]);
                    }
                }
            }
        }

        private void btnRemove_Click(object sender, EventArgs e)
        {
            // Removes from the highest selected index down; going upward would shift later indices
            // after each removal and delete the wrong rows.
            for (int i = lbFiles.SelectedIndices.Count - 1; i >= 0; i--)
            {
                lbFiles.Items.RemoveAt(lbFiles.SelectedIndices[i]);
            }
        }

        private void btnSend_Click(object sender, EventArgs e)
        {
            if (lbFiles.Items.Count == 0)
            {
                base_utils.ShowErrorMessage("Не выбраны файлы на отправку!", "");
                return;
            }
            List<string> files = new List<string>();
            for (int i = 0; i < lbFiles.Items.Count; i++)
            {
                files.Add(lbFiles.Items[i].ToString());
            }
            RDbFilesFactory.EDbFileAbonents recv = RDbFilesFactory.string_to_db_files_ab(cmbReceiver.SelectedItem as string);
            try
            {
                string f_group_id;
                new RDbFilesFactory(db_conn).send_files(recv, files, out f_group_id, "", TrGlobal.user_sess_name);
            }
            catch (Exception exc)
            {
                base_utils.ShowErrorMessage(exc.Message, "");
                return;
            }
            // Logged only after send_files returns without throwing; the detail text holds one
            // path per line.
            new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER,
                "Файлы (" + files.Count.ToString() + ") поставлены в очередь на отправку: " + RDbFilesFactory.db_files_ab_to_string(recv),
                string.Join("\r\n", files)).log();
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        private Label lbReceiver;
        private ComboBox cmbReceiver;
        private ListBox lbFiles;
        private Button btnAdd;
        private Button btnRemove;
        private Button btnSend;
        private Button btnCancel;

        private void InitializeComponent()
        {
            this.lbReceiver = new System.Windows.Forms.Label();
            this.cmbReceiver = new System.Windows.Forms.ComboBox();
            this.lbFiles = new System.Windows.Forms.ListBox();
            this.btnAdd = new System.Windows.Forms.Button();
            this.btnRemove = new System.Windows.Forms.Button();
            this.btnSend = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lbReceiver
            // 
            this.lbReceiver.AutoSize = true;
            this.lbReceiver.Location = new System.Drawing.Point(8, 12);
            this.lbReceiver.Name = "lbReceiver";
            this.lbReceiver.TabIndex = 0;
            this.lbReceiver.Text = "Получатель:";
            // 
            // cmbReceiver
            // 
            this.cmbReceiver.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbReceiver.Location = new System.Drawing.Point(96, 8);
            this.cmbReceiver.Name = "cmbReceiver";
            this.cmbReceiver.Size = new System.Drawing.Size(376, 21);
            this.cmbReceiver.TabIndex = 1;
            // 
            // lbFiles
            // 
            this.lbFiles.HorizontalScrollbar = true;
            this.lbFiles.Location = new System.Drawing.Point(8, 40);
            this.lbFiles.Name = "lbFiles";
            this.lbFiles.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
            this.lbFiles.Size = new System.Drawing.Size(464, 212);
            this.lbFiles.TabIndex = 2;
            // 
            // btnAdd
            // 
            this.btnAdd.Location = new System.Drawing.Point(8, 262);
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.Size = new System.Drawing.Size(100, 25);
            this.btnAdd.TabIndex = 3;
            this.btnAdd.Text = "Добавить...";
            this.btnAdd.UseVisualStyleBackColor = true;
            this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
            // 
            // btnRemove
            // 
            this.btnRemove.Location = new System.Drawing.Point(114, 262);
            this.btnRemove.Name = "btnRemove";
            this.btnRemove.Size = new System.Drawing.Size(100, 25);
            this.btnRemove.TabIndex = 4;
            this.btnRemove.Text = "Убрать";
            this.btnRemove.UseVisualStyleBackColor = true;
            this.btnRemove.Click += new System.EventHandler(this.btnRemove_Click);
            // 
            // btnSend
            // 
            this.btnSend.Location = new System.Drawing.Point(296, 262);
            this.btnSend.Name = "btnSend";
            this.btnSend.Size = new System.Drawing.Size(85, 25);
            this.btnSend.TabIndex = 5;
            this.btnSend.Text = "Отправить";
            this.btnSend.UseVisualStyleBackColor = true;
            this.btnSend.Click += new System.EventHandler(this.btnSend_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(387, 262);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(85, 25);
            this.btnCancel.TabIndex = 6;
            this.btnCancel.Text = "Отмена";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // CFormSendFiles
            // 
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(480, 296);
            this.Controls.Add(this.lbReceiver);
            this.Controls.Add(this.cmbReceiver);
            this.Controls.Add(this.lbFiles);
            this.Controls.Add(this.btnAdd);
            this.Controls.Add(this.btnRemove);
            this.Controls.Add(this.btnSend);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CFormSendFiles";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Отправка файлов";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
