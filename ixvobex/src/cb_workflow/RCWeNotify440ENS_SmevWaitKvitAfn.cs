/*
 * Reports outgoing ENS archives sent through SMEV that have had no FNS receipt within wait_min
 * minutes. inspect picks candidate containers from S_FNS_FILES created in the last five days and
 * drops any already marked with an event. It then gets each one's send time from
 * RCWeNotify440ENS_SmevWaitSend.get_rex_send_arch_time and keeps those sent before the cutoff,
 * marking each one as it goes. The kept archives go to notify_user as three parallel lists and
 * make up one message, which is logged or mailed; if the mail fails, the prepared RCSendMail is
 * handed to the global queue. The settings round-trip through get_xml_val and unpack_from_xml.
 */
using Npgsql;
using ixvobex;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.Net.Mail;
using System.Text;
using System.Xml;

namespace cb_workflow
{
    public class RCWeNotify440ENS_SmevWaitKvitAfn : RCWeNotify
    {
        /// <summary>
        /// When true, each reported archive is followed by the names of its files.
        /// </summary>
        public bool show_files_list;

        #region Настройки
        /// <summary>
        ///  Таймаут ожидания переданного архива
        /// </summary>
        public int wait_min = 120;

        /// <summary>
        /// Типовой конструктор - для создания НОВЫХ ТИПОВ, определяемых пользователем
        /// </summary>
        /// <param name="_name">Имя</param>
        /// <param name="_id">Идентификатор</param>
        public RCWeNotify440ENS_SmevWaitKvitAfn(string _name, int _id) :
            base(EnWeType.EN_WE_TYPE_440ENS_SMEV_WAIT_ARCH_KVIT_IN, _id, _name)
        {
        }

        /// <summary>
        /// При восстановлении из настроек (поиск в БД перенесён на уровень выше)
        /// </summary>
        /// <param name="dr">Считанная строка из БД - из таблицы s_we_type</param>
        public RCWeNotify440ENS_SmevWaitKvitAfn(NpgsqlDataReader dr) : base(dr)
        {
        }
        /// <summary>
        /// Copies wait_min and show_files_list on top of the state copied by the base constructor.
        /// </summary>
        public RCWeNotify440ENS_SmevWaitKvitAfn(RCWeNotify440ENS_SmevWaitKvitAfn _other) : base(_other)
        {
            wait_min = _other.wait_min;
            show_files_list = _other.show_files_list;
        }
        #endregion


        public override int get_tab_panel_index()
        {
            return (int)EWeConfig.UA_CFG_PAGE_NOTIFY440ENS_SMEV_WAIT_ARCH_KVIT_IN;
        }
        /// <summary>
        /// No settings are needed for this check, so it is always available.
        /// </summary>
        protected override bool check_ability(PsDb db_conn)
        {
            return true;
        }

