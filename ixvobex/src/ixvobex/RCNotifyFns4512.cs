/*
 * Holds the settings of one 4512-U notification rule, sends the matching e-mail letters, and moves
 * or copies problem files into backup folders for the report. The not_sub_type value decides which
 * send method acts: each try_send method returns early unless the rule's sub-type is one it
 * serves, and does nothing more unless smtpc.noter_on is set. backup_files_list and
 * move_files_list fill shared state (backup_reason_text, error_backup_dir, other_backup_dir,
 * source_tip_dir and the two file lists). try_send_notify(smtpc) later turns that state into the
 * letter and journal text, so the backup methods are meant to run before it. get_xml_val and
 * unpack_from_xml write and read the configuration fields as a small XML fragment. A failed send
 * is logged as a warning and the prepared letter is handed to RCSendMail's global queue.
 */
using cb_workflow;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Xml;

namespace ixvobex
{
  /** Класс описывает правила уведомлений для контроля TECH-4512 "Исходящие - ошибки", "Входящие - ошибки" */
  public class RCNotifyFns4512 : RCNotify
  {
    /** Режим подотправки для FNS */
    public RCNotify4512Type not_sub_type;

    /** Признак необходимости проверки наличия квитанций по сформированным файлам */
    public bool check_tr_kvits;
    /// <summary>
    /// Like check_tr_kvits, this flag is only read and written by the copy constructor and the XML
    /// methods here. Its XML element is emitted only when the flag is true.
    /// </summary>
    public bool check_doc_kvits;

    /** папка для сохранения заблокированных файлов */
    public string backup_dir = "";

    /** для автосоздания - только для журналирования */
    public bool write_log_on_succ_autogen = true;

    /** список перенесенных остальных файлов */
    protected List<string> backuped_files_list = new List<string>();

    /** папка для остальных перенесенных файлов */
    protected string other_backup_dir = "";

    /** список файлов с ошибками */
    protected List<string> error_files_list = new List<string>();

    /** папка для файлов с ошибками */
    protected string error_backup_dir = "";

    /** текст причины резервирования */
    protected string backup_reason_text = "";

    /** папка для продолжения обработки */
    protected string source_tip_dir = "";

    /** Конструктор */
    public RCNotifyFns4512(string _name, int _id, RCNotify4512Type not_fns_type)
      :
      base(RCNotifyType.NOTIFY_TYPE_FNS_4512, false, _id, _name)
    {
      not_sub_type = not_fns_type;
    }

    /// <summary>
    /// Copies only the configuration fields. The runtime lists and folder strings of the copy start
    /// empty, so a copy cannot report files gathered by the original.
    /// </summary>
    public RCNotifyFns4512(RCNotifyFns4512 _other)
      :
      base(_other)
    {
      not_sub_type = _other.not_sub_type;
      backup_dir = _other.backup_dir;
      check_doc_kvits = _other.check_doc_kvits;
      check_tr_kvits = _other.check_tr_kvits;
      write_log_on_succ_autogen = _other.write_log_on_succ_autogen;
    }

    /** индекс блока на панели уведомлений */
    public override int get_tab_panel_index()
    {
      return 5;
    }

    /** Интерфейс для xml-сериализации объекта */
    public override string get_xml_val()
    {
      // The fragment is built by string concatenation. to, subj and backup_dir pass through
      // xml_utils.str_to_xml, while the boolean and numeric values need no escaping. The sub-type
      // is stored as its integer enum value.
      string st = "<RCNotifyFns4512>\r\n";
      st += "<not_sub_type>";
      st += ((int)not_sub_type).ToString();
      st += "</not_sub_type>\r\n";
      // Blank addresses and subjects are left out, so on reading those fields keep whatever value
      // the object already had.
      if (to_addr.Trim() != "")
      {
        st += "<to>";
        st += xml_utils.str_to_xml(to_addr);
        st += "</to>\r\n";
      }
      if (to_subj.Trim() != "")
      {
        st += "<subj>";
        st += xml_utils.str_to_xml(to_subj);
        st += "</subj>\r\n";
      }
      st += xml_utils.form_child_elem_value("write_log_on_succ_autogen", write_log_on_succ_autogen.ToString());
      // The two check flags are written only when true and in lower case, matching the exact
      // comparison with "true" in unpack_from_xml.
      if (check_tr_kvits)
      {
        st += "<check_tr_kvits>";
        st += check_tr_kvits.ToString().ToLower();
        st += "</check_tr_kvits>\r\n";
      }
      if (check_doc_kvits)
      {
        st += "<check_doc_kvits>";
        st += check_doc_kvits.ToString().ToLower();
        st += "</check_doc_kvits>\r\n";
      }
      if (backup_dir != "")
      {
        st += "<backup_dir>";
        st += xml_utils.str_to_xml(backup_dir);
        st += "</backup_dir>\r\n";
      }
      st += "</RCNotifyFns4512>\r\n";
      return st;
    }

