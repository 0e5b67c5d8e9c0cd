/*
 * Covers several flows against the test database and files. It reads the active database block of
 * a service settings file and drives the settings window's scan start date dialogs for one
 * transport account. It also checks the text of a multi-file deletion event, an AZV incoming run
 * with ZKZ saving off, and a generated C199 request. Tests that make a temporary file, folder or
 * database remove it in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace ixvobex.Tests
{
    public partial class DataTests
    {
        /// <summary>
        /// The service's settings file (rcoll_serv_conf.xml) may hold several database settings;
        /// the one marked is_active is read.
        /// </summary>
        [Fact]
        public void ServiceSettings_SecondOfTwoDbProperties_ActiveOneIsRead()
        {
            string f = Path.Combine(Path.GetTempPath(), "rcoll_serv_" + Guid.NewGuid().ToString("N") + ".xml");
            // The first block is inactive and has no DbPort; the asserts below pass only if the
            // second, active block is the one read.
            File.WriteAllText(f, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<RCollServConfig>\r\n" +
                "<IxvoBexDbProperties is_active=\"false\"><DbName>old_db</DbName><DbHostAddr>10.0.0.1</DbHostAddr>" +
                "<RexServUser login=\"old\"><pwd></pwd></RexServUser></IxvoBexDbProperties>\r\n" +
                "<IxvoBexDbProperties is_active=\"true\"><DbName>ixvobex</DbName><DbHostAddr>127.0.0.1</DbHostAddr>" +
                "<DbPort>5432</DbPort><RexServUser login=\"backend\"><pwd></pwd></RexServUser></IxvoBexDbProperties>\r\n" +
                "</RCollServConfig>");
            try
            {
                string err;
                RPsDbConfig c = new RCLocalServConfig(f, out err).get_db_config();
                Assert.Equal("", err);
                Assert.Equal("ixvobex", c.db_str);
                Assert.Equal("backend", c.user_str);
                // ip_str is matched by prefix because it can carry more after the address; the
                // scan date test splits it on ':' to get the host.
                Assert.StartsWith("127.0.0.1", c.ip_str);
            }
            finally
            {
                File.Delete(f);
            }
        }

        /// <summary>
        /// Settings window, "set the scan start date" of the transport module: the date chosen
        /// goes to the account chosen (tr_nodes of 003's schema) and a request for it is queued.
        /// </summary>
        [Fact]
        public void Settings_P5ScanStartDate_SetForTheChosenAccountOnly()
        {
            // A throwaway transport database with a random name is built from the fixture's
            // connection settings, using only the host part of ip_str.
            RcTranCore.DbConfig tc = new RcTranCore.DbConfig
            {
                Address = db.Config.ip_str.Split(':')[0], Port = db.Config.port_str, User = db.Config.user_str,
                Password = db.Config.pwd_str, DbName = "p5scan_" + Guid.NewGuid().ToString("N").Substring(0, 12), Node = "n1"
            };
            RcTranCore.RctResult r;
            RcTranCore.DbUtil.CreateDb(tc, out r, info => { });
            Assert.True(r.IsOk(), r.ToString());
            // pc points PsDb at the new database, and DropDb in finally removes it even when an
            // assert fails.
            RPsDbConfig pc = DataDbFixture.MakeConfig(tc.DbName);
            try
            {
                // Two accounts are saved so the test can show that only the chosen one, acc_n2,
                // receives the date.
                foreach (string n in new[] { "n1", "n2" })
                {
                    RcTranCore.DbWorker.SavePortalConfig(new RcTranCore.PortalConfig { NodeId = n, Username = "acc_" + n, Password = "p" }, out r);
                    Assert.True(r.IsOk(), r.ToString());
                }
                PsDb c = new PsDb();
                string err;
                Assert.True(c.connect_no_vs(pc, out err), err);
                // saving a node queues its own "update config" request; only the button's one is wanted
                c.do_command_query("DELETE FROM tr_requests", true, true);
                // The day is ten days in the past; it is later compared in yyyy-MM-dd form against
                // last_recv_time of n2.
                DateTime day = DateTime.Today.AddDays(-10);
                Exception fail = null;
                // The handler opens modal dialogs, so it runs on its own STA thread. Any exception
                // there is kept in fail, since xUnit would not see it on that thread.
                Thread t = new Thread(() =>
                {
                    try
                    {
                        CFormWerba w = new CFormWerba();
                        // db_conn is private, so it is set by reflection to make the form use this
                        // test's connection.
                        typeof(CFormWerba).GetField("db_conn", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(w, c);
                        // the user: picks the second account, then the day, then closes the notice
                        System.Windows.Forms.Timer tm = new System.Windows.Forms.Timer { Interval = 100 };
                        // A WinForms timer still ticks while a modal dialog runs its own message
                        // loop, so each tick answers whichever dialog is visible at that moment.
                        tm.Tick += (s, e) =>
                        {
                            // The list is copied first because pressing OK closes a form, which
                            // would change OpenForms during enumeration.
                            foreach (Form f in Application.OpenForms.Cast<Form>().Where(x => x.Visible).ToList())
                            {
                                if (f is CFormDlgSelP5Acc)
                                {
                                    ((ListBox)f.Controls.Find("lbAccs", true)[0]).SelectedItem = "acc_n2";
                                    ((Button)f.Controls.Find("btnOk", true)[0]).PerformClick();
                                }
                                else if (f is CFormSelectDate)
                                {
                                    ((MonthCalendar)f.Controls.Find("monthCalendar1", true)[0]).SetDate(day);
                                    ((Button)f.Controls.Find("btnOk", true)[0]).PerformClick();
                                }
                                else if (f.GetType().Name == "MessageBoxForm")
                                    f.DialogResult = DialogResult.OK;
                            }
                        };
                        tm.Start();
                        // The private click handler is called through reflection with a null
                        // sender, and the timer is stopped only after the handler returns.
                        typeof(CFormWerba).GetMethod("BtnSetNewActTime_Click", BindingFlags.NonPublic | BindingFlags.Instance)
                            .Invoke(w, new object[] { null, EventArgs.Empty });
                        tm.Stop();
                    }
                    catch (Exception e) { fail = e; }
                });
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                // The 60-second limit keeps an unanswered dialog from hanging the run.
                Assert.True(t.Join(60000), "the settings window did not finish");
                Assert.Null(fail);

                Npgsql.NpgsqlDataReader rd;
                // Each node yields one id=date text, with an empty date where last_recv_time is
                // null, ordered by id so the expected string is fixed.
                c.do_exec_query("SELECT id || '=' || COALESCE(last_recv_time::date::text, '') AS v FROM tr_nodes ORDER BY id", out rd, true, true);
                string nodes = "";
                while (rd.Read())
                    nodes += rd["v"] + " ";
                rd.Close();
                Assert.Equal("n1= n2=" + day.ToString("yyyy-MM-dd") + " ", nodes);
                // Exactly one request must remain, and it must be for n2 with tr_type 4, since
                // earlier requests were deleted before the click.
                Assert.Equal(1, c.do_scalar_query("SELECT COUNT(*) FROM tr_requests", true, true));
                Assert.Equal(1, c.do_scalar_query("SELECT COUNT(*) FROM tr_requests WHERE tr_node_id='n2' AND tr_type=4", true, true));
                c.disconnect();
            }
            finally
            {
                DataDbFixture.DropDb(pc);
            }
        }

        /// <summary>
        /// The event of a deletion of several files with a reason (as RCFileRecoverer logs the
        /// removal of a rule's inputs): the count, the reason, then the names.
        /// </summary>
        [Fact]
        public void Events_DeletionOfSeveralFilesWithReason_Text()
        {
            // Draining the buffer first leaves only the events raised by the call below.
            TakeBufferedEvents();
            REventFileDel.REventFileDel_generate(new[] { "/in/a.txt", "/in/b.txt", "/in/c.txt" }, null, "(причина)");

            REvent e = TakeBufferedEvents().Find(x => x.get_short_message().StartsWith("Удалено"));
            Assert.Equal("Удалено 3 файлов, (причина)", e.get_short_message());
            // The long message is the short text, a colon, then each path on its own
            // CRLF-separated line in the order given.
            Assert.Equal("Удалено 3 файлов, (причина):\r\n/in/a.txt\r\n/in/b.txt\r\n/in/c.txt", e.get_long_message());
        }

        /// <summary>
        /// AZV incoming: with "Сохранять ZKZ" off, an IESr2 protocol goes to the receipts folder and
        /// the ZKZ embedded in it does not; both are registered.
        /// </summary>
        [Fact]
        public void AzvIn_Iesr2WithEmbeddedZkz_ZkzNotCopiedWhenSwitchedOff()
        {
            AzvInIesr2WithEmbeddedZkz(false, (c, kvit, docs) =>
            {
                Assert.Equal(2, docs.Count);
                // docs[1] is the embedded ZKZ, named after the request file given in its
                // ИмяФайлаЗапроса attribute.
                Assert.StartsWith("ZKZ_ZBR_REQ1_", docs[1].get_short_f_name);
                // Only the protocol lands in kvit; the ZKZ is still registered, which gives two
                // rows in s_azv_files.
                Assert.Equal(new[] { "IESR2PROTOCOL_1.xml" }, Array.ConvertAll(Directory.GetFiles(kvit), Path.GetFileName));
                Assert.Equal(2, c.do_scalar_query("SELECT COUNT(*) FROM s_azv_files", true, true));
            });
        }

        /// <summary>
        /// The settings window's "generate C199" (CForm5930Gen): one root element edo:C199 in the
        /// 5930 namespace, with its attributes.
        /// </summary>
        [Fact]
        public void Doc5930_GenerateC199_WritesPrefixedRoot()
        {
            string dir = Path.Combine(Path.GetTempPath(), "gen5930_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                lkcb_workflow.RC5930Document doc = new lkcb_workflow.RC5930Document(lkcb_workflow.EDoc5930InternalType.DOC_TYPE_5930_C199);
                doc.set_author("1234567890");
                // generate returns the full path of the written file, and its file name must match
                // EDFileName.
                string f = doc.generate(dir);

                XmlDocument x = new XmlDocument();
                x.Load(f);
                // Name keeps the edo prefix, unlike LocalName, so this also checks that the prefix
                // is written.
                Assert.Equal("edo:C199", x.DocumentElement.Name);
                Assert.Equal("urn:cbr-ru:edo:v2023.1.0", x.DocumentElement.NamespaceURI);
                Assert.Equal("1234567890", x.DocumentElement.GetAttribute("EDAuthor"));
                Assert.Equal(Path.GetFileName(f), x.DocumentElement.GetAttribute("EDFileName"));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
