/*
 * Writes a trace text to the log straight from the constructor with write_on_db cleared. The
 * two-argument form uses trace level instead of debug, and its bool only selects that overload.
 */
using System.Windows.Forms;


namespace ixvobex
{
    class REventTraceDisk : REvent
    {
        public static string blanc_str = "************************************************************************"; 
     //
      public REventTraceDisk(string full_info) : 
                    base(ELogLevel.UA_LOG_DEBUG, ELogType.UA_LOGT_SYSTEM, full_info, "")
        {
         write_on_db = false;
         log();
        }
      public REventTraceDisk(string full_info, bool trace_on) : 
                    base(ELogLevel.UA_LOG_TRACE, ELogType.UA_LOGT_SYSTEM, full_info, "")
        {
         write_on_db = false;
         log();
        }

     }
}
