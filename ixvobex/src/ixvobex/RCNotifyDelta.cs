/*
 * Emails a notice when the send status of an outgoing message changes, and stores this notifier's
 * settings as XML. try_send_notify_out_msg_report builds a plain-text body from
 * RCP5OutMessageInfo. If RCSmtpNoterConfig has notifications switched on, it sends the body over
 * SMTP; if the send fails it logs a warning and passes the prepared RCSendMail to
 * RCSendMail.add_global_queue. get_xml_val and unpack_from_xml save and restore the sub-type, the
 * inherited recipient and subject overrides, and delay_period_min. Static helpers convert between
 * NOTIFY_DELTA_OUT_REPORT and its display text.
 */
using lkcb_workflow;
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Net.Mail;
using System.Text;
using System.Xml;

namespace ixvobex
{
	/// <summary>
	/// Класс уведомлений по событиям, связанным с подготовкой документов до передачи в Банк России
	/// </summary>
	class RCNotifyDelta : RCNotify
	{
		public RCNotifyDeltaType not_sub_type = RCNotifyDeltaType.NOTIFY_DELTA_OUT_REPORT;				// подтип уведомлений, одинаковые для всех по наличию событию

		/// <summary>
		/// The copy constructor copies this value, and it is saved to and read from XML; the
		/// default is 2.
		/// </summary>
		public int delay_period_min = 2;            //период с которого стартует отправка писем о событиях

		//---------------------------------------------------------------
		public RCNotifyDelta(string _name, int _id, RCNotifyDeltaType not_fns_type) :
				base(RCNotifyType.NOTIFY_TYPE_DELTA, false, _id, _name)
		{
			not_sub_type = not_fns_type;
		}

		//---------------------------------------------------------------
		public RCNotifyDelta(RCNotifyDelta _other) : base(_other)
		{
			not_sub_type = _other.not_sub_type;
			delay_period_min = _other.delay_period_min;
			
		}

		//---------------------------------------------------------------
		public override int get_tab_panel_index()
		{
			return 12;
		}

