/*
 * Writes events as text lines into a per-day log file and periodically deletes old daily files.
 * The config is replaced under the same lock that log_event holds while writing, and trace-level
 * events are skipped unless trace mode is on. Failures while writing or cleaning up are not
 * thrown. Instead a RexLoggingException is constructed, which logs the error with disk logging
 * turned off.
 */
using System;
using System.Text;
using System.IO;

namespace ixvobex
{
    // объект лога - развязать его с классом событий по уровню
    class RLogger
    {
        protected RLocker    _lock;
        protected RLoggerConfig config;
        // раз в полчаса выполняется очистка каталога логов.
        // здесь хранится время последнего заполнения лога, чтобы избежать излишних вычислительных операций
        protected DateTime logger_last_routine_time = DateTime.Now;

        protected class RLoggerLock 
        {
            public RLoggerLock() { }
        }

        public RLogger(RLoggerConfig init_conf)
        {
            logger_last_routine_time = DateTime.Now;
            _lock = new RLocker(this.GetType().ToString());
            set_new_config(init_conf);
        }

        // можно грузить новый конфиг.
        public void set_new_config(RLoggerConfig conf1)
        {
            lock (_lock)
            {
                config = conf1;
            }
        }

        // вот тут мы очищаем если надо
        public void do_routines()
        {
            // Runs at most once every 30 minutes; because the time starts at construction, calls
            // in the first 30 minutes do nothing.
            if ((DateTime.Now - logger_last_routine_time).TotalMinutes > 30)
            {
                logger_last_routine_time = DateTime.Now;
            }
            else
                return;

            try
            {
                // Walks back 100 days from the retention limit, one file name per day. With a
                // depth of 5 it removes files dated 5 to 104 days ago, and older files are never
                // checked.
                DateTime back_depth_marker = DateTime.Now - new TimeSpan(this.config.get_day_depth, 0, 0, 0);
                for (int i = 0; i < 100; ++i)
                {
                    string check_f_name = config.get_log_dir() + config.get_short_log_name(back_depth_marker);
                    if (File.Exists(check_f_name))
                        File.Delete(check_f_name);
                    back_depth_marker -= new TimeSpan(1, 0, 0, 0);
                }
            }
            catch (Exception exc)
            {
                string short_mes = exc.Message;
                string long_mes = "При записи события в дисковый лог возникло исключение типа '" + exc.GetType().ToString() + "', текст '" + exc.Message + "'";
                // The exception is created and not thrown; its constructor does the logging.
                new RexLoggingException(short_mes, long_mes);
            }
        }

        public void log_event(REventBase evt)
        {
            lock (_lock)
            {
                try
                {
                    // The name comes from the current local date on every call, so writing moves
                    // to a new file when the date changes; the call also creates the logs
                    // directory once.
                    string full_f_name = config.get_full_log_f_name();

                    if (config.get_trace_mode == false && evt.get_level() == ELogLevel.UA_LOG_TRACE)
                        return;

                    StreamWriter str_writer = null;
                    if (!File.Exists(full_f_name))
                    {
                        str_writer = File.CreateText(full_f_name);
                    }
                    else
                    {
                        str_writer = new StreamWriter(full_f_name, true, Encoding.UTF8);
                    }

                    // сообщение себя
                    string mess = evt.get_long_message();

                    // компоненты события + строка
                    string s_date, s_thread, s_sys, s_result;

                    //Здесь учтем что время в событии хранится в UTC
                    s_date = evt.get_date_time().ToLocalTime().ToString();
                    // The managed thread id is padded to nine digits, so 12 becomes 000000012.
                    s_thread = System.Threading.Thread.CurrentThread.ManagedThreadId.ToString("000000000");
                    // этот номер должен быть до 10 знаков согласно требованиям
                    s_sys = s_thread + " ";
                    s_sys += REventBase.ELogLevelToStr(evt.get_level());
                    s_sys += " ";

                    //Здесь учтем что время в событии хранится в UTC
                    s_sys += REventBase.ELogTypeToStr(evt.get_type(), evt.get_date_time().ToLocalTime());
                    // Each line holds the local date and time, the thread id, the level, the type
                    // text and the long message, separated by spaces.
                    s_result = s_date + " " + s_sys + " " + mess;
                    str_writer.WriteLine(s_result);
                    // Closing after each event keeps the file from staying open between writes.
                    str_writer.Close();
                }
                catch (Exception exc)
                {
                    string short_mes = exc.Message;
                    string long_mes = "При записи события в дисковый лог возникло исключение типа '" + exc.GetType().ToString() + "', текст '" + exc.Message + "'";
                    new RexLoggingException(short_mes, long_mes);
                    return;
                }
            }
        }
    }
}
