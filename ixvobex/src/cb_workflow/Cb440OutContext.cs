/*
 * Collects outgoing 440 documents for one session, checks them, packs them into signed transport
 * archives and delivers those archives to an output folder or a SMEV adapter queue. Callers route
 * each input through add_source_doc, then call sort_input_files2 to attach BVD and BDD files to
 * their BVS and BDS parents and to compute initial_input_count, then call scan_input_for_db_errors
 * to drop files and groups that fail the duplicate, XSD or pre-send checks and to fill db_files.
 * arch_tran_tmp is then called repeatedly; each call takes files through get_next_working_file
 * until a limit is hit or input runs out, builds and registers one archive and appends it to
 * result_files, which copy_tran_res later delivers one per call in order. Error and archive
 * statistics gather in stat_out_errors and stat_out_archs until flush_note_stat_data, and the
 * remaining methods build acknowledgement and emulation envelopes, resend stored archives and
 * generate test files.
 */
using Npgsql;
using ixvobex;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using static ixvobex.file_utils;

namespace cb_workflow
{
    class Cb440OutContext
    {
        /// <summary>
        /// When true, every check_* method skips the duplicate check, BVS and BDS groups also skip
        /// the XSD check, read_file_specs is told authorisation is done, and arch_tran_tmp skips
        /// the database registration. set_auth_stop turns it on.
        /// </summary>
        public bool auth_stop = false;

        protected RCFnsConfig fns_conf;
        protected FnsDbFactory db_factory;
        /// <summary>
        /// Created in init_dirs with the current out_es_sorting copied into it, so the sort mode
        /// must be assigned before init_dirs runs.
        /// </summary>
        protected RCXsdCheckerFns xsd_checker;

        /// <summary>
        /// Full file names set through set_pb_error_files; a file listed here goes to
        /// read_file_specs with the authorisation-done flag set, the same as when auth_stop is on.
        /// </summary>
        protected List<string> pb_err_files = new List<string>();

        /// <summary>
        /// Output mode that selects archive naming, zip or ARJ packing, encryption, envelope type
        /// and target folders throughout the class; the constructor overwrites this default.
        /// </summary>
        protected EFns440OptOutEsSorting out_es_sorting = EFns440OptOutEsSorting.FNS_OUT_440_SEL;

        /// <summary>
        /// Date placed in the archive names built by arch_tran_tmp; the constructor overwrites it
        /// with the caller's date.
        /// </summary>
        protected DateTime now_date = DateTime.Now.Date;
        /// <summary>
        /// When true, add_source_doc parks BVD and BDD files in the temporary lists and
        /// sort_input_files2 attaches them by name; when false they attach at once to the last
        /// parent added. sort_input_files2 clears it.
        /// </summary>
        protected bool use_sort_in_addition = true;
        /// <summary>
        /// PB1_ and PB2_ files, taken by get_next_working_file after every BUV file and before any
        /// BVS group.
        /// </summary>
        protected List<string> pb_files = new List<string>();
        /// <summary>
        /// BUV files, taken first by get_next_working_file; an archive that took the last of them
        /// is closed right after it.
        /// </summary>
        protected List<string> buv_files = new List<string>();
        /// <summary>
        /// Files with no recognised prefix, plus BVD and BDD files that found no parent; taken last
        /// when archiving.
        /// </summary>
        protected List<string> other_files = new List<string>();
        /// <summary>
        /// BVS parents, each with its attached BVD children; get_next_working_file consumes this
        /// list from the front and removes a group once all its files are taken.
        /// </summary>
        protected List<Cb440OutBVSdoc> bvs_files = new List<Cb440OutBVSdoc>();
        /// <summary>
        /// BVD files held for sort_input_files2 while use_sort_in_addition is set.
        /// </summary>
        List<RCFileInfo> _bvd_tmp_files = new List<RCFileInfo>();
        // BDDud-ы с документами выписки ИСН из ЕГРН
        protected List<Cb440OutBVSdoc> bds_files = new List<Cb440OutBVSdoc>();
        /// <summary>
        /// BDD files held for sort_input_files2 while use_sort_in_addition is set.
        /// </summary>
        List<RCFileInfo> _bdd_tmp_files = new List<RCFileInfo>();

        /// <summary>
        /// Paths of the built archives; copy_tran_res replaces each entry with its delivery path.
        /// The two lists below are appended in the same step, so one index describes one archive in
        /// all three.
        /// </summary>
        public List<string> result_files = new List<string>();
        /// <summary>
        /// Database transport ids of the archives, at the same index as result_files.
        /// </summary>
        protected List<long> result_files_tran_id = new List<long>();
        /// <summary>
        /// Request GUID created for each archive in arch_tran_tmp and reused as the request id when
        /// copy_tran_res builds the envelope.
        /// </summary>
        protected List<string> result_files_smev_zapr_id = new List<string>();

        protected PsDb db_conn;
        /// <summary>
        /// Index of the next archive copy_tran_res delivers.
        /// </summary>
        int result_files_index = 0;
        /// <summary>
        /// Cursors into buv_files, other_files and pb_files for get_next_working_file; the BVS and
        /// BDS lists are consumed by removal instead of by cursor.
        /// </summary>
        int buv_index = 0;
        int other_index = 0;
        int pb_index = 0;
        /// <summary>
        /// Running count of documents put into archives over all arch_tran_tmp calls, reported with
        /// initial_input_count as progress.
        /// </summary>
        protected int input_files_processed_counter = 0;

        /// <summary>
        /// Staging folder inside the session folder; holds the files of the one archive being built
        /// and is emptied after each archive.
        /// </summary>
        string arch_tmp_dir = "";
        /// <summary>
        /// Session folder named after sess_guid; built archives are written here and
        /// clear_tmp_files deletes the whole folder.
        /// </summary>
        string arch_tmp_dir_out = "";
        /// <summary>
        /// Timestamped folder for envelopes and acknowledgement files; its parent is kept across
        /// sessions and pruned by clear_tmp_files.
        /// </summary>
        string tmp_cba_out_dir = "";
        /// <summary>
        /// Timestamped folder where archives are cached in CBA mode; the cached path is stored in
        /// tran_res_f_info.
        /// </summary>
        string tmp_cba_out_tran_dir = "";

        /// <summary>
        /// GUID created in init_dirs; names the session folder and tags every statistics record.
        /// </summary>
        string sess_guid = "";

        /// <summary>
        /// Stays -1 until sort_input_files2 counts the inputs; scan_input_for_db_errors then
        /// subtracts rejected files.
        /// </summary>
        protected int initial_input_count = -1;
        /// <summary>
        /// Requisites of every checked file, keyed by upper-case name without extension;
        /// arch_tran_tmp looks up each file it archives here, so every file it takes must have
        /// passed a check_* method.
        /// </summary>
        protected Dictionary<string, FnsDocRequistes> db_files = new Dictionary<string, FnsDocRequistes>();
        /// <summary>
        /// Set by set_notify_list; send_out_err_notify sends to each entry.
        /// </summary>
        protected List<RCNotify> err_notifyes = new List<RCNotify>();
        // список трансп.архивов, сформированных по отдельной сессии (для агрегации и отправки в ЦОДД)
        protected List<Fns311440NoteInfoOut_Stat> stat_out_archs = new List<Fns311440NoteInfoOut_Stat>();

        // список зарегистрированнных ошибочных файлов (для агрегации и отправки в ЦОДД)
        protected List<Fns311440NoteInfoOut_ErrStat> stat_out_errors = new List<Fns311440NoteInfoOut_ErrStat>();

        public static void gen_bdds_files()
        {
        }

        /// <summary>
        /// Test helper: copies each XML file of a fixed folder 201 times, putting the counters 1000
        /// to 1200 into the name. File names need at least 14 characters, and File.Copy throws if a
        /// target already exists.
        /// </summary>
        public static void gen_test_vipisk_files()
        {
            List<string> out_file_list = new List<string>();
            List<string> new_file_list = new List<string>();

            string[] old_files = Directory.GetFiles(@"c:\temp\440p_test", "*.xml", SearchOption.TopDirectoryOnly);
            string dest_dir = @"D:\440_present\out_messages_01";
            for (int k = 0; k < old_files.Length; k++)
            {
                out_file_list.Add(old_files[k]);
                string short_name = Path.GetFileName(old_files[k]);
                for (int i = 1000; i <= 1200; i++)
                {
                    // Keeps the first 10 characters, puts the four-digit counter in characters 10
                    // to 13 and keeps the rest; with counter 1005 those four characters become
                    // "1005".
                    string new_f_name = short_name.Substring(0, 10) + i.ToString("D4") + short_name.Substring(14);
                    File.Copy(out_file_list[k], Path.Combine(dest_dir, new_f_name));
                }
            }
        }
        /// <summary>
        /// Writes the table rows of every BVS group, in list order, to one file that is
        /// overwritten, using the system default encoding.
        /// </summary>
        public void write_bvs_table(string full_f_name)
        {
            StreamWriter sw = new StreamWriter(full_f_name, false, System.Text.Encoding.Default);

            for (int k = 0; k < bvs_files.Count; k++)
            {
                bvs_files[k].write_table(sw);
            }
            sw.Flush();
            sw.Close();
        }
        /// <summary>
        /// Test helper that writes a file of size random bytes with a made-up name and returns that
        /// short name. For BVD the name comes from orig_bvs, which needs at least 50 characters,
        /// and bvs_counter rises by one; for every other type global_counter rises by one.
        /// </summary>
        public static string generate_doc_file(string out_dir, string doc_type, int size, ref int global_counter, ref int bvs_counter, string orig_bvs = "")
        {
            string result = "";
            if (doc_type != "BVD")
            {
                // The prefix depends on doc_type; types not listed here keep PNO. For example BNS
                // with global_counter 7 gives "BNS1_ZSN19999999_1111<date>_000007_<date>_9999.xml"
                // and leaves the counter at 8.
                string pref = "PNO";
                if (doc_type == "BNS") pref = "ZSN";
                if (doc_type == "BOS") pref = "RPO";
                if (doc_type == "BNP") pref = "PKO";
                if (doc_type == "BVS") pref = "ZSV";
                string dop_req_file_name = pref + "19999999_1111" + DateTime.Now.ToString("yyyyMMdd") + "_" + (global_counter++).ToString("D6");
                if (doc_type == "PB1") result = (doc_type + "_" + dop_req_file_name + ".xml");
                
                else if (doc_type == "PB2") result = (doc_type + "_" + dop_req_file_name + "_9999.xml");
                else result = (doc_type + "1_" + dop_req_file_name + "_" + DateTime.Now.ToString("yyyyMMdd") + "_9999.xml");
            }
            else
            {
                // The first 50 characters of the parent name with BVS changed to BVD, then
                // _000001_ and the six-digit child counter; with bvs_counter 3 the name ends
                // "_000001_000003.xml".
                result = orig_bvs.Substring(0, 50).Replace("BVS", "BVD") + "_000001_" + (bvs_counter++).ToString("D6") + ".xml";
            }

            byte[] tmp_res = new byte[size];
            Random rnd = new Random();
            rnd.NextBytes(tmp_res);

            if (!Directory.Exists(out_dir)) Directory.CreateDirectory(out_dir);
            string full_name = out_dir + @"\" + result;
            // File.Delete does not fail on a missing file, so a file of the same name is simply
            // replaced.
            File.Delete(full_name);
            File.WriteAllBytes(full_name, tmp_res);

            return result;
        }
        /// <summary>
        /// Test helper that reads a semicolon-separated volume table and calls generate_doc_file
        /// for each row. Row 0 is taken as the header, rows with fewer than 7 cells or with a 7th
        /// cell other than "0" are skipped, cell 0 gives the type and cell 2 the size.
        /// </summary>
        public static void generate_files(string out_dir, string patt_file)
        {
            patt_file = @"C:\temp\объемы по 440п детализация 28.02.2019.csv";

            string[] rows = File.ReadAllLines(patt_file);
            int global_counter = 1;
            int last_bvs_counter = 1;
            string last_bvs_generated = "";
            for (int i = 1; i < rows.Length; i++)
            {
                string[] cur_cels = rows[i].Split(';');
                if (cur_cels.Length >= 7)
                {
                    string doc_type = cur_cels[0];
                    // Rows of type PB2 produce files of type BUV.
                    if (doc_type == "PB2") doc_type = "BUV";
                    // int.Parse throws on a size cell that is not a whole number, which stops the
                    // whole run.
                    int doc_size = int.Parse(cur_cels[2]);
                    if (cur_cels[6] == "0")
                    {
                        if (doc_type == "BVS")
                        {
                            // Each BVS row resets the child counter to 1 and is remembered, so the
                            // BVD rows below it become its children numbered from 1.
                            last_bvs_counter = 1;
                            last_bvs_generated = generate_doc_file(out_dir, doc_type, doc_size, ref global_counter, ref last_bvs_counter);
                        }
                        else if (doc_type == "BVD")
                        {
                            // BVD rows that come before any BVS row are skipped.
                            if (last_bvs_generated != "")
                            {
                                generate_doc_file(out_dir, doc_type, doc_size, ref global_counter, ref last_bvs_counter, last_bvs_generated);
                            }
                        }
                        else
                        {
                            generate_doc_file(out_dir, doc_type, doc_size, ref global_counter, ref last_bvs_counter);
                        }

                    }
                }
            }
        }

