/*
 * Stores files in a PostgreSQL database as groups of large-object blocks, and lets a receiver pull
 * one ready group at a time back to disk. send_files checks file names, writes one tag row per
 * file into s_blobs_files_tags under a new GUID group id, splits each file into 512 KiB blocks
 * placed in OIDs via reserve_free_blob, and only then marks the group ready. get_new_f_group first
 * purges tag rows older than 30 minutes, then takes the first ready group for the receiver, writes
 * each of its files through write_file_to_dir and deletes that group's tags. All work goes through
 * the PsDb connection given to the constructor.
 */
using Npgsql;
using System;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using System.Collections.Generic;


namespace ixvobex
{
    public class RDbFilesFactory
    {
        /// <summary>
        /// Largest number of bytes per stored block: a 1,200,000-byte file read in full chunks
        /// becomes blocks of 524288, 524288 and 151424 bytes with ord_num 0, 1, 2.
        /// </summary>
        public const int DB_FILES_BLOCK_SIZE = 512 * 1024;

        /// <summary>
        /// Used by every query here; it is not opened or closed by this class.
        /// </summary>
        PsDb db_conn;

        /// <summary>
        /// The integer values are written into rc_receiver_id and matched on read, so they have to
        /// stay stable.
        /// </summary>
        public enum EDbFileAbonents : int
        {            
            DB_FILE_AB_NOT_SET             = 0,
            DB_FILE_AB_5930_USER           = 100   , //  5930 - внешние пользователи активы ко   
            DB_FILE_AB_5930_KO_SENDER      = 101   , //  5930 - внешние пользователи активы  ко Отправка EPVV
            DB_FILE_AB_5930_KO_SENDER_TEST = 102   , //  5930 - внешние пользователи активы  ко Отправка EPVV тестовый.
            DB_FILE_AB_SADD_EPVV_SENDER    = 200   , //  САДД банка россии Отправка ЕПВВ   
        };


        /// <summary>
        /// Returns a display label; NOT_SET and any value not listed give an empty string.
        /// </summary>
        public static string db_files_ab_to_string(EDbFileAbonents ab)
        {
            if (ab == EDbFileAbonents.DB_FILE_AB_5930_USER)
                return "АКТИВЫ КО (5930) Пользователь";
            if (ab == EDbFileAbonents.DB_FILE_AB_5930_KO_SENDER)
                return "АКТИВЫ КО (5930) Отправка ЕПВВ";
            if (ab == EDbFileAbonents.DB_FILE_AB_5930_KO_SENDER_TEST)
                return "ТЕСТОВЫЙ ПОРТАЛ - АКТИВЫ КО (5930) Отправка";
            if (ab == EDbFileAbonents.DB_FILE_AB_SADD_EPVV_SENDER)
                return "ЕПВВ САДД Банка России Отправка";
            return "";
        }

        /// <summary>
        /// Inverse of db_files_ab_to_string: only an exact match of one of its four labels gives a
        /// value, anything else gives NOT_SET.
        /// </summary>
        public static EDbFileAbonents string_to_db_files_ab(string st)
        {
            if (st == "АКТИВЫ КО (5930) Пользователь")
                return EDbFileAbonents.DB_FILE_AB_5930_USER;
            if (st == "АКТИВЫ КО (5930) Отправка ЕПВВ")
                return EDbFileAbonents.DB_FILE_AB_5930_KO_SENDER;
            if (st == "ТЕСТОВЫЙ ПОРТАЛ - АКТИВЫ КО (5930) Отправка")
                return EDbFileAbonents.DB_FILE_AB_5930_KO_SENDER_TEST;
            if (st == "ЕПВВ САДД Банка России Отправка")
                return EDbFileAbonents.DB_FILE_AB_SADD_EPVV_SENDER;
            return EDbFileAbonents.DB_FILE_AB_NOT_SET;
        }

