// Задача.  Обработка входящей отчетности ЦБ-Авт.запросы выписок
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using lkcb_workflow;
using Npgsql;
using System.Linq;
using cb_azv;

namespace ixvobex
{
	/// <summary>
	/// Rule operation that decrypts and processes incoming statement-request messages. It also
	/// makes sure the matching transport rule exists, and publishes its two output folders for the
	/// document factory.
	/// </summary>
	class RCRuleOperationCbAzvIn : RCRuleOperationBase
	{
		public const int OP_NAME_INDEX = 40;
		// Место для сохранения некоторых параметров RO, котоыре хранятся не в основном классе

		protected bool is_test_flow;
		/// <summary>
		/// Static, so all instances share one throttle for the licence warning in check_auth.
		/// </summary>
		public static DateTime dt_warn_auth = DateTime.MinValue;
		
		/// <summary>
		/// Passed to process_es_in for each file. It is stored as the api_decr XML element and
		/// edited through checkbox 3.
		/// </summary>
		protected bool use_api_decrypt;
		
		public RCRuleOperationCbAzvIn()  : base()
		{
		op_name_idx = OP_NAME_INDEX;
		
		op_info = "CB_AZV_IN\r\n - обработка входящей отчетности ЦБ-Авт.запросы выписок\r\n"+
			"Входные параметры:\r\n параметр 1 - список файлов.\r\n    Тип:Файловый, список.\r\n";

		input_params = new RCOpArgDescriptor[2];

		input_params[0] = new RCOpArgDescriptor();
		input_params[0].arg_info = "Входной список файлов. (маска)";
		input_params[0].arg_name = "Входной список файлов";
		input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
		input_params[0].is_file_type = true;
		input_params[0].is_list =  true;

		input_params[1] = new RCOpArgDescriptor();
		input_params[1].arg_info = "Абонент-получатель";
		input_params[1].arg_name = "Абонент-получатель";
		input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
		input_params[1].is_file_type = false;
		input_params[1].is_list =  false;

		result = new RCOpArgDescriptor();
		result.arg_info = "Путь для выгрузки файлов (Запросы)";
		result.arg_name = "Путь для выгрузки файлов (Запросы)";
		result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
		result.is_list =  true;

		result_secondary = new RCOpArgDescriptor();
		result_secondary.arg_info = "Путь для выгрузки файлов (Квитанции)";
		result_secondary.arg_name = "Путь для выгрузки файлов (Квитанции)";
		result_secondary.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
		result_secondary.is_list =  true;

		// Both flags are read in try_run. With flag_in_files_removed set, processed inputs are
		// deleted. With flag_may_block_process set, an empty input list counts as a failed run.
		flag_in_files_removed = true;
		flag_may_block_process = true;
		}

		public override bool is_RO_flag_may_block_process()
		{
			return true;
		}

		public override bool is_RO_flag_in_files_removed()
		{
			return false;
		}
		
		/// <summary>
		/// The base copy does not carry the two fields of this subclass, so they are copied here.
		/// </summary>
		public override RCRuleOperationBase create_copy()
		{
		RCRuleOperationCbAzvIn op_copy = new RCRuleOperationCbAzvIn();
		op_copy.copy_base_class_params_from(this);
		op_copy.is_test_flow = is_test_flow;
		op_copy.use_api_decrypt = use_api_decrypt;
		return op_copy;
		}

		public override void load_xml_process_child_elem(string elem_name, string elem_val)
		{
		// Empty or blank values leave the field unchanged. bool.Parse throws on anything other
		// than true or false, ignoring case.
		if(elem_name == "is_test_flow" && elem_val.Trim() != "")
			is_test_flow = bool.Parse(elem_val.Trim()); 
		if(elem_name == "api_decr" && elem_val.Trim() != "")
			use_api_decrypt = bool.Parse(elem_val.Trim()); 
		}
		