        public void set_auth_stop()
        {
            this.auth_stop = true;
        }
        /// <summary>
        /// Assigns out_es_sorting and fns_conf before init_dirs, because init_dirs passes both to
        /// the XSD checker; init_dirs may throw if the session folders cannot be created.
        /// </summary>
        public Cb440OutContext(string prog_dir, PsDb db_c, bool _use_sort_adition, RCFnsConfig _fns_conf, DateTime _now_date, EFns440OptOutEsSorting _out_es_sorting)
        {
            out_es_sorting = _out_es_sorting;
            db_conn = db_c;
            fns_conf = _fns_conf;
            init_dirs(prog_dir);
            use_sort_in_addition = _use_sort_adition;
            db_factory = new FnsDbFactory(db_conn, EFnsVolumeType.FNS_VOLUME_440, EDocIOType.DOC_OUT);
            now_date = _now_date;
        }

        /// <summary>
        /// Builds every folder of the session under prog_dir: a new session folder named with a
        /// fresh GUID plus its "in" staging subfolder, and timestamped, GUID-suffixed subfolders
        /// under 440_out_xml and 440_out_tran_zip whose parents stay across sessions.
        /// </summary>
        protected void init_dirs(string prog_dir)
        {
            sess_guid = base_utils.create_file_guid();

            arch_tmp_dir = prog_dir + "\\tmp_440out_" + sess_guid + "\\in";
            arch_tmp_dir_out = prog_dir + "\\tmp_440out_" + sess_guid;

            // A leftover folder of the same name is removed first so the session always starts
            // with an empty staging folder.
            if (Directory.Exists(arch_tmp_dir_out)) Directory.Delete(arch_tmp_dir_out, true);
            Directory.CreateDirectory(arch_tmp_dir_out);
            // Throws SystemException if a folder still does not exist after creation.
            if (!Directory.Exists(arch_tmp_dir_out)) throw new SystemException("Не удалось инициализировать временную папку \"" + arch_tmp_dir_out + "\"");
            Directory.CreateDirectory(arch_tmp_dir);
            if (!Directory.Exists(arch_tmp_dir)) throw new SystemException("Не удалось инициализировать временную папку \"" + arch_tmp_dir + "\"");

            xsd_checker = new RCXsdCheckerFns(TrGlobal.StrExeDir + @"\xsd_schemas", fns_conf, null,
                                              EFnsVolumeType.FNS_VOLUME_440, EDocIOType.DOC_OUT, false, false);
            xsd_checker.out_es_440_sorting = this.out_es_sorting;
            tmp_cba_out_dir = prog_dir + "\\440_out_xml";
            if (!Directory.Exists(tmp_cba_out_dir)) Directory.CreateDirectory(tmp_cba_out_dir);
            // The timestamp plus a second GUID keeps two sessions started in the same second in
            // different folders.
            tmp_cba_out_dir = tmp_cba_out_dir + "\\" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_") + base_utils.create_file_guid();
            Directory.CreateDirectory(tmp_cba_out_dir);

            tmp_cba_out_tran_dir = prog_dir + "\\440_out_tran_zip";
            if (!Directory.Exists(tmp_cba_out_tran_dir)) Directory.CreateDirectory(tmp_cba_out_tran_dir);
            tmp_cba_out_tran_dir = tmp_cba_out_tran_dir + "\\" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_") + base_utils.create_file_guid();
            Directory.CreateDirectory(tmp_cba_out_tran_dir);
        }
        /// <summary>
        /// Deletes the session folder and asks clear_subfolder_older to prune the parent folders of
        /// the envelope and archive caches, passing 20. Any exception is caught and logged as a
        /// warning, so cleanup never stops the caller.
        /// </summary>
        public void clear_tmp_files()
        {
            try
            {
                Directory.Delete(arch_tmp_dir_out, true);

                string err = "";
                clear_subfolder_older(Path.GetDirectoryName(tmp_cba_out_dir) + "\\", 20, "", out err);
                if (err != "")
                {
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки временной папки для 440-п", err);
                }
                clear_subfolder_older(Path.GetDirectoryName(tmp_cba_out_tran_dir) + "\\", 20, "", out err);
                if (err != "")
                {
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки временной папки для 440-п", err);
                }
            }
            catch (Exception e)
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки временной папки: " + e.Message, "").log();
            }
        }

        /// <summary>
        /// Reads the SMTP settings from the local database on every call and passes the texts and
        /// file list to every registered notify that is an RCNotifyFns440; other entries are
        /// skipped.
        /// </summary>
        protected void send_out_err_notify(string body_text, string event_info_text, List<string> long_f_names = null)
        {
            RCSmtpNoterConfig smtp_conf = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();
            for (int k = 0; k < err_notifyes.Count; k++)
            {
                RCNotifyFns440 not = err_notifyes[k] as RCNotifyFns440;
                if (not != null)
                {
                    not.try_send_notify_on_error(body_text, event_info_text, smtp_conf, long_f_names);
                }
            }
        }
        /// <summary>
        /// Sorts one input file into a list by the upper-cased prefix of its name; the order of the
        /// tests decides the list. Only BDD names may have an extension other than .xml, any other
        /// extension rejects the file with a notify and false, and names matching no prefix go to
        /// other_files. For example "bvd_x.XML" becomes "BVD_X", passes the extension test and
        /// reaches the BVD branch.
        /// </summary>
        public bool add_source_doc(string full_doc_path, out string err_txt)
        {
            err_txt = "";

            bool ok = true;
            string short_f_name_upper = Path.GetFileNameWithoutExtension(full_doc_path).ToUpper();

            if (Path.GetExtension(full_doc_path).ToLower() != ".xml" && !short_f_name_upper.StartsWith("BDD"))
            {
                err_txt = "Файл " + short_f_name_upper + " должен иметь расширение - xml";
                ok = false;
            }
            if (ok)
            {
                if (short_f_name_upper.StartsWith("PB1_") || short_f_name_upper.StartsWith("PB2_"))
                {
                    pb_files.Add(full_doc_path);
                }
                else if (short_f_name_upper.StartsWith("BUV"))
                {
                    buv_files.Add(full_doc_path);
                }
                else if (short_f_name_upper.StartsWith("BVS"))
                {
                    bvs_files.Add(new Cb440OutBVSdoc(full_doc_path));
                }
                else if (short_f_name_upper.StartsWith("BDS"))
                {
                    bds_files.Add(new Cb440OutBVSdoc(full_doc_path));
                }
                else if (short_f_name_upper.StartsWith("BVD"))
                {
                    // Without sorting, a BVD file attaches to the most recently added BVS, so
                    // input order must put each BVD after its BVS; with no BVS yet it is treated
                    // as an ordinary file.
                    if (!use_sort_in_addition)
                    {
                        if (bvs_files.Count == 0) other_files.Add(full_doc_path);
                        else bvs_files.Last().add_bvd_doc(full_doc_path);
                    }
                    else
                    {
                        _bvd_tmp_files.Add(new RCFileInfo(full_doc_path));
                    }
                }
                else if (short_f_name_upper.StartsWith("BDD"))
                {
                    // BDD files follow the same rule against the last BDS parent.
                    if (!use_sort_in_addition)
                    {
                        if (bds_files.Count == 0) other_files.Add(full_doc_path);
                        else bds_files.Last().add_bvd_doc(full_doc_path);
                    }
                    else
                    {
                        _bdd_tmp_files.Add(new RCFileInfo(full_doc_path));
                    }
                }
                else
                {
                    other_files.Add(full_doc_path);
                }
            }

            if (!ok) send_out_err_notify(err_txt, "", null);

            return ok;
        }

