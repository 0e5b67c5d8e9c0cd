using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;


namespace ixvobex
{
	/// <summary>
	/// Класс для управления процессом удаления и восстановления файлов (!ТОЛЬКО ДЛЯ ДРАЙВЕРА ФАЙЛОВ ПО ПРАВИЛУ!)
	/// </summary>
	public class RCFileRecoverer
	{
		/// <summary>
		/// Список входных файлов для правила ( полные имена файлов )
		/// </summary>
		string[] input_rule_files = null;
		/// <summary>
		/// Входные файлы, перемещенные в карантин, 
		/// (соответствие - через индекс в массиве input_rule_files[])
		/// </summary>
		string[] input_rule_files_saved = null;
		/// <summary>
		/// Текст сообщения с описанием причины ошибки, при которой
		/// файл был отсутствует
		/// </summary>
		string input_rule_files_error_text = "";

		/// <summary>
		/// Конфигурация функционала восстановления файлов
		/// </summary>
		protected  RCFileRecovererConfig  config;
		/// <summary>
		/// Контекст, в котором работает данный объект
		/// </summary>
		protected RCWorkContext           p_context;

		/// <summary>
		/// Конструктор
		/// </summary>
		public RCFileRecoverer(RCFileRecovererConfig conf, RCWorkContext contx)
		{
			config    = new RCFileRecovererConfig(conf);
			p_context = contx;

			// The constructor always works on its own copy of the settings, so later changes to
			// the caller's config object do not reach this instance.
			if (config.recovery_dir.Length > 0)
			{
				// One trailing backslash is removed so that paths built as recovery_dir + "\\" +
				// name never contain a doubled separator; only one is removed, so "C:\\bak\\\\"
				// keeps one.
				if (config.recovery_dir[config.recovery_dir.Length - 1] == '\\')
				{
					config.recovery_dir = config.recovery_dir.Remove(config.recovery_dir.Length - 1);
				}
			}

			// The backup folder is created up front, so every later move into it can assume the
			// folder exists.
			if (!Directory.Exists(config.recovery_dir + "\\"))
			{
				Directory.CreateDirectory(config.recovery_dir + "\\");
			}
		}

		/// <summary>
		/// Очистка указателей на входные файлы
		/// </summary>
		public void exclude_all_inputs()
		{
			input_rule_files       = null;
			input_rule_files_saved = null;
		}

		/// <summary>
		/// Исключить указанный файл из списка исходных файлов для правила
		/// </summary>
		/// <param name="full_f_name"></param>
		public void exclude_from_inputs(string full_f_name)
		{
			// While no inputs are registered (null), this call does nothing;
			// input_rule_files_saved is assumed to be the same length as input_rule_files.
			if (input_rule_files != null)
			{
				if (input_rule_files.Length == 0)
				{
					return;
				}

				int f_f_ind = -1;
				for (int j = 0; j < input_rule_files.Length; j++)
				{
					if (input_rule_files[j] == full_f_name)
					{
						f_f_ind = j;
						break;
					}
				}

				if (f_f_ind > -1) // Если файл найден
				{
					// Both arrays shrink together so that index j still pairs a source file with
					// its backup path. For example, removing index 1 of [a,b,c] gives [a,c], and
					// the saved entries shift the same way.
					string[] list_new    = new string[input_rule_files.Length - 1];
					string[] list_n_save = new string[input_rule_files_saved.Length - 1];

					for (int j = 0; j < input_rule_files.Length - 1; j++)
					{
						if (j < f_f_ind)
						{
							list_new[j]    = input_rule_files[j];
							list_n_save[j] = input_rule_files_saved[j];
						}
						else
						{
							list_new[j]    = input_rule_files[j + 1];
							list_n_save[j] = input_rule_files_saved[j + 1];
						}
					}

					input_rule_files       = list_new;
					input_rule_files_saved = list_n_save;
				}
			}
		}

		/// <summary>
		/// Отследить переход на след.шаг правила
		/// </summary>
		public void on_new_step()
		{
			// Each rule step starts with no registered inputs, so the next add_rule_input_files
			// call can register a fresh list.
			input_rule_files = null;
			input_rule_files_saved = null;
			input_rule_files_error_text = "";
		}

