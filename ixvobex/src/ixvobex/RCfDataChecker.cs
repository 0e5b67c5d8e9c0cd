/*
 * Validates configuration and contact records before saving by comparing them with the lists given
 * to the constructor. Those lists are held by reference. The signa checks report their message
 * through a ref or out parameter and compare names case-insensitively under the current culture.
 * The w checks report through last_error, read afterwards with get_last_err_string, and compare
 * with the ordinal == operator. Each uniqueness check skips the entry whose id equals the record's
 * own id, so an edited record does not clash with itself.
 */
using System;

namespace ixvobex
{
    public class RCfDataChecker
    {
        protected RCRule[] rules_in_list;
        protected RCRule[] rules_out_list;
        protected RCWerbaContact[] w_contacts;
        protected RCWerbaConf[] w_confs;
        protected RCSignaContact[] s_contacts;
        protected RCSignaConf[] s_confs;

        /// <summary>
        /// Only failures write this field and nothing clears it, so after a successful check it
        /// still holds the previous failure's message.
        /// </summary>
        protected string last_error = "";

        public RCfDataChecker(RCRule[] _rules_in_list, RCRule[] _rules_out_list, RCWerbaContact[] _w_contacts,
            RCWerbaConf[] _w_confs, RCSignaContact[] _s_contacts, RCSignaConf[] _s_confs)
        {
            rules_in_list = _rules_in_list;
            rules_out_list = _rules_out_list;
            w_contacts = _w_contacts;
            w_confs = _w_confs;
            s_contacts = _s_contacts;
            s_confs = _s_confs;
        }

        #region SIGNA-CONF
        /// <summary>
        /// A null list accepts any configuration, and err_msg is left untouched on success.
        /// Example: editing id 5 named "Main" fails while id 7 is named "MAIN"; id 5 on its own
        /// passes whatever its name.
        /// </summary>
        public bool check_signa_conf(RCSignaConf _sc, ref string err_msg)
        {
            if (s_confs == null)
                return true;
            for (int i = 0; i < s_confs.Length; ++i)
            {
                if (s_confs[i].get_id() != _sc.get_id() && String.Equals(_sc.get_name(), s_confs[i].get_name(),
                        StringComparison.CurrentCultureIgnoreCase))
                {
                    err_msg = "В БД RCollector уже есть конфигурация с таким-же именем!";
                    return false;
                }
            }
            return true;
        }
        #endregion


        #region SIGNA-CONTACT
        public bool check_signa_contact(RCSignaContact _sc, out string err_msg)
        {
            err_msg = "";
            // A certificate made only of whitespace counts as empty. This check runs before the
            // null-list shortcut, so it applies even when no contacts are loaded.
            if (_sc.get_cert().Trim() == "")
            {
                err_msg = "Поле-'сертификат' должно быть заполнено!";
                return false;
            }

            if (s_contacts == null)
                return true;
            for (int i = 0; i < s_contacts.Length; ++i)
            {
                if (s_contacts[i].get_id() != _sc.get_id() && String.Equals(_sc.get_name(), s_contacts[i].get_name(),
                        StringComparison.CurrentCultureIgnoreCase))
                {
                    err_msg = "В БД RCollector уже есть абонент с таким-же именем!";
                    return false;
                }
            }
            return true;
        }
        #endregion

        #region WCONF
        /// <summary>
        /// The length is checked first, then every configuration other than except_id is compared.
        /// With -1, which no configuration has, all of them are compared.
        /// </summary>
        public bool check_wconf_serie_number(string ser_numb, long except_id)
        {
            bool ret = true;
            // Only the length is checked here, not whether the characters are digits, so "12AB56"
            // passes this step.
            if (ser_numb.Length != 6)
            {
                set_last_error_st("серия должна состоять из 6 цифр");
                return false;
            }
            // w_confs is indexed without a null check, so the list must not be null.
            for (int i = 0; i < w_confs.Length; ++i)
            {
                // The loop does not stop at the first match; a clash with any other entry makes
                // the result false.
                if (w_confs[i].get_id() != except_id && w_confs[i].get_ser_number_st() == ser_numb)
                    ret = false;
            }
            if (!ret)
            {
                set_last_error_st("конфигурация СКЗИ с аналогичным номером серии уже существует с системе");
                return false;
            }
            return ret;
        }
        #endregion

        #region WCONTACTS

