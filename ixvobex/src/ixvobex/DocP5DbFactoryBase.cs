using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using Npgsql;

namespace ixvobex
{
    /// <summary>
    /// Фабрика по работе с транспортными файлами для формата P5. Для очередного нового формата будет свой класс.  Примечание: осуществляет работу с БД.
    /// </summary>
    public class DocP5DbFactoryBase
    {

        protected PsDb db_conn = null;  //Коннект для работы с БД

        /// <summary>
        /// Удалить задание на фоновую отправку если оно существует
        /// </summary>
        /// <param name="tr_msg_id"></param>
        protected void remove_message_background(long tr_msg_id)
        {
            // 0 means "no file registered", so there is nothing to look up.
            if (tr_msg_id == 0)
                return;

            NpgsqlDataReader dtr = null;
            db_conn.do_exec_query("SELECT rc_tr_out_request_id FROM s_p5_tr_files WHERE tr_file_id=" + tr_msg_id, out dtr, true);
            int tran_id = 0;
            if (dtr.Read() && dtr["rc_tr_out_request_id"] != DBNull.Value)
                tran_id = (int)dtr["rc_tr_out_request_id"];

            dtr.Close();

            if (tran_id > 0)
            {
                // Only requests still in state 1 are deleted. Requests that have moved to any
                // other state are left alone.
                db_conn.do_command_query("DELETE FROM tr_requests WHERE \"id\"=" + tran_id + " AND \"state\"=1 ");
            }
        }

        public class P5MsgParams
        {
            public long tr_file_id = 0; //Идентификатор в базе
            public int tr_file_count = 0; //Количество файлов в транспортном контейнере
            public string tr_file_guid = "";
            public string tr_file_name = ""; //Исходное Имя транспортного файла в том виде как оно пришло
            public DateTime tr_dt_send = DateTime.MinValue; //Временная отметка отправки в локальном времени
            public string reg_num = "";
        }

        /// <summary>
        /// Регистрирует информационный контейнер P5 в БД (создает идентификатор).
        /// </summary>
        /// <param name="full_cache_f_path">Полное имя кэшированного файла</param>
        /// <param name="tran_type"></param>
        /// <param name="dt_create"></param>
        /// <param name="dt_send"></param>
        /// <param name="tr_guid">Может быть Пустой строкой</param>
        /// <param name="reg_num">Рег номер файла</param>
        public long register_tr_file_db(
            string full_cache_f_path,
            uint tran_type,
            DateTime dt_create, DateTime dt_send,
            string tr_guid, string reg_num)
        {
            // The id is taken from the sequence before the INSERT so it can be returned and used
            // for the follow-up UPDATE.
            long tr_file_id = db_conn.get_seq_and_incr("s_p5_file_id_seq");
            string short_cache_f_name = Path.GetFileName(full_cache_f_path);
            long file_size = file_utils.get_file_size(full_cache_f_path, true, false);

            // The file name and path go through parameters because they can contain quotes. The
            // numbers and dates are formatted inline.
            db_conn.do_command_query_par("INSERT INTO s_p5_tr_files(tr_file_id, dt_create, dt_send, tr_file_guid, f_short_name, f_path_cache, tran_type, f_size) VALUES("
                + tr_file_id.ToString() + ","
                + sql_utils.DateTime_ToSqlDateStr_auto(dt_create) + ","
                + sql_utils.DateTime_ToSqlDateStr_auto(dt_send) + ","
                + sql_utils.StrOrNull(tr_guid) + ","
                + ":param01, :param02,"
                + tran_type.ToString() + ","
                + file_size.ToString() + ")", new string[] { short_cache_f_name, full_cache_f_path }, true, false);


            // The registration number is written only when it is non-empty, so the column stays
            // NULL otherwise.
            if (reg_num != "")
                db_conn.do_command_query_par("UPDATE s_p5_tr_files SET tr_reg_num= :param01 WHERE tr_file_id=" + tr_file_id.ToString(), new string[] { reg_num }, true);

            return tr_file_id;
        }//---------

