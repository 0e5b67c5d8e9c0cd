/*
 * Copies the stored status of one outgoing delta message onto the s_tr_files and s_files rows
 * linked to it by p5_tr_file_id, and builds log text about the report it carries.
 * reflect_send_status_changed first copies the latest status text and guid from s_p5_tr_files.
 * When a numeric status exists, it then sets deliv_status and evt_time for an error or a
 * registered status, and on error it also sets bit 512 in s_files.proc_status. The id and status
 * getters are inherited from RCP5OutMessageInfo.
 */
using System;
using Npgsql;
using rc_tran;
using ixvobex;

namespace lkcb_workflow
{
    /// <summary>
    /// Класс инкапсулирует работу по доступу к содержимому таблиц с исходящим сообщением P5
    /// при  этом данные при обновлении обновляются отдельным образом
    /// </summary>
    public class RCP5OutDeltaTranMessage : RCP5OutMessageInfo
    {
        public RCP5OutDeltaTranMessage(PsDb _db_conn, long _tr_file_id)
            : base(_db_conn, _tr_file_id)
        {
        }


        protected override bool get_is_test_flow(PsDb db_conn)
        {
            //  для табличных таких понятий нет
            return false;
        }


        /// <summary>
        /// The status text is copied on every call. deliv_status changes only for a bad or a
        /// registered code; any other code leaves it as it was. When update_sequence is true,
        /// files_state_seq is advanced after all the updates.
        /// </summary>
        public override void reflect_send_status_changed(PsDb db_conn,bool update_sequence)
        {
            // When no s_p5_tr_files row exists, the subqueries yield null and the columns are set
            // to null.
            db_conn.do_command_query("UPDATE s_tr_files SET " +
                                "   p5_txt_status = (SELECT tr_last_status_txt FROM s_p5_tr_files WHERE tr_file_id = " + get_tr_file_id + "), " +
                                "file_guid = (SELECT tr_file_guid FROM s_p5_tr_files WHERE tr_file_id = " + get_tr_file_id + ") " +
                                "WHERE p5_tr_file_id = " + get_tr_file_id);

            // тут раскладываем статус на -> p5_txt_status  и еще... по атрибутам ОЭС - весь набор доступен по
            // get_full_out_es_info

            db_conn.do_command_query("UPDATE s_files SET " +
                                "   p5_txt_status = (SELECT tr_last_status_txt FROM s_p5_tr_files WHERE tr_file_id = " + get_tr_file_id + ") " +
                                " WHERE p5_tr_file_id = " + get_tr_file_id);     //  обновляем состояние обработки для скрытого объекта

            // A value below 0 means there is no numeric status, so only the text columns were
            // updated.
            int m_status_int = get_msg_last_status_i;
            if (m_status_int > -1)
            {
                ERexDelivStatus new_sp_status = ERexDelivStatus.DOC_REX_DLV_NOT_SET;

                // The bad check comes first, so a code that matches both checks is treated as an
                // error.
                if (RP5Helper.check_int_out_rest_status_bad(m_status_int))
                {
                    new_sp_status = ERexDelivStatus.DOC_REX_DLV_ERROR;

                    DateTime check_time = DateTime.Now;
                    // DateTime.MinValue stands for no status time, so the current local time is
                    // used instead. Either value is converted to UTC before it is written.
                    if (get_msg_last_status_dt != DateTime.MinValue)
                    {
                        check_time = get_msg_last_status_dt;
                    }
                    check_time = check_time.ToUniversalTime();


                    db_conn.do_command_query("UPDATE s_tr_files SET deliv_status = " + ((int)new_sp_status).ToString() +
                        ",evt_time=  " + sql_utils.DateTime_ToSqlDateTimeStr(check_time, true) + " WHERE p5_tr_file_id = " + get_tr_file_id);


                    //  поставить флаг ОТПРАВКА ЗАПРЕЩЕНА
                    db_conn.do_command_query("UPDATE s_files SET proc_status = proc_status | " + 512u.ToString() +
                            " WHERE p5_tr_file_id = " + get_tr_file_id);

                }
                else if (RP5Helper.check_int_out_rest_status_registered(m_status_int))
                {
                    // The OK branch updates only s_tr_files; the proc_status flag in s_files is
                    // not touched.
                    new_sp_status = ERexDelivStatus.DOC_REX_DLV_OK;


                    DateTime check_time = DateTime.Now;
                    if (get_msg_last_status_dt != DateTime.MinValue)
                    {
                        check_time = get_msg_last_status_dt;
                    }

                    check_time = check_time.ToUniversalTime();

                    db_conn.do_command_query("UPDATE s_tr_files SET deliv_status = " + ((int)new_sp_status).ToString() +
                    ",evt_time=  " + sql_utils.DateTime_ToSqlDateTimeStr(check_time, true) + " WHERE p5_tr_file_id = " + get_tr_file_id);

                }

            }
            if (update_sequence)
            {
                db_conn.get_seq_and_incr("files_state_seq");
            }


        }

