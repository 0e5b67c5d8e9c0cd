using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Npgsql;
using Xunit;

namespace ixvobex.Tests
{
    /// <summary>
    /// The windows share the program's statics (TrGlobal, the current folder) and the main window's
    /// error path calls Application.Exit, which closes every open form of the process; so these
    /// tests run alone, after the parallel ones.
    /// </summary>
    [CollectionDefinition("ixvobex.Windows", DisableParallelization = true)]
    public class WindowsCollection
    {
    }

    /// <summary>
    /// A database made as the README makes it (ProgramDb: 003's tables, then the shipped
    /// pg_svk_create.scr through create_new_db), holding one incoming and one outgoing rule, and a work
    /// folder whose rsvk_conf.xml names it.
    /// </summary>
    public sealed class WindowDbFixture : IDisposable
    {
        public readonly string DbName = "ixvobex_win_" + Guid.NewGuid().ToString("N").Substring(0, 10);
        public readonly string WorkDir;
        public readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;
        public const string RuleIn = "Входящее правило окна";
        public const string RuleOut = "Исходящее правило окна";

        static string Env(string name, string def)
        {
            string v = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(v) ? def : v;
        }

        public static string Host { get { return Env("RCT_PGHOST", "127.0.0.1"); } }
        public static string Port { get { return Env("RCT_PGPORT", "5432"); } }
        public static string User { get { return Env("RCT_PGUSER", "backend"); } }
        public static string Pwd { get { return Env("RCT_PGPASSWORD", "backend"); } }

        internal RPsDbConfig DbConfig(string db)
        {
            RPsDbConfig dc = new RPsDbConfig();
            dc.ip_str = Host + ":" + Port;
            dc.db_str = db;
            dc.user_str = User;
            dc.pwd_str = Pwd;
            dc.encoding_str = "UTF8";
            return dc;
        }

        public WindowDbFixture()
        {
            WorkDir = Path.Combine(Path.GetTempPath(), DbName);
            Directory.CreateDirectory(WorkDir);
            File.Copy(Path.Combine(BinDir, "pg_svk_create.scr"), Path.Combine(WorkDir, "pg_svk_create.scr"));
            string conf = File.ReadAllText(Path.Combine(BinDir, "rsvk_conf.xml"))
                .Replace("<DbName>ixvobex</DbName>", "<DbName>" + DbName + "</DbName>")
                .Replace("<DbHostAddr>127.0.0.1</DbHostAddr>", "<DbHostAddr>" + Host + ":" + Port + "</DbHostAddr>")
                .Replace("<DbUserName>backend</DbUserName>", "<DbUserName>" + User + "</DbUserName>")
                .Replace("<DbUserPwd>backend</DbUserPwd>", "<DbUserPwd>" + Pwd + "</DbUserPwd>");
            File.WriteAllText(Path.Combine(WorkDir, "rsvk_conf.xml"), conf);

            // As the README: 003's tables, then the script (create_new_db).
            TrGlobal.StrExeDir = WorkDir;
            Assert.Equal("", ProgramDb.Create(DbConfig(DbName)));

            // Two rules stored as the rule editor stores them.
            PsDb db = new PsDb();
            db.connect(DbConfig(DbName), false, 1);
            RCRule r_in = new RCRule(RuleIn, EnRuleType.RULE_TYPE_IN, 1, 0);
            r_in.add_op_back(new RCRuleOpBox(new RCRuleOperationFCopy(), 1, ""));
            r_in.save_to_db(db);
            RCRule r_out = new RCRule(RuleOut, EnRuleType.RULE_TYPE_OUT, 2, 0);
            r_out.add_op_back(new RCRuleOpBox(new RCRuleOperationFCopy(), 1, ""));
            r_out.save_to_db(db);
            db.disconnect();
        }

        public void Dispose()
        {
            NpgsqlConnection.ClearAllPools();
            string cs = "Host=" + Host + ";Port=" + Port + ";Username=" + User + ";Password=" + Pwd + ";Database=postgres;Pooling=false";
            using (NpgsqlConnection c = new NpgsqlConnection(cs))
            {
                c.Open();
                using (NpgsqlCommand cmd = new NpgsqlCommand("DROP DATABASE IF EXISTS \"" + DbName + "\" WITH (FORCE)", c))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            try { Directory.Delete(WorkDir, true); } catch (IOException) { }
        }
    }

