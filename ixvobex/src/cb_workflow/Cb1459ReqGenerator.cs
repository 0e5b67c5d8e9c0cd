/*
 * Builds saved user requests that drive two scheduled steps for 1459 archives: extracting incoming
 * archives and generating outgoing ones. A caller first passes notification subscribers to
 * set_not_list, which sorts them by sub-type into recipients for extraction errors and for upload
 * errors. check_es_to_extract_inc_arch collects inbox archive ids from a 31-day window, validates
 * them through Doc1459DbFactory and saves an RCUserReq1459ToAbs request.
 * check_es_to_upload_out_arch collects archives processed on one date, optionally gated by trigger
 * files, validates them and saves an RCUserReq1459UploadArch request. Static timestamps throttle
 * the upload check across all instances, and rows in s_we_events mark a date as checked so
 * extraction runs once per date unless continuous mode is set.
 */
using Npgsql;
using ixvobex;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace cb_workflow
{
    class Cb1459ReqGenerator
    {        
        /// <summary>
        /// Connection used for every query here and handed to the config reader and the document
        /// factory.
        /// </summary>
        protected PsDb db_conn;
        /// <summary>
        /// Subscribers of sub-type NOTIFY_FTS_1459_IN_DT_INFO; they receive errors from the
        /// incoming-archive extraction check.
        /// </summary>
        protected List<RCNotifyFts1459> notifyes_inc_msg = new List<RCNotifyFts1459>();
        /// <summary>
        /// Subscribers of sub-type NOTIFY_FTS_1459_IN_ERR; they receive errors from the
        /// outgoing-archive upload check.
        /// </summary>
        protected List<RCNotifyFts1459> notifyes_in_errors = new List<RCNotifyFts1459>();

        protected static System.DateTime last_msg_error_added = System.DateTime.MinValue;

        public static System.DateTime last_called_time_scan_extract = System.DateTime.MinValue;
        /// <summary>
        /// Static, so shared by every instance. MinValue means no wait. It is set to Now on entry,
        /// reset to MinValue once a request is saved, and pushed one hour ahead after a failure.
        /// </summary>
        protected static System.DateTime last_called_time_upload = System.DateTime.MinValue;

        public Cb1459ReqGenerator(PsDb _db_c)
        {
            db_conn = _db_c;            
        }
        /// <summary>
        /// Appends without clearing, so calling it twice with the same list adds each subscriber
        /// twice and each would be notified twice. Items that are not RCNotifyFts1459 give null
        /// from the as-cast and are skipped, and other sub-types land in neither list.
        /// </summary>
        public void set_not_list(List<RCNotify> not_list)
        {
            for (int i = 0; i < not_list.Count; i++)
            {
                RCNotifyFts1459 notRCFts1459 = not_list[i] as RCNotifyFts1459;
                if(notRCFts1459 != null)
                {
                    if (notRCFts1459.not_sub_type == RCNotify1459Type.NOTIFY_FTS_1459_IN_DT_INFO)
                    {
                        notifyes_inc_msg.Add(notRCFts1459);
                    }
                    if (notRCFts1459.not_sub_type == RCNotify1459Type.NOTIFY_FTS_1459_IN_ERR)
                    {
                        notifyes_in_errors.Add(notRCFts1459);
                    }
                }
            }
        }

        /// <summary>
        /// The SMTP noter config is read from the local database on every call. When noter_on is
        /// false, nothing is sent and the message is dropped.
        /// </summary>
        protected void add_error_for_inc_auto_gen_extract(System.DateTime dt_create, string err_msg)
        {
            RCSmtpNoterConfig ec =  new RCLocalDbConfig(this.db_conn).get_current_smtp_noter_config();
            if (ec.noter_on)
            {
                for (int i = 0; i < notifyes_inc_msg.Count; i++)
                {
                    notifyes_inc_msg[i].try_send_notify_autogen_extract(ec, err_msg, dt_create, true);
                }
            }
        }
        /// <summary>
        /// Same pattern as the extraction variant, but it targets the IN_ERR subscribers through
        /// try_send_notify_upload.
        /// </summary>
        protected void add_error_for_upload(System.DateTime dt_create, string err_msg)
        {
            RCSmtpNoterConfig ec = new RCLocalDbConfig(this.db_conn).get_current_smtp_noter_config();
            if (ec.noter_on)
            {
                for (int i = 0; i < notifyes_in_errors.Count; i++)
                {
                    notifyes_in_errors[i].try_send_notify_upload(ec, err_msg, dt_create, true);
                }
            }
        }
        /// <summary>
        /// Returns true only when s_we_events holds a row of the mode's event type whose
        /// last_check_dt falls on the given date. DT is tested first, so with both flags set only
        /// type 11000 is checked. With neither flag set, it returns false.
        /// </summary>
        protected bool is_we_check_exists(System.DateTime last_work_day, bool is_dt_mode, bool is_sf_mode)
        {
            if (is_dt_mode)
            {
                if (db_conn.do_scalar_query("SELECT COUNT(*) FROM s_we_events WHERE en_we_type_id =" + 11000.ToString() + " AND DATE(last_check_dt) =" + sql_utils.DateTime_ToSqlDateStr(last_work_day), true) > 0)
                {
                    return true;
                }
                return false;
            }
            if (is_sf_mode)
            {
                if (db_conn.do_scalar_query("SELECT COUNT(*) FROM s_we_events WHERE en_we_type_id =" + 11001.ToString() + " AND DATE(last_check_dt) =" + sql_utils.DateTime_ToSqlDateStr(last_work_day), true) > 0)
                {
                    return true;
                }
                return false;
            }
            return false;
        }
        /// <summary>
        /// Replaces the row for each selected event type with one row dated last_work_dat, so at
        /// most one row per type remains for is_we_check_exists to compare. Unlike that check, both
        /// types are rewritten when both flags are set. The delete and insert sit between
        /// begin_transaction and commit_transaction.
        /// </summary>
        protected void update_we_check(System.DateTime last_work_dat, bool is_dt, bool is_sf)
        {
            var tr = db_conn.begin_transaction(false);             
            
            if (is_dt)
            {
                db_conn.do_command_query("DELETE FROM s_we_events WHERE en_we_type_id=" + 11000.ToString(), true);
                db_conn.do_command_query("INSERT INTO s_we_events(en_we_type_id, last_check_dt) VALUES(" + 11000.ToString() + "," + sql_utils.DateTime_ToSqlDateStr(last_work_dat) + ")", true);
            }
            if (is_sf)
            {
                db_conn.do_command_query("DELETE FROM s_we_events WHERE en_we_type_id=" + 11001.ToString(), true);
                db_conn.do_command_query("INSERT INTO s_we_events(en_we_type_id, last_check_dt) VALUES(" + 11001.ToString() + "," + sql_utils.DateTime_ToSqlDateStr(last_work_dat) + ")", true);
            }
            
            db_conn.commit_transaction(tr);
        }
        /// <summary>
        /// Returns the distinct tr_fts_id values of archives of the given type whose state is
        /// DOC_PROC_STATE_ABS_OUT and whose proc_date falls on proc_dt. The closing parenthesis of
        /// the doc_type group is added only inside the two type branches below.
        /// </summary>
        protected List<long> get_fts_ids_DC_by_proc_dt(System.DateTime proc_dt, EDoc1459InternalType doc_int_type)
        {
            List<long> res_arr = new List<long>();
            NpgsqlDataReader dr = null;
            string req = "SELECT tr_fts_id FROM s_1459_files WHERE ";
            req += "( doc_type= "+ ((int)doc_int_type).ToString();
            if (doc_int_type == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC)
            {
                req += " AND _g1 IS NOT NULL AND _n1 IS NOT NULL )";
            }
            if (doc_int_type == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF)
            {
                req += " AND _sf_g1 IS NOT NULL AND _sf_n1 IS NOT NULL )";
            }
            req += " AND  doc_state = " + ((uint)CE1459DocState.DOC_PROC_STATE_ABS_OUT).ToString();
            req += " AND date(proc_date) = " + sql_utils.DateTime_ToSqlDateStr(proc_dt);

            if (doc_int_type == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC)
            {
                req += " ORDER BY date(dt_create) DESC, _g1 DESC, _n1 DESC, tr_fts_id DESC, file_id DESC ";
            }
            if (doc_int_type == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF)
            {
                req += " ORDER BY date(dt_create) DESC, _sf_g1 DESC, _sf_n1 DESC, tr_fts_id DESC, file_id DESC ";
            }
          
            db_conn.do_exec_query(req, out dr);
            // Rows arrive sorted, so prev_fts_id skips runs of the same id cheaply, and Contains
            // catches repeats that are not adjacent. Example: ids 7, 7, 5, 7 give [7, 5]. The list
            // keeps first-appearance order, newest creation date first.
            long prev_fts_id = 0;
            while (dr.Read())
            {
                if (dr["tr_fts_id"] != System.DBNull.Value)
                {
                    // The column value is unboxed as int and then widened to long.
                    long fts_id_val = (int)dr["tr_fts_id"];
                    
                        if (prev_fts_id != fts_id_val)
                        {
                            prev_fts_id = fts_id_val;
                            if (!res_arr.Contains(fts_id_val))
                            {
                                res_arr.Add(fts_id_val);
                            }
                        }                       
                                       
                }
            }
            dr.Close();
            return res_arr;
        }
        /// <summary>
        /// Same query and de-duplication as the proc-date variant, but it selects archives still in
        /// DOC_PROC_STATE_INBOX. They must have been created within the 30 days before dt_load,
        /// both ends inclusive. For a load date D, that covers D minus 30 through D, which is 31
        /// calendar days.
        /// </summary>
        protected List<long> get_fts_ids_DC_by_dt_load(System.DateTime dt_load, EDoc1459InternalType doc_int_type)
        {
            System.DateTime month_ago = dt_load.AddDays(-30);
            List<long> res_arr = new List<long>();            
            NpgsqlDataReader dr = null;
            string req = "SELECT tr_fts_id FROM s_1459_files WHERE ";
            req += "( doc_type= " + ((int)doc_int_type).ToString();
            if (doc_int_type == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC)
            {
                req += " AND _g1 IS NOT NULL AND _n1 IS NOT NULL )";
            }
            if (doc_int_type == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF)
            {
                req += " AND _sf_g1 IS NOT NULL AND _sf_n1 IS NOT NULL )";
            }

            req += " AND  doc_state = " + ((uint)CE1459DocState.DOC_PROC_STATE_INBOX).ToString();
            req += " AND date(dt_create) >= " + sql_utils.DateTime_ToSqlDateStr(month_ago);
            req += " AND date(dt_create) <= " + sql_utils.DateTime_ToSqlDateStr(dt_load);
            if (doc_int_type == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC)
            {
                req += " ORDER BY date(dt_create) DESC, _g1 DESC, _n1 DESC, tr_fts_id DESC, file_id DESC ";
            }
            if (doc_int_type == EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF)
            {
                req += " ORDER BY date(dt_create) DESC, _sf_g1 DESC, _sf_n1 DESC, tr_fts_id DESC, file_id DESC ";
            }
            db_conn.do_exec_query(req, out dr);
            long prev_fts_id = 0;
            while (dr.Read())
            {
                if (dr["tr_fts_id"] != System.DBNull.Value)
                {
                    long fts_id_val = (int)dr["tr_fts_id"];

                    if (prev_fts_id != fts_id_val)
                    {
                        prev_fts_id = fts_id_val;
                        if (!res_arr.Contains(fts_id_val))
                        {
                            res_arr.Add(fts_id_val);
                        }
                    }

                }
            }
            dr.Close();
            return res_arr;
        }       
        /// <summary>
        /// Returns true when a request was saved or there was nothing to do, and false when the
        /// call was skipped, throttled or rejected. Rejections also fill info_msg with the
        /// exception text and notify the upload subscribers.
        /// </summary>
        public bool check_es_to_upload_out_arch(System.DateTime cr_dt, out string short_msg, out string info_msg, string trigger_file_mask_dt, string trigger_file_mask_sf)
        {
            bool canClearProcMarker = false;
            short_msg = "Обработка квитанций банка для формирования архивов за " + cr_dt.ToShortDateString();
            info_msg = "";

            // No work is done from 00:00 to 00:19 or from 23:00 onward. For example, a call at
            // 00:19 returns false and one at 00:20 proceeds.
            if (System.DateTime.Now.Hour == 0)
            {
                if(System.DateTime.Now.Minute < 20)
                {
                    return false;
                }
            }
            if (System.DateTime.Now.Hour > 22)
            {
                return false;
            }
            // A call within 5 minutes of the previous one returns false. The timestamp is stamped
            // before any work, so even a call that finds nothing blocks the next 5 minutes.
            if(last_called_time_upload != System.DateTime.MinValue)
            {
                if(System.DateTime.Now < last_called_time_upload.AddMinutes(5))
                {
                    return false;
                }
            }
            last_called_time_upload = System.DateTime.Now;
            // Starts empty so the finally block can test its length even when no trigger search
            // ran.
            string[] trigger_file_list = {};
            try
            {
                
                // When clearance is refused, the method falls through to return true with an empty
                // info_msg, and the throttle timestamp stays set.
                if (RCWorkContext.check_activity_clearance())
                {
                  
                    bool is_any_trigger = false;
                    bool is_dt_mode = true;
                    bool is_sf_mode = true;
                    // Without masks, both modes run and there is no trigger. With a mask, the DT
                    // mask is searched first; any match selects DT only, otherwise the SF mask is
                    // searched and SF only is selected. If neither matches, the method returns
                    // without work.
                    if (trigger_file_mask_dt.Trim() != "" || trigger_file_mask_sf.Trim() != "")
                    {
                        is_dt_mode = true;
                        is_sf_mode = false;
                        string dir_part = "";
                        string file_name = "";
                        file_utils.split_long_mask_for_short(trigger_file_mask_dt, out dir_part, out file_name);
                        trigger_file_list = System.IO.Directory.GetFiles(dir_part, file_name, SearchOption.TopDirectoryOnly);
                        if (trigger_file_list.Length == 0)
                        {
                            is_dt_mode = false;
                            is_sf_mode = true;
                            file_utils.split_long_mask_for_short(trigger_file_mask_sf, out dir_part, out file_name);                            
                            trigger_file_list = System.IO.Directory.GetFiles(dir_part, file_name, SearchOption.TopDirectoryOnly);
                        }
                        if (trigger_file_list.Length == 0)
                        {
                            // нет триггер файлов - выходим
                            return false;
                        }

                        is_any_trigger = true;
                    }

                 
                    List<long> dt_fts_proc_msgs = new List<long>();
                    List<long> sf_fts_proc_msgs = new List<long>();
                    if(is_dt_mode)
                    {
                        dt_fts_proc_msgs = this.get_fts_ids_DC_by_proc_dt(cr_dt, EDoc1459InternalType.DOC_TYPE_1459_IN_DOC);                        
                    }
                    if (is_sf_mode)
                    {
                        sf_fts_proc_msgs = this.get_fts_ids_DC_by_proc_dt(cr_dt, EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF);
                    }
                    // Nothing processed counts as success in untriggered runs. A trigger, though,
                    // demands archives, so the method throws and the catch reports the error to
                    // subscribers.
                    if (dt_fts_proc_msgs.Count + sf_fts_proc_msgs.Count == 0)
                    {
                        if (!is_any_trigger)
                        {
                            return true;
                        }
                        else
                        {
                            if (is_dt_mode)
                            {
                                throw new System.Exception("На текущую дату нет обработанных входящих архивов (тип DT)!");
                            }
                            if (is_sf_mode)
                            {
                                throw new System.Exception("На текущую дату нет обработанных входящих архивов (тип SF)!");
                            }
                        }
                    }
                    Doc1459DbFactory fact = new Doc1459DbFactory(db_conn, EDocIOType.DOC_OUT);
                    string err_msg = "";
                    if (is_dt_mode)
                    {
                        // The two boolean arguments select the DT or SF check in the factory.
                        // Untriggered runs return false quietly and try again after the 5-minute
                        // throttle, while triggered runs throw err_msg so it is reported.
                        if (!fact.check_fts_arch_for_gen_kesdt(dt_fts_proc_msgs, out err_msg, true, false))
                        {
                            if (!is_any_trigger)
                            {
                                return false;
                            }
                            else
                            {
                                throw new System.Exception(err_msg);
                            }
                        }
                       
                    }
                    if (is_sf_mode)
                    {
                        if (!fact.check_fts_arch_for_gen_kesdt(sf_fts_proc_msgs, out err_msg, false, true))
                        {
                            if (!is_any_trigger)
                            {
                                return false;
                            }
                            else
                            {
                                throw new System.Exception(err_msg);
                            }
                        }
                        
                    }
                    // A request is flagged only for a type that has archives. When both types have
                    // archives, which is possible only in untriggered runs, DT wins and the SF
                    // archives wait for a later call.
                    bool tr_mode_dt = (dt_fts_proc_msgs.Count > 0);
                    bool tr_mode_sf = (sf_fts_proc_msgs.Count > 0);
                    if(tr_mode_dt && tr_mode_sf)
                    {
                        tr_mode_sf = false;
                    }
                    RCUserReq upl_req = new RCUserReq("", new RCUserReq1459UploadArch(cr_dt, tr_mode_dt, tr_mode_sf));
                    upl_req.save_db(db_conn);
                    // Clearing the throttle after a saved request lets the next call proceed at
                    // once instead of waiting 5 minutes.
                    last_called_time_upload = System.DateTime.MinValue;
                    if (tr_mode_dt)
                    {
                        short_msg = short_msg + ", сформирован запрос на формирование архивов KESDT";
                    }
                    if (tr_mode_sf)
                    {
                        short_msg = short_msg + ", сформирован запрос на формирование архивов KESSF";
                    }
                    info_msg = short_msg;
                    
                }
            }
            catch (System.Exception ex)
            {
                canClearProcMarker = false;
               
                
                short_msg = short_msg + " - формирование исходящих архивов отклонено.";
                info_msg = short_msg + "\r\n" + ex.Message;
                add_error_for_upload(cr_dt, ex.Message);
                // Sets the throttle one hour into the future. Combined with the 5-minute check,
                // the next attempt is blocked for about 65 minutes.
                last_called_time_upload = System.DateTime.Now.AddHours(1);
                return false;
            }
            finally
            {
                // This runs whenever trigger files were found, whether the request was saved,
                // rejected or the method returned early. Only the first matched file is deleted,
                // so other matches stay for later calls.
                if(trigger_file_list.Length > 0 && !canClearProcMarker)
                {
                    file_utils.safe_del_file(trigger_file_list[0], 3);
                }
            }
            return true;
        }
        /// <summary>
        /// Without gen_continius_flag, a date already marked in s_we_events returns false at once.
        /// The marker is written only when no archives are found or when validation fails, not
        /// after a request is saved. The mode label uses DT when both flags are set.
        /// </summary>
        public bool check_es_to_extract_inc_arch(System.DateTime cr_dt, out string short_msg, out string info_msg, bool dt_mode, bool sf_mode, bool gen_continius_flag)
        {
            string ck = "";
            if (dt_mode)
            {
                ck = "(DT)";
            }
            else if (sf_mode)
            {
                ck = "(SF)";
            }
            short_msg = "Обработка входящих архивов ФТС " + ck + ", принятых " + cr_dt.ToShortDateString() + " и ранее.";

            info_msg = "";
            if (!gen_continius_flag)
            {
                if (is_we_check_exists(cr_dt, dt_mode, sf_mode))
                {
                    return false;
                }
            }
            try
            {
                if (RCWorkContext.check_activity_clearance())
                {
                    
                    // Both lists start empty, so a mode that is switched off adds nothing to the
                    // count or to the merged request.
                    List<long> dt_fts_proc_msgs = new List<long>();
                    List<long> sf_fts_proc_msgs = new List<long>();
                    if (dt_mode)
                    {
                        dt_fts_proc_msgs = this.get_fts_ids_DC_by_dt_load(cr_dt, EDoc1459InternalType.DOC_TYPE_1459_IN_DOC);
                    }
                    if (sf_mode)
                    {
                        sf_fts_proc_msgs = this.get_fts_ids_DC_by_dt_load(cr_dt, EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF);
                    }

                    // When no archives are found, the date is marked as checked so later calls for
                    // it stop early. In continuous mode no marker is written and info_msg is
                    // cleared, so the caller gets an empty message.
                    if (dt_fts_proc_msgs.Count + sf_fts_proc_msgs.Count == 0)
                    {
                        info_msg = "За период до " + cr_dt.ToShortDateString() + "- не найдено входящих архивов от ФТС ";
                        if (dt_mode)
                        {
                            info_msg += "(DT)";
                        }
                        else if (sf_mode)
                        {
                            info_msg += "(SF)";
                        }

                        if (gen_continius_flag)
                        {
                            info_msg = "";
                        }
                        else
                        {
                            update_we_check(cr_dt, dt_mode, sf_mode);
                        }

                        return true;
                    }
                    Doc1459DbFactory fact = new Doc1459DbFactory(db_conn, EDocIOType.DOC_OUT);
                    string err_msg = "";
                    // Any archive that fails the factory's extraction check aborts the whole
                    // request. The factory's message then reaches the catch block.
                    if (dt_mode)
                    {
                        if (!fact.check_fts_arch_for_extract(dt_fts_proc_msgs, out err_msg))
                        {
                            throw new System.Exception(err_msg);
                        }

                    }
                    if (sf_mode)
                    {
                        if (!fact.check_fts_arch_for_extract(sf_fts_proc_msgs, out err_msg))
                        {
                            throw new System.Exception(err_msg);
                        }

                    }
                    // The SF ids are merged into the DT list so that a single request carries both
                    // types.
                    dt_fts_proc_msgs.AddRange(sf_fts_proc_msgs);

                    info_msg = "Сформирован запрос выгрузки входящих архивов";
                    if(dt_mode)
                    {
                        info_msg += " (DT)...";
                    }
                    else if(sf_mode)
                    {
                        info_msg += " (SF)...";
                    }
                    // The request receives MinValue as its first date, cr_dt as the second, the
                    // two mode flags and the continuous flag. The saved request is then processed
                    // elsewhere.
                    RCUserReq ext_req = new RCUserReq("", new RCUserReq1459ToAbs(dt_fts_proc_msgs, System.DateTime.MinValue, cr_dt, dt_mode, sf_mode, gen_continius_flag));
                    ext_req.save_db(db_conn);
                }
            }
            catch (System.Exception ex)
            {                
                short_msg = short_msg + " Распаковка входящих архивов отклонена.";
                info_msg = short_msg + "\r\nОбнаружены ЭС, которые требуют контроля пользователя: " + ex.Message;
                // Marking the date after a failure stops the non-continuous run from retrying that
                // date. A later retry then needs continuous mode or a different date.
                if (!gen_continius_flag)
                {
                    update_we_check(cr_dt, dt_mode, sf_mode);
                }
                this.add_error_for_inc_auto_gen_extract(cr_dt, ex.Message);
                return false;
            }                     
            return true;            
        }
    }
}
