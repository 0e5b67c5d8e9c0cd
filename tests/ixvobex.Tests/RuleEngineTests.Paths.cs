/*
 * Runs incoming rules on real files to check backups, the folder and file names split off full
 * paths, archive unpacking and packing, and the database rows stored for each file. Backups lists
 * the default recovery folder and SignContact stores a signing contact. Logged drains the global
 * event buffer, so a test calls it once to drop earlier events and again after the run to read
 * only that run's events. Zip writes test archives. Each test stages files under its own folder,
 * saves a rule, makes one worker pass with RunInRules, then checks the folders, the backup folder
 * or database tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Npgsql;
using Xunit;

namespace ixvobex.Tests
{
    /// <summary>
    /// Rules on Mono, where file listings and full paths end in "/" names: backups, names split off
    /// paths, and archive entries checked against their unpack folder.
    /// </summary>
    public partial class RuleEngineTests
    {
        // a password-less PFX (CN=Bank Test, RSA): the own key of the signature settings below
        private const string BankPfx =
              "MIIGAQIBAzCCBccGCSqGSIb3DQEHAaCCBbgEggW0MIIFsDCCAq8GCSqGSIb3DQEHBqCCAqAwggKcAgEAMIIClQYJKoZIhvcNAQcB"
            + "MBwGCiqGSIb3DQEMAQMwDgQIKFOVKTyLmicCAggAgIICaEo9+2uj78VcSRU8NLamaNSCorZ7nW4882gcbi2CHmmBZ9gA6Ua6tOzQ"
            + "Z6A5mtuPe3//ga41SbP/p483qwq6X61XJQ8GQTZnwF1N/IUm4gjyA2GV2bwKejZJ9sFwf5aXobpTPeHIIsDXl7JR9Ksr9/cx+gkE"
            + "gb9zzYd823ylnYMlUFZS/rAO7PFNQLIdtXQFsF8qus/+al7lWpWNiB0cxIXWdTk/9VGLYC7Ub1hxKcLGcQmYb8oRb7iIiJ9VMMV9"
            + "NJCKIaUaEN9Kmvjt13i8d34o+rvlLMrZDIch94/8zJq6ntdW2fqnRxqtBB01aPRYeCXwgDDdmWYD7RZ6mxb1SFh7xMNqt8IkoKW4"
            + "PhLgVMgsu3fPfMURV9XTjpM9TUnCEnB4mYARtz5mGTh3QYIwtuJI9UL8nFrob7XElGp+QI8EpOOsuD0lCj87dBm/bz9wSYM87Pjj"
            + "UFZWzX5th7J+TyI+BBiCBsk27a7a2VM9Fcp1tTpZKNItK07cLbsGapr/KKJlpTAbk3ZboXBz5d7TopoT65krlLVJmS7eany0bXmY"
            + "d1aTE20nYmYmgacTANE4tBCeh5K0goiZCCLJfMTYX7dH4ejW64uxLr9E6SregNHVt6TLie+PXHdhVEAF4RHJmSkuGt5yK8IjmZax"
            + "J5bT1MimmAlJLBjjP4UvRMdjFBtvd+XEMK8xT9uQ45+KbSd0szXV8PanFANcMPD85UZyB1ZxWAiChYizrio6MF3Hp6p4pLtlMVnH"
            + "HrKPY6XS7lZbpi0yucjyUGI4PSkgpE//tzwuDGadPrwDksTCipgEkjB6ik5hThfyXRowggL5BgkqhkiG9w0BBwGgggLqBIIC5jCC"
            + "AuIwggLeBgsqhkiG9w0BDAoBAqCCAqYwggKiMBwGCiqGSIb3DQEMAQMwDgQIN2fl+BcNpV8CAggABIICgDOJfMeDo4izSthJc7Y7"
            + "yispgO6K76i3eanyavYFkzjVaSja1SABh7E1Gdgy01QWyDCMCpDS7pMp7F2ohK7pk9dOdoliEhd0OjM7/4Jklq6ceXY2z05pah/m"
            + "N8kMltUvTxbzobTmnEITvamtOiGVyR7am4u5TzxA3Ng7iwWaIqnDubx04BNjFy+wEwqsdS6/jvBpi6HFLNCBWc1CyJhDdxKqOA4V"
            + "2xdybXi2GlrP77nb5GoZ0qeupaiqeQY/5jfro3qmO8jDaCCUmLeRiHC4A0j7K8iBkk5Jj6YCEJmWYIPOuNqzOUZSXLWHH0+D8AWW"
            + "ewyxrjSl43UrItotmY6GSt738VZaRB5/BZyhUzS/NSm3zL8qZduChK7iqidg+E7QIFg2pv+p7Qg40ZPW4iV1okY0AqPqX3cO2in4"
            + "t5Jgm75mOYsxOtG+b9FNnHyheYJuerVKoY1ocJmOFLPNacvGA630G8ewUl3YMNN51rY6rkPYaD6suaOM8FeEAdchaOXmWwc/dbBK"
            + "3fomD9pDH6VvPnXS5Q0sp15W66Y7SoPrghZiN0TZ2rITHQbzE1dC/fa51ZjSHuTKcBLhVRJo/RIUh4X0g9YORiIUx5VnQUSK4dHK"
            + "f3vfqaQs33EmifHl6xmJBoBQQ0bV5HqqOl/xYl6NRwhgaFZo9Co31sIW9S4uUgw87pk2IJOdv6KoOKDCWVYqCpV9sGJqLNDCceQt"
            + "yCQS4XXUi11xfqri/NHDRHSJrfTR77HuBsSjqg7uQMQvYmaJrcNEgkia9q79PEmRTZQBbLbBg+/8Gn1vX37U1WP97+h1+0HRsuHq"
            + "9Wuyn8pHKtqIjcLuM/mJ5Yrgu48I7EWrXpQxJTAjBgkqhkiG9w0BCRUxFgQUcsjAgc6sk73MAs2gfpUjn1kcKkwwMTAhMAkGBSsO"
            + "AwIaBQAEFLGnZPY3v4tZ1IvoD0hOwVYqb7hnBAiiBgQ2mUHvUAICCAA=";

        // the backup folder of the rules (RCFileRecovererConfig's default)
        private static string[] Backups(string name)
        {
            // Backup copies keep the source name after a prefix and "_" (the error test below
            // matches eight hex digits and "_"), so "*_" + name finds the copies of one input. The
            // folder comes from the config default, not from the test folder, so tests put a
            // random tag in their names to keep other tests' copies out of the match.
            return Directory.GetFiles(new RCFileRecovererConfig().recovery_dir, "*_" + name);
        }

        // signature settings with store folders (as the settings window saves them) and one contact
        private string SignContact()
        {
            Directory.CreateDirectory(P("keys"));
            // The key file goes into the folder that both store folders below point at.
            File.WriteAllBytes(P("keys/bank.pfx"), Convert.FromBase64String(BankPfx));
            RCSignaConf conf = new RCSignaConf(1, "test");
            // The keys folder is given for both of the first two folders of set_init_3p, as the
            // settings window stores them.
            conf.set_init_3p(P("keys"), P("keys"), "");
            conf.save_to_db(fx.Db);
            RCSignaContact contact = new RCSignaContact(1, "bank", 1L);
            // The contact is tied to its key by the subject CN=Bank Test, which is the subject the
            // constant's comment gives for the PFX.
            contact.set_cert("CN=Bank Test");
            contact.save_to_db(fx.Db);
            // The returned code is passed as a step input to the rules that need a signing contact
            // (550_IN, FSFM_407_OUT).
            return contact.get_strcode();
        }

        // the log as the logging thread takes it (TrGlobal.ebuffer, Data.flush_events)
        private static List<REvent> Logged()
        {
            // Both globals are created only when null, so Logged also works before any rule run
            // has set them.
            if (TrGlobal.ebuffer == null) TrGlobal.ebuffer = new RCEventBuffer();
            if (TrGlobal.app_stater == null) TrGlobal.app_stater = new RCAppStater();
            List<REvent> list = new List<REvent>();
            int n;
            // get_events_and_flush hands back the head of a linked chain and empties the buffer;
            // following __ex_ptr_next copies the chain into a list in buffer order.
            for (REvent e = TrGlobal.ebuffer.get_events_and_flush(out n); e != null; e = e.__ex_ptr_next)
            {
                list.Add(e);
            }
            return list;
        }

        /// <summary>
        /// Each entry's body is "body of " plus the entry name in UTF-8, so an unpacked file shows
        /// which entry it came from. Disposing the stream through using finishes the archive before
        /// a rule reads it.
        /// </summary>
        private void Zip(string rel, params string[] entries)
        {
            using (ZipOutputStream zs = new ZipOutputStream(File.Create(P(rel))))
            {
                foreach (string n in entries)
                {
                    zs.PutNextEntry(new ZipEntry(n));
                    byte[] b = System.Text.Encoding.UTF8.GetBytes("body of " + n);
                    zs.Write(b, 0, b.Length);
                    zs.CloseEntry();
                }
            }
        }

        [Fact]
        public void FCopy_WithBackup_CopiesEveryInput_ThroughTheBackupFolder()
        {
            // Eight hex characters of a new GUID make the input names unique, because Backups
            // searches a folder that other tests also use.
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            Put("in/a" + tag + ".txt", "alpha");
            Put("in/b" + tag + ".txt", "beta");
            // SaveRule returns the rule it stored; this checks that file backup is on by default,
            // the condition the rest of the test relies on.
            Assert.True(SaveRule(Op("FCOPY", M("in\\*.txt"), M("out\\<RES_NAME>.<RES_EXT>"), "", "")).get_use_file_backup());

            AssertNoError(RunInRules());

            Assert.Equal("alpha", File.ReadAllText(P("out/a" + tag + ".txt")));
            Assert.Equal("beta", File.ReadAllText(P("out/b" + tag + ".txt")));
            // Both sources left the input folder even though they passed through the backup
            // folder.
            Assert.Empty(Directory.GetFiles(P("in")));
            // the inputs went to the backup folder and, the rule done, were cleared from it
            Assert.Empty(Backups("a" + tag + ".txt"));
            Assert.Empty(Backups("b" + tag + ".txt"));
        }

        [Fact]
        public void RuleFileError_KeepsTheInputsInTheBackupFolder_AndNamesThem()
        {
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            Put("in/a" + tag + ".txt", "no report date here");
            Put("in/b" + tag + ".txt", "nor here");
            // OTCH_DATE needs a report date read from the file's content. Neither plain text input
            // has one, so the step fails on the first file and the rule ends with an error.
            SaveRule(Op("FCOPY", M("in\\*.txt"), M("out\\<RES_NAME>_<OTCH_DATE:yyyyMMdd>.<RES_EXT>"), "", ""));
            // Drains any earlier events so the Logged call after the run sees only this run's
            // events.
            Logged();

            Assert.Equal(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, RunInRules().get_last_rule_end_res());

            // Exactly one files-error event is raised for the rule, covering both inputs rather
            // than one event per file.
            REvent evt = Logged().OfType<REventRuleInFilesError>().Single();
            // write_to_db returns the new event id, and that id keys the s_events_files rows read
            // below.
            long evt_id = evt.write_to_db(fx.Db);
            Assert.Equal("no report date here", File.ReadAllText(Backups("a" + tag + ".txt").Single()));
            Assert.Equal("nor here", File.ReadAllText(Backups("b" + tag + ".txt").Single()));
            // the event's files as the events pane reads them (CFormIxvoBex.Reload.cs)
            List<string> names = new List<string>();
            NpgsqlDataReader rdr;
            fx.Db.do_exec_query("SELECT * FROM s_events_files WHERE evt_id = " + evt_id + " ORDER BY short_name", out rdr, true, true);
            try
            {
                while (rdr.Read())
                {
                    RCBackupedFile f = new RCBackupedFile(evt_id, rdr);
                    // The backup name is eight lowercase hex digits, "_" and the source name, e.g.
                    // "1a2b3c4d_a" + tag + ".txt".
                    Assert.Matches("^[0-9a-f]{8}_[ab]" + tag + "\\.txt$", f.get_backup_fname());
                    // The stored source path is the folder and may end in a separator. Both sides
                    // go through GetFullPath and the trailing separator is trimmed, so ".../in/"
                    // and ".../in" compare equal.
                    Assert.Equal(Path.GetFullPath(P("in")), Path.GetFullPath(f.get_source_fpath()).TrimEnd(Path.DirectorySeparatorChar));
                    names.Add(f.get_source_fname());
                }
            }
            finally
            {
                rdr.Close();
            }
            // The names are sorted again here, so the check does not depend on how the database
            // orders short_name.
            Assert.Equal(new[] { "a" + tag + ".txt", "b" + tag + ".txt" }, names.OrderBy(n => n));
        }

        [Fact]
        public void Op1459Out_LoadsEveryReceipt()
        {
            // PadRight turns "et" into "et" followed by 48 'a' or 'b' characters, so each name is
            // 54 characters and the two differ only after the second one. Each receipt's
            // NFILE_ESDT holds its own name without the leading "et".
            string[] names = { "et".PadRight(50, 'a') + ".xml", "et".PadRight(50, 'b') + ".xml" };
            foreach (string n in names)
            {
                Put("in/" + n, "<KVIT><DATE_KVIT_ESDT_BNK>01.02.2024</DATE_KVIT_ESDT_BNK><TIME_KVIT_ESDT_BNK>10:20:30</TIME_KVIT_ESDT_BNK>"
                    + "<REZ_ESDT>0</REZ_ESDT><NFILE_ESDT>" + n.Substring(2) + "</NFILE_ESDT></KVIT>");
            }
            Directory.CreateDirectory(P("out"));
            // The step's extra inputs are "", "0001" and "0000" at positions 1 to 3.
            RCRuleOperationBase op = Op("1459_OUT", M("in\\*.xml"), M("out\\<RES_NAME>.<RES_EXT>"), "", "0001", "0000");
            // "Режим совместимости Дельта": no sender contact is needed
            op.load_from_xml(op.pack_to_xml().Replace("<delta_mode>False</delta_mode>", "<delta_mode>True</delta_mode>"));
            SaveRule(op);

            AssertNoError(RunInRules());

            Assert.Empty(Directory.GetFiles(P("in")));
            foreach (string n in names)
            {
                // Each receipt is stored in s_1459_files under its upper-cased short name, and
                // exactly once.
                Assert.Equal(1L, fx.Db.do_scalar_query("SELECT COUNT(*) FROM s_1459_files WHERE f_short_name = '" + n.ToUpper() + "'", true, true));
            }
        }

        [Fact]
        public void Op550In_UnpacksEachArchive()
        {
            // Two archives of two entries each, so each unpack message below counts 2 files.
            Zip("in/first.zip", "one.txt", "two.txt");
            Zip("in/second.zip", "three.txt", "four.txt");
            // The signing contact's code goes in as the step's second input.
            SaveRule(Op("550_IN", M("in\\*.zip"), M("out\\<RES_NAME>.<RES_EXT>"), SignContact()));
            Logged();

            AssertNoError(RunInRules());

            // Only the per-archive unpack messages contain this count text. Finding exactly two
            // shows that each archive was unpacked once, and the checks below tie each message to
            // its own archive and entry names.
            string[] unpacked = Logged().Select(e => e.get_long_message()).Where(m => m.Contains("распакован в - 2 файлов")).ToArray();
            Assert.Equal(2, unpacked.Length);
            Assert.Contains(unpacked, m => m.Contains("first.zip") && m.Contains("one.txt") && m.Contains("two.txt"));
            Assert.Contains(unpacked, m => m.Contains("second.zip") && m.Contains("three.txt") && m.Contains("four.txt"));
            Assert.Empty(Directory.GetFiles(P("in")));
        }

        [Fact]
        public void Fsfm407Out_PacksEachReportIntoATransportArchive()
        {
            // the settings' default ARJ (rc_loc_data), set as the worker sets it (CRWorkerTr)
            CRMyArj.set_arj_dir(TrGlobal.StrExeDir + "\\ARJ\\arj.exe");
            // Two reports named "DI_" plus 44 equal digits, each holding only an XML declaration
            // and an empty root element.
            Put("in/DI_" + new string('1', 44) + ".xml", "<?xml version=\"1.0\" encoding=\"utf-8\"?><Файл/>");
            Put("in/DI_" + new string('2', 44) + ".xml", "<?xml version=\"1.0\" encoding=\"utf-8\"?><Файл/>");
            Directory.CreateDirectory(P("out"));
            // The third input is "044525000/0001/0000" and the fourth is the signing contact.
            SaveRule(Op("FSFM_407_OUT", M("in\\*.xml"), M("out\\<RES_NAME>.<RES_EXT>"), "044525000/0001/0000", SignContact()));

            AssertNoError(RunInRules());

            Assert.Empty(Directory.GetFiles(P("in")));
            // One .arj archive per report, not one shared archive.
            Assert.Equal(2, Directory.GetFiles(P("out"), "*.arj").Length);
        }

        [Fact]
        public void FKlikoParseOut_StoresEachReportUnderItsFileName()
        {
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            // The tag Ф101 is mapped to OKUD 0409101, the code that both reports carry in their
            // OED form.
            fx.Db.do_command_query_par("INSERT INTO s_tags(tag_name, okud) VALUES (:param01, :param02)", new[] { "Ф101", "0409101" }, true, true);
            // The two reports differ only in their DTMO value, so each is stored as its own
            // report.
            Put("in/g1" + tag + ".txt", "BEGIN_REPORT G\r\nBEGIN_FORM OED\r\n\"OKUD\",\"0409101\"\r\n\"DTMO\",\"20240201\"\r\nEND_FORM OED\r\n");
            Put("in/g2" + tag + ".txt", "BEGIN_REPORT G\r\nBEGIN_FORM OED\r\n\"OKUD\",\"0409101\"\r\n\"DTMO\",\"20240301\"\r\nEND_FORM OED\r\n");
            // A null result leaves the step's result mask unset, so only the input mask is filled.
            SaveRule(Op("FKLIKO_PARSE_OUT", M("in\\*.txt"), null));

            AssertNoError(RunInRules());

            Assert.Empty(Directory.GetFiles(P("in")));
            foreach (string n in new[] { "g1" + tag + ".txt", "g2" + tag + ".txt" })
            {
                // Exactly one s_files row per input, under its short name.
                Assert.Equal(1L, fx.Db.do_scalar_query("SELECT COUNT(*) FROM s_files WHERE f_short_name = '" + n + "'", true, true));
            }
        }
    }
}
