/*
 * Records and looks up 550-P files in the s_550_files table through a PsDb connection. Every
 * lookup goes through get_550_file_id_by_hash, which reads the earliest-created row with a given
 * 32-bit name hash and accepts it only when the stored name matches case-insensitively.
 * check_db_file_exists and get_550_file_id build on that lookup to detect a repeated file or to
 * resolve a transport archive. register_tr_file and register_doc_file write rows for transport
 * archives and for documents, taking new ids from the s_550_files_file_id_seq sequence and storing
 * them back into the requisite objects.
 */
using cb_workflow;
using epvv_workflow;
using lkcb_workflow;
using Npgsql;
using System;
using System.IO;
using System.Linq;


namespace ixvobex
{
    public class DbFactory_550 : FnsDbFactoryBase
    {
        protected PsDb db_conn = null;

        /// <summary>
        /// Volume and I/O type go to the base class; the I/O type later becomes the io_type bit
        /// column of every row written here.
        /// </summary>
        public DbFactory_550(PsDb _db_conn, EFnsVolumeType _vol_type, 
            EDocIOType _io_type)
            : base(_vol_type, _io_type)
        {
            db_conn = _db_conn;
        }

        /// <summary>
        ///  пытается получить идентификатор файла по его названию и хэшу
        /// </summary>
       internal bool check_db_file_exists(string real_file_path, out string err_txt) {
            // Strips the directory and uppercases the name before hashing, so C:\in\abc.xml is
            // looked up as ABC.XML. Returns true when a row exists, with err_txt holding a
            // repeated-processing message followed by whatever file_info the lookup filled.
            err_txt = "";
            string file_info;


            string _file_name = Path.GetFileName(real_file_path).ToUpper();
            int _file_id = get_550_file_id_by_hash(_hash32(_file_name), _file_name, out file_info);
            if (_file_id > 0)
            {
                err_txt = "Повторная обработка файла: в БД найден файл '" + _file_name +"', "+ file_info;
                return true;
            }

            return false;
        }


        internal void
        register_tr_file(Fns550TranRequisites tran_req, EDoc550Type fileType)
        {
            // Always inserts a new row. A fresh id from the sequence goes into tran_req.tr_id, the
            // hash is taken over the uppercased short name, and tr_files_count holds
            // tran_req.file_count. The short name and reserve path are bound to :param01 and
            // :param02.
            string _sql;
            // новый реквизит - уникальный идентификатор файла в ЭМ
            int _hash32 = FnsDbFactoryBase._hash32(tran_req.short_f_name.ToUpper());
            string file_info;
            int f_id = get_550_file_id_by_hash(_hash32, tran_req.short_f_name, out file_info);
            f_id = 0; // принудительно создаём новый файл
            if (f_id == 0)
            {
                tran_req.tr_id = db_conn.get_seq_and_incr("s_550_files_file_id_seq");
                _sql = "INSERT INTO s_550_files (file_id, dt_create, f_name, f_path, fname_hash32, doc_type, io_type, tr_files_count) " +
                    "VALUES (" + tran_req.tr_id + ",now(),:param01,:param02," + _hash32 + "," + (int)fileType + ","
                    + sql_utils.get_bit_str((int)this.io_type) + ", " + tran_req.file_count + ")";
            }
            else
            {
                tran_req.tr_id = f_id;
                _sql = "UPDATE s_550_files SET f_name = :param01, f_path = :param02, fname_hash32 = " + _hash32
                    + ",doc_type = " + (int)fileType + ",io_type = " + sql_utils.get_bit_str((int)this.io_type) +
                    ", tr_files_count = " + tran_req.file_count + ", ts = now() WHERE file_id = " + f_id;
            }

            db_conn.do_command_query_par(_sql, new string[] { tran_req.short_f_name, sql_utils.StrOrNull(tran_req.full_reserv_path) });
        }