		/// <summary>
		/// Добавляет указанные файлы в список входных файлов для транфсормации
		/// </summary>
		/// <param name="all_files">Полные имена входных файлов</param>
		/// <param name="predicate_files">Полные имена предикат-файлов</param>
		/// <returns></returns>
		public bool add_rule_input_files(string[] all_files, string[] predicate_files=null)
		{
			bool res = false;

			// Inputs are registered only once per step, and later calls return false until
			// on_new_step or exclude_all_inputs clears the list. all_files must not be null.
			if (input_rule_files == null) // Добавляем только один раз!
			{
				int n_ln = 0;
				if (predicate_files != null)
				{
					n_ln = predicate_files.Length;
				}

				// Predicate files follow the regular inputs in the same arrays. An empty saved
				// entry means the file has not been moved to backup yet.
				input_rule_files       = new string[all_files.Length + n_ln];
				input_rule_files_saved = new string[all_files.Length + n_ln];

				for (int i = 0; i < all_files.Length; i++)
				{
					input_rule_files[i]       = all_files[i];
					input_rule_files_saved[i] = "";
				}

				for (int i = 0; i < n_ln; i++)
				{
					input_rule_files[i + all_files.Length]       = predicate_files[i];
					input_rule_files_saved[i + all_files.Length] = "";
				}

				res = true;
			}

			return res;
		}

		/// <summary>
		/// Добавить ошибку для таблицы ошибок
		/// </summary>
		/// <param name="full_f_path">Полное имя файла</param>
		/// <param name="err_msg">Сообщение об ошибке</param>
		public void add_file_error(string full_f_path, string err_msg)
		{
		}

		/// <summary>
		/// Задать текст причины ошибки для входных файлов правила
		/// </summary>
		public void set_input_rule_files_reason_text(string _input_file_error_text)
		{
			input_rule_files_error_text = _input_file_error_text;
		}

		/// <summary>
		/// Безопасное удаление файла
		/// </summary>
		/// <param name="file_path">Полный путь к файлу</param>
		public void make_safe_delete(string file_path)
		{
			// When no inputs are registered, every file is deleted outright, with no backup copy.
			if (input_rule_files == null)
			{
				file_utils.waitable_del_file(file_path, 5);
				return;
			}

			bool v = false;
			for (int j = 0; j < input_rule_files.Count(); j++)
			{
				if (input_rule_files[j] == file_path)
				{
					List<string> files = new List<string>();
					files.Add(input_rule_files[j]);
					List<string> moved_f  = new List<string>();
					moved_f.Add("");

					// A registered input is moved into the backup folder instead of being deleted,
					// and its backup path is recorded at the same index so it can be reported or
					// cleaned up later.
					if (phyzicaly_move_in_files(files,ref moved_f,false) == 1)
					{
						input_rule_files_saved[j] = moved_f[0];
					}
					v = true;
					break;
				}
			}

			// Files that are not among the registered inputs are deleted directly.
			if (!v)
			{
				file_utils.waitable_del_file(file_path, 5);
			}
		}

		/// <summary>
		/// Все исходные файлы перемещаются в карантин, но ни в одном из
		/// них не велась запись -> то они созданы неверно -> необходимо их вернуть обратно
		/// </summary>
		public bool try_backup_input_rule_files()
		{
			bool ret_val = false;
			List<string> rules_full_name = new List<string>();
			List<string> rules_full_name_saved = new List<string>();

			if (input_rule_files != null)
			{
				for (int j = 0; j < input_rule_files.Length; j++)
				{
					bool file_in_carantine = false;
					// An empty saved entry means the file was never moved, so only the original
					// location is checked for it.
					if (input_rule_files_saved[j] != "")
					{
						file_in_carantine = File.Exists(input_rule_files_saved[j]);
					}

					// Any input still at its original place, or still held in backup, is reported
					// as an input-file error together with its backup path.
					if ((File.Exists(input_rule_files[j])) || (file_in_carantine)) // Непорядок - предходный файл на месте или в карантине
					{
						rules_full_name.Add(input_rule_files[j]);
						rules_full_name_saved.Add(input_rule_files_saved[j]);

						if (file_in_carantine)
						{
							// The backup entry is cleared once it has been reported, so that
							// clear_not_recovered_files below leaves the reported backup file in
							// place.
							input_rule_files_saved[j] = "";
						}
					}
				}
			}

			if (rules_full_name.Count > 0)
			{
				ret_val = true;
				new REventRuleInFilesError(this,p_context,rules_full_name,rules_full_name_saved,input_rule_files_error_text).log();
				for (int i = 0; i < rules_full_name_saved.Count; i++)
				{
					rules_full_name_saved[i] = "";
				}

				// Only backup files that were not reported above are deleted here.
				clear_not_recovered_files();   /// Может быть накопились файлы, в которые закрыть доступ нельзя
			}
			else
			{
				ret_val = false;
			}

			return ret_val;
		}

