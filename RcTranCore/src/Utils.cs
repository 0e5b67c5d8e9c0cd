/*
 * Static helpers shared by the library: parameter checks that throw RctException with
 * ErrorCode.User, value conversions for SQL parameters, date formatting with the invariant
 * culture, and string helpers.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace RcTranCore
{
    /// <summary>
    /// Вспомогательные функции
    /// </summary>
    public static class Utils
    {
        public static void CheckParamEmpty(string value, string message)
        {
            // Whitespace-only text counts as empty, just like null.
            if (string.IsNullOrWhiteSpace(value))
                throw new RctException(ErrorCode.User, message);
        }

        public static void CheckParamInt(int value, int min, int max, string name)
        {
            // Both bounds are inclusive. The range goes into MessageEx: name "port" with bounds 1
            // and 100 gives "port (от 1 до 100)".
            if (value < min || value > max)
                throw new RctException(ErrorCode.User, "Неверный параметр ", $"{name} (от {min} до {max})");
        }

        public static bool IsDigits(string value)
        {
            // Only ASCII digits pass, so a sign, a space or a non-Latin digit fails. Null and
            // empty strings also return false.
            return !string.IsNullOrEmpty(value) && value.All(c => c >= '0' && c <= '9');
        }

        /// <summary>
        /// Значение параметра запроса: 0 и null записываются как NULL
        /// </summary>
        public static object GetNullIfZero(long? value)
        {
            return value == null || value == 0 ? DBNull.Value : (object)value.Value;
        }

        public static string GetNullIfEmpty(string value)
        {
            // Returns the value trimmed, so "  a " becomes "a"; whitespace-only text becomes null.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Сравнение дат, null меньше любой даты
        /// </summary>
        public static int CompareDates(DateTime? date1, DateTime? date2)
        {
            // When only one side has a value, that side is greater: (null, date) gives 0 - 1 = -1,
            // (date, null) gives 1, and two nulls give 0.
            if (date1 == null || date2 == null)
                return (date1 == null ? 0 : 1) - (date2 == null ? 0 : 1);
            return DateTime.Compare(date1.Value, date2.Value);
        }

        public static string Date2Str(DateTime date, string format)
        {
            return date.ToString(format, CultureInfo.InvariantCulture);
        }

        public static string Date2SqlStr(DateTime? date)
        {
            // A null date gives a null string. The format has seconds but no fractional part.
            return date?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        public static string Date2ShortStr(DateTime date)
        {
            return Date2Str(date, "yyyy-MM-dd");
        }

        public static string Date2UniversalStr(DateTime? date, string format)
        {
            // Converts to UTC before formatting, and ToUniversalTime treats a DateTime of
            // unspecified kind as local time.
            return date?.ToUniversalTime().ToString(format, CultureInfo.InvariantCulture);
        }

        public static string GetDatePeriodString(DateTime? from, DateTime? to)
        {
            // Each end is added only when present and starts with a space; two nulls give an empty
            // string.
            return (from.HasValue ? " с " + Date2Str(from.Value, "dd.MM.yyyy HH:mm") : "") +
                   (to.HasValue ? " по " + Date2Str(to.Value, "dd.MM.yyyy HH:mm") : "");
        }

        public static string Bool2Str(bool value)
        {
            return value ? "Да" : "Нет";
        }

        public static string StrCut(string value, int maxLength, string suffix)
        {
            if (value == null || value.Length <= maxLength)
                return value;
            // The suffix is added after maxLength characters, so the result can be longer than
            // maxLength: "abcdef" with 3 and "..." gives "abc...".
            return value.Substring(0, maxLength) + suffix;
        }

        public static string ReplaceIgnoreCase(string value, string oldValue, string newValue)
        {
            // The old value is escaped so it matches literally. Each $ in the new value is doubled
            // so Regex does not read it as a group reference, and a null new value removes the
            // matches.
            return Regex.Replace(value, Regex.Escape(oldValue), (newValue ?? "").Replace("$", "$$"), RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Содержит ли строка фильтра значение (без учета регистра)
        /// </summary>
        public static bool ContainsIgnoreCase(string filter, string value)
        {
            // Checks that value occurs inside filter, not the reverse. Either argument null gives
            // false, and an empty value gives true.
            return filter != null && value != null && filter.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
