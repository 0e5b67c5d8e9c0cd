/*
 * Loads one row of s_5930_files as an R5930ListElem, found either by numeric file_id or by receipt
 * file GUID, and then has the element load its parent ES through the same connection. When several
 * rows match, both lookups keep the last row read.
 */
using RcTranCore;
using ICSharpCode.SharpZipLib.Zip;
using lkcb_workflow;
using Npgsql;
using System.Windows.Forms;

namespace ixvobex
{
    public partial class Doc5930DbFactory : DocP5DbFactoryBase
    {
        public R5930ListElem load_list_elem_by_id(long file_id)
        {
            // A zero id returns null at once, without a query.
            if (file_id == 0) return null;
            R5930ListElem rez = null;
            NpgsqlDataReader dr = null;
            db_conn.do_exec_query("SELECT * FROM s_5930_files WHERE file_id = " + file_id.ToString(), out dr);
            while (dr.Read())
            {
                rez = new R5930ListElem(dr);
            }
            dr.Close();
            if(rez != null)
                rez.try_load_parent_es(this.db_conn); 
            return rez;
        }
        public R5930ListElem load_list_elem_by_guid(string rcpt_guid)
        {
            R5930ListElem rez = null;
            NpgsqlDataReader dr = null;
            db_conn.do_exec_query_par("SELECT * FROM s_5930_files WHERE receipt_files_guid = :param01 ", new string[] { rcpt_guid }, out dr);
            while (dr.Read())
            {
                rez = new R5930ListElem(dr);
            }
            dr.Close();
            if (rez != null)
                rez.try_load_parent_es(this.db_conn);
            return rez;
        }
    }
}
