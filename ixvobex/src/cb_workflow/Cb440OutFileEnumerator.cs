/*
 * Picks which outgoing 440 files in one directory to process next, in what order, and whether
 * anything is left over. The constructor reads limits and the sorting mode from config.
 * enum_files_by_mask lists top-level .xml and .arj files, drops excluded, empty, future-dated and
 * wrong-mode files, and sorts the rest into per-prefix lists. If any file lands in ready_list,
 * only those files are returned, packed into size- and count-limited batches. Otherwise BVS
 * groups, leftover BVDs, BDS groups, leftover BDDs and other files are appended in that order up
 * to max_out_file_num.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Schema;
using System.Security.Cryptography.Xml;
using System.Data;
using System.Timers;
using System.Security.Cryptography.X509Certificates;

using ixvobex;
using Npgsql;
using cb_workflow;

namespace cb_workflow
{
    internal class Cb440OutFileEnumerator : RCFileEnumerator
    {
        /// <summary>
        /// Built in the constructor for the 440 volume and outgoing direction; here it only
        /// classifies file names by SMEV type.
        /// </summary>
        protected FnsDbFactory db_factory;

        /// <summary>
        /// Limits for one batch on the ready-list path: a file count, and a total size in megabytes
        /// that is multiplied by 1024*1024 when compared. The constructor replaces both defaults
        /// with config values for the chosen sorting mode.
        /// </summary>
        protected int max_arch_quant_440 = 250;
        protected int max_arch_size_mb_440 = 5;

        /// <summary>
        /// Cap on how many paths one call returns. The config overrides the default only in the 403
        /// and 6952 modes, and enum_files_by_mask rounds it up to a multiple of max_arch_quant_440
        /// before use.
        /// </summary>
        protected int max_out_file_num = 10000;

        /// <summary>
        /// Reference date: BVS, BVD, BDS and BDD files whose name carries a later date are left out
        /// of the current call.
        /// </summary>
        protected DateTime now_date = DateTime.Now.Date;

        /// <summary>
        /// When false, BVD (or BDD) files are not collected on their own, but they can still be
        /// returned inside a matching BVS (or BDS) group.
        /// </summary>
        protected bool add_non_related_bvd = true;
        protected bool add_non_related_bdd = true;
        /// <summary>
        /// Turns on the future-date check in enum_files_by_mask; the constructor never changes it,
        /// so it stays true.
        /// </summary>
        protected bool skip_bv_tomorrow = true;

        /// <summary>
        /// Selects which SMEV subset of files this enumerator keeps and which config keys supply
        /// the limits.
        /// </summary>
        protected EFns440OptOutEsSorting out_es_sorting = EFns440OptOutEsSorting.FNS_OUT_440_SEL; 

        public Cb440OutFileEnumerator(DateTime _now_date, RCFnsConfig fns440_conf, EFns440OptOutEsSorting _out_es_sorting, PsDb _db_conn)
        {
            now_date = _now_date;
            add_non_related_bvd = fns440_conf.add_non_related_440_bvds;
            add_non_related_bdd = fns440_conf.add_non_related_440_bdds;

            out_es_sorting = _out_es_sorting;
            max_arch_quant_440 = fns440_conf.get_max_arch_size_quant(out_es_sorting);
            max_arch_size_mb_440 = fns440_conf.get_max_arch_size_440_out_mb(out_es_sorting);

            db_factory = new FnsDbFactory(_db_conn, EFnsVolumeType.FNS_VOLUME_440, EDocIOType.DOC_OUT);

            // Only these two modes take the file-count cap from config; any other mode keeps the
            // default of 10000.
            if (out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403)
            {
                this.max_out_file_num = fns440_conf.ex_sett_ens403_max_file_num;
                return;
            }

            if (out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY)
            {
                this.max_out_file_num = fns440_conf.ex_sett_6952_max_file_num;
                return;
            }
        }

        public override bool enum_files_by_mask(out string[] f_mas, string mask, String[] exclude_files, bool inversion_flag)
        {
            // Rounds the cap up to a whole number of batches. With 1000 and a batch of 300, c_q is
            // 3 and the remainder 100 is non-zero, so the cap becomes 1200. With 10000 and 250 it
            // stays 10000. A cap at or below the batch size becomes the batch size. The field
            // itself is overwritten, but an already rounded value rounds to itself on later calls.
            if (max_out_file_num > max_arch_quant_440)
            {
                Int32 c_q = max_out_file_num / max_arch_quant_440;
                if (max_out_file_num % max_arch_quant_440 != 0)
                {
                    max_out_file_num = max_arch_quant_440 * (c_q + 1);
                }
            }
            else
            {
                max_out_file_num = max_arch_quant_440;
            }

            was_called = true;

            bool b_enum_all = false;

            string search_path;
            string search_mask;

            // Only the directory part of the mask is used. The pattern part is replaced by *.xml,
            // so files match by extension alone.
            file_utils.split_long_mask_for_short(mask, out search_path, out search_mask);

            search_mask = "*.xml";

            string[] search_files = new string[0];

            if (Directory.Exists(search_path))
            {
                search_files = Directory.GetFiles(search_path, search_mask, SearchOption.TopDirectoryOnly);
                // .arj files from the same directory are appended after the .xml ones, so both
                // extensions go through the same classification.
                String[] sa = Directory.GetFiles(search_path, "*.arj", SearchOption.TopDirectoryOnly);
                if (sa.Length > 0)
                {
                    if (search_files.Length == 0)
                    {
                        search_files = sa;
                    }

                    else
                    {
                        String[] c_all_sa = new String[search_files.Length + sa.Length];
                        Array.Copy(search_files, c_all_sa, search_files.Length);
                        Array.Copy(sa, 0, c_all_sa, search_files.Length, sa.Length);

                        search_files = c_all_sa;
                    }
                }
            }


            // With no files at all the call returns an empty array and reports that everything was
            // enumerated.
            if (search_files.Length == 0)
            {
                f_mas = new string[0];

                return true;
            }

            // Per-prefix buckets filled by the loop below. ready_list collects files the factory
            // marks as ENS SVK for the current mode. all_find counts every file that passed all
            // filters, so the ready path can tell whether anything else was found.
            List<string> bvs_list = new List<string>();
            List<string> buv_list = new List<string>();
            List<string> other_files_list = new List<string>();
            List<string> bvd_list = new List<string>();
            List<string> bds_list = new List<string>();
            List<string> bdd_list = new List<string>();
            List<string> ready_list = new List<string>();
            Int32 all_find = 0;

            for (int f_idx = 0; f_idx < search_files.Length; f_idx++)
            {

                bool skip_this_file = false;

                // Exclusion is by exact, case-sensitive full-path equality.
                if (exclude_files != null)
                {
                    for (int xs = 0; xs < exclude_files.Length; xs++)
                    {
                        if (exclude_files[xs] == search_files[f_idx])
                        {
                            skip_this_file = true;

                            break;
                        }
                    }
                }

                if (!skip_this_file)
                {
                    // Zero-length files never enter any list or the all_find count.
                    if (file_utils.get_file_size(search_files[f_idx],false, !is_first_iteration) == 0)
                    {
                        skip_this_file = true;
                    }
                }

                if (!skip_this_file)
                {
                    String search_file_name_part = Path.GetFileName(search_files[f_idx]).ToUpper();
                    String p_search_files_item = search_files[f_idx];

                    // The date check applies only to these four prefixes. A name the factory turns
                    // into DateTime.MinValue is kept, as is any date on or before now_date.
                    if (search_file_name_part.StartsWith("BVS") || search_file_name_part.StartsWith("BVD") ||
                         search_file_name_part.StartsWith("BDS") || search_file_name_part.StartsWith("BDD"))
                    {
                        if (skip_bv_tomorrow)
                        {
                            DateTime bv_date = FnsDbFactory.get_date_from_BVS_BVD(search_file_name_part);
                            // исключить из обработки
                            if ((bv_date > now_date) && (bv_date != DateTime.MinValue))
                            {
                                continue;
                            }
                        }
                    }

                        // Four classifications of the same name. A file marked as plain SMEV is
                        // never treated as ENS SVK, so it cannot reach ready_list.
                        Boolean is_smev_file = db_factory.is_es_fname_smev_type(search_file_name_part, EDocIOType.DOC_OUT, EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL);
                        Boolean is_smev_ens403_file = db_factory.is_es_fname_smev_type(search_file_name_part, EDocIOType.DOC_OUT, EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403);
                        Boolean is_smev_6952_file = db_factory.is_es_fname_smev_type(search_file_name_part, EDocIOType.DOC_OUT, EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY);
                        Boolean is_ens_smev_file = db_factory.is_es_fname_ens_svk_type(search_file_name_part, EDocIOType.DOC_OUT, out_es_sorting);

                        if (is_smev_file)
                        {
                            is_ens_smev_file = false;
                        }

                        // Mode filter: SMEV_SEL keeps only SMEV files, SEL_403 only 403 files,
                        // 6952_ONLY only 6952 files, and 440_SEL drops SMEV files. A file skipped
                        // here is not counted in all_find.
                        if ((out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL) && (!is_smev_file))
                        {
                            continue;
                        }

                        if ((out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403) && (!is_smev_ens403_file))
                        {
                            continue;
                        }

                        if ((out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY) && (!is_smev_6952_file))
                        {
                            continue;
                        }

                        if ((out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_440_SEL) && (is_smev_file))
                        {
                            continue;
                        }

                        // BVD and BDD files are only gathered here, with no lock attempt; locking
                        // happens later, when they are added to the result. Every other file must
                        // be lockable on non-first iterations, or it is skipped for this call.
                        if ((search_file_name_part.IndexOf("BVD") == 0) || (search_file_name_part.IndexOf("BDD") == 0))
                        {
                            if (search_file_name_part.StartsWith("BVD"))
                            {
                                if (add_non_related_bvd)
                                {
                                    bvd_list.Add(search_files[f_idx]);
                                }
                            }
                            else
                            {
                                if (search_file_name_part.StartsWith("BDD"))
                                {
                                    if (add_non_related_bdd)
                                    {
                                        bdd_list.Add(search_files[f_idx]);
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (!is_first_iteration)
                            {
                                if (!file_utils.try_block_file(search_files[f_idx], 6))
                                {
                                    continue;
                                }
                            }
                        }

                        // BUV and PB1_/PB2_ files are capped at max_out_file_num here, while BVS
                        // and BDS have no cap at this stage. BVD and BDD names fall through
                        // without reaching other_files_list, because they sit in their own lists
                        // or are dropped when the matching flag is off.
                        if (search_file_name_part.StartsWith("BUV") 
                            || search_file_name_part.StartsWith("PB1_") || search_file_name_part.StartsWith("PB2_"))
                        {
                            if (buv_list.Count < max_out_file_num)
                            {
                                buv_list.Add(p_search_files_item);
                            }
                        }
                        else //BVS 
                        {
                            if (search_file_name_part.StartsWith("BVS"))
                            {
                                bvs_list.Add(p_search_files_item);
                            }
                            else
                            {
                                if (search_file_name_part.StartsWith("BDS"))
                                {
                                    bds_list.Add(p_search_files_item);
                                }
                                else
                                {
                                    if ((!search_file_name_part.StartsWith("BVD")) && (!search_file_name_part.StartsWith("BDD")))
                                    {
                                        other_files_list.Add(p_search_files_item);
                                    }
                                }
                            }
                        }
     
                        // Apart from the prefix buckets, ENS SVK files also go to ready_list. A
                        // single such file switches the method to the ready path below.
                        if (is_ens_smev_file)
                        {
                            ready_list.Add(search_files[f_idx]);
                        }

                        all_find++;
                }
            }

            // Ready path: the prefix buckets are ignored, and buv_list is rebuilt from ready_list
            // alone, sorted by full path.
            if (ready_list.Count > 0)
            {
                ready_list.Sort();

                buv_list = new List<string>();

                List<string> curr_arch_file_list = new List<string>();
                long curr_arch_file_size = 0;
                int curr_archive_items_num = 0;

                int idx_code_ready = 0;
                // Greedy batching: a file joins the open batch if the batch is empty, or if the
                // total size stays below the megabyte limit and the count below
                // max_arch_quant_440. Otherwise the open batch is flushed to buv_list and the file
                // starts a new one. Example with a batch count of 2 and 5 MB: files a, b, c of 1
                // MB each give the batch [a, b]; c fails the count test, so a and b are flushed
                // and c opens the next batch. The cap is checked only before each file.
                while (buv_list.Count < max_out_file_num)
                {
                    
                    if (idx_code_ready >= ready_list.Count)
                        break;

                    long f_size = file_utils.get_file_size(ready_list[idx_code_ready], false, !is_first_iteration);

                    if ((curr_archive_items_num == 0)
                        ||
                        (
                            f_size + curr_arch_file_size < (max_arch_size_mb_440 * 1024 * 1024) 
                            && curr_archive_items_num < max_arch_quant_440)
                        )
                    {
                    
                        curr_arch_file_list.Add(ready_list[idx_code_ready]);
                        ++curr_archive_items_num;

                        curr_arch_file_size += f_size;
                    }
                    else
                    {
                        for(int c_xx = 0; c_xx < curr_arch_file_list.Count; c_xx++)
                        {
                            buv_list.Add(curr_arch_file_list[c_xx]);
                        }

                        curr_arch_file_list = new List<string>();
                        curr_arch_file_size = f_size;
                        curr_archive_items_num = 1;

                        curr_arch_file_list.Add(ready_list[idx_code_ready]);
                    }

                    ++idx_code_ready;
                }

                // The last open batch is appended while room remains, or when nothing was flushed.
                // So a non-empty ready_list always yields at least one batch.
                if ((buv_list.Count < max_out_file_num) || (buv_list.Count == 0))
                {
                    for (int c_xx = 0; c_xx < curr_arch_file_list.Count; c_xx++)
                    {
                        buv_list.Add(curr_arch_file_list[c_xx]);
                    }
                }

                f_mas = new string[buv_list.Count];

                int i = 0;
                foreach (string p_value in buv_list)
                {
                    f_mas[i++] = p_value;
                }

                // True only when every ready file was returned and the directory held no other
                // qualifying files; otherwise files remain for a later call.
                if ((buv_list.Count == ready_list.Count) && (buv_list.Count == all_find))
                {
                    return true;
                }

                return false;
            }

            // BVS groups: each BVS file whose full path is at least 50 characters is returned
            // together with its BVD files. The BVD files are found by replacing BVS with BVD in
            // the name and matching that stem plus *.xml in the same directory. BVS files with
            // shorter paths are not returned on this path.
            if (buv_list.Count < max_out_file_num)
            {
                foreach (string bvs_item in bvs_list)
                {
                    int f_len;
                    string bvs_file_part = Path.GetFileNameWithoutExtension(bvs_item).ToUpper();

                    if (bvs_item.Length >= 50)
                    {
                        bvs_file_part = bvs_file_part.Replace("BVS", "BVD");
                        f_len = bvs_file_part.Length;

                        FileInfo[] dir_rel_files_items = (new DirectoryInfo(search_path)).GetFiles(bvs_file_part + "*.xml");
                        // Related files are ordered by the part of the name after the stem and one
                        // separator character. For example, stem BVD_X gives the keys 1.xml and
                        // 2.xml for BVD_X_1.xml and BVD_X_2.xml.
                        dir_rel_files_items = dir_rel_files_items.OrderBy(p => p.Name.Substring(f_len + 1)).ToArray();

                        // A group is all-or-nothing: if any related file cannot be locked on a
                        // non-first iteration, or is empty, neither the BVS nor any of its BVDs is
                        // returned. Those BVDs are still removed from bvd_list, so they are not
                        // returned on their own either.
                        bool skip_bvd_fl = false;
                        for (int fileIndex = 0; fileIndex < dir_rel_files_items.Length; fileIndex++)
                        {
                            string some_bvd_item = dir_rel_files_items[fileIndex].FullName;

                            //introdução para evitar duplicações
                            if (bvd_list.Contains(some_bvd_item))
                            {
                                bvd_list.Remove(some_bvd_item);
                            }

                            if (!is_first_iteration)
                            {
                                if (!file_utils.try_block_file(dir_rel_files_items[fileIndex].FullName, 6))
                                {
                                    skip_bvd_fl = true;
                                } 
                            }

                            if (file_utils.get_file_size(dir_rel_files_items[fileIndex].FullName,false, !is_first_iteration) == 0)
                            {
                                skip_bvd_fl = true;
                            }

                        }

                        if (skip_bvd_fl == false)
                        {
                            buv_list.Add(bvs_item);

                            for (int fileIndex = 0; fileIndex < dir_rel_files_items.Length; fileIndex++)
                            {
                                buv_list.Add(dir_rel_files_items[fileIndex].FullName);
                            }
                        }

                        // The cap is checked after each whole group, so buv_list can end above the
                        // cap by at most one group.
                        if (buv_list.Count > max_out_file_num)
                        {
                            break;
                        }
                    }
                }
            }

            // BVDs not claimed by any BVS group are added in directory order. On non-first
            // iterations only the ones that can be locked are added.
            for (int bvd_idx = 0; bvd_idx < bvd_list.Count; bvd_idx++)
            {
                if (buv_list.Count > max_out_file_num)
                {
                    break;
                }

                if (is_first_iteration)
                {
                    buv_list.Add(bvd_list[bvd_idx]);
                }
                else
                {
                    if (!is_first_iteration)
                    {
                        if (file_utils.try_block_file(bvd_list[bvd_idx], 6))
                        {
                            buv_list.Add(bvd_list[bvd_idx]);
                        }
                    }
                }
            }

            // BDS groups follow the BVS rules, except that related BDD files are matched as the
            // stem plus *.arj.
            if (buv_list.Count < max_out_file_num)
            {
                foreach (string bds_item in bds_list)
                {
                    int f_len;
                    string bds_file_part = Path.GetFileNameWithoutExtension(bds_item).ToUpper();

                    if (bds_item.Length >= 50)
                    {
                        bds_file_part = bds_file_part.Replace("BDS", "BDD");
                        f_len = bds_file_part.Length;

                        FileInfo[] dir_rel_files_items = (new DirectoryInfo(search_path)).GetFiles(bds_file_part + "*.arj");
                        dir_rel_files_items = dir_rel_files_items.OrderBy(p => p.Name.Substring(f_len + 1)).ToArray();

                        bool skip_bdd_fl = false;
                        for (int fileIndex = 0; fileIndex < dir_rel_files_items.Length; fileIndex++)
                        {
                            string some_bdd_item = dir_rel_files_items[fileIndex].FullName;

                            //introdução para evitar duplicações
                            if (bdd_list.Contains(some_bdd_item))
                            {
                                bdd_list.Remove(some_bdd_item);
                            }

                            if (!is_first_iteration)
                            {
                                if (!file_utils.try_block_file(dir_rel_files_items[fileIndex].FullName, 6))
                                {
                                    skip_bdd_fl = true;
                                } 
                            }

                            if (file_utils.get_file_size(dir_rel_files_items[fileIndex].FullName, false, !is_first_iteration) == 0)
                            {
                                skip_bdd_fl = true;
                            }

                        }

                        if (skip_bdd_fl == false)
                        {
                            buv_list.Add(bds_item);

                            for (int fileIndex = 0; fileIndex < dir_rel_files_items.Length; fileIndex++)
                            {
                                buv_list.Add(dir_rel_files_items[fileIndex].FullName);
                            }
                        }

                        if (buv_list.Count > max_out_file_num)
                        {
                            break;
                        }
                    }
                }
            }


            // Leftover BDDs follow the same rules as leftover BVDs.
            for (int bdd_idx = 0; bdd_idx < bdd_list.Count; bdd_idx++)
            {
                if (buv_list.Count > max_out_file_num)
                {
                    break;
                }

                if (is_first_iteration)
                {
                    buv_list.Add(bdd_list[bdd_idx]);
                }
                else
                {
                    if (!is_first_iteration)
                    {
                        if (file_utils.try_block_file(bdd_list[bdd_idx], 6))
                        {
                            buv_list.Add(bdd_list[bdd_idx]);
                        }
                    }
                }
            }

            // Remaining slots go to other files in directory order, and the return value depends
            // only on this list. Example: cap 250, 200 chosen, 30 others gives miss 50, reduced to
            // 30, and returns true; with 80 others the first 50 are added and false is returned.
            // When the cap is already reached, the result is true only if there are no other
            // files.
            int miss_files_count = 0;
            if (buv_list.Count < max_out_file_num)
            {
                miss_files_count = max_out_file_num - buv_list.Count;

                if (miss_files_count >= other_files_list.Count)
                {
                    miss_files_count = other_files_list.Count;

                    b_enum_all = true;
                }
                else
                {
                    b_enum_all = false;
                }
            }
            else
            {
                if (other_files_list.Count > 0)
                {
                    b_enum_all = false;
                }
                else
                {
                    b_enum_all = true;
                }
            }


            for (int fileIndex = 0; fileIndex < miss_files_count; fileIndex++)
            {
                buv_list.Add(other_files_list[fileIndex]);
            }

            // The out array keeps buv_list order.
            f_mas = new String[buv_list.Count];

            int k = 0;
            foreach (string p_value in buv_list)
            {
                f_mas[k++] = p_value;
            }
            
            return b_enum_all;
        }
    }
}
