/*
 * Tests steps whose work goes beyond plain files: the SMEV read-request step's folder clean-up
 * warnings, the NBKI status pass that picks requests by rule, and the name and day counter given
 * to a resent KESSF archive. Each test seeds the global state or database rows its step reads,
 * then removes what it added in a finally block. Upload1459Probe derives from the 1459 upload
 * context only so the test can call get_next_arch_names through Names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ixvobex.Tests
{
    public partial class RuleEngineTests
    {
        [Fact]
        public void SmevInReadRequest_SlowTransportFolder_LogsItsCleanUpWarning()
        {
            // the transport folder holds one envelope of the stream, the base-storage folder nothing yet
            Directory.CreateDirectory(P("bs"));
            // The envelope names an attachment req.zip that is not in the base-storage folder, and
            // its Request element uses the same namespace that the step is given below.
            Put("in/env1.xml", "<Envelope><clientId>c1</clientId><AttachmentHeader><Id>a1</Id><filePath>req.zip</filePath></AttachmentHeader>" +
                "<MessageId>m1</MessageId><Request xmlns=\"urn://test/req/1.0.0\"/></Envelope>");
            // The step's inputs after the mask and result are the base-storage folder, the element
            // name "Request", its namespace, and the stream name.
            SaveRule(Op("SMEV_IN_READ_REQUEST", M("in\\*.xml"), M("out\\<RES_NAME>.<RES_EXT>"), M("bs"), "Request", "urn://test/req/1.0.0", "поток1"));
            // SMEV scan period 0 s (the settings window offers 20-120 s), so the dispatcher lets this pass scan at once
            RCFnsConfig fns = new RCLocalDbConfig(fx.Db).get_current_fns311440_config();
            fns.ex_sett_smev_in_scan_period_sec = 0;
            // The changed SMEV settings are written back to the database, which the dispatcher
            // reads on this run.
            new RCLocalDbConfig(fx.Db).set_new_fns311440_config(fns);
            // the folder's 19 earlier scans were slow: this one completes the window
            TrGlobal.dir_check_stat_data = new RCDirCheckStatData();
            bool fired;
            // Nineteen scans of 100 are recorded; fired reports whether a warning fired and is not
            // checked here, because this run's scan is the twentieth.
            for (int i = 0; i < 19; i++)
                TrGlobal.dir_check_stat_data.add_cba_in_smev_zip_statistics(100, out fired);
            // A fresh buffer means the walk below sees only this run's events.
            TrGlobal.ebuffer = new RCEventBuffer();
            try
            {
                AssertNoError(RunInRules());

                List<string> warns = new List<string>();
                int n;
                // Walks the flushed chain and keeps the short message of each warning-level event.
                for (REvent e = TrGlobal.ebuffer.get_events_and_flush(out n); e != null; e = e.__ex_ptr_next)
                    if (e.get_level() == ELogLevel.UA_LOG_WARN)
                        warns.Add(e.get_short_message());
                // both folders' warnings: the transport folder's and the base-storage folder's (no attachment)
                Assert.Contains(warns, w => w.StartsWith("Папка расположенная по адресу ") && w.Contains("требует очистки"));
                // This second warning comes from the empty base-storage folder, where the step
                // looks for the attachment req.zip.
                Assert.Contains(warns, w => w.StartsWith("Не нашли вложение в папке адаптера"));
            }
            finally
            {
                // Removes s_options row 110 after the test so it does not carry over to later
                // tests.
                fx.Db.do_command_query("DELETE FROM s_options WHERE opt_id=110", true, true);
            }
        }

        [Fact]
        public void NbkiStatusCheck_TakesOnlyTheRequestsOfItsOwnRule()
        {
            // the NBKI service's request table, with one changed request of rule 5 and one of rule 50
            fx.Db.do_command_query("CREATE TABLE nbki_requests(id integer PRIMARY KEY, stream integer, state smallint, send_info varchar, request_fn varchar, " +
                "active integer, ts_created timestamp DEFAULT now(), update_cnt smallint, check_cnt smallint, ticket_1_fn varchar, ticket_2_fn varchar)", true, true);
            try
            {
                // Each row is a stream 1 request in state 2 with check_cnt 0. Its request_fn path
                // holds the rule id in the folder name rc_rl_id_<id>_00000.
                string sql = "INSERT INTO nbki_requests(id, stream, state, request_fn, active, update_cnt, check_cnt) VALUES(:param01::integer, 1, 2, :param02, 0, 1, 0)";
                // Rule 5's row and rule 50's row differ only in that folder name, so rule 5's pass
                // must not take the rule-50 path that also begins with "5".
                fx.Db.do_command_query_par(sql, new string[] { "1", dir + "\\cache\\rc_rl_id_5_00000\\r5.xml" }, true, true);
                fx.Db.do_command_query_par(sql, new string[] { "2", dir + "\\cache\\rc_rl_id_50_00000\\r50.xml" }, true, true);

                // the status pass of rule 5's NBKI_OUT step (RCRuleOperationNbkiOut, start_clearance)
                nbki_workflow.RCNBkiOutStatusContext status = new nbki_workflow.RCNBkiOutStatusContext(null,
                    new List<nbki_workflow.RCNbkiFlowType> { new nbki_workflow.RCNbkiFlowType(1u) }, fx.Db, new List<RCNotify>(), new RCCryptoContact(1, "НБКИ"), 5);
                bool changed;
                status.check_kvit_flows(out changed);

                Assert.True(changed);
                // Only rule 5's request was checked: its check_cnt went from 0 to 1, while rule
                // 50's row stays at 0.
                Assert.Equal(1L, fx.Db.do_scalar_query("SELECT check_cnt::bigint FROM nbki_requests WHERE id = 1", true, true));
                Assert.Equal(0L, fx.Db.do_scalar_query("SELECT check_cnt::bigint FROM nbki_requests WHERE id = 2", true, true));
            }
            finally
            {
                fx.Db.do_command_query("DROP TABLE nbki_requests", true, true);
            }
        }

        [Fact]
        public void Upload1459_ResendOfAKessfArchive_GetsTheSfNamesAndTheDaysNextCounter()
        {
            // the KESSF archive 100 (counter 1 of its day) with its one SF message, resent from the window
            DateTime pd = DateTime.Today.AddDays(-1);
            // Yesterday's date as yyyy-MM-dd goes in as :param01 to both inserts below.
            string[] d = new string[] { pd.ToString("yyyy-MM-dd") };
            // Archive 100 is the day's first archive (cntr 1) and is marked as holding SF files.
            fx.Db.do_command_query_par("INSERT INTO s_1459_tr_files(tr_file_id, dt_create, dt_otch, f_short_name, tran_type, cntr, f_size, f_count, gen_count, has_sf_files) " +
                "VALUES(100, now(), :param01::date, 'KESSF_1234_0001_X_001.ARJ', 1, 1, 10, 1, 0, true)", d, true, true);
            // SF file 200 is tied to archive 100 through tr_kesd_id.
            fx.Db.do_command_query_par("INSERT INTO s_1459_files(file_id, dt_create, doc_date, proc_date, f_short_name, f_size, io_type, doc_type, doc_state, _name_uc_woe, tr_kesd_id, related_ko_es_fname) " +
                "VALUES(200, now(), now(), :param01::date, 'SFX.xml', 1, 1, 110, 0, 'SFX', 100, 'KESF.xml')", d, true, true);
            try
            {
                // what the 1459_OUT step does with the window's request: prepare, then name the archive in oper
                Upload1459Probe up = new Upload1459Probe(fx.Db, new RCUserReq1459ReloadArch(100, 0, true));
                up.prepare();
                string poor, svk;
                long counter;
                // Names hands the processing date to get_next_arch_names, which returns both
                // archive names and the counter.
                up.Names(pd, out poor, out svk, out counter);

                // Worked case: the day's counter 1 becomes 2, giving "_002" in the long name and
                // "_2" in the short one. The long name uses yyyyMMdd and the short one yyMMdd,
                // both with 1234 and 0001 from the probe's constructor.
                Assert.Equal("KESSF_1234_0001_" + pd.ToString("yyyyMMdd") + "_002.arj", poor);
                Assert.Equal("sf_1234_0001_" + pd.ToString("yyMMdd") + "_2.arj", svk);
                Assert.Equal(2, counter);
            }
            finally
            {
                // Deletes the files before their archives, in the order the rows are linked.
                fx.Db.do_command_query("DELETE FROM s_1459_files; DELETE FROM s_1459_tr_files", true, true);
            }
        }
    }

    internal class Upload1459Probe : cb_workflow.Cb1459OutContextUpload
    {
        /// <summary>
        /// Passes "1234" and "0001" (the parts seen in the archive names) and a new GUID; the other
        /// context arguments are null, empty or 0.
        /// </summary>
        public Upload1459Probe(PsDb db, RCUserReq1459ReloadArch req)
            : base(db, null, TrGlobal.ProgDataAppDir, null, req, "1234", "0001", Guid.NewGuid().ToString(), "", 0)
        {
        }

        public void Names(DateTime proc_dt, out string poor, out string svk, out long counter)
        {
            get_next_arch_names(proc_dt, out poor, out svk, out counter);
        }
    }
}
