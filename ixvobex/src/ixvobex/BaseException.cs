using System;
using System.Collections.Generic;



namespace ixvobex
{
    // базовый класс для всех исключений. при конструировании исключения все 
    // данные записываются в журнал.
    class RexBaseException : Exception
    {
        // примеры свойств, которые хотелось бы сохранить
        protected string short_message;
        protected string long_message;

        // если установить значение false в конструкторе - событие не будет записано в лог
        bool write_on_disk;

        // флаг говорит, что ошибка была уже записана в лог
        bool was_flushed;

        //---------------------------------------------------------------------
        /*  Конструктор запишет в лог сообщение о создании сообщения в качестве
            ошибочного. Не следует создавать объекты ошибок для нормальной работы        */
        public RexBaseException( string _short_mess, string _long_mess, bool _write_on_disk = true, bool delayed_logic = false) : base( _short_mess )
        {
            was_flushed     = false;
            write_on_disk   = _write_on_disk;
            short_message   = _short_mess;
            long_message    = _long_mess;
            // An empty long text falls back to the short one, so the log never gets an empty
            // detail line.
            if( long_message == "" )
                long_message = short_message;
            // With delayed logging nothing is written here; the caller has to call flush or
            // flush_once later.
            if (!delayed_logic)
            {
                // запишем в лог как событие
                REvent _evt = new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, "Ошибка выполнения: " + _short_mess, "Ошибка выполнения: " + _long_mess);
                if (!write_on_disk)
                    _evt.disable_disk_logging();
                _evt.log();
            }
        }

        //---------------------------------------------------------------------
        public  RexBaseException(Exception exc) : base( exc.Message, exc )
        {
            was_flushed     = false;
            write_on_disk   = true;

            short_message   = exc.Message;
            // The short text is made single-line and cut to 80 characters plus "...", e.g. a
            // 100-character message is logged as its first 80 characters followed by the ellipsis.
            short_message   = short_message.Replace("\r\n", " ");
            if( short_message.Length > 80 )
            {
                short_message = short_message.Remove(80);
                short_message += "...";
            }
            // The long text is the full exception string, stack trace included, while the short
            // one stays readable in a list.
            long_message    = exc.ToString();

            // запишем в лог как событие
            REvent _evt = new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, "Ошибка выполнения: " + short_message, "Ошибка выполнения: " + long_message);
            if( !write_on_disk )
                _evt.disable_disk_logging();
            _evt.log();
        }

        //---------------------------------------------------------------------
        // конструктор задержванного логирования
        public RexBaseException(string _short_mess, bool _write_on_disk = true, bool delayed_logic = false) : base(_short_mess)
        {
            was_flushed     = false;
            write_on_disk   = _write_on_disk;
            short_message   = _short_mess;
            long_message    = _short_mess;
            if (!delayed_logic)
            {
                // запишем в лог как событие
                REvent _evt = new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, "Ошибка выполнения: " + short_message, "Ошибка выполнения: " + long_message);
                if (!write_on_disk)
                    _evt.disable_disk_logging();
                _evt.log();
            }
        }

        //---------------------------------------------------------------------
        // если конструктор был создан с задержанным логгированием
        public void flush()
        {
            // Every call writes a new log entry; flush_once is the guard against logging the same
            // error twice.
            REvent _evt = new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, "Ошибка выполнения: " + short_message, "Ошибка выполнения: " + long_message);
            if (!write_on_disk)
                _evt.disable_disk_logging();
            _evt.log();
            was_flushed = true;
        }

        //---------------------------------------------------------------------
        public void flush_once()
        {
            if (!was_flushed)
                flush();
            was_flushed = true;
        }

        //---------------------------------------------------------------------
        public string get_long_message()
        {
            return long_message;
        }
        //-------------- конец класса RexBaseException ------------------------



    }

    // типованая ошибка для случая если журнал не смог записать данные
    class RexLoggingException : RexBaseException
    {
        /// <summary>
        /// Disk writing is turned off so that a failure of the disk log does not try to write to
        /// the disk log again.
        /// </summary>
        public RexLoggingException(string _short_mess, string _long_mess) : base(_short_mess, _long_mess, false, false) { }
    }
}
