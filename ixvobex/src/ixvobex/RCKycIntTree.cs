/*
 * Loads a starting document and, for outgoing documents, the related elements the factory returns,
 * into one flat list, then draws that list in a WinForms TreeView as a forest linked by root
 * document ids. selected_elem is shared state: on_load_elem sets it, reload_tree highlights its
 * node, on_new_node_select replaces it, and get_summary_info reports on it. all_nodes gathers
 * every node as it is built, so the selected one can be found afterwards.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ixvobex
{
    class RCKycIntTree
    {
        /// <summary>
        /// Element whose node is highlighted and whose info get_summary_info returns; null after
        /// clear_all or a failed load.
        /// </summary>
        protected RKycListElem selected_elem = null;
        protected List<RKycListElem> elements = new List<RKycListElem>();
        /// <summary>
        /// Filled by _create_node_by_elem in post-order, children before their parent.
        /// </summary>
        protected List<TreeNode> all_nodes = new List<TreeNode>();
        public RCKycIntTree()
        {}
        /// <summary>
        /// Replaces the lists with new instances instead of emptying the existing ones.
        /// </summary>
        public void clear_all()
        {
            selected_elem = null;
            elements = new List<RKycListElem>();
            all_nodes = new List<TreeNode>();
        }

        /// <summary>
        /// On any exception the user gets a warning, the state is cleared and the event is logged,
        /// so a failed load leaves an empty tree rather than a partial one.
        /// </summary>
        public void on_load_elem(RKycListElem start_elem, PsDb db_conn, DocKycDbFactory dbf = null)
        {
            this.clear_all();
            try
            {
                if (dbf == null)
                {
                    // Without a supplied factory, one is built from the connection and the start
                    // element's IO type.
                    dbf = new DocKycDbFactory(db_conn, start_elem.get_doc_io_type);
                }
                this.elements.Add(new RKycListElem(start_elem));
                if (start_elem.get_doc_io_type == EDocIOType.DOC_OUT)
                {
                    var add_arr = new List<RKycListElem>();
                    dbf.get_kvits_for_out_tran(this.elements[0], out add_arr);
                    for (int i=0; i<add_arr.Count; i++)
                    {
                        this.elements.Add(add_arr[i]);
                    }
                }
                for (int i = 0; i < this.elements.Count; i++)
                {
                    this.elements[i].cache_info(db_conn);
                    // A start id of zero or less never matches, so selected_elem stays null and
                    // the throw below rejects the load; with duplicate ids the last match wins.
                    if (this.elements[i].get_id() == start_elem.get_id() && start_elem.get_id() > 0)
                    {
                        this.selected_elem = this.elements[i];
                    }
                }
                if (this.selected_elem == null)
                {
                    throw new System.SystemException("Внутренняя ошибка загрузки цепочки документооборота");
                }
            }
            catch (Exception exc)
            {
                base_utils.ShowInfoWarnMessage(exc.Message, "");
                this.clear_all();
                new REvent(exc).log();
            }
        }

        /// <summary>
        /// An element is a root when its root id is 0 or no other loaded element carries that id.
        /// Example: ids 5 (root 0), 7 (root 5) and 9 (root 3) give roots 5 and 9, with 7 under 5.
        /// </summary>
        public void reload_tree(TreeView _tree)
        {
            List<RKycListElem> root_elems = new List<RKycListElem>();
            for (int i = 0; i < this.elements.Count; i++)
            {
                if (this.elements[i].get_root_doc_id() == 0)
                {
                    root_elems.Add(this.elements[i]);
                }
                else
                {
                    bool is_good = true;
                    for (int j = 0; j < this.elements.Count; j++)
                    {
                        if (j != i && this.elements[j].get_id() == this.elements[i].get_root_doc_id())
                        {
                            is_good = false;
                            break;
                        }
                    }
                    if (is_good)
                    {
                        root_elems.Add(this.elements[i]);
                    }
                }
            }
            _tree.Nodes.Clear();
            // Emptied before building so the search below only sees nodes of the new tree.
            this.all_nodes.Clear();
            for (int i=0; i<root_elems.Count; i++)
            {
                _tree.Nodes.Add(_create_node_by_elem(root_elems[i]));
            }
            for (int i=0; i<this.all_nodes.Count; i++)
            {
                if ((this.all_nodes[i].Tag as RKycListElem).get_id() == this.selected_elem.get_id())
                {
                    _tree.SelectedNode = this.all_nodes[i];
                    // Forces the loop to end after the first match.
                    i = this.all_nodes.Count - 1;
                }
            }
            _tree.ExpandAll();
            return;
        }

        /// <summary>
        /// Recursively collects as children the elements, other than curr_elem itself, whose
        /// positive root id equals curr_elem's id.
        /// </summary>
        protected TreeNode _create_node_by_elem(RKycListElem curr_elem)
        {
            List<TreeNode> subnodes = new List<TreeNode>();
            TreeNode curr_node = null;
            for (int i = 0; i < this.elements.Count; i++)
            {
                if (((object) this.elements[i]) != ((object) curr_elem) 
                    && this.elements[i].get_root_doc_id() == curr_elem.get_id()
                    && this.elements[i].get_root_doc_id() > 0)
                {
                    subnodes.Add(_create_node_by_elem(this.elements[i]));
                }
            }
            TreeNode[] arr = new TreeNode[subnodes.Count];
            if (subnodes.Count > 0)
            {
                for (int i = 0; i < subnodes.Count; i++)
                {
                    arr[i] = subnodes[i];
                }
                curr_node = curr_elem.create_node_item(arr);
            }
            else
            {
                // A leaf gets null instead of an empty child array.
                curr_node = curr_elem.create_node_item(null);
            }
            this.all_nodes.Add(curr_node);
            return curr_node;
        }

        /// <summary>
        /// file_name stays empty when nothing is selected or the selected element is a p5 kvit.
        /// </summary>
        public string get_summary_info(out string file_name)
        {
            file_name = "";
            if (this.selected_elem != null)
            {
                if (!this.selected_elem.is_p5_kvit())
                {
                    file_name = this.selected_elem.get_short_f_name;
                }
                return this.selected_elem.get_full_info();
            }
            return "";
        }
        public string get_file_info()
        {
            return "";
        }
        public bool on_new_node_select(TreeNode new_node)
        {
            // If the node's Tag is not an RKycListElem, selected_elem becomes null; the method
            // returns true in every case.
            this.selected_elem = new_node.Tag as RKycListElem;
            return true;
        }
    }
}
