/*
 * Collects outgoing PS and DC document files with their .SIG/.SIGN signature files into four
 * categories, checks each same-named group, and packs the accepted files into signed,
 * twice-archived ARJ transport files. The constructor creates a unique temp tree and today's cache
 * folders. Files are then added with add_source_doc_file, and check_and_sort must run before
 * arch_tran_tmp, which builds one archive per call until it returns false. copy_tran_res then
 * moves each archive out. A failure in archiving or moving stores global_err_msg and empties
 * result_files, and the later archive and backup calls then return early. A rejected group is
 * recorded under a 34-character PS-form key, so the paired PS or DC group is rejected as well.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ixvobex;

namespace cb_workflow {
	/*
     * Класс контекста для операции упаковки отправляемых документов
     */
	class Cb4512OutContext {
		/// <summary>
		/// Staging folder for one archive batch: the "in" child of arch_tmp_dir_out, filled with
		/// gzip-encrypted documents and plain signature copies just before the archiver runs.
		/// </summary>
		private string arch_tmp_dir = "";
		/// <summary>
		/// Per-instance temp root named with a fresh guid; archives, the wrapped _arch.arj and the
		/// map file are built here, and clear_tmp_files deletes it together with the staging child.
		/// </summary>
		private string arch_tmp_dir_out = "";
		/// <summary>
		/// Today's yyyy_MM_dd subfolder of cache_4512out; copies of accepted files go here, and the
		/// same-day double check in check_file_group looks them up by short name.
		/// </summary>
		private string cache_dir = "";
		/// <summary>
		/// Today's yyyy_MM_dd subfolder of err_cache_4512out; a file name present here makes
		/// check_file_group skip both the double check and the document-date check.
		/// </summary>
		private string err_cache_dir = "";

		/// <summary>
		/// save_out_table returns early when this is null.
		/// </summary>
		private RCFns4512Config f_conf;
		private PsDb db_conn;

		/// <summary>
		/// Document lists filled by add_source_doc_file: ESVT and ESKR take PS names, EKVT and EKKR
		/// take DC names, split by the 22nd character of the name.
		/// </summary>
		private List<RFile4512Info> esvt_files = new List<RFile4512Info>();
		private List<RFile4512Info> eskr_files = new List<RFile4512Info>();
		private List<RFile4512Info> ekvt_files = new List<RFile4512Info>();
		private List<RFile4512Info> ekkr_files = new List<RFile4512Info>();

		/// <summary>
		/// Signature files per category; check_and_sort sorts copies of these so that
		/// check_file_group can binary-search them.
		/// </summary>
		private List<RFile4512Info> esvt_files_sig = new List<RFile4512Info>();
		private List<RFile4512Info> eskr_files_sig = new List<RFile4512Info>();
		private List<RFile4512Info> ekvt_files_sig = new List<RFile4512Info>();
		private List<RFile4512Info> ekkr_files_sig = new List<RFile4512Info>();

		/// <summary>
		/// Built by check_and_sort from the sorted lists, keeping only accepted groups with their
		/// inserted signature files; arch_tran_tmp packs from these and
		/// backup_to_cache_source_files caches them.
		/// </summary>
		private RFile4512Info[] v_esvt_files;
		private RFile4512Info[] v_eskr_files;
		private RFile4512Info[] v_ekvt_files;
		private RFile4512Info[] v_ekkr_files;

		/// <summary>
		/// Maps a failed group's PS-form key to the backup folder obtained from the notifiers, or
		/// to an empty string; any key present makes check_file_group reject the matching group in
		/// another category.
		/// </summary>
		private SortedList<string, string> errors_ps_names = new SortedList<string, string>();

		/// <summary>
		/// Next unpacked position in each v_ array; arch_tran_tmp adds the number of files placed
		/// into each archive.
		/// </summary>
		private int v_esvt_f_index = 0;
		private int v_eskr_f_index = 0;
		private int v_ekvt_f_index = 0;
		private int v_ekkr_f_index = 0;

		/// <summary>
		/// Finished archive paths; copy_tran_res consumes them in order through result_files_index,
		/// and set_global_err_state clears both.
		/// </summary>
		public List<string> result_files = new List<string>();
		private int result_files_index = 0;

		protected int input_files_processed_counter = 0; // кол-во обработанных файлов
		/// <summary>
		/// Stays -1 until check_and_sort stores the number of accepted files; it is passed with the
		/// running counter into each CbDocEvtParams.
		/// </summary>
		protected int initial_input_count = -1; // кол-во файлов обработанных на входы

		/// <summary>
		/// Full paths of XML files rejected as same-day duplicates or for a wrong date;
		/// backup_error_files copies them into err_cache_dir so that a later run the same day skips
		/// those two checks for them.
		/// </summary>
		private List<string> errors_to_cache = new List<string>();
		/// <summary>
		/// Non-empty after an archive or move failure; arch_tran_tmp, backup_error_files and
		/// backup_to_cache_source_files then return at once.
		/// </summary>
		public string global_err_msg = "";

		/// <summary>
		/// Archive limits as a file count and megabytes, the ps_ pair for PS categories and the dc_
		/// pair for DC categories; arch_tran_tmp uses them in place of the limits passed to it.
		/// </summary>
		private int ps_max_arch_file_count = 2000;
		private int ps_max_arch_size_mb = 5;
		private int dc_max_arch_file_count = 2000;
		private int dc_max_arch_size_mb = 5;

		/// <summary>
		/// Parallel lists: entry i pairs an uppercase document file name with the uppercase name of
		/// the archive that carries it, and save_out_table writes each pair as "doc;archive".
		/// </summary>
		private List<string> out_map_doc_names = new List<string>();
		private List<string> out_map_tr_names = new List<string>();

		public static void generate_test2() {
		}

		public static void generate_test() {
		}

		/// <summary>
		/// init_dirs runs first and throws SystemException if any folder cannot be created; the
		/// 4512 configuration is then read from the local database through db_c.
		/// </summary>
		public Cb4512OutContext(PsDb db_c, string prog_dir) {
			db_conn = db_c;
			init_dirs(prog_dir);
			f_conf = new RCLocalDbConfig(db_c).get_current_fns4512_config();
		}

		/// <summary>
		/// Writes the document-to-archive map collected by arch_tran_tmp; nothing is written when
		/// there is no config, the configured out_map_path is blank, or no pair was recorded.
		/// </summary>
		public void save_out_table() {
			if (f_conf == null) {
				return;
			}

			string out_dir = f_conf.out_map_path;
			if (out_dir.Trim() == "") {
				return;
			}

			if (out_map_doc_names.Count == 0) {
				return;
			}

			// From here on every exception, including the missing target folder thrown below, is
			// logged and swallowed.
			try {
				if (!System.IO.Directory.Exists(out_dir)) {
					throw new System.Exception("Не могу найти путь для выгрузки файла таблицы соответствий: " + out_dir);
				}

				string out_t = "";

				// Joins the pairs with CRLF and no trailing line break; for example, two pairs
				// give "A.XML;PSEI_X.ARJ\r\nB.XML;PSEI_X.ARJ".
				for (int i = 0; i < out_map_doc_names.Count; i++) {
					if (out_t.Length > 0) {
						out_t += "\r\n";
					}
					out_t += out_map_doc_names[i];
					out_t += ";";
					out_t += out_map_tr_names[i];
				}

				// The name below has one-second resolution, and the pause of over a second keeps
				// two successive calls from producing the same name.
				System.Threading.Thread.Sleep(1100);
				// The file is first written into the temp root and then moved into out_dir.
				string out_file = arch_tmp_dir_out + "\\4512_map_" + System.DateTime.Now.ToString("yyyyMMdd_HH_mm_ss") + ".txt";
				System.IO.File.WriteAllText(out_file, out_t, System.Text.Encoding.Default);

				string dest_f = System.IO.Path.Combine(out_dir, System.IO.Path.GetFileName(out_file));

				System.IO.File.Move(out_file, dest_f);

				new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, "Файл соотв.исходящих документов сохранен в " + System.IO.Path.GetFileName(dest_f), "Файл соотв.исходящих документов сохранен в " + dest_f).log();
			} catch (System.Exception es) {
				new REvent(es).log();
			}
		}

		/// <summary>
		/// Filled by set_notify_list and read in check_file_group when notifications are on and the
		/// rule is not temporary.
		/// </summary>
		List<RCNotify> notifyes = null;
		public void set_notify_list(List<RCNotify> not_list) {
			notifyes = new List<RCNotify>();

			// Every entry is cast to RCNotifyFns4512, and only those with the outgoing-error
			// subtype are kept.
			for (int i = 0; i < not_list.Count; i++) {
				if ((not_list[i] as RCNotifyFns4512).not_sub_type == RCNotify4512Type.NOTIFY_FNS_4512_OUT_ERR) {
					notifyes.Add(not_list[i]);
				}
			}
		}

		/// <summary>
		/// Starts the archiver hidden and blocks until it exits; the exit code is not read, so
		/// callers check for the expected output file instead.
		/// </summary>
		protected static void _run_proc(string exe_path, string args) {
			System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
			startInfo.FileName = exe_path;
			startInfo.Arguments = args;
			startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;

			System.Diagnostics.Process proc_run = System.Diagnostics.Process.Start(startInfo);
			// 3600000 ms is one hour; a process still running after that is killed.
			proc_run.WaitForExit(3600000);

			if (!proc_run.HasExited) {
				proc_run.Kill();
			}
		}

		/// <summary>
		/// Gzip-compresses f_in into f_out, replacing any existing f_out.
		/// </summary>
		protected static void gzip_pack(string f_in, string f_out) {
			if (System.IO.File.Exists(f_out)) {
				System.IO.File.Delete(f_out);
			}

			try {
				// The whole input is read into memory before compression.
				byte[] b_ar = System.IO.File.ReadAllBytes(f_in);

				using (System.IO.FileStream fs_out = new System.IO.FileStream(f_out, System.IO.FileMode.CreateNew)) {
					using (System.IO.Compression.GZipStream gzip_s = new System.IO.Compression.GZipStream(fs_out, System.IO.Compression.CompressionMode.Compress, false)) {
						gzip_s.Write(b_ar, 0, b_ar.Length);
						gzip_s.Flush();
					}
				}
			} catch (System.Exception e) {
				// A partial output is removed before the error is rethrown.
				if (System.IO.File.Exists(f_out)) {
					System.IO.File.Delete(f_out);
				}

				// The error is wrapped as SystemException, which arch_tran_tmp catches and turns
				// into the global error state.
				throw new System.SystemException("Ошибка сжатия файла GZIP:" + e.Message);
			}
		}

		/// <summary>
		/// Returns true and the message when an archive or move step has failed.
		/// </summary>
		public bool get_global_err_status(out string _err_msg) {
			_err_msg = global_err_msg;
			return (_err_msg.Length > 0);
		}

		/// <summary>
		/// Sorts one incoming path into one of the eight lists by its uppercase name and extension;
		/// returns false with a message when the name is shorter than 23 characters or does not
		/// start with PS or DC.
		/// </summary>
		public bool add_source_doc_file(string full_in_fpath, out string _err_txt) {
			_err_txt = "";

			string _f_name_UPPER = System.IO.Path.GetFileName(full_in_fpath).ToUpper();
			string f_ext_UPPER = System.IO.Path.GetExtension(full_in_fpath).ToUpper();

			// Requiring at least 23 characters guarantees that index 21, read next, exists.
			if (_f_name_UPPER.Length < 23) {
				_err_txt = "Имя файла не удовлетворяет исходному формату!";
				return false;
			}

			// Index 21 is the 22nd character: '5' or '6' selects the KR categories, and any other
			// character selects the VT categories.
			char c22 = _f_name_UPPER[21];
			// The four branches below exclude one another, so a name matches at most one. Any
			// extension other than .SIG or .SIGN goes to the document list, not only .XML; for
			// example, "PS…" with '3' at index 21 and extension .SIGN goes to esvt_files_sig.
			bool alt_bing = false;

			// ESVT (PS***, 22-й символ != '5'/'6'), расширения .XML, .SIG, .SIGN
			if (_f_name_UPPER.IndexOf("PS", 0) == 0 && c22 != '5' && c22 != '6') {
				if (f_ext_UPPER == ".SIG" || f_ext_UPPER == ".SIGN") {
					esvt_files_sig.Add(new RFile4512Info(full_in_fpath, 0));
				} else {
					esvt_files.Add(new RFile4512Info(full_in_fpath, 0));
				}

				alt_bing = true;
			}

			// ESKR (PS***, 22-й символ = '5'/'6'), расширения .XML, .SIG, .SIGN
			if (_f_name_UPPER.IndexOf("PS", 0) == 0) {
				if (c22 == '5' || c22 == '6') {
					if (f_ext_UPPER == ".SIG" || f_ext_UPPER == ".SIGN") {
						eskr_files_sig.Add(new RFile4512Info(full_in_fpath, 0));
					} else {
						eskr_files.Add(new RFile4512Info(full_in_fpath, 0));
					}

					alt_bing = true;
				}
			}

			// EKVT (DC***, 22-й символ != '5'/'6'), расширения .XML, .SIG, .SIGN
			if (_f_name_UPPER.IndexOf("DC", 0) == 0 && c22 != '5' && c22 != '6') {
				if (f_ext_UPPER == ".SIG" || f_ext_UPPER == ".SIGN") {
					ekvt_files_sig.Add(new RFile4512Info(full_in_fpath, 0));
				} else {
					ekvt_files.Add(new RFile4512Info(full_in_fpath, 0));
				}

				alt_bing = true;
			}

			// EKKR (DC***, 22-й символ = '5'/'6'), расширения .XML, .SIG, .SIGN
			if (_f_name_UPPER.IndexOf("DC", 0) == 0) {
				if (c22 == '5' || c22 == '6') {
					if (f_ext_UPPER == ".SIG" || f_ext_UPPER == ".SIGN") {
						ekkr_files_sig.Add(new RFile4512Info(full_in_fpath, 0));
					} else {
						ekkr_files.Add(new RFile4512Info(full_in_fpath, 0));
					}

					alt_bing = true;
				}
			}

			// Only names starting with neither PS nor DC arrive here with alt_bing still false.
			if (!alt_bing) {
				_err_txt = "Имя файла не удовлетворяет исходному формату!";
				return false;
			}

			return true;
		}

		/// <summary>
		/// Returns the document date, or DateTime.MinValue when none can be found; check_file_group
		/// reports MinValue as an undetermined date.
		/// </summary>
		private DateTime _get_doc_date(RFile4512Info r_info) {
			DateTime dt = DateTime.MinValue;

			string file_name = r_info.f_name_full;

			// Only an extension stored as ".XML" is parsed as XML, and the date comes from the
			// "date" attribute of the first THEADER element.
			if (r_info.f_extension == ".XML") {
				try {
					System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
					// With no resolver, Load does not fetch external entities or DTDs.
					xDoc.XmlResolver = null;
					xDoc.Load(file_name);

					System.Xml.XmlNodeList xNodeList = xDoc.GetElementsByTagName("THEADER");
					if (xNodeList.Count > 0) {
						System.Xml.XmlNode xNode = xNodeList[0];

						if (xNode.Attributes["date"] != null) {
							dt = xml_utils.read_date_time_type4512(xNode.Attributes["date"].Value.Trim(), "");
						}
					}

				} catch (SystemException e) {
					// Load or parse errors are logged, and dt stays MinValue.
					new REvent(e).log();
				}

			} else {
				// For other files, only DC names longer than 50 characters are used: the 8
				// characters starting at index 40 go to read_date_time_type4512_dc.
				if (r_info.f_name_short_UK.IndexOf("DC") == 0 && r_info.f_name_short_UK.Length > 50) {
					dt = xml_utils.read_date_time_type4512_dc(r_info.f_name_short_UK.Substring(40, 8));
				}
			}

			return dt;
		}

		// Проверим, не попала ли группа файлов в список ошибочных
		public bool check_file_group_in_errors_set(List<RFile4512Info> file_group, List<REventRuleFileError> in_errors, RCWorkContext wc, RCFileRecoverer fr) {
			if (file_group.Count == 0) {
				return true;
			}

			// Returns false only when the group's PS-form key was already recorded by
			// check_file_group; an empty group passes.
			string master_text = new RFile4512Info(file_group[0]).f_name_short_UK;

			// A DC name longer than 34 characters is reduced to "PS" plus its characters 2 to 33,
			// giving the 34-character key under which failures are stored; for example, "DCxxxx…"
			// of 40 characters becomes "PSxxxx…" of 34.
			if (master_text.IndexOf("DC") == 0 && master_text.Length > 34) {
				master_text = "PS" + master_text.Substring(2, 32);
			}

			if (errors_ps_names.ContainsKey(master_text)) {
				return false;
			}

			return true;
		}

		// Проверим группу файлов на полноту/размер/расширение/цепочкам УКЭП
		public bool check_file_group(List<RFile4512Info> file_group, RFile4512Info[] sig_array, List<REventRuleFileError> in_errors, RCWorkContext wc, RCFileRecoverer fr) {
			// Полнота определяется наличием файла УКЭП.
			if (file_group.Count == 0) {
				return true;
			}

			// Returns whether the group may be sent. Checks run in order: signature found, every
			// file at most 5 MB, allowed master extension, same-day double, document date. Each
			// later check also tests alt_state, so only the first failure's text is kept. On
			// failure the group and its paired PS/DC files are reported in in_errors and recorded
			// in errors_ps_names.
			bool alt_state = true;
			string err_code = "";
			string err_text = "";

			RFile4512Info master_info = new RFile4512Info(file_group[0]);
			string master_text = master_info.f_name_short_UK;

			if (master_text.IndexOf("DC") == 0 && master_text.Length > 34) {
				master_text = "PS" + master_text.Substring(2, 32);
			}

			if (errors_ps_names.ContainsKey(master_text)) { // если одна из ассоциированных групп имеет ошибку - вся группа в ошибку
				return false;
			}

			List<RFile4512Info> p_search_patterns = new List<RFile4512Info>();

			// For a master "X.ARJ" the last four characters are cut, and X.TIF.SIG, X.TIF.SIGN,
			// X.TIFF.SIGN, X.TIFF.SIG, X.PDF.SIGN and X.PDF.SIG are tried in that order.
			if (master_info.f_extension == ".ARJ") { // для БТИ формат такой: DO_...TIF.SIG
				master_info.f_name_short = master_info.f_name_short.Remove(master_info.f_name_short.Length - 4);

				RFile4512Info s_info_01 = new RFile4512Info(master_info);
				s_info_01.f_name_short += ".TIF.SIG";
				s_info_01.f_extension = ".SIG";

				p_search_patterns.Add(s_info_01);

				s_info_01 = new RFile4512Info(master_info);
				s_info_01.f_name_short += ".TIF.SIGN";
				s_info_01.f_extension = ".SIGN";

				p_search_patterns.Add(s_info_01);

				s_info_01 = new RFile4512Info(master_info);
				s_info_01.f_name_short += ".TIFF.SIGN";
				s_info_01.f_extension = ".SIGN";

				p_search_patterns.Add(s_info_01);

				s_info_01 = new RFile4512Info(master_info);
				s_info_01.f_name_short += ".TIFF.SIG";
				s_info_01.f_extension = ".SIG";

				p_search_patterns.Add(s_info_01);

				s_info_01 = new RFile4512Info(master_info);
				s_info_01.f_name_short += ".PDF.SIGN";
				s_info_01.f_extension = ".SIGN";

				p_search_patterns.Add(s_info_01);

				s_info_01 = new RFile4512Info(master_info);
				s_info_01.f_name_short += ".PDF.SIG";
				s_info_01.f_extension = ".SIG";

				p_search_patterns.Add(s_info_01);
			} else {

				// Other masters look for the full name plus a suffix: for "X.XML", "X.XML.SIG" is
				// tried first, then "X.XML.SIGN".
				RFile4512Info s_info_01 = new RFile4512Info(master_info);
				s_info_01.f_name_short += ".SIG";
				s_info_01.f_extension = ".SIG";

				p_search_patterns.Add(s_info_01);

				s_info_01 = new RFile4512Info(master_info);
				s_info_01.f_name_short += ".SIGN";
				s_info_01.f_extension = ".SIGN";

				p_search_patterns.Add(s_info_01);
			}

			int sig_index = -1;

			for (int i = 0; i < p_search_patterns.Count; i++) {
				// BinarySearch uses the ordering of RFile4512Info that Array.Sort applied in
				// check_and_sort, so a search pattern finds a signature only if it compares equal
				// to that entry.
				sig_index = Array.BinarySearch(sig_array, p_search_patterns[i]);

				if (sig_index >= 0) {
					// The first match goes in at position 1, so an accepted group reads master,
					// signature, then the rest; arch_tran_tmp's two-file split relies on this
					// order.
					file_group.Insert(1, sig_array[sig_index]);
					break;
				}
			}

			// sig_index holds the last search result, so it is negative only when every pattern
			// missed.
			if (sig_index < 0) {
				alt_state = false;
				err_code = "Для файла (или группы файлов) " + master_info.f_name_short + " не найден соотв.файл УКЭП!";
				err_text = "Для файла (или группы файлов) " + master_info.f_name_short + " не найден соответствующий файл УКЭП!";
			}

			// 0) Проверим размер
			for (int i = 0; i < file_group.Count && alt_state; i++) {
				// 5242880 bytes is 5 × 1024 × 1024, i.e. 5 MB, which matches the default
				// per-archive size limit.
				if (file_group[i].f_size > 5242880) {
					alt_state = false;
					err_code = "Файл " + file_group[i].f_name_short + " превысил максимальный размер!";
					err_text = "Файл " + file_group[i].f_name_short + " превысил максимальный размер!";
				}
			}

			// 1) проверим расширение выгружаемых файлов
			if (alt_state) {
				// Only the master's extension is checked; the signature and other group members
				// are not.
				if (file_group[0].f_extension != ".XML" && file_group[0].f_extension != ".ARJ" && file_group[0].f_extension != ".PDF" && file_group[0].f_extension != ".TIF" && file_group[0].f_extension != ".TIFF") {
					alt_state = false;
					err_code = "Для файла (или группы файлов) " + file_group[0].f_name_short + " имеет недопустимое расширение!";
					err_text = "Для файла (или группы файлов) " + file_group[0].f_name_short + " имеет недопустимое расширение!";
				}
			}

			// 3) файл не выгружается дважды в одну и ту же дату
			string cache_file_name = cache_dir + "\\" + file_group[0].f_name_short;
			string err_cache_file_name = err_cache_dir + "\\" + file_group[0].f_name_short; // в случае повторной ошибки мы будем пытаться работать с файлами из err_cache

			// Applies only to XML masters with check_out_for_doubles_xml set: a copy in today's
			// cache means the file was already sent today, unless the file also sits in today's
			// err_cache.
			if (alt_state && file_group[0].f_extension == ".XML" && f_conf.check_out_for_doubles_xml && System.IO.File.Exists(cache_file_name) && !System.IO.File.Exists(err_cache_file_name)) {
				alt_state = false;
				err_code = "Файл " + file_group[0].f_name_short + " был отправлен ранее в текущий день!";
				err_text = "Файл " + file_group[0].f_name_short + " был отправлен ранее в текущий день!";
				errors_to_cache.Add(file_group[0].f_name_full);
			}

			// 4) дата докуммента должна быть равной текущей дате
			DateTime dt_doc = _get_doc_date(file_group[0]);
			// The parsed date must equal today's date at midnight; this check also applies to
			// non-XML masters when check_out_no_curr_day is set, and those usually yield MinValue
			// unless a long DC name supplies a date.
			if (alt_state && dt_doc != DateTime.Now.Date && !System.IO.File.Exists(err_cache_file_name) && f_conf.check_out_no_curr_day) {
				alt_state = false;

				if (dt_doc == DateTime.MinValue) {
					err_code = "В файлe " + file_group[0].f_name_short + " не удалось определить дату документа!";
					err_text = "В файлe " + file_group[0].f_name_short + " не удалось определить дату документа!";
				} else {
					err_code = "В файлe " + file_group[0].f_name_short + " стоит дата " + dt_doc.ToShortDateString() + "!";
					err_text = "В файлe " + file_group[0].f_name_short + " стоит дата " + dt_doc.ToShortDateString() + "!";
				}

				errors_to_cache.Add(file_group[0].f_name_full);
			}

			// OUT)
			if (!alt_state) {
				if (file_group.Count > 0) {
					err_text = err_text + "\r\nфайлы группы " + master_info.f_name_short_UK + " перемещены в \"ошибочные\" !";
				}

				// The error report lists the group's own files first and then the paired files
				// found on disk.
				List<string> files_full_name = new List<string>();

				for (int i = 0; i < file_group.Count; i++) {
					files_full_name.Add(file_group[i].f_name_full);
				}

				// для групп докуметов КР/ПС мы переводим в ошибку и ассоциированную группу докуметов
				string ps_kr_pattern = "";
				// For a DC master the pattern is its PS-form key plus ".*", which finds the PS
				// files; for a PS master K it is "DC" + K without its first two characters +
				// "_*.*". Matches come from the master's folder and are sorted by uppercase name.
				if (master_info.f_name_short_UK.IndexOf("DC") == 0) {
					ps_kr_pattern = master_text + ".*";
				} else {
					ps_kr_pattern = "DC" + master_text.Substring(2) + "_*.*";
				}

				System.IO.FileInfo[] a_f_info = new System.IO.DirectoryInfo(System.IO.Path.GetDirectoryName(master_info.f_name_full)).GetFiles(ps_kr_pattern);

				a_f_info = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(a_f_info, p => p.Name.ToUpper()));

				for (int i = 0; i < a_f_info.Length; i++) {
					files_full_name.Add(a_f_info[i].FullName);
				}

				RCSmtpNoterConfig SmtpNoterConf = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();

				string t_backup_dir = "";
				// t_backup_dir starts empty and is set from the first notifier's error subfolder;
				// each later notifier is passed that folder.
				if (SmtpNoterConf.noter_on && !wc.get_rule_is_temporary()) {
					for (int asi = 0; asi < notifyes.Count; asi++) {
						RCNotifyFns4512 ninf = (notifyes[asi] as RCNotifyFns4512);
						if (ninf != null) {
							RCNotifyFns4512 rt_ninf = new RCNotifyFns4512(ninf);
							rt_ninf.backup_files_list(files_full_name, err_text, "", t_backup_dir, false);
							if (t_backup_dir == "") {
								t_backup_dir = rt_ninf.get_last_error_dir_sub_dir();
							}
							// Per-run notifier copies are kept for send_error_notifyes.
							rt_saved_notifyes.Add(rt_ninf);
						}
					}
				}

				// The key is recorded even when no notifier ran, in which case the value is an
				// empty string.
				errors_ps_names[master_text] = t_backup_dir;

				// The postfix carries err_code, while the event text carries err_text with the
				// note about the moved files.
				REventRuleFileError ipe = new REventRuleFileError(fr, wc, err_text, files_full_name);
				ipe.set_postfix(err_code);

				in_errors.Add(ipe);
			}

			return alt_state;
		}

		/// <summary>
		/// Sorts each category and its signatures, then splits each sorted document array into runs
		/// of equal f_name_short_UK. Only the runs that pass check_file_group are kept. Categories
		/// are checked in the order ESVT, ESKR, EKVT, EKKR, so a failed PS group has already marked
		/// its key when the DC groups are checked.
		/// </summary>
		public void check_and_sort(RCWorkContext wc, RCFileRecoverer fr, List<REventRuleFileError> in_errors) {
			// Сортируем и проверяем файлы
			v_esvt_files = esvt_files.ToArray();
			v_eskr_files = eskr_files.ToArray();
			v_ekvt_files = ekvt_files.ToArray();
			v_ekkr_files = ekkr_files.ToArray();

			RFile4512Info[] v_esvt_files_sign = esvt_files_sig.ToArray();
			RFile4512Info[] v_eskr_files_sign = eskr_files_sig.ToArray();
			RFile4512Info[] v_ekvt_files_sign = ekvt_files_sig.ToArray();
			RFile4512Info[] v_ekkr_files_sign = ekkr_files_sig.ToArray();

			// Grouping below needs entries with the same f_name_short_UK to sit next to each other
			// after sorting.
			Array.Sort(v_esvt_files);
			Array.Sort(v_eskr_files);
			Array.Sort(v_ekvt_files);
			Array.Sort(v_ekkr_files);

			Array.Sort(v_esvt_files_sign);
			Array.Sort(v_eskr_files_sign);
			Array.Sort(v_ekvt_files_sign);
			Array.Sort(v_ekkr_files_sign);

			List<RFile4512Info> new_esvt_files = new List<RFile4512Info>();
			List<RFile4512Info> new_eskr_files = new List<RFile4512Info>();
			List<RFile4512Info> new_ekvt_files = new List<RFile4512Info>();
			List<RFile4512Info> new_ekkr_files = new List<RFile4512Info>();

			List<RFile4512Info> temp_array = null;

			string s_content = "";
			// i advances one entry at a time, and a new group starts only when the key changes;
			// for example, sorted keys A, A, B give groups [A, A] and [B], and the second A is
			// skipped.
			for (int i = 0; i < v_esvt_files.Length; i++) {
				if (v_esvt_files[i].f_name_short_UK != s_content) {
					s_content = v_esvt_files[i].f_name_short_UK;

					temp_array = new List<RFile4512Info>();

					int j = i;
					while (j < v_esvt_files.Length) {
						if (v_esvt_files[j].f_name_short_UK != s_content) {
							break;
						}

						temp_array.Add(v_esvt_files[j++]);
					}

					// check_file_group may insert the signature into temp_array, so accepted
					// groups are copied with it.
					if (check_file_group(temp_array, v_esvt_files_sign, in_errors, wc, fr)) {
						for (int k = 0; k < temp_array.Count; k++) {
							new_esvt_files.Add(temp_array[k]);
						}
					}
				}
			}

			// From here on, v_esvt_files holds only accepted groups; the pre-filter array is
			// discarded.
			v_esvt_files = new_esvt_files.ToArray();

			s_content = "";
			for (int i = 0; i < v_eskr_files.Length; i++) {
				if (v_eskr_files[i].f_name_short_UK != s_content) {
					s_content = v_eskr_files[i].f_name_short_UK;

					temp_array = new List<RFile4512Info>();

					int j = i;
					while (j < v_eskr_files.Length) {
						if (v_eskr_files[j].f_name_short_UK != s_content) {
							break;
						}

						temp_array.Add(v_eskr_files[j++]);
					}

					if (check_file_group(temp_array, v_eskr_files_sign, in_errors, wc, fr)) {
						for (int k = 0; k < temp_array.Count; k++) {
							new_eskr_files.Add(temp_array[k]);
						}
					}
				}
			}

			v_eskr_files = new_eskr_files.ToArray();

			s_content = "";
			for (int i = 0; i < v_ekvt_files.Length; i++) {
				if (v_ekvt_files[i].f_name_short_UK != s_content) {
					s_content = v_ekvt_files[i].f_name_short_UK;

					temp_array = new List<RFile4512Info>();

					int j = i;
					while (j < v_ekvt_files.Length) {
						if (v_ekvt_files[j].f_name_short_UK != s_content) {
							break;
						}

						temp_array.Add(v_ekvt_files[j++]);
					}

					if (check_file_group(temp_array, v_ekvt_files_sign, in_errors, wc, fr)) {
						for (int k = 0; k < temp_array.Count; k++) {
							new_ekvt_files.Add(temp_array[k]);
						}
					}
				}
			}

			v_ekvt_files = new_ekvt_files.ToArray();

			s_content = "";
			for (int i = 0; i < v_ekkr_files.Length; i++) {
				if (v_ekkr_files[i].f_name_short_UK != s_content) {
					s_content = v_ekkr_files[i].f_name_short_UK;

					temp_array = new List<RFile4512Info>();

					int j = i;
					while (j < v_ekkr_files.Length) {
						if (v_ekkr_files[j].f_name_short_UK != s_content) {
							break;
						}

						temp_array.Add(v_ekkr_files[j++]);
					}

					if (check_file_group(temp_array, v_ekkr_files_sign, in_errors, wc, fr)) {
						for (int k = 0; k < temp_array.Count; k++) {
							new_ekkr_files.Add(temp_array[k]);
						}
					}
				}
			}

			v_ekkr_files = new_ekkr_files.ToArray();

			// Counts are taken after signature insertion, so signatures are included.
			initial_input_count = new_esvt_files.Count + new_eskr_files.Count + new_ekkr_files.Count + new_ekvt_files.Count;
		}

		/// <summary>
		/// Clearing result_files also drops archives already built in this run, so copy_tran_res
		/// has nothing left to move.
		/// </summary>
		protected void set_global_err_state(string _err_msg) {
			global_err_msg = _err_msg;

			result_files = new List<string>();
			result_files_index = 0;
		}

		/// <summary>
		/// Builds one transport archive from the first category that still has unpacked files and
		/// returns true. It returns false when every category is exhausted, a global error is set,
		/// or a step fails. Callers loop until false. max_arch_count and max_arch_fsize are
		/// overwritten from the ps_ or dc_ fields, and the _docs list is filled with one entry per
		/// packed file.
		/// </summary>
		public bool arch_tran_tmp(RCSignaContact sc_to, string bk_code, string f_code, int max_arch_count, long max_arch_fsize, out System.Collections.Generic.List<CbDocEvtParams> _docs, RCStrProcessor str_proc) {
			bool result = true;
			_docs = new System.Collections.Generic.List<CbDocEvtParams>();

			CB4512OUTMODE mode = CB4512OUTMODE.CB4512_EKKR;

			if (global_err_msg != "") {
				return false;
			}

			RCSignaConf sc_conf = sc_to.get_s_conf_ptr();
			if (sc_conf == null) {
				throw new SystemException("arch_tran_tmp - NULL pointer SC-conf");
			}

			// Path of the archiver executable used for both packing passes.
			string arh_path = CRMyArj.arj_dir;

			if (!System.IO.File.Exists(arh_path)) {
				throw new SystemException("Архиватор ARJ не найден!");
			}

			int ird_index = 0;
			string arch_f_prefix = "";
			RFile4512Info[] src_files = null;
			int src_index = 0;

			// Categories are drained strictly in the order ESVT, ESKR, EKVT, EKKR, and each
			// archive holds files of one category only; the number assigned to ird_index selects
			// the daily counter read below.
			if (v_esvt_f_index < v_esvt_files.Length) {
				arch_f_prefix = "PSEI_";
				mode = CB4512OUTMODE.CB4512_ESVT;
				max_arch_count = ps_max_arch_file_count;
				max_arch_fsize = ps_max_arch_size_mb;
				src_files = v_esvt_files;
				src_index = v_esvt_f_index;
				ird_index = 1051;
			} else if (v_eskr_f_index < v_eskr_files.Length) {
				arch_f_prefix = "PSKR_";
				mode = CB4512OUTMODE.CB4512_ESKR;
				max_arch_count = ps_max_arch_file_count;
				max_arch_fsize = ps_max_arch_size_mb;
				src_files = v_eskr_files;
				src_index = v_eskr_f_index;
				ird_index = 1052;
			} else {
				if (v_ekvt_f_index < v_ekvt_files.Length) {
					arch_f_prefix = "DCEI_";
					mode = CB4512OUTMODE.CB4512_EKVT;
					max_arch_count = dc_max_arch_file_count;
					max_arch_fsize = dc_max_arch_size_mb;
					src_files = v_ekvt_files;
					src_index = v_ekvt_f_index;
					ird_index = 1053;
				} else if (v_ekkr_f_index < v_ekkr_files.Length) {
					arch_f_prefix = "DCKR_";
					mode = CB4512OUTMODE.CB4512_EKKR;
					max_arch_count = dc_max_arch_file_count;
					max_arch_fsize = dc_max_arch_size_mb;
					src_files = v_ekkr_files;
					src_index = v_ekkr_f_index;
					ird_index = 1054;
				} else {
					return false;
				}
			}

			// Converts megabytes to bytes: the default 5 becomes 5242880.
			max_arch_fsize = max_arch_fsize * 1024 * 1024;

			// Slots are sized at twice the file limit, while packing stops at max_arch_count
			// entries.
			string[] arch_f_names = new string[max_arch_count * 2]; // с УЭП
			string[] arch_f_src_names = new string[max_arch_count * 2]; // полныее имена исходных файлов
			string[] arch_f_src_exts = new string[max_arch_count * 2]; // расширения исходных файлов

			int equal_i = 0;
			long equal_fsizes = 0;

			// загрузим группы файлов в архив до тех пор, пока не переполнится размер или кол-во файлов
			while (src_index < src_files.Length) {
				// Scans the next group (the run with equal f_name_short_UK from src_index) to get
				// its size and file count. group_end_index ends after the longest prefix of the
				// group that still fits the current archive.
				bool sign_flag = false;
				string srch_f_name_uk = src_files[src_index].f_name_short_UK;
				int src_index_bak = src_index;
				int group_end_index = src_index;
				long group_size = 0;
				int group_files = 0;

				while (src_index_bak < src_files.Length) {
					if (src_files[src_index_bak].f_name_short_UK != srch_f_name_uk) {
						break;
					}

					if (src_files[src_index_bak].f_extension == ".SIGN" || src_files[src_index_bak].f_extension == ".SIG") {
						sign_flag = true;
					}

					group_size += src_files[src_index_bak].f_size;
					group_files += 1;
					src_index_bak += 1;

					if (equal_i + group_files <= max_arch_count && equal_fsizes + group_size <= max_arch_fsize) {
						group_end_index += 1;
					}
				}

				// A group that fits whole is added whole.
				if (equal_i + group_files <= max_arch_count && equal_fsizes + group_size <= max_arch_fsize) {
					while (src_index < src_index_bak) {
						equal_fsizes += src_files[src_index].f_size;
						arch_f_src_names[equal_i] = src_files[src_index].f_name_full;
						arch_f_src_exts[equal_i] = src_files[src_index].f_extension;
						arch_f_names[equal_i++] = arch_tmp_dir + "\\" + src_files[src_index++].f_name_short;
					}
				} else {
					// A group that does not fit is left for the next call, unless the archive is
					// still empty.
					if (equal_i != 0) {
						break;
					}

					// An oversized group in an empty archive is split. Master and signature
					// (positions 0 and 1 after check_file_group) are taken together, then any
					// further prefix that fits. For example, with a 5 MB limit, a master of 3 MB,
					// a small signature and a 3 MB attachment give group_end two past the start,
					// so only master and signature are taken. The attachment then fails the next
					// pass and breaks, and it goes into the next archive.
					if (sign_flag && group_files >= 2) {
						for (int i = 0; i < 2; i++) {
							equal_fsizes += src_files[src_index].f_size;
							arch_f_src_names[equal_i] = src_files[src_index].f_name_full;
							arch_f_src_exts[equal_i] = src_files[src_index].f_extension;
							arch_f_names[equal_i++] = arch_tmp_dir + "\\" + src_files[src_index++].f_name_short;
						}
					}

					while (src_index < group_end_index) {
						equal_fsizes += src_files[src_index].f_size;
						arch_f_src_names[equal_i] = src_files[src_index].f_name_full;
						arch_f_src_exts[equal_i] = src_files[src_index].f_extension;
						arch_f_names[equal_i++] = arch_tmp_dir + "\\" + src_files[src_index++].f_name_short;
					}
				}
			}

			// The category index advances by exactly the number of files placed, so the next call
			// resumes mid-group if a group was split.
			if (mode == CB4512OUTMODE.CB4512_ESVT) {
				v_esvt_f_index += equal_i;
			} else if (mode == CB4512OUTMODE.CB4512_EKVT) {
				v_ekvt_f_index += equal_i;
			} else if (mode == CB4512OUTMODE.CB4512_ESKR) {
				v_eskr_f_index += equal_i;
			} else if (mode == CB4512OUTMODE.CB4512_EKKR) {
				v_ekkr_f_index += equal_i;
			}

			// компресс и шифр файлов
			string err_msg = "";
			// The error text from init_sign_local, encrypt_file and sign_file is not read here.
			RCSignaContext p_sc_to = new RCSignaContext();
			p_sc_to.init_sign_local(sc_conf, out err_msg);

			string a_file_name = "";
			string s_comm = "";

			try {
				// The counter is requested formatted with "D3"; a value longer than three
				// characters aborts this archive with an error.
				string arch_ird = str_proc.get_ird_val(ird_index, "D3");

				if (arch_ird.Length > 3) {
					throw new SystemException("Дневой счётчик для архивов типа " + arch_f_prefix + " переполнился!");
				}

				// The name is prefix + bk_code + "_" + f_code + "_" + yyyyMMdd + "_" + counter +
				// ".arj", e.g. PSEI_<bk>_<f>_<yyyyMMdd>_<counter>.arj.
				arch_f_prefix += bk_code + "_" + f_code + "_" + System.DateTime.Now.ToString("yyyyMMdd") + "_" + arch_ird;

				arch_f_prefix += ".arj";

				// Each file is staged under its short name; signatures are copied unchanged, and
				// documents are gzip-compressed and then encrypted in place for sc_to.
				for (int i = 0; i < equal_i; i++) {
					if (System.IO.File.Exists(arch_f_names[i])) {
						System.IO.File.Delete(arch_f_names[i]);
					}

					if (arch_f_src_exts[i] == ".SIGN" || arch_f_src_exts[i] == ".SIG") {
						System.IO.File.Copy(arch_f_src_names[i], arch_f_names[i]);
					} else {
						gzip_pack(arch_f_src_names[i], arch_f_names[i]);
						p_sc_to.encrypt_file(out err_msg, arch_f_names[i], arch_f_names[i], sc_to);
					}

					// The counter persists across calls, so progress keeps counting over all
					// archives of the run.
					input_files_processed_counter += 1;
					_docs.Add(new CbDocEvtParams(arch_f_src_names[i], "", arch_f_prefix, EDocIOType.DOC_OUT, -1, -1, input_files_processed_counter, initial_input_count));
					
					string fl_ext_upper  = System.IO.Path.GetExtension(arch_f_src_names[i]).ToUpper();
					string fl_name_upper = System.IO.Path.GetFileName(arch_f_src_names[i]).ToUpper();
					
					// Only document-type files, including any extension starting with ".A0", enter
					// the map; signature files do not.
					if (fl_ext_upper == ".XML" || fl_ext_upper == ".PDF" || fl_ext_upper == ".TIF" || fl_ext_upper == ".TIFF" || fl_ext_upper == ".ARJ" || fl_ext_upper.IndexOf(".A0") == 0) {
						out_map_doc_names.Add(fl_name_upper);
						out_map_tr_names.Add(arch_f_prefix  .ToUpper());
					}
				}

				a_file_name = arch_tmp_dir_out + "\\" + arch_f_prefix;
				s_comm = "a -e ";

				s_comm = s_comm + "\"" + a_file_name + "\"";
				// The ARJ argument adds every file from arch_tmp_dir. This works because
				// arch_tmp_dir holds only this batch; the copies are deleted right after the
				// archiver runs.
				s_comm = s_comm + " \"" + arch_tmp_dir + "\\*.*\"";

				// The first pass archives the staging folder's contents into the named archive.
				_run_proc(arh_path, s_comm);

				// The staged copies are removed right after archiving so that the next batch
				// starts with an empty staging folder.
				for (int i = 0; i < equal_i; i++) {
					System.IO.File.Delete(arch_f_names[i]);
				}

				if (!System.IO.File.Exists(a_file_name)) {
					throw new SystemException("Ошибка создания результирующего файла - " + a_file_name);
				}

				// The archive is signed into name + "_", and the signed file then takes the
				// original name.
				p_sc_to.sign_file(out err_msg, a_file_name, a_file_name + "_", sc_conf);
				System.IO.File.Delete(a_file_name);
				System.IO.File.Move(a_file_name + "_", a_file_name);

				// The second pass wraps the signed archive into _arch.arj, which is then renamed
				// back, so the result is an ARJ holding the signed ARJ.
				string packed_res = arch_tmp_dir_out + "\\_arch.arj";
				s_comm = "a -e ";

				s_comm = s_comm + "\"" + packed_res + "\"";
				s_comm = s_comm + " \"" + a_file_name + "\"";

				_run_proc(arh_path, s_comm);
				System.IO.File.Delete(a_file_name);

				if (!System.IO.File.Exists(packed_res)) {
					throw new SystemException("Ошибка архивации результирующего файла - " + a_file_name);
				}

				System.IO.File.Move(packed_res, a_file_name);
				result_files.Add(a_file_name);
			}
			catch (SystemException e) {
				// Any SystemException, including ones from gzip_pack, enters the global error
				// state, which empties result_files.
				set_global_err_state(e.Message);

				result = false;
			}
			finally {
				// The signing context is closed whether or not packing succeeded.
				p_sc_to.close_all();
				p_sc_to = null;
			}

			return result;
		}

		/// <summary>
		/// Notifier copies that check_file_group used to back up rejected groups;
		/// send_error_notifyes sends each one.
		/// </summary>
		List<RCNotifyFns4512> rt_saved_notifyes = new List<RCNotifyFns4512>();
		/// <summary>
		/// Sends the saved error notifications only if SMTP notification is on at send time;
		/// otherwise it logs a warning, and the saved copies stay unsent.
		/// </summary>
		public void send_error_notifyes() {
			if (rt_saved_notifyes.Count == 0) {
				return;
			}

			RCSmtpNoterConfig SmtpNoterConf = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();

			if (!SmtpNoterConf.noter_on) {
				new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_USER, "Не можем отправить уведомление, так как отправка уведомлений выключена", "").log();
				return;
			}

			for (int i = 0; i < rt_saved_notifyes.Count; i++) {
				rt_saved_notifyes[i].try_send_notify(SmtpNoterConf);
			}
		}

		/// <summary>
		/// Copies with overwrite; any failure is logged and does not stop the remaining copies.
		/// </summary>
		protected void safe_copy(string source, string dest) {
			try {
				System.IO.File.Copy(source, dest, true);
			} catch (System.Exception ef) {
				new REvent(ef).log();
			}
		}

		/// <summary>
		/// Copies rejected files into today's err_cache, where check_file_group sees them on later
		/// runs the same day; skipped after a global error.
		/// </summary>
		public void backup_error_files() {
			if (global_err_msg != "") {
				return;
			}

			for (int i = 0; i < errors_to_cache.Count; i++) {
				safe_copy(errors_to_cache[i], System.IO.Path.Combine(err_cache_dir, System.IO.Path.GetFileName(errors_to_cache[i])));
			}
		}

		/// <summary>
		/// Copies every accepted file, signatures included, into today's cache so a repeated send
		/// of the same XML is caught later that day; needs check_and_sort first and is skipped
		/// after a global error.
		/// </summary>
		public void backup_to_cache_source_files() {
			if (global_err_msg != "") {
				return;
			}

			for (int i = 0; i < v_esvt_files.Length; i++) {
				string s_name = v_esvt_files[i].f_name_full;
				string d_name = v_esvt_files[i].f_name_short;

				safe_copy(s_name, cache_dir + "\\" + d_name);
			}

			for (int i = 0; i < v_eskr_files.Length; i++) {
				string s_name = v_eskr_files[i].f_name_full;
				string d_name = v_eskr_files[i].f_name_short;

				safe_copy(s_name, cache_dir + "\\" + d_name);
			}

			for (int i = 0; i < v_ekvt_files.Length; i++) {
				string s_name = v_ekvt_files[i].f_name_full;
				string d_name = v_ekvt_files[i].f_name_short;

				safe_copy(s_name, cache_dir + "\\" + d_name);
			}

			for (int i = 0; i < v_ekkr_files.Length; i++) {
				string s_name = v_ekkr_files[i].f_name_full;
				string d_name = v_ekkr_files[i].f_name_short;

				safe_copy(s_name, cache_dir + "\\" + d_name);
			}
		}

		/// <summary>
		/// Moves the next archive from result_files into the target folder, replacing a file of the
		/// same name, and returns true; it returns false when none remain or the move fails.
		/// </summary>
		public bool copy_tran_res(string tk_out_dir, out string full_res_arch_name) {
			full_res_arch_name = "";

			if (result_files_index >= result_files.Count) {
				return false;
			}

			string fname = result_files[result_files_index];

			full_res_arch_name = System.IO.Path.Combine(ixvobex.file_utils.get_directory_name(tk_out_dir), System.IO.Path.GetFileName(fname));

			try {
				if (System.IO.File.Exists(full_res_arch_name)) {
					System.IO.File.Delete(full_res_arch_name);
				}

				System.IO.File.Move(fname, full_res_arch_name);
			} catch (SystemException e) {
				new REvent(e).log();
				set_global_err_state(e.Message);
				full_res_arch_name = "";
				return false;
			}

			// The slot is updated to the new path once the move has succeeded.
			result_files[result_files_index++] = full_res_arch_name;

			return true;
		}

		/// <summary>
		/// Deletes the whole per-instance temp tree, staging folder included; failures are only
		/// logged as warnings.
		/// </summary>
		public void clear_tmp_files() {
			try {
				System.IO.Directory.Delete(arch_tmp_dir_out, true);
			} catch (System.Exception e) {
				new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка:" + e.Message, "").log();
			}
		}

		/// <summary>
		/// Deletes dated cache and err_cache subfolders from 15 days ago up to 5 days ago
		/// inclusive, or up to today when delete_all is set. Folders older than 15 days are not
		/// visited.
		/// </summary>
		public static void check_and_clear_old_cache_dirs(string prog_dir, bool delete_all = false) {
			DateTime stop_date = DateTime.Now - new TimeSpan(15, 0, 0, 0);
			DateTime uch_date = DateTime.Now;

			if (!delete_all) {
				uch_date = DateTime.Now - new TimeSpan(5, 0, 0, 0);
			}

			// Compares calendar dates only: by default the loop covers days -15 to -5, eleven
			// folders per cache root.
			while (stop_date.Date <= uch_date.Date) {
				string err_cache_dir = prog_dir + "\\err_cache_4512out" + "\\" + stop_date.ToString("yyyy_MM_dd");
				string cache_dir = prog_dir + "\\cache_4512out" + "\\" + stop_date.ToString("yyyy_MM_dd");

				if (System.IO.Directory.Exists(err_cache_dir)) {
					System.IO.Directory.Delete(err_cache_dir, true);
				}

				if (System.IO.Directory.Exists(cache_dir)) {
					System.IO.Directory.Delete(cache_dir, true);
				}

				stop_date = stop_date + new TimeSpan(1, 0, 0, 0);
			}
		}

		/// <summary>
		/// Fixed backup folder under the program data directory.
		/// </summary>
		public static string get_default_backup_dir() {
			return TrGlobal.ProgDataAppDir + "\\" + "4512out_backup";
		}

		/// <summary>
		/// Creates a fresh guid-named temp root with its "in" staging child, then today's cache and
		/// err_cache folders, verifying each one and throwing SystemException on failure; it
		/// finishes by purging old dated cache folders.
		/// </summary>
		protected void init_dirs(string prog_dir) {
			string folder_name = base_utils.create_file_guid();

			arch_tmp_dir = prog_dir + "\\tmp_4512out_" + folder_name + "\\in";
			arch_tmp_dir_out = prog_dir + "\\tmp_4512out_" + folder_name;

			// создадим папку исходящих файлов
			if (System.IO.Directory.Exists(arch_tmp_dir_out)) {
				// A leftover folder with the same guid name is removed so that the temp tree
				// starts empty.
				System.IO.Directory.Delete(arch_tmp_dir_out, true);
			}

			System.IO.Directory.CreateDirectory(arch_tmp_dir_out);
			if (!System.IO.Directory.Exists(arch_tmp_dir_out)) {
				throw new SystemException("Не удалось инициализировать временную папку \"" + arch_tmp_dir_out + "\"");
			}

			System.IO.Directory.CreateDirectory(arch_tmp_dir);
			if (!System.IO.Directory.Exists(arch_tmp_dir)) {
				throw new SystemException("Не удалось инициализировать временную папку \"" + arch_tmp_dir + "\"");
			}

			// создадим папку кэша и расчитаем дочернюю папку за текущее число
			string main_cache_dir = prog_dir + "\\cache_4512out";

			// The day is fixed when the instance is created, so an instance running past midnight
			// keeps using the previous day's folders.
			cache_dir = main_cache_dir + "\\" + DateTime.Now.ToString("yyyy_MM_dd");

			if (!System.IO.Directory.Exists(main_cache_dir)) {
				System.IO.Directory.CreateDirectory(main_cache_dir);
			}

			if (!System.IO.Directory.Exists(main_cache_dir)) {
				throw new SystemException("Не удалось инициализировать папку \"" + main_cache_dir + "\"");
			}

			if (!System.IO.Directory.Exists(cache_dir)) {
				System.IO.Directory.CreateDirectory(cache_dir);
			}

			if (!System.IO.Directory.Exists(cache_dir)) {
				throw new SystemException("Не удалось инициализировать папку \"" + cache_dir + "\"");
			}

			// создадим папку err_кэша и расчитаем дочернюю папку за текущее число
			string main_err_cache_dir = prog_dir + "\\err_cache_4512out";

			err_cache_dir = main_err_cache_dir + "\\" + DateTime.Now.ToString("yyyy_MM_dd");

			if (!System.IO.Directory.Exists(main_err_cache_dir)) {
				System.IO.Directory.CreateDirectory(main_err_cache_dir);
			}

			if (!System.IO.Directory.Exists(main_err_cache_dir)) {
				throw new SystemException("Не удалось инициализировать папку \"" + main_err_cache_dir + "\"");
			}

			if (!System.IO.Directory.Exists(err_cache_dir)) {
				System.IO.Directory.CreateDirectory(err_cache_dir);
			}

			if (!System.IO.Directory.Exists(err_cache_dir)) {
				throw new SystemException("Не удалось инициализировать папку \"" + err_cache_dir + "\"");
			}

			check_and_clear_old_cache_dirs(prog_dir);
		}
	}
}
