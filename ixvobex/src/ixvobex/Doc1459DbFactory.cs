/*
 * Stores incoming transport archives, their DT and SF XML documents, bank receipts and
 * notification texts in two tables: s_1459_tr_files holds one row per archive and s_1459_files one
 * row per document, list or receipt. It also keeps their state and status bit flags up to date.
 * All SQL goes through db_conn, and f_config, read once in the constructor, supplies the backup
 * directories. db_load_arch_files writes locked document rows tied to their archive by tr_fts_id.
 * db_load_ko_kvit merges a bank result into the matching document, and db_load_cb_uv closes or
 * reopens the documents of a sent archive found through tr_kesd_id. Most methods that change rows
 * then increment one or more *_state_seq sequences.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using Npgsql;
using System.IO;

namespace ixvobex
{
    /// <summary>
    /// Has no state besides the connection, the config, the I/O type and two id lists, so one
    /// instance can serve every call made on the same connection.
    /// </summary>
    class Doc1459DbFactory
    {
        /// <summary>
        /// Every query in the class goes through this connection. Only the constructor and
        /// get_all_child_elements_by_root_id test it for null; the other methods call it directly.
        /// </summary>
        protected PsDb db_conn;

        /// <summary>
        /// Set only when the constructor gets a connection. The backup_* methods read their target
        /// directories from it, so they need an instance that was built with a live connection.
        /// </summary>
        protected RCFts1459Config f_config;

        /// <summary>
        /// Written into the io_type column of rows inserted by db_load_arch_files and
        /// db_load_cb_uv. db_load_ko_kvit writes EDocIOType.DOC_IN instead of this value.
        /// </summary>
        protected EDocIOType io_type = EDocIOType.DOC_IN;

        //для оповещения о чужих квитанциях, переменные заполняются при обработке ответов банка на квитирование по ЭС
        protected List<Int64> out_es_test_ids_dt = new List<long>();
        protected List<Int64> out_es_test_ids_sf = new List<long>();

        /// <summary>
        /// Stores the connection and I/O type. The fts1459 configuration is loaded from the local
        /// database only when a connection is given.
        /// </summary>
        public Doc1459DbFactory(PsDb _db_conn, EDocIOType _io_type)
        {
            db_conn = _db_conn;
            io_type = _io_type;
            if (_db_conn != null)
            {
                f_config = new RCLocalDbConfig(_db_conn).get_current_fts1459_config();
            }
        }

        /// <summary>
        /// получение сведений о статистике по датам обработки - необходима информация только для архивов со статусом status = doc_stat = 2
        /// </summary>
        public Int64 get_arch_proc_dates_for_fts_id(Int64 tr_fts_id, List<DateTime> proc_dates, List<int> arch_es_counts_by_date, bool is_dt, bool is_sf)
        {
            // Groups the archive's rows by calendar day. proc_dates and arch_es_counts_by_date are
            // filled in parallel, index by index, and the return value is the total row count.
            // Example: proc_date values 10.03 09:00, 10.03 15:00 and 11.03 give [10.03, 11.03],
            // [2, 1] and 3.
            Int64 total_c = 0;
            // The caller's lists are emptied first, so the results never mix with values from an
            // earlier call.
            proc_dates.Clear();
            arch_es_counts_by_date.Clear();

            //признак вида - реестры и/или счет фактуры
            string svar = "";
            // Builds the doc_type filter. With both flags set, DT and SF rows are matched through
            // an OR in parentheses; with one flag set, only that type is matched.
            if (is_dt && is_sf)
            {
                svar = " (doc_type = " + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC).ToString() + " OR doc_type = " + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF).ToString()+") ";
            }
            else
            {
                if (is_dt)
                {
                    svar = " doc_type = " + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC).ToString();
                }
                if (is_sf)
                {
                    svar = " doc_type = " + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF).ToString();
                }
            }


            NpgsqlDataReader tReader = null;
            // Takes only rows in state DOC_PROC_STATE_ABS_OUT that have a processing date. The
            // rows are ordered by proc_date so that rows of the same day come one after another,
            // which the grouping loop below depends on.
            db_conn.do_exec_query("SELECT " +
                "file_id, proc_date " +
                "FROM s_1459_files WHERE tr_fts_id =" + tr_fts_id.ToString() + " AND " + svar + " AND " +
                " doc_state = " + CE1459DocState.DOC_PROC_STATE_ABS_OUT.ToString() + " " +
                    " AND proc_date IS NOT NULL "
                + " ORDER BY proc_date", out tReader, true, true);
            // res is the day of the group being counted, with DateTime.MinValue meaning that no
            // group has started yet. cnt is the number of rows in that group.
            DateTime res = DateTime.MinValue;
            int cnt = 0;
            while (tReader.Read())
            {
                DateTime tdt = (DateTime)tReader["proc_date"];
                //напрактике у проверенных файлов proc_date будет только дата
                tdt = tdt.Date;
                // A new day closes the previous group. On the first row res is still MinValue, so
                // nothing is written out yet.
                if (res != tdt)
                {
                    if (res != DateTime.MinValue)
                    {
                        //нестыковка
                        proc_dates.Add(res);
                        arch_es_counts_by_date.Add(cnt);
                        //обнуляем счетчик
                        cnt = 0;
                    }
                }
                // The current row becomes part of the group for tdt, whether that group is new or
                // continues.
                res = tdt;
                cnt++;
                total_c++;
            }
            tReader.Close();

            //последняя дата
            if (res != DateTime.MinValue)
            {
                // The last group is never closed inside the loop, so it is written out here. With
                // no rows at all, res is still MinValue and both lists stay empty.
                proc_dates.Add(res);
                arch_es_counts_by_date.Add(cnt);
            }


            return total_c;
        }


        /// <summary>
        /// Counts only rows of type DOC_TYPE_1459_IN_DOC in the archive that are in state
        /// DOC_PROC_STATE_ABS_OUT. SF documents are not included in this count.
        /// </summary>
        public Int64 get_esdt_real_count_for_absout(Int64 tr_fts_id)
        {
            return db_conn.do_scalar_query(
            "SELECT COUNT(*) FROM s_1459_files WHERE doc_type =" + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC).ToString() + " AND doc_state = " + CE1459DocState.DOC_PROC_STATE_ABS_OUT.ToString() + " AND tr_fts_id=" + tr_fts_id.ToString(), true, true);
        }



        /// <summary>
        /// Returns gen_count from the archive record with this tr_file_id, or 0 when there is no
        /// such record. The unboxing cast to Int16 needs a non-null smallint value in that column.
        /// </summary>
        public int get_gen_count_for_arch(Int64 tran_id)
        {
            NpgsqlDataReader tReader = null;
            Int16 res = 0;
            db_conn.do_exec_query("SELECT * FROM s_1459_tr_files WHERE tr_file_id=" + tran_id.ToString(), out tReader, true, true);
            if (tReader.Read())
            {
                res = (Int16)tReader["gen_count"];
            }
            tReader.Close();
            return res;
        }

        /// <summary>
        /// задача определения счетчика для структуры генерации
        /// </summary>
        public Int64 get_tran_counter_next(DateTime proc_dt, bool gen_dt_mode, bool gen_sf_mode)
        {
            // Works out the next counter for an outgoing archive of type
            // DOC_TYPE_1459_TRANSP_FILE_FROM_KO on the day of proc_dt: the largest cntr for that
            // day plus one. DT archives have has_sf_files false and SF archives true. If both
            // modes are set, the SF query runs second and its result wins. If neither is set, res
            // stays 0 and the result is 1.
            Int64 res = 0;
            if (gen_dt_mode)
            {
                res = db_conn.do_scalar_query("SELECT max(cntr)::bigint as c1 FROM s_1459_tr_files WHERE date(dt_otch) = " + sql_utils.DateTime_ToSqlDateStr(proc_dt, true)
                    + " AND tran_type=" + ((int)EDoc1459InternalType.DOC_TYPE_1459_TRANSP_FILE_FROM_KO).ToString() + " AND has_sf_files = false "
                    , true, true);

            }

            if (gen_sf_mode)
            {
                res = db_conn.do_scalar_query("SELECT max(cntr)::bigint as c1 FROM s_1459_tr_files WHERE date(dt_otch) = " + sql_utils.DateTime_ToSqlDateStr(proc_dt, true)
                    + " AND tran_type=" + ((int)EDoc1459InternalType.DOC_TYPE_1459_TRANSP_FILE_FROM_KO).ToString() + " AND has_sf_files = true "
                    , true, true);

            }


            // Example: if the largest cntr stored for the day is 4, the method returns 5.
            // update_val_counter_* make use of this by storing a placeholder row with cntr =
            // new_val - 1.
            return ++res;
        }

        /// <summary>
        /// Sets the SF counter for a day by storing a placeholder archive row named '_'. The change
        /// is refused, returning false with a message, once any real SF archive (a name other than
        /// '_') exists for that date.
        /// </summary>
        public bool update_val_counter_sf(int new_val, DateTime dt_gen, out string err_msg)
        {
            err_msg = "";

            // Rows renamed to '<DELETED>' by delete_arch_by_tr_id keep their non-'_' name, so they
            // still count here and still block the counter change.
            if (db_conn.do_scalar_query("SELECT COUNT(*) FROM s_1459_tr_files WHERE date(dt_otch) = " + sql_utils.DateTime_ToSqlDateStr(dt_gen, true)
                + " AND tran_type=" + ((int)EDoc1459InternalType.DOC_TYPE_1459_TRANSP_FILE_FROM_KO).ToString()
                + " AND has_sf_files = true "
                + "  AND  f_short_name <>'_' "
                , true, true) > 0)
            {
                err_msg = "За " + dt_gen.ToShortDateString() + " уже были отправки!" + "\r\n" +
                "Счетчик можно изменить только если небыло сформировано ни одного архива на отправку.";

                return false;
            }


            //удаляем пустышки
            db_conn.do_command_query("DELETE FROM s_1459_tr_files WHERE date(dt_otch) = " + sql_utils.DateTime_ToSqlDateStr(dt_gen, true)
                + "  AND has_sf_files = true "
                + " AND tran_type=" + ((int)EDoc1459InternalType.DOC_TYPE_1459_TRANSP_FILE_FROM_KO).ToString()
                + " AND f_short_name ='_'"
                , true, true);

            //добавление нового
            if (new_val == 1)
            {
                //ничего писать не нужно при единичке
                return true;
            }
            else
            {
                //пишем новый пригодный для будущего
                Int64 tran_id = db_conn.get_seq_and_incr("s_1459_files_id_seq", true);

                // The placeholder stores cntr = new_val - 1, so get_tran_counter_next for this day
                // gives new_val. Example: new_val 7 stores cntr 6, and the next archive gets 7.
                // Its tr_file_id is drawn from s_1459_files_id_seq, the same sequence used for
                // document ids.
                db_conn.do_command_query("INSERT INTO s_1459_tr_files(tr_file_id,dt_create, dt_otch, f_short_name, tran_type,f_size,f_count,cntr,has_sf_files) "
                        + " VALUES(" + tran_id.ToString() + ", " + sql_utils.DateTime_ToSqlDateStr_auto(dt_gen, true) + ","
                        + sql_utils.DateTime_ToSqlDateStr_auto(dt_gen, true) + ",'_'," + ((int)EDoc1459InternalType.DOC_TYPE_1459_TRANSP_FILE_FROM_KO).ToString() + ",0,0,"
                        + (new_val - 1).ToString() + ",true)", true, true);
            }
            return true;
        }

        /// <summary>
        /// Same as update_val_counter_sf, but for DT archives, which are the rows with has_sf_files
        /// = false.
        /// </summary>
        public bool update_val_counter_dt(int new_val, DateTime dt_gen, out string err_msg)
        {
            err_msg = "";

            // Only real DT archives of this date block the change; '_' placeholders are removed
            // just below and then written again if needed.
            if (db_conn.do_scalar_query("SELECT COUNT(*) FROM s_1459_tr_files WHERE date(dt_otch) = " + sql_utils.DateTime_ToSqlDateStr(dt_gen, true)
                + " AND tran_type=" + ((int)EDoc1459InternalType.DOC_TYPE_1459_TRANSP_FILE_FROM_KO).ToString()
                + "  AND has_sf_files = false "
                + " AND  f_short_name <>'_' "
                , true, true) > 0)
            {
                err_msg = "За " + dt_gen.ToShortDateString() + " уже были отправки!" + "\r\n" +
                "Счетчик можно изменить только если небыло сформировано ни одного архива на отправку.";

                return false;
            }


            //удаляем пустышки
            db_conn.do_command_query("DELETE FROM s_1459_tr_files WHERE date(dt_otch) = " + sql_utils.DateTime_ToSqlDateStr(dt_gen, true)
                + "  AND has_sf_files = false "
                + " AND tran_type=" + ((int)EDoc1459InternalType.DOC_TYPE_1459_TRANSP_FILE_FROM_KO).ToString()
                + " AND f_short_name ='_'"
                , true, true);

            //добавление нового
            if (new_val == 1)
            {
                //ничего писать не нужно при единичке
                return true;
            }
            else
            {
                //пишем новый пригодный для будущего
                Int64 tran_id = db_conn.get_seq_and_incr("s_1459_files_id_seq", true);

                // Example: new_val 3 stores a placeholder with cntr 2, so the next DT archive of
                // the day gets counter 3.
                db_conn.do_command_query("INSERT INTO s_1459_tr_files(tr_file_id,dt_create, dt_otch, f_short_name, tran_type,f_size,f_count,cntr,has_sf_files) "
                        + " VALUES(" + tran_id.ToString() + ", " + sql_utils.DateTime_ToSqlDateStr_auto(dt_gen, true) + ","
                        + sql_utils.DateTime_ToSqlDateStr_auto(dt_gen, true) + ",'_'," + ((int)EDoc1459InternalType.DOC_TYPE_1459_TRANSP_FILE_FROM_KO).ToString() + ",0,0,"
                        + (new_val - 1).ToString() + ",false)", true, true);
            }


            return true;
        }




        /// <summary>
        /// Looks the id up first as a document (file_id). If no document has that id, it treats the
        /// id as an archive id and returns the first document row whose tr_fts_id or tr_kesd_id
        /// matches. Returns null when nothing is found.
        /// </summary>
        public R1459ListElem find_elem_by_id(Int64 doc_id, E1459DocViewStyle vs)
        {
            R1459ListElem res = null;
            NpgsqlDataReader tReader = null;
            db_conn.do_exec_query("SELECT * " +
                "FROM s_1459_files WHERE file_id=" + doc_id.ToString(), out tReader, true, true);
            if (tReader.Read())
            {
                res = new R1459ListElem(tReader, false, vs);
            }
            tReader.Close();

            // Document ids and archive ids are both drawn from s_1459_files_id_seq, so the same
            // number cannot belong to a document and to an archive. That is why this fallback can
            // try the id as an archive id.
            if (res == null)
            {
                // Only the first matching row is used. It is passed to R1459ListElem with true as
                // its second argument, while the file_id hit above passes false.
                db_conn.do_exec_query("SELECT * " +
                    "FROM s_1459_files WHERE tr_fts_id=" + doc_id.ToString() + " OR tr_kesd_id=" + doc_id.ToString(), out tReader, true, true);

                if (tReader.Read())
                {
                    res = new R1459ListElem(tReader, true, vs);
                }
                tReader.Close();

            }
            return res;
        }



        /// <summary>
        /// Returns the rows that point to search_root_id through emsg_root_id, excluding rows of
        /// type DOC_TYPE_1459_IN_ARJ_LIST, ordered by file_id. Receipts and notifications set
        /// emsg_root_id when they are stored, so for a document this gives its linked receipts.
        /// </summary>
        public void get_all_child_elements_by_root_id(Int64 search_root_id, E1459DocViewStyle vs,
            out List<R1459ListElem> elements)
        {
            elements = new List<R1459ListElem>();
            // A null connection or a zero root id gives an empty list, never null, so callers can
            // iterate over the result without checking.
            if (db_conn == null)
            {
                return;
            }
            if (search_root_id == 0)
            {
                return;
            }

            NpgsqlDataReader tReader = null;
            db_conn.do_exec_query("SELECT * " +
                "FROM s_1459_files WHERE emsg_root_id=" + search_root_id.ToString() + " AND doc_type<>" + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_ARJ_LIST).ToString()
                + " ORDER BY file_id", out tReader, true, true);

            while (tReader.Read())
            {
                elements.Add(new R1459ListElem(tReader, false, vs));
            }
            tReader.Close();
        }

        /// <summary>
        /// Sets doc_state to DOC_PROC_STATE_CLOSED on every row whose tr_kesd_id is in ids, running
        /// one UPDATE per id. An empty list changes no rows, but the two sequences are still
        /// incremented.
        /// </summary>
        public void move_to_closed_by_kesdt_ids(List<Int64> ids)
        {
            for (int i = 0; i < ids.Count; i++)
            {
                db_conn.do_command_query("UPDATE s_1459_files SET doc_state=" + ((uint)CE1459DocState.DOC_PROC_STATE_CLOSED).ToString()
                    + " WHERE tr_kesd_id=" + ids[i].ToString(), true, true);
            }

            // The values returned by these increments are discarded; only the increment itself is
            // wanted here, as with every other *_state_seq call in this class.
            db_conn.get_seq_and_incr("s_1459_abs_out_state_seq", true);
            db_conn.get_seq_and_incr("s_1459_tr_out_state_seq", true);
        }

        /// <summary>
        /// Clears the lock bit on all rows created within the last 10 days and then increments all
        /// four state sequences. Returns false after logging if any step throws; steps that had
        /// already run are not undone.
        /// </summary>
        public bool service_clear_locked_flag()
        {
            //вообще первое что приходит на ум, это сделать сервис запускаемый при запуске системы, но
            //если подумать, то сведения о начале операции и ее окончании могут быть утеряны
            //таким образом нужно выставить степень разброса - 10 дней
            //это не оправдано со стороны производительности, но явного другого выхода не вижу!
            try
            {
                DateTime dt_bound = DateTime.Now.AddDays(-10);

                // In PostgreSQL, ~ is bitwise NOT, so the expression keeps every bit except
                // DOC1459_IS_FILE_LOCKED. Rows created before dt_bound are not touched.
                db_conn.do_command_query("UPDATE s_1459_files SET doc_proc_status= doc_proc_status & (~"
                    + (uint)CE1459DocProcStatus.DOC1459_IS_FILE_LOCKED
                    + ") WHERE dt_create >= " + sql_utils.DateTime_ToSqlDateStr(dt_bound, true), true, true);

                //вызов сигналов необходим для контроля 
                db_conn.get_seq_and_incr("s_1459_abs_out_state_seq", true);
                db_conn.get_seq_and_incr("s_1459_tr_out_state_seq", true);
                db_conn.get_seq_and_incr("s_1459_inbox_state_seq", true);
                db_conn.get_seq_and_incr("s_1459_closed_state_seq", true);
            }
            catch (Exception ex)
            {
                new REvent(ex).log();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Looks up a display name for an id that may belong to a document or to an archive, for
        /// use in error messages. Returns "" when the id is found in neither table.
        /// </summary>
        protected string get_elem_name_by_id(Int64 _id)
        {
            string res = "";
            NpgsqlDataReader tReader = null;
            db_conn.do_exec_query("SELECT " +
                "f_short_name " +
                "FROM s_1459_files WHERE file_id =  " + _id.ToString(), out tReader, true, true);
            if (tReader.Read())
            {
                // When f_short_name is NULL, the as cast yields null. null is not equal to "", so
                // the method returns null at once without checking the archive table.
                res = tReader["f_short_name"] as string;
            }
            tReader.Close();
            // The archive table is read only when the document table gave no row.
            if (res != "")
            {
                return res;
            }

            //проверка в таблице архивов 
            db_conn.do_exec_query("SELECT " +
                "f_short_name " +
                "FROM s_1459_tr_files WHERE tr_file_id =  " + _id.ToString(), out tReader, true, true);
            if (tReader.Read())
            {
                res = tReader["f_short_name"] as string;
            }
            tReader.Close();


            return res;
        }

        /// <summary>
        /// Deletes the given documents only if none of them is locked; all ids are checked before
        /// anything is removed. The archives they belonged to are then recounted or removed.
        /// Returns false, with a message naming the locked element, on the first locked document.
        /// </summary>
        public bool user_remove_docs_from_db_by_ids(List<Int64> doc_ids, out string err_msg, EFilterBaseType? filter_b_type)
        {
            err_msg = "";


            for (int i = 0; i < doc_ids.Count; i++)
            {
                // An id that has no row counts 0 and passes this check.
                if (db_conn.do_scalar_query("SELECT COUNT(*) FROM s_1459_files WHERE file_id=" + doc_ids[i].ToString()
                    + " AND (doc_proc_status & " + (uint)CE1459DocProcStatus.DOC1459_IS_FILE_LOCKED
                    + ")>0", true, true) > 0)
                {
                    err_msg = "Выбранные элементы" + "\r\n" +
                    "(из архива " + get_elem_name_by_id(doc_ids[i]) + ")" + "\r\n" +
                    "находятся в состоянии блокировки. Попробуйте выполнить операцию позднее.";
                    return false;
                }
            }

            //обязательно на удаление элементов фц вызывать проверку - возможно makearch был последний
            NpgsqlDataReader tReader = null;

            // A sorted set, so each archive appears once even when several of the deleted
            // documents belong to it. The ids must be collected before the DELETE, because the
            // rows that carry tr_fts_id disappear afterwards.
            SortedSet<Int64> chek_arc_set = new SortedSet<Int64>();
            for (int i = 0; i < doc_ids.Count; i++)
            {
                db_conn.do_exec_query("SELECT tr_fts_id FROM s_1459_files WHERE file_id=" + doc_ids[i].ToString()
                    + " AND  tr_fts_id IS NOT NULL ", out tReader, true, true);

                while (tReader.Read())
                {
                    // The unboxing cast to Int32 needs tr_fts_id to be an integer column. Rows
                    // where it is NULL are already filtered out in the query.
                    chek_arc_set.Add((Int32)tReader["tr_fts_id"]);
                }
                tReader.Close();
            }


            for (int i = 0; i < doc_ids.Count; i++)
            {
                //локального кеш нет
                db_conn.do_command_query("DELETE FROM s_1459_files WHERE file_id=" + doc_ids[i].ToString(), true, true);
            }
            // After files are removed, each touched archive gets its count recalculated, or is
            // deleted when no DT/SF files remain.
            for (int i = 0; i < chek_arc_set.Count; i++)
            {
                check_and_correct_fts_arch_doc_count(chek_arc_set.ElementAt(i));
            }

            // Only the sequence that matches filter_b_type is incremented; a null filter_b_type
            // increments none.
            if (filter_b_type == EFilterBaseType.MSG_FILTER_1459_INBOX)
            {
                db_conn.get_seq_and_incr("s_1459_inbox_state_seq", true);
            }
            if (filter_b_type == EFilterBaseType.MSG_FILTER_1459_ABS_OUT)
            {
                db_conn.get_seq_and_incr("s_1459_abs_out_state_seq", true);
            }
            if (filter_b_type == EFilterBaseType.MSG_FILTER_1459_TR_OUT)
            {
                db_conn.get_seq_and_incr("s_1459_tr_out_state_seq", true);
            }
            if (filter_b_type == EFilterBaseType.MSG_FILTER_1459_ARCHIVE)
            {
                db_conn.get_seq_and_incr("s_1459_closed_state_seq", true);
            }

            err_msg = "";
            return true;
        }

        /// <summary>
        /// Removes the record of an archive that was loaded in (type
        /// DOC_TYPE_1459_TRANSP_FILE_TO_KO). Any other archive record is kept and renamed to
        /// '&lt;DELETED&gt;'.
        /// </summary>
        private void delete_arch_by_tr_id(Int64 tr_id)
        {
            //входящий архив удаляется целиком
            if ((int)db_conn.do_scalar_query_short("SELECT tran_type FROM s_1459_tr_files WHERE tr_file_id = " + tr_id.ToString(), true, true)
                == (int)EDoc1459InternalType.DOC_TYPE_1459_TRANSP_FILE_TO_KO)
            {
                // Loaded archives are inserted with DOC_TYPE_1459_TRANSP_FILE_TO_KO by
                // db_load_arch_files, so this branch covers them.
                db_conn.do_command_query("DELETE FROM s_1459_tr_files WHERE tr_file_id = " + tr_id.ToString(), true, true);
                return;
            }

            // Renamed records keep tran_type and cntr. get_tran_counter_next still sees their
            // counter and does not hand it out again, and update_val_counter_* still count them as
            // sent archives.
            db_conn.do_command_query("UPDATE s_1459_tr_files SET "
                    + "f_short_name = '<DELETED>'"
                    + " WHERE tr_file_id=" + tr_id.ToString(), true, true);
        }

        /// <summary>
        /// Called after documents are deleted, with the id of an archive those documents belonged
        /// to.
        /// </summary>
        protected void check_and_correct_fts_arch_doc_count(Int64 fts_id)
        {
            // Example: an archive with 3 DT rows, 1 SF row and 2 list rows counts 4. If all 4
            // documents are deleted, the count is 0 and the lists and the archive record go too.
            Int64 files_count = db_conn.do_scalar_query(
                "SELECT COUNT(*) FROM s_1459_files WHERE tr_fts_id=" + fts_id.ToString() + " AND (doc_type=" + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC).ToString()
                + " OR doc_type=" + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF).ToString() + ")"
                , true, true);

            // Only DOC_TYPE_1459_IN_DOC and DOC_TYPE_1459_IN_DOC_SF rows are counted. When none
            // remain, all rows of the archive (including lists) are deleted, together with the
            // archive record.
            if (files_count == 0)
            {
                db_conn.do_command_query("DELETE FROM s_1459_files WHERE tr_fts_id= " + fts_id.ToString(), true, true);
                delete_arch_by_tr_id(fts_id);
                return;
            }

            {
                // Every row of the archive, list rows included, gets the new count.
                // advise_fts_arch_status_by_kesdt later compares closed documents against this
                // tr_fts_count.
                db_conn.do_command_query("UPDATE s_1459_files SET tr_fts_count = " + files_count.ToString()
              + " WHERE tr_fts_id=" + fts_id.ToString(), true, true);
            }
        }

        /// <summary>
        /// Deletes whole archives, that is all their rows plus the archive record or its
        /// '&lt;DELETED&gt;' marker. All archives are checked for locked rows first, and nothing is
        /// deleted if any row is locked.
        /// </summary>
        public bool user_remove_fts_trans_from_db_by_ids(List<Int64> fts_tran_ids, out string err_msg, EFilterBaseType? filter_b_type)
        {
            err_msg = "";
            err_msg = "";
            for (int i = 0; i < fts_tran_ids.Count; i++)
            {
                // A lock on any row of the archive blocks the delete, whatever the row's type or
                // state.
                if (db_conn.do_scalar_query("SELECT COUNT(*) FROM s_1459_files WHERE tr_fts_id=" + fts_tran_ids[i].ToString()
                    + " AND (doc_proc_status & " + (uint)CE1459DocProcStatus.DOC1459_IS_FILE_LOCKED
                    + ")>0", true, true) > 0)
                {
                    err_msg = "Выбранные элементы" + "\r\n" +
                    "(из архива " + get_elem_name_by_id(fts_tran_ids[i]) + ")" + "\r\n" +
                    "находятся в состоянии блокировки. Попробуйте выполнить операцию позднее.";
                    return false;
                }
            }

            for (int i = 0; i < fts_tran_ids.Count; i++)
            {
                //локального кеш нет
                db_conn.do_command_query("DELETE FROM s_1459_files WHERE tr_fts_id= " + fts_tran_ids[i].ToString(), true, true);
                // Rows are deleted before the archive record. delete_arch_by_tr_id only reads
                // s_1459_tr_files, so it does not depend on them.
                delete_arch_by_tr_id(fts_tran_ids[i]);
            }

            if (filter_b_type == EFilterBaseType.MSG_FILTER_1459_INBOX)
            {
                db_conn.get_seq_and_incr("s_1459_inbox_state_seq", true);
            }
            if (filter_b_type == EFilterBaseType.MSG_FILTER_1459_ABS_OUT)
            {
                db_conn.get_seq_and_incr("s_1459_abs_out_state_seq", true);
            }
            if (filter_b_type == EFilterBaseType.MSG_FILTER_1459_TR_OUT)
            {
                db_conn.get_seq_and_incr("s_1459_tr_out_state_seq", true);
            }
            if (filter_b_type == EFilterBaseType.MSG_FILTER_1459_ARCHIVE)
            {
                db_conn.get_seq_and_incr("s_1459_closed_state_seq", true);
            }

            return true;
        }

        /// <summary>
        /// all_ids may hold archive ids and document ids mixed together. The method clears the two
        /// precheck error bits and the error texts on the documents, on all rows of listed
        /// archives, and on the list rows of the archives that the selected documents belong to.
        /// </summary>
        public bool clear_err_flags_by_all_list_id(List<Int64> all_ids, out string err_msg)
        {
            err_msg = "";



            // Archives of the selected documents, without duplicates; they are filled from
            // tr_fts_id while walking all_ids.
            List<Int64> fts_ids = new List<Int64>();



            NpgsqlDataReader tReader = null;
            for (int i = 0; i < all_ids.Count; i++)
            {
                //контроль транзакций на блокировку
                if (db_conn.do_scalar_query("SELECT COUNT(*) FROM s_1459_files WHERE tr_fts_id=" + all_ids[i].ToString()
                    + " AND (doc_proc_status & " + (uint)CE1459DocProcStatus.DOC1459_IS_FILE_LOCKED
                    + ")>0", true, true) > 0)
                {
                    err_msg = "Выбранные элементы" + "\r\n" +
                    "(из архива " + get_elem_name_by_id(all_ids[i]) + ")" + "\r\n" +
                    "находятся в состоянии блокировки. Попробуйте выполнить операцию позднее.";
                    return false;
                }

                //сбор архивов выбранных элементов
                db_conn.do_exec_query("SELECT tr_fts_id FROM s_1459_files WHERE file_id =" + all_ids[i], out tReader, true, true);
                // Rows with a NULL tr_fts_id are skipped, and so are ids that are not document
                // ids, since they give no row.
                if (tReader.Read() && tReader["tr_fts_id"] != System.DBNull.Value)
                {
                    Int64 t_fts_id = (Int32)tReader["tr_fts_id"];
                    if (!fts_ids.Contains(t_fts_id))
                    {
                        fts_ids.Add(t_fts_id);
                    }
                }
                tReader.Close();
            }

            //существует разница между сообщением о блокировке
            //но надо в целом заблокировать транзакции всех выбранных элементов
            for (int i = 0; i < all_ids.Count; i++)
            {
                //контроль транзакций на блокировку
                if (db_conn.do_scalar_query("SELECT COUNT(*) FROM s_1459_files WHERE file_id=" + all_ids[i].ToString()
                    + " AND (doc_proc_status & " + (uint)CE1459DocProcStatus.DOC1459_IS_FILE_LOCKED
                    + ")>0", true, true) > 0)
                {
                    // Second pass, reached only after every id passed the archive check: each id
                    // is now checked as a locked document itself.
                    err_msg = "Выбранные элементы" + "\r\n" +
                 "(на пример " + get_elem_name_by_id(all_ids[i]) + ")" + "\r\n" +
                 "nнаходятся в состоянии блокировки. Попробуйте выполнить операцию позднее.";
                    return false;
                }
            }

            //снятие ошибок
            UInt32 pc = (UInt32)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR | (UInt32)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR_ARCH;
            // pc keeps every bit except the two precheck error bits, so AND-ing with it clears
            // just those. The 0x0FFFFFFF mask also clears the four highest bits. Other error bits
            // such as DOC1459_IS_PRECHECK_ERROR_OUT_KVIT stay set.
            pc = 0x0FFFFFFFu & ~pc;

            // The OR condition lets one id clear a single document (file_id) or all rows of an
            // archive (tr_fts_id).
            for (int i = 0; i < all_ids.Count; i++)
            {
                db_conn.do_command_query("UPDATE s_1459_files SET doc_proc_status = doc_proc_status & "
                    + pc.ToString() + ", precheck_err_short = NULL, precheck_err_long = NULL "
                    + " WHERE file_id= " + all_ids[i].ToString() + " OR tr_fts_id= " + all_ids[i].ToString(), true, true);
            }
            //отдельный случай только для ARCHIV                         
            for (int i = 0; i < fts_ids.Count; i++)
            {
                // List rows of the archives behind the selected documents are cleared too, because
                // db_load_arch_files gives archive-level errors to every row of that archive.
                db_conn.do_command_query("UPDATE s_1459_files SET doc_proc_status = doc_proc_status & "
                    + pc.ToString() + ", precheck_err_short = NULL, precheck_err_long = NULL "
                    + " WHERE tr_fts_id = " + fts_ids[i].ToString() + " AND (doc_type = " + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_ARJ_LIST_SF).ToString()
                    + " OR doc_type= " + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_ARJ_LIST).ToString() + ")"
                    , true, true);
            }

            // Only the inbox sequence is incremented, whatever list the ids came from.
            db_conn.get_seq_and_incr("s_1459_inbox_state_seq", true);
            return true;
        }

        /// <summary>
        /// Decides whether the given archives may be used for an outgoing package. Each check runs
        /// over all archives before the next one starts: lock first, then error flags, then
        /// unfinished bank receipts. Only rows of the chosen types in state DOC_PROC_STATE_ABS_OUT
        /// are examined, and the first failure returns false with its message.
        /// </summary>
        public bool check_fts_arch_for_gen_kesdt(List<Int64> fts_ids, out string err_msg, bool is_dt, bool is_sf)
        {
            //если нужен замок, то необходимо добавить doc_state=2
            //если нужны ошибки в ЭС, то doc_state=2

            string svar = "";

            // Same doc_type filter as in get_arch_proc_dates_for_fts_id.
            if (is_dt && is_sf)
            {
                svar = " (doc_type = " + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC).ToString() + " OR doc_type = " + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF).ToString() + ") ";
            }
            else
            {
                if (is_dt)
                {
                    svar = " doc_type = " + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC).ToString();
                }
                if (is_sf)
                {
                    svar = " doc_type = " + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF).ToString();
                }
            }


            err_msg = "";
            // A document that is still locked blocks generation. An empty fts_ids list passes all
            // three checks.
            for (int i = 0; i < fts_ids.Count; i++)
            {

                //контроль отправленных транзакций
                //контроль транзакций на блокировку
                if (db_conn.do_scalar_query("SELECT COUNT(*) FROM s_1459_files WHERE tr_fts_id=" + fts_ids[i].ToString()
                    + " AND " + svar + " AND doc_state = " + CE1459DocState.DOC_PROC_STATE_ABS_OUT.ToString()
                    + " AND (doc_proc_status & " + (uint)CE1459DocProcStatus.DOC1459_IS_FILE_LOCKED
                    + ")>0", true, true) > 0)
                {
                    err_msg = "Найдены элементы" + "\r\n" +
                    "(из архива " + get_elem_name_by_id(fts_ids[i]) + ")" + "\r\n" +
                        "которые находятся в состоянии блокировки. Попробуйте выполнить операцию позднее.";
                    return false;
                }
            }



            // The three error flags are combined into one mask; a row with any of them set fails
            // the check.
            for (int i = 0; i < fts_ids.Count; i++)
            {
                //проверка на наличие ошибок в ЭС - СВОДНЫЕ ошибки константы = 14
                if (db_conn.do_scalar_query("SELECT COUNT(*) FROM s_1459_files WHERE tr_fts_id=" + fts_ids[i].ToString()
                    + " AND " + svar + " AND doc_state = " + CE1459DocState.DOC_PROC_STATE_ABS_OUT.ToString()
                    + " AND (doc_proc_status & " + ((uint)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR_ARCH + (uint)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR + (uint)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR_OUT_KVIT).ToString()
                    + ")>0", true, true) > 0)
                {
                    err_msg = "Найдены элементы" + "\r\n" +
                    "(из архива " + get_elem_name_by_id(fts_ids[i]) + ")" + "\r\n" +
                            "которые имеют один и более флаг ошибок. Необходимо снять флаг ошибки или удалить их.";
                    return false;
                }
            }

            //проверка на наличие квитанций по не квитированным  ЭС
            for (int i = 0; i < fts_ids.Count; i++)
            {
                // A document fails when it has none of the PROC_STATUS_MASK_KO_PROC bits or no
                // proc_date. process_ko_kvit sets both from a bank receipt, so a document fails
                // until its receipt has been loaded.
                if (db_conn.do_scalar_query("SELECT COUNT(*) FROM s_1459_files WHERE tr_fts_id=" + fts_ids[i].ToString()
                    + " AND " + svar + " AND doc_state = " + CE1459DocState.DOC_PROC_STATE_ABS_OUT.ToString()
                    + " AND ( (doc_proc_status & " + ((uint)CE1459DocProcStatus.PROC_STATUS_MASK_KO_PROC).ToString()
                    + ")=0 OR proc_date IS NULL ) "
                    , true, true) > 0)
                {
                    err_msg = "Найдены элементы" + "\r\n" +
                    "(из архива " + get_elem_name_by_id(fts_ids[i]) + ")" + "\r\n" +
                    "которые не были квитированы в АБС банка!";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Runs the lock and error-flag checks over the DT and SF documents of the archives,
        /// whatever their state. Receipts are not checked. Returns false with the first failure
        /// message.
        /// </summary>
        public bool check_fts_arch_for_extract(List<Int64> fts_ids, out string err_msg)
        {
            err_msg = "";

            //проверка на арестованный статус
            for (int i = 0; i < fts_ids.Count; i++)
            {
                if (db_conn.do_scalar_query("SELECT COUNT(*) FROM s_1459_files WHERE tr_fts_id=" + fts_ids[i].ToString()
                    + " AND " +
                    " ( doc_type= " + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC).ToString() +
                    " OR  doc_type = " + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF).ToString() + ")"
                    + " AND (doc_proc_status & " + (uint)CE1459DocProcStatus.DOC1459_IS_FILE_LOCKED
                    + ")>0", true, true) > 0)
                {
                    err_msg = "Найдены элементы" + "\r\n" +
                    "(из архива " + get_elem_name_by_id(fts_ids[i]) + ")" + "\r\n" +
                    "которые находятся в состоянии блокировки. Попробуйте выполнить операцию позднее.";
                    return false;
                }
            }

            //проверка на наличие ошибок
            for (int i = 0; i < fts_ids.Count; i++)
            {
                if (db_conn.do_scalar_query("SELECT COUNT(*) FROM s_1459_files WHERE tr_fts_id=" + fts_ids[i].ToString()
                    + " AND " +
                    " ( doc_type= " + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC).ToString() +
                    " OR doc_type = " + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF).ToString() + ")"
                    + " AND (doc_proc_status & " + ((uint)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR_ARCH + (uint)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR + (uint)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR_OUT_KVIT).ToString()
                    + ")>0", true, true) > 0)
                {
                    err_msg = "Найдены элементы" + "\r\n" +
                    "(из архива " + get_elem_name_by_id(fts_ids[i]) + ")" + "\r\n" +
                    "которые имеют один и более флаг ошибок. Необходимо снять флаг ошибки или удалить их.";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Same as check_fts_arch_for_gen_kesdt, but the ids are outgoing archive ids matched on
        /// tr_kesd_id. Rows of any type and state are checked, and proc_date is not tested.
        /// </summary>
        public bool check_fts_arch_for_gen_kesdt_by_kesd_id(List<Int64> fts_ids, out string err_msg)
        {
            err_msg = "";

            for (int i = 0; i < fts_ids.Count; i++)
            {
                //контроль транзакций на блокировку
                if (db_conn.do_scalar_query("SELECT COUNT(*) FROM s_1459_files WHERE tr_kesd_id =" + fts_ids[i].ToString()
                    + " AND (doc_proc_status & " + (uint)CE1459DocProcStatus.DOC1459_IS_FILE_LOCKED
                    + ")>0", true, true) > 0)
                {
                    err_msg = "Найдены элементы" + "\r\n" +
                    "(из архива " + get_elem_name_by_id(fts_ids[i]) + ")" + "\r\n" +
                            "которые находятся в состоянии блокировки. Попробуйте выполнить операцию позднее.";
                    return false;
                }
            }



            // Any of the three error bits on any row of the outgoing archive stops the check here.
            for (int i = 0; i < fts_ids.Count; i++)
            {
                //проверка на наличие ошибок в ЭС - СВОДНЫЕ ошибки константы = 14
                if (db_conn.do_scalar_query("SELECT COUNT(*) FROM s_1459_files WHERE tr_kesd_id =" + fts_ids[i].ToString()
                    + " AND (doc_proc_status & " + ((uint)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR_ARCH + (uint)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR + (uint)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR_OUT_KVIT).ToString()
                    + ")>0", true, true) > 0)
                {
                    err_msg = "Найдены элементы" + "\r\n" +
                    "(из архива " + get_elem_name_by_id(fts_ids[i]) + ")" + "\r\n" +
                            "которые имеют один и более флаг ошибок. Необходимо снять флаг ошибки или удалить их.";
                    return false;
                }
            }


            // Passes only when every row of the outgoing archive has at least one
            // PROC_STATUS_MASK_KO_PROC bit set.
            for (int i = 0; i < fts_ids.Count; i++)
            {
                //проверка на наличие квитанций по не квитированным  ЭС
                if (db_conn.do_scalar_query("SELECT COUNT(*) FROM s_1459_files WHERE tr_kesd_id =" + fts_ids[i].ToString()
                    + " AND (doc_proc_status & " + ((uint)CE1459DocProcStatus.PROC_STATUS_MASK_KO_PROC).ToString() + ")=0"
                    , true, true) > 0)
                {
                    err_msg = "Найдены элементы" + "\r\n" +
                    "(из архива " + get_elem_name_by_id(fts_ids[i]) + ")" + "\r\n" +
                    "которые не были квитированы в АБС банка!";
                    return false;
                }
            }

            return true;
        }



        /// <summary>
        /// Clears only the lock bit of one document; no state sequence is incremented.
        /// </summary>
        public void clear_es_locked_flag(Int64 es_id)
        {
            db_conn.do_command_query("UPDATE s_1459_files SET "
                    + "doc_proc_status = doc_proc_status & (~" + (UInt32)CE1459DocProcStatus.DOC1459_IS_FILE_LOCKED + ") "
                    + " WHERE  file_id =" + es_id.ToString(), true, true);
        }

        /// <summary>
        /// Finds the document a bank receipt refers to, by its name without extension, and merges
        /// the receipt's result into its status. found_es_id stays 0 when the receipt comes through
        /// EPVV or when no document in state DOC_PROC_STATE_ABS_OUT has that name. A mismatch in
        /// processing date additionally sets DOC1459_IS_PRECHECK_ERROR_OUT_KVIT.
        /// </summary>
        protected void process_ko_kvit(Doc1459Requistes doc_elem, out Int64 found_es_id, out DateTime load_dt, out string fts_arch, UInt32 epvv_send_mode)
        {
            load_dt = DateTime.MinValue;
            fts_arch = "";
            found_es_id = 0;


            //если документ из ЕПВВ то мы не проверяем связанный файл
            if (epvv_send_mode == lkcb_workflow.EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_EPVV)
            {
                return;
            }




            NpgsqlDataReader tra_dreader = null;
            // Rows are read in file_id order and each one overwrites the outputs, so the row with
            // the highest file_id wins. proc_date and archive name are overwritten only when they
            // are not NULL, so they may keep values from an earlier row.
            db_conn.do_exec_query("SELECT " +
                "proc_date, tr_fts_name, dt_create, file_id FROM s_1459_files WHERE _name_uc_woe='" + sql_escape(doc_elem._source_doc_name_uc_woe) + "'"
                + " AND doc_state = " + CE1459DocState.DOC_PROC_STATE_ABS_OUT.ToString()
                + " ORDER BY file_id", out tra_dreader, true, true);
            DateTime tproc_date = DateTime.MinValue;

            while (tra_dreader.Read())
            {
                if (tra_dreader["proc_date"] != System.DBNull.Value)
                {
                    tproc_date = (DateTime)tra_dreader["proc_date"];
                }
                if (tra_dreader["tr_fts_name"] != System.DBNull.Value)
                {
                    fts_arch = tra_dreader["tr_fts_name"] as string;
                    if (fts_arch != "")
                    {
                        // Example: a stored name ending in ".ARJ" is returned without that
                        // extension.
                        fts_arch = Path.GetFileNameWithoutExtension(fts_arch);
                    }
                }
                load_dt = (DateTime)tra_dreader["dt_create"];
                // The unboxing cast to Int32 needs file_id to be an integer column; the same holds
                // wherever file_id or tr_fts_id is cast this way.
                found_es_id = (Int32)tra_dreader["file_id"];
            }
            tra_dreader.Close();

            // Nothing matched in the working state. A second query without the state filter tells
            // a document in another state apart from one that does not exist, and each case gets
            // its own warning in the log. found_es_id is left at 0 in both cases.
            if (found_es_id == 0)
            {
                //проверка a_la допустим статус не был квитирован
                //нам надо различать два случая либо совсем файла не существует либо статус другой
                db_conn.do_exec_query("SELECT " +
                "proc_date, tr_fts_name, dt_create, file_id FROM s_1459_files WHERE _name_uc_woe='" + sql_escape(doc_elem._source_doc_name_uc_woe) + "'"
                 + " ORDER BY file_id", out tra_dreader, true, true);
                Int32 tdoc_id = 0;
                while (tra_dreader.Read())
                {
                    tdoc_id = (Int32)tra_dreader["file_id"];
                }
                tra_dreader.Close();

                if (tdoc_id != 0)
                {
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "1459: Для загруженной квитанции банка - cвязанный DT/SF-файл не находится в состоянии \"В работе квитирование\"  : " + doc_elem.short_f_name).log();
                    return;
                }

                //счет фактуры и реестры
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "1459: Для загруженной квитанции банка - не найден связанный DT/SF-файл: " + doc_elem.short_f_name).log();
                return;
            }

            //файл найден
            bool date_mismatch = false;
            // A stored proc_date is compared by calendar day only. When there is none (MinValue),
            // the receipt's date is simply taken over; when it differs from the receipt's date,
            // the stored value is kept and the mismatch is reported.
            if (tproc_date.Date != doc_elem.doc_date.Date && tproc_date != DateTime.MinValue)
            {
                date_mismatch = true;
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "1459: Для загруженной квитанции банка - не совпадение по дате обработки!",
                    "1459: Для загруженной квитанции банка - не совпадение по дате обработки:\r\n" +
                doc_elem.short_f_name + ", дата обработки в квитанции - " + doc_elem.doc_date.ToShortDateString()
                    ).log();
            }
            else
            {

                db_conn.do_command_query("UPDATE s_1459_files SET "
                      + "proc_date=" + sql_utils.DateTime_ToSqlDateTimeStr(doc_elem.doc_date, true)
                      + " WHERE file_id = " + found_es_id.ToString(), true, true);
            }


            // The SQL below works out to new status | (old status & LOCKED). Every earlier flag
            // except the lock is dropped, and the lock survives only if it was already set.
            // Example: old 0x11, new 0x08, lock 0x01 gives (0x19) & 0x09 = 0x09.
            UInt32 tstatus = doc_elem.proc_status | (UInt32)CE1459DocProcStatus.DOC1459_IS_FILE_LOCKED;
            // Runs after the proc_date update and before the archive-wide check, so
            // check_all_esdt_files_ko_processed already sees this document's new KO bits.
            db_conn.do_command_query("UPDATE s_1459_files SET "
                    + "doc_proc_status =(doc_proc_status | " + doc_elem.proc_status.ToString()
                    + ") & " + tstatus.ToString() + ", related_ko_es_fname='"
                    + sql_escape(doc_elem.short_f_name) + "',  epvv_send_mode= " + epvv_send_mode.ToString()
                    + "  WHERE  file_id =" + found_es_id.ToString()
                    , true, true);

            // May set DOC1459_KO_DOC_STATUS_TRAN_ALL on all rows of the archive once this receipt
            // completes it.
            check_all_esdt_files_ko_processed(found_es_id);

            // The error bit is set after the status merge above, because that merge clears every
            // bit except the lock and the receipt's own bits.
            if (date_mismatch)
            {
                db_conn.do_command_query("UPDATE s_1459_files SET "
                      + "doc_proc_status = doc_proc_status | " + ((uint)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR_OUT_KVIT).ToString()
                      + "  WHERE file_id =" + found_es_id.ToString(), true, true);
            }

        }


        /// <summary>
        /// Sets DOC1459_KO_DOC_STATUS_TRAN_ALL on every row of the document's archive, but only
        /// once each DT and SF document there has at least one KO processing bit.
        /// </summary>
        private void check_all_esdt_files_ko_processed(Int64 es_id)
        {
            // A document with no archive gives 0 here and the method returns without changes.
            Int32 tran_id = db_conn.do_scalar_query_int("SELECT tr_fts_id FROM s_1459_files WHERE file_id=" + es_id.ToString(), true, true);
            if (tran_id == 0)
            {
                return;
            }

            //94-00349  2011-04-20 discussion - case when we get one by one - DT
            if (db_conn.do_scalar_query(
                "SELECT COUNT(*) FROM s_1459_files WHERE tr_fts_id=" + tran_id.ToString() + " AND "
                + " ( doc_type= " + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC).ToString()
                + " OR doc_type= " + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF).ToString() + " )"
                + " AND (doc_proc_status & " + ((int)CE1459DocProcStatus.PROC_STATUS_MASK_KO_PROC).ToString()
                + ")=0", true, true) > 0)
            {
                return;
            }

            // Example: in an archive of 3 documents, the first two receipts return early at the
            // COUNT check; the third finds no unprocessed document, and all rows, lists included,
            // get the flag.
            db_conn.do_command_query(" UPDATE s_1459_files SET "
                    + "doc_proc_status= doc_proc_status | " + ((UInt32)CE1459DocProcStatus.DOC1459_KO_DOC_STATUS_TRAN_ALL).ToString()
                    + " WHERE tr_fts_id=" + tran_id.ToString(), true, true);
        }


        //функция обновляет статус отправленных ЭС и архива, при загрузке квитанции УВКЭСДТ
        public void advise_fts_arch_status_by_kesdt(Int64 kesdt_arch_id, out List<string> closed_fts_archs)
        {
            // Both outputs start empty. closed_fts_archs only grows for archives that reach the
            // completed state in this call.
            closed_fts_archs = new List<string>();
            List<Int64> tfts_list = new List<long>();

            NpgsqlDataReader tReader = null;
            // DISTINCT gives each incoming archive once, even when many of its documents went into
            // the same outgoing archive.
            db_conn.do_exec_query("SELECT DISTINCT "
                + "tr_fts_id FROM s_1459_files WHERE tr_kesd_id=" + kesdt_arch_id.ToString() + " AND tr_fts_id IS NOT NULL",
                out tReader, true, true);
            while (tReader.Read())
            {
                Int32 t_fts = (Int32)tReader["tr_fts_id"];
                tfts_list.Add(t_fts);
            }
            tReader.Close();

            for (int i = 0; i < tfts_list.Count; i++)
            {
                // tr_fts_count is the same on every row of an archive (see
                // check_and_correct_fts_arch_doc_count), so reading a single value is enough.
                Int32 tc = db_conn.do_scalar_query_int("SELECT tr_fts_count FROM s_1459_files WHERE tr_fts_id="
                    + tfts_list[i].ToString(), true, true);
                // The archive counts as completed when the number of its closed DT/SF documents
                // with DOC1459_CB_PROC_STATUS_OK equals tr_fts_count. Example: tr_fts_count 5 and
                // 5 such documents sets the flag; 4 clears it.
                if ((int)db_conn.do_scalar_query(
                    "SELECT COUNT(*) FROM s_1459_files WHERE tr_fts_id=" + tfts_list[i].ToString()
                    + " AND doc_state=" + ((uint)CE1459DocState.DOC_PROC_STATE_CLOSED).ToString()
                    + " AND (doc_proc_status & " + ((uint)CE1459DocProcStatus.DOC1459_CB_PROC_STATUS_OK).ToString()
                    + ")>0  AND ( doc_type = " + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC).ToString()
                    + " OR doc_type =  " + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF).ToString() + ")"
                    , true, true) == tc)
                {
                    db_conn.do_command_query("UPDATE s_1459_files SET doc_proc_status = (doc_proc_status | "
                        + ((uint)CE1459DocProcStatus.DOC1459_KO_DOC_STATUS_TRAN_FTS_COMPLETED).ToString() + ") WHERE tr_fts_id = "
                        + tfts_list[i].ToString(), true, true);

                    // An archive without a stored tr_fts_name is flagged but not added to the
                    // returned names.
                    string short_name = get_fts_f_name_by_id(tfts_list[i]);
                    if (short_name != "")
                    {
                        closed_fts_archs.Add(short_name);
                    }
                }
                else
                {
                    //нет смысла статистику пересчитывать
                    db_conn.do_command_query("UPDATE s_1459_files SET doc_proc_status = (doc_proc_status & (~ "
                       + ((uint)CE1459DocProcStatus.DOC1459_KO_DOC_STATUS_TRAN_FTS_COMPLETED).ToString() + ")) WHERE tr_fts_id = "
                       + tfts_list[i].ToString(), true, true);
                }
            }
        }

        /// <summary>
        /// Returns the first non-null tr_fts_name found among the archive's rows, or "" when there
        /// is none.
        /// </summary>
        public string get_fts_f_name_by_id(Int64 id)
        {
            string res = "";
            NpgsqlDataReader tReader = null;
            db_conn.do_exec_query(
                 "SELECT DISTINCT "
                    + "tr_fts_name FROM s_1459_files WHERE tr_fts_id=" + id.ToString()
                    + " AND tr_fts_name IS NOT NULL",
                    out tReader, true, true);
            if (tReader.Read())
            {
                res = tReader["tr_fts_name"] as string;
            }
            tReader.Close();
            return res;
        }



        /// <summary>
        /// Applies a parsed notification to the outgoing archive it names. It finds the archive's
        /// transport record, stores its id in doc_elem.emsg_root_id, sets OK or BAD on its
        /// documents and their receipts, and on OK checks which incoming archives are now complete.
        /// When no sent archive matches, it returns with root_arch_date_time at MinValue, which
        /// db_load_cb_uv treats as not found.
        /// </summary>
        public void process_uvkesdt(Doc1459Requistes doc_elem, out string root_arch_shortn_woe,
            out DateTime root_arch_date_time, out List<string> closed_fts_archs)
        {
            closed_fts_archs = new List<string>();
            root_arch_date_time = DateTime.MinValue;
            root_arch_shortn_woe = doc_elem._source_doc_name_uc_woe;

            // read_uvkesdt_specs has already stripped the first two characters of the
            // notification's name, so adding ".ARJ" gives the stored f_short_name of the outgoing
            // archive.
            string tarch_name = doc_elem._source_doc_name_uc_woe + ".ARJ";

            NpgsqlDataReader tra_dreader = null;
            //формируем идентификатор второго архива трансферта kesdt
            List<Int64> res_tr_id_list = new List<long>();

            // Several records may carry the same archive name. The loop below keeps the last one,
            // which has the highest tr_file_id, among those that have a sent document.
            db_conn.do_exec_query("SELECT tr_file_id FROM s_1459_tr_files WHERE f_short_name='" + sql_escape(tarch_name)
                + "' ORDER BY tr_file_id", out tra_dreader, true, true);

            while (tra_dreader.Read())
            {
                Int32 t_fts = (Int32)tra_dreader["tr_file_id"];
                res_tr_id_list.Add(t_fts);
            }
            tra_dreader.Close();

            //выборка id транзакции отправленной
            Int32 last_found = -1;
            for (int i = 0; i < res_tr_id_list.Count; i++)
            {
                // A record qualifies when its first document at state DOC_PROC_STATE_TR_OUT or
                // later has a proc_date. Only that first row is read, so the other documents of
                // the archive are not looked at.
                db_conn.do_exec_query("SELECT proc_date, doc_state FROM s_1459_files WHERE tr_kesd_id=" + res_tr_id_list[i].ToString()
                    + " AND doc_state>=" + CE1459DocState.DOC_PROC_STATE_TR_OUT.ToString(), out tra_dreader, true, true);

                if (tra_dreader.Read() && tra_dreader["proc_date"] != System.DBNull.Value)
                {
                    root_arch_date_time = (DateTime)tra_dreader["proc_date"];
                    last_found = i;
                }
                tra_dreader.Close();
            }


            if (last_found != -1)
            {
                doc_elem.emsg_root_id = res_tr_id_list[last_found];
            }
            else
            {

                return;
            }



            // The ids of the archive's documents are collected before any update, so the receipts
            // linked to them can be updated afterwards.
            List<Int32> tdoc_ids = new List<int>();
            if (doc_elem.emsg_root_id > 0)
            {
                db_conn.do_exec_query("SELECT "
                         + "file_id FROM s_1459_files WHERE tr_kesd_id = " + doc_elem.emsg_root_id.ToString()
                         , out tra_dreader, true, true);
                while (tra_dreader.Read())
                {
                    Int32 t_fts = (Int32)tra_dreader["file_id"];
                    tdoc_ids.Add(t_fts);
                }
                tra_dreader.Close();
            }

            // OK sets the OK bit, clears BAD and moves every document of the archive to
            // DOC_PROC_STATE_CLOSED. advise_fts_arch_status_by_kesdt counts exactly those closed
            // OK rows.
            if (doc_elem.proc_status == (uint)CE1459DocProcStatus.DOC1459_CB_PROC_STATUS_OK)
            {
                db_conn.do_command_query("UPDATE s_1459_files SET "
                        + "doc_proc_status = (doc_proc_status | " + ((uint)CE1459DocProcStatus.DOC1459_CB_PROC_STATUS_OK).ToString()
                        + ") & (~" + ((uint)CE1459DocProcStatus.DOC1459_CB_PROC_STATUS_BAD).ToString() + "), doc_state=" + ((uint)CE1459DocState.DOC_PROC_STATE_CLOSED).ToString()
                        + ", evt_time_cb=" + sql_utils.DateTime_ToSqlDateStr_auto(doc_elem.doc_date, true)
                        + " WHERE tr_kesd_id=" + doc_elem.emsg_root_id.ToString(), true, true);
            }
            // BAD sets the BAD bit, clears OK and puts the documents back into state
            // DOC_PROC_STATE_TR_OUT. After that they no longer count as closed for completion.
            if (doc_elem.proc_status == (uint)CE1459DocProcStatus.DOC1459_CB_PROC_STATUS_BAD)
            {
                db_conn.do_command_query("UPDATE s_1459_files SET "
                        + "doc_proc_status = (doc_proc_status | " + ((uint)CE1459DocProcStatus.DOC1459_CB_PROC_STATUS_BAD).ToString()
                        + ") & (~" + ((uint)CE1459DocProcStatus.DOC1459_CB_PROC_STATUS_OK).ToString() + "), doc_state=" + CE1459DocState.DOC_PROC_STATE_TR_OUT.ToString()
                        + ", evt_time_cb=" + sql_utils.DateTime_ToSqlDateStr_auto(doc_elem.doc_date, true)
                        + " WHERE tr_kesd_id=" + doc_elem.emsg_root_id.ToString(), true, true);
            }

            // Rows whose emsg_root_id is one of the documents, which are their receipts, get the
            // same OK/BAD bits and evt_time_cb, but their doc_state stays as it was.
            for (int i = 0; i < tdoc_ids.Count; i++)
            {
                if (doc_elem.proc_status == (uint)CE1459DocProcStatus.DOC1459_CB_PROC_STATUS_OK)
                {
                    db_conn.do_command_query("UPDATE s_1459_files SET "
                            + "doc_proc_status = (doc_proc_status | " + ((uint)CE1459DocProcStatus.DOC1459_CB_PROC_STATUS_OK).ToString()
                            + ") & (~" + ((uint)CE1459DocProcStatus.DOC1459_CB_PROC_STATUS_BAD).ToString() + ")"
                            + ", evt_time_cb=" + sql_utils.DateTime_ToSqlDateStr_auto(doc_elem.doc_date, true)
                            + " WHERE emsg_root_id=" + tdoc_ids[i].ToString(), true, true);
                }
                if (doc_elem.proc_status == (uint)CE1459DocProcStatus.DOC1459_CB_PROC_STATUS_BAD)
                {
                    db_conn.do_command_query("UPDATE s_1459_files SET "
                            + "doc_proc_status = (doc_proc_status | " + ((uint)CE1459DocProcStatus.DOC1459_CB_PROC_STATUS_BAD).ToString()
                            + ") & (~" + ((uint)CE1459DocProcStatus.DOC1459_CB_PROC_STATUS_OK).ToString() + ")"
                            + ", evt_time_cb=" + sql_utils.DateTime_ToSqlDateStr_auto(doc_elem.doc_date, true)
                            + " WHERE emsg_root_id=" + tdoc_ids[i].ToString(), true, true);
                }
            }


            // Runs last because it counts the rows closed by the updates above; on BAD,
            // closed_fts_archs stays empty.
            if (doc_elem.proc_status == (UInt32)CE1459DocProcStatus.DOC1459_CB_PROC_STATUS_OK)
            {
                advise_fts_arch_status_by_kesdt(doc_elem.emsg_root_id, out closed_fts_archs);
            }
        }




        /// <summary>
        /// Parses a notification text file into doc_elem: source archive name, date and time it was
        /// sent, result text and OK/BAD status. Returns false with err_msg when the date or the
        /// result text cannot be found, or when reading the file fails. db_load_cb_uv calls it
        /// again with use_866 = true after a failure.
        /// </summary>
        protected bool read_uvkesdt_specs(Doc1459Requistes doc_elem, out string err_msg, bool use_866 = false)
        {
            bool res = false;
            err_msg = "";
            try
            {
                // Drops the first two characters of the name. Example: a name starting with
                // "UVKESDT" becomes one starting with "KESDT", the form used for outgoing archive
                // names.
                doc_elem._source_doc_name_uc_woe = doc_elem.name_uc_woe.Substring(2);

                // The whole text is kept as precheck_long. With use_866 it is read again in code
                // page 866, replacing the first read.
                doc_elem.precheck_long = System.IO.File.ReadAllText(doc_elem.cache_full_f_name, Encoding.Default);



                if (use_866)
                {

                    doc_elem.precheck_long = System.IO.File.ReadAllText(doc_elem.cache_full_f_name, Encoding.GetEncoding(866));
                }

                string[] tlines = System.IO.File.ReadAllLines(doc_elem.cache_full_f_name, Encoding.Default);
                if (use_866)
                {
                    tlines = System.IO.File.ReadAllLines(doc_elem.cache_full_f_name, Encoding.GetEncoding(866));
                }

                // Line indexes of the markers, -1 while a marker has not been found.
                int c1_line = -1;// найден файл kesdt
                int c2_line = -1;// дата направления
                int c3_line = -1;//время направления 
                int c4_line = -1;//найдено без ft
                //запасной вариант на случай если строка имени была сбита
                for (int i = 0; i < tlines.Length; i++)
                {
                    string lowered_line = tlines[i].Trim().ToLower();

                    // Looks for a line naming a receipt file: it starts with ft, et, ff or ef, is
                    // 54 characters long and ends with ".xml". There is no check for an earlier
                    // hit, so the last such line wins.
                    if (lowered_line.StartsWith("ft") || lowered_line.StartsWith("et")
                        || lowered_line.StartsWith("ff") || lowered_line.StartsWith("ef")
                        )
                    {
                        if (lowered_line.Length == 54 && lowered_line.EndsWith(".xml"))
                        {
                            c1_line = i;
                        }
                    }
                    // Other fallback: the first line that contains the source archive name,
                    // compared in upper case.
                    if (lowered_line.ToUpper().IndexOf(doc_elem._source_doc_name_uc_woe) > -1)
                    {
                        if (c4_line == -1)
                        {
                            c4_line = i;
                        }
                    }
                    // The first line that starts with the date label and is at least 30 characters
                    // long, so that Substring(29) below has text to read.
                    if (lowered_line.StartsWith("дата направления уведомления"))
                    {
                        if (c2_line == -1)
                        {
                            if (lowered_line.Length >= 30)
                            {
                                c2_line = i;
                            }
                        }
                    }

                    if (lowered_line.StartsWith("время направления уведомления"))
                    {
                        if (c3_line == -1)
                        {
                            if (lowered_line.Length >= 30)
                            {
                                c3_line = i;
                            }
                        }
                    }
                }

                // The label is cut off with fixed offsets, 29 for the date and 30 for the time,
                // counted on the untrimmed line. This expects the label to start at column 0. The
                // time is only applied once the date has parsed.
                if (c2_line > -1 && c3_line > -1)
                {
                    DateTime tdt1 = xml_utils.read_date_time_type2(tlines[c2_line].Substring(29));
                    if (tdt1 != DateTime.MinValue)
                    {
                        doc_elem.doc_date = xml_utils.read_time_type_1459(tlines[c3_line].Substring(30), tdt1);
                    }
                }

                //читаем ошибки - формируем строку из строк
                if (c1_line > -1 && c2_line > -1)
                {
                    for (int i = c1_line + 1; i < c2_line; i++)
                    {
                        if (doc_elem.precheck_short != "")
                        {
                            doc_elem.precheck_short += " ";
                        }
                        doc_elem.precheck_short += tlines[i];
                    }
                }
                else if (c4_line > -1 && c2_line > -1)
                {
                    // Used only when no receipt file line was found: the lines between the first
                    // line that contains the archive name and the date line are taken instead.
                    for (int i = c4_line + 1; i < c2_line; i++)
                    {
                        if (doc_elem.precheck_short != "")
                        {
                            doc_elem.precheck_short += " ";
                        }
                        doc_elem.precheck_short += tlines[i];
                    }
                }

                //особый случай при котором необходимо значение ошибки указывать как признак принятия, константа выводится на
                //список журнала
                if (doc_elem.precheck_short.ToLower().Trim() == "принят")
                {
                    // Any text other than exactly "принят" (compared trimmed and lower-case) is
                    // treated as a refusal.
                    doc_elem.proc_status = (UInt32)CE1459DocProcStatus.DOC1459_CB_PROC_STATUS_OK;
                }
                else
                {
                    //тупо считаем чтов этом случае - Отказ
                    doc_elem.proc_status = (UInt32)CE1459DocProcStatus.DOC1459_CB_PROC_STATUS_BAD;
                }

                // Both throws end in the catch below, which turns them into err_msg and leaves res
                // false. proc_status has already been set by then.
                if (doc_elem.doc_date == DateTime.MinValue)
                {
                    throw new SystemException("В квитанции не найдена информация по дате направления");
                }

                if (doc_elem.precheck_short == "")
                {
                    throw new SystemException("В квитанции не найдена информация о результате обработки");
                }

                res = true;
            }
            catch (SystemException ex)
            {
                err_msg = "Ошибка внутреннего формата " + ex.Message;
            }

            return res;
        }

        /// <summary>
        /// Fills date, order numbers and request text from the document's name and XML. Failures
        /// are recorded in doc_elem as DOC1459_IS_PRECHECK_ERROR with a message; the method does
        /// not throw for them. The Substring calls outside the try need names long enough: at least
        /// 24 characters for lists and 50 for documents. The 54-character check in is_file_input_*
        /// covers documents.
        /// </summary>
        protected void read_file_specs(Doc1459Requistes doc_elem)
        {
            string tmp_err = "";
            // For archive list files, the date comes from the 8 characters at position 16 of the
            // short name. A value that does not parse leaves doc_date at MinValue and marks the
            // file with a name-format error.
            if (doc_elem.doc_type == EDoc1459InternalType.DOC_TYPE_1459_IN_ARJ_LIST
                ||
                doc_elem.doc_type == EDoc1459InternalType.DOC_TYPE_1459_IN_ARJ_LIST_SF)
            {
                //проанализируем значение имя arc.arj в архиве arj
                //10-0090-0009-260309-000002-1459-4.ARJ
                //ESDT-0090-150709.ARJ
                doc_elem.doc_date = xml_utils.read_date_time_type4(doc_elem.short_f_name.Substring(16, 8));
                if (doc_elem.doc_date == DateTime.MinValue)
                {
                    tmp_err = "Ошибка формата имени файла";
                    doc_elem.proc_status |= (UInt32)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR;
                    doc_elem.precheck_short = tmp_err;
                    doc_elem.precheck_long = tmp_err;
                }
            }

            if (doc_elem.doc_type == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF)
            {
                //SFCRTIT-4820-00000213-1459-4.XML
                //читаем номер время
                //SFCRTIT-0004-110213-1459-4.XML  
                if (!Int32.TryParse(doc_elem.short_f_name.Substring(41, 9), out doc_elem.ord_num))
                {
                    tmp_err = "Ошибка формата имени файла";
                    doc_elem.proc_status |= (UInt32)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR;
                    doc_elem.precheck_short = tmp_err;
                    doc_elem.precheck_long = tmp_err;
                    doc_elem.ord_num = -1;
                    doc_elem.ord_num_yy = -1;
                    return;
                }
                if (!Int32.TryParse(doc_elem.short_f_name.Substring(38, 2), out doc_elem.ord_num_yy))
                {
                    tmp_err = "Ошибка формата имени файла";
                    doc_elem.proc_status |= (UInt32)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR;
                    doc_elem.precheck_short = tmp_err;
                    doc_elem.precheck_long = tmp_err;
                    doc_elem.ord_num_yy = -1;
                    doc_elem.ord_num = -1;
                    return;
                }
                //далее читаем дату документа
                try
                {
                    // XmlDocument.Load throws XmlException, which derives from SystemException, so
                    // a malformed file is caught below like the explicit throws.
                    XmlDocument doc = new XmlDocument();
                    doc.Load(doc_elem.cache_full_f_name);



                    DateTime esdt_date_val = DateTime.MinValue;
                    XmlNodeList node_list = doc.GetElementsByTagName("D_ESSF");
                    // Only the first D_ESSF element is used. TIME_ESSF is applied only when that
                    // date parsed, and adds the time of day to it.
                    if (node_list.Count > 0)
                    {
                        // D_ESSF
                        esdt_date_val = xml_utils.read_date_time_type2(node_list[0].InnerText.Trim());
                    }
                    //по заявке 2011-23669


                    node_list = doc.GetElementsByTagName("TIME_ESSF");
                    if (node_list.Count > 0 && esdt_date_val != DateTime.MinValue)
                    {
                        //TIME_ESSF
                        //гармонизация с DT XSD 
                        esdt_date_val = xml_utils.read_time_type_1459(node_list[0].InnerText.Trim(), esdt_date_val);

                    }

                    // SF documents have no request field, so a fixed placeholder text is stored
                    // instead.
                    doc_elem.str_doc_req = "Н/Д";

                    doc_elem.doc_date = esdt_date_val;

                    if (doc_elem.doc_date == DateTime.MinValue)
                    {
                        throw new SystemException("не распознана дата документа (поля D_ESSF и TIME_ESSF)");
                    }
                }
                catch (SystemException ex)
                {
                    // The error texts overwrite earlier ones; db_load_arch_files adds archive and
                    // duplicate errors to them later through compose_error_msg.
                    new REvent(ex).log();
                    tmp_err = "Ошибка внутреннего формата";
                    doc_elem.proc_status |= (UInt32)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR;
                    doc_elem.precheck_short = tmp_err;
                    doc_elem.precheck_long = tmp_err + ": " + ex.Message;
                }
            }

            // DT documents use the same name offsets as SF documents and additionally require the
            // G092 element.
            if (doc_elem.doc_type == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC)
            {
                //читаем номер время
                if (!Int32.TryParse(doc_elem.short_f_name.Substring(41, 9), out doc_elem.ord_num))
                {
                    tmp_err = "Ошибка формата имени файла";
                    doc_elem.proc_status |= (UInt32)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR;
                    doc_elem.precheck_short = tmp_err;
                    doc_elem.precheck_long = tmp_err;
                    doc_elem.ord_num = -1;
                    doc_elem.ord_num_yy = -1;
                    return;
                }
                if (!Int32.TryParse(doc_elem.short_f_name.Substring(38, 2), out doc_elem.ord_num_yy))
                {
                    tmp_err = "Ошибка формата имени файла";
                    doc_elem.proc_status |= (UInt32)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR;
                    doc_elem.precheck_short = tmp_err;
                    doc_elem.precheck_long = tmp_err;
                    doc_elem.ord_num_yy = -1;
                    doc_elem.ord_num = -1;
                    return;
                }
                //далее читаем дату документа
                try
                {
                    // mns_ok records whether G092 was found. str_doc_req is filled before the date
                    // check, so it is kept even when the date check throws.
                    bool mns_ok = false;
                    XmlDocument doc = new XmlDocument();
                    doc.Load(doc_elem.cache_full_f_name);



                    DateTime esdt_date_val = DateTime.MinValue;
                    XmlNodeList node_list = doc.GetElementsByTagName("D_ESDT");
                    if (node_list.Count > 0)
                    {
                        // D_ESDT
                        esdt_date_val = xml_utils.read_date_time_type2(node_list[0].InnerText.Trim());
                    }
                    //по заявке 2011-23669


                    node_list = doc.GetElementsByTagName("TIME_ESDT");
                    if (node_list.Count > 0 && esdt_date_val != DateTime.MinValue)
                    {
                        //TIME_ESDT
                        //гармонизация с DT XSD 
                        esdt_date_val = xml_utils.read_time_type_1459(node_list[0].InnerText.Trim(), esdt_date_val);

                    }
                    node_list = doc.GetElementsByTagName("G092");
                    if (node_list.Count > 0)
                    {
                        XmlNode tmp_node = node_list[0];
                        doc_elem.str_doc_req = tmp_node.InnerText.Trim();
                        mns_ok = true;
                    }

                    doc_elem.doc_date = esdt_date_val;

                    if (doc_elem.doc_date == DateTime.MinValue)
                    {
                        throw new SystemException("не распознана дата документа (поля D_ESDT и TIME_ESDT)");
                    }
                    if (!mns_ok)
                    {
                        throw new SystemException("не распознано назв.орг (поле G092)");
                    }
                }
                catch (SystemException ex)
                {
                    new REvent(ex).log();
                    tmp_err = "Ошибка внутреннего формата";
                    doc_elem.proc_status |= (UInt32)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR;
                    doc_elem.precheck_short = tmp_err;
                    doc_elem.precheck_long = tmp_err + ": " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Parses a bank receipt for a DT document into doc_elem: receipt date and time, KO OK/BAD
        /// status, result text, and the name of the document it refers to. Returns false with
        /// err_msg, after logging, when reading fails or a required element is missing.
        /// </summary>
        protected bool read_ko_kvit_specs_dt(Doc1459Requistes doc_elem, out string err_msg)
        {
            err_msg = "";
            try
            {
                // The whole receipt text is kept as precheck_long and is stored with the receipt
                // row.
                doc_elem.precheck_long = System.IO.File.ReadAllText(doc_elem.cache_full_f_name, Encoding.Default);

                XmlDocument doc = new XmlDocument();
                doc.Load(doc_elem.cache_full_f_name);

                DateTime esdt_date_val = DateTime.MinValue;
                string check_status = "";
                // The date element is required; its time element only refines a date that has
                // already parsed.
                XmlNodeList node_list = doc.GetElementsByTagName("DATE_KVIT_ESDT_BNK");
                if (node_list.Count > 0)
                {
                    // DATE_KVIT_ESDT_BNK
                    esdt_date_val = xml_utils.read_date_time_type2(node_list[0].InnerText.Trim());
                }

                node_list = doc.GetElementsByTagName("TIME_KVIT_ESDT_BNK");
                if (node_list.Count > 0 && esdt_date_val != DateTime.MinValue)
                {
                    //TIME_KVIT_ESDT_BNK
                    esdt_date_val = xml_utils.read_time_type_1459(node_list[0].InnerText.Trim(), esdt_date_val);

                }

                doc_elem.doc_date = esdt_date_val;

                if (doc_elem.doc_date == DateTime.MinValue)
                {
                    throw new SystemException("не распознана дата проверки (поля DATE_KVIT_ESDT_BNK и TIME_KVIT_ESDT_BNK)");
                }

                //читаем статус проверки
                node_list = doc.GetElementsByTagName("REZ_ESDT");
                if (node_list.Count > 0)
                {
                    check_status = node_list[0].InnerText.Trim();

                }

                // REZ_ESDT must be present and non-empty; "0" means accepted and any other value
                // means refused.
                if (check_status == "")
                {
                    throw new SystemException("отсутствует обязательный элемент REZ_ESDT");
                }

                //формуриуем строку состояния
                if (check_status == "0")
                {

                    doc_elem.proc_status = (UInt32)CE1459DocProcStatus.DOC1459_KO_DOC_STATUS_OK;
                    doc_elem.precheck_short = "принято (без ошибок)";
                }
                else
                {
                    doc_elem.proc_status = (UInt32)CE1459DocProcStatus.DOC1459_KO_DOC_STATUS_BAD;
                    doc_elem.precheck_short = "не принято:";

                    // Each NAM_ERR_ESDT text is added to the result, separated by CRLF; the first
                    // one follows the colon directly. Example: errors A and B give "не
                    // принято:A\r\nB".
                    node_list = doc.GetElementsByTagName("NAM_ERR_ESDT");
                    for (int i = 0; i < node_list.Count; i++)
                    {
                        XmlNode tnode = node_list[i];
                        if (i > 0)
                        {
                            doc_elem.precheck_short += "\r\n";
                        }
                        doc_elem.precheck_short += tnode.InnerText.Trim();
                    }
                }

                //NFILE_ESDT
                node_list = doc.GetElementsByTagName("NFILE_ESDT");
                if (node_list.Count > 0)
                {
                    XmlNode tnode = node_list[0];
                    doc_elem._source_doc_name_uc_woe = tnode.InnerText.Trim();
                    // A name with a dot after the first character loses its extension and is
                    // upper-cased. A name without a dot is kept exactly as written.
                    if (doc_elem._source_doc_name_uc_woe.IndexOf('.') > 0)
                    {
                        doc_elem._source_doc_name_uc_woe = System.IO.Path.GetFileNameWithoutExtension(doc_elem._source_doc_name_uc_woe).ToUpper();
                    }
                }


                // The name is required because process_ko_kvit uses it to find the document the
                // receipt refers to.
                if (doc_elem._source_doc_name_uc_woe == "")
                {
                    throw new SystemException("отсутствует обязательный элемент NFILE_ESDT");
                }
            }
            catch (SystemException ex)
            {
                new REvent(ex).log();
                err_msg = "Ошибка чтения файла: " + ex.Message;
                return false;
            }
            return true;
        }



        /// <summary>
        /// Same as read_ko_kvit_specs_dt, but reads the SF element names (…_ESSF).
        /// </summary>
        protected bool read_ko_kvit_specs_sf(Doc1459Requistes doc_elem, out string err_msg)
        {
            err_msg = "";
            try
            {
                doc_elem.precheck_long = System.IO.File.ReadAllText(doc_elem.cache_full_f_name, Encoding.Default);

                XmlDocument doc = new XmlDocument();
                doc.Load(doc_elem.cache_full_f_name);

                DateTime esdt_date_val = DateTime.MinValue;
                string check_status = "";
                //DATE_KVIT_ESSF_BNK - отличие от xsd есть
                XmlNodeList node_list = doc.GetElementsByTagName("DATE_KVIT_ESSF_BNK");
                if (node_list.Count > 0)
                {
                    // DATE_KVIT_ESSF_BNK
                    esdt_date_val = xml_utils.read_date_time_type2(node_list[0].InnerText.Trim());
                }

                //TIME_KVIT_ESSF_BNK
                node_list = doc.GetElementsByTagName("TIME_KVIT_ESSF_BNK");
                if (node_list.Count > 0 && esdt_date_val != DateTime.MinValue)
                {
                    //TIME_KVIT_ESSF_BNK
                    esdt_date_val = xml_utils.read_time_type_1459(node_list[0].InnerText.Trim(), esdt_date_val);

                }

                doc_elem.doc_date = esdt_date_val;

                if (doc_elem.doc_date == DateTime.MinValue)
                {
                    throw new SystemException("не распознана дата проверки (поля DATE_KVIT_ESSF_BNK и TIME_KVIT_ESSF_BNK)");
                }

                //REZ_ESSF
                node_list = doc.GetElementsByTagName("REZ_ESSF");
                if (node_list.Count > 0)
                {
                    check_status = node_list[0].InnerText.Trim();

                }

                if (check_status == "")
                {
                    throw new SystemException("отсутствует обязательный элемент REZ_ESSF");
                }

                //формуриуем строку состояния
                if (check_status == "0")
                {

                    doc_elem.proc_status = (UInt32)CE1459DocProcStatus.DOC1459_KO_DOC_STATUS_OK;
                    doc_elem.precheck_short = "принято (без ошибок)";
                }
                else
                {
                    doc_elem.proc_status = (UInt32)CE1459DocProcStatus.DOC1459_KO_DOC_STATUS_BAD;
                    doc_elem.precheck_short = "не принято:";

                    node_list = doc.GetElementsByTagName("NAM_ERR_ESSF");
                    for (int i = 0; i < node_list.Count; i++)
                    {
                        XmlNode tnode = node_list[i];
                        if (i > 0)
                        {
                            doc_elem.precheck_short += "\r\n";
                        }
                        doc_elem.precheck_short += tnode.InnerText.Trim();
                    }
                }

                //NFILE_ESSF
                node_list = doc.GetElementsByTagName("NFILE_ESSF");
                if (node_list.Count > 0)
                {
                    XmlNode tnode = node_list[0];
                    doc_elem._source_doc_name_uc_woe = tnode.InnerText.Trim();
                    if (doc_elem._source_doc_name_uc_woe.IndexOf('.') > 0)
                    {
                        doc_elem._source_doc_name_uc_woe = System.IO.Path.GetFileNameWithoutExtension(doc_elem._source_doc_name_uc_woe).ToUpper();
                    }
                }


                if (doc_elem._source_doc_name_uc_woe == "")
                {
                    throw new SystemException("отсутствует обязательный элемент NFILE_ESSF");
                }
            }
            catch (SystemException ex)
            {
                new REvent(ex).log();
                err_msg = "Ошибка чтения файла: " + ex.Message;
                return false;
            }
            return true;
        }

        //функции для редактора необходимости выбора статуса
        public void remove_arch_from_db_by_fts_id(Int64 arch_id)
        {
            // Unlike user_remove_fts_trans_from_db_by_ids, this checks no lock, removes the
            // archive record whatever its type, and increments no state sequence.
            db_conn.do_command_query("DELETE FROM s_1459_files WHERE tr_fts_id =" + arch_id.ToString(), true, true);
            db_conn.do_command_query("DELETE FROM s_1459_tr_files WHERE tr_file_id=" + arch_id.ToString(), true, true);
        }

        public void remove_doc_from_db(Int64 doc_id)
        {
            // Deletes one row only; the archive's tr_fts_count is not recalculated here.
            db_conn.do_command_query("DELETE FROM s_1459_files WHERE file_id =" + doc_id.ToString(), true, true);
        }

        /// <summary>
        /// Reads the date from the fixed position in a transport archive name. "KESDT" names have
        /// one more leading character than "ESDT" names, so their offset is 16 instead of 15. Any
        /// other prefix gives MinValue.
        /// </summary>
        public static DateTime read_tran_file_date_by_name(string file_name_short)
        {
            file_name_short = file_name_short.ToUpper();
            //попытка определить 
            if (file_name_short.StartsWith("ESDT"))
            {
                // Matches is_file_input_arch, which accepts ESDT names only if they are 31
                // characters long and have digits at 15–22.
                return xml_utils.read_date_time_type4(file_name_short.Substring(15, 8));
            }
            //попытка определить 
            if (file_name_short.StartsWith("KESDT"))
            {
                return xml_utils.read_date_time_type4(file_name_short.Substring(16, 8));
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Moves a notification file into the configured backup folder and returns that folder, or
        /// "" when no folder is configured or the folder does not exist. The source file is gone
        /// afterwards, so callers must not read it again.
        /// </summary>
        protected string backup_in_kvit_file(string source_full_f_path, DateTime proc_dt, string short_arch_name, EDoc1459InternalType doc_type)
        {

            bool dt_mode = false;
            bool sf_mode = false;
            // Any type other than the two notification types leaves both modes false, and the
            // config lookup decides what that gives.
            if (doc_type == EDoc1459InternalType.DOC_TYPE_1459_UV_CB_TRAN)
            {
                dt_mode = true;
            }
            if (doc_type == EDoc1459InternalType.DOC_TYPE_1459_UV_CB_TRAN_SF)
            {
                sf_mode = true;
            }

            if (f_config.get_dir_backup_in_kvits(dt_mode, sf_mode) == "")
            {
                return "";
            }

            string dir_res = "";
            try
            {
                string f_name = Path.GetFileName(source_full_f_path);
                // The directory template is filled from the file name, the processing date and the
                // archive name. The result goes through file_utils.get_directory_name to give the
                // folder.
                RCRuntimeStore c_store = new RCRuntimeStore(f_name, "", "", proc_dt, short_arch_name);

                string f_backup_dir = file_utils.get_directory_name(RCStrProcessor.fill_res_value_mini_n_x(f_config.get_dir_backup_in_kvits(dt_mode, sf_mode), c_store));

                // The folder is not created here; a missing folder is only logged, and no backup
                // is made.
                if (!Directory.Exists(f_backup_dir))
                {
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка создания директории:" + f_backup_dir).log();
                    return "";
                }

                dir_res = Path.Combine(f_backup_dir, f_name);
                // Any earlier copy with the same name is deleted first, then the file is moved
                // after a 200 ms pause, because File.Move does not overwrite an existing target.
                File.Delete(dir_res);
                System.Threading.Thread.Sleep(200);
                File.Move(source_full_f_path, dir_res);
                // Callers store the folder, not the full file path.
                dir_res = Path.GetDirectoryName(dir_res);
            }
            catch (Exception ex)
            {
                // Errors are only logged. dir_res then holds whatever had been assigned before the
                // exception.
                new REvent(ex).log();
            }
            return dir_res;
        }

        /// <summary>
        /// Same steps as backup_in_kvit_file, but for the loaded archive file and the archive
        /// backup folder. db_load_arch_files therefore reads the archive's size before calling it.
        /// </summary>
        protected string backup_tran_file(string source_full_f_path, DateTime load_dt, string short_arch_name, bool dt_mode, bool sf_mode)
        {
            if (f_config.get_dir_backup_in_arch(dt_mode, sf_mode) == "")
            {

                return "";
            }

            string dir_res = "";
            try
            {
                string f_name = Path.GetFileName(source_full_f_path);
                RCRuntimeStore c_store = new RCRuntimeStore(f_name, "", "", load_dt, short_arch_name);

                string f_backup_dir = file_utils.get_directory_name(RCStrProcessor.fill_res_value_mini_n_x(f_config.get_dir_backup_in_arch(dt_mode, sf_mode), c_store));
                if (!Directory.Exists(f_backup_dir))
                {
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка создания директории:" + f_backup_dir).log();
                    return "";
                }
                dir_res = Path.Combine(f_backup_dir, f_name);
                File.Delete(dir_res);
                System.Threading.Thread.Sleep(200);
                File.Move(source_full_f_path, dir_res);
                dir_res = Path.GetDirectoryName(dir_res);
            }
            catch (Exception ex)
            {
                new REvent(ex).log();
            }
            return dir_res;
        }

        /// <summary>
        /// Copies a DT or SF document, and its companion file when source_full_ukep_f_path is not
        /// empty, into the document backup folder. It copies rather than moves because the cache
        /// path is still stored in f_path_cache.
        /// </summary>
        protected string backup_dt_file(string source_full_f_path, DateTime load_dt, string short_arch_name,
            string source_full_ukep_f_path, bool dt_mode, bool sf_mode)
        {

            //бекап файлов реестров и счетов фактур
            if (f_config.get_dir_backup_in_dts(dt_mode, sf_mode) == "")
            {
                return "";
            }

            string dir_res = "";
            try
            {
                string f_name = Path.GetFileName(source_full_f_path);
                RCRuntimeStore c_store = new RCRuntimeStore(f_name, "", "", load_dt, short_arch_name);

                string f_backup_dir = file_utils.get_directory_name(RCStrProcessor.fill_res_value_mini_n_x(f_config.get_dir_backup_in_dts(dt_mode, sf_mode), c_store));
                if (!Directory.Exists(f_backup_dir))
                {
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка создания директории:" + f_backup_dir).log();
                    return "";
                }
                dir_res = Path.Combine(f_backup_dir, f_name);
                // The copy overwrites an existing file with the same name.
                File.Copy(source_full_f_path, dir_res, true);

                if (source_full_ukep_f_path != "")
                {
                    string ukep_f_name = Path.GetFileName(source_full_ukep_f_path);
                    File.Copy(source_full_ukep_f_path, Path.Combine(f_backup_dir, ukep_f_name), true);
                }

                dir_res = Path.GetDirectoryName(dir_res);
            }
            catch (Exception ex)
            {
                new REvent(ex).log();
            }
            return dir_res;
        }

        /// <summary>
        /// Returns true when any row, of any type or state, already carries this upper-case name.
        /// es_load_date is then the latest dt_create, and fts_arch_name the last non-null archive
        /// name in load order.
        /// </summary>
        public bool check_dt_for_doubles(string name_uc_woe, out DateTime es_load_date, out string fts_arch_name)
        {
            fts_arch_name = "";
            es_load_date = DateTime.MinValue;

            NpgsqlDataReader tReader = null;
            db_conn.do_exec_query("SELECT " +
                "dt_create, tr_fts_name FROM s_1459_files WHERE _name_uc_woe = '" + sql_escape(name_uc_woe) + "' ORDER BY dt_create",
                out tReader, false, false);

            while (tReader.Read())
            {
                es_load_date = (DateTime)tReader["dt_create"];
                if (tReader["tr_fts_name"] != System.DBNull.Value)
                {
                    fts_arch_name = tReader["tr_fts_name"] as string;
                }
            }
            tReader.Close();

            if (es_load_date != DateTime.MinValue)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when an archive record with this exact f_short_name exists, and gives its
        /// latest load date.
        /// </summary>
        public bool check_arch_for_doubles(string name_uc, out DateTime es_load_date)
        {
            es_load_date = DateTime.MinValue;

            NpgsqlDataReader tReader = null;
            db_conn.do_exec_query("SELECT " +
                "dt_create FROM s_1459_tr_files WHERE f_short_name = '" + sql_escape(name_uc) + "' ORDER BY dt_create",
                out tReader, false, false);

            while (tReader.Read())
            {
                es_load_date = (DateTime)tReader["dt_create"];
            }
            tReader.Close();

            if (es_load_date != DateTime.MinValue)
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// возвращает id загруженного архива
        /// </summary>
        public Int64 db_load_arch_files(List<Doc1459Requistes> elems, List<Doc1459Requistes> elems_sf,
            string arch_full_f_path, DateTime arch_load_dt)
        {
            // Splits the documents into DT and SF lists, checks the archive, backs up the files
            // and inserts one archive record plus one locked document row per file. Returns the
            // archive id, or 0 when the archive holds no DT or SF document, in which case nothing
            // is written or moved. elems and elems_sf are changed in place.
            bool dt_mode = false;
            bool sf_mode = false;
            int files_count = 0;
            Int64 tran_id = 0;


            //вытаскиваем ЭСС
            for (int i = 0; i < elems.Count; i++)
            {
                // SF documents and SF lists are moved from elems to the end of elems_sf.
                // RemoveAt(i--) lets the loop look at the element that moves into slot i.
                if (elems[i].doc_type == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF
                    || elems[i].doc_type == EDoc1459InternalType.DOC_TYPE_1459_IN_ARJ_LIST_SF)
                {
                    elems_sf.Add(elems[i]);

                    if (elems[i].doc_type == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF)
                    {
                        // files_count counts documents only, not list files, and becomes
                        // tr_fts_count of every row.
                        files_count++;
                    }
                    elems.RemoveAt(i--);
                    sf_mode = true;
                    continue;
                }

                if (elems[i].doc_type == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC)
                {
                    dt_mode = true;
                    files_count++;
                }
            }

            string tac_f_name = Path.GetFileName(arch_full_f_path).ToUpper();
            string tac_f_name_woe = Path.GetFileNameWithoutExtension(arch_full_f_path).ToUpper();

            // ESDT_CNT counts list files of both kinds. Elements of any other type are dropped,
            // and only the first of them is named in str_doc_err.
            int ESDT_CNT = 0;
            string str_doc_err = "";
            for (int i = 0; i < elems.Count; i++)
            {
                if (elems[i].doc_type == EDoc1459InternalType.DOC_TYPE_1459_IN_ARJ_LIST)
                {
                    ESDT_CNT++;
                    continue;
                }
                if (elems[i].doc_type != EDoc1459InternalType.DOC_TYPE_1459_IN_DOC)
                {
                    if (str_doc_err == "")
                    {
                        str_doc_err = "Одно или более ЭС не распознано - ";
                        str_doc_err += elems[i].short_f_name;
                    }
                    elems.RemoveAt(i--);
                    continue;
                }
            }
            for (int i = 0; i < elems_sf.Count; i++)
            {
                if (elems_sf[i].doc_type == EDoc1459InternalType.DOC_TYPE_1459_IN_ARJ_LIST_SF)
                {
                    ESDT_CNT++;
                    continue;
                }
                if (elems_sf[i].doc_type != EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF)
                {
                    if (str_doc_err == "")
                    {
                        str_doc_err = "Одно или более ЭС не распознано - ";
                        str_doc_err += elems_sf[i].short_f_name;
                    }
                    elems_sf.RemoveAt(i--);
                    continue;
                }
            }

            // With no documents, the method returns before any id is drawn or any backup is made.
            if (files_count == 0)
                return 0;

            //записанные документы сразу попадают в состояние ESD_ACCEPTED, за исключением случаев когда
            //не был загружен arj - он нужен для проверок
            //документы из arc
            tran_id = db_conn.get_seq_and_incr("s_1459_files_id_seq", true);

            // read_file_specs is run on every element before sorting, because the sort and the
            // counters below use the ord_num values it fills in.
            bool emsg_list_not_found = false;
            for (int i = 0; i < elems.Count; i++)
            {
                read_file_specs(elems[i]);
                if (elems[i].doc_type == EDoc1459InternalType.DOC_TYPE_1459_IN_ARJ_LIST)
                {
                    if ((elems[i].proc_status & (uint)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR) > 0)
                    {
                        emsg_list_not_found = true;
                    }
                }
            }

            for (int i = 0; i < elems_sf.Count; i++)
            {
                read_file_specs(elems_sf[i]);
                if (elems_sf[i].doc_type == EDoc1459InternalType.DOC_TYPE_1459_IN_ARJ_LIST_SF)
                {
                    if ((elems_sf[i].proc_status & (uint)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR) > 0)
                    {
                        emsg_list_not_found = true;
                    }
                }
            }

            //синхронизация счетчиков по порядку
            elems.Sort();
            // Document ids are drawn below in the order set by this sort.
            elems_sf.Sort();

            //контроль арх - как правило контроль дублированного имени
            //обязательно также контроль по имени файла уже после расшифровки его
            string custom_err = "";
            string custom_err_long = "";
            DateTime esd_load_date;
            bool has_arch_err = false;

            // A repeated archive name marks every element with the archive error and turns off the
            // per-document duplicate check below.
            bool double_arch = false;
            if (check_arch_for_doubles(tac_f_name, out esd_load_date))
            {
                custom_err = "Архив с таким именем был принят ранее";
                custom_err_long = "Архив с таким именем был принят ранее: архив был загружен ранее " + esd_load_date.ToString("dd.MM.yyyy");

                has_arch_err = true;
                double_arch = true;
            }

            if (str_doc_err != "")
            {
                Doc1459Errors.compose_error_msg(ref custom_err, ref custom_err_long, "Одно или более ЭС не распознано", str_doc_err);
                has_arch_err = true;
            }
            // Archives containing SF documents are not required to have a list file; a DT-only
            // archive without one gets the error.
            if (ESDT_CNT == 0 && !sf_mode)
            {
                Doc1459Errors.compose_error_msg(ref custom_err, ref custom_err_long, "Отсутствует файл перечня", "Отсутствует файл перечня");
                has_arch_err = true;
            }
            else
            {
                if (emsg_list_not_found)
                {
                    Doc1459Errors.compose_error_msg(ref custom_err, ref custom_err_long, "Имя файла перечня не соотв.формату", "Отсутствует файл перечня");
                    has_arch_err = true;
                }
            }


            // Must come before backup_tran_file, which moves the archive file away.
            Int64 arch_size = file_utils.get_file_size(arch_full_f_path, true, false);

            string f_path_backup = backup_tran_file(arch_full_f_path, arch_load_dt, tac_f_name_woe, dt_mode, sf_mode);

            //формирумем статистику счетчиков номеров включая 1D,1C архив
            Int32 tcnt0 = -1;
            // The lowest and highest year (…_9) and number of the DT documents, -1 while no
            // document has valid numbers. Each of the four limits is tracked on its own.
            Int32 tcnt1 = -1;
            Int32 tcnt0_9 = -1;
            Int32 tcnt1_9 = -1;

            Int32 tcnt0_sf = -1;
            Int32 tcnt1_sf = -1;
            Int32 tcnt0_9_sf = -1;
            Int32 tcnt1_9_sf = -1;


            for (int i = 0; i < elems.Count; i++)
            {
                // Example: files with (year, number) (11, 5) and (12, 3) give g0 = 11, n0 = 3, g1
                // = 12, n1 = 5. The lowest year and the lowest number need not come from the same
                // file.
                if (elems[i].is_ord_nums_ok())
                {
                    //year
                    if (tcnt0_9 == -1)
                    {
                        tcnt0_9 = elems[i].ord_num_yy;
                    }
                    else
                    {
                        if (tcnt0_9 > elems[i].ord_num_yy) //0 лог - нижн огран
                        {
                            tcnt0_9 = elems[i].ord_num_yy;
                        }
                    }
                    if (tcnt1_9 == -1)
                    {
                        tcnt1_9 = elems[i].ord_num_yy;
                    }
                    else
                    {
                        if (tcnt1_9 < elems[i].ord_num_yy) //1 лог - верх огран
                        {
                            tcnt1_9 = elems[i].ord_num_yy;
                        }
                    }
                    //номер файла в году
                    if (tcnt0 == -1)
                    {
                        tcnt0 = elems[i].ord_num;
                    }
                    else
                    {
                        if (tcnt0 > elems[i].ord_num) //0 лог - нижн огран
                        {
                            tcnt0 = elems[i].ord_num;
                        }
                    }
                    if (tcnt1 == -1)
                    {
                        tcnt1 = elems[i].ord_num;
                    }
                    else
                    {
                        if (tcnt1 < elems[i].ord_num) //1 лог - верх огран
                        {
                            tcnt1 = elems[i].ord_num;
                        }
                    }
                }

                // Every element gets the archive's name, document count, id, load time and the
                // state DOC_PROC_STATE_INBOX.
                elems[i].tr_fts_name = tac_f_name;
                elems[i].tr_fts_cnt = files_count;
                elems[i].tr_fts_id = tran_id;
                elems[i].dt_create = arch_load_dt;
                elems[i].doc_state = CE1459DocState.DOC_PROC_STATE_INBOX;
                // Documents are stored locked; clear_es_locked_flag or service_clear_locked_flag
                // removes the lock later.
                elems[i].proc_status |= (uint)CE1459DocProcStatus.DOC1459_IS_FILE_LOCKED;

                elems[i].doc_id = db_conn.get_seq_and_incr("s_1459_files_id_seq", true);
                //сохранение ЭС
                elems[i].f_path_backup = backup_dt_file(elems[i].cache_full_f_name, arch_load_dt, tac_f_name_woe, elems[i].cache_full_ukep_f_name, true, false);
                string custom_err_elem = "";
                // The archive-level error texts are added to the element's own errors and flagged
                // with DOC1459_IS_PRECHECK_ERROR_ARCH. clear_err_flags_by_all_list_id clears this
                // bit again.
                if (has_arch_err)
                {
                    Doc1459Errors.compose_error_msg(ref elems[i].precheck_short, ref elems[i].precheck_long, custom_err, custom_err_long);
                    elems[i].proc_status |= (uint)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR_ARCH;
                }


                if (!double_arch)
                {
                    //проверка на дублирование по имени в других архивах
                    DateTime esd_load_date1;

                    string fts_arch_name;
                    if (elems[i].doc_type == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC ||
                        elems[i].doc_type == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF)
                    {
                        // This runs before any row of this archive is inserted, so a match can
                        // only come from an earlier load.
                        if (check_dt_for_doubles(elems[i].name_uc_woe, out esd_load_date1, out fts_arch_name))
                        {
                            custom_err_elem = "Дублирование по имени DT-файла в других архивах" ;
                            string custom_err_elem_l = "Дублирование по имени DT-файла в других архивах: ЭС было загружено ранее " +
                        esd_load_date1.ToString("dd.MM.yyyy");

                            if (fts_arch_name != "")
                            {
                                custom_err_elem_l += " в архивном файле " + fts_arch_name;
                            }

                            Doc1459Errors.compose_error_msg(ref elems[i].precheck_short, ref elems[i].precheck_long, custom_err_elem, custom_err_elem_l);
                            elems[i].proc_status |= (uint)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR;
                        }
                    }
                }
            }

            //для написания SF
            for (int i = 0; i < elems_sf.Count; i++)
            {
                // Same counters and duplicate checks for SF documents, with their own sf limits
                // and the SF backup folder.
                if (elems_sf[i].is_ord_nums_ok())
                {
                    //year
                    if (tcnt0_9_sf == -1)
                    {
                        tcnt0_9_sf = elems_sf[i].ord_num_yy;
                    }
                    else
                    {
                        if (tcnt0_9_sf > elems_sf[i].ord_num_yy) //0 лог - нижн огран
                        {
                            tcnt0_9_sf = elems_sf[i].ord_num_yy;
                        }
                    }
                    if (tcnt1_9_sf == -1)
                    {
                        tcnt1_9_sf = elems_sf[i].ord_num_yy;
                    }
                    else
                    {
                        if (tcnt1_9_sf < elems_sf[i].ord_num_yy) //1 лог - верх огран
                        {
                            tcnt1_9_sf = elems_sf[i].ord_num_yy;
                        }
                    }
                    //номер файла в году
                    if (tcnt0_sf == -1)
                    {
                        tcnt0_sf = elems_sf[i].ord_num;
                    }
                    else
                    {
                        if (tcnt0_sf > elems_sf[i].ord_num) //0 лог - нижн огран
                        {
                            tcnt0_sf = elems_sf[i].ord_num;
                        }
                    }
                    if (tcnt1_sf == -1)
                    {
                        tcnt1_sf = elems_sf[i].ord_num;
                    }
                    else
                    {
                        if (tcnt1_sf < elems_sf[i].ord_num) //1 лог - верх огран
                        {
                            tcnt1_sf = elems_sf[i].ord_num;
                        }
                    }
                }

                elems_sf[i].tr_fts_name = tac_f_name;
                elems_sf[i].tr_fts_cnt = files_count;
                elems_sf[i].tr_fts_id = tran_id;
                elems_sf[i].dt_create = arch_load_dt;
                elems_sf[i].doc_state = CE1459DocState.DOC_PROC_STATE_INBOX;
                elems_sf[i].proc_status |= (uint)CE1459DocProcStatus.DOC1459_IS_FILE_LOCKED;

                elems_sf[i].doc_id = db_conn.get_seq_and_incr("s_1459_files_id_seq", true);
                //сохранение ЭС
                elems_sf[i].f_path_backup = backup_dt_file(elems_sf[i].cache_full_f_name, arch_load_dt, tac_f_name_woe, elems_sf[i].cache_full_ukep_f_name, false, true);
                string custom_err_elem = "";
                if (has_arch_err)
                {
                    Doc1459Errors.compose_error_msg(ref elems_sf[i].precheck_short, ref elems_sf[i].precheck_long, custom_err, custom_err_long);
                    elems_sf[i].proc_status |= (uint)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR_ARCH;
                }


                if (!double_arch)
                {
                    //проверка на дублирование по имени в других архивах
                    DateTime esd_load_date1;

                    string fts_arch_name;
                    if (elems_sf[i].doc_type == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC ||
                        elems_sf[i].doc_type == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF)
                    {
                        if (check_dt_for_doubles(elems_sf[i].name_uc_woe, out esd_load_date1, out fts_arch_name))
                        {
                            custom_err_elem = "Дублирование по имени DT-файла в других архивах" ;
                            string custom_err_elem_l = "Дублирование по имени DT-файла в других архивах: ЭС было загружено ранее " +
                        esd_load_date1.ToString("dd.MM.yyyy");

                            if (fts_arch_name != "")
                            {
                                custom_err_elem_l += " в архивном файле " + fts_arch_name;
                            }

                            Doc1459Errors.compose_error_msg(ref elems_sf[i].precheck_short, ref elems_sf[i].precheck_long, custom_err_elem, custom_err_elem_l);
                            elems_sf[i].proc_status |= (uint)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR;
                        }
                    }
                }
            }

            // Reads the report date at position 15 of the archive name. The name must be at least
            // 23 characters long, since this call is outside any try.
            DateTime arch_fts_dt_name = xml_utils.read_date_time_type4(tac_f_name.Substring(15, 8));
            //создание файла
            db_conn.do_command_query_par("INSERT INTO s_1459_tr_files(tr_file_id, dt_create, dt_otch, "
                + "f_short_name, tran_type, f_count, f_size, g0, n0, g1, n1,has_dt_files, has_sf_files, "
                + "sf_g0, sf_n0, sf_g1, sf_n1)VALUES("
                + tran_id.ToString() + ","
                + sql_utils.DateTime_ToSqlDateStr_auto(arch_load_dt, true) + ","
                + sql_utils.DateTime_ToSqlDateStr_auto(arch_fts_dt_name, false)

                + ", :param01 ,"
                + ((int)EDoc1459InternalType.DOC_TYPE_1459_TRANSP_FILE_TO_KO).ToString() + "," + files_count.ToString() + ","
                + arch_size.ToString() + ","
                + sql_utils.IntOrNull(tcnt0_9, -1) + "," + sql_utils.IntOrNull(tcnt0, -1) + ","
                + sql_utils.IntOrNull(tcnt1_9, -1) + "," + sql_utils.IntOrNull(tcnt1, -1) + "," + dt_mode.ToString() + "," + sf_mode.ToString() + ","
                + sql_utils.IntOrNull(tcnt0_9_sf, -1) + "," + sql_utils.IntOrNull(tcnt0_sf, -1) + ","
                + sql_utils.IntOrNull(tcnt1_9_sf, -1) + "," + sql_utils.IntOrNull(tcnt1_sf, -1)
                + ")", new string[] { tac_f_name }, false, false);


            // The archive record is inserted first, with type DOC_TYPE_1459_TRANSP_FILE_TO_KO, the
            // DT and SF mode flags and both sets of limits, where -1 stands for no value. The
            // backup folder is only written when the move succeeded.
            if (f_path_backup != "")
            {
                db_conn.do_command_query_par("UPDATE s_1459_tr_files "
                     + "SET f_path_backup=:param01 "
                     + "  WHERE tr_file_id =  " + tran_id.ToString()
                     , new string[] { f_path_backup }, false, false);
            }


            //загружаем ЭС на сервер
            for (int i = 0; i < elems.Count; i++)
            {
                //размер файла
                db_conn.do_command_query_par("INSERT INTO s_1459_files("
                     + "  file_id, dt_create, doc_date, ord_num, ord_num_yy, f_short_name, f_size, io_type, doc_type, doc_state, doc_proc_status, f_path_cache,"
                     + "_name_uc_woe, tr_fts_id, tr_fts_name, tr_fts_count,_g0,_n0, _g1, _n1) "
                     + " VALUES("
                     + elems[i].doc_id.ToString() + ", "
                     + sql_utils.DateTime_ToSqlDateStr_auto(arch_load_dt, true) + ", "
                     + sql_utils.DateTime_ToSqlDateStr_auto(elems[i].doc_date, false) + ", "
                     + sql_utils.IntOrNull(elems[i].ord_num, -1) + ", "
                     + sql_utils.IntOrNull(elems[i].ord_num_yy, -1) + ", "
                     + "'" + sql_escape(elems[i].short_f_name) + "',"
                     + elems[i].f_size.ToString() + ","
                     + ((int)io_type).ToString() + ","
                     + ((int)elems[i].doc_type).ToString() + ","
                     + elems[i].doc_state.ToString() + ","
                     + elems[i].proc_status.ToString() + ","
                     + ":param01" + ","
                     + "'" + sql_escape(elems[i].name_uc_woe) + "', "
                     + elems[i].tr_fts_id.ToString() + ", "
                     + "'" + sql_escape(elems[i].tr_fts_name.ToString()) + "',"
                     + elems[i].tr_fts_cnt.ToString() + ","
                     + sql_utils.IntOrNull(tcnt0_9, -1) + ","
                     + sql_utils.IntOrNull(tcnt0, -1) + ","
                     + sql_utils.IntOrNull(tcnt1_9, -1) + ","
                     + sql_utils.IntOrNull(tcnt1, -1) + ")"
                     , new string[] { elems[i].cache_full_f_name }, false, false);

                //мы используем отдельную переменную для почты ЭС инфо в виде общей строки
                if (elems[i].str_doc_req != "")
                {
                    // Each document row carries the archive-wide DT limits in _g0…_n1. The
                    // optional text fields are written in separate parameterized updates, skipped
                    // when empty.
                    db_conn.do_command_query_par("UPDATE s_1459_files SET " +
                    "str_doc_req=:param01 WHERE file_id=" + elems[i].doc_id.ToString()
                    , new string[] { elems[i].str_doc_req }, false, false);
                }
                if (elems[i].f_path_backup != "")
                {
                    db_conn.do_command_query_par("UPDATE s_1459_files SET "
                     + "f_path_backup=:param01  WHERE file_id =  " + elems[i].doc_id.ToString()
                     , new string[] { elems[i].f_path_backup }, false, false);
                }
                if (elems[i].precheck_short != "")
                {
                    db_conn.do_command_query_par("UPDATE s_1459_files SET "
                  + "precheck_err_short=:param01  WHERE file_id =  " + elems[i].doc_id.ToString()
                  , new string[] { elems[i].precheck_short }, false, false);
                }
                if (elems[i].precheck_long != "")
                {
                    db_conn.do_command_query_par("UPDATE s_1459_files SET "
                  + "precheck_err_long=:param01  WHERE file_id =  " + elems[i].doc_id.ToString()
                  , new string[] { elems[i].precheck_long }, false, false);
                }
            }

            // SF rows store their numbers in sf_ord_num and sf_ord_num_yy and the SF limits in
            // _sf_g0…_sf_n1, instead of the DT columns.
            for (int i = 0; i < elems_sf.Count; i++)
            {
                //размер файла
                db_conn.do_command_query_par("INSERT INTO s_1459_files("
                     + "  file_id, dt_create, doc_date, sf_ord_num, sf_ord_num_yy, f_short_name, f_size, io_type, doc_type, doc_state, doc_proc_status, f_path_cache,"
                     + "_name_uc_woe, tr_fts_id, tr_fts_name, tr_fts_count, _sf_g0, _sf_n0, _sf_g1, _sf_n1) "
                     + " VALUES("
                     + elems_sf[i].doc_id.ToString() + ", "
                     + sql_utils.DateTime_ToSqlDateStr_auto(arch_load_dt, true) + ", "
                     + sql_utils.DateTime_ToSqlDateStr_auto(elems_sf[i].doc_date, false) + ", "
                     + sql_utils.IntOrNull(elems_sf[i].ord_num, -1) + ", "
                     + sql_utils.IntOrNull(elems_sf[i].ord_num_yy, -1) + ", "
                     + "'" + sql_escape(elems_sf[i].short_f_name) + "',"
                     + elems_sf[i].f_size.ToString() + ","
                     + ((int)io_type).ToString() + ","
                     + ((int)elems_sf[i].doc_type).ToString() + ","
                     + elems_sf[i].doc_state.ToString() + ","
                     + elems_sf[i].proc_status.ToString() + ","
                     + ":param01" + ","
                     + "'" + sql_escape(elems_sf[i].name_uc_woe) + "', "
                     + elems_sf[i].tr_fts_id.ToString() + ", "
                     + "'" + sql_escape(elems_sf[i].tr_fts_name.ToString()) + "',"
                     + elems_sf[i].tr_fts_cnt.ToString() + ","
                    + sql_utils.IntOrNull(tcnt0_9_sf, -1) + ","
                    + sql_utils.IntOrNull(tcnt0_sf, -1) + ","
                    + sql_utils.IntOrNull(tcnt1_9_sf, -1) + ","
                    + sql_utils.IntOrNull(tcnt1_sf, -1) + ")"
                     , new string[] { elems_sf[i].cache_full_f_name }, false, false);

                //мы используем отдельную переменную для почты ЭС инфо в виде общей строки
                if (elems_sf[i].str_doc_req != "")
                {
                    db_conn.do_command_query_par("UPDATE s_1459_files SET " +
                    "str_doc_req=:param01 WHERE file_id=" + elems_sf[i].doc_id.ToString()
                    , new string[] { elems_sf[i].str_doc_req }, false, false);
                }
                if (elems_sf[i].f_path_backup != "")
                {
                    db_conn.do_command_query_par("UPDATE s_1459_files SET "
                     + "f_path_backup=:param01  WHERE file_id =  " + elems_sf[i].doc_id.ToString()
                     , new string[] { elems_sf[i].f_path_backup }, false, false);
                }
                if (elems_sf[i].precheck_short != "")
                {
                    db_conn.do_command_query_par("UPDATE s_1459_files SET "
                  + "precheck_err_short=:param01  WHERE file_id =  " + elems_sf[i].doc_id.ToString()
                  , new string[] { elems_sf[i].precheck_short }, false, false);
                }
                if (elems_sf[i].precheck_long != "")
                {
                    db_conn.do_command_query_par("UPDATE s_1459_files SET "
                  + "precheck_err_long=:param01  WHERE file_id =  " + elems_sf[i].doc_id.ToString()
                  , new string[] { elems_sf[i].precheck_long }, false, false);
                }
            }

            // The same id is tr_file_id of the archive record and tr_fts_id of every row inserted
            // here.
            return tran_id;
        }
        /// <summary>
        /// Returns the most recent receipt, the highest file_id of either receipt type, linked to
        /// the document through emsg_root_id, or null when there is none.
        /// </summary>
        public R1459ListElem find_ko_kvits_by_fts_es(Int64 fts_doc_id)
        {
            R1459ListElem res = null;
            NpgsqlDataReader tReader = null;
            db_conn.do_exec_query("SELECT * " +
                "from s_1459_files WHERE emsg_root_id = " + fts_doc_id.ToString()
                + " AND (doc_type=" + ((int)EDoc1459InternalType.DOC_TYPE_1459_KVIT_FE).ToString()
                + " OR doc_type = "+ ((int)EDoc1459InternalType.DOC_TYPE_1459_KVIT_FE_SF).ToString() + ") ORDER BY file_id DESC",
                out tReader, true, true);
            if (tReader.Read())
            {
                res = new R1459ListElem(tReader, false, E1459DocViewStyle.DOC_VIEW_STYLE_1459_OUT_ARCH);
            }
            tReader.Close();
            return res;
        }

        public bool db_load_ko_kvit(Doc1459Requistes ko_kvit_elem, out string err_msg, UInt32 epvv_send_mode)
        {
            err_msg = "";

            // The receipt's own load time; doc_date is filled from the receipt's contents by the
            // parser.
            ko_kvit_elem.dt_create = System.DateTime.Now;

            // Only the two receipt types are parsed; another type goes on with whatever fields
            // doc_elem already has.
            if (ko_kvit_elem.doc_type == EDoc1459InternalType.DOC_TYPE_1459_KVIT_FE)
            {
                if (!read_ko_kvit_specs_dt(ko_kvit_elem, out err_msg))
                {
                    return false;
                }
            }

            if (ko_kvit_elem.doc_type == EDoc1459InternalType.DOC_TYPE_1459_KVIT_FE_SF)
            {
                if (!read_ko_kvit_specs_sf(ko_kvit_elem, out err_msg))
                {
                    return false;
                }
            }

            //квитанции из ЕПВВ в базу не записываются
            if (epvv_send_mode == lkcb_workflow.EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_EPVV)
            {
                // EPVV receipts are parsed, so a malformed one still returns false, but they are
                // not stored and no document is updated.
                return true;
            }

            // Updates the matched document before the receipt row is written, so that the row can
            // store found_es_id as its emsg_root_id.
            process_ko_kvit(ko_kvit_elem, out Int64 found_es_id, out DateTime load_dt, out string fts_arch, epvv_send_mode);

            ko_kvit_elem.doc_id = db_conn.get_seq_and_incr("s_1459_files_id_seq", true);

            // emsg_root_id is NULL when no document matched (found_es_id 0). No doc_state is
            // written for the receipt row.
            db_conn.do_command_query_par("INSERT INTO s_1459_files"
                + "(epvv_send_mode, file_id, dt_create, doc_date, f_short_name, f_size, io_type, doc_type, doc_proc_status, f_path_cache, precheck_err_short, precheck_err_long, _name_uc_woe, emsg_root_id)"
                + "VALUES("
                + epvv_send_mode.ToString()
                + "," + ko_kvit_elem.doc_id.ToString()
                + "," + sql_utils.DateTime_ToSqlDateTimeStr(ko_kvit_elem.dt_create, true)
                + "," + sql_utils.DateTime_ToSqlDateStr_auto(ko_kvit_elem.doc_date, true)
                + ",'" + sql_escape(ko_kvit_elem.short_f_name) + "'"
                + "," + ko_kvit_elem.f_size
                + "," + ((int)EDocIOType.DOC_IN).ToString()
                + "," + ((int)ko_kvit_elem.doc_type).ToString()
                + "," + ko_kvit_elem.proc_status.ToString() + ","
                + " :param01"
                + ", :param02"
                + ", :param03"
                + ",'" + sql_escape(ko_kvit_elem.name_uc_woe) + "'"
                + "," + sql_utils.LongOrNull(found_es_id, 0)
                + ")", new string[] { ko_kvit_elem.cache_full_f_name, ko_kvit_elem.precheck_short, ko_kvit_elem.precheck_long }, true, true);

            return true;
        }

        /// <summary>
        /// Loads a notification text file: parses it, applies it to the sent archive, backs the
        /// file up and, except in EPVV mode, stores it as a row. Returns false with err_msg when
        /// the type is wrong, parsing fails in both encodings, or anything throws.
        /// </summary>
        public bool db_load_cb_uv(Doc1459Requistes kvit_elem, out string err_msg, out Int64 _doc_id,
            out string source_arch_name, out List<string> closed_fts_arch_names, UInt32 in_epvv_mode)
        {
            closed_fts_arch_names = new List<string>();
            source_arch_name = "";
            _doc_id = 0;

            err_msg = "";

            kvit_elem.dt_create = System.DateTime.Now;

            try
            {
                // Only the DT and SF notification types are accepted; other files fail before they
                // are read.
                if (kvit_elem.doc_type != EDoc1459InternalType.DOC_TYPE_1459_UV_CB_TRAN
                    && kvit_elem.doc_type != EDoc1459InternalType.DOC_TYPE_1459_UV_CB_TRAN_SF)
                {
                    err_msg = "неправильный формат имени файла!";
                    return false;
                }

                // Tried first with the default encoding, then again with code page 866.
                bool rread = read_uvkesdt_specs(kvit_elem, out err_msg);
                if (!rread)
                {
                    //пробуем 866 кодировку
                    rread = read_uvkesdt_specs(kvit_elem, out err_msg, true);
                }
                if (!rread)
                {
                    new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, err_msg).log();
                    return false;
                }

                source_arch_name = kvit_elem._source_doc_name_uc_woe + ".ARJ";
                // The id is drawn before process_uvkesdt, so in EPVV mode it is used up even
                // though no row is inserted.
                kvit_elem.doc_id = db_conn.get_seq_and_incr("s_1459_files_id_seq", true);
                _doc_id = kvit_elem.doc_id;
                // Runs in EPVV mode too, so document statuses change even when the notification
                // row itself is not stored.
                process_uvkesdt(kvit_elem, out string root_arch_woe_name, out DateTime root_arch_date_time, out closed_fts_arch_names);
                // MinValue means no sent archive matched the name; only outside EPVV mode is this
                // logged as a warning.
                if (root_arch_date_time == DateTime.MinValue)
                {
                    if (in_epvv_mode != lkcb_workflow.EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_EPVV)
                    {
                        //попытка проставить ссылку на  не известный arch
                        new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "1459: Принято уведомление на отправленный архив, который не найден в системе.",
                        kvit_elem.short_f_name + " - принято уведомление на отправленный архив, который не найден в системе."
                        ).log();
                    }
                }

                // EPVV files are always backed up, dated now and filed under the source name.
                // Other files are backed up only when the sent archive was found, dated with its
                // proc_date.
                if (in_epvv_mode == lkcb_workflow.EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_EPVV)
                {
                    kvit_elem.f_path_backup = this.backup_in_kvit_file(kvit_elem.cache_full_f_name, DateTime.Now,
                       kvit_elem._source_doc_name_uc_woe, kvit_elem.doc_type);
                }
                else
                {
                    if (root_arch_date_time != DateTime.MinValue && root_arch_woe_name != "")
                    {
                        kvit_elem.f_path_backup = this.backup_in_kvit_file(kvit_elem.cache_full_f_name, root_arch_date_time,
                            root_arch_woe_name, kvit_elem.doc_type);
                    }
                }

                // Only outside EPVV mode is the notification stored. emsg_root_id is the outgoing
                // archive id set by process_uvkesdt, or NULL when none was found.
                if (in_epvv_mode != lkcb_workflow.EDocRFoivWorkFlowType.P5_RFOIV_WORKFLOW_TYPE_EPVV)
                {

                    db_conn.do_command_query_par("INSERT INTO s_1459_files"
                        + "(file_id, dt_create, doc_date, precheck_err_short,precheck_err_long,f_short_name, f_size, io_type, doc_type, doc_proc_status, _name_uc_woe,emsg_root_id)"
                        + "VALUES("
                        + kvit_elem.doc_id.ToString()
                        + "," + sql_utils.DateTime_ToSqlDateStr_auto(kvit_elem.dt_create, true)
                        + "," + sql_utils.DateTime_ToSqlDateStr_auto(kvit_elem.doc_date, true)
                        + ", :param01"
                        + ", :param02"
                        + ",'" + sql_escape(kvit_elem.short_f_name) + "'"
                        + "," + kvit_elem.f_size.ToString()
                        + "," + ((int)io_type).ToString()
                        + "," + ((int)kvit_elem.doc_type).ToString() + ","
                        + kvit_elem.proc_status.ToString()
                        + ",'" + sql_escape(kvit_elem.name_uc_woe) + "'"
                        + ", " + sql_utils.LongOrNull(kvit_elem.emsg_root_id, 0L)
                        + ")", new string[] { kvit_elem.precheck_short, kvit_elem.precheck_long }, false, false);
                    if (kvit_elem.f_path_backup != "")
                    {
                        db_conn.do_command_query_par("UPDATE s_1459_files SET "
                            + "f_path_backup=:param01  WHERE file_id =  " + kvit_elem.doc_id.ToString()
                            , new string[] { kvit_elem.f_path_backup }, false, false);
                    }
                }

            }
            catch (Exception e)
            {
                // Any exception, including database errors, becomes err_msg. Updates made before
                // it stay in place.
                err_msg = "Возникло исключение: " + e.Message;
                return false;
            }



            err_msg = "";
            return true;
        }

        /// <summary>
        /// Accepts names ending in ".xml" (compared in lower case) that are exactly 54 characters
        /// long and start with "dt". The fixed length is what read_file_specs relies on when it
        /// reads the number at position 41.
        /// </summary>
        public static bool is_file_input_DT(string short_f_name)
        {
            short_f_name = short_f_name.ToLower();

            if (Path.GetExtension(short_f_name) != ".xml")
            {
                return false;
            }

            if (short_f_name.Length != 54)
            {
                return false;
            }


            if (short_f_name.StartsWith("dt"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same length and extension rule; receipt names for SF start with "ef" or "ff".
        /// </summary>
        public static bool is_file_input_kvit_FE_SF(string short_f_name)
        {
            short_f_name = short_f_name.ToLower();

            if (Path.GetExtension(short_f_name) != ".xml")
            {
                return false;
            }

            if (short_f_name.Length != 54)
            {
                return false;
            }

            if (short_f_name.StartsWith("ef") || short_f_name.StartsWith("ff"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same rule for DT receipts, with the prefixes "et" or "ft". read_uvkesdt_specs looks for
        /// receipt file names with these prefixes too.
        /// </summary>
        public static bool is_file_input_kvit_FE_DT(string short_f_name)
        {
            short_f_name = short_f_name.ToLower();

            if (Path.GetExtension(short_f_name) != ".xml")
            {
                return false;
            }

            if (short_f_name.Length != 54)
            {
                return false;
            }

            if (short_f_name.StartsWith("et") || short_f_name.StartsWith("ft"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same rule for SF documents, with the prefix "sf".
        /// </summary>
        public static bool is_file_input_SF(string short_f_name)
        {
            short_f_name = short_f_name.ToLower();

            if (Path.GetExtension(short_f_name) != ".xml")
            {
                return false;
            }

            if (short_f_name.Length != 54)
            {
                return false;
            }


            if (short_f_name.StartsWith("sf"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts ".ARJ" names starting with "ESDT" that are 31 characters long and have an
        /// integer at positions 15–22. That is the range from which read_tran_file_date_by_name and
        /// db_load_arch_files read the date.
        /// </summary>
        public static bool is_file_input_arch(string full_f_name)
        {
            //ESDT-0090-150709.ARJ
            //ESDT-D001-090331.ARJ

            string short_name = Path.GetFileName(full_f_name).ToUpper();
            if (Path.GetExtension(full_f_name).ToUpper() == ".ARJ" && short_name.StartsWith("ESDT") && short_name.Length == 31)
            {
                int t_num = 0;
                if (int.TryParse(short_name.Substring(15, 8), out t_num))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only the extension and the "ESSF" prefix are checked, with no length rule, unlike
        /// is_file_input_arch.
        /// </summary>
        public static bool is_file_input_arch_2024(string full_f_name)
        {
            string short_name = Path.GetFileName(full_f_name).ToUpper();
            if (Path.GetExtension(full_f_name).ToUpper() == ".ARJ" && short_name.StartsWith("ESSF") )
            {            
                return true;            
            }

            return false;
        }


        /// <summary>
        /// Accepts ".TXT" or ".XML" files whose names start with "UVKESDT" or "UVKESSF".
        /// read_uvkesdt_specs removes the first two characters of these names.
        /// </summary>
        public static bool is_file_input_uv(string full_f_name)
        {
            string short_name = Path.GetFileName(full_f_name).ToUpper();
            if (Path.GetExtension(full_f_name).ToUpper() == ".TXT" || Path.GetExtension(full_f_name).ToUpper() == ".XML")
            {
                if (short_name.StartsWith("UVKESDT") || short_name.StartsWith("UVKESSF"))
                {
                    return true;
                }
            }

            return false;
        }

        //экранирование строкового значения для вставки в SQL
        private static string sql_escape(string val)
        {
            // Doubles each single quote so the value can go between quotes in the SQL text, and
            // turns null into "". Example: O'K becomes O''K.
            return val == null ? "" : val.Replace("'", "''");
        }
    }//end of class
}
