using System;
using System.Collections.Generic;
using System.Linq;
using Npgsql;
using NpgsqlTypes;
using EsodHttpClient;
using RcTranCore;
using ixvobex;

namespace lkcb_workflow
{
    // базовый класс для сообщений, отправляемых в ЦБ
    // содержит базовую информацию, присущую всем сообщениям
    public abstract class RCP5OutMessageInfo
    {
        public abstract void get_full_out_es_info(PsDb db_conn, out string str_full_info, out string str_short_info);

        // возвращаем только false, т.к. на данный метод не приходят исключения из вызываемых, которые бы
        // могли указывать так, что он завершился полностью неправильно и не смог загрузить данные
        // хотя, подумав, вроде надо будет и кинуть false при ошибке (чтобы такой объект не создавался в списке)
        protected abstract bool get_is_test_flow(PsDb db_conn);

        // вызывается только когда подтверждение доставки признано оконченным по истечению времени ожидания 
        // (пришли все необходимые подтверждения или вышло время ожидания последнего из сообщений, которого ждали)
        // обработчику может понадобиться выполнить ряд операций, прежде чем быть уверенным, что статус подтвержен
        public abstract void reflect_send_status_changed(PsDb db_conn, bool update_sequence);

        // подтягивает инфу о файле о типе сообщения
        public static RCP5OutMessageInfo create_from_db(PsDb db_conn, long _tr_file_id)
        {
            NpgsqlDataReader rdr = null;
            int tran_pack_type = 0;

            // Builds the query by concatenation; tr_file_id is a long, so only digits reach the
            // SQL text.
            db_conn.do_exec_query("SELECT tran_type FROM s_p5_tr_files WHERE tr_file_id=" + _tr_file_id.ToString(), out rdr, true, true);

            // If no row is found, tran_pack_type stays 0, no branch below matches and the method
            // returns null.
            if (rdr.Read())
                tran_pack_type = (int)rdr["tran_type"];

            rdr.Close();

            RCP5OutMessageInfo result = null;

            // Each tran_type code maps to one subclass; any code not listed, including 0, yields
            // null rather than an exception.
            if (tran_pack_type == EDocP5TranType.P5_TRAN_KYC_OUT)
                result = new RCP5OutKycTranMessage(db_conn, _tr_file_id);

            if (tran_pack_type == EDocP5TranType.P5_TRAN_DELTA_KLIKO_OUT || tran_pack_type == EDocP5TranType.P5_TRAN_DELTA_F310_OUT)
                result = new RCP5OutDeltaTranMessage(db_conn, _tr_file_id);

            if (tran_pack_type == EDocP5TranType.P5_TRAN_CB5930_OUT)
                result = new RCP5Out5930TranMessage(db_conn, _tr_file_id);

            if (tran_pack_type == EDocP5TranType.P5_TRAN_CBAZV_OUT)
                result = new RCP5OutAzvTranMessage(db_conn, _tr_file_id);

            if (tran_pack_type == EDocP5TranType.P5_TRAN_RFOIV_OUT)
                result = new epvv_workflow.RCP5OutRFoivMessage(db_conn, _tr_file_id);

            // A subclass whose constructor could not read its s_p5_tr_files row is dropped here,
            // so callers see only fully loaded objects or null.
            if (result != null && result._err_db_load)
                result = null;

            return result;
        }

        // =============
        public bool _err_db_load = false;
        // =============

        private DateTime _obj_crea_time = DateTime.Now; // используется как часовой пояс сервера
        /// <summary>
        /// Seconds after construction during which is_ready_for_notify keeps returning false;
        /// set_timeout can change it before the first check.
        /// </summary>
        private int wait_sec = 30;

        // общие для всех INFO-объектов сообщений

        private long tr_file_id = -1;
        private DateTime cr_dt = DateTime.MinValue;

        // данные по сообщению непосредственно
        private String tr_file_name = "";

        /// <summary>
        /// Stays "" until reload_db_data reads a non-null tr_file_guid; an empty value is treated
        /// as "not yet sent" by the readiness check and the text builders.
        /// </summary>
        private String tr_file_guid = ""; // не для всех сообщений сразе известно

        private DateTime tr_dt_send = DateTime.MinValue;

        // чтобы ссылаться из подтверждения
        // не для всех сообщений сразу известно
        private String tr_reg_num = "";

