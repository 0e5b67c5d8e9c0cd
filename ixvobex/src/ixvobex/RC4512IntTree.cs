/*
 * Builds and shows a WinForms tree for one document chain of R4512ListElem items and tracks which
 * item is selected. on_load_elem queries a Doc4512DbFactory for the chain's root and descendants,
 * stores them in elements and marks selected_elem. reload_tree, called afterwards, turns elements
 * into TreeView nodes through the recursive _create_node_by_elem, recording each node in all_nodes
 * so it can reselect the loaded item. Elements flagged as sub-files never nest and always become
 * top-level nodes. The getters and on_new_node_select work only on selected_elem, and clear_all
 * empties all three fields.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ixvobex
{
    class RC4512IntTree
    {
        /// <summary>
        /// Source of the text the getters return; null before loading, after a failed load, or when
        /// a node's Tag is not an R4512ListElem.
        /// </summary>
        protected R4512ListElem selected_elem;
        /// <summary>
        /// The chain's elements; parent links come from root ids, not from list position.
        /// </summary>
        protected List<R4512ListElem> elements = new List<R4512ListElem>();
        protected List<TreeNode> all_nodes = new List<TreeNode>();    //список всех узлов дерева, создается при построении, либо обновлении дерева

        public RC4512IntTree()
        {
        }

        public void clear_all()
        {
            selected_elem = null;
            elements = new List<R4512ListElem>();
            all_nodes = new List<TreeNode>();
        }

        /// <summary>
        /// Resets state, then loads the chain that holds start_elem. A start element missing from
        /// the database gives an early return with empty state. Any exception is shown and logged,
        /// and it also ends with empty state.
        /// </summary>
        public void on_load_elem(R4512ListElem start_elem, PsDb db_conn)
        {
            clear_all();

            long root_doc_id = 0;

            try
            {
                // A new factory is created on every call, from db_conn and the start element's I/O
                // type.
                Doc4512DbFactory dbf = new Doc4512DbFactory(db_conn, start_elem.get_doc_io_type, null);

                //тестовый поиск - существует ли объект
                if (dbf.find_elem_by_id(start_elem.get_id()) == null) return;

                // A positive root id means the chain is fetched from that root; otherwise
                // start_elem is the root. Example: element 71 with root id 70 loads the chain
                // under 70.
                if (start_elem.get_root_doc_id > 0)
                {
                    root_doc_id = start_elem.get_root_doc_id;
                }
                else
                {
                    root_doc_id = start_elem.get_id();
                }


                // The out parameter replaces elements entirely, so the root is inserted separately
                // below.
                dbf.get_all_child_elements_by_root_id(root_doc_id, out elements);

                // Index 0 gets the root. When start_elem is a child, the root is looked up again
                // and skipped if that lookup fails; otherwise a copy of start_elem is used.
                if (start_elem.get_root_doc_id > 0)
                {
                    R4512ListElem se = dbf.find_elem_by_id(start_elem.get_root_doc_id);
                    if (se != null)
                    {
                        elements.Insert(0, se);
                    }
                }
                else
                {
                    elements.Insert(0, new R4512ListElem(start_elem));
                }

                //строим кеши для информации и функций
                for (int i = 0; i < elements.Count; i++)
                {
                    elements[i].cache_info(db_conn);

                    //фиксируем выбранный элемент
                    if (elements[i].get_id() == start_elem.get_id())
                    {
                        // No break follows, so duplicate ids leave the last match selected.
                        selected_elem = elements[i];
                    }
                }

                //к этому моменту selected_elem должен находится в списке elements
                if (selected_elem == null)
                {
                    // Happens when neither the fetched list nor the root carries start_elem's id;
                    // the catch turns this into a warning and an empty state.
                    throw new SystemException("Внутренняя ошибка загрузки цепочки документооборота");
                }

            }
            catch (Exception e)
            {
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
            // The top-level items are elements with root id 0, every sub-file, and each
            // non-sub-file element whose root is absent from the list.
            List<R4512ListElem> new_items = new List<R4512ListElem>();
            for (int i = 0; i < elements.Count; i++)
            {
                if (elements[i].get_root_doc_id == 0)
                {
                    new_items.Add(elements[i]);
                }
                else
                {
                    if (!elements[i].get_is_sub_file)
                    {
                        // root_exist stays true only if no other element has this element's root
                        // id. That means the parent is missing, and without this step the element
                        // would vanish from the tree.
                        bool root_exist = true;
                        for (int j = 0; j < elements.Count; j++)
                        {
                            if (j != i && elements[j].get_id() == elements[i].get_root_doc_id)
                            { root_exist = false; break; }
                        }
                        if (root_exist)
                        {
                            new_items.Add(elements[i]);
                        }
                    }
                    else
                    {
                        //вставляем вложения-файлы - безусловно, т.к. таких вложений по id может быть много,
                        //соответственно, корневой узел для них может быть очень далеко
                        new_items.Add(elements[i]);

                    }
                }
            }

            //перестроение дерева
            _tree.Nodes.Clear();
            // _create_node_by_elem refills all_nodes while it builds, so the list is cleared
            // first.
            all_nodes.Clear();
            for (int j = 0; j < new_items.Count; j++)
            {
                _tree.Nodes.Add(this._create_node_by_elem(new_items[j]));
            }

            //выделение узла, последнего в процессе перестроения дерева
            for (int i = 0; i < all_nodes.Count; i++)
            {
                // Compares ids through each node's Tag. An empty elements list means this loop
                // does not run, so a null selected_elem after a failed load is not read.
                if ((all_nodes[i].Tag as R4512ListElem).get_id() == selected_elem.get_id())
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
        protected TreeNode _create_node_by_elem(R4512ListElem curr_elem)
        {
            // Recurses depth first over the elements whose root id is curr_elem's id. It excludes
            // curr_elem itself and excludes sub-files, which reload_tree already placed at the top
            // level; without the sub-file check those files would appear twice.
            List<TreeNode> children_nodes = new List<TreeNode>();
            TreeNode add_node = null;

            for (int i = 0; i < this.elements.Count; i++)
            {
                if (elements[i].get_id() != curr_elem.get_id() &&
                    elements[i].get_root_doc_id == curr_elem.get_id() && !elements[i].get_is_sub_file)
                {
                    children_nodes.Add(this._create_node_by_elem(elements[i]));
                }
            }

            TreeNode[] add_elems = new TreeNode[children_nodes.Count];
            // A childless element passes null to create_node_item instead of an empty array.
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


            // Children are added to all_nodes before their parent, so the selection search runs in
            // post-order: for 70 ← 71 ← 72 the order is 72, 71, 70.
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
            // Both outputs are empty strings when nothing is selected.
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

        /// <summary>
        /// Follows the same rule as get_summary_info for an empty selection, but returns the body
        /// content together with the short file name.
        /// </summary>
        public string get_file_info(out string file_name)
        {
            file_name = "";
            if (selected_elem != null)
            {
                file_name = selected_elem.get_short_f_name;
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
            selected_elem = new_node.Tag as R4512ListElem;
            // Always returns true. A node whose Tag is of another type makes selected_elem null,
            // and the getters then return empty strings.
            return true;
        }
    }
}
