/*
 * Shows a chain of RFnsListElem documents as a WinForms tree and keeps track of the chosen one.
 * on_load_elem pulls the chain from an FnsDbFactory, by root id or, failing that, by parent id,
 * makes sure the start element is in it, and sets selected_elem. reload_tree then builds TreeView
 * nodes through the recursive _create_node_by_elem, linking children by parent id and sorting
 * top-level nodes by id, and reselects the loaded element through all_nodes. The getters and
 * on_new_node_select use selected_elem, and clear_all resets all shared state.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ixvobex
{
    class RCFnsIntTree
    {
        /// <summary>
        /// Element the getters read; null before a load, after a failed load, or when a node's Tag
        /// is not an RFnsListElem.
        /// </summary>
        protected RFnsListElem selected_elem;
        /// <summary>
        /// Elements of the loaded chain; the tree shape comes from parent_doc_id, not from list
        /// order.
        /// </summary>
        protected List<RFnsListElem> elements = new List<RFnsListElem>();
        protected List<TreeNode> all_nodes = new List<TreeNode>();    //список всех узлов дерева, создается при построении, либо обновлении дерева

        public RCFnsIntTree()
        {
        }

        public void clear_all()
        {
            selected_elem = null;
            elements = new List<RFnsListElem>();
            all_nodes = new List<TreeNode>();
        }

        /// <summary>
        /// Replaces all state with the chain that holds start_elem. start_elem is not checked
        /// against the database first; it is added to the list when the query misses it. Any
        /// exception is shown to the user and logged, and it leaves the state empty.
        /// </summary>
        public void on_load_elem(RFnsListElem start_elem, PsDb db_conn)
        {
            clear_all();

            long root_doc_id = 0;

            try
            {
                // The factory is built from the start element's volume type and I/O type.
                FnsDbFactory dbf = new FnsDbFactory(db_conn, start_elem.get_volume_type(), start_elem.get_io_type());

                // A positive root id means the whole chain is fetched from that root; otherwise
                // start_elem is treated as the root.
                if (start_elem.root_doc_id > 0)
                {
                    //запрос по корневому элементу
                    root_doc_id = start_elem.root_doc_id;
                }
                else
                {
                    root_doc_id = start_elem.get_id();
                }


                //пытаемся выбрать все элементы по корневому идентификатору
                if (!dbf.get_elements_by_root_id(root_doc_id, out elements, start_elem.doc_type))
                {
                    //если root_doc_id=0, то ничего мы не нашли
                    if (start_elem.root_doc_id == 0)
                    {
                        // This fallback runs only when start_elem has no root id, and it queries
                        // by the element's own id and parent id. When the root query fails for a
                        // child element, elements keeps whatever the root query wrote to its out
                        // parameter.
                        dbf.get_elements_by_parent_id(start_elem.get_id(), start_elem.parent_doc_id, out elements);
                    }
                }


                // do_insert becomes true when start_elem is already in the list, and then nothing
                // is inserted. When it stays false, a copy of start_elem goes to index 0 so that
                // the selection loop below can find it.
                bool do_insert = false;
                for (int i = 0; i < elements.Count; i++)
                {
                    if (elements[i].get_id() == start_elem.get_id())
                    {
                        do_insert = true;
                        break;
                    }
                }

                if (do_insert == false)
                {
                    elements.Insert(0, new RFnsListElem(start_elem));
                }

                //строим кеши для информации и функций
                for (int i = 0; i < elements.Count; i++)
                {
                    elements[i].cache_info(db_conn);

                    //фиксируем выбранный элемент
                    if (elements[i].get_id() == start_elem.get_id())
                    {
                        // There is no break, so with duplicate ids the last match stays selected.
                        selected_elem = elements[i];
                    }
                }

                //к этому моменту selected_elem должен находится в списке elements
                if (selected_elem == null)
                {
                    // Still thrown if no element, including an inserted copy, reports start_elem's
                    // id; the catch turns this into a warning.
                    throw new SystemException("Внутренняя ошибка загрузки цепочки документооборота");
                }

            }
            catch (Exception e)
            {
                // A failure leaves elements empty, so a later reload_tree just clears the
                // TreeView.
                base_utils.ShowInfoWarnMessage(e.Message, "");
                this.clear_all();
                REvent ev = new REvent(e);
                ev.log();

            }
        }

        /// <summary>
        /// перестройка дерева по исходному массиву строк
        /// </summary>
        /// <param name="_tree"></param>
        public void reload_tree(TreeView _tree)
        {
            // The top-level items are elements with parent id 0 and elements whose parent is not
            // in the list. Unlike children, they are kept sorted by ascending id.
            List<RFnsListElem> new_items = new List<RFnsListElem>();
            for (int i = 0; i < elements.Count; i++)
            {
                if (elements[i].parent_doc_id == 0)
                {
                    // The insertion point is the first item whose id is not less than this one.
                    // Example: with new_items [5, 9], id 7 stops at position 1, giving [5, 7, 9].
                    // Id 12 runs past the end and is appended, and an equal id goes before the
                    // existing one.
                    int insert_pos = 0;
                    if (new_items.Count > 0)
                    {
                        while (elements[i].get_id() > new_items[insert_pos].get_id())
                        {
                            insert_pos++;
                            if (insert_pos >= new_items.Count) break;
                        }
                    }

                    new_items.Insert(insert_pos, elements[i]);
                }
                else
                {
                    // root_exist stays true only when no other element's id equals this parent id.
                    // That means the parent is missing, so the element must become a top-level
                    // node.
                    bool root_exist = true;
                    for (int j = 0; j < elements.Count; j++)
                    {
                        if (j != i && elements[j].get_id() == elements[i].parent_doc_id)
                        { root_exist = false; break; }
                    }
                    if (root_exist)
                    {
                        // Uses the same sorted insertion as for parentless items.
                        int insert_pos = 0;
                        if (new_items.Count > 0)
                        {
                            while (elements[i].get_id() > new_items[insert_pos].get_id())
                            {
                                insert_pos++;
                                if (insert_pos >= new_items.Count) break;
                            }
                        }

                        new_items.Insert(insert_pos, elements[i]);
                    }

                }
            }

            //перестроение дерева
            _tree.Nodes.Clear();
            // Cleared before the build because _create_node_by_elem appends each node it creates.
            all_nodes.Clear();
            for (int j = 0; j < new_items.Count; j++)
            {
                _tree.Nodes.Add(this._create_node_by_elem(new_items[j], this.elements));
            }

            //выделение узла, последнего в процессе перестроения дерева
            for (int i = 0; i < all_nodes.Count; i++)
            {
                // Matches by id through each node's Tag. The loop does not run when elements is
                // empty, so a null selected_elem after a failed load is not read.
                if ((all_nodes[i].Tag as RFnsListElem).get_id() == selected_elem.get_id())
                {
                    _tree.SelectedNode = all_nodes[i]; break;
                }
            }

            _tree.ExpandAll();
        }


        /// <summary>
        /// рекурсивное создание узла дерева
        /// </summary>
        /// <param name="curr_elem"></param>
        /// <returns></returns>
        protected TreeNode _create_node_by_elem(RFnsListElem curr_elem, List<RFnsListElem> all_elements)
        {
            // Depth-first build: the children are the items of all_elements whose parent_doc_id
            // equals curr_elem's id, excluding curr_elem itself. They keep list order and are not
            // sorted.
            List<TreeNode> children_nodes = new List<TreeNode>();
            TreeNode add_node = null;

            for (int i = 0; i < all_elements.Count; i++)
            {
                if (all_elements[i].get_id() != curr_elem.get_id() &&
                    all_elements[i].parent_doc_id == curr_elem.get_id())
                {
                    children_nodes.Add(this._create_node_by_elem(all_elements[i], all_elements));
                }
            }

            TreeNode[] add_elems = new TreeNode[children_nodes.Count];
            // Without children, create_node_item gets null instead of an empty array.
            if (children_nodes.Count > 0)
            {
                for (int i = 0; i < children_nodes.Count; i++)
                {
                    add_elems[i] = children_nodes[i];
                }
                add_node = curr_elem.create_node_item(add_elems);
            }
            else
            {
                add_node = curr_elem.create_node_item(null);
            }

            //Каждый созданный узел в процессе рекурсивного построения дерева добавляем в список всех элементов дерева
            all_nodes.Add(add_node);
            // Nodes join all_nodes after their children, so for 3 ← 4 ← 5 the order is 5, 4, 3.
            return add_node;
        }


        /// <summary>
        /// Функции возвращают краткую информацию для публикации в вышележащем
        /// контроле.Включает данные всех родителей и самой ноды
        /// </summary>
        /// <param name="file_name"></param>
        /// <returns></returns>
        public string get_summary_info(out string file_name)
        {
            file_name = "";
            // Both outputs are empty strings when nothing is selected; otherwise file_name comes
            // from doc_file_name.
            if (selected_elem != null)
            {
                file_name = selected_elem.doc_file_name;
                return selected_elem.get_full_info();
            }
            else
            {
                return "";
            }
        }

        public string get_file_info(out string file_name)
        {
            file_name = "";
            if (selected_elem != null)
            {
                file_name = selected_elem.doc_file_name;
                // An empty body gives a placeholder text instead of blank output, while a missing
                // selection still gives an empty string.
                if (selected_elem.inf_body_content != "")
                    return selected_elem.inf_body_content;
                else return "<<ДАННЫЕ НЕ ЗАГРУЖЕНЫ>>";
            }
            else
            {
                return "";
            }
        }


        public bool on_new_node_select(TreeNode new_node)
        {
            //изменяем выбранный элемент
            selected_elem = new_node.Tag as RFnsListElem;
            // Always returns true. A Tag of another type sets selected_elem to null, and the
            // getters then return empty strings.
            return true;
        }
    }
}