        /// <summary>
        /// Holds the last receipt returned by load_qvits_for_rc_message; null means no receipt yet,
        /// and the status text then falls back to send_err_msg.
        /// </summary>
        private RP5ReceiptInfo last_status = null; // записать сюда подтверж. о вручении или полное сообщ. об ошибке

        // если во время отправки возникло исключение, то это поле хранит последнее
        // ошибку отправки стоит выводит в свойстве "текущий статус"
        private String send_err_msg = "";
        //_______ берем из tr_msg_out______
        private String doc_full_info = "";
        private String doc_short_info = "";

        // есть в tr_msg_out.receipt_status tr_msg_out.receipt_date
        private DateTime msg_last_status_dt = DateTime.MinValue;
        /// <summary>
        /// -1 means tr_last_status was NULL; any other value counts as a status being present for
        /// the readiness check.
        /// </summary>
        private int msg_last_status = -1;
        // даже если dt не указана, текст все равно л.б. указан
        private String msg_last_status_txt = "";

        /// <summary>
        /// Read from tran_type as int, then cast to uint; a negative column value would wrap to a
        /// large number.
        /// </summary>
        private uint p5_tran_msg_type = 0; // 1002/2002/3002

        private bool is_test_flow = false;

        // повышаются для события возможности уведомлять, но определим их в базовом классе
        // методы определены в каждом наследнике (отличаются состовл условий и обращения к бд)
        // в класс будет вносится из вызывающего метода (т.к. из него лучше видны условия непрерывного ожодания и обращаться к нескольким объектам)
        private bool ready_for_notify = false;


        // создает INFO-объект, для записи из бд по файлу (tr_file_id)
        // для сообщения файла должна быть создана запись в tr_msg_out
        // если при считывании ошибка, то свойство err_db_load=true, объект все равно создается но содержит default-значения
        protected RCP5OutMessageInfo(PsDb db_conn, long _tr_file_id)
        {
            // Must be set before reload_db_data, because every query it runs filters on
            // tr_file_id.
            tr_file_id = _tr_file_id;

            // The constructor never throws on a missing row; it records the failure in
            // _err_db_load, and create_from_db then discards the object.
            _err_db_load = !reload_db_data(db_conn);

            if (!_err_db_load)
            {
                // These are virtual calls made from the base constructor, so they run before any
                // field initializers in the subclass body are used.
                get_full_out_es_info(db_conn, out doc_full_info, out doc_short_info);
                is_test_flow = get_is_test_flow(db_conn);
            }
        }

        // "получить ведомления по данному генератору" - в новом варианте это - "из БД"
        // не анализируем is_active, т.к. прочитанные это уже будут записи из s_notifications с нужой is_active
        protected List<RCNotify> get_notifyes_from_db_by_type(RCNotifyType base_type, PsDb db_conn)
        {
            List<RCNotify> notify_list = new List<RCNotify>();

            NpgsqlDataReader rdr = null;

            // Reads every active notification and filters by type in memory, so the result keeps
            // not_id order.
            db_conn.do_exec_query("SELECT * FROM s_notifications WHERE is_active = true ORDER BY not_id", out rdr, true, true);

            while (rdr.Read())
            {
                RCNotify notify = RCNotify.create_from_db(rdr);

                if (notify.get_n_type() == base_type)
                    notify_list.Add(notify);
            }

            rdr.Close();
            // ________

            return notify_list;
        }

        /// <summary>
        /// Returns true only when the tr_requests row exists with state 4. As a side effect it
        /// copies the error text and date into s_p5_tr_files with status 0.
        /// </summary>
        private bool check_if_request_have_error(PsDb db_conn, long req_out_id)
        {
            bool result = false;
            // Used when error_desc is NULL, so the stored status text is never empty for a failed
            // request.
            String inner_error = "<<неизвестная ошибка>>";
            DateTime err_stamp = DateTime.Now;

            NpgsqlDataReader rdr = null;

            // статус ошибки для таких файлов - RCCoreLib.CEnumRequestStates.Error = 4
            db_conn.do_exec_query("SELECT error_desc, date_upd FROM tr_requests WHERE \"id\"=" + req_out_id +
                                  " AND \"state\"=4", out rdr, true, true);

            if (rdr.Read())
            {
                result = true;

                if (rdr["error_desc"] != System.DBNull.Value)
                    inner_error = rdr["error_desc"] as String;

                err_stamp = (DateTime)rdr["date_upd"];
            }
            
            rdr.Close();
            //_________________________________________________________________________

            // переносим в (s_p5_tr_files) данные о ошибке, выявленные при попытке передачи 
            if (result)
            {
                // The error text is passed as a bound parameter, because it comes from the
                // database and may contain quotes; the date and id are formatted into the SQL.
                db_conn.do_command_query_par("UPDATE s_p5_tr_files SET tr_last_status_txt = :param01, tr_last_status=" + 0 + ", tr_last_status_dt= " + sql_utils.DateTime_ToSqlDateStr_auto(err_stamp, true) + " WHERE tr_file_id = " + tr_file_id.ToString(), new string[] { inner_error }, true, true);
            }

            return result;
        }

