/*
 * Takes a list of input files, treats the XML ones as reports, groups them into series of at most
 * N and exports each series as one transport envelope. The envelope is signed either with a pair
 * of w-contacts or with an s-contact. The constructor describes six inputs and a file-list result,
 * init_controls binds them to the edit form, and try_run does the work. try_run matches each
 * report to a form tag by its OKUD code and closes a series when it is full, at the last XML file,
 * or around a report that has an attachment. It then records documents, attachments, envelopes and
 * their links in the database, and deletes or backs up the inputs.
 */
namespace ixvobex {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml;
    /// <summary>
    /// State lives in the inherited input_params and result descriptors. try_run reads their
    /// runtime values after the string processor fills them, so the indices 0 to 5 set up in the
    /// constructor are relied on throughout.
    /// </summary>
    class RCRuleOperationMPSOTkOut : RCRuleOperationBase {
        public RCRuleOperationMPSOTkOut()
            : base() {
            this.op_name_idx = 9;
            // The help text lists the parameters in the same order as input_params below, so keep
            // both in step when inputs are added or reordered.
            this.op_info = "MPSO_TK_OUT\r\n" +
            " - упаковка нескольких xml файлов сериями по N в транспортном конверте\r\n" +
            "Входные параметры:\r\n" +
            " параметр 1 - список файлов.\r\n" +
            "    Тип:Файловый, список.\r\n" +
            " параметр 2 - размер серии(не более чем).\r\n" +
            "    Тип:Числовой.\r\n" +
            " параметр 3 - отправитель_тк (пример \"КО.9999/1\").\r\n" +
            "    Тип:строковый.\r\n" +
            " параметр 4 - получатель_тк(пример \"ТУ.45\").\r\n" +
            "    Тип:строковый.\r\n" +
            " параметр 5 - отправитель СКЗИ-абонент (для \"Сигнатура\" игнорируется).\r\n" +
            "    Тип:Контакт\r\n" +
            " параметр 6 - получатель СКЗИ-абонент.\r\n" +
            "    Тип:Контакт\r\n" +
            "Результат:\r\n" +
            "    Тип:Файловый, список.\r\n" +    //Тип результата
            "  путь назначения. задаётся\r\n" +
            "  через <RES_NAME>,<RES_EXT>";

            //Определяем список входных параметров
            //Параметр 1 - Список файлов,
            this.input_params = new RCOpArgDescriptor[6];
            // Input 0 is a file mask that expands into a list. try_run reads it with get_rt_values
            // and reorders it so that XML files come first.
            this.input_params[0] = new RCOpArgDescriptor();
            this.input_params[0].arg_info = "входной список файлов. (маска)";
            this.input_params[0].arg_name = "Входной список файлов";
            this.input_params[0].arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            this.input_params[0].is_file_type = true;
            this.input_params[0].is_list = true;
            // Параметр 2 - размер серии
            this.input_params[1] = new RCOpArgDescriptor();
            // try_run parses input 1 with int.TryParse. Text that is not an integer becomes 0, and
            // then series are cut only at the last XML file or around attachment reports.
            this.input_params[1].arg_info = "Максимальное количество файлов на один транспортный конверт (не более чем).";
            this.input_params[1].arg_name = "Количество файлов на конверт";
            this.input_params[1].arg_type = RCOpArgType.OP_ARG_TYPE_NUMBER;
            this.input_params[1].is_file_type = false;
            this.input_params[1].is_list = false;
            // Параметр 3 - отправитель_тк
            this.input_params[2] = new RCOpArgDescriptor();
            // Inputs 2 and 3 are plain strings, passed unchanged as sender and recipient to the
            // envelope export.
            this.input_params[2].arg_info = "отправитель_тк (Пример \"КО.9999/1\" )";
            this.input_params[2].arg_name = "отправитель_тк";
            this.input_params[2].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            this.input_params[2].is_file_type = false;
            this.input_params[2].is_list = false;
            // Параметр 4 - получатель_тк
            this.input_params[3] = new RCOpArgDescriptor();
            this.input_params[3].arg_info = "получатель_тк  (Пример \"ТУ.45\")";
            this.input_params[3].arg_name = "получатель_тк";
            this.input_params[3].arg_type = RCOpArgType.OP_ARG_TYPE_STRING;
            this.input_params[3].is_file_type = false;
            this.input_params[3].is_list = false;
            // Параметр 5 - абонент
            this.input_params[4] = new RCOpArgDescriptor();
            // Inputs 4 and 5 are contact codes. try_run looks up input 4 as the w-sender, and
            // looks up input 5 both as the w-recipient and as the s-contact.
            this.input_params[4].arg_info = "абонент-отправитель (для СКЗИ \"Сигнатура\" игнорируется)";
            this.input_params[4].arg_name = "абонент-отправитель";
            this.input_params[4].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            this.input_params[4].is_file_type = false;
            this.input_params[4].is_list = false;
            // Параметр 6 - абонент
            this.input_params[5] = new RCOpArgDescriptor();
            this.input_params[5].arg_info = "абонент-получатель";
            this.input_params[5].arg_name = "абонент-получатель"; 
            this.input_params[5].arg_type = RCOpArgType.OP_ARG_TYPE_AB_CRYPT;
            this.input_params[5].is_file_type = false;
            this.input_params[5].is_list = false;
            //Определяем выходной параметр
            this.result = new RCOpArgDescriptor();
            this.result.arg_info = "маска файла пути назначения ";
            this.result.arg_name = "маска файла пути назначения";
            this.result.arg_type = RCOpArgType.OP_ARG_TYPE_FILE;
            this.result.is_list = true;
            //
            this.flag_in_files_removed = true;
            this.flag_may_block_process = true;
        }
        //-------------------------------------------------------------------------------------------------
        public override bool is_RO_flag_may_block_process() {
            // Constant result, independent of the flag_may_block_process field that try_run
            // consults.
            return false;
        }
        //-------------------------------------------------------------------------------------------------
        public override bool is_RO_flag_in_files_removed() {
            return false;
        }
        /// <summary>
        /// The constructor runs first and sets the default descriptors and flags, which
        /// copy_base_class_params_from then overwrites with what it takes from this instance.
        /// </summary>
        public override RCRuleOperationBase create_copy() {
            RCRuleOperationMPSOTkOut r_op = new RCRuleOperationMPSOTkOut();
            r_op.copy_base_class_params_from(this);
            return r_op;
        }
        //*************************************************************
        public override void init_controls(CFormRuleOpEdit op_form) {
            // Slots 1 to 6 given to fill_input_agr_ctrl are the input_params indices plus one. The
            // form is filled in this order: caption, geometry, extra panel, inputs, result.
            op_form.Text = this.get_sdt_form_capture(op_form.op_n_pos);
            op_form.init_base_geometry(0);
            op_form.fill_extra_params_panel();
            //
            op_form.fill_input_agr_ctrl(this.input_params[0], 1);
            op_form.fill_input_agr_ctrl(this.input_params[1], 2);
            op_form.fill_input_agr_ctrl(this.input_params[2], 3);
            op_form.fill_input_agr_ctrl(this.input_params[3], 4);
            op_form.fill_input_agr_ctrl(this.input_params[4], 5);
            op_form.fill_input_agr_ctrl(this.input_params[5], 6);
            op_form.fill_result_panel(this.result);
        }
        //-------------------------------------------------------------------------------------------------
        protected static bool check_is_oes_att(string f_path) {
            // Scans the whole document and gives true when any ИнфФайл element carries a non-empty
            // ИмяФайла attribute. A missing file, a non-XML file or malformed XML throws inside
            // the try and is swallowed, so the result is whatever had been found before the
            // failure.
            bool rc = false;
            try {
                string directory = Path.GetDirectoryName(f_path);
                using (XmlReader reader = XmlReader.Create(f_path)) {
                    while (reader.Read()) {
                        // The element name is matched case-sensitively, so an element named
                        // differently in case does not count.
                        if (reader.NodeType == XmlNodeType.Element && string.Compare(reader.Name, "ИнфФайл", StringComparison.InvariantCulture) == 0) {
                            if (!string.IsNullOrEmpty(reader.GetAttribute("ИмяФайла"))) {
                                rc = true;
                            }
                        }
                    }
                }
            } catch {
            }
            return rc;
        }
        //-------------------------------------------------------------------------------------------------
        public override bool try_run(RCWorkContext context, RCStrProcessor s_proc, RCFileRecoverer f_recvr, bool is_background_mode) {
            // The string processor is reset and filled first because every get_rt_values and
            // get_filled_text call below reads from that fill.
            bool rc = false;
            s_proc.reset_for_new_op();
            s_proc.fill_input_runtime_values(this.input_params, this.get_op_name(), this.flag_in_files_removed, this.flag_may_block_process, f_recvr);
            string[] files; //Входной список файлов
            string[] att_files; //Для файлов attб - указывает путь к Атт-у. Для остальных равно null
            //
            this.input_params[0].get_rt_values(out files);
            int series_count;
            // For example, "3" gives series of up to three reports, while "" or "abc" gives 0.
            // With 0, a series never reaches the count, since it holds at least one file when
            // checked.
            if (!int.TryParse(this.input_params[1].get_filled_text(), out series_count)) {
                series_count = 0;
            }
            RCfData fd = context.get_f_data();
            //Параметр 5 - абонент-отправитель - in
            RCWerbaContact w_cont_from = null;
            RCWerbaContact w_cont_to = null;
            RCSignaContact s_cont_from = null;
            //
            w_cont_from = fd.get_wcontact_by_strcode(this.input_params[4].get_filled_text());
            w_cont_to = fd.get_wcontact_by_strcode(this.input_params[5].get_filled_text());
            // The s-contact is looked up with the recipient code from input 5. Input 4 plays no
            // part on that path.
            s_cont_from = fd.get_scontact_by_strcode(this.input_params[5].get_filled_text());
            //
            if (null != w_cont_from && null != w_cont_to) {
                w_cont_from.cache_w_conf(fd);
                w_cont_to.cache_w_conf(fd);
            }
            //
            if (null != s_cont_from) {
                s_cont_from.cache_s_conf(fd);
            }
            //
            PsDb db_con = context.get_db_con();
            //
            //
            if (null != files && files.Length > 0) {
                int input_count = 0;
                int input_const = 0;
                string[] input_files;
                //
                {
                    input_count = 0;
                    input_files = new String[files.Length];
                    // The extension test ignores case. For example, [a.txt, b.xml, c.XML] becomes
                    // [b.xml, c.XML, a.txt] with input_const = 2; taken entries are nulled so the
                    // second pass appends only the rest.
                    for (int j = 0; j < files.Length; j++) {
                        if (Path.GetExtension(files[j]).ToLower() == ".xml") {
                            input_files[input_count++] = files[j];
                            files[j] = null;
                        }
                    }
                    // input_const counts the leading XML entries. Only those are processed as
                    // reports, but the trailing non-XML files are still deleted at the end of a
                    // run that keeps rc true.
                    input_const = input_count;
                    for (int j = 0; j < files.Length; j++) {
                        if (null != files[j]) {
                            input_files[input_count++] = files[j];
                        }
                    }
                    //
                    files = input_files;
                }
                //
                try {
                    att_files = new string[files.Length];
                    // The success counter is incremented before any file is processed, so it
                    // counts the attempt even if the run fails later.
                    context.inc_succ_op_count();
                    context.flush_virtual_events();
                    //
                    if (null == s_cont_from) {
                        if (null == w_cont_from || null == w_cont_to) {
                            throw new SystemException("Не удаётся идентифицировать отправителя получателя в имеющихся СКЗИ.");
                        }
                    }
                    // Detection runs over every entry, including the non-XML ones after
                    // input_const. att_files[j] is the path itself or null, and the loop reads it
                    // both for the current report and for the next one.
                    for (int j = 0; j < files.Length; j++) {
                        if (check_is_oes_att(files[j])) {
                            att_files[j] = files[j];
                        }
                    }
                    //
                    //
                    RCXmlOutDocument result_doc = new RCXmlOutDocument(context);
                    List<string> files_in_set = new List<string>();
                    List<int> tags_in_set = new List<int>();
                    // Стали формировать один репорт
                    for (int j = 0; j < input_const; j++) {
                        RCFormTag curr_tag = null;
                        string err_text;
                        string doc_okud;
                        // The last argument tells add_source_doc that the report has an
                        // attachment. On success, doc_okud is the report's form code used for tag
                        // matching.
                        bool do_cont_flag = result_doc.add_source_doc(files[j], out err_text, out doc_okud, db_con, null != att_files[j]);
                        int rule_tag_id = -1;
                        if (do_cont_flag) {
                            //Проверяем соответствует ли тег-форма коду КНД файла-отчёта
                            RCTagCollection all_tags = context.get_f_data().get_form_tags(false);
                            //Получаем тэг-формы для данного правила
                            List<int> tags_ids = null;
                            // If the rule lists tag ids, the report must match one of them by OKUD
                            // and the first match wins. With no rule tags, any system tag with
                            // that code is used. If none exists, only a warning is logged and the
                            // report continues with tag id -1 and no tag.
                            context.get_curr_rule_tags_ids(out tags_ids);
                            if (tags_ids.Count > 0) {
                                for (int i = 0; i < tags_ids.Count; i++) {
                                    RCFormTag curr_ftag = all_tags.get_tag_by_id(tags_ids[i]);
                                    if (curr_ftag.get_okud() == doc_okud) {
                                        rule_tag_id = tags_ids[i];
                                        curr_tag = curr_ftag;
                                        break;
                                    }
                                }
                                //
                                if (rule_tag_id < 0) {
                                    err_text = "Среди тэгов-форм, заданных в процедуре нет кода=" + doc_okud + " из файла-отчета\r\n";
                                    err_text += "Входной файл: " + files[j];
                                    do_cont_flag = false;
                                }
                            } else {
                                RCFormTag f_tag = all_tags.get_tag_by_okud(doc_okud);
                                curr_tag = f_tag;
                                if (null != f_tag) {
                                    rule_tag_id = f_tag.get_id();
                                } else {
                                    string err_text2 = "Среди тэгов-форм системы нет формы с кодом =" + doc_okud + " из файла-отчета\r\n";
                                    err_text2 += "Входной файл: " + files[j] + "\r\n";
                                    err_text2 += "Следует добавить данную форму (окно \"настройки\")";
                                    string er_text3 = "код формы из файла-отчета не найден в системе";
                                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, er_text3, err_text2).log();
                                }
                            }
                        }
                        if (!do_cont_flag) {
                            new REventRuleFileError(f_recvr, context, err_text, files[j]).log();
                            if (context.get_rule_use_file_backup()) {
                                rc = true;
                                // With backup on, a failed report is skipped, unless it is the
                                // last XML file and earlier reports are pending. In that case
                                // control falls through so the pending series is still exported,
                                // without the failed file. Without backup the loop stops and
                                // pending reports are not exported.
                                if (j < input_const - 1 || files_in_set.Count == 0) {
                                    continue;
                                }
                            } else {
                                rc = false;
                                context.set_last_rule_end_res(
                                    RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, err_text);
                                break;
                            }
                        }
                        {
                            if (do_cont_flag) {
                                files_in_set.Add(files[j]);
                                tags_in_set.Add(rule_tag_id);
                            }

                            // A report with an attachment, or the report just before one, closes
                            // the series. For example, if only index 2 has an attachment, the
                            // flush at j=1 exports {0,1} and the flush at j=2 exports {2} alone.
                            bool pack_doc = false;
                            if (null != att_files[j]) {
                                pack_doc = true;
                            } else {
                                if (j < att_files.Length - 1) {
                                    if (null != att_files[j + 1]) {
                                        pack_doc = true;
                                    }
                                }
                            }
                            // формирование репорта до указанного количества. 
                            // Этот код исполняется если собран репорт до нужного количества, или кончились файлы    
                            if (files_in_set.Count == series_count || j == input_const - 1 || pack_doc) {
                                string[] res_files;
                                // The runtime store gets the tag of the report that triggered the
                                // flush, which can differ from the tags of earlier reports in the
                                // series.
                                RCRuntimeStore st = new RCRuntimeStore(curr_tag);
                                s_proc.fill_res_value(this.result, RCStrProcessor.EnStrProcType.STR_PROC_TYPE_N_ON_X,
                                    series_count, st, false);
                                this.result.get_rt_values(out res_files);
                                if (res_files.Length != 1) {
                                    throw new SystemException("Внутрення ошибка выполнения правила");   //Нехороший кодинг, конечно
                                }
                                string f_name = res_files[0];
                                string sender = this.input_params[2].get_filled_text();
                                string recip = this.input_params[3].get_filled_text();
                                // w_cont_to selects the provider. With it, the w-pair is used.
                                // Without it, the s-contact is used, and the check before the loop
                                // guarantees it exists in that case.
                                if (null != w_cont_to) {
                                    result_doc.export_tk_doc(f_name, sender, recip, w_cont_from, w_cont_to, false);
                                } else {
                                    result_doc.export_tk_doc_sign(f_name, sender, recip, s_cont_from, true);
                                }
                                //
                                rc = true;
                                //
                                List<int> saved_db_file_keys = new List<int>();
                                //Вставка в БД
                                for (int db_i = 0; db_i < result_doc.db_blocks.Count; db_i++) {
                                    RCXmlOutDbReq cur_db_blk = result_doc.db_blocks[db_i];
                                    //
                                    int curr_tag_id = -1;
                                    if (db_i < tags_in_set.Count) {
                                        curr_tag_id = tags_in_set[db_i];
                                    }
                                    // The sequence value is kept in db_key_str so that the
                                    // envelope link step below can find this row.
                                    int db_key = (int)db_con.get_seq_and_incr("s_files_file_id_seq", true);
                                    result_doc.db_blocks[db_i].db_key_str = db_key.ToString();
                                    //
                                    int period_id = RCFormTagCalendarInfo.StrOfficialPeriodToEnFormCircleInt(cur_db_blk.st_period);
                                    string period_id_str = "NULL";
                                    if (period_id > -1) {
                                        period_id_str = period_id.ToString();
                                    } else {
                                        new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                                            "Тип периодичности '" + cur_db_blk.st_period + "' - не распознан системой. Обратитесь на support helpdesk.example с текстом данной ошибки!"
                                            , "").log();
                                    }
                                    // Dates, numbers and the rule id are spliced into the text,
                                    // while names, paths, GUIDs and requisites go through
                                    // placeholders. proc_status and io_type are written as 0 and
                                    // str_proc_res as NULL.
                                    string insert_str = "INSERT INTO s_files(file_id, dt_create, f_short_name, f_path, doc_date, str_doc_req,"
                                    + "doc_internal_type, tag_id, str_proc_res, proc_status, s_rule_id,"
                                    + "s_rule_str_name, io_type, file_guid,file_guid2,per_id) VALUES ("
                                    + db_key.ToString() + "," +
                                    sql_utils.DateTime_ToSqlDateTimeStr(cur_db_blk.dt_doc_date, true) + ",:param01,:param02," +
                                    sql_utils.DateTime_ToSqlDateTimeStr(cur_db_blk.get_dt_key_date(), true) + ",:param06,  " +
                                    ((int)cur_db_blk.doc_type).ToString() + "," +
                                    curr_tag_id.ToString() + ",NULL," + ((uint)0).ToString() +
                                    "," + context.get_curr_rule_id().ToString() + ",:param03," +
                                    (0).ToString() + ",:param04, :param05," + period_id_str + ")";
                                    db_con.do_command_query_par(insert_str,
                                        new string[] {
                                            cur_db_blk.short_f_name,
                                            cur_db_blk.long_f_name,
                                            context.get_curr_rule_name(),
                                            cur_db_blk.file_guid,
                                            cur_db_blk.file_guid2,
                                            cur_db_blk.get_doc_req()
                                        }, true, true);
                                    // The long body goes to a separate s_files_ext row under the
                                    // same key, and only when it is non-empty.
                                    if (cur_db_blk.body_long.Length > 0) {
                                        insert_str = "INSERT INTO s_files_ext(file_id, body_long) VALUES ("
                                        + db_key.ToString() + ", :param01)";
                                        //пока работает для работает для db_postgres (в sql_odbc :param не работает нак)
                                        db_con.do_command_query_par(insert_str, new string[] { cur_db_blk.body_long }, true, true);
                                    }
                                    // Attachments are stored once per series, under the first
                                    // block's key. ord_num is the index in the attachment list, so
                                    // a missing file leaves a gap in the numbering.
                                    if (db_i == 0) {
                                        List<string> atts_files = new List<string>();
                                        result_doc.get_atts_files(atts_files, true);
                                        for (int att_i = 0; att_i < atts_files.Count; att_i++) {
                                            if (System.IO.File.Exists(atts_files[att_i])) {
                                                uint large_oid = db_con.load_file_to_oid(atts_files[att_i]);
                                                insert_str = "INSERT INTO s_files_atts(ord_num, file_id, full_path,file_data) VALUES ("
                                                    + att_i.ToString() + "," + db_key.ToString() + ", :param01, " + large_oid.ToString() + " )";
                                                db_con.do_command_query_par(insert_str, new string[] { atts_files[att_i] }, true, true);
                                            } else {
                                                new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM,
                                                "Не найден файл '" + atts_files[att_i] + "' вложения. Невозможно запись информацию в БД.", "").log();
                                            }
                                        }
                                    }
                                }
                                // Each envelope file from the export gets an s_tr_files row, with
                                // a key drawn from the same sequence as the document rows.
                                // result_file_times, result_guids and tk_req are indexed in step
                                // with result_files.
                                for (int tr_i = 0; tr_i < result_doc.result_files.Count; tr_i++) {
                                    int cur_tr_f_key = (int)db_con.get_seq_and_incr("s_files_file_id_seq", true);
                                    string insert_str = "INSERT INTO s_tr_files(tr_file_id, crea_time, crea_time_rex,"
                                    + "evt_time, deliv_status, rex_addr, f_path, f_short_name, rex_message_id,"
                                    + "io_type, s_rule_id, s_rule_str_name, rex_from, rex_sb, file_guid, tk_req) "
                                    + " VALUES (" + cur_tr_f_key.ToString() + ","
                                        + sql_utils.DateTime_ToSqlDateTimeStr(result_doc.result_file_times[tr_i], true) + ","
                                        + "NULL,NULL," + ((int)0).ToString() + ",NULL,"
                                    + ":param01,:param02,NULL," + ((int)0).ToString() + ","
                                        + context.get_curr_rule_id().ToString() + ",:param03,NULL,NULL, :param04, :param05)";
                                    db_con.do_command_query_par(insert_str, new string[] { result_doc.result_files[tr_i], Path.GetFileName(result_doc.result_files[tr_i]), context.get_curr_rule_name(),  result_doc.result_guids[tr_i], result_doc.tk_req[tr_i] }, true, true);
                                    //
                                    for (int db_i = 0; db_i < result_doc.db_blocks.Count; db_i++) {
                                        if (result_doc.db_blocks[db_i].db_key_str != ""
                                            && result_doc.db_blocks[db_i].get_tk_part_index() == tr_i) {
                                            insert_str = "INSERT INTO s_files2tr(file_id, tr_file_id) "
                                            + "VALUES ("
                                            + result_doc.db_blocks[db_i].db_key_str + ","
                                            + cur_tr_f_key.ToString() + ")";
                                            db_con.do_command_query(insert_str, true, true);
                                        }
                                    }
                                }
                                // Advances files_state_seq. The returned value is not used here.
                                db_con.get_seq_and_incr("files_state_seq", true);
                                //
                                List<string> atts_files_list = new List<string>();
                                result_doc.get_atts_files(atts_files_list, false);
                                //
                                new REventMpsoTkOut(context, this, files_in_set, result_doc.result_files, atts_files_list).log();
                                //
                                files_in_set.Clear();
                                tags_in_set.Clear();
                                //
                                for (int res_i = 0; res_i < result_doc.result_files.Count; res_i++) {
                                    s_proc.add_result_stat(result_doc.result_files[res_i]);
                                }
                                //
                                result_doc = new RCXmlOutDocument(context);
                            }
                        }
                    }
                    //
                    if (rc) {
                        // Reached only when the loop left rc true. Every entry is removed or
                        // handed to the recoverer's safe delete, including non-XML files that were
                        // never processed and failed reports skipped under backup.
                        for (int j = 0; j < files.Length; j++) {
                            if (this.flag_in_files_removed && File.Exists(files[j])) {
                                if (context.get_rule_use_file_backup()) {
                                    f_recvr.make_safe_delete(files[j]);
                                } else {
                                    System.IO.File.Delete(files[j]);
                                }
                            }
                        }
                        //
                        if (flag_in_files_removed) {
                            // The deletion event is generated for the whole list, including
                            // entries that were not on disk.
                            REventFileDel.REventFileDel_generate(files, context, "");
                        }
                    }
                    // Any pass that completes the try returns true, including one that stopped at
                    // a failed report without backup. In that case the error result is already set
                    // on the context and no inputs were deleted.
                    rc = true;
                } catch (SystemException e) {
                    // Any SystemException from the try ends here, including the contact check and
                    // the single-result check. It is passed to a new RexBaseException, and its
                    // message becomes both the recoverer's reason text and the context's last
                    // error.
                    new RexBaseException(e);
                    rc = false;
                    f_recvr.set_input_rule_files_reason_text(e.Message);
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR, e.Message);
                }
            } else {
                // With no input files and the blocking flag set, the run reports no new operation
                // and returns false. Otherwise it succeeds without doing anything.
                if (this.flag_may_block_process) {
                    rc = false;
                    context.set_last_rule_end_res(RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP, "");
                } else {
                    rc = true;
                }
            }
            // end_op closes the string processor's operation on every path that reaches it,
            // including the caught-exception path.
            s_proc.end_op();
            return rc;
        }
    }
}
