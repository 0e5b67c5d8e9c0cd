/*
 * Holds the settings of FNS exchange notifications for the 440-П and 311-П regulations, plus a
 * notification that carries no settings. Each class writes its settings to an XML fragment in
 * get_xml_val and reads them back in unpack_from_xml, matching child elements by tag name.
 * RCNotifyFns440 also sends a once-a-day summary of incoming files. check_dayly_in_statistics
 * limits itself with a static timestamp, reads the rows for the previous work period from
 * PostgreSQL, and classifies each file name with check_440p_doc_type. It then passes the counts to
 * send_dayly_in_text, which builds a plain-text email and sends it through SmtpClient. Only a
 * successful send updates the event that later calls read to skip a day already reported.
 */
using System;
using System.Xml;
using System.IO;
using System.Collections.Generic;
using System.Net.Mail;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Npgsql;
using cb_workflow;



namespace ixvobex
{
	/// <summary>
	/// непосредственное управление функциональностью формирует диагностические и отчетные материалы
	/// по работ функций обмена с площадкой ФНС по регламентам 311 и 440 п
	/// </summary>
	public class RCNotifyFns440 : RCNotifyFnsBase311440
	{
		/// <summary>
		/// Fixes the notification type to NOTIFY_TYPE_FNS_440 and passes the sub type to the base
		/// unchanged.
		/// </summary>
		public RCNotifyFns440( string _name, int _id, RCNotifyFnsType not_fns_type)
			: base(RCNotifyType.NOTIFY_TYPE_FNS_440, _name, _id, not_fns_type)
		{
			/// корректность субтипа здесь не проверяется - это проверяется в RCNotifyFnsBase311440
		}

		/// <summary>
		/// Copy constructor; all copying happens in the base class.
		/// </summary>
		public RCNotifyFns440(RCNotifyFns440 _other)
			: base( _other)
		{}

		public override int get_tab_panel_index()
		{
			// Fixed value 4, the same index RCNotifyFns311 returns.
			return 4;
		}

