/*
 * Composes email notifications about KYC report exchange events, sends them over SMTP, and saves
 * and loads the notification's own settings as a small XML fragment. Each try_send_* method first
 * builds a plain-text body from the event data. Only when the SMTP config has noter_on set does it
 * configure a new SmtpClient from that config, pick the recipients and subject, and send
 * synchronously. If the send never reaches the point where send_flag is set, the RCSendMail object
 * prepared for that attempt is passed to RCSendMail.add_global_queue and a warning event is
 * logged. get_xml_val and unpack_from_xml round-trip not_sub_type, to, subj and delay_period_min.
 * The static helpers convert subtypes to display strings and back.
 */
namespace ixvobex {
  /// <summary>mail-уведомления для поставщика КИ</summary>
  class RCNotifyKyc: RCNotify {
    /// <summary>Тип уведомления для поставщика КИ</summary>
    public RCNotifyKycType not_sub_type = RCNotifyKycType.NOTIFY_KYC_IN_REPORT;
    /// <summary>Задержка выполнения уведомления относительно времени создания объекта отчетности - в минутах</summary>
    public int delay_period_min = 2;

    /// <summary>
    /// Passes the fixed category NOTIFY_TYPE_KYC and false to the base, so callers choose only the
    /// name, id and subtype; delay_period_min keeps its initializer value of 2.
    /// </summary>
    public RCNotifyKyc(string _name, int _id, RCNotifyKycType not_fns_type)
                    : base(RCNotifyType.NOTIFY_TYPE_KYC, false, _id, _name) {
      not_sub_type = not_fns_type;
    }

    /// <summary>
    /// Copies the two fields declared here; the base copy constructor handles the inherited ones,
    /// such as name, to_addr and to_subj.
    /// </summary>
    public RCNotifyKyc(RCNotifyKyc _other):base(_other) {
      not_sub_type = _other.not_sub_type;
      delay_period_min = _other.delay_period_min;
    }

    /// <summary>
    /// Returns the fixed panel index 9 for this notification kind.
    /// </summary>
    public override int get_tab_panel_index() {
      return 9;
    }

    /// <summary>
    /// Writes the subtype as the integer value of the enum, not its name. The to and subj elements
    /// are left out when blank or whitespace-only, and their text is escaped through
    /// xml_utils.str_to_xml. delay_period_min is always written. unpack_from_xml matches on these
    /// exact tag names, so renaming a tag on either side silently breaks the round trip.
    /// </summary>
    public override string get_xml_val() {      
      string res_st = "<RCNotifyKyc>\r\n";
      res_st += "<not_sub_type>";
      res_st += ((int)not_sub_type).ToString();
      res_st += "</not_sub_type>\r\n";
      if(to_addr.Trim() != "") {
        res_st += "<to>";
        res_st += xml_utils.str_to_xml(to_addr);
        res_st += "</to>\r\n";
      }
      if(to_subj.Trim() != "") {
        res_st += "<subj>";
        res_st += xml_utils.str_to_xml(to_subj);
        res_st += "</subj>\r\n";
      }
      res_st += "<delay_period_min>";
      res_st += delay_period_min.ToString();
      res_st += "</delay_period_min>\r\n";
      res_st += "</RCNotifyKyc>\r\n";
      return res_st;
    }

