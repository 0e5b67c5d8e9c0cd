using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using Npgsql;

namespace ixvobex
{
    /// <summary>
    /// Фабрика, хранящая и взаимодействующая с объектами в БД, для типа документов 4936 Формат РОСФИНМОНИТОРИНГ
    /// </summary>
    class Doc4936DbFactory
    {
        protected PsDb db_conn = null;  //Коннект для работы с БД
        private RC4936Config f_config=null;  //Конфигурация индексов и лимитов для ТФ

        public Doc4936DbFactory(PsDb _db_conn, EDocIOType _io_type)
        {
            this.db_conn = _db_conn;
            this.io_type = _io_type;

            if (_db_conn != null)
                f_config = new RCLocalDbConfig(_db_conn).get_current_4936_config();
        }

        /// <summary>
        /// Операция Вх. отчет или исходящий (в ТФ есть разница)
        /// </summary>
        protected EDocIOType io_type = EDocIOType.DOC_IN;

        /// <summary>
        /// Проверка что в отсортированном имени файла (нумерация не изменилась - язык файла не изменился)
        /// </summary>
        /// <param name="prev_short_f_name"></param>
        /// <param name="curr_short_f_name"></param>
        public static bool check_4936_sorted_name_changed(string prev_short_f_name, string curr_short_f_name)
        {
            // Names shorter than 34 characters cannot be compared by position, so they are
            // reported as changed rather than risking Substring exceptions.
            if (prev_short_f_name.Length < 34 || curr_short_f_name.Length<34)
                return true;

            // Names of different length come from different naming layouts, so they always count
            // as changed.
            if (prev_short_f_name.Length != curr_short_f_name.Length)
                return true;

            // A 34-character name: only the first 31 characters are compared, after dropping the
            // two characters at index 9 that do not affect the sort order.
            if (prev_short_f_name.Length == 34)
            {
                //ТФ создан в 4.12 версии
                string p1 = prev_short_f_name.Substring(0, 31);
                string c1 = curr_short_f_name.Substring(0, 31);
                //убрать признак он влияет на сортировку
                string p2 = p1.Remove(9, 2);
                string c2 = c1.Remove(9, 2);
                // For example, if two names differ only at index 9 or 10, or only after index 31,
                // the result is "not changed".
                if (p2 != c2)
                {
                    return true;
                }
                return false;
            }
            else if (prev_short_f_name.Length == 37)
            {
                //ТФ создан в 4.13 версии
                if ((prev_short_f_name.Substring(0, 32)) != (curr_short_f_name.Substring(0, 32)))
                {
                    return true;
                }
                return false;
            }

            // Any other length of at least 34, such as 35, 36 or 38, is treated as changed.
            return true;
        }       