        // в tr_msg_out.receipt_status лежит полученный квитирующий файл под идентификатором tr_msg_out.id_origin
        // 0 < tr_msg_out.tran_status_ind < 7
        private void reflect_status_from_tr_msg_out_to_p5_tr_files(PsDb db_conn, long tr_msg_out_id)
        {
            // This cr_dt shadows the field. It holds tr_msg_out.date_create, which is written to
            // dt_send, and does not change the object's creation date.
            DateTime cr_dt = DateTime.MinValue;
            String tr_uid = "";
            String reg_s = "";
            String receipt_s = "";
            EsodStatus esod_status = new EsodStatus("");
            DateTime receipt_dt = DateTime.MinValue;

            NpgsqlDataReader rdr = null;
            short tran_status_ind = -1;

            // Converting receipt_date with ToLocalTime assumes the value is read as UTC or
            // Unspecified. An Unspecified value is treated as UTC, so it is shifted by the
            // server's offset.
            db_conn.do_exec_query("SELECT date_create, guid, reg_number, receipt_status, tran_status_ind, receipt_date FROM tr_msg_out WHERE \"id\"=" + tr_msg_out_id, out rdr, true, true);

            if (rdr.Read())
            {
                cr_dt = (DateTime)rdr["date_create"];
                tr_uid = rdr["guid"] as String;

                // reg number может и не быть
                if (rdr["reg_number"] != System.DBNull.Value)
                    reg_s = rdr["reg_number"] as String;

                receipt_s = rdr["receipt_status"] as String;
                esod_status = new EsodStatus(receipt_s);

                if (rdr["receipt_date"] != System.DBNull.Value)
                {
                    receipt_dt = (DateTime)rdr["receipt_date"];
                    receipt_dt = receipt_dt.ToLocalTime();
                }

                // tran_status_ind is cast without a DBNull check, so a NULL in that column would
                // throw here.
                tran_status_ind = (short)rdr["tran_status_ind"];
            }

            rdr.Close();

            // The update is skipped when the row is missing or the guid is empty; a null guid
            // would fail this check and still run the update.
            if (tr_uid != "")
            {
                db_conn.do_command_query_par("UPDATE s_p5_tr_files SET tr_file_guid = :param01, dt_send=" +
                                          sql_utils.DateTime_ToSqlDateStr_auto(cr_dt, true) + ", tr_last_status=" +
                                          ((int)esod_status.getStatusKey()) + ", tr_last_status_txt=" + sql_utils.StrOrNull(receipt_s) +
                                          ", tr_last_status_dt=" + sql_utils.DateTime_ToSqlDateStr_auto(receipt_dt, true) +
                                          " WHERE tr_file_id=" + tr_file_id, new string[] { tr_uid }, true, true);

                // регномер вставляется сложной конструкцией из-за него не сохраняют текст в tr_last_status_txt
                if (reg_s != "")
                    db_conn.do_command_query_par("UPDATE s_p5_tr_files SET tr_reg_num = :param01 WHERE tr_file_id= " + tr_file_id, new string[] { reg_s }, true, true);

            }

            // Mirrors tran_status_ind into tran_status_ind_rc only when a row was read; -1 means
            // nothing was found.
            if (tran_status_ind > -1)
                db_conn.do_command_query("UPDATE tr_msg_out SET tran_status_ind_rc = " + tran_status_ind + " WHERE \"id\"=" + tr_msg_out_id, true, true);
        }

