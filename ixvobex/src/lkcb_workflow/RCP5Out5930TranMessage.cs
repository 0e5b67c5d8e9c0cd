/*
 * Ties a transport file sent for the 5930 flow to its row in s_5930_files. Status changes are
 * mirrored from s_p5_tr_files into that row. Receipts that have reached a final state are walked
 * file by file: each receipt file is copied to the configured backup location, parsed to see
 * whether it is a service message, recorded in the database backup and counted. Failures while
 * handling receipts are counted per receipt id in a static table shared by all instances; this
 * first stops copying for a receipt that keeps failing, and later lets the caller treat it as
 * done.
 */
using System;
using System.IO;
using System.Collections.Generic;
using ixvobex;
using Npgsql;

namespace lkcb_workflow
{
	/// <summary>
	/// реализация п.4 (5) Р5 СБ — ВПБР-агент для Активы-КО (ЕС-5930) 
	/// </summary>
	public class RCP5Out5930TranMessage : RCP5OutMessageInfo
	{

		public RCP5Out5930TranMessage(PsDb _db_conn, long _tr_file_id) : base(_db_conn, _tr_file_id)
		{
		}
		/// <summary>
		/// Reads the test_flow flag of this file's s_5930_files row; returns false when no row
		/// exists.
		/// </summary>
		protected override bool get_is_test_flow(PsDb db_conn)
		{
			bool is_test_f = false;
			NpgsqlDataReader dr = null;
            db_conn.do_exec_query( "SELECT  test_flow FROM s_5930_files WHERE tr_file_id =" + get_tr_file_id.ToString(), out dr, true, true);
			if (dr.Read())
			{
				is_test_f = (bool) dr["test_flow"];
			}
			dr.Close();
			return is_test_f;
		}
		/// <summary>
		/// Copies the GUID, send time, last status with its text and time, and the registration
		/// number with its time from the s_p5_tr_files row with the same tr_file_id into
		/// s_5930_files, using one subquery per column. The outbox state sequence is advanced only
		/// when update_sequence is set.
		/// </summary>
		public override void reflect_send_status_changed(PsDb db_conn, bool update_sequence)
		{
            string _q = "UPDATE s_5930_files SET " +
							" tr_file_guid= (SELECT tr_file_guid FROM s_p5_tr_files WHERE tr_file_id = " + get_tr_file_id.ToString() + ")," +
							" tr_dt_send =(SELECT dt_send FROM s_p5_tr_files WHERE tr_file_id = " + get_tr_file_id.ToString() + ")," +
							" tr_last_status=(SELECT tr_last_status FROM s_p5_tr_files WHERE tr_file_id = " + get_tr_file_id.ToString() + ")," +
							" tr_last_status_txt =(SELECT tr_last_status_txt FROM s_p5_tr_files WHERE tr_file_id = " + get_tr_file_id.ToString() + ")," +
							" tr_last_status_dt=(SELECT tr_last_status_dt FROM s_p5_tr_files WHERE tr_file_id =" + get_tr_file_id.ToString() + ")," +
							" tr_reg_num = (SELECT tr_reg_num FROM s_p5_tr_files WHERE tr_file_id =" + get_tr_file_id.ToString() + ")," +
							" tr_reg_num_dt=(SELECT tr_reg_num_dt FROM s_p5_tr_files WHERE tr_file_id =" + get_tr_file_id.ToString() + ") " +
							" WHERE tr_file_id = " + get_tr_file_id.ToString();
			db_conn.do_command_query(_q, true, true);
            if (update_sequence)
				db_conn.get_seq_and_incr("s_5930_outbox_state_seq", true);
		}

