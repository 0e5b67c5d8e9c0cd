/*
 * Watches whether the exchange folders of the SMEV adapter can be reached, and turns an outage
 * that lasts across runs into one warning and, later, a recovery notice. check_ability tells from
 * the FNS and SMEV-311 settings whether any exchange mode is set up. inspect calls
 * check_dirs_avail, which tests each configured folder set with lo_level_check_dir and stops at
 * the first folder that is missing. inspect keeps its state in one S_WE_EVENTS row for this event
 * type, holding the time of the last failed run and whether the warning went out, and deletes that
 * row before each rewrite. notify_user either only logs the text or mails it by SMTP, and
 * get_xml_val and unpack_from_xml round-trip the flags, recipient and subject.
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
    public class RCWeNotify440ENS_SmevCheckAdapterDirs : RCWeNotify
    {
        public bool check_in_out_msg_dir;
        /// <summary>
        /// When true, the message folder of the direct 440 mode is tested too; the old-mode message
        /// folder is tested regardless of this flag.
        /// </summary>
        public bool check_internal_msg_dir = true;
        /// <summary>
        /// Allows the "folders available again" notice when the folders come back within two hours
        /// of a failed run whose warning was sent.
        /// </summary>
        public bool send_on_restore_active = true;

        /// <summary>
        /// Типовой конструктор - для создания НОВЫХ ТИПОВ, определяемых пользователем
        /// </summary>
        /// <param name="_name">Имя</param>
        /// <param name="_id">Идентификатор</param>
        public RCWeNotify440ENS_SmevCheckAdapterDirs(string _name, int _id) :
            base(EnWeType.EN_WE_TYPE_440ENS_SMEV_CHECK_ADAPTER_DIRS, _id, _name)
        {
        }

        /// <summary>
        /// При восстановлении из настроек (поиск в БД перенесён на уровень выше)
        /// </summary>
        /// <param name="dr">Считанная строка из БД - из таблицы s_we_type</param>
        public RCWeNotify440ENS_SmevCheckAdapterDirs(NpgsqlDataReader dr) : base(dr)
        {
        }
        /// <summary>
        /// Copies the three flags on top of the state copied by the base constructor.
        /// </summary>
        public RCWeNotify440ENS_SmevCheckAdapterDirs(RCWeNotify440ENS_SmevCheckAdapterDirs _other) : base(_other)
        {
            check_internal_msg_dir = _other.check_internal_msg_dir;
            check_in_out_msg_dir = _other.check_in_out_msg_dir;
            send_on_restore_active = _other.send_on_restore_active;
        }

        public override int get_tab_panel_index()
        {
            return (int)EWeConfig.UA_CFG_PAGE_NOTIFY440ENS_SMEV_CHECK_ADAPTER_DIRS;
        }
        /// <summary>
        /// True as soon as one exchange mode has its folders set; the checks run in order, and the
        /// SMEV-311 settings are read only when no FNS mode matched.
        /// </summary>
        protected override bool check_ability(PsDb db_conn)
        {
            RCFnsConfig fns = new RCLocalDbConfig(db_conn).get_current_fns311440_config();
            // Direct 440 mode: both the out and the in folder are set, and both archive modes are
            // CBA; only entry 0 of the in-folder list is looked at.
            if (fns.get_smev_403_cba_xml_out_dir() != "" && fns.smev_out_arch_mode == EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_CBA
                && fns.get_smev_ens403_cba_in_xml(0) != "" && fns.smev_in_arch_mode == EFns440OptArchModeSMEV.FNS_IN_ARCH_MODE_SMEV_CBA)
                return true;
            // Old 440 mode: the same test run on the other pair of folder getters.
            if (fns.get_cba_xml_out_dir() != "" && fns.smev_out_arch_mode == EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_CBA
                && fns.get_fns_cba_in_xml(0) != "" && fns.smev_in_arch_mode == EFns440OptArchModeSMEV.FNS_IN_ARCH_MODE_SMEV_CBA)
                return true;
            // The 6952 out folder is set and zip transfer is off.
            if (fns.get_smev_6952_cba_out_xml != "" && !fns.get_smev_6952_zip_transfer)
                return true;

            RCSmev311Config smev311 = new RCLocalDbConfig(db_conn).get_current_smev_311_config(false);

            // && binds tighter than ||, so this reads as (FNS out folder set and FNS zip mode off)
            // or (SFR out folder set and SFR zip mode off).
            if (smev311.get_fns_cba_out_xml != "" && !smev311.get_fns_zip_mode || smev311.get_sfr_cba_out_xml != "" && !smev311.get_sfr_zip_mode)
                return true;

            return false;
        }

        /// <summary>
        /// Returns false and puts a message naming the folder into exc_error when Directory.Exists
        /// reports no folder; the exception is thrown and caught within this method only to carry
        /// that message.
        /// </summary>
        protected bool lo_level_check_dir(string dir_addr, out string exc_error)
        {
            exc_error = "";
            try
            {
                if (!Directory.Exists(dir_addr))
                    throw new SystemException("Папка " + dir_addr + " - не доступна");
            }
            catch (Exception exc)
            {
                exc_error = exc.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Проверка доступности каталога с указанием проблемного каталога
        /// </summary>
        /// <returns>Флаг доступности папки обмена. Если данный флаг равен false - то значит параметр not_avail_dir будет содержать полный путь к недоступному каталогу!</returns>
        protected bool check_dirs_avail(out string not_avail_dir, PsDb db_conn, out bool b_settings_off)
        {
            not_avail_dir = "";
            b_settings_off = false;

            // The two configs are read through separate RCLocalDbConfig objects; each mode below
            // counts as working only if all its required paths are filled.
            RCSmev311Config cur_311_smev = new RCLocalDbConfig(db_conn).get_current_smev_311_config(false);
            RCFnsConfig cur_440_311_fns = new RCLocalDbConfig(db_conn).get_current_fns311440_config();

            // Проверим - есть ли рабочие настройки в каждом из 440СМЭВ-режимов...
            bool b_is_440ens_smev_wrk = true;
            // Cleared when the old out folder or in folder is empty, or when either archive mode
            // is not CBA.
            bool b_is_440ens_smev_wrk_old = true; // старый, неподдерживаемый тип - где 440СМЭВ-режим был только в режиме КоБВ
            // The two SMEV-311 flags need only the in and out paths to be non-empty; the zip modes
            // are not looked at here, unlike check_ability.
            bool b_is_311_fns_wrk = true;
            bool b_is_311_sfr_wrk = true;



            // На проверку сформировать путь - для ЕНС (СМЭВ) - 440
            if (cur_440_311_fns.get_cba_xml_out_dir() == "" || cur_440_311_fns.smev_out_arch_mode != EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_CBA)
                b_is_440ens_smev_wrk_old = false;
            if (cur_440_311_fns.get_fns_cba_in_xml(0) == "" || cur_440_311_fns.smev_in_arch_mode != EFns440OptArchModeSMEV.FNS_IN_ARCH_MODE_SMEV_CBA)
                b_is_440ens_smev_wrk_old = false;

            // На проверку сформировать путь - для прямого режима СМЭВ-3(КоБВ) - 440
            if (cur_440_311_fns.get_smev_403_cba_xml_out_dir() == "" || cur_440_311_fns.smev_out_arch_mode != EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_CBA)
                b_is_440ens_smev_wrk = false;
            if (cur_440_311_fns.get_smev_ens403_cba_in_xml(0) == "" || cur_440_311_fns.smev_in_arch_mode != EFns440OptArchModeSMEV.FNS_IN_ARCH_MODE_SMEV_CBA)
                b_is_440ens_smev_wrk = false;


            // На проверку сформировать путь для 311-СМЭВ - просто ФНС (НЕ ЕНС) какой-то архив...
            if (cur_311_smev.get_fns_cba_in_xml(0) == "" || cur_311_smev.get_fns_cba_out_xml == "")
                b_is_311_fns_wrk = false;

            // На проверку сформировать путь для 311-СМЭВ - ПФР (НЕ ЕНС) какой-то архив...
            if (cur_311_smev.get_sfr_cba_in_xml(0) == "" || cur_311_smev.get_sfr_cba_out_xml == "")
                b_is_311_sfr_wrk = false;


            // Ни одной рабочей настройки - все настройки выключены...
            if (!b_is_311_fns_wrk && !b_is_440ens_smev_wrk_old && !b_is_311_sfr_wrk && !b_is_440ens_smev_wrk)
            {
                // No mode is set up, so there is nothing to test; returning true with
                // b_settings_off tells inspect to drop its row and stop.
                b_settings_off = true;
                return true;
            }


            string exc_error = "";
            // The sets are tested in a fixed order (direct 440, old 440, FNS-311, SFR-311) and the
            // first failure returns, so not_avail_dir names only that one folder; empty paths are
            // skipped.
            if (b_is_440ens_smev_wrk)
            {
                not_avail_dir = cur_440_311_fns.get_smev_403_cba_xml_out_dir();
                if (not_avail_dir != "" && !lo_level_check_dir(not_avail_dir, out exc_error))
                    return false;
                not_avail_dir = cur_440_311_fns.get_smev_ens403_cba_in_xml(0);
                if (not_avail_dir != "" && !lo_level_check_dir(not_avail_dir, out exc_error))
                    return false;
                not_avail_dir = cur_440_311_fns.smev_ens403_cba_out_msg_dir;
                // The message folder is tested only when check_internal_msg_dir is set.
                if (check_internal_msg_dir && not_avail_dir != "" && !lo_level_check_dir(not_avail_dir, out exc_error))
                    return false;
            }


            if (b_is_440ens_smev_wrk_old)
            {
                not_avail_dir = cur_440_311_fns.get_cba_xml_out_dir();
                if (not_avail_dir != "" && !lo_level_check_dir(not_avail_dir, out exc_error))
                    return false;
                not_avail_dir = cur_440_311_fns.get_fns_cba_in_xml(0);
                if (not_avail_dir != "" && !lo_level_check_dir(not_avail_dir, out exc_error))
                    return false;
                not_avail_dir = cur_440_311_fns.smev_cba_out_msg_dir;
                if (not_avail_dir != "" && !lo_level_check_dir(not_avail_dir, out exc_error))
                    return false;
            }

            if (b_is_311_fns_wrk)
            {
                not_avail_dir = cur_311_smev.get_fns_cba_in_xml(0);
                // In zip mode the FNS-311 folders are skipped even though the mode counts as
                // working, so a zip-mode set never causes a failure.
                if (not_avail_dir != "" && !cur_311_smev.get_fns_zip_mode)
                    if (!lo_level_check_dir(not_avail_dir, out exc_error))
                        return false;
                not_avail_dir = cur_311_smev.get_fns_cba_out_xml;
                if (not_avail_dir != "" && !cur_311_smev.get_fns_zip_mode)
                    if (!lo_level_check_dir(not_avail_dir, out exc_error))
                        return false;
                not_avail_dir = cur_311_smev.get_fns_cba_out_msg_dir;
                if (not_avail_dir != "" && !cur_311_smev.get_fns_zip_mode)
                    if (!lo_level_check_dir(not_avail_dir, out exc_error))
                        return false;
            }

            if (b_is_311_sfr_wrk)
            {
                not_avail_dir = cur_311_smev.get_sfr_cba_in_xml(0);
                // The SFR-311 set follows the same rule, keyed on its own zip mode.
                if (not_avail_dir != "" && !cur_311_smev.get_sfr_zip_mode)
                    if (!lo_level_check_dir(not_avail_dir, out exc_error))
                        return false;
                not_avail_dir = cur_311_smev.get_sfr_cba_out_xml;
                if (not_avail_dir != "" && !cur_311_smev.get_sfr_zip_mode)
                    if (!lo_level_check_dir(not_avail_dir, out exc_error))
                        return false;
                not_avail_dir = cur_311_smev.get_sfr_cba_out_msg_dir;
                if (not_avail_dir != "" && !cur_311_smev.get_sfr_zip_mode)
                    if (!lo_level_check_dir(not_avail_dir, out exc_error))
                        return false;
            }

            // On success not_avail_dir still holds the last path examined; inspect uses it only
            // after a failure.
            return true;
        }
        /// <summary>
        /// Removes every event row of this type; each insert in inspect comes after this call, so
        /// only the row just written remains.
        /// </summary>
        protected void delete_row(PsDb db_conn)
        {
            db_conn.do_command_query("DELETE FROM " + RCSqlCmds.S_WE_EVENTS + " WHERE en_we_type_id=" + ((int)EnWeType.EN_WE_TYPE_440ENS_SMEV_CHECK_ADAPTER_DIRS).ToString(), true, true);
        }
        /// <summary>
        /// Runs on every check: a missing folder is first recorded, then reported once a later run
        /// within two hours finds it still missing, and a recovery notice is sent when the folders
        /// return soon after a warning.
        /// </summary>
        public override void inspect(PsDb db_conn, RCSmtpNoterConfig smtpc)
        {
            string not_avail_dir;
            bool b_settings_off;

            bool b_avail = check_dirs_avail(out not_avail_dir, db_conn, out b_settings_off);
            if (b_settings_off)
            {
                delete_row(db_conn); // настройки работы с ЕНС (СМЭВ) отключены - такие события удалим (в разделе - rus_post - нет настроек ЕНС (СМЭВ): ни старого формата, ни нового
                return;
            }


            NpgsqlDataReader dr = null;
            DateTime last_check_dt = DateTime.MinValue;
            bool was_evt_fired = false;
            // Rows come back oldest first and the loop keeps the values of the last row read, the
            // newest; a NULL fired flag counts as false.
            db_conn.do_exec_query("SELECT " + RCSqlCmds.WAS_EVT_FIRED + ", last_check_dt FROM " + RCSqlCmds.S_WE_EVENTS + " WHERE  en_we_type_id=" + ((int)EnWeType.EN_WE_TYPE_440ENS_SMEV_CHECK_ADAPTER_DIRS).ToString() +
                " ORDER BY last_check_dt",
                out dr, true, true);
            while (dr.Read())
            {
                if (dr[RCSqlCmds.WAS_EVT_FIRED] != DBNull.Value)
                    was_evt_fired = (bool)dr[RCSqlCmds.WAS_EVT_FIRED];
                last_check_dt = (DateTime)dr["last_check_dt"];
            }
            dr.Close();

            if (!b_avail)
            { // папки недоступны
                // No earlier row means this is the first failed run: its time is stored and no
                // notice is sent yet.
                if (last_check_dt == DateTime.MinValue)
                {
                    delete_row(db_conn);
                    db_conn.do_command_query("INSERT INTO " + RCSqlCmds.S_WE_EVENTS + "(en_we_type_id,last_check_dt) " +
                        "VALUES(" + ((int)EnWeType.EN_WE_TYPE_440ENS_SMEV_CHECK_ADAPTER_DIRS).ToString() + "" +
                        "," + sql_utils.DateTime_ToSqlDateTimeStr(DateTime.Now, true) + ")", true, true);
                    return;
                }
                TimeSpan ts = DateTime.Now - last_check_dt;
                // A gap of more than two hours since the last failed run starts the count over,
                // e.g. last check 10:00 and now 12:30 gives 2.5 h, so the row is reset without the
                // fired flag and a notice can come on the next run.
                if (ts.TotalHours > 2)
                { // прошло более двух часов
                    delete_row(db_conn);
                    db_conn.do_command_query("INSERT INTO " + RCSqlCmds.S_WE_EVENTS + "(en_we_type_id,last_check_dt) " +
                        "VALUES(" + ((int)EnWeType.EN_WE_TYPE_440ENS_SMEV_CHECK_ADAPTER_DIRS).ToString() + "" +
                        "," + sql_utils.DateTime_ToSqlDateTimeStr(DateTime.Now, true) + ")", true, true);
                    return;
                }

                // прошло менее двух часов

                if (!was_evt_fired)
                { // событие ещё ни разу не выстреливало
                    // Sends only if no notice has gone out for this outage; a failed send leaves
                    // the flag false, so the next run tries again.
                    was_evt_fired = notify_user(smtpc, not_avail_dir, false);
                }

                // The row is rewritten with the current time on every failed run, so the two-hour
                // window measures the gap between runs, not the length of the outage.
                delete_row(db_conn);
                db_conn.do_command_query("INSERT INTO " + RCSqlCmds.S_WE_EVENTS + "(en_we_type_id, last_check_dt, was_evt_fired) " +
                    "VALUES(" + ((int)EnWeType.EN_WE_TYPE_440ENS_SMEV_CHECK_ADAPTER_DIRS).ToString() + "" +
                    "," + sql_utils.DateTime_ToSqlDateTimeStr(DateTime.Now, true) +
                    "," + was_evt_fired.ToString().ToLower() +
                    ")", true, true);

                return;
            } // папки недоступны


            // папки - доступны!
            bool b_restore_connection = false;

            // A recovery notice needs an earlier failed row less than two hours old whose warning
            // was sent, and send_on_restore_active set.
            if (last_check_dt != DateTime.MinValue)
            {
                if ((DateTime.Now - last_check_dt).TotalHours < 2)
                {
                    if (was_evt_fired && send_on_restore_active)
                        b_restore_connection = true;
                }
            }


            if (b_restore_connection)
            { // Событие - выстрелило и с момента последней проверки прошло менее двух часов. Значит нужно отправить повторное уведомление - о том, что обмен снова доступен.
                notify_user(smtpc, "", true);
            }
            // Removing the row on success means the next outage starts again from the first-run
            // case above.
            delete_row(db_conn);
        }
        /// <summary>
        /// Builds the text for a warning about full_dir_path or for a recovery notice, and returns
        /// true when the text was only logged or the mail was sent; inspect stores this result as
        /// the fired flag.
        /// </summary>
        protected bool notify_user(RCSmtpNoterConfig smtpc, string full_dir_path, bool is_connection_restored)
        {
            string add_text = "";

            if (!is_connection_restored)
            {
                add_text += "В настоящий момент путь обмена со СМЭВ-адаптером:\r\n" + "    " + full_dir_path + " - НЕ ДОСТУПЕН!";
            }
            else
            {
                add_text += "Пути обмена со СМЭВ-адаптером МИНКОМСВЯЗИ - снова доступны.";
            }

            string body_text = "Уважаемый сотрудник банка, данное уведомление сформировано по результатам контроля доступности папок обмена \r\nсо СМЭВ-адаптером МИНКОМСВЯЗИ.\r\n\r\n" + add_text;

            body_text += "\r\nДата формирования уведомления: " + DateTime.Now.ToString();

            ELogLevel n_ev_level = ELogLevel.UA_LOG_WARN;
            if (is_connection_restored)
                n_ev_level = ELogLevel.UA_LOG_INFO;

            string log_msg = "";
            if (is_connection_restored)
                log_msg = "Папки СМЭВ-адаптера - снова стали доступны.";
            else
                log_msg = "Некоторые папки СМЭВ-адаптера - не доступны!";

            // With noter_on off nothing is mailed: the message is logged at the chosen level and
            // true is returned, so inspect treats the event as fired.
            if (!smtpc.noter_on)
            {
                // если включены системные извещения - то не будем слать письму - лишь внесём запись в системный журнал
                new REvent(n_ev_level, ELogType.UA_LOGT_SYSTEM, log_msg, add_text).log();
                return true;
            }

            bool b_send_ok = false;
            string user_to = "";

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

                user_to = smtpc.user_to;
                // A non-blank to_addr replaces the recipient list from the SMTP settings.
                if (to_addr.Trim() != "") // Адрес получателя
                    user_to = to_addr;

                msg.From = new MailAddress(smtpc.user_from);
                List<string> lst_to = null;
                // The recipient string is split into single addresses by extract_to_list, and each
                // becomes one To entry.
                base_utils.extract_to_list(user_to, out lst_to);
                for (int i = 0; i < lst_to.Count; i++)
                    msg.To.Add(new MailAddress(lst_to[i]));

                msg.Subject = "SVK_Client_notification";
                if (to_subj.Trim() != "") // Тема письма
                    msg.Subject = to_subj;

                msg.Body = body_text;
                msg.BodyEncoding = Encoding.UTF8;
                msg.SubjectEncoding = Encoding.UTF8;

                client.Send(msg);
                // b_send_ok is set only after Send returns, so an exception from the setup or from
                // Send leaves it false.
                b_send_ok = true;

                client.Dispose();

                string log_msg_info = "На адрес(а) " + user_to + " направлено уведомление по результатам контроля \"" + WeTypeToStr(n_type) + "\"";

                new REvent(n_ev_level, ELogType.UA_LOGT_SYSTEM, log_msg_info, add_text).log();
            }
            catch (SystemException ex)
            {
                RexBaseException rbe = new RexBaseException(ex);
            }
            catch (Exception ex)
            {
                RexBaseException rbe = new RexBaseException(ex.Message, ex.Message, true, false);
            }

            // On failure two warnings are logged: one naming the recipients, and one with the
            // notice text itself.
            if (!b_send_ok)
            {
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка отправки email уведомления '" + name + "' пользователю " + user_to, "").log();
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, log_msg, add_text).log();
            }

            return b_send_ok;
        }

        public override string get_user_description()
        {
            return @"Данный тип контролируемого события периодически проверяет доступность папок обмена с адаптером СМЭВ МИНКОМСВЯЗИ. В случае недоступности хотя-бы одной из папок - формируется соответствующее уведомление";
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
            XmlNode obj_root = doc.GetElementsByTagName("RCWeNotify440ENS_SmevCheckAdapterDirs")[0];
            if (obj_root == null)
                return;

            // Recipient and subject are cleared first, so a missing tag means the SMTP defaults
            // are used.
            to_addr = ""; to_subj = "";

            for (int i = 0; i < obj_root.ChildNodes.Count; i++)
            {
                XmlElement e = (XmlElement)obj_root.ChildNodes[i];
                string sVal = e.InnerText;
                if (e.Name == "check_internal_msg_dir")
                    check_internal_msg_dir = bool.Parse(sVal.Trim());
                if (e.Name == "check_in_out_msg_dir")
                    check_in_out_msg_dir = bool.Parse(sVal.Trim());

                if (e.Name == "send_on_restore_active")
                    send_on_restore_active = bool.Parse(sVal.Trim());

                if (e.Name == "to")
                    to_addr = sVal;
                if (e.Name == "subj")
                    to_subj = sVal;
            }
        }

        /// <summary>
        /// Writes the flags with bool.ToString ("True"/"False"), which bool.Parse reads back;
        /// recipient and subject are written through str_to_xml and only when not blank.
        /// </summary>
        public override string get_xml_val()
        {
            string xml_data = "";

            xml_data += "<RCWeNotify440ENS_SmevCheckAdapterDirs>\r\n";

            // признаки
            xml_data += "<check_internal_msg_dir>";
            xml_data += check_internal_msg_dir.ToString();
            xml_data += "</check_internal_msg_dir>\r\n";

            xml_data += "<check_in_out_msg_dir>";
            xml_data += check_in_out_msg_dir.ToString();
            xml_data += "</check_in_out_msg_dir>\r\n";

            xml_data += "<send_on_restore_active>";
            xml_data += send_on_restore_active.ToString();
            xml_data += "</send_on_restore_active>\r\n";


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

            xml_data += "</RCWeNotify440ENS_SmevCheckAdapterDirs>\r\n";

            return xml_data;
        }
    }
}