        /// <summary>
        /// Проверка что префикс состоит только из букв и цифр
        /// </summary>
        private static bool check_pref_chars(string arch_pref)
        {
            foreach (char c in arch_pref)
            {
                if (!Char.IsLetterOrDigit(c))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Установка текущего значения индекса для файла. Например: инициализация утром. Внимание префикс может включать признак суффикса(пробел или подчеркивание) - учитывай это)
        /// //Не проверяем используется ли префикс
        /// </summary>
        /// <param name="arch_pref">Префикс архива ТФ</param>
        /// <param name="new_val">Новое значение</param>
        /// <param name="is_niner">Значение 9NN вместо NNN</param>
        /// <param name="err_msg">Сообщение ошибки</param>
        public bool update_val_counter_today(string arch_pref, int new_val, bool is_niner, out string err_msg)
        {
            err_msg = "";
            // Trailing underscores are removed and the prefix is upper-cased so that "fm4077u_"
            // and "FM4077U" map to the same counter row as in get_arch_index.
            arch_pref = arch_pref.TrimEnd('_');
            arch_pref = arch_pref.ToUpper();

            //Не проверяем используется ли префикс


            if ((arch_pref.Length != 7 && arch_pref.Length != 8) || !check_pref_chars(arch_pref))
            {
                err_msg = "Не верный формат запроса";
                return false;
            }
            //Если 9NN
            if (is_niner)
            {
                //параметры звездочки
                if (new_val < 900 || new_val > 999)
                {
                    err_msg = "Для признака 'особый контроль-экстремисты' значение счетчика должно быть в пределах 900-999";
                    return false;
                }
            }

            //Параметры префикса SKO115
            if (!is_niner && arch_pref == "SKO115FZ" && new_val > 899)
            {
                err_msg = "Для префикса " + arch_pref + " максимально допустимое значение - 899!";
                return false;
            }

            if (is_niner && arch_pref != "SKO115FZ")
            {
                err_msg = "Признак 'особый контроль-экстремисты' можно выставить только для префикса SKO115FZ!";
                return false;
            }

            
            //проверка на интервал допустимых значений
            {
                //проверяем есть ли уже в БД больший индекс
                long id_count = db_conn.do_scalar_query("SELECT COUNT(*) FROM s_4936_tr_indexes WHERE doc_date = " + sql_utils.DateTime_ToSqlDateStr(DateTime.Now) + " AND arch_pref='" + arch_pref + "' AND is_niner=" + is_niner.ToString().ToLower() + " AND ind_val >= " + new_val.ToString(), true);

                if (id_count > 0)
                {
                    err_msg = "За " + DateTime.Now.ToShortDateString() + " уже существуют транспортные файлы с типом - " + arch_pref + " с Большим значением счетчика для текущей даты!" + "\r\n" + "Счетчик можно изменить только в сторону увеличения, попробуйте другое значение.";
                    return false;
                }
            }

            
            //Убираем существующий утренний индекс
            db_conn.do_command_query("DELETE FROM s_4936_tr_indexes WHERE doc_date = " + sql_utils.DateTime_ToSqlDateStr(DateTime.Now) + " AND arch_pref='" + arch_pref + "' AND is_niner=" + is_niner.ToString().ToLower());

            //проверка а может быть мы хотим установить начальный индекс
            if (new_val == 1 && !is_niner)
            {
                return true;
            }

            if (new_val == 900 & is_niner)
            {
                return true;
            }
            

            //добавляем индекс равный на единицу меньше нового значения, он автоматом увелечивается при создании
            db_conn.do_command_query("INSERT INTO s_4936_tr_indexes(arch_pref,doc_date,is_niner,ind_val) VALUES ('" + arch_pref + "'," + sql_utils.DateTime_ToSqlDateStr(DateTime.Now) + "," + is_niner.ToString().ToLower() + "," + (new_val - 1).ToString() + ")");

            return true;
        }//---------------

        /// <summary>
        /// Получает и обновляет индекс текущего архива по префиксу и отчетной дате.Работает даже с исходным параметром - номером ES
        /// </summary>
        /// <param name="arch_pref">Префикс короткого имени</param>
        /// <param name="otch_dt">Дата отчета</param>
        /// <param name="is_niner">Это особый контроль в SKO115FZ</param>
        protected int get_arch_index(string arch_pref, DateTime otch_dt, bool is_niner)
        {
            arch_pref = arch_pref.TrimEnd('_');
            arch_pref = arch_pref.ToUpper();

            //Префикс SKO115FZ, если применяется SKO115FZ и не особый контроль - начинаем с 1
            //SKO115FZ, если применяется SKO115FZ и особый контроль - начинаем с 900
            //FM4077U_ - индекс начинаем c 1

            //проверка-перепроверка
            if ((arch_pref.Length != 7 && arch_pref.Length != 8) || !check_pref_chars(arch_pref))
            {
                return -1;
            }

            // With no row for the date, the default is 0, or 900 for 9NN. After the increment the
            // first index is 1, or 901 for 9NN.
            int ind_val = 0;
            if (is_niner)
            {
                ind_val = 900;
            }

            //Читаем предыдущее значение
            NpgsqlDataReader dtr = null;
            // This read followed by a separate UPDATE or INSERT is not one atomic step, so two
            // callers running at once can get the same index.
            db_conn.do_exec_query("SELECT ind_val FROM s_4936_tr_indexes WHERE doc_date= " + sql_utils.DateTime_ToSqlDateStr(otch_dt) + " AND is_niner=" + is_niner.ToString().ToLower() + " AND arch_pref='" + arch_pref + "'", out dtr, true);

            bool is_update = false;
            if (dtr.Read())
            {
                ind_val = (int)dtr["ind_val"];
                is_update = true;
            }
            dtr.Close();

            // The counter is saved even if it has overflowed, so every later call for that date
            // also returns -1.
            ind_val++;
            //записываем новое значение
            if (is_update)
            {
                db_conn.do_command_query("UPDATE s_4936_tr_indexes SET ind_val=" + ind_val.ToString() + " WHERE doc_date=" + sql_utils.DateTime_ToSqlDateStr(otch_dt) + " AND is_niner=" + is_niner.ToString().ToLower() + " AND arch_pref='" + arch_pref + "'");
            }
            else
            {
                db_conn.do_command_query("INSERT INTO s_4936_tr_indexes(arch_pref,doc_date,is_niner,ind_val) VALUES ('" + arch_pref + "'," + sql_utils.DateTime_ToSqlDateStr(otch_dt) + "," + is_niner.ToString().ToLower() + "," + ind_val.ToString() + ")");
            }



            //Проверяем на переполнение
            if (!is_niner && ind_val >= 900 || is_niner && ind_val >= 1000)
            {
                return -1;
            }

            return ind_val;
        } //---------

        /// <summary>
        /// Получает имя следующего архива ТФ по имени файла ES (индекс архива увеличивается)
        /// </summary>
        /// <param name="es_f_name">Имя файла ES для которого отводиться префикс - параметр нужен для даты </param>
        /// <param name="bik">Параметр нужен для составления короткого пути</param>
        public string get_next_arch_f_name_by_es(string es_f_name, string bik)
        {
            // Only the 34- and 37-character ES layouts are accepted, because the date and the 9NN
            // flag are read at fixed positions.
            if (es_f_name.Length != 34 && es_f_name.Length != 37)
            {
                throw (new Exception("Не правильный формат имени файла " + es_f_name));
            }

            DateTime edate = get_date_from_es_file(es_f_name);
            // The prefix is the first 9 characters, including the separator, for example
            // "SKO115FZ_". get_arch_index trims the underscore before using it as a key.
            string pref = es_f_name.Substring(0, 9).ToUpper();

            //временное решение - преобразуем префиксы которые пришли из старых 4936
            if (pref == "SKO4077U_")
                pref = "FM4077U_";

            bool is_niner = false;
            //Есть ли признак на особый контроль
            if (es_f_name[31] == '9' && pref.StartsWith("SKO115FZ"))
                is_niner = true;

            int arch_ind = get_arch_index(pref, edate, is_niner);

            //здесь обработчик переполнения индексов
            if (arch_ind == -1)
            {
                if (is_niner)
                    throw (new SystemException("Ошибка получения индекса архива типа \"" + pref + "\" (9NN), индекс переполнился!"));
                else
                    throw (new SystemException("Ошибка получения индекса архива типа \"" + pref + "\", индекс переполнился!"));
            }

            // Example: "SKO115FZ_" + bik + "_20120329_" + "005" gives the archive name, and ".zip"
            // is added after it.
            string arch_name = pref + bik + "_" + edate.ToString("yyyyMMdd") + "_" + arch_ind.ToString("D3");

            string next_es = arch_name + ".zip";

            return next_es;
        }//------

        /// <summary>
        /// Получить дату из ES (использовать только для ES) для файла ES - отчетную дату
        /// </summary>
        /// <param name="full_f_name"></param>
        public static DateTime get_date_from_es_file(string full_f_name)
        {

            string short_f_name = Path.GetFileName(full_f_name);
            // The date occupies characters 22-29 of the short name (8 characters, yyyyMMdd), so
            // shorter names have no date.
            if (short_f_name.Length < 30)
                return DateTime.MinValue;

            string dat_str = short_f_name.Substring(22, 8);// try to take date from filename

            return xml_utils.read_date_time_type4(dat_str);
        }//===========

        /// <summary>
        /// //Для файла транспортного контейнера, короткое имя имеет длину - 34, 37 или 38 символов, составленное из префикса /SKO115_*/, ИНН участника обработки, даты в формате ГГГГММДД, трехзначного порядкового номера. 
        /// </summary>
        /// <param name="file_f_name">Например SKO115FZ_BIK_20120329_123.xml</param>
        /// <returns>Если формат не распознан, возвращает DateTime.MinValue</returns>
        public static DateTime get_date_from_arch_file(string file_f_name)
        {
            file_f_name = Path.GetFileName(file_f_name);

            if (file_f_name.Length < 8)
                return DateTime.MinValue;

            if (file_f_name.ToUpper().StartsWith("FM4077U"))
            {
                // FM4077U has a one-character-shorter prefix than SKO115FZ, so its date starts at
                // index 18 instead of 19.
                if (file_f_name.Length < 26)
                    return DateTime.MinValue;

                return xml_utils.read_date_time_type4(file_f_name.Substring(18, 8));
            }
            else if (file_f_name.ToUpper().StartsWith("SKO115FZ"))
            {
                if (file_f_name.Length < 26)
                    return DateTime.MinValue;

                return xml_utils.read_date_time_type4(file_f_name.Substring(19, 8));
            }
            return DateTime.MinValue;
        }//=====================================

        /// <summary>
        /// Проверка что короткое имя файла соответствует фрмату 4936 (чтобы далее можно было получать дату, флаги, номера и т.п.). Такая функция нужна т.к. может прийти транспортные файлы 4936 в неизвестном формате, не поддерживаемом текущей версией системы.
        /// </summary>
        /// <param name="short_f_name">Короткое имя файла 34,37 или 38 символов </param>
        public static bool check_short_file_name_is_4936(string short_f_name)
        {
            if (String.IsNullOrEmpty(short_f_name))
                return false;

            string ext = Path.GetExtension(short_f_name);
            short_f_name = Path.GetFileNameWithoutExtension(short_f_name);

            // The comparison is case-sensitive: only an upper-case ".XML" extension passes, and
            // ".xml" is rejected.
            if (ext != ".XML")
                return false;

            if (short_f_name.Length != 34 && short_f_name.Length != 37)
                return false;

            if (!short_f_name.StartsWith("SKO115FZ_") && !short_f_name.StartsWith("SKO4077U_"))
                return false;

            // After the 9-character prefix, only digits and underscores are allowed, so the date
            // and number positions can be parsed safely later.
            for (int i = 9; i < short_f_name.Length; i++)
            {
                char s = short_f_name[i];
                if (!Char.IsDigit(s) && s != '_')
                {
                    return false;
                }
            }

            return true;
        } //----------
    }//==========
}
