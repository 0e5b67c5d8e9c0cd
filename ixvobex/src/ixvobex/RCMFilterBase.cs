/*
 * Shared base for message-list filters. It keeps a ListView's column headers and small image list
 * in step with the columns a subclass reports, turns special user filter names into display text,
 * and tracks a minimized state together with one pending set of update options. Subclasses supply
 * the columns, confirmation, caption, state index and database loading through the abstract
 * members. process_min_max_click records new options after resetting confirmation, any later
 * confirmation change drops them through after_confirmed_change, and get_update_options hands out
 * copies.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace ixvobex
{
    public abstract class RCMFilterBase
    {
     

        static public int get_max_col_number()
        {
            // Same count as RCMFilter.STR_COL_MAX_COUNT.
            return 15; 
        }

        public virtual System.Windows.Forms.ImageList get_img_list()
        {
            // Returns the image list of the application's main form instance; subclasses may
            // override this.
            return CFormIxvoBex.pFormIxvoBex.imageList1;
        }

        /// <summary>
        /// True for the three placeholder names whose display text
        /// convert_user_filter_name_to_display_name computes.
        /// </summary>
        static public bool is_user_filter_special_name(string orig_name)
        {
            if (orig_name == USER_BASE_FILTER_DEF_LAST_FR)
                return true;
            if (orig_name == "за $(TODAY-3+H)")
                return true;
            if (orig_name == "обраб. $(пред.рабоч.)")
                return true;
            return false;
        }

        /// <summary>
        /// USER_BASE_FILTER_DEF_LAST_FR becomes "за " plus the previous working day in short date
        /// format, taken from the work calendar relative to today's date at call time. The other
        /// two placeholders are handed to RC1459UserFilter, and all other names are returned
        /// unchanged.
        /// </summary>
        static public string convert_user_filter_name_to_display_name(string orig_name)
        {
            if (orig_name == USER_BASE_FILTER_DEF_LAST_FR)
            {
                DateTime dt_last_work_day = TrGlobal.get_work_calendar().prev_work_day(DateTime.Now.Date);
                return "за " + dt_last_work_day.ToShortDateString();
            }
            if ((orig_name == "за $(TODAY-3+H)") || (orig_name == "обраб. $(пред.рабоч.)"))
            {
                return RC1459UserFilter.get_display_ufilter_name(orig_name);
            }
            return orig_name; 
        }


        /// <summary>
        /// Hashes the visible columns in col_pos order by joining their to_hash_str texts. Visible
        /// columns must have distinct col_pos values, since SortedList.Add throws on a duplicate
        /// key.
        /// </summary>
        private int get_col_header_hash(SortedList columns)
        {
            string tmp_str = "";
            SortedList sl_tmp = new SortedList();
            System.Collections.IList list = columns.GetKeyList();
            for (int i = 0; i < list.Count; i++)
            {
                RCColumn col = columns[list[i]] as RCColumn;
                if (col.is_on == true)
                {
                    sl_tmp.Add(col.col_pos, col); 
                }
            }
            list = sl_tmp.GetKeyList();
            for (int i = 0; i < list.Count; i++)
            {
                tmp_str += (sl_tmp[list[i]] as RCColumn).to_hash_str();
            }
            return tmp_str.GetHashCode();
        }

        /// <summary>
        /// Rebuilds the ListView headers only when the visible-column hash differs from the value
        /// base_utils reports for the current headers. The small image list is then set if it
        /// differs. Always returns true.
        /// </summary>
        public bool check_col_header_and_img_list(System.Windows.Forms.ListView list_view)
        {
            System.Windows.Forms.ListView.ColumnHeaderCollection list_view_cols =
                list_view.Columns; 

            SortedList columns = get_columns_config();

            if (get_col_header_hash(columns) != base_utils.get_lview_column_header_cache(list_view_cols))
            {
                System.Collections.IList list = columns.GetKeyList();

                int cnt = 0; 
                // cnt ends as one past the highest visible col_pos; for example, visible positions
                // 0 to 9 give 10 headers, and hidden columns above the highest visible one get no
                // header at all.
                for (int i = 0; i < list.Count; i++)
                {
                    RCColumn col = (RCColumn)columns[list[i]];
                    
                    if (col.is_on == true && col.col_pos >= cnt)
                    {
                        cnt = col.col_pos + 1; 
                    }
                }

                System.Windows.Forms.ColumnHeader[] header_col_array =
                    new System.Windows.Forms.ColumnHeader[cnt]; 

               
                int position = 0; 

                for (int i = 0; i < list.Count; i++)
                {
                    RCColumn col = (RCColumn)columns[list[i]];
                    if (col.is_on == true)
                    {
                        // col_pos is used directly as the array index, as the list items put
                        // each cell at its column's col_pos.
                        position = col.col_pos; 
                        header_col_array[position] = new System.Windows.Forms.ColumnHeader();
                        header_col_array[position].Text = col.get_header_column_name();
                        header_col_array[position].TextAlign = System.Windows.Forms.HorizontalAlignment.Left;
                        header_col_array[position].Width = col.col_width;
                        // The name uses the column's index in the name-sorted key list, not its
                        // col_pos.
                        header_col_array[position].Name = "col" + i.ToString();
                    }
                }

                // A hidden column below a visible one keeps its slot with an empty header of
                // zero width.
                for (int i = 0; i < cnt; i++)
                {
                    if (header_col_array[i] == null)
                    {
                        header_col_array[i] = new System.Windows.Forms.ColumnHeader();
                        header_col_array[i].Width = 0;
                    }
                }

                list_view_cols.Clear();
                list_view_cols.AddRange(header_col_array);
            }

   
            System.Windows.Forms.ImageList sm_img_list =
                    get_img_list();
            if (list_view.SmallImageList != sm_img_list)
            {
                list_view.SmallImageList = sm_img_list;
            }
            return true;
        }


        public bool get_is_minimized
        {
            get
            {
                return is_minimized; 
            }
        }

        private bool is_minimized = false;
        private RCMFilterUpdateOptions update_options = null;

        public  virtual bool text_search_is_avail()
        {
            return false; 
        }

        public virtual string text_search_get_hint()
        {
            return "";
        }
        
        
        /// <summary>
        /// The base version stores nothing and always reports true.
        /// </summary>
        public virtual bool text_search_set_curr_val(string _new_val)
        {
            return true; 
        }

       
        public virtual bool text_search_is_using_now()
        {         
            return false; 
        }

        public virtual bool is_minimizible()
        {
            return false;
        }

        /// <summary>
        /// Does nothing unless is_minimizible is overridden to return true; RCMFilter does not
        /// override it. Confirmation is reset before the new options are made, because
        /// RCMFilter.reset_confirmed calls after_confirmed_change, which would otherwise discard
        /// them.
        /// </summary>
        public void process_min_max_click()
        {
            if (this.is_minimizible() == false)
                return; 

            this.reset_confirmed();
            this.is_minimized = !this.is_minimized;

            update_options = new RCMFilterUpdateOptions();

            update_options.flag_was_minimized = this.is_minimized;
            update_options.flag_was_maximized = !update_options.flag_was_minimized;
        }

        public RCMFilterUpdateOptions get_update_options()
        {
            // Returns a copy so callers cannot change the stored options; returns null when none
            // are pending.
            if (this.update_options != null)
                return new RCMFilterUpdateOptions(this.update_options); 
            return null;
        }

        protected void after_confirmed_change()
        {
            this.update_options = null;            
        }

        /// <summary>
        /// Copies the minimized state and makes a new copy of any pending options; called by both
        /// RCMFilter copy paths.
        /// </summary>
        protected void _base_copy_from(RCMFilterBase _other)
        {
            this.is_minimized = _other.is_minimized;

            if (_other.update_options != null)
                this.update_options = new RCMFilterUpdateOptions(_other.update_options);
            else
                update_options = null; 
        }

        public const string USER_BASE_FILTER_DEF_LAST_FR = "за $(TODAY-3)"; 
        
        public abstract SortedList get_columns_config();
        public abstract EFilterBaseType get_filter_base_type();
        
        public abstract bool is_confirmed();
        public abstract void set_confirmed(); 
        public abstract void reset_confirmed();
        public abstract void fill_records_from_db(out RMessageList elems, PsDb db_conn, ref long new_msg_id, out RCTagListInfo sbar_info);
        public abstract string get_caption(); 

        public abstract int get_state_index();
    }
}
