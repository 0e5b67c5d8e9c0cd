/*
 * Holds the selection state for the rule view: which direction of rules is shown (outgoing or
 * incoming) and which rule id is picked, with -1 meaning none. Switching direction through the
 * section setters resets the picked id, while set_new_rule_id sets both at once. A confirmed flag
 * and a state counter are kept here as well; copy_from bumps the counter so readers of
 * get_state_index can see that the state was replaced.
 */
using System;

namespace ixvobex
{
    public class RCRFilter
    {
        /// <summary>
        /// Both factories return the same default: outgoing direction, no rule picked.
        /// </summary>
        public static RCRFilter get_default_rule_filter()
        {
            return new RCRFilter();
        }

        public static RCRFilter get_default_rule_s_filter()
        {
            return new RCRFilter();
        }

        protected int _obj_index = 0;
        private bool confirmed_flag = false;

        // current state
        private Int64 curr_rule_id = -1;
        private EnRuleType current_dir = EnRuleType.RULE_TYPE_OUT;

        // constructors
        public RCRFilter()
        {
        }

        /// <summary>
        /// Copies direction, rule id and flag, but leaves _obj_index at 0.
        /// </summary>
        public RCRFilter(RCRFilter other)
        {
            confirmed_flag = other.confirmed_flag;
            curr_rule_id = other.curr_rule_id;
            current_dir = other.current_dir;
        }

        public void copy_from(RCRFilter other)
        {
            _obj_index++;
            confirmed_flag = other.confirmed_flag;
            curr_rule_id = other.curr_rule_id;
            current_dir = other.current_dir;
        }

        public bool is_confirmed()
        {
            return confirmed_flag;
        }
        public void set_confirmed()
        {
            confirmed_flag = true;
        }
        public void reset_confirmed()
        {
            confirmed_flag = false;
        }
        public int get_state_index()
        {
            return _obj_index;
        }

        // filter prop
        public Int64 get_sel_rule_id()
        {
            return curr_rule_id;
        }
        /// <summary>
        /// Any direction other than RULE_TYPE_OUT is reported as the incoming section.
        /// </summary>
        public void get_section_selected(ref bool is_out_sel, ref bool is_in_sel)
        {
            if (current_dir == EnRuleType.RULE_TYPE_OUT)
            {
                is_in_sel = false;
                is_out_sel = true;
            }
            else
            {
                is_in_sel = true;
                is_out_sel = false;
            }
        }

        public void set_section_selected_out()
        {
            current_dir = EnRuleType.RULE_TYPE_OUT;
            curr_rule_id = -1;
        }

        public void set_section_selected_in()
        {
            current_dir = EnRuleType.RULE_TYPE_IN;
            curr_rule_id = -1;
        }

        public void set_new_rule_id(Int64 _new_rule_id, EnRuleType r_dir)
        {
            curr_rule_id = _new_rule_id;
            current_dir = r_dir;
        }
    }
}
