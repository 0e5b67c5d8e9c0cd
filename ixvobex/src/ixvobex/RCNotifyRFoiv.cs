/*
 * Holds the settings of the RFOIV email notification and sends the notification about a status
 * change of an outgoing message. Settings round-trip as XML through get_xml_val and
 * unpack_from_xml under the RCNotifyRFoiv root element. The sender builds the body, and only when
 * noter_on is set creates a new SmtpClient and sends synchronously. If the send fails, the
 * prepared RCSendMail is queued and a warning is logged. Messages from the test flow get a banner
 * at the top of the body and, through get_subj, a prefix in the subject.
 */
namespace ixvobex {
  /// <summary>mail-уведомления для rfoiv обмена</summary>
  public class RCNotifyRFoiv: RCNotify {
    /// <summary>Тип уведомления для rfoiv</summary>
    public RCNotifyRFoivType not_sub_type = RCNotifyRFoivType.NOTIFY_RVOIV_OUT_REPORT;
    /// <summary>Задержка выполнения уведомления относительно времени создания объекта отчетности - в минутах</summary>
    protected int delay_period_min = 2;

    /// <summary>
    /// The base receives the fixed category NOTIFY_TYPE_RFOIV and false; delay_period_min starts at
    /// 2.
    /// </summary>
    public RCNotifyRFoiv(string _name, int _id,
                         RCNotifyRFoivType _not_sub_type)
                    : base(RCNotifyType.NOTIFY_TYPE_RFOIV, false, _id, _name) {
      not_sub_type = _not_sub_type;
    }

    /// <summary>
    /// Copies the subtype and the protected delay; the base copies the inherited fields.
    /// </summary>
    public RCNotifyRFoiv(RCNotifyRFoiv _other):base(_other) {
      not_sub_type = _other.not_sub_type;
      delay_period_min = _other.delay_period_min;
    }

    /// <summary>
    /// Returns the fixed panel index 17 for this notification kind.
    /// </summary>
    public override int get_tab_panel_index() {
      return 17;
    }

    /// <summary>
    /// Same format rules as the KYC fragment: the subtype as an integer, to and subj only when not
    /// blank, and the delay always present.
    /// </summary>
    public override string get_xml_val() {      
      string res_st = "<RCNotifyRFoiv>\r\n";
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
      res_st += "</RCNotifyRFoiv>\r\n";
      return res_st;
    }
    
    /// <summary>
    /// Works the same way as the KYC parser but looks for the RCNotifyRFoiv element, so a fragment
    /// saved by the other class is ignored here.
    /// </summary>
    public override void unpack_from_xml(string _xml_data) {
      //по умолчанию для планировщика задач в хпм
      if(_xml_data == "aaaaaaaaa")
        return;
      //
      System.Xml.XmlDocument xlmd = new System.Xml.XmlDocument();
      System.IO.StringReader st_str = new System.IO.StringReader(_xml_data);
      xlmd.Load(st_str);
      System.Xml.XmlNode nod_opt = xlmd.GetElementsByTagName("RCNotifyRFoiv")[0];
      if(nod_opt == null) return;
      for(int i = 0; i < nod_opt.ChildNodes.Count; i++) {
        System.Xml.XmlElement xnd = (System.Xml.XmlElement)nod_opt.ChildNodes[i];
        string val_nod = xnd.InnerText;
        if(xnd.Name == "not_sub_type") {
          not_sub_type = (RCNotifyRFoivType)(int.Parse(val_nod));
        }
        if(xnd.Name == "to") {
          to_addr = val_nod;
        }
        if(xnd.Name == "subj") {
          to_subj = val_nod;
        }
        if(xnd.Name == "delay_period_min") {
          // A non-integer delay leaves delay_period_min at 0.
          int.TryParse(val_nod.Trim(), out delay_period_min);
        }
      }
    }

