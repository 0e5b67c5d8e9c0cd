/*
 * Runs the SMEV 311 reply check twice over the same reply and compares the state sequence after
 * each pass. If the second pass counted the change again, the two values would differ.
 */
using System;
using System.Collections.Generic;
using cb_workflow;
using Xunit;

namespace ixvobex.Tests
{
    public partial class RuleEngineTests
    {
        /// <summary>
        /// The FNS311_IN step's reply check (Cb311FnsSmevKvitContext, one per pass): a reply with
        /// processing code 2 that stays on disk changes the archive's state once, not on every pass.
        /// </summary>
        [Fact]
        public void Smev311Reply_Code2LeftOnDisk_CountsAsChangedOnlyOnce()
        {
            // The file row carries client c1 and request z1, the same pair the reply below holds,
            // so the check can match the reply to this archive.
            fx.Db.do_command_query("INSERT INTO s_fns_files(file_id, dt_create, f_short_name, io_type, volume_id, is_smev, smev_client_id, smev_zapros_id, _tr_file_id, tr_short_name) " +
                "VALUES(900, now(), 'AFN_X.arj', B'0', " + ((int)EFnsVolumeType.FNS_VOLUME_311).ToString() + ", true, 'c1', 'z1', 900, 'AFN_X.arj')", true, true);
            try
            {
                SortedList<string, Cb311InSmevFileEnumerator.CbaKvit311Response> replies = new SortedList<string, Cb311InSmevFileEnumerator.CbaKvit311Response>();
                replies["c1"] = new Cb311InSmevFileEnumerator.CbaKvit311Response(P("reply.xml"), "c1", "z1", "2", "", DateTime.Now);
                long[] state = new long[2];
                for (int pass = 0; pass < 2; pass++)
                {
                    // A new context each pass, matching one per pass in the step, so the second
                    // pass must rely on what the first pass stored in the database.
                    Cb311FnsSmevKvitContext ctx = new Cb311FnsSmevKvitContext(fx.Db);
                    ctx.set_notify_list(new List<RCNotify>());
                    ctx.check_new_kvits_on_svsch_response(replies, new SortedList<string, Cb311InSmevFileEnumerator.CbaRejectResponse>(), 3);
                    ctx.flush_note_stat_data();
                    state[pass] = fx.Db.get_seq_val("fns311_state_seq");
                }

                Assert.Equal(0L, fx.Db.do_scalar_query("SELECT smev_send_res::bigint FROM s_fns_files WHERE file_id = 900", true, true));
                // Equal values mean the second pass drew nothing from fns311_state_seq.
                Assert.Equal(state[0], state[1]);
            }
            finally
            {
                fx.Db.do_command_query("DELETE FROM s_fns_files WHERE file_id = 900", true, true);
            }
        }
    }
}
