/*
 * A static toolbox of independent helpers that keep no state of their own: string splitting,
 * trimming and padding, file-name checks and cleanup, date formatting and parsing, archive
 * building through the external ARJ program, WinForms message boxes, and substitution of bracketed
 * keys in name templates. The dictionary caches are owned by callers and passed in together with a
 * `cache_dt` timestamp, which the helpers use to empty the cache once per day. `replace_key_st`
 * and `contains_key_st` share the same set of key spellings, so a template that `contains_key_st`
 * accepts is one that `replace_key_st` will rewrite. `StrDisToDateTime` and `DateTimeToStrDis`
 * read and write the same fixed-position "yyyy-MM-ddTHH:mm:ss" layout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace ixvobex
{
    public static class base_utils
    {
        public const string NO_INFO_STR = "<НЕТ ИНФОРМАЦИИ>";

        /// <summary>
        /// Encodes the text with `encoding`, converts the bytes to `dest_enc`, then decodes them
        /// with `dest_enc`. Characters that `dest_enc` cannot hold are handled by that encoding's
        /// fallback. An empty input returns early before any conversion.
        /// </summary>
        public static string convert_str_to_def_enc( string source_st, Encoding encoding, Encoding dest_enc)
        {
            if (source_st.Length == 0)
                return "";
            byte[] src_bytes = encoding.GetBytes( source_st);
            byte[] dest_bytes = Encoding.Convert( encoding, dest_enc, src_bytes);
            char[] dest_chars = new char[ dest_enc.GetCharCount( dest_bytes, 0, dest_bytes.Length)];
            dest_enc.GetChars( dest_bytes, 0, dest_bytes.Length, dest_chars, 0);
            return new string(dest_chars);
        }

        /// <summary>
        /// Throttles repeated strings: a key is accepted again only once 30 minutes have passed
        /// since it was last accepted, and the whole cache is emptied on the first call made on a
        /// new calendar day. Example: a key accepted at 10:00 returns false at 10:20 and true at
        /// 10:31, which also resets its time. The return value tells the caller whether to act on
        /// `add_st`.
        /// </summary>
        public static bool add_cache_str( this SortedDictionary<string,DateTime> internal_cache, string add_st, ref DateTime cache_dt)
        {
            // отмечаем дату обновления этой таблицы
            if( cache_dt == DateTime.MinValue)
                cache_dt = DateTime.Now;
            else if (cache_dt.Date != DateTime.Now.Date)
            {
                // `cache_dt` only changes on the first call or on a day change, so comparing its
                // date with today is what detects that a new day has started.
                internal_cache.Clear();
                cache_dt = DateTime.Now;
            }
            bool b_allow_add = true;
            if( internal_cache.ContainsKey( add_st))
            {
                // проверим возможность обновления
                if (internal_cache[add_st].AddMinutes(30) < DateTime.Now)
                    internal_cache.Remove(add_st);
                else
                    b_allow_add = false;
            }
            if( b_allow_add)
            {
                internal_cache[ add_st] = DateTime.Now;
            }
            return b_allow_add;
        }

        /// <summary>
        /// Accepts each string at most once per calendar day, with no 30-minute expiry; on
        /// acceptance it is appended to `str_list` as well as recorded in the cache. It returns
        /// true only for the first occurrence since the last daily reset.
        /// </summary>
        public static bool add_cache_str_no_time_check( this SortedDictionary<string, DateTime> internal_cache, List<string> str_list, string add_st, ref DateTime cache_dt)
        {
            // отмечаем дату обновления этой таблицы
            if (cache_dt == DateTime.MinValue)
                cache_dt = DateTime.Now;
            else if (cache_dt.Date != DateTime.Now.Date)
            {
                internal_cache.Clear();
                cache_dt = DateTime.Now;
            }
            if (!internal_cache.ContainsKey(add_st))
            {
                str_list.Add( add_st);
                internal_cache[add_st] = DateTime.Now;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same daily reset and 30-minute rule as the boolean overload, but an accepted string is
        /// appended to `str_list` instead of being reported through a return value.
        /// </summary>
        public static void add_cache_str( this SortedDictionary<string, DateTime> internal_cache, List<string> str_list, string add_st, ref DateTime cache_dt)
        {
            // отмечаем дату обновления этой таблицы
            if (cache_dt == DateTime.MinValue)
                cache_dt = DateTime.Now;
            else if (cache_dt.Date != DateTime.Now.Date)
            {
                internal_cache.Clear();
                cache_dt = DateTime.Now;
            }
            bool b_allow_add = true;
            if (internal_cache.ContainsKey(add_st))
            {
                // проверим возможность обновления
                if (internal_cache[add_st].AddMinutes(30) < DateTime.Now)
                    internal_cache.Remove(add_st);
                else
                    b_allow_add = false;
            }
            if (b_allow_add)
            {
                str_list.Add( add_st);
                internal_cache[add_st] = DateTime.Now;
            }
        }

        /// <summary>
        /// Maps null to "" so callers can concatenate or compare without a null check.
        /// </summary>
        public static string get_safe_str_val(string str)
        {
            if (String.IsNullOrEmpty(str))
                return "";
            else
                return str;
        }

        /// <summary>
        /// Splits text into non-empty lines. Characters are gathered until a "\n" ends the chunk (a
        /// "\r\n" ending also ends in "\n"), or until the last character. Each chunk is trimmed of
        /// spaces, tabs and line breaks, and blank chunks are dropped. Example: "a\r\n\r\n b "
        /// gives ["a", "b"]. Null, empty or whitespace-only input gives an empty list.
        /// </summary>
        public static List<string> split_str_for_multy_lines(string st)
        {
            List<string> res = new List<string>();
            char[] remove_chars = { ' ', '\r', '\n', '\t' };
            if (String.IsNullOrWhiteSpace(st))
                return res;
            if (st.Trim(remove_chars) == "")
                return res;
            st = st.Trim(remove_chars);
            string add_st = "";
            for (int i = 0; i < st.Length; i++)
            {
                add_st += st[i];
                if( add_st.EndsWith("\r\n") || add_st.EndsWith("\n") || i == st.Length - 1)
                {
                    if( add_st.Trim( remove_chars)!="")
                        res.Add(add_st.Trim(remove_chars));
                    add_st = "";
                }
            }
            return res;
        }

        /// <summary>
        /// Collects characters from `idx` up to the first whitespace, '.' or ','. Example: ("id
        /// 42.5", 3) returns "42". An `idx` at or past the end gives "".
        /// </summary>
        public static string read_string_from_idx( string st, int idx)
        {
            string res = "";
            for( ; idx<st.Length; idx++)
            {
                char test = st[idx];
                if (Char.IsWhiteSpace(test) || test=='.' || test == ',')
                    break;
                res += test;
            }
            return res;
        }

        /// <summary>
        /// Inverse of `get_safe_str_val`: both null and "" become null.
        /// </summary>
        public static string get_str_null(string str)
        {
            if (String.IsNullOrEmpty(str))
                return null;
            return str;
        }

        public static bool find_list_int(List<int> vec, int val)
        {
            if (vec == null)
                return false;
            for (int i = 0; i < vec.Count; i++ )
            {
                if (vec[i] == val)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces every character that is invalid in a file name with '_'. With
        /// `exclude_macros_brackets` set, '&lt;' and '&gt;' are kept, so bracketed keys such as
        /// those handled by `replace_key_st` survive and can be substituted later.
        /// </summary>
        public static string process_str_for_io( string f_name, bool exclude_macros_brackets = false)
        {
            var chars = Path.GetInvalidFileNameChars();
            for (int i = 0; i < chars.Length; i++)
            {
                if (exclude_macros_brackets &&
                    (chars[i] == '<' || chars[i] == '>'))
                    continue;
                f_name = f_name.Replace(chars[i], '_');
            }
            return f_name;
        }

        /// <summary>
        /// True only for a non-empty string made entirely of characters that `Char.IsDigit`
        /// accepts, which includes non-ASCII Unicode decimal digits. Null and "" give false.
        /// </summary>
        public static bool is_str_num( string str)
        {
            if (!String.IsNullOrEmpty(str))
            {
                for (int i = 0; i < str.Length; i++)
                    if (!Char.IsDigit(str[i]))
                        return false;
                return true;
            }
            return false;
        }

		/// <summary>
		/// Prefixes every line, blank ones included, with `indent` spaces. Only "\r\n" separates
		/// lines, so a lone "\n" stays inside a line. Example: ("a\r\nb", 2) gives "  a\r\n  b".
		/// </summary>
		public static string format_str_indent( string str, int indent)
		{
			string res = "";
			string append_str = "";
			for (int i = 0; i < indent; i++)
				append_str += " ";
			string[] sa = str.Split( new string[] { "\r\n"}, StringSplitOptions.None);
			for( int i = 0; i<sa.Length; i++)
			{
				res += append_str + sa[i];
				if( i<sa.Length - 1)
					res += "\r\n";
			}
			return res;
		}

        /// <summary>
        /// собрать архив из фалов директории
        /// </summary>
        /// <param name="arch_files_dir">каталог с файлами для добавления в архив</param>
        /// <param name="res_arch_name">имя файла арх, либо полное имя</param>
        /// <returns>полное имя созданого архива</returns>
        public static string arch_files_dir( string arch_files_dir, string res_arch_name)
        {
            // The archiver executable is checked before anything else, so a missing ARJ fails with
            // an exception even when `arch_files_dir` is empty.
            string arj_exe_path = CRMyArj.arj_dir;
            if (!File.Exists(arj_exe_path))
                throw new SystemException("Архиватор ARJ не найден!");   

            if (arch_files_dir == "")
                return "";
            // A trailing backslash is needed because the archive path and the source wildcard are
            // built by plain concatenation.
            if (arch_files_dir.Last() != '\\')
                arch_files_dir += "\\";
            string arj_full_name = "";
            // A bare archive name (no directory part) is placed inside the source directory
            // itself; a name that has a directory part is used as given.
            if (Path.GetDirectoryName(res_arch_name) == "")
                arj_full_name = arch_files_dir + res_arch_name;
            else
                arj_full_name = res_arch_name;
            string args = "a -e ";
            args += "\"" + arj_full_name + "\"";
            args += " " + "\"" + arch_files_dir + "*.???\"";      //source directory
            // Deleting any previous archive first means the "a" command builds a new archive
            // rather than adding to an old one. The returned path is not checked for existence
            // after ARJ runs.
            File.Delete(arj_full_name);
            _run_proc( arj_exe_path, args);
            return arj_full_name;
        }

        /// <summary>
        /// Single-source variant: the second argument is passed to ARJ unchanged as the source, and
        /// the target archive is deleted before the run.
        /// </summary>
        public static void arch_file_dir( string source_full_f_path_dir, string res_full_f_path_name)
        {
            string arj_exe_path = CRMyArj.arj_dir;
            if (!File.Exists(arj_exe_path))
                throw new SystemException("Архиватор ARJ не найден!");

            string args = "a -e ";
            args += "\"" + res_full_f_path_name + "\"";
            args += " " + "\"" + source_full_f_path_dir + "\"";      //source directory
            File.Delete(res_full_f_path_name);
            _run_proc(arj_exe_path, args);
        }

        /// <summary>
        /// запускает консольный процесс, дожидается завершения с таймаутом, убивает если таймаут не уложился
        /// </summary>
        /// <param name="exe_path">полное имя исполняемого файла</param>
        /// <param name="args">аргументы команд строки</param>
        public static void _run_proc(string exe_path, string args)
        {
            // The call returns once the process ends or after 3600000 ms (one hour), whichever
            // comes first; a process still running then is killed. The exit code is not inspected.
            Process p = System.Diagnostics.Process.Start(new ProcessStartInfo()
            {
                FileName = exe_path,
                Arguments = args,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            p.WaitForExit( 3600000);
            if( !p.HasExited)
                p.Kill();
        }

        /// <summary>
        /// формат даты/времени
        /// </summary>
        /// <param name="dt">дата/время</param>
        /// <returns>пустая строка либо дата:время</returns>
        public static string date_time_to_string_ai( DateTime dt)
        {
            // A date without a time part is shown as "dd.MM.yyyy" only. Any other time of day adds
            // "HH:mm", and seconds are dropped.
            if (dt == DateTime.MinValue)
                return "";
            if (dt.Date == dt)
                return dt.ToString("dd.MM.yyyy");
            return dt.ToString("dd.MM.yyyy HH:mm");
        }

        public static string date_to_string_ai( DateTime dt)
        {
            if (dt == DateTime.MinValue)
                return "";
            return dt.ToString("dd.MM.yyyy");
        }

        /// <summary>
        /// преобразование даты из строки неопределённого формата к дате
        /// </summary>
        /// <param name="key_date">строка даты</param>
        /// <returns>результирующая дата</returns>
        public static DateTime otch_str_date_to_date(string key_date)
        {
            // Reads fixed positions: year from chars 0-3, month from 5-6, day from 8-9, so the
            // separators can be any character. The time is set to noon local. Input that is
            // non-empty but shorter than 10 characters throws; non-numeric fields make
            // `Int16.Parse` throw.
            if (key_date == "")
                return DateTime.MinValue;
            if (key_date.Length < 10)
                throw new SystemException("Поле ОтчДата неизвестного формата!");
            short year = Int16.Parse(key_date.Substring(0, 4));
            int month = Int16.Parse(key_date.Substring(5, 2));
            int day = Int16.Parse(key_date.Substring(8, 2));
            return new DateTime( year, month, day, 12, 0, 0, 0, DateTimeKind.Local);
        }

        /// <summary>
        /// Получить основную часть дня корректировавшую строку для именования файла
        /// </summary>
        /// <param name="arg">исходная строка</param>
        /// <returns>конечная строка</returns>
        public static string str_to_fname( string arg)
        {
            // Only backslash, slash, colon and double quote are turned into '-'; other characters
            // that are invalid in file names pass through unchanged.
            return arg.Replace("\\", "-").
                       Replace("/", "-").
                       Replace(":", "-").
                       Replace("\"", "-");
        }

        /// <summary>
        /// вывести вопрос для пользователя с ответом ДА/НЕТ 
        /// </summary>
        /// <param name="quest">вопрос</param>
        /// <param name="is_warn">использовать окраску предупредения</param>
        /// <returns>да/нет</returns>
        public static bool ShowUserQuestion(string quest, bool is_warn = false)
        {
            // A warning uses the "Внимание!" caption and icon; otherwise the caption is the
            // application name from `TrGlobal`. Only a Yes answer returns true.
            if (MessageBox.Show(quest,
                is_warn ? "Внимание!" : TrGlobal.GetMainAppNameFull(),
                MessageBoxButtons.YesNo,
                is_warn ? MessageBoxIcon.Warning : MessageBoxIcon.Question) == DialogResult.Yes)
                return true;
            else
                return false;
        }

        /// <summary>
        /// вывести ошибку
        /// </summary>
        /// <param name="err_msg">текст ошибки, шапка "ошибка"</param>
        public static void ShowErrorMessage(string err_msg, string caption = "")
        {
            // An empty `caption` selects the default "Ошибка" title; the three message helpers
            // below follow this same rule.
            if (caption == "")
                MessageBox.Show(err_msg,
                            "Ошибка",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Exclamation);
            else
                MessageBox.Show(err_msg,
                            caption,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Exclamation);
        }

        /// <summary>
        /// вывести информационное сообщение
        /// </summary>
        /// <param name="err_msg">информационное сообщение, шапка "информация"</param>
        public static void ShowInfoMessage(string err_msg, string caption = "")
        {
            if (caption == "")
                MessageBox.Show(err_msg,
                            "Информация",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
            else
                MessageBox.Show(err_msg,
                            caption,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
        }

        /// <summary>
        /// вывести предупреждение
        /// </summary>
        /// <param name="err_msg">текст предупреждения, шапка "внимание!"</param>
        public static void ShowInfoWarnMessage(string err_msg, string caption = "")
        {
            if (caption == "")
                MessageBox.Show(err_msg,
                            "Внимание!",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
            else
                MessageBox.Show(err_msg,
                            caption,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
        }

        /// <summary>
        /// получить имя для файла GUID +- в расширенном виде
        /// </summary>
        /// <returns>новое имя</returns>
        public static string create_file_guid()
        {
            // The default GUID text is 36 characters with four dashes, so the result is 32 hex
            // characters.
            string nt = Guid.NewGuid().ToString();
            string cs_name = "";
            for (int i = 0; i < nt.Length; i++)
                if (nt[i] != '-')
                    cs_name += nt[i];
            return cs_name;
        }

        /// <summary>
        /// проверка строки на соответствие имени файла с точки зрения запрещённых символов
        /// </summary>
        /// <param name="f_name">проверяемая строка</param>
        /// <returns>имя запрещено</returns>
        public static bool check_str_for_contact_names(string f_name)
        {
            // Returns true only when the trimmed text is non-empty and every character is a
            // letter, digit, '-', '_' or space.
            f_name = f_name.Trim();
            if (f_name == "")
                return false;
            for( int i = 0; i < f_name.Length; i++)
            {
                char test = f_name[i];
                if (!Char.IsLetterOrDigit(test) && test != '-' && test != '_' && test != ' ')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Splits on ';', trims each piece and drops empty ones. Example: " a; ;b;" gives ["a",
        /// "b"]. An empty source gives an empty list.
        /// </summary>
        public static void extract_to_list(string source_st, out List<string> out_list)
        {
            out_list = new List<string>();
            string add_st = "";
            for( int i = 0; i<source_st.Length; i++)
            {
                if (source_st[i] != ';')
                    add_st += source_st[i];
                if(source_st[i] == ';' || i == source_st.Length-1)
                {
                    add_st = add_st.Trim();
                    if (add_st != "")
                        out_list.Add(add_st);
                    add_st = "";
                }
            }
        }

        /// <summary>
        /// оборвать строку знаками многоточия
        /// </summary>
        /// <param name="full_str">исходная строка</param>
        /// <param name="limit">ограничения на длину</param>
        /// <returns>конечная строка</returns>
        public static string cut_string_dotted(string full_str, int limit = 70)
        {
            // The cut keeps `limit` - 3 characters and adds "...", so the result is exactly
            // `limit` characters long. Example: a 100-character string with the default 70 gives
            // 67 characters plus "...".
            if (full_str.Length > limit)
            {
                return full_str.Substring(0, limit - 3) + "...";
            }
            return full_str;
        }

        /// <summary>
        /// Ожидание наличия файла
        /// </summary>
        /// <param name="fileName1">Имя файла</param>
        /// <returns>Файл не появился</returns>
        public static bool waitable_file_exists(string fileName1)
        {
            // Checks up to 12 times with a 500 ms pause after each miss, so it waits about 6
            // seconds before returning false. It returns true as soon as the file is seen.
            int trys = 12;
            while (trys-- > 0)
            {
                if (File.Exists(fileName1))
                {
                    return true;
                }
                System.Threading.Thread.Sleep(500);
            }
            return false;
        }

        public static string extract_path(string full_path)
        {
            int split = -1;

            // Finds the last backslash or platform separator.
            for (int i=0; i<full_path.Length; i++)
            {
                if (full_path[i] == '\\' || full_path[i] == Path.DirectorySeparatorChar)
                    split = i;

            }
            // Throws when there is no separator, because split stays -1. For "C:\a\b.txt" it
            // returns "C:\a".
            return full_path.Substring(0, split);
        }

        public static string extract_filename(string full_path)
        {
            int split = -1;

            // Same scan as `extract_path`: everything after the last separator is the file name.
            for (int i = 0; i < full_path.Length; i++)
            {
                if (full_path[i] == '\\' || full_path[i] == Path.DirectorySeparatorChar)
                    split = i;

            }
            // With no separator, split + 1 is 0 and the whole string is returned.
            return full_path.Substring(split + 1);
        }

        /// <summary>
        /// получить некий хэш для цепочки из свойств колонок ListView
        /// необходимо для кэширования состояния представления без записи состояния в реестр/файл
        /// </summary>
        /// <param name="ch">список констант к колонкам ListView</param>
        /// <returns>уникальный для данного набора хэш</returns>
        public static int get_lview_column_header_cache( ListView.ColumnHeaderCollection ch)
        {
            // Width, display index and caption of each column are concatenated with no separator
            // and then hashed. Any change to them almost always changes the result, so it can be
            // compared with a stored value to tell whether the layout has changed.
            string cache = "";
            for( int i = 0; i<ch.Count; i++)
            {
                ColumnHeader new_col = ch[i];
                cache += new_col.Width.ToString() + new_col.DisplayIndex.ToString() + new_col.Text;
            }
            return cache.GetHashCode();
        }

        /// <summary>
        /// Recognises the key spellings that `replace_key_st` handles: "&lt;1#.key&gt;" and
        /// "&lt;2#.key&gt;", plain "&lt;key&gt;", and "&lt;N.key&gt;" for N from 1 to 9. It returns
        /// true on the first one found.
        /// </summary>
        public static bool contains_key_st(string source_st, string key)
        {
            // поиск по имени
            for (int t = 1; t <= 2; t++)
            {
                string key_temp = "";
                key_temp = "<" + t.ToString() + "#." + key + ">";
                if (source_st.IndexOf(key_temp) > -1)
                {
                    return true;
                }
            }
            // поиск по кол-ву нулей
            for (int t = 0; t <= 9; t++)
            {
                string key_temp = "";
                if (t == 0)
                    key_temp = "<" + key + ">";
                else
                    key_temp = "<" + t.ToString() + "." + key + ">";
                if (source_st.IndexOf(key_temp) > -1)
                {
                    return true;  
                }
            }
            return false;
        }

        public static string replace_key_st(string source_st, string key, string val)
        {
            string res = source_st;
            // вариант ключа 36-ричного с погонялом
            for (int t=1; t<=2; t++)
            {
                // For "<t#.key>" the value is parsed as an int and replaced by the result of
                // `RCStrProcessor.int_to_36` called with that number and t. `int.Parse` runs, and
                // throws on non-numeric `val`, only when such a key is present in the text.
                string key_temp = "<" + t.ToString() + "#." + key + ">";
                if (res.IndexOf(key_temp) > -1)
                {
                    string rep_st = RCStrProcessor.int_to_36(int.Parse(val), t);
                    res = res.Replace(key_temp, rep_st);
                }
            }
            // вариант ключа с кол-вом нулей
            for( int t = 0; t <= 9; t++)
            {
                string key_temp = "";
                if (t == 0)
                    key_temp = "<" + key + ">";
                else
                    key_temp = "<" + t.ToString() + "." + key + ">";
                // For "<N.key>" the value is left-padded with zeros to N characters. Example:
                // `val` "7" with "<3.key>" gives "007"; a value already N characters or longer is
                // used unchanged. Plain "<key>" (t = 0) inserts `val` as is.
                string rep_st = val;
                while (rep_st.Length < t)
                    rep_st = "0" + rep_st;
                if (res.IndexOf(key_temp) > -1)
                    res = res.Replace( key_temp, rep_st);
            }
            return res;
        }

        /// <summary>
        /// A backslash is added only when `dir` is non-empty and does not already end with one; an
        /// empty `dir` returns just `f_name`.
        /// </summary>
        public static string add_file_to_dir( string dir, string f_name)
        {
            string res_str = dir;
            if (res_str.Length > 0 && res_str[res_str.Length - 1] != '\\')
                res_str += "\\";
            res_str += f_name;
            return res_str;
        }

        /// <summary>
        /// Combines the CLR version with the runtime description for display or logging.
        /// </summary>
        public static string get_platform_ver()
        {
            return "CLR ver:" + Environment.Version.ToString() +
                   ", Framework ver:" + RuntimeInformation.FrameworkDescription;
        }

        public static bool check_str_for_object_names(string f_name)
        {
            // Like `check_str_for_contact_names`, but it also allows '(', ')', '.' and '№'; the
            // name is trimmed first, and an empty result gives false.
            f_name = f_name.Trim();
            if (f_name == "")
                return false;
            for (int i = 0; i < f_name.Length; i++)
            {
                char test = f_name[i];
                if (!Char.IsLetterOrDigit(test) && test != '-' &&
                    test != '(' && test != ')' &&
                    test != '.' && test != '№' &&
                    test != ' ' && test != '_')
                    {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// преобразовать код/тип документа в строку
        /// </summary>
        /// <param name="dt">код типа доумента</param>
        /// <returns>строка с описанием типа документа</returns>
        public static string EDocType_to_str( EDocType dt)
        {
            // Each comparison runs independently, so the last one that matches sets the text. Any
            // type not listed falls back to `NO_INFO_STR`.
            string ret = NO_INFO_STR;
            if (dt == EDocType.DOC_TYPE_KLICO_G_REP)
                ret = "КЛИКО отчет головной";
            if (dt == EDocType.DOC_TYPE_KLICO_K_REP)
                ret = "КЛИКО отчет сводный";
            if (dt == EDocType.DOC_TYPE_KLICO_IES1)
                ret = "Квитанция ИЭС1";
            if (dt == EDocType.DOC_TYPE_KLICO_IES2)
                ret = "Квитанция ИЭС2";
            if (dt == EDocType.DOC_TYPE_KLICO_XML_REP)
                ret = "Исходящий отчёт XML";
            if (dt == EDocType.DOC_TYPE_TK_KVIT)
                ret = "Квитанция Tkvit";
            if (dt == EDocType.DOC_TYPE_TRANSP_FILE)
                ret = "Файл транспортного конверта";
            if (dt == EDocType.DOC_TYPE_BASE_REPORT)
                ret = "Отчет (неопр.типа)";
            return ret;
        }

        public static string GetStRexDelivStatus( ERexDelivStatus ds, bool is_p5)
        {
            // `is_p5` changes only the wording of the accepted status; an error reads the same
            // either way. Any status other than error or OK, including not set, gives "".
            if (ds == ERexDelivStatus.DOC_REX_DLV_NOT_SET)
                return "";
            if (is_p5)
            {
                if (ds == ERexDelivStatus.DOC_REX_DLV_ERROR)
                    return "Ошибка";
                if (ds == ERexDelivStatus.DOC_REX_DLV_OK)
                    return "Принят";
            }
            else 
            {
                if (ds == ERexDelivStatus.DOC_REX_DLV_ERROR)
                    return "Ошибка";
                if (ds == ERexDelivStatus.DOC_REX_DLV_OK)
                    return "Конверт принят";
            }
            return "";
        }

        public static string verba_extract_serie_from_sgn_key( string str)
        {
            // Signing keys need at least 12 characters. The series is characters 4-9 and the
            // subscriber number (see `verba_extract_abnum_from_sgn_key`) is characters 0-3.
            // Example: "1234567890AB" gives series "567890" and number "1234". Shorter input gives
            // "".
            if (str.Length < 12)
                return "";
            return str.Substring(4, 6);
        }

        /// <summary>
        /// Encryption keys use the same positions as signing keys but need only 10 characters.
        /// </summary>
        public static string verba_extract_serie_from_en_key(string str)
        {
            if (str.Length < 10)
                return "";
            return str.Substring(4, 6);
        }

        public static string verba_extract_abnum_from_en_key(string str)
        {
            if (str.Length < 10)
                return "";
            return str.Substring(0, 4);
        }

        public static string verba_extract_abnum_from_sgn_key(string str)
        {
            if (str.Length < 12)
                return "";
            return str.Substring(0, 4);
        }

        /// <summary>
        /// Fills a new list with a fixed set of seven code strings, in the order written.
        /// </summary>
        public static void get_all_okud_list( out List<string> codes)
        {
            codes = new List<string>();
            codes.Add( "0234900");
            codes.Add( "0123400");
            codes.Add( "0523520");
            codes.Add( "0523523");
            codes.Add( "0236346");
            codes.Add( "0634640");
            codes.Add( "0463260");
            
        }

        public static string GetFileAsBase64Str(string sfile)
        {
            // Reads the whole file into a buffer sized from `FileInfo.Length` (cast to int), then
            // returns its Base64 text.
            var fil = new FileInfo(sfile);
            var fis = fil.OpenRead();
            int dlen = (int)fil.Length;
            byte[] bytes = new byte[dlen];
            fis.Read(bytes, 0, dlen);
            fis.Close();
            return Convert.ToBase64String(bytes);
        }

        public static DateTime StrDisToDateTime(string sdt)
        {
            // Reads fixed positions of the "yyyy-MM-ddTHH:mm:ss" layout written by
            // `DateTimeToStrDis`: year 0-3, month 5-6, day 8-9, hour 11-12, minute 14-15, second
            // 17-18. Anything after character 18, such as fractions or a zone, is ignored, and the
            // result's Kind is Unspecified.
            return new DateTime(Convert.ToInt32( sdt.Substring(0, 4)),
                                Convert.ToInt32(sdt.Substring(5, 2)),
                                Convert.ToInt32(sdt.Substring(8, 2)),
                                Convert.ToInt32(sdt.Substring(11, 2)),
                                Convert.ToInt32(sdt.Substring(14, 2)),
                                Convert.ToInt32(sdt.Substring(17, 2)));
        }

        public static string DateTimeToStrDis(DateTime dt)
        {
            // Each part is zero-padded by hand to a fixed width (four digits for the year, two for
            // the rest), so the result always has the same layout. Example: 9:05:07 on any day is
            // written as "...T09:05:07".
            int iy = dt.Year;
            int im = dt.Month;
            int id = dt.Day;
            int ih= dt.Hour;
            int i = dt.Minute;
            int s = dt.Second;
            string sy = iy.ToString();
            while (sy.Length < 4)
                sy = "0" + sy;
            string sm = im.ToString();
            while (sm.Length < 2)
            sm = "0" + sm;
            string sd = id.ToString();
            while (sd.Length < 2)
                sd = "0" + sd;
            string sh = ih.ToString();
            while (sh.Length < 2)
                sh = "0" + sh;
            string si = i.ToString();
            while (si.Length < 2)
                si = "0" + si;
            string ss = s.ToString();
            while (ss.Length < 2)
                ss = "0" + ss;
            return sy + "-" + sm + "-" + sd + "T" + sh + ":" + si + ":" + ss;

        }

    }
}
