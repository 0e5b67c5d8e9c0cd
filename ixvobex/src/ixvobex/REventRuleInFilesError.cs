/*
 * Warning-level event for a rule stopped by an error, whose input files are always moved to
 * backup. The constructor pairs each input path with a backup path by index. pre_log moves the
 * files and writes the texts, and write_to_db stores one file row per non-empty backup entry
 * before the event row.
 */
using System.Collections.Generic;
using System.Windows.Forms;


namespace ixvobex
{
    public class REventRuleInFilesError : REvent
    {
            protected RCWorkContext         wc;
            protected RCFileRecoverer       f_recvr;
            protected string                err_txt = "";
            //
            protected List<string>  input_files = new List<string>(); 
            protected List<string>  saved_input_files = new List<string>(); 

        /// <summary>
        /// full_files_saved must have at least as many entries as full_files_paths, since both are
        /// read at the same index.
        /// </summary>
        public REventRuleInFilesError(RCFileRecoverer frecv, RCWorkContext _wc, List<string> full_files_paths, List<string> full_files_saved, string _err_info) : base(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "", "")
        {
            this.wc              = _wc;
            this.f_recvr         = frecv;
            this.err_txt  = _err_info;
            //
            for (int i = 0; i<full_files_paths.Count; i++)
                {
                    input_files.Add(full_files_paths[i]); 
                    saved_input_files.Add(full_files_saved[i]); 
                }
            //
        }
        ////  
        public override void pre_log()
        {
//
           int int_p = f_recvr.phyzicaly_move_in_files(input_files, ref saved_input_files, false);
         // The move passes false where the file-error event passes dont_change_names. The reported
         // count is the number of entries in saved_input_files rather than the value the move call
         // returns.
         int_p = saved_input_files.Count; 
//
           this.ex_rule_id          = wc.get_curr_rule_id();
           this.ex_rule_name        = wc.get_curr_rule_name();

            this.s_info  = "Выполнение правила \"" + wc.get_curr_rule_name() + "\" - прервано по причине возникшей ошибки.";
            this.f_info =  "Выполнение правила \"" + wc.get_curr_rule_name() + "\" - прервано по причине возникшей ошибки:" + "\r\n";
            this.f_info +=  this.err_txt; 
            this.f_info += "\r\n";
            // The recoverer is released right after this line, so a second pre_log run would
            // dereference null.
            this.f_info += "Перенесено в резервную папку - " + int_p.ToString() + " файлов (исходные файлы для правила)";
//
            f_recvr = null; 
        }
//
//

       public override long write_to_db(PsDb db_conn)
       {
        // The event always takes its own sequence value, even with no files, so the file rows and
        // the event row share evt_id.
        long e_id = db_conn.get_seq_and_incr("s_events_evt_id_seq", true);

        if (s_info == null) s_info = "";
        if (f_info == null) f_info = "";

        // вставка в таблицы
        for (int i = 0; i < saved_input_files.Count; i++)
         {
          if (saved_input_files[i] != "")
           {
            string fn =  base_utils.extract_filename(saved_input_files[i]);
                     db_conn.do_command_query_par(
                       "INSERT INTO s_events_files(evt_id, short_name, full_input_name)"
                      + " VALUES (" + e_id.ToString()  + ",:param01,:param02)"
                        , new string[] { fn, input_files[i]}, true, true); 
           }
         } 

            // The event row is written last with flags 1, while the file-error event writes 2.
            db_conn.do_command_query_par
                (
        "INSERT INTO s_events(evt_id, evt_time, id_cat, id_lvl, id_usr, usr_name, id_rule, rule_name, info_short, info_long, tag_id, flags)"
        + " VALUES( " + (e_id).ToString() +", " 
        + sql_utils.DateTime_ToSqlDateTimeStr(t_stamp, true) + ", "
         + REventBase.ELogTypeToIntStr(l_type) + ", "  + REventBase.ELogLevelToIntStr(l_lvl) +", "
        + sql_utils.IntOrNull(this.ex_user_id, 0, -1) + ", " + sql_utils.StrOrNull(this.ex_user_name) 
        + ", " + sql_utils.IntOrNull(this.ex_rule_id, 0, -1) + ", " +  sql_utils.StrOrNull(this.ex_rule_name) 
          + ",:param01,:param02," + sql_utils.IntOrNull(this.ex_tag_id, -1) + ", " + 1u.ToString() + ")" 
           , new string[] { this.s_info, this.f_info}, true, true);

         return e_id;
        }
    }
}
