/*
 * Wraps a WinForms TreeNode in a tree of elements, each with a type (root, folder or rule
 * element), a logical id and a selection flag, and keeps the node's text, image and colours in
 * step with those fields. The tree is built bottom-up: construct reads each child's TreeNode
 * through get_item, which throws until that child has been constructed. The root receives the
 * TreeView's mouse-up events, maps the clicked TreeNode back to its element, moves the selection,
 * and then updates the global rule filters and the main form's rule controls. A temporary rule
 * attached to an element marks its caption as new and changes how it looks when selected.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Reflection.Emit;
using System.Windows.Forms;

namespace ixvobex {
	/// <summary>
	/// Элемент дерева
	/// </summary>
	class CRTreeElem {

		/// <summary>
		/// Only a root element may handle mouse events, folders switch the rule filter section, and
		/// elements open a rule for editing.
		/// </summary>
		public enum EnTreeElem {
			TREE_NODE_TYPE_ROOT		= 0,
			TREE_NODE_TYPE_FOLDER	= 1,
			TREE_NODE_TYPE_ELEMENT  = 2,
		}
		/// <summary>
		/// These values are passed as the TreeNode image index; get_img_index returns -1 when no
		/// image applies.
		/// </summary>
		public const int IMG_TREE_RULE_FOLDER		= 1;
		public const int IMG_TREE_RULE_ITEM_ACT		= 2;
		public const int IMG_TREE_RULE_ITEM_INACT	= 0;

		/// <summary>
		/// This is the raw caption without the "new" suffix; find_elem_by_name and the folder check
		/// in on_mouse_up compare against it.
		/// </summary>
		public string caption;
		public bool is_checked;
		public bool is_selected;
		/// <summary>
		/// on_mouse_up passes this id to get_rule_by_id to load the clicked rule.
		/// </summary>
		public long logical_id = -1; //идентификатор узла
		public bool is_active = true;
		public EnTreeElem node_type;
		/// <summary>
		/// This stays null until construct runs, and the select, colour and expand methods
		/// dereference it.
		/// </summary>
		protected System.Windows.Forms.TreeNode node_item;
		protected List<CRTreeElem> childs;
		public CRTreeElem parent;
		private System.Windows.Forms.TreeView _tree_obj;
		/// <summary>
		/// Both colours are captured from the fresh node in construct, so unselect can restore the
		/// original look; sel_txt_color holds the unselected text colour.
		/// </summary>
		private System.Drawing.Color unsel_back_color;
		private System.Drawing.Color sel_txt_color;

		//******* справочные данные для визуализации изменений в узлах деревьев
		// правило из памяти, которое сейчас не выбрано (показываем новые версии своих настроек)
		protected RCRule _temp_rule;

		public RCRule get_temporary_rule () {
			return _temp_rule;
		}
		public void set_temporary_rule (RCRule t_rule) { 
			_temp_rule = t_rule;
		}
		
		public void set_wnd_tree (System.Windows.Forms.TreeView tv) {
			_tree_obj = tv;
		}
		public CRTreeElem get_parent () {
			return parent;  
		}
		/// <summary>
		/// For example, caption "R1" with a temporary rule set is displayed as "R1 (новое)".
		/// </summary>
		public string get_real_caption() {
			if (_temp_rule != null)	{
				return caption + " (новое)";
			} else {
				return caption;
			} 
		} 

		/// <summary>
		/// All children must already be constructed, because their TreeNodes are collected into the
		/// new node.
		/// </summary>
		public void construct () {
			int img_index = get_img_index();
			string capt = get_real_caption();
			if (childs != null) {
				System.Windows.Forms.TreeNode[] _childs = new System.Windows.Forms.TreeNode[childs.Count];

				for (int i = 0; i < childs.Count; i++) {
					_childs[i] = childs[i].get_item();
				}

				if (img_index == -1) {
					node_item = new System.Windows.Forms.TreeNode(capt, _childs);
				}
				else {
					node_item = new System.Windows.Forms.TreeNode(capt, img_index, img_index, _childs);
				}
			} 
			else {
				if (img_index == -1) {
					node_item = new System.Windows.Forms.TreeNode(capt);
				}
				else {
					node_item = new System.Windows.Forms.TreeNode(capt, img_index, img_index);
				}
			}

			// The colours are read before select runs, so they hold the defaults and not the
			// highlight colours.
			unsel_back_color = node_item.BackColor;
			sel_txt_color = node_item.ForeColor;

			if (is_selected) {
				select();
			}
		}

		/// <summary>
		/// If this element already has a TreeNode, the child's node is attached at once, so the
		/// child should be constructed first.
		/// </summary>
		public void add_child (CRTreeElem _other) { 
			if (childs == null) {
				childs = new List<CRTreeElem>();
			}

			childs.Add(_other);

			_other.parent = this;

			if (node_item != null) {
				node_item.Nodes.Add(_other.node_item);
				node_item.ExpandAll();
			}
		}

		/// <summary>
		/// A root or folder maps to the folder image, and an element maps to the active or inactive
		/// image depending on is_active.
		/// </summary>
		public int get_img_index() {
			if (node_type == EnTreeElem.TREE_NODE_TYPE_ROOT || node_type == EnTreeElem.TREE_NODE_TYPE_FOLDER) {
				return IMG_TREE_RULE_FOLDER;
			}
			
			if (node_type == EnTreeElem.TREE_NODE_TYPE_ELEMENT) {
				if (is_active) {
					return IMG_TREE_RULE_ITEM_ACT; 
				}
				return IMG_TREE_RULE_ITEM_INACT;
			}
			return -1;
		}

		public System.Windows.Forms.TreeNode get_item () {
			if (node_item == null) {
				throw new RexBaseException("CRTreeElem - использовано, но не инициализировано!");
			}
			return node_item;
		}

		public EnTreeElem get_node_type () {
			return node_type;
		}

		public void expand_all () {
			node_item.ExpandAll();
		}
		/// <summary>
		/// This is a depth-first search that compares TreeNode references and returns the first
		/// element that owns nd.
		/// </summary>
		public CRTreeElem find_wnd_node (System.Windows.Forms.TreeNode nd) {
			CRTreeElem my_pf = null;

			if (nd == node_item) {
				return this;
			}
			
			if (childs != null) {
				for (int i = 0; i < childs.Count; i++) {
					my_pf = childs[i].find_wnd_node(nd);
					if (my_pf != null) {
						return my_pf;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Only direct children are checked. With recursive, the search goes down only into the
		/// first selected child and returns the deepest selected descendant, or that child itself
		/// if none is found below.
		/// </summary>
		public CRTreeElem find_selected_elem (bool recursive = false) {
			if (childs != null) {
				for (int i = 0; i < childs.Count; i++) {
					if (childs[i].is_selected) {
						if (recursive) {
							CRTreeElem my_pf = childs[i].find_selected_elem(true);
							if (my_pf != null) {
								return my_pf;
							}
						}
						return childs[i];
					}
				}
			}
			return null;
		}

		/// <summary>
		/// depth counts down by one per level, so a match happens only exactly depth levels below
		/// this element; depth 1 checks direct children only.
		/// </summary>
		public CRTreeElem find_elem_by_name (string new_name_s, int depth) {
			if (depth == 0 && caption == new_name_s) {
				return this;
			}

			if (depth >= 1 && childs != null) {
				for (int i = 0; i < childs.Count; i++) {
					CRTreeElem my_pf = null;
					my_pf = childs[i].find_elem_by_name(new_name_s, depth - 1);
					if (my_pf != null) {
						return my_pf;
					}
				}
			}

			return null;
		}

		public CRTreeElem find_elem_by_id(long id) {
			if (logical_id == id) {
				return this;
			}
			if (childs != null) {
				for (int i = 0; i < childs.Count; i++) {
					CRTreeElem my_pf = childs[i].find_elem_by_id(id);
					if (my_pf != null) {
						return my_pf;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Reapplies the colours, image and text after is_selected, is_active or the temporary rule
		/// has changed.
		/// </summary>
		public void update_int () {
			if (is_selected == false) {
				if (this.node_type == EnTreeElem.TREE_NODE_TYPE_ELEMENT) {
					node_item.BackColor = unsel_back_color;
					node_item.ForeColor = sel_txt_color;
				} else {
					node_item.BackColor = System.Drawing.Color.White;
				}
			} else {
				select();
			}

			node_item.ImageIndex = get_img_index();
			node_item.Text = get_real_caption();
		}

		/// <summary>
		/// The method returns early for an element that is not selected, so its children are not
		/// cleared even when include_child is set.
		/// </summary>
		public void unselect (bool include_child = false) {
			if (is_selected == false) {
				return;
			}

			node_item.BackColor = unsel_back_color;
			node_item.ForeColor = sel_txt_color;
			is_selected = false;

			if (childs != null & include_child == true) {
				for (int i = 0; i < childs.Count; i++) {
					childs[i].unselect(true);
				}
			}
		}

		/// <summary>
		/// An element with a temporary rule gets blue text on its normal background, other elements
		/// get white text on blue, and folders and the root get a light grey background.
		/// </summary>
		public void select () {
			if (this.node_type == EnTreeElem.TREE_NODE_TYPE_ELEMENT) {
				if (_temp_rule != null) {
					node_item.BackColor = unsel_back_color;
					node_item.ForeColor = System.Drawing.Color.Blue;
				} else {
					node_item.BackColor = System.Drawing.Color.Blue;
					node_item.ForeColor = System.Drawing.Color.White;
				}
			} else {
				node_item.BackColor = System.Drawing.Color.LightGray;
			}
			is_selected = true;
		}

		public void on_mouse_up (MouseEventArgs e) {
			if (this.node_type != EnTreeElem.TREE_NODE_TYPE_ROOT) {
				throw new RexBaseException("Вызов обработчиков только для корневых элементов");
			}
			if (_tree_obj == null) {
				throw new RexBaseException("CRTreeElem, _tree_obj = null!");
			}

			// Clicks on the expand button, the indent or the empty area right of the label are
			// ignored.
			TreeViewHitTestInfo ht  = _tree_obj.HitTest(e.Location);

			if (ht == null) {
				return;
			}

			if (ht.Location != System.Windows.Forms.TreeViewHitTestLocations.Image && 
				ht.Location != System.Windows.Forms.TreeViewHitTestLocations.Label) {
				return;
			}

			CRTreeElem new_sel_node = this.find_wnd_node(ht.Node);

			if (new_sel_node == null) {
				return;
			}

			// Clicking an element that is already selected does nothing, but clicking a selected
			// folder runs again and reapplies the filter.
			if (new_sel_node.is_selected && 
				new_sel_node.node_type == EnTreeElem.TREE_NODE_TYPE_ELEMENT) {
				return;
			}

			if (new_sel_node.node_type == EnTreeElem.TREE_NODE_TYPE_ELEMENT ||
				new_sel_node.node_type == EnTreeElem.TREE_NODE_TYPE_FOLDER) {

				// Clears the old selection in every top-level branch, both the selected child
				// inside it and the branch node itself, except the newly clicked node.
				for (int i = 0; i < childs.Count; i++) {
					CRTreeElem c_node = childs[i].find_selected_elem();
					if (c_node != null && c_node != new_sel_node) {
						c_node.unselect();
					}

					if (childs[i] != new_sel_node) {
						childs[i].unselect();
					}
				}
			} else {
				return;
			}

			new_sel_node.select();

			// When an element is selected, its parent folder is highlighted too.
			if (new_sel_node.node_type == EnTreeElem.TREE_NODE_TYPE_ELEMENT) {
				//select parent
				new_sel_node.get_parent().select();
			}

			if (new_sel_node.node_type == EnTreeElem.TREE_NODE_TYPE_FOLDER) {
				//кликнули на папку "Исходящие" / "Входящие"
				//нужно приравнять директиву фильтрации по правилам в значения "все правила исходящие / входящие"
				RCRFilter new_rf_s = TrGlobal.global_options.get_rule_s_filter();
				RCRFilter new_rf = TrGlobal.global_options.get_rule_filter();

				// Any folder caption other than "Исходящие" is treated as the incoming section.
				if (new_sel_node.caption == "Исходящие") {
					new_rf_s.set_section_selected_out();
					new_rf.set_section_selected_out();
				} else {
					new_rf_s.set_section_selected_in();
					new_rf.set_section_selected_in();
				}

				TrGlobal.global_options.set_new_rule_filter(new_rf);
				TrGlobal.global_options.set_new_rule_s_filter(new_rf_s);

				CFormIxvoBex.pFormIxvoBex.rule_clear_ctrls();
				if (TrGlobal.global_options.get_tab_mode(CRIntOptions.EnMainTabSection.TAB_SECTION_RULES) != 
					CRIntOptions.EnMainTabMode.TAB_MODE_RULES_SEARCH) {
					TrGlobal.global_options.set_tab_mode(CRIntOptions.EnMainTabMode.TAB_MODE_RULES_SEARCH);
				}
				return;
			}

			RCRFilter new_rule_filter = TrGlobal.global_options.get_rule_filter();
			RCRule curr_rule = null;
			ulong curr_db_state = 0;

			//взяли существующее правило
			lock(TrGlobal.f_data_global_locker){
				curr_rule = TrGlobal.f_data_global.get_rule_by_id(new_sel_node.logical_id);
				curr_db_state = TrGlobal.f_data_global.get_last_db_state(); 
			}
			// is_s is set when the id is not found in the global data, and the element's temporary
			// rule is edited instead.
			bool is_s = false;
			// если это новое правило, то curr_rule = null
			if (curr_rule == null) {
				//смотрим узел
				is_s = true;
				curr_rule = new_sel_node.get_temporary_rule();
			} 

			// The filter is reset and given the new id before the form controls are filled and the
			// filter is stored.
			new_rule_filter.reset_confirmed(); 
			new_rule_filter.set_new_rule_id(new_sel_node.logical_id, curr_rule.get_rule_type());
			CFormIxvoBex.pFormIxvoBex.rule_2_ctrls(curr_rule, curr_db_state, is_s);
			TrGlobal.global_options.set_new_rule_filter(new_rule_filter);

			if (TrGlobal.global_options.get_tab_mode(
				CRIntOptions.EnMainTabSection.TAB_SECTION_RULES) != CRIntOptions.EnMainTabMode.TAB_MODE_RULES_EDT) {
				TrGlobal.global_options.set_tab_mode( CRIntOptions.EnMainTabMode.TAB_MODE_RULES_EDT);
			}
		}

	}
}
