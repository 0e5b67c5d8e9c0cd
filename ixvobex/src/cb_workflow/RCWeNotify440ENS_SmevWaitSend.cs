/*
 * Watches for outgoing SMEV envelope files that stay unsent too long. inspect runs at most once
 * per 10 minutes. It reads s_fns_files rows from the last two days that have an SMEV request and
 * envelope path but no send result or fault. It keeps one row per transport file id, drops ids
 * already recorded as events, and then checks each archive's creation time in s_tr_files against
 * wait_min and whether its envelope file is still on disk. Overdue archives go through parallel
 * lists to notify_user, which logs the text or e-mails it, queueing the mail on failure; settings
 * round-trip through get_xml_val and unpack_from_xml.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Npgsql;
using ixvobex;

namespace cb_workflow
{
/// <summary>
/// ТИП кунтрлоируемого события №440-ЕНС СМЭВ (Оставить в папке подготовленного исх сообщения более заданного числа дней)
/// </summary>
	public class RCWeNotify440ENS_SmevWaitSend : RCWeNotify
	{

		//проверяем отправку Минкомсвязи раз в 10 минут
		public static DateTime last_check_time = DateTime.MinValue;  

		/// <summary>
		/// When true, notify_user adds, under each archive, the names of the files it contains; it
		/// is kept in the XML settings and by the copy constructor.
		/// </summary>
		public bool show_files_list = false;

		/// <summary>
		/// Minutes an archive must age after creation before it counts as overdue; default 180, and
		/// unpack_from_xml falls back to 10 when the stored text is not an integer.
		/// </summary>
		public int wait_min = 3*60;  //ждём 3 часа перед контролем 

//=========================================================================================
		public RCWeNotify440ENS_SmevWaitSend (string _name, Int32 _id)
			: base(EnWeType.EN_WE_TYPE_440ENS_SMEV_WAIT_SEND, _id, _name)
		{
		}

		public RCWeNotify440ENS_SmevWaitSend (NpgsqlDataReader dr) : base(dr)
		{
		}


		/// <summary>
		/// Copies the two settings declared in this class; everything else is left to the base copy
		/// constructor.
		/// </summary>
		public RCWeNotify440ENS_SmevWaitSend(RCWeNotify440ENS_SmevWaitSend _other):base(_other)
		{
			wait_min = _other.wait_min;
			show_files_list = _other.show_files_list;
		}

//=========================================================================================
		public override int get_tab_panel_index ()
		{
			return 1; //контролируемые события имеют 1-ую вкладку свойств
		}

//---------------------------------------------------------------------------------
		protected override bool check_ability(PsDb db_conn)
		{
			// Returns true at the first setup that makes the control usable: an ENS out folder
			// with SMEV archive mode, a 6952 out folder without zip transfer, or a 311 FNS or SFR
			// out folder without zip mode.
			RCFnsConfig rfc = new RCLocalDbConfig(db_conn).get_current_fns311440_config();

			//что бы пользоваться контролем 440-ЕНС нужно, чтобы :
			// * папка для выгрузок обмена ФНС-РКЦ 311-П на ЕНС была задана   
			// * параметр отправки файлов 311-П обмена '"ЕНС.минкомсвязьі  (СМЭВ)' установлен
			if(rfc.get_cba_xml_out_dir () != "" || rfc.get_smev_403_cba_xml_out_dir () != "")
				if(rfc.smev_out_arch_mode == EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_CBA)
					return true;
 

			//... папка для выгрузок обмена ФНС на ГИТ 6952-У задана
			// * параметр отправки файлов 6952 - обмена '"ГИТ.3000" через СМЭВ установлен
			if(rfc.get_smev_6952_cba_out_xml != "" && rfc.get_smev_6952_zip_transfer == false)
				return true;

			//... папка для выгрузок обмена 311-П задана
			//... параметр отправки файлов 311-П через СМЭВ установлен
			RCSmev311Config rsc = new RCLocalDbConfig(db_conn).get_current_smev_311_config(false);

			if (rsc.get_fns_cba_out_xml != "" && rsc.get_fns_zip_mode == false)
				return true;

			if (rsc.get_sfr_cba_out_xml != "" && rsc.get_sfr_zip_mode == false)
				return true;

			// None of the four configurations applies, so this event type is not usable.
			return false;
		}


//---------------------------------------------------------------------------------
		public override void inspect(PsDb db_conn, RCSmtpNoterConfig smtpc)
		{

			//анализ не будем выполнять чаще раза в 10 минут
			if(last_check_time != DateTime.MinValue)
				if(last_check_time > DateTime.Now.AddMinutes(-10))
				return;

			// Stamped before any query runs, so a pass that fails still waits 10 minutes; the
			// field is static, so all instances of this type share one throttle.
			last_check_time = DateTime.Now;



//--- отбираем сообщения, ожидающие отправки по СМЭВ   
			DateTime start_find_dt = DateTime.Now.AddDays(-2);

			List <Int32> tr_file_id_list = new List<Int32>();
			List <String> smev_tran_out_cba_path_list = new List<String>();
			List <String> tr_short_name_list = new List<String>();

			NpgsqlDataReader dr;
			// Dates are compared by calendar day, from two days back through today; ordering by
			// _tr_file_id puts duplicate ids next to each other, which the loop below depends on.
			db_conn.do_exec_query("SELECT _tr_file_id, tr_short_name, smev_tran_out_cba_path " + 	
				"FROM s_fns_files " +
				"WHERE smev_zapros_id IS NOT NULL AND smev_tran_out_cba_path IS NOT NULL "+
				" AND (NOT smev_send_fault) AND smev_send_res IS NULL " +
				"AND Date(dt_create) >= " + sql_utils.DateTime_ToSqlDateStr(start_find_dt, true) +
				" AND Date(dt_create) <= " + sql_utils.DateTime_ToSqlDateStr(DateTime.Now, true) +
				" AND _tr_file_id IS NOT NULL AND tr_short_name IS NOT NULL " +
				"ORDER BY _tr_file_id",
				out dr, true, true);

			//убираем дубликаты на TR_ID
			Int32 last_tr_file_id = 0;
			while(dr.Read())
			{
				// Because rows arrive sorted, only the first row of each id is taken; ids 5, 5, 7
				// yield list entries for 5 and 7.
				Int32 _tr_file_id = (Int32) dr["_tr_file_id"];

				if(_tr_file_id != last_tr_file_id)
				{	
					tr_file_id_list.Add (_tr_file_id);
					
					String _smev_tran_out_cba_path =  dr["smev_tran_out_cba_path"]  as String;

					smev_tran_out_cba_path_list.Add(_smev_tran_out_cba_path);
					

					String _tr_short_name =  dr["tr_short_name"]  as String;
					tr_short_name_list.Add(_tr_short_name);
				}
 

				last_tr_file_id = _tr_file_id;
			}


			// The reader is closed before the per-id queries below reuse db_conn.
			dr.Close();
			//убираем, что бы не повторяться
			for(int i=0; i< tr_file_id_list.Count; i++) 
				if(is_exist_we_event_by_int_key(
					EnWeElType.EN_WE_EL_TYPE_440ENS_SMEV_WAIT_SEND,tr_file_id_list[i], db_conn))
				{
					// The three lists are parallel, so the same index is removed from each to keep
					// them aligned, and i is stepped back so the element shifted into slot i is
					// also checked.
					tr_file_id_list.RemoveAt(i);
					smev_tran_out_cba_path_list.RemoveAt(i);
					tr_short_name_list.RemoveAt(i);
					i--;
				} 

			
//---- отсортированы по TR_ID  
				
			double max_diff_min = wait_min*-1;

			List <DateTime> initial_dt_send = new List <DateTime>();
			List <String>  full_f_path = new List<string>();
			List <String>  arch_name = new List<string>();
			List <Int32> arch_ids = new List<int>();
			 
			for(int i=0; i< tr_file_id_list.Count; i++)
			{
				//определяем время формирования архива, уходящего на отправку

				DateTime arch_rs_time = get_rex_send_arch_time(tr_file_id_list[i], db_conn);

				// No crea_time_rex for this id, so the id is skipped unrecorded and is tried again
				// on the next pass.
				if(arch_rs_time == DateTime.MinValue)
					continue;


				//вычисляем разницу во времени 
				if(arch_rs_time >= DateTime.Now.AddMinutes(max_diff_min))
					continue;


				//отслеживаем факт существования файла для отправки
				bool was_error = false;
				// The adapter moves an envelope away when it sends it, so a file still at its path
				// means the message is still waiting.
				bool is_file_exists_now = is_cba_out_file_exists(smev_tran_out_cba_path_list[i], out was_error);

				//если были проблемы с доступом к файлу - пропускаем его
				if(was_error)
					continue;
 
				// Only archives whose file still exists are reported; either way the id is then
				// recorded below, while ids skipped by the age or access checks stay unrecorded.
				if(is_file_exists_now)
				{ 
					initial_dt_send.Add(arch_rs_time);
					full_f_path.Add(smev_tran_out_cba_path_list[i]);
					arch_name.Add(tr_short_name_list[i]);
					arch_ids.Add(tr_file_id_list[i]);
				}

				//отмечаем, что бы больше 1 сообщения о не отправке не выдавать
				update_we_event_by_int_key(EnWeElType.EN_WE_EL_TYPE_440ENS_SMEV_WAIT_SEND,
					tr_file_id_list[i], is_file_exists_now, db_conn);

			}

			// No mail or log entry is produced when nothing is overdue.
			if(initial_dt_send.Count > 0)
				notify_user(smtpc, initial_dt_send, full_f_path,  arch_name, arch_ids, db_conn);
		}


//---------------------------------------------------------------------------------
		protected void notify_user(RCSmtpNoterConfig smtpc, List <DateTime> initial_dt_send, 
			List <String>  full_f_path, List <String>  arch_name, 
			List < Int32> arch_ids, PsDb db_conn)
		{
			
			// Builds one numbered entry per overdue archive, reading the four parallel lists at
			// the same index.
			String txt = "";
			for(int i=0; i < initial_dt_send.Count; i++)
			{
				txt += "     " + (i+1).ToString();
				txt += ") Исходящий архив* " + arch_name[i] +
					", сформированный на отправку " + initial_dt_send[i].ToString() + " - по прежнему находится по пути:\r\n" +
					full_f_path[i] + "\r\n";
				//если включён флаг "Показывать список файлов входящих в архив"
				if(this.show_files_list)
				{
					List <String> f_list = get_files_list_in_afn_by_tr_id(arch_ids[i], db_conn);
					txt += "Список файлов:\r\n";
					for(int j = 0; j < f_list.Count; j++)
					{
						// With 150 files, names at indices 0 to 100 are written (101 names) and
						// then a line reporting the remaining 49.
						if(j> 100)
						{
							txt += "...а также ещё " + (f_list.Count-j).ToString() + " файлов...\r\n";
							break; //ограничиваем длину списка 100 фалами
						}

						txt += f_list[j] + "\r\n";
					} 
				}
			}
			
			txt += "\r\nВремя ожидания отправки превысило заданный таймаут (" + wait_min.ToString() + " мин.). Проверте активность адаптера СМЭВ Минкомсвязи.\r\n";
			    
			txt += "---------------------------------------------------------------------\r\n";
			txt += "* - под понятием 'исходящий архив' подразумевается файл конверта исходящего сообщения для отправки адаптером Минкомсвязи. \r\n";

			String message = "Уважаемый сотрудник банка, данное уведомление сформировано по результатам контроля отправки ЭС в рамках ЕНС,6952-у,311-П по СМЭВ.\r\n\r\n" +
				txt;
			message += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();
			//noter is off

			if(smtpc.noter_on == false)
			{ 
				#pragma warning disable 747 

				// With notifications switched off, the report text goes only to the system log as
				// a warning.
				new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, 
					"Обнаружены не отправленные сообщения по СМЭВ для адаптера Минкомсвязи", 
					txt).log();

				return;
			}

			//---отсылаем письмо------
			bool send_email_ok = false;
			// Declared outside the try so the failure branch after it can still queue the mail and
			// name the recipients.
			RCSendMail sl = null; //для постановки в очередь на отправку
			String _to_addr = ""; //для постановки в очередь на отправку
			try
			{

				System.Net.Mail.MailMessage message_obj = new System.Net.Mail.MailMessage();
				System.Net.Mail.SmtpClient sm_obj = new System.Net.Mail.SmtpClient();

				sm_obj.Port = smtpc.smtp_port;
				sm_obj.EnableSsl = smtpc.enable_ssl;
				sm_obj.Host = smtpc.smtp_host;
				sm_obj.Timeout = smtpc.time_out_ms;
				sm_obj.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;

	
				// A non-blank login selects explicit credentials; otherwise the process's default
				// credentials are used.
				if(smtpc.user_name_login.Trim() != "")
				{
					sm_obj.UseDefaultCredentials = false;
					sm_obj.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);	  

				}
				else
				{
					sm_obj.UseDefaultCredentials = true;
				}

				//определяем адрес DELIVERY_TO   
				_to_addr = smtpc.user_to;
				// The event's own address, when non-blank, overrides the configured recipient; the
				// subject below follows the same rule over a fixed default.
				if(to_addr.Trim() != "")
					_to_addr = to_addr;

				message_obj.From = new System.Net.Mail.MailAddress(smtpc.user_from);

				List <String> smtp_to_list = null;
				// Splits the address string into individual recipients, each added to the message.
				base_utils.extract_to_list(_to_addr, out smtp_to_list);

				for(int i=0; i< smtp_to_list.Count; i++) 
					message_obj.To.Add(new System.Net.Mail.MailAddress(smtp_to_list[i]));

				message_obj.Subject = "SVK_Client_notification";
				if(to_subj.Trim() != "")
					message_obj.Subject = to_subj;

				message_obj.Body = message;

				message_obj.BodyEncoding = System.Text.Encoding.UTF8;
				message_obj.SubjectEncoding = System.Text.Encoding.UTF8;
			
				String rep_email_body = "На адрес(а) " + _to_addr + 
					" направлено уведомление по результатам ожидания \"" + 
					RCWeNotify.WeTypeToStr(n_type) + "\"";

				//перемещаем в очередь на отправку, если не отправилось в данном потоке
				sl = new RCSendMail( message, to_subj, _to_addr, rep_email_body, name, smtpc);

				sm_obj.Send(message_obj);
				send_email_ok = true;
				
				sm_obj.Dispose();

				// Reached only after Send returns, so this log entry means the mail was handed to
				// the SMTP server.
				new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, rep_email_body, txt).log();
			}
			catch(SystemException exc)
			{
				// SystemException is matched first; any other exception falls to the next handler.
				new RexBaseException(exc);
			}
			catch(Exception e)
			{
				new RexBaseException(e.Message, e.Message, true, false);
			}
			
			// On any failure the prepared mail is put on the global queue for a later attempt, and
			// both the failure and the report are logged.
			if(!send_email_ok)
			{
				//перемещаем в очередь на отправку, если не отправилось в данном потоке
				RCSendMail.add_global_queue(sl);

				#pragma warning disable 747 

				new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, 
					"Ошибка отправки email уведомления '"+this.name+"' пользователю " + _to_addr, "").log();

				new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Обнаружены не отправленные сообщения по СМЭВ для адаптера Минкомсвязи", txt).log();
			}			
		}

//-------------------------------------------------------------------------------------
//определяем время формирования архива, уходящего на отправку
public static DateTime get_rex_send_arch_time(Int32 tr_file_id, PsDb db_conn)
		{
			// DateTime.MinValue means no row with a non-null crea_time_rex exists; inspect skips
			// such ids.
			DateTime rs_time = DateTime.MinValue;
			
			NpgsqlDataReader dr;
			db_conn.do_exec_query("SELECT crea_time_rex " +	
				"FROM  s_tr_files "+
				"WHERE tr_file_id = " + tr_file_id.ToString() + 
				" AND crea_time_rex IS NOT NULL ", out dr, true, true);

			if (dr.Read())
			{
				rs_time= (DateTime) dr["crea_time_rex"];
			}

			dr.Close();

			return rs_time;
		}

//-------------------------------------------------------------------------------
//отслеживаем факт существования файла для отправки
		protected bool is_cba_out_file_exists(String f_path, out bool was_error)
		{
			bool f_exists = false;
			was_error = false;

			try
			{
				f_exists = System.IO.File.Exists(f_path);

				// File.Exists also returns false when the path cannot be checked, so the folder is
				// tested too; a missing folder becomes an error rather than a sent file.
				if(!f_exists)
				{
					String dir_cba = System.IO.Path.GetDirectoryName (f_path);

					if(!System.IO.Directory.Exists(dir_cba))
						throw new SystemException("Папка хранения файлов конвертов на отправку - " + dir_cba + " - не доступна для проверки!");
				}
			}
			catch(Exception exc)
			{
				add_warn_exc(exc);
				// The caller skips the file when this flag is set, so an unreachable folder is
				// neither reported nor recorded.
				was_error = true;
			}
			
			return f_exists;
		}

//-------------------------------------------------------------------------------------
		public override string get_user_description ()
		{
			return "Данный тип контролируемого события проверяет отправку сообщения адаптером СМЭВ Минкомсвязи из папки ..\\integration\\files\\<NNNNNN>\\out (при отправке файл конверта перемещается в другую папку). В случае нахождения файла конверта в исходной папке более заданного интервала  времени - формируется уведомление о том, что сообщение небыло отправлено.";
		}


//-------------------------------------------------------------------------------------
		protected override void unpack_from_xml(string _xml_data)
		{
			XmlDocument xd_src = new XmlDocument();
			System.IO.StringReader sr = new System.IO.StringReader(_xml_data);		
			xd_src.Load(sr);

			// Only the first element with this tag is read; if none exists the current settings
			// are left as they are.
			XmlNode xn_parent = xd_src.GetElementsByTagName ("RCWeNotify440ENS_SmevWaitSend")[0]; 

			if(xn_parent == null)
				return;

			// Recipient and subject are cleared first, so settings saved without them reset
			// earlier values.
			to_addr = "";
			to_subj = "";

			for(int i = 0; i <  xn_parent.ChildNodes.Count; i++)
			{
				System.Xml.XmlElement xe;

				// Every child node is cast to XmlElement, matching the element-only layout written
				// by get_xml_val.
				xe = (System.Xml.XmlElement) xn_parent.ChildNodes[i];

				string text = xe.InnerText;

				if(xe.Name == "wait_min")
				{
					if(System.Int32.TryParse(text.Trim(), out this.wait_min) == false)
						this.wait_min = 10;
				}

				// Boolean.Parse accepts the True or False text written by get_xml_val; any other
				// text throws.
				if(xe.Name == "show_files_list")
					this.show_files_list =  Boolean.Parse(text.Trim());


				if(xe.Name == "to")
					to_addr = text;

				if(xe.Name == "subj")
					to_subj = text;

			}  
		}

//-------------------------------------------------------------------------------------
		public override string get_xml_val ()
		{
			// Writes the element names that unpack_from_xml reads; to and subj are written only
			// when non-blank and are escaped with str_to_xml.
			String rval = "<RCWeNotify440ENS_SmevWaitSend>\r\n";

			rval += "<wait_min>";
			rval += this.wait_min.ToString();
			rval += "</wait_min>\r\n";

			rval += "<show_files_list>";
			rval += this.show_files_list.ToString();
			rval += "</show_files_list>\r\n";

			if(to_addr.Trim() != "")
			{
				rval += "<to>";
				rval += xml_utils.str_to_xml(to_addr);
				rval += "</to>\r\n";
			}

			if(to_subj.Trim() != "")
			{
				rval += "<subj>";
				rval += xml_utils.str_to_xml(to_subj);
				rval += "</subj>\r\n";
			}

			rval += "</RCWeNotify440ENS_SmevWaitSend>\r\n";



			return rval;
		}


	}

}