		public override string get_xml_child_elems()
		{
		// bool.ToString writes True or False, which load_xml_process_child_elem parses back.
		string str=	"<is_test_flow>" + is_test_flow.ToString() + "</is_test_flow>\r\n";
		str += "<api_decr>" + use_api_decrypt.ToString() + "</api_decr>\r\n";
		return str;
		}
		
		/// <summary>
		/// Ensures an active incoming rule named for the test flow exists. Any failure, including
		/// an exception, is returned in err_msg, and success leaves it empty.
		/// </summary>
		private void check_and_update_in_rules_test_for_azv(PsDb db_conn, out string err_msg)
		{
		err_msg="";
		try
		{
		lkcb_workflow.RCP5AccMapConfig map_config = new RCLocalDbConfig(db_conn).get_current_p5_acc_map_config();
		bool no_test_transports = false;
		bool no_in_transports = false;
		// The final true selects test transports. The production variant passes false, and the two
		// methods differ only in that and the rule name.
		string folder_node_id = map_config.get_node_id_for_otch_type(db_conn,5001,out no_in_transports,out no_test_transports,true);
		if(no_test_transports)
			{
			err_msg="В ВПБР клиенте не настроены учетные записи для работы с порталом ЕПВВ!";
			return;
			}
		if(no_in_transports)
			{
			err_msg="Необходимо назначить соответствие потока ЦБ-АЗВ и тестовой УЗ ЕПВВ в настройках RCollector!";
			return;
			}
		
		NpgsqlDataReader reader = null;
		reader = null;
		int rule_val=-1;
		db_conn.do_exec_query("SELECT \"id\" FROM tr_rules WHERE name = 'ЦБАЗВ_входящие_тестовый' AND io_type=0 ",out reader,true,true);
		// rule_val stays -1 when no row matches. That makes the insert below run only on the first
		// save.
		if(reader.Read())
			{
			rule_val=(int)reader["id"];
			}
		reader.Close();
		
		if(rule_val<0)
			{
			// The id is taken from the sequence before the insert. The node id and the two
			// parameters are bound as :param01–:param03, and only the numeric id is concatenated
			// into the SQL.
			long new_id=db_conn.get_seq_and_incr("tr_rules_id_seq",true);

			string filter_param="";
			string action_param="";
			RCP5TranInterHelper.get_in_rule_parameters("Zadacha_222",out action_param, out filter_param);
		
			db_conn.do_command_query_par("INSERT INTO public.tr_rules(id, tr_node_id,  action_param, pr,  active,name,filter_param,io_type) " +
				     		"VALUES(" + new_id.ToString() + ", :param01, :param02, 1, true, 'ЦБАЗВ_входящие_тестовый', :param03,0 )" ,
				      		new string[] {folder_node_id, action_param, filter_param}, true, true);

			}
		}
		catch (Exception exc)
		{
		err_msg = "Возникла ошибка: " + exc.Message;
		return;
		}
		}