        /// <summary>
        /// Lists just the two KO sender values; USER and SADD are not included.
        /// </summary>
        public static List<EDbFileAbonents> enum_all_receivers()
        {
            var rc = new List<EDbFileAbonents>();
            rc.Add(EDbFileAbonents.DB_FILE_AB_5930_KO_SENDER);
            rc.Add(EDbFileAbonents.DB_FILE_AB_5930_KO_SENDER_TEST);
            return rc;
        }



        public RDbFilesFactory(PsDb _db_conn)
        {
            db_conn = _db_conn;
        }


        /// <summary>
        /// Returns an OID that now has a s_blobs_files row tied to the given tag, block order and
        /// byte count, reusing an unattached row if one can be claimed.
        /// </summary>
        protected uint reserve_free_blob(long rc_tag_file_id, int ord_num, int real_size)
        {
            uint rc = 0;
            //сначала пробуем найти уже не привязанный ни с чем бинарный объект
            //(могший остаться при неудачной отправке файла)
            NpgsqlDataReader rdr = null;
            List<uint> freeBlobs = new List<uint>();
            // Takes at most 20 unattached blocks, lowest ids first.
            db_conn.do_exec_query("SELECT blob_id FROM s_blobs_files WHERE rc_tag_file_id IS NULL ORDER BY blob_id LIMIT 20", out rdr);
            while (rdr.Read())
                freeBlobs.Add((UInt32)rdr["blob_id"]);
            rdr.Close();
            if (freeBlobs.Count > 0)
            {
                for (int i = 0; i < freeBlobs.Count; i++)
                {
                    // The extra "rc_tag_file_id IS NULL" makes the claim conditional: if another
                    // writer took this block since the SELECT, no row changes, the result is not 1
                    // and the next candidate is tried; if all fail, a new OID is created below.
                    if (db_conn.do_command_query("UPDATE s_blobs_files SET rc_tag_file_id =" + rc_tag_file_id.ToString() + ", ord_num = " + ord_num.ToString() + 
                        ", real_size = " + real_size.ToString() + " WHERE blob_id =" + freeBlobs[i].ToString() + " AND rc_tag_file_id IS NULL ", true) == 1)
                        return freeBlobs[i];
                }
            }
            //простое добавление BLOB'oв в БД
            rc = db_conn.create_new_oid(DB_FILES_BLOCK_SIZE);
            // An OID of 0 means no large object was created.
            if (rc == 0)
                throw new RexBaseException("Не можем выделить свободный BLOB OID", true, false);
            // block_size is always the constant, while real_size holds the bytes actually used,
            // which write_file_to_dir sums and uses when copying out.
            db_conn.do_command_query("INSERT INTO s_blobs_files(" +
              "  blob_id, block_size, real_size, ord_num, rc_tag_file_id)" +
              " VALUES(" + rc.ToString() + "," + DB_FILES_BLOCK_SIZE.ToString() + "," + real_size.ToString() + "," + ord_num.ToString() + "," + rc_tag_file_id.ToString() + ")", true);
            return rc;
        }

