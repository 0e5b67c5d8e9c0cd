/*
 * Lightweight event record for display that holds plain values and no links to operation or
 * context objects. It is built either from an existing event, whose id is prefixed to the short
 * text, or from one row of an event query. It then offers formatted text, flag tests and a
 * background colour chosen by log level.
 */
using System;
using System.Windows.Forms;
using System.Drawing; 

using Npgsql; 
// 
namespace ixvobex
{
    class REventMini : REventBase   
    {
     // короткая версия события - без ссылок на обьекты
     protected uint   flag = 0;  
     protected bool   is_gray = false; 
     protected long id = -1; 
     public  REventMini __ex_ptr_next_mini; 
     public  string st_guid = ""; 

         public  REventMini(REventBase evb, bool _is_gray) : base(evb)
              {
                is_gray = _is_gray;           
                id = evb.get_id(); 

                // The id is written into the short text as "[id] ", for example "[42] text". An id
                // of -1 makes the constructor throw RexBaseException.
                s_info = "[" + id.ToString() + "] " + s_info; 

                    if (id == -1)
                    {
                     throw new RexBaseException("REventMini - создание обьекта без id", true, false);
                    }
                //
               __ex_ptr_next_mini  = null; 
              }
////
         public  REventMini(NpgsqlDataReader reader) 
              { 
              this.is_gray               =  false; 
               __ex_ptr_next_mini        =  null;

               this.t_stamp          =  (DateTime)reader["evt_time"]; 

                // The stored time is converted to local time before it is displayed.
                t_stamp              =  t_stamp.ToLocalTime();
               
               this.id               = (long)reader["evt_id"]; 

               this.l_lvl            = (ELogLevel)reader["id_lvl"]; 
               this.l_type           = (ELogType)reader["id_cat"]; 
               this.ex_rule_name     = ""; 
               this.ex_user_name     = ""; 
               
                if (reader["usr_name"] is string) ex_user_name = (string)reader["usr_name"]; 
                if (reader["rule_name"] is string) ex_rule_name = (string)reader["rule_name"]; 
                // User and rule names are taken only when the column holds a string, so a database
                // null leaves them empty. req_guid is skipped when it is DBNull.
                if (reader["req_guid"] != DBNull.Value) st_guid = reader["req_guid"] as string; 
                //
               this.s_info         = reader["info_short"].ToString();
               this.f_info         = reader["info_long"].ToString();
               // The flags column must box an int, which is then cast to uint for the bit tests in
               // check_ex_evt_flags.
               this.flag           = (uint)(int)reader["flags"]; 
//
              }
////
////
          public string get_short_log_str()
           {
           // Produces, for example, "14:05:09: [ОШИБКА] text" for an error. Warnings get their own
           // marker and other levels get none.
           string st_t = t_stamp.ToString("HH:mm:ss"); 
           st_t += ": "; 
           if (l_lvl == ELogLevel.UA_LOG_ERROR) st_t += "[ОШИБКА] ";
           if (l_lvl == ELogLevel.UA_LOG_WARN) st_t += "[ПРЕДУПРЕЖДЕНИЕ] ";    
          st_t += this.s_info; 
           return st_t; 
           }

          public bool get_is_gray()
           {
            return this.is_gray; 
           }
          
       // проверка флага 
         public bool check_ex_evt_flags(uint _flg)
           {
               // Returns true if any requested bit is also set, for example flag 3 with _flg 2.
               // The file-error events write flags 2 and 1 to the events table.
               if ((this.flag & _flg)> 0) return true; 
                return false;
           }
////
////
         public override long get_id()
          {
           return id; 
          }
////
////
         public string get_disp_rule_name()
          {
           return ex_rule_name; 
          }
         //
         public string get_disp_usr_name()
           {
           return  ex_user_name; 
           }

        /// <summary>
        /// Returns true only when a level-specific colour was chosen, for an error or a warning;
        /// otherwise new_colour is the system window colour.
        /// </summary>
        public bool get_back_evt_colour(out Color new_colour)
          {
           new_colour = SystemColors.Window; 
           if (this.l_lvl == ELogLevel.UA_LOG_ERROR)
             {
              new_colour = Color.LightSalmon; 
              return true; 
             }
          if (this.l_lvl == ELogLevel.UA_LOG_WARN)
             {
              new_colour = Color.Moccasin; 
              return true; 
             }
          return false; 
          }
    }
}
