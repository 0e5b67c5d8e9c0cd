/*
 * Holds the common data of a log event: level, type, short and full text, a UTC time stamp, rule
 * and user fields, and an exchange tag. Static helpers turn levels and types into text, and log()
 * hands the event to the global logger when one exists. The constructors set the type from the
 * program mode, whatever type is passed in.
 */
using System;
using System.Windows.Forms;
using Npgsql;

namespace ixvobex
{
    public class REventBase
    {
        protected ELogType l_type;

        protected ELogLevel l_lvl;
        protected string s_info;  //forced failback - subst_str

        protected string f_info;
        protected string ex_rule_name;
        protected string ex_user_name;
        protected int ex_rule_id;
        protected int ex_user_id;
        protected DateTime t_stamp;

        /// <summary>
        /// Any level not listed gives "-----".
        /// </summary>
        public static string ELogLevelToStr(ELogLevel l)
        {
            switch (l)
            {
                case ELogLevel.UA_LOG_DEBUG: return "DEBUG";
                case ELogLevel.UA_LOG_INFO: return "INFO";
                case ELogLevel.UA_LOG_WARN: return "WARN";
                case ELogLevel.UA_LOG_ERROR: return "ERROR";
                case ELogLevel.UA_LOG_TRACE: return "TRACE";
            }
            return "-----";
        }

        /// <summary>
        /// While this is MinValue, ELogTypeToStr never uses the SERVICE label.
        /// </summary>
        public static DateTime db_serv_dt = DateTime.MinValue;
        /// <summary>
        /// In the client, once db_serv_dt is set, type 0 stamped after it reads SERVICE; everything
        /// else reads SYSTEM for type 0. USER maps to "USER", and any other type gives an empty
        /// string.
        /// </summary>
        public static string ELogTypeToStr(ELogType t, DateTime _t_stamp)
        {
            if ((TrGlobal.app_type == RCollProgType.RC_TYPE_SC_CLIENT) && (db_serv_dt != DateTime.MinValue) && (_t_stamp > db_serv_dt))
            {
                if ((int)t == 0) return "SERVICE";
                if (t == ELogType.UA_LOGT_USER) return "USER";
            }
            else
            {
                if ((int)t == 0) return "SYSTEM";
                if (t == ELogType.UA_LOGT_USER) return "USER";
            }

            return "";
        }

        public static string ELogLevelToIntStr(ELogLevel l)
        {
            return ((Int32)l).ToString();
        }

        public static string ELogTypeToIntStr(ELogType t)
        {
            return ((Int32)t).ToString();
        }

        protected int ex_tag_id = -1; //exchange-data-tag - механизм однострочной транспортировки нескольких целочисленных значений

        protected REventBase()
        {

        }

        /// <summary>
        /// Copies every field one by one. Strings are shared, which is harmless because they are
        /// immutable.
        /// </summary>
        protected REventBase(REventBase _other)
        {
            this.l_lvl = _other.l_lvl;
            this.l_type = _other.l_type;

            this.s_info = _other.s_info;
            this.f_info = _other.f_info;

            this.t_stamp = _other.t_stamp;

            this.ex_rule_name = _other.ex_rule_name;
            this.ex_user_name = _other.ex_user_name;
            this.ex_rule_id = _other.ex_rule_id;
            this.ex_user_id = _other.ex_user_id;

            this.ex_tag_id = _other.ex_tag_id;
        }

        protected REventBase(ELogLevel lvl, ELogType e_type)
        {
            // The e_type argument is overwritten: the service always logs SYSTEM and every other
            // mode logs USER.
            if (TrGlobal.app_type == RCollProgType.RC_TYPE_SC_SERVICE)
            {
                e_type = ELogType.UA_LOGT_SYSTEM;
            }
            else
            {
                e_type = ELogType.UA_LOGT_USER;
            }

            this.l_lvl = lvl;
            this.l_type = e_type;

            this.s_info = "";
            this.f_info = "";
            this.t_stamp = DateTime.UtcNow;

            this.ex_rule_name = "";
            this.ex_user_name = "";
            this.ex_rule_id = -1;
            this.ex_user_id = -1;

            this.ex_tag_id = -1;
        }

        protected REventBase(ELogLevel lvl, ELogType e_type, string short_info, string full_info = "")
        {
            if (TrGlobal.app_type == RCollProgType.RC_TYPE_SC_SERVICE)
            {
                e_type = ELogType.UA_LOGT_SYSTEM;
            }
            else
            {
                e_type = ELogType.UA_LOGT_USER;
            }

            this.l_lvl = lvl;
            this.l_type = e_type;

            this.s_info = short_info;

            // An empty full text falls back to the short text, so get_long_message never returns
            // an empty string for a non-empty short one. Unlike the two-argument constructor,
            // ex_rule_id and ex_user_id stay 0 here.
            if (full_info == "")
            {
                this.f_info = short_info;
            }
            else
            {
                this.f_info = full_info;
            }

            t_stamp = DateTime.UtcNow;
            this.ex_rule_name = "";
            this.ex_user_name = "";
        }

        /// <summary>
        /// The base event has no stored id and returns -1; subclasses can override this.
        /// </summary>
        public virtual Int64 get_id()
        {
            return -1;
        }

        public ELogLevel get_level()
        {
            return l_lvl;
        }

        public ELogType get_type()
        {
            return l_type;
        }

        public DateTime get_date_time()
        {
            return t_stamp;
        }

        public string get_short_message()
        {
            return s_info;
        }

        public string get_long_message()
        {
            return f_info;
        }

        /// <summary>
        /// Without a global logger the event is dropped silently.
        /// </summary>
        public virtual void log()
        {
            if (TrGlobal.logger != null)
            {
                TrGlobal.logger.log_event(this);
            }
        }
    }
}
