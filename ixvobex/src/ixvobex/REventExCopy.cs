/*
 * Builds the log text for a batch copy of files. pre_log fills the rule id and name from wc, a
 * short line with the operation name, the file count and the target directory, and a full
 * multi-line listing that pairs each source with its destination. The constructor stores the
 * caller's lists by reference without copying them, and pre_log pairs them by index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ixvobex
{
    class REventExCopy : REvent
    {
      protected RCRuleOperationBase op_base;
      protected bool del_flag;  
      protected List<string> in_files = new List<string>();
      protected List<string> out_files = new List<string>();  
      protected RCWorkContext wc;

      public REventExCopy(List<string> _in_files, List<string> _out_files, RCWorkContext _wc,
       RCRuleOperationBase _op, bool _d_flag)  : base(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM)
         {
           in_files  = _in_files; 
           out_files = _out_files;
           op_base = _op;
           wc = _wc;
           del_flag = _d_flag; 
         }

         public override void pre_log()
        {
               this.ex_rule_id   = wc.get_curr_rule_id();
               this.ex_rule_name = wc.get_curr_rule_name();

               string out_dir = "";
               if (out_files.Count > 0)
               {
               //
                out_dir = Path.GetDirectoryName(out_files[0]);
                // The directory shown is trimmed to its last 25 characters with a "..." prefix, so
                // a 30-character path becomes 28 characters. With no output files it stays empty.
                if (out_dir.Length > 25)
                 {
                  out_dir = "..." + out_dir.Substring(out_dir.Length - 25); 
                 }
               }

                this.s_info = op_base.get_op_name() + ": Скопировано " + in_files.Count().ToString()+ " файлов в папку " + out_dir; 
                this.f_info = this.s_info + "\r\n";               
               for (int i=0; i<in_files.Count; i++)
                  {
                      // del_flag only changes the wording of each source line to mark it as
                      // deleted. out_files must hold at least as many entries as in_files.
                      if (!del_flag)
                       {
                        this.f_info = this.f_info +  "   " + (i+1).ToString() + ") исходный файл: " + in_files[i] + ",\r\n";    
                       }
                      else 
                       {
                        this.f_info = this.f_info +  "   " + (i+1).ToString() + ") исходный файл (удален): " + in_files[i] + ",\r\n";                        
                       }
                        this.f_info = this.f_info + "конечный файл: " + out_files[i] + ".\r\n"; 
                  }

        }

/////
     }
}
