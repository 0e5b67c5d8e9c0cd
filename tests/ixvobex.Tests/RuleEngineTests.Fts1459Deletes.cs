/*
 * Checks that deleting one SF message from an incoming FTS archive keeps the archive and lowers
 * the other message's archive count.
 */
using System.Collections.Generic;
using Xunit;

namespace ixvobex.Tests
{
    public partial class RuleEngineTests
    {
        [Fact]
        public void Delete1459_OneSfFileOfAnSfArchive_KeepsTheArchiveWithTheOtherFile()
        {
            // the incoming FTS archive 100 with two SF messages and its SF list; the user deletes message 201
            fx.Db.do_command_query("INSERT INTO s_1459_tr_files(tr_file_id, dt_create, dt_otch, f_short_name, tran_type, cntr, f_size, f_count, gen_count, has_sf_files) " +
                "VALUES(100, now(), now(), 'AFN_SF_X.ARJ', 2, 1, 10, 2, 0, true)", true, true);
            // All three files point at archive 100 with tr_fts_count 2; the list file 203 has
            // doc_type 111, the messages 110.
            fx.Db.do_command_query("INSERT INTO s_1459_files(file_id, dt_create, doc_date, proc_date, f_short_name, f_size, io_type, doc_type, doc_state, _name_uc_woe, tr_fts_id, tr_fts_count) VALUES" +
                "(201, now(), now(), now(), 'SF1.xml', 1, 1, 110, 1, 'SF1', 100, 2)," +
                "(202, now(), now(), now(), 'SF2.xml', 1, 1, 110, 1, 'SF2', 100, 2)," +
                "(203, now(), now(), now(), 'LIST.xml', 1, 1, 111, 1, 'LIST', 100, 2)", true, true);
            try
            {
                string err;
                // Passing err as the assert message shows the removal's error text if it fails.
                Assert.True(new Doc1459DbFactory(fx.Db, EDocIOType.DOC_IN).user_remove_docs_from_db_by_ids(new List<long> { 201 }, out err, null), err);

                // After 201 goes, message 202 should count 1 and archive 100 should remain.
                Assert.Equal(1L, fx.Db.do_scalar_query("SELECT COUNT(*) FROM s_1459_files WHERE file_id = 202 AND tr_fts_count = 1", true, true));
                Assert.Equal(1L, fx.Db.do_scalar_query("SELECT COUNT(*) FROM s_1459_tr_files WHERE tr_file_id = 100", true, true));
            }
            finally
            {
                // Empties both tables wholly, not only these rows, so later tests start with none.
                fx.Db.do_command_query("DELETE FROM s_1459_files; DELETE FROM s_1459_tr_files", true, true);
            }
        }
    }
}