        public override void inspect(PsDb db_conn, RCSmtpNoterConfig smtpc)
        {

            // Only containers created in the last five days are looked at; older ones are never
            // reported.
            DateTime start_dt = DateTime.Now.AddDays(-5);
            List<int> not_send_iterer = new List<int>();
            List<string> not_send_iterer_names = new List<string>();
            NpgsqlDataReader dr = null;
            // Picks SMEV rows with volume_id 1, IO_TYPE bit 0, no smev_flow_type, a container id
            // and short name, and neither the ERR_OUT_READ nor the ERR_OUT_IO bit set in
            // proc_status.
            db_conn.do_exec_query("SELECT " + RCSqlCmds.TR_FILE_ID + ", tr_short_name" +
                " FROM " + RCSqlCmds.S_FNS_FILES + " WHERE volume_id=" + 1.ToString() +
                " AND " + RCSqlCmds.IO_TYPE + " = B'" + 0.ToString() + "'" +
                " AND dt_create >= " + sql_utils.DateTime_ToSqlDateStr(start_dt, true) +
                " AND smev_flow_type IS NULL " +
                " AND  is_smev AND " + RCSqlCmds.TR_FILE_ID + " IS NOT NULL AND tr_short_name IS NOT NULL " +
                " AND (proc_status & " + ((UInt32)(EFnsProcStatusFlag.FNS_PROC_STATUS_ERR_OUT_READ | EFnsProcStatusFlag.FNS_PROC_STATUS_ERR_OUT_IO)).ToString() + ") = 0 " +
                " ORDER BY " + RCSqlCmds.TR_FILE_ID + "", out dr, true, true);
            // Rows are ordered by container id, so repeats come next to each other, and comparing
            // with the previous id keeps one entry per container, e.g. ids 5, 5, 7 give 5 and 7.
            int old_tr_id = 0;
            while (dr.Read())
            {
                int tr_file_id = (int)dr[RCSqlCmds.TR_FILE_ID];
                if (tr_file_id != old_tr_id)
                { // дополнительная защита - чтоб не было повторов
                    not_send_iterer.Add(tr_file_id);
                    not_send_iterer_names.Add(dr["tr_short_name"] as string);
                }

                old_tr_id = tr_file_id;
            } // пробег по исходящим контейнерам
            dr.Close();


            // проверка - что для данного контейнера (tr_file_id) - ещё не было события про этот контейнер: EN_WE_EL_TYPE_440ENS_SMEV_WAIT_ARCH_KVIT_IN
            for (int i = 0; i < not_send_iterer.Count; i++)
            {
                // Removing at i and stepping i back keeps the id and name lists aligned and makes
                // sure the element that moves into slot i is not skipped.
                if (is_exist_we_event_by_int_key(EnWeElType.EN_WE_EL_TYPE_440ENS_SMEV_WAIT_ARCH_KVIT_IN, not_send_iterer[i], db_conn))
                { // если по данному контейнеру уже формировалось событие - то его - нужно удалить из контроля...
                    not_send_iterer.RemoveAt(i);
                    not_send_iterer_names.RemoveAt(i);
                    i--;
                }
            }


            // Negative minutes, so AddMinutes gives the cutoff: with wait_min 120 at 14:00 the
            // cutoff is 12:00, and an archive sent at 11:50 is reported.
            double wait_min_sign = wait_min * -1;
            List<DateTime> initial_dt_send = new List<DateTime>();
            List<string> arch_short_nms = new List<string>();
            List<int> s_arch_ids = new List<int>();

            for (int i = 0; i < not_send_iterer.Count; i++)
            {
                DateTime dt_rex_send_arch = RCWeNotify440ENS_SmevWaitSend.get_rex_send_arch_time(not_send_iterer[i], db_conn);
                // MinValue means the archive has not been sent yet; it gets no mark and is looked
                // at again on the next run.
                if (dt_rex_send_arch != DateTime.MinValue) // если уже отправлен архив...
                {
                    if (dt_rex_send_arch < DateTime.Now.AddMinutes(wait_min_sign))
                    { // оподание силы во времени!!! - ждём пешечку
                        initial_dt_send.Add(dt_rex_send_arch);
                        arch_short_nms.Add(not_send_iterer_names[i]);
                        // The mark is written before notify_user runs and uses the same element
                        // type and key that the check above looks for, so the archive is dropped
                        // on later runs whether or not the mail goes out.
                        update_we_event_by_int_key(EnWeElType.EN_WE_EL_TYPE_440ENS_SMEV_WAIT_ARCH_KVIT_IN, not_send_iterer[i], true, db_conn); // напоминаем - что событие уже обработано
                        s_arch_ids.Add(not_send_iterer[i]);
                    }
                }
            }

            if (initial_dt_send.Count > 0)
                notify_user(smtpc, initial_dt_send, arch_short_nms, s_arch_ids, db_conn);
        }

        /// <summary>
        /// The three lists are parallel: entry i of each describes the same archive.
        /// </summary>
        protected void notify_user(RCSmtpNoterConfig smtpc, List<DateTime> initial_dt_send, List<string> arch_name, List<int> arch_ids, PsDb db_conn)
        {
            string add_text = "";
            for (int i = 0; i < initial_dt_send.Count; i++)
            {
                add_text += "     " + (i + 1).ToString();
                add_text += ") Исходящий архив " + arch_name[i] + ", сформированный на отправку по ЕНС (через СМЭВ) " + initial_dt_send[i].ToString() + " - на данный момент не получил квитанцию ФНС о принятии архива.\r\n";

                if (show_files_list)
                {
                    // File names are read only when show_files_list is set, with one query per
                    // archive.
                    List<string> files = get_files_list_in_afn_by_tr_id(arch_ids[i], db_conn);
                    add_text += "Список файлов:\r\n";
                    for (int j = 0; j < files.Count; j++)
                    {
                        // The test is j > 100, so up to 101 names are listed before the rest are
                        // summed up, e.g. 150 files give 101 names and "...ещё 49".
                        if (j > 100)
                        {
                            add_text += "...а также ещё " + (files.Count - j).ToString() + " файлов...\r\n";
                            break;
                        }
                        else
                            add_text += files[j] + "\r\n";
                    }
                }
            }
            add_text += "\r\nВремя ожидания квитанции превысило заданный таймаут - " + wait_min.ToString() + " мин.).\r\n";

            string body_text = "Уважаемый сотрудник банка, данное уведомление сформировано по результатам контроля отправки ЭС в рамках обмена по ЕНС.\r\n\r\n" + add_text;

            body_text += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();

            string log_msg = "Обнаружены исходящие архивы по ЕНС (СМЭВ), на которые не пришла квитанция ФНС...";


            // With noter_on off the text is only logged as a warning and no mail is prepared.
            if (!smtpc.noter_on)
            {
                // если включены системные извещения - то не будем слать письму - лишь внесём запись в системный журнал
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, log_msg, add_text).log();
                return;
            }


            bool b_send_ok = false;
            string s_user_to = "";
            RCSendMail rsm = null;