		/// <summary>
		/// Returns true when all receipts were handled, or when an error is treated as final; false
		/// means the call failed and may be repeated. was_files_uploaded is set as soon as any
		/// receipt has every file row counted, including a receipt with no file rows, and is never
		/// reset within the call.
		/// </summary>
		public override bool reflect_update_receipts_file_info(List<RP5ReceiptInfo> receipts, PsDb db_conn, out bool was_files_uploaded)
		{
			was_files_uploaded = false;
			bool result = true;
			bool critical_err = false;
			DateTime initial_mesage_dt = get_cr_dt();

			DateTime kyc_msg_dt = DateTime.MinValue;
			string root_es_f_name = "";
			string cf = "";
			string bkp_full_f_name = "";

			bkp_full_f_name = new RCLocalDbConfig(db_conn).get_current_5930_config().get_dir_kvit_files_backup;
			Doc5930DbFactory doc_fact = new Doc5930DbFactory(db_conn, get_test_flow_flag);

			long debug_receipt_id = 0;

			try
            {
                // critical_err is set before throwing, so after the generic catch below the method
                // still returns true: a message with no root document data is not reported as a
                // retryable failure.
                if (!doc_fact.get_root_doc_params_by_tr_id(get_tr_file_id, out root_es_f_name, out kyc_msg_dt, out cf))
				{
					critical_err = true;
					throw new System.SystemException("Ошибка выгрузки файлов статусов - в БД не найдены для исходного сообщения (Активы-КО, 5930)!");
				}
				List<string> receipt_file_names = new List<string>();
				List<string> receipt_file_paths = new List<string>();
				List<string> receipt_file_guids = new List<string>();
				for (int i= 0; i < receipts.Count; i++)
				{
					debug_receipt_id = receipts[i].get_id;
					receipt_file_paths.Clear();
					receipt_file_names.Clear();
					receipt_file_guids.Clear();
					short kvit_ordering = receipts[i].get_ordering;
					DateTime kvit_file_dt = receipts[i].get_actual_dt();
					string kvit_status = receipts[i].get_status_eng;
					// Receipts without an actual time or a status are skipped and do not affect
					// was_files_uploaded.
					if (kvit_file_dt == DateTime.MinValue || kvit_status == "")
						continue; // только те, который до конца обработаны

					NpgsqlDataReader dr = null;
                    db_conn.do_exec_query("SELECT name_short, name_full,guid FROM tr_receipt_files WHERE receipt_id = " + receipts[i].get_id.ToString() + " ORDER BY id", out dr, true, true);
					while (dr.Read())
					{
						receipt_file_names.Add(dr["name_short"] as string);
						receipt_file_paths.Add(dr["name_full"] as string);
						receipt_file_guids.Add(dr["guid"] as string);
					}
					dr.Close();
					int total_copy_counter = 0;

					for (int j = 0; j < receipt_file_names.Count; j++)
					{
						string f_backup_full_path = "";

						// Rows with an empty short or full name are skipped and not counted, so
						// such a receipt never sets was_files_uploaded.
						if (receipt_file_names[j] == "" || receipt_file_paths[j] == "")
							continue;
							//нельзя бесконечно - далее прекращаем в обраб обновлений файлов квитов, если ошибка
						if (System.IO.File.Exists(receipt_file_paths[j]))
						{
							bool nocopy = false;
							// Once more than 10 failures are recorded for this receipt, copying
							// stops, but the file is still counted as copied, then parsed and
							// backed up, which lets the receipt complete.
							if (debug_receipt_id > 0 && err_update_receipts_counts.ContainsKey(debug_receipt_id) && err_update_receipts_counts[debug_receipt_id] > 10)
							{
								// для этого квитка прекращаем попытки
								nocopy = true;
							}
							// -----------сначала копируем файл вып (отчтныц)  в папку назначения---------------------
							if (bkp_full_f_name != "" && !nocopy)
							{

								f_backup_full_path = copy_kvit_file_to_dest(bkp_full_f_name, receipt_file_paths[j], receipt_file_names[j],
									root_es_f_name, cf,
									kyc_msg_dt,	initial_mesage_dt,	kvit_file_dt, kvit_status, kvit_ordering,get_p5_msg_guid
								   );
								// The exception ends the whole loop; it is caught below, flushed,
								// and counted against this receipt.
								if (f_backup_full_path == "")
								{
									throw new RexBaseException("Не могу скопировать файл квитка (ЛКЦБ) в папку назначения, ",
										"Не могу скопировать файл квитка (ЛКЦБ) в папку назначения, маска пути копирования: " + bkp_full_f_name + "\r\n" +
										"путь к файлу квитка: " + receipt_file_paths[j] ,false,true);
								}
								total_copy_counter++;
							}
							else
								total_copy_counter++;

							ActiveKoReq out_req;
							//----------обработаем файл квитка - для того чтобы найти сообщ, которое он квитует - изволение его статуса
							string parse_error_text;
							// Passing get_tr_file_id, the root name, the receipt time and the GUID
							// ties the parsed receipt to the message it answers; the bool result
							// says whether the file was recognised as a service message.
							bool res_is_service_es = doc_fact.ProcessIncomingEsDoc(receipt_file_paths[j], null, get_tr_file_id,
								out out_req, out parse_error_text,
								root_es_f_name, kvit_file_dt, receipt_file_guids[j]);
							// A parse error is logged and, when the SMTP notifier is on, mailed to
							// every 5930 incoming-error notifier stored in the database;
							// processing of the file continues afterwards.
							if (parse_error_text != "")
							{
								string long_info	= get_long_info_notify_text(out _);
								//если оочень плохо - то ошибку надо обяз рассылать всём нотификаторам из списка
								new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, "Активы КО (5930), ошибка обработки входного файла (поток изм.статусов) - " + receipt_file_names[j],
									"Активы КО (5930), ошибка обработки входного файла (поток изм.статусов):\r\n" +
									 parse_error_text +
									"\r\nПуть к файлу в кэше сервера: " + receipt_file_paths[j] + "\r\n-----------------------------------------------------\r\n" + long_info).log();
								RCSmtpNoterConfig ntt = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();
								if (ntt.noter_on)
								{
									List<RCNotify> nots = get_notifyes_from_db_by_type(RCNotifyType.NOTIFY_TYPE_5930, db_conn);
									for (int i2 = 0; i2< nots.Count; i2++)
                                    {
										RCNotify5930 cur_not = nots[i2] as RCNotify5930;
										if (cur_not != null && cur_not.not_sub_type == RCNotify5930Type.NOTIFY_5930_IN_ERROR)
                                        {
											cur_not.try_send_notify_in_basic_error_file(ntt, receipt_file_paths[j],
												long_info, parse_error_text, get_test_flow_flag);
										}
									}
								}
								
							}
							//------------сделаем запись в бэкап-таблице квитов XML(если уладется) или тексный квит, в jsonb (если это возможно)
							//ограничение - сложные XML не пускаем в базу
							bool mark_backup_file_body_as_txt = false;
							// The body is stored as text only for .xml or .html files of at most 1
							// MB (1024*1024 bytes) that are not service messages.
							string short_ext = Path.GetExtension(receipt_file_names[j]).ToLower();
							if (short_ext == ".xml" || short_ext == ".html")
							{
								mark_backup_file_body_as_txt = true;
							}
							if (file_utils.get_file_size(receipt_file_paths[j], true, false) > 1024 * 1024 /*1mb*/)
							{
								mark_backup_file_body_as_txt = false;
							}
							if (res_is_service_es)
							{
								mark_backup_file_body_as_txt = false;
							}

							doc_fact.add_receipt_file_guid_backup_path_and_body(receipt_file_guids[j],f_backup_full_path,receipt_file_names[j], receipt_file_paths[j], mark_backup_file_body_as_txt);
							//счетчик обработанных ЭС - flow_state (распознанные квит. считаем отдельно)
							if (res_is_service_es)
							{
								doc_fact.incr_msg_state_counter(EDocIOType.DOC_IN);
								doc_fact.incr_msg_state_counter(EDocIOType.DOC_OUT);
							}
							else
                            {
								doc_fact.incr_msg_state_counter(EDocIOType.DOC_OUT);
							}
						}
						else
                        {
							// A missing file is only logged and not counted, so this receipt does
							// not set was_files_uploaded.
							new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "не могу найти файл статуса (выгруженный ВПБР-агентом)",
								"не могу найти файл статуса (выгруженный ВПБР-агентом), msg_id=" + get_tr_file_id.ToString()).log();
						}
					}
					if (total_copy_counter == receipt_file_names.Count)
					{
						//ВАЖНО - отмечаем его в этом случае кака законч - выгруженный - его больше и не будет не надо - сообцим, что всё выполнено
						was_files_uploaded = true;
					}
				}
			}
			catch (RexBaseException rb)
			{
				rb.flush();
				result = false;
			}
			catch (System.Exception par)
			{
				new REvent(par).log(); //прочие ошибки красиво-c записью в п.с (тут м.б. несооб типов - надо подождать до след итерации)
				result = false;
			}
			// debug_receipt_id holds the receipt being handled when the loop stopped; its count
			// goes 1, 2 and so on per failed call. From the 15th failure on, the previous count is
			// above 13, so critical_err makes the method return true.
			if(!result && debug_receipt_id > 0)
            {
				if (!err_update_receipts_counts.ContainsKey(debug_receipt_id))
					err_update_receipts_counts[debug_receipt_id]= 1;
				else
				{
					int val = err_update_receipts_counts[debug_receipt_id];
					err_update_receipts_counts[debug_receipt_id] = val + 1;
					if (val > 13)
						critical_err = true;
				}
			}
			return (result ||critical_err);
		}

		//копируем файл-вып только если его точно там не было
		protected string copy_kvit_file_to_dest(string dest_dir, string source_full_path, string source_short_f_name,
			string root_es_f_name, string root_cf, DateTime root_otch_dt,
			DateTime kyc_msg_dt, DateTime p5_kvit_dt, string p5_kvit_name, int p5_kvit_ord, string msg_guid)
		{
			// The destination path comes from filling the dest_dir mask with the receipt's short
			// name, the root document name, code and date, the message time, and the receipt time,
			// status name, order and message GUID.
			RCRuntimeStore runtime_store = new RCRuntimeStore(source_short_f_name, root_es_f_name, root_cf, root_otch_dt, /*file_out_path*/"");
			runtime_store.set_p5_msg_date_time(kyc_msg_dt);
			runtime_store.set_p5_kvit_params(p5_kvit_dt, p5_kvit_name, p5_kvit_ord, msg_guid);
			string full_res = RCStrProcessor.fill_res_value_mini_n_x(dest_dir, runtime_store);
			string full_d_path = file_utils.get_directory_name(full_res);
			// A missing directory is created here. If that fails, "" is returned and the caller
			// throws.
			if (!Directory.Exists(full_d_path))
			{
				try
				{
					Directory.CreateDirectory(full_d_path);
				}
				catch (System.Exception)
				{
					new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка создания директории:" + full_d_path, "").log();
					return "";
				}
			}
			string full_path = Path.Combine(full_d_path, source_short_f_name);
			// в случае елси файл уже есть - то его не надо перезаписывать - просто выходим-считаем скопированных файлов по факту нет
			if (file_utils.safe_copy_file(source_full_path, full_path, 3/*не трогать это latid - для отладки файлов да*/))
			{
				return full_path;
			}
			return "";
		}

		/// <summary>
		/// Describes this file from its s_5930_files row. The short form is the type code, date and
		/// number joined by slashes. The long form puts form code and name, report file, attachment
		/// when set, and date with number on separate lines, and the final Substring cuts off the
		/// last line break. With no row, a fixed placeholder is returned; a null ed_no shows its
		/// own placeholder.
		/// </summary>
		protected string _es_info(PsDb db_conn, bool short_format)
		{
			string result = "";
			string rep_name = "";
			string ed_att = "";
			string ed_no = "<<нет данных>>";
			DateTime ed_date = DateTime.MinValue;
			EDoc5930InternalType doc_type = EDoc5930InternalType.DOC_TYPE_5930_NOT_SET;
			bool has_data = false;

            NpgsqlDataReader dr = null;
            db_conn.do_exec_query("SELECT f_short_name, ed_no, attached_fname, doc_date, doc_internal_type " +
                " FROM s_5930_files" +
                " WHERE tr_file_id=" + get_tr_file_id , out dr, true, true);
            if (dr.Read())
			{
				has_data = true;
				if (dr["doc_date"] != System.DBNull.Value)
					ed_date = (DateTime)dr["doc_date"];
				rep_name = dr["f_short_name"] as string;
				doc_type = (EDoc5930InternalType)dr["doc_internal_type"];
				if (dr["attached_fname"] != DBNull.Value)
					ed_att = dr["attached_fname"] as string;
				if (dr["ed_no"] != System.DBNull.Value)
					ed_no = dr["ed_no"] as string;

			}
			dr.Close();
			if (!has_data)
				return "<<данные не определены>>";

			if (short_format)
			{
				result += ActiveKoReq.DocIntTypeToStrShort(doc_type);
				result += @"/" + base_utils.date_to_string_ai(ed_date) + @"/" + ed_no;
				return result;
			}
			result += "код формы: ";
			result += (ActiveKoReq.DocIntTypeToStrShort(doc_type) + " " + ActiveKoReq.DocIntTypeToStrLong(doc_type));
			result += "\r\n";
			result += "имя файла отчета: " + rep_name + "\r\n";
			if (ed_att != "")
				result += "имя файла вложения: " + ed_att + "\r\n";
			result += "дата ЭС/номер ЭС: " + base_utils.date_to_string_ai(ed_date) + @"/" + ed_no + "\r\n";
			return result.Substring(0, result.Length - 2);
		}
		/// <summary>
		/// Runs the query twice, once for each format.
		/// </summary>
		public override void get_full_out_es_info(PsDb db_conn, out string str_full_info, out string str_short_info)
		{
			str_full_info = _es_info(db_conn, false);
			str_short_info = _es_info(db_conn, true);
		}
		public static int debug_counter = 0;


		/// <summary>
		/// Failed-call count per receipt id; being static, it lasts across instances and calls for
		/// the whole process.
		/// </summary>
		private static volatile SortedList<long, int> err_update_receipts_counts = new SortedList<long, int>();
	}
}
