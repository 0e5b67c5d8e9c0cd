/*
 * Models one node of a checkable filter tree and mirrors it into a WinForms TreeNode. Each element
 * holds a caption, a node kind, a tab mode (direction), a check state and its child elements.
 * construct builds the TreeNode from the children's already built TreeNodes, so children must be
 * constructed before their parent. Folder check states are derived from checkable children, and
 * images are picked from mode, kind, caption and state. on_mouse_up, called on the root after
 * set_wnd_tree, hit-tests a click and finds the clicked element. It then adds, selects or clears
 * the matching filter in TrGlobal.global_options, refreshes the nodes, writes the config to disk
 * and switches the tab mode.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ixvobex
{
	class CRMsgTreeElem
	{
		/// <summary>
		/// Image indices handed to TreeNode for date filters and button nodes; the same pair style
		/// (checked, unchecked) is used by the literal indices in get_img_index.
		/// </summary>
		private const short IMG_MSG_TREE_DATE_BUTTON = 48;
		private const short IMG_MSG_TREE_DATE_CHECKED = 49;
		private const short IMG_MSG_TREE_DATE_UNCHECKED = 50;
		private const short IMG_MSG_TREE_SMEV_BUTTON_CHECK = 53;
		private const short IMG_MSG_TREE_SMEV_BUTTON_UNCHECK = 54;
		private const short IMG_MSG_TREE_SMEV_440SVK_CHECK = 55;
		private const short IMG_MSG_TREE_SMEV_440SVK_UNCHECK = 56;

		/// <summary>
		/// FOLDER_FORMS and FOLDER_FILTERS derive their check state from their children in
		/// update_check_state; ELEMENT_FILTER and ELEMENT_FORMS are the leaves a click can check or
		/// clear.
		/// </summary>
		public enum EnMsgTreeElem
		{
			TREE_NODE_TYPE_ROOT = 0,
			TREE_NODE_TYPE_FOLDER = 1,
			TREE_NODE_TYPE_FOLDER_FILTERS = 2,
			TREE_NODE_TYPE_FOLDER_FORMS = 3,
			TREE_NODE_TYPE_ELEMENT_FILTER = 4,
			TREE_NODE_TYPE_ELEMENT_FORMS = 5,
		}

		/// <summary>
		/// HALF_CHECKED is only assigned by update_check_state to folders with some but not all
		/// checkable children checked; get_is_checked treats it as not checked.
		/// </summary>
		public enum EnTreeCheckState
		{
			TREE_NODE_UNCHECKED = 0,
			TREE_NODE_CHECKED = 1,
			TREE_NODE_HALF_CHECKED = 10,
		}

		/// <summary>
		/// Public because find_node_by_text and on_mouse_up read it on other instances.
		/// </summary>
		public EnMsgTreeElem node_type;
		/// <summary>
		/// Drives the blue/white colouring in construct and update_int, and is what
		/// get_global_tree_direction looks for.
		/// </summary>
		bool is_selected;
		EnTreeCheckState check_state;
		/// <summary>
		/// Display override for caption; the empty string means "use caption". caption itself stays
		/// the key for matching and filter names.
		/// </summary>
		string rc_caption = "";
		string caption;
		/// <summary>
		/// Kept index-for-index in step with node_item.Nodes once constructed; the add and remove
		/// methods update both sides.
		/// </summary>
		protected List<CRMsgTreeElem> childs = new List<CRMsgTreeElem>();
		CRIntOptions.EnMainTabMode direction;
		/// <summary>
		/// Marks a leaf that acts as an "add filter" button: it is never checkable, add_child keeps
		/// it last among its siblings, and a click opens a dialog instead of toggling.
		/// </summary>
		bool is_button_mode;
		/// <summary>
		/// Set on user date filters so add_child_after_date can place new date filters after the
		/// last one.
		/// </summary>
		bool is_date_filter;

		/// <summary>
		/// Null until construct runs; get_item, expand_all, select and unselect depend on it.
		/// </summary>
		protected TreeNode node_item;
		/// <summary>
		/// Identifier passed, cast to int, to the filters' set/clear_doc_id and form_id calls for
		/// form leaves.
		/// </summary>
		public long logical_id;
		public string logical_id_str;
		/// <summary>
		/// TreeView used by on_mouse_up for hit testing; set through set_wnd_tree.
		/// </summary>
		TreeView _tree_obj;
		/// <summary>
		/// Assigned by every add_child variant; an element never added to another keeps null.
		/// </summary>
		public CRMsgTreeElem parent;
		/// <summary>
		/// Colours captured in construct before any selection colouring, so unselect can restore
		/// them.
		/// </summary>
		Color _unsel_back_color;
		Color _unsel_fore_color;

		/// <summary>
		/// Leaves node_item unbuilt; set_button_mode or set_date_filter must come before construct
		/// for their font and image effects. logical_id ends up as id, which defaults to -1.
		/// </summary>
		public CRMsgTreeElem(string text, EnMsgTreeElem type, CRIntOptions.EnMainTabMode _direction,
			EnTreeCheckState c_state, bool is_select, long id = -1)
		{
			logical_id = -1;
			logical_id_str = "";
			caption = text;
			node_type = type;
			check_state = c_state;
			is_selected = is_select;
			logical_id = id;
			_tree_obj = null;
			direction = _direction;
		}

		/// <summary>
		/// Only leaf elements outside button mode count; update_check_state uses this to ignore
		/// folders and "add" buttons.
		/// </summary>
		public bool get_is_checkable()
		{
			if ((node_type == EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER) ||
				(node_type == EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS))
			{
				if (!is_button_mode)
					return true;
			}
			return false;
		}

		public bool get_is_checked()
		{
			if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
				return true;
			return false;
		}

		/// <summary>
		/// Stores the state only; the TreeNode image changes when update_int or construct runs
		/// next.
		/// </summary>
		public void set_checked(EnTreeCheckState new_state)
		{
			check_state = new_state;
		}

		public bool get_is_button_mode()
		{
			return is_button_mode;
		}

		public void set_button_mode()
		{
			is_button_mode = true;
		}

		public void set_date_filter()
		{
			is_date_filter = true;
		}
		private CRMsgTreeElem get_parent()
		{
			return parent;
		}

		public void set_real_caption(string _rc)
		{
			rc_caption = _rc;
		}

		/// <summary>
		/// Appends the direct children only, without recursion, to the caller's list; load_childs
		/// does the same.
		/// </summary>
		public void _enum_childs(List<CRMsgTreeElem> list_childs)
		{
			for (int i = 0; i < childs.Count; i++)
				list_childs.Add(childs[i]);
		}

		/// <summary>
		/// Checks run in a fixed order: the per-tab-mode blocks first, then button mode, date
		/// filter, PIF5 and message forms, and last generic indices by node kind. Within a block,
		/// most cases return a checked/unchecked pair. For example, a 5930_IN filter leaf captioned
		/// "Нет ответн.ЭС" gives 26 when checked and 27 otherwise. Filter leaves in the 5930, KYC,
		/// 1459 and 4512 blocks return inside their block, so the later is_button_mode and
		/// is_date_filter checks are never reached for them.
		/// </summary>
		protected int get_img_index()
		{
			// In 5930 modes every form leaf gets 12/13; filter leaves are picked by caption, then
			// button image, then date image.
			if ((direction == CRIntOptions.EnMainTabMode.TAB_MODE_5930_IN) ||
				(direction == CRIntOptions.EnMainTabMode.TAB_MODE_5930_OUT))
			{
				if (node_type == EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS)
				{
					if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
						return 12;
					return 13;
				}else if (node_type == EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER)
				{
					if (caption == "С ошибками отправки")
					{
						if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
							return 24;
						return 25;
					}
					else if (caption == "Нет ответн.ЭС")
					{
						if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
							return 26;
						return 27;
					}
					else if ((caption == "Инициативные") ||
						(caption == "Ответные") ||
						(caption == "Тестовый ЕПВВ"))
					{
						if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
							return 12;
						return 13;
					}
					if (is_button_mode)
						return IMG_MSG_TREE_DATE_BUTTON;
					if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
						return IMG_MSG_TREE_DATE_CHECKED;
					return IMG_MSG_TREE_DATE_UNCHECKED;
				}
			}
			/*
			 * КУС
			 */
			if ((direction == CRIntOptions.EnMainTabMode.TAB_MODE_KYC_IN) ||
				(direction == CRIntOptions.EnMainTabMode.TAB_MODE_KYC_OUT))
			{
				if (node_type == EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER)
				{
					if ((caption == "С ошибками обр.") || 
						(caption == "С ошибками отправки"))
					{
						if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
							return 24;
						return 25;
					}
					else if (caption == "без рег.номера")
					{
						if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
							return 26;
						return 27;
					}
					if (is_button_mode)
						return IMG_MSG_TREE_DATE_BUTTON;
					if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
						return IMG_MSG_TREE_DATE_CHECKED;
					return IMG_MSG_TREE_DATE_UNCHECKED;
				}
			}
			/*
			 * 1459
			 */
			if ((direction == CRIntOptions.EnMainTabMode.TAB_MODE_1459_INBOX) ||
				(direction == CRIntOptions.EnMainTabMode.TAB_MODE_1459_ABS_OUT) ||
				(direction == CRIntOptions.EnMainTabMode.TAB_MODE_1459_TR_OUT) ||
				(direction == CRIntOptions.EnMainTabMode.TAB_MODE_1459_ARCHIVE))
			{
				if (node_type == EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS)
				{
					if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
						return 12;
					return 13;
				}
				else if (node_type == EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER)
				{
					if (caption == "С предупреждениями")
					{
						if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
							return 42;
						return 43;
					}
					if (caption == "Обработан банком")
					{
						if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
							return 12;
						return 13;
					}
					if (caption == "Не принят банком")
					{
						if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
							return 30;
						return 31;
					}
					if (caption == "ЦБ-арх.не принят")
					{
						if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
							return 24;
						return 25;
					}
					// Caption text, not the button flag, selects the button image here; a caption
					// with only one of the two brackets gets a date image.
					if ((caption.IndexOf('<') > -1) && (caption.IndexOf('>') > -1))
						return IMG_MSG_TREE_DATE_BUTTON;
					if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
						return IMG_MSG_TREE_DATE_CHECKED;
					return IMG_MSG_TREE_DATE_UNCHECKED;
				}
			}
			/*
			 * 4512
			 */
			if ((direction == CRIntOptions.EnMainTabMode.TAB_MODE_4512_ARCHIVE) ||
				(direction == CRIntOptions.EnMainTabMode.TAB_MODE_4512_INWORK) ||
				(direction == CRIntOptions.EnMainTabMode.TAB_MODE_4512_PRESEND) ||
				(direction == CRIntOptions.EnMainTabMode.TAB_MODE_4512_SENDING))
			{
				if (node_type == EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS)
				{
					if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
						return 12;
					return 13;
				}
				else if (node_type == EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER)
				{
					if (caption == "С предупреждениями")
					{
						if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
							return 42;
						return 43;
					}
					if ((caption == "Ждем ЦБ") || (caption == "Ждем ФНС") ||
						(caption == "Ждем ФТС"))
					{
						if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
							return 44;
						return 45;
					}
					if ((caption == "ФНС-арх.не принят") || (caption == "ЦБ-арх.не принят") || 
						(caption == "ФТС-арх.не принят") || (caption == "С ошибками"))
					{
						if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
							return 24;
						return 25;
					}
					if ((caption.IndexOf('<') > -1) && (caption.IndexOf('>') > -1))
						return IMG_MSG_TREE_DATE_BUTTON;
					if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
						return IMG_MSG_TREE_DATE_CHECKED;
					return IMG_MSG_TREE_DATE_UNCHECKED;
				}
			}
			/*
			 * Для задания информации на ФНС в ФНС 
			 */
			if ((direction == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_IN) &&
				(node_type == EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS))
			{
				if ((caption == FnsWorkFlow.FnsDocTypeToFilterStr(EFnsTagDocType.FNS_TAG_440_IZVTUB)) ||
					(caption ==FnsWorkFlow.FnsDocTypeToFilterStr(EFnsTagDocType.FNS_TAG_440_KWTFCB)))
				{
					if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
						return 22;
					return 23;
				}
				else if (caption == FnsWorkFlow.FnsDocTypeToFilterStr(EFnsTagDocType.FNS_TAG_440_NOT__DSB))
				{
					if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
						return 14;
					return 15;
				}
				else if (caption == FnsWorkFlow.FnsDocTypeToFilterStr(EFnsTagDocType.FNS_TAG_440_DOC__IN_PAPER))
				{
					if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
						return 10;
					return 11;
				}
				if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
					return 12;
				return 13;
			}
			else if ((direction == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_IN) &&
				(node_type == EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER))
			{
				if (caption == "PB1 отриц")
				{
					if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
						return 28;
					return 29;
				}
				else if (caption == "PB2 подтвержд")
				{
					if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
						return 30;
					return 31;
				}
				else if ((caption == "без PB1(2)") || (caption == "без ответа банка"))
				{
					if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
						return 26;
					return 27;
				}
				if ((caption == "6952-у") || (caption == "через СМЭВ") || (caption == "ЕНС 4.0.3"))
				{
					if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
						return IMG_MSG_TREE_SMEV_BUTTON_CHECK;
					return IMG_MSG_TREE_SMEV_BUTTON_UNCHECK;
				}
				if (caption == "440П-СВК")
				{
					if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
						return IMG_MSG_TREE_SMEV_440SVK_CHECK;
					return IMG_MSG_TREE_SMEV_440SVK_UNCHECK;
				}
			}
			/*
			 * Для получения квитанции о приеме информации на ФНС в ФНС
			 */
			else if ((direction == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_OUT) &&
				(node_type == EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS))
			{
				if ((caption == FnsWorkFlow.FnsDocTypeToFilterStr(EFnsTagDocType.FNS_TAG_440_PB1)) ||
					(caption == FnsWorkFlow.FnsDocTypeToFilterStr(EFnsTagDocType.FNS_TAG_440_PB2)))
				{
					if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
						return 22;
					return 23;
				}				
				else if ((caption == FnsWorkFlow.FnsDocTypeToFilterStr(EFnsTagDocType.FNS_TAG_440_NOT__BUV)) ||
					(caption == FnsWorkFlow.FnsDocTypeToFilterStr(EFnsTagDocType.FNS_TAG_440_NOT__BUB)) ||
					(caption == FnsWorkFlow.FnsDocTypeToFilterStr(EFnsTagDocType.FNS_TAG_440_NOT__UBP)))
				{
					if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
						return 14;
					return 15;
				}
				else if (caption == FnsWorkFlow.FnsDocTypeToFilterStr(EFnsTagDocType.FNS_TAG_440_BZ1))
				{
					if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
						return 38;
					return 39;
				}
				if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
					return 12;
				return 13;
			}
			/*
			 * Для получения квитанции о приеме информации на ФНС от ФНС 
			 */
			else if ((direction == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_OUT) &&
				(node_type == EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER))
			{
				if (caption == "IZVTUB отр.")
				{
					if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
						return 24;
					return 25;
				}
				else if (caption == "KWTFCB отр.")
				{
					if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
						return 18;
					return 19;
				}
				else if (caption == "Без кв.KWTFCB")
				{
					if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
						return 26;
					return 27;
				}
				else if (caption == "Повтор/Исправл.")
				{
					if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
						return 20;
					return 21;
				}
				if ((caption == "через СМЭВ") || (caption == "6952-у") || (caption == "ЕНС 4.0.3"))
				{
					if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
						return IMG_MSG_TREE_SMEV_BUTTON_CHECK;
					return IMG_MSG_TREE_SMEV_BUTTON_UNCHECK;
				}
				if (caption == "440П-СВК")
				{
					if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
						return IMG_MSG_TREE_SMEV_440SVK_CHECK;
					return IMG_MSG_TREE_SMEV_440SVK_UNCHECK;
				}
			}
			/*
			 *  Для задания информации на ФНС в ФНС
			 */
			if ((direction == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_IN) &&
				(node_type == EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS))
			{
				if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
					return 22;
				return 23;
			}
			/*
			 * Для получения квитанции о приеме информации на ФНС в ФНС
			 */
			else if ((direction == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_OUT) &&
				(node_type == EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS))
			{
				if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
					return 12;
				return 13;
			}
			/*
			 *  Для получения квитанции о приеме информации на ФНС в ФНС от ФНС
			 */
			else if ((direction == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_OUT) &&
				(node_type == EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER))
			{
				if (caption == "Ув ТУ-не принят")
				{
					if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
						return 24;
					return 25;
				}
				else if (caption == "ФНС-не принят")
				{
					if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
						return 18;
					return 19;
				}
				else if ((caption == "ФНС-прин.с ош.") || (caption == "СФР-не принят.")
					|| (caption == "ПФР-не принят."))
				{
					if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
						return 16;
					return 17;
				}
				else if (caption == "Без квитанций")
				{
					if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
						return 26;
					return 27;
				}
				else if (caption == "Корректирующие")
				{
					if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
						return 20;
					return 21;
				}
				else if (caption == "Отменяющие")
				{
					if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
						return 32;
					return 33;
				}
			}
			/***********************************************************************************/
			if (is_button_mode)
			{
				if ((direction == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_OUT) ||
					(direction == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_IN) ||
					(direction == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_IN) ||
					(direction == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_OUT))
					return IMG_MSG_TREE_DATE_BUTTON;
				return 47;
			}
			// Date filters not already handled by a mode block, such as FNS date filters, use the
			// date images.
			if (is_date_filter)
			{
				if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
					return IMG_MSG_TREE_DATE_CHECKED;
				return IMG_MSG_TREE_DATE_UNCHECKED;
			}
			if ((direction == CRIntOptions.EnMainTabMode.TAB_MODE_PIF5_OUT) && (node_type == EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS))
			{
				if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
					return 36;
				return 37;
			}
			/*
			 * Для записей 6129 .
			 */
			if (((direction == CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_IN) ||
				(direction == CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_OUT)) &&
				(node_type == EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS))
			{
				if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
					return 34;
				return 35;
			}
			// Root and plain folders get 8 whatever their check state.
			if ((node_type == EnMsgTreeElem.TREE_NODE_TYPE_ROOT) || (node_type == EnMsgTreeElem.TREE_NODE_TYPE_FOLDER))
				return 8;
			// Form folders show their derived state: 5 unchecked, 6 half checked, 7 checked.
			if (node_type == EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FORMS)
			{
				if (check_state == EnTreeCheckState.TREE_NODE_UNCHECKED)
					return 5;
				else if (check_state == EnTreeCheckState.TREE_NODE_HALF_CHECKED)
					return 6;
				else if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
					return 7;
			}
			// Filter folders use 2/3/4 for unchecked, half checked and checked.
			if (node_type == EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FILTERS)
			{
				if (check_state == EnTreeCheckState.TREE_NODE_UNCHECKED)
					return 2;
				else if (check_state == EnTreeCheckState.TREE_NODE_HALF_CHECKED)
					return 3;
				else if (check_state == EnTreeCheckState.TREE_NODE_CHECKED)
					return 4;
			}
			// Generic leaf: 0 only when unchecked, so a half-checked leaf would show as checked
			// (1).
			if ((node_type == EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER) ||
				(node_type == EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS))
			{
				if (check_state == EnTreeCheckState.TREE_NODE_UNCHECKED)
					return 0;
				return 1;
			}
			return 0;
		}

		/// <summary>
		/// Text shown in the tree; everything that matches nodes or names filters uses get_caption
		/// instead.
		/// </summary>
		public string get_real_caption()
		{
			if (rc_caption != "")
				return rc_caption;
			return caption;
		}

		public string get_caption()
		{
			return caption;
		}

		/// <summary>
		/// Throws RexBaseException when construct has not run; a parent's construct calls this on
		/// every child, so children must be built first.
		/// </summary>
		public TreeNode get_item()
		{
			if (node_item == null)
				throw new RexBaseException("CRTreeElem - использовано, но не инициализировано!", true, false);
			return node_item;
		}

		/// <summary>
		/// Depth-first, pre-order search returning the first element whose kind, caption (not the
		/// real caption) and tab mode all match, or null. The filter type only matches the tab mode
		/// it is paired with below. For example, MSG_FILTER_CB4_IN matches
		/// TAB_MODE_MESSAGES_IN_CB4. No pair exists for PIF, so PIF5 elements are never found.
		/// </summary>
		public CRMsgTreeElem find_node_by_text(string s_text, 
			EnMsgTreeElem elem_type, EFilterBaseType _direction)
		{
			CRMsgTreeElem res = null;
			bool at_right_mode = false;
			if ((_direction == EFilterBaseType.MSG_FILTER_IN) &&
				(direction == CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_IN))
				at_right_mode = true;
			if ((_direction == EFilterBaseType.MSG_FILTER_OUT) &&
				(direction == CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_OUT))
				at_right_mode = true;
			if ((_direction == EFilterBaseType.MSG_FILTER_CB4_IN) &&
				(direction == CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_IN_CB4))
				at_right_mode = true;
			if ((_direction == EFilterBaseType.MSG_FILTER_311_IN) &&
				(direction == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_IN))
				at_right_mode = true;
			if ((_direction == EFilterBaseType.MSG_FILTER_440_IN) &&
				(direction == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_IN))
				at_right_mode = true;
			if ((_direction == EFilterBaseType.MSG_FILTER_440_OUT) &&
				(direction == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_OUT))
				at_right_mode = true;
			if ((_direction == EFilterBaseType.MSG_FILTER_311_OUT) &&
				(direction == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_OUT))
				at_right_mode = true;
			if ((_direction == EFilterBaseType.MSG_FILTER_4512_ARCHIVE) &&
				(direction == CRIntOptions.EnMainTabMode.TAB_MODE_4512_ARCHIVE))
				at_right_mode = true;
			if ((_direction == EFilterBaseType.MSG_FILTER_4512_INWORK) &&
				(direction == CRIntOptions.EnMainTabMode.TAB_MODE_4512_INWORK))
				at_right_mode = true;
			if ((_direction == EFilterBaseType.MSG_FILTER_4512_PRESEND) &&
				(direction == CRIntOptions.EnMainTabMode.TAB_MODE_4512_PRESEND))
				at_right_mode = true;
			if ((_direction == EFilterBaseType.MSG_FILTER_4512_SENDING) &&
				(direction == CRIntOptions.EnMainTabMode.TAB_MODE_4512_SENDING))
				at_right_mode = true;
			if ((_direction == EFilterBaseType.MSG_FILTER_1459_INBOX) &&
				(direction == CRIntOptions.EnMainTabMode.TAB_MODE_1459_INBOX))
				at_right_mode = true;
			if ((_direction == EFilterBaseType.MSG_FILTER_1459_ABS_OUT) &&
				(direction == CRIntOptions.EnMainTabMode.TAB_MODE_1459_ABS_OUT))
				at_right_mode = true;
			if ((_direction == EFilterBaseType.MSG_FILTER_1459_TR_OUT) &&
				(direction == CRIntOptions.EnMainTabMode.TAB_MODE_1459_TR_OUT))
				at_right_mode = true;
			if ((_direction == EFilterBaseType.MSG_FILTER_1459_ARCHIVE) &&
				(direction == CRIntOptions.EnMainTabMode.TAB_MODE_1459_ARCHIVE))
				at_right_mode = true;
			if ((_direction == EFilterBaseType.MSG_FILTER_KYC_IN) &&
				(direction == CRIntOptions.EnMainTabMode.TAB_MODE_KYC_IN))
				at_right_mode = true;
			if ((_direction == EFilterBaseType.MSG_FILTER_KYC_OUT) &&
				(direction == CRIntOptions.EnMainTabMode.TAB_MODE_KYC_OUT))
				at_right_mode = true;
			if ((_direction == EFilterBaseType.MSG_FILTER_5930_IN) &&
				(direction == CRIntOptions.EnMainTabMode.TAB_MODE_5930_IN))
					at_right_mode = true;
			if ((_direction == EFilterBaseType.MSG_FILTER_5930_OUT) &&
				(direction == CRIntOptions.EnMainTabMode.TAB_MODE_5930_OUT))
				at_right_mode = true;
			// All three conditions must hold for this element; otherwise the search continues into
			// the children.
			if ((node_type == elem_type) && at_right_mode &&
				(caption == s_text))
				return this;
			// Children are searched in list order and the first non-null result wins, so with
			// duplicate captions the earliest one is returned.
			for (int i = 0; i < childs.Count; i++)
			{
				CRMsgTreeElem tmp = childs[i].find_node_by_text(s_text, elem_type, _direction);
				if (tmp != null)
					return tmp;
			}
			return res;
		}

		/// <summary>
		/// Acts only on folder elements. It unchecks and refreshes every non-button child whose
		/// caption differs from except. Matching is by caption, so any child sharing that caption
		/// stays checked. The folder's own image is not refreshed here; on_mouse_up calls
		/// update_int on it afterwards.
		/// </summary>
		public void clear_childs_except(string except)
		{
			if ((node_type == EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FORMS) ||
				(node_type == EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FILTERS))
			{
				for (int i = 0; i < childs.Count; i++)
				{
					if ((childs[i].get_caption() != except) && (!childs[i].is_button_mode))
					{
						childs[i].set_checked(EnTreeCheckState.TREE_NODE_UNCHECKED);
						childs[i].update_int();
					}
				}
			}
		}

		/// <summary>
		/// Same shallow copy as _enum_childs: direct children appended to the caller's list.
		/// </summary>
		public void load_childs(List<CRMsgTreeElem> c_elems)
		{
			for (int i = 0; i < childs.Count; i++)
				c_elems.Add(childs[i]);
		}

		/// <summary>
		/// Appends even after a trailing button child. The TreeNode is attached only if this
		/// element is already constructed; _other should be constructed first so its node_item
		/// exists.
		/// </summary>
		public void add_child_end(CRMsgTreeElem _other)
		{
			_other.parent = this;
			childs.Add(_other);
			if (node_item != null)
				node_item.Nodes.Add(_other.node_item);
		}

		/// <summary>
		/// Inserts after the last date-filter child. For example, with children [A, D1, D2, B]
		/// where D1 and D2 are date filters, x_idx is 2 and the new element lands at index 3.
		/// Without any date child, it falls back to add_child. node_item is used without a null
		/// check, so this element must already be constructed when a date child exists.
		/// </summary>
		public void add_child_after_date(CRMsgTreeElem _other)
		{
			_other.parent = this;
			int x_idx = -1;
			for (int i = 0; i < childs.Count; i++)
			{
				if (childs[i].is_date_filter)
					x_idx = i;
			}
			if (x_idx > -1)
			{
				childs.Insert(x_idx + 1, _other);
				node_item.Nodes.Insert(x_idx + 1, _other.node_item);
				return;
			}
			add_child(_other);
		}

		/// <summary>
		/// idx must lie between 0 and the child count; both lists get the same index, and node_item
		/// must already exist.
		/// </summary>
		public void add_child_at_index(CRMsgTreeElem _other, int idx)
		{
			_other.parent = this;
			childs.Insert(idx, _other);
			node_item.Nodes.Insert(idx, _other.node_item);
		}

		/// <summary>
		/// Keeps a trailing button-mode child last. For example, [F1, F2, Btn] becomes [F1, F2,
		/// New, Btn] by inserting at Count - 1 = 2. Any other list simply gets the new element
		/// appended.
		/// </summary>
		public void add_child(CRMsgTreeElem _other)
		{
			_other.parent = this;
			bool is_real = false;
			if (childs.Count > 0)
			{
				if (childs[childs.Count - 1].get_is_button_mode())
				{
					is_real = true;
					int post_idx = childs.Count;
					childs.Insert(post_idx - 1, _other);
				}
				else
				childs.Add(_other);
			}
			else
				childs.Add(_other);
			if (node_item != null)
			{
				if (is_real)
				{
					// Inserts before the last TreeNode by count, which lines up with the list
					// insert only while Nodes mirrors childs.
					int post_p = node_item.Nodes.Count;
					if (post_p > 0)
					{
						node_item.Nodes.Insert(post_p - 1, _other.node_item);
						return;
					}
					node_item.Nodes.Add(_other.node_item);
					return;
				}
				node_item.Nodes.Add(_other.node_item);
			}
		}

		public CRIntOptions.EnMainTabMode get_direction()
		{
			return direction;
		}

		public int get_child_count()
		{
			return childs.Count;
		}

		/// <summary>
		/// Requires construct to have run, as it uses node_item directly.
		/// </summary>
		public void expand_all()
		{
			node_item.ExpandAll();
		}

		public void set_wnd_tree(TreeView tv)
		{
			_tree_obj = tv;
		}

		/// <summary>
		/// Recomputes the folder check state first so the chosen image reflects the children. It
		/// then gathers the children's TreeNodes, which throws if any child is unbuilt, and assigns
		/// a new node_item. Calling it again creates a fresh TreeNode without detaching the old
		/// one.
		/// </summary>
		public void construct()
		{
			update_check_state();
			int img_idx = get_img_index();
			string n_text = get_real_caption();
			int count = childs.Count;
			if (count > 0)
			{
				TreeNode[] n_arr = new TreeNode[count];
				for (int i = 0; i < count; i++)
					n_arr[i] = childs[i].get_item();
				if (img_idx == -1)
					node_item = new TreeNode(n_text, n_arr);
				else
					node_item = new TreeNode(n_text, img_idx, img_idx, n_arr);
			}
			else
			{
				if (img_idx == -1)
					node_item = new TreeNode(n_text);
				else
					node_item = new TreeNode(n_text, img_idx, img_idx);
			}
			// Button nodes get an italic copy of the main form font and trailing spaces by caption
			// length: over 20 characters get 7 spaces, 12–20 get 4, and shorter captions get 2.
			if (is_button_mode)
			{
				Font fnt_ital = new Font(CFormIxvoBex.pFormIxvoBex.Font, FontStyle.Italic);
				node_item.NodeFont = fnt_ital;
				if (n_text.Length > 20)
					node_item.Text = n_text + "       ";
				else if (n_text.Length > 11)
					node_item.Text = n_text + "    ";
				else
					node_item.Text = n_text + "  ";
			}
			// Root and folder nodes get bold text. Over 22 characters get 8 spaces, 15–22 get 5,
			// 12–14 get 4, and the rest get 2. This runs after the button branch, so its font and
			// text win if both apply.
			if ((node_type == EnMsgTreeElem.TREE_NODE_TYPE_ROOT) ||
				(node_type == EnMsgTreeElem.TREE_NODE_TYPE_FOLDER))
			{
				Font fnt_bol = new Font(CFormIxvoBex.pFormIxvoBex.Font, FontStyle.Bold);
				node_item.NodeFont = fnt_bol;
				if (n_text.Length > 22)
					node_item.Text = n_text + "        ";
				else if (n_text.Length > 14)
					node_item.Text = n_text + "     ";
				else if (n_text.Length > 11)
						node_item.Text = n_text + "    ";
				else
					node_item.Text = n_text + "  ";
			}
			// Captured after font and text are set but before select, so the saved colours are the
			// unselected ones.
			_unsel_back_color = node_item.BackColor;
			_unsel_fore_color = node_item.ForeColor;
			if (is_selected)
				select();
		}

		/// <summary>
		/// Matches by reference, removes the TreeNode from its tree and the element from the list,
		/// then stops at the first match. An absent element changes nothing, and its parent field
		/// is left as is.
		/// </summary>
		public void remove_child_node(CRMsgTreeElem to_del)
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
		/// Refreshes a node after its state changes: it recomputes the folder state and resets the
		/// image and text. The text becomes the real caption without construct's padding, and only
		/// ImageIndex is updated. select/unselect then run, and they need node_item to exist.
		/// </summary>
		public void update_int()
		{
			update_check_state();
			int img_idx = get_img_index();
			string n_text = get_real_caption();
			if (node_item != null)
			{
				node_item.ImageIndex = img_idx;
				node_item.Text = n_text;
			}
			if (is_selected)
				select();
			else
				unselect();
		}

		/// <summary>
		/// For a folder with 3 checkable children, 2 checked gives HALF_CHECKED, 3 gives CHECKED,
		/// and 0 gives UNCHECKED. No checkable children also gives UNCHECKED. Leaves keep whatever
		/// set_checked stored.
		/// </summary>
		protected void update_check_state()
		{
			if ((node_type == EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FORMS) ||
				(node_type == EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FILTERS))
			{
				int count = 0;
				int n_checked = 0;
				if (childs != null)
				{
					for (int i = 0; i < childs.Count; i++)
					{
						if (childs[i].get_is_checkable())
						{
							count++;
							if (childs[i].get_is_checked())
								n_checked++;
						}
					}
				}
				if ((count > 0) && (n_checked > 0))
				{
					if (n_checked == count)
						check_state = EnTreeCheckState.TREE_NODE_CHECKED;
					else
						check_state = EnTreeCheckState.TREE_NODE_HALF_CHECKED;
				}
				else
					check_state = EnTreeCheckState.TREE_NODE_UNCHECKED;
			}
		}

		/// <summary>
		/// Marks the element selected and colours its TreeNode blue on white; node_item must exist.
		/// </summary>
		public void select()
		{
			is_selected = true;
			node_item.BackColor = Color.Blue;
			node_item.ForeColor = Color.White;
		}

		/// <summary>
		/// Restores the colours saved in construct.
		/// </summary>
		public void unselect()
		{
			is_selected = false;
			node_item.BackColor = _unsel_back_color;
			node_item.ForeColor = _unsel_fore_color;
		}

		/// <summary>
		/// Depth-first search comparing TreeNode references; returns null when the node belongs to
		/// no element under this one.
		/// </summary>
		public CRMsgTreeElem find_wnd_node(TreeNode nd)
		{
			CRMsgTreeElem res = null;
			if (nd == node_item)
				return this;
			if (childs != null)
			{
				for (int i = 0; i < childs.Count; i++)
				{
					res = childs[i].find_wnd_node(nd);
					if (res != null)
						return res;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the mode of the first selected element in the list, or MESSAGES_OUT when none is
		/// selected.
		/// </summary>
		public static CRIntOptions.EnMainTabMode get_global_tree_direction(List<CRMsgTreeElem> all_childs)
		{
			for (int i = 0; i < all_childs.Count; i++)
			{
				if (all_childs[i].is_selected)
					return all_childs[i].get_direction();
			}
			return CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_OUT;
		}

		/// <summary>
		/// Returns false when the click misses an image or label or hits a node outside this
		/// subtree, and true otherwise. context_node is set only for a right click on a filter
		/// label outside PIF5; the caller gets context_f_type with it. All other leaf and button
		/// clicks change the filter for the clicked node's mode and persist it.
		/// </summary>
		public bool on_mouse_up(MouseEventArgs e, out CRMsgTreeElem context_node,
			 out EFilterBaseType context_f_type, List<CRMsgTreeElem> all_folder_elems)
		{
			context_node = null;
			context_f_type = EFilterBaseType.MSG_FILTER_IN;
			// set_wnd_tree must have been called on this element before mouse events are passed
			// in.
			if (_tree_obj == null)
				throw new RexBaseException("CRTreeElem, _tree_obj = null!", true, false);
			TreeViewHitTestInfo hit = _tree_obj.HitTest(e.Location);
			if (hit == null)
				return false;
			// Clicks on the expand glyph, indent or empty row area are ignored.
			if ((hit.Location != TreeViewHitTestLocations.Image) && (hit.Location != TreeViewHitTestLocations.Label))
				return false;
			CRMsgTreeElem my_node = find_wnd_node(hit.Node);
			if (my_node == null)
				return false;
			// A root click ends here with true and changes nothing.
			if (my_node.node_type == EnMsgTreeElem.TREE_NODE_TYPE_ROOT)
				return true;
			CRIntOptions.EnMainTabMode direction = my_node.get_direction();
			CRIntOptions.EnMainTabMode global_direction = get_global_tree_direction(all_folder_elems);
			// Clicking into another mode moves the selection colour to every folder element of
			// that mode and clears it from the rest.
			if (direction != global_direction)
			{
				for (int i = 0; i < all_folder_elems.Count; i++)
				{
					if (all_folder_elems[i].get_direction() == direction)
						all_folder_elems[i].select();
					else
						all_folder_elems[i].unselect();
				}
			}
			// Условие
			RCMFilter msg_filter = null;
			RCFnsFilter fns_filter = null;
			RCPifFilter pif_filter = null;
			RC4512Filter i4512_filter = null;
			RC1459Filter i1459_filter = null;
			RC5930Filter i5930_filter = null;
			RCKycFilter kyc_filter = null;
			// Узел
			CRMsgTreeElem folder_elem = my_node.get_parent();
			if ((my_node.node_type == EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS) ||
				(my_node.node_type == EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER))
			{
				// Exactly one branch at most applies, since direction is a single value, so at
				// most one filter variable is non-null below. Modes not listed, such as
				// MESSAGES_IN_CB4, leave all filters null.
				if (direction == CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_OUT)
				{
					context_f_type = EFilterBaseType.MSG_FILTER_OUT;
					msg_filter = TrGlobal.global_options.get_msg_out_filter();
				}
				if (direction == CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_IN)
				{
					context_f_type = EFilterBaseType.MSG_FILTER_IN;
					msg_filter = TrGlobal.global_options.get_msg_in_filter();
				}
				if (direction == CRIntOptions.EnMainTabMode.TAB_MODE_PIF5_OUT)
				{
					context_f_type = EFilterBaseType.MSG_FILTER_PIF_OUT;
					pif_filter = TrGlobal.global_options.get_pif_out_filter();
				}
				if (direction == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_IN)
				{
					context_f_type = EFilterBaseType.MSG_FILTER_311_IN;
					fns_filter = TrGlobal.global_options.get_fns_311_in_filter();
				}
				if (direction == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_OUT)
				{
					context_f_type = EFilterBaseType.MSG_FILTER_311_OUT;
					fns_filter = TrGlobal.global_options.get_fns_311_out_filter();
				}
				if (direction == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_IN)
				{
					context_f_type = EFilterBaseType.MSG_FILTER_440_IN;
					fns_filter = TrGlobal.global_options.get_fns_440_in_filter();
				}
				if (direction == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_OUT)
				{
					context_f_type = EFilterBaseType.MSG_FILTER_440_OUT;
					fns_filter = TrGlobal.global_options.get_fns_440_out_filter();
				}
				if (direction == CRIntOptions.EnMainTabMode.TAB_MODE_4512_ARCHIVE)
				{
					context_f_type = EFilterBaseType.MSG_FILTER_4512_ARCHIVE;
					i4512_filter = TrGlobal.global_options.get_f_4512_archive_filter();
				}
				if (direction == CRIntOptions.EnMainTabMode.TAB_MODE_4512_INWORK)
				{
					context_f_type = EFilterBaseType.MSG_FILTER_4512_INWORK;
					i4512_filter = TrGlobal.global_options.get_f_4512_inwork_filter();
				}
				if (direction == CRIntOptions.EnMainTabMode.TAB_MODE_4512_PRESEND)
				{
					context_f_type = EFilterBaseType.MSG_FILTER_4512_PRESEND;
					i4512_filter = TrGlobal.global_options.get_f_4512_presend_filter();
				}
				if (direction == CRIntOptions.EnMainTabMode.TAB_MODE_4512_SENDING)
				{
					context_f_type = EFilterBaseType.MSG_FILTER_4512_SENDING;
					i4512_filter = TrGlobal.global_options.get_f_4512_sending_filter();
				}
				if (direction == CRIntOptions.EnMainTabMode.TAB_MODE_1459_INBOX)
				{
					context_f_type = EFilterBaseType.MSG_FILTER_1459_INBOX;
					i1459_filter = TrGlobal.global_options.get_f_1459_inbox_filter();
				}
				if (direction == CRIntOptions.EnMainTabMode.TAB_MODE_1459_ABS_OUT)
				{
					context_f_type = EFilterBaseType.MSG_FILTER_1459_ABS_OUT;
					i1459_filter = TrGlobal.global_options.get_f_1459_absout_filter();
				}
				if (direction == CRIntOptions.EnMainTabMode.TAB_MODE_1459_TR_OUT)
				{
					context_f_type = EFilterBaseType.MSG_FILTER_1459_TR_OUT;
					i1459_filter = TrGlobal.global_options.get_f_1459_trout_filter();
				}
				if (direction == CRIntOptions.EnMainTabMode.TAB_MODE_1459_ARCHIVE)
				{
					context_f_type = EFilterBaseType.MSG_FILTER_1459_ARCHIVE;
					i1459_filter = TrGlobal.global_options.get_f_1459_archive_filter();
				}
				if (direction == CRIntOptions.EnMainTabMode.TAB_MODE_KYC_IN)
				{
					context_f_type = EFilterBaseType.MSG_FILTER_KYC_IN;
					kyc_filter = TrGlobal.global_options.get_f_kyc_in_filter();
				}
				if (direction == CRIntOptions.EnMainTabMode.TAB_MODE_KYC_OUT)
				{
					context_f_type = EFilterBaseType.MSG_FILTER_KYC_OUT;
					kyc_filter = TrGlobal.global_options.get_f_kyc_out_filter();
				}
				if (direction == CRIntOptions.EnMainTabMode.TAB_MODE_5930_IN)
				{
					context_f_type = EFilterBaseType.MSG_FILTER_5930_IN;
					i5930_filter = TrGlobal.global_options.get_5930_in_filter();
				}
				if (direction == CRIntOptions.EnMainTabMode.TAB_MODE_5930_OUT)
				{
					context_f_type = EFilterBaseType.MSG_FILTER_5930_OUT;
					i5930_filter = TrGlobal.global_options.get_5930_out_filter();
				}
				bool to_clear_childs = false;
				string n_caption = my_node.get_caption();
				// A button click opens a creation dialog for whichever filter is set; n_caption
				// becomes the new filter's name so the later clear_childs_except keeps the new
				// node checked.
				if (my_node.get_is_button_mode())
				{
					// Кнопка добавления фильтра
					if (msg_filter != null)
					{
						List<RCConditionItem> cond_items = new List<RCConditionItem>();
						CFormFilter frm = new CFormFilter();
						frm.is_name_editable = true;
						frm.new_filter_name = "";
						frm.is_msg_filter = true;
						if (frm.ShowDialog() == DialogResult.OK)
						{
							n_caption = frm.new_filter_name;
							RCMUserFilter new_filter = new RCMUserFilter(frm.sorted_conditions, n_caption);
							if (msg_filter.add_new_user_filter(new_filter))
							{
								msg_filter.set_user_filter_selected(n_caption, true);
								CRMsgTreeElem user_fl = new CRMsgTreeElem(n_caption, EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER, direction, EnTreeCheckState.TREE_NODE_CHECKED, false, 100);
								user_fl.construct();
								folder_elem.add_child(user_fl);
								to_clear_childs = true;
							}
							else
								base_utils.ShowErrorMessage("Не удалось добавить фильтр, возможно фильтр '" + new_filter.get_filter_name() + "' уже есть в системе!");
						}
					}
					// DateTime.MinValue from the dialog means no date was chosen and nothing is
					// added. The filter name comes from the new filter, and the node goes after
					// the last date filter.
					if (fns_filter != null)
					{
						CFormSelectDate frm = new CFormSelectDate("Выберите дату загрузки ЭС в систему:");
						frm.ShowDialog();
						if (frm.result_date != DateTime.MinValue)
						{
							RCFnsUserFilter new_filter = new RCFnsUserFilter(frm.result_date);
							if (fns_filter.add_new_user_filter(new_filter))
							{
								n_caption = new_filter.get_filter_name();
								fns_filter.set_user_filter_selected(n_caption, true);
								CRMsgTreeElem user_fl = new CRMsgTreeElem(n_caption, EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER, direction, EnTreeCheckState.TREE_NODE_CHECKED, false, 100);
								user_fl.set_date_filter();
								user_fl.construct();
								folder_elem.add_child_after_date(user_fl);
								to_clear_childs = true;
							}
							else
								base_utils.ShowErrorMessage("Не удалось добавить фильтр, возможно такой фильтр уже есть в системе.");
						}
					}
					// Same flow as the FNS case, using the 4512 filter and its user filter type.
					if (i4512_filter != null)
					{
						CFormSelectDate frm = new CFormSelectDate("Выберите дату загрузки ЭС в систему:");
						frm.ShowDialog();
						if (frm.result_date != DateTime.MinValue)
						{
							RC4512UserFilter new_filter = new RC4512UserFilter(frm.result_date);
							if (i4512_filter.add_new_user_filter(new_filter))
							{
								n_caption = new_filter.get_filter_name();
								i4512_filter.set_user_filter_selected(n_caption, true);
								CRMsgTreeElem user_fl = new CRMsgTreeElem(n_caption, EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER, direction, EnTreeCheckState.TREE_NODE_CHECKED, false, 100);
								user_fl.set_date_filter();
								user_fl.construct();
								folder_elem.add_child_after_date(user_fl);
								to_clear_childs = true;
							}
							else
								base_utils.ShowErrorMessage("Не удалось добавить фильтр, возможно такой фильтр уже есть в системе.");
						}
					}
					// for_handling becomes true when the button caption contains "обр" past its
					// first character (IndexOf > 0). It changes the dialog prompt and is passed to
					// the filter together with both dialog dates.
					if (i1459_filter != null)
					{
						bool for_handling = false;
						if (my_node.get_caption().IndexOf("обр") > 0)
						{
							for_handling = true;
						}
						CFormSelectDate frm = new CFormSelectDate(for_handling ? "Выберите дату обработки ЭС" : "Выберите дату загрузки ЭС в систему:", true);
						frm.ShowDialog();
						if (frm.result_date != DateTime.MinValue)
						{
							RC1459UserFilter new_filter = null;
							new_filter = new RC1459UserFilter(frm.result_date, frm.result_date2, for_handling);
							if (i1459_filter.add_new_user_filter(new_filter))
							{
								n_caption = new_filter.get_filter_name();
								i1459_filter.set_user_filter_selected(n_caption, true);
								CRMsgTreeElem user_fl = new CRMsgTreeElem(n_caption, EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER, direction, EnTreeCheckState.TREE_NODE_CHECKED, false, 100);
								user_fl.set_date_filter();
								user_fl.construct();
								// The tree position is taken from the filter's own list so both
								// orders match. At -1 the node is not inserted and to_clear_childs
								// stays false, though the filter already holds it as selected.
								int add_place = i1459_filter.get_user_filter_idx(n_caption);
								if (add_place > -1)
								{
									folder_elem.add_child_at_index(user_fl, add_place);
									to_clear_childs = true;
								}
							}
							else
								base_utils.ShowErrorMessage("Не удалось добавить фильтр, возможно такой фильтр уже есть в системе.");
						}
					}
					// KYC uses the same two-date flow as 1459, with "отч" past the first character
					// selecting the report-date variant.
					if (kyc_filter != null)
					{
						bool for_handling = false;
						if (my_node.get_caption().IndexOf("отч") > 0)
						{
							for_handling = true;
						}
						CFormSelectDate frm = new CFormSelectDate(for_handling ? "Выберите отчетную дату" : "Выберите дату загрузки ЭС в систему:", true);
						frm.ShowDialog();
						if (frm.result_date != DateTime.MinValue)
						{
							RCKycUserFilter new_filter = null;
							new_filter = new RCKycUserFilter(frm.result_date, frm.result_date2, for_handling);
							if (kyc_filter.add_new_user_filter(new_filter))
							{
								n_caption = new_filter.get_filter_name();
								kyc_filter.set_user_filter_selected(n_caption, true);
								CRMsgTreeElem user_fl = new CRMsgTreeElem(n_caption, EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER, direction, EnTreeCheckState.TREE_NODE_CHECKED, false, 100);
								user_fl.set_date_filter();
								user_fl.construct();
								int add_place = kyc_filter.get_user_filter_idx(n_caption);
								if (add_place > -1)
								{
									folder_elem.add_child_at_index(user_fl, add_place);
									to_clear_childs = true;
								}
							}
							else
								base_utils.ShowErrorMessage("Не удалось добавить фильтр, возможно такой фильтр уже есть в системе.");
						}
					}
					// 5930 follows the KYC flow with its own filter and user filter type.
					if (i5930_filter != null)
					{
						bool for_handling = false;
						if (my_node.get_caption().IndexOf("отч") > 0)
						{
							for_handling = true;
						}
						CFormSelectDate frm = new CFormSelectDate(for_handling ? "Выберите отчетную дату" : "Выберите дату загрузки ЭС в систему:", true);
						frm.ShowDialog();
						if (frm.result_date != DateTime.MinValue)
						{
							RC5930UserFilter new_filter = null;
							new_filter = new RC5930UserFilter(frm.result_date, frm.result_date2, for_handling);
							if (i5930_filter.add_new_user_filter(new_filter))
							{
								n_caption = new_filter.get_filter_name();
								i5930_filter.set_user_filter_selected(n_caption, true);
								CRMsgTreeElem user_fl = new CRMsgTreeElem(n_caption, EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER, direction, EnTreeCheckState.TREE_NODE_CHECKED, false, 100);
								user_fl.set_date_filter();
								user_fl.construct();
								int add_place = i5930_filter.get_user_filter_idx(n_caption);
								if (add_place > -1)
								{
									folder_elem.add_child_at_index(user_fl, add_place);
									to_clear_childs = true;
								}
							}
							else
								base_utils.ShowErrorMessage("Не удалось добавить фильтр, возможно такой фильтр уже есть в системе.");
						}
					}
				}
				else
				{
					// A right click on a filter label only reports the node (and switches tab mode
					// if needed), then returns before any filter is changed or saved. PIF5 returns
					// without even setting context_node.
					if ((hit.Location == TreeViewHitTestLocations.Label) &&
						(my_node.node_type == EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER) && (e.Button == MouseButtons.Right))
					{
						if (direction == CRIntOptions.EnMainTabMode.TAB_MODE_PIF5_OUT) // ПИФ не должны удаляться
							return true;
						context_node = my_node;
						if (direction != global_direction)
							TrGlobal.global_options.set_tab_mode(direction);
						return true;
					}
					else if (!my_node.get_is_checked() || (hit.Location == TreeViewHitTestLocations.Label))
					{
						to_clear_childs = hit.Location == TreeViewHitTestLocations.Label;
						bool res = false;
						// Form leaves are addressed by logical_id (PIF by logical_id_str); filter
						// leaves are addressed by caption. The KYC filter has no form case, so KYC
						// form leaves change nothing here.
						if (my_node.node_type == EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS)
						{
							if (msg_filter != null)
								res = msg_filter.set_form_id_selected((int)my_node.logical_id, to_clear_childs);
							else if (pif_filter != null)
								res = pif_filter.set_form_st_id_selected(my_node.logical_id_str, to_clear_childs);
							else if (fns_filter != null)
								res = fns_filter.set_doc_id_selected((int)my_node.logical_id, to_clear_childs);
							else if (i4512_filter != null)
								res = i4512_filter.set_doc_id_selected((int)my_node.logical_id, to_clear_childs);
							else if (i1459_filter != null)
								res = i1459_filter.set_doc_id_selected((int)my_node.logical_id, to_clear_childs);
							else if (i5930_filter != null)
								res = i5930_filter.set_doc_id_selected((int)my_node.logical_id, to_clear_childs);
						}
						else
						{
							if (msg_filter != null)
								res = msg_filter.set_user_filter_selected(n_caption, to_clear_childs);
							else if (pif_filter != null)
								res = pif_filter.set_user_filter_selected(n_caption, to_clear_childs);
							else if (fns_filter != null)
								res = fns_filter.set_user_filter_selected(n_caption, to_clear_childs);
							else if (i4512_filter != null)
								res = i4512_filter.set_user_filter_selected(n_caption, to_clear_childs);
							else if (i1459_filter != null)
								res = i1459_filter.set_user_filter_selected(n_caption, to_clear_childs);
							else if (kyc_filter != null)
								res = kyc_filter.set_user_filter_selected(n_caption, to_clear_childs);
							else if (i5930_filter != null)
								res = i5930_filter.set_user_filter_selected(n_caption, to_clear_childs);
						}
						// The node is marked checked only when the filter accepted the selection.
						if (res)
							my_node.set_checked(EnTreeCheckState.TREE_NODE_CHECKED);
					}
					else
					{
						// Clearing mirrors the selecting chain: the clicked node's id or caption
						// is removed from the filter and the node is always unchecked.
						if (my_node.node_type == EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS)
						{
							if (msg_filter != null)
								msg_filter.clear_form_id_selected((int)my_node.logical_id);
							else if (pif_filter != null)
								pif_filter.clear_form_st_id_selected(my_node.logical_id_str);
							else if (fns_filter != null)
								fns_filter.clear_doc_id_selected((int)my_node.logical_id);
							else if (i4512_filter != null)
								i4512_filter.clear_doc_id_selected((int)my_node.logical_id);
							else if (i1459_filter != null)
								i1459_filter.clear_doc_id_selected((int)my_node.logical_id);
							else if (i5930_filter != null)
								i5930_filter.clear_doc_id_selected((int)my_node.logical_id);
						}
						else
						{
							if (msg_filter != null)
								msg_filter.clear_user_filter_selected(n_caption);
							else if (pif_filter != null)
								pif_filter.clear_user_filter_selected(n_caption);
							else if (fns_filter != null)
								fns_filter.clear_user_filter_selected(n_caption);
							else if (i4512_filter != null)
								i4512_filter.clear_user_filter_selected(n_caption);
							else if (i1459_filter != null)
								i1459_filter.clear_user_filter_selected(n_caption);
							else if (kyc_filter != null)
								kyc_filter.clear_user_filter_selected(n_caption);
							else if (i5930_filter != null)
								i5930_filter.clear_user_filter_selected(n_caption);
						}
						my_node.set_checked(EnTreeCheckState.TREE_NODE_UNCHECKED);
					}
					my_node.update_int();
				}
				// After an exclusive selection, every other sibling in the tree is unchecked too.
				// The folder is then refreshed so its image shows the recomputed full, half or
				// empty state.
				if (to_clear_childs)
					folder_elem.clear_childs_except(n_caption);
				folder_elem.update_int();
			}
			// Условие
			if (msg_filter != null)
			{
				msg_filter.reset_confirmed();
				msg_filter.text_search_set_curr_val("");
				if (direction == CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_OUT)
					TrGlobal.global_options.set_new_msg_out_filter(msg_filter);
				if (direction == CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_IN)
					TrGlobal.global_options.set_new_msg_in_filter(msg_filter);
				TrGlobal.global_options.flush_config_on_disk("");
				CFormIxvoBex.pFormIxvoBex.clear_msg_list_text_search();
			}
			if (pif_filter != null)
			{
				pif_filter.reset_confirmed();
				pif_filter.text_search_set_curr_val("");
				if (direction == CRIntOptions.EnMainTabMode.TAB_MODE_PIF5_OUT)
					TrGlobal.global_options.set_new_pif_filter(pif_filter);
				TrGlobal.global_options.flush_config_on_disk("");
				CFormIxvoBex.pFormIxvoBex.clear_msg_list_text_search();
			}
			if (fns_filter != null)
			{
				fns_filter.reset_confirmed();
				fns_filter.text_search_set_curr_val("");
				CFormIxvoBex.pFormIxvoBex.clear_msg_list_text_search();
				TrGlobal.global_options.set_new_fns_filter(fns_filter);
				TrGlobal.global_options.flush_config_on_disk("");
			}
			if (i4512_filter != null)
			{
				i4512_filter.reset_confirmed();
				i4512_filter.text_search_set_curr_val("");
				CFormIxvoBex.pFormIxvoBex.clear_msg_list_text_search();
				TrGlobal.global_options.set_new_4512_filter(i4512_filter);
				TrGlobal.global_options.flush_config_on_disk("");
			}
			if (i1459_filter != null)
			{
				i1459_filter.reset_confirmed();
				i1459_filter.text_search_set_curr_val("");
				CFormIxvoBex.pFormIxvoBex.clear_msg_list_text_search();
				TrGlobal.global_options.set_new_1459_filter(i1459_filter);
				TrGlobal.global_options.flush_config_on_disk("");
			}
			if (kyc_filter != null)
			{
				kyc_filter.reset_confirmed();
				kyc_filter.text_search_set_curr_val("");
				CFormIxvoBex.pFormIxvoBex.clear_msg_list_text_search();
				TrGlobal.global_options.set_new_kyc_filter(kyc_filter);
				TrGlobal.global_options.flush_config_on_disk("");
			}
			if (i5930_filter != null)
			{
				i5930_filter.reset_confirmed();
				i5930_filter.text_search_set_curr_val("");
				CFormIxvoBex.pFormIxvoBex.clear_msg_list_text_search();
				TrGlobal.global_options.set_new_5930_filter(i5930_filter);
				TrGlobal.global_options.flush_config_on_disk("");
			}
			// The tab mode is switched last, after the updated filter has been stored and flushed.
			if (direction != global_direction)
				TrGlobal.global_options.set_tab_mode(direction);
			return true;
		}
	}
}
