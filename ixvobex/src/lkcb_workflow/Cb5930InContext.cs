/*
 * Takes in incoming 5930 message files one at a time. Each accepted XML or ZIP file is copied into
 * a fresh numbered subfolder of the incoming cache directory, together with its attachment and
 * .sig file when present. The copy is registered in the database when the file name carries a
 * message id, then handed to Doc5930DbFactory.ProcessIncomingEsDoc. Failures are not thrown: they
 * become text blocks in err_info_messages, and send_err_notifyes later mails the collected blocks
 * to the error notifiers kept by set_notify_list. The subfolder counter, the list of attachment
 * names already taken and the collected errors all persist across calls on one instance.
 */
using ixvobex;
using System;
using System.Collections.Generic;
using System.IO;

namespace lkcb_workflow
{
	class Cb5930InContext
	{
		protected PsDb db_conn;
		protected RC5930Config f_conf;
		protected RCWorkContext wc;
		/// <summary>
		/// Holds only the notifiers kept by set_notify_list; send_err_notifyes mails each of them.
		/// </summary>
		protected List<RCNotify5930> notyfies = new List<RCNotify5930>();
		protected DateTime initial_dt_create = DateTime.Now; //utc
		protected int add_msg_counter = 0;

		protected string dir_tran_in = "";
		/// <summary>
		/// Next number for create_local_subdir; it starts at 1 and only grows, so each call on an
		/// instance gets a new folder name.
		/// </summary>
		protected int dir_subd_counter = 1;

		/// <summary>
		/// Upper-cased attachment file names already picked up with an XML message; process_es_in
		/// skips any later file whose short name is in this list.
		/// </summary>
		protected List<string> processed_attachments_names= new List<string>();

		/// <summary>
		/// Passed to every Doc5930DbFactory this class creates, and used to mark notification text
		/// as test traffic.
		/// </summary>
		protected bool is_test_flow;

		public Cb5930InContext(PsDb db_c, string prog_dir, RCWorkContext _wc, bool _is_test_flow)
        {
			is_test_flow = _is_test_flow;
			wc = _wc;
			db_conn = db_c;
			RCLocalDbConfig f_db_conf = new RCLocalDbConfig(db_conn);
			f_conf = f_db_conf.get_current_5930_config();
			dir_tran_in = Doc5930DbFactory.init_in_tran_cahce_dir(prog_dir, true);
		}

		//в папке temp создадим с уник исмением
		string create_local_subdir()
		{
			// Folder names are the counter padded to six digits, so the third call gives
			// dir_tran_in\000003; Directory.CreateDirectory does not fail if the folder already
			// exists.
			string dir_sub = dir_tran_in +"\\"+ (dir_subd_counter++).ToString("D6");
			Directory.CreateDirectory(dir_sub);
			return dir_sub;
		}
		/// <summary>
		/// Appends rather than replaces, so calling it twice adds the same notifiers twice; entries
		/// that are not RCNotify5930, or not of the incoming-error subtype, are dropped.
		/// </summary>
		public void set_notify_list(List<RCNotify> not_list)
		{
			for(int i=0; i< not_list.Count;i++)
            {
				RCNotify5930 notn =  not_list[i] as RCNotify5930;
				if(notn != null && notn.not_sub_type == RCNotify5930Type.NOTIFY_5930_IN_ERROR)
                {
					this.notyfies.Add(notn);
				}
			}
		}
		/// <summary>
		/// Fills the dest_dir mask from a runtime store carrying the root document and message
		/// data, then copies the file under its own name into the folder part of the result. The
		/// folder is not created here: if it does not exist, a warning is logged and "" is
		/// returned. "" is also returned when the copy fails; otherwise the result is the full
		/// target path.
		/// </summary>
		protected  string backup_in_file(string source_file_path, string dest_dir, string root_es_fname, string root_cf, DateTime root_doc_date,
			DateTime docdate, string es_cf, DateTime msg_date_time)
		{
			string es_fname_only = Path.GetFileName(source_file_path);

			RCRuntimeStore runtime_store = new RCRuntimeStore(es_fname_only, root_es_fname, root_cf, root_doc_date, "");
			runtime_store.set_p5_msg_date_time(msg_date_time);
			runtime_store.set_5930_cf_doc_date(es_cf, docdate);

			string full_res = RCStrProcessor.fill_res_value_mini_n_x(dest_dir, runtime_store);
			string full_d_path = file_utils.get_directory_name(full_res);
			if (!Directory.Exists(full_d_path))
			{
				new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка создания директории:" + full_d_path, "").log();
				return "";
			}
			string full_path = Path.Combine(full_d_path, es_fname_only);
			if (file_utils.safe_copy_file(source_file_path, full_path, 3/*не трогать это latid - для отладки файлов*/))
			{
				return full_path; // тут не надо делать что-то после сохранения папки 
			}
			return "";
		}