        /// <summary>
        /// Только регистрируем ИК в БД, перемещение файлов outgoing->outgoing_rescive происходит в другом месте
        /// </summary>
        /// <param name="msg_files">Варианты имен файлов. Сформированные функцией ip5mprj.pack_container()</param>
        /// <param name="dt_create"></param>
        /// <param name="node_id"></param>
        /// <param name="tran_type"></param>
        /// <param name="msg_file_backup_path"></param>
        /// <param name="tr_file_id"></param>
        public void register_tr_file_db_out(List<string> msg_files, DateTime dt_create, string node_id, uint tran_type, string msg_file_backup_path, out long tr_file_id)
        {

            string short_cache_f_name = "";
            string full_cache_f_path = "";

            // A sequence value is used up even when the list is empty. In that case the caller
            // gets 0, which the other methods treat as "no file".
            tr_file_id = db_conn.get_seq_and_incr("s_p5_file_id_seq");

            if (msg_files.Count < 1)
            {
                tr_file_id = 0;
                return;
            }

            // The first file stands for the container in the name and path columns, while f_size
            // is the total size of all the parts.
            short_cache_f_name = Path.GetFileName(msg_files[0]);
            full_cache_f_path = msg_files[0];


            //чтение размера файлов
            long file_size = 0;
            for (int i = 0; i < msg_files.Count; i++)
            {
                file_size += file_utils.get_file_size(msg_files[i]);
            }

            //занесение в индекс 
            db_conn.do_command_query_par(
                "INSERT INTO s_p5_tr_files(tr_file_id, dt_create, f_short_name, f_path_cache,  tran_type, f_size) VALUES("
                + tr_file_id.ToString() + "," + sql_utils.DateTime_ToSqlDateStr_auto(dt_create) + ","
                + ":param01, :param02,"
                + tran_type.ToString() + "," + file_size.ToString() + ")", new string[] { short_cache_f_name, full_cache_f_path }, true, false);

            //можно записать резервный путь
            if (!string.IsNullOrEmpty(msg_file_backup_path))
            {
                db_conn.do_command_query_par("UPDATE s_p5_tr_files SET f_path_backup= :param01 WHERE tr_file_id =" + tr_file_id.ToString(), new string[] { msg_file_backup_path }, true);
            }
        }//---------

        /// <summary>
        /// Чтение параметров сообщения с p5_сервера по его ID
        /// </summary>
        /// <param name="msg_id">Id сообщения в строке tr_msg_in</param>
        /// <param name="msg_guid"></param>
        /// <param name="reg_num"></param>
        /// <param name="send_time"></param>
        public bool get_p5_msg_params(long msg_id, out string msg_guid, out string reg_num, out DateTime send_time)
        {
            bool result = false;

            msg_guid = "";
            reg_num = "";
            send_time = DateTime.MinValue;

            if (msg_id == 0)
                return result;

            NpgsqlDataReader dtr = null;
            db_conn.do_exec_query("SELECT date_msg, date_recv, guid, reg_number FROM tr_msg_in WHERE \"id\"=" + msg_id.ToString(), out dtr, true);

            if (dtr.Read())
            {
                result = true;
                // The guid is taken without a DBNull check. With as string, a NULL column gives
                // null, not "".
                msg_guid = dtr["guid"] as string;

                if (dtr["reg_number"] != DBNull.Value)
                {
                    reg_num = dtr["reg_number"] as string;
                }

                if (dtr["date_msg"] != DBNull.Value)
                {
                    // date_msg is converted from UTC to local time, but the date_recv fallback is
                    // used as stored, so the two sources can differ in time zone.
                    send_time = (DateTime)dtr["date_msg"];
                    send_time = send_time.ToLocalTime();
                }
                else send_time = (DateTime)dtr["date_recv"];
            }
            dtr.Close();
            return result;
        }//-------