		/// <summary>
		/// Production counterpart of check_and_update_in_rules_test_for_azv. It creates the
		/// incoming rule with the production name when it is missing.
		/// </summary>
		private void check_and_update_in_rules_for_azv(PsDb db_conn, out string err_msg)
		{
		err_msg="";
		try
		{

		lkcb_workflow.RCP5AccMapConfig map_config = new RCLocalDbConfig(db_conn).get_current_p5_acc_map_config();
		bool no_test_transports = false;
		bool no_in_transports = false;
		string folder_node_id = map_config.get_node_id_for_otch_type(db_conn,5001,out no_in_transports,out no_test_transports,false);
		if(no_test_transports)
			{
			err_msg="В ВПБР клиенте не настроены учетные записи для работы с порталом ЕПВВ!";
			return;
			}
		if(no_in_transports)
			{
			err_msg="Необходимо назначить соответствие потока ЦБ-АЗВ и тестовой УЗ ЕПВВ в настройках RCollector!";
			return;
			}
		
		NpgsqlDataReader reader = null;
		reader = null;
		int rule_val=-1;
		db_conn.do_exec_query("SELECT \"id\" FROM tr_rules WHERE name = 'ЦБАЗВ_входящие' AND io_type=0 ",out reader,true,true);
		if(reader.Read())
			{
			rule_val=(int)reader["id"];
			}
		reader.Close();
		
		if(rule_val<0)
			{
			long new_id=db_conn.get_seq_and_incr("tr_rules_id_seq",true);

			string filter_param="";
			string action_param="";
			RCP5TranInterHelper.get_in_rule_parameters("Zadacha_222",out action_param, out filter_param);
		
			db_conn.do_command_query_par("INSERT INTO public.tr_rules(id, tr_node_id,  action_param, pr,  active,name,filter_param,io_type) " +
				     		"VALUES(" + new_id.ToString() + ", :param01, :param02, 1, true, 'ЦБАЗВ_входящие', :param03,0 )" ,
				      		new string[] {folder_node_id, action_param, filter_param}, true, true);

			}
		}
		catch (Exception exc)
		{
		err_msg = "Возникла ошибка: " + exc.Message;
		return;
		}
		}

		// Проверка после выбора операции
		public override bool check_after_select(out string err_msg, PsDb db)
		{
		// With a null db the licence is never checked, so the method fails with the licence
		// message.
		err_msg="";
		bool not_supported_by_license=true;
		if(db!=null)
		{
		RCAuthConfig auth_config = new RCLocalDbConfig(db).get_current_auth_config();
		if (auth_config.EncodedKey != "")
			{
			byte[] crc = null;
			DateTime expire_date;
			byte min_vers = 0;
			byte cr_level = 0;
			byte signature = 0;
			// The key must decode and give a level of at least 4, and bit 4 of that level must
			// also be set. A level of 5 passes, for example, and a level of 8 does not.
			bool keycheck = CRAuthModel.decode_key2(auth_config.EncodedKey, out crc, out expire_date, out min_vers, 
								out cr_level, out signature) && cr_level >= 4;
			if(keycheck && (cr_level & 4) > 0)
				not_supported_by_license=false;
		  	byte[] authCRC = null;
          		CRAuthModel.my_crc32(auth_config.LicensedTo, out authCRC);
          		// Even a key with a good level is rejected when the checksum of the licensee name
          		// differs from the one in the key, or when the expiry date has passed.
          		if (!(CRAuthModel.compare_crc(authCRC, crc))
				|| DateTime.Now >= expire_date)
			  	{
				not_supported_by_license=true;
				}
			}
		if (!not_supported_by_license)
			{
			// Only a licensed setup reaches this check, so a missing transport module is reported
			// only after the licence has been accepted.
			if (!RCP5UpdaterTr.is_rc_tran_module_exists(db))
				{
				err_msg="База данных не обновлена для работы с транспортным модулем!";
				return false;
				}
			}
		}

		if (not_supported_by_license)
			{
			err_msg="Не поддерживается для данного типа лицензии";
			return false;
			}
		return true;
		}
		
		public override bool save_from_controls_childs(CFormRuleOpEdit op_form, byte func1, byte func2, byte func3, PsDb db_conn,  RCRule p_rule)
		{
		// Checkbox indexes 1 and 3 must match the ones used in init_controls.
		op_form.get_input_cb(1,ref is_test_flow);
		op_form.get_input_cb(3,ref use_api_decrypt);
		
		// The transport rule is created or checked before the output paths are validated. A rule
		// can therefore be inserted even when the save then fails on an empty path.
		if(is_test_flow)
			{
			string err_msg="";
			check_and_update_in_rules_test_for_azv(db_conn, out err_msg);
			if(err_msg!="")
				{
				base_utils.ShowErrorMessage(err_msg,"");
				return false;
				}
			}
		else
			{
			string err_msg="";
			check_and_update_in_rules_for_azv(db_conn, out err_msg);
			if(err_msg!="")
				{
				base_utils.ShowErrorMessage(err_msg,"");
				return false;
				}
			}
		
		// Both output folders are required, because post_load_xml publishes them to the document
		// factory.
		if (result.get_filled_text() == "")
		{
		base_utils.ShowErrorMessage("Параметр не должен быть пустым - " + result.arg_name, "");
		return false;
		}
		if (result_secondary.get_filled_text() == "")
		{
		base_utils.ShowErrorMessage("Параметр не должен быть пустым - " + result_secondary.arg_name, "");
		return false;
		}
		return true;
		}
		
