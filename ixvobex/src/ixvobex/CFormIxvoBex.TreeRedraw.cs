/*
 * Rebuilds the main window's three navigation trees (rules, messages and events) from the shared
 * data store and from the filter objects kept in global options. FormTreeRedraw first folds the
 * requested sections into flags. For each flagged tree it then builds a fresh hierarchy of element
 * objects, constructs them bottom-up, puts the root into its TreeView and keeps that root in a
 * form field. Reads from the shared store are made inside locks on f_data_global_locker. Message
 * and event filters are read into check marks, then reset and handed back to global options. While
 * form_tree_redr_first is set, the messages rebuild also applies each filter's saved collapse
 * state.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Text.Json;

namespace ixvobex
{
    internal partial class CFormIxvoBex : Form
    {

        /// <summary>
        /// Takes a list of section codes and redraws only the trees those codes ask for. An empty
        /// list sets no flag, so nothing is rebuilt and no state changes. The three branches run in
        /// a fixed order: rules, then messages, then events. Each branch replaces its tree's nodes
        /// wholesale instead of patching them, so node objects held from an earlier call stop
        /// matching what is shown. The list may repeat codes; repeats only set the same flag again.
        /// </summary>
        public void FormTreeRedraw(List<EnIntRedrawSection> changes)
        {
            // The flags gather the requested sections first, so each tree is rebuilt at most once
            // per call, however many codes ask for it. redraw_all is kept apart and ORed into
            // every branch test below.
            bool redraw_all = false;
            bool redraw_rules = false;
            bool redraw_evt = false;
            bool redraw_forms = false;
            int k;
            for (k = 0; k < changes.Count; k++)
            {
                // A forms change sets all three flags, so [INT_REDRAW_FORMS] alone rebuilds rules,
                // messages and events, the same result as INT_REDRAW_ALL gives.
                if (changes[k] == EnIntRedrawSection.INT_REDRAW_FORMS)
                {
                    redraw_evt = true;
                    redraw_forms = true;
                    redraw_rules = true;
                }

                // Either rules direction code only marks the rules tree. That tree always holds
                // both the incoming and the outgoing folder, so the two codes have the same
                // effect.
                if (changes[k] == EnIntRedrawSection.INT_REDRAW_RULES_IN ||
                     changes[k] == EnIntRedrawSection.INT_REDRAW_RULES_OUT)
                {
                    redraw_rules = true;
                }

                // Codes other than the four tested in this loop set no flag and are ignored.
                if (changes[k] == EnIntRedrawSection.INT_REDRAW_ALL)
                {
                    redraw_all = true;
                }
            }

            // Rules branch. It loads both rule lists, decides which rule, if any, stays selected,
            // and fixes the selection up when the stored rule id is gone. It also switches the
            // rules tab between edit and search mode to match. Only then does it build the tree,
            // and it fills the editor controls last.
            if (redraw_all || redraw_rules)
            {
                // Holds the WinForms node to scroll into view after the tree is attached. When
                // more than one assignment below runs, the last one wins.
                System.Windows.Forms.TreeNode sel_item = null;
                ixvobex.RCRule[] rules_out;
                ixvobex.RCRule[] rules_in;
                // Both lists are loaded inside one lock block, so other code that takes the same
                // lock cannot change the store between the two reads. The lock is released before
                // any UI work starts.
                lock (TrGlobal.f_data_global_locker)
                {
                    TrGlobal.f_data_global.load_out_rules_list(out rules_out);
                    TrGlobal.f_data_global.load_in_rules_list(out rules_in);
                }
                // The rule filter carries the selected folder and the selected rule id. It is
                // changed below and, in some paths, written back through set_new_rule_filter.
                ixvobex.RCRFilter rfilter = TrGlobal.global_options.get_rule_filter();
                bool s_out = false;
                bool s_in = false;
                // The two flags start false because ref arguments must be definitely assigned
                // before the call. get_section_selected then reports through them which folder the
                // filter marks as selected.
                rfilter.get_section_selected(ref s_out, ref s_in);

                // The tree has three levels: a root, two folder nodes and one element node per
                // rule. Element nodes are constructed one by one in the loops, and the folders and
                // the root only after their children are added.
                CRTreeElem root_node = new CRTreeElem();
                CRTreeElem node_out = new CRTreeElem();
                CRTreeElem node_in = new CRTreeElem();

                root_node.caption = "Правила";
                root_node.is_checked = false;
                root_node.is_selected = false;
                root_node.node_type = CRTreeElem.EnTreeElem.TREE_NODE_TYPE_ROOT;

                node_out.caption = "Исходящие";
                node_out.is_checked = false;
                node_out.is_selected = s_out;
                node_out.node_type = CRTreeElem.EnTreeElem.TREE_NODE_TYPE_FOLDER;

                node_in.caption = "Входящие";
                node_in.is_checked = false;
                node_in.is_selected = s_in;
                node_in.node_type = CRTreeElem.EnTreeElem.TREE_NODE_TYPE_FOLDER;

                // Becomes true once some rule node has been made the selected one, either by an id
                // match in the loops or by the first-rule fallback. It decides which tab mode is
                // set later.
                bool found_so_del = false;
                long sel_rule_id = rfilter.get_sel_rule_id();
                // Keep the first node of each list so the fallback below can select it. They stay
                // null when a list is empty, which turns the fallback off for that folder.
                CRTreeElem dbg_first_rule_in = null;
                CRTreeElem dbg_first_rule_out = null;

                // Builds one element node per incoming rule, in list order. A node is marked
                // selected when its id equals the stored selected id. For example, with
                // sel_rule_id 7 and incoming ids [3, 7], the second node is selected, found_so_del
                // becomes true and sel_item points at that node's item.
                for (int i = 0; i < rules_in.Length; i++)
                {
                    CRTreeElem new_node = new CRTreeElem();

                    if (rules_in[i].get_id() == sel_rule_id)
                    {
                        new_node.is_selected = true;
                        found_so_del = true;
                    }
                    else
                    {
                        new_node.is_selected = false;
                    }
                    new_node.is_checked = false;
                    new_node.node_type = CRTreeElem.EnTreeElem.TREE_NODE_TYPE_ELEMENT;
                    new_node.caption = rules_in[i].get_name();
                    // is_active mirrors the rule's on/off state; logical_id keeps the rule id so
                    // later handlers can map a clicked node back to its rule.
                    new_node.is_active = rules_in[i].get_is_on();
                    new_node.logical_id = rules_in[i].get_id();
                    // construct is called once every property is set and before the node joins its
                    // folder, the same order the folders and the root follow further down.
                    new_node.construct();
                    node_in.add_child(new_node);

                    if (i == 0)
                    {
                        dbg_first_rule_in = new_node;
                    }

                    // Remembers the WinForms item of the matched node; get_item is read only after
                    // construct has run on that node.
                    if (new_node.is_selected)
                    {
                        sel_item = new_node.get_item();
                    }
                }

                // Same build for outgoing rules. This loop runs after the incoming one, so if both
                // lists held the stored id, both nodes would be marked selected and sel_item would
                // end up on the outgoing node.
                for (int i = 0; i < rules_out.Length; i++)
                {
                    CRTreeElem new_node = new CRTreeElem();

                    if (rules_out[i].get_id() == sel_rule_id)
                    {
                        found_so_del = true;
                        new_node.is_selected = true;
                    }
                    else
                    {
                        new_node.is_selected = false;
                    }
                    new_node.is_checked = false;
                    new_node.node_type = CRTreeElem.EnTreeElem.TREE_NODE_TYPE_ELEMENT;
                    new_node.caption = rules_out[i].get_name();
                    new_node.is_active = rules_out[i].get_is_on();
                    new_node.logical_id = rules_out[i].get_id();
                    new_node.construct();
                    node_out.add_child(new_node);

                    if (i == 0)
                    {
                        dbg_first_rule_out = new_node;
                    }

                    if (new_node.is_selected)
                    {
                        sel_item = new_node.get_item();
                    }
                }

                // Fallback when the stored rule was not found but a folder is selected. | binds
                // tighter than &&, so the test reads !found_so_del && (s_out || s_in). For
                // example, sel_rule_id 99 with no such rule, s_out true and outgoing ids [5, 6]:
                // node 5 is selected, sel_rule_id becomes 5, and that rule is later loaded into
                // the editor.
                if (!found_so_del && s_out | s_in)
                {
                    // не нашли текущего + есть выделенная секция
                    if (s_out
                        && dbg_first_rule_out != null)
                    {
                        // The node was already constructed in the loop, so it is selected through
                        // select() instead of by setting is_selected. sel_rule_id is replaced so
                        // the rule loaded at the end of the branch is this one.
                        dbg_first_rule_out.select();
                        sel_rule_id = dbg_first_rule_out.logical_id;

                        found_so_del = true;
                        sel_item = dbg_first_rule_out.get_item();
                    }

                    if (s_in
                        && dbg_first_rule_in != null)
                    {
                        // If both folder flags are set, this block runs after the outgoing one, so
                        // the first incoming rule's id and item replace the outgoing ones in
                        // sel_rule_id and sel_item.
                        dbg_first_rule_in.select();
                        sel_rule_id = dbg_first_rule_in.logical_id;

                        found_so_del = true;
                        sel_item = dbg_first_rule_in.get_item();
                    }
                }

                // Still nothing selected: either no folder is selected, or the selected folder has
                // no rules.
                if (!found_so_del)
                {
                    // With no folder selected, the outgoing folder becomes the default. The node
                    // flag is set before node_out.construct runs below, and the choice is stored
                    // in the rule filter.
                    if (!s_out && !s_in)
                    {
                        node_out.is_selected = true;
                        rfilter.set_section_selected_out();
                        TrGlobal.global_options.set_new_rule_filter(rfilter);

                        // A second filter object, read through get_rule_s_filter, gets the same
                        // outgoing-section flag and is stored back through its own setter, so both
                        // filter objects name the same section.
                        ixvobex.RCRFilter new_rfilter = TrGlobal.global_options.get_rule_s_filter();
                        new_rfilter.set_section_selected_out();
                        TrGlobal.global_options.set_new_rule_s_filter(new_rfilter);

                        // Leaving edit mode here means the editor is not left open on a rule that
                        // is no longer selected.
                        if (TrGlobal.global_options.get_tab_mode(CRIntOptions.EnMainTabSection.TAB_SECTION_RULES) == CRIntOptions.EnMainTabMode.TAB_MODE_RULES_EDT)
                        {
                            TrGlobal.global_options.set_tab_mode(CRIntOptions.EnMainTabMode.TAB_MODE_RULES_SEARCH);
                        }
                    }
                    else
                    {
                        // A folder is selected but empty. The flags read earlier are re-applied to
                        // the filter, its confirmed state is reset, and it is stored back in
                        // global options.
                        if (s_out)
                        {
                            rfilter.set_section_selected_out();
                        }
                        if (s_in)
                        {
                            rfilter.set_section_selected_in();
                        }
                        rfilter.reset_confirmed();
                        TrGlobal.global_options.set_new_rule_filter(rfilter);
                    }

                    // -1 fails the sel_rule_id >= 0 test at the end of the branch, so no rule is
                    // loaded. rule_clear_ctrls empties the editor instead.
                    sel_rule_id = -1;
                    rule_clear_ctrls();

                    // Whichever path got here, the rules tab leaves edit mode when nothing is
                    // selected. The tab mode is only changed when it is currently edit mode.
                    if (TrGlobal.global_options.get_tab_mode(CRIntOptions.EnMainTabSection.TAB_SECTION_RULES) == CRIntOptions.EnMainTabMode.TAB_MODE_RULES_EDT)
                    {
                        TrGlobal.global_options.set_tab_mode(CRIntOptions.EnMainTabMode.TAB_MODE_RULES_SEARCH);
                    }
                }
                else
                {
                    // found_so_del == true
                    TrGlobal.global_options.set_tab_mode(CRIntOptions.EnMainTabMode.TAB_MODE_RULES_EDT);
                }

                // Folders are constructed after all rule nodes are added, and the root after both
                // folders are added. Incoming is added first, so it appears above outgoing.
                node_in.construct();
                node_out.construct();
                root_node.add_child(node_in);
                root_node.add_child(node_out);
                root_node.construct();
                // The whole rules tree is expanded on every rebuild. No saved collapse state is
                // applied here, unlike in the messages tree.
                root_node.expand_all();

                // The old nodes are cleared before the new root item is added, so the control
                // never holds two root items. set_wnd_tree ties the root object to the control
                // once its item is already inside it.
                this.treeRules.Nodes.Clear();
                this.treeRules.Nodes.Add(root_node.get_item());
                root_node.set_wnd_tree(this.treeRules);

                // The new root replaces the previous one in the form field, and the old element
                // objects are no longer referenced from here.
                root_rules = root_node;

                // EnsureVisible expands the selected node's parents and scrolls it into view. It
                // is called only after the item is inside treeRules.
                if (sel_item != null)
                {
                    sel_item.EnsureVisible();
                }

                // Only a real selection, a found id or a fallback id, gets loaded into the editor.
                // -1 from the branch above skips this.
                if (sel_rule_id >= 0)
                {
                    ixvobex.RCRule sel_rule = null;
                    ulong curr_db_state = 0;

                    // The database state and the rule are read inside one lock block, so the rule
                    // and the state value passed with it come from the same moment as far as code
                    // that takes this lock can tell.
                    lock (TrGlobal.f_data_global_locker)
                    {
                        curr_db_state = TrGlobal.f_data_global.get_last_db_state();
                        sel_rule = TrGlobal.f_data_global.get_rule_by_id(sel_rule_id);
                    }

                    rule_2_ctrls(sel_rule, curr_db_state, false, false, false);
                }
            }

            // Messages branch. It fetches every message-family filter and the tag collections
            // once, decides which sections to show, and builds one root per shown section. It then
            // swaps the roots into treeMessages, resets and stores back all the filters, and
            // clears the message-list text search.
            if (redraw_all || redraw_forms)
            {
                // Each filter is fetched once here. It is read while nodes are built, then reset
                // and passed back to global options at the end of this branch, whether or not its
                // section was shown.
                ixvobex.RCMFilter msg_in_filter = TrGlobal.global_options.get_msg_in_filter();
                ixvobex.RCMFilter msg_out_filter = TrGlobal.global_options.get_msg_out_filter();
                ixvobex.RCFnsFilter fns_311_in_filter = TrGlobal.global_options.get_fns_311_in_filter();
                ixvobex.RCFnsFilter fns_311_out_filter = TrGlobal.global_options.get_fns_311_out_filter();
                ixvobex.RCFnsFilter fns_440_in_filter = TrGlobal.global_options.get_fns_440_in_filter();
                ixvobex.RCFnsFilter fns_440_out_filter = TrGlobal.global_options.get_fns_440_out_filter();
                ixvobex.RCPifFilter pif_out_filter = TrGlobal.global_options.get_pif_out_filter();
                ixvobex.RC4512Filter rfilter4512_presend = TrGlobal.global_options.get_f_4512_presend_filter();
                ixvobex.RC4512Filter rfilter4512_sending = TrGlobal.global_options.get_f_4512_sending_filter();
                ixvobex.RC4512Filter rfilter4512_inwork = TrGlobal.global_options.get_f_4512_inwork_filter();
                ixvobex.RC4512Filter rfilter4512_archive = TrGlobal.global_options.get_f_4512_archive_filter();
                ixvobex.RC1459Filter rfilter1459_inbox = TrGlobal.global_options.get_f_1459_inbox_filter();
                ixvobex.RC1459Filter rfilter1459_absout = TrGlobal.global_options.get_f_1459_absout_filter();
                ixvobex.RC1459Filter rfilter1459_trout = TrGlobal.global_options.get_f_1459_trout_filter();
                ixvobex.RC1459Filter rfilter1459_archive = TrGlobal.global_options.get_f_1459_archive_filter();
                ixvobex.RCKycFilter rfilter_kyc_in = TrGlobal.global_options.get_f_kyc_in_filter();
                ixvobex.RCKycFilter rfilter_kyc_out = TrGlobal.global_options.get_f_kyc_out_filter();
                ixvobex.RC5930Filter rfilter_5930_in = TrGlobal.global_options.get_5930_in_filter();
                ixvobex.RC5930Filter rfilter_5930_out = TrGlobal.global_options.get_5930_out_filter();

                ixvobex.RCTagCollection tags_collect = null;
                ixvobex.RCPifCollection pif_collect = null;

                // Form tags and PIF tags come from the shared store inside one lock block. They
                // are used after the lock is released, while nodes are built.
                lock (TrGlobal.f_data_global_locker)
                {
                    tags_collect = TrGlobal.f_data_global.get_form_tags(true);
                    pif_collect = TrGlobal.f_data_global.get_pifs_collection();
                }

                // The current messages tab mode. It marks the matching folder as selected and
                // forces its section into the tree.
                CRIntOptions.EnMainTabMode curr_mode = TrGlobal.global_options.get_tab_mode(CRIntOptions.EnMainTabSection.TAB_SECTION_MESSAGES);
                // A section is shown when its visibility option is on or when the current mode
                // belongs to it. For example, with is_311_visible false but curr_mode
                // TAB_MODE_FNS_311_IN, is_311 is true, so the section the user is looking at stays
                // in the tree.
                bool is_311 = TrGlobal.global_options.is_311_visible()
                              || (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_IN || curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_OUT);
                bool is_440 = TrGlobal.global_options.is_440_visible()
                              || (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_IN || curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_OUT);
                bool is_mpso = TrGlobal.global_options.is_mpso_visible()
                               || (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_IN || curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_OUT);
                bool is_pif5 = TrGlobal.global_options.is_pif5_visible()
                               || (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_PIF5_OUT);
                bool is_4512 = TrGlobal.global_options.is_4512_visible()
                               || (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_4512_ARCHIVE || curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_4512_INWORK
                               || curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_4512_PRESEND || curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_4512_SENDING);
                bool is_1459 = TrGlobal.global_options.is_1459_visible()
                               || (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_1459_INBOX || curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_1459_ABS_OUT
                               || curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_1459_TR_OUT || curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_1459_ARCHIVE);
                bool is_kyc = TrGlobal.global_options.is_kyc_visible()
                               || (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_KYC_IN || curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_KYC_OUT);
                bool is_5930 = TrGlobal.global_options.is_5930_visible()
                               || (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_5930_IN || curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_5930_OUT);

                // Lists passed into the 311 and 440 enum_selected_docs calls. The document loops
                // later check each document type against them to set check marks.
                List<ixvobex.EFnsTagDocType> fns_sel_docs_in = new List<ixvobex.EFnsTagDocType>();
                List<ixvobex.EFnsTagDocType> fns_sel_docs_out = new List<ixvobex.EFnsTagDocType>();
                // Receives the WinForms item to scroll to. Only the block whose mode equals
                // curr_mode assigns it, and it is applied after all roots are in the control.
                System.Windows.Forms.TreeNode expend_item = null;

                if (is_mpso)
                {
                    // Constructor arguments are caption, node type, tab mode, check state,
                    // selected flag and numeric id. Structural nodes use id -1, and the root
                    // carries the outgoing mode.
                    CRMsgTreeElem root_node = new CRMsgTreeElem("МПСО", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ROOT,
                                                                CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_OUT,
                                                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                false, -1);
                    // msg_in
                    CRMsgTreeElem msg_in_folder_node = new CRMsgTreeElem("Входящие", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER,
                                                                CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_IN,
                                                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_IN), -1);
                    // Each direction folder is marked selected only when its own mode is current,
                    // so at most one of the two shows as selected.
                    CRMsgTreeElem msg_out_folder_node = new CRMsgTreeElem("Исходящие", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER,
                                                                CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_OUT,
                                                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_OUT), -1);

                    // Each direction gets a Filters folder and a Forms folder. Both are tagged
                    // with the direction's mode so clicks inside them can be tied to the right
                    // direction.
                    CRMsgTreeElem msg_out_filters = new CRMsgTreeElem("Фильтры", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FILTERS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_OUT,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);
                    CRMsgTreeElem msg_out_forms = new CRMsgTreeElem("Формы", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_OUT,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);

                    CRMsgTreeElem msg_in_filters = new CRMsgTreeElem("Фильтры", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FILTERS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_IN,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);
                    CRMsgTreeElem msg_in_forms = new CRMsgTreeElem("Формы", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_IN,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);

                    string[] filter_names;
                    List<string> filters;
                    string[] filter_names_out;
                    List<string> filters_out;

                    List<int> form_ids;
                    List<int> form_ids_out;

                    // enum_filter_names_n_ids returns every filter name and, separately, the names
                    // currently applied. set_tags_object is called before enum_selected_forms, so
                    // the tag collection is in place before the selected form ids are listed.
                    msg_in_filter.enum_filter_names_n_ids(out filter_names, out filters);
                    msg_in_filter.set_tags_object(tags_collect);
                    msg_in_filter.enum_selected_forms(out form_ids);
                    msg_out_filter.enum_filter_names_n_ids(out filter_names_out, out filters_out);
                    msg_out_filter.set_tags_object(tags_collect);
                    msg_out_filter.enum_selected_forms(out form_ids_out);

                    CRMsgTreeElem new_child;

                    // Builds the incoming filter nodes. A name is checked when it appears in the
                    // applied list, and its id is its 1-based position. For example, names [A, B,
                    // C] with applied [B] give ids 1, 2, 3 with only B checked.
                    for (int i=0; i < filter_names.Length; i++)
                    {
                        // -- строим первую ветку, входящие
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        if (filters.Contains(filter_names[i]))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        CRMsgTreeElem new_filter = new CRMsgTreeElem(filter_names[i], CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_IN,
                                                                    new_check, false, i + 1);
                        // Filters the filter object reports as date filters get the date flag on
                        // their node.
                        if (msg_in_filter.is_date_filter(filter_names[i]))
                        {
                            new_filter.set_date_filter();
                        }
                        new_filter.construct();

                        msg_in_filters.add_child(new_filter);
                    }

                    // --- кнопка "создать новый"
                    new_child = new CRMsgTreeElem("создать новый...",
                            CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                            CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_IN,
                            CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                            false, (int)CREvtTreeElem.EnBuiltInID.TRCE_BUILT_IN_ADD_BUTTON_ID);
                    // The create-new entry is a button-mode node added after the loop, so it sits
                    // below every incoming filter. Its id comes from the built-in id set of the
                    // events element type.
                    new_child.set_button_mode();

                    new_child.construct();
                    msg_in_filters.add_child(new_child);
                    // --- кнопка "создать новый"

                    for (int i=0; i < filter_names_out.Length; i++)
                    {
                        // -- строим вторую ветку, исходящие
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        // Outgoing filters are built the same way, checked against the outgoing
                        // applied list and given their own 1-based ids.
                        if (filters_out.Contains(filter_names_out[i]))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        CRMsgTreeElem new_filter = new CRMsgTreeElem(filter_names_out[i], CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_OUT,
                                                                    new_check, false, i + 1);

                        if (msg_out_filter.is_date_filter(filter_names_out[i]))
                        {
                            new_filter.set_date_filter();
                        }
                        new_filter.construct();

                        msg_out_filters.add_child(new_filter);
                    }


                    // --- кнопка "создать новый"
                    new_child = new CRMsgTreeElem("создать новый...",
                            CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                            CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_OUT,
                            CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                            false, (int)CREvtTreeElem.EnBuiltInID.TRCE_BUILT_IN_ADD_BUTTON_ID);
                    // Outgoing create-new button, also appended after all outgoing filters.
                    new_child.set_button_mode();

                    new_child.construct();
                    msg_out_filters.add_child(new_child);
                    // --- кнопка "создать новый"

                    for (int i=0; i < tags_collect.get_count(); i++)
                    {
                        // For each form tag, two nodes are built: one for outgoing and one for
                        // incoming. Each is checked against its own direction's selected ids. For
                        // example, tag id 12 in form_ids_out but not in form_ids gives a checked
                        // outgoing node and an unchecked incoming node. Both use the tag id as
                        // their numeric id.
                        RCFormTag curr_tag = tags_collect.get_tag_by_num(i);
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        if (form_ids_out.Contains(curr_tag.get_id()))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        CRMsgTreeElem new_form = new CRMsgTreeElem(curr_tag.get_name(), CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_OUT,
                                                                    new_check, false, curr_tag.get_id());
                        new_form.construct();

                        msg_out_forms.add_child(new_form);

                        new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        if (form_ids.Contains(curr_tag.get_id()))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        new_form = new CRMsgTreeElem(curr_tag.get_name(), CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_IN,
                                                                    new_check, false, curr_tag.get_id());
                        new_form.construct();

                        msg_in_forms.add_child(new_form);
                    }

                    // The four subfolders are constructed only after all their children are added,
                    // then joined to their direction folders, which are constructed in turn.
                    msg_in_filters.construct();
                    msg_in_forms.construct();

                    msg_out_filters.construct();
                    msg_out_forms.construct();

                    msg_in_folder_node.add_child(msg_in_filters);
                    msg_in_folder_node.add_child(msg_in_forms);

                    msg_out_folder_node.add_child(msg_out_filters);
                    msg_out_folder_node.add_child(msg_out_forms);

                    // ---

                    msg_in_folder_node.construct();
                    msg_out_folder_node.construct();

                    root_node.add_child(msg_in_folder_node);
                    root_node.add_child(msg_out_folder_node);

                    // ---

                    root_node.construct();

                    // The whole section is expanded first. The first-open block below then
                    // collapses only the direction folders whose filters say they should be
                    // collapsed.
                    root_node.expand_all();

                    // здесь РАЗВОРАЧИВАНИЕ ПРИ ПЕРВОМ ОТКРЫТИИ ОКНА
                    if (form_tree_redr_first)
                    {
                        // Collapse state comes from the filter object, so a folder's expanded or
                        // collapsed state is restored from the stored filters when the window
                        // first opens.
                        if (!msg_in_filter.get_is_expanded())
                        {
                            msg_in_folder_node.get_item().Collapse();
                        }

                        if (!msg_out_filter.get_is_expanded())
                        {
                            msg_out_folder_node.get_item().Collapse();
                        }
                    }

                    // The root is kept in its form field and tied to treeMessages. Its item is
                    // added to the control only later, after every section is built.
                    root_messages = root_node;

                    root_messages.set_wnd_tree(this.treeMessages);

                    // For this section the scroll target is the section root, not a direction
                    // folder as in the other sections.
                    if (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_IN)
                    {
                        expend_item = root_node.get_item();
                    }
                    if (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_MESSAGES_OUT)
                    {
                        expend_item = root_node.get_item();
                    }

                }
                else
                {
                    // A hidden section leaves its field null, and the null field is skipped when
                    // roots are added to treeMessages.
                    root_messages = null;
                }

                // 311 section. It is built like the first section, with Documents folders instead
                // of Forms, special filter names turned into display captions, and a date-entry
                // button placed among the filters.
                if (is_311)
                {
                    CRMsgTreeElem root_311_node = new CRMsgTreeElem("311-П", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ROOT,
                                                                CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_OUT,
                                                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                false, -1);
                    // fns_in
                    CRMsgTreeElem fns_in_folder_node = new CRMsgTreeElem("Входящие", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER,
                                                                CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_IN,
                                                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_IN), -1);
                    CRMsgTreeElem fns_out_folder_node = new CRMsgTreeElem("Исходящие", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER,
                                                                CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_OUT,
                                                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_OUT), -1);

                    CRMsgTreeElem fns_out_filters = new CRMsgTreeElem("Фильтры", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FILTERS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_OUT,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);
                    CRMsgTreeElem fns_out_forms = new CRMsgTreeElem("Документы", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_OUT,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);

                    CRMsgTreeElem fns_in_filters = new CRMsgTreeElem("Фильтры", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FILTERS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_IN,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);
                    CRMsgTreeElem fns_in_forms = new CRMsgTreeElem("Документы", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_IN,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);

                    // A 1-based filter position after which a date-entry button is inserted.
                    // Values of zero or below never match the i + 1 test, so no button is added in
                    // that case.
                    int rel_date_pos_in = 0;
                    int rel_date_pos_out = 0;

                    string[] filter_names;
                    List<string> filters;
                    string[] filter_names_out;
                    List<string> filters_out;

                    // This overload also returns where the date button belongs, one position per
                    // direction.
                    fns_311_in_filter.enum_filter_names_n_ids(out filter_names, out filters, out rel_date_pos_in);
                    fns_311_out_filter.enum_filter_names_n_ids(out filter_names_out, out filters_out, out rel_date_pos_out);

                    List<ixvobex.EFnsTagDocType> doc_ids;
                    List<ixvobex.EFnsTagDocType> doc_ids_out;
                    // doc_ids receives the document types to list, and fns_sel_docs_in is the list
                    // the incoming loop checks for check marks.
                    fns_311_in_filter.enum_selected_docs(out doc_ids, fns_sel_docs_in);
                    fns_311_out_filter.enum_selected_docs(out doc_ids_out, fns_sel_docs_out);

                    CRMsgTreeElem new_child;

                    for (int i=0; i < filter_names.Length; i++)
                    {
                        // -- строим первую ветку, входящие
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        // Incoming filter nodes: checked when applied, with ids that are 1-based
                        // positions, as in the first section.
                        if (filters.Contains(filter_names[i]))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        CRMsgTreeElem new_filter = new CRMsgTreeElem(filter_names[i], CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_IN,
                                                                    new_check, false, i + 1);

                        if (fns_311_in_filter.is_date_filter(filter_names[i]))
                        {
                            new_filter.set_date_filter();
                        }

                        // For special names, the node keeps the stored name given to its
                        // constructor, and set_real_caption gives it the converted display text.
                        if (RCMFilterBase.is_user_filter_special_name(filter_names[i]))
                        {
                            new_filter.set_real_caption(RCMFilterBase.convert_user_filter_name_to_display_name(filter_names[i]));
                        }

                        new_filter.construct();
                        // Filter nodes go in with add_child_end, while document nodes below use
                        // add_child.
                        fns_in_filters.add_child_end(new_filter);

                        // ----
                        if (i+1 == rel_date_pos_in)
                        {
                            // Inserts the date-entry button right after the filter at that
                            // position. For example, names [A, B, C] with rel_date_pos_in 2 give
                            // A, B, <date>, C. A position larger than the count of names matches
                            // no i + 1, so no button is added.
                            new_child = new CRMsgTreeElem("<указать дату...>",
                                CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_IN,
                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                false, (int)CREvtTreeElem.EnBuiltInID.TRCE_BUILT_IN_ADD_BUTTON_ID);
                            new_child.set_button_mode();

                            new_child.construct();
                            fns_in_filters.add_child_end(new_child);
                        }
                        // ---------
                    }

                    for (int i=0; i < doc_ids.Count; i++)
                    {
                        // -- строим первую ветку, входящие
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        // One node per listed document type. The caption comes from
                        // FnsDocTypeToFilterStr, the id is the enum value cast to int, and the
                        // check mark comes from fns_sel_docs_in.
                        if (fns_sel_docs_in.Contains(doc_ids[i]))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        CRMsgTreeElem new_form = new CRMsgTreeElem(FnsWorkFlow.FnsDocTypeToFilterStr(doc_ids[i]), CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_IN,
                                                                    new_check, false, (int)doc_ids[i]);
                        new_form.construct();

                        fns_in_forms.add_child(new_form);
                    }

                    for (int i=0; i < filter_names_out.Length; i++)
                    {
                        // -- строим вторую ветку, исходящие
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        // Outgoing filters repeat the incoming build, using the outgoing applied
                        // list and date position.
                        if (filters_out.Contains(filter_names_out[i]))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        CRMsgTreeElem new_filter = new CRMsgTreeElem(filter_names_out[i], CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_OUT,
                                                                    new_check, false, i + 1);

                        if (fns_311_out_filter.is_date_filter(filter_names_out[i]))
                        {
                            new_filter.set_date_filter();
                        }

                        if (RCMFilterBase.is_user_filter_special_name(filter_names_out[i]))
                        {
                            new_filter.set_real_caption(RCMFilterBase.convert_user_filter_name_to_display_name(filter_names_out[i]));
                        }

                        new_filter.construct();
                        fns_out_filters.add_child_end(new_filter);

                        // ----
                        if (i+1 == rel_date_pos_out)
                        {
                            // Outgoing date-entry button, placed by rel_date_pos_out with the same
                            // i + 1 rule.
                            new_child = new CRMsgTreeElem("<указать дату...>",
                                CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_OUT,
                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                false, (int)CREvtTreeElem.EnBuiltInID.TRCE_BUILT_IN_ADD_BUTTON_ID);
                            new_child.set_button_mode();

                            new_child.construct();
                            fns_out_filters.add_child_end(new_child);
                        }
                        // ---------
                    }

                    for (int i=0; i < doc_ids_out.Count; i++)
                    {
                        // -- строим вторую ветку, исходящие
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        // Outgoing document nodes, checked against fns_sel_docs_out.
                        if (fns_sel_docs_out.Contains(doc_ids_out[i]))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        CRMsgTreeElem new_form = new CRMsgTreeElem(FnsWorkFlow.FnsDocTypeToFilterStr(doc_ids_out[i]), CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_OUT,
                                                                    new_check, false, (int)doc_ids_out[i]);
                        new_form.construct();

                        fns_out_forms.add_child(new_form);
                    }

                    // Subfolders are constructed, joined to the direction folders, which are
                    // constructed, then joined to the root.
                    fns_in_filters.construct();
                    fns_in_forms.construct();

                    fns_out_filters.construct();
                    fns_out_forms.construct();

                    fns_in_folder_node.add_child(fns_in_filters);
                    fns_in_folder_node.add_child(fns_in_forms);

                    fns_out_folder_node.add_child(fns_out_filters);
                    fns_out_folder_node.add_child(fns_out_forms);

                    // ---

                    fns_in_folder_node.construct();
                    fns_out_folder_node.construct();

                    root_311_node.add_child(fns_in_folder_node);
                    root_311_node.add_child(fns_out_folder_node);

                    // ---

                    root_311_node.construct();

                    // Full expand, then the first-open collapse driven by the two 311 filters.
                    root_311_node.expand_all();

                    // здесь РАЗВОРАЧИВАНИЕ ПРИ ПЕРВОМ ОТКРЫТИИ ОКНА
                    if (form_tree_redr_first)
                    {
                        if (!fns_311_in_filter.get_is_expanded())
                        {
                            fns_in_folder_node.get_item().Collapse();
                        }

                        if (!fns_311_out_filter.get_is_expanded())
                        {
                            fns_out_folder_node.get_item().Collapse();
                        }
                    }

                    // The root is stored and tied to treeMessages. When a 311 mode is current, the
                    // matching direction folder becomes the scroll target.
                    root_311_messages = root_311_node;

                    root_311_messages.set_wnd_tree(this.treeMessages);

                    if (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_IN)
                    {
                        expend_item = fns_in_folder_node.get_item();
                    }
                    if (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_311_OUT)
                    {
                        expend_item = fns_out_folder_node.get_item();
                    }
                }
                else
                {
                    // A hidden 311 section leaves its field null, so nothing is added for it.
                    root_311_messages = null;
                }

                // 440 section, built step for step like 311 but from the 440 filter pair and its
                // own modes.
                if (is_440)
                {
                    CRMsgTreeElem root_440_node = new CRMsgTreeElem("440-П", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ROOT,
                                                                CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_OUT,
                                                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                false, -1);
                    // fns_in
                    CRMsgTreeElem fns_440_in_folder_node = new CRMsgTreeElem("Входящие", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER,
                                                                CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_IN,
                                                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_IN), -1);
                    CRMsgTreeElem fns_440_out_folder_node = new CRMsgTreeElem("Исходящие", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER,
                                                                CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_OUT,
                                                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_OUT), -1);

                    CRMsgTreeElem fns_440_out_filters = new CRMsgTreeElem("Фильтры", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FILTERS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_OUT,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);
                    CRMsgTreeElem fns_440_out_forms = new CRMsgTreeElem("Документы", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_OUT,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);

                    CRMsgTreeElem fns_440_in_filters = new CRMsgTreeElem("Фильтры", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FILTERS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_IN,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);
                    CRMsgTreeElem fns_440_in_forms = new CRMsgTreeElem("Документы", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_IN,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);

                    int rel_date_pos_in = 0;
                    int rel_date_pos_out = 0;

                    string[] filter_names;
                    List<string> filters;
                    string[] filter_names_out;
                    List<string> filters_out;

                    // Positions and names come from the 440 filters. The initial 0 values are
                    // overwritten by the out parameters.
                    fns_440_in_filter.enum_filter_names_n_ids(out filter_names, out filters, out rel_date_pos_in);
                    fns_440_out_filter.enum_filter_names_n_ids(out filter_names_out, out filters_out, out rel_date_pos_out);

                    List<ixvobex.EFnsTagDocType> doc_ids;
                    List<ixvobex.EFnsTagDocType> doc_ids_out;
                    // The same fns_sel_docs_in and fns_sel_docs_out lists used by the 311 section
                    // are passed here and read by the 440 document loops.
                    fns_440_in_filter.enum_selected_docs(out doc_ids, fns_sel_docs_in);
                    fns_440_out_filter.enum_selected_docs(out doc_ids_out, fns_sel_docs_out);

                    CRMsgTreeElem new_child;

                    for (int i=0; i < filter_names.Length; i++)
                    {
                        // -- строим первую ветку, входящие
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        // Incoming 440 filter nodes with 1-based ids, optional date flag and
                        // display captions for special names.
                        if (filters.Contains(filter_names[i]))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        CRMsgTreeElem new_filter = new CRMsgTreeElem(filter_names[i], CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_IN,
                                                                    new_check, false, i + 1);

                        if (fns_440_in_filter.is_date_filter(filter_names[i]))
                        {
                            new_filter.set_date_filter();
                        }

                        if (RCMFilterBase.is_user_filter_special_name(filter_names[i]))
                        {
                            new_filter.set_real_caption(RCMFilterBase.convert_user_filter_name_to_display_name(filter_names[i]));
                        }

                        new_filter.construct();
                        fns_440_in_filters.add_child_end(new_filter);

                        // ----
                        if (i+1 == rel_date_pos_in)
                        {
                            // Date-entry button after the filter whose 1-based position equals
                            // rel_date_pos_in.
                            new_child = new CRMsgTreeElem("<указать дату...>",
                                CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_IN,
                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                false, (int)CREvtTreeElem.EnBuiltInID.TRCE_BUILT_IN_ADD_BUTTON_ID);
                            new_child.set_button_mode();

                            new_child.construct();
                            fns_440_in_filters.add_child_end(new_child);
                        }
                        // ---------
                    }
                    for (int i=0; i < doc_ids.Count; i++)
                    {
                        // -- строим первую ветку, входящие
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        // 440 incoming document nodes, labelled by FnsDocTypeToFilterStr and keyed
                        // by the enum value as int.
                        if (fns_sel_docs_in.Contains(doc_ids[i]))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        CRMsgTreeElem new_form = new CRMsgTreeElem(FnsWorkFlow.FnsDocTypeToFilterStr(doc_ids[i]), CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_IN,
                                                                    new_check, false, (int)doc_ids[i]);
                        new_form.construct();

                        fns_440_in_forms.add_child(new_form);
                    }

                    for (int i=0; i < filter_names_out.Length; i++)
                    {
                        // -- строим вторую ветку, исходящие
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        // Outgoing 440 filter nodes, built like the incoming ones.
                        if (filters_out.Contains(filter_names_out[i]))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        CRMsgTreeElem new_filter = new CRMsgTreeElem(filter_names_out[i], CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_OUT,
                                                                    new_check, false, i + 1);

                        if (fns_440_out_filter.is_date_filter(filter_names_out[i]))
                        {
                            new_filter.set_date_filter();
                        }

                        if (RCMFilterBase.is_user_filter_special_name(filter_names_out[i]))
                        {
                            new_filter.set_real_caption(RCMFilterBase.convert_user_filter_name_to_display_name(filter_names_out[i]));
                        }

                        new_filter.construct();
                        fns_440_out_filters.add_child_end(new_filter);

                        // ----
                        if (i+1 == rel_date_pos_out)
                        {
                            // Outgoing 440 date-entry button placed by rel_date_pos_out.
                            new_child = new CRMsgTreeElem("<указать дату...>",
                                CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_OUT,
                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                false, (int)CREvtTreeElem.EnBuiltInID.TRCE_BUILT_IN_ADD_BUTTON_ID);
                            new_child.set_button_mode();

                            new_child.construct();
                            fns_440_out_filters.add_child_end(new_child);
                        }
                        // ---------
                    }

                    for (int i=0; i < doc_ids_out.Count; i++)
                    {
                        // -- строим вторую ветку, исходящие
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        // Outgoing 440 document nodes, checked against fns_sel_docs_out.
                        if (fns_sel_docs_out.Contains(doc_ids_out[i]))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        CRMsgTreeElem new_form = new CRMsgTreeElem(FnsWorkFlow.FnsDocTypeToFilterStr(doc_ids_out[i]), CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_OUT,
                                                                    new_check, false, (int)doc_ids_out[i]);
                        new_form.construct();

                        fns_440_out_forms.add_child(new_form);
                    }

                    // Same bottom-up construct order: subfolders, then direction folders, then the
                    // root.
                    fns_440_in_filters.construct();
                    fns_440_in_forms.construct();

                    fns_440_out_filters.construct();
                    fns_440_out_forms.construct();

                    fns_440_in_folder_node.add_child(fns_440_in_filters);
                    fns_440_in_folder_node.add_child(fns_440_in_forms);

                    fns_440_out_folder_node.add_child(fns_440_out_filters);
                    fns_440_out_folder_node.add_child(fns_440_out_forms);

                    // ---

                    fns_440_in_folder_node.construct();
                    fns_440_out_folder_node.construct();

                    root_440_node.add_child(fns_440_in_folder_node);
                    root_440_node.add_child(fns_440_out_folder_node);

                    // ---

                    root_440_node.construct();

                    // Expand all, then collapse on first open according to each 440 filter's
                    // expanded state.
                    root_440_node.expand_all();

                    // здесь РАЗВОРАЧИВАНИЕ ПРИ ПЕРВОМ ОТКРЫТИИ ОКНА
                    if (form_tree_redr_first)
                    {
                        if (!fns_440_in_filter.get_is_expanded())
                        {
                            fns_440_in_folder_node.get_item().Collapse();
                        }

                        if (!fns_440_out_filter.get_is_expanded())
                        {
                            fns_440_out_folder_node.get_item().Collapse();
                        }
                    }

                    // Stores the 440 root and ties it to treeMessages. The direction folder for
                    // the current mode becomes the scroll target.
                    root_440_messages = root_440_node;

                    root_440_messages.set_wnd_tree(this.treeMessages);

                    if (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_IN)
                    {
                        expend_item = fns_440_in_folder_node.get_item();
                    }
                    if (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_FNS_440_OUT)
                    {
                        expend_item = fns_440_out_folder_node.get_item();
                    }
                }
                else
                {
                    // Hidden 440 section: the null field keeps it out of treeMessages.
                    root_440_messages = null;
                }

                // 4512 section. It has four stage folders instead of two directions, each with its
                // own filter object, Filters folder and Documents folder. The loop variables
                // declared here are reused by all four stages.
                if (is_4512)
                {
                    string[] filter_names;
                    List<string> filters;
                    List<int> doc_ids;
                    // Starts empty and is passed to every enum_selected_docs call in this section.
                    // The document loops read it to decide check marks.
                    List<int> doc_ids_null = new List<int>();

                    // The root carries the presend mode. Stage folder captions come from each
                    // filter's get_filter_title instead of fixed text.
                    CRMsgTreeElem root_4512_node = new CRMsgTreeElem("4512-У (Валютный контроль)", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ROOT,
                                                                CRIntOptions.EnMainTabMode.TAB_MODE_4512_PRESEND,
                                                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                false, -1);
                    // presend
                    CRMsgTreeElem node_b1_folder_node = new CRMsgTreeElem(rfilter4512_presend.get_filter_title(), CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER,
                                                                CRIntOptions.EnMainTabMode.TAB_MODE_4512_PRESEND,
                                                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_4512_PRESEND), -1);

                    CRMsgTreeElem node_b1_filtres = new CRMsgTreeElem("Фильтры", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FILTERS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_4512_PRESEND,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);
                    CRMsgTreeElem node_b1_forms = new CRMsgTreeElem("Документы", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_4512_PRESEND,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);

                    // -1 is set before the call; the out parameter overwrites it. A value that
                    // never equals i + 1 adds no date button.
                    int rel_date_pos_in = -1;
                    rfilter4512_presend.enum_filter_names_n_ids(out filter_names, out filters, out rel_date_pos_in);

                    rfilter4512_presend.enum_selected_docs(out doc_ids, doc_ids_null);

                    // Presend filter nodes: checked when applied, ids are 1-based positions, with
                    // date flag and display caption where they apply.
                    for (int i=0; i < filter_names.Length; i++)
                    {
                        // -- filters
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        if (filters.Contains(filter_names[i]))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        CRMsgTreeElem new_filter = new CRMsgTreeElem(filter_names[i], CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_4512_PRESEND,
                                                                    new_check, false, i + 1);
                        if (rfilter4512_presend.is_date_filter(filter_names[i]))
                        {
                            new_filter.set_date_filter();
                        }
                        if (RCMFilterBase.is_user_filter_special_name(filter_names[i]))
                        {
                            new_filter.set_real_caption(RCMFilterBase.convert_user_filter_name_to_display_name(filter_names[i]));
                        }

                        new_filter.construct();
                        node_b1_filtres.add_child_end(new_filter);

                        // ----
                        if (i + 1 == rel_date_pos_in)
                        {
                            // Presend date-entry button after the filter at position
                            // rel_date_pos_in. For example, position 1 puts it directly under the
                            // first filter.
                            CRMsgTreeElem new_child = new CRMsgTreeElem("<указать дату...>",
                                CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                CRIntOptions.EnMainTabMode.TAB_MODE_4512_PRESEND,
                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                false, (int)CREvtTreeElem.EnBuiltInID.TRCE_BUILT_IN_ADD_BUTTON_ID);
                            new_child.set_button_mode();

                            new_child.construct();
                            node_b1_filtres.add_child_end(new_child);
                        }
                        // ---------
                    }

                    // Document nodes for presend. Captions come from EDoc4512TypeToFilterStr, the
                    // id is the raw int type, and the check mark comes from doc_ids_null.
                    for (int i=0; i < doc_ids.Count; i++)
                    {
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        if (doc_ids_null.Contains(doc_ids[i]))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        CRMsgTreeElem new_form = new CRMsgTreeElem(EDoc4512Type.EDoc4512TypeToFilterStr(doc_ids[i]), CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_4512_PRESEND,
                                                                    new_check, false, doc_ids[i]);
                        new_form.construct();

                        node_b1_forms.add_child(new_form);
                    }

                    // sending
                    CRMsgTreeElem node_b2_folder_node = new CRMsgTreeElem(rfilter4512_sending.get_filter_title(), CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER,
                                                                CRIntOptions.EnMainTabMode.TAB_MODE_4512_SENDING,
                                                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_4512_SENDING), -1);

                    // Sending stage: same structure as presend, with the sending filter and mode.
                    CRMsgTreeElem node_b2_filtres = new CRMsgTreeElem("Фильтры", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FILTERS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_4512_SENDING,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);
                    CRMsgTreeElem node_b2_forms = new CRMsgTreeElem("Документы", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_4512_SENDING,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);

                    // The position variable is reset to -1 before each stage reuses it, then
                    // refilled by the stage's own filter.
                    rel_date_pos_in = -1;
                    rfilter4512_sending.enum_filter_names_n_ids(out filter_names, out filters, out rel_date_pos_in);

                    rfilter4512_sending.enum_selected_docs(out doc_ids, doc_ids_null);

                    for (int i=0; i < filter_names.Length; i++)
                    {
                        // -- filters
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        // Sending filter nodes, built like presend.
                        if (filters.Contains(filter_names[i]))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        CRMsgTreeElem new_filter = new CRMsgTreeElem(filter_names[i], CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_4512_SENDING,
                                                                    new_check, false, i + 1);
                        if (rfilter4512_sending.is_date_filter(filter_names[i]))
                        {
                            new_filter.set_date_filter();
                        }
                        if (RCMFilterBase.is_user_filter_special_name(filter_names[i]))
                        {
                            new_filter.set_real_caption(RCMFilterBase.convert_user_filter_name_to_display_name(filter_names[i]));
                        }

                        new_filter.construct();
                        node_b2_filtres.add_child_end(new_filter);

                        // ----
                        if (i + 1 == rel_date_pos_in)
                        {
                            // Sending date-entry button, placed by the sending filter's position.
                            CRMsgTreeElem new_child = new CRMsgTreeElem("<указать дату...>",
                                CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                CRIntOptions.EnMainTabMode.TAB_MODE_4512_SENDING,
                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                false, (int)CREvtTreeElem.EnBuiltInID.TRCE_BUILT_IN_ADD_BUTTON_ID);
                            new_child.set_button_mode();

                            new_child.construct();
                            node_b2_filtres.add_child_end(new_child);
                        }
                        // ---------
                    }

                    for (int i=0; i < doc_ids.Count; i++)
                    {
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        // Sending document nodes, checked against doc_ids_null.
                        if (doc_ids_null.Contains(doc_ids[i]))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        CRMsgTreeElem new_form = new CRMsgTreeElem(EDoc4512Type.EDoc4512TypeToFilterStr(doc_ids[i]), CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_4512_SENDING,
                                                                    new_check, false, doc_ids[i]);
                        new_form.construct();

                        node_b2_forms.add_child(new_form);
                    }

                    // inwork
                    CRMsgTreeElem node_b3_folder_node = new CRMsgTreeElem(rfilter4512_inwork.get_filter_title(), CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER,
                                                                CRIntOptions.EnMainTabMode.TAB_MODE_4512_INWORK,
                                                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_4512_INWORK), -1);

                    // In-work stage: same structure with the in-work filter and mode.
                    CRMsgTreeElem node_b3_filtres = new CRMsgTreeElem("Фильтры", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FILTERS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_4512_INWORK,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);
                    CRMsgTreeElem node_b3_forms = new CRMsgTreeElem("Документы", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_4512_INWORK,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);

                    rel_date_pos_in = -1;
                    rfilter4512_inwork.enum_filter_names_n_ids(out filter_names, out filters, out rel_date_pos_in);

                    rfilter4512_inwork.enum_selected_docs(out doc_ids, doc_ids_null);

                    for (int i=0; i < filter_names.Length; i++)
                    {
                        // -- filters
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        // In-work filter nodes with 1-based ids.
                        if (filters.Contains(filter_names[i]))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        CRMsgTreeElem new_filter = new CRMsgTreeElem(filter_names[i], CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_4512_INWORK,
                                                                    new_check, false, i + 1);
                        if (rfilter4512_inwork.is_date_filter(filter_names[i]))
                        {
                            new_filter.set_date_filter();
                        }
                        if (RCMFilterBase.is_user_filter_special_name(filter_names[i]))
                        {
                            new_filter.set_real_caption(RCMFilterBase.convert_user_filter_name_to_display_name(filter_names[i]));
                        }

                        new_filter.construct();
                        node_b3_filtres.add_child_end(new_filter);

                        // ----
                        if (i + 1 == rel_date_pos_in)
                        {
                            // In-work date-entry button after the matching filter position.
                            CRMsgTreeElem new_child = new CRMsgTreeElem("<указать дату...>",
                                CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                CRIntOptions.EnMainTabMode.TAB_MODE_4512_INWORK,
                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                false, (int)CREvtTreeElem.EnBuiltInID.TRCE_BUILT_IN_ADD_BUTTON_ID);
                            new_child.set_button_mode();

                            new_child.construct();
                            node_b3_filtres.add_child_end(new_child);
                        }
                        // ---------
                    }

                    for (int i=0; i < doc_ids.Count; i++)
                    {
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        // In-work document nodes.
                        if (doc_ids_null.Contains(doc_ids[i]))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        CRMsgTreeElem new_form = new CRMsgTreeElem(EDoc4512Type.EDoc4512TypeToFilterStr(doc_ids[i]), CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_4512_INWORK,
                                                                    new_check, false, doc_ids[i]);
                        new_form.construct();

                        node_b3_forms.add_child(new_form);
                    }

                    // archive
                    CRMsgTreeElem node_b4_folder_node = new CRMsgTreeElem(rfilter4512_archive.get_filter_title(), CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER,
                                                                CRIntOptions.EnMainTabMode.TAB_MODE_4512_ARCHIVE,
                                                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_4512_ARCHIVE), -1);

                    // Archive stage: same structure with the archive filter and mode.
                    CRMsgTreeElem node_b4_filtres = new CRMsgTreeElem("Фильтры", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FILTERS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_4512_ARCHIVE,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);
                    CRMsgTreeElem node_b4_forms = new CRMsgTreeElem("Документы", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_4512_ARCHIVE,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);

                    rel_date_pos_in = -1;
                    rfilter4512_archive.enum_filter_names_n_ids(out filter_names, out filters, out rel_date_pos_in);

                    rfilter4512_archive.enum_selected_docs(out doc_ids, doc_ids_null);

                    for (int i=0; i < filter_names.Length; i++)
                    {
                        // -- filters
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        // Archive filter nodes.
                        if (filters.Contains(filter_names[i]))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        CRMsgTreeElem new_filter = new CRMsgTreeElem(filter_names[i], CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_4512_ARCHIVE,
                                                                    new_check, false, i + 1);
                        if (rfilter4512_archive.is_date_filter(filter_names[i]))
                        {
                            new_filter.set_date_filter();
                        }
                        if (RCMFilterBase.is_user_filter_special_name(filter_names[i]))
                        {
                            new_filter.set_real_caption(RCMFilterBase.convert_user_filter_name_to_display_name(filter_names[i]));
                        }

                        new_filter.construct();
                        node_b4_filtres.add_child_end(new_filter);

                        // ----
                        if (i + 1 == rel_date_pos_in)
                        {
                            // Archive date-entry button.
                            CRMsgTreeElem new_child = new CRMsgTreeElem("<указать дату...>",
                                CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                CRIntOptions.EnMainTabMode.TAB_MODE_4512_ARCHIVE,
                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                false, (int)CREvtTreeElem.EnBuiltInID.TRCE_BUILT_IN_ADD_BUTTON_ID);
                            new_child.set_button_mode();

                            new_child.construct();
                            node_b4_filtres.add_child_end(new_child);
                        }
                        // ---------
                    }

                    for (int i=0; i < doc_ids.Count; i++)
                    {
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        // Archive document nodes.
                        if (doc_ids_null.Contains(doc_ids[i]))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        CRMsgTreeElem new_form = new CRMsgTreeElem(EDoc4512Type.EDoc4512TypeToFilterStr(doc_ids[i]), CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_4512_ARCHIVE,
                                                                    new_check, false, doc_ids[i]);
                        new_form.construct();

                        node_b4_forms.add_child(new_form);
                    }

                    // All eight subfolders are constructed before joining their stage folders. The
                    // four stage folders are then constructed and added to the root in stage
                    // order.
                    node_b1_filtres.construct();
                    node_b1_forms.construct();

                    node_b2_filtres.construct();
                    node_b2_forms.construct();

                    node_b3_filtres.construct();
                    node_b3_forms.construct();

                    node_b4_filtres.construct();
                    node_b4_forms.construct();

                    node_b1_folder_node.add_child(node_b1_filtres);
                    node_b1_folder_node.add_child(node_b1_forms);

                    node_b2_folder_node.add_child(node_b2_filtres);
                    node_b2_folder_node.add_child(node_b2_forms);

                    node_b3_folder_node.add_child(node_b3_filtres);
                    node_b3_folder_node.add_child(node_b3_forms);

                    node_b4_folder_node.add_child(node_b4_filtres);
                    node_b4_folder_node.add_child(node_b4_forms);

                    // ---

                    node_b1_folder_node.construct();
                    node_b2_folder_node.construct();
                    node_b3_folder_node.construct();
                    node_b4_folder_node.construct();

                    root_4512_node.add_child(node_b1_folder_node);
                    root_4512_node.add_child(node_b2_folder_node);
                    root_4512_node.add_child(node_b3_folder_node);
                    root_4512_node.add_child(node_b4_folder_node);

                    // ---

                    root_4512_node.construct();

                    // Expand all, then on first open collapse each stage folder whose filter
                    // reports it as not expanded.
                    root_4512_node.expand_all();

                    // здесь РАЗВОРАЧИВАНИЕ ПРИ ПЕРВОМ ОТКРЫТИИ ОКНА
                    if (form_tree_redr_first)
                    {
                        if (!rfilter4512_presend.get_is_expanded())
                        {
                            node_b1_folder_node.get_item().Collapse();
                        }

                        if (!rfilter4512_sending.get_is_expanded())
                        {
                            node_b2_folder_node.get_item().Collapse();
                        }

                        if (!rfilter4512_inwork.get_is_expanded())
                        {
                            node_b3_folder_node.get_item().Collapse();
                        }

                        if (!rfilter4512_archive.get_is_expanded())
                        {
                            node_b4_folder_node.get_item().Collapse();
                        }
                    }

                    // Stores the 4512 root. Only the stage whose mode equals curr_mode becomes the
                    // scroll target.
                    root_4512_messages = root_4512_node;
                    root_4512_messages.set_wnd_tree(this.treeMessages);

                    if (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_4512_PRESEND)
                    {
                        expend_item = node_b1_folder_node.get_item();
                    }
                    if (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_4512_SENDING)
                    {
                        expend_item = node_b2_folder_node.get_item();
                    }
                    if (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_4512_INWORK)
                    {
                        expend_item = node_b3_folder_node.get_item();
                    }
                    if (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_4512_ARCHIVE)
                    {
                        expend_item = node_b4_folder_node.get_item();
                    }

                }
                else
                {
                    // Hidden 4512 section: null field, skipped when roots are added.
                    root_4512_messages = null;
                }

                // 1459 section. It has four folders with their own filters and Documents folders,
                // and its filters report two button positions: a date position and a second,
                // processing-date position.
                if (is_1459)
                {
                    string[] filter_names;
                    List<string> filters;
                    List<int> doc_ids;
                    List<int> doc_ids_null = new List<int>();

                    CRMsgTreeElem root_1459_node = new CRMsgTreeElem("1459", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ROOT,
                                                                CRIntOptions.EnMainTabMode.TAB_MODE_1459_INBOX,
                                                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                false, -1);
                    // inbox
                    CRMsgTreeElem node_c1_folder_node = new CRMsgTreeElem(rfilter1459_inbox.get_filter_title(), CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER,
                                                                CRIntOptions.EnMainTabMode.TAB_MODE_1459_INBOX,
                                                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_1459_INBOX), -1);

                    CRMsgTreeElem node_c1_filtres = new CRMsgTreeElem("Фильтры", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FILTERS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_1459_INBOX,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);
                    CRMsgTreeElem node_c1_forms = new CRMsgTreeElem("Документы", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_1459_INBOX,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);

                    int rel_date_pos_in = -1;
                    int rel_date_pos2_in = -1;
                    // This overload returns both positions. Each folder below uses them in its own
                    // way.
                    rfilter1459_inbox.enum_filter_names_n_ids(out filter_names, out filters, out rel_date_pos_in, out rel_date_pos2_in);

                    rfilter1459_inbox.enum_selected_docs(out doc_ids, doc_ids_null);

                    for (int i=0; i < filter_names.Length; i++)
                    {
                        // -- filters
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        // Inbox filter nodes with 1-based ids, date flag and display captions.
                        if (filters.Contains(filter_names[i]))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        CRMsgTreeElem new_filter = new CRMsgTreeElem(filter_names[i], CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_1459_INBOX,
                                                                    new_check, false, i + 1);
                        if (rfilter1459_inbox.is_date_filter(filter_names[i]))
                        {
                            new_filter.set_date_filter();
                        }
                        if (RCMFilterBase.is_user_filter_special_name(filter_names[i]))
                        {
                            new_filter.set_real_caption(RCMFilterBase.convert_user_filter_name_to_display_name(filter_names[i]));
                        }

                        new_filter.construct();
                        node_c1_filtres.add_child_end(new_filter);

                        // ----
                        if (i + 1 == rel_date_pos_in)
                        {
                            // Inbox places only the date-entry button, using the i + 1 rule on
                            // rel_date_pos_in.
                            CRMsgTreeElem new_child = new CRMsgTreeElem("<указать дату...>",
                                CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                CRIntOptions.EnMainTabMode.TAB_MODE_1459_INBOX,
                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                false, (int)CREvtTreeElem.EnBuiltInID.TRCE_BUILT_IN_ADD_BUTTON_ID);
                            new_child.set_button_mode();

                            new_child.construct();
                            node_c1_filtres.add_child_end(new_child);
                        }
                        // ---------
                    }

                    for (int i=0; i < doc_ids.Count; i++)
                    {
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        if (doc_ids_null.Contains(doc_ids[i]))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        // Document captions come from casting the int id to EDoc1459InternalType
                        // and passing it to EDoc1459InternalTypeToStrShort. The node id stays the
                        // raw int.
                        CRMsgTreeElem new_form = new CRMsgTreeElem(EDoc1459Helper.EDoc1459InternalTypeToStrShort((EDoc1459InternalType)doc_ids[i]), CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_1459_INBOX,
                                                                    new_check, false, doc_ids[i]);
                        new_form.construct();

                        node_c1_forms.add_child(new_form);
                    }

                    // abs out
                    CRMsgTreeElem node_c2_folder_node = new CRMsgTreeElem(rfilter1459_absout.get_filter_title(), CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER,
                                                                CRIntOptions.EnMainTabMode.TAB_MODE_1459_ABS_OUT,
                                                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_1459_ABS_OUT), -1);

                    // Outgoing folder with the absout filter, built like the inbox.
                    CRMsgTreeElem node_c2_filtres = new CRMsgTreeElem("Фильтры", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FILTERS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_1459_ABS_OUT,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);
                    CRMsgTreeElem node_c2_forms = new CRMsgTreeElem("Документы", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_1459_ABS_OUT,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);

                    rel_date_pos_in = -1;
                    rel_date_pos2_in = -1;
                    rfilter1459_absout.enum_filter_names_n_ids(out filter_names, out filters, out rel_date_pos_in, out rel_date_pos2_in);

                    rfilter1459_absout.enum_selected_docs(out doc_ids, doc_ids_null);

                    for (int i=0; i < filter_names.Length; i++)
                    {
                        // -- filters
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        // Absout filter nodes.
                        if (filters.Contains(filter_names[i]))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        CRMsgTreeElem new_filter = new CRMsgTreeElem(filter_names[i], CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_1459_ABS_OUT,
                                                                    new_check, false, i + 1);
                        if (rfilter1459_absout.is_date_filter(filter_names[i]))
                        {
                            new_filter.set_date_filter();
                        }
                        if (RCMFilterBase.is_user_filter_special_name(filter_names[i]))
                        {
                            new_filter.set_real_caption(RCMFilterBase.convert_user_filter_name_to_display_name(filter_names[i]));
                        }

                        new_filter.construct();
                        node_c2_filtres.add_child_end(new_filter);

                        // ----
                        if (i + 1 == rel_date_pos_in)
                        {
                            // Absout date-entry button, placed by rel_date_pos_in.
                            CRMsgTreeElem new_child = new CRMsgTreeElem("<указать дату...>",
                                CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                CRIntOptions.EnMainTabMode.TAB_MODE_1459_ABS_OUT,
                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                false, (int)CREvtTreeElem.EnBuiltInID.TRCE_BUILT_IN_ADD_BUTTON_ID);
                            new_child.set_button_mode();

                            new_child.construct();
                            node_c2_filtres.add_child_end(new_child);
                        }
                        // ---------
                    }

                    for (int i=0; i < doc_ids.Count; i++)
                    {
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        // Absout document nodes.
                        if (doc_ids_null.Contains(doc_ids[i]))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        CRMsgTreeElem new_form = new CRMsgTreeElem(EDoc1459Helper.EDoc1459InternalTypeToStrShort((EDoc1459InternalType)doc_ids[i]), CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_1459_ABS_OUT,
                                                                    new_check, false, doc_ids[i]);
                        new_form.construct();

                        node_c2_forms.add_child(new_form);
                    }

                    // tr out
                    CRMsgTreeElem node_c3_folder_node = new CRMsgTreeElem(rfilter1459_trout.get_filter_title(), CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER,
                                                                CRIntOptions.EnMainTabMode.TAB_MODE_1459_TR_OUT,
                                                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_1459_TR_OUT), -1);

                    // Third folder with the trout filter and mode.
                    CRMsgTreeElem node_c3_filtres = new CRMsgTreeElem("Фильтры", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FILTERS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_1459_TR_OUT,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);
                    CRMsgTreeElem node_c3_forms = new CRMsgTreeElem("Документы", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_1459_TR_OUT,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);

                    rel_date_pos_in = -1;
                    rel_date_pos2_in = -1;
                    rfilter1459_trout.enum_filter_names_n_ids(out filter_names, out filters, out rel_date_pos_in, out rel_date_pos2_in);

                    rfilter1459_trout.enum_selected_docs(out doc_ids, doc_ids_null);

                    // In this folder, only the second position drives a button. A value of 0 puts
                    // the processing-date button before any filter, since the i + 1 test inside
                    // the loop cannot match 0.
                    if (rel_date_pos2_in == 0)
                    {
                        CRMsgTreeElem new_child;
                        new_child = new CRMsgTreeElem("<указать дату обр...>",
                            CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                            CRIntOptions.EnMainTabMode.TAB_MODE_1459_TR_OUT,
                            CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                            false, (int)CREvtTreeElem.EnBuiltInID.TRCE_BUILT_IN_ADD_BUTTON_ID);
                        new_child.set_button_mode();

                        new_child.construct();
                        node_c3_filtres.add_child_end(new_child);
                    }

                    for (int i=0; i < filter_names.Length; i++)
                    {
                        // -- filters
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        // Trout filter nodes with 1-based ids.
                        if (filters.Contains(filter_names[i]))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        CRMsgTreeElem new_filter = new CRMsgTreeElem(filter_names[i], CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_1459_TR_OUT,
                                                                    new_check, false, i + 1);
                        if (rfilter1459_trout.is_date_filter(filter_names[i]))
                        {
                            new_filter.set_date_filter();
                        }
                        if (RCMFilterBase.is_user_filter_special_name(filter_names[i]))
                        {
                            new_filter.set_real_caption(RCMFilterBase.convert_user_filter_name_to_display_name(filter_names[i]));
                        }

                        new_filter.construct();
                        node_c3_filtres.add_child_end(new_filter);

                        // ----
                        if (i + 1 == rel_date_pos2_in)
                        {
                            // Processing-date button after the filter at rel_date_pos2_in. For
                            // example, names [A, B] with position 1 give A, <processing date>, B.
                            CRMsgTreeElem new_child = new CRMsgTreeElem("<указать дату обр...>",
                                CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                CRIntOptions.EnMainTabMode.TAB_MODE_1459_TR_OUT,
                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                false, (int)CREvtTreeElem.EnBuiltInID.TRCE_BUILT_IN_ADD_BUTTON_ID);
                            new_child.set_button_mode();

                            new_child.construct();
                            node_c3_filtres.add_child_end(new_child);
                        }
                        // ---------
                    }

                    for (int i=0; i < doc_ids.Count; i++)
                    {
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        // Trout document nodes.
                        if (doc_ids_null.Contains(doc_ids[i]))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        CRMsgTreeElem new_form = new CRMsgTreeElem(EDoc1459Helper.EDoc1459InternalTypeToStrShort((EDoc1459InternalType)doc_ids[i]), CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_1459_TR_OUT,
                                                                    new_check, false, doc_ids[i]);
                        new_form.construct();

                        node_c3_forms.add_child(new_form);
                    }

                    // archive
                    CRMsgTreeElem node_c4_folder_node = new CRMsgTreeElem(rfilter1459_archive.get_filter_title(), CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER,
                                                                CRIntOptions.EnMainTabMode.TAB_MODE_1459_ARCHIVE,
                                                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_1459_ARCHIVE), -1);

                    // Archive folder: the one 1459 folder that places both buttons.
                    CRMsgTreeElem node_c4_filtres = new CRMsgTreeElem("Фильтры", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FILTERS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_1459_ARCHIVE,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);
                    CRMsgTreeElem node_c4_forms = new CRMsgTreeElem("Документы", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_1459_ARCHIVE,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);

                    rel_date_pos_in = -1;
                    rel_date_pos2_in = -1;
                    rfilter1459_archive.enum_filter_names_n_ids(out filter_names, out filters, out rel_date_pos_in, out rel_date_pos2_in);

                    rfilter1459_archive.enum_selected_docs(out doc_ids, doc_ids_null);

                    for (int i=0; i < filter_names.Length; i++)
                    {
                        // -- filters
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        // Archive filter nodes.
                        if (filters.Contains(filter_names[i]))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        CRMsgTreeElem new_filter = new CRMsgTreeElem(filter_names[i], CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_1459_ARCHIVE,
                                                                    new_check, false, i + 1);
                        if (rfilter1459_archive.is_date_filter(filter_names[i]))
                        {
                            new_filter.set_date_filter();
                        }
                        if (RCMFilterBase.is_user_filter_special_name(filter_names[i]))
                        {
                            new_filter.set_real_caption(RCMFilterBase.convert_user_filter_name_to_display_name(filter_names[i]));
                        }

                        new_filter.construct();
                        node_c4_filtres.add_child_end(new_filter);

                        // ----
                        if (node_c4_filtres.get_child_count() == rel_date_pos_in)
                        {
                            // Here the position is tested against the folder's child count instead
                            // of i + 1, so buttons already appended count toward later positions.
                            // For example, if the count covers the nodes appended so far, names
                            // [A, B, C] with positions 2 and 3 give A, B, <date>, <processing
                            // date>, C.
                            CRMsgTreeElem new_child = new CRMsgTreeElem("<указать дату...>",
                                CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                CRIntOptions.EnMainTabMode.TAB_MODE_1459_ARCHIVE,
                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                false, (int)CREvtTreeElem.EnBuiltInID.TRCE_BUILT_IN_ADD_BUTTON_ID);
                            new_child.set_button_mode();

                            new_child.construct();
                            node_c4_filtres.add_child_end(new_child);
                        }
                        if (node_c4_filtres.get_child_count() == rel_date_pos2_in)
                        {
                            // Checked after the date button may have been added, so when the two
                            // positions are adjacent the processing-date button follows the date
                            // button directly.
                            CRMsgTreeElem new_child = new CRMsgTreeElem("<указать дату обр...>",
                                CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                CRIntOptions.EnMainTabMode.TAB_MODE_1459_ARCHIVE,
                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                false, (int)CREvtTreeElem.EnBuiltInID.TRCE_BUILT_IN_ADD_BUTTON_ID);
                            new_child.set_button_mode();

                            new_child.construct();
                            node_c4_filtres.add_child_end(new_child);
                        }
                        // ---------
                    }

                    for (int i=0; i < doc_ids.Count; i++)
                    {
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        // Archive document nodes.
                        if (doc_ids_null.Contains(doc_ids[i]))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        CRMsgTreeElem new_form = new CRMsgTreeElem(EDoc1459Helper.EDoc1459InternalTypeToStrShort((EDoc1459InternalType)doc_ids[i]), CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_1459_ARCHIVE,
                                                                    new_check, false, doc_ids[i]);
                        new_form.construct();

                        node_c4_forms.add_child(new_form);
                    }

                    // Bottom-up construct order: eight subfolders, then four folders, then the
                    // root.
                    node_c1_filtres.construct();
                    node_c1_forms.construct();

                    node_c2_filtres.construct();
                    node_c2_forms.construct();

                    node_c3_filtres.construct();
                    node_c3_forms.construct();

                    node_c4_filtres.construct();
                    node_c4_forms.construct();

                    node_c1_folder_node.add_child(node_c1_filtres);
                    node_c1_folder_node.add_child(node_c1_forms);

                    node_c2_folder_node.add_child(node_c2_filtres);
                    node_c2_folder_node.add_child(node_c2_forms);

                    node_c3_folder_node.add_child(node_c3_filtres);
                    node_c3_folder_node.add_child(node_c3_forms);

                    node_c4_folder_node.add_child(node_c4_filtres);
                    node_c4_folder_node.add_child(node_c4_forms);

                    // ---

                    node_c1_folder_node.construct();
                    node_c2_folder_node.construct();
                    node_c3_folder_node.construct();
                    node_c4_folder_node.construct();

                    root_1459_node.add_child(node_c1_folder_node);
                    root_1459_node.add_child(node_c2_folder_node);
                    root_1459_node.add_child(node_c3_folder_node);
                    root_1459_node.add_child(node_c4_folder_node);

                    // ---

                    root_1459_node.construct();

                    // Expand all, then on first open collapse the folders whose 1459 filters say
                    // not expanded.
                    root_1459_node.expand_all();

                    // здесь РАЗВОРАЧИВАНИЕ ПРИ ПЕРВОМ ОТКРЫТИИ ОКНА
                    if (form_tree_redr_first)
                    {
                        if (!rfilter1459_inbox.get_is_expanded())
                        {
                            node_c1_folder_node.get_item().Collapse();
                        }

                        if (!rfilter1459_absout.get_is_expanded())
                        {
                            node_c2_folder_node.get_item().Collapse();
                        }

                        if (!rfilter1459_trout.get_is_expanded())
                        {
                            node_c3_folder_node.get_item().Collapse();
                        }

                        if (!rfilter1459_archive.get_is_expanded())
                        {
                            node_c4_folder_node.get_item().Collapse();
                        }
                    }

                    // Stores the 1459 root. The folder for the current mode becomes the scroll
                    // target.
                    root_1459_messages = root_1459_node;
                    root_1459_messages.set_wnd_tree(this.treeMessages);

                    if (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_1459_INBOX)
                    {
                        expend_item = node_c1_folder_node.get_item();
                    }
                    if (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_1459_ABS_OUT)
                    {
                        expend_item = node_c2_folder_node.get_item();
                    }
                    if (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_1459_TR_OUT)
                    {
                        expend_item = node_c3_folder_node.get_item();
                    }
                    if (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_1459_ARCHIVE)
                    {
                        expend_item = node_c4_folder_node.get_item();
                    }

                }
                else
                {
                    // Hidden 1459 section: null field.
                    root_1459_messages = null;
                }

                // ПЗСК section. Each direction holds only a Filters folder, with no documents
                // folder, and no special-name caption conversion is done here.
                if (is_kyc)
                {
                    string[] filter_names;
                    List<string> filters;

                    CRMsgTreeElem root_kyc_node = new CRMsgTreeElem("ПЗСК", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ROOT,
                                                                CRIntOptions.EnMainTabMode.TAB_MODE_KYC_IN,
                                                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                false, -1);
                    // in
                    CRMsgTreeElem node_kyc_in_folder_node = new CRMsgTreeElem(rfilter_kyc_in.get_filter_title(), CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER,
                                                                CRIntOptions.EnMainTabMode.TAB_MODE_KYC_IN,
                                                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_KYC_IN), -1);

                    // Incoming filters folder for the ПЗСК section.
                    CRMsgTreeElem node_kyc_in_filtres = new CRMsgTreeElem("Фильтры", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FILTERS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_KYC_IN,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);

                    int rel_date_pos_in = -1;
                    int rel_date_pos2_in = -1;
                    rfilter_kyc_in.enum_filter_names_n_ids(out filter_names, out filters, out rel_date_pos_in, out rel_date_pos2_in);

                    for (int i=0; i < filter_names.Length; i++)
                    {
                        // -- filters
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        // Incoming filter nodes with 1-based ids and an optional date flag.
                        if (filters.Contains(filter_names[i]))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        CRMsgTreeElem new_filter = new CRMsgTreeElem(filter_names[i], CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_KYC_IN,
                                                                    new_check, false, i + 1);
                        if (rfilter_kyc_in.is_date_filter(filter_names[i]))
                        {
                            new_filter.set_date_filter();
                        }
                        new_filter.construct();
                        node_kyc_in_filtres.add_child_end(new_filter);

                        // ----
                        if (node_kyc_in_filtres.get_child_count() == rel_date_pos_in)
                        {
                            // Both button positions are tested against the folder's child count,
                            // as in the 1459 archive folder. The first places a date-entry button.
                            CRMsgTreeElem new_child = new CRMsgTreeElem("<указать дату...>",
                                CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                CRIntOptions.EnMainTabMode.TAB_MODE_KYC_IN,
                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                false, (int)CREvtTreeElem.EnBuiltInID.TRCE_BUILT_IN_ADD_BUTTON_ID);
                            new_child.set_button_mode();

                            new_child.construct();
                            node_kyc_in_filtres.add_child_end(new_child);
                        }
                        if (node_kyc_in_filtres.get_child_count() == rel_date_pos2_in)
                        {
                            // The second position places a reporting-date button. It is checked
                            // after the first, so adjacent positions stack in this order.
                            CRMsgTreeElem new_child = new CRMsgTreeElem("<указать отч.дату...>",
                                CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                CRIntOptions.EnMainTabMode.TAB_MODE_KYC_IN,
                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                false, (int)CREvtTreeElem.EnBuiltInID.TRCE_BUILT_IN_ADD_BUTTON_ID);
                            new_child.set_button_mode();

                            new_child.construct();
                            node_kyc_in_filtres.add_child_end(new_child);
                        }
                        // ---------
                    }

                    // out
                    CRMsgTreeElem node_out_folder_node = new CRMsgTreeElem(rfilter_kyc_out.get_filter_title(), CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER,
                                                                CRIntOptions.EnMainTabMode.TAB_MODE_KYC_OUT,
                                                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_KYC_OUT), -1);

                    // Outgoing filters folder for the ПЗСК section.
                    CRMsgTreeElem node_out_filtres = new CRMsgTreeElem("Фильтры", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FILTERS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_KYC_OUT,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);

                    rel_date_pos_in = -1;
                    rel_date_pos2_in = -1;
                    // Positions are reset and refilled from the outgoing filter before its loop.
                    rfilter_kyc_out.enum_filter_names_n_ids(out filter_names, out filters, out rel_date_pos_in, out rel_date_pos2_in);
                    for (int i=0; i < filter_names.Length; i++)
                    {
                        // -- filters
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        // Outgoing filter nodes.
                        if (filters.Contains(filter_names[i]))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        CRMsgTreeElem new_filter = new CRMsgTreeElem(filter_names[i], CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_KYC_OUT,
                                                                    new_check, false, i + 1);
                        if (rfilter_kyc_out.is_date_filter(filter_names[i]))
                        {
                            new_filter.set_date_filter();
                        }

                        new_filter.construct();
                        node_out_filtres.add_child_end(new_filter);

                        // ----
                        if (node_out_filtres.get_child_count() == rel_date_pos_in)
                        {
                            // Outgoing date-entry button by child count.
                            CRMsgTreeElem new_child = new CRMsgTreeElem("<указать дату...>",
                                CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                CRIntOptions.EnMainTabMode.TAB_MODE_KYC_OUT,
                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                false, (int)CREvtTreeElem.EnBuiltInID.TRCE_BUILT_IN_ADD_BUTTON_ID);
                            new_child.set_button_mode();

                            new_child.construct();
                            node_out_filtres.add_child_end(new_child);
                        }
                        if (node_out_filtres.get_child_count() == rel_date_pos2_in)
                        {
                            // Outgoing reporting-date button by child count.
                            CRMsgTreeElem new_child = new CRMsgTreeElem("<указать отч.дату...>",
                                CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                CRIntOptions.EnMainTabMode.TAB_MODE_KYC_OUT,
                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                false, (int)CREvtTreeElem.EnBuiltInID.TRCE_BUILT_IN_ADD_BUTTON_ID);
                            new_child.set_button_mode();

                            new_child.construct();
                            node_out_filtres.add_child_end(new_child);
                        }
                        // ---------
                    }

                    // Each filters folder is constructed, added to its direction folder, which is
                    // then constructed and added to the root.
                    node_kyc_in_filtres.construct();
                    node_out_filtres.construct();

                    node_kyc_in_folder_node.add_child(node_kyc_in_filtres);
                    node_out_folder_node.add_child(node_out_filtres);

                    // ---

                    node_kyc_in_folder_node.construct();
                    node_out_folder_node.construct();

                    root_kyc_node.add_child(node_kyc_in_folder_node);
                    root_kyc_node.add_child(node_out_folder_node);

                    // ---

                    root_kyc_node.construct();

                    // Expand all, then on first open collapse according to the two filters.
                    root_kyc_node.expand_all();

                    // здесь РАЗВОРАЧИВАНИЕ ПРИ ПЕРВОМ ОТКРЫТИИ ОКНА
                    if (form_tree_redr_first)
                    {
                        if (!rfilter_kyc_in.get_is_expanded())
                        {
                            node_kyc_in_folder_node.get_item().Collapse();
                        }

                        if (!rfilter_kyc_out.get_is_expanded())
                        {
                            node_out_folder_node.get_item().Collapse();
                        }
                    }

                    // Stores the ПЗСК root. The direction folder for the current mode becomes the
                    // scroll target.
                    root_kyc_messages = root_kyc_node;
                    root_kyc_messages.set_wnd_tree(this.treeMessages);

                    if (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_KYC_IN)
                    {
                        expend_item = node_kyc_in_folder_node.get_item();
                    }
                    if (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_KYC_OUT)
                    {
                        expend_item = node_out_folder_node.get_item();
                    }

                }
                else
                {
                    // Hidden ПЗСК section: null field.
                    root_kyc_messages = null;
                }

                // 5930 section: an incoming and an outgoing direction, each with Filters and
                // Documents folders and both button positions. The loop variables and doc_ids_null
                // are shared by the two directions.
                if (is_5930)
                {
                    string[] filter_names;
                    List<string> filters;
                    List<int> doc_ids;
                    List<int> doc_ids_null = new List<int>();

                    CRMsgTreeElem root_5930_node = new CRMsgTreeElem("5930 (Активы КО)", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ROOT,
                                                                CRIntOptions.EnMainTabMode.TAB_MODE_5930_IN,
                                                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                false, -1);
                    // in
                    CRMsgTreeElem node_5930_in_folder_node = new CRMsgTreeElem(rfilter_5930_in.get_filter_title(), CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER,
                                                                CRIntOptions.EnMainTabMode.TAB_MODE_5930_IN,
                                                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_5930_IN), -1);

                    CRMsgTreeElem node_5930_in_filtres = new CRMsgTreeElem("Фильтры", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FILTERS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_5930_IN,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);

                    CRMsgTreeElem node_5930_in_forms = new CRMsgTreeElem("Документы", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_5930_IN,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);

                    int rel_date_pos_in = -1;
                    int rel_date_pos2_in = -1;
                    // Both positions and the filter names come from the incoming filter;
                    // enum_selected_docs then lists the document types.
                    rfilter_5930_in.enum_filter_names_n_ids(out filter_names, out filters, out rel_date_pos_in, out rel_date_pos2_in);
                    rfilter_5930_in.enum_selected_docs(out doc_ids, doc_ids_null);

                    for (int i=0; i < filter_names.Length; i++)
                    {
                        // -- filters
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        // Incoming filter nodes with 1-based ids, date flag and display captions.
                        if (filters.Contains(filter_names[i]))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        CRMsgTreeElem new_filter = new CRMsgTreeElem(filter_names[i], CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_5930_IN,
                                                                    new_check, false, i + 1);
                        if (rfilter_5930_in.is_date_filter(filter_names[i]))
                        {
                            new_filter.set_date_filter();
                        }
                        if (RCMFilterBase.is_user_filter_special_name(filter_names[i]))
                        {
                            new_filter.set_real_caption(RCMFilterBase.convert_user_filter_name_to_display_name(filter_names[i]));
                        }

                        new_filter.construct();
                        node_5930_in_filtres.add_child_end(new_filter);

                        // ----
                        if (node_5930_in_filtres.get_child_count() == rel_date_pos_in)
                        {
                            // Date-entry button placed by the folder's child count.
                            CRMsgTreeElem new_child = new CRMsgTreeElem("<указать дату...>",
                                CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                CRIntOptions.EnMainTabMode.TAB_MODE_5930_IN,
                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                false, (int)CREvtTreeElem.EnBuiltInID.TRCE_BUILT_IN_ADD_BUTTON_ID);
                            new_child.set_button_mode();

                            new_child.construct();
                            node_5930_in_filtres.add_child_end(new_child);
                        }
                        if (node_5930_in_filtres.get_child_count() == rel_date_pos2_in)
                        {
                            // The second button uses TRCE_BUILT_IN_ADD_BUTTON_RATE_BASED instead
                            // of the add-button id, so click handling can tell it apart from the
                            // date-entry button.
                            CRMsgTreeElem new_child = new CRMsgTreeElem("<указать отч.дату...>",
                                CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                CRIntOptions.EnMainTabMode.TAB_MODE_5930_IN,
                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                false, (int)CREvtTreeElem.EnBuiltInID.TRCE_BUILT_IN_ADD_BUTTON_RATE_BASED);
                            new_child.set_button_mode();

                            new_child.construct();
                            node_5930_in_filtres.add_child_end(new_child);
                        }
                        // ---------
                    }

                    for (int i=0; i < doc_ids.Count; i++)
                    {
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        if (doc_ids_null.Contains(doc_ids[i]))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        // Captions come from casting the int id to EDoc5930InternalType and
                        // passing it to DocIntTypeToStrShort. The node id stays the raw int.
                        CRMsgTreeElem new_form = new CRMsgTreeElem(lkcb_workflow.ActiveKoReq.DocIntTypeToStrShort((lkcb_workflow.EDoc5930InternalType)doc_ids[i]), CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_5930_IN,
                                                                    new_check, false, doc_ids[i]);
                        new_form.construct();

                        node_5930_in_forms.add_child(new_form);
                    }

                    // out
                    CRMsgTreeElem node_5930_out_folder_node = new CRMsgTreeElem(rfilter_5930_out.get_filter_title(), CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER,
                                                                CRIntOptions.EnMainTabMode.TAB_MODE_5930_OUT,
                                                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_5930_OUT), -1);

                    // Outgoing 5930 filters folder.
                    CRMsgTreeElem node_5930_out_filtres = new CRMsgTreeElem("Фильтры", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FILTERS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_5930_OUT,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);

                    CRMsgTreeElem node_5930_out_forms = new CRMsgTreeElem("Документы", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_5930_OUT,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);

                    rel_date_pos_in = -1;
                    rel_date_pos2_in = -1;
                    // Outgoing positions, names and document types are refilled from the outgoing
                    // filter.
                    rfilter_5930_out.enum_filter_names_n_ids(out filter_names, out filters, out rel_date_pos_in, out rel_date_pos2_in);
                    rfilter_5930_out.enum_selected_docs(out doc_ids, doc_ids_null);
                    for (int i=0; i < filter_names.Length; i++)
                    {
                        // -- filters
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        // Outgoing filter nodes.
                        if (filters.Contains(filter_names[i]))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        CRMsgTreeElem new_filter = new CRMsgTreeElem(filter_names[i], CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_5930_OUT,
                                                                    new_check, false, i + 1);
                        if (rfilter_5930_out.is_date_filter(filter_names[i]))
                        {
                            new_filter.set_date_filter();
                        }
                        if (RCMFilterBase.is_user_filter_special_name(filter_names[i]))
                        {
                            new_filter.set_real_caption(RCMFilterBase.convert_user_filter_name_to_display_name(filter_names[i]));
                        }

                        new_filter.construct();
                        node_5930_out_filtres.add_child_end(new_filter);

                        // ----
                        if (node_5930_out_filtres.get_child_count() == rel_date_pos_in)
                        {
                            // Outgoing date-entry button.
                            CRMsgTreeElem new_child = new CRMsgTreeElem("<указать дату...>",
                                CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                CRIntOptions.EnMainTabMode.TAB_MODE_5930_OUT,
                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                false, (int)CREvtTreeElem.EnBuiltInID.TRCE_BUILT_IN_ADD_BUTTON_ID);
                            new_child.set_button_mode();

                            new_child.construct();
                            node_5930_out_filtres.add_child_end(new_child);
                        }
                        if (node_5930_out_filtres.get_child_count() == rel_date_pos2_in)
                        {
                            // Outgoing second button, with the same rate-based built-in id.
                            CRMsgTreeElem new_child = new CRMsgTreeElem("<указать отч.дату...>",
                                CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                CRIntOptions.EnMainTabMode.TAB_MODE_5930_OUT,
                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                false, (int)CREvtTreeElem.EnBuiltInID.TRCE_BUILT_IN_ADD_BUTTON_RATE_BASED);
                            new_child.set_button_mode();

                            new_child.construct();
                            node_5930_out_filtres.add_child_end(new_child);
                        }
                        // ---------
                    }

                    for (int i=0; i < doc_ids.Count; i++)
                    {
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        // Outgoing document nodes.
                        if (doc_ids_null.Contains(doc_ids[i]))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        CRMsgTreeElem new_form = new CRMsgTreeElem(lkcb_workflow.ActiveKoReq.DocIntTypeToStrShort((lkcb_workflow.EDoc5930InternalType)doc_ids[i]), CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_5930_OUT,
                                                                    new_check, false, doc_ids[i]);
                        new_form.construct();

                        node_5930_out_forms.add_child(new_form);
                    }

                    // Bottom-up construct order for both directions and the root.
                    node_5930_in_filtres.construct();
                    node_5930_in_forms.construct();

                    node_5930_out_filtres.construct();
                    node_5930_out_forms.construct();

                    node_5930_in_folder_node.add_child(node_5930_in_filtres);
                    node_5930_in_folder_node.add_child(node_5930_in_forms);

                    node_5930_out_folder_node.add_child(node_5930_out_filtres);
                    node_5930_out_folder_node.add_child(node_5930_out_forms);

                    // ---

                    node_5930_in_folder_node.construct();
                    node_5930_out_folder_node.construct();

                    root_5930_node.add_child(node_5930_in_folder_node);
                    root_5930_node.add_child(node_5930_out_folder_node);

                    // ---

                    root_5930_node.construct();

                    // Expand all, then on first open collapse according to the two 5930 filters.
                    root_5930_node.expand_all();

                    // здесь РАЗВОРАЧИВАНИЕ ПРИ ПЕРВОМ ОТКРЫТИИ ОКНА
                    if (form_tree_redr_first)
                    {
                        if (!rfilter_5930_in.get_is_expanded())
                        {
                            node_5930_in_folder_node.get_item().Collapse();
                        }

                        if (!rfilter_5930_out.get_is_expanded())
                        {
                            node_5930_out_folder_node.get_item().Collapse();
                        }
                    }

                    // Stores the 5930 root. The direction folder for the current mode becomes the
                    // scroll target.
                    root_5930_messages = root_5930_node;
                    root_5930_messages.set_wnd_tree(this.treeMessages);

                    if (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_5930_IN)
                    {
                        expend_item = node_5930_in_folder_node.get_item();
                    }
                    if (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_5930_OUT)
                    {
                        expend_item = node_5930_out_folder_node.get_item();
                    }

                }
                else
                {
                    // Hidden 5930 section: null field.
                    root_5930_messages = null;
                }

                // PIF section: a single outgoing folder. Its document nodes come from the PIF tag
                // collection and are keyed by string ids, and it has no create or date buttons.
                if (is_pif5)
                {
                    CRMsgTreeElem root_pif_node = new CRMsgTreeElem("ПИФ-отчетность", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ROOT,
                                                                CRIntOptions.EnMainTabMode.TAB_MODE_PIF5_OUT,
                                                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                false, -1);
                    CRMsgTreeElem pif_out_folder_node = new CRMsgTreeElem("Исходящие", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER,
                                                                CRIntOptions.EnMainTabMode.TAB_MODE_PIF5_OUT,
                                                                CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_PIF5_OUT), -1);

                    CRMsgTreeElem pif_out_filters = new CRMsgTreeElem("Фильтры", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FILTERS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_PIF5_OUT,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);
                    CRMsgTreeElem pif_out_forms = new CRMsgTreeElem("Документы", CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_FOLDER_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_PIF5_OUT,
                                                                    CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                    false, -1);


                    string[] filter_names;
                    List<string> filters_out;

                    // enum_selected_docs receives the list object created just above, and the
                    // document loop below checks string ids against it.
                    pif_out_filter.enum_filter_names_n_ids(out filter_names, out filters_out);
                    List<string> form_ids_out = new List<string>();
                    pif_out_filter.enum_selected_docs(form_ids_out);

                    for (int i=0; i < filter_names.Length; i++)
                    {
                        // -- строим вторую ветку, исходящие
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        // Filter nodes with 1-based ids. Unlike most sections above, they are
                        // added with add_child and get no display-caption conversion.
                        if (filters_out.Contains(filter_names[i]))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        CRMsgTreeElem new_filter = new CRMsgTreeElem(filter_names[i], CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_PIF5_OUT,
                                                                    new_check, false, i + 1);

                        if (pif_out_filter.is_date_filter(filter_names[i]))
                        {
                            new_filter.set_date_filter();
                        }

                        new_filter.construct();
                        pif_out_filters.add_child(new_filter);
                    }

                    for (int i=0; i < pif_collect.get_count(); i++)
                    {
                        RCPifTag curr_tag = pif_collect.get_tag_by_num(i);
                        CRMsgTreeElem.EnTreeCheckState new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                        // The check mark compares the tag's string id with the selected list.
                        if (form_ids_out.Contains(curr_tag.get_str_id()))
                        {
                            new_check = CRMsgTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                        // The numeric id is -1, and the string id is set on logical_id_str before
                        // construct, so handlers can match the node through that string.
                        CRMsgTreeElem new_form = new CRMsgTreeElem(curr_tag.get_tree_display_name(), CRMsgTreeElem.EnMsgTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS,
                                                                    CRIntOptions.EnMainTabMode.TAB_MODE_PIF5_OUT,
                                                                    new_check, false, -1);
                        new_form.logical_id_str = curr_tag.get_str_id();
                        new_form.construct();
                        pif_out_forms.add_child(new_form);
                    }

                    // Bottom-up order: subfolders, then the outgoing folder, then the root.
                    pif_out_filters.construct();
                    pif_out_forms.construct();

                    pif_out_folder_node.add_child(pif_out_filters);
                    pif_out_folder_node.add_child(pif_out_forms);

                    pif_out_folder_node.construct();

                    root_pif_node.add_child(pif_out_folder_node);
                    root_pif_node.construct();

                    root_pif_node.expand_all();

                    // здесь РАЗВОРАЧИВАНИЕ ПРИ ПЕРВОМ ОТКРЫТИИ ОКНА
                    if (form_tree_redr_first)
                    {
                        // First-open collapse for the single PIF folder.
                        if (!pif_out_filter.get_is_expanded())
                        {
                            pif_out_folder_node.get_item().Collapse();
                        }
                    }

                    root_pif_messages = root_pif_node;
                    root_pif_messages.set_wnd_tree(this.treeMessages);

                    // For PIF, the root item, not the folder, becomes the scroll target.
                    if (curr_mode == CRIntOptions.EnMainTabMode.TAB_MODE_PIF5_OUT)
                    {
                        expend_item = root_pif_node.get_item();
                    }

                }
                else
                {
                    // Hidden PIF section: null field.
                    root_pif_messages = null;
                }

                // The control is cleared, then shown roots are added in a fixed order that differs
                // from the build order. With all sections shown the order is the first section,
                // 440, 311, PIF, 4512, 1459, ПЗСК, 5930.
                this.treeMessages.Nodes.Clear();

                if (root_messages != null)
                {
                    this.treeMessages.Nodes.Add(root_messages.get_item());
                }

                if (root_440_messages != null)
                {
                    this.treeMessages.Nodes.Add(root_440_messages.get_item());
                }

                if (root_311_messages != null)
                {
                    this.treeMessages.Nodes.Add(root_311_messages.get_item());
                }

                if (root_pif_messages != null)
                {
                    this.treeMessages.Nodes.Add(root_pif_messages.get_item());
                }

                if (root_4512_messages != null)
                {
                    this.treeMessages.Nodes.Add(root_4512_messages.get_item());
                }

                if (root_1459_messages != null)
                {
                    this.treeMessages.Nodes.Add(root_1459_messages.get_item());
                }

                if (root_kyc_messages != null)
                {
                    this.treeMessages.Nodes.Add(root_kyc_messages.get_item());
                }

                if (root_5930_messages != null)
                {
                    this.treeMessages.Nodes.Add(root_5930_messages.get_item());
                }

                // Scrolling happens only after every root is inside treeMessages, since
                // EnsureVisible acts on a node placed in the control.
                if (expend_item != null)
                {
                    expend_item.EnsureVisible();
                }

                // --- reset filters confirmed flags
                msg_in_filter.reset_confirmed();
                // Every filter is reset, including those of hidden sections, so no confirmed state
                // carries over past the rebuild.
                msg_out_filter.reset_confirmed();
                fns_311_in_filter.reset_confirmed();
                fns_311_out_filter.reset_confirmed();
                fns_440_in_filter.reset_confirmed();
                fns_440_out_filter.reset_confirmed();
                pif_out_filter.reset_confirmed();
                rfilter4512_archive.reset_confirmed();
                rfilter4512_inwork.reset_confirmed();
                rfilter4512_presend.reset_confirmed();
                rfilter4512_sending.reset_confirmed();
                rfilter1459_inbox.reset_confirmed();
                rfilter1459_absout.reset_confirmed();
                rfilter1459_trout.reset_confirmed();
                rfilter1459_archive.reset_confirmed();
                rfilter_kyc_in.reset_confirmed();
                rfilter_kyc_out.reset_confirmed();
                rfilter_5930_in.reset_confirmed();
                rfilter_5930_out.reset_confirmed();

                // The current text-search value of every filter is set to an empty string before
                // the filters are stored back.
                msg_in_filter.text_search_set_curr_val("");
                msg_out_filter.text_search_set_curr_val("");
                fns_311_in_filter.text_search_set_curr_val("");
                fns_311_out_filter.text_search_set_curr_val("");
                fns_440_in_filter.text_search_set_curr_val("");
                fns_440_out_filter.text_search_set_curr_val("");
                pif_out_filter.text_search_set_curr_val("");
                rfilter4512_archive.text_search_set_curr_val("");
                rfilter4512_inwork.text_search_set_curr_val("");
                rfilter4512_presend.text_search_set_curr_val("");
                rfilter4512_sending.text_search_set_curr_val("");
                rfilter1459_inbox.text_search_set_curr_val("");
                rfilter1459_absout.text_search_set_curr_val("");
                rfilter1459_trout.text_search_set_curr_val("");
                rfilter1459_archive.text_search_set_curr_val("");
                rfilter_kyc_in.text_search_set_curr_val("");
                rfilter_kyc_out.text_search_set_curr_val("");
                rfilter_5930_in.text_search_set_curr_val("");
                rfilter_5930_out.text_search_set_curr_val("");

                // --- update filters in global_options
                TrGlobal.global_options.set_new_msg_out_filter(msg_out_filter);
                // The filters go back to global options. Some setters take several filters, for
                // example all four 4512 stages through set_new_4512_filter, and the call carries
                // no direction or stage argument.
                TrGlobal.global_options.set_new_msg_in_filter(msg_in_filter);
                TrGlobal.global_options.set_new_fns_filter(fns_311_in_filter);
                TrGlobal.global_options.set_new_fns_filter(fns_311_out_filter);
                TrGlobal.global_options.set_new_fns_filter(fns_440_in_filter);
                TrGlobal.global_options.set_new_fns_filter(fns_440_out_filter);
                TrGlobal.global_options.set_new_pif_filter(pif_out_filter);
                TrGlobal.global_options.set_new_4512_filter(rfilter4512_presend);
                TrGlobal.global_options.set_new_4512_filter(rfilter4512_sending);
                TrGlobal.global_options.set_new_4512_filter(rfilter4512_inwork);
                TrGlobal.global_options.set_new_4512_filter(rfilter4512_archive);
                TrGlobal.global_options.set_new_1459_filter(rfilter1459_inbox);
                TrGlobal.global_options.set_new_1459_filter(rfilter1459_absout);
                TrGlobal.global_options.set_new_1459_filter(rfilter1459_trout);
                TrGlobal.global_options.set_new_1459_filter(rfilter1459_archive);
                TrGlobal.global_options.set_new_kyc_filter(rfilter_kyc_in);
                TrGlobal.global_options.set_new_kyc_filter(rfilter_kyc_out);
                TrGlobal.global_options.set_new_5930_filter(rfilter_5930_in);
                TrGlobal.global_options.set_new_5930_filter(rfilter_5930_out);

                // The static form instance clears the message-list text search, matching the empty
                // text-search values just stored in the filters.
                CFormIxvoBex.pFormIxvoBex.clear_msg_list_text_search();

                // Cleared only at the end of the messages branch, so saved collapse states apply
                // on the first messages rebuild alone. Later rebuilds leave every folder expanded.
                form_tree_redr_first = false;
            }

            // Events branch: a single root holding a Filters folder and, when the first messages
            // section is visible, a Forms folder.
            if (redraw_all || redraw_evt)
            {
                // Uses the event filter fetched by get_evt_filter1. It is reset and stored back
                // through the matching setter at the end of the branch.
                ixvobex.RCFilter evt_filter = TrGlobal.global_options.get_evt_filter1();
                ixvobex.RCTagCollection tags_collect = null;

                // Form tags are loaded inside the store lock, as in the messages branch.
                lock (TrGlobal.f_data_global_locker)
                {
                    tags_collect = TrGlobal.f_data_global.get_form_tags(true);
                }

                // The events root is built with the folder type, not the root type used in the
                // other trees.
                CREvtTreeElem root_node = new CREvtTreeElem("Журнал событий", CREvtTreeElem.EnEvtTreeElem.TREE_NODE_TYPE_FOLDER,
                                                            CREvtTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED, false, -1);

                CREvtTreeElem evt_filters = new CREvtTreeElem("Фильтры", CREvtTreeElem.EnEvtTreeElem.TREE_NODE_TYPE_FOLDER_FILTERS,
                                                                CREvtTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                false, -1);
                CREvtTreeElem evt_forms = new CREvtTreeElem("Формы", CREvtTreeElem.EnEvtTreeElem.TREE_NODE_TYPE_FOLDER_FORMS,
                                                                CREvtTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                                                                false, -1);

                string[] filter_names;
                List<string> filters;
                evt_filter.enum_filter_names_n_ids(out filter_names, out filters);

                List<int> form_ids;
                // Tags are set on the filter before the selected form ids are listed, the same
                // order as in the messages branch.
                evt_filter.set_tags_object(tags_collect);
                evt_filter.enum_selected_forms(out form_ids);

                // The applied check is a string comparison against each applied name. For example,
                // names [A, B] with applied [B] check only B. Ids are 1-based positions.
                for (int i=0; i < filter_names.Length; i++)
                {
                    CREvtTreeElem.EnTreeCheckState new_check = CREvtTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                    for (int j=0; j < filters.Count; j++)
                    {
                        if (filters[j] == filter_names[i])
                        {
                            new_check = CREvtTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                        }
                    }
                    CREvtTreeElem new_filter = new CREvtTreeElem(filter_names[i], CREvtTreeElem.EnEvtTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                                                                new_check, false, i + 1);
                    new_filter.construct();
                    evt_filters.add_child(new_filter);
                }

                // Create-new button, appended after all event filters.
                CREvtTreeElem new_child = new CREvtTreeElem("создать новый...",
                        CREvtTreeElem.EnEvtTreeElem.TREE_NODE_TYPE_ELEMENT_FILTER,
                        CREvtTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED,
                        false, (int)CREvtTreeElem.EnBuiltInID.TRCE_BUILT_IN_ADD_BUTTON_ID);
                new_child.set_button_mode();

                new_child.construct();
                evt_filters.add_child(new_child);

                // Form nodes are built for every tag, checked when the tag id is among the
                // selected forms.
                for (int i=0; i < tags_collect.get_count(); i++)
                {
                    RCFormTag curr_tag = tags_collect.get_tag_by_num(i);
                    CREvtTreeElem.EnTreeCheckState new_check = CREvtTreeElem.EnTreeCheckState.TREE_NODE_UNCHECKED;
                    if (form_ids.Contains(curr_tag.get_id()))
                    {
                        new_check = CREvtTreeElem.EnTreeCheckState.TREE_NODE_CHECKED;
                    }
                    CREvtTreeElem new_form = new CREvtTreeElem(curr_tag.get_name(), CREvtTreeElem.EnEvtTreeElem.TREE_NODE_TYPE_ELEMENT_FORMS,
                                                            new_check, false, curr_tag.get_id());
                    new_form.construct();
                    evt_forms.add_child(new_form);
                }

                evt_filters.construct();

                // The Forms folder is constructed and attached only when the first messages
                // section's visibility option is on. Otherwise its nodes are built and then
                // dropped. Unlike the messages branch, the current tab mode is not considered
                // here.
                if (TrGlobal.global_options.is_mpso_visible())
                {
                    evt_forms.construct();
                }

                root_node.add_child(evt_filters);

                if (TrGlobal.global_options.is_mpso_visible())
                {
                    root_node.add_child(evt_forms);
                }

                // Construct and expand the whole events tree, then swap it into treeEvents,
                // clearing the old nodes first.
                root_node.construct();
                root_node.expand_all();

                this.treeEvents.Nodes.Clear();
                this.treeEvents.Nodes.Add(root_node.get_item());
                // set_wnd_tree runs after the root item is inside treeEvents, as in the rules
                // tree.
                root_node.set_wnd_tree(this.treeEvents);

                root_events = root_node;

                // The event filter's confirmed state is reset and the filter is stored back, as
                // the messages filters are at the end of their branch.
                evt_filter.reset_confirmed();
                TrGlobal.global_options.set_new_evt_filter1(evt_filter);

            }
        }
    }
}
