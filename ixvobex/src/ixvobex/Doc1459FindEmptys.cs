/*
 * Finds gaps in the numbering between transport records in s_1459_tr_files created inside a date
 * window, and records or withdraws those gaps both in each record's status bitmask and in the
 * precheck error text of one of its rows in s_1459_files. TranTag loads one record's start pair
 * (g0, n0) and end pair (g1, n1), taken from either the plain or the sf_-prefixed columns, and
 * runs the neighbour queries on that same column family. Doc1459FindEmptys.run_alg collects the
 * records whose ccf flag is still false for each family and builds tags for them. When the
 * check_in_es_spaces setting is on, it passes each list to run_alg_internal. It then marks every
 * collected record with the ccf flags, unlocks its files, advances a sequence and logs one warning
 * that lists the gaps. A successor is expected to have g0 equal to this record's g1 and n0 equal
 * to n1 + 1, and a predecessor mirrors that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Npgsql;
using System.Data.Common;
using System.Xml.Schema;
using static System.Collections.Specialized.BitVector32;

namespace ixvobex
{
    /// <summary>
    /// Snapshot of one s_1459_tr_files row's boundary numbers, plus the queries that look for its
    /// neighbours; instances compare by their end pair so that a list of them can be sorted.
    /// </summary>
    class TranTag : IComparable
    {
        /// <summary>
        /// Key of the row; it is set even when the constructor's query finds no row.
        /// </summary>
        public long tr_id;
        /// <summary>
        /// Taken from f_short_name and used only to build warning text; it stays "" when no row is
        /// found and becomes null when the column is NULL, because DBNull is not a string.
        /// </summary>
        public string arch_name = "";

        // эти поля относятся к одной или к другой стороне в зависимости от конкретного приложения этого класса
        protected int g0;
        /// <summary>
        /// Each of g0, g1, n0 and n1 stays 0 when its column is NULL or the row is missing, and
        /// is_correct then rejects the tag.
        /// </summary>
        protected int g1;
        protected int n0;
        protected int n1;
        /// <summary>
        /// The constructor and the check_if_* methods test is_dt_mode first, so it wins if both
        /// flags are true; run_alg always sets exactly one of the two.
        /// </summary>
        public bool is_dt_mode;
        public bool is_sf_mode;
        /// <summary>
        /// One query reads both column families, but only the columns of the chosen mode are
        /// copied, and each column is copied only when it is not NULL.
        /// </summary>
        public TranTag(long _tr_id, PsDb _db_conn, bool _is_dt_mode, bool _is_sf_mode)
        {
            is_dt_mode = _is_dt_mode;
            is_sf_mode = _is_sf_mode;
            NpgsqlDataReader rdr;
            // Unboxing with (int) throws InvalidCastException unless the provider returns Int32
            // for these columns, so they must stay 4-byte integers.
            _db_conn.do_exec_query("SELECT g0,n0, g1, n1,  sf_g0, sf_n0, sf_g1, sf_n1,   f_short_name FROM s_1459_tr_files WHERE tr_file_id= " + _tr_id.ToString(), out rdr);
            if (rdr.Read())
            {
                if (is_dt_mode)
                {
                    if (rdr["g0"] != System.DBNull.Value)
                    {
                        g0 = (int)rdr["g0"];
                    }
                    if (rdr["g1"] != System.DBNull.Value)
                    {
                        g1 = (int)rdr["g1"];
                    }
                    if (rdr["n0"] != System.DBNull.Value)
                    {
                        n0 = (int)rdr["n0"];
                    }

                    if (rdr["n1"] != System.DBNull.Value)
                    {
                        n1 = (int)rdr["n1"];
                    }
                }
                else
                if (is_sf_mode)
                {
                    if (rdr["sf_g0"] != System.DBNull.Value)
                    {
                        g0 = (int)rdr["sf_g0"];
                    }
                    if (rdr["sf_g1"] != System.DBNull.Value)
                    {
                        g1 = (int)rdr["sf_g1"];
                    }
                    if (rdr["sf_n0"] != System.DBNull.Value)
                    {
                        n0 = (int)rdr["sf_n0"];
                    }

                    if (rdr["sf_n1"] != System.DBNull.Value)
                    {
                        n1 = (int)rdr["sf_n1"];
                    }
                }
                // Read in every mode, even when neither mode flag is set.
                arch_name = rdr["f_short_name"] as string;
            }
            tr_id = _tr_id;
            // The reader is closed only after all fields have been copied out of it.
            rdr.Close();
        }

        /// <summary>
        /// Returns true when no other record of the same family ends in the group this one starts
        /// in at a lower number. Example: with g0=5 and n0=10, another record with g1=5 and n1=7
        /// gives a count of 1 and a result of false. The result is also false when neither mode
        /// flag is set.
        /// </summary>
        public bool check_if_absolute_first(PsDb _db_conn)
        {
            if (is_dt_mode)
            {   /* Провериv погружения с точки зрения правой стороны - есть ли погружения с пустой левой стороной - 
             * с которых парвая сторона данного публикаций или публикация, предшествующая данной на 1 номер */
                if ((int)_db_conn.do_scalar_query("SELECT COUNT(*) as c1 FROM s_1459_tr_files WHERE g1= " + this.g0.ToString() + " AND n1 < " + this.n0.ToString() + " AND tr_file_id <> " + tr_id.ToString()) == 0)
                    return true;
            }
            else
            if (is_sf_mode)
            {   /* Провериv погружения с точки зрения правой стороны - есть ли погружения с пустой левой стороной - 
             * с которых парвая сторона данного публикаций или публикация, предшествующая данной на 1 номер */
                if ((int)_db_conn.do_scalar_query("SELECT COUNT(*) as c1 FROM s_1459_tr_files WHERE sf_g1= " + this.g0.ToString() + " AND sf_n1 < " + this.n0.ToString() + " AND tr_file_id <> " + tr_id.ToString()) == 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Mirror of check_if_absolute_first. It returns true when no other record starts in this
        /// record's end group above its end number. Example: with g1=3 and n1=20, a record with
        /// g0=3 and n0=25 makes the result false. A false result is what lets run_alg_internal go
        /// on to check the right side.
        /// </summary>
        public bool check_if_absolute_last(PsDb _db_conn)
        {
            if (is_dt_mode)
            {   /* Провериv погружения с точки зрения левой стороны  - есть ли погружения с пустой правой стороной - 
                 * с которых левая сторона данного публикаций или публикация, следующая за данной на 1 номер */
                if ((int)_db_conn.do_scalar_query("SELECT COUNT(*) as c1 FROM s_1459_tr_files WHERE g0= " + this.g1.ToString() + " AND n0 > " + this.n1.ToString() + " AND tr_file_id <> " + tr_id.ToString()) == 0)
                    return true;
            }
            else
            if (is_sf_mode)
            {   /* Провериv погружения с точки зрения левой стороны  - есть ли погружения с пустой правой стороной - 
                 * с которых левая сторона данного публикаций или публикация, следующая за данной на 1 номер */
                if ((int)_db_conn.do_scalar_query("SELECT COUNT(*) as c1 FROM s_1459_tr_files WHERE sf_g0= " + this.g1.ToString() + " AND sf_n0 > " + this.n1.ToString() + " AND tr_file_id <> " + tr_id.ToString()) == 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Any zero or negative boundary number makes the tag unusable, for example one whose row
        /// was missing or whose columns were NULL; run_alg_internal drops such tags before sorting.
        /// </summary>
        public bool is_correct()
        {
            return (g0 > 0 && g1 > 0 && n0 > 0 && n1 > 0);
        }
        /// <summary>
        /// Reports whether the numbering after this record is broken. It returns true at once when
        /// this record already carries HI_NUMB_MISSING, with no tag and to_set_flags false. It
        /// returns false when an immediate successor exists, handing back that successor so the
        /// caller can clear its LO flag. Otherwise it returns true with the nearest later record in
        /// the same group, if there is one. Example: with g1=3 and n1=20, a row with g0=3 and n0=21
        /// is adjacent, while n0=25 means a gap.
        /// </summary>
        public bool check_has_empty_right_side(PsDb _db_conn, out TranTag cancel_lo_num_miss_tag, out bool to_set_flags)
        {
            cancel_lo_num_miss_tag = null;
            to_set_flags = false;
            NpgsqlDataReader rdr = null;
            // Stays 0 when the row is missing, so no status bit counts as set.
            int check_status_ex = 0;
            long min_file_id = 0;

            if (is_dt_mode)
            {
                // проверка результата
                _db_conn.do_exec_query("SELECT check_status_ex FROM s_1459_tr_files WHERE tr_file_id=" + tr_id.ToString(), out rdr);
                if (rdr.Read())
                {
                    check_status_ex = (int)rdr["check_status_ex"];
                }
                rdr.Close();
                // A gap already marked on this side is not reported again, so the caller adds no
                // message.
                if ((check_status_ex & (int)CE1459CheckTranStatusEx.DOC1459_TRAN_STATUS_HI_NUMB_MISSING) > 0)
                { // пропуск погружений с пустой правой стороной
                    return true;
                }

                /* Проверка если ссыылинся на погружения с точки зрения правой стороны - есть ли погружения с пустой левой стороной - 
                 * с которых парвая сторона данного публикаций или публикация, предшествующая данной на 1 номер */
                _db_conn.do_exec_query("SELECT tr_file_id FROM s_1459_tr_files WHERE n0=" + (this.n1 + 1).ToString() +
                    " AND g0=" + this.g1.ToString() + " AND tran_type = " + ((int)EDoc1459InternalType.DOC_TYPE_1459_TRANSP_FILE_TO_KO).ToString(), out rdr);
                // Exact adjacency: the successor must start in the same group at exactly n1 + 1.
                // Example: n1=20 requires n0=21.
                min_file_id = 0;
                if (rdr.Read())
                {
                    min_file_id = (int)rdr["tr_file_id"];
                    // The reader is closed before the nested TranTag constructor runs its own
                    // query on the same connection.
                    rdr.Close();
                    cancel_lo_num_miss_tag = new TranTag(min_file_id, _db_conn, is_dt_mode, is_sf_mode);
                    // Returning false tells the caller that no gap exists here.
                    return false;
                }
                rdr.Close();

                // проверка, есть ли потдвержденные промежутки с правой стороны
                _db_conn.do_exec_query("SELECT tr_file_id, check_status_ex FROM s_1459_tr_files WHERE n0 >" + this.n1.ToString() +
                    " AND g0=" + this.g1.ToString() + " AND tran_type = " + ((int)EDoc1459InternalType.DOC_TYPE_1459_TRANSP_FILE_TO_KO).ToString() + " ORDER BY n0 LIMIT 10", out rdr);
                // The rows are ordered by n0 ascending and only the first is read, so the LIMIT 10
                // does not matter; the row read is the nearest later record.
                min_file_id = 0;
                if (rdr.Read())
                {
                    min_file_id = (int)rdr["tr_file_id"];
                    int conf_status_ex = (int)rdr["check_status_ex"];
                    // If that nearest record already carries LO_NUMB_MISSING, the gap was already
                    // recorded from its side, so the caller is told not to flag it again.
                    if ((conf_status_ex & (int)CE1459CheckTranStatusEx.DOC1459_TRAN_STATUS_LO_NUMB_MISSING) > 0)
                    {
                        to_set_flags = false;
                    }
                    else
                    {
                        to_set_flags = true;
                    }
                }
                rdr.Close();

                // min_file_id stays 0 when no later record exists in the group; the tag then stays
                // null and to_set_flags stays false, so the caller does nothing.
                if (min_file_id != 0)
                {
                    cancel_lo_num_miss_tag = new TranTag(min_file_id, _db_conn, is_dt_mode, is_sf_mode);
                }
            }
            // Repeats the dt block on the sf_-prefixed columns. The same g1, n1 and tr_id fields
            // are used because, in this mode, the constructor loaded them from the sf_ columns.
            if (is_sf_mode)
            {
                // проверка результата
                _db_conn.do_exec_query("SELECT sf_check_status_ex FROM s_1459_tr_files WHERE tr_file_id=" + tr_id.ToString(), out rdr);
                if (rdr.Read())
                {
                    check_status_ex = (int)rdr["sf_check_status_ex"];
                }
                rdr.Close();
                // Same short-circuit as in dt mode, but tested against sf_check_status_ex.
                if ((check_status_ex & (int)CE1459CheckTranStatusEx.DOC1459_TRAN_STATUS_HI_NUMB_MISSING) > 0)
                { // пропуск погружений с пустой правой стороной
                    return true;
                }

                /* Проверка если ссыылинся на погружения с точки зрения правой стороны - есть ли погружения с пустой левой стороной - 
                 * с которых парвая сторона данного публикаций или публикация, предшествующая данной на 1 номер */
                _db_conn.do_exec_query("SELECT tr_file_id FROM s_1459_tr_files WHERE sf_n0=" + (this.n1 + 1).ToString() +
                    " AND sf_g0=" + this.g1.ToString() + " AND tran_type = " + ((int)EDoc1459InternalType.DOC_TYPE_1459_TRANSP_FILE_TO_KO).ToString(), out rdr);
                min_file_id = 0;
                if (rdr.Read())
                {
                    min_file_id = (int)rdr["tr_file_id"];
                    rdr.Close();
                    cancel_lo_num_miss_tag = new TranTag(min_file_id, _db_conn, is_dt_mode, is_sf_mode);
                    return false;
                }
                rdr.Close();

                // проверка, есть ли потдвержденные промежутки с правой стороны
                _db_conn.do_exec_query("SELECT tr_file_id, sf_check_status_ex FROM s_1459_tr_files WHERE sf_n0 >" + this.n1.ToString() +
                    " AND sf_g0=" + this.g1.ToString() + " AND tran_type = " + ((int)EDoc1459InternalType.DOC_TYPE_1459_TRANSP_FILE_TO_KO).ToString() + " ORDER BY sf_n0 LIMIT 10", out rdr);
                min_file_id = 0;
                if (rdr.Read())
                {
                    // The nearest later record is the first row of the ORDER BY sf_n0 result; the
                    // other rows in the LIMIT are never read.
                    min_file_id = (int)rdr["tr_file_id"];
                    int conf_status_ex = (int)rdr["sf_check_status_ex"];
                    if ((conf_status_ex & (int)CE1459CheckTranStatusEx.DOC1459_TRAN_STATUS_LO_NUMB_MISSING) > 0)
                    {
                        to_set_flags = false;
                    }
                    else
                    {
                        to_set_flags = true;
                    }
                }
                rdr.Close();

                if (min_file_id != 0)
                {
                    cancel_lo_num_miss_tag = new TranTag(min_file_id, _db_conn, is_dt_mode, is_sf_mode);
                }

            }
            // Reached when there is a gap, when no later record exists, or when neither mode flag
            // is set.
            return true;
        }

        /// <summary>
        /// Mirror of check_has_empty_right_side for the numbering before this record. It returns
        /// true at once when LO_NUMB_MISSING is already set. It returns false with the immediate
        /// predecessor when one exists. Otherwise it returns true with the nearest earlier record
        /// in the same group. Example: with g0=3 and n0=10, a row with g1=3 and n1=9 is adjacent,
        /// while n1=6 means a gap.
        /// </summary>
        public bool check_has_empty_left_side(PsDb _db_conn, out TranTag cancel_hi_num_miss_tag, out bool to_set_flags)
        {
            to_set_flags = false;
            NpgsqlDataReader rdr = null;
            int check_status_ex = 0;
            cancel_hi_num_miss_tag = null;
            long max_file_id = 0;

            if (is_dt_mode)
            {
                // проверка результата
                _db_conn.do_exec_query("SELECT check_status_ex FROM s_1459_tr_files WHERE tr_file_id=" + tr_id.ToString(), out rdr);
                if (rdr.Read())
                {
                    check_status_ex = (int)rdr["check_status_ex"];
                }
                rdr.Close();
                // A gap already marked before this record short-circuits, so no duplicate message
                // is produced.
                if ((check_status_ex & (int)CE1459CheckTranStatusEx.DOC1459_TRAN_STATUS_LO_NUMB_MISSING) > 0)
                { // пропуск погружений с пустой левой стороной
                    return true;
                }

                /* Проверка ссылаюцихся погружений с точки зрения левой стороны  - есть ли погружения с пустой правой стороной - 
                 * с которых левая сторона данного публикаций или публикация, следующая за данной на 1 номер */
                _db_conn.do_exec_query("SELECT tr_file_id FROM s_1459_tr_files WHERE n1=" + (this.n0 - 1).ToString() +
                    " AND g1=" + this.g0.ToString() + " AND tran_type = " + ((int)EDoc1459InternalType.DOC_TYPE_1459_TRANSP_FILE_TO_KO).ToString(), out rdr);
                max_file_id = 0;
                if (rdr.Read())
                {
                    max_file_id = (int)rdr["tr_file_id"];
                    // Closed before the nested TranTag constructor issues its own query.
                    rdr.Close();
                    cancel_hi_num_miss_tag = new TranTag(max_file_id, _db_conn, is_dt_mode, is_sf_mode);
                    return false;
                }
                rdr.Close();

                // проверка, есть ли потдвержденные промежутки с левой стороны
                _db_conn.do_exec_query("SELECT tr_file_id, check_status_ex FROM s_1459_tr_files WHERE n1 <" + this.n0.ToString() +
                    " AND g1=" + this.g0.ToString() + " AND tran_type = " + ((int)EDoc1459InternalType.DOC_TYPE_1459_TRANSP_FILE_TO_KO).ToString() + " ORDER BY n1 DESC LIMIT 10", out rdr);
                // ORDER BY n1 DESC makes the first row the closest earlier record; only that row
                // is read.
                max_file_id = 0;
                if (rdr.Read())
                {
                    max_file_id = (int)rdr["tr_file_id"];
                    int conf_status_ex = (int)rdr["check_status_ex"];
                    // An earlier record that already carries HI_NUMB_MISSING means this gap is
                    // already recorded, so no new flags are requested.
                    if ((conf_status_ex & (int)CE1459CheckTranStatusEx.DOC1459_TRAN_STATUS_HI_NUMB_MISSING) > 0)
                    {
                        to_set_flags = false;
                    }
                    else
                    {
                        to_set_flags = true;
                    }
                }
                rdr.Close();

                // Without any earlier record the out tag stays null and to_set_flags stays false.
                if (max_file_id != 0)
                {
                    cancel_hi_num_miss_tag = new TranTag(max_file_id, _db_conn, is_dt_mode, is_sf_mode);
                }
            }
            // Same steps as the dt block, on sf_check_status_ex and the sf_n1 and sf_g1 columns.
            if (is_sf_mode)
            {
                // проверка результата
                _db_conn.do_exec_query("SELECT sf_check_status_ex FROM s_1459_tr_files WHERE tr_file_id=" + tr_id.ToString(), out rdr);
                if (rdr.Read())
                {
                    check_status_ex = (int)rdr["sf_check_status_ex"];
                }
                rdr.Close();
                // The sf status is tested for the LO bit, just as the dt status is above.
                if ((check_status_ex & (int)CE1459CheckTranStatusEx.DOC1459_TRAN_STATUS_LO_NUMB_MISSING) > 0)
                { // пропуск погружений с пустой левой стороной
                    return true;
                }

                /* Проверка ссылаюцихся погружений с точки зрения левой стороны  - есть ли погружения с пустой правой стороной - 
                 * с которых левая сторона данного публикаций или публикация, следующая за данной на 1 номер */
                _db_conn.do_exec_query("SELECT tr_file_id FROM s_1459_tr_files WHERE sf_n1=" + (this.n0 - 1).ToString() +
                    " AND sf_g1=" + this.g0.ToString() + " AND tran_type = " + ((int)EDoc1459InternalType.DOC_TYPE_1459_TRANSP_FILE_TO_KO).ToString(), out rdr);
                max_file_id = 0;
                if (rdr.Read())
                {
                    max_file_id = (int)rdr["tr_file_id"];
                    rdr.Close();
                    cancel_hi_num_miss_tag = new TranTag(max_file_id, _db_conn, is_dt_mode, is_sf_mode);
                    return false;
                }
                rdr.Close();

                // проверка, есть ли потдвержденные промежутки с левой стороны
                _db_conn.do_exec_query("SELECT tr_file_id, sf_check_status_ex FROM s_1459_tr_files WHERE sf_n1 <" + this.n0.ToString() +
                    " AND sf_g1=" + this.g0.ToString() + " AND tran_type = " + ((int)EDoc1459InternalType.DOC_TYPE_1459_TRANSP_FILE_TO_KO).ToString() + " ORDER BY sf_n1 DESC LIMIT 10", out rdr);
                max_file_id = 0;
                if (rdr.Read())
                {
                    max_file_id = (int)rdr["tr_file_id"];
                    int conf_status_ex = (int)rdr["sf_check_status_ex"];
                    if ((conf_status_ex & (int)CE1459CheckTranStatusEx.DOC1459_TRAN_STATUS_HI_NUMB_MISSING) > 0)
                    {
                        to_set_flags = false;
                    }
                    else
                    {
                        to_set_flags = true;
                    }
                }
                rdr.Close();

                // As in dt mode, the tag is built only when an earlier record was found.
                if (max_file_id != 0)
                {
                    cancel_hi_num_miss_tag = new TranTag(max_file_id, _db_conn, is_dt_mode, is_sf_mode);
                }
            }
            // Reached when there is a gap, when no earlier record exists, or when neither mode
            // flag is set.
            return true;
        }


        /// <summary>
        /// Orders tags by end group g1 and then end number n1; the start pair plays no part.
        /// Example: (g1=2, n1=50) sorts before (g1=3, n1=1). Tags with equal end pairs compare as
        /// 0, null sorts before any tag, and a non-TranTag argument throws ArgumentException.
        /// </summary>
        public int CompareTo(Object obj)
        {
            if (obj == null)
            {
                return 1;
            }
            TranTag otherTag = obj as TranTag;
            if (otherTag != null)
            {
                if (g1 == otherTag.g1)
                {
                    if (n1 == otherTag.n1)
                    {
                        return 0;
                    }
                    else
                    {
                        if (n1 > otherTag.n1)
                            return 1;
                        return -1;
                    }
                }
                if (g1 > otherTag.g1) return 1;
                return -1;
            }
            else
                throw new ArgumentException("Object is not a TranTag");
        }
    }


    /// <summary>
    /// Holds the date window, the connection and a configuration snapshot, and runs the gap search
    /// over the records in that window.
    /// </summary>
    class Doc1459FindEmptys
    {
        protected PsDb db_conn;
        protected RCFts1459Config f_conf;
        /// <summary>
        /// min_dt and max_dt bound dt_create inclusively in both selection queries of run_alg.
        /// </summary>
        protected DateTime min_dt = DateTime.MinValue;
        protected DateTime max_dt = DateTime.MinValue;
        /// <summary>
        /// The configuration is read once, here, so a run uses the settings in force when the
        /// instance was built.
        /// </summary>
        public Doc1459FindEmptys(DateTime min_date_load_dt, DateTime max_date_load_dt, PsDb _db_conn)
        {
            min_dt = min_date_load_dt;
            max_dt = max_date_load_dt;
            db_conn = _db_conn;

            RCFts1459Config curr_f_conf = new RCLocalDbConfig(db_conn).get_current_fts1459_config(); // текущие значения настроек
            f_conf = curr_f_conf;

        }

        /// <summary>
        /// Works through one list of tags of a single mode. Invalid tags are removed and the rest
        /// are sorted by end pair. The list is then walked from the highest end to the lowest, and
        /// each tag gets a right-side check and then a left-side check. A detected gap sets flags
        /// and adds a message to problems_es_lst. A found neighbour has its opposite flag cleared,
        /// because the gap next to it no longer exists.
        /// </summary>
        protected void run_alg_internal(List<string> problems_es_lst, List<TranTag> tran_tags)
        {
            for (int i = 0; i < tran_tags.Count; i++)
            {
                if (tran_tags[i].is_correct() == false)
                {
                    // The i-- makes the loop re-examine the slot that the next element shifted
                    // into. Example: with [bad, bad, ok], i=0 removes the first tag, the index
                    // returns to 0 and the second bad tag is removed too.
                    tran_tags.RemoveAt(i--);
                }
            }
            // List.Sort is not stable, so tags with equal end pairs may end up in either order.
            tran_tags.Sort();
            for (int i = tran_tags.Count - 1; i >= 0; i--)
            {
                TranTag tr_tag1 = tran_tags[i];
                // Reused by both checks below, and reset before the left-side check so that a
                // right-side result cannot leak into it.
                TranTag canceled_tag = null;
                /* проверку конца нужно делать только первее конеца (или определить что конец)  и отменить негативный статус, если был */
                if (tr_tag1.check_if_absolute_last(db_conn) == false)
                {
                    bool to_set_flags = false;
                    // искать конечные номера  (правая сторона публикаций)  и  установить признак места и проблемы ошибки
                    // сначала поискать в конце стэка - потому что разрыв конечной стороны проще создан
                    if (tr_tag1.check_has_empty_right_side(db_conn, out canceled_tag, out to_set_flags) == true)
                    {
                        if (to_set_flags)
                        {

                            // The HI flag goes on this record and on its highest-file_id row in
                            // s_1459_files.
                            set_hi_num_miss_flag(tr_tag1);
                            problems_es_lst.Add(tr_tag1.arch_name + " (разрыв нумерации после данного архива)");
                        }
                    }
                    else
                    {
                        // The successor is adjacent, so any LO flag it carries from an earlier run
                        // is withdrawn.
                        if (canceled_tag != null)
                            clear_lo_num_miss_flag(canceled_tag);
                    }
                }

                /* проверку начала нужно делать только первее начала (или определить что начало)  и отменить негативный статус, если был */
                if (tr_tag1.check_if_absolute_first(db_conn) == false)
                {
                    bool to_set_flags = false;
                    canceled_tag = null;
                    // искать начальные номера
                    if (tr_tag1.check_has_empty_left_side(db_conn, out canceled_tag, out to_set_flags) == true)
                    {
                        if (to_set_flags)
                        {
                            problems_es_lst.Add(tr_tag1.arch_name + " (разрыв нумерации перед данным архивом)");

                            // Decides where the gap error lands: by default on this record as LO,
                            // or, when the earlier record has no file in ABS_OUT state, on that
                            // earlier record as HI.
                            bool has_set_error = true;
                            // если у старшего/канцелирующего погружения есть обработанные файлы, то проставить ошибку на этот архив
                            if (canceled_tag != null && !check_tr_inbox_state(canceled_tag))
                            {
                                set_hi_num_miss_flag(canceled_tag);
                                has_set_error = false;
                            }
                            if(has_set_error)
                                set_lo_num_miss_flag(tr_tag1);
                        }
                    }
                    else
                    {
                        // The predecessor is adjacent, so its HI flag, if set, is withdrawn.
                        if (canceled_tag != null)
                            clear_hi_num_miss_flag(canceled_tag);
                    }
                }
            }
        }

        /// <summary>
        /// Sets both ccf_flag and sf_ccf_flag whichever list the id came from, which keeps the
        /// record out of both selection queries on later runs. It then clears the
        /// DOC1459_IS_FILE_LOCKED bit on all of the record's files with a SQL bitwise AND NOT,
        /// leaving the other status bits as they were.
        /// </summary>
        protected void set_CCF_and_clear_es_blocked(int tr_id)
        {
            db_conn.do_command_query("UPDATE s_1459_tr_files SET ccf_flag = true, sf_ccf_flag = true WHERE tr_file_id=" + tr_id.ToString());

            // этой обработкой ранее заблокированные архивы разблокируются (выводятся из состояния остановки погружения последующих архивов)
            db_conn.do_command_query("UPDATE s_1459_files SET doc_proc_status=doc_proc_status & (~" + (UInt32)CE1459DocProcStatus.DOC1459_IS_FILE_LOCKED + ") WHERE tr_fts_id =" + tr_id.ToString());
        }

        /// <summary>
        /// Gathers the candidate records of both modes and builds their tags. It runs the gap
        /// search only when the setting allows it, then marks every gathered record, advances the
        /// inbox state sequence and logs one warning if any gap was reported.
        /// </summary>
        public bool run_alg()
        {
            List<string> problems_es_lst = new List<string>();
            bool is_canceled = false;

            // A SortedSet keeps each id once, so a record selected in both modes gets the ccf
            // update only once.
            SortedSet<int> upd_tr_ids = new SortedSet<int>();
            NpgsqlDataReader rdr = null;

            List<long> tr_ids = new List<long>();
            // обработка исходящих публикаций
            db_conn.do_exec_query("SELECT tr_file_id " +
                " FROM s_1459_tr_files WHERE dt_create>=" + sql_utils.DateTime_ToSqlDateStr_auto(min_dt) + " AND " +
                "dt_create <= " + sql_utils.DateTime_ToSqlDateStr_auto(max_dt) + " AND " +
                "ccf_flag=false AND tran_type =" + ((int)EDoc1459InternalType.DOC_TYPE_1459_TRANSP_FILE_TO_KO).ToString() + " AND has_dt_files ", out rdr);
            // Each id goes both into the current mode's list and into the set of records to mark.
            while (rdr.Read())
            {
                // tr_file_id is unboxed as int and then widened to the long that the list holds.
                tr_ids.Add((int)rdr["tr_file_id"]);
                upd_tr_ids.Add((int)rdr["tr_file_id"]);
            }
            rdr.Close();

            List<TranTag> tran_tags = new List<TranTag>();
            for (int i = 0; i < tr_ids.Count; i++)
            {
                // Tags in this list read the plain g0, n0, g1 and n1 columns.
                tran_tags.Add(new TranTag(tr_ids[i], db_conn, _is_dt_mode: true, _is_sf_mode: false));
            }

            // обработка входящих публикаций
            tr_ids = new List<long>();
            // Same query as above, filtered on sf_ccf_flag and has_sf_files instead.
            db_conn.do_exec_query("SELECT tr_file_id " +
                " FROM s_1459_tr_files WHERE dt_create>=" + sql_utils.DateTime_ToSqlDateStr_auto(min_dt) + " AND " +
                "dt_create <= " + sql_utils.DateTime_ToSqlDateStr_auto(max_dt) + " AND " +
                "sf_ccf_flag=false AND tran_type =" + ((int)EDoc1459InternalType.DOC_TYPE_1459_TRANSP_FILE_TO_KO).ToString() + " AND has_sf_files ", out rdr);
            while (rdr.Read())
            {
                tr_ids.Add((int)rdr["tr_file_id"]);
                upd_tr_ids.Add((int)rdr["tr_file_id"]);
            }
            rdr.Close();
            List<TranTag> sf_tran_tags = new List<TranTag>();
            for (int i = 0; i < tr_ids.Count; i++)
            {
                // Tags in this list read the sf_-prefixed columns.
                sf_tran_tags.Add(new TranTag(tr_ids[i], db_conn, _is_dt_mode: false, _is_sf_mode: true));
            }

            // When check_in_es_spaces is off, no gaps are looked for, but the loop below still
            // marks and unlocks every selected record.
            if (f_conf.check_in_es_spaces)
            {
                run_alg_internal(problems_es_lst, tran_tags);
                run_alg_internal(problems_es_lst, sf_tran_tags);
            }

            // установить признак CCF в блоке погружения
            foreach (int tr_id in upd_tr_ids)
            {
                // Runs after both gap passes, so the flag reads and writes above finish before the
                // records are marked.
                set_CCF_and_clear_es_blocked(tr_id);
            }

            // Called once per run, after all updates, whether or not any gap was found.
            db_conn.get_seq_and_incr("s_1459_inbox_state_seq");

            // The warning is logged only when at least one gap message was collected.
            if (problems_es_lst.Count > 0)
            {
                // The messages are joined with CRLF under a fixed heading line, so each gap
                // appears on its own line in the event text.
                string el_var = "1459: Обнаружены разрывы в нумерации ЭС между архивами:";
                for (int i = 0; i < problems_es_lst.Count; i++)
                {
                    el_var += "\r\n" + problems_es_lst[i];
                }
                // The event gets a short title and the full list text as its second string.
                REvent ev_rec = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_USER, "1459: Обнаружены разрывы в нумерации ЭС между архивами...", el_var);
                ev_rec.log();
            }

            return is_canceled;
        }

        /// <summary>
        /// Returns true when at least one file of the record is in the DOC_PROC_STATE_ABS_OUT
        /// state.
        /// </summary>
        protected bool check_tr_inbox_state(TranTag tr_tag)
        {
            long tr_id = tr_tag.tr_id;

            if (db_conn.do_scalar_query("SELECT COUNT(*) FROM s_1459_files WHERE tr_fts_id =" + tr_id.ToString() + " " +
                "AND doc_state=" + ((int)CE1459DocState.DOC_PROC_STATE_ABS_OUT).ToString()) > 0)
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Withdraws LO_NUMB_MISSING from a record. It returns early when the mode's status column
        /// lacks the bit. Otherwise it strips the gap message from the record's lowest-file_id row
        /// of type IN_DOC_SF or IN_DOC, the same row that set_lo_num_miss_flag marks, and then
        /// writes back the cleared status.
        /// </summary>
        protected void clear_lo_num_miss_flag(TranTag tr_tag)
        {
            long tr_id = tr_tag.tr_id;

            Npgsql.NpgsqlDataReader dt_rdr = null;
            // Stays 0 when neither mode flag is set; the file-row step still runs, but neither
            // status write below happens.
            UInt32 check_status_ex = 0;

            if (tr_tag.is_dt_mode)
            {
                check_status_ex = (UInt32)db_conn.do_scalar_query_int("SELECT  check_status_ex FROM s_1459_tr_files WHERE tr_file_id=" + tr_id.ToString());

                if ((check_status_ex & (UInt32)CE1459CheckTranStatusEx.DOC1459_TRAN_STATUS_LO_NUMB_MISSING) == 0)
                    return;
            }
            if (tr_tag.is_sf_mode)
            {
                check_status_ex = (UInt32)db_conn.do_scalar_query_int("SELECT  sf_check_status_ex FROM s_1459_tr_files WHERE tr_file_id=" + tr_id.ToString());

                if ((check_status_ex & (UInt32)CE1459CheckTranStatusEx.DOC1459_TRAN_STATUS_LO_NUMB_MISSING) == 0)
                    return;
            }

            // The cleared value is computed from the value read above and written back at the end,
            // not read again.
            check_status_ex = check_status_ex & ~(UInt32)CE1459CheckTranStatusEx.DOC1459_TRAN_STATUS_LO_NUMB_MISSING;

            db_conn.do_exec_query("SELECT doc_proc_status,precheck_err_short,precheck_err_long, file_id FROM s_1459_files WHERE tr_fts_id = " + tr_id.ToString() + " AND (doc_type=" +
                ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF).ToString() + " OR doc_type=" + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC).ToString() + " )  ORDER BY file_id LIMIT 1", out dt_rdr);
            string precheck_err_short = "";
            string precheck_err_long = "";
            long file_id = 0;
            UInt32 doc_proc_status = 0;
            bool to_run_db_update = false;
            if (dt_rdr.Read())
            {
                // file_id stays 0 when the record has no matching file row; to_run_db_update then
                // stays false.
                file_id = (int)dt_rdr["file_id"];
                if (dt_rdr["precheck_err_short"] != DBNull.Value)
                {
                    precheck_err_short = dt_rdr["precheck_err_short"] as string;
                }
                if (dt_rdr["precheck_err_long"] != DBNull.Value)
                {
                    precheck_err_long = dt_rdr["precheck_err_long"] as string;
                }
                doc_proc_status = (UInt32)(int)dt_rdr["doc_proc_status"];
                // The file row is changed only when it carries the precheck error bit and its
                // short text contains the gap message.
                if ((doc_proc_status & (UInt32)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR_ARCH) > 0 && precheck_err_short.Contains("Промежуток нумерации ЭС перед данным архивом"))
                {
                    to_run_db_update = true;
                    // An exact match means the gap message was the only error, so the bit and both
                    // texts are cleared; otherwise only that message is removed by
                    // erase_error_msg.
                    if (precheck_err_short == "Промежуток нумерации ЭС перед данным архивом")
                    {
                        doc_proc_status &= ~(UInt32)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR_ARCH;
                        precheck_err_long = "";
                        precheck_err_short = "";
                    }
                    else
                        Doc1459Errors.erase_error_msg(ref precheck_err_short, ref precheck_err_long, "Промежуток нумерации ЭС перед данным архивом");

                }
            }
            dt_rdr.Close();
            if (to_run_db_update)
            {
                // Empty texts are stored as NULL rather than as empty strings.
                if (precheck_err_long == "" && precheck_err_short == "")
                {
                    db_conn.do_command_query("UPDATE s_1459_files SET doc_proc_status = " + doc_proc_status.ToString()
                        + ", precheck_err_short=NULL, precheck_err_long=NULL WHERE file_id=" + file_id.ToString());
                }
                else
                {
                    // The texts go in as :param01 and :param02 because they are free-form strings.
                    db_conn.do_command_query_par("UPDATE s_1459_files SET doc_proc_status = " + doc_proc_status.ToString()
                        + ", precheck_err_short= :param01 , precheck_err_long=:param02 WHERE file_id=" + file_id.ToString(),
                        new string[] { precheck_err_short, precheck_err_long });
                }
            }

            // The status column written matches the mode that was read at the start.
            if (tr_tag.is_dt_mode)
            {
                db_conn.do_command_query("UPDATE s_1459_tr_files SET check_status_ex=" + check_status_ex.ToString() + " WHERE tr_file_id=" + tr_id.ToString());
            }

            if (tr_tag.is_sf_mode)
            {
                db_conn.do_command_query("UPDATE s_1459_tr_files SET sf_check_status_ex=" + check_status_ex.ToString() + " WHERE tr_file_id=" + tr_id.ToString());
            }
            return;
        }
        /// <summary>
        /// Mirror of clear_lo_num_miss_flag for HI_NUMB_MISSING. It works on the message about the
        /// gap after the record and on its highest-file_id row of any doc type, the same row that
        /// set_hi_num_miss_flag marks.
        /// </summary>
        protected void clear_hi_num_miss_flag(TranTag tr_tag)
        {
            long tr_id = tr_tag.tr_id;

            Npgsql.NpgsqlDataReader dt_rdr = null;
            UInt32 check_status_ex = 0;
            if (tr_tag.is_dt_mode)
            {

                // With the bit absent there is nothing to withdraw, so the method returns without
                // touching s_1459_files.
                check_status_ex = (UInt32)db_conn.do_scalar_query_int("SELECT  check_status_ex FROM s_1459_tr_files WHERE tr_file_id=" + tr_id.ToString());

                if ((check_status_ex & (UInt32)CE1459CheckTranStatusEx.DOC1459_TRAN_STATUS_HI_NUMB_MISSING) == 0)
                    return;
            }
            if (tr_tag.is_sf_mode)
            {

                check_status_ex = (UInt32)db_conn.do_scalar_query_int("SELECT  sf_check_status_ex FROM s_1459_tr_files WHERE tr_file_id=" + tr_id.ToString());

                if ((check_status_ex & (UInt32)CE1459CheckTranStatusEx.DOC1459_TRAN_STATUS_HI_NUMB_MISSING) == 0)
                    return;
            }
            // This value is what gets written to the status column at the end of the method.
            check_status_ex = check_status_ex & ~(UInt32)CE1459CheckTranStatusEx.DOC1459_TRAN_STATUS_HI_NUMB_MISSING;

            // Unlike the LO case, this query has no doc_type filter and takes the newest row.
            db_conn.do_exec_query("SELECT doc_proc_status,precheck_err_short,precheck_err_long, file_id FROM s_1459_files WHERE tr_fts_id = " + tr_id.ToString() +
                " ORDER BY file_id DESC LIMIT 1", out dt_rdr);
            string precheck_err_short = "";
            string precheck_err_long = "";
            long file_id = 0;
            UInt32 doc_proc_status = 0;

            bool to_run_db_update = false;
            if (dt_rdr.Read())
            {
                file_id = (int)dt_rdr["file_id"];
                if (dt_rdr["precheck_err_short"] != DBNull.Value)
                {
                    precheck_err_short = dt_rdr["precheck_err_short"] as string;
                }
                if (dt_rdr["precheck_err_long"] != DBNull.Value)
                {
                    precheck_err_long = dt_rdr["precheck_err_long"] as string;
                }
                doc_proc_status = (UInt32)(int)dt_rdr["doc_proc_status"];
                if ((doc_proc_status & (UInt32)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR_ARCH) > 0 && precheck_err_short.Contains("Промежуток нумерации ЭС после данного архива"))
                {
                    to_run_db_update = true;
                    // An exact match clears the bit and both texts; a combined text loses only
                    // this message.
                    if (precheck_err_short == "Промежуток нумерации ЭС после данного архива")
                    {
                        doc_proc_status &= ~(UInt32)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR_ARCH;
                        precheck_err_long = "";
                        precheck_err_short = "";
                    }
                    else
                        Doc1459Errors.erase_error_msg(ref precheck_err_short, ref precheck_err_long, "Промежуток нумерации ЭС после данного архива");
                }
            }
            dt_rdr.Close();

            if (to_run_db_update)
            {
                // Both texts empty means no error remains, so NULLs are stored.
                if (precheck_err_long == "" && precheck_err_short == "")
                {
                    db_conn.do_command_query("UPDATE s_1459_files SET doc_proc_status = " + doc_proc_status.ToString()
                        + ", precheck_err_short=NULL, precheck_err_long=NULL WHERE file_id=" + file_id.ToString());
                }
                else
                {
                    db_conn.do_command_query_par("UPDATE s_1459_files SET doc_proc_status = " + doc_proc_status.ToString()
                        + ", precheck_err_short= :param01 , precheck_err_long=:param02 WHERE file_id=" + file_id.ToString(),
                        new string[] { precheck_err_short, precheck_err_long });
                }
            }

            // The status is written back even when no file row needed changing.
            if (tr_tag.is_dt_mode)
            {
                db_conn.do_command_query("UPDATE s_1459_tr_files SET check_status_ex=" + check_status_ex.ToString() + " WHERE tr_file_id=" + tr_id.ToString());
            }

            if (tr_tag.is_sf_mode)
            {
                db_conn.do_command_query("UPDATE s_1459_tr_files SET sf_check_status_ex=" + check_status_ex.ToString() + " WHERE tr_file_id=" + tr_id.ToString());
            }


        }
        /// <summary>
        /// Marks the gap before a record. The LO bit is ORed in SQL, which leaves the other bits
        /// alone and does nothing more if the bit is already set. The record's lowest-file_id row
        /// of type IN_DOC_SF or IN_DOC then gets the precheck error bit and the gap message.
        /// </summary>
        protected void set_lo_num_miss_flag(TranTag tr_tag)
        {
            long tr_id = tr_tag.tr_id;

            if (tr_tag.is_dt_mode)
            {
                db_conn.do_command_query("UPDATE s_1459_tr_files SET check_status_ex= check_status_ex | " + ((UInt32)CE1459CheckTranStatusEx.DOC1459_TRAN_STATUS_LO_NUMB_MISSING).ToString() 
                    + " WHERE tr_file_id=" + tr_id.ToString());
            }
            else
            if (tr_tag.is_sf_mode)
            {
                db_conn.do_command_query("UPDATE s_1459_tr_files SET sf_check_status_ex= sf_check_status_ex | " + ((UInt32)CE1459CheckTranStatusEx.DOC1459_TRAN_STATUS_LO_NUMB_MISSING).ToString() 
                    + " WHERE tr_file_id=" + tr_id.ToString());
            }

            Npgsql.NpgsqlDataReader dt_rdr = null;
            db_conn.do_exec_query("SELECT doc_proc_status,precheck_err_short,precheck_err_long, file_id FROM s_1459_files WHERE tr_fts_id = " + tr_id.ToString()
                + " AND (doc_type=" + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF).ToString() + " OR doc_type=" + ((int)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC).ToString() 
                + " )  ORDER BY file_id LIMIT 1",
                out dt_rdr);

            string precheck_err_short = "";
            string precheck_err_long = "";
            long file_id = 0;
            UInt32 doc_proc_status = 0;

            bool to_run_db_update = false;
            if (dt_rdr.Read())
            {
                file_id = (int)dt_rdr["file_id"];
                if (dt_rdr["precheck_err_short"] != DBNull.Value)
                {
                    precheck_err_short = dt_rdr["precheck_err_short"] as string;
                }
                if (dt_rdr["precheck_err_long"] != DBNull.Value)
                {
                    precheck_err_long = dt_rdr["precheck_err_long"] as string;
                }
                doc_proc_status = (UInt32)(int)dt_rdr["doc_proc_status"];
                // The row is updated when the message is absent or the error bit is clear, so an
                // already complete marking is left alone.
                if (!(precheck_err_short.Contains("Промежуток нумерации ЭС перед данным архивом"))
                    || ((doc_proc_status & (UInt32)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR_ARCH) == 0))
                {
                    to_run_db_update = true;
                    // The error bit is set here in memory and stored by the UPDATE below, together
                    // with the composed texts.
                    doc_proc_status |= (UInt32)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR_ARCH;
                    Doc1459Errors.compose_error_msg(ref precheck_err_short, ref precheck_err_long, "Промежуток нумерации ЭС перед данным архивом",
                                                "Промежуток нумерации ЭС перед данным архивом");
                }
            }
            dt_rdr.Close();

            // Reached only when a file row was found and needed changing.
            if (to_run_db_update)
            {
                db_conn.do_command_query_par("UPDATE s_1459_files SET doc_proc_status = " + doc_proc_status.ToString() + ", precheck_err_short= :param01, precheck_err_long=:param02 WHERE file_id=" + file_id.ToString(),
                        new string[] { precheck_err_short, precheck_err_long });
            }

        }

        /// <summary>
        /// Marks the gap after a record. The HI bit is ORed in SQL, and then the record's
        /// highest-file_id row of any doc type gets the precheck error bit and the message about
        /// the gap after the archive.
        /// </summary>
        protected void set_hi_num_miss_flag(TranTag tr_tag)
        {
            long tr_id = tr_tag.tr_id;

            if (tr_tag.is_dt_mode)
            {
                db_conn.do_command_query("UPDATE s_1459_tr_files SET check_status_ex = check_status_ex | " +
                ((UInt32)CE1459CheckTranStatusEx.DOC1459_TRAN_STATUS_HI_NUMB_MISSING).ToString() + " WHERE tr_file_id=" + tr_id.ToString());
            }
            else
            if (tr_tag.is_sf_mode)
            {
                db_conn.do_command_query("UPDATE s_1459_tr_files SET sf_check_status_ex = sf_check_status_ex | " +
                ((UInt32)CE1459CheckTranStatusEx.DOC1459_TRAN_STATUS_HI_NUMB_MISSING).ToString() + " WHERE tr_file_id=" + tr_id.ToString());
            }

            Npgsql.NpgsqlDataReader dt_rdr = null;
            db_conn.do_exec_query("SELECT doc_proc_status,precheck_err_short,precheck_err_long, file_id FROM s_1459_files WHERE tr_fts_id = " + tr_id.ToString() +
                " ORDER BY file_id DESC LIMIT 1", out dt_rdr);
            string precheck_err_short = "";
            string precheck_err_long = "";
            long file_id = 0;
            UInt32 doc_proc_status = 0;
            bool to_run_db_update = false;
            if (dt_rdr.Read())
            {
                file_id = (int)dt_rdr["file_id"];
                if (dt_rdr["precheck_err_short"] != DBNull.Value)
                {
                    precheck_err_short = dt_rdr["precheck_err_short"] as string;
                }
                if (dt_rdr["precheck_err_long"] != DBNull.Value)
                {
                    precheck_err_long = dt_rdr["precheck_err_long"] as string;
                }
                doc_proc_status = (UInt32)(int)dt_rdr["doc_proc_status"];
                // As in set_lo_num_miss_flag, nothing is written when the row already has both the
                // message and the error bit.
                if (!(precheck_err_short.Contains("Промежуток нумерации ЭС после данного архива"))
                    || ((doc_proc_status & (UInt32)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR_ARCH) == 0))
                {
                    to_run_db_update = true;
                    doc_proc_status |= (UInt32)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR_ARCH;
                    Doc1459Errors.compose_error_msg(ref precheck_err_short, ref precheck_err_long, "Промежуток нумерации ЭС после данного архива",
                                                "Промежуток нумерации ЭС после данного архива");
                }

            }
            dt_rdr.Close();

            // The texts are always written through parameters here, since composing has just added
            // a message to them.
            if (to_run_db_update)
            {
                db_conn.do_command_query_par("UPDATE s_1459_files SET doc_proc_status = " + doc_proc_status.ToString() + ", precheck_err_short= :param01, " +
                    "precheck_err_long=:param02 WHERE file_id=" + file_id.ToString(), new string[] { precheck_err_short, precheck_err_long });

            }

        }
    }
}
