/*
 * Provides static file-system helpers: listing files and folders newest-first, normalising and
 * splitting paths, reading XML or HTML text with an encoding chosen from the file header, matching
 * names against wildcard masks, and deleting, moving, copying or zipping files with retries and
 * pauses. The mask searches split a full mask into a folder and a short mask, optionally expanding
 * one wildcard folder level, then list the matching files. They can invert the match and drop
 * excluded paths, and in exclusive mode they keep only files that try_block_file can open with no
 * sharing. The copy and move helpers first clear the destination through
 * waitable_del_file_blocking, then retry with one-second sleeps and log through REvent on the last
 * failure. The class has no fields, so calls share nothing but the file system.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Security.Cryptography;

using ICSharpCode.SharpZipLib.Zip;

namespace ixvobex
{
    public class file_utils
    {
        /// <summary>
        /// Returns full paths of matching subfolders, newest creation time first, at most max_count
        /// of them. The list is sorted ascending and then read from its end, so with 5 folders and
        /// max_count 3 the result holds sorted indices 4, 3 and 2, in that order. A max_count of 0
        /// gives an empty array.
        /// </summary>
        public static string[] get_directoryes_in_folder_by_cr_date(string dir_path, string search_pattern, SearchOption s_options, int max_count = 2000)
        {
            string[] mas = new string[0];
            DirectoryInfo info = new DirectoryInfo(dir_path);
            // The OrderBy is ascending by CreationTime. The copy loop below walks backwards to get
            // newest-first.
            DirectoryInfo[] di_arr = info.GetDirectories(search_pattern, s_options).OrderBy(p => p.CreationTime).ToArray();
            if (di_arr == null) return mas;
            if (di_arr.Length == 0) return mas;
            int ord_arr_length = di_arr.Length;
            if (ord_arr_length > max_count)
                ord_arr_length = max_count;
            int start_index = di_arr.Length - 1;
            mas = new string[ord_arr_length];
            for (int j = 0; j < ord_arr_length; j++)
            {
                // start_index is the newest entry. Subtracting j steps back one folder per slot
                // until the capped length is filled.
                mas[j] = di_arr[start_index - j].FullName;
            }
            return mas;
        }
        /// <summary>
        /// Trims the value and appends a trailing separator in the style the path already uses.
        /// "C:\data" becomes "C:\data\" and "/var/log" becomes "/var/log/". A value with both kinds
        /// of separator, or with none such as "data", comes back unchanged. With adjust_by_nulls,
        /// the text "&lt;null&gt;" in any case counts as empty and yields "".
        /// </summary>
        public static string get_normalized_wnd_unix_dir_prefix(string res, bool adjust_by_nulls = false)
        {
            res = res.Trim();
            if (adjust_by_nulls)
                if (res.ToLower() == "<null>") res = "";
            if (string.IsNullOrEmpty(res)) return "";
            // A path that already ends with either separator is returned as is, so calling this
            // twice adds nothing.
            if (res.EndsWith(@"\") || res.EndsWith(@"/")) return res;
            // Only a pure backslash path gets a backslash, and the next branch covers a pure
            // forward-slash path. Mixed paths fall through to the plain return.
            if (res.Contains(@"\")
                && res.Contains(@"/") == false)
            {
                return res + "\\";
            }
            else if (res.Contains(@"\") == false
                && res.Contains(@"/"))
            {
                return res + "/";
            }
            return res;
        }
        /// <summary>
        /// Works like the folder listing above, for files. With SearchOption.AllDirectories, files
        /// from every subfolder are ranked together by creation time before the cap is applied.
        /// </summary>
        public static string[] get_files_in_folder_by_cr_date(string dir_path, string search_pattern, SearchOption s_options, int max_count = 2000)
        {
            string[] mas = new string[0];
            DirectoryInfo info = new DirectoryInfo(dir_path);
            FileInfo[] fi_arr = info.GetFiles(search_pattern, s_options).OrderBy(p => p.CreationTime).ToArray();
            if (fi_arr == null) return mas;
            if (fi_arr.Length == 0) return mas;
            int ord_arr_length = fi_arr.Length;
            if (ord_arr_length > max_count)
                ord_arr_length = max_count;
            int start_index = fi_arr.Length - 1;
            mas = new string[ord_arr_length];
            for (int j = 0; j < ord_arr_length; j++)
            {
                mas[j] = fi_arr[start_index - j].FullName;
            }
            return mas;
        }
        /// <summary>
        /// Recursively deletes subfolders of source_dir whose upper-cased names start with the
        /// upper-cased prefix plus a "yyyy_MM_dd_" date between days_left_older and days_left_older
        /// + 99 days back. With days_left_older 7, a folder dated 7 or 106 days back is deleted.
        /// Folders dated 6 or 107 days back are kept, as are names without the trailing underscore
        /// after the date.
        /// </summary>
        public static void clear_subfolder_older(string source_dir, int days_left_older,
            string prefix, out string err_msg)
        {
            err_msg = "";
            List<string> dirs_for_del = new List<string>();
            // Builds 100 candidate name prefixes, one per day, so only folders dated inside this
            // 100-day window are ever matched.
            for (int j = 0; j < 100; j++)
            {
                DateTime dt_check_log = DateTime.Now;
                // The offset grows with j: j = 0 gives days_left_older days back and j = 99 gives
                // days_left_older + 99.
                dt_check_log = dt_check_log.AddDays(-days_left_older - j);
                dirs_for_del.Add(prefix.ToUpper() + dt_check_log.ToString("yyyy_MM_dd_"));
            }
            // Errors do not escape. The first failure ends the loop, leaves later folders
            // untouched and puts the source folder and exception text into err_msg.
            try
            {
                // A missing source folder is not an error: the method returns with err_msg still
                // empty.
                if (Directory.Exists(source_dir) == false) return;
                DirectoryInfo dif = new DirectoryInfo(source_dir);
                DirectoryInfo[] dir_arr = dif.GetDirectories();
                if (dir_arr == null) return;
                for (int j = 0; j < dir_arr.Length; j++)
                {
                    string logDir = dir_arr[j].Name.ToUpper();
                    if (logDir == ".") continue;
                    if (logDir == "..") continue;
                    bool need_safe = false;
                    for (int i = 0; i < dirs_for_del.Count; i++)
                    {
                        // IndexOf == 0 requires the date prefix at the very start of the folder
                        // name. need_safe set to true marks the folder for deletion.
                        if (logDir.IndexOf(dirs_for_del[i]) == 0)
                        {
                            need_safe = true;
                            break;
                        }
                    }
                    if (need_safe)
                    {
                        // The true flag deletes the folder together with all its contents.
                        Directory.Delete(dir_arr[j].FullName, true);
                    }
                }
            }
            catch (Exception exc)
            {
                err_msg = "Ошибка при очистке временной папки " + source_dir + "\r\n" + exc.Message;
            }
        }
        /// <summary>
        /// Reads the file once with the library's own detection to look at the header. It then
        /// reads it again with UTF-8 when the XML declaration names utf-8, and with
        /// Encoding.Default otherwise. A header such as &lt;?xml version="1.0"
        /// encoding="UTF-8"?&gt; lower-cases to contain encoding="utf-8" and takes the UTF-8 path.
        /// A declaration like encoding='utf-8', with single quotes, falls through to
        /// Encoding.Default.
        /// </summary>
        public static string read_xml_file_to_string(string full_f_path)
        {
            string text = File.ReadAllText(full_f_path);
            int det_len = 100;
            // An empty file returns "" before any substring work.
            if (text.Length == 0) return "";
            // Files shorter than 100 characters are inspected whole, which keeps Substring in
            // range.
            if (text.Length < det_len) det_len = text.Length;
            string ex_line = text.Substring(0, det_len);
            // The header check needs "?>" within the first 100 characters and after position 0.
            // Otherwise no declaration is assumed.
            if (ex_line.IndexOf("?>") > 0)
            {
                int ind = ex_line.IndexOf("?>"); //> 0 - найден конец "шапки"
                // Only the text before "?>" is searched, and it is lower-cased, so "UTF-8" and
                // "utf-8" both match.
                ex_line = ex_line.Substring(0, ind).ToLower();
                if (ex_line.IndexOf("encoding=\"utf-8\"") > 0 || ex_line.IndexOf("encoding = \"utf-8\"") > 0)
                {
                    return File.ReadAllText(full_f_path, Encoding.UTF8);
                }
            }
            // Used when there is no declaration or it names another encoding.
            return File.ReadAllText(full_f_path, Encoding.Default);
        }
        /// <summary>
        /// Picks the decoding by extension. ".xml" uses the declaration check from
        /// read_xml_file_to_string and ".html" looks for a utf-8 charset in the first 200
        /// characters. Any other extension, ".htm" included, gets a plain File.ReadAllText.
        /// </summary>
        public static string read_xml_or_html_file_to_string(string full_f_path)
        {
            string extens = Path.GetExtension(full_f_path).ToLower();
            if (extens == ".xml")
            {
                string text = File.ReadAllText(full_f_path);
                int det_len = 100;
                if (text.Length == 0) return "";
                if (text.Length < det_len) det_len = text.Length;
                string ex_line = text.Substring(0, det_len);
                if (ex_line.IndexOf("?>") > 0)
                {
                    int ind = ex_line.IndexOf("?>"); //> 0 - найден конец "шапки"
                    ex_line = ex_line.Substring(0, ind).ToLower();
                    if (ex_line.IndexOf("encoding=\"utf-8\"") > 0 || ex_line.IndexOf("encoding = \"utf-8\"") > 0)
                    {
                        return File.ReadAllText(full_f_path, Encoding.UTF8);
                    }
                }
                return File.ReadAllText(full_f_path, Encoding.Default);
            }
            if (extens == ".html")
            {
                string text = File.ReadAllText(full_f_path);
                int det_len = 200;
                if (text.Length == 0) return "";
                string ex_line = "";
                // Texts of 200 characters or fewer are inspected whole, so Substring never runs
                // past the end.
                if (text.Length > det_len)
                {
                    ex_line = text.Substring(0, det_len);
                }
                else ex_line = text;
                // Only these three quoted spellings pick UTF-8. A page declaring charset=utf-8
                // without quotes, or "Utf-8", is read with Encoding.Default.
                if (ex_line.IndexOf("charset=\"utf-8\"") > 0 
                    || ex_line.IndexOf("charset=\"UTF-8\"") > 0
                    || ex_line.IndexOf("charset = \"utf-8\"") > 0)
                {
                    return File.ReadAllText(full_f_path, Encoding.UTF8);
                }
                return File.ReadAllText(full_f_path, Encoding.Default);
            }
            // Without an explicit encoding, File.ReadAllText honours a byte order mark and
            // otherwise decodes as UTF-8.
            return File.ReadAllText(full_f_path);
        }
        /// <summary>
        /// Deletes the file and then blocks the calling thread for 300 ms. File.Delete raises no
        /// error when the file itself does not exist.
        /// </summary>
        public static void del_file_delay(string full_f_path)
        {
            File.Delete(full_f_path);
            System.Threading.Thread.Sleep(300);
        }
        /// <summary>
        /// Reports whether the path holds a &lt;...&gt; macro containing yyyy, MM or dd,
        /// case-sensitive. For each '&lt;' it checks every later '&gt;', not just the nearest one.
        /// So "D:\logs\&lt;yyyy_MM&gt;\" gives true, "&lt;name&gt;" gives false, and "&lt;mm&gt;"
        /// gives false because the check is case-sensitive.
        /// </summary>
        public static bool contains_date_macroses(string dir_path)
        {
            for (int j = 0; j < dir_path.Length; j++)
            {
                if (dir_path[j] == '<')
                {
                    for (int i = j + 1; i < dir_path.Length; i++)
                    {
                        if (dir_path[i] == '>')
                        {
                            // The candidate macro includes both angle brackets, e.g. "<dd>" from j
                            // at '<' through i at '>'.
                            string mac = dir_path.Substring(j, i - j + 1);
                            if (mac.Contains("yyyy")
                                || mac.Contains("MM") 
                                || mac.Contains("dd"))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Returns the file length in bytes, or 0 when reading it fails, so a missing file and an
        /// empty file both give 0. gen_evt_on_exc logs the caught exception. gen_warn_on_zero logs
        /// a warning naming the file when its size is zero.
        /// </summary>
        public static long get_file_size(string full_f_path, bool gen_evt_on_exc = true, bool gen_warn_on_zero = false)
        {
            long res = 0;
            try
            {
                res = new FileInfo(full_f_path).Length;
                // The warning needs both a zero length and the flag. The non-short-circuit & gives
                // the same result here because both sides are plain bools.
                if (res == 0 & gen_warn_on_zero)
                {
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                        Path.GetFileName(full_f_path) + " файл исключен из дальнейшей обработки по причине нулевого размера!",
                        Path.GetFileName(full_f_path) + " файл исключен из дальнейшей обработки по причине нулевого размера!\r\n" 
                        + "Удалите файл - " + full_f_path + " чтобы данное сообщение не попадало в журнал - либо замените на правильный!").
                        log();
                }
            }
            catch (Exception exc)
            {
                if (gen_evt_on_exc)
                    new REvent(exc).log();
            }
            return res;
        }
        /// <summary>
        /// Returns the last backslash-separated component after dropping one trailing backslash.
        /// "C:\a\b\" gives "b". "C:" and "\b" give "" because the backslash must sit after position
        /// 0. Forward slashes are not treated as separators.
        /// </summary>
        public static string get_dir_name_right(string full_dir_path)
        {
            if (string.IsNullOrEmpty(full_dir_path)) return "";
            if (full_dir_path.EndsWith(@"\"))
            {
                full_dir_path = full_dir_path.Remove(full_dir_path.Length - 1);
            }
            int last_inedex = full_dir_path.LastIndexOf('\\');
            if (last_inedex > 0 && last_inedex < full_dir_path.Length - 1)
                return full_dir_path.Substring(last_inedex + 1);
            return "";
        }
        /// <summary>
        /// Takes the text after the last slash or backslash. If that segment is empty or has no
        /// dot, the whole trimmed input is taken to be a folder and returned. Otherwise the segment
        /// is treated as a file name and its parent is returned. So "C:\in\a.xml" gives "C:\in",
        /// while "C:\in\sub" and "C:\in\" come back unchanged. A folder name containing a dot is
        /// treated as a file.
        /// </summary>
        public static string get_directory_name(string st_path)
        {
            st_path = st_path.Trim();
            string res = "";
            for (int i = st_path.Length - 1; i >= 0; i--)
            {
                if (st_path[i] == '\\' || st_path[i] == '/')
                    break;
                // Builds the last segment right to left, one character at a time, until a
                // separator is met.
                res = st_path[i] + res;
            }
            if (res.Length == 0 || res.Contains(".") == false) return st_path;
            return Path.GetDirectoryName(st_path);
        }
        /// <summary>
        /// Appends a backslash unless the path already ends with either separator. Null or empty
        /// input gives "".
        /// </summary>
        public static string complete_dir_path(string st_path)
        {
            if (string.IsNullOrEmpty(st_path)) return "";
            if (st_path.Last() != '\\' && st_path.Last() != '/')
                return st_path + @"\";
            return st_path;
        }
        /// <summary>
        /// Appends a backslash when the last segment looks like a folder, meaning it has neither a
        /// dot nor a '*'. "C:\in\sub" becomes "C:\in\sub\", while "C:\in\*.xml" and "C:\in\a.txt"
        /// are left alone. A path ending in '/' or '\' yields an empty segment and is not changed.
        /// </summary>
        public static string complete_if_directory_name(string st_path)
        {
            st_path = st_path.Trim();
            string res = "";
            for (int i = st_path.Length - 1; i >= 0; i--)
            {
                if (st_path[i] == '\\' || st_path[i] == '/')
                    break;
                res = st_path[i] + res;
            }
            if (res.Length > 0 && res.Contains(".") == false && res.Contains("*") == false
                && st_path.Length > 0 && st_path[st_path.Length - 1] != '\\')
            {
                st_path += @"\";
            }
            return st_path;
        }
        /// <summary>
        /// Lists top-level files for the short mask. Any exception is swallowed: its message is
        /// handed to a new REventTraceDisk and an empty array is returned, so callers never see
        /// null from this method.
        /// </summary>
        public static string[] get_files_safely(string dir, string short_mask)
        {
            string[] mas = null;
            try
            {
                mas = Directory.GetFiles(dir, short_mask, SearchOption.TopDirectoryOnly);
            }
            catch (System.Exception exc)
            {
                new REventTraceDisk(exc.Message);
                mas = new string[0];
            }

            return mas;
        }
        /// <summary>
        /// Searches one folder for a full mask such as "C:\in\*.xml", split at its last backslash.
        /// When iter_pos is 0 the listing goes through get_files_safely, so errors give an empty
        /// result. Other values call Directory.GetFiles directly, so its exceptions propagate. A
        /// missing folder gives an empty array. A mask without a backslash throws from
        /// split_long_mask_for_short.
        /// </summary>
        public static void search_files_by_full_mask(int iter_pos, bool exclusive, out string[] mas, string mask, int first_limit = -1,
            string[] exclude_files = null, bool inversion_mask_flag = false
            )
        {
            mas = new string[0];
            string dir = "";
            string short_mask = "";

            split_long_mask_for_short(mask, out dir, out short_mask);
            if (Directory.Exists(dir))
            {
                string[] mas1 = new string[0];
                int j = 0;
                if (iter_pos == 0)
                {
                    mas1 = get_files_safely(dir, short_mask);
                }
                else
                    mas1 = Directory.GetFiles(dir, short_mask, SearchOption.TopDirectoryOnly);
                // Inversion returns the folder's files that do NOT match the short mask. With
                // a.xml, b.txt and c.xml and the mask "*.xml", the result is only b.txt.
                if (inversion_mask_flag)
                {
                    List<string> acc_lst = new List<string>();
                    if (mas1 != null)
                        for (int i = 0; i < mas1.Length; i++)
                        {
                            acc_lst.Add(mas1[i]);
                        }
                    if (acc_lst.Count > 0)
                        acc_lst.Sort();

                    string[] mas2 = new string[0];
                    if (iter_pos == 0)
                    {
                        mas2 = get_files_safely(dir, @"*");
                    }
                    else
                        mas2 = Directory.GetFiles(dir, @"*", SearchOption.TopDirectoryOnly);
                    // The array is sized for every file and then trimmed to index3 kept entries.
                    // When nothing is kept, it is replaced by an empty array.
                    mas1 = new string[mas2.Length];

                    int index3 = 0;
                    for (int i = 0; i < mas2.Length; i++)
                    {
                        string golM = mas2[i];
                        bool take_flag = true;
                        if (acc_lst.Count > 0 && acc_lst.BinarySearch(golM) >= 0)
                        {
                            take_flag = false;
                        }
                        if (take_flag)
                        {
                            mas1[index3++] = mas2[i];
                        }
                    }
                    if (index3 > 0)
                    {
                        if (index3 != mas2.Length)
                            Array.Resize(ref mas1, index3);
                    }
                    else
                        mas1 = new string[0];
                }
                // mas gets one slot per candidate and j counts the slots filled. Excluded or
                // unlockable files leave gaps that the final Resize cuts off.
                mas = new string[mas1.Length];
                if (mas1.Length > 0)
                {
                    for (int i = 0; i < mas1.Length; i++)
                    {
                        bool exc_file = false;
                        if (exclude_files != null)
                        {
                            for (int k = 0; k < exclude_files.Length; k++)
                            {
                                // Exclusion is exact, case-sensitive string equality with the full
                                // path as GetFiles returned it, so a differently spelled path is
                                // not excluded.
                                if (exclude_files[k] == mas1[i])
                                {
                                    exc_file = true;
                                    break;
                                }
                            }
                        }
                        if (exc_file)
                            continue;
                        if (exclusive)
                        {
                            // try_block_file may retry for up to 6 seconds per file, so locked
                            // files can slow the search considerably. Files it cannot open in time
                            // are dropped.
                            if (try_block_file(mas1[i], 6))
                                mas[j++] = mas1[i];
                        }
                        else
                        {
                            mas[j++] = mas1[i];
                        }
                    }
                }
                // Shrinks the result to the j entries actually kept, giving an empty array when
                // none were.
                Array.Resize(ref mas, j);
            }
        }

        /// <summary>
        /// Shortcut for a non-exclusive search with no exclusions or inversion. It goes through the
        /// v2 search, so one wildcard folder level such as "C:\in\day_*\*.xml" is supported.
        /// </summary>
        public static string[] search_files_mask_light(string full_mask)
        {
            string[] mas = new string[0];
            search_files_by_full_mask_v2(0, false, out mas, full_mask);
            return mas;
        }

        /// <summary>
        /// Works like search_files_by_full_mask, with one addition. When the mask has a wildcard
        /// folder segment, such as "C:\in\day_*\*.xml", every folder matching "day_*" under
        /// "C:\in\" is searched with "*.xml". Results from all folders are collected in
        /// long_name_mas, in folder order. When nothing is found the out array stays empty.
        /// </summary>
        public static void search_files_by_full_mask_v2(int iter_pos, bool exclusive, out string[] mas, string mask, int first_limit = -1,
            string[] exclude_files = null, bool inversion_mask_flag = false
            )
        {
            mas = new string[0];
            string short_mask = "";
            List<string> dirs = new List<string>();
            List<string> long_name_mas = new List<string>();
            // Without a wildcard folder segment, the mask is split at its last backslash into a
            // single folder, as in the older search.
            if (have_dir_search_mask(mask))
            {
                file_utils.split_long_mask_for_short_and_dirs(mask, out dirs, out short_mask);
            }
            else
            {
                string dir;
                split_long_mask_for_short(mask, out dir, out short_mask);
                dirs.Add(dir);
            }
            foreach (string sub_dir in dirs)
            {
                // Folders that do not exist are skipped rather than reported, so a mask with a
                // missing folder just contributes nothing.
                if (Directory.Exists(sub_dir))
                {
                    string[] mas1 = new string[0];
                    if (iter_pos == 0)
                    {
                        mas1 = get_files_safely(sub_dir, short_mask);
                    }
                    else
                        mas1 = Directory.GetFiles(sub_dir, short_mask, SearchOption.TopDirectoryOnly);
                    // Inverts the match within this folder only. The excluded set is rebuilt per
                    // folder, so names are compared only against the same folder's listing.
                    if (inversion_mask_flag)
                    {
                        List<string> acc_lst = new List<string>();
                        if (mas1 != null)
                            for (int i = 0; i < mas1.Length; i++)
                            {
                                acc_lst.Add(mas1[i]);
                            }
                        if (acc_lst.Count > 0)
                            acc_lst.Sort();

                        string[] mas2 = new string[0];
                        if (iter_pos == 0)
                        {
                            mas2 = get_files_safely(sub_dir, @"*");
                        }
                        else
                            mas2 = Directory.GetFiles(sub_dir, @"*", SearchOption.TopDirectoryOnly);
                        mas1 = new string[mas2.Length];

                        int index3 = 0;
                        for (int i = 0; i < mas2.Length; i++)
                        {
                            string golM = mas2[i];
                            bool take_flag = true;
                            if (acc_lst.Count > 0 && acc_lst.BinarySearch(golM) >= 0)
                            {
                                take_flag = false;
                            }
                            if (take_flag)
                            {
                                mas1[index3++] = mas2[i];
                            }
                        }
                        if (index3 > 0)
                        {
                            if (index3 != mas2.Length)
                                Array.Resize(ref mas1, index3);
                        }
                        else
                            mas1 = new string[0];
                    }
                    //далее основные действия - блокирование, определение выходных данных
                    for (int i = 0; i < mas1.Length; i++)
                    {
                        bool exc_file = false;
                        if (exclude_files != null)
                        {
                            for (int k = 0; k < exclude_files.Length; k++)
                            {
                                if (exclude_files[k] == mas1[i])
                                {
                                    exc_file = true;
                                    break;
                                }
                            }
                        }
                        if (exc_file)
                            continue;
                        // In exclusive mode, a file enters the result only after try_block_file
                        // opens it with no sharing within 6 attempts.
                        if (exclusive)
                        {
                            if (try_block_file(mas1[i], 6))
                                long_name_mas.Add(mas1[i]);
                        }
                        else
                        {
                            long_name_mas.Add(mas1[i]);
                        }
                    }
                }
            }
            if (long_name_mas.Count > 0) mas = long_name_mas.ToArray();
        }
        /// <summary>
        /// Scans the backslashes, keeping the first in try_index and the last two in ind1 and ind2,
        /// and cuts out the segment between those last two. It returns true only when the mask has
        /// at least three backslashes, that segment is non-empty with '*' or '?', and something
        /// follows the last backslash. For "C:\in\day_*\*.xml" the backslashes sit at 2, 5 and 11,
        /// and the segment is "day_*". "C:\day_*\*.xml" has only two backslashes, so try_index
        /// equals ind1 and the result is false.
        /// </summary>
        protected static bool get_ind1_ind2_dir_search_mask(string mask, out int ind1, out int ind2,
            out string search_dir_mask
            )
        {
            int try_index = -1;
            search_dir_mask = "";
            ind1 = -1; ind2 = -1;
            for (int i = 0; i < mask.Length; i++)
            {
                if (mask[i] == '\\')
                {
                    if (try_index == -1) try_index = i;
                    if (ind1 == -1)
                    {
                        ind1 = i;
                    }
                    else if (ind2 == -1)
                    {
                        ind2 = i;
                    }
                    else
                    {
                        // After the second backslash the pair slides forward, so ind1 and ind2
                        // always end as the last two backslash positions.
                        ind1 = ind2;
                        ind2 = i;
                    }
                }
            }
            if (ind1 > -1 && ind2 > -1)
            {
                if (try_index < ind1 && try_index < ind2)
                {
                    // ind2 - ind1 > 1 rejects an empty segment such as "\\". The ind2 bound
                    // requires a file mask after the last backslash.
                    if (ind2 - ind1 > 1 && ind2 < mask.Length - 1)
                    {

                        search_dir_mask = mask.Substring(ind1 + 1, ind2 - ind1 - 1);
                        if (search_dir_mask.Contains(@"*") || search_dir_mask.Contains(@"?"))
                            return true;
                    }

                }
            }
            return false;
        }
        /// <summary>
        /// True when the mask has a wildcard folder segment as defined by
        /// get_ind1_ind2_dir_search_mask. The positions and segment it finds are discarded.
        /// </summary>
        public static bool have_dir_search_mask(string mask)
        {
            int ind1 = -1; int ind2 = -1;
            string search_dir_mask = "";
            return get_ind1_ind2_dir_search_mask(mask, out  ind1, out  ind2,
                out  search_dir_mask);
        }
        /// <summary>
        /// Splits at the last backslash. dir keeps the trailing backslash and short_mask holds the
        /// rest: "C:\in\*.xml" gives "C:\in\" and "*.xml". Forward slashes are not split on, and a
        /// mask without any backslash throws RexBaseException.
        /// </summary>
        public static void split_long_mask_for_short(string mask, out string dir, out string short_mask)
        {
            int index = -1;
            for (int i = 0; i < mask.Length; i++)
            {
                if (mask[i] == '\\')
                    index = i;
            }

            if (index < 0)
                throw new RexBaseException("В маске должен быть указан путь!", true, false);

            dir = mask.Substring(0, (int)index + 1);
            short_mask = mask.Substring((int)index + 1);
        }
        /// <summary>
        /// Expands the wildcard folder segment into real folders. For "C:\in\day_*\*.xml" it lists
        /// top-level folders of "C:\in\" matching "day_*" and sets short_mask to "*.xml". When the
        /// mask has no such segment, dirs_found stays empty and short_mask stays "".
        /// </summary>
        public static void split_long_mask_for_short_and_dirs(string mask, out List<string> dirs_found, out string short_mask)
        {
            dirs_found = new List<string>();
            short_mask = "";
            int ind1 = -1; int ind2 = -1;
            string search_dir_mask = "";
            if (get_ind1_ind2_dir_search_mask(mask, out  ind1, out  ind2,
                out  search_dir_mask
                ))
            {
                short_mask = mask.Substring(ind2 + 1);
                //уже точно будем реализовывать маску на папках. 
                string[] find_dirs = Directory.GetDirectories(mask.Substring(0, ind1 + 1), search_dir_mask);
                if (find_dirs.Length > 0)
                {
                    dirs_found = find_dirs.ToList<string>();
                }
            }
        }
        /// <summary>
        /// Matches only the file-name part of arg against a wildcard mask. A '^' is prefixed when
        /// the mask is longer than one character and does not begin with '*', so "a*.xml" becomes
        /// the regex "^a.*?\.xml$" and matches "C:\in\a1.xml" but not "ba1.xml". A one-character
        /// mask gets no '^', so "a" matches any name ending in "a".
        /// </summary>
        public static bool is_in_mask(string mask, string arg)
        {
            if (mask.Length > 1)
            {
                if (mask[0] != '*') mask = "^" + mask;
            }
            arg = get_short_f_name(arg);
            return _IsLike(mask, arg);
        }
        /// <summary>
        /// Returns everything before the last backslash or platform separator, without that
        /// separator. "C:\in\a.xml" gives "C:\in", and a bare name gives "".
        /// </summary>
        public static string get_path(string full_f_name)
        {
            int ind = -1;
            for (int i = 0; i < full_f_name.Length; i++)
            {
                if (full_f_name[i] == '\\' || full_f_name[i] == Path.DirectorySeparatorChar)
                    ind = i;
            }
            if (ind > -1)
            {
                return full_f_name.Substring(0, ind);
            }
            return "";
        }
        /// <summary>
        /// Returns the text after the last backslash or platform separator, or the whole string
        /// when there is none.
        /// </summary>
        public static string get_short_f_name(string full_f_name)
        {
            int ind = -1;
            for (int i = 0; i < full_f_name.Length; i++)
            {
                if (full_f_name[i] == '\\' || full_f_name[i] == Path.DirectorySeparatorChar)
                    ind = i;
            }
            if (ind > -1)
            {
                return full_f_name.Substring(ind + 1);
            }
            return full_f_name;
        }
        /// <summary>
        /// Moves the file, trying up to sec_tout times with a one-second sleep after each failure.
        /// If every try fails, one final unguarded move runs, and its exception reaches the caller.
        /// With sec_tout 5 that is up to six moves over about five seconds. A missing source throws
        /// SystemException before any attempt.
        /// </summary>
        public static void waitable_move_file(string source, string end, int sec_tout = 5)
        {
            if (File.Exists(source))
            {
                bool timeout_happen = false;
                for (int j = 0; j < sec_tout; j++)
                {
                    try
                    {
                        File.Move(source, end);
                        // timeout_happen set to true here means the move succeeded, so the extra
                        // move after the loop is skipped.
                        timeout_happen = true;
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }
                    break;
                }
                if (timeout_happen == false)
                {
                    File.Move(source, end);
                }
                return;
            }
            else
                throw new SystemException("Не можем найти файл по пути " + source);

        }
        /// <summary>
        /// Tries to delete up to tr_count times, sleeping one second before each retry. Every
        /// failure is swallowed, so the caller cannot tell whether the file is gone. A tr_count of
        /// 0 or less does nothing.
        /// </summary>
        public static void safe_del_file(string source, int tr_count = 3)
        {
            for (int i = 0; i < tr_count; i++)
            {
                if (i > 0)
                    Thread.Sleep(1000);
                try
                {
                    File.Delete(source);
                }
                catch (Exception)
                {
                    continue;
                }
                break;
            }
        }
        /// <summary>
        /// Deletes with the same retry pattern as waitable_move_file. A final unguarded delete lets
        /// the last exception escape, and an absent file is a no-op.
        /// </summary>
        public static void waitable_del_file(string source, int sec_tout = 5)
        {
            if (File.Exists(source))
            {
                bool timeout_happen = false;
                for (int j = 0; j < sec_tout; j++)
                {
                    try
                    {
                        File.Delete(source);
                        timeout_happen = true;
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }
                    break;
                }
                if (timeout_happen == false)
                {
                    File.Delete(source);
                }
            }
        }
        /// <summary>
        /// Sleeps only between attempts, never after the last one. Throws SystemException when all
        /// sec_tout attempts fail. With an existing file and sec_tout 0, no delete is tried and it
        /// throws at once. The copy and move helpers rely on this to abort when the destination
        /// stays locked.
        /// </summary>
        public static void waitable_del_file_blocking(string source, int sec_tout = 5)
        {
            if (File.Exists(source))
            {
                bool timeout_happen = false;
                for (int j = 0; j < sec_tout; j++)
                {
                    if (j > 0)
                        Thread.Sleep(1000);
                    try
                    {
                        File.Delete(source);
                        timeout_happen = true;
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    break;
                }
                if (timeout_happen == false)
                {
                    throw new SystemException("Не можем удалить предыдуший файл по пути " + source);
                }
            }
        }
        /// <summary>
        /// Returns true when the file was absent or got deleted, and false after sec_tout failed
        /// attempts, never throwing. Each failure, the last included, is followed by a one-second
        /// sleep. An existing file with sec_tout 0 returns false without any attempt.
        /// </summary>
        public static bool waitable_del_file_blocking_no_exc(string source, int sec_tout = 5)
        {
            bool res = true;
            if (File.Exists(source))
            {
                res = false;
                for (int j = 0; j < sec_tout; j++)
                {
                    try
                    {
                        File.Delete(source);
                        res = true;
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }
                    break;
                }
            }
            return res;
        }
        /// <summary>
        /// Writes a new zip at dest_file with one entry per input. Each entry is named by the file
        /// name alone, with folders dropped, so two inputs with the same name give two entries with
        /// that name. Each input is read fully into memory before it is written.
        /// </summary>
        public static void make_out_zip_file(List<string> files, string dest_file)
        {
            File.Delete(dest_file);
            FileStream fsOut = new FileStream(dest_file, System.IO.FileMode.Create, System.IO.FileAccess.Write, FileShare.Read);
            ZipOutputStream rr = new ZipOutputStream((Stream)fsOut);
            try
            {
            // Off writes classic zip headers without Zip64 extensions.
            rr.UseZip64 = UseZip64.Off;
            for (int i = 0; i < files.Count; i++)
            {
                byte[] f3 = File.ReadAllBytes(files[i]);
                ZipEntry zipEntry = new ZipEntry(Path.GetFileName(files[i]));
                rr.PutNextEntry(zipEntry);
                rr.Write(f3, 0, f3.Length);
                rr.CloseEntry();
            }
            fsOut.Flush();
            }
            finally
            {
            // Closing the zip stream in finally finishes the archive even when reading an input
            // throws, so a partial but closed file is left behind.
            rr.Close();
            }
        }
        /// <summary>
        /// Deletes the destination and tries the move. If the move throws, it waits 500 ms, deletes
        /// the destination again if it has appeared, waits again, and makes one last move whose
        /// exception reaches the caller. The first delete is outside any try, so its failure also
        /// propagates.
        /// </summary>
        public static void safely_move_file(string source_f_path, string dest_f_path)
        {
            File.Delete(dest_f_path);
            bool move_failed = false;
            try
            {
                File.Move(source_f_path, dest_f_path);
            }
            catch (Exception) { move_failed = true; }
            if (move_failed==true)
            {
                Thread.Sleep(500);
                if (File.Exists(dest_f_path))
                {
                    File.Delete(dest_f_path);
                    Thread.Sleep(500);
                }
                File.Move(source_f_path, dest_f_path);
            }
        }
        /// <summary>
        /// Follows the same steps as safely_move_file, but the last move's failure message goes
        /// into err_txt instead of being thrown. err_txt stays "" on success, and the initial
        /// delete can still throw.
        /// </summary>
        public static void safely_move_file_vs_error(string source_f_path, string dest_f_path,out string err_txt)
        {
            err_txt = "";
            File.Delete(dest_f_path);
            bool move_failed = false;
            try
            {
                File.Move(source_f_path, dest_f_path);
            }
            catch (Exception) { move_failed = true; }
            if (move_failed == true)
            {
                Thread.Sleep(500);
                if (File.Exists(dest_f_path))
                {
                    File.Delete(dest_f_path);
                    Thread.Sleep(500);
                }
                try
                {
                    File.Move(source_f_path, dest_f_path);
                }
                catch (Exception exc)
                {
                    err_txt = exc.Message;
                }
            }
        }
        /// <summary>
        /// Copies with overwrite, up to tr_count attempts one second apart. The destination is
        /// cleared only on the first attempt, and pre_del_completed true means that clearing is
        /// still pending. A single attempt gives the pre-delete 5 seconds, while retries give it 1
        /// second because the outer loop already waits. Only the final failure is logged, together
        /// with the source path. A tr_count of 0 or less returns false without trying.
        /// </summary>
        public static bool safe_copy_file(string source_f_path, string dest_f_path, int tr_count = 1)
        {
            bool pre_del_completed = true;
            int pre_del_sec = 5;
            if (tr_count > 1) pre_del_sec = 1;
            for (int i = 0; i < tr_count; i++)
            {
                if (i > 0)
                    Thread.Sleep(1000);
                try
                {
                    if (pre_del_completed)
                    {
                        waitable_del_file_blocking(dest_f_path, pre_del_sec); //делаем эту проверку чтоб не делать ее лишний раз!
                        // If the pre-delete throws, this line is skipped and the flag stays true,
                        // so the next attempt clears the destination again before copying.
                        pre_del_completed = false;
                    }
                    File.Copy(source_f_path, dest_f_path, true);
                    return true;
                }
                catch (Exception exc)
                {
                    if (i == tr_count - 1)
                    {
                        new REvent(exc, source_f_path).log();
                    }
                    continue;
                }
            }
            return false;
        }
        /// <summary>
        /// Moves with up to tr_count attempts one second apart. File.Move fails when the
        /// destination exists, so the destination is cleared once first with a 10-second budget.
        /// Only the last failure is logged, and false is returned when all attempts fail.
        /// </summary>
        public static bool safe_move_file(string source_f_path, string dest_f_path, int tr_count)
        {
            bool pre_del_completed = true;
            for (int i = 0; i < tr_count; i++)
            {
                if (i > 0)
                    Thread.Sleep(1000);
                try
                {
                    if (pre_del_completed)
                    {
                        waitable_del_file_blocking(dest_f_path, 10); //делаем эту проверку чтоб не делать ее лишний раз!
                        pre_del_completed = false;
                    }
                    File.Move(source_f_path, dest_f_path);
                    return true;
                }
                catch (Exception exc)
                {
                    if (i == tr_count - 1)
                    {
                        new REvent(exc).log();
                    }
                    continue;
                }
            }
            return false;
        }
        /// <summary>
        /// Copies into a folder under the source's own file name. File.Copy is called without
        /// overwrite, so the pre-delete must succeed first. When supress_temporary_warnings is
        /// false every failed attempt is logged, and when it is true only the final one is. With
        /// tr_count 3 and all failures, that means three entries versus one.
        /// </summary>
        public static bool safe_copy_file_to_dir_warn(string source_f_path, string dest_f_dir, int tr_count = 1,
            bool supress_temporary_warnings = false)
        {
            string dest_f_path = Path.Combine(dest_f_dir, Path.GetFileName(source_f_path));
            bool pre_del_completed = true;
            for (int i = 0; i < tr_count; i++)
            {
                if (i > 0)
                    Thread.Sleep(1000);
                try
                {
                    if (pre_del_completed)
                    {
                        waitable_del_file_blocking(dest_f_path, 10); //делаем эту проверку чтоб не делать ее лишний раз!
                        pre_del_completed = false;
                    }
                    File.Copy(source_f_path, dest_f_path);
                    return true;
                }
                catch (Exception exc)
                {
                    if (i == tr_count - 1 || supress_temporary_warnings == false)
                    {
                        new REvent(exc).log();
                    }
                    continue;
                }
            }
            return false;
        }
        /// <summary>
        /// Follows the same steps and logging rules as safe_copy_file_to_dir_warn, with an explicit
        /// destination path instead of a folder.
        /// </summary>
        public static bool safe_copy_file_warn(string source_f_path, string dest_f_path, int tr_count = 1,
            bool supress_temporary_warnings = false)
        {
            bool pre_del_completed = true;
            for (int i = 0; i < tr_count; i++)
            {
                if (i > 0)
                    Thread.Sleep(1000);
                try
                {
                    if (pre_del_completed)
                    {
                        waitable_del_file_blocking(dest_f_path, 10); //делаем эту проверку чтоб не делать ее лишний раз!
                        pre_del_completed = false;
                    }
                    File.Copy(source_f_path, dest_f_path);
                    return true;
                }
                catch (Exception exc)
                {
                    if (i == tr_count - 1 || supress_temporary_warnings == false)
                    {
                        new REvent(exc).log();
                    }
                    continue;
                }
            }
            return false;
        }
        /// <summary>
        /// Makes a single attempt: clear the destination with a 10-second budget, then copy without
        /// overwrite. A failure in either step returns false and puts the message in err_msg
        /// instead of logging it.
        /// </summary>
        public static bool safe_copy_file(string source_f_path, string dest_f_path, out string err_msg)
        {
            err_msg = "";
            try
            {
                waitable_del_file_blocking(dest_f_path, 10); //делаем эту проверку чтоб не делать ее лишний раз!
                File.Copy(source_f_path, dest_f_path);
            }
            catch (Exception exc_e)
            {
                err_msg = exc_e.Message;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Moves each file into dest_dir under its own name and stops at the first failure. It then
        /// moves every file already moved back to its source path, ignoring errors in that
        /// rollback. With three files where the second fails, the first is moved back, the third is
        /// never touched, and the message names the second. A destination file of the same name is
        /// deleted before each move and is not restored by the rollback.
        /// </summary>
        public static bool safe_move_files_to_dir(List<string> source_files, string dest_dir, out string _err_msg)
        {
            bool result = true;
            _err_msg = "";
            string[] moved_dest_f_list = new string[source_files.Count];
            for (int j = 0; j < source_files.Count; j++)
            {
                string source_f_path = Path.GetFileName(source_files[j]);
                string dest_f_path = Path.Combine(dest_dir, source_f_path);
                try
                {
                    // A file whose path already equals its destination is left in place and not
                    // recorded, so the rollback never touches it.
                    if (source_files[j] != dest_f_path)
                    {
                        File.Delete(dest_f_path);
                        File.Move(source_files[j], dest_f_path);
                        moved_dest_f_list[j] = dest_f_path;
                    }
                }
                catch (Exception exc_e)
                {
                    _err_msg = "При обработке " + source_f_path + " возникла ошибка - " + exc_e.Message;
                    result = false;
                    break;
                }
            }
            if (result == false)
            {
                for (int j = 0; j < moved_dest_f_list.Length; j++)
                {
                    // A file is moved back only if it was recorded as moved and nothing has
                    // reappeared at its source path.
                    if (File.Exists(source_files[j]) == false &&
                        moved_dest_f_list[j] != null)
                    {
                        try
                        {
                            File.Move(moved_dest_f_list[j], source_files[j]);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Checks whether the file can be opened for reading with no sharing, making up to
        /// timeout_sec attempts one second apart. The handle is closed right after opening, so no
        /// lock remains afterwards. Only IOException, which includes FileNotFoundException, is
        /// retried. Any other exception, such as UnauthorizedAccessException, ends the loop with a
        /// true result. If all attempts fail, a warning is logged and false is returned.
        /// </summary>
        public static bool try_block_file(string full_f_path, int timeout_sec = 6)
        {
            bool res = true;
            FileStream file_ = null;
            bool other_exc = false;
            for (; timeout_sec > 0; timeout_sec--)
            {
                try
                {
                    // FileShare.None makes the open fail while any other handle to the file is
                    // open, which is what the check detects.
                    file_ = File.Open(full_f_path, FileMode.Open, FileAccess.Read, FileShare.None);
                    break;
                }
                catch (IOException)
                {
                    Thread.Sleep(1000);
                    continue;
                }
                catch (Exception)
                {
                    other_exc = true;
                    break;
                }
                finally
                {
                    // Runs on both the success break and the retry path, so a handle opened on a
                    // successful attempt is closed before the loop exits.
                    if (file_ != null)
                    {
                        file_.Close();
                        file_ = null;
                    }
                }
            }
            if (file_ != null)
            {
                file_.Close(); file_ = null;
            }
            // timeout_sec reaches 0 only when every attempt hit an IOException. A success breaks
            // out with a positive counter, and a negative starting value skips the loop and
            // returns true.
            if (timeout_sec==0 && other_exc == false)
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                        "Не могу открыть файл '" + full_f_path + "', возможно он занят другим процессом, файл будет пропущен...", "").
                        log();
                res = false;
            }
            return res;
        }
        /// <summary>
        /// Turns a wildcard pattern into a regex and matches it, ignoring case unless caseSensitive
        /// is set. The order of replacements matters. Backslashes are doubled first, so the escapes
        /// added later are not doubled again. '.' is escaped before '?' becomes '.', so the new
        /// dots stay wildcards. '?' is replaced before '*' becomes ".*?", so that '?' is not turned
        /// into '.'. Other regex characters such as '(' or '+' are not escaped and keep their regex
        /// meaning.
        /// </summary>
        protected static bool _IsLike(string pattern, string text, bool caseSensitive = false)
        {
            pattern = pattern.Replace(@"\", @"\\");
            pattern = pattern.Replace(@".", @"\.");
            pattern = pattern.Replace(@"?", @".");
            pattern = pattern.Replace(@"*", @".*?");
            // A space in the mask becomes \s, so it also matches a tab or other whitespace.
            pattern = pattern.Replace(@" ", @"\s");
            // The '$' anchor makes a match run to the end of text, so "a*.xml" does not match
            // "a1.xml.bak".
            pattern += "$";
            Regex reg = new Regex(pattern,
         caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
            return reg.IsMatch(text);
        }
        /// <summary>
        /// Matches a string against a '*' and '?' mask by walking both strings and recursing at
        /// each '*', ignoring case by default. A null or empty mask gives false, and a null string
        /// is treated as empty. A '*' in the middle needs at least one character: "a*b" matches
        /// "axb" but not "ab". A trailing '*' may match nothing, so "ab*" matches "ab".
        /// </summary>
        protected static bool _CompareWildcard(string WildString, string Mask, bool IgnoreCase = true)
        {
            int M;
            int seek;
            if (Mask == null || Mask.Length == 0)
                return false;
            if (WildString == null)
                WildString = String.Empty;
            // Shortcuts: a lone "*" matches any non-empty string, a lone "?" matches exactly one
            // character, and an equal string matches before any scanning.
            if (String.Compare(Mask, "*") == 0 && WildString.Length > 0)
                return true;
            if (String.Compare(Mask, "?") == 0 &&
                WildString.Length == 1) return true;
            if (String.Compare(WildString, Mask, IgnoreCase) == 0) return true;
            M = 0;
            seek = 0;
            // Each loop pass consumes one character of the string, and the mask must still have a
            // character to meet it.
            while (seek <= (WildString.Length - 1))
            {
                if (M >= Mask.Length)
                    return false;
                switch (Mask[M])
                {
                    case '*':
                        // A '*' at the end of the mask absorbs whatever remains of the string.
                        if (M + 1 == Mask.Length)
                            return true;
                        while (seek != WildString.Length)
                        {
                            // The recursion starts at seek + 1, so the '*' always absorbs the
                            // current character before the rest of the mask is tried. For "a*b"
                            // against "axb", the '*' at seek 1 absorbs "x" and the remaining "b"
                            // equals "b".
                            if (_CompareWildcard(WildString.Substring(seek + 1), Mask.Substring(M + 1), IgnoreCase))
                                return true;
                            seek++;
                        }
                        return false;
                    case '?':
                        M++;
                        seek++;
                        continue;
                    default:
                        if (!IgnoreCase && WildString[seek] != Mask[M])
                            return false;
                        if (IgnoreCase && Char.ToLower(WildString[seek]) != Char.ToLower(Mask[M]))
                            return false;
                        M++;
                        seek++;
                        continue;
                }
            }
            // The string is used up. The match holds if the mask is used up too, or if its next
            // character is '*', but not when another literal or '?' remains.
            if (seek == WildString.Length)
            {
                if (M == Mask.Length || Mask[M] == '*')
                    return true;
            }
            return false;
        }

    }
}
