/*
 * Produces the log text for archive results in three forms, chosen by the constructor used. The
 * forms are an archive placed in the result folder with optional message data, files extracted
 * from or packed into an archive in a temporary folder, and a new archive put into an output
 * folder. pre_log picks the form from dest_arch_name, then from the first document's io type, then
 * from dest_dir. It ends by copying the rule id and name from wc. The short archive name, the io
 * type and the elapsed time all come from the first document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;


namespace ixvobex
{
    class REventFnsFileOut : REvent
    {
      protected RCRuleOperationBase op_base;
      protected RCWorkContext wc;

/////
      protected cb_workflow.RCSmevOutMsgInfo        smev_info; 
      protected List<cb_workflow.CbDocEvtParams>    docs = new List<cb_workflow.CbDocEvtParams>(); 
      /// <summary>
      /// Only the first constructor sets dest_arch_name. The other two leave it empty, which sends
      /// pre_log into the document branch.
      /// </summary>
      protected string dest_arch_name = "";
      /// <summary>
      /// Only the third constructor sets dest_dir. When it is empty, outgoing documents get the
      /// temporary-folder wording.
      /// </summary>
      protected string dest_dir = ""; 

       public REventFnsFileOut(RCWorkContext _wc, RCRuleOperationBase op,
              string  _dest_arch_name, cb_workflow.RCSmevOutMsgInfo _smev_info = null)  : base(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM)
         {
           op_base = op;
           wc = _wc;
           dest_arch_name = _dest_arch_name; 
           smev_info = _smev_info; 
         }
////
       public REventFnsFileOut(RCWorkContext _wc, RCRuleOperationBase op, 
                       List<cb_workflow.CbDocEvtParams> _docs)  : base(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM)
         {
           op_base  = op;
           wc       = _wc; 
           docs     = _docs;
         }
////
       public REventFnsFileOut(RCWorkContext _wc, RCRuleOperationBase op, 
                      List<cb_workflow.CbDocEvtParams> _docs, string _dest_dir)  : base(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM)
         {
           dest_dir = _dest_dir; 
           op_base  = op;
           wc       = _wc; 
           docs     = _docs;
         }

////
        public override void pre_log()
        {
          string st_dir = ""; 
          if (dest_arch_name != "")
            {
             st_dir   = Path.GetFileName(dest_arch_name); 
             this.s_info  = " " + op_base.get_op_name() + ": арх.файл " + st_dir + " выгружен в папку результата"; 
             this.f_info  = " " + op_base.get_op_name() + ": архивный файл выгружен в папку результата:\r\n" + dest_arch_name;

             // When message info is given, the text from get_info_str(3) is appended to the full
             // text only.
             if (smev_info != null)
               {
                this.f_info += "\r\n"
                  +   " Данные по оправке СМЭВ:" + "\r\n" 
                  +   smev_info.get_info_str(3); 
               }
            }
          else
            {
              // TimeSpan.MinValue marks an unknown elapsed time, and the timing line is written
              // only when the first document supplies another value. With an empty docs list,
              // st_dir stays empty and the type stays DOC_OUT.
              System.TimeSpan t_elapsed = System.TimeSpan.MinValue; 
              EDocIOType type = EDocIOType.DOC_OUT;

              if (docs.Count > 0) 
                 {
                   st_dir = docs[0].get_short_conv_file(true); 
                   t_elapsed = docs[0].all_conv_time_elapsed; 
                   type      = docs[0].get_io_type(); 
                 }

              if (type == EDocIOType.DOC_IN)
                {
                // A single document gets the "extracted file" wording with its short path in the
                // short text; several documents get a count instead.
                if (docs.Count == 1) 
                  {   
                    this.s_info  = " " + op_base.get_op_name() + ": Из " + st_dir + " извлечен файл " + docs[0].get_doc_short_path(true, false);
                    this.f_info  = " " + op_base.get_op_name() + ": Из " + st_dir + " извлечен:\r\n";
                  }
                else 
                  {
                   this.s_info  = " " + op_base.get_op_name() + ": Файл " + st_dir + " распакован в - " + docs.Count.ToString() + " файлов";
                   this.f_info  = " " + op_base.get_op_name() + ": Файл " + st_dir + " распакован в - " + docs.Count.ToString() + " файлов:" + "\r\n";
                  }
//
                for (int i = 0; i < docs.Count; i++)
                   {
                    if (i > 0) this.f_info  += "\r\n";
                    this.f_info  += "  ";
                    // Numbering such as " №2/3" uses the loop position and the list size. It is
                    // added only when there is more than one document and this document has a
                    // non-negative input_file_position.
                    if (docs[i].input_file_position > -1 && docs.Count > 1 )
                      { 
                         this.f_info = this.f_info + " №" + (i + 1).ToString() + "/" + docs.Count.ToString();
                       this.f_info  += " "; 
                      }
                    this.f_info  += docs[i].get_doc_short_path(true, false);
                   }
                 }
               else
                  if (dest_dir == "")
                    {
                     this.s_info  = " " + op_base.get_op_name() + ": Создан арх.файл во врем.папке: " + st_dir + " из - " + docs.Count.ToString() + " файлов";
                     this.f_info  = " " + op_base.get_op_name() + ": Запаковано в арх.файл во врем.папке " + st_dir + " - " + docs.Count.ToString() + " файлов:" + "\r\n";                    
                    for (int i = 0; i < docs.Count; i++)
                    {
                      if (i > 0) this.f_info  += "\r\n";
                     this.f_info  += "  ";
                      // Here the number comes from the document's own input_file_position and
                      // all_input_count, not from its place in this list. Full paths are listed
                      // instead of short ones.
                      if (docs[i].input_file_position > -1)
                      { 
                       this.f_info = this.f_info + " №" + docs[i].input_file_position.ToString() + "/" + docs[i].all_input_count.ToString(); 
                       this.f_info  += " "; 
                      }    
                      this.f_info  += docs[i].get_doc_full_path(true, true);            
                    }
                   //
                if (t_elapsed != System.TimeSpan.MinValue)
                    {
                        this.f_info += "\r\n";
                        // TotalSeconds is formatted as "00.000", so 3.5 seconds prints as 03.500.
                        this.f_info = this.f_info + "Время формирования архива (включая обработку входящих в него файлов): " + t_elapsed.TotalSeconds.ToString("00.000") +" sec";     
                    }               
                }
              else // out_dir
                {
                       //
                       if (this.dest_dir.Length > 15) 
                         {
                          // dest_dir itself is overwritten with its last 15 characters behind
                          // "..", so a 20-character folder becomes 17 characters. After pre_log
                          // the field no longer holds the full path.
                          this.dest_dir = ".." + this.dest_dir.Substring(this.dest_dir.Length - 15, 15); 
                         }
                       this.s_info  = " " + op_base.get_op_name() + ": Новый архив выложен в выходную папку: " + st_dir + " из - " + docs.Count.ToString() + " файлов";
                     this.f_info  = " " + op_base.get_op_name() + ": Новый архив выложен в выходную папку (" + this.dest_dir 
                             + ") " + st_dir + " - " + docs.Count.ToString() + " файлов:" + "\r\n";                    

                    for (int i = 0; i < docs.Count; i++)
                    {
                      if (i > 0) this.f_info  += "\r\n";
                     this.f_info  += "  ";
                      if (docs[i].input_file_position > -1)
                      { 
                       this.f_info = this.f_info + " №" + docs[i].input_file_position.ToString() + "/" + docs[i].all_input_count.ToString(); 
                       this.f_info  += " "; 
                      }    
                      this.f_info  += docs[i].get_doc_full_path(true, true);            
                    }
                   //
                if (t_elapsed != System.TimeSpan.MinValue)
                    {
                        this.f_info += "\r\n";
                        this.f_info = this.f_info + "Время формирования архива (включая обработку входящих в него файлов): " + t_elapsed.TotalSeconds.ToString("00.000") +" sec";     
                    }               
                }
            }
      
               this.ex_rule_id          = wc.get_curr_rule_id();
               this.ex_rule_name        = wc.get_curr_rule_name();
        }

/////
     }
}