    [Collection("ixvobex.Windows")]
    public partial class WindowTests : IClassFixture<WindowDbFixture>
    {
        readonly WindowDbFixture fx;

        public WindowTests(WindowDbFixture fixture)
        {
            fx = fixture;
        }

        // ---------------------------------------------------------------- helpers

        /// <summary>
        /// Runs body on its own STA thread (each test gets a fresh message queue, so the
        /// Application.Exit of one test does not end the dialogs of the next) and rethrows its
        /// failure here.
        /// </summary>
        static void RunUi(Action body, int timeout_ms = 90000)
        {
            Exception err = null;
            // An exception inside an event handler goes to Application.ThreadException instead of
            // the caller; it fails the test too.
            System.Threading.ThreadExceptionEventHandler on_ui_exc = (s, e) => { if (err == null) err = e.Exception; };
            Thread t = new Thread(() =>
            {
                Application.ThreadException += on_ui_exc;
                try { body(); }
                catch (Exception e) { if (err == null) err = e; }
                finally { Application.ThreadException -= on_ui_exc; }
            });
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            Assert.True(t.Join(timeout_ms), "the window thread did not finish");
            if (err != null)
                ExceptionDispatchInfo.Capture(err).Throw();
        }

        /// <summary>
        /// Answers every MessageBox the code shows on this thread (base_utils.ShowErrorMessage and
        /// friends block in a modal loop) and records its text.
        /// </summary>
        sealed class MessageBoxWatcher : IDisposable
        {
            public readonly List<string> Texts = new List<string>();
            readonly HashSet<Form> answered = new HashSet<Form>();
            readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

            public MessageBoxWatcher(DialogResult answer)
            {
                timer.Interval = 100;
                timer.Tick += (s, e) =>
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    {
                        if (f.GetType().Name != "MessageBoxForm" || !f.Visible || answered.Contains(f))
                            continue;
                        answered.Add(f);
                        FieldInfo fi = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        Texts.Add(fi != null ? (string)fi.GetValue(f) : f.Text);
                        f.DialogResult = answer;
                    }
                };
                timer.Start();
            }

            public void Dispose()
            {
                timer.Stop();
                timer.Dispose();
            }
        }

        /// <summary>
        /// Shows dlg modally and, once it is up, runs user (what the user does in it).
        /// </summary>
        static DialogResult ShowAndDo(Form dlg, Action user)
        {
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = 50;
            t.Tick += (s, e) =>
            {
                t.Stop();
                user();
            };
            t.Start();
            DialogResult res = dlg.ShowDialog();
            t.Dispose();
            return res;
        }

        /// <summary>
        /// Calls step every 200 ms on the window's thread until it returns true.
        /// </summary>
        static System.Windows.Forms.Timer Poll(Func<bool> step)
        {
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = 200;
            t.Tick += (s, e) =>
            {
                t.Stop();
                if (!step())
                    t.Start();
            };
            t.Start();
            return t;
        }

        static T Ctl<T>(Control root, string name) where T : Control
        {
            return (T)root.Controls.Find(name, true).Single();
        }

        static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(o);
        }

        static List<string> AllNodeTexts(TreeNodeCollection nodes)
        {
            List<string> res = new List<string>();
            foreach (TreeNode n in nodes)
            {
                res.Add(n.Text);
                res.AddRange(AllNodeTexts(n.Nodes));
            }
            return res;
        }

        static void WaitThreadsEnded()
        {
            DateTime until = DateTime.Now.AddSeconds(10);
            while (TrGlobal.int_tr != null && TrGlobal.int_tr.get_thread_state() != EThreadState.THREAD_ENDED && DateTime.Now < until)
                Thread.Sleep(100);
        }

        // ---------------------------------------------------------------- main window

