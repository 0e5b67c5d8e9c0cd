using Npgsql;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ixvobex
{
    // класс для извлечения информации из :
    // - архивов ЭС, xml квитанций ЭС1/2 + архивов отчетов, архивированных ФССП
    // - получения архива по имени файла xml (отчета либо квитанции)
    class CbArchEsMapFactory
    {
        /// <summary>
        /// подключение к БД
        /// </summary>
        protected PsDb db_conn;

        public CbArchEsMapFactory(PsDb _db_conn)
        {
            db_conn = _db_conn;
        }

        /// <summary>
        /// получить архив по имени файла xml квитанции или отчета
        /// </summary>
        /// <param name="short_f_name">имя файла, может быть коротким, может быть полным</param>
        /// <returns>имя файла найденного архива либо пустая строка</returns>
        public string get_arch_by_short_f_name(string short_f_name)
        {
            // Two extensions are stripped so that "X.xml.arj" and "X.xml" both give "X", the key
            // written by internal_extract. At most two are stripped.
            string search_name = short_f_name;
            if (Path.GetExtension(search_name) != "")
                search_name = Path.GetFileNameWithoutExtension(search_name);
            if (Path.GetExtension(search_name) != "")
                search_name = Path.GetFileNameWithoutExtension(search_name);
            search_name = search_name.ToUpper();
            return get_arch_by_native_UK_name(search_name);
        }

        /// <summary>
        /// Like the short-name variant, this upper-cases the name, so it matches the stored
        /// upper-case keys.
        /// </summary>
        public string get_arch_by_full_f_name(string full_f_name)
        {
            string search_name = Path.GetFileName( full_f_name);
            if (Path.GetExtension(search_name) != "")
                search_name = Path.GetFileNameWithoutExtension(search_name);
            if (Path.GetExtension(search_name) != "")
                search_name = Path.GetFileNameWithoutExtension(search_name);
            search_name = search_name.ToUpper();
            return get_arch_by_native_UK_name(search_name);
        }

        public string get_arch_by_native_UK_name(string uk_name)
        {
            string arch_name = "";
            // поиск записи в БД записанной при сборе архивов
            NpgsqlDataReader npgsqlDataReader = null;
            // Returns the first matching row only. No row gives "".
            db_conn.do_exec_query_par( "SELECT arch_f_name FROM s_curr_contr_out_arch_info WHERE es_f_name = :param01",
                new string[] { uk_name },
                out npgsqlDataReader, true, true);
            if (npgsqlDataReader.Read())
            {
                arch_name = npgsqlDataReader["arch_f_name"] as string;
            }
            npgsqlDataReader.Close();
            return arch_name;
        }

        // ====================================================================
        // сбор архивов

        /// <summary>
        /// кэш объектов по классам ошибок для недопуска возобновления попыток морозить обработку
        /// </summary>
        public static SortedDictionary<string, DateTime> error_dirs_times = new SortedDictionary<string, DateTime>();

        // извлечь содержимое архива, добавить в специальную таблицу соответствия короткого имени файла с архивом, содержащим этот файл
        protected void internal_extract(string arj_full_name, string dir)
        {
            CRMyArj arch = new CRMyArj( arj_full_name);

            // получаем список файлов, чтобы составить их список в БД
            List<string> f_names;
            // The map is written for every entry before any file is extracted. A later extraction
            // failure leaves map rows but keeps the archive on disk, so it is retried after the
            // error pause.
            arch.get_f_names( out f_names, true);
            if( f_names.Count == 0)
                throw new Exception("архив " + Path.GetFileName( arj_full_name) + " не содержит файлов");
            string arj_name = Path.GetFileName( arj_full_name);
            // полные пути назначения, каждый должен оставаться внутри каталога dir
            List<string> dest_names = new List<string>();
            // Every destination is resolved up front, so an entry that escapes dir aborts the
            // archive before any database row or file is written.
            for( int i = 0; i < f_names.Count; i++)
                dest_names.Add(get_dest_path(dir, f_names[i], arj_name));
            for( int i = 0; i < f_names.Count; i++)
            {
                string short_name = f_names[i];
                if (Path.GetExtension(short_name) != "")
                    short_name = Path.GetFileNameWithoutExtension(short_name);
                if (Path.GetExtension(short_name) != "")
                    short_name = Path.GetFileNameWithoutExtension(short_name);
                short_name = short_name.ToUpper();

                // Delete-then-insert keeps one row per short name. A file name seen again points
                // to the newest archive.
                db_conn.do_command_query_par( "DELETE FROM s_curr_contr_out_arch_info WHERE es_f_name = :param01",
                    new string[] { short_name}, true, true);
                db_conn.do_command_query_par("INSERT INTO s_curr_contr_out_arch_info(es_f_name, arch_f_name) VALUES(:param01, :param02)",
                    new string[] { short_name, arj_name}, true, true);
            }
            // собственно извлечение всех файлов
            for( int i = 0; i < f_names.Count; i++)
            {
                string full_dest_f = dest_names[i];
                File.Delete(full_dest_f);
                // extract_file_by_num uses index i, so dest_names must stay in the same order as
                // f_names.
                arch.extract_file_by_num( i, full_dest_f);
            }
            // удалить архив, если всё успешно
            File.Delete(arj_full_name);
        }

        private static string get_dest_path(string dir, string entry_name, string arj_name)
        {
            // The base path is normalised with exactly one trailing separator, so "C:\in" does not
            // also accept "C:\inbox\…".
            string base_full = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(base_full, entry_name));
            if (!full.StartsWith(base_full, StringComparison.OrdinalIgnoreCase))
                throw new Exception("архив " + arj_name + " содержит файл вне каталога извлечения: " + entry_name);
            return full;
        }

        protected void add_error_stat(string dir)
        {
            error_dirs_times[dir] = DateTime.Now;
        }

        /// <summary>
        /// сделать сбор всех арнихивов с аттачами, их добавление в БД, удаление на диске
        /// </summary>
        /// <param name="dir">каталог в котором ожидаются архивы</param>
        /// <returns>успех</returns>
        public bool scan_and_add_new_files( string dir, List<string> prefixes)
        {
            // lock защищать не нужно, вызывающий класс формы ответов заинтересован в чтении, а не записи
            if (error_dirs_times.ContainsKey(dir))
            {
                // Returns false for 5 minutes after an error in this directory, so a broken folder
                // is not rescanned on every call.
                if (error_dirs_times[dir].AddMinutes(5) > DateTime.Now)
                    return false;
                else
                    error_dirs_times.Remove(dir);
            }
            if (!Directory.Exists(dir))
            {
                add_error_stat(dir);
                return false;
            }
            try
            {
                for (int i = 0; i < prefixes.Count; i++)
                {
                    var files = new DirectoryInfo(dir).GetFiles(prefixes[i] + "*.arj");
                    // Archives are processed in case-insensitive name order within each prefix.
                    files = files.OrderBy(p => p.Name.ToUpper()).ToArray();
                    for (int i_inn = 0; i_inn < files.Length; i_inn++)
                    {
                        // блокируем каждый файл, обрабатываем, удаляем в самом конце
                        // дело в том, что может быть конфликт при удалении + блок невозможен найдя файл удалённый соседом
                        if (file_utils.try_block_file(files[i_inn].FullName))
                            internal_extract(files[i_inn].FullName, dir);
                    }
                }
            } catch( Exception e)
            {
                new REvent(e).log();
                // и всё, дальше не падаем, не даём пользоваться при падении функции, только БД
                add_error_stat(dir);
                // One failing archive stops the whole scan, and the directory is paused even
                // though earlier archives were already processed.
                return false;
            }
            return true;
        }
    }
}
