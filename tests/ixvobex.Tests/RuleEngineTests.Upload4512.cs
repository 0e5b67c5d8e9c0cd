/*
 * Tests the 4512_OUT_DB_TRAN upload. A shared helper writes an archive and its exchange file,
 * inserts the archive, two documents and a queued upload request, saves the rule and runs it. Each
 * test then checks what the run changed. Clean4512 runs in a finally block and removes those rows
 * whichever way the test ends.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ixvobex.Tests
{
    /// <summary>
    /// 4512_OUT_DB_TRAN carries out the queued request to upload built 4512 archives
    /// (Cb4512OutContextUpload), as the window's upload button queues it.
    /// </summary>
    public partial class RuleEngineTests
    {
        // archive 300 of 2026-03-15 in the test folder, document 301 ready to upload and document 302
        // in the given state; the upload request is queued and the rule run once
        private void Upload4512(int send_mode, uint state_302)
        {
            File.WriteAllText(P("PSEI_1234_0000_20260315_001.arj"), "archive");
            File.WriteAllText(P("TZ_1234.arj"), "exchange archive");
            Directory.CreateDirectory(P("out"));
            // The :param01 parameter points the archive row's f_path_cache at the test folder,
            // where the two files above were written.
            fx.Db.do_command_query_par("INSERT INTO s_4512_tr_files(tr_file_id, crea_time, otch_date, f_path_cache, f_short_name, _fname_hash32, io_type, tran_type, epvv_tr_file_name) " +
                "VALUES(300, now(), '2026-03-15', :param01, 'PSEI_1234_0000_20260315_001.arj', 0, 0, 1, 'TZ_1234.arj')",
                new string[] { dir }, true, true);
            // Document 301 is ready to upload (TR_CREATED) and document 302 takes the state the
            // caller passes. Both share send_mode.
            fx.Db.do_command_query("INSERT INTO s_4512_files(file_id, f_short_name, f_path, f_size, io_type, doc_internal_type, _fname_hash32, doc_date, dt_create, _4512_tr_file_id, doc_internal_state, epvv_send_mode) VALUES" +
                "(301, 'PS1.xml', 'x', 1, 0, 1, 0, now(), now(), 300, " + CE4512DocState.DOC_PROC_STATE_TR_CREATED + ", " + send_mode + ")," +
                "(302, 'PS2.xml', 'x', 1, 0, 1, 0, now(), now(), 300, " + state_302 + ", " + send_mode + ")", true, true);
            new RCUserReq("Выгрузка на отправку 1 архивных файлов", new RCUserReq4512UploadArch(new List<long> { 300 })).save_db(fx.Db);
            SaveRule(Op("4512_OUT_DB_TRAN", "", M("out\\<RES_NAME>.<RES_EXT>"), "1234", "0000", "10", ""));

            // The run itself must log no error before any test checks the database.
            AssertNoError(RunInRules());
        }

        private void Clean4512()
        {
            // Removes the request, both documents, the archive, the exchange archive row and the
            // node rows the tests add, plus option 600, so a later test does not see them.
            fx.Db.do_command_query("DELETE FROM s_user_reqs WHERE req_id_type = " + (int)RCUserReqType.RC_USER_REQ_4512_UPLOAD_ARCH +
                "; DELETE FROM s_4512_files WHERE _4512_tr_file_id = 300; DELETE FROM s_4512_tr_files WHERE tr_file_id = 300; " +
                "DELETE FROM s_p5_tr_files WHERE f_short_name = 'TZ_1234.arj'; " +
                "DELETE FROM tr_requests WHERE tr_node_id = 'n4512'; DELETE FROM tr_nodes WHERE id = 'n4512'; DELETE FROM s_options WHERE opt_id = 600", true, true);
        }

        [Fact]
        public void Upload4512_DocumentThatWasNotReady_KeepsItsState()
        {
            try
            {
                Upload4512(0, CE4512DocState.DOC_PROC_STATE_CLOSED);

                // Document 301 was ready and moves to TR_OUT; document 302 was closed and is left
                // closed.
                Assert.Equal(1L, fx.Db.do_scalar_query("SELECT COUNT(*) FROM s_4512_files WHERE file_id = 301 AND doc_internal_state = " + CE4512DocState.DOC_PROC_STATE_TR_OUT, true, true));
                Assert.Equal(1L, fx.Db.do_scalar_query("SELECT COUNT(*) FROM s_4512_files WHERE file_id = 302 AND doc_internal_state = " + CE4512DocState.DOC_PROC_STATE_CLOSED, true, true));
            }
            finally
            {
                Clean4512();
            }
        }

        [Fact]
        public void Upload4512_ThroughTheExchangeChannel_SendsTheArchiveReportDate()
        {
            // the exchange account that the production flow of 4512 (6002) goes out through
            fx.Db.do_command_query("INSERT INTO tr_nodes(id, node_val) VALUES('n4512', '')", true, true);
            // Maps 6002 to the node n4512 and saves the map, giving the upload an exchange account
            // to use.
            lkcb_workflow.RCP5AccMapConfig map = new RCLocalDbConfig(fx.Db).get_current_p5_acc_map_config();
            map.add_item(new lkcb_workflow.RCP5AccMapItem(6002, "n4512"));
            new RCLocalDbConfig(fx.Db).set_new_p5_acc_map_config(map, false);
            try
            {
                Upload4512(1, CE4512DocState.DOC_PROC_STATE_TR_CREATED);

                // The documents carry doc_date now(), so a row dated 2026-03-15 shows the date
                // came from the archive's otch_date.
                Assert.Equal(1L, fx.Db.do_scalar_query("SELECT COUNT(*) FROM s_p5_rfoiv_out_files WHERE doc_date = '2026-03-15'", true, true));
            }
            finally
            {
                Clean4512();
            }
        }
    }
}
