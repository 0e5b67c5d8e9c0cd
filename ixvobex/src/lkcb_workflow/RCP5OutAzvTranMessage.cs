/*
 * Handles one outgoing AZV transaction. It reads the transaction's test-flow flag and copies its
 * send status from s_p5_tr_files into s_azv_files. When receipts arrive, it walks each receipt's
 * files listed in tr_receipt_files, optionally copies each one into a backup folder built from a
 * path mask, and passes it to DocCbAzvDbFactory for processing, sending SMTP notices on errors and
 * on newly created documents. A static failure counter per receipt, shared by every instance,
 * grows on each failed pass; past set limits the backup copy is skipped and the method reports
 * true. It also builds full and short text descriptions of the transaction's files.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using Npgsql;
using cb_azv;
using ixvobex;

namespace lkcb_workflow
{
    /// <summary>
    /// Представляет информацию об исходящей транзакции "Сообщения, отправляемые участниками клиринговой системы" пропускник №5
    /// </summary>
    public class RCP5OutAzvTranMessage : RCP5OutMessageInfo
    {
        public static int debug_counter = 0;

        public RCP5OutAzvTranMessage(PsDb _db_conn, long _tr_file_id) : base(_db_conn, _tr_file_id)
        {

        }

        /// <summary>
        /// Выбрать тестовым потоком или основным
        /// </summary>
        /// <param name="db_conn"></param>
        /// <returns></returns>
        protected override bool get_is_test_flow(PsDb db_conn)
        {
            bool tmp_test_flow = false;
            NpgsqlDataReader myDataReader = null;
            // Only the first matching s_azv_files row is read; if none matches, the method returns
            // false, which selects the main flow.
            db_conn.do_exec_query("SELECT test_flow FROM s_azv_files WHERE tr_file_id =" + get_tr_file_id, out myDataReader, true, true);
            if (myDataReader.Read())
            { 
                tmp_test_flow = (bool)myDataReader["test_flow"];
            }
            myDataReader.Close();
            return tmp_test_flow;
        }

        /// <summary>
        /// отразить состояние отправки в общем трек состоянии
        /// </summary>
        /// <param name="db_conn"></param>
        public override void reflect_send_status_changed(PsDb db_conn, bool update_sequence)
        {
            // Copies the guid, send time, last status with its text and time, and registration
            // number with its time from the s_p5_tr_files row into every s_azv_files row of the
            // same transaction, using one subquery per column.
            db_conn.do_command_query("UPDATE s_azv_files " +
            "SET tr_file_guid= " +
            "(SELECT tr_file_guid FROM s_p5_tr_files WHERE tr_file_id = " + get_tr_file_id + "), " +
            "tr_dt_send =" +
            "(SELECT dt_send FROM s_p5_tr_files WHERE tr_file_id = " + get_tr_file_id + ")," +
            "tr_last_status=" +
            "(SELECT tr_last_status FROM s_p5_tr_files WHERE tr_file_id = " + get_tr_file_id + ")," +
            "tr_last_status_txt =" +
            "(SELECT tr_last_status_txt FROM s_p5_tr_files WHERE tr_file_id = " + get_tr_file_id + ")," +
            "tr_last_status_dt=" +
            "(SELECT tr_last_status_dt FROM s_p5_tr_files WHERE tr_file_id =" + get_tr_file_id + ")," +
            "tr_reg_num = " +
            "(SELECT tr_reg_num FROM s_p5_tr_files WHERE tr_file_id =" + get_tr_file_id + ")," +
            "tr_reg_num_dt=" +
            "(SELECT tr_reg_num_dt FROM s_p5_tr_files WHERE tr_file_id =" + get_tr_file_id + ") " +
            " WHERE tr_file_id = " + get_tr_file_id, true, true);

            // The s_azv_outbox_state_seq sequence is advanced only when the caller asks for it,
            // and only after the update has run.
            if (update_sequence)
                db_conn.get_seq_and_incr("s_azv_outbox_state_seq", true);
        }

        /// <summary>
        /// Sends new-incoming-document notices for the documents created from one processed file.
        /// Nothing is sent when the list is empty or the SMTP notifier is off, and only AZV
        /// notifiers of subtype NOTIFY_AZV_IN_CB_NEW are used, each given the current test-flow
        /// flag.
        /// </summary>
        protected void send_info_notifyes(List<CbAzvReq> docs, RCSmtpNoterConfig smtp_conf, List<RCNotify> notifies)
        {
            if (docs.Count == 0) return;
            if (!smtp_conf.noter_on) return;
            for (int j=0; j<notifies.Count; j++)
            {
                RCNotifyAZV azv_notify = notifies[j] as RCNotifyAZV;
                if (azv_notify != null && azv_notify.not_sub_type == RCNotifyAZVType.NOTIFY_AZV_IN_CB_NEW)
                {
                    azv_notify.try_send_notify_on_new_messages_inc(smtp_conf, docs, get_test_flow_flag);
                }
            }
        }

        /// <summary>
        /// Failure counts keyed by receipt id. The field is static, so every instance in the
        /// process shares it. An entry is created on a receipt's first failed pass, grows by one on
        /// each further failure, and is never removed here.
        /// </summary>
        private static volatile SortedList<long, int> err_update_receipts_counts = new SortedList<long, int>();
        /// <summary>
        /// Обновляет информацию о файлах ответных квитков, закачивает файлы квитков в БД и производит их разбор
        /// квитков, закачивает новые файлы которых раньше не было
        /// Возвращает: true - если все выполнено успешно
        /// </summary>
        /// <param name="receipts"></param>
        /// <param name="db_conn"></param>
        public override bool reflect_update_receipts_file_info(List<RP5ReceiptInfo> receipts, PsDb db_conn, out bool was_files_uploaded)
        {
            was_files_uploaded = false;

            bool result = true;
            // Marks the transaction for forced removal, either because the root document
            // parameters are missing or because a receipt has failed too often. It makes the
            // method return true even when result is false.
            bool flag_forege_remove = false;

            // This creation time fills the p5_msg_dt parameter of copy_kvit_file_to_dest, while
            // root_payload_dt fills its root_msg_dt parameter.
            DateTime root_msg_dt = get_cr_dt();

            DateTime root_payload_dt = DateTime.MinValue;
            string root_doc_f_name = "";
            string root_zapr_id = "";
            string arch_f_name = get_p5_tran_file_name_no_ext();
            string dir_kvit_files_backup = "";

            // An empty backup mask means receipt files are processed but not copied anywhere.
            dir_kvit_files_backup = new RCLocalDbConfig(db_conn).get_current_azv_config().get_dir_kvit_files_backup;

            DocCbAzvDbFactory azv_doc_factory = new DocCbAzvDbFactory(db_conn, get_test_flow_flag);

            // Id of the receipt being handled. On an exception it holds the last receipt reached,
            // and that receipt is charged with the failure below. It stays 0 when the failure
            // happens before the loop, so nothing is counted then.
            long rid = 0;
            try
            {
                // чтение параметров исходного файла для конвертации
                if (!azv_doc_factory.get_root_doc_params_by_tr_id(get_tr_file_id, out root_doc_f_name, out root_zapr_id, out root_payload_dt))
                {
                    // Forced removal is set before throwing, so the caller still gets true
                    // although result becomes false.
                    flag_forege_remove = true;
                    throw new SystemException("Ошибка выгрузки файлов статусов - в БД не найдены для исходного сообщения (Активы-КО, 5930)!");
                }

                // внутренние буфера
                List<string> lres_full_names_st = new List<string>();
                List<string> lres_full_names_st_orig = new List<string>();
                List<string> lres_guids = new List<string>();

                // разбор информации ответных файлов
                // цикл по каждому
                for (int i = 0; i < receipts.Count; i++)
                {
                    rid = receipts[i].get_id;

                    // The three buffers are parallel lists, one entry per tr_receipt_files row in
                    // id order, and they are refilled for each receipt.
                    lres_full_names_st_orig.Clear();
                    lres_full_names_st.Clear();
                    lres_guids.Clear();

                    short kvit_ord = receipts[i].get_ordering;
                    DateTime kvit_dt = receipts[i].get_actual_dt();
                    string kvit_status = receipts[i].get_status_eng;

                    // A receipt with no actual date or no English status is skipped entirely and
                    // leaves was_files_uploaded untouched.
                    if (kvit_dt == DateTime.MinValue || kvit_status == "")
                        continue; // не имеет смысла работать с этим квитком если его структура шлака

                    // читаем из БД имена всез всех файлов для данного квитка
                    NpgsqlDataReader myDataReader = null;
                    db_conn.do_exec_query("SELECT name_short, name_full,guid FROM tr_receipt_files WHERE receipt_id = " + receipts[i].get_id + " ORDER BY id", out myDataReader, true, true);
                    while (myDataReader.Read())
                    {
                        lres_full_names_st.Add(myDataReader["name_short"] as string);
                        lres_full_names_st_orig.Add(myDataReader["name_full"] as string);
                        lres_guids.Add(myDataReader["guid"] as string);
                    }
                    myDataReader.Close(); // СИСТЕМКА - советуем все датареадеры как здесь явно Close() делать!!!!!


                    int count_res = 0; // число скопированных файлов
                    // цикл по каждому файлу квиткового пакета
                    for (int j = 0; j < lres_full_names_st.Count; j++)
                    {
                        // A file with an empty short or full name is skipped and not added to
                        // count_res, so its receipt cannot set was_files_uploaded.
                        if (lres_full_names_st[j] == "" || lres_full_names_st_orig[j] == "")
                            continue;

                        // A cached file that no longer exists is only logged as a warning; like an
                        // empty name, it is left out of count_res.
                        if (!File.Exists(lres_full_names_st_orig[j]))
                        {
                            new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "не могу найти файл статуса (выгруженный ВПБР-агентом)", "не могу найти файл статуса (выгруженный ВПБР-агентом), msg_id=" + get_tr_file_id).log();
                            continue; // никак нельзя!
                        }
                            
                        /// КОПИРОВАНИЕ ФАЙЛА В ПАПКУ НАЗНАЧЕНИЯ
                        /// 
                        // с начала можно скопировать файл в папку назначения квитков, если выделено
                        // невоспроролшимое кол-во ошибок обработки, то дальше будем просто пытаться копировать квиток
                        // с высоким приоритетом
                        bool forceCopy = false;
                        // forceCopy becomes true once this receipt's stored failure count exceeds
                        // 10, that is, from the pass after its 11th failure. The backup copy is
                        // then skipped, but the file is still counted and processed.
                        if (rid > 0)
                        {
                            if (err_update_receipts_counts.ContainsKey(rid))
                            {
                                if (err_update_receipts_counts[rid] > 10)
                                {
                                    forceCopy = true;
                                }
                            }
                        }

                        if (dir_kvit_files_backup != "" && !forceCopy)
                        {
                            // An empty return means the copy failed. The RexBaseException aborts
                            // the whole pass, including the remaining receipts, and counts as a
                            // failure for rid.
                            if (copy_kvit_file_to_dest(dir_kvit_files_backup, lres_full_names_st_orig[j], 
                                lres_full_names_st[j],
                                root_doc_f_name, 
                                root_zapr_id, 
                                root_payload_dt,
                                arch_f_name,
                                root_msg_dt,
                                kvit_dt,
                                kvit_status,
                                kvit_ord,
                                get_p5_msg_guid
                                ) == "")
                                throw new RexBaseException("Не могу скопировать файл квитка (ЛКЦБ) в папку назначения, ",
                                    "Не могу скопировать файл квитка (ЛКЦБ) в папку назначения, маска пути копирования: " + dir_kvit_files_backup + Environment.NewLine +
                                    "путь к файлу квитка: " + lres_full_names_st_orig[j], false, true);

                            count_res++;
                        }
                        else
                        {
                            // With no backup mask, or with forceCopy, the file counts as delivered
                            // without any copy.
                            count_res++;
                        }

                        // обработка входного файла статуса в нашей БД
                        List<RCNotify> notifies = get_notifyes_from_db_by_type(RCNotifyType.NOTIFY_TYPE_AZV, db_conn);
                        RCSmtpNoterConfig smtp_conf = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();
                        string err_text = "";
                        List<CbAzvReq> new_docs;
                        // The file is processed from its cached full path. err_text and
                        // is_processed are set independently, so one file can both log an error
                        // and produce new documents.
                        bool is_processed = azv_doc_factory.ProcessIncomingEsDoc(lres_full_names_st_orig[j], null, get_tr_file_id, out err_text,
                            get_p5_tran_file_name, kvit_dt, lres_guids[j], out new_docs, kvit_status);

                        if (err_text != "")
                        {
                            string notify_short_text = "";
                            string notify_long_text = get_long_info_notify_text(out notify_short_text);
                            new REvent(ELogLevel.UA_LOG_ERROR, ELogType.UA_LOGT_SYSTEM,
                                DocCbAzvDbFactory.get_task_name(false) + ", ошибка обработки входного файла (поток изм.статусов) - " + lres_full_names_st[j],
                                DocCbAzvDbFactory.get_task_name(false) + ", ошибка обработки входного файла (поток изм.статусов):" + Environment.NewLine +
                                err_text + Environment.NewLine +
                                "Путь к файлу в кэше сервера: " + lres_full_names_st_orig[j] + Environment.NewLine +
                                "-----------------------------------------------------" + Environment.NewLine +
                                notify_long_text).log();

                            // Error notices go only to AZV notifiers of subtype
                            // NOTIFY_AZV_IN_ERROR, and only while the SMTP notifier is on.
                            if (smtp_conf.noter_on)
                            {
                                for (int n = 0; n < notifies.Count; n++)
                                {
                                    RCNotifyAZV azv_notify = notifies[n] as RCNotifyAZV;
                                    if (azv_notify != null && azv_notify.not_sub_type == RCNotifyAZVType.NOTIFY_AZV_IN_ERROR)
                                    {
                                        azv_notify.try_send_notify_in_basic_error_file(smtp_conf, lres_full_names_st_orig[j], notify_long_text, err_text, get_test_flow_flag);
                                    }
                                }
                            }
                        }

                        if (is_processed)
                            send_info_notifyes(new_docs, smtp_conf, notifies);

                        // A processed file increments both the DOC_IN and DOC_OUT state counters;
                        // an unprocessed one increments only DOC_OUT.
                        if (is_processed)
                        {
                            azv_doc_factory.incr_msg_state_counter(EDocIOType.DOC_IN);
                            azv_doc_factory.incr_msg_state_counter(EDocIOType.DOC_OUT);
                        }
                        else
                            azv_doc_factory.incr_msg_state_counter(EDocIOType.DOC_OUT);
                    }

                    // True when every listed file of the receipt was counted. A receipt with no
                    // file rows also matches, since 0 equals 0. Once set, the flag is never reset.
                    if (count_res == lres_full_names_st.Count)
                        was_files_uploaded = true;
                }
            }
            catch (RexBaseException rex_base_ex)
            {
                // Both handlers log the error and set result to false. The loop does not resume,
                // so the remaining receipts wait for the next call.
                rex_base_ex.flush();
                result = false;
            }
            catch (Exception ex)
            {
                new REvent(ex).log();
                result = false;
            }

            // учт ошибок обработки квитка
            if (!result && rid > 0)
            {
                // The first failure stores 1. Each later failure stores the previous value plus
                // one and sets forced removal when that previous value exceeds 13. Example:
                // failures 1 to 14 store 1 to 14; the 15th reads 14, stores 15, and makes the
                // method return true.
                if (!err_update_receipts_counts.ContainsKey(rid))
                    err_update_receipts_counts[rid] = 1;
                else
                {
                    int err_count = err_update_receipts_counts[rid];
                    err_update_receipts_counts[rid] = err_count + 1;

                    if (err_count > 13)
                        flag_forege_remove = true;
                }
            }

            // Non-short-circuit OR: the result is true on success or when forced removal was
            // flagged.
            return result | flag_forege_remove;
        }

        /// <summary>
        /// Копирует файл квитка в заданную папку, обогащая инф-й о квитке
        /// </summary>
        /// <param name="dest_dir"></param>
        /// <param name="source_full_path"></param>
        /// <param name="source_short_f_name"></param>
        /// <param name="root_doc_f_name"></param>
        /// <param name="root_zapr_id"></param>
        /// <param name="root_msg_dt"></param>
        /// <param name="arch_f_name"></param>
        /// <param name="p5_msg_dt"></param>
        /// <param name="p5_kvit_dt"></param>
        /// <param name="p5_kvit_name"></param>
        /// <param name="p5_kvit_ord"></param>
        /// <param name="msg_guid"></param>
        /// <returns></returns>
        protected string copy_kvit_file_to_dest(string dest_dir, string source_full_path, string source_short_f_name,
            string root_doc_f_name, string root_zapr_id, DateTime root_msg_dt,
            string arch_f_name, 
            DateTime p5_msg_dt, DateTime p5_kvit_dt, string p5_kvit_name, int p5_kvit_ord,string msg_guid)
        {
            // The runtime store carries the root document, request id, test-flow flag, message
            // time and receipt parameters so that the dest_dir mask can be expanded. The directory
            // part of the expanded mask becomes the target folder.
            RCRuntimeStore rt_variabes = new RCRuntimeStore(source_short_f_name, root_doc_f_name, "", root_msg_dt, arch_f_name);
            rt_variabes.set_azv_test_flow_status(get_test_flow_flag);
            rt_variabes.set_azv_req_id(root_zapr_id);
            rt_variabes.set_p5_msg_date_time(p5_msg_dt);
                rt_variabes.set_p5_kvit_params(p5_kvit_dt, p5_kvit_name, p5_kvit_ord,msg_guid);

            string dest_filled_res_dir = file_utils.get_directory_name(RCStrProcessor.fill_res_value_mini_n_x(dest_dir, rt_variabes));
            
            // создаем папку назначения
            if (!Directory.Exists(dest_filled_res_dir))
            {
                // папки не создаем сами, только сообщаем
                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Ошибка создания директории:" + dest_filled_res_dir, "").log();
                // A missing target folder is logged as a warning and reported as an empty string,
                // which the caller turns into an exception. The folder is not created here.
                return "";
            }

            // The file keeps its short name inside the target folder.
            string final_full_result_path = Path.Combine(dest_filled_res_dir, source_short_f_name);

            // Returns the destination path on success, or an empty string when safe_copy_file
            // reports failure.
            if (file_utils.safe_copy_file(source_full_path, final_full_result_path, 3))
                return final_full_result_path;
            else
                return "";
        }


        // вспомогательные методы
        protected string _es_info(PsDb db_conn, bool short_format)
        {
            string result = "";
            DateTime dt_create = DateTime.MinValue;
            List<string> l_res_files = new List<string>();
            List<string> l_res_add_files = new List<string>();
            List<string> l_all_files = new List<string>();
            string tr_file_name = "";
            bool is_pb_flag1 = false;
            bool is_basic_flag2 = false;

            // Reads every s_azv_files row of this transaction in file_id order. dt_create,
            // tr_file_name and root_doc_id keep the last non-null value seen. BVS and BVD names go
            // into separate lists, and every name also goes into l_all_files.
            NpgsqlDataReader myDataReader = null;
            db_conn.do_exec_query("SELECT f_short_name,dt_create, doc_internal_type,tr_file_name, root_doc_id " +
                "FROM s_azv_files WHERE tr_file_id=" + get_tr_file_id + " ORDER BY file_id", out myDataReader, true, true);
            int c = 0;
            long root_id = 0;
            EDocAZVInternalType dtype;
            while (myDataReader.Read())
            {
                c++;
                if (myDataReader["dt_create"] != DBNull.Value)
                    dt_create = (DateTime)myDataReader["dt_create"];

                if (myDataReader["root_doc_id"] != DBNull.Value)
                    root_id = (int)myDataReader["root_doc_id"];

                dtype = (EDocAZVInternalType)myDataReader["doc_internal_type"];
                if (dtype == EDocAZVInternalType.DOC_TYPE_AZV_BVS)
                {
                    is_basic_flag2 = true;
                    l_res_files.Add(myDataReader["f_short_name"] as string);
                }
                else if(dtype == EDocAZVInternalType.DOC_TYPE_AZV_BVD)
                {
                    is_basic_flag2 = true;
                    l_res_add_files.Add(myDataReader["f_short_name"] as string);
                }
                else if(dtype == EDocAZVInternalType.DOC_TYPE_AZV_PB1)
                {
                    is_pb_flag1 = true;
                }
                
                l_all_files.Add(myDataReader["f_short_name"] as string);

                if (myDataReader["tr_file_name"] != DBNull.Value)
                    tr_file_name = myDataReader["tr_file_name"]  as string;
            }
            myDataReader.Close();

            // With no rows, a fixed placeholder is returned for both formats.
            if (c == 0) return "<<данные не определены>>";

            // The statement-file wording is used when any BVS or BVD row exists, otherwise the PB
            // wording when a PB1 row exists. In both cases c counts all rows of the transaction,
            // not only that type.
            if (short_format)
            {
                result = result + "Архивный файл " + tr_file_name + " от " + dt_create.ToString("dd.MM.yyyy") + " (";
                if (is_basic_flag2)
                    result = result + "файлов выписок - " + c + " шт.)";
                else if (is_pb_flag1)
                    result = result + "файлов PB - " + c + " шт.)";

                return result;
            }

            CbAzvReq azv_req = null;
            // root_id stays 0 when no row had a root_doc_id, and then no request description is
            // appended.
            if (root_id != 0)
            {
                db_conn.do_exec_query("SELECT * FROM s_azv_files WHERE file_id = " + root_id, out myDataReader, true, true);
                if (myDataReader.Read())
                    azv_req = new CbAzvReq(myDataReader);
                myDataReader.Close();
            }

            result = result + "Архивный файл " + tr_file_name + " от " + dt_create.ToString("dd.MM.yyyy") + " содержащий " + c + " файлов:\r\n";
            // With statement files and more than 20 rows, only the BVS names are numbered and the
            // BVD files are summed into one count. For example, 15 BVS and 10 BVD give 15 numbered
            // lines plus one line for the 10 extra files. Otherwise every file is numbered.
            if (is_basic_flag2 && c > 20)
            {
                for (int i = 0; i < l_res_files.Count; i++)
                {
                    result = result + (i + 1) + ". основн. файл выписки " + l_res_files[i] + "\r\n";
                }

                if (l_res_add_files.Count > 0)
                    result = result + "а также " + l_res_add_files.Count + " файлов дополнительного раздела.\r\n";
            }
            else
            {
                for (int i = 0; i < l_all_files.Count; i++)
                {
                    result = result + (i + 1) + ". " + l_all_files[i] + "\r\n";
                }
            }

            if (azv_req != null)
            {
                result = result + "являющихся ответными ЭС на запрос ЦБ - " + azv_req.get_short_info() + "\r\n";
            }

            // Drops the final CRLF. It is always present, since even the header line alone ends
            // with one.
            return result.Substring(0, result.Length - 2);
        }
        
        /// <summary>
        /// Запрос о ЭС включая информацию о ЭС запроса
        /// </summary>
        /// <param name="db_conn"></param>
        /// <param name="str_full_info"></param>
        /// <param name="str_short_info"></param>
        public override void get_full_out_es_info(PsDb db_conn, out string str_full_info, out string str_short_info)
        {
            // _es_info runs twice, so the s_azv_files queries are executed once for each format.
            str_full_info = _es_info(db_conn,false);
            str_short_info = _es_info(db_conn,true);
        }
        
    }
}
