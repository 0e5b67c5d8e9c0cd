/*
 * Base event class. log() runs the pre_log hook, writes through the inherited logger when disk
 * output is enabled, and queues itself on the global event buffer when database output is enabled.
 * write_to_db inserts one s_events row whose id comes from a sequence, with the short and full
 * texts bound as parameters. Subclasses override pre_log to build their texts and write_to_db to
 * add columns or extra rows.
 */
using System;
using System.IO;

namespace ixvobex
{
    //главный "событийный" класс
    public class REvent : REventBase
    {
        /// <summary>
        /// Stays -1 until set_id assigns a stored row id.
        /// </summary>
        protected long id;
        protected bool is_loaded_from_db;

        //события по ссылке. переход по имени (с if'ом)
        public REvent __ex_ptr_next;

        //флаги записи событий на диск и в БД
        protected bool write_on_disk = true;
        protected bool write_on_db = true;

        /// <summary>
        /// Builds a warning: the short text carries only the exception message, the full text
        /// carries its whole ToString output.
        /// </summary>
        public REvent(Exception e123)
            : base(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM)
        {
            s_info = "Ошибка выполнения:" + e123.Message;
            f_info = "Ошибка выполнения:\r\n" + e123.ToString();
            __ex_ptr_next = null;

            id = -1;
            is_loaded_from_db = false;
        }

        /// <summary>
        /// Same as the exception constructor, but the short text names only the file part of the
        /// path and the full text the whole path.
        /// </summary>
        public REvent(Exception e123, String source_full_f_name)
            : base(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM)
        {
            s_info = "Ошибка выполнения, файл " + Path.GetFileName(source_full_f_name) + ":" + e123.Message;
            f_info = "Ошибка выполнения, файл " + source_full_f_name + ":\r\n" + e123.ToString();
            __ex_ptr_next = null;

            id = -1;
            is_loaded_from_db = false;
        }

        public REvent(ELogLevel lvl, ELogType e_type)
            : base(lvl, e_type)
        {
            __ex_ptr_next = null;

            id = -1;
            is_loaded_from_db = false;
        }

        public REvent(ELogLevel lvl, ELogType e_type, String short_info, String full_info = "")
            : base(lvl, e_type, short_info, full_info)
        {
            __ex_ptr_next = null;

            id = -1;
            is_loaded_from_db = false;
        }


        //после генерации события и перед выводом в лог...
        public virtual void pre_log()
        {
        }

        //устанавливает/заполняет контектные поля события
        public REvent set_context_params(RCWorkContext wc)
        {
            // Returns this so the call can be chained onto a constructor before log().
            ex_rule_id = wc.get_curr_rule_id();
            ex_rule_name = wc.get_curr_rule_name();
            return this;
        }

        /// <summary>
        /// Keeps the last 32 characters behind "..." when the argument is longer than 35. A
        /// 50-character path gives Substring(18), 32 characters, so the result is 35 long.
        /// </summary>
        protected String get_short_st(String f_arg)
        {
            String s = "";
            int mx_l = 35;
            if (f_arg.Length > mx_l)
            {
                s = "..." + f_arg.Substring(f_arg.Length - mx_l + 3);
            }
            else
            {
                s = f_arg;
            }
            return s;
        }

        //заносит событие в лог
        public override void log()
        {
            // pre_log runs first so the texts and context fields are filled before either output,
            // and it runs even when both outputs are disabled.
            pre_log();
            if (write_on_disk)
            {
                base.log();
            }

            if (write_on_db)
            {
                to_db();
            }
        }

        //флаг записи событий на диск
        public void disable_disk_logging()
        {
            write_on_disk = false;
        }

        //флаг записи событий в бд
        public void disable_db_logging()
        {
            write_on_db = false;
        }


        protected void to_db()
        {
            // The database write is deferred to the buffer; with no buffer set, the event gets no
            // database record.
            if (TrGlobal.ebuffer != null)
                TrGlobal.ebuffer.append_event(this);
        }

        public void set_tag_form_id(int new_tag_id)
        {
            ex_tag_id = new_tag_id;
        }

        public override long get_id()
        {
            return id;
        }

        public void set_id(long new_id)
        {
            id = new_id;
        }

        //switch to true if to write event to DB anyway
        public virtual bool force_write_db()
        {
            return false;
        }

        /// <summary>
        /// Null texts become "" before binding. The tag id is written through IntOrNull with -1 as
        /// its second argument.
        /// </summary>
        public virtual long write_to_db(PsDb db_conn)
        {
            long my_new_id = db_conn.get_seq_and_incr("s_events_evt_id_seq");

            if (s_info == null)
                s_info = "";
            if (f_info == null)
                f_info = "";

            force_write_db();

            bool with_sync_ = true;
            // Sync is passed only while the application is not stopping.
            if (TrGlobal.app_stater.is_to_stop()) with_sync_ = false;

            db_conn.do_command_query_par("INSERT INTO s_events(evt_id, evt_time, id_cat, id_lvl, id_usr, usr_name, id_rule, rule_name, info_short, info_long, tag_id) " +
                "VALUES( " + my_new_id.ToString() + "," + sql_utils.DateTime_ToSqlDateTimeStr(t_stamp) + ","
                + ELogTypeToIntStr(l_type) + "," + ELogLevelToIntStr(l_lvl) + ","
                + sql_utils.IntOrNull(ex_user_id) + "," + sql_utils.StrOrNull(ex_user_name) + ","
                + sql_utils.IntOrNull(ex_rule_id) + "," + sql_utils.StrOrNull(ex_rule_name)
                + ",:param01,:param02," + sql_utils.IntOrNull(ex_tag_id, -1) + ")", new String[] { s_info, f_info }, true, with_sync_);
            return my_new_id;
        }
    }
}