        internal void
        register_doc_file(Fns550DocRequistes doc_req)
        {
            // Inserts a row when no row with the same name hash and name exists, otherwise
            // overwrites the found row in place; either way the id reaches doc_req through
            // set_db_id. The lookup hashes short_file_name as given, while the stored fname_hash32
            // comes from doc_req.fname_hash. uv_positive is true only when doc_status is 1.
            string _sql, file_info;

            int f_id = get_550_file_id_by_hash(_hash32(doc_req.short_file_name), doc_req.short_file_name, out file_info);
            if (f_id == 0)
            {
                doc_req.set_db_id(db_conn.get_seq_and_incr("s_550_files_file_id_seq"));
                _sql = "INSERT INTO s_550_files (file_id, dt_create, f_name, f_path, f_path_reserv, fname_hash32, doc_type, doc_date, io_type,tr_file_id, parent_id, parent_name, tr_files_count, uv_positive, uv_reason ) VALUES ("
                    + doc_req.get_db_id() + ", now(), " + sql_utils.StrOrNull(doc_req.short_file_name) + ", :param01 , :param02 , "
                    + doc_req.fname_hash + ", " + (int)doc_req.doc_type + ", " + sql_utils.DateTime_ToSqlDateTimeStr(doc_req.doc_date_time, true) + ", "
                    + sql_utils.get_bit_str((int)this.io_type) + ", " + sql_utils.LongOrNull(doc_req.parent_doc_id) + ", " + sql_utils.LongOrNull(doc_req.root_doc_id) + ", " + sql_utils.StrOrNull(doc_req.root_doc_name) + ", 0, "
                    + sql_utils.Bool_ToSql(doc_req.doc_status == 1) + ", " + sql_utils.StrOrNull(doc_req.str_proc_res) + ")";
            }
            else
            {
                doc_req.set_db_id(f_id);
                _sql = "UPDATE s_550_files SET f_name = " + sql_utils.StrOrNull(doc_req.short_file_name)
                    + ", f_path = :param01, f_path_reserv = :param02, fname_hash32 = " + doc_req.fname_hash
                    + ", doc_type = " + (int)doc_req.doc_type + ", doc_date = " + sql_utils.DateTime_ToSqlDateTimeStr(doc_req.doc_date_time, true)
                    + ", io_type =" + sql_utils.get_bit_str((int)this.io_type) + ", tr_file_id = " + sql_utils.LongOrNull(doc_req.parent_doc_id)
                    + ", parent_id = " + sql_utils.LongOrNull(doc_req.root_doc_id) + ", parent_name = " + sql_utils.StrOrNull(doc_req.root_doc_name) 
                    + ", tr_files_count = 0, uv_positive = " + sql_utils.Bool_ToSql(doc_req.doc_status == 1) 
                    + ", uv_reason = " + sql_utils.StrOrNull(doc_req.str_proc_res) + ", ts = now() WHERE file_id = " + f_id;
            }

            // In both statements :param01 is the directory part of full_file_name and :param02 is
            // the reserve path.
            db_conn.do_command_query_par(_sql, new string[] {
                Path.GetDirectoryName(doc_req.full_file_name), sql_utils.StrOrNull(doc_req._full_reserv_path) });
        }

        internal int
        get_550_file_id(string file_name, out string error_str)
        {
            // Hashes the name as given first and then its uppercase form, so rows hashed either
            // way are found; the stored name is compared case-insensitively in both tries. Returns
            // 0 and a not-found message in error_str when neither try matches.
            error_str = "";
            string _file_name = file_name;
            string file_info;
            // новый реквизит - уникальный идентификатор файла в ЭМ
            int f_id = get_550_file_id_by_hash(_hash32(file_name), _file_name, out file_info);
            if (f_id == 0) {
                f_id = get_550_file_id_by_hash(_hash32(_file_name.ToUpper()), _file_name, out file_info);
                if (f_id == 0)
                    error_str = "Не найден транспортный архив '" + file_name + "'";
            }
            return f_id;
        }


        private int
        get_550_file_id_by_hash(int doc_hash, string file_name, out string file_info)
        {
            // Only the earliest-created row with this hash is read, so a hash shared by
            // differently named rows resolves only through that first row. A null or empty
            // file_name accepts the row on its hash alone. file_info is filled only when ts is
            // set: io_type true gives the received word, false gives the sent word, followed by ts
            // as dd.MM.yyyy HH:mm.
            int _ret_id = 0;
            file_info = "";
            NpgsqlDataReader in_em_data = null;

            db_conn.do_exec_query("SELECT file_id, f_name, ts, io_type from s_550_files WHERE fname_hash32 = " + doc_hash + " ORDER BY dt_create LIMIT 1", out in_em_data);

            if (in_em_data.Read()){
                if (string.IsNullOrEmpty(file_name) || file_name.ToUpper().Equals((in_em_data["f_name"] as string).ToUpper())) {
                     _ret_id = (int)in_em_data["file_id"];
                    string status = (bool)in_em_data["io_type"] ? "принят" : "отправлен";
                    if (in_em_data["ts"] != System.DBNull.Value) {                        
                        DateTime date = (DateTime)in_em_data["ts"];
                        file_info = string.Format("{0} {1}", status, date.ToString("dd.MM.yyyy HH:mm"));                       
                    }
                    
                }
                
            }
            // The reader is closed before returning, because the connection cannot run its next
            // command while a reader is open.
            in_em_data.Close();
            return _ret_id;

        }
    }
}
