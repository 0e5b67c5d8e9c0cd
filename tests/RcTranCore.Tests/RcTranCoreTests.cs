/*
 * Exercises RcTranCore's database layer (DbWorker, DbUtil, DbCaller) and its XML configuration and
 * serialization against a real PostgreSQL database that DbFixture creates once for the class and
 * drops afterwards. Because DbCaller holds its connection settings statically, the test
 * constructor points it back at the fixture database and makes sure the fixture node exists in
 * tr_nodes before every test. Tests share one database, so each one makes its names and GUIDs
 * unique and looks its rows up by id or filter rather than counting the whole table. Failures are
 * checked through RctResult and its ErrorCode: DbData for SQL errors, DbConnect for a refused
 * login, User for invalid input.
 */
using Npgsql;
using RcTranCore;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace RcTranCore.Tests
{
    /// <summary>
    /// Creates a fresh database on the local PostgreSQL through DbUtil.CreateDb and drops it at the end.
    /// Connection: RCT_PGHOST (127.0.0.1), RCT_PGPORT (5432), RCT_PGUSER (backend), RCT_PGPASSWORD (backend).
    /// </summary>
    public class DbFixture : IDisposable
    {
        /// <summary>
        /// Kept so tests and Dispose can reach the same database and credentials; Dispose clones it
        /// rather than changing it.
        /// </summary>
        public readonly DbConfig Config;
        /// <summary>
        /// Collects the text lines CreateDb reports while building the schema; the schema test
        /// looks for the upgrade-to-version-2 line here.
        /// </summary>
        public readonly List<string> Progress = new List<string>();
        /// <summary>
        /// Creation is not asserted here; every test constructor asserts it, so a failed setup
        /// shows in each test with the result text.
        /// </summary>
        public readonly RctResult CreateResult;
        public readonly string Folder;

        public DbFixture()
        {
            // Every connection setting falls back to a default when its environment variable is
            // unset.
            Config = new DbConfig
            {
                Address = Env("RCT_PGHOST", "127.0.0.1"),
                Port = Env("RCT_PGPORT", "5432"),
                User = Env("RCT_PGUSER", "backend"),
                Password = Env("RCT_PGPASSWORD", "backend"),
                DbName = "rct_test_" + Guid.NewGuid().ToString("N").Substring(0, 12),
                Node = "node_t"
            };
            // CreateDb builds the schema and also reports progress through the callback; its
            // outcome lands in CreateResult.
            DbUtil.CreateDb(Config, out CreateResult, info => Progress.Add(info));
            Folder = Path.Combine(Path.GetTempPath(), "rct_tests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
        }

        private static string Env(string name, string def)
        {
            return Environment.GetEnvironmentVariable(name) ?? def;
        }

        /// <summary>
        /// Points DbCaller at the test database again (a test may have changed it).
        /// </summary>
        public void Use()
        {
            DbCaller.SetConfig(Config);
        }

        public void Dispose()
        {
            // Pooled connections to the test database would otherwise stay open and keep the
            // database in use.
            NpgsqlConnection.ClearAllPools();
            // The drop has to run from another database, since PostgreSQL will not drop the one
            // the session is connected to; the clone leaves Config pointing at the test database.
            var admin = (DbConfig)Config.Clone();
            admin.DbName = "postgres";
            using (var conn = new NpgsqlConnection(admin.GetConnString()))
            {
                conn.Open();
                // WITH (FORCE) makes PostgreSQL end any session still attached instead of failing
                // the drop.
                using (var cmd = new NpgsqlCommand("DROP DATABASE IF EXISTS " + Config.DbName + " WITH (FORCE)", conn))
                    cmd.ExecuteNonQuery();
            }
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// The jobs of RcTranCore against a local PostgreSQL database. One class, so the tests do not
    /// run in parallel on the shared static DbCaller configuration.
    /// </summary>
    public class RcTranCoreTests : IClassFixture<DbFixture>
    {
        private readonly DbFixture db;

        public RcTranCoreTests(DbFixture db)
        {
            this.db = db;
            // xUnit builds a new test class instance for each test, so this check and the two
            // calls below run before every test.
            Assert.True(db.CreateResult.IsOk(), db.CreateResult.ToString());
            // BadConnection_GivesConnectError swaps the static configuration; calling Use here
            // keeps any other test from inheriting it.
            db.Use();
            SaveNode();
        }

        private static void Ok(RctResult result)
        {
            Assert.True(result.IsOk(), result.ToString());
        }

        /// <summary>
        /// Messages and requests refer to tr_nodes, so the current node is stored first.
        /// </summary>
        private void SaveNode()
        {
            RctResult result;
            // Saving only when the node is missing keeps this step repeatable across the many test
            // instances sharing one database.
            if (DbWorker.GetPortalConfig(db.Config.Node, out result) == null)
            {
                DbWorker.SavePortalConfig(new PortalConfig { NodeId = db.Config.Node, Username = "user", Password = "pwd" }, out result);
                Ok(result);
            }
        }

        private string MakeFile(string name, int size)
        {
            string path = Path.Combine(db.Folder, name);
            // Zero-filled content is enough; these tests only store the path and size.
            File.WriteAllBytes(path, new byte[size]);
            return path;
        }

        private static string NewGuid()
        {
            return Guid.NewGuid().ToString();
        }

        [Fact]
        public void CreateDb_BuildsSchemaAndUpgradeIsRepeatable()
        {
            RctResult result;
            // A freshly created database is at version 2, and CreateDb reported reaching it.
            Assert.Equal(2, DbWorker.GetDatabaseVersion(out result));
            Ok(result);
            Assert.Contains(db.Progress, p => p.Contains("обновлена до версии '2'"));

            // Running the upgrade again from version 0 on a built schema must succeed and leave
            // the version at 2.
            DbUtil.UpgradeDb(db.Config, 0, out result, info => { });
            Ok(result);
            Assert.Equal(2, DbWorker.GetDatabaseVersion(out result));
            // The statement only succeeds if both columns exist in tr_msg_out, which checks the
            // upgraded table layout.
            DbWorker.ExecuteScript("SELECT tran_status_files_ind - tran_status_files_ind_rc FROM tr_msg_out", false, out result);
            Ok(result);
            Assert.True(DbUtil.CheckServerConnection(out result));
        }

        [Fact]
        public void Events_SavedAndFoundByFilter()
        {
            RctResult result;
            // A GUID in the text makes the info filter match only this event even though other
            // tests log into the same table.
            string text = "событие " + NewGuid();
            string msgGuid = NewGuid();
            DbWorker.SaveEvent(text, EventType.Warning, msgGuid, 0, null, out result);
            Ok(result);

            var events = DbWorker.GetEventsList(new EventsSqlFilter { InfoFilter = text, EventTypeFilter = EventType.Warning, DateFrom = DateTime.Today }, out result);
            Ok(result);
            var evt = Assert.Single(events);
            Assert.Equal(EventType.Warning, evt.Type);
            Assert.Equal(msgGuid, evt.MessageGuid);
            // SaveEvent is given no node, yet the event carries the configured node.
            Assert.Equal(db.Config.Node, evt.NodeId);
            Assert.Null(evt.RuleId);
        }

        [Fact]
        public void PortalConfig_SavedUpdatedAndQueuesRequest()
        {
            RctResult result;
            // A fresh node name keeps this test's row apart from the fixture node, which later
            // tests still need.
            string node = "p" + NewGuid().Substring(0, 8);
            var config = new PortalConfig { NodeId = node, Username = "first", Password = "pwd", SendActive = true };
            DbWorker.SavePortalConfig(config, out result);
            Ok(result);
            config.Username = "second";
            // The second save of the same node updates the existing row, which the Username read
            // back confirms.
            DbWorker.SavePortalConfig(config, out result);
            Ok(result);

            var read = DbWorker.GetPortalConfig(node, out result);
            Ok(result);
            Assert.Equal("second", read.Username);
            Assert.True(read.SendActive);
            Assert.Equal(PortalConfig.DefaultLastRecvTime, read.LastRecvTime);
            Assert.Contains(DbWorker.GetNodesList(out result), n => n.NodeId == node);
            Ok(result);

            read.LastRecvTime = new DateTime(2024, 5, 6, 7, 8, 9);
            DbWorker.SaveLastRecvTime(read, out result);
            Ok(result);
            // The stored time is compared after ToLocalTime, because the value set here is local
            // while the one read back is converted before comparing.
            Assert.Equal(read.LastRecvTime, DbWorker.GetPortalConfig(node, out result).LastRecvTime.ToLocalTime());

            DbWorker.DeletePortalConfig(node, out result);
            Ok(result);
            // After deletion the lookup returns null rather than failing.
            Assert.Null(DbWorker.GetPortalConfig(node, out result));
        }

        [Fact]
        public void Requests_QueuedMovedAndRead()
        {
            RctResult result;
            string guid = NewGuid();
            var request = new Request { NodeId = db.Config.Node, Type = RequestType.LoadMessage, State = RequestState.Pending, MsgGuid = guid };
            long id = DbWorker.SaveRequest(request, out result);
            Ok(result);
            // Saving marks the request as no longer new and returns its database id, used for all
            // lookups below.
            Assert.False(request.IsNew);

            Assert.True(DbWorker.UpdateRequestState(request, RequestState.Running, out result));
            // the stored state is Running now, so a second move from Pending fails
            Assert.False(DbWorker.UpdateRequestState(request, RequestState.Done, out result));
            // A refused state move is a normal outcome, not an error: the result stays OK.
            Ok(result);
            // SetRequestState moves by id without checking the current state, so it succeeds where
            // the conditional move did not.
            DbWorker.SetRequestState(id, RequestState.Error, "отказ", out result);
            Ok(result);

            // The Error list may hold requests from other tests, hence the lookup by id.
            var read = DbWorker.GetRequests(RequestState.Error, out result).Find(r => r.DbId == id);
            Ok(result);
            Assert.Equal(RequestType.LoadMessage, read.Type);
            Assert.Equal(guid, read.GetMsgGuid());

            var send = new Request
            {
                NodeId = db.Config.Node, Type = RequestType.SendMessage, State = RequestState.Pending,
                MsgToSend = new Message2Send { Title = "Тема", TaskName = "Zadacha_137", FilePaths = new[] { "a.xml" } }
            };
            long sendId = DbWorker.SaveRequest(send, out result);
            Ok(result);
            var readSend = DbWorker.GetRequests(RequestState.Pending, out result).Find(r => r.DbId == sendId);
            Assert.Equal("Zadacha_137", readSend.MsgToSend.TaskName);
            // The nested message to send, including its file list, survives the store-and-read
            // round trip.
            Assert.Equal(new[] { "a.xml" }, readSend.MsgToSend.FilePaths);
        }

        [Fact]
        public void Rules_SavedReadAndDeleted()
        {
            RctResult result;
            var rule = new MessageRule { Name = "Правило " + NewGuid(), IoType = RuleIoType.Inbox, Priority = 5 };
            // The task-name filter holds a semicolon-separated list; the Fits checks below show a
            // message matching either name fits and one matching neither does not.
            rule.Filters.List.Add(new MsgFilter(FilterKey.Taskname, "Zadacha_159;Zadacha_156"));
            rule.Actions.List.Add(new MsgAction(ActionKey.Unload, db.Folder));
            DbWorker.SaveMsgRule(rule, out result);
            Ok(result);

            // SaveMsgRule filled in rule.DbId, which identifies the stored copy among all rules.
            var read = DbWorker.GetMsgRules(out result, true).Find(r => r.DbId == rule.DbId);
            Ok(result);
            Assert.Equal(rule.Name, read.Name);
            Assert.Equal(FilterKey.Taskname, read.Filters.List[0].Key);
            Assert.True(read.HasAction(ActionKey.Unload));
            Assert.True(read.Fits(new Message { Type = "inbox", TaskName = "Zadacha_156" }));
            Assert.False(read.Fits(new Message { Type = "inbox", TaskName = "Zadacha_137" }));

            DbWorker.DeleteMsgRule(read, out result);
            Ok(result);
            // After deletion the rule is absent from the list read with the default arguments.
            Assert.DoesNotContain(DbWorker.GetMsgRules(out result), r => r.DbId == rule.DbId);
        }

        [Fact]
        public void CheckupFilters_ValidReadInvalidLogged()
        {
            RctResult result;
            DbWorker.SaveCheckupFilter(new CheckupFilter { Name = "ok", IoType = 0, Zadacha = "Zadacha_137", Status = "new" }, out result);
            Ok(result);
            // Saving does not check the filter: the one with Zadacha "137" and no status is stored
            // and the result is OK.
            DbWorker.SaveCheckupFilter(new CheckupFilter { Name = "bad", IoType = 1, Zadacha = "137" }, out result);
            Ok(result);

            // Reading skips filters it rejects, so only the "ok" filter comes back, and the
            // rejected one is logged as an Error event quoting its XML.
            var filters = DbWorker.GetCheckupFilters(out result);
            Ok(result);
            var filter = Assert.Single(filters, f => f.Zadacha == "Zadacha_137");
            Assert.DoesNotContain(filters, f => f.Zadacha == "137");
            // The stored Status "new" and IoType 0 convert to MessageStatus.@new and
            // MessageType.inbox.
            Assert.Equal(MessageStatus.@new, filter.GetMessageFilter().Status);
            Assert.Equal(MessageType.inbox, filter.GetMessageFilter().Type);

            var events = DbWorker.GetEventsList(new EventsSqlFilter { EventTypeFilter = EventType.Error, InfoFilter = "фильтр: '<?xml" }, out result);
            Ok(result);
            // NotEmpty rather than Single, since earlier runs of this test in the same database
            // may have logged the same error.
            Assert.NotEmpty(events);
        }

        [Fact]
        public void InboxMessage_SavedWithFilesAndReadBack()
        {
            RctResult result;
            string path = MakeFile("in_" + NewGuid() + ".xml", 10);
            var message = new Message
            {
                Id = NewGuid(), Type = "inbox", Title = "Входящее", Text = "текст", TaskName = "Zadacha_137",
                CreationDate = new DateTime(2024, 1, 2, 3, 4, 5), Status = "new",
                Files = new[] { new Files { Id = NewGuid(), Name = "data.xml", Size = 10, NameFull = path, HasData = true, IsLocal = true } },
                FilesLoaded = 1
            };
            DbWorker.SaveMessage(message, out result);
            Ok(result);
            // Saving marks the message as stored and assigns DbId, which the reads below compare
            // against.
            Assert.False(message.IsNew);

            // The boolean is true for this inbox message and false for the outbox message in the
            // next test.
            var read = DbWorker.GetMessage(message.Id, true, out result);
            Ok(result);
            Assert.Equal(message.DbId, read.DbId);
            Assert.Equal("Входящее", read.Title);
            Assert.Equal(message.DbId, DbWorker.GetMessageId(message.Id, true, out result));

            var list = DbWorker.GetMessagesList(new MessagesSqlFilter { Guid = message.Id }, true, out result);
            Ok(result);
            var file = Assert.Single(Assert.Single(list).Files);
            Assert.Equal(path, file.NameFull);
            Assert.True(file.HasData);

            // An unknown GUID gives null with an OK result: not found is not an error.
            Assert.Null(DbWorker.GetMessage(NewGuid(), true, out result));
            Ok(result);
        }

        [Fact]
        public void OutboxMessage_ReceiptsAndReceiptFilesSaved()
        {
            RctResult result;
            var receipt = new Receipt
            {
                Id = NewGuid(), Status = "delivered", Message = "Загружено",
                ReceiveTime = new DateTime(2024, 1, 2, 3, 5, 0), StatusTime = new DateTime(2024, 1, 2, 3, 6, 0),
                Files = new[] { new Files { Id = NewGuid(), Name = "receipt.xml", Size = 4 } }
            };
            var message = new Message
            {
                Id = NewGuid(), Type = "outbox", Title = "Исходящее", Text = "", TaskName = "Zadacha_137",
                CreationDate = new DateTime(2024, 1, 2, 3, 4, 5), UpdatedDate = new DateTime(2024, 1, 2, 3, 6, 0),
                Status = "delivered", LocalGuid = NewGuid(), Receipts = new[] { receipt }
            };
            DbWorker.SaveMessage(message, out result);
            Ok(result);
            Assert.Equal(message.DbId, DbWorker.GetMessageId(message.Id, false, out result));

            // the receipt is stored, its file is not yet
            Assert.True(DbWorker.CheckMessageReceiptFiles(message, out result));
            Ok(result);
            Assert.False(receipt.IsNew);
            receipt.Files[0].NameFull = MakeFile("receipt_" + NewGuid() + ".xml", 4);
            receipt.Files[0].HasData = true;
            // With the receipt file now pointing at a real file with data, the update stores it,
            // after which the check turns false and the receipt's FilesLoaded reaches 1.
            DbWorker.UpdateMessageReceiptFiles(message, out result);
            Ok(result);
            Assert.False(DbWorker.CheckMessageReceiptFiles(message, out result));
            Assert.Equal(1, receipt.FilesLoaded);

            // a second receipt arrives: one new row
            var second = new Receipt { Id = NewGuid(), Status = "registered", ReceiveTime = DateTime.Now, StatusTime = DateTime.Now };
            message.Receipts = new[] { receipt, second };
            message.Status = "registered";
            // SaveMessageReceipt returns how many receipt rows it wrote: one for the new receipt,
            // zero on the unchanged repeat.
            Assert.Equal(1, DbWorker.SaveMessageReceipt(message, false, out result));
            Ok(result);
            // nothing changed: nothing saved
            Assert.Equal(0, DbWorker.SaveMessageReceipt(message, false, out result));
            Ok(result);
        }

        [Fact]
        public void DbConfig_SavedEncryptedReadBackMaskedRefused()
        {
            string file = Path.Combine(db.Folder, "db_" + NewGuid() + ".xml");
            db.Config.SaveConfig(file, DbConfigPasswordSaveType.Encrypted);
            // An encrypted save must not write the plain password inside a Password element.
            Assert.DoesNotContain("<Password>" + db.Config.Password + "<", File.ReadAllText(file));
            var read = DbConfig.ReadConfig(file);
            Assert.Equal(db.Config.Password, read.Password);
            Assert.True(read.IsValid());

            db.Config.SaveConfig(file, DbConfigPasswordSaveType.Masked);
            // A masked save does not keep the password, so the configuration read back is not
            // valid.
            Assert.False(DbConfig.ReadConfig(file).IsValid());
        }

        [Fact]
        public void Deserialize_EmptyOrBadTextGivesNull()
        {
            // Empty text, truncated XML and non-XML all give null rather than throwing.
            Assert.Null(Message.Deserialize(""));
            Assert.Null(Message.Deserialize("<Message><Id>"));
            Assert.Null(XmlSerializible<MsgFiltersList>.Deserialize("not xml"));
            var message = Message.Deserialize(new Message { Id = "x", Type = "outbox" }.Serialize());
            // A message serialized with Type "outbox" reads back with IsInbox false.
            Assert.False(message.IsInbox);
        }

        [Fact]
        public void FailingDbCall_GivesDataError()
        {
            RctResult result;
            DbWorker.ExecuteScript("SELECT * FROM no_such_table", false, out result);
            Assert.False(result.IsOk());
            // Any SQL failure, here an unknown table, is reported as ErrorCode.DbData.
            Assert.Equal(ErrorCode.DbData, result.Code);

            // a message without title and task breaks NOT NULL; its transaction is rolled back
            DbWorker.SaveMessage(new Message { Id = NewGuid(), Type = "inbox" }, out result);
            Assert.Equal(ErrorCode.DbData, result.Code);
        }

        [Fact]
        public void BadConnection_GivesConnectError()
        {
            var bad = (DbConfig)db.Config.Clone();
            // A fresh wrong password makes sure the server refuses the login.
            bad.Password = "wrong_" + NewGuid();
            DbCaller.SetConfig(bad);
            try
            {
                RctResult result;
                Assert.False(DbUtil.CheckServerConnection(out result));
                Assert.Equal(ErrorCode.DbConnect, result.Code);
            }
            finally
            {
                // Restored in finally so a failing assertion cannot leave the shared static
                // configuration broken for other tests.
                db.Use();
            }
        }

        [Fact]
        public void InvalidCheckupFilter_GivesUserError()
        {
            RctResult result;
            Assert.False(new CheckupFilter { Status = "nonsense" }.IsValid(out result));
            Assert.Equal(ErrorCode.User, result.Code);
            // A DbConfig with only an address fails CheckIsValid with an RctException rather than
            // a result code.
            Assert.Throws<RctException>(() => new DbConfig { Address = "127.0.0.1" }.CheckIsValid());
        }

        [Fact]
        public void MessagePair_LinkedWhicheverIsSavedSecond()
        {
            // a reply names the other's guid as its correlation: outbox to inbox, inbox to outbox,
            // each saved after and before the message it names
            foreach (bool replyIsInbox in new[] { false, true })
                foreach (bool replyFirst in new[] { false, true })
                {
                    RctResult result;
                    // The named message is the opposite direction of the reply; all four
                    // combinations of direction and save order run in one test.
                    var named = new Message { Id = NewGuid(), Type = replyIsInbox ? "outbox" : "inbox", Title = "t", Text = "", TaskName = "Zadacha_137", CreationDate = DateTime.Now };
                    var reply = new Message { Id = NewGuid(), Type = replyIsInbox ? "inbox" : "outbox", Title = "t", Text = "", TaskName = "Zadacha_137", CreationDate = DateTime.Now, CorrelationId = named.Id };
                    foreach (var message in replyFirst ? new[] { reply, named } : new[] { named, reply })
                    {
                        DbWorker.SaveMessage(message, out result);
                        Ok(result);
                    }
                    // The link is read straight from the table, since correlation_msg_id holds the
                    // other message's database id rather than its GUID.
                    using (var conn = new NpgsqlConnection(db.Config.GetConnString()))
                    using (var cmd = new NpgsqlCommand("SELECT correlation_msg_id FROM " + (replyIsInbox ? "tr_msg_in" : "tr_msg_out") + " WHERE id = @id", conn))
                    {
                        conn.Open();
                        cmd.Parameters.AddWithValue("id", reply.DbId);
                        // DbId is converted to int and boxed so Assert.Equal compares it with the
                        // boxed value ExecuteScalar returns; the link must be set whichever
                        // message was saved first.
                        Assert.Equal((object)(int)named.DbId, cmd.ExecuteScalar());
                    }
                }
        }
    }
}