        // возвращает готовность к оповещению
        // устанавлив='true' если время ожидания вышло и получить данные невозможно (would_be_ready_for_notify)
        public bool is_ready_for_notify(out bool was_obsolete)
        {
            was_obsolete = false;

            // если уже оповещались - то ready_for_notify уже = true (устан. внутри)
            if (_obj_crea_time.AddSeconds(wait_sec) < DateTime.Now)
            {
                was_obsolete = true;
                return ready_for_notify;
            }

            // ready_for_notify включает 2 вещи
            // 1) что quitto - пришел п полной информации по сообщ., альтернатива - на данный момент есть только qprov или квитки обратных сообщений
            // 2) time_expired - то связанные сообщений все и обработка закончена или таймер вышел 
            // 3) то ready for notify может быть только один раз
            return false;
        }

        // блок общего обновления информации о статусе передачи в ЦБ
        public bool reflect_update_receipt_info(PsDb db_conn)
        {
            // True means s_p5_tr_files was rewritten in this pass; it is passed to
            // reflect_send_status_changed as update_sequence.
            bool any_changes_in_row = false;
            bool del_from_tr_req = false;

            // 1 этап - получить идентификаторы GUID и TR_REGI_ID
            long out_request_id = -1;
            long receipt_msg_id = -1;

            NpgsqlDataReader rdr = null;

            db_conn.do_exec_query("SELECT rc_tr_out_request_id FROM s_p5_tr_files WHERE tr_file_id=" + tr_file_id, out rdr, true, true);

            if (rdr.Read() && rdr["rc_tr_out_request_id"] != System.DBNull.Value)
                out_request_id = (int)rdr["rc_tr_out_request_id"];

            rdr.Close();

            // NULL tr_msg_id может быть при задержке - пока зпрос не перейдет в состояние "Доставлена", идентификатора создан не будет
            if (out_request_id > -1)
            {
                rdr = null;

                // Only requests in state 3 give a tr_msg_id; until then receipt_msg_id stays -1
                // and the error and existence checks below run instead.
                db_conn.do_exec_query("SELECT tr_msg_id FROM tr_requests WHERE \"id\"=" + out_request_id + " AND \"state\"=3", out rdr, true, true);

                if (rdr.Read() && rdr["tr_msg_id"] != System.DBNull.Value)
                    receipt_msg_id = (int)rdr["tr_msg_id"];

                rdr.Close();
            }
            else
            {
                // нет ссылки к tr_requests (не добавлен)
                del_from_tr_req = true;
            }
            //_______ в tr_msgid нет информации, куда пришло сообщение (метод конечного получателя)

            // 2 этап - попытка отыскать отправленное сообщение в tr_msg_out
            // приходит сравнительно быстро, без учета возможности задержек
            if (receipt_msg_id > -1)
            {
                reflect_status_from_tr_msg_out_to_p5_tr_files(db_conn, receipt_msg_id);
                any_changes_in_row = true;
            }
            else
            {
                // нет результата - была или ошибка или сообщений в tr_msg_out еще нет (надо проверять tr_requests)
                // причем optimization - если tr_msgout мы перебрали в начале, значит п. tr_requests совмещаем
                if (out_request_id > -1)
                {
                    // tr_msg_id в tr_requests пустой - влияет на прочитанные файлы квитков из службы ЭС

                    // проверка tr_requests на предмет состояния "Ошибка = 4"
                    bool err_found = check_if_request_have_error(db_conn, out_request_id);

                    // The row exists but has no error and no message yet, so the request is still
                    // pending and nothing is changed. Only a missing row marks the request as
                    // deleted.
                    if (!err_found && db_conn.do_scalar_query("SELECT COUNT(*) FROM tr_requests WHERE \"id\"=" + out_request_id, true, true) == 0)
                        del_from_tr_req = true;

                    // сигнал комплексному notification-объекту используя события, опред. выше
                    if (err_found)
                        any_changes_in_row = true;
                }
            }

            // 3 этап - ничего не найдено вообще по связанному запросу - устанавливаем "запрос отсутствует"
            if (del_from_tr_req)
            {
                // Status 0 with fixed text is used both when no request id is stored and when the
                // referenced request row no longer exists.
                db_conn.do_command_query("UPDATE s_p5_tr_files SET tr_last_status_txt = 'заявка удалена или не найдена в tr_requests', tr_last_status=" + 0 + " WHERE tr_file_id = " + tr_file_id, true, true);

                // сигнал комплексному notification-объекту используя события, опред. выше
                any_changes_in_row = true;
            }
            //____________ меняем статус из досланных квитков - квитков обратных сообщений

            // 4 этап - для соответствующего файла следует выполнить переоб-ку квитков для файла

            // фиксируем статус готовность, не дожидаясь reload_db_data()
            bool was_ready = ready_for_notify;

            // Re-reads the row after the updates above, so the guid and status checked next
            // reflect this pass's writes.
            bool real_load_ok = reload_db_data(db_conn);

            // When the row has vanished, reflect_send_status_changed is not called and the method
            // returns false.
            if (real_load_ok)
            {
                // если есть квитки, нужно зафиксировать, что готово к notify
                if (tr_file_guid != "" || msg_last_status != -1)
                {
                    // фиксируем только при первом обнаружении
                    if (!was_ready)
                        set_ready_for_notify();
                }

                // сюда приходит собственно флаг, который отвечает надо ли переходить к следующему заданию по оповещению
                // следующая оперция - commitHandledNotifyObject (которая обновит информацию о том, что объект обработан)

                reflect_send_status_changed(db_conn, any_changes_in_row);

                return true;
            }

            // если и информацию нельзя обновить, то и проверять нечего, просто продолжаем отдавать false
            return false;
        }

