/*
 * Deletes the data selected by a stored database-clear request in bounded batches, one batch per
 * run_iter call. The request is fetched once and kept in cur_req across calls. Each call then
 * tries the 311 volume, then the 440 volume, then 4512 documents, and moves to the next category
 * only when the previous one found nothing. When a call deletes nothing in all three, the run is
 * logged with the running total and cur_req is cleared, so a later call fetches a request again.
 */
using System;
using System.Collections.Generic;
using Npgsql;

namespace ixvobex
{
    /// <summary>
    /// Очистка БД по запросу пользователя (RC_USER_REQ_DB_CLEAR): ЭС 311-П, 440-П и документы 4512-У за
    /// указанный диапазон дат удаляются порциями, чтобы не задерживать обработку правил.
    /// </summary>
    public class RCDbCleaner
    {
        /// <summary>
        /// Request in progress. While it is null, the next run_iter call looks up the latest
        /// request before deleting anything.
        /// </summary>
        protected RCUserReqDbEsClear cur_req = null;
        /// <summary>
        /// Total removed across all calls for the current request, 4512 documents included. It is
        /// reset only when a new request is taken.
        /// </summary>
        protected int deleted_count = 0;

        /// <summary>
        /// Одна итерация очистки: не более max_count записей ЭС.
        /// </summary>
        public void run_iter(PsDb db_conn, int max_count)
        {
            if (cur_req == null)
            {
                RCUserReq user_req = RCWorkContext.get_last_user_req_db_conn(db_conn, RCUserReqType.RC_USER_REQ_DB_CLEAR);
                if (user_req == null)
                {
                    return;
                }
                // Parameters of any other type count as no request: the call returns with cur_req
                // still null, so the lookup repeats on the next call.
                cur_req = user_req.req_params as RCUserReqDbEsClear;
                if (cur_req == null)
                {
                    return;
                }
                deleted_count = 0;
                cur_req.log_req_params();
            }

            // A nonzero count stops the chain, so only one category is touched per call. 311 is
            // drained over several calls before 440 starts, and 440 before 4512. With max_count 0
            // every query returns no rows and the request ends at once.
            int del_n = clear_fns_files(db_conn, EFnsVolumeType.FNS_VOLUME_311, cur_req.dt_fns_311_del_period0, cur_req.dt_fns_311_del_period1, max_count);
            if (del_n == 0)
            {
                del_n = clear_fns_files(db_conn, EFnsVolumeType.FNS_VOLUME_440, cur_req.dt_fns_440_del_period0, cur_req.dt_fns_440_del_period1, max_count);
            }
            if (del_n == 0)
            {
                del_n = clear_4512_files(db_conn, cur_req.dt_4512_del_period0, cur_req.dt_4512_del_period1, max_count);
            }
            deleted_count += del_n;

            // Zero here means all three categories came back empty in this call, which is the only
            // way a request is closed.
            if (del_n == 0)
            {
                new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, "Удаление данных из БД завершено",
                    "Удаление данных из БД завершено, удалено записей ЭС - " + deleted_count.ToString()).log();
                cur_req = null;
            }
        }

        /// <summary>
        /// Удаляет не более max_count ЭС тома за диапазон дат (включительно), возвращает их число.
        /// </summary>
        protected int clear_fns_files(PsDb db_conn, EFnsVolumeType volume, DateTime dt0, DateTime dt1, int max_count)
        {
            // An unset bound (DateTime.MinValue) at either end skips this volume by reporting
            // zero, so run_iter falls through to the next category.
            if (dt0 == DateTime.MinValue || dt1 == DateTime.MinValue)
            {
                return 0;
            }

            List<long> ids = new List<long>();
            NpgsqlDataReader reader = null;
            // The range covers whole days. The lower bound is midnight of dt0 and the exclusive
            // upper bound is midnight of the day after dt1, so a dt1 taken at any hour of day D
            // still covers all of D. Ordering by file_id with LIMIT takes the lowest ids first;
            // once they are removed, the next call gets the next batch.
            db_conn.do_exec_query_par("SELECT file_id FROM s_fns_files WHERE volume_id = CAST(:param01 AS smallint)" +
                " AND dt_create >= CAST(:param02 AS timestamp) AND dt_create < CAST(:param03 AS timestamp) ORDER BY file_id LIMIT CAST(:param04 AS integer)",
                new string[] { ((int)volume).ToString(), dt0.Date.ToString("yyyy-MM-dd"), dt1.Date.AddDays(1).ToString("yyyy-MM-dd"), max_count.ToString() },
                out reader, true, true);
            while (reader.Read())
            {
                ids.Add(Convert.ToInt64(reader["file_id"]));
            }
            // The reader is closed before the removal, which is given the same db_conn; Npgsql
            // allows only one open reader per connection.
            reader.Close();

            if (ids.Count > 0)
            {
                new FnsDbFactory(db_conn, volume, EDocIOType.DOC_IN).remove_msg_files(ids);
            }
            return ids.Count;
        }

        /// <summary>
        /// Удаляет не более max_count документов 4512-У (с их подфайлами) за диапазон дат (включительно)
        /// тем же путем, что и окно (remove_docs_by_head_ids); временные документы не трогает.
        /// </summary>
        protected int clear_4512_files(PsDb db_conn, DateTime dt0, DateTime dt1, int max_count)
        {
            if (dt0 == DateTime.MinValue || dt1 == DateTime.MinValue)
            {
                return 0;
            }

            List<long> ids = new List<long>();
            NpgsqlDataReader reader = null;
            // Only head records (is_sub_file false) are selected. Rows with the
            // DOC4512_IS_TEMPORARY bit set in doc_proc_status are excluded by the bitwise AND, and
            // the date window is built as in clear_fns_files.
            db_conn.do_exec_query_par("SELECT file_id FROM s_4512_files WHERE is_sub_file = false AND (doc_proc_status & CAST(:param01 AS integer)) = 0" +
                " AND dt_create >= CAST(:param02 AS timestamp) AND dt_create < CAST(:param03 AS timestamp) ORDER BY file_id LIMIT CAST(:param04 AS integer)",
                new string[] { CE4512DocProcStatus.DOC4512_IS_TEMPORARY.ToString(), dt0.Date.ToString("yyyy-MM-dd"), dt1.Date.AddDays(1).ToString("yyyy-MM-dd"), max_count.ToString() },
                out reader, true, true);
            while (reader.Read())
            {
                ids.Add(Convert.ToInt64(reader["file_id"]));
            }
            reader.Close();

            if (ids.Count > 0)
            {
                string report_txt;
                // The report text is not used, and the count returned is the number of head ids
                // selected.
                new Doc4512DbFactory(db_conn, EDocIOType.DOC_OUT).remove_docs_by_head_ids(ids, null, out report_txt);
            }
            return ids.Count;
        }
    }
}
