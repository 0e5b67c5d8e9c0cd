/*
 * Runs the program's data classes against a real local PostgreSQL, with one randomly named
 * database per test run. DataDbFixture creates that database and a settings file pointing at it,
 * then drops both after the last test. All tests sit in one xUnit collection with parallelization
 * off, because each constructor resets the static TrGlobal state and tests replace its buffer and
 * stater. The helpers connect with the stater's current state, drain the event buffer and poll
 * conditions. SmtpOneMessage is a minimal in-process SMTP server that records the first message
 * with a wanted subject. AuthProbe exposes the worker's licence check for a direct call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Npgsql;
using ixvobex;
using Xunit;

namespace ixvobex.Tests
{
    /// <summary>
    /// The program's data jobs against the local PostgreSQL. The fixture makes a database with a random
    /// name as the README does (ProgramDb: 003's DbUtil.CreateDb, then pg_svk_create.scr through
    /// PsDb.create_new_db) and drops it at the end. Connection: RCT_PGHOST (127.0.0.1), RCT_PGPORT (5432), RCT_PGUSER (backend),
    /// RCT_PGPASSWORD (backend).
    /// </summary>
    public class DataDbFixture : IDisposable
    {
        /// <summary>
        /// Settings of the database this fixture creates. Tests connect with it directly or with
        /// copies that change one field, and Dispose drops the database it names.
        /// </summary>
        internal readonly RPsDbConfig Config;
        /// <summary>
        /// The test output directory with any trailing slash or backslash removed. The shipped
        /// settings files and the TrGlobal.StrExeDir global both come from it.
        /// </summary>
        internal readonly string ExeDir;
        internal readonly string CfgDir;
        /// <summary>
        /// Empty when ProgramDb.Create succeeded, otherwise its message. Each test's constructor
        /// asserts on it, so a failed creation fails every test with that text instead of throwing
        /// inside the fixture.
        /// </summary>
        internal readonly string CreateError;

        public DataDbFixture()
        {
            ExeDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
            // Globals are set here as well as in each test's constructor, so they are already in
            // place when ProgramDb.Create runs below.
            DataTests.SetGlobals(ExeDir);

            // Twelve hex characters of a fresh GUID give a name like ixv_test_ plus 12 characters,
            // so parallel or repeated runs do not share a database with each other or with the
            // shipped one.
            Config = MakeConfig("ixv_test_" + Guid.NewGuid().ToString("N").Substring(0, 12));
            CreateError = ProgramDb.Create(Config);

            // rsvk_conf.xml of this database, as the program keeps it beside the exe
            CfgDir = Path.Combine(Path.GetTempPath(), "ixv_cfg_" + Guid.NewGuid().ToString("N"));
            // The settings file goes in its own temp directory, not beside the exe. Tests can then
            // read the shipped file there unchanged while TrGlobal.global_options points at this
            // database.
            Directory.CreateDirectory(CfgDir);
            // The file wraps the fixture's database section in an IxvoBexMainConfig root with a
            // UTF-8 declaration. It holds no other sections.
            File.WriteAllText(Path.Combine(CfgDir, TrGlobal.LocalCfgName),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<IxvoBexMainConfig>\r\n" + Config.get_xml_str() + "\r\n</IxvoBexMainConfig>");
        }

        /// <summary>
        /// Only the database name comes from the caller. Host, port, user and password come from
        /// the RCT_PG* environment variables, and set_canonical runs after every field is filled.
        /// </summary>
        internal static RPsDbConfig MakeConfig(string db_name)
        {
            RPsDbConfig c = new RPsDbConfig();
            c.ip_str = Env("RCT_PGHOST", "127.0.0.1");
            c.port_str = Env("RCT_PGPORT", "5432");
            c.user_str = Env("RCT_PGUSER", "backend");
            c.pwd_str = Env("RCT_PGPASSWORD", "backend");
            c.db_str = db_name;
            c.encoding_str = "UTF8";
            c.set_canonical();
            return c;
        }

        private static string Env(string name, string def)
        {
            // Only an unset variable falls back to the default. A variable set to an empty string
            // is returned as empty, because ?? tests for null alone.
            return Environment.GetEnvironmentVariable(name) ?? def;
        }

        internal static void DropDb(RPsDbConfig c)
        {
            // Pooled connections would keep sessions open on the database. The pools are cleared
            // first, and WITH (FORCE) then ends any sessions still attached.
            NpgsqlConnection.ClearAllPools();
            // The drop runs from the postgres maintenance database, since a database cannot be
            // dropped over a connection to itself. The copy keeps host, port, user and password.
            RPsDbConfig admin = new RPsDbConfig(c);
            admin.db_str = "postgres";
            using (NpgsqlConnection conn = new NpgsqlConnection(admin.get_connection_string(false)))
            {
                conn.Open();
                // The name is double-quoted so it is used exactly as stored. IF EXISTS makes a
                // drop after a failed or partial create, or a second drop, end without error.
                using (NpgsqlCommand cmd = new NpgsqlCommand("DROP DATABASE IF EXISTS \"" + c.db_str + "\" WITH (FORCE)", conn))
                    cmd.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            // The database is dropped before the config directory is deleted. If the drop throws,
            // the temp directory is left behind.
            DropDb(Config);
            Directory.Delete(CfgDir, true);
        }
    }

    /// <summary>
    /// ICollectionFixture makes xUnit build one DataDbFixture for every test in this collection and
    /// dispose it after the last. DisableParallelization keeps the collection from running beside
    /// any other collection.
    /// </summary>
    [CollectionDefinition("ixvobex.TrGlobal", DisableParallelization = true)]
    public class TrGlobalCollection : ICollectionFixture<DataDbFixture>
    {
    }

    /// <summary>
    /// One class in a collection that owns the program's static state (TrGlobal): its tests run one after
    /// another and not beside other collections.
    /// </summary>
    [Collection("ixvobex.TrGlobal")]
    public partial class DataTests
    {
        private readonly DataDbFixture db;

        public DataTests(DataDbFixture db)
        {
            this.db = db;
            // The fixture's creation error becomes this test's failure message, so the real cause
            // is shown instead of a later connection error.
            Assert.True(db.CreateError == "", db.CreateError);
            // The globals are reset per test because tests replace TrGlobal.ebuffer and
            // TrGlobal.app_stater and may leave them stopped or filled.
            SetGlobals(db.ExeDir);
            // The database is marked active so that Connect passes an active state and the data
            // classes act as in a connected program.
            TrGlobal.app_stater.set_db_on();
            // Options load from the fixture's settings file, so TrGlobal.global_options describes
            // the test database, not the shipped one.
            TrGlobal.global_options = new CRIntOptions(new RCLocalConfig(TrGlobal.LocalCfgName, db.CfgDir));
        }

        // ---------------------------------------------------------------- helpers

        /// <summary>
        /// The globals the program sets at start (TrGlobal.load_local_config, init_main_objects) that
        /// the data classes read.
        /// </summary>
        internal static void SetGlobals(string exe_dir)
        {
            // The Npgsql legacy timestamp switch is set before the program opens any connection,
            // since AppContext switches are read by the library, not per connection.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            // The client program type, exe directory, a new event buffer and a new stater are
            // installed, in that order, on each call.
            TrGlobal.app_type = RCollProgType.RC_TYPE_SC_CLIENT;
            TrGlobal.StrExeDir = exe_dir;
            TrGlobal.ebuffer = new RCEventBuffer();
            TrGlobal.app_stater = new RCAppStater();
        }

        /// <summary>
        /// The steps of CFormWerba.connect_and_create_new, without its message boxes.
        /// </summary>
        internal static bool CreateDbAsSettingsWindow(RPsDbConfig dc, out string err)
        {
            // Two connections are used. pdb goes to the postgres maintenance database to create
            // and, on failure, delete the empty database. cdb goes to the new database to build
            // the schema.
            PsDb pdb = new PsDb();
            PsDb cdb = new PsDb();
            RPsDbConfig new_dc = new RPsDbConfig(dc);
            new_dc.db_str = "postgres";
            bool res = pdb.connect_no_vs(new_dc, out err);
            bool created = false;
            if (res)
            {
                // created remembers that this call made the database. A later failure then removes
                // only a database this call created, never one that existed before.
                res = pdb.create_empty_db(dc.db_str, out err);
                created = res;
            }
            if (res)
            {
                // The && skips create_new_db when the connection fails. cdb.disconnect runs either
                // way, and err holds the message of whichever step failed last.
                res = cdb.connect_no_vs(dc, out err) && cdb.create_new_db(out err, false, true);
                cdb.disconnect();
            }
            // Example: the connect to postgres succeeds, create_empty_db succeeds (created is
            // true), and the schema step fails. res is false, so the empty database is deleted and
            // false is returned. If create_empty_db itself fails, created stays false and nothing
            // is deleted.
            if (!res && created)
                pdb.delete_empty_db(dc.db_str);
            pdb.disconnect();
            return res;
        }

        private PsDb Connect()
        {
            ulong state;
            // is_db_active fills state with the stater's current value, which connect takes as its
            // last argument. The constructor's set_db_on means this is the active state.
            TrGlobal.app_stater.is_db_active(out state);
            PsDb c = new PsDb();
            c.connect(db.Config, true, state);
            return c;
        }

        private static List<REvent> TakeBufferedEvents()
        {
            List<REvent> list = new List<REvent>();
            int n;
            // The buffer returns the head of a chain linked through __ex_ptr_next, which is copied
            // into a list in chain order. The count n is not used.
            for (REvent e = TrGlobal.ebuffer.get_events_and_flush(out n); e != null; e = e.__ex_ptr_next)
                list.Add(e);
            return list;
        }

        private static bool WaitFor(Func<bool> cond, int ms)
        {
            // The deadline is absolute, and cond runs before the first check against it, so even
            // ms of 0 returns true if cond already holds. Otherwise cond is polled every 50 ms,
            // about 400 times for 20000 ms.
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!cond())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        // ---------------------------------------------------------------- settings

        [Fact]
        public void Settings_ShippedFileGivesLocalDb_SaveReadsBack_MissingFileRefused()
        {
            // the file beside the exe, read as TrGlobal.load_local_config does
            CRIntOptions shipped = new CRIntOptions(new RCLocalConfig(TrGlobal.LocalCfgName, db.ExeDir));
            // The shipped settings file names a local database called ixvobex with the default
            // backend user. The assertion pins its exact connection string.
            RPsDbConfig sc = shipped.get_current_db_config();
            Assert.True(sc.is_valid());
            Assert.Equal("Server=127.0.0.1; Port=5432; User Id=backend; Password=backend; Database=ixvobex", sc.get_connection_string(false));

            // the settings window: set_new_db_config, flush_config_on_disk; then a new start reads it
            string dir = Path.Combine(Path.GetTempPath(), "ixv_set_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // Working on a copy keeps the shipped file unchanged for other tests that read it
                // from ExeDir.
                File.Copy(Path.Combine(db.ExeDir, TrGlobal.LocalCfgName), Path.Combine(dir, TrGlobal.LocalCfgName));
                CRIntOptions opts = new CRIntOptions(new RCLocalConfig(TrGlobal.LocalCfgName, dir));
                RPsDbConfig nc = new RPsDbConfig(opts.get_current_db_config());
                nc.db_str = "ixvobex_other";
                // A password with &, < and > checks that the XML writer escapes it and the reader
                // restores it unchanged.
                nc.pwd_str = "p&<w>d";
                opts.set_new_db_config(nc);
                opts.set_panel_split_width(321);
                opts.flush_config_on_disk();

                // Flushing leaves a .bak copy next to the rewritten file. Its presence is checked,
                // not its content.
                Assert.True(File.Exists(Path.Combine(dir, TrGlobal.LocalCfgName + ".bak")));
                // checked here first: a file that does not parse sends load_from_config to a message box
                new System.Xml.XmlDocument().Load(Path.Combine(dir, TrGlobal.LocalCfgName));
                CRIntOptions reread = new CRIntOptions(new RCLocalConfig(TrGlobal.LocalCfgName, dir));
                // A fresh CRIntOptions rereads the file from disk. is_equal compares the whole
                // database section, including the new name and password.
                Assert.True(reread.get_current_db_config().is_equal(nc));
                Assert.Equal(321, reread.get_panel_split_width());

                // no file: RexBaseException, which CFormIxvoBex_Load catches to show its message and exit
                File.Delete(Path.Combine(dir, TrGlobal.LocalCfgName));
                Assert.Throws<RexBaseException>(() => new RCLocalConfig(TrGlobal.LocalCfgName, dir));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        // ---------------------------------------------------------------- database

        [Fact]
        public void Database_CreatedFromScript_IsAcceptedByConnectAndChecks()
        {
            // A separate database with its own random name keeps the fixture's database untouched.
            // The finally block drops it whatever happens.
            RPsDbConfig dc = DataDbFixture.MakeConfig("ixv_new_" + Guid.NewGuid().ToString("N").Substring(0, 12));
            string err;
            try
            {
                Assert.True(CreateDbAsSettingsWindow(dc, out err), err);

                PsDb c = new PsDb();
                // connect and is_connected are both called with 5 as their last argument, and both
                // must report success on the new database.
                Assert.True(c.connect(dc, false, 5));
                Assert.True(c.is_connected(5));
                // the rows create_new_db adds after the script
                Assert.Equal(5, c.do_scalar_query("SELECT COUNT(*) FROM s_options WHERE opt_id IN (1,2,3,4,50)"));
                c.disconnect();

                bool logical;
                // Both the client and the service connection checks must accept a database built
                // by create_new_db.
                Assert.True(PsDb.check_connection(dc, false, out logical));
                Assert.True(PsDb.check_connection_srv(dc, false, out logical));
            }
            finally
            {
                // DropDb uses IF EXISTS, so this also runs cleanly when creation failed before the
                // database existed.
                DataDbFixture.DropDb(dc);
            }
        }

        [Fact]
        public void Database_WrongPassword_EndsInTheErrorPaths()
        {
            // Copying the fixture's settings keeps everything but the password, so the failure
            // comes from authentication alone.
            RPsDbConfig bad = new RPsDbConfig(db.Config);
            bad.pwd_str = "not-the-password";

            PsDb c = new PsDb();
            // The failed connect throws RexDbException, and as asserted below it also leaves the
            // shared stater marked inactive.
            Assert.Throws<RexDbException>(() => c.connect(bad, true, 1));
            Assert.False(c.is_connected(1));
            // the database is marked off, as a failed connect on the main connection does
            Assert.False(TrGlobal.app_stater.is_db_active());

            string err;
            // connect_no_vs reports the failure through its return value and a non-empty err
            // instead of throwing.
            Assert.False(new PsDb().connect_no_vs(bad, out err));
            Assert.NotEqual("", err);

            bool logical;
            Assert.False(PsDb.check_connection(bad, false, out logical));
            // not reachable: not a schema fault, so the watchdog retries
            Assert.False(logical);
        }

        [Fact]
        public void Database_OlderModuleVersion_IsRefused()
        {
            PsDb c = Connect();
            // The stored schema version is set one below what the program requires, so the
            // connection succeeds but the version check does not.
            c.do_command_query("UPDATE rfindexes SET db_version_svk = " + (TrGlobal.VersionSvkDbNumber - 1));
            try
            {
                bool logical;
                // check_connection returns false with logical set to true. That marks a
                // schema-level refusal, unlike the unreachable case where logical is false.
                Assert.False(PsDb.check_connection(db.Config, false, out logical));
                Assert.True(logical);
                Assert.Throws<RexDbException>(() => new PsDb().connect(db.Config, false, 1));
            }
            finally
            {
                // The version is restored in finally. The database is shared by the whole
                // collection, and a lowered version would make every later connect throw.
                c.do_command_query("UPDATE rfindexes SET db_version_svk = " + TrGlobal.VersionSvkDbNumber);
                c.disconnect();
            }
        }

        // ---------------------------------------------------------------- DB-held options

        [Fact]
        public void DbOptions_RuleFlagsAndSmtpConfig_ReadBack()
        {
            PsDb c = Connect();
            try
            {
                // the toolbar buttons tool_btn_in/out_rules_active (s_options 3 and 4)
                RCLocalDbConfig cfg = new RCLocalDbConfig(c);
                // Each read below uses a new RCLocalDbConfig, so the values come from s_options in
                // the database, not from the object that wrote them.
                cfg.set_inrules_active_on();
                cfg.set_outrules_active_off(false);
                Assert.True(new RCLocalDbConfig(c).get_is_inrules_active());
                Assert.False(new RCLocalDbConfig(c).get_is_outrules_active());
                cfg.set_inrules_active_off(false);
                cfg.set_outrules_active_on();
                Assert.False(new RCLocalDbConfig(c).get_is_inrules_active());
                Assert.True(new RCLocalDbConfig(c).get_is_outrules_active());

                // the SMTP settings (s_options 2)
                RCSmtpNoterConfig smtp = new RCSmtpNoterConfig();
                smtp.smtp_host = "127.0.0.1";
                smtp.smtp_port = 2525;
                smtp.user_name_login = "svc";
                // A password containing <, & and > checks that it survives the XML stored in
                // s_options.
                smtp.user_name_pwd = "p<&>w";
                smtp.user_from = "rcollector@bank.test";
                smtp.user_to = "a@bank.test;b@bank.test";
                smtp.enable_ssl = true;
                smtp.noter_on = true;
                cfg.set_new_smtp_noter_config(smtp);

                RCSmtpNoterConfig back = new RCLocalDbConfig(c).get_current_smtp_noter_config();
                // The whole SMTP XML is compared, so every field set above must come back.
                // noter_on and the password are also checked directly.
                Assert.Equal(smtp.get_xml(), back.get_xml());
                Assert.True(back.noter_on);
                Assert.Equal("p<&>w", back.user_name_pwd);
            }
            finally
            {
                c.disconnect();
            }
        }

        // ---------------------------------------------------------------- rules

        [Fact]
        public void Rules_SavedRuleReloadsWithOpsAndSchedule_ThenDeleted()
        {
            PsDb c = Connect();
            try
            {
                // new rule as the rules tree does it, saved as rule_edt_btnSave does it
                RCfData fd = new RCfData();
                fd.begin_db_work(c);
                // The reload fills RCfData before a new rule name and id are generated, so
                // generate_new_rule_name_and_id works from current data and the database.
                fd.try_full_reload(true);
                long id; int pr; string name;
                // id, priority and name come back through out parameters and are used for the new
                // RCRule. id and name are also used later to find and delete it.
                fd.generate_new_rule_name_and_id(out id, out pr, out name, c);
                RCRule r = new RCRule(name, EnRuleType.RULE_TYPE_OUT, id, pr);
                RCRuleOperationBase op = RCRuleOperationBase.create_op_by_name("FCOPY");
                // The first input parameter is a wildcard source path, and the result is an output
                // path template with <RES_NAME> and <RES_EXT> placeholders. Only the input path is
                // checked after reload.
                op.get_input_param_descr_at(0).fill_param_value("C:\\in\\*.xml");
                op.get_input_res_descr().fill_param_value("C:\\out\\<RES_NAME>.<RES_EXT>");
                r.add_op_back(new RCRuleOpBox(op, 1, "копирование"));
                RCSchedule sch = new RCSchedule();
                // The schedule is a single day rule: weekday value 2 at 9:30, kept as parallel
                // lists week_days, day_hh and day_mm.
                sch.set_use_days();
                sch.week_days.Add(2);
                sch.day_hh.Add(9);
                sch.day_mm.Add(30);
                r.set_schedule(sch);
                r.set_is_on(true);
                // The rule is added to the in-memory data first and then saved. end_db_work closes
                // the work on the connection before a second RCfData reloads.
                fd.add_new_rule(r);
                fd.save_rule(r, false);
                fd.end_db_work();

                // what the worker and the GUI see on their next reload
                RCfData fd2 = new RCfData();
                fd2.begin_db_work(c);
                fd2.try_full_reload(false);
                RCRule got = fd2.get_rule_by_id(id);
                Assert.NotNull(got);
                Assert.Equal(name, got.get_name());
                Assert.Equal(EnRuleType.RULE_TYPE_OUT, got.get_rule_type());
                Assert.True(got.get_is_on());
                // The rule's GUID survives the round trip, so the reloaded rule is the same rule,
                // not one matched only by name.
                Assert.Equal(r.get_guid(), got.get_guid());
                RCRuleOpBox[] ops;
                Assert.Equal(1, got.get_op_list(out ops));
                Assert.Equal("FCOPY", ops[0].get_op_descr().get_op_name());
                Assert.Equal("копирование", ops[0].text_name);
                Assert.Equal("C:\\in\\*.xml", ops[0].get_op_descr().get_input_param_descr_at(0).get_filled_text());
                RCSchedule gs = got.get_schedule();
                Assert.NotNull(gs);
                Assert.True(gs.get_use_days);
                Assert.Equal(new List<int> { 2 }, gs.week_days);
                Assert.Equal(new List<int> { 9 }, gs.day_hh);
                Assert.Equal(new List<int> { 30 }, gs.day_mm);

                Assert.True(fd2.delete_rule_by_name(name, id));
                fd2.end_db_work();

                // A third reload confirms the rule row is gone from the database, not just from
                // fd2's memory.
                RCfData fd3 = new RCfData();
                fd3.begin_db_work(c);
                fd3.try_full_reload(false);
                Assert.Null(fd3.get_rule_by_id(id));
                fd3.end_db_work();
            }
            finally
            {
                c.disconnect();
            }
        }

        // ---------------------------------------------------------------- events log

        [Fact]
        public void Events_LoggedEventsReachDbAndTheFilterReadsThemBack()
        {
            // the database watchdog switches the database on, as after the program starts
            TrGlobal.app_stater = new RCAppStater();
            // The eventer thread is the database watchdog. On a fresh stater it must bring the
            // database to active within 20 seconds.
            RCDbEventerTr eventer = new RCDbEventerTr();
            eventer.start();
            try
            {
                Assert.True(WaitFor(() => TrGlobal.app_stater.is_db_active(), 20000), "RCDbEventerTr did not switch the database on");
            }
            finally
            {
                // set_to_stop ends the eventer. A new stater with the database on follows, because
                // the stopped one would block the rest of this test and later tests.
                TrGlobal.app_stater.set_to_stop();
                Assert.True(WaitFor(() => eventer.get_thread_state() == EThreadState.THREAD_ENDED, 5000));
                TrGlobal.app_stater = new RCAppStater();
                TrGlobal.app_stater.set_db_on();
            }

            // A GUID tag makes these events distinguishable from any other rows in s_events.
            string tag = Guid.NewGuid().ToString("N");
            // One info event with only a short text and one error event with short and long texts
            // go to the buffer.
            new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, "инфо " + tag).log();
            new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_USER, "ошибка " + tag, "подробно " + tag).log();

            // the timer thread's tick: flush the buffer to s_events and read the journal with its filter
            RChData hdata = new RChData();
            REventMini[] evts;
            bool no_upd;
            // get_events uses the first journal filter from the options file, with fresh indexes,
            // and returns the events matching it.
            Assert.True(hdata.get_events(out evts, TrGlobal.global_options.get_evt_filter1(), new RChData_Indexes(), out no_upd));
            Assert.NotNull(evts);
            REventMini info = Array.Find(evts, e => e.get_short_message() == "инфо " + tag);
            REventMini err = Array.Find(evts, e => e.get_short_message() == "ошибка " + tag);
            Assert.NotNull(info);
            Assert.NotNull(err);
            Assert.Equal(ELogLevel.UA_LOG_INFO, info.get_level());
            Assert.Equal(ELogLevel.UA_LOG_ERROR, err.get_level());
            Assert.Equal("подробно " + tag, err.get_long_message());
            // written to s_events, not only shown from the buffer
            PsDb c = Connect();
            // Both short messages end with the tag, so the LIKE pattern counts exactly these two
            // rows written to s_events.
            Assert.Equal(2, c.do_scalar_query("SELECT COUNT(*) FROM s_events WHERE info_short LIKE '%" + tag + "'"));
            c.disconnect();

            // the journal's "только ошибки" filter
            RCFilter only_err = TrGlobal.global_options.get_evt_filter1();
            // Selecting the errors-only filter must succeed. The next query passes null indexes
            // and must then exclude the info event.
            Assert.True(only_err.set_user_filter_selected(RCEvtUserFilter.EFILTER_DEF_ONLY_ERRORS, true));
            Assert.True(hdata.get_events(out evts, only_err, null, out no_upd));
            Assert.NotNull(Array.Find(evts, e => e.get_short_message() == "ошибка " + tag));
            Assert.Null(Array.Find(evts, e => e.get_short_message() == "инфо " + tag));
            // Every event the filter returns must be at error level, not just the one with this
            // tag.
            Assert.True(Array.TrueForAll(evts, e => e.get_level() == ELogLevel.UA_LOG_ERROR));
        }

        [Fact]
        public void DbWatchdog_FirstConnect_MovesFileSmtpAndKeyIntoDb()
        {
            // a new database and a settings file that still holds the SMTP and licence sections
            RPsDbConfig dc = DataDbFixture.MakeConfig("ixv_wd_" + Guid.NewGuid().ToString("N").Substring(0, 12));
            string dir = Path.Combine(Path.GetTempPath(), "ixv_wd_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            RCSmtpNoterConfig smtp = new RCSmtpNoterConfig();
            smtp.smtp_host = "127.0.0.1";
            smtp.user_from = "rcollector@bank.test";
            smtp.user_to = "duty@bank.test";
            smtp.noter_on = true;
            RCAuthConfig key = new RCAuthConfig();
            key.LicensedTo = "АО Тестовый банк";
            key.EncodedKey = "QK7F-2MZD-88PA-X0RT";
            // The settings file holds the database section, then SMTP, then the licence section,
            // inside the usual root element.
            File.WriteAllText(Path.Combine(dir, TrGlobal.LocalCfgName),
                "<IxvoBexMainConfig>\r\n" + dc.get_xml_str() + "\r\n" + smtp.get_xml() + "\r\n" + key.get_xml() + "\r\n</IxvoBexMainConfig>");
            try
            {
                string err;
                Assert.True(CreateDbAsSettingsWindow(dc, out err), err);
                // The options point at this temp file and the stater is new. The watchdog
                // therefore connects to the new database and finds the SMTP and licence sections
                // still in the file.
                TrGlobal.global_options = new CRIntOptions(new RCLocalConfig(TrGlobal.LocalCfgName, dir));
                TrGlobal.app_stater = new RCAppStater();
                RCDbEventerTr eventer = new RCDbEventerTr();
                eventer.start();
                try
                {
                    Assert.True(WaitFor(() => TrGlobal.app_stater.is_db_active(), 20000), "RCDbEventerTr did not switch the database on");
                }
                finally
                {
                    // The eventer is stopped before the assertions, so the checks below see the
                    // state it left and not a later pass.
                    TrGlobal.app_stater.set_to_stop();
                    Assert.True(WaitFor(() => eventer.get_thread_state() == EThreadState.THREAD_ENDED, 5000));
                }

                PsDb c = new PsDb();
                Assert.True(c.connect(dc, false, 1));
                // Option 50 exists in s_options with a value after the watchdog's first pass.
                Assert.Equal(1, c.do_scalar_query("SELECT COUNT(*) FROM s_options WHERE opt_id = 50 AND opt_val IS NOT NULL"));
                Assert.Equal(smtp.get_xml(), new RCLocalDbConfig(c).get_current_smtp_noter_config().get_xml());
                // The licence section read from the database matches the one written to the file,
                // field for field through its XML.
                Assert.Equal(key.get_xml(), new RCLocalDbConfig(c).get_current_auth_config().get_xml());
                c.disconnect();

                // moved, not copied: the file no longer holds them
                bool was_new;
                // A fresh RCLocalConfig rereads the file. was_new true for both sections means
                // neither is in the file any more, while the database section stays unchanged.
                RCLocalConfig reread = new RCLocalConfig(TrGlobal.LocalCfgName, dir);
                reread.get_smtpnoter_config_for_db_opt_update(out was_new);
                Assert.True(was_new);
                reread.get_auth_config_for_db_opt_update(out was_new);
                Assert.True(was_new);
                Assert.True(reread.get_db_xml_config().is_equal(dc));
            }
            finally
            {
                DataDbFixture.DropDb(dc);
                Directory.Delete(dir, true);
            }
        }

        // ---------------------------------------------------------------- user requests

        [Fact]
        public void UserRequest_QueuedRowIsTakenOnceByItsOperationType()
        {
            PsDb c = Connect();
            try
            {
                // as the 1459 "send to ABS" menu queues it (CFormIxvoBex.Tools1459.cs)
                DateTime proc = new DateTime(2026, 3, 5);
                // Arguments 77, 3, the processing date and true are checked field by field after
                // the row is taken back.
                RCUserReq req = new RCUserReq("Выгрузка в АБС", new RCUserReq1459ToAbs(77, 3, proc, true));
                req.save_db(c);

                // another operation's type does not take it
                Assert.Null(RCWorkContext.get_last_user_req_db_conn(c, RCUserReqType.RC_USER_REQ_1459_UPLOAD_ARCH));

                // RCRuleOperation1459In asks for RC_USER_REQ_1459_TO_ABS
                RCUserReq got = RCWorkContext.get_last_user_req_db_conn(c, RCUserReqType.RC_USER_REQ_1459_TO_ABS);
                // The taken request carries the same GUID, type and parameters, so params survive
                // the round trip through s_user_reqs.
                Assert.NotNull(got);
                Assert.Equal(req.req_guid, got.req_guid);
                Assert.Equal(RCUserReqType.RC_USER_REQ_1459_TO_ABS, got.get_u_req_type());
                RCUserReq1459ToAbs p = got.req_params as RCUserReq1459ToAbs;
                Assert.NotNull(p);
                Assert.Equal(77, p.fts_arch_id);
                Assert.Equal(3, p.es_count);
                Assert.Equal(proc, p.proc_date);
                Assert.True(p.check_out_dt_dir);

                // taken once: the row is gone
                Assert.Null(RCWorkContext.get_last_user_req_db_conn(c, RCUserReqType.RC_USER_REQ_1459_TO_ABS));
            }
            finally
            {
                c.disconnect();
            }
        }

        [Fact]
        public void UserRequest_ExpiredRowIsDroppedNotRun()
        {
            PsDb c = Connect();
            try
            {
                new RCUserReq("Выгрузка в АБС", new RCUserReq1459ToAbs(5, 1, DateTime.Today, false)).save_db(c);
                // Every row is moved a day into the past. The table holds only this request, since
                // the previous test's row was taken and removed.
                c.do_command_query("UPDATE s_user_reqs SET req_time = req_time - interval '1 day'");

                // An expired request is not returned and is also deleted, so s_user_reqs is left
                // empty.
                Assert.Null(RCWorkContext.get_last_user_req_db_conn(c, RCUserReqType.RC_USER_REQ_1459_TO_ABS));
                Assert.Equal(0, c.do_scalar_query("SELECT COUNT(*) FROM s_user_reqs"));
            }
            finally
            {
                c.disconnect();
            }
        }

        // ---------------------------------------------------------------- notifications

        [Fact]
        public void Notification_SavedReloadedAndSentToLocalSmtp()
        {
            // The listener records only a message with this subject. Other mail sent to it during
            // the test is answered but ignored.
            SmtpOneMessage smtp_srv = new SmtpOneMessage("RC runtime error");
            PsDb c = Connect();
            try
            {
                RCSmtpNoterConfig smtp = smtp_srv.Config("default@bank.test");
                // The SMTP settings pointing at the listener are stored in the database, where the
                // notification send reads them.
                new RCLocalDbConfig(c).set_new_smtp_noter_config(smtp);

                // added in the settings window: create, fill from the controls, try_add_notif
                RCfData fd = new RCfData();
                fd.begin_db_work(c);
                fd.try_full_reload(true);
                // The notification is created for the connection. Its addresses, subject and flags
                // are set as the settings window's controls would fill them.
                RCNotify n = RCNotify.create(RCNotifyType.NOTIFY_TYPE_RUNTIME_ERROR, c, null);
                // Two addresses separated by a semicolon and a space must reach the server as two
                // separate RCPT TO commands, as asserted below.
                n.to_addr = "duty@bank.test; boss@bank.test";
                n.to_subj = "RC runtime error";
                n.is_temporary = false;
                n.is_active = true;
                string err_msg;
                Assert.True(fd.try_add_notif(n, out err_msg), err_msg);
                fd.end_db_work();

                // the worker's data, loaded from s_notifications through create_from_db
                RCfData fd2 = new RCfData();
                fd2.begin_db_work(c);
                fd2.try_full_reload(false);
                fd2.end_db_work();
                // The reloaded notification keeps its concrete runtime-error class, found by the
                // id try_add_notif gave it.
                RCNotifyRuntimeError back = fd2.get_notificator_by_id(n.id) as RCNotifyRuntimeError;
                Assert.NotNull(back);
                Assert.Equal(n.name, back.name);
                Assert.Equal(n.to_addr, back.to_addr);
                Assert.Equal(n.to_subj, back.to_subj);
                Assert.True(back.is_active);

                // a rule error in the worker: try_send_base_error_notify
                TrGlobal.ebuffer = new RCEventBuffer();
                fd2.try_send_base_error_notify("ошибка чтения каталога", true, "правило 1");
                // The assertion message joins all buffered event texts, so a failed send shows its
                // logged error.
                Assert.True(smtp_srv.Wait(15000), "no message reached the SMTP listener: " + string.Join(" | ", TakeBufferedEvents().ConvertAll(e => e.get_long_message())));
                Assert.Equal(new List<string> { "duty@bank.test", "boss@bank.test" }, smtp_srv.Recipients);
                Assert.Equal("rcollector@bank.test", smtp_srv.From);
                // The login comes from the client's AUTH exchange, so this confirms the stored
                // user name was used to authenticate.
                Assert.Equal("rcollector", smtp_srv.Login);
                Assert.Equal("RC runtime error", smtp_srv.Subject);
                Assert.DoesNotContain(TakeBufferedEvents(), e => e.get_short_message().StartsWith("Ошибка отправки email"));
            }
            finally
            {
                c.disconnect();
                // The database connection closes before the listener stops, so a Stop that throws
                // does not leave the connection open.
                smtp_srv.Stop();
            }
        }

        [Fact]
        public void Notification_EveryType_ReloadsAsItsTypeWithItsSettings()
        {
            PsDb c = Connect();
            try
            {
                RCfData fd = new RCfData();
                fd.begin_db_work(c);
                fd.try_full_reload(true);
                List<RCNotify> added = new List<RCNotify>();
                List<string> faults = new List<string>();
                // Faults are collected across all types and asserted once at the end, so one run
                // reports every broken type.
                foreach (RCNotifyType t in Enum.GetValues(typeof(RCNotifyType)))
                {
                    if (t == RCNotifyType.NOTIFY_TYPE_NO_VALUE)
                        continue;
                    RCNotify n = RCNotify.create(t, c, null);
                    if (n == null)
                    {
                        faults.Add(t + ": create gives null");
                        continue;
                    }
                    n.to_addr = "duty@bank.test";
                    n.to_subj = "тема " + t;
                    n.is_temporary = false;
                    n.is_active = true;
                    string err_msg;
                    if (!fd.try_add_notif(n, out err_msg))
                        faults.Add(t + ": " + err_msg);
                    // A notification is kept even when try_add_notif fails. The reload check then
                    // adds a second fault for it as not reloaded.
                    added.Add(n);
                }
                fd.end_db_work();

                RCfData fd2 = new RCfData();
                fd2.begin_db_work(c);
                fd2.try_full_reload(false);
                fd2.end_db_work();
                foreach (RCNotify n in added)
                {
                    // Each reloaded notification must exist, keep both its type code and class,
                    // and have the same settings XML.
                    RCNotify back = fd2.get_notificator_by_id(n.id);
                    if (back == null)
                        faults.Add(n.get_n_type() + ": not reloaded");
                    else if (back.get_n_type() != n.get_n_type() || back.GetType() != n.GetType())
                        faults.Add(n.get_n_type() + ": reloaded as " + back.GetType().Name);
                    else if (back.get_xml_val() != n.get_xml_val())
                        faults.Add(n.get_n_type() + ": settings differ");
                }
                Assert.True(faults.Count == 0, string.Join("\n", faults));
            }
            finally
            {
                c.disconnect();
            }
        }

        [Fact]
        public void WaitNotification_EveryBuiltType_ReloadsAsItsTypeWithItsSettings()
        {
            PsDb c = Connect();
            try
            {
                RCfData fd = new RCfData();
                fd.begin_db_work(c);
                fd.try_full_reload(true);
                List<cb_workflow.RCWeNotify> added = new List<cb_workflow.RCWeNotify>();
                List<string> faults = new List<string>();
                foreach (cb_workflow.EnWeType t in Enum.GetValues(typeof(cb_workflow.EnWeType)))
                {
                    // 200 and 600 have a caption but no class (create gives null)
                    cb_workflow.RCWeNotify n = cb_workflow.RCWeNotify.create(t, c);
                    if (n == null)
                        continue;
                    n.to_addr = "duty@bank.test";
                    n.to_subj = "тема " + t;
                    n.is_temporary = false;
                    n.is_active = true;
                    string err_msg;
                    if (!fd.try_add_notif_we(n, out err_msg))
                        faults.Add(t + ": " + err_msg);
                    added.Add(n);
                }
                fd.end_db_work();
                // Seven wait-notification types build an object. Others give null from create and
                // are skipped above.
                Assert.Equal(7, added.Count);

                RCfData fd2 = new RCfData();
                fd2.begin_db_work(c);
                fd2.try_full_reload(false);
                fd2.end_db_work();
                foreach (cb_workflow.RCWeNotify n in added)
                {
                    cb_workflow.RCWeNotify back = fd2.get_we_notify_by_id(n.id);
                    if (back == null)
                        faults.Add(n.get_type + ": not reloaded");
                    else if (back.GetType() != n.GetType())
                        faults.Add(n.get_type + ": reloaded as " + back.GetType().Name);
                    else if (back.get_xml_val() != n.get_xml_val() || back.name != n.name)
                        faults.Add(n.get_type + ": settings differ");
                }
                Assert.True(faults.Count == 0, string.Join("\n", faults));
            }
            finally
            {
                c.disconnect();
            }
        }

        [Fact]
        public void Notification_SmtpRefused_LogsTheSendError()
        {
            // Binding to port 0 gets a free port from the system. Stopping at once leaves nothing
            // listening on it, so the send is refused quickly.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();

            RCSmtpNoterConfig smtp = new RCSmtpNoterConfig();
            smtp.smtp_host = "127.0.0.1";
            smtp.smtp_port = port;
            smtp.user_name_login = "rcollector";
            smtp.user_name_pwd = "smtp-pwd";
            smtp.user_from = "rcollector@bank.test";
            smtp.user_to = "duty@bank.test";
            smtp.time_out_ms = 5000;
            smtp.noter_on = true;

            // Null database arguments and the name ошибки правил are passed. That name and the
            // recipient appear in the logged error checked below.
            RCNotifyRuntimeError n = RCNotify.create(RCNotifyType.NOTIFY_TYPE_RUNTIME_ERROR, null, null, "ошибки правил") as RCNotifyRuntimeError;
            TrGlobal.ebuffer = new RCEventBuffer();
            n.try_send_notify(smtp, "ошибка", false);
            Assert.Contains(TakeBufferedEvents(), e => e.get_short_message() == "Ошибка отправки email уведомления 'ошибки правил' пользователю duty@bank.test");
        }

        // ---------------------------------------------------------------- licence

        [Fact]
        public void Licence_NoKeyAndAnyKey_AreRefused()
        {
            PsDb c = Connect();
            try
            {
                // Signing starts disallowed, so the check must leave it false for both the empty
                // and the stored key.
                RCSignaContext.sgn_allowed = false;
                AuthProbe worker = new AuthProbe();

                // An empty RCAuthConfig stored in the database must fail activation.
                new RCLocalDbConfig(c).set_new_auth_config(new RCAuthConfig());
                TrGlobal.ebuffer = new RCEventBuffer();
                worker.Check(c);
                Assert.Contains(TakeBufferedEvents(), e => e.get_short_message() == "ПРОВЕРКА АКТИВАЦИИ ЗАВЕРШИЛАСЬ НЕУДАЧНО!");

                RCAuthConfig key = new RCAuthConfig();
                key.LicensedTo = "АО Тестовый банк";
                key.EncodedKey = "QK7F-2MZD-88PA-X0RT";
                new RCLocalDbConfig(c).set_new_auth_config(key);
                worker.Check(c);
                List<REvent> evts = TakeBufferedEvents();
                Assert.Contains(evts, e => e.get_short_message() == "ПРОВЕРКА АКТИВАЦИИ ЗАВЕРШИЛАСЬ НЕУДАЧНО!");
                // A stored key with a licensee also fails, and no message naming a product user is
                // logged.
                Assert.DoesNotContain(evts, e => e.get_short_message().StartsWith("Пользователь продукта"));
                Assert.False(RCSignaContext.sgn_allowed);
            }
            finally
            {
                c.disconnect();
            }
        }
    }

    /// <summary>
    /// The worker's licence check, called as th_main calls it on each pass of the service.
    /// </summary>
    internal class AuthProbe : RCWorkerTr
    {
        /// <summary>
        /// Calls the inherited check_auth on the given connection, so one licence check runs
        /// without starting the worker as a thread.
        /// </summary>
        public void Check(PsDb c)
        {
            check_auth(c);
        }
    }

    /// <summary>
    /// A listener on 127.0.0.1 that speaks enough SMTP to accept messages; it keeps the first one whose
    /// subject is the one waited for.
    /// </summary>
    internal class SmtpOneMessage
    {
        /// <summary>
        /// The listener binds to port 0 on loopback, and Port reads back the system-assigned port.
        /// </summary>
        private readonly TcpListener listener;
        private readonly Thread thread;
        private readonly string wanted_subject;
        /// <summary>
        /// done is signalled once, after the recorded fields are written. A test reads the fields
        /// only after Wait returns true.
        /// </summary>
        private readonly ManualResetEvent done = new ManualResetEvent(false);
        public List<string> Recipients = new List<string>();
        public string From = "";
        public string Subject = "";
        public string Login = "";
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public SmtpOneMessage(string _wanted_subject)
        {
            wanted_subject = _wanted_subject;
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Background thread, so an unstopped listener does not keep the test process alive.
            thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Settings that send to this listener. A login is set: with none the client asks for
        /// default credentials, which Mono does not have.
        /// </summary>
        public RCSmtpNoterConfig Config(string user_to)
        {
            RCSmtpNoterConfig smtp = new RCSmtpNoterConfig();
            smtp.smtp_host = "127.0.0.1";
            smtp.smtp_port = Port;
            smtp.user_from = "rcollector@bank.test";
            smtp.user_to = user_to;
            smtp.user_name_login = "rcollector";
            smtp.user_name_pwd = "smtp-pwd";
            // Ten seconds gives the client time to finish the conversation with this
            // single-threaded server.
            smtp.time_out_ms = 10000;
            smtp.noter_on = true;
            return smtp;
        }

        public bool Wait(int ms)
        {
            // Returns false if no message with the wanted subject arrives within ms.
            return done.WaitOne(ms);
        }

        public void Stop()
        {
            // Stopping the listener makes the blocked AcceptTcpClient throw, which ends Serve.
            // Join then waits up to two seconds for the thread.
            listener.Stop();
            thread.Join(2000);
        }

        private void Serve()
        {
            // Connections are served one after another on this thread, so a second client waits
            // until the first sends QUIT or closes.
            try
            {
                while (true)
                    ServeOne(listener.AcceptTcpClient());
            }
            catch (Exception)
            {
                // listener stopped
            }
        }

        /// <summary>
        /// The envelope and login are gathered per connection and copied to the public fields only
        /// when a wanted message completes.
        /// </summary>
        private void ServeOne(TcpClient client)
        {
            List<string> rcpt = new List<string>();
            string from = "", subj = "", login = "";
            using (client)
            using (NetworkStream ns = client.GetStream())
            using (StreamReader rd = new StreamReader(ns, Encoding.ASCII))
            using (StreamWriter wr = new StreamWriter(ns, Encoding.ASCII))
            {
                // SMTP requires CRLF line endings, and AutoFlush sends each reply as soon as it is
                // written.
                wr.NewLine = "\r\n";
                wr.AutoFlush = true;
                wr.WriteLine("220 localhost ready");
                string line;
                while ((line = rd.ReadLine()) != null)
                {
                    // Commands are matched in upper case, but values are taken from the original
                    // line so addresses and base64 keep their case.
                    string cmd = line.ToUpperInvariant();
                    if (cmd.StartsWith("EHLO") || cmd.StartsWith("HELO"))
                    {
                        // A multi-line EHLO reply uses 250- on every line but the last. The last
                        // line advertises the PLAIN and LOGIN auth mechanisms.
                        wr.WriteLine("250-localhost");
                        wr.WriteLine("250 AUTH PLAIN LOGIN");
                    }
                    else if (cmd.StartsWith("AUTH PLAIN"))
                    {
                        // Everything after the ten characters of AUTH PLAIN is base64 of authzid,
                        // NUL, user, NUL, password. For example, NUL rcollector NUL smtp-pwd
                        // splits into "", rcollector and smtp-pwd, and index 1 is the login.
                        login = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(10).Trim())).Split('\0')[1];
                        wr.WriteLine("235 OK");
                    }
                    else if (cmd.StartsWith("AUTH LOGIN"))
                    {
                        // LOGIN takes two challenge rounds. The first reply decodes to the user
                        // name, and the second, the password, is read and discarded.
                        wr.WriteLine("334 VXNlcm5hbWU6");
                        login = Encoding.UTF8.GetString(Convert.FromBase64String(rd.ReadLine().Trim()));
                        wr.WriteLine("334 UGFzc3dvcmQ6");
                        rd.ReadLine();
                        wr.WriteLine("235 OK");
                    }
                    else if (cmd.StartsWith("MAIL FROM:"))
                    {
                        from = Addr(line);
                        wr.WriteLine("250 OK");
                    }
                    else if (cmd.StartsWith("RCPT TO:"))
                    {
                        rcpt.Add(Addr(line));
                        wr.WriteLine("250 OK");
                    }
                    else if (cmd.StartsWith("DATA"))
                    {
                        wr.WriteLine("354 end with .");
                        // Lines are read until a lone dot ends the message. Only the first Subject
                        // header is kept, with any encoded word decoded.
                        while ((line = rd.ReadLine()) != null && line != ".")
                        {
                            if (subj == "" && line.StartsWith("Subject:", StringComparison.OrdinalIgnoreCase))
                                subj = DecodeWord(line.Substring(8).Trim());
                        }
                        wr.WriteLine("250 OK");
                        // done.WaitOne(0) tests the event without blocking. Only the first message
                        // with the wanted subject is recorded, and later ones are answered and
                        // ignored.
                        if (subj == wanted_subject && !done.WaitOne(0))
                        {
                            Recipients = rcpt;
                            From = from;
                            Subject = subj;
                            Login = login;
                            done.Set();
                        }
                    }
                    else if (cmd.StartsWith("QUIT"))
                    {
                        wr.WriteLine("221 bye");
                        break;
                    }
                    else
                        wr.WriteLine("250 OK");
                }
            }
        }

        private static string Addr(string line)
        {
            // Example: MAIL FROM:<a@b> gives a@b from between the brackets. Without brackets, as
            // in RCPT TO: a@b, the trimmed text after the first colon is returned.
            int a = line.IndexOf('<');
            int b = line.IndexOf('>');
            return (a >= 0 && b > a) ? line.Substring(a + 1, b - a - 1) : line.Substring(line.IndexOf(':') + 1).Trim();
        }

        // =?utf-8?B?...?= or =?utf-8?Q?...?= (RFC 2047), as the client may encode the subject
        private static string DecodeWord(string s)
        {
            // Only a subject that is a single encoded word from start to end is decoded. Anything
            // else comes back unchanged.
            if (!s.StartsWith("=?") || !s.EndsWith("?="))
                return s;
            // The two markers at each end are cut off, and splitting on ? gives the charset, the B
            // or Q flag and the encoded text.
            string[] p = s.Substring(2, s.Length - 4).Split('?');
            Encoding enc = Encoding.GetEncoding(p[0]);
            if (p[1].ToUpperInvariant() == "B")
                return enc.GetString(Convert.FromBase64String(p[2]));
            List<byte> bytes = new List<byte>();
            // In Q encoding an underscore stands for a space and =XX for one hex byte. For
            // example, =41_b gives bytes 0x41, a space and b, which decode to A b.
            string q = p[2].Replace('_', ' ');
            for (int i = 0; i < q.Length; i++)
            {
                if (q[i] == '=' && i + 2 < q.Length)
                {
                    bytes.Add(Convert.ToByte(q.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else
                    bytes.Add((byte)q[i]);
            }
            return enc.GetString(bytes.ToArray());
        }
    }
}
