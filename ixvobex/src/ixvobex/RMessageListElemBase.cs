/*
 * Abstract base for rows of a message list. It holds the database id and a cached ListViewItem,
 * together with the filter state under which that item was built. cache_lv_item records the filter
 * state, has the subclass build the row through create_lv_item, then applies colours from two
 * overridable hooks. getListViewItem returns null until cache_lv_item has run. The copy
 * constructor copies the id and filter state but not the item, so a copy must be cached again
 * before it is shown.
 */
using Npgsql;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace ixvobex
{
    public abstract class RMessageListElemBase
    {
        protected long id = -1;

        /// <summary>
        /// The NonSerialized fields are UI and filter state, and serialization that honours the
        /// attribute leaves them out.
        /// </summary>
        [NonSerialized]
        private ListViewItem lv_item;
        
        [NonSerialized]
        public int _rt_real_f_count;
        [NonSerialized]
        private EFilterBaseType? filter_b_type;
        [NonSerialized]
        protected bool filter_is_minimized_state;
        [NonSerialized]
        private int filter_state_index;
        public long get_id()
        {
            return id;
        }

        /// <summary>
        /// get/set lv_item for t2
        /// </summary>
        /// <returns></returns>
        public ListViewItem getListViewItem()
        {
            return lv_item;
        }

        public abstract bool get_is_space_element();

        public void cache_lv_item(EFilterBaseType _filter_prop_base_type, bool _filter_prop_is_minimized_state, int _filter_prop_state_i, SortedList columns_conf)
        {
            filter_b_type = _filter_prop_base_type;
            filter_is_minimized_state = _filter_prop_is_minimized_state;
            filter_state_index = _filter_prop_state_i;
            lv_item = this.create_lv_item(columns_conf);
            Color cb = get_item_back_color();
            Color cf = get_item_fore_color();
            // Color.Empty from a hook means "keep the ListView default", so only the colours a
            // subclass actually returns are applied.
            if (cb != Color.Empty)
            {
                lv_item.BackColor = cb;
            }
            if (cf != Color.Empty)
            {
                lv_item.ForeColor = cf;
            }
        }
        public int get_filter_state_idx()
        {
            return filter_state_index;
        }
        public EFilterBaseType? get_elem_base_filter_type()
        {
            return filter_b_type;
        }
        protected abstract ListViewItem create_lv_item(SortedList columns);

        protected RMessageListElemBase()
        {
        }
        protected RMessageListElemBase(RMessageListElemBase _other)
        {
            id = _other.id;
            lv_item = null;
            filter_b_type = _other.filter_b_type;
            filter_is_minimized_state = _other.filter_is_minimized_state;
            filter_state_index = _other.filter_state_index;
            _rt_real_f_count = _other._rt_real_f_count;
        }
        protected virtual Color get_item_back_color()
        {
            return Color.Empty;
        }
        protected virtual Color get_item_fore_color()
        {
            return Color.Empty;
        }
        public virtual bool get_is_min_max_element()
        {
            return false;
        }
    }
}