		/// <summary>
		/// Очистить каталог карантинных файлов от файлов, не успевших переместиться
		/// </summary>
		protected void clear_not_recovered_files()
		{
			if (input_rule_files_saved != null)
			{
				for (int j = 0; j < input_rule_files_saved.Count(); j++)
				{
					// A file that fails to delete is skipped so that the rest of the backup files
					// are still processed.
					if (input_rule_files_saved[j].Trim() != "")
					{
						string tmpf_name = input_rule_files_saved[j];

						if (File.Exists(tmpf_name))
						{
							try
							{
								file_utils.waitable_del_file(tmpf_name, 5);
							}
							catch (Exception ex_m) {}
						}
					}
				}
			}
		}


		/// <summary>
		/// Физически перемещает указанные файлы
		/// </summary>
		/// <param name="full_in_files"></param>
		/// <param name="moved_files"></param>
		/// <param name="dnt_change_names"></param>
		/// <returns></returns>
		public int phyzicaly_move_in_files(List<string> full_in_files, ref List<string> moved_files, bool dnt_change_names = false)
		{
			int rez = 0;

			for (int j = 0; j < full_in_files.Count; j++)
			{
				// Entries that already hold a backup path are skipped. moved_files must contain at
				// least as many items as full_in_files, and the return value counts only the files
				// moved in this call.
				if (moved_files[j].Trim() == "")
				{
					// An 8-character GUID prefix plus "_" keeps file names from colliding in the
					// shared backup folder, e.g. "3f9a1c2b_data.xml".
					string f_pref = (Guid.NewGuid()).ToString().Substring(0, 8) + "_";
					if (dnt_change_names)
					{
						f_pref = "";
					}

					string n_f_name = config.recovery_dir + "\\" + f_pref + base_utils.extract_filename(full_in_files[j]);

					// When dnt_change_names is true and the name is taken, this loop adds a random
					// prefix anyway.
					while (File.Exists(n_f_name))  ///  На случай совпадений
					{
						f_pref = (Guid.NewGuid()).ToString().Substring(0, 8) + "_";
						n_f_name = config.recovery_dir + "\\" + f_pref + base_utils.extract_filename(full_in_files[j]);
					}

					file_utils.waitable_move_file(full_in_files[j], n_f_name, 5);

					moved_files[j] = n_f_name;
					rez++;
				}
			}

			return rez;
		}

		/// <summary>
		/// Безопасное удаление всех входных файлов (если таковые имеются)
		/// </summary>
		public void try_remove_input_rule_files()
		{
			if (input_rule_files != null)
			{
				int i_cnt = 0;
				for (int j = 0; j < input_rule_files.Length; j++)
				{
					// Only files that still exist and were never moved to backup get deleted here.
					if (File.Exists(input_rule_files[j]) && (input_rule_files_saved[j] == ""))
					{
						file_utils.waitable_del_file(input_rule_files[j], 5); // Удаляем только те файлы, в которые не велась запись
						i_cnt++;
					}
					else
					{
						// The entry is blanked so that the deletion event lists only the files
						// actually deleted by this call.
						input_rule_files[j] = ""; // Такие файлы запоминать не нужно
					}
				}

				if ((input_rule_files.Length > 0) && (i_cnt > 0))
				{
					REventFileDel.REventFileDel_generate(input_rule_files,p_context,"(удаление исходных файлов для правила\"" + p_context.get_curr_rule_name() + "\")");
				}

				// After a successful run, backup copies are deleted, and the input list is cleared
				// for the next step.
				clear_not_recovered_files();
				input_rule_files = null;
				input_rule_files_saved = null;
			}
		}
	}

}