        /// <summary>
        /// Program.Main's window started on the work folder: Load reads rsvk_conf.xml and starts the
        /// threads, RCIntTr reads the rules and has the form redraw the rules tree, RCTimerTr fills
        /// the events journal; closing the window stops the threads, and the worker thread closes it
        /// for good (FormFinalClose).
        /// </summary>
        [Fact]
        public void MainWindow_Start_ShowsDbRulesInTree_AndCloseStopsThreads()
        {
            List<string> tree = null;
            List<string> boxes = null;
            bool closed = false;
            int evt_cells = -1, evt_columns = -2;
            string old_dir = Directory.GetCurrentDirectory();
            try
            {
                Directory.SetCurrentDirectory(fx.WorkDir);
                RunUi(() =>
                {
                    CFormIxvoBex form = new CFormIxvoBex();
                    TreeView tr = Ctl<TreeView>(form, "treeRules");
                    ListView evts = Ctl<ListView>(form, "MainEvtList");
                    DateTime until = DateTime.Now.AddSeconds(40);
                    using (MessageBoxWatcher mb = new MessageBoxWatcher(DialogResult.OK))
                    {
                        Poll(() =>
                        {
                            List<string> texts = AllNodeTexts(tr.Nodes);
                            if ((!texts.Contains(WindowDbFixture.RuleIn) || evts.VirtualListSize == 0) && DateTime.Now < until)
                                return false;
                            tree = texts;
                            if (evts.VirtualListSize > 0)
                            {
                                evt_cells = evts.Items[0].SubItems.Count;
                                evt_columns = evts.Columns.Count;
                            }
                            form.Close();
                            return true;
                        });
                        Application.Run(form);
                        boxes = mb.Texts;
                    }
                    closed = form.IsDisposed;
                });
            }
            finally
            {
                WaitThreadsEnded();
                Directory.SetCurrentDirectory(old_dir);
            }

            Assert.Empty(boxes);
            Assert.Contains("Правила", tree);
            Assert.Contains("Входящие", tree);
            Assert.Contains("Исходящие", tree);
            Assert.Contains(WindowDbFixture.RuleIn, tree);
            Assert.Contains(WindowDbFixture.RuleOut, tree);
            // The events journal (RCTimerTr) shows the start events in the filter's columns.
            Assert.Equal(evt_columns, evt_cells);
            Assert.True(closed);
            Assert.True(TrGlobal.is_worker_ended);
            Assert.Equal(EThreadState.THREAD_ENDED, TrGlobal.int_tr.get_thread_state());
        }

        /// <summary>
        /// What the settings window showed when the main window's settings button opened it.
        /// </summary>
        sealed class SettingsSeen
        {
            public bool opened;
            public string db_text, ip_text, user_text;
            public List<string> pages;
            public List<string> boxes;
        }

        /// <summary>
        /// Starts the main window in dir; once ready() holds (or after 40 s) presses its settings
        /// button, reads the settings window and closes it, then closes the main window.
        /// </summary>
        static SettingsSeen OpenSettingsFromMainWindow(string dir, Func<bool> ready)
        {
            SettingsSeen seen = new SettingsSeen();
            Exception ui_err = null;
            string old_dir = Directory.GetCurrentDirectory();
            try
            {
                Directory.SetCurrentDirectory(dir);
                RunUi(() =>
                {
                    CFormIxvoBex form = new CFormIxvoBex();
                    DateTime until = DateTime.Now.AddSeconds(40);
                    using (MessageBoxWatcher mb = new MessageBoxWatcher(DialogResult.OK))
                    {
                        Poll(() =>
                        {
                            if (!ready() && DateTime.Now < until)
                                return false;
                            Poll(() =>
                            {
                                CFormWerba w = Application.OpenForms.OfType<CFormWerba>().FirstOrDefault();
                                if (w == null || !w.Visible)
                                    return false;
                                seen.opened = true;
                                seen.db_text = Ctl<ComboBox>(w, "cmb_db_str").Text;
                                seen.ip_text = Ctl<ComboBox>(w, "cmb_ip_str").Text;
                                seen.user_text = Ctl<ComboBox>(w, "cmb_user_str").Text;
                                seen.pages = Ctl<TreeView>(w, "treeMainSettings").Nodes.Cast<TreeNode>().Select(n => n.Text).ToList();
                                w.Close();
                                return true;
                            });
                            try
                            {
                                Field<ToolStripButton>(form, "tool_btn_settings").PerformClick();
                            }
                            catch (Exception e)
                            {
                                ui_err = e;
                            }
                            form.Close();
                            return true;
                        });
                        Application.Run(form);
                        seen.boxes = mb.Texts;
                    }
                    if (ui_err != null)
                        ExceptionDispatchInfo.Capture(ui_err).Throw();
                });
            }
            finally
            {
                WaitThreadsEnded();
                Directory.SetCurrentDirectory(old_dir);
            }
            return seen;
        }