    /** Интерфейс для xml-десериализации объекта */
    public override void unpack_from_xml(string _xml_data)
    {
      // Only backup_dir and not_sub_type are reset before parsing. to_addr, to_subj, the check
      // flags and write_log_on_succ_autogen keep their current values when their element is
      // absent.
      backup_dir = "";
      not_sub_type = RCNotify4512Type.NOTIFY_FNS_4512_OUT_ERR;
      // Empty input or input equal to this literal leaves the defaults set above and skips XML
      // parsing.
      if (_xml_data == "aaaaaaaaa" || _xml_data == "")
      {
        return;
      }
      XmlDocument doc = new System.Xml.XmlDocument();
      System.IO.StringReader sr = new System.IO.StringReader(_xml_data);
      doc.Load(sr);
      // Only the first element with this tag is used. If there is none, the indexer yields null
      // and the method returns with the defaults set above.
      XmlNode root_el = doc.GetElementsByTagName("RCNotifyFns4512")[0];
      if (root_el == null)
      {
        return;
      }
      for (int i = 0; i < root_el.ChildNodes.Count; i++)
      {
        // Every child of the root is cast to XmlElement, so the fragment must contain only element
        // children; a comment or whitespace text node would make the cast throw.
        XmlElement e = (XmlElement)root_el.ChildNodes[i];
        string val = e.InnerText;

        if (e.Name == "not_sub_type")
        {
          // int.Parse throws on non-numeric text, and the cast accepts any integer, even one that
          // names no sub-type.
          not_sub_type = (RCNotify4512Type)int.Parse(val);
        }
        if (e.Name == "to")
        {
          to_addr = val;
        }
        if (e.Name == "write_log_on_succ_autogen")
        {
          // bool.Parse ignores case, so both "True", as written by get_xml_val, and "true" are
          // accepted; any other text throws.
          write_log_on_succ_autogen = bool.Parse(val);
        }
        if (e.Name == "subj")
        {
          to_subj = val;
        }
        if (e.Name == "backup_dir")
        {
          backup_dir = val;
        }
        if (e.Name == "check_tr_kvits")
        {
          // This is an exact, case-sensitive match: "True" here gives false.
          check_tr_kvits = val == "true";
        }
        if (e.Name == "check_doc_kvits")
        {
          check_doc_kvits = val == "true";
        }
      }
    }

    /** Получить список настроек уведомлений для боевых элементов управления */
    public static List<string> enum_all_sub_types_to_strlist()
    {
      // The order of this list is the order offered in the selection control. Each entry is the
      // text from sub_type_to_str, which sub_type_from_str maps back.
      List<string> res = new List<string>();
      res.Add(sub_type_to_str(RCNotify4512Type.NOTIFY_FNS_4512_OUT_ERR));
      res.Add(sub_type_to_str(RCNotify4512Type.NOTIFY_FNS_4512_IN_ERR));
      res.Add(sub_type_to_str(RCNotify4512Type.NOTIFY_FNS_4512_KVIT_ERR));
      res.Add(sub_type_to_str(RCNotify4512Type.NOTIFY_FNS_4512_IN_SUMMARY));
      res.Add(sub_type_to_str(RCNotify4512Type.NOTIFY_FNS_4512_OUT_AUTOGEN_REPORT));
      return res;
    }

    /** Преобразовать тип уведомления в строковый литерал*/
    public static string sub_type_to_str(RCNotify4512Type _nt)
    {
      if (_nt == RCNotify4512Type.NOTIFY_FNS_4512_OUT_ERR)
      {
        return "Ошибка контроля исходящих файлов";
      }
      if (_nt == RCNotify4512Type.NOTIFY_FNS_4512_IN_ERR)
      {
        return "Ошибка контроля входящих файлов";
      }
      if (_nt == RCNotify4512Type.NOTIFY_FNS_4512_KVIT_ERR)
      {
        return "Получение квитанции об ошибке";
      }
      if (_nt == RCNotify4512Type.NOTIFY_FNS_4512_IN_SUMMARY)
      {
        return "Уведомление о приеме файлов";
      }
      if (_nt == RCNotify4512Type.NOTIFY_FNS_4512_OUT_AUTOGEN_REPORT)
      {
        return "Уведомление о формировании исх. архивов";
      }
      // A value without a text yields an empty string.
      return "";
    }

    /** Преобразовать строку в тип уведомления */
    public static RCNotify4512Type sub_type_from_str(string _st)
    {
      // Matches the exact display text. Any unknown string, including an empty one, falls through
      // to NOTIFY_FNS_4512_KVIT_ERR at the end.
      if (_st == sub_type_to_str(RCNotify4512Type.NOTIFY_FNS_4512_KVIT_ERR))
      {
        return RCNotify4512Type.NOTIFY_FNS_4512_KVIT_ERR;
      }
      if (_st == sub_type_to_str(RCNotify4512Type.NOTIFY_FNS_4512_OUT_ERR))
      {
        return RCNotify4512Type.NOTIFY_FNS_4512_OUT_ERR;
      }
      if (_st == sub_type_to_str(RCNotify4512Type.NOTIFY_FNS_4512_IN_ERR))
      {
        return RCNotify4512Type.NOTIFY_FNS_4512_IN_ERR;
      }
      if (_st == sub_type_to_str(RCNotify4512Type.NOTIFY_FNS_4512_IN_SUMMARY))
      {
        return RCNotify4512Type.NOTIFY_FNS_4512_IN_SUMMARY;
      }
      if (_st == sub_type_to_str(RCNotify4512Type.NOTIFY_FNS_4512_OUT_AUTOGEN_REPORT))
      {
        return RCNotify4512Type.NOTIFY_FNS_4512_OUT_AUTOGEN_REPORT;
      }
      return RCNotify4512Type.NOTIFY_FNS_4512_KVIT_ERR;
    }

