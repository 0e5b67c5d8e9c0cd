/*
 * Loads incoming receipt files into the database, using
 * RCRuleOperationFKlikoParseKvit.parse_kliko_kvit to parse each one. try_run resolves the input
 * list through the RCStrProcessor and handles each file in turn: it parses the file and matches a
 * form tag by OKUD. It then builds the destination path from the result mask, copies the file
 * there and inserts rows into s_files and s_files_ext. Next it links the receipt to the outgoing
 * files found in s_files_keys, ORs the receipt code into their proc_status, logs events, sends
 * IES1/IES2 notifications and may remove the input. The processor is reset first, given the input
 * values, asked for one result path per file and closed with end_op after the loop or the
 * empty-list branch.
 */
using System;
using System.Collections.Generic;
using System.IO;
 
using Npgsql;

namespace ixvobex
{
    /// <summary>
    /// Rule operation registered under op_name_idx 12. It takes one file-list input and a file-path
    /// mask as its result, and all the processing happens in try_run.
    /// </summary>
    class RCRuleOperationFKlikoParseKvitOut : RCRuleOperationBase
    {
        public RCRuleOperationFKlikoParseKvitOut()
        {
            // op_info holds the description text of the operation and its parameter. input_params
            // and result describe the arguments that init_controls shows and that try_run reads
            // back through get_rt_values.
            this.op_name_idx = 12;
            this.op_info = "FKlikoParseKvitOut\r\n - разбор и загрузка входящих квитанций файлов\r\n" +
                "Входные параметры:\r\n" +
                " параметр 1 - список файлов.\r\n" +
                "    Тип:Файловый, список.\r\n"
                ;

            // There is exactly one input argument, and try_run reads index 0 as the list of
            // receipt files, so adding arguments here also needs matching reads there.
            input_params = new RCOpArgDescriptor[1];

            input_params[0] = new RCOpArgDescriptor();
            input_params[0].arg_info = "входной список файлов. (маска)";
            input_params[0].arg_name = "Входной список файлов";
            input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            input_params[0].is_file_type = true;
            input_params[0].is_list = true;

            // The mask is expanded once per input file in try_run, which hands the input file name
            // and matched tag to RCRuntimeStore for that expansion.
            result = new RCOpArgDescriptor();
            result.arg_info = "маска файла пути назначения (должна содержать <RES_NAME>.<RES_EXT>) ";
            result.arg_name = "маска файла пути назначения";
            result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            result.is_list = true;

            // Both flags start true. flag_in_files_removed makes try_run delete processed inputs.
            // flag_may_block_process makes an empty input list end with LAST_RULE_RES_NO_NEW_OP
            // and a false result instead of success.
            this.flag_in_files_removed = true;
            this.flag_may_block_process = true;
        }
        //------------------
        public override bool is_RO_flag_may_block_process()
        {
            // This override only reports false; the value set in the constructor is still what
            // try_run reads.
            return false; // для этой RO flag_may_block_process НЕ имеет смысла                       
        }
        //------------------
        public override bool is_RO_flag_in_files_removed()
        {
            return false; // для этой RO flag_in_files_removed НЕ имеет смысла    
        }
        //------------------
        public override RCRuleOperationBase create_copy()
        {
            // The new instance rebuilds its argument descriptors in the constructor, and
            // copy_base_class_params_from then takes over the configured values from this one.
            RCRuleOperationFKlikoParseKvitOut new_obj = new RCRuleOperationFKlikoParseKvitOut();
            new_obj.copy_base_class_params_from(this);

            return new_obj;
        }
        //------------------
        public override void init_controls(CFormRuleOpEdit op_form)
        {
            // Fills the edit form in this order: caption, base layout, extra-parameter panel, then
            // the single input control at position 1 and the result panel.
            op_form.Text = get_sdt_form_capture(op_form.op_n_pos);
            op_form.init_base_geometry(0);                     // позиционирование
            op_form.fill_extra_params_panel();

            op_form.fill_input_agr_ctrl(input_params[0], 1, false, false, false, null, null);
            op_form.fill_result_panel(result);
        }
        //--------------------
        public override bool try_run(
            RCWorkContext context,      // выполняемый контекст
            RCStrProcessor s_proc,          // процессор выполнения
            RCFileRecoverer f_recvr,        // восстановитель адресов файлов для отката
            bool is_background_mode        // фоновый режим работы      
            )
        {
            // 0. Определим режим работы выполнения ===
            // если входной список файлов - Flexyble - то надо ли падать при отсутствии в нём файлов?
            bool work_ok = false;
            // The processor must be reset before the input list is resolved, because
            // fill_input_runtime_values fills the descriptors that get_rt_values reads below.
            s_proc.reset_for_new_op();

            // 1. проверим корректность входных данных ============
            s_proc.fill_input_runtime_values(this.input_params, get_op_name(), this.flag_in_files_removed, this.flag_may_block_process, 
                f_recvr, null, null, null);

            string[] in_files = null;  // файлы в которых хранятся результаты

            // in_files receives the expanded file list. A null or empty list skips the loop and
            // falls to the branches at the end.
            this.input_params[0].get_rt_values(out in_files);


            // One connection serves every query of the loop. Each reader opened on it is read
            // fully and closed before the next command is issued.
            PsDb db_con = context.get_db_con();

            if (in_files != null && in_files.Length > 0)
            {

                try
                {
                    work_ok = true;
                    // The success counter is increased once per run that has files, before any
                    // file is processed, so a later failure does not take it back.
                    context.inc_succ_op_count();

                    context.flush_virtual_events();

                    // 1. Прочитаем входные файлы ==== //
                    for (int i = 0; i < in_files.Length; i++)
                    {
                        // A new file id is drawn from the sequence before parsing, so a file that
                        // fails to parse or to match a tag still uses up one id.
                        int new_file_id = (int)db_con.get_seq_and_incr("s_files_file_id_seq");

                        // подготовим перечень выходных параметров
                        string outf_sname=file_utils.get_short_f_name(in_files[i]);
                        string outf_spath = file_utils.get_path(in_files[i]);
                        // current_dt is taken in UTC and becomes dt_create of the new s_files row.
                        DateTime current_dt = DateTime.UtcNow;


                        // 2. проанализируем файл ---------------- 

                        // ищем квитанцию с одним ин-кодом; если не нашли, то срабатывает флаг ошибки
                        string okud_str = "0342890";        // ОКУД формы, котоаря имеет место в данном файле
                        // Every variable here is an out argument of parse_kliko_kvit, so C# makes
                        // the parser assign each one, and these starting values never reach the
                        // code below.
                        string date_otch_str = "20151201";
                        EDocType doc_type = EDocType.DOC_TYPE_KLICO_IES2; // тип файла: отчет, квитанция и.т.д
                        EDocKeyType doc_key_type = EDocKeyType.KEY_DOC_KLIKO_G_REP_DAILY;
                        string body_str_long="----";
                        string body_str_short="----";
                        uint in_code = 32;      // код обработки загруженного файла
                        string err_short_mess = "";

                        // разбор исходного xml (для квитанции)
                        work_ok=RCRuleOperationFKlikoParseKvit.parse_kliko_kvit(in_files[i],
                            out okud_str,
                            out date_otch_str,
                            out doc_type,
                            out doc_key_type,
                            out body_str_long,
                            out body_str_short,
                            out in_code,
                            out err_short_mess
                            );

                        // A parse failure is logged as a file error with the parser's message.
                        // With file backup enabled, the file is skipped and work_ok is set back to
                        // true. Otherwise the rule end result is set to error and the loop stops
                        // with work_ok false, leaving the later files unprocessed.
                        if (work_ok == false)
                        { 
                            new REventRuleFileError(f_recvr, context, err_short_mess, in_files[i]).log();

                            // если могли переходить на следующий пропускаем его, в противном случае - ошибка
                            // выполнения правила    
                            if (context.get_rule_use_file_backup() == true)
                            {
                                work_ok = true;
                                continue;
                            }
                            else
                            {
                                work_ok = false;
                                context.set_last_rule_end_res(
                                RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR,
                                err_short_mess);
                                break;
                            }
                        }

                        // all_tags is the system-wide form-tag collection, and rule_tag_ids lists
                        // the tags attached to the current rule.
                        RCTagCollection all_tags = context.get_f_data().get_form_tags(false);

                        List<int> rule_tag_ids=null;

                        context.get_curr_rule_tags_ids(out rule_tag_ids);

                        int doc_tag_id = -1; // id формы отвечающей за файл
                        bool about_form_error = false;
                        string debug_err = "";
                        string rex_err = "";

                        RCFormTag doc_tag = null;

                        // If the rule lists tags, only those are searched, and the first one whose
                        // OKUD equals the receipt's wins. If it lists none, the whole collection
                        // is searched by OKUD. Either way a miss leaves doc_tag_id at -1 and sets
                        // about_form_error with a message naming the OKUD and the file.
                        if (rule_tag_ids.Count > 0)
                        {
                            for (int j = 0; j < rule_tag_ids.Count; j++)
                            {
                                doc_tag = all_tags.get_tag_by_id(rule_tag_ids[j]);

                                if (doc_tag.get_okud() == okud_str)
                                {
                                    doc_tag_id = rule_tag_ids[j];
                                    break;
                                }
                            }
                            // After an unsuccessful search, doc_tag still holds the last tag
                            // inspected. about_form_error makes the file be skipped or the loop
                            // end before that tag is used.
                            if (doc_tag_id < 0)
                            {
                                about_form_error = true;
                                debug_err = "Среди тэгов-форм, заданных в процедуре нет формы с ОКУД=" + okud_str +
                                    " из квитанции\r\n";
                                debug_err = debug_err + "Входной файл: " + in_files[i];
                                rex_err = "не совпадение по коду по ОКУД, заданных в процедуре и квитанции";
                            }
                        }
                        else
                        {
                            doc_tag = all_tags.get_tag_by_okud(okud_str);
                            if (doc_tag != null)
                                    doc_tag_id = doc_tag.get_id();
                            else
                            {
                                about_form_error = true;
                                debug_err = "Среди тэгов-форм системы нет формы с ОКУД=" + okud_str +
                                    " из квитанции\r\n";
                                debug_err = debug_err + "Входной файл: " + in_files[i]+"\r\n";
                                debug_err +="Следует добавить данную форму (окно \"настройки\")";
                                rex_err = "код формы по ОКУД из квитанции не найден в системе";

                            }
                        }


                        // The same skip-or-stop rule applies as for parse errors. rex_err becomes
                        // the event postfix, and debug_err becomes the rule end message.
                        if (about_form_error)
                        {
                            REventRuleFileError ev_rule_error = new REventRuleFileError(f_recvr, context, debug_err, in_files[i]);
                            ev_rule_error.set_postfix(rex_err);
                            ev_rule_error.log();

                            // если могли переходить на следующий пропускаем его, в противном случае - ошибка
                            // выполнения правила    
                            if (context.get_rule_use_file_backup() == true)
                            {
                                work_ok = true;
                                continue;
                            }
                            else
                            {
                                work_ok = false;
                                context.set_last_rule_end_res(
                                RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR,
                                debug_err);
                                break;
                            }


                        }


                        int dr_i, dr_s, dr_t;

                        // date_otch_str is read as yyyyMMdd: characters 0–3 give the year, 4–5 the
                        // month and 6–7 the day. A shorter or non-numeric string throws, and the
                        // catch below then ends the whole run with an error.
                        dr_i = Int16.Parse(date_otch_str.Substring(0, 4));
                        dr_s = Int16.Parse(date_otch_str.Substring(4, 2));
                        dr_t = Int16.Parse(date_otch_str.Substring(6, 2));

                        // The report date is fixed at 12:00 local time and is stored later as
                        // doc_date and used in events and notifications.
                        DateTime doc_otch_date=new DateTime(dr_i,dr_s,dr_t,12,0,0,0,DateTimeKind.Local);

                        // The runtime store carries the input file name, the matched tag and the
                        // report date into the expansion of the result mask.
                        RCRuntimeStore rt_store = new RCRuntimeStore(Path.GetFileName(in_files[i]), doc_tag);
                        rt_store.set_doc_otch_date(doc_otch_date);

                        string[] out_files = null;    // файлы которыми мы пользуемся в этой операции

                        // The mask is expanded for this one file. Exactly one path must come back,
                        // otherwise the SystemException thrown below stops the run through the
                        // catch.
                        s_proc.fill_res_value(this.result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X, 1, 
                                              rt_store, false);

                        result.get_rt_values(out out_files);
                        if (out_files.Length != 1)
                        {
                            throw new SystemException("Внутрення ошибка выполнения правила");
                        }


                        // подготовим перечень выходных параметров
                        if (out_files[0] != in_files[i])   // если файл назначения отличается от входного, то всегда переносим его
                        {
                            // When the destination differs from the input, the file is copied
                            // there, overwriting any existing file. When it is the same path,
                            // nothing is written.
                            File.Copy(in_files[i], out_files[0], true);
                        }

                        // doc_key_verb_head becomes str_doc_req and the notification header. It is
                        // built from the IES1/IES2 prefix, then " G-" or " K-" by key type, then
                        // the OKUD. For an IES2 receipt with the G key it reads "ИЭС2 на " + " G-"
                        // + OKUD, and an unknown type or key just leaves that part out.
                        string doc_key_verb_head = "";
                        if (doc_type == EDocType.DOC_TYPE_KLICO_IES1) doc_key_verb_head = "ИЭС1 на ";
                        if (doc_type == EDocType.DOC_TYPE_KLICO_IES2) doc_key_verb_head = "ИЭС2 на ";

                        if (doc_key_type == EDocKeyType.KEY_DOC_KLIKO_G_REP_DAILY)
                            doc_key_verb_head += " G-";
                        if (doc_key_type == EDocKeyType.KEY_DOC_KLIKO_K_REP_DAILY)
                            doc_key_verb_head += " K-";
                        doc_key_verb_head += okud_str;

                        // 3. Внесём соотвествующую инфу в БД РЕКС-а
                        // вставляем новую запись о приходе квитанции в БД
                        string query = "INSERT INTO s_files(" +
                            "file_id, dt_create, " +
                            "f_short_name, f_path, doc_date, str_doc_req," +
                            "doc_internal_type," +
                            "tag_id, str_proc_res, proc_status, " +
                            "s_rule_id, s_rule_str_name, io_type) VALUES (" +
                            new_file_id.ToString() + "," + sql_utils.DateTime_ToSqlDateTimeStr(current_dt,true) + ",:param01,:param02," +
                            sql_utils.DateTime_ToSqlDateTimeStr(doc_otch_date,true) + ",'" + sql_str_escape(doc_key_verb_head) + "', " +
                            ((int)doc_type).ToString() + "," +
                            doc_tag_id.ToString()+ ",NULL," + in_code.ToString() + "," +
                            context.get_curr_rule_id().ToString() + ",:param03," +
                            ((int)EDocIOType.DOC_IN).ToString() + ")";

                        // The row records the receipt as incoming (DOC_IN), with in_code as
                        // proc_status and str_proc_res NULL. Short name, path and rule name are
                        // bound as :param01–:param03, while the header text is quoted through
                        // sql_str_escape.
                        db_con.do_command_query_par(query,
                            new string[] { outf_sname, outf_spath, context.get_curr_rule_name() });


                        // добавим текст файла в таблицу внешней информации
                        query = "INSERT INTO s_files_ext(file_id, body_long, body_short) VALUES (" +
                            new_file_id.ToString() + ", :param01, :param02)";
                        // s_files_ext keeps the long and short body text of the receipt under the
                        // same file id.
                        db_con.do_command_query_par(query, new string[] { body_str_long, body_str_short });

                        // входящий файл может быть связан с файлами на диске:
                        // - файлом исх.отчета с кодом и ключом

                        NpgsqlDataReader dr_l = null;


                        // Outgoing files are looked up in s_files_keys by key type, report date
                        // string and OKUD. All ids are collected and the reader is closed before
                        // the loop, because dr_l is reused for queries inside it.
                        db_con.do_exec_query(
                            "SELECT file_id   FROM s_files_keys WHERE  key_tp = " + ((int)doc_key_type).ToString() + 
                            " AND  str_par1 = '"+ sql_str_escape(date_otch_str) + "' AND   str_par2 = '" + sql_str_escape(okud_str)+"'", out dr_l);

                        List<int> key_file_ids = new List<int>();
                        

                        while (dr_l.Read())     // читаем результат запроса с данными файлов    
                        {
                            key_file_ids.Add((int)dr_l["file_id"]); 
                        }
                        dr_l.Close();
                       
                        // For each matched outgoing file, any existing link to this receipt is
                        // deleted before the link is inserted, so s_files_inout holds one row per
                        // pair even when a receipt is loaded again.
                        for (int j = 0; j < key_file_ids.Count; j++ )
                         {
                                    int out_file_id=key_file_ids[j];
                                    // все кроме ТКВИТ (для ТКВИТ это отложенный запрос)

                                    // устанавливаем отношения предок-потомок между базовым файлом и квитанцией
                                    db_con.do_command_query("DELETE FROM s_files_inout WHERE file_id_in = " + new_file_id.ToString()
                                        + " AND file_id_out = " + out_file_id.ToString(), true, true);

                                    db_con.do_command_query("INSERT INTO s_files_inout(file_id_out, file_id_in) VALUES (" +
                                        out_file_id.ToString() + "," + new_file_id.ToString() + ")", true, true);


                                    // 2. Проставляем статус документа
                                    // если документ был отдан программной квитанции - то QS_PR==true && ETC==true
                                    // если документ не был отдан, но пришла квитанция - то
                                    //Квитанция - это файл с именем Q_NNNN_MMMM_COD_SPR_YYMMDD_TTTT_255.xmI,
                                    // где NNNN - идентификатор организации - владельца РегФ,
                                    // MMMM - номер представленного транспортного файла,
                                    // COD_SPR_YYMMDD_ - идентификатор представленного отчета,
                                    // TTTT - номер квитанционного протокола,
                                    // 255 - программный  признак.
                                    // - Если пришёл квитанционный протокол - то EC=true, else - false
                                    // если было 255
                                    db_con.do_exec_query("SELECT proc_status FROM s_files WHERE file_id =" + out_file_id.ToString() + "", out dr_l);

                                    // The receipt code is ORed into the outgoing file's status. A
                                    // status of 4 with in_code 32 becomes 36, and applying the
                                    // same code again changes nothing. If the row is missing, the
                                    // reader is only closed.
                                    if (dr_l.Read())
                                    {
                                        uint base_doc_status = (uint)(int)dr_l["proc_status"];
                                        base_doc_status |= in_code;
                                        dr_l.Close();

                                        db_con.do_command_query("UPDATE s_files SET proc_status = " + base_doc_status.ToString() +
                                            " WHERE file_id = " + out_file_id.ToString(), true, true);
                                    }
                                    else dr_l.Close();
                         }


                        // 3. Сгенерируем событие
                        REventOp my_event = new REventOp(context, this, REventOp.EOpEvenType.Op1on1);
                        
                        // The operation event records the loop index as the step number, together
                        // with the form tag and the destination path.
                        my_event.set_step_num(i);
                        my_event.set_tag_form_id(doc_tag_id);
                        my_event.set_out_fname(out_files[0]);
                        my_event.log();

                        
                        // The context event has a one-line description built from the header, the
                        // report date and the status text of in_code, with the full receipt body
                        // as its text.
                        string ev_des = "Получена квитанция " + doc_key_verb_head + " с отчетной датой " +
                            doc_otch_date.Date.ToShortDateString() + ", результат: " +
                            CEDocProcStatus.get_str_long_val(in_code, "");
                        
                        string ev_body_text = ev_des + "\r\n";
                        ev_body_text += "Полный текст квитанции:\r\n";
                        ev_body_text += body_str_long;

                        REventContext ev = new REventContext(context, ev_des,
                                                             ev_body_text);
                        ev.set_tag_form_id(doc_tag_id);
                        ev.log();

                            // Notifications use the current SMTP settings. The notifier type
                            // follows doc_type: for any type other than IES1 or IES2, notify_type
                            // stays NO_VALUE and neither send branch runs.
                            RCSmtpNoterConfig noter_config = new RCLocalDbConfig(db_con).get_current_smtp_noter_config();

                            RCfData frd=context.get_f_data();

                            RCNotifyType notify_type = RCNotifyType.NOTIFY_TYPE_NO_VALUE;

                            if (doc_type == EDocType.DOC_TYPE_KLICO_IES1)
                            {
                    
                                notify_type = RCNotifyType.NOTIFY_TYPE_ERR_IES1;
                            }
                            if (doc_type == EDocType.DOC_TYPE_KLICO_IES2)
                            {
                                notify_type = RCNotifyType.NOTIFY_TYPE_ERR_IES2;
                            }
                
                            List<RCNotify> notif_ies=null;

                            // Only notifiers active for this type and the matched tag are
                            // returned. Each is cast to its IES1 or IES2 class and given the
                            // header, report date, code and both bodies.
                            frd.get_active_notificators(out notif_ies, notify_type, doc_tag);

                            for (int k = 0; k < notif_ies.Count; k++)
                            {
                                if (notify_type == RCNotifyType.NOTIFY_TYPE_ERR_IES1)
                                {
                                    (notif_ies[k] as RCNotifyErrIES1).try_send_notify(
                                            context, doc_tag, noter_config,
                                            doc_key_verb_head, doc_otch_date,in_code,body_str_long,body_str_short);
                                }
                                if (notify_type == RCNotifyType.NOTIFY_TYPE_ERR_IES2)
                                {
                                    (notif_ies[k] as RCNotifyErrIES2).try_send_notify(
                                            context, doc_tag, noter_config,
                                            doc_key_verb_head, doc_otch_date, in_code, body_str_long, body_str_short);
                                }
                                
                            }


                        // если удаляем исходный файл - то не забываем изменить его состояние в state_id
                        // для объекта 1 и 7
                            db_con.get_seq_and_incr("files_state_seq");  // пока игнорирую

                        // The input is removed only when the flag is set and the destination is a
                        // different path, since an equal path means the input itself is the
                        // result. In backup mode the recoverer's make_safe_delete is used,
                        // otherwise File.Delete.
                        if (flag_in_files_removed == true && out_files[0] != in_files[i])
                        {
                            if (context.get_rule_use_file_backup() == true)
                            {
                                f_recvr.make_safe_delete(in_files[i]);
                            }
                            else
                            {
                                File.Delete(in_files[i]);
                            }
                            // 2.2 сгенерируем событие на попытку удаления файла,
                            // чтобы proc_queue_control видел, что файл, который надо обрабатывать уже удалён
                            REventFileDel ev1 = new REventFileDel(in_files[i], context);
                            ev1.set_tag_form_id(doc_tag_id);
                            ev1.log();

                        }

                        // The destination path is added to the processor's result statistics once
                        // per fully processed file.
                        s_proc.add_result_stat(out_files[0]);
                    }
                }
                catch (SystemException ex)
                {
                    // Any SystemException from the loop ends the run with work_ok false, for
                    // example a file copy, date parsing, a query or the result-count check. Its
                    // message becomes both the recoverer's reason text and the rule end message.
                    RexBaseException ex1 = new RexBaseException(ex);
                    work_ok = false;
                    f_recvr.set_input_rule_files_reason_text(ex.Message);
                    context.set_last_rule_end_res(
                        RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, ex.Message);
                }
            }
            else if (flag_may_block_process)
            {
                // With no input files, flag_may_block_process decides the outcome. If it is set,
                // the run fails with LAST_RULE_RES_NO_NEW_OP; if not, it succeeds with nothing
                // done.
                work_ok = false;
                context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
            }
            else
            {
                work_ok = true;     // все в порядке - просто нет файлов для публикации
            }

            s_proc.end_op();      // сбросим выполнитель в исходное состояние
            return work_ok;       // возвращаем: удачно или не удачно
        }        
        //--------------------
        private static string sql_str_escape(string s)
        {
            // Doubles single quotes so the text can sit inside a quoted SQL literal, and turns
            // null into an empty string; a'b becomes a''b.
            return s == null ? "" : s.Replace("'", "''");
        }

    }
};
