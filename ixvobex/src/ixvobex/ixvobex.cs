/*
 * Two Windows Forms dialogs. The first loads five per-chapter "enabled" flags from the local
 * database config into checkboxes and writes them back on confirm. The second tracks one user
 * request through static state shared with a background updater thread. That thread polls about
 * once a second, drains queued events under req_lock and detects client-time expiry. It posts a
 * waiting notice every 15 seconds, marshals every UI change through Invoke, and finally closes the
 * form itself once is_form_active is cleared.
 */
using System;
using System.Data;
using System.Drawing;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using System.IO.Compression;
using ICSharpCode.SharpZipLib.Tar;
using System.Collections.Generic;
using ZstdSharp;

namespace ixvobex
{
    /// <summary>
    /// Dialog that edits which output chapters are enabled in the current config held by
    /// RCLocalDbConfig.
    /// </summary>
    public class CFormEpvvSvk : Form
    {
        /// <summary>
        /// Connection handed in by the caller; each load and save builds a fresh RCLocalDbConfig
        /// over it.
        /// </summary>
        public PsDb db_conn;

        private System.ComponentModel.IContainer components = null;
        private Button btnOk;
        private Label label1;
        private CheckBox cb_4512;
        private CheckBox cb_1459;
        private CheckBox cb_407;
        private CheckBox cb_4498;
        private CheckBox cb_550;

