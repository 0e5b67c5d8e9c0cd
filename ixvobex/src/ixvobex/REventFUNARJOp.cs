/*
 * Mirror of the archiving event for extraction. The constructor copies the list of extracted
 * files. pre_log writes a short line with the count and the shortened archive name, and a full
 * text listing each extracted file followed by the full archive path.
 */
using System.Collections.Generic;
using System.Windows.Forms;


namespace ixvobex
{
    class REventFUNARJOp : REvent
    {
       protected RCRuleOperationBase     op_base;
       protected List<string>  out_args = new List<string>(); 
       protected string  int_arg = "";
       protected RCWorkContext wc;
// 
        public REventFUNARJOp(RCWorkContext _wc, RCRuleOperationBase op, List<string> _out_args,  string _int_arg) : 
                    base(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM)
         {
           op_base = op; 
           wc = _wc;
           for (int i = 0; i < _out_args.Count; i++)
                out_args.Add(_out_args[i]);
           int_arg   = _int_arg;
           //
         }
////
////         
         public override  void pre_log()
        {
         // args
            string st_dir = ""; 
            // The shortened form of int_arg goes only into the short text; the full text quotes
            // int_arg unchanged.
            st_dir = get_short_st(int_arg);

               this.s_info = "Выполнено " + op_base.get_op_name() + ", Разархивировано " + out_args.Count.ToString()  + " файлов из " ;
               this.s_info += "\"" + st_dir + "\"";
                
               this.f_info = "Выполнено " + op_base.get_op_name() + ", Разархивировано " + out_args.Count.ToString() + " файлов:\r\n";

               for (int i = 0; i < out_args.Count; i++)
                 {
                  this.f_info += " " + out_args[i] + "\r\n";
                 }
               this.f_info += "из архивного файла \"" + int_arg + "\"";

               // Rule id and name are read from wc when pre_log runs, not at construction.
               this.ex_rule_id          = wc.get_curr_rule_id();
               this.ex_rule_name        = wc.get_curr_rule_name();
        }
     }
}