        /// <summary>
        /// The settings button of the main window opens CFormWerba, whose Load fills the database
        /// page from the current settings and, with the database loaded, lists the setting pages.
        /// </summary>
        [Fact]
        public void MainWindow_SettingsButton_OpensSettingsWithDbPage()
        {
            SettingsSeen seen = OpenSettingsFromMainWindow(fx.WorkDir,
                () => TrGlobal.f_data_global != null && !TrGlobal.f_data_global.not_loaded());

            Assert.Empty(seen.boxes);
            Assert.True(seen.opened);
            Assert.Equal(fx.DbName, seen.db_text);
            Assert.Equal(WindowDbFixture.Host + ":" + WindowDbFixture.Port, seen.ip_text);
            Assert.Equal(WindowDbFixture.User, seen.user_text);
            Assert.True(seen.pages.Count > 1, "pages: " + string.Join(", ", seen.pages));
        }

        /// <summary>
        /// First start, the database named in rsvk_conf.xml does not exist yet: the main window
        /// still comes up, and its settings window offers only the database page.
        /// </summary>
        [Fact]
        public void MainWindow_WithoutDatabase_SettingsOffersOnlyDbPage()
        {
            string dir = Path.Combine(fx.WorkDir, "nodb");
            Directory.CreateDirectory(dir);
            string missing_db = fx.DbName + "_none";
            File.WriteAllText(Path.Combine(dir, "rsvk_conf.xml"),
                File.ReadAllText(Path.Combine(fx.WorkDir, "rsvk_conf.xml")).Replace("<DbName>" + fx.DbName + "</DbName>", "<DbName>" + missing_db + "</DbName>"));
            DateTime started = DateTime.Now;
            SettingsSeen seen = OpenSettingsFromMainWindow(dir, () => DateTime.Now > started.AddSeconds(3));

            Assert.Empty(seen.boxes);
            Assert.True(seen.opened);
            Assert.Equal(missing_db, seen.db_text);
            Assert.Equal(1, seen.pages.Count);
        }

        /// <summary>
        /// Without rsvk_conf.xml in the program's folder, Load shows the error and closes the
        /// window; no worker thread is started.
        /// </summary>
        [Fact]
        public void MainWindow_MissingConfig_ShowsErrorAndCloses()
        {
            string empty = Path.Combine(fx.WorkDir, "empty");
            Directory.CreateDirectory(empty);
            List<string> boxes = null;
            bool closed = false;
            string old_dir = Directory.GetCurrentDirectory();
            TrGlobal.global_options = null;
            TrGlobal.int_tr = null;
            try
            {
                Directory.SetCurrentDirectory(empty);
                RunUi(() =>
                {
                    CFormIxvoBex form = new CFormIxvoBex();
                    using (MessageBoxWatcher mb = new MessageBoxWatcher(DialogResult.OK))
                    {
                        Application.Run(form);
                        boxes = mb.Texts;
                    }
                    closed = form.IsDisposed;
                }, 30000);
            }
            finally
            {
                Directory.SetCurrentDirectory(old_dir);
            }

            Assert.Single(boxes);
            Assert.Contains("rsvk_conf.xml", boxes[0]);
            Assert.Contains("не найден", boxes[0]);
            Assert.True(closed);
            Assert.Null(TrGlobal.int_tr);
        }

        // ---------------------------------------------------------------- dialogs

        /// <summary>
        /// The rule schedule's "add time" dialog returns the time set in it as "HH:mm".
        /// </summary>
        [Fact]
        public void SelTime_SingleTime_ReturnsChosenTime()
        {
            DialogResult res = DialogResult.None;
            string st = null;
            RunUi(() =>
            {
                CFormSelTime dlg = new CFormSelTime();
                dlg.spacing_mode = false;
                res = ShowAndDo(dlg, () =>
                {
                    Ctl<DateTimePicker>(dlg, "dtTime").Value = DateTime.Today.AddHours(14).AddMinutes(35);
                    Ctl<Button>(dlg, "btnOk").PerformClick();
                });
                st = dlg.res_st;
            });
            Assert.Equal(DialogResult.OK, res);
            Assert.Equal("14:35", st);
        }