        // рекурсивное получение файлов на диск ...
        public void get_new_f_group (EDbFileAbonents recv_id, out List<string> long_file_names, string ex_data_filter, string dir, out string err_txt )
        {
            // Errors from writing a file come back in err_txt rather than as exceptions; on an
            // early return long_file_names holds the paths handled so far.
            err_txt = "";
            long_file_names = new List<string>();
            // Cutoff is server UTC time minus 30 minutes: at 12:00, every tag created before 11:30
            // is purged below, ready or not.
            DateTime min_time = db_conn.get_current_utc_serv_time().AddMinutes(-30);
            NpgsqlDataReader rdr = null;
            List<int> ready_ids = new List<int>();
            List<string> f_names = new List<string>();
            List<string> f_groups = new List<string>();
            // Collects stale tag ids and names, plus each distinct non-null group id among them.
            db_conn.do_exec_query("SELECT rc_file_group_id, rc_tag_file_id, f_name FROM s_blobs_files_tags WHERE dt_create < " + sql_utils.DateTime_ToSqlDateTimeStr(min_time,true), out rdr);
            while (rdr.Read())
            {
                ready_ids.Add((int)rdr["rc_tag_file_id"]);
                f_names.Add(rdr["f_name"] as string);
                // если есть - добавим уникальный ид группы
                string cur_f_group = "";
                if (rdr["rc_file_group_id"] != System.DBNull.Value)
                {
                    cur_f_group = rdr["rc_file_group_id"] as string;
                }
                // Keeps group ids unique so each stale group is deleted once.
                if ((cur_f_group != "")&&(!f_groups.Contains(cur_f_group)))
                {
                    f_groups.Add(cur_f_group);
                }
            }
            rdr.Close();
            // выполним очистку залежавшихся за 30 минут сообщений ...
            for (int i = 0; i < f_names.Count; i++)
            {
                // обязательно сообщим об этом пользователю!!!
                REvent event_log2 = new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, "Обнаружены устаревшие файлы на отправку! - " + f_names[i], "Обнаружены устаревшие файлы на отправку! - " + f_names[i] + ", прошло более 30 минут с момента их формирования." + "\r\n" + "Файл будет удален из БД, пользователю необходимо заново положить на отправку файлы в случае необходимости!" );
                // Each stale file is logged as an error before its tag row is removed.
                event_log2.log();
                db_conn.do_command_query("DELETE FROM  s_blobs_files_tags WHERE rc_tag_file_id= " + ready_ids[i].ToString() , true );
            }

            // Removes every remaining tag of a stale group, so no partial group is left for a
            // receiver.
            for (int i = 0; i < f_groups.Count; i++)
            {
                db_conn.do_command_query("DELETE FROM  s_blobs_files_tags WHERE rc_file_group_id= " + sql_utils.StrVal( f_groups[i] ), true);
            }


            // проверим - может мы что-то на прием от источника получили?
            string use_f_group = "";
            // Only groups marked ready by send_files and addressed to this receiver are
            // considered.
            string where_str = " is_ready AND rc_receiver_id = " + ((int)recv_id).ToString();
            if (ex_data_filter != "")
            {
                // ex_data_filter is bound as a parameter and must equal the rc_file_group_ex_data
                // stored by send_files.
                where_str += " AND rc_file_group_ex_data = :param01 ";
                db_conn.do_exec_query_par("SELECT rc_tag_file_id, rc_file_group_id FROM s_blobs_files_tags WHERE " + where_str + " ORDER BY rc_tag_file_id",
                        new string[] { ex_data_filter }, out rdr);
            }
            else
                db_conn.do_exec_query("SELECT rc_tag_file_id, rc_file_group_id FROM s_blobs_files_tags WHERE " + where_str + " ORDER BY rc_tag_file_id", out rdr);
            // возьмем ид группы - первый попавшийся, он будет обработан в данный момент вызова!
            if (rdr.Read())
            {
                // Only the group of the first row, lowest tag id, is used; other ready groups wait
                // for later calls.
                if (rdr["rc_file_group_id"] != System.DBNull.Value)
                {
                    use_f_group = rdr["rc_file_group_id"] as string;
                }
            }
            rdr.Close();
            // выполняем загрузку файлов из очереди ...
            if (use_f_group == "")
                return;
            // Tag ids come from a sequence in send_files, so this order follows the order the
            // files were sent.
            db_conn.do_exec_query_par("SELECT rc_tag_file_id FROM s_blobs_files_tags WHERE is_ready AND rc_file_group_id=:param01  ORDER BY rc_tag_file_id", new string[] { use_f_group }, out rdr);
            List<int> grp_ready_ids = new List<int>();
            while (rdr.Read())
            {
                grp_ready_ids.Add((int)rdr["rc_tag_file_id"]);
            }
            rdr.Close();
            for (int i = 0; i < grp_ready_ids.Count(); i++)
            {
                // On failure the method returns before the DELETE below, so the group stays queued
                // for another attempt; the path is added before the check, so the last list entry
                // belongs to the failed file.
                string long_file_name = write_file_to_dir(dir, grp_ready_ids[i], out err_txt);
                long_file_names.Add(long_file_name);
                if (err_txt != "")
                    return;
            }
            // На этом данная группа файлов выгружена в рабочую директорию, теперь - сотрем файлы из БД - что бы не повторить их снова при новой загрузке.
            db_conn.do_command_query_par("DELETE FROM s_blobs_files_tags WHERE rc_file_group_id=:param01 ",new string[] { use_f_group }, true);
        }
        