		public override void init_controls(CFormRuleOpEdit op_form)
		{
		op_form.Text=get_sdt_form_capture(op_form.op_n_pos);
		
		op_form.init_base_geometry(0);

		op_form.fill_extra_params_panel();
		op_form.fill_input_agr_ctrl(input_params[0], 1, false, false, false);
		
		// The recipient argument fills slot 2, and the two flags are shown as checkboxes 1 and 3.
		op_form.fill_input_agr_ctrl(input_params[1], 2, true, true, true);
		op_form.fill_input_cb(1,"Тестовый поток",is_test_flow,true);
		op_form.fill_input_cb(3,"Потоковая дешифрация",use_api_decrypt,true);
		op_form.fill_result_panel(result);
		op_form.fill_result_secondary_panel(result_secondary);

		}

		/// <summary>
		/// Uses the same key test as check_after_select, but logs a warning instead of showing an
		/// error. The warning is repeated at most once every 30 minutes across all instances.
		/// </summary>
		protected bool check_auth(PsDb db_con)
		{
		var not_supported_by_license = true;
		RCAuthConfig auth_config = new RCLocalDbConfig(db_con).get_current_auth_config();
		if (auth_config.EncodedKey != "")
			{
			byte[] crc = null;
			DateTime expire_date;
			byte min_vers = 0;
			byte cr_level = 0;
			byte signature = 0;
			bool keycheck = CRAuthModel.decode_key2(auth_config.EncodedKey, out crc, out expire_date, out min_vers,
								out cr_level, out signature) && cr_level >= 4;
			if(keycheck && (cr_level & 4) > 0)
				not_supported_by_license=false;
		  	byte[] authCRC = null;
          		CRAuthModel.my_crc32(auth_config.LicensedTo, out authCRC);
          		if (!(CRAuthModel.compare_crc(authCRC, crc))
				|| DateTime.Now >= expire_date)
			  	{
				not_supported_by_license=true;
				}
			}
		if (not_supported_by_license)
			{
			bool warn_by_time = false;
			// MinValue means no warning has been logged yet in this process, so the first failure
			// always logs.
			if (dt_warn_auth == DateTime.MinValue)
				warn_by_time = true;
			else if (dt_warn_auth.AddMinutes(30) < DateTime.Now)
				warn_by_time = true;
			if (warn_by_time)
				{
				REvent warning = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, 
											"Ключ лицензии не поддерживает работу с задачей ЦБ-запросы выписок!", "");
				warning.log();
				dt_warn_auth = DateTime.Now;
				}
			return false;
			}
		return true;
		}
		
		/// <summary>
		/// Sends nothing when the SMTP notifier is off. Otherwise each listed notifier gets the
		/// exception and the test-flow flag.
		/// </summary>
		protected void send_notify_on_exception(List<RCNotifyAZV> notifyes, PsDb dbc, 
							SystemException exc)
		{		
		RCSmtpNoterConfig my_notifyer = new RCLocalDbConfig(dbc).get_current_smtp_noter_config();
		if (!my_notifyer.noter_on)
			return;

		for (int i = 0; i < notifyes.Count; i++)
            		notifyes[i].try_send_notify_basic_error_exc(my_notifyer, exc, is_test_flow);
      		}
		
