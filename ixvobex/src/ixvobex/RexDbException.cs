namespace ixvobex
{
    class RexDbException : RexBaseException
    {
        /// <summary>
        /// With reset_s set, the database is marked off before the message is flushed.
        /// </summary>
        public RexDbException(bool reset_s, string _short_mess, string _long_mess)
            : base("Ошибка выполнения запроса к БД: " + _short_mess, _long_mess, true, true)
        {
            if (reset_s)
                TrGlobal.app_stater.set_db_off();
            flush();
        }

        /// <summary>
        /// Logs nothing and skips flush so a derived class can set its own messages and flush them
        /// itself.
        /// </summary>
        protected RexDbException(bool reset_s, string _short_mess): base ("Ошибка выполнения запроса к БД: " + _short_mess, "", true, true)
        {
            if (reset_s)
                TrGlobal.app_stater.set_db_off();
        }
    }
}