		//---------------------------------------------------------------
		public void try_send_notify_out_msg_report(RCSmtpNoterConfig smtpc, RCP5OutMessageInfo out_msg_info)
		{
			// формирование письма

			string mailbody = "Добрый день!" + "\r\n" +
				"Статус отправки в Личный Кабинет Банка России изменился на: " + out_msg_info.get_short_last_status_info() + "." + "\r\n\r\n";
				

			mailbody += "Данные отправляемого сообщения:" + "\r\n";
			mailbody += out_msg_info.get_tran_msg_info(4) + "\r\n";

			mailbody += "Данные отправляемого ЭС в составе сообщения:" + "\r\n";
			mailbody += out_msg_info.get_long_es_info(4) + "\r\n";

			mailbody += "Данные по статусу:" + "\r\n";
			mailbody += out_msg_info.get_full_last_status_info(4) + "\r\n";

			// The timestamp uses local time in the machine's default format.
			mailbody += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();

			if (smtpc.noter_on)
			{
				bool is_ok = false;

				RCSendMail mail_me = null;
				string val = "";
				try
				{
					MailMessage mailMessage = new MailMessage();

					SmtpClient smtpClient = new SmtpClient();

					smtpClient.Port = smtpc.smtp_port;
					smtpClient.EnableSsl = smtpc.enable_ssl;
					smtpClient.Host = smtpc.smtp_host;
					smtpClient.Timeout = smtpc.time_out_ms;
					smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
				
					// A non-blank login selects explicit credentials; a blank login falls back to
					// the process's default credentials.
					if (smtpc.user_name_login.Trim() != "")
					{
						smtpClient.UseDefaultCredentials = false;
						smtpClient.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
					}
					else
					{
						smtpClient.UseDefaultCredentials = true;
					}

					val = smtpc.user_to;

					// A non-blank to_addr on this notifier replaces the config's default
					// recipient, so one notifier can target its own addresses.
					if (to_addr.Trim() != "")
						val = to_addr;

					mailMessage.From = new MailAddress(smtpc.user_from);

					List<string> to_list = null;

					// The recipient string is split into separate addresses, and each one is added
					// through MailAddress. A malformed entry throws, so control goes to the catch
					// blocks and is_ok stays false.
					base_utils.extract_to_list(val, out to_list);

					for (int i = 0; i < to_list.Count; i++)
					{
						mailMessage.To.Add(new MailAddress(to_list[i]));
					}
					
					mailMessage.Subject = "SVK_Client_notification";
					
					if (to_subj.Trim() != "")
						mailMessage.Subject = to_subj;

					mailMessage.Body = mailbody;
					mailMessage.BodyEncoding = Encoding.UTF8;
					mailMessage.SubjectEncoding = Encoding.UTF8;

					string log_message = "На адрес(а) " + val + " направлено уведомление \"" + sub_type_to_str(not_sub_type) + "\" (Дельта-отчетность)";

					// The RCSendMail record is created before Send, so the failure branch has it
					// to queue. If an exception happens before this line, mail_me is still null.
					mail_me = new RCSendMail(mailbody, to_subj, val, log_message, name, smtpc);

					smtpClient.Send(mailMessage);
					// is_ok is set only after Send returns without throwing, so a timeout or SMTP
					// error reaches the queue-and-warn branch.
					is_ok = true;
					smtpClient.Dispose();

					new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, log_message, "").log();
				}
				catch (SystemException sex)
				{
					new RexBaseException(sex);
				}
				catch (Exception ex)
				{
					new RexBaseException(ex.Message, ex.Message, true, false);
				}

				if (!is_ok)
				{
					RCSendMail.add_global_queue(mail_me);

					new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "' пользователю " + val, "").log();
				}
			}
		}

		//---------------------------------------------------------------
		public override string get_xml_val()
		{
			string ret_val = "<RCNotifyDelta>" + "\r\n";

			ret_val += "<not_sub_type>";
			// The enum is stored as its integer value, and unpack_from_xml casts it back.
			ret_val += ((int)not_sub_type).ToString();
			ret_val += "</not_sub_type>" + "\r\n";

			// Blank overrides are left out of the XML, so on reload the existing to_addr and
			// to_subj stay as they are.
			if (to_addr.Trim() != "")
			{
				ret_val += "<to>";
				ret_val += xml_utils.str_to_xml(to_addr);
				ret_val += "</to>" + "\r\n";
			}
			
			if (to_subj.Trim() != "")
			{
				ret_val += "<subj>";
				ret_val += xml_utils.str_to_xml(to_subj);
				ret_val += "</subj>" + "\r\n";
			}

			ret_val += "<delay_period_min>";
			ret_val += delay_period_min.ToString();
			ret_val += "</delay_period_min>" + "\r\n";

			ret_val += "</RCNotifyDelta>" + "\r\n";

			return ret_val;
		}

		//---------------------------------------------------------------
		public override void unpack_from_xml(string _xml_data)
		{
			if (_xml_data == "aaaaaaaaa")
				return;

			XmlDocument xndoc = new XmlDocument();

			StringReader sr = new StringReader(_xml_data);
			xndoc.Load(sr);
			// If the input has no RCNotifyDelta element, the indexer returns null and the object
			// is left unchanged.
			XmlNode localn = xndoc.GetElementsByTagName("RCNotifyDelta")[0];
			if (localn == null)
				return;

			for (int i0 = 0; i0 < localn.ChildNodes.Count; i0++)
			{
				XmlElement el = (XmlElement)localn.ChildNodes[i0];
				string vstr = el.InnerText;
				// по наименованию нужного именно нам тэга...

				if (el.Name == "not_sub_type")
					not_sub_type = (RCNotifyDeltaType)int.Parse(vstr);

				if (el.Name == "to")
					to_addr = vstr;

				if (el.Name == "subj")
					to_subj = vstr;
	
				// If TryParse fails, its out parameter sets delay_period_min to 0. For example,
				// "abc" gives 0, while " 5 " gives 5 after Trim.
				if (el.Name == "delay_period_min")
					int.TryParse(vstr.Trim(), out delay_period_min);
				
			} // цикл по тэгам
		}

		//---------------------------------------------------------------
		public static string sub_type_to_str(RCNotifyDeltaType _nt)
		{
			// Any other value gives an empty string.
			if (_nt == RCNotifyDeltaType.NOTIFY_DELTA_OUT_REPORT)
				return "Отправка отчетности и изменение статуса";
			
			return "";
		}

		//---------------------------------------------------------------
		public static List<string> enum_all_sub_types_to_strlist()
		{
			List<string> ret_val = new List<string>();

			ret_val.Add(RCNotifyDelta.sub_type_to_str(RCNotifyDeltaType.NOTIFY_DELTA_OUT_REPORT));
			return ret_val;
		}

		//---------------------------------------------------------------
		public static RCNotifyDeltaType sub_type_from_str(string _st)
		{
			if (_st == sub_type_to_str(RCNotifyDeltaType.NOTIFY_DELTA_OUT_REPORT))
				return RCNotifyDeltaType.NOTIFY_DELTA_OUT_REPORT;

			// The result is NOTIFY_DELTA_OUT_REPORT for any input, including unmatched text.
			return RCNotifyDeltaType.NOTIFY_DELTA_OUT_REPORT;
		}

		
	} // class RCNotifyDelta
} // namespace
