/*
 * Loads the files of a transport receipt from tr_receipt_files in id order. It then fills each
 * with its stored body and backup path from s_5930_files_ext, matched by receipt GUID.
 */
using RcTranCore;
using lkcb_workflow;
using Npgsql;
using System.Collections.Generic;

namespace ixvobex
{
    public partial class Doc5930DbFactory : DocP5DbFactoryBase
    {
        public List<RP5ReceiptFileInfo> load_receipt_files_by_receipt_id(long receipt_id)
        {
            List<RP5ReceiptFileInfo> rez = new List<RP5ReceiptFileInfo>();
            NpgsqlDataReader dr = null;
            db_conn.do_exec_query("SELECT * FROM tr_receipt_files WHERE receipt_id = " + receipt_id.ToString()+ " ORDER BY id", out dr);
            while (dr.Read())
            {
                rez.Add(new RP5ReceiptFileInfo(dr));
            }
            dr.Close();
            for (int i = 0; i < rez.Count; i++)
            {
                // One query runs per file. When several ext rows share a GUID, the one with the
                // highest file_id is used. Null columns leave the file's values untouched.
                db_conn.do_exec_query_par("SELECT body_long, rcpt_backup_path FROM s_5930_files_ext WHERE rcpt_guid = :param01 ORDER BY file_id DESC", new string[] { rez[i].get_guid }, out dr);
                if (dr.Read())
                {
                    if (dr["body_long"] != System.DBNull.Value)
                    {
                        rez[i].set_file_body((string)dr["body_long"]);
                    }
                    if (dr["rcpt_backup_path"] != System.DBNull.Value)
                    {
                        rez[i].set_backup_path((string)dr["rcpt_backup_path"]);
                    }
                }
                dr.Close();

            }
            return rez;
        }
    }
}
