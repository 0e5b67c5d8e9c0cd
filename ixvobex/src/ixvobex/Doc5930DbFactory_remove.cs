/*
 * Deletes the given requests' rows from s_5930_files, after calling remove_message_background with
 * each transport file id, and returns the summed affected-row count. Both the inbox and outbox
 * state sequences are then advanced, even for an empty list.
 */
using RcTranCore;
using lkcb_workflow;
using Npgsql;
using System.Collections.Generic;

namespace ixvobex
{
    public partial class Doc5930DbFactory : DocP5DbFactoryBase
    {
        public int remove_messages(List<ActiveKoReq> elems, out string err_msg)
        {
            int rez = 0;
            err_msg = "";
            for (int i = 0; i < elems.Count; i++)
            {
                this.remove_message_background(elems[i].get_tr_file_id);
                rez += (int)this.db_conn.do_command_query("DELETE FROM s_5930_files WHERE file_id = " + elems[i].get_db_file_id.ToString(), true);
            }
            this.incr_msg_state_counter(EDocIOType.DOC_IN);
            this.incr_msg_state_counter(EDocIOType.DOC_OUT);
            return rez;
        }
    }
}
