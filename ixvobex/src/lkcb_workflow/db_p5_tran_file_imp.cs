/*
 * Represents one transport file (the archive exchanged with the Bank of Russia personal account)
 * and stores it in s_p5_tr_files. rc_tran_register_out finds the matching signature file through
 * s_kyc_files, then queues a send request in tr_requests that names both files. It links that
 * request back to the transport row. EDocRFoivWorkFlowType turns workflow codes into display names
 * and back.
 */
using System;
using Npgsql;
using ixvobex;

namespace lkcb_workflow
{
    /// <summary>
    /// Its id must match tr_file_id in s_p5_tr_files and s_kyc_files. DocKycReq.register_db reads
    /// its name, GUID, send time and registration number.
    /// </summary>
    class DocP5TranReq
    {
        protected long tran_id = 0;                    //должны совпадать с записью в s_p5_tr_files (unique index)
        /// <summary>
        /// Only the IN and OUT values produce text in get_info_multyline.
        /// </summary>
        protected uint tran_type = EDocP5TranType.P5_TRAN_KYC_OUT; //транзакция - тип отправленная из СВК в ЛК банка
        protected DateTime dt_create = DateTime.MinValue;
        protected DateTime dt_send = DateTime.MinValue;
        protected string short_f_name = "";
        protected string full_cache_f_path = "";
        protected string rc_guid = "";
        protected string tr_regnum = "";
        protected long f_size = 0;         // размер в байтах
        protected string _copyed_dest_f_path = "";
        /// <summary>
        /// Used when every transport field is known, such as send time, GUID and registration
        /// number.
        /// </summary>
        public DocP5TranReq(long _tr_file_id, DateTime _dt_create,
			DateTime _dt_send,string _full_f_path_cache,string guid, uint _tran_type, string _tr_reg_num)
        {
            tran_id = _tr_file_id;
            full_cache_f_path = _full_f_path_cache;
            short_f_name = System.IO.Path.GetFileName(full_cache_f_path);
            dt_create = _dt_create;
            dt_send = _dt_send;
            tran_type = _tran_type;
            rc_guid = guid;
            f_size = file_utils.get_file_size(full_cache_f_path, true);
            tr_regnum = _tr_reg_num;
        }               
        // для исходящих сообщений - задаем имя при создании
        public DocP5TranReq(long _tr_file_id, DateTime _dt_create,
            string _full_f_path_cache,uint _tran_type)
        {
            tran_id = _tr_file_id;
            full_cache_f_path = _full_f_path_cache;
            short_f_name = System.IO.Path.GetFileName(full_cache_f_path);
            dt_create = _dt_create; 
            tran_type = _tran_type;
            f_size = file_utils.get_file_size(full_cache_f_path, true);
        }
        /// <summary>
        /// Field-by-field copy that also carries the copied destination path.
        /// </summary>
        public DocP5TranReq(DocP5TranReq other)
        {
            tran_type = other.tran_type;
            dt_create = other.dt_create;
            dt_send = other.dt_send;
            short_f_name = other.short_f_name;
            full_cache_f_path = other.full_cache_f_path;
            tran_id = other.tran_id;
            rc_guid = other.rc_guid;
            _copyed_dest_f_path = other._copyed_dest_f_path;
            f_size = other.f_size;
            tr_regnum = other.tr_regnum;
        }
        /// <summary>
        /// Each line starts with three spaces and ends in "\r\n". Fields still at their defaults
        /// are skipped, and any other transport type returns an empty string.
        /// </summary>
        public string  get_info_multyline()
        {
            string ret = "";
            if (tran_type == EDocP5TranType.P5_TRAN_KYC_IN)
            {
                if (dt_send != DateTime.MinValue)  ret = ret + "   Дата создания сообщения (ЛК Банка России): " + dt_send.ToString() + "\r\n";
                if (dt_create != DateTime.MinValue)  ret = ret + "   Дата обработки сообщения в RCollector: " + dt_create.ToString()+ "\r\n";
                if (rc_guid != "") ret = ret + "   ID сообщения: " + rc_guid + "\r\n";
                if (tr_regnum != "") ret = ret + "   Рег. номер: " + tr_regnum + "\r\n";
            }
            if (tran_type == EDocP5TranType.P5_TRAN_KYC_OUT)
            {
                if (dt_create != DateTime.MinValue) ret = ret + "   Дата формирования сообщения в RCollector: " + dt_create.ToString() + "\r\n";
                if (dt_send != DateTime.MinValue) ret = ret + "   Дата отправки сообщения в ЛК Банка России: " + dt_send.ToString() + "\r\n";
                if (rc_guid != "") ret = ret + "   ID сообщения: " + rc_guid + "\r\n";
            }
            return ret;
        }
        /// <summary>
        /// The order matters: find the signature path, check that both files exist on disk,
        /// serialise the send request, take a new id from tr_requests_id_seq, insert the request,
        /// then store its id in s_p5_tr_files. A failed insert is logged and returns false. The
        /// sequence value is used up, and the transport row is not linked.
        /// </summary>
        public bool rc_tran_register_out(PsDb db_conn, string node_id, out string err_msg)
        {
            err_msg = "";
            string path_to_sig = "";
            NpgsqlDataReader reader = null;
            db_conn.do_exec_query("SELECT f_path_cache FROM s_kyc_files WHERE tr_file_id= " + tran_id.ToString() + " AND doc_internal_type=" +
                                                           (uint)EDocKycInternalType.DOC_TYPE_KYC_TRANSP_FILE_SIG, out reader, true, true);
            // Only the first signature row is read. A missing row or a NULL path leaves the path
            // empty and fails the call.
            if ( reader.Read() && reader["f_path_cache"] != DBNull.Value ) path_to_sig = reader["f_path_cache"] as string;
            reader.Close();
            if (path_to_sig=="")
            {
                err_msg = "Не можем найти в БД файл подписи для отправляемого архива";
                return false;
            }
            if (! System.IO.File.Exists(full_cache_f_path) || ! System.IO.File.Exists(path_to_sig))
            {
                err_msg = "Не можем найти файлы для отправки на сервере";
                return false;
            }

            RcTranCore.Message2Send msg2send = new RcTranCore.Message2Send();
            msg2send.Title = "Отправка на основе Ежедневное информирование Банка России о составе и объеме клиентской базы (ФПС \"Отчетность\")";
            
            // The archive comes first and its signature second.
            msg2send.FilePaths = new string[2];
            msg2send.FilePaths[0] =  full_cache_f_path;
            msg2send.FilePaths[1] = path_to_sig;
            msg2send.TaskName = "Zadacha_137";
            
            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(msg2send.GetType());
            System.IO.TextWriter textWriter = new rc_tran.StringWriterUtf8();
            serializer.Serialize(textWriter, msg2send);
            string tparams_str = textWriter.ToString();

            long new_req_id = db_conn.get_seq_and_incr("tr_requests_id_seq", true);
            try
            {
                db_conn.do_command_query_par("INSERT INTO tr_requests(\"id\",\"state\", tr_node_id, tr_type, t_params) " +
                    " VALUES(" + new_req_id.ToString() + ",1,'" + (node_id ?? "").Replace("'", "''") + "',1, :param01)", new string[] { tparams_str }, true, true);
            }
            catch (Exception e)
            {
                new REvent(e).log();
                err_msg = "Ошибка добавления в БД - " + e.Message;
                return false;
            }
            // This UPDATE runs outside the try, so its exceptions reach the caller after the
            // request row already exists.
            db_conn.do_command_query("UPDATE s_p5_tr_files SET rc_tr_out_request_id=" + new_req_id.ToString() + " WHERE tr_file_id=" + tran_id.ToString(), true, true);

            return true;
        }
        /// <summary>
        /// Inserts the transport row with the cache path as :param01 and the short name inlined
        /// with its quotes doubled. The registration number goes in a separate UPDATE only when
        /// non-empty.
        /// </summary>
        public void register_db(PsDb db_conn)
        {

            db_conn.do_command_query_par("INSERT INTO s_p5_tr_files(tr_file_id, dt_create, dt_send, tr_file_guid, f_short_name, f_path_cache, tran_type, f_size) " +
                " VALUES(" +  tran_id.ToString() + "," +
                                        sql_utils.DateTime_ToSqlDateStr_auto(dt_create, true) + "," +
                                        sql_utils.DateTime_ToSqlDateStr_auto(dt_send, true) + "," +
                                        sql_utils.StrOrNull(rc_guid) + "," +
                                        "'" + short_f_name.Replace("'", "''") + "', :param01," +
                                        tran_type.ToString() + "," + f_size.ToString() +
                                        ")",new string[] { full_cache_f_path}, true, false);
            if (tr_regnum != "")
                db_conn.do_command_query_par("UPDATE s_p5_tr_files SET tr_reg_num= :param01 WHERE tr_file_id=" + tran_id.ToString(), new string[] { tr_regnum }, true, true);
        }
        public string get_short_f_name
        {
            get { return short_f_name; }
        }
        public string get_copyed_f_path
        {
            get { return _copyed_dest_f_path; }
        }
        public string get_tr_file_guid
        {
            get { return rc_guid; }
        }
        public DateTime get_dt_send
        {
            get { return dt_send; }
        }
        public DateTime get_dt_create
        {
            get { return dt_create; }
        }
        public long get_tr_file_id
        {
            get { return tran_id; }
        }
        public string get_regnum
        {
            get { return tr_regnum; }
        }
        public string get_cache_f_path
        {
            get { return full_cache_f_path; }
        }
        /// <summary>
        /// Same contract as DocKycReq.copy_dest_path: it copies under the short name and records
        /// the destination only on success.
        /// </summary>
        public bool copy_dest_path(string dest_dir, out string err_str)
        {
            string s_path = System.IO.Path.Combine(dest_dir, short_f_name);
            if (file_utils.safe_copy_file(full_cache_f_path, s_path, out err_str))
            {
                _copyed_dest_f_path = s_path;
                return true;
            }
            return false;
        }
    };
    //используется для обзначения флоу, в котором запущен кейс внутри ЛКР
    //временно только "СВК" и "ЕПВВ"
    public class EDocRFoivWorkFlowType
    {
        /// <summary>
        /// Plain uint constants rather than an enum; stored and compared as numbers.
        /// </summary>
        public const uint P5_RFOIV_WORKFLOW_TYPE_SVK = 0;
        public const uint P5_RFOIV_WORKFLOW_TYPE_EPVV = 1;
        public const uint P5_RFOIV_WORKFLOW_TYPE_EPVV_TEST = 2;

