/*
 * Drives the main window end to end against the fixture's database. RunUi runs it on a UI thread,
 * and nested Poll timers wait for the program's global data to load before acting on controls. The
 * first test seeds one outgoing ESVT document row in SQL, presses the toolbar's archive button,
 * confirms the dialog and records the progress window's title, then counts the rows queued in
 * s_user_reqs. The second copies the shipped task list into the work folder, opens the operation
 * editor for an EPVV operation, reads its task combo, and checks the events journal for the load
 * warning. Both run the window from the work folder and restore the old folder only after the
 * worker thread has ended.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Npgsql;
using Xunit;

namespace ixvobex.Tests
{
    public partial class WindowTests
    {
        /// <summary>
        /// 4512 "pre-send" list with one outgoing document: the toolbar's "Сформировать архивы"
        /// asks for confirmation, queues its s_user_reqs row and shows the progress window
        /// (CFormEvtList) with the request's title.
        /// </summary>
        [Fact]
        public void MainWindow_4512MakeArchives_QueuesRequestAndShowsProgress()
        {
            RPsDbConfig dc = fx.DbConfig(fx.DbName);
            // Pooling=false makes disposing the connection close the server session, so no idle
            // session is left on the test database.
            string cs = "Host=" + WindowDbFixture.Host + ";Port=" + WindowDbFixture.Port + ";Username=" + WindowDbFixture.User +
                ";Password=" + WindowDbFixture.Pwd + ";Database=" + fx.DbName + ";Pooling=false";
            using (NpgsqlConnection c = new NpgsqlConnection(cs))
            {
                c.Open();
                // an outgoing ESVT document ready to send, as register_doc_file_db leaves it
                using (NpgsqlCommand cmd = new NpgsqlCommand("INSERT INTO s_4512_files(file_id, f_short_name, f_size, f_path, io_type, doc_internal_type, doc_type, " +
                    "doc_internal_state, _fname_hash32, doc_date, dt_create) VALUES(nextval('s_4512_files_id_seq'), @n, 10, @p, 0, @it, @t, @st, 1, @d, @d); " +
                    "SELECT nextval('f4512_sending_state_seq')", c))
                {
                    cmd.Parameters.AddWithValue("n", "ESVT_0001.xml");
                    // The file path is the work folder, the same folder the window is started from
                    // below.
                    cmd.Parameters.AddWithValue("p", fx.WorkDir);
                    cmd.Parameters.AddWithValue("it", (int)EDoc4512InternalType.DOC_TYPE_4512_OUT_DOC);
                    cmd.Parameters.AddWithValue("t", EDoc4512Type.DOC_TYPE_4512_ESVT);
                    cmd.Parameters.AddWithValue("st", (int)CE4512DocState.DOC_PROC_STATE_TO_SEND);
                    // Both dates are today, as is the date at the end of the expected progress
                    // title.
                    cmd.Parameters.AddWithValue("d", DateTime.Today);
                    cmd.ExecuteNonQuery();
                }
            }

            string progress_title = null;
            long queued = -1;
            List<string> boxes = null;
            string old_dir = Directory.GetCurrentDirectory();
            try
            {
                Directory.SetCurrentDirectory(fx.WorkDir);
                RunUi(() =>
                {
                    CFormIxvoBex form = new CFormIxvoBex();
                    ToolStripButton btn = Field<ToolStripButton>(form, "toolBtnEx1");
                    DateTime until = DateTime.Now.AddSeconds(40);
                    // Answers Yes to every message box, including the close question asserted at
                    // the end, and records each text.
                    using (MessageBoxWatcher mb = new MessageBoxWatcher(DialogResult.Yes))
                    {
                        // Until the global data is loaded this keeps polling; once the 40 s
                        // deadline has passed it stops without pressing anything.
                        Poll(() =>
                        {
                            if (TrGlobal.f_data_global == null || TrGlobal.f_data_global.not_loaded())
                                return DateTime.Now > until;
                            // the messages page, folder "4512 / pre-send" (what a click on it sets)
                            Ctl<TabControl>(form, "tab_main_tree").SelectedIndex = 1;
                            TrGlobal.global_options.set_tab_mode(CRIntOptions.EnMainTabMode.TAB_MODE_4512_PRESEND);
                            // Waits for the toolbar button to become visible with the archive
                            // caption, which follows the tab mode set above; past the deadline it
                            // goes on anyway.
                            Poll(() =>
                            {
                                if ((!btn.Visible || btn.Text != "Сформировать архивы") && DateTime.Now < until)
                                    return false;
                                // Registered before the click below, because the click may not
                                // return until the confirmation is closed; WinForms timers keep
                                // ticking inside a modal loop.
                                Poll(() =>
                                {
                                    // Each tick presses OK on the confirmation if it is shown,
                                    // then waits for the progress window.
                                    CForm4512Confirmation cf = Application.OpenForms.OfType<CForm4512Confirmation>().FirstOrDefault();
                                    if (cf != null && cf.Visible)
                                        Ctl<Button>(cf, "btnOk").PerformClick();
                                    CFormEvtList ev = Application.OpenForms.OfType<CFormEvtList>().FirstOrDefault();
                                    if ((ev == null || !ev.Visible) && DateTime.Now < until)
                                        return false;
                                    if (ev != null)
                                    {
                                        progress_title = ev.Text;
                                        ev.Close();
                                    }
                                    return true;
                                });
                                btn.PerformClick();
                                // Runs once the click returns, which ends Application.Run below.
                                form.Close();
                                return true;
                            });
                            return true;
                        });
                        // None of the polls above tick until this message loop is running.
                        Application.Run(form);
                        boxes = mb.Texts;
                    }
                });
            }
            finally
            {
                // The worker thread lives in TrGlobal.int_tr, shared with later tests, so it must
                // have ended before the folder is restored and the database is read.
                WaitThreadsEnded();
                Directory.SetCurrentDirectory(old_dir);
            }
            PsDb db = new PsDb();
            db.connect(dc, false, 1);
            // A single click must have queued exactly one request.
            queued = db.do_scalar_query("SELECT COUNT(*) FROM s_user_reqs");
            db.disconnect();

            Assert.Equal(1, queued);
            Assert.Equal("Формирование архивов ЭСВТ - " + DateTime.Today.ToShortDateString(), progress_title);
            // only the question on closing the unfinished request
            Assert.Equal(new[] { "Текушая операция ещё не завершена, уверены, что хотите закрыть окно?" }, boxes);
        }

        /// <summary>
        /// Started in a folder holding the shipped EPVV task list, the window loads it without the
        /// task-table warning, and the operation editor of an EPVV operation (opened as the rule
        /// editor opens it) offers its tasks as "[code] name".
        /// </summary>
        [Fact]
        public void MainWindow_LoadsEpvvTasks_AndOpEditorListsThem()
        {
            // The window loads the task list from its current folder, which becomes the work
            // folder below; true lets the copy overwrite an existing file.
            File.Copy(Path.Combine(fx.BinDir, "tasks_ref_p5.csv"), Path.Combine(fx.WorkDir, "tasks_ref_p5.csv"), true);
            // the editor also lists the transport module's accounts (tr_nodes), read through 003
            RcTranCore.DbCaller.SetConfig(ProgramDb.TranConfig(fx.DbName));

            PsDb db = new PsDb();
            db.connect(fx.DbConfig(fx.DbName), false, 1);
            // Only events after this id are counted at the end, so journal entries from earlier
            // tests in this class do not count.
            long last_evt = db.do_scalar_query("SELECT COALESCE(MAX(evt_id), 0) FROM s_events");
            List<string> offered = null;
            string old_dir = Directory.GetCurrentDirectory();
            try
            {
                Directory.SetCurrentDirectory(fx.WorkDir);
                RunUi(() =>
                {
                    CFormIxvoBex form = new CFormIxvoBex();
                    DateTime until = DateTime.Now.AddSeconds(40);
                    Poll(() =>
                    {
                        // Unlike the first test, this goes on to open the editor even if the data
                        // never loaded before the deadline.
                        if ((TrGlobal.f_data_global == null || TrGlobal.f_data_global.not_loaded()) && DateTime.Now < until)
                            return false;
                        CFormRuleOpEdit dlg = new CFormRuleOpEdit();
                        dlg.op_n_pos = 1;
                        // These are the same arguments the fixture used to save its outgoing rule.
                        dlg.whole_rule = new RCRule(WindowDbFixture.RuleOut, EnRuleType.RULE_TYPE_OUT, 2, 0);
                        dlg.operation = RCRuleOperationBase.create_op_by_name("EPVV_OUT");
                        // ShowAndDo reads the combo from a 50 ms timer inside the dialog's modal
                        // loop, then closes the dialog so ShowDialog returns.
                        ShowAndDo(dlg, () =>
                        {
                            offered = Ctl<ComboBox>(dlg, "cmbParam04").Items.Cast<object>().Select(o => o.ToString()).ToList();
                            dlg.Close();
                        });
                        form.Close();
                        return true;
                    });
                    Application.Run(form);
                });
            }
            finally
            {
                WaitThreadsEnded();
                Directory.SetCurrentDirectory(old_dir);
            }
            // The warning text must not appear in any event written during this run.
            long warned = db.do_scalar_query("SELECT COUNT(*) FROM s_events WHERE info_short = 'Ошибка загрузки справочника задач ЕПВВ!' AND evt_id > " + last_evt);
            db.disconnect();

            Assert.Equal(0, warned);
            Assert.Contains("[Zadacha_155] Представление отчетности КО в Банк России", offered);
            Assert.Contains("[Zadacha_261] Zadacha_261", offered);
            // The count covers every item in the combo, not just the two checked above.
            Assert.Equal(16, offered.Count);
        }
    }
}
