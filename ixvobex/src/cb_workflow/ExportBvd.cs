/*
 * Turns SMEV reply files already found on disk into database state, log events and e-mail for the
 * 311 and 440 outgoing flows, and holds small value types used in file export.
 * Cb311FnsSmevKvitContext and Cb440SmevKvitContext each read recent outgoing SMEV rows of
 * s_fns_files and match them to scanned receipts and reject responses by smev_client_id. When a
 * row has changed, they write the new smev_send_res or a set smev_send_fault, log an REvent, mail
 * each selected notifier and pass the changed items to TrGlobal.Fns311440StatNotesAgregator. The
 * expected order on a context is constructor, set_notify_list, the check call, then
 * flush_note_stat_data, which advances the flow's state sequence only if something changed.
 * InFileNoteInfo renders a text note about one file, RCFnsTempFile carries a file's names, SMEV
 * ids and error state, and Cb440OutBVSdoc groups one BVS file with its BVD files and orders groups
 * by an upper-case name key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Npgsql;
using ixvobex;
using System.Collections;

namespace cb_workflow //127_ixvobexService
{
    /// <summary>
    /// Holds the facts about one handled file that get_note_report turns into text; every field
    /// starts as an empty string, and an empty field is treated as absent.
    /// </summary>
    public class InFileNoteInfo
    {
        public string short_f_name = "";
        public string dest_f_path = "";
        public string st_doc_type = "";
        public string error_message = "";
        public string source_doc_short_f_name = "";

        /// <summary>
        /// Builds a CRLF-separated report: a header line of document type and short file name, then
        /// one line each for the error, the destination folder and the linked source file, skipping
        /// any that are empty. For example, an empty st_doc_type with short_f_name "a.xml" and all
        /// other fields empty yields the fallback label, a space, "a.xml" and CRLF, and nothing
        /// else.
        /// </summary>
        public string get_note_report()
        {
            string st_res = "";

            // With no document type, the header uses a generic label for an electronic message
            // file instead.
            if( st_doc_type != "" )
            {
                st_res += st_doc_type;
            }
            else {
                st_res += "Файл эл.сообщения";
            }

            st_res += " ";
            st_res += short_f_name;
            st_res += "\r\n";

            if (error_message != "")
            {
                st_res += error_message;
                st_res += "\r\n";
            }

            if (dest_f_path != "")
            {
                st_res += "Файл выгружен в папку ";
                st_res += dest_f_path;
                st_res += "\r\n";
            }
            
            // Names the source document this file is linked to, when one is set.
            if (source_doc_short_f_name != "")
            {
                st_res += "Имя исходного файла, с которым связан данный файл: ";
                st_res += source_doc_short_f_name; 
                st_res += "\r\n";
            }

            return st_res;
        }
    }


    /// <summary>
    /// Carries one file through processing: its attachment, transport and output names, the source
    /// folder, SMEV query ids and time, and an ok flag with an error text set by set_err_msg.
    /// </summary>
    public class RCFnsTempFile
    {
        public int   _arch_stat_rt_idx = -1;
        public int   _input_id = -1;

        public bool need_db_backup = false;

        public string att_file_full  = "";
        public string att_file_short = "";
        public string source_file_dir = "";

        public string trasn_file_short = "";
        public string out_file_short   = "";
        public string real_file_path   = "";

        /// <summary>
        /// Not copied by the copy constructor, so a copy starts with this reference unset.
        /// </summary>
        public FnsDocRequistes _rt_db_reqs;

        /// <summary>
        /// Starts true; within this class only set_err_msg sets it to false.
        /// </summary>
        public bool is_ok = true;
        public string err_msg = "";
        
        public string cba_xml_zapros_id = "";
        public string cba_xml_client_id = "";

        /// <summary>
        /// DateTime.MinValue is the default while no SMEV query time has been stored.
        /// </summary>
        public DateTime smev_query_time = DateTime.MinValue;
        public string smev_message_id = "";

        public RCFnsTempFile()
        {

        }

        /// <summary>
        /// Copies names, SMEV ids and time, error state and _input_id from other;
        /// _arch_stat_rt_idx, real_file_path and _rt_db_reqs keep their defaults of -1, empty and
        /// null.
        /// </summary>
        public RCFnsTempFile(RCFnsTempFile other)
        {
            att_file_full  = other.att_file_full;
            att_file_short = other.att_file_short;
            
            trasn_file_short = other.trasn_file_short;
            out_file_short   = other.out_file_short;

            is_ok   = other.is_ok;
            err_msg = other.err_msg;
            need_db_backup = other.need_db_backup;
            _input_id = other._input_id;
            source_file_dir = other.source_file_dir;

            cba_xml_client_id = other.cba_xml_client_id;
            cba_xml_zapros_id = other.cba_xml_zapros_id;

            smev_query_time = other.smev_query_time;
            smev_message_id = other.smev_message_id;
        }

        /// <summary>
        /// Marks the file as failed in one step, storing the message and whether a database backup
        /// is wanted; a later call overwrites both values.
        /// </summary>
        public void set_err_msg( string _st, bool _need_db_backup )
        {
            is_ok = false;
            err_msg = _st;
            need_db_backup = _need_db_backup;
        }


    }

    /// <summary>
    /// Groups one BVS file with the BVD files added to it, so the set can be counted, written as a
    /// listing and sorted by the BVS name key.
    /// </summary>
    public class Cb440OutBVSdoc : IComparable
    {
        public string bvs_f_name_short = "";
        /// <summary>
        /// Sort key used by CompareTo: the BVS file name without its extension, upper-cased, so
        /// names that differ only in case compare equal.
        /// </summary>
        public string _bvs_f_name_short_UK = ""; 
        public string bvs_f_name_full  = "";

        public List<string> bvd_f_names_short = new List<string>();
        public List<string> bvd_f_names_long  = new List<string>();

        public int _f_counter = 0;
        
        
        /// <summary>
        /// When init_UK_only is true, the argument is stored as the sort key exactly as given, not
        /// upper-cased, and the full and short names stay empty. Otherwise the key is derived from
        /// the full path, e.g. "C:\out\bvs_01.xml" gives short name "bvs_01.xml" and key "BVS_01".
        /// </summary>
        public Cb440OutBVSdoc( string _bvs_full_name, bool init_UK_only = false )
        {
            if (init_UK_only)
            {
                _bvs_f_name_short_UK = _bvs_full_name;
            }
            else
            {
                bvs_f_name_full = _bvs_full_name;
                bvs_f_name_short = System.IO.Path.GetFileName(bvs_f_name_full);
                _bvs_f_name_short_UK = System.IO.Path.GetFileNameWithoutExtension(bvs_f_name_full).ToUpper();
            }
        }

        /// <summary>
        /// Keeps the two lists parallel: index i in bvd_f_names_short is the file name of index i
        /// in bvd_f_names_long.
        /// </summary>
        public void add_bvd_doc( string _full_bvd_doc_path )
        {
            bvd_f_names_short.Add( System.IO.Path.GetFileName(_full_bvd_doc_path) );
            bvd_f_names_long.Add( _full_bvd_doc_path );
        }

        /// <summary>
        /// Orders by _bvs_f_name_short_UK using string.CompareTo. A null argument returns 1, so it
        /// sorts before this object, and an argument of any type other than Cb440OutBVSdoc throws
        /// ArgumentException.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == null) return 1;

            Cb440OutBVSdoc b_obj = obj as Cb440OutBVSdoc;

            if (b_obj != null)
                return this._bvs_f_name_short_UK.CompareTo(b_obj._bvs_f_name_short_UK);
            else
                throw new ArgumentException("Object is not a string");
        }

        /// <summary>
        /// Counts the BVD files plus one for the BVS file itself, so a group with two BVD files
        /// reports 3.
        /// </summary>
        public int get_all_doc_count()
        {
            return this.bvd_f_names_short.Count() + 1;
        }

        /// <summary>
        /// Writes the BVS file name on the first line, then each BVD short name on its own line in
        /// the order they were added; the writer is neither flushed nor closed here.
        /// </summary>
        public void write_table( System.IO.StreamWriter sw )
        {
            sw.WriteLine( System.IO.Path.GetFileName(bvs_f_name_full) );

            for (int i = 0; i < this.bvd_f_names_short.Count; i++ )
            {
                sw.WriteLine( this.bvd_f_names_short[i] );
            }
        }
    }



    // Класс вычитки ответов на попытки отправки в СМЭВ
    //Набор отправленных имён архивов
    //Список смэв-ID запросов в СМЭВ
    //Список бинарных кодов состояния квитирования - меняем или нет тот чи иной квиток,
    internal class Cb311FnsSmevKvitContext
    {
        /// <summary>
        /// Connection used for every read, update and sequence call of this context; it is supplied
        /// by the caller.
        /// </summary>
        protected PsDb db_conn;
        /// <summary>
        /// Set when a check writes any change to s_fns_files and read by flush_note_stat_data. It
        /// is not cleared in this class, so once it is set every later flush advances the sequence.
        /// </summary>
        protected bool to_change_flag = false;

        /// <summary>
        /// Recipients for error mail. Until set_notify_list is called the list is empty, and events
        /// are still logged but no mail is sent.
        /// </summary>
        protected List<RCNotifyFns311> notifyes = new List<RCNotifyFns311>();

        public Cb311FnsSmevKvitContext(PsDb _db)
        {
            db_conn = _db;
        }

        /// <summary>
        /// Replaces the recipient list with the entries that are RCNotifyFns311 of sub type
        /// NOTIFY_FNS_311_OUT_ERR; other entries and null items are dropped.
        /// </summary>
        public void set_notify_list(List<RCNotify> not_list)
        {
            this.notifyes = new List<RCNotifyFns311>();
            for (int i = 0; i < not_list.Count; i++)
            {
                RCNotifyFns311 not03 = not_list[i] as RCNotifyFns311;
                if (not03 != null && not03.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_311_OUT_ERR)
                {
                    notifyes.Add(not03);
                }
            }
        }

        /// <summary>
        /// Reports a receipt code for one archive. It logs an REvent at info level for code "1" and
        /// error level otherwise, and for any code other than "1" it also sends the same text to
        /// every notifier with a "not accepted" subject.
        /// </summary>
        protected void signal_tran_res(string tran_name, string st_kod_obr, string err_msg, System.DateTime send_date)
        {
            string st_warning_name = "";
            ELogLevel msg_type = ELogLevel.UA_LOG_INFO;

            if (st_kod_obr.ToString() != "1")
            {
                msg_type = ELogLevel.UA_LOG_ERROR;
                st_warning_name = "ОТРИЦАТЕЛЬНЫЙ";
            }

            string email_msg = "";
            // send_date is MinValue when no dt_create row was found, so the message then omits the
            // send time.
            if (send_date != System.DateTime.MinValue)
            {
                email_msg = "По отправленному ранее банком (" + send_date.ToString("dd.MM.yyyy HH:mm") + ") через СМЭВ архиву - " + 
                    System.IO.Path.GetFileNameWithoutExtension(tran_name) + " пришёл " + st_warning_name + " ответ СМЭВ принимающей стороны, код обработки - " + st_kod_obr;
            }
            else
            {
                email_msg = "По отправленному ранее банком через СМЭВ архиву - " + System.IO.Path.GetFileNameWithoutExtension(tran_name) + " пришёл " + st_warning_name + " ответ СМЭВ принимающей стороны, код обработки - " + st_kod_obr;
            }
            // The error text, when present, is appended after the code; code "2" with text "bad
            // sign" makes the message end with the error-text label followed by "bad sign".
            if (err_msg != "")
            {
                email_msg += ", текст ошибки - " + err_msg;
            }
            
            // обязательно писать событием, это будет уйдёт на почту по событию
            REvent ev = new REvent(msg_type, ELogType.UA_LOGT_SYSTEM, email_msg, "");
            ev.log();

            // Отправидть СМЭВ-данные отправки файла на сторону ПС - ФНС, если там ошибка 
            //27.02.2024 - Шлём по любому типу ответв кроме положительного - у нас много разнообразных двоек и троек, но всё равно надо слать. 
            if( st_kod_obr.ToString() != "1" )
            {
              // SMTP settings are read from the local config on every negative reply, so a change
              // there applies to the next message.
              RCSmtpNoterConfig config_mail_smtp_noter = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();
              string subject = "Архив " + System.IO.Path.GetFileNameWithoutExtension(tran_name) + " - не принят ФНС";

              for (int i = 0; i < notifyes.Count; i++)
              {
                notifyes[i].try_send_notify_on_error_smev_adapter_resp(email_msg, subject, config_mail_smtp_noter);
              }
            }
        }

        /// <summary>
        /// Reports a reject response produced by the SMEV adapter. It always logs an error event
        /// with a short subject and a body that adds the path of the error file, then mails the
        /// body to every notifier. The st_kod_obr argument receives the response's error message
        /// text from the callers below.
        /// </summary>
        protected void signal_tran_res_fail_responce( string tran_name, string st_kod_obr, string send_date_st, string resp_full_f_path)
        {
            string aim_subj_name = "";
            string email_msg = "";
            aim_subj_name = "На попытку отправки " + send_date_st + " через СМЭВ архива - "+ 
                System.IO.Path.GetFileNameWithoutExtension(tran_name)+ " СМЭВ-адаптер сформировал отрицательный ответ - " + st_kod_obr;

            email_msg = "На попытку отправки " + send_date_st + " через СМЭВ архива - " + 
                System.IO.Path.GetFileNameWithoutExtension(tran_name) + " СМЭВ-адаптер сформировал отрицательный ответ - " + st_kod_obr + 
                ".\r\nФайл сведений об ошибке расположен по пути: " + resp_full_f_path;

            // обязательно писать событием, это будет уйдёт на почту по событию
            REvent ev = new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, aim_subj_name, email_msg);
            ev.log();

            // Отправидть СМЭВ-данные отправки файла на сторону ПС - ФНС, если там ошибка 
            RCSmtpNoterConfig config_mail_smtp_noter = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();
            string subject = "Архив " + System.IO.Path.GetFileNameWithoutExtension(tran_name) + " - ошибка отправки";

            for (int i = 0; i < notifyes.Count; i++)
            {
                notifyes[i].try_send_notify_on_error_smev_adapter_resp(email_msg, subject, config_mail_smtp_noter);
            }
        }

        /// <summary>
        /// Finds 311 archives whose SMEV state on disk differs from what is stored. It loads recent
        /// outgoing SMEV rows keyed by smev_client_id, then for each key applies a changed receipt
        /// code and a first reject response, each with an update, a log event and mail. Keys
        /// scanned on disk but absent from the loaded rows are ignored.
        /// </summary>
        public void check_new_kvits_on_svsch_response(SortedList<string, Cb311InSmevFileEnumerator.CbaKvit311Response> scanned_kvits, 
                                                      SortedList<string, Cb311InSmevFileEnumerator.CbaRejectResponse> scanned_responses,
                                                      int day_depth)
        {
            DateTime dtNow = System.DateTime.Now;

            List<Cb311InSmevFileEnumerator.CbaKvit311Response> actual_kvits = new List<Cb311InSmevFileEnumerator.CbaKvit311Response>();

            // Sets the window of rows checked: dt_create dates after the date day_depth days back,
            // up to today. With day_depth 3 on the 10th, rows from the 8th, 9th and 10th are
            // checked.
            DateTime start_time = System.DateTime.Now.AddDays(-day_depth);
            new REventTraceDisk("check_new_kvits_on_svsch_response", true);

            // Keyed by smev_client_id, the same key the scanned lists use, so matching is a lookup
            // by that id.
            SortedList<string, Cb311InSmevFileEnumerator.CbaKvit311Response> kvits_in_db_for_test = new SortedList<string, Cb311InSmevFileEnumerator.CbaKvit311Response>();

            NpgsqlDataReader rd = null;

            // Selects outgoing (io_type bit 0) SMEV rows of the 311 volume that have client id,
            // query id, transport file id and name all present, ordered by _tr_file_id so that
            // duplicate rows of one file are adjacent.
            string st_sql_query =
              "SELECT tr_short_name, _tr_file_id, smev_client_id, smev_zapros_id, smev_send_res, smev_send_fault " +
              " FROM s_fns_files " +
              " WHERE volume_id = " + ((int)EFnsVolumeType.FNS_VOLUME_311).ToString() +
              " AND io_type = B'" + ((short)0).ToString() + "'" +
              " AND Date( dt_create ) > " + sql_utils.DateTime_ToSqlDateStr(start_time, true) +
              " AND Date(dt_create ) <= " + sql_utils.DateTime_ToSqlDateStr(dtNow, true) +
              "  AND is_smev AND smev_client_id IS NOT NULL " +
              " AND smev_zapros_id IS NOT NULL AND _tr_file_id IS NOT NULL " +
              "  AND  tr_short_name IS NOT NULL " +
              " ORDER BY _tr_file_id";

            db_conn.do_exec_query(st_sql_query, out rd);

            long _old_tr_file_id = 0;
            // Only the first row of each _tr_file_id is taken; a later row for another file with
            // the same smev_client_id overwrites the earlier entry.
            while (rd.Read())
            {
                // The column is unboxed as int and then widened to long, so it has to come back
                // from the reader as a 32-bit integer.
                long _tr_file_id = (int)rd["_tr_file_id"];

                if (_tr_file_id != _old_tr_file_id)
                {
                    string db_tr_short_name = rd["tr_short_name"] as string;
                    string smev_client_id = rd["smev_client_id"] as string;
                    string smev_zapros_id = rd["smev_zapros_id"] as string;

                    // A NULL smev_send_res becomes an empty string, which differs from every
                    // scanned code, so a file with no stored result reacts to its first receipt.
                    string smev_send_res = "";
                    if (rd["smev_send_res"] != DBNull.Value)
                    {
                        smev_send_res = ((short)rd["smev_send_res"]).ToString();
                    }

                    bool smev_send_fault = (bool)rd["smev_send_fault"];
                    kvits_in_db_for_test[smev_client_id] = new Cb311InSmevFileEnumerator.CbaKvit311Response(db_tr_short_name, _tr_file_id, smev_client_id, smev_zapros_id,
                                                    smev_send_res, smev_send_fault);
                    _old_tr_file_id = _tr_file_id;
                }
            }
            rd.Close();

            
            foreach ( string _keyID in kvits_in_db_for_test.Keys )
            {
                // сначала тест на квитки, если они есть в базе - то отлавливаем изменения в статусе и посылаем уведомления
                Cb311InSmevFileEnumerator.CbaKvit311Response k = kvits_in_db_for_test[_keyID];
                if (scanned_kvits.ContainsKey(_keyID))
                {
                    Cb311InSmevFileEnumerator.CbaKvit311Response disk_scan = scanned_kvits[_keyID];
                    // Only a change in the processing code as stored below counts. An unchanged or
                    // repeated reply writes nothing, sends no e-mail and does not bump the state
                    // counter.
                    if (k.st_kod_obr != disk_scan.st_kod_obr && k.st_kod_obr != (disk_scan.st_kod_obr == "1" ? "1" : "0"))
                    {
                        // Example: a stored "" with a scanned "2" passes the test above and is
                        // stored as 0. A later scan still showing "2" or "3" then meets a stored
                        // "0" and is skipped, while a scanned "1" after a stored "0" is stored as
                        // 1 and signalled.
                        short st_short = 0;
                        // The 311 flow stores 1 only for code "1" and 0 for every other code.
                        if (disk_scan.st_kod_obr == "1")
                        {
                            st_short = 1;
                        }
                        // Writes the normalized value, so afterwards the stored text reads back as
                        // "1" or "0" whatever the scanned code was.
                        db_conn.do_command_query("UPDATE s_fns_files SET smev_send_res=" + st_short.ToString() + " WHERE _tr_file_id=" + k.tran_file_id.ToString());
                        this.to_change_flag = true;
                        //начало перезавода в таблицу  уведомлений дате квитка

                        System.DateTime query_date = System.DateTime.MinValue;

                        // Reads dt_create of the row so that its send time can go into the
                        // message; rd is reused here after the first reader was closed above.
                        db_conn.do_exec_query("SELECT dt_create FROM s_fns_files WHERE _tr_file_id=" + k.tran_file_id.ToString(), out rd);
                        if (rd.Read())
                        {
                            query_date = (System.DateTime)rd["dt_create"];
                        }
                        rd.Close();


                        //конец перезавода в таблицу  уведомлений дате квитка                   
                        new REventTraceDisk("check_new_kvits_on_svsch_response - код обработки для " + k.related_afn_name + "=" + disk_scan.st_kod_obr, true);
                        signal_tran_res(k.related_afn_name, disk_scan.st_kod_obr, disk_scan.err_msg, query_date );

                        // Only receipts whose change was applied are collected, and they are
                        // handed to the aggregator after the loop.
                        actual_kvits.Add(disk_scan);
                    }
                }

                // Reject responses are checked after receipts for the same key, so one file can
                // produce both a receipt message and a fault message in one call.
                if (scanned_responses.ContainsKey(_keyID))
                {
                    // A fault already stored as true is not reported again, so once the update
                    // below has run, later calls that load that flag skip the same response.
                    if (!k.smev_send_fault)
                    {
                        Cb311InSmevFileEnumerator.CbaRejectResponse disk_fault_data = scanned_responses[_keyID];

                        db_conn.do_command_query("UPDATE s_fns_files SET smev_send_fault=true WHERE _tr_file_id = " + k.tran_file_id.ToString());
                        signal_tran_res_fail_responce(k.related_afn_name, disk_fault_data.err_st_msg, disk_fault_data.send_date_st, disk_fault_data.full_response_path);

                        this.to_change_flag = true;
                    }
                }
            }

            // The aggregator is optional; when TrGlobal.Fns311440StatNotesAgregator is null, the
            // changes are recorded only in the database and the log.
            if (actual_kvits.Count > 0 && TrGlobal.Fns311440StatNotesAgregator != null)
                TrGlobal.Fns311440StatNotesAgregator.check_smev_Kvit311Response_data(actual_kvits);

        }

        // Обновление сквозного номера состояния
        public void flush_note_stat_data()
        {
            // Advances fns311_state_seq once per call, however many rows changed; when the flag is
            // unset, nothing is touched.
            if (to_change_flag)
            {
                // теперь просто автоинкрементируем счётчик
                db_conn.get_seq_and_incr("fns311_state_seq", false);
            }
        }

    }


    // Класс вычитки ответов на попытки отправки в СМЭВ
    //Набор отправленных имён архивов
    //Список смэв-ID запросов в СМЭВ
    //Список бинарных кодов состояния квитирования - меняем или нет тот чи иной квиток,
    internal class Cb440SmevKvitContext
    {
        protected PsDb db_conn;
        protected bool to_change_flag = false;

        /// <summary>
        /// Reset at the start of each check_new_kvits call and filled with the receipts whose code
        /// changed in that call.
        /// </summary>
        protected List<Cb440InSmevFileEnumerator.CbaKvit21> actual_kvits = new List<Cb440InSmevFileEnumerator.CbaKvit21>();
        /// <summary>
        /// Chooses which smev_flow_type rows check_new_kvits loads; the constructor replaces it
        /// with its argument.
        /// </summary>
        protected EFns440OptOutEsSorting   out_smev_sorting = EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL;
       

        protected List<RCNotifyFns440> notifyes = new List<RCNotifyFns440>();

        public Cb440SmevKvitContext(PsDb _db, EFns440OptOutEsSorting _out_es_sort)
        {
            db_conn       = _db;
            out_smev_sorting = _out_es_sort;
        }

        /// <summary>
        /// Applies the same filter as the 311 context, keeping RCNotifyFns440 entries of sub type
        /// NOTIFY_FNS_440_OUT_ERR.
        /// </summary>
        public void set_notify_list(List<RCNotify> not_list)
        {
            this.notifyes = new List<RCNotifyFns440>();
            for (int i = 0; i < not_list.Count; i++)
            {
                RCNotifyFns440 not03 = not_list[i] as RCNotifyFns440;
                if (not03 != null && not03.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_440_OUT_ERR)
                {
                    notifyes.Add(not03);
                }
            }
        }

        /// <summary>
        /// Logs a receipt for one archive and mails notifiers only for a negative one. When
        /// error_more_zero is true, "0" is positive and any other code is negative, with err_txt
        /// added to the wording; when it is false, "1" is positive and anything else is negative.
        /// Example: error_more_zero true with code "5" and text "x" gives an error event mentioning
        /// "x", plus mail.
        /// </summary>
        protected void signal_tran_res(string tran_name, string st_kod_obr, System.DateTime send_date, bool error_more_zero, string err_txt)
        {
            string st_warning_name = "";
            ELogLevel msg_type = ELogLevel.UA_LOG_INFO;

            bool send_notify = false;
            if (error_more_zero)
            {
                if (st_kod_obr != "0")
                {
                    send_notify = true;
                    msg_type = ELogLevel.UA_LOG_ERROR;
                    st_warning_name = "ОТРИЦАТЕЛЬНЫЙ";
                    if (err_txt != "")
                    {
                        st_warning_name = st_warning_name + ", " + err_txt +" ";
                    }
                }
            }
            else if (st_kod_obr.ToString() != "1")
            {
                // On this branch err_txt is not used in the message.
                send_notify = true;
                msg_type = ELogLevel.UA_LOG_ERROR;
                st_warning_name = "ОТРИЦАТЕЛЬНЫЙ";
            }

            string email_msg = "";
            if( send_date != System.DateTime.MinValue)
            {
                email_msg = "По отправленному ранее банком (" + send_date .ToString("dd.MM.yyyy HH:mm") + ") через СМЭВ архиву - " + 
                    System.IO.Path.GetFileNameWithoutExtension(tran_name) + " пришёл " + st_warning_name + " ответ о приёме на стороне ФНС, код обработки - " + st_kod_obr;
            }
            else
            {
                email_msg = "По отправленному ранее банком через СМЭВ архиву - " + System.IO.Path.GetFileNameWithoutExtension(tran_name) + " пришёл " + st_warning_name + " ответ о приёме на стороне ФНС, код обработки - " + st_kod_obr;
            }
          
            // обязательно писать событием, это будет уйдёт на почту по событию
            REvent ev = new REvent(msg_type, ELogType.UA_LOGT_SYSTEM, email_msg, "");
            ev.log();

            // Отправидть СМЭВ-данные отправки файла на сторону ПС - ФНС, если там ошибка 
            if ( send_notify)
            {
                // SMTP settings are fetched only when mail is going to be sent.
                RCSmtpNoterConfig config_mail_smtp_noter = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();
                string subject = "Архив " + System.IO.Path.GetFileNameWithoutExtension(tran_name) + " - не принят ФНС";

                for (int i = 0; i < notifyes.Count; i++)
                {
                    notifyes[i].try_send_notify_on_error_smev_adapter_resp(email_msg, subject, config_mail_smtp_noter);
                }
            }
        }

        /// <summary>
        /// Reports reject responses the same way as the 311 context: an error event with subject
        /// and body, then the body mailed to every notifier. The st_kod_obr argument carries the
        /// response's error message text.
        /// </summary>
        protected void signal_tran_res_fail_responce( string tran_name, string st_kod_obr, string send_date_st, string resp_full_f_path)
        {
            string aim_subj_name = "";
            string email_msg = "";
            aim_subj_name = "На попытку отправки " + send_date_st + " через СМЭВ архива - "+ 
                System.IO.Path.GetFileNameWithoutExtension(tran_name)+ " СМЭВ-адаптер сформировал отрицательный ответ - " + st_kod_obr;

            email_msg = "На попытку отправки " + send_date_st + " через СМЭВ архива - " + 
                System.IO.Path.GetFileNameWithoutExtension(tran_name) + " СМЭВ-адаптер сформировал отрицательный ответ - " + st_kod_obr + 
                ".\r\nФайл сведений об ошибке расположен по пути: " + resp_full_f_path;

            // обязательно писать событием, это будет уйдёт на почту по событию
            REvent ev = new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, aim_subj_name, email_msg);
            ev.log();

            RCSmtpNoterConfig config_mail_smtp_noter = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();
            string subject = "Архив " + System.IO.Path.GetFileNameWithoutExtension(tran_name) + " - ошибка отправки";

            for (int i = 0; i < notifyes.Count; i++)
            {
                notifyes[i].try_send_notify_on_error_smev_adapter_resp(email_msg, subject, config_mail_smtp_noter);
            }
        }

        /// <summary>
        /// Runs the 440 version of the 311 check. It loads recent outgoing SMEV rows limited by
        /// out_smev_sorting, applies every receipt whose code differs from the stored one and every
        /// first reject response, and passes changed receipts and newly stored responses to the
        /// aggregator in separate calls.
        /// </summary>
        public void check_new_kvits(SortedList<string, Cb440InSmevFileEnumerator.CbaKvit21> scanned_kvits, 
                                    SortedList<string,Cb440InSmevFileEnumerator.CbaRejectResponse> scanned_responses, 
                                    int day_depth)
        {
            DateTime dtNow = System.DateTime.Now;

            actual_kvits = new List<Cb440InSmevFileEnumerator.CbaKvit21>();
            List<Cb440InSmevFileEnumerator.CbaRejectResponse> actual_resp = new List<Cb440InSmevFileEnumerator.CbaRejectResponse>();

            DateTime start_time = System.DateTime.Now.AddDays(-day_depth);

            SortedList<string, Cb440InSmevFileEnumerator.CbaKvit21> kvits_in_db_for_test = new SortedList<string, Cb440InSmevFileEnumerator.CbaKvit21>();

            NpgsqlDataReader rd = null;

            string sel_db_query = "";
            // FNS_OUT_SMEV_SEL matches rows with no flow type, and the 403 and 6952 options match
            // their own enum value stored in smev_flow_type. Any other value adds no filter, so
            // all flow types are loaded.
            if (out_smev_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL)
            {
                sel_db_query = " AND smev_flow_type IS NULL ";
            }
            else if (out_smev_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403)
            {
                sel_db_query = " AND smev_flow_type = " + ((int)EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403).ToString();
            }
            else if(out_smev_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY)
            {
                sel_db_query = " AND smev_flow_type = " + ((int)EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY).ToString();
            }

            string st_sql_query =
              "SELECT tr_short_name, _tr_file_id, smev_client_id, smev_zapros_id, smev_send_res, smev_send_fault " +
              " FROM s_fns_files " +
              " WHERE volume_id = " + ((int)EFnsVolumeType.FNS_VOLUME_440).ToString() +
              " AND io_type = B'"        + ((short)0).ToString() + "'" +
              " AND Date( dt_create ) > "  + sql_utils.DateTime_ToSqlDateStr(start_time, true ) +
              " AND Date(dt_create ) <= "  + sql_utils.DateTime_ToSqlDateStr(dtNow, true) +
              "  AND is_smev AND smev_client_id IS NOT NULL " +
              " AND smev_zapros_id IS NOT NULL AND _tr_file_id IS NOT NULL " + 
              sel_db_query + 
              "  AND  tr_short_name IS NOT NULL " +
              " ORDER BY _tr_file_id";

            db_conn.do_exec_query( st_sql_query, out rd);

            long _old_tr_file_id = 0;
            while (rd.Read())
            {
                // Applies the same rules as the 311 loader: the first row per file is taken, and
                // the last row with a given client id wins.
                long _tr_file_id = (int)rd["_tr_file_id"];

                if (_tr_file_id != _old_tr_file_id)
                {
                    string db_tr_short_name = rd["tr_short_name"] as string;
                    string smev_client_id = rd["smev_client_id"] as string;
                    string smev_zapros_id = rd["smev_zapros_id"] as string;

                    string smev_send_res = "";
                    if (rd["smev_send_res"] != DBNull.Value)
                    {
                        smev_send_res = ((short)rd["smev_send_res"]).ToString();
                    }

                    bool smev_send_fault = (bool)rd["smev_send_fault"];

                    kvits_in_db_for_test[smev_client_id] = new Cb440InSmevFileEnumerator.CbaKvit21( db_tr_short_name, _tr_file_id, smev_client_id, smev_zapros_id, smev_send_res, smev_send_fault);
                    _old_tr_file_id = _tr_file_id;
                }
            }
            rd.Close();

            
            foreach ( string _keyID in kvits_in_db_for_test.Keys )
            {
                // сначала тест на квитки, если они есть в базе - то отлавливаем изменения в статусе и посылаем уведомления
                Cb440InSmevFileEnumerator.CbaKvit21 k = kvits_in_db_for_test[_keyID];
                if (scanned_kvits.ContainsKey(_keyID))
                {
                    Cb440InSmevFileEnumerator.CbaKvit21 disk_scan = scanned_kvits[_keyID];
                    // Any textual difference counts, including an empty stored result; for
                    // example, a stored "" with a scanned "0" is updated to 0 and signalled once.
                    if (k.st_kod_obr != disk_scan.st_kod_obr)
                    {
                        short st_short = 0;
                        // A code that is not a short integer is stored as 0; TryParse already
                        // leaves 0 on failure, and the assignment makes this explicit.
                        if (!short.TryParse( disk_scan.st_kod_obr, out st_short ) )
                        {
                            st_short = 0;
                        }
                        
                        db_conn.do_command_query("UPDATE s_fns_files SET smev_send_res=" + st_short.ToString() + " WHERE _tr_file_id=" + k.tran_file_id.ToString());
                        
                        this.to_change_flag = true;

                        // Ищем дату запроса архива в БД, чтобы послать её письмом
                        System.DateTime query_date = System.DateTime.MinValue;
                        
                        db_conn.do_exec_query("SELECT dt_create FROM s_fns_files WHERE _tr_file_id=" + k.tran_file_id.ToString(), out rd);
                        if (rd.Read())
                        {
                            query_date = (System.DateTime)rd["dt_create"];
                        }
                        rd.Close();

                        // is_error_more_zero_type on the scanned receipt selects which code counts
                        // as positive in the message.
                        signal_tran_res(k.related_afn_name, disk_scan.st_kod_obr, query_date, disk_scan.is_error_more_zero_type(), disk_scan.err_text );

                        actual_kvits.Add(disk_scan);
                    }
                }

                if (scanned_responses.ContainsKey(_keyID) )
                {
                    if (!k.smev_send_fault)
                    {
                        Cb440InSmevFileEnumerator.CbaRejectResponse disk_fault_data = scanned_responses[_keyID];

                        db_conn.do_command_query("UPDATE s_fns_files SET smev_send_fault=true WHERE _tr_file_id = " + k.tran_file_id.ToString());
                        
                        signal_tran_res_fail_responce(k.related_afn_name, disk_fault_data.err_st_msg, disk_fault_data.send_date_st, disk_fault_data.full_response_path);

                        this.to_change_flag = true;
                        // Collects only the responses stored in this call, in line with the
                        // smev_send_fault test above.
                        actual_resp.Add(disk_fault_data);
                    }
                }
            }

            if (actual_kvits.Count > 0 && TrGlobal.Fns311440StatNotesAgregator != null)
                TrGlobal.Fns311440StatNotesAgregator.check_smev_kvits21_data(actual_kvits);

            // Reject responses go to the aggregator separately from receipts, and only the 440
            // context forwards them.
            if (actual_resp.Count > 0 && TrGlobal.Fns311440StatNotesAgregator != null)
                TrGlobal.Fns311440StatNotesAgregator.check_smev_bad_responces_data(actual_resp);

        }

        // Обновление сквозного номера состояния
        public void flush_note_stat_data()
        {
            // Advances fns440_state_seq, the 440 counterpart of the 311 sequence, once per call
            // when a change has been written.
            if (to_change_flag)
            {
                // теперь просто автоинкрементируем счётчик
                db_conn.get_seq_and_incr("fns440_state_seq", false);
            }
        }

    }

}