    /// <summary>
    /// Reports a status change of an outgoing message. The body is built before the noter_on check,
    /// so it is composed even when sending is off. It holds the short status line followed by the
    /// message, ES and full status sections, each requested from out_msg_info with the argument 4.
    /// The timestamp is DateTime.Now in the local format at the moment of composition.
    /// </summary>
    public void try_send_notify_out_msg_report(RCSmtpNoterConfig smtpc,
                               lkcb_workflow.RCP5OutMessageInfo out_msg_info) {
      //сообщение
      string noter_mess = "Добрый день!\r\nСтатус отправки в Личный Кабинет Банка России изменился на: "+
        out_msg_info.get_short_last_status_info()+".\r\n\r\n";
      noter_mess += "Данные отправляемого сообщения:\r\n"+
        out_msg_info.get_tran_msg_info(4)+"\r\n";
      noter_mess += "Данные отправляемого ЭС в составе сообщения:\r\n"+
        out_msg_info.get_long_es_info(4)+"\r\n";
      noter_mess += "Данные по статусу:\r\n"+
        out_msg_info.get_full_last_status_info(4)+"\r\n";
      noter_mess +="\r\nДата формирования уведомления: "+System.DateTime.Now.ToString();
      //провели
      if(smtpc.noter_on) {
        // send_flag becomes true only after Send returns. Any exception thrown earlier, from a bad
        // address to an SMTP failure, leaves it false and leads to the queue fallback after the
        // try block.
        bool send_flag = false;
        System.Net.Mail.MailMessage meim = null;
        RCSendMail mm_obj = null;
        string to_str = "";
        try {//ядро meil
          meim = new System.Net.Mail.MailMessage();
          // A new client is created on every call, with port, SSL, host and timeout all taken from
          // smtpc, so changes to the config take effect on the next notification.
          System.Net.Mail.SmtpClient smtpC = new System.Net.Mail.SmtpClient();
          //общие SMTP настройки
          smtpC.Port = smtpc.smtp_port;
          smtpC.EnableSsl = smtpc.enable_ssl;
          smtpC.Host = smtpc.smtp_host;
          smtpC.Timeout = smtpc.time_out_ms;
          smtpC.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
          // A non-blank login switches to explicit credentials built from user_name_login and
          // user_name_pwd. Otherwise the client uses the default credentials of the account
          // running the process.
          if(smtpc.user_name_login.Trim() != "") {
            smtpC.UseDefaultCredentials = false;
            smtpC.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
          } else {
            //используем крендшл виндовс-пользователя
            smtpC.UseDefaultCredentials = true; ;
          }
          //адреса
          to_str = smtpc.user_to;
          // The notification's own to_addr, when not blank, replaces the config-wide user_to. The
          // chosen string is also the one written to the log and to the queue object.
          if(this.to_addr.Trim() != "") {
            to_str = this.to_addr;
          }
          meim.From = new System.Net.Mail.MailAddress(smtpc.user_from);
          System.Collections.Generic.List<string> to_list_st = null;
          // extract_to_list splits to_str into single addresses. Each one is parsed by
          // MailAddress, which throws FormatException on a malformed address; that exception is
          // caught below, so the message goes to the queue instead.
          base_utils.extract_to_list(to_str, out to_list_st);
          for(int i = 0; i < to_list_st.Count; i++) {
            meim.To.Add(new System.Net.Mail.MailAddress(to_list_st[i]));
          }
          //остальное
          meim.Subject = "SVK_Client_notification"; //это будет тема по умолчанию
          // The subject stays "SVK_Client_notification" unless to_subj holds non-whitespace text.
          // The queue object still receives to_subj as it is, even when it is blank.
          if(to_subj.Trim() != "") {
            meim.Subject = to_subj;//берем из свойств уведомления
          }
          meim.Body = noter_mess;
          meim.BodyEncoding = System.Text.Encoding.UTF8;
          // UTF-8 is set for both body and subject because they carry Cyrillic text. p_log_add and
          // mm_obj are then built before Send, so if Send throws, mm_obj already holds the body,
          // subject, recipients and log text for the queue.
          meim.SubjectEncoding = System.Text.Encoding.UTF8;
          //заготовка для лога EVENT
          string p_log_add = "На адрес(а) "+to_str+" направлено уведомление \"" +
            RCNotifyKyc.sub_type_to_str(not_sub_type) + "\" (ПЗСК)";
          //заготовка для очереди
          mm_obj = new RCSendMail(noter_mess, to_subj, to_str, p_log_add, this.name, smtpc);
          //отсылка
          smtpC.Send(meim);
          //все ок
          send_flag = true;
          // Reached only after a successful Send. The client is disposed here and the user-level
          // info event records p_log_add, which names the configured subtype through
          // sub_type_to_str.
          smtpC.Dispose();
          //
          new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER,
                     p_log_add, "").log();
        } catch(System.SystemException re) {
          // The wrapper object is created but not thrown, so control continues to the send_flag
          // check below.
          new RexBaseException(re);
        } catch(System.Exception e) {
          // For exceptions outside SystemException, the wrapper receives the message text in both
          // arguments; here too nothing is rethrown.
          new RexBaseException(e.Message, e.Message);
        }

        // A failed send hands mm_obj to the global queue and logs a system warning that names this
        // notification and the recipient string.
        if(!send_flag) {//не ушло добавляем в очередь
          RCSendMail.add_global_queue(mm_obj);
          new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                     "Ошибка отправки email уведомления '" + this.name +
                     "' пользователю " + to_str, "").log();
        }
      }//отложенная отправка
    }


    /// <summary>
    /// Reports an error while processing an outgoing report file. The body contains only the file
    /// path f_path and err_msg, indented by two spaces. The SMTP, recipient, subject and fallback
    /// steps match try_send_notify_out_msg_report.
    /// </summary>
    public void try_send_notify_out_err_msg_file(RCSmtpNoterConfig smtpc,
                       string f_path, string err_msg) {
      //сообщение
      string noter_mess = "Добрый день!\r\nПри обработке исходящего файла отчетности (ПЗСК), находящегося по пути:\r\n" +
        f_path +"\r\nвозникла ошибка: ";
      noter_mess += "  " + err_msg + "\r\n";
      noter_mess += "\r\nДата формирования уведомления: "+System.DateTime.Now.ToString();
      //провели
      if(smtpc.noter_on) {
        bool send_flag = false;
        System.Net.Mail.MailMessage meim = null;
        RCSendMail mm_obj = null;
        string to_str = "";
        try {//ядро meil
          meim = new System.Net.Mail.MailMessage();
          System.Net.Mail.SmtpClient smtpC = new System.Net.Mail.SmtpClient();
          //общие SMTP настройки
          smtpC.Port = smtpc.smtp_port;
          smtpC.EnableSsl = smtpc.enable_ssl;
          smtpC.Host = smtpc.smtp_host;
          smtpC.Timeout = smtpc.time_out_ms;
          smtpC.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
          if(smtpc.user_name_login.Trim() != "") {
            smtpC.UseDefaultCredentials = false;
            smtpC.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
          } else {
            //используем крендшл виндовс-пользователя
            smtpC.UseDefaultCredentials = true; ;
          }
          //адреса
          to_str = smtpc.user_to;
          if(this.to_addr.Trim() != "") {
            to_str = this.to_addr;
          }
          meim.From = new System.Net.Mail.MailAddress(smtpc.user_from);
          System.Collections.Generic.List<string> to_list_st = null;
          // Each address produced by extract_to_list must parse as a MailAddress; a single bad
          // entry aborts the whole send and sends the message to the queue.
          base_utils.extract_to_list(to_str, out to_list_st);
          for(int i = 0; i < to_list_st.Count; i++) {
            meim.To.Add(new System.Net.Mail.MailAddress(to_list_st[i]));
          }
          //остальное
          meim.Subject = "SVK_Client_notification"; //это будет тема по умолчанию
          if(to_subj.Trim() != "") {
            meim.Subject = to_subj;//берем из свойств уведомления
          }
          meim.Body = noter_mess;
          meim.BodyEncoding = System.Text.Encoding.UTF8;
          meim.SubjectEncoding = System.Text.Encoding.UTF8;
          //заготовка для лога EVENT
          string p_log_add = "На адрес(а) " + to_str + " направлено уведомление \"" +
            RCNotifyKyc.sub_type_to_str(not_sub_type) + "\" (ПЗСК)";
          //заготовка для очереди
          mm_obj = new RCSendMail(noter_mess, to_subj, to_str, p_log_add, this.name, smtpc);
          //отсылка
          smtpC.Send(meim);
          //все ок
          send_flag = true;
          smtpC.Dispose();
          //
          new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER,
                     p_log_add, "").log();
        } catch(System.SystemException re) {
          new RexBaseException(re);
        } catch(System.Exception e) {
          new RexBaseException(e.Message, e.Message);
        }

        if(!send_flag) {//не ушло добавляем в очередь
          RCSendMail.add_global_queue(mm_obj);
          new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                     "Ошибка отправки email уведомления '" + this.name +
                     "' пользователю " + to_str, "").log();
        }
      }//отложенная отправка
    }

    /// <summary>
    /// Reports an error while processing an outgoing ES. The body adds the short file name from
    /// doc_req, err_msg, and doc_req.get_short_info(true). Sending follows the same sequence as the
    /// other senders.
    /// </summary>
    public void try_send_notify_out_err_msg(RCSmtpNoterConfig smtpc,
                       lkcb_workflow.DocKycReq doc_req, string err_msg) {
      //сообщение
      string noter_mess = "Добрый день!\r\nПри обработке исходящего файла отчетности (ПЗСК) "+
        doc_req.get_short_f_name+" возникла ошибка:\r\n";
      noter_mess += "  " + err_msg+"\r\n";
      //----------------------------------------
      noter_mess += "\r\nДанные ЭС: "+doc_req.get_short_info(true);
      // Unlike the incoming-envelope senders, the ES data here is appended on a single line after
      // a label.
      noter_mess += "\r\nДата формирования уведомления: " + System.DateTime.Now.ToString();
      //провели
      if(smtpc.noter_on) {
        bool send_flag = false;
        System.Net.Mail.MailMessage meim = null;
        RCSendMail mm_obj = null;
        string to_str = "";
        try {//ядро meil
          meim = new System.Net.Mail.MailMessage();
          System.Net.Mail.SmtpClient smtpC = new System.Net.Mail.SmtpClient();
          //общие SMTP настройки
          smtpC.Port = smtpc.smtp_port;
          smtpC.EnableSsl = smtpc.enable_ssl;
          smtpC.Host = smtpc.smtp_host;
          smtpC.Timeout = smtpc.time_out_ms;
          smtpC.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
          // Credential choice is the same as in the other senders: explicit login when one is
          // configured, otherwise default credentials.
          if(smtpc.user_name_login.Trim() != "") {
            smtpC.UseDefaultCredentials = false;
            smtpC.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
          } else {
            //используем крендшл виндовс-пользователя
            smtpC.UseDefaultCredentials = true; ;
          }
          //адреса
          to_str = smtpc.user_to;
          if(this.to_addr.Trim() != "") {
            to_str = this.to_addr;
          }
          meim.From = new System.Net.Mail.MailAddress(smtpc.user_from);
          System.Collections.Generic.List<string> to_list_st = null;
          base_utils.extract_to_list(to_str, out to_list_st);
          for(int i = 0; i < to_list_st.Count; i++) {
            meim.To.Add(new System.Net.Mail.MailAddress(to_list_st[i]));
          }
          //остальное
          meim.Subject = "SVK_Client_notification"; //это будет тема по умолчанию
          if(to_subj.Trim() != "") {
            meim.Subject = to_subj;//берем из свойств уведомления
          }
          meim.Body = noter_mess;
          meim.BodyEncoding = System.Text.Encoding.UTF8;
          meim.SubjectEncoding = System.Text.Encoding.UTF8;
          //заготовка для лога EVENT
          string p_log_add = "На адрес(а) " + to_str + " направлено уведомление \"" +
            RCNotifyKyc.sub_type_to_str(not_sub_type) + "\" (ПЗСК)";
          //заготовка для очереди
          mm_obj = new RCSendMail(noter_mess, to_subj, to_str, p_log_add, this.name, smtpc);
          //отсылка
          smtpC.Send(meim);
          //все ок
          send_flag = true;
          smtpC.Dispose();
          //
          new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER,
                     p_log_add, "").log();
        } catch(System.SystemException re) {
          new RexBaseException(re);
        } catch(System.Exception e) {
          new RexBaseException(e.Message, e.Message);
        }

        if(!send_flag) {//не ушло добавляем в очередь
          RCSendMail.add_global_queue(mm_obj);
          new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                     "Ошибка отправки email уведомления '" + this.name +
                     "' пользователю " + to_str, "").log();
        }
      }//отложенная отправка
    }

    /// <summary>
    /// Reports errors found in an incoming transport envelope. The errors are listed one per line
    /// and numbered from 1, then followed by the multiline envelope data. An empty errors list
    /// still sends the header, with no numbered lines.
    /// </summary>
    public void try_send_notify_in_err_msg(RCSmtpNoterConfig smtpc,
                       lkcb_workflow.DocP5TranReq tran_req, System.Collections.Generic.List<string> errors) {
      //сообщение
      string noter_mess = "Добрый день!\r\nПри обработке входящего транспортного конверта (ПЗСК) " +
        tran_req.get_short_f_name + " возникли ошибки:\r\n";
      // Numbering is i+1. For example, errors ["A","B"] produce the lines "     1: A" and "     2:
      // B", each ending in CRLF.
      for(int i = 0; i < errors.Count; i++) {
        noter_mess += "     "+(i+1).ToString()+": "+errors[i]+"\r\n";
      }
      //-----------------
      noter_mess += "\r\nДанные конверта:\r\n"+tran_req.get_info_multyline();
      noter_mess += "\r\nДата формирования уведомления: " + System.DateTime.Now.ToString();
      //провели
      if(smtpc.noter_on) {
        bool send_flag = false;
        System.Net.Mail.MailMessage meim = null;
        RCSendMail mm_obj = null;
        string to_str = "";
        try {//ядро meil
          meim = new System.Net.Mail.MailMessage();
          System.Net.Mail.SmtpClient smtpC = new System.Net.Mail.SmtpClient();
          //общие SMTP настройки
          smtpC.Port = smtpc.smtp_port;
          smtpC.EnableSsl = smtpc.enable_ssl;
          smtpC.Host = smtpc.smtp_host;
          smtpC.Timeout = smtpc.time_out_ms;
          smtpC.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
          if(smtpc.user_name_login.Trim() != "") {
            smtpC.UseDefaultCredentials = false;
            smtpC.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
          } else {
            //используем крендшл виндовс-пользователя
            smtpC.UseDefaultCredentials = true; ;
          }
          //адреса
          to_str = smtpc.user_to;
          if(this.to_addr.Trim() != "") {
            to_str = this.to_addr;
          }
          meim.From = new System.Net.Mail.MailAddress(smtpc.user_from);
          System.Collections.Generic.List<string> to_list_st = null;
          base_utils.extract_to_list(to_str, out to_list_st);
          for(int i = 0; i < to_list_st.Count; i++) {
            meim.To.Add(new System.Net.Mail.MailAddress(to_list_st[i]));
          }
          //остальное
          meim.Subject = "SVK_Client_notification"; //это будет тема по умолчанию
          if(to_subj.Trim() != "") {
            meim.Subject = to_subj;//берем из свойств уведомления
          }
          meim.Body = noter_mess;
          meim.BodyEncoding = System.Text.Encoding.UTF8;
          meim.SubjectEncoding = System.Text.Encoding.UTF8;
          //заготовка для лога EVENT
          string p_log_add = "На адрес(а) " + to_str + " направлено уведомление \"" +
            RCNotifyKyc.sub_type_to_str(not_sub_type) + "\" (ПЗСК)";
          //заготовка для очереди
          mm_obj = new RCSendMail(noter_mess, to_subj, to_str, p_log_add, this.name, smtpc);
          //отсылка
          smtpC.Send(meim);
          //все ок
          send_flag = true;
          smtpC.Dispose();
          //
          new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER,
                     p_log_add, "").log();
        } catch(System.SystemException re) {
          new RexBaseException(re);
        } catch(System.Exception e) {
          new RexBaseException(e.Message, e.Message);
        }

        // Only a failed or never-attempted send reaches the queue; successful sends were already
        // logged inside the try block.
        if(!send_flag) {//не ушло добавляем в очередь
          RCSendMail.add_global_queue(mm_obj);
          new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                     "Ошибка отправки email уведомления '" + this.name +
                     "' пользователю " + to_str, "").log();
        }
      }//отложенная отправка
    }

    /// <summary>
    /// Reports a processed incoming envelope. proc_err_c is only printed in the header and has no
    /// other effect on the message. The body lists every unpacked ES in order, numbered from 1.
    /// </summary>
    public void try_send_notify_in_msg(RCSmtpNoterConfig smtpc, 
                       lkcb_workflow.DocP5TranReq tran_req, System.Collections.Generic.List<lkcb_workflow.DocKycReq> es_docs,int proc_err_c) {
      //сообщение
      string noter_mess = "Добрый день!\r\nОбработан входящий транспортный конверт (ПЗСК) - " +
        tran_req.get_short_f_name + " (ошибок - "+proc_err_c.ToString() + "):\r\n";
      // The envelope text is appended right after the header with no separator, so the line breaks
      // come from get_info_multyline itself.
      noter_mess += tran_req.get_info_multyline();
      // For example, with three documents this line reads "В составе ТК распаковано 3 ЭС:",
      // followed by items 1 to 3, each built from get_short_info(true).
      noter_mess += "В составе ТК распаковано " + es_docs.Count + " ЭС:\r\n";
      for(int i = 0; i < es_docs.Count; i++) {
        noter_mess += "   "+(i+1).ToString()+ ": " + es_docs[i].get_short_info(true) + "\r\n";
      }
      //-----------------
      noter_mess += "\r\nДата формирования уведомления: " + System.DateTime.Now.ToString();
      //провели
      if(smtpc.noter_on) {
        bool send_flag = false;
        System.Net.Mail.MailMessage meim = null;
        RCSendMail mm_obj = null;
        string to_str = "";
        try {//ядро meil
          meim = new System.Net.Mail.MailMessage();
          System.Net.Mail.SmtpClient smtpC = new System.Net.Mail.SmtpClient();
          //общие SMTP настройки
          smtpC.Port = smtpc.smtp_port;
          smtpC.EnableSsl = smtpc.enable_ssl;
          smtpC.Host = smtpc.smtp_host;
          smtpC.Timeout = smtpc.time_out_ms;
          smtpC.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
          if(smtpc.user_name_login.Trim() != "") {
            smtpC.UseDefaultCredentials = false;
            smtpC.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
          } else {
            //используем крендшл виндовс-пользователя
            smtpC.UseDefaultCredentials = true; ;
          }
          //адреса
          to_str = smtpc.user_to;
          if(this.to_addr.Trim() != "") {
            to_str = this.to_addr;
          }
          meim.From = new System.Net.Mail.MailAddress(smtpc.user_from);
          System.Collections.Generic.List<string> to_list_st = null;
          base_utils.extract_to_list(to_str, out to_list_st);
          for(int i = 0; i < to_list_st.Count; i++) {
            meim.To.Add(new System.Net.Mail.MailAddress(to_list_st[i]));
          }
          //остальное
          meim.Subject = "SVK_Client_notification"; //это будет тема по умолчанию
          // As in the other senders, a blank to_subj leaves the default subject in place.
          if(to_subj.Trim() != "") {
            meim.Subject = to_subj;//берем из свойств уведомления
          }
          meim.Body = noter_mess;
          meim.BodyEncoding = System.Text.Encoding.UTF8;
          meim.SubjectEncoding = System.Text.Encoding.UTF8;
          //заготовка для лога EVENT
          string p_log_add = "На адрес(а) " + to_str + " направлено уведомление \"" +
            RCNotifyKyc.sub_type_to_str(not_sub_type) + "\" (ПЗСК)";
          //заготовка для очереди
          mm_obj = new RCSendMail(noter_mess, to_subj, to_str, p_log_add, this.name, smtpc);
          //отсылка
          smtpC.Send(meim);
          //все ок
          send_flag = true;
          smtpC.Dispose();
          //
          new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER,
                     p_log_add, "").log();
        } catch(System.SystemException re) {
          new RexBaseException(re);
        } catch(System.Exception e) {
          new RexBaseException(e.Message, e.Message);
        }

        // Same fallback: the prepared message is queued and a warning is logged with the
        // notification name and recipients.
        if(!send_flag) {//не ушло добавляем в очередь
          RCSendMail.add_global_queue(mm_obj);
          new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                     "Ошибка отправки email уведомления '" + this.name +
                     "' пользователю " + to_str, "").log();
        }
      }//отложенная отправка
    }

    /// <summary>
    /// If the input equals the fixed placeholder string, the method returns before any parsing,
    /// leaving every field unchanged. Otherwise it loads the XML, finds the RCNotifyKyc element,
    /// and updates a field for each child element whose name it knows. Elements it does not know
    /// are ignored, and fields with no matching element keep their current values.
    /// </summary>
    public override void unpack_from_xml(string _xml_data) {
      //по умолчанию для планировщика задач в хпм
      if(_xml_data == "aaaaaaaaa")
        return;
      //
      System.Xml.XmlDocument xlmd = new System.Xml.XmlDocument();
      System.IO.StringReader st_str = new System.IO.StringReader(_xml_data);
      xlmd.Load(st_str);
      // Indexing an XmlNodeList past its end returns null, so input without an RCNotifyKyc element
      // leaves the object unchanged.
      System.Xml.XmlNode nod_opt = xlmd.GetElementsByTagName("RCNotifyKyc")[0];
      if(nod_opt == null) return;
      for(int i = 0; i < nod_opt.ChildNodes.Count; i++) {
        // Every child is cast to XmlElement. The fragment therefore has to contain only element
        // children, as get_xml_val writes; whitespace nodes are dropped by the default XmlDocument
        // load.
        System.Xml.XmlElement xnd = (System.Xml.XmlElement)nod_opt.ChildNodes[i];
        string val_nod = xnd.InnerText;
        if(xnd.Name == "not_sub_type") {
          // int.Parse throws on non-numeric text. The parsed number is cast to the enum without a
          // range check, so an unknown value becomes a subtype that sub_type_to_str maps to "".
          not_sub_type = (RCNotifyKycType)(int.Parse(val_nod));
        }
        if(xnd.Name == "to") {
          to_addr = val_nod;
        }
        if(xnd.Name == "subj") {
          to_subj = val_nod;
        }
        if(xnd.Name == "delay_period_min") {
          // TryParse writes 0 into delay_period_min when the text is not a valid integer, so a bad
          // value gives a delay of 0, not the default 2.
          int.TryParse(val_nod.Trim(), out delay_period_min);
        }
      }
    }

    /// <summary>
    /// Maps the four known subtypes to their display strings. Any other value returns "", which
    /// sub_type_from_str turns back into NOTIFY_KYC_IN_REPORT.
    /// </summary>
    public static string sub_type_to_str(RCNotifyKycType _nt) {
      if(_nt == RCNotifyKycType.NOTIFY_KYC_IN_CHECK_ERROR) {
        return "Ошибка обработки входящих";
      }
      if(_nt == RCNotifyKycType.NOTIFY_KYC_OUT_CHECK_ERROR) {
        return "Ошибка обработки и отправки исходящих";
      }
      if(_nt == RCNotifyKycType.NOTIFY_KYC_IN_REPORT) {
        return "Прием отчетности";
      }
      if(_nt == RCNotifyKycType.NOTIFY_KYC_OUT_REPORT) {
        return "Отправка отчетности и изменение статуса";
      }
      return "";
    }

    /// <summary>
    /// The list order is: incoming errors, outgoing errors, incoming report, outgoing report. A
    /// caller that maps list positions to subtypes depends on this order.
    /// </summary>
    public static System.Collections.Generic.List<string> enum_all_sub_types_to_strlist() {
      return new System.Collections.Generic.List<string>() {
        sub_type_to_str(RCNotifyKycType.NOTIFY_KYC_IN_CHECK_ERROR),
        sub_type_to_str(RCNotifyKycType.NOTIFY_KYC_OUT_CHECK_ERROR),
        sub_type_to_str(RCNotifyKycType.NOTIFY_KYC_IN_REPORT),
        sub_type_to_str(RCNotifyKycType.NOTIFY_KYC_OUT_REPORT) };
    }

    /// <summary>
    /// Compares the input against each display string in turn. A string that matches none of them,
    /// including "", falls back to NOTIFY_KYC_IN_REPORT.
    /// </summary>
    public static RCNotifyKycType sub_type_from_str(string _st) {
      if(_st == sub_type_to_str(RCNotifyKycType.NOTIFY_KYC_IN_CHECK_ERROR))
        return RCNotifyKycType.NOTIFY_KYC_IN_CHECK_ERROR;

      if(_st == sub_type_to_str(RCNotifyKycType.NOTIFY_KYC_OUT_CHECK_ERROR))
        return RCNotifyKycType.NOTIFY_KYC_OUT_CHECK_ERROR;

      if(_st == sub_type_to_str(RCNotifyKycType.NOTIFY_KYC_IN_REPORT))
        return RCNotifyKycType.NOTIFY_KYC_IN_REPORT;

      if(_st == sub_type_to_str(RCNotifyKycType.NOTIFY_KYC_OUT_REPORT))
        return RCNotifyKycType.NOTIFY_KYC_OUT_REPORT;

      return RCNotifyKycType.NOTIFY_KYC_IN_REPORT;
    }

  }//клас
}
