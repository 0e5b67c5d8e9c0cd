/*
 * Runs the pre-send checks on an outgoing ES: XSD validation, uniqueness of ED number and date
 * within the current flow, and the operating-day and send-time window. Each check is switched on
 * by the 5930 config. Checking stops at the first failure, whose message is returned and stored on
 * the request.
 */
using lkcb_workflow;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using RcTranCore;
using Npgsql;

namespace ixvobex
{
    public partial class Doc5930DbFactory : DocP5DbFactoryBase
    {
        public bool check_out_es_for_send(ActiveKoReq doc_req, out string err_msg, RcXsdChecker xsd_checker)
        {
            bool rez = true;
            err_msg = "";

            if (xsd_checker != null && f_config.xsd_check)
            {
                string local_err = "";
                xsd_checker.check_document(doc_req.get_cache_f_path, ActiveKoReq.DocIntTypeToTagName(doc_req.get_cf()), out local_err);
                if (local_err != "")
                {
                    rez = false;
                    err_msg = "Эс не прошло проверку по xsd-схеме,\r\n" + local_err;
                }
            }
            // An earlier row with the same ED number and document date counts only when
            // in_proc_err_txt is null, so rows that failed processing do not block a resend.
            if (rez && f_config.check_uniq_header_params_send)
            {
                NpgsqlDataReader dr = null;
                db_conn.do_exec_query_par("SELECT file_id FROM s_5930_files WHERE ed_no=:param01 AND date(doc_date) = " + sql_utils.DateTime_ToSqlDateStr(doc_req.get_otch_date(), true) + this.get_and_sql_prefix_test_flow() + " AND in_proc_err_txt IS NULL", new string[] { doc_req.get_es_edno }, out dr);
                long rez_fileid = 0;
                while (dr.Read())
                {
                    rez_fileid = (int)dr["file_id"];
                }
                dr.Close();
                if (rez_fileid > 0)
                {
                    rez = false;
                    err_msg = "ЭС не прошло проверку уникальности по номеру ЭС/дате формирования";
                }
            }
            if (rez && f_config.deny_send_ed_date_mismatch)
            {
                // The report date must equal today's date, and a precise creation time later than
                // now also fails.
                if (doc_req.get_otch_date() != DateTime.Now.Date)
                {
                    rez = false;
                    err_msg = "Дата формирования ЭС отличается от текущего опер-дня";
                }
                if (rez)
                {
                    if (doc_req.get_otch_date_precise() > DateTime.Now)
                    {
                        rez = false;
                        err_msg = "Время формирования ЭС (EdNo) опережает текущее время отправки";

                    }
                    else
                    {
                        // The cutoff is today at max_send_hh:max_send_min, with five minutes of
                        // grace. With 18:00, sending at 18:04 gives 17:59, which passes, while
                        // 18:06 gives 18:01, which fails.
                        DateTime tmpdt2 = DateTime.Now.Date;
                        tmpdt2 = tmpdt2.AddHours(f_config.max_send_hh);
                        tmpdt2 = tmpdt2.AddMinutes(f_config.max_send_min);
                        if (DateTime.Now.AddMinutes(-5) > tmpdt2)
                        {
                            rez = false;
                            err_msg = "Временной диапазон отправки на текущий опер-день закрыт!";
                        }
                    }

                }
            }
            if (!rez)
            {
                doc_req.set_check_error(err_msg);
            }
            return rez;
        }
    }
}
