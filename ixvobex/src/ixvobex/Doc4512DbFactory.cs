/*
 * Reads, classifies and registers the files of one document exchange in a PostgreSQL store,
 * reached through Npgsql. The files are outgoing documents with their signature files, the
 * transport archives that carry them, and the incoming receipts and notifications about them. An
 * instance wraps a PsDb connection, an I/O direction and an optional fixed reference date.
 * read_file_specs or read_incoming_qvit_specs first turn files on disk into Doc4512Requistes
 * objects. register_doc_file_db or register_inkvit_file_db then insert rows into s_4512_files,
 * match receipts to earlier documents or transport files, and OR status bits into their
 * doc_proc_status; other methods remove rows, change state or clear flags and advance the
 * f4512_*_state_seq sequences.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Npgsql;


namespace ixvobex
{
    /// <summary>
    /// Holds the connection, direction, configuration and two change flags. Methods that touch the
    /// database need a non-null db_conn, and f_config is loaded only when the constructor receives
    /// one.
    /// </summary>
    public class Doc4512DbFactory
    {
       
        /// <summary>
        /// Maps a transport-file type to its long display label by a chain of equality tests. A
        /// type with no branch gets the empty string.
        /// </summary>
        static public string ETran4512TypeToStr(ETran4512Type _tt)
        {
            if(_tt== ETran4512Type.TRAN_TYPE_4512_DCEI)
                return "Трансп.файл банка содержащий ЭКВТ";
            if (_tt== ETran4512Type.TRAN_TYPE_4512_DCKR)
                return "Трансп.файл банка содержащий ЭККР";
            if(_tt==  ETran4512Type.TRAN_TYPE_4512_PSEI)
                return "Трансп.файл банка содержащий ЭСВТ";
            if (_tt == ETran4512Type.TRAN_TYPE_4512_PSKR)
                return "Трансп.файл банка содержащий ЭСКР";
            if (_tt == ETran4512Type.TRAN_TYPE_4512_FNSPS)
                return "Трасп.файл ФНС с квитанциями";
            if (_tt == ETran4512Type.TRAN_TYPE_4512_FTSPS)
                return "Трасп.файл ФТС с квитанциями";

            // The empty string is the common fallback of all four label mappers. Callers can test
            // for "" to fall back to another label, as read_file_specs does with str_doc_req_2.
            return "";
        }
        /// <summary>
        /// Returns the short code that update_val_counter puts in its error text. The codes follow
        /// the enum member suffixes, and an unlisted type gives "".
        /// </summary>
        static public string ETran4512TypeToShortStr(ETran4512Type _tt)
        {
            if (_tt == ETran4512Type.TRAN_TYPE_4512_DCEI)
                return "DCEI";
            if (_tt == ETran4512Type.TRAN_TYPE_4512_DCKR)
                return "DCKR";
            if (_tt == ETran4512Type.TRAN_TYPE_4512_PSEI)
                return "PSEI";
            if (_tt == ETran4512Type.TRAN_TYPE_4512_PSKR)
                return "PSKR";
            if (_tt == ETran4512Type.TRAN_TYPE_4512_FNSPS)
                return "FNSPS";
            if (_tt == ETran4512Type.TRAN_TYPE_4512_FTSPS)
                return "FTSPS";
            return "";
        }
        /// <summary>
        /// Gives the long label of an internal document type. DOC_TYPE_4512_NOT_SET and any
        /// unlisted type give "".
        /// </summary>
        static public string EDoc4512InternalTypeToStrFull(EDoc4512InternalType _di)
        {
            if (_di == EDoc4512InternalType.DOC_TYPE_4512_TRANSP_FILE_FROM_KO)
                return "Транспортный файл банка";
            if (_di == EDoc4512InternalType.DOC_TYPE_4512_TRANSP_FILE_TO_KO)
                return "Транспортный файл ФОИВ";
            if (_di == EDoc4512InternalType.DOC_TYPE_4512_OUT_DOC)
                return "Файл электронного документа банка";
            if (_di == EDoc4512InternalType.DOC_TYPE_4512_UV_CB_TRAN)
                return "Уведомление о принятии(непринятии) архива банка";
            if (_di == EDoc4512InternalType.DOC_TYPE_4512_UV_FNS_TRAN)
                return "Уведомление ФНС о НЕПРИНЯТИИ архивного файла банка";
            if (_di == EDoc4512InternalType.DOC_TYPE_4512_UV_FTS_TRAN)
                return "Уведомление ФТС о НЕПРИНЯТИИ архивного файла банка";
            if (_di == EDoc4512InternalType.DOC_TYPE_4512_KVIT_FNS_FE)
                return "квитанция о принятии(не принятии) ФНС";
            if (_di == EDoc4512InternalType.DOC_TYPE_4512_KVIT_FTS_FE)
                return "квитанция о принятии(не принятии) ФТС";
            if (_di == EDoc4512InternalType.DOC_TYPE_4512_KVIT_FNS_N)
                return "квитанция о получении ФНС";
            if (_di == EDoc4512InternalType.DOC_TYPE_4512_OUT_UKEP)
                return "файл УКЭП";
            return "";
        }
        /// <summary>
        /// Returns a phrase meant to sit inside a longer message. Both transport-file directions
        /// share one phrase, and the FNS_FE and FNS_N receipts share another, so the result does
        /// not tell every type apart.
        /// </summary>
        static public string EDoc4512InternalTypeToStrVeryShortRp(EDoc4512InternalType _di)
        {
            if (_di == EDoc4512InternalType.DOC_TYPE_4512_TRANSP_FILE_FROM_KO ||
                _di == EDoc4512InternalType.DOC_TYPE_4512_TRANSP_FILE_TO_KO)
                return "транспортного архива";
            if (_di == EDoc4512InternalType.DOC_TYPE_4512_OUT_DOC)
                return "файла документа";
            if (_di == EDoc4512InternalType.DOC_TYPE_4512_UV_CB_TRAN)
                return "уведомления на стороне ЦБ";
            if (_di == EDoc4512InternalType.DOC_TYPE_4512_UV_FNS_TRAN)
                return "уведомления на стороне ФНС";
            if (_di == EDoc4512InternalType.DOC_TYPE_4512_UV_FTS_TRAN)
                return "уведомления на стороне ФТС";
            if (_di == EDoc4512InternalType.DOC_TYPE_4512_KVIT_FNS_FE)
                return "квитанции на стороне ФНС";
            if (_di == EDoc4512InternalType.DOC_TYPE_4512_KVIT_FTS_FE)
                return "квитанции на стороне ФТС";
            if (_di == EDoc4512InternalType.DOC_TYPE_4512_KVIT_FNS_N)
                return "квитанции на стороне ФНС";
            if (_di == EDoc4512InternalType.DOC_TYPE_4512_OUT_UKEP)
                return "файла УКЭП";
            
            return "";
        }
        /// <summary>
        /// Gives the abbreviated label that read_incoming_qvit_specs uses as str_doc_req_2 for
        /// receipts and that read_file_specs uses as a fallback for documents.
        /// </summary>
        static public string EDoc4512InternalTypeToStr(EDoc4512InternalType _di)
        {
            if (_di == EDoc4512InternalType.DOC_TYPE_4512_TRANSP_FILE_FROM_KO)
                return "Трансп.файл банка";
            if (_di == EDoc4512InternalType.DOC_TYPE_4512_TRANSP_FILE_TO_KO)
                return "Трансп.файл ФОИВ";
            if (_di == EDoc4512InternalType.DOC_TYPE_4512_OUT_DOC)
                return "Файл электронного документа банка";
            if (_di == EDoc4512InternalType.DOC_TYPE_4512_UV_CB_TRAN)
                return "Увед.о принятии(непринятии) архива банка";
            if (_di == EDoc4512InternalType.DOC_TYPE_4512_UV_FNS_TRAN)
                return "Увед.о НЕпринятии арх.от ФНС";
            if (_di == EDoc4512InternalType.DOC_TYPE_4512_UV_FTS_TRAN)
                return "Увед.о НЕпринятии арх.от ФТС";
            if (_di == EDoc4512InternalType.DOC_TYPE_4512_KVIT_FNS_FE)
                return "квитанция о принят.ФНС";
            if (_di == EDoc4512InternalType.DOC_TYPE_4512_KVIT_FTS_FE)
                return "квитанция о принят.ФТС";
            if (_di == EDoc4512InternalType.DOC_TYPE_4512_KVIT_FNS_N)
                return "квитанция о получен.ФНС";
            if (_di == EDoc4512InternalType.DOC_TYPE_4512_OUT_UKEP)
                return "файл УКЭП";
            return "";
        }
         /// <summary>
         /// 5242880 bytes is 5 * 1024 * 1024. read_file_specs flags any file of a group whose size
         /// is strictly greater than this.
         /// </summary>
         public const long DOC_MAX_FSIZE = 5242880;
        /// <summary>
        /// The same limit in kilobytes: 5 * 1024 = 5120.
        /// </summary>
        public const long DOC_MAX_FSIZE_KB= 5 * 1024;
        /// <summary>
        /// Turns a doc_proc_status bit mask into a comma-separated summary. In full mode each set
        /// bit adds its own label in a fixed order. In short mode each authority gets at most one
        /// label, and a BAD bit at document or archive level wins over an OK bit. For example, a
        /// mask with FNS_DOC_STATUS_RECV and FTS_DOC_STATUS_OK gives "ФТС:принято,ФНС:получено" in
        /// full mode and "ФТС-ОK,ФНС-ОK" in short mode. A zero mask gives "" in both modes.
        /// </summary>
        public static string get_proc_status_st(uint proc_stat, bool is_full_info=false)
        {
            string res_st = "";
            

            // Each bit is tested on its own here, so contradictory bits, such as OK and BAD for
            // the same authority, are both listed.
            if (is_full_info)
                {
                if ((proc_stat & (uint)CE4512DocProcStatus.DOC4512_CB_ARCH_PROC_STATUS_OK) > 0)
                    res_st += "ЦБ:архив принят";
                if ((proc_stat & (uint)CE4512DocProcStatus.DOC4512_CB_ARCH_PROC_STATUS_BAD) > 0)
                {
                    if (res_st != "")
                        res_st += ",";
                    res_st += "ЦБ:архив НЕ ПРИНЯТ";
                }
                if ((proc_stat & (uint)CE4512DocProcStatus.DOC4512_FTS_ARCH_PROC_STATUS_BAD) > 0)
                {
                    if (res_st != "")
                        res_st += ",";
                    res_st += "ФТС:архив НЕ ПРИНЯТ";
                }
                if ((proc_stat & (uint)CE4512DocProcStatus.DOC4512_FNS_ARCH_PROC_STATUS_BAD) > 0)
                {
                    if (res_st != "")
                        res_st += ",";
                    res_st += "ФНС:архив НЕ ПРИНЯТ";
                }
                if ((proc_stat & (uint)CE4512DocProcStatus.DOC4512_FTS_DOC_STATUS_OK) > 0)
                {
                    if (res_st != "")
                        res_st += ",";
                    res_st += "ФТС:принято";
                }
                if ((proc_stat & (uint)CE4512DocProcStatus.DOC4512_FNS_DOC_STATUS_OK) > 0)
                {
                    if (res_st != "")
                        res_st += ",";
                    res_st += "ФНС:принято";
                }
                if ((proc_stat & (uint)CE4512DocProcStatus.DOC4512_FNS_DOC_STATUS_RECV) > 0)
                {
                    if (res_st != "")
                        res_st += ",";
                    res_st += "ФНС:получено";
                }
                if ((proc_stat & (uint)CE4512DocProcStatus.DOC4512_FTS_DOC_STATUS_BAD) > 0)
                {
                    if (res_st != "")
                        res_st += ",";
                    res_st += "ФТС:НЕ ПРИНЯТО";
                }
                if ((proc_stat & (uint)CE4512DocProcStatus.DOC4512_FNS_DOC_STATUS_BAD) > 0)
                {
                    if (res_st != "")
                        res_st += ",";
                    res_st += "ФНС:НЕ ПРИНЯТО";
                }
            }
            else
            {
                // In short mode the two central bank archive bits are still listed separately,
                // unlike the FTS and FNS pairs below.
                if ((proc_stat & (uint)CE4512DocProcStatus.DOC4512_CB_ARCH_PROC_STATUS_OK) > 0)
                {
                    if (res_st != "")
                        res_st += ",";
                    res_st += "ЦБ-ОK";
                }
                if ((proc_stat & (uint)CE4512DocProcStatus.DOC4512_CB_ARCH_PROC_STATUS_BAD) > 0)
                {
                    if (res_st != "")
                        res_st += ",";
                    res_st += "ЦБ-НЕ ПРИНЯТ";
                }
                // An FTS rejection at document or archive level hides any FTS OK bit, so a mask
                // holding both reads as not accepted.
                if ((proc_stat & (uint)CE4512DocProcStatus.DOC4512_FTS_DOC_STATUS_BAD) > 0 ||
                    (proc_stat & (uint)CE4512DocProcStatus.DOC4512_FTS_ARCH_PROC_STATUS_BAD) > 0)
                {
                    if (res_st != "")
                        res_st += ",";
                    res_st += "ФТС-НЕ ПРИНЯТ";
                }
                else if ((proc_stat & (uint)CE4512DocProcStatus.DOC4512_FTS_DOC_STATUS_OK) > 0)
                {
                    if (res_st != "")
                        res_st += ",";
                    res_st += "ФТС-ОK";
                }

                // For FNS, either DOC_STATUS_OK or DOC_STATUS_RECV counts as OK, but only when
                // neither FNS BAD bit is set.
                if ((proc_stat & (uint)CE4512DocProcStatus.DOC4512_FNS_ARCH_PROC_STATUS_BAD) > 0 ||
                    (proc_stat & (uint)CE4512DocProcStatus.DOC4512_FNS_DOC_STATUS_BAD) > 0)
                {
                    if (res_st != "")
                        res_st += ",";
                    res_st += "ФНС-НЕ ПРИНЯТ";
                }
                else if ((proc_stat & (uint)CE4512DocProcStatus.DOC4512_FNS_DOC_STATUS_OK) > 0 ||
                    (proc_stat & (uint)CE4512DocProcStatus.DOC4512_FNS_DOC_STATUS_RECV) > 0)
                {
                    if (res_st != "")
                        res_st += ",";
                    res_st += "ФНС-ОK";
                }
            }
            return res_st;
        }
        //получим дату файла из имени транспортного архива
        static public DateTime read_tran_file_date_by_name(string tran_f_name_short) 
           {
            // Passes the short archive name and the argument 15 to the shared date reader in
            // FnsDbFactoryBase; how the date is read depends on that helper.
            return FnsDbFactoryBase.get_date_from_yyyymmdd(tran_f_name_short,15);
           }
        /// <summary>
        /// Derives the numeric outgoing document type from the file name, uppercased and without
        /// its extension. The character at index 21 splits types 1 and 3 from types 2 and 4, and
        /// the prefix PS or DC picks within each pair. For example, a PS name with '5' at index 21
        /// returns 2, and a DC name with '7' there returns 3. These values are the doc_type codes
        /// tested in register_inkvit_file_db.
        /// </summary>
        static public int get_out_doc_type(string full_f_name)
        {
          string f_name= Path.GetFileNameWithoutExtension(full_f_name).ToUpper();
          // Names of 22 characters or fewer give 0, and so does any name whose prefix is neither
          // PS nor DC.
          if (f_name.Length <= 22)
                return 0;
            char iiii = f_name[21];
            if (iiii == '5' || iiii == '6')
            {
                if (f_name.Substring(0, 2) == "PS")
                    return 2;//эсвт в банк
                if (f_name.Substring(0, 2) == "DC")
                    return 4; //ЭККР в банк
            }
            else
            {
                if (f_name.Substring(0, 2) == "PS")
                    return 1;
                if (f_name.Substring(0, 2) == "DC")
                    return 3;
            }
            return 0;
        }
        /// <summary>
        /// The next counter for a transport file of this type and day is the largest cntr stored
        /// for that date and type, plus one. Placeholder rows with f_short_name '_' also take part
        /// in the max. That is how update_val_counter and the removal methods keep the numbering
        /// going after real files are gone.
        /// </summary>
        public long get_tran_counter_next(ETran4512Type tran_type, DateTime dt_gen)
        {

            return this.db_conn.do_scalar_query("SELECT max(cntr)::bigint as c1 FROM s_4512_tr_files WHERE date(otch_date) = " +
                sql_utils.DateTime_ToSqlDateStr(dt_gen, true)+
                " AND tran_type=" + ((int)tran_type).ToString()) + 1;

        }

        /// <summary>
        /// Sets the counter that get_tran_counter_next hands out next for a day and type, by
        /// storing a placeholder row whose cntr is new_val - 1. For example, new_val 5 stores cntr
        /// 4, so the next call returns 4 + 1 = 5. Returns false with a message when real transport
        /// files of that day and type already exist.
        /// </summary>
        public bool update_val_counter(ETran4512Type tran_type, int new_val, DateTime dt_gen, out string err_msg)
        {
            err_msg = "";
            int ccc = (int)this.db_conn.do_scalar_query("SELECT COUNT(*) FROM s_4512_tr_files WHERE date(otch_date) = " +
                sql_utils.DateTime_ToSqlDateStr(dt_gen, true) +
                " AND tran_type=" + ((int)tran_type).ToString()+ " AND f_short_name <> '_'");
            // Only rows with a real name count here, so an earlier placeholder does not block a
            // new change.
            if (ccc > 0)
            {
                err_msg = "За " + dt_gen.ToShortDateString() + " уже существуют транспортные файлы с типом - "+ ETran4512TypeToShortStr(tran_type)+ "!\r\nСчетчик можно изменить только если небыло сформировано ни одного архива.";
                return false;
            }
            // Any earlier placeholder for the day and type is removed first, so its cntr cannot
            // win the max over the new value.
            this.db_conn.do_command_query("DELETE FROM s_4512_tr_files WHERE date(otch_date) = " +
                sql_utils.DateTime_ToSqlDateStr(dt_gen, true) +
                " AND tran_type=" + ((int)tran_type).ToString() + " AND f_short_name ='_'");

            // With new_val 1 no placeholder is written. After the delete the day has no rows of
            // this type, so get_tran_counter_next works over an empty set.
            if (new_val == 1)
                return true;


            // The placeholder takes its id from the same sequence as document rows. It uses '_'
            // for both path and name, a hash of 0 and the DOC_IN direction. Both crea_time and
            // otch_date are dt_gen, so the date filters above find it.
            long id = this.db_conn.get_seq_and_incr("s_4512_files_id_seq");
            this.db_conn.do_command_query(
                "INSERT INTO public.s_4512_tr_files(tr_file_id," +
                " crea_time, otch_date, f_path_cache, f_short_name, _fname_hash32, io_type, cntr, tran_type)" +
                "   VALUES(" + id.ToString() + ", " + sql_utils.DateTime_ToSqlDateStr_auto(dt_gen, true) +
                "," + sql_utils.DateTime_ToSqlDateStr_auto(dt_gen, true) +
                ",'_','_',0," + ((int)EDocIOType.DOC_IN).ToString() + "," + (new_val-1).ToString()+ "," + ((int)tran_type).ToString() + ")");

            return true;
        }
        /// <summary>
        /// Removes transport archives by id, together with their documents. For each id, only rows
        /// without the DOC4512_IS_TEMPORARY bit are deleted. When at least one row was deleted, the
        /// transport row is renamed to the '_' placeholder in the INWORK and ARCHIVE views; in
        /// other views, including a null filter, it is deleted. report_txt gives the number of
        /// archives counted this way.
        /// </summary>
        public void remove_tran_files_by_ids(List<long> tran_ids, EFilterBaseType? filter_type, out string report_txt)
        {
            
            report_txt = "";
            
            
            bool was_del = false;
            long were_del_count = 0;
            for (int i = 0; i < tran_ids.Count; i++)
            {
                
                
                // The transport row is touched only when this delete removed rows. An archive
                // whose documents are all temporary, or that has no documents, stays as it is and
                // is not counted.
                if (this.db_conn.do_command_query(" DELETE FROM s_4512_files WHERE _4512_tr_file_id = " + tran_ids[i].ToString() + " AND " +
                    " ( doc_proc_status & " + ((uint)CE4512DocProcStatus.DOC4512_IS_TEMPORARY).ToString() + ") =0") > 0) 
                {
                    // Keeping the row as a '_' placeholder leaves its cntr in the table, so
                    // get_tran_counter_next does not hand out that day's number again.
                    if (filter_type == EFilterBaseType.MSG_FILTER_4512_INWORK ||
                        filter_type == EFilterBaseType.MSG_FILTER_4512_ARCHIVE)
                        this.db_conn.do_command_query(" UPDATE s_4512_tr_files SET f_short_name ='_' WHERE tr_file_id = " + tran_ids[i].ToString());
                    else
                        this.db_conn.do_command_query(" DELETE FROM s_4512_tr_files WHERE tr_file_id = " + tran_ids[i].ToString());

                    was_del = true;
                    were_del_count++;
               }
            }
            report_txt = "Удалено " + were_del_count.ToString() + " архивных файлов из системы.";
            // After a deletion, the sequence tied to the current view is advanced once. PRESEND
            // and SENDING share f4512_sending_state_seq, and a null filter advances none.
            if(was_del)
            {
                if (filter_type == EFilterBaseType.MSG_FILTER_4512_PRESEND)
                    this.db_conn.get_seq_and_incr("f4512_sending_state_seq");

                if (filter_type == EFilterBaseType.MSG_FILTER_4512_SENDING)
                    this.db_conn.get_seq_and_incr("f4512_sending_state_seq");

                if (filter_type == EFilterBaseType.MSG_FILTER_4512_INWORK)
                    this.db_conn.get_seq_and_incr("f4512_inwork_state_seq");

                if (filter_type == EFilterBaseType.MSG_FILTER_4512_ARCHIVE)
                    this.db_conn.get_seq_and_incr("f4512_archive_state_seq");
            }
        }
        /// <summary>
        /// Resets doc_proc_status to 0 and clears both status texts for each head document and its
        /// sub-files. Every bit is cleared, not only the error bits. The sending-state sequence is
        /// advanced even when the list is empty.
        /// </summary>
        public void clear_docs_err_flags_by_head_ids(List<long> head_ids_to_del, EFilterBaseType? filter_type)
        {
            for (int i = 0; i < head_ids_to_del.Count; i++)
            {
                // The group of a head is the head row itself plus the rows with is_sub_file set
                // whose ems_root_id points to it. The same WHERE shape is used throughout this
                // class.
                this.db_conn.do_command_query("UPDATE s_4512_files SET doc_proc_status = 0, str_proc_status = NULL, str_proc_status_long = NULL" +
                    " WHERE file_id = " + head_ids_to_del[i].ToString() +
                    " OR (ems_root_id=" + head_ids_to_del[i].ToString() + " AND is_sub_file)");
            }

            this.db_conn.get_seq_and_incr("f4512_sending_state_seq");
        }
        /// <summary>
        /// Marks head documents and their sub-files DOC_PROC_STATE_CLOSED, then advances both the
        /// in-work and the archive sequences without checking whether any row changed.
        /// </summary>
        public void move_closed_docs_by_head_ids(List<long> head_ids_to_del)
        {
            for (int i = 0; i < head_ids_to_del.Count; i++)
            {
                this.db_conn.do_command_query("UPDATE s_4512_files SET doc_internal_state = " +((uint)CE4512DocState.DOC_PROC_STATE_CLOSED).ToString() +
                    " WHERE file_id = " + head_ids_to_del[i].ToString() +
                    " OR (ems_root_id=" + head_ids_to_del[i].ToString() + " AND is_sub_file)");
            }

            this.db_conn.get_seq_and_incr("f4512_inwork_state_seq");
            this.db_conn.get_seq_and_incr("f4512_archive_state_seq");
        }
        /// <summary>
        /// Closes every row whose _4512_tr_file_id is one of the given ids, then advances the same
        /// two sequences as move_closed_docs_by_head_ids.
        /// </summary>
        public void move_closed_trans_by_head_ids(List<long> tran_ids_to_del)
        {
            for (int i = 0; i < tran_ids_to_del.Count; i++)
            {
                this.db_conn.do_command_query("UPDATE s_4512_files SET doc_internal_state = " + ((uint)CE4512DocState.DOC_PROC_STATE_CLOSED).ToString() +
                    " WHERE _4512_tr_file_id = " + tran_ids_to_del[i].ToString());
            }
            this.db_conn.get_seq_and_incr("f4512_inwork_state_seq");
            this.db_conn.get_seq_and_incr("f4512_archive_state_seq");
        }
        /// <summary>
        /// Deletes head documents with their sub-files. When a transport archive is left with no
        /// rows, it is renamed or deleted by the same rule as in remove_tran_files_by_ids.
        /// report_txt counts deleted rows as files and counts heads with at least one deleted row
        /// as documents. For example, two heads with one signature file each, none temporary, give
        /// 4 files and 2 documents.
        /// </summary>
        public void remove_docs_by_head_ids(List<long> head_ids_to_del, EFilterBaseType? filter_type, out string report_txt)
        {
            
            report_txt = "";
            long were_del_count = 0;
            long doc_all_count = 0;
            for (int i = 0; i < head_ids_to_del.Count; i++)
            {
                long tr_id = 0;
                NpgsqlDataReader reader = null;
                // The transport id is read before the delete because the head row that holds it is
                // gone afterwards. Only a head row with a non-null link is considered.
                this.db_conn.do_exec_query("SELECT _4512_tr_file_id FROM s_4512_files WHERE file_id = " + head_ids_to_del[i].ToString() +
                    " AND is_sub_file=false AND _4512_tr_file_id IS NOT NULL ", out reader);
                if (reader.Read())
                {
                    tr_id = (int)reader["_4512_tr_file_id"];
                }
                reader.Close();
                // Rows carrying DOC4512_IS_TEMPORARY survive, so a group may be deleted only in
                // part.
                long doc_del_count = this.db_conn.do_command_query(" DELETE FROM s_4512_files WHERE (file_id = " + head_ids_to_del[i].ToString() +
                    " OR ( is_sub_file AND ems_root_id =" + head_ids_to_del[i].ToString() + ")) AND " +
                    " ( doc_proc_status & " + ((uint)CE4512DocProcStatus.DOC4512_IS_TEMPORARY).ToString() + ") =0");



                doc_all_count += doc_del_count;
                if (doc_del_count > 0)
                    were_del_count++;
                
                // The archive is checked only after an actual delete, so archives of groups where
                // nothing changed are left alone.
                if (tr_id != 0 && doc_del_count > 0)//есть транспортный файл, могли удалить все его дочерние элементы
                {
                    // The count covers every row linked to the archive. Any row left behind, a
                    // temporary one included, keeps the archive row as it is.
                    if (this.db_conn.do_scalar_query("SELECT COUNT(*) FROM s_4512_files WHERE _4512_tr_file_id= " + tr_id.ToString()) == 0)
                    {
                        if (filter_type == EFilterBaseType.MSG_FILTER_4512_INWORK ||
                            filter_type == EFilterBaseType.MSG_FILTER_4512_ARCHIVE)
                            this.db_conn.do_command_query(" UPDATE s_4512_tr_files SET f_short_name ='_' WHERE tr_file_id = " + tr_id.ToString());
                        else
                            this.db_conn.do_command_query(" DELETE FROM s_4512_tr_files WHERE tr_file_id = " + tr_id.ToString());
                    }
                }
            }
            // The sequences are advanced once per call, and only when some row was deleted.
            if (doc_all_count > 0)
            {
                if (filter_type == EFilterBaseType.MSG_FILTER_4512_PRESEND)
                    this.db_conn.get_seq_and_incr("f4512_sending_state_seq");
                if (filter_type == EFilterBaseType.MSG_FILTER_4512_SENDING)
                    this.db_conn.get_seq_and_incr("f4512_sending_state_seq");

                if (filter_type == EFilterBaseType.MSG_FILTER_4512_INWORK)
                    this.db_conn.get_seq_and_incr("f4512_inwork_state_seq");

                if (filter_type == EFilterBaseType.MSG_FILTER_4512_ARCHIVE)
                    this.db_conn.get_seq_and_incr("f4512_archive_state_seq");
            }
                

            // The report counts rows as files and heads as documents, and the two counts differ
            // whenever signature sub-files were removed.
            report_txt = "Удалено-" + doc_all_count.ToString() + " файлов (документов-" + were_del_count.ToString() + ") из системы.";
        }
        /// <summary>
        /// Gives the reference day for date checks: the fixed actual_dt when one was set through
        /// the constructor or set_new_actual_dt, else today. The time part is dropped.
        /// </summary>
        protected DateTime get_reference_date()
        {
            if (!this.actual_dt.HasValue)
                return DateTime.Now.Date;

            return this.actual_dt.Value.Date;
        }
        /// <summary>
        /// Uses the same source as get_reference_date but keeps the time. read_file_specs and
        /// read_file_specs_for_unknown_error use it for dt_create.
        /// </summary>
        protected DateTime get_reference_date_time()
        {
            if (!this.actual_dt.HasValue)
                return DateTime.Now;

            return this.actual_dt.Value;
        }
        /// <summary>
        /// Builds a slash-separated key from fixed positions of the short file name: characters
        /// 2-9, 11-14, 16-19, 21 and 23. For example, "AB12345678_1234_5678_9_0X" gives
        /// "12345678/1234/5678/9/0". Names of 24 characters or fewer give the fixed unrecognised
        /// marker.
        /// </summary>
        static public string get_unk(string short_f_name)
        {
            string str_doc_req_unk = "<<НЕ РАСПОЗНАНО>>";
            if (short_f_name.Length > 24)
                str_doc_req_unk = short_f_name.Substring(2, 8) + "/" +
                short_f_name.Substring(11, 4) + "/" +
                short_f_name.Substring(16, 4) + "/" +
                short_f_name.Substring(21, 1) + "/" +
                short_f_name.Substring(23, 1);
            return str_doc_req_unk;
        }
        /// <summary>
        /// Copies with overwrite. Any exception is logged through REvent and reported as false, and
        /// callers carry on after a failed copy.
        /// </summary>
        public bool _safe_copy(string path_from, string path_to)
        {
            try
            {
                File.Copy(path_from, path_to, true);
            }
            catch (System.Exception e)
            {
                new REvent(e).log();
                return false;
            }
            return true;
        }
        /// <summary>
        /// Creates the directory when it is absent. false means the check or the creation threw and
        /// was logged; register_doc_file_db and upload_error_info then work without an error
        /// directory.
        /// </summary>
        public bool _check_and_create_dir(string full_dir)
        {
            try
            {
                if (!Directory.Exists(full_dir))
                    Directory.CreateDirectory(full_dir);

            }
            catch (System.Exception e)
            {
                new REvent(e).log();
                return false;
            }
            return true;
        }
        /// <summary>
        /// Classifies a file by its name, uppercased and without its extension. When the third
        /// character is a digit, the two-letter prefix decides: PS or DC is an outgoing document;
        /// FS, ES, FC or EC is an acceptance receipt, from FNS when index 21 is '5' or '6' and from
        /// FTS otherwise; NS or NC is an FNS delivery receipt. Otherwise, UVPS or UVDC at the start
        /// marks a central bank notification, and ERR followed by PSEI/DCEI or PSKR/DCKR marks an
        /// FTS or FNS rejection notice. Anything else stays DOC_TYPE_4512_NOT_SET.
        /// </summary>
        static public EDoc4512InternalType get_doc_internal_type(string full_f_name)
        {
            EDoc4512InternalType result = EDoc4512InternalType.DOC_TYPE_4512_NOT_SET;
            string uppFNm = Path.GetFileNameWithoutExtension(full_f_name).ToUpper();
            // At least five characters are required, so that the prefix and index 2 can be read.
            if (uppFNm.Length < 5)
                return result;

            // Index 21 is read only for names longer than 22 characters. Shorter FS, ES, FC or EC
            // names keep the blank and are classed as FTS receipts.
            char iiii = ' ';

           if(uppFNm.Length>22)
                iiii = uppFNm[21];

            if (Char.IsDigit(uppFNm[2]))
            {
                if (uppFNm.Substring(0, 2) == "PS" || uppFNm.Substring(0, 2) == "DC")
                    result = EDoc4512InternalType.DOC_TYPE_4512_OUT_DOC;
                else if 
                    (uppFNm.Substring(0, 2) == "FS" || uppFNm.Substring(0, 2) == "ES" || uppFNm.Substring(0, 2) == "FC" || uppFNm.Substring(0, 2) == "EC")
                {
                    if (iiii == '5' || iiii == '6')
                        result = EDoc4512InternalType.DOC_TYPE_4512_KVIT_FNS_FE;
                    else
                        result = EDoc4512InternalType.DOC_TYPE_4512_KVIT_FTS_FE;
                }
                else if
                     (uppFNm.Substring(0, 2) == "NS" || uppFNm.Substring(0, 2) == "NC")
                    result = EDoc4512InternalType.DOC_TYPE_4512_KVIT_FNS_N;
                
            }
            else
            {
                if (uppFNm.IndexOf("UVPS")==0|| uppFNm.IndexOf("UVDC") == 0)
                    result = EDoc4512InternalType.DOC_TYPE_4512_UV_CB_TRAN;
                else if (uppFNm.Length > 7)
                {
                    // Both ERR tests run. Their prefixes are distinct, so at most one of them
                    // matches.
                    if (uppFNm.IndexOf("ERRPSEI") ==0 || uppFNm.IndexOf("ERRDCEI")==0)
                        result = EDoc4512InternalType.DOC_TYPE_4512_UV_FTS_TRAN;

                    if (uppFNm.IndexOf("ERRPSKR") == 0 || uppFNm.IndexOf("ERRDCKR") == 0)
                        result = EDoc4512InternalType.DOC_TYPE_4512_UV_FNS_TRAN;
                }
            }
            
            return result;
        }
        /// <summary>
        /// Returns a new list on each call, with the four bank transport types in the order PSEI,
        /// PSKR, DCEI, DCKR. The FNS and FTS receipt types are not in it.
        /// </summary>
        static public List<ETran4512Type> get_preferred_tran_send_order()
        {
            return new List<ETran4512Type>() 
            {
                       ETran4512Type.TRAN_TYPE_4512_PSEI,
                       ETran4512Type.TRAN_TYPE_4512_PSKR,
                       ETran4512Type.TRAN_TYPE_4512_DCEI,
                       ETran4512Type.TRAN_TYPE_4512_DCKR,

            };
        }

        /// <summary>
        /// Finds the formation date of a document. For .XML files, the date and time attributes of
        /// the first THEADER element are used. For names starting with DC, it is either the
        /// reference date-time, when the configuration says DC file dates do not match, or eight
        /// characters at index 40 of names longer than 50. Every other case gives
        /// DateTime.MinValue, as does a missing date attribute or a logged XML error;
        /// read_file_specs reports that value as an undetermined date.
        /// </summary>
        protected DateTime _get_doc_date(string full_f_name)
        {
            
            DateTime _doc_dt = DateTime.MinValue;

            string uppFNm = Path.GetFileNameWithoutExtension(full_f_name).ToUpper();
            // The extension is compared in upper case, so .xml and .XML are treated alike.
            if (Path.GetExtension(full_f_name).ToUpper() == ".XML")
            {

                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(full_f_name);
                    // Only the first THEADER element is read, wherever it sits in the tree. A
                    // missing time attribute passes "" to the date reader.
                    XmlNodeList xnList = xmlDoc.GetElementsByTagName("THEADER");
                    if (xnList.Count > 0)
                    {
                        XmlNode header_node = xnList[0];
                        if (header_node.Attributes["date"] != null)
                        {
                            string _date = header_node.Attributes["date"].Value.Trim();
                            string _time = "";
                            if (header_node.Attributes["time"] != null)
                                _time = header_node.Attributes["time"].Value.Trim();

                            _doc_dt = xml_utils.read_date_time_type4512(_date, _time);

                        }
                    }
                }
                catch (System.SystemException sysse)
                {
                    new REvent(sysse).log();
                }
            }
            else if (uppFNm.IndexOf("DC") == 0)
            {
                //XXmmDDhhmmss
                if (f_config.get_is_DC_files_doc_dates_not_matched())
                {
                    // This branch needs f_config, which is set only when the constructor received
                    // a connection.
                    _doc_dt = this.get_reference_date_time();
                }
                else
                {
                    // A DC name of 50 characters or fewer keeps MinValue.
                    if (uppFNm.Length > 50)
                    {
                        _doc_dt = xml_utils.read_date_time_type4512_dc(uppFNm.Substring(40, 8));
                    }
                }

                
            }           
            return _doc_dt;
        }


        /**********************************************************************************/
        /************************ ОСНОВНЫЕ ПУБЛИЧНЫЕ ФУНКЦИИ ******************************/

        public Doc4512DbFactory(PsDb _db_conn, EDocIOType _io_type, DateTime? _actual_dt = null)
        {
    
            // actual_dt is stored only when given. Otherwise it stays null and the reference date
            // follows the clock.
            this.db_conn = _db_conn;
            this.io_type = _io_type;
            if (_actual_dt != null && _actual_dt.HasValue)
                this.actual_dt = _actual_dt;//только для тестирования

            // With a null connection no configuration is loaded. The static helpers still work,
            // but read_file_specs and the DC branch of _get_doc_date read f_config.
            if (_db_conn != null)
                this.f_config = new RCLocalDbConfig(_db_conn).get_current_fns4512_config();
        }
        
        /// <summary>
        /// Counts the incoming head documents created on the given day that are still in
        /// DOC_PROC_STATE_TO_SEND. Sub-files are left out.
        /// </summary>
        public int get_to_send_state_doc_count(DateTime ref_dt)
        {
            return (int)this.db_conn.do_scalar_query("SELECT COUNT(*) FROM s_4512_files WHERE date(dt_create)=" +
                sql_utils.DateTime_ToSqlDateStr(ref_dt, true) + " AND NOT is_sub_file" +
                " AND io_type="+((int)EDocIOType.DOC_IN).ToString()+
                " AND doc_internal_state=" + ((uint)CE4512DocState.DOC_PROC_STATE_TO_SEND).ToString());
        }
       
        /// <summary>
        /// Resolves an id that may be either a document id or a transport file id. It is tried
        /// first as file_id. If no row matches, it is tried as _4512_tr_file_id, and the document
        /// with the lowest file_id is taken. The second constructor argument records which lookup
        /// succeeded; null means neither matched.
        /// </summary>
        public R4512ListElem find_elem_by_id(long doc_id)
        {
            R4512ListElem res_elem = null;

            NpgsqlDataReader reader = null;
            this.db_conn.do_exec_query("SELECT * FROM s_4512_files WHERE file_id="+doc_id.ToString(), out reader);
            
            if (reader.Read())//найдем документ
                res_elem = new R4512ListElem(reader,false);
            reader.Close();
            if (res_elem == null)
            {
                this.db_conn.do_exec_query("SELECT * FROM s_4512_files WHERE _4512_tr_file_id=" + doc_id.ToString()+" ORDER BY file_id", out reader);

                if (reader.Read())//найдем документ
                    res_elem = new R4512ListElem(reader,true);
                reader.Close();
            }

            return res_elem;
        }

        /// <summary>
        /// Scans the head and its sub-files and returns the largest file_id. The scan starts from
        /// the given id, so an id with no rows returns itself.
        /// </summary>
        public long get_max_id_from_group_by_id(long id_elem)
        {
            long max_id= id_elem;
            NpgsqlDataReader reader = null;
            this.db_conn.do_exec_query("SELECT file_id FROM  s_4512_files WHERE file_id = " + id_elem.ToString() +" OR"+
                " ( ems_root_id=" + id_elem.ToString() + " AND is_sub_file)", out reader);
            while (reader.Read())
            {
                long _id = (int)reader["file_id"];
                if (_id > max_id)
                    max_id = _id;
            }
            reader.Close();
            return max_id;
        }
        /// <summary>
        /// Returns the smallest file_id of the same group, by the same scan as
        /// get_max_id_from_group_by_id. An id with no rows returns itself.
        /// </summary>
        public long get_min_id_from_group_by_id(long id_elem)
        {
            long min_id = id_elem;
            NpgsqlDataReader reader = null;
            this.db_conn.do_exec_query("SELECT file_id FROM  s_4512_files WHERE file_id = " + id_elem.ToString() + " OR" +
                " ( ems_root_id=" + id_elem.ToString() + " AND is_sub_file)", out reader);
            while (reader.Read())
            {
                long _id = (int)reader["file_id"];
                if (_id < min_id)
                    min_id = _id;
            }
            reader.Close();
            return min_id;
        }
        /// <summary>
        /// Appends the short names of a head and its sub-files to the caller's list, in file_id
        /// order. The list is not cleared first, so repeated calls accumulate names.
        /// </summary>
        public void get_all_doc_f_names_by_head_id(long search_root_id, List<string> file_names)
        {
            NpgsqlDataReader reader = null;
            this.db_conn.do_exec_query("SELECT f_short_name FROM s_4512_files WHERE (ems_root_id=" + search_root_id.ToString() + " AND is_sub_file) OR file_id= "+
                search_root_id.ToString()+ " ORDER BY file_id", out reader);
            while (reader.Read())
                file_names.Add(reader["f_short_name"] as string);
            reader.Close();
        }
        /// <summary>
        /// Returns the rows that point to search_root_id through ems_root_id: first the rows with
        /// is_sub_file false, then the sub-files, each set in file_id order. A null connection or a
        /// zero id gives an empty list without any query.
        /// </summary>
        public void get_all_child_elements_by_root_id(long search_root_id, out List<R4512ListElem> elements)
        {
            elements = new List<R4512ListElem>();
                if (this.db_conn == null)
                    return;
            if (search_root_id == 0)
                return;
            NpgsqlDataReader reader = null;
            this.db_conn.do_exec_query("SELECT * FROM s_4512_files WHERE ems_root_id=" + search_root_id.ToString() + " AND NOT is_sub_file ORDER BY file_id", out reader);
            while (reader.Read())//найдем остальные документы
            {
                elements.Add(new R4512ListElem(reader, false));
            }
            reader.Close();
            this.db_conn.do_exec_query("SELECT * FROM s_4512_files WHERE ems_root_id=" + search_root_id.ToString() + " AND is_sub_file ORDER BY file_id", out reader);
            while (reader.Read())//найдем остальные документы
            {
                elements.Add(new R4512ListElem(reader,false));
            }
            reader.Close();
         }
        /// <summary>
        /// Labels the action of an XML document as opening, change or closing, using
        /// check_out_doc_for_req2_for_xml. Non-XML files, and files for which no flag was set, give
        /// "&lt;НЕРАСПОЗН&gt;".
        /// </summary>
        static public string get_doc_internal_act(string full_f_name)
        {
            if (Path.GetExtension(full_f_name).ToUpper() == ".XML")
            {
                bool is_open;
                bool is_change;
                bool is_closing;
                check_out_doc_for_req2_for_xml(full_f_name, out is_open, out is_change, out is_closing);
                if (is_open)
                    return "Открытие";
                if (is_change)
                    return "Переоформ";
                if (is_closing)
                    return "Закрытие";
            }
            return "<НЕРАСПОЗН>";
        }
        /// <summary>
        /// Decides the action from the D113 and D118 elements anywhere in the document. If any D113
        /// has empty text, the document is not a closing: a D118 element then means change, and its
        /// absence means opening. Otherwise it is a closing, so a document with no D113 at all
        /// counts as a closing. Load or parse errors are logged and leave all three flags false.
        /// </summary>
        static void check_out_doc_for_req2_for_xml(string full_f_name, out bool is_open, out bool is_change, out bool is_closing)
        {
            is_open = false;
            is_closing = false;
            is_change = false;
            try
            {
                bool is_notClosed = false;
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(full_f_name);
                XmlNodeList xnList = xmlDoc.GetElementsByTagName("D113");
                // All D113 elements are checked, and one empty element is enough to set the flag.
                for (int i = 0; i < xnList.Count; i++)
                {
                    if (xnList[i].InnerText.Trim() == "")
                    {
                        is_notClosed = true;
                    }
                }
                if (is_notClosed)//документ ОТКР или ПЕРЕОФОРМ=
                {
                    xnList = xmlDoc.GetElementsByTagName("D118");
                    if (xnList.Count > 0)
                        is_change = true;
                    else
                        is_open = true;
                }
                else
                    is_closing = true;
            }
            catch (System.SystemException sysse)
            {
                new REvent(sysse).log();
            }
        }
        
        /// <summary>
        /// Parses an FNS or FTS receipt or rejection file whose root must be KVIT. Its direct
        /// children give the referenced file name (ARH or ES), its size, the receipt and file
        /// dates, and the result texts. REZ_ARH and REZ_ES texts are joined into status_short and
        /// mapped to one status bit chosen by kvit_type. ERR_REC elements add error lines and force
        /// the BAD bit. Returns the receipt date-time, or MinValue when DATE_KVIT is absent.
        /// </summary>
        private DateTime _get_kvit_params_foiv(EDoc4512InternalType kvit_type, string full_f_name, out uint doc_proc_status, out string status_short, out string kvit_body,out string ref_doc_name, out DateTime ref_doc_dt, out long ref_doc_f_size)
        {
            
            DateTime kvit_dt = DateTime.MinValue;
            doc_proc_status = 0;
            status_short = "";
            kvit_body = "";
            ref_doc_name = "";
            ref_doc_f_size = 0;
            ref_doc_dt = DateTime.MinValue;

            string date_kvit = "";
            string time_kvit = "";
            string date_ES = "";
            string time_ES = "";
            bool was_found_res = false;

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(full_f_name);
            // The exception text becomes err_txt in read_incoming_qvit_specs, which catches every
            // exception.
            if (xmlDoc.DocumentElement.Name != "KVIT")
                throw new System.SystemException("Корневой элемент должен быть KVIT!");

            for (int i = 0; i < xmlDoc.DocumentElement.ChildNodes.Count; i++)//в главном документе ищем
            {
                if (xmlDoc.DocumentElement.ChildNodes[i].NodeType == XmlNodeType.Element)
                {
                    XmlElement node = (XmlElement)xmlDoc.DocumentElement.ChildNodes[i];
                    
                    string node_value = node.InnerText.Trim();
                    
                    // Both ARH and ES feed ref_doc_name, so whichever comes later in document
                    // order wins.
                    if (node.Name == "ARH")//исходный архив файла
                        ref_doc_name = node_value;
                    if (node.Name == "ES")//исходный файл
                        ref_doc_name = node_value;

                    // Int64.Parse throws on a non-numeric size, which aborts the whole receipt.
                    if (node.Name == "SIZE_ES")//исходный файл
                        ref_doc_f_size = Int64.Parse(node_value);
                    
                    
                    // REZ_ARH sets a bit only for the two rejection-notice types. For other types
                    // its text is still kept, and it still counts as a result.
                    if (node.Name == "REZ_ARH")//статус результат транспортного файла
                    {
                        was_found_res = true;
                        if (status_short != "")
                            status_short += "\r\n";
                        status_short += node_value;
                        if(kvit_type== EDoc4512InternalType.DOC_TYPE_4512_UV_FNS_TRAN)
                            doc_proc_status = (uint)CE4512DocProcStatus.DOC4512_FNS_ARCH_PROC_STATUS_BAD;
                        if (kvit_type == EDoc4512InternalType.DOC_TYPE_4512_UV_FTS_TRAN)
                            doc_proc_status = (uint)CE4512DocProcStatus.DOC4512_FTS_ARCH_PROC_STATUS_BAD;

                    }
                    
                    //результат с его единичным файлом
                    if (node.Name == "DATE_KVIT")//дата квитанции
                        date_kvit = node_value;
                    if (node.Name == "TIME_KVIT")//время квитанции
                        time_kvit = node_value;

                    if (node.Name == "DATE_ES")//дата единичного файла
                        date_ES = node_value;
                    if (node.Name == "TIME_ES")//время единичного файла
                        time_ES = node_value;
                    
                    // Status bits are assigned here rather than OR-ed, so the last matching
                    // element decides the value.
                    if (node.Name == "REZ_ES")//статус результат
                    {
                        was_found_res = true;
                        if (status_short != "")
                            status_short += "\r\n";
                        status_short += node_value;
                        
                        // A text containing "получ" maps to RECV only for FNS delivery receipts.
                        // For acceptance receipts the text must contain "не прин" or " принято".
                        if (node_value.IndexOf("получ")>=0 && kvit_type== EDoc4512InternalType.DOC_TYPE_4512_KVIT_FNS_N)
                            doc_proc_status= (uint)CE4512DocProcStatus.DOC4512_FNS_DOC_STATUS_RECV;
                        if (node_value.IndexOf("не прин") >= 0)
                        {
                            if (kvit_type == EDoc4512InternalType.DOC_TYPE_4512_KVIT_FNS_FE)
                                doc_proc_status = (uint)CE4512DocProcStatus.DOC4512_FNS_DOC_STATUS_BAD;
                            if (kvit_type == EDoc4512InternalType.DOC_TYPE_4512_KVIT_FTS_FE)
                                doc_proc_status = (uint)CE4512DocProcStatus.DOC4512_FTS_DOC_STATUS_BAD;
                        }
                        // A text containing "не прин" is never read as accepted.
                        if (node_value.IndexOf(" принято") >= 0 && node_value.IndexOf("не прин") < 0)
                        {
                            if (kvit_type == EDoc4512InternalType.DOC_TYPE_4512_KVIT_FNS_FE)
                                doc_proc_status = (uint)CE4512DocProcStatus.DOC4512_FNS_DOC_STATUS_OK;
                            if (kvit_type == EDoc4512InternalType.DOC_TYPE_4512_KVIT_FTS_FE)
                                doc_proc_status = (uint)CE4512DocProcStatus.DOC4512_FTS_DOC_STATUS_OK;
                        }

                        
                        // The check reads the accumulated value, so a bit set earlier by REZ_ARH
                        // also satisfies it.
                        if(doc_proc_status==0)
                            throw new System.SystemException("В квитанции не распознано значение REZ_ES!");
                    }
                }
            }
            
            //результат с ошибками
            XmlNodeList xnList = xmlDoc.GetElementsByTagName("ERR_REC");
            // GetElementsByTagName searches the whole tree, so ERR_REC elements are found at any
            // depth, unlike the direct-child scan above.
            for (int o = 0; o < xnList.Count; o++)
            {
                if (xnList[o].NodeType == XmlNodeType.Element)
                {
                    //по определению - была ошибка в файле - установим соотв.X статусы - ФНС не принял!
                    if (kvit_type == EDoc4512InternalType.DOC_TYPE_4512_UV_FNS_TRAN)
                        doc_proc_status = (uint)CE4512DocProcStatus.DOC4512_FNS_ARCH_PROC_STATUS_BAD;
                    if (kvit_type == EDoc4512InternalType.DOC_TYPE_4512_UV_FTS_TRAN)
                        doc_proc_status = (uint)CE4512DocProcStatus.DOC4512_FTS_ARCH_PROC_STATUS_BAD;
                    if (kvit_type == EDoc4512InternalType.DOC_TYPE_4512_KVIT_FNS_FE)
                        doc_proc_status = (uint)CE4512DocProcStatus.DOC4512_FNS_DOC_STATUS_BAD;
                    if (kvit_type == EDoc4512InternalType.DOC_TYPE_4512_KVIT_FTS_FE)
                        doc_proc_status = (uint)CE4512DocProcStatus.DOC4512_FTS_DOC_STATUS_BAD;
            
                    XmlNode node;
                    node = node = xnList[o];
                    string err_code = "";
                    string err_name = "";
                    for (int i = 0; i < node.ChildNodes.Count; i++)
                    {
                        if (node.ChildNodes[i].NodeType == XmlNodeType.Element)
                        {
                            XmlElement node_el = (XmlElement)node.ChildNodes[i];
                            string node_value = node_el.InnerText;
                            if (node_el.Name == "KOD_ERR")
                                err_code = node_value.Trim();
                            if (node_el.Name == "NAM_ERR")
                                err_name = node_value.Trim();
                        }
                    }
                    if (status_short != "")
                        status_short += "\r\n   ";
                    status_short +="Код ошибки:"+ err_code + " - " + err_name;
                }
            }
            
            // These checks run after the ERR_REC pass, so a receipt with only error records and no
            // REZ_ARH or REZ_ES is still rejected.
            if(!was_found_res)
                throw new System.SystemException("В квитанции не указаны элементы результата (REZ_ES,RES_ARH)!");
            if (ref_doc_name == "")
                throw new System.SystemException("В квитанции не указаны элементы имени исходного ЭС (ARH или ES)!");
            if (date_ES != "")
                ref_doc_dt = xml_utils.read_date_time_type4512(date_ES, time_ES);
            if (date_kvit != "")
                kvit_dt = xml_utils.read_date_time_type4512(date_kvit, time_kvit);
        
            // The whole file text is kept as kvit_body, which read_incoming_qvit_specs stores in
            // str_proc_status_long.
            kvit_body = file_utils.read_xml_file_to_string(full_f_name);
            return kvit_dt;
        }
        /// <summary>
        /// Parses a central bank notification whose root must be UV. ARH gives the referenced
        /// archive name, and DATE_UV with TIME_UV give the notice date. Each REZ_ARH adds its text
        /// and sets the OK bit only for the exact texts "принят" or "ПРИНЯТ"; any other text gives
        /// BAD. Throws when no result text or no archive name is found.
        /// </summary>
        private DateTime _get_kvit_params_cb(string full_f_name, out uint doc_proc_status, out string status_short, out string kvit_body, out string ref_doc_name)
        {

            DateTime kvit_dt = DateTime.MinValue;
            doc_proc_status = 0;
            status_short = "";
            kvit_body = "";
            ref_doc_name = "";

            string date_UV = "";
            string time_UV = "";

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(full_f_name);
            // The root name is compared exactly, so another case fails here.
            if (xmlDoc.DocumentElement.Name != "UV")
                throw new System.SystemException("Корневой элемент должен быть UV!");

            for (int i = 0; i < xmlDoc.DocumentElement.ChildNodes.Count; i++)//в главном документе ищем
            {
                if (xmlDoc.DocumentElement.ChildNodes[i].NodeType == XmlNodeType.Element)
                {
                    XmlElement node = (XmlElement)xmlDoc.DocumentElement.ChildNodes[i];

                    string node_value = node.InnerText.Trim();

                    if (node.Name == "ARH")//исходный архив файла
                        ref_doc_name = node_value;

                    if (node.Name == "DATE_UV")//дата квитанции
                        date_UV = node_value;
                    if (node.Name == "TIME_UV")//время квитанции
                        time_UV = node_value;

                    
                    
                    if (node.Name == "REZ_ARH")//статус результат транспортного файла
                    {
                        if (status_short != "")
                            status_short += "\r\n";
                        status_short += node_value;
                        // The comparison is exact after trimming, so a text in another case or
                        // with extra words counts as not accepted.
                        if (node_value == "принят" || node_value == "ПРИНЯТ")
                        {
                            doc_proc_status = (uint)CE4512DocProcStatus.DOC4512_CB_ARCH_PROC_STATUS_OK;
                        }
                        else
                        {
                            doc_proc_status = (uint)CE4512DocProcStatus.DOC4512_CB_ARCH_PROC_STATUS_BAD;
                        }
                    }

                }
            }
            // status_short is tested instead of a separate flag, so a single REZ_ARH element with
            // empty text also raises this error.
            if (status_short == "")
                throw new System.SystemException("В квитанции не указаны элементы результата (RES_ARH) !");
            if (ref_doc_name == "")
                throw new System.SystemException("В квитанции не указан исходный архив (ARH) !");
            
            if (date_UV != "")
                kvit_dt = xml_utils.read_date_time_type4512(date_UV, time_UV);
           

            kvit_body = file_utils.read_xml_or_html_file_to_string(full_f_name);
            return kvit_dt;
        }

        /// <summary>
        /// Builds the description of an incoming receipt from a cached file. It fills in the size,
        /// the type taken from the name, a creation time from the clock, the label, the archive
        /// name and the name hash, then reads the receipt fields through the CB or the FNS/FTS
        /// parser. Any exception, from file access or from parsing, gives null with the message in
        /// err_txt.
        /// </summary>
        public Doc4512Requistes read_incoming_qvit_specs(string tmp_cached_path, string arch_tran_name, out string err_txt)
        {
             err_txt = "";
            try
            {
                Doc4512Requistes req = new Doc4512Requistes(tmp_cached_path,false);

                req.f_size = (int)new FileInfo(tmp_cached_path).Length;
                req.doc_internal_type = get_doc_internal_type(tmp_cached_path);
                // dt_create comes from DateTime.Now, not from the reference date-time that
                // read_file_specs uses.
                req.dt_create = DateTime.Now;
                
                req.str_doc_req_2 = EDoc4512InternalTypeToStr(req.doc_internal_type); 
                req.tran_short_f_name = arch_tran_name;
                
                req._fname_hash = FnsDbFactoryBase._hash32(Path.GetFileNameWithoutExtension(tmp_cached_path).ToUpper());


                // Every type other than the CB notification goes to the KVIT parser.
                if (req.doc_internal_type != EDoc4512InternalType.DOC_TYPE_4512_UV_CB_TRAN)
                {
                    req.dt_doc = _get_kvit_params_foiv(req.doc_internal_type, tmp_cached_path, out req.doc_proc_status, out req.str_proc_status, out req.str_proc_status_long, out req.kvit_param_ref_doc_f_name, out req.kvit_param_ref_doc_dt_time, out req.kvit_param_ref_doc_f_size);
                }
                else
                {
                    req.dt_doc = _get_kvit_params_cb(tmp_cached_path, out req.doc_proc_status, out req.str_proc_status, out req.str_proc_status_long, out req.kvit_param_ref_doc_f_name);
                }
                return req;
            }
            catch (System.Exception ee)
            {
                err_txt = ee.Message;
                return null;
            }
        }

        /// <summary>
        /// Builds a document group that failed before normal analysis. The first file becomes the
        /// head and the rest become sub-files, all in DOC_PROC_STATE_TO_SEND with
        /// DOC4512_IS_PRECHECK_ERROR and the given texts. file_group must hold at least one
        /// element.
        /// </summary>
        public Doc4512Requistes read_file_specs_for_unknown_error(List<cb_workflow.RFile4512Info> file_group, string short_err_msg, string full_err_msg)
        {
          

            Doc4512Requistes req = new Doc4512Requistes(file_group[0].f_name_full, false);
            req.f_size = (int)file_group[0].f_size;
            req._actual_location = file_group[0].f_name_full_cached;
            
            req.doc_state = (uint)CE4512DocState.DOC_PROC_STATE_TO_SEND;
            req.doc_proc_status |= (uint)CE4512DocProcStatus.DOC4512_IS_PRECHECK_ERROR;
            req.str_proc_status = short_err_msg;
            req.str_proc_status_long = full_err_msg;
            req.dt_create = this.get_reference_date_time();
            // Each sub-file copies the head's status, texts and creation time, so the whole group
            // shows the same error.
            for (int i = 1; i < file_group.Count; i++)
            {
                req.sub_files.Add(new Doc4512Requistes(file_group[i].f_name_full, true));
                req.sub_files[req.sub_files.Count - 1].f_size = (int)file_group[i].f_size;
                req.sub_files[req.sub_files.Count - 1]._actual_location = file_group[i].f_name_full_cached;
                
                req.sub_files[req.sub_files.Count - 1].doc_state = (uint)CE4512DocState.DOC_PROC_STATE_TO_SEND;
                req.sub_files[req.sub_files.Count - 1].doc_proc_status = req.doc_proc_status;
                req.sub_files[req.sub_files.Count - 1].str_proc_status = req.str_proc_status;
                req.sub_files[req.sub_files.Count - 1].str_proc_status_long = req.str_proc_status_long;
                req.sub_files[req.sub_files.Count - 1].dt_create = req.dt_create;
            }

            // Every member gets the hash of the head name, uppercased and without its extension.
            string tmp_f_name = Path.GetFileNameWithoutExtension(req.full_file_name).ToUpper();
            req._fname_hash = FnsDbFactoryBase._hash32(tmp_f_name);
            for (int i = 0; i < req.sub_files.Count; i++)
                req.sub_files[i]._fname_hash = req._fname_hash;
            return req;

        }

        /// <summary>
        /// Checks the layout of a base64 signature file. It must be non-empty and have more than
        /// two lines; its first line, after trimming, must be the CMS begin marker, and its last
        /// line, as read, must be the end marker. Any failure, read errors included, returns false
        /// with "Ошибка структуры УКЭП - " followed by the reason. The base64 content itself is not
        /// decoded.
        /// </summary>
        protected bool check_base64_sig(string full_f_path, out string check_err_msg)
        {
            bool base64_was_ok = true;
            check_err_msg = "";
            try
            {
                if (new FileInfo(full_f_path).Length == 0)
                    throw new System.SystemException("файл пустой");
                string[] fa = File.ReadAllLines(full_f_path);
                int nn = fa.Length;
                // A file of one or two lines is rejected even when those lines are the two
                // markers.
                if (nn > 2)
                {
                    if (fa[0].Trim() != "-----BEGIN CMS-----" || fa[nn - 1] != "-----END CMS-----")
                    {
                        throw new System.SystemException("Отсутсвтует маркер начала или конца!");
                    }
                }
                else
                {
                    throw new System.SystemException("не содержит данных BASE64");
                }
            }
            catch (System.Exception e)
            {
                check_err_msg += "Ошибка структуры УКЭП - " + e.Message;
                base64_was_ok = false;
            }
            return base64_was_ok;
        }
        /// <summary>
        /// Analyses a group of outgoing files, where the first is the document and the second is
        /// expected to be its signature. Checks run in order: the signature is present and, if
        /// configured, well laid out; file sizes; the head's extension; then the document date,
        /// which is always evaluated. Errors set DOC4512_IS_PRECHECK_ERROR and the texts on the
        /// head and every sub-file. Type fields, labels and name hashes are filled in for all
        /// members whatever the outcome.
        /// </summary>
        public Doc4512Requistes read_file_specs(List<cb_workflow.RFile4512Info> file_group, bool check_biznes_rules)
        {
            Doc4512Requistes req = new Doc4512Requistes(file_group[0].f_name_full, false);
            req.dt_create = this.get_reference_date_time();
            req.f_size = (int)file_group[0].f_size;
            req._actual_location = file_group[0].f_name_full_cached;
            
            req.doc_state = (uint)CE4512DocState.DOC_PROC_STATE_TO_SEND;
            // Sub-files follow the order of file_group, so sub_files[0] is the second file of the
            // group.
            for (int i = 1; i < file_group.Count; i++)
            {
                req.sub_files.Add(new Doc4512Requistes(file_group[i].f_name_full, true));
                req.sub_files[req.sub_files.Count - 1].f_size = (int)file_group[i].f_size;
                req.sub_files[req.sub_files.Count - 1]._actual_location = file_group[i].f_name_full_cached;
                req.sub_files[req.sub_files.Count - 1].doc_state = (uint)CE4512DocState.DOC_PROC_STATE_TO_SEND;
            }

            bool was_err = false;
            string str_err = "";
            string str_err_long = "";
            //УКЭП
            if (file_group.Count > 1)
            {
                // f_extension is compared with uppercase values that include the dot. Only the
                // second file is checked, and any further files are not required to be signatures.
                if (file_group[1].f_extension != ".SIGN" && file_group[1].f_extension != ".SIG")
                {
                    was_err = true;
                    str_err = "Не найден соотв.файл УКЭП";
                    str_err_long = "Для файла (или группы файлов) " + file_group[0].f_name_short + " не найден соответствующий файл УКЭП!";
                }
                else
                {
                    req.sub_files[0].doc_internal_type = EDoc4512InternalType.DOC_TYPE_4512_OUT_UKEP;
                    // The layout check is optional, and it reads the cached copy rather than the
                    // source path.
                    if (this.f_config.check_base64_sig)
                    {
                        string check_err_msg = "";
                        if (!check_base64_sig(req.sub_files[0]._actual_location, out check_err_msg))
                        {
                            was_err = true;
                            // The short text is cut to 70 characters for the status column, while
                            // the long text keeps the full message.
                            str_err = base_utils.cut_string_dotted(check_err_msg,70);
                            str_err_long = "Для файла (или группы файлов) " + file_group[0].f_name_short + " - " + check_err_msg ;
                        }
                    }
                }
            }
            else
            {
                // A single-file group has no signature and is always an error.
                was_err = true;
                str_err = "Не найден соотв.файл УКЭП";
                str_err_long = "Для файла (или группы файлов) " + file_group[0].f_name_short + " не найден соответствующий файл УКЭП!";
            }
            
            //файл больше 5 МБайт
            if (!was_err) 
                for (int i = 0; i < file_group.Count; i++)
                {
                    // When several files are too large, the texts name the last of them.
                    if (file_group[i].f_size > DOC_MAX_FSIZE)
                    {
                        was_err = true;
                        str_err = "Превышение макс.размера";
                        str_err_long = "Файл " + file_group[i].f_name_short + " превысил максимальный размер!";
                    }
                }
            /*************************/
            if (!was_err)//неизвестное расширение файла
            {
                // Only the head's extension is checked, against XML, ARJ, PDF, TIF and TIFF.
                if (file_group[0].f_extension != ".XML" && file_group[0].f_extension != ".ARJ" && file_group[0].f_extension != ".PDF" && file_group[0].f_extension != ".TIF" && file_group[0].f_extension != ".TIFF")
                {
                    was_err = true;
                    str_err = "Недопустимое расширение";
                    str_err_long = "Файл " + file_group[0].f_name_short + " имеет недопустимое расширение!";
                }
            }

             /*анализ файла для XML*/
                req.dt_doc = _get_doc_date(req._actual_location);
                // The date check runs regardless of earlier errors. A document date that cannot be
                // read is always an error. A date that is not today is an error only when business
                // rules are checked; otherwise was_err keeps its earlier value.
                bool was_err_prev = was_err;
                // Only the day is compared, and the reference day comes from actual_dt when one is
                // set.
                if (req.dt_doc.Date != this.get_reference_date())//проверка соотв.даты документа и системной
                {
                // Restoring was_err keeps a signature, size or extension error found earlier,
                // along with its str_err text.
                was_err = true;
                    // MinValue means no date could be read, which counts as an error whether or
                    // not business rules are checked.
                    if (req.dt_doc == DateTime.MinValue)
                    {
                        if (str_err == "")
                            str_err = "Не удалось определить дату формирован.эс";
                        else
                            str_err += ", не удалось определить дату формирован.эс.";
                        if (str_err_long == "")
                            str_err_long = "В файлe " + file_group[0].f_name_short + " не удалось определить дату формирован.эс!";
                        else
                            str_err_long = str_err_long + ";\r\nВ файлe " + file_group[0].f_name_short + " не удалось определить дату формирован.эс.!";

                    }
                    else if (check_biznes_rules)
                    {
                        // These texts are appended to any earlier error, so one status line can
                        // report several problems.
                        if (str_err == "")
                            str_err = "Дата формирования эс не явл.текущим днем";
                        else
                            str_err += ", дата формирования эс не явл.текущим днем";
                        if (str_err_long == "")
                            str_err_long = "В файлe " + file_group[0].f_name_short + " стоит дата формирования - не текущ.днем (" + req.dt_doc.ToShortDateString() + ")!";
                        else
                            str_err_long = str_err_long + ";\r\nВ файлe " + file_group[0].f_name_short + " стоит дата формирования - не текущ.днем (" + req.dt_doc.ToShortDateString() + ")!";
                    }
                    else
                        was_err = was_err_prev;
                }
            
            // Dates are copied to the sub-files before the error branch, so valid groups get them
            // too.
            for (int u = 0; u < req.sub_files.Count; u++)
            {
                req.sub_files[u].dt_create = req.dt_create;
                req.sub_files[u].dt_doc = req.dt_doc;
            }
            // The error bits and texts go to every sub-file as well, replacing each sub-file's own
            // doc_proc_status with the head's value.
            if (was_err)
            {
                req.doc_proc_status |= (uint)CE4512DocProcStatus.DOC4512_IS_PRECHECK_ERROR;
                req.str_proc_status = str_err;
                req.str_proc_status_long = str_err_long;
                
                for (int u = 0; u < req.sub_files.Count; u++)
                {
                    req.sub_files[u].str_proc_status = str_err;
                    req.sub_files[u].str_proc_status_long = str_err_long;
                    req.sub_files[u].doc_proc_status = req.doc_proc_status;
                }
            }
                
            

            //специфика для ЭС
            {
                // Type detection reads the cached path. doc_type is filled only for outgoing
                // documents.
                req.doc_internal_type = get_doc_internal_type(req._actual_location);
                if (req.doc_internal_type == EDoc4512InternalType.DOC_TYPE_4512_OUT_DOC)
                    req.doc_type = get_out_doc_type(req._actual_location);

                // The key is built from the short name, so cached file names do not affect it.
                req.str_doc_req_unk = get_unk(req.short_file_name);
                // A sub-file already typed as OUT_UKEP keeps that type; other sub-files take the
                // head's type.
                for (int i = 0; i < req.sub_files.Count; i++)
                {
                    if (req.sub_files[i].doc_internal_type == EDoc4512InternalType.DOC_TYPE_4512_NOT_SET)
                        req.sub_files[i].doc_internal_type = req.doc_internal_type;
                    req.sub_files[i].doc_type = req.doc_type;
                    req.sub_files[i].str_doc_req_unk = req.str_doc_req_unk;
                }
                    
                // For two document types, the action label from the XML content is appended, which
                // loads the file again.
                req.str_doc_req_2 = EDoc4512Type.EDoc4512TypeToFilterStr(req.doc_type);
                if (req.doc_type == EDoc4512Type.DOC_TYPE_4512_ESVT || req.doc_type == EDoc4512Type.DOC_TYPE_4512_EKVT)
                    req.str_doc_req_2 += ": " + get_doc_internal_act(req._actual_location);
                        

                // When the filter label is empty, the internal-type label is used instead.
                if (req.str_doc_req_2 == "")
                    req.str_doc_req_2 = EDoc4512InternalTypeToStr(req.doc_internal_type);

                string tmp_f_name = Path.GetFileNameWithoutExtension(req.full_file_name).ToUpper();
                req._fname_hash = FnsDbFactoryBase._hash32(tmp_f_name);

               
                // For ESKR and EKKR documents, characters 2 to 33 of the name are hashed again
                // behind a "PS" prefix. The stored _ps_name_hash32 then equals the _fname_hash32
                // of the PS name with the same tail, and find_out_DC_array_by_PS relies on that
                // equality. Names shorter than 34 characters leave _ps_name_hash as it was.
                if (req.doc_type == EDoc4512Type.DOC_TYPE_4512_ESKR || req.doc_type == EDoc4512Type.DOC_TYPE_4512_EKKR)
                {
                    if (tmp_f_name.Length >= 34)
                    {
                        req._ps_name_hash =  FnsDbFactoryBase._hash32("PS" + tmp_f_name.Substring(2, 32));
                    }
                }

                // Signature sub-files get the label with " (УКЭП)" appended. All members share the
                // head's two hashes.
                for (int i = 0; i < req.sub_files.Count; i++)
                {
                    if (req.sub_files[i].doc_internal_type == EDoc4512InternalType.DOC_TYPE_4512_OUT_UKEP)
                        req.sub_files[i].str_doc_req_2 = req.str_doc_req_2 + " (УКЭП)"; 
                    else
                        req.sub_files[i].str_doc_req_2 = req.str_doc_req_2;

                    req.sub_files[i]._ps_name_hash = req._ps_name_hash;
                    req.sub_files[i]._fname_hash = req._fname_hash;

                }
                    
            }

            return req;
        }
        
        
        /// <summary>
        /// Finds the transport archive row for a short name. The hash is taken from the name
        /// without its extension; candidates are then compared by full name, extension included,
        /// ignoring case. With several matches, the one with the highest tr_file_id wins. Returns 0
        /// when nothing matches; otherwise returns the id and lists the incoming documents of that
        /// archive at or beyond DOC_PROC_STATE_TR_OUT.
        /// </summary>
        public long find_inwork_tran_id_by_name(string short_tr_name, out List<long> child_files_ids)
        {

            child_files_ids = new List<long>();


            int tr_file_id = 0;
            // The hash narrows the query, and the name comparison in the loop settles any rows
            // that share a hash.
            int hash_32 = FnsDbFactoryBase._hash32(Path.GetFileNameWithoutExtension(short_tr_name).ToUpper());
            //ищем только по хэшу и имени без расширения!!!
            NpgsqlDataReader reader = null;
            this.db_conn.do_exec_query("SELECT tr_file_id, f_short_name FROM s_4512_tr_files WHERE _fname_hash32=" + hash_32.ToString() +
                " ORDER BY tr_file_id", out reader);
            while (reader.Read())
            {
                if((reader["f_short_name"] as string).ToUpper()== short_tr_name.ToUpper())
                    tr_file_id = (int)reader["tr_file_id"];
            }
            reader.Close();

            // On 0 the output list stays empty, and register_inkvit_file_db stops in that case.
            if (tr_file_id == 0)
                return tr_file_id;

            // >= compares the numeric values of CE4512DocState, so every state numbered above
            // TR_OUT also matches.
            this.db_conn.do_exec_query("SELECT file_id FROM s_4512_files" +
                " WHERE _4512_tr_file_id=" + tr_file_id.ToString() + " AND io_type = " + ((int)EDocIOType.DOC_IN).ToString() +
                " AND doc_internal_state >= " + ((uint)CE4512DocState.DOC_PROC_STATE_TR_OUT).ToString()+ 
                " ORDER by file_id ", out reader);

            while (reader.Read())
            {
                int _fid = (int)reader["file_id"];
                child_files_ids.Add(_fid);
            }
            reader.Close();
            return tr_file_id;
        }

        /// <summary>
        /// Reads the status and state of one row into the ref arguments. If the id is missing, they
        /// keep the caller's values.
        /// </summary>
        public void get_doc_proc_status_by_id(long _id, ref uint _doc_status, ref uint _doc_state)
        {
            NpgsqlDataReader reader = null;
            this.db_conn.do_exec_query("SELECT doc_proc_status,doc_internal_state FROM s_4512_files"+
                " WHERE file_id = " + _id.ToString(), out reader);
                
            if (reader.Read())
            {
                _doc_status = (uint)(int)reader["doc_proc_status"];
                _doc_state = (uint)(int)reader["doc_internal_state"];
            }
            reader.Close();

        }
        /// <summary>
        /// Returns the stored numeric doc_type, or 0 for a missing row or a NULL column. These are
        /// the values get_out_doc_type produces.
        /// </summary>
        public int get_doc_out_type_by_id(long _id)
        {
            int res = 0;
            NpgsqlDataReader reader = null;
            this.db_conn.do_exec_query("SELECT doc_type FROM s_4512_files" +
                " WHERE file_id = " + _id.ToString(), out reader);

            if (reader.Read() && reader["doc_type"] != DBNull.Value)
            {
                res = (int)reader["doc_type"];
            }
            reader.Close();
            return res;
        }
        
        /// <summary>
        /// Matches a receipt to the incoming head document it refers to. Candidates share the name
        /// hash and are at or beyond TR_OUT; when a reference date is given, they must also have
        /// been formed on that day. Their names without extension must equal the reference name.
        /// Sizes are compared unless the stored file is .ARJ or either size is not positive. A
        /// single same-size match wins outright, several same-size matches give the last of them,
        /// and otherwise the last name match is returned. 0 means no match.
        /// </summary>
        public long find_inwork_docs_id_by_name(string short_f_name, DateTime doc_ref_dt, long doc_ref_size_bt)
        {
            int file_id = 0;
            int file_id_with_equal_size = 0;
            string uppRefName = Path.GetFileNameWithoutExtension(short_f_name).ToUpper();
            int hash_32 = FnsDbFactoryBase._hash32(uppRefName);
            NpgsqlDataReader reader = null;
            //было всавлено (без ограничения на дату или диапазон id) количество найденных файлов если >1 имя_хэш32 то прерывалось == находит сам себя
            //(иначе были возможны одинаковые имена в разные дни + проблемы с транзакциями, если в одну секунду и вставили и тут нашли=оба join до вставки или 2 после ВСТ)
            if (doc_ref_dt == DateTime.MinValue)
                this.db_conn.do_exec_query("SELECT file_id, doc_date, f_short_name, f_size FROM s_4512_files WHERE _fname_hash32=" + hash_32.ToString() +
                    " AND doc_internal_state >= " + ((uint)CE4512DocState.DOC_PROC_STATE_TR_OUT).ToString() + " AND is_sub_file= false AND io_type= " + ((int)EDocIOType.DOC_IN).ToString() +
                    " ORDER BY file_id", out reader);
            else
                this.db_conn.do_exec_query("SELECT file_id, doc_date, f_short_name, f_size FROM s_4512_files WHERE _fname_hash32=" + hash_32.ToString() +
                    " AND doc_internal_state >= " + ((uint)CE4512DocState.DOC_PROC_STATE_TR_OUT).ToString() + " AND date(doc_date) = " + sql_utils.DateTime_ToSqlDateStr(doc_ref_dt, true) +
                    " AND is_sub_file= false AND io_type= " + ((int)EDocIOType.DOC_IN).ToString() + " ORDER BY file_id", out reader);


            // join_doc_count counts all name matches, and join_doc_count_with_the_same_size only
            // those whose size also matched. Rows are read in file_id order, so file_id always
            // holds the last match seen.
            int join_doc_count = 0;//кол-во найденных
            int join_doc_count_with_the_same_size = 0;//кол-во найденных По РАЗМЕРУ ТОЖЕ

            while (reader.Read())
            {
                DateTime doc_dt = (DateTime)reader["doc_date"];
                string _fname = reader["f_short_name"] as string;
                string _ext = Path.GetExtension(_fname).ToUpper();
                _fname = Path.GetFileNameWithoutExtension(_fname).ToUpper();
                int _size = (int)reader["f_size"];
                
                if (_fname == uppRefName && _fname !="")
                {
                    // && binds tighter than ||. This branch is taken when no reference date was
                    // given, or when the stored date has no time part and falls on the reference
                    // day.
                    if (doc_dt.Date == doc_dt && doc_dt.Date== doc_ref_dt.Date || doc_ref_dt==DateTime.MinValue)//проверяем даты
                    {
                       
                            // An empty name was already excluded above, so every row reaching this
                            // point counts as a match in one of the two sub-branches.
                            if (_ext != ".ARJ" && doc_ref_size_bt >0 && _size>0)
                            {
                                if (doc_ref_size_bt == _size)
                                {
                                    file_id = (int)reader["file_id"];
                                    join_doc_count++;
                                    file_id_with_equal_size = file_id;
                                    join_doc_count_with_the_same_size++;
                                }
                                else
                                {
                                    join_doc_count++;
                                    file_id = (int)reader["file_id"];

                                }
                            }
                            else
                            {
                                file_id = (int)reader["file_id"];
                                join_doc_count++;
                            }
                    }
                    else//если только имя нашлось
                    {
                        // Here a stored date that carries a time gets a size comparison only when
                        // it equals the reference date-time exactly. Otherwise the row still
                        // counts as a match by name alone.
                        if (doc_dt == doc_ref_dt)//если равны хд
                        {
                            if (doc_ref_size_bt > 0 && _size > 0 && doc_ref_size_bt == _size)
                            {
                                join_doc_count++;
                                file_id = (int)reader["file_id"];
                                file_id_with_equal_size = file_id;
                                join_doc_count_with_the_same_size++;

                            }
                            else
                            {
                                join_doc_count++;
                                file_id = (int)reader["file_id"];
                            }

                        }else{
                            join_doc_count++;
                            file_id = (int)reader["file_id"];
                        }
                    }
                }
            }
            reader.Close();

            // For example, three name matches of which one has the same size return that one, with
            // no warning.
            if (join_doc_count_with_the_same_size == 1)
                return file_id_with_equal_size;

            // With two or more same-size matches, the count and the id switch to the same-size
            // set. With none, the plain count is used, so two name-only matches log "найдено 2"
            // and return the later one.
            int jdp= join_doc_count;
            if (join_doc_count_with_the_same_size > 0)
            {
                jdp = join_doc_count_with_the_same_size;
                file_id = file_id_with_equal_size;
            }
            // Zero matches also log a warning and return 0.
            if (jdp != 1)
            {
                string mst_pr = "Поиск ЭС " + short_f_name + " c датой формирования-" + doc_ref_dt.ToString();
                if(doc_ref_size_bt>0)
                    mst_pr += ", размером-" + doc_ref_size_bt.ToString()+" бт";

                // The warning can be muted through a static flag of Cb4512InContext.
                if (!cb_workflow.Cb4512InContext.suspend_kvit_no_db_warning)
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, mst_pr+", найдено "+ jdp.ToString() + " совпадений...", "").log();
            }
            return file_id;
        }

        /// <summary>
        /// Stores an incoming receipt row and applies its result to whatever it refers to. Archive
        /// notifications find the transport file by name and OR their status into each document
        /// listed for it. Document receipts find the head document by name and size, OR the status
        /// into it and its sub-files, and close the document once the collected bits settle its
        /// outcome. The two change flags record which views were affected.
        /// </summary>
        public void register_inkvit_file_db(Doc4512Requistes kvit_req)
        {
            kvit_req._db_cache_id = this.db_conn.get_seq_and_incr("s_4512_files_id_seq");

            // Texts and paths are passed as named parameters :param01 to :param05, in array order.
            // str_doc_req_2 is inserted as a literal between quotes.
            this.db_conn.do_command_query_par("INSERT INTO s_4512_files("+
                "file_id, str_doc_req_act, f_short_name, tr_short_name, f_size, f_path,f_path_cache, io_type, doc_internal_type, doc_proc_status,"+
                "str_proc_status, str_proc_status_long ,_fname_hash32, doc_date, dt_create)"+
                "VALUES(" + kvit_req._db_cache_id.ToString() + ",'" + kvit_req.str_doc_req_2 + "', :param05," + sql_utils.StrOrNull(kvit_req.tran_short_f_name) + "," + kvit_req.f_size.ToString() +
                ", :param01, :param02, "+((int)this.io_type).ToString() + ", " + ((int)kvit_req.doc_internal_type).ToString() + "," + kvit_req.doc_proc_status.ToString() +
                 ", :param03,:param04, " + kvit_req._fname_hash.ToString() + "," + sql_utils.DateTime_ToSqlDateTimeStr(kvit_req.dt_doc, false) + "," + sql_utils.DateTime_ToSqlDateTimeStr(kvit_req.dt_create, true) + ")",
                 new string[] { Path.GetDirectoryName(kvit_req.full_file_name), Path.GetDirectoryName(kvit_req.full_file_name),kvit_req.str_proc_status,kvit_req.str_proc_status_long, kvit_req.short_file_name });

            long in_work_id = 0;

            // This block handles the archive-level notifications from CB, FNS and FTS.
            if (kvit_req.doc_internal_type == EDoc4512InternalType.DOC_TYPE_4512_UV_CB_TRAN
                || kvit_req.doc_internal_type == EDoc4512InternalType.DOC_TYPE_4512_UV_FNS_TRAN
                || kvit_req.doc_internal_type == EDoc4512InternalType.DOC_TYPE_4512_UV_FTS_TRAN)
            {
                List<long> child_ids;

                // When no archive matches, or the archive has no documents in work, the receipt
                // row stays unlinked.
                in_work_id = find_inwork_tran_id_by_name(kvit_req.kvit_param_ref_doc_f_name, out child_ids);
                if (in_work_id == 0 || child_ids.Count == 0)
                    return;
                // The in-work flag is set as soon as an archive with documents is found, before
                // any update runs.
                this.global_flag_was_change_at_in_work = true;
                if (kvit_req.doc_internal_type == EDoc4512InternalType.DOC_TYPE_4512_UV_CB_TRAN)
                {
                    if(kvit_req.dt_doc != DateTime.MinValue)
                        for (int i = 0; i < child_ids.Count; i++)
                        {
                            this.db_conn.do_command_query(" UPDATE s_4512_files SET " +
                            " evt_time_cb = " + sql_utils.DateTime_ToSqlDateTimeStr(kvit_req.dt_doc, true) +
                            " WHERE file_id =" + child_ids[i].ToString());
                        }
                }

                // Each listed id gets the bit through add_doc_proc_stat_flag without
                // add_sub_files, so rows that are not in the list keep their status.
                for (int i = 0; i < child_ids.Count; i++)
                {
                    this.add_doc_proc_stat_flag(child_ids[i], kvit_req.doc_proc_status);

                }
                // The archive's kvit_time is written only when the notification carried a date.
                if (kvit_req.dt_doc != DateTime.MinValue)
                    this.db_conn.do_command_query(" UPDATE s_4512_tr_files SET " +
                        " kvit_time =  " + sql_utils.DateTime_ToSqlDateStr_auto(kvit_req.dt_doc, true) +
                        " WHERE tr_file_id=" + in_work_id.ToString());


                // In this case the receipt's ems_root_id holds a tr_file_id, not a file_id.
                this.db_conn.do_command_query("UPDATE s_4512_files SET ems_root_id = " + in_work_id.ToString() + " WHERE file_id =" + kvit_req._db_cache_id.ToString());

            }//квитанция о приеме АРХИВА от ЦБ,ФНС,ФТС
            // This block handles the document-level receipts: FNS acceptance, FNS delivery and FTS
            // acceptance.
            if (kvit_req.doc_internal_type == EDoc4512InternalType.DOC_TYPE_4512_KVIT_FNS_FE
                || kvit_req.doc_internal_type == EDoc4512InternalType.DOC_TYPE_4512_KVIT_FNS_N
                || kvit_req.doc_internal_type == EDoc4512InternalType.DOC_TYPE_4512_KVIT_FTS_FE)
            {

                DateTime search_dt = kvit_req.kvit_param_ref_doc_dt_time;
                //поиск без даты, только по имени и размеру
                search_dt = DateTime.MinValue;

                // A size of 0, as when the receipt has no SIZE_ES, turns the size comparison off.
                in_work_id = find_inwork_docs_id_by_name(kvit_req.kvit_param_ref_doc_f_name, search_dt, kvit_req.kvit_param_ref_doc_f_size);
                
                if (in_work_id > 0)
                {
                    this.db_conn.do_command_query(" UPDATE s_4512_files SET " +
                        " ems_root_id=" + in_work_id.ToString() + " WHERE file_id=" + kvit_req._db_cache_id.ToString());


                    uint doc_stt= 0, doc_status = 0;
                    this.get_doc_proc_status_by_id(in_work_id,ref doc_status,ref doc_stt);
                    // Unlike archive notifications, here the bit is OR-ed into the head and all
                    // its sub-files.
                    this.add_doc_proc_stat_flag(in_work_id, kvit_req.doc_proc_status, true);
                    if (kvit_req.dt_doc != DateTime.MinValue)
                    {
                        if (kvit_req.doc_internal_type == EDoc4512InternalType.DOC_TYPE_4512_KVIT_FNS_FE
                             || kvit_req.doc_internal_type == EDoc4512InternalType.DOC_TYPE_4512_KVIT_FNS_N)
                        {
                            this.db_conn.do_command_query(" UPDATE s_4512_files SET " +
                                " evt_time_fns = " + sql_utils.DateTime_ToSqlDateStr_auto(kvit_req.dt_doc, true) +
                                " WHERE file_id =" + in_work_id.ToString() + " OR ( ems_root_id= "+
                                in_work_id.ToString()+" AND is_sub_file )");
                        }
                        if (kvit_req.doc_internal_type == EDoc4512InternalType.DOC_TYPE_4512_KVIT_FTS_FE)
                        {
                            this.db_conn.do_command_query(" UPDATE s_4512_files SET " +
                                " evt_time_fts = " + sql_utils.DateTime_ToSqlDateStr_auto(kvit_req.dt_doc, true) +
                                " WHERE file_id =" + in_work_id.ToString() + " OR ( ems_root_id= " +
                                in_work_id.ToString() + " AND is_sub_file )");
                        }
                    }
                    // The status is read again after the update, so the decision below sees the
                    // new bit together with the bits from earlier receipts.
                    uint doc_cur__status = 0;
                    this.get_doc_proc_status_by_id(in_work_id, ref doc_cur__status,ref doc_stt);

                    // Only documents still in TR_OUT can be closed here. For any other state the
                    // receipt only marks the closed view as changed.
                    if (doc_stt == (uint)CE4512DocState.DOC_PROC_STATE_TR_OUT)
                    {
                        bool was_changed = false;
                        int doc_type_out = this.get_doc_out_type_by_id(in_work_id);
                        // Types 1 and 3 close only when both the FNS delivery bit and the FTS
                        // acceptance bit are present. For example, after an FNS delivery receipt
                        // the mask holds only RECV and the document stays open; a later FTS
                        // acceptance adds FTS_DOC_STATUS_OK and closes it.
                        if (doc_type_out == 1 || doc_type_out == 3)
                        {
                            if ((doc_cur__status & (uint)CE4512DocProcStatus.DOC4512_FNS_DOC_STATUS_RECV) > 0
                                 && (doc_cur__status & (uint)CE4512DocProcStatus.DOC4512_FTS_DOC_STATUS_OK) > 0)
                                was_changed = true;
                        }
                        // Types 2 and 4 need only the FNS acceptance bit.
                        if (doc_type_out == 2 || doc_type_out == 4)
                        {
                            if ((doc_cur__status & (uint)CE4512DocProcStatus.DOC4512_FNS_DOC_STATUS_OK) > 0)
                                was_changed = true;
                        }
                        // Any FNS or FTS rejection closes the document, whatever its type.
                        if ((doc_cur__status & (uint)CE4512DocProcStatus.DOC4512_FNS_DOC_STATUS_BAD) > 0
                            || (doc_cur__status & (uint)CE4512DocProcStatus.DOC4512_FTS_DOC_STATUS_BAD) > 0)
                            was_changed = true;

                        // change_doc_state closes the head and its sub-files together.
                        if (was_changed)
                        {
                            change_doc_state(in_work_id, (uint)CE4512DocState.DOC_PROC_STATE_CLOSED);
                            this.global_flag_was_change_at_closed = true;
                        }
                        this.global_flag_was_change_at_in_work = true;
                        return;
                    }
                    else
                        this.global_flag_was_change_at_closed = true;
                }
            }
        }

        /// <summary>
        /// Registers an outgoing document group. Ids are drawn from the sequence for the head and
        /// each sub-file, the head and sub-file rows are inserted with f_path_cache set to
        /// cache_out_doc_dir, and the files are then moved there. A group with
        /// DOC4512_IS_PRECHECK_ERROR gets an error group id; when cache_out_errors can be created,
        /// each file is also copied there and each row gets f_path_input_error. In both cases the
        /// error texts are written to every row.
        /// </summary>
        public void register_doc_file_db(Doc4512Requistes doc_req, string cache_out_doc_dir, string cache_out_errors, uint r_foiv_type)
        {

            // The head id is kept in _doc_id, which every sub-file row stores as its ems_root_id.
            doc_req._db_cache_id = this.db_conn.get_seq_and_incr("s_4512_files_id_seq");
            long _doc_id = doc_req._db_cache_id;
            

            string err_us_dir = "";
            
            // The error group id comes from its own sequence. A cache_out_errors of "" means no
            // error copies are made.
            if ((doc_req.doc_proc_status & (uint)CE4512DocProcStatus.DOC4512_IS_PRECHECK_ERROR) > 0)//отправим копию для НСИ  - только головные
            {
                doc_req.err_group_id = (int)this.db_conn.get_seq_and_incr("f4512_err_group_id");

                if (cache_out_errors != "" && this._check_and_create_dir(cache_out_errors))//подготовим каталог для архива ошибок
                    err_us_dir = cache_out_errors;
            }
                
            // Sub-files take the head's error group and get ids drawn right after the head's.
            for (int i = 0; i < doc_req.sub_files.Count; i++)
                {
                    if (doc_req.err_group_id > 0) //разделим группы ошибок в RAW-копии
                        doc_req.sub_files[i].err_group_id = doc_req.err_group_id;

                    doc_req.sub_files[i]._db_cache_id = this.db_conn.get_seq_and_incr("s_4512_files_id_seq");
                }


            // The head is inserted with ems_root_id NULL and is_sub_file false. :param01 is the
            // source directory, :param02 the cache directory and :param03 the short name.
            this.db_conn.do_command_query_par("INSERT INTO s_4512_files("+
                "file_id, str_doc_req, str_doc_req_act, f_short_name,f_size, f_path,f_path_cache, io_type, doc_internal_type, doc_type, doc_internal_state, doc_proc_status, err_group_id,"+
                "ems_root_id, _fname_hash32, is_sub_file, doc_date, dt_create, _ps_name_hash32, epvv_send_mode)"+
                "VALUES(" + doc_req._db_cache_id.ToString() + "," + sql_utils.StrOrNull(doc_req.str_doc_req_unk) + "," + sql_utils.StrOrNull(doc_req.str_doc_req_2) + ", :param03," + doc_req.f_size.ToString() +
                ", :param01,:param02, " + ((int)this.io_type).ToString() + ", " + ((int)doc_req.doc_internal_type).ToString() + "," + sql_utils.IntOrNull(doc_req.doc_type) + ", " + doc_req.doc_state.ToString() + "," + doc_req.doc_proc_status.ToString() +
                "," + sql_utils.IntOrNull(doc_req.err_group_id)+", NULL, " + doc_req._fname_hash.ToString() + ",false, " + sql_utils.DateTime_ToSqlDateTimeStr(doc_req.dt_doc, false) + "," +
                sql_utils.DateTime_ToSqlDateTimeStr(doc_req.dt_create, true) + "," + sql_utils.IntOrNull(doc_req._ps_name_hash) +","+ r_foiv_type.ToString() + ")",
                new string[] { Path.GetDirectoryName(doc_req.full_file_name) ,
                cache_out_doc_dir, doc_req.short_file_name});

                // Sub-file rows point to the head through ems_root_id and have is_sub_file true,
                // the group shape the other queries use.
                for (int i = 0; i < doc_req.sub_files.Count; i++)
                {
                    Doc4512Requistes sub_req = doc_req.sub_files[i];

                    this.db_conn.do_command_query_par("INSERT INTO s_4512_files("+
                    "file_id, str_doc_req, str_doc_req_act, f_short_name,f_size, f_path,f_path_cache, io_type,"+
                    "doc_internal_type, doc_type, doc_internal_state, doc_proc_status, err_group_id, ems_root_id, _fname_hash32, "+
                    "is_sub_file, doc_date, dt_create, _ps_name_hash32, epvv_send_mode)" +
                    "VALUES(" + sub_req._db_cache_id.ToString() + "," + sql_utils.StrOrNull(sub_req.str_doc_req_unk) + "," 
                    + sql_utils.StrOrNull(sub_req.str_doc_req_2) + ", :param03," + sub_req.f_size.ToString() +
                    ", :param01,:param02, " + ((int)this.io_type).ToString() + ", " + ((int)sub_req.doc_internal_type).ToString() + "," +
                    sql_utils.IntOrNull(sub_req.doc_type) + ", " + sub_req.doc_state.ToString() + "," + sub_req.doc_proc_status.ToString() +
                    "," + sql_utils.IntOrNull(sub_req.err_group_id) +
                    ", " + _doc_id.ToString() + ", " + sub_req._fname_hash.ToString() + ",true, " +
                    sql_utils.DateTime_ToSqlDateTimeStr(sub_req.dt_doc, false) + "," +
                    sql_utils.DateTime_ToSqlDateTimeStr(sub_req.dt_create, true) + "," +
                    sql_utils.IntOrNull(sub_req._ps_name_hash) + "," + r_foiv_type.ToString() + ")",
                    new string[] { Path.GetDirectoryName(sub_req.full_file_name),
                    cache_out_doc_dir, sub_req.short_file_name});

                   
                }
//============ перемещаеом в подкаталоги файлы опобработанные + файлы с ошибками =

                string new_ful_f_name = Path.Combine(cache_out_doc_dir, doc_req.short_file_name);
                // File.Move without an overwrite argument throws when the target already exists.
                // _actual_location is updated only after a move succeeds.
                File.Move(doc_req._actual_location, new_ful_f_name);
                doc_req._actual_location = new_ful_f_name;
                for (int i = 0; i < doc_req.sub_files.Count; i++)
                {
                    new_ful_f_name = Path.Combine(cache_out_doc_dir, doc_req.sub_files[i].short_file_name);
                    File.Move(doc_req.sub_files[i]._actual_location, new_ful_f_name);
                    doc_req.sub_files[i]._actual_location = new_ful_f_name;

                }
                /***********************************************/
                if ((doc_req.doc_proc_status & (uint)CE4512DocProcStatus.DOC4512_IS_PRECHECK_ERROR) > 0)//отправим копию для НСИ  - только головные
                {
                    // Error copies are made from the new cache location, after the move.
                    if (err_us_dir != "")
                    {
                        string err_f_full = Path.Combine(err_us_dir, doc_req.short_file_name);
                        this._safe_copy(doc_req._actual_location, err_f_full);
                        for (int i = 0; i < doc_req.sub_files.Count; i++)
                        {
                            err_f_full = Path.Combine(err_us_dir, doc_req.sub_files[i].short_file_name);
                            this._safe_copy(doc_req.sub_files[i]._actual_location, err_f_full);
                        }
                        this.db_conn.do_command_query_par("UPDATE s_4512_files SET str_proc_status = :param01, str_proc_status_long = "+
                            ":param02, f_path_input_error= :param03" +
                            " WHERE file_id=" + doc_req._db_cache_id.ToString(), new string[] { doc_req.str_proc_status, doc_req.str_proc_status_long, 
                            err_us_dir });

                        for (int i = 0; i < doc_req.sub_files.Count; i++)
                        {
                            Doc4512Requistes sub_req = doc_req.sub_files[i];
                            this.db_conn.do_command_query_par("UPDATE s_4512_files SET str_proc_status = :param01, str_proc_status_long = " +
                                ":param02, f_path_input_error= :param03" +
                                " WHERE file_id=" + sub_req._db_cache_id.ToString(), new string[] {
                                sub_req.str_proc_status, sub_req.str_proc_status_long, err_us_dir });
                        }

                    }
                    else//не будем разделять ошибки в отдельных подкаталогах 
                    {
                        // Without an error directory only the texts are written, and this method
                        // leaves f_path_input_error unset.
                        this.db_conn.do_command_query_par("UPDATE s_4512_files SET str_proc_status = :param01, str_proc_status_long = "+
                            ":param02   WHERE file_id=" + doc_req._db_cache_id.ToString(), new string[] { doc_req.str_proc_status, doc_req.str_proc_status_long});

                        for (int i = 0; i < doc_req.sub_files.Count; i++)
                        {
                            Doc4512Requistes sub_req = doc_req.sub_files[i];
                            this.db_conn.do_command_query_par("UPDATE s_4512_files SET str_proc_status = :param01, str_proc_status_long = "+
                                ":param02   WHERE file_id=" + sub_req._db_cache_id.ToString(), new string[] {
                                sub_req.str_proc_status, sub_req.str_proc_status_long});
                        }
                    }
                }
        }

        /// <summary>
        /// Given a PS document, lists the DC documents created on the reference day whose
        /// _ps_name_hash32 equals the PS name hash (see read_file_specs), that are still TO_SEND
        /// and have no error group, together with their short names. A zero hash returns empty
        /// lists. Matching is by hash alone; names are not compared.
        /// </summary>
        public void find_out_DC_array_by_PS(Doc4512Requistes doc_req, out List<long> dc_ids, out List<string> related_f_names)
        {
            related_f_names = new List<string>();
            dc_ids = new List<long>();

            if (doc_req._fname_hash == 0)
                return;

            NpgsqlDataReader reader = null;
            
            // The day searched is the reference date, so a fixed actual_dt changes which day is
            // used.
            this.db_conn.do_exec_query("SELECT file_id FROM s_4512_files WHERE _ps_name_hash32 =  "+ 
                doc_req._fname_hash.ToString() +" AND date( dt_create ) =" + sql_utils.DateTime_ToSqlDateStr(this.get_reference_date(), true)+ 
                " AND doc_internal_state = "+ ((uint)CE4512DocState.DOC_PROC_STATE_TO_SEND).ToString()+" AND err_group_id IS NULL ORDER BY file_id ", out reader);

            while (reader.Read())
            {
                dc_ids.Add((int)reader["file_id"]);
            }
            reader.Close();

            // dc_ids can also hold sub-file ids, because sub-files carry the same _ps_name_hash32.
            // For those ids this query finds no head row, so related_f_names can be shorter than
            // dc_ids.
            for(int i=0; i < dc_ids.Count; i++)
            {
                this.db_conn.do_exec_query("SELECT DISTINCT f_short_name FROM s_4512_files WHERE file_id =" + dc_ids[i].ToString()+" AND NOT is_sub_file",
                    out reader);
                while (reader.Read())
                {
                    related_f_names.Add(reader["f_short_name"] as string);
                }
                reader.Close();
            }

        }

        /// <summary>
        /// Reports whether a head with the same name, compared without extension and ignoring case,
        /// was created in the last 30 minutes of the real clock. The reference date is not used
        /// here.
        /// </summary>
        public bool check_for_db_doubles_pre_insert(Doc4512Requistes doc_req)
        {
            bool was_find = false;
            // The window is 30 minutes back from DateTime.Now, compared against dt_create.
            DateTime cur_dt = DateTime.Now.AddMinutes(-30);
            NpgsqlDataReader reader = null;
            //найдем аналогичный головной файл
            string tmp_f_name = Path.GetFileNameWithoutExtension(doc_req.short_file_name).ToUpper();
            this.db_conn.do_exec_query("SELECT f_short_name FROM s_4512_files WHERE _fname_hash32 = " + doc_req._fname_hash.ToString()+
                 " AND is_sub_file = false"+
                 " AND dt_create > " + sql_utils.DateTime_ToSqlDateTimeStr(cur_dt, true) +
                " ORDER BY file_id DESC", out reader);
            while (reader.Read())
            {
                if (Path.GetFileNameWithoutExtension(reader["f_short_name"] as string).ToUpper()==tmp_f_name)
                {
                    was_find = true;
                    break;
                }

            }
            reader.Close();
            return was_find;
        }

        /// <summary>
        /// Lists earlier heads with the same name created on the reference day that are still
        /// TO_SEND or NOT_SET, skipping this document's own row, up to limit matches. Rows are read
        /// newest first and inserted at index 0, so the three lists come out oldest first and stay
        /// aligned by index. A NULL archive name becomes "".
        /// </summary>
        public void check_for_db_doubles(Doc4512Requistes doc_req,out List<long> _ids, out List<DateTime> dt_times, out List<string> archs, int limit = 10)
        {
            _ids = new List<long>();
            dt_times = new List<DateTime>();
            archs = new List<string>();
            NpgsqlDataReader reader = null;
            //найдем аналогичный головной файл
            string tmp_f_name = Path.GetFileNameWithoutExtension(doc_req.short_file_name).ToUpper();
            this.db_conn.do_exec_query("SELECT file_id,f_short_name, tr_short_name, dt_create FROM s_4512_files WHERE _fname_hash32 = " + doc_req._fname_hash.ToString() +
                 " AND is_sub_file = false" +
                " AND file_id != " + doc_req._db_cache_id.ToString()+
                " AND date( dt_create ) =" + sql_utils.DateTime_ToSqlDateStr(this.get_reference_date(), true)+
                " AND (doc_internal_state = "+ ((uint)CE4512DocState.DOC_PROC_STATE_TO_SEND).ToString() +
                " OR doc_internal_state = " + ((uint)CE4512DocState.DOC_PROC_STATE_NOT_SET).ToString()+") ORDER BY file_id DESC", out reader);
            // The limit counts only name matches, not rows read, because _ids grows only on a
            // match.
            while (reader.Read()&&_ids.Count<limit)
            {
                if (Path.GetFileNameWithoutExtension(reader["f_short_name"] as string).ToUpper() == tmp_f_name)
                {
                    _ids.Insert(0,(int)reader["file_id"]);
                    dt_times.Insert(0,(DateTime)reader["dt_create"]);
                    if (reader["tr_short_name"] != DBNull.Value)
                    {
                        archs.Insert(0, reader["tr_short_name"] as string);
                    }
                    else
                        archs.Insert(0, "");
                }

            }
            reader.Close();

        }

        /// <summary>
        /// Sets the state of a head and its sub-files in one update.
        /// </summary>
        public void change_doc_state(long _id, uint _new_state)
        {
            this.db_conn.do_command_query("UPDATE s_4512_files SET doc_internal_state= " + _new_state.ToString() +
                " WHERE file_id ="+_id.ToString()+" OR (ems_root_id ="+_id.ToString()+" AND is_sub_file )");
        }

        /// <summary>
        /// ORs add_flag into doc_proc_status inside SQL, so bits set by other receipts are kept.
        /// With add_sub_files the group's sub-files get the flag too.
        /// </summary>
        public void add_doc_proc_stat_flag(long id, uint add_flag, bool add_sub_files=false)
        {
            if (add_sub_files)
            {
                this.db_conn.do_command_query("UPDATE s_4512_files SET " +
                     "doc_proc_status =  doc_proc_status | " + add_flag.ToString() +
                     " WHERE file_id =" + id.ToString()+" OR (ems_root_id ="+ id.ToString()+" AND is_sub_file )");
            }
            else
            {
                this.db_conn.do_command_query("UPDATE s_4512_files SET " +
                         "doc_proc_status =  doc_proc_status | " + add_flag.ToString() +
                         " WHERE file_id =" + id.ToString() );
            }
        }

        /// <summary>
        /// Clears bit 3 of doc_proc_status on every row, then advances all three view sequences.
        /// Any failure is logged and gives false.
        /// </summary>
        public bool service_clear_all_del_flag()
        {
            try
            {
                // (1 << 28) - 1 - (1 << 3) = 268435455 - 8 = 268435447. The mask keeps bits 0 to
                // 27 except bit 3, so it also clears bits 28 and above.
                uint _bit_del = (1 << 28) - 1 - (1 << 3);
                this.db_conn.do_command_query("UPDATE s_4512_files SET " +
               "doc_proc_status= doc_proc_status & " + _bit_del.ToString());

                this.db_conn.get_seq_and_incr("f4512_sending_state_seq");
                this.db_conn.get_seq_and_incr("f4512_inwork_state_seq");
                this.db_conn.get_seq_and_incr("f4512_archive_state_seq");
            }
            catch (System.Exception e)
            {
                new REvent(e).log();
                return false;
            }
            return true;
        }
        /// <summary>
        /// Works like service_clear_all_del_flag but clears bit 0 instead, also for every row and
        /// followed by the same three sequence advances.
        /// </summary>
        public bool service_clear_all_temporary_flag()
        {
            try
            {
                // 268435455 - 1 = 268435454 keeps bits 1 to 27.
                uint _bit_del = (1 << 28) - 1 - (1 << 0);
                this.db_conn.do_command_query("UPDATE s_4512_files SET " +
               "doc_proc_status= doc_proc_status & " + _bit_del.ToString());

                this.db_conn.get_seq_and_incr("f4512_sending_state_seq");
                this.db_conn.get_seq_and_incr("f4512_inwork_state_seq");
                this.db_conn.get_seq_and_incr("f4512_archive_state_seq");
            }
            catch (System.Exception e)
            {
                new REvent(e).log();
                return false;
            }
            return true;
        }
        /// <summary>
        /// Clears the given bits on rows whose file_id lies between id_min and id_max, inclusive.
        /// Bits 28 and above are cleared as well. No sequence is advanced here.
        /// </summary>
        public void clear_doc_proc_stat_flag(long id_min, long id_max, uint _del_flag)
        {
            // For example, _del_flag 4 gives 268435455 & ~4 = 268435451.
            uint _bit_del= ((1 << 28) - 1) & ~_del_flag;
            this.db_conn.do_command_query("UPDATE s_4512_files SET " +
                "doc_proc_status= doc_proc_status & "+_bit_del.ToString() +
                " WHERE file_id >= " + id_min.ToString() + " AND file_id <= " + id_max.ToString());
        }

        /// <summary>
        /// Marks the listed rows as pre-check errors, with the given texts and an error group. A
        /// group_id of 0 draws a new group id, passes it back through the ref argument and always
        /// allows backup copies. An existing group is copied only when make_err_backup is true.
        /// With a usable err_dir, each file is copied from its cache path and f_path_input_error is
        /// set.
        /// </summary>
        public void upload_error_info(List<long> id_s, string err_text_long, string err_text_short, ref int group_id, bool make_err_backup, string err_dir)
        {
            bool was_new_group = true;
            // Callers that pass the returned group_id back on later calls keep adding rows to the
            // same group.
            if (group_id == 0)
                group_id = (int)this.db_conn.get_seq_and_incr("f4512_err_group_id");
            else
                was_new_group = make_err_backup;//для группы ошибок - сохраняем отдельно - один РАЗ

            NpgsqlDataReader reader = null;
            for (int i = 0; i < id_s.Count; i++)
            {
                this.db_conn.do_exec_query("SELECT doc_proc_status, f_short_name, f_path_cache FROM s_4512_files WHERE file_id = " + id_s[i].ToString(), out reader);
                if (reader.Read())
                {
                    string full_cache_f_name = "";
                    string short_src_f_name = "";
                    // The existing bits are read and combined with DOC4512_IS_PRECHECK_ERROR in
                    // C#, then written back as a whole value.
                    uint new_doc_status = (uint)(int)reader["doc_proc_status"];
                    new_doc_status |= (uint)CE4512DocProcStatus.DOC4512_IS_PRECHECK_ERROR;
                    if (reader["f_path_cache"] != DBNull.Value)
                    {
                        full_cache_f_name = reader["f_path_cache"] as string;
                        // The cache path is joined with a backslash. When f_path_cache is NULL the
                        // path stays "", so the copy below fails and is logged.
                        full_cache_f_name += "\\";
                        short_src_f_name = reader["f_short_name"] as string;
                        full_cache_f_name += short_src_f_name;
                    }

                    // The reader is closed before any further command is run on the same
                    // connection; the else branch closes it too.
                    reader.Close();
                    if (was_new_group)
                    {
                        // An err_dir that cannot be created is reset to "", and that holds for the
                        // remaining ids of this call.
                        if (err_dir != "" && !this._check_and_create_dir(err_dir))
                            err_dir = "";

                        
                        if (err_dir != "")
                        {
                            this._check_and_create_dir(err_dir);
                            this._safe_copy(full_cache_f_name, Path.Combine(err_dir, short_src_f_name));
                            this.db_conn.do_command_query_par("UPDATE s_4512_files SET err_group_id=" + group_id.ToString() + ",  doc_proc_status= " + new_doc_status.ToString() +
                            ", f_path_input_error = :param01, str_proc_status=:param02, str_proc_status_long=:param03"+
                            " WHERE file_id=" + id_s[i].ToString(),new string[] { err_dir, err_text_short, err_text_long });
                        }
                        else
                            this.db_conn.do_command_query_par("UPDATE s_4512_files SET err_group_id=" + group_id.ToString() + ",  doc_proc_status= " + new_doc_status.ToString() +
                           ", str_proc_status=:param01, str_proc_status_long=:param02" +
                           " WHERE file_id=" + id_s[i].ToString(), new string[] {  err_text_short, err_text_long });

                    }
                    else
                        this.db_conn.do_command_query_par("UPDATE s_4512_files SET err_group_id=" + group_id.ToString() + ",  doc_proc_status= " + new_doc_status.ToString() +
                            ", str_proc_status=:param01,str_proc_status_long=:param02" +
                            " WHERE file_id=" + id_s[i].ToString(), new string[] { err_text_short, err_text_long });
                }
                else
                    reader.Close();
            }
        }

        #region Properties

        /// <summary>
        /// Static copy of DOC_MAX_FSIZE, 5242880 bytes.
        /// </summary>
        static long max_elem_arch_size_bt = Doc4512DbFactory.DOC_MAX_FSIZE;

        #endregion
        /// <summary>
        /// Replaces the reference date-time used by get_reference_date and get_reference_date_time
        /// for all later calls on this instance.
        /// </summary>
        public void set_new_actual_dt(DateTime _new_dt)
        {
            this.actual_dt = _new_dt;
        }
        /// <summary>
        /// Set by register_inkvit_file_db when a receipt touched documents in work. This class
        /// never resets it, so it reports changes since construction.
        /// </summary>
        public bool get_in_work_state_changed
        {
            get { return this.global_flag_was_change_at_in_work; } 
        }
        /// <summary>
        /// Set when a receipt closed a document, or matched one that was no longer in TR_OUT. Like
        /// the in-work flag, it is never cleared here.
        /// </summary>
        public bool get_closed_state_changed
        {
            get { return this.global_flag_was_change_at_closed; }
        }
        //====================== fields of class ===========================//
        protected PsDb db_conn;
        
        /// <summary>
        /// Written into io_type of every row that the register methods insert.
        /// </summary>
        protected EDocIOType io_type = EDocIOType.DOC_IN;

        /// <summary>
        /// Null means the clock decides the reference date.
        /// </summary>
        private DateTime? actual_dt = null;

        /// <summary>
        /// Only register_inkvit_file_db writes this flag, and it only ever sets it to true.
        /// </summary>
        bool global_flag_was_change_at_in_work = false;
        bool global_flag_was_change_at_closed = false;
        /// <summary>
        /// Loaded in the constructor and read by _get_doc_date and read_file_specs.
        /// </summary>
        RCFns4512Config f_config;
    }
}
