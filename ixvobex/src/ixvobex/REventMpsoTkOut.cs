/*
 * Describes packing files into one or more transport envelope files. The constructor copies the
 * input files, the output envelope paths and the attachment paths into its own lists. pre_log
 * builds a short line naming the envelope or its folder, and a full listing of the inputs, the
 * attachment names and every envelope path. Both texts use different wording when attachments
 * exist.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;


namespace ixvobex
{
    class REventMpsoTkOut : REvent
    {
       protected RCRuleOperationBase op_base;
       protected List<string>  in_args = new List<string>(); 
       protected List<string>  in_atts = new List<string>(); 
       protected List<string>  out_args = new List<string>(); 
       protected RCWorkContext wc;

        public REventMpsoTkOut(RCWorkContext _wc, RCRuleOperationBase op, 
                                            List<string> _in_args,  List<string>  _out_arg, List<string> _in_atts) : 
                    base(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM)
         {
           op_base = op; 
           wc = _wc;

           in_args.Clear();
           out_args.Clear();

           // Copying element by element means later changes to the caller's lists do not alter the
           // logged text.
           for (int i = 0; i < _in_args.Count; i++)
                in_args.Add(_in_args[i]);
           //
           for (int i = 0; i < _out_arg.Count; i++)
               out_args.Add(_out_arg[i]); 
           //
           for (int i = 0; i < _in_atts.Count; i++)
                 in_atts.Add(_in_atts[i]);
         }
////
////         
         public override void pre_log()
        {
         // args
            string st_dir = ""; 

            // One envelope shows just its file name. Several show the count, a label and the path
            // of the first one. No envelopes leave the quoted name empty.
            if (out_args.Count > 0)
                {
                if (out_args.Count == 1)
                    {
                        st_dir = base_utils.extract_filename(out_args[0]); 
                    }
                else
                    {
                     st_dir = out_args.Count.ToString() + "2 файла - путь:" + base_utils.extract_path(out_args[0]); 
                    }
                }

        // Any attachment switches both texts to the "with attachments" wording, but the count
        // still refers to in_args only.
        if (in_atts.Count >= 1) 
          {
               this.s_info = "Выполнено " + op_base.get_op_name() + ", Запаковано в ТК " + in_args.Count.ToString()  + " файлов (с вложениями) в " ;
          }
       else
          {
               this.s_info = "Выполнено " + op_base.get_op_name() + ", Запаковано в ТК " + in_args.Count.ToString()  + " файлов в " ;
          }
    
               this.s_info += "\"" + st_dir + "\"";

         if (in_atts.Count >= 1) 
          {
               this.f_info = "Выполнено " + op_base.get_op_name() + ", Запакованы в ТК " + in_args.Count.ToString() + " файлов (с вложениями):\r\n";
          }
       else
          {
               this.f_info = "Выполнено " + op_base.get_op_name() + ", Запакованы в ТК " + in_args.Count.ToString() + " файлов:\r\n";            
          }
     // 
               for (int i = 0; i < in_args.Count; i++)
                 {
                  this.f_info += " " + in_args[i] + "\r\n";
                 }
        // файлы:
         if (in_atts.Count >= 1) 
          {
            this.f_info += "файлы прикрепленных документов:\r\n";
               for (int i = 0; i < in_atts.Count; i++)
                 {
                  // Attachments are listed by file name only, while inputs and envelopes keep
                  // their full paths.
                  this.f_info +="   " + Path.GetFileName(in_atts[i])  + "\r\n";
                 } 
          }

            this.f_info += "в файлы Транспортного(ых) Конверта(ов):\r\n";
               for (int i = 0; i < out_args.Count; i++)
                 {
                  this.f_info += out_args[i]  + "\r\n";
                 }

               // Rule id and name come from wc when pre_log runs.
               this.ex_rule_id          = wc.get_curr_rule_id();
               this.ex_rule_name        = wc.get_curr_rule_name();
        }
     }
}
