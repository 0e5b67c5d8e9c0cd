/*
 * Loads one document's related elements from the database into a flat list, shows them as a
 * WinForms TreeView and tracks which element the user has selected. on_load_elem must run first:
 * it resets all state, loads the parent element, adds receipts and their files for outgoing
 * documents, caches each element's info and selects the element matching the starting document.
 * reload_tree then builds the nodes from each element's parent link, and the open and info methods
 * act on selected_elem. A failed load sets err_db_flag and err_db_msg; after that the tree rebuild
 * and node selection do nothing, and the info methods return the message instead.
 */
using lkcb_workflow;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace ixvobex
{
	/// <summary>
	/// Общее внутреннее дерево для работы с доками и квитанциями
	/// </summary>
	class RC5930IntTree
	{
		/// <summary>
		/// Flat list of every loaded element; the hierarchy exists only through each element's
		/// get_p_parent reference, not through nesting.
		/// </summary>
		protected List<R5930ListElem> elements = new List<R5930ListElem>();
		/// <summary>
		/// Nodes created by the last reload_tree, in creation order, used to find the node that
		/// should be selected.
		/// </summary>
		protected List<TreeNode> all_nodes = new List<TreeNode>();

		/// <summary>
		/// Element that the open and info actions work on; set by on_load_elem or
		/// on_new_node_select.
		/// </summary>
		protected R5930ListElem selected_elem = null;

		/// <summary>
		/// Set on any load failure; most public methods then return early or return err_db_msg.
		/// </summary>
		public bool err_db_flag = false;
		public string err_db_msg = "";

		/// <summary>
		/// Replaces the lists instead of clearing them, so a new load never mixes in elements from
		/// an earlier document.
		/// </summary>
		public void clear_all()
		{
			selected_elem = null;
			elements = new List<R5930ListElem>();
			all_nodes = new List<TreeNode>();
			err_db_flag = false;
			err_db_msg = "";
		}

		public void on_load_elem(R5930ListElem start_elem, PsDb db_conn)
		{
			clear_all();
			try
			{
				// начинаем с того, что требуется совершить сбор по заданному документу
				ActiveKoReq es_doc = start_elem.get_es_element();
				// Without the starting ES nothing is loaded, and the list stays empty because
				// clear_all already ran.
				if (es_doc == null)
				{
					err_db_flag = true;
					err_db_msg = "ЭС не найдено в БД!";
					return;
				}

				// проверяем актуальность БД для работы с задачей
				bool is_test = es_doc.get_is_test_flow;

				// проверка обновлений БД
				if (!RCP5UpdaterTr.is_rc_tran_module_compatible_5930(db_conn))
				{
					// The load stops before any element is added, so the tree stays empty and only
					// this message is shown.
					err_db_flag = true;
					err_db_msg = "БД не обновлена для работы с задачей 'Активы КО'!";
					return;
				}
				// загружаем все данные по пакетному сбору
				Doc5930DbFactory factory = new Doc5930DbFactory(db_conn, is_test);

				// вытаскиваем связанный doc (родителя)
				// notif's parent - is document
				// doc's parent - is notif
				R5930ListElem loaded_parent = null;
				// Every branch below assigns par_id before it is used, so the initial 0 is never
				// passed to the factory.
				long par_id = 0;

				// When a related ES exists, its file id is tried first as the root; if nothing
				// loads under that id, the document's own id is used. Example: a related ES with
				// id 10 that loads makes element 10 the root, and if it doesn't load, the starting
				// document (say id 25) becomes the root.
				if (es_doc.get_related_es != null)
				{
					// related notif's parent - is document
					par_id = es_doc.get_related_es.get_db_file_id;
					loaded_parent = factory.load_list_elem_by_id(par_id);
					if (loaded_parent == null)
					{
						// doc's parent
						par_id = es_doc.get_db_file_id;
						loaded_parent = factory.load_list_elem_by_id(par_id);
					}
				}
				else
				{
					// doc's parent
					par_id = es_doc.get_db_file_id;
					loaded_parent = factory.load_list_elem_by_id(par_id);
				}

				if (loaded_parent == null)
				{
					err_db_flag = true;
					err_db_msg = "ЭС не найдено в БД!";
					return;
				}
				else
				{
					// From here on the parent is always elements[0].
					elements.Add(loaded_parent);
				}

				// для квитанций загружаем пакеты квитанций
				if (loaded_parent.get_es_element().get_io_type == EDocIOType.DOC_OUT)
				{
					// Only for an outgoing parent (DOC_OUT): receipts are found by the parent's
					// message GUID and file id, and each receipt is added as a child of the
					// parent.
					List<RP5ReceiptInfo> qvits = RP5ReceiptInfo.load_qvits_for_rc_message(db_conn, loaded_parent.get_es_element().get_msg_guid, loaded_parent.get_es_element().get_db_file_id);
					for (int i = 0; i < qvits.Count; i++)
					{
						R5930ListElem q_elem = new R5930ListElem(qvits[i], loaded_parent);
						elements.Add(q_elem);

						// загружаем файлы
						List<RP5ReceiptFileInfo> w_files = factory.load_receipt_files_by_receipt_id(qvits[i].get_id);
						for (int file_cnt = 0; file_cnt < w_files.Count; file_cnt++)
						{
							// для файлов квитанций проверяем наличие ЭС
							R5930ListElem w_es = factory.load_list_elem_by_guid(w_files[file_cnt].get_guid);
							// A receipt file that is also stored as an ES is added as that full ES
							// element, re-parented under the receipt; otherwise a plain file
							// element is created under the receipt.
							if (w_es != null)
							{
								w_es.set_parent(q_elem);
								elements.Add(w_es);
							}
							else
							{
								elements.Add(new R5930ListElem(w_files[file_cnt], q_elem));
							}
						}
					}// загружаем пакеты квитанций
				}

				// загружаем ЭС для всех вложений
				for (int i = 0; i < elements.Count; i++)
				{
					// Runs cache_info on every element, including the receipts and files added
					// above. The loop doesn't break, so if several elements carry the starting
					// document's file id, the last one in list order is selected.
					elements[i].cache_info(db_conn, factory);
					ActiveKoReq es = elements[i].get_es_element();
					if (es != null)
					{
						if (es.get_db_file_id == es_doc.get_db_file_id)
						{
							selected_elem = elements[i];
						}
					}
				}

				// проверки ошибок
				if (selected_elem == null)
				{
					// When no loaded element matches, the starting document is loaded again by id
					// and added as an extra element; if that also returns null, selected_elem
					// stays null and no error flag is set.
					R5930ListElem re_loaded = factory.load_list_elem_by_id(es_doc.get_db_file_id);
					if (re_loaded != null)
					{
						re_loaded.cache_info(db_conn, factory);
						elements.Add(re_loaded);
					}
					selected_elem = re_loaded;
				}
			}
			catch (Exception exx)
			{
				// Partial results are discarded by clear_all before the flag is set; the opposite
				// order would reset the flag and the message.
				base_utils.ShowInfoWarnMessage(exx.Message);
				clear_all();
				new REvent(exx).log();
				err_db_flag = true;
				err_db_msg = "Ошибка чтения данных из БД: " + exx.Message;
			}
		}

		/// <summary>
		/// A node whose Tag is not an R5930ListElem gives a null selection, and the open actions
		/// then do nothing.
		/// </summary>
		public void on_new_node_select(TreeNode new_node)
		{
			if (err_db_flag) return;
			selected_elem = new_node.Tag as R5930ListElem;
		}

		/// <summary>
		/// Opens the selected element's backup directory through the shell. Receipt-info elements
		/// and an empty path raise exceptions that are caught here and shown in an error dialog, so
		/// nothing reaches the caller.
		/// </summary>
		public void try_open_folder()
		{
			try
			{
				if (err_db_flag) return;
				if (selected_elem == null) return;
				if (selected_elem.is_receipt_info()) throw new Exception("Для обьекта 'статус' - операция не поддерживается");
				string w_dir = selected_elem.get_backup_dir();
				if (w_dir == "") throw new Exception("данные по нахождению файла не найдены в БД!");
				System.Diagnostics.Process.Start(w_dir);
			}
			catch (Exception ee)
			{
				base_utils.ShowErrorMessage("Ошибка: " + ee.Message, "RCollector - открытие папки...");
			}
		}

		/// <summary>
		/// Returns false after any failed load, because selected_elem is null then: clear_all runs
		/// at the start of the load and again in its catch.
		/// </summary>
		public bool have_abs_path()
		{
			if (selected_elem == null) return false;
			if (selected_elem.get_abs_path() != "") return true;
			return false;
		}

		/// <summary>
		/// Works like try_open_folder but opens the element's absolute path.
		/// </summary>
		public void try_open_abs_path()
		{
			try
			{
				if (err_db_flag) return;
				if (selected_elem == null) return;
				if (selected_elem.is_receipt_info()) throw new Exception("Для обьекта 'статус' - операция не поддерживается");
				string w_dir = selected_elem.get_abs_path();
				if (w_dir == "") throw new Exception("данные по нахождению файла не найдены в БД!");
				System.Diagnostics.Process.Start(w_dir);
			}
			catch (Exception ee)
			{
				base_utils.ShowErrorMessage("Ошибка: " + ee.Message, "RCollector - открытие папки...");
			}
		}

		/// <summary>
		/// Opens the backed-up file with its associated application.
		/// </summary>
		public void try_open_document()
		{
			try
			{
				if (err_db_flag) return;
				if (selected_elem == null) return;
				if (selected_elem.is_receipt_info()) throw new Exception("Для обьекта 'статус' - операция не поддерживается");
				string w_doc_name = selected_elem.get_full_backup_path();
				if (w_doc_name == "") throw new Exception("данные по нахождению файла не найдены в БД!");
				// The check ignores case and looks only at the last extension: "A.SIG" and
				// "b.sign" are refused, while "c.sig.xml" is opened.
				if (Path.GetExtension(w_doc_name).ToLower() == ".sig" || Path.GetExtension(w_doc_name).ToLower() == ".sign")
					throw new Exception("Просмотр файлов-подписей не предусмотрен!");
				System.Diagnostics.Process.Start(w_doc_name);
			}
			catch (Exception ee)
			{
				base_utils.ShowErrorMessage("Ошибка: " + ee.Message, "RCollector - открытие документа...");
			}
		}

		/// <summary>
		/// Rebuilds the whole TreeView. Elements without a parent become top-level nodes, children
		/// are attached by recursion, then the node for selected_elem is selected and everything is
		/// expanded.
		/// </summary>
		public void reload_tree(TreeView _tree)
		{
			if (err_db_flag) return;

			List<R5930ListElem> roots = new List<R5930ListElem>();
			for (int i = 0; i < elements.Count; i++)
			{
				if (elements[i].get_p_parent == null)
					roots.Add(elements[i]);
			}

			// рисуем
			all_nodes.Clear();
			_tree.Nodes.Clear();
			for (int i = 0; i < roots.Count; i++)
			{
				_tree.Nodes.Add(_create_node_by_elem(roots[i]));
			}

			// all_nodes is filled by _create_node_by_elem and is cleared before each rebuild, so
			// it holds only the current tree's nodes; the first match by reference wins.
			for (int i = 0; i < all_nodes.Count; i++)
			{
				if (all_nodes[i].Tag as R5930ListElem == selected_elem)
				{
					_tree.SelectedNode = all_nodes[i];
					break;
				}
			}

			_tree.ExpandAll();
		}

		/// <summary>
		/// Children are found by scanning the whole flat list for elements whose parent reference
		/// is curr_elem, so sibling order follows list order. Each node is added to all_nodes after
		/// its children, in post-order.
		/// </summary>
		protected TreeNode _create_node_by_elem(R5930ListElem curr_elem)
		{
			List<TreeNode> child_list = new List<TreeNode>();
			TreeNode ret_item;
			for (int i = 0; i < elements.Count; i++)
			{
				if (elements[i].get_p_parent == curr_elem)
				{
					child_list.Add(_create_node_by_elem(elements[i]));
				}
			}
			TreeNode[] child_nodes = new TreeNode[child_list.Count];
			if (child_list.Count > 0)
			{
				for (int i = 0; i < child_list.Count; i++)
				{
					child_nodes[i] = child_list[i];
				}
				ret_item = curr_elem.create_node_item(child_nodes);
			}
			else
			{
				// A leaf gets null rather than an empty array.
				ret_item = curr_elem.create_node_item(null);
			}
			all_nodes.Add(ret_item);

			return ret_item;
		}

		// текстовое описание выбранного элемента от его типа
		public string get_summary_info()
		{
			// The error message takes precedence over the selection; the result is an empty string
			// when nothing is selected.
			if (err_db_flag)
				return err_db_msg;
			if (selected_elem != null)
				return selected_elem.get_full_info();

			return "";
		}

		public string get_file_info()
		{
			// Same precedence as get_summary_info, but for the selected element's file details.
			if (err_db_flag)
				return err_db_msg;
			if (selected_elem != null)
				return selected_elem.get_file_info();

			return "";
		}
	}
}