        /// <summary>
        /// Matches display names exactly. Any unknown name, including "", falls back to SVK: "ЕПВВ
        /// тестовый" gives 2 and "abc" gives 0.
        /// </summary>
        public static uint str_to_uint(string flow_name)
        {
            if (flow_name == str_flow_name(EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_EPVV)) return EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_EPVV;
            if (flow_name == str_flow_name(EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_EPVV_TEST)) return EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_EPVV_TEST;
            if (flow_name == str_flow_name(EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_SVK)) return EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_SVK;
            return EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_SVK;
        }
        /// <summary>
        /// Returns "" for any value other than the three constants.
        /// </summary>
        public static string str_flow_name(uint flow_enum)
        {
            if (flow_enum == EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_SVK) return "СВК";
            else if (flow_enum == EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_EPVV) return "ЕПВВ";
            else if (flow_enum == EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_EPVV_TEST) return "ЕПВВ тестовый";
            return   "";
        }
        /// <summary>
        /// Lists the names in constant order 0, 1, 2, so a list index equals the workflow code.
        /// </summary>
        public static System.Collections.Generic.List<string> get_st_flow_list()
        {
            return new System.Collections.Generic.List<string>(){str_flow_name(P5_RFOIV_WORKFLOW_TYPE_SVK),
                                       str_flow_name(P5_RFOIV_WORKFLOW_TYPE_EPVV), str_flow_name(P5_RFOIV_WORKFLOW_TYPE_EPVV_TEST)};
        }
    }
}