        /// <summary>
        /// Возвращает справку по ОЭС, для которого создано исходящее сообщение, - можно применять в логах
        /// </summary>
        /// <param name="db_conn"></param>
        /// <returns></returns>
        protected String _full_es_info(PsDb db_conn)
        {
            String res = "";

            String doc_req = "<<нет данных>>";
            String fname = "";
            String dok_guid = "<<нет данных>>";
            DateTime doc_date = DateTime.MinValue;
            EDocType doc_type = EDocType.DOC_TYPE_NOT_SET;

            bool res_is_true = false;

            NpgsqlDataReader result = null;

            db_conn.do_exec_query("SELECT f_short_name,file_guid, doc_date, str_doc_req, doc_internal_type FROM s_files WHERE p5_tr_file_id=" + get_tr_file_id, out result);

            if (result.Read())
            {
                res_is_true = true;

                if (result["doc_date"] != DBNull.Value)
                {
                    doc_date = (DateTime)result["doc_date"];
                }

                if (result["str_doc_req"] != DBNull.Value)
                {
                    doc_req = (String)result["str_doc_req"];
                }

                fname = result["f_short_name"] as String;

                doc_type = (EDocType)(int)result["doc_internal_type"];

                if (result["file_guid"] != DBNull.Value)
                {
                    dok_guid = result["file_guid"] as String;
                }


            }

            result.Close();

            if (res_is_true == false)
            {
                return "<<данные не определены>>";
            }

            res += "тип: ";

            res += base_utils.EDocType_to_str(doc_type);

            res += " " + "\r\n";

            res += "имя файла отчета: " + fname + "\r\n";
            res += "реквизиты отчета: " + doc_req + "\r\n";
            if (doc_date != DateTime.MinValue)
            {
                res += "отчетная дата: " + base_utils.date_to_string_ai(doc_date) + "\r\n";
            }
            res += "уник ИД ОЭС: " + dok_guid + "\r\n";


            // Every line ends with "\r\n", so removing two characters strips exactly the last
            // break.
            return res.Substring(0, res.Length - 2);//   обрезаем последний перевод строки
        }


        /// <summary>
        /// Возвращает кратенькую справку по ОЭС, для которого создано исходящее сообщение - можно применять в логах
        /// </summary>
        /// <param name="db_conn"></param>
        /// <returns></returns>
        protected String _short_es_info(PsDb db_conn)
        {
            String res = "";
            String doc_req = "<<нет данных>>";
            String fname = "";
            String dok_guid = "<<нет данных>>";
            DateTime doc_date = DateTime.MinValue;
            EDocType doc_type = EDocType.DOC_TYPE_NOT_SET;

            bool res_is_true = false;

            NpgsqlDataReader result = null;

            db_conn.do_exec_query("SELECT f_short_name,file_guid, doc_date, str_doc_req, doc_internal_type FROM s_files WHERE p5_tr_file_id=" + get_tr_file_id, out result);

            if (result.Read())
            {
                res_is_true = true;

                if (result["doc_date"] != DBNull.Value)
                {
                    doc_date = (DateTime)result["doc_date"];
                }

                if (result["str_doc_req"] != DBNull.Value)
                {
                    doc_req = (String)result["str_doc_req"];
                }

                fname = result["f_short_name"] as String;

                doc_type = (EDocType)(int)result["doc_internal_type"];

                if (result["file_guid"] != DBNull.Value)
                {
                    dok_guid = result["file_guid"] as String;
                }


            }

            result.Close();

            if (res_is_true == false)
            {
                return "<<данные не определены>>";
            }

            res += base_utils.EDocType_to_str(doc_type);
            res += " " + doc_req + " " + " за " + base_utils.date_to_string_ai(doc_date);


            return res;
        }


        /// <summary>
        /// СПРАВКА по ОЭС в печатном виде
        /// Для обработанных сообщений будут доступны детальные сообщения -  для ластрефрешнутых вью они будут недоступны
        /// </summary>
        /// <param name="db_conn"></param>
        /// <param name="str_full_info"></param>
        /// <param name="str_short_info"></param>
        public override void get_full_out_es_info(PsDb db_conn, out string str_full_info, out string str_short_info)
        {
            str_full_info = _full_es_info(db_conn);
            str_short_info = _short_es_info(db_conn);
        }

    }



}