        /// <summary>
        /// Runs three checks in order and stops at the first failure: duplicate check (skipped when
        /// auth_stop), XSD check, then read_file_specs with its input_check_error. On failure it
        /// sends the notify, adds an REventRuleFileError to in_errors and a statistics record, and
        /// returns false; on success it stores the requisites in db_files.
        /// </summary>
        protected bool check_other_input_file(string full_f_name, List<REventRuleFileError> in_errors, RCWorkContext wc, RCFileRecoverer fr)
        {
            bool err = false;
            string notify_short_res_txt = "";
            string notify_long_res_txt = "";

            FnsDocRequistes db_f_ptr = new FnsDocRequistes(full_f_name);

            string db_err = "";

            // With auth_stop on, db_err stays empty, so the file goes straight to the XSD check.
            if (!auth_stop)
                db_factory.check_doc_for_dublies(full_f_name, out db_err);

            if (db_err != "")
            {
                notify_short_res_txt = "файл " + Path.GetFileName(full_f_name) + " не прошел проверку по уникальности";
                notify_long_res_txt = "файл " + Path.GetFileName(full_f_name) + " не прошел проверку по уникальности:\r\n";
                notify_long_res_txt += db_err;
                err = true;
            }

            if (!err) {
                string xsd_err = "";
                string xsd_prefix = FnsDbFactoryBase.get_prefix_for_xsd_check(Path.GetFileName(full_f_name), EFnsVolumeType.FNS_VOLUME_440);
                xsd_checker.check_document(full_f_name, xsd_prefix, out xsd_err);
                if (xsd_err != "")
                {
                    notify_short_res_txt = "файл " + Path.GetFileName(full_f_name) + " не прошел проверку по XSD-схеме формата";
                    notify_long_res_txt = "файл " + Path.GetFileName(full_f_name) + " не прошел проверку по XSD-схеме формата:\r\n";
                    notify_long_res_txt += xsd_err;
                    err = true;
                }
            }

            if (!err)
            {
                // Reading the specs with authorisation marked done happens both when auth_stop is
                // on and for files listed through set_pb_error_files.
                bool auth_done = auth_stop;
                if (pb_err_files.Contains(db_f_ptr.full_file_name)) auth_done = true;

                db_factory.read_file_specs(db_f_ptr, auth_done, false, null, this.out_es_sorting);

                // In SMEV_SEL mode every checked document is marked as a SMEV document before it
                // is archived.
                if (out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL) db_f_ptr.set_is_smev(true);

                if (db_f_ptr.input_check_error != "")
                {
                    notify_short_res_txt = "файл " + Path.GetFileName(full_f_name) + ":" + db_f_ptr.input_check_error;
                    notify_long_res_txt = "файл " + Path.GetFileName(full_f_name) + " не прошел проверку перед отправкой:\r\n";
                    notify_long_res_txt += db_f_ptr.input_check_error;
                    err = true;
                }
            }
            if (err)
            {
                send_out_err_notify(notify_long_res_txt, notify_short_res_txt);
                // The long text becomes the event message and the short text its postfix;
                // in_errors is the caller's list and only grows here.
                REventRuleFileError fs_ev1 = new REventRuleFileError(fr, wc, notify_long_res_txt, full_f_name);
                fs_ev1.set_postfix(notify_short_res_txt);
                in_errors.Add(fs_ev1);

                // регистрируем ошибку для отправки уведомления в ЦОДД
                Fns311440NoteInfoOut_ErrStat err_st = new Fns311440NoteInfoOut_ErrStat();
                err_st.all_f_group = null;
                err_st.sess_id = sess_guid;
                err_st.short_f_name = Path.GetFileName(full_f_name);
                err_st.short_err_txt = notify_short_res_txt;
                stat_out_errors.Add(err_st);

                return false;
            }
            // Dictionary.Add throws if two accepted inputs share the same upper-case name without
            // extension, even with different folders or extensions.
            db_files.Add(Path.GetFileNameWithoutExtension(full_f_name).ToUpper(), db_f_ptr);
            return true;
        }
        /// <summary>
        /// Checks a BVS parent and then its BVD children in order with the same three checks as
        /// check_other_input_file, stopping at the first failing file. The group is all or nothing:
        /// requisites gather in req_list and enter db_files only if every file passed, while any
        /// failure reports the whole group as one error and returns false.
        /// </summary>
        protected bool check_bvs_input_file(Cb440OutBVSdoc bvs_doc, List<REventRuleFileError> in_errors, RCWorkContext wc, RCFileRecoverer fr)
        {
            bool err = false;
            string notify_short_res_txt = "";
            string notify_long_res_txt = "";

            List<FnsDocRequistes> req_list = new List<FnsDocRequistes>();

            FnsDocRequistes db_f_ptr = new FnsDocRequistes(bvs_doc.bvs_f_name_full);

            string db_err = "";
            string xsd_err = "";
            // Under auth_stop both db_err and xsd_err stay empty, so only the read_file_specs
            // check can reject a file.
            if (!auth_stop)
            {
                db_factory.check_doc_for_dublies(bvs_doc.bvs_f_name_full, out db_err);
                // The XSD check runs only for a file that passed the duplicate check, so each file
                // yields at most one of the two errors.
                if (db_err == "")
                {
                    string xsd_prefix = FnsDbFactoryBase.get_prefix_for_xsd_check(bvs_doc.bvs_f_name_short, EFnsVolumeType.FNS_VOLUME_440);
                    xsd_checker.check_document(bvs_doc.bvs_f_name_full, xsd_prefix, out xsd_err);
                }
            }

            if (!err)
            {
                if (db_err != "")
                {
                    notify_short_res_txt = "файл " + bvs_doc.bvs_f_name_short + " не прошел проверку по уникальности";
                    notify_long_res_txt = "файл " + bvs_doc.bvs_f_name_short + " не прошел проверку по уникальности:\r\n";
                    notify_long_res_txt += db_err;
                    err = true;
                }
                else if (xsd_err != "")
                {
                    notify_short_res_txt = "файл " + bvs_doc.bvs_f_name_short + " не прошел проверку по XSD-схеме формата";
                    notify_long_res_txt = "файл " + bvs_doc.bvs_f_name_short + " не прошел проверку по XSD-схеме формата:\r\n";
                    notify_long_res_txt += xsd_err;
                    err = true;
                }
                else
                {
                    bool auth_done = auth_stop;
                    if (pb_err_files.Contains(db_f_ptr.full_file_name)) auth_done = true;

                    db_factory.read_file_specs(db_f_ptr, auth_done, false, null, this.out_es_sorting);

                    if (out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL) db_f_ptr.set_is_smev(true);

                    if (db_f_ptr.input_check_error != "")
                    {
                        notify_short_res_txt = "файл " + bvs_doc.bvs_f_name_short + ":" + db_f_ptr.input_check_error;
                        notify_long_res_txt = "файл " + bvs_doc.bvs_f_name_short + " не прошел проверку перед отправкой:\r\n";
                        notify_long_res_txt += db_f_ptr.input_check_error;
                        err = true;
                    }
                }
            }
            if (!err) req_list.Add(db_f_ptr);

            // A failed parent ends the loop at once, so its children are not checked.
            for (int k = 0; k < bvs_doc.bvd_f_names_long.Count; k++)
            {
                if (err) break;
                // xsd_err is cleared for each child, while db_err is rewritten by each duplicate
                // check when auth_stop is off.
                xsd_err = "";
                db_f_ptr = new FnsDocRequistes(bvs_doc.bvd_f_names_long[k]);

                if (!auth_stop)
                {
                    db_factory.check_doc_for_dublies(bvs_doc.bvd_f_names_long[k], out db_err);
                    if (db_err == "")
                    {
                        string xsd_prefix = FnsDbFactoryBase.get_prefix_for_xsd_check(bvs_doc.bvd_f_names_short[k], EFnsVolumeType.FNS_VOLUME_440);
                        xsd_checker.check_document(bvs_doc.bvd_f_names_long[k], xsd_prefix, out xsd_err);
                    }
                }

                if (!err)
                {
                    if (db_err != "")
                    {
                        notify_short_res_txt = "файл " + bvs_doc.bvd_f_names_short[k] + " не прошел проверку по уникальности";
                        notify_long_res_txt = "файл " + bvs_doc.bvd_f_names_short[k] + " не прошел проверку по уникальности:\r\n";
                        notify_long_res_txt += db_err;
                        err = true;
                    }
                    else if (xsd_err != "")
                    {
                        notify_short_res_txt = "файл " + bvs_doc.bvd_f_names_short[k] + " не прошел проверку по XSD-схеме формата";
                        notify_long_res_txt = "файл " + bvs_doc.bvd_f_names_short[k] + " не прошел проверку по XSD-схеме формата:\r\n";
                        notify_long_res_txt += xsd_err;
                        err = true;
                    }
                    else
                    {
                        bool auth_done = auth_stop;
                        if (pb_err_files.Contains(db_f_ptr.full_file_name)) auth_done = true;
                        db_factory.read_file_specs(db_f_ptr, auth_done, false, null, this.out_es_sorting);

                        if (out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL) db_f_ptr.set_is_smev(true);

                        if (db_f_ptr.input_check_error != "")
                        {
                            notify_short_res_txt = "файл " + bvs_doc.bvd_f_names_long[k] + ":" + db_f_ptr.input_check_error;
                            notify_long_res_txt = "файл " + bvs_doc.bvd_f_names_long[k] + " не прошел проверку перед отправкой:\r\n";
                            notify_long_res_txt += db_f_ptr.input_check_error;
                            err = true;
                        }
                    }
                }

                if (!err) req_list.Add(db_f_ptr);
            }

            if (err)
            {
                // The note that every file of the group was moved to the error files is added only
                // when the group has children.
                if (bvs_doc.bvd_f_names_long.Count > 0) notify_long_res_txt += "\r\nОсновной и дополнительные файлы выписок перемещены в \"ошибочные\" !";
                List<string> all_f_group = new List<string>();

                all_f_group.Add(bvs_doc.bvs_f_name_full);
                for (int k = 0; k < bvs_doc.bvd_f_names_long.Count; k++)
                    all_f_group.Add(bvs_doc.bvd_f_names_long[k]);

                // The REventRuleFileError gets the full path of every file in the group, parent
                // first, so the error handling treats them together.
                REventRuleFileError fs_ev1 = new REventRuleFileError(fr, wc, notify_long_res_txt, all_f_group);
                fs_ev1.set_postfix(notify_short_res_txt);
                in_errors.Add(fs_ev1);
                send_out_err_notify(notify_long_res_txt, notify_short_res_txt, all_f_group);

                // регистрируем ошибку для отправки уведомления в ЦОДД
                Fns311440NoteInfoOut_ErrStat err_st = new Fns311440NoteInfoOut_ErrStat();
                err_st.all_f_group = null;
                err_st.sess_id = sess_guid;
                // Group records keep only short names in all_f_group and leave short_f_name unset.
                err_st.all_f_group = new List<string>();
                for (int k = 0; k < all_f_group.Count; k++) err_st.all_f_group.Add(Path.GetFileName(all_f_group[k]));
                err_st.short_err_txt = notify_short_res_txt;
                stat_out_errors.Add(err_st);

                return false;
            }

            for (int k = 0; k < req_list.Count; k++)
            {
                db_files.Add(Path.GetFileNameWithoutExtension(req_list[k].full_file_name).ToUpper(), req_list[k]);
            }
            return true;
        }
        /// <summary>
        /// Same group check as check_bvs_input_file for a BDS parent and its BDD children, with a
        /// size limit checked first on each file. A file whose length in bytes is at least
        /// get_max_file_size_bdd(true) times 100 fails; if that call returns 5, any file of 500
        /// bytes or more fails.
        /// </summary>
        protected bool check_bds_input_file(Cb440OutBVSdoc bvs_doc, List<REventRuleFileError> in_errors, RCWorkContext wc, RCFileRecoverer fr)
        {
            bool err = false;
            string notify_short_res_txt = "";
            string notify_long_res_txt = "";

            List<FnsDocRequistes> req_list = new List<FnsDocRequistes>();

            FnsDocRequistes db_f_ptr = new FnsDocRequistes(bvs_doc.bvs_f_name_full);

            string db_err = "";
            string xsd_err = "";

            if (!auth_stop)
            {
                // For the parent the size test runs only when auth_stop is off, and a size failure
                // replaces the duplicate and XSD checks.
                if (new FileInfo(bvs_doc.bvs_f_name_full).Length >= (fns_conf.get_max_file_size_bdd(true) * 100))
                {
                    notify_short_res_txt = "файл " + Path.GetFileName(bvs_doc.bvs_f_name_short) + " превысил ограничения размера по регламенту";
                    notify_long_res_txt = "файл " + Path.GetFileName(bvs_doc.bvs_f_name_short) + " превысил ограничения размера по регламенту";
                    err = true;
                }
                else
                {
                    db_factory.check_doc_for_dublies(bvs_doc.bvs_f_name_full, out db_err);
                    if (db_err == "")
                    {
                        string xsd_prefix = FnsDbFactoryBase.get_prefix_for_xsd_check(bvs_doc.bvs_f_name_short, EFnsVolumeType.FNS_VOLUME_440);
                        xsd_checker.check_document(bvs_doc.bvs_f_name_full, xsd_prefix, out xsd_err);
                    }
                }
            }

            if (!err)
            {
                if (db_err != "")
                {
                    notify_short_res_txt = "файл " + bvs_doc.bvs_f_name_short + " не прошел проверку по уникальности";
                    notify_long_res_txt = "файл " + bvs_doc.bvs_f_name_short + " не прошел проверку по уникальности:\r\n";
                    notify_long_res_txt += db_err;
                    err = true;
                }
                else if (xsd_err != "")
                {
                    notify_short_res_txt = "файл " + bvs_doc.bvs_f_name_short + " не прошел проверку по XSD-схеме формата";
                    notify_long_res_txt = "файл " + bvs_doc.bvs_f_name_short + " не прошел проверку по XSD-схеме формата:\r\n";
                    notify_long_res_txt += xsd_err;
                    err = true;
                }
                else
                {
                    bool auth_done = auth_stop;
                    if (pb_err_files.Contains(db_f_ptr.full_file_name)) auth_done = true;

                    db_factory.read_file_specs(db_f_ptr, auth_done, false, null, this.out_es_sorting);

                    if (out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL) db_f_ptr.set_is_smev(true);

                    if (db_f_ptr.input_check_error != "")
                    {
                        notify_short_res_txt = "файл " + bvs_doc.bvs_f_name_short + ":" + db_f_ptr.input_check_error;
                        notify_long_res_txt = "файл " + bvs_doc.bvs_f_name_short + " не прошел проверку перед отправкой:\r\n";
                        notify_long_res_txt += db_f_ptr.input_check_error;
                        err = true;
                    }
                }
            }
            if (!err) req_list.Add(db_f_ptr);

            for (int k = 0; k < bvs_doc.bvd_f_names_long.Count; k++)
            {
                if (err) break;
                xsd_err = "";
                db_f_ptr = new FnsDocRequistes(bvs_doc.bvd_f_names_long[k]);
                // For children the size test runs even under auth_stop; after a size failure the
                // duplicate and XSD checks below still run, but their results are not used because
                // err is already set.
                if (new FileInfo(bvs_doc.bvd_f_names_long[k]).Length >= (fns_conf.get_max_file_size_bdd(true) * 100))
                {
                    notify_short_res_txt = "файл " + Path.GetFileName(bvs_doc.bvd_f_names_short[k]) + " превысил ограничения размера по регламенту";
                    notify_long_res_txt = "файл " + Path.GetFileName(bvs_doc.bvd_f_names_short[k]) + " превысил ограничения размера по регламенту";
                    err = true;
                }
                if (!auth_stop)
                {
                    db_factory.check_doc_for_dublies(bvs_doc.bvd_f_names_long[k], out db_err);
                    if (db_err == "")
                    {
                        string xsd_prefix = FnsDbFactoryBase.get_prefix_for_xsd_check(bvs_doc.bvd_f_names_short[k], EFnsVolumeType.FNS_VOLUME_440);
                        xsd_checker.check_document(bvs_doc.bvd_f_names_long[k], xsd_prefix, out xsd_err);
                    }
                }
                
                if (!err)
                {
                    if (db_err != "")
                    {
                        notify_short_res_txt = "файл " + bvs_doc.bvd_f_names_short[k] + " не прошел проверку по уникальности";
                        notify_long_res_txt = "файл " + bvs_doc.bvd_f_names_short[k] + " не прошел проверку по уникальности:\r\n";
                        notify_long_res_txt += db_err;
                        err = true;
                    }
                    else if (xsd_err != "")
                    {
                        notify_short_res_txt = "файл " + bvs_doc.bvd_f_names_short[k] + " не прошел проверку по XSD-схеме формата";
                        notify_long_res_txt = "файл " + bvs_doc.bvd_f_names_short[k] + " не прошел проверку по XSD-схеме формата:\r\n";
                        notify_long_res_txt += xsd_err;
                        err = true;
                    }
                    else
                    {
                        bool auth_done = auth_stop;
                        if (pb_err_files.Contains(db_f_ptr.full_file_name)) auth_done = true;
                        db_factory.read_file_specs(db_f_ptr, auth_done, false, null, this.out_es_sorting);

                        if (out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL) db_f_ptr.set_is_smev(true);

                        if (db_f_ptr.input_check_error != "")
                        {
                            notify_short_res_txt = "файл " + bvs_doc.bvd_f_names_long[k] + ":" + db_f_ptr.input_check_error;
                            notify_long_res_txt = "файл " + bvs_doc.bvd_f_names_long[k] + " не прошел проверку перед отправкой:\r\n";
                            notify_long_res_txt += db_f_ptr.input_check_error;
                            err = true;
                        }
                    }
                }

                if (!err) req_list.Add(db_f_ptr);
            }

            if (err)
            {
                // The note added here is the one for the document-copy groups, again only when the
                // group has children.
                if (bvs_doc.bvd_f_names_long.Count > 0) notify_long_res_txt += "\r\nОсновной и дополнительные файлы копий документа перемещены в \"ошибочные\" !";

                List<string> all_f_group = new List<string>();

                all_f_group.Add(bvs_doc.bvs_f_name_full);
                for (int k = 0; k < bvs_doc.bvd_f_names_long.Count; k++)
                    all_f_group.Add(bvs_doc.bvd_f_names_long[k]);

                REventRuleFileError fs_ev1 = new REventRuleFileError(fr, wc, notify_long_res_txt, all_f_group);
                fs_ev1.set_postfix(notify_short_res_txt);
                in_errors.Add(fs_ev1);

                send_out_err_notify(notify_long_res_txt, notify_short_res_txt, all_f_group);

                // регистрируем ошибку для отправки уведомления в ЦОДД
                Fns311440NoteInfoOut_ErrStat err_st = new Fns311440NoteInfoOut_ErrStat();
                err_st.all_f_group = null;
                err_st.sess_id = sess_guid;
                err_st.all_f_group = new List<string>();
                for (int k = 0; k < all_f_group.Count; k++) err_st.all_f_group.Add(Path.GetFileName(all_f_group[k]));
                err_st.short_err_txt = notify_short_res_txt;
                stat_out_errors.Add(err_st);

                return false;
            }

            for (int k = 0; k < req_list.Count; k++)
            {
                db_files.Add(Path.GetFileNameWithoutExtension(req_list[k].full_file_name).ToUpper(), req_list[k]);
            }
            return true;
        }