        public CFormEpvvSvk(PsDb _db_conn)
        {
            db_conn = _db_conn;
            InitializeComponent();
        }
        /// <summary>
        /// Reads the current config, overwrites the five flags and saves the whole object back. The
        /// key for each checkbox must match the one read in Load, for example cb_1459 with "sz" in
        /// both places, or a flag would round-trip into the wrong chapter.
        /// </summary>
        private void btnOk_Click(object sender, EventArgs e)
        {
            RCLocalDbConfig config = new RCLocalDbConfig(db_conn);
            epvv_workflow.RCSvkRFoivConfig svk_foiv_now = config.get_current_svk_foiv_config();
            svk_foiv_now.set_out_chapter_enabled("sz", cb_1459.Checked);
            svk_foiv_now.set_out_chapter_enabled("tz", cb_4512.Checked);
            svk_foiv_now.set_out_chapter_enabled("wz", cb_550.Checked);
            svk_foiv_now.set_out_chapter_enabled("xz", cb_4498.Checked);
            svk_foiv_now.set_out_chapter_enabled("fz", cb_407.Checked);
            config.set_new_svk_foiv_config(svk_foiv_now);

            DialogResult = DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// Mirrors btnOk_Click, filling each checkbox from the stored flag under the same key.
        /// </summary>
        private void CFormEpvvSvk_Load(object sender, EventArgs e)
        {
            RCLocalDbConfig config = new RCLocalDbConfig(db_conn);
            epvv_workflow.RCSvkRFoivConfig svk_foiv_now = config.get_current_svk_foiv_config();
            cb_1459.Checked = svk_foiv_now.check_out_chapter_enabled("sz");
            cb_4512.Checked = svk_foiv_now.check_out_chapter_enabled("tz");
            cb_407.Checked = svk_foiv_now.check_out_chapter_enabled("fz");
            cb_4498.Checked = svk_foiv_now.check_out_chapter_enabled("xz");
            cb_550.Checked = svk_foiv_now.check_out_chapter_enabled("wz");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.btnOk = new Button();
            this.label1 = new Label();
            this.cb_4512 = new CheckBox();
            this.cb_1459 = new CheckBox();
            this.cb_407 = new CheckBox();
            this.cb_4498 = new CheckBox();
            this.cb_550 = new CheckBox();
            this.SuspendLayout();
            // 
            // btnOk
            // 
            this.btnOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnOk.Location = new Point(180, 299);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(125, 23);
            this.btnOk.TabIndex = 0;
            this.btnOk.Text = "Подтвердить";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(63, 35);
            this.label1.Name = "label1";
            this.label1.Size = new Size(351, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Именование исходящих транспортных архивов в формате РФОИВ:";
            // 
            // cb_4512
            // 
            this.cb_4512.AutoSize = true;
            this.cb_4512.Location = new Point(180, 78);
            this.cb_4512.Name = "cb_4512";
            this.cb_4512.Size = new Size(75, 17);
            this.cb_4512.TabIndex = 2;
            this.cb_4512.Text = "4512-у (tz)";
            this.cb_4512.UseVisualStyleBackColor = true;
            // 
            // cb_1459
            // 
            this.cb_1459.AutoSize = true;
            this.cb_1459.Location = new Point(180, 116);
            this.cb_1459.Name = "cb_1459";
            this.cb_1459.Size = new Size(69, 17);
            this.cb_1459.TabIndex = 3;
            this.cb_1459.Text = "1459 (sz)";
            this.cb_1459.UseVisualStyleBackColor = true;
            // 
            // cb_407
            // 
            this.cb_407.AutoSize = true;
            this.cb_407.Location = new Point(180, 156);
            this.cb_407.Name = "cb_407";
            this.cb_407.Size = new Size(103, 17);
            this.cb_407.TabIndex = 4;
            this.cb_407.Text = "407-п (600-п, fz)";
            this.cb_407.UseVisualStyleBackColor = true;
            // 
            // cb_4498
            // 
            this.cb_4498.AutoSize = true;
            this.cb_4498.Location = new Point(180, 196);
            this.cb_4498.Name = "cb_4498";
            this.cb_4498.Size = new Size(77, 17);
            this.cb_4498.TabIndex = 5;
            this.cb_4498.Text = "4498-у (xz)";
            this.cb_4498.UseVisualStyleBackColor = true;
            // 
            // cb_550
            // 
            this.cb_550.AutoSize = true;
            this.cb_550.Location = new Point(180, 235);
            this.cb_550.Name = "cb_550";
            this.cb_550.Size = new Size(108, 17);
            this.cb_550.TabIndex = 6;
            this.cb_550.Text = "550-п (764-п, wz)";
            this.cb_550.UseVisualStyleBackColor = true;
            // 
            // CFormEpvvSvk
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(512, 334);
            this.Controls.Add(this.cb_550);
            this.Controls.Add(this.cb_4498);
            this.Controls.Add(this.cb_407);
            this.Controls.Add(this.cb_1459);
            this.Controls.Add(this.cb_4512);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.btnOk);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CFormEpvvSvk";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Именование архивов РФОИВ в режиме СВК";
            this.Load += new EventHandler(this.CFormEpvvSvk_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

namespace ixvobex
{
    internal class CFormEvtList : Form
    {
        /// <summary>
        /// Volatile because the UI thread sets and clears it while the updater thread reads it as
        /// its loop condition.
        /// </summary>
        public static volatile bool       is_form_active    = false;
        public static CFormEvtList         form              = null;
        public static RLocker             req_lock          = new RLocker("RCUserReq");
        public static RCUserReq            active_req        = null;
        /// <summary>
        /// Queue of incoming events that the updater thread empties; reads and writes go under
        /// req_lock, and the constructor replaces it with an empty list.
        /// </summary>
        public static List<REventMini>    evt_list          = new List<REventMini>();

        protected string req_caption = "";

        private System.ComponentModel.IContainer components = null;
        private Button btnClose;
        private RichTextBox rtText;

        public class ThrFormEvtUpdater
        {
            /// <summary>
            /// These initializers bind to the static form when the updater is constructed, so the
            /// form constructor must already have run.
            /// </summary>
            private DelegateFormEvtListUpdate d_update = new DelegateFormEvtListUpdate(CFormEvtList.form.d_update_evt_list);
            private DelegateFormBeforeClose d_close = new DelegateFormBeforeClose(CFormEvtList.form.d_close);

            public void start()
            {
                new Thread(th_main).Start();
            }

            /// <summary>
            /// Loop body runs while the form is active. An application stop request also clears the
            /// flag, which ends the loop and closes the window.
            /// </summary>
            protected void th_main()
            {
                DateTime last_update = DateTime.MinValue;
                bool is_terminating = false;
                bool is_expired = false;
                bool is_expired_sended = false;
                bool need_wait_msg = false;
                // Set at thread start and refreshed only when a batch of events is taken; it is
                // the time passed to the expiry check.
                DateTime now = DateTime.Now;
                while (is_form_active)
                {
                    if (TrGlobal.app_stater.is_to_stop())
                    {
                        is_form_active = false;
                    }
                    if (form != null)
                    {
                        need_wait_msg = false;
                        REventMini[] rm = null;
                        lock (req_lock)
                        {
                            if (evt_list.Count > 0)
                            {
                                now = DateTime.Now;
                                rm = evt_list.ToArray();
                                evt_list.Clear();
                            }
                            // Once any event batch has arrived or expiry has been flagged, neither
                            // expiry nor waiting notices are computed again.
                            if (!is_terminating && !is_expired)
                            {
                                if (active_req.is_expired_client_time(now))
                                {
                                    active_req.is_ended = true;
                                    is_expired = true;
                                }
                                else
                                {
                                    // The first pass seeds last_update from the request creation
                                    // time. For a request created at 10:00:00, the first waiting
                                    // notice comes at about 10:00:15, then roughly every 15
                                    // seconds.
                                    if (last_update == DateTime.MinValue)
                                    {
                                        last_update = active_req.dt_create;
                                    }
                                    if (last_update < DateTime.Now - TimeSpan.FromSeconds(15))
                                    {
                                        last_update = DateTime.Now;
                                        need_wait_msg = true;
                                    }
                                }
                            }
                        }
                        if (rm != null)
                        {
                            if (rm.Length > 0)
                            {
                                // The first non-empty batch stops further waiting and expiry
                                // notices, but later batches are still shown.
                                is_terminating = true;
                                form.Invoke(d_update, new object[] { rm, false, false });
                            }
                        }
                        else if (is_expired && !is_expired_sended)
                        {
                            // The expiry notice goes out only once, guarded by is_expired_sended.
                            form.Invoke(d_update, new object[] { null, is_expired, false });
                            is_expired_sended = true;
                        }
                        else if (need_wait_msg)
                        {
                            form.Invoke(d_update, new object[] { null, false, true });
                        }
                    }
                    // Two half-second sleeps with a flag check between them, so a close request is
                    // noticed within about half a second.
                    Thread.Sleep(500);
                    if (!is_form_active)
                    {
                        break;
                    }
                    Thread.Sleep(500);
                }
                // Closing runs on the UI thread. FormClosing then sees is_form_active false and
                // lets the form close.
                form.Invoke(d_close);
                form = null;
            }
        }

        /// <summary>
        /// Signatures the updater passes to Invoke; the arguments are the event batch, the expiry
        /// flag and the waiting flag.
        /// </summary>
        private delegate void DelegateFormEvtListUpdate(REventMini[] new_events, bool show_error, bool show_warn);
        private delegate void DelegateFormEvtListClose();

        /// <summary>
        /// Registers this instance as the static form and stores a new RCUserReq built from the
        /// caller's request. A second open form would take over this shared state.
        /// </summary>
        public CFormEvtList(RCUserReq new_req)
        {
            form = this;
            lock (req_lock)
            {
                active_req = new RCUserReq(new_req);
                evt_list = new List<REventMini>();
                req_caption = active_req.req_title;
            }
            InitializeComponent();
        }

        public void d_close()
        {
            Close();
        }

        /// <summary>
        /// Runs on the UI thread through Invoke in one of three modes: expiry error, waiting notice
        /// or event batch. Each appends to the text and moves the caret to the end so the box
        /// scrolls.
        /// </summary>
        public void d_update_evt_list(REventMini[] new_events, bool show_error, bool show_warn)
        {
            string txt = "";
            int start_pos;
            int end_pos;
            if (show_error)
            {
                // The error line is colored red, then the selection color is set back to black for
                // text appended later.
                txt = DateTime.Now.ToString("HH:mm:ss: ") + "Сервер не ответил на запрос. Возможно он занят другими задачами, попробуйте позже...\r\n";
                start_pos = rtText.TextLength;
                end_pos = start_pos + txt.Length;
                rtText.Text += txt;
                rtText.Select(start_pos, end_pos);
                rtText.SelectionColor = Color.Red;
                rtText.Select(rtText.TextLength - 1, 0);
                rtText.ScrollToCaret();
                rtText.SelectionColor = Color.Black;
                return;
            }
            if (show_warn)
            {
                txt = DateTime.Now.ToString("HH:mm:ss: ") + "Ожидаем ответа сервера...\r\n";
                rtText.Text += txt;
                rtText.Select(rtText.TextLength - 1, 0);
                rtText.ScrollToCaret();
                return;
            }
            // In this mode new_events is non-null, because the updater passes null only together
            // with one of the flags.
            for (int i = 0; i < new_events.Length; i++)
            {
                txt += new_events[i].get_short_log_str();
                txt += "\r\n";
            }
            start_pos = rtText.TextLength;
            end_pos = start_pos + txt.Length;
            rtText.Text += txt;
            // Guards the caret move, since TextLength - 1 would be -1 on an empty box.
            if (rtText.TextLength > 0)
            {
                rtText.Select(start_pos, end_pos);
                rtText.SelectionColor = Color.Black;
                rtText.Select(rtText.TextLength - 1, 0);
                rtText.ScrollToCaret();
            }
        }

        private void CFormEvtList_Load(object sender, EventArgs e)
        {
            // Must be set before the thread starts, or its while loop would end at once and close
            // the form.
            is_form_active = true;
            Text = req_caption;
            new ThrFormEvtUpdater().start();
        }

        /// <summary>
        /// While active, every close is cancelled. If the request has not ended, the user must
        /// confirm. Clearing the flag lets the updater thread leave its loop and close the form,
        /// and that second FormClosing passes because the flag is now false.
        /// </summary>
        private void CFormEvtList_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (is_form_active)
            {
                e.Cancel = true;
                bool is_test_ended = false;
                lock (req_lock)
                {
                    is_test_ended = active_req.is_ended;
                }
                if (!is_test_ended)
                {
                    if (!base_utils.ShowUserQuestion("Текушая операция ещё не завершена, уверены, что хотите закрыть окно?", true))
                    {
                        return;
                    }
                }
                is_form_active = false;
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            // Goes through the same FormClosing path as the window's own close box.
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CFormEvtList));
            this.btnClose = new Button();
            this.rtText = new RichTextBox();
            this.SuspendLayout();
            // 
            // btnClose
            // 
            this.btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnClose.Location = new Point(633, 420);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(75, 23);
            this.btnClose.TabIndex = 1;
            this.btnClose.Text = "Закрыть";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new EventHandler(this.btnClose_Click);
            // 
            // rtText
            // 
            this.rtText.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.rtText.Location = new Point(2, 3);
            this.rtText.Name = "rtText";
            this.rtText.Size = new Size(717, 411);
            this.rtText.TabIndex = 2;
            this.rtText.Text = "";
            // 
            // CFormEvtList
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(720, 449);
            this.Controls.Add(this.rtText);
            this.Controls.Add(this.btnClose);
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.MinimizeBox = false;
            this.Name = "CFormEvtList";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "CFormEvtList";
            this.FormClosing += new FormClosingEventHandler(this.CFormEvtList_FormClosing);
            this.Load += new EventHandler(this.CFormEvtList_Load);
            this.ResumeLayout(false);
        }
    }
}