            try
            {
                MailMessage msg = new MailMessage();
                SmtpClient client = new SmtpClient();

                client.Port = smtpc.smtp_port;
                client.EnableSsl = smtpc.enable_ssl;
                client.Host = smtpc.smtp_host;
                client.Timeout = smtpc.time_out_ms;
                client.DeliveryMethod = SmtpDeliveryMethod.Network;
                if (smtpc.user_name_login.Trim() != "")
                {
                    client.UseDefaultCredentials = false;
                    client.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                }
                else
                    client.UseDefaultCredentials = true;

                s_user_to = smtpc.user_to;
                // A non-blank to_addr replaces the recipient list from the SMTP settings.
                if (to_addr.Trim() != "") // Адрес получателя
                {
                    s_user_to = to_addr;
                }

                msg.From = new MailAddress(smtpc.user_from);
                List<string> lst_to = null;
                base_utils.extract_to_list(s_user_to, out lst_to);
                for (int i = 0; i < lst_to.Count; i++)
                {
                    msg.To.Add(new MailAddress(lst_to[i]));
                }

                msg.Subject = "SVK_Client_notification";
                if (to_subj.Trim() != "") // Тема письма
                {
                    msg.Subject = to_subj;
                }

                msg.Body = body_text;
                msg.BodyEncoding = Encoding.UTF8;
                msg.SubjectEncoding = Encoding.UTF8;

                string s_log_msg2 = "На адрес(а) " + s_user_to + " направлено уведомление по результатам ожидания \"" + WeTypeToStr(n_type) + "\"";

                // The RCSendMail copy is built before Send and takes to_subj as it is, not the
                // default subject set above.
                rsm = new RCSendMail(body_text, to_subj, s_user_to, s_log_msg2, name, smtpc);

                client.Send(msg);
                // b_send_ok is set only after Send returns, so any exception before that point
                // sends control to the failure branch below.
                b_send_ok = true;

                client.Dispose();

                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, s_log_msg2, add_text).log();
            }
            catch (SystemException ex)
            {
                // Errors are caught and wrapped in RexBaseException objects and are not rethrown.
                RexBaseException rbe = new RexBaseException(ex);
            }
            catch (Exception ex)
            {
                RexBaseException rbe = new RexBaseException(ex.Message, ex.Message, true, false);
            }

            // After a failed send the prepared message is passed to RCSendMail.add_global_queue,
            // and two warnings are logged.
            if (!b_send_ok)
            {
                RCSendMail.add_global_queue(rsm);
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "' пользователю " + s_user_to, "").log();
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, log_msg, add_text).log();
            }
        }
        public override string get_user_description()
        {
            return @"Данный тип контролируемого события ожидает получения квитанции ФНС на отправленный ранее архив банка в рамках обмена по ЕНС. Отсчет времени в проверке ведется с момента отправки. При отсутствии квитанции более заданного интервала - формируется соответствующее уведомление";
        }

        /// <summary>
        /// Reads the settings saved by get_xml_val; if the root element is missing, every field
        /// keeps its current value.
        /// </summary>
        protected override void unpack_from_xml(string _xml_data)
        {
            XmlDocument doc = new XmlDocument();
            StringReader sr = new StringReader(_xml_data);
            doc.Load(sr);

            // атрибуты объекта
            XmlNode obj_root = doc.GetElementsByTagName("RCWeNotify440ENS_SmevWaitKvitAfn")[0];
            if (obj_root == null)
                return;

            // Recipient and subject are cleared first, so a missing tag means the SMTP defaults
            // are used.
            to_addr = ""; to_subj = "";

            for (int i = 0; i < obj_root.ChildNodes.Count; i++)
            {
                XmlElement e = (XmlElement)obj_root.ChildNodes[i];
                string sVal = e.InnerText;
                if (e.Name == "wait_min")
                    if (!int.TryParse(sVal.Trim(), out wait_min))
                        wait_min = 10;
                if (e.Name == "show_files_list")
                    show_files_list = bool.Parse(sVal.Trim());
                if (e.Name == "to")
                    to_addr = sVal;
                if (e.Name == "subj")
                    to_subj = sVal;
            }
        }

        /// <summary>
        /// Always writes wait_min and show_files_list, and writes recipient and subject through
        /// str_to_xml only when they are not blank.
        /// </summary>
        public override string get_xml_val()
        {
            string xml_data = "";

            xml_data += "<RCWeNotify440ENS_SmevWaitKvitAfn>\r\n";

            xml_data += "<wait_min>";
            xml_data += wait_min.ToString();
            xml_data += "</wait_min>\r\n";

            xml_data += "<show_files_list>";
            xml_data += show_files_list.ToString();
            xml_data += "</show_files_list>\r\n";


            if (to_addr.Trim() != "")
            {
                xml_data += "<to>";
                xml_data += xml_utils.str_to_xml(to_addr);
                xml_data += "</to>\r\n";
            }

            if (to_subj.Trim() != "")
            {
                xml_data += "<subj>";
                xml_data += xml_utils.str_to_xml(to_subj);
                xml_data += "</subj>\r\n";
            }

            xml_data += "</RCWeNotify440ENS_SmevWaitKvitAfn>\r\n";

            return xml_data;
        }

    }

}
