/*
 * Pick out complete ZBR.md5 file sets from a folder for the workflow to process. Files matching
 * the mask are sorted by creation time. Files on the exclude list, compared by full path and
 * ignoring case, are dropped. The rest are grouped by base name. A group is returned only when it
 * holds exactly the expected files. At most four groups are returned per call. The return value is
 * false when a further complete group had to be left out.
 */
using ixvobex;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace lkcb_workflow
{

    //======================================================================
    //======================================================================
    internal class ZbrMd5InFileEnumerator : RCFileEnumerator
    {
        /// <summary>
        /// Used both as the exact size of an incoming group and as the most groups returned in one
        /// call.
        /// </summary>
        const int max_files_group = 4;


        //------------------------------------------------
        public override void reset()
        {
            was_called = false;
        }

        //------------------------------------------------
        public override bool enum_files_by_mask(out String[] f_mas, String mask, String[] exclude_files, bool inversion_flag)
        {
            f_mas = new string[0];
            was_called = true;
            bool ret_val = true;

            file_utils.split_long_mask_for_short(mask, out string work_dir, out string short_mask);

            // A missing folder is not an error. The call returns true with an empty list.
            if ( Directory.Exists(work_dir) == false )
            {
                return true;
            }

            FileInfo[] files_arr = new System.IO.DirectoryInfo(work_dir).GetFiles(short_mask);

            // This sorting affects only the order of files inside each group. The groups
            // themselves are visited in the SortedList's key order.
            files_arr = files_arr.OrderBy(p => p.CreationTime).ToArray();

            List<string> zbr_md5_files = new List<string>();

            // -------------------
            SortedList<string, List<string>> file_groups = new SortedList<string, List<string>>();

            for (int i = 0; i < files_arr.Length; i++)
            {
                bool exclude_flag = false;

                for (int j = 0; j < exclude_files.Length; j++)
                {
                    if (exclude_files[j].ToLower() == files_arr[i].FullName.ToLower())
                    {
                        files_arr[i] = null;
                        exclude_flag = true;
                        break;
                    }
                }

                if (!exclude_flag)
                {
                    string fname = files_arr[i].Name.ToLower();
                    string base_fname = ZbrMd5Factory.get_base_short_fname_from_fpath(fname);

                    // Only these four suffixes take part. Other matching files are ignored and
                    // never block a group.
                    if (fname.EndsWith(".sig.md5") ||
                        fname.EndsWith(".enc.md5") ||
                        fname.EndsWith(".xml.sig") ||
                        fname.EndsWith(".xml.enc") )
                    {
                        if (!file_groups.ContainsKey(base_fname))
                        {
                            file_groups[base_fname] = new List<string>();
                        }

                        file_groups[base_fname].Add(files_arr[i].FullName);
                    }
                }
            }

            int processed_file_groups = 0;

            foreach (string base_es_fname in file_groups.Keys)
            {
                List<string> es_group = file_groups[base_es_fname];

                // A group with extra or missing members, such as a resent duplicate, is skipped,
                // and the skip does not count toward the limit.
                if (es_group.Count == max_files_group)
                {
                    bool sig_md5_found = false;
                    bool sig_file_found = false;
                    bool enc_file_found = false;
                    bool enc_md5_found = false;

                    for (int i = 0; i < es_group.Count; i++)
                    {
                        string lower_fname = Path.GetFileName(es_group[i]).ToLower();

                        if (lower_fname.EndsWith(".sig.md5"))
                        {
                            sig_md5_found = true;
                        }

                        if (lower_fname.EndsWith(".enc.md5"))
                        {
                            enc_md5_found = true;
                        }

                        if (lower_fname.EndsWith(".xml.sig"))
                        {
                            sig_file_found = true;
                        }

                        if (lower_fname.EndsWith(".xml.enc"))
                        {
                            enc_file_found = true;
                        }
                    }

                    // All four kinds must be present. Four files that include two copies of one
                    // kind do not qualify.
                    if (sig_md5_found & sig_file_found & enc_file_found & enc_md5_found)
                    {
                        if (processed_file_groups < max_files_group)
                        {
                            zbr_md5_files.AddRange(es_group);
                            ++processed_file_groups;
                        }
                        else
                        {
                            // Reaching a fifth complete group stops the scan and returns false.
                            // The four already collected are still returned.
                            ret_val = false;
                            break;
                        }
                    }
                }
            }
            // -------------------

            f_mas = zbr_md5_files.ToArray();
            return ret_val;
        }
    }

    //======================================================================
    //======================================================================
    internal class ZbrMd5OutFileEnumerator : RCFileEnumerator
    {
        const int max_files_group = 4;


        //------------------------------------------------
        public override void reset()
        {
            was_called = false;
        }

        //------------------------------------------------
        public override bool enum_files_by_mask(out String[] f_mas, String mask, String[] exclude_files, bool inversion_flag)
        {
            f_mas = new string[0];
            was_called = true;
            bool ret_val = true;

            file_utils.split_long_mask_for_short(mask, out string work_dir, out string short_mask);

            if (Directory.Exists(work_dir) == false)
            {
                return true;
            }

            FileInfo[] files_arr = new System.IO.DirectoryInfo(work_dir).GetFiles(short_mask);

            files_arr = files_arr.OrderBy(p => p.CreationTime).ToArray();

            List<string> zbr_md5_files = new List<string>();

            // -------------------
            SortedList<string, List<string>> file_groups = new SortedList<string, List<string>>();

            for (int i = 0; i < files_arr.Length; i++)
            {
                bool exclude_flag = false;

                for (int j = 0; j < exclude_files.Length; j++)
                {
                    if (exclude_files[j].ToLower() == files_arr[i].FullName.ToLower())
                    {
                        files_arr[i] = null;
                        exclude_flag = true;
                        break;
                    }
                }

                if (!exclude_flag)
                {
                    string fname = files_arr[i].Name.ToLower();
                    string base_fname = ZbrMd5Factory.get_base_short_fname_from_fpath(fname);

                    // A name like "a.zip.md5" does not end in ".zip", so each file falls under
                    // only one of the two suffixes.
                    if (fname.EndsWith(".zip.md5") ||
                        fname.EndsWith(".zip") )
                    {
                        if (!file_groups.ContainsKey(base_fname))
                        {
                            file_groups[base_fname] = new List<string>();
                        }

                        file_groups[base_fname].Add(files_arr[i].FullName);
                    }
                }
            }

            int processed_file_groups = 0;

            foreach (string base_es_fname in file_groups.Keys)
            {
                List<string> es_group = file_groups[base_es_fname];

                // The group size here is the literal 2, not max_files_group.
                if (es_group.Count == 2)
                {
                    bool is_md5_found = false;
                    bool is_zip_found = false;

                    for (int i = 0; i < es_group.Count; i++)
                    {
                        string lower_fname = Path.GetFileName(es_group[i]).ToLower();

                        if (lower_fname.EndsWith(".zip.md5"))
                        {
                            is_md5_found = true;
                        }
                        if (lower_fname.EndsWith(".zip"))
                        {
                            is_zip_found = true;
                        }
                    }

                    if (is_md5_found & is_zip_found)
                    {
                        if (processed_file_groups < max_files_group)
                        {
                            zbr_md5_files.AddRange(es_group);
                            ++processed_file_groups;
                        }
                        else
                        {
                            // As for incoming sets, a complete group beyond the fourth ends the
                            // scan and returns false with four groups collected.
                            ret_val = false;
                            break;
                        }
                    }
                }
            }
            // -------------------
            f_mas = zbr_md5_files.ToArray();
            return ret_val ;
        }
    }

    // =======================================================================
    // =======================================================================
}
