/*
 * Checks the type line that FnsDbFactory builds for an outgoing 440 document sent through SMEV in
 * the 4.0.3 mode. The test writes one s_fns_files row directly with SQL, then reads it back
 * through the factory as a single list element. The connection from Connect is closed in finally.
 */
using System;
using System.Collections.Generic;
using Npgsql;
using Xunit;

namespace ixvobex.Tests
{
    public partial class DataTests
    {
        /// <summary>
        /// The message list detail of an outgoing 440 document sent in the consolidated 4.0.3 SMEV
        /// cell names that mode alone: "(ЕНС 4.0.3)", not "(ЕНС 4.0.3) ЕНС".
        /// </summary>
        [Fact]
        public void Fns440SmevDoc_403Mode_TypeLineNamesItOnce()
        {
            PsDb c = Connect();
            try
            {
                // The next id is one past the largest existing file_id, and 1 when the table is
                // empty, so the new row does not collide with existing ones.
                int id = (int)c.do_scalar_query("SELECT COALESCE(MAX(file_id), 0)::bigint + 1 FROM s_fns_files");
                using (NpgsqlConnection conn = new NpgsqlConnection(db.Config.get_connection_string(false)))
                using (NpgsqlCommand cmd = new NpgsqlCommand("INSERT INTO s_fns_files(file_id, dt_create, f_short_name, str_doc_req, io_type, volume_id, is_ens, is_smev, smev_flow_type) " +
                    "VALUES(@id, now(), 'PB1_0001.xml', 'ПБ1', B'0', @vol, true, true, @mode)", conn))
                {
                    conn.Open();
                    cmd.Parameters.AddWithValue("id", id);
                    cmd.Parameters.AddWithValue("vol", (short)EFnsVolumeType.FNS_VOLUME_440);
                    cmd.Parameters.AddWithValue("mode", (int)EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403);
                    cmd.ExecuteNonQuery();
                }
                List<RFnsListElem> elems;
                // Elements are looked up by the inserted id as parent, through a factory for the
                // 440 volume and outgoing documents, matching how the row was written.
                new FnsDbFactory(c, EFnsVolumeType.FNS_VOLUME_440, EDocIOType.DOC_OUT).get_elements_by_parent_id(id, 0, out elems);
                Assert.StartsWith("  Тип: ПБ1 (ЕНС 4.0.3)\r\n", Assert.Single(elems).get_full_info());
            }
            finally
            {
                c.disconnect();
            }
        }
    }
}
