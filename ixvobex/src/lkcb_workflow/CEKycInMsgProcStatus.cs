namespace lkcb_workflow
{
    public class CEKycInMsgProcStatus
    {
        public const uint KYC_IN_PROC_OK = 0;

        /// <summary>
        /// Bit flags. The comment beside each one says whether processing of the message continues
        /// or stops.
        /// </summary>
        public const uint KYC_IN_PROC_ERROR_MSG_LOAD = 1;           // сообщение не может быть загружено  - нет такого файла  - сообщение больше не будет обрабатываться
        public const uint KYC_IN_PROC_ERROR_SIG_ERROR = 2;          // сообщение не прошло контроль ЭЦП  - подлежит дальнейшей обработке
        public const uint KYC_IN_PROC_ERROR_SIG_MISSING = 4;        // сообщение не подписано нужным ЭЦП   - подлежит дальнейшей обработке
        public const uint KYC_IN_PROC_ERROR_UNKN_TRAN_FORMAT = 8;   // сообщение содержит ошибку в транспортном формате   - сообщение больше не будет обрабатываться

        public const uint KYC_IN_PROC_ERROR_UNCRYPT = 16;  // сообщение не может быть  расшифровать  - сообщение больше не будет обрабатываться
        public const uint KYC_IN_PROC_ERROR_ZIP_ERROR = 32;  // сообщение не может быть распакован   - сообщение больше не будет обрабатываться
        public const uint KYC_IN_PROC_ERROR_ES_FORMAT = 256;   // сообщение - ОЭС формат не распознан и не может быть продлена обработка


        /// <summary>
        /// метод определяет - является ли переданная ошибка критической
        /// с критической ошибкой при обработке файл помещается в каталог БРАК или ОБРАБОТАНО
        /// </summary>
        /// <param name="err_status"></param>
        /// <returns></returns>
        public static bool is_in_proc_error_critical(uint err_status)
        {
            // Only OK and each signature error on its own are non-critical. Any combined bit value
            // counts as critical, even two signature bits together.
            if (err_status == KYC_IN_PROC_OK)
            {
                return false;
            }

            if ( (err_status == KYC_IN_PROC_ERROR_SIG_ERROR) || (err_status == KYC_IN_PROC_ERROR_SIG_MISSING) )
            {
                return false;
            }

            return true;
        }



    }
}
