using System;
using System.Collections.Generic;
using Npgsql;
using NpgsqlTypes;
using lkcb_workflow;

namespace ixvobex
{
    /// <summary>
    /// доступ к базе данных
    /// </summary>
    public class DocKycDbFactory
    {
        protected PsDb db_conn;
        protected EDocIOType io_type = EDocIOType.DOC_IN;

        /// <summary>
        /// конструктор с параметрами
        /// </summary>
        /// <param name="_db_conn"> соединение </param>
        public DocKycDbFactory(PsDb _db_conn, EDocIOType _io_type)
        {
            db_conn  = _db_conn;
            io_type = _io_type;
        }
        /// <summary>
        /// Удалние сообщений(квитов и транспортных) по пакетам
        /// /// </summary>
        public void remove_messages_by_tr_file_ids(List<Int64> tr_files_ids)
        {
            // Reset for every package below, so a package without a linked request never reuses
            // the previous package's id.
            Int64 rc_tr_out_request_id = -1;
            NpgsqlDataReader dr;
            for (int i = 0; i < tr_files_ids.Count; i++)
            {
                //получим индентификатор транспортного сообщения
                db_conn.do_exec_query("SELECT rc_tr_out_request_id FROM s_p5_tr_files WHERE tr_file_id=" + tr_files_ids[i].ToString(), out dr, true, true);
                rc_tr_out_request_id = -1;
                if (dr.Read() && dr["rc_tr_out_request_id"] != DBNull.Value)
                {
                    // The column is read as int and widened to Int64; the cast assumes the driver
                    // returns a 32-bit value.
                    rc_tr_out_request_id = (int)dr["rc_tr_out_request_id"];
                }
                // The reader is closed before the next command, because the connection runs one
                // open reader at a time.
                dr.Close();
                // Values of zero or less, including the -1 default for a missing row or NULL, skip
                // the request delete.
                if (rc_tr_out_request_id > 0)
                { //удаляем транспортное сообщение
                    // Only requests in state 1 are removed; a request in any other state stays
                    // while its package row is still deleted.
                    db_conn.do_command_query("DELETE FROM tr_requests WHERE id=" + rc_tr_out_request_id.ToString() + " AND state=1", true, true);
                }
                //удаляем пакет
                db_conn.do_command_query("DELETE FROM s_p5_tr_files WHERE tr_file_id=" + tr_files_ids[i].ToString(), true, true);
            }
            //уведомляем окно РЦ о модификации сообщений
            if (io_type == EDocIOType.DOC_IN)
                db_conn.get_seq_and_incr("s_kyc_inbox_state_seq", true);
            else
                db_conn.get_seq_and_incr("s_kyc_out_state_seq", true);
        }
        /// <summary>
        /// Повторный прием пакетов - возвращает количество пакетов, поставленных на повторный прием
        /// </summary>
        public int re_receive_by_tr_file_ids(List<Int64> tr_files_ids)
        {
            List<string> tr_file_guids = new List<string>();
            NpgsqlDataReader dr;
            for (int i = 0; i < tr_files_ids.Count; i++)
            {
                //получим идентификатор транспортного файла
                db_conn.do_exec_query("SELECT tr_file_guid FROM s_p5_tr_files WHERE tr_file_id=" + tr_files_ids[i].ToString(), out dr, true, true);
                // Packages without a row or with a NULL guid are left out of the count and are
                // neither marked nor deleted.
                if (dr.Read() && dr["tr_file_guid"] != DBNull.Value)
                {
                    tr_file_guids.Add(dr["tr_file_guid"] as string);
                }
                dr.Close();
            }
            // All guids are collected before any update, so no reader is open while commands run.
            for (int i = 0; i < tr_file_guids.Count; i++)
            {
                // Single quotes are doubled because the guid is placed in a quoted SQL literal.
                string guid = (tr_file_guids[i] ?? "").Replace("'", "''");
                //помечаем входящее сообщение как новое и удаляем пакет
                db_conn.do_command_query("UPDATE tr_msg_in SET is_new =true WHERE \"guid\"='" + guid + "'", true, true);
                // The package is deleted by guid, so every package row sharing that guid goes, not
                // only the selected ids.
                db_conn.do_command_query("DELETE FROM s_p5_tr_files WHERE tr_file_guid='" + guid + "'", true, true);
            }
            //уведомляем окно РЦ о модификации сообщений
            if (io_type == EDocIOType.DOC_IN)
                db_conn.get_seq_and_incr("s_kyc_inbox_state_seq", true);
            else
                db_conn.get_seq_and_incr("s_kyc_out_state_seq", true);
            // The result counts guids found, not rows updated; duplicate ids in the input count
            // twice.
            return tr_file_guids.Count;
        }
        /// <summary>
        /// получить квиты для исходящей РЦ - учесть что при квитанции по отчету по ревизии возможны сразу два типа квитов
        /// </summary>
        public void get_kvits_for_out_tran(RKycListElem out_elem, out List<RKycListElem> out_kvits)
        {
            // инициализируем выходной список
            out_kvits = new List<RKycListElem>();
            // получим список квитов - необходимо учесть особенность работы с оформления квитов по отчетам по ревизии
            // для них может быть сдан как 0402002, так и 0402003 с одинаковым tk_guid data_doc_guid из 0402004 - в рамках одной rc_message_id
            List<RP5ReceiptInfo> kvits = RP5ReceiptInfo.load_qvits_for_rc_message(db_conn, out_elem.get_rc_tran_guid, out_elem.get_id());
            // заполняем выходной список
            for (int i = 0; i < kvits.Count; i++) { out_kvits.Add(new RKycListElem(kvits[i])); }
        }
    }

}
