using System;
using System.Collections.Generic;
using Npgsql;

namespace ixvobex
{
    /// <summary>
    /// Очистка БД по запросу пользователя (RC_USER_REQ_DB_CLEAR): ЭС 311-П и 440-П за указанный
    /// диапазон дат удаляются порциями, чтобы не задерживать обработку правил.
    /// </summary>
    public class RCDbCleaner
    {
        protected RCUserReqDbEsClear cur_req = null;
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
                cur_req = user_req.req_params as RCUserReqDbEsClear;
                if (cur_req == null)
                {
                    return;
                }
                deleted_count = 0;
                cur_req.log_req_params();
            }

            int del_n = clear_fns_files(db_conn, EFnsVolumeType.FNS_VOLUME_311, cur_req.dt_fns_311_del_period0, cur_req.dt_fns_311_del_period1, max_count);
            if (del_n == 0)
            {
                del_n = clear_fns_files(db_conn, EFnsVolumeType.FNS_VOLUME_440, cur_req.dt_fns_440_del_period0, cur_req.dt_fns_440_del_period1, max_count);
            }
            deleted_count += del_n;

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
            if (dt0 == DateTime.MinValue || dt1 == DateTime.MinValue)
            {
                return 0;
            }

            List<long> ids = new List<long>();
            NpgsqlDataReader reader = null;
            db_conn.do_exec_query_par("SELECT file_id FROM s_fns_files WHERE volume_id = CAST(:param01 AS smallint)" +
                " AND dt_create >= CAST(:param02 AS timestamp) AND dt_create < CAST(:param03 AS timestamp) ORDER BY file_id LIMIT CAST(:param04 AS integer)",
                new string[] { ((int)volume).ToString(), dt0.Date.ToString("yyyy-MM-dd"), dt1.Date.AddDays(1).ToString("yyyy-MM-dd"), max_count.ToString() },
                out reader, true, true);
            while (reader.Read())
            {
                ids.Add(Convert.ToInt64(reader["file_id"]));
            }
            reader.Close();

            if (ids.Count > 0)
            {
                new FnsDbFactory(db_conn, volume, EDocIOType.DOC_IN).remove_msg_files(ids);
            }
            return ids.Count;
        }
    }
}
