using System;
using System.Collections.Generic;
using System.IO;
using lkcb_workflow;
using Npgsql;
using RcTranCore;
using Xunit;

namespace ixvobex.Tests
{
    public partial class RuleEngineTests
    {
        private static void Ok(RctResult res)
        {
            Assert.True(res.IsOk(), res.ToString());
        }

        private string Text(string query)
        {
            NpgsqlDataReader r;
            fx.Db.do_exec_query(query, out r, true, true);
            try { return r.Read() ? r[0] as string : null; }
            finally { r.Close(); }
        }

        /// <summary>
        /// EPVV_OUT queues a send request for the transport agent; the agent saves the sent message
        /// and later its receipt through 003's DbWorker; one pass of RCP5UpdaterTr's work carries the
        /// receipt into the program's transport file (s_p5_tr_files) and its 5930 message list row.
        /// </summary>
        [Fact]
        public void EpvvOut_AgentReceipt_ReachesTheProgramsStatus()
        {
            DbConfig tran = ProgramDb.TranConfig(fx.DbName);
            RctResult res;
            lock (ProgramDb.Turn)
            {
                // the agent's account, as its settings save it
                DbCaller.SetConfig(tran);
                DbWorker.SavePortalConfig(new PortalConfig { NodeId = tran.Node, Username = "bank", Password = "pwd" }, out res);
                Ok(res);
            }
            Put("in/a.xml", "<a/>");
            Put("in/b.xml", "<b/>");
            Directory.CreateDirectory(P("sent"));
            SaveRule(Op("EPVV_OUT", M("in\\*.xml"), M("sent\\<RES_NAME>.<RES_EXT>"), "множество", "Отчёт", "Zadacha_137", tran.Node + " (bank)", ""));

            AssertNoError(RunInRules());

            Request req;
            lock (ProgramDb.Turn)
            {
                DbCaller.SetConfig(tran);
                req = Assert.Single(DbWorker.GetRequests(RequestState.Pending, out res).FindAll(r => r.Type == RequestType.SendMessage));
                Ok(res);
            }
            Assert.Equal("Zadacha_137", req.MsgToSend.TaskName);
            Assert.True(req.MsgToSend.FilePaths.Length >= 2, string.Join(", ", req.MsgToSend.FilePaths));

            // EPVV_OUT keeps no transport file of its own: the request is tied to one as
            // Cb5930OutContext ties the request of a 5930 message it sends
            long tr_file_id;
            new Doc5930DbFactory(fx.Db, false).register_tr_file_db_out(new List<string>(req.MsgToSend.FilePaths), DateTime.Now, tran.Node, EDocP5TranType.P5_TRAN_CB5930_OUT, "", out tr_file_id);
            ActiveKoReq doc = new ActiveKoReq(req.MsgToSend.FilePaths[0], DateTime.Now, EDocIOType.DOC_OUT);
            doc.set_tran_msg_params(tr_file_id, Path.GetFileName(req.MsgToSend.FilePaths[0]), req.MsgToSend.FilePaths.Length, DateTime.Now, "", "");
            doc.register_db(fx.Db);
            fx.Db.do_command_query_par("UPDATE s_p5_tr_files SET rc_tr_out_request_id = CAST(:param01 AS integer) WHERE tr_file_id = CAST(:param02 AS integer)",
                new string[] { req.DbId.ToString(), tr_file_id.ToString() }, true, false);

            // the agent: the message sent for the request, the request done, then a receipt
            Message msg = new Message
            {
                Id = Guid.NewGuid().ToString(), Type = "outbox", Title = req.MsgToSend.Title, Text = "", TaskName = req.MsgToSend.TaskName,
                CreationDate = DateTime.Now, Status = "sent", LocalGuid = req.MsgToSend.LocalGuid, RequestId = req.DbId
            };
            lock (ProgramDb.Turn)
            {
                DbCaller.SetConfig(tran);
                DbWorker.SaveMessage(msg, out res);
                Ok(res);
                DbWorker.SetRequestState(req.DbId, RequestState.Done, out res);
                Ok(res);
                msg.Receipts = new[] { new Receipt { Id = Guid.NewGuid().ToString(), Status = "delivered", Message = "Доставлено", ReceiveTime = DateTime.Now, StatusTime = DateTime.Now } };
                msg.Status = "delivered";
                msg.UpdatedDate = DateTime.Now;
                Assert.Equal(1, DbWorker.SaveMessageReceipt(msg, false, out res));
                Ok(res);
            }

            // one pass of RCP5UpdaterTr.th_main's work
            Assert.True(RCP5UpdaterTr.is_rc_tran_module_exists(fx.Db, true));
            RCP5UpdaterTr.is_db_extension_enabled(fx.Db, true);
            List<RCP5OutMessageInfo> changed;
            RCP5UpdaterTr.stat_monitor.check_out_status_updated(fx.Db, out changed);

            string status = "SELECT tr_file_guid || ' ' || tr_last_status || ' ' || tr_last_status_txt FROM ";
            string expected = msg.Id + " " + (int)EsodHttpClient.StatusKey.delivered + " delivered";
            Assert.Equal(expected, Text(status + "s_p5_tr_files WHERE tr_file_id = " + tr_file_id));
            Assert.Equal(expected, Text(status + "s_5930_files WHERE tr_file_id = " + tr_file_id));
        }
    }
}