        public void set_timeout(int sec)
        {
            wait_sec = sec;
        }
        //_______________________________________

        private bool reload_db_data(PsDb db_conn)
        {
            bool found = false;

            NpgsqlDataReader rdr = null;

            // Every field is reset first, so values from a previous load never survive into a
            // reload that finds no row or finds NULL columns.
            msg_last_status_dt = DateTime.MinValue;
            msg_last_status = -1;
            msg_last_status_txt = "";
            send_err_msg = "";
            tr_file_name = "";
            tr_file_guid = "";
            tr_dt_send = DateTime.MinValue;
            tr_reg_num = "";
            last_status = null; // один из квитков inf_proc / rfoiv_receipt

            db_conn.do_exec_query("SELECT * FROM s_p5_tr_files WHERE tr_file_id=" + tr_file_id.ToString(), out rdr, true, true);

            if (rdr.Read())
            {
                found = true;

                cr_dt = (DateTime)rdr["dt_create"];

                if (rdr["dt_send"] != System.DBNull.Value)
                    tr_dt_send = (DateTime)rdr["dt_send"];

                p5_tran_msg_type = (uint)(int)rdr["tran_type"];
                tr_file_name = rdr["f_short_name"] as String;

                if (rdr["tr_file_guid"] != System.DBNull.Value)
                    tr_file_guid = rdr["tr_file_guid"] as String;

                if (rdr["tr_reg_num"] != System.DBNull.Value)
                    tr_reg_num = rdr["tr_reg_num"] as String;

                if (rdr["tr_last_status"] != System.DBNull.Value)
                    msg_last_status = (int)rdr["tr_last_status"];

                if (rdr["tr_last_status_txt"] != System.DBNull.Value)
                    msg_last_status_txt = rdr["tr_last_status_txt"] as String;

                if (rdr["tr_last_status_dt"] != System.DBNull.Value)
                    msg_last_status_dt = (DateTime)rdr["tr_last_status_dt"];
            }

            rdr.Close();

            if (found)
            {
                List<RP5ReceiptInfo> qvits = RP5ReceiptInfo.load_qvits_for_rc_message(db_conn, tr_file_guid, tr_file_id);

                if (qvits.Count > 0)
                {
                    // The last element of the list is taken as the current status, so the list
                    // order from load_qvits_for_rc_message decides which receipt is shown.
                    last_status = qvits.Last();
                }
                else
                {
                    last_status = null;

                    // The status text is used as an error only when there is no receipt and the
                    // status counts as bad.
                    if (RP5Helper.check_int_out_rest_status_bad(msg_last_status) && msg_last_status_txt != "")
                        send_err_msg = msg_last_status_txt;
                }
            }

            return found;
        }