        // отправка (загрузка файла в БД)
        public long send_files (EDbFileAbonents receiver, List<string> long_file_names, out string rc_f_group_id, string ex_data, string user_name)
        {
            long rc = 0;
            // перед началом проверним - нет ли файлов с такими именами, не можем позволить т.к. будут проблемы при получении на другом конце...
            rc_f_group_id = Guid.NewGuid().ToString();
            // One timestamp for the whole group, so all its tags fall under the 30-minute purge
            // together.
            DateTime send_time = db_conn.get_current_utc_serv_time();
            // начала обработаем уникальность имен файлов -> проверим - нет ли уже таких в очереди-
            for (int i = 0; i < long_file_names.Count(); i++)
            {
                string file_name = Path.GetFileName(long_file_names[i]);
                // Compares bare names against earlier entries: "a\x.txt" and "b\x.txt" collide
                // because the receiver writes both into one directory.
                if (long_file_names.Take(i).Any(n => Path.GetFileName(n) == file_name))
                    throw new Exception("В списке на отправку несколько файлов с именем " + file_name + "!");
                NpgsqlDataReader rdr = null;
                // Checks every queued tag, for any receiver and any group; all checks finish
                // before anything is inserted, so a name clash leaves the database untouched.
                db_conn.do_exec_query_par("SELECT rc_tag_file_id FROM s_blobs_files_tags WHERE f_name = :param01", new string [] { file_name }, out rdr);
                Boolean found_same_name = false;
                if (rdr.Read())
                {
                    found_same_name = true;
                }
                rdr.Close();
                if (found_same_name)
                    throw new Exception("В очереди на отправку уже есть файл с именем " + file_name + "!" );
            }
            // выполняем загрузку файлов в БД
            for (int i = 0; i < long_file_names.Count(); i++)
            {
                // A new sequence value per file; get_new_f_group reads files back in this order.
                long rc_tag_file_id = db_conn.get_seq_and_incr("s_blobs_files_rc_tag_seq", true);
                long f_size = ( new FileInfo( long_file_names[i] ) ).Length;
                // An empty file is rejected here, but tags and blocks of earlier files stay with
                // is_ready false until the 30-minute purge removes the tags.
                if (f_size == 0)
                    throw new Exception("Не можем определить размер файла " + long_file_names[i]);
                string file_name = Path.GetFileName(long_file_names[i]);
                // ex_data is stored only when non-empty; receivers select by it through
                // ex_data_filter.
                if (ex_data != "")
                {
                    db_conn.do_command_query_par("INSERT INTO s_blobs_files_tags(" +
                                        "rc_tag_file_id, rc_file_group_id, f_size, f_name, rc_receiver_id, dt_create,rc_file_group_ex_data)" +
                                        "VALUES(" + rc_tag_file_id.ToString() + ", :param01, " + f_size.ToString() + ", :param02," + ((int)receiver).ToString() + ","  + sql_utils.DateTime_ToSqlDateTimeStr(send_time,true) + ", :param03)",
                                        new string[] { rc_f_group_id, file_name, ex_data }, true);
                } else
                {
                    db_conn.do_command_query_par("INSERT INTO s_blobs_files_tags(" +
                                        "rc_tag_file_id, rc_file_group_id, f_size, f_name, rc_receiver_id, dt_create)" +
                                        "VALUES(" + rc_tag_file_id.ToString() + ", :param01, " + f_size.ToString() + ", :param02," + ((int)receiver).ToString() + "," + sql_utils.DateTime_ToSqlDateTimeStr(send_time, true)+ " )",
                                        new string[] { rc_f_group_id, file_name}, true);
                }
                Stream file_stream = File.OpenRead(long_file_names[i]);
                // One buffer is reused for every block; only the first readed bytes of it are
                // stored each time.
                byte[] b_block =new byte[DB_FILES_BLOCK_SIZE];
                int readed = 0;
                int ord_counter = 0;
                while ((readed = file_stream.Read(b_block, 0, DB_FILES_BLOCK_SIZE)) > 0)
                {
                    // readed becomes the block's real_size and ord_counter its position, e.g. 0,
                    // 1, 2 for a three-block file.
                    uint cur_oid = reserve_free_blob(rc_tag_file_id,ord_counter, readed);
                    db_conn.load_bytes_to_oid_existing(b_block, readed, cur_oid);
                    ord_counter++;
                }
                file_stream.Close();
            }
            // Marking the group ready last keeps get_new_f_group, which selects only ready rows,
            // from picking a group whose blocks are still being written.
            db_conn.do_command_query_par("UPDATE s_blobs_files_tags SET is_ready = true WHERE rc_file_group_id= :param01 " , new string[] { rc_f_group_id }, true);
            return rc;
        }

