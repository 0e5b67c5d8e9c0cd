/*
 * Builds plain-text email notifications for one document flow and sends them over SMTP. Each
 * instance serializes to a small XML fragment with get_xml_val and is restored with
 * unpack_from_xml; the fragment holds optional recipient and subject overrides and a sub-type.
 * Static helpers convert the sub-type to and from fixed labels. The sub-type feeds only the
 * default subject and the XML; the send_on_ methods never read it. Every send_on_ method writes
 * its own body, then runs the same steps: pick recipients and subject, send, log, and on any
 * failure hand the prepared message to RCSendMail.add_global_queue.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using cb_workflow;

using System.Net;
using System.Net.Mail;

namespace ixvobex
{
	//events notifications
	public class RCNotifyFns211 : RCNotify
	{
		/// <summary>
		/// Defaults to NOTIFY_FNS_211_IN_INFO, the same value sub_type_from_str falls back to for
		/// labels it does not recognise. The constructors overwrite it, and so does unpack_from_xml
		/// when a not_sub_type element is present.
		/// </summary>
		public RCNotifyFns211Type not_sub_type = RCNotifyFns211Type.NOTIFY_FNS_211_IN_INFO;

		/// <summary>
		/// Passes the fixed base type NOTIFY_TYPE_FNS_211, the literal false, _id and _name to
		/// RCNotify, then records the chosen sub-type.
		/// </summary>
		public RCNotifyFns211(string _name, Int32 _id, RCNotifyFns211Type _not_sub_type) : 
			base(RCNotifyType.NOTIFY_TYPE_FNS_211, false, _id, _name)
		{
			not_sub_type = _not_sub_type;
		}

		/// <summary>
		/// Copy constructor: RCNotify copies the shared fields, and the sub-type is copied here.
		/// Because it is an enum value, the copy shares nothing with _other through this field.
		/// </summary>
		public RCNotifyFns211(RCNotifyFns211 _other) : base(_other)
		{
			not_sub_type = _other.not_sub_type;
		}

		/// <summary>
		/// Always returns the constant 19, whatever the sub-type is.
		/// </summary>
		public override int get_tab_panel_index()
		{
			return 19;
		}

		/// <summary>
		/// Fixed flow label. It starts get_default_subject and is quoted in the opening line of
		/// every email body built below.
		/// </summary>
		public string get_flow_name()
		{
			return "ФНС ЕД-1-14/68@ (СМЭВ)";
		}

		/// <summary>
		/// The to and subj elements are written only when their value is not blank after trimming,
		/// and their text passes through xml_utils.str_to_xml. not_sub_type is always written, as
		/// the enum's integer value. Example: to_addr set, to_subj only spaces, and a sub-type
		/// whose value is 2 give a to element, no subj element, and
		/// &lt;not_sub_type&gt;2&lt;/not_sub_type&gt;.
		/// </summary>
		public override string get_xml_val()
		{
			string res = "<RCNotifyFns211>\r\n";

			if (to_addr.Trim() != "")
			{
				res += "<to>";
				res += xml_utils.str_to_xml(to_addr);
				res += "</to>\r\n";
			}

			if (to_subj.Trim() != "")
			{
				res += "<subj>";
				res += xml_utils.str_to_xml(to_subj);
				res += "</subj>\r\n";
			}

			res += "<not_sub_type>";
			res += ((int)not_sub_type).ToString();
			// No line break follows this tag, so the closing root tag lands on the same line.
			// unpack_from_xml parses it the same way either way.
			res += "</not_sub_type>";

			res += "</RCNotifyFns211>\r\n";

			return res;
		}

		/// <summary>
		/// Maps each of the four known sub-types to its display label; any other value gives the
		/// empty string. Such a value can come from the unchecked cast in unpack_from_xml.
		/// sub_type_from_str matches against these same labels, so editing a label also changes
		/// which text it recognises.
		/// </summary>
		public static string sub_type_to_str(RCNotifyFns211Type _nt)
		{
			if (_nt == RCNotifyFns211Type.NOTIFY_FNS_211_IN_ERR)
				return "Ошибка обработки входящих ответов";
			if (_nt == RCNotifyFns211Type.NOTIFY_FNS_211_OUT_ERR)
				return "Ошибка отправки исходящих запросов";
			if (_nt == RCNotifyFns211Type.NOTIFY_FNS_211_IN_INFO)
				return "Прием новых ответов";
			if (_nt == RCNotifyFns211Type.NOTIFY_FNS_211_OUT_INFO)
				return "Формирование и отправка запроса";

			return "";
		}

		/// <summary>
		/// Lists the labels in the order IN_ERR, IN_INFO, OUT_ERR, OUT_INFO. This order is set here
		/// and is not the order in which sub_type_to_str tests the values.
		/// </summary>
		public static List<string> enum_all_sub_types_to_strlist()
		{
			List<string> ar = new List<string>();

			ar.Add(sub_type_to_str(RCNotifyFns211Type.NOTIFY_FNS_211_IN_ERR));
			ar.Add(sub_type_to_str(RCNotifyFns211Type.NOTIFY_FNS_211_IN_INFO));
			ar.Add(sub_type_to_str(RCNotifyFns211Type.NOTIFY_FNS_211_OUT_ERR));
			ar.Add(sub_type_to_str(RCNotifyFns211Type.NOTIFY_FNS_211_OUT_INFO));

			return ar;
		}

		/// <summary>
		/// Inverse of sub_type_to_str, using exact, case-sensitive comparison. Any unmatched input
		/// falls back to NOTIFY_FNS_211_IN_INFO, so this never throws. That includes null, the
		/// empty string and a label with extra spaces.
		/// </summary>
		public static RCNotifyFns211Type sub_type_from_str(string _st)
		{
			if (_st == sub_type_to_str(RCNotifyFns211Type.NOTIFY_FNS_211_IN_ERR))
				return RCNotifyFns211Type.NOTIFY_FNS_211_IN_ERR;
			if (_st == sub_type_to_str(RCNotifyFns211Type.NOTIFY_FNS_211_IN_INFO))
				return RCNotifyFns211Type.NOTIFY_FNS_211_IN_INFO;
			if (_st == sub_type_to_str(RCNotifyFns211Type.NOTIFY_FNS_211_OUT_ERR))
				return RCNotifyFns211Type.NOTIFY_FNS_211_OUT_ERR;
			if (_st == sub_type_to_str(RCNotifyFns211Type.NOTIFY_FNS_211_OUT_INFO))
				return RCNotifyFns211Type.NOTIFY_FNS_211_OUT_INFO;

			return RCNotifyFns211Type.NOTIFY_FNS_211_IN_INFO;
		}

		/// <summary>
		/// Flow label, a space, then the sub-type label. For a sub-type with no label the result
		/// ends in that trailing space.
		/// </summary>
		public override string get_default_subject()
		{
			return "ФНС ЕД-1-14/68@ (СМЭВ) " + sub_type_to_str(not_sub_type);
		}

		/// <summary>
		/// Reads back what get_xml_val writes. Fields whose elements are absent keep the values
		/// they had before the call.
		/// </summary>
		public override void unpack_from_xml(string _xml_data)
		{
			// Input exactly equal to this literal skips parsing and leaves every field unchanged.
			if (_xml_data == "aaaaaaaaa")
				return;

			XmlDocument doc = new XmlDocument();
			// With no resolver, the parser does not fetch external DTDs or entities that the input
			// refers to.
			doc.XmlResolver = null;
			System.IO.StringReader sr = new System.IO.StringReader(_xml_data);
			// Load throws XmlException on malformed input. Nothing here catches it, so the
			// exception reaches the caller with the fields untouched.
			doc.Load(sr);

			// The indexer yields null when no such element exists, and the next check turns that
			// into a silent return. Only the first match is read.
			XmlNode main_node = doc.GetElementsByTagName("RCNotifyFns211")[0];

			if (main_node == null)
				return;

			for (int i = 0; i < main_node.ChildNodes.Count; i++)
			{
				// Each child is taken as an XmlElement, matching the element-only content that
				// get_xml_val produces.
				XmlElement child_el = (XmlElement)main_node.ChildNodes[i];

				string cval = child_el.InnerText;

				// Unknown element names are ignored. If a name repeats, the last occurrence wins.
				if (child_el.Name == "to")
					to_addr = cval;
				if (child_el.Name == "subj")
					to_subj = cval;
				// int.Parse throws on non-numeric text. The cast accepts any integer, including
				// one that sub_type_to_str has no label for.
				if (child_el.Name == "not_sub_type")
					not_sub_type = (RCNotifyFns211Type)int.Parse(cval);

			}
		}

		//сообщение по результатам отправки автоматом в момент запуска процесса
		public void send_on_out_request_sent(RCSmtpNoterConfig smtpc, List<Es211pOutSmevReq> out_requests)
		{
			//этого и быть не должно, так как нет информации о результатах отправки
			if (out_requests.Count == 0)
				return;

			// Reports every sent request in one email. The empty-list check above runs before this
			// one, and a disabled notifier sends nothing and queues nothing.
			if (smtpc.noter_on == false)
				return;

			// Becomes true only after Send returns. Any exception in the try block leaves it
			// false, which routes the message to the queue at the end.
			bool sended = false;

			string text = "";
			text += "      Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки на отправки новых запросов по потоку \"" + get_flow_name() + "\":\r\n";

			// The loop counts from 1 for display, hence the i - 1 index. With two requests the
			// body lists "1) " and "2) ", each followed by a separator line and a blank line.
			for (int i = 1; i <= out_requests.Count; ++i)
			{
				text += "    " + i.ToString() + ") " + out_requests[i - 1].get_full_es_info() + "\r\n";
				text += "===========================================================================\r\n";
				text += "\r\n";
			}

			// DateTime.Now is local time, formatted with the current culture.
			text += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();

			RCSendMail send_obj = null;
			string to_send = "";
			try
			{
				MailMessage mail = new MailMessage();
				// A new client is built from the config on every call, so nothing carries over
				// between notifications.
				SmtpClient smclient = new SmtpClient();

				smclient.Port = smtpc.smtp_port;
				smclient.EnableSsl = smtpc.enable_ssl;
				smclient.Host = smtpc.smtp_host;
				smclient.Timeout = smtpc.time_out_ms;
				smclient.DeliveryMethod = SmtpDeliveryMethod.Network;

				// A non-blank login switches to explicit credentials. Otherwise the client sends
				// the default credentials of the running process.
				if (smtpc.user_name_login.Trim() != "")
				{
					smclient.UseDefaultCredentials = false;
					smclient.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
				}
				else
				{
					smclient.UseDefaultCredentials = true;
				}

				// A non-blank to_addr replaces the configured user_to entirely; it does not add to
				// it.
				to_send = smtpc.user_to;
				if (to_addr.Trim() != "")
					to_send = to_addr;

				// MailAddress throws FormatException on a malformed address. This step runs before
				// send_obj is assigned, so in that case the value later given to add_global_queue
				// is null.
				mail.From = new MailAddress(smtpc.user_from);

				List<string> list = null;
				// base_utils.extract_to_list splits the recipient string. Every entry must parse
				// as a MailAddress, or the whole send goes to the catch block.
				base_utils.extract_to_list(to_send, out list);

				for (int i = 0; i < list.Count; i++)
				{
					mail.To.Add(new MailAddress(list[i]));
				}

				// This fixed subject applies unless to_subj is non-blank. get_default_subject is
				// not used here.
				mail.Subject = "SVK_Client_notification";
				if (to_subj.Trim() != "")
					mail.Subject = to_subj;
				mail.Body = text;

				// UTF-8 is set for both body and subject because the texts are Cyrillic.
				mail.BodyEncoding = Encoding.UTF8;
				mail.SubjectEncoding = Encoding.UTF8;

				string state_str = "На адрес(а) " + to_send + " направлено уведомление \"" + this.name + "\"";

				// Built before Send so that a failed delivery already has a ready object for the
				// queue. It carries to_subj as given, not the mail.Subject chosen above.
				send_obj = new RCSendMail(text, to_subj, to_send, state_str, this.name, smtpc);

				smclient.Send(mail);
				sended = true;

				smclient.Dispose();

				// Success goes to the user log, with the recipients and the notification name.
				new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER,
					state_str, "").log();
			}
			catch (Exception ex)
			{
				// Failures are logged as system warnings with the recipient string and the
				// exception message. The exception is not rethrown, so callers never see send
				// errors.
				new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
					"Ошибка отправки email уведомления '" + this.name + "'",
					"Ошибка отправки email уведомления '" + this.name +
					"' пользователю " + to_send + "\r\n" + ex.Message)
					.log();
			}

			if (!sended)
			{
				RCSendMail.add_global_queue(send_obj);
			}

			return;
		}

		//сообщение по результатам операции автоматом
		public void send_on_out_exception_error(RCSmtpNoterConfig smtpc, Exception e1)
		{
			// No emptiness check applies here. e1 is dereferenced without a test, so callers must
			// pass a non-null exception.
			if (smtpc.noter_on == false)
				return;

			bool sended = false;

			string text = "";
			text += "      Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки на отправку новых запросов по потоку \"" + get_flow_name() + "\".\r\n";

			text += "      При обработке файлов возникла ошибка: \r\n";

			text += "Текст исключения: " + e1.Message + "\r\n";
			// ToString includes the type, message, inner exceptions and stack trace, so the
			// message from the line above appears twice in the body.
			text += "Полные данные об исключении: " + e1.ToString() + "\r\n";

			text += "===========================================================================\r\n";

			text += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();

			RCSendMail send_obj = null;
			string to_send = "";
			try
			{
				// From here on the transport setup, recipient and subject choice, logging and
				// queueing follow send_on_out_request_sent step for step.
				MailMessage mail = new MailMessage();
				SmtpClient smclient = new SmtpClient();

				smclient.Port = smtpc.smtp_port;
				smclient.EnableSsl = smtpc.enable_ssl;
				smclient.Host = smtpc.smtp_host;
				smclient.Timeout = smtpc.time_out_ms;
				smclient.DeliveryMethod = SmtpDeliveryMethod.Network;

				if (smtpc.user_name_login.Trim() != "")
				{
					smclient.UseDefaultCredentials = false;
					smclient.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
				}
				else
				{
					smclient.UseDefaultCredentials = true;
				}

				to_send = smtpc.user_to;
				if (to_addr.Trim() != "")
					to_send = to_addr;

				mail.From = new MailAddress(smtpc.user_from);

				List<string> list = null;
				base_utils.extract_to_list(to_send, out list);

				for (int i = 0; i < list.Count; i++)
				{
					mail.To.Add(new MailAddress(list[i]));
				}

				mail.Subject = "SVK_Client_notification";
				if (to_subj.Trim() != "")
					mail.Subject = to_subj;
				mail.Body = text;

				mail.BodyEncoding = Encoding.UTF8;
				mail.SubjectEncoding = Encoding.UTF8;

				string state_str = "На адрес(а) " + to_send + " направлено уведомление \"" + this.name + "\"";

				send_obj = new RCSendMail(text, to_subj, to_send, state_str, this.name, smtpc);

				smclient.Send(mail);
				sended = true;

				smclient.Dispose();

				new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER,
					state_str, "").log();
			}
			catch (Exception ex)
			{
				new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
					"Ошибка отправки email уведомления '" + this.name + "'",
					"Ошибка отправки email уведомления '" + this.name +
					"' пользователю " + to_send + "\r\n" + ex.Message)
					.log();
			}

			if (!sended)
			{
				RCSendMail.add_global_queue(send_obj);
			}

			return;
		}

		//сообщение по результатам отправки файлов автоматом
		public void send_on_out_request_errors(RCSmtpNoterConfig smtpc, List<REventRuleFileError> out_file_errors)
		{
			// Reports errors from processing outgoing files. An empty list returns before any
			// other work, so an email with a zero count is never produced.
			if (out_file_errors.Count == 0)
				return;

			if (smtpc.noter_on == false)
				return;

			bool sended = false;

			string text = "";
			text += "      Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки на отправку новых запросов по потоку \"" + get_flow_name() + "\".\r\n";
			// The header count matches the number of numbered lines below. With three errors it
			// reads "- 3:" followed by items 1) to 3).
			text += "      При обработке файлов возникло ошибок - " + out_file_errors.Count.ToString() + ":\r\n";

			for (int i = 0; i < out_file_errors.Count; ++i)
			{
				// Each item is the long message of one REventRuleFileError and ends with its own
				// line break.
				text += "    " + (i + 1).ToString() + ") " + out_file_errors[i].get_long_message() + "\r\n";
			}

			text += "===========================================================================\r\n";

			text += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();

			RCSendMail send_obj = null;
			string to_send = "";
			try
			{
				// The delivery block below is the same as in the earlier send methods. Only the
				// body built above differs.
				MailMessage mail = new MailMessage();
				SmtpClient smclient = new SmtpClient();

				smclient.Port = smtpc.smtp_port;
				smclient.EnableSsl = smtpc.enable_ssl;
				smclient.Host = smtpc.smtp_host;
				smclient.Timeout = smtpc.time_out_ms;
				smclient.DeliveryMethod = SmtpDeliveryMethod.Network;

				if (smtpc.user_name_login.Trim() != "")
				{
					smclient.UseDefaultCredentials = false;
					smclient.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
				}
				else
				{
					smclient.UseDefaultCredentials = true;
				}

				to_send = smtpc.user_to;
				if (to_addr.Trim() != "")
					to_send = to_addr;

				mail.From = new MailAddress(smtpc.user_from);

				List<string> list = null;
				base_utils.extract_to_list(to_send, out list);

				for (int i = 0; i < list.Count; i++)
				{
					mail.To.Add(new MailAddress(list[i]));
				}

				mail.Subject = "SVK_Client_notification";
				if (to_subj.Trim() != "")
					mail.Subject = to_subj;
				mail.Body = text;

				mail.BodyEncoding = Encoding.UTF8;
				mail.SubjectEncoding = Encoding.UTF8;

				string state_str = "На адрес(а) " + to_send + " направлено уведомление \"" + this.name + "\"";

				send_obj = new RCSendMail(text, to_subj, to_send, state_str, this.name, smtpc);

				smclient.Send(mail);
				sended = true;

				smclient.Dispose();

				new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER,
					state_str, "").log();
			}
			catch (Exception ex)
			{
				new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
					"Ошибка отправки email уведомления '" + this.name + "'",
					"Ошибка отправки email уведомления '" + this.name +
					"' пользователю " + to_send + "\r\n" + ex.Message)
					.log();
			}

			if (!sended)
			{
				RCSendMail.add_global_queue(send_obj);
			}

			return;
		}

		//сообщение по результатам операции автоматом
		public void send_on_new_response_received(RCSmtpNoterConfig smtpc, Es211pInSmevResp in_response)
		{
			// Sends one email per received response. in_response is dereferenced for its details,
			// so it must not be null.
			if (smtpc.noter_on == false)
				return;

			bool sended = false;

			string text = "";
			text += "      Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки нового ответа по потоку \"" + get_flow_name() + "\".\r\n";
			// The full description comes from the response object's get_full_es_info and takes up
			// one indented entry.
			text += "    " + in_response.get_full_es_info() + "\r\n";

			text += "===========================================================================\r\n";

			text += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();

			RCSendMail send_obj = null;
			string to_send = "";
			try
			{
				// Same SMTP, recipient, subject and queueing rules as send_on_out_request_sent.
				MailMessage mail = new MailMessage();
				SmtpClient smclient = new SmtpClient();

				smclient.Port = smtpc.smtp_port;
				smclient.EnableSsl = smtpc.enable_ssl;
				smclient.Host = smtpc.smtp_host;
				smclient.Timeout = smtpc.time_out_ms;
				smclient.DeliveryMethod = SmtpDeliveryMethod.Network;

				if (smtpc.user_name_login.Trim() != "")
				{
					smclient.UseDefaultCredentials = false;
					smclient.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
				}
				else
				{
					smclient.UseDefaultCredentials = true;
				}

				to_send = smtpc.user_to;
				if (to_addr.Trim() != "")
					to_send = to_addr;

				mail.From = new MailAddress(smtpc.user_from);

				List<string> list = null;
				base_utils.extract_to_list(to_send, out list);

				for (int i = 0; i < list.Count; i++)
				{
					mail.To.Add(new MailAddress(list[i]));
				}

				mail.Subject = "SVK_Client_notification";
				if (to_subj.Trim() != "")
					mail.Subject = to_subj;
				mail.Body = text;

				mail.BodyEncoding = Encoding.UTF8;
				mail.SubjectEncoding = Encoding.UTF8;

				string state_str = "На адрес(а) " + to_send + " направлено уведомление \"" + this.name + "\"";

				send_obj = new RCSendMail(text, to_subj, to_send, state_str, this.name, smtpc);

				smclient.Send(mail);
				sended = true;

				smclient.Dispose();

				new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER,
					state_str, "").log();
			}
			catch (Exception ex)
			{
				new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
					"Ошибка отправки email уведомления '" + this.name + "'",
					"Ошибка отправки email уведомления '" + this.name +
					"' пользователю " + to_send + "\r\n" + ex.Message)
					.log();
			}

			if (!sended)
			{
				RCSendMail.add_global_queue(send_obj);
			}

			return;
		}

		//сообщение по результатам операции автоматом
		public void send_on_rejected_responses(RCSmtpNoterConfig smtpc, Es211pOutSmevReq rejected)
		{
			// Takes a single rejected request, despite the plural name, and reports it in one
			// email through the same delivery path.
			if (smtpc.noter_on == false)
				return;

			bool sended = false;

			string text = "";
			text += "      Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки данных по отправленным ранее запросам по потоку \"" + get_flow_name() + "\".\r\n";
			text += "      При обработке папки входящих адаптера Минкомсвязи обнаружена информация об ошибках отправки (Reject) по ранне отправленному запросу:\r\n";
			// The request's own get_full_es_info supplies the details; no list numbering is used.
			text += "    " + rejected.get_full_es_info() + "\r\n";
			text += "===========================================================================\r\n";

			text += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();

			RCSendMail send_obj = null;
			string to_send = "";
			try
			{
				// Delivery, logging and the fallback to add_global_queue repeat the steps of the
				// first send method.
				MailMessage mail = new MailMessage();
				SmtpClient smclient = new SmtpClient();

				smclient.Port = smtpc.smtp_port;
				smclient.EnableSsl = smtpc.enable_ssl;
				smclient.Host = smtpc.smtp_host;
				smclient.Timeout = smtpc.time_out_ms;
				smclient.DeliveryMethod = SmtpDeliveryMethod.Network;

				if (smtpc.user_name_login.Trim() != "")
				{
					smclient.UseDefaultCredentials = false;
					smclient.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
				}
				else
				{
					smclient.UseDefaultCredentials = true;
				}

				to_send = smtpc.user_to;
				if (to_addr.Trim() != "")
					to_send = to_addr;

				mail.From = new MailAddress(smtpc.user_from);

				List<string> list = null;
				base_utils.extract_to_list(to_send, out list);

				for (int i = 0; i < list.Count; i++)
				{
					mail.To.Add(new MailAddress(list[i]));
				}

				mail.Subject = "SVK_Client_notification";
				if (to_subj.Trim() != "")
					mail.Subject = to_subj;
				mail.Body = text;

				mail.BodyEncoding = Encoding.UTF8;
				mail.SubjectEncoding = Encoding.UTF8;

				string state_str = "На адрес(а) " + to_send + " направлено уведомление \"" + this.name + "\"";

				send_obj = new RCSendMail(text, to_subj, to_send, state_str, this.name, smtpc);

				smclient.Send(mail);
				sended = true;

				smclient.Dispose();

				new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER,
					state_str, "").log();
			}
			catch (Exception ex)
			{
				new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
					"Ошибка отправки email уведомления '" + this.name + "'",
					"Ошибка отправки email уведомления '" + this.name +
					"' пользователю " + to_send + "\r\n" + ex.Message)
					.log();
			}

			if (!sended)
			{
				RCSendMail.add_global_queue(send_obj);
			}

			return;
		}

		//сообщение по результатам операции автоматом
		public void send_on_in_error(RCSmtpNoterConfig smtpc, Es211pInSmevResp response)
		{
			// Reports one response that was processed with errors, one email per call. There is no
			// count or list.
			if (smtpc.noter_on == false)
				return;

			bool sended = false;

			string text = "";
			text += "      Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки новых файлов ответов по потоку \"" + get_flow_name() + "\".\r\n";
			text += "      При обработке папки входящих файлов конвертов адаптера Минкомсвязи некоторые ответы были обработаны с ошибками:\r\n";
			// This entry is indented by three spaces, not four as in the other single-item bodies.
			text += "   " + response.get_full_es_info() + "\r\n";

			text += "===========================================================================\r\n";

			text += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();

			RCSendMail send_obj = null;
			string to_send = "";
			try
			{
				// The transport and recipient handling below matches the other send methods
				// exactly.
				MailMessage mail = new MailMessage();
				SmtpClient smclient = new SmtpClient();

				smclient.Port = smtpc.smtp_port;
				smclient.EnableSsl = smtpc.enable_ssl;
				smclient.Host = smtpc.smtp_host;
				smclient.Timeout = smtpc.time_out_ms;
				smclient.DeliveryMethod = SmtpDeliveryMethod.Network;

				if (smtpc.user_name_login.Trim() != "")
				{
					smclient.UseDefaultCredentials = false;
					smclient.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
				}
				else
				{
					smclient.UseDefaultCredentials = true;
				}

				to_send = smtpc.user_to;
				if (to_addr.Trim() != "")
					to_send = to_addr;

				mail.From = new MailAddress(smtpc.user_from);

				List<string> list = null;
				base_utils.extract_to_list(to_send, out list);

				for (int i = 0; i < list.Count; i++)
				{
					mail.To.Add(new MailAddress(list[i]));
				}

				mail.Subject = "SVK_Client_notification";
				if (to_subj.Trim() != "")
					mail.Subject = to_subj;
				mail.Body = text;

				mail.BodyEncoding = Encoding.UTF8;
				mail.SubjectEncoding = Encoding.UTF8;

				string state_str = "На адрес(а) " + to_send + " направлено уведомление \"" + this.name + "\"";

				send_obj = new RCSendMail(text, to_subj, to_send, state_str, this.name, smtpc);

				smclient.Send(mail);
				sended = true;

				smclient.Dispose();

				new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER,
					state_str, "").log();
			}
			catch (Exception ex)
			{
				new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
					"Ошибка отправки email уведомления '" + this.name + "'",
					"Ошибка отправки email уведомления '" + this.name +
					"' пользователю " + to_send + "\r\n" + ex.Message)
					.log();
			}

			if (!sended)
			{
				RCSendMail.add_global_queue(send_obj);
			}

			return;
		}

		//сообщение по результатам операции автоматом
		public void send_on_in_warnings(RCSmtpNoterConfig smtpc, List<string> warn_messages)
		{
			// An empty list returns before the noter_on check, so nothing is logged or queued for
			// it.
			if (warn_messages.Count == 0)
				return;

			if (smtpc.noter_on == false)
				return;

			bool sended = false;

			string text = "";
			text += "      Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки новых файлов ответов по потоку \"" + get_flow_name() + "\".\r\n";
			// The header states how many messages follow. Example: two messages give "- 2:" and
			// items 1) and 2).
			text += "      При обработке папки входящих файлов конвертов адаптера Минкомсвязи возникло ошибок - " + warn_messages.Count.ToString() + ":\r\n";

			for (int i = 0; i < warn_messages.Count; ++i)
			{
				// Unlike the request list above, no line break is added after each message. How
				// the items are separated depends on the line endings the messages themselves
				// carry.
				text += "   " + (i + 1).ToString() + ") " + warn_messages[i];
			}
			// The separator is appended directly after the last message text.
			text += "===========================================================================\r\n";

			text += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();

			RCSendMail send_obj = null;
			string to_send = "";
			try
			{
				// Delivery follows the same steps as the other send methods, including queueing on
				// failure.
				MailMessage mail = new MailMessage();
				SmtpClient smclient = new SmtpClient();

				smclient.Port = smtpc.smtp_port;
				smclient.EnableSsl = smtpc.enable_ssl;
				smclient.Host = smtpc.smtp_host;
				smclient.Timeout = smtpc.time_out_ms;
				smclient.DeliveryMethod = SmtpDeliveryMethod.Network;

				if (smtpc.user_name_login.Trim() != "")
				{
					smclient.UseDefaultCredentials = false;
					smclient.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
				}
				else
				{
					smclient.UseDefaultCredentials = true;
				}

				to_send = smtpc.user_to;
				if (to_addr.Trim() != "")
					to_send = to_addr;

				mail.From = new MailAddress(smtpc.user_from);

				List<string> list = null;
				base_utils.extract_to_list(to_send, out list);

				for (int i = 0; i < list.Count; i++)
				{
					mail.To.Add(new MailAddress(list[i]));
				}

				mail.Subject = "SVK_Client_notification";
				if (to_subj.Trim() != "")
					mail.Subject = to_subj;
				mail.Body = text;

				mail.BodyEncoding = Encoding.UTF8;
				mail.SubjectEncoding = Encoding.UTF8;

				string state_str = "На адрес(а) " + to_send + " направлено уведомление \"" + this.name + "\"";

				send_obj = new RCSendMail(text, to_subj, to_send, state_str, this.name, smtpc);

				smclient.Send(mail);
				sended = true;

				smclient.Dispose();

				new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER,
					state_str, "").log();
			}
			catch (Exception ex)
			{
				new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
					"Ошибка отправки email уведомления '" + this.name + "'",
					"Ошибка отправки email уведомления '" + this.name +
					"' пользователю " + to_send + "\r\n" + ex.Message)
					.log();
			}

			if (!sended)
			{
				RCSendMail.add_global_queue(send_obj);
			}

			return;
		}

		//сообщение по результатам операции автоматом
		public void send_on_out_warnings(RCSmtpNoterConfig smtpc, List<string> warn_messages)
		{
			// Same structure as send_on_in_warnings, but for the outgoing side, and its header
			// gives no count.
			if (warn_messages.Count == 0)
				return;

			if (smtpc.noter_on == false)
				return;

			bool sended = false;

			string text = "";
			text += "      Уважаемый сотрудник банка, данное уведомление сформировано в результате обработки данных по отправленным сообщениям по потоку \"" + get_flow_name() + "\".\r\n";
			text += "      При сканировании путей адаптера Минкомсвязи возникли ошибки:\r\n";

			for (int i = 0; i < warn_messages.Count; ++i)
			{
				// As in send_on_in_warnings, each message is appended without an added line break.
				text += "   " + (i + 1).ToString() + ") " + warn_messages[i];
			}
			text += "===========================================================================\r\n";

			text += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();

			RCSendMail send_obj = null;
			string to_send = "";
			try
			{
				// The SMTP client and message are built here exactly as in the other send methods.
				MailMessage mail = new MailMessage();
				SmtpClient smclient = new SmtpClient();

				smclient.Port = smtpc.smtp_port;
				smclient.EnableSsl = smtpc.enable_ssl;
				smclient.Host = smtpc.smtp_host;
				smclient.Timeout = smtpc.time_out_ms;
				smclient.DeliveryMethod = SmtpDeliveryMethod.Network;

				if (smtpc.user_name_login.Trim() != "")
				{
					smclient.UseDefaultCredentials = false;
					smclient.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
				}
				else
				{
					smclient.UseDefaultCredentials = true;
				}

				to_send = smtpc.user_to;
				if (to_addr.Trim() != "")
					to_send = to_addr;

				mail.From = new MailAddress(smtpc.user_from);

				List<string> list = null;
				base_utils.extract_to_list(to_send, out list);

				for (int i = 0; i < list.Count; i++)
				{
					mail.To.Add(new MailAddress(list[i]));
				}

				mail.Subject = "SVK_Client_notification";
				if (to_subj.Trim() != "")
					mail.Subject = to_subj;
				mail.Body = text;

				mail.BodyEncoding = Encoding.UTF8;
				mail.SubjectEncoding = Encoding.UTF8;

				string state_str = "На адрес(а) " + to_send + " направлено уведомление \"" + this.name + "\"";

				send_obj = new RCSendMail(text, to_subj, to_send, state_str, this.name, smtpc);

				smclient.Send(mail);
				sended = true;

				smclient.Dispose();

				new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER,
					state_str, "").log();
			}
			catch (Exception ex)
			{
				new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
					"Ошибка отправки email уведомления '" + this.name + "'",
					"Ошибка отправки email уведомления '" + this.name +
					"' пользователю " + to_send + "\r\n" + ex.Message)
					.log();
			}

			if (!sended)
			{
				// The last of the fallbacks. Like the others, it runs whenever Send did not
				// complete, and the method then returns normally.
				RCSendMail.add_global_queue(send_obj);
			}

			return;
		}
	};
}
