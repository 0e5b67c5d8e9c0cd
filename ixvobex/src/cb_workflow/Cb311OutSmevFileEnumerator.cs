/*
 * Selects a batch of outgoing files from one directory for transfer. enum_files_by_mask splits the
 * mask into a directory and a file pattern. It drops excluded names, names Cb311OutFileItem cannot
 * parse and names of the kind the mode leaves out, then sorts the rest with CompareTo. It takes
 * sorted files, skipping empty or locked ones, until the total size passes the limit at a count
 * that is a multiple of arc_fcount. It returns true when the batch holds every listed file or
 * nothing was taken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ixvobex;

namespace cb_workflow
{
    //--------------------------------------------------------------------------
    public class Cb311OutSmevFileEnumerator : RCFileEnumerator
    {
        protected FNS311OUTMODE fns_mode;
        /// <summary>
        /// 10*1024*1024 = 10485760 bytes, cast to long before multiplying. The limit is soft: the
        /// batch stops only after passing it.
        /// </summary>
        protected long max_file_heap_size = (long)10*1024*1024;

        /// <summary>
        /// Default only; the constructor always overwrites it.
        /// </summary>
        protected int arc_fcount = 150;
        //--------------------------------------------------------------------------
        public Cb311OutSmevFileEnumerator(FNS311OUTMODE _fns_out_mode, int _arch_f_count) : base()
        {
            fns_mode = _fns_out_mode;
            arc_fcount = _arch_f_count;
        }
        //--------------------------------------------------------------------------
        public override bool enum_files_by_mask(out string[] f_mas, string mask, string[] exclude_files, bool inversion_flag)
        {
            // Inherited flag, set before any return path.
            was_called = true;
            bool is_full_transfered=false;

            string dir_name="";
            string short_mask="";
            //----------------------------------------------
            file_utils.split_long_mask_for_short(mask, out dir_name, out short_mask);
            string _cur_dir = dir_name;
            if (!Directory.Exists(_cur_dir))
            {
                f_mas = new string[0];
                // A missing directory yields an empty batch and true, the same as nothing left to
                // send.
                return true;
            }
            //----------------------------------------------
            DirectoryInfo d_info = new DirectoryInfo(_cur_dir);
            FileInfo[] f_info_mas = d_info.GetFiles(short_mask);        //без сортировки

            List<Cb311OutFileItem> f_item_mas = new List<Cb311OutFileItem>();
            for (int i = 0; i < f_info_mas.Length; i++)
            {
                //есть ли этот файл вычеркнутый?
                bool is_in_exclude = false;
                // Names match case-insensitively through ToLower; exclude_files is dereferenced,
                // so it must not be null.
                for (int j = 0; j < exclude_files.Length; j++)
                {
                    if (exclude_files[j].ToLower() == f_info_mas[i].Name.ToLower())
                    {
                        is_in_exclude = true;
                        break;
                    }
                }
                if (is_in_exclude)
                    continue;

                Cb311OutFileItem fi = new Cb311OutFileItem(f_info_mas[i].FullName);

                // Unparsable names never enter the list, so Sort never compares parse-error items.
                if (fi.is_parse_error)
                    continue;

                // Any other mode keeps both FNS and SFR items.
                if(fns_mode==FNS311OUTMODE.FNS311_SMEV_FNS && !fi.is_fns)
                    continue;

                if (fns_mode == FNS311OUTMODE.FNS311_SMEV_SFR && !fi.is_sfr)
                    continue;

                //-------------
                    f_item_mas.Add(fi);
                //-------------
            }

            //по имени
            f_item_mas.Sort();


            //------------
            //вычленяем файлы в количестве до размера в байтах или до архивного размера
            //проверяем размер файла
            long res_heap_size=0;
            List<string> res_f_name_list = new List<string>();
            //---------
            for (int i = 0; i < f_item_mas.Count; i++)
            {
                // Zero-size and locked files stay counted in f_item_mas, so skipping them makes
                // the result false.
                long f_size = file_utils.get_file_size(f_item_mas[i].full_f_name, true, true);
                if (f_size == 0)
                    continue;   //не берем файлы нулевой длины, тем более, что zip на них выкает exception

                // A file whose lock attempt fails is left for a later call.
                if (!file_utils.try_block_file(f_item_mas[i].full_f_name, 6))
                    continue;   //ткнут файл, занят

                res_heap_size += f_size;
                res_f_name_list.Add(f_item_mas[i].full_f_name);

                //если размер больше предельного и количество кратно архивному
                if (res_heap_size > max_file_heap_size)
                    if ((res_f_name_list.Count % arc_fcount) == 0)
                    {
                        // Example: with arc_fcount 150 and 102400-byte files, 103 files give
                        // 10547200 bytes, already over the limit. Taking continues until the count
                        // reaches 150.
                        break;
                    }
            }
            //-------
            if (res_f_name_list.Count == 0)
            {
                // Nothing taken, including when every file was empty or locked, counts as fully
                // transferred.
                is_full_transfered = true;
                f_mas = new string[0];
            }
            else
            {
                f_mas = res_f_name_list.ToArray();
                // True only when no sorted file was left behind by the break or by skipping.
                if (f_mas.Length == f_item_mas.Count)
                    is_full_transfered = true;
                else
                    is_full_transfered = false;
            }

            return is_full_transfered;
        }
        //--------------------------------------------------------------------------
        public class Cb311OutFileItem:IComparable
        {
            /// <summary>
            /// Set for prefixes SBC, SKD, SFC or SED; is_sfr is set for FRS. At most one of the two
            /// is true.
            /// </summary>
            public bool is_fns;
            public bool is_sfr;
            public int year_num;
            /// <summary>
            /// Sequence number read from the file name; it is the last sort key.
            /// </summary>
            public long ord_es_num;
            public bool is_parse_error = false;
            public string full_f_name = "";

            //--------------------------------------------------------------------------
            public Cb311OutFileItem(string full_f_path)
            {
                // Parsing works on the upper-cased name without its extension, so prefix checks
                // ignore case.
                full_f_name = full_f_path;
                //------------
                string _f_name_no_ext = Path.GetFileNameWithoutExtension(full_f_path);
                _f_name_no_ext = _f_name_no_ext.ToUpper();

                // Shorter names cannot hold the three-character prefix check's expected layout and
                // are rejected early.
                if (_f_name_no_ext.Length < 5)
                {
                    is_parse_error = true;
                    return;
                }
                //---------
                //выделение префикса
                string f_prf = _f_name_no_ext.Substring(0, 3);
                if (f_prf == "SBC" || f_prf == "SKD" || f_prf == "SFC" || f_prf == "SED")
                    is_fns = true;
                else 
                    if (f_prf == "FRS")
                        is_sfr = true;
                    else
                    {
                        is_parse_error = true;
                        return;
                    }
                //---------
                string f_year_str="";
                string f_ord_num_str="";
                // Only 48- and 50-character names parse. Both have a two-digit year at positions
                // 34–35. The number starts at 36 and runs 8 characters (36–43) or 10 characters
                // (36–45).
                if (_f_name_no_ext.Length == 48)
                {
                    f_year_str = _f_name_no_ext.Substring(34, 2);
                    f_ord_num_str= _f_name_no_ext.Substring(36, 8);
                }
                else
                //------
                if (_f_name_no_ext.Length == 50)
                {
                    f_year_str = _f_name_no_ext.Substring(34, 2);
                    f_ord_num_str = _f_name_no_ext.Substring(36, 10);
                }
                else
                {
                    is_parse_error = true;
                }
                //--------
                if (!is_parse_error)
                {
                    // Either field failing numeric parse marks the item as an error.
                    if (!Int32.TryParse(f_year_str, out year_num) || !Int64.TryParse(f_ord_num_str, out ord_es_num))
                        is_parse_error = true;
                }
            }
            //--------------------------------------------------------------------------
            public int CompareTo(object obj)
            {
                // Null and parse-error items make this item compare as greater.
                if (obj==null)
                    return 1;
                //------
                if (is_parse_error)
                    return 1;
                //-------------
                Cb311OutFileItem b = obj as Cb311OutFileItem;
                // Objects of any other type also fall through to return 1.
                if (b != null)
                {
                    if(b.is_parse_error)
                        return 1;
                    //-----------------
                    if (b.is_fns != this.is_fns || b.is_sfr != this.is_sfr)
                    {
                        // Items of different kinds order FNS before SFR. Sorting is by kind, then
                        // by ascending year, then by ascending number.
                        if (is_fns && b.is_sfr)
                            return -1;
                        return 1;
                    }
                    //--------------
                   
                    if (this.year_num != b.year_num)
                    {
                        // Years compare numerically as two-digit values.
                        if (this.year_num > b.year_num)
                            return 1;
                        else
                            return -1;
                    }

                    //--------------
                    if (this.ord_es_num > b.ord_es_num)
                        return 1;
                    else
                        if (this.ord_es_num == b.ord_es_num)
                            return 0;
                        else
                            return -1;
                }
                //-----------------
                return 1;
            }
        }
    }
}