        /// <summary>
        /// Rebuilds one stored file inside dir and returns its full path; exceptions are caught,
        /// logged and returned as err_txt, and the path is "" if the failure came before it was
        /// built.
        /// </summary>
        protected string write_file_to_dir(string dir, long rc_tag_file_id, out string err_txt)
        {
            err_txt = "";
            string file_name = "";
            string long_file_name = "";
            try
            {
                NpgsqlDataReader rdr = null;
                int f_size = 0;
                db_conn.do_exec_query("SELECT f_name,f_size FROM s_blobs_files_tags WHERE rc_tag_file_id = " + rc_tag_file_id.ToString(), out rdr);
                if (rdr.Read())
                {
                    file_name = rdr["f_name"] as string;
                    f_size = (int)rdr["f_size"];
                }
                rdr.Close();
                // если такого он не нашел - это ошибка (не должно такого быть)
                if (file_name == "")
                    throw new Exception("Описатель файла с ид=" + rc_tag_file_id.ToString() + " - не найден в БД!");
                // Rejects names with directory parts and the "." and ".." names, so the file can
                // land only directly inside dir.
                if (Path.GetFileName(file_name) != file_name || file_name == "." || file_name == "..")
                    throw new Exception("Недопустимое имя файла в описателе с ид=" + rc_tag_file_id.ToString() + ": " + file_name);
                long_file_name = Path.Combine(dir, file_name);
                // File.OpenWrite does not truncate, so an older longer copy would otherwise keep
                // its trailing bytes.
                File.Delete(long_file_name);
                List<uint> cur_oids = new List<UInt32>();
                List<int> cur_real_sizes = new List<int>();
                // Blocks are read in ord_num order, the order send_files wrote them.
                db_conn.do_exec_query("SELECT  blob_id, real_size FROM s_blobs_files WHERE rc_tag_file_id=" + rc_tag_file_id.ToString() + " ORDER BY ord_num", out rdr);
                int real_size_control = 0;
                while (rdr.Read())
                {
                    cur_oids.Add( (UInt32) rdr["blob_id"]);
                    cur_real_sizes.Add( (int) rdr["real_size"]);
                    real_size_control += cur_real_sizes.Last();
                }
                rdr.Close();
                // The block sizes must add up to the tag size, e.g. 524288 + 524288 + 151424 =
                // 1,200,000.
                if (real_size_control != f_size)
                    throw new Exception("Реальный размер блоков отличается от размера в описателе!");
                //загружаем в файл ...
                FileStream f_strm = File.OpenWrite(long_file_name);
                for (int i = 0; i < cur_oids.Count; i++)
                {
                    // Each block contributes only its real_size bytes, in order, to the output
                    // file.
                    db_conn.write_oid_to_f_stream(f_strm, cur_oids[i], cur_real_sizes[i] );
                }
                f_strm.Flush();
                f_strm.Close();
            } catch (Exception ex)
            {
                err_txt = ex.Message;
                REvent event_log2 = new REvent(ex);
                event_log2.log();
            }
            return long_file_name;
        }
    }

}
