/*
 * Builds a database query error from the caught exception and the query text; the base constructor
 * switches the database state off, and the messages are flushed once both are set.
 */
using System;

namespace ixvobex
{
    // Ошибка выполнения запроса к БД
    class RexDbQueryException : RexDbException
    {
        public RexDbQueryException(string q_str, PsDb db, Exception ex)
            : base(true, ex.Message)
        {
            string err_code = "";

            // An empty code string selects the shorter messages, which leave out the error code.
            err_code = sql_utils.get_err_string_by_exc(ex);
            if (err_code != "")
            {
                short_message = "Ошибка выполнения sql запроса: " + err_code;
                long_message = "Ошибка выполнения sql запроса:\r\n    Код ошибки: " + err_code + "\r\n" +
                                "    Текст исключения: " + ex.Message + "\r\n" +
                                "     Текст запроса: " + q_str;
            }
            else
            {
                short_message = "Ошибка выполнения sql запроса...";
                long_message = "Ошибка выполнения sql запроса:\r\n     Текст исключения: " + ex.Message + "\r\n" +
                                "     Текст запроса: " + q_str;
            }

            // Needed here because the protected base constructor does not flush.
            flush();
        }
    }
}
