/*
 * Queues statistics records for the 311 and 440 flows in ten lists that share one locker, and from
 * time to time hands ready sessions to the summary notifiers. Incoming records are archives,
 * receipts and warnings; outgoing records are archives and errors. Producers append records
 * through the add_* methods, and they attach receipts and faults to queued outgoing archives
 * through add_*_in_stat_data and check_smev_*. update_notifies chooses the four active notifiers;
 * a null notifier makes its pipeline discard its queue. try_work is called repeatedly and runs the
 * four process_* passes about once a minute; each pass groups records by sess_id, drops expired
 * sessions and sends the ready ones. save_to_db and load_from_db carry the queues across a restart
 * through s_runtime_ser_data, with each list tagged by its own obj_id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cb_workflow;

namespace ixvobex
{
    /// <summary>
    /// The public methods take locker before they touch a list or a notifier slot. The protected
    /// process_* and clear_stat_data methods expect the caller to hold it already, as try_work
    /// does. Calling them without the lock would race with producers that append to the same lists.
    /// </summary>
    public class Fns311440NoteAgregator
    {
        /// <summary>
        /// Because the field is static, one flag is shared by every instance; because it is
        /// volatile, a write becomes visible to other threads without taking locker.
        /// </summary>
        public  static volatile bool _is_to_end = false;
        /// <summary>
        /// Minutes, used three ways: the age past which load_from_db purges saved rows, the length
        /// of the window before dt_end in the non-v2 passes, and the grace added to
        /// stat_wait_period_min before the v2 passes drop outgoing records.
        /// </summary>
        protected const int min_period_forgot = 30;
        /// <summary>
        /// Restores the queues written by save_to_db and returns true only when every query
        /// succeeds. Rows are appended to the current lists, not put in place of them, so loading
        /// into a non-empty aggregator merges the saved records with the live ones. On a
        /// RexDbException the lists keep whatever was read before the failure.
        /// </summary>
        public bool load_from_db(PsDb db_conn)
        {
            bool ret = false;
            // The lock is held for the whole load, so try_work never processes half-restored
            // lists.
            lock(locker)
            {
                try
                {
                    // Rows whose last_save_dt is more than min_period_forgot minutes old are
                    // purged before any read. For example, a load at 12:00 discards rows saved at
                    // 11:20 and keeps rows saved at 11:40.
                    db_conn.do_command_query("DELETE FROM s_runtime_ser_data WHERE last_save_dt < " + sql_utils.DateTime_ToSqlDateTimeStr(DateTime.Now.AddMinutes(-min_period_forgot), true) + "", true, true);
                    int ser_elem_count = 0;
                    Npgsql.NpgsqlDataReader reader = null;
                    // Each list is read back with the obj_id that save_to_db wrote for it, so the
                    // two methods must keep the same tag per list. Rows arrive newest local_id
                    // first and each is inserted at index 0, which leaves the list in ascending
                    // local_id order, the order it was written: ids 3, 2, 1 give [1, 2, 3]. Order
                    // matters because the passes group runs of consecutive records by sess_id.
                    db_conn.do_exec_query("SELECT obj_id, local_id, ser_data, last_save_dt FROM s_runtime_ser_data WHERE obj_id=" + 1001 + " ORDER BY local_id DESC", out reader, false, false);
                    while (reader.Read())
                    {
                        // The record is rebuilt by its constructor from the ser_data text that
                        // get_xml_val produced on save.
                        stat_311_archs_in.Insert(0, new Fns311440NoteInfoIn_Stat(reader["ser_data"] as string));
                        ser_elem_count++;
                    }
                    reader.Close();
                    reader = null;
                    db_conn.do_exec_query("SELECT obj_id, local_id, ser_data, last_save_dt FROM s_runtime_ser_data WHERE obj_id=" + 1002 + " ORDER BY local_id DESC", out reader, false, false);
                    while (reader.Read())
                    {
                        // Both incoming receipt lists, 311 here and 440 below, pass true as the
                        // second constructor argument.
                        stat_311_kvits_in.Insert(0, new Fns311440NoteInfoIn_KvitStat(reader["ser_data"] as string,true));
                        ser_elem_count++;
                    }
                    reader.Close();
                    reader = null;
                    db_conn.do_exec_query("SELECT obj_id, local_id, ser_data, last_save_dt FROM s_runtime_ser_data WHERE obj_id=" + 1003 + " ORDER BY local_id DESC", out reader, false, false);
                    while (reader.Read())
                    {
                        stat_311_warns_in.Insert(0, new Fns311440NoteInfoIn_WarnMsg(reader["ser_data"] as string));
                        ser_elem_count++;
                    }
                    reader.Close();
                    reader = null;
                    db_conn.do_exec_query("SELECT obj_id, local_id, ser_data, last_save_dt FROM s_runtime_ser_data WHERE obj_id=" + 1004 + " ORDER BY local_id DESC", out reader, false, false);
                    while (reader.Read())
                    {
                        stat_440_archs_in.Insert(0, new Fns311440NoteInfoIn_Stat(reader["ser_data"] as string));
                        ser_elem_count++;
                    }
                    reader.Close();
                    reader = null;
                    db_conn.do_exec_query("SELECT obj_id, local_id, ser_data, last_save_dt FROM s_runtime_ser_data WHERE obj_id=" + 1005 + " ORDER BY local_id DESC", out reader, false, false);
                    while (reader.Read())
                    {
                        stat_440_kvits_in.Insert(0, new Fns311440NoteInfoIn_KvitStat(reader["ser_data"] as string,true));
                        ser_elem_count++;
                    }
                    reader.Close();
                    reader = null;
                    db_conn.do_exec_query("SELECT obj_id, local_id, ser_data, last_save_dt FROM s_runtime_ser_data WHERE obj_id=" + 1006 + " ORDER BY local_id DESC", out reader, false, false);
                    while (reader.Read())
                    {
                        stat_440_warns_in.Insert(0, new Fns311440NoteInfoIn_WarnMsg(reader["ser_data"] as string));
                        ser_elem_count++;
                    }
                    reader.Close();
                    reader = null;
                    db_conn.do_exec_query("SELECT obj_id, local_id, ser_data, last_save_dt FROM s_runtime_ser_data WHERE obj_id=" + 1009 + " ORDER BY local_id DESC", out reader, false, false);
                    while (reader.Read())
                    {
                        stat_311_archs_out.Insert(0, new Fns311440NoteInfoOut_Stat(reader["ser_data"] as string));
                        ser_elem_count++;
                    }
                    reader.Close();
                    reader = null;
                    db_conn.do_exec_query("SELECT obj_id, local_id, ser_data, last_save_dt FROM s_runtime_ser_data WHERE obj_id=" + 1010 + " ORDER BY local_id DESC", out reader, false, false);
                    while (reader.Read())
                    {
                        stat_311_errors_out.Insert(0, new Fns311440NoteInfoOut_ErrStat(reader["ser_data"] as string));
                        ser_elem_count++;
                    }
                    reader.Close();
                    reader = null;
                    db_conn.do_exec_query("SELECT obj_id, local_id, ser_data, last_save_dt FROM s_runtime_ser_data WHERE obj_id=" + 1007 + " ORDER BY local_id DESC", out reader, false, false);
                    while (reader.Read())
                    {
                        stat_440_archs_out.Insert(0, new Fns311440NoteInfoOut_Stat(reader["ser_data"] as string));
                        ser_elem_count++;
                    }
                    reader.Close();
                    reader = null;
                    db_conn.do_exec_query("SELECT obj_id, local_id, ser_data, last_save_dt FROM s_runtime_ser_data WHERE obj_id=" + 1008 + " ORDER BY local_id DESC", out reader, false, false);
                    while (reader.Read())
                    {
                        stat_440_errors_out.Insert(0, new Fns311440NoteInfoOut_ErrStat(reader["ser_data"] as string));
                        ser_elem_count++;
                    }
                    reader.Close();

                    // ser_elem_count sums the rows of all ten lists, not just the last one.
                    new REventTraceDisk("Загружено данных по уведомлениям в БД - " + ser_elem_count.ToString()+" штук");
                    // After a successful load the table is emptied, so a second load cannot bring
                    // the same rows back twice. A later save_to_db writes a fresh snapshot.
                    db_conn.do_command_query("DELETE FROM s_runtime_ser_data ", true, true);
                    ret = true;
                }
                catch (RexDbException)
                {
                    // On a database error the method returns false and the table is not emptied,
                    // so the remaining rows are still there for a later call, subject to that
                    // call's age purge.
                    return ret;
                }
            }
            return ret;
        }
        /// <summary>
        /// Puts a snapshot of all ten lists in place of the whole table inside one transaction.
        /// After a rollback the previous snapshot is left as it was. A RexDbException is swallowed:
        /// the transaction rolls back and the caller gets no signal.
        /// </summary>
        public void save_to_db(PsDb db_conn)
        {
            lock (locker)
            {
                Npgsql.NpgsqlTransaction tra = null;
                try
                {
                    // The transaction starts before the delete, so the delete and all the inserts
                    // commit or roll back together.
                    tra = db_conn.begin_transaction(false);
                    db_conn.do_command_query("DELETE FROM s_runtime_ser_data", true, true);
                    // local_id counts across all lists in write order. For example, two 311
                    // incoming archives get 1 and 2 under tag 1001, and the first 311 incoming
                    // receipt then gets 3 under 1002. load_from_db relies on this ascending order
                    // within each tag to restore each list's order.
                    int ser_elem_count = 0;
                    for (int i=0;i< stat_311_archs_in.Count;i++)
                    {
                        ser_elem_count++;
                        string param01 = stat_311_archs_in[i].get_xml_val();
                       
                        // The XML is bound as :param01, while obj_id and local_id are integers
                        // formatted into the text. last_save_dt takes the database's now(), which
                        // is the time load_from_db measures its purge against.
                        db_conn.do_command_query_par("INSERT INTO s_runtime_ser_data(" +
                      " obj_id, local_id, ser_data, last_save_dt)" +
                      " VALUES(" + 1001.ToString() + "," + ser_elem_count.ToString() + ",:param01, now())", new string[] { param01 }, true, true);
                       
                    }
                    // The order of the loops only sets the local_id sequence. Restoring is
                    // unaffected, because each list is read back by its own tag.
                    for (int i = 0; i < stat_311_kvits_in.Count; i++)
                    {
                        ser_elem_count++;
                        string param01 = stat_311_kvits_in[i].get_xml_val();

                        db_conn.do_command_query_par("INSERT INTO s_runtime_ser_data(" +
                      " obj_id, local_id, ser_data, last_save_dt)" +
                      " VALUES(" + 1002.ToString() + "," + ser_elem_count.ToString() + ",:param01, now())", new string[] { param01 }, true, true);

                    }
                    for (int i = 0; i < stat_311_warns_in.Count; i++)
                    {
                        ser_elem_count++;
                        string param01 = stat_311_warns_in[i].get_xml_val();

                        db_conn.do_command_query_par("INSERT INTO s_runtime_ser_data(" +
                      " obj_id, local_id, ser_data, last_save_dt)" +
                      " VALUES(" + 1003.ToString() + "," + ser_elem_count.ToString() + ",:param01, now())", new string[] { param01 }, true, true);

                    }
                    for (int i = 0; i < stat_440_archs_in.Count; i++)
                    {
                        ser_elem_count++;
                        string param01 = stat_440_archs_in[i].get_xml_val();

                        db_conn.do_command_query_par("INSERT INTO s_runtime_ser_data(" +
                      " obj_id, local_id, ser_data, last_save_dt)" +
                      " VALUES(" + 1004.ToString() + "," + ser_elem_count.ToString() + ",:param01, now())", new string[] { param01 }, true, true);

                    }
                    for (int i = 0; i < stat_440_kvits_in.Count; i++)
                    {
                        ser_elem_count++;
                        string param01 = stat_440_kvits_in[i].get_xml_val();

                        db_conn.do_command_query_par("INSERT INTO s_runtime_ser_data(" +
                      " obj_id, local_id, ser_data, last_save_dt)" +
                      " VALUES(" + 1005.ToString() + "," + ser_elem_count.ToString() + ",:param01, now())", new string[] { param01 }, true, true);

                    }
                    for (int i = 0; i < stat_440_warns_in.Count; i++)
                    {
                        ser_elem_count++;
                        string param01 = stat_440_warns_in[i].get_xml_val();

                        db_conn.do_command_query_par("INSERT INTO s_runtime_ser_data(" +
                      " obj_id, local_id, ser_data, last_save_dt)" +
                      " VALUES(" + 1006.ToString() + "," + ser_elem_count.ToString() + ",:param01, now())", new string[] { param01 }, true, true);
                    }
                    // Outgoing 311 lists are written under 1009 and 1010 and outgoing 440 lists
                    // under 1007 and 1008, the same pairing load_from_db reads.
                    for (int i = 0; i < stat_311_archs_out.Count; i++)
                    {
                        ser_elem_count++;
                        string param01 = stat_311_archs_out[i].get_xml_val();

                        db_conn.do_command_query_par("INSERT INTO s_runtime_ser_data(" +
                      " obj_id, local_id, ser_data, last_save_dt)" +
                      " VALUES(" + 1009.ToString() + "," + ser_elem_count.ToString() + ",:param01, now())", new string[] { param01 }, true, true);
                    }
                    for (int i = 0; i < stat_311_errors_out.Count; i++)
                    {
                        ser_elem_count++;
                        string param01 = stat_311_errors_out[i].get_xml_val();

                        db_conn.do_command_query_par("INSERT INTO s_runtime_ser_data(" +
                      " obj_id, local_id, ser_data, last_save_dt)" +
                      " VALUES(" + 1010.ToString() + "," + ser_elem_count.ToString() + ",:param01, now())", new string[] { param01 }, true, true);

                    }
                    for (int i = 0; i < stat_440_archs_out.Count; i++)
                    {
                        ser_elem_count++;
                        string param01 = stat_440_archs_out[i].get_xml_val();

                        db_conn.do_command_query_par("INSERT INTO s_runtime_ser_data(" +
                      " obj_id, local_id, ser_data, last_save_dt)" +
                      " VALUES(" + 1007.ToString() + "," + ser_elem_count.ToString() + ",:param01, now())", new string[] { param01 }, true, true);

                    }
                    for (int i = 0; i < stat_440_errors_out.Count; i++)
                    {
                        ser_elem_count++;
                        string param01 = stat_440_errors_out[i].get_xml_val();

                        db_conn.do_command_query_par("INSERT INTO s_runtime_ser_data(" +
                      " obj_id, local_id, ser_data, last_save_dt)" +
                      " VALUES(" + 1008.ToString() + "," + ser_elem_count.ToString() + ",:param01, now())", new string[] { param01 }, true, true);

                    }
                    // The trace is written only after commit, so a logged count means the rows
                    // were stored.
                    db_conn.commit_transaction(tra);
                    new REventTraceDisk("Сохранено обновлений из БД - " + ser_elem_count.ToString() + " штук");
                    tra = null;
                }
                catch (RexDbException)
                {
                    // tra is still set only if the failure came after begin_transaction returned.
                    // If begin_transaction itself threw, there is nothing to roll back.
                    if (tra != null)
                        db_conn.rollback_transaction(tra, false);
                    return;
                }
            }
        }
        /// <summary>
        /// Queues incoming 311 records and offers each new receipt to every queued outgoing 311
        /// archive through check_in_kvit. With no_add_flag set, only that matching runs and nothing
        /// is queued, so stat_archs and stat_warns are not read, though stat_kvits is. The matching
        /// costs receipts times archives calls.
        /// </summary>
        public void add_311_in_stat_data(List<Fns311440NoteInfoIn_Stat> stat_archs, List<Fns311440NoteInfoIn_KvitStat> stat_kvits, List<Fns311440NoteInfoIn_WarnMsg> stat_warns, bool no_add_flag = false)
        {
            if (no_add_flag)
            {
                lock (locker)
                {
                    for (int i = 0; i < stat_kvits.Count; i++)
                    {
                        for (int j = 0; j < stat_311_archs_out.Count; j++)
                        {
                            stat_311_archs_out[j].check_in_kvit(stat_kvits[i]);
                        }
                    }
                }
                return;
            }
            lock (locker)
            {
                for (int i=0;i< stat_archs.Count;i++)
                {
                    stat_311_archs_in.Add(stat_archs[i]);
                }
                for (int i = 0; i < stat_kvits.Count; i++)
                {
                    // Queuing a receipt and offering it to the outgoing archives happen under the
                    // same lock. A pass in try_work therefore never sees the receipt without its
                    // effect on those archives.
                    stat_311_kvits_in.Add(stat_kvits[i]);
                    for (int j = 0; j < stat_311_archs_out.Count; j++)
                    {
                        stat_311_archs_out[j].check_in_kvit(stat_kvits[i]);
                    }
                }
                for (int i = 0; i < stat_warns.Count; i++)
                {
                    stat_311_warns_in.Add(stat_warns[i]);
                }
            }
        }
        /// <summary>
        /// Appends outgoing 311 archives and errors exactly as given. Unlike add_440_out_stat, it
        /// keeps each record's own t_create, and process_311_out_v2 measures its age limits from
        /// that value.
        /// </summary>
        public void add_311_out_stat(List<Fns311440NoteInfoOut_ErrStat> stat_errors, List<Fns311440NoteInfoOut_Stat> stat_archs)
        {
            lock (locker)
            {
                for (int i = 0; i < stat_archs.Count; i++)
                {
                    stat_311_archs_out.Add(stat_archs[i]);
                }
                for (int i = 0; i < stat_errors.Count; i++)
                {
                    stat_311_errors_out.Add(stat_errors[i]);
                }
            }
        }
        /// <summary>
        /// Same effect as add_311_out_stat: both fill the same two outgoing 311 lists.
        /// </summary>
        public void add_311_out_stat_smev(List<Fns311440NoteInfoOut_ErrStat> stat_errors, List<Fns311440NoteInfoOut_Stat> stat_archs)
        {
            lock (locker)
            {
                for (int i = 0; i < stat_archs.Count; i++)
                {
                    stat_311_archs_out.Add(stat_archs[i]);
                }
                for (int i = 0; i < stat_errors.Count; i++)
                {
                    stat_311_errors_out.Add(stat_errors[i]);
                }
            }
        }
        /// <summary>
        /// 440 counterpart of add_311_in_stat_data. Receipts are offered to stat_440_archs_out, and
        /// with no_add_flag set only that matching runs.
        /// </summary>
        public void add_440_in_stat_data(List<Fns311440NoteInfoIn_Stat> stat_archs, List<Fns311440NoteInfoIn_KvitStat> stat_kvits, List<Fns311440NoteInfoIn_WarnMsg> stat_warns, bool no_add_flag = false)
        {
            if (no_add_flag)
            {
                lock (locker)
                {
                    for (int i = 0; i < stat_kvits.Count; i++)
                    {
                        for (int j = 0; j < stat_440_archs_out.Count; j++)
                        {
                            stat_440_archs_out[j].check_in_kvit(stat_kvits[i]);
                        }
                    }
                }
                return;
            }
            lock (locker)
            {
                for (int i = 0; i < stat_archs.Count; i++)
                {
                    stat_440_archs_in.Add(stat_archs[i]);
                }
                for (int i = 0; i < stat_kvits.Count; i++)
                {
                    stat_440_kvits_in.Add(stat_kvits[i]);
                    for (int j = 0; j < stat_440_archs_out.Count; j++)
                    {
                        stat_440_archs_out[j].check_in_kvit(stat_kvits[i]);
                    }
                }
                for (int i = 0; i < stat_warns.Count; i++)
                {
                    stat_440_warns_in.Add(stat_warns[i]);
                }
            }

        }
        /// <summary>
        /// Stamps every passed record with one shared DateTime.Now before queueing, which replaces
        /// any t_create it carried. The age checks in process_440_out_v2 therefore count from the
        /// moment of queueing. The stamping writes to the caller's objects before locker is taken;
        /// only the appends run under it.
        /// </summary>
        public void add_440_out_stat(List<Fns311440NoteInfoOut_ErrStat> stat_errors, List<Fns311440NoteInfoOut_Stat> stat_archs)
        {
            DateTime now_dt = DateTime.Now;
            for (int i = 0; i < stat_archs.Count; i++)
            {
                stat_archs[i].t_create = now_dt;
            }
            for (int i = 0; i < stat_errors.Count; i++)
            {
                stat_errors[i].t_create = now_dt;
            }
            lock (locker)
            {
                for (int i=0;i<stat_archs.Count;i++)
                {
                    stat_440_archs_out.Add(stat_archs[i]);
                }
                for (int i=0;i<stat_errors.Count;i++)
                {
                    stat_440_errors_out.Add(stat_errors[i]);
                }
            }
        }
        public void check_smev_bad_responces_data(List<Cb440InSmevFileEnumerator.CbaRejectResponse> bad_responses)
        {
        }
        /// <summary>
        /// Gives each CbaKvit21 to every queued outgoing 440 archive whose smev_zapros_id equals
        /// the receipt's reply_to_zapros_id. An archive with several matching receipts gets each of
        /// them in list order. Archives with an empty smev_zapros_id are skipped, so receipts whose
        /// reply id is also empty attach to none of them.
        /// </summary>
        public void check_smev_kvits21_data(List<Cb440InSmevFileEnumerator.CbaKvit21> kvit_data)
        {
            lock (locker)
            {
                for (int i = 0; i < stat_440_archs_out.Count; i++)
                {
                    if (stat_440_archs_out[i].smev_zapros_id != "")
                    {
                        for (int j = 0; j < kvit_data.Count; j++)
                        {
                            if (kvit_data[j].reply_to_zapros_id == stat_440_archs_out[i].smev_zapros_id)
                            {
                                stat_440_archs_out[i].check_smev_kvit21_data(kvit_data[j]);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Same matching as check_smev_kvits21_data, applied to outgoing 311 archives and
        /// CbaKvit311Response receipts.
        /// </summary>
        public void check_smev_Kvit311Response_data(List<Cb311InSmevFileEnumerator.CbaKvit311Response> kvit_data)
        {
            lock (locker)
            {
                for (int i = 0; i < stat_311_archs_out.Count; i++)
                {
                    if (stat_311_archs_out[i].smev_zapros_id != "")
                    {
                        for (int j = 0; j < kvit_data.Count; j++)
                        {
                            if (kvit_data[j].reply_to_zapros_id == stat_311_archs_out[i].smev_zapros_id)
                            {
                                stat_311_archs_out[i].check_smev_Kvit311Response_data(kvit_data[j]);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Looks up each outgoing 440 archive's non-empty smev_zapros_id in faults_data, which is
        /// keyed by request id. On a hit it passes that entry's file_name and id_zapr to
        /// check_smev_fault_data. Because the SortedList holds one entry per key, an archive gets
        /// at most one fault per call.
        /// </summary>
        public void check_smev_faults_data(SortedList<string, Cb440OutMsgFaultFile> faults_data)
        {
            lock (locker)
            {
                for (int i = 0; i < stat_440_archs_out.Count; i++)
                {
                    if (stat_440_archs_out[i].smev_zapros_id != "" && faults_data.ContainsKey(stat_440_archs_out[i].smev_zapros_id))
                    {
                        stat_440_archs_out[i].check_smev_fault_data(faults_data[stat_440_archs_out[i].smev_zapros_id].file_name,faults_data[stat_440_archs_out[i].smev_zapros_id].id_zapr);
                    }
                }
            }
        }
        /// <summary>
        /// 311 variant of check_smev_faults_data; it passes file_arch_name where the 440 variant
        /// passes file_name.
        /// </summary>
        public void check_smev_faults311_data(SortedList<string, Cb311OutMsgFaultFile> faults_data)
        {
            lock(locker)
            {
                for (int i = 0; i < stat_311_archs_out.Count; i++)
                {
                    if (stat_311_archs_out[i].smev_zapros_id != "" && faults_data.ContainsKey(stat_311_archs_out[i].smev_zapros_id))
                    {
                        stat_311_archs_out[i].check_smev_fault_data(faults_data[stat_311_archs_out[i].smev_zapros_id].file_arch_name, faults_data[stat_311_archs_out[i].smev_zapros_id].id_zapr);
                    }
                }
            }
        }
        /// <summary>
        /// Picks the four summary notifiers out of the full list. All four slots are reset to null
        /// first, so a notifier absent from all_notes disables its pipeline, and that pipeline's
        /// next pass discards its queue. When several entries share a sub type, the last one in the
        /// list wins. Entries of other notify types are ignored.
        /// </summary>
        public void update_notifies(List<RCNotify> all_notes)
        {
            lock(locker)
            {
                note_311_in = null;
                note_311_out = null;
                note_440_in = null;
                note_440_out = null;
                for( int i=0;i<all_notes.Count;i++)
                {
                    if (all_notes[i].get_n_type() == RCNotifyType.NOTIFY_TYPE_FNS_311)
                    {
                        // The object is cast with as once get_n_type has matched. The sub type
                        // then decides the slot, and a 311 notifier of any other sub type fills
                        // none.
                        RCNotifyFns311 not = all_notes[i] as RCNotifyFns311;
                        if (not.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_311_IN_SUMMARY)
                            note_311_in = not;
                        if (not.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_311_OUT_SUMMARY)
                            note_311_out = not;
                    }
                    if (all_notes[i].get_n_type() == RCNotifyType.NOTIFY_TYPE_FNS_440)
                    {
                        RCNotifyFns440 not = all_notes[i] as RCNotifyFns440;
                        if (not.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_440_IN_SUMMARY)
                            note_440_in = not;
                        if (not.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_440_OUT_SUMMARY)
                            note_440_out = not;
                    }
                }
            }
        }
        /// <summary>
        /// Drops every queued record by giving each of the ten lists a new instance; the notifier
        /// slots keep their values. The caller must hold locker.
        /// </summary>
        protected void clear_stat_data()
        {
            stat_311_archs_in = new List<Fns311440NoteInfoIn_Stat>();
            stat_311_kvits_in = new List<Fns311440NoteInfoIn_KvitStat>();
            stat_311_warns_in = new List<Fns311440NoteInfoIn_WarnMsg>();

            stat_440_archs_in = new List<Fns311440NoteInfoIn_Stat>();
            stat_440_kvits_in = new List<Fns311440NoteInfoIn_KvitStat>();
            stat_440_warns_in = new List<Fns311440NoteInfoIn_WarnMsg>();

            stat_440_archs_out = new List<Fns311440NoteInfoOut_Stat>();
            stat_440_errors_out = new List<Fns311440NoteInfoOut_ErrStat>();

            stat_311_archs_out = new List<Fns311440NoteInfoOut_Stat>();
            stat_311_errors_out = new List<Fns311440NoteInfoOut_ErrStat>();
        }
        /// <summary>
        /// Sends incoming 311 sessions that have gone quiet. Each session is dated by the latest
        /// t_create among its records. Sessions dated at or before dt_begin are removed unsent. If
        /// at least one session is dated between dt_begin and dt_end, every session dated after
        /// dt_begin and before dt_latest is sent in the same batch.
        /// </summary>
        protected void process_311_in(RCSmtpNoterConfig smptc)
        {
            // With no active notifier, the incoming 311 queue is discarded on every pass, so
            // records cannot pile up. Each list is replaced only when it is non-empty.
            if (note_311_in == null)
            {
                if (stat_311_archs_in.Count > 0)
                    stat_311_archs_in = new List<Fns311440NoteInfoIn_Stat>();
                if (stat_311_kvits_in.Count > 0)
                    stat_311_kvits_in = new List<Fns311440NoteInfoIn_KvitStat>();
                if (stat_311_warns_in.Count > 0)
                    stat_311_warns_in = new List<Fns311440NoteInfoIn_WarnMsg>();
                return;
            }
            // While the application is stopping, the pass returns before touching the lists, so
            // queued records stay as they are.
            if (TrGlobal.app_stater.is_to_stop())
                return;
            // Example with stat_delay_min 5 at 12:00: dt_end is 11:55, dt_begin 11:25 and
            // dt_latest 11:59. A session dated 11:20 is removed, one dated 11:50 triggers sending,
            // one dated 11:57 goes with it, and one dated 11:59:30 waits for a later pass.
            DateTime dt_end = DateTime.Now-TimeSpan.FromMinutes(note_311_in.stat_delay_min);
            DateTime dt_begin = dt_end - TimeSpan.FromMinutes(min_period_forgot);
            DateTime dt_latest = DateTime.Now-TimeSpan.FromMinutes(1);

            // sessions maps sess_id to the latest t_create in the first run of consecutive records
            // with that id. Only neighbours are grouped, so a session split into two runs keeps
            // its first run's time. A session already found in an earlier list also keeps that
            // list's time; archives are scanned first, then warnings, then receipts.
            SortedList<string, DateTime> sessions = new SortedList<string, DateTime>();
            DateTime last_dt_create = DateTime.MinValue;
            string last_id = "";
            for (int i=0;i< stat_311_archs_in.Count;i++)
            {
                if (last_id != stat_311_archs_in[i].sess_id)
                {
                    if (last_id != "")
                    {
                        if (!sessions.ContainsKey(last_id))
                            sessions.Add(last_id, last_dt_create);
                    }
                    last_dt_create = DateTime.MinValue;
                    last_id = stat_311_archs_in[i].sess_id;
                }
                // Each run starts from DateTime.MinValue, so its first record sets the time and
                // later records raise it.
                if (stat_311_archs_in[i].t_create > last_dt_create)
                    last_dt_create = stat_311_archs_in[i].t_create;

            }
            // The last run is followed by no id change, so it is flushed here.
            if (last_id != "")
            {
                if (!sessions.ContainsKey(last_id))
                    sessions.Add(last_id, last_dt_create);
            }
            last_dt_create = DateTime.MinValue;
            last_id = "";
            for (int i = 0; i < stat_311_warns_in.Count; i++)
            {
                if (last_id != stat_311_warns_in[i].sess_id)
                {
                    if (last_id != "")
                    {
                        if (!sessions.ContainsKey(last_id))
                            sessions.Add(last_id, last_dt_create);
                    }
                    last_dt_create = DateTime.MinValue;
                    last_id = stat_311_warns_in[i].sess_id;
                }
                if (stat_311_warns_in[i].t_create > last_dt_create)
                    last_dt_create = stat_311_warns_in[i].t_create;

            }
            if (last_id != "")
            {
                if (!sessions.ContainsKey(last_id))
                    sessions.Add(last_id, last_dt_create);
            }
            last_dt_create = DateTime.MinValue;
            last_id = "";
            for (int i = 0; i < stat_311_kvits_in.Count; i++)
            {
                if (last_id != stat_311_kvits_in[i].sess_id)
                {
                    if (last_id != "")
                    {
                        if (!sessions.ContainsKey(last_id))
                            sessions.Add(last_id, last_dt_create);
                    }
                    last_dt_create = DateTime.MinValue;
                    last_id = stat_311_kvits_in[i].sess_id;
                }
                if (stat_311_kvits_in[i].t_create > last_dt_create)
                    last_dt_create = stat_311_kvits_in[i].t_create;

            }
            if (last_id != "")
            {
                if (!sessions.ContainsKey(last_id))
                    sessions.Add(last_id, last_dt_create);
            }
            // del_sess_ids collects sessions to remove and for_sess_ids sessions to send.
            // for_list_not_empty records whether any live session has already waited past dt_end.
            List<string> del_sess_ids = new List<string>();
            List<string> for_sess_ids = new List<string>();
            bool for_list_not_empty = false;
            foreach (KeyValuePair<string, DateTime> kv in sessions)
            {
                if (kv.Value > dt_begin)
                {
                    if (kv.Value < dt_end)
                        for_list_not_empty = true;
                }
                else
                {
                    del_sess_ids.Add(kv.Key);
                }
            }
            // The other live sessions are swept into the batch only when some session is overdue.
            // The dt_latest bound keeps a session whose newest record is under a minute old in the
            // queue for a later pass.
            if (for_list_not_empty)
            {
                foreach (KeyValuePair<string, DateTime> kv in sessions)
                {
                    if (kv.Value > dt_begin && kv.Value<dt_latest)
                        for_sess_ids.Add(kv.Key);
                }
            }
            List<Fns311440NoteInfoIn_Stat> for_stat_archs = new List<Fns311440NoteInfoIn_Stat>();
            List<Fns311440NoteInfoIn_KvitStat> for_stat_kvits = new List<Fns311440NoteInfoIn_KvitStat>();
            List<Fns311440NoteInfoIn_WarnMsg> for_stat_warns = new List<Fns311440NoteInfoIn_WarnMsg>();
            // A record is removed whether its session is removed or sent. RemoveAt(i--) steps the
            // index back, so the element that shifts into slot i is checked next. Records of
            // sessions in neither list stay queued.
            for (int i=0;i<stat_311_archs_in.Count;i++)
            {
                if (del_sess_ids.Contains(stat_311_archs_in[i].sess_id))
                {
                    stat_311_archs_in.RemoveAt(i--);
                    continue;
                }
                if (for_sess_ids.Contains(stat_311_archs_in[i].sess_id))
                {
                    for_stat_archs.Add(stat_311_archs_in[i]);
                    stat_311_archs_in.RemoveAt(i--);
                    continue;
                }
            }
            for (int i = 0; i < stat_311_kvits_in.Count; i++)
            {
                if (del_sess_ids.Contains(stat_311_kvits_in[i].sess_id))
                {
                    stat_311_kvits_in.RemoveAt(i--);
                    continue;
                }
                if (for_sess_ids.Contains(stat_311_kvits_in[i].sess_id))
                {
                    for_stat_kvits.Add(stat_311_kvits_in[i]);
                    stat_311_kvits_in.RemoveAt(i--);
                    continue;
                }
            }
            for (int i = 0; i < stat_311_warns_in.Count; i++)
            {
                if (del_sess_ids.Contains(stat_311_warns_in[i].sess_id))
                {
                    stat_311_warns_in.RemoveAt(i--);
                    continue;
                }
                if (for_sess_ids.Contains(stat_311_warns_in[i].sess_id))
                {
                    for_stat_warns.Add(stat_311_warns_in[i]);
                    stat_311_warns_in.RemoveAt(i--);
                    continue;
                }
            }
            // The notifier gets the three lists even when all of them are empty.
            if (note_311_in != null)
                note_311_in.try_send_incoming_stat_notifyes(for_stat_archs, for_stat_kvits, for_stat_warns, smptc);
        }
        /// <summary>
        /// Outgoing 311 pass that try_work does not call; it uses process_311_out_v2. Here a
        /// session dated after dt_begin is sent when it is older than dt_end or is listed in
        /// sessions_have_kvits. A session dated at or before dt_begin is removed unsent. There is
        /// no dt_latest bound, so a session marked ready goes out on the next pass.
        /// </summary>
        protected void process_311_out(RCSmtpNoterConfig smptc)
        {
            if (note_311_out == null)
            {
                if (stat_311_archs_out.Count > 0)
                    stat_311_archs_out = new List<Fns311440NoteInfoOut_Stat>();
                if (stat_311_errors_out.Count > 0)
                    stat_311_errors_out = new List<Fns311440NoteInfoOut_ErrStat>();
                return;
            }
            if (TrGlobal.app_stater.is_to_stop())
                return;
            DateTime dt_end = DateTime.Now-TimeSpan.FromMinutes(note_311_out.stat_delay_min);
            DateTime dt_begin = dt_end - TimeSpan.FromMinutes(min_period_forgot);

            SortedList<string, DateTime> sessions = new SortedList<string, DateTime>();
            List<string> sessions_have_kvits = new List<string>(); // сессии, в которых есть квитанции, любое число
            DateTime last_dt_create = DateTime.MinValue;
            string last_id = "";
            // all_kvit_cont stays true for a run of archives only if every archive in the run has
            // initial_kvit_update_time set. The run's session is then added to
            // sessions_have_kvits, and a session split over several runs can be added more than
            // once.
            bool all_kvit_cont = true;
            for (int i = 0; i < stat_311_archs_out.Count; i++)
            {
                if (last_id != stat_311_archs_out[i].sess_id)
                {
                    if (last_id != "")
                    {
                        if (!sessions.ContainsKey(last_id))
                            sessions.Add(last_id, last_dt_create);
                        if (all_kvit_cont)
                            sessions_have_kvits.Add(last_id);
                    }
                    all_kvit_cont = true;
                    last_dt_create = DateTime.MinValue;
                    last_id = stat_311_archs_out[i].sess_id;
                }
                if (stat_311_archs_out[i].t_create > last_dt_create)
                    last_dt_create = stat_311_archs_out[i].t_create;
                if (stat_311_archs_out[i].initial_kvit_update_time == DateTime.MinValue)
                    all_kvit_cont = false;
            }
            if (last_id != "")
            {
                if (!sessions.ContainsKey(last_id))
                    sessions.Add(last_id, last_dt_create);
                if (all_kvit_cont)
                    sessions_have_kvits.Add(last_id);
            }
            last_dt_create = DateTime.MinValue;
            last_id = "";
            // A session that appears only among errors is added to both sessions and
            // sessions_have_kvits, so it counts as ready. An error session already known from the
            // archives keeps the status of its archive run.
            for (int i = 0; i < stat_311_errors_out.Count; i++)
            {
                if (last_id != stat_311_errors_out[i].sess_id)
                {
                    if (last_id != "")
                    {
                        if (!sessions.ContainsKey(last_id))
                        {
                            sessions.Add(last_id, last_dt_create);
                            sessions_have_kvits.Add(last_id);
                        }
                    }
                    last_dt_create = DateTime.MinValue;
                    last_id = stat_311_errors_out[i].sess_id;
                }
                if (stat_311_errors_out[i].t_create > last_dt_create)
                    last_dt_create = stat_311_errors_out[i].t_create;

            }
            if (last_id != "")
            {
                if (!sessions.ContainsKey(last_id))
                {
                    sessions.Add(last_id, last_dt_create);
                    sessions_have_kvits.Add(last_id);
                }
            }
            List<string> del_sess_ids = new List<string>();
            List<string> for_sess_ids = new List<string>();
            foreach (KeyValuePair<string, DateTime> kv in sessions)
            {
                // Example with stat_delay_min 10 at 12:00: dt_end is 11:50 and dt_begin 11:20. A
                // session dated 11:15 is removed, one dated 11:45 is sent, and one dated 11:55 is
                // sent only if it is in sessions_have_kvits.
                if (kv.Value > dt_begin)
                {
                    if (kv.Value < dt_end || sessions_have_kvits.Contains(kv.Key))
                    {
                        for_sess_ids.Add(kv.Key);
                    }
                }
                else
                {
                    del_sess_ids.Add(kv.Key);
                }
            }
            List<Fns311440NoteInfoOut_Stat> for_stat_archs = new List<Fns311440NoteInfoOut_Stat>();
            List<Fns311440NoteInfoOut_ErrStat> for_stat_errors = new List<Fns311440NoteInfoOut_ErrStat>();
            // Enumerable.Count on a List returns its Count, and it is read again on each iteration
            // as records are removed.
            for (int i = 0; i < Enumerable.Count(stat_311_archs_out); i++)
            {
                if (del_sess_ids.Contains(stat_311_archs_out[i].sess_id))
                {
                    stat_311_archs_out.RemoveAt(i--);
                    continue;
                }
                if (for_sess_ids.Contains(stat_311_archs_out[i].sess_id))
                {
                    for_stat_archs.Add(stat_311_archs_out[i]);
                    stat_311_archs_out.RemoveAt(i--);
                    continue;
                }
            }
            for (int i = 0; i < Enumerable.Count(stat_311_errors_out); i++)
            {
                if (del_sess_ids.Contains(stat_311_errors_out[i].sess_id))
                {
                    stat_311_errors_out.RemoveAt(i--);
                    continue;
                }
                if (for_sess_ids.Contains(stat_311_errors_out[i].sess_id))
                {
                    for_stat_errors.Add(stat_311_errors_out[i]);
                    stat_311_errors_out.RemoveAt(i--);
                    continue;
                }
            }
            // The fourth argument is null here; the v2 pass uses it for the archives still
            // waiting.
            if (note_311_out != null)
                note_311_out.try_send_out_stat_notifyes(for_stat_archs, for_stat_errors, smptc, null);
        }
        /// <summary>
        /// 440 counterpart of process_311_in. It builds its window from note_440_in.stat_delay_min,
        /// groups consecutive records by sess_id in the same list order (archives, warnings,
        /// receipts) and makes the same all-together sweep once any session passes dt_end.
        /// </summary>
        protected void process_440_in(RCSmtpNoterConfig smptc)
        {
            if (note_440_in == null)
            {
                if (stat_440_archs_in.Count > 0)
                    stat_440_archs_in = new List<Fns311440NoteInfoIn_Stat>();
                if (stat_440_kvits_in.Count > 0)
                    stat_440_kvits_in = new List<Fns311440NoteInfoIn_KvitStat>();
                if (stat_440_warns_in.Count > 0)
                    stat_440_warns_in = new List<Fns311440NoteInfoIn_WarnMsg>();
                return;
            }
            if (TrGlobal.app_stater.is_to_stop())
                return;
            DateTime dt_end = DateTime.Now-TimeSpan.FromMinutes(note_440_in.stat_delay_min);
            DateTime dt_begin = dt_end - TimeSpan.FromMinutes(min_period_forgot);
            DateTime dt_latest = DateTime.Now-TimeSpan.FromMinutes(1);

            SortedList<string, DateTime> sessions = new SortedList<string, DateTime>();
            DateTime last_dt_create = DateTime.MinValue;
            string last_id = "";
            for (int i = 0; i < stat_440_archs_in.Count; i++)
            {
                if (last_id != stat_440_archs_in[i].sess_id)
                {
                    if (last_id != "")
                    {
                        if (!sessions.ContainsKey(last_id))
                            sessions.Add(last_id, last_dt_create);
                    }
                    last_dt_create = DateTime.MinValue;
                    last_id = stat_440_archs_in[i].sess_id;
                }
                if (stat_440_archs_in[i].t_create > last_dt_create)
                    last_dt_create = stat_440_archs_in[i].t_create;

            }
            if (last_id != "")
            {
                if (!sessions.ContainsKey(last_id))
                    sessions.Add(last_id, last_dt_create);
            }
            last_dt_create = DateTime.MinValue;
            last_id = "";
            for (int i = 0; i < stat_440_warns_in.Count; i++)
            {
                if (last_id != stat_440_warns_in[i].sess_id)
                {
                    if (last_id != "")
                    {
                        if (!sessions.ContainsKey(last_id))
                            sessions.Add(last_id, last_dt_create);
                    }
                    last_dt_create = DateTime.MinValue;
                    last_id = stat_440_warns_in[i].sess_id;
                }
                if (stat_440_warns_in[i].t_create > last_dt_create)
                    last_dt_create = stat_440_warns_in[i].t_create;

            }
            if (last_id != "")
            {
                if (!sessions.ContainsKey(last_id))
                    sessions.Add(last_id, last_dt_create);
            }
            last_dt_create = DateTime.MinValue;
            last_id = "";
            for (int i = 0; i < stat_440_kvits_in.Count; i++)
            {
                if (last_id != stat_440_kvits_in[i].sess_id)
                {
                    if (last_id != "")
                    {
                        if (!sessions.ContainsKey(last_id))
                            sessions.Add(last_id, last_dt_create);
                    }
                    last_dt_create = DateTime.MinValue;
                    last_id = stat_440_kvits_in[i].sess_id;
                }
                if (stat_440_kvits_in[i].t_create > last_dt_create)
                    last_dt_create = stat_440_kvits_in[i].t_create;

            }
            if (last_id != "")
            {
                if (!sessions.ContainsKey(last_id))
                    sessions.Add(last_id, last_dt_create);
            }
            List<string> del_sess_ids = new List<string>();
            List<string> for_sess_ids = new List<string>();
            bool for_list_not_empty = false;
            foreach (KeyValuePair<string, DateTime> kv in sessions)
            {
                if (kv.Value > dt_begin)
                {
                    if (kv.Value < dt_end)
                        for_list_not_empty = true;
                }
                else
                {
                    del_sess_ids.Add(kv.Key);
                }
            }
            if (for_list_not_empty)
            {
                foreach (KeyValuePair<string, DateTime> kv in sessions)
                {
                    // As in process_311_in, dt_latest keeps sessions whose newest record is under
                    // a minute old out of the batch.
                    if (kv.Value > dt_begin && kv.Value<dt_latest)
                        for_sess_ids.Add(kv.Key);
                }
            }
            List<Fns311440NoteInfoIn_Stat> for_stat_archs = new List<Fns311440NoteInfoIn_Stat>();
            List<Fns311440NoteInfoIn_KvitStat> for_stat_kvits = new List<Fns311440NoteInfoIn_KvitStat>();
            List<Fns311440NoteInfoIn_WarnMsg> for_stat_warns = new List<Fns311440NoteInfoIn_WarnMsg>();
            for (int i = 0; i < stat_440_archs_in.Count; i++)
            {
                if (del_sess_ids.Contains(stat_440_archs_in[i].sess_id))
                {
                    stat_440_archs_in.RemoveAt(i--);
                    continue;
                }
                if (for_sess_ids.Contains(stat_440_archs_in[i].sess_id))
                {
                    for_stat_archs.Add(stat_440_archs_in[i]);
                    stat_440_archs_in.RemoveAt(i--);
                    continue;
                }
            }
            for (int i = 0; i < stat_440_kvits_in.Count; i++)
            {
                if (del_sess_ids.Contains(stat_440_kvits_in[i].sess_id))
                {
                    stat_440_kvits_in.RemoveAt(i--);
                    continue;
                }
                if (for_sess_ids.Contains(stat_440_kvits_in[i].sess_id))
                {
                    for_stat_kvits.Add(stat_440_kvits_in[i]);
                    stat_440_kvits_in.RemoveAt(i--);
                    continue;
                }
            }
            for (int i = 0; i < stat_440_warns_in.Count; i++)
            {
                if (del_sess_ids.Contains(stat_440_warns_in[i].sess_id))
                {
                    stat_440_warns_in.RemoveAt(i--);
                    continue;
                }
                if (for_sess_ids.Contains(stat_440_warns_in[i].sess_id))
                {
                    for_stat_warns.Add(stat_440_warns_in[i]);
                    stat_440_warns_in.RemoveAt(i--);
                    continue;
                }
            }
            if (note_440_in != null)
                note_440_in.try_send_incoming_stat_notifyes(for_stat_archs, for_stat_kvits, for_stat_warns, smptc);
        }
        /// <summary>
        /// 440 counterpart of process_311_out, driven by note_440_out.stat_delay_min. A session is
        /// sent once it is older than dt_end or every archive in its run has a receipt time, and it
        /// is removed once its date is at or before dt_begin.
        /// </summary>
        protected void process_440_out(RCSmtpNoterConfig smptc)
        {
            if (note_440_out == null)
            {
                if (stat_440_archs_out.Count > 0)
                    stat_440_archs_out = new List<Fns311440NoteInfoOut_Stat>();
                if (stat_440_errors_out.Count > 0)
                    stat_440_errors_out = new List<Fns311440NoteInfoOut_ErrStat>();
                return;
            }
            if (TrGlobal.app_stater.is_to_stop())
                return;
            DateTime dt_end = DateTime.Now-TimeSpan.FromMinutes(note_440_out.stat_delay_min);
            DateTime dt_begin = dt_end - TimeSpan.FromMinutes(min_period_forgot);

            SortedList<string, DateTime> sessions = new SortedList<string, DateTime>();
            List<string> sessions_have_kvits = new List<string>(); // сессии, в которых есть квитанции, любое число
            DateTime last_dt_create = DateTime.MinValue;
            string last_id = "";
            bool all_kvit_cont = true;
            for (int i = 0; i < stat_440_archs_out.Count; i++)
            {
                if (last_id != stat_440_archs_out[i].sess_id)
                {
                    if (last_id != "")
                    {
                        if (!sessions.ContainsKey(last_id))
                            sessions.Add(last_id, last_dt_create);
                        if (all_kvit_cont)
                            sessions_have_kvits.Add(last_id);
                    }
                    all_kvit_cont = true;
                    last_dt_create = DateTime.MinValue;
                    last_id = stat_440_archs_out[i].sess_id;
                }
                if (stat_440_archs_out[i].t_create > last_dt_create)
                    last_dt_create = stat_440_archs_out[i].t_create;
                if (stat_440_archs_out[i].initial_kvit_update_time == DateTime.MinValue)
                    all_kvit_cont = false;
            }
            if (last_id != "")
            {
                if (!sessions.ContainsKey(last_id))
                    sessions.Add(last_id, last_dt_create);
                if (all_kvit_cont)
                    sessions_have_kvits.Add(last_id);
            }
            last_dt_create = DateTime.MinValue;
            last_id = "";
            // As in the 311 pass, a session seen only among errors is marked ready.
            for (int i = 0; i < stat_440_errors_out.Count; i++)
            {
                if (last_id != stat_440_errors_out[i].sess_id)
                {
                    if (last_id != "")
                    {
                        if (!sessions.ContainsKey(last_id))
                        {
                            sessions.Add(last_id, last_dt_create);
                            sessions_have_kvits.Add(last_id);
                        }
                    }
                    last_dt_create = DateTime.MinValue;
                    last_id = stat_440_errors_out[i].sess_id;
                }
                if (stat_440_errors_out[i].t_create > last_dt_create)
                    last_dt_create = stat_440_errors_out[i].t_create;

            }
            if (last_id != "")
            {
                if (!sessions.ContainsKey(last_id))
                {
                    sessions.Add(last_id, last_dt_create);
                    sessions_have_kvits.Add(last_id);
                }
            }
            List<string> del_sess_ids = new List<string>();
            List<string> for_sess_ids = new List<string>();
            foreach (KeyValuePair<string, DateTime> kv in sessions)
            {
                if (kv.Value > dt_begin)
                {
                    if (kv.Value < dt_end || sessions_have_kvits.Contains(kv.Key))
                    {
                        for_sess_ids.Add(kv.Key);
                    }
                }
                else
                {
                    del_sess_ids.Add(kv.Key);
                }
            }
            List<Fns311440NoteInfoOut_Stat> for_stat_archs = new List<Fns311440NoteInfoOut_Stat>();
            List<Fns311440NoteInfoOut_ErrStat> for_stat_errors = new List<Fns311440NoteInfoOut_ErrStat>();
            for (int i = 0; i < Enumerable.Count(stat_440_archs_out); i++)
            {
                if (del_sess_ids.Contains(stat_440_archs_out[i].sess_id))
                {
                    stat_440_archs_out.RemoveAt(i--);
                    continue;
                }
                if (for_sess_ids.Contains(stat_440_archs_out[i].sess_id))
                {
                    for_stat_archs.Add(stat_440_archs_out[i]);
                    stat_440_archs_out.RemoveAt(i--);
                    continue;
                }
            }
            for (int i = 0; i < Enumerable.Count(stat_440_errors_out); i++)
            {
                if (del_sess_ids.Contains(stat_440_errors_out[i].sess_id))
                {
                    stat_440_errors_out.RemoveAt(i--);
                    continue;
                }
                if (for_sess_ids.Contains(stat_440_errors_out[i].sess_id))
                {
                    for_stat_errors.Add(stat_440_errors_out[i]);
                    stat_440_errors_out.RemoveAt(i--);
                    continue;
                }
            }
            if (note_440_out != null)
                note_440_out.try_send_out_stat_notifyes(for_stat_archs, for_stat_errors, smptc, null);
        }

        /// <summary>
        /// Outgoing 311 pass used by try_work. Records older than stat_wait_period_min plus
        /// min_period_forgot are dropped unsent. A session marked completed is released whole. Any
        /// other archive is released when its own receipt falls inside the window that starts at
        /// its session's first receipt. Queued errors follow their session or are released on age
        /// alone. Archives still waiting are also reported, as copies.
        /// </summary>
        protected void process_311_out_v2(RCSmtpNoterConfig smptc)
        {
            // dt_begin holds the current time of this pass, and every limit below is measured back
            // from it.
            DateTime dt_begin = DateTime.Now;
            if (note_311_out == null)
            {
                if (stat_311_archs_out.Count > 0)
                    stat_311_archs_out = new List<Fns311440NoteInfoOut_Stat>();
                if (stat_311_errors_out.Count > 0)
                    stat_311_errors_out = new List<Fns311440NoteInfoOut_ErrStat>();
                return;
            }
            if (TrGlobal.app_stater.is_to_stop())
                return;
            // Example with stat_delay_min 10 and stat_wait_period_min 60 at 12:00: records created
            // before 10:30 are dropped, and archives created before 11:00 complete their session.
            // Errors created before 11:55 are released whatever state their session is in.
            int wait_min_after_all_reg_fault = note_311_out.stat_delay_min;
            int old_period_limit = note_311_out.stat_wait_period_min;
            int min_before_wait_limit_period = old_period_limit + min_period_forgot;
            // Errors older than this many minutes are released on their own, even while their
            // session is still waiting.
            int old_period_fault_not_sended_limit = 5;

            // сначала определяем пачки, дата создания которых больше интервала ожидания
            SortedSet<string> completed_sessions = new SortedSet<string>();
            for (int i = 0; i < stat_311_archs_out.Count; i++)
            {
                // The longer drop limit is checked first, so a record is either dropped or, if it
                // is only past old_period_limit, marks its session completed. The mark applies to
                // the whole session, so one old archive releases every archive of that session.
                if (stat_311_archs_out[i].t_create < dt_begin - TimeSpan.FromMinutes(min_before_wait_limit_period))
                {
                    // удаляем пачку
                    stat_311_archs_out.RemoveAt(i--);
                    continue;
                }
                if (stat_311_archs_out[i].t_create < dt_begin - TimeSpan.FromMinutes(old_period_limit))
                {
                    completed_sessions.Add(stat_311_archs_out[i].sess_id);
                }
            }
            // Errors are only aged out here; they do not complete sessions.
            for (int i = 0; i < stat_311_errors_out.Count; i++)
            {
                if (stat_311_errors_out[i].t_create < dt_begin - TimeSpan.FromMinutes(min_before_wait_limit_period))
                {
                    // удаляем пачку
                    stat_311_errors_out.RemoveAt(i--);
                    continue;
                }
            }
            // далее проверяем, что все регистрационные файлы в пачке получили свои квитанции
            SortedList<string, DateTime> sess_ids_kvits = new SortedList<string, DateTime>();
            string curr_sess="";
            bool no_reg_fault_in_session = true;
            bool wait_to_old_period = true;
            // Walks runs of consecutive archives with the same sess_id. sess_ids_kvits keeps, for
            // each session, the earliest initial_kvit_update_time among its archives. A run in
            // which every archive has such a time completes the session. The i > 0 test keeps the
            // empty starting curr_sess from being added at the first record.
            for (int i = 0; i < stat_311_archs_out.Count; i++)
            {
                string curr_id = stat_311_archs_out[i].sess_id;
                if (curr_sess != stat_311_archs_out[i].sess_id)
                {
                    if (no_reg_fault_in_session && i > 0)
                        completed_sessions.Add(curr_sess);
                    no_reg_fault_in_session = true;
                    curr_sess = stat_311_archs_out[i].sess_id;
                }
                // анализ времени квитанции
                if (stat_311_archs_out[i].initial_kvit_update_time != DateTime.MinValue)
                {
                    if (sess_ids_kvits.ContainsKey(curr_id))
                    {
                        DateTime old_init_kv_upd_time = sess_ids_kvits[curr_id];
                        if (stat_311_archs_out[i].initial_kvit_update_time < old_init_kv_upd_time)
                            sess_ids_kvits[curr_id] = stat_311_archs_out[i].initial_kvit_update_time;
                    }
                    else
                    {
                        sess_ids_kvits[curr_id] = stat_311_archs_out[i].initial_kvit_update_time;
                    }
                }
                else
                {
                    no_reg_fault_in_session = false;
                }
                // wait_to_old_period turns false when any archive for which
                // is_smev_sended_zip_through is true was created less than stat_delay_min minutes
                // ago.
                if (stat_311_archs_out[i].is_smev_sended_zip_through())
                {
                    if (stat_311_archs_out[i].t_create > dt_begin - TimeSpan.FromMinutes(wait_min_after_all_reg_fault))
                        wait_to_old_period = false;
                }
            }
            // The last run is flushed here, because no id change follows it.
            if (curr_sess != "")
            {
                if (no_reg_fault_in_session)
                    completed_sessions.Add(curr_sess);
            }
            // If no such archive was that recent, the session of every archive with
            // is_smev_sended_zip_through is completed. A single recent one holds all of them back
            // for this pass.
            if (wait_to_old_period)
            {
                for (int curr_pair =0;curr_pair<stat_311_archs_out.Count;curr_pair++)
                {
                    if (stat_311_archs_out[curr_pair].is_smev_sended_zip_through())
                    {
                        completed_sessions.Add(stat_311_archs_out[curr_pair].sess_id);
                    }
                }
            }
            SortedSet<string> for_del_sessions = new SortedSet<string>();
            List<Fns311440NoteInfoOut_Stat> for_kit_comp_or_fault_arch_list = new List<Fns311440NoteInfoOut_Stat>();
            List<Fns311440NoteInfoOut_ErrStat> for_arch_faults_list = new List<Fns311440NoteInfoOut_ErrStat>();
            // Archives of completed sessions all move to the send list. Any other archive with its
            // own receipt time is sent when its session's first receipt is more than
            // stat_delay_min old and its own receipt came at most stat_delay_min after that first
            // one. Its session then goes into for_del_sessions so that its errors follow. Example
            // with stat_delay_min 10 at 12:00 and a first receipt at 11:40: receipts at 11:45 and
            // 11:50 go, and one at 11:52 stays queued.
            for (int curr_pair = 0; curr_pair < stat_311_archs_out.Count; curr_pair++)
            {
                string curr_id = stat_311_archs_out[curr_pair].sess_id;
                if (completed_sessions.Contains(curr_id))
                {
                    for_kit_comp_or_fault_arch_list.Add(stat_311_archs_out[curr_pair]);
                    stat_311_archs_out.RemoveAt(curr_pair--);
                    continue;
                }
                if (sess_ids_kvits.ContainsKey(curr_id))
                {
                    if (stat_311_archs_out[curr_pair].initial_kvit_update_time != DateTime.MinValue)
                    {
                        DateTime main_ids_kvits = sess_ids_kvits[curr_id];
                        if (main_ids_kvits < dt_begin - TimeSpan.FromMinutes(wait_min_after_all_reg_fault))
                        {
                            if (stat_311_archs_out[curr_pair].initial_kvit_update_time <= main_ids_kvits.AddMinutes(wait_min_after_all_reg_fault))
                            {
                                for_kit_comp_or_fault_arch_list.Add(stat_311_archs_out[curr_pair]);
                                for_del_sessions.Add(curr_id);
                                stat_311_archs_out.RemoveAt(curr_pair--);
                                continue;
                            }
                        }
                    }
                }
            }
            // An error is released with its session when that session is completed or had archives
            // sent under the receipt rule. Otherwise it is released alone once it is older than
            // old_period_fault_not_sended_limit minutes.
            for (int curr_pair = 0; curr_pair < stat_311_errors_out.Count; curr_pair++)
            {
                string curr_id = stat_311_errors_out[curr_pair].sess_id;
                if (completed_sessions.Contains(curr_id) || for_del_sessions.Contains(curr_id) || stat_311_errors_out[curr_pair].t_create < dt_begin - TimeSpan.FromMinutes(old_period_fault_not_sended_limit))
                {
                    for_arch_faults_list.Add(stat_311_errors_out[curr_pair]);
                    stat_311_errors_out.RemoveAt(curr_pair--);
                    continue;
                }
            }
            // Queued archives without is_smev_sended_zip_through are passed as new
            // Fns311440NoteInfoOut_Stat objects built from them. The queued records stay in place
            // for later passes.
            List<Fns311440NoteInfoOut_Stat> for_not_arch_kvits_list = new List<Fns311440NoteInfoOut_Stat>();
            for (int i =0;i<stat_311_archs_out.Count;i++)
            {
                if (!stat_311_archs_out[i].is_smev_sended_zip_through())
                {
                    for_not_arch_kvits_list.Add(new Fns311440NoteInfoOut_Stat(stat_311_archs_out[i]));
                }
            }

            // The notifier is called on every pass that reaches this point, even when all three
            // lists are empty.
            if (note_311_out != null)
                note_311_out.try_send_out_stat_notifyes(for_kit_comp_or_fault_arch_list, for_arch_faults_list, smptc, for_not_arch_kvits_list);
        }
        /// <summary>
        /// 440 counterpart of process_311_out_v2, with the same limits taken from note_440_out. It
        /// has no is_smev_sended_zip_through step, so sessions complete only through archive age or
        /// through a run whose archives all have receipt times. Its list of waiting archives copies
        /// every archive still queued.
        /// </summary>
        protected void process_440_out_v2(RCSmtpNoterConfig smptc)
        {
            DateTime dt_begin = DateTime.Now;
            if (note_440_out == null)
            {
                if (stat_440_archs_out.Count > 0)
                    stat_440_archs_out = new List<Fns311440NoteInfoOut_Stat>();
                if (stat_440_errors_out.Count > 0)
                    stat_440_errors_out = new List<Fns311440NoteInfoOut_ErrStat>();
                return;
            }
            if (TrGlobal.app_stater.is_to_stop())
                return;
            // Both limits come from note_440_out. The drop limit is stat_wait_period_min plus
            // min_period_forgot, so a value of 45 gives 75 minutes.
            int wait_min_after_all_reg_fault = note_440_out.stat_delay_min;
            int old_period_limit = note_440_out.stat_wait_period_min;
            int min_before_wait_limit_period = old_period_limit + min_period_forgot;
            int old_period_fault_not_sended_limit = 5;

            // сначала определяем пачки, дата создания которых больше интервала ожидания
            SortedSet<string> completed_sessions = new SortedSet<string>();
            for (int i = 0; i < stat_440_archs_out.Count; i++)
            {
                if (stat_440_archs_out[i].t_create < dt_begin - TimeSpan.FromMinutes(min_before_wait_limit_period))
                {
                    // удаляем пачку
                    stat_440_archs_out.RemoveAt(i--);
                    continue;
                }
                if (stat_440_archs_out[i].t_create < dt_begin - TimeSpan.FromMinutes(old_period_limit))
                {
                    completed_sessions.Add(stat_440_archs_out[i].sess_id);
                }
            }
            for (int i = 0; i < stat_440_errors_out.Count; i++)
            {
                if (stat_440_errors_out[i].t_create < dt_begin - TimeSpan.FromMinutes(min_before_wait_limit_period))
                {
                    // удаляем пачку
                    stat_440_errors_out.RemoveAt(i--);
                    continue;
                }
            }
            // далее проверяем, что все регистрационные файлы в пачке получили свои квитанции
            SortedList<string, DateTime> sess_ids_kvits = new SortedList<string, DateTime>();
            string curr_sess = "";
            bool no_reg_fault_in_session = true;
            // Same run walk as in process_311_out_v2: it builds sess_ids_kvits and completes
            // sessions whose runs have a receipt time on every archive.
            for (int i = 0; i < stat_440_archs_out.Count; i++)
            {
                string curr_id = stat_440_archs_out[i].sess_id;
                if (curr_sess != stat_440_archs_out[i].sess_id)
                {
                    if (no_reg_fault_in_session && i > 0)
                        completed_sessions.Add(curr_sess);
                    no_reg_fault_in_session = true;
                    curr_sess = stat_440_archs_out[i].sess_id;
                }
                // анализ времени квитанции
                if (stat_440_archs_out[i].initial_kvit_update_time != DateTime.MinValue)
                {
                    if (sess_ids_kvits.ContainsKey(curr_id))
                    {
                        DateTime old_init_kv_upd_time = sess_ids_kvits[curr_id];
                        if (stat_440_archs_out[i].initial_kvit_update_time < old_init_kv_upd_time)
                            sess_ids_kvits[curr_id] = stat_440_archs_out[i].initial_kvit_update_time;
                    }
                    else
                    {
                        sess_ids_kvits[curr_id] = stat_440_archs_out[i].initial_kvit_update_time;
                    }
                }
                else
                {
                    no_reg_fault_in_session = false;
                }
            }
            if (curr_sess != "")
            {
                if (no_reg_fault_in_session)
                    completed_sessions.Add(curr_sess);
            }
            SortedSet<string> for_del_sessions = new SortedSet<string>();
            List<Fns311440NoteInfoOut_Stat> for_kit_comp_or_fault_arch_list = new List<Fns311440NoteInfoOut_Stat>();
            List<Fns311440NoteInfoOut_ErrStat> for_arch_faults_list = new List<Fns311440NoteInfoOut_ErrStat>();
            // Release rules match process_311_out_v2: completed sessions go whole, and other
            // archives go one by one through the first-receipt window.
            for (int curr_pair = 0; curr_pair < stat_440_archs_out.Count; curr_pair++)
            {
                string curr_id = stat_440_archs_out[curr_pair].sess_id;
                if (completed_sessions.Contains(curr_id))
                {
                    for_kit_comp_or_fault_arch_list.Add(stat_440_archs_out[curr_pair]);
                    stat_440_archs_out.RemoveAt(curr_pair--);
                    continue;
                }
                if (sess_ids_kvits.ContainsKey(curr_id))
                {
                    if (stat_440_archs_out[curr_pair].initial_kvit_update_time != DateTime.MinValue)
                    {
                        DateTime main_ids_kvits = sess_ids_kvits[curr_id];
                        if (main_ids_kvits < dt_begin - TimeSpan.FromMinutes(wait_min_after_all_reg_fault))
                        {
                            if (stat_440_archs_out[curr_pair].initial_kvit_update_time <= main_ids_kvits.AddMinutes(wait_min_after_all_reg_fault))
                            {
                                for_kit_comp_or_fault_arch_list.Add(stat_440_archs_out[curr_pair]);
                                for_del_sessions.Add(curr_id);
                                stat_440_archs_out.RemoveAt(curr_pair--);
                                continue;
                            }
                        }
                    }
                }
            }
            for (int curr_pair = 0; curr_pair < stat_440_errors_out.Count; curr_pair++)
            {
                string curr_id = stat_440_errors_out[curr_pair].sess_id;
                if (completed_sessions.Contains(curr_id) || for_del_sessions.Contains(curr_id) || stat_440_errors_out[curr_pair].t_create < dt_begin - TimeSpan.FromMinutes(old_period_fault_not_sended_limit))
                {
                    for_arch_faults_list.Add(stat_440_errors_out[curr_pair]);
                    stat_440_errors_out.RemoveAt(curr_pair--);
                    continue;
                }
            }
            // Unlike the 311 pass, every archive still queued is copied into this list.
            List<Fns311440NoteInfoOut_Stat> for_not_arch_kvits_list = new List<Fns311440NoteInfoOut_Stat>();
            for (int i = 0; i < stat_440_archs_out.Count; i++)
            {
                for_not_arch_kvits_list.Add(new Fns311440NoteInfoOut_Stat(stat_440_archs_out[i]));
            }

            if (note_440_out != null)
                note_440_out.try_send_out_stat_notifyes(for_kit_comp_or_fault_arch_list, for_arch_faults_list, smptc, for_not_arch_kvits_list);
        }
        /// <summary>
        /// Drives the periodic passes and is meant to be called repeatedly; with is_active false
        /// the passes are skipped. While inactive, the queues are cleared once more than 10 minutes
        /// have passed since the stored stamp, and the stamp is then renewed. While active, the
        /// first call only sets the stamp, and later calls run the four passes once more than a
        /// minute has passed since the last run.
        /// </summary>
        public void try_work(bool is_active = true, RCSmtpNoterConfig smptc = null)
        {
            lock (locker)
            {
                if (!is_active)
                {
                    // dt_last_call_active is shared by both modes. Time spent inactive counts
                    // toward the one-minute gap after the switch to active, and the stamp of an
                    // active run counts toward the 10-minute clear.
                    if (dt_last_call_active != DateTime.MinValue)
                    {
                        TimeSpan ts3 = DateTime.Now - dt_last_call_active;
                        if (ts3.TotalMinutes > 10)
                        {
                            clear_stat_data();
                            dt_last_call_active = DateTime.Now;
                        }
                    }
                    else
                        dt_last_call_active = DateTime.Now;
                    return;
                }
                bool to_notify = false;
                if (dt_last_call_active != DateTime.MinValue)
                {
                    // The test is strictly greater than one minute. With a call every 20 seconds,
                    // the call 60 seconds after the stamp does not qualify, and the passes run at
                    // 80 seconds.
                    if ((DateTime.Now - dt_last_call_active).TotalMinutes > 1)
                    {
                        to_notify = true;
                        dt_last_call_active = DateTime.Now;
                    }
                }
                else
                {
                    dt_last_call_active = DateTime.Now;
                }
                if (to_notify)
                {
                    // The passes run under the same lock that producers take, outgoing before
                    // incoming. Each pass works only on its own pipeline's lists and notifier.
                    process_440_out_v2(smptc);
                    process_311_out_v2(smptc);
                    process_311_in(smptc);
                    process_440_in(smptc);
                }
            }
        }
        /// <summary>
        /// One monitor for all ten lists and the four notifier slots; the public methods take it
        /// before touching them.
        /// </summary>
        protected RLocker locker = new RLocker("Fns311440ArgLocker");
        /// <summary>
        /// Incoming 311 queues for archives, receipts and warnings. The incoming passes group these
        /// records by sess_id and age them by t_create.
        /// </summary>
        protected List<Fns311440NoteInfoIn_Stat> stat_311_archs_in = new List<Fns311440NoteInfoIn_Stat>();
        protected List<Fns311440NoteInfoIn_KvitStat> stat_311_kvits_in = new List<Fns311440NoteInfoIn_KvitStat>();
        protected List<Fns311440NoteInfoIn_WarnMsg> stat_311_warns_in = new List<Fns311440NoteInfoIn_WarnMsg>();
        /// <summary>
        /// Incoming 440 queues for the same three kinds of record.
        /// </summary>
        protected List<Fns311440NoteInfoIn_Stat> stat_440_archs_in = new List<Fns311440NoteInfoIn_Stat>();
        protected List<Fns311440NoteInfoIn_KvitStat> stat_440_kvits_in = new List<Fns311440NoteInfoIn_KvitStat>();
        protected List<Fns311440NoteInfoIn_WarnMsg> stat_440_warns_in = new List<Fns311440NoteInfoIn_WarnMsg>();
        /// <summary>
        /// Outgoing 440 queues. Archives are also updated in place by receipts and faults through
        /// check_in_kvit and the check_smev_* methods.
        /// </summary>
        protected List<Fns311440NoteInfoOut_Stat> stat_440_archs_out = new List<Fns311440NoteInfoOut_Stat>();
        protected List<Fns311440NoteInfoOut_ErrStat> stat_440_errors_out = new List<Fns311440NoteInfoOut_ErrStat>();
        /// <summary>
        /// Outgoing 311 queues, updated in place in the same way.
        /// </summary>
        protected List<Fns311440NoteInfoOut_Stat> stat_311_archs_out = new List<Fns311440NoteInfoOut_Stat>();
        protected List<Fns311440NoteInfoOut_ErrStat> stat_311_errors_out = new List<Fns311440NoteInfoOut_ErrStat>();
        /// <summary>
        /// Notifier slots set by update_notifies. Null disables the pipeline, and its next pass
        /// discards its queue.
        /// </summary>
        protected RCNotifyFns311 note_311_out = null;
        protected RCNotifyFns311 note_311_in = null;
        protected RCNotifyFns440 note_440_out = null;
        protected RCNotifyFns440 note_440_in = null;
        /// <summary>
        /// Time of the last processing run or inactive clear in try_work; it stays
        /// DateTime.MinValue until try_work is first called.
        /// </summary>
        private DateTime dt_last_call_active = DateTime.MinValue;
    }
}
