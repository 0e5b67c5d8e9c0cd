/*
 * A fixture builds one PostgreSQL database through ProgramDb and sets the program globals, and
 * this partial class holds the helpers that every RuleEngineTests file uses, along with the core
 * rule tests. Each test instance gets its own folder with an "in" subfolder and an emptied s_rules
 * table. Op fills a step's inputs by position, SaveRule stores an active incoming rule made of
 * such steps, and RunInRules makes one worker pass over the incoming rules. Tests then check
 * files, the backup folder, the database, or the returned RCWorkContext's end result and message.
 * The database is dropped and the root folder deleted when the fixture is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using Npgsql;
using Xunit;

namespace ixvobex.Tests
{
    /// <summary>
    /// A database made as the README makes it (ProgramDb: 003's tables, then pg_svk_create.scr), and the
    /// program globals TrGlobal.load_local_config_srv sets, pointed at a temp folder.
    /// </summary>
    public sealed class RuleEngineFixture : IDisposable
    {
        /// <summary>
        /// The temp root for this fixture; each test instance makes its own folder below it, and
        /// Dispose deletes it.
        /// </summary>
        public readonly string Root;
        public readonly string DbName;
        /// <summary>
        /// One connection to the fixture's database, shared by every test of the class.
        /// </summary>
        internal readonly PsDb Db;

        /// <summary>
        /// A variable that is unset or empty falls back to the default.
        /// </summary>
        private static string Env(string name, string def)
        {
            string v = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(v) ? def : v;
        }

        internal static RPsDbConfig Conf(string db_name)
        {
            RPsDbConfig c = new RPsDbConfig();
            c.ip_str = Env("RCT_PGHOST", "127.0.0.1") + ":" + Env("RCT_PGPORT", "5432");
            c.user_str = Env("RCT_PGUSER", "backend");
            c.pwd_str = Env("RCT_PGPASSWORD", "backend");
            c.db_str = db_name;
            return c;
        }

        public RuleEngineFixture()
        {
            // Turns on Npgsql's legacy DateTime-to-timestamp mapping before any connection opens,
            // since the switch is read when Npgsql starts.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            Root = Path.Combine(Path.GetTempPath(), "rule_engine_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);

            // as load_local_config_srv: program folder (holds pg_svk_create.scr), data folder, logger
            TrGlobal.StrExeDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
            // Static globals outlive one fixture in the same process, so the data folder and
            // logger are only set when still null.
            if (TrGlobal.ProgDataAppDir == null)
            {
                TrGlobal.ProgDataAppDir = Path.Combine(Path.GetTempPath(), "ixvobex_tests_progdata");
            }
            Directory.CreateDirectory(TrGlobal.ProgDataAppDir);
            if (TrGlobal.logger == null)
            {
                TrGlobal.logger = new RLogger(new RLoggerConfig("rcoll_logger_conf.xml", TrGlobal.ProgDataAppDir, false));
            }

            // Twelve hex characters make a fresh database name each run; ProgramDb.Create returns
            // "" on success and error text otherwise, which the assert shows.
            DbName = "rule_engine_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            Assert.Equal("", ProgramDb.Create(Conf(DbName)));

            Db = new PsDb();
            Db.connect(Conf(DbName), true, 1);
        }

        public void Dispose()
        {
            // Closing the connection and clearing Npgsql's pools lets no pooled session keep the
            // database open.
            Db.disconnect();
            NpgsqlConnection.ClearAllPools();
            // The drop runs from the "postgres" database because a database cannot be dropped by a
            // session connected to it; WITH (FORCE) ends any sessions still open.
            RPsDbConfig c = Conf("postgres");
            using (NpgsqlConnection conn = new NpgsqlConnection(c.get_connection_string()))
            {
                conn.Open();
                using (NpgsqlCommand cmd = new NpgsqlCommand("DROP DATABASE IF EXISTS \"" + DbName + "\" WITH (FORCE)", conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            // A folder still in use is left behind rather than failing the run.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Rules run as the service worker runs them (CRWorkerTr.th_main, incoming block): rules stored
    /// by RCfData.save_rule, reloaded, and stepped through RCWorkContext on real files.
    /// </summary>
    public partial class RuleEngineTests : IClassFixture<RuleEngineFixture>, IDisposable
    {
        private readonly RuleEngineFixture fx;
        private readonly string dir;

        public RuleEngineTests(RuleEngineFixture fixture)
        {
            fx = fixture;
            // Eight GUID characters give each test instance its own folder under the fixture root.
            dir = Path.Combine(fx.Root, Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Path.Combine(dir, "in"));
            // The database is shared by the whole class, so rules left by earlier tests are
            // removed before each test to keep RunInRules on this test's rules only.
            fx.Db.do_command_query("DELETE FROM s_rules", true, true);
        }

        public void Dispose()
        {
            // A folder that cannot be removed is left in place rather than failing the test.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        // a mask in the program's own (Windows) form: the test folder + "\in\*.txt"
        private string M(string rel)
        {
            // Masks keep the Windows form the program stores, e.g. M("out/<RES_NAME>") gives dir +
            // "\out\<RES_NAME>", whatever separator rel used.
            return dir + "\\" + rel.Replace('/', '\\');
        }

        private string P(string rel)
        {
            // P gives the host's own path, for the test's own file reads and writes.
            return Path.Combine(dir, rel);
        }

        private void Put(string rel, string text)
        {
            File.WriteAllText(P(rel), text);
        }

        private static RCRuleOperationBase Op(string name, string input, string result, params string[] more_inputs)
        {
            // Input 0 is always the first argument, and more_inputs fill inputs 1, 2 and so on in
            // order. A null result leaves the result mask unset, as FDEL and FRUNEXT steps use it.
            RCRuleOperationBase op = RCRuleOperationBase.create_op_by_name(name);
            op.get_input_param_descr_at(0).fill_param_value(input);
            for (int i = 0; i < more_inputs.Length; i++)
            {
                op.get_input_param_descr_at(i + 1).fill_param_value(more_inputs[i]);
            }
            if (result != null)
            {
                op.get_input_res_descr().fill_param_value(result);
            }
            return op;
        }

        // as the rule editor adds a rule: new id and name from RCfData, saved with save_rule
        private RCRule SaveRule(params RCRuleOperationBase[] ops)
        {
            RCfData fd = new RCfData();
            fd.begin_db_work(fx.Db, 0);
            try
            {
                fd.try_full_reload(false);
                long id; int pr; string name;
                // RCfData gives the next free rule id, its priority and a name, as the editor does
                // for a new rule.
                fd.generate_new_rule_name_and_id(out id, out pr, out name, fx.Db);
                RCRule rule = new RCRule(name, EnRuleType.RULE_TYPE_IN, id, pr);
                for (int i = 0; i < ops.Length; i++)
                {
                    // Steps are numbered from 1 in the order given.
                    rule.add_op_back(new RCRuleOpBox(ops[i], i + 1, ops[i].get_op_name()));
                }
                // Only rules switched on are loaded as active and run by RunInRules.
                rule.set_is_on(true);
                fd.save_rule(rule);
                return rule;
            }
            finally
            {
                fd.end_db_work();
            }
        }

        private RCRule[] LoadInRules()
        {
            RCfData fd = new RCfData();
            fd.begin_db_work(fx.Db, 0);
            // After the reload, load_active_in_rules_list reads the rules held in fd, so it works
            // after end_db_work.
            fd.try_full_reload(true);
            fd.end_db_work();
            RCRule[] loaded;
            fd.load_active_in_rules_list(out loaded);
            return loaded;
        }

        // one pass of the worker over the incoming rules (CRWorkerTr.th_main)
        private RCWorkContext RunInRules()
        {
            RCfData cfdo = new RCfData();
            RCfData_Indexes rch_ex = new RCfData_Indexes(EnRuleType.RULE_TYPE_IN, false);
            RCfData_Indexes rchnm = new RCfData_Indexes(EnRuleType.RULE_TYPE_NONE, true);
            cfdo.begin_db_work(fx.Db, 0);
            // Loads the stored rules into cfdo before the work context is built from it.
            cfdo.try_full_reload(false, true);
            cfdo.end_db_work();

            RCWorkContext work = new RCWorkContext(cfdo, fx.Db, EnRuleType.RULE_TYPE_IN);
            // Fails at once if no stored rule gave the pass anything to do.
            Assert.True(work.has_to_do());
            while (work.has_to_do())
            {
                work.make_step();
                // Both index sets are reloaded from the database after each step, before what_next
                // decides how the pass goes on.
                rch_ex.reload(fx.Db);
                rchnm.reload(fx.Db);
                // STEP_RES_NEXT_ITERATION marks where the worker would begin its next pass, so the
                // loop ends there with the context's last result kept.
                if (work.what_next(rch_ex, rchnm) == RCWorkContext.EContWhatNext.STEP_RES_NEXT_ITERATION)
                {
                    break;
                }
            }
            return work;
        }

        private static void AssertNoError(RCWorkContext work)
        {
            // On failure xUnit shows the rule's end message.
            Assert.True(work.get_last_rule_end_res() != RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, work.get_last_rule_end_msg());
        }

        [Fact]
        public void FCopy_CopiesFilesByMask_AndRemovesTheSources()
        {
            Put("in/a.txt", "alpha");
            Put("in/b.txt", "beta");
            Put("in/c.log", "gamma");
            // The two empty inputs are the step's extra parameters; c.log does not match *.txt.
            SaveRule(Op("FCOPY", M("in\\*.txt"), M("out\\<RES_NAME>.<RES_EXT>"), "", ""));

            RCWorkContext work = RunInRules();

            AssertNoError(work);
            Assert.Equal("alpha", File.ReadAllText(P("out/a.txt")));
            Assert.Equal("beta", File.ReadAllText(P("out/b.txt")));
            Assert.False(File.Exists(P("out/c.log")));
            Assert.False(File.Exists(P("in/a.txt")));
            Assert.False(File.Exists(P("in/b.txt")));
            Assert.True(File.Exists(P("in/c.log")));
        }

        [Fact]
        public void Gzip_ThenGunzipOfTheStepResult_RestoresTheFile()
        {
            // More than 5000 characters, so packing and unpacking act on a real body, not a few
            // bytes.
            string text = "report line\r\n" + new string('x', 5000);
            Put("in/r.txt", text);
            // "<RES>" as the second step's input takes the first step's result files.
            SaveRule(Op("GZIP_PACK", M("in\\*.txt"), M("gz\\<RES_NAME>.<RES_EXT>.gz")),
                     Op("GZIP_UNPACK", "<RES>", M("out\\<RES_NAME>")));

            RCWorkContext work = RunInRules();

            AssertNoError(work);
            Assert.Equal(text, File.ReadAllText(P("out/r.txt")));
            Assert.False(File.Exists(P("in/r.txt")));
            // the first step's own output is a gzip stream, consumed by the second step
            Assert.False(File.Exists(P("gz/r.txt.gz")));
        }

        [Fact]
        public void Funarj_UnpacksEveryEntryOfAZip()
        {
            // Writes a zip of two entries inline, each with the body "body of " plus its name.
            using (ZipOutputStream zs = new ZipOutputStream(File.Create(P("in/pack.zip"))))
            {
                foreach (string n in new[] { "one.xml", "two.txt" })
                {
                    zs.PutNextEntry(new ZipEntry(n));
                    byte[] b = System.Text.Encoding.UTF8.GetBytes("body of " + n);
                    zs.Write(b, 0, b.Length);
                    zs.CloseEntry();
                }
            }
            SaveRule(Op("FUNARJ", M("in\\*.zip"), M("out\\<RES_NAME>.<RES_EXT>")));

            RCWorkContext work = RunInRules();

            AssertNoError(work);
            Assert.Equal("body of one.xml", File.ReadAllText(P("out/one.xml")));
            Assert.Equal("body of two.txt", File.ReadAllText(P("out/two.txt")));
            Assert.False(File.Exists(P("in/pack.zip")));
        }

        [Fact]
        public void FDel_DeletesOnlyTheFilesOfTheMask()
        {
            Put("in/x.tmp", "1");
            Put("in/y.tmp", "2");
            Put("in/keep.txt", "3");
            // FDEL takes no result mask.
            SaveRule(Op("FDEL", M("in\\*.tmp"), null));

            RCWorkContext work = RunInRules();

            AssertNoError(work);
            Assert.False(File.Exists(P("in/x.tmp")));
            Assert.False(File.Exists(P("in/y.tmp")));
            Assert.True(File.Exists(P("in/keep.txt")));
        }

        [Fact]
        public void FRunExt_RunsTheExternalProgram()
        {
            // The script writes "ran" into the file named by its first argument.
            Put("run.sh", "echo ran > \"$1\"\n");
            // The command line is the step's input and "10" its second parameter; the marker path
            // is the script's argument.
            SaveRule(Op("FRUNEXT", "/bin/sh \"" + P("run.sh") + "\" " + P("marker"), null, "10"));

            RCWorkContext work = RunInRules();

            AssertNoError(work);
            Assert.Equal("ran", File.ReadAllText(P("marker")).Trim());
        }

        [Fact]
        public void FRunExt_MissingProgram_StopsTheRuleWithAnError()
        {
            Put("in/a.txt", "a");
            // The failing step comes first, so the FCOPY step after it shows whether the rule goes
            // on.
            SaveRule(Op("FRUNEXT", P("no_such_program") + " -x", null, "10"),
                     Op("FCOPY", M("in\\*.txt"), M("out\\<RES_NAME>.<RES_EXT>"), "", ""));

            RCWorkContext work = RunInRules();

            Assert.Equal(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, work.get_last_rule_end_res());
            // The end message names the program that could not be run.
            Assert.Contains("no_such_program", work.get_last_rule_end_msg());
            // the rule stops at the failed step: the copy after it never runs
            Assert.False(Directory.Exists(P("out")));
            Assert.True(File.Exists(P("in/a.txt")));
        }

        [Fact]
        public void FCopyIf_CopiesOnlyFilesOfTheCheckedKinds()
        {
            Put("in/doc.xml", "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<Report КодФормы=\"0409101\"/>");
            Put("in/note.txt", "plain text");
            RCRuleOperationBase op = Op("FCOPY_IF", M("in\\*"), M("out\\<RES_NAME>.<RES_EXT>"));
            // only "xml документ" is checked, as the flag box of the editor stores it
            op.load_from_xml(op.pack_to_xml().Replace("<xml_flag>False</xml_flag>", "<xml_flag>True</xml_flag>"));
            SaveRule(op);

            RCWorkContext work = RunInRules();

            AssertNoError(work);
            Assert.True(File.Exists(P("out/doc.xml")));
            Assert.False(File.Exists(P("out/note.txt")));
            Assert.False(File.Exists(P("in/doc.xml")));
            Assert.True(File.Exists(P("in/note.txt")));
        }

        [Fact]
        public void StrProcessor_ResultMask_NameExtensionDateAndDailyCounter()
        {
            // <yyyyMMdd> puts in the date and <3.IRD> a three-digit counter, e.g. a.txt becomes
            // a_<date>_001.txt on the day's first run.
            SaveRule(Op("FCOPY", M("in\\*.txt"), M("out\\<RES_NAME>_<yyyyMMdd>_<3.IRD>.<RES_EXT>"), "", ""));
            string day1 = DateTime.Now.ToString("yyyyMMdd");

            Put("in/a.txt", "a");
            AssertNoError(RunInRules());
            Put("in/b.txt", "b");
            AssertNoError(RunInRules());

            // The day is read before and after the runs, so a pass across midnight still matches:
            // b gets _002 on the same day and _001 on a new one.
            string day2 = DateTime.Now.ToString("yyyyMMdd");
            Assert.True(File.Exists(P("out/a_" + day1 + "_001.txt")) || File.Exists(P("out/a_" + day2 + "_001.txt")));
            // the rule's counter is kept in the database from one run to the next (and starts anew each day)
            Assert.True(File.Exists(P("out/b_" + day2 + (day1 == day2 ? "_002" : "_001") + ".txt")));
            // Exactly two outputs: nothing was written twice or under another name.
            Assert.Equal(2, Directory.GetFiles(P("out")).Length);
        }

        [Fact]
        public void StrProcessor_TerminalFile_HoldsTheInputUntilItAppears_ThenIsRemoved()
        {
            Put("in/a.txt", "a");
            // "<<" ties the mask to a terminal file; the inputs wait until go.end exists.
            SaveRule(Op("FCOPY", M("in\\*.txt") + " << " + M("in\\go.end"), M("out\\<RES_NAME>.<RES_EXT>"), "", ""));

            // The first run's end result is not checked; only that a.txt was neither copied nor
            // moved.
            RunInRules();
            Assert.False(File.Exists(P("out/a.txt")));
            Assert.True(File.Exists(P("in/a.txt")));

            Put("in/go.end", "");
            AssertNoError(RunInRules());
            Assert.True(File.Exists(P("out/a.txt")));
            Assert.False(File.Exists(P("in/a.txt")));
            // The terminal file is removed along with the inputs it released.
            Assert.False(File.Exists(P("in/go.end")));
        }

        [Fact]
        public void StrProcessor_ReportDateOfAFileWithoutOne_StopsTheRuleAndKeepsTheSource()
        {
            Put("in/a.txt", "no report date here");
            SaveRule(Op("FCOPY", M("in\\*.txt"), M("out\\<RES_NAME>_<OTCH_DATE:yyyyMMdd>.<RES_EXT>"), "", ""));

            RCWorkContext work = RunInRules();

            Assert.Equal(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, work.get_last_rule_end_res());
            // The message names the missing report date.
            Assert.Contains("отчетная дата", work.get_last_rule_end_msg());
            // with the backup on (a rule's default) the source waits in the backup folder
            Assert.Contains(Backups("a.txt"), f => File.ReadAllText(f) == "no report date here");
            Assert.True(!Directory.Exists(P("out")) || Directory.GetFiles(P("out")).Length == 0);
        }

        [Fact]
        public void RuleXml_ExportThenImport_GivesTheSameRule()
        {
            // Six steps of different kinds; FCOPY's extra inputs "5000" and "3" are checked after
            // the import.
            RCRule rule = SaveRule(Op("FCOPY", M("in\\*.txt"), M("cp\\<RES_NAME>.<RES_EXT>"), "5000", "3"),
                                   Op("GZIP_PACK", "<RES>", M("gz\\<RES_NAME>.gz")),
                                   Op("FUNARJ", M("in\\*.arj"), M("out\\<RES_NAME>.<RES_EXT>")),
                                   Op("FRUNEXT", "/bin/true", null, "30"),
                                   Op("CB_4498_OUT", M("in\\*.xml"), null),
                                   Op("FDEL", M("in\\*.tmp"), null));
            // The rule is read back from the database so that its packed XML is compared with the
            // import's packed XML.
            RCRule stored = LoadInRules()[0];
            string packed = stored.pack_to_xml(true, false);

            // export as the settings window does (InRules / RCRule), then import into an empty table
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<OutPostMessage/>");
            XmlElement in_rules = doc.CreateElement("InRules");
            in_rules.AppendChild(stored.export_out(doc));
            doc.DocumentElement.AppendChild(in_rules);
            XmlDocument read = new XmlDocument();
            // Reparsing the exported text checks the import against serialized XML, not the live
            // DOM.
            read.LoadXml(doc.OuterXml);
            // The table is emptied so the import gives the only stored rule.
            fx.Db.do_command_query("DELETE FROM s_rules", true, true);
            // The rule is built from the first child of InRules, the element export_out produced.
            RCRule imported = new RCRule(read.GetElementsByTagName("InRules")[0].ChildNodes[0]);
            imported.save_to_db_import(fx.Db);

            RCRule[] loaded = LoadInRules();
            Assert.Single(loaded);
            Assert.Equal(rule.get_id(), loaded[0].get_id());
            Assert.Equal(rule.get_name(), loaded[0].get_name());
            Assert.Equal(rule.get_guid(), loaded[0].get_guid());
            // The imported rule packs to the same XML as the rule before export.
            Assert.Equal(packed, loaded[0].pack_to_xml(true, false));
            RCRuleOpBox[] ops;
            // get_op_list returns the step count; step 5 (index 4) is CB_4498_OUT and step 1 keeps
            // its first extra input "5000".
            Assert.Equal(6, loaded[0].get_op_list(out ops));
            Assert.Equal("RCRuleOperationCb4498Out", ops[4].get_op_type());
            Assert.Equal("5000", ops[0].get_op_descr().get_input_param_descr_at(1).get_filled_text());
        }

        [Fact]
        public void CreateOpByName_EveryRegistryEntry_GivesItsClass_AndSurvivesItsXml()
        {
            // op_names and op_class_names are parallel arrays: entry i of each names the same
            // step.
            Assert.Equal(RCRuleOperationBase.op_names.Length, RCRuleOperationBase.op_class_names.Length);
            for (int i = 0; i < RCRuleOperationBase.op_names.Length; i++)
            {
                string code = RCRuleOperationBase.op_names[i];
                string cls = RCRuleOperationBase.op_class_names[i];
                RCRuleOperationBase by_code = RCRuleOperationBase.create_op_by_name(code);
                RCRuleOperationBase by_class = RCRuleOperationBase.create_op_by_name(cls);
                Assert.True(by_code != null, code);
                Assert.True(by_class != null, cls);
                // A step made from its code reports its class, and one made from its class name
                // reports its code.
                Assert.Equal(cls, by_code.get_real_type_name());
                Assert.Equal(code, by_class.get_op_name());
                Assert.EndsWith("." + cls, by_class.GetType().FullName);

                // a stored step is read back by its element name (RCRuleOpBox from rule XML) with its values
                for (int p = 0; p < by_code.get_input_arg_count(); p++)
                {
                    // Each input gets a distinct value "v0", "v1" and so on, so a mixed-up order
                    // shows in the check below.
                    by_code.get_input_param_descr_at(p).fill_param_value("v" + p);
                }
                // The step is boxed, packed to XML and read back, as a stored rule's step is.
                RCRuleOpBox back = new RCRuleOpBox(new RCRuleOpBox(by_code, 1, code).pack_to_xml());
                RCRuleOperationBase op_back = back.get_op_descr();
                Assert.Equal(code, op_back.get_op_name());
                for (int p = 0; p < by_code.get_input_arg_count(); p++)
                {
                    Assert.Equal("v" + p, op_back.get_input_param_descr_at(p).get_filled_text());
                }
                string xml = back.pack_to_xml();
                // Packing the read-back box and reading it again gives the same XML.
                Assert.Equal(xml, new RCRuleOpBox(xml).pack_to_xml());
            }
            // A class name that is not in op_class_names gives null.
            Assert.Null(RCRuleOperationBase.create_op_by_name("RCRuleOperation4498Out"));
        }

        [Fact]
        public void LicenceGatedOps_AreRefused_WithTheStoredKey()
        {
            RCAuthConfig ac = new RCAuthConfig();
            ac.LicensedTo = "ООО Тест";
            ac.EncodedKey = "AAAA-BBBB-CCCC-DDDD";
            // The licence settings are stored as XML in s_options row 1; the finally block sets
            // that row back to NULL.
            fx.Db.do_command_query_par("UPDATE s_options SET opt_val=:param01 WHERE opt_id=1", new string[] { ac.get_xml() }, true, true);
            try
            {
                // Checks that the stored key is what the config reader returns before the steps
                // check it.
                Assert.Equal("AAAA-BBBB-CCCC-DDDD", new RCLocalDbConfig(fx.Db).get_current_auth_config().EncodedKey);

                // the add-op dialog (CFormSelOpEdit) refuses the 4512 steps
                string err;
                // check_after_select refuses both 4512 steps under this key and returns the
                // licence message through err.
                Assert.False(RCRuleOperationBase.create_op_by_name("4512_IN").check_after_select(out err, fx.Db));
                Assert.Equal("Не поддерживается для данного типа лицензии", err);
                Assert.False(RCRuleOperationBase.create_op_by_name("4512_OUT_DB").check_after_select(out err, fx.Db));
                Assert.Equal("Не поддерживается для данного типа лицензии", err);

                // a stored FNS311_IN step stops its rule when it meets a file
                Put("in/req.arj", "request");
                // The refusal happens at run time too, on meeting an input file, not only when the
                // step is picked.
                SaveRule(Op("FNS311_IN", M("in\\*.arj"), M("out\\<RES_NAME>.<RES_EXT>")));
                RCWorkContext work = RunInRules();
                Assert.Equal(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, work.get_last_rule_end_res());
                Assert.Contains("не поддерживаются ключом лицензии", work.get_last_rule_end_msg());
                // With backup on, the refused input waits in the backup folder.
                Assert.Contains(Backups("req.arj"), f => File.ReadAllText(f) == "request");
                Assert.False(Directory.Exists(P("out")));

                // the op list of the editor keeps the notary steps out without key bit 1 of byte 3
                Assert.False(RCRuleOperationBase.check_func_name_by_auth(0, 0, 0, "NOTAR_234FZ_IN"));
                // check_func_name_by_auth gets all-zero key bytes; the notary steps are refused
                // while FCOPY still passes.
                Assert.False(RCRuleOperationBase.check_func_name_by_auth(0, 0, 0, "NOTAR_234FZ_OUT"));
                Assert.True(RCRuleOperationBase.check_func_name_by_auth(0, 0, 0, "FCOPY"));
            }
            finally
            {
                fx.Db.do_command_query("UPDATE s_options SET opt_val=NULL WHERE opt_id=1", true, true);
            }
        }

        [Fact]
        public void UnlicensedSmevAndVbk181Steps_KeepTheirInputFiles()
        {
            // no key stored: both steps refuse, and their inputs (backup on, inputs removed on) stay put
            Put("in/z1.xml", "request 1");
            Put("in/z2.xml", "request 2");
            // FNS_ED_1_1468_OUT with "BANK" as its second input.
            SaveRule(Op("FNS_ED_1_1468_OUT", M("in\\*.xml"), M("out\\<RES_NAME>.<RES_EXT>"), "BANK"));
            RCWorkContext work = RunInRules();
            // Without a stored key the rule ends with no new operation rather than an error, and
            // both inputs stay in place with their content.
            Assert.Equal(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, work.get_last_rule_end_res());
            Assert.Equal(new[] { "request 1", "request 2" }, new[] { "z1.xml", "z2.xml" }.Select(f => File.ReadAllText(P("in/" + f))));

            // The first rule is deleted so the second run sees only the VBK181_OUT rule.
            fx.Db.do_command_query("DELETE FROM s_rules", true, true);
            Put("in/VBK1.A01", "report 1");
            Put("in/VBK2.A01", "report 2");
            SaveRule(Op("VBK181_OUT", M("in\\*.A01"), M("out\\<RES_NAME>.<RES_EXT>"), "1234/0000", "", ""));
            work = RunInRules();
            // This step too ends with no new operation and leaves both reports in place.
            Assert.Equal(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, work.get_last_rule_end_res());
            Assert.Equal(new[] { "report 1", "report 2" }, new[] { "VBK1.A01", "VBK2.A01" }.Select(f => File.ReadAllText(P("in/" + f))));
        }
    }
}
