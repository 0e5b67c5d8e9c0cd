namespace ixvobex
{
    class RCWorkBalancing
    {
        ///текущая оценка времени выполнения запроса
        protected static double t_iter_average_s = 20.0;

        //текущая оценка лимита жизни запроса (не требует обновление до скачек t_iter_average_s)
        protected static double t_req_life_time_s = 9.0 * t_iter_average_s;

        /// <summary>
        /// Approximately 1/60. For example, the default lifetime (180 + 20) × sec_to_min ≈ 3.33
        /// min.
        /// </summary>
        private const double sec_to_min = 0.0166666;

        /// <summary>
        /// через какое время прерывать запрос... (мин)
        /// а также время ожидания обработки
        /// </summary>
        /// <returns></returns>
        public static double get_req_life_waitable_min()
        {
            return ( t_req_life_time_s + 20.0 ) * sec_to_min;
        }
        public static double get_req_life_min()
        {
            return t_req_life_time_s * sec_to_min;
        }

        /// <summary>
        /// сколько времени займет обработка одного запроса (усредненно по текущей работе)
        /// </summary>
        /// <returns></returns>
        public static double get_iter_sec()
        {
            return t_iter_average_s;
        }

        public static double get_context_max_lifetime_min()
        {
            return 3.0;
        }

    }
}
