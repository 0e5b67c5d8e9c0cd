/*
 * Collects the status of a previously sent file for one report: the state code reported by the
 * send module, the paths of its receipt files, receipts parsed into text, and local error
 * messages. Callers feed it through the setters and parsers; race_event then builds get_long_info
 * and logs it at warning level when the error flag was set, at info level otherwise. Separate
 * flags record whether a second-stage receipt was rejected, partly accepted or accepted with
 * warnings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using ixvobex;

namespace nbki_workflow
{
    public class RCNbkiStatusInfo
    {
        protected RCNbkiCachedResultData cached_res_data;
        /// <summary>
        /// was_any_proc_errors_flag is raised by error state codes, rejection receipts and local
        /// errors, and no method here lowers it; it chooses the log level. was_first_out_info
        /// switches get_long_info to the wording for a freshly prepared file.
        /// </summary>
        protected bool was_any_proc_errors_flag, ticket2_warning_accepted_flag, ticket2_part_accepted_flag, ticket2_rejected_flag,
            was_first_out_info;
        protected DateTime dt_cr = DateTime.MinValue;
        protected string nbki_str_status_st = "", nbki_str_status_st_info = "";

        protected List<string> nbki_kvit_f_pathes = new List<string>();
        /// <summary>
        /// native_kvit_f_pathes and native_kvit_f_text_infos are parallel: both are appended
        /// together, and only after a receipt parses. Index i in one therefore matches index i in
        /// the other, which get_long_info relies on.
        /// </summary>
        protected List<string> native_kvit_f_pathes = new List<string>();
        protected List<string> native_kvit_f_text_infos = new List<string>();
        protected List<string> local_errors = new List<string>();

        public RCNbkiStatusInfo(RCNbkiCachedResultData _cache_res_data, DateTime dt_created)
        {
            dt_cr = dt_created;
            cached_res_data = _cache_res_data;
        }

        public string get_long_info()
        {
            // пишем инфо по состоянию
            string info = "";
            // The two variants print dt_cr in different formats; both then append the cache
            // record's text with an indent of 3.
            if (was_first_out_info)
                info = ("В " + dt_cr.ToString("HH:mm:ss (yyyy.MM.dd)") + " по потоку \"" + cached_res_data.flow_tp.to_str() + "\" был обработан новый файл на отправку - " + Path.GetFileName(cached_res_data.nbki_fname) + ".\r\n");
            else
            {
                info = ("Информация по изменению статуса по отправленному ранее файлу " + Path.GetFileName(cached_res_data.nbki_fname) + ":\r\n");
                info += ("Дата и время формирования сообщения на отправку: " + dt_cr.ToString("yyyy.MM.dd HH:mm:ss") + "\r\n");
            }
            info += cached_res_data.get_long_info_text(3);
            if (nbki_kvit_f_pathes.Count > 0)
            {
                info += ("Квитанции в кэше от модуля НБКИ:\r\n");
                for (int i = 0; i < nbki_kvit_f_pathes.Count; ++i)
                    info += ("   " + nbki_kvit_f_pathes[i] + "\r\n");
            }
            info += ("Статус отправки от модуля НБКИ: " + nbki_str_status_st + "\r\n");
            info += ("Статус отправки от модуля НБКИ (пояснение): " + nbki_str_status_st_info + "\r\n");
            for (int i = 0; i < native_kvit_f_pathes.Count; ++i)
            {
                // A blank line, written only before the first receipt, separates the parsed
                // receipts from the status lines.
                if (i == 0) info += "\r\n";
                info += ("Обработана информация по квитанции " + Path.GetFileName(native_kvit_f_pathes[i]) + ":\r\n");
                info += (native_kvit_f_text_infos[i] + "\r\n");
            }
            if (local_errors.Count > 0)
            {
                info += "\r\n";
                info += "В ПРОЦЕССЕ ОБРАБОТКИ ДАННЫХ ПО СТАТУСУ ВОЗНИКЛИ ОШИБКИ:\r\n";
                for (int i = 0; i < local_errors.Count; ++i)
                    info += ("   " + (i + 1).ToString() + ". " + local_errors[i] + "\r\n");
            }
            return info;
        }

        public RCNbkiCachedResultData get_cached_res_data { get { return cached_res_data; } }

        public string get_source_es_dir()
        {
            // Returns an empty string when no cache record was given.
            if (cached_res_data != null)
                return cached_res_data.source_es_dir_path;
            return "";
        }

        public void set_nkbi_status_info(Int16 state_code, string send_info)
        {
            // -1 means the status could not be loaded: it sets the error flag and returns early,
            // leaving nbki_str_status_st_info as it was.
            if (state_code == -1)
            {
                nbki_str_status_st = "не удалось загрузить информацию о статусе НБКИ-сервиса!";
                was_any_proc_errors_flag = true;
                return;
            }

            // Codes not matched below, such as 8 or 9, keep this placeholder; codes 4, 10 and 11
            // also raise the error flag.
            nbki_str_status_st = "<не определено>";
            if (state_code == 0)
                nbki_str_status_st = "новое";
            if (state_code == 1)
                nbki_str_status_st = "отправляется";
            if (state_code == 2)
                nbki_str_status_st = "отправлено";
            if (state_code == 3)
                nbki_str_status_st = "получена квитанция 1 (положительная)";
            if (state_code == 4)
            {
                nbki_str_status_st = "получена квитанция 1 (отрицательная)";
                was_any_proc_errors_flag = true;
            }
            if (state_code == 5)
                nbki_str_status_st = "получена квитанция 1";
            if (state_code == 6)
                nbki_str_status_st = "получена квитанция 2";
            if (state_code == 7)
                nbki_str_status_st = "закончено";
            if (state_code == 10)
            {
                nbki_str_status_st = "ошибка данных";
                was_any_proc_errors_flag = true;
            }
            if (state_code == 11)
            {
                nbki_str_status_st = "ошибка отправки";
                was_any_proc_errors_flag = true;
            }

            nbki_str_status_st_info = "<нет данных>";
            // An empty send_info keeps the placeholder.
            if (send_info != "") nbki_str_status_st_info = send_info;
        }

        public void add_ticket_initial_path(string ticket_initial_path)
        {
            nbki_kvit_f_pathes.Add(ticket_initial_path);
        }

        public void add_and_parse_ticket_native_path(string ticket_native_path)
        {
            new REventTraceDisk("RCNbkiOutStatusContext.add_and_parse_ticket_native_path - " + Path.GetFileName(ticket_native_path), true);
            string ticket_info = "";
            string tick_stat = "";
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(ticket_native_path);
                // The receipt kind is chosen by the root element's local name; any other root
                // throws and becomes a local error below.
                if (doc.DocumentElement.LocalName == "NotificationOfReceipt")
                {
                    // это квитанция отклонения
                    ticket_info = "     Тип квитанции: Извещение о получении/отклонении документа, содержащего кредитную информацию";
                    // GetElementsByTagName with "*" matches the local name in any namespace and at
                    // any depth, so the first fileName anywhere in the receipt is used.
                    XmlNodeList _name_list = doc.GetElementsByTagName("fileName", "*");
                    if (_name_list.Count > 0)
                        ticket_info += "\r\n     " + "Имя файла входящего документа: " + _name_list[0].InnerText;
                    // The presence of an acceptanceStatusFail element, not its content, marks the
                    // receipt as a rejection and raises the error flag.
                    _name_list = doc.GetElementsByTagName("acceptanceStatusFail", "*");
                    if (_name_list.Count > 0)
                    {
                        ticket_info += "\r\n     Данные отклонены";
                        was_any_proc_errors_flag = true;
                    }
                    _name_list = doc.GetElementsByTagName("acceptanceStatusOK", "*");
                    if (_name_list.Count > 0)
                        ticket_info += "\r\n     Данные получены";
                    // теперь проверяем все ошибки
                    _name_list = doc.GetElementsByTagName("Errors", "*");
                    for (int i = 0; i < _name_list.Count; ++i)
                    {
                        string err_code = "";
                        string err_message = "";
                        // Within each error element, errorCode and errorMessage are read from
                        // direct element children. If one repeats the last wins, and a missing
                        // message prints only the code.
                        foreach (XmlNode ch_node in _name_list[i].ChildNodes)
                        {
                            if (ch_node.NodeType != XmlNodeType.Element) continue;
                            if (ch_node.LocalName == "errorCode") err_code = ch_node.InnerText;
                            if (ch_node.LocalName == "errorMessage") err_message = ch_node.InnerText;
                        }
                        ticket_info += ("\r\n     Код ошибки: " + err_code);
                        if (err_message != "")
                            ticket_info += (", " + err_message);
                    }
                }
                else if (doc.DocumentElement.LocalName == "NotificationOfAcceptance")
                {
                    // это квитанция подтверждения
                    ticket_info = "     Тип квитанции: Извещение о принятии/ частичном принятии / непринятии кредитной информации";
                    XmlNodeList _name_list = doc.GetElementsByTagName("fileName", "*");
                    if (_name_list.Count > 0)
                        ticket_info += "\r\n     " + "Имя файла входящего документа: " + _name_list[0].InnerText;
                    _name_list = doc.GetElementsByTagName("dataReceivedStatus", "*");
                    if (_name_list.Count > 0)
                    {
                        // Only the first dataReceivedStatus is read, and it is compared exactly,
                        // including case and the inner space; any other value is shown as is.
                        tick_stat = _name_list[0].InnerText;
                        ticket_info += "\r\n     Статус принятия данных: ";
                        if (tick_stat == "REJECTED")
                        {
                            was_any_proc_errors_flag = true;
                            ticket_info += "ОТКЛОНЕНО";
                            ticket2_rejected_flag = true;
                        }
                        else if (tick_stat == "PARTIALLY ACCEPTED")
                        {
                            // A partial acceptance sets its own flag but not the error flag, so
                            // race_event still logs at info level unless something else failed.
                            ticket_info += "ПРИНЯТО ЧАСТИЧНО";
                            ticket2_part_accepted_flag = true;
                        }
                        else if (tick_stat == "ACCEPTED")
                            ticket_info += "ПРИНЯТО";
                        else
                            ticket_info += tick_stat;
                    }
                    // теперь проверяем все ошибки
                    _name_list = doc.GetElementsByTagName("Error", "*");
                    for (int i = 0; i < _name_list.Count; ++i)
                    {
                        string err_code = "";
                        string err_message = "";
                        foreach (XmlNode ch_node in _name_list[i].ChildNodes)
                        {
                            if (ch_node.NodeType != XmlNodeType.Element) continue;
                            if (ch_node.LocalName == "errorCode") err_code = ch_node.InnerText;
                            if (ch_node.LocalName == "errorMessage") err_message = ch_node.InnerText;
                        }
                        ticket_info += ("\r\n     Код ошибки: " + err_code);
                        if (err_message != "")
                            ticket_info += (", " + err_message);
                    }

                    _name_list = doc.GetElementsByTagName("warningMessage", "*");
                    for (int i = 0; i < _name_list.Count; ++i)
                    {
                        // Warnings set the flag only when the status was exactly ACCEPTED; with
                        // any other status they are only listed.
                        if (tick_stat == "ACCEPTED")
                            ticket2_warning_accepted_flag = true;
                        ticket_info += ("\r\n     Предупреждение: " + _name_list[i].InnerText);
                    }
                }
                else
                    throw new Exception("Корневой тип " + doc.DocumentElement.LocalName + " не известен. Квитанция не распознана!");
                // Reached only when parsing succeeded, which keeps the two lists aligned.
                native_kvit_f_pathes.Add(ticket_native_path);
                native_kvit_f_text_infos.Add(ticket_info);
            }
            catch (Exception ex)
            {
                // Load and parse failures, and an unknown root, are traced and recorded as a local
                // error, which also raises the error flag; flags set before the failure stay set.
                new REventTraceDisk("RCNbkiOutStatusContext.add_and_parse_ticket_native_path - ИСКЛЮЧЕНИЕ " + ex.Message, true);
                add_local_error("При разборе квитанции " + Path.GetFileName(ticket_native_path) + " возникла ошибка " + ex.Message);
            }
            // Runs in every case and traces whatever text had been built, which is empty or
            // partial after a failure.
            new REventTraceDisk("RCNbkiOutStatusContext.add_and_parse_ticket_native_path анализ обработки - " + ticket_info, true);
        }

        public void add_local_error(string st)
        {
            local_errors.Add(st);
            was_any_proc_errors_flag = true;
        }

        public void set_was_exception_error(string st)
        {
            local_errors.Add("Исключение - " + st);
            was_any_proc_errors_flag = true;
        }

        public void race_event(RCWorkContext wc)
        {
            // The short text uses nbki_fname in full as stored, not just its file name.
            string ev_s = "Обнаружено изменение статуса по отправленному ранее " + cached_res_data.nbki_fname + "...";
            string event_ts = get_long_info();
            if (was_any_proc_errors_flag)
                new REventContext(wc, ELogLevel.UA_LOG_WARN, ev_s, event_ts).log();
            else
                new REventContext(wc, ELogLevel.UA_LOG_INFO, ev_s, event_ts).log();
        }

        public bool get_was_any_ticket2_warnings()
        {
            // True when any second-stage receipt was rejected, partly accepted, or accepted with
            // warnings.
            return (ticket2_part_accepted_flag || ticket2_rejected_flag || ticket2_warning_accepted_flag);
        }

        public bool get_tck2_part_acc_flag { get { return ticket2_part_accepted_flag; } }
        public bool get_tck2_warn_acc_flag { get { return ticket2_warning_accepted_flag; } }
        public bool get_tck2_rej_acc_flag { get { return ticket2_rejected_flag; } }
        
        public void set_first_out_info_flag()
        {
            was_first_out_info = true;
        }

        public bool get_was_any_error { get { return was_any_proc_errors_flag; } }
    }
}