		protected List<string> err_info_messages = new List<string>();
		/// <summary>
		/// Builds one notification block for a single file: error text, file name and, when the
		/// database knows rc_tran_msg_id, the message GUID, registration number and date, the last
		/// two only when set. The block is only queued; nothing is sent until send_err_notifyes.
		/// </summary>
		protected void add_err_notify_info(long rc_tran_msg_id, string es_file_name, string critical_error)
		{
			string info = "";
			info += @"    Текст ошибки: " + critical_error + "\r\n";
			info += @"    Файл сообщения: " + Path.GetFileName(es_file_name) + "\r\n";

			DateTime	p5_msg_date = DateTime.MinValue;
			string p5_guid = "";
			string p5_reg_num = "";
			Doc5930DbFactory doc_fact = new Doc5930DbFactory(db_conn, this.is_test_flow);
			if (doc_fact.get_p5_msg_params(rc_tran_msg_id, out p5_guid, out p5_reg_num, out p5_msg_date))
			{
				info += "   Данные о входящем сообщении:\r\n";
				if (this.is_test_flow)
                {
					info += "       принято на ТЕСТОВОМ ЕПВВ\r\n";
				}
				info += "       GUID - " + p5_guid + "\r\n";
				if (p5_reg_num != "")
					info += "       рег.ном.: " + p5_reg_num + "\r\n";
				if (p5_msg_date != DateTime.MinValue)
					info += "       дата сообщения: " + p5_msg_date.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n";
			}
			err_info_messages.Add(info);
		}
		/// <summary>
		/// Builds the same block as the single-file overload, but lists the message files by short
		/// name without their numeric prefix.
		/// </summary>
		public void add_err_notify_info(long rc_tran_msg_id, List<string> files_list, string critical_error)
		{
			string info = "    Текст ошибки: " + critical_error + "\r\n";
			info += "    Файлы сообщения (" + files_list.Count.ToString() + "):\r\n";


			// Names are written for i = 0 up to 11, so at most 12 appear; after the 12th the
			// ellipsis line is added and the loop stops.
			for (int i = 0; i < files_list.Count; i++)
			{
				long src_id = 0;
				string short_f_name_pure = DocP5DbFactoryBase.get_short_file_name_wop5_pref(files_list[i], out src_id);
				info += "       " + short_f_name_pure + "\r\n";
				if (i > 10)
				{
					info += "       ...\r\n";
					break;
				}
			}
			DateTime p5_msg_date = DateTime.MinValue;
			string p5_guid = "";
			string p5_reg_num = "";
			Doc5930DbFactory doc_fact = new Doc5930DbFactory(db_conn, this.is_test_flow);
			if (doc_fact.get_p5_msg_params(rc_tran_msg_id, out p5_guid, out p5_reg_num, out p5_msg_date))
			{
				info += "   Данные о входящем сообщении:\r\n";
				if (this.is_test_flow)
				{
					info += "       принято на ТЕСТОВОМ ЕПВВ\r\n";
				}
				info += "       GUID - " + p5_guid + "\r\n";
				if (p5_reg_num != "")
					info += "       рег.ном.: " + p5_reg_num + "\r\n";
				if (p5_msg_date != DateTime.MinValue)
					info += "       дата сообщения: " + p5_msg_date.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n";
			}
			err_info_messages.Add(info);
		}
		/// <summary>
		/// Does nothing when no errors were queued or the SMTP notifier is switched off; otherwise
		/// every kept notifier gets the whole list. The list is not cleared here.
		/// </summary>
		public void send_err_notifyes()
		{
			if (err_info_messages.Count > 0)
			{
				RCSmtpNoterConfig smtp_cnf = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();
				if(!smtp_cnf.noter_on)
					return;
				for (int i = 0; i < notyfies.Count; i++)
				{
					notyfies[i].try_send_notify_in_basic_errors_messages(smtp_cnf, err_info_messages,is_test_flow);
				}
			}
		}
		
