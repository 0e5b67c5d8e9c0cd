/*
 * Wraps one KYC file held in the local cache and records it in s_kyc_files. It also keeps that
 * table in step with the outgoing transport message the file belongs to. DocKycReq takes the file
 * size from disk and, for incoming and outgoing KYC documents, reads the report date and GUID from
 * the XML. Any read failure is kept as error flags and text, and register_db writes them with the
 * row. RCP5OutKycTranMessage works on every s_kyc_files row that shares its transport file id: it
 * copies receipt files into a configured backup folder, copies send status over from
 * s_p5_tr_files, and builds info strings from the transport archive row.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Npgsql;
using ixvobex;

namespace lkcb_workflow
{
    /// <summary>
    /// One KYC file in the cache. Call order matters: build it, optionally call set_visible or
    /// compose_err_message, then call register_db, which writes the fields as they stand at that
    /// moment.
    /// </summary>
    class DocKycReq
    {
        /// <summary>
        /// Id of the transport file this document belongs to. register_db uses it to recount the
        /// visible files of that transport file.
        /// </summary>
        long tr_file_id = 0;
        long file_id = 0;
        /// <summary>
        /// Chooses which XML layout read_kyc_doc_props parses and which label get_short_info
        /// prints.
        /// </summary>
        EDocKycInternalType doc_internal_type;
        protected DateTime dt_create = DateTime.MinValue;        //это дата и время создания сообщения в СПОД
        protected DateTime doc_date = DateTime.MinValue;        //календарная отчетная дата 
        EDocIOType io_type = EDocIOType.DOC_IN;      //типа  входящий/исходящий
        /// <summary>
        /// Bit flags; 0 means no error. The second constructor may set it, compose_err_message ORs
        /// more bits in, and register_db stores it as in_proc_status.
        /// </summary>
        protected uint in_proc_error = 0;
        protected string in_proc_error_msg = "";      //текст ошибки 
        protected string full_cache_f_path = ""; // имя файла в локальном кэше
        protected string doc_guid = ""; // GUID 
        protected long f_size = 0;         // размер в байтах
        /// <summary>
        /// Rows start hidden. Only rows with is_hidden false count toward tr_file_count, so
        /// set_visible must run before register_db to have an effect.
        /// </summary>
        protected bool is_hidden = true;    //признак скрытия
        protected string short_f_name = ""; //  только имя файла
        /// <summary>
        /// Stays empty until copy_dest_path succeeds.
        /// </summary>
        protected string _copyed_dest_f_path = "";
        /// <summary>
        /// Takes the report date and GUID from the caller and reads no XML. Only the file size is
        /// taken from disk.
        /// </summary>
        public DocKycReq(long _tr_file_id, long _file_id, DateTime _dt_create, DateTime _doc_date, string _doc_guid, EDocKycInternalType _int_type, EDocIOType _io_type, string _full_cache_path)
        {
            file_id = _file_id;            tr_file_id = _tr_file_id;            dt_create = _dt_create;            
            doc_date = _doc_date;
            doc_internal_type = _int_type;
            io_type = _io_type;
            full_cache_f_path = _full_cache_path;
            short_f_name = System.IO.Path.GetFileName(full_cache_f_path);
            f_size = file_utils.get_file_size(full_cache_f_path, true );
            doc_guid = _doc_guid;
        }
        /// <summary>
        /// Sets io_type only for the two document types; every other type keeps the default DOC_IN.
        /// For transport archive or signature types, doc_date stays MinValue and doc_guid stays
        /// empty, because nothing is parsed.
        /// </summary>
        public DocKycReq(long _tr_file_id, long _file_id, DateTime _dt_create, EDocKycInternalType _int_type, string _full_cache_path)
        {
            file_id = _file_id;
            tr_file_id = _tr_file_id;
            dt_create = _dt_create;
            full_cache_f_path = _full_cache_path;
            short_f_name = System.IO.Path.GetFileName(full_cache_f_path);
            doc_internal_type = _int_type;
            f_size = file_utils.get_file_size(full_cache_f_path, true);
            if (_int_type == EDocKycInternalType.DOC_TYPE_KYC_IN_DOC) io_type = EDocIOType.DOC_IN;
            if (_int_type == EDocKycInternalType.DOC_TYPE_KYC_OUT_DOC) io_type = EDocIOType.DOC_OUT;
            if (_int_type == EDocKycInternalType.DOC_TYPE_KYC_IN_DOC || 
                _int_type == EDocKycInternalType.DOC_TYPE_KYC_OUT_DOC) read_kyc_doc_props();
        }
        /// <summary>
        /// A parse failure does not throw. It sets the KYC_IN_PROC_ERROR_ES_FORMAT flag and the
        /// message, and logs them, so the object can still be registered with that error status.
        /// </summary>
        protected void read_kyc_doc_props()
        {
            // Incoming layout: the text of the first Risks_Report_Date element and of the first
            // UniqueIdentifier element, both trimmed.
            if (doc_internal_type == EDocKycInternalType.DOC_TYPE_KYC_IN_DOC)
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(full_cache_f_path);
                    XmlNodeList list;
                    list = doc.GetElementsByTagName("Risks_Report_Date");
                    if (list.Count > 0)
                    {
                        XmlNode child = list[0];
                        doc_date = xml_utils.read_date_time_type3(child.InnerText.Trim());
                    }
                    list = doc.GetElementsByTagName("UniqueIdentifier");

                    if (list.Count > 0 )
                    {
                        XmlNode child2 = list[0];
                        doc_guid = child2.InnerText.Trim();
                    }
                    // These checks throw SystemException so that a missing value falls into the
                    // same catch as a load or XML parse error. XmlException and IOException also
                    // derive from SystemException.
                    if (doc_guid == "") throw new SystemException("не найден эл-т UniqueIdentifier либо он пуст");
                    if (doc_date == DateTime.MinValue) throw new SystemException("не найден эл-т Risks_Report_Date либо он пуст");
                }
                catch (SystemException e)
                {
                    // Plain assignment, not OR. This runs only from the constructor, so no earlier
                    // flags exist to lose.
                    in_proc_error = CEKycInMsgProcStatus.KYC_IN_PROC_ERROR_ES_FORMAT;
                    in_proc_error_msg = "Ошибка чтения файла " + short_f_name + ": " + e.Message;
                    new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, "Ошибка чтения файла " + short_f_name, in_proc_error_msg).log();
                }

            }
            // Outgoing layout: Report_Date is an attribute of the first Form_Data element, and
            // UniqueIdentifierReport is an attribute of the first Form element.
            // GetElementsByTagName matches qualified names, so the efo: prefixed name is tried
            // first and the bare name is the fallback.
            if (doc_internal_type == EDocKycInternalType.DOC_TYPE_KYC_OUT_DOC)
            {
                try
                {
                    XmlDocument doc2 = new XmlDocument();
                    doc2.Load(full_cache_f_path);

                    XmlNodeList list2;
                    list2 = doc2.GetElementsByTagName("efo:Form_Data");
                    if (list2.Count == 0) list2 = doc2.GetElementsByTagName("Form_Data");
                    if (list2.Count > 0)
                    {
                        XmlNode child = list2[0];
                        if (child.Attributes["Report_Date"] != null) doc_date = xml_utils.read_date_time_type3(child.Attributes["Report_Date"].Value.Trim());
                    }

                    list2 = doc2.GetElementsByTagName("efo:Form");
                    if (list2.Count == 0) list2 = doc2.GetElementsByTagName("Form");
                    if (list2.Count > 0)
                    {
                        XmlNode child2 = list2[0];
                        if (child2.Attributes["UniqueIdentifierReport"] != null) doc_guid = child2.Attributes["UniqueIdentifierReport"].Value.Trim();
                    }
                    if (doc_guid == "") throw new SystemException("не найден эл-т UniqueIdentifierReport");
                    if (doc_date == DateTime.MinValue) throw new SystemException("не найден ат Report_Date");
                }
                catch (SystemException e)
                {
                    in_proc_error = CEKycInMsgProcStatus.KYC_IN_PROC_ERROR_ES_FORMAT;
                    in_proc_error_msg = "Ошибка чтения файла " + short_f_name + ": " + e.Message;
                    new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, "Ошибка чтения файла " + short_f_name, in_proc_error_msg).log();
                }

            }
        }
        /// <summary>
        /// Adds an error. It does nothing unless the flag is nonzero and the message is non-empty.
        /// The flag is always ORed in, but the text is appended after ";" and a newline only if it
        /// is not already a substring of the current text. Example: with text "A", adding (4,"B")
        /// gives "A;\r\nB" on Windows; adding (8,"A") then only ORs in 8.
        /// </summary>
        public void compose_err_message(uint new_flag, string new_msg)
        {
            if (new_flag > 0 && new_msg != "")
            {
                in_proc_error = in_proc_error |  new_flag;
                if (in_proc_error_msg != "")
                {
                    if (in_proc_error_msg.IndexOf(new_msg) == -1)      //будем избавлятся от повторых текстов ошибок
                        in_proc_error_msg =  in_proc_error_msg + ";" + Environment.NewLine + new_msg;
                }
                else in_proc_error_msg = new_msg;
            }
        }
        /// <summary>
        /// Inserts the row first, so the UPDATEs that follow find it by file_id. The cache path
        /// goes as :param01, and the short name is inlined with its quotes doubled. tr_doc_date
        /// comes from the caller, not from this object.
        /// </summary>
        public void register_db(PsDb db_conn, DocP5TranReq tran_req, DateTime tr_doc_date)
        {

            db_conn.do_command_query_par("INSERT INTO s_kyc_files(file_id, dt_create, doc_date,tr_doc_date, doc_guid, f_short_name, f_size, doc_internal_type, io_type, tr_file_id, f_path_cache, is_hidden, in_proc_status)  " +
                " VALUES(" +  file_id.ToString() + "," +
                                        sql_utils.DateTime_ToSqlDateStr_auto(dt_create, true) + "," +
                                        sql_utils.DateTime_ToSqlDateStr_auto(doc_date, true) + "," +
                                        sql_utils.DateTime_ToSqlDateStr_auto(tr_doc_date,true) + "," + 
                                        sql_utils.StrOrNull(doc_guid) + "," +
                                        "'" + short_f_name.Replace("'", "''") + "'," +
                                        f_size.ToString() + "," + ((uint)(doc_internal_type)).ToString() + "," +  ((uint)(io_type)).ToString() +
                                        "," + tr_file_id.ToString() + ", :param01," +
                                        is_hidden.ToString() + ", " + in_proc_error.ToString() +
                                        ")" , new string[] { full_cache_f_path } , true, false );
            // The error text goes in a separate parameterised UPDATE and only when there is some
            // text; otherwise the column is left untouched.
            if (in_proc_error_msg != "")
                db_conn.do_command_query_par("UPDATE s_kyc_files SET  in_proc_status_txt=:param01 WHERE file_id=" + file_id.ToString(), new string[] { in_proc_error_msg }, true, false);
            // Transport fields are copied only when a request object is passed. The GUID, send
            // time and registration number are each written only when set.
            if (tran_req != null)
            {
                db_conn.do_command_query_par("UPDATE s_kyc_files SET tr_file_name= :param01 WHERE file_id=" + file_id.ToString(), new string[] { tran_req.get_short_f_name }, true, false);
                if (tran_req.get_tr_file_guid != "")
                    db_conn.do_command_query_par("UPDATE s_kyc_files SET tr_file_guid= :param01 WHERE file_id=" + file_id.ToString(), new string[] { tran_req.get_tr_file_guid }, true, false);
                if (tran_req.get_dt_send != DateTime.MinValue)
                    db_conn.do_command_query("UPDATE s_kyc_files SET tr_dt_send = " + sql_utils.DateTime_ToSqlDateTimeStr(tran_req.get_dt_send, true) + " WHERE file_id=" + file_id.ToString(), true, false);
                if (tran_req.get_regnum != "")
                    db_conn.do_command_query_par(" UPDATE s_kyc_files SET tr_reg_num=:param01 WHERE file_id=" + file_id.ToString(), new string[] { tran_req.get_regnum }, true, true);
            }
            // Recounts the visible rows after the insert, so a new visible row is included. The
            // count is then written into every row of the transport file, hidden ones included.
            long b = db_conn.do_scalar_query("SELECT COUNT(*) FROM s_kyc_files WHERE NOT is_hidden AND tr_file_id= " + tr_file_id.ToString(), true, false);
            db_conn.do_scalar_query("UPDATE s_kyc_files SET tr_file_count =" + b.ToString() + " WHERE tr_file_id=" + tr_file_id.ToString(), true, false);
        }
        /// <summary>
        /// Builds a one-line label. Example for an incoming document with full_doc_info true:
        /// "&lt;name&gt;, ПЗСК входящий за &lt;date&gt; (&lt;guid&gt;)". With it false, only the
        /// type label and the date appear. The date part is left out while doc_date is MinValue.
        /// </summary>
        public string get_short_info(bool full_doc_info = false)
        {
            string ret = "";
            if (full_doc_info) ret = ret + short_f_name + ", ";
            if (doc_internal_type == EDocKycInternalType.DOC_TYPE_KYC_IN_DOC) ret = ret + "ПЗСК входящий";
            else if (doc_internal_type == EDocKycInternalType.DOC_TYPE_KYC_OUT_DOC) ret = ret + "ПЗСК исходящий";
            else if (doc_internal_type == EDocKycInternalType.DOC_TYPE_KYC_TRANSP_FILE_FROM_KO) ret = ret + "ПЗСК исходящий zip-архив";
            else if (doc_internal_type == EDocKycInternalType.DOC_TYPE_KYC_TRANSP_FILE_TO_KO) ret = ret + "ПЗСК входящий zip-архив";
            else if (doc_internal_type == EDocKycInternalType.DOC_TYPE_KYC_TRANSP_FILE_SIG) ret = ret + "Файл подписи ПЗСК";
            else ret = ret + "файл ПЗСК";
            if (doc_date != DateTime.MinValue) ret = ret + " за " + doc_date.ToShortDateString();
            if (full_doc_info && doc_guid != "") ret = ret + " (" + doc_guid + ")";
            return ret;
        }
        public bool get_is_visible()
        {
            return !is_hidden;
        }
        /// <summary>
        /// Only affects storage if called before register_db.
        /// </summary>
        public void set_visible()
        {
            is_hidden = false;
        }
        /// <summary>
        /// Copies under the same short file name into dest_dir. The destination path is remembered
        /// only on success; on failure err_str carries safe_copy_file's message.
        /// </summary>
        public bool copy_dest_path(string dest_dir, out string err_str)
        {
            string s_path = System.IO.Path.Combine(dest_dir,    short_f_name);
            if (file_utils.safe_copy_file(full_cache_f_path, s_path, out err_str))
            {
                _copyed_dest_f_path = s_path;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Uses the cache file name with its last extension swapped: "a.xml" gives "a.zip".
        /// </summary>
        public string get_preffered_out_zip_container_name()
        {
            return   System.IO.Path.GetFileNameWithoutExtension(full_cache_f_path) + ".zip";
        }
        public EDocKycInternalType get_type
        {
            get { return doc_internal_type; }
        }
        public string get_cache_f_path
        {
            get { return full_cache_f_path; }
        }
        public string get_short_f_name
        {
            get { return short_f_name; }
        }
        public string get_copyed_f_path
        {
            get { return _copyed_dest_f_path; }
        }
        public string get_proc_error_msg
        {
            get { return in_proc_error_msg; }
        }
        public uint get_proc_error_flasgs
        {
            get { return in_proc_error; }
        }
        public DateTime get_otch_date
        {
            get { return doc_date; }
        }
        public long get_id
        {
            get { return file_id; }
        }

    }
    //used in kyc direction AB
    public class RCP5OutKycTranMessage : RCP5OutMessageInfo
    {
        /// <summary>
        /// All state comes from the base class, loaded through the given connection and transport
        /// file id.
        /// </summary>
        public RCP5OutKycTranMessage(PsDb _db_conn, long _tr_file_id) : base(_db_conn, _tr_file_id) { }
        /// <summary>
        /// Every message of this class is treated as non-test.
        /// </summary>
        override protected bool  get_is_test_flow(PsDb db_conn)
        {
            return false;
        }
        /// <summary>
        /// The destination folder is built from a path mask filled with the message and receipt
        /// values. A missing folder is created; if that fails, false is returned.
        /// </summary>
        protected bool copy_kvit_file_to_dest(string dest_dir,  string source_full_path,
                                                                 string source_short_f_name,      string kyc_arch_fname, DateTime kyc_root_date,
                                                         DateTime kyc_msg_dt,             DateTime p5_kvit_dt,    string p5_kvit_name, int p5_kvit_ord, string msg_guid)
        {
            // Fills a runtime store with the file, archive, date and receipt values so that the
            // mask in dest_dir can be expanded by fill_res_value_mini_n_x.
            RCRuntimeStore rcs = new RCRuntimeStore(source_short_f_name, "" /*path transaction*/,
                                                    ""/*retcode file name*/,kyc_root_date/* vyh on init*/, kyc_arch_fname/*kyc acrhive name*/);
            rcs.set_p5_msg_date_time(kyc_msg_dt);
            rcs.set_p5_kvit_params(p5_kvit_dt,  p5_kvit_name, p5_kvit_ord, msg_guid);
            string mask = RCStrProcessor.fill_res_value_mini_n_x(dest_dir, rcs);
            // Only the directory part of the expanded mask is used; the copied file keeps its
            // source short name.
            string dest_dir2 = file_utils.get_directory_name(mask);
            if (!System.IO.Directory.Exists(dest_dir2))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(dest_dir2);
                }
                catch (System.Exception)
                {
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка создания директории:" + dest_dir2, "").log();
                    return false;
                }
            }
            string dest_path = System.IO.Path.Combine(dest_dir2, source_short_f_name);
            return file_utils.safe_copy_file(source_full_path, dest_path, 3);
        }
        /// <summary>
        /// Copies each receipt's files into the backup folder from the KYC config. If no folder is
        /// configured, it returns true at once with was_files_uploaded false. If the send time,
        /// archive date or transport name is missing, the error is logged, but true is still
        /// returned because data_not_found is ORed into the result. A copy failure returns false.
        /// </summary>
        public override bool reflect_update_receipts_file_info(System.Collections.Generic.List<RP5ReceiptInfo> receipts, PsDb db_conn, out bool was_files_uploaded)
        {
            was_files_uploaded = false;
            bool ret = true;
            bool data_not_found = false;
            DateTime send_date_time = this.get_cr_dt();
            DateTime kyc_root_date = DateTime.MinValue;
            // The extension is stripped twice, so "msg.xml.zip" becomes "msg".
            string p5_msg_name = System.IO.Path.GetFileNameWithoutExtension(this.get_p5_tran_file_name);
            if (p5_msg_name != "") p5_msg_name = System.IO.Path.GetFileNameWithoutExtension(p5_msg_name);
            //get dest dir
            string dest_dir = "";
            {
                RCLocalDbConfig db_conf = new RCLocalDbConfig(db_conn);
                dest_dir = db_conf.get_current_kyc_config().get_dir_kvit_files_backup;
                if (dest_dir == "") return true;
            }
            NpgsqlDataReader reader = null;
            // The archive's report date comes from the visible transport archive row of this
            // message. It feeds the path mask as the root date.
            db_conn.do_exec_query("SELECT doc_date FROM s_kyc_files WHERE tr_file_id=" + this.get_tr_file_id.ToString() + " AND doc_internal_type=" +
                (uint)EDocKycInternalType.DOC_TYPE_KYC_TRANSP_FILE_FROM_KO + " AND is_hidden=false " , out reader, true, true);
            if (reader.Read() && reader["doc_date"] != DBNull.Value)
                kyc_root_date = (DateTime)reader["doc_date"];
            reader.Close();

            try
            {
                if (send_date_time == DateTime.MinValue)
                {
                    data_not_found = true;
                    throw new SystemException("В БД не найдена дата отправки для указанного сообщения!");
                }
                if (kyc_root_date == DateTime.MinValue)
                {
                    data_not_found = true;
                    throw new SystemException("В БД не найдена дата для указанного сообщения!");
                }
                if (p5_msg_name == "")
                {
                    data_not_found = true;
                    throw new SystemException("В БД не найдена информация об имени транспортного файла сообщения!");
                }
                List<string> sh_nm = new List<string>();
                List<string> path_00 = new List<string>();
                // Only receipts with both a real time and an English status are processed. Their
                // file rows are read in id order, so index i pairs each short name with its full
                // path.
                foreach (RP5ReceiptInfo rinfo in receipts)
                {
                    path_00.Clear();
                    sh_nm.Clear();
                    short kvit_ord = rinfo.get_ordering;
                    DateTime kvit_dt = rinfo.get_actual_dt();
                    string kvit_status = rinfo.get_status_eng;
                    if (kvit_dt != DateTime.MinValue && kvit_status != "")
                    {
                        db_conn.do_exec_query("SELECT name_short, name_full FROM tr_receipt_files WHERE receipt_id = " + rinfo.get_id.ToString() + " ORDER BY id", out reader, true, true);
                        while (reader.Read())
                        {
                            sh_nm.Add(reader["name_short"] as string);
                            path_00.Add(reader["name_full"] as string);
                        }
                        reader.Close();
                        int c_copyed = 0;
                        for (int i = 0; i < sh_nm.Count; i++)
                        {
                            //проверяем, что паты и имена не пустые
                            if (sh_nm[i] == "" || path_00[i] == "" ) continue;
                            if (System.IO.File.Exists(path_00[i]))
                            {
                                // A failed copy throws. This stops all remaining receipts, and the
                                // catch turns it into a false result.
                                if (!copy_kvit_file_to_dest(dest_dir, path_00[i], sh_nm[i], p5_msg_name, kyc_root_date,
                                                               send_date_time, kvit_dt, kvit_status, kvit_ord, get_p5_msg_guid))
                                    throw new RexBaseException("Не могу скопировать файл квитка (ЛКЦБ) в папку назначения, ",
                                        "Не могу скопировать файл квитка (ЛКЦБ) в папку назначения, маска пути копирования: " + dest_dir + "\r\nпуть к файлу квитка: " + path_00[i], false, true);
                                c_copyed++;
                            }
                            else
                            {
                                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "не могу найти файл статуса (выгруженный ВПБР-агентом)", "не могу найти файл статуса (выгруженный ВПБР-агентом), msg_id=" + this.get_tr_file_id.ToString()).log();
                            }
                        }
                        // Set when every listed file of one receipt was copied, and never reset
                        // afterwards. A receipt with no file rows also sets it (0 == 0).
                        if (c_copyed == sh_nm.Count) was_files_uploaded = true;
                    }
                }
            }
            catch (RexBaseException e)
            {
                e.flush();
                ret = false;
            }
            catch (Exception e)
            {
                new REvent(e).log();
                ret = false;
            }
            return (ret || data_not_found);
        }
        /// <summary>
        /// Copies seven transport columns, including the GUID, send time, last status and
        /// registration number, from s_p5_tr_files into every s_kyc_files row of this transport
        /// file, each through its own subquery. When asked, it then advances s_kyc_out_state_seq
        /// and discards the returned value.
        /// </summary>
        public override void reflect_send_status_changed(PsDb db_conn, bool update_sequence )
        {
            db_conn.do_command_query("UPDATE s_kyc_files SET tr_file_guid= (SELECT tr_file_guid FROM s_p5_tr_files WHERE tr_file_id = " + this.get_tr_file_id.ToString() + "), " +
                                     "tr_dt_send =(SELECT dt_send FROM s_p5_tr_files WHERE tr_file_id = " + this.get_tr_file_id.ToString() + ")," +
                                     "tr_last_status=(SELECT tr_last_status FROM s_p5_tr_files WHERE tr_file_id = " + this.get_tr_file_id.ToString() + ")," +
                                     "tr_last_status_txt =(SELECT tr_last_status_txt FROM s_p5_tr_files WHERE tr_file_id = " + this.get_tr_file_id.ToString() + ")," +
                                     "tr_last_status_dt=(SELECT tr_last_status_dt FROM s_p5_tr_files WHERE tr_file_id =" + this.get_tr_file_id.ToString() + ")," +
                                     "tr_reg_num = (SELECT tr_reg_num FROM s_p5_tr_files WHERE tr_file_id =" + this.get_tr_file_id.ToString() + ")," +
                                     "tr_reg_num_dt=(SELECT tr_reg_num_dt FROM s_p5_tr_files WHERE tr_file_id =" + this.get_tr_file_id.ToString() +
                                     ")  WHERE tr_file_id = " + this.get_tr_file_id.ToString(), true, true);
            if (update_sequence) db_conn.get_seq_and_incr("s_kyc_out_state_seq", true);
        }
        // определение полных (тут - SD -данных по ТРАНСПОРТНОМУ файлу)
        public override void get_full_out_es_info(PsDb db_conn, out string str_full_info, out string str_short_info)
        {
            // Both outputs keep the placeholder text unless a visible transport archive row is
            // found.
            NpgsqlDataReader reader = null;
            str_full_info = "<<данные не определены>>";
            str_short_info = "<<данные не определены>>";
            RKycListElem kyc_info = null;
            db_conn.do_exec_query("SELECT * FROM s_kyc_files WHERE tr_file_id=" + this.get_tr_file_id.ToString() + " AND doc_internal_type=" +
                    ((uint)EDocKycInternalType.DOC_TYPE_KYC_TRANSP_FILE_FROM_KO) + " AND is_hidden=false ", out reader, true, true);
            if (reader.Read())
                kyc_info = new RKycListElem(reader, true);
            reader.Close();
            if (kyc_info != null)
            {
                // cache_info must run before the two getters so that they can read the related
                // data.
                kyc_info.cache_info(db_conn);
                str_full_info = kyc_info.get_full_es_info();
                str_short_info = kyc_info.get_short_es_info();
            }
        }
    };

}
