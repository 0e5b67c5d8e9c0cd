using System;

using Npgsql;
using System.Security.Cryptography.X509Certificates;


namespace ixvobex
{
    //  Класс описывающий права доступа к системе для пользователя
    class RCUserPermissions
    {
        // доступ к секции 5930-У
        protected bool is_5930_available = true;

        // доступ к секции 311 и 440
        protected bool is_311_440_available = true;

        // доступ к секции МПСО
        protected bool is_mpso_available = true;

        // доступ к валидатору 4512-У по GUI 
        protected bool is_4512gui_available = true;

        // доступ к валидатору 4512-У по базе данных
        protected bool is_4512base_available = true;

        // доступ к секции 1459
        protected bool is_1459_available = true;

        // доступ к формам КПП и КПУ
        protected bool is_kyc_available = true;

        // доступ к СМИ
        protected bool is_4936_available = true;

        // доступ к АЗВ 
        protected bool is_azv_available = true;

        // доступ к секции 5.5.0-У
        protected bool is_550_available = true;

        // доступ к секции Дельта
        protected bool is_delta_available = true;

        // объект синхронизации доступа к правам
        public RLocker locker = new RLocker("RCUserPermission");

        // идентификатор состояния прав
        protected Int64 _state_i;

        // конструктор по умолчанию
        public RCUserPermissions()
        {
            // Only the default constructor sets the state to 1; the copy constructor takes the
            // state from the source.
            _state_i = 1;
        }

        // конструктор создания копированием
        public RCUserPermissions(RCUserPermissions _other)
        {
            // Only some flags are copied. The 5930, 4936, AZV, 550 and Delta flags keep their
            // default of true.
            is_311_440_available = _other.is_311_440_available;
            is_mpso_available = _other.is_mpso_available;
            is_4512gui_available = _other.is_4512gui_available;
            is_4512base_available = _other.is_4512base_available;
            is_1459_available = _other.is_1459_available;
            is_kyc_available = _other.is_kyc_available;
            _state_i = _other._state_i;
        }

        // получение внутреннего состояния сущности
        public Int64 get_state()
        {
            return _state_i;
        }

        /// <summary>
        /// The 311 and 440 sections share one flag, so they are always granted or denied together.
        /// </summary>
        public bool is_311_avail()
        {
            return is_311_440_available;
        }

        public bool is_440_avail()
        {
            return is_311_440_available;
        }

        public bool is_1459_avail()
        {
            return is_1459_available;
        }

        public bool is_550_avail() 
        {
            return is_550_available;
        }

        public bool is_delta_avail()
        {
            return is_delta_available;
        }

        public bool is_4512gui_avail() 
        {
            return is_4512gui_available;
        }

        /// <summary>
        /// Access through the GUI validator also grants access to the database validator.
        /// </summary>
        public bool is_4512base_avail() 
        {
            return (is_4512gui_available || is_4512base_available);
        }

        /// <summary>
        /// Always false whatever the other flags are.
        /// </summary>
        public bool is_pif_avail()
        {
            return false;
        }

        public bool is_mpso_avail()
        {
            return is_mpso_available;
        }

        public bool is_kyc_avail()
        {
            return is_kyc_available;
        }

        // доступность функций П5
        public bool is_p5_features_enables()
        {
            // Always true whatever the other flags are.
            return true;
        }

        public bool is_4936_avail()
        {
            return is_4936_available;
        }

        public bool is_5930_avail()
        {
            return is_5930_available;
        }

        public bool is_azv_avail()
        {
            return is_azv_available;
        }
    }
}
