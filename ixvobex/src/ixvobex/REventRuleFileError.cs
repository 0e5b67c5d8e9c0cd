/*
 * Logs a rule procedure error that involves input files and, depending on rule settings, moves
 * those files to a backup folder. The constructors take one file, no file or a copied list.
 * set_fns_mode switches to a mode in which the files always go through the recoverer with their
 * names kept and are reported by their original names. pre_log builds the texts and performs the
 * move. write_to_db then stores one linked row per moved file followed by the event row, so
 * pre_log must run before write_to_db.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;


namespace ixvobex
{
    public class REventRuleFileError : REvent
    {
        // основной режим - проблема с входными файлами для процедуры, они переносятся в резервную папку
        // альтернативный режим (fns) - список файлов в папке и текст ошибки, имена не меняются

            protected RCRuleContext rule_context;

            /// <summary>
            /// In direct mode, pre_log rewrites these entries to original file paths, and
            /// write_to_db stores them as the full input names.
            /// </summary>
            protected List<string>  input_files; 
            /// <summary>
            /// Created only in pre_log. When a move happens it holds one entry per input file and
            /// is passed by ref to the recoverer; an empty entry means no file row is written.
            /// </summary>
            protected List<string>  saved_input_files; 
            protected string        err_text = "";

            protected RCWorkContext      wc;
            protected RCFileRecoverer    f_recvr;

   // признак того, что имена входных файлов не меняются
            public bool             dont_change_names = false;
            /// <summary>
            /// Set only by set_fns_mode. It forces the move and the original-name reporting, while
            /// dont_change_names above is passed to the recoverer's move call.
            /// </summary>
            protected bool          direct_fns_mode   = false;
            protected string        short_postfix     = "";
            protected string        source_fns_dir    = ""; // папка исходных файлов

        public REventRuleFileError(RCFileRecoverer _f_recvr, RCWorkContext _wc, string _full_err_text, string input_f_path) : base(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, "", "")
        {
            this.f_recvr = _f_recvr;
            this.wc      = _wc;
            this.input_files       = new List<string>();
            this.input_files.Add(input_f_path);

            this.err_text   = _full_err_text;
        }
        ////  
        public REventRuleFileError(RCFileRecoverer _f_recvr, RCWorkContext _wc, string _full_err_text) : base(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, "", "")
        {
            this.f_recvr = _f_recvr;
            this.wc      = _wc;
            this.input_files       = new List<string>();
            this.err_text   = _full_err_text;
        } 
////
        public REventRuleFileError(RCFileRecoverer _f_recvr, RCWorkContext _wc, string _full_err_text, List<string> in_files) : base(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, "", "")
        {
            this.f_recvr = _f_recvr;
            this.wc      = _wc;
            this.input_files       = new List<string>();
            for (int i = 0; i < in_files.Count; i++)
              {
               this.input_files.Add(in_files[i]); 
              }
            this.err_text   = _full_err_text;
        }
////
  public void set_postfix(string _p)
      {
        this.short_postfix = _p;
      }

////
        public override void pre_log()
        {
       // входные файлы (если есть)
         string list_del = "";
        // One file is named, for example "файл a.xml", and several are counted, for example
        // "файлов - 3". With no files, the suffix is left out of the short text.
        if (input_files.Count == 1) 
         {
           list_del = "файл ";
           if (direct_fns_mode)
              {
               list_del += base_utils.extract_filename(cb_workflow.Cb440311InContext.get_original_fns_full_filename(input_files[0]));
              }
            else
              {
               list_del += base_utils.extract_filename(input_files[0]);
              }
         }
         else if (input_files.Count > 1)
         {
           list_del += "файлов - " + input_files.Count.ToString(); 
         }

          int int_p = 0;

       //  переносим исходные файлы в резервную папку
         if ((wc.get_rule_is_temporary() || (wc.get_rule_use_file_backup() == false)) && !direct_fns_mode) 
          {
           saved_input_files = new List<string>();
          }
        else
          {
           // The list is pre-sized with empty strings so that it lines up by index with
           // input_files.
           saved_input_files = new List<string>();
            for (int i = 0; i < input_files.Count; i++)
              {
               saved_input_files.Add(""); 
              }

           int_p = f_recvr.phyzicaly_move_in_files(input_files, ref saved_input_files, this.dont_change_names);
          }

    // In direct mode each input path is replaced by its original name, placed in source_fns_dir
    // when that folder is set.
    if (direct_fns_mode)
      {
       for (int i = 0; i < input_files.Count; i++)
        {
         if (source_fns_dir != "")
            {
             // основная папка исходных fns
             input_files[i] = Path.Combine(source_fns_dir, Path.GetFileName(cb_workflow.Cb440311InContext.get_original_fns_full_filename(input_files[i]))); 
            }
         else
           {
            input_files[i] = cb_workflow.Cb440311InContext.get_original_fns_full_filename(input_files[i]);
           }
        }
      }



           this.ex_rule_id          = wc.get_curr_rule_id();
           this.ex_rule_name        = wc.get_curr_rule_name();

        this.s_info               = "Ошибка процедуры \"" + wc.get_curr_rule_proc_name() + "\"";
         this.f_info              = this.s_info + ":" + "\r\n" + err_text;
       // The move summary uses the singular sentence only when exactly one file was moved;
       // otherwise it writes the count, which may be 0.
       if ((saved_input_files.Count > 0 ) )
         {
          this.f_info += "\r\n";
          if (int_p == 1)
            {
             this.f_info += "Входной файл для процедуры, вызвавший ошибку перенесен в резервную папку"; 
            }
         else
            {
             this.f_info += "Перенесено в резервную папку - " + int_p.ToString() + " файлов (исходные файлы для процедуры)";
            }
         } 

           // rule_context is filled only in direct mode or when the rule uses file backup.
           // Otherwise it stays null, and write_to_db leaves out the context column.
           this.rule_context = null; 
       if (direct_fns_mode)
         {
             bool b_q = this.wc.is_rule_backapable_from_current(out this.rule_context);
         }
       else
         {
          if (wc.get_rule_use_file_backup())
            {
             bool b_q = this.wc.is_rule_backapable_from_current(out this.rule_context);
            }
         }
        //
         if ((saved_input_files.Count > 0 ) )
         {
          this.f_info += ":\r\n";
          for (int i = 0; i < saved_input_files.Count; i++ )
           {
            // Each line pairs an input path with its backup path, for example "in.xml =>> backup
            // path".
            if (i > 0) this.f_info += "\r\n";
            if (direct_fns_mode)
              {
               this.f_info += cb_workflow.Cb440311InContext.get_original_fns_full_filename(input_files[i]); 
              }
            else
              {
               this.f_info += input_files[i]; 
              }
            this.f_info += " =>> ";
            this.f_info += saved_input_files[i];
           } 
         } 
        // 
        if (short_postfix != "")
          {
           // The postfix comes before the file part, giving for example Ошибка процедуры "P",
           // postfix, файл a.xml.
           this.s_info += ", ";
           this.s_info += short_postfix;
          }

        if (list_del != "")
          {
           this.s_info += ", ";
           this.s_info += list_del;
          }

            // Releasing the recoverer means pre_log can run only once per event.
            f_recvr = null; 
        }
//
//

       public override long write_to_db(PsDb db_conn)
       {
        // 
        if (saved_input_files.Count == 0)
           {
            // Without moved files, the base class writes the event as usual.
            return base.write_to_db(db_conn);
           }

        // One sequence value is taken first, so the file rows and the event row share the same
        // evt_id.
        long e_id = db_conn.get_seq_and_incr("s_events_evt_id_seq", true);

        if (s_info == null) s_info = "";
        if (f_info == null) f_info = ""; 

        // вставка в таблицы
        for (int i = 0; i < saved_input_files.Count; i++)
         {
          // Entries left empty get no file row. The short name comes from the backup path and the
          // full name from the input path.
          if (saved_input_files[i] != "")
           {
            string fn = base_utils.extract_filename(saved_input_files[i]);
            if (rule_context != null)
              {
                  string f_s = rule_context.get_xml(); 
                  // 
                  db_conn.do_command_query_par
                  ("INSERT INTO s_events_files(evt_id, short_name, full_input_name,rule_context)"
                   + " VALUES (" + (e_id).ToString()  + ",:param01,:param02,:param03)"
                     , new string[] { fn, input_files[i], f_s}, true, true); 
              }
            else
              {
               // 
                  db_conn.do_command_query_par
                  ("INSERT INTO s_events_files(evt_id, short_name, full_input_name)"
                   + " VALUES (" + (e_id).ToString()  + ",:param01,:param02)"
                     , new string[] { fn, input_files[i]}, true, true); 
              }
           //
           }
         } 

            // The event row is inserted after its file rows, with the texts passed as parameters
            // and flags set to 2, a bit that REventMini.check_ex_evt_flags can test.
            db_conn.do_command_query_par
                (

        "INSERT INTO s_events(evt_id, evt_time, id_cat, id_lvl, id_usr, usr_name, id_rule, rule_name, info_short, info_long, tag_id, flags)"
        + " VALUES( " + (e_id).ToString() +", " 
        + sql_utils.DateTime_ToSqlDateTimeStr(t_stamp, true) + ", "
         + REventBase.ELogTypeToIntStr(l_type) + ", "  + REventBase.ELogLevelToIntStr(l_lvl) +", "
       + sql_utils.IntOrNull(this.ex_user_id, 0, -1) + ", " + sql_utils.StrOrNull(this.ex_user_name) 
       + ", " + sql_utils.IntOrNull(this.ex_rule_id, 0, -1) + ", " +  sql_utils.StrOrNull(this.ex_rule_name) 
+ ",:param01,:param02," + sql_utils.IntOrNull(this.ex_tag_id, -1) + ", " + 2u.ToString() + ")" 
           , new string[] { this.s_info, this.f_info}, true, true);

         return e_id;
        }

        /// <summary>
        /// Switches on direct mode, in which files are always moved with unchanged names. If
        /// _s_fnd_dir is not empty, it becomes the folder used for original paths.
        /// </summary>
        public void set_fns_mode(string _s_fnd_dir)
         {
          this.direct_fns_mode  = true;
          this.dont_change_names = true;
          this.source_fns_dir    = _s_fnd_dir;
         }
    }
}