        /// <summary>
        /// Checks every queued input and removes what fails, in a fixed order: BVS groups, BDS
        /// groups, BUV, other, then PB files. Each removal also takes the file or group size off
        /// initial_input_count, so sort_input_files2 must run first for the progress totals to stay
        /// right.
        /// </summary>
        public void scan_input_for_db_errors(RCWorkContext wc, RCFileRecoverer fr, List<REventRuleFileError> in_errors)
        {
            for (int i = 0; i < bvs_files.Count; i++)
            {
                if (!check_bvs_input_file(bvs_files[i], in_errors, wc, fr))
                {
                    // A rejected group takes away all its files, the parent and every child.
                    initial_input_count -= bvs_files[i].get_all_doc_count();
                    // i-- after RemoveAt makes the loop look next at the element that moved into
                    // the freed slot instead of skipping it.
                    bvs_files.RemoveAt(i--);
                }
            }
            for (int i = 0; i < bds_files.Count; i++)
            {
                if (!check_bds_input_file(bds_files[i], in_errors, wc, fr))
                {
                    initial_input_count -= bds_files[i].get_all_doc_count();
                    bds_files.RemoveAt(i--);
                }
            }
            for (int i = 0; i < buv_files.Count; i++)
            {
                if (!check_other_input_file(buv_files[i], in_errors, wc, fr))
                {
                    buv_files.RemoveAt(i--);
                    initial_input_count--;
                }
            }
            for (int i = 0; i < other_files.Count; i++)
            {
                if (!check_other_input_file(other_files[i], in_errors, wc, fr))
                {
                    other_files.RemoveAt(i--);
                    initial_input_count--;
                }
            }
            for (int i = 0; i < pb_files.Count; i++)
            {
                if (!check_other_input_file(pb_files[i], in_errors, wc, fr))
                {
                    pb_files.RemoveAt(i--);
                    initial_input_count--;
                }
            }
        }

        /// <summary>
        /// When use_sort_in_addition is set, sorts the parent lists and the held child files, then
        /// hands each child to the first sorted parent whose name prefix it shares and sends
        /// unmatched children to other_files. It always clears the flag and recounts
        /// initial_input_count as every queued file, children included, so a second call only
        /// recounts.
        /// </summary>
        public void sort_input_files2()
        {
            if (use_sort_in_addition)
            {
                Cb440OutBVSdoc[] tmp_bvs = new Cb440OutBVSdoc[bvs_files.Count];
                int k = 0;
                foreach (Cb440OutBVSdoc _x in bvs_files)
                    tmp_bvs[k++] = _x;

                // Array.Sort uses the element type's own comparison, which fixes the order of
                // groups in archives and the order in which children are attached.
                Array.Sort(tmp_bvs);
                Cb440OutBVSdoc[] tmp_bds = new Cb440OutBVSdoc[bds_files.Count];
                k = 0;
                foreach (Cb440OutBVSdoc _x in bds_files)
                    tmp_bds[k++] = _x;

                Array.Sort(tmp_bds);
                k = 0;
                RCFileInfo[] tmp_bvd = new RCFileInfo[_bvd_tmp_files.Count];
                foreach (RCFileInfo _x in _bvd_tmp_files)
                    tmp_bvd[k++] = _x;

                Array.Sort(tmp_bvd);
                k = 0;
                RCFileInfo[] tmp_bdd = new RCFileInfo[_bdd_tmp_files.Count];
                foreach (RCFileInfo _x in _bdd_tmp_files)
                    tmp_bdd[k++] = _x;

                Array.Sort(tmp_bdd);
                bvs_files = new List<Cb440OutBVSdoc>();
                bds_files = new List<Cb440OutBVSdoc>();

                for (k = 0; k < tmp_bvs.Length; k++)
                {
                    string cur_bvs = tmp_bvs[k]._bvs_f_name_short_UK;
                    // The parent's name with its first three characters replaced by BVD is the
                    // prefix a child must start with; a parent named BVS_X1 gets the prefix
                    // BVD_X1, so BVD_X1_000001 is attached while BVD_X2_000001 is not.
                    cur_bvs = "BVD" + cur_bvs.Substring(3);

                    for (int i = 0; i < tmp_bvd.Length; i++)
                    {
                        if (tmp_bvd[i] != null && tmp_bvd[i]._f_name_short_UK.IndexOf(cur_bvs) == 0)
                        {
                            tmp_bvs[k].add_bvd_doc(tmp_bvd[i].f_name_full);
                            // A claimed child is set to null so a later parent with a matching
                            // prefix cannot take it too.
                            tmp_bvd[i] = null;
                        }
                    }
                }
                // Children left unclaimed are archived as ordinary files rather than dropped.
                for (int i = 0; i < tmp_bvd.Length; i++)
                    if (tmp_bvd[i] != null) other_files.Add(tmp_bvd[i].f_name_full);

                for (k = 0; k < tmp_bds.Length; k++)
                {
                    string cur_bvs = tmp_bds[k]._bvs_f_name_short_UK;
                    // BDD children are matched to BDS parents with the same prefix rule.
                    cur_bvs = "BDD" + cur_bvs.Substring(3);

                    for (int i = 0; i < tmp_bdd.Length; i++)
                    {
                        if (tmp_bdd[i] != null && tmp_bdd[i]._f_name_short_UK.IndexOf(cur_bvs) == 0)
                        {
                            tmp_bds[k].add_bvd_doc(tmp_bdd[i].f_name_full);
                            tmp_bdd[i] = null;
                        }
                    }
                }
                for (int i = 0; i < tmp_bdd.Length; i++)
                    if (tmp_bdd[i] != null) other_files.Add(tmp_bdd[i].f_name_full);
                for (k = 0; k < tmp_bvs.Length; k++) bvs_files.Add(tmp_bvs[k]);
                for (k = 0; k < tmp_bds.Length; k++) bds_files.Add(tmp_bds[k]);
            }

            // From here on add_source_doc attaches BVD and BDD files to the last parent at once.
            use_sort_in_addition = false;

            // The total counts each parent plus its children through get_all_doc_count; with 2
            // BUV, 1 PB, 0 other files and one BVS having 3 BVD, the total is 2 + 1 + 0 + 4 = 7.
            this.initial_input_count = this.buv_files.Count;
            this.initial_input_count += pb_files.Count;
            this.initial_input_count += other_files.Count;
            for (int i = 0; i < bvs_files.Count; i++)
                this.initial_input_count += bvs_files[i].get_all_doc_count();
            for (int i = 0; i < bds_files.Count; i++)
                this.initial_input_count += bds_files[i].get_all_doc_count();
        }
        /// <summary>
        /// Compresses a file in place with GZip, so the result keeps the original name and
        /// extension. The data goes to name.gz, the original is deleted, and the .gz file is
        /// renamed to the original name; a failed rename is retried once after one second.
        /// </summary>
        protected static void gzip_pack(string f_in)
        {
            string short_f = f_in + ".gz";
            // A leftover .gz from an earlier run is removed so FileMode.CreateNew below does not
            // throw.
            if (File.Exists(short_f)) File.Delete(short_f);
            try
            {
                byte[] b_in = File.ReadAllBytes(f_in);
                using (FileStream fs_out = new FileStream(short_f, FileMode.CreateNew))
                {
                    using (GZipStream gzip_out = new GZipStream(fs_out, CompressionMode.Compress, false))
                    {
                        gzip_out.Write(b_in, 0, b_in.Length);
                        gzip_out.Flush();
                    }
                }
                File.Delete(f_in);
                bool move_ok = false;
                try
                {
                    File.Move(short_f, f_in);
                    move_ok = true;
                }
                catch (Exception)
                {
                    Thread.Sleep(1000);
                }
                if (!move_ok)
                {
                    File.Delete(f_in);
                    File.Move(short_f, f_in);
                }
            }
            catch (Exception e)
            {
                // Every failure comes back as SystemException with the original message, and the
                // finally block still removes any .gz file left behind.
                throw new SystemException("Ошибка сжатия файла GZIP:" + e.Message);
            }
            finally
            {
                if (File.Exists(short_f)) File.Delete(short_f);
            }
        }