    /** Попробовать отправить сообщение о приеме файлов */
    public bool try_send_notify(RCSmtpNoterConfig smtpc, List<In4512FileNoteInfo> note_files)
    {
      // is_ok stays false on every path that does not finish client.Send, so the result is true
      // only after a successful send.
      bool is_ok = false;
      // Serves only the incoming-files summary; other sub-types get false without any logging.
      if (not_sub_type != RCNotify4512Type.NOTIFY_FNS_4512_IN_SUMMARY)
      {
        return false;
      }
      if (smtpc.noter_on)
      {
        // sm is created just before Send so that, when Send throws, the prepared letter can be
        // handed to the global queue below.
        RCSendMail sm = null;
        string to = "";
        try
        {
          MailMessage message = new MailMessage();
          SmtpClient client = new SmtpClient();
          client.Port = smtpc.smtp_port;
          client.EnableSsl = smtpc.enable_ssl;
          client.Host = smtpc.smtp_host;
          client.Timeout = smtpc.time_out_ms;
          client.DeliveryMethod = SmtpDeliveryMethod.Network;
          // A non-blank login switches to explicit credentials; otherwise the process's default
          // credentials are used.
          if (smtpc.user_name_login.Trim() != "")
          {
            client.UseDefaultCredentials = false;
            client.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
          }
          else
          {
            client.UseDefaultCredentials = true;
          }
          // The rule's own to_addr overrides the global recipient. The resulting string is split
          // by base_utils.extract_to_list, and each part becomes a MailAddress, which throws on a
          // malformed address and sends control to the catch blocks.
          to = smtpc.user_to;
          if (to_addr.Trim() != "")
          {
            to = to_addr;
          }
          message.From = new MailAddress(smtpc.user_from);
          List<string> tos = null;
          base_utils.extract_to_list(to, out tos);
          for (int j = 0; j < tos.Count; j++)
          {
            message.To.Add(new MailAddress(tos[j]));
          }
          message.Subject = "SVK_Client_notification";
          if (to_subj.Trim() != "")
          {
            message.Subject = to_subj;
          }
          /////////////////////////////////////
          message.Body = "Уважаемый сотрудник банка. Были получены новые файлы по 4512-У.\r\n\r\n";
          string file_report = "";
          // Each file contributes whatever its get_note_report returns, joined with no separator,
          // so any line breaks must come from that text.
          for (int i = 0; i < note_files.Count; i++)
          {
            file_report += note_files[i].get_note_report();
          }
          // DateTime.Now.ToString() formats the time with the current culture.
          file_report += "\r\nДата формирования уведомления: " + System.DateTime.Now.ToString();
          message.Body += file_report;
          /////////////////////////////////////
          message.BodyEncoding = Encoding.UTF8;
          message.SubjectEncoding = Encoding.UTF8;
          string st = "На адрес(а) " + to + " направлено уведомление \"" + sub_type_to_str(not_sub_type) + "\"";
          // The queued copy is given to_subj as its subject, which is empty when the letter itself
          // fell back to the default subject.
          sm = new RCSendMail(message.Body, to_subj, to, st, name, smtpc);

          client.Send(message);
          is_ok = true;
          client.Dispose();
          // Logged only after a successful send; the details add backup_reason_text to the summary
          // line.
          REvent ev = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, st, st + "\r\n" + backup_reason_text);
          ev.log(); //журналируем
        }
        catch (SystemException se)
        {
          //Системная ошибка
          RexBaseException bse = new RexBaseException(se);
        }
        catch (Exception ex)
        {
          //Системная ошибка
          RexBaseException bse = new RexBaseException(ex.Message, ex.Message, true);
        }
        // Both catch blocks only wrap the exception in RexBaseException and do not rethrow, so
        // every failure ends here. The letter goes to the global queue and a warning naming the
        // rule and recipients is logged.
        if (!is_ok)
        {
          RCSendMail.add_global_queue(sm);
          REvent ev = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "' пользователю " + to, "");
          ev.log(); //журналируем
        }
      }
      return is_ok;
    }

    //                                <4512_AUTOGEN_RESULT>

    /** На основе заданного шаблона темы письма учесть результат формирования */
    public string get_subj_for_out_autogen_report(string source_subj, bool is_ok)
    {
      // Example: to_subj "4512 <4512_AUTOGEN_RESULT>" with is_ok false becomes "4512
      // ИСХОДЯЩИЕ_АРХИВЫ_НЕ_СФОРМИРОВАНЫ_ОШИБКА". Every occurrence of the placeholder is replaced,
      // and a subject without it is returned unchanged.
      string out_replace = "ФОРМИРОВАНИЕ_ЗАВЕРШЕНО_УСПЕШНО";
      if (!is_ok)
      {
        out_replace = "ИСХОДЯЩИЕ_АРХИВЫ_НЕ_СФОРМИРОВАНЫ_ОШИБКА";
      }
      return source_subj.Replace("<4512_AUTOGEN_RESULT>", out_replace);
    }

    /** Попробовать отправить сообщение о формировании архива */
    public void try_send_notify_autogen_arch(RCSmtpNoterConfig smtpc, List<string> messages, bool error_flag, string post_error_message)
    {
      // Unlike most senders this returns nothing, so the caller learns of a failure only through
      // the warning event and the queued letter.
      bool is_ok = false;
      if (not_sub_type != RCNotify4512Type.NOTIFY_FNS_4512_OUT_AUTOGEN_REPORT)
      {
        return;
      }
      if (smtpc.noter_on)
      {
        RCSendMail sm = null;
        string to = "";
        try
        {
          MailMessage message = new MailMessage();
          SmtpClient client = new SmtpClient();
          client.Port = smtpc.smtp_port;
          client.EnableSsl = smtpc.enable_ssl;
          client.Host = smtpc.smtp_host;
          client.Timeout = smtpc.time_out_ms;
          client.DeliveryMethod = SmtpDeliveryMethod.Network;
          if (smtpc.user_name_login.Trim() != "")
          {
            client.UseDefaultCredentials = false;
            client.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
          } else
          {
            client.UseDefaultCredentials = true;
          }
          to = smtpc.user_to;
          if (to_addr.Trim() != "")
          {
            to = to_addr;
          }
          message.From = new MailAddress(smtpc.user_from);
          List<string> tos = null;
          base_utils.extract_to_list(to, out tos);
          for (int j = 0; j < tos.Count; j++)
          {
            message.To.Add(new MailAddress(tos[j]));
          }
          message.Subject = "SVK_Client_notification";
          // error_flag is inverted because the template helper takes a success flag. A blank
          // result keeps the default subject.
          string out_subject = get_subj_for_out_autogen_report(to_subj, !error_flag);
          if (out_subject.Trim() != "")
          {
            message.Subject = out_subject;
          }
          /////////////////////////////////////
          if (error_flag)
          {
            message.Body = "Уважаемый сотрудник банка. При автоматическом формировании архивов по 4512-у произошли ошибки, требуется вмешательство сотрудника.\r\n";
          } else {
            message.Body = "Уважаемый сотрудник банка. Сформирован журнал-отчет по автоматическому формированию архивов по 4512-у:\r\n";
          }
          // Each message gets its own line. post_error_message is appended only for a failed run
          // and only when non-empty.
          for (int i = 0; i < messages.Count; i++)
          {
            message.Body += messages[i] + "\r\n";
          }
          if (error_flag && post_error_message != "")
          {
            message.Body += post_error_message + "\r\n";
          }
          message.Body += "\r\nДата формирования уведомления: " + System.DateTime.Now.ToString();
          // On success with journaling switched off the body is cleared, yet the letter is still
          // sent with an empty body and the info event below is still logged.
          if (!error_flag && !write_log_on_succ_autogen)
          {
            //не будем журналировать
            message.Body = "";
          }
          /////////////////////////////////////
          message.BodyEncoding = Encoding.UTF8;
          message.SubjectEncoding = Encoding.UTF8;

          // No log text is passed to the queued copy here, and the info event below carries no
          // details.
          sm = new RCSendMail(message.Body, out_subject, to, "", name, smtpc);
          client.Send(message);
          is_ok = true;
          client.Dispose();
          string st = "На адрес(а) " + to + " направлено уведомление \"" + sub_type_to_str(not_sub_type) + "\"";
          REvent ev = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, st, "");
          ev.log(); //журналируем
        }
        catch (SystemException se)
        {
          //Системная ошибка
          RexBaseException bse = new RexBaseException(se);
        }
        catch (Exception ex)
        {
          //Системная ошибка
          RexBaseException bse = new RexBaseException(ex.Message, ex.Message, true);
        }
        if (!is_ok)
        {
          RCSendMail.add_global_queue(sm);
          REvent ev = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "' пользователю " + to, "");
          ev.log(); //журналируем
        }
      }
    }

    /** Попробовать отправить сообщение об ошибке при обработке файлов до свормирования пакетов - к остальным сообщениям еще прибавляем список файлов с ошибками */
    public bool try_send_notify_out_error_pre_autogen(RCSmtpNoterConfig smtpc, string out_message, List<string> f_names, List<string> err_msgs)
    {
      bool is_ok = false;
      // Accepts both the outgoing-error rule and the autogen-report rule, so an error before
      // archive forming reaches either kind of recipient.
      if (not_sub_type != RCNotify4512Type.NOTIFY_FNS_4512_OUT_ERR &&
        not_sub_type != RCNotify4512Type.NOTIFY_FNS_4512_OUT_AUTOGEN_REPORT)
      {
        return false;
      }
      if (smtpc.noter_on)
      {
        RCSendMail sm = null;
        string to = "";
        try
        {
          MailMessage message = new MailMessage();
          SmtpClient client = new SmtpClient();
          client.Port = smtpc.smtp_port;
          client.EnableSsl = smtpc.enable_ssl;
          client.Host = smtpc.smtp_host;
          client.Timeout = smtpc.time_out_ms;
          client.DeliveryMethod = SmtpDeliveryMethod.Network;
          if (smtpc.user_name_login.Trim() != "")
          {
            client.UseDefaultCredentials = false;
            client.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
          }
          else
          {
            client.UseDefaultCredentials = true;
          }
          to = smtpc.user_to;
          if (to_addr.Trim() != "")
          {
            to = to_addr;
          }
          message.From = new MailAddress(smtpc.user_from);
          List<string> tos = null;
          base_utils.extract_to_list(to, out tos);
          for (int j = 0; j < tos.Count; j++)
          {
            message.To.Add(new MailAddress(tos[j]));
          }
          message.Subject = "SVK_Client_notification";
          string out_subj = to_subj;
          // For an autogen-report rule the subject template is filled in with the failure text,
          // since this path always reports an error.
          if (not_sub_type == RCNotify4512Type.NOTIFY_FNS_4512_OUT_AUTOGEN_REPORT)
          {
            out_subj = get_subj_for_out_autogen_report(to_subj, false);
          }
          // The test is on to_subj, not out_subj. When to_subj is blank the default subject stays;
          // otherwise the filled-in out_subj is used.
          if (to_subj.Trim() != "")
          {
            message.Subject = out_subj;
          }
          /////////////////////////////////////
          message.Body = "Уважаемый сотрудник банка.\r\n";
          string file_report = out_message;
          // The file list is added only when both lists are given and err_msgs is non-empty.
          // err_msgs[i] is read for each index of f_names, so err_msgs must be at least as long as
          // f_names. Example: f_names {"a.xml"} with err_msgs {"bad sign"} adds the line "  1)
          // a.xml:  bad sign".
          if (f_names != null && err_msgs != null && err_msgs.Count > 0)
          {
            for (int i = 0; i < f_names.Count; i++)
            {
              file_report += "\r\n  " + (i+1).ToString() + ") " + f_names[i] + ":  " + err_msgs[i];
            }
          }
          file_report += "\r\n\r\nДата формирования уведомления: " + System.DateTime.Now.ToString();
          message.Body += file_report;
          /////////////////////////////////////
          message.BodyEncoding = Encoding.UTF8;
          message.SubjectEncoding = Encoding.UTF8;
          string st = "На адрес(а) " + to + " направлено уведомление \"" + sub_type_to_str(not_sub_type) + "\"";
          sm = new RCSendMail(message.Body, out_subj, to, st, name, smtpc);
          client.Send(message);
          is_ok = true;
          client.Dispose();
          REvent ev = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, st, st + "\r\n" + backup_reason_text);
          ev.log(); //журналируем
        }
        catch (SystemException se)
        {
          //Системная ошибка
          RexBaseException bse = new RexBaseException(se);
        }
        catch (Exception ex)
        {
          //Системная ошибка
          RexBaseException bse = new RexBaseException(ex.Message, ex.Message, true);
        }
        if (!is_ok)
        {
          RCSendMail.add_global_queue(sm);
          REvent ev = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "' пользователю " + to, "");
          ev.log(); //журналируем
        }
      }
      return is_ok;
    }

    /** Попробовать отправить сообщение об ошибке с перечислением файлов в ошибках (не исключенных из обработки) */
    public bool try_send_notify_out_error_files(RCSmtpNoterConfig smtpc, SortedList<string, string> error_files)
    {
      bool is_ok = false;
      // Only the outgoing-error rule sends this list.
      if (not_sub_type != RCNotify4512Type.NOTIFY_FNS_4512_OUT_ERR)
      {
        return false;
      }
      if (smtpc.noter_on)
      {
        RCSendMail sm = null;
        string to = "";
        try
        {
          MailMessage message = new MailMessage();
          SmtpClient client = new SmtpClient();
          client.Port = smtpc.smtp_port;
          client.EnableSsl = smtpc.enable_ssl;
          client.Host = smtpc.smtp_host;
          client.Timeout = smtpc.time_out_ms;
          client.DeliveryMethod = SmtpDeliveryMethod.Network;
          if (smtpc.user_name_login.Trim() != "")
          {
            client.UseDefaultCredentials = false;
            client.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
          }
          else
          {
            client.UseDefaultCredentials = true;
          }
          to = smtpc.user_to;
          if (to_addr.Trim() != "")
          {
            to = to_addr;
          }
          message.From = new MailAddress(smtpc.user_from);
          List<string> tos = null;
          base_utils.extract_to_list(to, out tos);
          for (int j = 0; j < tos.Count; j++)
          {
            message.To.Add(new MailAddress(tos[j]));
          }
          message.Subject = "SVK_Client_notification";
          if (to_subj.Trim() != "")
          {
            message.Subject = to_subj;
          }
          /////////////////////////////////////
          message.Body = "Уважаемый сотрудник банка. В процессе обработки исходящих файлов по 4512-У\r\nнекоторые файлы требуют особого контроля либо при их обработки возникли замечания:\r\n";
          string file_report = "";
          int k = 1;
          // SortedList enumerates its keys in sorted order, so numbering follows the file names.
          // Keys "b" and "a" give "1, a: ..." and then "2, b: ...".
          foreach (string fn in error_files.Keys)
          {
            file_report += "\r\n" + (k++).ToString() + ", " + fn + ": " + error_files[fn];
          }
          file_report += "\r\n\r\nДата формирования уведомления: " + System.DateTime.Now.ToString();
          message.Body += file_report;
          /////////////////////////////////////
          message.BodyEncoding = Encoding.UTF8;
          message.SubjectEncoding = Encoding.UTF8;
          string st = "На адрес(а) " + to + " направлено уведомление \"" + sub_type_to_str(not_sub_type) + "\"";
          sm = new RCSendMail(message.Body, to_subj, to, st, name, smtpc);
          client.Send(message);
          is_ok = true;
          client.Dispose();
          REvent ev = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, st, st + "\r\n" + backup_reason_text);
          ev.log(); //журналируем
        }
        catch (SystemException se)
        {
          //Системная ошибка
          RexBaseException bse = new RexBaseException(se);
        }
        catch (Exception ex)
        {
          //Системная ошибка
          RexBaseException bse = new RexBaseException(ex.Message, ex.Message, true);
        }
        if (!is_ok)
        {
          RCSendMail.add_global_queue(sm);
          REvent ev = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "' пользователю " + to, "");
          ev.log(); //журналируем
        }
      }
      return is_ok;
    }

    /** Попробовать отправить сообщение о результатах контроля квитанций */
    public void try_send_notify(RCSmtpNoterConfig smtpc, List<InFileNoteInfo> note_files)
    {
      bool is_ok = false;
      // Serves only the receipt-error rule. This overload differs from the summary one by its
      // InFileNoteInfo list and returns nothing.
      if (not_sub_type != RCNotify4512Type.NOTIFY_FNS_4512_KVIT_ERR)
      {
        return;
      }
      if (smtpc.noter_on)
      {
        RCSendMail sm = null;
        string to = "";
        try
        {
          MailMessage message = new MailMessage();
          SmtpClient client = new SmtpClient();
          client.Port = smtpc.smtp_port;
          client.EnableSsl = smtpc.enable_ssl;
          client.Host = smtpc.smtp_host;
          client.Timeout = smtpc.time_out_ms;
          client.DeliveryMethod = SmtpDeliveryMethod.Network;
          if (smtpc.user_name_login.Trim() != "")
          {
            client.UseDefaultCredentials = false;
            client.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
          }
          else
          {
            client.UseDefaultCredentials = true;
          }
          to = smtpc.user_to;
          if (to_addr.Trim() != "")
          {
            to = to_addr;
          }
          message.From = new MailAddress(smtpc.user_from);
          List<string> tos = null;
          base_utils.extract_to_list(to, out tos);
          for (int j = 0; j < tos.Count; j++)
          {
            message.To.Add(new MailAddress(tos[j]));
          }
          message.Subject = "SVK_Client_notification";
          if (to_subj.Trim() != "")
          {
            message.Subject = to_subj;
          }
          /////////////////////////////////////
          message.Body = "Уважаемый сотрудник банка. В процессе обработки пакета входящих файлов по 4512-У\r\nнекоторые файлы требуют особого контроля либо при их обработки возникли замечания:\r\n";
          string file_report = "";
          // Unlike the summary letter, each entry starts on a new line and is numbered from 1,
          // e.g. "1: " followed by the entry's report.
          for (int i = 0; i < note_files.Count; i++)
          {
            file_report += "\r\n";
            file_report += (i + 1).ToString() + ": " + note_files[i].get_note_report();
          }
          file_report += "\r\n\r\nДата формирования уведомления: " + System.DateTime.Now.ToString();
          message.Body += file_report;
          /////////////////////////////////////
          message.BodyEncoding = Encoding.UTF8;
          message.SubjectEncoding = Encoding.UTF8;
          string st = "На адрес(а) " + to + " направлено уведомление \"" + sub_type_to_str(not_sub_type) + "\"";
          sm = new RCSendMail(message.Body, to_subj, to, st, name, smtpc);
          client.Send(message);
          is_ok = true;
          client.Dispose();
          REvent ev = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, st, st + "\r\n" + backup_reason_text);
          ev.log(); //журналируем
        }
        catch (SystemException se)
        {
          //Системная ошибка
          RexBaseException bse = new RexBaseException(se);
        }
        catch (Exception ex)
        {
          //Системная ошибка
          RexBaseException bse = new RexBaseException(ex.Message, ex.Message, true);
        }
        if (!is_ok)
        {
          RCSendMail.add_global_queue(sm);
          REvent ev = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "' пользователю " + to, "");
          ev.log(); //журналируем
        }
      }
    }

    /** Попробовать отправить сообщение о результатах контроля файлов */
    public void try_send_notify(RCSmtpNoterConfig smtpc)
    {
      bool is_ok = false;
      // Serves the outgoing- and incoming-error rules. The body is built from state left by
      // backup_files_list or move_files_list, so one of those should run first, or the letter
      // carries only the intro and the date.
      if (not_sub_type != RCNotify4512Type.NOTIFY_FNS_4512_OUT_ERR && not_sub_type != RCNotify4512Type.NOTIFY_FNS_4512_IN_ERR)
      {
        return;
      }
      if (smtpc.noter_on)
      {
        string to = "";
        RCSendMail sm = null;
        try
        {
          MailMessage message = new MailMessage();
          SmtpClient client = new SmtpClient();
          client.Port = smtpc.smtp_port;
          client.EnableSsl = smtpc.enable_ssl;
          client.Host = smtpc.smtp_host;
          client.Timeout = smtpc.time_out_ms;
          client.DeliveryMethod = SmtpDeliveryMethod.Network;
          if (smtpc.user_name_login.Trim() != "")
          {
            client.UseDefaultCredentials = false;
            client.Credentials = new NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
          }
          else
          {
            client.UseDefaultCredentials = true;
          }
          to = smtpc.user_to;
          if (to_addr.Trim() != "")
          {
            to = to_addr;
          }
          message.From = new MailAddress(smtpc.user_from);
          List<string> tos = null;
          base_utils.extract_to_list(to, out tos);
          for (int j = 0; j < tos.Count; j++)
          {
            message.To.Add(new MailAddress(tos[j]));
          }
          message.Subject = "SVK_Client_notification";
          if (to_subj.Trim() != "")
          {
            message.Subject = to_subj;
          }
          // Exactly one intro matches, because the guard above lets only these two sub-types
          // through.
          if (not_sub_type == RCNotify4512Type.NOTIFY_FNS_4512_OUT_ERR)
          {
            message.Body = "Уважаемый сотрудник банка, данное уведомление сформировано в результате проверки исходящих файлов по 4512-У,\r\nлибо при возникновении ошибки при обработке исходящих файлов.\r\n\r\n";
          }
          if (not_sub_type == RCNotify4512Type.NOTIFY_FNS_4512_IN_ERR)
          {
            message.Body = "Уважаемый сотрудник банка, данное уведомление сформировано в результате проверки входящих файлов по 4512-У.\r\n\r\n";
          }
          ///Здесь добавляем перечисление проблемных и возвращенных в обработку файлов /////////
          string out_mail_message = backup_reason_text;
          out_mail_message += "\r\n\r\nДата формирования уведомления: " + System.DateTime.Now.ToString();
          //списки файлов с ошибками и вернувшиеся в обработку
          string journal_message = backup_reason_text + "\r\n";
          if (error_files_list.Count > 0)
          {
            string st_repo = "\r\nВходные файлы (" + error_files_list.Count.ToString() + " штук), вызвавшие ошибку были перенесены в папку " + error_backup_dir + " и исключены из дальнейшей обработки:";
            out_mail_message += st_repo;
            journal_message += st_repo;
          }
          // The "D4" format pads numbers to four digits, so the third file shows as "0003:
          // name.xml". Only the file name is shown, not the backup path.
          for (int i = 0; i < error_files_list.Count; i++)
          {
            string st_repo = "\r\n   " + (i + 1).ToString("D4") + ": " + System.IO.Path.GetFileName(error_files_list[i]);
            out_mail_message += st_repo;
            journal_message += st_repo;
          }
          // This block depends on backuped_files_list, which only move_files_list fills. When
          // error files were also moved, the wording calls these the remaining files.
          if (backuped_files_list.Count > 0)
          {
            out_mail_message += "\r\n";
            if(error_files_list.Count > 0)
            {
              out_mail_message += "\r\nОставшиеся входные файлы были перенесены в папку " + other_backup_dir;
            } else
            {
              out_mail_message += "\r\nВходные файлы были перенесены в папку " + other_backup_dir;
            }
            out_mail_message += "\r\nВсего перенесено " + backuped_files_list.Count.ToString() + " файлов.";
            out_mail_message += "\r\nОбработка файлов была прервана.";
            if (source_tip_dir != "")
            {
              out_mail_message += "\r\nДля продолжения обработки перенесите cкорректированный список файлов в папку " + source_tip_dir;
            }            
          }
          // The error event is logged before the send and whatever its result, so the journal
          // records the problem even when mail fails.
          REvent ev1 = new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM, "При обработке исходящих файлов по 4512-у возникли ошибки...", journal_message);
          ev1.log(); //журналируем ошибку для сотрудника

          message.Body += out_mail_message;
          /////////////////////////////////////
          message.BodyEncoding = Encoding.UTF8;
          message.SubjectEncoding = Encoding.UTF8;
          string st = "На адрес(а) " + to + " направлено уведомление \"" + sub_type_to_str(not_sub_type) + "\"";
          sm = new RCSendMail(message.Body, to_subj, to, st, name, smtpc);

          client.Send(message);
          is_ok = true;
          client.Dispose();
          REvent ev = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, st, st + "\r\n" + backup_reason_text);
          ev.log(); //журналируем
        }
        catch (SystemException se)
        {
          //Системная ошибка
          RexBaseException bse = new RexBaseException(se);
        }
        catch (Exception ex)
        {
          //Системная ошибка
          RexBaseException bse = new RexBaseException(ex.Message, ex.Message, true);
        }
        if (!is_ok)
        {
          RCSendMail.add_global_queue(sm);
          REvent ev = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "' пользователю " + to, "");
          ev.log(); //журналируем
        }
      }
    }

    /** Получить имя последнего созданного подкаталога для переноса файлов архивов ошибок */
    public string get_last_error_dir_sub_dir()
    {
      // Returns the name of the last folder in error_backup_dir. The loop records the position of
      // every separator except one in the final position, and the last character of the remainder
      // is then removed, which drops the trailing backslash. Example: "D:\bk\run1\REP\" gives the
      // separator before "REP", the remainder "REP\" and the result "REP".
      if (error_backup_dir == "")
      {
        return "";
      }
      int pos_last_1 = -1;
      for (int i = 0; i < error_backup_dir.Length; i++)
      {
        if (error_backup_dir[i] == '\\' || error_backup_dir[i] == '/')
        {
          if (i < error_backup_dir.Length - 1)
          {
            pos_last_1 = i;
          }
        }
      }
      if (pos_last_1 > -1)
      {
        string st1 = error_backup_dir.Substring(pos_last_1 + 1);
        // This relies on error_backup_dir ending with a separator, which both backup methods
        // always add.
        return st1.Substring(0, st1.Length - 1);
      } else
      {
        return "";
      }
    }

    /** резервируем входные файлы для отчета по ошибке */
    public void backup_files_list(List<string> in_files, string st_reason, string sub_dir = "", string sub_dir_0 = "", bool move_flag = false)
    {
      // Moves or copies the given input files into an error folder and records their new paths;
      // failures are logged, not thrown.
      bool is_ok = false;
      // The reason is stored even if the backup later fails, so a later letter still carries it.
      backup_reason_text = st_reason;
      try
      {
        //если пусто путь по умолчанию
        if (backup_dir.Trim() == "")
        {
          // The default path is written back to backup_dir and so persists for later calls and for
          // serialization.
          backup_dir = cb_workflow.Cb4512OutContext.get_default_backup_dir();
        }
        else 
        {
          if (!System.IO.Directory.Exists(backup_dir))
          {
            // Thrown as a SystemException, so the first catch block handles it and the warning
            // below is logged; no files are touched.
            throw new SystemException("Не могу найти папку '" + backup_dir + "' для резервирования файлов для уведомления!");
          }
        }

        //если задан ключ - то не формируем каталога
        if (sub_dir_0 != "")
        {          
          // A given sub_dir_0 yields a fixed folder reused across calls, e.g. "X" gives
          // backup_dir\X\. Otherwise a new folder is named from the current time in the format
          // yyyyMMdd-H_mm_ss, so two calls within the same second share a folder.
          error_backup_dir = backup_dir + "\\" + sub_dir_0 + "\\";
        }
        else
        {
          error_backup_dir = backup_dir + "\\" + System.DateTime.Now.ToString("yyyyMMdd-H_mm_ss") + "\\";
        }
        if (!System.IO.Directory.Exists(error_backup_dir))
        {
          System.IO.Directory.CreateDirectory(error_backup_dir);
        }

        //если REP, то еще создаем подкаталог
        if (sub_dir != "")
        {
          // sub_dir adds a further nested level, whose name get_last_error_dir_sub_dir then
          // returns.
          error_backup_dir += sub_dir;
          error_backup_dir += "\\";
          if (!System.IO.Directory.Exists(error_backup_dir))
          {
            System.IO.Directory.CreateDirectory(error_backup_dir);
          }
        }

        //переносим только заблудшие файлы
        for (int i = 0; i < in_files.Count; i++)
        {
          // Only the file name is kept, so inputs with equal names from different folders land on
          // the same target; Copy overwrites it, and the move branch deletes it first.
          string error_file = System.IO.Path.Combine(error_backup_dir, System.IO.Path.GetFileName(in_files[i]));
          // Missing source files are skipped without error and are not added to error_files_list.
          if (System.IO.File.Exists(in_files[i]))
          {
            if (move_flag)
            {
              // File.Move throws when the target exists, hence the delete first; File.Delete does
              // not throw when the file is absent.
              System.IO.File.Delete(error_file);
              System.IO.File.Move(in_files[i], error_file);
            } else
            {
              System.IO.File.Copy(in_files[i], error_file, true);
            }
            // The recorded path is the backup location, not the source.
            error_files_list.Add(error_file);
          }
        }
        is_ok = true;
      }
      catch (SystemException se)
      {
        //Системная ошибка
        RexBaseException bse = new RexBaseException(se);
      }
      catch (Exception ex)
      {
        //Системная ошибка
        RexBaseException bse = new RexBaseException(ex.Message, ex.Message, true);
      } finally
      {
        // In move mode the source files are deleted here only when the backup above completed.
        if (move_flag && is_ok)
        {
          // After a successful move most sources are already gone; safe_del_file is still run on
          // each listed path.
          for (int i = 0; i < in_files.Count; i++)
          {
            file_utils.safe_del_file(in_files[i], 3);
          }
        }
      }
      // Entries added to error_files_list before a failure stay in the list.
      if (!is_ok)
      {
        REvent ev = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка переноса файлов для уведомления '" + name + "'", "");
        ev.log(); //журналируем
      }
    }

    /** резервируем остальные файлы для отчета по ошибке */
    public void move_files_list(List<string> other_files, string st_reason, string _source_tip_dir)
    {
      // Delegates with an empty error list, so only the other files move, although an empty error_
      // folder is still created.
      move_files_list(new List<string>(), other_files, st_reason, _source_tip_dir);
    }

    /** резервируем все файлы для отчета по ошибке */
    public void move_files_list(List<string> err_files, List<string> other_files, string st_reason, string _source_tip_dir)
    {
      // The tip folder and the reason are stored before any file work, so they stay set even if
      // moving fails.
      source_tip_dir = _source_tip_dir;
      bool is_ok = false;
      backup_reason_text = st_reason;
      try
      {
        //если пусто путь по умолчанию
        if (backup_dir.Trim() == "")
        {
          backup_dir = cb_workflow.Cb4512OutContext.get_default_backup_dir();
        }
        else 
        {
          if (!System.IO.Directory.Exists(backup_dir))
          {
            throw new SystemException("Не могу найти папку '" + backup_dir + "' для резервирования файлов для уведомления!");
          }
        }
        // This folder and the error_ folder below each read the clock separately, so their time
        // stamps can differ by a second.
        other_backup_dir = backup_dir + "\\" + System.DateTime.Now.ToString("yyyyMMdd-H_mm_ss") + "\\";
        if (!System.IO.Directory.Exists(other_backup_dir))
        {
          System.IO.Directory.CreateDirectory(other_backup_dir);
        }
        //переносим только заблудшие файлы
        for (int i = 0; i < other_files.Count; i++)
        {
          string other_file = System.IO.Path.Combine(other_backup_dir, System.IO.Path.GetFileName(other_files[i]));
          if (System.IO.File.Exists(other_files[i]))
          {
            // Unlike backup_files_list, no delete comes before the move. A file of the same name
            // already at the target makes Move throw, the remaining files stay where they are, and
            // the failure is logged.
            System.IO.File.Move(other_files[i], other_file);
            // Destination paths are recorded; the letter reports their count.
            backuped_files_list.Add(other_file);
          }
        }
        //подкаталог для сбойных файлов
        error_backup_dir = backup_dir + "\\error_" + System.DateTime.Now.ToString("yyyyMMdd-H_mm_ss") + "\\";
        if (!System.IO.Directory.Exists(error_backup_dir))
        {
          System.IO.Directory.CreateDirectory(error_backup_dir);
        }
        //переносим только заблудшие файлы
        for (int i = 0; i < err_files.Count; i++)
        {
          string error_file = System.IO.Path.Combine(error_backup_dir, System.IO.Path.GetFileName(err_files[i]));
          if (System.IO.File.Exists(err_files[i]))
          {
            System.IO.File.Move(err_files[i], error_file);
            error_files_list.Add(error_file);
          }
        }
        // Reached only when every move succeeded.
        is_ok = true;
      }
      catch (SystemException se)
      {
        //Системная ошибка
        RexBaseException bse = new RexBaseException(se);
      }
      catch (Exception ex)
      {
        //Системная ошибка
        RexBaseException bse = new RexBaseException(ex.Message, ex.Message, true);
      }
      if (!is_ok)
      {
        REvent ev = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка переноса файлов для уведомления '" + name + "'", "");
        ev.log(); //журналируем
      }
    }
  }
}