		/// <summary>
		/// послать email суточное итоговое сообщение в текстовом варианте
		/// </summary>
		/// <param name="smtpc"></param>
		/// <param name="dt0"></param>
		/// <param name="dt1"></param>
		/// <param name="arch_count"></param>
		/// <param name="ed_count"></param>
		/// <param name="sd_count"></param>
		/// <param name="ed_count_non_arch"></param>
		/// <param name="sd_count_non_arch"></param>
		/// <param name="is_440"></param>
		/// <param name="is_ens"></param>
		/// <returns></returns>
		protected bool send_dayly_in_text(RCSmtpNoterConfig smtpc, DateTime dt0, DateTime dt1, int arch_count, int ed_count, int sd_count,
			int ed_count_non_arch, int sd_count_non_arch, bool is_440, bool is_ens)
		{
			// Stays false on every path that does not get past smtpClient.Send;
			// check_dayly_in_statistics logs and stores the daily event only when this returns
			// true.
			bool b_ok = false;
			// A disabled notifier returns false before the try block, so the warning at the end of
			// the method is not logged in this case.
			if (!smtpc.noter_on)
				return b_ok;

			// Report label from the two flags: both true gives "440-П,ЕНС", only is_ens gives
			// "ЕНС", and both false keeps the default "440-П".
			string str_tp = "440-П";
			if ((is_440 && is_ens)) str_tp = "440-П,ЕНС";
			else if (is_440) str_tp = "440-П";
			else if (is_ens) str_tp = "ЕНС";

			// Declared outside the try so that the failure warning below can still name the
			// recipients when an exception is thrown mid-way.
			string str_btst = "";
			try
			{
				MailMessage mmsg = new MailMessage();
				System.Net.Mail.SmtpClient smtpClient = new System.Net.Mail.SmtpClient();
				smtpClient.Port = smtpc.smtp_port;
				smtpClient.EnableSsl = smtpc.enable_ssl;
				smtpClient.Host = smtpc.smtp_host;
				smtpClient.Timeout = smtpc.time_out_ms;
				smtpClient.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
				// A non-blank login switches to explicit NetworkCredential; a blank login falls
				// back to the default credentials of the process.
				if (smtpc.user_name_login.Trim() != "")
				{
					smtpClient.UseDefaultCredentials = false;
					smtpClient.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
				}
				else
					smtpClient.UseDefaultCredentials = true;

				// A non-blank per-notification to_addr replaces the global user_to from the SMTP
				// config.
				str_btst = smtpc.user_to;
				if (this.to_addr.Trim() != "")
					str_btst = this.to_addr;
				
				mmsg.From = new MailAddress(smtpc.user_from);
				List<string> lst_buf_fmt = null;
				// The recipient string is split into a list and each entry becomes a MailAddress;
				// a malformed entry throws FormatException, which the SystemException handler
				// below catches.
				base_utils.extract_to_list(str_btst, out  lst_buf_fmt);
				for (int inx = 0; inx < lst_buf_fmt.Count; inx++)
					mmsg.To.Add(new MailAddress(lst_buf_fmt[inx]));

				// Fixed default subject, replaced by to_subj when that is not blank.
				mmsg.Subject = "SVK_Client_notification";
				if (this.to_subj.Trim() != "")
					mmsg.Subject = this.to_subj;

				string str_dt = "";
				string str_per = "";
				// Only calendar dates are compared: a range whose bounds fall on different days
				// prints as "период dd.MM.yyyy-dd.MM.yyyy", and a single day prints only its date.
				if(dt1.Date != dt0.Date)
					str_per = "период " + dt0.ToString("dd.MM.yyyy") + "-" + dt1.ToString("dd.MM.yyyy");
				else
					str_per = dt0.ToString("dd.MM.yyyy");

				str_dt += "\r\n";
				str_dt += "Итоговая статистика по обработке входящих сообщений по положению " + str_tp + " за " + str_per + ":\r\n";
				str_dt += "   принято архивных файлов ФНС - " + arch_count.ToString() + " шт.\r\n";
				// The archive line is always written; the document and service lines appear only
				// when at least one of the four counts is positive.
				if ((ed_count + sd_count + ed_count_non_arch + sd_count_non_arch) > 0)
				{
					// A nonzero outside-archive count adds an asterisk and a footnote; for example
					// ed_count 7 with ed_count_non_arch 2 prints "7* шт." followed by "из них 2".
					if(ed_count_non_arch > 0)
					{
						str_dt += "   принято электронных документов - " + ed_count.ToString() + "* шт.\r\n";
						str_dt += "      * - из них " + ed_count_non_arch.ToString() + " принято вне архивов ФНС.\r\n";
					}
					else
						str_dt += "   принято электронных документов - " + ed_count.ToString() + " шт.\r\n";

					if (sd_count_non_arch > 0)
					{
						str_dt += "   принято служебных сообщений - " + sd_count.ToString() + "* шт.\r\n";
						str_dt += "      * - из них " + sd_count_non_arch.ToString() + " принято вне архивов ФНС.\r\n";
					}
					else
						str_dt += "   принято служебных сообщений - " + sd_count.ToString() + " шт.\r\n";
				}
				// Footer with the local time of sending, formatted by the current culture.
				str_dt += "--------------------------------------------------------------------------------------\r\n"
					+ "Дата формирования уведомления: " + DateTime.Now.ToString();

				mmsg.Body = "Уважаемый сотрудник банка, данное уведомление сформировано по результатам приема сообщений ";
				mmsg.Body += "по регламенту " + str_tp + ":\r\n";
				mmsg.Body += str_dt;

				// The body and subject hold Cyrillic text, so both are encoded as UTF-8.
				mmsg.BodyEncoding = System.Text.Encoding.UTF8;
				mmsg.SubjectEncoding = System.Text.Encoding.UTF8;
				// The same text serves as the info log entry after a successful send.
				string ok_msg = "На адрес(а) " + str_btst + " направлено уведомление \"" + sub_type_to_str(this.not_sub_type) + "\"";
				RCSendMail sm = new RCSendMail(mmsg.Body, this.to_subj, str_btst, ok_msg, this.name, smtpc);
			
				// b_ok becomes true only once Send returns without throwing.
				smtpClient.Send(mmsg);
				b_ok = true;
				smtpClient.Dispose();

				// The success entry is logged as a user-type event; the failure entry below is
				// logged as a system-type event.
				REvent sev = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, ok_msg, "");
				sev.log();

			}
			catch (System.SystemException ex)
			{ RexBaseException bx = new RexBaseException(ex); }
			catch (System.Exception ex)
			{ RexBaseException bx = new RexBaseException(ex.Message, ex.Message, true, false); }