        // входит ли в transport_file_names присланный файл квитирования
        public bool on_receipts_files_changed(PsDb db_conn, out bool was_files_uploaded)
        {
            List<RP5ReceiptInfo> qvits = RP5ReceiptInfo.load_qvits_for_rc_message(db_conn, tr_file_guid, tr_file_id);

            // With no receipts, the subclass hook is skipped and false is returned with
            // was_files_uploaded=false.
            if (qvits.Count > 0) // без истории, можно только как-то изменить получ. о доставке
                return reflect_update_receipts_file_info(qvits, db_conn, out was_files_uploaded);

            was_files_uploaded = false;

            return false;
        }

        public virtual bool reflect_update_receipts_file_info(List<RP5ReceiptInfo> receipts, PsDb db_conn, out bool was_files_uploaded)
        {
            was_files_uploaded = false;
            return true;
        }

        public virtual bool is_rfoiv_type()
        {
            return false;
        }

        // если в любом из имен имеется эл-т (по нему определяем тип сообщ.)
        public string get_tran_msg_info(int indent = 4)
        {
            String result = "";

            result += "имя транспортного файла: " + tr_file_name + "\r\n";
            result += "дата обработки RCollector: " + base_utils.date_time_to_string_ai(cr_dt) + "\r\n";

            if (tr_dt_send != DateTime.MinValue)
                result += "дата отправки в ЛК Банка России: " + base_utils.date_time_to_string_ai(tr_dt_send) + "\r\n";
            else
                result += "дата отправки в ЛК Банка России: " + "<<отправка не производилась>>" + "\r\n";

            if (tr_file_guid != "")
                result += "идентификатор (GUID) сообщения: " + tr_file_guid + "\r\n";

            if (tr_reg_num != "")
                result += "регистрационный номер: " + tr_reg_num + "\r\n";

            // убираем последнюю перевод строки
            result = result.Substring(0, result.Length - 2);

            return base_utils.format_str_indent(result, indent);
        }

        // вызывает соотв. методы квитков - учитывает что квиток м.б. null либо просто неизвестный - в зависимости от статуса
        public string get_full_last_status_info(int indent = 4)
        {
            String str = "<<нет данных>>";

            if (last_status != null)
                str = last_status.get_full_info();

            else
                if (send_err_msg != "")
                str = send_err_msg;

            return base_utils.format_str_indent(str, indent);
        }

        // вызывает соотв. методы квитков - учитывает что квиток м.б. null либо просто неизвестный - в зависимости от статуса
        public string get_short_last_status_info()
        {
            if (last_status != null)
                return last_status.get_short_info();

            if (send_err_msg != "")
            {
                // урезаем по 20 символов для колонки
                String str = send_err_msg;

                // Long errors are cut to 20 characters plus "...", so the result is at most 23
                // characters.
                if (str.Length > 20)
                    str = str.Substring(0, 20) + "...";

                return str;
            }

            // QUITTO строго говоря не является окончанием доставки, просто признак для телеграма, написать спец. текст
            if (tr_dt_send != DateTime.MinValue)
                return "Сообщение отправлено в ЛК ЦБ (" + base_utils.date_time_to_string_ai(tr_dt_send) + ")";

            return "<<нет данных>>";
        }

        public DateTime get_cr_dt() // дата создания типа файла (или квитка, если кс не было)
        {
            return cr_dt;
        }

        public DateTime get_send_dt()
        {
            return tr_dt_send;
        }

        /// <summary>
        /// Falls back to the processing date when the file was never sent, so callers always get a
        /// usable date.
        /// </summary>
        public DateTime get_real_send_dt()
        {
            if (tr_dt_send == DateTime.MinValue)
                return cr_dt;

            return tr_dt_send;
        }

        public String get_p5_tran_file_name_no_ext()
        {
            if (String.IsNullOrEmpty(tr_file_name))
                return "";

            // Cuts at the first dot, so "a.b.xml" gives "a". A name that starts with a dot (p=0)
            // is returned whole.
            int p = tr_file_name.IndexOf(".");

            if (p > 0)
                return tr_file_name.Substring(0, p);

            return tr_file_name;
        }
        //___________

        public long get_tr_file_id
        {
            get { return tr_file_id; }
        }

        // по всем файлам имеется стадия чтения и регистрации файла
        public int get_msg_last_status_i
        {
            get { return msg_last_status; }
        }

        // может быть DateTime.MinValue если и статуса нет
        public DateTime get_msg_last_status_dt
        {
            get { return msg_last_status_dt; }
        }

