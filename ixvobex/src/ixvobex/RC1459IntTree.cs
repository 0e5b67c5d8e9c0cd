/*
 * Loads one document chain from the database around a chosen element and shows it as a WinForms
 * tree. on_load_elem fills elements with the chain's root and its descendants and fixes
 * selected_elem. reload_tree must come after it: it turns elements into TreeView nodes through the
 * recursive _create_node_by_elem and reselects the loaded element. on_new_node_select then follows
 * the user's clicks, and get_summary_info and get_file_info read text from whichever element is
 * selected. elements, all_nodes and selected_elem are the shared state, and clear_all resets all
 * three.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ixvobex
{
    class RC1459IntTree
    {
        /// <summary>
        /// Element whose details the info getters return; null before a load, after a failed load,
        /// or when a selected node's Tag is not an R1459ListElem.
        /// </summary>
        protected R1459ListElem selected_elem;
        /// <summary>
        /// Flat list of the chain: when the root is found it sits at index 0, followed by what the
        /// factory returned. Tree shape comes from each element's root id, not from list order.
        /// </summary>
        protected List<R1459ListElem> elements = new List<R1459ListElem>();
        protected List<TreeNode> all_nodes = new List<TreeNode>();    //список всех узлов дерева, создается при построении, либо обновлении дерева

        public RC1459IntTree()
        {
        }

        public void clear_all()
        {
            selected_elem = null;
            elements = new List<R1459ListElem>();
            all_nodes = new List<TreeNode>();
        }

        /// <summary>
        /// Replaces all state with the chain that contains start_elem, building dbf from db_conn
        /// when none is passed. If start_elem is not found in the database the method returns with
        /// everything empty. Any exception is shown to the user and logged, and it also leaves the
        /// state empty instead of propagating.
        /// </summary>
        public void on_load_elem(R1459ListElem start_elem, PsDb db_conn,
                                Doc1459DbFactory dbf = null)
        {
            // Clearing first means neither an early return nor a failure leaves the previous chain
            // behind.
            clear_all();

            long root_doc_id = 0;

            try
            {
                if (dbf == null)
                {
                    dbf = new Doc1459DbFactory(db_conn, start_elem.get_doc_io_type);
                }

                //тестовый поиск - существует ли объект
                if (dbf.find_elem_by_id(start_elem.get_id(), start_elem.get_view_style) == null) return;

                // A positive root id means start_elem is a child, so the chain is fetched from its
                // root; zero or negative means start_elem is the root itself. Example: element 57
                // with root id 40 loads the chain of 40, and element 40 with root id 0 also loads
                // the chain of 40.
                if (start_elem.get_root_doc_id > 0)
                {
                    root_doc_id = start_elem.get_root_doc_id;
                }
                else
                {
                    root_doc_id = start_elem.get_id();
                }


                // The out argument replaces the list created by clear_all, so the root has to be
                // added separately below.
                dbf.get_all_child_elements_by_root_id(root_doc_id, start_elem.get_view_style, out elements);


                // The root goes to index 0. When start_elem is a child, the root is looked up
                // again and skipped if it is no longer found; otherwise a copy of start_elem is
                // used.
                if (start_elem.get_root_doc_id > 0)
                {
                    R1459ListElem se = dbf.find_elem_by_id(start_elem.get_root_doc_id, start_elem.get_view_style);
                    if (se != null)
                    {
                        elements.Insert(0, se);
                    }
                }
                else
                {
                    elements.Insert(0, new R1459ListElem(start_elem));
                }

                //строим кеши для информации и функций
                for (int i = 0; i < elements.Count; i++)
                {
                    elements[i].cache_info(db_conn);

                    //фиксируем выбранный элемент
                    if (elements[i].get_id() == start_elem.get_id())
                    {
                        // The loop does not stop at a match, so with duplicate ids the last
                        // matching element becomes selected.
                        selected_elem = elements[i];
                    }
                }

                //к этому моменту selected_elem должен находится в списке elements
                if (selected_elem == null)
                {
                    // Reached when start_elem is a child whose id is neither among the fetched
                    // children nor the root; the catch below turns this into a user message and an
                    // empty state.
                    throw new SystemException("Внутренняя ошибка загрузки цепочки документооборота");
                }

            }
            catch (Exception e)
            {
                // The catch leaves elements empty, so a later reload_tree just clears the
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
            // Collects the top-level items: elements with root id 0, plus any element whose root
            // is not among the other elements. An orphan is therefore still shown instead of being
            // lost.
            List<R1459ListElem> new_items = new List<R1459ListElem>();
            for (int i = 0; i < elements.Count; i++)
            {
                if (elements[i].get_root_doc_id == 0)
                {
                    new_items.Add(elements[i]);
                }
                else
                {
                    // root_exist stays true only when no other element carries this element's root
                    // id, which means its parent is missing. A match sets it false, and the
                    // recursion later attaches the element under that parent.
                    bool root_exist = true;
                    for (int j = 0; j < elements.Count; j++)
                    {
                        if (j != i && elements[j].get_id() == elements[i].get_root_doc_id)
                        {
                            root_exist = false; break;
                        }
                    }
                    if (root_exist)
                    {
                        new_items.Add(elements[i]);
                    }
                }
            }

            //перестроение дерева
            _tree.Nodes.Clear();
            // _create_node_by_elem refills all_nodes during the build below, so it must be cleared
            // before the build.
            all_nodes.Clear();
            for (int j = 0; j < new_items.Count; j++)
            {
                _tree.Nodes.Add(this._create_node_by_elem(new_items[j]));
            }

            //выделение узла, последнего в процессе перестроения дерева
            for (int i = 0; i < all_nodes.Count; i++)
            {
                // Matches by id through each node's Tag. With an empty elements list this loop
                // never runs, so a null selected_elem after a failed load is not read.
                if ((all_nodes[i].Tag as R1459ListElem).get_id() == selected_elem.get_id())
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
        protected TreeNode _create_node_by_elem(R1459ListElem curr_elem)
        {
            // Builds the subtree depth first. Children are the elements whose root id equals
            // curr_elem's id, with curr_elem itself skipped so that an element pointing at itself
            // does not recurse. Children keep the order of elements.
            List<TreeNode> children_nodes = new List<TreeNode>();
            TreeNode add_node = null;

            for (int i = 0; i < this.elements.Count; i++)
            {
                if (elements[i].get_id() != curr_elem.get_id() &&
                    elements[i].get_root_doc_id == curr_elem.get_id())
                {
                    children_nodes.Add(this._create_node_by_elem(elements[i]));
                }
            }

            TreeNode[] add_elems = new TreeNode[children_nodes.Count];
            // A childless element passes null to create_node_item rather than an empty array.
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


            // Nodes enter all_nodes after their children. For ids 10 ← 11 ← 12 the order is 12,
            // 11, 10.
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
            // With nothing selected, both the returned text and file_name are empty strings.
            if (selected_elem != null)
            {
                file_name = selected_elem.get_short_f_name;
                return selected_elem.get_full_info();
            }
            else
            {
                return "";
            }
        }

        public string get_file_info()
        {
            if (selected_elem != null)
            {
                return selected_elem.body_content;
            }
            else
            {
                return "";
            }
        }


        public bool on_new_node_select(TreeNode new_node)
        {
            //изменяем выбранный элемент
            selected_elem = new_node.Tag as R1459ListElem;
            // Always returns true. A node whose Tag is not an R1459ListElem leaves selected_elem
            // null, and both info getters then return empty strings.
            return true;
        }
    }
}
