/*
 * Error event for incoming files that keeps five parallel per-file lists: name, archive flag,
 * error text, code and description. It is built either by adding files one at a time or by reading
 * rows back from the database. On load it recovers the SMEV client and request ids from the stored
 * error texts, and write_to_db appends the same key=value pairs back onto each non-empty error
 * text. When loaded rows carry archive flags, one archive entry can stand as the root of the other
 * files. Most queries below skip that entry through the same index rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace ixvobex
{
    public class REventRuleFileErrorFns440In : REventRuleFileError
    {
        //fns-440
        protected bool is_smev_evt_flag = false;

        long evt_id;
        /// <summary>
        /// Set only by the loading constructor when a row has a non-null is_archive, so events
        /// built through add_err_file_info never have a root archive entry.
        /// </summary>
        bool use_file_types;

        /// <summary>
        /// All five lists grow and shrink together; index i in each describes the same file.
        /// </summary>
        protected List<bool> arch_flags = new List<bool>();
        protected List<String> f_names = new List<string>();
        protected List<String> err_msgs = new List<string>();
        protected List<int> pb_codes = new List<int>();
        protected List<String> pd_descriptions = new List<string>();

        //work
        DateTime evt_date_time = DateTime.MinValue;

        //smev
        protected String smev_zapr_id = "";
        protected String smev_msg_client_id = "";

        public REventRuleFileErrorFns440In(RCFileRecoverer _f_recvr, RCWorkContext _wc,
            String _full_err_text, String input_f_path)
            : base(_f_recvr, _wc, _full_err_text, input_f_path)
        {
        }

        public REventRuleFileErrorFns440In(RCFileRecoverer _f_recvr, RCWorkContext _wc,
            String _full_err_text)
            : base(_f_recvr, _wc, _full_err_text)
        {
        }

        //чтобы загрузить из БД
        public REventRuleFileErrorFns440In(Npgsql.NpgsqlDataReader dr, out bool err_load)
            : base(null, null, "")
        {
            // Stays true unless at least one row is read.
            err_load = true;

            try
            {
                while (dr.Read())
                {
                    err_load = false;
                    evt_id = (long)dr["evt_id"];
                    f_names.Add(dr["file_name"] as String);
                    if (dr["rc_error_message"] != DBNull.Value)
                    {
                        err_msgs.Add(dr["rc_error_message"] as String);
                    }
                    else
                    {
                        err_msgs.Add("");
                    }

                    if (dr["is_archive"] != DBNull.Value)
                    {
                        use_file_types = true;
                        arch_flags.Add((bool)dr["is_archive"]);
                    }
                    else
                    {
                        arch_flags.Add(false);
                    }

                    // Loaded rows carry no code or description yet: -1 and "".
                    pb_codes.Add(-1);
                    pd_descriptions.Add("");
                }
            }
            finally
            {
                dr.Close();
            }


            // Each error text is searched for both keys; a later text overwrites ids found in an
            // earlier one.
            for (int i = 0; i < err_msgs.Count; ++i)
            {

                String s = err_msgs[i];
                String st1 = "smev_zapros_id=";
                String st2 = "smev_client_id=";

                int ind_1 = s.IndexOf(st1);
                int ind_2 = s.IndexOf(st2);

                if (ind_1 > -1)
                {
                    smev_zapr_id = base_utils.read_string_from_idx(s, ind_1 + st1.Length);
                }

                if (ind_2 > -1)
                {
                    smev_msg_client_id = base_utils.read_string_from_idx(s, ind_2 + st2.Length);
                }
            }

        }

        public override long write_to_db(PsDb db_conn)
        {
            // The base insert runs first to get the event id that every file row below references.
            long my_new_id = base.write_to_db(db_conn);

            // If any file is an archive, every row gets an explicit true/false; otherwise
            // is_archive is written as NULL.
            bool is_excl = false;
            for (int i = 0; i < arch_flags.Count; i++)
            {
                if (arch_flags[i])
                    is_excl = true;
            }

            //собираем коды
            String cds = "";
            // With client id A and request id B, cds is ", smev_client_id=A, smev_zapros_id=B".
            // These are the keys the loading constructor searches for.
            if (smev_msg_client_id != "" || smev_zapr_id != "")
            {
                if (smev_msg_client_id != "")
                {
                    cds += ", smev_client_id=" + smev_msg_client_id;
                }

                if (smev_zapr_id != "")
                {
                    cds += ", smev_zapros_id=" + smev_zapr_id;
                }
            }

            for (int i = 0; i < f_names.Count; i++)
            {
                String is_exl_par = "NULL";
                if (is_excl)
                    is_exl_par = arch_flags[i] ? "true" : "false";

                // An empty error text gets a row without rc_error_message and without the SMEV
                // codes.
                if (String.IsNullOrEmpty(err_msgs[i]))
                {
                    db_conn.do_command_query_par("INSERT INTO s_events_files_440err(evt_id, file_name, is_archive) " +
                        "VALUES(" + my_new_id.ToString() + ",:param01," + is_exl_par + ")", new String[] { f_names[i] }, true);
                }
                else
                {
                    db_conn.do_command_query_par("INSERT INTO s_events_files_440err(evt_id, file_name, is_archive, rc_error_message) " +
                        "VALUES(" + my_new_id.ToString() + ",:param01," + is_exl_par + ",:param02)", new String[] { f_names[i], err_msgs[i] + cds }, true);
                }
            }

            // Sets bit 16 in the flags of the event row just inserted, keeping any bits already
            // there.
            if (is_smev_evt_flag)
            {
                db_conn.do_command_query("UPDATE s_events SET flags=flags | " + "16" +
                    " WHERE evt_id=" + my_new_id.ToString());
            }

            return my_new_id;
        }


        public String get_smev_client_id
        {
            get { return smev_msg_client_id; }
        }

        public String get_smev_zapr_id
        {
            get { return smev_zapr_id; }
        }

        /// <summary>
        /// Stores only the file name, dropping the directory. pb_codes and pd_descriptions start
        /// unset at -1 with an empty description for files added this way.
        /// </summary>
        public void add_err_file_info(String f_name, bool is_arch_file, String err_msg)
        {
            arch_flags.Add(is_arch_file);
            f_names.Add(Path.GetFileName(f_name));
            err_msgs.Add(err_msg);
            pb_codes.Add(-1);
            pd_descriptions.Add("");
        }

        public void add_smev_in_msg_params(String source_cl_id, String zapr_id)
        {
            smev_msg_client_id = source_cl_id;
            smev_zapr_id = zapr_id;
        }


        /// <summary>
        /// Counts the files but leaves out the root archive entry. For loaded rows [archive, a, b]
        /// with use_file_types set the result is 2; with every flag true it is 3.
        /// </summary>
        public int get_real_f_count()
        {
            int exp_i = -1;
            int NNNN = 0;
            bool fake_f_is_found = false;

            for (int i = 0; i < f_names.Count; i++)
            {
                if (arch_flags[i] && use_file_types)
                {
                    exp_i = i;
                }

                if (!arch_flags[i])
                {
                    fake_f_is_found = true;
                }

                NNNN++;
            }

            //почистим пустышку
            if (exp_i > -1 && fake_f_is_found && NNNN > 0)
            {
                NNNN--;
            }

            return NNNN;
        }


        /// <summary>
        /// Counts only names from get_f_names, so the root archive entry is never counted.
        /// </summary>
        public int get_kwtfcb_count()
        {
            int wl_t = 0;
            List<String> fns = get_f_names();
            for (int i = 0; i < fns.Count; i++)
            {
                if (FnsDbFactory.is_f_name_kwtfcb(fns[i]))
                {
                    wl_t++;
                }
            }

            return wl_t;
        }


        /// <summary>
        /// Removes files that FnsDbFactory.is_f_name_kwtfcb matches from all five lists, keeping
        /// the root archive entry. Returns false when nothing is left but that entry, or nothing at
        /// all.
        /// </summary>
        public bool clear_kwtfcb()
        {
            int exp_i = -1;
            bool fake_f_is_found = false;

            for (int i = 0; i < f_names.Count; i++)
            {
                if (arch_flags[i] && use_file_types)
                {
                    exp_i = i;
                }

                if (!arch_flags[i])
                {
                    fake_f_is_found = true;
                }
            }


            int fk_ind = -1;

            //почистим пустышку
            if (exp_i > -1 && fake_f_is_found)
            {
                fk_ind = exp_i;
            }

            // Iterating backwards keeps the indices still to be visited valid after each RemoveAt.
            for (int i = f_names.Count - 1; i >= 0; i--)
            {
                if (i != fk_ind)
                {
                    if (FnsDbFactory.is_f_name_kwtfcb(f_names[i]))
                    {
                        f_names.RemoveAt(i);
                        err_msgs.RemoveAt(i);
                        arch_flags.RemoveAt(i);
                        pb_codes.RemoveAt(i);
                        pd_descriptions.RemoveAt(i);
                    }
                }
            }

            if (fk_ind > -1)
            {
                if (f_names.Count <= 1)
                {
                    return false;
                }
            }
            else if (f_names.Count == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns a copy of the names minus the root archive entry; changing the copy leaves the
        /// event untouched.
        /// </summary>
        public List<String> get_f_names()
        {
            int exp_i = -1;
            bool fake_f_is_found = false;
            List<String> ffn_lt = new List<string>();

            for (int i = 0; i < f_names.Count; i++)
            {
                if (arch_flags[i] && use_file_types)
                {
                    exp_i = i;
                }

                if (!arch_flags[i])
                {
                    fake_f_is_found = true;
                }

                ffn_lt.Add(f_names[i]);
            }

            //почистим пустышку
            if (exp_i > -1 && fake_f_is_found && ffn_lt.Count > 0)
            {
                ffn_lt.RemoveAt(exp_i);
            }

            return ffn_lt;
        }


        //возвращает true - если в базе уже имеется инфа о его коде ошибки
        public bool get_code_and_desc_by_f_name(String f_name, out int pb_code, out String pb_descr, out String rc_error)
        {
            rc_error = "";
            bool is_found = false;
            pb_descr = "";
            pb_code = -1;

            // Name comparison ignores case and skips the root archive entry; if several entries
            // match, the last one supplies the outputs.
            int exp_i = get_expandable_i();
            for (int i = 0; i < f_names.Count; i++)
            {
                if (f_names[i].ToLower() == f_name.ToLower()
                    && exp_i != i)
                {
                    is_found = true;
                    pb_code = pb_codes[i];
                    pb_descr = pd_descriptions[i];
                    rc_error = err_msgs[i];
                }
            }

            return is_found;
        }

        /// <summary>
        /// Matches when the caption begins with a stored file name, ignoring case; the last
        /// matching entry wins.
        /// </summary>
        public bool get_code_and_desc_by_f_tree_caption(String capt, out int pb_code, out String pb_descr, out String rc_error, out String _f_name)
        {
            rc_error = "";
            bool is_found = false;
            pb_descr = "";
            pb_code = -1;
            _f_name = "";

            int exp_i = get_expandable_i();
            for (int i = 0; i < f_names.Count; i++)
            {
                if (capt.ToLower().StartsWith(f_names[i].ToLower())
                    && exp_i != i)
                {
                    is_found = true;
                    pb_code = pb_codes[i];
                    pb_descr = pd_descriptions[i];
                    rc_error = err_msgs[i];
                    _f_name = f_names[i];
                }
            }

            return is_found;
        }

        /// <summary>
        /// Updates every non-root entry whose name matches, ignoring case.
        /// </summary>
        public void set_new_code_by_f_name(String f_name, int _pb_code, String _pb_secription)
        {
            int exp_i = get_expandable_i();
            for (int i = 0; i < f_names.Count; i++)
            {
                if (f_names[i].ToLower() == f_name.ToLower()
                    && exp_i != i)
                {
                    pb_codes[i] = _pb_code;
                    pd_descriptions[i] = _pb_secription;
                }
            }
        }

        /// <summary>
        /// Returns the last index flagged as archive, but only when use_file_types is set and at
        /// least one non-archive entry exists; otherwise -1.
        /// </summary>
        protected int get_expandable_i()
        {
            int exp_i = -1;
            bool fake_f_is_found = false;

            for (int i = 0; i < arch_flags.Count; i++)
            {
                if (arch_flags[i] && use_file_types)
                {
                    exp_i = i;
                }

                if (!arch_flags[i])
                {
                    fake_f_is_found = true;
                }
            }

            if (exp_i != -1 && fake_f_is_found)
            {
                return exp_i;
            }

            return -1;
        }


        /// <summary>
        /// Same rule as get_expandable_i, but returns the root entry's name instead of its index.
        /// </summary>
        public bool is_expandable(out String root_f_name)
        {
            root_f_name = "";
            bool fake_f_is_found = false;
            String exp_st = "";

            for (int i = 0; i < arch_flags.Count; i++)
            {
                if (arch_flags[i] && use_file_types)
                {
                    exp_st = f_names[i];
                }

                if (!arch_flags[i])
                {
                    fake_f_is_found = true;
                }
            }

            if (exp_st != "" && fake_f_is_found)
            {
                root_f_name = exp_st;
                return true;
            }
            return false;
        }

        public bool get_is_smev()
        {
            return is_smev_evt_flag;
        }

        public void set_is_smev()
        {
            is_smev_evt_flag = true;
        }


        public void set_date_time(DateTime dt)
        {
            evt_date_time = dt;
        }

        public DateTime get_date_time()
        {
            return evt_date_time;
        }

        /// <summary>
        /// True only for exactly one file whose name without extension starts with FNS1_ or FNS2_,
        /// ignoring case.
        /// </summary>
        public bool is_evt_6952_arch_error()
        {
            if (f_names.Count != 1) return false;

            if (Path.GetFileNameWithoutExtension(f_names[0]).ToUpper().StartsWith("FNS1_")
               || Path.GetFileNameWithoutExtension(f_names[0]).ToUpper().StartsWith("FNS2_"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True only for exactly one file whose name without extension starts with UNS_, ignoring
        /// case.
        /// </summary>
        public bool is_evt_ens403_arch_error()
        {
            if (f_names.Count != 1) return false;

            if (Path.GetFileNameWithoutExtension(f_names[0]).ToUpper().StartsWith("UNS_"))
            {
                return true;
            }

            return false;
        }
    }
}