			// Reached both on an exception and on a normal run, but logs only when sending did not
			// succeed.
			if (!b_ok)
			{
				REvent sev = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
					"Ошибка отправки email уведомления '" + this.name + "' пользователю " + str_btst, "");
				sev.log();
			}

			return b_ok;
		}
		

		/// <summary>
		/// Classifies a file by its upper-cased name prefix: is_el_doc marks electronic documents
		/// and is_sluzhebn marks service messages; a name that matches no prefix leaves both false
		/// and is counted nowhere.
		/// </summary>
		protected void check_440p_doc_type(string file_name, out bool is_el_doc, out bool is_sluzhebn)
		{
			is_el_doc = false;
			is_sluzhebn = false;
			// Upper-casing makes the literal prefixes match case-insensitively; the prefixes
			// returned by FnsWorkFlow.Fns440TagTypeToPrefixStr are compared as returned.
			file_name = file_name.ToUpper();

			// Names shorter than three characters cannot hold a prefix, so both flags stay false.
			if (file_name.Length < 3)
				return;

			string str_pref = file_name.Substring(0, 3);
			// Stays empty for names of 3 to 5 characters, so the six-character tests below cannot
			// match them.
			string str_pref6 = "";
			if (file_name.Length >= 6)
				str_pref6 = file_name.Substring(0, 6);
			/// КВИТАН
			if (str_pref6 == "KWTFCB")
			{
				// The first else-if chain only sets the service flag and does not return, so the
				// later checks still run; for example "KWTFCB..." ends with is_sluzhebn true and
				// is_el_doc false.
				is_sluzhebn = true;
			}
			else if (str_pref6 == "IZVTUB")
			{
				is_sluzhebn = true;
			}
			else if (str_pref == "BZ1")
			{
				is_sluzhebn = true;
			}
			else if (str_pref == "PB1" || str_pref == "PB2")
			{
				is_sluzhebn = true;
			}
			else if (str_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_NOT__BUV))
			{	// "BUV";
				is_sluzhebn = true;
			}
			else if (str_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_NOT__DSB))
			{
				is_sluzhebn = true;
			}

			/// межбанковские документы
			if (str_pref == "BUB" || str_pref == "UBP" )
			{
				// Interbank prefixes BUB and UBP are also counted as service messages.
				is_sluzhebn = true;
				return;
			}

			/// электронные документы
			if (str_pref == "BVS" || str_pref == "BVD")
			{
				// From here on each matching prefix sets is_el_doc and returns at once, so only
				// the first match counts; for example "BVS..." gives is_el_doc true.
				is_el_doc = true;
				return;
			}
			// The remaining document prefixes come from the FnsWorkFlow tag mapping rather than
			// literals.
			if (str_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__UKO))
			{
				is_el_doc = true;
				return;
			}
			if (str_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__UNO))
			{
				is_el_doc = true;
				return;
			}
			if (str_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__UPO))
			{
				is_el_doc = true;
				return;
			}
			if (str_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__UDO))
			{
				is_el_doc = true;
				return;
			}
			if (str_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__UPD))
			{
				is_el_doc = true;
				return;
			}
			if (str_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__UPN))
			{
				is_el_doc = true;
				return;
			}
			if (str_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__UPM))
			{
				is_el_doc = true;
				return;
			}
			if (str_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__UPV))
			{
				is_el_doc = true;
				return;
			}
			if (str_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__RPS))
			{
				is_el_doc = true;
				return;
			}
			if (str_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__RPO))
			{
				is_el_doc = true;
				return;
			}
			if (str_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__ZSN))
			{
				is_el_doc = true;
				return;
			}
			if (str_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__ZSO))
			{
				is_el_doc = true;
				return;
			}
			if (str_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__ZSV))
			{
				is_el_doc = true;
				return;
			}
			if (str_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__ZSD))
			{
				is_el_doc = true;
				return;
			}
			if (str_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__ROO))
			{
				is_el_doc = true;
				return;
			}
			if (str_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__PNO))
			{
				is_el_doc = true;
				return;
			}
			if (str_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__PPD))
			{
				is_el_doc = true;
				return;
			}
			if (str_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__PKO))
			{	// "ПКО";
				is_el_doc = true;
				return;
			}
			if (str_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__APN))
			{
				is_el_doc = true;
				return;
			}
			if (str_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__APO))
			{
				is_el_doc = true;
				return;
			}
			if (str_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__APZ))
			{
				is_el_doc = true;
				return;
			}

			if (str_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__TRB))
			{
				is_el_doc = true;
				return;
			}
			if (str_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__TRG))
			{
				is_el_doc = true;
				return;
			}
			if (str_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__PPM))
			{
				is_el_doc = true;
				return;
			}
			if (str_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__PPV))
			{
				is_el_doc = true;
				return;
			}
			if (str_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__BNS))
			{
				is_el_doc = true;
				return;
			}
			if (str_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__BOS))
			{
				is_el_doc = true;
				return;
			}
			if (str_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__BNP))
			{
				is_el_doc = true;
				return;
			}
			if (str_pref == FnsWorkFlow.Fns440TagTypeToPrefixStr(EFnsTagDocType.FNS_TAG_440_DOC__UVNPDUS))
			{
				is_el_doc = true;
				return;
			}
		}

		
		/// <summary>
		/// Static, so the ten-minute spacing is shared by every RCNotifyFns440 instance in the
		/// process, not kept per object.
		/// </summary>
		protected static DateTime dt_last_call_check = DateTime.MinValue;
		/// <summary>
		/// Meant to be called repeatedly; it runs at most once per ten minutes, only on working
		/// days between 9:00 and 23:59, and only while no daily summary has been recorded for
		/// today.
		/// </summary>
		public void check_dayly_in_statistics( PsDb db_conn, RCSmtpNoterConfig smtpc)
		{
			// An inactive notification does not touch the timestamp or the database.
			if (!is_active)
				return;
			/// по расписанию, раз в 10 мин
			DateTime dt = DateTime.Now;

			// The first call stamps the time and continues; after that a call continues only if
			// more than ten minutes have passed. With a last stamp of 12:00, a call at 12:05
			// returns and a call at 12:11 runs and restamps.
			if (dt_last_call_check != DateTime.MinValue)
			{
				if ((dt - dt_last_call_check).TotalMinutes > 10)
					dt_last_call_check = dt;
				else
					return;
			}
			else
				dt_last_call_check = dt;

			// The stamp is already updated, so a call stopped by the holiday or hour checks still
			// uses up its ten-minute slot.
			RCWorkCalendar cal = TrGlobal.get_work_calendar();
			if (cal.is_holiday(dt))
				return;

			// Hours 9 to 23 pass, so 08:59 returns and 23:30 continues.
			if (dt.Hour < 9 || dt.Hour > 23)
				return;

			bool b_err_load = false;
			// Reads the last time of the daily-summary event, the same key that a successful send
			// updates at the end of this method.
			DateTime dt_we_last = RCWeNotify.get_last_event_time_by_int_key(EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_440_IN_DAYLY, db_conn, out b_err_load);
			// Если суточный итог уже отправлен, то возврат			
			if (dt_we_last.Date == dt.Date)
				return;

			DateTime dt_prev_work_day = DateTime.MinValue;
			DateTime dt_prev_work_day_or_holyday = DateTime.MinValue;
			// The calendar supplies the bounds of the reporting period; a missing second bound
			// (MinValue) shrinks the period to the previous work day alone.
			cal.prev_work_day_and_holydays(DateTime.Now.Date, out dt_prev_work_day, out dt_prev_work_day_or_holyday);
			if (dt_prev_work_day_or_holyday == DateTime.MinValue)
				dt_prev_work_day_or_holyday = dt_prev_work_day;

			/// если сегодня рабочий, но предыдущий за периодом был выходным, то предъыдущий рабочий
			NpgsqlDataReader reader = null;
			// Selects incoming files of the 440 volume whose creation date falls within the
			// period, inclusive; the dates and enum values are written into the SQL text directly.
			db_conn.do_exec_query(
				"SELECT file_id, dt_create, f_short_name, is_smev, str_doc_req, doc_internal_type" +
				",  io_type, volume_id, fns_tag_id, tr_short_name, att_short_name, _tr_file_id, is_virtual, is_absolete, is_smev, is_ens " +
				" FROM s_fns_files WHERE date(dt_create) >= " + sql_utils.DateTime_ToSqlDateStr(dt_prev_work_day, true)
				+ " AND date(dt_create) <=" + sql_utils.DateTime_ToSqlDateStr(dt_prev_work_day_or_holyday, true)
				+ " AND  io_type = B'" + (int)EDocIOType.DOC_IN + "' AND volume_id = " + (int)EFnsVolumeType.FNS_VOLUME_440
				+ " ORDER BY _tr_file_id, file_id "
				, out reader, true, true);

			/// к-во прочитанных файлов 440п в разных архивах - _tr_file_id на 1 значение мб повторти, тогда не считается
			List<int> lst_arch = new List<int>();
			// Counters for documents and service messages, each with a subset counted only for
			// rows whose _tr_file_id is null.
			int n_stat_all_doc = 0;
			int n_stat_all_doc_out_of_arch = 0;
			int n_stat_all_sluzh = 0;
			int n_stat_all_sluzh_out_of_arch = 0;

			// Which regulations appeared in the period, based on the is_smev column; these choose
			// the report label.
			bool isx440 = false;
			bool isxsmev = false;

			while (reader.Read())
			{
				// A row with a non-null _tr_file_id adds that id to lst_arch once and clears
				// b_from_arch, so the out_of_arch counters count only rows with a null
				// _tr_file_id. For example, ids 5, 5, 7 and null give lst_arch {5, 7} (count 2)
				// and one row in the out_of_arch counters.
				bool b_from_arch = true;
				if (reader["_tr_file_id"] != System.DBNull.Value)
				{
					int n_arch = (int)reader["_tr_file_id"];
					if (!lst_arch.Contains(n_arch))
						lst_arch.Add(n_arch);
					b_from_arch = false;
				}
				string file_name = reader["f_short_name"] as string;
				bool is_el_doc = false;
				bool is_sluzebn = false;
				check_440p_doc_type(file_name, out is_el_doc, out is_sluzebn);
				if (is_el_doc)
				{
					n_stat_all_doc++;
					if (b_from_arch)
						n_stat_all_doc_out_of_arch++;
				}
				if (is_sluzebn)
				{
					n_stat_all_sluzh++;
					if (b_from_arch)
						n_stat_all_sluzh_out_of_arch++;
				}

				// An is_smev value of true sets the flag that is passed as is_ens; any other row
				// sets the 440 flag.
				if ((bool)reader["is_smev"])
					isxsmev = true;
				else
					isx440 = true;
			}
			// The reader is closed before the mail is sent; db_conn is used again afterwards to
			// record the event.
			reader.Close();

			// The mail is sent even when no rows matched: then every count is zero, both flags are
			// false, and the report is labelled "440-П" with zero archives.
			if(this.send_dayly_in_text(smtpc, dt_prev_work_day, dt_prev_work_day_or_holyday,
				lst_arch.Count, n_stat_all_doc, n_stat_all_sluzh, n_stat_all_doc_out_of_arch, n_stat_all_sluzh_out_of_arch,
				isx440, isxsmev))
			{
				REvent sev = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM,
					"Отправлено суточное итоговое уведомление по 440-П входящим", "");
				sev.log();

				// Recorded only after a successful send, so a failed send is retried in the next
				// ten-minute slot on the same day.
				RCWeNotify.update_we_event_by_int_key(EnWeElType.EN_WE_EL_TYPE_RCOLL_INTERNAL_CHECK_440_IN_DAYLY, true, db_conn);
			}
		}

		/// <summary>
		/// формируем xml описание параметров получения параметров уведомления
		/// </summary>
		/// <returns></returns>
		public override string get_xml_val()
		{
			// The root tag must match the name that unpack_from_xml looks for.
			string str_val = "<RCNotifyFns440>\r\n";
			{
				str_val += "<not_sub_type>";
				str_val += ((int)(not_sub_type)).ToString();
				str_val += "</not_sub_type>\r\n";
			}
			{
				// to and subj are written only when not blank and are escaped with
				// xml_utils.str_to_xml; other fields are always written.
				if (this.to_addr.Trim() != "")
				{
					str_val += "<to>";
					str_val += xml_utils.str_to_xml(this.to_addr);
					str_val += "</to>\r\n";
				}
			}
			{
				if (this.to_subj.Trim() != "")
				{
					str_val += "<subj>";
					str_val += xml_utils.str_to_xml(this.to_subj);
					str_val += "</subj>\r\n";
				}
			}
			/// статистика ежедневная
			/// период времени в минутах, котрый необходимо выдержать после окончания формирования сообщения
			/// и до формирования управляющего сообщения
			{
				str_val += "<stat_wait_period_min>";
				str_val += this.stat_wait_period_min.ToString();
				str_val += "</stat_wait_period_min>\r\n";
			}
			/// задержка в минутах между временем формирования сообщения,
			/// относящегося к сообщению и временем формирования сообщения о статистике ответов
			{
				// Written under the tag "stat_delay", which is the name unpack_from_xml reads into
				// stat_delay_min.
				str_val += "<stat_delay>";
				str_val += this.stat_delay_min.ToString();
				str_val += "</stat_delay>\r\n";
			}
			/// флаг сигнализирует блокировку создания kvit_cb файла сущности 440-П для исходящих
			/// ответник в 440-П ставит kvit_cb для каждого kvot_po.xml, это делается по умолчанию
			{
				str_val += "<supress_kvit_cb_for_incoming>";
				// bool.ToString gives "True" or "False"; lower-casing matches the "true"
				// comparison in unpack_from_xml.
				str_val += supress_kvit_cb_for_incoming.ToString().ToLower();
				str_val += "</supress_kvit_cb_for_incoming>\r\n";
			}
			/// флаг сигнализирует необходимость формирования списока файлов соимой сущности 440-П в уведомлении
			{
				str_val += "<show_file_list>";
				str_val += this.show_file_list.ToString().ToLower();
				str_val += "</show_file_list>\r\n";
			}

			str_val += "</RCNotifyFns440>\r\n";
			return str_val;
		}

		/// <summary>
		/// распаковка значчимыхпо типу данных
		/// </summary>
		/// <param name="_xml_data"></param>
		public override void unpack_from_xml(string _xml_data)
		{
			// по умолчанию инициализации строк идентичны update_in_db(PsDb db, int _id)
			supress_kvit_cb_for_incoming = false;
			// Defaults applied before parsing; stat_wait_period_min, show_file_list, to_addr and
			// to_subj are not reset here and keep their earlier values when their tags are absent.
			stat_delay_min = 5;
			not_sub_type = (RCNotifyFnsType)RCNotifyFnsType.NOTIFY_FNS_440_OUT_ERR;

			// The marker value means there is nothing to parse, so the defaults above remain.
			if (_xml_data == RCNotify.NONEED_REGET_XML_DATA)
				return;

			XmlDocument doc = new XmlDocument();
			StringReader sr = new StringReader(_xml_data);
			doc.Load(sr);
			// Only the first RCNotifyFns440 element is read; if there is none, the defaults
			// remain.
			XmlNodeList nodes = doc.GetElementsByTagName("RCNotifyFns440");
			XmlNode node = nodes[0];
			if (node == null)
				return;

			for (int inx = 0; inx < node.ChildNodes.Count; inx++)
			{
				// Every child is cast to XmlElement and matched by name; unknown tags are ignored.
				// A non-numeric value makes int.Parse throw, leaving the fields parsed before it
				// already set.
				XmlElement elem = (XmlElement)node.ChildNodes[inx];
				string str_val = elem.InnerText;
				if (elem.Name == "not_sub_type")
					not_sub_type = (RCNotifyFnsType)int.Parse(str_val);

				if (elem.Name == "to")
					this.to_addr = str_val;
				if (elem.Name == "subj")
					this.to_subj = str_val;

				if (elem.Name == "stat_delay")
					stat_delay_min = int.Parse(str_val.Trim());
				if (elem.Name == "stat_wait_period_min")
					stat_wait_period_min = int.Parse(str_val.Trim());
				// Flags can only be turned on; any text other than "true" in any case leaves them
				// as they were.
				if (elem.Name == "supress_kvit_cb_for_incoming" && str_val.ToLower() == "true")
					supress_kvit_cb_for_incoming = true;
				if (elem.Name == "show_file_list" && str_val.ToLower() == "true")
					show_file_list = true;
			}

			// Keeps the wait period at least as long as the delay; for example delay 5 and wait 3
			// become wait 15, while equal values stay unchanged.
			if (stat_wait_period_min < stat_delay_min)
				stat_wait_period_min = stat_delay_min + 10;
		}
	}

	/// <summary>
	/// непосредственное управление функциональностью формирует диагностические и отчетные материалы
	/// по работ функций обмена с площадкой ФНС по регламентам 311
	/// </summary>
	public class RCNotifyFns311 : RCNotifyFnsBase311440
	{
		/// <summary>
		/// Same as the 440 constructor but with NOTIFY_TYPE_FNS_311.
		/// </summary>
		public RCNotifyFns311(string _name, int _id, RCNotifyFnsType not_fns_type)
			: base(RCNotifyType.NOTIFY_TYPE_FNS_311, _name, _id, not_fns_type)
		{
			///корректность субтипа здесь не проверяется - это проверяется в RCNotifyFnsBase311440
		}

		public RCNotifyFns311(RCNotifyFns311 _other)
			: base( _other)
		{}

		public override int get_tab_panel_index()
		{
			// Same panel index as RCNotifyFns440.
			return 4;
		}

		/// <summary>
		/// формируем xml описание параметров получения параметров уведомления
		/// </summary>
		/// <returns></returns>
		public override string get_xml_val()
		{
			// Same tags as the 440 version in a different order; order does not matter because
			// unpack_from_xml matches by tag name.
			string str_val = "<RCNotifyFns311>\r\n";
			{
				str_val += "<not_sub_type>";
				str_val += ((int)(not_sub_type)).ToString();
				str_val += "</not_sub_type>\r\n";
			}

			{
				if (this.to_addr.Trim() != "")
				{
					str_val += "<to>";
					str_val += xml_utils.str_to_xml(this.to_addr);
					str_val += "</to>\r\n";
				}
			}
			{
				if (this.to_subj.Trim() != "")
				{
					str_val += "<subj>";
					str_val += xml_utils.str_to_xml(this.to_subj);
					str_val += "</subj>\r\n";
				}
			}
			/// флаг сигнализирует блокировку создания kvit_cb файла на объект в 311-п при его входящем чтении
			{
				str_val += "<supress_kvit_cb_for_incoming>";
				str_val += supress_kvit_cb_for_incoming.ToString().ToLower();
				str_val += "</supress_kvit_cb_for_incoming>\r\n";
			}
			/// флаг сигнализирует необходимость формирования списока файлов соимой сущности 311-П в уведомлении
			{
				str_val += "<show_file_list>";
				str_val += this.show_file_list.ToString().ToLower();
				str_val += "</show_file_list>\r\n";
			}
			/// задержка в минутах между временем формирования сообщения,
			/// относящегося к сообщению и временем формирования сообщения о статистике ответов
			{
				str_val += "<stat_delay>";
				str_val += this.stat_delay_min.ToString();
				str_val += "</stat_delay>\r\n";
			}
			/// период времени в минутах, котрый необходимо выдержать после окончания формирования сообщения
			/// и до формирования управляющего сообщения
			{
				str_val += "<stat_wait_period_min>";
				str_val += this.stat_wait_period_min.ToString();
				str_val += "</stat_wait_period_min>\r\n";
			}

			str_val += "</RCNotifyFns311>\r\n";
			return str_val;
		}

		/// <summary>
		/// распаковка значчимых по типу данных
		/// </summary>
		/// <param name="_xml_data"></param>
		public override void unpack_from_xml(string _xml_data)
		{
			// по умолчанию инициализации строк идентичны update_in_db(PsDb db, int _id)
			supress_kvit_cb_for_incoming = false;
			// Uses the same default sub type as the 440 class; unlike that class it neither resets
			// stat_delay_min nor adjusts the wait period against the delay.
			not_sub_type = (RCNotifyFnsType)RCNotifyFnsType.NOTIFY_FNS_440_OUT_ERR;

			if (_xml_data == RCNotify.NONEED_REGET_XML_DATA)
				return;

			XmlDocument doc = new XmlDocument();
			StringReader sr = new StringReader(_xml_data);
			doc.Load(sr);
			XmlNodeList nodes = doc.GetElementsByTagName("RCNotifyFns311");
			// Only the first RCNotifyFns311 element is read; if there is none, the defaults
			// remain.
			XmlNode node = nodes[0];
			if (node == null)
				return;

			for(int inx = 0; inx < node.ChildNodes.Count; inx++)
			{
				// Same parsing rules as the 440 version: each child must be an element, and
				// int.Parse throws on non-numeric text.
				XmlElement elem = (XmlElement)node.ChildNodes[inx];
				string str_val = elem.InnerText;
				if(elem.Name == "not_sub_type")
					not_sub_type = (RCNotifyFnsType)int.Parse(str_val);

				if (elem.Name == "to")
					to_addr = str_val;
				if (elem.Name == "subj")
					to_subj = str_val;
				if (elem.Name == "stat_wait_period_min")
					stat_wait_period_min = int.Parse(str_val.Trim());
				if (elem.Name == "stat_delay")
					stat_delay_min = int.Parse(str_val.Trim());

				if (elem.Name == "supress_kvit_cb_for_incoming" && str_val.ToLower() == "true")
					supress_kvit_cb_for_incoming = true;
				if (elem.Name == "show_file_list" && str_val.ToLower() == "true")
					show_file_list = true;
			}
		}
	}

	/// <summary>
	///  информирует об отсутствии документов в полуфаб. по текущему выполняемому процессу обменоа
	/// </summary>
	public class RCNotifyErrPeriodMiss : RCNotify
	{
		/// <summary>
		/// The base receives a fixed true flag and no sub type; this notification has no settings
		/// of its own.
		/// </summary>
		public RCNotifyErrPeriodMiss(string _name, int _id)
			: base(RCNotifyType.NOTIFY_TYPE_ERR_PERIOD_MISS, true, _id, _name)
		{}

		public RCNotifyErrPeriodMiss(RCNotifyErrPeriodMiss _other)
			: base(_other)
		{}

		/// <summary>
		/// распаковка значчимых по типу данных
		/// </summary>
		/// <param name="_xml_data"></param>
		public override void unpack_from_xml(string _xml_data)
		{
			// Nothing to restore, because get_xml_val never stores settings.
			return;
		}
		/// <summary>
		/// формируем xml описание параметров получения параметров и занесения в базу
		/// </summary>
		/// <returns></returns>
		public override string get_xml_val()
		{
			// Returns the marker that unpack_from_xml in the 440 and 311 classes treats as having
			// nothing to parse.
			return RCNotify.NONEED_REGET_XML_DATA;
		}
	}


}