        /// <summary>
        /// In interval mode only the day groups ticked come back, with the times and the "except"
        /// flag; with no group ticked OK is refused with a message and the dialog stays open.
        /// </summary>
        [Fact]
        public void SelTime_Spacing_ReturnsTickedGroupsOnly_AndRefusesNone()
        {
            DialogResult res = DialogResult.None;
            List<string> boxes = null;
            bool open_after_empty_ok = false;
            RCScheduleDaySpacing pn = null, frd = null, preh = null;
            RunUi(() =>
            {
                CFormSelTime dlg = new CFormSelTime();
                dlg.spacing_mode = true;
                using (MessageBoxWatcher mb = new MessageBoxWatcher(DialogResult.OK))
                {
                    res = ShowAndDo(dlg, () =>
                    {
                        Ctl<Button>(dlg, "btnOk").PerformClick();
                        open_after_empty_ok = dlg.Visible;
                        Ctl<CheckBox>(dlg, "cbFrd").Checked = true;
                        Ctl<DateTimePicker>(dlg, "dtFrdFrom").Value = DateTime.Today.AddHours(9).AddMinutes(15);
                        Ctl<DateTimePicker>(dlg, "dtFrdTo").Value = DateTime.Today.AddHours(16).AddMinutes(45);
                        Ctl<CheckBox>(dlg, "cbInverted").Checked = true;
                        Ctl<Button>(dlg, "btnOk").PerformClick();
                    });
                    boxes = mb.Texts;
                }
                pn = dlg.sp_pn_cht;
                frd = dlg.sp_frd;
                preh = dlg.sp_prehol;
            });
            Assert.True(open_after_empty_ok);
            Assert.Equal(new[] { "Не выбран ни один интервал!" }, boxes);
            Assert.Equal(DialogResult.OK, res);
            Assert.Null(pn);
            Assert.Null(preh);
            Assert.NotNull(frd);
            Assert.Equal("Пятн кроме 09:15-16:45", frd.get_dlg_str_frd());
        }

        /// <summary>
        /// The new events filter dialog returns the name typed and the ticked condition with the
        /// value picked; with no condition ticked OK is refused.
        /// </summary>
        [Fact]
        public void Filter_EventFilter_ReturnsNameAndTickedCondition()
        {
            DialogResult res = DialogResult.None;
            List<string> boxes = null;
            bool open_after_empty_ok = false;
            string name = null;
            List<RCConditionItem> conds = null;
            RunUi(() =>
            {
                CFormFilter dlg = new CFormFilter();
                dlg.is_name_editable = true;
                dlg.new_filter_name = "";
                dlg.is_evt_filter = true;
                using (MessageBoxWatcher mb = new MessageBoxWatcher(DialogResult.OK))
                {
                    res = ShowAndDo(dlg, () =>
                    {
                        Ctl<TextBox>(dlg, "edtName").Text = "Предупреждения";
                        Ctl<Button>(dlg, "btnOk").PerformClick();
                        open_after_empty_ok = dlg.Visible;
                        GroupBox gb = Ctl<GroupBox>(dlg, "gbConditions");
                        CheckBox cb = gb.Controls.OfType<CheckBox>().Single(c => c.Text == "Уровень логирования");
                        ComboBox cmb = gb.Controls.OfType<ComboBox>().ElementAt(gb.Controls.OfType<CheckBox>().ToList().IndexOf(cb));
                        cb.Checked = true;
                        cmb.SelectedItem = "WARNING";
                        Ctl<Button>(dlg, "btnOk").PerformClick();
                    });
                    boxes = mb.Texts;
                }
                name = dlg.new_filter_name;
                conds = dlg.sorted_conditions;
            });
            Assert.True(open_after_empty_ok);
            Assert.Equal(new[] { "Не выбрано ни одного условия!" }, boxes);
            Assert.Equal(DialogResult.OK, res);
            Assert.Equal("Предупреждения", name);
            RCConditionItem item = Assert.Single(conds);
            Assert.Equal(RCConditionItem.EnConditionType.EF_CONDITION_EVT_CATEGORY, item.type);
            Assert.Equal("WARNING", item.get_text_info_val());
        }