        public String get_p5_tran_file_name
        {
            get { return tr_file_name; }
        }

        public String get_p5_msg_guid
        {
            get { return tr_file_guid; }
        }

        public UInt32 get_p5_tran_msg_type
        {
            get { return p5_tran_msg_type; }
        }

        // формирует вывод информации о файле-оболочке в виде string
        public String get_short_es_info
        {
            get { return doc_short_info; }
        }

        // устанавляивает признак был ли учтен данный транспортный файл (xml-оболочка сообщения) для ведомления
        // используется для ведения статистики (чтобы была возможность исключения тестового потока)
        public bool get_ready_notify
        {
            get { return ready_for_notify; }
        }
        //____

        // вывод развернутой информации по сообщению 
        // информация отдельно по всем XML-файлам
        public String get_long_es_info(int indent = 4)
        {
            return base_utils.format_str_indent(doc_full_info, indent);
        }

        //_ вывод полной информации по отправке
        //tran_rep_name получаем как указание на класс (AB)
        // задача извлекается из tr_msg_out и содержит tran_rep_name, кот. указывается разработчиком
        public string get_long_info_notify_text(out string task_name)
        {
            // проверка признака тестового потока - взможно, что тестовые файлы можно вообще не отсылать
            task_name = EDocP5TranType.get_short_flow_name(p5_tran_msg_type, is_test_flow);

            string result = "";

            if (is_rfoiv_type())
                result = result + "Реквизиты архива РФОИВ в составе сообщения:\r\n" + get_tran_msg_info(4) + "\r\n";
            else
                result = result + "Данные отправляемого сообщения:\r\n" + get_tran_msg_info(4) + "\r\n";

            result = result + "Данные отправляемого ЭС в составе сообщения:\r\n" + get_long_es_info(4) + "\r\n";
            result = result + "Данные по статусу:\r\n" + get_full_last_status_info(4) + "\r\n";

            return result;
        }

        // тестовые программы могут управлять флагами ready и results_sent (комплексно)
        public void set_ready_for_notify()
        {
            ready_for_notify = true;
        }

        // используется для ведения статистики (чтобы была возможность исключения тестового потока)
        public bool get_test_flow_flag
        {
            get { return is_test_flow; }
        }
    }

    // класс инкапсулирует параметры работы workflow-обработчика
    // !параметр обработчика INKOMING_RECEIPT_PROC_BUCKET_FOLDER
    // !параметр обработчика OUTGOING_MSG_PROC_BUCKET_FOLDER

    public class CEP5WorkflowSettings
    {
        public static int get_out_messages_status_check_period() // то, как должен быть
        {
            // Fixed value of 200; the units are set by the caller.
            int min_time_adjusted = 200;
            return min_time_adjusted;
        }
    }

    // Класс инкапсулирует параметры обработки входящих квитков

    // Класс универсальный, используется при обработке как входящих сообщений так и входящих квитков
    // но у квитков выполняются не все проверки, перечисленные в описании полей класса (в (#)) 
    public class CEP5InMsgProcStatus
    {
        public const uint P5_IN_PROC_OK = 0;
        public const uint P5_IN_PROC_ERROR_MSG_LOAD = 1;
        public const uint P5_IN_PROC_ERROR_SIG_ERROR = 2; // (#)
        public const uint P5_IN_PROC_ERROR_SIG_MISSING = 4; // (#)
        public const uint P5_IN_PROC_ERROR_UNKN_TRAN_FORMAT = 8;
        public const uint P5_IN_PROC_ERROR_UNCRYPT = 16;
        public const uint P5_IN_PROC_ERROR_ZIP_ERROR = 32;
        public const uint P5_IN_PROC_ERROR_ES_FORMAT = 256;

        // возвращает true, если переданное значение ошибклии L числит за собой разрешение на дальнейшую обработку
        public static bool is_in_proc_error_critical(uint err_status)
        {
            // Only OK and the two signature flags alone are non-critical. Any combination, such as
            // SIG_ERROR|SIG_MISSING=6, counts as critical because equality is tested, not bits.
            if (err_status == P5_IN_PROC_OK) return false;

            if (err_status == P5_IN_PROC_ERROR_SIG_ERROR
             || err_status == P5_IN_PROC_ERROR_SIG_MISSING) return false;

            return true;
        }
    }
}
