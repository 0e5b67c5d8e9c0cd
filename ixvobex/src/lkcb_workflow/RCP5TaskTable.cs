/*
 * Loads a map from task codes to task names out of tasks_ref_p5.csv in the application folder and
 * returns it as two parallel lists ordered by name. The constructor reports problems only through
 * err_msg. When the file is missing or has no usable lines the map stays empty, and
 * get_tasks_sorted then returns two empty lists.
 */
using System;
using System.IO;
using System.Collections.Generic;
using cb_azv;
using ixvobex;

namespace lkcb_workflow
{
	internal class RCP5TaskTable
	{
		protected SortedList<string,string> task_map = new SortedList<string, string>();
		
		/// <summary>
		/// Создает сопоставление кодов задач их именам читая их из csv файла лежащего в папке приложения
		/// </summary>
		/// <param name="app_exe_dir"></param>
		/// <param name="err_msg"></param>
		public RCP5TaskTable(string app_exe_dir, out string err_msg)
		{
			err_msg = "";
			
			string file_name = "tasks_ref_p5.csv";
			string full_file_path = Path.Combine(app_exe_dir, file_name);
			
			if (!File.Exists(full_file_path))
			{
				err_msg = "Отсутствует файл по пути - " + full_file_path;
				return;
			}
			
			string[] slines = File.ReadAllLines(full_file_path);
			
			foreach (string t in slines)
			{
				string[] fs = t.Split(';');
				if (fs != null && fs.Length >= 2)
				{
					string key = fs[0];
					string val = fs[1];
					// The emptiness check trims the values, but the code and name are stored
					// untrimmed. A repeated code overwrites the earlier name, and lines with fewer
					// than two fields are ignored.
					if (key.Trim() != "" && val.Trim() != "")
						task_map[key] = val;
				}
			}
			
			// On success err_msg stays empty.
			if (task_map.Count == 0)
			{
				err_msg = "Справочник задач ЕПВВ - пуст.";
				return;
			}
			
			
		}
		
		
		/// <summary>
		/// Упорядоченный по алфавиту список задач, и упорядоченный по алфавиту список
		/// соотетствующих имен задач
		/// </summary>
		/// <param name="ltasks"></param>
		/// <param name="ltasks_names"></param>
		public void get_tasks_sorted(List<string> ltasks, List<string> ltasks_names)
		{
			ltasks.Clear();
			ltasks_names.Clear();
			
			
			string[] tmp_tasks = new string [task_map.Count];
			string[] tmp_names = new string [task_map.Count];
			
			
			int i = 0;
			// Keys come out in the SortedList's key order, and the names are copied alongside so
			// each index holds one pair.
			foreach ( string key in task_map.Keys)
			{
				tmp_tasks[i] = key;
				tmp_names[i] = task_map[key];
				i++;
			}
			
			i = 0;
			// Selection sort by name using culture-sensitive string.Compare. Each swap moves the
			// matching code too, so tmp_tasks[i] stays paired with tmp_names[i]. With zero or one
			// entry the loop does not run.
			while(i < tmp_names.Length-1)
			{
				int indx = i;
				string min_val = tmp_names[i];
				for (int j=i+1; j<tmp_names.Length; j++)
				{
					if (string.Compare(tmp_names[j], min_val) < 0)
					{
						min_val = tmp_names[j];
						indx = j;
					}
				}
				
				if (indx > i)
				{
					string tmp_val = tmp_names[indx];
					tmp_names[indx] = tmp_names[i];
					tmp_names[i] = tmp_val;
					
					tmp_val = tmp_tasks[indx];
					tmp_tasks[indx] = tmp_tasks[i];
					tmp_tasks[i] = tmp_val;
				}
				
				
				i++;
			}
			
			
			// вывод
			for (i = 0; i<tmp_tasks.Length;i++)
			{
				ltasks.Add(tmp_tasks[i]);
			}
			
			for (i = 0; i<tmp_names.Length;i++)
			{
				ltasks_names.Add(tmp_names[i]);
			}
			
		}
	}
}
