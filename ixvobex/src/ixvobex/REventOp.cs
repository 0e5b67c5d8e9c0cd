/*
 * Logs one step of a rule operation. The caller may set step_num, full_step_count, str_exec and an
 * explicit result name before pre_log runs. pre_log reads the step's input value from the
 * operation's first input parameter and, when the operation has a result, the matching result
 * value, then writes the short and full texts. The FRUNEXT operation gets its own wording, which
 * shows the iteration and the launch string. pre_log releases op_base at its end.
 */
using System.Windows.Forms;


namespace ixvobex
{
    class REventOp : REvent
    {
      protected RCRuleOperationBase op_base;
      protected RCWorkContext wc;
      protected EOpEvenType op_type;
      /// <summary>
      /// Zero-based index into the runtime values of the input and result parameters.
      /// </summary>
      protected int step_num = 0; 

      /// <summary>
      /// Total number of iterations; the FRUNEXT text shows an iteration counter only when this is
      /// above 1.
      /// </summary>
      public int full_step_count = 0; 

     public void clear_all()
      {
       // Dropping op_base means pre_log can run only once, because a second run would dereference
       // null.
       op_base = null; 
      }
      protected string out_res_fname = ""; 
      public string str_exec = ""; // конкретная строка запуска!

    public enum EOpEvenType
      {
       Op1on1,
       OpNon1, 
       Op1onN, 
       OpCustom
      }

        public REventOp(RCWorkContext _wc, RCRuleOperationBase op, EOpEvenType _op_type = EOpEvenType.Op1on1)  : 
                    base(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM)
         {
           op_base = op; 
           wc = _wc;
           op_type = _op_type; 
         }

        public void set_step_num(int s_num)
         {
          step_num = s_num; 
         }

         public override void pre_log()
        {
         // args
            string st_dir = ""; 
            string st_dis = ""; 
         
          // 
            string aa1 = "", aa2 = "";   
            string[] explode;
            string[] a2_explode = null; 
 
            // read (src)
              RCOpArgDescriptor ad1 = op_base.get_input_param_descr_at(0);
              // step_num must be a valid index into these values whenever any exist. An empty set
              // leaves the input name and its short form empty.
              ad1.get_rt_values(out explode);
              if (op_base.is_have_result())
                {
                op_base.get_input_res_descr().get_rt_values(out a2_explode);
                }
          if (explode.Length > 0 )
                {
                 aa1 = explode[step_num]; 
                 st_dis = get_short_st(aa1); 
                }

                         if (!op_base.is_have_result())
                         {
                          
                          if (op_base.get_op_name() == "FRUNEXT")
                            {
                             // общий вид для FRUNEXT   
                             // основная информация - итерация и конкретные результаты 
                               if (full_step_count > 1)
                               {
                               // The counter is one-based, so step_num 2 with 5 steps shows as
                               // "3/5".
                               string st_iter = (step_num + 1).ToString() + "/" + full_step_count.ToString(); 
                               s_info = "Выполнено " + op_base.get_op_name() + ", " + "итерация " +  st_iter;
                                 // An explicit launch string takes priority; otherwise the text
                                 // filled into the first input parameter is shown.
                                 if (str_exec != "")
                                   {
                                    f_info = "Выполнено " + op_base.get_op_name() + ",\r\n" + "Итерация " +  st_iter + "строка запуска:\"" + str_exec + "\"";
                                   }
                                 else
                                    {
                                    f_info = "Выполнено " + op_base.get_op_name() + ",\r\n" + "строка запуска:\"" + ad1.get_filled_text() + "\"";
                                    }
                               }
                              else
                                {
                                    // один запуск FRUNEXT
                                    s_info = "Выполнено " + op_base.get_op_name();
                                 if (str_exec != "")        
                                    {
                                    f_info = "Выполнено " + op_base.get_op_name() + ",\r\n" +  "строка запуска:\"" + str_exec + "\"";
                                    }
                                 else
                                    {
                                    f_info = "Выполнено " + op_base.get_op_name() + ",\r\n" + "строка запуска:\"" + ad1.get_filled_text() + "\"";
                                    }
                                }
                            }
                         else 
                          {
                        s_info = "Выполнено " + op_base.get_op_name() + ", \"" + st_dis + "\"";
                        f_info = "Выполнено " + op_base.get_op_name() + ",\r\n" + "входной файл:\"" + aa1 + "\"";
                          }                        
                         }
                         else
                         {

                       // The result name is chosen in this order: an explicitly set out_res_fname,
                       // then the step's entry in the result values, then a placeholder when that
                       // list is too short. If no name was set and no result values were read, the
                       // result name stays empty.
                       if (out_res_fname != "")
                           {
                            aa2 = out_res_fname;
                           }
                          else 
                            if (a2_explode != null)
                           {
                            if (a2_explode.Length > step_num)
                            {
                                aa2 = a2_explode[step_num]; 
                                }
                            else
                              {
                               aa2 = "<<имя не задано>>"; 
                              }
                           }
                         st_dir = get_short_st(aa2);
                         s_info = "Выполнено " + op_base.get_op_name() + ", \"" + st_dis; 
                       s_info += "\" ==> \"" + st_dir + "\"";

                        f_info = "Выполнено " + op_base.get_op_name() + ",\r\n" + "входной файл:\"" + aa1 + "\"\r\n"; 
                        f_info += "результат: \"" + aa2 + "\""; 
                         }

               this.ex_rule_id          = wc.get_curr_rule_id();
               this.ex_rule_name        = wc.get_curr_rule_name();
                clear_all(); 
                //
                        
        }

                /// <summary>
                /// Sets the result name that overrides the per-step result value in pre_log, so it
                /// must be called before logging.
                /// </summary>
                public void set_out_fname(string _v)
                 {
                  this.out_res_fname = _v; 
                 }

/////
     }
}
