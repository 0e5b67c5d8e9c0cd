/*
 * Specialises the outbound message info class for archives recorded in s_p5_rfoiv_out_files, keyed
 * by the transport file id handed to the base constructor. The test-flow flag and the text
 * descriptions both come from that table, and the class reports itself as the rfoiv type. Full and
 * short descriptions are built by one helper that reads a single row and formats it either as one
 * line or as several CRLF-separated lines.
 */
using System;
using System.Windows.Forms;
using ixvobex;
using RcTranCore;
using Npgsql;

namespace epvv_workflow
{
    public class RCP5OutRFoivMessage : lkcb_workflow.RCP5OutMessageInfo
    {
        public RCP5OutRFoivMessage(PsDb _db_conn, Int64 _tr_file_id)
            : base(_db_conn, _tr_file_id)
        {
        }

        protected override bool get_is_test_flow(PsDb db_conn)
        {
            // Counts rows for this file id that have test_flow set; any match, including several
            // duplicate rows, yields true.
            if (db_conn.do_scalar_query("SELECT COUNT(*) FROM s_p5_rfoiv_out_files WHERE tr_file_id = " + get_tr_file_id.ToString() + " AND test_flow", true, true) > 0)
                return true;
            return false;
        }

        public override void reflect_send_status_changed(PsDb db_conn, bool update_sequence)
        {
        }

        protected string _es_info(PsDb db_conn, bool short_format)
        {
            string sInfo = "";

            string f_nm = "";
            DateTime f_doc_time = DateTime.MinValue;
            bool found = false;

            NpgsqlDataReader dr = null;
            int file_count = 0;
            int file_size = 0;
            string rfoiv_ch_code = "";
            // Only the first row returned is read, so if several rows share the id the others are
            // ignored.
            db_conn.do_exec_query("SELECT  doc_date, f_short_name, rfoiv_st_code, f_size, file_count FROM s_p5_rfoiv_out_files WHERE tr_file_id=" + get_tr_file_id, out dr, true, true);
            if (dr.Read())
            {
                found = true;
                // A null doc_date leaves MinValue, which later suppresses the report-date line; a
                // null file_count leaves 0, which suppresses the count line.
                if (dr["doc_date"] != DBNull.Value)
                    f_doc_time = (DateTime)dr["doc_date"];
                f_nm = dr["f_short_name"] as string;
                if (dr["file_count"] != DBNull.Value)
                    file_count = (int)dr["file_count"];
                file_size = (int)dr["f_size"];
                rfoiv_ch_code = dr["rfoiv_st_code"] as string;

            }
            dr.Close();

            // With no row for this id a fixed placeholder text is returned in both formats.
            if (found == false)
                return "<<данные не определены>>";

           // Short form is one line: the flow short name from the chapter code, a slash, then the
           // archive file name.
           if (short_format)
           {
                sInfo += "арх.файл по " + (new EnRFoivCharterType(rfoiv_ch_code)).get_short_str_flow_name() + "/" + f_nm;
                return sInfo;
            }

            sInfo += "тип отчетности: " + (new EnRFoivCharterType(rfoiv_ch_code)).get_short_str_flow_name() + "\r\n";
            sInfo += "имя архивного файла: " + f_nm + "\r\n";
            if (f_doc_time != DateTime.MinValue)
                sInfo += "отчетная дата: " + f_doc_time.ToString("yyyy.MM.dd") + "\r\n";
            if (file_size > 0)
                sInfo += "размер архивного файла (байт): " + file_size.ToString() + "\r\n";
            if (file_count > 0)
                sInfo += "количество файлов внутри: " + file_count.ToString() + "\r\n";

            // Every appended line ends in CRLF, so dropping the last two characters removes only
            // the trailing break; the type and name lines are always present here, so the string
            // is never shorter than two.
            return sInfo.Substring(0, sInfo.Length - 2);
        }

        public override bool is_rfoiv_type()
        {
            return true;
        }
        public override void get_full_out_es_info(PsDb db_conn, out string str_full_info, out string str_short_info)
        {
            // Each call runs its own query, so the table is read twice to fill both outputs.
            str_full_info = _es_info(db_conn, false);
            str_short_info = _es_info(db_conn, true);
        }
    };
}
