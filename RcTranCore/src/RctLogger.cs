/*
 * Writes log lines to System.Diagnostics.Trace, each made of a local timestamp, a level word and
 * the text. The public methods only choose the level and build the text, and all of them end in
 * Write.
 */
using System;
using System.Diagnostics;

namespace RcTranCore
{
    /// <summary>
    /// Журнал работы библиотеки (через System.Diagnostics.Trace).
    /// critical - ошибка, после которой работа с БД невозможна (например, нет подключения).
    /// </summary>
    public static class RctLogger
    {
        public static void Error(bool critical, string message, Exception e)
        {
            // With an exception, its message and stack trace follow the text after a colon and a
            // newline; with null, only the text is written.
            Error(critical, message + (e == null ? "" : ": " + e.Message + "\n" + e.StackTrace));
        }

        public static void Error(bool critical, string message)
        {
            // critical only changes the level word, from ERROR to FATAL.
            Write(critical ? "FATAL" : "ERROR", message);
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Debug(string message)
        {
            Write("DEBUG", message);
        }

        private static void Write(string level, string message)
        {
            Trace.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}");
        }
    }
}