    //---RFoiv ОТПРАВКА
    public void try_send_notify_out_msg_report(RCSmtpNoterConfig smtpc,
                               lkcb_workflow.RCP5OutMessageInfo out_msg_info) {
      //сообщение
      string noter_mess = "";
      // For the test flow, the banner line from test_flow_st_prefix comes before the greeting.
      if(out_msg_info.get_test_flow_flag) {
        noter_mess = test_flow_st_prefix;
      }
      noter_mess += "Добрый день!\r\nСтатус отправки в Личный Кабинет Банка России изменился на: " +
        out_msg_info.get_short_last_status_info() + ".\r\n\r\n";
      noter_mess += "Данные отправляемого сообщения:\r\n" +
        out_msg_info.get_tran_msg_info(4) + "\r\n";
      noter_mess += "Реквизиты архива РФОИВ в составе сообщения:\r\n" +
        out_msg_info.get_long_es_info(4) + "\r\n";
      noter_mess += "Данные по статусу:\r\n" +
        out_msg_info.get_full_last_status_info(4) + "\r\n";
      noter_mess += "\r\nДата формирования уведомления: " + System.DateTime.Now.ToString();
      //провели
      if(smtpc.noter_on) {
        bool send_flag = false;
        string to_str = "";
        RCSendMail mm_obj = null;
        try {//ядро meil
          System.Net.Mail.MailMessage meim = new System.Net.Mail.MailMessage();
          System.Net.Mail.SmtpClient smtpC = new System.Net.Mail.SmtpClient();
          //общие SMTP настройки
          smtpC.Port = smtpc.smtp_port;
          smtpC.EnableSsl = smtpc.enable_ssl;
          smtpC.Host = smtpc.smtp_host;
          smtpC.Timeout = smtpc.time_out_ms;
          smtpC.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
          // A non-blank login uses explicit credentials; otherwise the account's default
          // credentials are used.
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
          // The test-flow subject prefix is applied only when to_subj is not blank; otherwise the
          // default subject goes out without it.
          if(to_subj.Trim() != "") {
            meim.Subject = this.get_subj(out_msg_info.get_test_flow_flag,to_subj);//берем из свойств уведомления
          }
          meim.Body = noter_mess;
          meim.BodyEncoding = System.Text.Encoding.UTF8;
          // The log text adds the subtype string and the result of
          // DocCbAzvDbFactory.get_task_name(false). The queue object receives get_subj's result
          // even when to_subj is blank, so in the test flow that subject is just the prefix
          // "ТЕСТОВЫЙ ПОТОК ЕПВВ, ".
          meim.SubjectEncoding = System.Text.Encoding.UTF8;
          //заготовка для лога EVENT
          string p_log_add = "На адрес(а) " + to_str + " направлено уведомление \"" +
            RCNotifyRFoiv.sub_type_to_str(not_sub_type) + ", "+cb_azv.DocCbAzvDbFactory.get_task_name(false);
          //заготовка для очереди
          mm_obj = new RCSendMail(noter_mess,
                                  this.get_subj(out_msg_info.get_test_flow_flag,to_subj), 
                                  to_str, p_log_add, this.name, smtpc);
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

        // Failure path: mm_obj is queued for a later send and a system warning names this
        // notification and its recipients.
        if(!send_flag) {//не ушло добавляем в очередь
          RCSendMail.add_global_queue(mm_obj);
          new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                     "Ошибка отправки email уведомления '" + this.name +
                     "' пользователю " + to_str, "").log();
        }
      }//отложенная отправка
    }
   
    //----------------------------------------------------------------------
    public string get_subj(bool is_test_flow,string orig_subj) {
      // For example, (true, "Отчет") returns "ТЕСТОВЫЙ ПОТОК ЕПВВ, Отчет", while (false, "Отчет")
      // returns "Отчет" unchanged.
      if(is_test_flow) {
        return "ТЕСТОВЫЙ ПОТОК ЕПВВ, " + orig_subj;
      }
      return orig_subj;
    }

    /// <summary>
    /// The banner is shared by all instances and placed at the start of test-flow bodies, before
    /// the greeting.
    /// </summary>
    protected static string test_flow_st_prefix = "============================ ТЕСТОВЫЙ ПОТОК ЕПВВ =========================== \r\n";

    //---RFoiv обмен
    public static string sub_type_to_str(RCNotifyRFoivType _nt) {
      // Only NOTIFY_RVOIV_OUT_REPORT has a display string; every other value returns "".
      if(_nt == RCNotifyRFoivType.NOTIFY_RVOIV_OUT_REPORT) {
        return "Отправка отчетности и изменение статуса";
      }
      return "";
    }

    /// <summary>
    /// A single-entry list, because only one subtype has a display string.
    /// </summary>
    public static System.Collections.Generic.List<string> enum_all_sub_types_to_strlist() {
      return new System.Collections.Generic.List<string>() {
        sub_type_to_str(RCNotifyRFoivType.NOTIFY_RVOIV_OUT_REPORT)};
    }

    /// <summary>
    /// Joins the caption for this object's n_type with the subtype display string, separated by ",
    /// ".
    /// </summary>
    public override string get_default_subject() {
      return ixvobex.RCNotify.get_not_caption_by_type(this.n_type) + ", " +
                                  RCNotifyRFoiv.sub_type_to_str(this.not_sub_type);
    }

    //---------------------------
    public static RCNotifyRFoivType sub_type_from_str(string _st) {
      // Returns NOTIFY_RVOIV_OUT_REPORT whether or not the string matches, so every input,
      // including "", gives that subtype.
      if(_st == RCNotifyRFoiv.sub_type_to_str(RCNotifyRFoivType.NOTIFY_RVOIV_OUT_REPORT))
        return RCNotifyRFoivType.NOTIFY_RVOIV_OUT_REPORT;
      return RCNotifyRFoivType.NOTIFY_RVOIV_OUT_REPORT;
    }
   
  }//класс
}
