/*
 * Turns an exception into an error-level system event and logs it as soon as it is constructed.
 */
using System;
using System.Windows.Forms;


namespace ixvobex
{
////////////////////////
    class REventException : REvent
    {

/////
          public REventException(Exception ex1) : 
                    base(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, "", "")
         {

            string short_st = ex1.Message; 
            // The short text keeps only the first 15 characters of the message, while the full
            // text keeps the whole message.
            if (short_st.Length > 15) short_st = short_st.Substring(0, 15); 

            this.s_info = "В процессе выполнения возникло исключение: " + short_st;
            this.f_info = "В процессе выполнения возникло исключение: " + ex1.Message;
            log(); 

         }

     }
}
