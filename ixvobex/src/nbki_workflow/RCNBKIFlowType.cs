/*
 * Maps four request-type codes to Russian display labels and back, and classifies the held code as
 * test or live and as credit-history or fraud-warning. Codes 0 and 2 are the test variants of 1
 * and 3. Every label comes from FromIntToStr, so the label lists, the string constructor and
 * to_str stay consistent with each other.
 */
using System.Collections.Generic;

namespace nbki_workflow
{
    public class RCNbkiFlowType
    {
        public const uint NBKI_TEST_TYPE_HIST = 0;		// тип запроса - История тестовый - эмуляционные запросы
        public const uint NBKI_TYPE_HIST      = 1;      // тип запроса - История 
        public const uint NBKI_TEST_SCAM_INFO = 2;		// тип запроса - Предупреждения о мошенничестве тестовый - эмуляционные запросы
        public const uint NBKI_SCAM_INFO      = 3;      // тип запроса - Предупреждения о мошенничестве


        /// <summary>
        /// Defaults to test history (0), which is also what the string constructor leaves when the
        /// text matches no label.
        /// </summary>
        public uint val = NBKI_TEST_TYPE_HIST;

        public bool is_test()
        {
            if (val == NBKI_TEST_SCAM_INFO || val == NBKI_TEST_TYPE_HIST)
                return true;
            return false;
        }

        public bool is_history_info_type()
        {
            if (val == NBKI_TEST_TYPE_HIST || val == NBKI_TYPE_HIST)
                return true;
            return false;
        }

        public bool is_scam_info_type()
        {
            if (val == NBKI_TEST_SCAM_INFO || val == NBKI_SCAM_INFO)
                return true;
            return false;
        }

        /// <summary>
        /// Unknown codes give an empty string, which the string constructor matches to nothing, so
        /// such a value comes back as 0.
        /// </summary>
        public static string FromIntToStr(uint _val)
        {
            if (_val == NBKI_TYPE_HIST)
                return "Инф. кредитных историй";
            if (_val == NBKI_TEST_TYPE_HIST)
                return "Инф. кредитных историй (тест)";
            if (_val == NBKI_SCAM_INFO)
                return "Инф. предупреждения о мошенничестве";
            if (_val == NBKI_TEST_SCAM_INFO)
                return "Инф. предупреждения о мошенничестве (тест)";
            return "";
        }

        /// <summary>
        /// Returns the history label then the fraud-warning label, either both test (codes 0, 2) or
        /// both live (1, 3).
        /// </summary>
        public static List<string> enum_str_values(bool is_test)
        {
            List<string> st_values = new List<string>();
            if (is_test)
            {
                st_values.Add(RCNbkiFlowType.FromIntToStr(RCNbkiFlowType.NBKI_TEST_TYPE_HIST));
                st_values.Add(RCNbkiFlowType.FromIntToStr(RCNbkiFlowType.NBKI_TEST_SCAM_INFO));
                return st_values;
            }

            st_values.Add(FromIntToStr(NBKI_TYPE_HIST));
            st_values.Add(FromIntToStr(NBKI_SCAM_INFO));
 
            return st_values;
        }

        /// <summary>
        /// Live labels come first, then test ones: history, fraud, test history, test fraud.
        /// </summary>
        public static List<string> enum_all_str_values()
        {
            List<string> st_values = enum_str_values(true);
            List<string> st_values2 = enum_str_values(false);
            st_values2.AddRange(st_values);
            return st_values2;
        }

		/// <summary>
		/// Compares the text against each label in turn; the labels are distinct, so at most one
		/// assignment fires, and no match keeps val at 0.
		/// </summary>
		public RCNbkiFlowType(string st_val)
		{
            if (st_val == FromIntToStr(NBKI_SCAM_INFO))
                val = RCNbkiFlowType.NBKI_SCAM_INFO;
            if (st_val == RCNbkiFlowType.FromIntToStr(RCNbkiFlowType.NBKI_TEST_SCAM_INFO))
                val = RCNbkiFlowType.NBKI_TEST_SCAM_INFO;
            if (st_val == RCNbkiFlowType.FromIntToStr(RCNbkiFlowType.NBKI_TEST_TYPE_HIST))
                val = RCNbkiFlowType.NBKI_TEST_TYPE_HIST;
            if (st_val == RCNbkiFlowType.FromIntToStr(RCNbkiFlowType.NBKI_TYPE_HIST))
                val = RCNbkiFlowType.NBKI_TYPE_HIST;
		}

        /// <summary>
        /// Stores any number unchecked; a value above 3 makes all three is_ predicates false and
        /// to_str empty.
        /// </summary>
        public RCNbkiFlowType(uint _val)
        {
            val = _val;
        }

        public RCNbkiFlowType(RCNbkiFlowType other)
        {
            this.val = other.val;
        }

        public string to_str()
        {
            return RCNbkiFlowType.FromIntToStr(this.val);
        }
    }


}
