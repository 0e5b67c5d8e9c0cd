/*
 * Checks the gap scan over 1459 transport archives. Two archives are inserted with a break between
 * their number ranges and the scan runs once. The test then reads which archive and which message
 * the scan marked, and empties both tables.
 */
using Xunit;

namespace ixvobex.Tests
{
    public partial class RuleEngineTests
    {
        [Fact]
        public void GapCheck1459_GapAfterAProcessedArchive_MarksTheNewArchive()
        {
            // archive 300 (numbers 1..10) is checked and its message processed; the new archive 301 starts at 15
            fx.Db.do_command_query("INSERT INTO s_1459_tr_files(tr_file_id, dt_create, dt_otch, f_short_name, tran_type, cntr, f_size, f_count, gen_count, g0, n0, g1, n1, ccf_flag, has_dt_files) VALUES" +
                "(300, now(), now(), 'AFN_A.ARJ', 2, 1, 10, 1, 0, 1, 1, 1, 10, true, true)," +
                "(301, now(), now(), 'AFN_B.ARJ', 2, 2, 10, 1, 0, 1, 15, 1, 20, false, true)", true, true);
            // Message 401 belongs to archive 300 and message 402 to archive 301, so each mark can
            // be checked against its own archive's message.
            fx.Db.do_command_query("INSERT INTO s_1459_files(file_id, dt_create, doc_date, f_short_name, f_size, io_type, doc_type, doc_state, _name_uc_woe, tr_fts_id, tr_fts_count) VALUES" +
                "(401, now(), now(), 'A1.xml', 1, 1, 10, 2, 'A1', 300, 1)," +
                "(402, now(), now(), 'B1.xml', 1, 1, 10, 1, 'B1', 301, 1)", true, true);
            try
            {
                cb_workflow.Cb1459InContextScan.run_alg_db_emptyes(fx.Db);

                // the gap is put on the new archive (mark "gap before", its message is in error), not on the processed one
                Assert.Equal(1L, fx.Db.do_scalar_query("SELECT COUNT(*) FROM s_1459_tr_files WHERE tr_file_id = 301 AND check_status_ex = 2", true, true));
                Assert.Equal(1L, fx.Db.do_scalar_query("SELECT COUNT(*) FROM s_1459_files WHERE file_id = 402 AND doc_proc_status = 4", true, true));
                // Archive 300 ends at 10 and archive 301 starts at 15 (n1 and n0 above), so
                // numbers 11 to 14 are missing. The older archive and its message must stay at 0.
                Assert.Equal(1L, fx.Db.do_scalar_query("SELECT COUNT(*) FROM s_1459_tr_files WHERE tr_file_id = 300 AND check_status_ex = 0", true, true));
                Assert.Equal(1L, fx.Db.do_scalar_query("SELECT COUNT(*) FROM s_1459_files WHERE file_id = 401 AND doc_proc_status = 0", true, true));
            }
            finally
            {
                fx.Db.do_command_query("DELETE FROM s_1459_files; DELETE FROM s_1459_tr_files", true, true);
            }
        }
    }
}