        /// <summary>
        /// Чтение параметров сообщения с p5_сервера по его ID
        /// </summary>
        /// <param name="msg_id">Id сообщения в строке tr_msg_in</param>
        /// <param name="msg_guid"></param>
        /// <param name="reg_num"></param>
        /// <param name="send_time"></param>
        public static bool get_p5_msg_params(PsDb db_conn, long msg_id, out string msg_guid, out string reg_num, out string subj, out DateTime send_time, out string task_name)
        {
            bool result = false;

            subj = "";
            task_name = "";

            msg_guid = "";
            reg_num = "";
            send_time = DateTime.MinValue;

            if (msg_id == 0)
                return result;

            NpgsqlDataReader dtr = null;        
            db_conn.do_exec_query("SELECT date_msg, date_recv, guid, subj, reg_number, task_name FROM tr_msg_in WHERE \"id\"=" + msg_id.ToString(), out dtr, true);

            if (dtr.Read())
            {
                result = true;
                msg_guid = dtr["guid"] as string;

                if (dtr["subj"] != DBNull.Value)
                {
                    subj = dtr["subj"] as string;
                }

                if (dtr["reg_number"] != DBNull.Value)
                {
                    reg_num = dtr["reg_number"] as string;
                }

                if (dtr["task_name"] != DBNull.Value)
                {
                    task_name = dtr["task_name"] as string;
                }

                if (dtr["date_msg"] != DBNull.Value)
                {
                    send_time = (DateTime)dtr["date_msg"];
                    send_time = send_time.ToLocalTime();
                }
                else send_time = (DateTime)dtr["date_recv"];
            }
            dtr.Close();

            if (task_name != "")
            {
                task_name = task_name.Trim();
            }
            if (subj != "")
            {
                subj = subj.Trim();
            }
            return result;
        }//-------

        /// <summary>
        /// Пишем в БД резервную копию
        /// </summary>
        /// <param name="tr_file_id"></param>
        /// <param name="backup_path"></param>
        public void write_tr_backup_path_db(long tr_file_id, string backup_path)
        {
            if (tr_file_id == 0) return;
            // An empty path is skipped so an existing backup path is not overwritten with "".
            if (backup_path == "") return;

            db_conn.do_command_query_par("UPDATE s_p5_tr_files SET f_path_backup =:param01  WHERE tr_file_id = " + tr_file_id.ToString(), new string[] { backup_path }, false, false);
        }//-----

        /// <summary>
        /// Получает короткое имя и если в имени файла есть признак р5 то записывает его и укорачивает.
        /// </summary>
        /// <param name="full_f_path"></param>
        /// <param name="rc_tran_msg_id">Дополнительный вывод - id сообщения в БД p6, полезной в случае расширенного типа ex-решения</param>
        public static string get_short_file_name_wop5_pref(string full_f_path,out long rc_tran_msg_id)
        {
            rc_tran_msg_id = 0;
            string short_f_name = Path.GetFileName(full_f_path);
            // A prefixed name needs at least 14 characters for "_rc_p5_msg_in_", 8 digits and a
            // separator, so shorter names are returned unchanged.
            if (short_f_name.Length<24)
                return short_f_name;

            if (short_f_name.ToLower().StartsWith("_rc_p5_msg_in_"))
            {
                //Ищем номер файла
                if (long.TryParse(short_f_name.Substring(14, 8), out rc_tran_msg_id))
                {
                    short_f_name = short_f_name.Substring(23);
                }
                else
                {
                    // If the 8 characters are not a number, the name is kept whole and the id is
                    // reset to 0.
                    rc_tran_msg_id = 0;
                }
            }
            return short_f_name;
        }

        /// <summary>
        /// Получает короткое имя и если в имени файла есть признак р5 то записывает его и укорачивает. Алиас старого метода - без id
        /// </summary>
        /// <param name="full_f_path"></param>
        public static string get_short_file_name_wop5_pref(string full_f_path)
        {
            // This overload repeats the logic of the overload above and discards the parsed id.
            // Any change to the prefix format must be made in both.
            long rc_tran_msg_id = 0;
            string short_f_name = Path.GetFileName(full_f_path);
            if (short_f_name.Length < 24)
                return short_f_name;

            if (short_f_name.ToLower().StartsWith("_rc_p5_msg_in_"))
            {
                //Ищем номер файла
                if (long.TryParse(short_f_name.Substring(14, 8), out rc_tran_msg_id))
                {
                    short_f_name = short_f_name.Substring(23);
                }
                else
                {
                    rc_tran_msg_id = 0;
                }
            }
            return short_f_name;
        }


    }
}
