/*
 * Builds outgoing transport archives from bank receipt files for messages in s_1459_files, grouped
 * by processing date, and records each archive in s_1459_tr_files. The constructor loads the
 * configs and creates a unique cache folder. prepare then fills arch_ids from either a user upload
 * request (by dates) or a reload request (by an existing archive id), checks the rows and sets the
 * lock bit on each message. Each oper call takes up to the configured number of pending ids from
 * the earliest date that has any, copies, signs and packs their receipts, registers the archive,
 * delivers it and zeroes the used ids. The caller repeats oper until is_ended is true, then uses
 * clean_up to release leftover locks and post_operation to log the total or the init error.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using epvv_workflow;
using ixvobex;
using ICSharpCode.SharpZipLib.Zip;

namespace cb_workflow {
	// класс обработки перезапроса 1459
	class Cb1459OutContextUpload
	{
		/// <summary>
		/// Reset at the start of every oper call, so it holds the time of the last archive attempt,
		/// or the construction time before any attempt.
		/// </summary>
		public DateTime _rt_last_operation_time = DateTime.Now;

		#region "поля"
		//
		protected PsDb db_conn;
		/// <summary>
		/// ko_numb and fil_numb are placed into every archive name built by get_next_arch_names and
		/// into the epvv name and send call.
		/// </summary>
		protected string ko_numb = "";
		protected string fil_numb = "";
		/// <summary>
		/// Identifies the user request in REventReq log entries; it is also exposed through
		/// get_rguid.
		/// </summary>
		protected string rguid = "";		
		/// <summary>
		/// Used only as the log target when is_autogen is true.
		/// </summary>
		RCWorkContext wc;
		/// <summary>
		/// True only when an upload request reports autogen. It lifts the byte limit in is_ended
		/// and oper, and sends log entries to REventContext instead of REventReq.
		/// </summary>
		public bool is_autogen;
		protected string dir_cache_out_tran = "";		// директория кэша для исходящих файлов
		/// <summary>
		/// In oper, 1 registers the archive through send_rfoiv_vpbr and switches to the epvv name,
		/// and 0 copies it into dest_dir. With any other value the archive is neither copied nor
		/// sent there.
		/// </summary>
		protected uint epvv_send_mode;
		/// <summary>
		/// Used as the copy target only when epvv_send_mode is 0, and named in the final summary
		/// log.
		/// </summary>
		protected string dest_dir = "";						// директория отправки для ектронного варианта (эпвв)
		//
		protected RCSvkRFoivConfig svk_epvv_conf; 
		protected RCFts1459Config f_conf;
		protected Doc1459DbFactory db_factory;
		//
		private RCUserReq1459UploadArch user_req_upload = null;
		/// <summary>
		/// Either request may be null. prepare runs the matching preparation for each one that is
		/// set.
		/// </summary>
		private RCUserReq1459ReloadArch user_req_reload = null;
		//
		private bool init_error = false;
		/// <summary>
		/// Once init_error is set, oper returns false, is_ended returns true and post_operation
		/// logs this message as a warning.
		/// </summary>
		private string init_error_message = "";
		//
		private bool gen_dt_mode = false;
		/// <summary>
		/// Exactly one of the two modes may end up true; prepare rejects requests that set both.
		/// The modes select the config folders, the per-archive message limit, the daily counter
		/// and the name prefix.
		/// </summary>
		private bool gen_sf_mode = false;
		//
		private long generated_arch_bytes = 0;
		private int succ_count = 0;
		/// <summary>
		/// Maps a processing date to the message file_ids for that date. An id of 0 marks one that
		/// was already archived or released. SortedList keeps the dates ascending, so oper always
		/// works on the earliest date that still has nonzero ids.
		/// </summary>
		private SortedList<DateTime, List<long>> arch_ids = new SortedList<DateTime, List<long>>();

		#endregion
		// конструктор для выгрузки исх. фтс
		public Cb1459OutContextUpload(PsDb db_c, RCWorkContext work_context, string prog_dir, 
			RCUserReq1459UploadArch user_req_upl, RCUserReq1459ReloadArch user_req_rel, string _ko_numb, 
			string _fil_numb, string _rguid, string _dest_dir, UInt32 _send_mode)
		{
			//
			wc = work_context; // для случая автоматич.квитирования
			//
			db_conn = db_c;
			//
			user_req_upload = user_req_upl;
			user_req_reload = user_req_rel;
			//
			dest_dir = _dest_dir;
			//
			f_conf = new RCLocalDbConfig(db_c).get_current_fts1459_config();
			//
			svk_epvv_conf = new RCLocalDbConfig(db_c).get_current_svk_foiv_config();
			//
			db_factory = new Doc1459DbFactory(db_conn, EDocIOType.DOC_OUT);
			//
			init_dirs(prog_dir);
			//
			ko_numb = _ko_numb;
			fil_numb = _fil_numb;
			rguid = _rguid;
			//
			epvv_send_mode = _send_mode;
			//
			if (user_req_upl != null && user_req_upl.is_autogen()) is_autogen = true;
			// 
		}
		//
		public bool is_ended()
		{
			// A failed preparation counts as finished, so the caller's loop stops at once.
			if (init_error) return true;
			// The limit is in megabytes. For example, a limit of 10 gives 10 * 1024 * 1024 =
			// 10485760 bytes, and the run ends once more than that has been delivered. Autogen
			// runs ignore the limit.
			if (!is_autogen && generated_arch_bytes > f_conf.max_upload_mb_limit * 1024 * 1024) return true;
			//
			for (int i = 0; i < arch_ids.Keys.Count; i++)
			{
				DateTime key = arch_ids.Keys[i];
				List<long> v = arch_ids[key];
				for (int k = 0; k < v.Count; k++)
				{
					// Any remaining nonzero id means oper still has work to do, so the run is not
					// ended.
					if (v[k] != 0) return false;
				}
			}
			//
			return true;
		}
		//
		// если запрос от реотсылки
		protected void prepare_from_reload_req()
		{
			//
			NpgsqlDataReader dr = null;
			//
			DateTime prc_dt = DateTime.MinValue;
			//
			// проверим счётчик перегенерации, отправки ЭС на квитовании
			if (db_conn.do_scalar_query_short("SELECT gen_count FROM s_1459_tr_files WHERE tr_file_id=" + user_req_reload.tr_kesd_id.ToString(), true, true) != user_req_reload.curr_gen_count)
			{
				// gen_count in the archive row must still match the count captured in the request.
				// A mismatch means the archive was regenerated or resent after the request was
				// made.
				init_error = true;
				init_error_message = "С момента формирования запроса, состояние арх.файла изменилось!";
				return;
			}
			//
			// нельзя перерегенерировывать сообщение, если по нему есть информационный файл
			db_conn.do_exec_query("SELECT related_ko_es_fname FROM s_1459_files WHERE tr_kesd_id= " + user_req_reload.tr_kesd_id.ToString() +
				" AND (doc_type = " + ((UInt32)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC).ToString() + " OR  doc_type = " + ((UInt32)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF).ToString() + 
				")  AND related_ko_es_fname IS NOT NULL AND proc_date IS NOT NULL AND (doc_proc_status & " + ((UInt32)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR_OUT_KVIT).ToString() + ") > 0", out dr, true, true);
			//
			if (dr.Read())
			{
				// The query found a processed message of this archive that carries the
				// precheck-error out-receipt status bit. Regeneration is refused in that case.
				init_error = true;
				init_error_message = "Запрос отклонен, так как обнаружена исходящая квитанция " + (dr["related_ko_es_fname"] as string)
					+ " в которой дата обработки не совпадает с датой обработки исходящего архива!";
				// The reader is closed before the early return so the connection can run later
				// queries.
				dr.Close();
				return;
			}
			//
			dr.Close();
			//
			List<long> v = new List<long>();
			// This query filters on DT only, so doc_type never equals SF here and the branch below
			// always sets gen_dt_mode. SF rows come from the second query, which sets gen_sf_mode.
			db_conn.do_exec_query("SELECT file_id, proc_date, doc_type FROM s_1459_files WHERE tr_kesd_id= " + user_req_reload.tr_kesd_id.ToString() + 
				" AND doc_type = " + ((UInt32)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC).ToString() + " AND related_ko_es_fname IS NOT NULL AND proc_date IS NOT NULL" +
				" ORDER BY ord_num_yy, ord_num", out dr, true, true);
			//
			while (dr.Read())
			{
				if ((int)dr["doc_type"] == (UInt32)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF) gen_sf_mode = true;
				else gen_dt_mode = true;
				//
				prc_dt = (DateTime)dr["proc_date"];
				// Only the calendar day is kept. Every row belongs to the same archive, so the
				// date from the last row read becomes the single key for all collected ids.
				prc_dt = prc_dt.Date;
				v.Add((int)dr["file_id"]);
			}
			//
			dr.Close();
			//
			db_conn.do_exec_query("SELECT file_id, proc_date FROM s_1459_files WHERE tr_kesd_id= " + user_req_reload.tr_kesd_id.ToString() +
				" AND doc_type = " + ((UInt32)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF).ToString() + " AND related_ko_es_fname IS NOT NULL AND proc_date IS NOT NULL" +
				" ORDER BY sf_ord_num_yy, sf_ord_num", out dr, true, true);
			//
			while (dr.Read())
			{
				// Any row from the SF query switches the request into SF mode.
				gen_sf_mode = true;
				prc_dt = (DateTime)dr["proc_date"];
				prc_dt = prc_dt.Date;
				//
				v.Add((int)dr["file_id"]);
			}
			//
			dr.Close();
			//
			if (v.Count == 0)
			{
				// With no linked messages there is nothing to regenerate, so the request fails
				// before anything is locked.
				init_error = true;
				init_error_message = "В БД не найдено связанных с данным архивом сообщений!";
				return;
			}
			//
			if (!init_error && (gen_dt_mode && gen_sf_mode))
			{
				// The error is set, but the id list is still stored below. prepare skips locking
				// because init_error is true.
				init_error = true;
				init_error_message = "Внутренняя ошибка запроса - заданы одновременно DT и SF";
			}
			//
			this.arch_ids.Add(prc_dt, v);
		}
		//
		// если запрос от записи в таблице запросов пользователя
		protected void prepare_from_upload_req()
		{
			//
			if (user_req_upload.fts_arch_proc_dates.Count == 0)
			{
				// The request must name at least one processing date.
				init_error = true;
				init_error_message = "Неправильный формат запроса от клиента!";
				return;
			}
			//
			NpgsqlDataReader dr = null;
			//
			string add_where_clause = "";
			string add_orderby_clause = "";
			if (user_req_upload.have_dt)
			{
				// DT messages qualify only if both order numbers are filled in. The same columns
				// order the rows inside the archive.
				add_where_clause = " AND doc_type = " + ((UInt32)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC).ToString() + " AND ord_num_yy IS NOT NULL AND ord_num IS NOT NULL";
				add_orderby_clause = " ORDER BY ord_num_yy, ord_num";
			}
			if (user_req_upload.have_sf)
			{
				// This is assigned after the DT clause, so a request with both flags set is
				// filtered as SF only.
				add_where_clause = " AND doc_type = " + ((UInt32)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF).ToString() + " AND sf_ord_num_yy IS NOT NULL AND sf_ord_num IS NOT NULL";
				add_orderby_clause = " ORDER BY sf_ord_num_yy, sf_ord_num";
			}
			//
			for (int i = 0; i < user_req_upload.fts_arch_proc_dates.Count; i++)
			{
				// Counts the rows accepted for this date so the total can be compared with the
				// quantity the client saw.
				int num_added = 0;
				//
				// сначала проверим на возможные типовые ошибки
				// на кво квитанций и валидных квитанций (БФ, которые прошли шаг проплехова, но ещё не залиты в БД)
				db_conn.do_exec_query("SELECT related_ko_es_fname FROM s_1459_files WHERE date(proc_date)= " + sql_utils.DateTime_ToSqlDateStr(user_req_upload.fts_arch_proc_dates[i], true) +
					" AND doc_state= " + ((UInt32)CE1459DocState.DOC_PROC_STATE_ABS_OUT).ToString() + add_where_clause +
					" AND related_ko_es_fname IS NOT NULL AND (doc_proc_status & " + ((UInt32)CE1459DocProcStatus.DOC1459_IS_PRECHECK_ERROR_OUT_KVIT).ToString() + ") > 0", out dr, true, true);
				//
				if (dr.Read())
				{
					// A receipt with the precheck-error status on this date blocks the whole
					// request. The break skips all remaining dates.
					init_error = true;
					init_error_message = "Запрос отклонен, так как обнаружена исходящая квитанция " + (dr["related_ko_es_fname"] as string) 
						+ " в которой дата обработки не совпадает с датой обработки исходящего архива!";
					dr.Close();
					break;
				}
				//
				dr.Close();
				//
				SortedSet<string> k_names = new SortedSet<string>();
				// Receipt names must be unique within one date. SortedSet.Add returns false for a
				// repeated name.
				List<long> v = new List<long>();
				db_conn.do_exec_query("SELECT file_id, tr_fts_id, doc_type, related_ko_es_fname FROM s_1459_files WHERE date(proc_date)= " + sql_utils.DateTime_ToSqlDateStr(user_req_upload.fts_arch_proc_dates[i], true) +
					" AND doc_state= " + ((UInt32)CE1459DocState.DOC_PROC_STATE_ABS_OUT).ToString() + add_where_clause +
					" AND related_ko_es_fname IS NOT NULL " + add_orderby_clause, out dr, true, true);
				//
				while (dr.Read())
				{
					if ((int)dr["doc_type"] == (UInt32)EDoc1459InternalType.DOC_TYPE_1459_IN_DOC_SF) gen_sf_mode = true;
					else gen_dt_mode = true;
					//
					string s = dr["related_ko_es_fname"] as string;
					// On a duplicate, break leaves only the read loop. The partial list is still
					// stored under this date below, and init_error blocks any later work.
					if (!k_names.Add(s))
					{
						init_error = true;
						init_error_message = "Дублирование по имени квитанции банка " + s + " устраните проблему и повторите запрос!";
						break;
					}
					// Only the message file_id is kept. oper looks up the related receipt through
					// emsg_root_id.
					v.Add((int)dr["file_id"]);
					num_added++;
				}
				//
				dr.Close();
				//
				this.arch_ids.Add(user_req_upload.fts_arch_proc_dates[i], v);
				// Applies only when the client sent a positive quantity. For example, if the
				// client saw 5 messages and the query now returns 4, the request is rejected.
				// SortedList.Add above throws if the same date appears twice in the request.
				if (num_added != user_req_upload.fts_arhc_es_quants[i] && !init_error && user_req_upload.fts_arhc_es_quants[i] > 0)
				{
					init_error = true;
					init_error_message = "С момента запроса пользователя состояние и кол-во ЭС изменилось. Повторите попытку.";
					break;
				}
			}
			
			// A mix of DT and SF rows across dates cannot go into one archive family, so the
			// request is rejected.
			if (!init_error && (gen_dt_mode && gen_sf_mode))
			{
				init_error = true;
				init_error_message = "Внутренняя ошибка запроса - заданы одновременно DT и SF";
			}
		}
		//
		public void prepare()
		{
			// If both requests are set, both preparations run and add their dates to the same
			// arch_ids.
			if (user_req_upload != null) prepare_from_upload_req();
			if (user_req_reload != null) prepare_from_reload_req();
			//
			// пометим обрабатываемые пакеты
			if (!init_error)
			{
				// Locks are set only after every check has passed, so a rejected request never
				// leaves locked rows behind.
				for (int i = 0; i < arch_ids.Keys.Count && !init_error; i++)
				{
					DateTime key = arch_ids.Keys[i];
					List<long> v = arch_ids[key];
					for (int k = 0; k < v.Count; k++)
					{
						// Sets the lock bit with OR, so other status bits stay as they
						// are. The bit is cleared later by the doc_proc_status & 112 mask in oper.
						db_conn.do_command_query("UPDATE s_1459_files SET doc_proc_status= doc_proc_status | " + ((UInt32)CE1459DocProcStatus.DOC1459_IS_FILE_LOCKED).ToString() + " WHERE file_id=" + v[k].ToString(), true, true);
					}
				}
			}
		}
		//
		protected string backup_source_arch(string no_ko_arch_backup_path, DateTime proc_date)
		{
			// An empty configured folder turns this backup off and returns "". The caller then
			// stores no backup path.
			if (f_conf.get_dir_backup_out_arch(gen_dt_mode, gen_sf_mode) == "") return ""; // нет папки => не резервируем
			string dest = "";
			try
			{
				// The runtime store carries the file name and processing date that
				// fill_res_value_mini_n_x substitutes into the folder template.
				RCRuntimeStore rts = new RCRuntimeStore(Path.GetFileName(no_ko_arch_backup_path), "", "", proc_date, "");
				// The filled template is reduced to its directory part. The file name is appended
				// from the source path below.
				string dest_dir = file_utils.get_directory_name(RCStrProcessor.fill_res_value_mini_n_x(f_conf.get_dir_backup_out_arch(gen_dt_mode, gen_sf_mode), rts));
				// The folder is not created here. If it is missing, a warning is logged and no
				// backup is made.
				if (!Directory.Exists(dest_dir))
				{
					new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка создания директории:" + dest_dir, "").log();
					return "";
				}
				dest = Path.Combine(dest_dir, Path.GetFileName(no_ko_arch_backup_path));
				// Any earlier backup with the same name is removed first, because File.Copy
				// without overwrite throws when the target exists.
				File.Delete(dest);
				File.Copy(no_ko_arch_backup_path, dest); // именно копирование, чтобы не было ошибки.. доступа
			}
			catch (System.Exception e)
			{
				// Any failure is logged and reported as "" so archive generation goes on without a
				// backup path.
				dest = "";
				new REvent(e).log();
			}
			return dest;
		}
		//
		protected string backup_tran_arch(string arch_backup_path, DateTime proc_date)
		{
			// Same flow as backup_source_arch, but it uses the folder configured for the archive
			// that is actually sent.
			if (f_conf.get_dir_backup_out_arch_send(gen_dt_mode, gen_sf_mode) == "") return ""; // нет папки => не резервируем
			string dest = "";
			try
			{
				RCRuntimeStore rts = new RCRuntimeStore(Path.GetFileName(arch_backup_path), "", "", proc_date, "");
				// Template values are the transport archive name and the processing date.
				string dest_dir = file_utils.get_directory_name(RCStrProcessor.fill_res_value_mini_n_x(f_conf.get_dir_backup_out_arch_send(gen_dt_mode, gen_sf_mode), rts));
				if (!Directory.Exists(dest_dir))
				{
					new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка создания директории:" + dest_dir, "").log();
					return "";
				}
				dest = Path.Combine(dest_dir, Path.GetFileName(arch_backup_path));
				File.Delete(dest);
				File.Copy(arch_backup_path, dest); // именно копирование, чтобы не было ошибки.. доступа
			}
			catch (System.Exception e)
			{
				dest = "";
				new REvent(e).log();
			}
			return dest;
		}

		protected string backup_out_kvit_file(string ko_full_f_path, DateTime load_date, string root_arch_short_f_name)
		{
			// Backs up one receipt file. An empty configured folder turns this off.
			if (f_conf.get_dir_backup_out_kvits(gen_dt_mode, gen_sf_mode) == "") return ""; // нет папки => не резервируем
			string dest = "";
			try
			{
				// The root archive short name is passed as an extra template value, so the folder
				// can depend on the message's own name as well as on its creation date.
				RCRuntimeStore rts = new RCRuntimeStore(Path.GetFileName(ko_full_f_path), "", "", load_date, root_arch_short_f_name);
				string dest_dir = file_utils.get_directory_name(RCStrProcessor.fill_res_value_mini_n_x(f_conf.get_dir_backup_out_kvits(gen_dt_mode, gen_sf_mode), rts));
				if (!Directory.Exists(dest_dir))
				{
					new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка создания директории:" + dest_dir, "").log();
					return "";
				}
				dest = Path.Combine(dest_dir, Path.GetFileName(ko_full_f_path));
				// This copy overwrites in place instead of deleting first.
				File.Copy(ko_full_f_path, dest, true); // true - переписываем,т.к. могут быть долгоживущие кэши в БД
				// On success the method returns the folder, not the file path. oper stores that
				// folder as f_path_backup of the receipt row.
				dest = Path.GetDirectoryName(dest);
			}
			catch (System.Exception e)
			{
				// The exception is only logged, so the caller still gets whatever dest held when
				// the failure happened.
				new REvent(e).log();
			}
			return dest;
		}
		//
		// очистка всех остаточных ненулевых структур
		public void clean_up()
		{
			// Runs after the oper loop. Every id still pending gets its lock cleared in the
			// database.
			for (int i = 0; i < arch_ids.Keys.Count; i++)
			{
				DateTime key = arch_ids.Keys[i];
				List<long> v = arch_ids[key];
				for (int k = 0; k < v.Count; k++)
				{
					if (v[k] != 0)
					{
						db_factory.clear_es_locked_flag(v[k]);
						// Zeroing makes a second call do nothing and makes is_ended report true.
						v[k] = 0;
					}
				}
			}
		}
		//
		protected void get_next_arch_names(DateTime proc_dt, out string poor_arch_name, out string svk_arch_name, out long new_count_val)
		{
			svk_arch_name = "";
			poor_arch_name = "";
			//
			new_count_val = db_factory.get_tran_counter_next(proc_dt, gen_dt_mode, gen_sf_mode);
			// D3 pads to three digits, for example 7 gives "007". Values of 1000 and above give
			// four characters, and the day's counter is then treated as exhausted.
			string cs = new_count_val.ToString("D3");
			if (cs.Length > 3) throw new System.SystemException("Дневой счётчик для исходящих архивов переполнился!");
			//
			if (gen_dt_mode)
			{
				// The plain name uses the full yyyyMMdd date and the padded counter, for example
				// ending in "_007.arj". The transport name drops the first two year digits,
				// leaving six digits, and uses the unpadded counter, for example "_7.arj".
				poor_arch_name = "KESDT_" + ko_numb + "_" + fil_numb + "_" + proc_dt.ToString("yyyyMMdd") + "_" + cs + ".arj";
				svk_arch_name = ko_numb + "_" + fil_numb + "_" + proc_dt.ToString("yyyyMMdd").Substring(2) + "_" + new_count_val.ToString() + ".arj";
			}
			// If both modes were set, the SF names would replace the DT ones. prepare rejects that
			// case before oper runs.
			if (gen_sf_mode)
			{
				poor_arch_name = "KESSF_" + ko_numb + "_" + fil_numb + "_" + proc_dt.ToString("yyyyMMdd") + "_" + cs + ".arj";
				svk_arch_name = "sf_" + ko_numb + "_" + fil_numb + "_" + proc_dt.ToString("yyyyMMdd").Substring(2) + "_" + new_count_val.ToString() + ".arj";
			}
		}
		//
		protected bool make_out_zip_file(string source_file, string dest_file, out string err_msg)
		{
			err_msg = "";
			try
			{
				// The output zip holds a single entry named after the source file, containing the
				// whole file read into memory.
				FileStream os = new FileStream(dest_file, FileMode.Create, FileAccess.Write, FileShare.Read);
				
				//Open the file to be compressed.
				byte[] infileData = File.ReadAllBytes(source_file);
			 
				//Create an object to compress Stream using Zip compression.
				ZipOutputStream zipStream = new ZipOutputStream(os);
				ZipEntry entry = new ZipEntry(Path.GetFileName(source_file));
				zipStream.PutNextEntry(entry);
				zipStream.Write(infileData, 0, infileData.Length);
				zipStream.CloseEntry();
				//
				os.Flush(); // 14.03.23 - были зависания из-за буфера stream`а
				//
				zipStream.Close();
			}
			catch (System.Exception e)
			{
				// On failure only err_msg is set. oper checks err_msg rather than the return
				// value.
				err_msg = "Ошибка упакавки в zip: " + e.Message;
				return false;
			}
			return true;
		}

	//
	public bool oper(RCSignaContext sgn_context, RCSignaConf sc_conf)
	{
			 _rt_last_operation_time = DateTime.Now;
			//
			if (init_error) return false;
			if (!is_autogen && generated_arch_bytes > f_conf.max_upload_mb_limit * 1024 * 1024) return false;

			// добавляем обновление таймера
			RCWorkContext.update_activity_time();

			// These lists run in parallel with es_for_tr_tr_ids. Index i refers to the same
			// message in each of them.
			List<string> tr_fts_ids = new List<string>();
			List<DateTime> dt_creates = new List<DateTime>();
			List<long> es_in_tr_arch_ids = new List<long>();
			List<string> i_file_paths = new List<string>();
			List<long> es_for_tr_tr_ids = new List<long>();
			//
			SortedSet<long> usedids = new SortedSet<long>();
			//
			DateTime cproc_dt = DateTime.MinValue;
			// Scans the dates in ascending order and stops at the first one with pending ids, so
			// each archive holds messages of a single processing date.
			for (int i = 0; i < arch_ids.Keys.Count; i++)
			{
				cproc_dt = arch_ids.Keys[i];
				List<long> v = arch_ids[cproc_dt];
				// j caps how many messages go into one archive. The remaining ids of that date are
				// left for the next oper call.
				int j = f_conf.get_kesdt_max_es_count(gen_dt_mode, gen_sf_mode);
				for (int k = 0; k < v.Count && j > 0; k++)
				{
					// Ids that are already done are zero and are skipped.
					if (v[k] == 0) continue;
					es_for_tr_tr_ids.Add(v[k]);
					usedids.Add(v[k]);
					j--;
				}
				//
				if (es_for_tr_tr_ids.Count > 0) break;
			}
			//
			if (es_for_tr_tr_ids.Count == 0) return false;
			long n;
			List<string> es_files = new List<string>();
			string out_tr_tmp_dir = "";
			string all_es_tmp_dir = "";
			// Cleared once the database rows are switched to the transport state. The release loop
			// below depends on it.
			bool save_can_nt = true; // сохранять ошибки сохранить могут и не быть отправлены, тогда их тоже нужно сбросить
			string no_ko_full_f_name = "";
			string t_arch_to_send = "";
			// копируем все ходы для создания сразу нескольких арх файлов
			out_tr_tmp_dir = dir_cache_out_tran + "\\" + base_utils.create_file_guid();
			Directory.CreateDirectory(out_tr_tmp_dir);
			all_es_tmp_dir = dir_cache_out_tran + "\\" + base_utils.create_file_guid();
			Directory.CreateDirectory(all_es_tmp_dir);
			//
			for (int i = 0; i < es_for_tr_tr_ids.Count; i++)
			{
				NpgsqlDataReader dr = null;
				// Looks for receipts of either receipt type that belong to this message. With
				// ORDER BY file_id DESC, the single row read is the newest receipt.
				db_conn.do_exec_query("SELECT file_id, f_path_cache,f_short_name FROM s_1459_files WHERE emsg_root_id=" + es_for_tr_tr_ids[i].ToString() +
					" AND ( doc_type=" + ((UInt32)EDoc1459InternalType.DOC_TYPE_1459_KVIT_FE).ToString() + " OR doc_type = " + ((UInt32)EDoc1459InternalType.DOC_TYPE_1459_KVIT_FE_SF).ToString() + ") " +  // 21.09.16 можно кво квит на квит по SF сохранять
					" ORDER BY file_id DESC", out dr, true, true);
				//
				string rel_f_in_cache = "";
				string rel_f_pure_name = "";
				long cur_doc_id = 0;
				if (dr.Read())
				{
					if (dr["f_path_cache"] != DBNull.Value)
					{
						rel_f_pure_name = dr["f_short_name"] as string;
						rel_f_in_cache = dr["f_path_cache"] as string;
					}
					// The receipt id is kept separately from the message id. It gets the send time
					// and the receipt backup path later on.
					cur_doc_id = (int)dr["file_id"];
				}
				dr.Close();
				//
				string tr_fts_id = "";
				// The message's own name and creation date are used as template values when the
				// receipt is backed up.
				db_conn.do_exec_query("SELECT tr_fts_name,dt_create FROM s_1459_files WHERE file_id=" + es_for_tr_tr_ids[i].ToString(), out dr, true, true);
				//
				if (dr.Read())
				{
					if (dr["tr_fts_name"] != DBNull.Value) tr_fts_id = dr["tr_fts_name"] as string;
					dt_creates.Add((DateTime)dr["dt_create"]);
				} else
				{
					// A placeholder keeps dt_creates aligned with the other parallel lists when
					// the row is missing.
					dt_creates.Add(DateTime.MinValue);
				}
				dr.Close();
				//
				tr_fts_ids.Add(tr_fts_id);
				es_in_tr_arch_ids.Add(cur_doc_id);
				//
				if (rel_f_in_cache == "") throw new System.SystemException("Не найден связанный файл квитанции в БД!");
				if (!File.Exists(rel_f_in_cache)) throw new System.SystemException("Не найден связанный файл квитанции в БД!");
				//
				string o_out_tr_tmp_file = Path.Combine(out_tr_tmp_dir, rel_f_pure_name);
				// A repeated short name is not added twice, but File.Copy without overwrite then
				// throws because the target already exists.
				if (!es_files.Contains(o_out_tr_tmp_file)) { es_files.Add(o_out_tr_tmp_file); }
				File.Copy(rel_f_in_cache, es_files.Last<string>());
				i_file_paths.Add(rel_f_in_cache);
			}
			//
			if (es_files.Count == 0) throw new System.SystemException("Не можем найти файлы в кэше!");
			//
			string no_ko_arch_name_poor = "";
			string transp_arch_name_svk = "";
			string transp_arch_name_to_post_svk = "";
			long new_arch_count = 1;
			//
			get_next_arch_names(cproc_dt, out no_ko_arch_name_poor, out transp_arch_name_svk, out new_arch_count);
			//
			bool t_ics = svk_epvv_conf.check_out_chapter_enabled("sz");
			if (epvv_send_mode == 1 || t_ics)
			{
				// пересходим на новое имя при epvv-отправке
				transp_arch_name_svk = RCRFoivFactory.make_new_tr_arch_name(new EnRFoivCharterType("sz"), ko_numb, fil_numb);
				// This name is stored as epvv_tr_file_name. It stays "" when the counter-based
				// name is used.
				transp_arch_name_to_post_svk = transp_arch_name_svk;
			}
			//
			string no_ko_arch_backup_path = "";
			// создаём каталог-ходовой архив
			if (f_conf.get_dir_backup_out_arch_no_ko_flag(gen_dt_mode, gen_sf_mode))
			{
				// With the flag set, a separate archive is built before signing, so this backup
				// holds the receipts as they were before signing.
				no_ko_arch_backup_path = base_utils.arch_files_dir(out_tr_tmp_dir, Path.Combine(all_es_tmp_dir, no_ko_arch_name_poor));
			}
			//
			// подпишем все возможные с квитанциями
			if (sc_conf != null)
			{
				for (int k = 0; k < es_files.Count; k++)
				{
					// The error text from signing is not used here.
					string e = "";
					// Each file is signed in place; sign_file throws when signing fails.
					sgn_context.sign_file(out e, es_files[k], es_files[k], sc_conf, false); // del_if_ok=false
				}
			}
			// создаём архивы
			string source_arch_full = base_utils.arch_files_dir(out_tr_tmp_dir, no_ko_arch_name_poor);
			// Without the flag, the backup is the signed source archive itself.
			if (!f_conf.get_dir_backup_out_arch_no_ko_flag(gen_dt_mode, gen_sf_mode)) no_ko_arch_backup_path = source_arch_full;
			no_ko_arch_backup_path = backup_source_arch(no_ko_arch_backup_path, cproc_dt);
			//
			string arch_sign_err = "";
			//
			if (sc_conf != null)
			{
				// The whole source archive is signed in place after its contents were signed.
				sgn_context.sign_file(out arch_sign_err, source_arch_full, source_arch_full, sc_conf, false); // del_if_ok=false
			}
			//
			long no_ko_arch_to_get_svk_file_length = (new FileInfo(source_arch_full)).Length;
			//
			t_arch_to_send = "";
			int _next_try_cnt = 1;
			// A reload stores the previous count plus one, for example 2 becomes 3; a fresh upload
			// stores 1. prepare_from_reload_req compares against this count.
			if (user_req_reload != null) _next_try_cnt = user_req_reload.curr_gen_count + 1;
			// перепаковываем, т.к. у второго файла может быть другое имя
			if (sc_conf != null)
			{
				// The signed archive is packed again under the transport name, as a zip when that
				// name ends in .zip, otherwise with arch_file_dir.
				t_arch_to_send = Path.Combine(dir_cache_out_tran, transp_arch_name_svk);
				//
				if (Path.GetExtension(transp_arch_name_svk).ToLower() == ".zip")
				{
					string err_msg = "";
					make_out_zip_file(source_arch_full, t_arch_to_send, out err_msg);
					if (err_msg != "") throw new System.SystemException("ошибка архивации - " + transp_arch_name_svk);
				} else
				{
					base_utils.arch_file_dir(source_arch_full, t_arch_to_send);
				}
				//
				no_ko_full_f_name = backup_tran_arch(t_arch_to_send, cproc_dt);
			} else
			{
				// Without signing there is no repacking. The transport name becomes the plain name
				// and the archive is copied as it is.
				transp_arch_name_svk = no_ko_arch_name_poor;
				t_arch_to_send = Path.Combine(dir_cache_out_tran, no_ko_arch_name_poor);
				File.Copy(source_arch_full, t_arch_to_send);
			}
			//
			// был выгружен контейнер!!!
			n = db_conn.get_seq_and_incr("s_1459_files_id_seq", true);
			// Paths and names go in as parameters and the other values are inlined. The plain name
			// is stored in upper case.
			db_conn.do_command_query_par("INSERT INTO s_1459_tr_files(tr_file_id, dt_create, dt_otch, f_path_cache, f_short_name, tran_type, cntr, f_size, gen_count, f_count,has_sf_files, epvv_tr_file_name)" +
				" VALUES(" + n.ToString() + "," + sql_utils.DateTime_ToSqlDateTimeStr(DateTime.Now, true) + "," + sql_utils.DateTime_ToSqlDateStr(cproc_dt, true) +
				",:param01,:param02," + ((int)EDoc1459InternalType.DOC_TYPE_1459_TRANSP_FILE_FROM_KO).ToString() + "," + new_arch_count.ToString() + "," + no_ko_arch_to_get_svk_file_length.ToString() + "," +
				_next_try_cnt.ToString() + "," + es_files.Count.ToString() + "," + gen_sf_mode.ToString() + "," + sql_utils.StrOrNull(transp_arch_name_to_post_svk) + ")",
				new string[] { t_arch_to_send, no_ko_arch_name_poor.ToUpper() }, true, true);
			if (no_ko_arch_backup_path != "")
			{
				// Only the folder of the backup is stored, not the file path.
				db_conn.do_command_query_par("UPDATE s_1459_tr_files SET f_path_backup=:param01 WHERE tr_file_id=" + n.ToString(),
				new string[] { Path.GetDirectoryName(no_ko_arch_backup_path) }, true, true);
			}
			//
			if (no_ko_full_f_name != "")
			{
				// backup_tran_arch returns the full file path, and that path is stored as it is.
				db_conn.do_command_query_par("UPDATE s_1459_tr_files SET f_path_backup_svk=:param01 WHERE tr_file_id=" + n.ToString(),
				new string[] { no_ko_full_f_name }, true, true);
			}
			//
			if (epvv_send_mode == 1)
			{
				// зарегать в журнале отправки
				RCRFoivExArchInfo ai = new RCRFoivExArchInfo();
				// The registration describes the enclosed plain archive, its message count and its
				// signed size.
				ai.chapter_type = new EnRFoivCharterType("sz");
				ai.dt_otch = cproc_dt;
				ai.enclosed_arch_fname = no_ko_arch_name_poor;
				ai.file_numb = es_files.Count;
				ai.is_test = false;
				ai.internal_size = no_ko_arch_to_get_svk_file_length;
				string rform_err = "";
				// A failed send throws after the archive row has already been inserted.
				if (!RCRFoivFactory.send_rfoiv_vpbr(db_conn, t_arch_to_send, ai, ko_numb, fil_numb, epvv_send_mode, out rform_err))
				{
					throw new System.SystemException(rform_err);
				}
			}
			//
			string f_for_cp = "";
			if (epvv_send_mode == 0)
			{
				// Only mode 0 copies the archive into dest_dir.
				f_for_cp = Path.Combine(dest_dir, transp_arch_name_svk); // папка+имя файла назначения
			}
			//
			for (int i = 0; i < es_for_tr_tr_ids.Count; i++)
			{
				// Links every message to the new archive row and the plain archive name.
				db_conn.do_command_query_par("UPDATE s_1459_files SET tr_kesd_id=" + n.ToString() + ", tr_kesd_name=:param01" +
					", tr_kesd_count=" + es_files.Count.ToString() + " WHERE file_id=" + es_for_tr_tr_ids[i].ToString(),
					new string[] { no_ko_arch_name_poor }, true, true);
			}
			//
			DateTime now_date = DateTime.Now;
			//
			db_conn.do_command_query("UPDATE s_1459_files SET doc_state=" + ((UInt32)CE1459DocState.DOC_PROC_STATE_TR_OUT).ToString() + ", doc_proc_status = " +
				"(doc_proc_status & 112), send_time_cb = " +
				sql_utils.DateTime_ToSqlDateTimeStr(now_date, true) + " , evt_time_cb = NULL " +
				"  WHERE  tr_kesd_id=" + n.ToString(), true, true);
			//
			save_can_nt = false;
			// In mode 0 the byte total and success count grow only after the copy to dest_dir
			// succeeds.
			if (f_for_cp != "")
			{
				if (file_utils.safe_copy_file(t_arch_to_send, f_for_cp, 3))
				{
					generated_arch_bytes += no_ko_arch_to_get_svk_file_length;
					succ_count++;
					string lms = "сформирован и выгружен на отправку " + no_ko_arch_name_poor + " (" + transp_arch_name_svk + ") - " +
						no_ko_arch_to_get_svk_file_length.ToString() + " байт";
					if (is_autogen)
					{
						new REventContext(wc, lms, lms).log();
					} else
					{
						new REventReq(ELogLevel.UA_LOG_INFO, lms, rguid, false).log();
					}
				} else
				{
					// нужно откатить ходовой архив, чтобы затем ТП выдала ошибку отсутствия файла в пути квитанций OUT_ABS
					db_conn.do_command_query("UPDATE s_1459_files SET tr_kesd_id=NULL, tr_kesd_name=NULL, tr_kesd_count=NULL, doc_state = " +
						((UInt32)CE1459DocState.DOC_PROC_STATE_ABS_OUT).ToString() + "  WHERE tr_kesd_id=" + n.ToString(), true, true);
					// After the messages are reset, the archive row itself is deleted, so no row
					// points at an archive that was never delivered.
					db_conn.do_scalar_query("DELETE FROM s_1459_tr_files WHERE tr_file_id=" + n.ToString(), true, true);
					//
					throw new System.SystemException("Ошибка копирования арх.файла на отправку " + no_ko_arch_name_poor + " (" + transp_arch_name_svk + ")");
				}
			} else if (transp_arch_name_to_post_svk != "")
			{
				// No copy is made here; epvv registration or naming counts as delivery.
				generated_arch_bytes += no_ko_arch_to_get_svk_file_length;
				succ_count++;
				string lms = "сформирован и выгружен на отправку " + no_ko_arch_name_poor + "/" + transp_arch_name_to_post_svk + " - " +
						no_ko_arch_to_get_svk_file_length.ToString() + " байт";
				if (is_autogen)
				{
					new REventContext(wc, lms, lms).log();
				} else
				{
					new REventReq(ELogLevel.UA_LOG_INFO, lms, rguid, false).log();
				}
			}
			//
			// установим дату отправки для всех входящих квитовок
			for (int i = 0; i < es_for_tr_tr_ids.Count; i++)
			{
				// The send time goes on the receipt row, using es_in_tr_arch_ids rather than the
				// message id.
				db_conn.do_command_query("UPDATE s_1459_files SET send_time_cb=" + sql_utils.DateTime_ToSqlDateTimeStr(now_date, true) + "  WHERE file_id= " +
					es_in_tr_arch_ids[i].ToString(), true, true);
				//
				// archivate files original
				if (tr_fts_ids[i] == "") continue;
				// The receipt's cache path, the message creation date and its name without the
				// extension fill the backup folder template.
				string e = backup_out_kvit_file(i_file_paths[i], dt_creates[i], Path.GetFileNameWithoutExtension(tr_fts_ids[i]));
				if (e != "")
				{
					// Only a non-empty result, which is the backup folder, is stored on the
					// receipt row.
					db_conn.do_command_query_par("UPDATE s_1459_files SET f_path_backup=:param01 WHERE file_id= " + es_in_tr_arch_ids[i].ToString(),
					new string[] { e }, true, true);
				}
			}
			//
			db_conn.get_seq_and_incr("s_1459_abs_out_state_seq", true);
			db_conn.get_seq_and_incr("s_1459_tr_out_state_seq", true);
			//
			if (save_can_nt)
			{
				// все которые были отобраны сохранить никуда не ушли => их нужно вернуть!
				for (int i = 0; i < es_for_tr_tr_ids.Count; i++)
				{
					// Returns the selected messages to the pool by clearing their lock flag.
					db_factory.clear_es_locked_flag(es_for_tr_tr_ids[i]);
				}
			}
			// зачистим использованные id
			List<long> t_vs = arch_ids[cproc_dt];
			for (int k = 0; k < t_vs.Count; k++)
			{
				// Only the ids placed into this archive are zeroed, so the next call continues
				// with the rest of this date or with the next date.
				if (usedids.Contains(t_vs[k])) t_vs[k] = 0;
			}
			// temp folder clean
			Directory.Delete(out_tr_tmp_dir, true);
			// The temp folders are removed only on this path. Exceptions above leave them for the
			// age-based cleanup in init_dirs.
			Directory.Delete(all_es_tmp_dir, true);
			return true;
		}
		//
		public void post_operation()
		{
			if (!init_error)
			{
				string lms = "";
				// The summary names dest_dir even when the archives were sent through epvv.
				lms = "Всего выгружено архивов - " + succ_count.ToString() + " штук.\r\nПапка выгрузки - " + dest_dir;
				if (is_autogen)
				{
					new REventContext(wc, lms, lms).log();
				}
				else
				{	
					// The last argument is true here, unlike in the per-archive entries.
					new REventReq(ELogLevel.UA_LOG_INFO, lms, rguid, true).log();
				}
				return;
			}
			if (init_error)
			{
				if (is_autogen)
				{
					// Failed preparations are logged as warnings using the stored message.
					new REventContext(wc, ELogLevel.UA_LOG_WARN, init_error_message, init_error_message).log();
				} else
				{
					new REventReq(ELogLevel.UA_LOG_WARN, init_error_message, rguid, true).log();
				}
				return;
			}
		}
		protected void init_dirs(string _prog_data_dir)
		{
			// создавать будем файлы с guid, чтобы не было дублирование
			string guid_str = base_utils.create_file_guid();
			//
			// подкаталоги для кэша IN и OUT
			string base_dir = _prog_data_dir + "\\1459"; // директория для кэша
			// 14.09.16 - добавили дату в папку кэша для уменьшения кол-во ф-выбранных одновременно
			string name_part = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_");
			if (!Directory.Exists(base_dir))
			{
				// The base folder is created if needed, then checked again so a failed creation
				// shows up as an explicit error.
				Directory.CreateDirectory(base_dir);
			}
			//
			if (!Directory.Exists(base_dir)) throw new System.SystemException("Не удалось инициализировать временную папку \"" + base_dir + "\"");
			//
			dir_cache_out_tran = base_dir + "\\out_tran\\" + name_part + guid_str;
			Directory.CreateDirectory(dir_cache_out_tran);
			if (!Directory.Exists(dir_cache_out_tran)) throw new System.SystemException("Не удалось инициализировать временную папку \"" + dir_cache_out_tran + "\"");
			//
			// очистка старых временных папок
			check_and_clear_old_cache_dirs(base_dir);
		}

		protected static void check_and_clear_old_cache_dirs(string base_dir)
		{
			string s_err = "";
			// Runs on every construction and clears old out_tran subfolders with a threshold of
			// 20.
			file_utils.clear_subfolder_older(base_dir + "\\out_tran\\", 20, "", out s_err); // по мелочи очищаем каждый раз
			// Cleanup errors are only logged as warnings and never stop the upload.
			if (s_err != "") new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка очистки временной папки для 1459", s_err).log();
		}
		//
		public string get_rguid
		{
			get
			{
				// Returns the request id given to the constructor.
				return rguid;
			}
		}
	}
}
