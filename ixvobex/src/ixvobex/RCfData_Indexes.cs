/*
 * Tracks a state index for one kind of configuration data (input rules, output rules, web
 * configuration or forms) so that sets of changes can be compared. A constructor picks the kind by
 * setting at most one use flag. reload then fills that kind's index from its database sequence and
 * resets the other three indexes to -1. is_greater, inc and is_equal then work from the flags and
 * indexes that reload or the copy constructor left.
 */
using System.Xml.Serialization;

namespace ixvobex
{
	// Класс-индексоконтейнер
	public class RCfData_Indexes
	{ 
        // Признак использования индексов правил входа
        //  
        private bool use_in_rules = false;
        // Признак использования индексов правил выхода
        //  
        private bool use_out_rules = false;
        // Признак использования индексов в
        // веб-конфигурации
        //  
        private bool use_wconf = false;
        // Признак использования индексов форм
        //

        private bool use_forms = false;

		// Индекс, определяющий состояние
        // правил входа
        //
		protected long in_rules_index = -1;
		/// <summary>
		/// Selects which single use flag the matching constructor sets; a value outside these four
		/// leaves all four flags false.
		/// </summary>
		public enum EnfDataIndexType
		{
			FDATA_INDEX_RULE_IN = 1,
            FDATA_INDEX_RULE_OUT = 2,
            FDATA_INDEX_WCONF = 3,
            FDATA_INDEX_FORMS = 4
		}
        // Индекс, определяющий состояние
        // правил выхода
        //

        protected long out_rules_index = -1;
        // Индекс состояния веб-конфигурации
        //
        protected long w_contacts_index = -1;
        // Индекс формы
        //
        protected long form_index = -1;

        // Копирующий конструктор
        //
		public RCfData_Indexes(RCfData_Indexes _other)
		{
			// Copies all four indexes and all four flags, so the copy compares and reloads as the
			// same kind; a null _other throws NullReferenceException.
			this.in_rules_index = _other.in_rules_index;
			this.out_rules_index = _other.out_rules_index;
            this.use_in_rules = _other.use_in_rules;
            this.use_out_rules = _other.use_out_rules;
            this.use_wconf = _other.use_wconf;
            this.use_forms = _other.use_forms;
            this.w_contacts_index = _other.w_contacts_index;
            this.form_index = _other.form_index;
		}

        // Специальный конструктор
        //
		public RCfData_Indexes(EnfDataIndexType it)
		{
			// The four checks are exclusive, so at most one flag ends up true; if none matches,
			// all flags stay false, reload then changes nothing and is_greater returns false.
			if (it == EnfDataIndexType.FDATA_INDEX_FORMS)
			{
				use_in_rules = false;
				use_out_rules = false;
                use_wconf = false;
                use_forms = true;
			}
            if (it == EnfDataIndexType.FDATA_INDEX_RULE_IN)
				{

			    use_in_rules = true;
				use_out_rules = false;
                use_wconf = false;
                use_forms = false;
			}
            if (it == EnfDataIndexType.FDATA_INDEX_RULE_OUT)
			{
				use_in_rules = false;
				use_out_rules = true;
                use_wconf = false;
                use_forms = false;
			}
            if (it == EnfDataIndexType.FDATA_INDEX_WCONF)
			{
				use_in_rules = false;
				use_out_rules = false;
                use_wconf = true;
                use_forms = false;
			}

		}
        // Специальный конструктор
        //
        public RCfData_Indexes(EnRuleType op_type, bool use_werba = false)
        {
            // ПРАВИЛА ВХОДА
            if (op_type == EnRuleType.RULE_TYPE_IN)
            {
                use_in_rules = true;
                use_out_rules = false;
                use_wconf = false;
                use_forms = false;
            }

            // ПРАВИЛА ВЫХОДА
            if (op_type == EnRuleType.RULE_TYPE_OUT)
            {
                use_in_rules = false;
                use_out_rules = true;
                use_wconf = false;
                use_forms = false;
            }

            // ВЕБ-КОНФИГУРАЦИЯ
            if (op_type == EnRuleType.RULE_TYPE_NONE)
            {
                use_in_rules = false;
                use_out_rules = false;
                // With RULE_TYPE_NONE the web configuration index is used only when use_werba is
                // true; otherwise, as with any op_type other than IN or OUT, all flags stay false.
                use_wconf = use_werba;
                use_forms = false;
            }
       }
        // Процедура обновления текущего индекса
        //
        public bool reload(PsDb db_conn)
        {
            // ВХОД
            if (use_in_rules == true)
            {
                // Each branch takes the active kind's value from its own sequence through
                // get_seq_val and sets the other three indexes to -1. After a reload at most one
                // index differs from -1, so is_equal, which compares all four, in effect compares
                // only the active one.
                this.in_rules_index = db_conn.get_seq_val("s_in_rules_state_seq");
                this.out_rules_index = -1;
                this.w_contacts_index = -1;
                this.form_index = -1;
            }

            // ВЫХОД
            if (use_out_rules == true)
            {
                this.in_rules_index = -1;
                this.w_contacts_index = -1;
                this.out_rules_index = db_conn.get_seq_val("s_out_rules_state_seq");
                this.form_index = -1;
            }

            // ВЕБ-КОНФИГУРАЦИЯ
            if (use_wconf == true)
            {
                this.in_rules_index = -1;
                this.out_rules_index = -1;
                this.w_contacts_index = db_conn.get_seq_val("s_wcontacts_state_seq");
                this.form_index = -1;
            }

            // ФОРМЫ
            if (use_forms == true)
            {
                this.in_rules_index = -1;
                this.out_rules_index = -1;
                this.w_contacts_index = -1;
                this.form_index = db_conn.get_seq_val("s_forms_state_seq");
            }
            // Returns true in every case; nothing here catches an exception from get_seq_val or
            // turns it into false.
            return true;
        }

        // Возвращает true, если текущий набор индексов больше; метод
        // используется для сравнения наборов изменений
        //
        public bool is_greater(RCfData_Indexes other)
        {
            // Only this set's flags choose the index to compare; the other set's flags are not
            // checked. Example: an input-rules set with in_rules_index 7 against one with 5
            // returns true, and against one with 7 returns false.
            if (this.use_forms == true)
                return this.form_index > other.form_index;

            if (this.use_in_rules == true)
                return this.in_rules_index > other.in_rules_index;

            if (this.use_out_rules == true)
                return this.out_rules_index > other.out_rules_index;

            if (this.use_wconf == true)
                return this.w_contacts_index > other.w_contacts_index;

            if (this.use_forms == true)
                return this.form_index > other.form_index;

            return false;
        }

        // Принудительный инкремент индекса-состояния
        // 
        public void inc()
        {

            // Raises the index of each kind whose flag is set without touching the database, so a
            // later is_greater against a copy taken before the call sees this set as greater.
            if (this.use_forms == true)
                this.form_index++;

            if (this.use_in_rules == true)
                this.in_rules_index++;

            if (this.use_out_rules == true)
                this.out_rules_index++;

            if (this.use_wconf == true)
                this.w_contacts_index++;

            if (this.use_forms == true)
                this.form_index++;
        }

        // Проверка состояния набора на равенство
        //
        public bool is_equal(RCfData_Indexes other)
        {
            // Compares all four indexes whatever the flags are; two just-reloaded sets of the same
            // kind match only when their active index matches, since the other three are -1 in
            // both.
            return this.out_rules_index == other.out_rules_index &&
                this.in_rules_index == other.in_rules_index &&
                this.w_contacts_index == other.w_contacts_index &&
                this.form_index == other.form_index;
        }
    }
}