		/// <summary>
		/// Returns true once the message was parsed and false for skipped or failed files. Only
		/// copy, missing-attachment and parse failures fill critical_error_txt and queue a
		/// notification; a wrong extension, an invalid XML name or a duplicate name return false
		/// silently. rc_tran_in_msg_id and es_short_f_name are taken from the file name's prefix.
		/// </summary>
		public bool process_es_in(string source_es_path_actual, out string critical_error_txt, out string es_short_f_name, out long rc_tran_in_msg_id, 
			int msg_fcount)
		{
			rc_tran_in_msg_id = 0; 
			Doc5930DbFactory doc_fact = new Doc5930DbFactory(this.db_conn, this.is_test_flow);
			es_short_f_name = DocP5DbFactoryBase.get_short_file_name_wop5_pref(source_es_path_actual, out rc_tran_in_msg_id);
			critical_error_txt = "";
			string short_ext = Path.GetExtension(es_short_f_name).ToUpper();
			//только XML и ZIP
			if (short_ext != ".XML" && short_ext != ".ZIP")
				return false;
			string att_file_full_path = "";

			string att_file_name = "";
			if (short_ext == ".XML")
			{
				if (!Doc5930DbFactory.is_es_fname_valid_5930(es_short_f_name, EDocIOType.DOC_IN))
					return false;
				// Only XML messages can carry an attachment; att_file_name is filled here and
				// later added to processed_attachments_names.
				att_file_full_path = Doc5930DbFactory.get_attachment_full_f_path(source_es_path_actual, rc_tran_in_msg_id, out att_file_name);
			}
			// есть ли подпись  к ЭС - можно дальше не перебирать - сразу ищем ф-sig
			string sig_file_full_path = "";

			if (File.Exists(source_es_path_actual + ".sig"))
			{
				sig_file_full_path = source_es_path_actual + ".sig";
			}

			// The folder is made before the duplicate check below, so a skipped file still uses up
			// a counter value.
			string temp_subfolder = create_local_subdir();

			if (this.processed_attachments_names.IndexOf(es_short_f_name.ToUpper()) != -1)
				return false;  // уже имя этого файла - уже обработан - напр. ecmail-файл обраб. сначала как xml, а потмо как ZIP - тут лучше и прекратить вкл-я нотфиикацию
			if(att_file_name != "" && this.processed_attachments_names.IndexOf(att_file_name.ToUpper()) == -1)
            {
				this.processed_attachments_names.Add(att_file_name.ToUpper());
			}
			List<string> files_to_copy = new List<string>();

			string complex_name_dest = Path.Combine(temp_subfolder, es_short_f_name);
			string complex_err = "";
			if (!file_utils.safe_copy_file(source_es_path_actual, complex_name_dest ,out complex_err))
            {
				critical_error_txt = complex_err;
				add_err_notify_info(rc_tran_in_msg_id, es_short_f_name, critical_error_txt);
				return false;
			}
			// The message copy is always the first entry; ProcessIncomingEsDoc receives
			// files_to_copy[0], while the attachment and signature copies only sit beside it in
			// the same folder.
			files_to_copy.Add(complex_name_dest);
			if (att_file_full_path != "")
            {
				if (!File.Exists(att_file_full_path))
				{
					critical_error_txt = "Не найден вложенный к ЭС файл - " + att_file_name;
					add_err_notify_info(rc_tran_in_msg_id, es_short_f_name, critical_error_txt);
					return false;
				}
				string att_file_full_path_new = Path.Combine(temp_subfolder, att_file_name);
				if (!file_utils.safe_copy_file(att_file_full_path, att_file_full_path_new, out complex_err))
				{
					critical_error_txt = complex_err;
					add_err_notify_info(rc_tran_in_msg_id, es_short_f_name, critical_error_txt);
					return false;
				}
				files_to_copy.Add(att_file_full_path_new);
            }
			if (sig_file_full_path != "")
			{
				string sig_file_full_path_new = Path.Combine(temp_subfolder, es_short_f_name + ".sig");
				if (!file_utils.safe_copy_file(sig_file_full_path, sig_file_full_path_new, out complex_err))
				{
					critical_error_txt = complex_err;
					add_err_notify_info(rc_tran_in_msg_id, es_short_f_name, critical_error_txt);
					return false;
				}
				files_to_copy.Add(sig_file_full_path_new);
			}
			long tr_file_id = 0; //ид записи о принятом файле
			ActiveKoReq out_req = null;
			string parse_error_text = "";

			string p5007_guid ="";
			string p5007_reg_num = "";
			DateTime p5007_msg_date = DateTime.MinValue;
			DocP5DbFactoryBase.P5MsgParams p5_params = null;
			// A file name without a message id leaves p5_params null and tr_file_id at 0, so no
			// transport-file row is registered.
			if (rc_tran_in_msg_id > 0)
            {
				p5_params = new DocP5DbFactoryBase.P5MsgParams();
				doc_fact.get_p5_msg_params(rc_tran_in_msg_id, out p5007_guid, out p5007_reg_num, out p5007_msg_date);
				tr_file_id = doc_fact.register_tr_file_db(complex_name_dest, 4001u, initial_dt_create, p5007_msg_date, p5007_guid, p5007_reg_num);

				p5_params.tr_file_id = tr_file_id;
				p5_params.tr_file_count = msg_fcount;
				p5_params.tr_file_name = Path.GetFileName(complex_name_dest);
				p5_params.tr_file_guid = p5007_guid;
				p5_params.tr_dt_send = p5007_msg_date;
				p5_params.reg_num = p5007_reg_num;
			}

			if (!doc_fact.ProcessIncomingEsDoc(files_to_copy[0], p5_params, 0, out out_req, out parse_error_text, "", DateTime.MinValue, ""))
			{
				//если сбой при анализе ЭС - 
				critical_error_txt = parse_error_text;
				// An XML parse failure with empty error text returns false without any
				// notification; for a ZIP, the empty text is replaced by a fixed message saying no
				// XML messages were found inside.
				if (critical_error_txt == "" && short_ext == ".ZIP")
				{
					critical_error_txt = "Внутри архивного файла - не найдены ЭС (XML-файлы) ЭДО \"Активы\"";
				}
				if (critical_error_txt != "")
				{
					add_err_notify_info(rc_tran_in_msg_id, es_short_f_name, critical_error_txt);
				}
				return false;
			}													

			// The backup path and the incoming counter are written only when a request object came
			// back without a check error; true is returned in either case.
			if(out_req != null && out_req.get_parse_check_error() == "")
			{
				string file_backup_full_path = out_req.get_backup_es_f_path;
				doc_fact.write_tr_backup_path_db(tr_file_id, file_backup_full_path);
				doc_fact.incr_msg_state_counter(EDocIOType.DOC_IN);
			}
			return true;
		}

	}

}
