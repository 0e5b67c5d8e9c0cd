/*
 * Mirrors a WinForms notification tree as a tree of wrapper elements: a main root holds group
 * roots, group roots hold elements, and elements may hold tag elements. Build the tree bottom-up,
 * because construct asks every child for its TreeNode through get_item, which throws until that
 * child has been constructed. The top element gets the TreeView through set_wnd_tree and handles
 * mouse-up. It finds the clicked wrapper by matching TreeNode references, clears selection across
 * its whole subtree, then marks the new selection. Each element keeps its own selected, active and
 * temporary flags, which select, unselect and update_int turn into font, colors, caption and image
 * index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ixvobex
{
    //отдельный элемент дерева (враппер) - который может быть корневым (отвечает за группу) или простым
    internal class CRNotifyTreeElem
    {
        /// <summary>
        /// Kind of a node in the hierarchy. MAIN_ROOT is 100 rather than following the 0..2
        /// sequence, and on_mouse_up also uses it as the default reported type when no element or
        /// group was picked.
        /// </summary>
        public enum EnNotifyTreeElem
        {
            TREE_NODE_NOT_TYPE_MAIN_ROOT = 100,
            TREE_NODE_NOT_TYPE_ROOT = 0,
            TREE_NODE_NOT_TYPE_ELEM = 1,
            TREE_NODE_NOT_TYPE_TAG_ELEM = 2
        };

        /// <summary>
        /// Notification type. Only the first constructor assigns it; elements built by the workflow
        /// constructor are described by we_base_type and we_type instead.
        /// </summary>
        private RCNotifyType item_type;
        private EnNotifyTreeElem node_type;
        private cb_workflow.EnWeType we_type;
        private cb_workflow.EnWeTypeBase we_base_type;
        private bool is_selected;
        /// <summary>
        /// Wrapped child elements in display order; their TreeNodes are the children of node_item.
        /// </summary>
        protected List<CRNotifyTreeElem> childs = new List<CRNotifyTreeElem>();
        /// <summary>
        /// Null until construct runs. Most methods below dereference it, so they need a constructed
        /// element.
        /// </summary>
        protected TreeNode node_item;
        private String caption;
        public CRNotifyTreeElem parent;
        /// <summary>
        /// Stays -1 unless a constructor sets it. It is matched together with node_type by the find
        /// and remove methods, and reported to the caller when an element is clicked.
        /// </summary>
        public int logical_id = -1;
        /// <summary>
        /// A non-empty value switches a tag element to image 9 in get_img_index. It is also one of
        /// the two keys tried by remove_child_by_str_logical_id.
        /// </summary>
        public String logical_str_id = "";
        public String sub_form_name = "";
        private TreeView _tree_obj;
        private bool is_temporary;
        private bool is_active;
        private bool is_we_type;
        /// <summary>
        /// The node's colors right after construct creates it, before any selection styling.
        /// unselect and temporary select restore them.
        /// </summary>
        private Color _unsel_back_color;
        private Color _unsel_fore_color;

        /// <summary>
        /// Notification-type constructor. For root kinds, the passed text is replaced: the main
        /// root gets a fixed caption, and a group root gets the caption RCNotify derives from the
        /// notification type.
        /// </summary>
        public CRNotifyTreeElem(String text, RCNotifyType _type, EnNotifyTreeElem _n_type, int _id, bool _is_active = true, bool _is_selected = false)
        {
            node_type = _n_type;
            caption = text;
            item_type = _type;
            caption = text;
            is_selected = _is_selected;
            logical_id = _id;
            _tree_obj = null;
            is_temporary = false;
            is_active = _is_active;
            if (node_type == EnNotifyTreeElem.TREE_NODE_NOT_TYPE_ROOT || node_type == EnNotifyTreeElem.TREE_NODE_NOT_TYPE_MAIN_ROOT)
            {
                if (node_type == EnNotifyTreeElem.TREE_NODE_NOT_TYPE_MAIN_ROOT)
                {
                    caption = "Уведомления";
                }
                if (node_type == EnNotifyTreeElem.TREE_NODE_NOT_TYPE_ROOT)
                {
                    caption = RCNotify.get_not_caption_by_type(item_type);
                }
            }
        }

        /// <summary>
        /// Workflow-event constructor. It mirrors the first one, but a group root's caption comes
        /// from the workflow base type and the main root gets its own fixed caption.
        /// </summary>
        public CRNotifyTreeElem(String text, cb_workflow.EnWeTypeBase we_base_t, cb_workflow.EnWeType we_t, EnNotifyTreeElem _n_type, int _id, bool _is_active, bool _is_selected = false)
        {
            node_type = _n_type;
            caption = text;
            is_selected = _is_selected;
            logical_id = _id;
            _tree_obj = null;
            is_temporary = false;
            is_active = _is_active;
            we_base_type = we_base_t;
            we_type = we_t;
            if (node_type == EnNotifyTreeElem.TREE_NODE_NOT_TYPE_ROOT || node_type == EnNotifyTreeElem.TREE_NODE_NOT_TYPE_MAIN_ROOT)
            {
                if (node_type == EnNotifyTreeElem.TREE_NODE_NOT_TYPE_MAIN_ROOT)
                {
                    caption = "Контроль событий";
                }
                if (node_type == EnNotifyTreeElem.TREE_NODE_NOT_TYPE_ROOT)
                {
                    caption = cb_workflow.RCWeNotify.BaseWeTypeToStr(we_base_t);
                }
            }
        }

        /// <summary>
        /// Depth-first, pre-order search comparing TreeNode references. It returns the first
        /// wrapper whose node_item is nd, or null if nd belongs to no element in this subtree.
        /// </summary>
        public CRNotifyTreeElem find_wnd_node(TreeNode nd)
        {
            CRNotifyTreeElem ret = null;
            if (nd == node_item)
            {
                return this;
            }
            if (childs != null)
            {
                for (int i = 0; i < childs.Count; i++)
                {
                    if ((ret = childs[i].find_wnd_node(nd)) != null)
                    {
                        return ret;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Recursive depth-first search on the pair of id and node type. An element with the right
        /// id but another type is passed over, and the search continues into its children.
        /// </summary>
        public CRNotifyTreeElem find_node_by_logical_id(int l_id, EnNotifyTreeElem _NodeType)
        {
            if (logical_id == l_id && node_type == _NodeType)
            {
                return this;
            }
            if (childs != null)
            {
                for (int i = 0; i < childs.Count; i++)
                {
                    CRNotifyTreeElem ret = childs[i].find_node_by_logical_id(l_id, _NodeType);
                    if (ret != null)
                    {
                        return ret;
                    }
                }
            }
            return null;
        }

        public void remove_all_childs()
        {
            // Walks from the end so that RemoveAt never shifts an index not yet visited. Each
            // child's TreeNode is also removed from the TreeView, but the child's own children
            // stay attached to it.
            if (childs != null)
            {
                for (int i = childs.Count() - 1; i >= 0; i--)
                {
                    if (childs[i].node_item != null)
                    {
                        childs[i].node_item.Remove();
                    }
                    childs.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Looks at direct children only and removes the first one matching both id and type, from
        /// the list and from the TreeView. Returning right after RemoveAt means the loop never sees
        /// the shifted indexes.
        /// </summary>
        public void remove_child_by_logical_id(int _l_id, EnNotifyTreeElem _node_type)
        {
            if (childs != null)
            {
                for (int i = 0; i < childs.Count; i++)
                {
                    if (childs[i].logical_id == _l_id && childs[i].node_type == _node_type)
                    {
                        if (childs[i].node_item != null)
                        {
                            childs[i].node_item.Remove();
                        }
                        childs.RemoveAt(i);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// A direct child matches when either its logical_str_id or its sub_form_name equals str_id
        /// and its node type also matches. Only the first such child is removed.
        /// </summary>
        public void remove_child_by_str_logical_id(String str_id, EnNotifyTreeElem _node_type)
        {
            if (childs != null)
            {
                for (int i = 0; i < childs.Count; i++)
                {
                    if (childs[i].logical_str_id == str_id || childs[i].sub_form_name == str_id)
                    {
                        if (childs[i].node_type == _node_type)
                        {
                            if (childs[i].node_item != null)
                            {
                                childs[i].node_item.Remove();
                            }
                            childs.RemoveAt(i);
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same removal as above, but matching sub_form_name alone together with the node type.
        /// </summary>
        public void remove_child_by_sub_form_name(String str_id, EnNotifyTreeElem _node_type)
        {
            if (childs != null)
            {
                for (int i = 0; i < childs.Count; i++)
                {
                    if (childs[i].sub_form_name == str_id && childs[i].node_type == _node_type)
                    {
                        if (childs[i].node_item != null)
                        {
                            childs[i].node_item.Remove();
                        }
                        childs.RemoveAt(i);
                        return;
                    }
                }
            }
        }

        //нажатия
        public void clear_all_selected_state()
        {
            // Recurses through the whole subtree. unselect reads node_item, so every element below
            // must already be constructed.
            is_selected = false;
            unselect();
            for (int i = 0; i < childs.Count; i++)
            {
                childs[i].clear_all_selected_state();
            }
        }

        /// <summary>
        /// Call this on the top element, so the reset in clear_all_selected_state covers the whole
        /// tree. It returns false when the click hit no image or label of a known element. It
        /// returns true without changing selection for the main root or a tag element. For an
        /// element, it selects the element and its parent group and reports the element's
        /// logical_id. For a group root, it selects and refreshes it and leaves new_selected_id at
        /// -1.
        /// </summary>
        public bool on_mouse_up(MouseEventArgs e, out int new_selected_id, out bool adjust_selection,out EnNotifyTreeElem sel_elem_type)
        {
            new_selected_id = -1;
            adjust_selection = false;
            sel_elem_type = EnNotifyTreeElem.TREE_NODE_NOT_TYPE_MAIN_ROOT;
            // set_wnd_tree must have been called on this element first, since HitTest needs the
            // TreeView.
            if (_tree_obj == null)
            {
                throw new RexBaseException("CRTreeElem, _tree_obj = null!");
            }

            var hitInfo = _tree_obj.HitTest(e.Location);
            if (hitInfo == null)
            {
                return false;
            }
            // Only clicks on a node's icon or text count. Clicks on indentation, plus/minus
            // buttons or empty row space are ignored.
            if (hitInfo.Location != TreeViewHitTestLocations.Image && hitInfo.Location != TreeViewHitTestLocations.Label)
            {
                return false;
            }
            CRNotifyTreeElem fnd = find_wnd_node(hitInfo.Node);
            if (fnd == null)
            {
                return false;
            }
            if (fnd.node_type == EnNotifyTreeElem.TREE_NODE_NOT_TYPE_MAIN_ROOT)
            {
                return true;
            }
            if (fnd.node_type == EnNotifyTreeElem.TREE_NODE_NOT_TYPE_TAG_ELEM)
            {
                return true;
            }
            clear_all_selected_state();
            if (fnd.node_type == EnNotifyTreeElem.TREE_NODE_NOT_TYPE_ELEM)
            {
                fnd.select();
                // parent is set by add_child, so an element must have been added under a group for
                // this line to work.
                fnd.parent.select();
                adjust_selection = true;
                new_selected_id = fnd.logical_id;
                sel_elem_type = fnd.node_type;
            }
            if (fnd.node_type == EnNotifyTreeElem.TREE_NODE_NOT_TYPE_ROOT)
            {
                fnd.select();
                fnd.update_int();
                adjust_selection = true;
                sel_elem_type = fnd.node_type;
            }
            return true;
        }

        public void set_wnd_tree(TreeView tv)
        {
            _tree_obj = tv;
        }

        /// <summary>
        /// Throws if construct has not yet run. construct relies on this when collecting child
        /// nodes.
        /// </summary>
        public TreeNode get_item()
        {
            if (node_item == null)
            {
                throw new RexBaseException("CRTreeElem - использовано, но не инициализировано!");
            }
            return node_item;
        }

        //внутренние функции
        protected String get_real_caption()
        {
            // Temporary elements show a trailing marker: caption "Report" becomes "Report *".
            if (is_temporary)
            {
                return caption + " *";
            }
            return caption;
        }

        /// <summary>
        /// Index into the TreeView's image list. One captioned element of the PIF-new-status type
        /// is checked first and gets 3. Otherwise: main root 0; group root 1, or 8 for the
        /// runtime-error type; element 4 when active and 5 when inactive, or 6 and 7 for runtime
        /// errors; tag element 9 with a string id, else 2.
        /// </summary>
        public int get_img_index()
        {
            if (node_type == EnNotifyTreeElem.TREE_NODE_NOT_TYPE_MAIN_ROOT)
            {
                return 0;
            }
            if(node_type == EnNotifyTreeElem.TREE_NODE_NOT_TYPE_ELEM && caption == "СУТОЧНЫЙ ОТЧЕТ ПО ОТПРАВЛЕННЫМ" && item_type == RCNotifyType.NOTIFY_TYPE_PIF_NEW_STATUS)
            {
                return 3;
            }

            if (node_type == EnNotifyTreeElem.TREE_NODE_NOT_TYPE_ROOT)
            {
                if (item_type == RCNotifyType.NOTIFY_TYPE_RUNTIME_ERROR)
                {
                    return 8;
                }

                return 1;
            }
            if (node_type == EnNotifyTreeElem.TREE_NODE_NOT_TYPE_ELEM)
            {
                if (item_type == RCNotifyType.NOTIFY_TYPE_RUNTIME_ERROR)
                {
                    if (!is_active)
                    {
                        return 7;
                    }
                    return 6;
                }
                else
                {
                    if (!is_active)
                    {
                        return 5;
                    }
                    return 4;
                }
            }
            if (node_type == EnNotifyTreeElem.TREE_NODE_NOT_TYPE_TAG_ELEM)
            {
                if (logical_str_id != "")
                {
                    return 9;
                }
                return 2;
            }
            return 0;
        }


        /// <summary>
        /// Links the child both ways. If this element already has a TreeNode, the child's node is
        /// attached at once, so the child should already be constructed. If not, this element's
        /// later construct collects the child's node from childs.
        /// </summary>
        public void add_child(CRNotifyTreeElem _other)
        {
            _other.parent = this;
            childs.Add(_other);
            if (node_item != null)
            {
                node_item.Nodes.Add(_other.node_item);
            }
        }

        /// <summary>
        /// Creates node_item from the caption and image index, with the already built TreeNodes of
        /// all children. Passing __parent then hooks this element under it through add_child.
        /// </summary>
        public void construct(CRNotifyTreeElem __parent = null)
        {
            int img_index = get_img_index();
            String str_caption = get_real_caption();
            if (childs.Count > 0)
            {
                
                TreeNode[] evArray = new TreeNode[childs.Count];
                for (int i = 0; i < childs.Count; i++)
                {
                    evArray[i] = childs[i].get_item();
                }
                if (img_index == -1)
                {
                    node_item = new TreeNode(str_caption, evArray);
                }
                else
                {
                    node_item = new TreeNode(str_caption, img_index, img_index, evArray);
                }
            }
            else
            {
                if (img_index == -1)
                {
                    node_item = new TreeNode(str_caption);
                }
                else
                {
                    node_item = new TreeNode(str_caption, img_index, img_index);
                }
            }
            if (__parent != null)
            {
                __parent.add_child(this);
            }
            // Colors are captured before select or unselect runs, so they hold the TreeView's
            // plain look for later restoring.
            _unsel_back_color = node_item.BackColor;
            _unsel_fore_color = node_item.ForeColor;
            if (is_selected)
            {
                select();
            }
            else
            {
                unselect();
            }
        }

        /// <summary>
        /// Group roots show selection as a bold font. Other elements get white text on blue, or,
        /// when temporary, blue text on the normal background. A regular font is created first when
        /// the node has none. The caption is rewritten at the end so the temporary marker is
        /// current.
        /// </summary>
        public void select()
        {
            is_selected = true;
            if(node_item.NodeFont == null)
            {
                node_item.NodeFont = new Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            }

            if (node_type == EnNotifyTreeElem.TREE_NODE_NOT_TYPE_ROOT)
            {
                node_item.NodeFont = new Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, GraphicsUnit.Point, ((byte)(204)));
            }
            else
            {
                if (is_temporary)
                {
                    node_item.BackColor = this._unsel_back_color;
                    node_item.ForeColor = Color.Blue;
                }
                else
                {
                    node_item.BackColor = Color.Blue;
                    node_item.ForeColor = Color.White;
                }
            }
            node_item.Text = get_real_caption();
        }

        /// <summary>
        /// Turns a bold font back to regular, keeping the rest of the font. Non-root nodes get
        /// their captured background back. Their text turns light gray when the element is
        /// inactive, or when a tag element's parent is inactive; otherwise it gets the captured
        /// text color.
        /// </summary>
        public void unselect()
        {
            is_selected = false;
            if(node_item.NodeFont != null)
            {
                if(node_item.NodeFont.Bold == true)
                {
                    node_item.NodeFont = new Font(node_item.NodeFont, FontStyle.Regular);
                }
            }

            if (node_type == EnNotifyTreeElem.TREE_NODE_NOT_TYPE_ROOT)
            {
                if (node_item.NodeFont == null)
                {
                    node_item.NodeFont = new Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
                }

            }
            else
            {
                node_item.BackColor = this._unsel_back_color;
                bool is_not_active = false;
                if(node_type == EnNotifyTreeElem.TREE_NODE_NOT_TYPE_TAG_ELEM)
                {
                    if (parent != null)
                    {
                        if (parent.is_active == false)
                        {
                            is_not_active = true;
                        }
                    }
                }
                if(is_active == false && node_type == EnNotifyTreeElem.TREE_NODE_NOT_TYPE_ELEM)
                {
                    is_not_active = true;
                }
                if (is_not_active)
                {
                    node_item.ForeColor = Color.LightGray;
                }
                else
                {
                    node_item.ForeColor = this._unsel_fore_color;
                }
                
            }
        }

        /// <summary>
        /// Reapplies selection styling, caption and image index after flags or caption changed. It
        /// recurses only from elements into their tag children, so refreshing a group root leaves
        /// its elements as they were.
        /// </summary>
        public void update_int()
        {
            if (is_selected)
            {
                select();
            }
            else
            {
                unselect();
            }
            int img_index = get_img_index();
            String str_caption = get_real_caption();
            if (node_item != null)
            {
                node_item.Text = str_caption;
                // Only ImageIndex is refreshed here; construct set both image indexes to the same
                // value.
                node_item.ImageIndex = img_index;
            }
            if (node_type == EnNotifyTreeElem.TREE_NODE_NOT_TYPE_ELEM)
            {
                for (int i = 0; i < childs.Count; i++)
                {
                    childs[i].update_int();
                }
            }
        }

        /// <summary>
        /// Changes only the stored text. The visible node shows it after the next select or
        /// update_int.
        /// </summary>
        public void set_caption(String _n_c)
        {
            caption = _n_c;
        }

        /// <summary>
        /// Scans direct children only and returns the notification type of the first selected one.
        /// If none is selected, it returns the first type from RCNotify.enum_all_types, passing the
        /// auth parameters through unchanged, and sets _selected_elem to null.
        /// </summary>
        public RCNotifyType get_root_sel_type(out CRNotifyTreeElem _selected_elem, Byte auth_key1, Byte auth_key2, Byte auth_key3, String auth_lic_to)
        {
            
            for (int i = 0; i < childs.Count; i++)
            {
                if (childs[i].is_selected)
                {
                    _selected_elem = childs[i];
                    return childs[i].item_type;
                }
                   
            }
            _selected_elem = null;
            return RCNotify.enum_all_types(false, auth_key1, auth_key2, auth_key3, auth_lic_to)[0];
        }

        /// <summary>
        /// Workflow counterpart of get_root_sel_type. It returns the first selected direct child's
        /// base type, or EN_WE_BASE_TYPE_NOT_SET with a null element.
        /// </summary>
        public cb_workflow.EnWeTypeBase get_root_sel_type_we(out CRNotifyTreeElem _selected_elem)
        {
            for (int i = 0; i < childs.Count; i++)
            {
                if (childs[i].is_selected)
                {
                    _selected_elem = childs[i];
                    return childs[i].we_base_type;
                }

            }
            _selected_elem = null;
            return cb_workflow.EnWeTypeBase.EN_WE_BASE_TYPE_NOT_SET;
        }

        /// <summary>
        /// Both expand methods need a constructed node_item.
        /// </summary>
        public void expand_all()
        {
             node_item.ExpandAll();
        }
        public void expand()
        {
            node_item.Expand();
        }
        /// <summary>
        /// Flag only. The " *" marker and the temporary selection colors appear on the next select
        /// or update_int.
        /// </summary>
        public void set_is_temporary(bool _is_on = true)
        {
            is_temporary = _is_on;
        }
        /// <summary>
        /// Flag only. The gray text and inactive image appear on the next unselect or update_int.
        /// </summary>
        public void set_is_active(bool _is_act)
        {
            is_active = _is_act;
        }

        /// <summary>
        /// Marks the element as workflow-based. is_we below is the only reader in this class.
        /// </summary>
        public void set_we_type()
        {
            is_we_type = true;
        }

        public bool is_we
        {
            get
            {
                return is_we_type;
            }
        }
    }
}