		/// <summary>
		/// The test and production flows publish into separate static fields, so both can be
		/// configured at once. The shared lock keeps each pair of paths consistent for readers of
		/// those fields.
		/// </summary>
		public override void post_load_xml()
		{
			lock(DocCbAzvDbFactory.p5_azv_dirs_locker)
			{
				if(is_test_flow)
				{
					DocCbAzvDbFactory.test_dir_azv_in_req_path = result.get_filled_text();
					DocCbAzvDbFactory.test_dir_azv_in_kvit_path = result_secondary.get_filled_text();
				}
				else
				{
				DocCbAzvDbFactory.dir_azv_in_req_path = result.get_filled_text();
				DocCbAzvDbFactory.dir_azv_in_kvit_path = result_secondary.get_filled_text();
				}
			}
		}
		
		public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode)
		{
		bool res_is_ok = false;
		
		s_proc.reset_for_new_op();
		
		PsDb dbc = context.get_db_con();
		// The rule name must match the one created by check_and_update_in_rules_for_azv or its
		// test variant, so the enumerator reads from the right rule.
		string in_rule_name = "ЦБАЗВ_входящие";
		if(is_test_flow)
			in_rule_name=  "ЦБАЗВ_входящие_тестовый";
		CbP5_AZVInDirEnumerator en_op = new CbP5_AZVInDirEnumerator(dbc, new string[] {in_rule_name});

		// Input runtime values are filled only when the licence check passes.
		if (check_auth(dbc))
			s_proc.fill_input_runtime_values(input_params, get_op_name(), 
							 flag_in_files_removed, flag_may_block_process, f_recvr, null, en_op);

		string[] in_file_names;
		input_params[0].get_rt_values(out in_file_names);

		RCfData rcf_data = context.get_f_data();

		string partner_addr = input_params[1].get_filled_text();
		RCCryptoContact partner = null;
		partner = rcf_data.get_crypto_contact_by_strcode(partner_addr);

		List<RCNotifyAZV> notifyes_on_exception = new List<RCNotifyAZV>();
		
		// A missing or empty list skips all processing and goes to the no-new-work branch at the
		// end.
		if (in_file_names != null && in_file_names.Length > 0)
			{
			CbAzvInContext process_ctx = null;
			try
			{
				// Thrown exceptions land in the catch below. There the run is marked failed and
				// the error notifiers are told.
				if (!RCP5UpdaterTr.is_rc_tran_module_exists(dbc))
				throw new SystemException("БД не обновлена для работы с транспортным модулем");

				if (partner == null)
					throw new SystemException("Не удаётся идентифицировать отправителя получателя в имеющихся СКЗИ.");

				List<RCNotify> notificators = null;
				// Only AZV notifiers of the incoming-error subtype are kept for exception mail.
				// The full list goes to the processing context.
				rcf_data.get_active_notificators(out notificators, RCNotifyType.NOTIFY_TYPE_AZV);
				int na_cnt=notificators.Count();
				for (int ja = 0; ja < na_cnt; ja++)
				{
                			RCNotifyAZV notf = notificators[ja] as RCNotifyAZV;
                			if (notf == null)
                    				continue;
                			if (notf.not_sub_type == RCNotifyAZVType.NOTIFY_AZV_IN_ERROR)
                    				notifyes_on_exception.Add(notf);
            			}

				context.inc_succ_op_count();
				context.flush_virtual_events();
				
				process_ctx = new CbAzvInContext(dbc, TrGlobal.ProgDataAppDir, context, is_test_flow);
				process_ctx.set_notify_list(notificators);

                        	// Files are grouped by the numeric id in their short name, the same
                        	// grouping as CbP5_AZVInDirEnumerator.sort_list. Each group is one
                        	// message and is handled in ascending id order.
                        	SortedList<long, List<string>> byShortName = new SortedList<long, List<string>>();
				for(int i = 0; i < in_file_names.Length; i++ )
				{
				long idr = 0;
				DocP5DbFactoryBase.get_short_file_name_wop5_pref(in_file_names[i], out idr);
				if (!byShortName.ContainsKey(idr))
					byShortName.Add(idr, new List<string>());
				byShortName[idr].Add(in_file_names[i]);
				}

				IList<long> shortNames = byShortName.Keys;
				for(int ii = 0; ii < shortNames.Count; ii++)
				{
			        List<string> fileNames = byShortName[shortNames[ii]];
			        // The result is reset for each group. Once a failed group stops the loop, the
			        // value returned is that group's false.
			        res_is_ok = true;
			        string f_err_msg = "";
				int out_n=0;
				int out_p=0;
				for (int jj = 0; jj < fileNames.Count; jj++)
				{
					// A false return with an empty message means the file is not part of this
					// flow. The file is skipped and counts neither as processed nor as failed.
					if(process_ctx.process_es_in(fileNames[jj],out f_err_msg,fileNames.Count,partner,use_api_decrypt))
						out_n++;
					else
					{
					if(f_err_msg!="")
						{
						out_p++;
						new REventRuleFileError(f_recvr, context,
								f_err_msg, fileNames).log();
						// With file backup on, an error stops only this group's files. res_is_ok
						// stays true, so later groups still run and this group's files are still
						// removed.
						if (context.get_rule_use_file_backup())
							break;
						res_is_ok = false;
						context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, f_err_msg);
						break;
						}
					}
				}
				// Neither processed nor failed means no file in the group belonged to the flow.
				// This is reported, and it fails the run only when file backup is off.
				if (out_n==0 && out_p==0)
				{
					f_err_msg = "Ни один файл из списка файлов сообщения не является ЭС для задачи \"ЦБ-запросы выписок\"";
					process_ctx.add_err_notify_info(shortNames[ii], fileNames, f_err_msg);
					new REventRuleFileError(f_recvr, context,
						f_err_msg, fileNames).log();
					if (!context.get_rule_use_file_backup())
					{
						res_is_ok = false;
						context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, f_err_msg);
					}
				}
				// A failed group ends the run before its files are deleted, so they stay in place
				// for a retry.
				if (!res_is_ok)
					break;
				// Удаляем файлы если их расход разрешен
				for (int jj = 0; jj < fileNames.Count; jj++)
                		{
					if (flag_in_files_removed)
						if (File.Exists(fileNames[jj]))
						{
						// With backup on, the file is handed to the recoverer instead of being
						// deleted outright.
						if (context.get_rule_use_file_backup())
							f_recvr.make_safe_delete(fileNames[jj]);
						else
							File.Delete(fileNames[jj]);
						}
                		}
				}
			}
			catch (SystemException exc)
			{
				// SystemException covers most runtime errors, including the ones thrown above. The
				// message becomes the reason text for the input files and the rule's end result.
				RexBaseException rexc = new RexBaseException(exc);
				res_is_ok = false;
				f_recvr.set_input_rule_files_reason_text(exc.Message);
						
				context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, exc.Message);
				send_notify_on_exception(notifyes_on_exception, dbc, exc);
			}
			finally
			{
				// Runs on success and on failure, sending whatever error notes the context has
				// collected, such as those from add_err_notify_info.
				if (process_ctx != null)
				process_ctx.send_err_notifyes();
                	}
			}
		else   // in_file_names == null || in_file_names.Length == 0
			{
			// flag_may_block_process is set in the constructor. With no input, the run therefore
			// reports failure with the no-new-operation result.
			if (flag_may_block_process)
				{
				res_is_ok = false;
				context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
				}
			else
				res_is_ok = true; // если не блокирует - то все равно считается выполненным
			}

		s_proc.end_op();

		return res_is_ok;
		}
	}
}
