/*
 * Holds per-session data: a subdirectory, a session date and three long values. Each value is
 * fetched from RCStrProcessor.sget_ird_val by index 0 to 2 on first request, parsed and kept for
 * later calls.
 */
using System;

namespace ixvobex
{
    public class RCTempCashStore
    {
        /// <summary>
        /// Zero marks a value not yet computed, so a result that parses to 0 is fetched again on
        /// every call.
        /// </summary>
        private long _ird0 = 0;                // внутренние переменные 0
        private long _ird1 = 0;                // внутренние переменные 1
        private long _ird2 = 0;                // внутренние переменные 2
        private string sub_dir = "";           // поддиректория для сессии
        private DateTime dt_now = DateTime.MinValue;     // текущая дата для сессии

        public RCTempCashStore(string _sub_dir, DateTime _dt_now)
        {
            sub_dir = _sub_dir;
            dt_now = _dt_now;
        }

        // запрос значений встроенных переменных
        public string get_ird_val(int cnt, RCWorkContext wc, string f_specs="")
        {
            long llres = 0;
            // Any cnt outside 0 to 2 matches no branch and yields "0".
            if (cnt == 0)
            {
                if (_ird0 == 0)
                {
                    // long.Parse throws if the returned string is not an integer.
                    _ird0 = long.Parse(RCStrProcessor.sget_ird_val(wc, 0)); // разовый расчет для переменной ird_Val_0
                }
                llres = _ird0;
            }
            if (cnt == 1)
            {
                if (_ird1 == 0)
                {
                    _ird1 = long.Parse(RCStrProcessor.sget_ird_val(wc, 1)); // разовый расчет для переменной ird_Val_1
                }
                llres = _ird1;
            }
            if (cnt == 2)
            {
                if (_ird2 == 0)
                {
                    _ird2 = long.Parse(RCStrProcessor.sget_ird_val(wc, 2)); // разовый расчет для переменной ird_Val_2
                }
                llres = _ird2;
            }
            // f_specs is a numeric format string, so "D5" turns 42 into "00042".
            if (f_specs!="") return llres.ToString(f_specs);
            return llres.ToString();
        }

        public string get_sub_dir()
        {
            return sub_dir;
        }

        public DateTime get_dt_now()
        {
            return dt_now;
        }
    }
}