        /// <summary>
        /// Picks the next file for the archive being built, in priority order BUV, PB, BVS groups,
        /// BDS groups, other files, and registers it with arch_gen_context. It returns false when
        /// the count limit is reached, when check_size_limit refuses the file, or when nothing is
        /// left; a refused file is not advanced past, so it becomes the first candidate of the next
        /// archive.
        /// </summary>
        protected bool get_next_working_file(out string full_source_file, ref bool is_afd, Cb440OutArchGenContext arch_gen_context, List<string> pref_cached_files)
        {
            is_afd = false;
            full_source_file = "";
            // After the last BUV file has been taken, the next call returns false once and pushes
            // buv_index past the count, so the archive holding BUV files closes and later calls
            // move on to PB files.
            if (buv_index == buv_files.Count && buv_files.Count > 0)
            {
                buv_index++;
                return false;
            }

            if (arch_gen_context.file_count >= arch_gen_context.get_max_f_count) return false;

            string cur_f_name = "";

            if (this.buv_index < buv_files.Count)
            {
                cur_f_name = buv_files[buv_index];
                long cur_compressed_size = 0;
                if (!arch_gen_context.check_size_limit(out cur_compressed_size, cur_f_name, pref_cached_files))
                    return false;
                arch_gen_context.register_new_file_at_end(cur_f_name, cur_compressed_size);
                buv_index++;
                // is_afd is cleared at the start of every call and set here only when a BUV file
                // is returned.
                is_afd = true;

                full_source_file = cur_f_name;
                return true;
            }
            else if (this.pb_index < pb_files.Count)
            {
                cur_f_name = pb_files[pb_index];
                long cur_compressed_size = 0;
                if (!arch_gen_context.check_size_limit(out cur_compressed_size, cur_f_name, pref_cached_files))
                    return false;
                arch_gen_context.register_new_file_at_end(cur_f_name, cur_compressed_size);
                pb_index++;

                full_source_file = cur_f_name;
                return true;
            }
            else if (bvs_files.Count > 0)
            {
                cur_f_name = "";

                // _f_counter walks a group: 0 means the parent is next and k means child k-1 is
                // next; with 2 children the calls return parent, child 0 and child 1, and the
                // counter then reaches 3 and the group is removed.
                Cb440OutBVSdoc _x = bvs_files.First();
                if (_x._f_counter == 0) cur_f_name = _x.bvs_f_name_full;
                else if (_x._f_counter <= _x.bvd_f_names_long.Count) cur_f_name = _x.bvd_f_names_long[_x._f_counter - 1];

                long cur_compressed_size = 0;
                if (!arch_gen_context.check_size_limit(out cur_compressed_size, cur_f_name, pref_cached_files))
                    return false;

                // With 100 files allowed and 99 taken, a BVS parent that has children is not
                // started in this archive; a group already started keeps adding children to later
                // archives.
                if (arch_gen_context.file_count == arch_gen_context.get_max_f_count - 1)    // на этот случай - оставляем задел на следующую упаковку
                {
                    if (_x.bvd_f_names_long.Count > 0 && _x._f_counter == 0) return false;
                }
                _x._f_counter++;
                if (_x._f_counter > _x.bvd_f_names_long.Count)
                    bvs_files.RemoveAt(0);

                arch_gen_context.register_new_file_at_end(cur_f_name, cur_compressed_size);
                full_source_file = cur_f_name;
                return true;
            }
            else if (bds_files.Count > 0)
            {
                cur_f_name = "";
                Cb440OutBVSdoc _x = bds_files.First();
                if (_x._f_counter == 0) cur_f_name = _x.bvs_f_name_full;
                else if (_x._f_counter <= _x.bvd_f_names_long.Count) cur_f_name = _x.bvd_f_names_long[_x._f_counter - 1];

                long cur_compressed_size = 0;
                if (!arch_gen_context.check_size_limit(out cur_compressed_size, cur_f_name, pref_cached_files))
                    return false;


                // Same reserve rule for BDS groups, written as one condition.
                if (_x.bvd_f_names_long.Count > 0 && _x._f_counter == 0 && arch_gen_context.file_count == arch_gen_context.get_max_f_count - 1)    // на этот случай - оставляем задел на следующую упаковку
                        return false;

                _x._f_counter++;
                if (_x._f_counter > _x.bvd_f_names_long.Count)
                    bds_files.RemoveAt(0);

                arch_gen_context.register_new_file_at_end(cur_f_name, cur_compressed_size);
                full_source_file = cur_f_name;
                return true;
            }
            else if (this.other_index < other_files.Count)
            {
                cur_f_name = other_files[other_index];
                long cur_compressed_size = 0;
                if (!arch_gen_context.check_size_limit(out cur_compressed_size, cur_f_name, pref_cached_files))
                    return false;
                arch_gen_context.register_new_file_at_end(cur_f_name, cur_compressed_size);
                other_index++;

                full_source_file = cur_f_name;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Starts a hidden process and waits up to 3600000 ms, one hour, then kills it if it is
        /// still running; the exit code is not read, so callers check that the expected output
        /// exists.
        /// </summary>
        protected static void _run_proc(string exe_path, string args)
        {
            Process p = Process.Start(new ProcessStartInfo { FileName = exe_path, Arguments = args, WindowStyle = ProcessWindowStyle.Hidden });
            p.WaitForExit(3600000); //1 hour
            if (!p.HasExited) p.Kill();
        }

        /// <summary>
        /// Writes a zip with one entry per file, named by the file's short name and in list order,
        /// with Zip64 turned off; any exception comes back as SystemException.
        /// </summary>
        protected void make_out_zip_file(List<string> files, string dest_file)
        {
            try
            {
                FileStream fs = new FileStream(dest_file, FileMode.Create, FileAccess.Write, FileShare.Read);
                ICSharpCode.SharpZipLib.Zip.ZipOutputStream zos = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(fs);
                zos.UseZip64 = ICSharpCode.SharpZipLib.Zip.UseZip64.Off;
                for (int i = 0; i < files.Count; i++)
                {
                    byte[] cur_b = File.ReadAllBytes(files[i]);
                    ICSharpCode.SharpZipLib.Zip.ZipEntry entry_i = new ICSharpCode.SharpZipLib.Zip.ZipEntry(Path.GetFileName(files[i]));
                    zos.PutNextEntry(entry_i);
                    zos.Write(cur_b, 0, cur_b.Length);
                    zos.CloseEntry();
                }

                fs.Flush();
                zos.Close();
            }
            catch (Exception e)
            {
                throw new SystemException("Ошибка упакавки в zip: " + e.Message);
            }
        }

        /// <summary>
        /// Single-file form used to wrap one archive into a zip; exceptions are passed on
        /// unchanged.
        /// </summary>
        protected void make_out_zip_file(string in_file, string dest_file)
        {
            FileStream fs = new FileStream(dest_file, FileMode.Create, FileAccess.Write, FileShare.Read);
            ICSharpCode.SharpZipLib.Zip.ZipOutputStream zos = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(fs);
            byte[] cur_b = File.ReadAllBytes(in_file);
            ICSharpCode.SharpZipLib.Zip.ZipEntry entry_i = new ICSharpCode.SharpZipLib.Zip.ZipEntry(Path.GetFileName(in_file));
            zos.PutNextEntry(entry_i);
            zos.Write(cur_b, 0, cur_b.Length);
            zos.CloseEntry();

            fs.Flush();
            zos.Close();
        }

        /// <summary>
        /// Builds one transport archive from the next batch of queued files and returns false if no
        /// file could be taken, so a caller can loop until false. Files are staged, signed and in
        /// some cases compressed and encrypted, then packed by ARJ or zip, backed up, signed as a
        /// whole, wrapped again or cached depending on mode, registered in the database and
        /// recorded in result_files and stat_out_archs. files_to_reserve gets the requisites of
        /// every archived file and _docs one progress record per file.
        /// </summary>
        public bool arch_tran_tmp(RCSignaContact sc_to, string bk_code, RCStrProcessor str_proc, out List<CbDocEvtParams> _docs, out List<FnsDocRequistes> files_to_reserve)
        {
            int max_f_count = fns_conf.get_max_arch_size_quant(this.out_es_sorting);
            int max_f_size = fns_conf.get_max_arch_size_440_out_mb(this.out_es_sorting);
            bool use_simple_zip = false;
            // Plain zip packing is used only in SMEV_6952_ONLY and SMEV_SEL_403 modes; those modes
            // also skip per-file signing and encryption.
            if (this.out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY || this.out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403) use_simple_zip = true;
            FnsTranRequisites tran_res_f_info = null;

            files_to_reserve = new List<FnsDocRequistes>();
            _docs = new List<CbDocEvtParams>();

            Stopwatch current_tran_time = Stopwatch.StartNew();

            RCSignaConf sc = null;
            if (sc_to != null) sc = sc_to.get_s_conf_ptr();

            string arj_path = CRMyArj.arj_dir;
            // The ARJ executable must exist in every mode, even when the archive itself is a zip.
            if (!File.Exists(arj_path))
                throw new SystemException("Архиватор ARJ не найден!");

            // The staging arrays have one slot per allowed file; after each registration the slot
            // of the file just added is file_count - 1.
            string[] tmp_files = new string[max_f_count];
            string[] tmp_source = new string[max_f_count];
            string[] tmp_sub_type = new string[max_f_count];
            List<string> tmp_smev_files = new List<string>();

            bool is_afd = false;

            string full_source_file = "";
            Cb440OutArchGenContext arch_gen_context = new Cb440OutArchGenContext(fns_conf, use_simple_zip, out_es_sorting, max_f_size, max_f_count);
            List<string> pref_cached_files = new List<string>();
            while (get_next_working_file(out full_source_file, ref is_afd, arch_gen_context, pref_cached_files))
            {
                // The dictionary indexer throws if the name was never accepted by a check_*
                // method.
                FnsDocRequistes db_f_ptr = db_files[Path.GetFileNameWithoutExtension(full_source_file).ToUpper()];
                if (db_f_ptr == null) throw new SystemException("Ошибка db_f_ptr == null");

                files_to_reserve.Add(db_f_ptr);

                tmp_files[arch_gen_context.file_count - 1] = arch_tmp_dir + @"\" + Path.GetFileName(full_source_file);
                tmp_source[arch_gen_context.file_count - 1] = full_source_file;

                tmp_sub_type[arch_gen_context.file_count - 1] = Path.GetFileName(full_source_file).Substring(0, 3).ToUpper();
                // In zip mode the source is copied into the staging folder here and its staged
                // path added to pref_cached_files, which is the list zipped later and also passed
                // to check_size_limit; in ARJ mode sign_file writes the staged copy later.
                if (use_simple_zip)
                {
                    pref_cached_files.Add(tmp_files[arch_gen_context.file_count - 1]);
                    File.Copy(tmp_source[arch_gen_context.file_count - 1], tmp_files[arch_gen_context.file_count - 1], true);
                }
            }
            if (arch_gen_context.file_count == 0)
            {
                // With nothing taken the reservation list is reset and no name, counter or archive
                // is used.
                files_to_reserve = new List<FnsDocRequistes>();
                return false;
            }
            string err_sign = "";

            RCSignaContext sc_out = null;
            if (sc_to != null)
            {
                sc_out = new RCSignaContext();
                sc_out.init_sign_local(sc, out err_sign);
            }
            string res_file = "";
            string args = "";

            string f_num = "";
            string postfix = "D5";
            string out_f_name = "";

            try
            {
                string db_res = "";
                out_f_name = "";
                // Up to ten names are built, each with a counter value from str_proc.get_ird_val,
                // until check_transp_for_dublies finds no clash in the database; after ten clashes
                // the method throws.
                for (int m = 0; m < 10; m++)
                {
                    if (this.out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403)
                    {
                        out_f_name = "UBS_" + bk_code + "_" + now_date.ToString("yyyyMMdd") + "_"
                                + str_proc.get_ird_val(1021, "", true) + ".zip";
                        db_factory.check_transp_for_dublies(out_f_name, out db_res);
                        if (db_res == "") break;
                    }
                    else if (this.out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY)
                    {
                        out_f_name = "BNK_" + bk_code + "_" + now_date.ToString("yyyyMMdd") + "_"
                                + str_proc.get_ird_val(1022, "D8", true) + ".zip";
                        db_factory.check_transp_for_dublies(out_f_name, out db_res);
                        if (db_res == "") break;
                    }
                    else
                    {
                        out_f_name = "AFN_";
                        if (is_afd)
                        {
                            postfix = "D5";
                            out_f_name = "AFD_";
                        }
                        // The name is AFN_ or AFD_, the bank code, _MIFNS00_, now_date as yyyyMMdd
                        // and the counter, with extension .arj.
                        out_f_name = out_f_name + bk_code + "_MIFNS00_" +
                            now_date.ToString("yyyyMMdd") + "_" +
                            str_proc.get_ird_val(1000, postfix, false, fns_conf.min_daily_440p_counter);
                        out_f_name += ".arj";
                        db_factory.check_transp_for_dublies(out_f_name, out db_res);
                        if (db_res == "") break;
                    }
                }
                if (db_res != "") throw new SystemException("Ошибка формирования имени исходящего тр.архива:" + db_res);

                bool vipiska_req_sign = false;
                for (int k = 0; k < arch_gen_context.file_count; k++)
                {
                    // In ARJ mode each source is signed into its staging path; sign_file is what
                    // creates the staged file there.
                    if (sc_out != null && !use_simple_zip) sc_out.sign_file(out err_sign, tmp_source[k], tmp_files[k], sc);

                    // Files are encrypted unless is_afd is set, the type prefix is PB1, PB2 or
                    // BZ1, or the archive is plain zip.
                    if (is_afd) vipiska_req_sign = false;
                    else if (tmp_sub_type[k] == "PB1" || tmp_sub_type[k] == "PB2" || tmp_sub_type[k] == "BZ1") vipiska_req_sign = false;
                    else vipiska_req_sign = true;
                    if (use_simple_zip) vipiska_req_sign = false;
                    if (vipiska_req_sign)
                    {
                        // The staged file is GZip-compressed in place, encrypted for sc_to into a
                        // .vrb file of the same base name, and the staged path then points to the
                        // .vrb file.
                        string tmp_file2 = arch_tmp_dir + @"\" + Path.GetFileNameWithoutExtension(tmp_files[k]) + ".vrb";
                        gzip_pack(tmp_files[k]);
                        sc_out.encrypt_file(out err_sign, tmp_files[k], tmp_file2, sc_to);
                        File.Delete(tmp_files[k]);
                        tmp_files[k] = tmp_file2;
                    }
                    this.input_files_processed_counter++;
                    // Flag 1 marks an encrypted document; the running counter and
                    // initial_input_count give progress across all archives of the session.
                    _docs.Add(new CbDocEvtParams(tmp_source[k], "", out_f_name,
                          EDocIOType.DOC_OUT, -1, vipiska_req_sign ? 1 : 0, input_files_processed_counter, initial_input_count, false));

                    tmp_smev_files.Add(Path.GetFileName(tmp_source[k]));
                }

                res_file = arch_tmp_dir_out + @"\" + out_f_name;
                if (use_simple_zip) // упаковываем архив - как обычный zip
                {
                    make_out_zip_file(pref_cached_files, res_file);
                }
                else
                {
                    // "a -e" with the wildcard adds every file of the staging folder, which is why
                    // staged files are deleted after each archive.
                    args = "a -e ";
                    args += "\"" + res_file + "\"";
                    args += " \"" + arch_tmp_dir + @"\*.???""";
                    _run_proc(arj_path, args);
                }

                // Removing the staged files keeps them out of the next archive's wildcard.
                for (int m = 0; m < arch_gen_context.file_count; m++)
                    File.Delete(tmp_files[m]);
                if (!File.Exists(res_file))
                    throw new SystemException("Ошибка создания результирующего файла - " + res_file);

                tran_res_f_info = new FnsTranRequisites(out_f_name);
                tran_res_f_info.file_count = arch_gen_context.file_count;

                // The backup copy is made before the whole archive is signed, and its path is kept
                // with the transport requisites.
                tran_res_f_info.full_reserv_path = Cb311OutContext.backup_out_arch_file_311440(res_file, this.fns_conf, null,
                                                                    EFnsVolumeType.FNS_VOLUME_440, db_factory, out_es_sorting,
                                                                    FNS311OUTMODE.FNS311_OUT12);
                if (sc_out != null)
                {
                    sc_out.sign_file(out err_sign, res_file, res_file + "_", sc);       // подписываем трансп. архив ЭЦП!
                    File.Delete(res_file);
                    File.Move(res_file + "_", res_file);
                }
            }
            finally
            {
                // The signing context is closed even when building the archive throws.
                if (sc_out != null)
                {
                    sc_out.close_all();
                    sc_out = null;
                }
            }

            // Wrapping the signed archive in a second ARJ archive is the default, and is skipped
            // when the config sets cancel_external_arch or in any SMEV mode.
            bool cancel_last_stage = true;

            if (fns_conf.cancel_external_arch == true) cancel_last_stage = false;
            if (this.out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL || this.out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403 
                    || this.out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY) cancel_last_stage = false;

            if (cancel_last_stage)
            {
                // The wrapper is written as _arch.arj and then renamed to the archive's name, so
                // result_files keeps the same path.
                string full_out_file = arch_tmp_dir_out + @"\_arch.arj";
                args = "a -e ";
                args += "\"" + full_out_file + "\"";
                args += " \"" + res_file + "\"";
                _run_proc(arj_path, args);
                File.Delete(res_file);

                if (!File.Exists(full_out_file))
                    throw new SystemException("Ошибка архивации результирующего файла - " + res_file);
                File.Move(full_out_file, res_file);
                tran_res_f_info.svk_att_f_name = Path.GetFileName(res_file);
            }

            if (this.out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL || this.out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403 
                    || this.out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY)
            {
                // In CBA or ZIP SMEV mode, a SMEV_SEL archive is wrapped into a zip of the same
                // base name and the zip takes its place; the other SMEV modes already produced a
                // zip.
                if (fns_conf.smev_out_arch_mode == EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_CBA
                    || fns_conf.smev_out_arch_mode == EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_ZIP)
                {
                    if (this.out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL)
                    {
                        // ftp-выписке файл заменяем на zip-архив!
                        string zip_fname = Path.Combine(Path.GetDirectoryName(res_file), Path.GetFileNameWithoutExtension(res_file) + ".zip");

                        make_out_zip_file(res_file, zip_fname);
                        res_file = zip_fname;
                        tran_res_f_info.svk_att_f_name = Path.GetFileName(res_file);
                    }
                    else
                        tran_res_f_info.svk_att_f_name = Path.GetFileName(res_file);
                }
                else
                    tran_res_f_info.svk_att_f_name = Path.GetFileName(res_file);

                // In CBA mode the archive moves into the session's archive cache and that path is
                // recorded for later resends.
                if (fns_conf.smev_out_arch_mode == EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_CBA)
                {
                    string res2 = Path.Combine(tmp_cba_out_tran_dir, Path.GetFileName(res_file));
                    File.Move(res_file, res2);
                    res_file = res2;
                    tran_res_f_info.smev_cba_zip_cache_path = res_file;
                }
            }

            // This GUID becomes the request id when copy_tran_res builds the envelope for this
            // archive.
            string new_req_guid = Guid.NewGuid().ToString().ToUpper();

            Fns311440NoteInfoOut_Stat note = new Fns311440NoteInfoOut_Stat(tran_res_f_info.svk_att_f_name, out_f_name, tmp_smev_files);
            note.sess_id = this.sess_guid;
            if (this.out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL || this.out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403
                    || this.out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY)
            {
                note.is_smev_sended = true;
                note.smev_zapros_id = new_req_guid;
            }

            DateTime td_now = DateTime.Now;
            // Under auth_stop nothing is written to the database; otherwise the archive is
            // registered first and each document then gets its own copy of the transport
            // requisites before its registration.
            if (!auth_stop)
            {
                db_factory.register_tr_file_db(tran_res_f_info);
                for (int k = 0; k < files_to_reserve.Count; k++)
                {
                    files_to_reserve[k].tran_file_data = new FnsTranRequisites(tran_res_f_info);
                    db_factory.register_doc_file_db(files_to_reserve[k], td_now, this.out_es_sorting);
                }
            }
            // The three parallel lists are appended together so they stay at the same index.
            result_files.Add(res_file);
            result_files_smev_zapr_id.Add(new_req_guid);
            result_files_tran_id.Add(tran_res_f_info.tr_id);
            // Each document record gets the final archive size and the time of the whole call.
            long conv_size = (new FileInfo(res_file)).Length;

            current_tran_time.Stop();

            foreach (CbDocEvtParams _c in _docs)
            {
                _c.set_conv_size_bts(conv_size);
                _c.set_all_conv_time_span(current_tran_time.Elapsed);
            }

            stat_out_archs.Add(note);
            return true;
        }
        /// <summary>
        /// Builds the SMEV adapter envelope for an archive with the factory that matches the mode,
        /// optionally copies it to backup_dir with up to three tries, and copies it into the
        /// adapter's outgoing folder for that mode. Failures of the factory or the backup copy are
        /// passed on; a SystemException during the final copy is logged and returns false.
        /// </summary>
        public bool create_cba_out_envelope(string zip_out_f_path, string backup_dir, string st_client_id, string st_id_request, 
                out RCSmevOutMsgInfo smev_out_info, string req_guid = "")
        {
            smev_out_info = new RCSmevOutMsgInfo(st_client_id, st_id_request);
            string f_name = Path.GetFileName(zip_out_f_path);
            string f_cba = "";
            if (this.out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403)
                f_cba = SmevCbaFactory.create_cba_out_envelope_ens_403(this.tmp_cba_out_dir, zip_out_f_path, st_client_id, st_id_request, this.fns_conf);
            else if (this.out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY)
                f_cba = SmevCbaFactory.create_cba_out_envelope_6952(this.tmp_cba_out_dir, zip_out_f_path, st_client_id, st_id_request, this.fns_conf);
            else
                f_cba = SmevCbaFactory.create_cba_out_envelope(this.tmp_cba_out_dir, zip_out_f_path, st_client_id, st_id_request, this.fns_conf);

            string f_cba_short_name = Path.GetFileName(f_cba);
            string backup_cba_file = "";

            // An empty backup_dir skips the backup copy; resend_out_smev_arch passes an empty one.
            if (backup_dir != "")
            {
                backup_cba_file = Path.Combine(backup_dir, f_cba_short_name);
                file_utils.safe_copy_file(f_cba, backup_cba_file, 3);
                smev_out_info.set_cba_xml_backup_path(backup_cba_file);
            }
            smev_out_info.set_cba_cache_path(f_cba);
            
            try
            {
                string cba_out_dir = this.fns_conf.get_cba_xml_out_dir();
                if (this.out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403)
                    cba_out_dir = this.fns_conf.get_smev_403_cba_xml_out_dir();
                else if (this.out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY)
                    cba_out_dir = this.fns_conf.get_smev_6952_cba_out_xml;

                if (cba_out_dir == "")
                    throw new Exception("Не задана папка для исходящих конвертов Адаптера СМЭВ Минкомсвязи!");

                string f_cba_dest = Path.Combine(cba_out_dir, f_cba_short_name);
                smev_out_info.set_cba_xml_path(f_cba_dest);

                File.Copy(f_cba, f_cba_dest, true);
            }
            catch (SystemException _se)
            {
                new REvent(_se).log();
                string infoMsg = "Исходящий xml-конверт для zip-архива (для адаптера-СМЭВ) - не сформирован!\r\n" +
                        "При формировании исходящего xml-конверта для адаптера СМЭВ при отправке архива " + f_name + " - возникла ошибка: " + _se.Message;
                // With no req_guid the message also says how to place the cached envelope by hand,
                // and only then is a statistics error recorded; with a req_guid the error goes to
                // that request's log instead.
                if (req_guid == "") infoMsg += "\r\nЧтобы вручную выложить сообщение для отправки адаптеру СМЭВ - скопируйте файл:\r\n" + f_cba + "\r\nв папку отправки сообщений адаптера!";

                if (req_guid != "") new REventReq(ELogLevel.UA_LOG_ERROR, "Операция не выполнена, произошла ошибка, подробности в журнале событий.", req_guid, true).log();

                new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, "Исходящий конверт для отправки " + f_name + " через адаптер СМЭВ - не сформирован!",
                        infoMsg).log();
                if (req_guid == "")
                {
                    // регистрируем ошибку для отправки уведомления в ЦОДД
                    Fns311440NoteInfoOut_ErrStat err_st = new Fns311440NoteInfoOut_ErrStat();
                    err_st.all_f_group = null;
                    err_st.sess_id = sess_guid;
                    err_st.short_f_name = f_name;
                    err_st.short_err_txt = infoMsg;
                    stat_out_errors.Add(err_st);
                }
                return false;
            }
            return true;
        }
        /// <summary>
        /// Test emulation for SMEV_SEL_403: builds an envelope for a made-up zip named with
        /// ko_reg_no, today's date and counter 1, with a fixed transport id, and copies it into the
        /// 403 outgoing folder. On success err_msg holds smev_out_info's info string rather than an
        /// error.
        /// </summary>
        public bool send_ens_403_emul_out(out string err_msg, string ko_reg_no)
        {
            err_msg = "";

            string fake_tr_req_client = Guid.NewGuid().ToString();
            string f_cba = "";

            string f_zip = "UBS_" + ko_reg_no + "_" + DateTime.Now.ToString("yyyyMMdd") + "_1.zip";
            string fake_tr_id = "00000000-0000-0000-0000-000000000001";
            RCSmevOutMsgInfo smev_out_info = new RCSmevOutMsgInfo(fake_tr_req_client, fake_tr_id);

            f_cba = SmevCbaFactory.create_cba_out_envelope_ens_403(this.tmp_cba_out_dir, f_zip, fake_tr_req_client, fake_tr_id, this.fns_conf);
            smev_out_info.set_cba_cache_path(f_cba);

            string f_cba_short_name = Path.GetFileName(f_cba);

            try
            {
                string cba_out_dir = this.fns_conf.get_smev_403_cba_xml_out_dir();

                // An empty folder setting is an error for this call.
                if (cba_out_dir == "")
                    throw new Exception("Не задана папка для исходящих конвертов Адаптера СМЭВ Минкомсвязи!");

                string f_cba_dest = Path.Combine(cba_out_dir, f_cba_short_name);
                File.Copy(f_cba, f_cba_dest, true);
                smev_out_info.set_cba_xml_path(f_cba_dest);
            }
            catch (SystemException _se)
            {
                err_msg = "Исходящий конверт zip-архива (для адаптера-СМЭВ) - не сформирован!\r\n" +
                        "Возникла ошибка: " + _se.Message;
                return false;
            }
            if (smev_out_info != null) err_msg = smev_out_info.get_info_str(0);

            return true;
        }
        /// <summary>
        /// Test emulation for the 6952 envelope, built like send_ens_403_emul_out; wrong_scen uses
        /// a yyyyMM date in the zip name and a second fixed transport id.
        /// </summary>
        public bool send_ens_6952_emul_out(out string err_msg, string ko_reg_no, bool wrong_scen)
        {
            err_msg = "";

            string fake_tr_req_client = System.Guid.NewGuid().ToString();
            string f_cba = "";

            string f_zip = "BNK_" + ko_reg_no + "_" + System.DateTime.Now.ToString("yyyyMMdd") + "_00000001.zip";
            string fake_tr_id = "00000000-0000-0000-0000-000000000001";
            if (wrong_scen)
            {
                f_zip = "BNK_" + ko_reg_no + "_" + System.DateTime.Now.ToString("yyyyMM") + "_00000001.zip";
                fake_tr_id = "00000000-0000-0000-0000-000000000002";
            }
            RCSmevOutMsgInfo smev_out_info = new RCSmevOutMsgInfo(fake_tr_req_client, fake_tr_id);

            f_cba = SmevCbaFactory.create_cba_out_envelope_6952(this.tmp_cba_out_dir, f_zip, fake_tr_req_client, fake_tr_id, this.fns_conf);
            smev_out_info.set_cba_cache_path(f_cba);

            string f_cba_short_name = Path.GetFileName(f_cba);

            try
            {
                string cba_out_dir = this.fns_conf.get_smev_6952_cba_out_xml;

                if (cba_out_dir == "")
                    throw new Exception("Не задана папка для исходящих конвертов Адаптера СМЭВ Минкомсвязи!");

                string f_cba_dest = Path.Combine(cba_out_dir, f_cba_short_name);
                File.Copy(f_cba, f_cba_dest, true);
                smev_out_info.set_cba_xml_path(f_cba_dest);
            }
            catch (SystemException _se)
            {
                err_msg = "Исходящий конверт zip-архива (для адаптера-СМЭВ) - не сформирован!\r\n" +
                        "Возникла ошибка: " + _se.Message;
                return false;
            }
            if (smev_out_info != null) err_msg = smev_out_info.get_info_str(0);

            return true;
        }

        /// <summary>
        /// Sends an acknowledgement for a received archive through the SMEV adapter queue, with a
        /// code and text parsed from st_err_msg. It writes the ack file into a new GUID subfolder
        /// of tmp_cba_out_dir, copies it to the queue folder of the mode and logs both paths; any
        /// exception is logged and returns false.
        /// </summary>
        public bool send_user_response_out(string short_arch_name, string source_client_id, string source_zapr_id,
                string st_err_msg)
        {
            string full_cba_out_tmp = this.tmp_cba_out_dir + "\\" + base_utils.create_file_guid() + "\\";
            Directory.CreateDirectory(full_cba_out_tmp);
            try
            {
                // st_err_msg has the form "code - text": "3 - bad format" gives code "03" and text
                // "bad format", "0 - ok" gives code "00" with the text cleared, and "12-" fails
                // because a non-zero code needs text.
                if (st_err_msg.IndexOf('-') == -1) throw new Exception("неверное значение параметра st_err_msg!");
                int symb_pos = st_err_msg.IndexOf('-');
                string short_code = st_err_msg.Substring(0, symb_pos).Trim();
                if (short_code.Length == 1) short_code = "0" + short_code;
                // An empty code or one longer than two characters, such as "123", is rejected.
                if (short_code == "" || short_code.Length > 2) throw new Exception("Неправильно задан код ошибки в строке ошибки!");
                st_err_msg = st_err_msg.Substring(symb_pos + 1).Trim();
                if (short_code != "00" && st_err_msg == "") throw new Exception("Текст ошибки должен быть задан!");


                if (short_code == "00") st_err_msg = "";

                string new_request_guid = System.Guid.NewGuid().ToString();
                string full_ack_file_path = full_cba_out_tmp + "ack_" + Path.GetFileNameWithoutExtension(short_arch_name) + ".xml";

                if (this.out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403)
                    SmevCbaFactory.create_ack_msg_out_403(source_client_id, new_request_guid, source_zapr_id, full_ack_file_path, fns_conf.smev_ens403_sys_id,
                                short_code, st_err_msg);
                else if (this.out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY)
                    SmevCbaFactory.create_ack_msg_out_6952(source_client_id, new_request_guid, source_zapr_id, full_ack_file_path, fns_conf.get_smev_6952_sys_id,
                                short_code, st_err_msg);

                string ack_short_f_name = Path.GetFileName(full_ack_file_path);

                string cba_queue_dir = "";

                if (this.out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL) cba_queue_dir = fns_conf.smev_cba_out_xml;
                else if (this.out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403) cba_queue_dir = fns_conf.smev_ens403_cba_out_xml;
                else if (this.out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY)
                    cba_queue_dir = fns_conf.get_smev_6952_cba_out_xml;

                // The queue folder must be set and must exist; otherwise the copy is not tried.
                if (cba_queue_dir == "") throw new SystemException("Папка адаптера-СМЭВ для отправляемых сообщений - не задана в настройках!");
                string cba_queue_f_path = Path.Combine(cba_queue_dir, ack_short_f_name);
                if (!Directory.Exists(Path.GetDirectoryName(cba_queue_f_path)))
                    throw new SystemException("Папка адаптера-СМЭВ для отправляемых сообщения - не доступна!");

                File.Copy(full_ack_file_path, cba_queue_f_path, true);
                new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, "На принятый архив " + short_arch_name + " сформировано подтверждение для отправки через СМЭВ-адаптер",
                        "На принятый архив " + short_arch_name + " сформировано подтверждение для отправки через СМЭВ-адаптер:\r\n" +
                        cba_queue_f_path + "\r\n" + st_err_msg + "\r\n" +
                        "Данный файл также находится в папке локального кэша:\r\n" +
                        full_ack_file_path).log();

                return true;
            }
            catch (Exception e)
            {
                new REvent(e).log();
                return false;
            }
        }

