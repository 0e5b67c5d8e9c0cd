/*
 * Models one node of an event filter tree shown in a WinForms TreeView, pairing a logical element
 * with its TreeNode, and turns clicks on that tree into changes to the global event filter.
 * Elements are linked with add_child and must be built bottom-up, because construct reads each
 * child's already built TreeNode. A folder's check state and image are recomputed from its
 * checkable children whenever construct or update_int runs. Clicks go through on_mouse_up on an
 * element that holds the TreeView; it finds the clicked element in its own subtree, changes the
 * filter and the marks, and saves the options to disk.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ixvobex
{
    /// <summary>
    /// Holds the logical state (type, check mark, selection, caption, id, button flag) and the
    /// TreeNode built from it, and keeps both child lists in the same order.
    /// </summary>
    class CREvtTreeElem
    {
        public enum EnEvtTreeElem
        {
            TREE_NODE_TYPE_FOLDER = 1,
            TREE_NODE_TYPE_FOLDER_FILTERS = 2,
            TREE_NODE_TYPE_FOLDER_FORMS = 3,
            TREE_NODE_TYPE_ELEMENT_FILTER = 4,
            TREE_NODE_TYPE_ELEMENT_FORMS = 5
        }

        /// <summary>
        /// Only CHECKED counts as checked in get_is_checked, so a half-checked folder reads as not
        /// checked.
        /// </summary>
        public enum EnTreeCheckState
        {
            TREE_NODE_UNCHECKED = 0,
            TREE_NODE_CHECKED = 1,
            TREE_NODE_HALF_CHECKED = 10
        }

        // logical_id кнопок "добавить" в деревьях фильтров (не пересекается с id фильтров и форм)
        public enum EnBuiltInID
        {
            TRCE_BUILT_IN_ADD_BUTTON_ID = -2,
            TRCE_BUILT_IN_ADD_BUTTON_RATE_BASED = -3
        }

        /// <summary>
        /// Plain FOLDER nodes take no check mark and are ignored by on_mouse_up; the two folder
        /// kinds for filters and forms get their state from their children.
        /// </summary>
        public EnEvtTreeElem node_type = EnEvtTreeElem.TREE_NODE_TYPE_FOLDER;
        bool is_selected;
        EnTreeCheckState check_state;
        /// <summary>
        /// Stays -1 unless given to the constructor; for form elements on_mouse_up casts it to int
        /// and uses it as the form id.
        /// </summary>
        public long logical_id = -1;
        string caption;
        /// <summary>
        /// add_child keeps any button-mode child at the end, so new elements always land before the
        /// add button.
        /// </summary>
        protected List<CREvtTreeElem> childs = new List<CREvtTreeElem>();
        /// <summary>
        /// Once set by set_button_mode it is never cleared, and it overrides the image and
        /// checkability of the node.
        /// </summary>
        bool is_button_mode;

        /// <summary>
        /// Null until construct runs; get_item throws and select, unselect and expand_all
        /// dereference it in that state.
        /// </summary>
        protected TreeNode node_item;
        /// <summary>
        /// Needed only by on_mouse_up for hit testing, so only the element that receives mouse
        /// events must have it set.
        /// </summary>
        TreeView _tree_obj;

        /// <summary>
        /// Set by add_child; on_mouse_up relies on it to reach the folder of a clicked element.
        /// </summary>
        public CREvtTreeElem parent;
        /// <summary>
        /// Captured in construct before any selection colouring, so unselect can restore the
        /// TreeView's own colours.
        /// </summary>
        Color _unsel_back_color;
        Color _unsel_fore_color;

        protected static int x;

        public CREvtTreeElem(string text, EnEvtTreeElem type, EnTreeCheckState c_state, bool is_select,
                                                        long id = -1)
        {
            caption = text;
            node_type = type;
            check_state = c_state;
            is_selected = is_select;
            logical_id = id;
            _tree_obj = null;
        }

        /// <summary>
        /// Простое свойство (без условий). Можно ли ставить галочку у узла.
        /// </summary>
        /// <returns></returns>
        public bool get_is_checkable()
        {
            // Only filter and form elements can carry a mark; folders and add buttons are skipped
            // when a folder counts its children.
            if ((node_type == EnEvtTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER)
             || (node_type == EnEvtTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS))
            {
                if (!is_button_mode)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Простое свойство. Отмечен ли узел.
        /// </summary>
        /// <returns></returns>
        public bool get_is_checked()
        {
            // A half-checked state returns false here.
            if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Простое свойство. Устанавливает галочку.
        /// </summary>
        /// <param name="new_state"></param>
        public void set_checked(EnTreeCheckState new_state)
        {
            // Changes only the logical state; call update_int afterwards to refresh the image of
            // the TreeNode.
            check_state = new_state;
        }

        /// <summary>
        /// Устанавливает узел как кнопку.
        /// </summary>
        public void set_button_mode()
        {
            is_button_mode = true;
        }

        /// <summary>
        /// Простобе получение.
        /// </summary>
        /// <returns></returns>
        public bool get_is_button_mode()
        {
            return is_button_mode;
        }

        /// <summary>
        /// Добавляет (строит) дочерний узел
        /// </summary>
        /// <param name="_other"></param>
        public void add_child(CREvtTreeElem _other)
        {
            // The parent link is set before insertion so on_mouse_up can later climb from this
            // child to its folder.
            _other.parent = this;

            bool was_buttons = false;

            if (childs.Count > 0)
            {
                // If the last child is a button, the new element goes just before it; e.g. with
                // children [A, B, button] the new C gives [A, B, C, button].
                if (childs[childs.Count - 1].get_is_button_mode())
                {
                    was_buttons = true;

                    int i = childs.Count;
                    childs.Insert(i - 1, _other);
                }
                else
                {
                    childs.Add(_other);
                }
            }
            else
            {
                childs.Add(_other);
            }

            // When this node is already built, its TreeNode collection is updated the same way, so
            // the child must be constructed first, as on_mouse_up does with construct before
            // add_child.
            if (node_item != null)
            {
                if (was_buttons)
                {
                    // The TreeView list mirrors the logical list, so inserting at count minus one
                    // keeps the button node last there too.
                    int i = node_item.Nodes.Count;
                    if (i > 0)
                    {
                        node_item.Nodes.Insert(i - 1, _other.node_item);
                    }
                    else
                    {
                        node_item.Nodes.Add(_other.node_item);
                    }
                }
                else
                {
                    node_item.Nodes.Add(_other.node_item);
                }
            }
        }

        CREvtTreeElem get_parent()
        {
            return parent;
        }

        /// <summary>
        /// Picks the image list index from the node kind and check state: button 9, plain folder 8,
        /// forms folder 5, 6 or 7, filters folder 2, 3 or 4, element 0 when unchecked and 1
        /// otherwise.
        /// </summary>
        protected int get_img_index()
        {
            if (is_button_mode)
            {
                return (2 + 2 + 2 + 2 + 1);
            }

            if (node_type == EnEvtTreeElem.TREE_NODE_TYPE_FOLDER)
            {
                return (2 + 2 + 2 + 2 + 0);
            }

            if (node_type == EnEvtTreeElem.TREE_NODE_TYPE_FOLDER_FORMS)
            {
                // Any other check state falls through the later tests and ends at the final return
                // of 0.
                if (check_state == EnTreeCheckState.TREE_NODE_UNCHECKED)
                {
                    return 5;
                }
                else if (check_state == EnTreeCheckState.TREE_NODE_HALF_CHECKED)
                {
                    return 6;
                }
                else if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
                {
                    return 7;
                }
            }

            if (node_type == EnEvtTreeElem.TREE_NODE_TYPE_FOLDER_FILTERS)
            {
                if (check_state == EnTreeCheckState.TREE_NODE_UNCHECKED)
                {
                    return 2;
                }
                else if (check_state == EnTreeCheckState.TREE_NODE_HALF_CHECKED)
                {
                    return 3;
                }
                else if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
                {
                    return 4;
                }
            }

            if ((node_type == EnEvtTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER)
             || (node_type == EnEvtTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS))
            {
                if (check_state == EnTreeCheckState.TREE_NODE_UNCHECKED)
                {
                    return 0;
                }

                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Возращает капшн элемента (функционал остался с оригинальной системы).
        /// </summary>
        /// <returns></returns>
        public string get_real_caption()
        {
            return caption;
        }

        /// <summary>
        /// простое взятие (функционал остался с оригинальной системы).
        /// </summary>
        /// <returns></returns>
        public string get_caption()
        {
            return caption;
        }

        /// <summary>
        /// Возвращает TreeNode.
        /// </summary>
        /// <returns></returns>
        public TreeNode get_item()
        {
            // Guards against reading a child before construct, which construct of the parent would
            // otherwise hit.
            if (node_item == null)
            {
                throw new RexBaseException("CRTreeElem - использовано, но не инициализировано!", true, false);
            }

            return node_item;
        }

        /// <summary>
        /// В оригинальной системе этот метод срабатывал при построении старта главной формы.
        /// </summary>
        public void expand_all()
        {
            node_item.ExpandAll();
        }

        /// <summary>
        /// Метод одного вызова - вебходит на клиенте только 1 раз.
        /// </summary>
        /// <param name="tv"></param>
        public void set_wnd_tree(TreeView tv)
        {
            // Stores the TreeView used by on_mouse_up for hit testing.
            _tree_obj = tv;
        }

        //адд чайлд и конструкта перврой функции из прошлого 
        //включается обычный вариант построения дерева 
        public void construct()
        {
            // The folder state is recomputed first so the image chosen next matches the current
            // children.
            update_check_state();

            int img_idx = get_img_index();
            string caption_str = get_real_caption();

            if (childs.Count > 0)
            {
                // All children must already be constructed, since get_item throws for a child
                // whose TreeNode is still null.
                TreeNode[] non_null_childs = new TreeNode[childs.Count];

                for (int i = 0; i < childs.Count; i++)
                {
                    non_null_childs[i] = childs[i].get_item();
                }

                if (img_idx == -1)
                {
                    node_item = new TreeNode(caption_str, non_null_childs);
                }
                else
                {
                    node_item = new TreeNode(caption_str, img_idx, img_idx, non_null_childs);
                }
            }
            else
            {
                if (img_idx == -1)
                {
                    node_item = new TreeNode(caption_str);
                }
                else
                {
                    node_item = new TreeNode(caption_str, img_idx, img_idx);
                }
            }

            // The default colours are saved before select can recolour the node.
            _unsel_back_color = node_item.BackColor;
            _unsel_fore_color = node_item.ForeColor;

            if (is_selected)
            {
                select();
            }
        }

        /// <summary>
        /// Refreshes an existing TreeNode in place after the logical state changed, instead of
        /// building a new one.
        /// </summary>
        public void update_int()
        {
            update_check_state();

            int img_idx = get_img_index();
            string caption_str = get_real_caption();

            if (node_item != null)
            {
                node_item.ImageIndex = img_idx;
                node_item.SelectedImageIndex = img_idx;
                node_item.Text = caption_str;
            }

            // The selection colours are reapplied each time, which needs construct to have run
            // because select and unselect use node_item directly.
            if (is_selected)
                select();
            else
                unselect();
        }

        /// <summary>
        /// Only the two folder kinds are recounted; every other node keeps whatever set_checked
        /// gave it.
        /// </summary>
        protected void update_check_state()
        {
            if ((node_type == EnEvtTreeElem.TREE_NODE_TYPE_FOLDER_FORMS)
             || (node_type == EnEvtTreeElem.TREE_NODE_TYPE_FOLDER_FILTERS))
            {
                int treenum = 0;
                int checknum = 0;

                if (childs != null)
                {
                    for (int i = 0; i < childs.Count; i++)
                    {
                        if (childs[i].get_is_checkable())
                        {
                            treenum++;
                            if (childs[i].get_is_checked())
                            {
                                checknum++;
                            }
                        }
                    }
                }

                // With 3 checkable children, 3 checked gives CHECKED and 2 checked gives
                // HALF_CHECKED; 0 checked, or no checkable child at all, gives UNCHECKED.
                if ((treenum > 0) && (checknum > 0))
                {
                    if (checknum == treenum)
                    {
                        check_state = EnTreeCheckState.TREE_NODE_CHECKED;
                    }
                    else
                    {
                        check_state = EnTreeCheckState.TREE_NODE_HALF_CHECKED;
                    }
                }
                else
                {
                    check_state = EnTreeCheckState.TREE_NODE_UNCHECKED;
                }
            }
        }

        /// <summary>
        /// Marks the node with blue background and white text.
        /// </summary>
        public void select()
        {
            is_selected = true;
            node_item.BackColor = Color.Blue;
            node_item.ForeColor = Color.White;
        }

        public void unselect()
        {
            is_selected = false;
            node_item.BackColor = _unsel_back_color;
            node_item.ForeColor = _unsel_fore_color;
        }


        //Рекурсия
        public CREvtTreeElem find_wnd_node(TreeNode nd)
        {
            CREvtTreeElem ret = null;

            if (nd == node_item)
            {
                return this;
            }

            if (childs != null)
            {
                for (int i = 0; i < childs.Count; i++)
                {
                    ret = childs[i].find_wnd_node(nd);

                    if (ret != null)
                    {
                        return ret;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Unchecks every non-button child whose caption differs from except, leaving the matching
        /// one alone; a caller uses this to make one selection exclusive, and must still call
        /// update_int on this folder to refresh its own mark.
        /// </summary>
        public void clear_childs_except(string except)
        {
            if ((node_type == EnEvtTreeElem.TREE_NODE_TYPE_FOLDER_FORMS)
             || (node_type == EnEvtTreeElem.TREE_NODE_TYPE_FOLDER_FILTERS))
            {
                for (int i = 0; i < childs.Count; i++)
                {
                    if ((childs[i].get_real_caption() != except)
                     && (!childs[i].is_button_mode))
                    {
                        childs[i].set_checked(EnTreeCheckState.TREE_NODE_UNCHECKED);
                        // Each changed child is refreshed at once so its image shows the unchecked
                        // state.
                        childs[i].update_int();
                    }
                }
            }
        }

        /// <summary>
        /// Detaches the first child that is the same object from both the TreeView and the logical
        /// list; nothing happens if it is not a direct child.
        /// </summary>
        public void remove_child_node(CREvtTreeElem to_del)
        {
            for (int i = 0; i < childs.Count; i++)
            {
                if (childs[i] == to_del)
                {
                    to_del.node_item.Remove();
                    childs.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Searches the direct children, descending only into forms and filters folders before
        /// testing the folder itself; plain FOLDER children are not searched, and null comes back
        /// when nothing matches.
        /// </summary>
        public CREvtTreeElem find_node_by_text(string s_text, EnEvtTreeElem elem_type)
        {
            CREvtTreeElem ret = null;

            for (int i = 0; i < childs.Count; i++)
            {
                if ((childs[i].node_type == EnEvtTreeElem.TREE_NODE_TYPE_FOLDER_FORMS)
                 || (childs[i].node_type == EnEvtTreeElem.TREE_NODE_TYPE_FOLDER_FILTERS))
                {
                    //Рекурсия
                    CREvtTreeElem elem = childs[i].find_node_by_text(s_text, elem_type);

                    if (elem != null)
                    {
                        return elem;
                    }
                }

                // Both type and exact caption must match, so a folder with the wanted caption is
                // found only when elem_type names that folder kind.
                if ((childs[i].node_type == elem_type)
                 && (childs[i].caption == s_text))
                {
                    return childs[i];
                }
            }
            return ret;
        }

        /// <summary>
        /// Handles a mouse release over the tree; elem_for_context is set only for a right click on
        /// a filter label, telling the caller which element a context menu belongs to.
        /// </summary>
        public void on_mouse_up(MouseEventArgs e, out CREvtTreeElem elem_for_context)
        {
            elem_for_context = null;

            if (_tree_obj == null)
            {
                throw new RexBaseException("CRTreeElem, _tree_obj = null!", true, false);
            }

            TreeViewHitTestInfo hit_obj = _tree_obj.HitTest(e.Location);

            if (hit_obj == null)
            {
                return;
            }

            // Clicks on the expand box, indent or empty space change nothing.
            if ((hit_obj.Location != TreeViewHitTestLocations.Image)
             && (hit_obj.Location != TreeViewHitTestLocations.Label))
            {
                return;
            }

            CREvtTreeElem clicked_not_naked = find_wnd_node(hit_obj.Node);

            if (clicked_not_naked == null)
            {
                return;
            }

            // Forms and filters folders pass this test but match no branch below, so events_filter
            // stays null and nothing is saved.
            if (clicked_not_naked.node_type == EnEvtTreeElem.TREE_NODE_TYPE_FOLDER)
            {
                return;
            }


            //Раз пошли дальше - фильтр или форматы!
            //Фильтр или форматы событий.
            RCFilter events_filter = null;
            bool to_del_old_filter = false;

            if ((clicked_not_naked.node_type == EnEvtTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS)
             || (clicked_not_naked.node_type == EnEvtTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER))
            {
                events_filter = TrGlobal.global_options.get_evt_filter1();

                string elem_caption = clicked_not_naked.get_caption();

                // The add button opens the filter dialog; on OK a new user filter is created and
                // selected, and a checked element for it is added to the same folder before the
                // button.
                if (clicked_not_naked.get_is_button_mode())
                {
                    List<RCConditionItem> list_items = new List<RCConditionItem>();
                    CFormFilter form_filter = new CFormFilter();
                    form_filter.is_name_editable = true;
                    form_filter.new_filter_name = "";
                    form_filter.is_evt_filter = true;
                    form_filter.ShowDialog();
                    if (form_filter.DialogResult == DialogResult.OK)
                    {
                        elem_caption = form_filter.new_filter_name;
                        RCEvtUserFilter new_filter = new RCEvtUserFilter(form_filter.sorted_conditions, elem_caption);
                        bool added = events_filter.add_new_user_filter(new_filter);
                        if (added)
                        {
                            events_filter.set_user_filter_selected(elem_caption, true);
                            CREvtTreeElem parent_to_add = clicked_not_naked.get_parent();        //правильно, что так не напрямую!!!

                            CREvtTreeElem to_add = new CREvtTreeElem(elem_caption, CREvtTreeElem.EnEvtTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER, EnTreeCheckState.TREE_NODE_CHECKED, false, 100);
                            to_add.construct();
                            parent_to_add.add_child(to_add);

                            // A newly added filter becomes the only selected one, so its siblings
                            // are cleared further down.
                            to_del_old_filter = true;
                        }
                        else
                        {
                            base_utils.ShowErrorMessage("Не удалось добавить фильтр, возможно фильтр '" + new_filter.get_filter_name() + "' уже есть в системе!", "");
                        }
                    }
                }
                else
                {
                    // A right click on a filter label only returns the element for a context menu
                    // and leaves the filter unchanged.
                    if ((hit_obj.Location == TreeViewHitTestLocations.Label)
                     && (clicked_not_naked.node_type == EnEvtTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER)
                     && (e.Button == MouseButtons.Right))
                    {
                        elem_for_context = clicked_not_naked;
                        return;
                    }

                    // Clicking the image of an unchecked element adds it to the selection, while
                    // clicking a label selects that element alone; clicking the image of a checked
                    // element removes it.
                    if ((!clicked_not_naked.get_is_checked())
                      || (hit_obj.Location == TreeViewHitTestLocations.Label))
                    {
                        // The second argument of the set_..._selected calls is true only for a
                        // label click, matching the exclusive clear of siblings below.
                        to_del_old_filter = (hit_obj.Location == TreeViewHitTestLocations.Label);
                        bool changed = false;
                        if (clicked_not_naked.node_type == EnEvtTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS)
                        {
                            int f_id = (int)clicked_not_naked.logical_id;
                            changed = events_filter.set_form_id_selected(f_id, to_del_old_filter);
                        }
                        else
                        {
                            changed = events_filter.set_user_filter_selected(elem_caption, to_del_old_filter);
                        }
                        // The element is marked only when the filter reports a change.
                        if (changed)
                        {
                            clicked_not_naked.set_checked(EnTreeCheckState.TREE_NODE_CHECKED);
                        }
                    }
                    else
                    {
                        if (clicked_not_naked.node_type == EnEvtTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS)
                        {
                            int f_id = (int)clicked_not_naked.logical_id;
                            events_filter.clear_form_id_selected(f_id);
                        }
                        else
                        {
                            events_filter.clear_user_filter_selected(elem_caption);
                        }
                        clicked_not_naked.set_checked(CREvtTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED);
                    }

                    clicked_not_naked.update_int();
                }

                // The folder is fetched through get_parent, and its update_int recomputes the
                // folder mark from the changed children.
                CREvtTreeElem parent = clicked_not_naked.get_parent();     //правильно, что так не напрямую!!!
                if (to_del_old_filter)
                {
                    parent.clear_childs_except(elem_caption);
                }

                parent.update_int();
            }


            // The global filter is saved after every element click, including a cancelled add
            // dialog, while folder clicks skip this.
            if (events_filter != null)
            {
                events_filter.reset_confirmed();
                TrGlobal.global_options.set_new_evt_filter1(events_filter);
                TrGlobal.global_options.flush_config_on_disk("");
            }
        }
    }
}
