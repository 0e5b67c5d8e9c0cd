using ICSharpCode.SharpZipLib.Core;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ixvobex {
	//Глобальные контроллеры данных работают через CRuleEdtS
	//В глобальных переменных TRLib содержится просранство из которого берутся данные по правилам и регионам.
	//ДАнные из "пространства" берутся таким образом:
	//	1. иизвлекается правило по идентификатору
	//	2. внимание!!! информация перезаписывается в поля объекта CRuleEdtS
	//Коррекция информации в CRuleEdtS ПРОИСХОДИТ через конторлы формы
	//В момент записи в СУБД - сначала корректируется содержимое глобального "пространства" давно, а затем данные
	//берутся из "пространства" и записываются в систему
	class CRuleEdtS {

		public int cur_sel_op_pos		= -1;
		public bool need_column_update	= true;
		public RCRule rule;       //текущее правило
		private RCRule rule_shadow;
		public ulong _db_state;
		public EnRuleType r_type		= EnRuleType.RULE_TYPE_NONE;
		public bool is_changed_flag;
		protected bool is_new_rule;
		
		public CRuleEdtS() {
			cur_sel_op_pos	= -1;
			need_column_update = true;
			rule = null;
			r_type		= EnRuleType.RULE_TYPE_NONE;
		}

		public bool is_not_rule_selected() {
			if (rule != null) {
				return false;
			}
			return true;
		}
		/// <summary>
		/// A null rule resets all editor state, including the tag lists. Otherwise the editor keeps
		/// two copies of the rule: the working one and a shadow used by revert.
		/// </summary>
		public void set_new_rule (RCRule new_rule, ulong db_state, bool _is_new_rule = false) {
			if (new_rule == null) {
				rule = null;
				rule_shadow = null;
				is_changed_flag = false;
				is_new_rule = false;

				rule_tags = new List<int>();
				rule_tag_names = new List<string>();
				all_tag_ids = new List<int>();
				all_tag_names = new List<string>();

				return;
			}
			_db_state = db_state;
			if (new_rule == null) {
				throw new RexBaseException ("CRuleEdtS-sen_new_rule, object= null");
			}
			// A new rule is edited in place, so edits also change the node's temporary rule. An
			// existing rule is copied so the global data is not changed before saving.
			if (_is_new_rule) {
				rule = new_rule;
			} else {
				rule = new RCRule (new_rule);
			}
			
			rule_shadow = new RCRule(new_rule);
			r_type = rule.get_rule_type();
			is_changed_flag = false;
			is_new_rule = _is_new_rule;
			rule_tags = new List<int>();
			rule_tag_names = new List<string>();
			all_tag_ids = new List<int>();
			all_tag_names = new List<string>();
		}

		public bool get_is_new_rule() {
			return is_new_rule;
		}

		public void set_is_new_rule (bool _f) {
			is_new_rule = _f;
		}

		/// <summary>
		/// Restores the rule as it was when loaded and drops the tag lists. Call this only after a
		/// non-null rule has been set.
		/// </summary>
		public void revert() {
			rule = new RCRule (rule_shadow);
			is_changed_flag = false;

			rule_tags = new List<int>();
			rule_tag_names = new List<string>();
			all_tag_ids = new List<int>();
			all_tag_names = new List<string>();
		}
		
		/// <summary>
		/// Returns false with an empty message when no rule is selected. Otherwise it checks the
		/// name characters, then name uniqueness, then the rule's own checks.
		/// </summary>
		public bool check_rule (out string err_st) {
			err_st = "";
			if (rule == null) {
				return false;
			}
			if (base_utils.check_str_for_object_names (rule.get_name()) == false) {
				err_st = "Недопустимые символы в названии правила!";
				return false;
			}
			
			RCRule pRule = null;

			lock (TrGlobal.f_data_global_locker) {
				// The rule's own id is passed so the rule being edited does not count as its own
				// duplicate.
				pRule = TrGlobal.f_data_global.get_rule_by_name(rule.get_name(), rule.get_id());
			}
			if (pRule != null) {
				err_st = "правило с именем \"" + rule.get_name()+"\" уже существует в системе!";
				return false;
			}
			if (rule.check_before_save(out err_st) == false) {
				return false;
			}
			
			err_st = "";
			return true;
		}


		/// <summary>
		/// Значения из дерева тегов - в правило
		/// </summary>
		public void copy_tag_info_to_rule () { 
			if (rule != null) {
				rule.set_new_tags_from_list(rule_tags);
			} 
		}

		public List<int> rule_tags = new List<int>();
		public List<string> rule_tag_names = new List<string>();
		//для прокрутки
		public List<int> all_tag_ids = new List<int>();
		public List<string> all_tag_names = new List<string>();
		//для прокрутки
		public List<int> all_tag_ids_shd = new List<int>();
		public List<string> all_tag_names_shd = new List<string>();
	}
}