        /// <summary>
        /// The confirmation of an archive extract returns the check box state and the processing
        /// date the callers put into RCUserReq1459ToAbs; "no date" gives DateTime.MinValue.
        /// </summary>
        [Fact]
        public void Confirmation_ReturnsCheckStateAndProcDate()
        {
            DialogResult res1 = DialogResult.None, res2 = DialogResult.None;
            bool check1 = true, check2 = false;
            DateTime date1 = DateTime.MinValue, date2 = DateTime.Today;
            DateTime wanted = DateTime.Today.AddDays(-3);
            RunUi(() =>
            {
                CForm4512Confirmation cf = new CForm4512Confirmation("Выгрузить?", new[] { "a.arj", "b.arj" }, "");
                cf.set_proc_date_and_label_active("Проверка папки перед выгрузкой", true, "Не задавать дату обработки");
                res1 = ShowAndDo(cf, () =>
                {
                    Ctl<CheckBox>(cf, "cbCheck").Checked = false;
                    Ctl<DateTimePicker>(cf, "dtProcDate").Value = wanted;
                    Ctl<Button>(cf, "btnOk").PerformClick();
                });
                check1 = cf.get_check_box_initial_state;
                date1 = cf.selected_date;

                CForm4512Confirmation cf2 = new CForm4512Confirmation("Выгрузить?", new[] { "a.arj" }, "");
                cf2.set_proc_date_and_label_active("Проверка папки перед выгрузкой", false, "Не задавать дату обработки");
                res2 = ShowAndDo(cf2, () =>
                {
                    Ctl<CheckBox>(cf2, "cbCheck").Checked = true;
                    Ctl<CheckBox>(cf2, "cbNoDate").Checked = true;
                    Ctl<Button>(cf2, "btnOk").PerformClick();
                });
                check2 = cf2.get_check_box_initial_state;
                date2 = cf2.selected_date;
            });
            Assert.Equal(DialogResult.OK, res1);
            Assert.False(check1);
            Assert.Equal(wanted, date1);
            Assert.Equal(DialogResult.OK, res2);
            Assert.True(check2);
            Assert.Equal(DateTime.MinValue, date2);
        }

        /// <summary>
        /// The "add operation" dialog of the rule editor returns the operation picked. Without a
        /// licence key the NOTAR operations are not offered and KYC_OUT is refused on OK.
        /// </summary>
        [Fact]
        public void SelOpEdit_ReturnsChosenOp_AndKeepsLicenceRefusals()
        {
            DialogResult res = DialogResult.None;
            List<string> offered = null;
            List<string> boxes = null;
            bool open_after_kyc = false;
            RCRuleOperationBase op = null;
            RCAppStater old_stater = TrGlobal.app_stater;
            TrGlobal.app_stater = new RCAppStater();
            try
            {
                RunUi(() =>
                {
                    CFormSelOpEdit dlg = new CFormSelOpEdit();
                    using (MessageBoxWatcher mb = new MessageBoxWatcher(DialogResult.OK))
                    {
                        res = ShowAndDo(dlg, () =>
                        {
                            ListBox lb = Ctl<ListBox>(dlg, "lbOperations");
                            offered = lb.Items.Cast<object>().Select(o => o.ToString()).ToList();
                            lb.SelectedItem = "KYC_OUT";
                            Ctl<Button>(dlg, "btnOk").PerformClick();
                            open_after_kyc = dlg.Visible;
                            lb.SelectedItem = "FCOPY";
                            Ctl<Button>(dlg, "btnOk").PerformClick();
                        });
                        boxes = mb.Texts;
                    }
                    op = dlg.op_selected;
                });
            }
            finally
            {
                TrGlobal.app_stater = old_stater;
            }
            Assert.DoesNotContain("NOTAR_234FZ_IN", offered);
            Assert.DoesNotContain("NOTAR_234FZ_OUT", offered);
            Assert.Equal(RCRuleOperationBase.op_names.Length - 2, offered.Count);
            Assert.True(open_after_kyc);
            Assert.Single(boxes);
            Assert.Equal(DialogResult.OK, res);
            Assert.IsType<RCRuleOperationFCopy>(op);
        }
    }
}
