/*
 * Defines event types that build their short and full log texts from file-name lists or from
 * caller-supplied text. They fill in the rule id and name from an optional work context during
 * pre_log. The static generate helpers split a long name list into events of at most 200 names and
 * log each batch. The protected array constructors then drop the null slots left in a partly
 * filled last batch. REventServMain and REventReq replace the inherited database insert: the first
 * writes a fixed flags value, the second writes flags 0 or 8 plus a request guid.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ixvobex
{
    /// <summary>
    /// Deletion event for one or more files; pre_log picks singular or plural wording from the
    /// number of names held.
    /// </summary>
    class REventFileDel : REvent
    {
        protected RCWorkContext wc;
        /// <summary>
        /// Every name shown in the message; the single-name constructor adds its argument without
        /// the empty check the array constructor applies.
        /// </summary>
        protected List<String> fule_f_names = new List<string>();
        protected String del_reason = "";

        public REventFileDel(String _f_name, RCWorkContext _wc = null)
            :base(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM)
        {
            fule_f_names.Add(_f_name);
            wc = _wc;
        }

        public void set_reason(String _reason)
        {
            del_reason = _reason;
        }

        //удаление тупо по количеству
        public static void REventFileDel_generate(String [] _f_name_s, RCWorkContext _wc = null, String _reason = "")
        {
            // The reason is attached only when non-empty, so the default "" leaves del_reason
            // empty and pre_log adds no reason clause.
            bool set_reason_flag = false;
            if (_reason != "")
                set_reason_flag = true;

            //выставить ограничений на кол-во файлов во 1 событии, чтоб не залогить бак..
            int log_req_sz = 200;

            // Batch buffer; unused slots stay null and are skipped by the protected constructor.
            String[] req_f_name_s = new String[log_req_sz];

            int i = 0;
            for (int j = 0; j < _f_name_s.Length; ++j)
            {
                // A full buffer is flushed before the next name is stored. For 450 names this logs
                // events of 200 and 200 inside the loop and 50 after it.
                if (i == log_req_sz)
                {
                    REventFileDel evt2 = new REventFileDel(req_f_name_s, _wc);
                    if (set_reason_flag)
                        evt2.set_reason(_reason);
                    evt2.log();

                    i = 0;
                    // A fresh array keeps names from the previous batch out of the unfilled tail
                    // of a shorter last batch.
                    req_f_name_s = new String[log_req_sz];
                }

                req_f_name_s[i++] = _f_name_s[j];
            }

            // An empty input array leaves i at 0, so no event is logged at all.
            if (i > 0)
            {
                REventFileDel evt3 = new REventFileDel(req_f_name_s, _wc);
                if (set_reason_flag)
                    evt3.set_reason(_reason);
                evt3.log();
            }
        }



        /// <summary>
        /// Copies only non-null, non-empty entries, so a batch array with 150 null slots yields a
        /// 50-name event.
        /// </summary>
        protected REventFileDel(String[] _f_name_s, RCWorkContext _wc = null)
            : base(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM)
        {
            for (int i = 0; i < _f_name_s.Length; i++)
            {
                if (!String.IsNullOrEmpty(_f_name_s[i]))
                    fule_f_names.Add(_f_name_s[i]);
            }
            wc = _wc;
        }

        public override void pre_log()
        {
            if (fule_f_names.Count == 1)
            {
                // The short text uses get_short_st, which caps the path at 35 characters; the full
                // text keeps the whole path.
                s_info = "Удаление файла \"" + get_short_st(fule_f_names[0]) + "\"";
                f_info = "Удаление файла \"" + fule_f_names[0] + "\"";
                if (del_reason != "")
                {
                    s_info += ", " + del_reason;
                    f_info += ", " + del_reason;
                }
            }
            else
            {
                // Zero names also reach this plural branch.
                s_info = "Удалено " + fule_f_names.Count.ToString() + " файлов.";
                f_info = "Удалено " + fule_f_names.Count.ToString() + " файлов:";
                if (del_reason != "")
                {
                    // Drops the trailing '.' or ':' so the reason comes before the punctuation;
                    // the full text gets its ':' back before the name list.
                    s_info = s_info.Remove(s_info.Length - 1);
                    f_info = f_info.Remove(f_info.Length - 1);
                    s_info += ", " + del_reason;
                    f_info += ", " + del_reason;
                    f_info += ":";
                }

                for (int i = 0; i < fule_f_names.Count; i++)
                {
                    f_info += "\r\n";
                    f_info += fule_f_names[i];
                }

            }

            // Rule fields are filled only when a context was given; otherwise they keep whatever
            // the base class holds.
            if (wc != null)
            {
                ex_rule_id = wc.get_curr_rule_id();
                ex_rule_name = wc.get_curr_rule_name();
            }
        }
    };

    /// <summary>
    /// Scan-in event for a processed archive, listing the files it yielded and, when known, the
    /// folder the archive was placed in.
    /// </summary>
    class REvent1459ScanIn : REvent
    {
        protected RCWorkContext wc;
        protected bool was_1459_error = false;
        public bool is_dt_files = false;
        public bool is_sf_files = false;

        /// <summary>
        /// Raises the level to warning and switches pre_log to the wording with the error suffix.
        /// </summary>
        public void set_err_flag()
        {
            was_1459_error = true;
            l_lvl = ELogLevel.UA_LOG_WARN;
        }

        protected List<String> fule_f_names = new List<string>();
        protected String fts_arch_name = "";
        public REvent1459ScanIn(String[] _f_name_s, String _fts_arch_name, RCWorkContext _wc = null)
            : base(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM)
        {
            fts_arch_name = _fts_arch_name;
            for (int i = 0; i < _f_name_s.Length; i++)
            {
                if (!String.IsNullOrEmpty(_f_name_s[i]))
                    fule_f_names.Add(_f_name_s[i]);
            }
            wc = _wc;
        }

        public override void pre_log()
        {
            //фильтруем файлы
            int cntr = 0;
            // The count excludes names whose file part starts with RESDT or RESSF, compared
            // case-insensitively. The full text below still lists every name, so for
            // "a/RESDT1.xml" and "a/x.xml" it shows 1 in the count and both in the list.
            for (int i = 0; i < fule_f_names.Count; i++)
            {
                if ((!Path.GetFileName(fule_f_names[i]).ToUpper().StartsWith("RESDT"))
                 && (!Path.GetFileName(fule_f_names[i]).ToUpper().StartsWith("RESSF"))
                    )
                {
                    cntr++;
                }
            }

            // The category label switches to the second wording only when is_sf_files is set.
            string k_st = "там.декл.";
            if (is_sf_files)
                k_st = "стат.форм.";

            if (was_1459_error)
            {
                s_info = "1459: Обработан новый архив ФТС - " + Path.GetFileName(fts_arch_name) + " (" + cntr.ToString() + " файлов " + k_st + ") c ошибками контроля";
                // f_info is taken from s_info before "!" is appended, so only the short text ends
                // with "!".
                f_info = s_info + ":";
                s_info += "!";
            }
            else
            {
                s_info = "1459: Обработан новый архив ФТС - " + Path.GetFileName(fts_arch_name) + " (" + cntr.ToString() + " файлов " + k_st + ")";
                f_info = s_info + ":";
            }

            for (int i = 0; i < fule_f_names.Count; i++)
            {
                f_info += "\r\n";
                f_info += "   ";
                f_info += fule_f_names[i];
            }

            // The folder line is added only when the archive path has a directory part; a bare
            // file name adds nothing.
            if (!String.IsNullOrEmpty(Path.GetDirectoryName(fts_arch_name)))
            {
                f_info += ".\r\nАрхивный файл выложен в папку:" + Path.GetDirectoryName(fts_arch_name);
            }

            if (wc != null)
            {
                ex_rule_id = wc.get_curr_rule_id();
                ex_rule_name = wc.get_curr_rule_name();
            }
        }
    }

    class REvent4512ScanOut : REvent
    {
        protected RCWorkContext wc;
        protected bool was_4512_error = false;

        public void set_err_flag()
        {
            was_4512_error = true;
            l_lvl = ELogLevel.UA_LOG_WARN;
        }

        /// <summary>
        /// Returns at once on an empty list. Otherwise it batches like the deletion helper, 200
        /// names per event, and applies the error flag to every batch.
        /// </summary>
        public static void REvent4512ScanOut_generate(List<String> _f_name_s, String st_cats, RCWorkContext _wc = null, bool was_error = false)
        {
            if (_f_name_s.Count == 0) return;

            int log_req_sz = 200;
            String[] req_f_name_s = new String[log_req_sz];

            int i = 0;
            for (int j = 0; j < _f_name_s.Count; ++j)
            {
                if (i == log_req_sz)
                {
                    REvent4512ScanOut evt2 = new REvent4512ScanOut(req_f_name_s, st_cats, _wc);
                    if (was_error)
                        evt2.set_err_flag();
                    evt2.log();

                    i = 0;
                    req_f_name_s = new String[log_req_sz];
                }

                req_f_name_s[i++] = _f_name_s[j];
            }

            if (i > 0)
            {
                REvent4512ScanOut evt3 = new REvent4512ScanOut(req_f_name_s, st_cats, _wc);
                if (was_error)
                    evt3.set_err_flag();
                evt3.log();
            }
        }


        protected List<String> fule_f_names = new List<string>();
        protected String st_cat = "";
        

        /// <summary>
        /// Drops null and empty entries, so the unfilled slots of the last batch do not appear as
        /// files.
        /// </summary>
        protected REvent4512ScanOut(String[] _f_name_s, String _st_cat, RCWorkContext _wc = null)
            : base(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM)
        {
            for (int i = 0; i < _f_name_s.Length; i++)
            {
                if (!String.IsNullOrEmpty(_f_name_s[i]))
                    fule_f_names.Add(_f_name_s[i]);
            }
            st_cat = _st_cat;
            wc = _wc;
        }

        public override void pre_log()
        {
            // With one file the texts name it, shortened in s_info. With several they give a
            // count, and the full text lists each name on its own line.
            if (fule_f_names.Count == 1)
            {
                if (was_4512_error)
                {
                    s_info = "4512-У: Добавление файла в БД \"" + get_short_st(fule_f_names[0]) + "\" - ошибки контроля!";
                    f_info = "4512-У: Добавление файла в БД \"" + fule_f_names[0] + "\"  - ошибки контроля!";
                }
                else
                {
                    s_info = "4512-У: Добавление файла в БД \"" + get_short_st(fule_f_names[0]) + "\"";
                    f_info = "4512-У: Добавление файла в БД \"" + fule_f_names[0] + "\"";
                }
            }
            else
            {
                if (was_4512_error)
                {
                    s_info = "4512-У: Добавлено файлов в БД (включая подписи) - " + fule_f_names.Count.ToString() + " c ошибками контроля!";
                    f_info = "4512-У: Добавлено в БД (включая подписи)  - " + fule_f_names.Count.ToString() + " файлов:";
                }
                else
                {
                    // st_cat appears only in the non-error plural texts.
                    s_info = "4512-У: Добавлено в БД (включая подписи) - " + fule_f_names.Count.ToString() + " файлов " + st_cat;
                    f_info = "4512-У: Добавлено в БД (включая подписи) - " + fule_f_names.Count.ToString() + " файлов " + st_cat + ":";
                }

                for (int i = 0; i < fule_f_names.Count; i++)
                {
                    f_info += "\r\n";
                    f_info += fule_f_names[i];
                }
            }

            if (wc != null)
            {
                ex_rule_id = wc.get_curr_rule_id();
                ex_rule_name = wc.get_curr_rule_name();
            }
        }
    }

    /// <summary>
    /// Event with caller-supplied text; pre_log copies the current rule id and name from the
    /// context, so a non-null context is required.
    /// </summary>
    class REventContext : REvent
    {
        protected RCWorkContext wc;

        /// <summary>
        /// With a single text, the same string serves as both short and full info.
        /// </summary>
        public REventContext(RCWorkContext _wc, ELogLevel _lvl, String _short_info)
            : base(_lvl, ELogType.UA_LOGT_SYSTEM, _short_info, _short_info)
        {
            wc = _wc;
        }

        public REventContext(RCWorkContext _wc, ELogLevel _lvl, String _short_info, String _long_info)
            : base(_lvl, ELogType.UA_LOGT_SYSTEM, _short_info, _long_info)
        {
            wc = _wc;
        }

        public REventContext(RCWorkContext _wc, String _short_info, String _long_info)
            : base(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, _short_info, _long_info)
        {
            wc = _wc;
        }

        public override void pre_log()
        {
            ex_rule_id = wc.get_curr_rule_id();
            ex_rule_name = wc.get_curr_rule_name();
        }
    }

    //системные сообщения об ошибках. пишутся только в базу
    class REventServMain : REvent
    {
        public REventServMain(ELogLevel lvl, ELogType e_type, String short_info, String full_info = "")
            : base(lvl, e_type, short_info, full_info)
        {
        }

        /// <summary>
        /// Takes the next value of s_events_evt_id_seq as the row id, binds the two texts as
        /// parameters and stores a constant flags value of 4.
        /// </summary>
        public override long write_to_db(PsDb db_conn)
        {
            long my_new_id = db_conn.get_seq_and_incr("s_events_evt_id_seq");

            if (s_info == null) s_info = "";
            if (f_info == null) f_info = "";

            // Sync is turned off once the application state reports it is stopping; otherwise the
            // insert runs with sync.
            bool with_sync_ = true;
            if (TrGlobal.app_stater.is_to_stop()) with_sync_ = false;

            db_conn.do_command_query_par("INSERT INTO s_events(evt_id, evt_time, id_cat, id_lvl, id_usr, usr_name, id_rule, rule_name, info_short, info_long, tag_id, flags) " +
                "VALUES( " + my_new_id.ToString() + "," + sql_utils.DateTime_ToSqlDateTimeStr(t_stamp) + ","
                + ELogTypeToIntStr(l_type) + "," + ELogLevelToIntStr(l_lvl) + ","
                + sql_utils.IntOrNull(ex_user_id) + "," + sql_utils.StrOrNull(ex_user_name) + ","
                + sql_utils.IntOrNull(ex_rule_id) + "," + sql_utils.StrOrNull(ex_rule_name)
                + ",:param01,:param02," + sql_utils.IntOrNull(ex_tag_id, -1) + ","
                + "4" + ")", new String[] { s_info, f_info }, true, with_sync_);
            return my_new_id;
        }
    }

    /// <summary>
    /// Event tied to a request guid; the guid is bound as a third query parameter.
    /// </summary>
    class REventReq : REvent
    {
        bool is_ended;
        String req_guid = "";

        public REventReq(ELogLevel lvl, String short_info, String full_info, String _req_guid, bool _is_ended = false)
            : base(lvl, ELogType.UA_LOGT_SYSTEM, short_info, full_info)
        {
            is_ended = _is_ended;
            req_guid = _req_guid;
        }

        public REventReq(ELogLevel lvl, String short_info, String _req_guid, bool _is_ended = false)
            : base(lvl, ELogType.UA_LOGT_SYSTEM, short_info, "")
        {
            is_ended = _is_ended;
            req_guid = _req_guid;
        }

        public override long write_to_db(PsDb db_conn)
        {
            long my_new_id = db_conn.get_seq_and_incr("s_events_evt_id_seq");

            if (s_info == null) s_info = "";
            if (f_info == null) f_info = "";

            // Flags is 8 for an ended request and 0 otherwise. Unlike the base insert, this one
            // always passes false for the sync argument.
            int flags = 0;
            if (is_ended)
                flags = 8;

            db_conn.do_command_query_par("INSERT INTO s_events(evt_id, evt_time, id_cat, id_lvl, id_usr, usr_name, id_rule, rule_name, info_short, info_long, flags, req_guid) " +
                "VALUES( " + my_new_id.ToString() + "," + sql_utils.DateTime_ToSqlDateTimeStr(t_stamp) + ","
                + ELogTypeToIntStr(l_type) + "," + ELogLevelToIntStr(l_lvl) + ","
                + sql_utils.IntOrNull(ex_user_id) + "," + sql_utils.StrOrNull(ex_user_name) + ","
                + sql_utils.IntOrNull(ex_rule_id) + "," + sql_utils.StrOrNull(ex_rule_name)
                + ",:param01,:param02," + flags.ToString() + ", :param03)", new String[] { s_info, f_info, req_guid }, true, false);
            return my_new_id;
        }
    }
}
