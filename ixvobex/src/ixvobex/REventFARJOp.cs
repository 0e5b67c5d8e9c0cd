/*
 * Describes an archiving operation for the log. The constructor copies the input file list and the
 * optional extra file list into its own lists. pre_log builds a short line with the operation
 * name, the file count and the shortened archive name, and a full listing of every input and the
 * archive path. It ends by reading the rule id and name from wc.
 */
using System.Collections.Generic;
using System.Windows.Forms;


namespace ixvobex
{
    class REventFARJOp : REvent
    {
       protected RCRuleOperationBase     op_base;
       protected List<string>  in_args = new List<string>(); 
       protected string  out_arg = "";
       protected List<string>  out_additional_args = new List<string>(); 
       protected RCWorkContext wc;

        public REventFARJOp(RCWorkContext _wc, RCRuleOperationBase op, List<string> _in_args,  string _out_arg, List<string> _added_files = null) : 
                    base(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM)
         {
           op_base = op; 
           wc = _wc;
           for (int i = 0; i < _in_args.Count; i++)
                in_args.Add(_in_args[i]);
           out_arg   = _out_arg;
           // A null extra list leaves out_additional_args empty, so pre_log adds no extra-file
           // text.
           if (_added_files != null)
             for (int i = 0; i < _added_files.Count; i++)
               out_additional_args.Add(_added_files[i]);
         }
////
////         
         public override  void pre_log()
        {
         // args
            string st_dir = ""; 
            st_dir = get_short_st(out_arg);

               this.s_info = "Выполнено " + op_base.get_op_name() + ", Заархивировано " + in_args.Count.ToString()  + " файлов в " ;
               this.s_info += "\"" + st_dir + "\"";
                
               this.f_info = "Выполнено " + op_base.get_op_name() + ", Заархивировано " + in_args.Count.ToString() + " файлов:\r\n";

               for (int i = 0; i < in_args.Count; i++)
                 {
                  this.f_info += " " + in_args[i] + "\r\n";
                 }
               this.f_info += "в архивный файл \"" + out_arg + "\"";

          // Extra files appear in the short text only as a count, for example " и ещё 2 файлов.",
          // while the full text lists each one after a comma and a line break.
          if (out_additional_args.Count > 0)
            {
             s_info += " и ещё " + out_additional_args.Count.ToString() + " файлов.";
               for (int i = 0; i < out_additional_args.Count; i++)
                  {
                   this.f_info += ",\r\n     " + out_additional_args[i]; 
                  }
            }

               this.ex_rule_id          = wc.get_curr_rule_id();
               this.ex_rule_name        = wc.get_curr_rule_name();
        }
     }
}