        /// <summary>
        /// The name comparison is ordinal and case-sensitive, unlike the signa checks. With the
        /// default except_id of -1, which no contact has, every contact is compared.
        /// </summary>
        public bool check_wcontact_name(string c_name, long except_id = -1)
        {
            bool ret = true;

            // w_contacts is indexed without a null check, so it must not be null.
            for (int i = 0; i < w_contacts.Length; ++i)
            {
                if (w_contacts[i].get_id() != except_id && w_contacts[i].get_name() == c_name)
                    ret = false;
            }
            if (!ret)
            {
                set_last_error_st("Контакт с аналогичным псевдонимом уже существует с системе");
                return false;
            }
            return ret;
        }

        /// <summary>
        /// Keys shorter than 12 characters fail, and longer ones pass this test. The key is split
        /// by position into characters 0-3, 4-9 and 10 onward. Only the middle six are compared,
        /// against the serie number of the configuration whose id is parent_id. Example:
        /// "123456789012" gives "567890". With parent_id -1, or no configuration with that id, an
        /// all-digit key passes.
        /// </summary>
        public bool check_wcontact_sgn_key(string c_sgn_key, long parent_id = -1)
        {
            string books_id = "";
            string ser_id = "";
            string user_id = "";

            if (c_sgn_key.Length < 12)
            {
                set_last_error_st("длина ключа подписи должна быть 12 символов");
                return false;
            }

            for (int i = 0; i < c_sgn_key.Length; ++i)
            {
                // Char.IsDigit accepts any Unicode decimal digit, not only ASCII 0-9.
                if (!Char.IsDigit(c_sgn_key[i]))
                {
                    set_last_error_st("ключ подписи должен состоять только из цифр");
                    return false;
                }

                if (i < 4)
                    books_id += c_sgn_key[i];
                if (i >= 4 && i < 10)
                    ser_id += c_sgn_key[i];
                if (i >= 10)
                    user_id += c_sgn_key[i];
            }

            if (parent_id > -1)
            {
                long cur_id = parent_id;
                for (int i = 0; i < w_confs.Length; ++i)
                {
                    if (cur_id == w_confs[i].get_id() && w_confs[i].get_ser_number_st() != ser_id)
                    {
                        set_last_error_st("Несовпадение номера серии в ключе подписи");
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Works like the signature key check with a 10-character minimum. At exactly 10 characters
        /// the part from index 10 is empty, and the serie part is still characters 4-9.
        /// </summary>
        public bool check_wcontact_en_key(string c_en_key, long parent_id = -1)
        {
            string books_id = "";
            string ser_id = "";
            string user_id = "";

            if (c_en_key.Length < 10)
            {
                set_last_error_st("длина ключа шифрования должна быть 10 символов");
                return false;
            }

            for (int i = 0; i < c_en_key.Length; ++i)
            {
                if (!Char.IsDigit(c_en_key[i]))
                {
                    set_last_error_st("ключ шифрования должен состоять только из цифр");
                    return false;
                }

                if (i < 4)
                    books_id += c_en_key[i];
                if (i >= 4 && i < 10)
                    ser_id += c_en_key[i];
                if (i >= 10)
                    user_id += c_en_key[i];
            }

            if (parent_id > -1)
            {
                long cur_id = parent_id;
                for (int i = 0; i < w_confs.Length; ++i)
                {
                    if (cur_id == w_confs[i].get_id() && w_confs[i].get_ser_number_st() != ser_id)
                    {
                        set_last_error_st("Несовпадение номера серии в ключе шифрования");
                        return false;
                    }
                }
            }
            return true;
        }
        #endregion

        /// <summary>
        /// Same pattern as check_wcontact_name. The comparison is case-sensitive, and with -1 every
        /// configuration is compared.
        /// </summary>
        public bool check_wconf_serie_name(string ser_name, long except_id = -1)
        {
            bool ret = true;
            // w_confs must not be null here either.
            for (int i = 0; i < w_confs.Length; ++i)
            {
                if (w_confs[i].get_id() != except_id && w_confs[i].get_name() == ser_name)
                    ret = false;
            }
            if (!ret)
            {
                set_last_error_st("конфигурация СКЗИ с аналогичным псевдонимом уже существует с системе");
                return false;
            }
            return ret;
        }

        /// <summary>
        /// Accepts any value, including null or an empty string; check_wconf_path_to_secret does
        /// the same.
        /// </summary>
        public bool check_wconf_path_to_base(string p_base)
        {
            return true;
        }

        public bool check_wconf_path_to_secret(string p_secret)
        {
            return true;
        }

        protected void set_last_error_st(string _err_st)
        {
            last_error = _err_st;
        }

        public string get_last_err_string()
        {
            return last_error;
        }
    }
}