        /// <summary>
        /// Builds and queues an acknowledgement again for a transport archive, reading its SMEV
        /// client id, request id and short name from s_fns_files by tr_id. A missing request id or
        /// name throws and is logged, and a missing client id is replaced by a fresh GUID with a
        /// warning.
        /// </summary>
        public bool resend_ack_out(long tr_id, string req_guid, bool is_final)
        {
            string full_cba_out_tmp = this.tmp_cba_out_dir + "\\" + base_utils.create_file_guid() + "\\";
            Directory.CreateDirectory(full_cba_out_tmp);
            try {
                string found_source_client = "";
                string found_source_zapr = "";
                string found_arch_name = "";
                string new_request_guid = Guid.NewGuid().ToString();

                NpgsqlDataReader dr = null;
                db_conn.do_exec_query("SELECT smev_client_id, smev_zapros_id, tr_short_name FROM s_fns_files " +
                        " WHERE _tr_file_id = " + tr_id.ToString(), out dr, true);
                // Only the first returned row is read; NULL columns leave the defaults empty.
                if (dr.Read())
                {
                    if (dr["smev_client_id"] != DBNull.Value) found_source_client = dr["smev_client_id"] as string;
                    if (dr["smev_zapros_id"] != DBNull.Value) found_source_zapr = dr["smev_zapros_id"] as string;
                    if (dr["tr_short_name"] != DBNull.Value) found_arch_name = dr["tr_short_name"] as string;
                }
                dr.Close();

                if (found_source_zapr == "" || found_arch_name == "")
                    throw new SystemException("В БД не найдены требуемые реквизиты принятого по СМЭВ архивного файла");

                if (found_source_client == "")
                {
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "На принятый архив " + found_arch_name + " не найден ClientId", "").log();
                    found_source_client = Guid.NewGuid().ToString();
                }

                string full_ack_file_path = full_cba_out_tmp + "ack_" + Path.GetFileNameWithoutExtension(found_arch_name) + ".xml";

                // The ack is built with the factory of the current mode; SMEV_SEL uses the variant
                // without code and text, and the others pass empty ones.
                if (this.out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL)
                    SmevCbaFactory.create_ack_msg_out(found_source_client, new_request_guid, found_source_zapr, full_ack_file_path, fns_conf.smev_sys_id);
                else if (this.out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403)
                    SmevCbaFactory.create_ack_msg_out_403(found_source_client, new_request_guid, found_source_zapr, full_ack_file_path, fns_conf.smev_ens403_sys_id, "", "");
                else if (this.out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY)
                    SmevCbaFactory.create_ack_msg_out_6952(found_source_client, new_request_guid, found_source_zapr, full_ack_file_path, fns_conf.get_smev_6952_sys_id, "", "");

                string ack_short_f_name = Path.GetFileName(full_ack_file_path);

                string cba_queue_dir = "";

                if (this.out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL) cba_queue_dir = fns_conf.smev_cba_out_xml;
                else if (this.out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403) cba_queue_dir = fns_conf.smev_ens403_cba_out_xml;
                else if (this.out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY)
                    cba_queue_dir = fns_conf.get_smev_6952_cba_out_xml;

                if (cba_queue_dir == "") throw new SystemException("Папка адаптера-СМЭВ для отправляемых сообщений - не задана в настройках!");
                string cba_queue_f_path = Path.Combine(cba_queue_dir, ack_short_f_name);
                if (!Directory.Exists(Path.GetDirectoryName(cba_queue_f_path)))
                    throw new SystemException("Папка адаптера-СМЭВ для отправляемых сообщения - не доступна!");

                File.Copy(full_ack_file_path, cba_queue_f_path, true);
                // The success message goes to the request log under req_guid, and is_final decides
                // whether it ends that request.
                new REventReq(ELogLevel.UA_LOG_INFO, "На принятый архив " + found_arch_name + " сформировано подтверждение для отправки через СМЭВ-адаптер",
                        "На принятый архив " + found_arch_name + " сформировано подтверждение для отправки через СМЭВ-адаптер:\r\n" +
                        cba_queue_f_path + "\r\nДанный файл также находится в папке локального кэша:\r\n" +
                        full_ack_file_path, req_guid, is_final).log();

                return true;
            }
            catch (SystemException e)
            {
                new REvent(e).log();
                new REventReq(ELogLevel.UA_LOG_ERROR, "Операция не выполнена, произошла ошибка: " + e.Message, req_guid, true).log();
                return false;
            }
        }

        /// <summary>
        /// Test helper that makes 3000 copies of one PB1 file, adding k + 1 to the six-digit
        /// counter at the end of its name; a name ending 000913 gives copies ending 000914 up to
        /// 003913.
        /// </summary>
        public static void gen_test_pb_out()
        {
            string files = @"C:\temp\440_pb_test\PB1_ZSD19999999_111120200521_000913.xml";
            int count_to = 3000;
            string res_d = @"C:\temp\440_pb_test\out";

            if (!Directory.Exists(res_d)) Directory.CreateDirectory(res_d);

            for (int k = 0; k < count_to; k++)
            {
                string f_name = Path.GetFileNameWithoutExtension(files);
                int os = int.Parse(f_name.Substring(f_name.Length - 6, 6)) + k + 1;
                f_name = f_name.Substring(0, f_name.Length - 6) + os.ToString("D6") + ".xml";
                File.Copy(files, Path.Combine(res_d, f_name));
            }
        }
        /// <summary>
        /// Writes each PB1 acknowledgement of pb_list into tmp_cba_out_dir and returns their paths
        /// in list order, logging each file under req_guid. On a SystemException it logs the error
        /// and returns an empty list; terminate is passed to the last log entry.
        /// </summary>
        public List<string> generate_pb_files(List<FnsDocPb1> pb_list, string req_guid, bool terminate)
        {
            List<string> res = new List<string>();
            try
            {

                string str_stage = "(440-П)";
                // Only the log label depends on the mode.
                if (this.out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL) str_stage = "(СМЭВ-ЕНС)";
                new REventReq(ELogLevel.UA_LOG_INFO, "Формируем на отправку " + pb_list.Count.ToString() + " подтверждений " + str_stage + "...", req_guid).log();
                for (int k = 0; k < pb_list.Count; k++)
                {
                    string f_name_out = "";
                    res.Add(pb_list[k].create_out_file(this.tmp_cba_out_dir + "\\", out f_name_out));
                    new REventReq(ELogLevel.UA_LOG_INFO, "  сформирован файл " + f_name_out, req_guid).log();
                }
                new REventReq(ELogLevel.UA_LOG_INFO, "ВСЕГО СФОРМИРОВАНО " + pb_list.Count.ToString() + " ПОДТВЕРЖДЕНИЙ PB1 " + str_stage, req_guid, terminate).log();
            }
            catch (SystemException e)
            {
                new REvent(e).log();
                new REventReq(ELogLevel.UA_LOG_ERROR, "Операция не выполнена, произошла ошибка: " + e.Message, req_guid, terminate).log();
                res = new List<string>();
            }
            return res;
        }
        /// <summary>
        /// Re-delivers a cached archive through the SMEV adapter: it requires a SMEV mode with CBA
        /// arch mode, reads the cached path from s_fns_files, copies the file into the output
        /// folder and builds a new envelope with new client and request ids. Only if the envelope
        /// was placed are the new ids and the send time saved for tr_id.
        /// </summary>
        public bool resend_out_smev_arch(long tr_id, string req_guid, string tk_out_dir, bool is_final)
        {
            try {
                RCSmevOutMsgInfo smev_out_info = null;

                if ((this.out_es_sorting != EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL && this.out_es_sorting != EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403
                        && this.out_es_sorting != EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY) ||
                        fns_conf.smev_out_arch_mode != EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_CBA)
                    throw new SystemException("Текущие настройки RCollector не предполагают работу с Адаптером-СМЭВ!");

                string found_tr_file = "";
                string found_tr_name = "";

                NpgsqlDataReader dr = null;
                db_conn.do_exec_query("SELECT smev_tran_cache_path " +
                        " FROM s_fns_files WHERE _tr_file_id=" + tr_id.ToString(), out dr, true);
                if (dr.Read())
                {
                    if (dr["smev_tran_cache_path"] != DBNull.Value) found_tr_file = dr["smev_tran_cache_path"] as string;
                }
                dr.Close();

                // An empty path and a missing file both give the same cache-miss message.
                if (found_tr_file == "") throw new SystemException("Zip архив не удалось найти в папке локального кэша!\r\n" +
                        " Возможно прошло слишком много времени и файлы был удален автоматически!");
                if (!File.Exists(found_tr_file)) throw new SystemException("Zip архив не удалось найти в папке локального кэша!\r\n" +
                        " Возможно прошло слишком много времени и файл был удален автоматически!");

                found_tr_name = Path.GetFileName(found_tr_file);
                string tr_out_path = Path.Combine(file_utils.get_directory_name(tk_out_dir), found_tr_name);
                File.Copy(found_tr_file, tr_out_path, true);

                // New ids are made so the resent message does not reuse the earlier request's ids.
                string new_src_id = Guid.NewGuid().ToString();
                string new_data_id = Guid.NewGuid().ToString().ToUpper();

                if (this.create_cba_out_envelope(tr_out_path, "", new_src_id, new_data_id, out smev_out_info, req_guid))
                {
                    // перерегистрировать client_id
                    db_factory.save_client_id_zapr_id(tr_id, new_src_id, new_data_id, "", smev_out_info.get_out_cba_path, DateTime.MinValue, true);
                    db_factory.set_tr_send_time(tr_id);
                }
                else
                {
                    return false;
                }

                if (smev_out_info != null)
                {
                    string ok_msg = "Архив " + found_tr_name + " был повторно выложен на отправку адаптеру-СМЭВ";
                    string long_msg = ok_msg + "\r\nДанные по оправке СМЭВ:\r\n" +
                        smev_out_info.get_info_str(3);
                    new REventReq(ELogLevel.UA_LOG_INFO, ok_msg, long_msg, req_guid, is_final).log(); 

                }

                return true;
            }
            catch (SystemException e)
            {
                new REvent(e).log();
                new REventReq(ELogLevel.UA_LOG_ERROR, "Операция не выполнена, произошла ошибка: " + e.Message, req_guid, true).log();
                return false;
            }
        }
        /// <summary>
        /// Delivers the next archive of result_files, one per call, and returns false once all are
        /// done, so a caller loops until false. Copy or envelope failures are recorded in
        /// stat_out_errors and logged instead of thrown, and the entry still advances and is
        /// replaced by its destination path.
        /// </summary>
        public bool copy_tran_res(string tk_out_dir, out string full_res_arch_name, out RCSmevOutMsgInfo smev_out_info)
        {
            smev_out_info = null;
            full_res_arch_name = "";
            if (result_files_index >= result_files.Count) return false;
            string f_name = result_files[result_files_index];

            full_res_arch_name = Path.Combine(file_utils.get_directory_name(tk_out_dir), Path.GetFileName(f_name));

            try {
                if (this.out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL || this.out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY
                        || this.out_es_sorting == EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403)
                {
                    // In CBA mode a failed copy is only recorded; the envelope is still built from
                    // the destination path and the cached archive is kept for resends.
                    if (fns_conf.smev_out_arch_mode == EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_CBA)
                    {
                        if (!file_utils.safe_copy_file(f_name, full_res_arch_name, 5))
                        {
                            Fns311440NoteInfoOut_ErrStat fe = new Fns311440NoteInfoOut_ErrStat();
                            fe.all_f_group = null;
                            fe.sess_id = sess_guid;
                            fe.short_f_name = Path.GetFileName(f_name);
                            fe.short_err_txt = "Ошибка копирования файла по пути - " + full_res_arch_name + "!" +
                                "\r\nВосстановите доступность конечной папки и скопируйте туда файл из кэша RCollector - " + f_name;
                            this.stat_out_errors.Add(fe);

                            new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, "Ошибка копирования трансп.архива в папку: " + Path.GetFileName(f_name), 
                                        fe.short_err_txt).log();
                        }

                        // The envelope backup goes to the archive's backup folder, and the request
                        // id comes from the GUID stored when the archive was built.
                        string backup_arch_path = db_factory.get_backup_arch_dir_by_tr_id(result_files_tran_id[result_files_index]);
                        string new_src_client_id = Guid.NewGuid().ToString();
                        string new_zapr_id = result_files_smev_zapr_id[result_files_index];

                        this.create_cba_out_envelope(full_res_arch_name, backup_arch_path, new_src_client_id, new_zapr_id, out smev_out_info);

                        // регистрация client_id и zapr_id
                        db_factory.save_client_id_zapr_id(result_files_tran_id[result_files_index], new_src_client_id, new_zapr_id, "",
                                    smev_out_info.get_out_cba_path, DateTime.MinValue);
                    }
                    else
                    {
                        if (!file_utils.safe_copy_file(f_name, full_res_arch_name, 5))
                            throw new SystemException("Ошибка копирования файла по пути - " + full_res_arch_name + "!" +
                                "\r\nВосстановите доступность конечной папки и скопируйте туда файл из кэша RCollector - " + f_name);
                        // Outside CBA mode a failed copy throws into the catch below, and the
                        // source is deleted only after a successful copy.
                        File.Delete(f_name);
                    }
                }
                else
                {
                    if (!file_utils.safe_copy_file(f_name, full_res_arch_name, 5))
                        throw new SystemException("Ошибка копирования файла по пути - " + full_res_arch_name + "!" +
                            "\r\nВосстановите доступность конечной папки и скопируйте туда файл из кэша RCollector - " + f_name);
                    File.Delete(f_name);
                }

                // The send time is set only when no exception came before it.
                db_factory.set_tr_send_time(result_files_tran_id[result_files_index]);
            }
            catch (SystemException e)
            {
                Fns311440NoteInfoOut_ErrStat fe = new Fns311440NoteInfoOut_ErrStat();
                fe.all_f_group = null;
                fe.sess_id = sess_guid;
                fe.short_f_name = Path.GetFileName(f_name);
                fe.short_err_txt = e.Message;
                this.stat_out_errors.Add(fe);
                new REvent(e).log();
            }

            // The entry now holds the delivery path even when delivery failed.
            result_files[result_files_index++] = full_res_arch_name;
            return true;
        }

        /// <summary>
        /// Replaces the notify list with the entries of sub type NOTIFY_FNS_440_OUT_ERR, the only
        /// ones send_out_err_notify uses.
        /// </summary>
        public void set_notify_list(List<RCNotify> not_list)
        {
            err_notifyes = new List<RCNotify>();
            for (int i = 0; i < not_list.Count; i++)
            {
                if ((not_list[i] as RCNotifyFns440).not_sub_type == RCNotifyFnsType.NOTIFY_FNS_440_OUT_ERR)
                {
                    err_notifyes.Add(not_list[i]);
                }
            }
        }

        /// <summary>
        /// Passes both statistics lists to the global aggregator when one exists; the lists are not
        /// cleared here.
        /// </summary>
        public void flush_note_stat_data()
        {
            if (TrGlobal.Fns311440StatNotesAgregator != null)
            {
                TrGlobal.Fns311440StatNotesAgregator.add_440_out_stat(this.stat_out_errors, this.stat_out_archs);
            }
        }

        /// <summary>
        /// Stores the caller's list itself; later changes to it are seen by the check methods.
        /// </summary>
        public void set_pb_error_files(List<string> pb_list)
        {
            pb_err_files = pb_list;
        }

        /// <summary>
        /// Holds an input file path and two values that read_properties fills.
        /// </summary>
        public class InFileParams
        {
            public string full_fname = "";
            public string nalog_number = "";

            public string root_doc_name = "";
            public InFileParams(string source_file)
            {
                full_fname = source_file;
            }
            /// <summary>
            /// Sets both values to fixed literals; full_fname is not read.
            /// </summary>
            public void read_properties()
            {
                root_doc_name = "SFF214525881_502420210201_268200002100000525_700";
                nalog_number = "268200002100000525";


            }
        }
    }
}
